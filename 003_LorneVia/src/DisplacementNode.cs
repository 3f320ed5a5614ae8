/*
 * Reads a mesh, an image file path, an amount and a baseline, loads the file as a Rhino render
 * texture, and passes all four to Callavo.MeshUtils.DisplaceMesh. The mesh that call returns
 * becomes the single output. If the path does not name an existing file, the solve stops with an
 * error message before anything is loaded.
 */
using System;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;

namespace LorneVia
{
    public class DisplacementNode : GH_Component
    {
        public DisplacementNode() 
            : base("Displacement", "Displace", "Displace a node from a given image", CallavoCat.Callavo, CallavoCat.MeshTools)
        { }


        /// <summary>
        /// These starting indices are overwritten by the values the Add calls return during
        /// registration, so the order of those calls in RegisterInputParams decides them.
        /// </summary>
        int m_inMesh = 0;
        int m_inImage = 1;
        int m_inAmount = 2;
        int m_inBaseline = 3;

        int m_outMesh = 0;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddMeshParameter("Mesh", "m", "Mesh to displace", GH_ParamAccess.item);
            m_inImage = pManager.AddTextParameter("Displacement image", "img", "The image to use as displacement", GH_ParamAccess.item);
            m_inAmount = pManager.AddNumberParameter("Amount", "amount", "Amout to displace", GH_ParamAccess.item);
            // Baseline has a default of 0.0, so it can be left unconnected; the other three inputs
            // have no default.
            m_inBaseline = pManager.AddNumberParameter("Baseline", "bl", "Baseline of the ", GH_ParamAccess.item, 0.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddMeshParameter("Mesh", "m", "Displaced mesh", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh mesh = null;

            string imgPath = "";
            // If GetData finds no data for an input, the local keeps this starting value, for
            // example an amount of 1.
            double amount = 1;
            double baseLine = 0;

            DA.GetData(m_inMesh, ref mesh);
            DA.GetData(m_inImage, ref imgPath);
            DA.GetData(m_inAmount, ref amount);
            DA.GetData(m_inBaseline, ref baseLine);

            //Check the image
            if (!System.IO.File.Exists(imgPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "");
                return;
            }

            //Load the image as a render texture
            Rhino.Render.RenderTexture img = Rhino.Render.RenderContent.LoadFromFile(imgPath) as Rhino.Render.RenderTexture;

            // The texture from LoadFromFile and the two trailing -1 arguments are passed to
            // DisplaceMesh unchanged.
            Mesh outMesh = Callavo.MeshUtils.DisplaceMesh(mesh, img, amount, baseLine, -1, -1);
            DA.SetData(m_outMesh, outMesh);
        }
        protected override System.Drawing.Bitmap Icon => Icons.DisplaceIcon;
        public override Guid ComponentGuid => new Guid("758c1f23-a5ba-423f-8809-69e2ed96667a");
    }
}
