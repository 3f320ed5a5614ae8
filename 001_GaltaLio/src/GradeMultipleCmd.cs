/*
 * Grades a selected last and its companion objects to several target sizes at once.
 * PrepareGradingData gathers the last and its grading data. Then either a dialog (interactive) or
 * command-line prompts (scripted) fill in the size list, the companion objects and the iteration
 * limit. Each size is graded from the original geometry, and the results go onto a new child layer
 * of the last's layer. Sizes whose result is invalid or has an extreme bounding box are reported
 * together at the end. The field m_acceptGrading caches one answer to the "use best grade"
 * question for the whole run.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Callavo;
using Eto.Forms;
using Eto.Drawing;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("3e7ce307-da88-476f-b2b5-74015c664b8d")]
  public class GradeMultipleCmd : GradeGeometryCmd
  {
    static GradeMultipleCmd _instance;

    /// <summary>
    /// Settings key holding the maximum iteration count between runs.
    /// </summary>
    public const string MaxIterationsKey = "maxiterationssizerun";

    public GradeMultipleCmd()
    {
      _instance = this;
    }

    ///<summary>The only instance of this command.</summary>
    public static GradeMultipleCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName
    {
      get { return "B_GradeMultiple"; }
    }

    protected override string CommandContextHelpUrl
    {
      get { return "https://docs.example/last/#b_grademultiple"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Clearing the cached answer lets AskAcceptGrading ask again once in this run, rather than
      // reuse the previous run's choice.
      m_acceptGrading = null;
      GradingUtils.LastGradingData gradingData = null;
      Mesh lastgeo = null;

      RhinoObject selectedObj = null;

      List<GradingUtils.SizeItem> targetSizes;

      using (var conduit = new GradingUtils.CustomDisplayConduit(doc))
      {
        // Prompt to select polysrf / mesh

        if (!GradingUtils.PrepareGradingData(doc, mode, out selectedObj, out gradingData, out lastgeo, conduit))
          return Result.Failure;

        if (mode == RunMode.Interactive)
        {
          var res = RunInteractive(doc, gradingData, lastgeo, out targetSizes);
          if (res != Result.Success)
            return res;
        }
        else
        {
          var res = RunMacro(doc, gradingData, out targetSizes);
          if (res != Result.Success)
            return res;
        }

      }//end of using

      // Work out new geometry
      var invalidSizes = new List<GradingUtils.SizeItem>();


      foreach (GradingUtils.SizeItem targetSize in targetSizes)
      {
        GeometryBase gr;

        // Seeded with the untouched geometry of each companion object for every size, since the
        // grading transform of a size is measured from the original last.
        List<GeometryBase> modifiedOtherGeometries = new List<GeometryBase>();
        foreach (var obj in gradingData.OtherObjs)
          modifiedOtherGeometries.Add(obj.Geometry());

        // When ExecuteGrading returns false, the size is skipped without being listed as invalid.
        if (!ExecuteGrading(lastgeo, targetSize, gradingData, ref modifiedOtherGeometries, out gr))
          continue;

        if (gr == null || !gr.IsValid)
        {
          invalidSizes.Add(targetSize);
          continue;
        }

        BoundingBox b = gr.GetBoundingBox(false);

        // A bounding box area above 1e10 is treated as a runaway grading, and the size is listed
        // as invalid.
        if (!b.IsValid || b.Area > 1e10)
        {
          invalidSizes.Add(targetSize);
          continue;
        }

        // The layer must be created first, because the lines below take the last index in the
        // layer table as the new size layer.
        CreateNewLayerPerSize(doc, selectedObj, targetSize);

        ObjectAttributes attributes = CreateOutputAttributes(doc, selectedObj, targetSize.Name);
        attributes.LayerIndex = doc.Layers.Count - 1;

        // Add modified geometry to document
        doc.Objects.Add(gr, attributes);

        // Companion results are matched to their sources by index in OtherObjs. Each output gets
        // its source's modifiers, and once the object exists in the document, it is set as the
        // owner.
        for (int i = 0; i < gradingData.OtherObjs.Length; i++)
        {
          GeometryBase grOt = modifiedOtherGeometries[i];

          attributes = CreateOutputAttributes(doc, gradingData.OtherObjs[i].Object(), targetSize.Name);
          Modifier.CopyModifiers(attributes, gradingData.OtherObjs[i]);
          attributes.LayerIndex = doc.Layers.Count - 1;
          var guid = doc.Objects.Add(grOt, attributes);
          var robj = doc.Objects.Find(guid);
          Modifier.SetOwner(robj);
        }


      }


      // All skipped sizes are reported in one line after every size has been tried.
      if (invalidSizes.Count > 0)
      {
        var str = I18n.Tr("Some sizes were skipped because the graded geometries were invalid: ");
        foreach (var isize in invalidSizes)
          str += isize.Name + " ";
        RhinoApp.WriteLine(str);
      }
      return Result.Success;
    }

    protected override Result RunInteractive(RhinoDoc doc, GradingUtils.LastGradingData gradingData, Mesh lastgeo, out List<GradingUtils.SizeItem> targetSizes)
    {
      targetSizes = new List<GradingUtils.SizeItem>();
      // The iteration limit defaults to 50. It is saved back only when the dialog is accepted.
      gradingData.MaxIterations = Settings.GetInteger(GradeMultipleCmd.MaxIterationsKey, 50);

      // menu
      using (var dialog = new GradeMultipleDialog(gradingData))
      {
        if (!dialog.ShowSemiModal(doc, RhinoEtoApp.MainWindow))
          return Result.Cancel;

        targetSizes = dialog.TargetSizes;
      }

      Settings.SetInteger(GradeMultipleCmd.MaxIterationsKey, gradingData.MaxIterations);

      return Result.Success;
    }

    protected override Result RunMacro(RhinoDoc doc, GradingUtils.LastGradingData gradingData, out List<GradingUtils.SizeItem> targetSizes)
    {
      // If the style prompt ends without picking an option, the first style in the list is used.
      int sizeStyleIndex = 0;

      var styles = GradingUtils.GetStyles();

      targetSizes = new List<GradingUtils.SizeItem>();

      using (var go = new GetOption())
      {
        go.AddOptionList("SizeStyle", styles, 0);
        var res = go.Get();
        if (res == GetResult.Cancel)
          return Rhino.Commands.Result.Cancel;
        else if (res == GetResult.Option)
          sizeStyleIndex = go.Option().CurrentListOptionIndex;
      }

      var selectedStyle = styles[sizeStyleIndex];

      var sizeStyle = GradingUtils.GetSizeStyleByName(selectedStyle);
      // The current size is inferred from the last's length, and the table of target sizes is
      // built from that size and the original length and perimeter.
      double sizeValue = GradingUtils.InferCurrentSizeByLength(sizeStyle, gradingData.OriginLength);

      targetSizes = GradingUtils.GetGradingTable(sizeStyle, sizeValue, gradingData.OriginLength, gradingData.OriginPerimeter);


      // Prompt to select other geometries
      using (var go = new GetObject())
      {
        go.DisablePreSelect();
        go.GeometryFilter = ObjectType.Brep | ObjectType.PolysrfFilter | ObjectType.Mesh;
        go.SetCommandPrompt(I18n.Tr("Please select geometries you want to grade like the selected last"));

        // Zero companion objects are allowed. Every result other than cancel stores whatever was
        // selected.
        var res = go.GetMultiple(0, 0);

        if (res == GetResult.Cancel)
          return Rhino.Commands.Result.Cancel;

        else
        {
          gradingData.OtherObjs = go.Objects();
        }
      }

      doc.Objects.UnselectAll();
      doc.Views.Redraw();

      // Prompt to select maximum number of iterations
      using (var gn = new GetNumber())
      {
        gn.SetCommandPrompt(I18n.Tr("Please input maximum number of iterations"));

        var res = gn.Get();

        if (res != GetResult.Number)
          return Result.Cancel;

        // The number is truncated to an integer, so 12.9 becomes 12.
        gradingData.MaxIterations = (int)gn.Number();
      }



      return Rhino.Commands.Result.Success;
    }

    /// <summary>
    /// Adds a child layer named "Size " plus the size name under the selected object's layer,
    /// coloured with the size colour. If that full path is taken, a two-digit counter is appended:
    /// for size 42, this gives "Size 42", then "Size 42 01", then "Size 42 02".
    /// </summary>
    private void CreateNewLayerPerSize(RhinoDoc doc, RhinoObject selectedObj, GradingUtils.SizeItem sizeItem)
    {
      int layerIndex = selectedObj.Attributes.LayerIndex;
      var parentLayer = doc.Layers[layerIndex];

      string parentName = parentLayer.FullPath + "::";
      string childName = "Size " + sizeItem.Name;

      var newName = parentName + childName;

      int count = 0;

      // FindByFullPath returns int.MaxValue when the path is not found, so the loop ends at the
      // first free name.
      while (doc.Layers.FindByFullPath(newName, int.MaxValue) != int.MaxValue)
      {
        count++;
        childName = "Size " + sizeItem.Name + " " + count.ToString("D2");

        newName = parentName + childName;

      }

      var col = sizeItem.SizeColor;

      Rhino.DocObjects.Layer childLayer = new Rhino.DocObjects.Layer();
      childLayer.Name = childName;
      childLayer.Color = col.ToSystemDrawing();
      childLayer.ParentLayerId = parentLayer.Id;

      doc.Layers.Add(childLayer);
    }

    /// <summary>
    /// Called during grading with the iteration count and error. The question is asked only when
    /// the limit was reached and the error is still above tolerance. The answer is then cached, so
    /// later sizes in the run get the same decision. Outside that case it returns true without
    /// caching anything.
    /// </summary>
    protected override bool AskAcceptGrading(GradingUtils.LastGradingData data, int count, double error, double currLen = 0, double currPer = 0)
    {
      if (m_acceptGrading != null)
      {
        return (bool)m_acceptGrading;
      }
      if (count == data.MaxIterations && error > data.Tolerance)
      {

        var answ = Dialogs.ShowMessage(
          I18n.Tr("Fitting grading for some sizes could not be properly found")
          + ".\n" +
          I18n.Tr("Do you want to use the best grade found? "),
          I18n.Tr("Last grading error"),
          ShowMessageButton.YesNo,
          ShowMessageIcon.Information);

        if (answ == ShowMessageResult.No)
        {
          m_acceptGrading = false;
          return false;
        }
        m_acceptGrading = true;
      }

      return true;
    }


  }
}
