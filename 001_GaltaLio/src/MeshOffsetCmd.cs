/*
 * Offsets a mesh built from a picked surface, polysurface, extrusion or mesh, then adds the result
 * to the document or swaps it in for the input. The input is converted to a mesh and wrapped in
 * offset data. In interactive mode that data is handed to a dialog; in scripted mode the user
 * picks points on the mesh and types an offset for each. The DeleteInput choice is saved in
 * settings for the next run. The offset mesh then replaces the original object or is added beside
 * it with output attributes.
 */
using Callavo;
using GaltaLio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace GaltaLio
{
  public class MeshOffsetCmd : ExceptionSafeCommand
  {
    public MeshOffsetCmd()
    {
      _instance = this;
    }

    private static MeshOffsetCmd _instance;
    public static MeshOffsetCmd Instance => _instance;

    public override string EnglishName => "B_MeshOffset";

    protected override string OutputName => "offset";

    protected override string CommandContextHelpUrl => "https://help.example/docs/meshgen/#b_meshoffset";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      GeometryBase geom = null;
      Rhino.DocObjects.ObjRef oldObj;
      using (var getObj = new GetObject())
      {
        getObj.GeometryFilter = (Rhino.DocObjects.ObjectType.Extrusion | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Mesh);
        getObj.SetCommandPrompt(I18n.Tr("Please select the mesh you want to offset"));
        var getResult = getObj.Get();
        if (getResult != GetResult.Object)
        {
          return Result.Cancel;
        }
        geom = getObj.Object(0).Geometry();
        oldObj = getObj.Object(0);
      }
      Mesh inputMesh = null;
      doc.Objects.UnselectAll();

      inputMesh = MeshUtils.ToMesh(geom);
      // Geometry that cannot be turned into a mesh ends the command as a cancel.
      if (inputMesh == null)
      {
        return Result.Cancel;
      }

      var delInput = Settings.GetBool(DeleteInputKey, false);

      var offsetData = new MeshUtils.MeshOffsetData();
      offsetData.OriginalMesh = inputMesh;

      if (mode == RunMode.Interactive)
      {
        using (var dlg = new MeshOffsetDialog(offsetData, doc))
        {
          dlg.DeleteInput = delInput;
          dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
          if (!dlg.DialogResult)
          {
            return Result.Cancel;
          }
          delInput = dlg.DeleteInput;
        }
      }
      else
      {
        var delOpt = new OptionToggle(delInput, I18n.RhinoTr("No"), I18n.Tr("Yes"));
        using (var pickPt = new GetPoint())
        {
          // Picks are constrained to the input mesh, and each pick is converted to a mesh point
          // before its offset is asked for.
          pickPt.Constrain(inputMesh, false);
          pickPt.SetCommandPrompt(I18n.Tr("Please select the point on the mesh where you want to offset"));
          pickPt.AddOptionToggle(I18n.RhinoTr("DeleteInput"), ref delOpt);
          // Points keep being asked until the prompt returns something other than a point or an
          // option, such as Enter. Toggling DeleteInput only sets the option.
          for (var pickResult = pickPt.Get(); pickResult == GetResult.Point || pickResult == GetResult.Option; pickResult = pickPt.Get())
          {
            if (pickResult == GetResult.Option)
              continue;
            var pt = pickPt.Point();
            var meshPt = inputMesh.ClosestMeshPoint(pt, 0.0);
            double offset = 0.0;
            using (var getOffset = new GetNumber())
            {
              getOffset.SetCommandPrompt(I18n.Tr("Type the offset for this point"));
              getOffset.Get();
              // Cancelling the number prompt abandons the whole command and discards any offset
              // points already collected.
              if (getOffset.Result() == GetResult.Cancel)
              {
                return Result.Cancel;
              }
              offset = getOffset.Number();
              offsetData.OffsetPoints.Add(new MeshUtils.OffsetPoint(meshPt, offset));
            }
          }
        }
        delInput = delOpt.CurrentValue;
      }

      Settings.SetBool(DeleteInputKey, delInput);
      Mesh offsetMesh = MeshUtils.OffsetMesh(offsetData, 0.01);
      offsetMesh.RebuildNormals();

      // With DeleteInput set, the new mesh takes the place of the picked object. Otherwise the
      // original stays and the offset is added with attributes derived from it.
      if (delInput)
      {
        doc.Objects.Replace(oldObj, offsetMesh);
      }
      else
      {
        var att = CreateOutputAttributes(doc, oldObj.Object(), "");
        doc.Objects.Add(offsetMesh, att);
      }
      doc.Views.Redraw();
      return Result.Success;
    }

    const string DeleteInputKey = "deleteinputkey";
  }
}
