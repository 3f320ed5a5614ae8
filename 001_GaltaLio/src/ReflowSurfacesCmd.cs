/*
 * Morphs surfaces, polysurfaces and extrusions from the UV layout of one mesh or SubD onto
 * another, and adds each morphed brep to the document. The user picks the objects first, then the
 * source mesh, then the target mesh. The smooth, join tolerance and rebuild density options can be
 * changed at every prompt, because the same option objects are passed by ref to each picker.
 * Settings are written back only after both meshes have been chosen, so cancelling at any step
 * keeps the previous values. A RemapperMorph is built from the two UV meshes and must prepare
 * successfully before any brep is morphed.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Callavo;


namespace GaltaLio
{
  public class ReflowSurfacesCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Keys under which the three options are kept in Settings between runs.
    /// </summary>
    const string SmoothKey = "reflow.smooth";
    const string JoinToleranceKey = "reflow.jointol";
    const string RebuildDensityKey = "reflow.rebuildden";

    public static ReflowSurfacesCmd Instance { get; private set; }

    public ReflowSurfacesCmd()
    {
      Instance = this;
    }

    public override string EnglishName
    {
      get { return "B_ReflowSrf"; }
    }

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Defaults apply on first use (smoothing on, join tolerance 0.2, rebuild density 2.0), and
      // the OptionDouble bounds keep the user's entries inside the given ranges.
      var smoothingToggle = new OptionToggle(Settings.GetBool(SmoothKey, true), I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));
      var joinTolerance = new OptionDouble(Settings.GetDouble(JoinToleranceKey, 0.2), 0.00001, 100.0);
      var rebuildDensity = new OptionDouble(Settings.GetDouble(RebuildDensityKey, 2.0), 1.0, 1000.0);

      var inputBreps = new List<Brep>();

      using (var gsrf = new GetObject())
      {
        gsrf.SetCommandPrompt(I18n.Tr("Select surface or polysurfaces to flow"));
        gsrf.GeometryFilter = Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Extrusion;
        gsrf.AddOptionToggle(I18n.RhinoTr("Smooth"), ref smoothingToggle);
        gsrf.AddOptionDouble(I18n.RhinoTr("JoinTolerance"), ref joinTolerance);
        gsrf.AddOptionDouble(I18n.RhinoTr("RebuildDensity"), ref rebuildDensity);
        var res = GetResult.Option;
        // Clicking an option returns GetResult.Option instead of ending the pick, so the prompt is
        // shown again until objects are picked or the user exits.
        while (res == GetResult.Option)
        {
          res = gsrf.GetMultiple(1, -1);

        }
        // An empty selection is treated as a cancel, whatever GetMultiple returned.
        if (gsrf.ObjectCount == 0)
        {
          return Result.Cancel;
        }

        for (var i = 0; i < gsrf.ObjectCount; i++)
        {
          var brep = gsrf.Object(i).Brep();
          inputBreps.Add(brep);

        }
      }


      Mesh uvSourceMesh = null;
      Mesh uvTargetMesh = null;
      using (var gobj = new GetObject())
      {
        gobj.SetCommandPrompt(I18n.Tr("Please select the source mesh for the mapping"));
        gobj.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.SubD;
        // Preselection is off so that breps still selected from the first step are not taken as
        // the source mesh.
        gobj.DisablePreSelect();

        gobj.AddOptionToggle(I18n.RhinoTr("Smooth"), ref smoothingToggle);
        gobj.AddOptionDouble(I18n.RhinoTr("JoinTolerance"), ref joinTolerance);
        gobj.AddOptionDouble(I18n.RhinoTr("RebuildDensity"), ref rebuildDensity);

        var res1 = GetResult.Option;
        while (res1 == GetResult.Option)
        {
          res1 = gobj.Get();
        }
        if (res1 != GetResult.Object)
        {
          return Result.Cancel;
        }
        // GetCorrectUvMesh turns the picked mesh or SubD object into the mesh whose UVs drive the
        // mapping.
        uvSourceMesh = UvUtils.GetCorrectUvMesh(gobj.Object(0).Object());


        // The same GetObject is reused, so the geometry filter and options carry over to the
        // target prompt.
        gobj.SetCommandPrompt(I18n.Tr("Please select the target mesh for the mapping"));
        gobj.DisablePreSelect();
        res1 = GetResult.Option;
        while (res1 == GetResult.Option)
        {
          res1 = gobj.Get();
        }
        if (res1 != GetResult.Object)
        {
          return Result.Cancel;
        }

        uvTargetMesh = UvUtils.GetCorrectUvMesh(gobj.Object(0).Object());
      }

      // This runs only after both mesh picks succeed, so an early cancel stores nothing.
      Settings.SetBool(SmoothKey, smoothingToggle.CurrentValue);
      Settings.SetDouble(JoinToleranceKey, joinTolerance.CurrentValue);
      Settings.SetDouble(RebuildDensityKey, rebuildDensity.CurrentValue);

      var remapper = new RemapperMorph(uvSourceMesh, uvTargetMesh, doc.ModelAbsoluteTolerance,0.1f);
      remapper.Smooth = smoothingToggle.CurrentValue;
      // Prepare must succeed before Morph is called, otherwise nothing is added.
      if (!remapper.Prepare())
      {
        RhinoApp.WriteLine(I18n.Tr("Failed to initialize remapping"));
        return Result.Failure;
      }

      foreach (var brep in inputBreps)
      {
        // The brep handed to Morph is the same instance that is then added as a new document
        // object.
        var succes = remapper.Morph(brep);
        doc.Objects.Add(brep);
      }


      return Result.Success;
    }
  }
}
