/*
 * Runs one elephant end to end. Setup builds the rig, the skinned body, kinematic hitbox capsules
 * and a gore body, and adds the elephant to All. Each LateUpdate moves it, either toward its own
 * goal or to where a driver put it, then advances the current act and ages its skin state. Every
 * frame, or only every 0.1–0.25 s when far or unseen, it then feeds its wishes into the rig, steps
 * the rig, copies the pose onto the bones, moves the hitboxes and plays footfall and breath
 * sounds. The gore body reads joint positions back through ReadJoints and calls Die, GoreLimp and
 * the hurt and gone handlers; while it is limp, LateUpdate does nothing at all.
 */
using System;
using System.Collections.Generic;
using Swing;
using UnityEngine;

namespace Swing.UnityPort
{
    // ── ELEPHANT ──────────────────────────────────────────────────────────────
    // A wild elephant: one body, three sizes — matriarch, cow, calf.
    // It is told what to do (feed, drink, spray itself, dust-bathe, rub, rest,
    // lie down, suckle, touch, sniff, trumpet, charge) and steers itself
    // between those places. SwingElephantRig carries it; this class is the
    // decision layer, the hitbox, the physics-gore body and the limp/dying state.
    [DefaultExecutionOrder(200)]
    public sealed class SwingElephant : MonoBehaviour
    {
        const float U = 6.76f;

        public enum Kind { Matriarch, Cow, Calf }
        public enum Pace  { Still, Amble, Walk, Hurry }
        /// <summary>
        /// Trumpet, Touch and Sniff end on their own when their time runs out; every other act
        /// keeps looping until another Do replaces it.
        /// </summary>
        public enum Act { None, Feed, Drink, Spray, Dust, Rub, Rest, Lie, Suckle, Touch, Sniff, Trumpet, MockCharge, Charge }

        /// <summary>
        /// Build adds each elephant here and OnDestroy removes it; Fresh empties it for a new play
        /// session.
        /// </summary>
        public static readonly List<SwingElephant> All = new List<SwingElephant>(8);

        /// <summary>
        /// Raised from the gore body's hurt callback, right after the rig flinches.
        /// </summary>
        public Action<SwingElephant> Hurt;
        /// <summary>
        /// Raised once, from Die; the bool is the flag the gore body passes on death, also kept in
        /// KilledByHim.
        /// </summary>
        public Action<SwingElephant, bool> Died;
        /// <summary>
        /// Read again every frame during Act.Charge as the moving target; when null, the point
        /// given to Do is used.
        /// </summary>
        public Func<Vector3> chargeAt;
        /// <summary>
        /// Raised when a charge gets its head close enough to the target, just before the act
        /// clears itself.
        /// </summary>
        public Action<SwingElephant> Reached;

        SwingElephantRig _rig;
        SwingElephantBody _body;
        SwingElephantRig.Anatomy _a;
        SwingGoreBody _gore;
        /// <summary>
        /// _yaw is the heading it wants, which the rig turns its Front toward; _simT is the total
        /// time handed to the rig, and _accT is the time gathered since the last rig step.
        /// </summary>
        float _yaw, _speed, _simT, _accT;
        Vector3 _pos, _to;
        bool _going;
        Pace _pace;
        Vector3? _face;
        bool _actDone;
        /// <summary>
        /// _wet, _dust and _mud stay in 0..1 and _wade blends 0..1 toward standing in water.
        /// _wadeLine is the water height in body-size units, and _seed is a per-animal phase in
        /// 0..9 for trunk wander, spray side and dust puffs.
        /// </summary>
        float _wet, _wade, _wadeLine, _dust, _mud, _seed;

        public Kind kind { get; private set; }
        public bool Calf => kind == Kind.Calf;
        // Where its feet are right now.
        public Vector3 Feet => _pos;
        /// <summary>
        /// Before the body exists, an estimate 1.6 size units above the feet stands in for the
        /// chest bone's position.
        /// </summary>
        public Vector3 Middle => _body == null ? _pos + Vector3.up * 1.6f * _s : _body.bones[2].position;
        public Vector3 Mouth => _body == null ? Middle
            : _body.bones[6].position + _body.bones[5].rotation * new Vector3(0f, -0.08f, 0.2f) * (_a.hk * _s);

        /// <summary>
        /// Reports the rig's actual facing, which lags behind the wanted heading while it turns.
        /// </summary>
        public float Yaw => _rig == null ? _yaw : _rig.Front;
        public float Speed => _rig == null ? 0f : _rig.Speed;
        public bool Dead { get; private set; }
        public bool KilledByHim { get; private set; }
        // Has it crossed the place it was heading for (or does it have none)?
        public bool Arrived => !_going;
        public Act Doing => _act;
        /// <summary>
        /// Done turns true when the act's time runs out, but Feed, Drink and similar acts keep
        /// playing until they are replaced.
        /// </summary>
        public bool Done => _act == Act.None || _actDone;
        public SwingGoreBody Gore => _gore;

        // ── SETUP ─────────────────────────────────────────────────────────────
        public static SwingElephant Make(Kind kind, Transform parent, Vector3 feet, float yawDegrees,
                                         int seed, float size = 1f)
        {
            var go = new GameObject("Elephant (" + kind + ")~nomerge");
            if (parent != null) go.transform.SetParent(parent, false);
            var self = go.AddComponent<SwingElephant>();
            self.Build(kind, feet, yawDegrees, seed, size);
            // Runs after Build so the root bone can be handed over; with no body, null is passed.
            SwingReplay.KeepRig(go.transform, self._body != null ? self._body.bones[0] : null);
            return self;
        }

        void Build(Kind k, Vector3 feet, float yaw, int seed, float size)
        {
            kind = k; _s = size;
            // Mixing in the instance id gives two elephants built with the same seed different
            // streams; a seed of 0 counts as 1, and int multiplication wraps.
            int salt = (seed == 0 ? 1 : seed) * 486187739 + GetInstanceID() * 97;
            _rs = unchecked((uint)(salt * unchecked((int)0x85EBCA77) ^ unchecked((int)0x85EBCA6B)));
            // An all-zero xorshift state would only ever produce zero, so it is forced to 1.
            if (_rs == 0) _rs = 1;
            for (int i = 0; i < 4; i++) Rand();                // spread adjacent seeds apart
            _seed = Rand(0f, 9f);
            // The matriarch's look values are fixed, a cow's are drawn at random and a calf's are
            // zero; LookNow passes them to the body.
            _pink = k == Kind.Matriarch ? 0.55f : (k == Kind.Cow ? Rand(0f, 0.25f) : 0f);
            _age  = k == Kind.Matriarch ? 1f    : (k == Kind.Cow ? Rand(0.2f, 0.5f) : 0f);

            _a = SwingElephantRig.Anatomy.Of(k == Kind.Calf);
            _rig  = new SwingElephantRig(_a, _s, salt) { ground = GroundAt };
            _pos  = feet; _yaw = yaw; _to = feet;
            _rig.Reset(feet, yaw);
            _body = new SwingElephantBody(transform, k == Kind.Calf, _s);
            // Calves keep rig scale entries 19 and 20 at their defaults. Cows draw both at random,
            // entry 19 following the same draw; the matriarch's entry 19 is fixed at 0.55.
            if (k != Kind.Calf)
            {
                float dip = Rand(0.85f, 1.12f), head = k == Kind.Matriarch ? 0.55f : dip * Rand(0.9f, 1.05f);
                _rig.scl[20] = Vector3.one * dip;
                _rig.scl[19] = Vector3.one * head;
            }
            // Compared with Time.time, so the first breath cannot sound before 1–6 s into play.
            _breathAt = Rand(1f, 6f); _earAt = 0f;
            // Order matters: the capsules must exist before PlaceHitbox, and one rig step plus
            // Apply gives the bones a real pose before the hitboxes and looks read them. GoreBody
            // runs last because it binds to the finished bones.
            Hitbox();
            _rig.Step(1f / 60f, 0f);
            _body.Apply(_rig);
            PlaceHitbox();
            LookNow();
            All.Add(this);
            GoreBody();
        }

