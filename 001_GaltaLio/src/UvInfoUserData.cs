/*
 * Keeps a canvas size and a list of pinned vertex index sets on a Rhino object's attributes, and
 * saves them in the archive as one dictionary. Write stores the keys canvassize and pinned_count,
 * then one pinned_i key per set; Read rebuilds the list from those keys. Duplication and
 * ReplaceUserData both go through CloneInto, which deep-copies the arrays.
 */
using System;
using System.Collections.Generic;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using Rhino.Geometry;

namespace GaltaLio
{
  /// <summary>
  /// User data attached to objects to store the UV canvas size and pinned vertex sets.
  /// </summary>
  [System.Runtime.InteropServices.Guid("D00A7E0C-95A7-44E7-8142-ECCFAD8C5834")]
  public class UvInfoUserData : UserData
  {
    public static Type ThisType = typeof(UvInfoUserData);
    public const double DefaultCanvasSize = 500.0;

    public double CanvasSize { get; set; } = DefaultCanvasSize;
    /// <summary>
    /// Each array is one pinned set of vertex indices. List order decides each set's pinned_i key
    /// on write.
    /// </summary>
    public List<int[]> PinnedVertices = new List<int[]>();

    /// <summary>
    /// Returning true makes this data save with the object whenever the document is written.
    /// </summary>
    public override bool ShouldWrite => true;

    protected override void OnDuplicate(UserData source)
    {
      base.OnDuplicate(source);
      if (source is UvInfoUserData src)
        src.CloneInto(this);
    }

    public void CloneInto(UvInfoUserData ud)
    {
      ud.CanvasSize = CanvasSize;
      // Each array is copied element by element, so the target shares no arrays with this instance
      // and later edits to one don't show in the other.
      ud.PinnedVertices = new List<int[]>(PinnedVertices.Count);
      for (int i = 0; i < PinnedVertices.Count; i++)
      {
        var copy = new int[PinnedVertices[i].Length];
        Array.Copy(PinnedVertices[i], copy, PinnedVertices[i].Length);
        ud.PinnedVertices.Add(copy);
      }
    }

    protected override bool Read(BinaryArchiveReader archive)
    {
      var dict = archive.ReadDictionary();
      CanvasSize = dict.GetDouble("canvassize", CanvasSize);
      // Clearing first makes a read replace the list instead of appending to it.
      PinnedVertices.Clear();
      // A missing count gives 0 and an empty list. Missing or non-int[] entries are skipped, so
      // pinned_count 3 with pinned_1 absent yields two sets.
      int count = dict.GetInteger("pinned_count", 0);
      for (int i = 0; i < count; i++)
      {
        string key = "pinned_" + i;
        if (dict.ContainsKey(key))
        {
          var arr = dict[key] as int[];
          if (arr != null)
            PinnedVertices.Add(arr);
        }
      }
      return true;
    }

    protected override bool Write(BinaryArchiveWriter archive)
    {
      var dict = new ArchivableDictionary();
      dict.Set("canvassize", CanvasSize);
      dict.Set("pinned_count", PinnedVertices.Count);
      for (int i = 0; i < PinnedVertices.Count; i++)
      {
        string key = "pinned_" + i;
        dict.Set(key, (IEnumerable<int>)PinnedVertices[i]);
      }
      archive.WriteDictionary(dict);
      return true;
    }

    #region Helpers

    /// <summary>
    /// Gets the UvInfoUserData from a RhinoObject, or null if not present.
    /// </summary>
    public static UvInfoUserData GetUserData(RhinoObject obj)
    {
      var ud = obj.Attributes.UserData.Find(ThisType);
      return ud as UvInfoUserData;
    }

    /// <summary>
    /// Copies the given instance into the UvInfoUserData already on a RhinoObject,
    /// or attaches the given instance if none is present.
    /// </summary>
    public static void ReplaceUserData(RhinoObject obj, UvInfoUserData ud)
    {
      var existing = obj.Attributes.UserData.Find(ThisType);
      var existingUd = existing as UvInfoUserData;
      if (existingUd != null)
      {
        // Copying into the existing instance keeps a single UvInfoUserData on the object. In this
        // branch, ud itself is never attached.
        ud.CloneInto(existingUd);
        return;
      }
      obj.Attributes.UserData.Add(ud);
    }

    /// <summary>
    /// Adds a set of pinned vertices.
    /// </summary>
    internal void AddPinned(HashSet<int> pinnedVerts)
    {
      // Elements follow the HashSet's enumeration order, so the array has no guaranteed sort
      // order.
      var arr = new int[pinnedVerts.Count];
      int i = 0;
      foreach(int v in pinnedVerts)
      {
        arr[i] = v;
        i++;
      }
      PinnedVertices.Add(arr);
    }

    #endregion
  }
}
