/*
 * Snaps meshes, SubD objects and single grips onto one target mesh or SubD. SafeRun first collects
 * the sources, keeping grips apart from whole objects. It then asks for one target and converts a
 * SubD target to a mesh. Whole objects go through ProcessObject, and the result is either added as
 * a copy or put in place of the original. Grip locations are snapped together by
 * MathUtils.SnapPoints, written back, and each owning object gets one grip update. The five
 * options are shared by both prompts and saved as settings at the end.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using Callavo;

namespace GaltaLio
{
    public class MeshSnapCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Holds the most recently constructed instance; each constructor call overwrites it.
        /// </summary>
        static MeshSnapCmd _instance;
        public MeshSnapCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the B_MeshSnap command.</summary>
        public static MeshSnapCmd Instance => _instance;

        protected override string CommandContextHelpUrl => "https://plugin-docs.example/docs/meshgen/#b_meshsnap";

        public override string EnglishName => "B_MeshSnap";

        protected override string OutputName => "snap";

        /// <summary>
        /// Settings keys for the five options. They are read when the options are built and written
        /// only when the command completes.
        /// </summary>
        const string CopyKey = "snap-copy";
        const string DistanceKey = "snap-distance";
        const string RaycastKey = "snap-raycast";
        const string InterpolateKey = "snap-linear";
        const string WeightKey = "snap-weight";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // For each toggle, CurrentValue true selects the second label: Yes, Raycast or Smooth.
            OptionToggle copy = new OptionToggle(Settings.GetBool(CopyKey, false), I18n.RhinoTr("No"), I18n.RhinoTr("Yes"));
            OptionToggle raycast = new OptionToggle(Settings.GetBool(RaycastKey, false), I18n.RhinoTr("Distance"), I18n.RhinoTr("Raycast"));
            OptionDouble maxDist = new OptionDouble(Settings.GetDouble(DistanceKey, 20.0));
            OptionToggle interpolate = new OptionToggle(Settings.GetBool(InterpolateKey, false), I18n.RhinoTr("Linear"), I18n.RhinoTr("Smooth"));
            // Weight is limited to the range 0.0 to 1.0 by the option's bounds.
            OptionDouble weight = new OptionDouble(Settings.GetDouble(WeightKey, 1.0), 0.0, 1.0);

            List<RhinoObject> targetMeshObjects = new List<RhinoObject>();
            List<GripObject> targetVertexGripObjects = new List<GripObject>();
            // Parallel to targetVertexGripObjects: entry i is the current location of grip i, and
            // the two lists are matched by index after snapping.
            List<Point3d> curPoints = new List<Point3d>();

            using (GetObject go = new GetObject())
            {
                go.SetCommandPrompt(I18n.Tr("Please select original objects to snap"));
                // The option objects are passed by ref, so a value changed in either prompt is
                // seen by the other and read at the end.
                go.AddOptionToggle(I18n.RhinoTr("Copy"), ref copy); // Make a copy of original object
                go.AddOptionToggle(I18n.RhinoTr("Method"), ref raycast); // Snap method: Maximum distance or Ray casting
                go.AddOptionDouble(I18n.RhinoTr("MaxDistance"), ref maxDist); //  max distance if Distance is selected
                go.AddOptionToggle(I18n.RhinoTr("Interpolate"), ref interpolate);
                go.AddOptionDouble(I18n.RhinoTr("Weight"), ref weight);

                //Set options and geometry filters
                go.GeometryFilter = ObjectType.Mesh | ObjectType.Grip | ObjectType.SubD;

                //Get objects to preselect
                GetResult gres = GetResult.Option;
                while (gres == GetResult.Option)
                {
                    // At least one object is required, and a maximum of 0 means no upper limit.
                    // Toggle and number options update themselves, so the loop just re-prompts.
                    gres = go.GetMultiple(1, 0);
                }

                // Cancel or any non-object result returns Nothing; no settings are saved.
                if (gres != GetResult.Object)
                {
                    return Result.Nothing;
                }

                for (int i = 0; i < go.ObjectCount; i++)
                {
                    RhinoObject obj = go.Object(i).Object();

                    // A grip is recorded with its location at selection time. Anything else passed
                    // the filter as a mesh or SubD and goes to ProcessObject later.
                    if (obj is GripObject gripObj)
                    {
                        targetVertexGripObjects.Add(gripObj);
                        curPoints.Add(gripObj.CurrentLocation);
                    }
                    else
                    {
                        targetMeshObjects.Add(obj);
                    }
                }
            }

            Mesh targetMesh;
            double valMaxDist;

            bool valRaycast;

            double valWeight;

            bool valInterpolate;

            using (GetObject go2 = new GetObject())
            {
                // Preselection is disabled so the source objects still selected from the first
                // prompt are not taken as the target.
                go2.DisablePreSelect();

                go2.SetCommandPrompt(I18n.Tr("Please select snap to target object"));
                go2.AddOptionToggle(I18n.RhinoTr("Copy"), ref copy); // Make a copy of original object
                go2.AddOptionToggle(I18n.RhinoTr("Method"), ref raycast); // Snap method: Maximum distance or Ray casting
                go2.AddOptionDouble(I18n.RhinoTr("MaxDistance"), ref maxDist); //  max distance if Distance is selected
                go2.AddOptionToggle(I18n.RhinoTr("Interpolate"), ref interpolate);
                go2.AddOptionDouble(I18n.RhinoTr("Weight"), ref weight);

                //Set options and geometry filters
                go2.GeometryFilter = ObjectType.Mesh | ObjectType.SubD; // target object has to be mesh or subd

                GetResult gres2 = GetResult.Option;
                while (gres2 == GetResult.Option)
                {
                    gres2 = go2.Get();
                }

                if (gres2 != GetResult.Object)
                {
                    return Result.Nothing;
                }

                RhinoObject mesh = go2.Object(0).Object();

                if (mesh is MeshObject mObj)
                {
                    targetMesh = mObj.MeshGeometry;
                }
                else if (mesh is SubDObject sudObj)
                {
                    // A SubD target is turned into a mesh with density argument 2, so the snapping
                    // code below only deals with meshes.
                    targetMesh = Mesh.CreateFromSubD(sudObj.Geometry as SubD, 2);
                }
                else
                {
                    return Result.Nothing;
                }

                // Option values are captured once the target is known; copy is read directly from
                // its option later.
                valMaxDist = maxDist.CurrentValue;
                valWeight = weight.CurrentValue;
                valRaycast = raycast.CurrentValue;
                valInterpolate = interpolate.CurrentValue;
            }
            for (int i = 0; i < targetMeshObjects.Count; i++)
            {
                RhinoObject obj = targetMeshObjects[i];

                // The geometry is built from the object's current state and then either added or
                // swapped in, depending on copy.
                GeometryBase geom = ProcessObject(targetMesh, obj, valMaxDist, valRaycast, valWeight, valInterpolate);

                if (copy.CurrentValue)
                {
                    var attr = CreateOutputAttributes(doc, obj, "");
                    // Mesh copies are added with a HistoryRecord; other geometry, here a SubD, is
                    // added without one.
                    if (geom is Mesh mesh) doc.Objects.AddMesh(mesh, attr, new HistoryRecord(this, 20260420), false, false);
                    else doc.Objects.Add(geom, attr);
                }
                else doc.Objects.Replace(obj.Id, geom, true);
            }

            // Several grips can belong to the same object; the set makes sure each owner gets a
            // single grip update.
            var ownerIds = new HashSet<Guid>();
            // The points are snapped in place with only the max distance; the raycast, weight and
            // interpolate options are not passed here.
            MathUtils.SnapPoints(targetMesh, ref curPoints, valMaxDist);
            for (int i = 0; i < targetVertexGripObjects.Count; i++)
            {
                var gripObj = targetVertexGripObjects[i];
                // Index i matches because curPoints was filled in the same order as
                // targetVertexGripObjects.
                gripObj.CurrentLocation = curPoints[i];
                ownerIds.Add(gripObj.OwnerId);
            }

            foreach (var oid in ownerIds)
            {
                var ownerObj = doc.Objects.FindId(oid);
                // An owner that can no longer be found is skipped.
                if (ownerObj != null)
                {
                    // Commits the moved grips of this owner back into its geometry.
                    doc.Objects.GripUpdate(ownerObj, true);
                }
            }

            // Saved only on success; every earlier return skips this, so cancelled changes are not
            // kept.
            Settings.SetBool(CopyKey, copy.CurrentValue);
            Settings.SetBool(RaycastKey, raycast.CurrentValue);
            Settings.SetDouble(DistanceKey, maxDist.CurrentValue);
            Settings.SetBool(InterpolateKey, interpolate.CurrentValue);
            Settings.SetDouble(WeightKey, weight.CurrentValue);

            return Result.Success;
        }
        /// <summary>
        /// For a mesh, a duplicate is snapped so the document geometry is not changed before the
        /// caller adds or replaces it. For a SubD, its control net is snapped as a mesh and rebuilt
        /// into a SubD with interior creases taken from mesh creases. Any other object gives null.
        /// </summary>
        GeometryBase ProcessObject(Mesh targetMesh, RhinoObject obj, double maxDist, bool raycast, double weight, bool smooth)
        {
            switch (obj)
            {
                case MeshObject meshObj:
                    Mesh mesh = meshObj.MeshGeometry.DuplicateMesh();
                    MeshUtils.Snap(targetMesh, ref mesh, maxDist, raycast, weight, smooth, null);
                    return mesh;

                case SubDObject sudObj:
                    Mesh controlNet = Mesh.CreateFromSubDControlNet(sudObj.Geometry as SubD);
                    MeshUtils.Snap(targetMesh, ref controlNet, maxDist, raycast, weight, smooth, null);
                    var res = SubD.CreateFromMesh(controlNet, new SubDCreationOptions() { InteriorCreaseTest = SubDCreationOptions.InteriorCreaseOption.AtMeshCrease });
                    return res;
                default:
                    return null;
            }
        }
    }
}
