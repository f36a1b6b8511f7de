using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The sky above the city and space beyond it. The ground is a sphere under the city, so
    /// altitude and the local up come from its centre. Gravity and air thin with altitude, the
    /// re-entry band heats fast flyers, and a soft ceiling holds flight down while the sky is
    /// closed. The warship (SwingSpaceShip) is built 4,200 m up under this object.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    public sealed class SwingSpace : MonoBehaviour
    {
        private const float PlanetR = 60000f;
        private static readonly Vector3 PlanetCentre = new Vector3(0f, -PlanetR, 0f);
        // Gravity fades to nothing between these altitudes; air thins with this scale height.
        private const float ThinFrom = 2400f, GoneAt = 3400f, AirHeight = 700f;
        // Above the re-entry band is space.
        private const float SpaceFrom = 3050f;
        // The closed sky's ceiling, and where the open sky's ends; the band under each.
        private const float ClosedCeiling = 1500f, OpenCeiling = 8000f, Band = 300f;
        private const float Push = 30f;

        private static SwingSpace _it;
        private static bool _climb = true;
        private static SwingPlayerMotor _motor;
        private static Vector3 _jump;
        private static int _jumpFrame = -1;
        private bool _built;
        private bool _placeOnDeck;

        /// <summary>The warship's centre, 4,200 m over the city.</summary>
        public static Vector3 Ship => new Vector3(0f, 4200f, 0f);
        /// <summary>Space is in the world: the warship is built.</summary>
        public static bool Active => _it != null && _it._built;
        /// <summary>The game was started in space mode from the home screen.</summary>
        public static bool SpaceMap { get; private set; }
        /// <summary>The setting: flight may climb out of the city into space.</summary>
        public static bool Climb { get => _climb; set { _climb = value; Debug.Log("[SWING] space · climb " + (value ? "on" : "off")); } }
        public static bool SkyOpen => Active && (_climb || SpaceMap);
        public static bool FlightOpen => SkyOpen;
        public static bool OrbitOpen => Active && Discovered;
        /// <summary>The player has reached the warship once.</summary>
        public static bool Discovered { get; private set; }
        public static bool InSpace => Active && Alt(PlayerAt) > SpaceFrom;
        public static bool AtStation => Active && SwingSpaceShip.InZone(PlayerAt);
        public static Vector3 HangarDeck => SwingSpaceShip.Deck;
        /// <summary>The re-entry heat of the flown craft, else the player, 0..1.</summary>
        public static float Heat { get; private set; }
        /// <summary>Where the player is being flown in space mode: the hangar mouth.</summary>
        public static Vector3? AutoTarget { get; private set; }
        /// <summary>How far the player was moved at once this frame (a placing), so followers
        /// jump with him.</summary>
        public static Vector3 FrameJump => _jumpFrame == Time.frameCount ? _jump : Vector3.zero;

        public static float GravityScale
        {
            get
            {
                if (!Active) return 1f;
                Vector3 p = PlayerAt;
                if (SwingSpaceShip.InZone(p)) return 0f;
                return 1f - Mathf.InverseLerp(ThinFrom, GoneAt, Alt(p));
            }
        }

        public static float AirScale
        {
            get
            {
                if (!Active) return 1f;
                float alt = Alt(PlayerAt);
                return alt <= 0f ? 1f : Mathf.Exp(-alt / AirHeight);
            }
        }

        public static float Alt(Vector3 p) { return (p - PlanetCentre).magnitude - PlanetR; }

        public static Vector3 UpAt(Vector3 p)
        {
            Vector3 d = p - PlanetCentre;
            return d.sqrMagnitude > 1f ? d.normalized : Vector3.up;
        }

        /// <summary>How deep a point is into the ceiling band: 0 below it, 1 at its top, more
        /// past it. Measured from the ground under the point unless independentOfGround.</summary>
        public static float CeilingK(Vector3 p, bool independentOfGround)
        {
            float h = Alt(p);
            if (!independentOfGround && Physics.Raycast(p, -UpAt(p), out RaycastHit hit, Mathf.Max(1f, h + 200f), ~0, QueryTriggerInteraction.Ignore))
                h = Mathf.Min(h, hit.distance);
            float top = SkyOpen ? OpenCeiling : ClosedCeiling;
            return Mathf.Max(0f, (h - (top - Band)) / Band);
        }

        /// <summary>The ceiling's cap on climbing speed: falls from the incoming climb to 0 over
        /// the band, then pushes down past it.</summary>
        private static float Cap(float k, float inY)
        {
            return k < 1f ? Mathf.Max(0f, inY) * (1f - k) : -Push * (k - 1f);
        }

        /// <summary>Holds a velocity under the ceiling. An aircraft keeps its speed: the climb it
        /// loses is turned along its flat heading.</summary>
        public static Vector3 Ceiling(Vector3 p, Vector3 v, Vector3 vIn, float dt, bool aircraft = false)
        {
            float k = CeilingK(p, aircraft);
            if (k <= 0f) return v;
            float cap = Cap(k, vIn.y);
            if (v.y <= cap) return v;
            float speed = v.magnitude;
            Vector3 outV = new Vector3(v.x, Mathf.MoveTowards(v.y, cap, Mathf.Max(v.y - cap, Push) * 4f * dt), v.z);
            if (aircraft)
            {
                Vector3 flat = new Vector3(outV.x, 0f, outV.z);
                float keep = speed * speed - outV.y * outV.y;
                if (flat.sqrMagnitude > 1e-4f && keep > 0f) outV = flat.normalized * Mathf.Sqrt(keep) + Vector3.up * outV.y;
            }
            return outV;
        }

        /// <summary>The vertical speed held under the ceiling, for a body on foot.</summary>
        public static float CeilingVy(Vector3 p, float vy, float fallFrom, float dt, bool independentOfGround)
        {
            float k = CeilingK(p, independentOfGround);
            if (k <= 0f) return vy;
            float cap = Cap(k, fallFrom);
            return vy <= cap ? vy : Mathf.MoveTowards(vy, cap, Mathf.Max(vy - cap, Push) * 4f * dt);
        }

        /// <summary>The home screen's space mode: the player is taken up to the warship.</summary>
        public static void EnterSpaceMode()
        {
            SpaceMap = true;
            Ensure()._placeOnDeck = true;
            Debug.Log("[SWING] space · space mode");
        }

        private static Vector3 PlayerAt
        {
            get
            {
                if (SwingAircraft.Flown != null) return SwingAircraft.Flown.transform.position;
                if (_motor == null) _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
                return _motor != null ? _motor.transform.position : Vector3.zero;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() { _it = null; _motor = null; SpaceMap = false; Discovered = false; Heat = 0f; AutoTarget = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot() { Ensure(); }

        private static SwingSpace Ensure()
        {
            if (_it == null)
            {
                var go = new GameObject("~SwingSpace");
                DontDestroyOnLoad(go);
                _it = go.AddComponent<SwingSpace>();
            }
            return _it;
        }

        private void Start()
        {
            SwingSpaceShip.Build(transform, Ship);
            _built = true;
            Debug.Log("[SWING] space · the warship at " + Ship.y.ToString("0") + " m");
        }

        private void Update()
        {
            if (!_built) return;
            if (_motor == null) _motor = Object.FindFirstObjectByType<SwingPlayerMotor>();
            if (_placeOnDeck && _motor != null)
            {
                _placeOnDeck = false;
                // Flying, he is flown up to the hangar mouth; otherwise he is put on the deck.
                if (_motor.Flying) AutoTarget = SwingSpaceShip.HangarMouth;
                else PlaceOnDeck();
            }
            // The guided flight ends near the mouth, or when he stops flying.
            if (AutoTarget.HasValue && (_motor == null || !_motor.Flying
                || (AutoTarget.Value - _motor.transform.position).sqrMagnitude < 320f * 320f))
                AutoTarget = null;
            Vector3 p = PlayerAt;
            Vector3 v = SwingAircraft.Flown != null ? SwingAircraft.Flown.FlownVelocity3 : _motor != null ? _motor.Velocity : Vector3.zero;
            Heat = SwingAircraft.HeatAt(p, v);
            if (!Discovered && SwingSpaceShip.InZone(p))
            {
                Discovered = true;
                Debug.Log("[SWING] space · the warship found");
            }
            SwingSpaceShip.Step();
        }

        private void PlaceOnDeck()
        {
            Vector3 from = _motor.transform.position, to = SwingSpaceShip.Deck + Vector3.up;
            var rb = _motor.GetComponent<Rigidbody>();
            if (rb != null) { rb.position = to; rb.linearVelocity = Vector3.zero; }
            _motor.transform.position = to;
            _jump = to - from;
            _jumpFrame = Time.frameCount;
        }

        private void FixedUpdate()
        {
            if (_built) SwingSpaceShip.FixedStep();
        }

        private void OnDestroy() { if (_it == this) _it = null; }
    }
}
