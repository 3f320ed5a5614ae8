/*
 * Aligns a picked mesh to a target mesh in up to three stages, moving the document object each
 * time. First it matches centroids and principal axes of area inertia. It tries four sign choices
 * for the two smallest axes and keeps the one with the lowest symmetric closest-point distance to
 * the target. Then, depending on the ImprovePosition and ImproveRotation toggles, a Nelder-Mead
 * search refines a translation and then a ZYX rotation. MeshToAlign, MeshTarget and MoveTarget are
 * static so the static objective functions can read them, and they must be set before each nelmin
 * call.
 */
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;

namespace GaltaLio
{
    public class MeshAlignCmd : ExceptionSafeCommand
    {

        /// <summary>
        /// Static, so toggles chosen at a prompt persist into later runs of the command.
        /// </summary>
        static bool ImprovePosition{get;set;} = true;
        static bool ImproveRotation{get;set;} = true;
        static Mesh MeshTarget = null;
        static Mesh MeshToAlign = null;
        /// <summary>
        /// Offset added to every translation trial. It is reset to zero before the search, so the
        /// search variables are the whole offset.
        /// </summary>
        static Vector3d MoveTarget = Vector3d.Zero;
        static Point3d CenterRotation = Point3d.Origin;

        public MeshAlignCmd() 
        {
            Instance = this;
        }

        ///<summary>The only instance of the MeshAlignCmd command.</summary>
        public static MeshAlignCmd Instance
        {
            get; private set;
        }

        public override string EnglishName => "B_Align3D";

        /// <summary>
        /// Prompts for one mesh and lets both toggles be changed before picking. Any result other
        /// than an object returns Cancel; a picked object whose geometry is not a mesh returns
        /// Failure.
        /// </summary>
        Rhino.Commands.Result SelectObjectMesh(string prompt, out RhinoObject meshObj)
        {
            meshObj = null;

            using (Rhino.Input.Custom.GetObject go = new Rhino.Input.Custom.GetObject())
            {
                go.SetCommandPrompt(prompt);
                go.AcceptNothing(false);
                go.GeometryFilter = ObjectType.Mesh;

                OptionToggle improvePositionOption = new OptionToggle(ImprovePosition, "False", "True");
                int improvePositionOptionIndex = go.AddOptionToggle("ImprovePosition", ref improvePositionOption);
                OptionToggle improveRotationOption = new OptionToggle(ImproveRotation, "False", "True");
                int improveRotationOptionIndex = go.AddOptionToggle("ImproveRotation", ref improveRotationOption);

                GetResult res = go.Get();
                // Each option click stores the new toggle value and prompts again.
                while (res == Rhino.Input.GetResult.Option)
                {
                    if (go.OptionIndex() == improvePositionOptionIndex)
                    {
                        ImprovePosition = improvePositionOption.CurrentValue;
                    }
                    else if (go.OptionIndex() == improveRotationOptionIndex)
                    {
                        ImproveRotation = improveRotationOption.CurrentValue;
                    }

                    res = go.Get();
                }

                if (res != Rhino.Input.GetResult.Object)
                    return Rhino.Commands.Result.Cancel;

                RhinoObject obj = go.Object(0).Object();
                if (obj.Geometry is Mesh mesh)
                {
                    meshObj = obj;
                    return Rhino.Commands.Result.Success;
                }

                // Something went wrong
                return Rhino.Commands.Result.Failure;
            }
        }


        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            Result cacheRes;
            cacheRes = SelectObjectMesh("Select the mesh to align ", out RhinoObject toAlignObj);
            if (cacheRes != Result.Success)
                return cacheRes;

            // The first pick is unselected before the target prompt, and the target before
            // alignment begins.
            doc.Objects.UnselectAll();

            cacheRes = SelectObjectMesh("Select the target mesh", out RhinoObject targetObj);
            if (cacheRes != Result.Success)
                return cacheRes;

            doc.Objects.UnselectAll();

            Mesh mesh0 = toAlignObj.Geometry as Mesh;
            Mesh mesh1 = targetObj.Geometry as Mesh;
         
            AreaMassProperties massManager = AreaMassProperties.Compute(mesh0);
            AreaMassProperties massTarget = AreaMassProperties.Compute(mesh1);

