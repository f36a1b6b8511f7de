// Stand-in for the Unity engine (not Unity): the UnityEngine.Networking namespace, which the
// game imports and takes nothing from.
namespace UnityEngine.Networking
{
}
