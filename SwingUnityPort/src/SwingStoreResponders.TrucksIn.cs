/*
 * Lays out a responder convoy along the street nearest a fire, builds it one step per frame, and
 * when called, parks each truck at a kerb spot on a timed approach. ReadyCity measures the street
 * first: MeasureStreet fixes the local across and along axes and the kerb, and Lanes uses Run to
 * pick the near or far lane, whichever has the longer clear approach. Tick runs Making until the
 * queue of making steps is done, and then Call runs any steps still left. CallCity then settles
 * each truck's spot, and Due plans its path and sets its spawn time back from its park time by its
 * travel time. Trucks then spawns each one once its entry point is out of sight, and Drive follows
 * the resampled path. Shared fields such as _dir, _laneIn, _run and _t link all of these, so Lanes
 * must run before any path is planned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        private sealed partial class Response
        {
            /// <summary>
            /// Works in the local frame, where y of a Loc point is the across coordinate; the lanes
            /// sit on the lower side of the kerb, since _zC is the kerb minus the parking centre
            /// offset. The far lane is lane 0 mirrored across the centre line. The near lane wins
            /// if its clear run is at least 70 or at least as long as the far lane's. For example,
            /// near 40 and far 60 chooses the far lane, with _dir flipped to -awaySign. The street
            /// is only usable if the chosen run reaches 24.
            /// </summary>
            bool Lanes(Vector3 kerb, float awaySign)
            {
                _flow = awaySign; _alongZ = Mathf.Abs(_ax.z) > 0.5f;
                _zKerb = Loc(kerb).y;
                _zC = _zKerb - SwingRoads.ParkCentre(_alongZ) / U;
                _zEdge = Mathf.Min(_zKerb + 1.4053254f, -1.2f);
                int n = SwingRoads.LaneCount(_alongZ);
                _zNear = _zC + SwingRoads.LaneCentre(_alongZ, 0) / U;
                _zNearOut = _zC + SwingRoads.LaneCentre(_alongZ, n - 1) / U;
                _zFar = _zC - SwingRoads.LaneCentre(_alongZ, 0) / U;
                _gapNear = _zKerb - 1.4053254f - (_zNearOut + 1.3254437f);
                // Each run is measured on the side opposite its travel direction, that is on
                // -_dir, because paths start at -_dir times the run (see PlanPath) and drive in
                // toward the spot.
                float runNear = Run(-awaySign, _zNear), runFar = Run(awaySign, _zFar);
                if (runNear >= 70f || runNear >= runFar)
                {
                    _dir = awaySign; _far = false; _laneIn = _zNear; _run = runNear;
                }
                else
                {
                    _dir = -awaySign; _far = true; _laneIn = _zFar; _run = runFar;
                }
                return _run >= 24f;
            }
            /// <summary>
            /// Samples points from 12 out to 262 in steps of 6 and stops at the first one that is
            /// off the allowed road, on Broadway, inside a building footprint, on a raised surface
            /// or not dry. It returns the last good distance, so 12, 18 and 24 passing and 30
            /// failing gives 24, and a failure at 12 gives 0.
            /// </summary>
            float Run(float side, float z)
            {
                float len = 0f;
                for (float d = 12f; d <= 262f; d += 6f)
                {
                    Vector3 wp = P(side * d, z);
                    float wx = wp.x * U, wz = wp.z * U;
                    if (!SwingRoads.RoadAllowed(wx, wz, 9f) || SwingRoads.OnBroadwayStreet(wx, wz, 40f)
                        || SwingCityBoxes.FootprintAt(wx, wz, 0f) || SwingCityBoxes.StreetSurfaceHeightAt(wx, wz) > 0.4f
                        || !SwingRoads.Dry(wx, wz))
                        break;
                    len = d;
                }
                return len;
            }
            /// <summary>
            /// Rejects a point with no lane, or one more than the half width plus 270.4 from the
            /// centre line in road units. Otherwise side is +1 or -1 for the half of the road the
            /// point is on.
            /// </summary>
            bool MeasureStreet(Vector3 at)
            {
                SwingRoads.Lane lane = SwingRoads.NearestLane(at.x * U, at.z * U);
                if (!lane.valid) return false;
                bool alongZ = lane.alongZ;
                float across = alongZ ? at.x * U : at.z * U;
                float centre = SwingRoads.CentreLine(alongZ, across);
                if (Mathf.Abs(across - centre) > SwingRoads.HalfWidth(alongZ) + 270.40002f) return false;
                float side = across >= centre ? 1f : -1f;
                Vector3 acrossAxis = alongZ ? Vector3.right : Vector3.forward;
                _az = acrossAxis * side;
                // _ax is _az turned a quarter in the ground plane, (x, z) to (z, -x). For example,
                // along z on side +1, _az is (1,0,0) and _ax is (0,0,-1).
                _ax = new Vector3(_az.z, 0f, -_az.x);
                float kerbAcross = (centre + side * SwingRoads.HalfWidth(alongZ)) / U;
                float along = alongZ ? at.z : at.x;
                // The walk origin sits 2.5 beyond the kerb on the same side and is dropped to the
                // ground to give _o.
                Vector3 walk = alongZ ? new Vector3(kerbAcross + side * 2.5f, 0f, along) : new Vector3(along, 0f, kerbAcross + side * 2.5f);
                walk.y = RoadY(walk) + 1f;
                _o = Ground(walk);
                float parkAcross = (centre + side * SwingRoads.ParkCentre(alongZ)) / U;
                Vector3 kerb = alongZ ? new Vector3(parkAcross, 0f, along) : new Vector3(along, 0f, parkAcross);
                float laneSide = side * SwingRoads.LaneSide(alongZ) > 0f ? 1f : -1f;
                // away is +1 when the travel direction of this side's lane points along _ax, so
                // Lanes can orient near and far against it.
                float away = Vector3.Dot((alongZ ? Vector3.forward : Vector3.right) * laneSide, _ax) >= 0f ? 1f : -1f;
                return Lanes(kerb, away);
            }
            /// <summary>
            /// If measuring fails, nothing is made and no root exists, so Tick stays idle because
            /// live stays false. The queue is rebuilt, with the cruiser and engine only when their
            /// flags are set and the crew step always last.
            /// </summary>
            public bool ReadyCity(Vector3 at)
            {
                fireAt = at;
                if (!MeasureStreet(at)) return false;
                _root = new GameObject("~CityResponders~nomerge").transform;
                SwingReplay.Container(_root);
                live = true; autoCall = true;
                PlanCity();
                _queue.Clear(); _queued = 0;
                if (police) _queue.Add(() => { _p1 = MakeCruiser(1); });
                if (fire) _queue.Add(() => { _engine = MakeEngine(); });
                _queue.Add(Crew);
                return true;
            }
            /// <summary>
            /// Waits until the frame count reaches 6 for the store or 1 for the city, then runs one
            /// queued step per frame. _queued advances before the step runs, so a step that throws
            /// is logged and skipped rather than retried. Once the last step has run it logs the
            /// counts and, with autoCall set, calls at once.
            /// </summary>
            void Making()
            {
                _frames++;
                if (_frames < (store ? 6 : 1) || _queued >= _queue.Count) return;
                try { _queue[_queued++](); }
                catch (Exception e) { Debug.LogWarning("[SWING] responders · making step " + _queued + " failed: " + e.Message); }
                if (_queued == _queue.Count)
                {
                    Debug.Log("[SWING] responders · made" + (store ? " for the store" : " for the fire at (" + fireAt.x.ToString("0") + ", " + fireAt.z.ToString("0") + ")")
                        + ": " + _hands.Count + " people, " + _trucks.Count + " vehicles, out of sight till they're called");
                    if (autoCall && !called) Call("a fire's burning");
                }
            }
            /// <summary>
            /// Runs every remaining step in this frame, with the same skip-on-exception rule as
            /// Making.
            /// </summary>
            void MakeAll() { while (_queued < _queue.Count) { var f = _queue[_queued++]; try { f(); } catch (Exception e) { Debug.LogWarning("[SWING] responders · making: " + e.Message); } } }
            /// <summary>
            /// Finishes any unmade steps before checking what exists. The store needs both the
            /// cruiser and the engine, and the city needs any truck. called is only set after that
            /// check, so a Call that finds nothing can be made again later.
            /// </summary>
            public void Call(string why)
            {
                if (!live || called) return;
                MakeAll();
                if (store ? (_p1 == null || _engine == null) : _trucks.Count == 0)
                { Debug.Log("[SWING] responders · nothing made to send (" + why + ")"); return; }
                called = true;
                _calledAt = _t;
                if (store) CallStore(why); else CallCity(why);
            }
            // Dispatch says a fire: each truck settles on its kerb spot, then is timed to park there,
            // the cruiser first and the engine after it.
            void CallCity(string why)
            {
                // the wail coming up does not wait a whole ride
                _wailAt = _t + 1.5f;
                // each responder settles at its own kerb, by what is by then in that road
                if (_engine != null) Settle(_engine, _spotE, _headE);
                if (_p1 != null) Settle(_p1, _spotP1, _headP);
                // the parking spots are fixed now, so the posts can be laid round them
                PostsCity();
                // The cruiser is due SightWait from now. The engine is due 6 after the cruiser, or
                // 16 from now when there is no cruiser.
                float cruise = _t + SightWait;
                float engine = _p1 != null ? cruise + 6f : _t + 16f;
                if (_p1 != null) Due(_p1, cruise);
                if (_engine != null) Due(_engine, engine);
                Debug.Log("[SWING] responders · called (" + why + "): " + (_p1 != null ? "a cruiser due at the kerb in " + (cruise - _t).ToString("0") + " s" : "no police") + (_engine != null ? ", the engine in " + (engine - _t).ToString("0") + " s" : ", no engine") + "; in from the " + (_far ? "far end, crossing over" : "near lane") + " (" + _run.ToString("0") + " m of street)");
            }
            /// <summary>
            /// The spot slides along the kerb away from the fire's local x, or away from the local
            /// origin at the store. When that sign is zero it slides back toward the approach
            /// (-_dir). It tries offsets of 0, 1.5 and so on up to 12, then the same offsets in the
            /// outer near lane facing _dir. If none are clear it keeps the first spot.
            /// </summary>
            void Settle(Truck tr, Vector2 spot, Vector2 head)
            {
                if (tr == null) return;
                float side = Mathf.Sign(store ? spot.x : spot.x - Loc(fireAt).x);
                if (side == 0f) side = -_dir;
                Vector2 placed = spot;
                bool found = false;
                for (int k = 0; k < 9; k++) { placed = spot + new Vector2(side * 1.5f * k, 0f); if (SpotClear(placed, head, tr.len, tr.wid)) { found = true; break; } }
                if (!found)
                {
                    Vector2 out2 = new Vector2(spot.x, _zNearOut), axOut = new Vector2(_dir, 0f);
                    for (int k = 0; k < 9 && !found; k++) { placed = out2 + new Vector2(side * 1.5f * k, 0f); if (SpotClear(placed, axOut, tr.len, tr.wid)) { found = true; head = axOut; } }
                    if (found) Debug.Log(Mark + tr.name + ": the kerb's full there: it stops out in the lane, " + Mathf.Abs(placed.x - spot.x).ToString("0.0") + " m along");
                }
                if (!found) { placed = spot; Debug.Log(Mark + tr.name + ": its spot's not clear even 12 m along; it takes it anyway"); }
                else if (placed.y == spot.y && placed != spot)
                    Debug.Log(Mark + tr.name + ": its spot moved " + Mathf.Abs(placed.x - spot.x).ToString("0.0") + " m along the kerb, off something there");
                tr.spotL = placed;
                tr.headL = head.normalized;
            }
            /// <summary>
            /// A spot is clear only if it passes three tests. All four padded corners must be on
            /// allowed road outside any building footprint, no collider may sit in the body box
            /// apart from the responders' own, the player's Motor or the store van, and no parked
            /// traffic car may overlap.
            /// </summary>
            bool SpotClear(Vector2 c, Vector2 f, float len, float wid)
            {
                Corners(c, f, len + 0.40f, wid + 0.30f, _c4);
                for (int k = 0; k < 4; k++)
                {
                    Vector3 wp = P(_c4[k].x, _c4[k].y);
                    if (!SwingRoads.RoadAllowed(wp.x * U, wp.z * U) || SwingCityBoxes.FootprintAt(wp.x * U, wp.z * U, 0f)) return false;
                }
                Vector3 ctr = P(c.x, c.y);
                float y = RoadY(ctr);
                Quaternion rotW = Quaternion.LookRotation(DirW(f), Vector3.up);
                // The box centre is 1.35 above the road with a half height of 1.05, so it spans
                // 0.3 to 2.4 and skips the road surface. The layer mask ~4 tests every layer
                // except layer 2, and the half sizes carry half the corner padding.
                int n = Physics.OverlapBoxNonAlloc(new Vector3(ctr.x, y + 1.35f, ctr.z),
                    new Vector3(wid * 0.5f + 0.15f, 1.05f, len * 0.5f + 0.20f), _over16, rotW, ~4, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    Collider c2 = _over16[i];
                    if (c2 == null) continue;
                    if (_root != null && c2.transform.IsChildOf(_root)) continue;
                    if (Motor != null && c2.transform.IsChildOf(Motor.transform)) continue;
                    if (SwingStoreFire.Van != null && c2.transform.IsChildOf(SwingStoreFire.Van)) continue;
                    return false;
                }
                var cars = SwingTraffic.Instance;
                if (cars != null)
                {
                    var all = cars.Cars;
                    for (int i = 0; i < all.Count; i++)
                    {
                        var o = all[i];
                        if (o == null || o.root == null || !o.parked || o.loose || !o.root.gameObject.activeInHierarchy) continue;
                        Vector2 oc = Loc(o.WorldPos / U);
                        Vector3 oForward = o.alongZ ? Vector3.forward : Vector3.right;
                        // Expresses the parked car's forward axis in the local frame through its
                        // dot products with _ax and _az. The car's world sizes are divided by U to
                        // match.
                        Vector2 axl = new Vector2(Vector3.Dot(oForward, _ax), Vector3.Dot(oForward, _az));
                        if (Overlap(c, f, len * 0.5f + 0.40f, wid * 0.5f + 0.30f, oc, axl, o.kind.l * 0.5f / U, o.kind.w * 0.5f / U)) return false;
                    }
                }
                return true;
            }
            /// <summary>
            /// Plans from the run capped at Again, so the travel time sets spawnAt. TrySpawn may
            /// later replan from a different start.
            /// </summary>
            void Due(Truck tr, float parkAt)
            {
                if (tr == null) return;
                PlanPath(tr, Mathf.Min(_run, Again));
                tr.spawnAt = parkAt - Travel(tr);
                tr.dueAt = parkAt;
            }
            /// <summary>
            /// Runs nothing until ReadyCity has set live. A lost root or store clears and marks the
            /// responders dead, and a replay only flashes lights. A zero dt returns before _t
            /// advances, so timers pause with the game. Trucks and people only move once called.
            /// </summary>
            public void Tick()
            {
                if (!live) return;
                if (_root == null) { Clear("gone with the scene it was in", false); dead = true; return; }
                if (store && !SwingJewelryStore.Ready) { Clear("the store's gone", false); dead = true; return; }
                if (SwingReplay.Replaying) { FlashReplay(); return; }
                if (_barsPosed) BarsBack();
                float dt = Time.deltaTime;
                if (dt <= 0f) return;
                _t += dt;
                Making();
                if (store && !called) Waiting();
                if (!called) return;
                Wails();
                Trucks(dt);
                People(dt);
                Rides();
                if (store) StoreTick(dt); else CityTick(dt);
                if (!live) return;
                Water(dt);
                Muffle(dt);
            }
            // Drawn last of all, after the rides: the hose, the tape, the voices, and each rescued
            // person's tube from the bottle to the mask.
            public void Late()
            {
                if (!live || !called) return;
                float dt = Time.deltaTime;
                if (dt <= 0f) return;
                if (_fourBody != null) _fourBody.Apply(dt, Time.time);
                Held();
                HoseMesh();
                if (store) { TapeMeshes(); Voices(); }
                // Each tube is three points, with the middle one 0.25 below the halfway point so
                // it sags.
                for (int i = 0; i < _tubes.Count; i++)
                {
                    var r = _tubes[i];
                    if (r.tube == null || r.mask == null || r.bottle == null) continue;
                    Vector3 hang = r.bottle.position + Vector3.up * 0.25f, from = r.mask.position + r.mask.forward * HoseLevel;
                    r.tube.SetPosition(0, hang);
                    r.tube.SetPosition(1, Vector3.Lerp(hang, from, 0.5f) + Vector3.down * 0.25f);
                    r.tube.SetPosition(2, from);
                }
            }
            // Sirens heard from down the street before anything is on it, each one nearer, till a truck
            // is out or six have sounded.
            void Wails()
            {
                if (_wailAt < 0f || _t < _wailAt) return;
                // During a cutscene the next wail is put off by 0.5 instead of being lost.
                if (SwingCutscene.Playing) { _wailAt = _t + 0.5f; return; }
                bool spawned = false;
                for (int i = 0; i < _trucks.Count; i++) spawned |= _trucks[i].spawned;
                if (spawned || _wails >= 6) { _wailAt = -1f; return; }
                // Each wail is 26 nearer than the one before: 300, 274, 248 and so on, but never
                // nearer than RideMakeIn.
                float dist = Mathf.Max(RideMakeIn, 300f - _wails * 26f);
                Vector3 m = P(-_dir * dist, _laneIn) + Vector3.up * 3f;
                SwingSfx.Scene("siren", m, 0.85f, 40f, 22000f);
                if (_wails == 0) Debug.Log("[SWING] responders · sirens rising, " + dist.ToString("0") + " m off down the street");
                _wails++;
                // The wail count has already been raised, so the gap after an odd count is 3 and
                // after an even count is Enough.
                _wailAt = _t + (_wails % 2 == 0 ? Enough : 3f);
            }
            /// <summary>
            /// Per truck, the order is spawn, record, damage, then one motion state by priority:
            /// loose, then stuck, then leaving, then driving, then settling. gone is checked again
            /// after each stage that can remove the truck.
            /// </summary>
            void Trucks(float dt)
            {
                for (int i = 0; i < _trucks.Count; i++)
                {
                    Truck tr = _trucks[i];
                    if (tr.root == null || tr.gone) continue;
                    if (!tr.spawned) { TrySpawn(tr, dt); continue; }
                    if (tr.van == null && tr.kind == Kind.Engine) EngineRecord(tr);
                    if (tr.van == null && tr.kind == Kind.Ambulance) AmbulanceRecord(tr);
                    if (tr.shell != null) Harm(tr, dt); else if (tr.van != null) Knocked(tr);
                    if (tr.gone || tr.root == null) continue;
                    if (tr.loose) { if (tr.shell != null) Adrift(tr, dt); }
                    else if (tr.stuck && !tr.parked) Coast(tr, dt);
                    else if (tr.leaving) Leave(tr, dt);
                    else if (!tr.parked) Drive(tr, dt);
                    else if (_t < tr.settleUntil) { if (!tr.thrown || !tr.stuck) Lean(tr, dt, 0f, 0f); }
                    if (tr.gone || tr.root == null) continue;
                    if (!tr.blown) Flash(tr);
                    Sounds(tr, dt); Doors(tr, dt);
                    if (tr.shell != null) Cabin(tr); else if (tr.van != null) Hold(tr);
                }
            }
            /// <summary>
            /// Tries start distances Again, 190, 230 and 262, each capped at _run, and takes the
            /// first whose entry point is out of sight. It stops once a cap reaches _run. For
            /// example, with a run of 200 it tries Again, 190 and then 200, and never tries 262.
            /// </summary>
            void TrySpawn(Truck tr, float dt)
            {
                if (tr.spawnAt < 0f || _t < tr.spawnAt || SwingCutscene.Playing) return;
                float[] back = { Again, 190f, 230f, 262f };
                float use = -1f;
                for (int k = 0; k < back.Length && use < 0f; k++)
                {
                    float use2 = Mathf.Min(_run, back[k]);
                    Vector3 mouth2 = P(-_dir * use2, _laneIn) + Vector3.up * 1.6f;
                    if (!InSight(mouth2)) use = use2;
                    if (use2 >= _run) break;
                }
                if (use < 0f)
                {
                    // held round the corner: it comes on when the player looks away, or when it has
                    // been held SightWait seconds it comes on regardless
                    tr.waited += dt;
                    if (tr.waited < SightWait) return;
                    use = _run;
                    Debug.Log(Mark + tr.name + ": the street it comes in along has been in sight " + SightWait.ToString("0") + " s: in it comes anyway, " + use.ToString("0") + " m off");
                }
                PlanPath(tr, use);
                tr.spawned = true; tr.s = 0f; tr.v = tr.speed; tr.lastV = tr.v;
                tr.root.gameObject.SetActive(true);
                PlaceOnPath(tr, 0.02f, 0f);
                tr.siren = Loop(tr.root, tr.kind == Kind.Cruiser ? "siren_police" : tr.kind == Kind.Engine ? "siren_fire" : "siren_ambulance", SightWait, 420f, out tr.sirenLp);
                if (tr.siren != null)
                {
                    tr.siren.dopplerLevel = 0.45f;
                }
                tr.motorClip = "car_eng_low_on"; tr.motor = Loop(tr.root, tr.motorClip, 5f, 140f, out tr.motorLp);
                tr.sirenK = 0.25f;
                Debug.Log(Mark + tr.name + " on the street, " + use.ToString("0") + " m off, lights and siren" + (_t > tr.spawnAt + 0.5f ? " (" + (_t - tr.spawnAt).ToString("0.0") + " s late)" : ""));
            }
            void PlanPath(Truck tr, float startDist)
            {
                Vector2 spot = tr.spotL, head = tr.headL;
                // goZ starts in the chosen lane and is pushed to lower z, away from the kerb. This
                // keeps this truck's edge 0.5 clear of the nearest corner of every other berth
                // already taken.
                float goZ = _laneIn;
                float aWid = tr.wid * 0.5f;
                for (int i = 0; i < _trucks.Count; i++)                 // ours already made, and parked or still coming: its lane keeps clear of their berths
                {
                    var o = _trucks[i];
                    if (o == tr || o.leaving || o.gone || (!o.parked && !o.spawned)) continue;
                    Corners(o.spotL, o.headL, o.len, o.wid, _c4);
                    float nearZ = float.MaxValue;
                    for (int k = 0; k < 4; k++) nearZ = Mathf.Min(nearZ, _c4[k].y);
                    goZ = Mathf.Min(goZ, nearZ - 0.5f - aWid);
                }
                // The hold-off grows with the across distance to the spot and is clamped to 12
                // through 26.
                float holdOff = Mathf.Clamp(EnoughFor + Mathf.Abs(spot.y - goZ) * Enough, 12f, 26f);
                float holdAt = spot.x - _dir * holdOff;
                for (int i = 0; i < _trucks.Count; i++)                 // nor turns in across one in its way: it holds short of it
                {
                    var o = _trucks[i];
                    if (o == tr || o.leaving || o.gone || (!o.parked && !o.spawned)) continue;
                    Corners(o.spotL, o.headL, o.len, o.wid, _c4);
                    float nearX = float.MaxValue, farX = float.MinValue;
                    for (int k = 0; k < 4; k++) { nearX = Mathf.Min(nearX, _c4[k].x); farX = Mathf.Max(farX, _c4[k].x); }
                    // If another berth lies between the hold point and the spot, the hold point
                    // moves 0.8 past that berth's far end, so the turn-in starts beyond it.
                    if (_dir > 0f) { if (farX > holdAt && nearX < spot.x) holdAt = Mathf.Max(holdAt, farX + 0.8f); }
                    else           { if (nearX < holdAt && farX > spot.x) holdAt = Mathf.Min(holdAt, nearX - 0.8f); }
                }
                holdOff = Mathf.Max(8f, (spot.x - holdAt) * _dir);
                holdAt = spot.x - _dir * holdOff;
                // The start is pushed out so it lies at least 2 beyond the hold point's distance
                // from the origin, which keeps the straight run non-empty.
                float from = -_dir * Mathf.Max(startDist, Mathf.Abs(holdAt) + 2f);
                var src = new List<Vector2>(600);
                for (float x = from; (holdAt - x) * _dir > 0.3f; x += _dir * 0.5f) src.Add(new Vector2(x, goZ));
                Vector2 A = new Vector2(holdAt, goZ), D = spot;
                // A cubic Bezier from the hold point to the spot. B sits half the hold-off ahead
                // along the lane, and Ei sits back from the spot against its heading, so the truck
                // arrives facing head.
                Vector2 B = A + new Vector2(_dir, 0f) * holdOff * 0.5f, Ei = D - head * holdOff * SirenPeak;
                for (int i = 0; i <= 64; i++) src.Add(Bez(A, B, Ei, D, i / 64f));
                Resample(src, 0.50f, tr.pts, tr.acc);
                tr.total = tr.acc.Count > 0 ? tr.acc[tr.acc.Count - 1] : 0f;
            }
            /// <summary>
            /// Emits points every step of flat distance and carries the leftover, resid, across
            /// segments. With a step of 0.5, a first segment of 1.2 gives points at 0.5 and 1.0,
            /// leaving 0.2, so the next segment's first point is at 0.3. acc sums 3D distances
            /// after road height, so total is measured along the ground.
            /// </summary>
            void Resample(List<Vector2> src, float step, List<Vector3> pts, List<float> acc)
            {
                pts.Clear(); acc.Clear();
                if (src.Count == 0) return;
                float resid = 0f;
                Vector2 last = src[0];
                pts.Add(OnRoad(last)); acc.Add(0f);
                for (int i = 1; i < src.Count; i++)
                {
                    Vector2 nx = src[i];
                    float seg = Vector2.Distance(last, nx);
                    if (seg < 1e-5f) continue;
                    float prev = step - resid;
                    for (; prev <= seg; prev += step)
                    { pts.Add(OnRoad(Vector2.Lerp(last, nx, prev / seg))); acc.Add(acc[acc.Count - 1] + Vector3.Distance(pts[pts.Count - 2], pts[pts.Count - 1])); }
                    resid = seg - (prev - step);
                    last = nx;
                }
                Vector3 lastP = OnRoad(src[src.Count - 1]);
                // Adds the final source point unless the last sample already lies within 0.01 of
                // it.
                if ((lastP - pts[pts.Count - 1]).sqrMagnitude > 1e-4f) { pts.Add(lastP); acc.Add(acc[acc.Count - 1] + Vector3.Distance(pts[pts.Count - 2], lastP)); }
            }
            Vector3 OnRoad(Vector2 local)
            {
                Vector3 w = P(local.x, local.y);
                w.y = RoadY(w);
                return w;
            }
            void Drive(Truck tr, float dt)
            {
                float left = tr.total - tr.s;
                // The cap sqrt(6.8 * left) is the speed that can still stop at a deceleration of
                // 3.4. For example, 10 left gives about 8.2.
                float allow = Mathf.Min(tr.speed, Mathf.Sqrt(6.8f * Mathf.Max(0f, left - 0.04f)));
                bool bar = InTheWay(tr);
                // Both look-aheads reach v squared over SightWait plus SightWait, so they grow
                // with speed.
                Truck by; bool dead = DeadAhead(tr, tr.v * tr.v / SightWait + SightWait, out by) >= 0f;
                bool hisLeft; bool his = HisAhead(tr, tr.v * tr.v / SightWait + SightWait, out hisLeft) >= 0f;
                if (bar | dead | his) allow = 0f;
                // Speeds up at 3 per second and brakes at 7. jerk is the drop in speed per second
                // and is positive while slowing.
                tr.v = Mathf.MoveTowards(tr.v, allow, (allow > tr.v ? 3f : 7f) * dt);
                tr.s = Mathf.Min(tr.total, tr.s + tr.v * dt);
                float jerk = (tr.lastV - tr.v) / dt; tr.lastV = tr.v;
                PlaceOnPath(tr, dt, jerk);
                // the engine sounds its horn once as it closes on its spot
                if (tr.kind == Kind.Engine && !tr.hornDone && left < 55f) { tr.hornDone = true; SwingSfx.Scene("air_horn", tr.root.position + Vector3.up * 2f, Quiet, 12f, 22000f); }
                // heldFor only counts while a wreck or one of the player's cars holds the truck
                // almost still, and resets otherwise.
                tr.heldFor = (dead | his) && tr.v < 0.35f ? tr.heldFor + dt : 0f;
                if (left < MotorLevel && tr.v < 0.35f && !bar && !dead && !his) { Park(tr, null); return; }
                // After 1.5 held behind a parked wreck or a car left in the road, the truck parks
                // where it is. If it is the engine, the crew posts are laid round that stop.
                if ((dead && by.parked || his & hisLeft) && tr.heldFor > 1.5f)
                {
                    Park(tr, dead && by.parked ? "short of " + by.name + ", stopped dead in the road ahead of it" : "short of a car of ours he took and left in the road ahead of it");
                    if (tr == _engine) PostsCrew();
                }
            }
            // A stuck truck brakes to a stop along its path, or stops where it stands when reversing,
            // and parks there.
            void Coast(Truck tr, float dt)
            {
                if (!tr.reverse && tr.pts.Count > 1)
                {
                    float left = tr.total - tr.s;
                    // Braking is hardest, 9, when the player is ahead, softest, 2.6, with no one
                    // driving, and 6 otherwise. The square-root cap still stops it at the end of
                    // its path.
                    tr.v = Mathf.MoveTowards(tr.v, 0f, (InTheWay(tr) ? 9f : tr.wheelDead || !tr.driverIn ? 2.6f : 6f) * dt);
                    tr.v = Mathf.Min(tr.v, Mathf.Sqrt(16f * Mathf.Max(0f, left - 0.04f)));
                    tr.s = Mathf.Min(tr.total, tr.s + tr.v * dt);
                    float jerk = (tr.lastV - tr.v) / dt; tr.lastV = tr.v;
                    PlaceOnPath(tr, dt, jerk);
                }
                else tr.v = 0f;
                if (tr.v < 0.05f) Park(tr, tr.wheelDead ? "nobody at the wheel: it rolled to a stop where it is" : "where it could, " + tr.stuckWhy);
            }
            // How far ahead along its path the truck first runs into a stuck or thrown responder,
            // tested in that one's own frame; -1 if it runs into none.
            float DeadAhead(Truck tr, float reach, out Truck by)
            {
                by = null;
                if (!_anyWreck || tr.pts.Count < 2) return -1f;
                // Steps 1 at a time along the path and tests each point in the other truck's own
                // frame. In that frame x is across and z is along, padded by 0.2 and 0.4.
                for (float g = 0f; g <= reach; g += 1f)
                {
                    Vector3 q = Along(tr.pts, tr.acc, tr.s + g);
                    for (int i = 0; i < _trucks.Count; i++)
                    {
                        var o = _trucks[i];
                        if (o == tr || (!o.stuck && !o.thrown) || o.gone || o.root == null || !o.root.gameObject.activeSelf) continue;
                        Vector3 r = o.root.InverseTransformPoint(q);
                        if (Mathf.Abs(r.x) < (o.wid + tr.wid) * 0.5f + 0.2f && Mathf.Abs(r.z) < (o.len + tr.len) * 0.5f + 0.4f) { by = o; return g; }
                    }
                }
                return -1f;
            }
            // How far ahead along its path the truck first runs into the player's car or one left
            // standing ahead of it; left says the one it met was left there.
            float HisAhead(Truck tr, float reach, out bool left)
            {
                left = false;
                var car = His();
                int others = HisLeftCount;
                if (others == 0 && (car == null || car.root == null) || tr.pts.Count < 2) return -1f;
                Vector3 me = tr.root.position, fwd = tr.root.forward;
                // The player's car only counts when it lies in front of the truck's facing, and
                // left-behind cars are held to the same test.
                bool cryAhead = car != null && car.root != null && Vector3.Dot(car.root.position - me, fwd) > 0f;
                for (float g = 0f; g <= reach; g += 1f)
                {
                    Vector3 q = Along(tr.pts, tr.acc, tr.s + g);
                    // Unset car sizes fall back to fixed values before being scaled by U.
                    if (cryAhead && OnIt(car.root, (car.kind.l > 0f ? car.kind.l : 43.68f) / U, (car.kind.w > 0f ? car.kind.w : 17.92f) / U, tr, q)) return g;
                    for (int i = 0; i < others; i++)
                    {
                        var o = HisLeft(i, out float lenM, out float widM, out var away);
                        if (o == null || Vector3.Dot(o.position - me, fwd) <= 0f || !OnIt(o, lenM, widM, tr, q)) continue;
                        left = !away;
                        return g;
                    }
                }
                return -1f;
            }
            /// <summary>
            /// Uses the flattened forward of o, or world forward when o points straight up or down.
            /// It measures across through the 2D cross product and along through the dot product.
            /// Points more than 3 apart in height never count.
            /// </summary>
            static bool OnIt(Transform o, float lenM, float widM, Truck tr, Vector3 p)
            {
                Vector3 d = p - o.position;
                if (Mathf.Abs(d.y) > 3f) return false;
                Vector3 cf = o.forward; cf.y = 0f;
                if (cf.sqrMagnitude < 1e-4f) cf = Vector3.forward;
                cf.Normalize();
                float lat = Vector3.Dot(d, cf);
                return Mathf.Abs(d.x * cf.z - d.z * cf.x) < (widM + tr.wid) * 0.5f + 0.2f
                    && Mathf.Abs(lat) < (lenM + tr.len) * 0.5f + 0.4f;
            }
            /// <summary>
            /// True when the player is ahead of the truck's travel direction, which is flipped when
            /// reversing. The player must be within its stopping reach plus half its length and
            /// Enough, and within half its width plus 0.9 to either side.
            /// </summary>
            bool InTheWay(Truck tr)
            {
                if (Motor == null) return false;
                Vector3 d = Me() - tr.root.position;
                if (Mathf.Abs(d.y) > 3f) return false;
                Vector3 f = tr.root.forward; f.y = 0f; f.Normalize();
                if (tr.reverse) f = -f;
                float lat = Vector3.Dot(d, f), across = Mathf.Abs(d.x * f.z - d.z * f.x);
                float reach = tr.v * tr.v / SightWait + tr.len * 0.5f + Enough;
                return lat > 0f && lat < reach && across < tr.wid * 0.5f + 0.9f;
            }
        }
    }
}
