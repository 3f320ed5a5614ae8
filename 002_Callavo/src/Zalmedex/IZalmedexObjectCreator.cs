using System;
using Rhino;

namespace Callavo.Zalmedex
{
    /// <summary>
    /// What the companion plug-in's bridge library (Jenotcha.dll, type
    /// Callavo.Zalmedex.ZalmedexObjectCreator, loaded by ZalmedexBridge.Load) makes for
    /// LastFlattenerDialog's Zalmedex-style bake. Each method adds one object to doc and returns its
    /// id, or Guid.Empty when it could not make it.
    /// </summary>
    public interface IZalmedexObjectCreator
    {
        /// <summary>
        /// A notch where the curves curveA and curveB (ids of objects in doc) meet. The two numbers
        /// are the notch parameters the companion plug-in takes (the dialog passes 4, 4).
        /// </summary>
        Guid CreateNotchIntersection(RhinoDoc doc, Guid curveA, Guid curveB, int notchParam1, int notchParam2);

        /// <summary>A mirror of the object obj about the line mirrorLine (ids of objects in doc).</summary>
        Guid CreateMirror(RhinoDoc doc, Guid mirrorLine, Guid obj);
    }
}
