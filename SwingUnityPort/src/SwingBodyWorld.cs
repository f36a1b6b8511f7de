using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// How bodies meet the world. This piece holds what a gore body hands out about its drawn
    /// segments: the bone's transform, its two end nodes and whether it is the trunk.
    /// </summary>
    public static partial class SwingBodyWorld
    {
        public struct Drawn
        {
            public Transform t;
            public int a, b;
            public bool trunk;
        }

        /// One capsule of the body: a segment from a to b of radius r, for part k of kind part.
        public struct Cap
        {
            public Vector3 a, b;
            public float r;
            public int k;
            public SwingBodyPlan.Part part;
        }

        /// What a sweep met: the face normal, how far along the move, where, on which collider
        /// (or building box index, -1 for none) and with which capsule.
        public struct Hit
        {
            public bool any;
            public Vector3 n, at;
            public float dist;
            public Collider c;
            public int box;
            public int cap;
        }

        /// A face the body is on: centre c, half-extents h and rotation q of the thing's box.
        public struct Face
        {
            public bool ok;
            public Vector3 c, h;
            public Quaternion q;
        }

        /// The deepest overlap of a segment with the world: push-out normal n and depth d.
        public struct In
        {
            public Vector3 n;
            public float d;
        }

        /// The colliders near the body, gathered once per step.
        public sealed class Near
        {
            public readonly List<Collider> cols = new List<Collider>();
            private readonly Collider[] _buf = new Collider[256];

            public void Gather(Bounds box, int mask, Transform self, Transform him, bool small)
            {
                cols.Clear();
                int n = Physics.OverlapBoxNonAlloc(box.center, box.extents, _buf, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    var c = _buf[i];
                    if (!Stops(c, self, him)) continue;
                    if (!small && Small != null && Small(c)) continue;
                    cols.Add(c);
                }
            }
        }

        /// The drawn pose of a gore body: its node points t, which of them stay as drawn (keep),
        /// and how deep the parts were in the world before and after Conform.
        public sealed class Pose
        {
            public SwingGoreBody g;
            public Vector3[] t;
            public bool[] keep;
            public bool keepTrunk;
            public float deepestIn, deepestOut;

            public void Bind(SwingGoreBody gore)
            {
                g = gore;
                int n = gore == null || gore.plan == null ? 0 : gore.plan.Count;
                t = new Vector3[n];
                keep = new bool[n];
                keepTrunk = false;
            }
        }

        /// Says whether a collider is small next to the body, so it is knocked aside instead of
        /// stopping it. Set by the giant.
        public static Func<Collider, bool> Small;

        /// A collider stops the body unless it is a trigger or part of the body itself.
        public static bool Stops(Collider c, Transform self, Transform him)
        {
            if (c == null || c.isTrigger) return false;
            var t = c.transform;
            if (self != null && t.IsChildOf(self)) return false;
            if (him != null && t.IsChildOf(him)) return false;
            return true;
        }

        /// The top of a thing hit at point, if it is a step no more than up over floor; NaN if not.
        public static float StepTop(Collider c, Vector3 point, Vector3 normal, float floor, float up)
        {
            if (c == null) return float.NaN;
            var from = point - normal * 0.05f;
            from.y = floor + up + 0.1f;
            if (!c.Raycast(new Ray(from, Vector3.down), out RaycastHit h, up + 0.1f)) return float.NaN;
            if (h.normal.y < 0.62f || h.point.y > floor + up) return float.NaN;
            return h.point.y;
        }

        /// Breaks what the body struck at, as hard as k, across a reach r.
        public static void Shatter(Vector3 at, Vector3 n, Collider c, float k, float r, int mask)
        {
            float yaw = Mathf.Atan2(-n.x, -n.z) * Mathf.Rad2Deg;
            SwingWindowBreak.BreakInFront(at + n * 0.5f, yaw, r, (LayerMask)mask);
            SwingBreakable.BreakInFront(at + n * 0.5f, yaw, r, Mathf.Max(0.5f, k));
        }

        private static bool _scraping;

        /// The grind of a body sliding along a face.
        public static void Scrape(Vector3 at, Vector3 n, Vector3 along, float speed, float press, int mask, float size)
        {
            _scraping = true;
            SwingSfx.LoopAt("car_scrape", Mathf.Clamp01(0.3f + speed / 14f) * Mathf.Clamp(size, 0.5f, 2f), at, 20f, 0.55f, 0.2f);
        }

        public static void ScrapeOff()
        {
            if (!_scraping) return;
            _scraping = false;
            SwingSfx.LoopAt("car_scrape", 0f);
        }

        /// Copies the body's node points into into (grown to fit); false if the body has none.
        public static bool Read(SwingGoreBody g, ref Vector3[] into)
        {
            if (g == null || g.Gone) return false;
            var n = g.Nodes;
            if (n == null || n.Length == 0) return false;
            if (into == null || into.Length != n.Length) into = new Vector3[n.Length];
            Array.Copy(n, into, n.Length);
            return true;
        }

        private static readonly Collider[] _faceBuf = new Collider[16];

        /// The box face nearest the point p, from the colliders within a metre of it.
        public static Face FaceAt(Vector3 p, int mask, Transform self, Transform him)
        {
            var f = default(Face);
            float best = float.MaxValue;
            int n = Physics.OverlapSphereNonAlloc(p, 1f, _faceBuf, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = _faceBuf[i];
                if (!Stops(c, self, him)) continue;
                float d = (c.ClosestPoint(p) - p).sqrMagnitude;
                if (d >= best) continue;
                best = d;
                var b = c.bounds;
                f.ok = true;
                f.c = b.center;
                f.q = c.transform.rotation;
                var lossy = c.transform.lossyScale;
                var box = c as BoxCollider;
                f.h = box != null ? Vector3.Scale(box.size, lossy) * 0.5f : Quaternion.Inverse(f.q) * b.extents;
                f.h = new Vector3(Mathf.Abs(f.h.x), Mathf.Abs(f.h.y), Mathf.Abs(f.h.z));
                if (box != null) f.c = c.transform.TransformPoint(box.center);
            }
            return f;
        }

        /// The deepest a capsule a..b of radius r sits in the gathered world.
        public static In DeepestIn(Near near, Vector3 a, Vector3 b, float r)
        {
            var got = default(In);
            if (near == null) return got;
            for (int i = 0; i < near.cols.Count; i++)
            {
                var c = near.cols[i];
                for (int s = 0; s <= 2; s++)
                {
                    var p = Vector3.Lerp(a, b, s * 0.5f);
                    var q = c.ClosestPoint(p);
                    var gap = p - q;
                    float dist = gap.magnitude;
                    float d = r - dist;
                    if (dist < 1e-5f)
                    {
                        // Inside the thing: push out through the nearest side of its box.
                        var bb = c.bounds;
                        gap = p - bb.center;
                        gap.y = 0f;
                        d = r + Mathf.Min(bb.extents.x - Mathf.Abs(gap.x), bb.extents.z - Mathf.Abs(gap.z));
                        gap = Mathf.Abs(gap.x) > Mathf.Abs(gap.z) ? new Vector3(Mathf.Sign(gap.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(gap.z));
                    }
                    if (d > got.d)
                    {
                        got.d = d;
                        got.n = gap.normalized;
                    }
                }
            }
            return got;
        }

        /// How deep the capsules (moved by rigid) are in the world, and the push that takes them
        /// out. Parts under yFeet + step are left to the feet. Flat keeps the push level.
        public static float Inside(Near near, List<Cap> caps, Vector3 rigid, float yFeet, float step, Func<Cap, bool> pushes, bool flat,
            out Vector3 push, out string hit, out Vector3 pedalN, out float pedal)
        {
            push = Vector3.zero;
            hit = null;
            pedalN = Vector3.zero;
            pedal = 0f;
            float deepest = 0f;
            for (int i = 0; i < caps.Count; i++)
            {
                var cap = caps[i];
                if (pushes != null && !pushes(cap)) continue;
                var a = cap.a + rigid;
                var b = cap.b + rigid;
                var got = DeepestIn(near, a, b, cap.r);
                if (got.d <= 0f) continue;
                bool low = Mathf.Max(a.y, b.y) - cap.r < yFeet + step;
                var n = got.n;
                if (flat) { n.y = 0f; if (n.sqrMagnitude < 1e-6f) continue; n.Normalize(); }
                if (low && step > 0f)
                {
                    // A part low enough to step over it pedals instead of pushing.
                    if (got.d > pedal) { pedal = got.d; pedalN = n; }
                    continue;
                }
                if (got.d > deepest)
                {
                    deepest = got.d;
                    push = n * got.d;
                    hit = "a face";
                }
            }
            return deepest;
        }

        /// Sweeps the capsules (moved by rigid) along move; the first thing met that stops them.
        /// tTime gets the fraction of the move that was free.
        public static Hit Sweep(Near near, List<Cap> caps, Vector3 rigid, Vector3 move, int mask, Transform self, Transform him,
            float yFeet, float step, Func<Cap, bool> pushes, ref float tTime)
        {
            var best = default(Hit);
            best.box = -1;
            float len = move.magnitude;
            if (len < 1e-5f) return best;
            var dir = move / len;
            float most = len;
            for (int i = 0; i < caps.Count; i++)
            {
                var cap = caps[i];
                if (pushes != null && !pushes(cap)) continue;
                var a = cap.a + rigid;
                var b = cap.b + rigid;
                if (Mathf.Max(a.y, b.y) + cap.r < yFeet + step) continue;   // low enough to step over
                if (!Physics.CapsuleCast(a, b, cap.r, dir, out RaycastHit h, most, mask, QueryTriggerInteraction.Ignore)) continue;
                if (h.distance <= 0f || !Stops(h.collider, self, him)) continue;
                if (h.point.y < yFeet + step && h.normal.y > 0.62f) continue;   // ground under the step
                most = h.distance;
                best.any = true;
                best.dist = h.distance;
                best.n = h.normal;
                best.at = h.point;
                best.c = h.collider;
                best.cap = i;
            }
            tTime = best.any ? best.dist / len : 1f;
            return best;
        }

        /// Moves the pose's points out of the world: above floor (step over it stays as drawn), off
        /// a face the body is on, with the kick added to kickPart, eased by wrap on the face.
        public static void Conform(Pose pose, Near near, float floor, float step, Face face, int kickPart, Vector3 kick, float fat, float skin, float wrap)
        {
            if (pose == null || pose.g == null) return;
            if (!Read(pose.g, ref pose.t)) return;
            if (pose.keep == null || pose.keep.Length != pose.t.Length) pose.keep = new bool[pose.t.Length];
            float rIn = 0f, rOut = 0f;
            for (int k = 0; k < pose.t.Length; k++)
            {
                var p = pose.t[k];
                if (k == kickPart) p += kick;
                bool kept = pose.keep[k] || k == 0 && pose.keepTrunk;
                var got = DeepestIn(near, p, p, fat);
                rIn = Mathf.Max(rIn, got.d);
                if (!kept)
                {
                    if (got.d > skin) p += got.n * (got.d - skin);
                    if (p.y < floor - step) p.y = floor - step;
                    if (face.ok && wrap > 0f)
                    {
                        // Points behind the face's front are brought back onto it.
                        var local = Quaternion.Inverse(face.q) * (p - face.c);
                        if (Mathf.Abs(local.x) < face.h.x && Mathf.Abs(local.y) < face.h.y && Mathf.Abs(local.z) < face.h.z)
                        {
                            float ox = face.h.x - Mathf.Abs(local.x), oz = face.h.z - Mathf.Abs(local.z);
                            if (ox < oz) local.x = Mathf.Sign(local.x) * Mathf.Lerp(Mathf.Abs(local.x), face.h.x + skin, wrap);
                            else local.z = Mathf.Sign(local.z) * Mathf.Lerp(Mathf.Abs(local.z), face.h.z + skin, wrap);
                            p = face.c + face.q * local;
                        }
                    }
                }
                pose.t[k] = p;
                rOut = Mathf.Max(rOut, DeepestIn(near, p, p, fat).d);
                pose.keep[k] = false;
            }
            pose.keepTrunk = false;
            pose.deepestIn = rIn;
            pose.deepestOut = rOut;
        }

        /// The capsules of the striking parts, from the pose points t.
        public static void Caps(SwingContact.Part[] parts, SwingGoreBody g, Vector3[] t, List<Cap> into, float fat)
        {
            into.Clear();
            if (g == null || t == null) return;
            for (int i = 0; i < parts.Length; i++)
            {
                int k = parts[i].to;
                if (k <= 0 || k >= t.Length) continue;
                AddCap(g, t, k, into, fat);
            }
            if (into.Count == 0) Caps(g, t, into, fat);
        }

        /// The capsules of every part, each from its parent's point to its own.
        public static void Caps(SwingGoreBody g, Vector3[] t, List<Cap> into, float fat)
        {
            into.Clear();
            if (g == null || t == null) return;
            for (int k = 1; k < t.Length && k < g.plan.Count; k++) AddCap(g, t, k, into, fat);
        }

        private static void AddCap(SwingGoreBody g, Vector3[] t, int k, List<Cap> into, float fat)
        {
            var plan = g.plan;
            int parent = Mathf.Clamp(plan.Parent[k], 0, t.Length - 1);
            float r = plan.R != null && k < plan.R.Length ? plan.R[k] / 6.76f : fat;   // the same ragdoll-to-metre factor as the body push
            into.Add(new Cap { a = t[parent], b = t[k], r = Mathf.Max(0.05f, r), k = k, part = plan.Parts[k] });
        }

        /// The height of what is under a foot at p: the top of a step no more than stepUp over
        /// the street within radius r; NaN if nothing.
        public static float SurfaceUnder(Vector3 p, float street, float stepUp, float r, int mask, Transform self, Transform him, bool cars)
        {
            var from = new Vector3(p.x, street + stepUp + r, p.z);
            if (!Physics.SphereCast(from, r, Vector3.down, out RaycastHit h, stepUp + r, mask, QueryTriggerInteraction.Ignore)) return float.NaN;
            if (!Stops(h.collider, self, him)) return float.NaN;
            if (!cars && h.collider.attachedRigidbody != null) return float.NaN;
            return h.point.y;
        }
    }
}
