/*
 * Turns a closed curve into a planar quad mesh with a chosen edge length, and can turn an edited
 * mesh back into a curve on its source object. Apply builds the mesh and adds or replaces it in
 * the document through the action's links. ApplyInverse rebuilds the parent curve from the mesh's
 * longest open boundary. The edge length is the only setting; it is edited in the UI and persisted
 * by Read and Write.
 */
#region Usings

using Eto.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.UI;
using System.Collections.Generic;
using System.Linq;
using Callavo;

#endregion Usings

namespace GaltaLio
{
    public class QuadMeshAction : AbstractAction
    {
        const string EdgeLengthKey = "quadmesh.edgelength";

        public static Descriptor ThisDesc = new Descriptor() { Name = "Planar quad mesh", Description = "Create planar quad meshes from curves",  ActionKind = Kind.QuadPlanarMesh};
        public override Kind ActionKind => Kind.QuadPlanarMesh;

        private double m_edgeLength = 5;

        public QuadMeshAction() : base()
        {
            Name = "Quad mesh";
        }

        public static AbstractAction Create()
        {
            return new QuadMeshAction();
        }

        /// <summary>
        /// This action reports no accessory objects.
        /// </summary>
        public override HashSet<ActionObject> GetAccessories()
        { 
            return new HashSet<ActionObject>();
        }

        public override ActionObject Apply(RhinoDoc doc, ActionObject actObj)
        {
            // Open curves and non-curve geometry produce no mesh.
            if (!(doc.Objects.FindGeometry(actObj.Id) is Curve crv))
                return null;
         
            if (!crv.IsClosed)
                return null;

            // The model's absolute tolerance is passed so the mesh builder works to the document's
            // precision.
            var mesh = MeshUtils.CreatePlanarQuadMesh(crv, m_edgeLength, doc.ModelAbsoluteTolerance);
            AddOrReplaceInRhinoDoc(doc, actObj, mesh);
            return Links[actObj];
        }

        public override ActionObject ApplyInverse(RhinoDoc doc, ActionObject actObj)
        {
            var rhinonObj = doc.Objects.FindId(actObj.Id);
            if (rhinonObj == null)
                return null;

            // Only meshes for which IsTransformed reports true are processed, and that call also
            // supplies the parent the curve is written back to.
            if (!IsTransformed(actObj, out ActionObject parent))
                return null;

            Mesh mesh = rhinonObj.Geometry as Mesh;
            if(mesh == null)
                return null;

            Polyline[] polylines = mesh.GetNakedEdges();
            if(polylines == null || polylines.Length == 0)
                return null;
            // Picks the longest naked-edge loop as the boundary to recover. Example: an outer edge
            // of length 40 and a hole of length 12 gives the 40 one.
            Polyline longest = null;
            double maxLength = 0;
            foreach(Polyline poly in polylines)
            {
                if (poly.Length > maxLength)
                {
                    longest = poly;
                    maxLength = poly.Length;
                }
            }

            Curve crv = null;
            // If the parent is still a curve, its degree is reused for an interpolated curve
            // through the boundary vertices. Otherwise the boundary becomes a polyline curve.
            if (doc.Objects.FindGeometry(parent.Id) is Curve parentCrv)
            {
                crv = Curve.CreateInterpolatedCurve(longest, parentCrv.Degree);
            }
            else
            {
                crv = new PolylineCurve(longest);
            }

            ReplaceInverse(doc, parent, crv);
            return parent;
        }

        public override Control GetUiControl(RhinoDoc doc)
        {
            //Length of quad side
            NumericStepper edgeLengthStepper = new NumericStepper { Value = m_edgeLength, MinValue = 0.1, MaxValue = 10000, DecimalPlaces = 2 };
            edgeLengthStepper.ValueChanged += (s, e) => PauseAndEdit(() => { m_edgeLength = edgeLengthStepper.Value; });

            var layout = new ModifierLayout();
            layout.Rows.Add(ModifierLayout.CreateRow("Edge length".Tr(), edgeLengthStepper));
            return layout;                
        }

        public override void Read(ArchivableDictionary dict)
        {
            base.Read(dict);
            // A missing key keeps the current edge length.
            m_edgeLength = dict.GetDouble(EdgeLengthKey, m_edgeLength);
        }

        public override ArchivableDictionary Write()
        {
            var dict = base.Write();
            // Stored under the same key that Read uses, so the setting round-trips.
            dict.Set(EdgeLengthKey, m_edgeLength);
            return dict;
        }
    }
}
