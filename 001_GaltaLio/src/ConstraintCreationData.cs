/*
 * Carries the inputs for creating a constraint: the selected Rhino objects, an integer type, a
 * LacesObjects reference, and radius and offset values that both default to 1.0.
 */
using System.Collections.Generic;
using Callavo;
using Rhino;
using Rhino.Geometry;

namespace GaltaLio
{
    public class ConstraintCreationData
    {
        public List<Rhino.DocObjects.RhinoObject> Geoms { get; set; }
        public int TypeConstraint = 0;
        public LacesObjects LacesObjects = null;
        public double Radius = 1.0;
        public double Offset = 1.0;
    }
}
