/*
 * Keeps a lazily seeded, ordered list of islands, each described by delegates, and answers world
 * queries by walking that list in order. Three entries are added on the first read of All, and
 * later Register calls append after them. Point queries return the first island that answers yes,
 * ShoreNear keeps the closest shore hit, and Extent joins every existing island's rectangle into
 * one.
 */
using System;
using System.Collections.Generic;
using Swing.UnityPort;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingIslands
    {
        public delegate bool LandTest(float xSource, float zSource);
        public delegate bool ShoreOf(Vector3 from, out Vector3 at, out float distance);
        public delegate bool GroundAt(float xSource, float zSource, out float topSource);
        public delegate bool CircleOf(out Vector2 centre, out float radius);

        public sealed class Island
        {
            public string name;
            public LandTest land;
            public CircleOf circle;
            public Func<Rect> bounds;
            public GroundAt ground;
            public ShoreOf shore;
            public Func<bool> built;
            public Func<Vector3> pin;
            public Action<List<Vector4>> mapLines;
            public LandTest green;
            public bool joined;

            /// <summary>
            /// Calls circle on each read, so a registered island whose circle reports false counts
            /// as absent right now.
            /// </summary>
            public bool Exists { get { Vector2 c; float r; return circle != null && circle(out c, out r); } }
            public bool Built { get { return built != null && built(); } }
        }

        private const float U = 6.76f;

        private static readonly List<Island> _all = new List<Island>(4);
        private static bool _seeded;

        private static List<Island> All
        {
            get
            {
                // _seeded is set before the entries are added, so if an IslandEntry call reaches
                // All again, it gets the partly filled list instead of seeding twice.
                if (_seeded) return _all;
                _seeded = true;
                _all.Add(SwingDam.IslandEntry());
                _all.Add(SwingRock.IslandEntry());
                _all.Add(SwingZooLand.IslandEntry());
                return _all;
            }
        }
        public static void Register(Island island)
        {
            // Islands without land or circle are dropped because IsLand, At, Near and Extent call
            // those two delegates with no null check.
            if (island == null || island.land == null || island.circle == null) return;
            List<Island> all = All;
            // Island does not override Equals, so this compares references: the same object is
            // stored once, but two objects with equal fields are both kept.
            if (!all.Contains(island)) all.Add(island);
        }

        public static int Count { get { return All.Count; } }
        /// <summary>
        /// An index out of range gives null instead of throwing.
        /// </summary>
        public static Island Get(int i) { List<Island> all = All; return (i < 0 || i >= all.Count) ? null : all[i]; }

        public static bool IsLand(float xSource, float zSource)
        {
            List<Island> all = All;
            for (int i = 0; i < all.Count; i++)
                if (all[i].land(xSource, zSource)) return true;
            return false;
        }
        /// <summary>
        /// Where islands overlap, the earliest in list order wins, so seeded islands come before
        /// registered ones.
        /// </summary>
        public static Island At(float xSource, float zSource)
        {
            List<Island> all = All;
            for (int i = 0; i < all.Count; i++)
                if (all[i].land(xSource, zSource)) return all[i];
            return null;
        }

        public static bool SurfaceAt(float xSource, float zSource, out float topSource)
        {
            List<Island> all = All;
            // Islands without ground are skipped, and the height comes from the first island whose
            // ground returns true.
            for (int i = 0; i < all.Count; i++)
                if (all[i].ground != null && all[i].ground(xSource, zSource, out topSource))
                    return true;
            topSource = 0f;
            return false;
        }

        public static bool ShoreNear(Vector3 from, out Vector3 at, out float distance)
        {
            at = Vector3.zero;
            distance = float.MaxValue;
            bool any = false;
            List<Island> all = All;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i].shore == null) continue;
                Vector3 hit; float d;
                // Only a strictly smaller distance replaces the kept hit, so for distances 5, 3, 3
                // the second island wins.
                if (all[i].shore(from, out hit, out d) && d < distance)
                { at = hit; distance = d; any = true; }
            }
            return any;
        }

        public static bool Near(Vector2 p, float margin)
        {
            List<Island> all = All;
            for (int i = 0; i < all.Count; i++)
            {
                Vector2 c; float r;
                // Compares squared lengths so no square root is needed; with c=(0,0), r=4,
                // margin=1, p=(3,4) it gives 25 < 25, which is false.
                if (all[i].circle(out c, out r) && (p - c).sqrMagnitude < (r + margin) * (r + margin))
                    return true;
            }
            return false;
        }

        public static bool Extent(out Rect r)
        {
            r = new Rect();
            bool any = false;
            List<Island> all = All;
            for (int i = 0; i < all.Count; i++)
            {
                Vector2 c; float radius;
                if (!all[i].circle(out c, out radius)) continue;
                Rect b = all[i].bounds != null ? all[i].bounds() : new Rect();
                if (b.width <= 0f || b.height <= 0f)
                    b = Rect.MinMaxRect(c.x - radius, c.y - radius, c.x + radius, c.y + radius);
                // The first rectangle replaces the empty start value, so the origin is not pulled
                // into the union.
                r = any ? Rect.MinMaxRect(
                        Mathf.Min(r.xMin, b.xMin), Mathf.Min(r.yMin, b.yMin),
                        Mathf.Max(r.xMax, b.xMax), Mathf.Max(r.yMax, b.yMax))
                    : b;
                any = true;
            }
            return any;
        }
    }
}
