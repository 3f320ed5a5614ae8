using System.Collections.Generic;

namespace Callavo.Collections
{
    /// <summary>
    /// Hash set of neighbour and edge ids used by the topology helpers.
    /// </summary>
    public class FastHashSet<T> : HashSet<T>
    {
    }
}
