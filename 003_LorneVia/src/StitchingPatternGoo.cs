/*
 * Wraps a Callavo.StitchingPattern so it can be passed between Grasshopper components. The wrapper
 * always reports itself valid under the name "Callavo stitching pattern". Casts, Read and Write
 * all return false. Duplicate builds a new wrapper around the same pattern object.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace LorneVia
{
    class StitchingPatternGoo : IGH_Goo
    {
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
            get { return "Callavo stitching pattern"; }
        }
        string IGH_Goo.TypeDescription
        {
            get { return ""; }
        }

        /// <summary>
        /// The setter is private, so the pattern is fixed by the constructor and never replaced
        /// afterwards.
        /// </summary>
        public Callavo.StitchingPattern Pattern { get; private set; }

        public StitchingPatternGoo(Callavo.StitchingPattern pattern)
        {
            Pattern = pattern;
        }


        /// <summary>
        /// The copy holds the same pattern reference, so a change to the pattern appears in both
        /// wrappers.
        /// </summary>
        public IGH_Goo Duplicate()
        {
            StitchingPatternGoo o = new StitchingPatternGoo(Pattern);
            return o;
        }



        public bool Read(GH_IReader reader)
        {
            return false;
        }

        /// <summary>
        /// Scripts receive this wrapper rather than the pattern; they reach the pattern through the
        /// Pattern property.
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