            double[] massTensor = new double[3];
            double[] tgTensor = new double[3];
            Vector3d[] massAxis = new Vector3d[3];
            Vector3d[] tgAxis = new Vector3d[3];
            // Moments and axes come out in matching slots, so sorting must move them together.
            massManager.CentroidCoordinatesPrincipalMomentsOfInertia(out massTensor[0], out massAxis[0], out massTensor[1], out massAxis[1], out massTensor[2], out massAxis[2]);
            massTarget.CentroidCoordinatesPrincipalMomentsOfInertia(out tgTensor[0], out tgAxis[0], out tgTensor[1], out tgAxis[1], out tgTensor[2], out tgAxis[2]);

            // sort increasing
            SortMomentOfInertia(ref massTensor, ref massAxis);
            SortMomentOfInertia(ref tgTensor, ref tgAxis);

            Transform bestChangeBasis = Transform.Unset;
            double minDist = double.MaxValue;

            // Only the first two axes are flipped. Plane derives the third from them, so the four
            // combinations keep a right-handed frame.
            for (int i0 = 0; i0 < 2; ++i0) {
                for (int i1 = 0; i1 < 2; ++i1)
                {
                    int sign0 = (i0 == 0) ? 1 : -1;
                    int sign1 = (i1 == 0) ? 1 : -1;

                    Vector3d axis0 = sign0 * massAxis[0];
                    Vector3d axis1 = sign1 * massAxis[1];

                    Transform tFitting = Transform.Identity;
                    // The four change-of-basis factors relate the mesh's centroid and signed
                    // principal axes to the target's centroid and axes. With *=, the factor added
                    // last acts on points first.
                    tFitting *= Transform.ChangeBasis(new Plane(massTarget.Centroid, Vector3d.XAxis, Vector3d.YAxis), new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis));
                    tFitting *= Transform.ChangeBasis(new Plane(Point3d.Origin, tgAxis[0], tgAxis[1]), new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis));
                    tFitting *= Transform.ChangeBasis(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis), new Plane(Point3d.Origin, axis0, axis1));
                    tFitting *= Transform.ChangeBasis(new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis), new Plane(massManager.Centroid, Vector3d.XAxis, Vector3d.YAxis));

                    Mesh dup = mesh0.DuplicateMesh();
                    dup.Transform(tFitting);
                    // Each candidate is scored on a copy, so the document stays untouched until
                    // the best transform is known.
                    double dist = TargetDistanceEvaluation(dup, mesh1);

                    if (dist < minDist)
                    {
                        minDist = dist;
                        bestChangeBasis = tFitting;
                    }

                }
            }

            // The original is replaced, and the returned id is used to re-read the transformed
            // geometry.
            Guid fId = doc.Objects.Transform(toAlignObj.Id, bestChangeBasis, true);
            RhinoObject obj = doc.Objects.Find(fId);
            mesh0 = obj.Geometry as Mesh;

            bool doPosition = ImprovePosition;
            bool doRotation = ImproveRotation;
            if (doPosition)
            {
                MeshToAlign = mesh0;
                MeshTarget = mesh1;

                // The three search variables are the x, y and z offsets.
                int singleCount = 3;
                double[] tmp_x = new double[3];
                double[] scale = new double[3];
                double[] optimustX = new double[singleCount];

                scale[0] = 1.0;
                scale[1] = 1.0;
                scale[2] = 1.0;

                int icount = 0;
                int ifault = 0;
                int kcount = 0;
                int numres = 0;
                MoveTarget = Vector3d.Zero;

                int konvge = 10;
                double reqmin = 0.1;
                // Overwritten by nelmin's out parameter with the minimum found.
                double start = MinDistance(new double[] { 0, 0, 0 });
                kcount = 500;


                // Starts from zero with a step of 1.0 per variable, stops at reqmin or after 500
                // evaluations, and writes the best offset into optimustX.
                NelderMeadMin.nelmin(MinDistance, singleCount, tmp_x, optimustX, out start, reqmin, scale, konvge, kcount, out icount, out numres, out ifault);
                // The result is applied only when nelmin reports ifault 0.
                if (ifault == 0)
                {
                    Transform tr = Transform.Translation(new Vector3d(optimustX[0], optimustX[1], optimustX[2]));
                    doc.Objects.Transform(toAlignObj.Id, tr, true);
                }
            }

            // Re-read so the rotation stage starts from the translated geometry.
            obj = doc.Objects.Find(fId);
            mesh0 = obj.Geometry as Mesh;
            if (doRotation)
            {
                massManager = AreaMassProperties.Compute(mesh0);
                MeshToAlign = mesh0;
                MeshTarget = mesh1;

                int singleCount = 3;
                double[] tmp_x = new double[3];
                double[] optimustX = new double[singleCount];
                double[] scale = new double[3];

                scale[0] = 1.0;
                scale[1] = 1.0;
                scale[2] = 1.0;


                int icount = 0;
                int ifault = 0;
                int kcount = 0;
                int numres = 0;
                CenterRotation = massManager.Centroid;

                int konvge = 10;
                // Tighter than the translation threshold because the variables here are angles in
                // radians.
                double reqmin = 0.0001;
                double start = MinDistanceByRotation(tmp_x);
                kcount = 500;


                NelderMeadMin.nelmin(MinDistanceByRotation, singleCount, tmp_x, optimustX, out start, reqmin, scale, konvge, kcount, out icount, out numres, out ifault);
                if (ifault == 0)
                {
                    // Applies the same RotationZYX that MinDistanceByRotation scored for these
                    // angles.
                    Transform tr = Transform.RotationZYX(optimustX[0], optimustX[1], optimustX[2]);
                    doc.Objects.Transform(toAlignObj.Id, tr, true);
                }
            }

            return Result.Success;
        }


        /// <summary>
        /// Objective for the translation search: moves a copy of MeshToAlign by MoveTarget plus x
        /// and scores it against MeshTarget.
        /// </summary>
        static double MinDistance(double[] x)
        {
            Vector3d moveV = MoveTarget + new Vector3d(x[0], x[1], x[2]);
            Mesh dup = MeshToAlign.DuplicateMesh();
            dup.Translate(moveV);
            double dist = TargetDistanceEvaluation(MeshTarget, dup);
            return dist;
        }

        /// <summary>
        /// Objective for the rotation search: rotates a copy of MeshToAlign by the angles in x and
        /// scores it against MeshTarget.
        /// </summary>
        static double MinDistanceByRotation(double[] x)
        {
            Mesh dup = MeshToAlign.DuplicateMesh();
            Transform zyR = Transform.RotationZYX(x[0], x[1], x[2]);
            dup.Transform(zyR);
            double dist = TargetDistanceEvaluation(MeshTarget, dup);
            return dist;
        }

        /// <summary>
        /// Sums closest-point distances in both directions without averaging, skipping invalid
        /// closest points. The argument order therefore does not matter, and totals are comparable
        /// only for the same pair of meshes.
        /// </summary>
        static double TargetDistanceEvaluation(Mesh mesh0, Mesh mesh1)
        {
            double dist = 0.0;
            foreach (Point3f pt in mesh0.Vertices)
            {
                Point3d close = mesh1.ClosestPoint(pt);
                if (close.IsValid)
                {
                    dist += close.DistanceTo(pt);
                }

            }

            foreach (Point3f pt in mesh1.Vertices)
            {

                Point3d close = mesh0.ClosestPoint(pt);
                if (close.IsValid)
                {
                    dist += close.DistanceTo(pt);
                }
            }

            return dist;
        }

        /// <summary>
        /// Ascending exchange sort that swaps each axis along with its moment; moments [5, 2, 9]
        /// become [2, 5, 9].
        /// </summary>
        void SortMomentOfInertia(ref double[] i0, ref Vector3d[] axis0)
        {
            for (int i = 0; i < i0.Length - 1; ++i)
            {
                for (int j = i + 1; j < i0.Length; ++j)
                {
                    if (i0[i] > i0[j])
                    {
                        AutoMesh.AM_Util.Swap(ref i0[i], ref i0[j]);
                        AutoMesh.AM_Util.Swap(ref axis0[i], ref axis0[j]);
                    }
                }
            }
        }
    }
}
