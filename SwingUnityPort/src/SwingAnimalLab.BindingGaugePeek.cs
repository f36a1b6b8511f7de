using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingAnimalLab : MonoBehaviour
    {
        /// <summary>One row of the dial table (L): a "*" tab makes one dial per form; {F}/{f} in
        /// path and cfg stand for the form.</summary>
        public sealed class Tpl
        {
            public string tab, section, label, path, unit, about, cfg;
            public float min, max, step;
            public bool remake;
            public string[] names;
        }

        /// <summary>One live dial: a number reached through its binding, its code default, what
        /// he saved for it, and the menu row (cfg) that may own it.</summary>
        public sealed class Dial
        {
            public string tab, section, label, path, cfg, unit, about;
            public float min, max, step;
            public bool remake;
            public string[] names;
            public Binding bind;
            public bool ok, hasDef, hasSaved, cfgPending;
            public float def, saved;

            /// <summary>The PlayerPrefs key his number is kept under.</summary>
            public string Key => "lab." + path;

            /// <summary>The live number (the code's default when it cannot be read).</summary>
            public float Value => bind != null && bind.Get(out float v) ? v : def;

            public void Set(float v)
            {
                if (bind == null) return;
                if (step > 0f) v = Mathf.Round(v / step) * step;
                bind.Set(Mathf.Clamp(v, min, max));
            }

            /// <summary>Away from the code's own number.</summary>
            public bool OffDefault => hasDef && Mathf.Abs(Value - def) > 0.0001f;

            /// <summary>Not what is kept for it: his saved number, else the code's.</summary>
            public bool Changed => hasSaved ? Mathf.Abs(Value - saved) > 0.0001f : OffDefault;

            /// <summary>The number as the row shows it: a named choice, or the number and its unit.</summary>
            public string Show(float v)
            {
                if (names != null && names.Length > 0) return names[Mathf.Clamp(Mathf.RoundToInt(v), 0, names.Length - 1)];
                string f = step >= 1f ? "0" : step >= 0.1f ? "0.0" : step >= 0.01f ? "0.00" : "0.000";
                string s = v.ToString(f, CultureInfo.InvariantCulture);
                return string.IsNullOrEmpty(unit) ? s : s + " " + unit;
            }
        }

        /// <summary>One step of a binding's path: 0 a member, 1 a [key], 2 an [index].</summary>
        private struct Seg { public int kind; public string name; public int index; }

        public sealed partial class Binding
        {
            private static readonly Dictionary<string, MemberInfo> _members = new Dictionary<string, MemberInfo>();

            /// <summary>The path leads to a number that can be read and written.</summary>
            public bool Ok
            {
                get
                {
                    if (!Walk(out object holder, out bool stat) || !Get(out _)) return false;
                    if (_segs.Length == 0) return Writable(Member(_type, _first, true));
                    Seg last = _segs[_segs.Length - 1];
                    return last.kind != 0 || Writable(Member(holder.GetType(), last.name, false));
                }
            }

            /// <summary>Writes v to the number the path leads to (false when it cannot).</summary>
            public bool Set(float v)
            {
                if (!Walk(out object holder, out _)) return false;
                if (_segs.Length == 0) return Write(Member(_type, _first, true), null, v);
                Seg last = _segs[_segs.Length - 1];
                switch (last.kind)
                {
                    case 0:
                        return Write(Member(holder.GetType(), last.name, false), holder, v);
                    case 1:
                        if (!(holder is IDictionary map) || !map.Contains(last.name) || map[last.name] == null) return false;
                        object kv = To(v, map[last.name].GetType());
                        if (kv == null) return false;
                        map[last.name] = kv;
                        return true;
                    default:
                        if (!(holder is IList list) || last.index < 0 || last.index >= list.Count || list[last.index] == null) return false;
                        object iv = To(v, list[last.index].GetType());
                        if (iv == null) return false;
                        list[last.index] = iv;
                        return true;
                }
            }
        }
    
        // ---- The LAB tab's rows ----
        /// <summary>GO: he goes to the picked spot.</summary>
        private void Go() => GoTo(_spotPick);

        /// <summary>Row i of the watch picker: 0 his giant, else that body of the watch list.</summary>
        private void SetWatch(int i)
        {
            _watch = i > 0 && i <= _watchList.Count ? _watchList[i - 1] : null;
        }

        /// <summary>The game's clock at the picked speed.</summary>
        private void SetSpeed(int i) => StepSpeed(i - _speed);

        private void SetOrbit(bool on) { if (_orbit != on) ToggleOrbit(); }

        static partial class GL3
        {
            static Material _mat;
            static bool _missing, _refusedSaid, _drewSaid, _open;
            static int _zWas;
            /// <summary>Quads drawn in the open batch.</summary>
            public static int Lines;
        }

        /// <summary>The gait of the watched body, read from its feet each frame: which are down,
        /// how far they slid while down, the stances, cycle and duty, the centre of mass and its path.</summary>
        sealed class Gauge
        {
            const int Most = 8, PathLen = 120, PrintsKept = 32;   // chosen
            public int n;
            public readonly string[] names = new string[Most];
            public readonly Vector3[] at = new Vector3[Most];
            public readonly bool[] down = new bool[Most];
            public readonly float[] slide = new float[Most];
            public readonly float[] duty = new float[Most];
            public readonly List<Vector2>[] stances = new List<Vector2>[Most];
            public readonly bool[] draw = { true, true, true, true, true, true };
            public readonly Vector3[] path = new Vector3[PathLen];
            public int pathHead, pathN;
            public readonly List<Vector4> prints = new List<Vector4>();
            public readonly List<float> printY = new List<float>(), printSlide = new List<float>();
            public float now, cycle, height, speed, fr, worst, comH;
            public string band = "";
            public Vector3 com;
            public bool hasCom;
            readonly Vector3[] _downAt = new Vector3[Most];
            readonly float[] _downT = new float[Most];
            Vector3 _comWas;

            public Gauge() { for (int i = 0; i < Most; i++) stances[i] = new List<Vector2>(); }

            /// <summary>Where foot 0 is in its cycle, 0..1 from its last touchdown.</summary>
            public float Phase => cycle > 0.05f ? Mathf.Repeat((now - _downT[0]) / cycle, 1f) : 0f;

            /// <summary>0 a clean plant (under 2 cm), 1 a little slide (under 5 cm), 2 a skid.</summary>
            public int SlideGrade(float s) => s < 0.02f ? 0 : s < 0.05f ? 1 : 2;   // chosen

            public void Reset()
            {
                n = 0; pathHead = pathN = 0; cycle = speed = fr = worst = comH = 0f; hasCom = false; band = "";
                prints.Clear(); printY.Clear(); printSlide.Clear();
                for (int i = 0; i < Most; i++) { down[i] = false; slide[i] = 0f; duty[i] = 0f; stances[i].Clear(); _downT[i] = 0f; }
            }

            public void Step(SwingAnimalLab lab)
            {
                now = Time.time;
                n = Mathf.Min(lab._footBoneN, Most);
                SwingGoreBody g = lab._subjGore;
                Transform root = lab._subjRoot;
                // the centre of mass: the nodes' mean, else the root
                Vector3 c = Vector3.zero; int m = 0;
                if (g != null && !g.Gone) { Vector3[] nodes = g.Nodes; for (int i = 0; nodes != null && i < nodes.Length; i++) { c += nodes[i]; m++; } }
                if (m > 0) c /= m; else if (root != null) c = root.position;
                hasCom = m > 0 || root != null;
                if (!hasCom) return;
                float dt = Mathf.Max(1e-4f, Time.deltaTime);
                speed = Vector3.Distance(new Vector3(c.x, 0f, c.z), new Vector3(_comWas.x, 0f, _comWas.z)) / dt;
                _comWas = com = c;
                float ground = Physics.Raycast(c + Vector3.up * 0.1f, Vector3.down, out RaycastHit gh, 200f, ~0, QueryTriggerInteraction.Ignore) ? gh.point.y : c.y;
                comH = c.y - ground;
                height = Mathf.Max(0.2f, 2f * comH);
                fr = speed * speed / (9.81f * Mathf.Max(0.1f, comH));   // the Froude number on the hip height
                band = fr < 0.5f ? "WALK" : fr < 2.5f ? "TROT" : "GALLOP";   // chosen bands
                path[pathHead] = c; pathHead = (pathHead + 1) % PathLen; pathN = Mathf.Min(pathN + 1, PathLen);
                worst = 0f;
                for (int i = 0; i < n; i++)
                {
                    Transform b = lab._footBones[i];
                    names[i] = lab._footBoneNames[i] ?? ("FOOT " + i);
                    if (b == null) { down[i] = false; continue; }
                    Vector3 p = b.position;
                    float fy = Physics.Raycast(p + Vector3.up * 0.1f, Vector3.down, out RaycastHit fh, 5f, ~0, QueryTriggerInteraction.Ignore) ? fh.point.y : ground;
                    bool d = p.y - fy < Mathf.Max(0.05f, 0.08f * height);   // chosen: within 8% of the height of the floor
                    if (d && !down[i])
                    {
                        if (_downT[i] > 0f && i == 0) cycle = now - _downT[i];
                        _downT[i] = now; _downAt[i] = p; slide[i] = 0f;
                        stances[i].Add(new Vector2(now, -1f));
                        if (stances[i].Count > 12) stances[i].RemoveAt(0);
                    }
                    else if (!d && down[i])
                    {
                        int last = stances[i].Count - 1;
                        if (last >= 0) stances[i][last] = new Vector2(stances[i][last].x, now);
                        prints.Add(new Vector4(_downAt[i].x, _downAt[i].z, p.x, p.z)); printY.Add(fy); printSlide.Add(slide[i]);
                        if (prints.Count > PrintsKept) { prints.RemoveAt(0); printY.RemoveAt(0); printSlide.RemoveAt(0); }
                    }
                    if (d) slide[i] = Mathf.Max(slide[i], Vector2.Distance(new Vector2(p.x, p.z), new Vector2(_downAt[i].x, _downAt[i].z)));
                    down[i] = d; at[i] = p;
                    if (d) worst = Mathf.Max(worst, slide[i]);
                    float span = cycle > 0.05f ? cycle : 1f, on = 0f;
                    foreach (Vector2 st in stances[i]) on += Mathf.Max(0f, (st.y < 0f ? now : st.y) - Mathf.Max(st.x, now - span));
                    duty[i] = Mathf.Clamp01(on / span);
                }
            }
        }

        /// <summary>Reads what the lab draws from the game's own classes: body capsules, strike
        /// parts, the open strike windows (SwingContact keeps those to itself; read by reflection),
        /// his depth in a solid and the rag doll's state.</summary>
        static class Peek
        {
            static readonly FieldInfo OpenF = typeof(SwingContact).GetField("_open", BindingFlags.NonPublic | BindingFlags.Static);

            public static bool HasBodyWorld => true;
            public static bool HasContact => OpenF != null;

            /// <summary>A capsule per bone: from each node's parent to it, at its radius.</summary>
            public static void WorldCaps(SwingGoreBody g, Vector3[] nodes, List<(Vector3, Vector3, float)> into)
            {
                into.Clear();
                if (g == null || g.Gone || g.plan == null || nodes == null) return;
                for (int i = 0; i < nodes.Length && i < g.plan.Count; i++)
                {
                    int p = g.plan.Parent[i];
                    if (p < 0 || g.PartGone(i)) continue;
                    into.Add((nodes[p], nodes[i], g.RadiusOf(i)));
                }
            }

            public static IList PartsOf(SwingGoreBody g, bool his) => g == null ? null : SwingContact.Of(g, SwingContact.Strikes.All);

            public static bool Where(object part, out Vector3 a, out Vector3 b, out float r, out string name)
            {
                a = b = Vector3.zero; r = 0f; name = null;
                if (!(part is SwingContact.Part p)) return false;
                name = p.name;
                return p.Where(out a, out b, out r);
            }

            /// <summary>The open strike windows' parts: capsule, live now, and whose blow; those of root's body only when root is given.</summary>
            public static void Windows(List<(Vector3, Vector3, float, bool, string)> into, Transform root)
            {
                into.Clear();
                if (!(OpenF?.GetValue(null) is List<SwingContact.Window> open)) return;
                float t = Time.time;
                foreach (SwingContact.Window w in open)
                {
                    if (w == null || w.parts == null || (root != null && w.self != root)) continue;
                    bool on = t >= w.start && t <= w.end;
                    foreach (SwingContact.Part p in w.parts)
                        if (p != null && p.Where(out Vector3 a, out Vector3 b, out float r)) into.Add((a, b, r, on, w.by));
                }
            }

            /// <summary>The windows that have landed: where their first part is, since when, and how many they struck.</summary>
            public static void Touches(List<(Vector3, float, string)> into)
            {
                into.Clear();
                if (!(OpenF?.GetValue(null) is List<SwingContact.Window> open)) return;
                foreach (SwingContact.Window w in open)
                {
                    if (w == null || w.hits <= 0 || w.parts == null || w.parts.Length == 0) continue;
                    if (w.parts[0].Where(out Vector3 a, out Vector3 b, out _))
                        into.Add((b, w.start, (w.by ?? "a blow") + " × " + w.hits));
                }
            }

            /// <summary>How deep his giant's body sits in a solid (-1 without one).</summary>
            public static float Deepest => SwingApexGiant.LabDeepest;

            /// <summary>The rag doll's phase and centre-of-mass height, null while none runs.</summary>
            public static string Ragdoll(SwingGoreBody g, bool his)
            {
                SwingGoreBody rag = his ? SwingApexGiant.LabRag : g;
                SwingRagdollBrain b = rag != null ? rag.ActiveBrain : null;
                if (b == null) return null;
                return "RAG DOLL " + b.APhase.ToString().ToUpperInvariant() + "  ·  COM "
                    + (b.AComHeight / U).ToString("0.00", CultureInfo.InvariantCulture) + " M UP";
            }
        }
}
}
