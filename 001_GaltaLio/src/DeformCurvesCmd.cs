/*
 * Deforms selected curves by building a working mesh region around them on the active construction
 * plane and remapping each curve from the rigidly moved mesh to the deformed one. Initialize
 * collects the curves and returns the plane transforms and the inflated size of their bounds.
 * CurvesGeometryData carries original, transformed and deformed curve lists through each
 * transformation and deformation step, rebuilding a Remapper every time a deformation is applied.
 * The conduit draws whichever deformed curves the latest data holds, and Finalize adds them to the
 * document. The options add a remapper segment length on top of the base mesh edge length and
 * mode.
 */
using System;
using System.Collections.Generic;
using Callavo;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Color = System.Drawing.Color;

namespace GaltaLio
{
  public class DeformCurvesCmd : DeformScanCmd
  {
    public DeformCurvesCmd() : base(1)
    {
      _instance = this;
    }

    private static DeformCurvesCmd _instance;
    public static DeformCurvesCmd Instance
    {
      get { return _instance; }
    }

    public override string EnglishName => "B_DeformCurves";

    private const double RemapTolerance = 10.0;
    private const double InflateFactor = 0.1;
    private const string EdgeLenRemapperKey = "edgelenremapper-deformcurves";
    protected override string CommandContextHelpUrl => "https://docs.example/utils/#b_deformcurves";
    /// <summary>
    /// Prompts are keyed by step index 0 to 6. A new dictionary is built on every read, so each
    /// text is translated at the moment it is read.
    /// </summary>
    protected override Dictionary<int, string> CommandPromptDict => new Dictionary<int, string>()
    {
      { 0, I18n.Tr("Please select the target position where the curves will be moved to")},
      { 1, I18n.Tr("Please select the first point")},
      { 2, I18n.Tr("Please select the target position")},
      { 3, I18n.Tr("Please select the second point")},
      { 4, I18n.Tr("Please select the target position. The curves will be rotated and scaled to match that")},
      { 5, I18n.Tr("Please select the curves point to move")},
      { 6, I18n.Tr("Please select the target position")},
    };

    #region XFormation

    internal override BaseDeformConduit CreateConduit(RhinoDoc doc, string filename, BaseOptions optInfo = null)
    {
      return new DeformCurvesConduit(doc);
    }

    /// <summary>
    /// Returns null when no curves are selected. Otherwise filename stays null and the returned
    /// data holds world↔plane transforms and the region's width and height in plane units.
    /// </summary>
    internal override DeformScanUtils.MeshGenerationData Initialize(RhinoDoc doc, out string filename, out List<Curve> curves)
    {
      filename = null;
      curves = new List<Curve>();

      // Ask the user to select the curves to deform
      using (var getObj = new GetObject())
      {
        getObj.SetCommandPrompt(I18n.Tr("Please select some curves"));
        getObj.GeometryFilter = ObjectType.Curve;

        // A minimum of 1 and a maximum of 0 allow any number of curves, at least one.
        var get_rc = getObj.GetMultiple(1, 0);
        if (get_rc != GetResult.Object)
          return null;

        foreach (var obj in getObj.Objects())
          curves.Add(obj.Geometry() as Curve);
      }

      var view = doc.Views.ActiveView;
      var vp = view.ActiveViewport;
      var plane = vp.ConstructionPlane();

      // Build the output mesh
      var box = BoundingBox.Empty;
      // The curves' boxes are taken in construction-plane coordinates, so Min and Max below are
      // plane-local values rather than world points.
      foreach (var curve in curves)
        box.Union(curve.GetBoundingBox(plane));

      // Padding is 10% of the box diagonal, added on every side in X and Y only. A 100 by 50 box
      // (diagonal ≈ 111.8) grows by ≈ 11.18 per side to about 122.4 by 72.4.
      var inflateDist = box.Diagonal.Length * InflateFactor;
      box.Inflate(inflateDist, inflateDist, 0);
      // PointAt turns the local minimum corner back into a world point, so the region's plane
      // origin sits at its lower-left corner.
      plane.Origin = plane.PointAt(box.Min.X, box.Min.Y, box.Min.Z);
      var width = box.Max.X - box.Min.X;
      var height = box.Max.Y - box.Min.Y;

      var meshGenerationData = new DeformScanUtils.MeshGenerationData();
      var toWorldXY = Transform.PlaneToPlane(plane, Plane.WorldXY);
      meshGenerationData.ToWorldXY = toWorldXY;
      var toCPlane = Transform.PlaneToPlane(Plane.WorldXY, plane);
      meshGenerationData.ToCPlane = toCPlane;
      meshGenerationData.Size = new Point2d(width, height);

      return meshGenerationData;
    }

