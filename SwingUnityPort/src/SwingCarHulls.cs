using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// The bodies of the street's cars as boxes, in the people's units (U per metre), so that
    /// walkers, ragdoll nodes and limbs are kept out of them. A moving car hands its velocity
    /// to a node it strikes. The boxes are read once a frame from the traffic.
    public static class SwingCarHulls
    {
        private struct Hull
        {
            public Vector3 c;      // centre of the footprint at road level
            public Quaternion q;   // car yaw; local x is across, local z is along the car
            public float hw, hl, top;
            public Vector3 v;      // velocity, units per second
        }

        private const float U = SwingOpponent.U;
        /// Below this speed (units per second) a car counts as standing still.
        private const float MovingSpeed = 1f;

        /// The step of the caller's current simulation, used to turn a car's velocity into a
        /// Verlet displacement.
        public static float Step = 1f / 60f;

        private static readonly List<Hull> _all = new List<Hull>(64);
        private static readonly List<Hull> _focus = new List<Hull>(16);
        private static readonly Dictionary<Transform, Vector3> _last = new Dictionary<Transform, Vector3>(128);
        private static int _frame = -1;
        private static bool _focused;

        private static void Refresh()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            _all.Clear();
            var traffic = SwingTraffic.Instance;
            if (traffic == null) return;
            float dt = Time.deltaTime;
            if (_last.Count > 480) _last.Clear();
            foreach (var car in traffic.Cars)
            {
                if (car == null || car.root == null) continue;
                Vector3 w = car.root.position * U;
                Vector3 v = Vector3.zero;
                if (_last.TryGetValue(car.root, out var was) && dt > 0.0001f) v = (w - was) / dt;
                _last[car.root] = w;
                Vector3 f = car.root.forward; f.y = 0f;
                Quaternion q = f.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(f.normalized, Vector3.up) : Quaternion.identity;
                float top = car.kind.top > 0f ? car.kind.top : car.kind.h;
                _all.Add(new Hull { c = w, q = q, hw = car.kind.w * 0.5f, hl = car.kind.l * 0.5f, top = w.y + top, v = v });
            }
        }

        private static List<Hull> Hulls { get { if (_focused) return _focus; Refresh(); return _all; } }

        /// True when (x, z) at height y lies within r of a car's body.
        public static bool Blocks(float x, float z, float y, float r)
        {
            Refresh();
            for (int i = 0; i < _all.Count; i++)
            {
                Hull h = _all[i];
                if (y > h.top + r || y < h.c.y - r) continue;
                Vector3 l = Quaternion.Inverse(h.q) * new Vector3(x - h.c.x, 0f, z - h.c.z);
                if (Mathf.Abs(l.x) < h.hw + r && Mathf.Abs(l.z) < h.hl + r) return true;
            }
            return false;
        }

        /// Slides a standing position out of any car footprint by the nearest side.
        public static void KeepOut(ref Vector3 pos, float r)
        {
            Refresh();
            for (int i = 0; i < _all.Count; i++)
            {
                Vector3 n;
                if (Push(_all[i], pos, r, false, out n)) pos += n;
            }
        }

        /// A Verlet node (pos, prev) is pushed out of the cars; the push direction loses the
        /// node's own speed into the car and takes up the car's.
        public static void Resolve(ref Vector3 pos, ref Vector3 prev, float r)
        {
            var hulls = Hulls;
            for (int i = 0; i < hulls.Count; i++) Node(hulls[i], ref pos, ref prev, r);
        }

        /// True when a moving car's body is within r of p.
        public static bool MovingNear(Vector3 p, float r)
        {
            Refresh();
            for (int i = 0; i < _all.Count; i++)
            {
                Hull h = _all[i];
                if (h.v.sqrMagnitude < MovingSpeed * MovingSpeed) continue;
                float reach = r + Mathf.Max(h.hw, h.hl);
                float dx = p.x - h.c.x, dz = p.z - h.c.z;
                if (dx * dx + dz * dz < reach * reach) return true;
            }
            return false;
        }

        /// Keeps only the cars within r of p for the Limb and Resolve calls that follow, until
        /// Unfocus. False when none is near.
        public static bool Focus(Vector3 p, float r)
        {
            Refresh();
            _focus.Clear();
            for (int i = 0; i < _all.Count; i++)
            {
                Hull h = _all[i];
                float reach = r + Mathf.Max(h.hw, h.hl);
                float dx = p.x - h.c.x, dz = p.z - h.c.z;
                if (dx * dx + dz * dz < reach * reach) _focus.Add(h);
            }
            _focused = _focus.Count > 0;
            return _focused;
        }

        public static void Unfocus()
        {
            _focus.Clear();
            _focused = false;
        }

        /// A limb between two Verlet nodes: both ends are kept out, and a middle pushed into a
        /// car moves both ends out with it.
        public static void Limb(ref Vector3 a, ref Vector3 ap, ref Vector3 b, ref Vector3 bp, float r)
        {
            var hulls = Hulls;
            for (int i = 0; i < hulls.Count; i++)
            {
                Hull h = hulls[i];
                Node(h, ref a, ref ap, r);
                Node(h, ref b, ref bp, r);
                Vector3 n;
                if (Push(h, (a + b) * 0.5f, r, true, out n))
                {
                    Vector3 carStep = h.v * Step;
                    a += n; b += n;
                    ap = Settle(a, ap + n, n, carStep);
                    bp = Settle(b, bp + n, n, carStep);
                }
            }
        }

        private static void Node(Hull h, ref Vector3 pos, ref Vector3 prev, float r)
        {
            Vector3 n;
            if (!Push(h, pos, r, true, out n)) return;
            pos += n;
            prev = Settle(pos, prev + n, n, h.v * Step);
        }

        /// The node's step along the push is replaced by the car's own step that way (never
        /// back into the car); sideways it keeps 70% of its slide.
        private static Vector3 Settle(Vector3 pos, Vector3 prev, Vector3 push, Vector3 carStep)
        {
            Vector3 d = push.normalized;
            Vector3 vel = pos - prev;
            float along = Vector3.Dot(vel, d);
            Vector3 side = (vel - d * along) * 0.7f;
            float carAlong = Mathf.Max(0f, Vector3.Dot(carStep, d));
            Vector3 now = side + d * carAlong;
            return pos - now;
        }

        /// The shortest move that takes p (radius r) out of the car, sideways or up onto the roof
        /// when roof is allowed.
        private static bool Push(Hull h, Vector3 p, float r, bool roof, out Vector3 move)
        {
            move = Vector3.zero;
            if (p.y - r >= h.top || p.y + r <= h.c.y) return false;
            Quaternion inv = Quaternion.Inverse(h.q);
            Vector3 l = inv * new Vector3(p.x - h.c.x, 0f, p.z - h.c.z);
            float ex = h.hw + r - Mathf.Abs(l.x), ez = h.hl + r - Mathf.Abs(l.z);
            if (ex <= 0f || ez <= 0f) return false;
            float ey = roof ? h.top + r - p.y : float.MaxValue;
            if (ey < ex && ey < ez) { move = new Vector3(0f, ey, 0f); return true; }
            Vector3 local = ex < ez ? new Vector3(l.x < 0f ? -ex : ex, 0f, 0f) : new Vector3(0f, 0f, l.z < 0f ? -ez : ez);
            move = h.q * local;
            return true;
        }
    }
}
