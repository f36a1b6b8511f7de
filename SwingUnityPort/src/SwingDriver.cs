/*
 * Lets the player take the wheel of a nearby vehicle, drive it with a hand-built arcade model and
 * leave it again. Update first polls the F key or pad Y through PollToggle, then advances any
 * entry or exit animation, and while a car is held calls Step with the frame time capped at 0.033
 * s. Step turns input into a velocity in source units (Unity positions multiplied by U).
 * MoveWorldSolid then sub-steps that motion and pushes the car out of buildings, people, vehicles,
 * lamps and scenery, and Step writes the car's transform, the static dashboard readouts and the
 * engine sound. Entering runs Enter, an optional animation and CommitEnter; leaving runs through
 * GetOut, Exit or Eject into CommitExit, or into Bail above step-out speed, which lets the car
 * roll on driverless. Static state holds the Instance set in Awake, the dashboard values and a
 * grid of extra solid colliders registered through SolidToCar.
 */
using System;
using System.Collections.Generic;
using Swing.UnityPort.Gameplay;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using static UnityEngine.Mathf;
using static UnityEngine.Time;

namespace Swing.UnityPort
{
    /// <summary>
    /// Orders this component's Update after scripts with a lower execution order value.
    /// </summary>
    [DefaultExecutionOrder(60)]
    public sealed class SwingDriver : MonoBehaviour
    {
        /// <summary>
        /// Scale between Unity positions and the source units the driving model uses: world
        /// positions are multiplied by U on the way in and divided by it on the way out, and _vel
        /// is in source units per second.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Velocity of the driven car in source units per second; Step rebuilds it from the heading
        /// each frame with y set to zero before the jump code gets it.
        /// </summary>
        Vector3 _vel;
        /// <summary>
        /// Lift in Unity units that SwingCarGore.Bump added to the root last step; Step subtracts
        /// it when reading the root back so the lift does not pile up in _carW.
        /// </summary>
        float _bumpApplied;
        /// <summary>
        /// Unity's yaw for the car body is _yaw in degrees plus this offset; CommitEnter and
        /// PlaceCar subtract it when reading a heading in.
        /// </summary>
        const float YawToUnity = 180f;
        /// <summary>
        /// Heading in radians; forward is (-sin, -cos) on x/z and the lateral axis (cos, -sin)
        /// points along the root's -right.
        /// </summary>
        float _yaw;
        /// <summary>
        /// _spin is a collision yaw rate that decays; _handPull eases between 0 and 1 with the
        /// handbrake; _driftOmega is the extra yaw rate of a drift; _driftHeat is a 0–1 drift
        /// intensity; _scrapeUntil is the time until which Scraping reports true.
        /// </summary>
        float _spin, _handPull, _driftOmega, _driftHeat, _scrapeUntil;
        /// <summary>
        /// Handbrake state of the previous step, so only the moment the handbrake goes on kicks a
        /// drift.
        /// </summary>
        bool _handPrev;
        /// <summary>
        /// Last position, in source units, that was on land with a street surface at or above -1;
        /// the car is put back here when it ends up in water.
        /// </summary>
        Vector3 _lastSafe;
        /// <summary>
        /// Raw key and pad states of the last poll, used to turn held buttons into single presses.
        /// </summary>
        bool _keyPrev, _padPrev;
        /// <summary>
        /// Car position in source units while a step runs; every collision resolver moves this
        /// copy, and Step writes it back to the root.
        /// </summary>
        Vector3 _carW;
        SwingCombat _combat;
        SwingOpponentDirector _dir;
        SwingRival _rival;
        SwingPlayerMotor _motor;
        SwingCameraRig _cam;
        Rigidbody _rb;
        /// <summary>
        /// Player renderers and their enabled states as captured before the first hide; they stay
        /// until RestorePlayerRendererState drops them, so a later capture cannot record the hidden
        /// state.
        /// </summary>
        Renderer[] _playerRenderers;
        bool[] _playerRendererStates;
        /// <summary>
        /// _seatPart marks mesh renderers under the player's procedural rig, shown while seated;
        /// _seatForce marks those under either shoulder bone, shown even when they were disabled on
        /// foot.
        /// </summary>
        bool[] _seatPart, _seatForce;
        SwingCarEntryAnimation _entryAnimation;
        /// <summary>
        /// Engine synth on the current car's body; being static, it is reachable from the static
        /// SilenceDash.
        /// </summary>
        static SwingCarSynth _synth;
        SwingProceduralRig _hisRig;
        /// <summary>
        /// Multiplies miles per hour into source units per second, as SetNumbers does with each
        /// car's top speed.
        /// </summary>
        const float MphToU = 3.0219908f;
        /// <summary>
        /// Over is the factor above top speed that the pull law aims for; FastU is the speed past
        /// which steering weakens further; BrakeWindow is how long HeBraked stays true after a
        /// brake.
        /// </summary>
        const float Over = 1.06f, FastU = 165f * MphToU, BrakeWindow = 1.5f;
        /// <summary>
        /// Base camera shake when a van contact slowed the car by more than 2 units per second.
        /// </summary>
        const float SlowedBy = 0.2f;
        /// <summary>
        /// Per-car values that SetNumbers replaces on every entry: top speed, acceleration
        /// constant, reverse top and the pull target factor; the defaults belong to a 125 mph car.
        /// </summary>
        float _topU = 125f * MphToU, _pull = 32f, _revTop = 78f, _pullEnds = Over;
        /// <summary>
        /// Set once reaching top speed has been logged; cleared on each entry.
        /// </summary>
        bool _toppedSaid;
        /// <summary>
        /// _brakedAt is the time of the last hard brake or handbrake; _spdAt is the earliest time
        /// of the next speed sample.
        /// </summary>
        float _brakedAt = -99f, _spdAt;
        /// <summary>
        /// Ring of planar speeds sampled at most every 0.25 s, so its eight entries span about two
        /// seconds of driving.
        /// </summary>
        readonly float[] _spd = new float[8];
        int _spdI;
        SwingInput _input;
        /// <summary>
        /// A second door press within this many unscaled seconds of the last accepted one is
        /// swallowed.
        /// </summary>
        const float DoorTwice = 0.5f;
        float _doorPressAt = -10f;
        /// <summary>
        /// True only while TakeFromRide runs Enter, which then skips the speed checks and the entry
        /// animation.
        /// </summary>
        static bool _rideTake;

        /// <summary>
        /// Fastest speed, in source units per second, at which a car, truck or cruiser can still be
        /// boarded; CommitEnter also plays the ignition sound only below it.
        /// </summary>
        public const float JackSpeed = 40f;
        /// <summary>
        /// Planar speed at or below which leaving is a normal step-out instead of a bail.
        /// </summary>
        public const float StepOutSpeed = 12f;
        /// <summary>
        /// Sideways shove and upward lift given to the player on a bail, in source units per
        /// second; the next two set how far the door opens and how far outside the half-width the
        /// player lands.
        /// </summary>
        const float BailShove = 18f;
        const float BailLift = 23f;
        const float BailDoorDegrees = 84f;
        const float BailSillClearance = 7f;
        /// <summary>
        /// Set by GetOut when a kept car is too fast to leave: Step then brakes it and Update calls
        /// Exit once it drops to StepOutSpeed.
        /// </summary>
        bool _stopToExit;
        /// <summary>
        /// Deceleration in source units per second squared applied while stopping to exit.
        /// </summary>
        const float StopBrake = 210f;
        AudioSource _horn;
        float _hornNext;
        /// <summary>
        /// How long the left stick has been held down, in unscaled seconds, for the horn's hold
        /// threshold.
        /// </summary>
        float _lsFor;
        const float HornEvery = 0.7f;
        /// <summary>
        /// Seconds of reduced grip left after a hard ram; grip falls to 18% while 0.35 s or more
        /// remain.
        /// </summary>
        float _hitSlide;
        /// <summary>
        /// Extra padding around the car body when testing actors, opponents and the rival.
        /// </summary>
        public const float StruckPad = 3.85f;
        /// <summary>
        /// Hidden trigger box sized to the car, used only as the shape for
        /// Physics.ComputePenetration against scenery.
        /// </summary>
        BoxCollider _probe;
        /// <summary>
        /// Height in Unity units the probe's bottom sits above the car root, so the road under the
        /// wheels is not counted as an overlap.
        /// </summary>
        const float Clearance = 0.35f;
        bool _notingHandedIn;
        /// <summary>
        /// Scenery colliders already overlapping when the car was taken, keyed by instance id with
        /// their depth at that moment; only penetration beyond that depth pushes the car.
        /// </summary>
        readonly Dictionary<int, float> _handedIn = new Dictionary<int, float>();
        /// <summary>
        /// Bumped on each NearUnseen query so a wall filed in several grid cells is tested once.
        /// </summary>
        static int _unseenStamp;
        /// <summary>
        /// Edge length, in Unity units, of the grid cells that file the colliders registered with
        /// SolidToCar.
        /// </summary>
        const float UnseenCell = 32f;

        /// <summary>
        /// Reused result buffers for the non-allocating raycast and overlap queries.
        /// </summary>
        static readonly RaycastHit[] _wallHits = new RaycastHit[16];
        static readonly Collider[] _over = new Collider[24];
        static readonly List<UnseenWall> _unseen = new List<UnseenWall>(64);
        static readonly List<Collider> _unseenPending = new List<Collider>(64);
        static readonly List<Collider> _nearUnseen = new List<Collider>(8);
        /// <summary>
        /// Grid cell key to indices into _unseen, for every cell that a registered collider's
        /// bounds cover.
        /// </summary>
        static readonly Dictionary<long, List<int>> _unseenCells = new Dictionary<long, List<int>>(256);
        /// <summary>
        /// Count of registered plus pending colliders above which FileUnseenPending compacts
        /// destroyed entries and rebuilds the grid.
        /// </summary>
        static int _unseenSweepAt = 64;
        /// <summary>
        /// Ids already logged as hit: collider instance ids, and -1 - index for building boxes,
        /// capped at 40 entries.
        /// </summary>
        static readonly HashSet<int> _toldOf = new HashSet<int>();

        public static SwingDriver Instance { get; private set; }
        public static event Action<SwingTraffic.Car, float> Crash;
        public static bool Active { get; private set; }
        /// <summary>
        /// True while the entry or exit animation component is running; Entering and Exiting narrow
        /// it to one direction.
        /// </summary>
        public static bool Transitioning => Instance != null && Instance._entryAnimation != null && Instance._entryAnimation.Running;
        public static bool Entering => Transitioning && Instance._entryAnimation.IsEntering;
        public static bool Exiting => Transitioning && Instance._entryAnimation.IsExiting;
        public SwingTraffic.Car Car { get; private set; }
        /// <summary>
        /// Car velocity in Unity units per second, or zero when no car is held.
        /// </summary>
        public static Vector3 Velocity => Instance != null && Active ? Instance._vel / U : Vector3.zero;
        /// <summary>
        /// True for 0.12 s after a jolt between 1.2 and 9 in Step while driving.
        /// </summary>
        public static bool Scraping => Instance != null && Time.time < Instance._scrapeUntil && Active;
        internal SwingPlayerMotor Motor => _motor;

        /// <summary>
        /// The player's procedural rig once it is built, re-chosen through NoteHisRig on each read;
        /// null when there is no instance or the rig is not built.
        /// </summary>
        internal static SwingProceduralRig HisRig
        {
            get
            {
                SwingDriver d = Instance;
                if (d == null) return null;
                d.NoteHisRig();
                return d._hisRig != null && d._hisRig.RigBuilt ? d._hisRig : null;
            }
        }

        /// <summary>
        /// A built rig that is not under the player motor is kept; otherwise the motor's own rig,
        /// searched including inactive children, replaces it.
        /// </summary>
        void NoteHisRig()
        {
            if (_motor == null) _motor = FindAnyObjectByType<SwingPlayerMotor>();
            if (_motor == null) return;
            if (_hisRig != null && _hisRig.RigBuilt && !_hisRig.transform.IsChildOf(_motor.transform)) return;
            var own = _motor.GetComponentInChildren<SwingProceduralRig>(true);
            if (own != null) _hisRig = own;
        }

        public static float Mph { get; private set; }
        public static float TopMph { get; private set; } = 125f;
        public static string Gear { get; private set; } = "N";

        /// <summary>
        /// Top speed in mph and 0–60 time in seconds: trucks are matched first (fire engine and
        /// ambulance by kind name, other trucks 80 mph), then cruisers, then the kind name, with
        /// 120 mph and 8 s for unknown kinds.
        /// </summary>
        static void Numbers(SwingTraffic.Car car, out float topMph, out float toSixty)
        {
            if (car.truck != null && car.kind.k == "fire engine") { topMph = 68f; toSixty = 18f; return; }
            if (car.truck != null && car.kind.k == "ambulance") { topMph = 87f; toSixty = 12f; return; }
            if (car.truck != null) { topMph = 80f; toSixty = 14f; return; }
            if (car.cruiser != null) { topMph = 148f; toSixty = 5.9f; return; }
            switch (car.kind.k)
            {
                case "compact": topMph = 112f; toSixty = 9.5f; return;
                case "sedan": topMph = 125f; toSixty = 7.6f; return;
                case "taxi": topMph = 115f; toSixty = 8.6f; return;
                case "wagon": topMph = 120f; toSixty = 8.2f; return;
                case "suv": topMph = 115f; toSixty = 8f; return;
                case "coupe": topMph = 150f; toSixty = 5.8f; return;
                case "muscle": topMph = 165f; toSixty = 4.6f; return;
                case "luxury": topMph = 155f; toSixty = 5.2f; return;
                case "cruiser": topMph = 148f; toSixty = 5.9f; return;
                case "crook": topMph = 135f; toSixty = 6.6f; return;
                case "super": topMph = 320f; toSixty = 1.9f; return;
                default: topMph = 120f; toSixty = 8f; return;
            }
        }