    internal override MeshGeometryData CreateGeometryData(Mesh mesh, List<Curve> curves = null)
    {
      return new CurvesGeometryData(mesh, curves);
    }

    /// <summary>
    /// Geometry data for the curve deformation: the curves as selected, after the rigid
    /// transformation, and after the mesh deformation, plus the remapper's segment length.
    /// </summary>
    internal class CurvesGeometryData : MeshGeometryData
    {
      public List<Curve> OriginalCurves { get; set; }
      public List<Curve> TransformedCurves { get; set; }
      public List<Curve> DeformedCurves { get; set; }

      public double RemapperEdgeLen { get; set; } = 5.0;

      public CurvesGeometryData()
      {

      }

      /// <summary>
      /// All three lists start as the same list instance, holding the same curve objects.
      /// </summary>
      public CurvesGeometryData(Mesh originalMesh, List<Curve> originalCurves):
        base(originalMesh)
      {
        this.OriginalCurves = originalCurves;
        this.TransformedCurves = originalCurves;
        this.DeformedCurves = originalCurves;
      }

      public override MeshGeometryData Duplicate()
      {
        var other = new CurvesGeometryData();
        CloneInto(other);
        return other;
      }


      /// <summary>
      /// OriginalCurves is copied as a new list of the same curve objects, while the transformed
      /// and deformed curves are duplicated one by one. This lets the clone's curves be transformed
      /// without touching this instance's.
      /// </summary>
      public override void CloneInto(MeshGeometryData other)
      {
        base.CloneInto(other);
        var otherc = other as CurvesGeometryData;

        otherc.OriginalCurves = new List<Curve>(this.OriginalCurves);
        otherc.TransformedCurves = new List<Curve>();
        foreach(var curve in this.TransformedCurves)
        {
          otherc.TransformedCurves.Add(curve.DuplicateCurve());
        }
        otherc.DeformedCurves = new List<Curve>();
        foreach (var curve in this.DeformedCurves)
        {
          otherc.DeformedCurves.Add(curve.DuplicateCurve());
        }
        otherc.RemapperEdgeLen = this.RemapperEdgeLen;
      }

      /// <summary>
      /// Curves are transformed in place alongside the base mesh. Deformed then points at the same
      /// list, so the preview shows the rigidly moved curves until a deformation is applied.
      /// </summary>
      internal override void ApplyTransformation(Transform trans)
      {
        base.ApplyTransformation(trans);

        foreach (var curve in TransformedCurves)
        {
          curve.Transform(trans);
        }

        DeformedCurves = TransformedCurves;
      }

      /// <summary>
      /// A new remapper is built from the current transformed and deformed meshes each time. A
      /// curve that remaps to nothing is dropped, and only the first piece of a remap result is
      /// kept, so DeformedCurves can be shorter than TransformedCurves.
      /// </summary>
      internal override void ApplyDeformation(DeformScanUtils.MeshGenerationData meshGenerationData, BaseOptions optInfo, 
                                              Dictionary<Point3d, Point3d> mapping)
      {
        base.ApplyDeformation(meshGenerationData, optInfo, mapping);
        var deformedCurves = new List<Curve>();

        var remapper = CreateRemapper();
        foreach (var curve in TransformedCurves)
        {
          var remappedCurves = remapper.Remap(curve);
          if (remappedCurves == null || remappedCurves.Length == 0)
          {
            continue;
          }
          deformedCurves.Add(remappedCurves[0]);
        }

        DeformedCurves = deformedCurves;
      }

      /// <summary>
      /// Configured with a fixed tolerance of 10 and the current segment length cast to float, then
      /// prepared against the source and target meshes before being returned, so callers can remap
      /// straight away.
      /// </summary>
      public Remapper CreateRemapper()
      {
        var remapper = new Remapper(tolerance: RemapTolerance, segmentLength: (float)RemapperEdgeLen);
        // The remapped curve should probably not be smoothed
        remapper.SetSmooth(false);
        // This has to be Strategy.Skinning (old and new mesh), cannot remap using the mesh and pts as verts right now!
        remapper.SetStrategy(Remapper.Strategy.Skinning);
        remapper.SetSourceMesh(TransformedMesh);
        remapper.SetTargetMesh(DeformedMesh);
        remapper.Prepare();
        return remapper;
      }
    }

    #endregion

    #region Commands

