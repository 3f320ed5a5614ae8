/*
 * Quad-remeshes the incoming mesh with RhinoCommon's QuadRemesh and returns the new mesh, or the
 * input itself when remeshing yields nothing. Apply builds QuadRemeshParameters from the
 * properties. It adds guide curves when a guide influence is chosen and curve ids are stored.
 * Afterwards it rebuilds normals and, if the input had texture coordinates, carries them over by
 * ray casting. Settings persist under "remesh." keys in Read and Write, and Duplicate copies them.
 * Each UI handler calls BeginEdit(doc) before changing a setting and Refresh(ModifierOps.Refresh)
 * after it.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using Callavo;

namespace GaltaLio
{
    public class RemeshMod : Modifier
    {
        /// <summary>
        /// Static metadata for this modifier; its ModKind matches the ModKind override below.
        /// </summary>
        public static Descriptor ThisDesc = new Descriptor()
        {
            Name = I18n.Tr("Remesh"),
            Description = I18n.Tr("Remesh current object"),
            ModKind = Kind.Remesh,
        };

        /// <summary>
        /// Apply reads the mode only to decide whether TargetEdgeLength is passed through or
        /// replaced by zero; Write stores it as an int.
        /// </summary>
        public enum ETargetMode
        {
            EdgeLength,
            QuadCount,
        }

        public RemeshMod() : base("Remesh", Guid.Empty)
        {
        }

        public RemeshMod(Guid id) : base("Remesh", id)
        {
        }


        /// <summary>
        /// Factory with the same shape as the Create methods of the other modifiers here, building
        /// an instance bound to the given id.
        /// </summary>
        public static Modifier Create(Guid id)
        {
            return new RemeshMod(id);
        }

        public override Kind ModKind { get { return Kind.Remesh; } }

        /// <summary>
        /// These defaults survive Read whenever a key is absent, because Read passes each current
        /// value as the fallback.
        /// </summary>
        public ETargetMode TargetMode { get; set; } = ETargetMode.EdgeLength;
        public double TargetEdgeLength { get; set; } = 10.0;
        public int AdaptiveSize { get; set; } = 50;
        public int TargetQuadCount { get; set; } = 2000;

        public bool DetectHardEdges { get; set; } = false;

        /// <summary>
        /// Document ids of the guide curves, resolved to geometry afresh on every Apply; the picker
        /// adds each id once and never adds the owner's own id.
        /// </summary>
        private List<Guid> m_curves = new List<Guid>();
        /// <summary>
        /// -1 means no guides; 0, 1 and 2 match the dropdown entries after "None" and go straight
        /// into GuideCurveInfluence. For example, "Edge ring" is dropdown index 2 and is stored as
        /// 1.
        /// </summary>
        private int m_curveInfluence = -1;

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            int etm;
            // TryGetInteger is used so that a missing key keeps the current mode instead of
            // casting some default integer into the enum.
            if (dict.TryGetInteger("remesh.targetmode", out etm))
            {
                TargetMode = (ETargetMode)etm;
            }

            DetectHardEdges = dict.GetBool("remesh.detectedges", DetectHardEdges);
            TargetEdgeLength = dict.GetDouble("remesh.edgelength", TargetEdgeLength);
            AdaptiveSize = dict.GetInteger("remesh.adaptivesize", AdaptiveSize);
            TargetQuadCount = dict.GetInteger("remesh.quadcount", TargetQuadCount);
            m_curveInfluence = dict.GetInteger("remesh.curveinflu", m_curveInfluence);

            // The stored value is read back as a Guid array, and the list is replaced only when
            // the key exists; otherwise the current ids stay.
            if (dict.ContainsKey("remesh.curves"))
            {
                m_curves = new List<Guid>(dict["remesh.curves"] as Guid[]);
            }
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            // Stored as an int so Read can cast it back into the enum.
            dict.Set("remesh.targetmode", (int)TargetMode);
            dict.Set("remesh.detectedges", DetectHardEdges);
            dict.Set("remesh.edgelength", TargetEdgeLength);
            dict.Set("remesh.adaptivesize", AdaptiveSize);
            dict.Set("remesh.quadcount", TargetQuadCount);
            dict.Set("remesh.curveinflu", m_curveInfluence);
            dict.Set("remesh.curves", m_curves);
        }

        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            var remesh_params = new QuadRemeshParameters();
            remesh_params.DetectHardEdges = DetectHardEdges;
            // In QuadCount mode the edge length is sent as 0.0, which leaves TargetQuadCount as
            // the sizing target. In EdgeLength mode the default 10.0 passes through unchanged.
            remesh_params.TargetEdgeLength = (TargetMode == ETargetMode.EdgeLength) ? TargetEdgeLength : 0.0;
            // The UI keeps this between 0 and 100 as a whole number; the parameter object takes a
            // double.
            remesh_params.AdaptiveSize = (double)AdaptiveSize;
            remesh_params.TargetQuadCount = TargetQuadCount;

            Mesh output_mesh = null;

            // The guided overload is used only when both conditions hold. An influence of -1
            // ("None") or an empty id list falls to the plain overload below.
            if (m_curveInfluence >= 0 && m_curves.Count > 0)
            {
                remesh_params.GuideCurveInfluence = m_curveInfluence;
                var curves = new List<Curve>();
                foreach (var cid in m_curves)
                {
                    // Ids whose object was deleted or is not a curve resolve to null and are
                    // skipped, so the curve list can end up empty even when m_curves is not.
                    var c = doc.Objects.FindGeometry(cid) as Curve;
                    if (c != null)
                        curves.Add(c);
                }

                output_mesh = input.QuadRemesh(remesh_params, curves);
            }
            else
            {
                output_mesh = input.QuadRemesh(remesh_params);
            }

            // A failed remesh leaves the incoming mesh untouched instead of producing no result.
            if (output_mesh == null)
                return input;

            output_mesh.RebuildNormals();

            // The transfer runs only when the input actually carries texture coordinates.
            if (input.TextureCoordinates.Count > 0)
            {
                var ctx = new TextureUtils.TransferUvsData
                    (TextureUtils.TransferMethod.RayCast, input, output_mesh, 50.0);
                // The old coordinates are cleared first so that only transferred ones remain; if
                // TransferUvs returns false, the output keeps no texture coordinates.
                output_mesh.TextureCoordinates.Clear();

                if (TextureUtils.TransferUvs(ctx, false, out var new_uvs, out _))
                    output_mesh.TextureCoordinates.AddRange(new_uvs);
            }

            return output_mesh;
        }

        /// <summary>
        /// Asks for one or more curves without pre-selection and appends the new ids. It then
        /// selects the owner object again and refreshes; a cancelled pick returns before any change
        /// or refresh.
        /// </summary>
        private void OnPickCurveClicked(object sender, EventArgs e)
        {
            using (var go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Select the guide curves"));
                go.SetCustomGeometryFilter(CommonUtils.CurveCustomFilter);
                go.DisablePreSelect();

                if (go.GetMultiple(1, 0) != GetResult.Object)
                {
                    return;
                }

                // GetMultiple(1, 0) demands at least one object, so the loop assigns doc before it
                // is used to select the owner.
                RhinoDoc doc = null;
                for (int i = 0; i < go.ObjectCount; i++)
                {
                    var objref = go.Object(i);
                    doc = objref.Object().Document;
                    if (!m_curves.Contains(objref.ObjectId) && !(OwnerId == objref.ObjectId))
                        m_curves.Add(objref.ObjectId);
                }

                doc.Objects.Select(OwnerId);
            }

            Refresh(ModifierOps.Refresh);
        }

        /// <summary>
        /// The curve id list is copied into a new list so the duplicate and the original do not
        /// share it.
        /// </summary>
        public override Modifier Duplicate()
        {
            var dup = base.Duplicate() as RemeshMod;
            dup.TargetMode = TargetMode;
            dup.DetectHardEdges = DetectHardEdges;
            dup.TargetEdgeLength = TargetEdgeLength;
            dup.AdaptiveSize = AdaptiveSize;
            dup.TargetQuadCount = TargetQuadCount;
            dup.m_curveInfluence = m_curveInfluence;
            dup.m_curves = new List<Guid>(m_curves);

            return dup;
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            var detectEdgesCheckbox = new CheckBox();
            detectEdgesCheckbox.Checked = DetectHardEdges;
            detectEdgesCheckbox.CheckedChanged += (s, e) =>
            {
                BeginEdit(doc);
                DetectHardEdges = detectEdgesCheckbox.Checked.GetValueOrDefault();
                Refresh(ModifierOps.Refresh);
            };

            
            var targetEdgeLengthBtn = new ToggleButton 
            { Text= I18n.Tr("Target edges length"), 
                Checked = TargetMode == ETargetMode.EdgeLength 
            };
            targetEdgeLengthBtn.Click += (s, e) => 
            {
                BeginEdit(doc);
                TargetMode = ETargetMode.EdgeLength;
                Refresh(ModifierOps.Refresh);
            };

            
            // The edge length is limited to 0.1–1000 with two decimals and steps of 0.1.
            var targetEdgeLengthStepper = new NumericStepper
            {
                DecimalPlaces = 2,
                MinValue = 0.1,
                MaxValue = 1000.0,
                Increment = 0.1,
                Value = TargetEdgeLength
            };
            targetEdgeLengthStepper.ValueChanged += (s, e) => 
            {
                BeginEdit(doc);
                TargetEdgeLength = Convert.ToDouble(targetEdgeLengthStepper.Value);
                Refresh(ModifierOps.Refresh);
            };

            var targetQuadsBtn = new ToggleButton { Text = I18n.Tr("Target quads count"),
                Checked = TargetMode == ETargetMode.QuadCount };
            targetQuadsBtn.Click += (s, e) =>
            {
                BeginEdit(doc);
                TargetMode = ETargetMode.QuadCount;
                Refresh(ModifierOps.Refresh);
            };

            // The quad count is a whole number from 10 to 1,000,000.
            var targetQuadsStepper = new NumericStepper
            {
                DecimalPlaces = 0,
                MinValue = 10,
                MaxValue = 1000000,
                Increment = 1,
                Value = TargetQuadCount,
            };
            targetQuadsStepper.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                TargetQuadCount = Convert.ToInt32(targetQuadsStepper.Value);
                Refresh(ModifierOps.Refresh);
            };

            // The adaptive size is a whole number from 0 to 100.
            var adaptiveSizeStepper = new NumericStepper
            {
                DecimalPlaces = 0,
                MinValue = 0.0,
                MaxValue = 100.0,
                Increment = 1.0,
                Value = AdaptiveSize,
            };
            adaptiveSizeStepper.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                AdaptiveSize = Convert.ToInt32(adaptiveSizeStepper.Value);
                Refresh(ModifierOps.Refresh);
            };

            var pickBtn = new Button { Width = 22 };
            pickBtn.Image = Resources.PickIcon;
            pickBtn.Click += OnPickCurveClicked;

            var guideDropdown = new DropDown();
            guideDropdown.Items.Add(I18n.Tr("None"));
            guideDropdown.Items.Add(I18n.Tr("Approximate"));
            guideDropdown.Items.Add(I18n.Tr("Edge ring"));
            guideDropdown.Items.Add(I18n.Tr("Edge loop"));
            // Shifts the stored influence by one, so -1 selects "None" at index 0.
            guideDropdown.SelectedIndex = m_curveInfluence + 1;
            guideDropdown.SelectedIndexChanged += (s, e) =>
            {
                BeginEdit(doc);
                // Reverse of the mapping above; choosing "None" stores -1, which makes Apply skip
                // the guides.
                m_curveInfluence = guideDropdown.SelectedIndex - 1;
                Refresh(ModifierOps.Refresh);
            };

            var curveLine = TableLayout.Horizontal(5, 
                new TableCell { Control = guideDropdown, ScaleWidth = true },
                pickBtn
                );

            // Only the stepper belonging to the active mode is editable.
            targetEdgeLengthStepper.Enabled = TargetMode == ETargetMode.EdgeLength;
            targetQuadsStepper.Enabled = TargetMode == ETargetMode.QuadCount;

            targetEdgeLengthBtn.Checked = TargetMode == ETargetMode.EdgeLength;
            targetQuadsBtn.Checked = TargetMode == ETargetMode.QuadCount;
            var control = new ModifierLayout();
            control.Rows.Add(ModifierLayout.CreateRow(new Control[] { targetEdgeLengthBtn, targetEdgeLengthStepper }));
            control.Rows.Add(ModifierLayout.CreateRow(new Control[] { targetQuadsBtn, targetQuadsStepper }));
            control.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Guides"), curveLine));
            control.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Adaptive size"), adaptiveSizeStepper));
            control.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Detect hard edges"), detectEdgesCheckbox));

            return control;
        }
    }
}
