/*
 * Hands a mesh, a list of curves, a push amount and a radius to Callavo.MeshUtils.DodgeCurves and
 * outputs the mesh it returns. Each input is read through the index recorded for it during
 * registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;

using System.Windows.Forms;

namespace LorneVia
{
    public class DodgeCurveNode : GH_Component
    {
        public DodgeCurveNode()
          : base("Dodge curve", "Dodgecrv", "Offset a mesh starting from a number of curves", CallavoCat.Callavo, CallavoCat.MeshTools)
        { }
        /// <summary>
        /// These starting values are replaced in RegisterInputParams by the returned indices, which
        /// follow the order of the Add calls: mesh 0, curves 1, push 2, radius 3.
        /// </summary>
        int m_inMesh = 0;
        int m_inPushFactor = 0;
        int m_inCrvs = 0;
        int m_inRadius = 1;

        int m_outMesh = 0;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inMesh = pManager.AddMeshParameter("Mesh", "m", "Mesh to use for the dodging", GH_ParamAccess.item);
            // Curves use list access, so one solve receives every connected curve together instead
            // of running once per curve.
            m_inCrvs = pManager.AddCurveParameter("Curves", "crvs", "Curves to dodge", GH_ParamAccess.list);
            m_inPushFactor = pManager.AddNumberParameter("Push amount", "psh", "Amount to push down", GH_ParamAccess.item);
            m_inRadius = pManager.AddNumberParameter("Radius", "r", "Radius to be used for the pusing", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddMeshParameter("Mesh", "m", "Output mesh", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            Mesh mesh = null;
            // If no value arrives for push amount or radius, it stays at 10.
            double pushFactor = 10;
            List<Curve> curves = new List<Curve>();
            double curveDodgeRadius = 10;

            DA.GetData(m_inMesh, ref mesh);
            DA.GetData(m_inPushFactor, ref pushFactor);
            DA.GetData(m_inRadius, ref curveDodgeRadius);
            // GetDataList appends to the empty list created above, so the list holds only this
            // solve's curves.
            DA.GetDataList(m_inCrvs, curves);

            // DodgeCurves takes the push factor as a float, so the double input is narrowed here.
            Mesh outMesh = Callavo.MeshUtils.DodgeCurves(mesh, (float)pushFactor, curves, curveDodgeRadius);
            DA.SetData(m_outMesh, outMesh);
        }

        protected override System.Drawing.Bitmap Icon => Icons.DodgeCurveIcon;
        public override Guid ComponentGuid => new Guid("4e65ff80-a84b-421d-87a1-827f190b9a0c");

    }
}