    /// <summary>
    /// The mesh edge length may range from 0 to 1e8 and the remapper segment length from 1e-8 to
    /// 100, the latter starting at 5 when nothing is stored. The mode index is always 0 here.
    /// </summary>
    internal override BaseOptions CreateOptions()
    {
      var edgeLen = new OptionDouble(Settings.GetDouble(EdgeLenKey, DefaultEdgeLen), 0, 1e8);

      var usingMesh = new OptionToggle(Settings.GetBool(MeshModeKey, true),
        I18n.RhinoTr("Weighted"), I18n.RhinoTr("Mesh"));

      var modeIndex = 0;

      var edgeLenRemapper = new OptionDouble(Settings.GetDouble(EdgeLenRemapperKey, 5.0), 1e-8, 100);

      var opt = new DeformCurvesOptions(edgeLen, usingMesh, modeIndex, edgeLenRemapper);
      return opt;
    }

    private class DeformCurvesOptions : BaseOptions
    {
      private OptionDouble m_edgeLenRemapper;
      public DeformCurvesOptions(OptionDouble edgeLen, OptionToggle samplesAsVerts, int modeIndex, OptionDouble edgeLenRemapper): base(edgeLen, samplesAsVerts, modeIndex)
      {
        m_edgeLenRemapper = edgeLenRemapper;
      }
      public override void AddOptions(GetPoint gp)
      {
        base.AddOptions(gp);
        gp.AddOptionDouble(I18n.RhinoTr("RemapperEdgeLen"), ref m_edgeLenRemapper);
        
      }

      /// <summary>
      /// The remapper segment length is written into the curve data before the base regeneration
      /// runs, so a changed value is in place for that regeneration.
      /// </summary>
      public override void RegenerateWithNewOptions(ref MeshGeometryData data, BaseDeformConduit conduit, GetPoint gp, Dictionary<Point3d, Point3d> mapping, DeformScanUtils.MeshGenerationData meshGenerationData)
      {
        var curveData = data as CurvesGeometryData;
        curveData.RemapperEdgeLen = m_edgeLenRemapper.CurrentValue;
        base.RegenerateWithNewOptions(ref data, conduit, gp, mapping, meshGenerationData);
      }
    }

    /// <summary>
    /// Only the mesh edge length is written back; the mode toggle and the remapper segment length
    /// are not stored here.
    /// </summary>
    internal override void SaveOptions(BaseOptions opt)
    {
      Settings.SetDouble(EdgeLenKey, opt.EdgeLen.CurrentValue);
    }

    /// <summary>
    /// Each deformed curve becomes its own document object with the "curve" output suffix.
    /// </summary>
    internal override void Finalize(RhinoDoc doc, BaseOptions opt, string filename, MeshGeometryData data)
    {
      var curveData = data as CurvesGeometryData;
      foreach (var curve in curveData.DeformedCurves)
      {
        var attributes = CreateOutputAttributes(doc, null, "curve");
        doc.Objects.AddCurve(curve, attributes);
      }
    }

    private class DeformCurvesConduit : BaseDeformConduit
    {
      public List<Curve> Curves { get; private set; } = new List<Curve>();

      public DeformCurvesConduit(RhinoDoc doc):base(doc)
      {
        Enabled = true;
      }

      /// <summary>
      /// Swaps in the latest deformed curve list, which PostDrawObjects draws in the feedback
      /// colour on each redraw.
      /// </summary>
      internal override void Update(MeshGeometryData geoData)
      {
        var curveData = geoData as CurvesGeometryData;
        this.Curves = curveData.DeformedCurves;
      }

      protected override void PostDrawObjects(DrawEventArgs e)
      {
        foreach (var curve in Curves)
        {
          e.Display.DrawCurve(curve, ApplicationSettings.AppearanceSettings.FeedbackColor);
        }
        base.PostDrawObjects(e);
      }

      /// <summary>
      /// During a point pick the curves are drawn from the data passed in, not from the list stored
      /// by Update, and then the base conduit adds its own drawing.
      /// </summary>
      public override void OnDynamicDraw(GetPointDrawEventArgs e, MeshGeometryData data, int index)
      {
        var curveData = data as CurvesGeometryData;
        var curvesEval = curveData.DeformedCurves;

        foreach (var curve in curvesEval)
        {
          e.Display.DrawCurve(curve, ApplicationSettings.AppearanceSettings.FeedbackColor);
        }
        
        
        base.OnDynamicDraw(e, data, index);
      }

    }

    #endregion
  }
}
