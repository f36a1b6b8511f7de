using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Marks the course crew's talker, the one hanger who calls out to the player; his voice is the
    /// AudioSource that SwingCourseCrew hangs under him.
    /// </summary>
    public sealed class SwingCrewTalker : MonoBehaviour
    {
    }
}
