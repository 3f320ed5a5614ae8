/*
 * Adapts a Remapper to Rhino's SpaceMorph, so Rhino's Morph can deform breps and surfaces one
 * point at a time through RemapPoint. When built from two meshes it uses the Skinning strategy if
 * their vertex and face counts both match, and keeps UvMap otherwise. Prepare, Smooth and Strategy
 * forward to the wrapped remapper.
 */
using Rhino;
using Rhino.Geometry;
using System;
using System.Linq;

namespace Callavo
{
    public class RemapperMorph : SpaceMorph, IDisposable
    {
        private Remapper m_remapper;
        private int m_count;

        public RemapperMorph(Remapper other)
        {
            m_remapper = other;
        }


        public RemapperMorph(Mesh source, Mesh target, double tolerance, float edgeLength = 1e-1f)
        {
            m_remapper = new Remapper(tolerance, edgeLength);
            m_remapper.SetSourceMesh(source);
            m_remapper.SetTargetMesh(target);

            if (source.Vertices.Count == target.Vertices.Count && source.Faces.Count == target.Faces.Count)
            {
                m_remapper.SetStrategy(Remapper.Strategy.Skinning);
            }
        }

        public Boolean Prepare()
        {
            return m_remapper.Prepare();
        }

        public Boolean Smooth
        {
            set
            {
                m_remapper.SetSmooth(value);
            }
        }
        public Remapper.Strategy Strategy
        {
            set
            {
                m_remapper.SetStrategy(value);
            }
        }

        /// <summary>
        /// Brep and Surface inputs are morphed and return true. Any other type logs the MorphPoint
        /// call count and returns false; the count is reset on each call.
        /// </summary>
        public Boolean MorhpBrep(GeometryBase geo)
        {
            m_count = 0;
            switch (geo)
            {
                case Brep m: Morph(m); return true;
                case Surface m: Morph(m); return true;
            }

            Log.Info($"Remap morph call count: {m_count.ToString()}");
            return false;
        }

        /// <summary>
        /// A point the native side fails on stays where it was, rather than aborting the whole
        /// morph.
        /// </summary>
        public override Point3d MorphPoint(Point3d point)
        {
            m_count++;
            Point3d result = m_remapper.RemapPoint(point);
            if (result == Point3d.Unset)
            {
                return point;
            }
            return result;
        }

        public void Dispose()
        {

        }
    }
}
