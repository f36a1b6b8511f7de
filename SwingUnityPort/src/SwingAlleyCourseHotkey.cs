using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>F7 respawns the player at the course start (offline only).</summary>
    public sealed class SwingAlleyCourseHotkey : MonoBehaviour
    {
        private void Update()
        {
            // GetKeyDown fires once per press; respawn is skipped while in an online room.
            if (Input.GetKeyDown(KeyCode.F7) && !SwingNet.InRoom)
                SwingAlleyCourse.PlacePlayerAtStart();
        }
    }
}
