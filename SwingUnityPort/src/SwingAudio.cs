using UnityEngine;

namespace Swing.UnityPort
{
    // Story sounds that are placed relative to whoever is listening rather than at a spot in the world.
    public static class SwingAudio
    {
        // How many times nearer than its true distance a giant's roar is placed, so a roar from a
        // tower top still fills the ear. Chosen.
        public const float RoarTall = 6f;

        // The giant host's roar, from the listener's position plus 'fromEar' (the true offset
        // already divided by RoarTall by the caller).
        public static void HostRoar(Vector3 fromEar)
        {
            Camera cam = Camera.main;
            Vector3 ear = cam != null ? cam.transform.position : Vector3.zero;
            SwingSfx.Animal("gorilla_roar", ear + fromEar, 1f, 60f); // chosen clip name and radius
        }
    }
}
