/*
 * Lets the user pick any number of meshes and set a weld angle, then rebuilds each mesh's normals
 * through MeshUtils. Each rebuilt mesh is written back into the document object it came from.
 */
namespace GaltaLio
{
    using Callavo;
    using Rhino;
    using Rhino.Commands;
    using Rhino.DocObjects;
    using Rhino.Input;
    using Rhino.Input.Custom;
    using System.Collections.Generic;

    public class RebuildMeshNormalsCmd : ExceptionSafeCommand
    {
        public RebuildMeshNormalsCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the RebuildMeshNormalsCmd command.</summary>
        private static RebuildMeshNormalsCmd _instance;
        public static RebuildMeshNormalsCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "B_RebuildMeshNormals"; }
        }

        protected override string CommandContextHelpUrl => "https://docs.example/bxrdocs/utils/#b_rebuildmeshnormals";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<MeshObject> meshObjects = new List<MeshObject>();

            // The weld angle defaults to 45.
            OptionDouble angle = new OptionDouble(45);

            using (var go = new GetObject())
            {
                go.SetCommandPrompt("Please select the mesh");
                go.GeometryFilter = ObjectType.Mesh;

                go.AddOptionDouble(I18n.RhinoTr("AngleWeld"), ref angle);

                var res = GetResult.Option;

                // An option click returns Option, so the loop shows the prompt again until
                // something else comes back.
                while (res == GetResult.Option)
                    res = go.GetMultiple(0, 0);

                // Cancel or an empty pick leaves the document unchanged.
                if (res != GetResult.Object)
                    return Result.Nothing;

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    // Objects that are not MeshObjects are skipped without a message.
                    if (go.Object(i).Object() is MeshObject mesh)
                    {
                        meshObjects.Add(mesh);
                    }
                }
            } // end of GetObject loop

            foreach (var obj in meshObjects)
            {
                var mesh = obj.MeshGeometry;
                // The angle and the model tolerance are passed as floats; the mesh geometry
                // returned by the object is a copy, so the rebuilt mesh replaces the object's.
                MeshUtils.RebuildNormals(mesh, System.Convert.ToSingle(angle.CurrentValue), System.Convert.ToSingle(doc.ModelAbsoluteTolerance));
                doc.Objects.Replace(obj.Id, mesh);
            }
            // Returns Nothing even when meshes were replaced.
            return Result.Nothing;
        }
    }
}
