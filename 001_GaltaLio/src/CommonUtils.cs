/*
 * Helpers shared by the plugin's Rhino commands and Eto dialogs. They cover object filtering and
 * labels, creating layers, naming plot widths, placing windows, and turning picked mesh or SubD
 * components into vertex index sets. The two vertex-gathering methods run an interactive GetObject
 * prompt and collect indices into hash sets, so a vertex shared by several picked faces or edges
 * is stored once. The GetPickButtonText overloads build button captions from object names and fall
 * back to a default text. SelectMeshVertices does the reverse of the pickers: it selects given
 * vertex and topology-edge indices on a mesh object. The class holds no state, so any method can
 * be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Color = System.Drawing.Color;

namespace GaltaLio
{
  public static class CommonUtils
  {
    public const int IconButtonWidth = 23;

    /// <summary>
    /// Matches the GetObject custom geometry filter signature; it accepts a component only when its
    /// geometry is a Curve, whatever the object or component index.
    /// </summary>
    public static bool CurveCustomFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex)
    {
      if (geometry is Curve)
        return true;
      return false;
    }

    public static void MakeMenuButton(Button btn)
    {
      btn.Image = Resources.Chevron;
      btn.ImagePosition = ButtonImagePosition.Right;

    }

    /// <summary>
    /// Several related object types share one label, for example BrepLoop, BrepVertex and Extrusion
    /// all read as "Polysurface". Any type not listed falls through to an empty string.
    /// </summary>
    public static string GetObjectTypeName(ObjectType objType)
    {
      switch (objType)
      {
        case ObjectType.Point:
        case ObjectType.PointSet:
          return I18n.Tr("Point");
        case ObjectType.Curve:
          return I18n.Tr("Curve");
        case ObjectType.Surface:
          return I18n.Tr("Surface");
        case ObjectType.Brep:
        case ObjectType.BrepLoop:
        case ObjectType.BrepVertex:
        case ObjectType.Extrusion:
          return I18n.Tr("Polysurface");
        case ObjectType.Mesh:
        case ObjectType.MeshVertex:
        case ObjectType.MeshEdge:
        case ObjectType.MeshFace:
          return I18n.Tr("Mesh");
        case ObjectType.Light:
          return I18n.Tr("Light");
        case ObjectType.Phantom:
          return I18n.Tr("Phantom");
        case ObjectType.ClipPlane:
          return I18n.Tr("Clip plane");
        case ObjectType.Annotation:
          return I18n.Tr("Note");
        case ObjectType.InstanceDefinition:
        case ObjectType.InstanceReference:
          return I18n.Tr("Block");
        case ObjectType.TextDot:
          return I18n.Tr("Dot");
        case ObjectType.Hatch:
          return I18n.Tr("Hatch");
        case ObjectType.Grip:
        case ObjectType.MorphControl:
        case ObjectType.Cage:
          return I18n.Tr("Control object");
        case ObjectType.SubD:
          return I18n.Tr("SubD");
        case ObjectType.PolysrfFilter:
        case ObjectType.EdgeFilter:
        case ObjectType.PolyedgeFilter:
          return I18n.Tr("Filter");
      }

      return "";
    }

    /// <summary>
    /// Returns the existing layer unchanged when one with this name exists; only a missing layer is
    /// created, with a black color.
    /// </summary>
    public static Layer AcquireLayer(RhinoDoc doc, string name)
    {
      var layer = doc.Layers.FindName(name);
      if (layer == null)
      {
        var index = doc.Layers.Add(name, Color.Black);
        layer = doc.Layers[index];
      }

      return layer;
    }

    /// <summary>
    /// Compares against exact sentinel values: -1 reads as "No print", 0 as "Default" and 0.0001 as
    /// "Hairline". Any other width is shown through ToString in the current culture, for example
    /// 0.35 becomes "0.35".
    /// </summary>
    public static string ConvertPlotWidthToName(double value)
    {
      if (value == -1)
        return "No print";
      if (value == 0)
        return "Default";
      if (value == 0.0001)
        return "Hairline";
      return value.ToString();
    }

    /// <summary>
    /// True when the point lies inside the bounds of at least one connected screen.
    /// </summary>
    public static bool IsPointOnScreen(PointF pt)
    {
      foreach (var screen in Screen.Screens)
      {
        if (screen.Bounds.Contains(pt))
          return true;
      }

      return false;
    }

    /// <summary>
    /// A position saved under an earlier screen layout can leave the window's top-left corner off
    /// every current screen; in that case the window is moved to (50, 50) so it stays reachable.
    /// </summary>
    public static void RestoreLocation(Window form)
    {
      form.RestorePosition(null);
      if (!IsPointOnScreen(form.Location))
        form.Location = new Eto.Drawing.Point(50, 50);
    }

    /// <summary>
    /// Gets a dictionary of vertices from the selected subobjects(vertices, edges or faces).
    /// </summary>
    /// <param name="message">The message to display when getting the subobjects.</param>
    /// <param name="additionalTypes">The additional object types to include in the filter. Mesh and subD subobjects cannot be selected anyway.</param>
    /// <param name="maxnum">The maximum number of subobjects to select. The default is -1, which means no limit.</param>
    /// <returns>A dictionary where the keys are the object ids os the selected subobjects and the values are hashsets of vertex indices.</returns>
    public static Dictionary<Guid, HashSet<int>> GetVerticesFromSubObject(string message, ObjectType additionalTypes,
                                                                          int maxnum = -1)
    {
      // Keys are object ids. For a mesh the values are mesh vertex indices; for a SubD they are
      // SubD vertex ids converted to int.
      var dict = new Dictionary<Guid, HashSet<int>>();
      var allowedTypes = ObjectType.MeshVertex | ObjectType.MeshEdge | ObjectType.MeshFace;

      using (var go = new GetObject())
      {
        go.SubObjectSelect = true;
        go.SetCommandPrompt(message);
        go.GeometryFilter = allowedTypes | additionalTypes;

        // Any result other than Object, such as a cancel, returns the empty dictionary.
        var res = go.GetMultiple(1, maxnum);

        if (res != GetResult.Object)
          return dict;

        for (int i = 0; i < go.ObjectCount; i++)
        {
          var objRef = go.Object(i);
          var obj = objRef.Object();
          var sci = objRef.GeometryComponentIndex;

          // A whole-object pick has no component index. The object then maps to an empty set, and
          // this replaces any set already built for it by earlier component picks.
          if (sci.ComponentIndexType == ComponentIndexType.InvalidType)
          {
            dict[obj.Id] = new HashSet<int>();
            continue;
          }

          var mesh = objRef.Mesh();
          var subD = objRef.SubD();

          if (!dict.TryGetValue(objRef.ObjectId, out var hs))
          {
            hs = new HashSet<int>();
            dict[objRef.ObjectId] = hs;
          }

          switch (sci.ComponentIndexType)
          {
            case ComponentIndexType.MeshVertex:
              hs.Add(sci.Index);
              break;
            case ComponentIndexType.MeshFace:
              {
                // A triangle adds its three corners and a quad also adds D; for example, a quad
                // with A=0, B=1, C=5 and D=4 adds {0, 1, 5, 4}.
                var face = mesh.Faces[sci.Index];
                hs.Add(face.A);
                hs.Add(face.B);
                hs.Add(face.C);
                if (face.IsQuad)
                  hs.Add(face.D);
                break;
              }
            // A topology vertex can stand for several coincident mesh vertices, so all the mesh
            // vertices behind both ends of the edge are added.
            case ComponentIndexType.MeshTopologyEdge:
              {
                var pair = mesh.TopologyEdges.GetTopologyVertices(sci.Index);
                hs.UnionWith(mesh.TopologyVertices.MeshVertexIndices(pair.I));
                hs.UnionWith(mesh.TopologyVertices.MeshVertexIndices(pair.J));
                break;
              }
            case ComponentIndexType.MeshTopologyVertex:
              hs.UnionWith(mesh.TopologyVertices.MeshVertexIndices(sci.Index));
              break;
            case ComponentIndexType.SubdVertex:
              hs.Add(sci.Index);
              break;
            case ComponentIndexType.SubdFace:
              {
                var face = subD.Faces.Find(sci.Index);

                for (var j = 0; j < face.VertexCount; j++)
                {
                  var vertex = face.VertexAt(j);
                  // SubD components are stored by vertex Id rather than by position in a list.
                  hs.Add(Convert.ToInt32(vertex.Id));
                }

                break;
              }
            case ComponentIndexType.SubdEdge:
              var edge = subD.Edges.Find(sci.Index);
              hs.Add(Convert.ToInt32(edge.VertexFrom.Id));
              hs.Add(Convert.ToInt32(edge.VertexTo.Id));
              break;
          }
        }
      }

      return dict;
    }

    /// <summary>
    /// Lets the user gather vertex indices of one given object, either by picking its components
    /// or, for a mesh, by picking a curve that lies on it. The result set is shared by both modes,
    /// so picks made in component mode are kept when the user switches to curve mode.
    /// </summary>
    public static HashSet<int> GetVertices(RhinoObject obj)
    {
      var subd = obj.Geometry as SubD;
      var mesh = obj.Geometry as Mesh;

      var result = new HashSet<int>();

      // True means component-pick mode and false means curve mode. The toggle is only offered for
      // meshes, so a SubD always stays in component mode.
      var meshTransformMode = new OptionToggle(true, I18n.RhinoTr("PickCurve"), I18n.RhinoTr("SelectSubObjects"));
      var allowedTypes = ObjectType.MeshVertex | ObjectType.MeshEdge | ObjectType.MeshFace;

      using (var go = new GetObject())
      {
        if (mesh != null)
          go.AddOptionToggle(I18n.RhinoTr("Mode"), ref meshTransformMode);

        // Starting as Option makes the loop run at least once; an Option result also re-enters the
        // loop so the new toggle value picks the mode.
        var res = GetResult.Option;
        while (res == GetResult.Option)
        {
          if (meshTransformMode.CurrentValue)
          {
            // The same GetObject is reused by both modes, so sub-object selection and the filter
            // are set again each time because curve mode changes them.
            go.SubObjectSelect = true;
            go.SetCommandPrompt(I18n.Tr("Select vertices, edges or faces to add"));
            go.GeometryFilter = allowedTypes;

            res = go.GetMultiple(1, 0);

            switch (res)
            {
              case GetResult.Option:
                continue;
              case GetResult.Object:
                for (int i = 0; i < go.ObjectCount; i++)
                {
                  var objRef = go.Object(i);
                  var selObj = objRef.Object();
                  // Components picked on any other object are ignored.
                  if (selObj.Id != obj.Id)
                    continue;

                  var sci = objRef.GeometryComponentIndex;
                  if (sci.ComponentIndexType == ComponentIndexType.InvalidType)
                    continue;

                  switch (sci.ComponentIndexType)
                  {
                    case ComponentIndexType.MeshVertex:
                      result.Add(sci.Index);
                      break;
                    case ComponentIndexType.MeshFace:
                      {
                        var face = mesh.Faces[sci.Index];
                        result.Add(face.A);
                        result.Add(face.B);
                        result.Add(face.C);
                        if (face.IsQuad)
                          result.Add(face.D);
                        break;
                      }
                    case ComponentIndexType.MeshTopologyEdge:
                      {
                        var pair = mesh.TopologyEdges.GetTopologyVertices(sci.Index);
                        result.UnionWith(mesh.TopologyVertices.MeshVertexIndices(pair.I));
                        result.UnionWith(mesh.TopologyVertices.MeshVertexIndices(pair.J));
                        break;
                      }
                    case ComponentIndexType.MeshTopologyVertex:
                      result.UnionWith(mesh.TopologyVertices.MeshVertexIndices(sci.Index));
                      break;
                    case ComponentIndexType.SubdVertex:
                      result.Add(sci.Index);
                      break;
                    case ComponentIndexType.SubdFace:
                    {
                      var face = subd.Faces.Find(sci.Index);

                      for (var j = 0; j < face.VertexCount; j++)
                      {
                        var vertex = face.VertexAt(j);
                        result.Add(Convert.ToInt32(vertex.Id));
                      }

                      break;
                    }
                    case ComponentIndexType.SubdEdge:
                      var edge = subd.Edges.Find(sci.Index);
                      result.Add(Convert.ToInt32(edge.VertexFrom.Id));
                      result.Add(Convert.ToInt32(edge.VertexTo.Id));
                      break;
                  }
                }

                // After a successful pick the loop repeats the prompt, so the user can keep adding
                // components. A cancel returns null; any other result ends the loop and returns
                // the collected set.
                continue;
            }

            if (res == GetResult.Cancel)
              return null;
            break;
          }

          // Curve mode: a single curve pick whose nearby mesh topology vertices are added, and
          // which then ends the method.
          CurveObject curveObj = null;
          go.SetCommandPrompt(I18n.Tr("Select curve on a mesh"));
          go.GeometryFilter = ObjectType.Curve;
          go.SubObjectSelect = false;
          // Objects selected before this prompt, such as mesh components from the earlier mode,
          // cannot be used as the curve.
          go.DisablePreSelect();
          res = go.Get();
          switch (res)
          {
            case GetResult.Object:
              curveObj = go.Object(0).Object() as CurveObject;
              // A pick that is not a curve object prompts again.
              if (curveObj == null)
                continue;

              var curve = curveObj.CurveGeometry;
              if (curve == null)
                return null;

              // Topology vertices found along the curve are expanded into every mesh vertex index
              // they stand for before being added to the result.
              var topVertices = MeshUtils.FindTopologyVertices(mesh, curve, 2);
              foreach (var index in topVertices)
              {
                foreach (var meshIndex in mesh.TopologyVertices.MeshVertexIndices(index))
                {
                  result.Add(meshIndex);
                }
              }

              return result;
            case GetResult.Option:
              continue;
            default:
              // Cancel or any other result returns null, and the component picks gathered so far
              // are dropped.
              return null;
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Gets the pick button text. If the action has an associated object, returns the object's name. Otherwise, returns the default text.
    /// </summary>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="actionObj">The action object.</param>
    /// <param name="defaultText">The default text to return if obj is null.</param>
    /// <returns>The pick button text.</returns>
    public static string GetPickButtonText(RhinoDoc doc, ActionObject actionObj, string defaultText)
    {
      var text = defaultText;

      if (actionObj != null)
      {
        text = GetPickButtonText(doc, actionObj.Id, defaultText);
      }

      return text;
    }

    /// <summary>
    /// Gets the pick button text. If the id corresponds to a rhino object, returns the object's name. Otherwise, returns the default text.
    /// </summary>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="objGuid">The id of the object.</param>
    /// <param name="defaultText">The default text to return if obj is null.</param>
    /// <returns>The pick button text.</returns>
    public static string GetPickButtonText(RhinoDoc doc, Guid objGuid, string defaultText)
    {
      var text = defaultText;

      // An id that is not found and an object with an empty name both keep the default text.
      var obj = doc.Objects.Find(objGuid);
      if (obj != null && !string.IsNullOrEmpty(obj.Name))
      {
        text = obj.Name;
      }

      return text;
    }

    /// <summary>
    /// Gets the pick button text for a list of object ids. Returns a string with the object names separated by commas.
    /// </summary>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="objGuids">The list of object ids.</param>
    /// <param name="defaultText">The default text to return if no objects are found.</param>
    /// <returns>The pick button text.</returns>
    public static string GetPickButtonText(RhinoDoc doc, List<Guid> objGuids, string defaultText)
    {
      var text = "";

      for (int i = 0; i < objGuids.Count; i++)
      {
        var objGuid = objGuids[i];
        var obj = doc.Objects.Find(objGuid);

        if (obj != null && !string.IsNullOrEmpty(obj.Name))
        {
          if (i > 0)
            text += ", ";
          text += obj.Name;
        }
      }

      if (string.IsNullOrEmpty(text))
        text = defaultText;

      return text;
    }

    /// <summary>
    /// Returns false only when the object or its mesh is null. Indices outside the vertex or
    /// topology-edge range are skipped silently, so the result is true even when nothing gets
    /// selected.
    /// </summary>
    public static bool SelectMeshVertices(RhinoDoc doc, MeshObject meshObject, IEnumerable<int> indices,
                                          IEnumerable<int> edges)
    {
      if (meshObject == null)
        return false;

      var mesh = meshObject.MeshGeometry;
      if (mesh == null)
        return false;

      foreach (var index in indices)
      {
        if (index < 0 || index >= mesh.Vertices.Count)
          continue;

        // Vertex indices refer to mesh vertices, while the edges collection holds topology edge
        // indices.
        var compInd = new ComponentIndex(ComponentIndexType.MeshVertex, index);
        meshObject.SelectSubObject(compInd, true, true, true);
      }

      foreach (var index in edges)
      {
        if (index < 0 || index >= mesh.TopologyEdges.Count)
          continue;

        var compInd = new ComponentIndex(ComponentIndexType.MeshTopologyEdge, index);
        meshObject.SelectSubObject(compInd, true, true, true);
      }

      // The selection changes are committed once, after both loops have run.
      meshObject.CommitChanges();
      return true;
    }
  }
}
