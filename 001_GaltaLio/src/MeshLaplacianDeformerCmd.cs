/*
 * Runs an interactive mesh deformation. The user picks a mesh and a point, the point is snapped to
 * a nearby topology vertex, and a Callavo.LaplacianDeformer is initialised on that vertex with the
 * HandleSize and UnconstrainedSize settings. A gumball is placed at the picked point, and the
 * command then loops, giving the gumball conduit and deformer to a new GetGumballXform for each
 * drag. During a drag, mouse moves feed the current gumball transform to the deformer and keep the
 * resulting mesh for preview. When a drag ends with a point, that mesh replaces the original
 * object in the document. Both size settings are static, so changes made at either prompt carry
 * over to later runs.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using Rhino.UI.Gumball;
using Rhino.DocObjects;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Input;
using Rhino;

namespace GaltaLio
{
  [System.Runtime.InteropServices.Guid("212cf259-4959-4f24-a98f-9bcd97f283dd")]
  [CommandStyle(Style.Hidden)]
  public class MeshLaplacianDeformerCmd : ExceptionSafeCommand
  {
    /// <summary>
    /// Passed to the LaplacianDeformer constructor. Because it is static, a value set through the
    /// prompt option persists between runs; the option's lower limit of 1 keeps it positive.
    /// </summary>
    private static int HandleSize { get; set; } = 5;
    /// <summary>
    /// Also passed to the LaplacianDeformer constructor, and shares HandleSize's persistence and
    /// lower limit of 1.
    /// </summary>
    private static int UnconstrainedSize { get; set; } = 20;
    /// <summary>
    /// Assigned by the constructor, so it refers to the most recently created instance.
    /// </summary>
    public static MeshLaplacianDeformerCmd Instance { get; private set; }

    /// <summary>
    /// Created only when the auto-gumball setting is on; while it is null the drag loop in SafeRun
    /// is skipped.
    /// </summary>
    private GumballDisplayConduit m_gumballConduit;

    /// <summary>
    /// One entry is pushed for each drag that ends with a point.
    /// </summary>
    private Stack<LocalUndo> m_localUndos = new Stack<LocalUndo>();

    public MeshLaplacianDeformerCmd()
    {
      Instance = this;
    }

    public override string EnglishName { get { return "B_MeshLaplacianDeformer"; } }

    #region Selection helper methods

    /// <summary>
    /// Options can be changed any number of times before the pick. Any result other than an object
    /// returns Cancel, and a picked object whose geometry is not a Mesh returns Failure with
    /// meshObj left null.
    /// </summary>
    private Result SelectObjectMesh(string prompt, out RhinoObject meshObj)
    {
      meshObj = null;
      using (GetObject getObj = new GetObject())
      {
        getObj.SetCommandPrompt(prompt);
        getObj.AcceptNothing(false);
        getObj.GeometryFilter = ObjectType.Mesh;

        // The true/1 arguments set a lower limit of 1 on the option value.
        OptionInteger handleSizeOption = new OptionInteger(HandleSize, true, 1);
        int handleSizeIndex = getObj.AddOptionInteger("HandleSize", ref handleSizeOption);

        OptionInteger unconstrainedSizeOption = new OptionInteger(UnconstrainedSize, true, 1);
        int unconstrainedSizeIndex = getObj.AddOptionInteger("UnconstrainedSize", ref unconstrainedSizeOption);

        GetResult res = getObj.Get();
        // Each option click returns Option; the new value is stored and the prompt is shown again.
        while (res == GetResult.Option)
        {
          if (getObj.OptionIndex() == handleSizeIndex)
          {
            HandleSize = handleSizeOption.CurrentValue;
          }
          else if (getObj.OptionIndex() == unconstrainedSizeIndex)
          {
            UnconstrainedSize = unconstrainedSizeOption.CurrentValue;
          }
          res = getObj.Get();
        }

        if (res != GetResult.Object)
          return Result.Cancel;

        RhinoObject obj = getObj.Object(0).Object();
        if (obj.Geometry is Mesh)
        {
          meshObj = obj;
          return Result.Success;
        }

        return Result.Failure;
      }
    }

    /// <summary>
    /// Accepts any point, on the mesh or not; FindVertexInMesh maps it to a vertex afterwards.
    /// </summary>
    private Result SelectVertex(string prompt, out Point3d vtxPoint)
    {
      vtxPoint = Point3d.Unset;
      using (GetPoint gp = new GetPoint())
      {
        gp.SetCommandPrompt(prompt);
        gp.AcceptNothing(false);

        OptionInteger handleSizeOption = new OptionInteger(HandleSize, true, 1);
        int handleSizeIndex = gp.AddOptionInteger("HandleSize", ref handleSizeOption);

        OptionInteger unconstrainedSizeOption = new OptionInteger(UnconstrainedSize, true, 1);
        int unconstrainedSizeIndex = gp.AddOptionInteger("UnconstrainedSize", ref unconstrainedSizeOption);

        GetResult res = gp.Get();
        while (res == GetResult.Option)
        {
          if (gp.OptionIndex() == handleSizeIndex)
          {
            HandleSize = handleSizeOption.CurrentValue;
          }
          else if (gp.OptionIndex() == unconstrainedSizeIndex)
          {
            UnconstrainedSize = unconstrainedSizeOption.CurrentValue;
          }
          res = gp.Get();
        }

        if (res != GetResult.Point)
          return Result.Cancel;

        vtxPoint = gp.Point();

        return Result.Success;
      }
    }

    /// <summary>
    /// Returns a topology vertex index, or -1 when the mesh is null or no mesh point lies within a
    /// distance of 1.0 of the location.
    /// </summary>
    private int FindVertexInMesh(Mesh mesh, Point3d vtxLocation)
    {
      int outVertIndex = -1;

      if (mesh != null)
      {
        MeshPoint mp = mesh.ClosestMeshPoint(vtxLocation, 1.0);
        if (mp != null)
        {
          switch (mp.ComponentIndex.ComponentIndexType)
          {
            case ComponentIndexType.MeshTopologyVertex: // closest point to a vertex
              outVertIndex = mp.ComponentIndex.Index;
              break;
            case ComponentIndexType.MeshTopologyEdge: // closest point to an edge
              // On an edge, the nearer endpoint wins. For example, endpoints 0.3 and 0.7 away give
              // I; on a tie J is chosen.
              IndexPair eTopoVerts = mesh.TopologyEdges.GetTopologyVertices(mp.ComponentIndex.Index);
              if (vtxLocation.DistanceTo(mesh.TopologyVertices[eTopoVerts.I]) < vtxLocation.DistanceTo(mesh.TopologyVertices[eTopoVerts.J]))
                outVertIndex = eTopoVerts.I;
              else
                outVertIndex = eTopoVerts.J;
              break;
            case ComponentIndexType.MeshFace: // closest point to a face
                                              // find the closest vertex
              int[] fVerts = mesh.Faces.GetTopologicalVertices(mp.ComponentIndex.Index);
              // On a face, the face's topology vertices are scanned for the one closest to the
              // picked location.
              double minDist = double.MaxValue;
              foreach (var fVtxIndex in fVerts)
              {
                double testDist = vtxLocation.DistanceTo(mesh.TopologyVertices[fVtxIndex]);
                if (testDist < minDist)
                {
                  minDist = testDist;
                  outVertIndex = fVtxIndex;
                }
              }
              break;
          }
        }
      }

      return outVertIndex;
    }

    #endregion

    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      Result res = SelectObjectMesh("Select the mesh to deform", out RhinoObject meshObj);
      if (res != Result.Success)
        return res;

      doc.Objects.UnselectAll();

      Mesh mesh = meshObj.Geometry as Mesh;

      if (mesh == null)
        RhinoApp.WriteLine("Invalid mesh selection");

      doc.Objects.UnselectAll();

      // remove quads for now
      if (mesh.Faces.QuadCount > 0)
        mesh.Faces.ConvertQuadsToTriangles();

      res = SelectVertex("Select a vertex of the mesh", out Point3d vtxLocation);
      if (res != Result.Success)
        return res;

      // May be -1 when the pick was too far from the mesh.
      int vtxIndex = FindVertexInMesh(mesh, vtxLocation);

      var deformer = new Callavo.LaplacianDeformer(mesh, HandleSize, UnconstrainedSize);
      // Init takes -1 unchanged, or else the first mesh vertex of the topology vertex, because
      // topology and mesh vertex indices differ where one topology vertex covers several mesh
      // vertices.
      if (!deformer.Init(vtxIndex < 0 ? vtxIndex : mesh.TopologyVertices.MeshVertexIndices(vtxIndex)[0]))
        deformer.Dispose();

      var gumball = new GumballObject();
      var gumballAppearance = new GumballAppearanceSettings();
      // Object snap is forced on and grid snap off for the rest of the session's picks.
      Rhino.ApplicationSettings.ModelAidSettings.Osnap = true;
      Rhino.ApplicationSettings.ModelAidSettings.GridSnap = false;
      if (Rhino.ApplicationSettings.ModelAidSettings.AutoGumballEnabled)
      {
        gumball.SetFromPlane(new Rhino.Geometry.Plane(vtxLocation, Vector3d.XAxis, Vector3d.YAxis));
        m_gumballConduit = new GumballDisplayConduit();

        m_gumballConduit.SetBaseGumball(gumball, gumballAppearance);
        m_gumballConduit.Enabled = true;
      }

      if (m_gumballConduit != null && m_gumballConduit.Enabled)
      {
        // Each pass rebuilds the getter from the current gumball. The loop only ends when the
        // getter's command result is not Success.
        while (true)
        {
          m_gumballConduit.SetBaseGumball(gumball, gumballAppearance);
          m_gumballConduit.Enabled = true;
          doc.Views.Redraw();

          var gp = new GetGumballXform(m_gumballConduit, doc, deformer);
          // Enter is accepted only while the conduit holds a non-identity pre-transform; otherwise
          // the user must drag.
          if (m_gumballConduit.PreTransform == Transform.Identity)
            gp.SetCommandPrompt("Drag gumball");
          else
          {
            gp.AcceptNothing(true);
            gp.SetCommandPrompt("Drag gumball. Press Enter when done");
          }
          gp.AcceptUndo(true);
          gp.MoveGumball();

          // Hidden between passes so the gumball is not drawn outside a get.
          m_gumballConduit.Enabled = false;
          Result commandResult = gp.CommandResult();
          if (commandResult != Result.Success)
            break;

          GetResult getResult = gp.Result();
          if (getResult == GetResult.Point)
          {
            if (!m_gumballConduit.InRelocate)
            {
              Transform prexform = m_gumballConduit.TotalTransform;
              m_gumballConduit.PreTransform = prexform;
            }

            LocalUndo undoInfo;
            // Records the frame from before the drag; the point list starts empty.
            undoInfo.m_frame = gumball.Frame;

            undoInfo.m_PointsInfos = new List<Tuple<int, Point3d>>();

            // Copies the plane and grip distance from the conduit's gumball, so the next
            // SetBaseGumball starts where this drag ended.
            GumballFrame dcFrame = m_gumballConduit.Gumball.Frame;
            GumballFrame objFrame = gumball.Frame;
            objFrame.Plane = dcFrame.Plane;
            objFrame.ScaleGripDistance = dcFrame.ScaleGripDistance;
            gumball.Frame = objFrame;
            // OutMesh is null when no Deform call ran, for instance if the handle location was
            // never set.
            if(gp.OutMesh != null)
              doc.Objects.Replace(meshObj.Id, gp.OutMesh);
            m_localUndos.Push(undoInfo);
            doc.Views.Redraw();

            // Reset so the next pass starts from the updated gumball frame, not from an
            // accumulated transform.
            m_gumballConduit.PreTransform = Transform.Identity;
          }
        }
      }

      doc.Views.Redraw();

      return Result.Success;
    }

    /// <summary>
    /// CalculateTransform reports the conduit's transform. Mouse-down picks a gumball part,
    /// mouse-move updates the gumball and deforms the mesh, and dynamic draw shows the vertices and
    /// the deformed wires.
    /// </summary>
    private class GetGumballXform : GetTransform
    {
      private readonly GumballDisplayConduit m_dc;
      private RhinoDoc m_doc;
      private Callavo.LaplacianDeformer m_deformer;
      private Mesh m_outMesh;
      public Mesh OutMesh { get { return m_outMesh; } }

      public GetGumballXform(GumballDisplayConduit dc, RhinoDoc doc, Callavo.LaplacianDeformer deformer)
      {
        m_doc = doc;
        m_dc = dc;
        m_deformer = deformer;
      }

      public override Transform CalculateTransform(Rhino.Display.RhinoViewport viewport, Point3d point)
      {
        // While relocating, the stored pre-transform is reported instead of the live total.
        if (m_dc.InRelocate)
          return m_dc.PreTransform;

        return m_dc.TotalTransform;
      }

      protected override void OnMouseDown(GetPointMouseEventArgs e)
      {
        // A part is already picked, so a drag is in progress and no new pick is needed.
        if (m_dc.PickResult.Mode != GumballMode.None)
          return;

        m_dc.PickResult.SetToDefault();

        // The pick context is built from the viewport's pick transform and the frustum line under
        // the cursor.
        var context = CreatePickContext();
        context.View = e.Viewport.ParentView;
        context.PickStyle = PickStyle.PointPick;
        Transform xform = e.Viewport.GetPickTransform(e.WindowPoint);
        context.SetPickTransform(xform);
        Line wl;
        e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out wl);
        context.PickLine = wl;
        context.UpdateClippingPlanes();

        m_dc.PickGumball(context, this);
      }

      private static PickContext CreatePickContext()
      {
        return new PickContext();
      }

      protected override void OnMouseMove(GetPointMouseEventArgs e)
      {
        // Moves are ignored until mouse-down has picked a gumball part.
        if (m_dc.PickResult.Mode == GumballMode.None)
          return;

        m_dc.CheckShiftAndControlKeys();
        // Falls back to Line.Unset when the viewport yields no frustum line.
        if (!e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out Line wl))
          wl = Line.Unset;

        bool redraw = m_dc.UpdateGumball(e.Point, wl);

        // The base GetTransform handling runs only when the gumball changed; it refreshes
        // Transform through CalculateTransform before the deform below reads it.
        if (redraw)
          base.OnMouseMove(e);

        // The result is kept in m_outMesh for OnDynamicDraw and for SafeRun's object replacement.
        if (m_deformer.HandleLocation != Point3d.Unset)
          m_deformer.Deform(Transform, out m_outMesh);
      }

      protected override void OnDynamicDraw(GetPointDrawEventArgs e)
      {
        if (m_deformer != null)
        {
          Mesh theMesh = m_deformer.InputMesh;
          int[] vertexIndices = null;
          int[] colorStart = null;
          int manipulatorStart = -1;
          m_deformer.GetVerticesInfo(out vertexIndices, out colorStart, out manipulatorStart);

          // Vertices before manipulatorStart are drawn white at their transformed position; those
          // from manipulatorStart onward are drawn red where they are.
          for (int i = 0; i < manipulatorStart; i++)
          {
            int vIndex = vertexIndices[i];
            e.Display.DrawPoint(Transform * theMesh.Vertices[vIndex], Color.White);
          }

          for (int i = manipulatorStart; i < vertexIndices.Length; i++)
          {
            int vIndex = vertexIndices[i];
            e.Display.DrawPoint(theMesh.Vertices[vIndex], Color.Red);
          }

          if (m_outMesh != null)
            e.Display.DrawMeshWires(m_outMesh, Color.Red);
        }

        base.OnDynamicDraw(e);
      }

      /// <summary>
      /// Restores any pending pre-transform and sets the base point at the gumball origin. It
      /// deforms once before Get so the preview appears before the first mouse move.
      /// </summary>
      public GetResult MoveGumball()
      {
        if (m_dc.PreTransform != Transform.Identity)
        {
          HaveTransform = true;
          Transform = m_dc.PreTransform;
        }

        SetBasePoint(m_dc.BaseGumball.Frame.Plane.Origin, false);

        if (HaveTransform && m_deformer.HandleLocation != Point3d.Unset)
          m_deformer.Deform(Transform, out m_outMesh);

        GetResult rc = Get(/*acceptNothing*/true);
        return rc;
      }
    }

    /// <summary>
    /// Inside this command the name LocalUndo refers to this nested struct, not to the
    /// namespace-level class of the same name.
    /// </summary>
    private struct LocalUndo
    {
      internal GumballFrame m_frame;
      internal List<Tuple<int, Point3d>> m_PointsInfos;
    }
  }
}
