/*
 * Geometry helpers that place a flat rectangular mesh in 3D and deform it to follow pairs of
 * sample points. MeshGenerationData holds the rectangle size and the transforms. Meshes are built
 * in local rectangle coordinates with texture coordinates scaled to 0..1 across the rectangle.
 * They are then moved by ToCPlane, Translation, Rotation and Scale, in that order. DeformMesh
 * moves the mesh toward the mapping keys, either by snapping vertices that sit on mapping values
 * or by morphing. GetPointOnOriginalMesh uses the deformed mesh's texture coordinates to find the
 * matching point on the undeformed placement.
 */
using System.Collections.Generic;

using Rhino;
using Rhino.Geometry;

using System.Linq;
using Callavo;

namespace GaltaLio
{
    internal class DeformScanUtils
    {
        /// <summary>
        /// Compared against squared distances, so the matching radius is about 0.00316 in model
        /// units.
        /// </summary>
        internal static readonly double Eps = 0.00001d;
        internal class MeshGenerationData
        {
            /// <summary>
            /// These transforms start as identity. ToWorldXY and ToCPlane have no initializer and
            /// must be assigned before use.
            /// </summary>
            public Transform Translation = Transform.Identity, Rotation = Transform.Identity, Scale = Transform.Identity;
            public double ScaleFactor = 1d;
            public Transform ToWorldXY, ToCPlane;
            public Point2d Size;
            public Curve RectangleCurve;
        }

        /// <summary>
        /// Triangulates the size rectangle with edges near edgeLen, adds texture coordinates and
        /// moves the mesh into its 3D placement.
        /// </summary>
        internal static Mesh GenHomogeneouslyTriangulatedMesh(MeshGenerationData data, double edgeLen)
        {
            // Converts the edge length to local units before scaling, e.g. edgeLen 2 with
            // ScaleFactor 4 gives 0.5.
            double length = edgeLen / data.ScaleFactor;

            //compute a TRITESS compatible outer boundary for the mesh
            Point3d origin = Point3d.Origin;
            double x = data.Size.X;
            double y = data.Size.Y;
            // Closed rectangle from the origin to (x, y), with the first point repeated to close
            // it.
            Polyline outer = new Polyline(new List<Point3d> { origin
                                                            , new Point3d(origin.X + x, origin.Y, 0d)
                                                            , new Point3d(origin.X + x, origin.Y + y, 0d)
                                                            , new Point3d(origin.X, origin.Y + y, 0d)
                                                            , origin });

            PolylineCurve outerCrv = outer.ToPolylineCurve();

            Mesh rectangularMesh = AM_API.TriangulateMesh(outerCrv, new List<Curve>(), new List<Curve>(), length, out _, true);
            // Texture coordinates are set while the vertices are still in local rectangle
            // coordinates, so they stay within 0..1.
            SetTextureCoordinates(ref rectangularMesh, x, y);

            // transform the mesh from local cplane to world

            rectangularMesh.Transform(data.ToCPlane);
            // Order matters: translation, then rotation, then scale, matching to3d in
            // GenMeshWithSamplesAsVertices and the steps in GetPointOnOriginalMesh.
            rectangularMesh.Transform(data.Translation);
            rectangularMesh.Transform(data.Rotation);
            rectangularMesh.Transform(data.Scale);

            return rectangularMesh;
        }

        /// <summary>
        /// Rebuilds the flat mesh so that the mapped points, the rectangle corners and an optional
        /// extra point become its vertices. It then applies the same placement as
        /// GenHomogeneouslyTriangulatedMesh.
        /// </summary>
        internal static Mesh GenMeshWithSamplesAsVertices(MeshGenerationData data, Dictionary<Point3d, Point3d> mapping, Point3d newOriginalPoint)
        {
            //transform mapping 
            Point3d origin = Point3d.Origin;

            List<Point3d> points = new List<Point3d> { origin
                                                            , new Point3d(origin.X + data.Size.X, origin.Y, 0d)
                                                            , new Point3d(origin.X + data.Size.X, origin.Y + data.Size.Y, 0d)
                                                            , new Point3d(origin.X, origin.Y + data.Size.Y, 0d)
                                                            , origin};

            //reverse transformation, we need to be on the flat rectangle 
            var mapping1 = new Dictionary<Point3d, Point3d>();
            // In RhinoCommon, A * B applies B first, so this equals Translation, then Rotation,
            // then Scale.
            Transform to3d = data.Scale * data.Rotation * data.Translation;
            // If the inverse cannot be computed, a message is printed and identity is used, so the
            // points are not moved back into the flat rectangle.
            if (!to3d.TryGetInverse(out Transform to2d))
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot compute inverse matrix for transformation"));
                to2d = Transform.Identity;
            }

            // Point3d is a struct, so k and v are copies and the caller's dictionary is unchanged.
            // If two keys transform to the same point, the later pair overwrites the earlier one.
            foreach (var pair in mapping)
            {
                var k = pair.Key;
                var v = pair.Value;
                k.Transform(to2d);
                v.Transform(to2d);
                k.Transform(data.ToWorldXY);
                v.Transform(data.ToWorldXY);

                mapping1[k] = v;


            }

            // Only the transformed values and the corners become vertices; the keys are dropped.
            // The origin appears twice in points.
            List<Point3d> mapped = new List<Point3d>(mapping1.Values);
            mapped.AddRange(points);
            // Point3d.Unset means no extra point.
            if (newOriginalPoint != Point3d.Unset)
            {
                newOriginalPoint.Transform(to2d);
                newOriginalPoint.Transform(data.ToWorldXY);
                mapped.Add(newOriginalPoint);
            }

