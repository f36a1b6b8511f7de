// Stand-in for the Unity engine (not Unity): the UnityEngine.Audio namespace, which the game imports but takes no type from.
namespace UnityEngine.Audio
{
}
