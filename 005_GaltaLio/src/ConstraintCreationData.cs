/*
 * Plain data holder that bundles selected Rhino objects with a constraint type code, radius,
 * offset and an optional LacesObjects reference.
 */
using Callavo;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace GaltaLio
{
    public class ConstraintCreationData
    {
        public List<RhinoObject> Geoms { get; set; }
        public int TypeConstraint = 0;
        public double Radius = 1.0;
        public double Offset = 1.0;
        public LacesObjects LacesObjects = null;
    }
}
