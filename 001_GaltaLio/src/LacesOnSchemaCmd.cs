/*
 * Interactive Rhino command that places lace eyelets on selected surfaces, polysurfaces or meshes,
 * then previews and bakes lace geometry. SafeRun works in a fixed order: a parameter dialog saved
 * to settings, geometry selection, merging that selection into one mesh that constrains picks,
 * picking four corner eyelets, then a drag loop where corners move until Enter bakes. Every corner
 * change goes through UpdateLacesSchema, which subdivides the corners into eyelets, builds lace
 * pieces and optional rings, and hands them to the display conduit. The schema data object is
 * shared by reference among the command, conduit and point getters.
 */
using Callavo;
using GaltaLio.UX;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GaltaLio
{
	/// <summary>
	/// Command object whose fields carry the state of one run between SafeRun, the preview conduit
	/// and the property setters called from outside while the command is active.
	/// </summary>
	public class LacesOnSchemaCmd : ExceptionSafeCommand
	{
		#region Private

		/// <summary>
		/// Schema settings and picked corner eyelets; kept across runs, with corners cleared at the
		/// start of each run, and passed by reference to the conduit and both point getters.
		/// </summary>
		private LacesSchemaCreationData m_lacesOnSchemaData = null;

		/// <summary>
		/// Preview conduit created after selection; UpdateLacesSchema returns false without doing
		/// anything until it exists.
		/// </summary>
		private LacesOnSchemaConduit m_preview = null;
		/// <summary>
		/// Document of the current run, set at the start of SafeRun and reset to null at its end.
		/// </summary>
		private RhinoDoc m_doc = null;
		/// <summary>
		/// Objects the user selected; closest-point projection runs against their real geometry
		/// rather than the merged mesh.
		/// </summary>
		private List<RhinoObject> m_geoms = null;
		/// <summary>
		/// All selected geometry merged into one mesh, used only to constrain picked points to the
		/// selection.
		/// </summary>
		private Mesh m_constrainedMeshes = null;
		/// <summary>
		/// Laces container from the document's manager that receives baked eyelets and supplies
		/// eyelet thickness.
		/// </summary>
		private LacesObjects m_lacesObjects = null;

		#endregion Private

		#region Keys

		/// <summary>
		/// Settings key for the subdivision count, read back at each run with a default of 4.
		/// </summary>
		public const string NumSubdivisionsKey = "lace-schema-subd";
		/// <summary>
		/// Settings key under which the eyelet radius is written when changed through the command
		/// options.
		/// </summary>
		public const string EyeletsRadiusKey = "lace-schema-eyelets-radius";

		#endregion

		#region EditStatus
		/// <summary>
		/// Corner editing state: None while corners are being picked (getter built without a
		/// command), Idle while hovering for a corner, Dragging while a hovered corner follows the
		/// mouse.
		/// </summary>
		private enum EEditStatus
		{
			None,
			Idle,
			Dragging
		}

		#endregion

		#region Inits

		/// <summary>
		/// Draws the preview after document objects. Before a schema is computed Eyelets is null
		/// and only the corner eyelets from the shared creation data are drawn; afterwards the full
		/// eyelet set, lace pieces and rings are drawn.
		/// </summary>
		private class LacesOnSchemaConduit : CallavoDisplayConduit, IDisposable
		{
			#region Preview

			private DisplayMaterial m_laceMaterial = null;

			private LacesSchemaCreationData m_laceCreationdata = null;

			public List<LacesConstraint> Eyelets = null;
			public Mesh[] LacesPieces = null;
			public GeometryBase[] LacesObjects = null;

			#endregion Preview

			public LacesOnSchemaConduit(RhinoDoc doc, LacesSchemaCreationData lcd) : base(doc)
			{
				// Enabling in the constructor starts drawing immediately; Dispose is the only
				// place that turns it off.
				Enabled = true;

				m_laceCreationdata = lcd;
				// One gray material shared by every shaded mesh and brep in the preview.
				m_laceMaterial = new DisplayMaterial(Color.Gray);
			}

			public void Dispose()
			{
				// Disposing only disables drawing; the command keeps its reference to the conduit.
				Enabled = false;
			}

			protected override void PostDrawObjects(DrawEventArgs e)
			{
				if (!IsValidDoc(e)) return;

				// Eyelet outlines use the application's default layer color.
				Color lineColor = Rhino.ApplicationSettings.AppearanceSettings.DefaultLayerColor;

				// default zoom scale methode
				base.PostDrawObjects(e);

				// Eyelets is assigned only by UpdateLacesSchema after a four-corner schema was
				// computed, so this branch means a complete preview exists.
				if (Eyelets != null)
				{
					// draw display eyelets first
					foreach (LacesConstraint lc in Eyelets)
					{
						LacesEyelet eyelet = lc as LacesEyelet;
						if (eyelet != null)
						{
							Curve curve = eyelet.Curve3d;
							if (curve != null)
								e.Display.DrawCurve(curve, lineColor);
						}
					}

					// draw pieces
					if (LacesPieces != null)
					{
						foreach (Mesh mesh in LacesPieces)
							e.Display.DrawMeshShaded(mesh, m_laceMaterial);
					}

					// draw lace objects
					if (LacesObjects != null)
					{
						foreach (GeometryBase geom in LacesObjects)
						{
							// Lace objects of any other geometry type are not drawn.
							if (geom is Mesh)
								e.Display.DrawMeshShaded(geom as Mesh, m_laceMaterial);
							else if (geom is Brep)
								e.Display.DrawBrepShaded(geom as Brep, m_laceMaterial);
						}
					}
				}
				else
				{
					// draw display eyelets first
					foreach (LacesConstraint lc in m_laceCreationdata.CornerConstraints)
					{
						// During corner picking the conduit reads the list the point getter is
						// filling, so each new corner appears at the next redraw.
						LacesEyelet eyelet = lc as LacesEyelet;
						if (eyelet != null)
						{
							Curve curve = eyelet.Curve3d;
							if (curve != null)
								e.Display.DrawCurve(curve, lineColor);
						}
					}
				}
			}
		}

		/// <summary>
		/// Projects testPoint onto the nearest of the given objects' meshes, surfaces or breps,
		/// returning that point, its normal, the geometry and its object id. A candidate replaces
		/// the best only when strictly closer, so on equal distances the earlier object wins.
		/// Returns false when geoms is null or no projection succeeded; the outputs then stay
		/// Unset, null and Guid.Empty.
		/// </summary>
		internal static bool GetClosestPoint(List<RhinoObject> geoms, Point3d testPoint, out Point3d pointOnSurf, out Vector3d normal, out GeometryBase surfGeometry, out Guid surfObjectId)
		{
			pointOnSurf = Point3d.Unset;
			normal = Vector3d.Unset;
			surfGeometry = null;
			surfObjectId = Guid.Empty;
			if (geoms == null)
				return false;

			// closest point
			double closestDist = double.PositiveInfinity;
			for (int iGeom = 0; iGeom < geoms.Count; iGeom++)
			{
				var geom = geoms[iGeom].Geometry;
				if (geom is Mesh)
				{
					// closest point computation in mesh
					Mesh mesh = (geom as Mesh);
					Point3d closestPt;
					Vector3d closestVec;
					// Mesh and brep searches pass a maximum distance of 100, so geometry farther
					// than that from testPoint is not considered.
					if (mesh.ClosestPoint(testPoint, out closestPt, out closestVec, 100) != -1)
					{
						var thisDist = closestPt.DistanceTo(testPoint);
						if (thisDist < closestDist)
						{
							closestDist = thisDist;
							pointOnSurf = closestPt;
							normal = closestVec;
							surfGeometry = geom;
							surfObjectId = geoms[iGeom].Id;
						}
					}
				}
				else if (geom is Surface)
				{
					// closest point computation in surface
					var surface = (geom as Surface);

					double closestU;
					double closestV;
					if (surface.ClosestPoint(testPoint, out closestU, out closestV))
					{
						// Surface.ClosestPoint only yields parameters, so the point and normal are
						// evaluated from them.
						var closestPt = surface.PointAt(closestU, closestV);
						var thisDist = closestPt.DistanceTo(testPoint);
						if (thisDist < closestDist)
						{
							closestDist = thisDist;
							pointOnSurf = closestPt;
							normal = surface.NormalAt(closestU, closestV);
							surfGeometry = geom;
							surfObjectId = geoms[iGeom].Id;
						}
					}
				}
				else if (geom is Brep)
				{
					// closest point computation in brep
					var brep = (geom as Brep);
					Point3d closestPt;
					ComponentIndex ci;
					double u, v;
					Vector3d normalSrf;
					if (brep.ClosestPoint(testPoint, out closestPt, out ci, out u, out v, 100, out normalSrf))
					{
						var thisDist = closestPt.DistanceTo(testPoint);
						if (thisDist < closestDist)
						{
							closestDist = thisDist;
							pointOnSurf = closestPt;
							normal = normalSrf;
							surfGeometry = geom;
							surfObjectId = geoms[iGeom].Id;
						}
					}
				}
			}
			// Normal is assigned only when a candidate was accepted, so it doubles as the found
			// flag.
			return normal != Vector3d.Unset;
		}

		#endregion


		#region GetData

		/// <summary>
		/// Point getter used in both phases. Built with a null command it only collects picks;
		/// built with the command it also hit-tests the four corners on mouse move and reports
		/// drags back through UpdateCornerPoint.
		/// </summary>
		private class LaceGetConstrainedPoint : GetPoint
		{
			private LacesSchemaCreationData m_data = null;
			private LacesOnSchemaCmd m_cmd = null;

			internal List<RhinoObject> GeomObjects { get; set; }

			private EEditStatus m_editStatus;
			/// <summary>
			/// Index of the corner under the cursor or being dragged, or -1 when none.
			/// </summary>
			private int m_indexEditCorner = -1;

			internal LaceGetConstrainedPoint(LacesSchemaCreationData data, LacesOnSchemaCmd cmd )
			{
				m_data = data;
				m_cmd = cmd;
				// A null command puts the getter in None, which turns off corner highlighting and
				// dragging.
				m_editStatus = cmd != null ?  EEditStatus.Idle : EEditStatus.None;
			}

			protected override void OnDynamicDraw(GetPointDrawEventArgs e)
			{
				if (m_data == null)
					return;

				// Corner markers are drawn only once all four corners exist and editing is
				// enabled; the hovered or dragged corner gets a 6-pixel dot, the others 3.
				if (m_data.CornerConstraints.Count == 4 && m_editStatus != EEditStatus.None)
				{
					for (int i = 0; i < m_data.CornerConstraints.Count; i++)
					{
						var lc = m_data.CornerConstraints[i];
						if (i == m_indexEditCorner)
							e.Display.DrawPoint(lc.GetLocation(), PointStyle.RoundSimple, Color.Black, Color.White, 6, 1, 0, 0, true, true);
						else
							e.Display.DrawPoint(lc.GetLocation(), PointStyle.RoundSimple, Color.Black, Color.White, 3, 1, 0, 0, true, true);

					}
				}
			}

			protected override void OnMouseDown(GetPointMouseEventArgs e)
			{
				// A press starts a drag only when the cursor was over a corner at the last Idle
				// mouse move.
				if (m_data.CornerConstraints.Count == 4 && m_editStatus == EEditStatus.Idle && m_indexEditCorner != -1)
					m_editStatus = EEditStatus.Dragging;			
			}

			protected override void OnMouseMove(GetPointMouseEventArgs e)
			{
				if(m_data.CornerConstraints.Count == 4)
				{
					if(m_editStatus == EEditStatus.Idle)
					{
						// Hit-testing restarts from no corner on each move, so leaving a corner
						// clears the highlight.
						m_indexEditCorner = -1;

						Line lineAtMousePt;
						if (!e.Viewport.GetFrustumLine(e.WindowPoint.X, e.WindowPoint.Y, out lineAtMousePt))
							lineAtMousePt = Line.Unset;

						for (int i = 0; i < m_data.CornerConstraints.Count; i++)
						{
							var lc = m_data.CornerConstraints[i];
							int pixRadius = 5;
							double worldScal;
							// GetWorldToScreenScale gives pixels per world unit at the corner, so
							// 5 / worldScal turns the 5-pixel pick radius into world units; at 10
							// pixels per unit a corner is hit when the view ray passes within 0.5
							// units. The first qualifying corner in list order is taken.
							if (e.Viewport.GetWorldToScreenScale(lc.GetLocation(), out worldScal) && lineAtMousePt.DistanceTo(lc.GetLocation(), false) < pixRadius / worldScal)
							{
								m_indexEditCorner = i;
								break;
							}
						}
					}
					else if(m_editStatus == EEditStatus.Dragging && m_indexEditCorner != -1 && m_cmd != null)
					{
						// Each mouse move during a drag rebuilds the whole schema through the
						// command using the constrained cursor point.
						m_cmd.UpdateCornerPoint(m_indexEditCorner, e.Point);
					}
				}
			}
	
			/// <summary>
			/// Called when the getter returns a point, that is on mouse release, to go back from
			/// Dragging to Idle and drop the selected corner.
			/// </summary>
			internal void EndDrag()
			{
				if (m_editStatus == EEditStatus.Dragging )
				{
					m_editStatus = EEditStatus.Idle;

					m_indexEditCorner = -1;
				}					
			}
		}

		#endregion GetData

		/// <summary>
		/// Set by the constructor to the most recently constructed command, giving other code
		/// access to its property setters.
		/// </summary>
		public static LacesOnSchemaCmd Instance
		{
			get;
			private set;
		}

		public LacesOnSchemaCmd()
		{
			Instance = this;
		}

		///<summary>The command name as it appears on the Rhino command line.</summary>
		public override string EnglishName => "B_LacesOnSchema";

		#region Properties

		/// <summary>
		/// Write-only properties: each stores its value in the schema data and recomputes the
		/// preview, and does nothing if no schema data exists yet.
		/// </summary>
		public string Pattern
		{
			set
			{
				if (m_lacesOnSchemaData != null)
				{
					m_lacesOnSchemaData.PatternName = value;
					UpdateLacesSchema();
				}
			}
		}

		public int NumSubdvisions
		{
			set
			{
				if (m_lacesOnSchemaData != null)
				{
					m_lacesOnSchemaData.NumSubdivisions = value;
					UpdateLacesSchema();
				}
			}
		}

		public bool EyeletsRingsEnabled
		{
			set
			{
				if (m_lacesOnSchemaData != null)
				{
					m_lacesOnSchemaData.EyeletsRings = value;
					UpdateLacesSchema();
				}
			}
		}

		public double EyeletsRadius
		{
			set
			{
				if (m_lacesOnSchemaData != null)
				{
					m_lacesOnSchemaData.EyeletsRadius = value;
					UpdateLacesSchema();
				}
			}
		}

		/// <summary>
		/// Replaces the schema data object without recomputing; the next run keeps it and only
		/// clears its corners.
		/// </summary>
		public LacesSchemaCreationData SchemaCreationData
		{
			set { m_lacesOnSchemaData = value; }
		}

		#endregion Properties

		/// <summary>
		/// Output name supplied to the base command class.
		/// </summary>
		protected override string OutputName => "lace_piece";

		#region On constrained meshes

		// just to select initial items
		private List<RhinoObject> SelectGeometries( RhinoDoc doc)
		{
			ObjRef[] objRefs;
			using (GetObject go = new GetObject())
			{
				go.SetCommandPrompt(I18n.Tr("Select surfaces, polysurfaces, or meshes to place the contraints upon"));
				// Sub-object selection is off, so whole objects are returned and their full
				// geometry is used for projection.
				go.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter | ObjectType.Mesh;
				go.GroupSelect = true;
				go.SubObjectSelect = false;
				// Keeping preselected objects and not deselecting them lets a selection made
				// before the command be used as is.
				go.EnableClearObjectsOnEntry(false);
				go.EnableUnselectObjectsOnExit(false);
				go.DeselectAllBeforePostSelect = false;

				// At least one object with no upper limit; any result other than objects, cancel
				// included, yields null.
				GetResult res = go.GetMultiple(1, 0);
				if (res != GetResult.Object)
					return null;

				objRefs = go.Objects();
			}
			// The selection is dropped once read so the objects do not stay highlighted during
			// corner picking.
			doc.Objects.UnselectAll();
			doc.Views.Redraw();

			List<RhinoObject> objects = new List<RhinoObject>();
			for (int i = 0; i < objRefs.Length; i++)
				objects.Add(objRefs[i].Object());

			return objects;
		}

		// merge the selected geometries into one mesh to constrain the points on
		private Mesh BuildConstrainedMeshes(RhinoDoc doc, List<RhinoObject> geoms)
		{
			// Meshes are appended as they are, surfaces and breps are meshed first (breps with the
			// document's current meshing settings); other types and failed meshings are skipped,
			// so the result may be empty.
			Mesh constrainedMesh = new Mesh();
			foreach (RhinoObject obj in geoms)
			{
				GeometryBase geom = obj.Geometry;
				if (geom is Mesh)
				{
					constrainedMesh.Append(geom as Mesh);
				}
				else if (geom is Surface)
				{
					Mesh surfaceMesh = Mesh.CreateFromSurface(geom as Surface);
					if (surfaceMesh != null)
						constrainedMesh.Append(surfaceMesh);
				}
				else if (geom is Brep)
				{
					Mesh[] brepMeshes = Mesh.CreateFromBrep(geom as Brep, MeshingParameters.DocumentCurrentSetting(doc));
					if (brepMeshes != null)
						constrainedMesh.Append(brepMeshes);
				}
			}
			return constrainedMesh;
		}

		/// <summary>
		/// Adds the current preview to the document: each eyelet curve becomes a curve object whose
		/// id is stored on its constraint before registration with the laces container, then lace
		/// pieces and rings are added with the output attributes. Nothing happens unless a complete
		/// schema has been previewed.
		/// </summary>
		internal void BakeCurrent(RhinoDoc doc)
		{
			if (m_lacesOnSchemaData == null || m_preview == null || m_preview.Eyelets == null)
				return;


			int numBaked = 0;

			// bake boundaries
			foreach (LacesConstraint lc in m_preview.Eyelets)
			{
				var crv = (lc as LacesEyelet);
				if (crv != null)
				{
					Curve iCrv = crv.Curve3d;
					var id = m_doc.Objects.AddCurve(iCrv);
					// A constraint is registered only when its curve was actually added, so its
					// ObjectId refers to a document object.
					if (id != Guid.Empty)
					{
						lc.ObjectId = id;
						// update schema eyelet
						m_lacesObjects.AddConstraint(lc);
						numBaked++;
					}
				}
			}

			ObjectAttributes atts = CreateOutputAttributes(doc);
			if (m_preview.LacesPieces != null)
			{
				foreach (Mesh mesh in m_preview.LacesPieces)
				{
					var idmesh = m_doc.Objects.Add(mesh, atts);
					// Lace piece meshes also get a subdivision modifier; ring objects do not.
					AddSubdiveModifier(m_doc, idmesh);
				}
			}

			if(m_preview.LacesObjects != null)
			{
				foreach(GeometryBase geom in m_preview.LacesObjects )
				{
					var idobj = m_doc.Objects.Add(geom, atts);
				}
			}

			m_doc.Views.Redraw();
		}

		#endregion


		/// <summary>
		/// Builds a fixed sample schema directly in the document from hard-coded sizes: an outline
		/// and two side strips as planar breps, four corner eyelets, subdivided eyelets with two
		/// circles each, outlines joining consecutive eyelets in pattern order, and two end pieces
		/// with rails.
		/// </summary>
		private void BuildRepresentation()
		{
			double rw = 5.2;// largeur schema chaussure
			double rue = 1.6;// largeur rue
			double rue2 = 1.5;// ecartement rue
			double rh = 8;//height
			double r = 0.375;//rayon eyelet boundary extérieur
			double r2 = r * 1.25;// ecartemenet entre rayon eyelet Z 
			double w = 0.2;
			double wH = w / 2;

			// Width left between the two side strips: 5.2 - 2 * 1.6 = 2.0 with the values above.
			double ws = rw - 2 * rue;



			// First we need a version of the bounding curve without the notches.
			Point3d[] ptsBoundingWithNotch = new Point3d[] {
			new Point3d(-(rw /2), 0,0),
			new Point3d(rw / 2, 0, 0),
			new Point3d(rw / 2, rh ,0),
			new Point3d(-(rw /2), rh , 0),
			new Point3d(-(rw /2), 0, 0),
			};

			// Then two curves containig the notches. 
			Point3d[] ptsBoundingNotchLeft = new Point3d[] {
			new Point3d(-(rw /2), 0,0),
			new Point3d(-(rw /2)+ rue, 0, 0),
			new Point3d(-(rw /2)+ rue, rh ,0),
			new Point3d(-(rw /2), rh , 0),
			new Point3d(-(rw /2), 0, 0),

			};

			Point3d[] ptsBoundingNotchRight = new Point3d[] {
			new Point3d( rw / 2, 0,0),
			new Point3d(rw /2 - rue, 0, 0),
			new Point3d(rw /2 - rue, rh , 0),
			new Point3d(rw / 2, rh , 0),
			new Point3d( rw / 2, 0, 0),

			};

			// Corner eyelet centers at x = ±1.5, inset r2 = 0.46875 from bottom and top, listed
			// clockwise starting at the top right.
			Point3d[] ptsDisplayRails = new Point3d[] {
			new Point3d( rue2, rh - r2, 0),
			new Point3d( rue2, r2, 0),
			new Point3d( -rue2, r2, 0),
			new Point3d( -rue2, rh - r2, 0),
			};

			double tol = 0.001;

			// Create notches left and right
			Brep[] notchLeft = Brep.CreatePlanarBreps(new PolylineCurve(ptsBoundingNotchLeft), tol);
			Brep[] notchRight = Brep.CreatePlanarBreps(new PolylineCurve(ptsBoundingNotchRight), tol);

			// Add them to document
			var idNotchLeft = m_doc.Objects.AddBrep(notchLeft[0]);
			var idNotchRight = m_doc.Objects.AddBrep(notchRight[0]);

			Brep[] boundingWithNotch = Brep.CreatePlanarBreps(new PolylineCurve(ptsBoundingWithNotch), tol);
			var idBoundingWithNotch = m_doc.Objects.AddBrep(boundingWithNotch[0]);


			List<LacesConstraint> cornerConstraints = new List<LacesConstraint>();
			foreach (Point3d pt in ptsDisplayRails)
			{

				// Corner eyelets lie on the outline brep with world Z as their normal.
				LacesEyelet constr = LacesEyelet.CreateFromCircle(idBoundingWithNotch, boundingWithNotch[0], pt, Vector3d.ZAxis, r);
				cornerConstraints.Add(constr);
			}

			List<RhinoObject> geoms = new List<RhinoObject>();
			geoms.Add(m_doc.Objects.Find(idBoundingWithNotch));
			// Subdivision projects onto the outline brep only, since geoms is passed explicitly
			// instead of the selection.
			var schemaEyelets = CreateSchemaEyelets(cornerConstraints, geoms);

			foreach (LacesConstraint constrainedPt in schemaEyelets)
			{
				// Each eyelet gets an outer circle of radius r and an inner one of r - w, here
				// 0.375 and 0.175.
				var ptCircle = new Circle(constrainedPt.GetLocation(), r);
				m_doc.Objects.AddCircle(ptCircle);

				var ptCircle2 = new Circle(constrainedPt.GetLocation(), r - w);
				m_doc.Objects.AddCircle(ptCircle2);
			}

			var patterns = LacesSchemaDefaultPatterns.CreateDefaultPatterns();
			var pattern = patterns[m_lacesOnSchemaData.PatternName];
			var schema = pattern.GetConstraintsSequence(schemaEyelets);

			// build a constrait gripper with overlap
			for (int i = 0; i < schema.Count - 1; i++)
			{
				// For each consecutive pair of eyelets in pattern order an outline of width w is
				// built: two lines offset wH = 0.1 on either side of the segment, closed by arcs
				// that start tangent to the segment and so bulge past each eyelet center.
				var pt1 = schema[i].Item1.GetLocation();
				var pt2 = schema[i + 1].Item1.GetLocation();
				Vector3d vec = pt2 - pt1;
				// The plane's x axis runs from pt1 to pt2 and its y axis is perpendicular in the
				// XY plane, so PointAt(s, t) measures s along the segment and t across it.
				Plane pl = new Plane(pt1, vec, Vector3d.CrossProduct(Vector3d.ZAxis, vec));
				Point3d[] pts = new Point3d[4] {
					pl.PointAt(0,wH),
					pl.PointAt(vec.Length,wH),
					pl.PointAt(vec.Length,-wH),
					pl.PointAt(0,-wH) };

				Curve[] crvs = new Curve[4] {
					new LineCurve(pts[0],pts[1]),
					new ArcCurve(new Arc(pts[1],vec,pts[2])),
					new LineCurve(pts[2],pts[3]),
					new ArcCurve(new Arc(pts[3],-vec,pts[0]))
				};

				var pc = new PolyCurve();
				foreach (Curve crv in crvs)
					pc.Append(crv);
				m_doc.Objects.AddCurve(pc);
			}

			{
				// The end pieces are built on the segment from the first to the last eyelet of the
				// sequence.
				Tuple<LacesConstraint, LacesConstraint.EPosition> firstSchemaPt = schema[0];
				Tuple<LacesConstraint, LacesConstraint.EPosition> lastSchemaPt = schema[schema.Count - 1];
				// build first end
				var pt1 = firstSchemaPt.Item1.GetLocation();
				var pt2 = lastSchemaPt.Item1.GetLocation();
				Vector3d vec = pt2 - pt1;
				Plane pl = new Plane(pt1, vec, Vector3d.CrossProduct(Vector3d.ZAxis, vec));
				// wEyels = 2.0 / 6 ≈ 0.333 is the rail length; wRue = 0.1 / 3 ≈ 0.033 is both how
				// much the tab narrows per side and how far it protrudes.
				var wEyels = ws / 6;
				var wRue = wH / 3;
				var wRueL = wRue;
				var rtRueL = 1.0 / 3.0;
				var rtRueR = 1.0 - rtRueL;
				// Left piece: full width from the first eyelet to one third of the segment, then a
				// tab narrowed by wRue per side and protruding wRueL, closed by an arc behind the
				// start point.
				Point3d[] ptsLeft = new Point3d[6] {
					pl.PointAt(0,wH),
					pl.PointAt(rtRueL*vec.Length,wH),
					pl.PointAt(rtRueL*vec.Length+wRueL,wH-wRue),
					pl.PointAt(rtRueL*vec.Length+wRueL,-wH+wRue),
					pl.PointAt(rtRueL*vec.Length,-wH),
					pl.PointAt(0,-wH),
				};
				Curve[] crvsLeft = new Curve[6] {
					new LineCurve(ptsLeft[0],ptsLeft[1]),
					new LineCurve(ptsLeft[1],ptsLeft[2]),
					new LineCurve(ptsLeft[2],ptsLeft[3]),
					new LineCurve(ptsLeft[3],ptsLeft[4]),
					new LineCurve(ptsLeft[4],ptsLeft[5]),
					new ArcCurve(new Arc(ptsLeft[5],-vec,ptsLeft[0]))
				};
				var pcLeft = new PolyCurve();
				foreach (Curve crv in crvsLeft)
					pcLeft.Append(crv);

				// Right piece mirrors the left, running from the last eyelet back to two thirds of
				// the segment with its tab facing the left piece.
				Point3d[] ptsRight = new Point3d[6] {
					pl.PointAt(vec.Length,wH),
					pl.PointAt(rtRueR*vec.Length,wH),
					pl.PointAt(rtRueR*vec.Length-wRueL,wH-wRue),
					pl.PointAt(rtRueR*vec.Length-wRueL,-wH+wRue),
					pl.PointAt(rtRueR*vec.Length,-wH),
					pl.PointAt(vec.Length,-wH),
				};

				Curve[] crvsRight = new Curve[6] {
					new LineCurve(ptsRight[0],ptsRight[1]),
					new LineCurve(ptsRight[1],ptsRight[2]),
					new LineCurve(ptsRight[2],ptsRight[3]),
					new LineCurve(ptsRight[3],ptsRight[4]),
					new LineCurve(ptsRight[4],ptsRight[5]),
					new ArcCurve(new Arc(ptsRight[5],vec,ptsRight[0]))
				};
				var pcRight = new PolyCurve();
				foreach (Curve crv in crvsRight)
					pcRight.Append(crv);


				//Build rails
				{
					// Rails are rectangles extending wEyels from each tab's outer edge along world
					// X, not along the segment: +X for the left rail, -X for the right.
					Point3d[] ptsRailsLeft = new Point3d[5] {
						ptsLeft[2],
						ptsLeft[2]+wEyels*Vector3d.XAxis,
						ptsLeft[3]+wEyels*Vector3d.XAxis,
						ptsLeft[3],
						ptsLeft[2]
						};

					Point3d[] ptsRailsRight = new Point3d[5] {
						ptsRight[2],
						ptsRight[2]-wEyels*Vector3d.XAxis,
						ptsRight[3]-wEyels*Vector3d.XAxis,
						ptsRight[3],
						ptsRight[2]
						};

					m_doc.Objects.AddCurve(pcLeft);
					m_doc.Objects.AddCurve(new PolylineCurve(ptsRailsLeft));
					m_doc.Objects.AddCurve(pcRight);
					m_doc.Objects.AddCurve(new PolylineCurve(ptsRailsRight));
				}
			}

		}

		// select the four constraints
		// index needed for dragging
		private Result GetCorners(RhinoDoc doc, LacesOnSchemaConduit preview)
		{
			// grab first point gripper
			using (LaceGetConstrainedPoint getPoint = new LaceGetConstrainedPoint(m_lacesOnSchemaData, null))
			{
				// Corners are picked with a getter that has no command reference, so picks are
				// only collected, never dragged. Subdivisions and eyelet radius can be changed as
				// options while picking, and both are saved to settings.
				var stropts = new OptionInteger(m_lacesOnSchemaData.NumSubdivisions);
				int NumSubdRepOption = getPoint.AddOptionInteger(I18n.Tr("Subdivisions"), ref stropts);

				var radiusOpts = new OptionDouble(m_lacesOnSchemaData.EyeletsRadius);
				int RadiusOption = getPoint.AddOptionDouble(I18n.Tr("EyeletsRadius"), ref radiusOpts);

				getPoint.GeomObjects = m_geoms;
				getPoint.AcceptUndo(true);
				// Enter ends picking and returns Success even with fewer than four corners;
				// CreateSchemaEyelets then returns null and UpdateLacesSchema leaves the preview
				// without a schema.
				getPoint.AcceptNothing(true);

				SetCommandPrompt(getPoint, m_lacesOnSchemaData.CornerConstraints.Count );

				// Picks snap to the merged mesh and are re-projected onto the original geometry
				// below for the exact point and normal.
				getPoint.Constrain(m_constrainedMeshes, false);
				Guid idEyelet = Guid.Empty;
				GeometryBase baseEyelet = null;

				GetResult res = getPoint.Get();
				while (res != GetResult.Nothing)
				{
					if (res == GetResult.Option)
					{
						if (getPoint.OptionIndex() == NumSubdRepOption)
						{
							m_lacesOnSchemaData.NumSubdivisions = stropts.CurrentValue;
							Settings.SetInteger(NumSubdivisionsKey, m_lacesOnSchemaData.NumSubdivisions);
						}
						else if (getPoint.OptionIndex() == RadiusOption)
						{
							m_lacesOnSchemaData.EyeletsRadius = radiusOpts.CurrentValue;
							Settings.SetDouble(EyeletsRadiusKey, m_lacesOnSchemaData.EyeletsRadius);
							// update corners
							UpdateCorners();
						}
					}

					if (res == GetResult.Cancel)
					{
						// Cancel disables the preview before leaving, and SafeRun returns Cancel
						// without baking.
						preview.Dispose();
						return Result.Cancel;
					}

					// undo constraints
					if (res == GetResult.Undo)
					{
						// Undo removes the most recent corner and does nothing when none are left.
						var nbConstrs = m_lacesOnSchemaData.CornerConstraints.Count;
						if (nbConstrs > 0)
							m_lacesOnSchemaData.CornerConstraints.RemoveAt(nbConstrs - 1);
					}

					// add original surface
					if (res == GetResult.Point)
					{
						Point3d testPt = getPoint.Point();
						Point3d pointOnSurf;
						Vector3d normalOnSurf = Vector3d.ZAxis;
						{
							GetClosestPoint(m_geoms, testPt, out pointOnSurf, out normalOnSurf, out baseEyelet, out idEyelet);
						}

						double radius = m_lacesOnSchemaData.EyeletsRadius;
						var eyelet = LacesEyelet.CreateFromCircle(idEyelet, baseEyelet, pointOnSurf, normalOnSurf, radius);

						// When CreateFromCircle returns null the pick is ignored and the prompt
						// stays on the same corner number.
						if (eyelet != null)
						{
							// Each corner takes its thickness from the laces container.
							eyelet.Thickness = m_lacesObjects.Thickness;
							m_lacesOnSchemaData.CornerConstraints.Add(eyelet);
							doc.Views.Redraw();

							SetCommandPrompt(getPoint, m_lacesOnSchemaData.CornerConstraints.Count);

							// Reaching four corners leaves the loop at once, so a fifth pick is
							// never taken.
							if (m_lacesOnSchemaData.CornerConstraints.Count == 4)
								break;
						}
					}

					res = getPoint.Get();
				}
			}

			return Result.Success;
		}

		/// <summary>
		/// Applies a changed eyelet radius to corners already picked by replacing each circular 2D
		/// profile with an origin-centered circle of the new radius. Other profile types are kept;
		/// subdivided eyelets get the new radius when the schema is next rebuilt.
		/// </summary>
		private void UpdateCorners()
		{
			for (int i = 0; i < m_lacesOnSchemaData.CornerConstraints.Count; i++)
			{
				LacesEyelet eyelet = m_lacesOnSchemaData.CornerConstraints[i] as LacesEyelet;
				if (eyelet != null && eyelet.Curve2d is ArcCurve)
				{
					eyelet.Curve2d = new ArcCurve(new Circle(m_lacesOnSchemaData.EyeletsRadius));
				}
			}

		}

		/// <summary>
		/// Turns exactly four corners into the full ordered eyelet list; any other count yields
		/// null. The corners are reversed, so picks c0..c3 become c3, c2, c1, c0, and
		/// NumSubdivisions eyelets are inserted evenly between c3-c2 and between c1-c0. With 4
		/// subdivisions the fractions are 0.2, 0.4, 0.6 and 0.8, giving 4 + 2 * 4 = 12 eyelets.
		/// </summary>
		private List<LacesConstraint> CreateSchemaEyelets(List<LacesConstraint> cornerConstraints, List<RhinoObject> geoms = null)
		{
			// retrieve the 4 constraints and subdivide the points
			List<LacesConstraint> subdConstraints = new List<LacesConstraint>(cornerConstraints);
			// Reversing a copy leaves the caller's list order unchanged, though Index is
			// reassigned below on the shared constraint objects.
			subdConstraints.Reverse();
			if (geoms == null)
				geoms = m_geoms;

			GeometryBase baseEyelet = null;
			Guid idEyelet = Guid.Empty;
			if (subdConstraints.Count == 4)
			{
				List<Point3d> corners = new List<Point3d>();
				foreach (LacesConstraint constraint in subdConstraints)
					corners.Add(constraint.GetLocation());

				for (int i = 0; i < 2; i++)
				{
					int offset = i * 2;
					Point3d p0 = corners[offset + 0];
					Point3d p1 = corners[offset + 1];

					for (int iSub = 0; iSub < m_lacesOnSchemaData.NumSubdivisions; iSub++)
					{
						double rt = (double)(iSub + 1) / (double)(m_lacesOnSchemaData.NumSubdivisions + 1);
						Point3d testPt = p0 + rt * (p1 - p0);

						{
							Point3d pointOnSurf;
							Vector3d normalOnSurf = Vector3d.ZAxis;
							// Interpolated points lie on straight lines between corners, so each
							// is projected onto the geometry for its surface point and normal.
							GetClosestPoint(geoms, testPt, out pointOnSurf, out normalOnSurf, out baseEyelet, out idEyelet);

							double radius = m_lacesOnSchemaData.EyeletsRadius;

							var eyelet = LacesEyelet.CreateFromCircle(idEyelet, baseEyelet, pointOnSurf, normalOnSurf, radius);

							// An eyelet that cannot be created is skipped, so the count can fall
							// below 4 + 2N.
							if (eyelet != null)
								subdConstraints.Add(eyelet);
						}
					}
				}
				// sort constraints along the polyline through the corners
				var plc = new PolylineCurve(corners);

				// Sorting by parameter on the polyline c3, c2, c1, c0 orders eyelets along that
				// path: 0 to 1 covers the first side, 1 to 2 the crossing, 2 to 3 the second side.
				// Pairs whose projection fails compare as equal.
				subdConstraints.Sort(((a, b) =>
				{
					double ta;
					double tb;
					if (plc.ClosestPoint(a.GetLocation(), out ta) && plc.ClosestPoint(b.GetLocation(), out tb))
						return ta.CompareTo(tb);
					return 0;
				}));

				// Index records the final position of each eyelet, corners included.
				for (int i = 0; i < subdConstraints.Count; i++)
					subdConstraints[i].Index = i;
			}
			else
			{
				return null;
			}

			return subdConstraints;
		}

		/// <summary>
		/// Runs dialog, selection, corner picking, schema preview and an edit loop in that order.
		/// In the edit loop Enter bakes and Escape leaves without baking; both paths then disable
		/// the preview and clear the panel's running command.
		/// </summary>
		protected override Result SafeRun(RhinoDoc doc, RunMode mode)
		{
			m_doc = doc;

			// inits dialog
			LaceCreationData lcd = new LaceCreationData();
			// Dialog defaults come from settings and confirmed values are written back, so the
			// next run starts from the last choices.
			lcd.Width = Settings.GetDouble("lace-create-dimension", 2.0);
			lcd.Thickness = Settings.GetDouble("lace-create-thickness", 1.0);
			lcd.TypeProfile = (LaceCreationData.ETypeProfile)Settings.GetInteger("lace-create-typeprofile", (int)LaceCreationData.ETypeProfile.Round);
			lcd.ExtremitiesIndex = Settings.GetInteger("lace-create-buildextremities", 0);
			lcd.PiecesInContraints = Settings.GetBool("lace-create-inconstraints", true);
			lcd.ConvertToSubD = Settings.GetBool("lace-create-convertsubd", false);

			// dialog with laces parameters
			LacesCreateDialog dlg = new LacesCreateDialog(lcd);
			dlg.ShowSemiModal(doc, RhinoEtoApp.MainWindow);
			if (dlg.DialogResult == false)
				return Result.Cancel;

			Settings.SetDouble("lace-create-dimension", lcd.Width);
			Settings.SetDouble("lace-create-thickness", lcd.Thickness);
			Settings.SetInteger("lace-create-typeprofile", (int)lcd.TypeProfile);
			Settings.SetInteger("lace-create-buildextremities", lcd.ExtremitiesIndex);
			Settings.SetBool("lace-create-inconstraints", lcd.PiecesInContraints);
			Settings.SetBool("lace-create-convertsubd", lcd.ConvertToSubD);

			// user profile
			if (lcd.TypeProfile == LaceCreationData.ETypeProfile.User)
			{
				// A user profile type requires a planar closed curve chosen now; without one the
				// command fails before any selection.
				var plProfile = LacesUtils.GetUserProfile(doc);
				if (plProfile == null)
				{
					RhinoApp.WriteLine(I18n.Tr("Invalid user profile. Select a plane closed curve"));
					return Result.Failure;
				}

				lcd.UserProfile = plProfile;
			}

			// init model from commands
			if (m_lacesOnSchemaData == null)
				m_lacesOnSchemaData = new LacesSchemaCreationData();
			m_lacesOnSchemaData.CreationData = lcd;

			// Cancelling selection ends the command before the panel or preview is set up.
			m_geoms = SelectGeometries(doc);
			if (m_geoms == null)
				return Result.Cancel;

			m_constrainedMeshes = BuildConstrainedMeshes(doc, m_geoms);
			// An invalid merged mesh is only reported; the command continues using it as the pick
			// constraint.
			if (m_constrainedMeshes == null || !m_constrainedMeshes.IsValid)
				RhinoApp.WriteLine(I18n.Tr("Invalid surfaces"));

			// Registers this command as the running one in the schema panel; it is cleared again
			// after the edit loop.
			UX.LacesSchemaPanel.SetRunningCommand(doc, this);

			// Baked eyelets go to the document's current laces container, created when there is
			// none.
			LacesManager lm = LacesManager.AcquireFromDoc(doc);
			// Is there a laces object
			m_lacesObjects = lm.Current;

			// if none, create one
			if (m_lacesObjects == null)
				m_lacesObjects = lm.CreateLacesObjects(true);

			// NEW SCHEMA
			if (m_lacesOnSchemaData == null)
			{
				m_lacesOnSchemaData = new LacesSchemaCreationData();
			}
			else
				m_lacesOnSchemaData.CornerConstraints.Clear();
			{
				m_lacesOnSchemaData.NumSubdivisions = Settings.GetInteger(NumSubdivisionsKey, 4);
			}

			// The conduit draws from the same schema data object, so corners picked in GetCorners
			// appear as they are added.
			m_preview = new LacesOnSchemaConduit(doc, m_lacesOnSchemaData);

			var rc = GetCorners(doc, m_preview);
			if (rc != Result.Success)
				return rc;

			// First full schema computation; it sets the conduit's Eyelets so the full preview
			// replaces the corner-only drawing.
			UpdateLacesSchema();

			// This getter holds a reference to the command, enabling corner hover and drag.
			using (LaceGetConstrainedPoint getPoint = new LaceGetConstrainedPoint(m_lacesOnSchemaData, this))
			{
				var stropts = new OptionInteger(m_lacesOnSchemaData.NumSubdivisions);
				int NumSubdRepOption = getPoint.AddOptionInteger(I18n.Tr("Subdivisions"), ref stropts);

				var radiusOpts = new OptionDouble(m_lacesOnSchemaData.EyeletsRadius);
				int RadiusOption = getPoint.AddOptionDouble(I18n.Tr("EyeletsRadius"), ref radiusOpts);

				getPoint.SetCommandPrompt(I18n.Tr("Please select and drag the corners to move"));
				getPoint.Constrain(m_constrainedMeshes, false);
				getPoint.AcceptNothing(true);

				// Starting from NoResult skips all handling on the first pass and goes straight to
				// Get.
				GetResult res = GetResult.NoResult;
				while (res != GetResult.Nothing)
				{
					// check the options
					if (res == GetResult.Option)
					{
						if (getPoint.OptionIndex() == NumSubdRepOption)
						{
							m_lacesOnSchemaData.NumSubdivisions = stropts.CurrentValue;
							Settings.SetInteger(NumSubdivisionsKey, m_lacesOnSchemaData.NumSubdivisions);
							UpdateLacesSchema();
						}
						else if (getPoint.OptionIndex() == RadiusOption)
						{
							m_lacesOnSchemaData.EyeletsRadius = radiusOpts.CurrentValue;
							Settings.SetDouble(EyeletsRadiusKey, m_lacesOnSchemaData.EyeletsRadius);
							// The new radius is applied to the corners first so the recomputed
							// schema uses it for every eyelet.
							UpdateCorners();
							UpdateLacesSchema();
						}
					}

					// cancel: exit without baking
					if (res == GetResult.Cancel)
						break;

					// need to end the dragging
					if (res == GetResult.Point)
						getPoint.EndDrag();

					// Get(true) returns on mouse-up, so a point result marks the end of a drag,
					// handled by EndDrag on the next pass.
					res = getPoint.Get(true);
				}

				// enter: bake and exit
				if (res == GetResult.Nothing)
					BakeCurrent(doc);
			}

			// Reached after Enter or Escape in the edit loop: the preview stops drawing and the
			// document reference is released.
			m_preview.Dispose();
			m_doc = null;

			UX.LacesSchemaPanel.SetRunningCommand(doc, null);

			return Result.Success;
		}

		/// <summary>
		/// Projects a dragged cursor point onto the selected geometry, replaces corner idx with a
		/// new eyelet there and recomputes the schema. Returns false with the corner unchanged when
		/// no projection succeeds, otherwise the result of the schema update.
		/// </summary>
		internal bool UpdateCornerPoint(int idx, Point3d cornerLocation)
		{
			if (GetClosestPoint(m_geoms, cornerLocation, out Point3d pointOnSurf, out Vector3d normalAtPointOnSurf, out GeometryBase referenceSurface, out Guid referenceSurfaceId))
			{
				var radius = m_lacesOnSchemaData.EyeletsRadius;
				{
					var eyelet = LacesEyelet.CreateFromCircle(referenceSurfaceId, referenceSurface, pointOnSurf, normalAtPointOnSurf, radius);

					m_lacesOnSchemaData.CornerConstraints[idx] = eyelet;
					return UpdateLacesSchema();
				}
			}
			return false;
		}

		/// <summary>
		/// Recomputes the preview from the current corners (eyelets, lace pieces, then rings) and
		/// assigns all three to the conduit before one redraw. Returns false without touching the
		/// preview when there is no conduit or the corners do not number four, so the last valid
		/// preview stays on screen.
		/// </summary>
		private bool UpdateLacesSchema() {
			if (m_preview != null)
			{
				// compute schema from corners including subdivision
				var eyelets = CreateSchemaEyelets(m_lacesOnSchemaData.CornerConstraints);
				// if invalid
				if (eyelets == null)
					return false;

				// create laces
				var lacesPieces = CreateLacesPieces(eyelets);

				// create objects
				var lacesObjects = CreateLacesObjects(eyelets);

				m_preview.Eyelets = eyelets;
				m_preview.LacesPieces = lacesPieces;
				m_preview.LacesObjects = lacesObjects;

				m_doc.Views.Redraw();

				return true;
			}

			return false;
		}

		/// <summary>
		/// Builds the lace meshes: the chosen pattern orders the eyelets into a sequence of
		/// constraints with positions, the builder makes rails along it and lace pieces from the
		/// dialog's width, laces thickness and profile, and optional end pieces are appended.
		/// </summary>
		private Mesh[] CreateLacesPieces(List<LacesConstraint> eyelets)
		{
			var patterns = LacesSchemaDefaultPatterns.CreateDefaultPatterns();
			var pattern = patterns[m_lacesOnSchemaData.PatternName];
			var schema = pattern.GetConstraintsSequence(eyelets);

			// The values chosen in the dialog.
			LaceCreationData cd = m_lacesOnSchemaData.CreationData;
			Lace lace1 = Lace.CreateFromData(m_lacesOnSchemaData.CreationData);
			LacesSchemaBuilder lceBuilder = new LacesSchemaBuilder(cd.Width, m_lacesOnSchemaData.CreationData.ThicknessLaces, lace1.IsProfileFoldable);
			// The extremity index chosen in the dialog is cast directly to the builder's end type.
			lceBuilder.LacesExtremityType = (LacesExtremity.EEndType)cd.ExtremitiesIndex;
			lceBuilder.CreateRails(schema, cd.Supports);

			bool forceRightPriority = pattern.ForceRightSidePriority;
			var pieces = new List<Mesh>(lceBuilder.CreateLacePieces(lace1, cd.PiecesInContraints, cd.JointPieces, forceRightPriority));

			// The chosen extremities (index 0 is None), at the lace ends that lie outside.
			if (cd.ExtremitiesIndex != 0 && lceBuilder.BuildExtremities(lace1))
			{
				// Either end may be null or fail to build; only mesh results are kept, other
				// extremity geometry is dropped.
				foreach (var extremity in new[] { lceBuilder.LacesExtr0, lceBuilder.LacesExtr1 })
				{
					if (extremity != null && extremity.BuildObjects3d())
						foreach (var geom in extremity.Objects3d)
							if (geom is Mesh mesh)
								pieces.Add(mesh);
				}
			}
			return pieces.ToArray();
		}

		/// <summary>
		/// Builds one torus ring per eyelet that reports a surface point, or returns null when
		/// there are no eyelets or rings are off. Tube radius is wRad = 0.2 * r and ring radius r *
		/// (1 + wRad / 2); for r = 0.5 the tube is 0.1 and the ring 0.5 * 1.05 = 0.525.
		/// </summary>
		private GeometryBase[] CreateLacesObjects(List<LacesConstraint> eyelets)
		{
			if (eyelets.Count == 0 || !m_lacesOnSchemaData.EyeletsRings)
				return null;

			List<GeometryBase> geoms = new List<GeometryBase>();
			foreach (var constraint in eyelets)
			{
				Point3d point;
				Vector3d normal;
				if (constraint.GetPointOnSurfaces(0, out point, out normal))
				{
					// The ring lies in the plane tangent to the surface at the eyelet point.
					Plane pl = new Plane(point, normal);
					double radiusOut = m_lacesOnSchemaData.EyeletsRadius;
					double wOnRWidth = 0.20;// 20% width
					double wRad = wOnRWidth * radiusOut;
					Torus torus = new Torus(pl, radiusOut * (1.0 + wRad / 2), wRad);
					var brep = torus.ToNurbsSurface().ToBrep();
					geoms.Add(brep);
				}
			}

			return geoms.ToArray();
		}

		/// <summary>
		/// The prompt shows the next corner's one-based number, so with two corners picked it asks
		/// for corner 3.
		/// </summary>
		private void SetCommandPrompt(GetPoint gp, int idxPoint )
		{
			var strPrompt = $"Please select the number {idxPoint + 1} corner out of 4";
			gp.SetCommandPrompt(I18n.Tr(strPrompt));
		}

		/// <summary>
		/// Attaches a subdivision modifier to a baked object, creating a modifier stack in the
		/// object's user data when it has none; an id not found in the document is ignored.
		/// </summary>
		private void AddSubdiveModifier(RhinoDoc doc, Guid id)
		{
			var ro = doc.Objects.Find(id);
			if (ro != null)
			{
				ModifierStack stack = ModifierStack.Get(ro);
				if (stack == null)
				{
					stack = new ModifierStack();
					ro.Attributes.UserData.Add(stack);
				}

				var subd = SubdivisionSurfaceMod.Create(ro.Id) as SubdivisionSurfaceMod;
				subd.SkipVertexAngle = true;
				stack.Modifiers.Add(subd);
			}
		}
	}
}
