using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Grounded punch / kick / web combos of up to three strikes. A press of
    /// the same kind late in a swing buffers the next strike; otherwise a
    /// short chain window lets the next press of that kind continue the
    /// combo, and after it the next strike restarts at swing 1.
    /// </summary>
    public sealed class SwingCombat : MonoBehaviour
    {
        public enum Kind { Punch, Kick, Web }

        const float U = 6.76f;

        public SwingPlayerMotor motor;
        public SwingInput input;

        // Stance eases toward 1 while FightHeld, 0 otherwise.
        public float FightStance { get; private set; }

        // Toggled by the stance swap while the guard is held; mirrors the
        // leading side.
        public bool Southpaw { get; private set; }
        Rigidbody _rb;
        SwingAirTricks _tricks;
        SwingPlayerCombatState _combatState;
        public Kind ComboKind { get; private set; }
        public int Stage { get; private set; }     // 0..2 strike number
        public float Timer { get; private set; }   // seconds remaining; 0 idle

        public float Duration { get; private set; } = 0.26f;
        /// <summary>
        /// Guarded against a near-zero duration so the division cannot blow up; idle reads as 0.
        /// </summary>
        public float Progress =>
            Timer > 0f && Duration > 0.0001f ? 1f - Timer / Duration : 0f;
        public bool Active => Timer > 0f;

        // Per-kind per-stage data (index Kind, stage):
        static readonly float[][] Dur = { // s per swing [Punch, Kick, Web]
            new[]{0.30f, 0.34f, 0.50f}, new[]{0.50f, 0.54f, 0.62f},
            new[]{0.26f, 0.26f, 0.44f} };
        static readonly float[][] Lunge = { new[]{11f, 15f, 9f}, new[]{9f, 12f, 0f},
            new[]{6f, 6f, 9f} };   // peak lead speed boost, m/s
        // Hit-stop + camera shake armed at the strike frame.
        static readonly float[][] Stop = { new[]{0.06f, 0.08f, 0.13f},
            new[]{0.05f, 0.08f, 0.12f}, new[]{0f, 0f, 0.05f} };
        static readonly float[][] Shake = { new[]{0f, 0f, 0.85f},
            new[]{0.2f, 0.4f, 0.7f}, new[]{0f, 0f, 0.35f} };
        float _chain;              // chain window remaining
        Kind _chainKind;
        float _kickYaw0;
        // Lead side per strike (-1 = left, +1 = right).
        static readonly float[][] Side = { new[]{-1f, 1f, -1f},
            new[]{-1f, -1f, 1f}, new[]{-1f, 1f, -1f} };
        bool _buffered;
        bool _struck;
        bool _kickPivotSet;
        bool _punchPrev;
        bool _kickPrev;
        bool _webPrev;
        bool _stanceSwapPrev;

        /// <summary>Which foot is authored to lead kick stage <paramref name="stage"/>.</summary>
        public static float KickAuthoredSide(int stage)
        {
            // Out-of-range stages clamp to the nearest authored stage.
            return Side[(int)Kind.Kick][Mathf.Clamp(stage, 0, 2)];
        }

        // Leading side for the current/last combo, mirrored by the stance
        // swap.
        public float LeadSide => Side[(int)ComboKind][Mathf.Clamp(Stage, 0, 2)]
            * (Southpaw ? -1f : 1f);
        static readonly float[] Blade = { 1.15f, 0.70f, Mathf.PI * 2f };
        public float punchDrive = 1f;
        public bool logWebCombo = true;

        public float PunchStop { get; private set; }
        public float PunchShake { get; private set; }

        public void RaiseShake(float v)
        {
            PunchShake = Mathf.Max(PunchShake, v);
        }

        public void RaiseStop(float v)
        {
            PunchStop = Mathf.Max(PunchStop, v);
        }

        void TickHitStop()
        {
            if (PunchStop <= 0f)
                return;
            if (!_sense)
                _sense = FindAnyObjectByType<SwingSpiderSense>();
            // Hit-stop drains in unscaled time so it still counts down while time scale is
            // lowered; the sense scale stretches or shortens it.
            float sense = _sense ? _sense.SenseScale : 1f;
            PunchStop = Mathf.Max(
                0f, PunchStop - Time.unscaledDeltaTime * sense);
        }
        SwingSpiderSense _sense;

        // The spin kick only. While a kick plays, the character's yaw is
        // driven by the kick arc.
        public bool KickSpin => ComboKind == Kind.Kick && Stage == 2;
        public bool FacingOverride { get; private set; }
        public float FacingOverrideYaw { get; private set; }

        // Eased 0..1 over the first 65% of the spin.
        static float SpinKickCurve(float p)
        {
            return Smooth01(Mathf.Clamp01(p / 0.65f));
        }

        // Fast strike arc with a smooth back-swing and a strong hit phase.
        static float KickStrike(float p)
        {
            float forward = Smooth01(Mathf.Clamp01(p / 0.32f));
            // The arc holds at full between 32% and 54% of the swing and eases back to zero by
            // 84%.
            float recover = 1f - Smooth01(Mathf.Clamp01((p - 0.54f) / 0.30f));
            return forward * recover;
        }

        static float Smooth01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        void Awake()
        {
            if (!motor) motor = GetComponent<SwingPlayerMotor>();
            if (!input) input = GetComponent<SwingInput>();
            _rb = GetComponent<Rigidbody>();
            _combatState = GetComponent<SwingPlayerCombatState>();
        }

        // Stance easing uses unscaled time, frozen while the menu is open
        // and capped per frame so a hitch does not snap the eased value.
        void Update()
        {
            if (!input) return;
            TickHitStop();
            // The stance swap toggles on the press edge while the guard is held.
            bool swap = input.FightHeld && input.StanceSwapHeld;
            if (swap && !_stanceSwapPrev) Southpaw = !Southpaw;
            _stanceSwapPrev = swap;
            // A zero step while the menu is open freezes the eased stance.
            float dt = input.MenuOpen
                ? 0f : Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // At the 0.05 s cap the factor is 0.6, so even a long frame never overshoots the
            // target.
            FightStance += ((input.FightHeld ? 1f : 0f) - FightStance)
                * Mathf.Min(1f, dt * 12f);
            if (!_combatState)
                _combatState = GetComponent<SwingPlayerCombatState>();
            // Guarding is cleared while any swing is active, so striking always drops the guard.
            if (_combatState)
                _combatState.guarding = input.FightHeld
                    && _combatState.guardBreak <= 0f && !Active
                    && !_combatState.IsDown && _combatState.StunT < 0.5f
                    && _combatState.health > 0f;
        }

        void OnDisable()
        {
            FightStance = 0f;
            _stanceSwapPrev = false;
            if (_combatState)
                _combatState.guarding = false;
        }

        // Lead side of web combo stage <paramref name="stage"/>.
        public static float WebLeadSide(int stage)
        {
            return Side[2][Mathf.Clamp(stage, 0, 2)];
        }

        void StartCombo(Kind kind, int stage)
        {
            ComboKind = kind;
            // Clamping keeps table lookups in range for any stage passed in.
            Stage = Mathf.Clamp(stage, 0, 2);
            Duration = Dur[(int)kind][Stage];
            Timer = Duration;
            if (kind == Kind.Web)
            {
                var web = SwingWebStrike.Instance;
                if (logWebCombo)
                    Debug.Log(
                        $"[SWING] Web combo stage {Stage} started. "
                        + "SwingWebStrike.Instance=" +
                        (web ? "OK" : "NULL"));
                if (web && SwingAbilityWheel.WebsEnabled)
                    web.Strike(Stage);
            }
            _chain = 0f;
            _buffered = false;
            _struck = false;
            _kickPivotSet = false;
            if (_tricks == null && motor)
                _tricks = motor.GetComponent<SwingAirTricks>();
            if (_tricks != null)
            {
                if (kind == Kind.Kick)
                    _tricks.StartPoseClip(SwingAirPoseKind.Star, 0.7f);
                else if (kind == Kind.Punch)
                    _tricks.StartPoseClip(SwingAirPoseKind.Split, 0.68f);
            }
            // Spin kick from the ground: a small upward pop so the rotation
            // is the visible beat.
            if (kind == Kind.Kick && Stage == 2 && motor && motor.Grounded
                && !_rb.isKinematic)
            {
                var v = _rb.linearVelocity;
                // Raises rather than sets vertical speed, so a jump already faster than the pop is
                // kept.
                v.y = Mathf.Max(v.y, 30f / U);
                _rb.linearVelocity = v;
            }
            if (kind == Kind.Kick)
            {
                // The pivot yaw is taken after the pop and before any facing override this swing,
                // and every later kick stage re-captures it, so each stage turns from where the
                // previous one left the body.
                _kickYaw0 = motor ? motor.FacingYaw : 0f;
                _kickPivotSet = true;
            }
        }

        void FixedUpdate()
        {
            var dt = Time.fixedDeltaTime;
            if (!motor || !input) return;
            FacingOverride = false;
            PunchShake = Mathf.Max(0f, PunchShake - dt * 3.2f);
            bool wall = motor.Climbing || motor.WebWallRunning
                || motor.WallHopping;
            // Entering a wall state cancels the swing outright and clears the buffer and chain
            // window, so a climb can never resume a combo.
            if (wall && Timer > 0f)
            {
                Timer = 0f;
                _buffered = false;
                _chain = 0f;
            }
            // A pose modifier with a face mask blocks all strikes; swimming
            // blocks punches and kicks.
            bool modBlock = input.PoseModifierHeld
                && input.PoseFaceMask != 0;
            // Web strikes stay available while floating; only punches and kicks are blocked by
            // swimming.
            bool combatActive = !modBlock && !SwingSwim.Floating;
            bool punchHeld = combatActive && input.PunchHeld;
            bool kickHeld = combatActive && input.KickHeld;
            bool webHeld = !modBlock && input.WebComboHeld;
            bool punchPress = punchHeld && !_punchPrev;
            _punchPrev = punchHeld;
            bool kickPress = kickHeld && !_kickPrev;
            _kickPrev = kickHeld;
            bool webPress = webHeld && !_webPrev;
            _webPrev = webHeld;
            bool press = punchPress || kickPress || webPress;
            // When several kinds are pressed on one step, punch wins over kick and kick over web.
            Kind kind = punchPress ? Kind.Punch
                      : kickPress ? Kind.Kick : Kind.Web;

            if (Timer > 0f)
            {
                Timer -= dt;
                float p = Progress;

                // Grounded lunge: raise forward speed to the boost between
                // 20% and 62% of the swing, less after the midpoint. The
                // spin kick does not lunge.
                if (motor.Grounded && !wall && !KickSpin
                    && p >= 0.2f && p < 0.62f && !_rb.isKinematic)
                {
                    // Example: punch stage 1 at full drive gives 15 / 6.76, about 2.22 in velocity
                    // units up to the midpoint, then 45% of that, about 1.0, until 62%.
                    float boost = Lunge[(int)ComboKind][Stage] * punchDrive
                        * (p < 0.5f ? 1f : 0.45f) / U;
                    float kickYaw = ComboKind == Kind.Kick && _kickPivotSet
                        ? _kickYaw0 : motor.FacingYaw;
                    float r = kickYaw * Mathf.Deg2Rad;
                    float fx = Mathf.Sin(r), fz = Mathf.Cos(r);
                    var v = _rb.linearVelocity;
                    float along = v.x * fx + v.z * fz;
                    // Only tops up forward speed; a player already moving faster along the facing
                    // keeps that speed and sideways velocity is left alone.
                    if (along < boost)
                    {
                        v.x += fx * (boost - along);
                        v.z += fz * (boost - along);
                        _rb.linearVelocity = v;
                    }
                }

                // Kick shaping: damp slow ground drift and drive facing
                // through the kick arc.
                if (ComboKind == Kind.Kick && !wall)
                {
                    if (motor.Grounded && !KickSpin
                        && !_rb.isKinematic)
                    {
                        var v = _rb.linearVelocity;
                        // Horizontal speed is scaled back by U so the 26 threshold below is in the
                        // same units as the lunge table.
                        float hs = new Vector3(v.x, 0f, v.z).magnitude
                            * U;
                        bool plant = p >= 0.2f && p < 0.62f;
                        // Slow ground drift outside the plant window is
                        // damped toward a stop.
                        if (hs < 26f && !plant)
                        {
                            // Pow(0.015, dt) keeps the damping rate independent of the fixed step:
                            // speed falls to 1.5% after one second of steps regardless of their
                            // size.
                            float kd = Mathf.Pow(0.015f, dt);
                            v.x *= kd;
                            v.z *= kd;
                            _rb.linearVelocity = v;
                        }
                    }

                    // Facing swings through the kick arc from the yaw the
                    // kick started with.
                    float blade = Blade[Stage];
                    float sign = KickSpin ? -1f : 1f;
                    float arc = KickSpin ? SpinKickCurve(p) : KickStrike(p);
                    // Example: stage 0 kick with LeadSide -1 at peak arc turns facing about +66
                    // degrees from the start yaw; the spin kick reverses the sign and reaches the
                    // full turn at 65% of the swing.
                    FacingOverrideYaw = _kickYaw0
                        - LeadSide * blade * sign * arc * Mathf.Rad2Deg;
                    FacingOverride = true;
                }

                // Aerial strikes: hang/float look. Slow the fall, or ease
                // the climb while rising.
                if (!motor.Grounded && !wall && p >= 0.15f && p < 0.60f
                    && !_rb.isKinematic)
                {
                    var v = _rb.linearVelocity;
                    if (v.y < 0f)
                        v.y *= Mathf.Pow(0.25f, dt);
                    else
                        v.y += motor.gravity * 0.5f * dt;
                    if (!KickSpin)
                    {
                        // Keep a little forward carry on aerial strikes,
                        // except on the spin kick.
                        float target = (ComboKind == Kind.Web ? 5f : 8f)
                            / U;
                        float r = motor.FacingYaw * Mathf.Deg2Rad;
                        float fx = Mathf.Sin(r), fz = Mathf.Cos(r);
                        float along = v.x * fx + v.z * fz;
                        if (along < target)
                        {
                            // Only half the shortfall is added each step, so forward carry eases
                            // toward the target rather than snapping to it.
                            v.x += fx * (target - along) * 0.5f;
                            v.z += fz * (target - along) * 0.5f;
                        }
                    }
                    _rb.linearVelocity = v;
                }

                // The strike frame fires once per swing at 38% progress; _struck is reset only by
                // StartCombo, so a swing that skips 38% in one step still fires on the first step
                // past it.
                if (!_struck && p >= 0.38f)
                {
                    _struck = true;
                    // Hit-stop and shake are overwritten here rather than raised, unlike RaiseStop
                    // and RaiseShake, so a stronger value set elsewhere earlier in the swing is
                    // replaced.
                    PunchStop = Stop[(int)ComboKind][Stage];
                    PunchShake = Shake[(int)ComboKind][Stage];
                    // Glass and props react the instant the blow lands.
                    float kickYaw = ComboKind == Kind.Kick && _kickPivotSet
                        ? _kickYaw0
                        : motor != null ? motor.FacingYaw : 0f;
                    float glassKnockScale = ComboKind == Kind.Kick ? 1.3f : 1f;
                    SwingApartmentGlass.BreakInFront(
                        transform.position + Vector3.up * (5f / U),
                        kickYaw, 2.2f, glassKnockScale);
                    SwingCarGlass.BreakInFront(
                        transform.position + Vector3.up * (5f / U),
                        kickYaw, 2.2f, glassKnockScale);
                    SwingWindowBreak.BreakInFront(
                        transform.position + Vector3.up * (5f / U),
                        kickYaw, 1.6f,
                        motor != null ? motor.environmentMask : (LayerMask)~4);
                    SwingHardGlass.BlowInFront(
                        transform.position + Vector3.up * (5f / U),
                        kickYaw, 2.2f, ComboKind == Kind.Kick ? 1.3f : 1f);
                    // Props are shoved along the current facing even for kicks, unlike the glass
                    // calls above.
                    float propRad = (motor != null ? motor.FacingYaw : 0f) * Mathf.Deg2Rad;
                    var propDir = new Vector3(Mathf.Sin(propRad), 0f, Mathf.Cos(propRad));
                    float propForce = ComboKind == Kind.Kick
                        ? 1.4f * SwingPropForce.Kick
                        : 1f * SwingPropForce.Punch;
                    SwingProp.Shove(transform.position + Vector3.up
                        * (4f / U) + propDir * 0.9f, propDir,
                        1.3f, propForce);
                    SwingStreetProp.Shove(
                        transform.position + Vector3.up * (3f / U)
                        + propDir * 0.9f, propDir, 1.4f, propForce);
                    SwingImpactFlash.Fire(1f);
                    // ...and another player in reach takes it through the room.
                    Vector3 fist = transform.position + Vector3.up * (5f / U);
                    if (ComboKind != Kind.Web)
                        SwingNet.Blow(fist, fist + Quaternion.Euler(0f, kickYaw, 0f) * Vector3.forward * 2.2f,
                            ComboKind == Kind.Kick, Stage == 2, transform.position, Time.frameCount, out _);
                }

                if (Timer <= 0f)
                {
                    Timer = 0f;
                    // A buffered press chains straight into the next stage on the frame the swing
                    // ends; after stage 2 nothing chains, so the next press after a finished spin
                    // kick or final strike always restarts at 0.
                    if (_buffered && Stage < 2)
                        StartCombo(ComboKind, Stage + 1);
                    else if (Stage < 2)
                    {
                        _chain = 0.5f;
                        _chainKind = ComboKind;
                    }
                }
            }
            else
                _chain = Mathf.Max(0f, _chain - dt);

            if (press && !wall)
            {
                if (Timer <= 0f)
                {
                    // A press only continues the combo while the chain window is open, the last
                    // combo stopped before stage 2 and the press is the same kind; any other press
                    // restarts at stage 0.
                    bool cont = _chain > 0f && Stage < 2 && kind == _chainKind;
                    StartCombo(kind, cont ? Stage + 1 : 0);
                }
                else if (kind == ComboKind && Progress > 0.35f)
                    _buffered = true;
            }
        }
    }
}
