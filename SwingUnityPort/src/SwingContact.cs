using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Animal blows that land by touch. A beast opens a window on some of its parts (capsules
    /// read from its body, or from a reader of its own) for a stretch of time; at the end of each
    /// frame (SwingContactPose) every open window sweeps its parts and whatever they touch is
    /// struck once: him, a bystander, a car, another animal. A window hostile to him calls its
    /// `landed` when it touches him; one of his own (or a hunter's) calls it on every touch.
    public static class SwingContact
    {
        /// Which parts of a body strike.
        public enum Strikes { All, Body, Chest, Coils, Feet, FistR, Fists, Forefeet, Hammer, Head, Jaws, LeftArm, LeftFist, LegL, LegR, PawL, PawR, Paws, PawsW, RightArm, RightFist, Tail, Talons, Trunk, TrunkTip, Tusks }

        /// What a touch found. The order counts: up to Dying it is flesh.
        public enum Who { Him, Man, Civilian, Dying, Car, Animal }

        /// How a part strikes: blunt, a bite, or a cut.
        public enum Edge { Blunt, Bite, Cut }

        /// Where a part is now: a capsule from a to b with radius r, false while it is nowhere.
        public delegate bool Reader(out Vector3 a, out Vector3 b, out float r);

        // Tuning, read and written by name from the animal lab.
        public static float AssistMargin = 1.5f;
        public static float AssistStrength = 0.6f;
        public static float AssistMaxTurn = 45f;
        public static float LimbFroude = 14f;
        public static float LimbBrace = 2.5f;
        public static float LimbSwing = 0.3f;

        /// The time of this frame's contact pose, stamped by SwingContactPose.
        public static float PoseTime;

        public sealed class Part
        {
            public string name;
            public Edge edge;
            public SwingGoreBody gore;
            public int to = -1;
            public float fat = 1f;
            public float scale = 1f;
            public Reader read;

            public bool Where(out Vector3 a, out Vector3 b, out float r)
            {
                if (read != null) return read(out a, out b, out r);
                a = b = Vector3.zero; r = 0f;
                if (gore == null || gore.Gone || to < 0 || to >= gore.plan.Count || gore.PartGone(to)) return false;
                Vector3[] n = gore.Nodes;
                int p = gore.plan.Parent[to];
                b = n[to];
                a = p >= 0 ? n[p] : b;
                r = gore.RadiusOf(to) * fat * scale;
                return true;
            }
        }

        public sealed class Touch
        {
            public Window w;
            public Part part;
            public Who who;
            public Vector3 at;
            public Vector3 vel;
            /// How hard, 0..1: the part's speed against the top limb speed.
            public float k;
            public SwingTraffic.Car Car;
            public SwingBystanders.Civ Civ;
            public SwingOpponent Man;
        }

        public sealed class Window
        {
            public Transform self;
            public Part[] parts;
            public float start, end, force, up, damage, mass;
            public string by;
            /// His own blow (or a hunter's): everything it touches is told to `landed`.
            public bool his;
            public bool people = true, animals = true, things = true, cars, lethal = true, floored;
            /// The window strikes only while this holds.
            public Func<bool> alive = () => true;
            public Action<Touch> landed;
            /// Aimed at: a near miss on it is bent onto it. Null: no help.
            public Transform assist;
            /// The momentum the struck things took from it, for the striker to lose.
            public Vector3 took;
            public int hits;
            public bool over;
            internal readonly HashSet<object> struck = new HashSet<object>();
            internal Vector3[] last;
        }

        private static readonly List<Window> _open = new List<Window>();
        private static Transform _him;

        /// The parts of a body that strike, each read live from its nodes. Jaws with a reader use it.
        public static Part[] Of(SwingGoreBody body, Strikes s, Reader custom = null)
        {
            if (custom != null && (s == Strikes.Jaws || s == Strikes.Head))
            {
                Part c = Custom("jaws", Edge.Bite, custom);
                c.gore = body;
                c.to = body != null ? Named(body.plan, "head", -1) : -1;
                return new[] { c };
            }
            if (body == null) return null;
            var list = new List<Part>();
            SwingBodyPlan p = body.plan;
            for (int k = 0; k < p.Count; k++)
            {
                if (!Takes(s, p.Names[k].ToLowerInvariant(), p.Parts[k], k == LastOf(p, "trunk"))) continue;
                Edge e = s == Strikes.Jaws ? Edge.Bite : s == Strikes.Talons || s == Strikes.Tusks ? Edge.Cut : Edge.Blunt;
                list.Add(new Part { name = p.Names[k], edge = e, gore = body, to = k, scale = s == Strikes.PawsW ? 1.5f : 1f });
            }
            return list.Count > 0 ? list.ToArray() : null;
        }

        private static bool Takes(Strikes s, string n, SwingBodyPlan.Part kind, bool trunkTip)
        {
            bool left = n.EndsWith(" l"), right = n.EndsWith(" r");
            bool fore = n.Contains("hand") || n.Contains("fore") || n.Contains("wrist") || n.Contains("front");
            bool arm = fore || n.Contains("shoulder") || n.Contains("elbow");
            bool hind = n.Contains("hip") || n.Contains("knee") || n.Contains("hock") || n.Contains("hind") || n.Contains("foot");
            switch (s)
            {
                case Strikes.All: return true;
                case Strikes.Body: return kind == SwingBodyPlan.Part.Trunk;
                case Strikes.Chest: return n.Contains("chest") || n.Contains("breast") || n.Contains("front") || n.Contains("body");
                case Strikes.Coils: return kind == SwingBodyPlan.Part.Trunk || kind == SwingBodyPlan.Part.Tail || kind == SwingBodyPlan.Part.Neck;
                case Strikes.Head: case Strikes.Jaws: case Strikes.Tusks: return kind == SwingBodyPlan.Part.Head;
                case Strikes.Trunk: return n.StartsWith("trunk");
                case Strikes.TrunkTip: return n == "tip" || trunkTip;
                case Strikes.Tail: return kind == SwingBodyPlan.Part.Tail;
                case Strikes.Feet: case Strikes.Talons: return kind == SwingBodyPlan.Part.Foot;
                case Strikes.Forefeet: case Strikes.Paws: case Strikes.PawsW: case Strikes.Fists: case Strikes.Hammer:
                    return kind == SwingBodyPlan.Part.Foot && fore;
                case Strikes.PawL: case Strikes.LeftFist: return kind == SwingBodyPlan.Part.Foot && fore && left;
                case Strikes.PawR: case Strikes.RightFist: case Strikes.FistR: return kind == SwingBodyPlan.Part.Foot && fore && right;
                case Strikes.LeftArm: return arm && left;
                case Strikes.RightArm: return arm && right;
                case Strikes.LegL: return hind && !fore && left;
                case Strikes.LegR: return hind && !fore && right;
            }
            return false;
        }

        private static int Named(SwingBodyPlan p, string name, int or)
        {
            int i = p.Index(name);
            return i >= 0 ? i : or;
        }

        private static int LastOf(SwingBodyPlan p, string start)
        {
            int last = -1;
            for (int k = 0; k < p.Count; k++) if (p.Names[k].StartsWith(start)) last = k;
            return last;
        }

        /// A part read by the caller's own reader.
        public static Part Custom(string name, Edge edge, Reader read)
        {
            return new Part { name = name, edge = edge, read = read };
        }

        /// Opens a window on the parts from `from` to `until` seconds from now.
        public static Window Animal(Transform root, Part[] parts, float from, float until, float force, float up,
            float damage, string by, bool his, Action<Touch> landed, float mass = 1f)
        {
            if (root == null || parts == null || parts.Length == 0) return null;
            if (UnityEngine.Object.FindFirstObjectByType<SwingContactPose>() == null)
            {
                var go = new GameObject("SwingContactPose") { hideFlags = HideFlags.HideAndDontSave };
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<SwingContactPose>();
            }
            float now = Time.time;
            var w = new Window
            {
                self = root, parts = parts, start = now + from, end = now + Mathf.Max(from, until),
                force = force, up = up, damage = damage, by = by, his = his, landed = landed,
                mass = Mathf.Max(0.01f, mass), assist = his ? null : Him(),
            };
            _open.Add(w);
            return w;
        }

        public static void Close(Window w)
        {
            if (w == null) return;
            w.over = true;
            _open.Remove(w);
        }

        /// Closes every window of a root (and of its children).
        public static void CloseAll(Transform root)
        {
            for (int i = _open.Count - 1; i >= 0; i--)
            {
                Transform s = _open[i].self;
                if (s == null || root == null || s == root || s.IsChildOf(root)) Close(_open[i]);
            }
        }

        /// The blood of a touch: sprayed the way the blow goes and left on the striker's coat.
        public static void GoreAt(Touch t)
        {
            if (t == null || !SwingBreakable.GoreOn) return;
            Vector3 d = t.vel; d.y = 0f;
            SwingBreakable.BloodSpray(t.at, d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.up, 6f + 10f * t.k);
            SwingGoreBody.Bloodied(t);
        }

        private static Transform Him()
        {
            if (_him == null)
            {
                SwingPlayerMotor p = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                _him = p != null ? p.transform : null;
            }
            return _him;
        }

        /// Sweeps every open window once, at PoseTime.
        public static void LatePose()
        {
            float t = PoseTime;
            float dt = Mathf.Max(Time.deltaTime, 1e-3f);
            for (int i = _open.Count - 1; i >= 0; i--)
            {
                if (i >= _open.Count) continue;
                Window w = _open[i];
                if (w.self == null || t > w.end) { Close(w); continue; }
                if (w.last == null) w.last = new Vector3[w.parts.Length];
                for (int j = 0; j < w.parts.Length && !w.over; j++)
                {
                    Part p = w.parts[j];
                    if (p == null || !p.Where(out Vector3 a, out Vector3 b, out float r)) continue;
                    Vector3 vel = w.last[j] != Vector3.zero ? (b - w.last[j]) / dt : Vector3.zero;
                    w.last[j] = b;
                    if (t < w.start || (w.alive != null && !w.alive())) continue;
                    Sweep(w, p, a, b, r, vel);
                }
            }
        }

        private static void Sweep(Window w, Part p, Vector3 a, Vector3 b, float r, Vector3 vel)
        {
            Transform him = Him();
            if (!w.his && him != null && !w.struck.Contains(him))
            {
                Vector3 foot = him.position, head = foot + Vector3.up * 1.8f;
                Closest(a, b, foot, head, out Vector3 on, out Vector3 his);
                float miss = (on - his).magnitude - r - 0.35f;
                float reach = 0f;
                if (w.assist == him && vel.sqrMagnitude > 1e-4f && Vector3.Angle(vel, his - on) <= AssistMaxTurn)
                    reach = AssistMargin * Mathf.Sqrt(w.mass) * AssistStrength;
                if (miss <= reach) Land(w, p, Who.Him, him, Vector3.Lerp(on, his, 0.5f), vel);
            }
            Vector3 mid = (a + b) * 0.5f;
            const float U = 6.76f;
            if (w.people && SwingBystanders.Instance != null)
            {
                SwingBystanders.Civ c = SwingBystanders.CivAt(b.x * U, b.y * U, b.z * U, (r + 0.4f) * U)
                    ?? SwingBystanders.CivAt(mid.x * U, mid.y * U, mid.z * U, (r + 0.4f) * U);
                if (c != null && !w.struck.Contains(c))
                {
                    Touch t = Land(w, p, c.isDead ? Who.Dying : Who.Civilian, c, b, vel);
                    t.Civ = c;
                    if (!c.isDead)
                    {
                        Vector3 d = Flat(vel, c.root.position - mid);
                        SwingBystanders.Hit(c, d.x, d.z, w.force, w.up, w.lethal, false, -1, w.floored);
                    }
                }
            }
            if (w.cars && SwingTraffic.Instance != null)
            {
                SwingTraffic.Car car = SwingTraffic.CarNear(b.x * U, b.z * U, r * U);
                if (car != null && !w.struck.Contains(car)) Land(w, p, Who.Car, car, b, vel).Car = car;
            }
            if (w.animals)
            {
                SwingGoreBody own = p.gore;
                SwingGoreBody near = SwingAnimals.Near(b, r + 0.2f);
                if (near != null && near != own && near.root != w.self && !w.struck.Contains(near))
                {
                    Land(w, p, Who.Animal, near, b, vel);
                    SwingAnimals.Blow(b, r + 0.2f, mid - vel * 0.1f, w.force, w.up, w.by, w.his, new HashSet<object> { own });
                }
            }
        }

        /// One touch: counted, the momentum given, and told to `landed` as the window asks.
        private static Touch Land(Window w, Part p, Who who, object what, Vector3 at, Vector3 vel)
        {
            w.struck.Add(what);
            w.hits++;
            float speed = Mathf.Min(vel.magnitude, LimbFroude);
            var t = new Touch { w = w, part = p, who = who, at = at, vel = vel, k = Mathf.Clamp01(speed / LimbFroude) };
            // The limb alone swings a share of the body; braced, the body behind it pushes too.
            float kg = w.mass * 80f * (who == Who.Car ? LimbBrace : 1f) * Mathf.Lerp(LimbSwing, 1f, t.k);
            w.took += (vel.sqrMagnitude > 1e-6f ? vel.normalized : Vector3.zero) * kg * speed;
            if (w.his || who == Who.Him) w.landed?.Invoke(t);
            return t;
        }

        private static Vector3 Flat(Vector3 v, Vector3 or)
        {
            v.y = 0f;
            if (v.sqrMagnitude < 1e-4f) { v = or; v.y = 0f; }
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        /// The closest points of two segments.
        private static void Closest(Vector3 a, Vector3 b, Vector3 c, Vector3 d, out Vector3 onAB, out Vector3 onCD)
        {
            Vector3 u = b - a, v = d - c, w0 = a - c;
            float uu = Vector3.Dot(u, u), uv = Vector3.Dot(u, v), vv = Vector3.Dot(v, v);
            float uw = Vector3.Dot(u, w0), vw = Vector3.Dot(v, w0);
            float den = uu * vv - uv * uv;
            float s = den > 1e-8f ? Mathf.Clamp01((uv * vw - vv * uw) / den) : 0f;
            float q = vv > 1e-8f ? Mathf.Clamp01((uv * s + vw) / vv) : 0f;
            s = uu > 1e-8f ? Mathf.Clamp01((uv * q - uw) / uu) : 0f;
            onAB = a + u * s;
            onCD = c + v * q;
        }
    }
}
