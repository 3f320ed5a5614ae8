// Stand-in for RhinoCommon (Rhino can't be had here): runtime helpers, written from what the project calls.
namespace Rhino.Runtime.InteropWrappers
{
    /// <summary>The code imports this namespace; nothing in it is called.</summary>
    public static class InteropWrappersNamespace { }
}
