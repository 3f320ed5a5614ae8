using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;


namespace Callavo
{
    /// <summary>
    /// BindingSubD is the builder class that computes quad meshes between
    /// two subdivision surfaces and two curves.
    /// </summary>
    internal class BindingSubDBuilder
    {
        readonly RhinoDoc m_doc;
        readonly BindingsPattern m_bindingsPattern;
        SubD[] m_bindingMeshes;
        Curve m_stitchingCurve;

        /// <summary>
        /// returns the built mesh
        /// </summary>
        internal SubD[] BindingsMeshes { get => m_bindingMeshes; }
        internal Curve StitchingCurve { get => m_stitchingCurve; }

        #region inputs
        SubD[] m_subDs = new SubD[2];
        Curve[] m_curves = new Curve[2];
        /// <summary>
        /// Whether to join the bindings mesh to the top mesh
        /// </summary>
        internal bool JoinToSubD { get; set; } = true;

        /// <summary>
        /// The depth of the bindings
        /// </summary>
        internal double Depth { get; set; } = 1;
        #endregion

        /// <summary>
        /// Constructor for BindingSubDBuilder.
        /// </summary>
        /// <param name="doc">The Rhino.RhinoDoc doc</param>
        /// <param name="bindingsPattern">The bindings pattern</param>
        /// <param name="subds">The two meshes that will be connected by the bindings</param>
        /// <param name="curves">The two curves that will be used to determine the curviness of the stitching.</param>
        internal BindingSubDBuilder(RhinoDoc doc,
            BindingsPattern bindingsPattern,
            SubD[] subds,
            Curve[] curves)
        {
            m_doc = doc;
            m_bindingsPattern = bindingsPattern;
            // Input arrays are kept by reference and are not copied.
            m_subDs = subds;
            m_curves = curves;
        }

        /// <summary>
        /// Creates the quad mesh.
        /// </summary>
        /// <returns>True if mesh building was successful, false otherwise.</returns>
        internal bool Create()
        {
            // Results are cleared and Create always returns false, so callers must handle the
            // failure case.
            m_bindingMeshes = null;
            m_stitchingCurve = null;
            return false;
        }

    }
}