        // ── RANDOM ────────────────────────────────────────────────────────────
        uint _rs;
        /// <summary>
        /// xorshift with shifts 13, 17 and 5; the top 24 bits times 2^-24 give a float in [0, 1).
        /// </summary>
        float Rand()
        {
            uint x = _rs;
            x ^= x << 13; x ^= x >> 17; x ^= x << 5;
            _rs = x;
            return (x >> 8) * (1f / 16777216f);
        }
        float Rand(float a, float b)    => a + (b - a) * Rand();

        void OnDestroy()
        {
            All.Remove(this);
            _body?.Dispose();
            _gore?.Dispose();
        }

        // A vehicle hull came through the body.
        public void Strike()
        {
            // Unity's overloaded null test, so a second strike on an already destroyed elephant
            // does nothing.
            if (!this) return;
            SwingReplay.Ghost(gameObject);
            Destroy(gameObject);
        }

        // Drop it somewhere else and stop it walking.
        public void Place(Vector3 feet, float yaw)
        {
            if (Dead) return;
            SwingReplay.Touch(transform);
            // The y value is snapped to the ground, and the rig is reset so its legs do not stride
            // over from the old spot.
            _pos = feet; _pos.y = GroundAt(feet); _yaw = yaw;
            _going = false; _speed = 0f; _to = _pos;
            _rig.Reset(_pos, yaw);
        }

        public void Show(bool on)
        {
            if (_body != null) _body.Show(on);
            _gore?.Show(on);
            Hitboxes(on && !Dead);
        }
        public bool Shown => _body != null && _body.Shown;

        // ── BUILT-IN GOALS ────────────────────────────────────────────────────
        float _stopWithin = 0.6f;
        /// <summary>
        /// The stop radius is at least 0.2. With Pace.Still, or a target already inside the radius
        /// (0.5 m away with the default 0.6), _going stays false. Any earlier Face point is
        /// dropped.
        /// </summary>
        public void GoTo(Vector3 to, Pace pace, float stopWithin = 0.6f)
        {
            if (Dead) return;
            _to = to; _pace = pace;
            _stopWithin = Mathf.Max(0.2f, stopWithin);
            _going = pace != Pace.Still && Flat(to - _pos) > _stopWithin;
            _face = null;
        }
        /// <summary>
        /// Keeps the target; Move then eases the speed down to zero at the deceleration rate.
        /// </summary>
        public void Stop()                        { _going = false; }
        public void Face(Vector3 at)              { _face = at; }

        public SkinnedMeshRenderer SkinRenderer => _body == null ? null : _body.Renderer;
        public SwingElephantRig Rig => _rig;
        public Vector3 TrunkTip => _rig == null ? Middle : _rig.TrunkTip;
        public Vector3 Tusks => _body == null ? Mouth
            : (_body.bones[19].position + _body.bones[20].position) * 0.5f
              + _body.bones[5].rotation * new Vector3(0f, -0.16f, 0.9f) * (_a.hk * _s);
        public Vector3 Sole(int leg) => _body == null ? _pos : _body.bones[SwingElephantRig.FootBone(leg)].position;
        public float Size => _s;
        public float Height => _a.H * _s;
        // Multiplier on the hurry pace and on how fast it gets up to it.
        public float paceK = 1f;
        // While ridden: the way it wants its nose (NaN: none).
        public float faceYaw = float.NaN;
        /// <summary>
        /// Set true to keep the full update rate even when far or unseen.
        /// </summary>
        public bool fullRate;

        /// <summary>
        /// The scale is sqrt(max(0.5, Height/2.6)), fixed at 1.08 for calves. At a height of 3.25
        /// the scale is about 1.118, giving 0.89 amble, 1.62 walk and 4.36×paceK hurry in m/s. Any
        /// animal under 1.3 tall gets the floor of about 0.707.
        /// </summary>
        public float PaceSpeed(Pace p)
        {
            float t = Calf ? 1.08f : Mathf.Sqrt(Mathf.Max(0.5f, Height / 2.6f));
            switch (p)
            {
                case Pace.Amble: return 0.8f * t;
                case Pace.Walk:  return 1.45f * t;
                case Pace.Hurry: return 3.9f * t * paceK;
                default: return 0f;
            }
        }

        // Bigger animal, lower voice. Zoo stock is recorded at one size and
        // played on every other, so the pitch is the size.
        float SizePitch => Calf ? 1f : Mathf.Clamp(Mathf.Pow(2.6f / Mathf.Max(1f, Height), 0.3f), 0.85f, 1.1f);

        // Start doing something. The caller points at it and may say how long
        // it lasts.
        Act _act = Act.None;
        /// <summary>
        /// The point handed to Do; each act reads it as its target.
        /// </summary>
        Vector3 _actAt;
        SwingElephant _other;
        float _actT, _actLen;
        /// <summary>
        /// A new act resets the stage and timers. Re-issuing the same act only updates its target,
        /// clears Done and recomputes the length against the time already spent.
        /// </summary>
        public void Do(Act act, Vector3 at, SwingElephant other = null, float seconds = -1f)
        {
            if (Dead) return;
            if (act != _act) { _stage = 0; _stageT = 0f; _actT = 0f; }
            _act = act; _actAt = at; _other = other; _actDone = false;
            _actLen = seconds > 0f ? seconds :
                      act == Act.Trumpet ? 2.4f : act == Act.Sniff ? 4f : act == Act.Touch ? 3f : 9999f;
            // Still subject to the shared voice gap, so the call itself may stay silent.
            if (act == Act.Trumpet) Trumpet();
        }

        // Trumpet; with `now`, however recently it last called.
        public void Trumpet(bool now)
        {
            // Clearing the shared voice gap lets this trumpet sound even right after another call.
            if (now) _voiceAt = 0f;
            Trumpet();
        }

        /// <summary>
        /// Starts high so there is no raised-trunk pose at spawn; Trumpet sets it to 0 and ActStep
        /// holds the pose for 2.2 s of rig time.
        /// </summary>
        float _trumpetT = 99f;
        public void Cry()
        {
            // All voices share _voiceAt, so a cry also holds back any trumpet, rumble or squeal
            // until the gap runs out.
            if (Dead || Time.time < _voiceAt) return;
            _voiceAt = Time.time + Rand(1.2f, 2f);
            Say(Calf ? "elephant_calf_squeal" : "elephant_hurt", 0.9f, 20f, Rand(0.95f, 1.05f));
        }
        public void Trumpet()
        {
            if (Dead || Time.time < _voiceAt) return;
            _voiceAt = Time.time + Rand(3f, 5f);
            Say(Calf ? "elephant_calf_squeal" : "elephant_trumpet", Calf ? 1.15f : 1f,
                Calf ? 12f : 26f, Calf ? 1.05f : Rand(0.95f, 1.04f));
            _trumpetT = 0f;
        }
        public void Rumble()
        {
            if (Dead || Time.time < _voiceAt) return;
            _voiceAt = Time.time + Rand(2f, 4f);
            Say("elephant_rumble", 1f, 15f, Calf ? 1.25f : Rand(0.95f, 1.05f));
        }
        public void Squeal()
        {
            // Does nothing for adults.
            if (Dead || !Calf || Time.time < _voiceAt) return;
            _voiceAt = Time.time + Rand(1.5f, 3f);
            Say("elephant_calf_squeal", 1f, 12f, Rand(0.95f, 1.08f));
        }

