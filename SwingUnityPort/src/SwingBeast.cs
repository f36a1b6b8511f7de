using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {

/// <summary>
/// A bear or a wolf. One small script keeps it going about its business while
/// <see cref="SwingBeastRig"/> does the motion and <see cref="SwingBeastBody"/> does
/// the drawing.
///
/// You create it and tell it where to walk. For the rest it goes on its own: it turns when
/// its path turns, slows for sharp turns, and picks its feet up and puts them down as it
/// goes. Walk it into a wall and it turns aside, tries the other way, and in the end gives
/// up on that point of the path.
///
/// Where the ground is comes from the host (GroundAt), and where nothing said, the street.
/// </summary>
[DefaultExecutionOrder(205)]
public sealed class SwingBeast : MonoBehaviour {

    const float U = 6.76f;

    // ---------------------------------------------------------------- registry ---
    public static readonly List<SwingBeast> All = new List<SwingBeast>(16);

    public int animEvery = 1;

    // -------------------------------------------------------------- who it is ---
    public enum Kind { Bear, Wolf }
    public Kind kind { get; private set; }

    public float Scale => _s;
    public SwingBeastRig Rig => _rig;
    public SwingBeastBody Body => _body;
    public SwingGoreBody Gore => _gore;

    /// <summary>Down between its paws. What the picture is tied to.</summary>
    public Vector3 Feet => _feet;
    public float Yaw => _yaw;
    public float Speed => _speed;

    /// <summary>Chest height.</summary>
    public Vector3 Middle => _body != null ? _body.bones[2].position : _feet + Vector3.up * 0.6f * _s;
    public Vector3 HeadAt => _body != null ? _body.bones[6].position : _feet + Vector3.up * _s;
    public Transform[] Bones => _body != null ? _body.bones : null;

    public bool Down => _gore != null && _gore.Dead;
    public bool Limp => _gore != null && _gore.Limp;

    /// True once the path it was given is done with.
    public bool Arrived => _at >= _path.Count;

    public bool LastHitByHim => _gore != null && _gore.LastHitByHim;
    public bool KilledByHim => _gore != null && _gore.KilledByHim;

    /// How far from well it is, 0..1.
    public float Hurting => _gore == null || !(_gore.lifeMax > 0) ? 0 : 1 - Mathf.Clamp01(_gore.life / _gore.lifeMax);

    /// <summary>What you want it to be doing.</summary>
    public SwingBeastRig.Do Doing {
        get => _rig != null ? _rig.doing : SwingBeastRig.Do.Stand;
        set { if (_rig != null) _rig.doing = value; }
    }

    /// <summary>Where it should be looking.</summary>
    public Vector3? LookAt {
        get => _rig != null ? _rig.look : null;
        set { if (_rig != null) _rig.look = value; }
    }

    public float Mood { get => _rig != null ? _rig.mood : 0; set { if (_rig != null) _rig.mood = value; } }

    /// <summary>How hard it is wagging right now, 0..1.</summary>
    public float Wag { get => _rig != null ? _rig.wag : 0; set { if (_rig != null) _rig.wag = value; } }

    public float Nose { get => _rig != null ? _rig.nose : 0; set { if (_rig != null) _rig.nose = value; } }

    public float Sniff { get => _rig != null ? _rig.sniff : 0; set { if (_rig != null) _rig.sniff = value; } }

    /// <summary>Aim a strike at a world point, or stop. Nothing about distance or line of sight.</summary>
    public void StrikeAt(bool on, Vector3 world) {
        if (_rig == null) return;
        _rig.strikeOn = on && !Down && !Limp;
        _rig.strikeAt = world;
    }

    /// <summary>Whether the body stays where it fell after it is killed. Set before it is killed.</summary>
    public bool corpseStays { get => _corpseStays; set { _corpseStays = value; if (_gore != null) _gore.corpseStays = value; } }
    bool _corpseStays = true;

    // ------------------------------------------------------------ the creature ---
    SwingBeastRig _rig;
    SwingBeastBody _body;
    SwingGoreBody _gore;
    float _s;

    Vector3 _feet;
    float _yaw, _yawV;
    float _speed;

    readonly List<Vector3> _path = new List<Vector3>(8);
    int _at;                      // next point on _path
    float _pace;
    float _faceYaw;               // where to turn when the path is done
    bool _facing;
    int _hitFrame = -1;           // the frame a ray last hit the mesh
    float _side = 1;

    int _animFrame;
    float _animDt;

    uint _rs;

    Rigidbody _rb;
    CapsuleCollider _cap;
    int _hitBone = -1;
    Vector3 _hitAt;
    float _shake;
    float _stuckT;
    int _detours;

    // When the world is carrying it, not the path.
    bool _ridden;
    bool _rideAir;
    Vector3 _rideAt;
    Vector3 _rideV;     // m/s
    float _rideAirVy;   // the vertical speed while in the air, to judge the landing
    int _yawHeld = -9;
    float _speedV;

    // How steep it hangs in the air, eased.
    float _arcS;
    float _arcSV;
    // The highest point of the arc reached so far, held while falling.
    float _airTMax;
    bool _arcSet;

    // Which paw a swipe leads with, and where a leap is carrying it.
    bool _swipeNext;
    Vector3 _leapFrom, _leapTo;
    float _leapT = -1f, _leapFor = 0.5f, _leapAt = -1f, _leapPitch;
    Action _leapLanded;

    /// <summary>True while it is gathering for a leap or in the air on one.</summary>
    public bool Leaping => _leapT >= 0f || _leapAt >= 0f;

    /// <summary>
    /// Leap to `to` over `seconds`, turned the way it will fly, and call `landed` when it
    /// comes down. Moving slowly, it gathers for a moment first.
    /// </summary>
    public void Leap(Vector3 to, float seconds, Action landed = null) {
        if (Down || Limp || _ridden || _rig == null) return;
        SwingReplay.Touch(transform);
        if (Keep != null) to = Keep(to);
        to.y = Ground(to);
        _path.Clear(); _at = 0; _facing = false;
        _leapFrom = _feet; _leapTo = to;
        _leapFor = Mathf.Max(0.2f, seconds); _leapLanded = landed;
        var d = to - _feet; d.y = 0;
        if (d.sqrMagnitude > 0.0001f) _yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        // Already moving faster than 1.5 times its scale per second, it takes off at once with no
        // gathering.
        if (_speed > 1.5f * _s) { _leapAt = -1f; _leapT = 0f; return; }
        // While _leapAt counts down, _leapT stays -1, so StepLeap gathers first and starts the
        // flight when the count runs out.
        _leapAt = 0.14f * SwingHeave.MoveTime(_s);   // a moment of load-up before it takes off
        _leapT = -1f;
    }

    /// <summary>Where it could not get to: it got turned back more than once.</summary>
    public bool Wedged => _detours > 1;


    public static SwingBeast Make(Kind kind, Transform parent, Vector3 feet, float yawDegrees, int seed = 0, float scale = 1f) {
        var go = new GameObject((kind == Kind.Bear ? "Bear" : "Wolf") + "~nomerge");
        if (parent != null) go.transform.SetParent(parent, false);
        var b = go.AddComponent<SwingBeast>();
        b.Build(kind, feet, yawDegrees, seed, scale);
        SwingReplay.KeepRig(go.transform, b._body != null ? b._body.bones[0] : null);
        return b;
    }

    public static bool Warm(Kind kind, long until) =>
        SwingBeastBody.Warm(kind == Kind.Bear ? SwingBeastRig.Kind.Bear : SwingBeastRig.Kind.Wolf, until);

    void Build(Kind k, Vector3 feet, float yaw, int seed, float scale) {
        kind = k;
        // Seed 0 is treated as 1 and the instance id is mixed in, so two beasts made with the same
        // seed still get different streams.
        int h = unchecked((seed != 0 ? seed : 1) * 486187739 + GetInstanceID() * 97);
        _rs = unchecked((uint)(h * (int)0x85EBCA77 ^ (int)0x85EBCA6B));
        // The xorshift generator in Rand32 never leaves zero, so a zero state is pushed to 1.
        if (_rs == 0) _rs = 1u;

        // A little more or less of the thing.
        for (int i = 0; i < 4; i++) Rand();
        // A separate System.Random is seeded from the seed alone, so size and coat repeat for a
        // given seed whatever the instance id.
        var rnd = new System.Random(seed);
        // Scale is floored at 0.1; a bear then varies by 0.9..1.08 of it and a wolf by 0.93..1.05.
        _s = Mathf.Max(0.1f, scale) * (k == Kind.Bear ? 0.9f + 0.18f * (float)rnd.NextDouble() : 0.93f + 0.12f * (float)rnd.NextDouble());

        // --- the body ---
        var anatomy = SwingBeastRig.Anatomy.Of(k == Kind.Bear ? SwingBeastRig.Kind.Bear : SwingBeastRig.Kind.Wolf);
        _rig = new SwingBeastRig(anatomy, _s, h);
        _rig.ground = Ground;
        _rig.water = Water;
        _feet = feet;
        _feet.y = Ground(feet);
        _yaw = yaw;
        _rig.Reset(_feet, yaw);

        Color coat = k == Kind.Bear
            ? Color.Lerp(new Color(0.82f, 0.82f, 0.86f), new Color(1.18f, 1.08f, 0.95f), (float)rnd.NextDouble())
            : Color.Lerp(new Color(0.88f, 0.90f, 0.94f), new Color(1.10f, 1.02f, 0.92f), (float)rnd.NextDouble());
        _body = new SwingBeastBody(transform, anatomy.kind, _s, coat, new Vector4((float)rnd.NextDouble(), (float)rnd.NextDouble(), 0, 0));

        // Posed once, and the hitbox where the mesh actually stands.
        Feed();
        _rig.Step(1f / 60f);
        _body.Apply(_rig);
        Hitbox();
        All.Add(this);

        // What it is made of, for being hurt and taken to pieces.
        GoreBody();
    }

    void OnDestroy() { All.Remove(this); _body?.Dispose(); _gore?.Dispose(); }

    /// <summary>It goes, leaving a ghost for the replay.</summary>
    public void Strike() {
        if (!this) return;
        SwingReplay.Ghost(gameObject);
        Destroy(gameObject);
    }

    /// <summary>Put away out of sight.</summary>
    public void PutAway() { if (this) SwingUnseen.PutAway(gameObject); }

    /// <summary>Shows or hides the whole body, and its hitbox with it.</summary>
    public void Show(bool on) {
        SwingReplay.Touch(transform);
        _body?.Show(on);
        _gore?.Show(on);
        if (_cap != null) _cap.enabled = on && !Limp && !Down;
    }

    public bool Shown => _body != null && _body.Shown;

    // -------------------------------------------------------------- the hand ---
    public void Place(Vector3 feet, float yawDeg) {
        _feet = feet; _feet.y = Ground(feet);
        _yaw = yawDeg;
        _speed = 0;
        _path.Clear(); _at = 0; _facing = false;
        _leapT = _leapAt = -1f; _leapLanded = null; _leapPitch = 0f;
        _rig?.Reset(_feet, _yaw);
    }

    /// <summary>
    /// Xorshift with shifts 13, 17 and 5; it maps any nonzero state to another nonzero state.
    /// </summary>
    uint Rand32() { uint x = _rs; x ^= x << 13; x ^= x >> 17; x ^= x << 5; _rs = x; return x; }
    /// <summary>
    /// The low 24 bits over 2^24 give a float in [0, 1) with no rounding up to 1.
    /// </summary>
    float Rand() => (Rand32() & 0xffffff) / 16777216f;

    /// <summary>
    /// How far up the ground is at this world point. The host's doing, and where nothing
    /// said, the street.
    /// </summary>
    float Ground(Vector3 w) {
        // The street height works in units U times larger, so the point is scaled up by U and the
        // answer back down.
        float g = GroundAt != null ? GroundAt(w) : SwingCityBoxes.StreetSurfaceHeightAt(w.x * U, w.z * U) / U;
        // Riding: an answer far from where it is carried belongs to the carrier's height.
        if (_ridden && Mathf.Abs(g - _rideAt.y) > 0.35f * Mathf.Max(1f, _s)) g = _rideAt.y;
        return g;
    }
    float Water(Vector3 w) => WaterAt != null ? WaterAt(w) : float.NaN;

    public Func<Vector3, float> GroundAt, WaterAt;
    public Func<Vector3, Vector3> Keep;                 // keep a foot off things it cannot stand in
    /// <summary>How hard the ground is at a point, asked for its footsteps.</summary>
    public Func<Vector3, int> HardAt { set => _keeperHard = value; }
    Func<Vector3, int> _keeperHard;
    /// <summary>
    /// Bends the heading it wants from a point, at a given reach. null: straight at it.
    /// </summary>
    public Func<Vector3, Vector3, float, Vector3> Steer;

    /// <summary>Called when it is hurt and still standing.</summary>
    public Action<SwingBeast> Hurt;
    /// <summary>Called when it dies.</summary>
    public Action<SwingBeast> Died;

    // ------------------------------------------------------------ where to ---
    public void Walk(Vector3 to, float pace) {
        _path.Clear(); _path.Add(to); _at = 0;
        _pace = pace;
        _facing = false;
    }

    public void Walk(IList<Vector3> marks, float pace) {
        _path.Clear(); _path.AddRange(marks); _at = 0;
        _pace = pace;
        _facing = false;
    }

    /// <summary>Change the pace while going there.</summary>
    public void Pace(float pace) { _pace = pace; }

    public void Stop() { _path.Clear(); _at = 0; }

    /// <summary>Turn to face a point without going anywhere about it.</summary>
    public void Face(Vector3 p) {
        var d = p - _feet; d.y = 0;
        if (d.sqrMagnitude < 1e-4f) return;
        _faceYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        _facing = true;
    }

    /// <summary>Shaking itself, the way a wet dog does. Over in a second or so.</summary>
    public void Shake() {
        _shake = 1f;
        Say("shake", 0.9f);
        _gore?.CoatShake();
    }

    /// <summary>
    /// Shoved sideways. Where it ends up is run through <see cref="Keep"/> like anywhere
    /// else it would place its feet. Once it is down or limp it is not shoved.
    /// </summary>
    public void Nudge(Vector3 d) {
        if (Down || Limp) return;
        d.y = 0;
        var to = _feet + d;
        if (Keep != null) to = Keep(to);
        to.y = Ground(to);
        _feet = to;
    }

    /// <summary>Where it means to get to - the end of what it was given, while it is still on it.</summary>
    public Vector3? Goal => _path.Count == 0 || _at >= _path.Count ? null : (Vector3?)_path[_path.Count - 1];

    // -------------------------------------------------------------- the mind ---
    void LateUpdate() {
        if (SwingReplay.Replaying) return;
        float dt = Time.deltaTime;
        if (dt <= 0 || _rig == null) return;

        // It returns before any movement, so a gone or limp body keeps no hitbox and the rig plays
        // no moves while the gore moves it.
        if (_gore != null && (_gore.Gone || _gore.Limp)) {
            // Gone or limp: the body is the gore's to move.
            Hitboxes(false);
            _leapT = _leapAt = -1f;
            _rig.StopMoves();
            return;
        }
        if (_ridden) MoveRidden(dt);
        else if (Leaping) StepLeap(dt);
        else Move(dt);

        // Down: nothing stands up again, and nothing tries.
        if (Down) _rig.StopMoves();

        _rig.Clocks(dt);

        // The pose is worked out only every animEvery frames, over the time gathered since.
        _animDt += dt;
        // animEvery below 1 counts as 1; the time of the skipped frames is passed on together, so
        // the motion keeps pace.
        if (++_animFrame >= Mathf.Max(1, animEvery)) {
            _animFrame = 0;
            Feed();
            _rig.Step(_animDt);
            _animDt = 0;
            // A hidden body is not posed, but sounds still run.
            if (_body.Shown) _body.Apply(_rig);
            Sounds();
        }

        // Every frame, and always last.
        PlaceHitbox();
        // Being carried: no hitbox until it is let go.
        if (_ridden) Hitboxes(false);
    }

    // ------------------------------------------------------------- riding ---
    public bool Ridden => _ridden;

    /// <summary>
    /// The world has it now: put its feet where the carrier's are and turn it the way the
    /// carrier is going.
    /// </summary>
    public void Drive(Vector3 feet, Vector3 velocity) => Drive(feet, velocity, false);

    /// <summary>
    /// Same, said by something that knows when the carrier has left the ground. Each
    /// landing is judged on its own downward speed.
    /// </summary>
    public void Drive(Vector3 feet, Vector3 velocity, bool air) {
        if (!_ridden) {
            _ridden = true;
            _path.Clear(); _at = 0; _facing = false;
            _leapT = _leapAt = -1f; _leapLanded = null;
        }
        // How hard the paws just came down.
        bool landing = _rideAir && !air;
        // The harder of the current and the last airborne vertical speeds counts, so a carrier
        // that has already slowed still gives a full landing.
        float down = landing ? Mathf.Max(0, -Mathf.Min(velocity.y, _rideAirVy)) : 0;
        if (air) _rideAirVy = velocity.y;
        _rideAir = air;
        _rideAt = feet; _rideV = velocity;
        if (landing && _rig != null) { _rig.Land(down); Thud(down); }
    }

    public void Undrive() {
        if (!_ridden) return;
        _ridden = false;
        _rideAir = false;
        Hitboxes(Shown && !Down && !Limp);
    }

    void MoveRidden(float dt) {
        bool bear = kind == Kind.Bear;

        // A bear comes round slower than a wolf, and both are eased onto the carrier's course.
        Vector3 v = new Vector3(_rideV.x, 0, _rideV.z);
        float sp = v.magnitude;
        _speed = Mathf.Max(0f, Mathf.SmoothDamp(_speed, sp, ref _speedV, 0.05f, float.PositiveInfinity, dt));
        // FaceYaw sets _yawHeld to this frame, so for one frame the heading it set is not eased
        // back toward the carrier's course.
        if (sp > 0.3f && _yawHeld != Time.frameCount) {
            float want = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;
            _yaw = Mathf.SmoothDampAngle(_yaw, want, ref _yawV, bear ? 0.22f : 0.15f,
                bear ? 260f : 420f, dt);
        }

        _feet = _rideAt;
        _shake = Mathf.MoveTowards(_shake, 0, dt / 1.1f);
        if (_body != null) { transform.position = _feet; }
    }

    void Feed() {
        _rig.feet = _feet;
        _rig.yaw = _yaw;
        _rig.speed = _speed;
        _rig.turnSteps = _ridden;
        _rig.vel = Quaternion.Euler(0, _yaw, 0) * Vector3.forward * _speed;
        _rig.shake = Mathf.Max(0f, _shake);
        _rig.pant = Mathf.Clamp01(_rig.Fatigue);
        // And whether it is in the air - carried off the ground, or on a leap.
        bool air = _ridden && _rideAir;
        _rig.air = air || _leapT >= 0f;
        if (air) {
            float vh = new Vector2(_rideV.x, _rideV.z).magnitude;
            // The pitch of its flight: the rise against the run, clamped.
            float sqrtS = Mathf.Sqrt(Mathf.Max(1f, _s));
            // The run is floored at 0.5·√scale so that a near-vertical rise does not turn straight
            // up; the pitch is kept within ±38°.
            float raw = Mathf.Clamp(
                Mathf.Atan2(_rideV.y, Mathf.Max(0.5f * sqrtS, vh)) * Mathf.Rad2Deg,
                -38f, 38f);
            if (kind == Kind.Bear) {
                // A bear only pitches as it gathers speed: level from standing.
                float tt = Mathf.Clamp01(vh / (2f * sqrtS));
                // Smoothstep of horizontal speed over 2·√scale: 0 when standing, full pitch from
                // that speed up.
                float rate = tt * tt * (3f - 2f * tt);
                raw *= rate;
            }
            if (!_arcSet) { _arcS = 0f; _arcSV = 0f; _arcSet = true; }
            // Eased from 0 toward the pitch while it is airborne.
            if (_animDt > 0) {
                _arcS = Mathf.SmoothDamp(_arcS, raw, ref _arcSV, 0.07f * Mathf.Sqrt(sqrtS),
                    float.PositiveInfinity, _animDt);
            }
            raw = _arcS;
            _rig.arcPitch = raw;
            // At 0 vertical speed airT is 0.5; rising at 7·√scale it reaches 0 and falling at that
            // speed it reaches 1.
            _rig.airT = Mathf.Clamp01(0.5f - _rideV.y / (14 * sqrtS));
            // A wolf holds the highest point of the arc it has reached while it falls.
            if (kind == Kind.Wolf) {
                _airTMax = Mathf.Max(_airTMax, _rig.airT);
                _rig.airT = _airTMax;
            }
        } else if (_leapT >= 0f) {
            _rig.arcPitch = _leapPitch;
            _rig.airT = Mathf.Clamp01(_leapT / _leapFor);
        }
        else _rig.arcPitch = 0f;
        // Every grounded frame resets the arc easing and the wolf's held high point, so each
        // flight starts fresh from level.
        if (!air) { _arcS = 0f; _arcSV = 0f; _arcSet = true; _airTMax = 0f; }
        // Gathering for a leap.
        _rig.gather = _leapAt >= 0f ? 1f : 0f;
    }

    // ------------------------------------------------------------ what it did ---
    /// <summary>Do the named move. See SwingBeastRig.Move.</summary>
    public void Play(SwingBeastRig.Move m) { if (!Down && !Limp && _rig != null) _rig.Play(m); }
    /// <summary>Bring the named move to an end - see SwingBeastRig.Cut.</summary>
    public void Cut(SwingBeastRig.Move m) { if (_rig != null) _rig.Cut(m); }
    /// <summary>How far into the named move it is - see SwingBeastRig.Into.</summary>
    public float Into(SwingBeastRig.Move m) => _rig == null ? -1f : _rig.Into(m);
    public float MovePace => _rig == null ? 1f : _rig.Tk;

    /// <summary>Flinch to one side, in pain.</summary>
    public void Flinch(float side) {
        if (Down || Limp || _rig == null) return;
        _rig.Flinch(side);
        Say("hurt", 0.9f);
    }

    public void Burst() { if (_rig != null) _rig.Burst(); }

    // Swipes alternate paws.
    public void Swipe() { Play(_swipeNext ? SwingBeastRig.Move.Hook : SwingBeastRig.Move.Cross); _swipeNext = !_swipeNext; }
    public void Bite() { Play(SwingBeastRig.Move.Snap); }

    /// <summary>Turn to face a heading at once. Only while it is being carried.</summary>
    public void FaceYaw(float yawDeg) {
        if (_ridden) { _yaw = yawDeg; _yawV = 0; _yawHeld = Time.frameCount; }
    }
    public float Lead { set { if (_rig != null) _rig.lead = value; } }

    void StepLeap(float dt) {
        if (_leapT < 0f) {
            _speed = Mathf.MoveTowards(_speed, 0f, 8f * _s * dt);
            _leapAt -= dt;
            if (_leapAt > 0f) { if (_body != null) transform.position = _feet; return; }
            // The flight starts from where it stands now, since a nudge during the gathering may
            // have moved it.
            _leapAt = -1f; _leapT = 0f; _leapFrom = _feet;
        }
        _leapT += dt;
        float u = Mathf.Clamp01(_leapT / _leapFor);
        float span = new Vector2(_leapTo.x - _leapFrom.x, _leapTo.z - _leapFrom.z).magnitude;
        // The arc height is 16% of the span, held between 0.25 and 1.2 times scale; a 5 m leap at
        // scale 1 rises 0.8 m.
        float arc = Mathf.Clamp(span * 0.16f, 0.25f * _s, 1.2f * _s);
        Vector3 p = Vector3.Lerp(_leapFrom, _leapTo, u);
        // 4·arc·u·(1−u) is 0 at both ends and arc at u = 0.5, laid over the straight line between
        // the two points.
        p.y += 4f * arc * u * (1f - u);
        _feet = p;
        // The nose tips the way the flight rises and falls.
        float climb = _leapTo.y - _leapFrom.y + 4f * arc * (1f - 2f * u);
        _leapPitch = Mathf.Clamp(Mathf.Atan2(climb, Mathf.Max(0.1f, span)) * Mathf.Rad2Deg, -38f, 38f);
        _speed = span / _leapFor;
        if (_body != null) { transform.position = _feet; }
        if (u < 1f) return;
        _leapT = -1f;
        _leapPitch = 0f;
        _feet.y = Ground(_feet);
        // Landing keeps half the flight speed, so it runs on out of the leap instead of stopping
        // dead.
        _speed *= 0.5f;
        // The downward speed at u = 1 is the slope at the end, −(rise − 4·arc), over the flight
        // time; a level 0.8 m arc over 0.5 s lands at 6.4 m/s.
        float down = -(_leapTo.y - _leapFrom.y - 4f * arc) / _leapFor;
        _rig.Land(down);
        Thud(down);
        // The callback is cleared before it is invoked, so a callback that starts another leap
        // does not lose its own landed action.
        var done = _leapLanded;
        _leapLanded = null;
        done?.Invoke();
    }

    /// <summary>The sound of coming down hard.</summary>
    void Thud(float down) {
        if (down < 1.5f || EarTo(Middle) > 30f * Mathf.Max(1f, _s) || !Budget(true)) return;
        float hard = Mathf.InverseLerp(1.5f, 8f * Mathf.Sqrt(Mathf.Max(1f, _s)), down);
        SwingSfx.Scene(Pre + Underfoot(_feet), _feet,
            Mathf.Lerp(0.8f, 1.5f, hard) * (kind == Kind.Bear ? 1.2f : 0.9f) * Mathf.Lerp(1f, 1.6f, Mathf.Clamp01((_s - 1f) / 3f)),
            (kind == Kind.Bear ? 4f : 3f) * Mathf.Max(1f, _s), 22000f);
    }

    // -------------------------------------------------------------- walking ---
    void Move(float dt) {
        bool bear = kind == Kind.Bear;
        float want = 0;
        // The turn rate rises from walking to full at 6 times scale per second: a bear from 70 to
        // 120 degrees a second, a wolf from 110 to 200.
        float turnRate = Mathf.Lerp(bear ? 70f : 110f, bear ? 120f : 200f, Mathf.Clamp01(_speed / (6f * _s)));
        float wantYaw = _yaw;

        if (_at < _path.Count) {
            var to = _path[_at] - _feet; to.y = 0;
            float dist = to.magnitude;
            bool last = _at == _path.Count - 1;
            // The reach grows with speed, a quarter second of travel, so a fast beast does not
            // overshoot a point and circle back to it.
            float reach = Mathf.Max(0.35f * _s, _speed * 0.25f);
            if (dist < reach) {
                _at++;
            } else {
                var dir = to / dist;
                if (Steer != null) dir = Steer(_feet, dir, (bear ? 0.8f : 0.45f) * _s);
                wantYaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                // Slow for sharp turns, and to come to a stop at the last point.
                float off = Mathf.Abs(Mathf.DeltaAngle(_yaw, wantYaw));
                // Braking speed √(3.2·s·d) allows a stop within d at 1.6·s per second squared; 5 m
                // out at scale 1 gives 4 m/s.
                float brake = last ? Mathf.Sqrt(3.2f * _s * dist) : 99f;
                // Turns under 35° cost no speed; from there speed drops linearly to 15% at 115°
                // off.
                want = Mathf.Min(_pace * _s, brake) * Mathf.Lerp(1f, 0.15f, Mathf.Clamp01((off - 35f) / 80f)) * SwingSedation.Pace(_gore);
            }
        } else if (_facing) {
            wantYaw = _faceYaw;
            if (Mathf.Abs(Mathf.DeltaAngle(_yaw, _faceYaw)) < 2f) _facing = false;
            turnRate *= 0.6f;
        }

        float accel = (bear ? 2.2f : 3.2f) * _s;
        float decel = (bear ? 3.6f : 5f) * _s;
        _speed = Mathf.MoveTowards(_speed, want, dt * (want > _speed ? accel : decel));
        if (_at < _path.Count) wantYaw += SwingSedation.WeaveDeg(_gore);
        _yaw = Mathf.SmoothDampAngle(_yaw, wantYaw, ref _yawV, _speed > 3f * _s ? 0.16f : 0.26f, turnRate, dt);

        var fwd = Quaternion.Euler(0, _yaw, 0) * Vector3.forward;
        var next = _feet + fwd * (_speed * dt);
        if (Keep != null) next = Keep(next);
        next.y = Ground(next);
        // Held back by something: lose the speed it could not use.
        float made = new Vector2(next.x - _feet.x, next.z - _feet.z).magnitude / dt;
        if (made < _speed * 0.5f && _speed > 0.3f * _s) _speed = Mathf.MoveTowards(_speed, made, dt * decel * 2f);

        // Stuck for a while: step aside, the other way each time, and in the end give up on the point.
        if (_at < _path.Count && want > 0.3f * _s && made < want * 0.3f) _stuckT += dt;
        else _stuckT = Mathf.Max(0, _stuckT - dt * 2f);
        if (_stuckT > 1.1f) {
            _stuckT = 0;
            _side = -_side;
            _detours++;
            // After the fourth detour, or on a path of more than 12 points, it skips the point it
            // could not reach instead of adding another detour.
            if (_detours > 3 || _path.Count > 12) { _at++; _detours = 0; }
            else {
                // The detour lies 2.2·scale to the side and 0.6·scale back, and the side flips
                // each time.
                var aside = Quaternion.Euler(0, _yaw + 90f * _side, 0) * Vector3.forward * (2.2f * _s) + fwd * (-0.6f * _s);
                var detour = _feet + aside;
                if (Keep != null) detour = Keep(detour);
                // Inserted at _at, so the detour is the next point and the old target follows it.
                _path.Insert(_at, detour);
            }
        }
        // With the path done the count is reset, so the next Walk starts with no detours, and
        // Wedged goes false.
        if (_at >= _path.Count) _detours = 0;

        _feet = next;
        _shake = Mathf.MoveTowards(_shake, 0, dt / 1.1f);
        if (_body != null) transform.position = _feet;
    }

    // --------------------------------------------------------------- sound ---
    // How many sounds all of them together may start in one second.
    static int _soundSecond, _soundsThisSecond;
    const int SoundsASecond = 16;

    // When each of its voices may speak again
    float _breathAt, _actAt, _stepAt, _lastSay;
    float _clock;
    // How wide the mouth opens for the line being said, and when it began.
    float _mouthOpen;
    float _mouthAt;

    string Pre => kind == Kind.Bear ? "bear_" : "wolf_";

    static bool Budget(bool quiet) {
        // The count resets on each whole second of unscaled time, so pausing or slowing time does
        // not change the budget.
        int sec = Mathf.FloorToInt(Time.unscaledTime);
        if (sec != _soundSecond) { _soundSecond = sec; _soundsThisSecond = 0; }
        // Quiet sounds stop at 8 a second so that paws and breaths always leave room for calls
        // from the same shared count.
        if (_soundsThisSecond >= (quiet ? 8 : SoundsASecond)) return false;      // quiet sounds get half the budget
        _soundsThisSecond++;
        return true;
    }

    /// <summary>How far it is from the main camera.</summary>
    static float EarTo(Vector3 p) {
        var c = Camera.main;
        return c != null ? Vector3.Distance(c.transform.position, p) : 999f;
    }

    /// <summary>
    /// Says a call, no sooner than its own interval after the last one, and opens the
    /// mouth for it whether or not anyone is close enough to hear.
    /// </summary>
    public void Say(string call, float loud = 1f) {
        if (_rig == null) return;
        float now = Time.time;
        float interval = call == "howl" ? 5.0f : call == "roar" ? 1.6f : call == "hurt" ? 0.45f : call == "death" ? 10f
            : call == "snap" ? 0.12f : (call == "jawpop" || call == "huff") ? 0.25f : 0.8f;
        // Each call has its own gap; a call arriving sooner after the last of the same kind is
        // dropped with no mouth movement.
        if (_said.TryGetValue(call, out float last) && now - last < interval) return;
        float reach = call == "howl" || call == "chorus" ? 400f : call == "roar" ? 160f : 90f;
        float earTo = EarTo(HeadAt);
        // The time is stored before the distance test, so a call too far away to be heard still
        // starts its gap.
        _said[call] = now;

        // How wide the mouth opens, as a fraction of how wide it can, and for how long.
        float drops = call == "howl" ? 0.40f : call == "roar" ? 0.85f : call == "growl" ? 0.22f
            : (call == "bark" || call == "snap") ? 0.5f : call == "yip" ? 0.35f
            : call == "moan" ? 0.20f : (call == "hurt" || call == "death") ? 0.7f : call == "huff" ? 0.15f : 0f;
        float clip = call == "howl" ? 6.5f : call == "roar" ? 2.2f : call == "growl" ? 1.6f
            : call == "moan" ? 2.2f : call == "death" ? 2f : 0.7f;
        // Only calls with a mouth opening move the jaw; any other name leaves the mouth as it is.
        if (drops > 0) {
            _mouthUntil = now + clip * Mathf.Lerp(0.85f, 1.10f, Rand());
            _mouthOpen = drops * Mathf.Lerp(0.85f, 1.12f, Rand());
            _mouthLen = clip;
            _mouthAt = now;
        }

        // The mouth opens even when the sound is not played, so a beast heard by no one still
        // looks as if it calls.
        if (earTo > reach * Mathf.Max(1, _s) || !Budget(false)) return;
        float dist = call == "howl" ? 18f : call == "roar" ? 14f : 7f;
        SwingSfx.Scene(Pre + call, HeadAt,
            Mathf.Clamp(loud, 0.1f, 2f) * Mathf.Lerp(1f, 1.4f, Mathf.Clamp01((_s - 1f) / 3f)),
            dist * Mathf.Max(1, _s), 22000f);
    }

    float _mouthUntil = -1;
    float _mouthLen = 1;
    readonly Dictionary<string, float> _said = new Dictionary<string, float>(16);

    void Sounds() {
        float now = Time.time;
        // The mouth: opened quickly, and closed again over the tail of the line.
        _rig.mouth = now < _mouthUntil
            ? _mouthOpen * Mathf.Clamp01((now - _mouthAt) / 0.18f)
              * Mathf.Clamp01((_mouthUntil - now) / Mathf.Max(0.2f, _mouthLen * 0.35f))
            : 0f;

        float earTo = EarTo(Middle);
        if (earTo > 60 * Mathf.Max(1, _s)) return;          // too far to be heard
        bool bear = kind == Kind.Bear;

        // The paws
        if (earTo < (bear ? 26f : 20f) * Mathf.Max(1, _s)) {
            for (int p = 0; p < (bear ? 4 : 4); p++) {
                // The gap in _stepAt is shared by all paws, so paws landing together make a single
                // sound.
                if (!_rig.landed[p] || now - _stepAt < (bear ? 0.06f : 0.045f)) continue;
                // Once the budget is spent, the other paws are not tried this pose.
                if (!Budget(true)) break;
                _stepAt = now;
                Vector3 at = _rig.pawAt[p];
                string surface = Underfoot(at);
                // Louder at a run and for a bigger body; the hind paws a little quieter.
                float loud = (Mathf.Lerp(0.42f, 0.62f, _rig.Trot) + 0.35f * _rig.Gallop)
                    * (bear ? 1.15f : 0.8f) * (p < 2 ? 1f : 0.9f) * Mathf.Lerp(1f, 1.6f, Mathf.Clamp01((_s - 1f) / 3f));
                SwingSfx.Scene(Pre + surface, at, loud, (bear ? 3f : 2f) * Mathf.Max(1, _s), 22000f);
            }
        }

        // Breathing: panting when tired, and at rest a breath or a sniff now and then.
        if (earTo < 9 * Mathf.Max(1, _s) && now >= _breathAt) {
            if (_rig.Fatigue > 0.4f) {
                if (Budget(true)) SwingSfx.Scene(Pre + "pant", HeadAt, 0.7f, 2f, 22000f);
                _breathAt = now + Mathf.Lerp(2.2f, 2.8f, Rand());
            } else if (_speed < 0.3f && Doing != SwingBeastRig.Do.Swim) {
                bool sniffing = Doing == SwingBeastRig.Do.Rear
                    || Mathf.Clamp01(_rig.sniff) > 0.5f || Mathf.Clamp01(_rig.nose) > 0.5f;
                if ((bear || sniffing) && Budget(true))
                    SwingSfx.Scene(Pre + (sniffing ? "sniff" : "breath"), HeadAt, bear ? 0.6f : 0.45f, 1.5f, 22000f);
                _breathAt = now + Mathf.Lerp(bear ? 4.5f : 3.5f, bear ? 7f : 6f, Rand());   // irregular
            } else _breathAt = now + 1f;
        }

        // Digging, drinking, eating, swimming or scratching comes with its own sound.
        if (earTo < 16 * Mathf.Max(1, _s) && now >= _actAt) {
            string scene = null;
            float sceneGap = 2f, sceneLoud = 0.7f;
            switch (Doing) {
                case SwingBeastRig.Do.Dig:
                    scene = "dig"; sceneGap = Mathf.Lerp(1.1f, 1.6f, Rand()); sceneLoud = 0.8f;
                    break;
                case SwingBeastRig.Do.Drink:
                    scene = "drink"; sceneGap = Mathf.Lerp(1.7f, 2.3f, Rand()); sceneLoud = 0.6f;
                    break;
                case SwingBeastRig.Do.Eat:
                    scene = "eat"; sceneGap = Mathf.Lerp(1.8f, 2.6f, Rand()); sceneLoud = 0.7f;
                    break;
                case SwingBeastRig.Do.Swim:
                    if (bear) { scene = "swim"; sceneGap = Mathf.Lerp(2.1f, 2.7f, Rand()); sceneLoud = 0.85f; }
                    break;
                case SwingBeastRig.Do.Scratch:
                    if (bear) { scene = "scratch"; sceneGap = Mathf.Lerp(1.3f, 1.8f, Rand()); sceneLoud = 0.8f; }
                    break;
            }
            if (scene != null && _rig.Weight(Doing) > 0.6f && Budget(true))
                SwingSfx.Scene(Pre + scene, scene == "dig" || scene == "scratch" ? Middle : HeadAt, sceneLoud, 3f, 22000f);
            // The next time is set even when no sound is played, so a wolf swimming or scratching
            // only checks every 2 s.
            _actAt = now + sceneGap;
        }
    }

    /// <summary>What it is standing in: water deeper than its pads is a wade; otherwise
    /// the level's own ground kinds where there are any, and else whatever a ray hits.</summary>
    string Underfoot(Vector3 at) {
        float wat = Water(at);
        // Water 2 cm above the point counts as wading; NaN means no water is given.
        if (!float.IsNaN(wat) && wat > at.y + 0.02f) return "wade";

        byte kind = SwingZooLand.Built ? SwingZooLand.KindAt(at.x, at.z) : (byte)0;
        // Kind 0 means the level has no ground kind there; then the host's hardness comes first,
        // and a negative answer defers to the kind.
        if (kind != 0) {
            if (_keeperHard != null) {
                int hard = _keeperHard(at);
                if (hard >= 0) return hard == 1 ? "step_hard" : "step_soft";
            }
            return kind == 1 ? "step_soft" : "step_hard";
        }

        // Layer 2 is left out and triggers are ignored; the ray starts 0.4 above the point and
        // reaches 0.5 below it.
        if (Physics.Raycast(at + Vector3.up * 0.4f, Vector3.down, out var hit, 0.9f,
            ~(1 << 2), QueryTriggerInteraction.Ignore)) {
            var surface = SwingSurfaces.Of(hit);
            if (surface == SwingSfx.Surface.Water) return "wade";

            switch (surface) {
                case SwingSfx.Surface.Dirt:
                case SwingSfx.Surface.Foliage:
                case SwingSfx.Surface.Fabric:
                    return "step_soft";
            }
        }
        return "step_hard";
    }

    // ---------------------------------------------------------- how it is hurt ---

    void Hitbox() {
        // A capsule along the back, from withers to croup.
        var go = new GameObject("Hitbox");
        go.transform.SetParent(transform, false);
        _rb = go.AddComponent<Rigidbody>();
        _rb.isKinematic = true;
        _rb.useGravity = false;
        _rb.interpolation = RigidbodyInterpolation.None;
        _cap = go.AddComponent<CapsuleCollider>();
        // Direction 2 lays the capsule along local z, which PlaceHitbox points from bone 1 to bone
        // 3.
        _cap.direction = 2;
        float r = (kind == Kind.Bear ? 0.24f : 0.11f) * _s;
        _cap.radius = r;
        // The capsule height includes both end caps, so its straight part is the girdle length
        // times scale.
        _cap.height = _rig.a.Girdle * _s + 2 * r;
        PlaceHitbox();
    }

    void PlaceHitbox() {
        if (_rb == null || _body == null) return;
        var a = _body.bones[1].position;
        var b = _body.bones[3].position;
        var d = b - a;
        _rb.transform.SetPositionAndRotation((a + b) * 0.5f,
            d.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(d.normalized, Vector3.up) : Quaternion.identity);
    }

    void Hitboxes(bool on) {
        if (_cap != null && _cap.enabled != on) _cap.enabled = on;
    }

    // ------------------------------------------------------- taking it to pieces ---

    static readonly Dictionary<int, SwingBodyPlan> _plans = new Dictionary<int, SwingBodyPlan>(8);

    static SwingBodyPlan PlanFor(Kind k, float s) {
        // The size is rounded to a tenth and held to 0.3..8, so beasts of near sizes share one
        // plan; the bear and wolf ranges stay apart.
        int key = (k == Kind.Bear ? 1000 : 2000) + Mathf.Clamp(Mathf.RoundToInt(s * 10), 3, 80);
        if (_plans.TryGetValue(key, out var p) && p != null) return p;
        // The plan is built from the rounded size in the key, not the exact one, so every beast
        // sharing a key gets the same plan.
        float sc = (key % 1000) / 10f;
        float v = sc * sc * sc;     // weight goes with the cube of the size
        p = k == Kind.Bear
            ? SwingBodyPlan.Bear("a bear", 2.05f * sc, 1.00f * sc, 280f * v)
            : SwingBodyPlan.Wolf("a wolf", 1.15f * sc, 0.80f * sc, 0.45f * sc, 40f * v);
        _plans[key] = p;
        return p;
    }

    /// <summary>The gore body that takes the hits, and the bones it drives once it is limp.</summary>
    void GoreBody() {
        var plan = PlanFor(kind, _s);
        var gore = new SwingGoreBody(plan, transform, plan.name, -1f) {
            keeper = this, coat = _body.CoatAt(3), corpseStays = _corpseStays, cheap = false
        };
        // While carried, shoves from the gore body are ignored, so they cannot fight the carrier's
        // position.
        gore.Shoved = d => { if (!_ridden) Nudge(d); };
        gore.ReadNodes = ReadJoints;
        // The gore body takes no hits while the beast is hidden, disabled or carried.
        gore.Takes = () => this != null && isActiveAndEnabled && _body != null && _body.Shown && !_ridden;
        gore.HitTest = GoreHit;
        gore.GroundAt = p => Ground(p);
        gore.OnHurt = g => {
            Mark();
            // A hurt that leaves it limp makes no cry and raises no Hurt; OnLimp deals with that.
            if (g.Limp) return;
            Say("hurt");
            Hurt?.Invoke(this);
        };
        gore.OnDied = (g, his) => {
            Mark();
            _path.Clear();
            _speed = 0;
            Say("death");
            Hitboxes(false);
            Died?.Invoke(this);
        };
        gore.OnLimp = (g, on) => {
            if (on) {
                _path.Clear();
                _speed = 0;
                Hitboxes(false);
                return;
            }
            // Back on its feet where the limp body ended up.
            var at = g.RootNow;
            // The ground is taken before Keep, so Keep may move the point off that height.
            at.y = Ground(at);
            if (Keep != null) at = Keep(at);
            _feet = at;
            _yaw = g.FacingNow;
            // The rig is reset to the new spot so the legs do not stride over from where it went
            // limp.
            _rig.Reset(_feet, _yaw);
            Hitboxes(true);
            Say(kind == Kind.Bear ? "roar" : "growl");
        };
        gore.Skin = _body.Renderer;
        // Once gone, the hidden body and the disabled hitbox go first, then the object is
        // destroyed and a replay ghost is left.
        gore.OnGone = g => {
            _body?.Show(false);
            Hitboxes(false);
            Strike();
        };
        _gore = gore;

        // The trunk and the head.
        Seg(0, 0, 1, true);
        Seg(1, 0, 1, true);
        Seg(2, 1, 2, true);
        Seg(3, 2, 3, true);
        Seg(4, 2, 3, false);
        Seg(5, 3, 4, false);
        Seg(34, 0, 1, true);
        Seg(35, 0, 1, true);
        Seg(36, 1, 2, true);
        Seg(37, 1, 2, true);
        Seg(38, 2, 3, false);
        Seg(6, 3, 4, false);
        Seg(7, 3, 4, false);
        Seg(8, 3, 4, false);
        Seg(9, 3, 4, false);
        // The legs: the forelegs have a shoulder bone on the trunk.
        for (int leg = 0; leg < 4; leg++) {
            int joint = SwingBodyPlan.Q.Leg(leg);
            int bone = SwingBeastRig.LegBone(leg);
            if (leg < 2) {
                Seg(bone, 2, 3, true);
                Seg(bone + 1, joint, joint + 1);
                Seg(bone + 2, joint + 1, joint + 2);
                Seg(bone + 3, joint + 2, joint + 3);
                Seg(bone + 4, joint + 2, joint + 3);
            } else {
                Seg(bone, joint, joint + 1);
                Seg(bone + 1, joint + 1, joint + 2);
                Seg(bone + 2, joint + 2, joint + 3);
                Seg(bone + 3, joint + 2, joint + 3);
            }
        }
        // The tail.
        for (int i = 0; i < 6; i++) Seg(28 + i, i < 3 ? 21 : 22, i < 3 ? 22 : 23);
    }

    /// <summary>
    /// Binds a rig bone to the gore body's segment between joints a and b; trunk bones move with
    /// the trunk.
    /// </summary>
    void Seg(int bone, int a, int b, bool trunk = false) {
        _gore.Drive(_body.bones[bone], a, b, trunk);
    }

    static int JointOf(int bone) {
        // Which of the gore body's joints a bone belongs to.
        switch (bone) {
            case 0: case 1: return 0;
            case 2: case 34: case 35: return 1;
            case 3: case 36: case 37: return 2;
            case 4: case 38: return 3;
            case 5: case 6: case 7: case 8: case 9: return 4;
            case 10: return 5;
            case 15: return 9;
            default:
                if (bone >= 11 && bone <= 14) return 5 + Mathf.Min(3, bone - 11 + 1);   // FL
                if (bone >= 16 && bone <= 19) return 9 + Mathf.Min(3, bone - 16 + 1);   // FR
                if (bone >= 20 && bone <= 23) return 13 + Mathf.Min(3, bone - 20 + 1);  // HL
                if (bone >= 24 && bone <= 27) return 17 + Mathf.Min(3, bone - 24 + 1);  // HR
                if (bone >= 31) return 23;
                return 22;
        }
    }

    /// <summary>Where the rig's bones are now, for the gore body's joints.</summary>
    void ReadJoints(Vector3[] n) {
        var b = _body.bones;
        n[0] = b[1].position;                          // withers
        n[1] = b[2].position;                          // spine mid
        n[2] = b[3].position;                          // croup
        // The neck joint is halfway between bones 38 and 5.
        n[3] = Vector3.Lerp(b[38].position, b[5].position, 0.5f);
        // The head joint sits 0.4 of the head length forward along the head bone.
        n[4] = b[6].TransformPoint(new Vector3(0f, 0f, 0.4f * _rig.a.HeadLen));   // head
        // 5..12 from bones 11.. and 16.., 13..20 from bones 20.. and 24..
        for (int leg = 0; leg < 2; leg++) {
            int ear = leg == 0 ? 5 : 9;
            int a = leg == 0 ? 11 : 16;
            for (int i = 0; i < 4; i++) n[ear + i] = b[a + i].position;
            int knee = leg == 0 ? 13 : 17, heel = leg == 0 ? 20 : 24;
            for (int i = 0; i < 4; i++) n[knee + i] = b[heel + i].position;
        }
        n[21] = b[28].position;
        n[22] = b[31].position;
        // The tail tip is a sixth of the tail length beyond the last tail bone.
        n[23] = b[33].TransformPoint(new Vector3(0, 0, _rig.a.TailLen / 6f));
    }

    /// <summary>Ray against the mesh itself, in the frame it was posed in.</summary>
    bool GoreHit(Vector3 from, Vector3 to, out float t, out int part,
        out Vector3 at, out Vector3 normal) {
        t = 0f; part = -1; at = from; normal = Vector3.up;
        if (_body == null || !_body.Shown) return false;
        // A tolerance of 0.010 is given to the body's ray test.
        if (!_body.Hit(from, to, 0.010f, out t, out part, out int b, out at, out normal)) return false;
        // The hit is stored with its frame and bone; Mark clears the frame when the hurt or death
        // is handled.
        _hitFrame = Time.frameCount; _hitBone = b; _hitAt = at;
        return true;
    }

    /// <summary>Forgets the last recorded hit.</summary>
    void Mark() { _hitFrame = -1; }
}
}
