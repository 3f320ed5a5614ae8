/*
 * Pushes a mesh away from curves in the document, which are stored as object ids and used as
 * guides. The ids are chosen through an interactive pick in the settings panel and kept in a list.
 * The list is copied when the modifier is duplicated and saved in the archive. Apply resolves the
 * ids against the document on every run, so deleted or non-curve objects drop out. Radius and push
 * amount come from two steppers and go straight to MeshUtils.DodgeCurves.
 */
using System;
using System.Collections.Generic;
using Callavo;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace GaltaLio
{
    /// <summary>
    /// A modifier that pushes a surface using curves in the document as guides
    /// </summary>
    public class DodgeCurveMod : Modifier
    {
        /// <summary>
        /// Archive keys shared by Read and Write.
        /// </summary>
        const string CurvesKey = "dodge.crvs";
        const string RadiusKey = "dodge.radius";
        const string PushAmountKey = "dodge.pushamount";
        /// <summary>
        /// Holds object ids, not geometry, so each Apply fetches the curves' current shapes from
        /// the document.
        /// </summary>
        List<Guid> m_curves = new List<Guid>();
        double m_radius = 10.0;
        double m_pushAmount = 1.0;

        public DodgeCurveMod() : base("Dodge curve", Guid.Empty) { }
        public DodgeCurveMod(Guid id) : base("Dodge curve", id) { }

        public override Kind ModKind => Kind.DodgeCurve;

        public static Modifier Create(Guid id)
        {
            return new DodgeCurveMod(id);
        }

        public List<Guid> Curves
        {
            get { return m_curves; }
            set { m_curves = value; }
        }

        public double Radius
        {
            get { return m_radius; }
            set { m_radius = value; }
        }

        public double PushAmount
        {
            get { return m_pushAmount; }
            set { m_pushAmount = value; }
        }

        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            // The stored push amount is negated and narrowed to float, so 1.0 becomes -1f.
            float pushAmount = (float)-m_pushAmount;
            List<Curve> curves = new List<Curve>();
            for (int i = 0; i < m_curves.Count; i++)
            {
                // Ids whose object is gone or is not a curve are skipped; if none remain, an empty
                // list is passed on.
                Curve curve = doc.Objects.FindGeometry(m_curves[i]) as Curve;
                if (curve != null)
                    curves.Add(curve);
            }
            return MeshUtils.DodgeCurves(input, pushAmount, curves, m_radius);
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            Button pickButton = new Button();
            pickButton.Text = CommonUtils.GetPickButtonText(doc, m_curves, I18n.Tr("Target Curves"));
            pickButton.Image = Resources.PickIcon;
            pickButton.Click += OnPickCurvesClicked;

            // No minimum or maximum is set on these steppers, so the control's own limits apply,
            // and values are shown to one decimal place.
            NumericStepper radius = new NumericStepper();
            radius.Value = m_radius;
            radius.DecimalPlaces = 1;
            radius.ValueChanged += (s,e) =>
            {
                m_radius = radius.Value;
                Refresh(ModifierOps.Refresh);
            };

            NumericStepper pushAmountStepper = new NumericStepper();
            pushAmountStepper.Value = m_pushAmount;
            pushAmountStepper.DecimalPlaces = 1;
            pushAmountStepper.ValueChanged += (s, e) =>
            {
                m_pushAmount = pushAmountStepper.Value;
                Refresh(ModifierOps.Refresh);
            };

            var layout = new ModifierLayout()
            {
                Rows =
                {
                    ModifierLayout.CreateRow(I18n.Tr("Pick"), pickButton),
                    ModifierLayout.CreateRow(I18n.Tr("Radius"), radius),
                    ModifierLayout.CreateRow(I18n.Tr("Push amount"), pushAmountStepper),
                }
            };
            return layout;
        }

        private void OnPickCurvesClicked(object sender, EventArgs e)
        {
            using (var getCurves = new Rhino.Input.Custom.GetObject())
            {
                getCurves.SetCommandPrompt(I18n.Tr("Select the curves to dodge"));
                getCurves.GeometryFilter = Rhino.DocObjects.ObjectType.Curve;
                getCurves.DisablePreSelect();
                // At least one object must be picked and there is no upper limit. Cancelling, or
                // any other result, returns before the stored list is touched.
                var res = getCurves.GetMultiple(1, 0);
                if (res != Rhino.Input.GetResult.Object)
                {
                    return;
                }
                // Save the curves
                RhinoDoc doc = null;
                // Picked curves replace the ones already stored, and each id is kept only once.
                m_curves.Clear();
                for (int i = 0; i < getCurves.ObjectCount; i++)
                {
                    var objRef = getCurves.Object(i);
                    // The document is taken from the picked objects. Because GetMultiple requires
                    // at least one pick, doc is set before it is used below.
                    doc = objRef.Object().Document;
                    if (!m_curves.Contains(objRef.ObjectId))
                        m_curves.Add(objRef.ObjectId);
                }
                // Picking changed the selection, so the owner object is selected again.
                doc.Objects.Select(this.OwnerId);
            }
            Refresh(ModifierOps.Refresh);
        }

        public override Modifier Duplicate()
        {
            DodgeCurveMod mod = base.Duplicate() as DodgeCurveMod;
            // A new list is made so the copy and the original do not share the same id list.
            mod.m_curves = new List<Guid>(m_curves);
            mod.m_radius = m_radius;
            mod.m_pushAmount = m_pushAmount;
            return mod;
        }

        public static Modifier.Descriptor ThisDesc = new Modifier.Descriptor
        {
            Name = I18n.Tr("Dodge curve"),
            Description = I18n.Tr("Push a surface using a set of curves"),
            ModKind = Kind.DodgeCurve
        };

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            m_radius = dict.GetDouble(RadiusKey, m_radius);
            m_pushAmount = dict.GetDouble(PushAmountKey, m_pushAmount);
            // If the key exists but does not hold a Guid array, Read returns early and keeps the
            // current curves; radius and push amount have already been read by then.
            if (dict.ContainsKey(CurvesKey))
            {
                Guid[] curves = dict[CurvesKey] as Guid[];
                if (curves == null)
                    return;

                m_curves.Clear();
                foreach (Guid id in curves)
                    m_curves.Add(id);
            }
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            // The list is stored under the same key that Read checks.
            dict.Set(CurvesKey, m_curves);
            dict.Set(RadiusKey, m_radius);
            dict.Set(PushAmountKey, m_pushAmount);
        }
    }
}
