/*
 * Holds the tab name and sub-category names that each node passes to its GH_Component base
 * constructor to place itself in the Grasshopper ribbon.
 */
using Grasshopper.Kernel;

namespace LorneVia
{
    public class CallavoCat
    {
        public static readonly string Callavo = "Callavo";
        public static readonly string MagicTools = "Mesh voodoo";
        public static readonly string MeshTools= "Mesh tools";
        public static readonly string GenTools = "Gen tools";
        public static readonly string LastTools = "Last tools";
    }
}
