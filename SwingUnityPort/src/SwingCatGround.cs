/*
 * Returns a ground height for a point by snapping it to a grid cell and keeping up to 64 recent
 * answers, each with its cell and the frame it was computed on, in parallel arrays. A cache miss
 * takes the city-box height for the cell, raises it to any higher static hit from a downward
 * physics ray, and writes the result into the next slot. Fresh marks every slot as long expired
 * when play starts, so stale entries never match.
 */
using UnityEngine;
namespace Swing.UnityPort
{
    // Ground height per grid cell, cached for a few frames.
    public static class SwingCatGround
    {
        private const float U = 6.76f;
        private const int Slots = 64;
        private const int Keep = 8;
        private const float Cell = 12.5f, Band = 10f;
        private const int NotRays = ~(1 << 2);
        private static readonly int[] _x = new int[Slots], _y = new int[Slots], _z = new int[Slots];
        private static readonly int[] _f = new int[Slots];
        private static readonly float[] _g = new float[Slots];
        private static int _next;
        private static readonly RaycastHit[] _hits = new RaycastHit[Keep];

        // Clears the cache when play starts.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { for (int i = 0; i < Slots; i++) _f[i] = -999; _next = 0; }

        public static float At(Vector3 m)
        {
            // Horizontal cells are 1/12.5 = 0.08 units wide and vertical bands 0.1 tall, so x =
            // 1.0 gives cx = 12 and y = 0.35 gives cy = 3.
            int cx = Mathf.FloorToInt(m.x * Cell), cy = Mathf.FloorToInt(m.y * Band), cz = Mathf.FloorToInt(m.z * Cell);
            int now = Time.frameCount;
            // A hit needs the same cell and a frame age from 0 to 7; the now >= check rejects a
            // slot stamped in a later frame.
            for (int i = 0; i < Slots; i++)
                if (_x[i] == cx && _z[i] == cz && _y[i] == cy && now - _f[i] < Keep && now >= _f[i]) return _g[i];
            // The ray starts 0.08 above the top of the band (0.48 for cy = 3) at the cell centre.
            float from = (cy + 1) / Band + 0.08f;
            var o = new Vector3((cx + 0.5f) / Cell, from, (cz + 0.5f) / Cell);
            float h = SwingCityBoxes.GroundHeightAt(o.x * U, o.z * U, from * U) / U;
            // Layer 2 is masked out and triggers ignored, and the shared buffer holds at most
            // eight hits.
            int n = Physics.RaycastNonAlloc(o, Vector3.down, _hits, 4f, NotRays, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var hit = _hits[i];
                if (hit.collider == null) continue;
                var rb = hit.collider.attachedRigidbody;
                if (rb != null && !rb.isKinematic) continue;                // moving bodies are not ground
                if (hit.point.y > h) h = hit.point.y;
            }
            // Slots are reused round-robin, so the 65th miss overwrites the first.
            int slot = _next; _next = (_next + 1) % Slots;
            _x[slot] = cx; _y[slot] = cy; _z[slot] = cz; _f[slot] = now; _g[slot] = h;
            return h;
        }
    }
}
