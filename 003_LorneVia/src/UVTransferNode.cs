/*
 * Grasshopper component that copies texture coordinates from a source mesh onto a copy of a target
 * mesh. SolveInstance maps the integer method to a TransferMethod and packs the method, both
 * meshes and the distance into a TransferUvsData. It then calls TransferUvs. On success the copy's
 * UV list is replaced by the returned array. On failure an error carries the returned message and
 * nothing is output.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorneVia
{
    public class UVTransferNode : GH_Component
    {
        private int m_inSrcMesh;
        private int m_inTgtMesh;
        private int m_inMethod;
        private int m_inDistance;

        private int m_outMesh;

        public UVTransferNode()
          : base("UV transfer", "UV transfer", "Transfer UVs from a source mesh to a target mesh", CallavoCat.Callavo, CallavoCat.MeshTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inSrcMesh = pManager.AddMeshParameter("Source mesh", "src", "Source mesh for the transfer", GH_ParamAccess.item);
            m_inTgtMesh = pManager.AddMeshParameter("Target mesh", "tgt", "Target mesh for the transfer", GH_ParamAccess.item);
            m_inMethod = pManager.AddIntegerParameter("Method", "mth", "0 - distance, 1 - raycast, 2 - topology", GH_ParamAccess.item);
            m_inDistance = pManager.AddNumberParameter("Distance", "d", "Distance from ", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMesh = pManager.AddMeshParameter("Output mesh", "msh", "Mesh with the transferred UVs", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh srcMesh = null, tgtMesh = null;
            int method = 0;
            double distance = 10.0;

            DA.GetData(m_inSrcMesh, ref srcMesh);
            DA.GetData(m_inTgtMesh, ref tgtMesh);
            DA.GetData(m_inMethod, ref method);
            DA.GetData(m_inDistance, ref distance);

            Callavo.TextureUtils.TransferMethod tMethod = Callavo.TextureUtils.TransferMethod.Distance;
            // Only 1 and 2 change the method; 0 or any other value, such as 5 or -1, keeps the
            // Distance method chosen above.
            switch (method)
            {
                case 1:
                    {
                        tMethod = Callavo.TextureUtils.TransferMethod.RayCast;
                        break;
                    }
                case 2:
                    {
                        tMethod = Callavo.TextureUtils.TransferMethod.Topology;
                        break;
                    }
            }

            // Working on a duplicate leaves the incoming target mesh, which upstream components
            // may share, unchanged. The transfer data and the new UVs both refer to this copy.
            tgtMesh = tgtMesh.DuplicateMesh();
            Callavo.TextureUtils.TransferUvsData transferUvData = new Callavo.TextureUtils.TransferUvsData(tMethod, srcMesh, tgtMesh, distance);

            Point2f[] transferUvs;
            string infoMessage;
            // On failure infoMessage is reported as an error and no mesh goes out.
            if (Callavo.TextureUtils.TransferUvs(transferUvData, false, out transferUvs, out infoMessage))
            {
                // The old coordinates are cleared before AddRange, so the copy holds only the
                // transferred set instead of having it appended after its previous UVs.
                tgtMesh.TextureCoordinates.Clear();
                tgtMesh.TextureCoordinates.AddRange(transferUvs);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "UV transfer failed: " + infoMessage);
                return;
            }

            DA.SetData(m_outMesh,tgtMesh);
            
        }

        protected override System.Drawing.Bitmap Icon => Icons.UvTransferIcon;

        public override Guid ComponentGuid => new Guid("888772a1-1084-44d4-8301-42943383d4e1");
    }
}
