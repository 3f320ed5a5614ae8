/*
 * Holds the document, a bindings pattern, two SubDs and two curves passed in at construction, plus
 * the JoinToSubD and Depth settings, for building binding SubDs. Create clears the BindingsMeshes
 * and StitchingCurve results and returns false, so both read null after it runs.
 */
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using Callavo;
using Rhino.Geometry.Collections;

namespace Callavo
{
    internal class BindingSubDBuilder
    {

        internal bool JoinToSubD { get; set; } = true;
        internal double Depth { get; set; } = 1.0;
        RhinoDoc m_doc;
        BindingsPattern m_bindingsPattern;
        SubD[] m_bindingMeshes;
        Curve m_stitchingCurve;
        internal SubD[] BindingsMeshes { get => m_bindingMeshes; }
        internal Curve StitchingCurve { get => m_stitchingCurve; }

        SubD[] m_subDs = new SubD[2];
        Curve[] m_curves = new Curve[2];
        
        internal BindingSubDBuilder(RhinoDoc doc,
            BindingsPattern bindingsPattern, SubD[] subds, Curve[] curves)
        {
            m_doc = doc;
            m_bindingsPattern = bindingsPattern;
            m_subDs = subds;
            m_curves = curves;
        }

        internal bool Create()
        {
            m_bindingMeshes = null;
            m_stitchingCurve = null;

            return false;
        }


    }
}
