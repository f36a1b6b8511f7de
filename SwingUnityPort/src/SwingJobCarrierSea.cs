using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingJobCarrierSea
    {
        const float U = 6.76f;

        // --- the lane this job flies over ---------------------------------------
        // A straight line laid out along the carrier's heading and re-laid
        // whenever the carrier has moved.
        public const float LaneFrom = -750f;  // astern
        public const float LaneTo = 1600f;  // off the bow
        const float LaneOff = 520f;
        const float HalfWide = 70f;

        static bool _laid;
        static Vector3 _laidFor;

        /// <summary>Point the lane was last laid from (SwingCarrier.At).</summary>
        public static Vector3 Middle { get; private set; }
        /// <summary>Live touch-down point.</summary>
        public static Vector3 Deck { get; private set; }
        /// <summary>Unit vector along the carrier's heading.</summary>
        public static Vector3 Fwd { get; private set; }
        /// <summary>Unit vector across the heading, on the side facing away from the world origin.</summary>
        public static Vector3 Out { get; private set; }
        /// <summary>Heading in Unity yaw degrees (SwingCarrier.Heading).</summary>
        public static float Yaw { get; private set; }
        /// <summary>Offset of the lane centre line from Middle, along Out.</summary>
        public static float Lane { get; private set; }

        public static float Sea { get { return -2.0710058f; } }

        /// <summary>Clears the laid state so the lane is laid afresh.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            // Static state can outlive a play session when domain reload is off, so it is reset
            // here.
            _laid = false;
            _laidFor = Vector3.zero;
        }

        /// <summary>
        /// Re-lay the lane against the carrier's current position. Returns
        /// false if SwingCarrier has not published a position yet or no
        /// lane offset clears land.
        /// </summary>
        public static bool Lay()
        {
            Vector3 point, touchDown;
            if (!SwingCarrier.At(out point, out touchDown)) return false;
            Deck = touchDown;
            // A move under 1 unit (squared distance under 1) keeps the old lane, but Deck is still
            // refreshed on every call.
            if (_laid && (point - _laidFor).sqrMagnitude < 1f) return true;
            // Cleared before the search so a failed search leaves no lane laid and the next call
            // searches again.
            _laid = false;

            float yaw = SwingCarrier.Heading;
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Horizontal perpendicular to fwd; at yaw 0, fwd is (0,0,1) and this is (1,0,0).
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);

            Middle = point;
            Yaw = yaw;
            Fwd = fwd;
            // Out points away from the world origin.
            Out = (right.x * point.x + right.z * point.z) >= 0f ? right : -right;

            // Push the lane out in 100-unit steps, up to 800, until the
            // whole band clears land.
            for (float d = 0f; d <= 800f; d += 100f)
            {
                // Tries offsets 520, 620, ... up to 1320, nine in all, and keeps the first that
                // clears.
                Lane = LaneOff + d;
                if (Clear()) { _laid = true; _laidFor = point; return true; }
            }
            return false;
        }

        // Band samples, scaled by U, against SwingOcean.IsLand.
        static bool Clear()
        {
            // Samples run from -900 to 1750 along Fwd, past both lane ends (-750 and 1600).
            for (float a = -900f; a <= 1750f; a += 75f)
                for (float o = -HalfWide; o <= 1100f; o += (o < HalfWide ? HalfWide : 250f))
                {
                    Vector3 q = P(Lane + o, a);
                    // Positions are scaled by U before the land test, and height is ignored.
                    if (SwingOcean.IsLand(q.x * U, q.z * U)) return false;
                }
            return true;
        }

        /// <summary>World position o along Out and a along Fwd from
        /// Middle, at sea height.</summary>
        public static Vector3 P(float o, float a)
        {
            Vector3 p = Middle + Out * o + Fwd * a;
            // Height is always Sea, whatever the height of Middle.
            p.y = Sea;
            return p;
        }

        /// <summary>A point 14 units ahead of the touch-down point and
        /// 0.1 below it.</summary>
        public static Vector3 DeckRing
        {
            get { return Deck - Vector3.up * 0.1f + Fwd * 14f; }
        }

        /// <summary>A point 260 units ahead of Middle, 12 above the
        /// deck.</summary>
        public static Vector3 OffTheBow
        {
            // Middle.y cancels out, so the height is always Deck.y + 12.
            get { return Middle + Fwd * 260f + Vector3.up * (Deck.y - Middle.y + 12f); }
        }

        /// <summary>Start of the lane.</summary>
        public static Vector3 ShipFrom { get { return P(Lane, LaneFrom); } }
        /// <summary>Where the sub starts.</summary>
        public static Vector3 SubFrom { get { return P(Lane + 950f, 420f); } }
        /// <summary>Where the sub fires.</summary>
        public static Vector3 SubFires { get { return P(Lane + 600f, 720f); } }
        /// <summary>Where the search starts.</summary>
        public static Vector3 SearchFrom { get { return P(Lane + 780f, 660f); } }

        /// <summary>Compass bearing from one point to another, in
        /// degrees.</summary>
        public static float YawTo(Vector3 from, Vector3 to)
        {
            // 0 means +z and 90 means +x; the result lies in -180..180.
            return Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg;
        }

        /// <summary>The wanted depth, kept at least 3.8 and at most 3 units
        /// less than the depth DepthAt reports under the point.</summary>
        public static float DepthFor(Vector3 p, float want)
        {
            // Until the open sea is ready, want comes back unchanged, even below 3.8.
            if (!SwingOpenSea.Ready) return want;
            // With want 10 and depth 8 this gives 5; with depth 5 it gives 3.8, because the floor
            // wins over the 3-unit margin.
            return Mathf.Max(3.8f, Mathf.Min(want, SwingOpenSea.DepthAt(p.x, p.z) - 3f));
        }
    }
}
