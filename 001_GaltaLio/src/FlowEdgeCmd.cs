/*
 * Runs an interactive Rhino command that moves picked mesh edge loops onto picked curves, or pins
 * single mesh vertices to picked points, and then relaxes each mesh around those constraints.
 * SafeRun works in turns: each turn collects edges or one vertex, then a target curve (optionally
 * trimmed through SelectSubCurve and ExtractCurve) or a target point. It files them per mesh
 * object in a FlowEdgeData dictionary, which the FlowEdgeConduit also reads to draw the preview.
 * When the user accepts nothing, FlowEdge splits each mesh into disjoint pieces, maps loop
 * vertices through a FlowSpaceMorph and runs ArapDeformer steps that hold the moved and pinned
 * vertices fixed. The result either replaces the input mesh or is added as a new object.
 */
using Callavo;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Morphs;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Timers;

namespace GaltaLio
{
public class FlowEdgeCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// One turn's picked topology edges on one mesh. It also holds the curve joined from those
    /// edges, the curve they flow onto, the set of topology vertices those edges touch, and a
    /// preview color.
    /// </summary>
    class EdgeLoop
    {
      public List<int> Indices
      {
        get { return m_indices; }
        set { m_indices = value; }
      }
      private List<int> m_indices = new List<int>();

      /// <summary>
      /// Stays null until the user picks a target curve for this turn; the conduit draws it only
      /// once it is set.
      /// </summary>
      public Curve TargetCurve;
      public Curve CurveEdgeloop;
      /// <summary>
      /// Filled by ExtractEdgeLoops with topology vertex indices. SplitComponents later replaces
      /// the set with indices local to one disjoint piece of the mesh.
      /// </summary>
      public HashSet<int> CoupledVerts
      {
        get{ return m_verticesIndeces; }
        set{ m_verticesIndeces = value; }
      }
      private HashSet<int> m_verticesIndeces = new HashSet<int>();
      public Color Color = Color.Transparent;

      public EdgeLoop(List<int> indices)
      {
        m_indices = indices;
      }
    }    

    public FlowEdgeCmd Instance { get; private set; }

    public FlowEdgeCmd()
    {
      Instance = this;
    }
    public override string EnglishName => "B_FlowEdge";
    protected override string OutputName => "flowEdge";

    protected override string CommandContextHelpUrl => "https://docs.example/utils/#b_flowedge";

    /// <summary>
    /// Arrow length in screen pixels; SelCurveDynamicDraw converts it to world units for each frame
    /// so the arrow looks the same size at any zoom.
    /// </summary>
    const double ArrowPixelLength = 60;
    const int LineThickness = 2;
    const int PointRadius = 4;
    const PointStyle PStyle = PointStyle.RoundSimple;

    /// <summary>
    /// Number of final ARAP steps per mesh piece; it also counts toward the progress meter's range.
    /// </summary>
    private int m_iterations = 3;

    const string IterationsKey = "flow_iterations";
    const string DeleteInputKey = "delete_input";
    const string PinVertexKey = "pinvertex";
    const string SubCurveKey = "selectsubcurve";

