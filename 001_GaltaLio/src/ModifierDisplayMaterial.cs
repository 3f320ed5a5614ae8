/*
 * A display material that reports whether it is still usable.
 */
using Rhino.Display;
namespace GaltaLio
{
    internal class ModifierDisplayMaterial : DisplayMaterial
    {
        /// <summary>
        /// Always true here. The conduit rebuilds a material only when this returns false.
        /// </summary>
        internal virtual bool IsValid()
        {
            return true;
        }
    }
}
