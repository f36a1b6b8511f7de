/*
 * Runs one shared, scene-surviving controller for a player's long fall from altitude. Begin
 * creates it on first use, saves the motor's terminal velocity and an optional opening push, and
 * starts the dive. FixedUpdate applies that push for its duration, then ends the dive on the first
 * exit condition it meets, or raises terminal velocity and adds a capped downward pull while in
 * space. End restores the saved terminal velocity, and Update shows a flight prompt during the
 * dive.
 */
using UnityEngine;
namespace Swing.UnityPort
{
    [DefaultExecutionOrder(-40)]
    internal sealed class SwingSpaceDive : MonoBehaviour
    {
        /// <summary>
        /// Downward acceleration added per second while in space.
        /// </summary>
        private const float Pull = 24f;
        /// <summary>
        /// Downward speed at or above which no more pull is added.
        /// </summary>
        private const float Fastest = 240f;
        /// <summary>
        /// Altitude below which the dive ends.
        /// </summary>
        private const float LetGoBelow = 1500f;
        /// <summary>
        /// Seconds after which the dive ends regardless.
        /// </summary>
        private const float Longest = 150f;
        private static SwingSpaceDive _it;
        private SwingPlayerMotor _m;
        private Rigidbody _rb;
        private float _termWas;
        private float _t;
        private float _pushFor;
        private Vector3 _push;
        private bool _on;
        public static bool On => _it != null && _it._on;
        public static void Begin(SwingPlayerMotor m, Vector3 push = default, float pushFor = 0f)
        {
            if (m == null) return;
            if (_it == null)
            {
                GameObject go = new GameObject("~SwingSpaceDive");
                DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingSpaceDive>();
            }
            // A second Begin during a dive is ignored, so the first saved terminal velocity is
            // never overwritten.
            if (_it._on) return;
            _it._m = m;
            _it._rb = m.GetComponent<Rigidbody>();
            _it._termWas = m.terminalVelocity;
            _it._t = 0f;
            _it._on = true;
            _it._push = push;
            _it._pushFor = pushFor;
            Debug.Log("[SWING] spaceplane · the dive from the hatch: " + string.Format("{0:0}", SwingSpace.Alt(m.transform.position)) + " m up");
        }
        private void End(string why)
        {
            if (!_on) return;
            _on = false;
            if (_m != null) _m.terminalVelocity = _termWas;
            Debug.Log("[SWING] spaceplane · the dive over (" + why + ") at " + string.Format("{0:0}", _m != null ? SwingSpace.Alt(_m.transform.position) : 0f) + " m");
        }
        private void FixedUpdate()
        {
            if (!_on) return;
            float dt = Time.fixedDeltaTime;
            _t += dt;
            if (_m == null || _rb == null) { _on = false; return; }
            Vector3 p = _rb.position;
            float r = SwingSpace.Alt(p);
            // During the push the velocity is replaced every step and no exit checks run.
            if (_t < _pushFor && !_rb.isKinematic)
            {
                _m.LeaveGroundForImpulse();
                _rb.linearVelocity = _push;
                return;
            }
            // The 0.6 s grace after the push keeps a grounded launch from ending the dive at once.
            if (_m.Grounded && _t > _pushFor + 0.6f) { End("on his feet"); return; }
            if (_m.Flying) { End("flying"); return; }
            if (SwingParachute.Holding) { End("the chute has him"); return; }
            if (SwingAircraft.Piloting || _rb.isKinematic || SwingPlayerDamage.Dead) { End("taken"); return; }
            if (r < LetGoBelow) { End("down in the air"); return; }
            if (_t > Longest) { End("too long"); return; }
            if (!SwingSpace.Active) { End("no space"); return; }
            // Example: a saved value of 50 with AirScale 0.25 gives 50/0.5 = 100; the 0.045 floor
            // caps the divisor, and the result never drops below the saved value or exceeds 250
            // unless the saved value does.
            _m.terminalVelocity = Mathf.Max(_termWas, Mathf.Min(250f, _termWas / Mathf.Sqrt(Mathf.Max(0.045f, SwingSpace.AirScale))));
            if (!SwingSpace.InSpace || SwingSpace.AtStation) return;
            Vector3 den = _rb.linearVelocity;
            // Outside the zone, speed grows by about 0.7% per 0.02 s step.
            if (!SwingSpaceShip.InZone(p)) den *= Mathf.Exp(0.35f * dt);
            Vector3 down = -SwingSpace.UpAt(p);
            if (Vector3.Dot(den, down) < Fastest)
                den += down * (Pull * dt);
            _rb.linearVelocity = den;
        }
        private void Update()
        {
            if (!_on || _m == null || _m.Flying || SwingSpace.Heat > 0.6f) return;
            if (!FlightHis()) return;
            SwingHud.Prompt(SwingAsk.Powers("FLIGHT"), SwingHud.Pri.Teach);
        }
        private static bool FlightHis()
        {
            var w = SwingAbilityWheel.Instance;
            if (w == null || w.slots == null) return false;
            for (int i = 0; i < w.slots.Length; i++)
                if (w.slots[i].name == "FLIGHT" && w.slots[i].ready)
                    return !SwingSaveGame.InStory || SwingAbilityWheel.StoryHas("FLIGHT");
            return false;
        }
        /// <summary>
        /// Clearing the static lets the next Begin create a fresh instance.
        /// </summary>
        private void OnDestroy() { End("gone"); if (_it == this) _it = null; }
    }
}
