/*
 * Builds a cage deformer around the input geometries, with the given number of slices along x, y
 * and z. It outputs the deformer wrapped in a CageGoo, together with the cage's starting points.
 * Those points are kept in m_lastPts, so the viewport preview can label each one with its index in
 * the output list.
 */
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Callavo;

namespace LorneVia
{
    public class CageCreationNode : GH_Component
    {
        int m_inSourceMesh;
        int m_numXSlices;
        int m_numYSlices;
        int m_numZSlices;

        int m_outCage;
        int m_outCagePoints;

        /// <summary>
        /// Written at the end of each solve and read by DrawViewportMeshes. It stays null until the
        /// first solve.
        /// </summary>
        List<Point3d> m_lastPts;

        public CageCreationNode() : base("CageCreation", "C", "Creates a cage for the object", CallavoCat.Callavo, CallavoCat.MeshTools) { }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inSourceMesh = pManager.AddGeometryParameter("sourceGeos", "geo", "Original geometry where the deform begins", GH_ParamAccess.list);
            m_numXSlices = pManager.AddIntegerParameter("xSlices", "nx", "Number of x slices", GH_ParamAccess.item, 3);
            m_numYSlices = pManager.AddIntegerParameter("ySlices", "ny", "Number of y slices", GH_ParamAccess.item, 3);
            m_numZSlices = pManager.AddIntegerParameter("zSlices", "nz", "Number of z slices", GH_ParamAccess.item, 3);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outCage = pManager.AddGenericParameter("output cage", "outcg", "cage of the selected object", GH_ParamAccess.item);
            m_outCagePoints = pManager.AddPointParameter("outputCagePts", "outpts", "Output cage points", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<GeometryBase> inGeos = new List<GeometryBase>();
            DA.GetDataList(m_inSourceMesh, inGeos);
            // The zeros apply only if GetData finds no data. The registered default for each slice
            // count is 3.
            int numXSlices = 0, numYSlices = 0, numZSlices = 0;

            DA.GetData(m_numXSlices, ref numXSlices);

            DA.GetData(m_numYSlices, ref numYSlices);

            DA.GetData(m_numZSlices, ref numZSlices);
            
            CageGoo cageOut= new CageGoo();
            List<Point3d> outputCageStartingPoints = new List<Point3d>();

            // A constructor error is reported but does not stop the solve. The cage points are
            // still requested and output.
            var deformer = new CageDeformer(numXSlices ,numYSlices,numZSlices, out string err);
            if (!string.IsNullOrEmpty(err))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);

            // A failure here is also reported without returning, so the output holds whatever
            // CageStartingPoints contains afterwards.
            if(!deformer.SetInitialCagePoints(inGeos, out err))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);

            outputCageStartingPoints = deformer.CageStartingPoints;

            // The deformer travels inside the CageGoo, so a downstream component receives this
            // same instance.
            cageOut.Deformer = deformer;
           
            // Keeps the same list that is output, so the preview dots match the output points one
            // for one.
            m_lastPts = outputCageStartingPoints;

            DA.SetData(m_outCage, cageOut);
            DA.SetDataList(m_outCagePoints, outputCageStartingPoints);
        }
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            base.DrawViewportMeshes( args );

            if (m_lastPts != null)
            {
                for (int i = 0; i < m_lastPts.Count; i++)
                {
                    // Each dot's label is the point's index in the output list, starting at "0".
                    args.Display.DrawDot(m_lastPts[i], i.ToString());
                }
            }
        }
        protected override System.Drawing.Bitmap Icon => Icons.CageCreateIcon;
        public override Guid ComponentGuid => new Guid("f5f3a4f8-ee46-4617-8d58-70e5dcf7011b");
    }
}
