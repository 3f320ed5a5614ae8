/*
 * Calls a native library for three kinds of UV work: ARAP unwrapping run step by step, angle-based
 * flattening scaled to a canvas, and packing several UV meshes into one layout. Arap keeps the
 * native unwrapper's id together with the managed UV array the solver fills.
 * Generate2DParametrization uses Arap to build a flat mesh. GenerateTexCoords uses angle-based
 * flattening to rewrite a mesh's texture coordinates. LayoutMeshes must call begin, then one push
 * per mesh, then end, in that order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Callavo
{
    /// <summary>
    /// Managed wrappers over the native unwrapping library; every native call returns a status that
    /// CallavoNative.Check tests.
    /// </summary>
    public static class UnwrapUtils
    {
        public class Arap : IDisposable
        {
            /// <summary>
            /// Native unwrapper handle; Dispose destroys it only when it is zero or above.
            /// </summary>
            readonly int m_id;
            /// <summary>
            /// The same array the caller passed to Create as outTextureCoords, so callers read the
            /// current UVs from their own array after each Step.
            /// </summary>
            readonly float[] m_uvs;

            Arap(int id, float[] uvs)
            {
                m_id = id;
                m_uvs = uvs;
            }

            public static Arap Create(float[] vertices, int vertexCount, int[] triangles, int triangleCount, 
                float[] pinnedPosition, uint[] pinnedVerts, float[] outTextureCoords, bool useReunwrap, double inCanvasSize)
            {
                // A null pin array counts as zero pins.
                int pinnedCount = 0;
                if (pinnedVerts != null)
                    pinnedCount = pinnedVerts.Length;

                // One-element array through which the native create call returns the new unwrapper
                // id.
                int[] id = new int[1];
                float canvasSize = Convert.ToSingle(inCanvasSize);
                var ret = bkArapUnwrapperCreate(vertices, vertexCount, triangles, triangleCount, 
                    pinnedPosition, pinnedVerts, pinnedCount, outTextureCoords, useReunwrap, canvasSize, id);
                // On a failed status no Arap is built, so callers must handle null.
                if (!CallavoNative.Check(ret))
                    return null;

                return new Arap(id[0], outTextureCoords);
            }

            public void ChangePinPosition(uint[] indexes, float[] positions)
            {
                // The pin count comes from indexes, and positions is passed unchanged.
                uint count = Convert.ToUInt32(indexes.Length);
                var ret = bkArapUnwrapperChangePinPositions(m_id, indexes, positions, count);
                CallavoNative.Check(ret);
            }

            public void Step()
            {
                var ret = bkArapUnwrapperStep(m_id, m_uvs);
                CallavoNative.Check(ret);
            }

            public string GetError()
            {
                // Buffer of 1048576 characters; its capacity is passed as the most the native side
                // may write. A failed status yields an empty string rather than partial text.
                var errorStr = new StringBuilder(1048576);
                var ret = bkArapUnwrapperGetErrors(m_id, errorStr, errorStr.Capacity);
                if (CallavoNative.Check(ret))
                    return errorStr.ToString();

                return string.Empty;
            }

            public void Dispose()
            {
                if (m_id > -1)
                    bkArapUnwrapperDestroy(m_id);
            }
        }

        #region unwrapping using Native library ABF, as well as UDIM layout

        [DllImport("libCallavoNative2026.2.3.dylib")]
        static extern int bkBeginUvLayout(int meshCount, uint imageSize, uint padding);

        [DllImport("libCallavoNative2026.2.3.dylib")]
        static extern int bkEndUvLayout();

        [DllImport("libCallavoNative2026.2.3.dylib")]
        static extern int bkPushUvLayoutMesh(float[] uvcoords, int vertexCount, int[] triangles, int triangleCount);

        [DllImport("libCallavoNative2026.2.3.dylib")]
        internal static extern int bkArapUnwrapperCreate(float[] vertices, int vertexCount, int[] triangles, int triangleCount,
            float[] pinnedPosition, uint[] pinnedVerts, int pinnedCount,  float[] outTextureCoords,  bool useReunwrap, float canvasSize, int[] outArapId);

        [DllImport("libCallavoNative2026.2.3.dylib")]
        internal static extern int bkArapUnwrapperChangePinPositions(int arapId, uint[] indexes, float[] positions, uint count);

        [DllImport("libCallavoNative2026.2.3.dylib")]
        internal static extern int bkArapUnwrapperStep(int arapId, float[] step);

        [DllImport("libCallavoNative2026.2.3.dylib")]
        internal static extern int bkArapUnwrapperGetErrors(int arapId, StringBuilder outErrors, int maxErrorStringSize);

        [DllImport("libCallavoNative2026.2.3.dylib")]
        internal static extern int bkArapUnwrapperDestroy(int arapId);


        [DllImport("libCallavoNative2026.2.3.dylib")]
        internal static extern int bkAngleBasedFlattening(float[] vertices, int vertexCount, int[] triangles, int triCount, int inIterations, float[] outUvs);

        /// <summary>
        /// Rejects the job before any native call when the summed UV area exceeds 2.0; for example,
        /// three meshes of area 0.8 total 2.4 and return false with a warning.
        /// </summary>
        public static bool LayoutMeshes(List<UvMesh> uvMeshes, uint imagesize, uint padding)
        {
            double totalArea = 0.0;
            foreach (var m in uvMeshes)
                totalArea += m.GetArea();
            if (totalArea > 2.0)
            {
                Log.Warn("Layout mesh uv area is too big to fit into udim: " + totalArea);
                return false;
            }

            if(!CallavoNative.Check(bkBeginUvLayout(uvMeshes.Count, imagesize, padding)))
                return false;

            // End writes back through the pointers kept by each push: the arrays stay pinned until then.
            var pins = uvMeshes.ConvertAll(m => GCHandle.Alloc(m.Uvs, GCHandleType.Pinned));
            try
            {
                // Each push status is checked, but only the end call's status decides the return
                // value.
                for (int m = 0; m < uvMeshes.Count; m++)
                    CallavoNative.Check(bkPushUvLayoutMesh(uvMeshes[m].Uvs, uvMeshes[m].VertexCount, uvMeshes[m].Triangles, uvMeshes[m].TriangleCount));

                return CallavoNative.Check(bkEndUvLayout());
            }
            finally { pins.ForEach(h => h.Free()); }
        }

        /// <summary>
        /// Replaces the texture coordinates with one per vertex, in vertex order.
        /// </summary>
        public static bool GenerateTexCoords(Mesh input, double canvasSize, int iterations)
        {
            // On failure the mesh is left untouched and false is returned.
            var flatverts = AngleBasedFlattening(input, canvasSize, iterations);
            if (flatverts == null)
                return false;

            input.TextureCoordinates.Clear();
            // flatverts holds one point per vertex, so indexing by vertex number keeps UVs aligned
            // with vertices.
            for (int i = 0; i < input.Vertices.Count; i++)
            {
                var uv = flatverts[i];
                input.TextureCoordinates.Add(uv.X, uv.Y);
            }
            input.Compact();
            input.RebuildNormals();
            // Validation problems only produce a warning; the method still returns true.
            if (!input.IsValidWithLog(out string log))
                Log.Warn("Some errors while unwrapping: " + log);

            return true;
        }

        #endregion

        public static Mesh Generate2DParametrization(Mesh input, int iterations, TextProgressReporter reporter = null)
        {
            float[] vertices = input.Vertices.ToFloatArray();
            // Faces come out as a triangle list of three indices each, so tris.Length / 3 is the
            // triangle count.
            int[] tris = input.Faces.ToIntArray(true);

            // Two floats per vertex that the solver fills in place and the loop below reads back.
            float[] inUvCoords = new float[input.Vertices.Count * 2];
            float canvasSize = 1;

            // No pins and a canvas of 1; Create can return null, in which case no mesh is built.
            using (var arap = Arap.Create(vertices, input.Vertices.Count, tris, tris.Length / 3, new float[0], new uint[0], inUvCoords, false, canvasSize))
            {
                if (arap == null)
                    return null;
                // Reports after each step, for example "Unwrapping 3/10" with the translated word.
                // With zero iterations, no step runs and the array keeps whatever Create wrote.
                for (int i = 0; i < iterations; i++)
                {
                    arap.Step();
                    reporter?.Invoke(I18n.Tr("Unwrapping") + " " + (i + 1) + "/" + iterations);
                }
            }

            Mesh result = new Mesh();
            for (int i = 0; i < input.Vertices.Count; i++)
            {
                // Each vertex is placed at (u, v, 0) and also gets (u, v) as its texture
                // coordinate.
                result.Vertices.Add((double)inUvCoords[i * 2], (double)inUvCoords[i * 2 + 1], 0);
                result.TextureCoordinates.Add(inUvCoords[i * 2], inUvCoords[i * 2 + 1]);
            }
            // Input faces are reused unchanged; their indices stay valid because vertices were
            // added in the same order and count.
            result.Faces.AddFaces(input.Faces);
            result.Compact();
            result.RebuildNormals();
            if (!result.IsValidWithLog(out string log))
                Log.Warn("Some errors while unwrapping: " + log);

            return result;
        }

        public static List<Point2d> AngleBasedFlattening(Mesh input, double canvasSize, int maxIteartions)
        {
            float[] verts = input.Vertices.ToFloatArray();
            int[] tris = input.Faces.ToIntArray(true);

            // Only the first VertexCount pairs of this array are read back below.
            float[] outUvs = new float[verts.Length * 2];
            if (!AngleBasedFlattening(verts, tris, canvasSize, maxIteartions, ref outUvs))
                return null;

            List<Point2d> uv = new List<Point2d>();
            for (int i = 0; i < input.Vertices.Count; i++)
                uv.Add(new Point2d(outUvs[i * 2], outUvs[i * 2 + 1]));
            return uv;
        }

        public static bool AngleBasedFlattening(float[] verts, int[] tris, double canvasSize, int maxIterations, ref float[] outUvs)
        {
            // Vertices are packed as three floats each.
            int vertCount = verts.Length / 3;

            if(!CallavoNative.Check(bkAngleBasedFlattening(verts, vertCount, tris, tris.Length / 3, maxIterations, outUvs)))
                return false;

            // Texel density is measured on the raw flattened result, before scaling.
            double txdensity = MeshUtils.MeasureTexelDensity(verts, tris, outUvs);

            // Scales every UV by density over canvas size. For example, density 512 on a canvas of
            // 1024 gives 0.5, so (0.4, 0.2) becomes (0.2, 0.1). A canvas size of 0 makes the float
            // scale infinite rather than throwing.
            float scale = Convert.ToSingle(txdensity) / Convert.ToSingle(canvasSize);
            for (int i = 0; i < vertCount; i++)
            {
                outUvs[i * 2] *= scale;
                outUvs[i * 2 + 1] *= scale;
            }

            return true;
        }

        public static void CopyTexCoord(Mesh dest, Mesh src)
        {
            // Copies by index, so dest ends up with exactly as many texture coordinates as src
            // has.
            dest.TextureCoordinates.Clear();
            for (int i = 0; i < src.TextureCoordinates.Count; i++)
                dest.TextureCoordinates.Add(src.TextureCoordinates[i]);
        }
    }
}
