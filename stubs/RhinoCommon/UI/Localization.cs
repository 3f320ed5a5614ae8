// Stand-in for RhinoCommon's Rhino.UI (Rhino can't be had here): localized string pairs, written from what the project calls.
namespace Rhino.UI
{
    public class LocalizeStringPair
    {
        public LocalizeStringPair(string english, string local)
        {
            English = english;
            Local = local;
        }

        public string English { get; }
        public string Local { get; }
        public override string ToString() => Local;
        public static implicit operator string(LocalizeStringPair pair) => pair?.Local;
    }
}
