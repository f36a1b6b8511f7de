/*
 * Runs two police groups for the bank job, plus the queue step before it. The first group is four
 * chasers that follow the truck down a lane, each kept at its own distance behind a lead point
 * that depends on the getaway phase. The second group is parked cruisers that drive into kerb
 * slots along the bank's street and let officers or police units out, after which a barrier line
 * goes up at each end. Spawns, officers and barrier lines appear only where SwingJobUnseen reports
 * them out of sight, and a later pass retries whatever was skipped. Each group has a Begin method
 * that starts with its Strike teardown, so starting again never leaves old cars, blockers or
 * closed areas behind.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBank : MonoBehaviour
    {
        /// <summary>
        /// Compares by reference against each chaser's car, so a different car object with equal
        /// values does not count.
        /// </summary>
        bool IsChaser(SwingTraffic.Car car)
        {
            foreach (var c in _chasers) if (ReferenceEquals(c.car, car)) return true;
            return false;
        }

        /// <summary>
        /// ChasersStrike runs first even when the route is not usable, so a failed start leaves no
        /// chasers and _chasing false.
        /// </summary>
        void ChasersBegin()
        {
            ChasersStrike();
            if (!_routeOk) return;
            // The distances behind the lead are 12, 12+ChaseGap, 12+2·ChaseGap and 12+3·ChaseGap,
            // and only the fourth is flagged last.
            for (int i = 0; i < 4; i++) _chasers.Add(new Chaser { gap = 12f + ChaseGap * i, last = i == 3 });
            _chasing = true;
            _chaseSirenAt = 0f;
        }

        /// <summary>
        /// Spawns every chaser at once at its own gap behind stopS; with no usable route
        /// ChasersBegin leaves the list empty and nothing is made.
        /// </summary>
        void ChasersAt(float stopS)
        {
            ChasersBegin();
            foreach (var c in _chasers) MakeChaser(c, stopS - c.gap);
        }

        // each missing cruiser comes in behind the truck from the first spot back down the lane nobody can see.
        void ChasersEyes()
        {
            // Chasers that are already made are skipped, so later calls only fill in the ones that
            // could not be placed before.
            if (!_chasing || SwingTraffic.Instance == null) return;
            foreach (var c in _chasers)
            {
                if (c.made) continue;
                // Tries up to four spots, each 40 m further back than the last; for example, gap
                // 12 gives _laneIn−57, −97, −137 and −177.
                for (int k = 0; k < 4; k++)
                {
                    float s = _laneIn - 45f - c.gap - k * 40f;
                    var at = LanePoint(s);
                    // A spot off the allowed road ends the search for this chaser, because the
                    // spots further back would only lie further along the same lane.
                    if (!SwingRoads.RoadAllowed(at.x * U, at.z * U, 6f)) break;
                    // A spot the camera can see is passed over and the next one back is tried, so
                    // a car never appears in view.
                    if (SwingJobUnseen.Seen(new Bounds(at + Vector3.up * 0.9f, new Vector3(5.6f, 1.8f, 5.6f)))) continue;
                    // A failed spawn stops the whole pass; the remaining chasers wait for the next
                    // call.
                    if (!MakeChaser(c, s)) return;
                    SwingSfx.Scene("siren_police", at + Vector3.up, 0.9f, 40, 22000f);
                    Log(string.Format("a cruiser after it, {0:0} m back down the street", _laneIn - s));
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the traffic car, seats its crew, adds a jump-collision box and places the car at
        /// lane distance s without animating it.
        /// </summary>
        bool MakeChaser(Chaser c, float s)
        {
            int n = _chasers.IndexOf(c);
            // The list index is offset by two in the cruiser number, and the last chaser gets the
            // unmarked model while the others are marked.
            var car = SwingCopCars.NewListedCruiser(2 + n, out c.red, out c.blue, c.last ? SwingCopCars.Model.Unmarked : SwingCopCars.Model.Marked);
            if (car == null || car.root == null) return false;
            car.bway = true;
            car.parked = false;
            car.root.gameObject.SetActive(true);
            c.car = car; c.s = s; c.speed = 0; c.made = true; c.off = false;
            SeatChaser(c);
            // Car kind sizes are divided by U here to get world metres; the box is centred half
            // the car's height above its root.
            float half = car.kind.top * 0.5f / U;
            SwingCarJumps.AddBlock(c.block, car.root, new Vector3(0, half, 0), new Vector3(car.kind.w * 0.5f / U, half, car.kind.l * 0.5f / U));
            // dt of 0 poses the car without calling Animate.
            PlaceChaser(c, 0);
            return true;
        }

        /// <summary>
        /// Crew seating is left alone for a car the player holds and during replay playback.
        /// </summary>
        void SeatChaser(Chaser c)
        {
            var car = c.car;
            // Returning here keeps the player's car and recorded poses from being changed.
            if (car == null || car.root == null || HisCar(car) || SwingReplay.Replaying) return;
            SwingCopCars.Seats(car, true, !c.last);
        }

        /// <summary>
        /// Puts the car at lane distance c.s facing the lane direction, then rewrites the traffic
        /// fields so the traffic system matches that pose.
        /// </summary>
        void PlaceChaser(Chaser c, float dt)
        {
            var car = c.car;
            var at = LanePoint(c.s);
            car.root.SetPositionAndRotation(at, Quaternion.Euler(0, YawOf(_laneD), 0));
            var f = car.root.forward;
            // The dominant axis of forward decides along and across. For example, forward (0.2, 0,
            // −0.98) gives alongZ true and dir −1.
            car.alongZ = Mathf.Abs(f.z) >= Mathf.Abs(f.x);
            car.dir = (car.alongZ ? f.z : f.x) >= 0 ? 1f : -1f;
            car.pos = (car.alongZ ? at.z : at.x) * U;
            car.lane = (car.alongZ ? at.x : at.z) * U;
            // Setting laneGoal equal to lane gives the traffic code no sideways target to steer
            // toward.
            car.laneGoal = car.lane;
            car.speed = c.speed * U;
            car.vel = car.speed * car.dir;
            // Wheels and the body are animated only on real steps, not when a car is first placed.
            if (dt > 0) SwingFidelityCar.Animate(car, 0, car.speed, 0, dt);
        }

        /// <summary>
        /// Drives each live chaser toward its own point behind a lead distance, braking for
        /// anything in front, and keeps the strobes and siren going.
        /// </summary>
        void StepChasers(float dt, bool held)
        {
            if (_chasers.Count == 0) return;
            float now = SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time;
            // When the job is off, held, replaying or without a route, chasers still flash and can
            // be dropped, but they do not move.
            bool drive = _on && !held && !SwingReplay.Replaying && _routeOk;
            float truckS = _truck != null && _truck.root != null ? LaneS(_truck.root.position) : _laneIn;
            // In Drive the lead never falls below _laneIn−6; in Halting it is the truck; in Out it
            // is the halt spot; in every other phase it is _laneIn−6.
            float lead = _ga == Ga.Drive ? Mathf.Max(truckS, _laneIn - 6f)
                : _ga == Ga.Halting ? truckS
                : _ga == Ga.Out ? LaneS(_haltAt)
                : _laneIn - 6f;
            Chaser first = null;
            foreach (var c in _chasers)
            {
                if (!c.made || c.car == null || c.car.root == null) continue;
                // A chaser that broke loose, was taken by the player or was deactivated is marked
                // off a single time; its jump box is removed and it stays in the list.
                if (!c.off && (c.car.loose || HisCar(c.car) || !c.car.root.gameObject.activeInHierarchy))
                {
                    c.off = true;
                    SwingCarJumps.Clear(c.block);
                    Log("a cruiser off the chase");
                }
                // Lights keep flashing before the off check, so a dropped cruiser still strobes.
                SwingCopCars.Flash(c.red, c.blue, now, true);
                if (c.off) continue;
                SeatChaser(c);
                if (first == null) first = c;
                if (!drive) continue;
                float want = lead - c.gap;
                // Speed closes the gap at 1.2 per metre plus the truck's speed while in Drive,
                // capped at ChasePace; for example, 10 m behind with _gaSpeed 5 gives 17, then the
                // cap applies. The brake below limits speed to sqrt(14·(clearance−1.5)), so 5.5 m
                // of clearance gives about 7.5.
                float pace = want > c.s ? Mathf.Min(ChasePace, (want - c.s) * 1.2f + (_ga == Ga.Drive ? _gaSpeed : 0)) : 0;
                // The lane ahead is scanned only every ScanEvery seconds, and the stored c.ahead
                // is reused between scans.
                if (now >= c.scanAt)
                {
                    c.scanAt = now + ScanEvery;
                    c.ahead = GapAhead(LanePoint(c.s), _laneD, c.car.kind.l * 0.5f / U, c.car.kind.w * 0.5f / U, c.car);
                }
                // brake for whatever is in front of it in the lane.
                if (!float.IsPositiveInfinity(c.ahead)) pace = Mathf.Min(pace, Mathf.Sqrt(14f * Mathf.Max(0, c.ahead - 1.5f)));
                // Speed rises at 5 per second and falls at 9 per second toward the target pace.
                c.speed = Mathf.MoveTowards(c.speed, pace, (pace > c.speed ? 5f : 9f) * dt);
                c.s += c.speed * dt;
                PlaceChaser(c, dt);
            }
            // The siren repeats every 7 seconds of unscaled time, played at the first chaser that
            // is still on the chase, and only in Drive.
            if (drive && _ga == Ga.Drive && first != null && Time.unscaledTime >= _chaseSirenAt)
            {
                _chaseSirenAt = Time.unscaledTime + 7f;
                SwingSfx.Scene("siren_police", first.car.root.position + Vector3.up, 0.9f, 40, 22000f);
            }
        }

        /// <summary>
        /// Clears the chaser's fields first, so it reads as unmade even if its car is kept.
        /// </summary>
        void ClearChaser(Chaser c)
        {
            SwingCarJumps.Clear(c.block);
            var car = c.car;
            c.car = null;
            c.made = false;
            // A car the player holds is left in the world with its occupants; any other car has
            // its seated figures hidden and is despawned.
            if (car == null || car.root == null || SwingTraffic.Instance == null || HisCar(car)) return;
            SwingFidelityCar.SetSeatedDriverVisible(car, false);
            SwingFidelityCar.SetSeatedPassengerVisible(car, false);
            SwingTraffic.Instance.DespawnCar(car);
        }

        /// <summary>
        /// Despawns every chaser car and empties the list; ChasersBegin relies on this to start
        /// clean.
        /// </summary>
        void ChasersStrike()
        {
            foreach (var c in _chasers) ClearChaser(c);
            _chasers.Clear();
            _chasing = false;
        }

        // drops every chaser that is gone or out of sight, keeping any the player has taken.
        void ChasersAway()
        {
            // Goes through the list backwards so RemoveAt does not skip the next entry; chasers
            // that were never made are removed as well.
            for (int i = _chasers.Count - 1; i >= 0; i--)
            {
                var c = _chasers[i];
                // The keep test here is the same as the one ChasersSeen uses.
                if (c.car != null && c.car.root != null && (HisCar(c.car) || SwingJobUnseen.SeenDrawn(c.car.root))) continue;
                ClearChaser(c);
                _chasers.RemoveAt(i);
            }
            if (_chasers.Count == 0) _chasing = false;
        }

        bool ChasersSeen()
        {
            foreach (var c in _chasers)
                if (c.car != null && c.car.root != null && (HisCar(c.car) || SwingJobUnseen.SeenDrawn(c.car.root))) return true;
            return false;
        }

        /// <summary>
        /// Sends _soldier out of the stopped chaser latest in the list toward the truck's rear, or
        /// toward the halt spot if there is no truck; returns false when no chaser qualifies.
        /// </summary>
        bool SoldierFromCruiser()
        {
            if (_soldier == null || _soldier.Down) return false;
            Chaser stopped = null;
            for (int i = _chasers.Count - 1; i >= 0; i--)
            {
                var c = _chasers[i];
                // !(speed > 0.3) counts any speed of 0.3 or below as stopped.
                if (c.made && !c.off && c.car != null && c.car.root != null && c.car.root.gameObject.activeInHierarchy && !(c.speed > 0.3f))
                {
                    stopped = c;
                    break;
                }
            }
            if (stopped == null) return false;
            var root = stopped.car.root;
            var side = root.right;
            side.y = 0;
            // A car's right vector with no flat part falls back to world right.
            side = side.sqrMagnitude > 0.0001f ? side.normalized : Vector3.right;
            // The door point is half the car's width plus 0.5 m out from its right side, dropped
            // to the floor.
            var door = Floor(root.position + side * (stopped.car.kind.w * 0.5f / U + 0.5f));
            bool truck = _truck != null && _truck.root != null;
            // With a truck, both the look point and the stand point are fixed local offsets behind
            // the truck; without one, they are taken from _haltAt.
            var look = truck ? _truck.root.TransformPoint(0, 1.1f, -3.4023666f) : _haltAt + Vector3.up * 1.1f;
            var stand = truck ? Floor(_truck.root.TransformPoint(1.9f, 0, -6.6023664f)) : Floor(_haltAt + side * 3f);
            var walk = stand - door;
            walk.y = 0;
            float far = walk.magnitude;
            On(_soldier, door, YawOf(far > 0.01f ? walk : root.forward));
            var face = look - stand;
            face.y = 0;
            // The soldier walks only if the stand point is more than 1 m from the door, and then
            // turns to face the look point.
            if (far > 1f) _soldier.Walk(new[] { stand }, 1.6f, YawOf(face.sqrMagnitude > 0.0001f ? face : root.forward));
            _soldier.LookAt(look, 0.3f, 80f);
            SwingFidelityCar.SetFrontDoorOpen(stopped.car, 1, 58);
            Log("the Colonel's man out of the last cruiser's door, to see to the crew");
            return true;
        }

        /// <summary>
        /// Resetting the count drops every closed rectangle at once; the arrays keep their old
        /// values.
        /// </summary>
        static void Open() { _closed = 0; }
        /// <summary>
        /// Stores a local rectangle as world XZ bounds times U, sorting the corners because the
        /// transform may reverse an axis.
        /// </summary>
        static void CloseLocal(float x0, float x1, float z0, float z1)
        {
            // Once the arrays are full, further rectangles are ignored.
            if (_closed >= _cx0.Length) return;
            var a = W(V(x0, 0, z0)) * U;
            var b = W(V(x1, 0, z1)) * U;
            _cx0[_closed] = Mathf.Min(a.x, b.x); _cx1[_closed] = Mathf.Max(a.x, b.x);
            _cz0[_closed] = Mathf.Min(a.z, b.z); _cz1[_closed] = Mathf.Max(a.z, b.z);
            _closed++;
        }
        /// <summary>
        /// Points exactly on an edge are not closed, because every comparison is strict.
        /// </summary>
        public static bool Closed(float x, float z)
        {
            for (int i = 0; i < _closed; i++) if (x > _cx0[i] && x < _cx1[i] && z > _cz0[i] && z < _cz1[i]) return true;
            return false;
        }

        /// <summary>
        /// Converts a local point to world space and sets its height to the street surface there;
        /// the height is looked up in U-scaled units and converted back.
        /// </summary>
        static Vector3 Road(float x, float z)
        {
            var p = W(V(x, 0, z));
            p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
            return p;
        }
        /// <summary>
        /// Resets the street, then sets up cruiser records with their slots, due times and flash
        /// phases. Cars are built later in PoliceEyes or PoliceRestage.
        /// </summary>
        void PoliceBegin()
        {
            PoliceStrike();
            _street = new GameObject("~The bank's police~nomerge").transform;
            // 999 keeps the villain-side police quiet until Arrived brings the first line forward.
            _policeSayAt = _hero ? 10f : 999f;
            _policeHeldTill = 0f;
            var due = _hero ? HeroDueAt : VillainDueAt;
            for (int i = 0; i < SlotX.Length; i++)
            {
                // Phases step by 0.27 per slot so the strobes of different cars do not flash
                // together.
                var c = new Cruiser { slot = SlotX[i], due = due[i], phase = i * 0.27f };
                if (!_hero)
                {
                    // On the villain side, each slot gets a police unit with a 2.6 m path along x,
                    // 1.7 m in from the kerb.
                    float z = SwingJobBankSet.KerbZ - 1.7f;
                    var path = new List<Vector3> { Road(c.slot - 1.3f, z), Road(c.slot + 1.3f, z) };
                    c.unit = Unit("police, car " + (i + 1), path, SwingJobBankSet.Yaw(Vector3.forward), SwingArmyBodies.Look.Cop);
                }
                _cruisers.Add(c);
            }
            // the tape across the whole mouth and both doors.
            float sz = Mathf.Abs(SwingJobBankSet.KerbZ - SwingJobBankSet.StreetZ) - 1.4f;
            // The street area between −37 and LinesX is closed from the start, even though the
            // barriers appear later in Lines.
            CloseLocal(-37f, LinesX, SwingJobBankSet.StreetZ - sz - 0.2f, SwingJobBankSet.StreetZ + sz + 0.2f);
            foreach (var c in _cruisers)
            {
                SwingSpotClear.Clear(Road(c.slot, SwingJobBankSet.KerbZ), SwingJobBankSet.Yaw(Vector3.right), 3.2f, 1.2f, "the bank's cruiser", 0.6f);
                CloseLocal(c.slot - 3.4f, c.slot + 3.4f, SwingJobBankSet.KerbZ - 1.6f, SwingJobBankSet.KerbZ + 1.2f);
            }
        }

        /// <summary>
        /// Builds the cruiser under _street at position x and sets it parked, taking its axis and
        /// direction from its facing, as PlaceChaser does.
        /// </summary>
        void MakeCruiser(Cruiser c, float x)
        {
            int n = _cruisers.IndexOf(c);
            var r = SwingCopCars.NewCruiser(_street, "Bank cruiser " + (n + 1) + "~nomerge", n, SwingCopCars.Model.Marked);
            c.root = r.root; c.car = r.shell; c.red = r.barRed; c.blue = r.barBlue;
            c.x = x; c.made = true;
            PoseCruiser(c);
            var t = c.car; t.parked = true; t.speed = 0;
            var f = c.root.forward;
            t.alongZ = Mathf.Abs(f.z) >= Mathf.Abs(f.x);
            // Mathf.Sign returns 1 for zero, so a car facing exactly across still gets a
            // direction.
            t.dir = t.alongZ ? Mathf.Sign(f.z) : Mathf.Sign(f.x);
        }

        /// <summary>
        /// Poses a cruiser from its distance to its slot, swinging it from LaneOut into the lane
        /// over the last 14 m onto the kerb line.
        /// </summary>
        void PoseCruiser(Cruiser c)
        {
            float side = Mathf.Sign(c.slot);
            float d = Mathf.Abs(c.x - c.slot);
            float t = Mathf.Clamp01(d / 14f);
            // This smoothstep eases the swing. For example, d = 7 gives t = 0.5, so the car is
            // LaneOut/2 from the kerb and tilted 0.3.
            t = t * t * (3 - 2 * t);
            float z = SwingJobBankSet.KerbZ - LaneOut * t;
            // The car faces away from its slot's side, toward the centre, with a slight sideways
            // tilt that is 0.16 at the slot and largest halfway through the swing.
            var tail = V(-side, 0, d < 14f ? Mathf.Lerp(0.16f, 0.3f, Mathf.Sin(t * Mathf.PI)) : 0);
            c.root.SetPositionAndRotation(Road(c.x, z), Quaternion.Euler(0, SwingJobBankSet.Yaw(tail), 0));
        }

        /// <summary>
        /// Locks the cruiser at its slot, blocks walkers from its footprint with a 0.3 m margin,
        /// opens both front doors and marks the police as up.
        /// </summary>
        void Arrived(Cruiser c)
        {
            c.stood = true;
            c.x = c.slot;
            c.speed = 0;
            PoseCruiser(c);
            // a box across the slot.
            float len = c.car.kind.l / U, wide = c.car.kind.w / U;
            float yaw = c.root.eulerAngles.y;
            // The box is aligned with the car's current yaw, so it follows the slight angle at
            // which the car is parked.
            SwingWalkBlockers.BoxMetres(PoliceBlockers, c.root.position + Vector3.up * 0.8f, new Vector3(wide + 0.3f, 1.6f, len + 0.3f), yaw);
            SwingFidelityCar.SetFrontDoorOpen(c.car, -1, 62);
            SwingFidelityCar.SetFrontDoorOpen(c.car, 1, 56);
            SwingFidelityCar.Animate(c.car, 0, 0, 0, 0);
            _policeUp = true;
            if (_hero) return;
            // On the villain side, an arrival brings the next police line forward to 1.5 s away
            // unless it is already within 3 s, and holds until 6 s later.
            if (_on && _policeSayAt > _t + 3) { _policeSayAt = _t + 1.5f; _policeHeldTill = _t + 6; }
        }

        /// <summary>
        /// Lets out at most two men per cruiser, one 1.3 m to each side of the slot; out_ counts
        /// how many are out.
        /// </summary>
        void MenOut(Cruiser c, bool underTheCut)
        {
            if (c.out_ >= 2) return;
            float x = c.slot + (c.out_ == 0 ? -1.3f : 1.3f);
            Vector3 at = Road(x, SwingJobBankSet.KerbZ - 1.8f);
            if (_hero)
            {
                // Officers are paired to cruisers by list order, two per cruiser; with too few
                // officers the cruiser counts as done.
                int i = _cruisers.IndexOf(c) * 2 + c.out_;
                if (i >= _officers.Count) { c.out_ = 2; return; }
                // A spot in view leaves out_ unchanged, so PoliceEyes tries again later;
                // underTheCut skips the sight check.
                if (!underTheCut && SwingJobUnseen.Seen(at)) return;
                var a = _officers[i];
                if (a != null && !a.Down)
                {
                    On(a, at, SwingJobBankSet.Yaw(new Vector3(-x, 0, 12)));
                    var door = W(V(c.out_ == 0 ? -0.6f : 0.6f, 1.3f, 0.5f));
                    a.AimAt(() => door, 0.35f);
                }
            }
            else
            {
                if (c.unit < 0) return;
                if (!underTheCut && SwingJobUnseen.Seen(at)) return;
                // A null from _hands.Next also leaves the count unchanged, so it is retried.
                if (_hands.Next(c.unit, true, !_policeFreed, underTheCut) == null) return;
            }
            c.out_++;
            // When the sight check is skipped, the second man is placed right away in the same
            // call.
            if (underTheCut && c.out_ < 2) MenOut(c, true);
        }

        /// <summary>
        /// Moves cruisers that have not stood yet toward their slots, keeps their strobes going
        /// and, while live, plays distant sirens and the police lines.
        /// </summary>
        void StepPolice(float dt)
        {
            if (_street == null) return;
            bool live = _on && _part != Part.Film;
            for (int i = 0; i < _cruisers.Count; i++)
            {
                var c = _cruisers[i];
                if (!c.made) continue;
                if (!SwingReplay.Replaying) SwingCopCars.Seats(c.car, c.out_ < 1, c.out_ < 2);
                // Cruisers do not move in the Film part.
                if (!c.stood && _part != Part.Film)
                {
                    float d = Mathf.Abs(c.x - c.slot);
                    if (d < 0.15f) { Arrived(c); continue; }
                    // it stops dead while the player stands just ahead of its nose.
                    var aheadPoint = c.root.position + c.root.forward * 4.5f;
                    bool inTheWay = _motor != null && Flat(_motor.transform.position - aheadPoint) < 2.6f;
                    // Speed follows sqrt(14·d), a 7 m/s² stopping curve with a 1.4 floor, capped
                    // at RunPace; for example, d = 2 gives about 5.3.
                    c.speed = inTheWay ? 0f : Mathf.Min(RunPace, Mathf.Max(1.4f, Mathf.Sqrt(2 * 7f * d)));
                    c.x = Mathf.MoveTowards(c.x, c.slot, c.speed * dt);
                    PoseCruiser(c);
                    SwingFidelityCar.Animate(c.car, 0, c.speed * U, 0, dt);
                }
            }
            // Strobes run even when not live, so the lights keep flashing in Film.
            Strobes();
            if (!live) return;
            _sirenAt -= dt;
            if (_policeUp && _sirenAt <= 0f)
            {
                // Off-screen sirens come every 20 to 36 seconds from 95 m along the street on
                // either side.
                _sirenAt = Random.Range(20f, 36f);
                SwingSfx.Scene("siren_police", Road(Random.value < 0.5f ? -95 : 95, SwingJobBankSet.StreetZ) + Vector3.up * 2, 0.7f, 40, 22000f);
            }
            // At most three lines are spoken, 21 s apart, during Fight or Vault, or during Carry
            // on the villain side, and never over a subtitle that is showing.
            if (_policeUp && _policeSaid < 3 && _t >= _policeSayAt &&
                ((_part == Part.Fight || _part == Part.Vault) || (!_hero && _part == SwingJobBank.Part.Carry)) && !SwingSubtitle.Up)
            {
                switch (_policeSaid)
                {
                    case 0: SwingJobs.Speak("ch3_bank_police_1", "POLICE", "This is the police. The bank is surrounded."); break;
                    case 1: SwingJobs.Speak("ch3_bank_police_2", "POLICE", "Send the hostages out with their hands up."); break;
                    case 2: SwingJobs.Speak("ch3_bank_police_3", "POLICE", "All units, hold the line. Nobody leaves that building."); break;
                }
                _policeSaid++;
                _policeSayAt = _t + 21f;
            }
        }

        /// <summary>
        /// Spawns cruisers that are due, lets men out of those that have stood, and puts up the
        /// barrier lines once things have settled.
        /// </summary>
        void PoliceEyes()
        {
            if (_street == null) return;
            bool anyMoving = false;
            int standing = 0;
            foreach (var c in _cruisers)
            {
                if (!c.made && _t >= c.due)
                {
                    // Tries 70, 140 and 210 m beyond the slot on its own side and spawns at the
                    // first spot out of view; if all three are seen, it tries again on a later
                    // call.
                    for (int k = 1; k <= 3; k++)
                    {
                        float x = c.slot + Mathf.Sign(c.slot) * 70 * k;
                        if (SwingJobUnseen.Seen(new Bounds(Road(x, SwingJobBankSet.KerbZ - LaneOut) + Vector3.up * 0.9f, new Vector3(5.6f, 1.8f, 5.6f)))) continue;
                        MakeCruiser(c, x);
                        c.speed = RunPace;
                        SwingSfx.Scene("siren_police", c.root.position + Vector3.up, 0.9f, 40, 22000f);
                        break;
                    }
                }
                // Parked cruisers keep calling MenOut until both men are out.
                if (c.stood) { standing++; if (c.out_ < 2) MenOut(c, false); }
                else if (c.made) anyMoving = true;
            }
            // the tape goes across after both doors are open, not while either car is still rolling in.
            if (!_linesUp && !anyMoving && standing >= 3) Lines();
        }

        /// <summary>
        /// Jumps the police straight into position: builds any cruiser that is due at its slot,
        /// parks those still moving and puts their men out regardless of sight.
        /// </summary>
        void PoliceRestage(bool freed)
        {
            if (_street == null || _part == SwingJobBank.Part.Queue) return;
            _policeFreed = freed;
            _policeHeldTill = _t + 6;
            foreach (var c in _cruisers)
            {
                if (!c.made && c.due <= _t) MakeCruiser(c, c.slot);
                if (c.made && !c.stood) Arrived(c);
                // Resetting out_ lets MenOut place both men again, on the hero side at the same
                // officer indices.
                c.out_ = 0;
                if (c.stood) MenOut(c, true);
            }
        }

        /// <summary>
        /// Releases the hold on every cruiser's police unit a single time; the hero side has no
        /// units, so it does nothing there.
        /// </summary>
        void PoliceFree(string why)
        {
            if (_policeFreed || _hero) return;
            _policeFreed = true;
            foreach (var c in _cruisers) if (c.unit >= 0) _hands.Hold(c.unit, false);
            Log("the police open up: " + why);
        }

        // two lines across the road, each carriageway-width of jerseys with an amber light on
        // every other one, and a sawhorse by each.
        void Lines()
        {
            // Half the street's width less 1.4 m, the same span PoliceBegin closes.
            float sz = Mathf.Abs(SwingJobBankSet.KerbZ - SwingJobBankSet.StreetZ) - 1.4f;
            float st = SwingJobBankSet.StreetZ;
            // a line only goes up where nobody can see it go up.
            foreach (float x in new[] { -37f, LinesX })
            {
                var span = new Bounds(Road(x, st - sz), Vector3.zero);
                span.Encapsulate(Road(x, st + sz) + Vector3.up * 1.1f);
                span.Expand(new Vector3(0.8f, 0, 0.8f));
                // Leaving without setting _linesUp makes PoliceEyes try again later, so both lines
                // go up together or not at all.
                if (SwingJobUnseen.Seen(span)) return;
                if (SwingJobUnseen.Seen(new Bounds(W(V(x, 0, -3.2f)) + Vector3.up * 0.55f, new Vector3(2.8f, 1.1f, 2.8f)))) return;
            }
            _linesUp = true;
            // The three materials are made on the first successful call and reused afterwards.
            if (_jersey == null)
            {
                _jersey = PoliceMat("BankJersey", new Color(0.62f, 0.61f, 0.58f), 0.15f);
                _horse = PoliceMat("BankSawhorse", new Color(0.1f, 0.2f, 0.45f), 0.3f);
                _amber = PoliceMat("BankAmber", new Color(1, 0.6f, 0.1f), 0.4f);
                _amber.EnableKeyword("_EMISSION"); _amber.SetColor("_EmissionColor", new Color(1, 0.55f, 0.1f) * 2);
            }
            float perp = SwingJobBankSet.Yaw(Vector3.forward);
            foreach (float x in new[] { -37f, LinesX })
            {
                // Jerseys are about 2.2 m apart with at least two per line; for example, sz = 5
                // gives 4 jerseys spaced 2.5 m and centred at −3.75, −1.25, 1.25 and 3.75 from the
                // street centre.
                int n = Mathf.Max(2, Mathf.FloorToInt(sz * 2 / 2.2f));
                for (int i = 0; i < n; i++)
                {
                    float z = st - sz + (i + 0.5f) * (sz * 2 / n);
                    var at = Road(x, z);
                    Barrier(_jersey, at + Vector3.up * 0.2f, new Vector3(0.6f, 0.4f, 1.9f), perp, false);
                    // Only the upper jersey piece is solid; the base and the amber light are for
                    // looks only.
                    Barrier(_jersey, at + Vector3.up * 0.5f, new Vector3(0.28f, 0.6f, 1.9f), perp, true);
                    if ((i & 1) == 0) Barrier(_amber, at + Vector3.up * 0.86f, new Vector3(0.14f, 0.14f, 0.14f), perp, false);
                }
                var sa = W(V(x, 0, -3.2f));
                Barrier(_horse, sa + Vector3.up * 0.9f, new Vector3(0.1f, 0.22f, 2.4f), perp, true);   // the crosspiece
                foreach (float leg in new[] { -1f, 1f })
                    Barrier(_horse, W(V(x, 0, -3.2f + leg)) + Vector3.up * 0.45f, new Vector3(0.45f, 0.9f, 0.08f), perp, false);
            }
            Log("the street's closed at both ends");
        }

        // solid pieces get a collider and block walkers.
        void Barrier(Material m, Vector3 at, Vector3 size, float yaw, bool solid)
        {
            // Parented under _street so PoliceStrike removes it with everything else.
            var g = new GameObject("Police line", typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.SetParent(_street, false);
            g.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            g.GetComponent<MeshRenderer>().sharedMaterial = m;
            g.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
            g.transform.localScale = size;
            if (!solid) return;
            // A unit collider is scaled by the object's localScale, so it matches the visible
            // size.
            g.AddComponent<BoxCollider>().size = Vector3.one;
            SwingWalkBlockers.BoxMetres(PoliceBlockers, at, size + new Vector3(0.2f, 0, 0), yaw);
        }

        /// <summary>
        /// Builds a Standard-shader material with the given colour and _Glossiness value.
        /// </summary>
        static Material PoliceMat(string name, Color c, float smooth)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            m.SetFloat("_Glossiness", smooth);
            return m;
        }

        /// <summary>
        /// Uses the replay pose time during playback, so the strobes match the recording.
        /// </summary>
        void Strobes()
        {
            float t = SwingReplay.Replaying ? SwingReplay.PoseTime : Time.time;
            foreach (var c in _cruisers)
                if (c.made) SwingCopCars.Flash(c.red, c.blue, t + c.phase / 1.55f, true);
        }

        /// <summary>
        /// Checks only the direct children of _street.
        /// </summary>
        bool PoliceSeen()
        {
            if (_street == null) return false;
            for (int i = 0; i < _street.childCount; i++) if (SwingJobUnseen.SeenDrawn(_street.GetChild(i))) return true;
            return false;
        }

        /// <summary>
        /// Clears the closed areas and walker blockers, forgets the cruiser cars in the damage,
        /// occupant and props systems, then destroys the street root and resets the police state.
        /// </summary>
        void PoliceStrike()
        {
            Open();
            SwingWalkBlockers.Clear(PoliceBlockers);
            // This runs before the list is cleared so each car can still be reached.
            foreach (var c in _cruisers) if (c.car != null) { SwingCarDamage.Forget(c.car); SwingTrafficOccupants.Forget(c.car); SwingStreetPropsDriver.Forget(c.car); }
            _cruisers.Clear();
            if (_street != null) Destroy(_street.gameObject);
            _street = null;
            _policeUp = _policeFreed = _linesUp = false;
            _policeSaid = 0;
            _sirenAt = 0f;
        }

        /// <summary>
        /// Returns the first person whose at matches, or null.
        /// </summary>
        SwingJobBank.Person PersonOf(int at) { foreach (var p in _people) if (p.at == at) return p; return null; }

        /// <summary>
        /// Guides the player into the bank queue and up to the window; StepLoud runs on every call,
        /// whatever the part.
        /// </summary>
        void StepQueue(Vector3 me, float dt)
        {
            StepLoud(me, dt);
            if (_part != SwingJobBank.Part.Queue || !_on) return;
            if (_windowDone) { Tell("DRAW YOUR GUN OR USE A POWER."); return; }
            // Holds with a 0.5 margin tells whether the player is inside the bank area, which
            // chooses the prompt.
            bool full = SwingJobBankSet.Holds(me, 0.5f);
            // From step 2 on the player is at the window, and pressing there is possible only
            // while the window is free.
            if (_queueStep >= 2)
            {
                Tell("STEP UP TO THE WINDOW.");
                if (!WindowFree()) return;
                if (Press(me, W(WindowMark), 1.1f, "STEP UP TO THE WINDOW")) { PlayWindow(); return; }
                SwingMarker.Post(W(WindowMark) + Vector3.up * 2.1f, "THE WINDOW", SwingMarker.Kind.Place);
                return;
            }
            // Queue marks are used in reverse: step 0 uses mark 2 and step 1 uses mark 1.
            var me2 = W(LineMarks[2 - _queueStep]);
            bool inLane = Flat(me - me2) < 0.9f && Mathf.Abs(me.y - me2.y) < 1.2f;
            Tell(!full ? "GO INTO THE BANK. JOIN THE QUEUE." : (inLane ? "WAIT YOUR TURN." : "JOIN THE QUEUE."));
            if (!inLane) SwingMarker.Post(me2 + Vector3.up * 2.1f, "THE QUEUE", SwingMarker.Kind.Place);
            // Time in line builds up while the player stays in place and drains when they leave;
            // StepUp fires at 3.4 s on the first step and 3.8 s after that.
            _lineT = inLane ? _lineT + dt : Mathf.Max(0, _lineT - dt);
            if (_lineT >= (_queueStep == 0 ? 3.4f : 3.8f)) StepUp();
        }
    }
}
