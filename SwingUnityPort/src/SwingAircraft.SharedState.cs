/*
 * Holds the state shared by every SwingAircraft: the registry of live aircraft, global tuning
 * factors, preallocated scratch buffers and per-frame markers, plus small helper types. LampTape
 * is one persistent component. During a replay that is not file playback, it poses each registered
 * aircraft's lamps at the replay time every frame. When that replay stops, it calls LampsBack on
 * each aircraft once. FuelStream is a timed burning effect that switches itself off when its time
 * runs out.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingAircraft : MonoBehaviour
    {
        public enum LaserPart { None, WingL, WingR, Fin, Fuselage, StabL, StabR }

        /// <summary>
        /// Registry walked by LampTape; entries are null-checked before use, so a destroyed
        /// aircraft still in the list is skipped rather than dereferenced.
        /// </summary>
        public static readonly List<SwingAircraft> All = new List<SwingAircraft>();
        /// <summary>
        /// Static tuning factors shared by every aircraft instance, so changing one affects all of
        /// them at once.
        /// </summary>
        public static float SfTurn = 1f, SfCruise = 170f, SfBoost = 2.6f, SfAccel = 1f, SfStrafe = 30f, SfGrip = 1f,
            SfStop = 1f, SfLevel = 1f, SfSlam = 42f, SfAim = 1f, SfCamDist = 1f, SfFov = 1f, SfBank = 38f;

        static readonly int Env = -1073741925;
        static float _oceanAt = -99f;

        /// <summary>
        /// Fixed-size arrays here are allocated once and reused, so their length (16 hits here)
        /// caps how many results one pass can store.
        /// </summary>
        static readonly RaycastHit[] _fieldHits = new RaycastHit[16];
        static readonly Vector3[] BesideDirs = { Vector3.right, Vector3.left, Vector3.up };
        static readonly List<Renderer> _hidden = new List<Renderer>();

        static int _pilotFrame = -1;
        static Quaternion _camRot = Quaternion.identity;
        static readonly SwingAsk[] _asks = new SwingAsk[16];
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Color Green = new Color(0.4f, 1f, 0.5f, 0.92f);
        static readonly string[] Rungs = MakeRungs();
        static int _lookFrame = -1;
        /// <summary>
        /// _lookAt and _lookR are parallel arrays of the same length (16); keep them in step when
        /// resizing either.
        /// </summary>
        static Vector3[] _lookAt = new Vector3[16];
        static float[] _lookR = new float[16];
        static readonly List<Vector3> _stabPts = new List<Vector3>(512);
        static readonly List<Vector3> _stabV = new List<Vector3>(512);
        static readonly List<Transform> _jobMarks = new List<Transform>(2);
        static int _pilotMadeFrame = -100;
        static readonly Vector3 HeadMark = new Vector3(0f, -0.03f, 0.02f);
        static readonly Vector3 StickMark = new Vector3(0.02f, 0.17f, 0.36f);
        static readonly Vector3 ThrottleMark = new Vector3(-0.25f, 0.12f, 0.2f);
        static readonly Vector3 PedalL = new Vector3(-0.12f, -0.34f, 0.62f);
        static readonly Vector3 PedalR = new Vector3(0.12f, -0.34f, 0.62f);
        static readonly List<Laid> _laid = new List<Laid>(4);
        static int _laidFrame = -1;
        static int _pilotCamFrame = -1;
        static int _seatsFrame = -1;
        static readonly List<SwingAircraft> _seated = new List<SwingAircraft>(16);
        static readonly List<Vector3> _seatAt = new List<Vector3>(16);
        /// <summary>
        /// Marks3 and Marks3R are parallel three-entry arrays, so an edit to one needs a matching
        /// entry in the other.
        /// </summary>
        static readonly int[] Marks3 = { 2, 1, 0 };
        static readonly float[] Marks3R = { 0.13f, 0.2f, 0.18f };
        static readonly List<SwingBoats.MapBoat> _boatsNow = new List<SwingBoats.MapBoat>(96);
        static readonly List<Missile> _missiles = new List<Missile>();
        static readonly Collider[] _blastCols = new Collider[96];
        /// <summary>
        /// Hash sets hold each rigidbody at most once, so repeated colliders on the same body do
        /// not add it twice.
        /// </summary>
        static readonly HashSet<Rigidbody> _blastPushed = new HashSet<Rigidbody>();
        static readonly HashSet<Rigidbody> _blastShot = new HashSet<Rigidbody>();
        static readonly Rigidbody[] _blastBodies = new Rigidbody[96];
        static float _sfTapQ = -9f;
        static float _sfTapE = -9f;

        /// <summary>
        /// Execution order 32001 makes this LateUpdate run after scripts with a lower execution
        /// order, so lamp poses set here follow theirs in the frame.
        /// </summary>
        [DefaultExecutionOrder(32001)]
        sealed class LampTape : MonoBehaviour
        {
            static LampTape _one;
            static bool _posed;

            /// <summary>
            /// Creates the lamp object on first call and does nothing afterwards or on WebGL;
            /// DontDestroyOnLoad keeps it across scene loads so it is built only once.
            /// </summary>
            public static void Ensure()
            {
                if (_one != null || Application.platform == RuntimePlatform.WebGLPlayer) return;
                var go = new GameObject("~SwingAircraftLamps");
                DontDestroyOnLoad(go);
                _one = go.AddComponent<LampTape>();
            }

            void Awake()
            {
                useGUILayout = false;
            }

            void LateUpdate()
            {
                // Only live replays are posed here; _posed records that lamps were moved so they
                // can be restored exactly once afterwards.
                if (SwingReplay.Replaying && !SwingReplay.PlayingFile)
                {
                    _posed = true;
                    float t = SwingReplay.PoseTime;
                    for (int i = 0; i < All.Count; i++)
                    {
                        if (All[i] != null) All[i].LampsAt(t);
                    }
                    return;
                }
                // Runs on the first frame after such a replay ends, calling LampsBack on each
                // aircraft and clearing the flag so the restore does not repeat.
                if (_posed)
                {
                    _posed = false;
                    for (int i = 0; i < All.Count; i++)
                    {
                        if (All[i] != null) All[i].LampsBack();
                    }
                }
            }
        }

        /// <summary>
        /// Burns for seconds after being added, then disables itself instead of being destroyed; a
        /// seconds of zero or less disables it on the first frame with positive deltaTime.
        /// </summary>
        public sealed class FuelStream : MonoBehaviour
        {
            public float seconds = 5f;
            float _t;

            void Update()
            {
                _t += Time.deltaTime;
                if (_t > seconds)
                {
                    enabled = false;
                    return;
                }
                // left falls linearly from 1 to 0 and scales both spawn chance and flame size;
                // with seconds = 5 at _t = 2.5, left = 0.5, so a flame spawns with chance 0.45 per
                // frame and a wisp with 0.125.
                float left = 1f - _t / seconds;
                Vector3 at = transform.position;
                if (Random.value < 0.9f * left)
                {
                    SwingFire.Lick(at + Random.insideUnitSphere * 0.25f, Vector3.up * 0.6f + Random.insideUnitSphere * 0.8f,
                        Random.Range(0.25f, 0.6f) * (0.5f + left));
                }
                if (Random.value < 0.25f * left)
                {
                    SwingFire.Wisp(at, Vector3.up * 1.5f + Random.insideUnitSphere * 0.5f, Random.Range(1.2f, 2.4f),
                        Random.Range(2f, 3.5f), Random.Range(0.05f, 0.12f));
                }
            }
        }

        /// <summary>
        /// Per-seat pilot data; pose has a fixed 15 entries, while limbs and drawn are presized
        /// lists that grow if more are added.
        /// </summary>
        sealed class PilotSeat
        {
            public Transform frame;
            public SwingBystanders.Civ civ;
            public SwingSeatBody slump;
            public Vector3 hips;
            public Vector3 shL;
            public Vector3 shR;
            public float upper;
            public float fore;
            public float hurt;
            public float retryAt;
            public bool dead;
            public bool wounded;
            public readonly List<Limb> limbs = new List<Limb>(32);
            public readonly List<Renderer> drawn = new List<Renderer>(64);
            public readonly Vector3[] pose = new Vector3[15];
        }

        internal sealed class Laid
        {
            public SwingSeatBody body;
            public List<Limb> limbs;
            public float at;
        }

        sealed class Missile
        {
            public Transform t;
            public Vector3 pos;
            public Vector3 vel;
            public float age;
            public Lock target;
            public Light glow;
        }

        internal struct Limb
        {
            public Transform t;
            public Renderer r;
            public Bounds mb;
            public SwingCharacterRegion region;
            public int axis;
        }

        struct Lock
        {
            public int kind;
            public Transform t;
            public int idx;
            public Vector3 pos;
        }

        /// <summary>
        /// Links to the aircraft, laid body and limb index are internal, so code outside the
        /// assembly sees only the hit point and distance.
        /// </summary>
        public struct PilotHit
        {
            internal SwingAircraft jet;
            internal Laid laid;
            internal int limb;
            public Vector3 at;
            public float dist;
            internal bool his;
        }
    }
}
