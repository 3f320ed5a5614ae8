/*
 * Maps modifier kinds to factory methods and lists the descriptors shown for each modifier. It
 * also batches refresh requests: each request schedules a ModifierCommand and restarts a shared UI
 * timer. When that timer fires, ModifierCommand.Flush runs, so a burst of edits is flushed once,
 * 1.5 seconds after the last one.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;

using Rhino;

namespace GaltaLio
{
  public static class ModifierProvider
  {
    public delegate GaltaLio.Modifier ModifierCreationDelegate(Guid Id);

    /// <summary>
    /// Kinds without an entry here, such as Invalid and Solidify, cannot be created.
    /// </summary>
    static Dictionary<Modifier.Kind, ModifierCreationDelegate> CreationDelegates =
      new Dictionary<Modifier.Kind, ModifierCreationDelegate>
      {
        { Modifier.Kind.MultiResolution, MultiResolutionMod.Create },
        { Modifier.Kind.SubdivisionSurf, SubdivisionSurfaceMod.Create},
        { Modifier.Kind.MirrorMesh, MirrorMeshMod.Create},
        { Modifier.Kind.BevelEdge, BevelEdgeMod.Create},
        { Modifier.Kind.WeldEdge, WeldEdgeMod.Create},
        { Modifier.Kind.UnweldEdge, UnweldEdgeMod.Create},
        { Modifier.Kind.Array, ArrayMod.Create},
        { Modifier.Kind.Remesh, RemeshMod.Create},
        { Modifier.Kind.Reduce, ReduceMod.Create},
        { Modifier.Kind.Thicken, ThickenMod.Create},
        { Modifier.Kind.MeshProject, MeshProjectMod.Create},
        { Modifier.Kind.UVTransfer, UvMeshMappingMod.Create},
        { Modifier.Kind.Remap, RemapMod.Create},
        { Modifier.Kind.Displacement, DisplacementMod.Create},
        { Modifier.Kind.Smooth, SmoothMod.Create},
        { Modifier.Kind.SnapToMesh, SnapToMod.Create},
        { Modifier.Kind.DodgeCurve, DodgeCurveMod.Create},
        { Modifier.Kind.DigitalTexture, DigitalTextureMod.Create},
        { Modifier.Kind.AutoRepairMesh, AutoRepairMeshMod.Create},
        { Modifier.Kind.VectorizedDT, VectorDigitalTextureMod.Create}
      };
    public static Modifier Create(Guid rhinoObjId, Modifier.Kind modkind)
    {
      // Returns null for an unregistered kind, and the caller receives no instance.
      if (CreationDelegates.ContainsKey(modkind))
        return CreationDelegates[modkind](rhinoObjId);
      return null;
    }

    static UITimer s_timer = null;
    public static List<Modifier.Descriptor> Descriptors = new List<Modifier.Descriptor> {
        MultiResolutionMod.ThisDesc,
        SubdivisionSurfaceMod.ThisDesc,
        MirrorMeshMod.ThisDesc,
        BevelEdgeMod.ThisDesc,
        WeldEdgeMod.ThisDesc,
        UnweldEdgeMod.ThisDesc,
        ArrayMod.ThisDesc,
        RemeshMod.ThisDesc,
        ReduceMod.ThisDesc,
        ThickenMod.ThisDesc,
        MeshProjectMod.ThisDesc,
        UvMeshMappingMod.ThisDesc,
        RemapMod.ThisDesc,
        DisplacementMod.ThisDesc,
        SmoothMod.ThisDesc,
        SnapToMod.ThisDesc,
        DodgeCurveMod.ThisDesc,
        AutoRepairMeshMod.ThisDesc
  };

    /// <summary>
    /// Eto UITimer intervals are in seconds.
    /// </summary>
    const double FlushTimout = 1.5;

    /// <summary>
    /// Does nothing while SolveImmediately is off. Otherwise it schedules a command tagged with the
    /// modifier's kind and owner, then restarts the timer.
    /// </summary>
    internal static void RefreshModifier(Modifier mod, ModifierOps action = ModifierOps.Refresh)
    {
      if (!Modifier.SolveImmediately)
        return;

      ModifierCommand cmd = new ModifierCommand
      {
        Kind = mod.ModKind,
        Operation = action,
        ObjectId = mod.OwnerId
      };
      cmd.Schedule();

      // The timer is created on first use and shared by both refresh methods.
      if (s_timer == null)
      {
        s_timer = new UITimer(OnTimerElapsed);
        s_timer.Interval = FlushTimout;
      }
      // Stopping before starting resets the countdown, so repeated calls push the flush later
      // instead of flushing once for each call.
      s_timer.Stop();
      s_timer.Start();

      return;
    }

    internal static void RefreshDigitalTexturesOnMultiples<T>(List<T> modifiers, ModifierOps action = ModifierOps.Refresh) where T:IDTmodifier
    {
      if (!Modifier.SolveImmediately)
        return;

      
      // Items that are not Modifier instances are skipped. A command is scheduled for each
      // remaining item, and the timer restarts once after the loop.
      foreach (var dt in modifiers)
      {
        var mod = dt as Modifier;
        if (mod == null)
          continue;

        ModifierCommand cmd = new ModifierCommand
        {
          Kind = mod.ModKind,
          Operation = action,
          ObjectId = mod.OwnerId
        };
        cmd.Schedule(); 

        
      }

      if (s_timer == null)
      {
        s_timer = new UITimer(OnTimerElapsed);
        s_timer.Interval = FlushTimout;
      }

      s_timer.Stop();
      s_timer.Start();

      return;
    }
    static void OnTimerElapsed(object sender, EventArgs e)
    {
      // Stopping first makes the timer fire once per burst instead of repeating.
      s_timer.Stop();
      ModifierCommand.Flush();
    }
  }
}