        /// <summary>
        /// Derives the acceleration constant from the top speed and 0–60 time, and logs the result.
        /// </summary>
        void SetNumbers(SwingTraffic.Car car)
        {
            Numbers(car, out float tm, out float ts);
            TopMph = tm;
            _topU = tm * MphToU;
            // Only a non-truck, non-cruiser "super" aims 35% past its top; all others aim 6% past,
            // and Step clamps speed at _topU, so the top is reached in finite time instead of only
            // approached.
            _pullEnds = car.truck == null && car.cruiser == null && car.kind.k == "super" ? 1.35f : Over;
            float topUP = _topU * _pullEnds;
            const float Floor = 60f * MphToU;
            // Full throttle accelerates as pull·(1 − v/topUP), so speed follows topUP·(1 −
            // e^(−pull·t/topUP)) and reaching Floor in ts seconds needs this pull; Min keeps the
            // log finite when the top is near 60 mph. A sedan: topUP = 125·1.06·3.022 ≈ 400 u/s,
            // Floor/topUP ≈ 0.453, log ≈ 0.603, pull ≈ 400/7.6·0.603 ≈ 31.8 u/s².
            _pull = topUP / ts * Log(1f / (1f - Min(0.95f, Floor / topUP)));
            // Reverse top speed in source units per second, lower for trucks.
            _revTop = car.truck != null ? 52f : 78f;
            _toppedSaid = false;
            Debug.Log($"[SWING] driver · {(car.truck != null ? "truck" : car.cruiser != null ? "cruiser" : car.kind.k)}: top {tm:0} mph, sixty in {ts:0.0} s (pull {_pull:0.0} u/s²)");
        }

        public static float Throttle { get; private set; }
        public static float Steer { get; private set; }

        /// <summary>
        /// True while driving and either braked within BrakeWindow seconds or now below 80% of the
        /// fastest sampled speed; a best sample of 100 with a current 75 reports true.
        /// </summary>
        public static bool HeBraked
        {
            get
            {
                SwingDriver d = Instance;
                if (d == null || !Active) return false;
                if (Time.time - d._brakedAt < BrakeWindow) return true;
                float fast = 0f;
                for (int i = 0; i < d._spd.Length; i++) fast = Max(fast, d._spd[i]);
                return Mathf.Sqrt(d._vel.x * d._vel.x + d._vel.z * d._vel.z) < fast * 0.8f;
            }
        }

        /// <summary>
        /// Called from every Step; records brake moments and feeds the speed ring.
        /// </summary>
        void NoteBrakes(float brake, bool hand, float forward)
        {
            float t = Time.time;
            // The pedal counts only above 0.3 while moving forward faster than 2 units per second;
            // the handbrake always counts.
            if ((brake > 0.3f && forward > 2f) || hand) _brakedAt = t;
            // When sampling has lapsed by more than 0.75 s, as after time on foot, the old samples
            // are cleared so HeBraked does not compare against an earlier drive.
            if (t - _spdAt > 0.75f) Array.Clear(_spd, 0, _spd.Length);
            // Sampling is limited to one entry per 0.25 s.
            if (t < _spdAt) return;
            _spdAt = t + 0.25f;
            _spdI = (_spdI + 1) % _spd.Length;
            _spd[_spdI] = Mathf.Sqrt(_vel.x * _vel.x + _vel.z * _vel.z);
        }
        public static float BrakePedal { get; private set; }
        public static float HandBrake { get; private set; }
        public static float DriftHeat { get; private set; }
        public static float Slip { get; private set; }
        public static float SpeedSource { get; private set; }

        /// <summary>
        /// Zeroes every dashboard readout, stops the sampled engine sound and idles the synth at
        /// full health; run when the player leaves a car.
        /// </summary>
        static void SilenceDash()
        {
            Mph = 0f; Gear = "N"; Throttle = 0f; BrakePedal = 0f; HandBrake = 0f;
            DriftHeat = 0f; Slip = 0f; SpeedSource = 0f;
            SwingCarSamples.Stop();
            if (_synth != null) _synth.Set(new SwingCarSoundState { rpm = SwingCarSynthCore.IdleRpm, health = 1f });
        }

        /// <summary>
        /// Registers this as the Instance and adds the entry animation component it drives.
        /// </summary>
        void Awake()
        {
            Instance = this;
            _entryAnimation = gameObject.AddComponent<SwingCarEntryAnimation>();
        }
        /// <summary>
        /// Cancels a running animation and clears Instance only if it still points here.
        /// </summary>
        void OnDestroy() { if (_entryAnimation != null) _entryAnimation.Cancel(); if (Instance == this) Instance = null; }

        void Update()
        {
            if (_motor == null) _motor = FindAnyObjectByType<SwingPlayerMotor>();
            if (_cam == null) _cam = FindAnyObjectByType<SwingCameraRig>();
            if (_motor != null && _rb == null) _rb = _motor.GetComponent<Rigidbody>();
            // Polled before the animation tick, so a press can cancel an animation in the same
            // frame.
            PollToggle();
            if (_entryAnimation != null && _entryAnimation.Running)
            {
                // The animation advances with the same 0.033 s cap as Step; once it stops, Step
                // runs this frame only if it left the player seated.
                _entryAnimation.Tick(Mathf.Min(Time.deltaTime, 0.033f));
                if (_entryAnimation.Running || !Active) return;
            }
            if (!Active) return;
            // A pending stop-to-exit completes once planar speed is down to StepOutSpeed, and Step
            // is skipped that frame.
            if (_stopToExit && Mathf.Sqrt(_vel.x * _vel.x + _vel.z * _vel.z) <= StepOutSpeed)
            {
                _stopToExit = false;
                Exit();
                return;
            }
            Step(Mathf.Min(Time.deltaTime, 0.033f));
        }

        /// <summary>
        /// Stamps an accepted door press in unscaled time, so time scale does not change the
        /// DoorTwice window, and for a pad press calls ConsumeInteract on the player input.
        /// </summary>
        void SpendY(bool padEdge)
        {
            _doorPressAt = Time.unscaledTime;
            if (padEdge && _input != null) _input.ConsumeInteract();
        }

        /// <summary>
        /// Turns the F key or pad Y into one action: cancel an animation, get out, leave a ride, or
        /// board the nearest friend's ride, friend's vehicle or drivable car.
        /// </summary>
        void PollToggle()
        {
            // A ride is left while not in a network room, before any press is read.
            if (SwingRide.On && !SwingNet.InRoom) SwingRide.Leave();
            // ---- F at the keyboard, Y on the pad -----------------------
            bool keyDown = false, padDown = false;
            var kb = Keyboard.current;
            if (kb != null) keyDown = kb.fKey.isPressed;
            var pad = Gamepad.current;
            if (pad != null) padDown = pad.buttonNorth.isPressed;
            if (_input == null && _motor != null) _input = _motor.GetComponent<SwingInput>();
            bool keyEdge = keyDown && !_keyPrev;
            // Pad presses come from SwingInput when the player has one, otherwise from the raw
            // button edge.
            bool padEdge = _input != null ? _input.PadYPressed : padDown && !_padPrev;
            // Y is ignored while SwingOwnsY.Any is true, and on foot when SwingInteract reports a
            // nearer thing that uses Y; the keyboard F still passes.
            if (SwingOwnsY.Any) padEdge = false;
            if (padEdge && !Active && !Transitioning && SwingInteract.NearerThingHasY(_motor)) padEdge = false;
            bool press = keyEdge || padEdge;
            _keyPrev = keyDown;
            _padPrev = padDown;
            // A press does nothing under SwingHomeScreen.HudSuppressed, SwingDirector.On,
            // SwingSurrender.Held or SwingPlayerDamage.Dead; on foot it also does nothing while
            // piloting, at a boat's helm or held by the giant ride.
            if (!press || SwingHomeScreen.HudSuppressed || SwingDirector.On || SwingSurrender.Held || SwingPlayerDamage.Dead) return;
            if (!Active && !Transitioning && (SwingAircraft.Piloting || SwingBoats.AtHelm)) return;
            if (!Active && !Transitioning && SwingGiantRide.Holding) return;

            // A press inside DoorTwice of the last accepted one counts as the same press: in a car
            // or mid-animation it is consumed, on foot only the stamp is refreshed, so rapid
            // repeats keep being swallowed.
            if (Time.unscaledTime - _doorPressAt < DoorTwice)
            {
                if (Transitioning || Active) SpendY(padEdge);
                else _doorPressAt = Time.unscaledTime;
                Debug.Log("[SWING] driver · the door again inside " + DoorTwice +
                    " s: the same press, " + (Active ? "in" : Entering ? "still getting in" : Exiting ? "still getting out" : "on foot"));
                return;
            }
            // Priority: a running animation is cancelled, a held car is left, a ride is left, and
            // only then does a search for something to board begin.
            if (Transitioning) { _entryAnimation.Cancel(); SpendY(padEdge); return; }
            if (Active) { GetOut(); SpendY(padEdge); return; }
            if (SwingRide.On) { SwingRide.Leave(); SpendY(padEdge); return; }
            var ours = NearestDrivable(46f);
            int theirIndex = 0;
            var theirs = _motor != null ? SwingNet.NearestFriendRide(_motor.transform.position * U, 46f, out theirIndex) : null;
            // A friend's ride wins only when its root is nearer than the nearest drivable car;
            // both sides compare squared Unity-unit distances from the player.
            if (theirs != null && (ours == null || (theirs.root.position - _motor.transform.position).sqrMagnitude < (ours.root.position - _motor.transform.position).sqrMagnitude))
            { SwingRide.Board(theirs, theirIndex); SpendY(padEdge); return; }
            int theirVi = 0, theirSeat = 0;
            var them = _motor != null ? SwingNet.NearestFriendVehicle(_motor.transform.position, out theirVi, out theirSeat) : null;
            if (them != null && (ours == null || (them.position - _motor.transform.position).sqrMagnitude < (ours.root.position - _motor.transform.position).sqrMagnitude))
            { SwingRide.BoardVehicle(them, theirVi, theirSeat, theirSeat == 4); SpendY(padEdge); return; }
            // With nothing nearer from a friend, the nearest drivable car is entered with
            // animation allowed.
            if (ours != null) { Enter(ours, false); SpendY(padEdge); return; }
            Debug.Log("[SWING] driver · no car within 46 units — get closer, then F");
        }

        /// <summary>The nearest drivable car within <paramref name="maxDistSource"/> source units of the
        /// player, measured on the floor: traffic, vans, the depot's own truck, responders, cruisers and
        /// friends' cars. Anything on another level is skipped.</summary>
        public SwingTraffic.Car NearestDrivable(float maxDistSource)
        {
            // Distances are on x/z in source units; traffic sets the first best, vans and the
            // depot truck get extra reach, and responder engines, cruisers and friends' cars
            // replace it only when nearer.
            var traffic = SwingTraffic.Instance;
            if (traffic == null || _motor == null) return null;
            var pw = _motor.transform.position * U;
            SwingTraffic.Car best = null;
            // bestD holds a squared distance; starting at the squared limit, 46 allows up to 2116.
            float bestD = maxDistSource * maxDistSource;
            var all = traffic.Cars;
            for (int i = 0; i < all.Count; i++)
            { var car = all[i]; if (car == null || car.root == null || !car.root.gameObject.activeInHierarchy) continue;
                var here = car.root.position * U;
                // Anything more than 18 source units apart vertically is on another level and
                // skipped.
                if (OtherLevel(pw, car.root.position)) continue;
                var dxC = pw.x - here.x; var dzC = pw.z - here.z;
                var dC = dxC * dxC + dzC * dzC; if (dC < bestD) { bestD = dC; best = car; }
            }
            var vans = SwingVanController.AllVans;
            if (vans != null)
            {
                // Vans reach 14 units farther than cars, and one may win even when its squared
                // distance exceeds the best so far by up to 196; each winning van shrinks vanReach
                // so a later van must be nearer still.
                float vanReach = (maxDistSource + 14f) * (maxDistSource + 14f);
                for (int i = 0; i < vans.Count; i++)
                {
                    var v = vans[i]; if (v == null || !v.initialized || v.root == null || !v.root.gameObject.activeInHierarchy) continue;
                    // Vans in the "dead" state or wrecked cannot be driven.
                    if (v.state == "dead") continue;
                    if (v.wrecked) continue;
                    if (OtherLevel(pw, v.root.position)) continue;
                    float d2 = pw.x - v.pos.x, d3 = pw.z - v.pos.z;
                    float d = d2 * d2 + d3 * d3;
                    if (d < vanReach && d < bestD + 196f) { bestD = d; vanReach = d; best = v.AsCar(); }
                }
            }
            var vHis = SwingDepot.HisTruck;
            if (vHis != null && vHis.root != null && vHis.root.gameObject.activeInHierarchy && !vHis.wrecked && !OtherLevel(pw, vHis.root.position))
            {
                float d2 = pw.x - vHis.pos.x, d3 = pw.z - vHis.pos.z;
                float d = d2 * d2 + d3 * d3;
                float reach = maxDistSource + 14f;
                // The depot truck uses the same extra reach and slack as the vans.
                if (d < reach * reach && d < bestD + 196f) { bestD = d; best = vHis.AsCar(); }
            }
            // Saved so bestD can be put back when a responder engine turns out to be on another
            // level after the query lowered it.
            float carBest = bestD;
            var himOfThem = SwingStoreResponders.NearestEngine(pw, maxDistSource, ref bestD);
            if (himOfThem != null && himOfThem.root != null && OtherLevel(pw, himOfThem.root.position)) { himOfThem = null; bestD = carBest; }
            if (himOfThem != null) best = himOfThem;
            var cruisers = SwingCopCars.AllCruisers;
            if (cruisers != null)
                for (int i = 0; i < cruisers.Count; i++)
                { var c = cruisers[i];
                  if (c == null || c.shell == null || c.root == null || !c.root.gameObject.activeInHierarchy || c.loose) continue;
                  // Burning cruisers are skipped, as are loose ones.
                  if (SwingCarFire.Burning(c.shell)) continue;
                  if (OtherLevel(pw, c.root.position)) continue;
                  float cx = pw.x - c.pos.x, cz = pw.z - c.pos.z; float d = cx * cx + cz * cz;
                  // A winning cruiser is handed over as its shell, with the cruiser's speed copied
                  // into the shell's speed and vel, which CommitEnter reads for the starting
                  // velocity.
                  if (d < bestD) { bestD = d; best = c.shell; best.speed = c.speed; best.vel = c.speed; } }
            carBest = bestD;
            var himCruiser = SwingStoreResponders.NearestCruiser(pw, maxDistSource, ref bestD);
            if (himCruiser != null && himCruiser.root != null && OtherLevel(pw, himCruiser.root.position)) { himCruiser = null; bestD = carBest; }
            if (himCruiser != null) best = himCruiser;
            carBest = bestD;
            // Friends' cars are checked last, against the best distance from all local sources.
            var theirs = SwingNet.NearestFriendCar(pw, maxDistSource, ref bestD);
            if (theirs != null && theirs.root != null && OtherLevel(pw, theirs.root.position)) { theirs = null; bestD = carBest; }
            if (theirs != null) best = theirs;
            return best;
        }

