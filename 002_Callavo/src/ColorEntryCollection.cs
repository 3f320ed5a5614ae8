/*
 * A named list of ColorEntry items with no members of its own.
 */
using System.Collections.ObjectModel;

namespace Callavo
{
    public class ColorEntryCollection : Collection<ColorEntry>
    {
    }
}
