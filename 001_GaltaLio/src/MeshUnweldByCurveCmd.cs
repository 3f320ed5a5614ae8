/*
 * Splits a mesh's welded vertices along user-chosen curves and replaces the mesh object in the
 * document. The user picks one mesh, with a search tolerance option, then one or more curves that
 * pass the shared curve filter. Each curve is applied in turn to the same mesh geometry with the
 * current tolerance before a single replace.
 */
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects;

using Callavo;

namespace GaltaLio
{
    public class MeshUnweldByCurveCmd : ExceptionSafeCommand
    {
        static MeshUnweldByCurveCmd _instance = null;
        public MeshUnweldByCurveCmd()
        {
            _instance = this;
        }
        public static MeshUnweldByCurveCmd Instance => _instance;

        private const string SearchToleranceKey = "searchtol";
        public override string EnglishName => "B_UnweldByCurve";

        protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/utils/#b_unweldbycurve";

        protected override Result SafeRun(Rhino.RhinoDoc doc, RunMode mode)
        {
            var defTol = 5;
            // Defaults to 5 when no setting exists; the true and 0.1 arguments give the option a
            // lower limit of 0.1.
            var tol = new OptionDouble(Settings.GetDouble(SearchToleranceKey, defTol), true, 0.1);

            using (var go = new GetObject())
            {
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh;
                go.SetCommandPrompt(Callavo.I18n.Tr("Select mesh to unweld"));

                go.AddOptionDouble(Callavo.I18n.RhinoTr("SearchTolerance"), ref tol);

                var res = go.Get();
                // Changing the option updates tol through its reference, so the loop only prompts
                // again.
                while (res == GetResult.Option)
                {
                    res = go.Get();
                }
                if (res != GetResult.Object)
                {
                    return Result.Cancel;
                }
                var mo = go.Object(0).Object() as MeshObject;
                
                go.SetCommandPrompt(Callavo.I18n.Tr("Select curves to use for unwelding"));
                go.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                go.SetCustomGeometryFilter(CommonUtils.CurveCustomFilter);
                // Minimum one curve; a maximum of 0 means there is no upper limit.
                res = go.GetMultiple(1, 0);
                while (res == GetResult.Option)
                {
                    res = go.GetMultiple(1, 0);
                }
                if (res != GetResult.Object)
                {
                    return Result.Cancel;
                }
                var mesh = mo.MeshGeometry;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var curve = go.Object(i).Curve();
                    // Curves are applied one after another in selection order, each on the result
                    // of the previous one.
                    MeshUtils.UnweldByCurve(mesh, curve, tol.CurrentValue);
                }
                doc.Objects.Replace(mo.Id, mesh);
            }

            return Result.Success;
        }
    }
}
