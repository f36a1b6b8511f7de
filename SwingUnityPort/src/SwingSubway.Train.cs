/*
 * Runs a subway train between stations as a static phase machine. Advance steps through docking,
 * door chime and close, departure, transit, arrival and door opening, and Journey turns the
 * current phase and its elapsed time into a distance along the run, which OffsetAt maps to a
 * signed track offset for every rig. While the doors close, Board checks whether the player body
 * is inside a rig. CarryRider then moves that body with the car each step, and Handoff moves the
 * rider to the destination rig when the run passes the cut point. A separate held mode, entered by
 * Hold and left by DriveOn or LetItGo, parks a train in the tunnel and takes its speed and doors
 * from RunHeld and HeldDoorsShut. All of this state is static and shared, and OnEnable makes the
 * latest enabled instance the one that static calls act through.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UV = UnityEngine.Vector2;

namespace Swing.UnityPort
{
    public sealed partial class SwingSubwayTrain : MonoBehaviour
    {
        /// <summary>
        /// Upper bound on a docked wait: DwellOver ends the dwell once this many seconds pass, even
        /// if nobody boards or stands in a hall.
        /// </summary>
        public static float DwellSeconds = 7f;

        /// <summary>
        /// One rig per station; a rig's index serves as its station number in Board, Hold and
        /// RigOf.
        /// </summary>
        private static readonly List<Rig> _rigs = new List<Rig>(4);
        /// <summary>
        /// The line starts docked with its doors fully open (1 = open, 0 = shut).
        /// </summary>
        private static Phase _phase = Phase.Docked;
        private static float _doorOpen = 1f;
        /// <summary>
        /// Station step for the next boarding, +1 or -1; Board reverses it at either end of the
        /// line.
        /// </summary>
        private static int _dir = 1;
        /// <summary>
        /// Direction of travel along the rig's local z, applied to every offset by OffsetAt and set
        /// from the z order of the two stations.
        /// </summary>
        private static int _sign = 1;
        private static bool _leavesDirty = true;
        /// <summary>
        /// Index of the train parked by Hold, or -1 when none; LetItGo copies it into the halt
        /// index before clearing it.
        /// </summary>
        private static int _heldRig = -1;
        private static int _haltRig = -1;

        /// <summary>
        /// Set by TakeOver and reset to -1 by GiveBack and by the load-time reset in FreshHeld.
        /// </summary>
        public static int JobTrain { get; private set; } = -1;
        public static bool BroughtHimIn { get; private set; }

        /// <summary>
        /// Local position each car group had the first time ShiftCar touched it, so every later
        /// shift is measured from that home and not from the last shift.
        /// </summary>
        private static readonly Dictionary<Transform, Vector3> _carHome = new Dictionary<Transform, Vector3>(8);
        /// <summary>
        /// Light children that CarLit switched off itself; switching back on only reactivates
        /// these.
        /// </summary>
        private static readonly HashSet<Transform> _litOut = new HashSet<Transform>();

        private static readonly Dictionary<SwingSeat, Rig> _seatRig = new Dictionary<SwingSeat, Rig>(288);
        private static readonly List<float> _placeZ = new List<float>(16);
        private static int _placeCount = 32;
        private static readonly Dictionary<int, Mesh> _placeMeshes = new Dictionary<int, Mesh>(8);

        private float _drawnSlide = float.NaN;
        private float _screechAt = -1f;

        private static readonly System.Collections.Generic.Dictionary<UnityEngine.Transform, System.Collections.Generic.List<SwingCarGlass>> _trainPanes =
            new System.Collections.Generic.Dictionary<Transform, List<SwingCarGlass>>(4);
        static readonly SwingBystanders.Outfit Operator = new SwingBystanders.Outfit
        {  head = 13_010_527, chest=2_042_436, pelvis=1_447_964, arms=2_042_436, hands=13_010_527, legs=1_447_964, feet=1_118_483, hair=1_315_087 };
        private static readonly List<CarCut> _carCuts = new List<CarCut>(9);

        /// <summary>
        /// True when the player body, scaled by U into the rigs' units, is inside a hall box around
        /// any rig: 3 below the floor to 3 above the ceiling, and 6 beyond the hall's half width
        /// and half depth. DwellOver uses it to close the doors early.
        /// </summary>
        private bool InAHall()
        {
            if (!_rb) return false;
            Vector3 pos = _rb.position * U;
            foreach (Rig rig in _rigs)
            {
                if (pos.y > rig.floorY - 3f && pos.y < rig.ceilY + 3f &&
                    Mathf.Abs(pos.x - rig.origin.x) < rig.hallHalfW + 6f &&
                    Mathf.Abs(pos.z - rig.origin.z) < rig.hallHalfD + 6f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds dt to the phase clock, then runs up to 8 phase steps. A phase that finishes hands
        /// its leftover time to the next phase through Enter and continues, so one large dt can
        /// pass through several short phases. A phase still running returns. Example: in Chime with
        /// _t 0.8 and dt 0.5, _t becomes 1.3, Closing starts at 0.4, the doors stand at 1 - 0.4/0.6
        /// ≈ 0.33, and the call returns.
        /// </summary>
        private void Advance(float dt)
        {
            _t += dt;
            for (int step = 0; step < 8; step++)
            {
                switch (_phase)
                {
                    case Phase.Docked:
                        _doorOpen = 1f;
                        // Docked drops any leftover time by entering Chime at 0, so the chime
                        // always plays its full 0.9 s.
                        if (DwellOver(dt)) Enter(Phase.Chime, 0f);
                        return;
                    case Phase.Chime:
                        _doorOpen = 1f;
                        if (_t < 0.9f) return;
                        Enter(Phase.Closing, _t - 0.9f);
                        continue;
                    case Phase.Closing:
                        // Board is tried on every closing step until someone is found, so a player
                        // who steps in while the doors are closing still rides.
                        if (!_riding) Board();
                        _doorOpen = 1f - Mathf.Clamp01(_t / 0.6f);
                        if (_t < 0.6f) return;
                        _doorOpen = 0f;
                        Enter(Phase.Depart, _t - 0.6f);
                        continue;
                    case Phase.Depart:
                        if (_t < RampSeconds) return;
                        // A zero transit time skips the cruise section and goes straight from the
                        // departure ramp to the arrival ramp.
                        Enter(TransitSeconds > 0f ? Phase.Transit : Phase.Arrive, _t - RampSeconds);
                        continue;
                    case Phase.Transit:
                        if (_t < TransitSeconds) return;
                        Enter(Phase.Arrive, _t - TransitSeconds);
                        continue;
                    case Phase.Arrive:
                        if (_t < RampSeconds) return;
                        Enter(Phase.Opening, _t - RampSeconds);
                        continue;
                    case Phase.Opening:
                        _doorOpen = Mathf.Clamp01(_t / 0.6f);
                        if (_t < 0.6f) return;
                        _doorOpen = 1f;
                        Enter(Phase.Docked, 0f);
                        // Alight runs after the phase is already Docked, so it sees the train at
                        // the destination with the doors open.
                        Alight();
                        return;
                    // Halt and Held have their own steppers and never chain into another phase
                    // inside this loop.
                    case Phase.Halt:
                        StepHalt(dt);
                        return;
                    case Phase.Held:
                        StepHeld(dt);
                        return;
                    case Phase.Resume:
                        _doorOpen = 0f;
                        if (_t < _resumeFor) return;
                        Enter(Phase.Opening, _t - _resumeFor);
                        continue;
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// Setting the phase and restarting its clock happen together. Docked clears the aboard
        /// timer so each dwell counts afresh, Opening calls CameIn to consume a driven arrival, and
        /// Heard is told of every phase change.
        /// </summary>
        private void Enter(Phase p, float t)
        {
            _phase = p;
            _t = t;
            if (p == Phase.Docked) _aboardFor = 0f;
            if (p == Phase.Opening) CameIn();
            Heard(p);
        }

        /// <summary>
        /// Checks run in order. A driven-in rider who is still aboard within HeldDoors keeps the
        /// doors open. Otherwise the dwell ends once someone has been aboard without a break for
        /// 0.9 s, because _aboardFor drops to 0 whenever they leave. After that the DwellSeconds
        /// limit applies, and then, from 3 s on, any player standing in a hall ends it.
        /// </summary>
        private bool DwellOver(float dt)
        {
            bool aboard = InsideACar(out Rig _);
            if (HoldingForHim(aboard)) return false;
            _aboardFor = aboard ? _aboardFor + dt : 0f;
            if (aboard && _aboardFor >= 0.9f) return true;
            if (_t >= DwellSeconds) return true;
            return _t >= 3f && InAHall();
        }

        /// <summary>
        /// Distance along the run, from 0 at the start station to 2 × CutOut at the destination.
        /// Depart eases in with ramp·k³(2−k), which reaches exactly ramp at k = 1; for example, k =
        /// 0.5 gives 0.125 × 1.5 = 0.1875 of ramp. Transit adds Cruise per second, and Arrive
        /// mirrors the departure curve backwards from 2 × CutOut.
        /// </summary>
        private static float Journey()
        {
            float cut = CutOut;
            float ramp = RampOut;
            switch (_phase)
            {
                case Phase.Depart:
                {
                    float k = Mathf.Clamp01(_t / RampSeconds);
                    return ramp * k * k * k * (2f - k);
                }
                case Phase.Transit:
                    // The cap stops transit at the point where the arrival curve begins, so a long
                    // transit cannot overshoot it.
                    return Mathf.Min(ramp + Cruise * _t, 2f * cut - ramp);
                case Phase.Arrive:
                {
                    float k = 1f - Mathf.Clamp01(_t / RampSeconds);
                    return 2f * cut - ramp * k * k * k * (2f - k);
                }
                case Phase.Held:
                    return Mathf.Min(_heldJ, 2f * cut);
                case Phase.Opening:
                    return 2f * cut;
                // Halt follows constant deceleration, s = v·t − a·t²/2, with time frozen at
                // _haltStop so the position stops growing once the train stops. LetItGo zeroes all
                // three values, so the position stays at _haltJ.
                case Phase.Halt:
                {
                    float s = Mathf.Min(_t, _haltStop);
                    return Mathf.Min(2f * cut, _haltJ + _haltV * s - 0.5f * _haltA * s * s);
                }
                case Phase.Resume:
                {
                    // Smoothstep k²(3−2k) from _resumeFrom to 2 × CutOut over _resumeFor seconds;
                    // the 0.01 floor avoids a division by zero.
                    float k = Mathf.Clamp01(_t / Mathf.Max(0.01f, _resumeFor));
                    return _resumeFrom + (2f * cut - _resumeFrom) * k * k * (3f - 2f * k);
                }
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Before the cut, the offset grows from 0 as the departing rig moves out. Past the cut, j
        /// − 2·cut is negative and rises to 0 at arrival, so the position is measured back from the
        /// destination rig. For example, with cut = 100 and j = 150, the offset is −50 times _sign.
        /// </summary>
        private static float OffsetAt(float j)
        {
            float cut = CutOut;
            return _sign * (j < cut ? j : j - 2f * cut);
        }

        private static float TrackOffset() => OffsetAt(Journey());

        /// <summary>
        /// Puts the offset on the local z axis of the rig's parent, divided by U to convert units.
        /// A rig with no parent gets the local vector unchanged.
        /// </summary>
        private static Vector3 RigAt(Rig r, float offSource)
        {
            Vector3 local = new Vector3(0f, 0f, offSource / U);
            if (!r.root.parent) return local;
            return r.root.parent.TransformPoint(local);
        }

        /// <summary>
        /// Uses a tighter box than StillAboard: from 1.5 below the floor up to the roof top, within
        /// 0.4 beyond the half width, and within halfLen of the car centre shifted by the current
        /// offset. The first rig that matches is returned.
        /// </summary>
        private bool InsideACar(out Rig which)
        {
            which = null;
            if (!_rb) return false;
            Vector3 pos = _rb.position * U;
            float off = TrackOffset();
            foreach (Rig rig in _rigs)
            {
                if (pos.y < rig.floorY - 1.5f || pos.y > rig.topY) continue;
                if (Mathf.Abs(pos.x - rig.origin.x) > rig.halfWide + 0.4f) continue;
                if (Mathf.Abs(pos.z - (rig.origin.z + off)) > rig.halfLen) continue;
                which = rig;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Records the boarding station and picks the next one with _dir. At the end of the line
        /// the clamp returns the same index, so the direction flips and the next station is picked
        /// again. For example, with three rigs at station 2 and _dir = 1, the clamp gives 2, _dir
        /// becomes −1, and the next station is 1.
        /// </summary>
        private void Board()
        {
            _riding = InsideACar(out Rig rig);
            Riding = _riding;
            _ridden = _riding ? rig : null;
            if (!_riding) return;
            _atStation = rig.index;
            int next = Mathf.Clamp(_atStation + _dir, 0, _rigs.Count - 1);
            if (next == _atStation)
            {
                _dir = -_dir;
                next = Mathf.Clamp(_atStation + _dir, 0, _rigs.Count - 1);
            }
            Destination = next;
            Rig target = _rigs[Mathf.Clamp(Destination, 0, _rigs.Count - 1)];
            // With a single rig the target is the boarding rig itself, so _sign is left as it was.
            if (target != rig) _sign = target.origin.z >= rig.origin.z ? 1 : -1;
            Debug.Log(string.Format("[SWING] subway · passenger aboard at station {0}, ", _atStation) +
                      string.Format("bound for {0}, {1:0.#} s doors to doors", Destination, RideSeconds));
        }

        /// <summary>
        /// Only a rider updates the current station, but the riding state is always cleared.
        /// </summary>
        private void Alight()
        {
            if (_riding)
            {
                _atStation = Destination;
                Debug.Log(string.Format("[SWING] subway · arrived at station {0}", _atStation));
            }
            LetGo();
        }

        private void LetGo()
        {
            _riding = false;
            Riding = false;
            _ridden = null;
        }

        /// <summary>
        /// First checks, using the previous step's offset, that the rider is still near the car. At
        /// the cut it hands off before computing the carry, so the velocity comes from the new
        /// rig's displacement between the two offsets over dt. A rider seated on the current rig,
        /// or on the rig just left at a cut, is carried by seat along with the handoff shift.
        /// Anyone else is kept between the side walls, except while the doors open.
        /// </summary>
        private void CarryRider(float offWasHere, float offWas, float offNow, bool cut, float dt)
        {
            if (!_riding || _ridden == null || !_rb || !_ridden.body) return;
            if (!StillAboard(_ridden, offWasHere))
            {
                Debug.Log("[SWING] subway · passenger no longer aboard — let go");
                LetGo();
                return;
            }
            // Handoff replaces _ridden, so the rig before the handoff is kept to match a seat
            // found on it.
            Rig before = _ridden;
            if (cut) Handoff();
            Vector3 carry = (RigAt(_ridden, offNow) - RigAt(_ridden, offWas)) / dt;
            if (SeatedIn(out Rig seatedRig, out int seat) &&
                (seatedRig == _ridden || cut && seatedRig == before))
            {
                Rig rig = _ridden;
                if (seat < rig.kit.seats.Count)
                {
                    CarrySeated(rig, seat, offWas, offNow, cut ? _cutShift : Vector3.zero, rig.kit.seats[seat]);
                    SwingPlatformCarry.Carry(_rb, carry, _ridden.body, _ridden.anchorLocal);
                    return;
                }
            }
            if (_phase != Phase.Opening) carry += Confine(dt);
            SwingPlatformCarry.Carry(_rb, carry, _ridden.body, _ridden.anchorLocal);
        }

        /// <summary>
        /// The shift is the difference between the two rig origins, minus 2·_sign·CutOut along z,
        /// because the offset jumps by that amount at the cut. For example, with origins 0 and 400
        /// and a cut of 200, the z shift is 0: both moving cars stand at 200. The motor forgets its
        /// safe position so it does not pull the body back.
        /// </summary>
        private void Handoff()
        {
            Rig from = _ridden;
            Rig to = _rigs[Mathf.Clamp(Destination, 0, _rigs.Count - 1)];
            Vector3 shift = new Vector3(
                to.origin.x - from.origin.x,
                to.origin.y - from.origin.y,
                to.origin.z - from.origin.z - 2f * _sign * CutOut) / U;
            _rb.position += shift;
            _cutShift = shift;
            if (_motor) _motor.ForgetSafePosition();
            _ridden = to;
            CrewHandoff(from, to);
        }

        /// <summary>
        /// The 14-unit margin on every side releases the rider only once they are well clear of the
        /// car.
        /// </summary>
        private bool StillAboard(Rig r, float offSource)
        {
            Vector3 pos = _rb.position * U;
            return pos.y > r.floorY - 14f && pos.y < r.topY + 14f &&
                   Mathf.Abs(pos.x - r.origin.x) < r.halfWide + 14f &&
                   Mathf.Abs(pos.z - (r.origin.z + offSource)) < r.halfLen + 14f;
        }

        /// <summary>
        /// Limits camera distance along dir inside a ridden car. It returns the distance to the
        /// side-wall plane, clamped to 0..most. The wall sits 2 inside halfWide, and the plane is
        /// never nearer the centre than the focus. For example, with half = 1, radius = 0.2, across
        /// = 0 and dir.x = 0.5, the wall is at 0.8 and the result is 1.6, clamped to most.
        /// </summary>
        public static float LensRoom(Vector3 focus, Vector3 dir, float most, float radius)
        {
            Rig rig = _ridden;
            if (!Riding || rig == null || Mathf.Abs(dir.x) < 1e-5f) return most;
            float half = (rig.halfWide - 2f) / U;
            float across = focus.x - rig.origin.x / U;
            float height = focus.y * U;
            if (Mathf.Abs(across) > half || height < rig.floorY || height > rig.topY) return most;
            float wall = Mathf.Max(Mathf.Abs(across), half - radius);
            return Mathf.Clamp((Mathf.Sign(dir.x) * wall - across) / dir.x, 0f, most);
        }

        /// <summary>
        /// Acts only when the rider is beyond innerHalf from the car centre line. It zeroes outward
        /// x velocity and returns an inward x velocity that closes 1 − e^(−15·dt) of the gap in
        /// this step, about 26 % at dt = 0.02.
        /// </summary>
        private Vector3 Confine(float dt)
        {
            Rig rig = _ridden;
            float across = _rb.position.x * U - rig.origin.x;
            if (Mathf.Abs(across) <= rig.innerHalf) return Vector3.zero;
            float side = Mathf.Sign(across);
            Vector3 v = _rb.linearVelocity;
            if (v.x * side > 0f)
            {
                v.x = 0f;
                _rb.linearVelocity = v;
            }
            return new Vector3((side * rig.innerHalf - across) / U * (1f - Mathf.Exp(-15f * dt)) / dt, 0f, 0f);
        }

        /// <summary>
        /// Runs at subsystem registration so the held-mode statics start fresh on each play
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshHeld()
        {
            _heldRunRate = _heldRunTo = _heldRunV = 0f;
            _heldShut = false;
            JobTrain = -1;
            _carHome.Clear();
            _litOut.Clear();
        }

        /// <summary>
        /// The target speed is clamped to at least 0 and scaled by U. A non-positive duration
        /// applies it at once and clears _swayKnown. Otherwise the rate is set so the change takes
        /// about `seconds`, before StepHeld's easing.
        /// </summary>
        public static void RunHeld(float metresPerSecond, float seconds)
        {
            _heldRunTo = Mathf.Max(0f, metresPerSecond) * U;
            if (seconds <= 0f)
            {
                _heldRunV = _heldRunTo;
                _heldRunRate = 0f;
                _swayKnown = false;
                return;
            }
            _heldRunRate = Mathf.Abs(_heldRunTo - _heldRunV) / seconds;
        }

        /// <summary>
        /// Reports held speed back in metres per second, and 0 outside the held phase.
        /// </summary>
        public static float HeldRun => _phase != Phase.Held ? 0f : _heldRunV / U;

        public static int HeldSign => _sign;

        /// <summary>
        /// Sets only the target unless `now` is passed while held; then the doors snap and
        /// _leavesDirty is set. Otherwise StepHeld moves the doors over 0.6 s.
        /// </summary>
        public static void HeldDoorsShut(bool shut, bool now = false)
        {
            _heldShut = shut;
            if (now && _phase == Phase.Held)
            {
                _doorOpen = shut ? 0f : 1f;
                _leavesDirty = true;
            }
        }

        /// <summary>
        /// Moves speed toward its target at the set rate times a factor from 0.35 to 1.25. The
        /// factor depends on how close the speed is, relative to 0.6 s of change at that rate. For
        /// example, with rate 10 and 3 to go, near = 3/6 = 0.5 and the factor is 0.8. Once within
        /// 0.01 it snaps to the target and clears the rate.
        /// </summary>
        private static void StepHeld(float dt)
        {
            if (_heldRunRate <= 0f)
            {
                _heldRunV = _heldRunTo;
            }
            else
            {
                float near = Mathf.Clamp01(Mathf.Abs(_heldRunTo - _heldRunV) / Mathf.Max(1f, _heldRunRate * 0.6f));
                _heldRunV = Mathf.MoveTowards(_heldRunV, _heldRunTo, _heldRunRate * dt * Mathf.Lerp(0.35f, 1.25f, near));
                if (Mathf.Abs(_heldRunTo - _heldRunV) < 0.01f)
                {
                    _heldRunV = _heldRunTo;
                    _heldRunRate = 0f;
                }
            }
            _doorOpen = Mathf.MoveTowards(_doorOpen, _heldShut ? 0f : 1f, dt / 0.6f);
        }

        /// <summary>
        /// Clears the crew on the rig with the matching index when the train is taken over.
        /// </summary>
        public static void TakeOver(int index)
        {
            JobTrain = index;
            foreach (Rig rig in _rigs)
                if (rig.index == index) ClearCrew(rig);
        }

        public static void GiveBack()
        {
            JobTrain = -1;
        }

        /// <summary>
        /// 8100 is 90², so this compares against 90 units without taking a square root.
        /// </summary>
        private bool HeldNear()
        {
            Rig rig = RigOf(_heldRig);
            if (rig != null && _cam)
                return (TrainAt(rig) - _cam.position).sqrMagnitude < 8100f;
            return false;
        }

        public static bool DoorsHeld => _doorsForHim;

        private void OnEnable()
        {
            _live = this;
        }

        /// <summary>
        /// Consumes the driven flag once per arrival. Only a rider who is still aboard is marked as
        /// brought in and gets the doors held for them.
        /// </summary>
        private void CameIn()
        {
            if (!_driven) return;
            _driven = false;
            if (!_riding) return;
            BroughtHimIn = true;
            _doorsForHim = true;
        }

        /// <summary>
        /// Once the rider is off or HeldDoors has passed, the flag is cleared, so later dwells
        /// behave normally.
        /// </summary>
        private static bool HoldingForHim(bool aboard)
        {
            if (!_doorsForHim) return false;
            if (aboard && _t < HeldDoors) return true;
            _doorsForHim = false;
            return false;
        }

        private static void ForgetHim()
        {
            _driven = false;
            _doorsForHim = false;
            BroughtHimIn = false;
        }

        public static void Unboard()
        {
            if (_live != null) _live.LetGo();
        }

        /// <summary>
        /// Skips rigs whose root transform has been destroyed.
        /// </summary>
        private static Rig RigOf(int index)
        {
            foreach (Rig rig in _rigs)
                if (rig.index == index && rig.root) return rig;
            return null;
        }

        /// <summary>
        /// A line needs at least two rigs, a station spec with a train, and a live rig at index 0.
        /// </summary>
        public static bool HasLine =>
            _rigs.Count > 1 && SwingSubway.Spec != null && SwingSubway.Spec.train != null && RigOf(0) != null;

        public static int HeldTrain => _phase != Phase.Held ? -1 : _heldRig;

        /// <summary>
        /// Needs live rigs at index and index + 1, no current rider, and an active root. It parks
        /// the train 1 unit short of the rig's runOut, with a floor of 0, and moves every rig root
        /// and body to that offset. It then syncs transforms so physics sees the new positions in
        /// the same frame.
        /// </summary>
        public static bool Hold(int index)
        {
            Rig here = RigOf(index);
            Rig next = RigOf(index + 1);
            if (here == null || next == null || Riding) return false;
            if (!here.root.gameObject.activeInHierarchy) return false;
            _dir = 1;
            _sign = next.origin.z >= here.origin.z ? 1 : -1;
            _heldJ = Mathf.Max(0f, here.runOut - 1f);
            _heldRig = index;
            _resuming = false;
            _openForHim = false;
            _haltRig = -1;
            ForgetHim();
            _phase = Phase.Held;
            _t = 0f;
            _doorOpen = 1f;
            _heldRunRate = _heldRunTo = _heldRunV = 0f;
            _heldShut = false;
            _journey = _heldJ;
            float off = OffsetAt(_heldJ);
            foreach (Rig rig in _rigs)
            {
                if (!rig.root) continue;
                Vector3 at = RigAt(rig, off);
                rig.root.position = at;
                if (rig.body) rig.body.position = at;
            }
            Physics.SyncTransforms();
            Debug.Log(string.Format("[SWING] subway · train {0} held in the tunnel, {1:0} m out", index, _heldJ / U));
            return true;
        }

        /// <summary>
        /// Needs the held phase and the player inside the held rig. It marks the player as riding
        /// to the next station and switches to Resume with the doors shut. Resume lasts at least 3
        /// s and otherwise scales with the remaining distance over Cruise; for example, RampSeconds
        /// 4, cut 100, held at 20 and Cruise 30 give 4·180/30 = 24 s. The driven flag makes the
        /// following Opening hold the doors for the rider.
        /// </summary>
        public static bool DriveOn()
        {
            Rig here = RigOf(_heldRig);
            Rig next = RigOf(_heldRig + 1);
            if (_phase != Phase.Held || _live == null || here == null || next == null) return false;
            if (!_live.InsideACar(out Rig inside) || inside != here) return false;
            ForgetHim();
            _heldRunRate = _heldRunTo = _heldRunV = 0f;
            _heldShut = false;
            _driven = true;
            _live._riding = true;
            Riding = true;
            _ridden = here;
            _atStation = here.index;
            Destination = next.index;
            _doorOpen = 0f;
            _resumeFrom = _heldJ;
            _resumeFor = Mathf.Max(3f, RampSeconds * (2f * CutOut - _heldJ) / Mathf.Max(1f, Cruise));
            _phase = Phase.Resume;
            _t = 0f;
            _heldRig = -1;
            SwingSfx.Subway("subway_depart", TrainAt(here), 24f);
            return true;
        }

        /// <summary>
        /// Switches to Halt from the held position with zero speed and deceleration, so Journey
        /// keeps returning the held distance.
        /// </summary>
        public static void LetItGo()
        {
            if (_phase != Phase.Held) return;
            _haltRig = _heldRig;
            _haltJ = _heldJ;
            _haltV = 0f;
            _haltA = 0f;
            _haltStop = 0f;
            _resuming = false;
            _openForHim = false;
            _heldRig = -1;
            _heldRunRate = _heldRunTo = _heldRunV = 0f;
            _heldShut = false;
            _phase = Phase.Halt;
            _t = 0f;
        }

        /// <summary>
        /// A point in the held train. The car's z from CarZ, or the rig origin when car is
        /// negative, is combined with the rig origin and floor, divided by U, and added to the held
        /// offset from RigAt.
        /// </summary>
        public static Vector3 HeldPoint(int index, int car, float x, float y, float z)
        {
            Rig rig = RigOf(index);
            if (rig == null) return Vector3.zero;
            float along = car >= 0 ? SwingSubway.Spec.train.CarZ(car) + z : z;
            Vector3 local = new Vector3(rig.origin.x + x, rig.origin.y + rig.floorY + y, rig.origin.z + along) / U;
            return RigAt(rig, _sign * _heldJ) + local;
        }

        /// <summary>
        /// The same point at the station with no train offset, mapped through the rig's parent when
        /// there is one.
        /// </summary>
        public static Vector3 StationPoint(int index, float x, float y, float z)
        {
            Rig rig = RigOf(index);
            if (rig == null) return Vector3.zero;
            Transform parent = rig.root.parent;
            Vector3 local = new Vector3(rig.origin.x + x, rig.origin.y + rig.floorY + y, rig.origin.z + z) / U;
            if (!parent) return local;
            return parent.TransformPoint(local);
        }

        public static Transform TrainRoot(int index) => RigOf(index)?.root;

        /// <summary>
        /// Returns a point local to the rig's parent with no train offset applied.
        /// </summary>
        public static Vector3 TrainLocal(int index, int car, float x, float y, float z)
        {
            Rig rig = RigOf(index);
            if (rig == null) return Vector3.zero;
            return new Vector3(rig.origin.x + x, rig.origin.y + rig.floorY + y,
                               rig.origin.z + SwingSubway.Spec.train.CarZ(car) + z) / U;
        }

        /// <summary>
        /// Car groups are children named Car1, Car2 and so on, while car is 0-based.
        /// </summary>
        private static Transform CarGroup(int index, int car)
        {
            Rig rig = RigOf(index);
            if (rig == null) return null;
            return rig.root.Find("Car" + (car + 1));
        }

        /// <summary>
        /// Moves a car along its local z relative to its recorded home. It returns early when the
        /// car is already within 1e-4 of the target. The replay touch runs before and after the
        /// move.
        /// </summary>
        internal static bool ShiftCar(int index, int car, float metres)
        {
            Transform group = CarGroup(index, car);
            if (group == null) return false;
            if (!_carHome.TryGetValue(group, out Vector3 home))
            {
                home = group.localPosition;
                _carHome[group] = home;
            }
            Vector3 to = home + Vector3.forward * metres;
            if ((group.localPosition - to).sqrMagnitude < 1e-8f) return true;
            SwingReplay.Touch(group);
            group.localPosition = to;
            SwingReplay.Touch(group);
            return true;
        }

        /// <summary>
        /// A car never shifted has no recorded home and reports 0.
        /// </summary>
        internal static float CarShift(int index, int car)
        {
            Transform group = CarGroup(index, car);
            if (group == null || !_carHome.TryGetValue(group, out Vector3 home)) return 0f;
            return group.localPosition.z - home.z;
        }

        /// <summary>
        /// Falls back to 3 cars when no train spec is loaded.
        /// </summary>
        internal static void CarsHome(int index)
        {
            SwingStationSpec.Train train = SwingSubway.Spec != null ? SwingSubway.Spec.train : null;
            int count = train != null ? train.carCount : 3;
            for (int car = 0; car < count; car++)
                ShiftCar(index, car, 0f);
        }

        internal static Transform CarBody(int index, int car)
        {
            Rig rig = RigOf(index);
            if (rig == null || rig.kit == null) return null;
            foreach (Car c in rig.kit.cars)
                if (c.index == car) return c.body;
            return null;
        }

        /// <summary>
        /// Only the Lamps, CarLight and DoorLamps children are affected. Turning off skips children
        /// already inactive and records the rest. Turning on reactivates only recorded children, so
        /// lights switched off elsewhere stay off.
        /// </summary>
        internal static void CarLit(int index, int car, bool on)
        {
            Transform body = CarBody(index, car);
            if (body == null) return;
            foreach (Transform child in body)
            {
                if (child.name != "Lamps" && child.name != "CarLight" && child.name != "DoorLamps") continue;
                if (on ? !_litOut.Remove(child) : !child.gameObject.activeSelf) continue;
                if (!on) _litOut.Add(child);
                SwingReplay.Touch(child);
                child.gameObject.SetActive(on);
                SwingReplay.Touch(child);
            }
        }

        sealed class Car
        {
            public int index;
            public Transform body;
            public Vector3 pivot;
            public MeshFilter lit;
            public UV[] litNorth;
            public UV[] litSouth;
            public MeshRenderer doorLamps;
            public Transform[] straps;
            public Vector3[] shoes;
            public Transform group;           // "CarN"
            public Transform hatchHinge;
            public Renderer hatchPanel;
            public readonly List<BoxCollider> hatchCols = new List<BoxCollider>(4);
            public BoxCollider roofCollider;
            public GameObject carLight;
            public float hatchZ0, hatchZ1;
        }

        /// <summary>
        /// CarryRider indexes seats by the number SeatedIn returns, after checking it is below
        /// seats.Count.
        /// </summary>
        sealed class Kit
        {
            public readonly List<Car> cars = new List<Car>(3);
            public readonly List<SwingSeat> seats = new List<SwingSeat>(12 * 8);
            public readonly List<int> seatCar = new List<int>(12 * 8);
            public readonly List<Vector3> seatLocal = new List<Vector3>(12 * 8);
            public readonly List<bool> seatYellow = new List<bool>(12 * 8);
            public bool seatsOn = true;
            public int litSign;
            public bool doorsLit;
            public int renderersBefore, renderersAfter, trisAdded;
        }

        /// <summary>Material slots.</summary>
        internal static class Sw
        {
            /// <summary>
            /// Slot numbers also index Colours; positions with no named slot hold 0.
            /// </summary>
            public const int
                SteelHi = 0, SteelMid = 1, SteelLo = 2, SteelDark = 3, Rubber = 4,
                SeatOrange = 5, SeatYellow = 6, SeatOrangeEdge = 7, SeatYellowEdge = 8,
                Chrome = 9, Threshold = 10, Ceiling = 11, TruckDark = 12, TruckMid = 13, Wheel = 14,
                Underframe = 15, Bellows = 16, Board = 17, ThirdRail = 18, Insulator = 19,
                Console = 20, DarkGlass = 21, EndCap = 22, Coupler = 23, LampHousing = 24,
                PoleFoot = 25, Strap = 26, Grip = 27,
                Fluor = 32, Head = 33, MarkerRed = 34, MarkerAmber = 35, MarkerWhite = 36,
                LensDark = 37,
                DoorLamp = 38,
                TunnelLamp = 39,
                IndGreen = 40, IndRed = 41;

            /// <summary>
            /// Uses the Fluor and Bellows values, 32 and 16, as numbers: 32 cells per row, 32
            /// pixels per cell, sampled at the cell centre. For example, cell 33 maps to column 1,
            /// row 1 and gives (48/1024, 48/1024).
            /// </summary>
            public static Vector2 Uv(int cell)
            {
                int col = cell % Fluor, row = cell / Fluor;
                return new Vector2((col * Fluor + Bellows) / 1024f, (row * Fluor + Bellows) / 1024f);
            }

            public static readonly int[] Colours =
            {
                0xDFE3E7, 0xAEB4BA, 0x7A8188, 0x4E545A, 0x161719,
                0xE0661A, 0xF1B21C, 0xA9480F, 0xB5820F,
                0xE9EBEE, 0xE2B31B, 0xC6C4BC, 0x8E9298, 0xA4A8AE, 0xC4C8CC,
                0x5C6066, 0x0F1011, 0xB4A472, 0x7C8086, 0xE2DAC2, 0x2A2D31, 0x161C22, 0x18191B, 0x6A6C70, 0x34342F, 0x1A1A1A, 0xD8D6CC, 0x1E1E1E, 0, 0, 0, 0,
                0xD8D1C0, 0xFFFAEA, 0xFF2412, 0xFFA61C, 0xFFF2DA, 0x26282B, 0xFFA018, 0xFFE2A8, 0x38FF66, 0xFF3A2E, 0, 0, 0, 0, 0, 0
            };
        }

        private static class Atlas
        {
            public const int Size = 1024;
            /// <summary>
            /// Insets the origin by half a pixel and shrinks the size by one pixel so sampling
            /// stays inside the cell.
            /// </summary>
            static Rect Px(int x, int y, int w, int h) =>
                new Rect((x + 0.5f) / Size, (y + 0.5f) / Size, (w - 1f) / Size, (h - 1f) / Size);

            public static readonly Rect Floor    = Px(0, 128, 256, 256);
            public static readonly Rect MapSouthNorth = Px(256, 128, 768, 64);
            public static readonly Rect MapNorthSouth = Px(256, 192, 768, 64);
            public static readonly Rect Frame    = Px(304, 328, 32, 32);
            public static readonly Rect Uptown   = Px(0, 768, 512, 64);
            public static readonly Rect Downtown  = Px(0, 832, 512, 64);
            public static readonly Rect Bullet   = Px(512, 768, 128, 128);

            /// <summary>
            /// Cycles through three 256-pixel cells in the row at y = 256.
            /// </summary>
            public static Rect CarNumber(int i) => Px(256 + (i % 3) * 256, 256, 256, 64);

            public static Rect Ad(int n)
            {
                // For example, −1 becomes ((−1 % 12) + 12) % 12 = 11, which is column 3, row 2, at
                // pixel (768, 640).
                n = ((n % 12) + 12) % 12;                       // instance variety, never an invalid cell
                return Px((n % 4) * 256, 384 + (n / 4) * 128, 256, 128);
            }
        }

        internal sealed partial class Kit3
        {
            public Vector3 o;
            /// <summary>
            /// Growing buffers for mesh vertices, normals, UVs and triangle indices, with initial
            /// capacities set for a few thousand entries.
            /// </summary>
            private readonly List<Vector3> _v = new List<Vector3>(2048);
            private readonly List<Vector3> _n = new List<Vector3>(2048);
            private readonly List<Vector2> _uv = new List<Vector2>(2048);
            private readonly List<int> _t = new List<int>(4096);
            private readonly List<(int, int, int, int, int, bool)> _dir = new List<(int, int, int, int, int, bool)>();

            /// <summary>
            /// Keeps the origin given at construction in the public field o.
            /// </summary>
            public Kit3(Vector3 origin)
            {
                o = origin;
            }
        }
    }
}
