/*
 * Draws each incoming geometry item in the Rhino viewport in a chosen colour and produces no
 * outputs. BeforeSolveInstance empties the nested ViewManager's curve and mesh lists. Each
 * SolveInstance call then adds one item: curves and meshes as they are, and SubD, Brep or Surface
 * input converted to meshes. The viewport asks the manager for a clipping box and draws its
 * contents, and the colour set by the last solve applies to every item drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Display;

using Rhino;

using System.Drawing;

namespace LorneVia
{
    public class GeometryPreviewNode : GH_Component
    {
        public GeometryPreviewNode()
            : base("Geometry preview", "Gview", "Preview a list of geometry in the 3D view", CallavoCat.Callavo, CallavoCat.GenTools)
        { }

        int m_inGeometry = 0;
        int m_inColor = 1;

        /// <summary>
        /// Solving and drawing share this manager: solves fill it, and ClippingBox and
        /// DrawViewportMeshes read it.
        /// </summary>
        ViewManager m_viewManager = new ViewManager();

        public override void RemovedFromDocument(GH_Document document)
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Item access runs one solve per geometry item, so the lists accumulate every item of
            // one run.
            m_inGeometry = pManager.AddGeometryParameter("Geometry", "geos", "Geometry to preview", GH_ParamAccess.item);
            m_inColor = pManager.AddColourParameter("Color", "cl", "Color of the preview", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        /// <summary>
        /// The box is the union of every stored curve and mesh, so previewed items fall inside the
        /// viewport's clipping range.
        /// </summary>
        public override Rhino.Geometry.BoundingBox ClippingBox => m_viewManager.ComputeBoundingBox();
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            m_viewManager.DrawObjects(args.Display);
        }


        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();

            // Clearing the lists before the solves keeps only the geometry of the current run.
            m_viewManager.Curves.Clear();
            m_viewManager.Meshes.Clear();

        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            // If no geometry arrives, this empty Mesh matches the Mesh case and is added.
            GeometryBase geometry = new Mesh();
            System.Drawing.Color col = Color.Black;

            DA.GetData(m_inGeometry, ref geometry);
            DA.GetData(m_inColor, ref col);

            // Cases are tested in order, so a Brep is meshed as a Brep before the Surface case is
            // reached; geometry of any other type is not drawn.
            switch (geometry)
            {
                case Curve c :
                    m_viewManager.Curves.Add(c);
                    break;
                case Mesh m:                    
                    m_viewManager.Meshes.Add(m);
                    break;
                case SubD subD:
                    // The 3 is passed to CreateFromSubD as the display density.
                    Mesh m1 = Mesh.CreateFromSubD(subD, 3);
                    m_viewManager.Meshes.Add(m1);
                    break;
                case Brep b:
                    // Meshing a Brep returns an array of meshes, so the whole array is added.
                    Mesh[] m2 = Mesh.CreateFromBrep(b, MeshingParameters.Default);
                    m_viewManager.Meshes.AddRange(m2);
                    break;
                case Surface s:
                    Mesh m3 = Mesh.CreateFromSurface(s, MeshingParameters.Default);
                    m_viewManager.Meshes.Add(m3);
                    break;
            }

            // Setting Color also replaces the display material, so shaded meshes and curves both
            // take the latest colour.
            m_viewManager.Color = col;

        }

        protected override System.Drawing.Bitmap Icon => Icons.CurveViewIcon;
        public override Guid ComponentGuid => new Guid("23204F58-8AAD-4186-9E49-138F30AB5235");

        public class ViewManager
        {
            public System.Drawing.Color Color
            {
                get { return m_color; }
                // Curves are drawn with m_color and meshes with m_material, so the setter keeps
                // the two in step.
                set { m_color = value; m_material = new DisplayMaterial(value); }
            }
            System.Drawing.Color m_color = System.Drawing.Color.Black;
            /// <summary>
            /// This gray material is used for meshes until Color is first set.
            /// </summary>
            DisplayMaterial m_material = new DisplayMaterial(System.Drawing.Color.Gray);
            
            public Rhino.Geometry.BoundingBox ComputeBoundingBox() 
            {
                // Union grows the box outward from Empty; with no items, the empty box is
                // returned.
                Rhino.Geometry.BoundingBox bBox = Rhino.Geometry.BoundingBox.Empty;

                foreach(var c in Curves)
                {
                    bBox.Union(c.GetBoundingBox(false));
                }

                foreach (var c in Meshes)
                {
                    bBox.Union(c.GetBoundingBox(false));
                }

                return bBox;
            }
            public void DrawObjects(DisplayPipeline display)
            {
                for (int i = 0; i < Curves.Count; i++)
                {
                    display.DrawCurve(Curves[i], m_color);
                }

                for (int i = 0; i < Meshes.Count; i++)
                {
                   display.DrawMeshShaded(Meshes[i], m_material);
                }

            }

            public List<Curve> Curves = new List<Curve>();
            public List<Mesh> Meshes = new List<Mesh>();
        }
    }
}
