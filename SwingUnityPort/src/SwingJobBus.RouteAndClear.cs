/*
 * Runs the prison-bus job's closing shot, its rest-stop ring, its teardown, the search for a
 * straight route through the city grid and the escort convoy that drives that route. StepMeasure
 * advances the Measure enumerator one lane direction per call while the job is off. Consider keeps
 * the best run so far in the _b fields, and SetRoute copies them into _a, _fwd, _len and _ringAt,
 * which OnRoute, ClearRing and the convoy read. Retire releases actors, cars and the bus into
 * _goneMen, _goneCars and _goneBuses, then Forgotten resets the shared state. AfterTheCamera
 * empties those queues once each item is unseen; ClearNow empties them at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBus : MonoBehaviour
    {
        // ---- the dialogue ----

        private void PlayArrive(bool stopped)
        {
            // Shots, cues and spoken lines are collected here and handed to Roll together.
            List<SwingCutscene.Shot> sh = new List<SwingCutscene.Shot>();
            List<SwingCutscene.Cue> cu = new List<SwingCutscene.Cue>();
            List<SwingCutscene.Line> ls = new List<SwingCutscene.Line>();
            // The camera looks at a point 2.1 above the bus's reference point, converted by
            // BusFlat like the other bus-relative points here.
            Vector3 look = BusFlat(new Vector3(0f, 2.1f, 0f));
            float speed;

            SwingSpotClear.Clear(BusFlat(new Vector3(4.275f, 0f, ManHitGap)),
                                 BusYaw, 5f, Accel, "the prison bus's end lens", RoofFor);
            Vector3 at = BusFlat(new Vector3(6.775f, DoorRate, 4.3f));
            // The camera spot goes through SwingJobFrame.Clear along with the look point, and the
            // spot it returns is the one used.
            at = SwingJobFrame.Clear(at, look, 2.5f, 40f);
            // The line starts 0.8 s into the shot, and FilmSay gives back its length through
            // speed. The key and the text depend on whether the bus stopped short or reached the
            // end.
            SwingJobs.FilmSay(cu, ls, 0.8f,
                stopped ? "job_bus_colonel_esc_stopped" : "job_bus_colonel_esc_done", Who,
                stopped ? "The bus isn't going anywhere, but he's alive. We'll bring him in from here."
                        : "The bus is in, and he's still breathing. He'll make his court date.", Ink, out speed);
            // The shot covers the 0.8 s lead-in, the spoken line and a 1.2 s tail. A 3 s line
            // gives a 5 s shot.
            float dur = 0.8f + speed + 1.2f;
            var sh0 = Held(0f, dur, at, look, LookAhead,
                           stopped ? "WHERE IT STOPPED" : "THE END OF THE ROAD", () => look);
            PushIn(sh0, 0.8f);
            sh.Add(sh0);
            Roll(stopped ? "THE PRISON BUS: WHERE IT STOPPED" : "THE PRISON BUS: THE COURTHOUSE",
                 sh, cu, ls, () => look, Pass);
        }

        // ---- the ring at the rest stop ----

        private void RestRingOff()
        {
            // Destroys the ring and clears both the reference and the flag, so a second call only
            // resets them.
            if (_restRingT != null) Destroy(_restRingT.gameObject);
            _restRingT = null; _inRestRing = false;
        }

        /// <summary>
        /// Builds a glow disc, a solid ring and a fading column as children of one new root. The
        /// root is parented first and then placed with a world position, so at is a world point
        /// whatever under's transform is. The glow and column colours are copies of c at alpha 0.22
        /// and 0.45.
        /// </summary>
        private static Transform MakeRing(Transform under, Vector3 at, Color c)
        {
            var solid = SwingCourseMission.Solid("Bus ring", c);
            var glow0 = SwingCourseMission.Glow("Bus ring glow", new Color(c.r, c.g, c.b, 0.22f), null);
            var fade = SwingCourseMission.Glow("Bus ring column", new Color(c.r, c.g, c.b, 0.45f),
                                               SwingCourseMission.FadeUp());
            var root = new GameObject("Bus ring").transform;
            // Each layer is parented with worldPositionStays false, so y is a height above the
            // root. The layer gets the shared mesh and material, and shadows are off both ways.
            void Layer(string n, Mesh mesh, Material m, float y)
            {
                var go = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(root, false);
                go.transform.localPosition = Vector3.up * y;
                go.GetComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = m;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
            }
            root.SetParent(under, false);
            root.position = at;
            // The disc and the ring both take 2.1000001. The ring and the column both take
            // RestRingR and sit 0.07 above the root, while the disc sits at BusWearToStop.
            Layer("Glow", SwingCourseMission.Disc(2.1000001f, 48), glow0, BusWearToStop);
            Layer("Ring", SwingCourseMission.Ring(2.1000001f, RestRingR, 64), solid, 0.07f);
            Layer("Column", SwingCourseMission.Tube(RestRingR, 3.2f, 48), fade, 0.07f);
            return root;
        }

        /// <summary>
        /// Ends the job without forcing anything off screen. It stops the film, the choice, the
        /// ring, the music and the raiders, unpins the breacher and the wheel man, and lets the
        /// rigs go. The bus and every actor are queued or destroyed, then the state is reset and
        /// the phase set to Off.
        /// </summary>
        private void Retire()
        {
            // An actor already switched off (or a ghost still standing) goes at
            // once; anything else waits in the gone list until nobody sees it.
            void Away(SwingActor j)
            {
                if (j == null) return;
                if (!j.isActiveAndEnabled || (j.ghost && !j.Down))
                {
                    j.gameObject.SetActive(false);
                    Destroy(j.gameObject);
                }
                else if (!_goneMen.Contains(j)) _goneMen.Add(j);
            }
            // _film and _filmEnd are nulled before f.Stop(false), so any code that reads them
            // while the film stops sees none. A film that is not playing is dropped without Stop.
            if (_film != null && SwingCutscene.Playing)
            {
                var f = _film; _film = null; _filmEnd = null; f.Stop(false);
            }
            _film = null; _filmEnd = null;
            _choice.Close();
            RestRingOff();
            StopMusic();
            RaidersOver();
            if (_breacher != null) _breacher.armyPin = false;
            if (_wheelMan != null) _wheelMan.armyPin = false;
            _hands.Over();
            // Each rig loses its engine sound and riders, and each cruiser's car is queued. The
            // bus rig queues no car because the bus itself goes into _goneBuses just below.
            foreach (var r in Rigs()) Leave(r);
            if (_bus != null)
            {
                if (!_goneBuses.Contains(_bus)) _goneBuses.Add(_bus);
                _bus = null;
            }
            // Every actor list goes through Away, which destroys inactive actors now and queues
            // the rest. Entries in _leaving hold their actor in a.
            Away(_man);
            foreach (var m in _rest) Away(m);
            foreach (var m in _line) Away(m);
            foreach (var m in _running) Away(m);
            foreach (var l in _leaving) Away(l.a);
            if (_dropCar != null) { LeaveCar(_dropCar); _dropCar = null; }
            // Forgotten has to come after the Away calls because it clears the very lists they
            // walk.
            Forgotten();
            _phase = Phase.Off;
        }

        /// <summary>The quit button: now, for sure.</summary>
        private void ClearNow()
        {
            // Retire first queues everything, then the queues below are emptied without waiting
            // for anything to go out of sight.
            Retire();
            _hands.Now();
            RaidersNow();
            // Walking backwards lets RemoveAt run without skipping an entry. Cars the player has
            // taken (HisCar) stay queued, so they are not despawned under him.
            for (int i = _goneCars.Count - 1; i >= 0; i--)
                if (!HisCar(_goneCars[i].car)) { ClearCar(_goneCars[i]); _goneCars.RemoveAt(i); }
            // Every queued man is destroyed here, seen or not.
            foreach (var m in _goneMen)
                if (m != null) Destroy(m.gameObject);
            _goneMen.Clear();
            foreach (var b in _goneBuses) ClearBus(b);
            _goneBuses.Clear();
        }

        /// <summary>
        /// Resets references, lists, counters and flags for the next run. It destroys nothing
        /// itself, so callers must first destroy or queue what these fields point at, as Retire
        /// does, or the objects are no longer reachable from here.
        /// </summary>
        private void Forgotten()
        {
            _film = null; _filmEnd = null;
            _lead = _busRig = _rear = null; _man = null;
            _rest.Clear(); _restSlot.Clear(); _line.Clear(); _running.Clear();
            _leaving.Clear();
            _failed = null; _dropPicked = _dropGoing = false; _roofT = 0f;
            _uGuards = _uOfficers = _uFree = -1; _uCrew = _uSwat = _uCops = -1;
            _crewMen.Clear(); _runners.Clear(); _later.Clear(); _owed.Clear();
            _breacher = _wheelMan = null;
            _passS = float.NaN; _overAt = -1f;
            _cageBlown = _manBare = _runnersHeld = _runnersFree = false;
            // The fight's count and clock start over with the next run.
            _fightersAt = -1f; _fightersMade = 0;
            _crimeNudgeAt = 0f;
            Hush(false);
        }

        // ---- a convoy rig: one bus or one cruiser ----

        /// <summary>Takes a rig away: its engine sound out, its riders cleared,
        /// and its car queued to be cleared once nobody sees it.</summary>
        private void Leave(Rig r)
        {
            if (r == null) return;
            if (r.engine != null) { Destroy(r.engine.gameObject); r.engine = null; }
            r.aboard.Clear();
            // The bus rig and a rig with no car stop here, once the engine and riders are gone.
            if (r.isBus || r.car == null) return;
            bool known = false;
            // The reference scan keeps a car from being queued twice. The rig's block is kept with
            // it so that ClearCar can clear it later.
            foreach (var g in _goneCars) if (ReferenceEquals(g.car, r.car)) { known = true; break; }
            if (!known) _goneCars.Add(new GoneCar{ car = r.car, block = r.block });
            r.car = null;
        }

        /// <summary>A car of the job with no rig: queued to be cleared with the rest.</summary>
        private void LeaveCar(SwingTraffic.Car c)
        {
            if (c == null) return;
            foreach (var g in _goneCars) if (ReferenceEquals(g.car, c)) return;
            // Queued with no block, so ClearCar will only despawn it.
            _goneCars.Add(new GoneCar{ car = c });
        }

        private void ClearCar(GoneCar g)
        {
            // The block is cleared even when the car itself is already gone or traffic is missing.
            if (g.block != null) SwingCarJumps.Clear(g.block);
            var c = g.car;
            if (c == null || c.root == null || SwingTraffic.Instance == null) return;
            // The seated driver and passenger are hidden before the car goes back to traffic.
            SwingFidelityCar.SetSeatedDriverVisible(c, false);
            SwingFidelityCar.SetSeatedPassengerVisible(c, false);
            SwingTraffic.Instance.DespawnCar(c);
        }

        private static void ClearBus(SwingJobBusBody.Built b)
        {
            if (b == null) return;
            // Marking the van uninitialized is what makes OffWhy report the bus as gone. Its crew
            // and its damage record are dropped before the root is destroyed.
            var V = b.van;
            if (V != null)
            {
                if (V.driver != null) SwingCabCrew.Clear(V.driver);
                V.initialized = false;
                if (V.bodywork && V.Shell != null) SwingCarDamage.Forget(V.Shell);
            }
            if (b.root != null) Destroy(b.root.gameObject);
        }

        // ---- camera / replay / lifetime ----

        private void AfterTheCamera()
        {
            // Does nothing without a player motor or during a replay. Job logic runs only while
            // the job is live, the player is alive and no retry is under way. Queue cleanup runs
            // whether the job is live or not.
            if (_motor == null || SwingReplay.Replaying) return;
            _hands.Eyes();
            if (Live && !SwingPlayerDamage.Dead && !SwingJobs.Retrying)
            {
                StepFighters();
                StepDropCar();
                // Raid and corner checks are skipped while a film is playing.
                if (_film == null)
                {
                    RaidEyes();
                    if (Hero) StepCorners();
                }
            }
            RaidersEyes();
            // The ring spot is only cleared while the job is off.
            if (_phase == Phase.Off) ClearRing();
            for (int i = _running.Count - 1; i >= 0; i--)
            {
                var m = _running[i];
                if (m == null) { _running.RemoveAt(i); continue; }
                // A runner stays while he is down, still travelling, seen or held. Otherwise he is
                // destroyed, after RunnerGone when Hero is set.
                if (m.Down || !m.Arrived || SwingJobUnseen.Seen(m) || RunnerHeld(m)) continue;
                if (Hero) RunnerGone(m);
                Destroy(m.gameObject); _running.RemoveAt(i);
            }
            for (int i = _goneMen.Count - 1; i >= 0; i--)
            {
                var m = _goneMen[i];
                // Unlike Away, this destroys a queued man as soon as he is inactive or unseen.
                if (m == null || !m.isActiveAndEnabled || !SwingJobUnseen.Seen(m))
                {
                    if (m != null) Destroy(m.gameObject);
                    _goneMen.RemoveAt(i);
                }
            }
            for (int i = _goneCars.Count - 1; i >= 0; i--)
            {
                var g = _goneCars[i];
                var c = g.car;
                // The player's own car stays queued even out of view. Any other car is cleared
                // once it is missing or no longer drawn on screen.
                if (c == null || c.root == null || (!HisCar(c) && !SwingJobUnseen.SeenDrawn(c.root)))
                { ClearCar(g); _goneCars.RemoveAt(i); }
            }
            for (int i = _goneBuses.Count - 1; i >= 0; i--)
            {
                var b = _goneBuses[i];
                var V = b == null ? null : b.van;
                // A bus still being driven stays queued even out of view.
                if (b == null || b.root == null || (!SwingJobUnseen.SeenDrawn(b.root) &&
                    (V == null || !V.driven)))
                { ClearBus(b); _goneBuses.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Clears the ring's spot once for each approach. Beyond 420 the flag resets. Clearing
        /// happens only between 120 and 330, and only while a box around the ring is unseen. The
        /// 330–420 band neither clears nor resets. Coming in from 500, the flag resets, the spot
        /// clears at 300 if unseen, and nothing happens at 100.
        /// </summary>
        private void ClearRing()
        {
            if (!_routeOk || SwingTraffic.Instance == null) return;
            float dm = Flat(_motor.transform.position - _ringAt);
            if (dm > 420f) { _ringCleared = false; return; }
            if (_ringCleared || dm > 330f || dm < 120f) return;
            if (SwingJobUnseen.Seen(new Bounds(_ringAt + Vector3.up * 0.9f,
                new Vector3(6f, DoorRate, 7f)), null)) return;
            _ringCleared = true;
            SwingSpotClear.Clear(_ringAt, RouteYaw, 3f, 2.6f, "the prison bus's ring", RingAlong);
        }

        // ---- the helpers the convoy logic uses ----

        private Vector3 RouteMiddle { get { return _a + _fwd * (_len * 0.5f); } }
        /// <summary>
        /// Cross(up, forward) is the route's right side. For _fwd +z it gives +x.
        /// </summary>
        private Vector3 Right { get { return Vector3.Cross(Vector3.up, _fwd); } }
        private float RouteYaw { get { return YawOf(_fwd); } }

        private static float Street(Vector3 p)
        {
            // Positions are scaled by U into SwingCityBoxes units, and the height comes back
            // divided by U.
            return SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
        }

        private Vector3 OnRoute(float s)
        {
            // s is the distance in metres along the route from its start _a. The height is snapped
            // to the street surface.
            Vector3 p = _a + _fwd * s;
            p.y = Street(p);
            return p;
        }

        /// <summary>Along-road distance of a map point, for a route on a street.</summary>
        private float AlongSU(Vector3 p) { return (_alongZ ? p.z : p.x) * U; }

        /// <summary>The convoy's rigs front to back, those that exist.</summary>
        private IEnumerable<Rig> Rigs()
        {
            // The order runs front to back. Drive relies on it, because the lead updates its speed
            // before the bus reads it, and the bus before the rear cruiser does.
            if (_lead != null) yield return _lead;
            if (_busRig != null) yield return _busRig;
            if (_rear != null) yield return _rear;
        }

        // ---- the route, measured against the live world ----

        private static int CitySignature()
        {
            // Folds the grid bounds and the rounded cell sizes into one number that StepMeasure
            // compares to detect a changed city. A change in cell size smaller than the rounding
            // leaves the number unchanged.
            return SwingCityBoxes.CityRadius * 7919 +
                   SwingCityBoxes.GridZMin * 104729 + SwingCityBoxes.GridZMax * 1299709 +
                   Mathf.RoundToInt(SwingCityBoxes.CellX) * 31 +
                   Mathf.RoundToInt(SwingCityBoxes.CellZ) * 17;
        }

        private void StepMeasure()
        {
            // Re-measured when the city's bounds change.
            if (_phase != Phase.Off) return;
            // Measuring waits for both traffic and the apartment to be ready.
            if (SwingTraffic.Instance == null || !SwingApartment.Ready) return;
            int sig = CitySignature();
            // A new measure starts only when none is running and either none has run yet or the
            // signature differs. _routeOk stays false until SetRoute succeeds, so a city with no
            // usable run has no route.
            if (_measure == null && (!_measured || sig != _measureSig))
            {
                _measured = true; _measureSig = sig; _routeOk = false;
                _measure = Measure();
            }
            // Advances one step per call and drops the enumerator when it finishes.
            if (_measure != null && !_measure.MoveNext()) _measure = null;
        }

        /// <summary>The longest open straight lane the grid offers: every street
        /// and avenue, both ways along it, one lane direction per frame.</summary>
        private IEnumerator Measure()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            float cx = SwingCityBoxes.CellX, cz = SwingCityBoxes.CellZ;
            int rad = SwingCityBoxes.CityRadius;
            // The scan bounds reach half a cell past the outermost cells on each side.
            float xLo = -(rad + .5f) * cx, xHi = (rad + .5f) * cx;
            float zLo = (SwingCityBoxes.GridZMin - .5f) * cz, zHi = (SwingCityBoxes.GridZMax + .5f) * cz;
            _bScore = float.MinValue;
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 scans runs along x and pass 1 runs along z. across is the cell size the
                // grid lines are spaced by.
                bool alongZ = pass == 1;
                float across = alongZ ? cx : cz;
                float acLo = alongZ ? xLo : zLo, acHi = alongZ ? xHi : zHi;
                float alLo = alongZ ? zLo : xLo, alHi = alongZ ? zHi : xHi;
                int lanes = SwingRoads.LaneCount(alongZ);
                // Grid lines sit at half-cell offsets. The start is floored low enough to include
                // the first line, and lines that fall below acLo are skipped.
                for (int g = Mathf.FloorToInt(acLo / across - .5f); (g + .5f) * across <= acHi; g++)
                {
                    float centre = (g + 0.5f) * across;
                    if (centre < acLo) continue;
                    foreach (float dir in new[] { 1f, -1f })
                    {
                        // The outer lane looking the way it drives.
                        float lane = SwingRoads.LaneAt(alongZ, centre, dir, lanes - 1);
                        float runFrom = float.NaN, runTo = 0f;
                        // Samples every 40 scan units. A run of consecutive allowed samples is
                        // passed to Consider when a sample fails or the next one would pass the
                        // end. With 0, 40 and 80 allowed and 120 refused, the run 0–80 is
                        // considered.
                        for (float h = alLo; h <= alHi + 0.01f; h += 40f)
                        {
                            bool ok = LaneOk(alongZ, lane, h);
                            if (ok) { if (float.IsNaN(runFrom)) runFrom = h; runTo = h; }
                            if (!ok || h + 40f > alHi) { if (!float.IsNaN(runFrom)) { Consider(alongZ, centre, dir, lane, runFrom, runTo); runFrom = float.NaN; } }
                        }
                        // Yielding after each lane direction spreads the scan over frames.
                        yield return null;
                    }
                }
            }
            // No run beat the starting score, so the route is left unset and _routeOk stays false.
            if (_bScore <= float.MinValue)
            {
                Debug.Log($"[SWING] job · the prison bus: no straight run of {MinRun:0} m in this city: no ring"); yield break;
            }
            SetRoute();
            Debug.Log($"[SWING] job · the prison bus: its road measured, {(_alongZ ? "a street along z" : "an avenue along x")} at {_centreSU / U:0.0} m, {_len:0} m from ({_a.x:0.0}, {_a.z:0.0}) going {(_dirAlong > 0f ? "+" : "-")}; the ring at ({_ringAt.x:0.0}, {_ringAt.z:0.0}); {sw.ElapsedMilliseconds} ms over the frames");
        }

        private static bool LaneOk(bool alongZ, float lane, float along)
        {
            float x = alongZ ? lane : along, z = alongZ ? along : lane;
            // Tests one sample point, in scan units, with RoadAllowed's margin of 12.
            return SwingRoads.RoadAllowed(x, z, 12f);
        }

        private void Consider(bool alongZ, float centre, float dir, float lane, float from, float to)
        {
            // Length in metres. Runs shorter than MinRun are refused, and longer ones are cut to
            // MaxRun around their midpoint. A 900 m run under a 600 m cap keeps the middle 600.
            float len0 = (to - from) / U;
            if (len0 < MinRun) return;
            float len = Mathf.Min(len0, MaxRun);
            float mid = (from + to) * 0.5f;
            Vector3 spot = (alongZ ? new Vector3(lane, 0f, mid) : new Vector3(mid, 0f, lane)) / U;
            // Score is the length, plus Stray for runs along x, minus ScanEvery times the
            // midpoint's distance from the origin. It loses 400 for each other job with a ring
            // within CrimeWaveFor. A job whose ringAt is zero counts as having no ring.
            float score = len + (alongZ ? 0f : Stray) - ScanEvery * Flat(spot);
            foreach (var other in SwingJobs.All)
                if (other != null && other.key != "swing.job.bus" && other.ringAt != Vector3.zero && Flat(other.ringAt - spot) < CrimeWaveFor) score -= 400f;
            // Only a strictly higher score replaces the best, so on a tie the first run found
            // wins.
            if (score <= _bScore) return;
            _bScore = score; _bAlongZ = alongZ; _bCentre = centre; _bDir = dir; _bLane = lane;
            _bFrom = mid - len * U * 0.5f; _bTo = mid + len * U * 0.5f;
        }

        private void SetRoute()
        {
            _alongZ = _bAlongZ; _dirAlong = _bDir; _laneSU = _bLane; _centreSU = _bCentre;
            _fwd = _alongZ ? new Vector3(0f, 0f, _dirAlong) : new Vector3(_dirAlong, 0f, 0f);
            // The convoy enters at the low end when it drives toward +axis and at the high end
            // otherwise. _a is placed on the outer lane at that end.
            float start = (_dirAlong > 0f) ? _bFrom : _bTo;
            _len = (_bTo - _bFrom) / U;
            _a = (_alongZ ? new Vector3(_laneSU, 0f, start) : new Vector3(start, 0f, _laneSU)) / U;
            _a.y = Street(_a);
            float step = _alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
            // The ring target lies RingAlong of the length from the start, snapped to a whole cell
            // step. With a start of 0, dir +1, a 1000 m run and RingAlong 0.6, it lands at 600 m,
            // rounded to the nearest cell.
            float y = start + _dirAlong * _len * RingAlong * U;
            y = Mathf.Round(y / step) * step;
            // Keeps the ring clear of the run's ends.
            float lo = Mathf.Min(_bFrom, _bTo) + 405.6f, hi = Mathf.Max(_bFrom, _bTo) - 811.2f;
            if (lo < hi) y = Mathf.Clamp(y, lo, hi);
            float lat = SwingRoads.ParkAt(_alongZ, _centreSU, _dirAlong);
            _ringAt = (_alongZ ? new Vector3(lat, 0f, y) : new Vector3(y, 0f, lat)) / U;
            _ringAt.y = Street(_ringAt);
            // _ringS is the ring's distance along the route, and it can also take in the parking
            // offset from the lane.
            _ringS = Vector3.Dot(_ringAt - _a, _fwd);
            MeasureLanes();
            // Set last, so ClearRing and the other route readers never act on a half-set route.
            _routeOk = true;
        }

        // ---- the convoy at its place, both ways ----

        private bool MakeConvoy(float sBus)
        {
            // Fails without traffic, when the bus cannot be built, or when either cruiser cannot
            // be made. On failure the rigs already assigned are left as they are.
            var T = SwingTraffic.Instance;
            if (T == null) return false;
            if (!EnsureBus()) return false;

            _busRig = new Rig { name = "the bus", isBus = true, halfL = 5.8f, halfW = 1.275f };
            var V = _bus.van;
            ReadyBus(V);
            // The probe wraps the van in a traffic Car with its kind and root, so the convoy code
            // can treat the bus like a car.
            _busRig.probe = new SwingTraffic.Car { truck = V, kind = V.carKind.Value, root = V.root };
            _busRig.engine = Engine(_bus.root, "The bus's engine", 0.75f);

            _lead = MakeEscort(T, "the lead cruiser", 0);
            _rear = MakeEscort(T, "the cruiser behind", 2);
            if (_lead == null || _rear == null) return false;
            StandConvoy(sBus);
            return true;
        }

        /// <summary>Stands the convoy still around the bus's place on the route:
        /// the lead cruiser ahead, the other behind, each a gap from the bus.</summary>
        private void StandConvoy(float sBus)
        {
            // back is the room needed behind the bus centre: half the bus, a 5 gap, the rear
            // cruiser's full length, and 1 more. With a bus halfL of 5.8 and a rear halfL of 2.4,
            // back is 16.6 and the rear centre lands at 3.4, its half length plus 1 from the
            // start.
            float back = _busRig.halfL + 5f + (_rear != null ? _rear.halfL * 2f : 0f) + 1f;
            sBus = Mathf.Clamp(sBus, back, _len - 20f);
            _busRig.s = sBus; _busRig.speed = 0f; _busRig.off = false; _busRig.blockedT = 0f;
            if (_lead != null)
            {
                // The cruisers stand a 5 gap from the bus, bumper to bumper.
                _lead.s = sBus + _busRig.halfL + 5f + _lead.halfL;
                _lead.speed = 0f; _lead.off = false; _lead.blockedT = 0f;
            }
            if (_rear != null)
            {
                _rear.s = sBus - _busRig.halfL - 5f - _rear.halfL;
                _rear.speed = 0f; _rear.off = false; _rear.blockedT = 0f;
            }
            foreach (var r in Rigs())
            {
                r.lat = r.latV = 0f;
                Place(r, 0f);
                r.lastAt = PosOf(r);
                r.scanAt = 0f;
                // Infinite gaps mean nothing has been seen ahead yet, so Drive sets no obstacle
                // limit until Scan fills them.
                r.gapStreet = r.gapBlock = r.gapPeople = float.PositiveInfinity;
            }
            // The bus's wear is recorded as this run's baseline.
            if (_bus != null && _bus.van != null) _busRig.wear0 = SwingCarDamage.Wear(_bus.van.Shell);
        }

        /// <summary>Builds the bus once and keeps it for the replay.</summary>
        private bool EnsureBus()
        {
            // A bus whose root still exists is reused.
            if (_bus != null && _bus.root != null) return true;
            try
            {
                _bus = SwingJobBusBody.Build(transform);
            }
            catch (Exception e)
            {
                // A failed build is logged and leaves no bus, so MakeConvoy gives up.
                Debug.LogException(e);
                _bus = null;
                return false;
            }
            SwingVanController.RegisterOwned(_bus.van, false, false);
            // The root, both doors and the cage gate are passed to the replay.
            SwingReplay.Keep(_bus.root);
            SwingReplay.Keep(_bus.doorFront);
            SwingReplay.Keep(_bus.doorRear);
            SwingReplay.Keep(_bus.cageGate);
            return true;
        }

        /// <summary>The bus as new: mended, at rest, driven by its own driver,
        /// its doors and gate shut.</summary>
        private void ReadyBus(SwingVan V)
        {
            V.Mend();
            // A driver left over from a noDriver bus is cleared before the flag is reset.
            if (V.noDriver && V.driver != null) SwingCabCrew.Clear(V.driver);
            V.noDriver = false; V.loose = false; V.wrecked = false;
            V.taken = false; V.driven = false;
            V.hp = V.maxHp;
            V.speed = 0f; V.lv = Vector3.zero; V.spin = 0f;
            V.avx = V.avz = 0f;
            V.initialized = true;
            V.state = "dead";
            V.wheelMan = true;
            V.SetVisible(true);
            // Doors and gate are posed shut, and the open amounts and targets are zeroed to match
            // that pose.
            SwingJobBusBody.Front(_bus, 0f);
            SwingJobBusBody.Rear(_bus, 0f);
            SwingJobBusBody.Gate(_bus, 0f);
            _frontOpen = _rearOpen = _gateOpen = 0f;
            _frontTo = _rearTo = _gateTo = 0f;
        }

        /// <summary>Builds an escort cruiser: a marked patrol car with its light
        /// bar, its officers seated, its engine sound and its block on the road.</summary>
        private Rig MakeEscort(SwingTraffic traffic, string name, int seed)
        {
            // The cruiser comes with its red and blue light-bar parts through r and b. Seeds 0 and
            // 2 pick the lead and the rear.
            var car = SwingCopCars.NewListedCruiser(seed, out var r, out var b, SwingCopCars.Model.Marked);
            if (car == null || car.root == null) return null;
            car.bway = true; car.parked = false; car.root.gameObject.SetActive(true);
            // Half sizes are converted to metres by U.
            var r0 = new Rig { name = name, car = car, probe = new SwingTraffic.Car { kind = car.kind },
                               halfL = car.kind.l * 0.5f / U, halfW = car.kind.w * 0.5f / U,
                               barRed = r, barBlue = b };
            SeatOfficers(r0);
            r0.engine = Engine(car.root, "An escort's engine", 0.55f);
            r0.wear0 = SwingCarDamage.Wear(car);
            // The block is a box centred half the car's height up, with half extents of width,
            // height and length. CheckOff and ClearCar clear it again.
            SwingCarJumps.AddBlock(r0.block, car.root, new Vector3(0f, car.kind.top * 0.5f / U, 0f),
                                   new Vector3(r0.halfW, car.kind.top * 0.5f / U, r0.halfL));
            return r0;
        }

        /// <summary>An escort's officers: a driver and a passenger while they are
        /// still aboard; with the hero, the driver always and the passenger while
        /// more are aboard than have got out.</summary>
        private void SeatOfficers(Rig r)
        {
            var car = r.car;
            // The player's car and replays are left alone.
            if (car == null || car.root == null || HisCar(car) || SwingReplay.Replaying) return;
            // outN counts the officers who have got out. Without the hero, outN 0 seats both, outN
            // 1 only the passenger and outN 2 neither. With the hero, two aboard and one out seats
            // both, and two out seats the driver only.
            bool driver = r.outN < 1, passenger = r.outN < 2;
            if (Hero) { driver = true; passenger = r.aboard.Count > r.outN; }
            SwingCopCars.Seats(car, driver, passenger);
        }

        /// <summary>A looping engine sound on a car's body at the given volume.</summary>
        private AudioSource Engine(Transform on, string name, float volume)
        {
            var s = new GameObject(name).AddComponent<AudioSource>();
            // The source is parented to the job object and placed at the car's position at
            // creation, not attached to the car.
            s.transform.SetParent(transform, false); s.transform.position = on.position;
            s.clip = Resources.Load<AudioClip>("SFX/car_eng_mid_on_1"); s.loop = true;
            s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Linear; s.minDistance = 8f;
            s.maxDistance = 130f; s.volume = volume; s.dopplerLevel = PrepareGap;
            // If the clip fails to load, the silent source is still returned.
            if (s.clip != null) s.Play();
            return s;
        }

        /// <summary>The convoy under way: each rig tracks its lateral target at a
        /// limited rate, scans and closes on what it finds ahead of it.</summary>
        private void StepConvoy(float dt)
        {
            if (_busRig == null || _bus == null) return;
            // The convoy moves only in the Escort phase with the hero, or the Bus phase without.
            bool halted = Hero ? _phase != Phase.Escort : _phase != Phase.Bus;
            // Every rig's off state is settled before any rig drives in this step.
            foreach (var r in Rigs()) CheckOff(r);
            foreach (var r in Rigs()) Drive(r, dt, halted);
            foreach (var r in Rigs())
            {
                Vector3 now = PosOf(r);
                // moved is measured from actual positions, so it reflects pushes as well as
                // r.speed. It is 0 when dt is 0.
                r.moved = dt > 0f ? Flat(now - r.lastAt) / dt : 0f;
                r.lastAt = now;
                if (!r.isBus) SeatOfficers(r);
            }
        }

        private Vector3 PosOf(Rig r)
        {
            // The live object's position is used when present, otherwise the rig's point on the
            // route.
            if (r.isBus) return _bus != null && _bus.root != null ? _bus.root.position : OnRoute(r.s);
            return r.car != null && r.car.root != null ? r.car.root.position : OnRoute(r.s);
        }

        private void CheckOff(Rig r)
        {
            if (r.off) return;
            string why = OffWhy(r);
            if (why == null) return;
            // Once off, a rig stays off. CheckOff returns early for it from then on.
            r.off = true;
            r.speed = 0f;
            if (!r.isBus) SwingCarJumps.Clear(r.block);   // its world holds its place again
            SwingJobs.Note(r.name + ": " + why);
        }

        private string OffWhy(Rig r)
        {
            // The check order decides which reason is logged: a bus both wrecked and taken reports
            // "wrecked".
            if (r.isBus)
            {
                var V = _bus.van;
                if (V == null || V.root == null || !V.initialized) return "gone";
                if (V.loose) return "knocked loose";
                if (V.wrecked) return "wrecked";
                if (V.noDriver) return "its driver shot dead at the wheel";
                if (V.driven || V.taken) return "taken";
                return null;
            }
            var c = r.car;
            if (c == null || c.root == null || !c.root.gameObject.activeInHierarchy) return "gone";
            if (c.loose) return "knocked loose";
            if (HisCar(c)) return "he took it";
            return null;
        }

        private void Drive(Rig r, float dt, bool halted)
        {
            // An off rig idles its engine and is no longer moved or placed.
            if (r.off) { EngineAt(r, 0f); return; }
            float goal = 0f;
            if (!halted)
            {
                float prev = r.lat;
                // Lateral offset moves toward PassLat at LatRate, and latV records the change per
                // second.
                r.lat = Mathf.MoveTowards(r.lat, PassLat(r.s), LatRate * dt);
                r.latV = dt > 0f ? (r.lat - prev) / dt : 0f;
                Scan(r);
                goal = Cruise;
                var ahead = Ahead(r);
                float gap = ConvoyGap(r);
                if (ahead != null && !float.IsPositiveInfinity(gap))
                {
                    // Following caps the speed at the leader's speed plus 0.9 per metre of gap.
                    // The square roots below are braking limits, v = √(2ad): 14 matches the 7
                    // hard-brake rate and 6.4 the 3.2 gentle rate. With a gap of 10 and ManHitGap
                    // 3, the cap is √168, about 13.
                    goal = Mathf.Min(goal, Mathf.Max(0f, ahead.speed + 0.9f * gap));
                    goal = Mathf.Min(goal, Mathf.Sqrt(14f * Mathf.Max(0f, gap + 5f - ManHitGap)));
                }
                float near = Mathf.Min(r.gapStreet, Mathf.Min(r.gapBlock, r.gapPeople));
                // Only the lead reacts to signals, and a negative value means there is no signal
                // ahead.
                if (r == _lead) { float st = SignalGapM(r); if (st >= 0f) near = Mathf.Min(near, st); }
                if (!float.IsPositiveInfinity(near)) goal = Mathf.Min(goal, Mathf.Sqrt(6.4f * Mathf.Max(0f, near - ManHitGap)));
                // The route's last half metre brings the rig to a stop.
                if (r.s >= _len - 0.5f) goal = 0f;
                // blockedT grows while a block is within 6 and the rig is slower than RoofFor, and
                // drains otherwise.
                r.blockedT = r.gapBlock < 6f && r.speed < RoofFor ? r.blockedT + dt : Mathf.Max(0f, r.blockedT - dt);
            }
            // Speeding up uses Accel. Braking uses 7 when halted or more than 3 over the goal, and
            // 3.2 otherwise.
            float rate = goal > r.speed ? Accel : (halted || goal < r.speed - 3f ? 7f : 3.2f);
            r.speed = Mathf.MoveTowards(r.speed, goal, rate * dt);
            // s never passes the route length.
            r.s = Mathf.Min(_len, r.s + r.speed * dt);
            Place(r, dt);
            EngineAt(r, r.speed);
        }

        /// <summary>The convoy rig ahead of this one, if any: the lead cruiser is
        /// ahead of the bus, the bus ahead of the cruiser behind.</summary>
        private Rig Ahead(Rig r)
        {
            // The lead has nothing ahead in the convoy.
            if (ReferenceEquals(r, _busRig)) return _lead;
            if (ReferenceEquals(r, _rear)) return _busRig;
            return null;
        }
    }
}
