/*
 * Holds a sea-creature mode list, a drawer that blends two numeric shark snapshots and draws its
 * body and jaw meshes, and the climbing half of the giant tower ape. The ape keeps its place on a
 * tower face as a frame (_n outward normal, _side along the face, _face0 base point) plus
 * coordinates _u along the face and _y height, and FaceAt turns these into world points. Step runs
 * ride and pour handling, then one mode routine, then rocks and ride follow-up, in that order each
 * frame. StepClimb feeds a four-limb climb solver and the primate's pose, and switches to Haul
 * when the hands reach the lip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Swing;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        public sealed partial class SeaMega
        {
            public enum Mode
            {
                Cruise,
                Show,
                Rise,
                Air,
                Plunge,
                Surface,
                Dive,
                Ridden,
                Dead,
                Glide
            }
        }
        /// <summary>
        /// Draws one shark per Draw call; all scratch arrays and property blocks are reused between
        /// calls, so one instance should serve one shark at a time.
        /// </summary>
        public sealed class TakeSharkDrawer
        {
            private MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
            private MaterialPropertyBlock _jmpb = new MaterialPropertyBlock();
            /// <summary>
            /// Blended copy of the snapshot values, filled by Draw; Draw relies on SharkNums being
            /// no more than its 29 slots.
            /// </summary>
            private float[] _n = new float[29];
            private float[] _gill = new float[5];
            private float[] _pd = new float[2], _pa = new float[2], _ps = new float[2];
            /// <summary>
            /// Posable copy of the shared mesh, cached together with _of, the mesh it was built
            /// from, and rebuilt whenever that mesh changes.
            /// </summary>
            private SwingApexGiant.MegaSkin _skin;
            private Mesh _of;

            /// <summary>
            /// a and b are snapshots of the same layout and k is the blend weight from a (0) to b
            /// (1); slot 0–2 is position, 3–6 a rotation quaternion, 7 scale, 8 a phase angle in
            /// radians.
            /// </summary>
            public void Draw(float[] a, float[] b, float k)
            {
                // A short or null first snapshot draws nothing.
                if (a == null || a.Length < SharkNums) return;
                // Without a usable second snapshot the first is drawn as is.
                if (b == null || b.Length < SharkNums) { b = a; k = 0f; }
                // Nothing is drawn until the shared meshes and materials can be looked up.
                if (!SwingApexMegalodons.Look(out var mesh, out var jaw, out var bodyMat, out var jawMat)) return;
                for (int i = 0; i < SharkNums; i++) _n[i] = Mathf.Lerp(a[i], b[i], k);
                // Rotation is slerped from the raw snapshot quaternions rather than taken from the
                // linearly blended slots, which would not stay unit length.
                Quaternion rot = Quaternion.Slerp(new Quaternion(a[3], a[4], a[5], a[6]), new Quaternion(b[3], b[4], b[5], b[6]), k);
                // The phase is blended the short way round the circle: a=6.2, b=0.1 gives a 10.5°
                // gap, so k=0.5 yields about 6.29 instead of the 3.15 a plain lerp gives.
                _n[8] = a[8] + Mathf.DeltaAngle(a[8] * 57.29578f, b[8] * 57.29578f) * Mathf.Deg2Rad * k;
                // Scale is held at 0.01 or more so a zero or negative value cannot collapse the
                // matrix.
                var body = Matrix4x4.TRS(new Vector3(_n[0], _n[1], _n[2]), rot, Vector3.one * Mathf.Max(0.01f, _n[7]));
                float ph = _n[8], sw = _n[9];
                float bnd = _n[BSway], arc = _n[BN], wav = _n[ApeSearchesPerFrame], stun = _n[15], rx = _n[14], cnt = _n[13], ch = _n[17], yw = _n[16];
                for (int i = 0; i < 5; i++) _gill[i] = _n[18 + i];
                for (int g = 0; g < 2; g++) { _pd[g] = _n[23 + g]; _pa[g] = _n[25 + g]; _ps[g] = _n[27 + g]; }
                _mpb.SetFloat(TkPhase, ph); _mpb.SetFloat(TkSwim, sw);
                // The stun value reaches the skin pose and the jaw instead of the shader, which
                // always gets 0.
                _mpb.SetFloat(TkBend, bnd); _mpb.SetFloat(TkStun, 0f);
                _mpb.SetFloat(TkArch, arc); _mpb.SetFloat(TkWave, wav);
                Mesh m = mesh;
                // Build the skin on first use or when a different mesh comes back, destroying the
                // old copy first.
                if (_skin == null || _of != mesh) { Drop(); _skin = new MegaSkin(mesh); _of = mesh; }
                // If the skin could not be built, the raw mesh is drawn unposed.
                if (_skin.Ok) { _skin.Pose(stun, yw, ch, _gill, _pd, _pa, _ps); m = _skin.mesh; }
                var cam = UnityEngine.Camera.main;
                // Drawn for the main camera only, casting and receiving no shadows.
                Graphics.DrawMesh(m, body, bodyMat, 0, cam, 0, _mpb, ShadowCastingMode.Off, false);
                // The jaw's local transform is multiplied onto the body matrix, so it follows the
                // body's position, rotation and scale.
                var w = body * JawFor(ph, sw, bnd, arc, wav, cnt, rx, stun, yw);
                _jmpb.SetFloat(TkPhase, ph); _jmpb.SetFloat(TkSwim, sw); _jmpb.SetFloat(TkStun, 0f);
                Graphics.DrawMesh(jaw, w, jawMat, 0, cam, 0, _jmpb, ShadowCastingMode.Off, false);
            }
            /// <summary>
            /// Destroys the posed mesh copy owned by the skin and clears the cache so the next Draw
            /// rebuilds it; call it when the drawer is discarded.
            /// </summary>
            public void Drop()
            {
                if (_skin != null && _skin.mesh != null) UnityEngine.Object.Destroy(_skin.mesh);
                _skin = null; _of = null;
            }
        }
        public sealed partial class TowerApe
        {
            private readonly ApeBody _ab;
            private readonly SwingPrimate _p;
            private readonly Transform _root;
            private readonly Shape _shape;
            private int _tier;
            /// <summary>
            /// Outward horizontal normal of the face being climbed.
            /// </summary>
            private Vector3 _n;
            /// <summary>
            /// Unit direction along the face; _u is measured along it.
            /// </summary>
            private Vector3 _side;
            /// <summary>
            /// Point on the face at the current tier's base where _u is zero.
            /// </summary>
            private Vector3 _face0;
            private float _u;
            private float _y;
            /// <summary>
            /// Current climbing speed, eased toward a target each frame.
            /// </summary>
            private float _v;
            private readonly SwingBigClimb _climb;
            private Vector3 _drawN;
            /// <summary>
            /// Limb root points for the climb solver: shoulders in slots 0–1, hips in 2–3.
            /// </summary>
            private Vector3[] _roots = new Vector3[4];
            private int _hand;
            /// <summary>
            /// Start time and timing of the haul over the lip; -9 marks no haul yet.
            /// </summary>
            private float _topAt = -9f, _topIn;
            private Vector3 _topFrom, _topL, _topR;
            public System.Func<Vector3?> him;
            public System.Func<Vector3> himVel;
            public System.Action<string> onThrow;
            public System.Action<float, bool> onHurt;
            public System.Action onTop;
            public System.Func<SwingStoryDamChopper> heliNear;
            public int Swatted;
            /// <summary>
            /// Hurt bookkeeping: accumulated hit strength, the time of the last hit and the time of
            /// the last flinch.
            /// </summary>
            private float _rattle, _rattleAt, _flinchAt = -9f;
            private float _topFor = 1f;
            private int _throwHand;
            private float _hurtStop = -9f;
            /// <summary>
            /// Timers set to -1 are idle; values of 0 or more mean that action is running.
            /// </summary>
            private float _throwT = -1f;
            private float _beatUntil = -9f;
            private Vector3 _tearAt;
            private Vector3 _windAt;
            private Vector3 _relAt;
            private Vector3 _from;
            private Vector3 _feet;
            private Vector3 _vel;
            private float _yaw;
            private TowerRock _held;
            private bool _torn, _thrown;
            private float _roofSince;
            private float _nextBeat;
            private float _swatCool, _grabCool;
            private float _swatT = -1f;
            private int _swatHand;
            private bool _swatHit;
            private SwingStoryDamChopper _swatHeli;
            private SwingContact.Window _swatW;
            private Vector3 _swatAt;
            /// <summary>
            /// Rocks currently owned by the ape.
            /// </summary>
            private readonly List<TowerRock> _rocks = new List<TowerRock>(4);
            private SwingStreetProp _prop;
            private bool _shown = true;
            private bool _arena;
            private int _goal;
            private float _lvlAt;
            private float _hisLvlSince;
            private int _hisLvl = -1;
            private Vector3 _dropLip;
            private Vector3 _dropOut;
            private bool _upGo;
            private Vector3 _upN;
            private int _dropTo = -1;
            private float _dropT, _dropFor, _dropVy;
            private Vector3 _dropFrom, _dropVh;
            private float _grabT = -1f;
            private Vector3 _grabFrom;
            private int _grabHand;
            private TowerRock _grabRock;
            private Vector3 _gripAt;
            private float _fcPace = 1f;
            private Vector3 _lip, _out, _land;
            private Vector3 _fallFrom;
            private float _fallTop;
            private float _landY;
            private float _fallFor;
            private float _changeAt, _landAt;
            private bool _changed, _landed;
            private SwingFormChange _fc;
            private bool _manOut;
            private bool _manShownOnce;
            private Vector3 _manOff;
            private SwingBigCat _cat;
            private readonly Baker _catBake = new Baker();
            private readonly Baker _apeBake = new Baker();
            private float _reel = Reel;
            private Light _flash;
            private float _flashK;
            public const float Reel = 0.55f;
            private bool _roared;
            private float _away;
            private Vector3 _runWay;
            private SkinnedMeshRenderer _catSkin;
            public const float ShrinkReel = 1.5f;
            public const float ShrinkLight = 1.7f;
            public const float ManAt = 0.3f;
            public const float GrowFor = 1.7f;
            private SwingFormChange _rfc;
            private Vector3 _rfcCore;
            public float pace = 1f;
            public float gapK = 1f;
            public float ceiling = float.MaxValue;
            public Mode mode { get; private set; }
            private Bounds _tower { get { return _shape.tiers[_tier]; } }
            /// <summary>
            /// Top of the current tier's bounds, the height the ape hauls itself onto.
            /// </summary>
            private float _roofY { get { return _shape.tiers[_tier].max.y; } }
            public Transform Root { get { return _root; } }
            public SwingPrimate Primate { get { return _p; } }
            public Vector3 Chest { get { return _p != null ? _p.ChestPos : _feet; } }
            public Vector3 Head { get { return _p != null ? _p.HeadPos : _feet; } }
            /// <summary>
            /// While climbing, the feet are worked out from face coordinates, 0.45 m out from the
            /// wall; otherwise the last stored position is used.
            /// </summary>
            public Vector3 Feet { get { return mode == Mode.Climb ? FaceAt(_u, _y) + _n * 0.45f : _feet; } }
            public float Height { get { return _y; } }
            public bool OnTop { get { return mode == Mode.Roof; } }
            public Vector3 FaceN { get { return _n; } }
            /// <summary>
            /// True while any timed action runs: throw, swat, grab, ride move or stagger timers at
            /// 0 or more, or beat or hurt stops still in the future.
            /// </summary>
            public bool Busy { get { return _throwT >= 0f || _swatT >= 0f || _grabT >= 0f || _beatUntil > Time.time || _hurtStop > Time.time || _rideT >= 0f || _stagT >= 0f; } }
            /// <summary>
            /// Does nothing if the primate body was not built.
            /// </summary>
            public void Roar() { if (_p != null) { _ab.Act(3); _p.Mouth(1f); } }
            private Vector3 _shFrom;
            private Vector3 _shTo;
            private Vector3 _shPivot;
            private float _shYaw;
            private bool _shOn;
            private bool _shDone;
            private bool _shStart;
            private RideMove _rideMove;
            private float _rideT = -1f;
            private float _rideDue = -1f;
            private float _rideNext;
            private bool _grOn;
            private bool _grRoar;
            private float _grT;
            private bool _rideFlag;
            private bool _rideFlag2;
            private bool _quiet;
            private bool _ridden;
            private float _rollSide = 1f, _buckSide = 1f;
            private float _beatHitAt = -9f;
            private bool _riddenWas;
            private float _rideRoll, _rideTurn, _ridePress, _ridePressV;
            private Vector3 _rideShift;
            private float _hugTurn, _hugTw, _hugDust, _hugSound;
            private float _stagT = -1f;
            private float _stagAt = -9f;
            private float _stagSide = 1f;
            private const float RiddenPace = 0.6f;
            public float capK = 1f;
            private float _pourFor = -1f;
            private float _pourRoarAt;
            private float _fury = 0f;
            private float _harm;
            private float _harmHis, _harmAny;
            private bool _harmDone, _harmRaise;
            private float _harmAgain;
            private const float PainGap = 1f;
            private float _painAt = -9f;
            private float _stagK;
            private bool _stagSet;
            private Vector3 _stagDir;
            private const float HarmHisMost = 1.6f;
            private const float HarmAnyMost = 0.3f;
            private const float HarmAnyK = 0.35f;
            private const float HarmFire = 0.8f;
            private const float FuryK = 0.5f;
            private const float StagFor = 0.75f;
            private const float ShTell = 0.4f;
            private const float ShFor = 0.85f;
            private const float ShOut = 0.3f;
            private const float HgIn = 0.55f;
            private const float HgGrind = 1f;
            private const float HgOut = 0.5f;
            private const float SwWind = 0.5f;
            private const float SwHit = 0.16f;
            private const float SwSweep = 0.18f;
            private const float SwBack = 0.48f;
            private const float BkGather = 0.45f;
            private const float BkHeave = 0.25f;
            private const float BkSlam = 0.15f;
            private const float BkSettle = 0.45f;
            private const float SkFor = 1.4f;
            private const float RlTell = 0.35f;
            private const float RlRoll = 0.6f;
            private const float RlBack = 0.3f;
            private Vector3 _rsFrom;
            private Vector3 _rsAt;
            private Vector3 _rsN;
            private int _rsHand;
            private Vector3 _rsFist;
            private float _rsOpen;
            private bool _rsDealt;
            private bool _rsOn;
            private bool _blowSet;

            /// <summary>
            /// Private; Make wraps this so that a failed build returns null instead of throwing.
            /// </summary>
            private TowerApe(Transform under, Shape shape, Vector3 n, float u, float y)
            {
                _shape = shape;
                // The given normal is flattened to horizontal before use, so a tilted normal still
                // gives an upright face.
                n.y = 0f;
                // SetFace must run before any FaceAt call, because FaceAt reads _face0 and _side.
                _n = n.normalized; _tier = TierAt(y); _goal = Top; SetFace(_tier, _n); _u = u; _y = y;
                // The body faces into the wall, against the normal.
                float heading = SwingApexGiant.YawOf(-_n);
                Vector3 feet = FaceAt(_u, _y) + _n * 0.45f;
                _ab = new ApeBody(feet, heading);
                _p = _ab.Primate;
                _root = new GameObject("The man's gorilla (THE TOWER)~nomerge").transform;
                _root.SetParent(under, false);
                // The body keeps its world pose when moved under the new root.
                if (_p != null && _p.root != null) _p.root.SetParent(_root, true);
                // Two hands and two feet: solver indices 0–1 are hands and 2–3 feet, as the foot
                // reads at 2+k below show.
                _climb = new SwingBigClimb(2, 2, TwrS);
                _climb.onPlant = delegate(int i, Vector3 p, Vector3 nn)
                {
                    // A planted hand marks and crumbles the tower; a planted foot only makes a
                    // landing impact sized from the ape's mass.
                    if (i < 2)
                    {
                        SwingApexGiant.TwrPlanted(p, nn);
                        SwingApexGiant.TwrCrumble(p, nn);
                    }
                    else SwingBodyImpacts.Landing(p, SwingApexGiant.TwrKg * 0.03f, 2f, false);
                };
                // Starts in Climb mode with its damage hooks attached.
                _drawN = _n; mode = Mode.Climb;
                Gore(true);
                SwingApexGiant.TwrSay("up the tower's face at " + y.ToString("0")
                    + " m (" + (_p != null ? _p.size.ToString("0.0") : "?") + " × a gorilla)");
            }
            /// <summary>
            /// Returns null for a shape with no tiers or when construction throws (the exception is
            /// logged), so callers must check the result.
            /// </summary>
            public static TowerApe Make(Transform under, Shape shape, Vector3 n, float u, float y)
            {
                if (shape == null || shape.tiers == null || shape.tiers.Length == 0) return null;
                try { return new TowerApe(under, shape, n, u, y); }
                catch (Exception e) { Debug.LogException(e); return null; }
            }
            /// <summary>
            /// y is a world height that replaces _face0's height, so the point lies on the face
            /// plane at that height, u along _side.
            /// </summary>
            private Vector3 FaceAt(float u, float y) { return new Vector3(_face0.x, y, _face0.z) + _side * u; }
            private int Top { get { return _shape.tiers.Length - 1; } }

            /// <summary>
            /// Returns the highest tier whose base is at most 0.3 above y, or 0 if y is below every
            /// tier; with bases at 0, 40 and 80, y=39.8 already counts as tier 1.
            /// </summary>
            private int TierAt(float y)
            {
                int t = 0;
                for (int i = 0; i < _shape.tiers.Length; i++)
                    if (y >= _shape.tiers[i].min.y - 0.3f) t = i;
                return t;
            }
            /// <summary>
            /// Base centre pushed out by the normal scaled per axis by the extents; for n=(1,0,0)
            /// and extents (10,20,6) that is 10 out along x, the centre of that face at its base.
            /// </summary>
            private Vector3 FacePoint(int t, Vector3 n)
            {
                Bounds b = _shape.tiers[t];
                Vector3 c = b.center; c.y = b.min.y;
                return c + Vector3.Scale(n, b.extents);
            }
            /// <summary>
            /// With side = n × up, n=(0,0,1) gives side=(-1,0,0), so positive u runs toward -x.
            /// </summary>
            private void SetFace(int t, Vector3 n)
            {
                _n = n;
                _side = Vector3.Cross(_n, Vector3.up).normalized;
                _face0 = FacePoint(t, _n);
            }
            /// <summary>
            /// Half-width of the face along _side less a margin of 0.12·TwrS, never below 0;
            /// extents.x=10 with TwrS=17.5 gives 10-2.1=7.9.
            /// </summary>
            private float UMax(int t)
            {
                Bounds b = _shape.tiers[t];
                return Mathf.Max(0f, Mathf.Abs(Vector3.Dot(b.extents, _side)) - 0.12f * TwrS);
            }
            /// <summary>
            /// Returns the outward axis on whichever side the point lies farthest past the bounds;
            /// ties go to z. With extents x=10, z=6, the point (11, y, 5) gives dx=1, dz=-1, so
            /// right.
            /// </summary>
            private Vector3 SideOut(int t, Vector3 p)
            {
                Bounds b = _shape.tiers[t];
                Vector3 d = p - b.center;
                float dx = Mathf.Abs(d.x) - b.extents.x, dz = Mathf.Abs(d.z) - b.extents.z;
                return dx > dz ? (d.x >= 0f ? Vector3.right : Vector3.left) : (d.z >= 0f ? Vector3.forward : Vector3.back);
            }
            /// <summary>
            /// Turning off refuses every hit and clears the handlers; turning on accepts hits only
            /// while shown, not falling or gone and with no cutscene playing.
            /// </summary>
            private void Gore(bool on)
            {
                var g = _p != null ? _p.Body : null;
                if (g == null) return;
                if (!on)
                {
                    g.Takes = delegate { return false; };
                    g.RoundBy = null; g.StruckBy = null; return;
                }
                g.Takes = delegate { return _shown && mode != Mode.Fall && mode != Mode.Gone && !SwingCutscene.Playing; };
                g.RoundBy = delegate(Vector3 at, Vector3 dir, float force, bool his, int part, Vector3 normal)
                {
                    // A zero direction falls back to forward so the mark and the push still have a
                    // direction.
                    Vector3 d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
                    g.MarkRound(at - d * 1.5f, at + d * 1.5f, d, force);
                    // Damage is 0.35·max(0.3, force), so force 0.1 still deals 0.105.
                    Hurt(0.35f * Mathf.Max(0.3f, force), his, d);
                };
                g.StruckBy = delegate(float nx, float nz, float force, float up, bool lethal, Vector3 at, string by, bool his)
                {
                    // Force 240 gives 2, or 3 if lethal; the result is held between 0.2 and 3
                    // before the lethal bonus. Always reports the hit as taken.
                    Hurt(Mathf.Clamp(force / 120f, 0.2f, 3f) + (lethal ? 1f : 0f), his, new Vector3(nx, 0f, nz));
                    return true;
                };
            }
            /// <summary>
            /// Lasting harm applies only on the roof, or in the arena outside Fall and Gone, where
            /// it also cancels a stagger; every hit still counts toward flinching, rattle and
            /// onHurt.
            /// </summary>
            private void Hurt(float k, bool his, Vector3 way = default(Vector3))
            {
                float now = Time.time;
                if (mode == Mode.Roof) TakeHarm(k, his, way);
                else if (_arena && mode != Mode.Fall && mode != Mode.Gone) { TakeHarm(k, his, way); _stagT = -1f; }
                // Flinches are spaced at least 0.3 s apart.
                if (now - _flinchAt > 0.3f) { _flinchAt = now; _ab.Flinch(); }
                // Rattle sums hits that come close together; a gap longer than PlungePullG resets
                // it.
                if (now - _rattleAt > PlungePullG) _rattle = 0f;
                _rattle += k; _rattleAt = now;
                // Once rattle passes 4 with no other action running, the ape stops for
                // ApeSpinFor·TwrT and roars; the rattle starts again from zero.
                if (_rattle > 4f && _hurtStop < now && _throwT < 0f && _swatT < 0f && _rideT < 0f && _stagT < 0f)
                {
                    _rattle = 0f; _hurtStop = now + ApeSpinFor * TwrT;
                    // If no pain roar plays, the mouth is opened anyway.
                    if (!PainRoar(0.8f, false)) _p.Mouth(1f);
                }
                else if (k >= 0.8f && !_ridden && UnityEngine.Random.value < GrabHunt) PainRoar(Mathf.Clamp01(k / 2f), false);
                if (onHurt != null) onHurt(k, his);
            }

            /// <summary>
            /// Does nothing with no body or a zero or negative dt, so a paused frame changes no
            /// state.
            /// </summary>
            public void Step(float dt)
            {
                if (_p == null || _p.root == null || dt <= 0f) return;
                // Cleared every frame; a mode routine sets it again when it needs it.
                _ab.beatHold = -1;
                RideWho();
                StepPour(dt);
                // Modes with no case here do no mode step, but rocks and ride follow-up still run.
                switch (mode)
                {
                    case Mode.Climb: StepClimb(dt); break;
                    case Mode.Haul: StepHaul(dt); break;
                    case Mode.Roof: StepRoof(dt); break;
                    case Mode.Drop: StepDrop(dt); break;
                }
                StepRocks(dt);
                RideAfter(dt);
            }
            /// <summary>
            /// Grows with tower scale to the 0.25 power of TwrS/17.5: TwrS=35 gives about 1.19
            /// times ApeClimbRate·TwrQuick.
            /// </summary>
            private static float Rate { get { return ApeClimbRate * Mathf.Pow(TwrS / 17.5f, BkHeave) * TwrQuick; } }

            private void StepClimb(float dt)
            {
                float s = TwrS, now = Time.time;
                var climb = _climb; var p = _p;
                RideFace(dt);
                // Target speed is 0 during a throw, hurt stop, beat, ride move or at the ceiling;
                // otherwise it is scaled by pace, the solver's pulse and 0.6 when ridden.
                float cruise = _throwT >= 0f || _hurtStop > now || _beatUntil > now || _rideT >= 0f || _y >= ceiling - 0.05f ? 0f
                    : Rate * Mathf.Clamp01(pace) * climb.Pulse * (_ridden ? RiddenPace : 1f);
                // Eases at 6 per second², so going from 0 to 2 takes a third of a second.
                _v = Mathf.MoveTowards(_v, cruise, dt * 6f);
                float roof = _roofY;
                // Height never passes the ceiling or 0.5 below the roof, so the hands reach the
                // lip before the haul begins.
                _y = Mathf.Min(_y + _v * dt, Mathf.Min(ceiling, roof - 0.5f));
                Vector3 feet = FaceAt(_u, _y) + _n * 0.45f;
                Vector3 aheadY = FaceAt(_u, _y + 1f), n = _n, up = Vector3.up, side = _side;
                Vector3 vel = up * _v;
                _feet = feet;
                // Grips are cleared each frame; only the solver's current holds are used.
                p.gripAt[0] = p.gripAt[1] = null;
                // Reach, stride and stance are taken from the body's size every frame, so they
                // follow any change of scale.
                climb.reach = 0.92f * p.ArmLen;
                climb.footReach = 0.95f * (p.a.thigh + p.a.shin) * s;
                climb.stride = Mathf.Clamp(ApeClimbStride, 0.2f, 0.6f) * s;
                climb.stand = SwingPrimateBody.Of(SwingPrimateBody.Kind.Gorilla).trunkR * s * ApeLineMost;
                climb.reachFor = 0.2f * TwrT / TwrQuick;
                climb.mask = TwrMask;
                // The solver gets a lip height only when the roof is within SkFor arm lengths plus
                // 0.6·s above the look point; NaN means no lip to aim for.
                climb.top = (roof - aheadY.y < SkFor * p.ArmLen + 0.6f * s) ? roof : float.NaN;
                _roots[0] = p.ClimbShoulder(0, feet, aheadY, n);
                _roots[1] = p.ClimbShoulder(1, feet, aheadY, n);
                // 0 at ClimbK 0.5 or below, 1 at ClimbK 1, blending the hips from the climbing
                // pose to the body's own hips.
                float wall = Mathf.Clamp01((p.ClimbK - 0.5f) * 2f);
                _roots[2] = Vector3.Lerp(p.ClimbHip(0, feet, aheadY, n), p.HipPos(0), wall);
                _roots[3] = Vector3.Lerp(p.ClimbHip(1, feet, aheadY, n), p.HipPos(1), wall);
                climb.Step(aheadY, n, _roots, vel, dt);
                p.climbOn = true; p.climbPhase = climb.Phase; p.climbHz = climb.CycleHz; p.climbLimbPhase = climb.limbPhase;
                p.climbDuty = climb.handDuty;
                for (int i = 0; i < 4; i++)
                {
                    p.climbReach[i] = climb.Reach(i);
                    p.climbLoad[i] = climb.Load(i);
                }
                p.climbCatch[0] = climb.Catch(0); p.climbCatch[1] = climb.Catch(1);
                p.climbLunge = climb.LungeU;
                p.climbLunge2 = climb.LungeLead;
                Vector3? vic = him != null ? him() : null;
                // A target is watched when it is within 90 m or during a throw; while ridden, only
                // during a ride move.
                if (vic.HasValue && (_ridden ? _rideT >= 0f
                    : (_throwT >= 0f || (vic.Value - Chest).sqrMagnitude < 90f * 90f))) _ab.Look(vic);
                else
                {
                    // Otherwise the gaze follows the hands: just below the hold of the hand with
                    // the larger reach value if that is under 0.6, else up and out beside the
                    // other hand.
                    int far = -1; float far2 = -1f;
                    for (int i = 0; i < 2; i++) { float r2 = climb.Reach(i); if (r2 > far2) { far2 = r2; far = i; } }
                    Vector3 freeLook;
                    if (far >= 0 && far2 >= 0f && far2 < 0.6f)
                        freeLook = climb.HoldAt(far) - up * (0.3f * climb.reach);
                    else
                    {
                        int other = far >= 0 && far2 >= 0f ? 1 - far : (climb.At(0).y <= climb.At(1).y ? 0 : 1);
                        freeLook = _roots[other] + up * (0.6f * climb.reach)
                            + side * ((other == 0 ? -1f : 1f) * climb.handWide * climb.reach);
                        // Pulls the look point back along the normal until it lies 0.1 in front of
                        // the face point.
                        freeLook -= n * (Vector3.Dot(freeLook - aheadY, n) - 0.1f);
                    }
                    _ab.Look(freeLook);
                }
                // The haul starts only with a lip target, speed above 0.5, a ceiling that does not
                // stop short of the lip, a shoulder within half an arm of it, no throw or ride
                // move, and ride press settled.
                if (!float.IsNaN(climb.top) && _v > 0.5f && ceiling >= roof - 0.6f
                    && climb.top - p.ShoulderPos(0).y < 0.5f * p.ArmLen
                    && _throwT < 0f && _rideT < 0f && Mathf.Abs(_ridePress) < 0.05f)
                {
                    _topAt = now; _topFrom = feet; _topFor = ApeFlipFor * TwrT / TwrQuick;
                    _topIn = HaulIn(feet);
                    // The two grip points sit on the lip top, pushed out by part of the cornice
                    // overhang and spread BkSlam·s to each side of centre.
                    Vector3 cl = aheadY; cl.y = _shape.lipTop[_tier] - 0.05f;
                    cl = cl + n * (0.04f + GrabHunt * _shape.lipOut[_tier]);
                    _topL = cl - side * (BkSlam * s); _topR = cl + side * (BkSlam * s);
                    SwingApexGiant.TwrPlanted(_topL, n);
                    SwingApexGiant.TwrPlanted(_topR, n);
                    // Haul begins and any ride is ended; the rest of the climb step is skipped
                    // this frame.
                    mode = Mode.Haul; RideEnd();
                    SwingApexGiant.TwrSay(_tier == Top
                        ? "its hands on the crown's lip: it hauls itself over"
                        : "its hands on the setback's cornice at " + _roofY.ToString("0") + " m: it hauls itself up onto the ledge");
                    return;
                }
                // Only planted hands serve as anchors; if neither is planted, hand 0 is used
                // anyway so the body still hangs from something.
                Vector3? ha = climb.Planted(0) ? climb.At(0) : (Vector3?)null;
                Vector3? hb = climb.Planted(1) ? climb.At(1) : (Vector3?)null;
                if (ha == null && hb == null) ha = climb.At(0);
                // Hands in flight become fist targets instead of holds.
                Vector3? til = climb.Planted(0) ? null : (Vector3?)climb.At(0);
                Vector3? tir = climb.Planted(1) ? null : (Vector3?)climb.At(1);
                float clawL = climb.Open(0), clawR = climb.Open(1);
                // A throw or ride move can take over the hand targets and claw openness through
                // the ref arguments.
                if (_throwT >= 0f) ThrowHand(dt, ref ha, ref hb, ref til, ref tir, ref clawL, ref clawR);
                else if (_rsOn) RideFaceHand(ref ha, ref hb, ref til, ref tir, ref clawL, ref clawR);
                _ab.Fists(til, tir);
                _ab.Open(clawL, clawR);
                // The single planted hand anchors the body; with both planted, _hand chooses.
                int anchor = ha == null ? 1 : (hb == null ? 0 : _hand);
                for (int k = 0; k < 2; k++)
                {
                    Vector3? h = k == 0 ? ha : hb;
                    bool pl = h != null;
                    p.gripSurf[k] = climb.Surface(k);
                    p.gripTip[k] = climb.Tip(k);
                    // -1 marks a hand that is not gripping.
                    p.gripCurl[k] = pl ? climb.Curl(k) : -1f;
                    p.footAt[k] = climb.At(2 + k);
                    p.footSurf[k] = climb.Surface(2 + k);
                    p.footTip[k] = climb.Tip(2 + k);
                    p.footCurl[k] = climb.Curl(2 + k);
                }
                p.heldRoll = climb.Roll + _rideRoll;
                p.heldTurn = _rideTurn;
                p.heldAnchor = true;
                p.heldWallAt = aheadY - n * _ridePress;
                // Body placement adds the solver's sag and the ride shift to the feet; the last
                // weight is 1 only while both hands are planted.
                _ab.Held(feet + climb.Sag + _rideShift, ha, hb, climb.Normal(0), climb.Normal(1), anchor,
                    ha != null && hb != null ? 1f : 0f, vel, _drawN, 0f, dt);
            }
        }
    }
}
