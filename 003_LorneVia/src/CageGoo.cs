/*
 * Wraps a Callavo.CageDeformer so it can travel through Grasshopper wires as data. The wrapper
 * always reports itself valid under the type name "Cage". It refuses every cast, and its Read and
 * Write return false, so nothing is stored with a saved file. Duplicate creates a new wrapper that
 * points to the same deformer.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;


namespace LorneVia
{
    //==========================
    // Cage stuff
    //==========================
    class CageGoo : IGH_Goo
    {
        /// <summary>
        /// The deformer is shared by reference: a duplicate holds this same object, so changes to
        /// it are seen through every copy.
        /// </summary>
        internal Callavo.CageDeformer Deformer;

        bool IGH_Goo.IsValid
        {
            get { return true; }
        }
        string IGH_Goo.IsValidWhyNot
        {
            get { return "Valid"; }
        }
        string IGH_Goo.TypeName
        {
            get { return "Cage"; }
        }
        string IGH_Goo.TypeDescription
        {
            get { return ""; }
        }

        /// <summary>
        /// Both this public CastFrom and the explicit IGH_Goo version return false; calls made
        /// through the IGH_Goo interface use the explicit one.
        /// </summary>
        public bool CastFrom(object source)
        {
            return false;
        }

        public bool CastTo<T>(out T target)
        {
            target = default(T);
            return false;
        }

        public IGH_Goo Duplicate()
        {
            CageGoo o = new CageGoo();
            o.Deformer = Deformer;
            return o;
        }



        public bool Read(GH_IReader reader)
        {
            return false;
        }

        /// <summary>
        /// Scripts receive the CageGoo wrapper itself, not the deformer inside it.
        /// </summary>
        public object ScriptVariable()
        {
            return this;
        }

        public bool Write(GH_IWriter writer)
        {
            return false;
        }

        bool IGH_Goo.CastFrom(object source)
        {
            return false;
        }

        bool IGH_Goo.CastTo<T>(out T target)
        {
            target = default(T);
            return false;
        }

        IGH_GooProxy IGH_Goo.EmitProxy()
        {
            throw new System.NotImplementedException();
        }
    }

}
