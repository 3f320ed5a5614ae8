/*
 * Hands a native remapper a source mesh and a target mesh, each with texture coordinates, and uses
 * it to move points, then applies those moves to Rhino meshes, points, point clouds, curves,
 * surfaces, breps and SubDs. Callers set both meshes, call Prepare, then call a Remap overload or
 * RemapGeo. Every path flattens points into an x,y,z float array that the native call rewrites in
 * place with the moved coordinates. Curves, surfaces, meshes and SubDs are then rebuilt from those
 * points. Tolerance, segment length, strategy and smoothing are shared fields that each call
 * reads.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Callavo
{
    /// <summary>
    /// Owns one native remapper handle, created in the constructor and released by Dispose, so the
    /// instance should not be used after Dispose.
    /// </summary>
    public class Remapper : IDisposable
    {
        /// <summary>
        /// Mesh-kind codes passed to bkRemapperSetMesh to tell the native side which of the two
        /// slots a mesh fills.
        /// </summary>
        private const Int32 SourceMeshId = 1;
        private const Int32 TargetMeshId = 2;

        /// <summary>
        /// Set by Prepare and read only by the two DoRemap overloads; RemapPoint and the PointCloud
        /// and Point overloads call the native apply without checking it.
        /// </summary>
        private bool m_prepared;
        /// <summary>
        /// Passed to every native apply call and also used as the Rhino tolerance for copying
        /// trims, joining breps, polyline conversion and short-segment removal; Remap(Mesh, double)
        /// and the three-argument RemapGeo overwrite it.
        /// </summary>
        private double m_tolerance;
        /// <summary>
        /// Sampling spacing in model units: a surface grid count is an isocurve length divided by
        /// it, and curves are divided or polylined with it as the maximum step. Example: a 2.0-long
        /// isocurve with 0.1 gives 20 samples.
        /// </summary>
        private float m_segmentLength;
        /// <summary>
        /// The arrays handed to bkRemapperSetMesh are kept in fields, so they stay referenced for
        /// as long as this object lives.
        /// </summary>
        private float[] m_sourceVerts;
        private float[] m_sourceNormals;
        private float[] m_sourceUvs;
        private int[] m_sourceTris;
        private float[] m_targetVerts;
        private float[] m_targetNormals;
        private float[] m_targetUvs;
        private int[] m_targetTris;

        /// <summary>
        /// All native calls return a status code that CallavoNative.Check turns into a Boolean.
        /// </summary>
        [DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkRemapperCreate")]
        private static extern int bkRemapperCreate(int[] outId);
        /// <summary>
        /// Vertices and normals are x,y,z triples, uvs are pairs and triangles are index triples;
        /// vertcount and tricount are element counts, not array lengths.
        /// </summary>
        [DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkRemapperSetMesh")]
        private static extern int bkRemapperSetMesh(int remapperid, int meshkind, float[] vertices, float[] normals, float[] uvcoods, int[] triangles, int vertcount, int tricount);
        [DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkRemapperPrepare")]
        private static extern int bkRemapperPrepare(int remapperid);
        /// <summary>
        /// The points array is both input and output: pointcount triples go in, and callers read
        /// the moved coordinates back from the same array.
        /// </summary>
        [DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkRemapperApply")]
        private static extern int bkRemapperApply(int remapperid, float[] points, int pointcount, double tolerance, bool useBezierTris, Int32 remapStrategy);
        [DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkRemapperSingle")]
        private static extern int bkRemapperSingle(int remapperid, float[] pt, double tolerance, bool useBezierTris, Int32 remapStrategy);
        [DllImport("libCallavoNative2026.2.3.dylib", EntryPoint = "bkRemapperDestroy")]
        private static extern int bkRemapperDestroy(Int32 id);

        public void Dispose()
        {
            bkRemapperDestroy(m_internalId);
        }

        /// <summary>
        /// Sent to the native calls as its integer value, 10 or 11, so these numbers must stay in
        /// step with the native library.
        /// </summary>
        public enum Strategy
        {
            UvMap = 10,
            Skinning = 11
        }

        /// <summary>
        /// Stays -1 until bkRemapperCreate writes a handle id into the constructor's outId array.
        /// </summary>
        private int m_internalId = -1;
        /// <summary>
        /// Passed as useBezierTris to the native calls; RemapSingleCurve also uses it to choose
        /// polyline sampling when true or moving NURBS control points when false.
        /// </summary>
        private bool m_smooth = true;
        private Strategy m_strategy = Strategy.UvMap;

        public Remapper(double tolerance = 1e-1f, float segmentLength = 1e-1f)
        {
            // The handle id comes back through this one-element array, which is preset to -1.
            int[] outId = new int[]{ -1 };
            m_tolerance = tolerance;
            m_segmentLength = segmentLength;
            bkRemapperCreate(outId);
            m_internalId = outId[0];
        }

        public void SetStrategy(Strategy strat)
        {
            m_strategy = strat;
        }

        public void SetSmooth(Boolean smooth)
        {
            m_smooth = smooth;
        }

        public Boolean SetSourceMesh(Mesh mesh)
        {
            // A mesh without texture coordinates is rejected before anything reaches native code,
            // and the previously set source stays in place.
            if (mesh.TextureCoordinates.Count == 0)
            {
                return false;
            }
            m_sourceVerts = mesh.Vertices.ToFloatArray();
            m_sourceNormals = mesh.Normals.ToFloatArray();
            m_sourceUvs = mesh.TextureCoordinates.ToFloatArray();
            // ToIntArray(true) splits each quad into two triangles, so the triangle count is the
            // array length divided by 3. Example: 4 quads give 24 ints, which is 8 triangles.
            m_sourceTris = mesh.Faces.ToIntArray(true);
            return CallavoNative.Check(bkRemapperSetMesh(m_internalId, SourceMeshId, m_sourceVerts, m_sourceNormals, m_sourceUvs, m_sourceTris, mesh.Vertices.Count, m_sourceTris.Length / 3));
        }

        /// <summary>
        /// Same steps as SetSourceMesh, but the mesh goes into the target slot.
        /// </summary>
        public Boolean SetTargetMesh(Mesh mesh)
        {
            if (mesh.TextureCoordinates.Count == 0)
            {
                return false;
            }
            m_targetVerts = mesh.Vertices.ToFloatArray();
            m_targetNormals = mesh.Normals.ToFloatArray();
            m_targetUvs = mesh.TextureCoordinates.ToFloatArray();
            m_targetTris = mesh.Faces.ToIntArray(true);
            return CallavoNative.Check(bkRemapperSetMesh(m_internalId, TargetMeshId, m_targetVerts, m_targetNormals, m_targetUvs, m_targetTris, mesh.Vertices.Count, m_targetTris.Length / 3));
        }

        /// <summary>
        /// Call this after both meshes are set; setting the flag is what lets the DoRemap overloads
        /// proceed.
        /// </summary>
        public Boolean Prepare()
        {
            m_prepared = true;
            return CallavoNative.Check(bkRemapperPrepare(m_internalId));
        }

        /// <summary>
        /// Moves one point through bkRemapperSingle, which overwrites the three-float array. On a
        /// failed status it returns Point3d.Unset, and RemapperMorph reads that as an instruction
        /// to leave the point unmoved.
        /// </summary>
        public Point3d RemapPoint(Point3d point)
        {
            float[] vertsOut = { Convert.ToSingle(point.X), Convert.ToSingle(point.Y), Convert.ToSingle(point.Z) };

            Int32 strat = Convert.ToInt32(m_strategy);
            if (!CallavoNative.Check(bkRemapperSingle(m_internalId, vertsOut, m_tolerance, m_smooth, strat)))
            {
                return Point3d.Unset;
            }

            return new Point3d(vertsOut[0], vertsOut[1], vertsOut[2]);
        }

        /// <summary>
        /// Returns an empty list when Prepare has not run and null when the native call fails, so
        /// callers test for both. Coordinates are narrowed from double to float, so results have
        /// single precision.
        /// </summary>
        public List<Point3d> DoRemap(IEnumerable<Point3d> points)
        {
            if (!m_prepared)
            {
                return new List<Point3d>();
            }

            List<float> _values = new List<float>();
            // Counts points, not floats; the native call receives this count and the array holds
            // three times as many values.
            int count = 0;
            foreach (Point3d p in points)
            {
                _values.Add((float)p.X);
                _values.Add((float)p.Y);
                _values.Add((float)p.Z);
                count++;
            }

            float[] vertsOut = _values.ToArray();

            Int32 strat = Convert.ToInt32(m_strategy);
            if (!CallavoNative.Check(bkRemapperApply(m_internalId, vertsOut, count, m_tolerance, m_smooth, strat)))
            {
                return null;
            }

            List<Point3d> outPts = new List<Point3d>();
            // Reads back one triple per input point in order, so output i is the moved input i.
            for (int i = 0; i < count; i++)
            {
                outPts.Add(new Point3d(vertsOut[i*3], vertsOut[i*3+1], vertsOut[i*3+2]));
            }

            return outPts;
        }

        /// <summary>
        /// Same as the Point3d overload without the narrowing step; mesh vertices and curve samples
        /// take this path.
        /// </summary>
        public List<Point3f> DoRemap(IEnumerable<Point3f> points)
        {
            if (!m_prepared)
            {
                return new List<Point3f>();
            }

            List<float> _values = new List<float>();
            int count = 0;
            foreach (Point3f p in points)
            {
                _values.Add(p.X);
                _values.Add(p.Y);
                _values.Add(p.Z);
                count++;
            }

            float[] vertsOut = _values.ToArray();

            Int32 strat = Convert.ToInt32(m_strategy);
            if (!CallavoNative.Check(bkRemapperApply(m_internalId, vertsOut, count, m_tolerance, m_smooth, strat)))
            {
                return null;
            }

            List<Point3f> outPts = new List<Point3f>();
            for (int i = 0; i < count; i++)
            {
                outPts.Add(new Point3f(vertsOut[i*3], vertsOut[i*3+1], vertsOut[i*3+2]));
            }

            return outPts;
        }

        /// <summary>
        /// Samples the surface on a grid sized from the first u and v isocurves, moves the samples,
        /// and fits a new surface of the same degrees and closedness through them.
        /// </summary>
        private NurbsSurface Remap(NurbsSurface dup)
        {
            Interval dom0 = dup.Domain(0);
            Interval dom1 = dup.Domain(1);
            Curve crv0 = dup.IsoCurve(0, dom0.T0);
            Curve crv1 = dup.IsoCurve(1, dom1.T0);
            // Example: an isocurve 1.04 long with segment length 0.1 gives 10.4, which
            // Convert.ToInt32 rounds to 10.
            int uCt = Convert.ToInt32(crv0.GetLength() / (double)m_segmentLength);
            int vCt = Convert.ToInt32(crv1.GetLength() / (double)m_segmentLength);

            // Each count has a floor of 2, so very short isocurves still give a grid.
            uCt = Math.Max(uCt, 2);
            vCt = Math.Max(vCt, 2);
            List<Point3d> pts = MathUtils.SubdivideSurface(dup, uCt, vCt);
            List<Point3d> newPts = DoRemap(pts);
            // Falls back to the unmoved surface when remapping fails or returns nothing.
            if (newPts == null || newPts.Count == 0)
            {
                return dup;
            }
            // The moved points are read as a uCt by vCt grid, the same counts used when sampling.
            NurbsSurface newRemap = NurbsSurface.CreateThroughPoints(newPts, uCt, vCt, dup.Degree(0), dup.Degree(1), dup.IsClosed(0), dup.IsClosed(1));
            if (newRemap == null)
            {
                return dup;
            }
            // Puts back the original parameter domains so that trims copied in parameter space by
            // CopyTrimCurves still line up.
            newRemap.SetDomain(0, dom0);
            newRemap.SetDomain(1, dom1);
            return newRemap;
        }

        /// <summary>
        /// Move surface srf via the current mapping
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Surface Remap(Surface srf)
        {
            return Remap(srf.ToNurbsSurface());
        }

        /// <summary>
        /// Each face is remapped through its underlying surface, that face's trims are copied onto
        /// the result, and the pieces are joined at m_tolerance. The join can return several breps
        /// if edges no longer meet.
        /// </summary>
        public Brep[] Remap(Brep m)
        {
            List<Brep> remaps = new List<Brep>();
            for (int i = 0; i < m.Faces.Count; i++)
            {
                Surface surf = Remap(m.Faces[i]);
                remaps.Add(Brep.CopyTrimCurves(m.Faces[i], surf, m_tolerance));
            }

            return Brep.JoinBreps(remaps, m_tolerance);
        }

        /// <summary>
        /// Works on the control net: the net becomes a mesh, its vertices are moved, and a SubD is
        /// built without interpolating mesh vertices, so they stay control points. Returns the
        /// input SubD if either mesh step gives null.
        /// </summary>
        public SubD Remap(SubD s)
        {
            Mesh m = Mesh.CreateFromSubDControlNet(s);
            if (m == null)
            {
                return s;
            }
            // Collapses faces with area below 0.01 or above 1E+9 before remapping.
            m.CollapseFacesByArea(0.01, 1E+9);

            m = Remap(m);
            if (m == null)
            {
                return s;
            }
            
            var creationOptions = new SubDCreationOptions();
            creationOptions.InterpolateMeshVertices = false;
            // Creases in the new SubD come from creases in the moved mesh.
            creationOptions.InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshCrease;
            SubD newSubd = SubD.CreateFromMesh(m, creationOptions);

            return newSubd;
        }

        /// <summary>
        /// Overwrites the shared tolerance, which stays in effect for later calls.
        /// </summary>
        public Mesh Remap(Mesh m, double tolerance)
        {
            m_tolerance = tolerance;
            return Remap(m);
        }

        /// <summary>
        /// Builds a new mesh from the moved vertices plus the original faces and UVs. Face indices
        /// stay valid because DoRemap returns one point per vertex, in order. Returns null when
        /// remapping fails or yields nothing.
        /// </summary>
        public Mesh Remap(Mesh m)
        {
            Mesh wip = new Mesh();
            List<Point3f> mapped = DoRemap(m.Vertices);
            if (mapped == null || mapped.Count == 0)
            {
                return null;
            }
            wip.Vertices.AddVertices(mapped);
            wip.Faces.AddFaces(m.Faces);
            foreach (Point2f uv in m.TextureCoordinates)
            {
                wip.TextureCoordinates.Add(uv);
            }
            
            // Collapsing small faces can leave vertices that no face uses, so Compact removes
            // them. Normals are rebuilt because the vertices have moved.
            wip.CollapseFacesByArea(0.01, 1E+9);
            wip.Compact();
            wip.RebuildNormals();

            String valid;
            // An invalid result is only logged and is still returned.
            if (!wip.IsValidWithLog(out valid))
            {
                CallavoNative.LogError($"Remapped mesh is invalid: {valid}");
            }
            return wip;
        }

        /// <summary>
        /// Calls the native apply directly rather than through DoRemap, so it skips the prepared
        /// check and returns null on failure. Only positions go into the new cloud, so per-point
        /// normals and colors are not kept.
        /// </summary>
        public PointCloud Remap(PointCloud pc)
        {
            float[] vertsOut = new float[pc.Count * 3];
            for (int i = 0; i < pc.Count; i++)
            {
                PointCloudItem point = pc[i];
                vertsOut[i*3] = Convert.ToSingle(point.X);
                vertsOut[i*3+1] = Convert.ToSingle(point.Y);
                vertsOut[i*3+2] = Convert.ToSingle(point.Z);
            }

            Int32 strat = Convert.ToInt32(m_strategy);
            if (!CallavoNative.Check(bkRemapperApply(m_internalId, vertsOut, pc.Count, m_tolerance, m_smooth, strat)))
            {
                return null;
            }

            List<Point3d> points = new List<Point3d>();
            for (int i = 0; i < pc.Count; i++)
            {
                points.Add(new Point3d(vertsOut[i*3], vertsOut[i*3+1], vertsOut[i*3+2]));
            }

            return new PointCloud(points);
        }

        /// <summary>
        /// A one-point batch through bkRemapperApply; returns null on failure.
        /// </summary>
        public Point Remap(Point pt)
        {
            float[] vrt = {Convert.ToSingle(pt.Location.X), Convert.ToSingle(pt.Location.Y), Convert.ToSingle(pt.Location.Z)};

            Int32 strat = Convert.ToInt32(m_strategy);
            if (!CallavoNative.Check(bkRemapperApply(m_internalId, vrt, 1, m_tolerance, m_smooth, strat)))
            {
                return null;
            }

            return new Point(new Point3d(vrt[0], vrt[1], vrt[2]));
        }

        /// <summary>
        /// Turns one curve segment into points, moves them, and rebuilds a curve of a matching
        /// kind. Degree-1 curves and polylines become a polyline. Other curves are sampled when
        /// smooth and interpolated, or else rebuilt by moving their control points.
        /// </summary>
        private Curve RemapSingleCurve(Curve crv)
        {
            List<Point3f> pts = new List<Point3f>();
            bool isLinearSegment = false;

            PolylineCurve polyline = crv as PolylineCurve;
            NurbsCurve nurby = null;

            if (crv.Degree == 1 || polyline != null)
            {
                isLinearSegment = true;
                List<Point3d> others = new List<Point3d>();
                Point3d[] divPts;
                // With includeEnds true the start point is part of divPts. divPts is null when
                // division fails, and then only the start is used. The end is always appended, and
                // a duplicate end is later removed by RemoveShortSegments.
                crv.DivideByLength(m_segmentLength, true, out divPts);
                if (divPts != null)
                {
                    others.AddRange(divPts);
                }
                else
                {
                    others.Add(crv.PointAtStart);
                }
                others.Add(crv.PointAtEnd);
                for (int i = 0; i < others.Count; i++)
                {
                    pts.Add(new Point3f(Convert.ToSingle(others[i].X), Convert.ToSingle(others[i].Y), Convert.ToSingle(others[i].Z)));
                }
            }
            else
            {
                List<Point3d> other = new List<Point3d>();
                if (m_smooth)
                {
                    // Uses m_tolerance as both the chord and the angle tolerance, 0.1 as the
                    // minimum edge length and the segment length as the maximum edge length.
                    other = new List<Point3d>(crv.ToPolyline(m_tolerance, m_tolerance, 1e-1, (double)m_segmentLength).ToPolyline());
                }
                else
                {
                    // Moves control points rather than curve samples, so the rebuilt curve keeps
                    // the original knots, degree and weights.
                    nurby = crv.ToNurbsCurve();
                    if (nurby != null)
                    {
                        foreach (ControlPoint ctrl in nurby.Points)
                        {
                            other.Add(ctrl.Location);
                        }
                    }
                }

                for (int i = 0; i < other.Count; i++)
                {
                    Point3d pt = other[i];
                    pts.Add(new Point3f(Convert.ToSingle(pt.X), Convert.ToSingle(pt.Y), Convert.ToSingle(pt.Z)));
                }
            }

            List<Point3f> newPoints = DoRemap(pts);
            if (newPoints == null || newPoints.Count == 0)
            {
                return crv;
            }

            List<Point3d> newPtsDouble = new List<Point3d>();
            for (int i = 0; i < newPoints.Count; i++)
            {
                newPtsDouble.Add(new Point3d(newPoints[i].X, newPoints[i].Y, (double)newPoints[i].Z));
            }

            // Endpoints within 0.01 of each other after remapping make the interpolated curve
            // periodic; only the interpolation branch uses this flag.
            bool makeClosed = false;
            if (newPtsDouble[0].EpsilonEquals(newPtsDouble[newPtsDouble.Count-1], 1e-2))
            {
                makeClosed = true;
            }

            if (isLinearSegment)
            {
                PolylineCurve pCrv = new PolylineCurve(newPtsDouble);
                pCrv.RemoveShortSegments(m_tolerance);
                return pCrv;
            }
            else if (nurby != null && newPtsDouble.Count == nurby.Points.Count)
            {
                // Reached only when control points were sampled and the count came back intact.
                // Each location is replaced while its weight is kept.
                for (int i = 0; i < nurby.Points.Count; i++)
                {
                    ControlPoint pt = nurby.Points[i];
                    double w = pt.Weight;
                    nurby.Points[i] = new ControlPoint(){ Location = newPtsDouble[i], Weight = w};
                }
                return nurby;
            }
            else
            {
                // Interpolation uses an odd degree, so a degree-2 input is rebuilt as degree 3.
                int deg = crv.Degree;
                if (deg % 2 == 0)
                {
                    deg = deg+1;
                }
                return Curve.CreateInterpolatedCurve(newPtsDouble, deg, makeClosed ? CurveKnotStyle.ChordPeriodic : CurveKnotStyle.Chord);
            }
        }

        /// <summary>
        /// A curve with more than one segment is remapped segment by segment and rejoined, which
        /// can yield more than one curve. Otherwise the whole curve is remapped as one piece.
        /// </summary>
        public Curve[] Remap(Curve crv)
        {
            Curve[] splits = crv.DuplicateSegments();
            if (splits != null && splits.Length > 1)
            {
                List<Curve> results = new List<Curve>();
                foreach (Curve seg in splits)
                {
                    results.Add(RemapSingleCurve(seg));
                }
                return Curve.JoinCurves(results);
            }
            else
            {
                return new Curve[]{ RemapSingleCurve(crv) } ;
            }
        }

        /// <summary>
        /// Rebuilds each face at degree 3 or higher before remapping, then copies trims and joins
        /// at joinTolerance. Point counts are isocurve length divided by rebuildDensity. Example:
        /// length 5 with density 0.5 gives 10. Faces that fail to convert or rebuild are left out
        /// of the result.
        /// </summary>
        public Brep[] RebuildRemap(Brep brep, double joinTolerance, double rebuildDensity)
        {
            List<Brep> results = new List<Brep>();
            double factor = 1.0/rebuildDensity;
            foreach (BrepFace bf in brep.Faces)
            {
                NurbsSurface dsrf = bf.ToNurbsSurface();
                if (dsrf != null)
                {
                    Interval dom0 = dsrf.Domain(0);
                    Interval dom1 = dsrf.Domain(1);
                    Curve crv0 = dsrf.IsoCurve(0, dom0.Min);
                    Curve crv1 = dsrf.IsoCurve(1, dom1.Min);
                    int uCt = 20;
                    int vCt = 20;
                    if (crv0 != null)
                    {
                        uCt = Convert.ToInt32(crv0.GetLength() * factor);
                    }
                    if (crv1 != null)
                    {
                        vCt = Convert.ToInt32(crv1.GetLength() * factor);
                    }
                    // The control point count must exceed the degree, so each count is at least
                    // the rebuild degree plus one, which is 4 when the rebuild degree is 3.
                    uCt = Math.Max(uCt, Math.Max(dsrf.Degree(0), 3) + 1);
                    vCt = Math.Max(vCt, Math.Max(dsrf.Degree(1), 3) + 1);
                    NurbsSurface rebuild = dsrf.Rebuild(Math.Max(dsrf.Degree(0),3), Math.Max(dsrf.Degree(1), 3), uCt, vCt);
                    if (rebuild != null)
                    {
                        // Remap samples this rebuilt surface again at the segment-length spacing.
                        NurbsSurface remapped = Remap(rebuild);
                        results.Add(Brep.CopyTrimCurves(bf, remapped, m_tolerance));
                    }
                }
            }

            Brep[] joined = Brep.JoinBreps(results, joinTolerance);

            return joined;
        }

        /// <summary>
        /// Overwrites the shared tolerance and segment length before dispatching; both persist for
        /// later calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public GeometryBase[] RemapGeo(GeometryBase geometry, double tolerance, float segmentLen)
        {
            this.m_tolerance = tolerance;
            this.m_segmentLength = segmentLen;
            return RemapGeo(geometry);
        }

        /// <summary>
        /// Dispatches on runtime type, and unsupported types return an empty array. A failed Mesh,
        /// Point or PointCloud remap gives a one-element array holding null.
        /// </summary>
        public GeometryBase[] RemapGeo(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Mesh m: return new GeometryBase[] { this.Remap(m) };
                case Point m: return new GeometryBase[] { this.Remap(m) };
                case SubD m: return new GeometryBase[] { this.Remap(m) };
                case Curve m: return this.Remap(m);
                case Surface m: return new GeometryBase[] { this.Remap(m) };
                case Brep m: return this.Remap(m);
                case PointCloud m: return new GeometryBase[] { this.Remap(m) };
                default: return new GeometryBase[0];
            }
        }
    }
}
