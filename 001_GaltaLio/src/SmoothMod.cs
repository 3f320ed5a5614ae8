/*
 * Smooths a copy of the incoming mesh with RhinoCommon's Mesh.Smooth, repeated Steps times with a
 * factor, per-axis flags and an optional boundary lock, all in world coordinates. The settings
 * live in private fields at the end of the class, and the properties simply wrap them. Read and
 * Write persist the fields under "smooth." keys, and Duplicate copies them. The panel wires every
 * control to one handler that reads back the whole state.
 */
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using System;
using Callavo;

namespace GaltaLio
{
    public class SmoothMod : Modifier
    {
        public static Descriptor ThisDesc = new Descriptor()
        {
            Name = I18n.Tr("Smooth"),
            Description = I18n.Tr("Smooth the mesh"),
            ModKind = Kind.Smooth,
        };

        public SmoothMod() : base("Smooth", Guid.Empty)
        {
        }

        public SmoothMod(Guid id) : base("Smooth", id)
        {
        }

        public static Modifier Create(Guid id)
        {
            return new SmoothMod(id);
        }

        public override Kind ModKind { get { return Kind.Smooth; } }

        public double Factor
        {
            get { return m_factor; }
            set { m_factor = value; }
        }

        public bool XSmooth
        {
            get { return m_xSmooth; }
            set { m_xSmooth = value; }
        }

        public bool YSmooth
        {
            get { return m_ySmooth; }
            set { m_ySmooth = value; }
        }

        public bool ZSmooth
        {
            get { return m_zSmooth; }
            set { m_zSmooth = value; }
        }

        public bool FixBoundaries
        {
            get { return m_fixBoundaries; }
            set { m_fixBoundaries = value; }
        }

        public int Steps
        {
            get { return m_steps; }
            set { m_steps = value; }
        }

        /// <summary>
        /// The input is duplicated so the incoming mesh is never altered. With Steps at zero or
        /// below, the loop does not run and the unchanged copy is returned. For example, Steps 3
        /// with factor 1.0 makes three passes.
        /// </summary>
        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            var output = input.DuplicateMesh();

            for (int i = 0; i < m_steps; ++i)
            {
                output.Smooth(m_factor, m_xSmooth, m_ySmooth, m_zSmooth, m_fixBoundaries,
                    SmoothingCoordinateSystem.World);
            }

            return output;
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            // The factor ranges from 0 to 500 in steps of 0.1.
            var factorStepper = new NumericStepper
            {
                Value = m_factor,
                DecimalPlaces = 2,
                MinValue = 0.00,
                MaxValue = 500.00,
                Increment = 0.1,
            };
            var xBtn = new ToggleButton { Text = "X", Checked = m_xSmooth };
            var yBtn = new ToggleButton { Text = "Y", Checked = m_ySmooth };
            var zBtn = new ToggleButton { Text = "Z", Checked = m_zSmooth };
            var fixBoundsBtn = new ToggleButton { Text = I18n.Tr("Fix boundaries"), Checked = m_fixBoundaries };

            // The UI limits steps to 1–100, while Read and the Steps property accept any int.
            var stepStepper = new NumericStepper
            {
                Value = m_steps,
                DecimalPlaces = 0,
                MinValue = 1.0,
                MaxValue = 100.0,
                Increment = 1.0,
            };

            // One handler serves all six controls. It re-reads every control, so any single change
            // writes the full set of values. BeginEdit(doc) precedes the assignments, and the
            // stepper's double is converted to an int for the step count.
            var action = new EventHandler<EventArgs>((sender, args) =>
            {
                BeginEdit(doc);
                m_factor = factorStepper.Value;
                m_xSmooth = xBtn.Checked;
                m_ySmooth = yBtn.Checked;
                m_zSmooth = zBtn.Checked;
                m_fixBoundaries = fixBoundsBtn.Checked;
                m_steps = Convert.ToInt32(stepStepper.Value);
                Refresh(ModifierOps.Refresh);
            });

            factorStepper.ValueChanged += action;
            xBtn.Click += action;
            yBtn.Click += action;
            zBtn.Click += action;
            fixBoundsBtn.Click += action;
            stepStepper.ValueChanged += action;

            var control = new ModifierLayout
            {
                Rows = {
                    ModifierLayout.CreateRow(I18n.Tr("Factor"), factorStepper),
                    ModifierLayout.CreateRow(I18n.Tr("Smooth"), new StackLayout
                    {
                        Orientation = Orientation.Horizontal, Spacing = 2,
                        Items = { new StackLayoutItem(xBtn, true), new StackLayoutItem(yBtn, true),
                            new StackLayoutItem(zBtn, true) },
                    }),
                    ModifierLayout.CreateRow(I18n.Tr("Bounds"), fixBoundsBtn),
                    ModifierLayout.CreateRow(I18n.Tr("Steps"), stepStepper),
                }
            };

            return control;
        }

        public override Modifier Duplicate()
        {
            // The cast relies on base.Duplicate producing a SmoothMod; the fields are then copied
            // one by one.
            var toret = base.Duplicate() as SmoothMod;
            toret.m_factor = m_factor;
            toret.m_xSmooth = m_xSmooth;
            toret.m_ySmooth = m_ySmooth;
            toret.m_zSmooth = m_zSmooth;
            toret.m_fixBoundaries = m_fixBoundaries;
            toret.m_steps = m_steps;
            return toret;
        }

        /// <summary>
        /// Each Get call falls back to the current field, so missing keys keep their values.
        /// </summary>
        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            m_factor = dict.GetDouble("smooth.factor", m_factor);
            m_xSmooth = dict.GetBool("smooth.x", m_xSmooth);
            m_ySmooth = dict.GetBool("smooth.y", m_ySmooth);
            m_zSmooth = dict.GetBool("smooth.z", m_zSmooth);
            m_fixBoundaries = dict.GetBool("smooth.fixbound", m_fixBoundaries);
            m_steps = dict.GetInteger("smooth.steps", m_steps);
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            dict.Set("smooth.factor", m_factor);
            dict.Set("smooth.x", m_xSmooth);
            dict.Set("smooth.y", m_ySmooth);
            dict.Set("smooth.z", m_zSmooth);
            dict.Set("smooth.fixbound", m_fixBoundaries);
            dict.Set("smooth.steps", m_steps);
        }

        /// <summary>
        /// Defaults: factor 1.0, all three axes on, boundaries free and one step.
        /// </summary>
        double m_factor = 1.0;
        bool m_xSmooth = true;
        bool m_ySmooth = true;
        bool m_zSmooth = true;
        bool m_fixBoundaries = false;
        int m_steps = 1;
    }
}
