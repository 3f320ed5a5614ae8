/*
 * Splits mesh edges whose angle is above a threshold. The threshold, UI, saving and copying come
 * from WeldEdgeMod, and this class changes only the kind, the name and Apply.
 */
using Callavo;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;
using System;

namespace GaltaLio
{
    class UnweldEdgeMod : WeldEdgeMod
    {
        public override Kind ModKind => Kind.UnweldEdge;

        public static Modifier Create(Guid id)
        {
            return new UnweldEdgeMod(id);
        }

        public UnweldEdgeMod() : base(Guid.Empty)
        {
            Name = "Unweld";
        }

        public UnweldEdgeMod(Guid id) : base(id)
        {
            Name = "Unweld";
        }

        public override Modifier Duplicate()
        {
            return base.Duplicate();
        }

        public override Mesh Apply(RhinoDoc doc, Mesh input)
        {
            // m_angleThreshold is held in degrees, and Mesh.Unweld takes radians.
            double angleRad = RhinoMath.ToRadians(m_angleThreshold);

            // Unweld works in place, so the input is copied first and stays unchanged.
            Mesh current_mesh = input.DuplicateMesh();
            current_mesh.Unweld(angleRad, true);
            if (current_mesh == null)
                return input;
            return current_mesh;
        }

        public static Descriptor ThisDesc = new Descriptor()
        {
            Name = I18n.Tr("Unweld edges"),
            Description = I18n.Tr("Unweld all the edges over a certain angle"),
            ModKind = Kind.UnweldEdge
        };
    }
}
