/*
 * Runs the subway service: one shared journey drives every registered rig along the line, and the
 * code handles a dead driver and laser cuts to cars. Each fixed step advances the journey through
 * the depart, transit and arrive phases, from 0 to twice the first rig's run-out, and moves each
 * rig's kinematic body to match. When the journey crosses the run-out, every rig jumps back by
 * twice that distance, and cut cars are mended. A dead driver puts the service into Halt; StepHalt
 * then lets the rider go and waits until the halted train is out of sight before it docks or
 * resumes. LateUpdate draws the door leaves from the shared door opening and drives the one-shot
 * and looping sounds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {
    public sealed partial class SwingSubwayTrain : MonoBehaviour {
        public static bool Riding { get; private set; }
        public static int Destination { get; private set; } = -1;

        /// <summary>
        /// PierZ added to the transit time; with a cruise of 1 or less only PierZ remains.
        /// </summary>
        public static float RideSeconds {
            get {
                float t = PierZ + TransitSeconds;
                return t;
            }
        }

        /// <summary>
        /// Run-out of the lowest-index rig, since Register keeps rigs sorted by index; with no rigs
        /// it is 0, which makes Cruise and TransitSeconds 0 as well.
        /// </summary>
        static float CutOut => _rigs.Count > 0 ? _rigs[0].runOut : 0f;
        static float RampOut => Mathf.Min(313.5f, CutOut);
        /// <summary>
        /// Peak ramp speed: the Depart curve ramp*(6k²-4k³)/RampSeconds covers exactly RampOut over
        /// RampSeconds and reaches 2*RampOut/RampSeconds at k=1. Example: CutOut 500 and
        /// RampSeconds 10 give RampOut 313.5 and Cruise 62.7.
        /// </summary>
        static float Cruise => 2f * RampOut / RampSeconds;
        static float TransitSeconds {
            get {
                // Transit covers what the two ramps leave of the 2*CutOut journey, at Cruise; with
                // the numbers above that is 373 / 62.7, about 5.95 s.
                float t = Cruise > 1f ? 2f * (CutOut - RampOut) / Cruise : 0f;
                return t;
            }
        }

        // May the driver move off: a live driver only while nobody sees him or the spot he goes to.
        bool DriverMayMove(Rig r, SwingStationSpec.Train t, Crew c, int lead) {
            SwingCabCrew.Seat driver = c.driver;
            // A driver with no civ is only checked for being alive, with no sight test.
            if (driver.civ == null) return !driver.dead;
            if (driver.dead || driver.wounded || driver.slump != null) return false;
            // The spot is divided by U and, when the root has a parent, taken into the parent's
            // space; it then goes through the root transform before NobodySees tests it beside the
            // driver's frame.
            Spot(r, t, lead, out Vector3 at, out Quaternion _);
            Transform parent = r.root.parent;
            Vector3 spot = r.root.TransformPoint(parent ? parent.InverseTransformPoint(at / U) : at / U);
            return NobodySees(r, driver.frame.position) && NobodySees(r, spot);
        }

        // The two rigs swap crews; each crew's seats move over to its new root.
        static void CrewHandoff(Rig from, Rig to) {
            // Null rigs, or a rig handing to itself, change nothing.
            if (from == null || to == null || from == to) return;
            Crew a = from.crew;
            Crew b = to.crew;
            // The receiving rig's crew goes through ClearCrew before the same Crew object is
            // handed back to from.
            if (b != null) ClearCrew(to);
            from.crew = b;
            to.crew = a;
            // Seats keep their local offset under the new root, so the difference of the two
            // origins, divided by U, is added to one crew and subtracted from the other.
            Vector3 shift = (to.origin - from.origin) / U;
            Rehome(a, to.root, shift);
            Rehome(b, from.root, -shift);
            // The halt follows the crew: if the halted rig gave its crew away, the receiving rig
            // now holds the halt.
            if (_haltRig == from.index) _haltRig = to.index;
        }

        /// <summary>
        /// Parents each seat frame to root while keeping its local position, then adds shift; a
        /// null crew, a destroyed root, or null seats and frames are skipped.
        /// </summary>
        static void Rehome(Crew c, Transform root, Vector3 shift) {
            void One(SwingCabCrew.Seat s) {
                if (s == null || s.frame == null) return;
                s.frame.SetParent(root, false);
                s.frame.localPosition += shift;
            }
            if (c == null || !root) return;
            One(c.driver);
            for (int i = 0; i < c.riders.Count; i++) One(c.riders[i]);
        }

        /// <summary>
        /// Halts only the first rig whose driver is this seat; a seat that drives no rig does
        /// nothing.
        /// </summary>
        static void DriverDied(SwingCabCrew.Seat seat) {
            foreach (Rig r in _rigs) {
                if (r.crew != null && r.crew.driver == seat) {
                    HaltService(r.index);
                    return;
                }
            }
        }

        /// <summary>
        /// Speed from the phase and _t: Depart and Arrive are mirror ramps between 0 and Cruise,
        /// Transit holds Cruise, Held keeps _heldRunV, and any other phase stands still.
        /// </summary>
        static float Speed() {
            float ramp = RampOut;
            switch (_phase) {
                case Phase.Depart: {
                    float k = Mathf.Clamp01(_t / RampSeconds);
                    return ramp * (6f * k * k - 4f * k * k * k) / RampSeconds;
                }
                case Phase.Transit:
                    return Cruise;
                case Phase.Arrive: {
                    float k = 1f - Mathf.Clamp01(_t / RampSeconds);
                    return ramp * (6f * k * k - 4f * k * k * k) / RampSeconds;
                }
                case Phase.Halt:
                    // Halt loses _haltA each second down to 0; for example, _haltV 60 with _haltA
                    // 18 gives 24 at _t 2 and 0 from about _t 3.33.
                    return Mathf.Max(0f, _haltV - _haltA * _t);
                case Phase.Held:
                    return _heldRunV;
                case Phase.Resume: {
                    float span = Mathf.Max(0.01f, _resumeFor);
                    float k = Mathf.Clamp01(_t / span);
                    // 6k(1-k) integrates to 1 over k from 0 to 1, so Resume covers exactly the
                    // distance left, 2*CutOut minus _resumeFrom, in span seconds, starting and
                    // ending at rest; the 0.01 floor prevents a division by zero.
                    return (2f * CutOut - _resumeFrom) * 6f * k * (1f - k) / span;
                }
                default:
                    return 0f;
            }
        }

        // The driver is dead: brake to a stop, harder when the line runs out before the normal brake would.
        static void HaltService(int rig) {
            // A second call while halted or held changes nothing.
            if (_phase == Phase.Halt || _phase == Phase.Held) return;
            float journey = Journey();
            float v = Speed();
            // room is the journey left to the end of the line, never negative.
            float room = Mathf.Max(0f, 2f * CutOut - journey);
            float brake = HaltBrake;
            // If the normal stopping distance v²/2a would overrun room, the brake is raised to
            // stop exactly at the end; with half a unit of room or less, it stops in 0.05 s
            // instead. Example: v 60 and room 100 give a brake of 18 and a stop after 3.33 s.
            if (v > 0.01f && v * v / (2f * brake) > room) {
                brake = room > 0.5f ? v * v / (2f * room) : v / 0.05f;
            }
            _haltRig = rig;
            _resuming = false;
            _openForHim = false;
            _haltJ = journey;
            _haltV = v;
            _haltA = brake;
            // Time until the speed reaches zero; it is 0 when the train is already nearly still,
            // so StepHalt acts at once.
            _haltStop = v > 0.01f ? v / brake : 0f;
            Debug.Log(string.Format("[SWING] subway · train {0}'s driver is shot dead: the service brakes to a stop ", rig)
                + (v > 0.01f ? string.Format("from {0:0} m/s in {1:0} m", v / U, Mathf.Min(room, v * v / (2f * brake)) / U) : "where it stands")
                + (Riding ? ", with him aboard" : ""));
            // _t restarts so Speed measures braking from this moment.
            _phase = Phase.Halt;
            _t = 0f;
        }

        /// <summary>
        /// Runs each step in Halt; nothing happens until the train has stood still for _haltStop
        /// seconds.
        /// </summary>
        void StepHalt(float dt) {
            if (_t < _haltStop) return;
            float end = 2f * CutOut;
            float journey = Journey();
            // Within half a unit of either end counts as being at a station.
            bool atPlatform = journey <= 0.5f;
            bool atFar = journey >= end - 0.5f;
            bool atStation = atPlatform || atFar;
            // At the far end the rider gets off through Alight; anywhere else he is let go, and in
            // the tunnel the doors are opened for him.
            if (_riding) {
                if (atFar) {
                    Alight();
                } else {
                    if (!atPlatform) _openForHim = true;
                    LetGo();
                    Debug.Log("[SWING] subway · stood with its driver dead: the passenger is let go" + (atPlatform ? " at the platform" : ", its doors open onto the tunnel"));
                }
            }
            if (!_resuming) {
                // While waiting, the doors open over 0.6 s only at a station or for the let-go
                // rider; after 4 s at rest, and once CanResume allows it, the halted rig's dead
                // driver is cleared and resuming begins.
                if (atStation || _openForHim) _doorOpen = Mathf.MoveTowards(_doorOpen, 1f, dt / 0.6f);
                if (_t - _haltStop >= 4f && CanResume(_haltRig)) {
                    _resuming = true;
                    foreach (Rig r in _rigs) {
                        if (r.index == _haltRig && r.crew != null && r.crew.driver != null && r.crew.driver.dead) {
                            SwingCabCrew.Clear(r.crew.driver);
                        }
                    }
                    Debug.Log(string.Format("[SWING] subway · train {0} is out of sight: a new man at its front, and the service goes on", _haltRig));
                }
                return;
            }
            // Resuming at a station: once the doors are fully open, the halt state is dropped and
            // the train docks.
            if (atStation) {
                _doorOpen = Mathf.MoveTowards(_doorOpen, 1f, dt / 0.6f);
                if (_doorOpen < 1f) return;
                _resuming = false;
                _openForHim = false;
                _haltRig = -1;
                Enter(Phase.Docked, 0f);
                return;
            }
            // In the tunnel the doors must close completely before Resume runs over the remaining
            // distance.
            _doorOpen = Mathf.MoveTowards(_doorOpen, 0f, dt / 0.6f);
            if (_doorOpen > 0f) return;
            _resuming = false;
            _openForHim = false;
            _haltRig = -1;
            _resumeFrom = journey;
            // Resume lasts the remaining distance in ramp seconds per Cruise, at least 2.1 s; for
            // example, 300 left with RampSeconds 10 and Cruise 62.7 gives about 47.8 s.
            _resumeFor = Mathf.Max(2.1f, RampSeconds * (end - journey) / Mathf.Max(1f, Cruise));
            Enter(Phase.Resume, 0f);
        }

        // A stopped train goes on only when the player is neither aboard nor looking at it.
        bool CanResume(int rig) {
            // Never while the player is riding.
            if (_riding) return false;
            Rig halted = null;
            foreach (Rig r in _rigs) if (r.index == rig) halted = r;
            // An unknown, destroyed or inactive rig never blocks resuming.
            if (halted == null || !halted.root || !halted.root.gameObject.activeInHierarchy) return true;
            if (InsideACar(out Rig inside) && inside == halted) return false;
            Camera cam = Camera.main;
            if (!cam) return true;
            Vector3 at = TrainAt(halted);
            float dist = Vector3.Distance(cam.transform.position, at);
            // Closer than half the train length plus 8 blocks; beyond 220 never blocks; in
            // between, the centre and two points at 0.9 of the half length fore and aft must all
            // be out of sight.
            if (dist < halted.halfLen / U + 8f) return false;
            if (dist > 220f) return true;
            Vector3 reach = halted.root.TransformDirection(Vector3.forward) * (halted.halfLen / U * 0.9f);
            return SwingBystanders.OutOfSight(at * U, 2f) && SwingBystanders.OutOfSight((at + reach) * U, 2f) && SwingBystanders.OutOfSight((at - reach) * U, 2f);
        }

        /// <summary>
        /// Empties the static cut list before any scene loads, so records do not outlive a play
        /// session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshCarCuts() => _carCuts.Clear();

        /// <summary>
        /// Ties each car of a rig to the laser: a "Car anatomy" frame under the car body, a CarCut
        /// record, an anatomy model, and a vehicle entry whose callbacks are LaserMayCar and
        /// LaserCutCar.
        /// </summary>
        static void LaserRegister(Rig r, SwingStationSpec.Hull h, SwingStationSpec.Train t) {
            if (r == null || r.kit == null || t == null) return;
            // Registering a rig again first drops its old records, together with any whose rig or
            // frame is gone.
            _carCuts.RemoveAll(c => c.rig == null || c.rig.index == r.index || c.frame == null);

            float cw = t.carWidth, CL = t.carLength, CH = t.carHeight;
            foreach (Car c in r.kit.cars) {
                if (c == null || c.body == null || c.group == null) continue;
                float cz = t.CarZ(c.index);
                // The frame sits at the car's floor centre: the rig origin raised by the hull
                // floor and moved along z by the car's offset, all divided by U.
                Vector3 local = new Vector3(r.origin.x, r.origin.y + h.floorY, r.origin.z + cz);
                GameObject fg = new GameObject("Car anatomy");
                fg.layer = c.body.gameObject.layer;
                fg.transform.SetParent(c.body, false);
                fg.transform.localPosition = local / U;
                // cz is kept in rig-root units so CrewOut can tell which car a seat sits in.
                CarCut cc = new CarCut { rig = r, car = c, frame = fg.transform, cz = r.origin.z + cz,
                    halfLen = CL * 0.5f, halfWide = cw * 0.5f };
                _carCuts.Add(cc);
                if (c.lit != null) SwingLaserCarve.KeepWhole(c.lit.transform);
                SwingAnatomy.Register(fg.transform, "subway car", () => SwingAnatomyCar.MakeSubwayCar(cw, CL, CH));
                // The bounds are the car box made 6 taller, centred 2 below mid-height, divided by
                // U.
                Bounds bnds = new Bounds(new Vector3(0f, (CH * 0.5f - 2f) / U, 0f), new Vector3(cw, CH + 6f, CL) / U);
                SwingLaserVehicles.Register(fg.transform, () => LaserMayCar(cc),
                    (at, n, along) => LaserCutCar(cc, at, n, along),
                    cw / U, 32000f, 3f, c.group, bnds);
            }
        }

        static bool LaserMayCar(CarCut cc) {
            // No cut for a car already cut, missing or inactive, during replay, or for the ridden,
            // job or held train, or a train the player is inside or seated in.
            if (cc == null || cc.cut || cc.rig == null || cc.rig.root == null || cc.frame == null || !cc.frame.gameObject.activeInHierarchy) return false;
            if (SwingReplay.Replaying) return false;
            Rig r = cc.rig;
            if (r == _ridden || r.index == JobTrain || r.index == HeldTrain) return false;
            SwingSubwayTrain me = _live;
            if (me != null) {
                if (me.InsideACar(out Rig mine) && mine == r) return false;
                if (me.SeatedIn(out Rig seated, out _) && seated == r) return false;
            }
            return true;
        }

        // Cut it: the crew is thrown out, the shell hides and its colliders go off, and the
        // pieces stop colliding with every train.
        static bool LaserCutCar(CarCut cc, Vector3 at, Vector3 n, Vector3 along) {
            // A near-zero plane normal is refused before it is normalized.
            if (!LaserMayCar(cc) || n.sqrMagnitude < 1e-08f) return false;
            n.Normalize();
            Rig r = cc.rig;
            Car car = cc.car;
            // The crew leaves the car and the anatomy is exposed before the mesh is cut.
            CrewOut(cc, at, n);
            SwingAnatomy.Expose(cc.frame);
            List<MeshRenderer> renderers = new List<MeshRenderer>(64);
            foreach (MeshRenderer mr in car.group.GetComponentsInChildren<MeshRenderer>()) {
                // Disabled, inactive and SkipCut renderers stay out of the cut.
                if (mr != null && mr.enabled && mr.gameObject.activeInHierarchy && mr.GetComponent<SwingPlaneCut.SkipCut>() == null) {
                    renderers.Add(mr);
                }
            }
            if (renderers.Count == 0) return false;
            if (!SwingPlaneCut.Cut(cc.frame, renderers, at, n, Vector3.zero, 32000f, SwingPlaneCut.Inside.Section, -1f, out GameObject lower, out GameObject upper)) return false;
            // Each enabled renderer except anatomy pieces is hidden and each enabled collider
            // turned off; both are noted in hid and off, so LaserMendCars restores exactly these.
            foreach (Renderer rd in car.group.GetComponentsInChildren<Renderer>()) {
                if (rd != null && rd.enabled && rd.GetComponent<SwingAnatomy.Piece>() == null) {
                    rd.enabled = false;
                    cc.hid.Add(rd);
                }
            }
            foreach (Collider col in car.group.GetComponentsInChildren<Collider>()) {
                if (col != null && col.enabled) {
                    col.enabled = false;
                    cc.off.Add(col);
                }
            }
            cc.cut = true;
            List<Collider> pieces = new List<Collider>(4);
            foreach (GameObject p in new[] { lower, upper }) {
                if (p != null) pieces.AddRange(p.GetComponentsInChildren<Collider>());
            }
            // The pieces' colliders ignore every collider under every rig root, inactive ones
            // included, so the pieces never collide with a train.
            foreach (Rig other in _rigs) {
                if (other == null || other.root == null) continue;
                foreach (Collider col in other.root.GetComponentsInChildren<Collider>(true)) {
                    if (col == null) continue;
                    for (int i = 0; i < pieces.Count; i++) {
                        if (pieces[i] != null) Physics.IgnoreCollision(pieces[i], col);
                    }
                }
            }
            SwingFire.Sparks(at, 30, 7f);
            SwingSfx.Subway("subway_depart", at, 30f);
            Debug.Log(string.Format("[SWING] subway · the beam cut car {0} of train {1}: its pieces down on the track; whole again when it comes round", car.index, r.index));
            return true;
        }

        // The seated crew of the cut car: killed when near the plane, then thrown out to the side.
        static void CrewOut(CarCut cc, Vector3 at, Vector3 n) {
            void One(SwingCabCrew.Seat s) {
                if (s == null || s.frame == null) return;
                Vector3 f = s.frame.position;
                Vector3 lp = cc.rig.root.InverseTransformPoint(f) * U;
                // Seats beyond this car's half length, or more than a unit past its half width,
                // belong to another car.
                if (Mathf.Abs(lp.z - cc.cz) > cc.halfLen || Mathf.Abs(lp.x - cc.rig.origin.x) > cc.halfWide + 1f) return; // another car of this rig
                // Only seats within 0.5 of the cut plane are killed.
                if (Mathf.Abs(Vector3.Dot(n, f - at)) < 0.5f) SwingCabCrew.Kill(s, at, n);
                // Seats with no civ are not thrown.
                if (s.civ == null) return;
                // Thrown out through the nearer side of the car; the 0.01 sends a seat on the
                // centre line to the positive side.
                Vector3 athwart = cc.rig.root.TransformDirection(new Vector3(Mathf.Sign(lp.x - cc.rig.origin.x + 0.01f), 0f, 0f));
                SwingCabCrew.ThrowOut(s, athwart * 0.6f, Vector3.zero, athwart);
            }
            Crew c = cc.rig.crew;
            if (c == null) return;
            One(c.driver);
            for (int a = 0; a < c.riders.Count; a++) One(c.riders[a]);
        }

        /// <summary>
        /// True while the car with this index on this rig is cut and not yet mended.
        /// </summary>
        static bool LaserCarGone(Rig r, int carIndex) {
            for (int i = 0; i < _carCuts.Count; i++) {
                CarCut cc = _carCuts[i];
                if (cc.cut && cc.rig == r && cc.car != null && cc.car.index == carIndex) return true;
            }
            return false;
        }

        /// <summary>
        /// True while any car of the rig is cut.
        /// </summary>
        static bool LaserCutRig(Rig r) {
            for (int i = 0; i < _carCuts.Count; i++) {
                if (_carCuts[i].cut && _carCuts[i].rig == r) return true;
            }
            return false;
        }

        // Round the line: every cut car is whole again, its shell, colliders and crew back.
        static void LaserMendCars() {
            // Runs on each wrap; uncut cars that still carry carve marks are uncarved as well.
            for (int i = 0; i < _carCuts.Count; i++) {
                CarCut cc = _carCuts[i];
                if (!cc.cut) {
                    if (cc.frame != null && SwingLaserCarve.IsCarved(cc.frame)) SwingLaserCarve.Uncarve(cc.frame, cc.car != null ? cc.car.group : null);
                    continue;
                }
                cc.cut = false;
                // Turns the noted renderers and colliders back on and empties the lists for the
                // next cut.
                for (int h = 0; h < cc.hid.Count; h++) if (cc.hid[h] != null) cc.hid[h].enabled = true;
                for (int o = 0; o < cc.off.Count; o++) if (cc.off[o] != null) cc.off[o].enabled = true;
                cc.hid.Clear();
                cc.off.Clear();
                if (cc.frame != null) SwingLaserCarve.Uncarve(cc.frame, cc.car != null ? cc.car.group : null);
                if (cc.frame != null) SwingAnatomy.Forget(cc.frame);
                // Every seat of the rig's crew is cleared, not only those in this car.
                Crew c = cc.rig != null ? cc.rig.crew : null;
                if (c != null) {
                    SwingCabCrew.Clear(c.driver);
                    for (int a = 0; a < c.riders.Count; a++) SwingCabCrew.Clear(c.riders[a]);
                }
                Debug.Log(string.Format("[SWING] subway · car {0} of train {1} whole again, round the line", cc.car.index, cc.rig != null ? cc.rig.index : -1));
            }
        }

        /// <summary>
        /// Drops all cut records without restoring anything.
        /// </summary>
        static void LaserForget() => _carCuts.Clear();

        /// <summary>
        /// Adds or replaces the rig with this index: computes its run-out from the hall and train
        /// sizes, makes its root a kinematic body, then dresses it and registers it with the laser.
        /// </summary>
        public static void Register(int index, Transform root, List<Leaf> leaves, float builtSlide, Vector3 origin, SwingStationSpec.Hull hull, SwingStationSpec.Train t) {
            if (!root || leaves == null) return;
            _rigs.RemoveAll(r => r.index == index);
            // Without a half length in the spec, it is half of the cars plus the gaps between
            // them; for example, 4 cars of 400 with gaps of 20 give 830.
            float halfLen = t.halfLength > 0f ? t.halfLength : (t.carCount * t.carLength + (t.carCount - 1) * t.carGap) * 0.5f;
            // The run-out lies midway between near, clear of the hall by one lamp spacing, and
            // far, 960 past the hall less the half length and 20; when far is not beyond near,
            // near is used.
            float near = hull.depth * 0.5f + halfLen + TunnelLampEvery;
            float far = hull.depth * 0.5f + 960f - halfLen - 20f;
            float runOut = far > near ? Mathf.Lerp(near, far, 0.5f) : near;
            Rigidbody body = root.GetComponent<Rigidbody>();
            if (!body) body = root.gameObject.AddComponent<Rigidbody>();
            // Kinematic, gravity-free and interpolated, so FixedUpdate can move it smoothly with
            // MovePosition.
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // anchorLocal is the point 12 above the floor at the origin, in root space; TrainAt
            // returns it to world space for sounds and sight tests.
            Rig rig = new Rig {
                index = index, root = root, body = body, leaves = leaves, builtSlide = builtSlide,
                anchorLocal = root.InverseTransformPoint(new Vector3(origin.x, hull.floorY + 12f, origin.z) / U),
                origin = origin, runOut = runOut, floorY = hull.floorY, topY = hull.floorY + t.carHeight,
                halfLen = halfLen, halfWide = t.carWidth * 0.5f, innerHalf = Mathf.Max(1f, t.carWidth * 0.5f - 2f - 2.028f),
                hallHalfW = hull.width * 0.5f, hallHalfD = hull.depth * 0.5f, ceilY = hull.ceilingY,
            };
            _rigs.Add(rig);
            // Sorting by index keeps the lowest index at _rigs[0], whose run-out sets CutOut.
            _rigs.Sort((a, b) => a.index.CompareTo(b.index));
            // Dressing and laser registration fail separately and only log, so the rig stays
            // registered either way.
            try {
                Dress(rig, hull, t);
            } catch (Exception e) {
                Debug.LogError(string.Format("[SWING] subway · train {0} could not be dressed: {1}", index, e));
            }
            try {
                LaserRegister(rig, hull, t);
            } catch (Exception e) {
                Debug.LogError(string.Format("[SWING] subway · train {0}'s cars could not be told to the beam: {1}", index, e));
            }
            // Makes the next LateUpdate place the door leaves.
            _leavesDirty = true;
        }

        /// <summary>
        /// Crews are cleared while the rigs are still listed; then the service's static state
        /// returns to docked, doors open, with no rigs.
        /// </summary>
        public static void Clear() {
            foreach (Rig r in _rigs) ClearCrew(r);
            _haltRig = -1;
            _resuming = false;
            _trainPanes.Clear();
            _seatRig.Clear();
            _rigs.Clear();
            _phase = Phase.Docked;
            _t = 0f;
            _doorOpen = 1f;
            LaserForget();
            _ridden = null;
            _journey = 0f;
            _aboardFor = 0f;
            _heldRig = -1;
            ForgetHim();
            _heldRunV = _heldRunTo = _heldRunRate = 0f;
            _heldShut = false;
        }

        // One spawn per scene.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Spawn() {
            // Skips if a SwingSubwayTrain already exists; the one made here survives scene loads,
            // so later loads find it.
            if (UnityEngine.Object.FindAnyObjectByType<SwingSubwayTrain>()) {
                return;
            }

            GameObject go = new GameObject("~SwingSubwayTrain");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<SwingSubwayTrain>();
        }

        void FixedUpdate() {
            if (_rigs.Count == 0) return;
            // The player motor, its body and the main camera are looked up again whenever missing.
            if (!_motor) {
                _motor = UnityEngine.Object.FindAnyObjectByType<SwingPlayerMotor>();
                _rb = _motor ? _motor.GetComponent<Rigidbody>() : null;
            }
            if (!_cam) {
                Camera cam = Camera.main;
                _cam = cam ? cam.transform : null;
            }
            float dt = Time.fixedDeltaTime;
            if (dt <= 0f) return;
            float before = _journey;
            Advance(dt);
            float now = Journey();
            _journey = now;
            float fromOffset = OffsetAt(before);
            float toOffset = OffsetAt(now);
            // Crossing CutOut is the wrap: the train is first placed at fromOffset moved back by
            // twice the run-out, then carried on, so the move from there is an ordinary step.
            // Example: CutOut 500 with _sign 1 puts it 1000 back.
            bool wrapped = before < CutOut && now >= CutOut;
            float jumpTo = wrapped ? fromOffset - 2f * _sign * CutOut : fromOffset;
            foreach (Rig r in _rigs) {
                if (!r.root || !r.body) continue;
                // Deactivated roots are switched on; roots still inactive in the hierarchy are
                // placed by local position, since their bodies are not simulated.
                if (!r.root.gameObject.activeSelf) r.root.gameObject.SetActive(true);
                if (!r.root.gameObject.activeInHierarchy) {
                    r.root.localPosition = new Vector3(0f, 0f, toOffset / U);
                } else {
                    // Setting position teleports the body without interpolation; MovePosition then
                    // carries it to toOffset.
                    if (wrapped) r.body.position = RigAt(r, jumpTo);
                    if (wrapped || toOffset != jumpTo) r.body.MovePosition(RigAt(r, toOffset));
                }
            }
            SwingStationSpec spec = SwingSubway.Spec;
            StepSway(dt, spec != null ? spec.train : null);
            CarryRider(fromOffset, jumpTo, toOffset, wrapped, dt);
            // A seated player who is not riding gets the same jump added to his body, and his
            // saved safe position is dropped so it does not point to the spot before the jump.
            if (!_riding && SeatedIn(out Rig seated, out int seat)) {
                Vector3 shift = wrapped ? RigAt(seated, jumpTo) - RigAt(seated, fromOffset) : Vector3.zero;
                if (shift != Vector3.zero) {
                    _rb.position += shift;
                    _motor.ForgetSafePosition();
                }
                CarrySeated(seated, seat, jumpTo, toOffset, shift, seated.kit.seats[seat]);
            }
            // Each wrap plays the arrival sound and mends every cut car.
            if (wrapped) {
                HeardCut();
                LaserMendCars();
            }
        }

        void LateUpdate() {
            if (_rigs.Count == 0) return;
            if (!_cam) {
                Camera cam = Camera.main;
                _cam = cam ? cam.transform : null;
            }
            // Slide runs from 6.9 closed to 17.3 fully open; leaves move only when it changes or a
            // rig was registered.
            float slide = 6.9f + 10.4f * _doorOpen;
            if (slide != _drawnSlide || _leavesDirty) {
                _drawnSlide = slide;
                _leavesDirty = false;
                foreach (Rig r in _rigs) {
                    foreach (Leaf l in r.leaves) {
                        // Each leaf is offset from the slide it was built at, along its own sign,
                        // divided by U.
                        if (l.t) l.t.localPosition = new Vector3(0f, 0f, l.sign * (slide - r.builtSlide) / U);
                    }
                }
            }
            HeardLoops();
            StepCrew();
            StepCars();
        }

        void Heard(Phase p) {
            // Sounds play at the ridden train, or else at the one nearest the camera.
            Rig r = ListenerRig();
            if (r == null || !r.root) return;
            Vector3 at = TrainAt(r);
            switch (p) {
                case Phase.Chime:
                    SwingSfx.Subway("subway_doors_close", at, 12f);
                    return;
                case Phase.Depart:
                    SwingSfx.Subway("subway_depart", at, 24f);
                    return;
                case Phase.Opening:
                    SwingSfx.Subway("subway_doors_open", at, 10f);
                    return;
            }
        }

        void HeardCut() {
            Rig r = ListenerRig();
            if (r == null || !r.root) return;
            // The arrival sound comes from the hall's end at minus _sign times its half depth, 12
            // above the floor; a 35% chance sets a screech 0.3 to 1.3 s later, and -1 means none.
            SwingSfx.Subway("subway_arrive", new Vector3(r.origin.x, r.floorY + 12f, r.origin.z - _sign * r.hallHalfD) / U, 24f);
            _screechAt = UnityEngine.Random.value < 0.35f ? Time.time + UnityEngine.Random.Range(0.3f, 1.3f) : -1f;
        }

        void HeardLoops() {
            // The pending screech plays once, at the listener's train.
            if (_screechAt > 0f && Time.time >= _screechAt) {
                _screechAt = -1f;
                Rig r = ListenerRig();
                if (r != null && r.root) SwingSfx.Subway("subway_screech", TrainAt(r), 20f);
            }
            // Ride loop level: full in transit, following the ramp in Depart and Arrive, speed
            // over Cruise in Halt and Resume, and for a nearby held train its run speed over
            // 108.16.
            float ride = 0f;
            if (_riding) {
                if (_phase == Phase.Transit) ride = 1f;
                else if (_phase == Phase.Depart) ride = Mathf.Clamp01(_t / RampSeconds);
                else if (_phase == Phase.Arrive) ride = 1f - Mathf.Clamp01(_t / RampSeconds);
                else if (_phase == Phase.Halt || _phase == Phase.Resume) ride = Mathf.Clamp01(Speed() / Mathf.Max(1f, Cruise));
            } else if (_phase == Phase.Held && _heldRunV > 1f && HeldNear()) {
                ride = Mathf.Clamp01(_heldRunV / 108.16f);
            }
            // Pitch runs from 0.85 at rest to 1.05 at full level.
            SwingSfx.LoopAt("subway_ride", ride, null, 14f, 0.85f + 0.2f * ride, 3f);
            // The platform loop plays only in a hall and only when not riding.
            SwingSfx.LoopAt("subway_platform", InAHall() && !_riding ? 1f : 0f, null, 14f, 1f, 3f);
        }

        Rig ListenerRig() => _riding && _ridden != null ? _ridden : NearestRig();
        static Vector3 TrainAt(Rig r) => r.root.TransformPoint(r.anchorLocal);

        Rig NearestRig() {
            // Picks the live rig nearest the camera by squared distance, measured from the world
            // origin when there is no camera; null when no root is left.
            Rig best = null;
            float d = float.MaxValue;
            Vector3 at = _cam ? _cam.position : Vector3.zero;
            foreach (Rig r in _rigs) if (r.root) {
                    float rd = (TrainAt(r) - at).sqrMagnitude;
                    if (rd < d) { d = rd; best = r; }
                }
            return best;
        }
    }
}
