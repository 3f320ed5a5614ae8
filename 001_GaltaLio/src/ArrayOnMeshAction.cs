/*
 * Builds an array of copies of a mesh along a curve and lays each copy onto a target surface or
 * mesh, merging all the copies into one output mesh. Initialize or the pick buttons fill m_curve
 * and m_target, and the panel controls change the count or spacing, the rotation and the
 * projection plane through Edit or PauseAndEdit. Apply reads these fields, divides the curve,
 * rotates the source mesh once about the projection plane and places a copy at each division
 * point. Read and Write keep the same fields under fixed dictionary keys.
 */
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using static GaltaLio.CommonUtils;

namespace GaltaLio
{
    public class ArrayOnMeshAction : AbstractAction
    {
        /// <summary>
        /// Passed to MeshUtils.MoveObjOnMeshPoint as its closest-point tolerance; the count stepper
        /// also uses it as its increment.
        /// </summary>
        const double ClosestPointTol = 0.1;

        /// <summary>
        /// Projection plane for Apply; replaced only by OnPlaneChoiceButtonClick or Read, and
        /// copied before Apply moves it under the object.
        /// </summary>
        Plane m_plane = Plane.WorldXY;
        CopyOnMeshUtils.PlaneChoice m_planeChoice;

        /// <summary>
        /// Holds either a copy count or a spacing length, depending on m_divideByCount; Apply
        /// rounds it only in count mode.
        /// </summary>
        double m_number = 10;
        bool m_divideByCount = true;
        double m_rotationAngle;
        ActionObject m_target;
        ActionObject m_curve;
        /// <summary>
        /// Set while OnPlaneChoiceButtonClick changes the plane toggles itself, so the
        /// CheckedChanged events those changes raise are ignored.
        /// </summary>
        bool m_inhibitEvents;

        ToggleButton m_cPlaneToggleBttn;
        ToggleButton m_worldPlaneToggleBttn;
        ToggleButton m_point3dPlaneToggleBttn;

        public override AbstractAction.Kind ActionKind => AbstractAction.Kind.ArrayOnMesh;

        public ArrayOnMeshAction()
        {
            Name = "Array on mesh";
        }

        public static AbstractAction Create()
        {
            return new ArrayOnMeshAction();
        }

        /// <summary>
        /// Adds the curve and target ids to the base accessory set when they are set, so they are
        /// reported along with the base accessories.
        /// </summary>
        public override HashSet<ActionObject> GetAccessories()
        {
            var baseSet = base.GetAccessories();
            if (m_curve != null)
                baseSet.Add(m_curve);
            if (m_target != null)
                baseSet.Add(m_target);
            return baseSet;
        }

        /// <summary>
        /// Returns null unless the object is a valid mesh and both the target and the curve still
        /// exist in the document. The target can be any geometry that MeshUtils.ToMesh converts;
        /// the curve must be a Curve.
        /// </summary>
        public override ActionObject Apply(RhinoDoc doc, ActionObject actObj)
        {
            if (!actObj.IsValid)
                return null;
            if (m_curve == null || m_target == null)
                return null;
            var geometry = doc.Objects.FindGeometry(actObj.Id);
            if (!(geometry is Mesh mesh))
                return null;

            // find target mesh
            var targetGeometry = doc.Objects.FindGeometry(m_target.Id);
            if (targetGeometry == null)
                return null;

            var targetMesh = MeshUtils.ToMesh(targetGeometry);
            if (targetMesh == null)
                return null;

            // find curve directing the mesh
            var curve = doc.Objects.FindGeometry(m_curve.Id) as Curve;
            if (curve == null)
                return null;

            // move projection plane under the object
            Plane plane = new Plane(m_plane);
            MathUtils.MovePlaneUnderObject(ref plane, mesh);

            List<double> t = new List<double>();
            if (m_divideByCount)
            {
                // Count mode: 10 rounds to 10 and asks for 9 segments, giving 10 parameters
                // including both ends of an open curve. A value such as 1.4 rounds to 1 and is
                // raised to 2, so at least the two ends are used.
                int number = (int)Math.Round(m_number);
                if (number < 2)
                {
                    number = 2;
                }
                t = new List<double>(curve.DivideByCount(number - 1, true));
            }
            else
            {
                // Length mode: DivideByLength can return null, for example when the spacing is
                // longer than the curve, so null becomes an empty list and Apply returns null
                // below.
                t = new List<double>(curve.DivideByLength(m_number, true) ?? new double[0]);
            }

            if (t.Count == 0)
                return null;

            // rotate mesh around projection plane normal (the panel gives degrees)
            Transform rotationXF = Transform.Rotation(RhinoMath.ToRadians(m_rotationAngle), plane.Normal, plane.Origin);
            mesh.Transform(rotationXF);

            Plane tgtPlane = default;
            Mesh outputMesh = new Mesh();
            // Each division point gets its own placed copy; a point where MoveObjOnMeshPoint
            // returns no Mesh adds nothing, so the output can hold fewer copies than points.
            for (int j = 0; j < t.Count; ++j)
            {
                Point3d point = curve.PointAt(t[j]);
                if (MeshUtils.MoveObjOnMeshPoint(targetMesh, mesh, plane, curve, point, out tgtPlane, ClosestPointTol) is Mesh newMesh)
                {
                    outputMesh.Append(newMesh);
                }
            }

            // Links is read after AddOrReplaceInRhinoDoc, so this order must stay.
            AddOrReplaceInRhinoDoc(doc, actObj, outputMesh);
            return Links[actObj];
        }