            // Tessellates the points with no edges or holes, projected onto the WorldXY plane.
            Mesh mesh = Mesh.CreateFromTessellation(mapped, new List<List<Point3d>>(), Plane.WorldXY, false);
            SetTextureCoordinates(ref mesh, data.Size.X, data.Size.Y);
            mesh.Transform(data.ToCPlane);
            mesh.Transform(to3d);
            return mesh;

        }


        /// <summary>
        /// Returns a copy of the mesh in which each vertex within Eps (squared distance) of a
        /// mapping value moves to that value's key. The first match wins, and vertices with no
        /// match keep their position. The cost is vertices × mapping entries.
        /// </summary>
        private static Mesh DeformTessellatedMesh(Mesh mesh, Dictionary<Point3d, Point3d> mapping)
        {

            Mesh newMesh = mesh.DuplicateMesh();
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                Point3f point = mesh.Vertices[i];
                foreach (var pair in mapping)
                {
                    Point3d k = pair.Key;
                    if (pair.Value.DistanceToSquared(point) < Eps)
                    {
                        newMesh.Vertices[i] = new Point3f((float)k.X, (float)k.Y, (float)k.Z);
                        break;
                    }
                }
            }
            return newMesh;
        }




        /// <summary>
        /// Blends the four corner texture coordinates of the face using the point's T weights. For
        /// example, T (0.5, 0.5, 0, 0) gives the midpoint of the A–B edge in UV space.
        /// </summary>
        internal static Point3d GetPointOnOriginalMesh(MeshGenerationData data, Mesh deformedMesh, MeshPoint pointOnDeformed)
        {
            MeshFace face = deformedMesh.Faces[pointOnDeformed.FaceIndex];
            Point2f a = deformedMesh.TextureCoordinates[face.A];
            Point2f b = deformedMesh.TextureCoordinates[face.B];
            Point2f c = deformedMesh.TextureCoordinates[face.C];
            Point2f d = deformedMesh.TextureCoordinates[face.D];
            float x = a.X * (float)pointOnDeformed.T[0]
                    + b.X * (float)pointOnDeformed.T[1]
                    + c.X * (float)pointOnDeformed.T[2]
                    + d.X * (float)pointOnDeformed.T[3];
            float y = a.Y * (float)pointOnDeformed.T[0]
                    + b.Y * (float)pointOnDeformed.T[1]
                    + c.Y * (float)pointOnDeformed.T[2]
                    + d.Y * (float)pointOnDeformed.T[3];

            //texture to local cplane
            var point = new Point3d(x * data.Size.X, y * data.Size.Y, 0);


            //local cplane to 3d
            point.Transform(data.ToCPlane);
            // Same placement order as GenHomogeneouslyTriangulatedMesh, so the result lies on the
            // undeformed mesh.
            point.Transform(data.Translation);
            point.Transform(data.Rotation);
            point.Transform(data.Scale);
            return point;

        }


        /// <summary>
        /// Rotates about firstPointTarget by the angle between the two directions, around their
        /// cross product. This turns the direction toward secondPointOriginal onto the direction
        /// toward secondPointTarget.
        /// </summary>
        internal static Transform ComputeRotation(Point3d firstPointTarget, Point3d secondPointOriginal, Point3d secondPointTarget)
        {
            Vector3d vectOriginal = new Vector3d(secondPointOriginal - firstPointTarget);
            Vector3d vectTarget = new Vector3d(secondPointTarget - firstPointTarget);
            double angle = Vector3d.VectorAngle(vectOriginal, vectTarget);
            Vector3d axis = Vector3d.CrossProduct(vectOriginal, vectTarget);
            return Transform.Rotation(angle, axis, firstPointTarget);
        }

        /// <summary>
        /// With samplesAsVertices, the mesh can first be rebuilt from the samples (rigenerate), and
        /// matching vertices are then snapped to their keys. Otherwise MeshUtils.MorphMesh morphs
        /// the whole mesh from the mapping values to the mapping keys.
        /// </summary>
        internal static Mesh DeformMesh(Mesh originalMesh, MeshGenerationData data, bool samplesAsVertices, Dictionary<Point3d, Point3d> mapping, bool rigenerate = false)
        {

            Mesh deformedMesh;
            if (samplesAsVertices)
            {
                if (rigenerate)
                    originalMesh = GenMeshWithSamplesAsVertices(data, mapping, Point3d.Unset);
                deformedMesh = DeformTessellatedMesh(originalMesh, mapping);
            }
            else
            {

                deformedMesh = MeshUtils.MorphMesh(originalMesh,
                    new List<Point3d>(mapping.Values),
                    new List<Point3d>(mapping.Keys), 3, 0.1);
            }
            return deformedMesh;
        }

        /// <summary>
        /// Appends u = x / width and v = y / height for each vertex, e.g. x 20 with width 40 gives
        /// u 0.5. Existing coordinates are kept, so the list must start empty to line up with the
        /// vertices.
        /// </summary>
        static void SetTextureCoordinates(ref Mesh rectangularMesh, double width, double height)
        {
            double fromWidth = 1d / width;
            double fromHeight = 1d / height;
            for (int i = 0; i < rectangularMesh.Vertices.Count; i++)
            {
                Point3f item = rectangularMesh.Vertices[i];
                double u = item.X * fromWidth;
                double v = item.Y * fromHeight;
                rectangularMesh.TextureCoordinates.Add(u, v);
            }
        }













    }


}
