using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Tracks the velocity of an aloft seat and lets the player seated on it bail out by holding the
    /// interact button.
    /// </summary>
    public sealed class SwingSeatAloft : MonoBehaviour
    {
        /// <summary>How long the interact button is held to bail out.</summary>
        public const float BailHold = 0.6f;
        /// <summary>Push away from the door and up, added to the seat's velocity when he bails.</summary>
        const float PushOut = 3.5f;
        const float PushUp = 1.2f;

        /// <summary>
        /// Only one aloft seat is marked occupied at a time; HoldsY reads this.
        /// </summary>
        static SwingSeatAloft _on;

        SwingSeat _seat;            // kept: OutPoint/OutWay need it per step, AT the step
        static SwingPlayerMotor _motor; // found once, like SwingSeat.Motor, not once a frame
        SwingInput _input;          // the motor's input, or its own SwingInput component when that isn't set
        Vector3 _last;
        bool _had;
        float _held;
        bool _armed;

        /// <summary>Someone is seated on an aloft seat right now.</summary>
        public static bool HoldsY => _on != null;

        public Vector3 Velocity { get; private set; }

        void Awake() => _seat = GetComponent<SwingSeat>();

        void OnDisable()
        {
            if (_on == this)
            {
                _on = null;
            }

            // Clearing the sample stops the first frame after re-enable from turning the jump in
            // position into a speed.
            _had = false; // track the bone the next prop gets, not this prop's teleport-away across the map
        }

        bool SatOnIt()
        {
            if (_motor == null)
            {
                _motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            }

            // A lying player counts as not aboard, so the bail prompt and hold stop.
            return _motor != null && _seat != null && _motor.Seated && ! _motor.Lying && _motor.SeatedOn == _seat;
        }

        void Update()
        {
            bool aboard = SatOnIt();

            if (aboard)
            {
                _on = this;
            }
            else if (_on == this)
            {
                _on = null;
            }

            if (! aboard)
            {
                _held = 0f;
                _armed = false;
                return;
            }

            if (_input == null)
            {
                _input = _motor.input != null ? _motor.input : _motor.GetComponent<SwingInput>();
            }

            // Any open menu, cutscene, death, replay or other focused interactable resets the
            // hold, so it must start over.
            if (_input == null || _input.MenuOpen || _input.SettingsOpen || SwingCutscene.Playing || SwingCutscene.HidesHim || SwingPlayerDamage.Dead || SwingHomeScreen.HudSuppressed || SwingReplay.Replaying || SwingInteract.Focus != null)
            {
                _held = 0f;
                _armed = false;
                return;
            }

            bool back = _input.InteractHeld;

            if (! back)
            {
                // The button must be seen released once while aboard before holding counts, so the
                // press that sat him down cannot bail him straight out.
                _armed = true;
            }

            // Unscaled time keeps the hold at 0.6 s real time even when time is slowed or paused.
            _held = back && _armed ? _held + Time.unscaledDeltaTime : 0f;
            // Below 0.03 s the prompt shows no progress bar (-1) rather than an empty one.
            SwingHud.Prompt(SwingAsk.Hold(SwingBtn.Y, "T", "BAIL OUT", _held > 0.03f ? Mathf.Clamp01(_held / BailHold) : -1f), SwingHud.Pri.Vehicle);

            if (_held >= BailHold)
            {
                Bail();
            }
        }

        void LateUpdate()
        {
            // velocity of the sit point, smoothed
            float dt = Time.deltaTime;

            if (_seat == null || dt <= 1e-5f)
            {
                return;
            }

            Vector3 tip = _seat.SitterFeet(0f);

            if (_had)
            {
                Vector3 v = (tip - _last) / dt;

                // a pose handoff is a teleport, not a speed:
                if (v.sqrMagnitude > 250f * 250f)
                {
                    Velocity = Vector3.zero;
                }
                else
                {
                    // The smoothing factor depends on dt, so the response is about the same at any
                    // frame rate; at 60 fps each frame moves about 18% toward the new sample.
                    Velocity = Vector3.Lerp(Velocity, v, 1f - Mathf.Exp(-dt * 12f));
                }
            }

            _last = tip;
            _had = true;
        }

        /// <summary>Stand him up at the seat's door point, carrying the seat's velocity plus a push out
        /// and up.</summary>
        void Bail()
        {
            // The hold is reset first so the next frames cannot call Bail again.
            _held = 0f;
            _armed = false;

            SwingSeat seat = _seat;
            // The door point, direction and velocity are read before StandUp, while he still
            // counts as seated.
            Vector3 outward = seat.OutPoint;
            Vector3 dir = seat.OutWay;
            Vector3 carry = Velocity + dir * PushOut + Vector3.up * PushUp;
            _motor.StandUp();

            // SwingParachute takes the landing; if it declines, the rigidbody gets the position and the carry.
            if (! SwingParachute.BaseJump(outward, carry))
            {
                Rigidbody rb = _motor.GetComponent<Rigidbody>();

                if (rb != null)
                {
                    rb.isKinematic = false;
                    rb.position = outward;
                    rb.linearVelocity = carry;
                }
            }

            // The transform is set as well on both paths, so he always ends up at the door point.
            _motor.transform.position = outward;
            _motor.ForgetSafePosition(); // a drop is its own landing: no snap back
            _motor.ClearFall();
            if (_on == this)
            {
                _on = null;
            }

            SwingSfx.Scene("cloth_turn", outward + Vector3.up * PushUp, 0.8f, 6f, 22000f);
            Debug.Log($"[SWING] seat · he bails out of a helicopter's door ({name}) at {Velocity.magnitude:0} m/s, {outward.y - SwingParachute.GroundAt(outward):0} m up");
        }
    }
}
