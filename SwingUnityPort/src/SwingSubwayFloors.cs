using UnityEngine;

namespace Swing.UnityPort
{
    // The ground under the subway station, on two levels. Level one is the hall slab
    // inside a station's footprint, plus the stair trench around it. Level two is the
    // line below, along the track on either side of the stations. Surfaces come from
    // physics casts against the built station. Where no cast lands, the trench floor
    // under the hall level stands in.
    public static class SwingSubwayFloors
    {
        private const float U = 6.76f;                                               // units per metre
        private const float Trench = 9.5f;                                            // trench floor below the hall floor
        private const float StairsOut = 92f;                                         // stair flight reach, out of the hall's side
        private const float StairsAlong = 125f;                                      // trench length beyond the hall's end
        private const float CastUp = 2.5f;                                            // how far up the feeler starts above a foot
        // How far the line may run off the track's side, and how far below the street the dug levels begin.
        private const float WellUnder = 14f;

        // Which level's surface is under this column: a station hall (with its stair trench
        // within sideRoom of the hall's side), else the line along the track. Out parameters
        // feed the caller's own tests.
        private static bool Dug(float x, float z, float sideRoom, out float lineX, out float floor, out float street, out bool hall)
        {
            lineX = floor = street = 0f; hall = false;
            SwingStationSpec spec = SwingSubway.Spec; var origins = SwingSubway.Origins;
            if (spec == null || spec.hull == null || spec.train == null || origins.Count == 0) return false;
            SwingStationSpec.Hull h = spec.hull;
            float lo = float.MaxValue, hi = float.MinValue;
            for (int k = 0; k < origins.Count; k++)
            {
                // These are set from each station in turn, so a miss leaves the last station's
                // values. The line test below uses that last station's X.
                lineX = origins[k].x; street = origins[k].y; floor = origins[k].y + h.floorY;
                lo = Mathf.Min(lo, origins[k].z); hi = Mathf.Max(hi, origins[k].z);
                float off = Mathf.Abs(x - origins[k].x), ext = Mathf.Abs(z - origins[k].z);
                // The hall side reach grows by sideRoom. Along the hall's axis the trench adds
                // StairsAlong only for columns outside the hall's width, so the trench reaches
                // past the ends but the hall itself does not.
                if (off <= h.width * 0.5f + sideRoom && ext <= h.depth * 0.5f + (off > h.width * 0.5f ? StairsAlong : 0f))
                {
                    hall = true; return true;
                }
            }
            // The line runs 960 units past the first and last station ends along Z.
            float side = h.depth * 0.5f + 960f;
            return Mathf.Abs(x - lineX) <= spec.train.trackHalf + WellUnder && z >= lo - side && z <= hi + side;
        }

        // Nearest surface under this column at or below maxY (world units): true with the
        // surface's level in `under`. Steep faces and moving bodies carry no foot.
        public static bool FloorUnder(float x, float z, float maxY, out float under)
        {
            // Returns false when no level is under the column, so the caller falls back to its own
            // ground and does not use the trench floor.
            under = 0f; float lineX, floor, street, cast, up;
            if (!Dug(x, z, StairsOut, out lineX, out floor, out street, out bool hall)) return false;
            // Only feet at least WellUnder below the street and no more than 40 above the deepest
            // floor cast. Above or below that band there is no dug surface to find.
            if (maxY > street - WellUnder || maxY < floor - 40f) return false;
            up = maxY + CastUp;
            // The game works in world units and physics in metres, so the cast origin is divided
            // by U and hit points are multiplied back. The 20 m cast is about 135 world units down
            // from CastUp above the foot.
            int n = Physics.RaycastNonAlloc(new Vector3(x, up, z) / U, Vector3.down, _hits, 20f,
                ~4, QueryTriggerInteraction.Ignore);
            cast = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                RaycastHit hit = _hits[i];
                if (hit.normal.y < 0.5f) continue; // steep faces turn no foot
                Rigidbody b = hit.rigidbody;
                // Dynamic bodies and the player's own kinematic body are skipped, so the player
                // never stands on itself or on loose debris. Static colliders and other kinematic
                // bodies still count.
                if (b != null && (!b.isKinematic || b.TryGetComponent<SwingPlayerMotor>(out _))) continue;
                // The highest valid hit wins, because the hit buffer is not sorted by distance.
                // With more than 16 hits some surfaces are dropped.
                cast = Mathf.Max(cast, hit.point.y * U);
            }
            under = cast > float.NegativeInfinity ? cast : floor - Trench; // trench floor where no cast lands
            return true;
        }

        // Keeps a foot on the lower levels between the walls of the hall or the line.
        public static void Keep(ref Vector3 pos, ref Vector3 prev, float r)
        {
            // Only feet well below the street level are kept. At street level this does nothing.
            float lineX, floor, street;
            bool hall;
            // The previous position decides which walls apply, so one step across a boundary
            // cannot move the foot between hall and line rules.
            if (!Dug(prev.x, prev.z, 0f, out lineX, out floor, out street, out hall)) return;
            if (pos.y > street - 8f || pos.y < floor - 40f) return;
            SwingStationSpec spec = SwingSubway.Spec;
            // Hall walls sit 4 units in from the hull's half width, and line walls sit 10 past the
            // track half width. Both are shrunk by the foot radius r.
            float room = (hall ? spec.hull.width * 0.5f - 4f : spec.train.trackHalf + 10f) - r;
            float side = pos.x - lineX;
            if (Mathf.Abs(side) <= room) return;
            float into = pos.x - prev.x;
            pos.x = lineX + Mathf.Sign(side) * room;
            // Verlet-style integrators take velocity from pos - prev. This leaves a quarter of the
            // lateral step as a small push into the wall, with the sign reversed, rather than
            // killing it. For example, if into is 2, prev lands 0.48 past pos.
            prev.x = pos.x + into * 0.24f;
        }

        // Whether a point in metres is down on the track level.
        public static bool OnTheTracks(Vector3 metres)
        {
            Vector3 w = metres * U;
            float lineX, floor, street;
            bool hall;
            if (!Dug(w.x, w.z, 0f, out lineX, out floor, out street, out hall)) return false;
            // In a hall, track level is more than 3 below the hall floor. On the line it is more
            // than 8 below the street. Points more than 40 below the floor never count.
            if (w.y > floor - 40f) return w.y < (hall ? floor - 3f : street - 8f);
            return false;
        }

        /// <summary>
        /// Shared buffer for RaycastNonAlloc. Calls must stay on the main thread and must not be
        /// re-entered.
        /// </summary>
        private static readonly RaycastHit[] _hits = new RaycastHit[16];
    }
}
