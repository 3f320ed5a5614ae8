/*
 * Deforms Rhino geometry with a lattice cage held by a native library. The constructor creates a
 * native cage with the given slice counts, SetInitialCagePoints fits it to the bounding box of the
 * input geometry and stores its grid points in CageStartingPoints, and ComputeTargetCagePoints
 * derives a displaced grid from them. One of the public Deform overloads then stores the target
 * grid in shared fields and dispatches each geometry by type. Meshes, curves and points send their
 * coordinates straight to the native deform call, while breps, surfaces, extrusions and SubDs go
 * through CageMorph, which calls back into Deform for every point. Dispose deletes the native
 * cage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Collections;
using System.Runtime.InteropServices;

namespace Callavo
{
    // Will be used as GH2 Assembly.cs as well. Don't pass Grasshopper objects to methods.

    public class CageDeformer : IDisposable
    {
        //Return codes
        public const Int32 UNSPECIFIED = -1;
        /// <summary>
        /// Native bkCage calls are compared against SUCCESS, and a mismatch is turned into a
        /// message or a null result.
        /// </summary>
        public const Int32 SUCCESS = 0;
        public const Int32 ERROR = 1;
        public const Int32 WRONG_ARGUMENT = 2;
        public const Int32 NOTHING = 3; // typically the object is null or empty
        public const Int32 INCOMPLETE_OBJECT = 4; // typically BK5_Deformer is null or not set to a valid index
        public const Int32 UNLICENSED = 5;
        public const Int32 INVALID_ID = 6;
        public const Int32 BK_WRONG_SIZE = 7;

        /// <summary>
        /// Flat target cage coordinates (x, y, z per point) and their point count. Both are
        /// overwritten by each public Deform call and read by every native deform call that
        /// follows, including those made through CageMorph.
        /// </summary>
        private float[] m_targetCagePtsXYZ;
        private int m_numPoints;

        /// <summary>
        /// Cage grid points produced by SetInitialCagePoints. ComputeTargetCagePoints reads
        /// NumXSlices * NumYSlices * NumZSlices of them, assuming the Z index changes fastest, then
        /// Y, then X.
        /// </summary>
        public List<Point3d> CageStartingPoints;

        // bkv6 interface - DO NOT CHANGE THESE NAMES *********

        [DllImport("libCallavoNative2026.2.3.dylib")]
        public static extern Int32 bkCageCreate(Int32[] cageId);

        [DllImport("libCallavoNative2026.2.3.dylib")]
        public static extern Int32 bkCageInit(Int32 cageId, Int32 xSlice, Int32 ySlice, Int32 zSlice);

        /// <summary>
        /// Called with a six-float bounding box (min XYZ then max XYZ). It fills outCtrlPoints with
        /// up to maxCntrlPoints grid points as packed XYZ floats.
        /// </summary>
        [DllImport("libCallavoNative2026.2.3.dylib")]
        public static extern Int32 bkCageSetVertices(Int32 cageId, float[] bbCage, float[] outCtrlPoints, Int32 maxCntrlPoints);

        /// <summary>
        /// Called with the points to move, the target cage points and an output buffer the size of
        /// the input, each as packed XYZ floats with its point count.
        /// </summary>
        [DllImport("libCallavoNative2026.2.3.dylib")]
        public static extern Int32 bkCageDeform(
        Int32 cageId,
        float[] ctrlPointPos, Int32 ctrlPointCount,
        float[] newCagePts, Int32 cagePts,
        float[] outDeformedPoints, Int32 maxDeformedPoint
        );

        /// <summary>
        /// Releases the native cage; Dispose calls it with m_cageId.
        /// </summary>
        [DllImport("libCallavoNative2026.2.3.dylib")]
        public static extern Int32 bkCageDelete(Int32 cageId);

        // OWN CODE *******************************************

        private Int32 m_cageId = UNSPECIFIED;              //ID referencing the Cage object

        /// <summary>
        /// Grid size per axis. Their product is the control point count, e.g. 4 x 4 x 4 gives 64
        /// points and 192 floats.
        /// </summary>
        public Int32 NumXSlices = UNSPECIFIED;
        public Int32 NumYSlices = UNSPECIFIED;
        public Int32 NumZSlices = UNSPECIFIED;

        /// <summary>
        /// How many outer layers on each side of an axis ComputeTargetCagePoints shifts outward.
        /// </summary>
        public Int32 NumMoveX = 1;
        public Int32 NumMoveY = 1;
        public Int32 NumMoveZ = 1;

        /// <summary>
        /// Distance each of those layers moves along its axis.
        /// </summary>
        public double Dx = 1.0;
        public double Dy = 1.0;
        public double Dz = 1.0;
 
        // constructor

        public CageDeformer(Int32 numXSlices, Int32 numYSlices, Int32 numZSlices, out string message)
        {
            // The counts are stored before validation, so they are set even when no cage is
            // created.
            NumXSlices = numXSlices;
            NumZSlices = numZSlices;
            NumYSlices = numYSlices;
            message = "";

            // A constructor cannot return failure, so callers must check message. On this path and
            // on a failed create, m_cageId stays UNSPECIFIED.
            if(numXSlices < 3 || numYSlices < 3 || numZSlices <3)
            {
                message = "Num slices < 3";
                return;
            }

            // bkCageCreate writes the new cage id into the first element of this array.
            Int32[] cageId = new Int32[1] { UNSPECIFIED };
            if (bkCageCreate(cageId) != SUCCESS)
            {
                message = "Cage not created";
                return;
            }

            // The id is kept in m_cageId, which every later native call and Dispose use.
            Int32 CageId = cageId[0];
            bkCageInit(CageId, numXSlices, numYSlices, numZSlices);
            m_cageId = CageId;
        }

        // Can't be done in constructasor, as some transformation setting have to be done first
        public bool SetInitialCagePoints(List<GeometryBase> sourceList, out string message)
        {
            message = "";

            //  get source model bounding box
            BoundingBox bbBox = BoundingBox.Empty;
            // Unions the boxes of every input so one cage encloses all of them. Passing false asks
            // for the fast, possibly loose, box.
            for (int i = 0; i < sourceList.Count; ++i)
            {
                bbBox.Union(sourceList[i].GetBoundingBox(false));
            }

            // Packed as min X, Y, Z then max X, Y, Z for bkCageSetVertices.
            float[] cageBoundBox = new float[6] {
                                  (float)bbBox.Min.X, (float)bbBox.Min.Y, (float)bbBox.Min.Z,
                                  (float)bbBox.Max.X, (float)bbBox.Max.Y, (float)bbBox.Max.Z };

            // generate cage control points coordinates

            int numCntrlPoints = NumXSlices * NumYSlices * NumZSlices;
            // Three floats per grid point, e.g. 3 x 3 x 3 slices give 27 points and 81 floats,
            // filled by the native call.
            float[] bboxCtrlPtsCoords = new float[numCntrlPoints * 3];

            if (bkCageSetVertices(m_cageId, cageBoundBox, bboxCtrlPtsCoords, numCntrlPoints) != SUCCESS)
            {
                message = "Cannot generate cage";
                return false;
            }

            // Convert point coordinates back to a list of Point3d

            CageStartingPoints = ToPointList(bboxCtrlPtsCoords);
            return true;
        }

        // Conversion of the cage points to a list of Point3d
        private List<Point3d> ToPointList(float[] ptsCoords)
        {
            var ptsOut = new List<Point3d>();
            // Each consecutive triple becomes one point, and the bound stops before a trailing
            // partial triple.
            for (int i = 0; i < ptsCoords.Length - 2; i += 3)
            {
                ptsOut.Add(new Rhino.Geometry.Point3d(ptsCoords[i], ptsCoords[i + 1], ptsCoords[i + 2]));
            }
            return ptsOut;
        }

        // "Rigid" control points transformation, i.e. flip 2 opposite sides in all 3 dimensions.
        public void ComputeTargetCagePoints(out List<Point3d> targetPoints)
        {
            // Convert list of points to 3D array - easier for control points manipulations.
            int count = 0;
            targetPoints = new List<Point3d>();
            // Unflattens into [x, y, z] indices in the same order the list was written, so flat
            // index = (i * NumYSlices + j) * NumZSlices + k. For 3 x 3 x 3 slices, index 15 is
            // cage point [1, 2, 0].
            var cageArr = new Point3d[NumXSlices, NumYSlices, NumZSlices];
            for (int i = 0; i < NumXSlices; i++)
            {
                for (int j = 0; j < NumYSlices; j++)
                {
                    for (int k = 0; k < NumZSlices; k++)
                    {
                        cageArr[i, j, k] = CageStartingPoints[count];
                        count += 1;
                    }
                }
            }

            // Shifts the first NumMoveX X layers by -Dx and the mirrored last layers by +Dx,
            // pushing both ends apart. With 4 slices and NumMoveX = 1, layer 0 moves by -Dx and
            // layer 3 by +Dx. With 3 slices and NumMoveX = 2, layer 1 is both a first and a last
            // layer, so its two shifts cancel.
            for (int i = 0; i < NumMoveX; i++)
            {
                for (int j = 0; j < NumYSlices; j++)
                {
                    for (int k = 0; k < NumZSlices; k++)
                    {
                        cageArr[i, j, k].X -= Dx;
                        cageArr[NumXSlices - i - 1, j, k].X += Dx;
                    }
                }
            }

            // Same outward shift along Y, applied to the already shifted points. The three passes
            // each change a different coordinate, so their order does not change the result.
            for (int i = 0; i < NumXSlices; i++)
            {
                for (int j = 0; j < NumMoveY; j++)
                {
                    for (int k = 0; k < NumZSlices; k++)
                    {
                        cageArr[i, j, k].Y -= Dy;
                        cageArr[i, NumYSlices - j - 1, k].Y += Dy;
                    }
                }
            }

            // Z pass, mirroring the X and Y passes.
            for (int i = 0; i < NumXSlices; i++)
            {
                for (int j = 0; j < NumYSlices; j++)
                {
                    for (int k = 0; k < NumMoveZ; k++)
                    {
                        cageArr[i, j, k].Z -= Dz;
                        cageArr[i, j, NumZSlices - k - 1].Z += Dz;
                    }
                }
            }

            // Flatten point array to a list
            for (int i = 0; i < NumXSlices; i++)
            {
                for (int j = 0; j < NumYSlices; j++)
                {
                    for (int k = 0; k < NumZSlices; k++)
                    {
                        // Written in the same i, j, k order as read, so the target list keeps the
                        // index order of CageStartingPoints.
                        targetPoints.Add(new Point3d(cageArr[i,j,k]));
                    }
                }
            }
        }

        // Entry point for GH2 Component, which passes already converted data
        public List<GeometryBase> Deform(List<GeometryBase> sourceList,
                                         List<Point3d> targetPoints,
                                         out string message)
        {
            // The point count comes from the slice counts, not from targetPoints, so the target
            // list is expected to hold exactly NumXSlices * NumYSlices * NumZSlices points in
            // starting-point order.
            m_numPoints = NumXSlices * NumYSlices * NumZSlices;
            m_targetCagePtsXYZ = new float[m_numPoints * 3];

            // Packs point i into floats 3i to 3i + 2, e.g. point 2 into indexes 6, 7 and 8.
            for (int i = 0; i < targetPoints.Count; i++)
            {
                Point3d pt = targetPoints[i];
                int xyz = i * 3;
                m_targetCagePtsXYZ[xyz] = (float)pt.X;
                m_targetCagePtsXYZ[xyz + 1] = (float)pt.Y;
                m_targetCagePtsXYZ[xyz + 2] = (float)pt.Z;
            }

            return Deform(sourceList, out message);
        }

        // Entry point for callers passing the target cage as a flat XYZ coordinate array
        public List<GeometryBase> Deform(List<GeometryBase> sourceList,
                                         float[] targetPointsXYZ,
                                         out string message)
        {
            // Count is taken from the array, e.g. 192 floats give 64 points. The array reference
            // itself is kept, so later changes by the caller are seen by later deform calls.
            m_numPoints = targetPointsXYZ.Length / 3;
            m_targetCagePtsXYZ = targetPointsXYZ;

            return Deform(sourceList, out message);
        }

        // Common deformation functionality
        private List<GeometryBase> Deform(List<GeometryBase> sourceList, out string message)
        {
            // Any item that fails or has an unhandled type ends the call with null and the error
            // message, and results already produced for earlier items are dropped.
            message = "";
            string error = "Cannot deform geometry type";

            var resultDupObjectList = new List<GeometryBase>(); // geometry to return

            for (int i = 0; i < sourceList.Count; i++)
            {
                // Meshes, curves and points are deformed directly by a native call, while the
                // other handled types come back as a Brep built through CageMorph.
                GeometryBase source = sourceList[i];

                //  duplicate the geometry
                if (source is Mesh sourceMesh)
                {
                    Mesh newMesh = DeformMesh(sourceMesh);
                    if (newMesh != null)
                    {
                        resultDupObjectList.Add(newMesh);
                    }
                    else
                    {
                        message = error;
                        return null;
                    }
                }
                else if (source is Curve sourceCrv)
                {
                    Curve newCrv = DeformCurve(sourceCrv);
                    if (newCrv != null)
                    {
                        resultDupObjectList.Add(newCrv);
                    }
                    else
                    {
                        message = error;
                        return null;
                    }
                }
                else if (source is Point sourcePoint)
                {
                    Point newPoint = DeformPoint(sourcePoint);
                    if (newPoint != null)
                    {
                        resultDupObjectList.Add(newPoint);
                    }
                    else
                    {
                        message = error;
                        return null;
                    }
                }
                else if (source is Brep sourceBrep)
                {
                    Brep newBrep = DeformBrep(sourceBrep);
                    if (newBrep != null)
                    {
                        resultDupObjectList.Add(newBrep);
                    }
                    else
                    {
                        message = error;
                        return null;
                    }
                }
                else if (source is Surface sourceSurf)
                {
                    Brep newBrep = DeformSurface(sourceSurf);
                    if (newBrep != null)
                    {
                        resultDupObjectList.Add(newBrep);
                    }
                    else
                    {
                        message = error;
                        return null;
                    }
                }
                else if (source is Extrusion sourceExtrusion)
                {
                    Brep newBrep = DeformExtrusion(sourceExtrusion);
                    if (newBrep != null)
                    {
                        resultDupObjectList.Add(newBrep);
                    }
                    else
                    {
                        message = error;
                        return null;
                    }
                }
                else if (source is SubD sourceSubD)
                {
                    Brep newBrep = DeformSubD(sourceSubD);
                    if (newBrep != null)
                    {
                        resultDupObjectList.Add(newBrep);
                    }
                    else
                    {
                        message = error;
                        return null;
                    }
                }
                else if (source is PointCloud sourcePC)
                {
                    // Point clouds are rebuilt point by point through DeformPoint, one native call
                    // per point. Only locations are carried to the new cloud.
                    PointCloud newPC = new PointCloud();
                    foreach (PointCloudItem item in sourcePC)
                    {
                        Point source_pt = new Point(item.Location);
                        Point newPoint = DeformPoint(source_pt);
                        if (newPoint != null)
                        {
                            newPC.Add(newPoint.Location);
                        }
                        else
                        {
                            message = error;
                            return null;
                        }
                    }
                    resultDupObjectList.Add(newPC);
                }
                else
                {
                    message = error;
                    return null;
                }
            }
            return resultDupObjectList;
        }

        /// <summary>
        /// Sends all vertices in one native call and writes the results into a duplicate, so the
        /// source mesh is left as it was.
        /// </summary>
        private Mesh DeformMesh(Mesh sourceMesh)
        {
            // Convert Vertex positions to float array
            var sourcePointCoordinates = new float[sourceMesh.Vertices.Count * 3];
            int numPoints = sourceMesh.Vertices.Count;

            // Mesh vertices are single precision already, so they are copied without casts; vertex
            // i occupies floats 3i to 3i + 2.
            for (int i = 0; i < sourceMesh.Vertices.Count; i++)
            {
                Rhino.Geometry.Point3f pt = sourceMesh.Vertices[i];
                int xyz = i * 3;
                sourcePointCoordinates[xyz] = pt.X;
                sourcePointCoordinates[xyz + 1] = pt.Y;
                sourcePointCoordinates[xyz + 2] = pt.Z;
            }

            // Do deformation
            float[] deformedPts = new float[numPoints * 3];
            // Input and output counts match: one deformed point per vertex, in vertex order.
            if (bkCageDeform(m_cageId, sourcePointCoordinates, numPoints, m_targetCagePtsXYZ, m_numPoints, deformedPts, numPoints) != SUCCESS)
            {
                return null;
            }

            // Replace vertex positions with the deformed
            Mesh deformedMesh = sourceMesh.DuplicateMesh();
            for (int i = 0; i < deformedMesh.Vertices.Count; i++)
            {
                int xyz = i * 3;
                deformedMesh.Vertices.SetVertex(i, deformedPts[xyz], deformedPts[xyz + 1], deformedPts[xyz + 2]);
            }
            return deformedMesh;
        }

        /// <summary>
        /// Deforms the NURBS control points rather than points on the curve, keeping each weight.
        /// The result is therefore the NURBS form of the curve even when the input was another
        /// curve type.
        /// </summary>
        private Curve DeformCurve(Curve sourceCrv)
        {
            NurbsCurve cpCrv = sourceCrv.ToNurbsCurve();
            int numPts = cpCrv.Points.Count;

            // convert array of coordinates into float array
            float[] sourcePts = new float[cpCrv.Points.Count * 3];
            for (int i = 0; i < numPts; i++)
            {
                Point3d cpTemp = cpCrv.Points[i].Location;
                sourcePts[i * 3] = Convert.ToSingle(cpTemp.X);
                sourcePts[i * 3 + 1] = Convert.ToSingle(cpTemp.Y);
                sourcePts[i * 3 + 2] = Convert.ToSingle(cpTemp.Z);
            }

            // Do deformation
            float[] deformedPts = new float[numPts * 3];
            if (bkCageDeform(m_cageId, sourcePts, numPts, m_targetCagePtsXYZ, m_numPoints, deformedPts, numPts) != SUCCESS)
            {
                return null;
            }

            // Duplicate source and replace with deformed.
            NurbsCurve newNurbsCrv = sourceCrv.ToNurbsCurve();

            // A second conversion supplies the curve that is edited and returned. Control point i
            // takes deformed point i.
            for (int i = 0; i < numPts; i++)
            {
                ControlPoint oldCp = newNurbsCrv.Points[i];
                newNurbsCrv.Points[i] = new ControlPoint(deformedPts[i * 3], deformedPts[i * 3 + 1], deformedPts[i * 3 + 2], oldCp.Weight);
            }

            return newNurbsCrv;
        }

        /// <summary>
        /// Deforms a single location with a one-point native call. CageMorph reaches it through
        /// Deform for every point of a brep.
        /// </summary>
        private Point DeformPoint(Point sourcePoint)
        {
            float[] sourceArray = new float[3];
            int numPoints = 1;

            sourceArray[0] = Convert.ToSingle(sourcePoint.Location.X);
            sourceArray[1] = Convert.ToSingle(sourcePoint.Location.Y);
            sourceArray[2] = Convert.ToSingle(sourcePoint.Location.Z);

            // Do deformation
            float[] deformedPts = new float[numPoints * 3];
            if (bkCageDeform(m_cageId, sourceArray, numPoints, m_targetCagePtsXYZ, m_numPoints, deformedPts, numPoints) != SUCCESS)
            {
                return null;
            }
            Point newPoint = new Point(new Point3d(deformedPts[0], deformedPts[1], deformedPts[2]));
            return newPoint;
        }

        /// <summary>
        /// Deforms a copy, so the input brep stays unchanged. CageMorph gets the same target array
        /// this deformer holds.
        /// </summary>
        private Brep DeformBrep(Brep sourceBrep)
        {
            var cageMorph = new CageMorph(this, m_targetCagePtsXYZ);

            Brep dupBrep = sourceBrep.DuplicateBrep();

            // Morph returning false yields null, which Deform reports as a failure.
            if (cageMorph.Morph(dupBrep))
                return dupBrep;
            else
                return null;
        }

        private Brep DeformSurface(Surface sourceSurface)
        {
            CageMorph cageMorph = new CageMorph(this, m_targetCagePtsXYZ);

            // The surface is converted to a Brep first, so the result type is Brep rather than
            // Surface.
            Brep dupBrep = sourceSurface.ToBrep();

            if (cageMorph.Morph(dupBrep))
                return dupBrep;
            else
                return null;
        }

        private Brep DeformExtrusion(Extrusion sourceExtrusion)
        {
            CageMorph cageMorph = new CageMorph(this, m_targetCagePtsXYZ);

            // Cast to Surface so the extrusion goes through the surface-to-Brep conversion.
            Brep dupBrep = ((Surface)sourceExtrusion).ToBrep();

            if (cageMorph.Morph(dupBrep))
                return dupBrep;
            else
                return null;
        }

        private Brep DeformSubD(SubD sourceSubD)
        {
            CageMorph cageMorph = new CageMorph(this, m_targetCagePtsXYZ);

            // The SubD is converted to a Brep before morphing, so the result is a Brep.
            Brep dupBrep = sourceSubD.ToBrep();

            if (cageMorph.Morph(dupBrep))
                return dupBrep;
            else
                return null;
        }

        /// <summary>
        /// Deletes the native cage referenced by m_cageId. Call it once the deformer and any
        /// CageMorph built from it are no longer used.
        /// </summary>
        public void Dispose()
        {
            bkCageDelete(m_cageId);
        }
    }
}
