/*
 * Runs a hand-rolled flight model for one helicopter and moves her Rigidbody to match it with
 * MovePosition and MoveRotation, so the physics engine never pushes her itself. Update reads
 * keyboard and gamepad once per frame for every instance. It boards the nearest settled
 * helicopter, or feeds stick, collective and pedals to the one being flown. FixedUpdate then steps
 * that model in sub-steps through Ground and Collide, which turn hard contacts into a Bump, a
 * BladeStrike or a Crash. A crash puts her in Wreck mode, where StepWreck lets her fall, sink or
 * be dragged until Respawn returns her to her home pose. The pilot, his body, his input and the
 * camera live in static fields, so only one helicopter is flown at a time, and LateUpdate and
 * OnGUI draw that one's sound, landing lamp, camera and HUD.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// Makes a helicopter flyable. He boards a parked one and flies her on collective, cyclic and pedals. He
    /// leaves her on the ground or bails out. This file also owns her contact with the ground, walls, the sea
    /// and her own rotor sweep, plus the shot-down fall, the wreck and the respawn.
    /// </summary>
    [DefaultExecutionOrder(995)]
    public sealed class SwingHeliFlight : MonoBehaviour
    {
        /// <summary>
        /// Tug halves the web pull and then divides it by this before adding it to her velocity, so
        /// a pull of 13.52 becomes 1 m/s.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Found on this object in Start when left empty. FixedUpdate does nothing while it is
        /// missing.
        /// </summary>
        public SwingHeliRig rig;
        /// <summary>
        /// While false, Nearest never offers her for boarding, and WhyNot blames whoever else is
        /// flying her.
        /// </summary>
        public bool boardable = true;
        public string label = "HELICOPTER";
        /// <summary>
        /// StepWreck calls Respawn only while this is set. An unmanned helicopter left alone for a
        /// minute respawns whatever its value.
        /// </summary>
        public bool respawns = true;
        /// <summary>A wreck stays this many seconds before she goes back where she lives.</summary>
        public const float WreckStays = 80f;
        public const float Mass = 3000f;

        // ---- flight numbers ---------------------------------------

        /// <summary>Collective at a hover.</summary>
        const float Hover = 0.6f;
        /// <summary>
        /// Lowest collective pitch. She rests at this on the ground, and in flight the wanted pitch
        /// is never clamped below it.
        /// </summary>
        const float FlatPitch = 0.12f;
        /// <summary>
        /// Climb rate in m/s at full up collective. Full down collective sinks at MaxSink high up,
        /// easing to 2.2 m/s near the ground.
        /// </summary>
        const float MaxClimb = 9.5f;
        const float MaxSink = 8f;
        /// <summary>
        /// Pitch and roll in degrees at full cyclic deflection.
        /// </summary>
        const float MaxPitch = 24f;
        const float MaxRoll = 34f;
        /// <summary>
        /// Seconds for the rotor to travel the whole 0 to 1 range: MoveTowards uses dt/SpoolUp when
        /// rising and dt/SpoolDown when falling, so spin-up takes 3.6 s and run-down 11 s.
        /// </summary>
        const float SpoolUp = 3.6f;
        const float SpoolDown = 11f;
        /// <summary>Height under which the ground adds lift.</summary>
        const float GroundEffect = 9f;
        /// <summary>Sink speed on to the ground that is a crash.</summary>
        const float CrashDown = 8.5f;
        /// <summary>
        /// A touchdown sinking faster than this but no faster than CrashDown is a Bump, scaled by
        /// where the speed falls between the two.
        /// </summary>
        const float HardDown = 3.2f;
        /// <summary>
        /// Speed into a wall, along its normal, above which Collide crashes her instead of bumping.
        /// </summary>
        const float CrashInto = 7.5f;
        /// <summary>How far across a door may be from him for him to board her.</summary>
        const float Reach = 2.7f;
        /// <summary>
        /// Height of her pivot above the ground while she lies as a wreck.
        /// </summary>
        const float WreckBelly = 0.92f;
        /// <summary>
        /// Sliding deceleration in m/s² on the ground: HaulGrip while a web hauls her, WreckGrip
        /// while a dragged wreck lands.
        /// </summary>
        const float HaulGrip = 4.4f;
        const float WreckGrip = 7f;
        /// <summary>
        /// Upper limit on the upward part of a single web pull, in m/s.
        /// </summary>
        const float MaxHeave = 3.5f;
        /// <summary>
        /// RayHit drops her at once when her centre lies further than this from the ray, or this
        /// far before its start or past its limit.
        /// </summary>
        const float HoldReach = 7.5f;

        /// <summary>
        /// Idle is parked and left to whoever owns the rig; Flying has him at the controls;
        /// Unmanned flies on after he bails; Falling is the shot-down descent; Wreck lasts until
        /// Respawn.
        /// </summary>
        enum Mode { Idle, Flying, Unmanned, Falling, Wreck, Hauled }   // Hauled: a web is pulling her
        Mode _mode = Mode.Idle;

        Rigidbody _body;
        Transform _bodyT;
        /// <summary>
        /// The body's rotation and position relative to the model pose, captured in TakePose. Place
        /// applies them so the Rigidbody keeps the offset it had from this transform.
        /// </summary>
        Quaternion _offRot = Quaternion.identity;
        Vector3 _offPos;            // the body's pose in ours

        // The physical model. Fixed-rate; the body follows by MovePosition.
        Vector3 _pos, _vel;
        Quaternion _rot = Quaternion.identity;
        /// <summary>
        /// Degrees. _rot is always rebuilt as Euler(_pitch, _yaw, -_roll), so a positive _roll
        /// matches a positive roll-right cyclic.
        /// </summary>
        float _pitch, _roll, _yaw;
        /// <summary>
        /// Rotor speed as a fraction, 0 stopped and 1 full. It is also shown as ROTOR % on the HUD.
        /// </summary>
        float _yawRate, _rpm;
        /// <summary>Blade strikes so far; at 1 she crashes.</summary>
        float _bladeHurt;
        /// <summary>Whether her skids are on something.</summary>
        bool _onGround;
        /// <summary>
        /// Eased towards the wanted pitch at 1.7 per second. Thrust scales with _c / Hover.
        /// </summary>
        float _c = FlatPitch;                 // collective pitch
        /// <summary>
        /// Lift gain smoothed with a time constant of about 1.4 s. The wanted collective divides by
        /// it, so extra lift from speed or ground effect is only trimmed out gradually.
        /// </summary>
        float _liftEase = 1f;
        /// <summary>
        /// Height of her underside over ground or sea. It is 99 when nothing lies within 70 m
        /// below.
        /// </summary>
        float _agl = 99f;
        /// <summary>
        /// While set, this script writes rotor speed, lights, downwash and sound. HandBack clears
        /// it and restores what TakeOver saved.
        /// </summary>
        bool _rotorMine;            // the rotor and lights are ours, not the rig owner's

        /// <summary>
        /// _lightsWere and _washWas are saved the first time TakeOver claims the rig. _sounding
        /// records whether the rotor loop is playing so it can be silenced once.
        /// </summary>
        bool _lightsWere, _washWas, _sounding;
        /// <summary>Her searchlight and lamps as they were before he took her.</summary>
        bool _searchWas;
        bool _searchLampWas, _noseLampWas;

        // ---- pilot ---------------------------------------------------------

        Vector2 _cyc;               // pitch-forward, roll-right
        /// <summary>
        /// Attitude bias, in degrees, built up during a hands-off hover to cancel slow drift. It
        /// decays to zero while he holds the stick.
        /// </summary>
        Vector2 _trim;
        float _coll;                // -1 .. 1 : + climbs
        float _ped;                 // -1 .. 1 : + turns right
        /// <summary>How long she has flown with nobody at the controls.</summary>
        float _alone;

        // ---- where she lives and how she ended up there -------------------

        Transform _homeParent;
        Vector3 _homeLocal;
        Quaternion _homeLocalRot = Quaternion.identity;
        bool _homeHas;

        /// <summary>
        /// Time the wreck began. When a dragged wreck slides into the sea this restarts, so the
        /// sinking runs its full 8 s.
        /// </summary>
        float _wreckAt;
        float _fallAt;
        /// <summary>
        /// Yaw rate in degrees per second that a falling helicopter spins towards.
        /// </summary>
        float _spinTo;
        /// <summary>
        /// Random attitude a land wreck settles at: a roll of 9 to 26 degrees either way and a
        /// pitch of -7 to 5.
        /// </summary>
        float _lieRoll, _liePitch;
        bool _wreckSea;
        /// <summary>
        /// Set once a land wreck has found ground or fallen for 7 s; after that StepWreck stops
        /// moving her.
        /// </summary>
        bool _rested;
        /// <summary>
        /// Keeps the rotor sound playing in LateUpdate after he leaves, until HandBack clears it.
        /// </summary>
        bool _heard;
        /// <summary>
        /// Position and smoothed velocity measured by Watch while she is parked. These let boarding
        /// and takeover see her moving when someone else flies her.
        /// </summary>
        Vector3 _seenPos, _seenVel;
        bool _seenHas;
        /// <summary>
        /// Counts collision passes. Even counts run the blade-tip test, and each count turns the
        /// six test points by 23 degrees so they sweep the whole disc.
        /// </summary>
        int _bladeTick;
        /// <summary>
        /// Ensures the dynamic light probe is attached only once.
        /// </summary>
        bool _probed;
        RigidbodyInterpolation _interpWas;
        /// <summary>
        /// Seconds spent in Hauled mode. HaulStep parks her after 30 s whether or not she has
        /// stopped.
        /// </summary>
        float _haulT;
        /// <summary>
        /// True while a web drags her wreck about, so StepWreck keeps moving her after the first 9
        /// s.
        /// </summary>
        bool _wreckDrag;
        /// <summary>
        /// Starts at -9 so neither the 0.25 s bump cooldown nor the 0.3 s blade-strike cooldown can
        /// hold back the first event after load.
        /// </summary>
        float _bumpAt = -9f;
        float _strikeAt = -9f;
        Vector3 _restNormal = Vector3.up;
        /// <summary>
        /// Renderers hidden once a sea wreck has sunk. Respawn turns them back on.
        /// </summary>
        readonly List<Renderer> _wreckHid = new List<Renderer>();
        Vector3 _groundNormal = Vector3.up;

        /// <summary>
        /// Every helicopter between Awake and OnDestroy. Nearest and Refused scan this list.
        /// </summary>
        public static readonly List<SwingHeliFlight> All = new List<SwingHeliFlight>();

        /// <summary>
        /// Layer mask for every query in this file: all layers except 2, 5, 6 and 30.
        /// </summary>
        static readonly int Env = ~((1 << 2) | (1 << 5) | (1 << 6) | (1 << 30));
        /// <summary>
        /// Step-out points in her frame, tried in order. The first with ground beneath it within
        /// reach is where he lands.
        /// </summary>
        static readonly Vector3[] StepOut =
        {
            new Vector3(2.2f, -1.627f + 0.2f, 2.1f),
            new Vector3(-2.2f, -1.627f + 0.2f, 2.1f),
            new Vector3(0f, -1.627f + 0.2f, 5.6f),
            new Vector3(2.2f, -1.627f + 0.2f, 0.4f),
        };
        /// <summary>
        /// Door points in her frame. Boarding measures his horizontal distance to the nearest one.
        /// </summary>
        static readonly Vector3[] Doors =
        {
            new Vector3(1.25f, -0.6f, 2.1f),
            new Vector3(-1.25f, -0.6f, 2.1f),
            new Vector3(1.25f, -0.6f, 0.78f),
            new Vector3(-1.25f, -0.6f, 0.78f),
            new Vector3(0f, -0.6f, 3.6f),
        };
        /// <summary>
        /// Shared by every instance. Each query's results are read completely before the next query
        /// runs, and a query stops at 32 hits or 16 overlaps.
        /// </summary>
        static readonly RaycastHit[] _hits = new RaycastHit[32];
        static readonly Collider[] _touch = new Collider[16];

        /// <summary>
        /// The ocean is looked up lazily. While none is found, the search is retried at most every
        /// 3 s of unscaled time.
        /// </summary>
        static SwingOcean _ocean;
        static float _oceanAt = -99f;

        static SwingPlayerMotor _motor;
        static Rigidbody _prb;
        static Collider _pcol;
        static SwingInput _input;
        /// <summary>
        /// Button states from the previous frame, so that presses act only on the frame they go
        /// down.
        /// </summary>
        static bool _fPrev, _tPrev, _yPrev, _xPrev, _cPrev, _rsPrev, _dlPrev, _drPrev;
        /// <summary>
        /// Seconds the exit button has been held in the air. Past 0.6 he bails.
        /// </summary>
        static float _exitHeld;
        /// <summary>
        /// 0 is the chase camera and 1 the cockpit camera. Each toggle press flips it.
        /// </summary>
        static int _view;
        static float _shake;
        static Vector2 _look;
        static bool _camHas;
        static Light _landing;
        static Texture2D _px;
        static readonly List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// The frame the shared pilot input last ran, so only the first instance to Update each
        /// frame reads input.
        /// </summary>
        static int _pilotFrame = -1;
        /// <summary>
        /// Current chase-camera distance, eased towards the unobstructed length.
        /// </summary>
        static float _camDist = 16f;
        static Quaternion _camRot = Quaternion.identity;
        static readonly Color Green = new Color(0.4f, 1f, 0.5f, 0.92f);

        /// <summary>
        /// The helicopter he is in, or null. Enter sets it and Leave clears it.
        /// </summary>
        public static SwingHeliFlight Flown { get; private set; }
        public static bool Piloting => Flown != null;
        /// <summary>
        /// The boardable helicopter whose door is nearest him this frame. OnGUI shows the boarding
        /// prompt on that one only.
        /// </summary>
        public static SwingHeliFlight NearOne { get; private set; }
        public static Vector3 FlownVelocity => Flown != null ? Flown._vel : Vector3.zero;

        public bool Taken => Flown == this;
        public bool Busy => _mode != Mode.Idle;

        /// <summary>
        /// Treated as in the air while falling, or while parked but not Settled, and otherwise
        /// whenever she is neither a wreck nor on her skids.
        /// </summary>
        public bool Aloft
        {
            get
            {
                if (_mode == Mode.Falling) return true;
                if (_mode == Mode.Idle) return !Settled();
                return _mode != Mode.Wreck && !_onGround;
            }
        }

        public bool FliesHerself => _mode != Mode.Idle;
        public bool Falling => _mode == Mode.Falling;
        public bool Wrecked => _mode == Mode.Wreck;
        public float WreckedFor => _mode == Mode.Wreck ? Time.time - _wreckAt : 0f;
        public Transform BodyTransform => _bodyT;
        /// <summary>
        /// While parked she is moved by others, so her velocity is the one Watch measures from her
        /// transform.
        /// </summary>
        public Vector3 Velocity => _mode != Mode.Idle ? _vel : _seenVel;
        public bool OnGround => _onGround;

        /// <summary>
        /// Registers for Nearest and Refused before any Start runs.
        /// </summary>
        void Awake()
        {
            All.Add(this);
        }

        /// <summary>
        /// Removes her from the list and puts him back on his feet if he was flying her, so no
        /// static field keeps a destroyed helicopter.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            if (Flown == this) Leave(false);
            if (NearOne == this) NearOne = null;
        }

        /// <summary>
        /// Takes the nearest Rigidbody at or above her. When there is none, a kinematic,
        /// gravity-free one is added so MovePosition still has something to drive.
        /// </summary>
        void Start()
        {
            if (rig == null) rig = GetComponent<SwingHeliRig>();
            _body = GetComponentInParent<Rigidbody>();
            if (_body == null)
            {
                _body = gameObject.AddComponent<Rigidbody>();
                _body.isKinematic = true;
                _body.useGravity = false;
            }
            _bodyT = _body.transform;
            if (rig != null && rig.Damage != null) rig.Damage.Bind(_body);

            // When the Rigidbody sits on a parent holder, its enabled box colliders are turned
            // off, leaving her own colliders as her shape.
            if (_bodyT != transform)
            {
                int putAway = 0;
                foreach (BoxCollider box in _bodyT.GetComponents<BoxCollider>())
                {
                    if (box.enabled)
                    {
                        box.enabled = false;
                        putAway++;
                    }
                }
                if (putAway > 0)
                    Debug.Log(string.Format("[SWING] heli · {0} boxes on her holder ({1}) put away: she is solid in her own shape now", putAway, _bodyT.name));
            }

            // Her start pose becomes home, stored relative to the parent so Respawn follows a
            // moved parent.
            _homeParent = _bodyT.parent;
            _homeLocal = _bodyT.localPosition;
            _homeLocalRot = _bodyT.localRotation;
            _homeHas = true;
        }

        /// <summary>
        /// Moves home to a world pose, converted into her parent's space the same way Start stores
        /// it. It does nothing before Start has found the body.
        /// </summary>
        public void SetHome(Vector3 at, Quaternion rot)
        {
            if (_bodyT == null) return;
            _homeParent = _bodyT.parent;
            _homeLocal = _homeParent != null ? _homeParent.InverseTransformPoint(at) : at;
            _homeLocalRot = _homeParent != null ? Quaternion.Inverse(_homeParent.rotation) * rot : rot;
            _homeHas = true;
        }

        /// <summary>
        /// Runs the model only for a wreck, a fall, or a rotor this script has claimed. Otherwise
        /// she is parked and someone else positions her.
        /// </summary>
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (_body == null || rig == null) return;

            if (_mode == Mode.Wreck)
            {
                StepWreck(dt);
                return;
            }

            bool mine = Flown == this;

            if (_mode == Mode.Falling)
            {
                // Sub-steps keep each move near 1.2 m or less. At dt 0.02, 60 m/s gives one step,
                // 150 m/s gives ceil(2.5) = 3, and the count stops at 5.
                int fallSteps = Mathf.Clamp(Mathf.CeilToInt(_vel.magnitude * dt / 1.2f), 1, 5);
                for (int s = 0; s < fallSteps && _mode == Mode.Falling; s++)
                    StepFalling(dt / fallSteps);
                if (_mode == Mode.Falling)
                {
                    Place();
                    if (Flown == this) PinPilot();
                }
                return;
            }

            if (_rotorMine)
            {
                // Rotor aims at 0.94 to 1 as engine power goes 0 to 1, so power 0.5 gives 0.97.
                // With nobody flying and not unmanned it runs down to 0.
                float want = mine || _mode == Mode.Unmanned ? Mathf.Lerp(0.94f, 1f, Power) : 0f;
                _rpm = Mathf.MoveTowards(_rpm, want, dt / (want > _rpm ? SpoolUp : SpoolDown));
                rig.Rotor = _rpm;
                // Once a parked helicopter's rotor has stopped, the rig goes back to its owner.
                if (_mode == Mode.Idle && _rpm <= 0.001f) HandBack();
            }

            if (_mode == Mode.Idle) return;

            // Unmanned, the controls centre and the collective sits low, so she settles and
            // descends.
            if (!mine)
            {
                _cyc = Vector2.zero;
                _ped = 0f;
                _coll = -0.5f;
                _alone += dt;
            }
            else
            {
                _alone = 0f;
            }

            // Same sub-stepping as the fall. The loop ends early if a step wrecks or parks her.
            int steps = Mathf.Clamp(Mathf.CeilToInt(_vel.magnitude * dt / 1.2f), 1, 5);
            for (int s = 0; s < steps && _mode != Mode.Wreck && _mode != Mode.Idle; s++)
                Step(dt / steps);

            if (_mode == Mode.Idle) return;
            Place();
            if (mine) PinPilot();
            // Checked after the move so she parks only once this step has put her on the ground.
            if (_mode == Mode.Hauled) HaulStep(dt);
        }

        /// <summary>
        /// Moves the Rigidbody to the model pose plus the offset TakePose captured, so the visible
        /// body keeps its original place relative to this object.
        /// </summary>
        void Place()
        {
            _body.MovePosition(_pos + _rot * _offPos);
            _body.MoveRotation(_rot * _offRot);
        }

        static float Sq(float x) => x * x;

        static float Noise(float t, float seed) => Mathf.PerlinNoise(t, seed) * 2f - 1f;

        /// <summary>
        /// Proportional step with a rate limit. With cur 0, want 20, gain 4.2, limit 55 and dt
        /// 0.02: 84 is clamped to 55, so she moves 1.1 degrees.
        /// </summary>
        static float Approach(float cur, float want, float gain, float maxRate, float dt)
        {
            return cur + Mathf.Clamp((want - cur) * gain, -maxRate, maxRate) * dt;
        }

        /// <summary>
        /// One model sub-step, in this order: forces, collective, attitude, yaw, then Ground and
        /// Collide. Ground may change the mode, and only the flying modes move on.
        /// </summary>
        void Step(float dt)
        {
            // In space, air scales lift, wind and gusts, and gravity is scaled but kept at 0.5 or
            // more.
            float air = SwingSpace.Active ? SwingSpace.AirScale : 1f;
            float grav = Mathf.Max(0.5f, 9.81f * (SwingSpace.Active ? SwingSpace.GravityScale : 1f));

            Quaternion heading = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 flatFwd = heading * Vector3.forward;
            Vector3 flatRight = heading * Vector3.right;
            Vector3 fwd = _rot * Vector3.forward;
            Vector3 right = _rot * Vector3.right;
            Vector3 up = _rot * Vector3.up;

            // Wind is taken out before drag and lift are measured, so a headwind counts as
            // airspeed.
            Vector3 airVel = _vel - SwingFire.WindNow * Mathf.Clamp01(air);
            float vFwd = Vector3.Dot(airVel, fwd);
            float vSide = Vector3.Dot(airVel, right);
            float vUp = Vector3.Dot(airVel, up);
            float airSpeed = new Vector2(airVel.x, airVel.z).magnitude;
            float groundSpeed = new Vector2(_vel.x, _vel.z).magnitude;
            float now = Time.time;
            // Gust strength from a calm base that grows with storm and rain. It shakes her path
            // and attitude only while airborne.
            float gust = (0.08f + 2.4f * SwingWeather.Storm + 0.5f * SwingWeather.Rain) * Mathf.Clamp01(air);

            // Quadratic drag per body axis, weakest along the nose and strongest vertically.
            Vector3 drag = -(fwd * (vFwd * Mathf.Abs(vFwd) * 0.00085f)
                           + right * (vSide * Mathf.Abs(vSide) * 0.004f)
                           + up * (vUp * Mathf.Abs(vUp) * 0.006f));

            // Rotor lift grows with rpm squared, so at 0.94 rpm she has about 88% of full lift.
            float rotorLift = _rpm * _rpm * Mathf.Clamp01(air * 1.15f);
            // Translational lift adds up to 16% as airspeed rises from 5 to 22 m/s.
            float translational = 0.16f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5f, 22f, airSpeed));
            // Ground effect adds up to 15% at zero height and fades to nothing at 9 m. At 4.5 m it
            // is 0.15 × 0.25 = 0.0375.
            float groundLift = _agl < GroundEffect ? 0.15f * Sq(1f - Mathf.Max(0f, _agl) / GroundEffect) : 0f;
            float liftGain = 1f + translational + groundLift;
            _liftEase = Mathf.Lerp(_liftEase, liftGain, 1f - Mathf.Exp(-dt * 0.7f));

            // Full down collective sinks at 2.2 m/s with her underside 0.5 m up and at the full 8
            // m/s from 5.5 m up.
            float wantClimb = _coll >= 0f
                ? _coll * MaxClimb
                : _coll * Mathf.Lerp(2.2f, MaxSink, Mathf.Clamp01((_agl - 0.5f) / 5f));

            float wantC;
            // Parked on the ground with no up collective, the blades go flat so she stays down.
            if (_onGround && _coll <= 0.04f)
            {
                wantC = FlatPitch;
            }
            else
            {
                // Vertical acceleration needed, gravity plus drag plus a clamped correction
                // towards the wanted climb, turned into pitch. In a level hover with full lift and
                // an upright rotor, need equals gravity and wantC equals Hover.
                float need = grav - drag.y + Mathf.Clamp((wantClimb - _vel.y) * 2.4f, -5.5f, 6.5f);
                wantC = Mathf.Clamp(Hover * need / (Mathf.Max(0.5f, up.y) * grav * Mathf.Max(0.05f, rotorLift) * _liftEase), FlatPitch, 1f);
                // A weak engine caps the collective: at power 0 the cap is 0.57, below Hover, so
                // she cannot hold a hover.
                wantC = Mathf.Min(wantC, Mathf.Lerp(0.57f, 1f, Power));
            }
            _c = Mathf.MoveTowards(_c, wantC, dt * 1.7f);

            // At _c equal to Hover with full rotor lift and no extra gain, thrust exactly balances
            // gravity.
            float thrust = grav * (_c / Hover) * rotorLift * liftGain;
            Vector3 accel = up * thrust + Vector3.down * grav + drag;
            if (!_onGround)
                accel += new Vector3(Noise(now * 0.7f, 1.3f), Noise(now * 0.9f, 5.1f) * 0.6f, Noise(now * 0.8f, 9.7f)) * gust;
            _vel += accel * dt;

            // Cyclic sets the wanted attitude directly, up to MaxPitch nose-down for full forward
            // and MaxRoll for full right.
            float wantPitch = _cyc.y * MaxPitch;
            float wantRoll = _cyc.x * MaxRoll;
            if (_onGround)
            {
                // On the ground her attitude follows the surface normal under her heading, kept
                // within ±30 degrees.
                wantPitch = Mathf.Asin(Mathf.Clamp(Vector3.Dot(_groundNormal, flatFwd), -0.5f, 0.5f)) * Mathf.Rad2Deg;
                wantRoll = Mathf.Asin(Mathf.Clamp(Vector3.Dot(_groundNormal, flatRight), -0.5f, 0.5f)) * Mathf.Rad2Deg;
                _pitch = Approach(_pitch, wantPitch, 9f, 120f, dt);
                _roll = Approach(_roll, wantRoll, 9f, 120f, dt);
            }
            else
            {
                // Hands off the stick, she holds a hover: she tilts against her own drift, and
                // below 6 m/s a trim of up to ±12 degrees builds to cancel slow creep.
                if (_cyc.sqrMagnitude < 0.01f)
                {
                    float vAhead = Vector3.Dot(_vel, flatFwd);
                    float vAcross = Vector3.Dot(_vel, flatRight);
                    if (groundSpeed < 6f)
                    {
                        _trim.y = Mathf.Clamp(_trim.y - vAhead * 1.5f * dt, -12f, 12f);
                        _trim.x = Mathf.Clamp(_trim.x - vAcross * 1.5f * dt, -12f, 12f);
                    }
                    // Drifting forward at 3 m/s below 9 m/s ground speed gives -7.2 degrees, nose
                    // up, plus the trim.
                    wantPitch = Mathf.Clamp(-vAhead * (groundSpeed < 9f ? 2.4f : 1.2f), -11f, 11f) + _trim.y;
                    wantRoll = Mathf.Clamp(-vAcross * 2.4f, -11f, 11f) + _trim.x;
                }
                else
                {
                    _trim = Vector2.MoveTowards(_trim, Vector2.zero, 6f * dt);
                }
                wantPitch += Noise(now * 1.1f, 13.7f) * gust * 1.3f;
                wantRoll += Noise(now * 1.3f, 21.1f) * gust * 1.6f;
                _pitch = Approach(_pitch, wantPitch, 4.2f, 55f, dt);
                _roll = Approach(_roll, wantRoll, 4.6f, 80f, dt);
            }

            // Runs 0 to 1 as airspeed goes 6 to 22 m/s. It fades pedal authority and brings in the
            // turning effects of forward flight.
            float fast = Mathf.InverseLerp(6f, 22f, airSpeed);
            bool tailGone = rig.Damage != null && rig.Damage.TailRotorGone;
            // Pedals turn her at up to 78 degrees per second in a hover and 30 at speed. Without a
            // tail rotor they do nothing.
            float yawWant = tailGone ? 0f : _ped * Mathf.Lerp(78f, 30f, fast);
            // Without a tail rotor, torque spins her by up to 210 degrees per second at hover
            // collective, cut by 82% at full speed.
            if (tailGone && !_onGround)
                yawWant += 210f * Mathf.InverseLerp(FlatPitch, Hover, _c) * (1f - 0.82f * fast);
            bool finGone = rig.Damage != null && rig.Damage.FinGone;
            if (finGone && !_onGround)
                yawWant += fast * Noise(now * 0.45f, 47.1f) * 30f;

            if (!_onGround)
            {
                float ahead = airSpeed > 4f ? Mathf.Clamp01(Vector3.Dot(airVel, flatFwd) / airSpeed) : 0f;
                // Banked turn rate g·tan(roll)/v. At 20 degrees of roll and 20 m/s that is about
                // 10 degrees per second, scaled by fast and by how much she flies nose-first.
                yawWant += fast * ahead * ahead * Mathf.Rad2Deg * grav * Mathf.Tan(_roll * Mathf.Deg2Rad) / Mathf.Max(airSpeed, 8f);
                if (airSpeed > 4f)
                {
                    // Sideslip swings her nose into the airflow. A missing fin weakens this from
                    // 1.1 to 0.15.
                    float slip = Mathf.Atan2(Vector3.Dot(airVel, flatRight), Vector3.Dot(airVel, flatFwd)) * Mathf.Rad2Deg;
                    yawWant += fast * ahead * Mathf.Clamp(slip, -40f, 40f) * (finGone ? 0.15f : 1.1f);
                }
                yawWant += Noise(now * 0.6f, 31.3f) * gust * 3f;
            }
            else if (thrust < grav * 0.7f)
            {
                // On the ground with thrust below 70% of her weight, she does not turn.
                yawWant = 0f;
            }

            // Yaw rate eases to its target with a time constant of 0.25 s.
            _yawRate = Mathf.Lerp(_yawRate, yawWant, 1f - Mathf.Exp(-dt * 4f));
            _yaw = Mathf.Repeat(_yaw + _yawRate * dt, 360f);
            _rot = Quaternion.Euler(_pitch, _yaw, -_roll);

            // Ground uses only the upward share of thrust to weigh how hard her skids press.
            Ground(dt, grav, thrust * up.y);
            if (_mode != Mode.Flying && _mode != Mode.Unmanned && _mode != Mode.Hauled) return;

            Vector3 next = _pos + _vel * dt;
            // A crash in Collide places her itself, so the move is applied here only when no wreck
            // resulted.
            if (Collide(ref next) && _mode == Mode.Wreck) return;
            _pos = next;
        }

        /// <summary>
        /// Ignores her own colliders, his capsule, and light dynamic bodies under 250 kg, so props
        /// and loose objects never count as ground or wall.
        /// </summary>
        bool Mine(Collider c)
        {
            Rigidbody attached = c.attachedRigidbody;
            if (attached == _body || c.transform.IsChildOf(_bodyT) || c == _pcol) return true;
            return attached != null && !attached.isKinematic && attached.mass < 250f;
        }

        /// <summary>
        /// Returns the nearest hit that is not one of hers, from a ray or, when a radius is given,
        /// a sphere cast.
        /// </summary>
        bool Cast(Vector3 from, Vector3 dir, float dist, out RaycastHit best, float radius = 0f)
        {
            int count = radius > 0f
                ? Physics.SphereCastNonAlloc(from, radius, dir, _hits, dist, Env, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(from, dir, _hits, dist, Env, QueryTriggerInteraction.Ignore);
            best = default(RaycastHit);
            float nearest = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = _hits[i];
                if (hit.collider == null || Mine(hit.collider)) continue;
                // Sphere casts report colliders they start inside with zero distance and a zero
                // point; those are skipped.
                if (radius > 0f && hit.distance <= 0f && hit.point == Vector3.zero) continue;
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                    best = hit;
                    found = true;
                }
            }
            return found;
        }

        static float SeaLevel => -2.0710058f;

        /// <summary>
        /// True while an ocean exists and is active.
        /// </summary>
        static bool Sea()
        {
            if (_ocean == null && Time.unscaledTime - _oceanAt > 3f)
            {
                _oceanAt = Time.unscaledTime;
                _ocean = FindFirstObjectByType<SwingOcean>();
            }
            return _ocean != null && _ocean.isActiveAndEnabled;
        }

        /// <summary>
        /// Measures height, then tests the four skid feet. It lifts her onto the highest contact,
        /// handles touchdown speed, and applies ground friction and slope slide.
        /// </summary>
        void Ground(float dt, float grav, float liftUp)
        {
            _onGround = false;
            float agl = 99f;
            if (Cast(_pos, Vector3.down, 70f, out RaycastHit below))
                agl = below.distance - 1.627f;
            // Over water, the height is taken to the wave surface when that is nearer than the
            // ground.
            if (!SwingSpace.InSpace && Sea())
                agl = Mathf.Min(agl, _pos.y - 1.627f - (SeaLevel + SwingOcean.HeightAt(_pos.x, _pos.z)));
            _agl = agl;
            // More than 3 m up, the feet are not tested and she is airborne.
            if (agl > 3f) return;

            float rise = -1f;
            Vector3 normal = Vector3.zero;
            int touching = 0;
            // k 0 and 1 are the fore pair and 2 and 3 the aft pair; odd k mirrors the point across
            // her centre line.
            for (int k = 0; k < 4; k++)
            {
                Vector3 skid = k < 2 ? SwingHeliShape.SkidFore : SwingHeliShape.SkidAft;
                if ((k & 1) == 1) skid.x = -skid.x;
                Vector3 foot = _pos + _rot * skid;
                // Casts from 1.4 m above the foot to 0.5 m below it. Ground up to 5 cm below the
                // foot still counts as touching.
                if (Cast(foot + Vector3.up * 1.4f, Vector3.down, 1.9f, out RaycastHit hit))
                {
                    float h = hit.point.y - foot.y;
                    if (h < -0.05f) continue;
                    touching++;
                    normal += hit.normal;
                    if (h > rise) rise = h;
                }
            }
            if (touching == 0) return;

            normal = normal.sqrMagnitude > 1e-06f ? normal.normalized : Vector3.up;
            // Surfaces steeper than about 57 degrees are walls, not ground.
            if (normal.y < 0.55f) return;
            _onGround = true;
            _groundNormal = normal;
            if (rise < -0.004f) return;
            // Lifts her so the highest foot rests on the surface.
            if (rise > 0f) _pos += Vector3.up * rise;

            // Sinking at 5 m/s onto flat ground is past HardDown, giving a Bump of (5 - 3.2) /
            // (8.5 - 3.2) ≈ 0.34 before the downward speed is removed.
            float into = Vector3.Dot(_vel, normal);
            if (into < 0f)
            {
                if (-into > CrashDown)
                {
                    Crash(_pos + _rot * new Vector3(0f, -1.627f, 0f), normal, false);
                    return;
                }
                if (-into > HardDown)
                    Bump(Mathf.InverseLerp(HardDown, CrashDown, -into), _pos + _rot * new Vector3(0f, -1.627f, 0f), true);
                _vel -= normal * into;
            }

            // With no lift, grip is 14 m/s²; at full hover lift it is 2. On slopes over 16 degrees
            // grip drops to 15% and gravity slides her downhill.
            float weight = Mathf.Clamp01(1f - liftUp / grav);
            Vector3 slide = Vector3.ProjectOnPlane(_vel, normal);
            float slope = Vector3.Angle(normal, Vector3.up);
            float grip = (_mode == Mode.Hauled ? HaulGrip : 2f + 12f * weight) * (slope > 16f ? 0.15f : 1f);
            slide = Vector3.MoveTowards(slide, Vector3.zero, grip * dt);
            if (slope > 16f)
                slide += Vector3.ProjectOnPlane(Vector3.down, normal) * grav * dt;
            // Keeps the sideways slide and any motion away from the ground, and drops motion into
            // it.
            _vel = slide + normal * Mathf.Max(0f, Vector3.Dot(_vel, normal));
        }

        /// <summary>
        /// Sweeps a sphere at the nose and one at the tail along the move. The first hit stops her
        /// 4 cm short and then crashes, bumps or slides her. It then tests blade tips and the sea,
        /// and returns true when she was wrecked.
        /// </summary>
        bool Collide(ref Vector3 next)
        {
            Vector3 move = next - _pos;
            float dist = move.magnitude;
            if (dist > 0.0001f)
            {
                Vector3 dir = move / dist;
                for (int p = 0; p < 2; p++)
                {
                    Vector3 from = _pos + _rot * (p == 0 ? new Vector3(0f, -0.1f, 0.9f) : new Vector3(0f, 0.45f, -6.2f));
                    if (Cast(from, dir, dist, out RaycastHit hit, p == 0 ? 1.2f : 0.75f))
                    {
                        float into = -Vector3.Dot(_vel, hit.normal);
                        next = _pos + dir * Mathf.Max(0f, hit.distance - 0.04f);
                        // Faster than 34 m/s, any hit is a crash, however glancing.
                        if (into > CrashInto || _vel.magnitude > 34f)
                        {
                            _pos = next;
                            Crash(hit.point, hit.normal, false);
                            return true;
                        }
                        if (into > 1.5f)
                            Bump(Mathf.InverseLerp(1.5f, CrashInto, into), hit.point, false);
                        // Removes only the velocity into the surface, so she slides along it.
                        _vel -= hit.normal * Mathf.Min(0f, Vector3.Dot(_vel, hit.normal));
                        break;
                    }
                }
            }

            // On even passes with the rotor above 35%, six points at the 5.15 m tip radius are
            // tested for overlap. The first struck point gives a blade strike.
            if (_rpm > 0.35f && (++_bladeTick & 1) == 0)
            {
                for (int i = 0; i < 6; i++)
                {
                    float ang = (i * 60f + _bladeTick * 23f) * Mathf.Deg2Rad;
                    Vector3 tip = next + _rot * (SwingHeliShape.Hub + new Vector3(Mathf.Cos(ang), 0.05f, Mathf.Sin(ang)) * 5.15f);
                    int count = Physics.OverlapSphereNonAlloc(tip, 0.3f, _touch, Env, QueryTriggerInteraction.Ignore);
                    bool struck = false;
                    for (int n = 0; n < count && !struck; n++)
                        struck = _touch[n] != null && !Mine(_touch[n]);
                    if (struck)
                    {
                        BladeStrike(tip, next);
                        if (_mode == Mode.Wreck) return true;
                        break;
                    }
                }
            }

            if (!SwingSpace.InSpace && Sea())
            {
                float seaY = SeaLevel + SwingOcean.HeightAt(next.x, next.z);
                // She crashes into the sea once her underside is more than 0.35 m below the wave
                // surface.
                if (next.y - 1.627f + 0.35f < seaY)
                {
                    _pos = next;
                    Crash(new Vector3(next.x, seaY, next.z), Vector3.up, true);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Impact of strength k, 0 to 1, at most once every 0.25 s. It plays a sound, shakes the
        /// pilot and knocks the damage model.
        /// </summary>
        void Bump(float k, Vector3 at, bool landing)
        {
            if (Time.time - _bumpAt < 0.25f) return;
            _bumpAt = Time.time;
            SwingSfx.Sea(landing ? "car_crash" : "impact_car", at, 0.35f + 0.6f * k, 18f);
            if (Flown == this)
            {
                Shake(0.25f + 0.6f * k);
                SwingRumble.Pulse(0.4f + 0.5f * k, 0.3f, 0.18f + 0.2f * k, 0f, 0f);
            }
            if (rig.Damage != null) rig.Damage.Knock(at, _vel, 1.2f + 5f * k);
        }

        /// <summary>
        /// A strike shoves her 4.5 m/s horizontally away from the contact and adds 0.34 damage. The
        /// third strike reaches 1.02 and crashes her. Strikes closer than 0.3 s apart are dropped.
        /// </summary>
        void BladeStrike(Vector3 at, Vector3 centre)
        {
            if (Time.time - _strikeAt < 0.3f) return;
            _strikeAt = Time.time;
            Vector3 away = centre + _rot * SwingHeliShape.Hub - at;
            away.y = 0f;
            if (away.sqrMagnitude > 0.01f) _vel += away.normalized * 4.5f;
            SwingFire.Sparks(at, 14, 6f);
            SwingSfx.Sea("impact_sheetmetal", at, 1f, 24f);
            if (Flown == this)
            {
                Shake(0.8f);
                SwingRumble.Pulse(0.9f, 0.6f, 0.35f, 0f, 0f);
            }
            _bladeHurt += 0.34f;
            Debug.Log(string.Format("[SWING] heli · blade strike ({0:0.00} of 1)", _bladeHurt));
            if (_bladeHurt >= 1f)
                Crash(at, away.sqrMagnitude > 0.01f ? away.normalized : Vector3.up, false);
        }

        /// <summary>
        /// Engine power from the damage model, or full power without one.
        /// </summary>
        float Power => rig != null && rig.Damage != null ? rig.Damage.EnginePower : 1f;

        /// <summary>
        /// Starts the shot-down fall. A parked helicopter is taken over first so the model has her
        /// pose. spin aims for 250 degrees per second of yaw, and otherwise a random 45 either way.
        /// </summary>
        public void GoDown(Vector3 push, bool spin)
        {
            if (_mode == Mode.Wreck || _mode == Mode.Falling || _body == null || rig == null) return;
            bool wasParked = _mode == Mode.Idle;
            if (wasParked) TakeOver();
            _mode = Mode.Falling;
            _fallAt = Time.time;
            _spinTo = spin ? 250f : (Random.value < 0.5f ? -45f : 45f);
            if (push.sqrMagnitude > 1e-06f) _vel += push.normalized * 2.5f;
            _cyc = Vector2.zero;
            _ped = 0f;
            _coll = 0f;
            // The height is only for the log, so a miss reads as 600 m.
            float height = Cast(_pos, Vector3.down, 600f, out RaycastHit hit) ? hit.distance - 1.627f : 600f;
            Debug.Log(string.Format("[SWING] heli · falling from {0:0} m{1}{2}", height,
                spin ? ", spinning" : "",
                wasParked ? " (taken from whoever was flying her)" : ""));
        }

        /// <summary>
        /// Wrecks her where she is. A parked helicopter is taken over first so the wreck starts
        /// from her true pose.
        /// </summary>
        public void BlowUpHere()
        {
            if (_mode == Mode.Wreck || _body == null || rig == null) return;
            if (_mode == Mode.Idle) TakeOver();
            Crash(_pos + Vector3.up * 0.3f, Vector3.up, false);
        }

        /// <summary>
        /// Uncontrolled descent. A weak rotor gives some lift while she pitches, rolls and spins,
        /// and the first hit, the sea, or 45 seconds of falling ends it in a crash.
        /// </summary>
        void StepFalling(float dt)
        {
            float t = Time.time - _fallAt;
            SwingHeliDamage damage = rig.Damage;
            bool rotorGone = damage != null && damage.RotorGone;

            // Rotor winds towards 0.34, or 0.1 with the rotor gone, at 0.22 per second.
            _rpm = Mathf.MoveTowards(_rpm, rotorGone ? 0.1f : 0.34f, dt * 0.22f);
            rig.Rotor = _rpm;
            _rotorMine = true;

            // At rpm 0.34, lift is 0.143, leaving 8.4 m/s² of gravity. Drag grows with speed
            // squared, about 5.6 m/s² at 40 m/s.
            float lift = rotorGone ? 0f : 0.42f * Mathf.Clamp01(_rpm);
            _vel += (Vector3.down * (9.81f * (1f - lift)) - _vel * (_vel.magnitude * 0.0035f)) * dt;
            _yawRate = Mathf.MoveTowards(_yawRate, _spinTo, dt * (Mathf.Abs(_spinTo) > 100f ? 85f : 25f));
            _yaw = Mathf.Repeat(_yaw + _yawRate * dt, 360f);
            _pitch = Mathf.MoveTowards(_pitch, rotorGone ? 58f : 27f, dt * (rotorGone ? 24f : 9f));
            // With the rotor gone the roll keeps growing at 75 degrees per second; otherwise she
            // sways ±14 degrees.
            _roll = rotorGone
                ? _roll + 75f * dt
                : Mathf.Lerp(_roll, Mathf.Sin(t * 2.1f) * 14f, 1f - Mathf.Exp(-dt * 3f));
            _rot = Quaternion.Euler(_pitch, _yaw, -_roll);

            // Keeps her burning at least at 0.85 for the whole fall.
            if (damage != null) damage.Burning = Mathf.Max(damage.Burning, 0.85f);

            _onGround = false;
            _agl = Cast(_pos, Vector3.down, 70f, out RaycastHit below) ? below.distance - 1.627f : 99f;

            // Falling blade strikes hit the rotor through the damage model and shove her 2.5 m/s
            // away. There is no strike count here.
            if (_rpm > 0.15f && damage != null && !damage.RotorGone && (++_bladeTick & 1) == 0)
            {
                for (int i = 0; i < 6; i++)
                {
                    float ang = (i * 60f + _bladeTick * 23f) * Mathf.Deg2Rad;
                    Vector3 tip = _pos + _rot * (SwingHeliShape.Hub + new Vector3(Mathf.Cos(ang), 0.05f, Mathf.Sin(ang)) * 5.15f);
                    int count = Physics.OverlapSphereNonAlloc(tip, 0.3f, _touch, Env, QueryTriggerInteraction.Ignore);
                    bool struck = false;
                    for (int n = 0; n < count && !struck; n++)
                        struck = _touch[n] != null && !Mine(_touch[n]);
                    if (struck)
                    {
                        damage.RotorStrike(tip);
                        Vector3 away = _pos + _rot * SwingHeliShape.Hub - tip;
                        away.y = 0f;
                        if (away.sqrMagnitude > 0.01f) _vel += away.normalized * 2.5f;
                        break;
                    }
                }
            }

            Vector3 move = _vel * dt;
            float dist = move.magnitude;
            if (dist > 1e-05f)
            {
                Vector3 dir = move / dist;
                for (int p = 0; p < 2; p++)
                {
                    Vector3 from = _pos + _rot * (p == 0 ? new Vector3(0f, -0.2f, 0.7f) : new Vector3(0f, 0.45f, -5.6f));
                    // Casts reach 0.15 m past the move, and any hit ends the fall in a crash.
                    if (Cast(from, dir, dist + 0.15f, out RaycastHit hit, p == 0 ? 1.25f : 0.7f))
                    {
                        _pos += dir * Mathf.Max(0f, hit.distance - 0.05f);
                        Crash(hit.point, hit.normal, false);
                        return;
                    }
                }
            }
            _pos += move;

            if (!SwingSpace.InSpace && Sea())
            {
                float seaY = SeaLevel + SwingOcean.HeightAt(_pos.x, _pos.z);
                if (_pos.y - 1.627f + 0.5f < seaY)
                {
                    Crash(new Vector3(_pos.x, seaY, _pos.z), Vector3.up, true);
                    return;
                }
            }

            // After 45 seconds of falling she wrecks where she is, so a fall cannot go on for
            // ever.
            if (t > 45f) Crash(_pos, Vector3.up, false);
        }

        /// <summary>
        /// Makes her a wreck exactly once. It picks a random rest attitude, blows her up, and bails
        /// him out if he is aboard.
        /// </summary>
        void Crash(Vector3 at, Vector3 normal, bool sea)
        {
            if (_mode == Mode.Wreck) return;
            _mode = Mode.Wreck;
            _wreckAt = Time.time;
            _wreckSea = sea;
            _rested = false;
            _wreckDrag = false;
            _restNormal = normal.y > 0.5f ? normal : Vector3.up;
            _lieRoll = (Random.value < 0.5f ? -1f : 1f) * Random.Range(9f, 26f);
            _liePitch = Random.Range(-7f, 5f);
            if (rig.Damage != null) rig.Damage.Wreck(at, normal, sea);
            SwingHeliDamage.BlowUp(at, sea);
            SwingSfx.Sea("heli_down", at, 1f, 60f);
            if (sea) SwingSfx.Sea("wave_crash", at, 1f, 40f);
            Debug.Log(string.Format("[SWING] heli · lost at ({0:0}, {1:0}, {2:0})", at.x, at.y, at.z)
                      + (sea ? " in the sea" : "")
                      + string.Format(" at {0:0} m/s", _vel.magnitude));
            // 15% of her speed carries into the wreck's fall.
            _vel *= 0.15f;
            if (Flown == this) Leave(true);
            rig.Searchlight = false;
            rig.LightBar = false;
            _rotorMine = true;
        }

        /// <summary>
        /// A sea wreck sinks for 8 s and then vanishes. A land wreck falls onto the ground and lies
        /// there, or moves while dragged, and either kind respawns after WreckStays when allowed.
        /// </summary>
        void StepWreck(float dt)
        {
            float t = Time.time - _wreckAt;
            _rpm = Mathf.MoveTowards(_rpm, 0f, dt * 1.6f);
            rig.Rotor = _rpm;

            if (_wreckSea)
            {
                if (t < 8f)
                {
                    // Sinks towards 1.5 m/s downward, nose dipping to 38 degrees, with random
                    // spray.
                    _vel = Vector3.Lerp(_vel, Vector3.down * 1.5f, 1f - Mathf.Exp(-dt * 2.5f));
                    _pos += _vel * dt;
                    _pitch = Mathf.MoveTowards(_pitch, 38f, dt * 9f);
                    _roll = Mathf.MoveTowards(_roll, _lieRoll, dt * 12f);
                    _rot = Quaternion.Euler(_pitch, _yaw, -_roll);
                    Place();
                    if (Random.value < dt * 6f)
                        SwingBoats.Drip(_pos + _rot * new Vector3(Random.Range(-1f, 1f), 0.8f, Random.Range(-3f, 3f)),
                            Vector3.up * Random.Range(1.5f, 3.5f), 3, 0.7f);
                }
                else if (_wreckHid.Count == 0)
                {
                    // Hides every enabled renderer once. Later frames skip this because the list
                    // is no longer empty.
                    foreach (Renderer r in GetComponentsInChildren<Renderer>())
                    {
                        if (r.enabled)
                        {
                            r.enabled = false;
                            _wreckHid.Add(r);
                        }
                    }
                }
            }
            else if (t < 9f || _wreckDrag)
            {
                // Land wreck: falls for up to 9 s unless a web is dragging her.
                if (_wreckDrag)
                {
                    DragWreck(dt);
                }
                else if (!_rested)
                {
                    _vel += Vector3.down * 9.81f * dt;
                    _vel = Vector3.ClampMagnitude(_vel, 30f);
                    Vector3 next = _pos + _vel * dt;
                    // The probe reaches from 0.6 m above her down past belly depth plus this
                    // step's fall, so she cannot pass through the floor in one step.
                    if (Cast(_pos + Vector3.up * 0.6f, Vector3.down, 0.6f + WreckBelly + Mathf.Max(0f, -_vel.y) * dt + 0.05f, out RaycastHit hit))
                    {
                        next = new Vector3(next.x, hit.point.y + WreckBelly, next.z);
                        if (hit.normal.y > 0.5f) _restNormal = hit.normal;
                        _rested = true;
                        _vel = Vector3.zero;
                        SwingSfx.Sea("car_crash", hit.point, 0.8f, 26f);
                    }
                    _pos = next;
                    // After 7 s she stops falling even with no ground found.
                    if (t > 7f) _rested = true;
                }
                _pitch = Approach(_pitch, _liePitch, 5f, 70f, dt);
                _roll = Approach(_roll, _lieRoll, 5f, 90f, dt);
                // Her lying attitude is tilted onto the surface she rests on.
                _rot = Quaternion.FromToRotation(Vector3.up, _restNormal) * Quaternion.Euler(_pitch, _yaw, -_roll);
                Place();
            }

            if (t > WreckStays && respawns) Respawn();
        }

        /// <summary>
        /// Clears wreck and flight state, repairs the damage, puts her at her home pose and hands
        /// the rig back.
        /// </summary>
        public void Respawn()
        {
            foreach (Renderer r in _wreckHid)
                if (r != null) r.enabled = true;
            _wreckHid.Clear();
            if (Flown == this) Leave(false);

            _mode = Mode.Idle;
            _vel = Vector3.zero;
            _yawRate = 0f;
            _rpm = 0f;
            _c = FlatPitch;
            _bladeHurt = 0f;
            _alone = 0f;
            _wreckDrag = false;
            _seenHas = false;
            _seenVel = Vector3.zero;

            // Without a damage model only the searchlight needs repair.
            if (rig.Damage != null) rig.Damage.Restore();
            else rig.RepairSearchlight();

            if (_homeHas && _bodyT != null)
            {
                Vector3 at = _homeParent != null ? _homeParent.TransformPoint(_homeLocal) : _homeLocal;
                Quaternion rot = _homeParent != null ? _homeParent.rotation * _homeLocalRot : _homeLocalRot;
                // Sets Rigidbody and transform together so she appears at home at once, not
                // interpolated there.
                _body.position = at;
                _body.rotation = rot;
                _bodyT.SetPositionAndRotation(at, rot);
            }
            rig.Rotor = 0f;
            HandBack();
            Debug.Log("[SWING] heli · back where she lives");
        }

        /// <summary>
        /// Returns rotor, downwash, searchlight, lamps, interpolation and sound to their state
        /// before TakeOver. It does nothing unless this script holds the rig.
        /// </summary>
        void HandBack()
        {
            if (!_rotorMine) return;
            _rotorMine = false;
            rig.Downwash = _washWas;
            rig.Searchlight = _searchWas;
            rig.LandingLight = false;
            // Lamps that were on are turned back on together; otherwise the two lamps are restored
            // to their saved state.
            if (_lightsWere) rig.Lights = true;
            else rig.HandLampsBack(_searchLampWas, _noseLampWas);
            if (_body != null) _body.interpolation = _interpWas;
            if (_sounding)
            {
                SwingSfx.LoopAt("heli_rotor", 0f, null, 14f, 1f, 3f);
                _sounding = false;
            }
            _heard = false;
        }

        /// <summary>
        /// Only a wreck that sank cannot be grabbed, and he cannot web the one he is flying.
        /// </summary>
        public bool Holdable =>
            rig != null && _body != null && isActiveAndEnabled && Flown != this
            && (_mode != Mode.Wreck || !_wreckSea);

        /// <summary>
        /// Nearest hit of a ray on her solids, within limit. A cheap cull comes first.
        /// </summary>
        public bool RayHit(Ray ray, float limit, out float dist, out Vector3 point)
        {
            dist = limit;
            point = Vector3.zero;
            if (rig == null) return false;

            Vector3 to = transform.position - ray.origin;
            float along = Vector3.Dot(to, ray.direction);
            // Her centre 100 m along a ray limited to 50 lies past 57.5, so she is dropped without
            // testing any collider.
            if (along < -HoldReach || along > limit + HoldReach || (to - ray.direction * along).sqrMagnitude > HoldReach * HoldReach)
                return false;

            bool hitAny = false;
            List<Collider> solids = rig.Solids;
            for (int i = 0; i < solids.Count; i++)
            {
                Collider solid = solids[i];
                if (solid == null || !solid.enabled || !solid.gameObject.activeInHierarchy) continue;
                // Passing the best distance so far as the limit keeps only nearer hits.
                if (solid.Raycast(ray, out RaycastHit hit, dist))
                {
                    dist = hit.distance;
                    point = hit.point;
                    hitAny = true;
                }
            }
            return hitAny;
        }

        /// <summary>
        /// Adds a web pull. A parked helicopter is offered first to whatever is flying her, then
        /// pulled off her pad into Hauled mode if settled.
        /// </summary>
        public bool Tug(Vector3 v)
        {
            if (!Holdable) return false;
            // A pull of (13.52, 20, 0) becomes (1, 1.48, 0). The upward part stops at 3.5 m/s.
            Vector3 pull = v * 0.5f / U;
            if (pull.y > MaxHeave) pull.y = MaxHeave;

            switch (_mode)
            {
                case Mode.Idle:
                    // A helicopter the police lap (SwingHeli) or a story beat (SwingStoryDamChopper) is
                    // flying is theirs to haul: taking the web off either would leave him holding the
                    // moving machine.
                    SwingHeli lap = GetComponentInParent<SwingHeli>();
                    if (lap != null && lap.Tug(pull)) return true;
                    SwingStoryDamChopper beat = GetComponentInParent<SwingStoryDamChopper>();
                    if (beat != null && beat.Tug(pull)) return true;
                    // A parked helicopter that is still moving or spinning cannot be hauled.
                    if (!Settled()) return false;

                    // Starts the model from her current pose, with no lift so she stays down.
                    TakePose();
                    _vel = pull;
                    _yawRate = 0f;
                    _c = FlatPitch;
                    _liftEase = 1f;
                    _trim = Vector2.zero;
                    _haulT = 0f;
                    // A rotor still owned by its rig keeps spinning; a rotor this script does not
                    // hold starts stopped.
                    if (!_rotorMine) _rpm = 0f;
                    _mode = Mode.Hauled;
                    Debug.Log(string.Format("[SWING] heli · a web hauls the {0} off where she was parked at {1:0.0} m/s", label, pull.magnitude));
                    return true;

                case Mode.Wreck:
                    // Wakes the wreck so StepWreck moves her again.
                    _wreckDrag = true;
                    _rested = false;
                    _vel += pull;
                    return true;

                default:
                    _vel += pull;
                    return true;
            }
        }

        /// <summary>
        /// Parks her again once she is on the ground and below 0.05 m/s, or after 30 s, whichever
        /// comes first.
        /// </summary>
        void HaulStep(float dt)
        {
            _haulT += dt;
            bool stopped = _onGround && _vel.sqrMagnitude < 0.0025f;
            if (!stopped && _haulT < 30f) return;
            _mode = Mode.Idle;
            _vel = Vector3.zero;
            _seenVel = Vector3.zero;
            _seenHas = false;
            Debug.Log(string.Format("[SWING] heli · the {0} hauled to ({1:0.0}, {2:0.0}, {3:0.0}): parked there", label, _pos.x, _pos.y, _pos.z));
        }

        /// <summary>
        /// Moves a dragged wreck under gravity. She slides along steep walls, lands on floors with
        /// friction, and turns into a sea wreck if she slips under water.
        /// </summary>
        void DragWreck(float dt)
        {
            _vel += Vector3.down * 9.81f * dt;
            _vel = Vector3.ClampMagnitude(_vel, 30f);
            Vector3 move = _vel * dt;
            Vector3 flat = new Vector3(move.x, 0f, move.z);
            float len = flat.magnitude;

            // A wall is any surface steeper than 60 degrees within the horizontal move plus 0.6 m.
            // Only the velocity into it is removed.
            if (len > 0.0001f && Cast(_pos + Vector3.up * 0.3f, flat / len, len + 0.6f, out RaycastHit wall, 0.9f) && wall.normal.y < 0.5f)
            {
                float into = -Vector3.Dot(_vel, wall.normal);
                if (into > 0f)
                {
                    _vel += wall.normal * into;
                    if (into > 3f) SwingSfx.Sea("car_crash", wall.point, Mathf.Clamp01(into / 10f), 26f);
                }
                move = _vel * dt;
            }

            Vector3 next = _pos + move;
            bool landed = false;
            // Lands her only when the floor faces up and she is at or below belly height above it.
            if (Cast(next + Vector3.up * 0.6f, Vector3.down, 0.6f + WreckBelly + 0.05f, out RaycastHit floor)
                && floor.normal.y > 0.5f && next.y <= floor.point.y + WreckBelly + 0.02f)
            {
                if (_vel.y < -4f) SwingSfx.Sea("car_crash", floor.point, Mathf.Clamp01(-_vel.y / 10f), 26f);
                next.y = floor.point.y + WreckBelly;
                _restNormal = floor.normal;
                landed = true;
                _vel = Vector3.MoveTowards(new Vector3(_vel.x, 0f, _vel.z), Vector3.zero, WreckGrip * dt);
            }
            _pos = next;

            // Slipping under the sea turns her into a sea wreck. Its timer restarts so she sinks
            // for the full 8 s.
            if (!SwingSpace.InSpace && Sea() && _pos.y + 0.3f < SeaLevel + SwingOcean.HeightAt(_pos.x, _pos.z))
            {
                _wreckDrag = false;
                _wreckSea = true;
                _wreckAt = Time.time;
                _vel *= 0.3f;
                SwingSfx.Sea("wave_crash", _pos, 1f, 40f);
                return;
            }

            // She rests once landed and slower than 0.1 m/s.
            if (landed && _vel.sqrMagnitude < 0.01f)
            {
                _wreckDrag = false;
                _rested = true;
                _vel = Vector3.zero;
            }
        }

        void Update()
        {
            // Watch runs for every helicopter. Everything after it runs once per frame, for
            // whichever instance updates first.
            Watch(Time.deltaTime);
            if (_pilotFrame == Time.frameCount) return;
            _pilotFrame = Time.frameCount;

            // Finds his motor lazily and looks again each frame until it exists.
            if (_motor == null)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null)
                {
                    _prb = _motor.GetComponent<Rigidbody>();
                    _pcol = _motor.GetComponent<Collider>();
                    _input = _motor.GetComponent<SwingInput>();
                }
            }
            if (_motor == null) return;

            bool menu = _input != null && (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive);

            bool fKey = false, tKey = false, padY = false, lightKey = false;
            bool viewKey = false, viewPad = false, portKey = false, starboardKey = false;
            float pitch = 0f, roll = 0f, yaw = 0f, rise = 0f, sink = 0f;

            // Keyboard: W S pitch, A D roll, Q E turn, Shift or Space up, Ctrl down, X light, C
            // view, G and H doors.
            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                fKey = kb.fKey.isPressed;
                tKey = kb.tKey.isPressed || kb.yKey.isPressed;
                if (kb.wKey.isPressed) pitch++;
                if (kb.sKey.isPressed) pitch--;
                if (kb.dKey.isPressed) roll++;
                if (kb.aKey.isPressed) roll--;
                if (kb.eKey.isPressed) yaw++;
                if (kb.qKey.isPressed) yaw--;
                if (kb.leftShiftKey.isPressed || kb.spaceKey.isPressed) rise = 1f;
                if (kb.leftCtrlKey.isPressed) sink = 1f;
                lightKey |= kb.xKey.isPressed;
                viewKey = kb.cKey.isPressed;
                portKey |= kb.hKey.isPressed;
                starboardKey |= kb.gKey.isPressed;
            }

            Gamepad pad = Gamepad.current;
            if (pad != null)
            {
                padY = pad.buttonNorth.isPressed;
                Vector2 stick = pad.leftStick.ReadValue();
                // Left stick through a dead zone. Triggers combine with the keys by taking the
                // larger value.
                pitch += Dz(stick.y);
                roll += Dz(stick.x);
                if (pad.rightShoulder.isPressed) yaw++;
                if (pad.leftShoulder.isPressed) yaw--;
                rise = Mathf.Max(rise, pad.rightTrigger.ReadValue());
                sink = Mathf.Max(sink, pad.leftTrigger.ReadValue());
                lightKey |= pad.buttonWest.isPressed;
                viewPad = pad.rightStickButton.isPressed || pad.selectButton.isPressed;
                portKey |= pad.dpad.left.isPressed;
                starboardKey |= pad.dpad.right.isPressed;
                _look = pad.rightStick.ReadValue();
            }
            else
            {
                _look = Vector2.zero;
            }

            // The mouse wins when its look is larger than the pad's. It is scaled down to stick
            // range.
            if (_input != null && _input.Look.sqrMagnitude > _look.sqrMagnitude)
                _look = _input.Look * 0.02f;

            // With the invert setting (the default), W (stick up) noses down, because positive
            // _cyc.y pitches forward; without it, W noses up.
            if (!_motor.flightInvertPitch) pitch = -pitch;

            // Edges fire only on the frame a button goes down. A Y press claimed by SwingOwnsY
            // cannot board or exit, but still counts for the refusal log.
            bool fDown = fKey && !_fPrev;
            bool yDown = padY && !_yPrev && !SwingOwnsY.Any;
            bool tDown = tKey && !_tPrev;
            bool anyPress = fDown || tDown || (padY && !_yPrev);

            SwingHeliFlight flown = Flown;
            if (flown != null && !menu)
            {
                // Controls are written straight into the flown helicopter, and her FixedUpdate
                // reads them.
                flown._cyc = new Vector2(Mathf.Clamp(roll, -1f, 1f), Mathf.Clamp(pitch, -1f, 1f));
                flown._coll = Mathf.Clamp(rise - sink, -1f, 1f);
                flown._ped = Mathf.Clamp(yaw, -1f, 1f);

                // Searchlight and doors toggle on a press edge, not while held.
                if (lightKey && !_xPrev)
                {
                    flown.rig.Searchlight = !flown.rig.Searchlight;
                    SwingSfx.Sea("lift_button", flown._pos, 0.7f, 6f);
                }
                if (starboardKey && !_drPrev)
                    flown.rig.Open(flown.rig.StarboardOpen > 0.5f ? 0f : 1f);
                if (portKey && !_dlPrev)
                    flown.rig.OpenPort(flown.rig.PortOpen > 0.5f ? 0f : 1f);
                if ((viewKey && !_cPrev) || (viewPad && !_rsPrev))
                {
                    _view = (_view + 1) % 2;
                    _camHas = false;
                }
                // Look aims the searchlight up to 110 degrees either side, and from 32 degrees
                // down by up to 44 more.
                if (flown.rig.Searchlight)
                    flown.rig.AimLocal(_look.x * 110f, 32f - _look.y * 44f);

                // Stopped on the ground under 3 m/s, a tap gets him out. Otherwise the button must
                // be held for 0.6 s, and he bails.
                bool canStep = flown._onGround && flown._vel.magnitude < 3f;
                if (canStep && (fDown || yDown || tDown))
                {
                    Leave(false);
                }
                else if (!canStep && (fKey || padY || tKey))
                {
                    _exitHeld += Time.deltaTime;
                    if (_exitHeld > 0.6f) Leave(true);
                }
                else
                {
                    _exitHeld = 0f;
                }
            }
            else if (flown != null)
            {
                // While a menu is open the controls centre, so she hovers hands-off.
                flown._cyc = Vector2.zero;
                flown._coll = 0f;
                flown._ped = 0f;
            }
            else if (!menu && !SwingHomeScreen.HudSuppressed && !SwingDirector.On && !SwingBoats.AtHelm
                     && !SwingDriver.Active && !SwingDriver.Transitioning
                     && SwingAircraft.Flown == null && SwingAircraft.NearOne == null
                     && !SwingParachute.Holding && !_motor.Seated)
            {
                // Boarding is offered only when no other vehicle, seat, chute or screen has him.
                NearOne = Nearest(_motor.transform.position);
                // With his input component, Y and the interact key come from it and can be
                // consumed, so one press does not also act elsewhere.
                bool padPress = _input != null ? _input.PadYPressed && !SwingOwnsY.Any : yDown;
                bool keyPress = _input != null && _input.InteractPressed && _input.InteractFromKeys && !SwingOwnsY.Any;
                if (NearOne != null && (fDown || padPress || keyPress))
                {
                    Enter(NearOne);
                    if ((padPress || keyPress) && _input != null) _input.ConsumeInteract();
                }
                else if (anyPress)
                {
                    Refused(NearOne == null ? null
                        : SwingOwnsY.Any ? "beside her door, but Y is someone else's here (SwingOwnsY: a ring, a job, the story's case)"
                        : "beside her door, but the press was spent before her (the crosshair, a lift, a car door, a pick-up)");
                }
            }
            else
            {
                NearOne = null;
                // A press that cannot board is logged with the first reason blocking it.
                if (flown == null && anyPress) Refused(Gate(menu));
            }

            // No boarding prompt shows while he is flying.
            if (Flown != null) NearOne = null;

            // Saved after all checks so the next frame can find new presses.
            _fPrev = fKey;
            _tPrev = tKey;
            _yPrev = padY;
            _xPrev = lightKey;
            _cPrev = viewKey;
            _rsPrev = viewPad;
            _dlPrev = portKey;
            _drPrev = starboardKey;
        }

        /// <summary>
        /// Returns the first blocker, checked in the same order as the boarding condition.
        /// </summary>
        static string Gate(bool menu)
        {
            if (menu) return "a menu is up";
            if (SwingHomeScreen.HudSuppressed) return "the home screen holds the HUD off";
            if (SwingDirector.On) return "the director is on";
            if (SwingBoats.AtHelm) return "at a helm";
            if (SwingDriver.Active || SwingDriver.Transitioning) return "in or at a car";
            if (SwingAircraft.Flown != null) return "in a jet";
            if (SwingAircraft.NearOne != null) return "a jet's cockpit is nearer (" + SwingAircraft.NearOne.label + ")";
            if (SwingParachute.Holding) return "under his chute";
            if (_motor != null && _motor.Seated) return "sat in a seat";
            return "the moment is something else's";
        }

        /// <summary>
        /// Logs why a press near a helicopter did not board her. It looks for the nearest active
        /// helicopter within 12 m and asks that one when no reason was given.
        /// </summary>
        static void Refused(string why)
        {
            if (_motor == null) return;
            Vector3 me = _motor.transform.position;
            SwingHeliFlight nearest = null;
            float best = 144f;
            for (int i = 0; i < All.Count; i++)
            {
                SwingHeliFlight h = All[i];
                if (h == null || !h.isActiveAndEnabled) continue;
                float d = (h.transform.position - me).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = h;
                }
            }
            if (nearest == null) return;
            if (why == null) why = nearest.WhyNot(me);
            Debug.Log(string.Format("[SWING] heli · a press {0:0.0} m from the {1} ({2}, {3}/{4}) did not put him in her: {5}",
                Mathf.Sqrt(best),
                nearest.label,
                nearest.rig != null ? nearest.rig.Livery.ToString() : "no rig",
                nearest.transform.root.name,
                nearest._bodyT != null ? nearest._bodyT.name : nearest.name,
                why));
        }

        /// <summary>
        /// Works out which boarding check she fails, in order: not boardable, not parked, no rig,
        /// moving against him, no door in reach, not settled.
        /// </summary>
        string WhyNot(Vector3 me)
        {
            if (!boardable)
            {
                SwingStoryDamChopper beat = GetComponentInParent<SwingStoryDamChopper>();
                if (beat != null) return "a story beat is flying her (SwingStoryDamChopper, " + beat.plan.ToString() + ")";
                if (GetComponentInParent<SwingHeli>() == null) return "she is not boardable";
                return "the police lap is flying her";
            }
            if (_mode != Mode.Idle) return "she is " + _mode.ToString() + ", not parked";
            if (rig == null) return "she has no rig";
            // A helicopter moving more than 4 m/s relative to him cannot be boarded.
            if ((_seenVel - _motor.Velocity).magnitude > 4f)
                return string.Format("she is moving ({0:0.0} m/s, him {1:0.0})", _seenVel.magnitude, _motor.Velocity.magnitude);

            float across = float.MaxValue;
            float rise = 0f;
            // Measures the door nearest him across the ground, and that door's height above or
            // below him.
            for (int i = 0; i < Doors.Length; i++)
            {
                Vector3 door = transform.TransformPoint(Doors[i]);
                float d = new Vector2(door.x - me.x, door.z - me.z).sqrMagnitude;
                if (d < across)
                {
                    across = d;
                    rise = door.y - me.y;
                }
            }
            if (across > Reach * Reach || Mathf.Abs(rise) > 2.6f)
                return string.Format("no door in reach (the nearest {0:0.0} m across and {1:0.0} m up; in reach is {2:0.0} across, 2.6 up or down)", Mathf.Sqrt(across), rise, Reach);
            if (!Settled())
                return string.Format("she is not down and still (rotor {0:0.00}, drifting {1:0.0} m/s)", rig.Turning, _seenVel.magnitude);
            return "a door in reach but the door nearest him was weighed out (another helicopter nearer?)";
        }

        /// <summary>
        /// Dead zone of 0.12, rescaled to keep the full range: 0.56 becomes 0.5 and 1 stays 1.
        /// </summary>
        static float Dz(float v)
        {
            if (Mathf.Abs(v) < 0.12f) return 0f;
            return (v - Mathf.Sign(v) * 0.12f) / 0.88f;
        }

        /// <summary>
        /// While parked, estimates her velocity from how her transform moves, smoothed with a time
        /// constant of about 0.17 s.
        /// </summary>
        void Watch(float dt)
        {
            if (_mode != Mode.Idle || dt <= 1e-05f) return;
            Vector3 at = transform.position;
            if (_seenHas)
                _seenVel = Vector3.Lerp(_seenVel, (at - _seenPos) / dt, 1f - Mathf.Exp(-dt * 6f));
            _seenPos = at;
            _seenHas = true;
        }

        /// <summary>
        /// Settled when her rotor turns under 15% and she moves under 0.5 m/s, or when something
        /// lies within 2.077 m below her.
        /// </summary>
        bool Settled()
        {
            if (rig != null && rig.Turning < 0.15f && _seenVel.sqrMagnitude < 0.25f) return true;
            return _bodyT != null && Cast(transform.position, Vector3.down, 2.077f, out RaycastHit _);
        }

        /// <summary>
        /// Picks the boardable, parked, settled helicopter whose door is nearest him across the
        /// ground. She must be within 8 m, moving with him to within 4 m/s, with the door within
        /// Reach and 2.6 m of his height.
        /// </summary>
        static SwingHeliFlight Nearest(Vector3 me)
        {
            SwingHeliFlight found = null;
            float best = Reach * Reach;
            for (int i = 0; i < All.Count; i++)
            {
                SwingHeliFlight h = All[i];
                if (h == null || !h.boardable || h._mode != Mode.Idle || !h.isActiveAndEnabled || h.rig == null) continue;
                Transform t = h.transform;
                if ((t.position - me).sqrMagnitude > 64f) continue;
                if ((h._seenVel - _motor.Velocity).magnitude > 4f) continue;

                float nearestDoor = float.MaxValue;
                for (int d = 0; d < Doors.Length; d++)
                {
                    Vector3 door = t.TransformPoint(Doors[d]);
                    if (Mathf.Abs(door.y - me.y) > 2.6f) continue;
                    nearestDoor = Mathf.Min(nearestDoor, new Vector2(door.x - me.x, door.z - me.z).sqrMagnitude);
                }
                if (nearestDoor < best && h.Settled())
                {
                    best = nearestDoor;
                    found = h;
                }
            }
            return found;
        }

        /// <summary>
        /// Puts him straight into a helicopter, skipping the door checks. It refuses while he flies
        /// one, while there is no motor, or when she is falling or wrecked.
        /// </summary>
        public static bool TakeFromRide(SwingHeliFlight h)
        {
            if (h == null || h.rig == null || !h.isActiveAndEnabled || Flown != null || _motor == null) return false;
            if (h._mode == Mode.Wreck || h._mode == Mode.Falling) return false;
            Enter(h);
            return true;
        }

        /// <summary>
        /// Makes her the flown helicopter, takes over her rig, makes his body kinematic without a
        /// collider, and hides his renderers until Leave.
        /// </summary>
        static void Enter(SwingHeliFlight h)
        {
            Flown = h;
            NearOne = null;
            h.TakeOver();
            h._heard = true;
            if (_prb != null)
            {
                _prb.linearVelocity = Vector3.zero;
                _prb.isKinematic = true;
            }
            if (_pcol != null) _pcol.enabled = false;

            _hidden.Clear();
            foreach (Renderer r in _motor.GetComponentsInChildren<Renderer>())
            {
                if (r.enabled)
                {
                    r.enabled = false;
                    _hidden.Add(r);
                }
            }

            _camHas = false;
            _view = 0;
            _exitHeld = 0f;
            _shake = 0f;
            Debug.Log(string.Format("[SWING] heli · he takes the {0} ({1}) at ({2:0}, {3:0}, {4:0}): rotor from {5:0}%",
                h.label, h.rig.Livery, h._pos.x, h._pos.y, h._pos.z, h._rpm * 100f));
        }

        /// <summary>
        /// Moves her from parked to Flying. It starts the model from her pose and speed and claims
        /// the rig, saving its state once for HandBack.
        /// </summary>
        void TakeOver()
        {
            TakePose();
            // Measured drift under 0.2 m/s counts as none.
            _vel = _seenVel.sqrMagnitude < 0.04f ? Vector3.zero : _seenVel;
            _yawRate = 0f;
            _alone = 0f;
            _c = FlatPitch;
            _liftEase = 1f;
            _trim = Vector2.zero;
            _mode = Mode.Flying;

            // Claims the rig only once. A second takeover while the rotor is still running down
            // keeps the state saved the first time.
            if (!_rotorMine)
            {
                _rotorMine = true;
                // Starts from whichever of the set and measured rotor speeds is higher, so a
                // running rotor is not restarted from zero.
                _rpm = Mathf.Clamp01(Mathf.Max(rig.Rotor, rig.Turning));
                _lightsWere = rig.Lights;
                _washWas = rig.Downwash;
                _searchWas = rig.Searchlight;
                _searchLampWas = rig.SearchLamp != null && rig.SearchLamp.gameObject.activeSelf;
                _noseLampWas = rig.NoseLamp != null && rig.NoseLamp.gameObject.activeSelf;
                _interpWas = _body.interpolation;
            }

            rig.Lights = true;
            rig.Downwash = true;
            _body.interpolation = RigidbodyInterpolation.Interpolate;

            if (!_probed)
            {
                _probed = true;
                SwingDynamicLightProbe.Attach(gameObject, 0.4f, 12);
            }

            // Taken while spinning fast and airborne, she starts at hover collective and does not
            // drop.
            if (_rpm > 0.8f && !Settled()) _c = Hover;
        }

        /// <summary>
        /// Reads yaw, pitch and roll from her transform in the same convention Step uses to rebuild
        /// _rot, and stores how the body sits relative to it.
        /// </summary>
        void TakePose()
        {
            _pos = transform.position;
            _rot = transform.rotation;
            _offRot = Quaternion.Inverse(_rot) * _bodyT.rotation;
            _offPos = Quaternion.Inverse(_rot) * (_bodyT.position - _pos);
            Vector3 fwd = _rot * Vector3.forward;
            Vector3 right = _rot * Vector3.right;
            _yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            _pitch = -Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
            _roll = -Mathf.Asin(Mathf.Clamp(right.y, -1f, 1f)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Puts him out. If she was airborne, she goes home at once and is not left flying empty.
        /// </summary>
        public static void LetGo()
        {
            SwingHeliFlight h = Flown;
            if (h == null) return;
            bool inAir = !h._onGround;
            Leave(false);
            if (inAir) h.Respawn();
        }

        /// <summary>
        /// Takes him out of the flown helicopter. His renderers, collider and physics come back,
        /// and he bails to the side when bail is set or steps down beside her otherwise.
        /// </summary>
        static void Leave(bool bail)
        {
            SwingHeliFlight h = Flown;
            if (h == null) return;
            Flown = null;
            _exitHeld = 0f;
            Vector3 spot;

            foreach (Renderer r in _hidden)
                if (r != null) r.enabled = true;
            _hidden.Clear();
            if (_pcol != null) _pcol.enabled = true;
            if (_prb != null) _prb.isKinematic = false;
            h.rig.hidePilot = false;

            // He leaves 2.3 m off her right side, with her velocity plus 4.5 m/s sideways and 1.5
            // up. A base jump takes him when one can start, otherwise his body is thrown.
            if (bail)
            {
                Vector3 side = h._rot * Vector3.right;
                spot = h._pos + h._rot * new Vector3(2.3f, -0.3f, 1.2f);
                Vector3 fling = h._vel + side * 4.5f + Vector3.up * 1.5f;
                if (!SwingParachute.BaseJump(spot, fling) && _prb != null)
                {
                    _prb.position = spot;
                    _prb.linearVelocity = fling;
                }
                // Only a flying helicopter becomes unmanned; a falling or wrecked one keeps its
                // mode.
                if (h._mode == Mode.Flying) h._mode = Mode.Unmanned;
                Debug.Log(string.Format("[SWING] heli · he bails out at {0:0} m, {1:0} m/s: she flies on with nobody", h._agl, h._vel.magnitude));
            }
            else
            {
                // Falls back to a spot beside the cockpit. It uses the first step-out point with
                // ground from 2.5 m above to 2 m below.
                spot = h._pos + h._rot * new Vector3(2.2f, -1.627f + 0.2f, SwingHeliShape.Eye.z - 0.1f);
                foreach (Vector3 at in StepOut)
                {
                    Vector3 p = h._pos + h._rot * at;
                    if (h.Cast(p + Vector3.up * 2.5f, Vector3.down, 4.5f, out RaycastHit hit))
                    {
                        spot = hit.point + Vector3.up * 0.1f;
                        break;
                    }
                }
                if (_prb != null)
                {
                    _prb.position = spot;
                    _prb.linearVelocity = Vector3.zero;
                }
                // Parks her with a reset velocity estimate so she can be boarded again.
                if (h._mode != Mode.Wreck)
                {
                    h._mode = Mode.Idle;
                    h._vel = Vector3.zero;
                    h._seenVel = Vector3.zero;
                    h._seenHas = false;
                }
                Debug.Log("[SWING] heli · he steps out; her rotor runs down");
            }

            if (_motor != null)
            {
                _motor.transform.position = spot;
                // Stops his motor from later returning him to a spot recorded before the flight.
                _motor.ForgetSafePosition();
            }
            // Ends the wind loop that Sound plays only while he flies.
            SwingSfx.LoopAt("flight_wind", 0f, null, 14f, 1f, 3f);
        }

        /// <summary>
        /// Keeps his hidden body at the seat.
        /// </summary>
        void PinPilot()
        {
            if (_prb == null) return;
            _prb.MovePosition(_pos + _rot * (SwingHeliShape.PilotHip + Vector3.up * 0.15f));
        }

        /// <summary>
        /// Keeps the strongest pending shake; Camera_ decays it.
        /// </summary>
        static void Shake(float k)
        {
            _shake = Mathf.Max(_shake, k);
        }

        /// <summary>
        /// Sound for any helicopter that holds its rotor and is flown or still heard. The lamp,
        /// camera and unmanned landing checks follow.
        /// </summary>
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            bool mine = Flown == this;
            if (_rotorMine && (mine || _heard)) Sound(mine);

            if (!mine)
            {
                // The single landing light is shared, so only a helicopter it is still attached to
                // turns it off.
                if (_landing != null && _landing.enabled && _landing.transform.parent == transform)
                    _landing.enabled = false;
                // An unmanned helicopter that has come to rest on the ground parks again.
                if (_mode == Mode.Unmanned && _onGround && _vel.sqrMagnitude < 1f)
                {
                    _mode = Mode.Idle;
                    _seenHas = false;
                }
                // After 60 s with nobody at the controls she goes home.
                if (_mode == Mode.Unmanned && _alone > 60f) Respawn();
                return;
            }

            rig.hidePilot = _view == 1;
            // The landing light comes on below 28 m at night.
            rig.LandingLight = _agl < 28f && SwingTimeOfDay.LampNight > 0.25f;
            LandingLamp();
            Camera_(dt);
        }

        /// <summary>
        /// One spotlight serves whichever helicopter is flown. It is created once and re-parented
        /// under her nose.
        /// </summary>
        void LandingLamp()
        {
            if (!rig.LandingLight || _mode == Mode.Wreck || !rig.NoseLampAlive)
            {
                if (_landing != null) _landing.enabled = false;
                return;
            }
            if (_landing == null)
            {
                _landing = new GameObject("HeliLandingLight").AddComponent<Light>();
                _landing.type = LightType.Spot;
                _landing.spotAngle = 62f;
                _landing.range = 70f;
                _landing.color = new Color(1f, 0.96f, 0.88f);
                _landing.shadows = LightShadows.None;
            }
            if (_landing.transform.parent != transform)
            {
                _landing.transform.SetParent(transform, false);
                _landing.transform.localPosition = SwingHeliShape.LandingAt;
                _landing.transform.localRotation = Quaternion.LookRotation(new Vector3(0f, -0.8f, 0.6f), Vector3.up);
            }
            // Fades in as LampNight goes from 0.25 to 0.65; at 0.45 intensity is 1.6.
            _landing.intensity = 3.2f * Mathf.Clamp01((SwingTimeOfDay.LampNight - 0.25f) / 0.4f);
            _landing.enabled = true;
        }

        /// <summary>
        /// Drives the main camera: an eye point in cockpit view, or a chase arm behind her that
        /// shortens against obstacles.
        /// </summary>
        void Camera_(float dt)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Transform ct = cam.transform;
            Vector3 at = transform.position;
            Quaternion rot = transform.rotation;

            // Shake fades by 1.6 per second. Storm, ground rolling and mid-range rpm add a steady
            // rumble.
            _shake = Mathf.MoveTowards(_shake, 0f, dt * 1.6f);
            float rumble = Mathf.Clamp01(SwingWeather.Storm) * 0.06f
                           + (_onGround ? Mathf.Clamp01(_vel.magnitude / 12f) * 0.2f : 0f)
                           + (1f - Mathf.Abs(_rpm * 2f - 1f)) * 0.05f;
            Vector3 jolt = Random.insideUnitSphere * (_shake + rumble) * (_view == 1 ? 0.025f : 0.2f);

            if (_view == 1)
            {
                // In the cockpit, look turns the view up to 55 degrees up or down and 115 either
                // side.
                Quaternion look = Quaternion.Euler(-_look.y * 55f, _look.x * 115f, 0f);
                ct.position = transform.TransformPoint(SwingHeliShape.Eye) + jolt;
                ct.rotation = rot * look;
                cam.nearClipPlane = 0.01f;
                cam.fieldOfView += (72f - cam.fieldOfView) * (1f - Mathf.Exp(-dt * 3f));
                return;
            }

            Vector3 fwd = rot * Vector3.forward;
            // The chase camera takes her heading and a quarter of her nose pitch, clamped to ±8
            // degrees, so she can pitch without the horizon swinging.
            Quaternion want = Quaternion.Euler(
                Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg * 0.25f, -8f, 8f),
                Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, 0f);
            if (!_camHas)
            {
                _camRot = want;
                _camHas = true;
                _camDist = 16f;
            }
            _camRot = Quaternion.Slerp(_camRot, want, 1f - Mathf.Exp(-dt * 4f));

            Quaternion orbit = Quaternion.Euler(-_look.y * 40f, _look.x * 160f, 0f);
            Vector3 pivot = at + Vector3.up * 0.9f;
            // The arm lengthens with speed: 15.5 m when still and 18.5 m at 60 m/s.
            Vector3 arm = _camRot * orbit * new Vector3(0f, 4.6f, -(15.5f + _vel.magnitude * 0.05f));
            float dist = arm.magnitude;
            Vector3 dir = arm / dist;
            // An obstacle pulls the camera in, no closer than 3.5 m. It closes quickly and drifts
            // back out slowly.
            if (Cast(pivot, dir, dist, out RaycastHit hit, 0.45f))
                dist = Mathf.Max(3.5f, hit.distance - 0.2f);
            _camDist = Mathf.Lerp(_camDist, dist, 1f - Mathf.Exp(-dt * (dist < _camDist ? 14f : 3f)));

            ct.position = pivot + dir * _camDist + jolt;
            ct.rotation = Quaternion.LookRotation(pivot + _camRot * new Vector3(0f, 0.6f, 5f) - ct.position, Vector3.up);
            cam.nearClipPlane = 0.3f;
            // Field of view widens from 62 to 71 degrees by 70 m/s.
            float fov = 62f + Mathf.Clamp01(_vel.magnitude / 70f) * 9f;
            cam.fieldOfView += (fov - cam.fieldOfView) * (1f - Mathf.Exp(-dt * 3f));
        }

        /// <summary>
        /// Rotor loop at the hub, or at the camera in cockpit view, where it is quieter and
        /// muffled. Loudness follows rpm and collective load, and it is silenced once when the
        /// rotor stops.
        /// </summary>
        void Sound(bool mine)
        {
            if (_rpm <= 0.01f)
            {
                if (_sounding)
                {
                    SwingSfx.LoopAt("heli_rotor", 0f, null, 14f, 1f, 3f);
                    _sounding = false;
                }
                return;
            }
            _sounding = true;

            Camera cam = Camera.main;
            bool inside = mine && _view == 1;
            Vector3 at = inside && cam != null ? cam.transform.position : transform.TransformPoint(SwingHeliShape.Hub);
            float load = Mathf.Clamp01(_c / Hover * 0.75f);
            SwingSfx.LoopAtFiltered("heli_rotor", Soft((0.3f + 0.9f * load) * _rpm * (inside ? 0.6f : 1f)), at,
                inside ? 30f : 14f, 0.55f + 0.5f * _rpm, inside ? 1500f : 22000f);
            if (mine)
                SwingSfx.LoopAt("flight_wind", Soft(Mathf.Clamp01(_vel.magnitude / 75f) * (inside ? 0.5f : 0.3f)), null,
                    10f, 0.8f + Mathf.Clamp01(_vel.magnitude / 80f) * 0.4f, 3f);
        }

        /// <summary>
        /// Eases loudness: 1 - e^(-1.25x), so 1 becomes about 0.71 and it never passes 1.
        /// </summary>
        static float Soft(float x)
        {
            if (x <= 0f) return 0f;
            return 1f - Mathf.Exp(-x * 1.25f);
        }

        void OnGUI()
        {
            // Draws on the repaint event only.
            if (Event.current.type != EventType.Repaint) return;
            if (SwingHomeScreen.HudSuppressed || SwingStoryGuide.HidesHud) return;
            if (_input != null && (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive)) return;

            bool pad = SwingPrompt.Pad;
            float k = SwingUI.K;
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;

            if (Flown == null)
            {
                // When he is not flying, only the helicopter he can board shows a prompt.
                if (NearOne == this)
                    SwingUI.Prompt(cx, Screen.height * 0.72f, pad ? "Y" : "F", "FLY THE " + label, SwingUI.SwingC);
                return;
            }
            if (Flown != this) return;

            // Ground speed in knots, with height converted to feet.
            float knots = new Vector2(_vel.x, _vel.z).magnitude * 1.943844f;
            float feetUp = Mathf.Max(0f, _agl) * 3.28084f;
            float w = 124f * k;
            float h = 46f * k;
            float off = 330f * k;
            float line = 16f * k * 1.35f;

            Box(new Rect(cx - off - w * 0.5f, cy - h * 0.5f, w, h), knots.ToString("0"));
            SwingUI.Text(new Rect(cx - off - w, cy + h * 0.5f + 4f * k, w * 2f, line), "KNOTS", 16f, Green, TextAnchor.MiddleCenter, true);
            // Above 90 m, or with nothing found below, height is shown above SeaLevel instead of
            // above the ground.
            Box(new Rect(cx + off - w * 0.5f, cy - h * 0.5f, w, h),
                _agl > 90f ? ((_pos.y - SeaLevel) * 3.28084f).ToString("0") : feetUp.ToString("0"));
            SwingUI.Text(new Rect(cx + off - w, cy + h * 0.5f + 4f * k, w * 2f, line), _agl > 90f ? "FEET" : "FEET UP", 16f, Green, TextAnchor.MiddleCenter, true);

            // Vertical speed in feet per minute, rounded to 50. Under 60 reads LEVEL, and sinking
            // at 2 m/s reads DOWN 400.
            float fpm = _vel.y * 196.85f;
            string climb = Mathf.Abs(fpm) < 60f
                ? "LEVEL"
                : (fpm > 0f ? "CLIMB " : "DOWN ") + (Mathf.Round(Mathf.Abs(fpm) / 50f) * 50f).ToString("0");
            SwingUI.Text(new Rect(cx + off - w, cy + h * 0.5f + 8f * k + line, w * 2f, line), climb, 16f, Green, TextAnchor.MiddleCenter, true);
            SwingUI.Text(new Rect(cx - off - w, cy + h * 0.5f + 8f * k + line, w * 2f, line), "ROTOR " + (_rpm * 100f).ToString("0") + "%", 16f,
                _rpm < 0.9f ? SwingUI.HeroC : Green, TextAnchor.MiddleCenter, true);

            // Only the first matching warning shows, checked in order from most to least urgent.
            string warn = null;
            Color warnColor = Green;
            SwingHeliDamage damage = rig.Damage;
            // The fire warning shows for 0.45 s of every 0.7 s.
            bool blink = Mathf.Repeat(Time.unscaledTime, 0.7f) < 0.45f;
            if (_mode == Mode.Falling)
            {
                warn = "GOING DOWN   ·   HOLD {Y|F}  BAIL OUT";
                warnColor = SwingUI.DangerC;
            }
            else if (damage != null && damage.OnFire)
            {
                warn = blink ? (_onGround ? "ENGINE FIRE   ·   GET OUT" : "ENGINE FIRE   ·   LAND OR BAIL OUT") : " ";
                warnColor = SwingUI.DangerC;
            }
            else if (damage != null && damage.TailRotorGone && !_onGround)
            {
                warn = "TAIL ROTOR GONE   ·   KEEP YOUR SPEED UP";
                warnColor = SwingUI.DangerC;
            }
            else if (damage != null && damage.EnginePower < 0.05f)
            {
                warn = _onGround ? "ENGINE OUT" : "ENGINE OUT   ·   KEEP HER MOVING, RUN HER ON";
                warnColor = SwingUI.DangerC;
            }
            else if (damage != null && damage.EnginePower < 0.97f)
            {
                warn = "ENGINE  " + (damage.EnginePower * 100f).ToString("0") + "%";
                warnColor = SwingUI.HeroC;
            }
            else if (Time.time - _strikeAt < 1.2f)
            {
                warn = "BLADE STRIKE";
                warnColor = SwingUI.DangerC;
            }
            else if (!_onGround && _vel.y < -6.5f && _agl < 40f)
            {
                warn = "SINK RATE";
                warnColor = SwingUI.DangerC;
            }
            else if (_rpm < 0.9f)
            {
                warn = "ROTOR COMING UP";
                warnColor = SwingUI.HeroC;
            }
            else if (_onGround && _coll <= 0.04f)
            {
                warn = "{RT|SHIFT}  LIFT OFF";
            }
            else if (rig.Searchlight)
            {
                warn = "SEARCHLIGHT";
            }
            if (warn != null) SwingUI.HintLine(cy + 150f * k, warn, warnColor, 1f, 18f);

            // The exit hint follows the same rule as the exit input: a tap when stopped on the
            // ground, otherwise hold to bail.
            bool canStep = _onGround && _vel.magnitude < 3f;
            string hints = pad
                ? "{LS}  FLY   ·   {RT} / {LT}  UP / DOWN   ·   {LB} / {RB}  TURN   ·   {X}  SEARCHLIGHT   ·   {VIEW}  CAMERA   ·   " + (canStep ? "{Y}  GET OUT" : "HOLD {Y}  BAIL OUT")
                : "W A S D  FLY   ·   SHIFT / CTRL  UP / DOWN   ·   Q / E  TURN   ·   X  SEARCHLIGHT   ·   C  CAMERA   ·   " + (canStep ? "F  GET OUT" : "HOLD F  BAIL OUT");
            SwingUI.HintLine(Screen.height - 40f * k - line, hints, SwingUI.Ink, 0.9f, 16f);
        }

        /// <summary>
        /// Green outlined box with large centred text.
        /// </summary>
        static void Box(Rect r, string s)
        {
            Line(new Vector2(r.x, r.y), new Vector2(r.xMax, r.y), Green);
            Line(new Vector2(r.x, r.yMax), new Vector2(r.xMax, r.yMax), Green);
            Line(new Vector2(r.x, r.y), new Vector2(r.x, r.yMax), Green);
            Line(new Vector2(r.xMax, r.y), new Vector2(r.xMax, r.yMax), Green);
            SwingUI.Text(r, s, 28f, Green, TextAnchor.MiddleCenter, true);
        }

        /// <summary>
        /// Draws a line as a thin textured rectangle. The GUI matrix is rotated about its start and
        /// then both matrix and colour are restored. Lines shorter than half a pixel are skipped.
        /// </summary>
        static void Line(Vector2 from, Vector2 to, Color color)
        {
            Vector2 d = to - from;
            float len = d.magnitude;
            if (len < 0.5f) return;
            if (_px == null) _px = Texture2D.whiteTexture;
            float thick = Mathf.Max(2f, 2f * SwingUI.K);
            Matrix4x4 was = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, from);
            GUI.color = color;
            GUI.DrawTexture(new Rect(from.x, from.y - thick * 0.5f, len, thick), _px);
            GUI.matrix = was;
            GUI.color = Color.white;
        }
    }
}
