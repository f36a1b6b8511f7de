using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // DLC · eyeshine. Two points of light, a few centimetres apart, hanging
    // where something could be watching — a crocodile's ringed eyes above the
    // water, a cat's slit in the dark, a monkey's eyes in a tree — drawn as
    // camera-facing quads.
    //
    // It owns nothing it does not have to: every pair carries the creature whose
    // eyes they are, and the moment that creature is gone the pair is gone.
    //
    // Public surface so far:
    //   SwingEyeShine.Kind                    : a glint's look (colour / size /
    //                                             glow / flare / arc / sharp /
    //                                             streak) with ready presets
    //                                             Crocodile, Cat, Ape
    //   SwingEyeShine.Add(kind, eyes, water, owner)  eyes = () => (whether, l, r)
    //   SwingEyeShine.AddStill(...)           still eyes on a surface, at rest
    //   SwingEyeShine.Remove(handle)          one pair out
    //   SwingEyeShine.Clear(owner)            everything one creature owns
    //   SwingEyeShine.Lit(from, forward, range, angle)
    //                                         a light, for this frame: his
    //                                             torch reaches them on its own
    [DefaultExecutionOrder(300)]
    public sealed class SwingEyeShine : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // One pair of eyes
        // ---------------------------------------------------------------
        public sealed class Kind
        {
            public string name;
            public Color colour = Color.white;
            public float size = 0.035f;
            public float glow = 1.5f;
            public float flare = 5.0f;
            public float arc = 100.0f;
            public float sharp = 1.0f;
            public bool streak;
            public bool on = true;
        }

        // A crocodile's eye-shine is orange-red on the ringed eye. Its own arc,
        // and the streak of light the water sends back at it.
        public static readonly Kind Crocodile = new Kind
        {
            name = "crocodile",
            colour = new Color(1.00f, 0.32f, 0.08f),
            streak = true,
            glow = 1.7f,
            flare = 5.0f,
            arc = 160.0f,   // a crocodile lies flat; "ahead" lets it see the world
            sharp = 0.4f
        };
        // A cat's eyes are green, and their whole point is that they shine at
        // somebody else's torch: a narrow reflection that needs a live light.
        public static readonly Kind Cat = new Kind
        {
            name = "cat",
            colour = new Color(0.62f, 1.00f, 0.42f),
            streak = false,
            glow = 1.2f,
            flare = 6.5f,
            arc = 80.0f,    // a 48 degree cone where it is seen
            sharp = 2.2f
        };
        // A monkey showing its eyes — the tree-cat's tell.
        public static readonly Kind Ape = new Kind
        {
            name = "ape",
            colour = new Color(0.90f, 0.60f, 0.25f),
            streak = false,
            on = false,
            glow = 0.5f,
            flare = 2.5f,
            arc = 70.0f,
            sharp = 2.0f
        };

        private sealed class Pair
        {
            public Kind kind;
            // World-space eye positions, this frame. Null: follow `still` eyes,
            // or vanish if nobody is here to say where they are.
            public Func<(bool have, Vector3 l, Vector3 r)> eyes;
            // What the eyes belong to — nothing is drawn once that is gone.
            public object owner;
            public Vector3 l, r;
            public Vector3 fwd;     // which way the eyes look, for the arc gate
            public bool have;
            public bool hasFwd;
            public bool still;      // a pair set down on a surface
            public bool dying;
            public float seed;
            public float shown;     // 0..1
            public float water = float.NaN; // the surface the eyes are on
            public float clip = 99f;        // the streak's reach, measured
            public int clipFrame = -1;
        }

        private readonly List<Pair> _pairs = new List<Pair>(32);

        public static float Dark;   // 0..1, how dark it is where the camera is now
        public static int Shown { get; private set; }   // pairs drawn last frame

        // DLC border · eyeshine belongs to the night. A pair is held off until
        // it is dark enough, eased in over the dusk. Fed by the scene's own
        // SwingTimeOfDay.LampNight (the same signal that turns the lamps on).
        public static float DuskFrom = 0.20f;   // ease-in begins: the lamps-on edge
        public static float DuskTo = 0.80f;     // full on by here (deep night)

        // Sizing. A reflection must not shrink into invisibility as a crocodile
        // climbs out of the water towards its eyes, nor get so big it is a bug.
        public static float NearGone = 1.2f;    // fade-in begins
        public static float NearFull = 3.0f;    // full by here
        public static float FarGone = 90.0f;    // and fades to nothing by here
        public static float MinScreen = 0.0065f; // the floor, in half-heights per (distance * fovScale)
        public static float MaxScreen = 0.012f;  // and the ceiling

        // The quad is this much bigger than the ring it shines through, so the
        // bloom has somewhere to go without printing a circle around it.
        private const float QuadK = 3.3f;
        // Pull each eye a touch towards the viewer before it is drawn, so the
        // surface it sits on does not swallow its own glint.
        public static float Lift = 0.07f;
        // How far past its range a light still reaches the eyes, as a multiple
        // of that range.
        public static float BeamReach = 1.7f;

        // ---------------------------------------------------------------
        // The streak, and the surface that makes it
        // ---------------------------------------------------------------
        // A crocodile's eyes on the water send back a streak of light towards
        // the viewer, cut short where the world stands in its way.
        public static float StreakAngle = 4.0f;  // degrees below the eye the streak may spread over
        public static float StreakMax = 4.5f;    // how far back it may reach, in metres
        public static float StreakWide = 0.5f;   // how wide the streak is, against the glint
        public static float StreakGain = 0.6f;   // how bright, against the eyes that send it
        public static float StreakOver = 0.35f;  // eyes higher than this above the water send none

        // the streak's raise above its surface, and how high above it the
        // eyes and the viewer must be
        private const float StreakLift = 0.025f;
        private const float StillRise = 0.05f;

        private static readonly float[] DashAt =
        {
            0.000f, 0.150f, 0.300f, 0.460f, 0.620f, 0.780f
        };
        private static readonly float[] DashLong =
        {
            0.24f, 0.22f, 0.21f, 0.20f, 0.20f, 0.20f
        };

        // `from` and `forward` are world space; `angle` is the whole cone, in
        // degrees, the way his flashlight or headlamp is set.
        public static void Lit(Vector3 from, Vector3 forward, float range, float angle)
        {
            int frame = Time.frameCount;
            // The store is reset on the first call of a new frame, so a light that is not reported
            // again stops counting.
            if (frame != _saidFrame) { _saidFrame = frame; _saidN = 0; }
            // Only four lights are taken per frame; the rest are ignored, as is a light with no
            // range or no direction.
            if (_saidN >= _said.Length || range <= 0f || forward.sqrMagnitude < 1e-8f) return;
            _said[_saidN++] = MakeBeam(from, forward.normalized, range, angle);
        }

        // ---------------------------------------------------------------
        // Singleton — made the first time anyone asks. No scene object.
        // ---------------------------------------------------------------
        private static SwingEyeShine _it;
        private static int _saidN;
        private static bool _fullSaid;
        private int _beamN;

        private static SwingEyeShine Me()
        {
            if (_it != null) return _it;
            if (!Application.isPlaying) return null;
            var go = new GameObject("SwingEyeShine~nomerge");
            // The singleton lives across scene loads; the SubsystemRegistration reset clears
            // statics for play mode without a domain reload.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingEyeShine>();
            return _it;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _it = null;
            Dark = 0f;
            _saidN = 0;
            _saidFrame = -1;
            _fullSaid = false;
            Shown = 0;
        }

        private void Awake()
        {
            if (_it == null) _it = this;
            useGUILayout = false;
        }

        private void OnDestroy()
        {
            if (_it == this) _it = null;
            if (_mesh != null) Destroy(_mesh);
            if (_mat != null) Destroy(_mat);
        }

        // a lambda's Delegate.Target is the closure; a bound method's is the
        // thing it is a method of.
        private static object OwnerOf(Delegate d)
        {
            object t = d != null ? d.Target : null;
            if (t == null) return null;
            // Compiler-generated closure and display classes have names starting with '<'; such a
            // target is treated as no owner, so a lambda pair is never tied to its closure's
            // lifetime.
            return t.GetType().Name.StartsWith("<") ? null : t;
        }

        // ---------------------------------------------------------------
        // API — each says where the eyes are THIS frame by returning them
        // ---------------------------------------------------------------
        // the most pairs the effect will carry: past it, the warning is one
        // line and the ADD is skipped, so a leak shows up loudly without the
        // game ALSO dying of it.
        private bool Room()
        {
            // At 256 pairs an add is refused; the warning prints once per session.
            if (_pairs.Count < MaxPairs) return true;
            if (!_fullSaid)
            {
                _fullSaid = true;
                Debug.LogWarning("[SWING] eyes · " + MaxPairs +
                    " pairs already: no more are taken");
            }
            return false;
        }

        // `eyes` returns (visible, leftEye, rightEye) in world space.
        // water: height of the surface they are ON — eyeshine wants somewhere
        // to glint from. NaN: drawn on its own, as before.
        public static object Add(Kind kind, Func<(bool have, Vector3 l, Vector3 r)> eyes,
                                 float water = float.NaN)
        {
            return Add(kind, eyes, water, OwnerOf(eyes));
        }

        public static object Add(Kind kind, Func<(bool have, Vector3 l, Vector3 r)> eyes,
                                 float water, object owner)
        {
            if (kind == null || eyes == null) return null;
            var it = Me();
            if (it == null || !it.Room()) return null;
            var p = new Pair { kind = kind, eyes = eyes, owner = owner, water = water,
                               seed = Frac(it._pairs.Count * 0.618034f + 0.137f) };
            it._pairs.Add(p);
            return p;
        }

        // Eyes that hold still where they are set down, with nobody asked
        // where they are. Undone by Remove or by clearing the owner.
        // `yaw` turns the pair about the vertical, in world space: 0 looks
        // along +z.
        public static object AddStill(Kind kind, Vector3 middle, float yaw,
                                      float gap, float water)
        {
            return AddStill(kind, middle, yaw, gap, water, null);
        }

        public static object AddStill(Kind kind, Vector3 middle, float yaw,
                                      float gap, float water, object owner)
        {
            if (kind == null) return null;
            var it = Me();
            if (it == null || !it.Room()) return null;
            float a = yaw * Mathf.Deg2Rad;
            var f = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            var s = new Vector3(f.z, 0f, -f.x);     // the way out to the side
            // Still eyes are lifted at least StillRise above their surface so the glint never sits
            // in it.
            if (!float.IsNaN(water)) middle.y = Mathf.Max(middle.y, water + StillRise);
            // The gap has a floor of 2 cm, so the two eyes never coincide; h is half of it, one
            // eye to each side.
            float h = Mathf.Max(0.02f, gap) * 0.5f;
            var p = new Pair
            {
                kind = kind, owner = owner, still = true, have = true,
                hasFwd = true, fwd = f,
                l = middle - s * h, r = middle + s * h,
                water = water,
                // a seed from where they are: never two pairs on the same beat
                seed = Frac(Mathf.Sin(middle.x * 12.9898f + middle.z * 78.233f +
                                      middle.y * 37.719f) * 43758.547f)
            };
            it._pairs.Add(p);
            return p;
        }

        public static void Remove(object handle)
        {
            var p = handle as Pair;
            if (p == null) return;
            // The pair is not removed here: it fades out over the next frames in LateUpdate and is
            // taken from the list once shown reaches zero.
            p.dying = true;
            p.eyes = null;
        }

        // With no owner, every pair goes. Given one, that owner's pairs go,
        // with the pairs nobody owns and the pair that is itself the handle.
        public static void Clear(object owner = null)
        {
            if (_it == null) return;
            var ps = _it._pairs;
            if (owner == null) { ps.Clear(); return; }
            for (int i = ps.Count - 1; i >= 0; i--)
            {
                var h = ps[i];
                // A pair with no owner goes on any Clear, and a handle passed as the owner removes
                // that pair itself.
                if (h.owner == null || h.owner == owner || h == owner)
                    ps.RemoveAt(i);
            }
        }

        // ---------------------------------------------------------------
        // The mesh: one camera-facing quad per eye, and up to six per
        // streak lying on the water, all in world space.
        // ---------------------------------------------------------------
        private const int Dashes = 6;                       // what one streak is MADE of
        private const int QuadsPerPair = 14;                // two glints and two streaks
        private const int MaxPairs = 256;

        private Mesh _mesh;
        private MeshRenderer _draw;
        private Material _mat;
        private bool _matTried;
        private Vector3[] _pos;
        private Color[] _col;
        private int _cap;           // quads the mesh holds
        private int _used;          // quads drawn last frame (to blank the rest)

        // The material and the renderer, made the first time, and room for
        // `pairs` pairs: grown to at least double, never below 336 quads.
        private bool Ready(int pairs)
        {
            if (_mat == null)
            {
                // The material is tried only once; if the shader is missing, eyeshine stays off
                // for the session and no warning repeats.
                if (_matTried) return false;    // a shader that is not there, today
                _matTried = true;
                var instanced = Resources.Load<Material>("Instancing/BoatGlowInstanced");
                if (instanced != null) _mat = new Material(instanced);
                else
                {
                    var s = Shader.Find("Swing/BoatGlow");
                    if (s != null) _mat = new Material(s);
                }
                if (_mat == null)
                {
                    Debug.LogWarning("[SWING] eyes · Swing/BoatGlow is not there: no eyeshine is drawn");
                    return false;
                }
                _mat.name = "SwingEyeShine glints";
                _mat.SetFloat("_Intensity", 1f);
                _mat.SetFloat("_PixelSize", 0f);
            }
            if (_mesh == null)
            {
                _mesh = new Mesh { name = "SwingEyeShine glints" };
                _mesh.MarkDynamic();
                var go = new GameObject("Glints~nomerge");
                go.transform.SetParent(transform, false);
                go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                go.AddComponent<MeshFilter>().sharedMesh = _mesh;
                _draw = go.AddComponent<MeshRenderer>();
                _draw.sharedMaterial = _mat;
                _draw.shadowCastingMode = ShadowCastingMode.Off;
                _draw.receiveShadows = false;
                _draw.lightProbeUsage = LightProbeUsage.Off;
                _draw.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _draw.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                _draw.allowOcclusionWhenDynamic = false;
                _draw.enabled = false;
            }
            int quads = pairs * QuadsPerPair;
            // Capacity at least doubles and never drops below 336 quads (24 pairs), so adding
            // pairs rarely reallocates.
            if (quads > _cap) Size(Mathf.Max(quads, Mathf.Max(_cap * 2, QuadsPerPair * 24)));
            return _draw != null;
        }

        // `quads` quads: four vertices and six indices each.
        private void Size(int quads)
        {
            _cap = quads;
            _used = 0;
            int v = quads * 4;
            _pos = new Vector3[v];
            _col = new Color[v];
            var uv = new Vector2[v];
            var uv2 = new Vector2[v];
            var nm = new Vector3[v];
            var tr = new int[quads * 6];
            var corners = new Vector2(0f, -2f);
            var dark = new Color(0f, 0f, 0f, 1f);
            for (int q = 0; q < quads; q++)
            {
                int o = q * 4, t = q * 6;
                uv[o]     = new Vector2(-1f, -1f);
                uv[o + 1] = new Vector2( 1f, -1f);
                uv[o + 2] = new Vector2( 1f,  1f);
                uv[o + 3] = new Vector2(-1f,  1f);
                // Every quad carries the same constant second UV; the glow shader reads it per
                // vertex.
                uv2[o] = uv2[o + 1] = uv2[o + 2] = uv2[o + 3] = corners;
                nm[o] = nm[o + 1] = nm[o + 2] = nm[o + 3] = Vector3.up;
                // New quads start as black with zero-size positions, so spare capacity draws
                // nothing.
                _col[o] = _col[o + 1] = _col[o + 2] = _col[o + 3] = dark;
                tr[t] = o; tr[t + 1] = o + 1; tr[t + 2] = o + 2;
                tr[t + 3] = o; tr[t + 4] = o + 2; tr[t + 5] = o + 3;
            }
            _mesh.Clear();
            _mesh.vertices = _pos;
            _mesh.normals = nm;
            _mesh.uv = uv;
            _mesh.uv2 = uv2;
            _mesh.colors = _col;
            _mesh.triangles = tr;
        }

        private void Hide()
        {
            Shown = 0;
            if (_draw != null && _draw.enabled) _draw.enabled = false;
        }

        // ---------------------------------------------------------------
        // The light the eyes look down: his, whenever he is holding it on, and
        // any hand that said it was lighting somewhere this frame.
        // ---------------------------------------------------------------
        private SwingGunner _gunner;
        private Light _hisLight;
        private static readonly List<Light> _lights = new List<Light>(8);

        private void FindHisLight()
        {
            // looked for at most twice a second: the gunner's spot light by
            // its name
            if (Time.unscaledTime - _lookedAt < 0.5f) return;
            _lookedAt = Time.unscaledTime;
            if (_gunner == null) _gunner = UnityEngine.Object.FindFirstObjectByType<SwingGunner>();
            if (_gunner == null) return;
            _lights.Clear();
            _gunner.GetComponentsInChildren<Light>(true, _lights);
            for (int j = 0; j < _lights.Count; j++)
            {
                var c = _lights[j];
                if (c != null && c.type == LightType.Spot && c.name.StartsWith("His gun light"))
                {
                    _hisLight = c;
                    break;
                }
            }
            _lights.Clear();
        }
        private float _lookedAt = -9f;

        private void GatherBeams()
        {
            _beamN = 0;
            // his torch: the same Light component he is holding
            if (SwingGunner.LightOn)
            {
                if (_hisLight == null) FindHisLight();
                if (_hisLight != null && _hisLight.enabled && _hisLight.gameObject.activeInHierarchy)
                {
                    var t = _hisLight.transform;
                    _beams[_beamN++] = MakeBeam(t.position, t.forward,
                                                _hisLight.range, _hisLight.spotAngle);
                }
            }
            // the others, reported this frame
            if (_saidFrame == Time.frameCount)
                for (int i = 0; i < _saidN && _beamN < _beams.Length; i++)
                    _beams[_beamN++] = _said[i];
        }

        private static Beam MakeBeam(Vector3 pos, Vector3 fwd, float range, float angle)
        {
            // The cone is clamped to 1..170 degrees so the cosines stay well ordered and never
            // wrap.
            float half = Mathf.Clamp(angle, 1f, 170f) * 0.5f;
            return new Beam
            {
                pos = pos, fwd = fwd, range = range,
                cosOut = Mathf.Cos((half + 3f) * Mathf.Deg2Rad),
                cosIn = Mathf.Cos(half * 0.45f * Mathf.Deg2Rad)
            };
        }

        /// <summary>
        /// Five slots: his own torch plus up to four reported ones.
        /// </summary>
        private readonly Beam[] _beams = new Beam[5];
        private static readonly Beam[] _said = new Beam[4];
        private static int _saidFrame = -1;

        private struct Beam
        {
            public Vector3 pos, fwd;
            public float range, cosOut, cosIn;
        }

        // ---------------------------------------------------------------
        // Frame update
        // ---------------------------------------------------------------
        private static readonly RaycastHit[] _hits = new RaycastHit[8];

        // the camera, this frame
        private Vector3 _eye;
        private Vector3 _cf;
        private Vector3 _cr;
        private Vector3 _cu;
        // what has been drawn, for the mesh's bounds
        private Vector3 _lo;
        private Vector3 _hi;

        // How far along `dir` the streak reaches before it meets something
        // that does not move, a little short of it.
        private static float Clip(Vector3 from, Vector3 dir, float max)
        {
            int n = Physics.RaycastNonAlloc(from, dir, _hits, max, ~0,
                                            QueryTriggerInteraction.Ignore);
            float d = max;
            for (int i = 0; i < n; i++)
            {
                var c = _hits[i].collider;
                // Hits on objects with a rigidbody are skipped: only fixed world geometry cuts a
                // streak short.
                if (c == null || c.attachedRigidbody != null) continue;
                if (_hits[i].distance < d) d = _hits[i].distance;
            }
            // The streak stops 4 cm short of whatever it hits; a surface within 4 cm gives a
            // negative reach, which suppresses the streak.
            return d - 0.04f;
        }
        private int _saidPairs = -1;
        private float _saidAt = -9f;

        // the one line a first test is read off: only when the count of
        // pairs changes, and at most once a second.
        private void Say(int pairs, float dark)
        {
            // Logs only when the pair count changed, and at most once a second.
            if (pairs == _saidPairs || Time.unscaledTime - _saidAt < 1f) return;
            _saidPairs = pairs;
            _saidAt = Time.unscaledTime;
            int still = 0;
            for (int i = 0; i < _pairs.Count; i++) if (_pairs[i].still) still++;
            Debug.Log("[SWING] eyes · " + _pairs.Count + " pairs (" + still +
                      " still on the water) · dark " + dark.ToString("0.00") +
                      " · his light " + (_beamN > 0 ? "on them" : "off") +
                      " · drawn with " + (_mat != null && _mat.shader != null ? _mat.shader.name : "nothing"));
        }

        private void LateUpdate()
        {
            int n = _pairs.Count;
            if (n == 0) { Hide(); return; }
            var cam = Camera.main;
            if (cam == null || !Ready(n)) { Hide(); return; }

            var xf = cam.transform;
            _eye = xf.position;
            _cf = xf.forward;
            _cr = xf.right;
            _cu = xf.up;
            float dt = Time.deltaTime;
            float now = Time.time;
            int frame = Time.frameCount;
            // half the screen's height, per metre ahead
            float halfScreen = Mathf.Tan(Mathf.Clamp(cam.fieldOfView, 1f, 179f) * 0.5f * Mathf.Deg2Rad);
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            // how dark it is: the lamps' night eased over the dusk, or Dark,
            // whichever is more
            float lamps = Mathf.Clamp01((SwingTimeOfDay.LampNight - DuskFrom)
                                        / Mathf.Max(0.01f, DuskTo - DuskFrom));
            float dark = Mathf.Max(lamps, Mathf.Clamp01(Dark));

            GatherBeams();

            float shown = 0;
            int q = 0;
            _lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            _hi = -_lo;

            for (int i = n - 1; i >= 0; i--)
            {
                var p = _pairs[i];
                var owner = p.owner as UnityEngine.Object;
                // Unity's overloaded == reports a destroyed object as null while the reference
                // itself is still set; the (object) cast tells "never had an owner" apart from
                // "owner destroyed", so only the second drops the pair.
                if ((object)owner != null && owner == null) { Drop(i, "its owner is gone"); continue; }

                bool want = !p.dying && p.kind.on && (p.still || p.eyes != null);

                if (want && !p.still)
                {
                    (bool have, Vector3 l, Vector3 r) e;
                    try { e = p.eyes(); }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[SWING] eyes · a pair's eyes threw, dropped: " + ex.Message);
                        Drop(i, null);
                        continue;
                    }
                    // The sum of all six coordinates is NaN when any one of them is NaN, and NaN
                    // fails the < test, so NaN, infinite or absurdly distant eyes all hide the
                    // pair. One cheap check stands in for twelve.
                    float bad = e.l.x + e.l.y + e.l.z + e.r.x + e.r.y + e.r.z;
                    if (e.have && Mathf.Abs(bad) < 1e7f)
                    {
                        p.l = e.l; p.r = e.r;
                        p.have = true;
                        var chord = e.r - e.l;
                        chord.y = 0f;
                        p.hasFwd = chord.sqrMagnitude > 1e-5f;
                        // The facing is the horizontal perpendicular of the left-to-right chord;
                        // eyes stacked vertically or almost together give no facing, so the arc
                        // and sharp terms are skipped.
                        if (p.hasFwd) p.fwd = Vector3.Cross(chord, Vector3.up).normalized;
                    }
                    else want = false;
                }

                // Fades in at 3.5 per second (about 0.29 s to full) and out at 6 per second (about
                // 0.17 s), so a pair that loses its eyes disappears faster than it appeared.
                p.shown = Mathf.MoveTowards(p.shown, want ? 1f : 0f, dt * (want ? 3.5f : 6f));
                if (p.shown <= 0f)
                {
                    // Only a dying pair is removed at zero; one that merely lost sight of its eyes
                    // stays and can fade back in.
                    if (p.dying) _pairs.RemoveAt(i);
                    continue;
                }
                // Once the mesh is full, later pairs are skipped for this frame rather than
                // overrunning the vertex arrays; a fade still runs for them.
                if (!p.have || q + QuadsPerPair > _cap) continue;

                var kd = p.kind;
                var mid = (p.l + p.r) * 0.5f;
                var away = _eye - mid;
                float dist = away.magnitude;
                float ahead = Vector3.Dot(mid - _eye, _cf);
                if (dist > FarGone || ahead < 0.4f) continue;

                var awayDir = away / dist;

                float size = Smooth(NearGone, NearFull, dist) * (1f - Smooth(FarGone * 0.75f, FarGone, dist));
                size *= p.shown;
                if (p.hasFwd)
                {
                    float arc = Mathf.Clamp(kd.arc, 5f, 180f) * Mathf.Deg2Rad;
                    // Abs makes the gate two-sided. For arc 100 degrees (1.745 rad) the size is 0
                    // at a dot of cos 100 = -0.17, which abs never reaches, and full at cos 60 =
                    // 0.5; a pair seen side-on is dimmed, not hidden.
                    size *= Smooth(Mathf.Cos(arc), Mathf.Cos(arc * 0.6f),
                                   Mathf.Abs(Vector3.Dot(p.fwd, awayDir)));
                }
                // the still pair BLINKS, once every six to sixteen seconds, for
                // a quarter of a second: a creature that holds perfectly still
                // does not read as a creature at all, it reads as two glints
                // pinned over a boulder.
                if (p.still)
                {
                    float per = 6.0f + 10.0f * p.seed;
                    // Divided by 0.24, tw runs 0..1 over the first quarter second of each period;
                    // 1 - sin(tw * pi) shuts the eye fully at mid-blink. With seed 0.5 the period
                    // is 11 s and the offset 18.5 s.
                    float tw = Mathf.Repeat(now + p.seed * 37.0f, per) / 0.24f;
                    if (tw < 1f) size *= 1f - Mathf.Sin(tw * Mathf.PI);
                }
                if (size <= 0.002f)
                    continue;

                // eyes shine brightest back at the thing casting the light:
                // the strongest of the beams this frame.
                float flare = 0f;
                for (int b = 0; b < _beamN; b++)
                {
                    var pos = _beams[b].pos - mid;
                    float bd = pos.magnitude;
                    if (bd < StillRise) continue;
                    var toLight = pos / bd;
                    // back is the cosine between the beam's axis and the direction from the light
                    // to the eyes; beyond cosOut the eyes are outside the cone.
                    float back = -Vector3.Dot(toLight, _beams[b].fwd);
                    if (back <= _beams[b].cosOut) continue;
                    float f = Smooth(_beams[b].cosOut, _beams[b].cosIn, back)
                            * (1f - Smooth(_beams[b].range * 0.85f,
                                           _beams[b].range * Mathf.Max(1f, BeamReach), bd));
                    // the light is seen best from beside it, and with the
                    // creature's own `sharp` along the way its eyes face.
                    float toward = Mathf.Max(0f, Vector3.Dot(toLight, awayDir));
                    // Squared twice and then squared again gives toward to the eighth power: at
                    // 0.9 that is 0.43, at 0.7 only 0.06, so the flare needs the light close to
                    // the viewer's line.
                    toward *= toward; toward *= toward;
                    f *= toward * toward;
                    if (p.hasFwd && kd.sharp > 0f)
                        f *= Mathf.Pow(Mathf.Abs(Vector3.Dot(p.fwd, toLight)), kd.sharp);
                    if (f > flare) flare = f;
                }

                // a glow of their own only in the dark; a light's flare at
                // any time, strongest at night.
                float free = kd.glow * dark * dark;
                // A light's flare still counts by day, at 15 %, rising to full at night.
                float lit = kd.flare * flare * Mathf.Lerp(0.15f, 1f, dark);
                float bright = (free + lit) * size;
                if (bright < 0.004f) continue;

                var c = linear ? kd.colour.linear : kd.colour;
                // The more of the brightness comes from a light, the further the colour is washed
                // towards white, at most 30 %.
                c = Color.Lerp(c, Color.white, 0.30f * lit / Mathf.Max(0.0001f, free + lit));
                c = c * bright;
                c.a = 1f;

                // what the quad costs in pixels, and what it fades to at range.
                float k = ahead * halfScreen;
                // k is screen half-height per metre at that depth, so MinScreen and MaxScreen
                // bound the quad's apparent size. At 20 m ahead with a 60 degree FOV, k is 11.5
                // and the radius is held to 0.075..0.139 m.
                float r0 = Mathf.Clamp(kd.size * QuadK, MinScreen * k, MaxScreen * k);
                // A lit pair grows at most 35 %, at full flare.
                float rr = r0 * (1f + 0.35f * Mathf.Clamp01(flare));

                q = Glint(q, p.l, rr, c);
                q = Glint(q, p.r, rr, c);
                shown += 1f;

                // What the surface sends back from eyes low on the water, to a
                // viewer above it: a faint streak of dashes from under each eye
                // towards the camera (see Streak).
                if (kd.streak && !float.IsNaN(p.water) && StreakGain > 0f)
                {
                    // The streak comes in only with the camera above the water: nothing below 6
                    // cm, full from 36 cm.
                    float h = Mathf.Clamp01((_eye.y - p.water - 0.06f) / 0.30f);
                    if (h > 0f)
                    {
                        // The clip raycast runs once when first needed, then only in frames where
                        // frame + i is a multiple of 8; the index staggers pairs across frames so
                        // they do not all cast together.
                        if (p.clipFrame < 0 || ((frame + i) & 7) == 0)
                        {
                            // how far back the streak may reach, asked of the
                            // world once in eight frames
                            var back = new Vector3(_eye.x - mid.x, 0f, _eye.z - mid.z);
                            float bl = back.magnitude;
                            // With the camera almost straight above, there is no horizontal
                            // direction to cast along, so the streak gets no reach.
                            p.clip = bl > 0.5f
                                ? Clip(new Vector3(mid.x, p.water + StillRise, mid.z),
                                       back / bl, StreakMax + 0.5f)
                                : 0f;
                            p.clipFrame = frame;
                        }
                        c *= StreakGain * h;
                        c.a = 1f;
                        q = Streak(q, p, p.l, 0f, r0, c, now);
                        q = Streak(q, p, p.r, 1f, r0, c, now);
                    }
                }
            }

            // Vertices of quads used last frame but not this one collapse to the origin, so they
            // draw nothing without rewriting the whole mesh.
            for (int i = q * 4; i < _used * 4; i++) _pos[i] = Vector3.zero;
            _used = q;

            Say(n, dark);

            if (q == 0) { Hide(); return; }

            Shown = (int)shown;
            _mesh.SetVertices(_pos);
            _mesh.SetColors(_col);
            // Bounds come from what was written this frame, padded by half a metre, so culling
            // does not drop quads that move between frames.
            _mesh.bounds = new Bounds((_lo + _hi) * 0.5f, (_hi - _lo) + Vector3.one * 0.5f);
            if (!_draw.enabled) _draw.enabled = true;
        }

        private void Drop(int i, string why)
        {
            if (why != null) Debug.Log("[SWING] eyes · a pair dropped: " + why);
            _pairs.RemoveAt(i);
        }

        // Pushes a point along the camera's forward: 0.6 m, or a quarter of
        // its distance from the camera when that would leave it within 2.4 m.
        private Vector3 Fed(Vector3 w)
        {
            var d = w + _cf * 0.6f;
            // 5.76 is 2.4 squared. When the 0.6 m push would leave the point within 2.4 m, the
            // push is a quarter of its own distance, found by three fixed-point steps.
            if ((d - _eye).sqrMagnitude >= 5.76f) return d;
            float b = 0.25f * (w - _eye).magnitude;
            for (int k = 0; k < 3; k++) b = 0.25f * (w + _cf * b - _eye).magnitude;
            return w + _cf * b;
        }

        private void Grow(Vector3 p)
        {
            if (p.x < _lo.x) _lo.x = p.x; if (p.y < _lo.y) _lo.y = p.y; if (p.z < _lo.z) _lo.z = p.z;
            if (p.x > _hi.x) _hi.x = p.x; if (p.y > _hi.y) _hi.y = p.y; if (p.z > _hi.z) _hi.z = p.z;
        }

        private int Glint(int q, Vector3 e, float rad, Color c)
        {
            var away = _eye - e;
            float d = away.magnitude;
            if (d < 0.001f) return q;
            // Along the way to the eye, capped by a fraction of that distance.
            var ctr = Fed(e + away * (Mathf.Min(Lift, d * 0.3f) / d));
            var rr = _cr * rad;
            var ru = _cu * rad;
            int o = q * 4;
            _pos[o]     = ctr - rr - ru;
            _pos[o + 1] = ctr + rr - ru;
            _pos[o + 2] = ctr + rr + ru;
            _pos[o + 3] = ctr - rr + ru;
            _col[o] = _col[o + 1] = _col[o + 2] = _col[o + 3] = c;
            Grow(ctr - rr - ru); Grow(ctr + rr + ru);
            return q + 1;
        }

        // One eye's streak: up to six dashes lying just above the water, from
        // under the eye back towards the camera, spread over the angle below
        // the camera that the streak's reach allows. `which` sets the two
        // eyes' streaks apart.
        private int Streak(int q, Pair p, Vector3 e, float which, float r0, Color c, float now)
        {
            float depth = e.y - p.water;
            // eyes under the surface, or held too high above it, send none
            if (depth < -0.03f || depth > StreakOver) return q;
            float fade = 1f - Smooth(StreakOver * 0.55f, StreakOver, depth);
            // raised a little above the surface it lies on
            float y = p.water + StreakLift;
            float high = _eye.y - y;

            var ahead = new Vector3(e.x - _eye.x, 0f, e.z - _eye.z);
            float dw = ahead.magnitude;
            if (dw < 1f || high < StillRise) return q;
            var fwd = ahead / dw;
            var side = new Vector3(-fwd.z, 0f, fwd.x);
            // never past what the world put in the way, nor up to the camera
            float rib = Mathf.Min(Mathf.Min(StreakMax, p.clip), dw - 0.6f);
            if (rib < 0.15f) return q;

            // The streak is laid out by the angle below the horizon from the camera: from under
            // the eye at arc, spreading at most StreakAngle, and no nearer than the reach allows.
            float arc = Mathf.Atan2(high, dw);
            float span = Mathf.Min(arc + StreakAngle * Mathf.Deg2Rad,
                                   Mathf.Atan2(high, dw - rib)) - arc;
            if (span < 0.002f) return q;

            // Width grows in proportion to the ground distance n, so each dash keeps a steady
            // screen width.
            float half = r0 * StreakWide / dw;
            for (int d = 0; d < Dashes && q < _cap; d++)
            {
                float rf = p.seed * 61.7f + which * 17.3f + d * 5.71f;
                float a0 = Mathf.Clamp01(DashAt[d] + 0.035f * Mathf.Sin(now * 1.1f + rf));
                float a1 = Mathf.Clamp01(a0 + DashLong[d]
                                         * (0.72f + 0.28f * Mathf.Sin(now * 1.9f + rf * 1.7f)));
                if (a1 - a0 < 0.01f) continue;
                float amid = (a0 + a1) * 0.5f;
                // fainter the further back it lies, and breathing
                float a = fade * Mathf.Pow(1f - 0.8f * amid, 1.4f)
                        * (0.4f + 0.3f * (1f + Mathf.Sin(now * (2.3f + 0.4f * d) + rf * 2.3f)));
                if (a < 0.01f) continue;
                // Each angle is turned back into a ground distance as height over tan, so dashes
                // sit evenly on screen, not evenly in metres.
                float n0 = high / Mathf.Tan(arc + a0 * span);
                float n1 = high / Mathf.Tan(arc + a1 * span);
                var p0 = new Vector3(_eye.x + fwd.x * n0, y, _eye.z + fwd.z * n0);
                var p1 = new Vector3(_eye.x + fwd.x * n1, y, _eye.z + fwd.z * n1);
                var w0 = side * (half * n0);
                var w1 = side * (half * n1);
                int o = q * 4;
                _pos[o]     = Fed(p0 - w0);
                _pos[o + 1] = Fed(p0 + w0);
                _pos[o + 2] = Fed(p1 + w1);
                _pos[o + 3] = Fed(p1 - w1);
                Color dash = c * a;
                dash.a = 1f;
                _col[o] = _col[o + 1] = _col[o + 2] = _col[o + 3] = dash;
                Grow(_pos[o]);
                Grow(_pos[o + 1]);
                Grow(_pos[o + 2]);
                Grow(_pos[o + 3]);
                q++;
            }
            return q;
        }

        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------
        private static float Frac(float x) { return x - Mathf.Floor(x); }

        private static float Smooth(float a, float b, float x)
        {
            // With a zero-width or reversed range this becomes a hard step at b, so there is no
            // division by zero.
            if (b - a < 1e-6f) return x >= b ? 1f : 0f;
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
    }
}