        /// <summary>Another level — a bridge over the road, or the road under it.</summary>
        static bool OtherLevel(Vector3 p, Vector3 w) => Abs(p.y - w.y * U) > 18f;

        /// <summary>Takes the wheel of a car straight from a ride: no animation, seated at once.</summary>
        public static bool TakeFromRide(SwingTraffic.Car car)
        {
            // Refuses when there is no instance, a car is already held or an animation runs.
            SwingDriver d = Instance; if (d == null || Active || Transitioning || car == null || car.root == null) return false;
            _rideTake = true;
            // The flag is cleared in finally so a throw in Enter cannot leave later entries
            // skipping their checks.
            try { d.Enter(car, true); }
            finally { _rideTake = false; }
            // Success is whether Enter actually seated the player.
            return Active;
        }

        public void Enter(SwingTraffic.Car chosen, bool seatNow = false)
        {
            // The car goes to SwingNet.Adopting before anything else, then the motor, its
            // Rigidbody and the rig are looked up if missing.
            if (Active || chosen == null || chosen.root == null) return;
            SwingNet.Adopting(chosen);
            if (_motor == null) _motor = FindAnyObjectByType<SwingPlayerMotor>();
            if (_motor != null && _rb == null) _rb = _motor.GetComponent<Rigidbody>();
            NoteHisRig();
            // Trucks, police cruisers and responders' cruisers each have a branch; other cars fall
            // through to the carjack path below.
            if (chosen.truck != null)
            {
                var t = chosen.truck;
                // A truck faster than JackSpeed is refused unless it comes from a ride; a police
                // truck not yet taken counts as a theft.
                if (t.speed > JackSpeed && !_rideTake) { Debug.Log("[SWING] driver · that truck is moving too fast to board"); return; }
                if (t.kind == SwingVan.Kind.Police && !t.taken) Stolen(chosen, "police truck stolen");
                // If the animation starts, Enter stops here and the animation later calls
                // CompleteAnimatedEntry; this branch checks seatNow where the others check
                // _rideTake.
                if (!seatNow && SwingCarEntryAnimation.UseAnimation && _entryAnimation != null && _entryAnimation.Begin(this, chosen, _motor, _rb)) return;
                // Marks the truck taken and driven, reports the ride taken and emptied, ejects its
                // crew and passes it to SwingStoreResponders.Commandeer before seating the player.
                t.taken = true; t.driven = true; t.loose = false;
                SwingNet.RideTaking(chosen);
                SwingNet.RideEmptied(chosen, 0f);
                SwingVanController.EjectCrew(t, -1f);
                SwingStoreResponders.Commandeer(t);
                chosen.loose = false;
                CommitEnter(chosen);
                return;
            }
            if (chosen.cruiser != null)
            {
                // Cruisers use the same speed rule and report a theft when not taken before.
                if (chosen.cruiser.speed > JackSpeed && !_rideTake) { Debug.Log("[SWING] driver · that cruiser is moving too fast to take"); return; }
                if (!chosen.cruiser.taken) Stolen(chosen, "police car stolen");
                if (!_rideTake && SwingCarEntryAnimation.UseAnimation && _entryAnimation != null && _entryAnimation.Begin(this, chosen, _motor, _rb)) return;
                SwingNet.RideTaking(chosen);
                SwingNet.RideEmptied(chosen, 0f);
                SwingCopCars.Commandeer(chosen.cruiser);
                // The cruiser shell starts still, so CommitEnter begins from zero velocity.
                chosen.speed = 0f; chosen.vel = 0f;
                chosen.loose = false;
                CommitEnter(chosen);
                return;
            }
            // A responders' cruiser has no speed check; a theft is reported unless it was already
            // taken.
            if (SwingStoreResponders.TheirCruiser(chosen))
            {
                if (!SwingStoreResponders.TakenCruiser(chosen)) Stolen(chosen, "police car stolen");
                if (!_rideTake && SwingCarEntryAnimation.UseAnimation && _entryAnimation != null && _entryAnimation.Begin(this, chosen, _motor, _rb)) return;
                SwingStoreResponders.CommandeerCruiser(chosen);
                chosen.loose = false;
                CommitEnter(chosen);
                return;
            }
            // Read before the occupants are pulled out, so the branch below still knows the car
            // had a live driver.
            bool hasDriver = SwingTrafficOccupants.HasDriver(chosen);
            // A car that is not loose must pass CanJack; loose cars and ride takeovers skip it.
            if (!chosen.loose && !_rideTake && !CanJack(chosen)) return;
            if (!_rideTake && SwingCarEntryAnimation.UseAnimation && _entryAnimation != null && _entryAnimation.Begin(this, chosen, _motor, _rb)) return;
            // Passengers are pulled before the driver; dead drivers are thrown out on the -right
            // side and dead passengers on the +right side.
            SwingTrafficOccupants.PullPassenger(chosen, 28f, 9f, 1.8f);
            if (hasDriver) SwingTrafficOccupants.PullDriver(chosen, 58f, 19f, 2.4f, false, null);
            else if (SwingTrafficOccupants.HasDeadDriver(chosen))
                SwingTrafficOccupants.ThrowOutDeadDriver(chosen, -chosen.root.right, 58f, 19f);
            if (SwingTrafficOccupants.HasDeadPassenger(chosen))
                SwingTrafficOccupants.ThrowOutDeadPassenger(chosen, chosen.root.right, 58f, 19f);
            CommitEnter(chosen);
        }

        /// <summary>
        /// Reports a crime of amount 1 at the car's position.
        /// </summary>
        static void Stolen(SwingTraffic.Car car, string why)
        { SwingWanted.Crime(1f, why, car.root.position); }

        /// <summary>Ground speed in source units per second, for a car's carjack refusal.</summary>
        static float EntrySpeedSource(SwingTraffic.Car car) => SwingTrafficOccupants.CarSpeed(car);

        /// <summary>
        /// Refuses a car still inside a junction turn, or one faster than JackSpeed; 40 source
        /// units per second shows as about 13 mph in the log.
        /// </summary>
        static bool CanJack(SwingTraffic.Car car)
        {
            if (car == null) return false;
            if (car.turn != null) { Debug.Log("[SWING] driver · that car is turning — wait for it to come out of the junction"); return false; }
            float s = EntrySpeedSource(car);
            if (s > JackSpeed) { float mph = s / U * 2.236936f; Debug.Log($"[SWING] driver · that car is doing {mph:0} mph — too fast to run down"); return false; }
            return true;
        }

        /// <summary>
        /// Finishes an entry that the animation started.
        /// </summary>
        internal void CompleteAnimatedEntry(SwingTraffic.Car chosen) => CommitEnter(chosen);

        /// <summary>
        /// Seats the player: sets the speed profile, heading and starting velocity, claims the car
        /// as driven, builds its cockpit and engine voice and hides the player.
        /// </summary>
        void CommitEnter(SwingTraffic.Car chosen)
        {
            // Does nothing when already driving or when the car has no root.
            if (Active || chosen == null || chosen.root == null) return;
            Car = chosen;
            Active = true;
            _stopToExit = false;
            SetNumbers(chosen);
            // Converts Unity's yaw back to the model's heading.
            _yaw = (chosen.root.eulerAngles.y - YawToUnity) * Deg2Rad;
            float s = -Sin(_yaw), c = -Cos(_yaw);
            // Only the size of the car's vel (or speed when vel is zero) is kept and laid along
            // its forward, so a car rolling backwards starts moving forward.
            float fwd = (float)Math.Abs(chosen.vel != 0f ? chosen.vel : chosen.speed);
            if (chosen.loose)
            {
                // NPC shells: carry the tumble's own motion (yaw spin). Player cars
                // keep forward motion and steer without sudden spin.
                SwingLooseCars.ReadState(chosen, out _vel, out _spin);
                // A tumbling shell with almost no recorded motion falls back to the forward speed.
                if (_vel.sqrMagnitude < 1e-6f) _vel = new Vector3(s * fwd, 0f, c * fwd);
            }
            else
            {
                _vel = new Vector3(s * fwd, 0f, c * fwd);
                _spin = 0f;
            }
            _handPull = 0f; _driftOmega = 0f; _driftHeat = 0f; _handPrev = false;
            chosen.loose = true;   // mine to drive now; the tumble will not touch it
            // From here SwingLooseCars treats the car as the driven one.
            SwingLooseCars.AttachDriven(chosen);
            chosen.parked = false;
            chosen.struckT = 0f;
            _lastSafe = chosen.root.position * U;
            SwingFidelityCar.Build(chosen);
            SwingFidelityCar.SetCockpitVisible(chosen, true);
            // The engine's voice rides on the car's body, which keeps it for the next time it is driven.
            if (!chosen.root.TryGetComponent(out _synth)) { chosen.root.gameObject.AddComponent<AudioSource>().Play(); _synth = chosen.root.gameObject.AddComponent<SwingCarSynth>(); }
            // Records scenery the car already overlaps so it is not shoved out the moment it is
            // taken.
            NoteHandedIn();
            SwingDriverCamera.OnEnter();
            if (_motor != null)
            {
                CapturePlayerRendererState();
                HidePlayerRenderers();
            }
            // The player's Rigidbody starts the drive with no motion.
            if (_rb != null)
            {
                _rb.linearVelocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }
            if (fwd < JackSpeed) SwingSfx.CarStart(chosen.root.position);   // carjack's ignition, not the cab's gear click
            // An empty kind reads as "car", so the first character always exists for the vowel
            // test that picks "an".
            string kind = string.IsNullOrEmpty(chosen.kind.k) ? "car" : chosen.kind.k;
            string article = "aeiou".IndexOf(char.ToLowerInvariant(kind[0])) >= 0 ? "an" : "a";
            Debug.Log($"[SWING] driver · in {article} {kind} — F or LB+Y to get out");
        }

        /// <summary>
        /// Captures only when no snapshot is held, so calls made while hidden keep the on-foot
        /// state.
        /// </summary>
        internal void CapturePlayerRendererState()
        {
            if (_playerRenderers != null || _motor == null) return;
            _playerRenderers = _motor.GetComponentsInChildren<Renderer>(true);
            _playerRendererStates = new bool[_playerRenderers.Length];
            for (int i = 0; i < _playerRenderers.Length; i++)
                _playerRendererStates[i] = _playerRenderers[i] && _playerRenderers[i].enabled;
            // The seat flag arrays are allocated even without a rig, leaving every flag false.
            SwingProceduralRig rig = _motor.GetComponentInChildren<SwingProceduralRig>(true);
            _seatPart = new bool[_playerRenderers.Length];
            _seatForce = new bool[_playerRenderers.Length];
            if (rig == null) return;
            for (int i = 0; i < _playerRenderers.Length; i++)
            {
                Renderer r = _playerRenderers[i];
                // Only mesh and skinned renderers inside the rig count as seated body parts.
                if (!r || (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))) continue;
                if (!r.transform.IsChildOf(rig.transform)) continue;
                _seatPart[i] = true;
                _seatForce[i] = rig.BoneShoulderL && r.transform.IsChildOf(rig.BoneShoulderL)
                             || rig.BoneShoulderR && r.transform.IsChildOf(rig.BoneShoulderR);
            }
        }

