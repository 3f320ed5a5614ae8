/*
 * Builds a binding mesh between two meshes along two curves. SolveInstance reads the tolerances,
 * depth, join flag, both meshes, both curves and a pattern index. Curves that are not already
 * polyline curves are converted with ToPolyline. The index selects one entry from
 * BindingsDefaultPatterns.CreateDefaultPatterns. A BindingsMeshBuilder receives the tolerances,
 * that pattern, and the mesh and polyline pairs; JoinToMesh and Depth are then set and Create is
 * called. The two outputs are set only when Create returns true.
 */
using System;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Callavo;

namespace LorneVia
{
    public class BindingNode : GH_Component
    {
        /// <summary>
        /// The Right and Left fields back the First and Second inputs.
        /// </summary>
        private int m_inRightMesh;
        private int m_inLeftMesh;
        private int m_inRightCurve;
        private int m_inLeftCurve;
        private int m_inPattern;
        private int m_inTolerance;
        private int m_inAngleTolerance;
        private int m_inDepth;
        private int m_inJoinMeshes;
        private int m_outMeshes;
        private int m_outStitchingCurves;

        public BindingNode() : base("Binding", "Binding", "Generate a new binding", CallavoCat.Callavo, CallavoCat.GenTools)
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            m_inRightMesh = pManager.AddMeshParameter("First mesh", "fstm", "First mesh to generate the binding from", GH_ParamAccess.item);
            m_inLeftMesh = pManager.AddMeshParameter("Second mesh", "sndm", "Second mesh to generate the binding to", GH_ParamAccess.item);
            m_inRightCurve = pManager.AddCurveParameter("First curve", "fstc", "First curve to use for binding gen", GH_ParamAccess.item);
            m_inLeftCurve = pManager.AddCurveParameter("Second curve", "sndc", "Second curve to use for binding gen", GH_ParamAccess.item);
            m_inPattern = pManager.AddIntegerParameter("Pattern index", "pidx", "Index of the pattern to use", GH_ParamAccess.item,0);
            m_inDepth = pManager.AddNumberParameter("Depth", "d", "Depth of the binding", GH_ParamAccess.item, 1.0);
            m_inJoinMeshes = pManager.AddBooleanParameter("Join meshes", "jm", "If false only the binding will be generated", GH_ParamAccess.item,false);
            // The default absolute tolerance is 0.001. It is used both for curve conversion and by
            // the builder.
            m_inTolerance = pManager.AddNumberParameter("Tolerance", "t", "Absolute tolerance for generation", GH_ParamAccess.item, 1.0*0.001);
            m_inAngleTolerance = pManager.AddNumberParameter("AngleTolerance", "at", "Angle tolerance, in radians", GH_ParamAccess.item, 0.0172);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            m_outMeshes = pManager.AddMeshParameter("Generated meshes", "gm", "Bindings generated", GH_ParamAccess.list);
            m_outStitchingCurves = pManager.AddCurveParameter("Stitching curves", "sc", "", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double depth = 1.0;
            // Tolerances start at zero here, so if reading those inputs fails, zero goes to
            // ToPolyline and to the builder.
            double tolerance = 0.0, angleTol = 0.0;
            int pIdx = 0;
            bool joinMeshes = false;

            DA.GetData(m_inTolerance, ref tolerance);
            DA.GetData(m_inAngleTolerance, ref angleTol);

            DA.GetData(m_inDepth, ref depth);
            DA.GetData(m_inJoinMeshes, ref joinMeshes);

            Mesh m1 = null;
            Mesh m2 = null;
            DA.GetData(m_inRightMesh, ref m1);
            DA.GetData(m_inLeftMesh, ref m2);

            Curve c1 = null;
            Curve c2 = null;
            DA.GetData(m_inRightCurve, ref c1);
            DA.GetData(m_inLeftCurve, ref c2);
            DA.GetData(m_inPattern, ref pIdx);
         

            // A curve that is already a PolylineCurve is used as is. Any other curve is converted
            // with ToPolyline(tolerance, angle tolerance, minimum segment length 0.1, maximum
            // segment length 50.0).
            PolylineCurve r = c1 as PolylineCurve;
            if (r == null)
            {
                r = c1.ToPolyline(tolerance, angleTol, 0.1, 50.0);
            }
            PolylineCurve l = c2 as PolylineCurve;
            if (l == null)
            {
                l = c2.ToPolyline(tolerance, angleTol, 0.1, 50.0);
            }

            
            var strategies = BindingsDefaultPatterns.CreateDefaultPatterns();
            // An index outside the pattern count falls back to the first pattern. With 3 patterns,
            // both 7 and -1 become 0.
            if (pIdx < 0 || pIdx >= strategies.Count)
                pIdx = 0;
        

            // The pattern is the pIdx-th entry in the collection's enumeration order, looked up
            // again by its key. The first mesh and first polyline go at position 0, the second
            // ones at position 1.
            BindingsMeshBuilder builder = new BindingsMeshBuilder(tolerance, angleTol,
                strategies[strategies.ElementAt(pIdx).Key],
                new Mesh[2] { m1, m2 },
                new Curve[2] { r,l });
            // JoinToMesh and Depth are set after construction and before Create, so Create sees
            // these values.
            builder.JoinToMesh = joinMeshes;
            builder.Depth = depth;

            // When Create returns false, neither output is set and the component produces no data.
            if(builder.Create())
            {
                DA.SetDataList(m_outMeshes, builder.BindingsMeshes);

                DA.SetDataList(m_outStitchingCurves, builder.StitchingCurve);
            }

        }

       
        protected override System.Drawing.Bitmap Icon
        {
            get { return Icons.BindingsIcon; }
        }
        public override Guid ComponentGuid => new Guid("e69747c0-0b5c-4aa2-95e6-112e546d0964");
    }
}
