/*
 * Breaks surf around the rock from a shared list of spots and holds the static layout tables and
 * helper types the rest of the partial class works with. StepSurf runs per call with the eye
 * position and walks _surf under a per-second spot budget tracked in _surfSecond and
 * _surfThisSecond. It sends each due, nearby spot to Crash or Wash. Those emit drops, mist and
 * foam through SwingBoats and share one sound gate, _surfSoundAt, so the two sounds never overlap
 * within its hold time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingRock : MonoBehaviour {
        private static int _siteFor = -1;
        private static readonly float[] Gaps = new float[] { 300f, 340f, 380f, 430f, 480f };
        private static readonly Vector2[] DockKeep = new Vector2[] {
            new Vector2(-28f, 133f), new Vector2(12f, 133f), new Vector2(-28f, 128f), new Vector2(12f, 128f),
            new Vector2(-22f, 141.1f), new Vector2(6f, 141.1f) };
        /// <summary>
        /// Static, so every SwingRock shares these lists; the capacity of 256 is reserved up front
        /// so filling them need not grow the backing array.
        /// </summary>
        private static readonly List<Vector2> _outline = new List<Vector2>(256);
        private static readonly List<Vector2> _brow = new List<Vector2>(256);
        /// <summary>
        /// A closed ring of 27 points. Its last five points dip inward around CoveC, forming a
        /// notch in the otherwise rounded outline.
        /// </summary>
        private static readonly Vector2[] Round = new Vector2[] {
            new Vector2(112f, -37f), new Vector2(117f, 0f), new Vector2(114f, 40f), new Vector2(104f, 68f),
            new Vector2(84f, 86f), new Vector2(56f, 92.5f), new Vector2(28f, 93f), new Vector2(0f, 93f),
            new Vector2(-28f, 93f), new Vector2(-56f, 92f), new Vector2(-84f, 85f), new Vector2(-104f, 68f),
            new Vector2(-115f, 40f), new Vector2(-118f, 0f), new Vector2(-114f, -40f), new Vector2(-102f, -70f),
            new Vector2(-84f, -91f), new Vector2(-50f, -97f), new Vector2(0f, -98f), new Vector2(50f, -97f),
            new Vector2(84f, -91f), new Vector2(101f, -74f), new Vector2(99.5f, -68.5f), new Vector2(94.3f, -63.7f),
            new Vector2(98f, -56f), new Vector2(102f, -48f), new Vector2(105.7f, -40.3f) };
        private static Vector2[] _isleSu = new Vector2[0];
        private static readonly int SearchEnv = -1073741925;
        private static readonly Vector2 CoveC = new Vector2(100f, -52f);
        /// <summary>
        /// CoveOut and CoveAlong are perpendicular unit vectors (0.898 squared plus 0.439 squared
        /// is about 1, and their dot product is 0). CoveAlong is CoveOut turned a quarter turn
        /// counter-clockwise.
        /// </summary>
        private static readonly Vector2 CoveOut = new Vector2(0.898f, -0.439f);
        private static readonly Vector2 CoveAlong = new Vector2(0.439f, 0.898f);
        /// <summary>
        /// Taking the numbers in Shelf's field order (u range, v range, y0, gu, gv), each sloped
        /// row ends at its neighbour's height. The lower road leg runs from 7.5 at u=-46 to 7.5 +
        /// 80 * -0.05625 = 3 at u=34, the Landing's height. Yard steps rise 9.4 + 6 * 0.4333 = 12
        /// to meet the Crest. Has is inclusive, so a point on a shared edge lies in both shelves.
        /// </summary>
        private static readonly Shelf[] Shelves = new Shelf[] {
            Sh("Stairs, lower flight", Ground.Flight, 47.5f, 50.5f, 80f, 88f, 7.5f, 0f, -0.5625f),
            Sh("Stairs, upper flight", Ground.Flight, 47.5f, 50.5f, 68f, 76f, 12f, 0f, -0.5625f),
            Sh("Stairs' landing", Ground.Pave, 46f, 56f, 76f, 80f, 7.5f, 0f, 0f),
            Sh("Stairs' head", Ground.Pave, 46f, 52f, 64f, 68f, 12f, 0f, 0f),
            Sh("Stairs' foot", Ground.Pave, 46f, 52f, 88f, 92f, 3f, 0f, 0f),
            Sh("Landing", Ground.Quay, 34f, 46f, 82f, 100.5f, 3f, 0f, 0f),
            Sh("Road, lower leg", Ground.Road, -46f, 34f, 82f, 89f, 7.5f, -0.05625f, 0f),
            Sh("Hairpin", Ground.Road, -60f, -46f, 75f, 89f, 7.5f, 0f, 0f),
            Sh("Road, upper leg", Ground.Road, -46f, 34f, 75f, 82f, 7.5f, 0.05625f, 0f),
            Sh("Bastion", Ground.Road, 34f, 46f, 75f, 82f, 12f, 0f, 0f),
            Sh("Apron", Ground.Pave, -46f, 46f, 64f, 75f, 12f, 0f, 0f),
            Sh("Crest", Ground.Crest, -74f, 74f, 3f, 64f, 12f, 0f, 0f),
            Sh("Yard steps", Ground.Steps, -74f, 74f, -3f, 3f, 9.4f, 0f, 0.4333334f),
            Sh("Yard", Ground.Yard, -74f, 74f, -82f, -3f, 9.4f, 0f, 0f),
            Sh("Keeper's yard", Ground.Pave, -95f, -85.5f, 36.5f, 44.5f, 10.6f, 0f, 0f),
            Sh("Cliff path, its head", Ground.Ledge, -14f, -11f, -99.6f, -95.2f, 7.4f, 0f, 0f),
            Sh("Cliff path", Ground.Flight, -32f, -14f, -99.6f, -98.3f, -1f, 0.46666664f, 0f),
            Sh("The rocks", Ground.Ledge, -36.5f, -32f, -100.6f, -97.6f, -1f, 0f, 0f) };
        /// <summary>
        /// Ascending radii whose spacing widens outward, from 1.2 between the first pair to 8
        /// between the last.
        /// </summary>
        private static readonly float[] Rings = new float[] {
            0f, 1.2f, 2.6f, 4.2f, 6f, 8f, 10.2f, 12.6f, 15.2f, 18f, 21f, 24.5f, 28.5f, 33f, 38f, 44f, 51f, 59f };
        private static readonly List<Skin> _skins = new List<Skin>(12);
        private static readonly List<Leaf> _leaves = new List<Leaf>(64);
        public static readonly string[] Doors = new string[] { "wall", "processing", "intake", "cell", "cells", "yard", "mess", "stair" };
        private static readonly List<Zone> _zones = new List<Zone>(12);
        private static readonly List<Fitting> _lights = new List<Fitting>(16);
        private static bool _dressShown = true;
        private static readonly List<Lamp> _lamps = new List<Lamp>(4);
        private static readonly RaycastHit[] _searchRays = new RaycastHit[16];
        private static readonly Vector4[] _beamTape = new Vector4[1];
        private static readonly string[] _beamKeys = new string[] { "rock.beam.0", "rock.beam.1", "rock.beam.2", "rock.beam.3" };
        private static readonly List<Beacon> _beacons = new List<Beacon>(12);
        private static Quaternion _rot = Quaternion.identity;
        private static Quaternion _inv = Quaternion.identity;
        private static readonly List<Mesh> _meshes = new List<Mesh>(48);
        /// <summary>
        /// Keyed by Material, so these hold one mesh builder per material.
        /// </summary>
        private static readonly Dictionary<Material, SwingDam.MeshB> _trim = new Dictionary<Material, SwingDam.MeshB>(16);
        private static readonly Dictionary<Material, SwingDam.MeshB> _dressB = new Dictionary<Material, SwingDam.MeshB>(16);
        /// <summary>
        /// Surf is a struct, so any change to an entry must be written back by index, as StepSurf
        /// does.
        /// </summary>
        private static readonly List<Surf> _surf = new List<Surf>(220);

        /// <summary>Breaks the surf near the eye: a budget of spots per second, scaled with the sea state.</summary>
        private static void StepSurf(Vector3 eye) {
            if (_surf.Count == 0 || !SwingBoats.CanSpray || SwingReplay.Replaying) { return; }
            float now = Time.time;
            // Opens a fresh one-second counting window from the current time. The window is not
            // aligned to whole seconds.
            if (now - _surfSecond >= 1f) {
                _surfSecond = now;
                _surfThisSecond = 0;
            }
            float sea = SwingOcean.SeaState;
            // k grows with sea state and is clamped to 0..1. At sea 0, k is 0.2 and the budget is
            // round(4 + 5 * 0.2) = 5 spots per second. From sea 3.2 upward, k is 1 and the budget
            // is 9.
            float k = Mathf.Clamp01(0.2f + sea / 4f);
            // At calm sea a spot recurs about every 9 s. The interval moves toward WallFoot and
            // reaches it at sea 3.
            float gap = Mathf.Lerp(9f, WallFoot, Mathf.Clamp01(sea / 3f));
            int budget = Mathf.RoundToInt(Mathf.Lerp(4f, 9f, k));
            // The loop stops once the budget is spent, so spots early in the list get first claim
            // each second and later ones wait.
            for (int i = 0; i < _surf.Count && _surfThisSecond < budget; i++) {
                Surf s = _surf[i];
                if (now < s.next) { continue; }
                float dx = s.at.x - eye.x;
                float dz = s.at.z - eye.z;
                // 22500 is 150 squared. A spot farther than 150 units from the eye on the
                // horizontal plane is pushed back 2 to 4 s without using budget.
                if (dx * dx + dz * dz > 22500f) {
                    s.next = now + UnityEngine.Random.Range(2f, 4f);
                    _surf[i] = s;
                    continue;
                }
                // Wash spots (kind 2) get a 0.8 factor. With a gap of 9 and a random factor of 1,
                // a crash recurs after 9 s and a wash after 7.2 s.
                s.next = now + gap * UnityEngine.Random.Range(0.75f, 1.4f) * (s.kind == 2 ? 0.8f : 1f);
                _surf[i] = s;
                _surfThisSecond++;
                Vector3 at = s.at;
                // The height is taken from the ocean surface at the moment of breaking, so the
                // spray starts on the current wave rather than at the stored y.
                at.y = SwingOcean.HeightAt(at.x, at.z);
                float near2 = dx * dx + dz * dz;
                // kind 2 washes; kind 1 is a crash on a boulder; any other value is a shore crash.
                if (s.kind == 2) {
                    Wash(at, s.outw, k, near2);
                } else {
                    Crash(at, s.outw, k, s.kind == 1, near2);
                }
            }
        }

        private static void Crash(Vector3 at, Vector2 outw, float k, bool boulder, float near2) {
            Vector3 outDir = new Vector3(outw.x, 0f, outw.y);
            // side is outw turned a quarter turn in the xz plane, so drops scatter along the
            // shoreline while outDir throws them seaward.
            Vector3 side = new Vector3(-outw.y, 0f, outw.x);
            // Boulder crashes spread narrower than shore crashes. Both widen, lift and multiply
            // with k.
            float spread = boulder ? 1.4f + 1.2f * k : 2.2f + 3f * k;
            float lift = boulder ? JettyHalf + 6f * k : 3f + 8.5f * k;
            int count = Mathf.RoundToInt((boulder ? 8f : 12f) + PV1 * k);
            for (int i = 0; i < count; i++) {
                Vector3 pos = at + side * ((UnityEngine.Random.value - 0.5f) * spread) + outDir * UnityEngine.Random.Range(0.1f, 0.7f) + Vector3.up * 0.15f;
                Vector3 vel = Vector3.up * (lift * UnityEngine.Random.Range(0.5f, 1.1f)) + outDir * UnityEngine.Random.Range(0.5f, 2.2f) + side * UnityEngine.Random.Range(-1f, 1f);
                // Odd and even drops alternate the boolean flag, so about half of them take each
                // setting.
                SwingBoats.DiveDrop(pos, vel, UnityEngine.Random.Range(0.1f, DeckY) * (0.7f + k), UnityEngine.Random.Range(0.9f, 1.7f),
                                    UnityEngine.Random.Range(0.65f, 0.95f), (i & 1) == 0, -1f);
                // Only every fourth drop (i = 0, 4, 8, …) also releases a mist puff.
                if ((i & 3) == 0) {
                    SwingBoats.DiveMist(pos + Vector3.up * 0.5f, Vector3.up * UnityEngine.Random.Range(0.8f, WT) + outDir * 0.7f,
                                        UnityEngine.Random.Range(1f, 2.6f) * (0.7f + k), UnityEngine.Random.Range(1.4f, 2.8f), 0.26f);
                }
            }
            // Three foam patches sit at side offsets of -1, 0 and +1 times (1 + 1.3k), each pushed
            // 0.8 to 1.8 units seaward.
            for (int i = 0; i < 3; i++) {
                Vector3 foam = at + side * ((i - 1) * (1f + 1.3f * k)) + outDir * (0.8f + UnityEngine.Random.value);
                SwingBoats.FoamPatch(new Vector2(foam.x, foam.z), outw * (0.5f + k) + new Vector2(side.x, side.z) * (UnityEngine.Random.value - 0.5f) * 0.6f,
                                     WallFoot + 3.5f * UnityEngine.Random.value, 1f + 1.2f * k, 3f + 3.5f * k, 0.85f, 0.12f + 0.2f * k);
            }
            // 6400 is 80 squared, so the crash sound plays only within 80 units. _surfSoundAt is
            // shared with Wash, so a crash silences both sounds for 0.9 s.
            if (near2 < 6400f && Time.time >= _surfSoundAt) {
                _surfSoundAt = Time.time + 0.9f;
                SwingSfx.Sea("wave_crash", at + Vector3.up, (boulder ? SearchLampR : 0.36f) + 0.5f * k, 22f);
            }
        }

        private static void Wash(Vector3 at, Vector2 outw, float k, float near2) {
            Vector2 side = new Vector2(-outw.y, outw.x);
            Vector2 centre = new Vector2(at.x, at.z);
            // Five patches from i = -2 to 2 are spaced 2.6 units along the shore with half a unit
            // of jitter. Their velocity is -outw, so the foam drifts inward, back up the shore.
            for (int i = -2; i <= 2; i++) {
                SwingBoats.FoamPatch(centre + side * (i * 2.6f + (UnityEngine.Random.value - 0.5f)) + outw * UnityEngine.Random.Range(-0.4f, 0.8f),
                                     -outw * (0.7f + 0.6f * k), 3.5f + 2f * UnityEngine.Random.value, 1.2f, 3.4f + 1.5f * k, 0.7f, 0.05f);
            }
            // 3025 is 55 squared, a 55-unit hearing radius. A wash holds the shared sound gate for
            // 1.4 s.
            if (near2 < 3025f && Time.time >= _surfSoundAt) {
                _surfSoundAt = Time.time + 1.4f;
                SwingSfx.Sea("hull_wash", at + Vector3.up * BT, 0.16f + 0.14f * k, 14f);
            }
        }

        private struct MarkL {
            public Vector3 at;
            public float yaw;
            /// <summary>
            /// Arguments come as (u, y, v) and map onto x, y and z in that order.
            /// </summary>
            public MarkL(float u, float y, float v, float yaw) {
                at = new Vector3(u, y, v);
                this.yaw = yaw;
            }
        }

        private struct Shelf {
            public string name;
            public Ground kind;
            public float u0, u1, v0, v1;
            public float y0;
            public float gu, gv;
            /// <summary>
            /// Height is a plane through y0 at the shelf's (u0, v0) corner, rising gu per unit of u
            /// and gv per unit of v.
            /// </summary>
            public float Y(float u, float v) {
                return y0 + (u - u0) * gu + (v - v0) * gv;
            }
            public bool Has(float u, float v) {
                return u >= u0 && u <= u1 && v >= v0 && v <= v1;
            }
        }

        private sealed class Skin {
            public readonly string name;
            public readonly Material m;
            private readonly float su;
            private readonly float sv;
            public readonly List<Vector3> v = new List<Vector3>(256);
            public readonly List<Vector3> n = new List<Vector3>(256);
            public readonly List<Vector2> uv = new List<Vector2>(256);
            public readonly List<int> t = new List<int>(384);
            public Skin(string name, Material m, float bay, float storey) {
                this.name = name;
                this.m = m;
                su = 1.0936133f;
                // su is fixed, while sv rescales v so that one bay spans bay / (FinishTile *
                // storey) texture repeats.
                sv = bay / (FinishTile * storey);
            }
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nn, Vector2 ma, Vector2 mb, Vector2 mc, Vector2 md) {
                // If triangle a-b-c faces against nn, b and d are swapped to reverse the winding.
                // The triangles (a,b,c) and (a,c,d) built below then face along nn. The UVs are
                // swapped with the corners so the texture still follows the vertices.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), nn) < 0f) {
                    Vector3 swap = b;
                    b = d;
                    d = swap;
                    Vector2 swapUv = mb;
                    mb = md;
                    md = swapUv;
                }
                // New vertices are appended, so indices are offset by the count already held; this
                // lets many quads share one set of lists.
                int start = v.Count;
                v.Add(a);
                v.Add(b);
                v.Add(c);
                v.Add(d);
                for (int i = 0; i < 4; i++) {
                    n.Add(nn);
                }
                uv.Add(new Vector2(ma.x * su, ma.y * sv));
                uv.Add(new Vector2(mb.x * su, mb.y * sv));
                uv.Add(new Vector2(mc.x * su, mc.y * sv));
                uv.Add(new Vector2(md.x * su, md.y * sv));
                t.Add(start);
                t.Add(start + 1);
                t.Add(start + 2);
                t.Add(start);
                t.Add(start + 2);
                t.Add(start + 3);
            }
        }

        private sealed class Leaf {
            public string name;
            public string sfx;
            public Transform t;
            public Vector3 shutP;
            public Vector3 openP;
            public Quaternion shutR;
            public Quaternion openR;
            public float k;
            public float want;
            public float speed;
            public void Pose() {
                if (t == null) { return; }
                // Smoothstep easing: k = 0.25 gives 0.0625 * 2.5 = 0.15625, and k = 0.5 gives 0.5.
                // The lerps are unclamped, so a k outside 0..1 places the leaf beyond its shut or
                // open pose.
                float e = k * k * (3f - 2f * k);
                t.localPosition = Vector3.LerpUnclamped(shutP, openP, e);
                t.localRotation = Quaternion.SlerpUnclamped(shutR, openR, e);
            }
        }

        private sealed class Fitting {
            public string group;
            public Light light;
            public Vector3 near;
            public float range;
            public bool night;
        }

        private sealed class Lamp {
            public Transform head;
            public Renderer lens;
            public Renderer shaft;
            public Renderer glare;
            public GameObject beamHold;
            public Light light;
            public float baseYaw;
            public float phase;
            public float yaw;
            public float pitch;
            public float yawV;
            public float pitchV;
            public float lit;
            public bool hits;
            public bool onSea;
            public bool real;
            public Vector3 spot;
            /// <summary>
            /// Each Lamp starts with a beam length of 60.
            /// </summary>
            public float beamLen = 60f;
        }

        private sealed class Beacon {
            public Renderer lens;
            public Vector3 at;
            public bool outdoor;
        }

        private enum Ground {
            Road = 0,
            Pave = 1,
            Flight = 2,
            Crest = 3,
            Yard = 4,
            Steps = 5,
            Quay = 6,
            Ledge = 7,
        }

        private struct Site {
            public bool ok;
            public Vector2 c;
            public Vector2 f;
            public Vector2 r;
            public Vector2 jail;
            public Vector2 quay;
            public float gap;
            public float clear;
            public float dock;
            public float fromJail;
            public float fromDam;
        }

        private struct Surf {
            public Vector3 at;
            public Vector2 outw;
            /// <summary>
            /// Read by StepSurf: 2 washes, 1 crashes on a boulder, anything else crashes on shore.
            /// next is the Time.time at which the spot may break again.
            /// </summary>
            public int kind;
            public float next;
        }

        private struct Zone {
            public string name;
            public Vector3 a;
            public Vector3 b;
        }
    }
}
