/*
 * Produces texture coordinates for Rhino meshes by calling native routines: it packs several UV
 * meshes into one layout, flattens a mesh by angle-based flattening and scales the result to a
 * canvas, or runs ARAP unwrapping step by step through a disposable handle. Mesh data goes out as
 * flat arrays of three floats per vertex and three indices per triangle. Results come back in
 * preallocated float arrays with two values per vertex. Those values are then copied into a mesh's
 * texture coordinates or used as the vertices of a new flat mesh.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Callavo
{
    /// <summary>
    /// Static bridge to the native unwrapping library: each wrapper passes managed arrays in and
    /// reports failure through CallavoNative.Check.
    /// </summary>
    public static class UnwrapUtils
    {
        /// <summary>
        /// The layout calls work as a session. Begin takes the mesh count, push is called once per
        /// mesh, and end closes the session; LayoutMeshes issues them in exactly that order.
        /// </summary>
        [DllImport(CallavoNative.LibraryName)]
        static extern int bkBeginUvLayout(int meshCount, uint imageSize, uint padding);

        [DllImport(CallavoNative.LibraryName)]
        static extern int bkEndUvLayout();

        [DllImport(CallavoNative.LibraryName)]
        static extern int bkPushUvLayoutMesh(float[] uvcoords, int vertexCount, int[] triangles, int triangleCount);

        /// <summary>
        /// The id of the created native unwrapper is written into the first element of outArapId.
        /// </summary>
        [DllImport(CallavoNative.LibraryName)]
        internal static extern int bkArapUnwrapperCreate(float[] vertices, int vertexCount, int[] triangles, int triangleCount, float[] pinnedPosition, uint[] pinnedVerts, int pinnedCount, float[] outTextureCoords, bool useReunwrap, float canvasSize, int[] outArapId);

        [DllImport(CallavoNative.LibraryName)]
        internal static extern int bkArapUnwrapperChangePinPositions(int arapId, uint[] indexes, float[] positions, uint count);

        [DllImport(CallavoNative.LibraryName)]
        internal static extern int bkArapUnwrapperStep(int arapId, float[] step);

        [DllImport(CallavoNative.LibraryName)]
        internal static extern int bkArapUnwrapperGetErrors(int arapId, StringBuilder outErrors, int maxErrorStringSize);

        [DllImport(CallavoNative.LibraryName)]
        internal static extern int bkArapUnwrapperDestroy(int arapId);

        [DllImport(CallavoNative.LibraryName)]
        internal static extern int bkAngleBasedFlattening(float[] vertices, int vertexCount, int[] triangles, int triCount, int inIterations, float[] outUvs);

        /// <summary>
        /// Returns false without any native call when the summed UV area is too large. Otherwise
        /// only the begin and end results decide the return value.
        /// </summary>
        public static bool LayoutMeshes(List<UvMesh> uvMeshes, System.UInt32 imagesize, System.UInt32 padding)
        {
            //sum of the areas
            double sum = 0.0;

            foreach (UvMesh um in uvMeshes)
                sum += um.GetArea();

            //check if the sum is not larger than two units
            if (sum > 2.0)
            {
                Log.Warn("Layout mesh uv area is too big to fit into udim: " + sum.ToString());
                return false;
            }

            if (CallavoNative.Check(bkBeginUvLayout(uvMeshes.Count, imagesize, padding)) == false)
                return false;

            for (int i = 0; i < uvMeshes.Count; i++)
            {
                CallavoNative.Check(bkPushUvLayoutMesh(uvMeshes[i].Uvs, uvMeshes[i].VertexCount, uvMeshes[i].Triangles, uvMeshes[i].TriangleCount));
            }

            if (CallavoNative.Check(bkEndUvLayout()) == false)
                return false;

            return true;
        }

        /// <summary>
        /// Fills the uv coordinates of a mesh to a square canvas size
        /// </summary>
        public static bool GenerateTexCoords(Mesh input, double canvasSize, int iterations)
        {
            // The returned list holds one point per input vertex, in vertex order. The loop below
            // relies on that to index texs by vertex.
            var texs = AngleBasedFlattening(input, canvasSize, iterations);

            if (texs == null)
                return false;

            // Clearing first keeps exactly one texture coordinate per vertex, in the same order as
            // the vertices.
            input.TextureCoordinates.Clear();
            for (int i = 0; i < input.Vertices.Count; i++)
            {
                var uv = texs[i];
                input.TextureCoordinates.Add(uv.X, uv.Y);
            }

            //Some post compack
            input.Compact();
            input.RebuildNormals();

            // Validation problems are only logged. The method still returns true after the
            // coordinates have been written.
            if (input.IsValidWithLog(out var log) == false)
                Log.Warn("Some errors while unwrapping: " + log);

            return true;
        }

        /// <summary>
        /// Maps 3D mesh to 2D plane
        /// </summary>
        public static Mesh Generate2DParametrization(Mesh input, int iterations, TextProgressReporter reporter = null)
        {
            float[] vertices = input.Vertices.ToFloatArray();
            int[] triangles = input.Faces.ToIntArray(true);
            // Two floats (u, v) per vertex. The Arap handle keeps this same array and writes into
            // it on every Step.
            var uvs = new float[input.Vertices.Count * 2];

            // No pinned vertices are passed and the canvas size is 1.0. When the using block ends,
            // uvs holds the result of the last step and the native object is released.
            using (var arap = Arap.Create(vertices, input.Vertices.Count, triangles, triangles.Length / 3, Array.Empty<float>(), Array.Empty<uint>(), uvs, false, 1.0))
            {
                // A failed native create makes the whole method return null, without running any
                // steps.
                if (arap == null)
                    return null;
                for (int i = 0; i < iterations; i++)
                {
                    arap.Step();

                    if (reporter != null)
                        reporter(I18n.Tr("Unwrapping") + " " + (i + 1).ToString() + "/" + iterations.ToString());
                }
            }

            // Builds a flat copy in which each vertex lies at its (u, v) with z = 0 and also
            // carries that pair as its texture coordinate. The input faces are copied unchanged,
            // so their vertex indices still match the new vertices.
            Mesh mesh = new Mesh();

            for (int i = 0; i < input.Vertices.Count; i++)
            {
                mesh.Vertices.Add(uvs[i * 2 + 0], uvs[i * 2 + 1], 0.0f);
                mesh.TextureCoordinates.Add(uvs[i * 2 + 0], uvs[i * 2 + 1]);
            }

            mesh.Faces.AddFaces(input.Faces);

            //Some post compack
            mesh.Compact();
            mesh.RebuildNormals();

            if (mesh.IsValidWithLog(out var log) == false)
                Log.Warn("Some errors while unwrapping: " + log);

            return mesh;
        }

        public static List<Point2d> AngleBasedFlattening(Mesh input, double canvasSize, int maxIteartions)
        {
            float[] vertices = input.Vertices.ToFloatArray();
            int[] triangles = input.Faces.ToIntArray(true);
            // Only the first two floats per vertex are read back after the call.
            var uvs = new float[vertices.Length * 2];

            if (AngleBasedFlattening(vertices, triangles, canvasSize, maxIteartions, ref uvs) == false)
                return null;

            List<Point2d> texs = new List<Point2d>();
            for (int i = 0; i < input.Vertices.Count; i++)
                texs.Add(new Point2d(uvs[i * 2 + 0], uvs[i * 2 + 1]));

            return texs;
        }

        /// <summary>
        /// Vertex and triangle counts come from the array lengths divided by three. The outUvs
        /// array must already be allocated, because the native call fills it in place.
        /// </summary>
        public static bool AngleBasedFlattening(float[] verts, int[] tris, double canvasSize, int maxIterations, ref float[] outUvs)
        {
            var triCount = tris.Length / 3;
            var vertCount = verts.Length / 3;

            if (CallavoNative.Check(bkAngleBasedFlattening(verts, vertCount, tris, triCount, maxIterations, outUvs)) == false)
                return false;

            //compute texel density from the vertex positions
            //then compute multipler to fit all texels with specified texel density to given canvas dimensions
            var density = Convert.ToSingle(MeshUtils.MeasureTexelDensity(verts, tris, outUvs)) / Convert.ToSingle(canvasSize);

            // Every u and v is multiplied by the measured texel density divided by canvasSize. For
            // instance, a measured value of 512 with a canvas of 1024 gives a factor of 0.5, so
            // (1.0, 0.4) becomes (0.5, 0.2).
            for (int i = 0; i < vertCount; i++)
            {
                outUvs[i * 2 + 0] *= density;
                outUvs[i * 2 + 1] *= density;
            }

            return true;
        }

        /// <summary>
        /// Replaces all of dest's texture coordinates with src's, in the same order. The count is
        /// not compared with dest's vertex count.
        /// </summary>
        public static void CopyTexCoord(Mesh dest, Mesh src)
        {
            dest.TextureCoordinates.Clear();

            for (int i = 0; i < src.TextureCoordinates.Count; i++)
                dest.TextureCoordinates.Add(src.TextureCoordinates[i]);
        }

        /// <summary>
        /// Managed wrapper around a native ARAP unwrapper object.
        /// </summary>
        public class Arap : IDisposable
        {
            /// <summary>
            /// m_id is the native handle. m_uvs is the very array the caller passed as
            /// outTextureCoords, so each Step writes its results where the caller can read them.
            /// </summary>
            readonly int m_id;
            readonly float[] m_uvs;

            private Arap(int id, float[] uvs)
            {
                m_id = id;
                m_uvs = uvs;
            }

            /// <summary>
            /// The pin count is taken from pinnedVerts and is zero when pinnedVerts is null. The
            /// method returns null if the native create fails.
            /// </summary>
            public static Arap Create(float[] vertices, int vertexCount, int[] triangles, int triangleCount, float[] pinnedPosition, uint[] pinnedVerts, float[] outTextureCoords, bool useReunwrap, double inCanvasSize)
            {
                int pinnedCount = 0;

                if (pinnedVerts != null)
                    pinnedCount = pinnedVerts.Length;

                int[] createParam = new int[1];
                float canvasSize = Convert.ToSingle(inCanvasSize);
                if (CallavoNative.Check(bkArapUnwrapperCreate(vertices, vertexCount, triangles, triangleCount, pinnedPosition, pinnedVerts, pinnedCount, outTextureCoords, useReunwrap, canvasSize, createParam)) == false)
                    return null;

                return new Arap(createParam[0], outTextureCoords);
            }


            /// <summary>
            /// The count sent to native code is the length of indexes.
            /// </summary>
            public void ChangePinPosition(uint[] indexes, float[] positions)
            {
                CallavoNative.Check(bkArapUnwrapperChangePinPositions(m_id, indexes, positions, Convert.ToUInt32(indexes.Length)));
            }

            public void Step()
            {
                CallavoNative.Check(bkArapUnwrapperStep(m_id, m_uvs));
            }

            /// <summary>
            /// The error text goes into a buffer of CallavoNative.StringSize characters. An empty
            /// string is returned when the native call reports failure.
            /// </summary>
            public string GetError()
            {
                var error = new StringBuilder(CallavoNative.StringSize);

                if (CallavoNative.Check(bkArapUnwrapperGetErrors(m_id, error, error.Capacity)))
                    return error.ToString();

                return string.Empty;
            }

            /// <summary>
            /// The native object is destroyed only for ids of zero or above. The result of the
            /// destroy call is not checked.
            /// </summary>
            public void Dispose()
            {
                if (m_id > -1)
                    bkArapUnwrapperDestroy(m_id);
            }
        }
    }
}
