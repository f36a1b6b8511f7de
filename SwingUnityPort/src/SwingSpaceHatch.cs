using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The station's dive hatch: while he stands at it, Y is the hatch's, and Y puts him out
    /// through it, under the station, in the dive from the hatch (SwingSpaceDive) down to the world.
    /// The lair builds one in the station's floor; it goes with the set.
    /// </summary>
    public sealed class SwingSpaceHatch : MonoBehaviour
    {
        // The reach he must stand in, across the floor and up (the closet spot's own).
        private const float Reach = 2.2f, ReachUp = 1.5f;
        // How far out he is put, and the push the dive begins with (chosen).
        private const float Out = 2.5f, Push = 8f, PushFor = 1f;

        private static SwingSpaceHatch _it;
        private Vector3 _outward = Vector3.down;
        private SwingPlayerMotor _motor;
        private SwingInput _input;

        /// <summary>He stands at the hatch: Y is the hatch's.</summary>
        public static bool OwnsY => _it != null && _it.Near();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; }

        /// <summary>Puts the hatch at a point of a set, its way out along <paramref name="outward"/>.</summary>
        internal static SwingSpaceHatch Build(Transform parent, Vector3 local, Vector3 outward)
        {
            var go = new GameObject("The dive hatch");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var h = go.AddComponent<SwingSpaceHatch>();
            h._outward = outward.normalized;
            return h;
        }

        private void OnEnable() { _it = this; }
        private void OnDisable() { if (_it == this) _it = null; }

        private bool Near()
        {
            if (_motor == null)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                _input = _motor != null ? _motor.GetComponent<SwingInput>() : null;
            }
            if (_motor == null || SwingCutscene.Playing || SwingSpaceDive.On) return false;
            Vector3 d = transform.position - _motor.transform.position;
            float up = d.y;
            d.y = 0f;
            return d.magnitude < Reach && Mathf.Abs(up) < ReachUp;
        }

        private void Update()
        {
            if (!Near()) return;
            SwingHud.Prompt(SwingAsk.Interact("DIVE"), SwingHud.Pri.Interact);
            if (_input == null || !_input.InteractPressed) return;
            _input.ConsumeInteract();
            // Out through the hatch and under the station, then the dive has him.
            Vector3 at = transform.position + _outward * Out;
            var rb = _motor.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = at; rb.linearVelocity = Vector3.zero; }
            _motor.transform.position = at;
            _motor.ForgetSafePosition();
            Debug.Log("[SWING] lair · out through the dive hatch at (" + at.x.ToString("0") + ", " + at.y.ToString("0") + ", " + at.z.ToString("0") + ")");
            SwingSpaceDive.Begin(_motor, _outward * Push, PushFor);
        }
    }
}
