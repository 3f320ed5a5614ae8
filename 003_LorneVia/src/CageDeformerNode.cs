/*
 * Deforms geometries in one step: it builds a cage with nx × ny × nz points around them, shifts
 * the outer slices by dx, dy and dz, and warps the geometry to match. The move counts are clamped
 * to between zero and half the slice count on each axis before they reach the deformer. The
 * deformer lives in a using block, so it is disposed whichever way the solve ends. Both outputs
 * are set only when no error text was returned and Deform gave a result.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Callavo;

namespace LorneVia
{
    public class CageDeformerNode : GH_Component
    {
        int m_inSourceMesh;
        int m_numXSlices;
        int m_numYSlices;
        int m_numZSlices;
        int m_numMoveX;
        int m_numMoveY;
        int m_numMoveZ;
        int m_dxSlices;
        int m_dySlices;
        int m_dzSlices;

        int m_outGeometry;
        int m_outCagePoints;

        public CageDeformerNode() : base("CageDef", "CD", "Deform objects editing cage", CallavoCat.Callavo, CallavoCat.MeshTools) { }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inSourceMesh = pManager.AddGeometryParameter("sourceGeos", "geo", "Original geometry where the deform begins. They can be multiple ones.", GH_ParamAccess.list);
            m_numXSlices = pManager.AddIntegerParameter("xSlices", "nx", "Number of x slices", GH_ParamAccess.item, 3);
            m_numYSlices = pManager.AddIntegerParameter("ySlices", "ny", "Number of y slices", GH_ParamAccess.item, 3);
            m_numZSlices = pManager.AddIntegerParameter("zSlices", "nz", "Number of z slices", GH_ParamAccess.item, 3);
            m_numMoveX = pManager.AddIntegerParameter("nMoveX", "mx", "Number of x slices to move", GH_ParamAccess.item, 1);
            m_numMoveY = pManager.AddIntegerParameter("nMoveY", "my", "Number of y slices to move", GH_ParamAccess.item, 0);
            m_numMoveZ = pManager.AddIntegerParameter("nMoveZ", "mz", "Number of z slices to move", GH_ParamAccess.item, 0);
            m_dxSlices = pManager.AddNumberParameter("dxSlices", "dx", "Dx of extremities", GH_ParamAccess.item, 0.0);
            m_dySlices = pManager.AddNumberParameter("dySlices", "dy", "Dy of extremities", GH_ParamAccess.item, 0.0);
            m_dzSlices = pManager.AddNumberParameter("dzSlices", "dz", "Dz of extremities", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outGeometry = pManager.AddGeometryParameter("outputGeos", "outgeo", "Output deformed geometries", GH_ParamAccess.list);
            m_outCagePoints = pManager.AddPointParameter("outputCagePts", "outpts", "Output cage points",GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<GeometryBase> inGeos = new List<GeometryBase>();
            DA.GetDataList(m_inSourceMesh, inGeos);
            
            int numXSlices = 0, numYSlices = 0, numZSlices = 0;
            DA.GetData(m_numXSlices, ref numXSlices);
            DA.GetData(m_numYSlices, ref numYSlices);
            DA.GetData(m_numZSlices, ref numZSlices);
            // For example, 3 × 3 × 3 slices give 27 cage points. This count is used only as the
            // initial capacity of targetCagePoints.
            int numCagePoints =  numXSlices*numYSlices*numZSlices;
            // These initial values of 1 apply only without data. The registered defaults are 1 for
            // x and 0 for y and z.
            int numMoveX = 1, numMoveY = 1, numMoveZ = 1;
            DA.GetData(m_numMoveX, ref numMoveX);
            DA.GetData(m_numMoveY, ref numMoveY);
            DA.GetData(m_numMoveZ, ref numMoveZ);
            // Caps each move count at half the slice count, using integer division. With 3 slices
            // the cap is 1, with 5 it is 2, and with 1 it is 0. So mx = 4 with nx = 3 becomes 1.
            numMoveX = Math.Min(numMoveX, numXSlices / 2);
            numMoveY = Math.Min(numMoveY, numYSlices / 2);
            numMoveZ = Math.Min(numMoveZ, numZSlices / 2);
            // Raises negative counts to zero. For example, mx = -2 with nx = 3 gives min(-2, 1) =
            // -2 here, which becomes 0.
            numMoveX = Math.Max(numMoveX, 0);
            numMoveY = Math.Max(numMoveY, 0);
            numMoveZ = Math.Max(numMoveZ, 0);
            double dxSlices = 0, dySlices = 0, dzSlices = 0;
            DA.GetData(m_dxSlices, ref dxSlices);
            DA.GetData(m_dySlices, ref dySlices);
            DA.GetData(m_dzSlices, ref dzSlices);
            // This list is replaced by the out argument of ComputeTargetCagePoints when the cage
            // setup succeeds.
            var targetCagePoints = new List<Point3d>(numCagePoints);
           
            var outputMesh = new List<GeometryBase>();

            // Disposal happens on every path out of this block, including the early returns.
            using (var deformer = new CageDeformer(numXSlices, numYSlices, numZSlices, out string err))
            {
                if (!string.IsNullOrEmpty(err))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                    return;
                }

                // The move counts and offsets must be set before ComputeTargetCagePoints, which
                // produces the target points that Deform then uses.
                if (deformer.SetInitialCagePoints(inGeos, out err))
                {
                    deformer.NumMoveX = numMoveX;
                    deformer.NumMoveY = numMoveY;
                    deformer.NumMoveZ = numMoveZ;
                    deformer.Dx = dxSlices;
                    deformer.Dy = dySlices;
                    deformer.Dz = dzSlices;

                    deformer.ComputeTargetCagePoints(out targetCagePoints);
                    outputMesh = deformer.Deform(inGeos, targetCagePoints, out err);
                }
                // Catches either error text from the cage setup or deformation, or a null result
                // from Deform. The solve then ends with a message and no output.
                if (!string.IsNullOrEmpty(err) || outputMesh == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                    return;
                }
            }

            DA.SetDataList(m_outGeometry, outputMesh);
            DA.SetDataList(m_outCagePoints, targetCagePoints);
        }
        protected override System.Drawing.Bitmap Icon => Icons.DeformCageIcon;
        public override Guid ComponentGuid => new Guid("B857C42C-13F6-4474-A5EC-C187157784ED");
    }
}
