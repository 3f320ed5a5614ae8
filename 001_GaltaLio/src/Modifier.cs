/*
 * Base class for mesh modifiers that are attached to Rhino objects through a ModifierStack.
 * ApplyMod turns a mesh or SubD into a working mesh, runs the subclass's Apply and then AfterBake,
 * and rebuilds a SubD when the input was one. Edits follow a set order: BeginEdit finds the owner
 * object by OwnerId and notifies its stack, and Refresh or SetActive hands the modifier to
 * ModifierProvider for a deferred update. Static helpers copy stacks into new object attributes,
 * set stack owners, and run stacks over lists of geometry.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.Collections;

namespace GaltaLio
{
  /// <summary>
  /// Modifier base class. Applies a mesh operation to mesh and SubD objects.
  /// </summary>
  public abstract class Modifier : IDisposable
  {
    public struct Descriptor
    {
      public string Name
      {
        get;
        internal set;
      }
      public string Description
      {
        get;
        internal set;
      }
      public Modifier.Kind ModKind
      {
        get;
        internal set;
      }
    }

    /// <summary>
    /// Each kind is mapped to a factory in ModifierProvider, and Duplicate relies on that mapping
    /// to create the copy.
    /// </summary>
    public enum Kind { Invalid,
      MultiResolution, SubdivisionSurf, MirrorMesh, BevelEdge, WeldEdge, Array,
      Remesh, Reduce, Solidify, Thicken,
      MeshProject, UVTransfer, Remap, UnweldEdge, Displacement,
      Smooth, SnapToMesh, DodgeCurve, DigitalTexture, AutoRepairMesh, VectorizedDT
    };

    public virtual Modifier.Kind ModKind { get { return Modifier.Kind.Invalid; } }

    public const int DefaultUiSpacing = 2;
    /// <summary>
    /// Subdivision density used when a SubD is meshed from its limit surface.
    /// </summary>
    public const int SubDivisions = 2;

    public Guid OwnerId { get; internal set; }
    public String Name { get; set; }
    /// <summary>
    /// When SolveImmediately is false, RefreshModifier returns at once and schedules nothing.
    /// </summary>
    public static bool Exporting { get; set; } = false;
    public bool IsActive { get; internal set; } = true;
    public bool IsExpanded { get; set; } = true;

    public static bool SolveImmediately { get; set; } = true;

    protected Modifier(string name, Guid id)
    {
      Name = name;
      OwnerId = id;
    }

    public virtual void Read(ArchivableDictionary dict)
    {
      // These keys must match the ones in Write; a missing key keeps the current property value.
      const string modNameKey = "modifier.name";
      const string ownerIdKey = "modifier.ownerid";
      const string isActiveKey = "modifier.isactive";
      const string expandedKey = "modifier.expanded";

      Name = dict.GetString(modNameKey, Name);
      OwnerId = dict.GetGuid(ownerIdKey, OwnerId);
      IsActive = dict.GetBool(isActiveKey, IsActive);
      IsExpanded = dict.GetBool(expandedKey, IsExpanded);
    }

    public virtual void Write(ArchivableDictionary dict)
    {
      const string modNameKey = "modifier.name";
      const string ownerIdKey = "modifier.ownerid";
      const string isActiveKey = "modifier.isactive";
      const string expandedKey = "modifier.expanded";

      dict.Set(modNameKey, Name);
      dict.Set(ownerIdKey, OwnerId);
      dict.Set(isActiveKey, IsActive);
      dict.Set(expandedKey, IsExpanded);
    }

    public void SetActive(bool active)
    {
      // Skips the refresh when the state is unchanged.
      if (IsActive == active)
        return;
      IsActive = active;
      ModifierProvider.RefreshModifier(this);
    }

    protected internal void Refresh(ModifierOps operation = ModifierOps.Refresh)
    {
      ModifierProvider.RefreshModifier(this, operation);
    }

    public abstract Mesh Apply(RhinoDoc doc, Mesh input);
    public abstract Control GetUiControl(RhinoDoc doc);

    public GeometryBase ApplyMod(RhinoDoc doc, GeometryBase geo, bool applyToLimitSrf)
    {
      Mesh mesh = null;
      ObjectType innerType = ObjectType.Mesh;
      if (geo is Mesh)
      {
        mesh = (Mesh)geo;
        innerType = ObjectType.Mesh;
      }
      else if (geo is SubD subD)
      {
        // A SubD is meshed either from its limit surface or from its control net, depending on the
        // caller's flag. Geometry that is neither a mesh nor a SubD leaves mesh null and is
        // returned unchanged.
        mesh = applyToLimitSrf ? Mesh.CreateFromSubD(subD, SubDivisions) : Mesh.CreateFromSubDControlNet(subD);
        innerType = ObjectType.SubD;
      }

      if (mesh == null)
        return geo;

      mesh = Apply(doc, mesh);
      var afterBakeMesh = AfterBake(doc, mesh);
      switch (innerType)
      {
        case ObjectType.Mesh:
        default:
          return afterBakeMesh;
        // A SubD input is rebuilt from the result without interpolating mesh vertices, and creases
        // are set where the mesh has doubled edges.
        case ObjectType.SubD:
          var options = new SubDCreationOptions
          {
            InterpolateMeshVertices = false,
            InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshDoubleEdge
          };

          return SubD.CreateFromMesh(afterBakeMesh, options);
      }
    }

    public virtual Mesh AfterBake(RhinoDoc doc, Mesh input) { return input; }

    // Returns null when the class doesn't override this method.
    internal virtual ModifierDisplayMaterial UpdateConduitMaterial(RhinoDoc doc, RhinoObject obj)
    {
      return null;
    }

    /// <summary>
    /// Creates the new instance through ModifierProvider.Create using this modifier's ModKind and
    /// OwnerId. Subclasses add their own fields on top of the returned object.
    /// </summary>
    public virtual Modifier Duplicate()
    {
      Modifier m = ModifierProvider.Create(OwnerId, ModKind);
      m.Name = Name;
      m.IsExpanded = IsExpanded;
      m.IsActive = IsActive;
      return m;
    }

    bool BelongsTo(ModifierStack stack)
    {
      // Compares references, so a different modifier with equal settings does not count.
      for (int i = 0; i < stack.Modifiers.Count; i++)
        if (stack.Modifiers[i] == this)
          return true;
      return false;
    }

    /// <summary>
    /// Returns false, without notifying any stack, when the document is null, the owner is not
    /// found, the owner has no stack, or this modifier is not in that stack.
    /// </summary>
    public bool BeginEdit(RhinoDoc doc)
    {
      if (doc == null)
        return false;

      var rhObj = doc.Objects.Find(OwnerId);
      if (rhObj == null)
        return false;

      var modStack = ModifierStack.Get(rhObj);
      if (modStack != null && BelongsTo(modStack))
      {
        modStack.BeginEdit();
        return true;
      }
      return false;
    }

    public static void CopyModifiers(ObjectAttributes attr, ObjRef original)
    {
      RhinoObject rhObj = original.Object();
      var modStack = ModifierStack.Get(rhObj);
      if (modStack == null)
        return;

      // The copied stack is added to the attributes' user data, so an object created from those
      // attributes carries its own modifiers.
      var newStack = modStack.Duplicate();
      attr.UserData.Add(newStack);
    }

    public static bool SetOwner(RhinoObject thisOwner)
    {
      var modStack = ModifierStack.Get(thisOwner);
      if (modStack == null)
        return false;

      modStack.SetOwnerId(thisOwner.Id);
      return true;
    }

    /// <summary>
    /// objects and geos are paired by index. Entries are skipped when the object has no stack, is
    /// neither a SubD nor a mesh, or its geometry slot is null, and those entries keep their value.
    /// The same list is updated in place and returned.
    /// </summary>
    public static List<GeometryBase> ApplyModifiers(List<ObjRef> objects, List<GeometryBase> geos)
    {
      for (int i = 0; i < objects.Count; i++)
      {
        RhinoObject obj = objects[i].Object();
        var modStack = ModifierStack.Get(obj);
        if (modStack == null)
          continue;

        if (!(obj.Geometry is SubD || obj.Geometry is Mesh))
          continue;

        var geo = geos[i];
        if (geo != null)
          geos[i] = modStack.BuildRenderMesh(obj.Document, geo, false);
      }

      return geos;
    }

    #region IDisposable Support

    /// <summary>
    /// The flag makes repeat calls do nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (m_disposedValue)
        return;
      m_disposedValue = true;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    bool m_disposedValue = false; // To detect redundant calls
  }
}
