/*
 * Welds a mesh using an angle threshold held in degrees and edited from a numeric stepper. Apply
 * converts the threshold to radians, welds a copy of the input and returns it. Read, Write and
 * Duplicate carry the threshold along under the weld.angle key.
 */
using System;
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using Eto;
using Eto.Forms;
using Eto.Drawing;

using Callavo;

namespace GaltaLio
{
    class WeldEdgeMod: Modifier
    {
        #region props


        internal double Angle
        {
            get { return m_angleThreshold; }
            set { m_angleThreshold = value; }
        }

        public override Kind ModKind
        {
            get { return Kind.WeldEdge; }
        }

        #endregion

        #region locals
        /// <summary>
        /// Angle threshold in degrees, 60 by default; the stepper allows 0 to 360.
        /// </summary>
        protected double m_angleThreshold = 60;
        #endregion

        #region construction

        public WeldEdgeMod() : base("Weld", Guid.Empty) { }

        public WeldEdgeMod(Guid id): base("Weld", id) { }

        #endregion


        #region duplicate

        public override Modifier Duplicate()
        {
            WeldEdgeMod newMod = base.Duplicate() as WeldEdgeMod;
            newMod.m_angleThreshold = this.m_angleThreshold;
            return newMod;
        }
        #endregion

        public override Mesh Apply(Rhino.RhinoDoc doc, Mesh input)
        {
            // build a copy of the source geometry
            double weldThreshold = RhinoMath.ToRadians(m_angleThreshold);

            // Duplicating keeps the caller's mesh unchanged, since Weld alters the mesh it is
            // called on.
            Mesh weldedMesh = input.DuplicateMesh();

            weldedMesh.Weld(weldThreshold);

            if (weldedMesh == null) return input;

            return weldedMesh;

        }

        #region ui

        public override Control GetUiControl(RhinoDoc doc)
        {
            NumericStepper angleStepper = new NumericStepper()
            {
                DecimalPlaces = 2,
                MinValue = 0.0,
                MaxValue = 360,
                Value = m_angleThreshold
            };

            // Each change sits between BeginEdit and Refresh so it goes through the modifier's
            // edit and refresh path.
            angleStepper.ValueChanged += (s, e) =>
            {
                BeginEdit(doc);
                this.m_angleThreshold = angleStepper.Value;
                Refresh(ModifierOps.Refresh);
            };


            var layout = new ModifierLayout
            {
                Spacing = new Eto.Drawing.Size(2, 2),
                Rows =
                {
                    ModifierLayout.CreateRow(I18n.Tr("Angle"), angleStepper)
                }
            };

            return layout;
        }
        #endregion ui

        #region read / write

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            // A missing key keeps the current threshold, 60 on a new modifier.
            m_angleThreshold = dict.GetDouble("weld.angle", m_angleThreshold);
        }

        public override void Write(ArchivableDictionary dict)
        {
            base.Write(dict);
            dict.Set("weld.angle", m_angleThreshold);
        }
        #endregion read / write

        #region descriptor

        /// <summary>
        /// Ties the display name and description to Kind.WeldEdge; Create builds the instance for a
        /// given id.
        /// </summary>
        public static Modifier.Descriptor ThisDesc = new Modifier.Descriptor
        {
            Name = I18n.Tr("Weld edges"),
            Description = I18n.Tr("Weld all the edges over a certain angle"),
            ModKind = Kind.WeldEdge
        };

        public static Modifier Create(Guid id)
        {
            return new WeldEdgeMod(id);
        }

        #endregion descriptor
    }
}
