/*
 * A named list of ColorGroup items with no members of its own.
 */
using System.Collections.ObjectModel;

namespace Callavo
{
    public class ColorGroupCollection : Collection<ColorGroup>
    {
    }
}
