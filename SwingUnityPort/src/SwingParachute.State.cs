using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // SwingParachute's tuning constants, its per-flight state, and the static face the rest of the
    // game uses to hand the player to the chute.
    public sealed partial class SwingParachute : MonoBehaviour
    {
        // Tuning constants. None of their values can be read off the code; each is chosen to fit
        // how its uses read (units noted where the uses show them).
        private const int BitCount = 24;
        private const float BodyYawK = 16f;   // also a polar-table speed: must sit between 12 and SixArea0
        private const float BoneHit = 60f;
        private const float Chord = 3.6f;
        private const float ClothMargin = 0.15f;
        private const int ClothNS = 25;   // _gridN and _tapeGrid hold 25 × 9 nodes; lines attach up to row 24
        private const float CollapseInto = 6f;
        private const int Env = ~(1 << 2);
        private const float FabCpRam = 0.9f;
        private const float FabFs = 0.05f;
        private const float FabKg = 3f;
        private const float FpChin = 0.6f;
        private const float FpTilt = 0.35f;
        private const int GridN = 11;   // Fallen7.gh holds 11 × 11 heights
        private const float LiftMost = 8f;
        private const float LineLen = 7.5f;
        private const float O3KFull = 0.6f;
        private const int RibN = 10;
        private const float RidgeMinH = 20f;
        private const float SixArea0 = 20f;
        private const float SixAvoidT = 3f;
        private const float SixBelly = 0.45f;
        private const float SixE = 0.6f;
        private const float SixGMax = 2.5f;   // with Swing4Damp, Overshoot(0) = 1 - SixGMax + Swing4Damp = 0
        private const float SixHead = 0.25f;
        private const float SixMouth = 0.25f;
        private const float SixPcCdA = 0.6f;
        private const float SixRho0 = 1.225f;
        private const int SixRows = 16;   // RowEase eases over 16 rows
        private const float SixScaleH = 8500f;
        private const float SixSwingW = 1.5f;
        private const float SixTrackCdA = 0.3f;
        private const float SixTrackClA = 0.35f;
        private const float SwCDive = 0.35f;
        private const float SwCFlare = 2.2f;
        private const float SwCSoft = 1.2f;
        private const float SwGMax = 2.5f;
        private const float Swing4Damp = 1.5f;
        private const float TeaseCough = 0.6f;
        private const float TeaseTime = 2.5f;
        private const float ThermalCell = 40f;
        private const float ThermalCore = 3f;
        private const float U = 6.76f;

        // Per-flight state of the one live parachute.
        private float _V;
        private bool _aPrev;
        private Vector3 _acc;
        private bool _airPack;
        private float _bL4;
        private float _bR4;
        private bool _bail;
        private float _bank;
        private float _bankPrev;
        private float _bankR;
        private float _bankV;
        private float _bitAcc;
        private float[] _bitAge;
        private float[] _bitLife;
        private Transform _bitRoot;
        private Vector3[] _bitSpin;
        private float[] _bitUp;
        private Vector3[] _bitV;
        private Transform[] _bits;
        private Vector3 _bow4;
        private float _brakes;
        private LineRenderer _bridle;
        private float _byaw;
        private float _byawPrev;
        private float _byawV;
        private Vector3[] _c3Base;
        private bool _c3Deformed;
        private Transform _c3For;
        private Mesh _c3Mesh;
        private Vector3[] _c3V;
        private float _cPitch;
        private float _cPitchPrev;
        private float _cPitchR;
        private float _cPitchV;
        private float _cRoll;
        private float _cRollPrev;
        private float _cRollR;
        private float _cYawR;
        private bool _camHas;
        private Vector3 _camPos;
        private SwingCameraRig _camRig;
        private float _camYaw;
        private Transform _canopy;
        private static Mesh _canopyMesh;
        private Transform _chute;
        private Cloth _cloth;
        private static Vector3[] _clothRest;
        private static Material _cord;
        private bool _coughOn;
        private Crash _cr;
        private float _crColl;
        private float _crDrag;
        private float _crFold;
        private float _crT;
        private bool _cutArmed;
        private float _cutHeld;
        private Material _dust;
        private float _fore;
        private Vector3 _fpHim;
        private Vector3 _fpHimWas;
        private float _fpK;
        private Vector3 _fpOff;
        private bool _fpWas;
        private float _fpYawWas;
        private bool _heldWas;
        private Vector3 _himPrev;
        private float _idle;
        private SwingInput _input;
        private float _lensDip;
        private float _lensRoll;
        private bool _lsPrev;
        private SwingPlayerMotor _motor;
        private static Material _nylon;
        private float _o3Pc;
        private float _o3S;
        private bool _o3Snatch;
        private float _o3T;
        private float _o3Y;
        private float _omega;
        private float _open;
        private float _orbit;
        private float _orbitPitch;
        private bool _ownArmed;
        private Transform _pack;
        private Material _paper;
        private Transform _pc;
        private Material _pcMat;
        private float _pitchK;
        private float _pitchPrev;
        private float _pitchR;
        private float _pitchV;
        private Vector3 _pos;
        private Rigidbody _prb;
        private bool _precise;
        private float _preciseK;
        private float _pull;
        private SwingProceduralRig _rig;
        private LineRenderer _ring;
        private float _risers;
        private Vector3 _s3A;
        private Vector3 _s3AN;
        private Vector3 _s3C;
        private Vector3 _s3H;
        private Vector3 _s3H0;
        private Vector3 _s3HV;
        private float _s3L;
        private Vector3 _s3Lie;
        private Vector3 _s3Prev;
        private Vector3 _s3S;
        private float _s3Slack;
        private Vector3 _s3Top;
        private float _shake;
        private bool _six;
        private static Mesh _sixMesh;
        private float _swCueAt;
        private bool _swFace;
        private float _swFaceH;
        private Vector3 _swFaceN;
        private Vector3 _swFaceP;
        private float _swFill;
        private bool _swInLift;
        private float _swLift;
        private float _swPend;
        private float _swPendV;
        private float _swPhi;
        private float _swPhiV;
        private float _swRec;
        private float _swRidge;
        private float _swSlow;
        private float _swSpiralT;
        private float _swStall;
        private float _swStallK;
        private Vector3 _swThCore;
        private float _swThermal;
        private float _swU;
        private float _swW;
        private bool _swWhooshed;
        private float _swWindK;
        private Vector3 _swWindV;
        private float _swoop;
        private bool _swooping;
        private float _t;
        private float _teaseW;
        private float _teaseYaw;
        private float _toggle;
        private float _turnFall;
        private static Vector2[] _vGrid;
        private static float[] _vOff;
        private Vector3 _vel;
        private float _vy;
        private Vector3 _wreck3N;
        private Vector3 _wreck3P;
        private float _wreckCap;
        private SwingPlayerCombatState _wreckDown;
        private string _wreckKill;
        private float _wreckT;
        private float _wreckVy;
        private float _wreckY;
        private SwingPlayerCombatState _wrecked;
        private bool _wrecking3;
        private float _x6A;
        private Vector3 _x6Adv;
        private float _x6Avoid;
        private float _x6B;
        private float _x6BV;
        private Vector3[] _x6Base;
        private float _x6BldRo;
        private float _x6BldRoT;
        private float _x6BldSh;
        private float _x6BldShT;
        private float _x6BldT;
        private float _x6BldUp;
        private float _x6BldUpT;
        private LineRenderer _x6Bridle;
        private float _x6Brk;
        private float _x6BrkP;
        private Vector3 _x6C;
        private Vector3 _x6CPrev;
        private Vector3 _x6CR;
        private float _x6Coll;
        private float _x6CollR;
        private float _x6CollT;
        private bool _x6Collapsed;
        private float _x6Cp;
        private float _x6CpPrev;
        private float _x6CpR;
        private float _x6CpV;
        private bool _x6Deformed;
        private float _x6Drag;
        private float _x6F;
        private Fab _x6Fab;
        private float _x6Fold;
        private float _x6FoldR;
        private float _x6FoldT;
        private Transform _x6For;
        private bool _x6Fresh;
        private bool _x6FromFp;
        private float _x6GPrev;
        private float _x6Kick;
        private float _x6KickV;
        private Vector4 _x6Last;
        private float _x6LastF;
        private float _x6Ls;
        private Mesh _x6Mesh;
        private float _x6P;
        private float _x6PV;
        private float _x6Pc;
        private Material _x6PcMat;
        private Transform _x6PcT;
        private float _x6PeakG;
        private float _x6Phi;
        private float _x6PhiPrev;
        private float _x6PhiR;
        private float _x6PhiV;
        private float _x6Pose;
        private float _x6R;
        private float _x6Roll;
        private float _x6RollPrev;
        private float _x6RollR;
        private float _x6Shake;
        private bool _x6Snatch;
        private float _x6Spiral;
        private bool _x6Stalled;
        private float _x6T;
        private float _x6Tog;
        private float _x6TogP;
        private float _x6Touch;
        private float _x6Track;
        private float _x6U;
        private Vector3[] _x6V;
        private float _x6W;
        private Vector3 _x6WPrev;
        private float _x6WindK;
        private float _x6Y;
        private float _x6Yaw;
        private Bones7 _x7;
        private float _yaw;
        private float _yawPrev;
        private float _yawR;

        // The one live parachute and the phase of its flight.
        private static SwingParachute _it;
        private static Phase _phase;
        private static SwingOcean _ocean;
        private static int Style3Entries;

        /// <summary>True while the chute owns the player (seat, fall, opening or canopy).</summary>
        public static bool Holding => _it != null && _it._motor != null && _phase != Phase.None;

        /// <summary>The body's velocity while the chute owns it.</summary>
        public static Vector3 Velocity => Holding ? _it._vel : Vector3.zero;

        /// <summary>True once the canopy is coming out or flying.</summary>
        public static bool Deployed => Holding && (_phase == Phase.Opening || _phase == Phase.Canopy);

        /// <summary>True while the first-person lens sits at his eyes.</summary>
        public static bool AtHisEyes { get; private set; }

        // Easy mode (first skydive) steers toward EasyTarget; the brief flight can be offered once.
        public static bool Easy;
        public static Vector3 EasyTarget;
        public static bool TeaseFlight;
        public static bool TeaseUsed;
        public static event Action FlightTeased;

        // The film hold freezes the flight; after it ends, movement eases back in over FilmEaseTime.
        private static bool FilmHeld;
        private const float FilmEaseTime = 0.5f;   // chosen
        private static float FilmEaseK => Mathf.Clamp01((Time.time - _filmEaseAt) / FilmEaseTime);

        // The pack is still on his back: he has not opened yet.
        private bool Packed => _phase == Phase.Seat || _phase == Phase.Fall;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<SwingParachute>() != null) return;
            var go = new GameObject("~SwingParachute");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingParachute>();
        }

        private void Awake()
        {
            _it = this;
            useGUILayout = false;
        }

        private void OnDestroy()
        {
            if (_it != this) return;
            _it = null;
            _phase = Phase.None;
            FilmHeld = false;
        }

        /// <summary>Ground height under p (terrain, roofs or sea).</summary>
        public static float GroundAt(Vector3 p) { return Ground(p); }

        /// <summary>Freezes (true) or releases (false) the flight for a film shot.</summary>
        public static void FilmHold(bool on)
        {
            if (FilmHeld && !on) { _filmEaseAt = Time.time; }
            FilmHeld = on;
        }

        /// <summary>Drops whatever chute he has and gives the body back to the motor.</summary>
        public static void LetGo()
        {
            FilmHeld = false;
            if (_it == null || _phase == Phase.None) return;
            _it.Release();
            _it.EndFlight(_it._vel);
        }

        /// <summary>He steps off an edge with the pack on. False when the chute can't take him.</summary>
        public static bool BaseJump(Vector3 at, Vector3 vel)
        {
            Vector3 flat = new Vector3(vel.x, 0f, vel.z);
            float yaw = flat.sqrMagnitude > 0.01f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : float.NaN;
            return Begin(at, vel, yaw);
        }

        /// <summary>Ejection from an aircraft: the seat fires him up out of the frame.</summary>
        public static bool Eject(Vector3 at, Vector3 vel, Quaternion rot)
        {
            Vector3 fwd = rot * Vector3.forward; fwd.y = 0f;
            float yaw = fwd.sqrMagnitude > 0.0001f ? Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg : float.NaN;
            // The seat charge adds 22 m/s along the aircraft's up.
            return Begin(at, vel + rot * Vector3.up * 22f, yaw);
        }

        // Takes the player into the seat phase of a jump. yaw NaN keeps his current facing.
        static bool Begin(Vector3 at, Vector3 vel, float yaw)
        {
            if (_it == null || _phase != Phase.None || SwingPlayerDamage.Dead) return false;
            var motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (motor == null || !motor.isActiveAndEnabled) return false;
            var rb = motor.GetComponent<Rigidbody>();
            if (rb == null) return false;
            var p = _it;
            p._motor = motor; p._prb = rb;
            p._input = motor.input != null ? motor.input : motor.GetComponent<SwingInput>();
            if (p._camRig == null) p._camRig = FindFirstObjectByType<SwingCameraRig>();
            p._pos = at; p._vel = vel; p._acc = Vector3.zero;
            if (float.IsNaN(yaw)) { Vector3 f = motor.transform.forward; yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg; }
            p._yaw = p._yawPrev = p._yawR = p._camYaw = yaw;
            p._bank = p._bankPrev = p._bankR = 0f; p._pitchK = p._pitchPrev = p._pitchR = 0f;
            p._t = 0f; p._turnFall = 0f; p._teaseT = -1f; p._coughOn = false;
            p._aPrev = true; p._lsPrev = true; p._ownArmed = false; p._bail = false;
            p._six = Style >= 6;
            _phase = Phase.Seat;
            rb.position = at; motor.transform.position = at;
            if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; }
            p.WearPack();
            return true;
        }

        // Ends the flight: the motor gets the body back at the chute's position and speed.
        void EndFlight(Vector3 vel)
        {
            _phase = Phase.None;
            _teaseT = -1f; _coughOn = false;
            if (_prb != null)
            {
                _prb.position = _pos;
                if (!_prb.isKinematic) { _prb.linearVelocity = vel; }
            }
            if (_motor != null) { _motor.transform.position = _pos; }
            DropPack();
        }

        /// <summary>Cuts the chute away; he falls on under the motor. byHand marks a player's cut.</summary>
        void CutAway(bool byHand)
        {
            if (_phase == Phase.None) return;
            if (byHand) { Debug.Log("[SWING] parachute · cut away at " + (_pos.y - Ground(_pos)).ToString("0") + " m up"); }
            Release();
            EndFlight(_vel);
        }

        /// <summary>Touchdown at a point on ground or water: the chute is laid down and the walk resumes.</summary>
        void LandAt(Vector3 at, bool water)
        {
            _pos = at;
            bool canopy = _phase == Phase.Opening || _phase == Phase.Canopy;
            float speed = _vel.magnitude, sink = Mathf.Max(0f, -_vel.y);
            Settle(at, water);
            // Only the horizontal run-out is kept; the sink is absorbed by the landing.
            EndFlight(new Vector3(_vel.x, 0f, _vel.z) * 0.5f);
            Debug.Log("[SWING] parachute · landed" + (water ? " in the water" : "") + " at " + speed.ToString("0.0") + " m/s");
            // A hard touchdown on land hurts like any fall of that sink speed; water takes it.
            if (!water) { SwingPlayerDamage.Slammed(sink, "the ground " + (canopy ? "under the chute" : "with the chute still packed"), true); }
            Landed?.Invoke(at, speed, canopy);
        }

        // Style 5: a canopy let go (cut away or landed) keeps its cloth, which goes on being
        // stepped with no rider under it until it lies still.
        bool KeepCloth5()
        {
            if (_style != 5 || _cloth == null || _chute == null || _canopy == null || _cloth.c != _canopy) return false;
            var cl = _cloth;
            cl.rider = false; cl.age = 0f; cl.still = 0f; cl.asleep = false;
            cl.owner = _chute;
            cl.lines = new List<LineRenderer>(_lines);
            // The free ends of the lines start at the harness they were tied to.
            for (int i = 0; i < cl.le.Length; i++) { cl.le[i] = cl.leq[i] = _s3H; }
            _looseCloth.Add(cl);
            _cloth = null; _chute = null; _canopy = null;
            _lines.Clear();
            return true;
        }

        // Steps every kept style 5 cloth: the panels empty, the cloth falls and settles, and it is
        // removed 40 s after it was let go.
        void StepLoose5(float dt)
        {
            for (int i = _looseCloth.Count - 1; i >= 0; i--)
            {
                var cl = _looseCloth[i];
                if (cl.owner == null || cl.c == null)
                {
                    if (cl.mesh != null) Destroy(cl.mesh);
                    _looseCloth.RemoveAt(i);
                    continue;
                }
                cl.age += dt;
                if (!cl.asleep && dt > 0f)
                {
                    for (int k = 0; k < cl.press.Length; k++) cl.press[k] = Mathf.MoveTowards(cl.press[k], 0f, dt * 6f);
                    Vector3 c = cl.c.position;
                    StepCloth(cl, dt, Wind(), false, c, c, c, c);
                    DrawCloth(cl);
                    // The cloth sleeps once its mean node speed stays under 0.3 m/s for 1.5 s.
                    float moved = 0f;
                    for (int k = 0; k < cl.p.Length; k++) moved += (cl.p[k] - cl.q[k]).magnitude;
                    float speed = moved / (cl.p.Length * Mathf.Clamp(dt, 0.001f, 1f / 30f));
                    cl.still = speed < 0.3f ? cl.still + dt : 0f;
                    if (cl.still > 1.5f) cl.asleep = true;
                }
                if (cl.age >= 40f)
                {
                    Destroy(cl.owner.gameObject);
                    if (cl.mesh != null) Destroy(cl.mesh);
                    _looseCloth.RemoveAt(i);
                }
            }
        }

        // The lines of a cloth with no rider: each free end hangs from its node, falls under
        // gravity within the line's length, rests on the ground, and the line is drawn to it.
        void LooseLines(Cloth cl, float dt)
        {
            dt = Mathf.Clamp(dt, 0.001f, 1f / 30f);
            int nl = cl.la.Length;
            float floor = Ground(cl.c != null ? cl.c.position : cl.p[0]) + 0.05f;
            for (int i = 0; i < nl + 2; i++)
            {
                Vector3 anchor = i < nl ? cl.p[cl.la[i]] : cl.p[cl.ba[i - nl]];
                float len = i < nl ? cl.ll[i] : cl.bl[i - nl];
                Vector3 x = cl.le[i];
                Vector3 next = x + (x - cl.leq[i]) * 0.98f + Vector3.down * (9.81f * dt * dt);
                cl.leq[i] = x;
                Vector3 d = next - anchor;
                float m = d.magnitude;
                if (m > len && m > 1e-5f) { next = anchor + d / m * len; }
                if (next.y < floor) { next.y = floor; }
                cl.le[i] = next;
            }
            if (cl.lines == null) return;
            // Same order as the lines were laid in flight: per side a riser (now slack and
            // hidden), that side's suspension lines, then its brake line.
            int k = 0;
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                if (k < cl.lines.Count && cl.lines[k] != null) { cl.lines[k].enabled = false; }
                k++;
                for (int i = 0; i < nl; i++)
                {
                    if (cl.side[i] != sgn) continue;
                    LooseLine(cl, k++, cl.p[cl.la[i]], cl.le[i]);
                }
                int b = sgn < 0 ? 0 : 1;
                LooseLine(cl, k++, cl.p[cl.ba[b]], cl.le[nl + b]);
            }
        }

        static void LooseLine(Cloth cl, int k, Vector3 a, Vector3 b)
        {
            if (k >= cl.lines.Count || cl.lines[k] == null) return;
            var L = cl.lines[k];
            L.enabled = true;
            if (L.positionCount != 2) L.positionCount = 2;
            L.SetPosition(0, a);
            L.SetPosition(1, b);
        }

        // The city boxes within pad of at, as x/z extents (min x, max x, min z, max z) and a
        // height span (base, top), in metres. The list is rebuilt only after at has moved a
        // quarter of pad from where it was last built.
        static void NearBoxes(Vector3 at, float pad, ref Vector3 builtAt, List<Vector4> xz, List<Vector2> y)
        {
            if ((at - builtAt).sqrMagnitude < pad * pad * 0.0625f) return;
            builtAt = at;
            xz.Clear(); y.Clear();
            // City boxes are kept in scaled units; U turns them into metres.
            SwingCityBoxes.NearBoxes(at.x * U, at.z * U, pad * U, _boxIds);
            var boxes = SwingCityBoxes.Boxes;
            foreach (int id in _boxIds)
            {
                var b = boxes[id];
                xz.Add(new Vector4(b.MinX / U, b.MaxX / U, (b.z - b.d * 0.5f) / U, (b.z + b.d * 0.5f) / U));
                y.Add(new Vector2(b.baseY / U, b.top / U));
            }
        }
        private static readonly List<int> _boxIds = new List<int>();

        // Pushes q out of the first hits colliders of _near7, margin clear of each surface.
        // Points inside one of the skip regions (x/z extents with a height span) are left where
        // they are. True when q was moved.
        static bool PushOut7(ref Vector3 q, List<Vector4> skipXZ, List<Vector2> skipY, int hits, float margin)
        {
            for (int b = 0; b < skipXZ.Count; b++)
            {
                var r = skipXZ[b]; var h = skipY[b];
                if (q.x > r.x && q.x < r.y && q.z > r.z && q.z < r.w && q.y > h.x && q.y < h.y) return false;
            }
            bool moved = false;
            for (int c = 0; c < hits && c < _near7.Length; c++)
            {
                var col = _near7[c];
                if (col == null) continue;
                if (col is BoxCollider box)
                {
                    Transform bt = box.transform;
                    Vector3 local = bt.InverseTransformPoint(q) - box.center;
                    Vector3 half = box.size * 0.5f;
                    Vector3 inside = new Vector3(half.x - Mathf.Abs(local.x), half.y - Mathf.Abs(local.y), half.z - Mathf.Abs(local.z));
                    if (inside.x <= 0f || inside.y <= 0f || inside.z <= 0f) continue;
                    // Out through the nearest face, margin clear of it in world units.
                    Vector3 lossy = bt.lossyScale;
                    if (inside.x <= inside.y && inside.x <= inside.z) local.x = Mathf.Sign(local.x) * (half.x + margin / Mathf.Max(0.001f, Mathf.Abs(lossy.x)));
                    else if (inside.y <= inside.z) local.y = Mathf.Sign(local.y) * (half.y + margin / Mathf.Max(0.001f, Mathf.Abs(lossy.y)));
                    else local.z = Mathf.Sign(local.z) * (half.z + margin / Mathf.Max(0.001f, Mathf.Abs(lossy.z)));
                    q = bt.TransformPoint(local + box.center);
                    moved = true;
                    continue;
                }
                if (!(col is SphereCollider) && !(col is CapsuleCollider) && !(col is MeshCollider mc && mc.convex)) continue;
                Vector3 cp = col.ClosestPoint(q);
                Vector3 off = q - cp;
                float dist = off.magnitude;
                if (dist >= margin) continue;
                q = cp + (dist > 1e-5f ? off / dist : (q - col.bounds.center).normalized) * margin;
                moved = true;
            }
            return moved;
        }

        // Style 7 rib bones: every rib wall is a rigid frame (WallFrames7), each node rides the
        // two walls of its cell by its rest offsets, and the cloth is pulled toward that pose.

        // The bones of a canopy, built from its rest shape the first time they are asked for.
        Bones7 Bones7For(Fab f)
        {
            if (_x7 != null && _x7.fab == f) return _x7;
            int n = f.n;
            var k7 = new Bones7
            {
                fab = f,
                rb = new int[n], rt = new float[n],
                d0x = new float[n], d0y = new float[n], d0z = new float[n],
                d1x = new float[n], d1y = new float[n], d1z = new float[n],
                tx = new float[n], ty = new float[n], tz = new float[n],
                ux = new float[n], uy = new float[n], uz = new float[n],
                ka = new float[n], gap = new float[n],
            };
            for (int i = 0; i < n; i++)
            {
                int s = (i % f.nSkin) / f.nc;
                int b = Mathf.Min(s / f.segs, 8);
                k7.rb[i] = b;
                k7.rt[i] = (s - b * f.segs) / (float)f.segs;
                // Cloth in the middle of a cell follows its ribs more loosely than cloth on them.
                k7.ka[i] = 1f - 0.6f * Mathf.Sin(k7.rt[i] * Mathf.PI);
            }
            // With zero offsets the wall origins come out as the mean of their nodes; the offsets
            // are then measured from those frames, so the rest pose reproduces itself.
            for (int r = 0; r < RibN; r++) { k7.pc[r] = Vector3.forward; k7.pu[r] = Vector3.up; }
            WallFrames7(f, k7, true);
            for (int i = 0; i < n; i++)
            {
                int b = k7.rb[i];
                Vector3 p = new Vector3(f.sx[i], f.sy[i], f.sz[i]);
                Vector3 d0 = Quaternion.Inverse(k7.rot[b]) * (p - k7.po[b]);
                Vector3 d1 = Quaternion.Inverse(k7.rot[b + 1]) * (p - k7.po[b + 1]);
                k7.d0x[i] = d0.x; k7.d0y[i] = d0.y; k7.d0z[i] = d0.z;
                k7.d1x[i] = d1.x; k7.d1y[i] = d1.y; k7.d1z[i] = d1.z;
            }
            for (int j = 0; j < 9; j++) { k7.jRest[j] = JointAngle7(k7, j); }
            Targets7(f, k7, 0f, 0f);
            // The rest gap between the upper and lower skin, measured along the wall up.
            for (int i = 0; i < f.nSkin; i++)
            {
                int o = i + f.nSkin;
                k7.gap[i] = Mathf.Max(0f, (f.sx[i] - f.sx[o]) * k7.ux[i] + (f.sy[i] - f.sy[o]) * k7.uy[i] + (f.sz[i] - f.sz[o]) * k7.uz[i]);
            }
            _x7 = k7;
            _x7Free = new bool[n];
            return k7;
        }
        private bool[] _x7Free;

        // The bones' pose for this step: wall frames from the nodes, joints held near their rest
        // angles, and targets that pull the trailing edge down under the brakes.
        void Bones7Step(Fab f, float dt, Quaternion attitude, float scale, Vector3 riserL, Vector3 riserR, float brakeL, float brakeR)
        {
            var k7 = Bones7For(f);
            WallFrames7(f, k7, false);
            Limits7(f, k7, Mathf.Clamp01(Mathf.Clamp(SevenStiff, 5f, 300f) / BoneHit * SixMouth), null);
            Targets7(f, k7, brakeL, brakeR);
        }

        // Each node's target: its rest offsets carried by the two walls of its cell, blended by
        // where it sits between them; the up of each node is blended the same way. Brakes pull
        // the trailing edge of their half of the span down, most at the tail.
        static void Targets7(Fab f, Bones7 k7, float brakeL, float brakeR)
        {
            for (int i = 0; i < f.n; i++)
            {
                int b = k7.rb[i];
                float t = k7.rt[i];
                Vector3 a = k7.po[b] + k7.rot[b] * new Vector3(k7.d0x[i], k7.d0y[i], k7.d0z[i]);
                Vector3 c = k7.po[b + 1] + k7.rot[b + 1] * new Vector3(k7.d1x[i], k7.d1y[i], k7.d1z[i]);
                Vector3 p = Vector3.Lerp(a, c, t);
                Vector3 up = Vector3.Lerp(k7.pu[b], k7.pu[b + 1], t).normalized;
                int s = (i % f.nSkin) / f.nc, j = i % f.nc;
                float brake = s * 2 < f.ns - 1 ? brakeL : brakeR;
                if (brake > 0f && f.nc > 1)
                {
                    float aft = (float)j / (f.nc - 1);
                    p -= up * (brake * aft * aft * SixPcCdA);
                }
                k7.tx[i] = p.x; k7.ty[i] = p.y; k7.tz[i] = p.z;
                k7.ux[i] = up.x; k7.uy[i] = up.y; k7.uz[i] = up.z;
            }
        }

        // Pulls every node toward its bone target by share (scaled per node by how firmly it
        // rides its ribs).
        static void Attach7(Fab f, Bones7 k7, float share)
        {
            if (share <= 0f) return;
            for (int i = 0; i < f.n; i++)
            {
                float u = Mathf.Clamp01(share * k7.ka[i]);
                f.x[i] += (k7.tx[i] - f.x[i]) * u;
                f.y[i] += (k7.ty[i] - f.y[i]) * u;
                f.z[i] += (k7.tz[i] - f.z[i]) * u;
            }
        }

        // In flight: the pull toward the bones at the SevenAttach share.
        void Attach7(Fab f)
        {
            Attach7(f, Bones7For(f), Mathf.Clamp01(SevenAttach));
        }

        // In flight: cell walls keep their gap and the cloth stays within the bones, with no
        // node held by anything.
        void Shape7(Fab f)
        {
            var k7 = Bones7For(f);
            ShapeLoose7(f, k7, _x7Free);
        }

        /// <summary>Raised on touchdown: where, at what speed, and whether under an open canopy.</summary>
        public static event Action<Vector3, float, bool> Landed;

        /// <summary>The chute's root object while one exists (for replays and film).</summary>
        public static Transform ChuteRoot => _it != null ? _it._chute : null;

        /// <summary>The shared canopy mesh and nylon, for canopies drawn for other players.</summary>
        public static Mesh SharedCanopyMesh => CanopyMesh();
        public static Material SharedNylon => Nylon();

        /// <summary>Height of the body above the ground under it while the chute holds him.</summary>
        public static float AboveGround => Holding ? _it._pos.y - Ground(_it._pos) : 0f;

        /// <summary>True while the soft-landing mode (the landing ring) is on.</summary>
        public static bool Soft => Deployed && _it._precise;

        /// <summary>The open canopy's world pose and scale. False when no canopy is out.</summary>
        public static bool CanopyPose(out Vector3 pos, out Quaternion rot, out Vector3 scale)
        {
            if (!Deployed || _it._canopy == null) { pos = Vector3.zero; rot = Quaternion.identity; scale = Vector3.one; return false; }
            Transform c = _it._canopy;
            pos = c.position; rot = c.rotation; scale = c.lossyScale;
            return true;
        }

        /// <summary>He pulls his own chute in a fall: the seat and fall are skipped and the canopy
        /// comes out at once. False when the chute already has him or can't take him.</summary>
        public static bool Pull(Vector3 at, Vector3 vel)
        {
            if (!Begin(at, vel, float.NaN)) return false;
            _phase = Phase.Fall;
            _it.Open();
            return true;
        }

        // The skydive's gear: on, the pack is worn for the jump; off, any chute is let go and the
        // pack comes off.
        private static bool _gear;
        public static void Gear(bool on)
        {
            _gear = on;
            if (_it == null) return;
            if (on) { if (_it.FindMotor()) _it.WearPack(); return; }
            LetGo();
            _it.DropPack();
        }

        /// <summary>Shows the pack on his back while he may pull it in an ordinary high fall.</summary>
        public static void AirPack(bool want)
        {
            if (_it == null || Holding) return;
            if (want)
            {
                if (!_it.FindMotor()) return;
                _it.WearPack();
                _it._airPack = _it._pack != null;
            }
            else if (_it._airPack && !_gear)
            {
                _it.DropPack();
            }
        }

        // Finds the player's motor when there is none yet.
        bool FindMotor()
        {
            if (_motor == null) { _motor = FindFirstObjectByType<SwingPlayerMotor>(); _rig = null; }
            return _motor != null;
        }
    }
}
