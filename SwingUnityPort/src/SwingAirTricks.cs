/*
 * Drives a character's in-air trick rotation: each frame it reads a two-axis trick stick, spins a
 * pitch angle and a cork angle with torque, drag and a spin cap, then on release lets them coast
 * and spring to the nearest whole turn. It also plays scripted cork-then-flip combos keyed off the
 * motor's jump and wall-launch serials, and timed air poses from a modifier button and face-button
 * mask. Update handles the pose first; if the character is not in a valid air state it clears
 * everything. Every path through Update ends in ApplyRotation, which composes the scripted and
 * manual angles into trickRoot's local rotation. Public properties expose angles, velocities and
 * blends for other components to read.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Order 10 makes Unity run this Update after scripts with a lower execution order value.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public sealed class SwingAirTricks : MonoBehaviour
    {
        public SwingInput          input;
        public SwingPlayerMotor    motor;
        public Transform           trickRoot;

        [Header("Source angular tuning")]
        public float startSpin       = 8.8f;
        public float flipTorque      = 9.0f;
        public float corkTorque      = 7.5f;
        /// <summary>
        /// Extra torque fraction reached after 1.75 s of holding; with 0.70 the torque ends at 1.7
        /// times its base value.
        /// </summary>
        public float torqueBuild     = 0.70f;
        /// <summary>
        /// Cap on the combined pitch and cork speed in rad/s; the cap applied after the release
        /// phase is 5% higher.
        /// </summary>
        public float spinCap         = 22f;
        public float holdDrag        = 0.035f;
        public float releaseDrag     = 1.9f;
        /// <summary>
        /// Base stiffness pulling angles toward the nearest whole turn once the stick is released
        /// and coasting has ended.
        /// </summary>
        public float uprightSpring   = 14f;
        /// <summary>
        /// Per-second rates at which TrickBlend moves toward 1 while held and toward 0 after
        /// release.
        /// </summary>
        public float tuckIn          = 24f;
        public float untuck          = 5f;

        /// <summary>
        /// _pitch and _cork are accumulated radians, _t is the hold time, _coast the coast seconds
        /// left, and _snap/_open are pulses that decay to zero.
        /// </summary>
        private float _pitch, _cork, _tilt, _t, _coast, _snap, _open;
        private float _pitchAxis, _corkAxis;
        /// <summary>
        /// Scripted combo progress from 0 to 1; 0 means idle, and a tiny positive value means armed
        /// and counting.
        /// </summary>
        private float _autoCork, _autoFlip;
        private int   _autoCombo = 0;
        /// <summary>
        /// Face mask seen on the previous frame, used to detect newly pressed face bits.
        /// </summary>
        private int   _poseFacePrevious;
        private float _poseTime, _poseDuration, _poseHoldTime;
        private bool  _mode, _held;
        [System.NonSerialized]
        public  float noAbilityFlipTime = 0.62f;
        /// <summary>
        /// Starts at -1, so the first comparison picks up whatever serial the motor holds unless
        /// Clear has already synced it.
        /// </summary>
        private int   _seenJumpSerial = -1;
        private int   _seenWallLaunchSerial = -1;
        /// <summary>
        /// State for blending the motor-driven wall cork when its direction changes partway
        /// through.
        /// </summary>
        private float _wallCorkDir, _wallCorkFrom, _wallCorkFromP, _wallCorkLast;
        private float _poseSide = 1f;
        private int   _corkSide = 1;       // latched each trick: right stick into/away from camera
        private int   _wallCorkSerial = -1;

        public float TrickBlend { get; private set; }
        public float WallLeapBlend { get; set; }
        public float PitchVelocity { get; private set; }
        public float CorkVelocity  { get; private set; }
        public float Snap { get { return _snap; } }
        public float Open { get { return _open; } }
        public bool  TrickModeActive { get { return _mode; } }
        public float PitchAxis { get { return _pitchAxis; } }
        public float CorkAxis  { get { return _corkAxis; } }

        /// <summary>
        /// Uses the motor's wall cork progress while that is active, otherwise this component's own
        /// scripted cork.
        /// </summary>
        public float ComboCorkProgress
        {
            get
            {
                if (!motor || !motor.WallCorkActive) return _autoCork;
                return motor.WallCorkProgress;
            }
        }
        public float ComboFlipProgress
        {
            get
            {
                if (!motor || !motor.WallFlipActive) return _autoFlip;
                return motor.WallFlipProgress;
            }
        }
        /// <summary>
        /// The sine gives 0 at the start and end of a move and 1 halfway; a progress of 0.25 gives
        /// about 0.707.
        /// </summary>
        public float ComboBlend
        {
            get
            {
                // sin of either progression: the cork or the flip
                return Mathf.Max(Mathf.Sin(Mathf.Clamp01(ComboCorkProgress) * Mathf.PI),
                                 Mathf.Sin(Mathf.Clamp01(ComboFlipProgress) * Mathf.PI));
            }
        }
        public bool Active
        {
            get
            {
                // Spin counts as active above 0.025 rad/s on either axis, even after the stick is
                // released.
                return _mode || AutoComboActive ||
                       Mathf.Abs(PitchVelocity) > 0.025f || Mathf.Abs(CorkVelocity) > 0.025f;
            }
        }
        public bool AutoComboActive
        {
            get
            {
                // Progress counts only while strictly between 0 and 1, so idle (0) and finished
                // (1) combos do not count.
                return (_autoCork > 0f      && _autoCork < 1f) ||
                       (_autoFlip > 0f      && _autoFlip < 1f) ||
                       (motor && (motor.WallCorkActive || motor.WallFlipActive));
            }
        }

        public SwingAirPoseKind PoseKind { get; private set; }
        public float PoseBlend { get; private set; }
        public float PoseHoldTime { get { return _poseHoldTime; } }
        public float PoseSide { get { return _poseSide; } }
        public bool  PoseConsumesJump { get; private set; }
        /// <summary>
        /// Editor reset fills both references from parents; Awake fills only the ones left empty.
        /// </summary>
        void Reset() { input = GetComponentInParent<SwingInput>(); motor = GetComponentInParent<SwingPlayerMotor>(); }
        void Awake() { if (!input) input = GetComponentInParent<SwingInput>(); if (!motor) motor = GetComponentInParent<SwingPlayerMotor>(); }

        void Update()
        {
            float dt = Time.deltaTime;
            Vector2 trick = input ? input.Trick : Vector2.zero;
            // Any one of these states (ground, climbing, wall gather, slam, parachute, piloting,
            // giant) cancels manual tricks.
            bool airOk = motor && !motor.Grounded && !motor.Climbing && !motor.WallGathering && !motor.AirSlamActive && !SwingParachute.Deployed && !SwingAircraft.Piloting && !SwingApexGiant.Has;
            // The pose runs first with its own air check, which also accepts flying.
            UpdateAirPose(dt, airOk);
            // Clear also resets the combo and pose; the rotation is still written so trickRoot
            // shows the cleared angles.
            if (!airOk) { Clear(); ApplyRotation(); return; }
            UpdateAutoCombo(dt);
            // Summing lets a NaN or infinity in any one term show up in a single check.
            if (!IsFinite(_pitch + _cork + PitchVelocity + CorkVelocity + _tilt + TrickBlend + _coast)) Clear();

            // A 0.5 deadzone maps stick values to -1, 0 or 1; for example 0.7 gives 1 and -0.3
            // gives 0.
            int pitch = CommandSign(trick.y), cork = CommandSign(trick.x);
            bool sticking = pitch != 0 || cork != 0;
            // when a trick starts with the chest toward the camera (and not flying),
            // the cork direction is flipped for the whole trick
            if (sticking && !_mode)
            {
                // _corkSide is latched only while no trick is running, so it holds for the whole
                // trick.
                _corkSide = (!motor.Flying && FacesCamera()) ? -1 : 1;
                if (cork != 0)
                    Debug.Log("[SWING] trick · D-pad " + (cork < 0 ? "RIGHT" : "LEFT")
                        + " · " + (motor.WallHopping ? "wall hop " + motor.WallCombo
                                   : motor.Climbing ? "climbing" : "air")
                        + " · chest to the camera " + (_corkSide < 0 ? "yes (flipped)" : "no")
                        + " · he turns " + (cork * _corkSide < 0 ? "his right" : "his left"));
            }
            // The flip is applied after the log, so the log shows the raw stick direction.
            cork *= _corkSide;
            // StartTrick sets _mode, so the next line repeats the same axes on the starting frame.
            if (sticking && !_mode) StartTrick(pitch, cork);
            if (sticking && _mode) ApplyCommand(pitch, cork);

            if (!_mode)
            {
                // 1 - exp(-8·dt) makes the decay independent of frame rate; at 60 fps about 12.5%
                // of the gap closes each frame.
                TrickBlend = Mathf.Lerp(TrickBlend, 0f, 1f - Mathf.Exp(-8f * dt));
                _tilt = Mathf.Lerp(_tilt, 0f, 1f - Mathf.Exp(-8f * dt));
                ApplyRotation();
                return;
            }

            // True only on the frame the stick returns to neutral after being held.
            bool releasing = _held && !sticking;
            _held = sticking;

            if (releasing)
            {
                // coast for the rotation remaining to the next full revolution in the
                // direction of spin, capped in time
                _open = 1f;
                float speed = Mathf.Sqrt(PitchVelocity * PitchVelocity + CorkVelocity * CorkVelocity);
                if (speed > 0.5f)
                {
                    // Only axes that were commanded contribute remaining rotation.
                    float pitchLeft = Mathf.Abs(_pitchAxis) > 0f ? RemainingRevolution(_pitch, PitchVelocity, 2f * Mathf.PI) : 0f;
                    float corkLeft  = Mathf.Abs(_corkAxis)  > 0f ? RemainingRevolution(_cork, CorkVelocity, 2f * Mathf.PI) : 0f;
                    // Example: pitch at 5.0 rad spinning at +10 rad/s has 2π − 5.0 ≈ 1.28 rad
                    // left, giving about 0.13 s of coast; no coast exceeds 0.22 s.
                    _coast = Mathf.Min(0.22f, Mathf.Max(pitchLeft, corkLeft) / speed);
                }
                else
                {
                    _coast = 0f;
                }
            }

            // _snap falls from 1 to 0 in about 0.18 s, and _open in about 0.36 s.
            _snap = Mathf.Max(0f, _snap - dt * 5.6f);
            _open = Mathf.Max(0f, _open - dt * 2.8f);

            if (sticking)
            {
                _t += dt;
                // Normalising the axes keeps a diagonal stick from getting more torque; each axis
                // gets about 0.707.
                float length = Mathf.Sqrt(_pitchAxis * _pitchAxis + _corkAxis * _corkAxis);
                if (length < 0.001f) length = 1f;
                float bx = _pitchAxis / length, bz = _corkAxis / length;
                // Build rises linearly over 1.75 s; at 0.875 s with torqueBuild 0.7 it is 1.35.
                float build = 1f + torqueBuild * Mathf.Min(1f, _t / 1.75f);
                PitchVelocity += bx * flipTorque * build * dt;
                CorkVelocity  += bz * corkTorque * build * dt;
                float drag = Mathf.Exp(-holdDrag * dt);
                PitchVelocity *= drag; CorkVelocity *= drag;
                LimitSpin(spinCap);
                TrickBlend += (1f - TrickBlend) * Mathf.Min(1f, dt * tuckIn);
            }
            else
            {
                // While coasting, spring and drag are skipped and untucking runs at 30%, so the
                // spin carries on to the next whole turn.
                _coast = Mathf.Max(0f, _coast - dt);
                if (_coast > 0f)
                    TrickBlend += (0f - TrickBlend) * Mathf.Min(1f, dt * untuck * 0.30f);
                else
                {
                    TrickBlend += (0f - TrickBlend) * Mathf.Min(1f, dt * untuck);

                    float mag = SpinMagnitude();
                    // Nearest whole turn: 7.0 rad rounds to one turn, 2π.
                    float targetPitch = Mathf.Round(_pitch / (2 * Mathf.PI)) * 2 * Mathf.PI;
                    float targetCork  = Mathf.Round(_cork  / (2 * Mathf.PI)) * 2 * Mathf.PI;
                    if (mag < 16f)
                    {
                        // The spring only acts below 16 rad/s and stiffens as spin slows; at 8
                        // rad/s assist is 0.5 and spring is 14 × 2.4 = 33.6.
                        float assist = Mathf.Max(0f, 1f - mag / 16f);
                        float spring = uprightSpring * (1f + assist * 2.8f);
                        float ep = targetPitch - _pitch, ec = targetCork - _cork;
                        // Rounding keeps the error within π, so below 4 rad/s the 0.95-turn range
                        // always passes; above that, only errors under about 1.73 rad are pulled.
                        float snapRange = mag < 4f ? 2f * Mathf.PI * 0.95f : 2f * Mathf.PI * 0.275f;
                        if (Mathf.Abs(ep) < snapRange) PitchVelocity += ep * spring * dt;
                        if (Mathf.Abs(ec) < snapRange) CorkVelocity  += ec * spring * dt;
                    }
                    float settle = Mathf.Clamp01(mag / 14f);
                    // The drag rate blends from 8.8 at rest to releaseDrag at 14 rad/s and higher,
                    // raised by up to 28% as TrickBlend falls; at 7 rad/s the rate is about 5.35.
                    float release = Mathf.Exp(-Mathf.Lerp(8.8f, releaseDrag, settle) * dt * (1f + 0.28f * (1f - TrickBlend)));
                    PitchVelocity *= release; CorkVelocity *= release;
                }
            }

            // Runs on both branches, after the spring may have added speed.
            LimitSpin(spinCap * 1.05f);
            _pitch += PitchVelocity * dt;
            _cork  += CorkVelocity  * dt;

            float current = SpinMagnitude();
            bool twoAxes = Mathf.Abs(_pitchAxis) > 0f && Mathf.Abs(_corkAxis) > 0f;
            // The tilt side follows the cork velocity's sign, or the commanded cork axis when the
            // velocity is near zero.
            float directedTilt = CommandSign(Mathf.Abs(CorkVelocity) > 0.001f ? CorkVelocity : _corkAxis, 0.0001f);
            // The tilt is 0.27 rad with two axes and 0.40 rad with one, scaled by spin up to 14
            // rad/s and by TrickBlend.
            float targetTilt = directedTilt * (twoAxes ? 0.27f : 0.40f) * Mathf.Min(1f, current / 14f) * TrickBlend;
            _tilt += (targetTilt - _tilt) * Mathf.Min(1f, dt * 10f);

            // Ends the trick once nearly still and untucked; Clear also resets the combo and pose
            // here.
            if (!sticking && current < 0.16f && TrickBlend < 0.015f) Clear();
            // An externally set WallLeapBlend can raise TrickBlend but never lower it.
            if (WallLeapBlend > TrickBlend) TrickBlend = Mathf.Clamp01(WallLeapBlend);
            ApplyRotation();
        }

        private void UpdateAirPose(float dt, bool airOk)
        {
            airOk = airOk || (motor && motor.Flying);
            bool modifier = input && input.PoseModifierHeld;
            int faces = input ? input.PoseFaceMask : 0;
            bool modifierActive = modifier && airOk;
            // Bits pressed this frame only; the stored mask is zeroed while the modifier is up, so
            // pressing the modifier with a face button already down counts as new.
            int newFaces = modifierActive ? faces & ~_poseFacePrevious : 0;
            // Face bit 1 held under the modifier in the air is reported as consuming the jump.
            PoseConsumesJump = modifierActive && (faces & 1) != 0;
            _poseFacePrevious = modifier ? faces : 0;

            if (!airOk) { ClearPose(); return; }
            // A new press restarts the pose; bit 1 takes priority over bit 4.
            if ((newFaces & 1) != 0) StartPose(SwingAirPoseKind.Knees, 0.64f);
            else if ((newFaces & 4) != 0) StartPose(SwingAirPoseKind.Arch, 0.72f);
            else if (PoseKind == SwingAirPoseKind.None && modifierActive)
            {
                if ((faces & 1) != 0) StartPose(SwingAirPoseKind.Knees, 0.64f);
                else if ((faces & 4) != 0) StartPose(SwingAirPoseKind.Arch, 0.72f);
            }
            // With no pose active, the blend is forced to zero and timing stops.
            if (PoseKind == SwingAirPoseKind.None) { PoseBlend = 0f; return; }

            SwingAirPoseKind desired = SwingAirPoseKind.None;
            if (modifierActive)
            {
                if ((faces & 1) != 0) desired = SwingAirPoseKind.Knees;
                else if ((faces & 4) != 0) desired = SwingAirPoseKind.Arch;
            }

            if (desired == PoseKind)
            {
                // While held, time stops at 72%, where the fade-out begins, so the blend stays
                // full.
                _poseTime = Mathf.Min(_poseTime + dt, _poseDuration * 0.72f);
                _poseHoldTime += dt;
            }
            else
            {
                _poseTime += dt;
                // When the button does not match, the pose plays out its remaining time and hold
                // time drains three times as fast.
                _poseHoldTime = Mathf.Max(0f, _poseHoldTime - dt * 3f);
                if (_poseTime >= _poseDuration) { ClearPose(); return; }
            }

            float phase = Mathf.Clamp01(_poseTime / Mathf.Max(0.0001f, _poseDuration));
            // The envelope fades in over the first 22% and out over the last 28%; for 0.64 s that
            // means in by 0.14 s and out from 0.46 s.
            float in01 = Smooth01(Mathf.Min(1f, phase / 0.22f));
            float out01 = 1f - Smooth01(Mathf.Max(0f, (phase - 0.72f) / 0.28f));
            PoseBlend = in01 * out01;
        }

        /// <summary>
        /// Public entry that restarts the pose timing with the given kind and duration.
        /// </summary>
        public void StartPoseClip(SwingAirPoseKind kind, float duration)
        {
            StartPose(kind, duration);
        }

        private void StartPose(SwingAirPoseKind kind, float duration)
        {
            PoseKind = kind;
            _poseTime = 0f;
            _poseDuration = duration;
            _poseHoldTime = 0f;
            // Each new Split flips the sign of _poseSide.
            if (kind == SwingAirPoseKind.Split) _poseSide *= -1f;   // alternate split legs
        }

        private void ClearPose()
        {
            PoseKind = SwingAirPoseKind.None;
            PoseBlend = 0f;
            PoseConsumesJump = false;
            _poseTime = 0f;
            _poseDuration = 0f;
            _poseHoldTime = 0f;
        }

        private static float Smooth01(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep 3t² − 2t³; 0.5 maps to 0.5, with zero slope at both ends.
            return t * t * (3f - 2f * t);
        }

        private void UpdateAutoCombo(float dt)
        {
            if (!motor) return;
            // A new wall launch drops any scripted combo in progress.
            if (_seenWallLaunchSerial != motor.WallLaunchSerial)
            {
                _seenWallLaunchSerial = motor.WallLaunchSerial;
                _autoCork = 0f;
                _autoFlip = 0f;
                _autoCombo = 0;
            }
            if (_seenJumpSerial != motor.JumpSerial)
            {
                _seenJumpSerial = motor.JumpSerial;
                // Combo index 1 arms the cork and 2 arms the flip; gunner mode forces 0, and
                // no-ability mode skips the cork.
                _autoCombo = SwingAbilityWheel.GunnerEnabled ? 0 : motor.JumpCombo;
                _autoCork = _autoCombo == 1 && !SwingAbilityWheel.NoAbility ? 0.0001f : 0f;
                _autoFlip = _autoCombo == 2 ? 0.0001f : 0f;
                if (SwingAbilityWheel.SuperSpeedActive && _autoCombo == 1)
                {
                    // super speed jump: no cork, start with the split pose instead
                    _autoCork = 0f;
                    StartPose(SwingAirPoseKind.Split, 0.55f);
                }
            }
            if (_autoCombo == 1 && _autoCork > 0f && _autoCork < 1f)
            {
                // the cork duration is fixed; the ability wheel only changes the flip's duration
                bool corkArming = _autoCork < 1f;
                // The cork takes 0.58 s from arming to 1.
                _autoCork = Mathf.Min(1f, _autoCork + dt / (0.58f));
                // After the cork reaches 1 this block stops running, so the flip start and ground
                // slam happen once per cork.
                if (_autoCork >= 1f && _autoFlip <= 0f)
                {
                    _autoFlip = 0.12f;
                    // jump -> corkscrew -> flip exit chain:
                    // the cork's finish fires a ground slam while the flip spins
                    if (corkArming && motor) motor.FireCorkscrewGroundSlam();
                }
            }
            // the air flip duration follows the ability wheel: normal = 0.68s,
            // no ability = noAbilityFlipTime
            float flipTau = SwingAbilityWheel.NoAbility ? noAbilityFlipTime : 0.68f;
            // The flip advances when combo 2 is active or the cork chain has started it; from 0.12
            // at 0.68 s it needs about 0.6 s more.
            if (_autoCombo == 2 || _autoFlip > 0f)
            {
                if (_autoFlip < 1f) _autoFlip = Mathf.Min(1f, _autoFlip + dt / flipTau);
            }
        }

        private void StartTrick(int pitch, int cork)
        {
            ApplyCommand(pitch, cork);
            _mode = true; _held = true;
            // Angles start from zero; since _mode is only cleared by Clear, they are already zero
            // here.
            _t = 0f; _pitch = _cork = 0f;
            float n = Mathf.Sqrt(pitch * pitch + cork * cork); if (n < 0.001f) n = 1f;
            // Example: pitch 1 and cork 1 give n = √2, so each axis starts at 8.8 / 1.414 ≈ 6.22
            // rad/s.
            PitchVelocity = pitch / n * startSpin; CorkVelocity = cork / n * startSpin;
            _tilt = 0f; TrickBlend = 0f; _snap = 1f; _open = 0f; _coast = 0f;
        }

        private void ApplyCommand(int pitch, int cork) { _pitchAxis = pitch; _corkAxis = cork; }

        private void LimitSpin(float cap)
        {
            float mag = SpinMagnitude();
            // Scales both axes by the same factor to keep the spin direction, skipping near-zero
            // spin.
            if (mag <= cap || mag <= 0.0001f) return;
            float s = cap / mag;
            PitchVelocity *= s; CorkVelocity *= s;
        }

        private float SpinMagnitude() { return Mathf.Sqrt(PitchVelocity * PitchVelocity + CorkVelocity * CorkVelocity); }

        private static int CommandSign(float v, float deadzone = 0.5f) { return v > deadzone ? 1 : (v < -deadzone ? -1 : 0); }

        /// True when the front of the body is aimed toward the camera.
        private bool FacesCamera()
        {
            // The motor's camera is preferred, with the main camera as fallback.
            var cam = motor && motor.movementCamera ? motor.movementCamera : Camera.main;
            var tr  = trickRoot ? trickRoot.parent : null;        // the body root
            if (!cam || !tr) return false;
            var rig = cam.GetComponent<SwingCameraRig>();
            // first person never counts as facing the camera
            if (rig != null && rig.FirstPerson) return false;
            // flatten PER VECTOR and decide on the vector that governs where the body points
            Vector3 toCam = cam.transform.forward; toCam.y = 0f;
            Vector3 front = tr.forward;
            // Sources for the front in priority order: web wall run, climb or hop normal, gunner
            // aim (which makes the result false), input direction, then horizontal velocity.
            var gunner = motor.GetComponent<SwingGunner>();
            if (motor.WebWallRunning) front = -motor.WebRunNormal;
            else if (motor.Climbing || motor.WallHopping) front = -motor.ClimbNormal;
            else if (gunner != null && gunner.AimBlend > 0.05f && SwingAbilityWheel.GunnerEnabled) front = toCam;
            else if (motor.WishDirection.sqrMagnitude > 0.06f) front = motor.WishDirection;
            else
            {
                // momentum is the direction of travel; use it only when it is a clear lean
                Vector3 vh = motor.Velocity; vh.y = 0f;
                // Velocity is used only above 1 unit/s; otherwise the body root's forward stays in
                // place.
                if (vh.sqrMagnitude > 1f) front = vh;
            }
            front.y = 0f;
            return Vector3.Dot(front, toCam) < 0f;
        }

        private static bool IsFinite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        private static float PositiveRemainder(float x, float mod)
        {
            // C# % keeps the dividend's sign, so -1 mod 2π becomes 2π − 1.
            float r = x % mod;
            return r < 0f ? r + mod : r;
        }

        private static float RemainingRevolution(float angle, float angularVelocity, float tau)
        {
            float phase = PositiveRemainder(angle, tau);
            // With negative spin the distance back to the lower multiple is the phase; with
            // positive spin it is the remainder to the upper one, wrapped so exactly on a turn
            // gives 0.
            if (angularVelocity < 0f) return phase;
            if (angularVelocity > 0f) return PositiveRemainder(tau - phase, tau);
            return 0f;
        }

        /// <summary>
        /// Each read runs ComputeAuto, which may update the wall cork tracking fields.
        /// </summary>
        public float AutoPitchRadians { get { float p, c; ComputeAuto(out p, out c); return p; } }
        public float AutoCorkRadians  { get { float p, c; ComputeAuto(out p, out c); return c; } }
        public float TrickPitchRadians { get { return _pitch; } }
        public float TrickCorkRadians  { get { return _cork; } }
        public float TrickTiltRadians  { get { return _tilt; } }
        /// <summary>
        /// _open is set to 1 on release and decays, so this rises from 0 to 1 at 0.5 and falls back
        /// to 0.
        /// </summary>
        public float OpenPose { get { return Mathf.Sin(Mathf.PI * Mathf.Clamp01(_open)); } }
        public bool  TrickMoving
        {
            get
            {
                // The sine tests treat angles within about 0.006 rad of any multiple of π as at
                // rest.
                return motor && !motor.Grounded && !motor.Climbing &&
                       (_held || Mathf.Abs(PitchVelocity) > 0.025f
                              || Mathf.Abs(CorkVelocity) > 0.025f
                              || Mathf.Abs(Mathf.Sin(_pitch)) > 0.006f
                              || Mathf.Abs(Mathf.Sin(_cork))  > 0.006f);
            }
        }
        public float SpinBlend
        {
            get
            {
                // Combined speed of 7 rad/s gives full fastSpin, which contributes at most 0.7.
                float fastSpin = Mathf.Min(1f, (Mathf.Abs(PitchVelocity) + Mathf.Abs(CorkVelocity)) / 7f);
                return Mathf.Max(TrickBlend, fastSpin * 0.7f);
            }
        }

        private void ComputeAuto(out float autoPitch, out float autoCork)
        {
            // Motor wall cork takes priority, then motor wall flip, then this component's scripted
            // combo.
            if (motor && motor.WallCorkActive)
            {
                float p = motor.WallCorkProgress;
                autoPitch = Mathf.Sin(p * Mathf.PI) * 0.55f;
                // An ease-out; p = 0.5 gives about 0.78 of the turn.
                float eased = 1f - Mathf.Pow(1f - p, 2.2f);
                float dir = motor.WallCorkDirection;
                // A new launch restarts the blend from zero.
                if (motor.WallLaunchSerial != _wallCorkSerial)
                {
                    _wallCorkSerial = motor.WallLaunchSerial;
                    _wallCorkDir = dir;
                    _wallCorkFrom = 0f;
                    _wallCorkFromP = 0f;
                }
                // On a direction change, the blend restarts from the last output toward the new
                // target over the remaining eased progress.
                if (dir != _wallCorkDir)
                {
                    // the direction changed — blend from where the cork had actually reached
                    _wallCorkFrom = _wallCorkLast;
                    _wallCorkFromP = p;
                    _wallCorkDir = dir;
                }
                float fromEased = 1f - Mathf.Pow(1f - _wallCorkFromP, 2.2f);
                float target = dir * Mathf.PI * 2f;
                if (_wallCorkFromP <= 0f) autoCork = eased * target;
                else autoCork = _wallCorkFrom + (target - _wallCorkFrom)
                    * Mathf.Clamp01((eased - fromEased) / Mathf.Max(0.001f, 1f - fromEased));
                // Stored so a later direction change starts from this output.
                _wallCorkLast = autoCork;
            }
            else if (motor && motor.WallFlipActive)
            {
                float p = motor.WallFlipProgress;
                float eased = 1f - Mathf.Pow(1f - p, 2.6f);
                autoPitch = eased * Mathf.PI * 2f;       // one front flip off the wall
                autoPitch -= Mathf.Sin(p * Mathf.PI) * 0.32f;   // nose dips underway
                autoCork = 0f;
            }
            else
            {
                float flip = 1f - Mathf.Pow(1.0f - Mathf.Clamp01(_autoFlip), 2.6f);
                float cork = 1f - Mathf.Pow(1.0f - Mathf.Clamp01(_autoCork), 2.2f);
                // The scripted cork adds a pitch bump of up to 1.25 rad at the cork's midpoint, on
                // top of the eased flip.
                autoPitch = flip * Mathf.PI * 2f + Mathf.Sin(Mathf.Clamp01(_autoCork) * Mathf.PI) * 1.25f;
                autoCork  = cork * Mathf.PI * 2f;
            }
        }

        private void ApplyRotation()
        {
            if (!trickRoot) return;
            float pa, ca; ComputeAuto(out pa, out ca);
            Quaternion ff  = Quaternion.AngleAxis(pa * Mathf.Rad2Deg, Vector3.right);
            Quaternion cf  = Quaternion.AngleAxis(-ca * Mathf.Rad2Deg, Vector3.up);
            Quaternion mp  = Quaternion.AngleAxis(_pitch * Mathf.Rad2Deg, Vector3.right);
            Quaternion mc  = Quaternion.AngleAxis(-_cork * Mathf.Rad2Deg, Vector3.up);
            float spinBlend = SpinBlend;
            Quaternion side= Quaternion.AngleAxis((_tilt * spinBlend + Mathf.Sin(_cork) * 0.10f * spinBlend) * Mathf.Rad2Deg, Vector3.forward);
            // Scripted flip and cork are outermost, then manual pitch and cork, with the side tilt
            // innermost in trickRoot's local frame.
            Quaternion trickRotation = ff * cf * mp * mc * side;
            // blend toward level while the flight pose is active
            if (motor != null && motor.FlightPoseBlend > 0.001f)
                trickRotation = Quaternion.Slerp(trickRotation, Quaternion.identity, motor.FlightPoseBlend);
            trickRoot.localRotation = trickRotation;
        }

        public void Clear()
        {
            _pitch = _cork = 0f; PitchVelocity = CorkVelocity = 0f; _tilt = 0f; TrickBlend = 0f;
            _held = false; _mode = false; _t = 0f; _coast = 0f; _pitchAxis = _corkAxis = 0f;
            _snap = _open = 0f;
            _autoCork = _autoFlip = 0f;
            _autoCombo = 0;
            // Syncing the serials means the next update sees no new jump or launch, so an old jump
            // does not replay its combo.
            _seenJumpSerial = motor ? motor.JumpSerial : -1;
            _seenWallLaunchSerial = motor ? motor.WallLaunchSerial : -1;
            ClearPose();
        }
    }
}
