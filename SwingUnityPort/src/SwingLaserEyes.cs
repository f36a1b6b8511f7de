using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// LASERS: while the power is on his wheel and wall-run is held, a beam runs from his eyes to
    /// what the crosshair is on, up to Range. The beam cuts what it sweeps across
    /// (SwingLaserCarve), burns the spot it lands on a few times a second and pushes what is
    /// loose there; he turns to face it. Holding it heats the eyes: after BeamSeconds of beam they
    /// are overheated and rest OverheatWait before they cool, over CoolSeconds, and can fire again.
    /// After the beam stops its line lingers for LingerBlow seconds.
    /// </summary>
    public sealed class SwingLaserEyes : MonoBehaviour
    {
        /// <summary>How far the beam reaches, in metres.</summary>
        public const float Range = 80f;

        public static float BeamSeconds = 4f;
        public static float CoolSeconds = 2.5f;
        public static float OverheatWait = 1.2f;
        public static float LingerBlow = 0.35f;
        public static float RoundsPerSecond = 10f;
        /// <summary>Force a round's burn pushes a loose body with, in newtons.</summary>
        public static float RoundDamage = 8f;
        /// <summary>Log the laser's work (the cuts it makes).</summary>
        public static bool Trace;

        /// <summary>Whether the beam is on now.</summary>
        public static bool Firing { get; private set; }

        private static SwingLaserEyes _it;
        private static Vector3 _eye, _land;
        private SwingPlayerMotor _motor;
        private SwingInput _input;
        private LineRenderer _line;
        private float _heat, _restUntil, _roundAt, _offAt = -9f;
        private bool _hot;

        /// <summary>The yaw he should face while the beam is on.</summary>
        public static bool Facing(out float yaw)
        {
            Vector3 d = _land - _eye;
            yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            return Firing && new Vector2(d.x, d.z).sqrMagnitude > 1e-4f;
        }

        /// <summary>Where the beam lands while it is on.</summary>
        public static bool Landing(out Vector3 at)
        {
            at = _land;
            return Firing;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; Firing = false; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingLaserEyes") { hideFlags = HideFlags.HideInInspector };
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingLaserEyes>();
        }

        private void Awake()
        {
            _line = gameObject.AddComponent<LineRenderer>();
            _line.positionCount = 2;
            _line.widthMultiplier = 0.03f;
            _line.material = new Material(Shader.Find("Unlit/Color")) { color = new Color(1f, 0.15f, 0.2f) };
            _line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _line.enabled = false;
        }

        private void Update()
        {
            if (_motor == null) { _motor = FindFirstObjectByType<SwingPlayerMotor>(); _input = _motor != null ? _motor.GetComponent<SwingInput>() : null; }
            float now = Time.time, dt = Time.deltaTime;
            bool held = _motor != null && _input != null && SwingAbilityWheel.LaserEnabled && !_input.MenuOpen && !_input.SettingsOpen
                && (_input.WallRunLeftHeld || _input.WallRunRightHeld);
            bool fire = held && !_hot;
            // Heat: up over BeamSeconds of beam; once full, a rest and then cooling over CoolSeconds.
            if (fire) _heat += dt / Mathf.Max(0.1f, BeamSeconds);
            else if (now >= _restUntil) _heat -= dt / Mathf.Max(0.1f, CoolSeconds);
            _heat = Mathf.Clamp01(_heat);
            if (_heat >= 1f && !_hot) { _hot = true; _restUntil = now + OverheatWait; fire = false; }
            if (_hot && _heat <= 0f) _hot = false;
            if (Firing && !fire) _offAt = now;
            Firing = fire;
            if (fire) Beam(now);
            _line.enabled = fire || now - _offAt < LingerBlow;
            if (_line.enabled)
            {
                _line.widthMultiplier = fire ? 0.03f : 0.03f * (1f - (now - _offAt) / Mathf.Max(0.01f, LingerBlow));
                _line.SetPosition(0, _eye);
                _line.SetPosition(1, _land);
            }
        }

        /// <summary>One frame of beam: from his eyes to what the crosshair is on.</summary>
        private void Beam(float now)
        {
            Camera cam = Camera.main;
            Transform me = _motor.transform;
            _eye = me.position + Vector3.up * 1.65f + me.forward * 0.1f;
            Vector3 dir = cam != null ? cam.transform.forward : me.forward;
            Vector3 from = cam != null ? cam.transform.position : _eye;
            Vector3 aim = from + dir * Range;
            int mask = (int)_motor.environmentMask;
            if (Physics.Raycast(from, dir, out RaycastHit seen, Range, mask, QueryTriggerInteraction.Ignore)) aim = seen.point;
            Vector3 d = aim - _eye;
            if (d.sqrMagnitude < 1e-4f) d = dir;
            _land = _eye + d.normalized * Range;
            bool landed = Physics.Raycast(_eye, d.normalized, out RaycastHit hit, Range, mask, QueryTriggerInteraction.Ignore);
            if (landed) _land = hit.point;
            int freed = SwingLaserCarve.Beam(_eye, _land, out Vector3 cutAt);
            if (freed > 0 && Trace) Debug.Log("[SWING] laser · " + freed + " freed, the first at " + cutAt.ToString("F2"));
            if (!landed || now < _roundAt) return;
            // A round: the spot is scorched and anything loose there is pushed along the beam.
            _roundAt = now + 1f / Mathf.Max(0.5f, RoundsPerSecond);
            Transform root = hit.collider.attachedRigidbody != null ? hit.collider.attachedRigidbody.transform : hit.collider.transform;
            SwingLaserCarve.Scorch(root, hit.point, 0.08f, new Color(0.08f, 0.05f, 0.04f), 0.1f);
            if (hit.rigidbody != null && !hit.rigidbody.isKinematic)
                hit.rigidbody.AddForceAtPosition(d.normalized * RoundDamage, hit.point, ForceMode.Impulse);
        }
    }
}
