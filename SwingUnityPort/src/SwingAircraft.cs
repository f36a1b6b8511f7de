/*
 * Moves one carrier jet or starfighter on each fixed step. FixedUpdate picks a path from the mode
 * (wreck, scripted driver, parked, catapult or free flight), splits fast motion into substeps, and
 * hands the resulting _pos and _rot to a kinematic Rigidbody. Step adds lift, drag, thrust and
 * gravity into _vel, then runs ground handling, collision, rate-based turning and the hook.
 * StepAssist instead blends toward a wanted velocity built from throttle and height, and the field
 * helpers cast around the craft to cap how fast that velocity may close on nearby surfaces,
 * recording each cap for a second correction after the blend. Spawn builds the rig and calls
 * Setup, which fills the per-type constants that every step reads.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Carrier-based strike fighters and a starfighter, flown by a kinematic flight model: rates rather
    /// than torques, drag growing with α² and β², a roll-off past the stall, and thrust that falls off
    /// as the air thins. An assisted mode flies the starfighter at a set speed and keeps it clear of
    /// walls, decks and the ground.
    /// </summary>
    [DefaultExecutionOrder(995)]
    public sealed partial class SwingAircraft : MonoBehaviour
    {
        /// <summary>
        /// The aircraft under player control. FixedUpdate compares against it to decide whether
        /// stick inputs are kept, and OnDestroy clears it.
        /// </summary>
        public static SwingAircraft Flown { get; private set; }
        /// <summary>An aircraft or a helicopter is being flown.</summary>
        public static bool Piloting => Flown != null || SwingHeliFlight.Piloting;
        public static SwingAircraft NearOne { get; private set; }
        /// <summary>
        /// Falls back to the helicopter's velocity when no jet is flown.
        /// </summary>
        public static Vector3 FlownVelocity => Flown != null ? Flown._vel : SwingHeliFlight.FlownVelocity;
        public Vector3 Velocity => _vel;
        public float Afterburner => _abK;
        /// <summary>
        /// AssistCruise is the assisted speed at full throttle, capped to AssistNearShip inside a
        /// ship zone. AssistBrake and AssistRcs cap per-second change along and across the nose,
        /// and the Field values shape the surface brake. AssistFloor is both the height kept above
        /// ground and the distance per substep in FixedUpdate.
        /// </summary>
        const float AssistCruise = 160, AssistNearShip = 90, AssistBrake = 40, AssistRcs = 30,
                    AssistPitchRate = 45f, AssistMaxPitch = 80, AssistTurnRate = 50, AssistBank = 25,
                    AssistRollRate = 90, FieldBrake = 30f, FieldR = 3f, FieldGap = 6f, AssistCrash = 14f,
                    AssistFloor = 2.5f, TakeoffHeight = 12f;
        /// <summary>
        /// _takeoff counts down the assisted takeoff climb in seconds, and _hold records the cruise
        /// speed last asked for.
        /// </summary>
        float _aPitch, _aTurn, _aRoll, _takeoff, _hold;

        /// <summary>
        /// Count of surface limits recorded in _fieldN and _fieldA, reset at the start of each
        /// StepAssist.
        /// </summary>
        int _fieldCount;

        public SwingAircraftBuild.Type type;
        public SwingAircraftBuild.Rig rig;
        Rigidbody _body;
        Vector3 _home;
        Quaternion _homeRot;
        /// <summary>
        /// -1 means the aircraft has no catapult.
        /// </summary>
        int _homeCat = -1;
        /// <summary>
        /// Per-type constants from Setup: mass, wing area, lift slope, stall and maximum angle of
        /// attack in radians, drag terms, military and afterburner thrust, g limit, and the roll,
        /// pitch and yaw rate limits in rad/s that Turn scales by the stick.
        /// </summary>
        float _mass, _S, _CLa, _aStall, _aMax, _CD0, _kInd, _Tmil, _Tab, _gLim, _pMax, _qMax, _rMax,
              _vRot, _hitR;
        bool _space;
        float _thrustVac, _boost, _rcs;
        enum Mode { Parked, Cat, Flying, Trapped, Wreck, Ready = Parked }   // SwingAircraft.Damage.cs calls a parked jet Ready
        Mode _mode = Mode.Parked;
        /// <summary>
        /// The three components hold pitch, yaw and roll rate in that order, matching the target
        /// vector built in Turn.
        /// </summary>
        Vector3 _pos, _vel, _w;                // body angular rate, rad/s, world
        Quaternion _rot;
        float _throttle, _abK, _hookK, _alpha, _mach;
        bool _hookDown, _onGround;
        float _pitch, _roll, _yaw;             // command [-1,1]
        bool _abHeld, _brake, _retro;
        float _hovFwd, _hovSide, _hovUp, _retroPuff;
        float _catS, _catV, _catLen;
        Vector3 _catA, _catDir;
        bool _catFired, _hookHad;
        Vector3 _hookPrev;
        float _wreckAt, _alone;
        static SwingOcean _ocean;
        SwingCarGlass _canopyGlass;

        /// <summary>
        /// After a launch, _catRise holds the degrees of nose-up still to add, applied at
        /// CatRiseRate degrees per second in Step; for example, 12 degrees takes 0.4 s.
        /// </summary>
        const float CatRise = 12f, CatRiseRate = 30f;
        float _catRise;

        static SwingPlayerMotor _motor;
        static Rigidbody _prb;
        static Collider _pcol;
        static SwingInput _input;
        static bool _fPrev, _yPrev, _xPrev, _gPrev, _hPrev, _cPrev, _rsPrev, _launchPrev, _towPrev, _pad,
                    _gearDnPrev, _gearUpPrev, _hookBtnPrev, _bPadPrev, _missilePrev, _lsClickPrev;
        bool _firing;
        static float _exitHeld;
        static int _view;
        static float _shake;
        static Vector2 _look;
        static bool _camHas;
        Renderer _airframeR;
        static Light _landing;
        string _boardVerb, _speedS, _ftS, _thrS, _gS;
        int _machN, _aoaN;
        static GUIStyle _hud;
        static Texture2D _px;
        SwingTraffic.Car _shell;
        MeshFilter _airframe;
        Bounds _boxA, _boxB, _reach;
        Vector3 _engAt, _engHalf;
        bool _engTwin;
        bool _adrift, _wreckStays;
        static int _lookN;
        float _laserRoll, _laserYaw;
        bool _laserCut, _laserStabL, _laserStabR;

        const float PilotMakeIn = 300f, PilotDropOut = 450f, PilotHolds = 1f, PilotScreen = 0.006f, LaidFor = 45f;
        const int PilotMakeEvery = 3;
        static int _pilotSerial;
        const float SeatRake = 14f;
        PilotSeat _seat;
        bool _crewed, _seatTaken;
        static Camera _pilotCam;
        static Material _jetVisor;
        const SwingBystanders.Side PilotSide = SwingBystanders.Side.Officer;

        float _gunOwed;
        int _gunN;
        const float GunsMeetAt = 500f;
        float _missileCd;
        static SwingGunner _gunner;
        static Light _flash;
        Lock _lock;
        const float U = 6.76f;
        static SwingOpponentDirector _director;
        Lock _lockWas;
        Vector3 _lockWasAt, _lockVel;
        const float LaserCone = 12f;
        Vector3 _shotAt, _shotVel;
        const float ShotFar = 1500f, BoltSpeed = 520f, CannonFade = 12f;
        float _boltOff;
        static Transform _fire;
        static Material _fireMat;
        static ParticleSystem _landed;
        static Mesh _missileMesh;
        static Material _missileMat, _trailMat;
        static SwingPlayerMotor _him;

        internal System.Action<float> driver;
        internal bool passenger;
        Transform _backSeat;

        const float SfTurnMax = 150f, SfTurnGain = 5f, SfReverse = 20f, SfLand = 18f, ArcadeGearTakes = 12f;
        float _sfAimYaw, _sfAimPitch, _sfYaw, _sfPitch, _sfRoll, _sfCruise, _sfThr, _sfSide, _sfLift, _sfRollIn;
        bool _sfBoost, _sfStop, _sfDrift;
        float _sfBoostK, _sfDriftK, _sfBarrelDir, _sfTakeoff;
        bool _onGroundWas, _sfOverSolid;
        Vector3 _sfCamOff;
        bool _sfCamHas;
        static bool _sfQPrev, _sfEPrev, _sfDlPrev, _sfDrPrev, _sfViewPrev, _sfMissilePrev;
        static SwingCameraRig _sfRig;
        static ParticleSystem _sfLines;
        static ParticleSystem.EmitParams _sfEp;
        Transform _plasma;
        Material _plasmaMat;
        static Mesh _cup;
        static Texture2D _cupFade;

        static float SeaLevel => -2.0710058f;

        /// <summary>
        /// While no ocean has been found, the scene is searched at most once every 3 s of unscaled
        /// time rather than on every call. Returns true only when an ocean exists and is active and
        /// enabled.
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
        /// Records the spawn place and facing as home, so a later Respawn has somewhere to return
        /// to. A catIndex of -1 leaves the jet off any catapult.
        /// </summary>
        public static SwingAircraft Spawn(SwingAircraftBuild.Type type, Transform parent, Vector3 at,
            Quaternion facing, int catIndex = -1)
        {
            var rig = SwingAircraftBuild.Build(type, parent, at, facing);
            var a = rig.root.gameObject.AddComponent<SwingAircraft>();
            a.type = type; a.rig = rig; a.cat = catIndex;
            a._home = at; a._homeRot = facing; a._homeCat = catIndex;
            a.label = type == SwingAircraftBuild.Type.Lightning ? "F-35C LIGHTNING II"
                    : type == SwingAircraftBuild.Type.SuperHornet ? "F/A-18E SUPER HORNET" : "STARFIGHTER";
            a.Setup();
            return a;
        }

        /// <summary>
        /// Loads the flight constants for the type, seeds the simulated pose from the transform,
        /// and adds the kinematic body and hull colliders before pilot setup and registration.
        /// </summary>
        void Setup()
        {
            switch (type)
            {
                case SwingAircraftBuild.Type.SuperHornet:
                    _mass = 21000f; _S = 46.5f; _CLa = 5.0f; _aStall = 0.38f; _aMax = 0.44f;
                    _CD0 = 0.022f; _kInd = 0.14f; _Tmil = 124000f; _Tab = 196000f; _gLim = 7.5f;
                    _pMax = 3.8f; _qMax = 0.55f; _rMax = 0.35f; _vRot = 62f; _hitR = 1.1f;
                    break;
                case SwingAircraftBuild.Type.Lightning:
                    _mass = 22500f; _S = 62.1f; _CLa = 4.6f; _aStall = 0.40f; _aMax = 0.47f;
                    _CD0 = 0.021f; _kInd = 0.13f; _Tmil = 125000f; _Tab = 191000f; _gLim = 7.5f;
                    _pMax = 3.2f; _qMax = 0.52f; _rMax = 0.30f; _vRot = 60f; _hitR = 1.1f;
                    break;
                // Any type other than the two named jets gets these values and becomes a space
                // craft. With _Tmil and _Tab at zero, all of its thrust comes from _thrustVac in
                // Step.
                default:         // Starfighter
                    _mass = 11000f; _S = 38f; _CLa = 3.8f; _aStall = 0.40f; _aMax = 0.5f;
                    _CD0 = 0.020f; _kInd = 0.12f; _Tmil = 0f; _Tab = 0f; _gLim = 9f;
                    _pMax = 3.5f; _qMax = 1.0f; _rMax = 0.9f; _vRot = 45f; _hitR = 1.0f;
                    _space = true; _thrustVac = 260000f; _boost = 2.8f; _rcs = 14f;
                    break;
            }

            _pos = transform.position;
            _rot = transform.rotation;
            _body = gameObject.AddComponent<Rigidbody>();
            // Kinematic, so it is moved only by MovePosition and MoveRotation in FixedUpdate.
            // Interpolation smooths rendering between fixed steps.
            _body.isKinematic = true;
            _body.interpolation = RigidbodyInterpolation.Interpolate;

            var hull = new GameObject("Hull");
            hull.transform.SetParent(transform, false);
            // Layer 2 is Unity's built-in Ignore Raycast layer, so the hull does not block
            // raycasts on the default mask.
            hull.layer = 2;
            var col = hull.AddComponent<BoxCollider>();
            // Two boxes: a fuselage block scaled from the rig length, and a thin wing slab set aft
            // and scaled from the span.
            col.center = new Vector3(0, 0.1f, 0); col.size = new Vector3(2.4f, 1.7f, rig.length * 0.92f);
            var span = hull.AddComponent<BoxCollider>();
            span.center = new Vector3(0, 0.1f, -1.2f); span.size = new Vector3(rig.span * 0.9f, 0.3f, 3.2f);
            _canopyGlass = rig.canopy != null ? rig.canopy.GetComponent<SwingCarGlass>() : null;
            if (_canopyGlass != null)
            {
                // The canopy glass is handed both hull colliders.
                _canopyGlass.passThrough = hull.GetComponents<Collider>();
            }
            Bodywork(col, span);
            PilotSetup();

            var kind = type;
            // The type is copied to a local so the registered lambda keeps this value instead of
            // reading the field later.
            SwingAnatomy.Register(transform, "jet " + kind, () => SwingAnatomyCar.MakeJet(kind));
            All.Add(this);
        }
        void OnDestroy()
        {
            All.Remove(this);
            if (Flown == this)
            {
                Flown = null;
            }
            PilotDestroyed();
        }

        /// <summary>Moves the aircraft's home to a new place and puts it there; when it has a parent the
        /// home is also kept relative to that parent.</summary>
        public void SetHome(Vector3 at, Quaternion rot)
        {
            // The home, the simulated pose, the body and the transform are all set, so the next
            // FixedUpdate starts from the new place.
            _home = at;
            _homeRot = rot;
            _pos = at;
            _rot = rot;
            if (_body != null)
            {
                _body.position = at;
                _body.rotation = rot;
            }
            transform.SetPositionAndRotation(at, rot);
            var parent = transform.parent;
            if (parent != null)
            {
                // The home is also stored in the parent's frame, as a local point and local
                // rotation.
                _homeLocal = parent.InverseTransformPoint(at);
                _homeLocalRot = Quaternion.Inverse(parent.rotation) * rot;
                _homeRel = true;
            }
        }
        Vector3 _homeLocal;
        bool _homeRel;

        /// <summary>Moves and turns the flown aircraft along with a shift of the world, then re-pins its pilot.</summary>
        public static void CarriedAcross(Vector3 jump, Quaternion turn)
        {
            // The position is only translated by jump, while velocity and attitude are rotated by
            // turn. The body and transform are updated at once so the pilot pins to the new pose.
            var f = Flown;
            if (f == null)
            {
                return;
            }
            f._pos += jump;
            f._vel = turn * f._vel;
            f._rot = turn * f._rot;
            f._body.position = f._pos;
            f._body.rotation = f._rot;
            f.transform.SetPositionAndRotation(f._pos, f._rot);
            f.PinPilot();
        }

        // ----- stepping ---------------------------------------------------------------------------

        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            // A wreck runs only its own step and skips everything below.
            if (_mode == Mode.Wreck) { StepWreck(dt); return; }
            // A true result means a driver moved the craft this step.
            if (DrivenStep(dt))
            {
                return;
            }
            bool flown = Flown == this;
            if (!flown)
            {
                // An unflown craft loses all stick, afterburner and retro input each step.
                _pitch = _roll = _yaw = 0f; _abHeld = false; _retro = false;
                LaserFlight();
                if (_adrift)
                {
                    _throttle = 0f;
                    _brake = true;
                    // Once on the ground below 0.2 m/s (0.04 squared), a drifting jet is parked
                    // and stopped.
                    if (_onGround && _vel.sqrMagnitude < 0.04f)
                    {
                        _adrift = false;
                        _brake = false;
                        _mode = Mode.Parked;
                        _vel = Vector3.zero;
                        return;
                    }
                }
                if (_mode == Mode.Flying && !_onGround)
                {
                    // Left alone in the air: hold it at idle thrust, and put it back home after a while.
                    if (!_adrift) _throttle = Mathf.MoveTowards(_throttle, 0.6f, dt * 0.2f);
                    _alone += dt;
                    if (_alone > 40f) { Respawn(); return; }
                }
                else _alone = 0f;
            }
            else _alone = 0f;
            // A parked jet follows its transform, for example when a moving parent carries it.
            if (_mode == Mode.Parked) { _pos = transform.position; _rot = transform.rotation; return; }

            if (_mode == Mode.Cat) StepCat(dt);
            else
            {
                // At high speed one kinematic step overshoots, so split it.
                int sub = Mathf.Clamp(Mathf.CeilToInt(_vel.magnitude * dt / AssistFloor), 1, 6);
                // The loop stops early if a substep wrecks or parks the craft.
                for (int i = 0; i < sub && _mode != Mode.Wreck && _mode != Mode.Parked; i++) Step(dt / sub);
            }
            // The body moves once per fixed step, after all substeps.
            _body.MovePosition(_pos);
            _body.MoveRotation(_rot);
            // The pilot is re-pinned after the body has moved, so it tracks the new pose.
            if (flown) PinPilot();
        }

        void Step(float dt)
        {
            if (_space && _mode == Mode.Flying) { StepArcade(dt); return; }
            if (_space && _assist && !_retro && _mode == Mode.Flying) { StepAssist(dt); return; }
            // SwingSpace scales air density and gravity; outside it, sea-level values are used.
            float local = SwingSpace.Active ? SwingSpace.AirScale : 1f;
            float rho = 1.225f * local;
            float g = 9.81f * (SwingSpace.Active ? SwingSpace.GravityScale : 1f);
            Vector3 fwd = _rot * Vector3.forward, up = _rot * Vector3.up, right = _rot * Vector3.right;
            float V = _vel.magnitude;
            Vector3 wind = V > 0.5f ? _vel / V : fwd;
            // Alpha is positive when the velocity has a component along body-down. Below 3 m/s,
            // alpha and beta stay zero.
            float alpha = V > 3f ? Mathf.Atan2(-Vector3.Dot(_vel, up), Vector3.Dot(_vel, fwd)) : 0f;
            float beta = V > 3f ? Mathf.Asin(Mathf.Clamp(Vector3.Dot(_vel, right) / V, -1f, 1f)) : 0f;
            _alpha = alpha; _mach = V / 340f;

            float q = 0.5f * rho * V * V;
            // Lowered gear adds up to 0.5 × _gearK of lift, fading linearly to zero at 120 m/s; at
            // 60 m/s it adds 0.25 × _gearK.
            float CL = Lift(alpha) + 0.5f * _gearK * Mathf.Clamp01(1f - V / 120f);
            Vector3 liftDir = up - wind * Vector3.Dot(up, wind);        // perp to velocity (bank tilts it)
            // When the velocity is parallel to body-up, the lift direction falls back to body-up.
            liftDir = liftDir.sqrMagnitude > 1e-6f ? liftDir.normalized : up;
            Vector3 L = liftDir * (q * _S * CL);
            // Wave drag starts at Mach 0.85 and grows 0.25 per Mach, capped at 0.045, which is
            // reached near Mach 1.03.
            float mach = _mach > 0.85f ? Mathf.Min(0.045f, (_mach - 0.85f) * 0.25f) : 0f;
            float CD = _CD0 + _kInd * CL * CL + 0.03f * _gearK + 0.004f * _hookK + 0.6f * beta * beta + mach
                       + (_brake && !_onGround ? 0.05f : 0f);
            // Besides drag along the wind, a side force opposes sideslip in proportion to beta.
            Vector3 Dr = -wind * (q * _S * CD) - right * (q * _S * 0.4f * beta);
            // Space craft: throttle × _thrustVac, multiplied by up to _boost (2.8) at full
            // afterburner, and zero under retro. Jets: for example, 124000 + 72000 = 196000 N at
            // full throttle and afterburner, scaled by air density × 1.25 clamped to 1, so full
            // thrust holds down to 0.8 air scale.
            float thrust = _space ? (_retro ? 0f : _throttle * _thrustVac * (1f + _abK * (_boost - 1f)))
                                   : (_throttle * _Tmil + _abK * (_Tab - _Tmil)) * Mathf.Clamp01(local * 1.25f);
            Vector3 T = fwd * thrust;
            Vector3 F = L + Dr + T + Vector3.down * (g * _mass);
            Vector3 accel = F / _mass;
            // Load factor along body-up: the acceleration minus gravity, in g.
            _g = Vector3.Dot(accel + Vector3.up * g, up) / 9.81f;
            Vector3 oldVel = _vel;
            _vel += accel * dt;
            if (!_space) _vel = SwingSpace.Ceiling(_pos, _vel, oldVel, dt, true);
            // An assisted space craft in thin air sheds sideways velocity through its thrusters,
            // harder as the air thins, and the brake slows it toward zero.
            if (_space && _assist && local < 0.5f)
            {
                Vector3 lat = _vel - fwd * Vector3.Dot(_vel, fwd);
                _vel -= Vector3.ClampMagnitude(lat, _rcs * dt * (1f - local));
                if (_brake) _vel = Vector3.MoveTowards(_vel, Vector3.zero, _rcs * 1.5f * dt);
            }
            // Retro: gravity cancelled, and once slow enough the stick moves it on the level.
            if (_space && _retro && _mode == Mode.Flying)
            {
                // Gravity is added back, cancelling what F already took away.
                _vel += Vector3.up * g * dt;
                Vector3 craft = Vector3.zero;
                // Below AssistBank speed (25), the stick asks for a level hover velocity of up to
                // 14 forward, 9 sideways and 9 up or 6 down. Velocity then moves toward it at 88
                // m/s².
                if (_vel.magnitude < AssistBank)
                {
                    Vector3 ca = fwd; ca.y = 0; ca = ca.sqrMagnitude > 1e-4f ? ca.normalized : Vector3.forward;
                    Vector3 cb = Vector3.Cross(Vector3.up, ca);
                    craft = ca * (_hovFwd * 14f) + cb * (_hovSide * 9f)
                          + Vector3.up * (_hovUp > 0f ? _hovUp * 9f : _hovUp * 6f);
                }
                _vel = Vector3.MoveTowards(_vel, craft, 88f * dt);
            }
            // Trapped: speed bleeds off with V squared until it stops, and can never reverse.
            if (_mode == Mode.Trapped) _vel = Vector3.MoveTowards(_vel, Vector3.zero, Mathf.Clamp(V * V / 170f + thrust / _mass, 8f, 45f) * dt);
            Ground(dt, fwd, up, V, g);
            // Ground can wreck the craft, which ends the step before any move.
            if (_mode == Mode.Wreck) return;

            Vector3 newPos = _pos + _vel * dt;
            // A true result from Collide leaves _pos unmoved and skips turning and the hook.
            if (Collide(newPos, V)) return;
            _pos = newPos;
            Turn(dt, alpha, beta, q, local, V);
            if (_catRise > 0f && !_onGround)
            {
                // Pushing the nose down past -0.3 cancels whatever launch rise is left.
                if (_pitch < -0.3f) _catRise = 0f;
                else
                {
                    float done = Mathf.Min(_catRise, CatRiseRate * dt);
                    _catRise -= done;
                    _rot = Quaternion.Normalize(_rot * Quaternion.Euler(-done, 0, 0));
                }
            }
            if (_space && _retro && !_onGround && _vel.magnitude < AssistBank)
            {
                // In a slow retro hover, the nose levels toward its horizontal heading, with a
                // time constant of about 1/3 s.
                Vector3 fwdH = _rot * Vector3.forward; fwdH.y = 0;
                if (fwdH.sqrMagnitude > 1e-4f)
                    _rot = Quaternion.Slerp(_rot, Quaternion.LookRotation(fwdH.normalized, Vector3.up), 1f - Mathf.Exp(-dt * 3f));
            }
            Hook();
        }

        /// <summary>
        /// Lift is linear up to stall. Past it, lift drops 1.4 per radian beyond stall, floored at
        /// 35% of the stall value. For the Super Hornet, CL is 1.9 at 0.38 rad and about 1.58 at
        /// 0.5 rad.
        /// </summary>
        float Lift(float a)
        {
            float abs = Mathf.Abs(a);
            if (abs <= _aStall) return _CLa * a;
            float s = Mathf.Sign(a);
            return s * _CLa * _aStall * Mathf.Max(0.35f, 1f - (abs - _aStall) * 1.4f);   // past the stall
        }

        /// <summary>
        /// Rates approach a commanded target instead of coming from torques. Nothing turns on the
        /// ground.
        /// </summary>
        void Turn(float dt, float alpha, float beta, float q, float air, float V)
        {
            if (_onGround) return;
            // Control authority is full at 9000 Pa of dynamic pressure, about 121 m/s at sea-level
            // density.
            float auth = Mathf.Clamp01(q / 9000f);
            float damp = _space ? Mathf.Max(auth, 1f - air) : Mathf.Max(auth, 0.06f);
            // Pitch rate is capped so turns stay within the g limit, with speed floored at 45. For
            // the Super Hornet at 150 m/s, 7.5 × 9.81 / 150 ≈ 0.49 rad/s, which is below _qMax.
            float glimit = _gLim * 9.81f / Mathf.Max(V, 45f);
            bool aero = !_space || air > 0.3f;
            float pr = _pitch * (aero ? Mathf.Min(_qMax, glimit) : _qMax);
            if (aero)
            {
                // Pulling up fades to nothing as alpha nears _aMax. Pushing down fades to nothing
                // at -0.6 × _aMax.
                if (pr > 0 && alpha > _aMax * 0.8f) pr *= Mathf.Clamp01((_aMax - alpha) / (_aMax * 0.2f));
                if (pr < 0 && alpha < -_aMax * 0.4f) pr *= Mathf.Clamp01((alpha + _aMax * 0.6f) / (_aMax * 0.2f));
                // Past stall, the nose drops unless the pilot is pulling.
                if (alpha > _aStall && _pitch <= 0f) pr -= (alpha - _aStall) * 1.5f;
            }
            float pitchRate = pr;
            float rollRate = _roll * _pMax * (aero ? Mathf.Lerp(0.3f, 1f, auth) : 1f);
            float yawRate = _yaw * _rMax + (aero ? 3f * beta * auth : 0f);
            Vector3 target = new Vector3(pitchRate, yawRate, rollRate);
            // The rate moves toward the target exponentially, at 9 × max(0.25, damp) per second,
            // so low authority gives sluggish rate changes.
            float damping = 1f - Mathf.Exp(-dt * 9f * Mathf.Max(0.25f, damp));
            _w += (target - _w) * damping;
            // The rad/s rates become per-step degrees applied in the body frame. Normalizing keeps
            // rounding from drifting the quaternion.
            Quaternion delta = Quaternion.Euler(-_w.x * Mathf.Rad2Deg * dt, _w.y * Mathf.Rad2Deg * dt, -_w.z * Mathf.Rad2Deg * dt);
            _rot = Quaternion.Normalize(_rot * delta);
        }

        void StepAssist(float dt)
        {
            float g = 9.81f * (SwingSpace.Active ? SwingSpace.GravityScale : 1f);
            Vector3 up = Vector3.up;
            // Stick inputs are slewed at 5 per second, so a full reversal takes 0.4 s.
            _aPitch = Mathf.MoveTowards(_aPitch, _pitch, dt * 5f);
            _aTurn = Mathf.MoveTowards(_aTurn, _roll, dt * 5f);
            _aRoll = Mathf.MoveTowards(_aRoll, _yaw, dt * 5f);
            if (!_onGround) SteerAssist(dt, up);
            Vector3 fwd = _rot * Vector3.forward, upb = _rot * Vector3.up;
            float speed = _vel.magnitude;
            _alpha = 0f; _mach = speed / 340f;
            float eff = 1f + _abK * (_boost - 1f);
            // The brake asks for zero cruise.
            float cruise = _brake ? 0f : _throttle * AssistCruise * eff;
            if (SwingSpaceShip.InZone(_pos)) cruise = Mathf.Min(cruise, AssistNearShip);
            _hold = cruise;
            Vector3 des = fwd * cruise;

            // one ray down, shared by every branch below
            float agl = 999f;
            // The ray reaches SfTurnMax (150). With no hit, the height stays at 999 and no floor
            // rule applies.
            if (Physics.Raycast(_pos, Vector3.down, out var hit, SfTurnMax, Env, QueryTriggerInteraction.Ignore))
                agl = hit.distance - rig.wheelDrop;
            // Throttle on the ground opens a 4 s climb window, which ends early once height
            // reaches TakeoffHeight.
            if (_onGround && cruise > 1f) _takeoff = 4f;
            if (_takeoff > 0f) _takeoff = agl >= TakeoffHeight ? 0f : _takeoff - dt;
            // With gear down, near-zero cruise and under 15 m up, the craft settles at most 3 m/s
            // downward; at 4 m it sinks at 2.3 m/s.
            bool held = _gearDown && cruise < 2 && agl < 15f && _takeoff <= 0f;
            // During takeoff, forward speed is capped at 8 and the craft climbs at 6.
            if (_takeoff > 0f) { des = fwd * Mathf.Min(cruise, 8f); des.y = 6f; }
            else if (held) des.y = -Mathf.Min(3f, agl * 0.5f + 0.3f);
            else if (agl < AssistFloor) des.y = Mathf.Max(des.y, (AssistFloor - agl) * 1.5f);

            _fieldCount = 0;
            Vector3 have = speed > 1f ? _vel / speed : Vector3.zero;
            float desSpeed = des.magnitude;
            Vector3 want = desSpeed > 1f ? des / desSpeed : Vector3.zero;
            // The cast distance uses the larger of the current and wanted speeds.
            float reach = Mathf.Max(speed, desSpeed);
            if (have != Vector3.zero) FieldAlong(have, reach, ref des, held);   // where it is going
            // A second cast is made only when the wanted direction differs from the current one by
            // about 10 degrees or more (cosine below 0.985).
            if (want != Vector3.zero && Vector3.Dot(want, have) < 0.985f) FieldAlong(want, reach, ref des, held);   // where it is asked to go
            if (!_onGround && _takeoff <= 0f) FieldBeside(ref des, held);   // abeam of it: never fly sideways into a wall

            // Blend straight onto the wanted velocity, along the nose and sideways.
            Vector3 dv = des - _vel;
            float along = Vector3.Dot(dv, fwd);
            Vector3 lateral = dv - fwd * along;
            // Along the nose, change is capped by AssistBrake when slowing and by thrust over mass
            // when speeding up. Sideways change is capped at AssistRcs m/s².
            along = Mathf.Clamp(along, -AssistBrake, _thrustVac / _mass * eff) * dt;
            lateral = Vector3.ClampMagnitude(lateral, AssistRcs * dt);
            _vel += fwd * along + lateral;
            _g = SwingSpace.GravityScale + Vector3.Dot(fwd * along + lateral, upb) / (9.81f * dt);

            // After the blend, each recorded allowance is enforced again. Any closing speed above
            // it is removed at least at 2 × FieldBrake × dt, or a 1 - e^(-6dt) fraction of the
            // excess, whichever is larger, but never more than the excess.
            for (int i = 0; i < _fieldCount; i++)
            {
                float pen = -Vector3.Dot(_vel, _fieldN[i]) - _fieldA[i];
                if (pen <= 0f) continue;
                _vel += _fieldN[i] * Mathf.Min(pen, Mathf.Max(2f * FieldBrake * dt, pen * (1f - Mathf.Exp(-6f * dt))));
                _fieldAt = Time.time;
            }

            Ground(dt, fwd, upb, _vel.magnitude, g);
            if (_mode == Mode.Wreck) return;

            Vector3 newPos = _pos + _vel * dt;
            if (Collide(newPos, _vel.magnitude)) return;
            _pos = newPos;
        }

        /// <summary>A sphere cast along a direction; the nearest surface hit limits how fast the
        /// wanted velocity may close on it.</summary>
        void FieldAlong(Vector3 dir, float speed, ref Vector3 wantV, bool settling)
        {
            // Reach is the stopping distance at FieldBrake, plus 0.3 s of travel, the gap and four
            // radii. At 60 m/s: 60 + 18 + 6 + 12 = 96.
            float reach = speed * speed / (2f * FieldBrake) + speed * 0.3f + FieldGap + 4f * FieldR;
            int n = Physics.SphereCastNonAlloc(_pos, FieldR, dir, _fieldHits, reach, Env, QueryTriggerInteraction.Ignore);
            float at = float.MaxValue;
            Vector3 normal = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                var h = _fieldHits[i];
                if (h.collider == null || h.distance <= 0f || h.distance >= at) continue;
                at = h.distance;
                normal = h.normal;
            }
            // With nothing hit, the wanted velocity is left alone.
            if (at == float.MaxValue) return;
            // Hit distance becomes distance along the surface normal, with the cosine floored at
            // 0.05 so grazing hits still count a little.
            FieldHold(normal, at * Mathf.Max(0.05f, -Vector3.Dot(dir, normal)), ref wantV, settling);
        }

        /// <summary>How fast the aircraft may come at a surface: a square-root brake for what is still
        /// distance away and a push back for what is already too close. The allowance is recorded for
        /// the velocity correction after integrating.</summary>
        void FieldHold(Vector3 normal, float dn, ref Vector3 wantV, bool settling)
        {
            // A surface whose normal is within about 45 degrees of up counts as a deck.
            bool deck = normal.y > 0.7f;
            // Walls keep FieldGap. Decks keep the floor height plus wheel drop less the cast
            // radius, except when settling, where contact is allowed.
            float clearance = deck ? (settling ? 0f : Mathf.Max(0f, AssistFloor + rig.wheelDrop - FieldR)) : FieldGap;
            // Example: a wall at 21 m allows closing at sqrt(60 × 15) = 30 m/s. At 3 m the
            // allowance is -2.4, so the craft must move away.
            float allow = dn >= clearance
                ? Mathf.Sqrt(2f * FieldBrake * (dn - clearance))
                : -(clearance - dn) * 0.8f;
            // While settling, the craft may always sink toward a deck at 2 m/s.
            if (deck && settling) allow = Mathf.Max(allow, 2f);
            float close = -Vector3.Dot(wantV, normal);
            if (close > allow)
            {
                wantV += normal * (close - allow);
                if (close - allow > 0.5f) _fieldAt = Time.time;
            }
            // Limits are recorded only while the arrays have room.
            if (_fieldCount < _fieldN.Length)
            {
                _fieldN[_fieldCount] = normal;
                _fieldA[_fieldCount] = allow;
                _fieldCount++;
            }
        }

        /// <summary>Rays off to either side of the airframe; walls found there (not decks) hold the
        /// wanted velocity back the same way.</summary>
        void FieldBeside(ref Vector3 wantV, bool settling)
        {
            // Each side direction is turned by the aircraft's attitude and probed 13 m out.
            // Deck-like hits are skipped.
            for (int i = 0; i < BesideDirs.Length; i++)
            {
                var dir = _rot * BesideDirs[i];
                if (!Physics.Raycast(_pos, dir, out var hit, 13f, Env, QueryTriggerInteraction.Ignore) || hit.normal.y > 0.7f) continue;
                // The cast radius is subtracted so side rays measure gaps the same way the sphere
                // casts do.
                FieldHold(hit.normal, Mathf.Max(0f, hit.distance - FieldR) * Mathf.Max(0.05f, -Vector3.Dot(dir, hit.normal)), ref wantV, settling);
            }
        }
    }
}
