/*
 * Remaps selected breps, meshes, points, curves and SubDs from a source mesh's UV layout onto a
 * target mesh. It can also carry, bake or drop each input's modifier stack, and it records history
 * so that results can be regenerated. SafeRun collects options and objects, saves the options,
 * asks for the source and target meshes, and calls RemapObjects. It then adds each result with
 * attributes copied from its input, a record from GetHistory, and a custom texture mapping built
 * from the remapped mapping mesh. RemapObjects configures a Remapper, tries a brep morph on each
 * geometry first and falls back to RemapGeo, and replaces entries of the uvmeshes list in place.
 * ReplayHistory reads back the slots written by GetHistory and reruns RemapObjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Render;
using Callavo;
using Rhino.Input.Custom;
using Rhino.UI;
using DocObjects = Rhino.DocObjects;
namespace GaltaLio
{
  public class RemapObjectsCmd : ExceptionSafeCommand
  {
    static RemapObjectsCmd _instance;

    /// <summary>
    /// The list order must match the ModStrat constants below, because the chosen list index is
    /// stored and compared as that integer.
    /// </summary>
    static readonly List<LocalizeStringPair> ModifierStrategies = new List<LocalizeStringPair>
    {
      I18n.RhinoTr("DoNothing"),
      I18n.RhinoTr("Copy"),
      I18n.RhinoTr("ApplyBeforeRemap"),
      I18n.RhinoTr("ApplyAfterRemap"),
    };

    /// <summary>
    /// Written into every history record; ReplayHistory refuses records with any other value, so a
    /// change to the slot layout needs a new value here.
    /// </summary>
    int HistoryVersion = 20231219;

    const string ToleranceKey = "uv_tolerance";
    const string EdgeLengthKey = "edge_length";

    const string ModifierStrategyKey = "modifier_strategy";

    const string SmoothKey = "smooth";
    const string RemapStrategyKey = "remap_strategy";

    const int ModStratDoNothing = 0;
    const int ModStratCopy = 1;
    const int ModStratApplyBefore = 2;
    const int ModStratApplyAfter = 3;

    public RemapObjectsCmd()
    {
      _instance = this;

    }

    public static RemapObjectsCmd Instance => _instance;

    public override string EnglishName => "B_RemapObjects";

    protected override string OutputName => "remapped";
    protected override string CommandContextHelpUrl => "http://docs.example/utils/#b_remapobjects";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      var objrefsToRemap = new List<ObjRef>();
      var objectsToRemap = new List<GeometryBase>();
      var uvmeshes = new List<Mesh>();

      // Tolerance is clamped to 0.001–0.9 with a default of 0.2, while segment length has no
      // bounds and defaults to 10.
      var toleranceOption = new OptionDouble(Settings.GetDouble(ToleranceKey, 0.2), 0.001, 0.9);
      var edgeLength = new OptionDouble(Settings.GetDouble(EdgeLengthKey, 10.0));

      var mstratInt = Settings.GetInteger(ModifierStrategyKey, ModStratCopy);

      var smoothToggle = new OptionToggle(Settings.GetBool(SmoothKey, true), I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));

      // True means UVMap and false means Skinning; the mapping to Remapper.Strategy is done below.
      var strategyChoices = new OptionToggle(Settings.GetBool(RemapStrategyKey, true), I18n.RhinoTr("Skinning"), I18n.RhinoTr("UVMap"));

      using (var getObjectsToRemap = new GetObject())
      {
        getObjectsToRemap.SetCommandPrompt(I18n.Tr("Please select the objects to remap"));
        getObjectsToRemap.GeometryFilter = Rhino.DocObjects.ObjectType.Brep | Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.Point | Rhino.DocObjects.ObjectType.Curve | Rhino.DocObjects.ObjectType.SubD;
        getObjectsToRemap.GroupSelect = true;

        // The list option is not bound by ref like the others, so its returned index is needed to
        // recognise clicks on it in the loop below.
        var modStratIndex = getObjectsToRemap.AddOptionList(I18n.RhinoTr("Modifiers"), ModifierStrategies, mstratInt);
        getObjectsToRemap.AddOptionDouble(I18n.RhinoTr("Tolerance"), ref toleranceOption);
        getObjectsToRemap.AddOptionDouble(I18n.RhinoTr("SegmentLength"), ref edgeLength);
        getObjectsToRemap.AddOptionToggle(I18n.RhinoTr("Smooth"), ref smoothToggle);
        getObjectsToRemap.AddOptionToggle(I18n.RhinoTr("Strategy"), ref strategyChoices);

        var res = GetResult.Option;
        while (res == GetResult.Option)
        {
          // A minimum of 1 and a maximum of 0 let the user keep adding objects until they finish
          // the selection.
          res =  getObjectsToRemap.GetMultiple(1, 0);
          // The chosen modifier strategy has to be read from the option right after each prompt,
          // since nothing else records it.
          if(getObjectsToRemap.OptionIndex() == modStratIndex)
          {
            mstratInt = getObjectsToRemap.Option().CurrentListOptionIndex;
          }
        }
      
        // Any result other than picked objects cancels before Settings are changed.
        if (res != GetResult.Object)
        {
          return Result.Cancel;
        }

        for (var i = 0; i < getObjectsToRemap.ObjectCount; i++)
        {
          var objRef = getObjectsToRemap.Object(i);
          objrefsToRemap.Add(objRef);
          objectsToRemap.Add(objRef.Geometry());

          var ro = objRef.Object();
          // One mapping mesh is stored per input, possibly null, so uvmeshes stays index-aligned
          // with objrefsToRemap and objectsToRemap.
          var m = UvUtils.GetMappingMesh(ro);
          uvmeshes.Add(m);
        }
      }

      // Options are saved here, before the mesh picks, so they persist even if the source or
      // target prompt is cancelled.
      Settings.SetInteger(ModifierStrategyKey, mstratInt);
      Settings.SetDouble(ToleranceKey, toleranceOption.CurrentValue);
      Settings.SetDouble(EdgeLengthKey, edgeLength.CurrentValue);
      Settings.SetBool(SmoothKey, smoothToggle.CurrentValue);
      Settings.SetBool(RemapStrategyKey, strategyChoices.CurrentValue);

      Mesh sourceUvMesh = null;
      Mesh targetUvMesh = null;
      ObjRef sourceMesh = null;
      ObjRef targetMesh = null;

      using (var gobj = new GetObject())
      {
        gobj.SetCommandPrompt(I18n.Tr("Please select the source mesh for the mapping"));
        gobj.GeometryFilter = Rhino.DocObjects.ObjectType.Mesh | Rhino.DocObjects.ObjectType.SubD;
        // Preselection is off so objects still selected from the first prompt are not taken as the
        // source mesh.
        gobj.DisablePreSelect();

        var res1 = gobj.Get();
        if (res1 != GetResult.Object)
        {
          return Result.Cancel;
        }
        sourceUvMesh = UvUtils.GetCorrectUvMesh(gobj.Object(0).Object());
        // The ObjRefs are kept for the history record, while the UV meshes feed the remapper.
        sourceMesh = gobj.Object(0);

        gobj.SetCommandPrompt(I18n.Tr("Please select the target mesh for the mapping"));
        gobj.DisablePreSelect();
        res1 = gobj.Get();
        if (res1 != GetResult.Object)
        {
          return Result.Cancel;
        }

        targetUvMesh = UvUtils.GetCorrectUvMesh(gobj.Object(0).Object());
        targetMesh = gobj.Object(0);

      }

      // ApplyBeforeRemap bakes the modifiers into the geometry, so the remap works on the modified
      // shapes.
      if (mstratInt == ModStratApplyBefore)
      {
        objectsToRemap = Modifier.ApplyModifiers(objrefsToRemap, objectsToRemap);
      }


      // The toggle is stored as the enum's integer, because that is the form RemapObjects and the
      // history record take.
      var strategy = strategyChoices.CurrentValue ? (int)Remapper.Strategy.UvMap : (int)Remapper.Strategy.Skinning;

      var newgeos = RemapObjects(sourceUvMesh, targetUvMesh, toleranceOption.CurrentValue, edgeLength.CurrentValue, smoothToggle.CurrentValue, strategy, objectsToRemap, uvmeshes);

      if(mstratInt== ModStratApplyAfter)
      {
        newgeos = Modifier.ApplyModifiers(objrefsToRemap, newgeos);
      }

      // Null means the remapper could not be set up; RemapObjects has already printed the reason.
      if (newgeos == null)
      {
        return Result.Failure;
      }

      var history = GetHistory(sourceMesh, targetMesh, objrefsToRemap, toleranceOption.CurrentValue, edgeLength.CurrentValue, smoothToggle.CurrentValue, strategy);

      // RemapGeo can return several pieces for one input, so newgeos may outnumber the inputs.
      // Extra results borrow the last input: with 2 inputs and 3 results, results 0 and 1 use
      // inputs 0 and 1, and result 2 uses input 1.
      for (var i = 0; i < newgeos.Count; i++)
      {
        var attribs = CreateOutputAttributes(doc, objrefsToRemap[Math.Min(i, objrefsToRemap.Count - 1)].Object(), "");
        var origIdx = i < objrefsToRemap.Count ? i : objrefsToRemap.Count - 1;
        // The duplicated attributes carry the input's modifier stack, and only the Copy strategy
        // keeps it.
        if(mstratInt == ModStratCopy)
        {
          Modifier.CopyModifiers(attribs, objrefsToRemap[origIdx]);
        }
        else
        {
          // The duplicated attributes carry the input's stack, which only Copy keeps.
          (attribs.UserData.Find(ModifierStack.Type) as ModifierStack)?.Modifiers.Clear();
        }

        // The history record is attached to every added result, so all outputs update together on
        // replay.
        var addedId = doc.Objects.Add(newgeos[i], attribs, history, false);

        var newobj = doc.Objects.FindId(addedId);

        Modifier.SetOwner(newobj);

        // By now uvmeshes holds the remapped mapping mesh; it is applied as a custom mesh mapping
        // on channel 1, and CommitChanges stores it on the object.
        var uvm = origIdx < uvmeshes.Count ? uvmeshes[origIdx] : null;
        if (uvm != null)
        {
          var texmap = TextureMapping.CreateCustomMeshMapping(uvm);
          newobj.SetTextureMapping(1, texmap, Transform.Identity);
          newobj.CommitChanges();
        }


      }

      

      return Result.Success;
    }
    
    
    
    /// <summary>
    /// Returns null if the source mesh, target mesh or preparation fails, and otherwise the
    /// remapped geometries in input order. Geometries that morph as breps appear as the input
    /// instances themselves. uvmeshes must have at least as many entries as geometries, and its
    /// non-empty entries are replaced by remapped meshes.
    /// </summary>
    public List<GeometryBase> RemapObjects(Mesh sourceMesh, Mesh targetMesh, double tolerance, double edgeLength, bool smooth, int remapStrat, List<GeometryBase> geometries, List<Mesh> uvmeshes)
    {
      // Tolerance and edge length are narrowed to float for the Remapper, which is disposed when
      // the method returns.
      using (var remapper = new Remapper((float)tolerance, (float)edgeLength))
      {



        if (!remapper.SetSourceMesh(sourceMesh))
        {
          RhinoApp.WriteLine(I18n.Tr("Cannot set the source mesh. Something is wrong with it."));
          return null;
        }

        if (!remapper.SetTargetMesh(targetMesh))
        {
          RhinoApp.WriteLine(I18n.Tr("Cannot set the target mesh. Something is wrong with it."));
          return null;
        }

        // Smooth and strategy are set before Prepare, since preparation is the last setup step
        // before any remap.
        remapper.SetSmooth(smooth);
        remapper.SetStrategy((Remapper.Strategy)remapStrat);

        if (!remapper.Prepare())
        {
          RhinoApp.WriteLine(I18n.Tr("Impossible to prepare the remapping"));
          return null;
        }

        var morph = new RemapperMorph(remapper);
        var remappedGeometries = new List<GeometryBase>(geometries.Count);
        
        for (var i = 0; i < geometries.Count; i++)
        {
          
          // If the brep morph applies, the geometry itself has been changed and is kept; otherwise
          // RemapGeo returns pieces, and null pieces are skipped.
          if(morph.MorhpBrep(geometries[i]))
          {
            remappedGeometries.Add(geometries[i]);
          }
          else
          {
            var transformedGeos = remapper.RemapGeo(geometries[i]);
            foreach (var g in transformedGeos)
            {
              if(g!=null)remappedGeometries.Add(g);
            }
          }
          
          
          var uvmesh = uvmeshes[i];
          

          // Null or empty mapping meshes are left as they are. Otherwise every mesh piece RemapGeo
          // returns is appended into one mesh that replaces the entry.
          if(uvmesh!=null && uvmesh.Vertices.Count>0)
          {
            var transformedUvmesh = remapper.RemapGeo(uvmesh);
            var fullUvmesh = new Mesh();
            foreach (var g in transformedUvmesh)
            {
              var m = g as Mesh;
              if(m!=null)
              {
                fullUvmesh.Append(m);
              }
            }
            uvmeshes[i] = fullUvmesh;
          }
        }

        return remappedGeometries;
      }
      
    }

    /// <summary>
    /// Slot layout: 0 source, 1 target, 2 tolerance, 3 edge length, 4 object count, 5 smooth, 6
    /// strategy, then one ObjRef per object from 7 on. ReplayHistory reads the same slots.
    /// </summary>
    public HistoryRecord GetHistory(ObjRef sourceMesh, ObjRef targetMesh, List<ObjRef> objects,
      double tolerance, double edgeLenght, bool smooth, int remapStrategy)
    {
      var record = new HistoryRecord(this, HistoryVersion);
      record.SetObjRef(0, sourceMesh);
      record.SetObjRef(1, targetMesh);

      record.SetDouble(2, tolerance);
      record.SetDouble(3, edgeLenght);
      record.SetInt(4, objects.Count);
      record.SetBool(5, smooth);
      record.SetInt(6, remapStrategy);

      // Next element is 7
      var idx = 7;
      // With three objects, their references go to slots 7, 8 and 9.
      for (var i = 0; i < objects.Count; i++)
      {
        record.SetObjRef(idx, objects[i]);
        idx++;
      }

      return record;
    }

    /// <summary>
    /// Returns false as soon as any stored value is missing or unusable, and otherwise updates the
    /// existing results in order.
    /// </summary>
    protected override bool ReplayHistory(ReplayHistoryData replayData)
    {
      if (replayData.HistoryVersion != HistoryVersion) return false;

      var sourceRef = replayData.GetRhinoObjRef(0);
      if (sourceRef == null) return false;

      var targetRef = replayData.GetRhinoObjRef(1);
      if (targetRef == null) return false;


      // Only geometry that casts to Mesh passes; any other geometry type for source or target ends
      // the replay with false.
      var sourceMesh = replayData.Document.Objects.FindGeometry(sourceRef.ObjectId) as Mesh;
      var targetMesh = replayData.Document.Objects.FindGeometry(targetRef.ObjectId) as Mesh;

      if (sourceMesh == null || targetMesh == null) return false;
      double tolerance;
      if (!replayData.TryGetDouble(2, out tolerance)) return false;
      double edgeLength;
      if (!replayData.TryGetDouble(3, out edgeLength)) return false;

      bool smooth;
      if (!replayData.TryGetBool(5, out smooth)) return false;

      int remStratInt;
      if (!replayData.TryGetInt(6, out remStratInt)) return false;

      int numObjs;
      if (!replayData.TryGetInt(4, out numObjs)) return false;

      // Starts at index 7
      var idx = 7;
      var objects = new List<GeometryBase>();
      var meshes = new List<Mesh>();
      var doc = replayData.Document;
      // A missing reference is skipped, but idx still advances, so the following slots stay
      // aligned.
      for (var i = 0; i < numObjs; i++)
      {
        var objRef = replayData.GetRhinoObjRef(idx);
        if (objRef != null)
        {
          var rhinoObject = doc.Objects.FindId(objRef.ObjectId);
          var geo = rhinoObject.Geometry;
          if (geo != null)
          {
            objects.Add(geo);
          }
          // Null mapping meshes make RemapObjects skip its UV mesh remapping during replay.
          meshes.Add(null);
        }
        idx++;
      }

      var resultGeos = RemapObjects(sourceMesh, targetMesh, tolerance, edgeLength, smooth, remStratInt, objects, meshes);
      if (resultGeos == null) return false;
      // Results are matched to existing outputs by position, so more results than outputs cannot
      // be placed.
      if (resultGeos.Count > replayData.Results.Length) return false;

      for (var i = 0; i < resultGeos.Count; i++)
      {

        var resultGeo = resultGeos[i];
        
        // Each result is updated by the first type it matches; a geometry matching none of these
        // types leaves its output unchanged.
        var curve = resultGeo as Curve;
        if (curve != null)
        {
          replayData.Results[i].UpdateToCurve(curve, replayData.Results[i].ExistingObject.Attributes);
          continue;
        }
        
        var mesh = resultGeo as Mesh;
        if (mesh != null)
        {
          replayData.Results[i].UpdateToMesh(mesh, replayData.Results[i].ExistingObject.Attributes);
          continue;
        }

        var subd = resultGeo as SubD;
        if (subd != null)
        {
          replayData.Results[i].UpdateToSubD(subd, replayData.Results[i].ExistingObject.Attributes);
          continue;
        }

        var brep = resultGeo as Brep;
        if (brep != null)
        {
          replayData.Results[i].UpdateToBrep(brep, replayData.Results[i].ExistingObject.Attributes);
          continue;
        }

        var srf = resultGeo as Surface;
        if (srf != null)
        {
          replayData.Results[i].UpdateToSurface(srf, replayData.Results[i].ExistingObject.Attributes);
          continue;
        }
      }

      return true;
    }

  }
}
