/*
 * Projects UVs onto the selected meshes, SubDs, surfaces or polysurfaces from the plane of a
 * chosen planar curve. The curve's plane is snapped to a world plane when its normal lies within a
 * small angle of a world axis, and the curve is then projected onto that plane. The larger side of
 * the curve's bounding box, measured in plane coordinates, becomes a square canvas whose corner
 * sits at the box minimum. Each UV mesh of every selected object then gets planar UVs on that
 * canvas and is written back to its object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Callavo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GaltaLio
{
    [System.Runtime.InteropServices.Guid("1335f175-cd02-46dc-af59-4ab692ce78fe")]
    public class PortraitUVsCmd : ExceptionSafeCommand
    {
        static PortraitUVsCmd _instance;
        // these numbers are small because we want a high quality projection
        private const double PlaneTol = 0.02;

        public PortraitUVsCmd()
        {
            _instance = this;
        }

        public static PortraitUVsCmd Instance => _instance;

        public override string EnglishName => "B_PortraitUVs";

        protected override string CommandContextHelpUrl => "https://uv-plugin-docs.example/docs/uvedit/#b_portraituvs";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var objs = new List<RhinoObject>();
            using (var getter = new GetObject())
            {
                getter.SetCommandPrompt(I18n.Tr("Please select a curve"));
                var geRes = getter.Get();
                // Any result other than a picked object, including Enter, cancels the command.
                if (geRes != GetResult.Object) 
                    return Result.Cancel;
                var objRef = getter.Object(0);
                var ob = objRef.Object();
                objs.Add(ob);
            }

            // Null when the picked object is not a curve, for example a mesh; in that case the
            // command cancels below.
            var curveFromFrontOrBack = objs[0].Geometry as Curve;


            if (curveFromFrontOrBack == null)
                return Result.Cancel;

            if (!curveFromFrontOrBack.IsPlanar())
            {
                RhinoApp.WriteLine(I18n.Tr("Curve is not planar"));
                return Result.Cancel;
            }
            // Runs after the planarity check and supplies the frame that the projection starts
            // from.
            if (!curveFromFrontOrBack.TryGetPlane(out var startPlane))
            {
                RhinoApp.WriteLine(I18n.Tr("Error extracting curve plane"));
                return Result.Cancel;
            }

            // The list is reused for the target objects, so the curve object itself is not
            // processed further.
            objs.Clear();

            using (var getter = new GetObject())
            {
                // With pre-selection disabled, objects that were already selected, such as the
                // curve, are not taken as targets.
                getter.DisablePreSelect();
                getter.GeometryFilter = ObjectType.Mesh | ObjectType.SubD | ObjectType.Surface | ObjectType.Brep;
                getter.SetCommandPrompt(I18n.Tr("Please select meshes, subds, surfaces or polysurfaces"));
                // Enter then returns Nothing, which the check below treats as a cancel.
                getter.AcceptNothing(true);
                var geRes = getter.GetMultiple(1, 0);
                if (geRes != GetResult.Object)
                    return Result.Cancel;
                var objRefs = getter.Objects();
                foreach (var objRef in objRefs)
                {
                    var ob = objRef.Object();
                    objs.Add(ob);
                }
            }


            // this disables scalings on a plane
            if (Vector3d.VectorAngle(startPlane.Normal, Vector3d.ZAxis) < PlaneTol)
            {
                // VectorAngle returns radians, so PlaneTol of 0.02 is about 1.15 degrees. Snapping
                // to WorldXY for a normal pointing up or down drops any rotation of the curve
                // plane about its normal, so the U and V axes follow world X and Y.
                startPlane = Plane.WorldXY;
            }
            else if (Vector3d.VectorAngle(-startPlane.Normal, Vector3d.ZAxis) < PlaneTol)
            {
                startPlane = Plane.WorldXY;
            }
            else if (Vector3d.VectorAngle(startPlane.Normal, Vector3d.YAxis) < PlaneTol)
            {
                // For a curve drawn from the front or back, X runs along world X and Y along world
                // Z, so this plane's normal is X cross Z, which is world -Y.
                startPlane = new Plane(Plane.WorldZX.Origin, Vector3d.XAxis, Vector3d.ZAxis);
            }
            else if (Vector3d.VectorAngle(-startPlane.Normal, Vector3d.YAxis) < PlaneTol)
            {
                startPlane = new Plane(Plane.WorldZX.Origin, Vector3d.XAxis, Vector3d.ZAxis);
            }
            else if (Vector3d.VectorAngle(startPlane.Normal, Vector3d.XAxis) < PlaneTol)
            {
                // A normal along plus or minus X snaps to WorldYZ; if no case matches, the curve's
                // own plane is kept.
                startPlane = Plane.WorldYZ;
            }
            else if (Vector3d.VectorAngle(-startPlane.Normal, Vector3d.XAxis) < PlaneTol)
            {
                startPlane = Plane.WorldYZ;
            }

            // Flattens the curve onto the possibly snapped plane, so its extents are measured
            // within that plane.
            curveFromFrontOrBack = Curve.ProjectToPlane(curveFromFrontOrBack, startPlane);




            // With a plane argument the box is in plane coordinates, so X and Y here are extents
            // along the plane axes.
            var bb = curveFromFrontOrBack.GetBoundingBox(startPlane);
            var width = bb.Max.X - bb.Min.X;
            var height = bb.Max.Y - bb.Min.Y;
            // The larger side gives a square canvas, so UVs keep the same scale on both axes; e.g.
            // width 30 and height 20 give a canvas of 30.
            var max = Math.Max(width, height);

            // This is done to change width-height while preserving the plane
            var xform = Transform.PlaneToPlane(Plane.WorldXY, startPlane);
            // bb.Min is in plane coordinates, so mapping it through the WorldXY-to-plane transform
            // gives the box corner in world space; as the new origin, it puts UV (0,0) at that
            // corner.
            startPlane.Origin = xform * bb.Min;

            foreach (var ob in objs)
            {
                var sms = UvUtils.GetUvMeshCoords(ob);
                for (int i = 0; i < sms.Count; i++)
                {
                    var mesh = sms[i].OriginalMesh;
                    // Every UV mesh of every object uses the same plane and canvas size.
                    var uvs = UvUtils.CreateUVsOnPlane(mesh, max, startPlane);
                    sms[i].Uvs.Uvs = uvs;
                    sms[i].CanvasSize = max;
                }
                // Writes back per object, after all of that object's meshes are updated.
                UvUtils.ReplaceUvs(doc, ob, sms);
            }
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
