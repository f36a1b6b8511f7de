using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// Port of the source PlayerMotor movement and collision core.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [RequireComponent(typeof(Rigidbody), typeof(CapsuleCollider), typeof(SwingInput))]
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        /// <summary>Source world units per Unity metre. Keep the character capsule and model in metres.</summary>
        public const float SourceUnitsPerMetre = 6.76f;

        [Header("References")]
        public SwingInput input;
        public Transform facingRoot;
        public Camera movementCamera;
        public SwingWebSystem webs;
        public SwingAirTricks tricks;

        
        /// <summary>True while a skid is engaged.</summary>
        private bool _driftCapable;

        /// <summary>True while the wished course is turned off the travelled line.</summary>
        private bool _driftTurning;
        private bool _driftDirInit;

        /// <summary>Whether the skid body is still engaged — true from the moment
        /// it reads, false once it stands back up into the run.</summary>
        private bool _driftEngaged;

        /// <summary>Speed at the moment the turn is entered — what the slide has
        /// to carry off, so every skid looks the same however hard it's thrown.</summary>
        private float _driftEntrySpeed;

        private float _driftTurnSide;

        private float _driftBlend;
        private float _flashStopBlend;

        public float DriftBlend { get { return _driftBlend; } }
        public float FlashStopBlend { get { return _flashStopBlend; } }

        public float DriftTurnSide { get { return _driftTurnSide; } }

        public bool DriftEngaged => _driftEngaged;

        /// <summary>Skidding — true for the whole skid, not just the turn part of it.</summary>
        public bool Skidding => _driftEngaged;

        private void TickSkidDrift(float dt)
        {
            // Only a deliberate slide counts: it was held, you're on the ground,
            // and you're at running pace.
            bool held = SwingAbilityWheel.WallRunEnabled && input != null && input.PoseModifierHeld;
            Vector3 flat0 = _rb != null ? new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z) : Vector3.zero;
            float speed = flat0.magnitude;

            if (!held || !Grounded)
            {
                _driftEngaged = false;
            }
            else if (!_driftEngaged && speed > ActiveRunSpeed * driftMinSpeedFraction)
            {
                _driftEngaged = true;
                _driftEntrySpeed = speed;
            }

            _driftCapable = _driftEngaged;

            // The direction you're travelling, smoothed so it holds up while the body leans.
            if (speed > 0.5f)
            {
                Vector3 now = flat0 / speed;
                // The first fast-enough sample is taken directly, so the smoothing never starts
                // from a zero vector.
                if (!_driftDirInit) { _driftTravelDir = now; _driftDirInit = true; }
                else _driftTravelDir = Vector3.Slerp(_driftTravelDir, now, Mathf.Min(1f, dt * driftHeadingSmooth)).normalized;
            }

            if (!_driftCapable)
            {
                _driftTurning = false;
            }
            else if (InputMagnitude > CourseCoyote)
            {
                Vector3 course = WishDirection;
                course.y = 0f;
                if (course.sqrMagnitude > 0.0001f)
                {
                    course.Normalize();
                    // Off the travelled line is what makes this a turning run
                    // rather than braking forward.
                    float offLine = Vector3.Angle(_driftTravelDir, course);
                    // Separate enter and exit angles give hysteresis, so a course near one
                    // threshold doesn't flicker between turning and braking.
                    if (!_driftTurning && offLine > driftTurnAngle) _driftTurning = true;
                    else if (_driftTurning && offLine < driftTurnAngleExit) _driftTurning = false;

                    if (_driftTurning)
                    {
                        // The sign of the cross product's y says which side the course lies on: +1
                        // for one side and -1 for the other. It is kept while the turn lasts.
                        _driftTurnSide = Vector3.Cross(_driftTravelDir, course).y >= 0f ? 1f : -1f;
                    }
                }
            }
            else
            {
                _driftTurning = false;
            }

            // One stance at a time — the slide or the flash-stop — both easing in
            // and out under one envelope scaled by the speed the skid was entered at.
            float envelope = Mathf.Clamp01(speed / Mathf.Max(1f, _driftEntrySpeed));
            // Turn and stop targets are exclusive, so at most one pose is driven toward non-zero
            // at a time.
            float turnT = (_driftCapable && _driftTurning) ? envelope : 0f;
            float stopT = (_driftCapable && !_driftTurning) ? envelope : 0f;

            // The blend factor is clamped to 1 so a long step lands on the target instead of
            // overshooting.
            float f = Mathf.Min(1f, dt * driftPoseSettle);
            _driftBlend += (turnT - _driftBlend) * f;
            _flashStopBlend += (stopT - _flashStopBlend) * f;
        }


        /// <summary>Right-trigger boost: while held on the ground with forward
        /// input, it drains a fixed meter; releasing or running out ends it, and
        /// the meter recharges while not boosting.</summary>
        private bool _boosting;

        /// <summary>Pose settle: 0 = no boost stretch, 1 = full while _boosting.</summary>
        private float _boostBlend;

        private bool _flipAir;
        private float _energized;
        private float _energizedSurge;

        public bool BoostActive => _boosting;
        /// <summary>
        /// The reported blend also rises with _energized at 60% weight, so the stretch shows even
        /// when not boosting.
        /// </summary>
        public float BoostBlend => Mathf.Max(_boostBlend, _energized * 0.6f);
        public float BoostMeter01 => _boostMeter;

        void TickBoost(float dt)
        {
            bool held = SwingAbilityWheel.WallRunEnabled && input != null && input.WallRunRightHeld;
            bool canStart = Grounded && !WallRunOwnsVelocity && InputMagnitude > CourseCoyote;

            if (_boosting)
            {
                // The meter drains a full unit over boostMaxDuration. With 2 s and a 0.02 s step,
                // that is 0.01 per step. The 0.01 floor prevents division by zero.
                _boostMeter -= dt / Mathf.Max(0.01f, boostMaxDuration);
                if (!held || !canStart || _boostMeter <= 0f)
                {
                    _boosting = false;
                    // The meter clamps at zero, since the last drain step can overshoot below it.
                    _boostMeter = Mathf.Max(0f, _boostMeter);
                }
            }
            else
            {
                _boostMeter = Mathf.Min(1f, _boostMeter + dt / Mathf.Max(0.01f, boostRechargeTime));
                // Restarting needs at least boostMinToStart in the meter, so a nearly empty meter
                // can't flicker boost on and off.
                if (held && canStart && _boostMeter >= boostMinToStart) _boosting = true;
            }

            float target = _boosting ? 1f : 0f;
            _boostBlend += (target - _boostBlend) * Mathf.Min(1f, dt * boostBlendSettle);
        }

        private bool _flying;
        public int FlightRolls { get; private set; }

        /// <summary>Accumulated flight roll, degrees — the cork turns it ±360° per
        /// trigger and it SETTLES; it doesn't spin. 0 = level.</summary>
        private float _flightSpinDeg;
        private float _flightSpinTarget;
        private bool _flightCorkPrev;
        private float _flightSpinVel;

        public float FlightSpinDeg => _flightSpinDeg;

        /// <summary>Seconds the flight trigger must be held before it counts as a
        /// HOLD. A quicker press-release is read as a toggle TAP.</summary>
        private const float TapTime = 0.28f;
        private bool _rtPrev;
        private bool _flyLatched;

        private const float SlowCity = 9f;
        private const float SlowSpace = 24f;
        private SwingWebSystem _websForAim;
        private float _flightYawDeg;
        private float _flightPitchDeg;
        private float _flightBankDeg;
        private float _flightPoseBlend;
        private const float FlightLeavesGround = 12f;
        private bool _flightStickHeld;
        private const float SpaceCruise = 160f;
        private const float SpaceBurn = 900f;
        private const float SpaceAccel = 70f;
        private const float SpaceBurnAccel = 420f;
        private const float SpaceGrip = 2.2f;
        public static bool ContinuousPhysics;
        private const float AscentFloor = 400f;
        private const float BoostMax = 16f;
        private float _ascentT;
        private const float Afterburner = 6f;
        public const float FirstPersonShoulderLock = 15f;
        private SwingGunner _gunnerForNeck;
        private Transform _roofCar;
        private Vector3 _roofVel;
        private Vector3 _roofAnchor;
        private SwingLockOn _pointLock;
        private bool _hoverOn;
        private bool _hoverStopping;
        private bool _hoverClosing;
        private bool _pointLanded;
        private float _hoverAt;
        private float _hoverCircle;
        private Vector3 _hoverOffPrev;
        private bool _hoverHeld;
        private Vector3 _hoverHold;
        private int _hoverSerial;
        private const float BareDrift = 8f;
        private float _hoverCeil;
        private const float SinkGentle = 0.5f;
        private const float FloatBoost = 3f;
        private float _floatFast;
        private bool _floatWanted;
        private float _floatWantedAt;
        private float _catchK;
        private const float CatchStopFor = 1f;
        private float _hoverR;
        private float _hoverAz;
        private float _hoverH;
        private Vector2 _floatMouse;
        private float _floatZoom;
        private bool _zoomArmed;
        private bool _zooming;
        private const float ZoomTop = 320f;
        private const float ZoomAccel = 260f;
        private const float ZoomBrake = 900f;
        private bool _markGoing;
        private int _markGoSerial;
        private float _markGoAt;
        private const float MarkClimbTop = 90f;
        private const float MarkGoMost = 25f;

        public bool Flying => _flying;

        /// <summary>True while a latched cruise is burning: the trigger held past a tap.</summary>
        public bool FlightThrottle { get; private set; }
        public bool FlightBrake { get; private set; }

        /// <summary>When the latched flight was last toggled, in Time.time.</summary>
        public float FlightStartedAt => _flyStartedAt;

        /// <summary>Start flying on demand.</summary>
        public void StartFlying()
        {
            _flyLatched = true;
            _flyStartedAt = Time.time;
        }

        /// <summary>Yaw while flying, degrees about Unity's up axis.</summary>
        public float FlightYawDeg => _flightYawDeg;

        /// <summary>Pitch while flying, degrees, positive = nose up. The swim pitch
        /// takes over while swimming, the dive pitch while diving.</summary>
        public float FlightPitchDeg => SwingSwim.PoseBlend > 0.001f ? SwingSwim.PitchDeg
                                     : SwingDive.AirBlend     > 0.001f ? SwingDive.PitchDeg
                                     : _flightPitchDeg;

        /// <summary>Bank while flying, degrees; while swimming the swim bank takes over.</summary>
        public float FlightBankDeg => SwingSwim.PoseBlend > 0.001f ? SwingSwim.BankDeg : _flightBankDeg;

        /// <summary>The flight pitch itself, unaffected by swimming or diving.</summary>
        public float FlightThrustPitchDeg => _flightPitchDeg;

        /// <summary>
        /// The pose weight is the largest of swim, dive and flight, so any one of them can hold the
        /// body in the air pose.
        /// </summary>
        public float FlightPoseBlend => UnityEngine.Mathf.Max(
            UnityEngine.Mathf.Max(SwingSwim.PoseBlend, SwingDive.Weight),
            _flightPoseBlend);

        /// <summary>Run the flight machine for one fixed step.</summary>
        private void TickFlight(float dt)
        {
            // Hold RT to fly.
            bool rt = SwingAbilityWheel.FlightEnabled && input != null && input.WallRunRightHeld;

            // A QUICK tap (press → release inside TapTime) toggles the latched flight.
            if (rt && !_rtPrev) _rtDownAt = UnityEngine.Time.time;
            // A tap is a release within 0.28 s of the press. A longer hold flies only while held
            // and never toggles the latch.
            if (!rt && _rtPrev && UnityEngine.Time.time - _rtDownAt < TapTime)
            {
                _flyLatched = !_flyLatched;
                _flyStartedAt = UnityEngine.Time.time;
            }
            _rtPrev = rt;

            if (!SwingAbilityWheel.FlightEnabled)
            {
                _flyLatched = false;
            }

            // A latched flight that has come down to the ground for a beat shuts off.
            if (_flyLatched && _flying && Grounded && UnityEngine.Time.time - _flyStartedAt > 0.6f) _flyLatched = false;

            // Throttle is a latched flight with the trigger held past a tap; only in Space.
            FlightThrottle = _flyLatched && rt && UnityEngine.Time.time - _rtDownAt >= TapTime;
            bool space = SwingSpace.SpaceMap || SwingSpace.InSpace;
            FlightBrake = _flying && SwingAbilityWheel.FlightEnabled && input != null && input.WallRunLeftHeld;   // LT brakes in flight
            if (!space) { _flyLatched = false; FlightThrottle = false; }

            // The latched flight and its throttle are switched off.
            _flyLatched = false;
            FlightThrottle = false;

            bool on = rt;
            if (!rt) _pointLanded = false;

            // A jump-tap float lasts until landing or half a second.
            if (_floatWanted)
            {
                // A requested float clears on landing or after 0.5 s, whichever comes first.
                if (Grounded || UnityEngine.Time.time - _floatWantedAt > 0.5f) _floatWanted = false;
            }
            // && binds tighter than ||, so a landed point hold blocks only the trigger; hover or a
            // pending float keeps flight on regardless.
            on = on && !_pointLanded || _hoverOn || _floatWanted;

            // Hover pose eases in while hovering and out while zooming or not hovering.
            HoverBlend = UnityEngine.Mathf.MoveTowards(HoverBlend, _hoverOn && !_zooming ? 1f : 0f, dt * (_zooming ? 5f : SpaceGrip));
            // The crawl and climb are released before flying becomes true, so the wall code never
            // sees both at once.
            if (on && !_flying && CrawlKept)
            {
                // Taking off releases a held wall crawl and any climb.
                ForceWallKickOff(1f);
                if (Climbing) ExitClimb();
            }
            // Attitude is seeded only on the step flight turns on, so the body starts pointed
            // along the velocity it already had. Re-seeding each step would throw away stick
            // input.
            if (on && !_flying) SeedFlightAttitude();
            _flying = on;
            // Leaving flight always ends the afterburner and any hover, so neither carries over to
            // the ground.
            if (!_flying) Afterburning = false;         // releasing flight releases the fire
            if (!_flying) { _hoverOn = false; _hoverClosing = false; _catchK = 0f; }

            // Pose settle: eases the body between land and air when flight starts or stops.
            _flightPoseBlend += ((_flying ? 1f : 0f) - _flightPoseBlend)
                              * UnityEngine.Mathf.Min(1f, dt * flightPoseSettle);

            // Cork → accumulated roll: a RISING EDGE on the cork turns
            // the body ±360° and then SETTLES — it doesn't spin.
            float cork = input != null ? input.Trick.x : 0f;
            bool corking = UnityEngine.Mathf.Abs(cork) > 0.5f;
            if (_flying && corking && !_flightCorkPrev)
            {
                // The roll turns opposite to the stick sign: a rightward cork (+x) sets the target
                // 360° lower. Only the rising edge past 0.5 counts, so holding the stick gives one
                // roll.
                _flightSpinTarget += -UnityEngine.Mathf.Sign(cork) * 360f;
                FlightRolls++;
            }
            _flightCorkPrev = corking;
            // The max speed is unlimited, so the settle time alone shapes the roll.
            _flightSpinDeg = UnityEngine.Mathf.SmoothDamp(
                _flightSpinDeg, _flightSpinTarget, ref _flightSpinVel,
                flightSpinSettleTime, float.PositiveInfinity, dt);
            // Once it's there, snap and drop whole turns so the settle point stays near zero.
            if (UnityEngine.Mathf.Abs(_flightSpinTarget - _flightSpinDeg) < 0.05f
                && UnityEngine.Mathf.Abs(_flightSpinVel) < 1f)
            {
                _flightSpinDeg = _flightSpinTarget;
                _flightSpinVel = 0f;
                // Whole turns are removed from both angle and target together, so nothing visibly
                // jumps. A settled target of 720° becomes 0°, and -360° becomes 0°.
                float k = UnityEngine.Mathf.Round(_flightSpinTarget / 360f) * 360f;
                _flightSpinDeg -= k;
                _flightSpinTarget -= k;
            }
            // Once out of flight and level, every roll value is zeroed so a later flight starts
            // clean.
            if (!_flying && UnityEngine.Mathf.Abs(_flightSpinDeg) < 0.01f)
            {
                _flightSpinDeg = 0f;
                _flightSpinTarget = 0f;
                _flightSpinVel = 0f;
            }

            // Out of flight, bank and pitch ease back to level.
            if (!_flying)
            {
                _flightBankDeg = UnityEngine.Mathf.MoveTowards(_flightBankDeg, 0f, flightBankRate * dt);
                _flightPitchDeg = UnityEngine.Mathf.MoveTowards(_flightPitchDeg, 0f, flightPitchRate * dt);
            }
        }

        /// <summary>Put every flight-feel number back to its shipped default.</summary>
        [ContextMenu("Reset flight tunables")]
        public void ResetFlightTunables()
        {
            flightMaxPitchDeg = 75f;
            flightInvertPitch = true;
            flightPitchRate = 120f;
            flightPitchAutoLevel = 55f;
            flightMaxBankDeg = 65f;
            flightStickDeadzone = 0.12f;
            flightBankRate = 190f;
            flightBankAutoLevel = 40f;
            flightTurnFromBank = 1.35f;
            flightMaxTurnRate = 150f;
            flightTurnRefSpeed = 22f;
            flightThrustAccel = 165f;
            flightHeadingTrackRate = 3.2f;
            flightQuadraticDrag = 0.035f;
            flightMaxSpeed = 140f;
            flightGravityScale = 0.5f;
            flightLiftRefSpeed = 28f;
            flightAimFollowRate = 75f;
            flightFacingFollowsPath = 1f;
            flightSpinSettleTime = 0.22f;
            LooserFlight();
            flightSmashCarRadius = 42f;
            flightSmashCarShove = 190f;
            flightSmashCarDamage = 6f;
            flightPoseSettle = 8f;
            UnityEngine.Debug.Log("[SWING] Flight tunables reset to the tuned values.");
        }

        /// <summary>Re-seed the flight attitude from the current velocity.</summary>
        public void FlightAlongVelocity()
        {
            SeedFlightAttitude();
        }

        /// <summary>Inherit the flight-entry velocity: yaw along the horizontal heading,
        /// pitch along the full one (positive means nose up), bank level.</summary>
        private void SeedFlightAttitude()
        {
            _flightStickHeld = true;
            Vector3 v = _rb != null ? _rb.linearVelocity : Vector3.zero;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            // The body needs more than 1 m/s horizontally for the heading to count; slower starts
            // keep the facing yaw.
            _flightYawDeg = flat.sqrMagnitude > 1f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : _facingYaw;
            // Pitch is the climb angle of the full velocity. (0, 5, 5) gives 45°, then it is
            // clamped to ±flightMaxPitchDeg. The inner clamp guards Asin against rounding just
            // past ±1.
            _flightPitchDeg = v.sqrMagnitude > 1f
                ? Mathf.Clamp(Mathf.Asin(Mathf.Clamp(v.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, -flightMaxPitchDeg, flightMaxPitchDeg)
                : 0f;
            _flightBankDeg = 0f;
        }

        /// <summary>The floor under (x, z) for someone over water: the pond or
        /// harbour surface plus a 1.2m offset, or negative infinity over bare land.</summary>
        private static float WaterFloorAt(float x, float z)
        {
            // Pond and land lookups take source units, so metres are scaled by 6.76 first. A point
            // 10 m out is queried at 67.6.
            float sx = x * SourceUnitsPerMetre, sz = z * SourceUnitsPerMetre;
            if (SwingCentralPark.IsInPond(sx, sz))
                return SwingCentralPark.PondWaterY / SourceUnitsPerMetre + 1.2f;
            if (SwingOcean.IsLand(sx, sz))
                return float.NegativeInfinity;
            // The open-water floor sits 14 source units (about 2.07 m) below the sea height plus
            // the 1.2 m offset. The sea height is clamped so troughs below zero never lower it.
            return -14f / SourceUnitsPerMetre + Mathf.Max(0f, SwingOcean.HeightAt(x, z)) + 1.2f;
        }

        /// <summary>Off the water while not swimming.</summary>
        private void KeepOffWater()
        {
            // A swimming-suited character is left free to go under.
            if (SwingSwim.Suit) return;
            Vector3 pos = _rb.position;
            if (SwingStoryLair.DryAt(pos)) return;
            float floor = WaterFloorAt(pos.x, pos.z);
            // Negative infinity marks bare land, where there is no water floor to hold.
            if (float.IsNegativeInfinity(floor)) return;
            Vector3 vel = _rb.linearVelocity;
            // The vertical velocity floor grows with depth below the water floor at 5 per metre.
            // At 0.2 m under it the body must rise at least 1 m/s. At 0.4 m above it, falling is
            // capped at 2 m/s, so the descent slows to nothing at the floor.
            float upTo = -(pos.y - floor) * 5f;
            // Only a slower (more downward) velocity is raised; upward motion and slower falls
            // pass through untouched.
            if (vel.y < upTo)
            {
                vel.y = upTo;
                _rb.linearVelocity = vel;
            }
        }

        /// <summary>Standing back down: the flight state lets go at once, and when
        /// seated the body counts as grounded and air tricks are cleared.</summary>
        private void StandDownAir(bool seated = true)
        {
            // Nothing is reset when everything is already down: not flying, not hovering, no float
            // pending, poses at zero. A seated call must also already be grounded.
            if (!_flying && !_hoverOn && !_floatWanted
                && (Grounded || !seated)
                && HoverBlend <= 0f && _flightPoseBlend <= 0f) return;
            _flying = false;
            Afterburning = false; FlightThrottle = false; FlightBrake = false;
            _flightPoseBlend = 0f;
            _flightBankDeg = 0f;
            _flightPitchDeg = 0f;
            _flightSpinDeg = 0f; _flightSpinTarget = 0f; _flightSpinVel = 0f;
            _hoverOn = false; _hoverClosing = false; _hoverStopping = false; _floatWanted = false;
            _zooming = false; HoverBlend = 0f; _catchK = 0f;
            // An unseated stand-down clears flight only. It leaves Grounded and the air tricks to
            // the normal ground check.
            if (!seated) return;
            Grounded = true;
            if (tricks != null) tricks.Clear();
        }

        public static float PushCap;
        public static float StairCap;
        private bool _enteringClimb;
        private SwingCombat _combat;
        private SwingGunner _gunner;
        private SwingSpeedSurface _speedSurface;
        private SwingCameraRig _cameraRig;
        private Rigidbody _rb;
        private CapsuleCollider _capsule;
        private float _coyote;
        private float _jumpBuffer;
        private float _facingYaw;
        private float _throttle;
        private float _climbGrace;
        private float _webRunGrace;
        private float _wallRunUpAmt;
        private float _wallRunAmt;
        private float _webRunAngle;
        private float _webRunBank;
        private float _wallSlideAmt;
        private float _stickyK;
        private Vector3 _previousStepVelocity;
        private float _slam;
        private Vector3 _slamL;
        private Vector3 _slamR;
        private bool _airSlamActive;
        private bool _airSlamLaunched;
        private bool _airSlamImpacted;
        private float _airSlamT;
        private float _airBWindow;
        private bool _accelerationPrimed;
        private float _comboWindow;
        private Vector3 _comboLaunch;
        private float _takeoffTimer;
        private float _landingTimer;
        private float _landGrip;
        private float _wallComboWindow;
        private float _wallHop;
        private float _wallHopMax;
        private float _wallGather;
        private float _wallGatherTotal;
        private float _wallGatherUp;
        private float _wallGatherSide;
        private float _wallGatherLoad;
        private float _wallDetachLock;
        private float _wallDetachHold;
        private Vector3 _climbMove;
        private Vector3 _climbTangent;
        private bool _wallGatherPad;
        private bool _wallTrickCommitted;
        private bool _wallDetachHoldFired;
        private bool _wasGrounded;
        private bool _groundStateInitialized;
        private const float FlightAimSnap = 10f;
        private bool bridgeLaunch;
        private Vector3 _safePos;
        private bool _safeHad;
        private const float SmashSpeed = 11f;
        public const float OnFootBreakSpeed = 20f;
        private const float StepEaseTime = 0.06f;
        private float _stepEase;
        private float _stepEaseAt;
        private float _drawnY;
        private bool _drawnHad;
        private bool _drawnStood;
        private float _stairSinkTo;
        private const float StairExitFor = 0.25f;
        private const float StairExitRise = 2.5f;
        private int _airSteps;
        private float _indoorK;
        private float _indoorCheckT;
        private bool _indoorNow;
        private static float _loadPace;
        private float _loadK;
        private float _loadPaceLast;
        private SwingSpinAttack _slide;
        private SwingOpponentDirector _slamDirector;
        private SwingCombat _slamCombat;
        private bool _flightSmashActive;
        private bool _flightSmashImpacted;
        private float _flightSmashT;
        private SwingOpponentDirector _flightSmashDirector;
        private SwingCombat _flightSmashCombat;
        private bool _elecSlamActive;
        private bool _elecSlamImpacted;
        private float _elecSlamT;
        private SwingElectricArc _elecArc;
        private SwingFirePower _firePow;
        private float _vaultT;
        private float _vaultDuration;
        private Vector3 _vaultStart;
        private Vector3 _vaultLand;
        private Vector3 _vaultCarryVel;
        private bool _vaultWindow;
        private Vector3 _vaultOutward;
        public static bool StoryHold;
        private bool _filmHold;
        private bool _filmPlaced;
        private bool _filmFloated;
        private bool _filmChute;
        private bool _filmCarry;
        private Vector3 _filmVel;
        private Vector3 _filmAt;
        private Vector3 _filmCarryLast;
        private float _filmYaw;
        private float _filmPitch;
        private float _filmHoldAt;
        private float _filmCarryT;
        private float _filmCarryAt;
        private const float FilmCarrySecs = 1f;
        private Vector3 _seatPos;
        private float _seatYaw;
        private float _seatTime;
        private float _seatPushTime;
        private Vector3 _seatStep;
        private float _seatRise;
        private Vector3 _lieOffset;
        private Vector3 _lieStandPos;
        private float _lieStandYaw;
        private const float LieTiltDeg = 80f;
        private const float LieRollDeg = 22f;
        private const float LieHipsOverSeat = 0.12f;
        private const float CourseThrottleUp = 3.2f;
        private const float CourseArcTime = 0.75f;
        private const float CourseArcCarry = 0.7f;
        private const float CourseRollTime = 0.32f;
        private const float CourseCoyote = 0.15f;
        private const float CourseJumpBuffer = 0.2f;
        private const float CourseExtraReach = 0.35f;
        private float _freeRunLogAt;
        private bool _freeRunHeldPrev;
        private bool _freeRunAblePrev;
        private const float BigRunUpSpeed = 6.5f;
        private Vector3 _pivotCarry;
        private float _tiltCarryBlend;
        private const float ArcThetaMax = 0.9599311f;
        private const float ArcCoM = 0.85f;
        private float _arcPivotX;
        private float _arcPivotY;
        private float _arcRadius;
        private float _arcSpanIn;
        private float _arcSpanOut;
        private float _arcTotal;
        private float _arcSpeed;
        private float _arcStartCoMY;
        private float _arcLandCoMY;
        private float _arcFaceX;
        private float _arcDepth;
        private float _arcPitch;
        private float _arcRoll;
        private float _arcBell;
        private float _arcReach;
        private float _arcHand;
        private Vector3 _arcDir;
        private float _rollT;
        private float _rollSpeed;
        private float _fallSpeed;
        private float _descentPrev;
        private float _descentNow;
        private Vector3 _rollDir;
        private bool _rollJump;
        private int _flowCount;
        private float _ticTacCooldownUntil;
        private VaultStyle _vaultStyle;
        private Vector3 _arcFootLead;
        private Vector3 _arcFootTrail;
        private bool _vaultFlourish;
        private float _vaultChainUntil;
        private ArcKind _arcKind;
        private float _arcObstacleH;
        private float _arcEntrySpeed;
        private Vector3 _arcHandL;
        private Vector3 _arcHandR;
        private SwingHangBar _bar;
        private SwingHangBar _lastBar;
        private Collider _barCollider;
        private Vector3 _barHang;
        private Vector3 _barSwingDir;
        private Vector3 _barRight;
        private float _barTheta;
        private float _barOmega;
        private float _barL;
        private float _barTime;
        private float _barCooldownUntil;
        private float _lastBarUntil;
        private Vector3 _fwrNormal;
        private Vector3 _fwrAlong;
        private float _fwrSide;
        private float _fwrSpeed;
        private float _fwrVy;
        private float _fwrTime;
        private float _fwrCooldownUntil;
        private float _fwrEntryAlong;
        private float _fwrAlongNow;
        private float _leapCooldownUntil;
        private const float StandingMoveSpeed = 4f;
        private const float AHoldMax = 0.55f;
        private const float WadeSpeed = 3.2f;
        private float _aHold;
        private bool _aCommitted;
        private bool _arcJumpQueued;
        private Vector3 _runUpDir;
        private const float BarSweetAngle = 0.3f;
        private const float BarReleaseMaxWait = 1.1f;
        private const float BarSwingQuicken = 1.6f;
        private bool _barReleaseQueued;
        private float _barQueuedAt;
        private HangKind _hangKind;
        private SwingRope _rope;
        private SwingRope _lastRope;
        private SwingZipLine _zip;
        private SwingZipLine _lastZip;
        private float _ropeLen;
        private float _zipT;
        private float _zipSpeed;
        private const float RopeReach = 1.3f;
        private const float ZipReach = 1f;
        private const float RopePump = 5.5f;
        private const float CornerRopeSpeed = 9f;
        private bool _cornerSwing;
        private float _cornerT;
        private float _cornerDur;
        private float _cornerSpeed;
        private Vector3 _cornerFrom;
        private Vector3 _cornerCtrl;
        private Vector3 _cornerTo;
        private const float PendulumReleaseAngle = 0.61f;
        private const float PendulumGravity = 2f;
        private const float PendulumMinOmega = 0.8f;
        private bool _pendulumSwing;
        private float _pendTheta;
        private float _pendOmega;
        private float _pendL;
        private Vector3 _pendPivot;
        private Vector3 _pendDir;
        private Vector3 _pendSide;
        private int _vaultIgnoredCount;
        private const float AntennaTipCapture = 8f;
        private SwingCityBoxes.Box _climbBox;
        private bool _climbBoxSet;
        private bool _antennaDescending;
    }
}
