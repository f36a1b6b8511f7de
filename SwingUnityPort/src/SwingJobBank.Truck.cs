/*
 * Runs the getaway van for the bank job. It builds one van once and parks it at its home mark with
 * crew loaded. It then finds a straight lane along the back street and moves a small state machine
 * in _ga from Parked through Drive and Halting to Out. StepTruck is the per-step driver, and
 * TruckStopped gives the reason that sends a parked or driving van into Halting; Halt, GotAway and
 * BoxLost turn that into a stop or a failed job. Once the van stands still, OutOfTheBack lets the
 * crew in _aboard out one at a time, and StepGetaway calls TruckCleared when none of them is up.
 * The shared fields _aboard, _outN, _bx, _carrier and _haltAt tie boarding, the drive, the
 * dismount and KeepHands together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort {
    /// <summary>
    /// SwingJobBank.cs - the bank job's armoured car. It waits behind First Harbor Trust with its crew on
    /// board and drives the getaway down the back street with box 1138. It stops when it is shot up, boxed
    /// in, knocked loose, wrecked, taken or its driver is shot, and then its crew come out of the back.
    /// </summary>
    public sealed partial class SwingJobBank : MonoBehaviour {
        /// <summary>
        /// Stores the choice only when one was made (_picked is non-zero) and the story save is in
        /// use and not lent. A value of 1 is logged as opened; any other non-zero value is logged
        /// as sealed.
        /// </summary>
        private void KeepTheAnswer() {
            if (_picked == 0 || !SwingSaveGame.InStory || SwingSaveGame.Lent) return;
            PlayerPrefs.SetInt(OpenedKey, _picked);
            Log($"saved: {OpenedKey} = {_picked} ({(_picked == 1 ? "he opened it" : "sealed")})");
        }
        private void OnGUI() {
            // Draws only on the Repaint event, so the choice is drawn once per frame, and only
            // while it is open. A low GUI.depth puts it in front of GUI drawn at higher depths.
            if (Event.current.type != EventType.Repaint || !_choice.Open) return;
            GUI.depth = -62;
            _choice.Draw(Screen.height * 0.62f, "OPEN IT", "KEEP IT SEALED", 1f);
        }

        /// <summary>
        /// True only when the van exists, is set up, is neither loose nor wrecked, and lies within
        /// 1.5 of its home mark as measured by Flat. StepBoard needs this before anyone can board.
        /// </summary>
        private bool TruckAtHome {
            get { return _truck != null && _truck.root != null && _truck.initialized && !_truck.loose
                     && !_truck.wrecked && Flat(_truck.root.position - W(TruckHomeMark)) < 1.5f; }
        }
        /// <summary>
        /// The carrier counts as aboard only when _bx says so and he is alive, flagged as a van
        /// passenger and listed in _aboard. Halt uses this to decide whether losing the van also
        /// loses the box.
        /// </summary>
        private bool CarrierAboard {
            get { return _bx == Bx.Aboard && _carrier != null && !_carrier.Dead
                     && _carrier.vanPassenger && _aboard.Contains(_carrier); }
        }

        /// <summary>
        /// Heading on the ground plane for a yaw in radians. Yaw 0 points along +Z and yaw π/2
        /// along +X.
        /// </summary>
        private static Vector3 Fwd(float yawRad) { return new Vector3(Mathf.Sin(yawRad), 0, Mathf.Cos(yawRad)); }
        /// <summary>
        /// Distance along the getaway lane from _laneO, taken as a dot product with the normalised
        /// _laneD. It is negative for points before the origin.
        /// </summary>
        private float LaneS(Vector3 p) { return Vector3.Dot(p - _laneO, _laneD); }
        /// <summary>
        /// The height lookup takes coordinates scaled by U, and its result is scaled back by U, so
        /// the point sits on the street surface.
        /// </summary>
        private Vector3 LanePoint(float s) {
            Vector3 p = _laneO + _laneD * s;
            p.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
            return p;
        }

        // =====================================================================
        //  THE ARMOURED CAR: one swat van in the bank's livery, made once and kept for the replay.
        // =====================================================================
        private void MakeTruck() {
            // Builds only while no van with a root exists. A throw during building is logged and
            // leaves _truck null, so the job runs without a getaway.
            if (_truck != null && _truck.root != null) return;
            // Records the attempt whether or not building succeeds; TruckStrike clears it again.
            _truckTried = true;
            try { BuildTruck(); }
            catch (Exception e) {
                Debug.LogException(e);
                _truck = null;
                Log("no armoured car could be made: no getaway");
            }
        }
        private void BuildTruck() {
            // The holder is made once under this component and reused by later builds.
            if (_truckHolder == null) {
                _truckHolder = new GameObject("~The bank's armoured car~nomerge").transform;
                _truckHolder.SetParent(transform, false);
            }
            var v = SwingVan.Create(_truckHolder, SwingVan.Kind.Villain, 1138,
                new List<SwingOpponent>(), TruckPaint, SwingVan.Model.Swat);
            v.root.name = "FirstHarborArmouredCar~nomerge";
            // Starts parked, set up, taken and not driven, the same state ParkTruck restores.
            v.state = "parked"; v.initialized = true; v.taken = true; v.driven = false;
            // A box round the whole van, so it can be hit.
            var hit = v.root.gameObject.AddComponent<BoxCollider>();
            // The collider spans 0 to 3.05 in height, -3.40 to 2.72 along its length and ±1.09
            // across. The livery, the boarding point, GapAhead and OutOfTheBack all measure from
            // these faces.
            hit.center = new Vector3(0f, 1.5236686f, -0.3402367f);
            hit.size = new Vector3(2.1893492f, 3.0473373f, 6.1242604f);
            TruckLivery(v.root);
            _truck = v;
            // The root and, where the model has them, both doors are registered with
            // SwingReplay.Keep.
            SwingReplay.Keep(v.root);
            if (v.DoorL != null) SwingReplay.Keep(v.DoorL);
            if (v.DoorR != null) SwingReplay.Keep(v.DoorR);
            Log("the armoured car made, hidden till Y");
        }
        // Its livery: a gold band down each side, three gun ports and the bank's name.
        private void TruckLivery(Transform root) {
            // Materials are made on the first build and reused; _portMat is made in the same step
            // as _bandMat.
            if (_bandMat == null) {
                _bandMat = SwingLairKit.Std("Bank truck band", new Color(0.7f, 0.55f, 0.28f), 0.45f, 0.75f);
                _portMat = SwingLairKit.Std("Bank truck port", new Color(0.03f, 0.03f, 0.035f), 0.3f, 0.40f);
            }
            // sx is the collider's half width (2.189 / 2) and zMin its back face. With zMax at
            // 0.059, the band centre cz is -1.67 and len is 3.46, drawn 0.3 shorter.
            float sx = 1.0946746f, zMin = -3.4023666f, zMax = 0.059171595f, cz = (zMin + zMax) * 0.5f, len = zMax - zMin;
            // Each side is drawn once: -1 for the left, +1 for the right. The layers sit just
            // outside the face at sx: band 0.012, ports 0.014, text 0.030, so each lies in front
            // of the one beneath.
            foreach (float side in new float[] { -1f, 1f }) {
                SwingLairKit.Quiet(SwingLairKit.Box(root, new Vector3(side * (sx + .012f), 1.62f,
                    cz), new Vector3(0.02f, 0.14f, len - 0.3f), _bandMat, false, 0f, "Bank band"));
                // Three ports per side: PickFor in from the back face, one at the band centre, and
                // one 0.7 short of zMax.
                foreach (float gz in new[] { zMin + PickFor, cz, zMax - 0.7f }) {
                    SwingLairKit.Quiet(SwingLairKit.Box(root, new Vector3(side * (sx + .014f), 2.05f,
                        gz), new Vector3(0.02f, 0.13f, 0.24f), _portMat, false, 0f, "Gun port"));
                }
                // The text is placed at height Calm over the band centre. It is rotated so its
                // forward axis points inward across the van, along -side on X.
                SwingJobBankSet.Text(root, "FIRST HARBOR TRUST", new Vector3(side * (sx + .030f), Calm, cz),
                    Quaternion.LookRotation(new Vector3(-side, 0f, 0f), Vector3.up), 0.22f, TruckGilt);
            }
        }

        // =====================================================================
        //  IN PLAY. The truck waits at its home mark behind the bank with its crew on board.
        // =====================================================================
        private void TruckBegin() {
            // Order matters: the van must exist before ParkTruck places it, and TruckRoute must
            // set _routeOk and _laneIn before ClearTheWayOut reads them.
            MakeTruck();
            ChasersStrike();
            TruckRoute();
            ParkTruck();
            _gotAway = false;
            _ga = Ga.Parked;
            _aboard.Clear();
            _outN = 0;
            _truckSaid = false;
            // Until the van halts, its stop point is its home mark.
            _haltAt = W(TruckHomeMark);
            if (_routeOk) ClearTheWayOut();
            // Without _hero no crew are loaded. StepTruck's parked branch skips an empty _aboard,
            // so a crew-less van stays where it is.
            if (!_hero) return;
            var men = new List<SwingOpponent>(1);
            // One man is asked for from _uTruck, and every man Fill returns is put aboard.
            _hands.Fill(_uTruck, 1, false, false, men);
            foreach (var m in men) Aboard(m);
        }
        // Puts the truck back at its home mark, mended, parked and doors shut.
        private void ParkTruck() {
            var v = _truck;
            if (v == null || v.root == null) return;
            // If the player is at the wheel or getting in or out, he is put out first so the van
            // is not reset under him.
            if (v.driven && SwingDriver.Instance != null && (SwingDriver.Active || SwingDriver.Transitioning))
                SwingDriver.Instance.ExitNow();
            v.SetVisible(true);
            // Bodywork is set up only once; the van is mended on every park.
            if (!v.bodywork) v.Bodywork(null);
            v.Mend();
            // A shot driver is cleared before noDriver is reset, so the crew state of an earlier
            // run does not carry over.
            if (v.noDriver && v.driver != null) SwingCabCrew.Clear(v.driver);
            v.noDriver = false; v.loose = false; v.wrecked = false; v.driven = false; v.taken = true;
            v.hp = v.maxHp; v.speed = 0f; v.lv = Vector3.zero; v.spin = 0f; v.avx = v.avz = 0f;
            v.initialized = true; v.state = "parked"; v.wheelMan = _hero;
            Vector3 home = W(TruckHomeMark);
            // The yaw is computed by SwingJobBankSet.Yaw from Vector3.forward, so home faces the
            // set's forward.
            float yaw = SwingJobBankSet.Yaw(Vector3.forward);
            v.root.SetPositionAndRotation(home, Quaternion.Euler(0f, yaw, 0f));
            // The van keeps its own position, scaled by U, and a yaw in radians beside its
            // transform. Both are set so WriteTransform starts from home.
            v.pos = home * U;
            v.yaw = yaw * Mathf.Deg2Rad;
            // alongZ is true when the heading lies within 30° of the Z axis (|sin| < 0.5), and dir
            // is the sign of the heading on that axis. For example, yaw 180° gives alongZ true and
            // dir -1.
            v.alongZ = Mathf.Abs(Mathf.Sin(v.yaw)) < 0.5f;
            v.dir = (v.alongZ ? Mathf.Cos(v.yaw) : Mathf.Sin(v.yaw)) >= 0f ? 1f : -1f;
            v.SetDoors(0f, 0f);
            v.WriteTransform(0f, Time.time);
            SwingVanController.RegisterOwned(v, false, false);
            // Wear baseline: TruckStopped counts only damage above this, so earlier wear does not
            // stop the van.
            _wear0 = v.Shell != null ? SwingCarDamage.Wear(v.Shell) : 0f;
            _gaSpeed = 0f; _blockedT = 0f; _restT = 0f;
            _lastTruckAt = home;
            // Infinity means nothing is ahead until GapAhead first scans.
            _gapAhead = float.PositiveInfinity;
            // An idle loop runs only with _hero set; with a null clip, TruckEngine just removes
            // the old loop.
            TruckEngine(_hero ? "car_eng_idle" : null, 6f);
            SwingReplay.Touch(v.root);
        }
        private void TruckEngine(string clip, float near) {
            // The old loop is destroyed first, so the van keeps at most one loop. A null or empty
            // clip leaves it with none.
            if (_truckEngine != null) Destroy(_truckEngine.gameObject);
            _truckEngine = null;
            if (string.IsNullOrEmpty(clip) || _truck == null || _truck.root == null) return;
            _truckEngine = SwingSfx.AttachLoop(clip, _truck.root, near);
        }
        // THE TRUCK'S WAY OUT: cleared from the yard to the start of the getaway lane, twelve metres wide,
        // three metres spare at each end.
        private void ClearTheWayOut() {
            // The cleared strip runs from the yard point at z 31 on the home mark's x to the
            // lane's entry point at _laneIn.
            Vector3 at = W(V(TruckHomeMark.x, 0f, 31f)), far = LanePoint(_laneIn);
            Vector3 mid = (at + far) * 0.5f;
            // The half-length is the two points' offset across the lane direction, halved, plus 3.
            // For example, points 20 apart across the lane give halfLen 13, a strip 26 long and 12
            // wide.
            float halfLen = Mathf.Abs(Vector3.Dot(far - at, Vector3.Cross(Vector3.up, _laneD))) * 0.5f + 3f;
            SwingSpotClear.Clear(mid, YawOf(_laneD), 12f, halfLen, "the bank's armoured car's way out",
                0.6f);
        }
        private void Aboard(SwingOpponent o) {
            if (o == null) return;
            // A man already listed is not added twice, but his flags are reset either way.
            if (!_aboard.Contains(o)) _aboard.Add(o);
            o.vanPassenger = true; o.dismount = false; o.armyGo = null; o.returning = false;
        }
        private void TruckRestage() {
            // Rebuilt only if the van was struck or never made.
            if (_truck == null || _truck.root == null) MakeTruck();
            ChasersStrike();
            _truckSaid = false;
            // The getaway already ran and the job went on past it: the truck stays where it stopped.
            if (_hero && _gotAway && _part != Part.Getaway) {
                _aboard.Clear(); _outN = 0;
                _ga = Ga.Out;
                // ChasersAt gets the lane distance of the spot where the van stopped.
                if (_routeOk) ChasersAt(LaneS(_haltAt));
                return;
            }
            ParkTruck();
            _aboard.Clear();
            _outN = 0;
            _ga = Ga.Parked;
            if (!_hero) return;
            var men = new List<SwingOpponent>(2);
            // In the getaway two men are asked for and the first becomes the carrier; otherwise
            // one man is asked for.
            _hands.Fill(_uTruck, _part == Part.Getaway ? 2 : 1, false, false, men);
            foreach (var m in men) Aboard(m);
            if (_part != Part.Getaway) return;
            // _carrier is replaced even when Fill returns nobody, which leaves it null.
            _carrier = men.Count > 0 ? men[0] : null;
            if (_carrier == null) Log("no body free for the man with the box in the truck");
            _haltAt = W(TruckHomeMark);
            // Restaging into the getaway starts the drive from home at once, skipping the parked
            // wait.
            StartDrive();
            ChasersBegin();
        }
        private void SendCarrier() {
            if (!_hero || _bx != Bx.Down) return;
            // Acts only while the box is down. The current carrier goes for it if Able; otherwise
            // NextRunner picks one from DrawerStand.
            RunnerGo(Able(_carrier) ? _carrier : NextRunner(DrawerStand));
        }
        // THE BOARDING: the carrier reaching the back doors of the parked truck goes on board and the doors
        // close behind him.
        private void StepBoard() {
            // Boarding needs the box carried by a living carrier who is not yet a passenger, and
            // the van parked at home and not player-driven.
            if (!_hero || _bx != Bx.Carried || _carrier == null || _carrier.vanPassenger || _carrier.Dead
                || !TruckAtHome || _truck.driven || _ga != Ga.Parked) return;
            // He boards at the back doors, and only close to them.
            Vector3 door = _truck.root.TransformPoint(0f, 0f, -4.3023667f);
            // The door point is 4.30 behind the root, about 0.9 beyond the back face at -3.40. The
            // carrier's anchor, scaled down by U, must be within 1.8 of it.
            if (Flat(_carrier.anchor / U - door) > 1.8f) return;
            Aboard(_carrier);
            // From here CarrierAboard can hold, which turns a "gone" halt into a lost box.
            _bx = Bx.Aboard;
            if (ManagerIn() != null) Say("job_bank_manager_back", "THE MANAGER", "They took it out the back! There's a truck in the yard!");
            // The case is hidden while it rides inside; OutOfTheBack shows it again when the
            // carrier gets out.
            if (_case != null) _case.gameObject.SetActive(false);
            _truck.SetDoors(0f, 0f);
            SwingSfx.Scene("van_doors", door + Vector3.up * AtTheBox, InLineReach, 8f, 22000f);
            Log("the man with box 1138 is in the back of the armoured car");
        }

        // ---- THE GETAWAY: the route, the run, the rest stops ----------------

        // THE GETAWAY ROAD: the back street behind the bank, tried one way and then the other, on the
        // outermost lane, as far as the road allows.
        private void TruckRoute() {
            // Reset first, so a failed search leaves _routeOk false and TruckBegin skips clearing
            // the way out.
            _routeOk = false;
            Vector3 park = W(V(0f, 0f, SwingJobBankSet.BackStreetZ));
            // The direction along the set's right is tried first, then the opposite; the first
            // direction with enough road is used.
            foreach (float sgn in new[] { 1f, -1f }) {
                Vector3 d = SwingJobBankSet.Dir(Vector3.right) * sgn; d.y = 0; if (d.sqrMagnitude < 1e-4f) continue; d.Normalize();
                // onX is true when the street runs mostly along Z; the lane is then placed by its
                // x coordinate, using CellX.
                bool onX = Mathf.Abs(d.z) > Mathf.Abs(d.x);
                float cell = onX ? SwingCityBoxes.CellX : SwingCityBoxes.CellZ;
                // Snaps the park point to the middle of its grid cell. For example, 130 with cell
                // 100 gives round(0.8) = 1, so (1 + 0.5) × 100 = 150.
                float along = (Mathf.Round((onX ? park.x : park.z) * U / cell - 0.5f) + 0.5f) * cell;
                // Asks for the outermost lane (LaneCount - 1) on the side given by the direction's
                // sign.
                float lane = SwingRoads.LaneAt(onX, along, onX ? Mathf.Sign(d.z) : Mathf.Sign(d.x),
                    SwingRoads.LaneCount(onX) - 1);
                Vector3 o = onX ? new Vector3(lane / U, 0f, park.z) : new Vector3(park.x, 0f, lane / U);
                // The run starts 11 past the home mark's x, with that x mirrored by the
                // direction's sign.
                float start = sgn * TruckHomeMark.x + 11f;
                float end = start;
                // Steps of 6 out to RunMost. end is the last step where RoadAllowed passes with a
                // 12 clearance, so the true end of the road can lie up to 6 further on.
                for (float s = start; s <= start + RunMost; s += 6f) {
                    Vector3 p = o + d * s; if (!SwingRoads.RoadAllowed(p.x * U, p.z * U, 12f)) break;
                    end = s;
                }
                // Too short a road rejects this direction; for example, if the first step already
                // fails, end - start is 0.
                if (end - start < RunLeast) {
                    Log($"the street behind it, {(sgn > 0f ? "away from" : "past")} the bank: only {end - start:0} m of road");
                    continue;
                }
                _laneO = o; _laneD = d; _laneIn = start; _laneEnd = end; _routeOk = true;
                Log($"the getaway's road: out of the yard's back and {(sgn > 0f ? "away from the bank" : "behind it")}, {end - start:0} m of the street behind");
                return;
            }
            Log("no road behind the bank for the armoured car: no getaway (the box stays inside)");
        }
        // PUT it in gear: doors shut, the engine up, a skid off the line.
        private void StartDrive() {
            // Timers and speed are reset even if the van is gone, so the next TruckDrive starts
            // from rest.
            _ga = Ga.Drive; _gaSpeed = 0f; _blockedT = 0f; _scanAt = 0f; _restT = 0f;
            if (_truck == null || _truck.root == null) return;
            // The wear baseline is retaken here, so the damage count toward "shot up" restarts
            // when the drive begins.
            _wear0 = _truck.Shell != null ? SwingCarDamage.Wear(_truck.Shell) : 0f;
            _truck.SetDoors(0f, 0f);
            TruckEngine("car_eng_high_on", 10f);
            // 0.82 is the low end of the pitch range TruckDrive sets, which runs from 0.82 to 1.22
            // at full time scale.
            if (_truckEngine != null) _truckEngine.pitch = 0.82f;
            SwingSfx.Scene("car_skid", _truck.root.position + Vector3.up * 0.3f, InLineReach, 12f, 22000f);
        }
        private void GetawayBegin() {
            Go(Part.Getaway);
            _gotAway = true;
            // The stop point starts at the van's current spot, or at home if the van is gone.
            _haltAt = _truck != null && _truck.root != null ? _truck.root.position : W(TruckHomeMark);
            // Only a parked van is started; a van already driving or stopping keeps its state. A
            // parked van that cannot go is halted at once.
            if (_ga == Ga.Parked) {
                string why = TruckStopped();
                if (why == null) { StartDrive(); ChasersBegin(); }
                else Halt(why);
            }
            Say("job_bank_colonel_truck", "THE COLONEL", "Box eleven thirty-eight is in that truck. Stop it.");
            // The pursuit line is said only if the van is actually driving.
            if (_ga == Ga.Drive) Say("job_bank_police_pursuit", "POLICE", "All units, armoured car out of First Harbor Trust. In pursuit.");
            Save();
        }
        private void StepTruck(float dt, bool held) {
            var v = _truck;
            // Does nothing during a replay or while the job is off.
            if (v == null || v.root == null || !_on || SwingReplay.Replaying) return;
            Vector3 at = v.root.position;
            // _truckMoved is the van's flat speed taken from its transform. Halting uses it when
            // the script is not the one moving the van.
            _truckMoved = dt > 0f ? Flat(at - _lastTruckAt) / dt : 0f;
            _lastTruckAt = at;
            switch (_ga) {
                case Ga.Parked: {
                    // An empty van never halts from the parked state.
                    if (_aboard.Count == 0) break;
                    string why = TruckStopped();
                    if (why == null) break;
                    if (_part == Part.Queue) Loud("their truck in the yard: " + why);
                    Halt(why);
                    return;
                }
                case Ga.Drive: {
                    // held pauses the drive without checking for a stop.
                    if (held) break;
                    string why = TruckStopped();
                    if (why != null) { Halt(why); return; }
                    TruckDrive(dt);
                    // Reaching _laneEnd along the lane means the van got away, and the job fails.
                    if (LaneS(v.root.position) >= _laneEnd) { GotAway(); return; }
                    break;
                }
                case Ga.Halting: {
                    if (!v.initialized) break;
                    // onItsOwn means the script still moves the van, so it coasts down at 7 per
                    // second. Otherwise stillness is judged from _truckMoved.
                    bool onItsOwn = !v.loose && !v.driven && !v.wrecked;
                    if (onItsOwn && _gaSpeed > 0f) {
                        _gaSpeed = Mathf.MoveTowards(_gaSpeed, 0f, 7f * dt);
                        Vector3 p = v.pos / U + Fwd(v.yaw) * _gaSpeed * dt;
                        v.pos = p * U;
                        v.speed = _gaSpeed * U;
                        v.WriteTransform(dt, Time.time);
                    }
                    // For example, coasting from 10 takes about 1.4 s to drop under 0.2, then
                    // needs 0.3 s at rest before the doors open.
                    bool still = v.driven || (onItsOwn ? _gaSpeed < 0.2f : _truckMoved < 0.4f);
                    _restT = still ? _restT + dt : 0f;
                    // It must stay still for 0.3 s when coasting or player-driven, and for 0.7 s
                    // when loose or wrecked.
                    if (_restT < (onItsOwn || v.driven ? 0.3f : 0.7f)) break;
                    // The stop point is fixed here; TruckRestage and KeepHands read it later.
                    _haltAt = Floor(v.root.position);
                    // The first man leaves 0.4 after the doors open.
                    _ga = Ga.Out; _outN = 0; _outAt = _t + 0.4f;
                    v.SetDoors(1.32f, 1.32f);
                    SwingSfx.Scene("van_doors", v.root.TransformPoint(0f, AtTheBox, -3.4023666f), InLineReach, 8f, 22000f);
                    // The idle loop stays only if the van still has a driver and is neither
                    // wrecked nor player-driven.
                    TruckEngine(v.noDriver || v.wrecked || v.driven ? null : "car_eng_idle", 6f);
                    Log($"the armoured car at a stand, {Flat(_haltAt - Centre):0} m from the bank: its back doors open");
                    return;
                }
                case Ga.Out:
                    // One man gets out every PickFor, in _aboard order. Dead or removed men still
                    // use up a turn, since OutOfTheBack returns early for them.
                    if (_outN < _aboard.Count && _t >= _outAt) {
                        OutOfTheBack(_outN);
                        _outN++;
                        _outAt = _t + PickFor;
                    }
                    break;
            }
        }
        // Out of the yard first, then down the lane a little ahead of itself; slows for turns and for
        // whatever is in front of it.
        private void TruckDrive(float dt) {
            var v = _truck;
            Vector3 p = v.pos / U;
            float yaw = v.yaw;
            Vector3 local = SwingJobBankSet.Local(p);
            Vector3 aim;
            float want;
            // While still in the yard (local z below 27.8 and x above 24), it heads for the exit
            // point at z 35 at speed 6. After that it chases a point on the lane.
            if (local.z < 27.8f && local.x > 24f) {
                aim = W(V(TruckHomeMark.x, 0f, 35f));
                want = 6f;
            } else {
                // The target is 12 ahead, never based on less than _laneIn - 4 and never past
                // _laneEnd + 30, so the van keeps driving through the end point. For example, at s
                // 50 it aims for s 62.
                aim = _laneO + _laneD * Mathf.Min(Mathf.Max(LaneS(p), _laneIn - 4f) + 12f, _laneEnd + 30f);
                want = TruckPace;
            }
            Vector3 to = aim - p; to.y = 0f;
            float turn = 0f;
            if (to.sqrMagnitude > 0.01f) {
                // turn is the signed shortest angle to the target, in radians.
                turn = Mathf.DeltaAngle(yaw * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                // Steering depends on speed: at rest it turns at 15% of TruckTurn, and at full
                // rate from speed 2.55 up.
                float most = TruckTurn * dt * Mathf.Clamp01(_gaSpeed / 3f + 0.15f);
                yaw += Mathf.Clamp(turn, -most, most);
            }
            // Sharp turns slow it: an error of 1.1 radians or more caps speed at 4.5, and no error
            // leaves TruckPace.
            want = Mathf.Min(want, Mathf.Lerp(TruckPace, 4.5f, Mathf.Clamp01(Mathf.Abs(turn) / 1.1f)));
            // GapAhead runs only once per ScanEvery; its last result is reused between scans.
            if (_t >= _scanAt) {
                _scanAt = _t + ScanEvery;
                // 2.72 is the collider's front face and 1.09 its half width.
                _gapAhead = GapAhead(p, Fwd(yaw), 2.7218933f, 1.0946746f, v.Shell);
            }
            // Caps speed at what can stop within the gap at 7 per second: sqrt(2 × 7 × (gap -
            // 1.5)). For example, a gap of 8.5 gives sqrt(98) ≈ 9.9.
            if (!float.IsPositiveInfinity(_gapAhead)) want = Mathf.Min(want, Mathf.Sqrt(14f * Mathf.Max(0f, _gapAhead - 1.5f)));
            // Boxed-in time grows while something is within 6 and the van is nearly stopped, and
            // drains at the same rate otherwise. Above 3.5, TruckStopped reports "boxed in".
            _blockedT = _gapAhead < 6f && _gaSpeed < 0.6f ? _blockedT + dt : Mathf.Max(0f, _blockedT - dt);
            // Accelerates at TruckAccel and brakes at 7.
            _gaSpeed = Mathf.MoveTowards(_gaSpeed, want, (want > _gaSpeed ? TruckAccel : 7f) * dt);
            p += Fwd(yaw) * _gaSpeed * dt;
            v.pos = p * U; v.yaw = yaw; v.speed = _gaSpeed * U;
            v.alongZ = Mathf.Abs(Mathf.Sin(yaw)) < 0.5f;
            v.dir = (v.alongZ ? Mathf.Cos(yaw) : Mathf.Sin(yaw)) >= 0f ? 1f : -1f;
            v.lane = (v.alongZ ? p.x : p.z) * U;
            v.WriteTransform(dt, Time.time);
            // Pitch rises with speed from 0.82 to 1.22 and is scaled by time scale, which is
            // floored at 0.05.
            if (_truckEngine != null)
                _truckEngine.pitch = (0.82f + 0.4f * Mathf.Clamp01(_gaSpeed / TruckPace)) * Mathf.Max(0.05f, Time.timeScale);
        }
        // The free road in front of the nose: the player's motor, then the nearest car that is neither a
        // chaser nor the truck itself.
        private float GapAhead(Vector3 p, Vector3 f, float nose, float halfW, SwingTraffic.Car skip) {
            float gap = float.PositiveInfinity;
            // The player's motor counts if it is within 24 ahead of the nose, no more than 0.5
            // behind it, within the half width plus 0.7 to either side and within 1.8 in height.
            // The gap keeps a 0.6 margin.
            if (_motor != null) {
                Vector3 d = _motor.transform.position - p;
                float ahead = Vector3.Dot(d, f) - nose;
                float aside = Mathf.Abs(Vector3.Dot(d, Vector3.Cross(Vector3.up, f)));
                if (ahead > -0.5f && ahead < 24f && aside < halfW + 0.7f && Mathf.Abs(d.y) < 1.8f)
                    gap = Mathf.Max(0f, ahead - 0.6f);
            }
            // Traffic is probed every 1.8 along the path, stopping once past a nearer motor. The
            // first car found that is neither a chaser nor the van's own shell sets the gap, less
            // 3.23, and ends the probe.
            float reach = halfW * U * 0.7f;
            for (float s = nose + 0.5f; s < nose + 24f && s - nose < gap; s += 1.8f) {
                Vector3 q = (p + f * s) * U;
                var car = SwingTraffic.VanCarAt(q.x, q.z, reach, skip);
                if (car == null || IsChaser(car)) continue;
                if (_truck != null && ReferenceEquals(car, _truck.Shell)) continue;
                gap = Mathf.Min(gap, Mathf.Max(0f, s - nose - 3.2307692f));
                break;
            }
            return gap;
        }
        // Why the truck can no longer go on, or null while it can.
        private string TruckStopped() {
            var v = _truck;
            // Checked in order, so the first reason that holds is the one given; for example, a
            // wrecked van with no driver reports "wrecked".
            if (v == null || v.root == null || !v.initialized) return "gone";
            if (v.loose) return "knocked loose";
            if (v.wrecked) return "wrecked";
            if (v.noDriver) return "its driver shot dead at the wheel";
            if (v.driven) return "he took it";
            var shell = v.Shell;
            // Damage counts from the _wear0 baseline, or at once if the shell is dead.
            if (shell != null && (SwingCarDamage.Wear(shell) - _wear0 >= TruckWearToStop || SwingCarDamage.Dead_(shell)))
                return "shot up";
            if (_blockedT > 3.5f) return "boxed in";
            return null;
        }
        private void Halt(string why) {
            _ga = Ga.Halting;
            _restT = 0f;
            _blockedT = 0f;
            Log("the armoured car stops: " + why);
            SwingJobs.Note("the bank's armoured car stops: " + why);
            // Only a vanished van loses the box; after any other halt the crew come out with it.
            if (why == "gone" && CarrierAboard) BoxLost();
        }
        private void BoxLost() {
            Log("failed: box 1138 went down with the armoured car");
            // End runs only when Fail returns false.
            if (SwingJobs.Fail("BOX 1138 WENT DOWN WITH THE TRUCK", true, null, 0f)) return;
            End();
        }
        private void GotAway() {
            Log("failed: the armoured car got away");
            // As with BoxLost, End runs only when Fail returns false.
            if (SwingJobs.Fail("THE ARMOURED CAR GOT AWAY", true, null, 0f)) return;
            End();
        }
        // One of the crew out of the back doors, left and right in turn.
        private void OutOfTheBack(int k) {
            var man = _aboard[k];
            var v = _truck;
            if (man == null || man.Dead || man.corpseRemoved || v == null || v.root == null) return;
            Vector3 fwd = v.root.forward; fwd.y = 0f;
            // A forward with no length on the ground falls back to the lane direction.
            fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : _laneD;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // The exit spot is 5.80 behind the root, 2.4 beyond the back face. Even k steps out
            // 1.3 to the left, odd k 1.3 to the right (side is the van's right).
            Vector3 at = v.root.position + fwd * -5.8023667f + side * ((k & 1) == 0 ? -1.3f : 1.3f);
            at.y = SwingCityBoxes.StreetSurfaceHeightAt(at.x * U, at.z * U) / U;
            Vector3 spot = at * U, free = spot;
            // A free spot nearby is used only if it lies within sqrt(731.16) ≈ 27.04 of the
            // planned spot, in U-scaled units.
            if (SwingOpponentAI.FreeStandingSpot(ref free) && (free - spot).sqrMagnitude < 731.1616f) spot = free;
            man.vanPassenger = false; man.populationDisabled = false; man.dismount = false; man.armyGo = null;
            man.returning = false; man.armyPin = false; man.armyHold = false;
            SwingVanController.DismountTo(v, man, k, spot);
            // Staggers the crew: the k-th man waits at least 0.4 + 0.2k before attacking.
            man.attackCool = Mathf.Max(man.attackCool, 0.4f + k * 0.2f);
            bool carrier = ReferenceEquals(man, _carrier);
            // When the carrier gets out, the box counts as carried again and its case is shown.
            if (carrier) {
                _bx = Bx.Carried;
                _caseDown = false;
                if (_case != null) _case.gameObject.SetActive(true);
            }
            // The crew's line is said once per run; TruckBegin and TruckRestage reset _truckSaid.
            if (!_truckSaid) {
                _truckSaid = true;
                Say("job_bank_crew_out", "THE CREW", "Out! Keep him off the box!");
            }
            Log($"one of its crew out of its back ({k + 1} of {_aboard.Count}){(carrier ? ", the man with the box" : "")}");
        }
        private int TruckMenUp() {
            int up = 0;
            foreach (var man in _aboard)
                if (man != null && !man.Dead && !man.corpseRemoved && (man.vanPassenger || StillUp(man))) up++;
            return up;
        }
        private void StepGetaway(Vector3 me, float dt) {
            if (_bx == Bx.Carried) TrackCarrier();
            // Until the van stands with its doors open, the player is pointed at the van; after
            // that, at its crew.
            if (_ga != Ga.Out) {
                Tell("STOP THE ARMOURED CAR. BOX 1138 IS ON BOARD.");
                if (_truck != null && _truck.root != null)
                    SwingMarker.Post(_truck.root.position + Vector3.up * NextFor, "THE ARMOURED CAR", SwingMarker.Kind.Target,
                        SwingType.Metres(Flat(me - _truck.root.position)), true);
                return;
            }
            int up = TruckMenUp();
            Tell("TAKE BOX 1138 FROM THE CREW.");
            SwingHud.Count("job.bank.truck", "CREW", up, SwingUI.DangerC, 5);
            foreach (var man in _aboard)
                if (man != null && !ReferenceEquals(man, _carrier) && !man.vanPassenger && StillUp(man))
                    SwingMarker.Post(man.N[1].pos / U + Vector3.up * 1.1f, "CREW", SwingMarker.Kind.Danger, null, false);
            // Cleared only when nobody is up and every man has had his turn out.
            if (up == 0 && _outN >= _aboard.Count) TruckCleared();
        }
        private void TruckCleared() {
            _caseDown = true;
            _bx = Bx.Down;
            // The case is dropped behind the van only if it is still hidden and the carrier is
            // missing or still inside. Without a van it is dropped at _boxAt.
            if (_case != null && !_case.gameObject.activeSelf && (_carrier == null || _carrier.vanPassenger))
                DropCase(Floor(_truck != null && _truck.root != null ? _truck.root.TransformPoint(0f, 0f, -4.202367f) : _boxAt));
            Go(Part.Box);
            Save();
            bool chased = false;
            // The colonel's line plays only if some chaser is made and not off.
            foreach (var c in _chasers) if (c.made && !c.off) { chased = true; break; }
            if (chased) Say("job_bank_colonel_crew", "THE COLONEL", "They're down. My man will see to them.");
            Log("the armoured car's crew are down");
        }
        private void TruckOver() {
            // The engine loop is kept only while the van is still parked.
            if (_truckEngine != null && _ga != Ga.Parked) TruckEngine(null, 0f);
        }
        private bool TruckSeen() {
            // Counts as seen if the player drives it or SwingJobUnseen.SeenDrawn reports it drawn.
            return _truck != null && _truck.root != null && (_truck.driven || SwingJobUnseen.SeenDrawn(_truck.root));
        }
        private void TruckStrike() {
            ChasersStrike();
            var v = _truck;
            // _truck is cleared and _truckTried reset, so the next MakeTruck builds a new van.
            _truck = null;
            _truckTried = false;
            _aboard.Clear();
            _ga = Ga.Parked;
            _outN = 0;
            if (_truckEngine != null) Destroy(_truckEngine.gameObject);
            _truckEngine = null;
            if (v == null) return;
            if (v.driven && SwingDriver.Instance != null && (SwingDriver.Active || SwingDriver.Transitioning))
                SwingDriver.Instance.ExitNow();
            if (v.driver != null) SwingCabCrew.Clear(v.driver);
            v.initialized = false;
            // Damage tracking for the shell is dropped only if bodywork was set up.
            if (v.bodywork && v.Shell != null) SwingCarDamage.Forget(v.Shell);
            if (v.root != null) {
                // Handed to SwingReplay.Ghost before the object is destroyed.
                SwingReplay.Ghost(v.root.gameObject);
                Destroy(v.root.gameObject);
            }
        }
        // The hands are kept round the bank, or round the stopped truck once all its crew are out and it
        // stopped far from the bank.
        private void KeepHands() {
            if ((_ga == Ga.Halting || _ga == Ga.Out) && _aboard.Count > 0) {
                // While any living man is still riding, no keep area is set this step.
                for (int i = _outN; i < _aboard.Count; i++) {
                    var man = _aboard[i];
                    if (man != null && !man.Dead && man.vanPassenger) return;
                }
                // Once all are out, the area follows the van only if it stopped more than 50 from
                // the bank's centre.
                _hands.Keep(Flat(_haltAt - Centre) > 50f ? _haltAt : Centre, Stray);
                return;
            }
            _hands.Keep(Centre, Stray);
        }
        private static bool HisCar(SwingTraffic.Car c) {
            // True only when the player is driving, or getting in or out of, this exact car.
            return c != null && SwingDriver.Instance != null && ReferenceEquals(SwingDriver.Instance.Car, c)
                && (SwingDriver.Active || SwingDriver.Transitioning);
        }
    }
}