        /// <summary>
        /// Shows only the rig's seated parts that were enabled on foot or forced; shadow-only parts
        /// are switched to cast normally and remembered in _seatLit.
        /// </summary>
        internal void ShowSeatedBody(SwingProceduralRig rig)
        {
            CapturePlayerRendererState();
            if (_playerRenderers == null || _seatPart == null) return;
            for (int i = 0; i < _playerRenderers.Length; i++)
            {
                Renderer r = _playerRenderers[i];
                if (!r) continue;
                bool show = _seatPart[i] && (_playerRendererStates[i] || _seatForce[i]);
                if (r.enabled != show) r.enabled = show;
                // Remembered so RestorePlayerRendererState can set them back to shadows only.
                if (show && r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                {
                    r.shadowCastingMode = ShadowCastingMode.On;
                    _seatLit.Add(r);
                }
            }
        }
        readonly List<Renderer> _seatLit = new List<Renderer>(8);

        /// <summary>
        /// Disables every player renderer; the snapshot is taken first so the on-foot state is not
        /// lost.
        /// </summary>
        internal void HidePlayerRenderers()
        {
            CapturePlayerRendererState();
            if (_playerRenderers == null) return;
            for (int i = 0; i < _playerRenderers.Length; i++)
            {
                if (_playerRenderers[i]) _playerRenderers[i].enabled = false;
            }
        }

        /// <summary>
        /// Puts back the on-foot enabled states while an animation shows the player; a missing
        /// state counts as enabled.
        /// </summary>
        internal void ShowPlayerRenderersForAnimation()
        {
            CapturePlayerRendererState();
            if (_playerRenderers == null) return;
            for (int i = 0; i < _playerRenderers.Length; i++)
            {
                if (_playerRenderers[i]) _playerRenderers[i].enabled = _playerRendererStates == null || i >= _playerRendererStates.Length || _playerRendererStates[i];
            }
        }

        /// <summary>
        /// Restores the on-foot renderer states and shadow modes, then drops the snapshot so the
        /// next entry captures afresh.
        /// </summary>
        internal void RestorePlayerRendererState()
        {
            if (_playerRenderers != null)
                for (int i = 0; i < _playerRenderers.Length; i++)
                    if (_playerRenderers[i]) _playerRenderers[i].enabled = _playerRendererStates == null || i >= _playerRendererStates.Length || _playerRendererStates[i];
            for (int i = 0; i < _seatLit.Count; i++)
                if (_seatLit[i]) _seatLit[i].shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            _seatLit.Clear();
            _playerRenderers = null; _playerRendererStates = null;
        }

        /// <summary>The speed above which stepping out of a moving car becomes a dive.</summary>
        float TumbleSpeed => _motor != null ? _motor.runSpeed * U : 72f;

        /// <summary>Eject key/button. From a walking pace, you step out.</summary>
        public void Eject()
        {
            // Above StepOutSpeed a car that does not stay where left is bailed from; every other
            // case exits at once, with no animation.
            if (!Active) return;
            float speed = Sqrt(_vel.x * _vel.x + _vel.z * _vel.z);
            if (speed > StepOutSpeed && !HoldsWhereLeft(Car)) { Bail(speed); return; }
            CommitExit();
        }

        /// <summary>Restore a car that restart logic placed without a physics shunt.</summary>
        public void PlaceCar(Vector3 at, float unityYaw)
        {
            // Sets the car down at a Unity position and yaw with all motion cleared.
            if (!Active || Car == null || Car.root == null) return;
            _yaw = (unityYaw - YawToUnity) * Deg2Rad;
            _vel = Vector3.zero;
            _driftOmega = _spin = _handPull = 0f;
            Car.root.SetPositionAndRotation(at, Quaternion.Euler(0f, unityYaw, 0f));
            // _carW and _lastSafe are in source units, so the Unity position is scaled by U.
            _carW = at * U;
            _lastSafe = _carW;
            _bumpApplied = 0f;
            Mph = 0f;
        }

        /// <summary>
        /// Cancels any running animation and leaves at once wherever the car is.
        /// </summary>
        public void ExitNow()
        {
            if (_entryAnimation != null && _entryAnimation.Running) _entryAnimation.Cancel();
            CommitExit();
        }

        /// <summary>
        /// Trucks, police cruisers and responders' cruisers stay where they are left instead of
        /// rolling on after a bail.
        /// </summary>
        static bool HoldsWhereLeft(SwingTraffic.Car car) => car != null && (car.truck != null || car.cruiser != null || SwingStoreResponders.TheirCruiser(car));

        /// <summary>
        /// At speed an ordinary car is bailed from and a kept car is left at once; at or below
        /// StepOutSpeed the exit animation runs when it starts.
        /// </summary>
        public void Exit()
        {
            if (!Active) return;
            float speed = Sqrt(_vel.x * _vel.x + _vel.z * _vel.z);   // source u/s
            if (speed > StepOutSpeed)
            {
                if (!HoldsWhereLeft(Car)) { Bail(speed); return; }
                CommitExit();
                return;
            }
            if (SwingCarEntryAnimation.UseAnimation && _entryAnimation != null && _entryAnimation.BeginExit(this, Car, _motor, _rb)) return;
            CommitExit();
        }

        /// <summary>The ordinary button: step out while its speed can still be
        /// released. Above that, its first press brakes only the player's car.</summary>
        void GetOut()
        {
            // Ordinary cars, or any car with animation off, exit at once; a kept car first brakes
            // to StepOutSpeed, and a second press during that braking cancels it.
            if (!HoldsWhereLeft(Car) || !SwingCarEntryAnimation.UseAnimation) { Exit(); return; }
            if (_stopToExit) { _stopToExit = false; return; }
            if (Sqrt(_vel.x * _vel.x + _vel.z * _vel.z) > StepOutSpeed) { _stopToExit = true; return; }
            Exit();
        }

        // Step out of a moving car: the car rolls on driverless with its own
        // momentum, and the player is thrown clear of the driver's door.
        void Bail(float speed)
        {
            // Without a live shell there is nothing to roll on, so this falls back to a plain
            // exit.
            var shell = Car;
            if (shell == null || shell.root == null) { CommitExit(); return; }
            // (c, s) is the lateral axis along the root's -right, and (fx, fz) the forward.
            float c = Cos(_yaw), s = -Sin(_yaw);      // body right (display)
            float fx = -Sin(_yaw), fz = -Cos(_yaw);   // shell forward (display)
            var p0d = shell.root.position * U;
            var receiverVelocity = new Vector3(_vel.x, 0f, _vel.z);
            // Read before Active is cleared: the shell rolls on with the car's velocity and the
            // sum of its collision and drift yaw rates.
            float releaseSpin = _spin + _driftOmega;
            Active = false;
            Horn(false);
            SwingFidelityCar.SetCockpitVisible(shell, false);
            SwingTrafficOccupants.ForgetCabin(shell);
            SwingDriverCamera.OnExit(shell);
            SwingSkidMarks.ResetTrail();
            // The front-left door opens to BailDoorDegrees as the player leaves.
            SwingFidelityCar.SetFrontLeftDoorOpen(shell, BailDoorDegrees);
            // The shell's yaw is passed half a turn from _yaw.
            SwingLooseCars.ReleaseDriverless(shell, _vel, releaseSpin, _yaw + Mathf.PI);
            // Kinds with no width use 17.92 source units.
            float halfW = (shell.kind.w > 0f ? shell.kind.w : 17.92f) * 0.5f;
            float jump = halfW + BailSillClearance;
            // The landing point is half the width plus BailSillClearance out along the lateral
            // axis and 6 units back along the forward, the side Enter throws dead drivers out of.
            float egressX = p0d.x + c * jump - fx * 6f;
            float egressZ = p0d.z + s * jump - fz * 6f;
            Transform seat = SwingFidelityCar.SeatedDriverTransform(shell);
            float anchorY = (seat ? seat.position.y : shell.root.position.y) * U;
            // Lands at the seat's height, or the root's, but never lower than 1 unit above the
            // street at the landing point.
            anchorY = Max(anchorY, SwingCityBoxes.StreetSurfaceHeightAt(egressX, egressZ) + 1f);

            // The player leaves with the car's velocity plus the shove out of the door; at 100 u/s
            // forward that gives about 101.6 u/s.
            var exit = receiverVelocity + new Vector3(c * BailShove, 0f, s * BailShove);
            float exitSpeed = exit.magnitude;   // source u/s after the shove
            // Guarded so a bail at a standstill cannot divide by zero.
            float invExit = 1f / Max(0.0001f, exitSpeed);
            RestorePlayerRendererState();
            SwingSeatedBodies.StandPlayer();
            var anchor = new Vector3(egressX, anchorY, egressZ) / U;
            // The body is moved and given the exit velocity plus BailLift upward, converted to
            // Unity units.
            if (_motor != null) _motor.transform.position = anchor;
            if (_rb != null)
            {
                _rb.position = anchor;
                _rb.linearVelocity = new Vector3(exit.x, BailLift, exit.z) / U;
                _rb.angularVelocity = Vector3.zero;
            }
            Car = null;
            SilenceDash();
            float exitMph = speed / U * 2.236936f;
            // Above the motor's run speed the player dives, with strength growing with the excess:
            // 120 u/s against 72 gives 34 + 48·0.85 ≈ 74.8, capped at 150.
            float tumbleAt = TumbleSpeed;
            if (_motor != null && exitSpeed > 0.001f) _motor.FaceYaw(Atan2(exit.x, exit.z) * Mathf.Rad2Deg);
            var combat = _motor != null ? _motor.GetComponent<SwingPlayerCombatState>() : null;
            if (speed > tumbleAt && combat != null)
            {
                DivePose(exit * invExit);   // the body follows where the door threw him
                float excess = speed - tumbleAt;
                combat.Dive(exit.x * invExit, exit.z * invExit, 1.05f, exitSpeed, Min(150f, 34f + excess * 0.85f), BailLift);
                Debug.Log($"[SWING] driver · dived out at {exitMph:0} mph — too fast to land it");
                return;
            }
            // Below the run speed the player only flinches, scaled from 0 at StepOutSpeed to 0.34
            // at the run speed.
            if (combat != null) combat.Flinch(0.34f * InverseLerp(StepOutSpeed, tumbleAt, speed));
            Debug.Log($"[SWING] driver · dived out at {exitMph:0} mph — it is rolling on driverless");
        }

        /// <summary>
        /// Bends the rig into a dive by rotating each bone on top of its current local rotation;
        /// missing bones are skipped and nothing happens before the rig is built.
        /// </summary>
        void DivePose(Vector3 direction)
        {
            void Turn(Transform bone, Vector3 euler)
            {
                if (bone) bone.localRotation = bone.localRotation * Quaternion.Euler(euler);
            }
            SwingProceduralRig r = _motor != null ? _motor.GetComponentInChildren<SwingProceduralRig>(true) : null;
            if (r == null || !r.RigBuilt) return;
            var d = new Vector3(direction.x, 0f, direction.z);
            if (d.sqrMagnitude > 1e-6f) _motor.FaceYaw(Atan2(d.x, d.z) * Mathf.Rad2Deg);
            Turn(r.BoneRoot, new Vector3(42f, 0f, 0f));
            Turn(r.BoneUpperBody, new Vector3(30f, 0f, 0f));
            Turn(r.BoneShoulderL, new Vector3(-96f, 10f, -26f));
            Turn(r.BoneElbowL, new Vector3(24f, 0f, 0f));
            Turn(r.BoneShoulderR, new Vector3(-82f, -10f, 22f));
            Turn(r.BoneElbowR, new Vector3(31f, 0f, 0f));
            Turn(r.BoneHipL, new Vector3(26f, 0f, -6f));
            Turn(r.BoneKneeL, new Vector3(46f, 0f, 0f));
            Turn(r.BoneHipR, new Vector3(18f, 0f, 7f));
            Turn(r.BoneKneeR, new Vector3(58f, 0f, 0f));
        }

        /// <summary>
        /// First half of an animated exit: camera and skid trail reset and the player stands
        /// outside, while the car stays held until CompleteAnimatedExit.
        /// </summary>
        internal void PrepareAnimatedExit()
        {
            if (!Active || Car == null) return;
            SwingDriverCamera.OnExit(Car);
            SwingSkidMarks.ResetTrail();
            PlacePlayerOutside();
        }

        /// <summary>
        /// Puts the cockpit and driver camera back when an exit animation is cancelled while still
        /// seated.
        /// </summary>
        internal void CancelAnimatedExit()
        {
            if (!Active || Car == null) return;
            SwingFidelityCar.SetCockpitVisible(Car, true);
            SwingDriverCamera.OnEnter();
        }

        internal void CompleteAnimatedExit() => CommitExit();

        /// <summary>
        /// Leaves the car for good: stops the horn, hides the cockpit, stands the player outside
        /// with the on-foot body restored, parks the car and clears the dashboard.
        /// </summary>
        void CommitExit()
        {
            if (!Active) return;
            Active = false;
            _stopToExit = false;
            Horn(false);
            if (Car != null)
            {
                SwingFidelityCar.SetCockpitVisible(Car, false);
                SwingDriverCamera.OnExit(Car);
                SwingTrafficOccupants.ForgetCabin(Car);
            }
            SwingSkidMarks.ResetTrail();
            // Placed while Car is still set, since PlacePlayerOutside reads its position.
            PlacePlayerOutside();
            RestorePlayerRendererState();
            SwingSeatedBodies.StandPlayer();
            // The car is detached from the driven state, parked and stopped where it stands.
            if (Car != null)
            {
                // A driven shell stops where it was left.
                SwingLooseCars.DetachDriven(Car);
                Car.parked = true;
                Car.speed = 0f;
                Car.vel = 0f;
                // The work truck stays where its shell sits; its cab glass goes back in
                // and the driver is gone so the next [F] reads it free.
                if (Car.truck != null)
                {
                    // A truck is marked not driven and resynced from its root; its cab glass goes
                    // back in and VanDriver and VanLights are called with false.
                    Car.truck.driven = false;
                    Car.truck.SyncFromRoot();
                    Car.truck.SetCabGlass(true);
                    SwingFidelityCar.VanDriver(Car.truck, false, true);
                    SwingFidelityCar.VanLights(Car.truck, false);
                    Car.loose = false;
                }
                // Police cruisers go back through SwingCopCars.Relinquish; every kept kind stops
                // being loose.
                if (Car.cruiser != null) { SwingCopCars.Relinquish(Car.cruiser); Car.loose = false; }
                else if (SwingStoreResponders.TheirCruiser(Car))
                {
                    Car.loose = false;
                }
            }
            Car = null;
            SilenceDash();
        }

        /// <summary>
        /// Stands the player one street unit up beside the car on the side the entry animation
        /// used, where side -1 means the -right side, facing back toward the car.
        /// </summary>
        void PlacePlayerOutside()
        {
            if (Car == null || Car.root == null || _motor == null) return;
            float side = -1f;
            if (_entryAnimation != null) side = _entryAnimation.EntrySide;
            // Half the width plus 5.3 source units clears the body.
            float lateral = (Car.kind.w * 0.5f + 5.3f) * -side;
            float c = Cos(_yaw), s = -Sin(_yaw);
            var p0d = Car.root.position * U;
            // A truck's cab sits forward of its root: step out beside the cab.
            if (Car.truck != null)
            {
                // The stand point moves along the root's flat forward by the fitted hip offset
                // plus the cab shift.
                var shift = Car.truck.cabShift;
                var cabForward = Car.root.forward; cabForward.y = 0f;
                p0d += cabForward.normalized * (SwingVanBody.FitOf(shift).hipsZ + shift.z);
            }
            float px = p0d.x + c * lateral, pz = p0d.z + s * lateral;
            float py = SwingCityBoxes.StreetSurfaceHeightAt(px, pz) + 1f;
            var stand = new Vector3(px, py, pz) / U;
            if (_rb != null) _rb.position = stand;
            else _motor.transform.position = stand;
            // Faces along the lateral axis times side, which points from the stand point back to
            // the car.
            _motor.FaceYaw(Atan2(c * side, s * side) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// True while the horn loop exists, which is from a held frame until the next release.
        /// </summary>
        public static bool HornHeld => Instance != null && Instance._horn != null;

        /// <summary>
        /// Keeps a looping horn on the car while held and tells bystanders, the story guide and
        /// traffic every HornEvery seconds; releasing destroys the loop.
        /// </summary>
        void Horn(bool held)
        {
            if (held && Car != null && Car.root != null)
            {
                if (_horn == null)
                {
                    _horn = SwingSfx.AttachLoop("car_horn_held", Car.root, 6f);
                    _hornNext = 0f;
                }
                if (Time.time >= _hornNext)
                {
                    _hornNext = Time.time + HornEvery;
                    Vector3 at = Car.root.position;
                    Vector3 ahead = Car.root.forward;
                    ahead.y = 0f;
                    if (ahead.sqrMagnitude > 0.0001f) ahead.Normalize();
                    // Notified with the car's position in source units and its flat forward,
                    // normalised unless nearly zero.
                    SwingStoryGuide.Honked(SwingBystanders.Honked(at * U, ahead, Car.kind.w * 0.5f));
                    SwingTraffic.Honked(at * U, ahead, Car);
                }
            }
            else if (_horn != null)
            {
                Destroy(_horn.gameObject);
                _horn = null;
            }
        }

        /// <summary>
        /// One frame of driving, in order: input, engine and brakes, grip and drift, heading, the
        /// sub-stepped move with collisions, ground and water, then transform, dashboard, sound and
        /// crash effects.
        /// </summary>
        void Step(float dt)
        {
            // A car that vanished ends the drive.
            if (Car == null || Car.root == null) { Horn(false); Exit(); return; }
            float throttle = 0f, brake = 0f, steer = 0f;
            bool hand = false;
            var kb = Keyboard.current;
            // Keyboard input is digital; the pad adds its stick to steer and takes the larger of
            // key and trigger for throttle and brake.
            if (kb != null)
            {
                if (kb.wKey.isPressed || kb.upArrowKey.isPressed) throttle = 1f;
                if (kb.sKey.isPressed || kb.downArrowKey.isPressed) brake = 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) steer++;
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) steer--;
                hand = kb.spaceKey.isPressed;
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                // The raw stick value gets a 0.16 deadzone rescaled to reach 1 at full tilt.
                steer += DriverDeadzone(pad.leftStick.x.ReadUnprocessedValue(), 0.16f);
                throttle = Max(throttle, pad.rightTrigger.ReadValue());
                brake = Max(brake, pad.leftTrigger.ReadValue());
                hand = hand || pad.rightShoulder.isPressed;
            }
            bool stickClick = pad != null && pad.leftStickButton.isPressed;
            // With the car gun enabled, a stick click sounds the horn only once held 0.3 s.
            _lsFor = stickClick ? _lsFor + Time.unscaledDeltaTime : 0f;
            Horn(kb != null && kb.hKey.isPressed || stickClick && (!SwingAbilityWheel.CarGunEnabled || _lsFor >= 0.3f));
            // Steering is clamped after keys and stick are summed, then scaled by
            // SwingDriveBy.Grip.
            steer = Clamp(steer, -1f, 1f);
            steer *= SwingDriveBy.Grip;
            // Engine health is damage times fire: at or below 0.06 there is no drive, otherwise
            // throttle scales by 0.45 + 0.8·health, so 0.5 gives 0.85 and 0.6875 or more gives
            // full throttle.
            float engine = SwingCarDamage.Engine(Car) * SwingCarFire.EngineLeft(Car);
            throttle *= engine <= 0.06f ? 0f : Clamp01(0.45f + engine * 0.8f);
            bool airborne = SwingCarJumps.Airborne;
            // In the air no input reaches the car.
            if (airborne) { throttle = 0f; brake = 0f; steer = 0f; hand = false; }
            // While stopping to exit the pedals are ignored and planar speed falls by StopBrake·dt
            // with direction kept; from 100 u/s it reaches StepOutSpeed in about 0.42 s.
            if (_stopToExit && !airborne)
            {
                throttle = 0f; brake = 0f; hand = false;
                float flat = Sqrt(_vel.x * _vel.x + _vel.z * _vel.z);
                if (flat > 0.001f)
                {
                    float keep = MoveTowards(flat, 0f, StopBrake * dt) / flat;
                    _vel.x *= keep;
                    _vel.z *= keep;
                }
            }
            // D gives +1 and becomes -1 here, so the heading update below grows _yaw and the
            // body's Unity yaw turns clockwise seen from above.
            steer = -steer;
            // Kept to measure how far the heading turns this step, for the camera.
            float yaw0 = _yaw;
            float fx = -Sin(_yaw), fz = -Cos(_yaw);
            float rx = Cos(_yaw), rz = -Sin(_yaw);
            // Speed split along the nose and along the lateral axis.
            float forward = _vel.x * fx + _vel.z * fz;
            float lateral = _vel.x * rx + _vel.z * rz;
            if (throttle > 0.01f)
            {
                float accel;
                // Rolling backwards, throttle pushes forward at a flat 190 units/s².
                if (forward < 0f) accel = 190f * throttle;
                else
                {
                    // The aimed speed shrinks with partial throttle: half throttle aims at 57.5%
                    // of topUP and pushes with 70% of the pull.
                    float cap = _topU * _pullEnds * (0.15f + 0.85f * throttle);
                    // Above the aimed speed the push turns negative, bounded at half the pull.
                    accel = Max(_pull * (0.4f + 0.6f * throttle) * (1f - forward / cap), -_pull * 0.5f);
                }
                _vel.x += fx * accel * dt;
                _vel.z += fz * accel * dt;
            }
            if (brake > 0.01f)
            {
                // Above 8 u/s forward the brake is 185; slower, and in reverse, it is a weaker
                // push backwards that drives the car into reverse up to _revTop.
                float decel = forward > 8f ? 185f : Min(72f, _pull * 1.2f);
                _vel.x -= fx * decel * brake * dt;
                _vel.z -= fz * decel * brake * dt;
            }
            // The handbrake eases on at rate 17 and off at 4.2 per second; at 0.033 s one step
            // closes about 43% of the gap going on and 13% going off.
            float pullRate = hand ? 17f : 4.2f;
            _handPull += ((hand ? 1f : 0f) - _handPull) * (1f - Exp(-dt * pullRate));
            float handPull = _handPull;
            forward = _vel.x * fx + _vel.z * fz;
            float speed = Abs(forward);
            float speedK = Min(1f, speed / 205f);
            // Pulling the handbrake above 22 u/s while steering adds a yaw kick that grows with
            // speed up to 205 u/s, flipped in reverse, plus 0.42 drift heat.
            if (hand && !_handPrev && speed > 22f && Abs(steer) > 0.08f)
            {
                _driftOmega += -steer * (forward >= 0f ? 1f : -1f) * (0.72f + 1.05f * speedK);
                _driftHeat = Min(1f, _driftHeat + 0.42f);
            }
            _handPrev = hand;
            // Lateral grip goes from 8.4 down to 0.34 as the handbrake pulls; after a hard ram it
            // drops further, to 18% while 0.35 s or more of slide remain.
            float grip = 8.4f * (1f - handPull) + 0.34f * handPull;
            if (_hitSlide > 0f)
            {
                grip *= Lerp(1f, 0.18f, Clamp01(_hitSlide / 0.35f));
                _hitSlide = Max(0f, _hitSlide - dt);
            }
            // Each step removes a share 1 − e^(−dt·grip) of sideways speed; at 0.033 s and full
            // grip that is about 24%.
            float bite = airborne ? 0f : 1f - Exp(-dt * grip);
            _vel.x -= rx * lateral * bite;
            _vel.z -= rz * lateral * bite;
            // With no pedal on the ground the car coasts down by e^(−dt·0.5), slightly more with
            // the handbrake.
            if (!airborne && throttle <= 0.01f && brake <= 0.01f)
            {
                float roll = Exp(-dt * (0.5f + 0.1f * handPull));
                _vel.x *= roll;
                _vel.z *= roll;
            }
            // The handbrake adds its own drag on top.
            if (hand)
            {
                float drag = Exp(-dt * 0.34f);
                _vel.x *= drag;
                _vel.z *= drag;
            }
            forward = _vel.x * fx + _vel.z * fz;
            float absFwd = Abs(forward);
            // Turn rate rises from 0.34 rad/s at rest toward its peak near 88 u/s, then eases with
            // speed: at 88 u/s it is 1.76·(1 − 0.46·88/210) ≈ 1.42 rad/s, 28% more with the
            // handbrake full.
            float turnRate = (0.34f + 1.42f * Min(1f, absFwd / 88f)) * (1f - 0.46f * Min(1f, absFwd / 210f)) * (1f + 0.28f * handPull);
            // Past FastU it loses up to another 45% over the next 155 mph.
            if (absFwd > FastU) turnRate *= 1f - 0.45f * Clamp01((absFwd - FastU) / (155f * MphToU));
            float dir = forward >= 0f ? 1f : -1f;
            // Below 1.5 u/s steering does not turn the car, and in reverse it turns the other way.
            if (absFwd > 1.5f) _yaw -= steer * turnRate * dt * dir;
            float slide = _vel.x * rx + _vel.z * rz;
            float slideSign = Sign(slide);
            if (Abs(slide) < 1e-5f) slideSign = 0f;
            // The drift yaw rate chases a target set by steer, speed and how far the handbrake is
            // pulled.
            float omegaAim = -steer * dir * (0.48f + 1.1f * speedK) * handPull;
            float follow = 1f - Exp(-dt * (hand ? 5.8f : 2.2f));
            _driftOmega += (omegaAim - _driftOmega) * follow;
            if (!hand)
            {
                // Off the handbrake the drift rate also decays, faster as the handbrake releases
                // and by 2.8 more when steering has the same sign as the slide.
                float counter = slideSign != 0f && Sign(steer) == slideSign ? 2.8f : 0f;
                _driftOmega *= Exp(-dt * (2.4f + counter + 4f * (1f - handPull)));
            }
            _yaw += _driftOmega * dt;
            // Drift heat eases toward the sideways speed over 55, scaled by the handbrake.
            _driftHeat += (Min(1f, Abs(slide) / 55f) * handPull - _driftHeat) * (1f - Exp(-dt * 3.5f));
            // Heading change wrapped to (−π, π], for turning the camera.
            float turned = Atan2(Sin(_yaw - yaw0), Cos(_yaw - yaw0));
            fx = -Sin(_yaw); fz = -Cos(_yaw);
            rx = Cos(_yaw); rz = -Sin(_yaw);
            // The velocity is re-split on the new heading only to clamp its forward part between
            // -_revTop and _topU; the sideways part is kept and y set to zero.
            forward = _vel.x * fx + _vel.z * fz;
            float side = _vel.x * rx + _vel.z * rz;
            float held = Clamp(forward, -_revTop, _topU);
            _vel = new Vector3(fx * held + rx * side, 0f, fz * held + rz * side);
            // The root's height without last step's bump is the starting point.
            _carW = Car.root.position * U;
            _carW.y -= _bumpApplied * U;
            // Velocity before collisions, to measure the jolt they cause.
            Vector3 before = _vel;
            MoveWorldSolid(dt);
            // A second pass with zero time moves nothing and runs only the building push-out once
            // more.
            MoveWorldSolid(0f);
            float spun = 0f;
            // Collision spin turns the heading after the move and decays, more slowly while
            // sliding from a ram; the state is pushed back to SwingLooseCars.
            if (Abs(_spin) > 0.0001f)
            {
                spun = _spin * dt;
                _yaw += spun;
                _spin *= Exp(-dt * (_hitSlide > 0f ? 1.3f : 3.4f));
                SwingLooseCars.PushDrivenState(Car, _vel, _spin);
            }
            Vector3 p = _carW;
            // Ground is sampled from 3 units above the car; the warehouse world keeps a floor of
            // at least 1.2.
            float ground = SwingCityBoxes.GroundHeightAt(p.x, p.z, p.y + 3f);
            if (SwingWarehouseDistrict.IsWarehouseWorld(p.x, p.z)) ground = Max(ground, 1.2f);
            // With no jump in progress the car eases toward the ground at rate 22 per second.
            if (!SwingCarJumps.Ride(Car, ref p, ref _vel, ground, new Vector3(-Sin(_yaw), 0f, -Cos(_yaw)), dt))
                p.y += (ground - p.y) * (1f - Exp(-dt * 22f));
            // Velocity change credited to the jump is taken off the pre-collision velocity so it
            // is not counted as a jolt.
            before -= SwingCarJumps.TakeForgiven();
            _carW.x = p.x;
            _carW.z = p.z;
            // Remembered so the next step can remove it from the root height.
            _bumpApplied = SwingCarGore.Bump;
            Car.root.position = p / U + Vector3.up * _bumpApplied;
            // Body yaw is _yaw plus 180°, with the jump's pitch and the damage tilt multiplied on.
            Car.root.rotation = Quaternion.Euler(0f, _yaw * Mathf.Rad2Deg + YawToUnity, 0f) * SwingCarJumps.Pitch * SwingCarGore.Tilt;
            SwingSkidMarks.Step(Car, hand, Sqrt(_vel.x * _vel.x + _vel.z * _vel.z), side, steer, _handPull);
            SwingCarGore.DrivenWheels(Car, _vel / U);
            SwingFidelityCar.Animate(Car, steer, forward, _handPull, dt);
            Steer = steer;
            // Water is anywhere SwingOcean says is not land, except on the dam bridge; outside a
            // jump the car goes back to the last safe spot with its motion stopped.
            bool inWater = !SwingOcean.IsLand(p.x, p.z) && !SwingDam.OnBridge(p.x, p.z);
            if (inWater && !SwingCarJumps.Airborne)
            {
                Vector3 back = _lastSafe;
                back.y = SwingCityBoxes.StreetSurfaceHeightAt(back.x, back.z);
                Car.root.position = back / U;
                _vel = Vector3.zero;
                _driftOmega = 0f;
            }
            else if (!inWater && SwingCityBoxes.StreetSurfaceHeightAt(p.x, p.z) >= -1f)
            {
                _lastSafe = p;
            }
            Vector3 at = Car.root.position * U;
            // The player body follows the car one unit above the street; its velocity is zeroed
            // only when it is not kinematic.
            if (_rb != null)
            {
                _rb.position = new Vector3(at.x, SwingCityBoxes.StreetSurfaceHeightAt(at.x, at.z) + 1f, at.z) / U;
                if (!_rb.isKinematic) _rb.linearVelocity = Vector3.zero;
            }
            // The camera turns by the steered plus spun heading change.
            float camTurn = turned + spun;
            if (_cam != null && Abs(camTurn) > 1e-6f) _cam.AddYawDegrees(camTurn * Mathf.Rad2Deg);
            // Forward speed converted to Unity units, then to mph.
            Mph = Abs(forward) / U * 2.236936f;
            // Logged once per entry on reaching 99.5% of the top.
            if (!_toppedSaid && forward >= _topU * 0.995f)
            {
                _toppedSaid = true;
                Debug.Log($"[SWING] driver · at its top: {Mph:0} mph");
            }
            // Reverse below −2, neutral within ±2, drive otherwise; a change triggers the synth's
            // shift sound.
            string gear = forward < -2f ? "R" : Abs(forward) < 2f ? "N" : "D";
            if (gear != Gear) _synth.Shift();
            Gear = gear;
            Throttle = throttle;
            BrakePedal = brake;
            HandBrake = _handPull;
            NoteBrakes(brake, hand, forward);
            DriftHeat = _driftHeat;
            Slip = Abs(side);
            SpeedSource = Abs(forward);
            // No gearbox is modelled: the revs climb from idle to the red line with the speed over
            // this car's top (in reverse, over its reverse top).
            float rpm = Lerp(SwingCarSynthCore.IdleRpm, SwingCarSynthCore.RedlineRpm, Abs(forward) / (forward < 0f ? _revTop : _topU));
            // The engine trim is in decibels and becomes a linear gain; interior sound is chosen
            // in camera mode 0.
            var sound = new SwingCarSoundState { rpm = rpm, load = throttle, mph = Mph, squeal = _driftHeat, slip = Clamp01(Slip / 55f), handbrake = _handPull,
                health = engine, reverse = Gear == "R", interior = SwingDriverCamera.Mode == 0 ? 1f : 0f, gain = Pow(10f, SwingSfx.TrimEngine / 20f) };
            SwingCarSamples.Step(rpm, throttle, Mph, _driftHeat, sound.gain, sound.interior > 0.5f);
            _synth.Set(sound);
            // Jolt is the planar velocity change caused by collisions: 1.2 to 9 marks a scrape for
            // 0.12 s, above 1.2 thumps with intensity reaching full at 12, and above 9 is a crash.
            float jolt = new Vector2(before.x - _vel.x, before.z - _vel.z).magnitude;
            if (jolt > 1.2f && jolt <= 9f) _scrapeUntil = Time.time + 0.12f;
            if (jolt > 1.2f) { SwingSfx.CarThump(InverseLerp(1.2f, 12f, jolt)); _synth.Thump(InverseLerp(1.2f, 12f, jolt)); }
            if (jolt > 9f)
            {
                SwingDriverCamera.Kick(jolt);
                Crash?.Invoke(Car, jolt);
                Vector3 hit = before - _vel;
                hit.y = 0f;
                // Damage is placed half the car's length out along the direction of the velocity
                // lost, or the nose when none was lost, at 35% of its height.
                Vector3 n = hit.sqrMagnitude > 0.0001f ? hit.normalized : Car.root.forward;
                Vector3 where = Car.root.position + n * (Car.kind.l * 0.5f / U) + Vector3.up * (Car.kind.h * 0.35f / U);
                SwingCarDamage.Crashed(Car, where, n, jolt);
            }
        }

        /// <summary>
        /// Zero inside d; beyond it rescaled to 0..1, so 0.5 with d = 0.16 gives about 0.405.
        /// </summary>
        static float DriverDeadzone(float v, float d = 0.16f)
        {
            if (Abs(v) < d) return 0f;
            return (v - Sign(v) * d) / (1f - d);
        }

        /// <summary>
        /// Separating-axis test between the driven car's footprint and another car's; on overlap it
        /// returns the axis of least overlap, pointed from the driven car toward the other.
        /// </summary>
        bool ContactInfo(SwingTraffic.Car other, out float nx, out float nz)
        {
            // Half-extent of a box with half-width hw and half-length hl at heading (co, si),
            // projected onto (ux, uz).
            float Reach(float hw, float hl, float co, float si, float ux, float uz)
                => Abs(si * ux + co * uz) * hl + Abs(co * ux - si * uz) * hw;
            nx = 0f; nz = 0f;
            if (other.root == null) return false;
            float myW = Car.kind.w * 0.5f, myL = Car.kind.l * 0.5f;
            float theirW = other.kind.w * 0.5f, theirL = other.kind.l * 0.5f;
            float c0 = Cos(_yaw), s0 = Sin(_yaw);
            // The other car's Unity yaw is used as is: its forward (sin, cos) lies on the same
            // line as the driven car's axis from _yaw, since Unity's yaw there is _yaw plus half a
            // turn.
            float otherYaw = other.root.eulerAngles.y * Deg2Rad;
            float c1 = Cos(otherYaw), s1 = Sin(otherYaw);
            Vector3 op = other.root.position * U;
            float dx = op.x - _carW.x, dz = op.z - _carW.z;
            float best = float.PositiveInfinity;
            // The four axes are the driven car's length and lateral axes, then the other car's.
            ReadOnlySpan<float> axisX = stackalloc float[] { s0, c0, s1, c1 };
            ReadOnlySpan<float> axisZ = stackalloc float[] { c0, -s0, c1, -s1 };
            for (int i = 0; i < 4; i++)
            {
                float ux = axisX[i], uz = axisZ[i];
                float gap = Abs(dx * ux + dz * uz) - (Reach(myW, myL, c0, s0, ux, uz) + Reach(theirW, theirL, c1, s1, ux, uz));
                // Any separating axis means no contact.
                if (gap > 0f) return false;
                if (-gap < best) { best = -gap; nx = ux; nz = uz; }
            }
            // Flipped so the normal points from the driven car to the other.
            if (dx * nx + dz * nz < 0f) { nx = -nx; nz = -nz; }
            return true;
        }

        /// <summary>
        /// Resolves contact with traffic cars, vans and undriven cruisers through
        /// SwingVehicleContact on the loose-car state, then applies ram damage, slide and shake by
        /// closing speed.
        /// </summary>
        void ResolveVehicles()
        {
            var traffic = SwingTraffic.Instance;
            if (traffic == null) return;
            var cars = traffic.Cars;
            for (int i = 0; i < cars.Count; i++)
            {
                var other = cars[i];
                if (other == null || other == Car || other.root == null || !other.root.gameObject.activeInHierarchy) continue;
                Vector3 op = other.root.position * U;
                float dx = op.x - _carW.x, dz = op.z - _carW.z;
                // Traffic farther than 58 units (3364 squared) is skipped, as is any car the jump
                // clears.
                if (dx * dx + dz * dz >= 3364f) continue;
                if (SwingCarJumps.Clears(Car, other.root.position.y + other.kind.top / U)) continue;
                if (!ContactInfo(other, out float nx, out float nz)) continue;
                float ovx, ovz;
                // A loose car's velocity comes from its loose state; a lane car moves along x or z
                // by dir at its speed.
                if (other.loose)
                {
                    SwingLooseCars.ReadState(other, out Vector3 ov, out _);
                    ovx = ov.x;
                    ovz = ov.z;
                }
                else
                {
                    float os = Abs(other.vel);
                    ovx = (other.alongZ ? 0f : other.dir) * os;
                    ovz = (other.alongZ ? other.dir : 0f) * os;
                }
                // Closing speed along the contact normal, never negative.
                float closing = Max(0f, (_vel.x - ovx) * nx + (_vel.z - ovz) * nz);
                // The contact code works on the root and the loose state, so _carW and the
                // velocity are written out before and read back after.
                Car.root.position = _carW / U;
                SwingLooseCars.PushDrivenState(Car, _vel, _spin);
                SwingVehicleContact.CarContact(Car, other);
                SwingLooseCars.ReadState(Car, out _vel, out _spin);
                _carW = Car.root.position * U;
                // Below 2.5 u/s closing speed there is no damage or shake.
                if (closing < 2.5f) continue;
                if (closing > 30f && other.root != null)
                {
                    Vector3 at = (Car.root.position + other.root.position) * 0.5f + Vector3.up * (other.kind.h * 0.35f / U);
                    SwingCarDamage.Rammed(other, at, new Vector3(nx, 0f, nz), closing);
                }
                // Above 30 the other car takes ram damage at the midpoint and this car slides for
                // closing/160 seconds within 0.25–0.7, so 80 gives 0.5 s.
                if (closing > 30f) _hitSlide = Max(_hitSlide, Clamp(closing / 160f, 0.25f, 0.7f));
                // Collision spin is kept within ±6 rad/s.
                _spin = Clamp(_spin, -6f, 6f);
                if (_combat == null && _motor != null) _combat = _motor.GetComponent<SwingCombat>();
                if (_combat != null) _combat.RaiseShake(Min(0.78f, 0.22f + closing / 190f));
            }
            var vans = SwingVanController.AllVans;
            if (vans != null)
                for (int i = 0; i < vans.Count; i++)
                {
                    var v = vans[i];
                    if (v == null || !v.initialized || v == Car.truck) continue;
                    float dx = v.pos.x - _carW.x, dz = v.pos.z - _carW.z;
                    // Vans get a reach of 62 plus their own ReachPastVan.
                    float reach = 62f + v.ReachPastVan;
                    if (dx * dx + dz * dz > reach * reach) continue;
                    if (SwingCarJumps.Clears(Car, v.pos.y / U + 3.0473373f)) continue;
                    float was = Sqrt(_vel.x * _vel.x + _vel.z * _vel.z);
                    Car.root.position = _carW / U;
                    SwingLooseCars.PushDrivenState(Car, _vel, _spin);
                    // The state is read back only when the van contact resolves; a speed loss over
                    // 2 adds shake.
                    if (!SwingVehicleContact.ResolveCarVan(Car, v)) continue;
                    SwingLooseCars.ReadState(Car, out _vel, out _spin);
                    _carW = Car.root.position * U;
                    float now = Sqrt(_vel.x * _vel.x + _vel.z * _vel.z);
                    if (was > now + 2f && _combat != null) _combat.RaiseShake(Min(0.82f, SlowedBy + (was - now) / 90f));
                }
            var cruisers = SwingCopCars.AllCruisers;
            if (cruisers != null)
                for (int i = 0; i < cruisers.Count; i++)
                {
                    var cr = cruisers[i];
                    // Cruisers being driven, inactive or without a shell are skipped; the rest are
                    // tested within 68 units.
                    if (cr == null || cr.driven || cr.root == null || cr.shell == null || !cr.root.gameObject.activeSelf) continue;
                    var shell = cr.shell;
                    Vector3 sp = shell.root.position * U;
                    float dx = sp.x - _carW.x, dz = sp.z - _carW.z;
                    if (dx * dx + dz * dz >= 4624f) continue;
                    if (SwingCarJumps.Clears(Car, shell.root.position.y + shell.kind.top / U)) continue;
                    if (!ContactInfo(shell, out float nx, out float nz)) continue;
                    // The shell's velocity comes in Unity units and is scaled to source units.
                    Vector3 sv = SwingCarParts.VelocityOf(shell) * U;
                    float closing = Max(0f, (_vel.x - sv.x) * nx + (_vel.z - sv.z) * nz);
                    Car.root.position = _carW / U;
                    SwingLooseCars.PushDrivenState(Car, _vel, _spin);
                    SwingVehicleContact.CarContact(Car, shell);
                    SwingLooseCars.ReadState(Car, out _vel, out _spin);
                    _carW = Car.root.position * U;
                    if (closing < 2.5f) continue;
                    if (closing > 30f)
                    {
                        Vector3 at = (Car.root.position + shell.root.position) * 0.5f + Vector3.up * (shell.kind.h * 0.35f / U);
                        SwingCarDamage.Rammed(shell, at, new Vector3(nx, 0f, nz), closing);
                        _hitSlide = Max(_hitSlide, Clamp(closing / 160f, 0.25f, 0.7f));
                    }
                    _spin = Clamp(_spin, -6f, 6f);
                    if (_combat == null && _motor != null) _combat = _motor.GetComponent<SwingCombat>();
                    if (_combat != null) _combat.RaiseShake(Min(0.78f, 0.22f + closing / 190f));
                }
        }

        /// <summary>
        /// True when a building box or a large static collider lies between two source-unit points
        /// on the flat.
        /// </summary>
        public static bool WallBetween(Vector3 from, Vector3 to, Transform car = null)
        {
            Vector3 span = to - from;
            span.y = 0f;
            // Samples every 2 units or less along the flat span, 5 samples for a 10-unit span,
            // checking building boxes at the target's height.
            int steps = Max(1, CeilToInt(span.magnitude / 2f));
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = from + span * ((float)i / steps);
                if (SwingCityBoxes.BlocksWalker(p.x, p.z, to.y, 0f)) return true;
            }
            // Then a ray at the start's height plus one Unity unit, excluding layer 2 and
            // triggers; a hit counts only without a Rigidbody, outside the given car, and over 1.5
            // Unity units both wide and tall.
            Vector3 a = from / U + Vector3.up;
            Vector3 b = new Vector3(to.x, from.y, to.z) / U + Vector3.up;
            float len = (b - a).magnitude;
            if (len < 0.05f) return false;
            int hits = Physics.RaycastNonAlloc(new Ray(a, (b - a) / len), _wallHits, len, ~4, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                Collider col = _wallHits[i].collider;
                if (col == null || col.attachedRigidbody != null) continue;
                if (car != null && col.transform.IsChildOf(car)) continue;
                Vector3 size = col.bounds.size;
                if (Max(size.x, size.z) > 1.5f && size.y > 1.5f) return true;
            }
            return false;
        }

