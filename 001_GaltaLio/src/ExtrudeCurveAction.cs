/*
 * Turns a curve in the Rhino document into an extruded mesh, SubD or Brep, stretched along a
 * stored direction by a stored amount. Apply looks up the source curve by the action object's id
 * and builds the chosen output. It hands the result to AddOrReplaceInRhinoDoc and returns the
 * linked entry from Links. The panel from GetUiControl and the point pick in OnPickBttnClicked
 * change the amount, direction and output fields through Edit or PauseAndEdit. Read and Write keep
 * those three fields in the action's dictionary.
 */
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;

namespace GaltaLio
{
    internal class ExtrudeCurveAction : AbstractAction
    {
        private enum DirectionVector
        {
            XAxis,
            YAxis,
            ZAxis,
            Custom
        }
        /// <summary>
        /// The member order is persisted: Write saves the value as an integer, and the output
        /// drop-down maps its selected index straight onto this enum. Mesh, SubD and Surface must
        /// therefore stay in this order and match the drop-down items.
        /// </summary>
        private enum OutputGeometry 
        {
            Mesh,
            SubD,
            Surface
        }
        public override AbstractAction.Kind ActionKind => AbstractAction.Kind.ExtrudeCurve;

        /// <summary>
        /// Multiplied by the direction to give the extrusion offset, so a negative amount extrudes
        /// the opposite way; with amount 10 and direction Z the offset is (0, 0, 10).
        /// </summary>
        private double m_amount = 10;
        /// <summary>
        /// The panel only ever sets a world axis or a unitized picked vector, so the direction's
        /// length does not scale the extrusion; Read restores whatever vector was saved.
        /// </summary>
        private Vector3d m_direction = Vector3d.ZAxis;
        private OutputGeometry m_outputIndex = OutputGeometry.Mesh;

        private readonly string AmountKey = "extrudecrvaction.amount";
        private readonly string DirectionKey = "extrudecrvaction.direction";
        private readonly string OutputKey = "extrudecrvaction.output";

        public ExtrudeCurveAction() : base()
        {
            Name = "Extrude curve";
        }

        public static AbstractAction Create()
        {
            return new ExtrudeCurveAction();
        }

        public override ActionObject Apply(RhinoDoc doc, ActionObject actObj)
        {
            var obj = doc.Objects.FindGeometry(actObj.Id);
            if (obj is null) return null;

            if (obj is not Curve crv) return null;

            GeometryBase geom = null;
            switch (m_outputIndex)
            {
                case OutputGeometry.Mesh:
                    // Mesh output first sweeps a surface along the offset and then meshes it; a
                    // failed extrusion returns null before the document is touched.
                    var srf = Surface.CreateExtrusion(crv, m_direction * m_amount);
                    if (srf is null) return null;
                    geom = Mesh.CreateFromSurface(srf);
                    break;

                case OutputGeometry.SubD:
                    // SubD output is a loft between two sections: a SubD-friendly rebuild of the
                    // curve and a duplicate of it translated by the offset, which leaves the first
                    // section in place.
                    var firstSection = NurbsCurve.CreateSubDFriendly(crv);

                    var secondCurv = firstSection.DuplicateCurve().ToNurbsCurve();
                    secondCurv.Translate(m_direction * m_amount);

                    var curvas = new List<NurbsCurve>() { firstSection, secondCurv };
                    geom = SubD.CreateFromLoft(curvas, false, true, false, 1);
                    break;

                case OutputGeometry.Surface:
                    // Uses the same extrusion as the mesh case but keeps it as a Brep.
                    var extrusion = Surface.CreateExtrusion(crv, m_direction * m_amount);
                    if (extrusion is null) return null;
                    geom = extrusion.ToBrep();
                    break;
            }

            // Registers the result in the document; the returned object is then looked up in Links
            // by the source object.
            AddOrReplaceInRhinoDoc(doc, actObj, geom);

            return Links[actObj];
        }

        public override ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj)
        {
            return null;
        }

        public static AbstractAction.Descriptor ThisDesc = new AbstractAction.Descriptor()
        {
            Name = "Extrude curve",
            Description = "Create a geometry extruding a curve",
            ActionKind = AbstractAction.Kind.ExtrudeCurve
        };