        /// <summary>
        /// The hearing radius is scaled by Height/2.6, clamped to 0.5–1.5, so a 5.2-tall elephant
        /// is heard 1.5× as far. Nothing plays unless AnimalHeard passes. Volume gets ±10% jitter,
        /// and pitch is multiplied by the size pitch.
        /// </summary>
        void Say(string name, float scale, float near, float pitch = 1f, Vector3? at = null, float gap = -1f)
        {
            Vector3 p = at ?? Mouth;
            near *= Mathf.Clamp(Height / 2.6f, 0.5f, 1.5f);
            if (!SwingSfx.AnimalHeard(p, near)) return;
            SwingSfx.Animal(name, p, scale * Mathf.Lerp(0.85f, 1.05f, Rand()), near, pitch * SizePitch, gap);
        }

        // ── BODY AND JOINTS ───────────────────────────────────────────────────
        void LateUpdate()
        {
            // Replay drives the bones itself, and a dead body belongs to the gore ragdoll.
            if (_rig == null || Dead || SwingReplay.Replaying) return;
            if (_gore != null && _gore.Limp) return;      // dead, or cowering in its ragdoll
            // Capped so a single long hitch cannot carry it more than 0.1 s of travel.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            float camD = SwingCritterView.Seen(Middle);

            // Far or unseen, the rig is stepped only every 0.1–0.25 s.
            bool seen = _body != null && _body.Renderer != null && _body.Renderer.isVisible;
            // Past 260 m or off-screen, the rig is throttled unless fullRate is set.
            _lowLod = !fullRate && (!seen || camD > 260f);

            // Movement, acts and skin run every frame at real dt so position and timers stay
            // correct; only the rig step below is throttled.
            if (_ridden) MoveRidden(dt); else Move(dt);
            ActStep(dt);
            Skin(dt);
            _accT += dt; _simT += dt;
            // Seen but far waits 0.1 s between steps, unseen waits 0.25 s.
            if (_lowLod && _accT < (seen ? 0.1f : 0.25f)) return;
            // The whole gathered time goes to one step, so the rig catches up rather than falling
            // behind.
            float h = _accT; _accT = 0f;
            Feed(h);
            _rig.Step(h, _simT);
            _body.Apply(_rig);
            Thud();
            PlaceHitbox();
            // While ridden, the hitboxes are turned back off after placement, and in every frame.
            if (_ridden) Hitboxes(false);
            Sounds();
            // At low rate, looks are refreshed only every 15th frame.
            if (!_lowLod || Time.frameCount % 15 == 0) LookNow();
        }

        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

        void Move(float dt)
        {
            float want = 0f;
            Vector3 to = _to - _pos; to.y = 0f;
            float d = to.magnitude;
            // Arrival is tested on flat distance only, so a target above or below still counts.
            if (_going && d <= _stopWithin) _going = false;

            if (_going)
            {
                Vector3 dir = to / Mathf.Max(0.0001f, d);
                // The steer hook gets the straight unit direction; if its answer flattens to
                // nothing, the straight line is used again.
                if (steer != null) dir = steer(this, dir);
                dir.y = 0f;
                if (dir.sqrMagnitude < 1e-6f) dir = to / Mathf.Max(0.0001f, d);
                dir.Normalize();
                // No arriving from an angle, and no trotting halfway over town.
                _yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg + SwingSedation.WeaveDeg(_gore);
                want = PaceSpeed(_pace) * SwingSedation.Pace(_gore);
                float turn = Mathf.Abs(Mathf.DeltaAngle(_rig.Front, _yaw));
                // Full speed while the body is within 25° of the heading, down to 15% at 80° or
                // more. At 52.5° the factor is 0.575.
                want *= Mathf.Lerp(1f, 0.15f, Mathf.InverseLerp(25f, 80f, turn));
                // Speed is capped at 0.7 × the remaining distance with a floor of 0.3, so 2 m from
                // the target the most it can go is 1.4 m/s.
                want = Mathf.Min(want, Mathf.Max(0.3f, d * 0.7f));
            }
            else if (_face != null)
            {
                Vector3 f = _face.Value - _pos; f.y = 0f;
                // 0.04 is 0.2 squared: a face point closer than 0.2 m leaves the heading alone.
                if (f.sqrMagnitude > 0.04f) _yaw = Mathf.Atan2(f.x, f.z) * Mathf.Rad2Deg;
            }
            // Speeding up takes 1.4×paceK m/s² at Hurry and 0.6 otherwise; slowing down takes 0.9,
            // or 2.6 to pull up from a mock charge.
            float accel = want > _speed
                ? (_pace == Pace.Hurry ? 1.4f * paceK : 0.6f)
                : (_act == Act.MockCharge ? 2.6f : 0.9f);
            _speed = Mathf.MoveTowards(_speed, want, accel * dt);

            // It travels along the rig's current Front, not along _yaw, so it walks where the body
            // points while it turns.
            Vector3 v = Quaternion.Euler(0f, _rig.Front, 0f) * Vector3.forward * _speed;
            _pos += v * dt;
            _pos.y = GroundAt(_pos);
            _rig.vel = v; _rig.air = false;
        }

        // Something else is carrying it: it stops making its own decisions,
        // and the rig keeps its legs walking under it.
        public bool Ridden => _ridden;
        /// <summary>
        /// The first call switches it to ridden, drops its goals, keeps its heading and turns the
        /// hitboxes off. A NaN yaw keeps the last ride heading.
        /// </summary>
        public void Drive(Vector3 feet, Vector3 velocity, float yaw = float.NaN, bool air = false)
        {
            if (Dead) return;
            if (!_ridden) { _ridden = true; _going = false; _face = null; _rideYaw = _yaw; Hitboxes(false); }
            _rideAt = feet; _rideV = velocity; _rideAir = air;
            if (!float.IsNaN(yaw)) _rideYaw = yaw;
        }

        // ── DRIVEN SPINES ─────────────────────────────────────────────────────
        // Set by whoever drives it; cleared when it lets go.
        public float spin;
        /// <summary>
        /// Forces the rig's charge input and a tucked trunk while set; Undrive clears it.
        /// </summary>
        public bool charging;

        bool _ridden;
        bool _rideAir;
        Vector3 _rideAt, _rideV;
        float _rideYaw;
        Vector3 _rideVs, _rideVsV; float _rideFs; bool _rideFsSet;

        public void Undrive()
        {
            if (!_ridden) return;
            _ridden = false; _rideAir = false;
            _to = _pos; _going = false;
            Hitboxes(Shown && !Dead);
            _rig.accel = 0f; _rig.spin = 0f;
            faceYaw = float.NaN; spin = 0f; charging = false; fullRate = false;
            _rideFsSet = false;
        }

