/*
 * Deforms the source geometries using a cage deformer received through a CageGoo input and a list
 * of target cage points. The deformer's Deform method gets the geometries and points in the order
 * they arrive. Its error text is reported when it returns null.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Callavo;

namespace LorneVia
{
    public class CageDeformerFromPointsNode : GH_Component
    {
        int m_inSourceMesh;
        int m_cage;
        int m_targetPoints;

        int m_outGeometry;

        public CageDeformerFromPointsNode() : base("CageDeformFromPoints", "CDP", "Deform objects from cage points", CallavoCat.Callavo,CallavoCat.MeshTools) { }


        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inSourceMesh = pManager.AddGeometryParameter("sourceGeos", "geo", "Original geometry where the deform begins", GH_ParamAccess.list);
            m_cage = pManager.AddGenericParameter("cage", "cg", "Cage of the input object", GH_ParamAccess.item);
            m_targetPoints = pManager.AddPointParameter("inputCagePts", "inpts", "Input cage points", GH_ParamAccess.list );
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outGeometry = pManager.AddGeometryParameter("outputGeos", "outgeo", "Output deformed geometry", GH_ParamAccess.list );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<GeometryBase> sourceGeos = new List<GeometryBase>();
            DA.GetDataList( m_inSourceMesh, sourceGeos);

            // Starts from an empty CageGoo, which GetData replaces when the cage input holds data.
            CageGoo cagedata = new CageGoo();
            DA.GetData(m_cage, ref cagedata);

            List<Point3d> cagePoints = new List<Point3d>(); 
            DA.GetDataList(m_targetPoints, cagePoints );

            // Uses the deformer stored in the incoming CageGoo, so the cage setup comes from the
            // component that built it.
            CageDeformer deformer = cagedata.Deformer;

            // The target points are passed in the order received, so each one replaces the cage
            // point at the same position.
            List<GeometryBase> outputMesh = deformer.Deform(sourceGeos, cagePoints, out string err);
            if(outputMesh == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);

            DA.SetDataList(m_outGeometry, outputMesh );

        }
        protected override System.Drawing.Bitmap Icon => Icons.DeformCageFromPointsIcon;
        public override Guid ComponentGuid => new Guid("1e8588ee-48ce-4696-95b0-25087a3cfd32");
    }
}
