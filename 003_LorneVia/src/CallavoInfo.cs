/*
 * Decides whether the plugin assembly loads at all. Grasshopper calls PriorityLoad before loading
 * the assembly's components; a positive IsLicensed result returns Proceed, and otherwise Abort
 * stops the components from loading.
 */
using Grasshopper.Kernel;
using System.Windows.Forms;

namespace LorneVia
{
    public class CallavoInfo : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            string filename = Callavo.FileUtils.GetLicenseFilename(out var errorMsg);
            var licensed = Callavo.CallavoNative.IsLicensed(filename);
            if (licensed)
                return GH_LoadingInstruction.Proceed;

            return GH_LoadingInstruction.Abort;
        }
    }
}
