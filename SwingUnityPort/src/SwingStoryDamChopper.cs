/*
 * Flies one scripted helicopter through a set of plans and brings it down when its health runs
 * out. Make, MakeMilitary and the named Make build a new airframe, and Take adopts a parked one.
 * Each frame, Update picks a target point for the current plan, keeps it above the ground, eases
 * the velocity toward it and turns the yaw. Damage arrives through Hurt from webs, arc or fire
 * aim, rams, Shot and the rig's hurt event, and GoDown starts either a rig-led fall (Fallen) or a
 * scripted one (Crash); both end in Leave. The static All list lets choppers that are evading
 * spread apart, and Release puts a taken airframe back on its pad.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Unity runs this Update after scripts with a lower execution order in the same frame.
    /// </summary>
    [DefaultExecutionOrder(240)]
    public sealed class SwingStoryDamChopper : MonoBehaviour
    {
        /// <summary>
        /// Update switches on this value each frame. Parked returns before any movement, Lift hands
        /// over to the plan given to LiftOff after six seconds, Hold keeps the current spot, and
        /// Escape ends in Leave once the chopper is far enough away.
        /// </summary>
        public enum Plan
        {
            Parked,
            Lift,
            Circle,
            Chase,
            Alongside,
            Escape,
            Hold,
            Evade,
            Gunship,
            Sling
        }

        /// <summary>
        /// Holds every enabled chopper, kept by OnEnable, OnDisable and OnDestroy. Evade reads it
        /// to keep bearings apart, and Shot returns early when it is empty. The 6 is only a
        /// starting capacity.
        /// </summary>
        public static readonly List<SwingStoryDamChopper> All = new List<SwingStoryDamChopper>(6);

        /// <summary>
        /// Starts as Circle. Take sets Parked, LiftOff sets Lift, Escape sets Escape, and going
        /// down forces Hold.
        /// </summary>
        public Plan plan = Plan.Circle;
        bool _takeable = true;

        
        /// <summary>
        /// Setting this also sets the rig's spared flag through Spare. While it is false, Hurt,
        /// Hurts and RigHurt ignore all damage, and Station drops any station. Escape clears it.
        /// </summary>
        public bool takeable
        {
            get { return _takeable; }
            set
            {
                _takeable = value;
                Spare();
            }
        }

        /// <summary>
        /// Only changes the wording of log lines.
        /// </summary>
        public bool his;
        public bool police;
        /// <summary>
        /// Spreads the formation: circle angle and height, chase distance and side, evade turn
        /// direction, and the fallback bearings.
        /// </summary>
        public int slot;
        public float health = 6f;
        public float maxHealth = 6f;
        public float topSpeed = 34f;
        public float gunshipRange = 20f;
        public float gunshipHeight = 15f;
        public float slingHeight = 13f;
        public float slingSpeed = 5f;
        /// <summary>
        /// When set, replaces the player position as the point the chopper circles, chases, aims at
        /// and lights up (see Him).
        /// </summary>
        public System.Func<Vector3> focus;
        /// <summary>
        /// A value above zero selects the low, roof-following escape in EscapeLow, and is the
        /// clearance above the floor height.
        /// </summary>
        public float escapeLow;
        /// <summary>
        /// Extra height added to the low escape altitude, and the depth of the visibility box that
        /// is tested below the chopper.
        /// </summary>
        public float escapeLoad;
        /// <summary>
        /// Returns where the door gun should shoot, or null to stow it; DoorGun polls it each
        /// frame.
        /// </summary>
        public System.Func<Vector3?> doorGunAt;
        /// <summary>
        /// Raised once when the chopper starts going down. Exceptions thrown by handlers are logged
        /// and do not stop the crash.
        /// </summary>
        public System.Action<SwingStoryDamChopper> onDown;

        SwingHeliRig _rig;
        SwingHeliAttitude _att;
        AudioSource _loop;
        /// <summary>
        /// The chopper's own velocity, integrated by hand each frame; the rigidbody is kinematic,
        /// so physics never moves it.
        /// </summary>
        Vector3 _vel;
        float _yaw;
        float _lurch;
        /// <summary>
        /// Both start at -9 so the first hurt lurch and the first ram are not held back by their
        /// 0.5 s and 1 s gaps.
        /// </summary>
        float _hurtAt = -9f;
        float _ramAt = -9f;
        bool _crashing;
        bool _gone;
        /// <summary>
        /// True when the rig's damage system brought the chopper down, so Fallen lets the rig's
        /// flight run the crash; false means Crash scripts the fall itself.
        /// </summary>
        bool _byRig;
        float _crashT;
        float _spin;
        float _circleA;
        /// <summary>
        /// Saves the rig's boardable flag from before Fit cleared it, so Release can put it back.
        /// </summary>
        bool _boardWas = true;
        Vector3 _liftFrom;
        float _liftT;
        Vector3 _escapeDir;
        SwingPlayerMotor _motor;
        Rigidbody _prb;
        float _evRange = 30f, _evHeight = 20f;
        /// <summary>
        /// DoorGunRange is how far the bullets reach, and DoorGunEngage is the largest distance at
        /// which bursts are started.
        /// </summary>
        const float DoorGunRange = 1400f;
        const float DoorGunEngage = 70f;
        Transform _dgMan, _dgPivot;
        SwingGunProp _dgGun;
        /// <summary>
        /// _dgCool starts at 1.2 s, so the first burst waits that long after a target comes into
        /// range.
        /// </summary>
        float _dgFire, _dgLeft, _dgCool = 1.2f;
        /// <summary>
        /// Positions passed to the bullet system are multiplied by U, and the gun grip offsets
        /// given to the crew are divided by it.
        /// </summary>
        const float U = 6.76f;
        const float EvadeSpeed = 45f;
        const float EvadeBreakFor = 1.5f;
        const float EvadeSightFor = 0.4f;
        const float EvadeSightDeg = 8f;
        const float EvadeFireDeg = 12f;
        /// <summary>
        /// True for airframes built by this class. Leave destroys those, while a taken airframe is
        /// only deactivated, and Fallen removes owned wrecks only.
        /// </summary>
        bool _ownsAir;
        /// <summary>
        /// Filled once, on the first OnMe call, with the colliders under this chopper.
        /// </summary>
        readonly List<Collider> _cols = new List<Collider>(8);
        float _evBearing;
        float _evT;
        /// <summary>
        /// Static, so the "breaks" log line is limited to one every five seconds across all
        /// choppers, not per chopper.
        /// </summary>
        static float _evSaidBreakAt = -99f;
        float _evSightT;
        float _evBreakT;
        Vector3 _evBreakDir;
        bool _evHas, _evSaid;
        SwingLockOn _stLock;
        bool _stOn;
        float _stWithin;
        float _stBearing, _stT;
        /// <summary>
        /// Starts below any Time.time, so the first Sling frame samples the roofs at once; _escLook
        /// works the same way for EscapeLow.
        /// </summary>
        float _slingLook = -1f;
        float _slingOver;
        /// <summary>
        /// Created once and shared by every military chopper.
        /// </summary>
        static Material _olive, _oliveStripe;
        float _escLook = -1f;
        float _escOver;
        float _escSeenAt;
        SwingWebSystem _webs;
        SwingElectricArc _volt;
        SwingFirePower _fire;
        Camera _aim;
        /// <summary>
        /// Station radius with the FIRE ability selected versus any other. StationFire is also the
        /// base of the evade range.
        /// </summary>
        const float StationFire = 24f,
                    StationElse = 45f;
        /// <summary>
        /// Health lost per unit of bullet force, in Shot and RigHurt.
        /// </summary>
        const float RoundCosts = 0.32f;
        /// <summary>
        /// Seconds an owned wreck stays on the ground before Fallen calls Leave.
        /// </summary>
        const float WreckLies = 45f;
        bool _blown;
        bool _fell;
        Vector3 _tugV;
        /// <summary>
        /// The pad pose saved by Take and restored by Release.
        /// </summary>
        Quaternion _padRot = Quaternion.identity;
        bool _taken;
        Vector3 _padAt;
        /// <summary>
        /// The plan Lift switches to when it finishes.
        /// </summary>
        Plan _after = Plan.Circle;
        /// <summary>
        /// Low escape tuning: clearance over roofs, top speed, acceleration, roof look-ahead, the
        /// distance beyond which an unseen chopper leaves, and the distance beyond which it leaves
        /// in any case.
        /// </summary>
        public static float EscapeClear = 14f,
                            EscapeSlung = 30f,
                            EscapeAccel = 2.5f,
                            EscapeLook = 170f,
                            EscapeGone = 520f,
                            EscapeFar = 1100f;

        /// <summary>
        /// A static buffer shared by all choppers for downward rays, so only the first 16 hits of
        /// any cast are looked at.
        /// </summary>
        static readonly RaycastHit[] _rayHits = new RaycastHit[16];

        /// <summary>
        /// Before Fit has set _rig this does nothing; Fit calls it again once the rig is known.
        /// </summary>
        void Spare()
        {
            if (_rig != null && _rig.Damage != null) _rig.Damage.spared = !_takeable;
        }

        
        /// <summary>
        /// A point 1.1 below and 0.2 ahead of the chopper origin, in its local space.
        /// </summary>
        public Vector3 SlingPoint { get { return transform.TransformPoint(0, -1.1f, 0.2f); } }

        
        public Vector3 Velocity { get { return _vel; } }

        
        public bool Down { get { return _crashing || _gone; } }

        
        public bool Gone { get { return _gone; } }

        
        public bool Burning { get { return _rig != null && _rig.Damage != null && _rig.Damage.OnFire; } }

        
        /// <summary>
        /// Counts as wrecked only when gone, or when the crash is rig-led and the rig's flight
        /// reports a wreck. A scripted Crash that has not yet called Leave is not wrecked.
        /// </summary>
        public bool Wrecked
        {
            get { return _gone || (_byRig && _rig != null && _rig.Flight != null && _rig.Flight.Wrecked); }
        }


        
        public Vector3 Position { get { return transform.position; } }

        
        public SwingHeliRig Rig { get { return _rig; } }

        
        /// <summary>
        /// Builds a holder named with the "~nomerge" suffix at the given yaw, puts an airframe
        /// under it, adds this component and a kinematic body, then fits the rig. The rotor is set
        /// to full and the rig snapped, so the chopper starts already flying. police is set before
        /// Fit because Fit reads it to turn on the light bar.
        /// </summary>
        public static SwingStoryDamChopper Make(Transform parent, Vector3 at, float yaw, bool police)
        {
            var hold = new GameObject((police ? "Police chopper" : "Militia chopper") + " (dam)~nomerge").transform;
            hold.SetParent(parent, false);
            hold.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
            SwingHeliRig rig = SwingHeli.Airframe(hold, police ? SwingHeli.Livery.Police : SwingHeli.Livery.Heli);
            SwingStoryDamChopper c = hold.gameObject.AddComponent<SwingStoryDamChopper>();
            c.police = police;
            c._ownsAir = true;
            Body(hold);
            c.Fit(rig);
            if (rig != null)
            {
                rig.Rotor = 1f;
                rig.Snap();
            }
            return c;
        }

        
        public static SwingStoryDamChopper MakeMilitary(Transform parent, Vector3 at, float yaw)
        {
            // The olive materials are made on the first call only and reused after that. police
            // stays false, so no light bar.
            if (_olive == null)
            {
                _olive = SwingLairKit.Std("Military helicopter paint", new Color(0.24f, 0.27f, 0.19f), 0.35f, 0f);
                _oliveStripe = SwingLairKit.Std("Military helicopter stripe", new Color(0.11f, 0.12f, 0.09f), 0.3f, 0f);
            }
            var hold = new GameObject("Military chopper~nomerge").transform;
            hold.SetParent(parent, false);
            hold.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
            SwingHeliRig rig = SwingHeli.Airframe(hold, SwingHeli.Livery.Custom, _olive, _oliveStripe);
            SwingStoryDamChopper c = hold.gameObject.AddComponent<SwingStoryDamChopper>();
            c._ownsAir = true;
            Body(hold);
            c.Fit(rig);
            if (rig != null)
            {
                rig.Rotor = 1f;
                rig.Snap();
            }
            return c;
        }

        
        /// <summary>
        /// Same steps as the police/militia Make, but with the caller's materials and the holder
        /// named by the caller.
        /// </summary>
        public static SwingStoryDamChopper Make(Transform parent, Vector3 at, float yaw, Material body, Material stripe, string name)
        {
            var hold = new GameObject(name + "~nomerge").transform;
            hold.SetParent(parent, false);
            hold.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
            SwingHeliRig rig = SwingHeli.Airframe(hold, SwingHeli.Livery.Custom, body, stripe);
            SwingStoryDamChopper c = hold.gameObject.AddComponent<SwingStoryDamChopper>();
            c._ownsAir = true;
            Body(hold);
            c.Fit(rig);
            if (rig != null)
            {
                rig.Rotor = 1f;
                rig.Snap();
            }
            return c;
        }

        
        /// <summary>
        /// False for a missing or inactive object, or when the rig's flight is busy or its damage
        /// reports a wreck or down. An object with no rig at all counts as takeable.
        /// </summary>
        public static bool CanTake(Transform parked)
        {
            if (parked == null || !parked.gameObject.activeInHierarchy) return false;
            SwingHeliRig rig = parked.GetComponentInChildren<SwingHeliRig>(true);
            if (rig == null) return true;
            if (rig.Flight != null && rig.Flight.Busy) return false;
            return rig.Damage == null || (!rig.Damage.IsWreck && !rig.Damage.Down);
        }

        
        /// <summary>
        /// Adds the component only if none is present, saving the local pad pose and marking it
        /// taken so Release restores it instead of destroying it. Even a chopper first built by
        /// Make becomes non-owning here, so Leave will only deactivate it. In every case the
        /// chopper is set to Parked.
        /// </summary>
        public static SwingStoryDamChopper Take(Transform parked)
        {
            if (parked == null) return null;
            SwingStoryDamChopper c = parked.GetComponent<SwingStoryDamChopper>();
            if (c == null)
            {
                c = parked.gameObject.AddComponent<SwingStoryDamChopper>();
                c._padAt = parked.localPosition;
                c._padRot = parked.localRotation;
                c._taken = true;
                c.Fit(parked.GetComponentInChildren<SwingHeliRig>(true));
            }
            c._ownsAir = false;
            c.plan = Plan.Parked;
            return c;
        }

        
        /// <summary>
        /// An airframe this class built is destroyed outright. A taken one is returned to its pad:
        /// sound and event handlers go, the flight respawns with its old boardable flag, the pose
        /// is reset, and rotor, lights and lamps are parked. The object is reactivated in case
        /// Leave disabled it, and only this component is removed.
        /// </summary>
        public void Release()
        {
            if (!_taken)
            {
                Destroy(gameObject);  
                return;
            }
            if (_loop != null) Destroy(_loop.gameObject);
            Unhear();
            if (_rig != null)
            {
                if (_rig.Damage != null) _rig.Damage.spared = false;
                if (_rig.Flight != null)
                {
                    _rig.Flight.Respawn();
                    _rig.Flight.boardable = _boardWas;
                }
            }
            transform.localPosition = _padAt;
            transform.localRotation = _padRot;
            if (_rig != null)
            {
                _rig.Rotor = 0f;
                _rig.Searchlight = false;
                _rig.Park();
                _rig.Lights = false;
                _rig.LightBar = false;
                _rig.SetDoors(0f, 0f);
                if (_rig.SearchLamp != null) _rig.SearchLamp.gameObject.SetActive(false);
                if (_rig.NoseLamp != null) _rig.NoseLamp.gameObject.SetActive(false);
            }
            gameObject.SetActive(true);
            Destroy(this);
        }

        /// <summary>
        /// A kinematic body with no gravity, so setting the transform each frame is not fought by
        /// physics.
        /// </summary>
        static void Body(Transform hold)
        {
            Rigidbody b;
            if (!hold.TryGetComponent(out b)) b = hold.gameObject.AddComponent<Rigidbody>();
            b.isKinematic = true;
            b.useGravity = false;
        }

        /// <summary>
        /// Links to the rig and takes the yaw from the current facing, so the first turn starts
        /// from there. It turns on lamps and lights, blocks boarding (saving the old flag), stops
        /// respawning for built airframes, hooks the damage events and applies Spare. The rotor
        /// sound loop is attached even when rig is null.
        /// </summary>
        void Fit(SwingHeliRig rig)
        {
            _rig = rig;
            _yaw = transform.eulerAngles.y;
            if (rig != null)
            {
                if (rig.SearchLamp != null) rig.SearchLamp.gameObject.SetActive(true);
                if (rig.NoseLamp != null) rig.NoseLamp.gameObject.SetActive(true);
                rig.Lights = true;
                rig.LightBar = police;
                rig.SearchRange = 170f;
                if (rig.Flight != null)
                {
                    _boardWas = rig.Flight.boardable;
                    rig.Flight.boardable = false;
                    if (!_taken) rig.Flight.respawns = false;
                }
                if (rig.Damage != null)
                {
                    rig.Damage.onHurt += RigHurt;
                    rig.Damage.onDown += RigDown;
                }
                Spare();
            }
            _loop = SwingSfx.AttachLoop("heli_rotor", transform, 22f);
        }

        /// <summary>
        /// Unhooks the handlers Fit added; it is safe to call more than once.
        /// </summary>
        void Unhear()
        {
            if (_rig == null || _rig.Damage == null) return;
            _rig.Damage.onHurt -= RigHurt;
            _rig.Damage.onDown -= RigDown;
        }

        void OnEnable()
        {
            // The check stops a second entry when the component is enabled again.
            if (!All.Contains(this)) All.Add(this);
        }
        void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Covers destruction without a prior disable, and removes the rotor loop object, which may
        /// live outside this component.
        /// </summary>
        void OnDestroy()
        {
            All.Remove(this);
            Unhear();
            if (_loop != null) Destroy(_loop.gameObject);
        }

        
        /// <summary>
        /// Records the start point and resets attitude smoothing. Update then spins the rotor up
        /// over 2.2 s, stays on the ground until 1.6 s, climbs 26 m over the next 4.4 s and
        /// switches to then after 6 s.
        /// </summary>
        public void LiftOff(Plan then)
        {
            _liftFrom = transform.position;
            _liftT = 0;
            plan = Plan.Lift;
            _after = then;
            _att.Reset();
        }

       
        /// <summary>
        /// Flattens the direction. If it is almost zero, the current facing is used, and if that is
        /// vertical too, world forward. takeable goes false, so the fleeing chopper takes no more
        /// damage.
        /// </summary>
        public void Escape(Vector3 away)
        {
            away.y = 0;
            if (away.sqrMagnitude < 0.01f)
            {
                away = transform.forward;
                away.y = 0;
            }
            _escapeDir = away.sqrMagnitude > 0.0001f ? away.normalized : Vector3.forward;
            plan = Plan.Escape;
            takeable = false;
        }

        /// <summary>
        /// Looks up the player motor and its rigidbody once. After they are found, they are never
        /// searched for again.
        /// </summary>
        bool Find()
        {
            if (_motor == null)
            {
                _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_motor != null) _prb = _motor.GetComponent<Rigidbody>();
            }
            return _motor != null;
        }

        /// <summary>
        /// Falls back to a point 30 m ahead of the chopper when there is neither a focus nor a
        /// player, so aiming and the searchlight still have a target.
        /// </summary>
        Vector3 Him
        {
            get
            {
                return focus != null ? focus()
                    : (_motor != null ? _motor.transform.position + Vector3.up * 1.2f
                    : transform.position + transform.forward * 30f);
            }
       
        }

        /// <summary>
        /// Per-frame driver: return if gone or paused, run the crash if falling, otherwise build a
        /// target for the plan and move toward it, then lights, sound, damage and door gun.
        /// </summary>
        void Update()
        {
            if (_gone) return;
            float dt = Time.deltaTime;
            if (dt <= 0) return;
            Find();

            if (_crashing)
            {
                if (_byRig) Fallen(dt);
                else Crash(dt);
                return;
            }

            Vector3 want = transform.position;
            float speed = topSpeed;
            bool aim = true;
            float accel = 14f;
            Vector3 him = Him;

            // Clearing evade state whenever the plan is not Evade makes the next Evade pick a
            // fresh bearing from wherever the chopper is then.
            if (plan != Plan.Evade)
            {
                _evHas = false;
                _evBreakT = 0;
                _evSightT = 0;
            }
            // A station only exists inside Circle, so any other plan ends it with a log line.
            if (_stOn && plan != Plan.Circle) StationOver("the story has her");

            switch (plan)
            {
                // Spins the rotor down at 0.3 per second and silences the loop. The early return
                // skips movement, lights, damage and the door gun.
                case Plan.Parked:
                    if (_rig != null)
                    {
                        _rig.Rotor = Mathf.MoveTowards(_rig.Rotor, 0f, dt * 0.3f);
                        _rig.Searchlight = false;
                    }
                    if (_loop != null) _loop.volume = 0f;
                    return;
                // Example: at 1 s the rotor is 1/2.2 ≈ 0.45 and the target is still on the pad; at
                // 3.8 s the climb factor is (3.8-1.6)/4.4 = 0.5, so the target is 13 m up.
                case Plan.Lift:
                    _liftT += dt;
                    if (_rig != null) _rig.Rotor = Mathf.Clamp01(_liftT / 2.2f);
                    want = _liftFrom + Vector3.up * Mathf.Lerp(0f, 26f, Mathf.Clamp01((_liftT - 1.6f) / 4.4f));
                    speed = 8f;
                    if (_liftT > 6f) plan = _after;
                    break;

                // Slots 0–2 sit 120° apart, and each further group of three is turned by another
                // 1.05 rad; slot 4 gives 4·2.094 + 1.05 ≈ 9.43 rad. The radius wobbles between 28
                // and 40 m, and the height is 22, 27 or 32 m by slot%3. Station may then replace
                // the target.
                case Plan.Circle:
                {
                    _circleA += dt * 0.22f;
                    float a = slot * (Mathf.PI * 2f / 3) + (slot / 3) * 1.05f;
                    float r = 34f + 6f * Mathf.Sin(_circleA * 0.7f + slot * 1.9f);
                    want = him + new Vector3(Mathf.Cos(_circleA + a) * r, 22f + (slot % 3) * 5f, Mathf.Sin(_circleA + a) * r);
                    Station(dt, ref want);
                    break;
                }

                // The chopper stays behind the player's horizontal motion once that is faster than
                // 2 m/s (squared above 4); slower than that, it keeps its current side. Each pair
                // of slots sits 12 m further back and 5 m higher, with even slots 9 m to one side
                // and odd slots to the other. Slot 3 gives 34 m back, 23 m up, 9 m to the odd
                // side.
                case Plan.Chase:
                {
                    Vector3 behind = _prb != null ? _prb.linearVelocity : Vector3.zero;
                    behind.y = 0;
                    Vector3 tail = behind.sqrMagnitude > 4f ? -behind.normalized : (transform.position - him).normalized;
                    tail.y = 0;
                    want = him + tail * (22f + (slot / 2) * 12f) + Vector3.up * (18f + (slot / 2) * 5f)
                        + Vector3.Cross(Vector3.up, tail) * ((slot % 2 == 0 ? 1 : -1) * 9f);
                    break;
                }

                // Holds 11 m out and only 0.6 m above the focus at 16 m/s. The yaw runs along the
                // tangent at 50°/s instead of aiming, and the ground clearance below is 3.2 m
                // here, not 14 m.
                case Plan.Alongside:
                {
                    Vector3 out_ = transform.position - him; out_.y = 0; out_ = out_.sqrMagnitude > 1f ? out_.normalized : Vector3.right;
                    want = him + out_ * 11f + Vector3.up * 0.6f;
                    speed = 16f;
                    aim = false;
                    Vector3 tang = Vector3.Cross(-out_, Vector3.up);
                    _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(tang.x, tang.z) * Mathf.Rad2Deg, 50f * dt);
                    break;
                }

                // The target is the current spot, so the velocity eases to zero at the set
                // acceleration.
                case Plan.Hold:
                    want = transform.position;
                    aim = false;
                    break;

                // Like Alongside, but with adjustable range and height and the normal speed. The
                // yaw follows the tangent, so a side of the chopper faces the focus.
                case Plan.Gunship:
                {
                    Vector3 out_ = transform.position - him;
                    out_.y = 0;
                    out_ = out_.sqrMagnitude > 1f ? out_.normalized : Vector3.right;
                    want = him + out_ * gunshipRange + Vector3.up * gunshipHeight;
                    aim = false;
                    Vector3 tang = Vector3.Cross(-out_, Vector3.up);
                    _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(tang.x, tang.z) * Mathf.Rad2Deg, 50f * dt);
                    break;
                }

                // Hovers slingHeight above the focus. More than 12 m out, it turns toward the
                // focus at 60°/s and samples roofs (every 0.5 s, up to 320 m ahead, plus 18 m);
                // more than 55 m out, it flies at least that high. Within 12 m, speed is capped at
                // 12 m/s, and below 4 m at slingSpeed.
                case Plan.Sling:
                {
                    want = him + Vector3.up * slingHeight;
                    aim = false;
                    Vector3 to = want - transform.position;
                    to.y = 0;
                    float d = to.magnitude;
                    if (d > 12f)
                    {
                        Vector3 bearing = to / d;
                        _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(bearing.x, bearing.z) * Mathf.Rad2Deg, 60f * dt);
                        if (Time.time >= _slingLook)
                        {
                            _slingLook = Time.time + 0.5f;
                            _slingOver = RoofsAlong(transform.position, bearing, Mathf.Min(d, 320f)) + 18f;
                        }
                        if (d > 55f) want.y = Mathf.Max(want.y, _slingOver);
                    }
                    else speed = Mathf.Min(speed, d < 4f ? slingSpeed : 12f);
                    accel = 11f;
                    break;
                }

                case Plan.Evade:
                {
                    want = Evade(him, dt, ref speed, ref accel);
                    break;
                }

                // Every 0.25 s it checks the distance: beyond EscapeFar the chopper leaves, and
                // beyond EscapeGone it leaves once the 18 m box from 4 m above the chopper to
                // escapeLoad+4 m below it is reported unseen.
                case Plan.Escape:
                    if (escapeLow > 0f)
                    {
                        want = EscapeLow(ref speed);
                        accel = EscapeAccel;
                        aim = false;
                        _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(_escapeDir.x, _escapeDir.z) * Mathf.Rad2Deg, 45f * dt);
                        if (Find() && Time.time >= _escSeenAt)
                        {
                            _escSeenAt = Time.time + 0.25f;
                            float d = (transform.position - _motor.transform.position).magnitude;
                            if (d > EscapeFar || (d > EscapeGone
                                && !SwingJobUnseen.Seen(new Bounds(transform.position + Vector3.down * (escapeLoad * 0.5f),
                                                                   new Vector3(18, escapeLoad + 8, 18)), null)))
                            {
                                Leave();
                                return;
                            }
                        }
                    }
                    else
                    {
                        // The high escape aims 200 m ahead and 40 m up at 48 m/s or more, and
                        // leaves beyond 520 m.
                        want = transform.position + _escapeDir * 200f + Vector3.up * 40f;
                        speed = Mathf.Max(48f, topSpeed);
                        aim = false;
                        _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(_escapeDir.x, _escapeDir.z) * Mathf.Rad2Deg, 60f * dt);
                        if (Find() && (transform.position - _motor.transform.position).magnitude > 520f)
                        {
                            Leave();
                            return;
                        }
                    }
                    break;
            }

            // Outside Lift, which sets its own ramp, the rotor spins up at 0.5 per second.
            if (_rig != null && plan != Plan.Lift) _rig.Rotor = Mathf.MoveTowards(_rig.Rotor, 1f, dt * 0.5f);
            // Keeps the target 14 m above whatever is under it (3.2 m when Alongside). Lift skips
            // this so its climb from the pad is kept.
            float surface = Ground(want)
                + (plan == Plan.Alongside ? 3.2f : 14f);
            if (plan != Plan.Lift && want.y < surface) want.y = surface;

            // The wanted velocity is 0.9 times the offset, capped at speed, so the chopper slows
            // near the target: 10 m away gives 9 m/s, and 50 m away gives 45, capped to 34. The
            // velocity then moves toward it by at most accel·dt.
            Vector3 to2 = Vector3.ClampMagnitude((want - transform.position) * 0.9f, speed);
            _vel = Vector3.MoveTowards(_vel, to2, accel * dt);
            transform.position += _vel * dt;
            // Velocity added by Tug moves the chopper separately and decays by e^(-0.9·dt), about
            // halving every 0.77 s.
            if (_tugV.sqrMagnitude > 0.0001f)
            {
                transform.position += _tugV * dt;
                _tugV *= Mathf.Exp(-dt * 0.9f);
            }

            // Turns toward the focus at 70°/s, except within 1 m horizontally, where the bearing
            // is unstable.
            if (aim)
            {
                Vector3 look = him - transform.position;
                look.y = 0;
                if (look.sqrMagnitude > 1f)
                    _yaw = Mathf.MoveTowardsAngle(_yaw, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 70f * dt);
            }

            // Hit lurch fades at 30° per second and is laid on top of the attitude as pitch, with
            // 0.6 of it as roll.
            _lurch = Mathf.MoveTowards(_lurch, 0f, dt * 30f);
            transform.rotation = _att.Step(transform.position, _yaw, dt) * Quaternion.Euler(_lurch, 0f, _lurch * 0.6f);

            // The searchlight tracks the focus only in Circle, Chase, Gunship, Sling and Evade;
            // Parked has already returned.
            Light(plan != Plan.Escape && plan != Plan.Alongside && plan != Plan.Hold
                && plan != Plan.Lift);

            if (_loop != null)
                _loop.volume = SwingSfx.LevelOf("heli_rotor") * Mathf.Clamp01(_rig != null ? _rig.Rotor : 1f);
            Hurts(dt);
            DoorGun(dt);
        }

       
        /// <summary>
        /// True while a door gunner exists, unless the crew reports a gunner who has died. With no
        /// crew data, the gunner counts as alive.
        /// </summary>
        public bool DoorGunAlive
        {
            get
            {
                return _dgMan != null
                    && (_rig == null || _rig.Crew == null || !_rig.Crew.HasGunner || _rig.Crew.GunnerAlive);
            }
        }

        
        /// <summary>
        /// Runs once, and only with a rig. It places a gunner at the door seat turned 90°, with an
        /// arm pivot holding a rifle, seats it in the crew with grips scaled by 1/U, and opens the
        /// doors.
        /// </summary>
        public void ArmDoor(int cloth, int vest)
        {
            if (_dgMan != null || _rig == null) return;
            Transform frame = _rig.transform;
            var seat = SwingHeliShape.DoorSeat;
            _dgMan = new GameObject("DoorGunner (starboard)").transform;
            _dgMan.SetParent(frame, false);
            _dgMan.localPosition = new Vector3(seat.x - 0.06f, seat.y + 0.12f, seat.z);
            _dgMan.localRotation = Quaternion.Euler(0, 90, 0);

            _dgPivot = new GameObject("GunArm").transform;
            _dgPivot.SetParent(_dgMan, false);
            _dgPivot.localPosition = new Vector3(0, 0.5f, 0.14f);

            _dgGun = SwingGunProp.Rifle(_dgPivot);
            if (_dgGun != null && _dgGun.root != null)
            {
                _dgGun.root.localPosition = Vector3.zero;
                _dgGun.root.localRotation = Quaternion.identity;
                if (_rig.Crew != null)
                    _rig.Crew.SeatGunner(_dgMan, _dgGun.root, _dgGun.RearGripLocal / U, _dgGun.ForeGripLocal / U,
                        new Renderer[0], cloth, vest, SwingHeliBuild.CrewHelmet);
            }

            _rig.SetDoors(1f, 0f);
        }

        
        /// <summary>
        /// With no target, or with the target not on the chopper's +x side (local x below 0.2), the
        /// arm relaxes toward 40° pitch and any burst is dropped. Otherwise it slews toward the
        /// target at 6 per second and, within DoorGunEngage and while no surrender is running,
        /// fires bursts.
        /// </summary>
        void DoorGun(float dt)
        {
            if (_dgMan == null || _dgPivot == null) return;
            Vector3? owe = (doorGunAt != null && !_crashing && !_gone && DoorGunAlive) ? doorGunAt() : (Vector3?)null;
            if (owe == null)
            {
                _dgLeft = 0f;
                _dgPivot.localRotation = Quaternion.Slerp(_dgPivot.localRotation, Quaternion.Euler(40, 0, 0), dt * 2f);
                return;
            }

            Vector3 from = _dgPivot.position;
            Vector3 to = owe.Value - from;
            float dist = to.magnitude;
            Vector3 coords = dist > 0.5f ? to / dist : Vector3.down;
            if (transform.InverseTransformDirection(coords).x < 0.2f)
            {
                _dgPivot.localRotation = Quaternion.Slerp(_dgPivot.localRotation, Quaternion.Euler(40, 0, 0), dt * 2f);
                _dgLeft = 0f;
                return;
            }
            _dgPivot.rotation = Quaternion.Slerp(_dgPivot.rotation, Quaternion.LookRotation(coords, Vector3.up), dt * 6f);

            if (dist > DoorGunEngage || SwingSurrender.Busy) { _dgLeft = 0f; return; }
            // The cooldown counts down during the burst as well, so the next burst waits 1.6–3.4 s
            // from the start of the previous one, in frames spent in range.
            _dgCool -= dt;
            if (_dgLeft <= 0)
            {
                if (_dgCool > 0f) return;
                // Burst length is 3 plus the floor of Random.value·3, with rounds 0.11 s apart.
                _dgLeft = 3 + Mathf.Floor(Random.value * 3f);
                _dgCool = 1.6f + Random.value * 1.8f;
                _dgFire = 0f;
            }
            _dgFire -= dt;
            if (_dgFire > 0f) return;
            _dgFire = 0.11f;
            _dgLeft--;

            SwingBullets bulls = SwingBullets.Instance;
            if (bulls == null) return;
            // Without a gun model, the pivot position scaled by U stands in for the muzzle. The
            // shot is moved 8.788 along the aim first, and a blocked line cancels the rest of the
            // burst.
            Vector3 muzzle = _dgGun != null && _dgGun.root != null ? _dgGun.MuzzleWorld : from * U;
            muzzle += coords * 8.788f;
            if (!SwingBullets.ClearLine(muzzle, owe.Value * U)) { _dgLeft = 0f; return; }
            if (_rig != null && _rig.Damage != null) _rig.Damage.OwnFire(0.3f);
            bulls.FireFrom(muzzle, owe.Value * U - muzzle, DoorGunRange, 0.045f);
            if (_dgGun != null) _dgGun.flashT = 0.06f;
        }

        /// <summary>
        /// Orbits the focus on a bearing that jumps every 1.2–2.5 s, at EvadeSpeed. When the player
        /// threatens it, the chopper breaks sideways for EvadeBreakFor seconds at a high
        /// acceleration, then picks a new bearing from wherever it ended up.
        /// </summary>
        Vector3 Evade(Vector3 him, float dt, ref float speed, ref float accel)
        {
            speed = EvadeSpeed;
            if (!_evSaid)
            {
                _evSaid = true;
                Debug.Log("[SWING] army · helicopter · evading ("
                    + (police ? "police" : "militia") + ", slot " + slot + ")");
            }
            Vector3 off = transform.position - him;
            off.y = 0;
            if (!_evHas)
            {
                _evHas = true;
                _evBearing = off.sqrMagnitude > 1f ? Mathf.Atan2(off.x, off.z) : slot * 2.1f;
                _evT = 0f;
                _evBreakT = 0f;
                _evSightT = 0f;
            }

            string felt = null;
            // Threat checks are skipped during a break and without a player. The angle is measured
            // from the camera forward to the chopper, or from the arc/fire aim ray if that is
            // closer.
            if (_evBreakT <= 0f && _motor != null)
            {
                if (_aim == null) _aim = Camera.main;
                if (_aim != null)
                {
                    Vector3 eye = _aim.transform.position;
                    Vector3 to = transform.position - eye;
                    Vector3 shows = _aim.transform.forward;
                    float off1 = Vector3.Angle(shows, to);
                    if (_volt == null) _volt = _motor.GetComponent<SwingElectricArc>();
                    if (_fire == null) _fire = _motor.GetComponent<SwingFirePower>();
                    if (_webs == null) _webs = _motor.GetComponent<SwingWebSystem>();
                    bool arc = _volt != null && _volt.Holding && SwingAbilityWheel.ElectricEnabled;
                    bool blaze = _fire != null && _fire.Holding && SwingAbilityWheel.FireEnabled;
                    if (arc || blaze)
                    {
                        float vp = arc ? _volt.aimViewportY : _fire.aimViewportY;
                        Vector3 cast = _aim.ViewportPointToRay(new Vector3(0.5f, vp, 0)).direction;
                        float castOff = Vector3.Angle(cast, to);
                        if (castOff < off1) { off1 = castOff; shows = cast; }
                        if (off1 < EvadeFireDeg) felt = "under fire";
                    }
                    if (felt == null && _webs != null)
                        if ((_webs.leftHand != null && _webs.leftHand.attached && _webs.leftHand.anchorBody == transform)
                         || (_webs.rightHand != null && _webs.rightHand.attached && _webs.rightHand.anchorBody == transform))
                            felt = "under fire";
                    // Time in sights builds while the chopper is within 8° and drains twice as
                    // fast outside. For example, 0.3 s inside then 0.1 s outside leaves 0.1 s, and
                    // 0.4 s in total triggers "in his sights".
                    _evSightT = off1 < EvadeSightDeg ? _evSightT + dt : Mathf.Max(0f, _evSightT - dt * 2f);
                    if (felt == null && _evSightT >= EvadeSightFor) felt = "in his sights";

                    if (felt != null)
                    {
                        // The break goes sideways to the look direction, flipped to the side the
                        // chopper is already on, so it moves out of the line of sight, with a
                        // slight upward tilt.
                        Vector3 side = Vector3.Cross(Vector3.up, shows);
                        side.y = 0;
                        if (side.sqrMagnitude < 0.0001f) side = transform.right;
                        side.Normalize();
                        if (Vector3.Dot(side, to) < 0) side = -side;
                        _evBreakDir = (side + Vector3.up * 0.18f).normalized;
                        _evBreakT = EvadeBreakFor;
                        _evSightT = 0f;
                        // The second test restores logging if unscaledTime is ever below the
                        // stored time, for example after a reset.
                        if (Time.unscaledTime - _evSaidBreakAt > 5f || Time.unscaledTime < _evSaidBreakAt)
                        {
                            _evSaidBreakAt = Time.unscaledTime;
                            Debug.Log("[SWING] army · helicopter · breaks (" + felt + ")");
                        }
                    }
                }
            }
            if (_evBreakT > 0f)
            {
                _evBreakT -= dt;
                accel = 60f;
                if (_evBreakT <= 0f)
                {
                    _evT = 0f;
                    if (off.sqrMagnitude > 1f) _evBearing = Mathf.Atan2(off.x, off.z);
                }
                // The break target is 120 m along the break direction, held 16–40 m above the
                // focus.
                Vector3 over1 = transform.position + _evBreakDir * 120f;
                over1.y = Mathf.Clamp(over1.y, him.y + 16f, him.y + 40f);
                return over1;
            }

            _evT -= dt;
            // Each repick turns 0.6–1.9 rad, toward one side for even slots and the other for odd,
            // reversed one time in four. Range becomes 24–34 m and height 16–26 m.
            if (_evT <= 0)
            {
                _evT = 1.2f + Random.value * 1.3f;
                float dir = (slot % 2 == 0 ? 1f : -1f) * (Random.value < 0.25f ? -1f : 1f);
                _evBearing += dir * (0.6f + Random.value * 1.3f);

                _evRange = StationFire + Random.value * 10f;
                _evHeight = 16f + Random.value * 10f;

                // For each other evading chopper within 35° of the new bearing, the bearing is
                // pushed a further 2.1 rad the same way. Two choppers at 0 and 0.3 rad (17°) would
                // move the second to 2.4 rad.
                for (int i = 0; i < All.Count; i++)
                {
                    SwingStoryDamChopper h = All[i];
                    if (h == null || h == this || h.Down || h.plan != Plan.Evade || !h._evHas) continue;
                    if (!(Mathf.Abs(Mathf.DeltaAngle(
                            h._evBearing * Mathf.Rad2Deg,
                            _evBearing    * Mathf.Rad2Deg)) < 35f))
                        continue;
                    _evBearing += dir * 2.1f;
                }
            }

            // Sin for x and cos for z matches Atan2(x, z), so the bearing is measured from +z like
            // the one taken from the offset.
            return him + new Vector3(Mathf.Sin(_evBearing) * _evRange,
                                     _evHeight,
                                     Mathf.Cos(_evBearing) * _evRange);
        }

        string Whose { get { return his ? "the blue man's" : police ? "a police" : "a militia"; } }

        /// <summary>
        /// Replaces the circle target only while the chopper is takeable, the player's lock-on
        /// HoverHeli is this rig's damage and the player is floating; otherwise it ends any station
        /// with the reason. The radius is 24 m with FIRE and 45 m otherwise. With 24 m, the chopper
        /// sways ±0.3 rad around its first bearing at 16.6–19.9 m out and 5.0–8.4 m up. The ground
        /// clamp in Update still applies.
        /// </summary>
        void Station(float dt, ref Vector3 want)
        {
            bool lockable = takeable && _motor != null && _rig != null && _rig.Damage != null;
            if (lockable && _stLock == null) _stLock = _motor.GetComponent<SwingLockOn>();
            bool fixedOn = lockable && _stLock != null && _stLock.HoverHeli == _rig.Damage;

            if (!fixedOn || !_motor.Floating)
            {
                if (_stOn)
                    StationOver(!takeable ? "she is not his to take now" : fixedOn
                        ? "he is out of the hover: her circle again"
                        : (_stLock != null && _stLock.HoverLocked
                            ? "the lock moved to another: her circle again"
                            : "the lock let go: her circle again"));
                return;
            }

            bool fire = SwingAbilityWheel.SelectedName == "FIRE";
            float within = fire ? StationFire : StationElse;
            // This uses the player position directly, not focus.
            Vector3 him = _motor.transform.position + Vector3.up * 1.2f;
            if (!_stOn)
            {
                _stOn = true;
                _stT = 0f;
                _stWithin = 0f;
                Vector3 off = transform.position - him;
                off.y = 0;
                _stBearing = off.sqrMagnitude > 1f ? Mathf.Atan2(off.x, off.z) : slot * 2.1f;
            }
            // Logs only when the radius changes, such as on arrival or on switching to or from
            // FIRE.
            if (!Mathf.Approximately(within, _stWithin))
            {
                _stWithin = within;
                Debug.Log("[SWING] dam mission · " + Whose + " chopper comes to a station for him (the hover is locked"
                    + " on her): inside " + within.ToString("0") + " m" + (fire ? ", FIRE in hand" : ""));
            }

            _stT += dt;
            float ang = _stBearing + 0.3f * Mathf.Sin(_stT * 0.8f);
            float rng = within * (0.76f + 0.07f * Mathf.Sin(_stT * 0.61f + 1.3f));
            float high = within * (0.28f + 0.07f * Mathf.Sin(_stT * 0.47f));
            want = him + new Vector3(Mathf.Sin(ang) * rng, high, Mathf.Cos(ang) * rng);
        }

        void StationOver(string why)
        {
            _stOn = false;
            Debug.Log("[SWING] dam mission · " + Whose + " chopper leaves her station (" + why + ")");
        }

        /// <summary>
        /// When off, the searchlight is parked instead of aimed.
        /// </summary>
        void Light(bool on)
        {
            if (_rig == null) return;
            _rig.Searchlight = on;
            if (on) _rig.Aim(Him);
            else _rig.Park();
        }

        /// <summary>
        /// Finds the nearest downward hit within dist, ignoring triggers, any chopper carrying this
        /// component and anything under the player. Returns false if only ignored colliders were
        /// hit.
        /// </summary>
        bool Below(Vector3 from, float dist, out RaycastHit hit)
        {
            int n = Physics.RaycastNonAlloc(from, Vector3.down, _rayHits, dist, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            hit = default(RaycastHit);
            bool got = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _rayHits[i];
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<SwingStoryDamChopper>() != null) continue;
                if (_motor != null && h.collider.transform.IsChildOf(_motor.transform)) continue;
                if (h.distance < best)
                {
                    best = h.distance;
                    hit = h;
                    got = true;
                }
            }
            return got;
        }

        /// <summary>
        /// Every 0.5 s it samples the highest roof from 30 m behind to EscapeLook ahead. Over open
        /// floor it flies escapeLow above the floor; otherwise EscapeClear above the roofs, never
        /// lower. escapeLoad is added on top. The climb gets steeper as the height gap grows: a gap
        /// of 9 m gives a run of lerp(200, 12, 0.5) = 106 m, and 15 m or more gives 12 m.
        /// </summary>
        Vector3 EscapeLow(ref float speed)
        {
            Vector3 at = transform.position;
            if (Time.time >= _escLook)
            {
                _escLook = Time.time + 0.5f;
                _escOver = RoofsAlong(at - _escapeDir * 30f, _escapeDir, EscapeLook + 30f);
            }
            float road = -2.0710058f;
            float above = (_escOver <= road + 0.3f) ? road + escapeLow : Mathf.Max(road + escapeLow, _escOver + EscapeClear);
            float want = above + escapeLoad;
            float need = want - at.y;
            float run = need > 3f ? Mathf.Lerp(200f, 12f, Mathf.Clamp01((need - 3f) / 12f)) : 200f;
            Vector3 over = at + _escapeDir * run;
            over.y = want;
            speed = EscapeSlung;
            return over;
        }

        /// <summary>
        /// Casts from 700 m up over 1400 m and keeps the highest point not on a chopper, never
        /// lower than the floor height.
        /// </summary>
        static float RoofUnder(Vector3 p)
        {
            float road = -2.0710058f;
            int n = Physics.RaycastNonAlloc(new Vector3(p.x, 700f, p.z), Vector3.down, _rayHits,
                1400f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float bottom = road;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _rayHits[i];
                if (h.collider == null) continue;
                if (h.collider.GetComponentInParent<SwingStoryDamChopper>() != null) continue;
                if (h.point.y > bottom) bottom = h.point.y;
            }
            return bottom;
        }

        /// <summary>
        /// Samples every 12 m and includes the start. A 50 m run samples 0, 12, 24, 36 and 48; a
        /// flat or zero direction samples the start only.
        /// </summary>
        public static float RoofsAlong(Vector3 from, Vector3 dir, float dist)
        {
            dir.y = 0;
            if (dir.sqrMagnitude < 0.0001f) return RoofUnder(from);
            dir.Normalize();
            float highest = RoofUnder(from);
            for (float d = 12f; d <= dist; d += 12f)
                highest = Mathf.Max(highest, RoofUnder(from + dir * d));
            return highest;
        }

        /// <summary>
        /// Casts from 60 m above p over 400 m and returns the hit height, but never below the floor
        /// height.
        /// </summary>
        float Ground(Vector3 p)
        {
            float floor = -2.0710058f;
            RaycastHit h;
            if (Below(p + Vector3.up * 60f, 400f, out h)) return Mathf.Max(floor, h.point.y);
            return floor;
        }

        /// <summary>
        /// Skipped while not takeable or with no player. Applies web pulls, arc/fire aim and
        /// ramming as health loss.
        /// </summary>
        void Hurts(float dt)
        {
            if (!takeable) return;  
            if (_motor == null) return;
            if (_webs == null) _webs = _motor.GetComponent<SwingWebSystem>();
            if (_volt == null) _volt = _motor.GetComponent<SwingElectricArc>();
            if (_fire == null) _fire = _motor.GetComponent<SwingFirePower>();

            // Each hand anchored to this chopper costs 0.65 health per second, so two cost 1.3. It
            // also lurches the chopper and drags it toward the player at 6 m/s².
            if (_webs != null)
            {
                SwingWebSystem.HandState[] hs = { _webs.leftHand, _webs.rightHand };
                for (int i = 0; i < hs.Length; i++)
                {
                    SwingWebSystem.HandState h = hs[i];
                    if (h == null || !h.attached || h.anchorBody != transform) continue;
                    Hurt(0.65f * dt, h.anchor - _motor.transform.position, false);
                    _lurch = Mathf.Max(_lurch, 6f);
                    _vel += (_motor.transform.position - transform.position).normalized * 6f * dt;
                }
            }

            bool volt = _volt != null && _volt.Holding && SwingAbilityWheel.ElectricEnabled;
            bool blaze = _fire != null && _fire.Holding && SwingAbilityWheel.FireEnabled;
            // Reach is the ability range (at least 42 m for arc, 30 m for fire) plus the
            // camera-to-player distance, since the ray starts at the camera. A hit costs 1.5 per
            // second for arc (reusing the EvadeBreakFor value) or 1.1 for fire.
            if (volt || blaze)
            {
                if (_aim == null) _aim = Camera.main;
                if (_aim != null)
                {
                    float vp = volt ? _volt.aimViewportY : _fire.aimViewportY;
                    Ray ray = _aim.ViewportPointToRay(new Vector3(0.5f, vp, 0));
                    float reach = volt ? Mathf.Max(42f, _volt.range) : Mathf.Max(30f, _fire.range);
                    Vector3 at;
                    if (OnMe(ray, reach + Vector3.Distance(_aim.transform.position, _motor.transform.position), out at))
                    {
                        Hurt((volt ? EvadeBreakFor : 1.1f) * dt, ray.direction, false);
                        if (blaze && Random.value < 0.5f)
                            SwingFire.Lick(at, Random.insideUnitSphere * 1.2f + Vector3.up,
                                Random.Range(EvadeSightFor, 0.8f));
                        if (volt && Random.value < 0.2f) SwingFire.Sparks(at, 4, 3f);
                    }
                }
            }

            // While the player flies, a closing speed above 16 m/s within 4.6 m costs 3.2 health
            // as a big hit and shoves the chopper at 9 m/s, at most once per second.
            if (_prb != null && _motor.Flying && Time.time - _ramAt > 1f)
            {
                Vector3 blow = _prb.linearVelocity - _vel;
                if (blow.magnitude > 16f)
                {
                    Vector3 against = (_motor.transform.position + Vector3.up) - transform.position;
                    if (against.magnitude < 4.6f)
                    {
                        _ramAt = Time.time;
                        Hurt(3.2f, blow, true);
                        _vel += blow.normalized * 9f;
                        SwingSfx.Scene("impact_car", transform.position, 1f, 18f, 22000f);
                        SwingFire.Sparks(transform.position, 18, 6f);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the nearest hit on this chopper's enabled colliders within reach, shortening the
        /// limit after each hit. Colliders added after the first call are not in the cache.
        /// </summary>
        bool OnMe(Ray ray, float reach, out Vector3 at)
        {
            at = Vector3.zero;
            if (_cols.Count == 0) GetComponentsInChildren(_cols);
            float nearest = reach;
            bool hit = false;
            for (int i = 0; i < _cols.Count; i++)
            {
                Collider c = _cols[i];
                if (c == null || !c.enabled) continue;
                RaycastHit h;
                if (c.Raycast(ray, out h, nearest))
                {
                    nearest = h.distance;
                    at = h.point;
                    hit = true;
                }
            }
            return hit;
        }

        /// <summary>
        /// Static entry point for bullets. Returns true when the collider belongs to a chopper.
        /// Force is clamped to 0.5–2, so each round costs 0.16–0.64; at force 1, a 6-health chopper
        /// takes 19 rounds.
        /// </summary>
        public static bool Shot(Collider col, Vector3 at, Vector3 dir, float force)
        {
            if (col == null || All.Count == 0) return false;
            SwingStoryDamChopper c = col.GetComponentInParent<SwingStoryDamChopper>();
            if (c == null) return false;
            c.Hurt(RoundCosts * Mathf.Clamp(force, 0.5f, 2f), dir, false);
            SwingSfx.Scene("impact_sheetmetal", at, 0.9f, 14f, 22000f);
            SwingFire.Sparks(at, 5, 4f);
            return true;
        }

        /// <summary>
        /// Skips the searchlight, lamp and gunner zones and power or fire causes, which Hurts
        /// already covers. Rounds make a spark and a small lurch; any other cause counts as a big
        /// hit.
        /// </summary>
        void RigHurt(SwingHeliDamage.Hit h)
        {
            if (Down || !takeable) return;
            if (h.zone == SwingHeliDamage.Zone.Searchlight) return;

            if (h.zone == SwingHeliDamage.Zone.Lamp || h.zone == SwingHeliDamage.Zone.Gunner) return;
            if (h.cause == SwingHeliDamage.Cause.Power || h.cause == SwingHeliDamage.Cause.Fire) return;
            bool rounds = h.cause == SwingHeliDamage.Cause.Round;
            if (rounds)
            {
                SwingSfx.Scene("impact_sheetmetal", h.at, 0.9f, 14f, 22000f);
                SwingFire.Sparks(h.at, 5, 4f);
            }
            Hurt(RoundCosts * Mathf.Clamp(h.force, 0.3f, 10f), h.dir, !rounds);
        }

        /// <summary>
        /// Called when the rig's damage system downs the airframe. It marks a rig-led crash so
        /// Fallen takes over, forces Hold and raises onDown once.
        /// </summary>
        void RigDown(SwingHeliDamage.Zone why)
        {
            if (_crashing || _gone) return;
            _crashing = true;
            _byRig = true;
            _crashT = 0f;
            plan = Plan.Hold;
            if (_rig != null) _rig.LightBar = false;
            SwingSfx.Scene("heli_down", transform.position, 1f, 60f, 22000f);
            Debug.Log("[SWING] dam mission · " + (his ? "the blue man's" : police ? "a police" : "a militia")
                + " chopper going down (" + why + ") at " + transform.position.ToString("0"));
            try
            {
                if (onDown != null) onDown(this);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// With no flight system, it leaves after 20 s. Until the flight reports falling or
        /// wrecked, it asks for one blow-up at 0.6 s; if the flight still is not falling at 3 s, it
        /// switches to the scripted Crash with fresh timers. Once falling is seen it stays latched,
        /// and an owned wreck leaves after WreckLies seconds on the ground.
        /// </summary>
        void Fallen(float dt)
        {
            _crashT += dt;
            SwingHeliFlight fl = _rig != null ? _rig.Flight : null;

            if (_loop != null)
                _loop.volume = SwingSfx.LevelOf("heli_rotor") * Mathf.Clamp01((_rig != null ? _rig.Rotor : 0) * 1.2f);

            if (fl == null)
            {
                if (_crashT > 20f) Leave();
                return;
            }

            if (fl.Falling || fl.Wrecked) _fell = true;

            if (!_fell)
            {
                if (_crashT > 0.6f && !_blown)
                {
                    _blown = true;
                    fl.BlowUpHere();
                }
                else if (_crashT > 3f)
                {
                    _byRig = false;
                    _crashT = 0f;
                    _spin = 0f;
                }
                return;
            }

            if (_ownsAir && fl.Wrecked && fl.WreckedFor > WreckLies)
                Leave();
        }

        /// <summary>
        /// Adds a velocity impulse that decays in Update. Returns false while gone, crashing or
        /// parked.
        /// </summary>
        public bool Tug(Vector3 dv)
        {
            if (_gone || _crashing || plan == Plan.Parked) return false;
            _tugV += dv;
            return true;
        }

        /// <summary>
        /// Small hits lurch 5° at most once per 0.5 s, while big hits always lurch up to 14°. The
        /// Down guard means only the first hit that drops health to zero or below calls GoDown.
        /// </summary>
        public void Hurt(float amount, Vector3 dir, bool big)
        {
            if (!takeable || Down || amount <= 0f) return;
            health -= amount;
            if (big || Time.time - _hurtAt > 0.5f)
            {
                _lurch = Mathf.Max(_lurch, big ? 14f : 5f);
                _hurtAt = Time.time;
            }
            if (health <= 0f) GoDown(dir);
        }

        void GoDown(Vector3 dir)
        {
            // If BringDown leads to RigDown setting _crashing, the rig-led crash runs and this
            // returns; otherwise the scripted crash below starts.
            if (_rig != null && _rig.Damage != null && _rig.Flight != null)
            {
                _rig.Damage.BringDown(dir);
                if (_crashing) return;
            }
            _crashing = true;
            _crashT = 0f;
            _spin = 0f;
            plan = Plan.Hold;
            Light(false);
            if (_rig != null) _rig.LightBar = false;
            SwingSfx.Scene("heli_down", transform.position, 1f, 60f, 22000f);
            Debug.Log("[SWING] dam mission · " + (his ? "the blue man's" : police ? "a police" : "a militia")
                + " chopper going down at " + transform.position.ToString("0"));
            try
            {
                if (onDown != null) onDown(this);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Spins faster over time (180 + 220·t degrees per second), falls under a fixed downward
        /// acceleration, pitches up to 35° and sways in roll while smoking.
        /// </summary>
        void Crash(float dt)
        {
            _crashT += dt;
            _spin += dt * (180f + _crashT * 220f);
            _vel += Vector3.down * 8.338501f * dt;
            transform.position += _vel * dt;
            transform.rotation = Quaternion.Euler(Mathf.Min(35f, _crashT * 14f), _yaw + _spin, Mathf.Sin(_crashT * 3f) * 12f);
            if (_rig != null) _rig.Rotor = Mathf.Max(0.25f, 1f - _crashT * 0.3f);
            if (Random.value < 0.6f)
                SwingFire.Wisp(transform.position + Random.insideUnitSphere * 0.8f,
                    -_vel * 0.2f + Vector3.up, Random.Range(1.2f, 2.4f), 2.5f, 0.15f);
            if (Random.value < 0.4f)
                SwingFire.Lick(transform.position + Random.insideUnitSphere * 0.6f,
                    Random.insideUnitSphere + Vector3.up, Random.Range(0.4f, 0.9f));

            // Ends on a hit within 2.8 m plus this frame's fall, below the floor height plus 0.5,
            // or after 14 s. The explosion sits 1.2 m above the hit, or at the chopper clamped to
            // the floor height.
            float road = -2.0710058f;
            RaycastHit h;
            bool hit = Below(transform.position + Vector3.up * 1f,
                2.8f + Mathf.Abs(_vel.y) * dt, out h);
            if (hit || transform.position.y < road + 0.5f || _crashT > 14f)
            {
                Vector3 at = hit ? h.point + Vector3.up * 1.2f
                    : new Vector3(transform.position.x, Mathf.Max(road, transform.position.y), transform.position.z);
                SwingFire.Explosion(at, 9f);
                SwingFire.Ignite(at, 3.5f, 1.4f, true);
                SwingSfx.Scene("jet_explosion", at, 1f, 90f, 22000f);
                SwingTimeOfDay.FlashSky(0.35f);
                Leave();
            }
        }

        /// <summary>
        /// Owned airframes are destroyed. Taken ones are deactivated, which also removes them from
        /// All, so Release can later reactivate and restore them.
        /// </summary>
        void Leave()
        {
            _gone = true;
            if (_loop != null) { Destroy(_loop.gameObject); _loop = null; }
            if (_ownsAir) Destroy(gameObject);
            else gameObject.SetActive(false);
        }
    }
}