        /// <summary>
        /// True when a source-unit point lies within the car's footprint grown by padX across and
        /// padZ along.
        /// </summary>
        bool PointInBody(float x, float z, float padX, float padZ)
        {
            float dx = x - _carW.x, dz = z - _carW.z;
            float c = Cos(_yaw), s = Sin(_yaw);
            // Rotates the offset into the car's frame: across on the lateral axis, along on the
            // length axis, positive toward the rear.
            float across = dx * c - dz * s;
            float along = dx * s + dz * c;
            return Abs(across) <= Car.kind.w * 0.5f + padX && Abs(along) <= Car.kind.l * 0.5f + padZ;
        }

        /// <summary>
        /// Shapes a hit on a person at offset (qx, qz) from a car moving along (dx, dz): the push
        /// bends sideways toward the person's side, and power, lift and tumble grow with speed.
        /// </summary>
        Shaped Shape(float qx, float qz, float dx, float dz, float speed, float powBase, float powMin, float powMax, float upBase, float upMin, float upMax, float tumbleMax, float tumbleSpeedK, float tumbleEdgeK)
        {
            float c = Cos(_yaw), s = Sin(_yaw);
            float across = qx * c - qz * s;
            float along = qx * s + qz * c;
            float hw = Car.kind.w * 0.5f, hl = Car.kind.l * 0.5f;
            float side = Sign(across);
            // A dead-centre hit picks a side at random.
            if (side == 0f) side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            // edge is 0 at the centreline and 1 at the side; front is 1 at the front bumper and 0
            // at the rear.
            float edge = Min(1f, Abs(across) / Max(0.001f, hw));
            float front = Clamp01((-along + hl) / (hl * 2f));
            float rightX = c, rightZ = -s;
            // Bend runs from about 0.05 for a centred rear hit to 0.42 for an edge hit at the
            // front.
            float bend = (0.08f + 0.34f * edge) * (0.65f + 0.35f * front);
            float hx = dx * (1f - bend) + rightX * side * bend;
            float hz = dz * (1f - bend) + rightZ * side * bend;
            float len = Sqrt(hx * hx + hz * hz);
            if (len < 0.0001f) len = 1f;
            hx /= len;
            hz /= len;
            // square is 1 for a dead-centre front hit and adds to power and lift; civilian values
            // at 100 u/s centred in front give power 18 + 100·0.9 = 108, up 16.5 and tumble 12.5.
            float square = (1f - edge) * front;
            return new Shaped
            {
                hx = hx, hz = hz, side = side, rightX = rightX, rightZ = rightZ,
                power = Clamp(powBase + speed * (0.76f + 0.14f * square), powMin, powMax),
                up = Clamp(upBase + speed * (0.035f + 0.03f * square), upMin, upMax),
                tumble = Min(tumbleMax, 5f + speed * tumbleSpeedK + edge * tumbleEdgeK)
            };
        }

