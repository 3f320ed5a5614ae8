using Eto.Forms;

using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;

using Rhino;
using Callavo;
using Rhino.Runtime;
using System.IO.Compression;
using Rhino.DocObjects.Tables;

namespace GaltaLio
{
    /// <summary>
    /// Operations applied to all selected objects at once.
    /// </summary>
    public enum ModifierMultiObjOps
    {
        BakeAll,
        CopyAndBakeAll,
        RemoveAll,
        Activate,
        Deactivate
    }

    /// <summary>
    /// Commands on a single modifier's stack entry. The All variants fan out across objects.
    /// </summary>
    public enum ModifierOps
    {
        Add,
        Remove,
        RemoveAll,
        Refresh,            // refresh preview
        Edit,               // edit settings
        ToggleActive,       // enable / disable
        Bake,               // store mesh, delete mod and sidecar data
        BakeAll,            // same operation on all objects
        CopyAndBake,        // bake but create a new mesh
        CopyAndBakeAll,     // same operation on all objects
        Duplicate,          // duplicate modifier 
        MoveUp,             // move to one up in the list
        MoveDown,           // move to one down in list
        MoveToTop,          // move to stack to the top of the list
        MoveToBottom,       // move it to the bottom
        /// <summary>
        /// Hands this modifier's vertex group to a limit surface modifier.
        /// </summary>
        ApplyToLimitSrf,    // applies its vertex group to a LimiteSrfModifier
        ApplyToControlNet,  // applies its vertex group to a ControlNetModifier
        AddDigitalTexture,  // mask modifiers
        EditDigitalTexture,
        RefreshDigitalTexture,
        EditAndRegenerateMask,
        RotateDigitalTexture
    }
}
