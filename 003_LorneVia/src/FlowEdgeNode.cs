/*
 * Pulls mesh vertices that lie near origin curves onto matching target curves, then relaxes the
 * rest of the mesh around them. For each origin/target pair, a flow-space morph maps the closest
 * origin-curve point of each vertex within the capture distance onto the target, and that vertex
 * becomes a fixed constraint. An ArapDeformer built from a copy of the input, a reference mesh and
 * these constraints then runs the requested number of steps. If no reference mesh is supplied, the
 * input mesh is used as the reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;

using System.Windows.Forms;

namespace LorneVia
{
    public class FlowEdgeNode : GH_Component
    {
        public FlowEdgeNode()
            : base("Flow edge", "FlowE", "Flow edges to the given curves", CallavoCat.Callavo, CallavoCat.MeshTools)
        { }

        public override Guid ComponentGuid => new Guid("d348468a-9510-49c8-a879-dce72216eca1");
        protected override System.Drawing.Bitmap Icon => Icons.FlowEdgeIcon;


        int m_inMesh = 0;
        int m_inRefMesh = 1;
        int m_inOriginCurve = 2;
        int m_inTargetCurve = 3;
        int m_inDist = 4;
        int m_inStepCount = 5;

        int m_outMesh = 0;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddMeshParameter("mesh", "m", "The mesh to deform", GH_ParamAccess.item);
            m_inRefMesh = pManager.AddMeshParameter("refmesh", "rm", "Reference mesh for defromation", GH_ParamAccess.item);
            // Marking this input optional lets the component solve without a reference mesh;
            // SolveInstance then falls back to the input mesh.
            pManager[m_inRefMesh].Optional = true;
            m_inOriginCurve = pManager.AddCurveParameter("origin crv", "ocrv", "Original curves to use as reference", GH_ParamAccess.list);
            m_inTargetCurve = pManager.AddCurveParameter("target crv", "tcrv", "Target curves to use for deformation", GH_ParamAccess.list);
            // The capture distance defaults to 1 and the step count to 20, so both can stay
            // unconnected.
            m_inDist = pManager.AddNumberParameter("distance", "dist", "Distance for vertex capturing", GH_ParamAccess.item, 1);
            m_inStepCount = pManager.AddIntegerParameter("steps", "s", "Number of steps", GH_ParamAccess.item, 20);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddMeshParameter("mesh", "m", "Deformed mesh", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh inMesh = null;
            Mesh refMesh = null;
            List<Curve> originCrvs = new List<Curve>();
            List<Curve> targetCrvs = new List<Curve>();
            int stepCount = 20;
            double dist = 0.0;

            DA.GetData(m_inMesh, ref inMesh);

            DA.GetData(m_inDist, ref dist);
            DA.GetData(m_inStepCount, ref stepCount);

            DA.GetDataList(m_inOriginCurve, originCrvs);
            DA.GetDataList(m_inTargetCurve, targetCrvs);

            // GetData returns false when the optional input has no data, and that selects the
            // fallback.
            if (!DA.GetData(m_inRefMesh, ref refMesh))
            {
                refMesh = inMesh;
            }

            // Unequal counts only raise a warning, because DeformMesh pairs curves by index and
            // ignores the extra curves of the longer list.
            if (originCrvs.Count != targetCrvs.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Origin and target list numer is different");
            }

            Mesh outMesh = DeformMesh(inMesh, refMesh, originCrvs, targetCrvs, dist, stepCount);

            DA.SetData(m_outMesh, outMesh);
        }

        private Mesh DeformMesh(Mesh input, Mesh refmesh,
          List<Curve> origin, List<Curve> target,
          double dist, int steps)
        {
            List<Point3d> constrainted = new List<Point3d>();
            List<int> vtxIdx = new List<int>();

            // For example, with 3 origin and 2 target curves, only pairs 0 and 1 are processed.
            for (int i = 0; i < origin.Count && i < target.Count; i++)
            {
                var o = origin[i];
                var t = target[i];
                // The false argument is FlowSpaceMorph's preventStretching flag.
                Rhino.Geometry.Morphs.FlowSpaceMorph fs = new Rhino.Geometry.Morphs.FlowSpaceMorph(o, t, false);

                for (int j = 0; j < input.Vertices.Count; j++)
                {
                    var v = input.Vertices[j];
                    double pm;
                    // ClosestPoint with a maximum distance returns false for vertices farther than
                    // dist, so only nearby vertices are captured.
                    if (o.ClosestPoint(v, out pm, dist))
                    {
                        var p = o.PointAt(pm);
                        var morph = fs.MorphPoint(p);
                        // A vertex near several origin curves is added once per curve, so the
                        // index list can hold repeats.
                        vtxIdx.Add(j);
                        // vtxIdx and constrainted stay parallel: entry k pairs a vertex index with
                        // its target position.
                        constrainted.Add(morph);
                    }
                }
            }
            // The deformer works on a duplicate, so the mesh read from the input is not changed.
            Mesh theMesh = input.DuplicateMesh();
            using (Callavo.ArapDeformer arap = new Callavo.ArapDeformer(theMesh, refmesh, constrainted, vtxIdx))
            {
                // Prepare runs once before the loop, and each Step receives the mesh returned by
                // the previous Step, so the steps build on each other.
                arap.Prepare();
                for (int i = 0; i < steps; i++)
                {
                    theMesh = arap.Step(theMesh, false);
                }
            }

            return theMesh;
        }
    }
}
