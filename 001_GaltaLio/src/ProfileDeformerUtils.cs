/*
 * Geometry helpers for profile-based deformation. One builds a local frame at a curve parameter
 * for placing handles, and the other reduces sampled curve points to one unnormalized vector.
 */
using Rhino.Geometry;
using Eto.Forms;
using Rhino;
using System.Collections.Generic;

namespace GaltaLio
{
    public class ProfileDeformerUtils
    {
        public ProfileDeformerUtils()
        {

        }

        /// <summary>
        /// Origin is the curve point and X is the tangent. Y is fixedAxis × tangent, unitized, so
        /// the frame's normal lies in the plane of fixedAxis and the tangent.
        /// </summary>
        public static Plane GetPlaneAt(Curve profileCrv, Vector3d fixedAxis, double t)
        {
            var pointAtProfile = profileCrv.PointAt(t);
            var tanAtProfile = profileCrv.TangentAt(t);

            var horVec = Vector3d.CrossProduct(fixedAxis, tanAtProfile);
            horVec.Unitize();

            var plane = new Plane(pointAtProfile, tanAtProfile, horVec);
            return plane;
        }

        /// <summary>
        /// Samples the curve into 50 segments. With d the difference between consecutive samples
        /// and m their midpoint, F is the sum of d·mᵀ. Its antisymmetric part gives the sum of m ×
        /// d over all segments, and the result is not unitized.
        /// </summary>
        public static Vector3d GetSkewNormal(Curve crv)
        {
            var combinedVec = Vector3d.Zero;
            int n = 50;
            var divPt = crv.DivideByCount(n, true);
            List<Point3d> crvPts = new List<Point3d>();
            foreach (var t in divPt)
                crvPts.Add(crv.PointAt(t));
            int rows = crvPts.Count;

            var mtxA = new Matrix(rows, 3);
            var mtxB = new Matrix(rows, rows);
            var mtxS = new Matrix(rows, rows);
            for (int i = 0; i < crvPts.Count; ++i)
            {
                mtxA[i, 0] = crvPts[i].X;
                mtxA[i, 1] = crvPts[i].Y;
                mtxA[i, 2] = crvPts[i].Z;
            }
            for (int i = 0; i < crvPts.Count - 1; ++i)
            {
                var idxi = i;
                var idxii = i + 1;
                mtxB[i, idxi] = -1;
                mtxB[i, idxii] = 1;
                mtxS[i, idxi] = mtxS[i, idxii] = 1 / 2.0;
            }
            var mtxC = mtxB * mtxA;
            mtxC.Transpose();
            var mtxE = mtxC * mtxS;
            var mtxF = mtxE * mtxA;
            combinedVec = new Vector3d(mtxF[2, 1] - mtxF[1, 2], mtxF[0, 2] - mtxF[2, 0], mtxF[1, 0] - mtxF[0, 1]);

            return combinedVec;
        }
    }
}