    /// <summary>
    /// Each pass of the outer loop is one turn: pick edges (or a vertex), then a target curve (or
    /// point), then file the pair. A Cancel or other failed get returns Result.Nothing before any
    /// document change. Accepting nothing ends the picking and applies everything filed so far.
    /// </summary>
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      ColorGenerator colorGen = new ColorGenerator();
      OptionToggle optDeleteInput = new OptionToggle(Settings.GetBool(DeleteInputKey, false),
        I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));
      OptionInteger optIterations = new OptionInteger(Settings.GetInteger(IterationsKey, m_iterations));
      OptionToggle optPinVertex = new OptionToggle(Settings.GetBool(PinVertexKey, false),
        I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));
      OptionToggle optSelectCrv = new OptionToggle(Settings.GetBool(SubCurveKey, false),
        I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));

      // Edge indices already picked per mesh object across all turns, so an edge cannot be
      // assigned to two targets.
      Dictionary<Guid, List<int>> selectedEdgesIndeces = new Dictionary<Guid, List<int>>();
      Dictionary<Guid, FlowEdgeData> flowEdgeDict = new Dictionary<Guid, FlowEdgeData>();
      // Disposing the conduit disables it, so the preview goes away on every exit path, early
      // returns included.
      using (var conduit = new FlowEdgeConduit(doc))
      {
        bool pickingEdge = true;
        while (pickingEdge)
        {
          // Per-turn state is rebuilt on every pass; only what reaches flowEdgeDict survives to
          // the flow step.
          Dictionary<Guid, EdgeLoop> thisTurnPickedEdges = new Dictionary<Guid, EdgeLoop>();
          VertexPointCouple thisTurnPickedVertex = new VertexPointCouple();
          // Holds the id of the last picked object; a pinned vertex is filed under this mesh.
          Guid meshId = Guid.Empty;

          using (GetObject go = new GetObject())
          {
            go.AcceptNothing(true);
            go.AddOptionInteger(I18n.RhinoTr("Iterations"), ref optIterations);
            go.AddOptionToggle(I18n.RhinoTr("DeleteInput"), ref optDeleteInput);
            go.AddOptionToggle(I18n.RhinoTr("PinVertices"), ref optPinVertex);

            // sets the right command prompt and geometry filter depending on the pin vertex option
            var getResult = SetCorrectCommandPrompt(go, optPinVertex, optSelectCrv);
            if (getResult == GetResult.Object)
            {
              // go iterates on the objects and validates which ones exactly were selected
              for (int o = 0; o < go.ObjectCount; o++)
              {
                ObjRef objRef = go.Object(o);
                meshId = objRef.ObjectId;

                ComponentIndex ci = objRef.GeometryComponentIndex;
                // intercepted mesh topology edges
                if (ci.ComponentIndexType == ComponentIndexType.MeshTopologyEdge)
                {
                  // Skips an edge already picked for this mesh in this turn or an earlier one.
                  if (!CheckSelEdgeAndUpdateDictionary(ref selectedEdgesIndeces, meshId, ci.Index))
                    continue;

                  EdgeLoop ed;
                  if (thisTurnPickedEdges.TryGetValue(meshId, out ed))
                  {
                    ed.Indices.Add(ci.Index);
                  }
                  else
                  {
                    thisTurnPickedEdges[meshId] =
                      new EdgeLoop(new List<int>() { ci.Index });
                  }
                }
                else if (ci.ComponentIndexType == ComponentIndexType.MeshTopologyVertex)
                {
                  // In pin mode the get returns a single object, so a turn holds at most one
                  // vertex, each with its own color.
                  thisTurnPickedVertex.VertexIndex = ci.Index;
                  thisTurnPickedVertex.Color = colorGen.GetNext();
                }

                // register the selected mesh object meshes
                if (!conduit.Meshes.ContainsKey(meshId))
                {
                  // Keeps the first mesh seen per object so the conduit and the point preview can
                  // look up vertex positions.
                  conduit.Meshes[meshId] = objRef.Mesh();
                }
              }

              // Builds the joined curve and the vertex set for each mesh's edges, all sharing one
              // color for this turn.
              ExtractEdgeLoops(doc, thisTurnPickedEdges, colorGen);
              conduit.Edges.AddRange(thisTurnPickedEdges.Values);
              doc.Views.Redraw();
            }
            else
            {
              if (getResult == GetResult.Nothing)
              {
                // Accepting nothing at the edge prompt ends picking; the flow is then applied to
                // what is stored in flowEdgeDict.
                pickingEdge = false;
                break;
              }
              if (getResult == GetResult.Option)
              {
                // After an option change the turn restarts, so a new GetObject is built with the
                // updated values.
                m_iterations = optIterations.CurrentValue;
                continue;
              }
              if (getResult == GetResult.Cancel && go.Objects().Length != 0)
                continue;
              return Result.Nothing;
            }
          }

          // Settings are saved once a turn gets past the selection prompt.
          Settings.SetInteger(IterationsKey, optIterations.CurrentValue);
          Settings.SetBool(SubCurveKey, optSelectCrv.CurrentValue);

          // depending on if we have to pick a targetpoint or a targetCurve
          if (thisTurnPickedEdges.Count > 0 || thisTurnPickedVertex.VertexIndex!= -1)
          {
            if (optPinVertex.CurrentValue)
            {
              using (Rhino.Input.Custom.GetPoint gp = new Rhino.Input.Custom.GetPoint())
              {
                gp.AcceptNothing(true);
                gp.SetCommandPrompt(I18n.Tr("Select the point you want to pin vertex to"));
                // Previews a line from the picked vertex to the cursor while the target point is
                // chosen.
                gp.DynamicDraw += (s, e) =>
                {
                  SelPointDynamicDraw(e, thisTurnPickedVertex, conduit, meshId);
                };
                var getResult = gp.Get();
                if (getResult == GetResult.Point)
                {
                  thisTurnPickedVertex.TargetPoint = gp.Point();
                }
                else if (getResult == GetResult.Nothing)
                {
                  // Accepting nothing here leaves the loop before this turn's vertex is filed, so
                  // it is not applied.
                  pickingEdge = false;
                  break;
                }
                else
                  return Result.Nothing;
              }
            }
            else
            {
              // iretates on the objects and chooses exactly which curve was selected
              using (var gco = new GetObject())
              {
                gco.DisablePreSelect();
                gco.SetCommandPrompt(I18n.Tr("Select curve to flow to"));
                gco.AddOptionToggle(I18n.RhinoTr("SelectSubCurve"), ref optSelectCrv);
                gco.GeometryFilter = ObjectType.Curve;
                gco.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve | GeometryAttributeFilter.OpenCurve;
                gco.AcceptNothing(true);
                GetResult res;

                // Option results only toggle SelectSubCurve; the get repeats until the user picks,
                // cancels or accepts nothing.
                while ((res = gco.Get()) == GetResult.Option)
                { };

                if (res != GetResult.Object)
                {
                  if (res == GetResult.Nothing)
                  {
                    pickingEdge = false;
                    // Ending here also drops this turn's edges, since they are not yet in
                    // flowEdgeDict, although the conduit still shows them.
                    break;
                  }
                  else
                    return Result.Nothing;                    
                }

                // One target curve is shared by every loop picked this turn, across all meshes.
                Curve tempTargetCurve = gco.Object(0).Curve();
                if (optSelectCrv.CurrentValue)
                {
                  // If the sub-curve pick fails or is aborted, this turn's edges are dropped
                  // without being stored, and picking starts again, with those edges free to pick.
                  if (!SelectSubCurve(doc, tempTargetCurve, out tempTargetCurve))
                  {
                    foreach (var edgeLoop in thisTurnPickedEdges)
                    {
                      selectedEdgesIndeces[edgeLoop.Key].RemoveAll(edgeLoop.Value.Indices.Contains);
                      conduit.Edges.Remove(edgeLoop.Value);
                    }
                    continue;
                  }
                }

                foreach (var edgeLoop in thisTurnPickedEdges)
                {
                  // Sets the same curve instance on each loop, so later changes made to it in
                  // FlowEdgeInComponent are seen by all of them.
                  edgeLoop.Value.TargetCurve = tempTargetCurve;
                }
              }
            }

            // inserts in the dictionary the topology connectivity to then
            // get the flow output curve
            InsertSelectedEdgesInFlowDict(ref flowEdgeDict, thisTurnPickedEdges);
            InsertSelectedVerticesInFlowDict(ref flowEdgeDict, meshId, thisTurnPickedVertex);
                        
            // Assigns the same dictionary reference each time, so the conduit always draws the
            // latest filed data.
            conduit.Vertices = flowEdgeDict;
            doc.Views.Redraw();
          }
        }
      }
      
      // The option shows the saved count even when it is not touched, so the solver runs that.
      m_iterations = optIterations.CurrentValue;
      foreach (KeyValuePair<Guid, FlowEdgeData> kvp in flowEdgeDict)
      {
        RhinoObject ro = doc.Objects.Find(kvp.Key);
        if (ro == null) continue;
        Mesh meshToEdit = ro.Geometry as Mesh;
        if (meshToEdit == null) continue;

        // The flag tells FlowEdge to keep untouched pieces, so a replaced mesh loses none of its
        // parts.
        var newMesh = FlowEdge(meshToEdit, kvp.Value, optDeleteInput.CurrentValue);
        if (optDeleteInput.CurrentValue)
        {
          doc.Objects.Replace(kvp.Key, newMesh);
        }
        else
        {
          var newAtts = CreateOutputAttributes(doc, ro);
          doc.Objects.Add(newMesh, newAtts);    
        }
      }
      return Result.Success;
    }


    /// <summary>
    /// Returns false when the edge index is already listed for this mesh, otherwise records it and
    /// returns true. The list for a mesh is created on first use and stored in the dictionary. For
    /// example, with mesh A holding [3], edge 3 returns false and edge 7 gives [3, 7] and true.
    /// </summary>
    private bool CheckSelEdgeAndUpdateDictionary(ref Dictionary<Guid, List<int>> selectedEdgesIndeces,
                                                  Guid meshId, int index)
    {
      List<int> tempTopVerts = new List<int>();
      List<int> outValue;
      if (selectedEdgesIndeces.TryGetValue(meshId, out outValue))
      {
        tempTopVerts = outValue;
      }
      else
      {
        selectedEdgesIndeces[meshId] = tempTopVerts;
      }

      if (tempTopVerts.Contains(index))
        return false;

      tempTopVerts.Add(index);
      return true;

    }

    /// <summary>
    /// Asks for two points constrained to the curve, turns them into parameters with ClosestPoint,
    /// and cuts the span between them with ExtractCurve. It returns false, with subCurve null, if
    /// either get does not return a point, a closest point fails, or the two parameters are within
    /// tolerance.
    /// </summary>
    private bool SelectSubCurve(RhinoDoc doc, Curve curve, out Curve subCurve)
    {
      subCurve = null;
      double startParam = 0.0;
      double endParam = 0.0;
      OptionToggle optionFlip = new OptionToggle(false,
        I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));

      Line? arrow;
      using (var gpt = new Rhino.Input.Custom.GetPoint())
      {
        // Draws the whole curve in red while the start is picked; this handler stays attached for
        // the end pick as well.
        gpt.DynamicDraw += (s, e) =>
        {
          e.Display.DrawCurve(curve, Color.Red, PointRadius);
        };

        gpt.Constrain(curve, false);
        gpt.SetCommandPrompt(I18n.Tr("Please select the start of the curve"));

        var getResult = gpt.Get();
        if (getResult != GetResult.Point)
          return false;

        var success = curve.ClosestPoint(gpt.Point(), out startParam);
        if (!success)
          return false;

        // Flip is offered only for closed curves, where two parameters bound two possible spans.
        if(curve.IsClosed)
          gpt.AddOptionToggle(I18n.RhinoTr("Flip"), ref optionFlip);

        // The second handler adds a live preview of the span from the start to the cursor, using
        // the current Flip value.
        gpt.DynamicDraw += (s, e) =>
        {
          SelCurveDynamicDraw(doc, e, curve, startParam, optionFlip.CurrentValue);
        };
        gpt.SetCommandPrompt(I18n.Tr("Please select the end of the curve"));
        GetResult providedEndParam;
        // Toggling Flip re-prompts for the end and flips the previewed span.
        while ((providedEndParam = gpt.Get()) == GetResult.Option)
        { };

        if (providedEndParam != GetResult.Point)
          return false;

        success = curve.ClosestPoint(gpt.Point(), out endParam);
        if (!success)
          return false;        
      }

      subCurve = ExtractCurve(doc, curve, startParam, endParam, optionFlip.CurrentValue, out arrow);
      if (subCurve == null) return false;

      return true;
    }

    /// <summary>
    /// Recomputes the span from the fixed start to the cursor's closest parameter on each redraw
    /// and draws it in blue. For closed curves it adds a yellow arrow at the span's end along its
    /// end tangent. The arrow stays ArrowPixelLength pixels long: at 20 pixels per unit it is 60 /
    /// 20 = 3 units, because the unit tangent is scaled by that world length.
    /// </summary>
    public void SelCurveDynamicDraw(RhinoDoc doc, GetPointDrawEventArgs e, 
                Curve constrainCurve, double startParam, bool flip)
    {
      double currParam;
      if (constrainCurve.ClosestPoint(e.CurrentPoint, out currParam))
      {
        Line? arrow;
        Curve movingParamCurve = ExtractCurve(doc, constrainCurve, 
                      startParam, currParam, flip, out arrow);

        if(movingParamCurve != null)
          e.Display.DrawCurve(movingParamCurve, Color.Blue, 5);

        if (arrow != null)
        {
          double pixelsPerUnit;
          e.Viewport.GetWorldToScreenScale(arrow.Value.From, out pixelsPerUnit);

          var worldLength = ArrowPixelLength / pixelsPerUnit;

          Line correctLenArrow = new Line(arrow.Value.From, arrow.Value.Direction * worldLength);

          e.Display.DrawArrow(correctLenArrow, Color.Yellow);

        }

      }
    }

    /// <summary>
    /// Does nothing until the mesh is cached in the conduit; the vertex index is a topology vertex
    /// index on that cached mesh.
    /// </summary>
    void SelPointDynamicDraw(GetPointDrawEventArgs e, VertexPointCouple thisTurnPickedVertex, 
                              FlowEdgeConduit conduit, Guid meshId)
    {
      Mesh mesh;
      if (conduit.Meshes.TryGetValue(meshId, out mesh))
      {
        var currPoint = mesh.TopologyVertices[thisTurnPickedVertex.VertexIndex];
      
        e.Display.DrawPoint(currPoint, PStyle, PointRadius, thisTurnPickedVertex.Color);
        e.Display.DrawPoint(e.CurrentPoint, PStyle, PointRadius, thisTurnPickedVertex.Color);
        e.Display.DrawLine(new Line(currPoint, e.CurrentPoint), thisTurnPickedVertex.Color, LineThickness);
      }
    }

    /// <summary>
    /// Returns the piece of crv that starts at t0 and runs to t1, or null when the two parameters
    /// are within tol or no split piece starts at t0. For open curves the parameters are first put
    /// in ascending order. For closed curves the piece goes forward from t0, wrapping past the seam
    /// if needed, and arrow marks its end direction.
    /// </summary>
    private Curve ExtractCurve(RhinoDoc doc, Curve crv, double t0, double t1, 
                                bool flipCurve, out Line? arrow, double tol = 1E-05)
    {
      arrow = null;     
      
      if (Math.Abs(t0 - t1) < tol) 
        return null;

      // Swaps the parameters without a temporary: t0=5, t1=2 gives t0=7, then t1=5, then t0=2.
      if(!crv.IsClosed && t0 > t1)
      {
        t0 = t0 + t1;
        t1 = t0 - t1;
        t0 = t0 - t1;
      }

      // Flipping reverses a copy and resets its domain to the original one, then replaces each
      // parameter with Domain.Max minus it; on a domain of [0, 10], t0=2 becomes 8.
      if (crv.IsClosed & flipCurve)
      {
        var targetCurveDup = crv.DuplicateCurve();
        targetCurveDup.Reverse();
        targetCurveDup.Domain = crv.Domain;
        crv = targetCurveDup;
        t0 = targetCurveDup.Domain.Max - t0;
        t1 = targetCurveDup.Domain.Max - t1;
      }

      var splittedCurves = crv.Split(new double[] { t0, t1 });
      Curve foundCurve = null;
      foreach (var splitCurve in splittedCurves)
      {
        // The piece whose domain starts at t0 is the span running from t0 to t1.
        if (Math.Abs(splitCurve.Domain.Min - t0) < tol)
        {
          foundCurve = splitCurve;
          break;
        }

      }
      if(crv.IsClosed && foundCurve != null)
        arrow = new Line(foundCurve.PointAtEnd,
                  foundCurve.PointAtEnd + foundCurve.TangentAtEnd);

      return foundCurve;
    }
    
    /// <summary>
    /// The progress range is m_iterations plus the number of coupled vertices over all loops,
    /// matching one tick per moved vertex and one per final step. Pieces are processed one by one
    /// and appended into a single output mesh.
    /// </summary>
    private Mesh FlowEdge(
      Mesh originalMesh,
      FlowEdgeData data, bool deleteInput)
    {
      var components = SplitComponents(originalMesh, data, out var splittedData);

      var loopsCount = 0;
      for (var i = 0; i < data.Edges.Count; i++)
      {
        loopsCount += data.Edges[i].CoupledVerts.Count;
      }

      StatusBar.ShowProgressMeter(0, m_iterations + loopsCount, I18n.Tr("Flowing meshes"), true, false);
      var outMesh = new Mesh();
      for (int i = 0; i < components.Length; i++)
      {
        Mesh mesh = components[i];
        FlowEdgeData localedgedata = splittedData[i];
        // When a new object is added, pieces with no constraints are left out of it. When the
        // input is replaced, every piece is kept.
        if (!deleteInput && localedgedata.Edges.Count == 0 && localedgedata.TopologyVerticesLinks.Count == 0)
          continue;

        var currentMesh = FlowEdgeInComponent(mesh, localedgedata);

        outMesh.Append(currentMesh);
      }

      StatusBar.HideProgressMeter();
      return outMesh;
    }

    /// <summary>
    /// Constraints build up in baseModelPoints, keyed by mesh vertex index, as each loop vertex is
    /// placed. After each placement one ARAP step relaxes the rest of the mesh. Pinned vertices are
    /// then added and m_iterations further steps are run. An invalid intermediate mesh stops the
    /// work early and is returned as it stands.
    /// </summary>
    Mesh FlowEdgeInComponent(Mesh meshComponent, FlowEdgeData data)
    {
      var baseModelPoints = new SortedList<int, Point3d>();

      var indicesEdgeLoops = data.Edges;

      Mesh morphMesh = meshComponent.DuplicateMesh();

      for (int l = 0; l < indicesEdgeLoops.Count; l++)
      {
        var edgeLoopData = indicesEdgeLoops[l];

        // The loop curve is reversed to match the target's direction so the morph does not map its
        // ends crosswise.
        if (!Curve.DoDirectionsMatch(edgeLoopData.TargetCurve, edgeLoopData.CurveEdgeloop))
        {
          edgeLoopData.CurveEdgeloop.Reverse();
        }

        double loopParam;
        // On a closed target the seam is moved to the point nearest the loop's start, so both
        // curves begin at the same place for the morph.
        if (edgeLoopData.TargetCurve.IsClosed)
        {
          bool res1 = edgeLoopData.TargetCurve.ClosestPoint(edgeLoopData.CurveEdgeloop.PointAtStart, out loopParam);
          if(res1)
            edgeLoopData.TargetCurve.ChangeClosedCurveSeam(loopParam);
        }

        var source = edgeLoopData.CurveEdgeloop;
        var target = edgeLoopData.TargetCurve;

        // The morph carries the edge-loop curve onto the picked target curve.
        var flowMorph = new FlowSpaceMorph(source, target, preserveStructure: false);

        foreach (var vertex in edgeLoopData.CoupledVerts)
        {
          // Morphs the vertex from its position in the unmodified component, not from the partly
          // relaxed morphMesh.
          var currentModelPoint = flowMorph.MorphPoint(meshComponent.TopologyVertices[vertex]);

          // Only the first mesh vertex of the topology vertex becomes a constraint; for example, a
          // topology vertex shared by mesh vertices 12 and 40 is fixed through key 12.
          baseModelPoints[meshComponent.TopologyVertices.MeshVertexIndices(vertex)[0]] = currentModelPoint;

          morphMesh.TopologyVertices[vertex] = new Point3f(
            Convert.ToSingle(currentModelPoint.X),
            Convert.ToSingle(currentModelPoint.Y),
            Convert.ToSingle(currentModelPoint.Z)
          );

          // The solver is rebuilt each time because the constraint set has just grown by one
          // point.
          using (var solver = new ArapDeformer(meshComponent, morphMesh, baseModelPoints.Values, baseModelPoints.Keys))
          {
            solver.Prepare();
            morphMesh = solver.Step(morphMesh, false);
          }

          if (!morphMesh.IsValid)
          {
            RhinoApp.WriteLine(I18n.Tr(
              "Something went wrong with Flow Edge.\n The command produced an invalid output."));
            return morphMesh;
          }
          StatusBar.UpdateProgressMeter(1, false);
          // Lets Rhino process pending UI work between steps so the progress meter updates.
          RhinoApp.Wait();
        }
      }

      //manage topologyVertexFix
      for (int i = 0; i < data.TopologyVerticesLinks.Count; i++)
      {
        // Unlike loop vertices, a pinned vertex fixes every mesh vertex of its topology vertex to
        // the target point.
        var correspondingMeshVerts = meshComponent.TopologyVertices.MeshVertexIndices(data.TopologyVerticesLinks[i].VertexIndex);
        foreach (var meshVertexIndex in correspondingMeshVerts)
        {
          baseModelPoints[meshVertexIndex] = data.TopologyVerticesLinks[i].TargetPoint;
        }

      }

      // With m_iterations at zero this only prepares the solver, and the mesh from the loop stage
      // is returned.
      using (var solver = new ArapDeformer(meshComponent, morphMesh, baseModelPoints.Values, baseModelPoints.Keys))
      {
        solver.Prepare();

        for (var iteration = 0; iteration < m_iterations; iteration++)
        {
          morphMesh = solver.Step(morphMesh, false);
          StatusBar.UpdateProgressMeter(1, false);
          RhinoApp.Wait();
        }
      }
      return morphMesh;
    }


    /// <summary>
    /// Maps each part of data onto the disjoint piece that owns it, taking each piece's topology
    /// vertices as the next block of the original's indices. For pieces of 10 and 8 topology
    /// vertices the offsets are 0 and 10, so vertex 12 goes to piece 1 as index 2. An edge loop is
    /// placed by the first element of its vertex set. Shifting rewrites the shared EdgeLoop and
    /// VertexPointCouple objects in place.
    /// </summary>
    private Mesh[] SplitComponents(Mesh originalMesh, FlowEdgeData data, out FlowEdgeData[] splittedData)
    {
      var components = originalMesh.SplitDisjointPieces();
      splittedData = new FlowEdgeData[components.Length];

      for (int i = 0; i < components.Length; i++)
        splittedData[i] = new FlowEdgeData();

      var offsetIndex = 0;
      for (int j = 0; j < components.Length; j++)
      {
        Mesh mesh = components[j];
        foreach (var edgeLoop in data.Edges)
        {
          var CurrentCoupledVert =  new List<int>(edgeLoop.CoupledVerts);
          int current = CurrentCoupledVert[0];
          if (current >= offsetIndex && current < offsetIndex + mesh.TopologyVertices.Count)
          {
            for (int i = 0; i < CurrentCoupledVert.Count; i++)
              CurrentCoupledVert[i] -= offsetIndex;            

            edgeLoop.CoupledVerts = new HashSet<int>(CurrentCoupledVert);
            splittedData[j].Edges.Add(edgeLoop);
          }
        }

        foreach (var couples in data.TopologyVerticesLinks)
        {
          if (couples.VertexIndex < offsetIndex + mesh.TopologyVertices.Count && 
              couples.VertexIndex >= offsetIndex)
          {
            couples.VertexIndex -= offsetIndex;
            splittedData[j].TopologyVerticesLinks.Add(couples);
          }
        }

        offsetIndex += mesh.TopologyVertices.Count;
      }

      return components;
    }

    /// <summary>
    /// For each mesh, turns the picked topology edges into line curves between their topology
    /// vertices, joins them, and stores the joined curve and the set of touched vertices on the
    /// loop. Shared endpoints appear once in the set. Processing stops if an object's geometry is
    /// not a mesh.
    /// </summary>
    private static void ExtractEdgeLoops(RhinoDoc doc,
      Dictionary<Guid, EdgeLoop> thisTurnPickedEdges, ColorGenerator generator)
    {
      // one color for all the edge loops picked this turn
      var color = generator.GetNext();

      foreach (var intercepted in thisTurnPickedEdges)
      {
        if (!(doc.Objects.Find(intercepted.Key).Geometry is Mesh mesh)) 
          return;
        var edgeLoop = intercepted.Value;

        // populate lines to join
        var lines = new List<LineCurve>();
        var coupledVerts = new HashSet<int>();

        for (int i = 0; i < edgeLoop.Indices.Count; ++i)
        {
          var tuVert = mesh.TopologyEdges.GetTopologyVertices(edgeLoop.Indices[i]);
          var start = mesh.TopologyVertices[tuVert.I];
          var end = mesh.TopologyVertices[tuVert.J];
          coupledVerts.Add(tuVert.I);
          coupledVerts.Add(tuVert.J);
          lines.Add(new LineCurve(start, end));
        }

        // join lines
        Curve[] joinedCrvs = Curve.JoinCurves(lines);

        // line is always first idx. Apply as edgeloop
        edgeLoop.CurveEdgeloop = joinedCrvs[0];
        edgeLoop.Color = color;
        edgeLoop.CoupledVerts = coupledVerts;
      }
    }

    /// <summary>
    /// Appends this turn's loops to each mesh's entry, creating the entry for a mesh seen for the
    /// first time.
    /// </summary>
    private void InsertSelectedEdgesInFlowDict(ref Dictionary<Guid, FlowEdgeData> flowEdgeDict, 
                                                Dictionary<Guid, EdgeLoop> thisTurnPickedEdges)
    {
      foreach (var selected in thisTurnPickedEdges)
      {
        FlowEdgeData outData;
        if (flowEdgeDict.TryGetValue(selected.Key, out outData))
        {
          outData.Edges.Add(selected.Value);
        }
        else
        {
          outData = new FlowEdgeData();
          outData.Edges = new List<EdgeLoop> { selected.Value };
          flowEdgeDict[selected.Key] = outData;
        }
      }
    }

    /// <summary>
    /// A VertexIndex of -1 means no vertex was picked this turn, so nothing is filed.
    /// </summary>
    private void InsertSelectedVerticesInFlowDict(ref Dictionary<Guid, FlowEdgeData> flowEdgeDict, 
                                    Guid meshId, VertexPointCouple couple)
    {
      if (couple.VertexIndex == -1)
        return;

      FlowEdgeData outData = new FlowEdgeData();
      FlowEdgeData outDataVert;
      if (flowEdgeDict.TryGetValue(meshId, out outDataVert))
      {
        outData = outDataVert;
      }
      else
      {
        flowEdgeDict[meshId] = outData;
      }

      outData.TopologyVerticesLinks.Add(couple);
    }

    /// <summary>
    /// In pin mode only one mesh vertex can be picked. Otherwise the SelectSubCurve option is added
    /// and at least one mesh edge is required, with no upper limit. Pre-selection is disabled in
    /// both cases.
    /// </summary>
    private GetResult SetCorrectCommandPrompt(GetObject go, OptionToggle optPinVertex, 
                                                  OptionToggle optSelectSubCurve)
    {
      go.DisablePreSelect();
      string crvPrompt = I18n.Tr("Select which edge to flow");
      string vertPrompt = I18n.Tr("Select which vertices to pin");

      //pinvertex is on, so we can only pick vertices not edges
      if (optPinVertex.CurrentValue)
      {
        go.GeometryFilter = ObjectType.MeshVertex;
        go.SetCommandPrompt(vertPrompt);
        return go.Get();
      }
      else
      {
        go.AddOptionToggle(I18n.RhinoTr("SelectSubCurve"), ref optSelectSubCurve);
        go.GeometryFilter = ObjectType.MeshEdge;
        go.SetCommandPrompt(crvPrompt);
        return go.GetMultiple(1, 0);
      }
    }

    /// <summary>
    /// Pairs a topology vertex index with the point it is pinned to; -1 marks a couple with no
    /// vertex picked.
    /// </summary>
    public class VertexPointCouple
    {
      public Point3d TargetPoint;
      public int VertexIndex = -1;
      public Color Color = Color.Transparent;
    }

    /// <summary>
    /// Draws, over the viewport, each pinned vertex joined to its target point and each edge loop
    /// curve with its target curve. Vertex positions come from the meshes cached in Meshes.
    /// </summary>
    class FlowEdgeConduit : CallavoDisplayConduit, IDisposable
    {
      public Dictionary<Guid, Mesh> Meshes { get { return m_meshes; } }
      private Dictionary<Guid, Mesh> m_meshes = new Dictionary<Guid, Mesh>();

      public List<EdgeLoop> Edges = new List<EdgeLoop>();
      public Dictionary<Guid, FlowEdgeData> Vertices = new Dictionary<Guid, FlowEdgeData>();

      public FlowEdgeConduit(RhinoDoc doc) : base(doc)
      { this.Enabled = true; }

      public void Dispose()
      {
        this.Enabled = false;
      }

      protected override void DrawOverlay(DrawEventArgs e)
      {
        if (!IsValidDoc(e)) return;

        base.DrawOverlay(e);
        foreach (KeyValuePair<Guid, FlowEdgeData> selVert in this.Vertices)
        {
          Mesh mesh;
          if (!Meshes.TryGetValue(selVert.Key, out mesh))
            continue;

          foreach(var data in selVert.Value.TopologyVerticesLinks)
          {
            var vertClr = data.Color;

            Point3f v0 = mesh.TopologyVertices[data.VertexIndex];
            Point3d v1 = data.TargetPoint;

            e.Display.DrawPoint(v0, PStyle, PointRadius, vertClr);
            e.Display.DrawPoint(v1, PStyle, PointRadius, vertClr);
            e.Display.DrawLine(new Line(v0, v1), vertClr, LineThickness);
          }
        }

        for (int i = 0; i < Edges.Count; i++)
        {
          EdgeLoop currEdge = Edges[i];
          Color edgeClr = currEdge.Color;
          // A loop's target is drawn only after its own curve has been built.
          if (currEdge.CurveEdgeloop != null)
          {
            e.Display.DrawCurve(currEdge.CurveEdgeloop, edgeClr, LineThickness);

            Curve currTarget = Edges[i].TargetCurve;
            if (currTarget != null)
              e.Display.DrawCurve(currTarget, edgeClr, LineThickness);
          }
        }
      }
    }

    /// <summary>
    /// Hands out palette colors in order, starting at a random index chosen on the first call and
    /// wrapping around with the modulo.
    /// </summary>
    class ColorGenerator
    {
      public Color GetNext()
      {
        if (m_index == -1) 
        {
          Random rnd = new Random();
          // Random.Next(Count - 1) gives a start from 0 to Count - 2.
          m_index = rnd.Next(m_colors.Count-1); 
        }
        int next = m_index % m_colors.Count;
        m_index++;
        return m_colors[next];
      }

      private List<Color> m_colors = new List<Color>()
      {
        Color.FromArgb(194,87,111), 
        Color.FromArgb(84,215,235), 
        Color.FromArgb(63,51,105), 
        Color.FromArgb(131,172,243), 
        Color.FromArgb(27,64,74), 
        Color.FromArgb(246,187,134), 
        Color.FromArgb(102,41,1), 
        Color.FromArgb(253,137,146), 
        Color.FromArgb(8,132,144), 
        Color.FromArgb(134,9,103), 
        Color.FromArgb(237,177,255), 
        Color.FromArgb(49,30,169), 
        Color.FromArgb(251,120,16), 
        Color.FromArgb(184,28,57), 
        Color.FromArgb(168,121,98), 
        Color.FromArgb(114,18,255), 
        Color.FromArgb(254,41,226), 
        Color.FromArgb(149,107,237), 
        Color.FromArgb(1,54,136), 
        Color.FromArgb(180,183,212), 
        Color.FromArgb(123,3,142), 
        Color.FromArgb(92,214,244), 
        Color.FromArgb(12,65,82), 
        Color.FromArgb(254,175,218), 
        Color.FromArgb(97,39,68), 
        Color.FromArgb(49,124,178), 
        Color.FromArgb(250,65,199), 
        Color.FromArgb(63,22,249), 
        Color.FromArgb(231,173,121), 
        Color.FromArgb(127,43,4), 
        Color.FromArgb(246,122,89), 
        Color.FromArgb(188,5,66), 
        Color.FromArgb(134,116,102), 
        Color.FromArgb(255,42,13), 
        Color.FromArgb(179,109,158), 
        Color.FromArgb(63,33,153), 
        Color.FromArgb(253,149,232), 
        Color.FromArgb(48,72,102), 
        Color.FromArgb(102,217,207), 
        Color.FromArgb(137,28,26), 
        Color.FromArgb(164,188,203), 
        Color.FromArgb(98,35,83), 
        Color.FromArgb(26,134,227), 
        Color.FromArgb(211,49,155), 
        Color.FromArgb(119,113,255), 
        Color.FromArgb(90,49,0), 
        Color.FromArgb(246,166,121), 
        Color.FromArgb(24,133,127), 
        Color.FromArgb(250,46,85), 
        Color.FromArgb(156,109,77), 
        Color.FromArgb(63,22,249), 
        Color.FromArgb(157,97,162), 
        Color.FromArgb(31,62,158), 
        Color.FromArgb(218,190,217), 
        Color.FromArgb(133,22,87), 
        Color.FromArgb(43,170,211), 
        Color.FromArgb(32,63,82), 
        Color.FromArgb(255,168,255), 
        Color.FromArgb(113,12,158), 
        Color.FromArgb(34,130,245), 
        Color.FromArgb(230,57,177), 
        Color.FromArgb(141,124,166), 
        Color.FromArgb(37,36,249), 
        Color.FromArgb(246,187,134), 
        Color.FromArgb(123,9,5), 
        Color.FromArgb(255,136,137), 
        Color.FromArgb(104,61,13), 
        Color.FromArgb(251,120,16), 
        Color.FromArgb(251,45,76), 
        Color.FromArgb(173,121,71)};

      /// <summary>
      /// -1 marks that no color has been handed out yet.
      /// </summary>
      private int m_index = -1;
    }

    /// <summary>
    /// Everything filed for one mesh object: edge loops with their target curves, and pinned
    /// vertices with their target points.
    /// </summary>
    class FlowEdgeData
    {
      public List<EdgeLoop> Edges = new List<EdgeLoop>();
      public List<VertexPointCouple> TopologyVerticesLinks = new List<VertexPointCouple>();

      /// <summary>
      /// Makes new lists holding the same EdgeLoop and VertexPointCouple references, so changes to
      /// those items are seen through both copies.
      /// </summary>
      public FlowEdgeData Duplicate()
      {
        var flowEdgeData = new FlowEdgeData();
        flowEdgeData.Edges = new List<EdgeLoop>(this.Edges);
        flowEdgeData.TopologyVerticesLinks = new List<VertexPointCouple>(this.TopologyVerticesLinks);
        return flowEdgeData;
      }
    }
  }
}
