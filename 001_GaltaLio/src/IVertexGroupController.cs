/*
 * Defines an object holding vertex group ids and an invert flag, and able to append vertex group
 * UI.
 */
using System;
using Eto.Forms;
using Rhino;

namespace GaltaLio
{
    public interface IVertexGroupController
    {
        Guid[] GroupsIds { get; set; }

        bool Invert { get; set; }

        void AppendVertexGroupUI(Guid objId, TableLayout control, RhinoDoc doc);
    }
}
