/*
 * Adapts CageDeformer to Rhino's SpaceMorph. When Morph walks a geometry, each MorphPoint call
 * sends one point through the deformer's flat-array Deform with the stored target cage.
 */
using System;
using System.Collections.Generic;

using Rhino.Geometry;
using Rhino.Collections;
using Rhino.DocObjects;

namespace Callavo
{
    public class CageMorph : SpaceMorph, IDisposable
    {
        /// <summary>
        /// The deformer whose native cage and shared target fields each call uses.
        /// </summary>
        private CageDeformer m_cageDeformer;
        private float[] m_targetPointsXYZ;
        private int m_count = 0;

        public CageMorph(CageDeformer other, float[] targetPointsXYZ)
        {
            m_cageDeformer = other;
            m_targetPointsXYZ = targetPointsXYZ;
        }

        public override Rhino.Geometry.Point3d MorphPoint(Rhino.Geometry.Point3d point)
        {
            m_count++;

            var ptArr = new List<GeometryBase>() { new Point(point) }; // input
            string message_out;

            // Do the deformation.  If it is Ok, then return value.
            var ptsOut = m_cageDeformer.Deform(ptArr, m_targetPointsXYZ, out message_out);
            if (ptsOut != null && ptsOut.Count > 0 && ptsOut[0] is Point p)
                return p.Location;

            // If deformation fails, the point is returned unmoved instead of stopping the morph.
            return point;
        }

        public void Dispose()
        {
        }
    }
}
