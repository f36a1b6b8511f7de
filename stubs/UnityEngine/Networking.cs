// Stand-in for the Unity engine (not Unity): the UnityEngine.Networking and
// UnityEngine.SocialPlatforms namespaces, which the game imports and takes nothing from. An empty
// namespace is not seen from another assembly, so each holds one internal mark.
namespace UnityEngine.Networking
{
    internal static class NamespaceMark { }
}

namespace UnityEngine.SocialPlatforms
{
    internal static class NamespaceMark { }
}
