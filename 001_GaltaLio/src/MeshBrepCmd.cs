/*
 * Turns selected surfaces and polysurfaces into triangle meshes, and shows a heatmap of the
 * distance between two chosen objects. For meshing, MeshBrepCmd gathers breps with one group index
 * each and loads saved settings into a BrepMeshingUtils. A dialog then lets the user edit them or
 * pick presets, and DoMesh joins, meshes and triangulates the result. For comparison,
 * MeshCompareCmd gives a PreviewConduit a reference mesh and then a compare mesh. The conduit
 * colours the reference vertices by distance through texture coordinates on a heatmap bitmap. Each
 * object the command hides is shown again when it ends, even if it exits early.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;
using Callavo;
using System.Security.Cryptography;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Display;
using GaltaLio.UX;

namespace GaltaLio
{
  /// <summary>
  /// Holds the meshing and joining options for one fixed set of breps. Settings, presets and clones
  /// all point at the same brep and group lists and differ only in their numeric and mode options.
  /// </summary>
  public class BrepMeshingUtils
  {
    public enum JoinMode { None, Selection, Groups };
    /// <summary>
    /// Parallel to m_groups: the brep at index i belongs to the group stored at index i.
    /// </summary>
    List<Brep> m_breps;
    List<int> m_groups;
    public JoinMode Mode { get; set; }
    public double MeshingTolerance { get; set; } = 0.1;
    public double MeshingMaxEdge { get; set; } = 2.0;
    public double MeshingMinEdge { get; set; } = 0.1;
    public double JoinTolerance { get; set; } = 0.1;
    public bool JoinMeshes { get; set; } = true;

    public BrepMeshingUtils(List<Brep> breps, List<int> groups)
    {
      m_breps = breps;
      m_groups = groups;
    }

    /// <summary>
    /// Splits the breps into buckets by group index, then joins each bucket on its own. The command
    /// gives every ungrouped brep the group -1, so all ungrouped breps end up in one bucket and are
    /// joined with each other. m_groups must be at least as long as m_breps, or the lookup throws.
    /// </summary>
    private Brep[] JoinByGroups()
    {
      var groupToBrepMap = new Dictionary<int, List<Brep>>();
      for (int i = 0; i < m_breps.Count; i++)
      {
        int group = m_groups[i];
        List<Brep> pList;
        if (!groupToBrepMap.TryGetValue(group, out pList))
        {
          pList = new List<Brep>();
          groupToBrepMap[group] = pList;
        }
        pList.Add(m_breps[i]);
      }
      var pRet = new List<Brep>();
      foreach (var pValues in groupToBrepMap.Values)
      {
        // JoinBreps can return several breps per bucket when parts do not touch within
        // JoinTolerance, so AddRange keeps all of them.
        pRet.AddRange(Brep.JoinBreps(pValues, JoinTolerance));
      }
      return pRet.ToArray();
    }

    /// <summary>
    /// Runs in three steps: join breps as Mode says, mesh each brep with the same parameters, then
    /// optionally merge everything into one mesh. Every mesh returned has triangles only.
    /// </summary>
    public List<Mesh> DoMesh()
    {
      Brep[] pBreps = null;
      switch (Mode)
      {
        case JoinMode.Selection:
          pBreps = Brep.JoinBreps(m_breps, JoinTolerance);
          break;
        case JoinMode.Groups:
          pBreps = JoinByGroups();
          break;
        // JoinMode.None and any unknown value read back from settings or presets mesh the breps as
        // they are, with no joining.
        default:
          pBreps = m_breps.ToArray();
          break;
      }

      // MinimumTolerance and Tolerance both take MeshingTolerance, so one user value sets both the
      // minimum and the target tolerance.
      var pMeshingParams = MeshingParameters.Default;
      pMeshingParams.RefineGrid = false;
      pMeshingParams.MinimumTolerance = MeshingTolerance;
      pMeshingParams.MinimumEdgeLength = MeshingMinEdge;
      pMeshingParams.MaximumEdgeLength = MeshingMaxEdge;
      pMeshingParams.Tolerance = MeshingTolerance;

      var pRetMeshes = new List<Mesh>();
      for (int i = 0; i < pBreps.Length; i++)
      {
        var pMeshes = Mesh.CreateFromBrep(pBreps[i], pMeshingParams);
        // A brep that fails to mesh is skipped without an error, so the output may have fewer
        // meshes than there were breps.
        if (pMeshes != null)
        {
          pRetMeshes.AddRange(pMeshes);
        }
      }
      // When merging, an empty selection or a run where every meshing attempt failed still gives
      // one empty mesh, and the command adds that to the document.
      if (JoinMeshes)
      {
        var pJoinedMesh = new Mesh();
        foreach (var pMesh in pRetMeshes)
        {
          pJoinedMesh.Append(pMesh);
        }
        pRetMeshes = new List<Mesh>() { pJoinedMesh };
      }
      foreach (var pMesh in pRetMeshes)
      {
        // Runs after the merge, so the quad split covers the single combined mesh or every
        // separate mesh alike.
        pMesh.Faces.ConvertQuadsToTriangles();
      }
      return pRetMeshes;
    }

    /// <summary>
    /// Copies each option, but the new object shares m_breps and m_groups by reference, so changing
    /// those lists affects both objects.
    /// </summary>
    public BrepMeshingUtils Clone()
    {
      var pUtil = new BrepMeshingUtils(m_breps, m_groups);
      pUtil.MeshingTolerance = this.MeshingTolerance;
      pUtil.MeshingMaxEdge = MeshingMaxEdge;
      pUtil.MeshingMinEdge = MeshingMinEdge;
      pUtil.JoinMeshes = JoinMeshes;
      pUtil.JoinTolerance = JoinTolerance;
      pUtil.Mode = Mode;
      return pUtil;
    }

    /// <summary>
    /// The keys here must match the ones in ReadSettings, or the stored values are never read back.
    /// </summary>
    public void StoreSettings(PersistentSettings settings)
    {
      settings.SetDouble("brep.meshtol", MeshingTolerance);
      settings.SetDouble("brep.meshmaxedge", MeshingMaxEdge);
      settings.SetDouble("brep.meshminedge", MeshingMinEdge);
      settings.SetBool("brep.joinmeshes", JoinMeshes);
      settings.SetDouble("brep.jointol", JoinTolerance);
      settings.SetInteger("brep.joinmode", (int)Mode);
    }

    /// <summary>
    /// Each property's current value is the fallback, so a missing key leaves that option
    /// unchanged.
    /// </summary>
    public void ReadSettings(PersistentSettings settings)
    {
      MeshingTolerance = settings.GetDouble("brep.meshtol", MeshingTolerance);
      MeshingMaxEdge = settings.GetDouble("brep.meshmaxedge", MeshingMaxEdge);
      MeshingMinEdge = settings.GetDouble("brep.meshminedge", MeshingMinEdge);

      JoinMeshes = settings.GetBool("brep.joinmeshes", JoinMeshes);
      JoinTolerance = settings.GetDouble("brep.jointol", JoinTolerance);
      // The integer is cast without a range check. Values outside the enum fall to the default,
      // no-join branch in DoMesh.
      Mode = (JoinMode)settings.GetInteger("brep.joinmode", (int)Mode);
    }

    static string PresetFileName => Path.Combine(FileUtils.AppDataFolder, "meshing_preset.json");

    /// <summary>
    /// Always returns the two built-in presets, plus any presets from the JSON file. A file entry
    /// with the same name as a built-in one replaces it, because dictionary assignment overwrites.
    /// Every preset is bound to the breps and groups of source.
    /// </summary>
    public static Dictionary<string, BrepMeshingUtils> LoadPresets(BrepMeshingUtils source, string filename="")
    {
      var pRet = new Dictionary<string, BrepMeshingUtils>();
      if (String.IsNullOrEmpty(filename))
      {
        filename = PresetFileName;
      }
      var def = new BrepMeshingUtils(source.m_breps, source.m_groups);
      var coarsePreset = new BrepMeshingUtils(source.m_breps, source.m_groups);

      // The two built-in presets differ only in maximum edge length: 1.0 for the first and 2.0 for
      // the second. Both use 0.2 as minimum edge and 0.1 as both tolerances.
      coarsePreset.MeshingTolerance = def.MeshingTolerance =
          0.1;
      def.MeshingMaxEdge = 1.0;
      coarsePreset.MeshingMaxEdge = 2.0;
      coarsePreset.MeshingMinEdge = def.MeshingMinEdge = 0.2;
      coarsePreset.JoinMeshes = def.JoinMeshes = true;
      coarsePreset.JoinTolerance = def.JoinTolerance = 0.1;
      coarsePreset.Mode = def.Mode = JoinMode.Selection;
      // The built-in names pass through translation, so their keys depend on the UI language.
      pRet[I18n.Tr("Edge 1 mm")] = def;
      pRet[I18n.Tr("Edge 2 mm")] = coarsePreset;
      if (!File.Exists(filename))
        return pRet;
      string pString = File.ReadAllText(filename);
      if (String.IsNullOrEmpty(pString))
        return pRet;
      try
      {
        var pArray = JSON.Parse(pString).AsObject;
        // The loop runs to preset_count, not the array length. If the count is larger than the
        // array, the bad entry throws into the catch. Presets read before that point are kept.
        int numPresets = pArray["preset_count"].AsInt;
        var pPresets = pArray["presets"].AsArray;
        for (int i = 0; i < numPresets; i++)
        {
          var pPreset = pPresets[i].AsObject;
          string name = (string)pPreset["name"];
          var pMeshUtils = new BrepMeshingUtils(source.m_breps, source.m_groups);
          pMeshUtils.MeshingTolerance = pPreset["meshing_tol"].AsDouble;
          pMeshUtils.MeshingMinEdge = pPreset["meshing_minedge"].AsDouble;
          pMeshUtils.MeshingMaxEdge = pPreset["meshing_maxedge"].AsDouble;
          pMeshUtils.JoinMeshes = pPreset["join_meshes"].AsBool;
          pMeshUtils.JoinTolerance = pPreset["join_tol"].AsDouble;
          // join_mode holds the enum's integer value, as WritePresets writes it, for example 1 for
          // Selection.
          pMeshUtils.Mode = (JoinMode)pPreset["join_mode"].AsInt;
          pRet[name] = pMeshUtils;
        }
      }
      catch (Exception ex)
      {
        Log.Error("Exception reading presets for brep meshing: " + ex.Message);
      }
      return pRet;
    }

    /// <summary>
    /// Writes the same fields LoadPresets reads, with preset_count set to the dictionary size.
    /// Saving and loading again therefore gives back the same named presets. The file is
    /// overwritten as a whole, indented by two spaces.
    /// </summary>
    public static void WritePresets(Dictionary<string, BrepMeshingUtils> presets, string filename="")
    {
      var pWriter = new JSONObject();
      pWriter["preset_count"] = presets.Count;
      var pPresetWriter = new JSONArray();
      foreach (var pPresetPair in presets)
      {
        var pWrite = new JSONObject();
        var pPreset = pPresetPair.Value;
        pWrite["name"] = pPresetPair.Key;
        pWrite["meshing_tol"] = pPreset.MeshingTolerance;
        pWrite["meshing_minedge"] = pPreset.MeshingMinEdge;
        pWrite["meshing_maxedge"] = pPreset.MeshingMaxEdge;
        pWrite["join_meshes"] = pPreset.JoinMeshes;
        pWrite["join_tol"] = pPreset.JoinTolerance;
        pWrite["join_mode"] = (int)pPreset.Mode;

        pPresetWriter.Add(pWrite);
      }
      pWriter["presets"] = pPresetWriter;
      if (String.IsNullOrEmpty(filename))
      {
        filename = PresetFileName;
      }
      File.WriteAllText(filename, pWriter.ToString(2));
    }
  }

  public class MeshBrepCmd : ExceptionSafeCommand
  {
    public MeshBrepCmd Instance
    {
      get;
      private set;
    }

    public override string EnglishName
    {
      get { return "B_MeshBrep"; }
    }
    protected override string OutputName => "fromBrep";

    protected override string CommandContextHelpUrl => "https://docs.example/meshgen/#b_meshbrep";

    /// <summary>
    /// Flow: pick objects, read saved settings, show the dialog, then mesh only if the dialog ended
    /// with OK. Settings are stored only after a successful mesh.
    /// </summary>
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var pBreps = new List<Brep>();
      var pGroups = new List<int>();
      using (var pGetObjects = new GetObject())
      {
        pGetObjects.SetCommandPrompt(I18n.Tr("Select surfaces and polysurfaces to mesh"));
        pGetObjects.GeometryFilter = ObjectType.Surface | ObjectType.Brep;
        // Minimum 0 and maximum -1 allow any number of objects, but anything other than an object
        // result ends the command with nothing done.
        var rc = pGetObjects.GetMultiple(0, -1);
        if (rc != GetResult.Object)
          return Result.Nothing;
        for (int i = 0; i < pGetObjects.ObjectCount; i++)
        {
          var pObj = pGetObjects.Object(i);
          var pRhinoObj = pObj.Object();
          var pGroupList = pRhinoObj.GetGroupList();
          pBreps.Add(pObj.Brep());
          // Only the first group of an object is used. Objects in no group get -1, which
          // JoinByGroups treats as one shared group.
          if (pGroupList != null && pGroupList.Length > 0)
          {
            pGroups.Add(pGroupList[0]);
          }
          else
          {
            pGroups.Add(-1);
          }
        }
      }
      var pBrepMesher = new BrepMeshingUtils(pBreps, pGroups);
      pBrepMesher.ReadSettings(Settings);
      using (var pDlg = new MeshBrepDialog(doc, pBrepMesher))
      {
        pDlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
        // Presets are saved before the result is checked, so edits made in the dialog survive a
        // cancel.
        BrepMeshingUtils.WritePresets(pDlg.Presets);
        // The dialog may hand back a different preset object than the one passed in, so the mesher
        // is replaced before use.
        pBrepMesher = pDlg.Current;
        if (pDlg.Result != DialogResult.Ok)
        {
          return Result.Nothing;
        }
      }

      var pResult = pBrepMesher.DoMesh();
      foreach (var pMesh in pResult)
      {
        var pAttr = CreateOutputAttributes(doc);
        doc.Objects.Add(pMesh, pAttr);
      }
      pBrepMesher.StoreSettings(Settings);
      return Result.Success;
    }
  }

  public class MeshCompareCmd : ExceptionSafeCommand
  {
    public MeshCompareCmd Instance { get; private set; }

    public MeshCompareCmd()
    {
      Instance = this;
    }

    public override string EnglishName
    {
      get { return "B_Compare3D"; }
    }

    protected override string CommandContextHelpUrl => "https://docs.example/meshgen/#b_compare3d";

    public static string HeatmapFile => Path.Combine(Callavo.FileUtils.AppDataFolder, "heatmap.png");

    /// <summary>
    /// Every object that gets hidden is added to thingsToShow, and the finally block shows them
    /// again. This holds on cancel, on early return and on exceptions.
    /// </summary>
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      List<Guid> thingsToShow = new List<Guid>();
      try
      {
        using(var preview = new PreviewConduit(doc))
        {
          using(var getReferenceObject = new GetObject())
          {
            getReferenceObject.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;
            getReferenceObject.SetCommandPrompt(I18n.Tr("Select first surface, mesh or subD to compare "));
            var rcRef = getReferenceObject.Get();
            if(rcRef != GetResult.Object)
            {
              return Result.Nothing;
            }
            var otherObj = getReferenceObject.Object(0).Object();
            var otherMesh = MeshUtils.GetRenderMesh(otherObj, false);
            // The reference mesh must be set before the conduit is enabled, because its bounding
            // box and draw overrides read it.
            preview.SetReferenceMesh(otherMesh);
            doc.Objects.Hide(otherObj, true);
            thingsToShow.Add(otherObj.Id);
          }
          preview.Enabled = true;

          using(var getCompareObject = new GetObject())
          {
            getCompareObject.DisablePreSelect();
            getCompareObject.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;
            getCompareObject.SetCommandPrompt(I18n.Tr("Select second surface, mesh or subD for comparison"));
            GetResult rcComp = GetResult.Option;
            // In interactive mode a semi-modal form controls the distance. Otherwise a
            // command-line MaxDistance option is offered, defaulting to 100 within the range 1 to
            // 100000.
            if (mode == RunMode.Interactive)
            {
              rcComp = getCompareObject.Get();
              if(rcComp != GetResult.Object)
              {
                return Result.Nothing;
              }
              // The form is built before the compare mesh is set, because its stepper supplies the
              // starting cutoff of 100 and it takes the min/max label updates.
              var compareCmd = new CompareForm(doc, preview, getCompareObject);
              {
                var compObj = getCompareObject.Object(0).Object();
                var compMesh = MeshUtils.GetRenderMesh(compObj, false);
                preview.SetCompareMesh(compMesh, compareCmd.MaxDistance, compareCmd);
                doc.Objects.Hide(compObj, true);
                thingsToShow.Add(compObj.Id);
                doc.Views.Redraw();
                compareCmd.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
                // Objects picked through the form's Change button are hidden by the form, so their
                // ids are added here to be shown again.
                thingsToShow.AddRange(compareCmd.HideList);
              }
            }
            else
            {
              var optDist = new OptionDouble(100.0, 1.0, 100000.0);
              getCompareObject.AddOptionDouble(I18n.RhinoTr("MaxDistance"), ref optDist);
              // Loops while the user picks options or objects. Each new object replaces the
              // compare mesh and is hidden. Any other result, such as Enter or Escape, ends the
              // loop.
              while (rcComp == GetResult.Option || rcComp == GetResult.Object)
              {
                rcComp = getCompareObject.Get();
                if(rcComp == GetResult.Object)
                {
                  var compObj = getCompareObject.Object(0).Object();
                  var compMesh = MeshUtils.GetRenderMesh(compObj, false);
                  preview.SetCompareMesh(compMesh, optDist.CurrentValue, null);
                  doc.Objects.Hide(compObj, true);
                  thingsToShow.Add(compObj.Id);
                }
                doc.Views.Redraw();
              }
            }
          }
        }

      }
      finally
      {
        for(int i = 0; i < thingsToShow.Count; i++)
        {
          doc.Objects.Show(thingsToShow[i], true);
        }

      }
      return Result.Success;
    }

    /// <summary>
    /// Draws the reference mesh shaded with a heatmap texture. Each vertex's U coordinate picks a
    /// colour from the bitmap by how far that vertex is from the compare mesh.
    /// </summary>
    class PreviewConduit : CallavoDisplayConduit, IDisposable
    {
      Mesh m_referenceMesh;
      Mesh m_otherMesh;
      DisplayMaterial m_material;
      public PreviewConduit(RhinoDoc doc) : base(doc)
      {
        m_material = new DisplayMaterial();
        // The bitmap is written to a file in the app data folder because the material's texture is
        // set from a file name.
        var pBitmap = Resources.CurveMapBitmap;
        string pFilename = MeshCompareCmd.HeatmapFile;
        pBitmap.Save(pFilename, ImageFormat.Png);
        m_material.SetBitmapTexture(pFilename, true);
      }

      /// <summary>
      /// Before any compare mesh exists, every vertex gets U = 0.001, so the whole mesh shows the
      /// low end of the heatmap.
      /// </summary>
      public void SetReferenceMesh(Mesh reference)
      {
        m_referenceMesh = reference;
        m_referenceMesh.TextureCoordinates.Clear();
        var tcs = new Point2f[m_referenceMesh.Vertices.Count];
        for(int i = 0; i < tcs.Length; i++)
        {
          tcs[i] = new Point2f(0.001f, 0.0f);
        }
        m_referenceMesh.TextureCoordinates.SetTextureCoordinates(tcs);
      }

      /// <summary>
      /// Maps a distance linearly between min and max, then passes it to MathUtils.Clamp with
      /// bounds 0.001 and 0.99. For example, with min 0 and max 10, a distance of 2.5 gives U =
      /// 0.25, and a distance of 20 gives t = 2.
      /// </summary>
      Point2f FromDistance(double dist, double min, double max)
      {
        double t = (dist - min) / (max - min);
        return new Point2f(MathUtils.Clamp(0.001f, 0.99f, t), 0.0);
      }

      /// <summary>
      /// Needs both meshes set. The distance array is indexed by reference vertex, one U coordinate
      /// per vertex. The form, if there is one, then shows the min and max found.
      /// </summary>
      public void SetMaxDistance(double cutoff, CompareForm form)
      {
        double min, max;
        double[] dist = MeshUtils.Compare(m_referenceMesh, m_otherMesh, cutoff, out min, out max);
        for (int i = 0; i < m_referenceMesh.Vertices.Count; i++)
        {
          m_referenceMesh.TextureCoordinates.SetTextureCoordinate(i, FromDistance(dist[i], min, max));
        }
        form?.UpdateMinMax(min, max);
      }

      public void SetCompareMesh(Mesh otherm, double cutoff, CompareForm form)
      {
        m_otherMesh = otherm;
        SetMaxDistance(cutoff, form);
      }

      /// <summary>
      /// Adds the reference mesh's box so the viewport does not clip the drawn mesh. This requires
      /// SetReferenceMesh to have run first.
      /// </summary>
      protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
      {
        if (!IsValidDoc(e))
        {
          return;
        }
        base.CalculateBoundingBox(e);
        e.IncludeBoundingBox(m_referenceMesh.GetBoundingBox(false));
      }

      protected override void PostDrawObjects(DrawEventArgs e)
      {
        if (!IsValidDoc(e))
        {
          return;
        }
        base.PostDrawObjects(e);
        if (m_referenceMesh != null)
        {
          e.Display.DrawMeshShaded(m_referenceMesh, m_material);
        }
      }

      /// <summary>
      /// Disposing only disables the conduit, which stops drawing when the using block ends.
      /// </summary>
      public void Dispose()
      {
        this.Enabled = false;
      }
    }

    /// <summary>
    /// Shows the min and max distance labels around the heatmap image, and a stepper for the cutoff
    /// distance. Changing the stepper recomputes colours at once, and the Change button picks a new
    /// object to compare.
    /// </summary>
    class CompareForm : Dialog
    {
      Label m_minLbl = new Label();
      Label m_maxLbl = new Label();
      ImageView m_shadeView = new ImageView();
      Label m_distLbl = new Label();
      NumericStepper m_distStepper = new NumericStepper();
      Button m_compareOtherBtn = new Button();
      public List<Guid> HideList { get; private set; } = new List<Guid>();
      RhinoDoc m_doc;
      PreviewConduit m_preview;
      GetObject m_getobj;

      public double MaxDistance => m_distStepper.Value;

      void InitializeComponents()
      {
        Width = 350;
        m_shadeView.Image = Resources.CurveMapBitmap;
        m_distLbl.Text = I18n.Tr("Max distance");
        // Starts at 100, the same default the scripted path offers.
        m_distStepper.Value = 100;
        m_compareOtherBtn.Text = I18n.Tr("Change");
        var layout = new TableLayout();
        layout.Padding = new Padding(5);
        layout.Spacing = new Size(5, 5);
        layout.Rows.Add(TableLayout.Horizontal(5, m_minLbl, null, m_maxLbl));
        layout.Rows.Add(m_shadeView);
        layout.Rows.Add(TableLayout.Horizontal(5, m_distLbl, m_distStepper, m_compareOtherBtn));
        layout.Rows.Add(null);

        Content = layout;
        // Makes Enter trigger Change, which starts a new pick.
        DefaultButton = m_compareOtherBtn;
      }

      public CompareForm(RhinoDoc doc, PreviewConduit preview, GetObject go)
      {
        m_preview = preview;
        m_doc = doc;
        m_getobj = go;
        InitializeComponents();
        m_compareOtherBtn.Click += OnCompareClicked;
        m_distStepper.ValueChanged += OnDistanceChanged;
      }

      void OnDistanceChanged(object sender, EventArgs e)
      {
        m_preview.SetMaxDistance(MaxDistance, this);
      }

      /// <summary>
      /// Hides the form while the user picks, using the GetObject the command already set up. A
      /// pick that does not return an object leaves the current comparison as it is.
      /// </summary>
      void OnCompareClicked(object sender, EventArgs e)
      {
        this.PushPickButton(delegate(Object s, EventArgs arg) {
          var rcComp = m_getobj.Get();
          if(rcComp != GetResult.Object)
          {
            return;
          }
          var compObj = m_getobj.Object(0).Object();
          var compMesh = MeshUtils.GetRenderMesh(compObj, false);
          m_preview.SetCompareMesh(compMesh, MaxDistance, this);
          m_doc.Objects.Hide(compObj, true);
          HideList.Add(compObj.Id);
        });
      }

      /// <summary>
      /// Formats with two decimals, so for example 0.12345 is shown as 0.12.
      /// </summary>
      public void UpdateMinMax(double min, double max)
      {
        m_minLbl.Text = min.ToString("F2");
        m_maxLbl.Text = max.ToString("F2");
      }
    }
  }

}
