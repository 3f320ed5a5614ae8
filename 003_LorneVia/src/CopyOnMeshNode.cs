/*
 * Places a rotated copy of an object on a target surface at a given point. The object's plane is
 * first moved under the object, and the copy is rotated by the angle in degrees about that plane's
 * normal. MeshUtils.MoveObjOnMeshPoint then moves the copy onto the target mesh near the point,
 * within the maximum distance. The target is converted to a mesh first, and any null along the way
 * ends the solve without output.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using Callavo;

namespace LorneVia
{
    public class CopyOnMeshNode : GH_Component
    {
        int m_meshToCopy;
        int m_plane;
        int m_targetMesh;
        int m_rotationAngle;
        int m_point;
        int m_closestPointTol;

        int m_outMesh;

        public CopyOnMeshNode() : base("Copy on mesh", "CopyOnMesh", "Copy an object and paste it on a mesh", CallavoCat.Callavo,CallavoCat.GenTools) { }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_meshToCopy = pManager.AddGeometryParameter("Object",
                                                     "obj",
                                                     "Object to copy",
                                                     GH_ParamAccess.item);
            // Declared as a generic parameter, so meshes, SubDs, surfaces and breps can all be
            // connected. The value is read into a Mesh and then converted with MeshUtils.ToMesh.
            m_targetMesh = pManager.AddGenericParameter("Target mesh",
                                                     "m",
                                                     "Mesh, subD, surface, brep, you want the copy of the object to lies on",
                                                     GH_ParamAccess.item);
            m_point = pManager.AddPointParameter("Point",
                                               "pnt",
                                               "Point on the target mesh",
                                               GH_ParamAccess.item);
            m_plane = pManager.AddPlaneParameter("Plane",
                                               "pln",
                                               "Plane the object lies on",
                                               GH_ParamAccess.item,
                                               Plane.WorldXY);
            m_rotationAngle = pManager.AddAngleParameter("Angle",
                                                       "a",
                                                       "Rotation angle in degrees",
                                                       GH_ParamAccess.item,
                                                       0.0);
            // The registered default is 0.0. SolveInstance passes this value as the tolerance to
            // MeshUtils.MoveObjOnMeshPoint.
            m_closestPointTol = pManager.AddNumberParameter("Max distance",
                                              "md",
                                              "Point maximum distance from the target mesh",
                                              GH_ParamAccess.item,
                                              0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddGeometryParameter("Object copy",
                                                     "oc",
                                                     "Object copy on the target mesh",
                                                     GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GeometryBase meshToCopy = null;
            Plane pln = Plane.WorldXY;
            Mesh targetMesh = null;
            double angle = 0;
            Point3d point = Point3d.Origin;
            // The value 100.0 applies only if GetData finds no data; otherwise the input's value,
            // 0.0 by default, is used.
            double tol = 100.0;

            DA.GetData(m_meshToCopy, ref meshToCopy);
            DA.GetData(m_plane, ref pln);
            DA.GetData(m_targetMesh, ref targetMesh);
            DA.GetData(m_point, ref point);
            DA.GetData(m_rotationAngle, ref angle);
            DA.GetData(m_closestPointTol, ref tol);
            // Without an object, the solve ends with no output.
            if (meshToCopy == null)
                return;

            // A null from the conversion also ends the solve with no output.
            targetMesh = MeshUtils.ToMesh(targetMesh);
            if (targetMesh == null)
                return;

            // The plane is changed in place before the rotation is built, so the rotation axis
            // passes through the moved origin.
            MathUtils.MovePlaneUnderObject(ref pln, meshToCopy);
            // Converts degrees to radians. For example, 90 gives π/2, a quarter turn about the
            // plane normal.
            var rotation = Transform.Rotation((angle * Math.PI) / 180.0, pln.Normal, pln.Origin);
            // A copy of the input object is transformed before being placed.
            meshToCopy = meshToCopy.Duplicate();
            meshToCopy.Transform(rotation);

            Plane outPln = default;
            // A null plane is passed in, and the resulting outPln is not used afterwards. A null
            // result ends the solve with no output.
            var outmesh = MeshUtils.MoveObjOnMeshPoint(targetMesh, meshToCopy, pln, null, point, out outPln, tol);
            if (outmesh == null)
                return;

            DA.SetData(m_outMesh, outmesh);
        }
        protected override System.Drawing.Bitmap Icon => Icons.CopyOnMeshIcon;
        public override Guid ComponentGuid => new Guid("afadd853-9d5c-4bbe-a2ad-390456a5d422");
    }
}
