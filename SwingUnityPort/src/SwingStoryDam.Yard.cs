/*
 * Runs two story stages: the way out, whose marker, button prompt and teardown live here, and the
 * yard, where an army is staged and ticked until the player reaches the bridge. The yard is
 * entered either straight at its checkpoint (a restage, with StartOut at 1 or more) or from the
 * corridors when the player reaches the "checkpoint" zone. StageYard sets the caps, units, trucks,
 * helicopters, searchlights and weather once, guarded by _oyStaged. Each frame TickYard runs the
 * room-before logic and then YardTick, which returns the next step: Yard to stay, Bridge to move
 * on. StrikeRooms resets the way out's and the hall's shared fields and the static hooks they set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Swing;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        /// <summary>
        /// Gives the way-out marker; the hall's marker takes priority when it is on. It returns
        /// false until the way out is staged, its window count is at least 1 and the dam is built.
        /// Before the player has fled past the chamber door, the marker floats 3 m above that door;
        /// after, it moves to the point DoorWay(12, ...) returns.
        /// </summary>
        private bool WhereWayOut(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            // Every out value is set first, so each early return and the catch leave defined
            // values.
            at = Vector3.zero; floor = Vector3.zero; label = null; column = false;
            try
            {
                if (HallOn) return WhereHall(me, out at, out floor, out label, out column);
                if (!_owStaged || _owWin < 1 || !SwingDam.Built) return false;
                Vector3 door = SwingDam.ChamberDoorAt, axis = Flatten(SwingDam.CoreDoor - door);
                // && binds tighter than ||, so the player has fled when the zone is "corridorC",
                // or when the flat offset from the door points along the door-to-core axis
                // (positive dot) within 40 m. An axis shorter than 0.1 m (sqrMagnitude 0.01) skips
                // the dot test.
                bool fled = SwingDam.ZoneOf(me) == "corridorC" ||
                            axis.sqrMagnitude > 0.01f &&
                            Vector3.Dot(Flatten(me - door), axis.normalized) > 0f && Flat(me - door) < 40f;
                if (!fled) { floor = door; at = door + Vector3.up * 3f; label = "THE WAY OUT"; return true; }
                Vector3 reach, hall;
                // When DoorWay gives no point, no marker is shown at all.
                if (!SwingDam.DoorWay(12, out reach, out hall)) return false;
                floor = reach; at = reach + Vector3.up * 3f; label = "THE WAY OUT"; return true;
            }
            catch (Exception e) { Oops("the way out's marker", e); return false; }
        }

        private bool ButtonWayOut(Vector3 me, out string key, out string what)
        {
            key = null; what = null;
            // && short-circuits, so GivePrompt is only asked while the way out is staged.
            try { return _owStaged && GivePrompt(out key, out what); }
            catch (Exception e) { Oops("the way out's button", e); key = null; what = null; return false; }
        }

        private void DrawRooms(float W, float H, float k)
        {
            DrawArms(W, H, k);
            DrawHall(W, H, k);
            DrawCorridors(W, H, k);
        }

        /// <summary>
        /// Tears down the way out and the hall: it destroys the wash and torch objects, restores
        /// the shared statics these stages changed, unhooks OnHallFell, releases the dam fittings
        /// and returns every _ow and _oh field to its unstaged value.
        /// </summary>
        private void StrikeRooms()
        {
            try
            {
                StrikeArms();
                if (_owWash != null) Destroy(_owWash.gameObject);
                if (_ohTorchA != null) Destroy(_ohTorchA.gameObject);
                if (_ohTorchB != null) Destroy(_ohTorchB.gameObject);
                _owWash = null; _ohTorchA = _ohTorchB = null;
                if (_ohSlow)
                {
                    // The spider-sense override is reset to -1 only when no _card is held; _ohSlow
                    // is cleared either way.
                    if (_card == null) SwingSpiderSense.Override = -1f;
                    _ohSlow = false;
                }
                SwingCombatWeb.StoryMark = null;
                // A held fight latch is released only if the hall had helped with it.
                if (_ohHelped && _input != null && _input.FightHeld) _input.ClearFightLatch();
                SwingArmy.Fell -= OnHallFell;
                // rivalEnabled is turned back on only when the rival was held and had been enabled
                // before the hold.
                if (_owRivalHeld && _owRivalWas && _owRival != null)
                    _owRival.rivalEnabled = true;
                _owRivalHeld = false; _owRivalWas = false;
                _owRival = null;
                _holdFire = false;
                // The dam's lockdown, aperture, glass, fitting and pane are released only when the
                // dam exists.
                if (SwingDam.Built)
                {
                    SwingDam.ChamberLockdown(false);
                    SwingDam.CapAperture(false);
                    SwingDam.ControlGlassClear(false);
                    SwingDam.DarkFitting("corridorC", SwingDam.CoreDoor, false);
                    SwingDam.ClearPane();
                }
                _owStaged = false; _owOnWall = false; _owWasClimbing = false;
                _owHandL = _owHandR = false; _owWin = 0; _owHits = 0; _owPane = 0;
                _owT0 = -1f; _owHitAt = -1f; _owEndAt = 0f; _owCrawl = 0f;
                _owFill0 = _owWash0 = 0f; _owBossMark = null;
                _ohState = 0; _ohUnit = -1; _ohPlaced = 0; _ohA = _ohB = _ohThrown = null;
                _ohHolding = _ohHelped = _ohSkipTarget = _ohHeldWas = _ohWheel = false;
                _ohWhy = null;
                _ohSealed = _ohAway = false; _ohAt = 0f; _ohDoorAt = -1f; _ohGrabAt = 0f;
                _ohHelpAt = 0f; _ohMark = _ohOther = null; _ohLocked = _ohGrabbed = _ohThrew = null;
            }
            catch (Exception e) { Oops("the way out's strike", e); }
        }

        private void TickSound(Vector3 me) { }

        private void StrikeSound() { }

        private static void ArmyLog(string s)
        {
            Debug.Log("[SWING] army · " + s);
        }

        private bool YardStaged => _oyStaged;

        /// <summary>
        /// True only when a live instance (_it) is on the Yard step and the yard is staged. It is
        /// static, so other code can read it without a reference.
        /// </summary>
        public static bool YardOn
        {
            get { return _it != null && _it._step == Yard && _it._oyStaged; }
        }

        /// <summary>
        /// With StartOut at 1 or more the story starts right at the yard checkpoint; otherwise it
        /// runs the corridors first.
        /// </summary>
        private void EnterYard()
        {
            try
            {
                if (StartOut >= 1) { YardBegin(); return; }
                EnterCorridors();
            }
            catch (Exception e) { Oops("the yard's start", e); }
        }

        /// <summary>
        /// Tries a restage (fromCorridors false). If staging fails while the dam is built and
        /// FindHim succeeds, StartOut drops to 0 and the corridors run instead. If the dam or
        /// FindHim fails, it just returns, and TickYard retries on a later frame.
        /// </summary>
        private void YardBegin()
        {
            if (!_oyStaged) StageYard(false);
            if (!_oyStaged)
            {
                if (!SwingDam.Built || !FindHim()) return;
                StartOut = 0;
                EnterCorridors();
                return;
            }
            OutLog("the yard · checkpoint (32, 1): 6 m inside door 5");
        }

        private int TickYard(Vector3 me)
        {
            try
            {
                // Retries the checkpoint start each tick while it is pending and the corridors
                // have not begun.
                if (!_oyStaged && !_ocBegun && StartOut >= 1) YardBegin();
                // In a restage, the give step, the rival hold and the corridor room loop run here.
                // The loop's flag is true while the yard has not parted and the player stands in
                // the checkpoint zone. Otherwise the corridors tick as usual.
                if (_oyRestaged)
                {
                    StepGive();
                    HoldRival();
                    CorrRoomLoop(!_oyParted && SwingDam.ZoneOf(me) == "checkpoint");
                }
                else
                    TickCorridors(me);
            }
            catch (Exception e) { Oops("the yard's tick (the room before)", e); }
            // A separate try means a failure in the room before still lets YardTick run and choose
            // the step; on its own failure the stage stays at Yard.
            try { return YardTick(me); }
            catch (Exception e) { Oops("the yard's tick", e); return Yard; }
        }

        private string LineYard(Vector3 me)
        {
            try
            {
                // Until the yard is staged and parted, the line is "GET OUT" in a restage, or else
                // the corridors' own line.
                if (!_oyStaged || !_oyParted) return _oyRestaged ? "GET OUT" : LineCorridors(me);
                if (_oyZero) return "GET TO THE BRIDGE";
                return Villain ? "TAKE OUT THE POLICE" : "TAKE OUT THE MILITIA";
            }
            catch (Exception e) { Oops("the yard's line", e); return null; }
        }

        private bool WhereYard(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            at = floor = Vector3.zero; label = null; column = false;
            try
            {
                // Before the yard parts, a restage marks its door 3 m up as the way out, and a
                // corridors entry defers to the corridors' marker.
                if (!_oyStaged || !_oyParted)
                {
                    if (!_oyRestaged) return WhereCorridors(me, out at, out floor, out label, out column);
                    floor = _oyDoor; at = _oyDoor + Vector3.up * 3f; label = "THE WAY OUT";
                    return true;
                }
                if (_oyZero)
                {
                    // After the zero point, the marker is a column at the island end of the
                    // bridge.
                    floor = SwingDam.BridgeIslandEnd; at = floor + Vector3.up * 3f;
                    label = "THE BRIDGE"; column = true;
                    return true;
                }
                // Before the last phase (_oyLast) no army marker is shown.
                if (!_oyLast) return false;
                SwingArmy.Slot s = SwingArmy.NearestLeft(me);
                if (s == null) return false;
                int left = SwingArmy.Left;
                // The label is rebuilt only when the count changes (7 gives "7 LEFT"), so no new
                // string is made each frame.
                if (left != _oyMarkN) { _oyMarkN = left; _oyMark = left + " LEFT"; }
                floor = SwingArmy.PosOf(s);
                // The marker sits 2.3 m above the nearest man left, against 3 m for the door and
                // bridge markers.
                at = floor + Vector3.up * 2.3f; label = _oyMark;
                return true;
            }
            catch (Exception e) { Oops("the yard's marker", e); at = floor = Vector3.zero; label = null; return false; }
        }

        private bool ButtonYard(Vector3 me, out string key, out string what)
        {
            key = null; what = null;
            try
            {
                if (_oyRestaged) return GivePrompt(out key, out what);
                return ButtonCorridors(me, out key, out what);
            }
            catch (Exception e) { Oops("the yard's button", e); key = null; what = null; return false; }
        }

        private bool ButtonBridge(Vector3 me, out string key, out string what)
        {
            // The bridge offers no button: always false, with null key and text.
            key = what = null;
            return false;
        }

        /// <summary>
        /// Stages the yard once; _oyStaged makes any later call return at once. It needs a built
        /// dam, FindHim and YardReady, and logs the missing points only the first time.
        /// fromCorridors false is a restage: the player is placed, the corridors are dressed and
        /// marked done, and the door rank is manned at once.
        /// </summary>
        private void StageYard(bool fromCorridors)
        {
            try
            {
                if (_oyStaged) return;
                if (!SwingDam.Built || !FindHim()) return;
                if (!SwingDam.YardReady)
                {
                    if (!_oyNoPoints)
                    {
                        _oyNoPoints = true;
                        ArmyLog("the yard has no points (SwingDam.YardReady false): the yard is not staged");
                    }
                    return;
                }
                _oyStaged = true;
                _oyFromCorr = fromCorridors;
                _oyRestaged = !fromCorridors;
                float now = Time.time;
                _oyAt = now;
                Vector3 pre = _motor.transform.position;
                bool web = WebBuild;
                _oyDoor = SwingDam.YardDoor;
                Vector3 towned = Flatten(SwingDam.YardDoorOut);
                // A flattened vector shorter than 0.1 m falls back to world forward, for both the
                // outward and the deck direction.
                _oyOutDir = towned.sqrMagnitude > 0.01f ? towned.normalized : Vector3.forward;
                Vector3 deck = Flatten(SwingDam.BridgeCityEnd - SwingDam.BridgeIslandEnd);
                _oyDeckDir = deck.sqrMagnitude > 0.01f ? deck.normalized : Vector3.forward;
                if (!fromCorridors)
                {
                    StageOutPlace();
                    SwingDam.CorridorsEscape(true);
                    CorrDoors();
                    CorrRoomDress(pre, false);
                    _oyCorrDone = true;
                }
                SwingFirePower.StoryNoShove = false;
                SwingElectricArc.StoryNoShove = false;
                SwingFirePower.StoryFireproof = false;
                SwingFire.OppJump = CorrJump;
                _holdFire = false;
                // The web build caps 10 men up and other builds 16. The "armyup" dial is clamped
                // to 4..that cap, so a dial of 2 on desktop gives 4. The threat cap adds 4 or 6,
                // so 16 gives 22.
                int buildUp = web ? 10 : 16;
                int upN = SwingWebLab.Int("armyup", buildUp);
                int rankN = SwingWebLab.Int("armyranks", 1);
                int helisN = SwingWebLab.Int("armyhelis", web ? 1 : 2);
                int trucksN = SwingWebLab.Int("armytrucks", web ? 3 : 4);
                SwingArmy.UpCap = Mathf.Clamp(upN, 4, buildUp);
                SwingArmy.ThreatCap = SwingArmy.UpCap + (web ? 4 : 6);
                SwingArmy.RanksOn = rankN != 0;
                _oyTrucksN = Mathf.Clamp(trucksN, 0, web ? 3 : 4);
                _oyHelisN = Mathf.Clamp(helisN, 0, web ? 1 : 2);
                SwingArmyOptions.Begin(web);
                SwingArmyOptions.ApplyCaps();
                bool live = !SwingArmyOptions.StandIns;
                SwingArmy.StandIns(SwingArmy.RanksOn && SwingArmyOptions.StandIns, true);
                _oyTrucksN = SwingArmyOptions.TrucksOr(_oyTrucksN, web);
                // _oyHelisBuilt keeps the count from the dial, before the options can override it.
                _oyHelisBuilt = _oyHelisN;
                _oyHelisN = SwingArmyOptions.HelisOr(_oyHelisN, web);
                _oyPoolWant = SwingArmyOptions.Pool;
                _oyPoolStall = 0;
                // The pool counts as grown when the wanted size is at most Signal. A corridors
                // entry leaves the growth for later.
                _oyPoolDone = _oyPoolWant <= Signal;
                if (!_oyPoolDone && !fromCorridors)
                {
                    // A restage is fresh ground: the pool grows now.
                    SwingArmyBodies.Grow(_oyPoolWant, int.MaxValue);
                    _oyPoolDone = true;
                }
                // These are the default wants. When ToKill differs from 94 it is split among the
                // units, and the need becomes max(1, round(24 × (rank + far) / 60)): rank 6 and
                // far 20 give 10.4, so 10.
                int rankWant = 12, farWant = web ? 16 : 48, swatWant = 10, colWant = web ? 8 : 24;
                _oyNeed = web ? 11 : 24;
                if (SwingArmyOptions.ToKill != 94)
                {
                    SwingArmyOptions.Split(SwingArmyOptions.ToKill, out rankWant, out farWant, out swatWant, out colWant);
                    _oyNeed = Mathf.Max(1, Mathf.RoundToInt(24f * (rankWant + farWant) / 60f));
                }
                List<Vector3> men = YardTake(SwingDam.YardRank, rankWant);
                List<Vector3> far = YardTake(SwingDam.YardFar, farWant);
                List<Vector3> swat = YardTake(SwingDam.YardSwat, swatWant);
                List<Vector3> column = YardTake(SwingDam.YardColumn, colWant);
                // Each list holds at most its want, and fewer when the place gives fewer points.
                _oyFirstN = men.Count + far.Count;
                // When live, far posts are manned up front to fill the up cap beyond the door
                // rank: UpCap 16 with 12 rank men and 48 far posts gives 4. Without live it is 0.
                _oyPreN = live ? Mathf.Clamp(SwingArmy.UpCap - men.Count, 0, far.Count) : 0;
                _oyRank = SwingArmy.AddUnit("door rank", SwingArmy.Kind.Foot, men, SwingDam.YardRankYaw, false, true);
                _oyFar = SwingArmy.AddUnit("far ranks", SwingArmy.Kind.Foot, far, SwingDam.YardFarYaw, true, true);
                _oySwat = SwingArmy.AddUnit("swat", SwingArmy.Kind.Armour, swat, SwingDam.YardSwatYaw, false, true);
                _oyCol = SwingArmy.AddUnit("column", SwingArmy.Kind.Foot, column, SwingDam.YardColumnYaw, true, true);
                // The column's figures are hidden, and the far ranks are pinned and held in place.
                SwingArmy.ShowFigures(_oyCol, false);
                SwingArmy.Pin(_oyFar, true);
                SwingArmy.Hold(_oyFar, true);
                // Arrivals are rebuilt from the dam's list; a null list leaves them empty.
                SwingArmy.Arrivals.Clear();
                IReadOnlyList<Vector3> spots = SwingDam.YardArrivals;
                if (spots != null) for (int i = 0; i < spots.Count; i++) SwingArmy.Arrivals.Add(spots[i]);
                // Unhooking before hooking keeps a second staging from doubling the handlers.
                SwingArmy.Fell -= OnYardFell;
                SwingArmy.Fell += OnYardFell;
                SwingArmy.TruckWrecked -= OnYardTruck;
                SwingArmy.TruckWrecked += OnYardTruck;
                _oyTotal = SwingArmy.Total;
                if (!fromCorridors)
                {
                    // Fire around each post 0.5 m above the ground is damped before the bodies are
                    // placed there.
                    for (int i = 0; i < men.Count; i++)
                        SwingFire.Damp(men[i] + Vector3.up * .5f, 4f, 999f);
                    for (int i = 0; i < swat.Count; i++)
                        SwingFire.Damp(swat[i] + Vector3.up * .5f, 4f, 999f);
                    SwingArmy.Man(_oyRank, men.Count, true, true);
                    _oyRankN = men.Count;
                    if (_oyPreN > 0)
                    {
                        for (int i = 0; i < _oyPreN && i < far.Count; i++)
                            SwingFire.Damp(far[i] + Vector3.up * .5f, 4f, 999f);
                        SwingArmy.Man(_oyFar, _oyPreN, true, true);
                    }
                }
                else
                {
                    // From the corridors the door rank starts pinned and held with no one manned;
                    // YardTrickle mans it one post at a time.
                    SwingArmy.Pin(_oyRank, true);
                    SwingArmy.Hold(_oyRank, true);
                    _oyRankN = 0; _oyRankAt = 0f;
                }
                // Trucks not yet tried are made here. Only slots 0 and 1 are shown now; tn counts
                // the trucks made and shown the ones displayed.
                int tn = 0, shown = 0;
                for (int i = 0; i < 4; i++)
                {
                    if (!YardHasTruck(i)) continue;
                    if (_oyT[i] == null && !_oyTTried[i]) YardMakeTruck(i);
                    if (_oyT[i] != null)
                    {
                        tn++;
                        if (i < 2) { SwingArmyTrucks.Show(_oyT[i], true); shown++; }
                    }
                }
                SwingArmyQuiet.Off();
                SwingDam.SetSearchlights(true);
                SwingDam.SearchlightTarget = _oySpot;
                SwingDam.GateAuto = false;
                SwingDam.GateOpen(false);
                // _oyHolds lets YardSearchlights drive the lights from now on; the options may
                // turn them off straight away.
                _oyHolds = true; _oySearchOn = true;
                if (!SwingArmyOptions.Searchlights) YardSearchlights(false);
                if (SwingArmyOptions.BridgeShutNow) YardBridge(true, "the staging");
                // Settings' weather pick holds; otherwise the storm ends here.
                if (SwingWeather.Mode > 0)
                    ArmyLog("the weather is held from Settings (" +
                            SwingWeather.Names[Mathf.Clamp(SwingWeather.Mode,
                                0, SwingWeather.Names.Length - 1)] + "): the storm cannot end");
                else if (SwingWeather.State != 0 || SwingWeather.Storm > .02f ||
                         SwingWeather.Rain > .02f)
                {
                    SwingWeather.Hold(0, 3600f);
                    ArmyLog("the storm is over (clear, held)");
                }
                else
                    ArmyLog("the storm is over (clear)");
                _oyHeliWant = 0; _oyHeliDue = -1f;
                // From the corridors, helicopters are queued for 0.3 s and 1 s later and
                // YardTrickle launches them. A restage calls them in at once and starts YardEvade.
                if (fromCorridors)
                {
                    _oyHeliAt0 = _oyHelisN >= 1 ? now + .3f : -1f;
                    _oyHeliAt1 = _oyHelisN >= 2 ? now + 1f : -1f;
                }
                else
                {
                    _oyHeliAt0 = _oyHeliAt1 = -1f;
                    if (_oyHelisN > 0) { Choppers(_oyHelisN, Villain, null); _oyHeliWant = _oyHelisN; YardEvade(); }
                }
                if (fromCorridors)
                {
                    // Sets StartOut to 1 and records the checkpoint, so a restart enters through
                    // YardBegin.
                    StartOut = 1;
                    SwingStoryGuide.CheckpointHere(SwingDam.YardStart, SwingDam.YardStartYaw);
                    OutLog("the yard · checkpoint (32, 1): 6 m inside door 5");
                }
                ArmyLog(string.Format(
                    "staged · the yard ({0}) · {1} · count {2} (rank {3}, far {4}, swat {5}, column {6})",
                    fromCorridors ? "from the corridors" : "a restage", Villain ? "POLICE" : "MILITIA",
                    _oyTotal, men.Count, far.Count, swat.Count, column.Count) +
                    (men.Count == 0 ? " · THE PLACE GAVE NO POSTS for the door rank" : ""));
                ArmyLog(string.Format(
                    "cap · up {0} ({1} under a threat) · bodies {2} · trucks {3} ({4} shown) · helicopters {5} · figures {6}",
                    SwingArmy.UpCap, SwingArmy.ThreatCap, SwingArmyBodies.Count, tn, shown, _oyHelisN,
                    SwingArmy.RanksOn ? "on" : "off") +
                    (upN != buildUp ? " · dial armyup=" + upN : "") +
                    (rankN != 1 ? " · dial armyranks=" + rankN : "") +
                    (helisN != (web ? 1 : 2) ? " · dial armyhelis=" + helisN : "") +
                    (trucksN != (web ? 3 : 4) ? " · dial armytrucks=" + trucksN : ""));
                // Warns when door posts existed but no body was free to stand at them.
                if (!fromCorridors && men.Count > 0 && SwingArmy.LeftIn(_oyRank) > 0 && YardRealIn(_oyRank) == 0)
                    ArmyLog("NO MAN could be placed at the door (no body free): the rank comes on as bodies come free");
                SwingArmyOptions.SayStaged(men.Count, far.Count, swat.Count, column.Count, shown, _oyHelisN);
                if (_oyPreN > 0)
                    ArmyLog(string.Format("all real: {0} of the far ranks' nearest posts manned with the rank ({1}); the rest come on out of his view",
                        _oyPreN, fromCorridors ? "one at a time while door 5 is shut" : "now"));
            }
            catch (Exception e) { Oops("the yard's staging", e); } }

        /// <summary>
        /// Copies up to most points from the start of the list; a null list gives an empty one.
        /// </summary>
        private static List<Vector3> YardTake(IReadOnlyList<Vector3> from, int most)
        {
            int n = from == null ? 0 : Mathf.Min(from.Count, most);
            List<Vector3> buf = new List<Vector3>(n);
            for (int i = 0; i < n; i++) buf.Add(from[i]);
            return buf;
        }

        /// <summary>
        /// Truck slots turn on by count: 1 truck uses slot 2 only, 2 use slots 2 and 3, 3 add slot
        /// 0, and 4 use all four.
        /// </summary>
        private bool YardHasTruck(int i)
        {
            switch (i)
            {
                case 0: return _oyTrucksN >= 3;
                case 1: return _oyTrucksN >= 4;
                case 3: return _oyTrucksN >= 2;
                default: return _oyTrucksN >= 1;
            }
        }

        private void YardSearchlights(bool on)
        {
            // The wanted state is always stored, but the lights only change while the yard holds
            // them and the dam exists.
            _oySearchOn = on;
            if (!_oyHolds || !SwingDam.Built) return;
            SwingDam.SearchlightTarget = on ? _oySpot : null;
            SwingDam.SetSearchlights(on);
        }

        private void YardMakeTruck(int i)
        {
            // The slot is marked tried first, so a failed make is never retried. Slots 0 and 1 use
            // parked spots and kind 0, slots 2 and 3 use start spots and kind 1.
            _oyTTried[i] = true;
            Vector3 pos;
            float yaw;
            bool found = i < 2
                ? SwingDam.YardTruck(i, out pos, out yaw)
                : SwingDam.YardTruckStart(i, out pos, out yaw);
            if (found)
                _oyT[i] = SwingArmyTrucks.Make(Villain, i < 2 ? 0 : 1, pos, yaw);
            if (_oyT[i] == null)
                ArmyLog("a truck could not be made (T" + (i + 1) +
                        (found ? "" : ": the place gave no spot for it") + ")");
        }

        /// <summary>
        /// Before staging, while the corridors run, this makes at most one truck every 0.5 s. On
        /// its first call with no truck count, it works the count out from the dial and the
        /// options, as StageYard does.
        /// </summary>
        private void YardPreStage(float now)
        {
            if (!SwingArmy.Active || !SwingDam.YardReady || now < _oyPreAt) return;
            if (_oyTrucksN == 0 && _oyPreAt == 0f)
            {
                bool web = WebBuild;
                _oyTrucksN = Mathf.Clamp(SwingWebLab.Int("armytrucks", web ? 3 : 4), 0, web ? 3 : 4);
                _oyTrucksN = SwingArmyOptions.TrucksOr(_oyTrucksN, web);
            }
            _oyPreAt = now + .5f;
            for (int i = 0; i < 4; i++)
            {
                if (!YardHasTruck(i) || _oyTTried[i]) continue;
                YardMakeTruck(i);
                return;
            }
        }

        /// <summary>
        /// Counts the unit's slots whose men are up (Real); YardWaitingIn counts its slots still
        /// Waiting for a body.
        /// </summary>
        private int YardRealIn(int unit)
        {
            int n = 0;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].unit == unit && slots[i].state == SwingArmy.State.Real) n++;
            return n;
        }

        private int YardWaitingIn(int unit)
        {
            int n = 0;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].unit == unit && slots[i].state == SwingArmy.State.Waiting) n++;
            return n;
        }

        /// <summary>
        /// Until staged it pre-makes trucks and stages from the corridors at the checkpoint. After
        /// that, the per-frame steps run in a fixed order, and the fight steps run only once the
        /// shot has happened and before the zero point.
        /// </summary>
        private int YardTick(Vector3 me)
        {
            if (!SwingDam.Built || _motor == null) return Yard;
            float now = Time.time;
            if (!_oyStaged)
            {
                if (_ocA) YardPreStage(now);
                if (_ocBegun && SwingDam.ZoneOf(me) == "checkpoint") StageYard(true);
                if (!_oyStaged) return Yard;
            }
            YardCorrMen(me, now);
            YardTrickle(now);
            YardDoorStep(me, now);
            YardOptions(me);
            YardChoppers(me, now);
            if (_oyShot && !_oyZero)
            {
                YardFiring(now);
                YardWaves(me, now);
                YardGuard(me, now);
                YardBoundary(me);
                // The zero point comes when at least one wave has run, no man is left and
                // YardAboard reports none.
                if (SwingArmy.Wave >= 1 && SwingArmy.Left == 0 && YardAboard() == 0) YardZero();
            }
            if (_oyZero)
            {
                // After the zero point the gate is kept open each tick, and coming within
                // YardBridgeNear (flat) of the island end hands over to Bridge.
                SwingDam.GateOpen(true);
                if (Flat(me - SwingDam.BridgeIslandEnd) < YardBridgeNear) return Bridge;
            }
            return Yard;
        }

        /// <summary>
        /// On a corridors entry this shuts blast door 0 behind the player, then clears the corridor
        /// units.
        /// </summary>
        private void YardCorrMen(Vector3 me, float now)
        {
            if (!_oyFromCorr || _oyCorrDone) return;
            if (!_oyDoor0Shut)
            {
                bool passed = SwingDam.ZoneOf(me) == "checkpoint";
                // It waits until there is no door 0, or the player is in the checkpoint more than
                // 3 m (flat) from it, or 6 s have passed. Within those 6 s, a standing corridor
                // man within 2.2 m of the door also delays the close.
                if (!(!_ocHas0 || passed && Flat(me - _ocD0) > 3f) && now - _oyAt < 6f) return;
                if (_ocHas0 && now - _oyAt < 6f)
                {
                    IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
                    for (int i = 0; i < slots.Count; i++)
                    {
                        SwingArmy.Slot s = slots[i];
                        if (!CorrIs(s.unit) || s.state != SwingArmy.State.Real ||
                            !CorrUp(s.man)) continue;
                        if (Flat(CorrPelvis(s.man) - _ocD0) < 2.2f) return;
                    }
                }
                _oyDoor0Shut = true; _oyDoor0At = now;
                SwingDam.CloseBlastDoor(0, OgSurgeLen);
                return;
            }
            // After the close, it waits up to 2 s for the door to report shut.
            if (_ocHas0 && !SwingDam.BlastDoorShut(0) && now - _oyDoor0At < 2f) return;
            _oyCorrDone = true;
            int dismissed = 0, kept = 0;
            int[] units = { _ocB, _ocFile, _ocKnot };
            // For each corridor unit, a unit with no standing man inside the checkpoint (zone
            // tested 1 m above the pelvis) is dismissed whole. Otherwise only its men outside
            // vanish, and those inside stay up.
            for (int u = 0; u < 3; u++)
            {
                int unit = units[u];
                if (unit < 0) continue;
                int iKeep = 0, iLeave = 0;
                IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
                for (int i = 0; i < slots.Count; i++)
                {
                    SwingArmy.Slot s = slots[i];
                    if (s.unit != unit || s.state != SwingArmy.State.Real ||
                        !CorrUp(s.man)) continue;
                    if (SwingDam.ZoneOf(CorrPelvis(s.man) + Vector3.up) == "checkpoint") iKeep++;
                    else iLeave++;
                }
                if (iKeep == 0)
                {
                    SwingArmy.Dismiss(unit);
                    dismissed += iLeave;
                }
                else
                {
                    kept += iKeep;
                    for (int i = 0; i < slots.Count; i++)
                    {
                        SwingArmy.Slot s = slots[i];
                        if (s.unit != unit || s.state != SwingArmy.State.Real ||
                            !CorrUp(s.man)) continue;
                        if (SwingDam.ZoneOf(CorrPelvis(s.man) + Vector3.up) == "checkpoint") continue;
                        SwingArmyBodies.Vanish(s.man);
                        dismissed++;
                    }
                }
            }
            ArmyLog("the corridors' men: " + dismissed + " dismissed behind door 0, " +
                kept + " still up in the room");
        }

        private void YardTrickle(float now)
        {
            // Before the shot, one waiting rank post is manned at a time: the next try comes 0.1 s
            // after a success and 0.5 s after no body was free. Unscaled time keeps slow motion
            // from stretching these gaps.
            if (!_oyShot && _oyRank >= 0 && Time.unscaledTime >= _oyRankAt &&
                YardWaitingIn(_oyRank) > 0)
            {
                SwingOpponent got = SwingArmy.ManNext(_oyRank, true, true);
                _oyRankAt = Time.unscaledTime + (got == null ? .5f : .1f);
                if (got != null) _oyRankN++;
            }
            else if (!_oyShot && !_oyParted && _oyPreN > 0 && _oyFar >= 0 &&
                     Time.unscaledTime >= _oyRankAt && YardRealIn(_oyFar) < _oyPreN &&
                     YardWaitingIn(_oyFar) > 0)
            {
                SwingOpponent got = SwingArmy.ManNext(_oyFar, true, true);
                _oyRankAt = Time.unscaledTime + (got == null ? .5f : .05f);
            }
            // Each helicopter timer fires once and is set to -1. The wanted count rises to 1, then
            // 2, and Choppers is called with that total.
            if (_oyHeliAt0 >= 0f && now >= _oyHeliAt0)
            { _oyHeliAt0 = -1f; _oyHeliWant = Mathf.Max(_oyHeliWant, 1); Choppers(_oyHeliWant, Villain, null); }
            if (_oyHeliAt1 >= 0f && now >= _oyHeliAt1)
            { _oyHeliAt1 = -1f; _oyHeliWant = Mathf.Max(_oyHeliWant, 2); Choppers(_oyHeliWant, Villain, null); }
        }
    }
}