        /// <summary>
        /// Returns the object IsTransformed reports for actObj, or null when it reports false.
        /// </summary>
        public override ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj)
        {
            if (!IsTransformed(actObj, out var objectToDup))
                return null;
            return objectToDup;
        }

        /// <summary>
        /// Lets the user pick a new curve from the panel. If the curve's user data names a
        /// destination that differs from the current target, the target is replaced in the same
        /// Edit.
        /// </summary>
        void OnPickCurveClicked(object sender, EventArgs e)
        {
            // pick curve
            Rhino.DocObjects.ObjRef objRef;
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select the array curve"));
                go.GeometryFilter = ObjectType.Curve;
                if (go.Get() != Rhino.Input.GetResult.Object)
                {
                    return;
                }
                objRef = go.Object(0);
            }

            var doc = objRef.Object().Document;

            var curveRhinoObj = objRef.Object();

            bool foundTargetInUserData = CopyOnMeshUtils.SearchCurveUserDataForDestination(
                doc, curveRhinoObj, out var targetMesh, out var targetId);

            Edit(() =>
            {
                m_curve = new ActionObject() { Id = curveRhinoObj.Id };
                if (foundTargetInUserData && targetId != m_target.Id)
                {
                    m_target = new ActionObject() { Id = targetId };
                }
            });
        }

        /// <summary>
        /// Lets the user pick a new target; pre-selection is disabled so an object selected
        /// beforehand is not taken as the target.
        /// </summary>
        void OnPickTargetClicked(object sender, EventArgs e)
        {
            // pick target
            var id = Guid.Empty;
            using (GetObject go = new GetObject())
            {
                go.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;
                go.DisablePreSelect();
                go.SetCommandPrompt(I18n.Tr("Please select the mesh you want to copy the object on"));
                if (go.Get() != Rhino.Input.GetResult.Object)
                {
                    return;
                }
                id = go.Object(0).ObjectId;
            }

            Edit(() =>
            {
                m_target = new ActionObject() { Id = id };
            });
        }

        /// <summary>
        /// Needs a curve first and then a destination from CopyOnMeshUtils.GetDestinationMesh; a
        /// cancelled curve pick or a failed destination search returns false, though m_curve is
        /// already set in the second case.
        /// </summary>
        public override bool Initialize(RhinoDoc doc, RunMode mode)
        {
            Rhino.DocObjects.ObjRef objRef;
            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select the array curve"));
                go.GeometryFilter = ObjectType.Curve;
                if (go.Get() != Rhino.Input.GetResult.Object)
                {
                    return false;
                }
                objRef = go.Object(0);
            }

            m_curve = new ActionObject() { Id = objRef.ObjectId };

            if (!CopyOnMeshUtils.GetDestinationMesh(
                doc, objRef.Object(), out var targetMesh, out var trgId))
                return false;

            m_target = new ActionObject() { Id = trgId };

            return true;
        }

        public override Eto.Forms.Control GetUiControl(RhinoDoc doc)
        {
            var targetButton = new Button { Text = CommonUtils.GetPickButtonText(doc, m_target, I18n.Tr("Target")) };
            targetButton.Image = Resources.PickIcon;
            targetButton.ImagePosition = ButtonImagePosition.Left;
            targetButton.Click += OnPickTargetClicked;

            var curveButton = new Button { Text = CommonUtils.GetPickButtonText(doc, m_curve, I18n.Tr("Curve")) };
            curveButton.Image = Resources.PickIcon;
            curveButton.ImagePosition = ButtonImagePosition.Left;
            curveButton.Click += OnPickCurveClicked;

            // Rotation is shown and stored in degrees, limited to -360 to 360.
            var angleUpDown = new NumericStepper
            {
                MinValue = -360.0,
                MaxValue = 360.0,
                Value = m_rotationAngle,
                DecimalPlaces = 2,
                Increment = 1.0,
            };
            angleUpDown.ValueChanged += (s, e) => 
                PauseAndEdit(() => { m_rotationAngle = angleUpDown.Value; });

            var isNumberCountBtn = new ToggleButton
            {
                Text = m_divideByCount ? I18n.Tr("Count") : I18n.Tr("Length"),
                Checked = m_divideByCount
            };

            // The toggle text shows the current mode: checked means Count, unchecked means Length;
            // m_number keeps its value across the switch.
            isNumberCountBtn.CheckedChanged += (s, e) =>
            {
                isNumberCountBtn.Text = isNumberCountBtn.Checked ? 
                    I18n.Tr("Count") : I18n.Tr("Length");
                Edit(() => { m_divideByCount = isNumberCountBtn.Checked; });
            };

            // Shared by both modes, so the only lower bound is 0; Apply raises counts below 2
            // itself.
            var countUpDown = new NumericStepper
            {
                MinValue = 0,
                DecimalPlaces = 2,
                Increment = ClosestPointTol,
                Value = m_number,
            };

            countUpDown.ValueChanged += (s, e) =>
                PauseAndEdit(() => { m_number = countUpDown.Value; });

            m_cPlaneToggleBttn = new ToggleButton
            {
                Text = CopyOnMeshUtils.PlaneNames[CopyOnMeshUtils.PlaneChoice.CPlane],
                Checked = m_planeChoice == CopyOnMeshUtils.PlaneChoice.CPlane,
            };

            m_worldPlaneToggleBttn = new ToggleButton
            {
                Text = CopyOnMeshUtils.PlaneNames[CopyOnMeshUtils.PlaneChoice.World],
                Checked = m_planeChoice == CopyOnMeshUtils.PlaneChoice.World,
            };

            m_point3dPlaneToggleBttn = new ToggleButton
            {
                Text = CopyOnMeshUtils.PlaneNames[CopyOnMeshUtils.PlaneChoice.Points],
                Checked = m_planeChoice == CopyOnMeshUtils.PlaneChoice.Points,
                Image = Resources.PickIcon,
            };

            // All three plane toggles share one handler, which tells them apart by sender.
            m_cPlaneToggleBttn.CheckedChanged += (s, e) =>
                OnPlaneChoiceButtonClick(s, doc);

            m_worldPlaneToggleBttn.CheckedChanged += (s, e) =>
                OnPlaneChoiceButtonClick(s, doc);

            m_point3dPlaneToggleBttn.CheckedChanged += (s, e) =>
                OnPlaneChoiceButtonClick(s, doc);

            var angleRow = ModifierLayout.CreateRow(I18n.Tr("Rotation"), angleUpDown);
            var countRow = new TableRow(isNumberCountBtn, countUpDown);
            var planeRow = ModifierLayout.CreateRow(I18n.Tr("Plane"),
                TableLayout.HorizontalScaled(5, m_cPlaneToggleBttn, m_worldPlaneToggleBttn, m_point3dPlaneToggleBttn));
            var pickRow = ModifierLayout.CreateRow(I18n.Tr("Pick"),
                TableLayout.HorizontalScaled(5, targetButton, curveButton));

            TableLayout layout = new TableLayout()
            {
                Spacing = new Eto.Drawing.Size(5, 5),
                Rows = { angleRow, countRow, planeRow, pickRow },
            };

            return layout;
        }

        /// <summary>
        /// Makes the three plane toggles act as one choice and turns the choice into a plane:
        /// CPlane reads the active viewport's construction plane, World uses WorldXY, and Points
        /// asks for three points. When nothing changed, no Edit is raised.
        /// </summary>
        void OnPlaneChoiceButtonClick(object sender, RhinoDoc doc)
        {
            if (m_inhibitEvents)
                return;

            Plane plane = Plane.WorldXY;
            var planeChoice = CopyOnMeshUtils.PlaneChoice.CPlane;

            // Setting Checked below raises CheckedChanged on the other toggles; the flag makes
            // those nested calls return at once.
            m_inhibitEvents = true;
            if (sender == m_cPlaneToggleBttn)
            {
                m_cPlaneToggleBttn.Checked = true;
                m_worldPlaneToggleBttn.Checked = false;
                m_point3dPlaneToggleBttn.Checked = false;
                planeChoice = CopyOnMeshUtils.PlaneChoice.CPlane;

                var view = doc.Views.ActiveView;
                var viewport = view.ActiveViewport;
                plane = viewport.ConstructionPlane();
            }
            else if (sender == m_worldPlaneToggleBttn)
            {
                m_worldPlaneToggleBttn.Checked = true;
                m_cPlaneToggleBttn.Checked = false;
                m_point3dPlaneToggleBttn.Checked = false;
                planeChoice = CopyOnMeshUtils.PlaneChoice.World;
                plane = Plane.WorldXY;
            }
            else if (sender == m_point3dPlaneToggleBttn)
            {
                m_point3dPlaneToggleBttn.Checked = true;
                m_worldPlaneToggleBttn.Checked = false;
                m_cPlaneToggleBttn.Checked = false;
                // A cancelled three-point pick clears the flag and returns without touching
                // m_plane or m_planeChoice.
                if (!CopyOnMeshUtils.GetPlaneFrom3Points(out Plane point3dPlane))
                {
                    m_inhibitEvents = false;
                    return;
                }
                plane = point3dPlane;
                planeChoice = CopyOnMeshUtils.PlaneChoice.Points;
            }
            m_inhibitEvents = false;
            
            // Picking the same plane and choice again skips Edit.
            if (plane == m_plane && planeChoice == m_planeChoice)
                return;

            Edit(() =>
            {
                m_plane = plane;
                m_planeChoice = planeChoice;
            });
        }

        const string CurveKey = "arrayonmesh.curve";
        const string TargetKey = "arrayonmesh.target";
        const string AngleKey = "arrayonmesh.angle";
        const string CountKey = "arrayonmesh.count";
        const string IsDivideByCountKey = "arrayonmesh.isdividebycount";
        const string PlaneChoiceKey = "arrayonmesh.planechoice";
        const string PlaneKey = "arrayonmesh.plane";
        public static Descriptor ThisDesc = new Descriptor
        {
            Name = "Array on mesh",
            Description = "Copy an object array along a curve on a mesh",
            ActionKind = AbstractAction.Kind.ArrayOnMesh
        };

        /// <summary>
        /// m_curve and m_target are always rebuilt, from an empty dictionary when their key is
        /// missing. The other fields fall back to 10 copies in count mode, no rotation, plane
        /// choice 0 and WorldXY.
        /// </summary>
        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            var curveDict = dict.GetDictionary(CurveKey, new ArchivableDictionary());
            m_curve = new ActionObject();
            m_curve.Read(curveDict);

            var targetDict = dict.GetDictionary(TargetKey, new ArchivableDictionary());
            m_target = new ActionObject();
            m_target.Read(targetDict);

            m_rotationAngle = dict.GetDouble(AngleKey, 0.0);
            m_number = dict.GetDouble(CountKey, 10);
            m_divideByCount = dict.GetBool(IsDivideByCountKey, true);
            // The plane choice is stored as its integer value, so the enum's numeric order must
            // stay fixed for saved data to read back the same.
            m_planeChoice = (CopyOnMeshUtils.PlaneChoice)dict.GetInteger(PlaneChoiceKey, 0);
            m_plane = dict.GetPlane(PlaneKey, Plane.WorldXY);
        }

        /// <summary>
        /// Writes the same keys Read reads; m_curve and m_target must be non-null here.
        /// </summary>
        public override ArchivableDictionary Write() 
        {
            var dict = base.Write();
            var curveDict = m_curve.Write();
            dict.Set(CurveKey, curveDict);
            var targetDict = m_target.Write();
            dict.Set(TargetKey, targetDict);
            dict.Set(AngleKey, m_rotationAngle);
            dict.Set(CountKey, m_number);
            dict.Set(IsDivideByCountKey, m_divideByCount);
            dict.Set(PlaneChoiceKey, (int)m_planeChoice);
            dict.Set(PlaneKey, m_plane);
            return dict;
        }
    }
}
