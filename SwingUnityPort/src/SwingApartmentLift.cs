using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The lift car. A kinematic platform that runs between its floor stops,
    /// answers calls and carries the rider standing on it.
    /// </summary>
    public sealed class SwingApartmentLift : MonoBehaviour
    {
        /// <summary>
        /// Every enabled car, for static queries. OnEnable checks first so a re-enable never lists
        /// a car twice.
        /// </summary>
        public static readonly List<SwingApartmentLift> All = new List<SwingApartmentLift>();
        void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>Whether a world point is in this car.</summary>
        public bool Holds(Vector3 world) { return Contains(world, transform.localPosition.y * U); }
        /// <summary>Whether a world point is in any car.</summary>
        public static bool InACar(Vector3 world)
        {
            for (int i = 0; i < All.Count; i++)
                // A destroyed car may still be listed here.
                if (All[i] != null && All[i].Holds(world)) return true;
            return false;
        }
        /// <summary>Whether the player is standing in the car.</summary>
        public bool RiderInside
        {
            get
            {
                if (_player == null)
                {
                    SwingPlayerMotor p = FindFirstObjectByType<SwingPlayerMotor>();
                    if (p != null) _player = p.transform;
                }
                // Uses the current local y _y, while Holds uses the transform's y scaled up; the
                // two agree only once a fixed step has moved the transform.
                return _player != null && Contains(_player.position, _y);
            }
        }

        /// <summary>
        /// Source units per world unit. Source values are divided by it going into the scene and
        /// world values are multiplied by it coming back, so a source height of 67.6 sits at local
        /// y 10.
        /// </summary>
        const float U = 6.76f;
        Vector3 _rootSrc;       // source position of the lift root
        Vector2 _centre;        // car centre on the floor, source x, z
        float _w, _d;           // car size, source units
        float _lowY, _highY;    // car rest height at the two stops, local y
        float _y;               // the car's local y now
        bool _goingUp;          // where it last set off for
        bool _moving;           // travelling between the stops
        Transform _player;
        /// <summary>
        /// Source y of each stop in this car, ground floor first. The car rests at
        /// one of these and stops at whichever one it is sent to.
        /// </summary>
        float[] _stops;
        int _stopIndex;         // which of those it is at
        float _goal;            // the y of the current call
        float _v;               // speed now, source units per second
        const float TopSpeed = 360f;   // source units per second
        const float Accel = 450f;      // source units per second per second
        const float Dwell = 1.5f;      // seconds it waits before going on to the next call
        const float CallDelay = 0.15f; // seconds from a call to it setting off
        const float DoorCloseTime = 0.4f; // seconds the door shuts for before it goes
        Rigidbody _body;
        /// <summary>The car's interior light, lit only while the player is near.</summary>
        public Light interior;
        SwingPlayerMotor _bulbFor;
        float _bulbAt;
        void InteriorBulb()
        {
            // Check a few times a second, not every frame.
            if (interior == null || Time.unscaledTime < _bulbAt) return;
            _bulbAt = Time.unscaledTime + 0.3f;
            if (_bulbFor == null) _bulbFor = FindFirstObjectByType<SwingPlayerMotor>();
            if (_bulbFor == null) return;
            Vector3 d = _bulbFor.transform.position - transform.position;
            // Within a level of it and within its footprint.
            bool inside = d.y * d.y < 14f * 14f && d.x * d.x + d.z * d.z < 30f * 30f;
            // Light.enabled is written only when it changes.
            if (interior.enabled != inside) interior.enabled = inside;
        }
        public bool Broken;
        public bool HoldOpen;
        public bool HoldShut;
        public System.Action<Vector3> Shot;
        /// <summary>
        /// Expects at least one stop, ground floor first. An empty array throws at the first index.
        /// The car starts at stop 0 and the transform is snapped there straight away, so nothing
        /// shows at a stale height.
        /// </summary>
        public void ConfigureStops(Vector3 rootSource, Vector2 centreLocal, float w, float d, float[] stopLocalYs)
        {
            _rootSrc = rootSource; _centre = centreLocal; _w = w; _d = d;
            _stops = stopLocalYs;
            _stopIndex = 0;
            _y = _goal = stopLocalYs[0];
            _lowY = stopLocalYs[0];
            _highY = stopLocalYs[stopLocalYs.Length - 1];
            Vector3 lp = transform.localPosition;
            lp.y = _y / U;
            transform.localPosition = lp;
            EnsureBody();
            // The stop-list car always runs at TopSpeed, whatever the inspector set.
            speed = TopSpeed;
            Register();
        }
        /// <summary>True while the doors close before the car sets off.</summary>
        public bool Departing { get; private set; }
        /// <summary>Every stop called for and not yet reached.</summary>
        readonly HashSet<int> _queue = new HashSet<int>();
        /// <summary>Whether this stop is one that still has to be made.</summary>
        public bool IsQueued(int stopIndex) { return _queue.Contains(stopIndex); }
        float _dwellUntil = -1f;
        float _departAt = -1f;
        int _departTo = -1;
        /// <summary>The local y of the stop it was last called to.</summary>
        float _lastCallY = float.NaN;
        /// <summary>Whether the last call was to the floor at that local y.</summary>
        public bool CalledAt(float floorLocalY)
        {
            return !float.IsNaN(_lastCallY) && Mathf.Abs(_lastCallY - floorLocalY) < 0.5f;
        }
        /// <summary>When it was last called. The doors stay open for a little after.</summary>
        public float LastCallTime { get; private set; } = -100f;
        public void RequestStop(int stopIndex)
        {
            // Calls to a broken car, a car with no stop list or an index out of range are dropped
            // and leave no trace, so the doors never react to them.
            if (Broken || _stops == null || stopIndex < 0 || stopIndex >= _stops.Length) return;
            LastCallTime = Time.time;
            _lastCallY = _stops[stopIndex];
            // A call to the stop it is resting at still refreshes LastCallTime, so the doors
            // reopen, but nothing is queued.
            if (stopIndex == _stopIndex && !_moving) return;
            _queue.Add(stopIndex);
            // A call only starts the short delay when the car is idle. During a dwell or a
            // departure the timer already running is kept.
            if (!_moving && _dwellUntil < 0f) _dwellUntil = Time.time + CallDelay;
        }
        /// <summary>
        /// The stop serviced next: the nearest call in the direction of travel,
        /// so it sweeps up and then down. -1 when nothing is called.
        /// </summary>
        int NextQueued()
        {
            if (_queue.Count == 0) return -1;
            int best = -1;
            float bestD = float.MaxValue;
            bool up = _goingUp;
            foreach (int i in _queue)
            {
                float dy = _stops[i] - _y;
                // The half-unit band matches AtStop and IsAtRest. A call to the current stop never
                // wins, so -1 can come back even with the queue non-empty.
                if (Mathf.Abs(dy) < 0.5f) continue;          // the one it is already at
                bool ahead = up ? dy > 0f : dy < 0f;
                // Ones this way win over ones behind it, however near.
                float d = Mathf.Abs(dy) + (ahead ? 0f : 100000f);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
        /// <summary>Whether this stop is called for or is the one the car is travelling to.</summary>
        public bool IsHeadingTo(int stopIndex)
        {
            return _stops != null && (_queue.Contains(stopIndex) || (_moving && _stopIndex == stopIndex));
        }
        /// <summary>How many floor stops it serves.</summary>
        public int StopCount { get { return _stops != null ? _stops.Length : 0; } }
        /// <summary>Whether it is travelling between two stops right now.</summary>
        public bool IsMoving { get { return _moving; } }
        /// <summary>Whether the car is travelling upward.</summary>
        public bool IsGoingUp
        {
            // Reads the pending goal, so it reports up only while _goal is above _y. At rest on
            // the goal it reports false.
            get { return _stops != null ? _goal > _y : _goingUp; }
        }
        /// <summary>Index into the stop list of the stop the car is nearest.</summary>
        public int CurrentStopIndex
        {
            get
            {
                if (_stops == null) return -1;
                int best = 0;
                float bestD = float.MaxValue;
                for (int i = 0; i < _stops.Length; i++)
                {
                    float d = Mathf.Abs(_stops[i] - _y);
                    if (d < bestD) { bestD = d; best = i; }
                }
                return best;
            }
        }
        /// <summary>Index of the stop nearest a world height, or -1 when there are none.</summary>
        public int StopNear(float worldY)
        {
            if (_stops == null) return -1;
            // Turns a world height into the root-relative source y that the stops are stored in.
            float floor = worldY * U - _rootSrc.y;
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < _stops.Length; i++)
            {
                float d = Mathf.Abs(_stops[i] - floor);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }
        /// <summary>Whether the car is at rest exactly at the given stop index.</summary>
        public bool AtStop(int stopIndex)
        {
            return _stops != null && stopIndex >= 0 && stopIndex < _stops.Length
                   && !_moving && Mathf.Abs(_y - _stops[stopIndex]) < 0.5f;
        }

        /// <summary>
        /// Only read by the two-stop kind, in PollCall.
        /// </summary>
        [Tooltip("Source units. How close the player must be to call it.")]
        public float reachSource = 46f;
        [Tooltip("Source units per second.")]
        public float speed = 360f;
        /// <summary>
        /// Configures the low and high resting heights of the car along its vertical path
        /// and registers its floor with the city collision boxes.
        /// </summary>
        public void Configure(Vector3 rootSource, Vector2 centreLocal, float w, float d,
            float lowLocalY, float highLocalY)
        {
            _rootSrc = rootSource; _centre = centreLocal; _w = w; _d = d;
            _lowY = lowLocalY; _highY = highLocalY;
            _y = lowLocalY;
            EnsureBody();
            Register();
        }
        void EnsureBody()
        {
            if (_body != null) return;
            _body = GetComponent<Rigidbody>();
            if (_body == null) _body = gameObject.AddComponent<Rigidbody>();
            _body.isKinematic = true;
            _body.useGravity = false;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
        }
        void Register()
        {
            // The floor only. Its thickness spans its top to its underside, so the
            // second queried height lands on the underside, not on the top again.
            SwingCityBoxes.AddFloor(_rootSrc.x + _centre.x, _rootSrc.z + _centre.y,
                _w, _d, _rootSrc.y + _y + 1f, _rootSrc.y + _y - 1f);
        }
        void Update()
        {
            InteriorBulb();
            // No calls are polled and no departures are started while travelling. Calls still
            // queue through RequestStop.
            if (_moving) return;
            PollCall();
            // After the wait, pick the next call and close the doors before setting off.
            if (_stops != null && !Departing && _dwellUntil >= 0f && Time.time >= _dwellUntil)
            {
                _dwellUntil = -1f;
                int next = NextQueued();
                // Everything left in the queue is at the current stop, so it is dropped rather
                // than served.
                if (next < 0) { _queue.Clear(); return; }
                _departTo = next;
                Departing = true;
                _departAt = Time.time + DoorCloseTime;
            }
            // Until this point the car stays put with Departing set, which lets the doors shut
            // first.
            if (Departing && Time.time >= _departAt)
            {
                Departing = false;
                _stopIndex = _departTo;
                _goal = _stops[_departTo];
                _goingUp = _goal > _y;
                _moving = true;
            }
        }
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            // Breaking forgets every call and stops the car where it is, with no easing. The rider
            // is still carried at zero velocity.
            if (Broken) { _queue.Clear(); _moving = false; _v = 0f; CarryRider(Vector3.zero, _y); return; }
            if (!_moving) { CarryRider(Vector3.zero, _y); return; }
            float goal = _stops != null ? _goal : (_goingUp ? _highY : _lowY);
            float before = _y;
            // Trapezoid profile: speed up, cruise, slow so it arrives at rest,
            // with the arriving speed capped by the remaining distance.
            float remaining = Mathf.Abs(goal - _y);
            // Braking cap v = sqrt(2·a·d). With 10 units left that gives sqrt(9000), about 95
            // units per second. The floor on d keeps the cap above zero.
            float brakeV = Mathf.Sqrt(2f * Accel * Mathf.Max(remaining, 0.001f));
            _v = Mathf.Min(Mathf.Min(_v + Accel * dt, speed), brakeV);
            // A minimum speed of 6 so the last fraction of a unit is still covered and the arrival
            // check is reached.
            _v = Mathf.Max(_v, 6f);
            _y = Mathf.MoveTowards(_y, goal, _v * dt);
            Vector3 lp = transform.localPosition;
            lp.y = _y / U;
            Vector3 worldPos = transform.parent ? transform.parent.TransformPoint(lp) : lp;
            if (_body != null)
            {
                // Rider velocity is the body's move this step divided by dt, taken before
                // MovePosition. The rider test uses the height before the step.
                CarryRider((worldPos - _body.position) / dt, before);
                _body.MovePosition(worldPos);
            }
            else transform.localPosition = lp;
            // MoveTowards lands exactly on goal, so this snaps and ends the trip.
            if (Mathf.Abs(_y - goal) < 0.01f)
            {
                _y = goal; _moving = false; _v = 0f;
                if (_stops != null)
                {
                    _queue.Remove(_stopIndex);
                    // Pause, then carry on to whatever else is called.
                    _dwellUntil = _queue.Count > 0 ? Time.time + Dwell : -1f;
                }
                Register();
            }
        }
        Rigidbody _riderRb;
        void CarryRider(Vector3 velocity, float floorLocalY)
        {
            if (_player == null)
            {
                SwingPlayerMotor p = FindFirstObjectByType<SwingPlayerMotor>();
                if (p == null) return;
                _player = p.transform;
            }
            if (_riderRb == null) _riderRb = _player.GetComponent<Rigidbody>();
            if (_riderRb == null || _body == null) return;
            // Only while they are on this car's floor.
            if (!Contains(_riderRb.position, floorLocalY)) return;
            // Only the player's own Rigidbody is carried, and only when it is over the car's
            // floor.
            SwingPlatformCarry.Carry(_riderRb, velocity, _body, Vector3.zero);
        }

        /// <summary>Whether the car is at rest at a floor that height, within a tolerance.</summary>
        public bool IsAtRest(float floorLocalY, float tolerance = 0.5f)
        {
            return !_moving && Mathf.Abs(_y - floorLocalY) < tolerance;
        }
        /// <summary>Whether a world point lies over this car's floor.</summary>
        bool Contains(Vector3 world, float floorLocalY)
        {
            // Works in source units. The box is the footprint with no margin, from 3 below the
            // floor to 20 above it. A car whose width is zero or less holds nothing.
            Vector3 p = world * U;
            float cx = _rootSrc.x + _centre.x, cz = _rootSrc.z + _centre.y;
            float floorY = _rootSrc.y + floorLocalY;
            return _w > 0f && Mathf.Abs(p.x - cx) < _w * 0.5f && Mathf.Abs(p.z - cz) < _d * 0.5f
                && p.y > floorY - 3f && p.y < floorY + 20f;
        }
        void PollCall()
        {
            if (_player == null)
            {
                SwingPlayerMotor p = FindFirstObjectByType<SwingPlayerMotor>();
                if (p == null) return;
                _player = p.transform;
            }
            Vector3 src = _player.position * U;
            // A car with a stop list only moves on calls; the two-stop kind is
            // sent the other way by the player interacting near it.
            if (_stops != null) return;
            // Distance is measured from the car's world position, not its floor centre.
            if (Vector3.Distance(src, transform.position * U) > reachSource) return;
            SwingInput input = _player.GetComponent<SwingInput>();
            if (input == null || !input.InteractPressed) return;
            // Each press flips the direction, so a press mid-ride is ignored because Update skips
            // polling while moving.
            _goingUp = !_goingUp;
            _moving = true;
        }
    }
}
