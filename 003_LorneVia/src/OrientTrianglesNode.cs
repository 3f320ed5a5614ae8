/*
 * Makes the triangle orientation of one mesh consistent with MeshVoodoo.OrientTriangles.
 * SolveInstance reads the mesh and compacts it with MeshVoodoo.Compact. It orients the triangles,
 * compacts the result again and writes it to the single output.
 */
using System;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
    public class OrientTrianglesNode : GH_Component
    {
        private int m_inMesh;
        private int m_outMesh;

        public OrientTrianglesNode() : base("Orient triangles", "Orient", "Sort the components to have the same orientation", CallavoCat.Callavo, CallavoCat.MagicTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddGeometryParameter("Mesh", "m", "Mesh to remesh", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The output has list access but receives one mesh through SetData.
            m_outMesh = pManager.AddGeometryParameter("Output mesh", "outm", "Output mesh", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;
            DA.GetData(m_inMesh, ref mesh);

            // Compaction runs both before OrientTriangles and on the mesh it returns.
            MeshVoodoo.Compact(mesh);
            Mesh result = MeshVoodoo.OrientTriangles(mesh);
            MeshVoodoo.Compact(result);

            DA.SetData(m_outMesh, result);
        }


        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.OrientNormalsIcon; }
        }
        public override Guid ComponentGuid => new Guid("301365fd-45c2-4b21-aefb-90370ecb05e6");

    }
}