        // ── STOMP ─────────────────────────────────────────────────────────────
        // `Stomp()` starts one; `StompStrikeIn` is how long before the foot
        // comes down, or -1 when none is under way.
        public bool Stomp()                  => !Dead && _rig != null && _rig.Stomp(-1);
        public float StompStrikeIn
            => Dead || _rig == null || !_rig.Stomping ? -1f : _rig.StompStrikeIn;

        // ── GETTING KICKED ────────────────────────────────────────────────────
        // `side`: -1 left, 0 forward, +1 right. Nothing happens once it is dead.
        public void Toss(float side)
        {
            // Passed straight on to the rig.
            if (Dead || _rig == null) return;
            _rig.Toss(side);
        }

        /// <summary>
        /// Heading comes from faceYaw if set, else from the velocity above 0.3 m/s, else from the
        /// last ride heading. The position is taken exactly as given, and the speed eases toward
        /// the driven speed at 12 m/s².
        /// </summary>
        void MoveRidden(float dt)
        {
            Vector3 v = _rideV; v.y = 0f;
            float sp = v.magnitude;
            if (!float.IsNaN(faceYaw)) { _yaw = faceYaw; _rideYaw = faceYaw; }
            else if (sp > 0.3f) { _yaw = Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg; _rideYaw = _yaw; }
            else if (!float.IsNaN(_rideYaw)) _yaw = _rideYaw;
            _speed = Mathf.MoveTowards(_speed, sp, 12f * dt);
            _pos = _rideAt;
            _rig.air = _rideAir;
            // With no real velocity, the rig still gets a forward velocity from the eased speed so
            // its legs wind down.
            _rig.vel = v.sqrMagnitude > 1e-4f
                     ? v : Quaternion.Euler(0f, _rig.Front, 0f) * Vector3.forward * _speed;
            if (dt > 0f)
            {
                // Forward acceleration is the change between frames of the smoothed velocity (0.12
                // s) along Front. It is zero in the air and on the first ride frame, since Undrive
                // clears _rideFsSet.
                _rideVs = Vector3.SmoothDamp(_rideVs, v, ref _rideVsV, 0.12f, float.PositiveInfinity, dt);
                float f = Vector3.Dot(_rideVs, Quaternion.Euler(0f, _rig.Front, 0f) * Vector3.forward);
                _rig.accel = _rideFsSet && !_rideAir ? (f - _rideFs) / dt : 0f;
                _rideFs = f; _rideFsSet = true;
            }
            _rig.spin = spin;
        }

        // What it wants this frame, in the names its decisions use.
        public float heat;
        /// <summary>
        /// Runs only on rig-step frames, with the gathered time. The current act sets floors:
        /// MockCharge and Trumpet raise alarm to 0.9, Sniff raises curious to 0.6, and Rest and Lie
        /// raise doze to 0.85.
        /// </summary>
        void Feed(float dt)
        {
            _rig.C       = _pos;
            _rig.heading = _yaw;
            _rig.alarm   = Mathf.Max(alarm, _act == Act.MockCharge || _act == Act.Trumpet ? 0.9f : 0f);
            _rig.curious = _act == Act.Sniff ? Mathf.Max(curious, 0.6f) : curious;
            _rig.doze    = _act == Act.Rest || _act == Act.Lie ? Mathf.Max(doze, 0.85f) : doze;
            _rig.heat    = heat;
            _rig.charge  = _act == Act.Charge || charging ? 1f : 0f;
            _rig.look    = look;
            _trumpetT += dt;
        }

        // What it wants, from whoever is driving it.
        public float alarm, curious, doze;
        /// <summary>
        /// Copied into the rig by Feed; Suckle, Sniff and MockCharge also write it and leave it
        /// set.
        /// </summary>
        public Vector3? look;

        // ── WHAT IT IS DOING ──────────────────────────────────────────────────
        int _stage; float _stageT, _chewLen = 4f;
        /// <summary>
        /// Restarts the stage clock; acts move through their stages by comparing _stageT with fixed
        /// lengths.
        /// </summary>
        void Stage(int s) { _stage = s; _stageT = 0f; }

