/*
 * Contract for types that compute a mesh from a Rhino document object.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Callavo
{
    public interface IModifierApplier
    {
        Mesh ComputeModifierMesh(RhinoObject obj);
    }
}