        /// <summary>
        /// Sets a ragdoll spinning by shifting its nodes' previous positions: nodes well above the
        /// pelvis move fully along the side direction, low nodes the opposite way at 0.55, the
        /// middle a little.
        /// </summary>
        static void Tumble(SwingRigRagdoll rag, float pelY, float rightX, float rightZ, float side, float tumble)
        {
            if (rag == null) return;
            // Uses the ragdoll's own step, or 1/60 s when it has none.
            float h = rag.h > 1e-5f ? rag.h : 1f / 60f;
            for (int i = 0; i < 15; i++)
            {
                var node = rag.N[i];
                if (node == null) continue;
                float w = node.pos.y > pelY + 1.7f ? 1f : node.pos.y < pelY - 0.15f ? -0.55f : 0.18f;
                node.prev.x -= rightX * side * tumble * w * h;
                node.prev.z -= rightZ * side * tumble * w * h;
            }
            rag.motion = 99f;
        }

        /// <summary>
        /// Hits civilians, actors, opponents and the rival that the car body overlaps, each with a
        /// push from Shape, and reports harm for morality.
        /// </summary>
        void ResolvePeople()
        {
            float speed = Sqrt(_vel.x * _vel.x + _vel.z * _vel.z);
            // Below 0.35 u/s nothing is hit.
            if (speed < 0.35f) return;
            float dx = _vel.x / speed, dz = _vel.z / speed;
            float now = Time.time;
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs != null)
                for (int i = 0; i < civs.Count; i++)
                {
                    var civ = civs[i];
                    // Only standing civilians can be hit.
                    if (civ == null || civ.root == null || !civ.root.gameObject.activeSelf || civ.state != "stand") continue;
                    float qx = civ.pos.x - _carW.x, qz = civ.pos.z - _carW.z;
                    // Civilians ahead and within 110 units of a car faster than 40 are prepared
                    // for gore early.
                    if (speed > 40f && qx * qx + qz * qz < 12100f && qx * dx + qz * dz > 0f) SwingCarGore.Prefit(civ);
                    // Beyond 34 units (1156 squared) nobody is tested.
                    if (qx * qx + qz * qz > 1156f) continue;
                    float pad = 2.6f * civ.scale;
                    // The body pad grows with civilian scale; a civilian hit within the last 0.62
                    // s is not hit again, and a wall between car and civilian blocks the hit.
                    if (!PointInBody(civ.pos.x, civ.pos.z, 1.25f + pad, 1.55f + pad) || civ.driverHitUntil > now) continue;
                    if (WallBetween(_carW, civ.pos, Car != null ? Car.root : null)) continue;
                    civ.driverHitUntil = now + 0.62f;
                    Shaped hit = Shape(qx, qz, dx, dz, speed, 18f, 24f, 610f, 10f, 12f, 42f, 24f, 0.075f, 9f);
                    civ.hitCd = 0f;
                    bool lethal = SwingCarGore.Lethal(speed / U);
                    SwingBystanders.Hit(civ, hit.hx, hit.hz, hit.power, hit.up, lethal, false, -1, false, null);
                    // Harm is reported only above 4 Unity units per second, fatal hits as run
                    // down.
                    if (speed / U > 4f)
                        SwingBystanders.ByHim(civ, lethal, lethal ? 1f : 0.3f, lethal ? "run down" : "innocent hurt", civ.pos / U);
                    float pelY = civ.rag != null ? civ.rag.N[0].pos.y : civ.pos.y;
                    Tumble(civ.rag, pelY, hit.rightX, hit.rightZ, hit.side, hit.tumble);
                    // The civilian stays down at least 2.25 s, up to 0.9 s more with speed.
                    civ.downT = Max(civ.downT, 2.25f + Min(0.9f, speed / 120f));
                    SwingBystanders.TriggerAlert(civ.pos.x, civ.pos.z, 1.9f, 0.78f);
                    SwingCarGore.StruckCiv(Car.root, _vel / U, civ);
                }
            // Seated bystanders within half the car length plus 2.6 are hit too.
            if (speed / U > 4f && Car != null && Car.root != null)
                SwingBystanders.HitSeated(_carW, Car.kind.l * 0.5f + 2.6f, dx, dz, speed * 1.18f, 28f + speed * 0.18f, SwingCarGore.Lethal(speed / U), SwingBystanders.Harm.Car, true, 0.3f, "innocent hurt", false, Car.root);
            var actors = SwingActor.All;
            for (int i = actors.Count - 1; i >= 0; i--)
            {
                var actor = actors[i];
                if (actor == null || actor.Down || !actor.Takes) continue;
                Vector3 feet = actor.Feet * U;
                float qx = feet.x - _carW.x, qz = feet.z - _carW.z;
                // Actors also need their feet within 17 units vertically.
                if (qx * qx + qz * qz > 1156f || Abs(feet.y - _carW.y) > 17f || !PointInBody(feet.x, feet.z, StruckPad, StruckPad + 0.3f)) continue;
                if (WallBetween(_carW, feet, Car != null ? Car.root : null)) continue;
                Shaped hit = Shape(qx, qz, dx, dz, speed, 18f, 24f, 610f, 10f, 12f, 42f, 24f, 0.075f, 9f);
                bool lethal = SwingCarGore.Lethal(speed / U);
                if (actor.Struck(hit.hx, hit.hz, hit.power, hit.up, lethal, actor.Chest, lethal ? "run down" : "hit by his car", 0f, default(Vector3), true))
                {
                    Tumble(actor.Rag, actor.Rag.N[0].pos.y, hit.rightX, hit.rightZ, hit.side, hit.tumble);
                    actor.CarStruck(Car.root, _vel / U);
                }
            }
            if (_dir == null) _dir = FindAnyObjectByType<SwingOpponentDirector>();
            var opps = _dir != null ? _dir.Opponents : null;
            if (opps != null)
                for (int i = 0; i < opps.Count; i++)
                {
                    var opp = opps[i];
                    if (SwingOpponentDirector.Off(opp)) continue;
                    // Only standing or recovering opponents are hit, tested at their chest node.
                    if (opp.state != "stand" && opp.state != "recover") continue;
                    Vector3 chest = opp.N[1].pos;
                    float qx = chest.x - _carW.x, qz = chest.z - _carW.z;
                    if (qx * qx + qz * qz > 1156f || !PointInBody(chest.x, chest.z, StruckPad, StruckPad + 0.3f) || opp.driverHitUntil > now) continue;
                    opp.driverHitUntil = now + 0.62f;
                    opp.cd = 0f;
                    Shaped hit = Shape(qx, qz, dx, dz, speed, 20f, 26f, 620f, 11f, 13f, 44f, 25f, 0.078f, 9.5f);
                    bool lethal = SwingCarGore.Lethal(speed / U);
                    // Alive state is read before the hit so a kill by this hit can be told apart.
                    bool wasAlive = !opp.Dead;
                    SwingMorality.Who who = SwingMorality.ClassOf(opp);
                    // A lethal speed passes 9999 damage; otherwise the damage is left null.
                    SwingOpponentDamage.Hit(opp, hit.hx, hit.hz, hit.power, hit.up, null, lethal ? 9999f : (float?)null, true, -1, false, true);
                    // Cops, by faction or by class when not excused, count as officer harm;
                    // otherwise defenceless ones count if this hit found them alive, and helpless
                    // ones only if this hit killed them.
                    bool copHurt = (opp.faction == "cop" || who == SwingMorality.Who.Cop && !SwingJobs.Excused(opp)) && speed / U > 4f;
                    if (copHurt)
                        SwingMorality.Harm(SwingMorality.Who.Cop, lethal ? 1f : 0.25f, lethal ? "officer killed" : "officer hurt", chest / U, false, false, SwingJobs.OwnOfficer(opp));
                    else if (who == SwingMorality.Who.Defenceless && wasAlive && speed / U > 4f && !SwingJobs.Excused(opp))
                        SwingMorality.Harm(who, opp.Dead ? 1f : 0.3f, SwingMorality.Deed(who, opp.Dead), chest / U, false, false, false);
                    else if (who == SwingMorality.Who.Helpless && wasAlive && opp.Dead && speed / U > 4f && !SwingJobs.Excused(opp))
                        SwingMorality.Harm(who, 1f, "crook run down", chest / U, false, false, false);
                    SwingCarGore.StruckOpp(Car.root, _vel / U, opp, _dir, true);
                    float pelY = opp.N[0].pos.y;
                    // The same tumble as Tumble, over 16 nodes at a fixed 1/60 s with low-node
                    // weight −0.58.
                    const float h = 1f / 60f;
                    for (int n = 0; n < 16; n++)
                    {
                        var node = opp.N[n];
                        if (node == null) continue;
                        float w = node.pos.y > pelY + 1.7f ? 1f : node.pos.y < pelY - 0.15f ? -0.58f : 0.18f;
                        node.prev.x -= hit.rightX * hit.side * hit.tumble * w * h;
                        node.prev.z -= hit.rightZ * hit.side * hit.tumble * w * h;
                    }
                    // settleT and corpseSleeping are cleared after the kick.
                    opp.settleT = 0f;
                    opp.corpseSleeping = false;
                }
            if (_rival == null) _rival = FindAnyObjectByType<SwingRival>();
            var rival = _rival;
            // The rival is tested by position with no distance or wall check, and its hit has a
            // higher minimum power of 82.
            if (rival != null && rival.Takes && !rival.Down && rival.driverHitUntil <= now && PointInBody(rival.pos.x, rival.pos.z, StruckPad, StruckPad + 0.3f))
            {
                rival.driverHitUntil = now + 0.62f;
                float qx = rival.pos.x - _carW.x, qz = rival.pos.z - _carW.z;
                Shaped hit = Shape(qx, qz, dx, dz, speed, 20f, 82f, 620f, 11f, 13f, 44f, 25f, 0.078f, 9.5f);
                rival.Struck(hit.hx, hit.hz, hit.power, hit.up, SwingCarGore.Lethal(speed / U), rival.ChestPos / U, 0f);
                Tumble(rival.Rag, rival.pos.y, hit.rightX, hit.rightZ, hit.side, hit.tumble);
                rival.CarStruck(Car.root, _vel / U);
            }
            if (_combat == null && _motor != null) _combat = _motor.GetComponent<SwingCombat>();
            // Shake from speed alone, up to 0.5; it runs on every sub-step.
            if (_combat != null && speed > 20f) _combat.RaiseShake(Min(0.5f, 0.16f + speed / 900f));
        }

        /// <summary>
        /// Moves the car by dt in sub-steps of at most 0.75 units, up to 48 of them, resolving
        /// collisions after each; 150 u/s over 0.033 s gives 7 sub-steps.
        /// </summary>
        void MoveWorldSolid(float dt)
        {
            int steps = Clamp(CeilToInt(Sqrt(_vel.x * _vel.x + _vel.z * _vel.z) * dt / 0.75f), 1, 48);
            float sub = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                _carW.x += _vel.x * sub;
                _carW.z += _vel.z * sub;
                ResolveBuildings(ref _carW);
                // With dt of zero only buildings are resolved.
                if (dt > 0f)
                {
                    // AtTheWheel stays set while people and vehicles resolve, and finally clears
                    // it even on a throw.
                    SwingMorality.AtTheWheel = true;
                    try
                    {
                        // People are skipped while the car is high enough in a jump.
                        if (!SwingCarJumps.High(Car, 2.1f)) ResolvePeople();
                        ResolveVehicles();
                    }
                    finally { SwingMorality.AtTheWheel = false; }
                    ResolveLamps();
                    ResolveScenery();
                    // Buildings run again last, after lamp, prop and scenery pushes have moved the
                    // car.
                    ResolveBuildings(ref _carW);
                }
            }
        }

        /// <summary>
        /// Records the depth of each scenery collider the car overlaps as it is taken, instead of
        /// pushing.
        /// </summary>
        void NoteHandedIn()
        {
            _handedIn.Clear();
            if (Car == null || Car.root == null) return;
            _carW = Car.root.position * U;
            _notingHandedIn = true;
            ResolveScenery();
            _notingHandedIn = false;
        }

        void ResolveScenery()
        {
            if (Car == null || Car.root == null) return;
            // The probe is created once, hidden and never saved, as a trigger on layer 2, which
            // the overlap query excludes.
            if (_probe == null)
            {
                var go = new GameObject("~DriveProbe") { hideFlags = HideFlags.HideAndDontSave, layer = 2 };
                _probe = go.AddComponent<BoxCollider>();
                _probe.isTrigger = true;
            }
            // Half-height: body height in Unity units clamped to 0.9–1.7, less Clearance; a car 10
            // source units tall gives (1.479 − 0.35)/2 ≈ 0.565.
            float halfH = (Clamp(Car.kind.h / U, 0.9f, 1.7f) - Clearance) * 0.5f;
            Vector3 size = new Vector3(Car.kind.w / U, halfH * 2f, Car.kind.l / U);
            if (_probe.size != size) _probe.size = size;
            Quaternion rot = Quaternion.Euler(0f, Car.root.eulerAngles.y, 0f);
            // The probe sits at _carW horizontally and Clearance above the root vertically.
            Vector3 at = new Vector3(_carW.x / U, Car.root.position.y + Clearance + halfH, _carW.z / U);
            int seen = Physics.OverlapBoxNonAlloc(at, size * 0.5f, _over, rot, ~4, QueryTriggerInteraction.Ignore);
            // Colliders from the physics overlap come first, then registered ones near the box.
            int total = seen + NearUnseen(at, rot, size * 0.5f);
            for (int i = 0; i < total; i++)
            {
                Collider col = i < seen ? _over[i] : _nearUnseen[i - seen];
                if (col == null || !Scenery(col)) continue;
                // The push is flattened onto the ground plane and normalised, while depth stays
                // the full penetration.
                if (!Physics.ComputePenetration(_probe, at, rot, col, col.transform.position, col.transform.rotation, out Vector3 push, out float depth)) continue;
                push.y = 0f;
                float len = push.magnitude;
                if (len < 0.0001f || depth <= 0f) continue;
                push /= len;
                int id = col.GetInstanceID();
                if (_notingHandedIn)
                {
                    _handedIn[id] = depth;
                    continue;
                }
                if (_handedIn.TryGetValue(id, out float was))
                {
                    // For a collider present at entry only depth beyond the recorded one pushes; a
                    // shallower overlap lowers the allowance, so it only shrinks.
                    if (depth <= was) { _handedIn[id] = depth; continue; }
                    depth -= was;
                }
                // The car moves out by the depth plus 0.01 Unity units, scaled to source units,
                // and the probe follows for the next collider.
                _carW.x += push.x * (depth + 0.01f) * U;
                _carW.z += push.z * (depth + 0.01f) * U;
                at.x = _carW.x / U;
                at.z = _carW.z / U;
                float into = -(_vel.x * push.x + _vel.z * push.z);
                if (into <= 0f) continue;
                // Inward speed is reversed at 1.25 times, so 40 into a wall leaves 10 back out.
                float bounce = into * 1.25f;
                _vel.x += push.x * bounce;
                _vel.z += push.z * bounce;
                if (into > 25f)
                {
                    if (_combat == null && _motor != null) _combat = _motor.GetComponent<SwingCombat>();
                    if (_combat != null) _combat.RaiseShake(Min(0.7f, 0.18f + into / 220f));
                }
                // Logs each collider once when hit above 12 u/s inward, noting when nothing is
                // drawn on it, sharing the 40-entry cap with building hits.
                if (into > 12f && _toldOf.Count < 40 && _toldOf.Add(col.GetInstanceID()))
                    Debug.Log($"[SWING] drive · the car hit '{Named(col.transform)}' at {col.bounds.center.ToString("0.0")} m, {into / U:0.0} m/s into it"
                        + (col.GetComponentInParent<Renderer>() == null && col.GetComponentInChildren<Renderer>() == null ? " (nothing drawn on it)" : ""));
            }
        }

        /// <summary>
        /// Registers an extra solid collider for the car; it is filed into the grid on the next
        /// scenery query.
        /// </summary>
        public static void SolidToCar(Collider col)
        {
            if (col != null) _unseenPending.Add(col);
        }

        /// <summary>
        /// x fills the high 32 bits and z, as unsigned, the low 32 bits, so a negative z cannot
        /// overwrite x.
        /// </summary>
        static long UnseenKey(int x, int z) => (long)x << 32 | (uint)z;

        /// <summary>
        /// Builds an oriented box for a collider: box colliders keep their rotation and scale, any
        /// other kind uses its world bounds with world axes.
        /// </summary>
        static UnseenWall Unseen(Collider col)
        {
            var wall = new UnseenWall { col = col };
            var box = col as BoxCollider;
            if (box == null)
            {
                wall.box = col.bounds;
                wall.at = wall.box.center;
                wall.ax = Vector3.right;
                wall.ay = Vector3.up;
                wall.az = Vector3.forward;
                wall.half = wall.box.extents;
                return wall;
            }
            Transform t = box.transform;
            Vector3 half = box.size * 0.5f;
            Vector3 ex = t.TransformVector(half.x, 0f, 0f);
            Vector3 ey = t.TransformVector(0f, half.y, 0f);
            Vector3 ez = t.TransformVector(0f, 0f, half.z);
            wall.at = t.TransformPoint(box.center);
            // Half-extents are the lengths of the scaled axes, and each axis is normalised unless
            // its length is near zero.
            wall.half = new Vector3(ex.magnitude, ey.magnitude, ez.magnitude);
            wall.ax = wall.half.x > 1e-5f ? ex / wall.half.x : Vector3.right;
            wall.ay = wall.half.y > 1e-5f ? ey / wall.half.y : Vector3.up;
            wall.az = wall.half.z > 1e-5f ? ez / wall.half.z : Vector3.forward;
            // The world box used for filing covers the oriented box on each world axis.
            Vector3 reach = new Vector3(
                Abs(ex.x) + Abs(ey.x) + Abs(ez.x),
                Abs(ex.y) + Abs(ey.y) + Abs(ez.y),
                Abs(ex.z) + Abs(ey.z) + Abs(ez.z));
            wall.box = new Bounds(wall.at, reach * 2f);
            return wall;
        }

        /// <summary>
        /// Adds the wall's index to every grid cell its world box covers.
        /// </summary>
        static void FileUnseen(int i)
        {
            Bounds b = _unseen[i].box;
            int x0 = FloorToInt(b.min.x / UnseenCell), x1 = FloorToInt(b.max.x / UnseenCell);
            int z0 = FloorToInt(b.min.z / UnseenCell), z1 = FloorToInt(b.max.z / UnseenCell);
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    long key = UnseenKey(x, z);
                    if (!_unseenCells.TryGetValue(key, out var list))
                    {
                        list = new List<int>(4);
                        _unseenCells[key] = list;
                    }
                    list.Add(i);
                }
        }

        /// <summary>
        /// Files pending colliders, first compacting destroyed ones when the total passes
        /// _unseenSweepAt.
        /// </summary>
        static void FileUnseenPending()
        {
            // Compaction shifts indices, so the grid is rebuilt; the next threshold is twice the
            // current total, at least 64, so 64 walls plus one pending sweep once and then wait
            // until 130.
            if (_unseen.Count + _unseenPending.Count > _unseenSweepAt)
            {
                int kept = 0;
                for (int i = 0; i < _unseen.Count; i++)
                    if (_unseen[i].col != null) _unseen[kept++] = _unseen[i];
                _unseen.RemoveRange(kept, _unseen.Count - kept);
                _unseenCells.Clear();
                for (int i = 0; i < _unseen.Count; i++) FileUnseen(i);
                _unseenSweepAt = Max(64, 2 * (_unseen.Count + _unseenPending.Count));
            }
            for (int i = 0; i < _unseenPending.Count; i++)
            {
                Collider col = _unseenPending[i];
                if (col == null) continue;
                _unseen.Add(Unseen(col));
                FileUnseen(_unseen.Count - 1);
            }
            _unseenPending.Clear();
        }

        /// <summary>
        /// Returns how many registered colliders lie near an oriented query box, filling
        /// _nearUnseen with them.
        /// </summary>
        static int NearUnseen(Vector3 c, Quaternion rot, Vector3 half)
        {
            _nearUnseen.Clear();
            if (_unseenPending.Count > 0) FileUnseenPending();
            if (_unseen.Count == 0) return 0;
            Vector3 right = rot * Vector3.right;
            Vector3 fwd = rot * Vector3.forward;
            // World extent of the rotated box on x and z, for choosing cells.
            Vector3 reach = new Vector3(Abs(right.x) * half.x + Abs(fwd.x) * half.z, half.y, Abs(right.z) * half.x + Abs(fwd.z) * half.z);
            // Each wall is tested against the box's bounding sphere on the wall's own axes, which
            // can keep some that do not touch; ComputePenetration then drops those.
            float radius = half.magnitude;
            int x0 = FloorToInt((c.x - reach.x) / UnseenCell), x1 = FloorToInt((c.x + reach.x) / UnseenCell);
            int z0 = FloorToInt((c.z - reach.z) / UnseenCell), z1 = FloorToInt((c.z + reach.z) / UnseenCell);
            _unseenStamp++;
            for (int x = x0; x <= x1; x++)
                for (int z = z0; z <= z1; z++)
                {
                    if (!_unseenCells.TryGetValue(UnseenKey(x, z), out var list)) continue;
                    for (int l = 0; l < list.Count; l++)
                    {
                        UnseenWall wall = _unseen[list[l]];
                        // A wall met in an earlier cell of the same query is skipped.
                        if (wall.stamp == _unseenStamp) continue;
                        wall.stamp = _unseenStamp;
                        Vector3 d = c - wall.at;
                        if (Abs(Vector3.Dot(d, wall.ax)) > wall.half.x + radius) continue;
                        if (Abs(Vector3.Dot(d, wall.ay)) > wall.half.y + radius) continue;
                        if (Abs(Vector3.Dot(d, wall.az)) > wall.half.z + radius) continue;
                        Collider col = wall.col;
                        // Destroyed, disabled or inactive colliders are not returned.
                        if (col == null || !col.enabled || !col.gameObject.activeInHierarchy) continue;
                        _nearUnseen.Add(col);
                    }
                }
            return _nearUnseen.Count;
        }

        /// <summary>
        /// The transform's name with up to two parent names before it, for logs.
        /// </summary>
        static string Named(Transform t)
        {
            string name = t.name;
            for (int i = 0; i < 2 && t.parent != null; i++)
            {
                t = t.parent;
                name = t.name + "/" + name;
            }
            return name;
        }

        /// <summary>
        /// Decides which overlaps push the car: not its own parts or the player, not moving physics
        /// bodies, not park ground, lots, gate ramps, jump ramps, street props or what the lamp
        /// code ignores.
        /// </summary>
        bool Scenery(Collider col)
        {
            Transform t = col.transform;
            if (t.IsChildOf(Car.root) || _motor != null && t.IsChildOf(_motor.transform)) return false;
            Rigidbody body = col.attachedRigidbody;
            if (body != null && !body.isKinematic) return false;
            string name = t.name;
            if (name.StartsWith("ParkGround") || name.StartsWith("ParkLawns") || name.StartsWith("ParkPath") || name == "Lot" || name == "GateRamp") return false;
            if (SwingCarJumps.Rides(col)) return false;
            if (col.GetComponentInParent<SwingStreetProp>() != null) return false;
            if (SwingLampImpacts.CarIgnores(col)) return false;
            return true;
        }

        /// <summary>
        /// Lamps, street props and breakables each resolve against the car; street props see a mass
        /// of at least 800.
        /// </summary>
        void ResolveLamps()
        {
            float speed = Sqrt(_vel.x * _vel.x + _vel.z * _vel.z);
            SwingLampImpacts.ResolveCar(ref _carW, ref _vel, _yaw, Car.kind.w * 0.5f, Car.kind.l * 0.5f, speed, Car.kind.h);
            SwingStreetProps.ResolveDrivenCar(ref _carW, ref _vel, _yaw, Car.kind.w * 0.5f, Car.kind.l * 0.5f, Max(800f, Car.kind.m));
            // Breakables are swept with a box of half the width, 40% of the height and half the
            // length, centred 30% up.
            if (Car.root != null)
                SwingBreakable.CarSweep(
                    Car.root.position + Vector3.up * (Car.kind.h * 0.3f / U),
                    Car.root.rotation,
                    new Vector3(Car.kind.w * 0.5f, Car.kind.h * 0.4f, Car.kind.l * 0.5f) / U,
                    new Vector3(_vel.x, 0f, _vel.z) / U);
        }

        /// <summary>
        /// Pushes the car out of the first overlapping city building box, if any, and bounces its
        /// velocity off that face.
        /// </summary>
        void ResolveBuildings(ref Vector3 w)
        {
            float hw = Car.kind.w * 0.5f, hl = Car.kind.l * 0.5f;
            float c = Cos(_yaw), s = Sin(_yaw);
            var boxes = SwingCityBoxes.Boxes;
            // Only boxes the city grid lists near the car are checked.
            var near = SwingCityBoxes.OrderedNearBoxes(w.x, w.z, hw + hl);
            for (int i = 0; i < near.Count; i++)
            {
                int index = near[i];
                var box = boxes[index];
                // The car passes over boxes whose top is more than 2 units below it, and under
                // raised boxes whose base is above its roof.
                if (w.y > box.top + 2f) continue;
                if (box.baseY > 0f && w.y + Car.kind.h < box.baseY) continue;
                float bw = box.w * 0.5f, bd = box.d * 0.5f;
                float dx = box.x - w.x, dz = box.z - w.z;
                float reach = hw + hl + bw + bd;
                if (dx * dx + dz * dz > reach * reach) continue;
                float depth = float.PositiveInfinity, nx = 0f, nz = 0f;
                bool overlaps = true;
                // Four candidate axes: world x and z for the box, then the car's length and
                // lateral axes; the least overlap picks the push.
                for (int axis = 0; axis < 4; axis++)
                {
                    float ux, uz;
                    switch (axis)
                    {
                        case 0: ux = 1f; uz = 0f; break;
                        case 1: ux = 0f; uz = 1f; break;
                        case 2: ux = s; uz = c; break;
                        default: ux = c; uz = -s; break;
                    }
                    float carReach = Abs(s * ux + c * uz) * hl + Abs(c * ux - s * uz) * hw;
                    float boxReach = Abs(ux) * bw + Abs(uz) * bd;
                    float gap = Abs(dx * ux + dz * uz) - (carReach + boxReach);
                    if (gap > 0f) { overlaps = false; break; }
                    if (-gap < depth) { depth = -gap; nx = ux; nz = uz; }
                }
                if (!overlaps) continue;
                if (dx * nx + dz * nz < 0f) { nx = -nx; nz = -nz; }
                // Pushed out by the overlap plus 0.04.
                w.x -= nx * (depth + 0.04f);
                w.z -= nz * (depth + 0.04f);
                float into = _vel.x * nx + _vel.z * nz;
                if (into > 12f && _toldOf.Count < 40 && _toldOf.Add(-1 - index))
                    Debug.Log($"[SWING] drive · the car hit building box {index} at ({box.x / U:0.0}, {box.z / U:0.0}) m, {box.w / U:0.0} x {box.d / U:0.0} m, {box.top / U:0} m tall, {into / U:0.0} m/s into it");
                // Inward speed is removed at 115% and the rest damped by 14%: 40 u/s straight in
                // leaves about 5 u/s back out, a jolt of about 45 that Step counts as a crash.
                if (into > 0f)
                {
                    _vel.x -= nx * into * 1.15f;
                    _vel.z -= nz * into * 1.15f;
                    _vel.x *= 0.86f;
                    _vel.z *= 0.86f;
                }
                // One box per call; MoveWorldSolid calls this twice per sub-step and Step adds a
                // zero-time pass.
                return;
            }
        }

        /// <summary>
        /// A registered collider with its oriented box and the world box used for grid filing.
        /// </summary>
        sealed class UnseenWall
        {
            public Collider col;
            public Bounds box;
            public Vector3 at;
            public Vector3 ax;
            public Vector3 ay;
            public Vector3 az;
            public Vector3 half;
            /// <summary>
            /// The last NearUnseen query that tested this wall.
            /// </summary>
            public int stamp;
        }

        /// <summary>
        /// Result of Shape: unit push direction, power, lift and tumble, the struck side as ±1, and
        /// the lateral axis for Tumble.
        /// </summary>
        struct Shaped
        {
            public float hx;
            public float hz;
            public float power;
            public float up;
            public float tumble;
            public float side;
            public float rightX;
            public float rightZ;
        }
    }
}