        /// <summary>
        /// The per-frame pose channels are reset first, so each act sets only what it needs and a
        /// finished act leaves no pose behind. Chewing fades at 0.5 per second.
        /// </summary>
        void ActStep(float dt)
        {
            _actT += dt; _stageT += dt;
            var r = _rig;
            r.trunk = SwingElephantRig.TrunkDo.Hang;
            r.chew = Mathf.MoveTowards(r.chew, 0f, dt * 0.5f);
            r.mouth = 0f; r.headPitch = 0f; r.rub = 0f; r.lieTo = 0f;
            // The trumpet pose applies under any act, including none, and charging then overrides
            // only the trunk.
            if (_trumpetT < 2.2f) { r.trunk = SwingElephantRig.TrunkDo.Up; r.mouth = 0.4f; r.headPitch = -10f; }
            if (charging) r.trunk = SwingElephantRig.TrunkDo.Tuck;     // not during MockCharge
            if (_act == Act.None) return;
            // Past its length, an act is flagged done. Only Trumpet, Touch and Sniff also end
            // here, before any act pose is set.
            if (_actT > _actLen)
            {
                _actDone = true;
                if (_act == Act.Trumpet || _act == Act.Touch || _act == Act.Sniff) { _act = Act.None; return; }
            }

            // Spray, dust and charge distances are measured from this head bone.
            var head = _body.bones[5];
            Vector3 fwd = Quaternion.Euler(0f, _rig.Front, 0f) * Vector3.forward;
            Vector3 side = Quaternion.Euler(0f, _rig.Front, 0f) * Vector3.right;
            switch (_act)
            {
                // The hay point drifts ±0.4 size units sideways and ±0.25 up on slow sines phased
                // by _seed, so repeated grabs land in slightly different places.
                case Act.Feed:
                {
                    // Hay at the spot, the trunk wandering a little over it.
                    Vector3 heap = _actAt + side * (Mathf.Sin(_seed + _actT * 0.13f) * 0.4f * _s)
                                          + Vector3.up * (Mathf.Sin(_seed * 3f + _actT * 0.07f) * 0.25f);
                    if (_stage == 0)
                    {
                        r.trunk = SwingElephantRig.TrunkDo.Reach; r.trunkAt = heap; r.headPitch = -12f;
                        Face(_actAt);
                        // Reaching ends once the trunk tip is within 0.35 size units of the hay
                        // after 1.3 s, or at 3 s regardless.
                        if ((_stageT > 1.3f && r.TrunkMiss < 0.35f * _s) || _stageT > 3f)
                        {
                            Stage(1);
                            // Shares _chewAt with the chewing sound below, so a pickup is not
                            // heard right on top of a chew.
                            if (Time.time >= _chewAt)
                                Say("elephant_hay", 0.9f, 5f, Rand(0.95f, 1.06f), TrunkTip);
                        }
                    }
                    else if (_stage == 1)                                     // the trunk comes down with it
                    {
                        r.trunk = SwingElephantRig.TrunkDo.Reach; r.trunkAt = heap + Vector3.down * 0.45f * _s; r.headPitch = -8f;
                        if (_stageT > 0.6f) Stage(2);
                    }
                    else if (_stage == 2)                                     // into the mouth
                    {
                        r.trunk = SwingElephantRig.TrunkDo.Mouth; r.mouth = 0.6f; r.headPitch = -4f;
                        // Each mouthful is chewed for a fresh 3–6 s before the cycle starts again.
                        if (_stageT > 1.1f) { Stage(3); _chewLen = Rand(3f, 6f); }
                    }
                    else                                                      // chewing
                    {
                        r.chew = 1f; r.headPitch = -2f;
                        if (Time.time >= _chewAt && _stageT > 0.3f)
                        {
                            _chewAt = Time.time + Rand(2.6f, 3.6f);
                            Say("elephant_chew", 0.8f, 3.5f, Rand(0.95f, 1.06f));
                        }
                        if (_stageT > _chewLen) Stage(0);
                    }
                    break;
                }
                case Act.Drink:
                {
                    Vector3 water = _actAt;
                    // Drinking cycles through dipping (1.6 s), holding (1.4 s), lifting into the
                    // mouth (1.6 s) and a pause.
                    if (_stage == 0)
                    {
                        r.trunk = SwingElephantRig.TrunkDo.Reach; r.trunkAt = water + Vector3.down * 0.15f;
                        r.headPitch = 9f;
                        Face(_actAt);
                        if (_stageT > 1.6f)
                        {
                            Stage(1);
                            Say("elephant_drink", 0.9f, 5f, Rand(0.95f, 1.06f), TrunkTip);
                        }
                    }
                    else if (_stage == 1)
                    {
                        r.trunk = SwingElephantRig.TrunkDo.Reach; r.trunkAt = water + Vector3.down * 0.15f; r.headPitch = 9f;
                        if (_stageT > 1.4f) Stage(2);
                    }
                    else if (_stage == 2)                                      // up the trunk, into the throat
                    {
                        r.trunk = SwingElephantRig.TrunkDo.Mouth; r.headPitch = -14f; r.mouth = 0.7f;
                        if (_stageT > 1.6f) Stage(3);
                    }
                    else
                    {
                        r.headPitch = -4f;
                        // A new threshold is drawn every frame, so the pause ends on the first
                        // frame a draw falls below the elapsed time, and never later than 1.4 s.
                        if (_stageT > Rand(0.6f, 1.4f)) Stage(0);
                    }
                    break;
                }
                case Act.Spray:
                {
                    Vector3 water = _actAt;
                    // There are only two stages: 1.3 s dipping, then 1.8 s throwing water over the
                    // back, then back to dipping.
                    if (_stage == 0)
                    {
                        r.trunk = SwingElephantRig.TrunkDo.Reach; r.trunkAt = water + Vector3.down * 0.1f; r.headPitch = 8f;
                        if (_stageT > 1.3f) Stage(1);
                    }
                    else if (_stage == 1)                                      // drawn up, then over the back
                    {
                        // The side flips with the sign of a slow sine, so successive sprays can
                        // land on either flank.
                        float side2 = Mathf.Sin(_seed + _actT * 0.5f) > 0f ? 1f : -1f;
                        r.trunk = SwingElephantRig.TrunkDo.Over; r.headPitch = -10f;
                        r.trunkAt = head.position + Vector3.up * 1.1f * _s - fwd * 1.0f * _s + side * side2 * 0.6f * _s;
                        // Water flows only between 0.55 and 1.6 s of the throw. Wetness climbs
                        // 0.55 per second up to 1.
                        if (_stageT > 0.55f && _stageT < 1.6f)
                        {
                            SwingElephantFx.Water(TrunkTip, (_rig.TrunkTipDir + Vector3.up * 0.3f).normalized, 7f * _s, dt);
                            _wet = Mathf.Min(1f, _wet + dt * 0.55f);
                            if (Time.time >= _sprayAt)
                            {
                                _sprayAt = Time.time + Rand(2.2f, 3f);
                                Say("elephant_spray", 1f, 7f, Rand(0.95f, 1.05f), TrunkTip);
                            }
                        }
                        if (_stageT > 1.8f) Stage(0);
                    }
                    break;
                }
                case Act.Dust:
                {
                    Vector3 pile = _actAt;
                    // Like Spray, but throws from the ground ahead of it; a skin wetter than 0.3
                    // throws mud and builds _mud instead of _dust.
                    if (_stage == 0)
                    {
                        r.trunk = SwingElephantRig.TrunkDo.Reach; r.trunkAt = pile + fwd * 0.3f * _s; r.headPitch = 10f;
                        if (_stageT > 1.1f) Stage(1);
                    }
                    else if (_stage == 1)
                    {
                        float side2 = Mathf.Sin(_seed * 2f + _actT * 0.7f) > 0f ? 1f : -1f;
                        r.trunk = SwingElephantRig.TrunkDo.Over; r.headPitch = -6f;
                        r.trunkAt = head.position + Vector3.up * 0.8f * _s - fwd * 0.9f * _s + side * side2 * 0.9f * _s;
                        if (_stageT > 0.35f && _stageT < 0.9f)
                        {
                            SwingElephantFx.Dust(TrunkTip, (_rig.TrunkTipDir + Vector3.up * 0.5f).normalized, 10f * _s, dt, _wet > 0.3f);
                            if (_wet > 0.3f) _mud  = Mathf.Min(1f, _mud  + dt * 0.4f);
                            else             _dust = Mathf.Min(1f, _dust + dt * 0.5f);
                            if (Time.time >= _sprayAt)
                            {
                                _sprayAt = Time.time + Rand(1.8f, 2.4f);
                                Say("elephant_dust", 1f, 6f, Rand(0.95f, 1.05f), TrunkTip);
                            }
                        }
                        if (_stageT > 1.3f) Stage(0);
                    }
                    break;
                }
                case Act.Rub:
                {
                    Vector3 stem = _actAt - _pos; stem.y = 0f;
                    float len = stem.magnitude;
                    // The lean points at the rubbing spot, with a length of the distance minus 0.9
                    // size units, clamped to 0..0.35. At size 1 with the spot 1.1 m away, it leans
                    // 0.2 m.
                    r.rubWay = len > 1e-3f ? stem / len * Mathf.Clamp(len - 0.9f * _s, 0f, 0.35f * _s) : Vector3.zero;
                    r.rub = 1f; r.headPitch = 4f;
                    if (Time.time >= _rubAt)
                    {
                        _rubAt = Time.time + Rand(2.6f, 3.4f);
                        Say("elephant_rub", 0.9f, 5f, Rand(0.95f, 1.05f), _actAt + Vector3.up * 1.4f);
                    }
                    break;
                }
                case Act.Rest:       r.headPitch = 4f; break;
                case Act.Lie:        r.lieTo = 2f;     break;
                case Act.Suckle:
                    r.trunk = SwingElephantRig.TrunkDo.Suckle; r.headPitch = -28f;
                    // A zero point leaves look unchanged.
                    if (_actAt != Vector3.zero) look = _actAt;
                    break;
                case Act.Touch:                     // their tips meet
                {
                    // For the first 1.5 s the trunk aims at the other's mouth, then above its
                    // middle. With no partner, or a dead one, the given point is used.
                    Vector3 there = _other != null && !_other.Dead
                        ? (_stageT < 1.5f ? _other.Mouth : _other.Middle + Vector3.up * 0.5f * _other.Size)
                        : _actAt;
                    r.trunk = SwingElephantRig.TrunkDo.Reach; r.trunkAt = there; r.headPitch = -4f;
                    // A 0.05 s window, so the rumble gets only a frame or so to fire and the
                    // shared voice gap can still skip it.
                    if (_stageT > 0.8f && _stageT < 0.85f) Rumble();
                    break;
                }
                case Act.Sniff:
                    r.trunk = SwingElephantRig.TrunkDo.Sniff; r.trunkAt = _actAt; r.headPitch = -8f;
                    look = _actAt;
                    break;
                case Act.MockCharge:
                    look = _actAt;
                    break;
                case Act.Charge:
                    r.trunk = SwingElephantRig.TrunkDo.Tuck;
                    // Re-aimed every frame. GoTo also clears any face point, so the heading
                    // follows the chase.
                    Vector3 at2 = chargeAt != null ? chargeAt() : _actAt;
                    GoTo(at2, Pace.Hurry, 0.4f);
                    // Reached when the head is within 2.6 size units of the target on the flat and
                    // less than 2.5 m apart in height.
                    if (Flat(at2 - head.position) < 2.6f * _s && Mathf.Abs(at2.y - _pos.y) < 2.5f)
                    {
                        Reached?.Invoke(this);
                        _act = Act.None; _actDone = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Gets the elephant and the straight unit direction to its target; Move flattens and
        /// normalises the answer.
        /// </summary>
        public Func<SwingElephant, Vector3, Vector3> steer;   // someone else's wishes about where it goes

        /// <summary>
        /// A NaN water top means no water here. Wading rises to 1 at 2 per second in water and
        /// falls to 0 over 70 s out of it.
        /// </summary>
        void Skin(float dt)
        {
            float top = SwingElephantHerd.WaterTopAt(_pos);
            if (!float.IsNaN(top) && top > _pos.y + 0.05f)
            {
                _wade = Mathf.MoveTowards(_wade, 1f, dt * 2f);
                // While wading is still rising, the line restarts at the current depth + 0.06;
                // once at 1 it only climbs, and it is capped at depth + 0.12. At size 1 in 0.8 m
                // of water, it ends up between 0.86 and 0.92.
                _wadeLine = Mathf.Max(_wadeLine * (_wade < 0.99f ? 0f : 1f), (top - _pos.y) / _s + 0.06f);
                _wadeLine = Mathf.Min(_wadeLine, (top - _pos.y) / _s + 0.12f);
                _dust = Mathf.Max(0f, _dust - dt * 0.15f);
                _mud  = Mathf.Max(0f, _mud  - dt * 0.1f);
            }
            else _wade = Mathf.Max(0f, _wade - dt / 70f);
            bool lit = SwingTimeOfDay.LampNight < 0.5f;
            // Full wetness dries in 80 s while LampNight is below 0.5 and in 160 s otherwise. Dust
            // and mud also wear off faster while wet: at wetness 1, dust falls about 0.25 per
            // second.
            _wet  = Mathf.Max(0f, _wet  - dt / (lit ? 80f : 160f));
            _dust = Mathf.Max(0f, _dust - dt * (1f / 900f + 0.25f * _wet));
            _mud  = Mathf.Max(0f, _mud  - dt * (1f / 1200f + 0.15f * _wet));
        }

        /// <summary>
        /// Applied at once, not on the next throttled refresh.
        /// </summary>
        public void SetSkin(float wet, float dust, float mud) { _wet = wet; _dust = dust; _mud = mud; LookNow(); }

        // Its looks, and when it may next make each sound.
        float _pink, _age, _breathAt, _earAt, _voiceAt, _chewAt, _rubAt, _sprayAt, _stepAt;
        bool _lowLod;

        void LookNow()
        {
            if (_body == null) return;
            _body.Look(_wet, _wadeLine, _wade, _dust, _mud, 1f * _a.s, _seed,
                       Calf ? 1f : 0f, _pink, _age);
        }

        /// <summary>
        /// The rig reports a leg index, or a negative value for none. Values below 4 raise six
        /// puffs at that one foot; 4 or more raise three puffs at each of the four feet, larger for
        /// a single foot.
        /// </summary>
        void Thud()
        {
            int leg = _rig.Thud;
            if (leg < 0) return;
            float s = Mathf.Max(0.4f, _a.s * _s);
            for (int i = 0; i < 4; i++)
            {
                if (leg < 4 && i != leg) continue;
                Vector3 sole = _body.bones[SwingElephantRig.FootBone(i)].position;
                sole.y = GroundAt(sole) + 0.05f;
                string surface = SurfaceAt(sole);
                // Feet in water splash at the water surface instead of raising dust.
                if (surface == "elephant_step_water")
                    SwingElephantFx.Splash(new Vector3(sole.x, SwingElephantHerd.WaterTopAt(sole), sole.z), _s * 1.4f);
                else
                {
                    bool mud = surface == "elephant_step_mud";
                    int puffs = leg < 4 ? 6 : 3;
                    for (int p = 0; p < puffs; p++)
                    {
                        Vector3 ring = Quaternion.Euler(0f, p * 360f / puffs + _seed * 40f, 0f) * Vector3.forward;
                        SwingElephantFx.Dust(sole + ring * (0.3f * s), (ring + Vector3.up * 0.35f).normalized,
                                             (leg < 4 ? 40f : 25f) * s, 0.1f, mud);
                    }
                }
            }
        }

        /// <summary>
        /// Nothing plays past 90 m from the main camera. Footfalls need a landed foot within 45 m,
        /// ear flaps need 30 m and breath needs 14 m.
        /// </summary>
        void Sounds()
        {
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 cp = cam.transform.position;
            float camD = (cp - _pos).magnitude;
            if (camD > 90f) return;
            for (int i = 0; i < 4; i++)
            {
                if (!_rig.landed[i] || camD > 45f) continue;
                int bone = SwingElephantRig.FootBone(i);
                Vector3 sole = _body.bones[bone].position;
                // Soles are set at the body's own height, not the ground under each foot.
                sole.y = _pos.y + 0.05f;
                string surface = SurfaceAt(sole);
                float hard = _rig.landedHard;
                if (surface == "elephant_step_water")
                    SwingElephantFx.Splash(new Vector3(sole.x, SwingElephantHerd.WaterTopAt(sole), sole.z), _s * (0.6f + 0.6f * hard));
                // Louder for harder landings and quieter for a calf, with the hearing range
                // growing with size up to 1.5×.
                SwingSfx.Animal(surface, sole, Mathf.Lerp(0.55f, 1f, hard)
                    * (Calf ? 0.55f : 1f) * Mathf.Lerp(0.9f, 1.05f, Rand()),
                    Calf ? 4f : 7f * Mathf.Clamp(Height / 2.6f, 1f, 1.5f), Calf ? 1.18f : Rand(0.95f, 1.03f) * SizePitch, 0.05f);
            }
            if (camD > 30f) return;
            if (_rig.Breathed && Time.time >= _breathAt && camD < 14f)
            {
                _breathAt = Time.time + Rand(5f, 9f);
                Say("elephant_breath", 0.8f, 3f, Calf ? 1.25f : Rand(0.94f, 1.04f), TrunkTip);
            }
            if (_rig.EarSlap > 0.15f && Time.time >= _earAt)
            {
                _earAt = Time.time + Rand(0.9f, 1.6f);
                Say("elephant_ear_flap", Mathf.Lerp(0.5f, 1f, _rig.EarSlap), 5f, Calf ? 1.2f : 1f,
                    _body.bones[5].position);
            }
        }

        /// <summary>
        /// Checked in order: water just at or above the sole, then a wallow or a skin muddier than
        /// 0.4, then the yard, else hard ground. The returned names are sound names, and Thud and
        /// Sounds compare them.
        /// </summary>
        string SurfaceAt(Vector3 at)
        {
            float top = SwingElephantHerd.WaterTopAt(at);
            if (!float.IsNaN(top) && top > at.y - 0.02f) return "elephant_step_water";
            if (SwingElephantHerd.InWallow(at) || _mud > 0.4f) return "elephant_step_mud";
            if (SwingElephantHerd.InYard(at)) return "elephant_step_sand";
            return "elephant_step_hard";
        }

        // The ground this elephant walks on: the hook if one is set, else the herd's.
        public Func<Vector3, float> groundHook;
        /// <summary>
        /// Also handed to the rig and the gore body, so all three agree on the ground.
        /// </summary>
        public float GroundAt(Vector3 w) => groundHook != null ? groundHook(w) : SwingElephantHerd.GroundAt(w);

        // Statics are cleared for a fresh play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { All.Clear(); _plans.Clear(); _callsSaid = false; }

        // How much it can take, by mass.
        public static float LifeOf(float kg) => Mathf.Clamp(100f * Mathf.Sqrt(kg / 80f) * 0.82f, 120f, 780f);

        /// <summary>
        /// Keyed by height rounded to the nearest 1/20 unit, so a height of 3.24 gives key 65, and
        /// elephants within about 5 cm of each other share one plan.
        /// </summary>
        static readonly Dictionary<int, SwingBodyPlan> _plans = new Dictionary<int, SwingBodyPlan>(4);
        /// <summary>
        /// Calls are registered only once per session, no matter how many elephants are built.
        /// </summary>
        static bool _callsSaid;

        // The plan's joint indices.
        static class Joints
        {
            /// <summary>
            /// Each side's leg uses four consecutive slots after its constant (5–8, 9–12, 13–16,
            /// 17–20), which ReadJoints fills from the bones.
            /// </summary>
            public const int Pelvis=0, Loin=1, Chest=2, Neck=3, Head=4;
            public const int ShL=5, ShR=9, HipL=13, HipR=17;
            public const int Tail0=21, Tail1=22, Tail2=23;
            public const int K0=24, K1=25, K2=26, K3=27;
        }

        static void Calls()
        {
            if (_callsSaid) return;
            _callsSaid = true;
            SwingBodyImpacts.CallsFor("an elephant", new SwingBodyImpacts.Calls {
                hurt = "elephant_hurt", death = "elephant_death", air = "elephant_trumpet",
                near = 24f, refKg = 4000f });
            SwingBodyImpacts.CallsFor("an elephant calf", new SwingBodyImpacts.Calls {
                hurt = "elephant_calf_squeal", death = "elephant_calf_squeal", air = "elephant_calf_squeal",
                near = 12f, pitch = 1.05f, refKg = 380f });
        }

        // The gore body: one plan per size, shared, driven by this elephant's bones.
        void GoreBody()
        {
            // Mass grows with the cube of size, so a size-1.2 elephant weighs 1.728 times its
            // anatomy mass.
            Calls();
            float h = _a.H * _s;
            float kg = _a.kg * _s * _s * _s;
            int key = Mathf.RoundToInt(h * 20f);
            if (!_plans.TryGetValue(key, out SwingBodyPlan body))
                _plans[key] = body = SwingBodyPlan.Elephant(Calf ? "an elephant calf" : "an elephant", h, kg);
            _gore = new SwingGoreBody(body, transform, body.name, -1f)
                { keeper = this, coat = new Color(0.42f, 0.4f, 0.38f), corpseStays = true, cheap = false };
            // Life is 82 × sqrt(kg/80), clamped to 120–780: 4000 kg gives about 580, and 380 kg
            // about 179.
            _gore.lifeMax = _gore.life = LifeOf(kg);
            _gore.ReadNodes = ReadJoints;
            _gore.Takes = () => Takes;
            _gore.OnDied = (b, his) => Die(his);
            _gore.OnLimp = GoreLimp;
            _gore.OnHurt = b => { _rig.Flinch(1f); Hurt?.Invoke(this); };
            // Once the corpse is gone, the skinned body is hidden and the colliders switched off.
            _gore.OnGone = b => { if (_body != null) _body.Show(false); Hitboxes(false); };
            _gore.Skin = _body != null ? _body.Renderer : null;
            _gore.GroundAt = GroundAt;
            // Shoves from the ragdoll move the elephant's own feet position.
            _gore.Shoved = d => _pos += d;

            // Each bone is driven by the segment between two of the plan's joints.
            for (int i = 0; i < _boneSeg.Length; i++) _boneSeg[i] = new Vector2Int(-1, -1);
            // Each call records the joint pair for that bone and registers the bone with the gore
            // body; bones left at -1 are not registered.
            Seg(0, 0, 1, true);
            Seg(1, 0, 1, true);
            Seg(2, 1, 2, true);
            Seg(3, 2, 3, true);
            Seg(4, 2, 3, false);
            foreach (int b in new[] { 5, 6, 7, 8, 9, 10, 19, 20, 39, 40 }) Seg(b, 3, 4, false);
            for (int i = 0; i < 8; i++)
            {
                // Bones 11–18 follow the trunk chain in pairs: Head to K0, K0 to K1, K1 to K2 and
                // K2 to K3.
                int b = 11 + i, p = i < 2 ? 4 : i < 4 ? 24 : i < 6 ? 25 : 26;
                Seg(b, p, p == 4 ? 24 : p + 1, false);
            }
            for (int s = 0; s < 2; s++)
            {
                // Per side, one bone follows Chest to Neck; three follow slots 5–8 or 9–12; three
                // follow slots 13–16 or 17–20.
                int hip = s == 0 ? 5 : 9, hipI = s == 0 ? 22 : 26, kneeI = s == 0 ? 21 : 25, eye = s == 0 ? 29 : 32;
                Seg(kneeI, 2, 3, true);
                Seg(hipI,     hip,   hip + 1,  false);
                Seg(hipI + 1, hip + 1, hip + 2, false);
                Seg(hipI + 2, hip + 2, hip + 3, false);
                int lid = s == 0 ? 13 : 17;
                Seg(eye,     lid,     lid + 1, false);
                Seg(eye + 1, lid + 1, lid + 2, false);
                Seg(eye + 2, lid + 2, lid + 3, false);
            }
            // Bones 35 and 36 follow Tail0 to Tail1; bones 37 and 38 follow Tail1 to Tail2.
            for (int i = 0; i < 4; i++) Seg(35 + i, i < 2 ? 21 : 22, i < 2 ? 22 : 23, false);
            Seg(41, 0, 1, true);
            Seg(42, 0, 1, true);
            Seg(43, 1, 2, true);
            Seg(44, 1, 2, true);
            Seg(45, 3, 4, false);
        }
        readonly Vector2Int[] _boneSeg = new Vector2Int[46];
        void Seg(int bone, int a, int b, bool trunk = false)
        { _boneSeg[bone] = new Vector2Int(a, b); _gore.Drive(_body.bones[bone], a, b, trunk); }

        /// <summary>
        /// Fills the plan's joints from the current bone positions. Each leg's last joint sits
        /// beyond its final bone by the foot length along that bone's forward. The tail tip sits a
        /// quarter tail length past bone 38, and the trunk tip comes from the rig when one exists.
        /// </summary>
        void ReadJoints(Vector3[] n)
        {
            var bb = _body.bones;
            n[Joints.Pelvis] = bb[1].position; n[Joints.Loin] = bb[2].position; n[Joints.Chest] = bb[3].position;
            n[Joints.Neck]   = bb[4].position;
            n[Joints.Head]   = bb[5].TransformPoint(new Vector3(0f, 0.02f, 0.22f) * _a.hk);
            for (int j = 0; j < 2; j++)
            {
                int hip = j == 0 ? 5 : 9, heel = j == 0 ? 22 : 26;
                for (int i = 0; i < 3; i++) n[hip + i] = bb[heel + i].position;
                n[hip + 3] = bb[heel + 2].position + bb[heel + 2].forward * (_a.FootF * _s);
                int lid = j == 0 ? 13 : 17, geb = j == 0 ? 29 : 32;
                for (int i = 0; i < 3; i++) n[lid + i] = bb[geb + i].position;
                n[lid + 3] = bb[geb + 2].position + bb[geb + 2].forward * (_a.FootH * _s);
            }
            n[Joints.Tail0] = bb[35].position; n[Joints.Tail1] = bb[37].position;
            Transform tail = bb[38]; n[Joints.Tail2] = tail.position + tail.forward * (_a.tailLen * _s * 0.25f);
            n[Joints.K0] = bb[13].position; n[Joints.K1] = bb[15].position; n[Joints.K2] = bb[17].position;
            n[Joints.K3] = _rig != null ? _rig.TrunkTip : bb[18].position;
        }

        /// <summary>
        /// The gore body takes hits only while this object is active and shown, no cutscene is
        /// playing and it is not ridden.
        /// </summary>
        bool Takes => this != null && isActiveAndEnabled && _body != null && _body.Shown
            && !SwingCutscene.Playing && !_ridden;

        void Die(bool his)
        {
            // Guarded, so the Died event fires only once.
            if (Dead) return;
            Dead = true; KilledByHim = his;
            _act = Act.None; _going = false;
            Hitboxes(false);
            Died?.Invoke(this, his);
        }

        void GoreLimp(SwingGoreBody g, bool on)
        {
            // Going limp halts it and drops the colliders; LateUpdate skips it until the gore body
            // lets go.
            if (on)
            {
                _going = false; _speed = 0f;
                Hitboxes(false);
                return;
            }
            // Carried on where the body ended up, not where it stood.
            Vector3 at = g.RootNow; at.y = GroundAt(at); _pos = at; _yaw = g.FacingNow;
            // The rig is reset at the ragdoll's last spot and facing, so the legs start from
            // there; it trumpets on getting up.
            _rig.Reset(_pos, _yaw);
            Hitboxes(true);
            Trumpet();
        }

        // ── HITBOXES ──────────────────────────────────────────────────────────
        readonly CapsuleCollider[] _hbLegs = new CapsuleCollider[4];
        Rigidbody _rb;
        CapsuleCollider _hbBody, _hbHead;
        float _s = 1f;

        // One rigid capsule per mass here: body, head, and one per leg. The
        // trunk has no collider. Kinematic, and hand-positioned every frame
        // off the skinned bones.
        void Hitbox()
        {
            // Kinematic, so it pushes but is never pushed. Its mass of at least 200 scales down
            // the shove in OnCollisionEnter.
            _rb = gameObject.AddComponent<Rigidbody>();
            _rb.isKinematic = true; _rb.useGravity = false;
            _rb.interpolation = RigidbodyInterpolation.None;
            _rb.mass = Mathf.Max(200f, _a.kg * _s * _s * _s);
            Transform box = new GameObject("Hitbox").transform;
            CapsuleCollider Make(string n)
            {
                var c = new GameObject(n).AddComponent<CapsuleCollider>();
                // Axis 2 is local Z, which matches the LookRotation in Capsule.
                c.transform.SetParent(box, false); c.direction = 2;
                return c;
            }
            box.SetParent(transform, false);
            _hbBody = Make("Barrel"); _hbHead = Make("Head");
            for (int i = 0; i < 4; i++) _hbLegs[i] = Make("Leg " + i);
        }

        /// <summary>
        /// Matches a new collider's default enabled state, so the first call with true does
        /// nothing.
        /// </summary>
        bool _hitboxOn = true;
        void Hitboxes(bool on)
        {
            if (_hitboxOn == on) return;
            _hitboxOn = on;
            if (_hbBody != null) _hbBody.enabled = on;
            if (_hbHead != null) _hbHead.enabled = on;
            for (int i = 0; i < 4; i++) if (_hbLegs[i] != null) _hbLegs[i].enabled = on;
        }

        /// <summary>
        /// World sizes are divided by the x component of the lossy scale so the radius and height
        /// come out right under a scaled parent.
        /// </summary>
        void PlaceHitbox()
        {
            if (_hbBody == null || _body == null) return;
            var bb = _body.bones;
            Vector3 ls = transform.lossyScale;
            float inv = ls.x > 1e-5f ? 1f / ls.x : 1f;
            // The barrel runs from the chest back to the pelvis.
            Vector3 ribA = bb[3].TransformPoint(new Vector3(0f, -0.15f, 0.25f) * _a.s);
            // Leg capsules run from the second leg bone to 70% of the foot length past the third.
            Vector3 ribB = bb[1].TransformPoint(new Vector3(0f, -0.1f, -0.35f) * _a.s);
            Capsule(_hbBody, ribA, ribB, 0.6f * _a.s * _s, inv);
            Vector3 neckB = bb[4].position;
            Vector3 jawC  = bb[5].TransformPoint(new Vector3(0f, -0.1f, 0.35f) * _a.hk);
            Capsule(_hbHead, neckB, jawC, 0.36f * _a.hk * _s, inv);
            for (int i = 0; i < 4; i++)
            {
                int s = SwingElephantRig.LegBone(i);
                Vector3 a = bb[s + 1].position;
                Vector3 b = bb[s + 2].position + bb[s + 2].forward * ((i < 2 ? _a.FootF : _a.FootH) * _s * 0.7f);
                Capsule(_hbLegs[i], a, b, 0.18f * _a.s * _s, inv);
            }
        }

        /// <summary>
        /// Height includes both end caps: ends 1.5 apart with radius 0.18 give a height of 1.86.
        /// Coincident ends fall back to pointing forward.
        /// </summary>
        static void Capsule(CapsuleCollider c, Vector3 a, Vector3 b, float r, float inv)
        {
            Vector3 d = b - a; float l = d.magnitude;
            if (l < 1e-4f) d = Vector3.forward; else d /= l;
            c.transform.SetPositionAndRotation((a + b) * 0.5f, Quaternion.LookRotation(d, Vector3.up));
            c.radius = r * inv; c.height = (l + 2f * r) * inv; c.center = Vector3.zero;
        }

        // Heavy moving bodies that hit it: the shove is scaled by their mass
        // and scaled down by its own.
        void OnCollisionEnter(Collision c)
        {
            // Only dynamic bodies of 250 kg or more count, and only at a flat closing speed of at
            // least 3 m/s.
            if (c == null || c.rigidbody == null || c.rigidbody.isKinematic || c.rigidbody.mass < 250f) return;
            Vector3 push = -c.relativeVelocity; push.y = 0f;
            if (push.magnitude < 3f || _gore == null) return;
            // The shove is the closing velocity × min(1, mass/1200) × min(1, 1500/own mass) × 2. A
            // 1000 kg car at 10 m/s into a 4000 kg elephant gives 10 × 0.833 × 0.375 × 2 ≈ 6.25.
            if (SwingAnimals.CarHitNow(_gore))
                _gore.CarStruck(c.rigidbody.transform,
                    push * Mathf.Min(1f, c.rigidbody.mass / 1200f)
                         * Mathf.Min(1f, 1500f / Mathf.Max(1f, _rb.mass)) * 2f,
                    SwingDriver.Active);
        }
    }
}
