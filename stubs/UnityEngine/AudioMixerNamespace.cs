// Stand-in for the Unity engine (not Unity): the UnityEngine.Audio and UnityEngine.Serialization
// namespaces, which the game imports but takes no type from. An empty namespace is not seen from
// another assembly, so each holds one internal mark.
namespace UnityEngine.Audio
{
    internal static class NamespaceMark { }
}

namespace UnityEngine.Serialization
{
    internal static class NamespaceMark { }
}