        public override Control GetUiControl(RhinoDoc doc)
        {
            var amountUpDown = new NumericStepper() { Value = m_amount, Increment = 1.0, DecimalPlaces = 2 };
            amountUpDown.ValueChanged += (s, e) =>
            {
                PauseAndEdit(() => m_amount = amountUpDown.Value);
            };

            var directionCombo = new DropDown();
            directionCombo.Items.Add("X");
            directionCombo.Items.Add("Y");
            directionCombo.Items.Add("Z");
            directionCombo.Items.Add(I18n.Tr("Custom"));

            // Compares against the exact axis vectors, so any other stored direction, such as a
            // picked (0.6, 0.8, 0), shows as Custom.
            if (m_direction == Vector3d.XAxis) { directionCombo.SelectedIndex = 0; }
            else if (m_direction == Vector3d.YAxis) { directionCombo.SelectedIndex = 1; }
            else if (m_direction == Vector3d.ZAxis) { directionCombo.SelectedIndex = 2; }
            else directionCombo.SelectedIndex = 3;

            directionCombo.SelectedIndexChanged += (s, e) =>
            {
                // Choosing Custom starts the two-point pick instead of an edit; if the pick is
                // cancelled, the direction is unchanged while the list still shows Custom.
                if (directionCombo.SelectedIndex == 3) { OnPickBttnClicked(s, e); return; }

                Edit(() =>
                {
                    switch (directionCombo.SelectedIndex)
                    {
                        case 0: m_direction = Vector3d.XAxis; break;
                        case 1: m_direction = Vector3d.YAxis; break;
                        case 2: m_direction = Vector3d.ZAxis; break;
                        default: break;
                    }
                });
            };

            var pickBttn = new Button() { Text = I18n.Tr("Pick"), Image = Resources.PickIcon, ImagePosition = ButtonImagePosition.Left };
            pickBttn.Click += OnPickBttnClicked;

            var outputCombo = new DropDown();
            outputCombo.Items.Add(I18n.Tr("Mesh"));
            outputCombo.Items.Add(I18n.Tr("SubD"));
            outputCombo.Items.Add(I18n.Tr("Surface"));

            // The enum value doubles as the list index, which holds because the items are added in
            // enum order.
            outputCombo.SelectedIndex = (int)m_outputIndex;
            outputCombo.SelectedValueChanged += (s, e) =>
            {
                Edit(() =>
                {
                    m_outputIndex = (OutputGeometry)outputCombo.SelectedIndex;
                });
            };

            var layout = new ModifierLayout();
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Amount"), TableLayout.HorizontalScaled(5, amountUpDown)));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Direction"),
                TableLayout.Horizontal(5, new TableCell(directionCombo, true), pickBttn)));
            layout.Rows.Add(ModifierLayout.CreateRow(I18n.Tr("Output"),
                TableLayout.Horizontal(5, outputCombo)));

            return layout;
        }

        private void OnPickBttnClicked(object sender, System.EventArgs e)
        {
            // Two successive Get calls on one GetPoint: the first fixes the base and the second
            // draws an arrow from it to the cursor. A cancel or non-point result returns without
            // changing the direction, and the getter is disposed on every path.
            GetPoint getpoint = new GetPoint();
            getpoint.SetCommandPrompt(I18n.Tr("Please pick the first direction point"));
            GetResult res = getpoint.Get();
            if (res != GetResult.Point) { getpoint.Dispose(); return; }

            var basep = getpoint.Point();
            getpoint.SetCommandPrompt(I18n.Tr("Please pick the second direction point"));
            getpoint.DynamicDraw += (s, ev) =>
            {
                ev.Display.DrawArrow(new Line(basep, ev.CurrentPoint), ApplicationSettings.AppearanceSettings.FeedbackColor);
            };

            res = getpoint.Get();
            if (res != GetResult.Point) { getpoint.Dispose(); return; }

            // Example: picks at (0,0,0) and (3,4,0) give (3,4,0), which is unitized to
            // (0.6,0.8,0); with amount 10 the offset is (6,8,0). Identical points give a zero
            // vector, Unitize fails and nothing changes.
            var vec = getpoint.Point() - basep;
            if (!vec.Unitize()) { getpoint.Dispose(); return; }

            Edit(() => m_direction = vec);
            getpoint.Dispose();
        }

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            // The defaults match the field initializers: amount 10, world Z, and output 0, which
            // is Mesh.
            m_amount = dict.GetDouble(AmountKey, 10);
            m_direction = dict.GetVector3d(DirectionKey, Vector3d.ZAxis);
            m_outputIndex = (OutputGeometry)dict.GetInteger(OutputKey, 0);
        }

        public override ArchivableDictionary Write()
        {
            var dict = base.Write();
            dict.Set(AmountKey, m_amount);
            dict.Set(DirectionKey, m_direction);
            dict.Set(OutputKey, (int)m_outputIndex);
            return dict;
        }
    }
}
