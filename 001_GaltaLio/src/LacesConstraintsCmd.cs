/*
 * Adds lace constraints (eyelets and tunnels) onto user-chosen surfaces, polysurfaces or meshes.
 * SafeRun collects the target geometry, then runs either a point-picking loop or a closed-curve
 * loop, depending on the stored type index, and switches between them when the user changes the
 * Type option. Each finished constraint is pushed onto a shared stack in a display conduit that
 * previews it until the user presses Enter. Only then is each constraint's geometry added to the
 * document and registered with the current LacesObjects. Radius, offset and type are persisted in
 * the command settings so the next run starts with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Collections;

using System.Drawing;
using Rhino.Display;

using Callavo;


namespace GaltaLio
{
  /// <summary>
  /// Command that builds lace constraints interactively; all constraint construction is delegated
  /// to LacesEyelet and LacesTunnel factory methods.
  /// </summary>
  public class LacesConstraintsCmd : ExceptionSafeCommand
  {

    /// <summary>
    /// Settings keys; the type key stores the option-list index (0 to 3) that is cast directly to
    /// LacesConstraint.EContraintType, so the list order below must match that enum.
    /// </summary>
    private const string RadiusKey= "laces-radius-key";
    private const string TypeKey = "laces-type-key";
    private const string OffsetKey = "laces-thick-key";

    /// <summary>
    /// Outcome of one picking loop: SafeRun repeats until Success, stops on Cancel, and treats the
    /// two Change values as a request to run the other loop with the updated type.
    /// </summary>
    private enum ECostraintsGetResults
    {
      Idle,
      Cancel,
      Success,
      ChangeToPoints,
      ChangeToCurves
    }
    #region Preview Conduits
    /// <summary>
    /// Draws every constraint collected so far while the command runs; disposing it only switches
    /// drawing off, so calling Dispose more than once just repeats that.
    /// </summary>
    private class LacesConstraintsConduit:CallavoDisplayConduit, IDisposable
    {
      /// <summary>
      /// Shared between SafeRun and both picking loops; undo pops the most recent entry, and
      /// SafeRun reads the stack to add the final objects.
      /// </summary>
      public Stack<LacesConstraint> ConstraintsToDraw = new Stack<LacesConstraint>();

      public LacesConstraintsConduit(RhinoDoc doc)
        : base(doc)
      {
        this.Enabled = true;
      }

      public void Dispose()
      {
        this.Enabled = false;
      }

      /// <summary>
      /// Eyelets are drawn as their 3D curve at width 2, tunnels as wireframes; anything not an
      /// Extrusion is passed on as a Brep.
      /// </summary>
      protected override void PostDrawObjects(DrawEventArgs e)
      {
        if (!this.IsValidDoc(e))
          return;

        // Uses the application's selected-object color so pending constraints look like selected
        // objects.
        Color colorToDraw = Rhino.ApplicationSettings.AppearanceSettings.SelectedObjectColor;

        base.PostDrawObjects(e);

        foreach (LacesConstraint p in this.ConstraintsToDraw)
        {
          if (p is LacesEyelet)
          {
            LacesEyelet eyelet = p as LacesEyelet;
            Curve crvToDraw = eyelet.Curve3d;
            if (crvToDraw != null)
            {
              e.Display.DrawCurve(crvToDraw, colorToDraw, 2);
            }
          }
          else if (p is LacesTunnel)
          {
            LacesTunnel tunnel = p as LacesTunnel;
            GeometryBase geom = tunnel.TunnelObject;
            if (geom is Extrusion)
              e.Display.DrawExtrusionWires(geom as Extrusion, colorToDraw, 1);
            else
              e.Display.DrawBrepWires(geom as Brep, colorToDraw, 1);
          }
        }
      }
    }

    /// <summary>
    /// Point getter that also keeps the points already picked for a multi-click tunnel, each paired
    /// with the surface normal found at that pick, so OnDynamicDraw can preview the shape under the
    /// cursor.
    /// </summary>
    private class LaceGetConstrainedPoint : GetPoint
    {
      private ConstraintCreationData m_data;
      /// <summary>
      /// Filled and cleared by GetCostraintsFromPoints; its count tells both classes which click of
      /// a tunnel the user is on.
      /// </summary>
      private List<Tuple<Point3d,Vector3d>> m_points= new List<Tuple<Point3d,Vector3d>>();
      internal List<Tuple<Point3d, Vector3d>> Points
      {
        get{return m_points;}
      }
      /// <summary>
      /// The target objects, used to find the surface normal under the cursor during dynamic
      /// drawing.
      /// </summary>
      internal List<RhinoObject> GeomObjects
      {get;set;}

      internal LaceGetConstrainedPoint(ConstraintCreationData data)
      {
        m_data = data;
      }

      /// <summary>
      /// Previews the next tunnel only once enough points are held; eyelets need no dynamic preview
      /// because they are finished on one click.
      /// </summary>
      protected override void OnDynamicDraw(GetPointDrawEventArgs e)
      {
        if (m_data == null)
          return;

        LacesConstraint.EContraintType constraintType = (LacesConstraint.EContraintType)m_data.TypeConstraint;
        
        if (constraintType== LacesConstraint.EContraintType.Tunnel)
        {
          // A straight tunnel needs two picks, so with one point held the cursor acts as the
          // tentative end point.
          if (m_points.Count == 1)
          {
            Vector3d normal = Vector3d.ZAxis;
            GeometryBase surfGeometry;
            Guid surfObjectId;
            if (LacesUtils.GetClosestPoint(this.GeomObjects, e.CurrentPoint, out normal, out surfGeometry, out surfObjectId))
            {
              // The outer radius is Radius plus half the Offset, e.g. Radius 2 and Offset 1 give
              // an inner 2 and outer 2.5, matching the value used when the tunnel is really
              // created.
              LacesTunnel tunnelObj = LacesTunnel.Create(Guid.Empty, null, m_points[0].Item1, m_points[0].Item2, e.CurrentPoint, normal, m_data.Radius, m_data.Radius + m_data.Offset/2);
              if (tunnelObj != null)
              {
                  Extrusion tunExtr = tunnelObj.TunnelObject as Extrusion;
                  if (tunExtr != null)
                  {
                      // The extrusion is meshed with the document's current meshing settings so it
                      // can be shown as mesh wires.
                      Mesh[] meshes = Mesh.CreateFromBrep(tunExtr.ToBrep(), MeshingParameters.DocumentCurrentSetting(e.RhinoDoc));
                      if (meshes != null && meshes.Length > 0)
                      {
                          e.Display.DrawMeshWires(meshes[0], System.Drawing.Color.Black);
                      }

                  }
              }
            }
          }
        }
        else if (constraintType == LacesConstraint.EContraintType.CurvedTunnel)
        {
          // A curved tunnel takes three picks: center, start and end; with only the center held, a
          // line from it to the cursor is shown.
          if (m_points.Count == 1)
          {
            Vector3d normal = Vector3d.ZAxis;
            GeometryBase surfGeometry;
            Guid surfObjectId;
            if (LacesUtils.GetClosestPoint(this.GeomObjects, e.CurrentPoint, out normal, out surfGeometry, out surfObjectId))
            {
              e.Display.DrawPoint(e.CurrentPoint, Color.Black);
              e.Display.DrawLine(m_points[0].Item1, e.CurrentPoint, Color.Black);
            }
          }
          else if (m_points.Count == 2)
          {
            Vector3d normal = Vector3d.ZAxis;
            GeometryBase surfGeometry;
            Guid surfObjectId;
            if (LacesUtils.GetClosestPoint(this.GeomObjects, e.CurrentPoint, out normal, out surfGeometry, out surfObjectId))
            {
              e.Display.DrawPoint(e.CurrentPoint, Color.Black);
              e.Display.DrawLine(m_points[0].Item1, e.CurrentPoint, Color.Black);


              // Second point held: the cursor is the tentative end, and the plane through the
              // center uses the surface normal at the cursor, the same choice made when the third
              // pick is accepted.
              Plane tunnelPlane = new Plane(m_points[0].Item1, normal);
              Point3d p0;
              double u = 0, v = 0;
              // Remapping to plane space and reading back X and Y projects the start point and the
              // cursor orthogonally onto that plane.
              tunnelPlane.RemapToPlaneSpace(m_points[1].Item1, out p0);
              Point3d pc;
              tunnelPlane.RemapToPlaneSpace(e.CurrentPoint, out pc);

              u = p0.X;
              v = p0.Y;

              // For example, with the center at the origin, normal +Z and start at (3,0,1), ip
              // becomes (3,0,0).
              Point3d ip = tunnelPlane.PointAt(u, v);
              Point3d ipc = tunnelPlane.PointAt(pc.X, pc.Y);
              Vector3d cpv1 = ip - m_points[0].Item1;
              Vector3d cpvc = ipc - m_points[0].Item1;

              // The tunnel plane is spanned by the two projected directions from the center.
              Plane pl = new Plane(m_points[0].Item1, cpv1, cpvc);
              double signOfOppAngle = 1;
              // A negative dot product means that plane faces away from the surface normal; the
              // axes are swapped to flip it, and the angle sign is flipped to match.
              if (Vector3d.Multiply(pl.Normal, normal) < 0)
              {
                  pl = new Plane(m_points[0].Item1, cpvc, cpv1);

                  signOfOppAngle = -1;
              }


              // Signed angle from the start direction to the end direction, measured in the
              // oriented plane.
              double oppAngle = signOfOppAngle * Vector3d.VectorAngle(cpv1, cpvc, pl);
              double length = m_data.Radius;

              bool openTunnel = true;
              if (openTunnel)
              {
                  // Length is the center-to-start distance minus the radius; in the example above,
                  // with radius 2, length is 3 - 2 = 1.
                  length = ip.DistanceTo(m_points[0].Item1) - m_data.Radius;

              } 

              // Built from the same inputs as the final creation in GetCostraintsFromPoints, so
              // the preview matches what a third click would produce.
              LacesTunnel tunnelObj = LacesTunnel.CreateCurved(surfObjectId, surfGeometry, pl, oppAngle, length, m_data.Radius, m_data.Radius + m_data.Offset / 2);
              if (tunnelObj != null)
              {
                  Brep tunExtr = tunnelObj.TunnelObject as Brep;
                  if (tunExtr != null)
                  {
                      Mesh[] meshes = Mesh.CreateFromBrep(tunExtr, MeshingParameters.DocumentCurrentSetting(e.RhinoDoc));
                      if (meshes!=null&& meshes.Length > 0)
                      {
                          e.Display.DrawMeshWires(meshes[0], System.Drawing.Color.Black);
                      }
                  }
              }
            }
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// Rhino creates the command object; the constructor stores it as the shared Instance.
    /// </summary>
    public LacesConstraintsCmd()
    {
      Instance = this;
    }

    ///<summary>The only instance of the LacesConstraintsCmd command.</summary>
    public static LacesConstraintsCmd Instance
    {
      get; private set;
    }

    public override string EnglishName
    {
      get { return "B_LacesConstraints"; }
    }
    protected override string CommandContextHelpUrl
    {
      get { return "https://docs.example/bxrdocs/utils/#b_lacesconstraints"; }
    }

    /// <summary>
    /// Order: choose geometry, run picking loops until the user confirms, then add the previewed
    /// constraints to the document.
    /// </summary>
    protected override Result SafeRun(RhinoDoc doc, RunMode mode)
    {
      // Constraints are attached to the current laces set of the document, and a new one is
      // created when none exists.
      LacesManager lcsManager = LacesManager.AcquireFromDoc(doc);
      LacesObjects lcsObj = lcsManager.Current;
      if (lcsObj == null)
        lcsObj = lcsManager.CreateLacesObjects(true);
      

      ConstraintCreationData data = new ConstraintCreationData();
      data.LacesObjects = lcsObj;

      ObjRef[] allAcceptedGeometry;
      using (GetObject go = new GetObject())
      {

        go.SetCommandPrompt(I18n.Tr("Select surfaces, polysurfaces, or meshes to place the contraints upon"));
        // Whole surfaces, polysurfaces and meshes only, with no sub-object picks; at least one
        // object is required (GetMultiple(1, 0)).
        go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter |ObjectType.Mesh;
        go.GroupSelect = true;
        go.SubObjectSelect = false;
        // Keeps any preselection and leaves selected objects selected on exit, so the user's
        // choice is not lost between steps.
        go.EnableClearObjectsOnEntry(false);
        go.EnableUnselectObjectsOnExit(false);
        go.DeselectAllBeforePostSelect = false;

        GetResult get_rc = go.GetMultiple(1, 0);
        if (get_rc != GetResult.Object)
          return Result.Cancel;

        allAcceptedGeometry = go.Objects();

      }

      // Clears the selection highlight so the targets do not hide the constraint preview.
      doc.Objects.UnselectAll();
      doc.Views.Redraw();

      // The picking loops work with RhinoObjects, whose Id and Geometry are read when locating the
      // surface under a pick.
      List<RhinoObject> accepted = new List<RhinoObject>();
      for (int i = 0;i < allAcceptedGeometry.Length; ++i)
        accepted.Add(allAcceptedGeometry[i].Object());

      data.Geoms = accepted;
      // Defaults when nothing is stored yet: radius 2, offset 1, type 0.
      data.Radius= this.Settings.GetDouble(RadiusKey,2);
      data.Offset = this.Settings.GetDouble(OffsetKey,1);
      data.TypeConstraint = this.Settings.GetInteger(TypeKey, 0);

      // The conduit lives for the whole interactive phase, and both loops push into the same
      // stack.
      using (LacesConstraintsConduit preview = new LacesConstraintsConduit(doc))
      {
        preview.Enabled = true;

        ECostraintsGetResults result = ECostraintsGetResults.Idle;
        // Idle only seeds the loop; a Change result makes it run again, and the type stored in
        // data chooses the loop.
        while (result != ECostraintsGetResults.Success)
        {
          // Types 0 to 2 (Eyelet, Tunnel, CurvedTunnel) are placed by points; type 3 (UserEyelet)
          // is taken from a user curve.
          if (data.TypeConstraint <= 2)
          {
            result = this.GetCostraintsFromPoints(doc, preview, data);
          }
          else
          {
            result = this.GetCostraintsFromCurves(doc, preview, data); 
          }

          // Cancel discards every previewed constraint; nothing has been added to the document at
          // this point.
          if (result == ECostraintsGetResults.Cancel)
            return Result.Cancel;
        }

        // Turns the preview off before the real objects are added, so they are not drawn twice.
        preview.Dispose();

       

        // A stack enumerates from the top, so constraints are added newest first.
        foreach (LacesConstraint constraint in preview.ConstraintsToDraw)
        {
          if (constraint is LacesEyelet)
          {
            LacesEyelet eyelet = constraint as LacesEyelet;
            Curve crvEye = eyelet.Curve3d;

            ObjectAttributes attr = CreateOutputAttributes(doc, null, "eyelet");

            // A constraint is registered only when its geometry was added and has an id; otherwise
            // it is dropped silently.
            Guid crvId = doc.Objects.AddCurve(crvEye, attr);
            if (crvId != Guid.Empty)
            {
              eyelet.ObjectId = crvId;
              lcsObj.AddConstraint(constraint);
            }
          }
          else if (constraint is LacesTunnel)
          {
            LacesTunnel tunnel = constraint as LacesTunnel;
            ObjectAttributes attr = CreateOutputAttributes(doc, null, "tunnel");
            // Tunnel geometry may be an Extrusion or a Brep, so the general GeometryBase overload
            // of Add is used.
            Guid tnlId = doc.Objects.Add(tunnel.TunnelObject, attr);
            if (tnlId != Guid.Empty)
            {
              tunnel.ObjectId = tnlId;
              lcsObj.AddConstraint(constraint);
            }
          }
        }
      }
      return Result.Success;


    }

    /// <summary>
    /// Loop for UserEyelet: each selected planar closed curve becomes an eyelet on the surface
    /// under its center, until the user presses Enter.
    /// </summary>
    private ECostraintsGetResults GetCostraintsFromCurves(RhinoDoc doc, LacesConstraintsConduit preview,ConstraintCreationData constraintData)
    {
      LacesConstraint.EContraintType type = (LacesConstraint.EContraintType)constraintData.TypeConstraint;

      OptionDouble radius = new OptionDouble(this.Settings.GetDouble(RadiusKey,2), 0.1, 10000);

      string[] typesOfConstraints = new[] { (string)I18n.RhinoTr("Eyelet"), (string)I18n.RhinoTr("Tunnel"), (string)I18n.RhinoTr("CurvedTunnel"),(string)I18n.RhinoTr("UserEyelet")};

      OptionDouble offset = new OptionDouble(this.Settings.GetDouble(OffsetKey, 1), 0.0, 10000);
      
      
      // Any selection left over would otherwise count as a pick for this GetObject.
      doc.Objects.UnselectAll();

      using (GetObject curveToAttach = new GetObject())
      {
        curveToAttach.GeometryFilter = ObjectType.Curve;
        // Only closed curves can be chosen; planarity is checked after selection.
        curveToAttach.GeometryAttributeFilter = GeometryAttributeFilter.ClosedCurve;
        curveToAttach.SubObjectSelect = false;
        curveToAttach.AcceptUndo(true);
        // Accepting Nothing lets Enter end the loop with Success; accepting Undo lets the user pop
        // the last preview.
        curveToAttach.AcceptNothing(true);

        int optTypeId = curveToAttach.AddOptionList((string)I18n.RhinoTr("Type"), typesOfConstraints, constraintData.TypeConstraint);
        int optOffsetId = curveToAttach.AddOptionDouble(I18n.RhinoTr("Offset"), ref offset);
        curveToAttach.SetCommandPrompt(I18n.Tr("Select a planar closed curve"));

        GetResult get_rc = curveToAttach.Get();

        // The loop stays in this one getter for many constraints; only Enter, Cancel or a type
        // change leaves it.
        while (get_rc != GetResult.Nothing)
        {
          if (get_rc == GetResult.Cancel)
          {
            // Cancel shuts off the preview here, and SafeRun then returns without adding anything.
            preview.Dispose();
            return ECostraintsGetResults.Cancel;
          }

          if (get_rc == GetResult.Undo)
          {
            // Undo removes the most recent constraint from the stack, whichever loop created it.
            if (preview.ConstraintsToDraw.Count > 0)
            {
              preview.ConstraintsToDraw.Pop();
              doc.Views.Redraw();
            }
          }

          if (get_rc == GetResult.Option)
          {
            if (curveToAttach.OptionIndex() == optTypeId)
            {
              CommandLineOption opt = curveToAttach.Option();
              type = (LacesConstraint.EContraintType)opt.CurrentListOptionIndex;
              constraintData.TypeConstraint = opt.CurrentListOptionIndex;
              // Any type other than UserEyelet is placed by points, so control goes back to
              // SafeRun to switch loops.
              if (constraintData.TypeConstraint != 3)
                return ECostraintsGetResults.ChangeToPoints;


            }
            else if (curveToAttach.OptionIndex() == optOffsetId)
            {
              constraintData.Offset = offset.CurrentValue;
            }
          }
          
          if (get_rc == GetResult.Object)
          {
            // Only the first selected object is used for each pick.
            Curve curveGeom = curveToAttach.Object(0).Geometry() as Curve;
            if (curveGeom != null)
            {
              Plane plCurve;
              // Curves that have no plane are reported as invalid and produce no constraint.
              if (curveGeom.TryGetPlane(out plCurve))
              {
                // Re-expresses the curve in its own plane's coordinates, so the copy lies in the
                // XY plane with Z near zero.
                Transform xform = Transform.ChangeBasis(Plane.WorldXY, plCurve);
                Curve dupCurve = curveGeom.DuplicateCurve();
                dupCurve.Transform(xform);
                BoundingBox bb = dupCurve.GetBoundingBox(true);
                // Moves the copy so its bounding-box center is at the origin of those local
                // coordinates.
                dupCurve.Translate(new Vector3d(-bb.Center.X,-bb.Center.Y,0));
                // Maps that local center back to world space; the plane origin moves there so the
                // eyelet is placed at the curve's center.
                Point3d pointOnCurve = plCurve.PointAt(bb.Center.X, bb.Center.Y);
                plCurve.Origin = pointOnCurve;
                
                Vector3d normalForClosestPoint;
                GeometryBase surfGeometry;
                Guid surfId;
                // The bounding-box center must lie close to one of the targets; the surface normal
                // and the object found there anchor the eyelet.
                if (LacesUtils.GetClosestPoint(constraintData.Geoms, pointOnCurve, out normalForClosestPoint, out surfGeometry, out surfId))
                {
                  // If the curve plane faces away from the surface normal, negating the Y axis
                  // reverses the plane's normal while keeping its origin and X axis.
                  if (Vector3d.Multiply(plCurve.Normal, normalForClosestPoint) < 0.0)
                  {
                    plCurve = new Plane(plCurve.Origin,plCurve.XAxis, -plCurve.YAxis);
                  }

                  // The centered local copy supplies the shape, and the oriented plane supplies
                  // position and direction.
                  LacesEyelet lacesEye = LacesEyelet.CreateFromCurve(surfId, surfGeometry, dupCurve,
                  plCurve);
                  if (lacesEye != null)
                  {
                    // Eyelet thickness comes from the laces set, not from the Offset option.
                    lacesEye.Thickness = constraintData.LacesObjects.Thickness;
                    preview.ConstraintsToDraw.Push(lacesEye);
                    doc.Views.Redraw();
                  }
                  else
                  {
                    RhinoApp.WriteLine(I18n.Tr("The selected curve is not planar"));
                  }
                  
                }
                else
                {
                  RhinoApp.WriteLine(I18n.Tr("The center of the curve bounding box, has to be close to the surface"));
                }
             }
              else
              {
                RhinoApp.WriteLine(I18n.Tr("The selected curve is not valid"));
              }

            }
            
            get_rc=GetResult.NoResult;
            // Clears the pick so the next Get starts without a selected curve.
            doc.Objects.UnselectAll();
          }

          get_rc = curveToAttach.Get();
        }
      }
      // Settings are saved only on the Enter path; Cancel and type switches return before reaching
      // this.
      this.Settings.SetDouble(RadiusKey, radius.CurrentValue);
      this.Settings.SetInteger(TypeKey, constraintData.TypeConstraint);
      this.Settings.SetDouble(OffsetKey, offset.CurrentValue);
      return ECostraintsGetResults.Success;
      
    }

    /// <summary>
    /// Loop for Eyelet, Tunnel and CurvedTunnel: picks are snapped onto the target geometry, and
    /// constraints are built from one, two or three clicks.
    /// </summary>
    private ECostraintsGetResults GetCostraintsFromPoints(RhinoDoc doc, LacesConstraintsConduit preview, ConstraintCreationData constraintData)
    {
      LacesConstraint.EContraintType type = (LacesConstraint.EContraintType)constraintData.TypeConstraint;

      OptionDouble radius = new OptionDouble(this.Settings.GetDouble(RadiusKey,2), 0.1, 10000);

      string[] typesOfConstraints = new[] {(string)I18n.RhinoTr("Eyelet"),
                                           (string)I18n.RhinoTr("Tunnel"), 
                                           (string)I18n.RhinoTr("CurvedTunnel"),
                                           (string)I18n.RhinoTr("UserEyelet")};

      OptionDouble offset = new OptionDouble(this.Settings.GetDouble(OffsetKey, 1), 0.0, 10000);

      using (LaceGetConstrainedPoint cgp = new LaceGetConstrainedPoint(constraintData))
      {
        cgp.GeomObjects = constraintData.Geoms;
        cgp.AcceptUndo(true);
        cgp.AcceptNothing(true);

        int optTypeId=cgp.AddOptionList((string)I18n.RhinoTr("Type"), typesOfConstraints, constraintData.TypeConstraint);
        int optRadiusId = cgp.AddOptionDouble(I18n.RhinoTr("Radius") , ref radius);
        int optOffsetId = cgp.AddOptionDouble(I18n.RhinoTr("Offset"), ref offset);
        SetCommandPrompt(cgp, type);

        // All targets are merged into one mesh so a single constraint can snap picks to any of
        // them.
        Mesh workingMesh = new Mesh();
        foreach (RhinoObject obj in constraintData.Geoms)
        {
          GeometryBase geometry = obj.Geometry;
          if (geometry is Mesh)
          {
            workingMesh.Append(geometry as Mesh);
          }
          else if (geometry is Surface)
          {
            Mesh srfMesh = Mesh.CreateFromSurface(geometry as Surface);
            if (srfMesh != null)
              workingMesh.Append(srfMesh);
          }
          else if (geometry is Brep)
          {
            Mesh[] brepMesh = Mesh.CreateFromBrep(geometry as Brep, MeshingParameters.DocumentCurrentSetting(doc));
            if (brepMesh != null)
              workingMesh.Append(brepMesh);
          }
          // Calling Constrain on each pass re-applies the growing mesh, so after the last target
          // the getter is constrained to all of them.
          cgp.Constrain(workingMesh, false);
        }

        GeometryBase geomForEye = null;
        Guid geomIdForEye = Guid.Empty;
        // Every pass reads one input; clicks of a multi-point tunnel carry over between passes in
        // cgp.Points.
        GetResult get_rc = cgp.Get();
        while (get_rc != GetResult.Nothing)
        {
          if (get_rc == GetResult.Cancel)
          {
            preview.Dispose();
            return ECostraintsGetResults.Cancel;
          }

          if (get_rc == GetResult.Undo)
          {
            // Undo does not pop while exactly one tunnel point is held.
            if (preview.ConstraintsToDraw.Count > 0 && cgp.Points.Count != 1)
            {
              preview.ConstraintsToDraw.Pop();
            }
          }

          if (get_rc == GetResult.Option)
          {
            if (cgp.OptionIndex() == optTypeId)
            {
              CommandLineOption opt = cgp.Option();
              type = (LacesConstraint.EContraintType)opt.CurrentListOptionIndex;
              constraintData.TypeConstraint = opt.CurrentListOptionIndex;
              // Changing type drops any half-finished tunnel points so they cannot be mixed with
              // the new type.
              cgp.Points.Clear();
              if (constraintData.TypeConstraint == 3)
                return ECostraintsGetResults.ChangeToCurves;
              else
              SetCommandPrompt(cgp, type);
            }
            else if (cgp.OptionIndex() == optRadiusId)
            {
              constraintData.Radius = radius.CurrentValue;
            }
            else if (cgp.OptionIndex() == optOffsetId)
            {
              constraintData.Offset = offset.CurrentValue;
            }
          }

          // Each pick is checked again against the real geometry for its normal and owning object,
          // because the snapping mesh is only an approximation.
          if (get_rc == GetResult.Point)
          {
            Vector3d normalForClosestPoint = Vector3d.ZAxis;
            // On failure the pick is ignored and the next input is read directly, skipping the Get
            // at the end of the loop.
            if (!LacesUtils.GetClosestPoint(constraintData.Geoms, cgp.Point(),out normalForClosestPoint,out geomForEye, out geomIdForEye))
            {
              RhinoApp.WriteLine(I18n.Tr("The picked point has to be close to the surface"));
              get_rc = cgp.Get();
              continue;
            }

            // Eyelets finish on one click; tunnels gather points across passes and build on the
            // last one.
            switch (type)
            {
              case LacesConstraint.EContraintType.Eyelet:
                LacesEyelet lacesEye = LacesEyelet.CreateFromCircle(geomIdForEye, geomForEye, cgp.Point(), normalForClosestPoint, constraintData.Radius);
                if (lacesEye != null)
                {
                  lacesEye.Thickness = constraintData.LacesObjects.Thickness;
                  preview.ConstraintsToDraw.Push(lacesEye);
                  doc.Views.Redraw();
                } 
                break;
              case LacesConstraint.EContraintType.Tunnel:
                 
                // First click stores the start point and its normal and changes the prompt.
                if (cgp.Points.Count == 0)
                {
                  cgp.Points.Add(new Tuple<Point3d, Vector3d>(cgp.Point(), normalForClosestPoint));
                  cgp.SetCommandPrompt(I18n.Tr("Select end point for tunnel"));
                }
                else if (cgp.Points.Count== 1)
                {
                  cgp.Points.Add(new Tuple<Point3d, Vector3d>(cgp.Point(), normalForClosestPoint));
                  // The surface and id come from the end pick, and the outer radius is Radius plus
                  // half the Offset, as in the preview.
                  LacesTunnel lacesTnl = LacesTunnel.Create(geomIdForEye, geomForEye, cgp.Points[0].Item1, cgp.Points[0].Item2, cgp.Points[1].Item1, cgp.Points[1].Item2, constraintData.Radius, constraintData.Radius+constraintData.Offset/2.0);
                  if (lacesTnl != null)
                  {
                    preview.ConstraintsToDraw.Push(lacesTnl);
                    doc.Views.Redraw();
                    SetCommandPrompt(cgp, type);
                  }
                  // Points are cleared whether or not creation worked, so the next click starts a
                  // new tunnel.
                  cgp.Points.Clear();
                }
                break;
              // Clicks are center, start and end, stored in that order in cgp.Points.
              case LacesConstraint.EContraintType.CurvedTunnel:
                if (cgp.Points.Count == 0)
                {
                  cgp.Points.Add(new Tuple<Point3d, Vector3d>(cgp.Point(), normalForClosestPoint));
                  cgp.SetCommandPrompt(I18n.Tr("Select start point for curved tunnel"));
                }
                else if (cgp.Points.Count == 1)
                {
                  cgp.Points.Add(new Tuple<Point3d, Vector3d>(cgp.Point(), normalForClosestPoint));
                  cgp.SetCommandPrompt(I18n.Tr("Select end point for curved tunnel"));
                }
                else
                {
                  cgp.Points.Add(new Tuple<Point3d, Vector3d>(cgp.Point(), normalForClosestPoint));
                  // The plane normal is taken from the surface at the end pick, the same as the
                  // live preview uses at the cursor.
                  Plane tunnelPlane = new Plane(cgp.Points[0].Item1, normalForClosestPoint);


                  Point3d p0, p1;
                  double u0 = 0, v0 = 0,
                         u1 = 0, v1 = 0;
                  // Projects the start and end picks onto the plane through the center, as in
                  // OnDynamicDraw.
                  tunnelPlane.RemapToPlaneSpace(cgp.Points[1].Item1, out p0);
                  tunnelPlane.RemapToPlaneSpace(cgp.Points[2].Item1, out p1);
                  u0 = p0.X;
                  v0 = p0.Y;
                  u1 = p1.X;
                  v1 = p1.Y;

                  Point3d ip0 = tunnelPlane.PointAt(u0, v0);
                  Point3d ip1 = tunnelPlane.PointAt(u1, v1);
                  Vector3d cpv0 = ip0 - cgp.Points[0].Item1;
                  Vector3d cpv1 = ip1 - cgp.Points[0].Item1;

                  // Plane spanned by center-to-start and center-to-end; it is flipped, and the
                  // angle sign negated, when it faces away from the surface normal.
                  Plane pl = new Plane(cgp.Points[0].Item1, cpv0, cpv1);
                  double signOfOppAngle = 1;
                  if (Vector3d.Multiply(pl.Normal, normalForClosestPoint) < 0)
                  {
                      pl = new Plane(cgp.Points[0].Item1, cpv1, cpv0);

                      signOfOppAngle = -1;
                  }


                  // Signed sweep from start to end around the center, measured in the oriented
                  // plane.
                  double oppAngle = signOfOppAngle * Vector3d.VectorAngle(cpv0, cpv1, pl);
                  double length = constraintData.Radius;

                  bool openTunnel = true;
                  if (openTunnel)
                  {
                      // Length runs from the projected start toward the center and stops one
                      // radius short of it.
                      length = ip0.DistanceTo(cgp.Points[0].Item1) - constraintData.Radius;

                  }

                  // Tied to the object found at the end pick.
                  LacesTunnel tunnelObj = LacesTunnel.CreateCurved(geomIdForEye, geomForEye, pl, oppAngle, length, constraintData.Radius, constraintData.Radius + constraintData.Offset /2.0);
                  if (tunnelObj != null)
                  {
                      preview.ConstraintsToDraw.Push(tunnelObj);
                      doc.Views.Redraw();
                      SetCommandPrompt(cgp, type);
                  }
                  // A failed creation also resets the three clicks.
                  cgp.Points.Clear();
                }
                break;
            }
          }
          get_rc = cgp.Get();
        }

      }

      // Reached only when Enter ends the loop, so Cancel and type changes leave the stored
      // settings as they were.
      this.Settings.SetDouble(RadiusKey, radius.CurrentValue);
      this.Settings.SetInteger(TypeKey, constraintData.TypeConstraint);
      this.Settings.SetDouble(OffsetKey, offset.CurrentValue);
      return ECostraintsGetResults.Success;

    }

    /// <summary>
    /// Looks for the targets within 1.0 of testPoint and returns the surface normal, geometry and
    /// id found there; false when none is close enough or the list is null.
    /// </summary>
    internal static bool GetClosestPoint(List<RhinoObject> geoms,Point3d testPoint,out Vector3d normal,out GeometryBase surfGeometry, out Guid surfObjectId )
    {
      normal = Vector3d.Unset;
      surfGeometry = null;
      surfObjectId = Guid.Empty;
      if (geoms == null)
        return false;

      // Fixed search distance in model units for all three geometry kinds.
      double testToleranceClosestPoint = 1.0;

      // Every object is tested, and each hit overwrites the outputs, so the last object in list
      // order within range wins, not the nearest one.
      for (int i = 0; i < geoms.Count; ++i)
      {
        GeometryBase geometry = geoms[i].Geometry;
        if (geometry is Mesh)
        {
          Mesh meshObj = geometry as Mesh;
          Point3d closestPoint;
          Vector3d closestMeshNormal;

          // Mesh.ClosestPoint returns -1 when no face lies within the distance limit.
          if (meshObj.ClosestPoint(testPoint, out closestPoint, out closestMeshNormal, testToleranceClosestPoint) != -1)
          {
            normal = closestMeshNormal;
            surfGeometry = geometry;
            surfObjectId = geoms[i].Id;
          }
        }
        else if (geometry is Surface)
        {
          Surface srf = geometry as Surface;
          double u, v;
          if (srf.ClosestPoint(testPoint, out u, out v))
          {
            // Surface.ClosestPoint has no distance limit, so the distance is checked here against
            // the same 1.0.
            if (srf.PointAt(u, v).DistanceTo(testPoint) < testToleranceClosestPoint)
            {
              normal = srf.NormalAt(u, v);
              surfGeometry = geometry;
              surfObjectId = geoms[i].Id;
            }
          }

        }
        else if (geometry is Brep)
        {
          Brep srf = geometry as Brep;
          Point3d closestPoint;
          ComponentIndex compIdx;
          double u, v;
          Vector3d srfNormal;
          // The Brep overload takes the maximum distance itself and also returns the normal at the
          // hit.
          if (srf.ClosestPoint(testPoint, out closestPoint, out compIdx, out u, out v, testToleranceClosestPoint, out srfNormal))
          {
            normal = srfNormal;
            surfGeometry = geometry;
            surfObjectId = geoms[i].Id;
          }
        }
      }
      // Normal stays Unset only if no object was hit, which makes it the success flag.
      return normal != Vector3d.Unset;
    }

    /// <summary>
    /// Prompt for the first click of each point-placed type; UserEyelet has no case and leaves the
    /// prompt unchanged.
    /// </summary>
    private void SetCommandPrompt(GetPoint gp,LacesConstraint.EContraintType constraintType)
    {
      switch (constraintType)
      {
        case LacesConstraint.EContraintType.Eyelet:
          gp.SetCommandPrompt(I18n.Tr("Select the location of eyelet"));
          break;
        case LacesConstraint.EContraintType.Tunnel:
          gp.SetCommandPrompt(I18n.Tr("Select the start point for tunnel"));
          break;
        case LacesConstraint.EContraintType.CurvedTunnel:
          gp.SetCommandPrompt(I18n.Tr("Select the center point for curved tunnel"));
          break;
      } 
    }
  }
}
