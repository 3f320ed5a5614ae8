/*
 * Enables soft-edit grips on meshes and selects the grips for the chosen vertices, then opens the
 * soft edit panel. The selection maps each object id to vertex indices. Grip indices still
 * selected in previously created containers are merged into it before those containers are
 * replaced. TurnOnGrips creates a SoftEditGripContainer per object and stores it in m_containers
 * by object id, and SelectVertices reads it back from there. The grips enabler is registered once
 * per command instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;

using Rhino.Input.Custom;
using Rhino.Geometry;
using Rhino.DocObjects.Custom;

namespace GaltaLio
{
  public class ShowSoftEditGripsCmd : ExceptionSafeCommand
  {
    static ShowSoftEditGripsCmd _instance;
    /// <summary>
    /// Ensures TurnOnGrips is registered as the grips enabler only on the first run.
    /// </summary>
    bool m_gripEnabled;
    /// <summary>
    /// Keyed by object id; each TurnOnGrips call for an object overwrites its entry, so the map
    /// holds that object's latest container.
    /// </summary>
    Dictionary<Guid, SoftEditGripContainer> m_containers = new Dictionary<Guid, SoftEditGripContainer>();



    public ShowSoftEditGripsCmd()
    {
      _instance = this;
    }

    public static ShowSoftEditGripsCmd Instance => _instance;

    public override string EnglishName => "B_SoftEditGrips";

    protected override string CommandContextHelpUrl => "https://docs.example/utils/#b_softeditgrips";

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // The vertices to be selected  subObjectId -> vIndices
      var selection = CommonUtils.GetVerticesFromSubObject(I18n.Tr("Preselect vertices, faces, edges or meshes to soft edit"), ObjectType.Mesh);

      // Find all the unique objects that need to be edited
      var selectedObjects = new List<RhinoObject>();
      if (selection == null || selection.Count == 0)
      {
        return Result.Cancel;
      }

      

      foreach (var kvp in selection)
      {
        var ro = doc.Objects.FindId(kvp.Key);
        // Only mesh objects are kept, so SubD ids in the selection get no grips here.
        if (ro != null && ro.ObjectType == Rhino.DocObjects.ObjectType.Mesh)
          selectedObjects.Add(ro);
      }
      
      // Add back the old selection
      AddOldSelection(selection);

      if (!m_gripEnabled)
      {
        // Turn on grips for selected objects
        CustomObjectGrips.RegisterGripsEnabler(TurnOnGrips, typeof(SoftEditGripContainer));
        m_gripEnabled = true;
      }


      // Force immediate call to setup editing grips
      foreach (var selObj in selectedObjects)
      {
        TurnOnGrips(selObj);
        selObj.Select(false);
      }

      // Select all the correct vertices
      SelectVertices(selection);

      // Show the panel
      Panels.OpenPanel(SoftEditPanel.ThisId);


      doc.Views.Redraw();

      return Result.Cancel;
    }

    /// <summary>
    /// Must run before TurnOnGrips replaces the containers, since it reads the grip selection of
    /// the old ones.
    /// </summary>
    void AddOldSelection(Dictionary<Guid, HashSet<int>> selection)
    {
      foreach(var kvp in m_containers)
      {
        HashSet<int> sel;
        if(!selection.TryGetValue(kvp.Key, out sel))
        {
          sel = new HashSet<int>();
          selection[kvp.Key] = sel;
        }
        // Example: if an old container has grips 3 and 5 selected and the new selection is {5, 7},
        // the entry becomes {3, 5, 7}. Objects with no new selection get an entry holding only
        // their old indices.
        sel.UnionWith(kvp.Value.GetSelectIndices());
        
      }
    }

    /// <summary>
    /// Vertex indices are used directly as grip indices, and only objects that have a container get
    /// grips selected.
    /// </summary>
    void SelectVertices(Dictionary<Guid, HashSet<int>> selection)
    {
      foreach(var kvp in selection)
      {
        SoftEditGripContainer c;
        if(m_containers.TryGetValue(kvp.Key, out c))
        {
          foreach(var idx in kvp.Value)
          {
            var grip = c.Grip(idx);
            grip.Select(true);
          }
        }
      }

    }

    /// <summary>
    /// Ignores null, and builds a container from SubD or mesh geometry. It stores the container
    /// through Instance, so a command instance must already exist.
    /// </summary>
    internal static void TurnOnGrips(RhinoObject obj)
    {
      if (obj == null)
        return;
      var subDObject = obj as SubDObject;
      if (subDObject != null)
      {
        var container = new SoftEditGripContainer(subDObject.Geometry as SubD);
        obj.EnableCustomGrips(container);
        Instance.m_containers[obj.Id] = container;
      }

      var meshObject = obj as MeshObject;
      if(meshObject != null)
      {
        var container = new SoftEditGripContainer(meshObject.MeshGeometry);
        obj.EnableCustomGrips(container);
        Instance.m_containers[obj.Id] = container;
      }
    }

    
  }
}
