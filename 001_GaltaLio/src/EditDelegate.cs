/*
 * Declares EditDelegate, a callback that takes no arguments and returns nothing.
 */
namespace GaltaLio
{
    public delegate void EditDelegate();
}
