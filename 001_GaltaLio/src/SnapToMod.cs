/*
 * Snaps a copy of the incoming mesh onto another document object chosen as the target. The target
 * is resolved through ModifierApplier.Apply, and the copy goes to Callavo.MeshUtils.Snap with the
 * maximum distance, raycast or closest strategy, weight, smooth flag and a per-vertex weight map.
 * Vertex group handling (weight map, UI, persistence and copying) is delegated to VertexGroupUtils
 * through IVertexGroupController. Settings are private fields stored under the "snap." key
 * constants at the end of the class.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;

namespace GaltaLio
{
    public class SnapToMod : Modifier, IVertexGroupController
    {
        public static Descriptor ThisDesc = new Descriptor()
        {
            Name = I18n.Tr("Snap to mesh"),
            Description = I18n.Tr("Snap to a mesh"),
            ModKind = Kind.SnapToMesh,
        };

        public override Kind ModKind { get { return Kind.SnapToMesh; } }

        public Guid Target
        {
            get
            { 
                return m_target; 
            }
            set
            {
                m_target = value;
            }
        }

        public double MaxDistance
        {
            get
            {
                return m_maxDistance;
            }
            set
            {
                m_maxDistance = value;
            }
        }

        public bool Raycast
        {
            get
            {
                return m_raycast;
            }
            set
            {
                m_raycast = value;
            }
        }
        public double Weight
        {
            get 
            { 
                return m_weight; 
            }
            set
            {
                m_weight = value;
            }
        }

        public bool Smooth
        {
            get
            {
                return m_smooth;
            }
            set
            {
                m_smooth = value;
            }
        }

        /// <summary>
        /// Passed to GetWeightMap together with the first group id.
        /// </summary>
        public bool Invert { get; set; } = false;

        /// <summary>
        /// Starts with a single entry; Apply reads only element 0, so the array must not be empty.
        /// </summary>
        public Guid[] GroupsIds { get; set; } = { Guid.Empty };

        public SnapToMod() : base("Snap To", Guid.Empty)
        {
        }

        public SnapToMod(Guid id) : base("Snap To", id)
        {
        }

        public static Modifier Create(Guid id)
        {
            return new SnapToMod(id);
        }

        /// <summary>
        /// The input is duplicated before the lookups. Apply returns the original input if the
        /// target id no longer resolves or the target produces no mesh.
        /// </summary>
        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            
            var output = input.DuplicateMesh();

            var targetObj = doc.Objects.FindId(m_target);
            if (targetObj == null)
                return input;

            var targetMesh = ModifierApplier.Apply(targetObj, false);
            if (targetMesh == null)
                return input;

            // The weight map is built for the copy, so its vertices line up with the mesh that
            // Snap edits.
            var weightMap = VertexGroupUtils.GetWeightMap(
                doc, OwnerId, output, GroupsIds[0], Invert);
            Callavo.MeshUtils.Snap(targetMesh, ref output,  m_maxDistance, 
                m_raycast, m_weight, m_smooth, weightMap);

            // Normals are rebuilt after Snap because vertex positions may have changed.
            output.RebuildNormals();
            return output;
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            var pickTarget = new Button();
            // The button label comes from the current target id, with "Target mesh" passed
            // alongside it.
            pickTarget.Text = CommonUtils.GetPickButtonText(doc, m_target, I18n.Tr("Target mesh"));
            pickTarget.Image = Resources.PickIcon;
            pickTarget.Click += OnPickMeshesClicked;

            var maxdistance = new NumericStepper();
            maxdistance.Value = m_maxDistance;
            maxdistance.ValueChanged += (s,e) =>
            {
                m_maxDistance = maxdistance.Value;
                Refresh(ModifierOps.Refresh);
            };

            var raycastToggle = new ToggleButton();
            // The label is chosen once, from the flag's value when the panel is built.
            raycastToggle.Text = (m_raycast) ? I18n.Tr("Raycast") : I18n.Tr("Closest");
            raycastToggle.Checked = m_raycast;
            raycastToggle.CheckedChanged += (s, e) =>
            {
                m_raycast = raycastToggle.Checked;
                Refresh(ModifierOps.Refresh);
            };

            var smoothToggle = new ToggleButton();
            smoothToggle.Text = (m_smooth) ? I18n.Tr("Smooth") : I18n.Tr("Linear");
            smoothToggle.Checked = m_smooth;
            smoothToggle.CheckedChanged += (s, e) =>
            {
                m_smooth = smoothToggle.Checked;
                Refresh(ModifierOps.Refresh);
            };

            var weightSlide = new Eto.Forms.Slider();
            weightSlide.MinValue = 0;
            weightSlide.MaxValue = 1000;
            // The weight from 0 to 1 is held on a 0–1000 integer slider. For example, 0.25 becomes
            // 250 and reads back as 250 * 0.001 = 0.25, so the resolution is 0.001.
            weightSlide.Value = (int)Math.Round(m_weight * 1000.0);
            weightSlide.ValueChanged += (s, e) =>
            {
                m_weight = ((double)weightSlide.Value) * 0.001;
                Refresh(ModifierOps.Refresh);
            };

            var control = new ModifierLayout();
            control.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Pick"), pickTarget));
            control.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Max distance"), maxdistance));
            control.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Strategy"), raycastToggle));
            control.Rows.Add(ModifierLayout.CreateRow(new Control[] { smoothToggle, weightSlide }));

            AppendVertexGroupUI(OwnerId, control, doc);
                       
            return control;
        }

        /// <summary>
        /// Accepts a single Brep, mesh or SubD object and refuses the owner itself with a message.
        /// On success it stores the target id, selects the owner again and refreshes; the early
        /// returns skip the refresh.
        /// </summary>
        private void OnPickMeshesClicked(object sender, EventArgs e)
        {
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select the meshes to snap to"));
                go.GeometryFilter = ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD;
                go.DisablePreSelect();

                if (go.Get() != GetResult.Object)
                {
                    return;
                }

                var objref = go.Object(0);
                var doc = objref.Object().Document;

                if (objref.ObjectId == OwnerId)
                {
                    RhinoApp.WriteLine(I18n.Tr("Cannot select the object itself"));
                    return;
                }

                m_target = objref.ObjectId;

                doc.Objects.Select(OwnerId);
            }

            Refresh(ModifierOps.Refresh);
        }

        public override Modifier Duplicate()
        {
            var toret = base.Duplicate() as SnapToMod;
            toret.m_target = m_target;
            toret.m_maxDistance = m_maxDistance;
            toret.m_raycast = m_raycast;
            toret.m_smooth = m_smooth;
            toret.m_weight = m_weight;
            // Vertex group settings are copied through VertexGroupUtils, next to the plain fields.
            VertexGroupUtils.CopyData(this, toret);
            return toret;
        }

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            // The group data is read before the snap keys, mirroring the order in Write.
            VertexGroupUtils.ReadGroup(this, dict);
            m_target = dict.GetGuid(OtherObjectKey, m_target);
            m_maxDistance = dict.GetDouble(MaxDistanceKey, m_maxDistance);
            m_raycast = dict.GetBool(RaycastKey, m_raycast);
            m_smooth = dict.GetBool(SmoothKey, m_smooth);
            m_weight = dict.GetDouble(WeightKey, m_weight);
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            VertexGroupUtils.WriteGroup(this, dict);
            dict.Set(OtherObjectKey, m_target);
            dict.Set(MaxDistanceKey, m_maxDistance);
            dict.Set(RaycastKey, m_raycast );
            dict.Set(SmoothKey, m_smooth);
            dict.Set(WeightKey, m_weight);
        }

        /// <summary>
        /// Delegates to VertexGroupUtils, passing this instance both as the modifier and as the
        /// group controller.
        /// </summary>
        public void AppendVertexGroupUI(Guid objId, TableLayout control, RhinoDoc doc)
        {
            VertexGroupUtils.AppendVertexGroupUI(this, this, control, doc);
        }

        /// <summary>
        /// These strings are the stored key names; renaming any of them stops previously saved
        /// values from being read.
        /// </summary>
        private const string OtherObjectKey = "snap.objectid";
        private const string MaxDistanceKey = "snap.maxdistance";
        private const string RaycastKey = "snap.raycast";
        private const string SmoothKey = "snap.smooth";
        private const string WeightKey = "snap.weight";
        private Guid m_target = Guid.Empty;
        /// <summary>
        /// Defaults: no target, maximum distance 50, closest-point strategy, full weight and smooth
        /// on.
        /// </summary>
        private double m_maxDistance = 50.0;
        private bool m_raycast = false;
        private double m_weight = 1.0;
        private bool m_smooth = true;
    }
}
