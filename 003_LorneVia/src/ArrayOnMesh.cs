/*
 * Places copies of one geometry object along a curve on a target surface. SolveInstance reads each
 * input through the index saved at registration and converts the target to a mesh. It passes the
 * base plane to MathUtils.MovePlaneUnderObject, then turns the curve into a list of parameters,
 * either by spacing or by count. The object is rotated once about the plane normal. Each curve
 * point then goes with the object, plane, curve and mesh to MeshUtils.MoveObjOnMeshPoint, and the
 * non-null results form the single list output.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Callavo;

namespace LorneVia
{
    public class ArrayOnMesh : GH_Component
    {
        /// <summary>
        /// These fields hold the parameter indices returned by the pManager Add calls. They are
        /// only valid after RegisterInputParams and RegisterOutputParams have run, and
        /// SolveInstance reads and writes data through them.
        /// </summary>
        private int m_meshToCopy;
        private int m_plane;
        private int m_targetMesh;
        private int m_rotationAngle;
        private int m_curve;
        private int m_mode;
        private int m_value;
        private int m_closestPointTol;
        private int m_outMeshList;

        public ArrayOnMesh(): base("Array on mesh", "ArrayOnMesh", "Copy an object and paste it on a mesh along a selected curved", CallavoCat.Callavo, CallavoCat.GenTools)
        {

        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_meshToCopy = pManager.AddGeometryParameter("Object", "obj", "Object to copy", GH_ParamAccess.item);
            // The target is registered as a generic parameter, so any data type connects here;
            // SolveInstance still reads it into a Mesh variable.
            m_targetMesh = pManager.AddGenericParameter("Target mesh", "m", 
                "Mesh, subD, surface, brep, you want the copy of the object to lies on", GH_ParamAccess.item);
            m_curve = pManager.AddCurveParameter("Curve", "crv", "Curve on the target mesh", GH_ParamAccess.item);
            // When nothing is connected, the plane defaults to WorldXY, which matches the local
            // default in SolveInstance.
            m_plane = pManager.AddPlaneParameter("Plane", "pln", "Plane the object lies on", GH_ParamAccess.item, Plane.WorldXY);
            m_rotationAngle = pManager.AddAngleParameter("Angle", "a", "Rotation angle in degrees", GH_ParamAccess.item, 0.0);
            m_mode = pManager.AddBooleanParameter("Mode", "md", 
                "Input true if array mode, false if distance mode", GH_ParamAccess.item,false);
            // One number serves both modes: a spacing length when Mode is false, an object count
            // when Mode is true.
            m_value = pManager.AddNumberParameter("Value", "val",
                "Distance between array objects if distance mode, Number of objects on the curve if array mode",
                GH_ParamAccess.item,10.0);
            m_closestPointTol = pManager.AddNumberParameter("Max distance", "md",
                "Point maximum distance from the target mesh",GH_ParamAccess.item,0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMeshList = pManager.AddGeometryParameter("Objects array", "oc", "Object copy on the target mesh", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GeometryBase obj = null;
            Plane plane = Plane.WorldXY;
            Mesh trimesh = null;
            Curve curve = null;
            // maxDistance starts at 100 while the registered default is 0.0, so 100 is only used
            // if reading that input fails.
            double angle = 0.0, 
                distanceValue = 10.0, maxDistance = 100;


            bool mode = false;


            DA.GetData(m_meshToCopy, ref obj);
            DA.GetData(m_curve, ref curve);
            DA.GetData(m_plane, ref plane);
            DA.GetData(m_targetMesh, ref trimesh);
            DA.GetData(m_rotationAngle, ref angle);
            DA.GetData(m_mode, ref mode);
            DA.GetData(m_value, ref distanceValue);
            DA.GetData(m_closestPointTol, ref maxDistance);

            // A missing object ends the solve with no output set.
            if (obj == null)
                return;

            // The target is passed through ToMesh; if that yields null the solve stops.
            trimesh = trimesh.ToMesh();
            if (trimesh == null)
                return;

            // The plane is passed by reference, so whatever MovePlaneUnderObject does to it is
            // used by the rotation and by every placement below.
            MathUtils.MovePlaneUnderObject(ref plane, obj);

            // A zero or negative value stops the solve in both modes before the curve is divided.
            if (distanceValue <= 0.0)
                return;

            if (curve == null)
                return;


            List<double> tList = new List<double>();
            // A false mode splits the curve by arc length and keeps the end points, so a length of
            // 10 on a curve of length 35 gives parameters at 0, 10, 20, 30 and the end.
            if (!mode)
            {
                // The true argument keeps the curve's end points. A null result from the division
                // ends the solve with no output.
                double[] divParams = curve.DivideByLength(distanceValue, true);
                if (divParams == null)
                    return;
                tList = new List<double>(divParams);
            }
            else
            {
                // The value is rounded to a whole count, so 4.6 becomes 5. Dividing into count - 1
                // segments with ends included gives exactly count parameters: 5 objects means 4
                // segments and 5 points.
                int count = (int)Math.Round(distanceValue);
                // Counts below 2 are raised to 2, so at least the two curve ends get a copy, and a
                // Blank-level message is added.
                if (count < 2)
                {
                    count = 2;
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, MeshUtils.ArrayOnMeshErrorString);
                }
                tList = new List<double>(curve.DivideByCount(count - 1, true));
            }


            // The input is in degrees and converted to radians, so 90 becomes π/2, turning about
            // plane.Normal through plane.Origin.
            Transform rot = Transform.Rotation(angle * Math.PI / 180.0, plane.Normal, plane.Origin);
            // This rotation changes a duplicate of the input object, once, before any copy is made, so
            // every copy inherits it.
            obj = obj.Duplicate();
            obj.Transform(rot);

            List<GeometryBase> objList = new List<GeometryBase>();
            for (int i=0;i<tList.Count;i++)
            {
                // Each division parameter is evaluated to a 3D point on the curve, which is then
                // handed to the placement call.
                Point3d p = curve.PointAt(tList[i]);

                Plane onMeshPlane;
                GeometryBase res = MeshUtils.MoveObjOnMeshPoint(trimesh, obj, plane, curve, p, out onMeshPlane, maxDistance);
                // Null placements are dropped, so the output list can be shorter than the number
                // of division points.
                if(res != null)
                    objList.Add(res);
            }

            DA.SetDataList(m_outMeshList, objList);
        }


        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.ArrayOnMeshIcon; }
        }
        /// <summary>
        /// Grasshopper identifies this component type by this GUID, and saved definitions refer to
        /// it, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("51f8e761-5f92-4de5-a26d-076a326f3ea5");

    }
}
