/*
 * Lofts picked curves into a mesh. The curves are first ordered along a line fitted through their
 * start points. A GetOption loop then lets the user change the around and along sample counts
 * while a conduit draws the wires of MeshUtils.CreateLoft at the current counts. Enter adds a
 * freshly built loft with the command's output attributes to the document, and cancel adds
 * nothing.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino;
using Callavo;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("155308E5-8D26-4EC5-B09E-9F78387BC47D")]
  public class MeshLoftCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Assigned in the constructor and exposed through Instance.
    /// </summary>
    private static MeshLoftCmd _instance;
    public MeshLoftCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of the MeshLoftCmd command.</summary>
    public static MeshLoftCmd Instance { get { return _instance; } }

    public override string EnglishName { get { return "B_MeshLoft"; } }

    protected override string OutputName => "meshloft";

    protected override string CommandContextHelpUrl => "https://help.example/docs/meshgen/#b_meshloft";

    /// <summary>
    /// Returns false, leaving the list as selected, when no line can be fitted to the start points.
    /// </summary>
    private bool SortCurves(List<Curve> crvs)
    {
      List<Point3d> testPoints = new List<Point3d>();
      foreach (var crv in crvs)
        testPoints.Add(crv.PointAtStart);

      if (!Line.TryFitLineToPoints(testPoints, out Line axisCurve))
        return false;

      crvs.Sort((Curve a, Curve b) =>
      {
        // Orders by each start point's parameter on the fitted line. For example, parameters 0.8,
        // 0.1 and 0.5 give the order second, third, first.
        return axisCurve.ClosestParameter(a.PointAtStart).CompareTo(axisCurve.ClosestParameter(b.PointAtStart));
      });

      return true;
    }

    /// <summary>
    /// Enabled when constructed and disabled on Dispose, so the using block in SafeRun bounds how
    /// long the preview is shown.
    /// </summary>
    class PreviewConduit : CallavoDisplayConduit, IDisposable
    {
      public Mesh PreviewMesh;
      public System.Drawing.Color PreviewColor;
      public PreviewConduit(RhinoDoc doc) : base(doc)
      {
        Enabled = true;
        PreviewColor = Rhino.ApplicationSettings.AppearanceSettings.FeedbackColor;
      }

      public void Dispose()
      {
        Enabled = false;
      }

      /// <summary>
      /// After the document's objects are drawn, the current preview mesh is drawn as wires in the
      /// feedback colour.
      /// </summary>
      protected override void PostDrawObjects(DrawEventArgs e)
      {
        if (!IsValidDoc(e))
          return;

        base.PostDrawObjects(e);

        if (PreviewMesh != null)
        {
          e.Display.DrawMeshWires(PreviewMesh, PreviewColor);
        }

      }
    }
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      List<Curve> srcCrvs = new List<Curve>();
      using (GetObject getter = new GetObject())
      {
        getter.SetCommandPrompt(I18n.Tr("Please select curves to loft"));
        getter.GeometryFilter = ObjectType.Curve;
        // At least one curve with no upper limit; the explicit check below raises the minimum to
        // two.
        GetResult getResult = getter.GetMultiple(1, 0);
        if (getResult != GetResult.Object)
          return Result.Nothing;

        if(getter.ObjectCount < 2)
        {
          RhinoApp.WriteLine(I18n.Tr("Please select at least two curves"));
          return Result.Nothing;
        }

        for (int i = 0; i < getter.ObjectCount; i++)
          srcCrvs.Add(getter.Object(i).Curve());
      }

      // Try sorting crvs
      if (!SortCurves(srcCrvs))
        RhinoApp.WriteLine(I18n.Tr("Cannot detect curve order"));

      // Defaults of 50 and 10; no lower limit is set on either option.
      OptionInteger aroundSamples = new OptionInteger(50);
      OptionInteger heightSamples = new OptionInteger(10);
      using (GetOption gop = new GetOption())
      using (var preview = new PreviewConduit(doc))
      {
        gop.AcceptNothing(true);
        gop.AddOptionInteger(I18n.RhinoTr("AroundSamples"), ref aroundSamples);
        gop.AddOptionInteger(I18n.RhinoTr("AlongSamples"), ref heightSamples);
        GetResult getOptionResult = GetResult.Option;
        // The loop starts as Option so a preview is built before the first prompt, and it is
        // rebuilt after every option change.
        while (getOptionResult == GetResult.Option)
        {
          preview.PreviewMesh = MeshUtils.CreateLoft(srcCrvs, aroundSamples.CurrentValue, heightSamples.CurrentValue);
          doc.Views.Redraw();
          getOptionResult = gop.Get();
        }
        // Any result other than Cancel, such as Enter, ends the loop and goes on to build the
        // mesh.
        if(getOptionResult == GetResult.Cancel)
          return Result.Nothing;
        
      }

      // Built again here because the preview mesh belonged to the disposed conduit.
      Mesh outMesh = MeshUtils.CreateLoft(srcCrvs, aroundSamples.CurrentValue, heightSamples.CurrentValue);

      var attribs = this.CreateOutputAttributes(doc);

      doc.Objects.Add(outMesh, attribs);

      return Result.Success;
    }
  }
}
