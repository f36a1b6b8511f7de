/*
 * Stages and runs the corridor stretch of the escape. Three foot units (B, the file and the knot)
 * stand at posts copied from SwingDam, and blast doors 2, 1 and 0 release them in turn while FIRE
 * and then ELECTRIC are handed over and prompted. StageCorridors sets everything up once,
 * EnterCorridors starts the clock at the checkpoint, and TickCorridors then runs each frame. Each
 * frame it scans, trickles men in, seals door 8, and runs the fire, electric, knot and room steps
 * in that order. The steps share the _oc fields: CorrScan refreshes the counts and nearest men
 * that the later steps and the prompt marks read, and OnCorrFell turns SwingArmy's fall causes
 * into the kill flags the prompts test.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        /// <summary>
        /// fromHall means he arrives through the hall: men then come on one at a time through
        /// CorrTrickle and door 8 is sealed later by CorrSeal. If the dam is not built or FindHim
        /// fails, it returns without setting _ocStaged, so EnterCorridors can call it again.
        /// </summary>
        private void StageCorridors(bool fromHall)
        {
            try
            {
                if (_ocStaged) return;
                // Both checks come before the flag is set, so a failed attempt leaves staging open
                // for a retry.
                if (!SwingDam.Built || !FindHim()) return;
                _ocStaged = true;
                _ocFromHall = fromHall;
                CorrHooks();
                // Without the hall the out place is staged and the walk counts as sealed at once,
                // so CorrSeal's door 8 logic never runs.
                if (!fromHall)
                {
                    StageOutPlace();
                    _ocSealed = true;
                }
                SwingDam.CorridorsEscape(true);
                SwingFire.OppJump = CorrJump;
                SwingFirePower.StoryNoShove = true;
                SwingFirePower.StoryFireproof = true;
                SwingElectricArc.StoryNoShove = true;
                _holdFire = false;
                CorrDoors();
                // The posts are copied into this class's own lists, which are then given to the
                // units; an empty list leaves that unit at -1.
                CorrCopy(SwingDam.CorrPostsFire, _ocPostsB);
                CorrCopy(SwingDam.CorrPostsFile, _ocPostsFile);
                CorrCopy(SwingDam.CorrPostsKnot, _ocPostsKnot);
                // -1 means an empty unit; CorrIs, CorrFirst, CorrWaiting, CorrTrickle's lookups
                // and CorrPutAwayB all treat a negative id as none.
                _ocB = _ocPostsB.Count > 0
                    ? SwingArmy.AddUnit("corridor B", SwingArmy.Kind.Foot, _ocPostsB, SwingDam.CorrFireYaw, false, false)
                    : -1;
                _ocFile = _ocPostsFile.Count > 0
                    ? SwingArmy.AddUnit("the file", SwingArmy.Kind.Foot, _ocPostsFile, SwingDam.CorrFileYaw, false, false)
                    : -1;
                _ocKnot = _ocPostsKnot.Count > 0
                    ? SwingArmy.AddUnit("the knot", SwingArmy.Kind.Foot, _ocPostsKnot, SwingDam.CorrKnotYaw, false, false)
                    : -1;
                // The first slot id of each unit lets OnCorrFell number men from 0 within their
                // unit.
                _ocFirstB = CorrFirst(_ocB);
                _ocFirstFile = CorrFirst(_ocFile);
                _ocFirstKnot = CorrFirst(_ocKnot);
                // Removing before adding keeps a single subscription even if staging runs again.
                SwingArmy.Fell -= OnCorrFell;
                SwingArmy.Fell += OnCorrFell;
                int living = 0;
                // Only without the hall are B and the file manned at once, six each; the knot is
                // not manned here and comes on after corridor A is reached.
                if (!fromHall)
                {
                    // Fire is damped half a metre above every post of all three units.
                    for (int i = 0; i < _ocPostsB.Count; i++) SwingFire.Damp(_ocPostsB[i] + Vector3.up * 0.5f, 4f, 999f);
                    for (int i = 0; i < _ocPostsFile.Count; i++) SwingFire.Damp(_ocPostsFile[i] + Vector3.up * 0.5f, 4f, 999f);
                    for (int i = 0; i < _ocPostsKnot.Count; i++) SwingFire.Damp(_ocPostsKnot[i] + Vector3.up * 0.5f, 4f, 999f);
                    SwingArmy.Man(_ocB, 6, true, true);
                    SwingArmy.Man(_ocFile, 6, true, true);
                    // Counted only here, so the log can say when no man could be placed.
                    living = CorrLiving();
                }
                // Zero lets CorrTrickle act on its first call.
                _ocManAt = 0f;
                // The arc counters are taken as baselines, so holds, blasts and zaps made before
                // staging never count.
                _ocHoldSeen = SwingElectricArc.HoldCount;
                _ocBlastSeen = SwingElectricArc.BlastCount;
                _ocZapAsk = SwingElectricArc.ZapCount;
                OutLog("the corridors · staged: B's six and the file's six " +
                    (fromHall ? "coming on one at a time" : "placed") +
                    " behind doors 2 and 1 (pinned, holding fire), lamps whole, door 5 locked" +
                    ((_ocB < 0 || _ocFile < 0 || _ocKnot < 0) ? " · THE PLACE GAVE NO POSTS for a unit: that unit is empty" : "") +
                    ((!fromHall && living == 0) ? " · NO MAN could be placed (no body free): the corridors are empty, the hand-overs, the doors and the lamps still run" : ""));
            }
            catch (Exception e) { Oops("the corridors' staging", e); }
        }

        // the marks and done-tests the guide prompts read, built once
        private void CorrHooks()
        {
            // All the delegates are assigned together, so this one null test keeps the whole set
            // built once. The lambdas read the fields when called, so they follow CorrScan's
            // latest nearest men.
            if (_ocMarkB != null) return;
            _ocMarkB = () =>
            {
                try
                {
                    // Returns null once the nearest B man is dead or removed, so the prompt loses
                    // its mark instead of pointing at a body.
                    return CorrUp(_ocNearB) ? (Vector3?)CorrChest(_ocNearB) : null;
                }
                catch (Exception e)
                {
                    Oops("the corridors' mark (burn)", e);
                    return null;
                }
            };
            _ocMarkFile = () =>
            {
                try
                {
                    return CorrUp(_ocNearBolt) ? (Vector3?)CorrChest(_ocNearBolt) : null;
                }
                catch (Exception e)
                {
                    Oops("the corridors' mark (bolt)", e);
                    return null;
                }
            };
            // The knot's mark is its centre, present only while CorrScan found at least one living
            // knot man.
            _ocMarkKnot = () => _ocKnotHas ? (Vector3?)_ocKnotMid : null;
            _ocBurnt = () => _ocAlight;
            _ocZapped = () => _ocBoltDid;
            _ocBlasted = () => _ocBlastDid;
            _ocWheelOpened = () => _ocWheelSeen;
            _ocNoSkip = () => !_oyShot;
        }

        // the doors of the walk: their positions and the walk's axes
        private void CorrDoors()
        {
            // DoorWay reports whether the door exists and gives its position and, for doors 8 and
            // 5, a second vector.
            _ocHas8 = SwingDam.DoorWay(8, out _ocD8, out _ocN8);
            _ocHas2 = SwingDam.DoorWay(2, out _ocD2, out _);
            _ocHas1 = SwingDam.DoorWay(1, out _ocD1, out _);
            _ocHas0 = SwingDam.DoorWay(0, out _ocD0, out _);
            _ocHas5 = SwingDam.DoorWay(5, out _ocD5, out _ocOut5);
            Vector3 cb = SwingDam.CorrBStart;
            // Door 8's direction is replaced by the flat line from the door to B's start when that
            // start is set and more than half a metre away (0.25 squared). Example: door at
            // (0,0,0) and start at (0,0,4) give (0,0,4), squared 16, so _ocN8 becomes (0,0,1).
            // CorrPast8 then measures positive distance into the corridor.
            Vector3 toCP = _ocHas8 && cb != Vector3.zero ? Flatten(cb - _ocD8) : Vector3.zero;
            if (toCP.sqrMagnitude > 0.25f) _ocN8 = toCP.normalized;
            // North runs from B's start toward door 2, falling back to Vector3.forward when either
            // is missing or they nearly coincide.
            Vector3 toward = _ocHas2 && cb != Vector3.zero ? Flatten(_ocD2 - cb) : Vector3.zero;
            _ocNorth = toward.sqrMagnitude > 0.01f ? toward.normalized : Vector3.forward;
            // west runs from door 1 to door 0, or along the file's posts
            // when a door is missing
            Vector3 west = _ocHas1 && _ocHas0 ? Flatten(_ocD0 - _ocD1) : Vector3.zero;
            if (west.sqrMagnitude < 0.01f)
            {
                IReadOnlyList<Vector3> f = SwingDam.CorrPostsFile;
                // Needs at least two posts; it runs from the first to the last.
                if (f != null && f.Count > 1) west = Flatten(f[f.Count - 1] - f[0]);
            }
            _ocWest = west.sqrMagnitude > 0.01f ? west.normalized : Vector3.left;
        }

        /// <summary>
        /// Clears first, so a restage replaces the posts instead of appending; a null source leaves
        /// the list empty.
        /// </summary>
        private static void CorrCopy(IReadOnlyList<Vector3> from, List<Vector3> to)
        {
            to.Clear();
            if (from == null) return;
            for (int i = 0; i < from.Count; i++) to.Add(from[i]);
        }

        /// <summary>
        /// Returns the id of the unit's first slot in SwingArmy.Slots order, or -1 for an empty or
        /// unknown unit.
        /// </summary>
        private static int CorrFirst(int unit)
        {
            if (unit < 0) return -1;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++) if (slots[i].unit == unit) return slots[i].id;
            return -1;
        }

        private static bool CorrUp(SwingOpponent o)
        {
            // A man counts as up only if he is present, not dead, not disabled by population and
            // his corpse not removed.
            return o != null && !o.Dead && !o.populationDisabled && !o.corpseRemoved;
        }

        private static Vector3 CorrChest(SwingOpponent o)
        {
            // Positions are divided by U. Without a node array the anchor is used, lifted by
            // PlankW; with nodes, node 1 is the chest. Callers multiply by U again when asking
            // HiddenFromView.
            return o.N == null ? o.anchor / U + Vector3.up * PlankW : o.N[1].pos / U;
        }

        private static Vector3 CorrPelvis(SwingOpponent o)
        {
            return o.N == null ? o.anchor / U : o.N[0].pos / U;
        }

        private bool CorrIs(int unit)
        {
            // A negative unit never matches, even when an empty unit's own field is also -1.
            return unit >= 0 && (unit == _ocB || unit == _ocFile || unit == _ocKnot);
        }

        // living men of all three units
        private int CorrLiving()
        {
            // Counts only slots in the Real state whose man is up; waiting slots of all three
            // units are left out.
            int n = 0;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                if (CorrIs(s.unit) && s.state == SwingArmy.State.Real && CorrUp(s.man)) n++;
            }
            return n;
        }

        // the post of this unit's next waiting man, or none
        private static bool CorrWaiting(int unit, out Vector3 post)
        {
            // Returns the first waiting slot of the unit in Slots order, which is the post ManNext
            // is then asked to fill.
            post = default;
            if (unit < 0) return false;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                if (s.unit == unit && s.state == SwingArmy.State.Waiting)
                {
                    post = s.at;
                    return true;
                }
            }
            return false;
        }

        // one pass over the living men: counts per unit, the nearest
        // man of B and of the file, the knot's centre, and whether
        // anyone of B is burning
        private void CorrScan(Vector3 me)
        {
            // Every per-frame result is reset first, so a unit with no living men leaves counts at
            // zero and its nearest man null.
            _ocUpB = 0;
            _ocUpFile = 0;
            _ocUpKnot = 0;
            _ocNearB = null;
            _ocNearBolt = null;
            _ocKnotHas = false;
            // bB holds the knot's nearest man; bF holds the file's.
            SwingOpponent bB = null;
            SwingOpponent bF = null;
            float dB = float.MaxValue;
            float dF = float.MaxValue;
            float dK = float.MaxValue;
            Vector3 kSum = Vector3.zero;
            bool live = false;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                if (!CorrIs(s.unit) || s.state != SwingArmy.State.Real || !CorrUp(s.man)) continue;
                Vector3 p = CorrChest(s.man);
                // Squared distances are compared, so no square root is needed to pick the nearest.
                float d = (p - me).sqrMagnitude;
                if (s.unit == _ocB)
                {
                    _ocUpB++;
                    if (d < dB) { dB = d; _ocNearB = s.man; }
                    // Only B is checked for burning, and only until one burning man is found.
                    if (!live && SwingFire.IsBurning(s.man)) live = true;
                }
                else if (s.unit == _ocFile)
                {
                    _ocUpFile++;
                    if (d < dF) { dF = d; bF = s.man; }
                }
                else
                {
                    _ocUpKnot++;
                    kSum += p;
                    if (d < dK) { dK = d; bB = s.man; }
                }
            }
            // The knot's centre is the mean of its living men's chests; with none, _ocKnotHas
            // stays false and the old centre is ignored.
            if (_ocUpKnot > 0) { _ocKnotMid = kSum / _ocUpKnot; _ocKnotHas = true; }
            // The bolt target is the file's nearest man, or, once door 0 has opened, the knot's
            // nearest man when the file has none.
            _ocNearBolt = bF != null ? bF : (_ocDoor0 ? bB : null);
            // _ocAlight latches: nothing here clears it, so the burn step stays done after the
            // fire goes out.
            if (live) _ocAlight = true;
            if (_ocAlight && !_ocAlightSaid)
            {
                _ocAlightSaid = true;
                OutLog("the corridors · a man is alight");
            }
        }

        // brings on the next waiting man, one at a time, up to the cap;
        // behind an open door only where his post is out of view
        private void CorrTrickle()
        {
            // Throttled on unscaled time; at most one man comes on per call.
            float now = Time.unscaledTime;
            if (now < _ocManAt || _oyCorrDone) return;
            // The default wait of 0.25 s applies when no unit brings anyone on.
            _ocManAt = now + 0.25f;
            int living = -1;
            // Passes run B, the file, then the knot, and the first pass that brings a man on
            // returns.
            for (int pass = 0; pass < 3; pass++)
            {
                int u = pass == 0 ? _ocB : pass == 1 ? _ocFile : _ocKnot;
                // The knot is tried only after corridor A sets _ocKnotOn, and the file only after
                // the checkpoint begins.
                if (pass == 2 && !_ocKnotOn) break;
                if (pass == 1 && !_ocBegun) continue;
                Vector3 post;
                if (!CorrWaiting(u, out post)) continue;
                bool door = pass == 0 ? _ocDoor2 : pass == 1 ? _ocDoor1 : _ocDoor0;
                // The cap applies once a unit's door is open, and to the knot always. Living is
                // counted lazily, at most once per call.
                if (door || pass == 2)
                {
                    if (living < 0) living = CorrLiving();
                    if (living >= CorrCap) return;
                }
                // Behind a shut door a man may appear anywhere; behind an open one only where a
                // point 1.2 m above his post is hidden from view.
                if (!door || SwingBystanders.HiddenFromView((post + Vector3.up * 1.2f) * U))
                {
                    // B holds fire until _ocFireOn; the file and the knot are pinned and hold fire
                    // until freed.
                    bool free = pass == 1 ? _ocFileFree : (pass == 2 && _ocKnotFree);
                    bool hold = pass == 0 ? !_ocFireOn : !free;
                    SwingOpponent m = SwingArmy.ManNext(u, !free, hold);
                    // The next try waits 0.5 s when ManNext gave no one, 0.15 s after a knot man,
                    // and 0.1 s otherwise.
                    _ocManAt = now + (m == null ? 0.5f : pass == 2 ? 0.15f : 0.1f);
                    return;
                }
            }
        }

        private void OnCorrFell(SwingArmy.Slot s, string cause)
        {
            try
            {
                if (s == null || !CorrIs(s.unit)) return;
                // Men are numbered from their unit's first slot id. Example: first id 40 and slot
                // id 43 log as man 3; without a first id the raw id is shown.
                int first = s.unit == _ocB ? _ocFirstB : s.unit == _ocFile ? _ocFirstFile : _ocFirstKnot;
                OutLog(string.Format("the corridors · {0} man {1} down ({2}) · {3} left",
                    SwingArmy.UnitName(s.unit), first >= 0 ? s.id - first : s.id, cause, SwingArmy.LeftIn(s.unit)));
                // "fire" counts for the fire step and marks a man alight. A "blast" counts for
                // fire when FIRE is enabled on the wheel, otherwise for the bolt when ELECTRIC is.
                // "bolt" counts for the bolt.
                if (cause == "fire") { _ocFireKill = true; _ocAlight = true; }
                else if (cause == "blast" && SwingAbilityWheel.FireEnabled) _ocFireKill = true;
                else if (cause == "bolt" ||
                         (cause == "blast" && SwingAbilityWheel.ElectricEnabled)) _ocBoltKill = true;
                // A bolt kill of the file or the knot completes the bolt prompt only after that
                // prompt was shown.
                if (cause == "bolt" && _ocBoltAsked && (s.unit == _ocFile || s.unit == _ocKnot))
                {
                    _ocBoltDid = true;
                }
            }
            catch (Exception e) { Oops("the corridors' man down", e); }
        }

        // checkpoint B: corridor B's upper flat, inside door 8
        private void EnterCorridors()
        {
            try
            {
                // Staging is retried here, with the hall's staged state as fromHall.
                if (!_ocStaged) StageCorridors(_otStaged);
                // _ocBegun latches, so the checkpoint runs once.
                if (!_ocStaged || _ocBegun || !FindHim()) return;
                _ocBegun = true;
                _ocT0 = Time.unscaledTime;
                Vector3 me = _motor.transform.position;
                OutLog("the corridors · checkpoint (32, 0): corridor B's upper flat, 2 m inside door 8, facing down the ramp");
                // Coming from the hall, door 8 starts closing now and _otGone is set, so CorrSeal
                // skips its first phase and waits for the door to shut.
                if (_ocFromHall && !_ocSealed)
                {
                    _otGone = true;
                    SwingDam.CloseBlastDoor(8, OgSurgeLen); // the walk seals it
                }
                SwingArmy.EnterRoom("corridorB");
                SwingDam.ZoneLights("corridorB", 0f, 0.25f, 0);
                SwingSfx.PowerDown(me + Vector3.up * 1.4f);
                Music("dam_escape", 0.125f, 0.6f);
                HandOver("FIRE", CorrDna);
                OutLog("the corridors · FIRE handed over: given, saved, in his hand" +
                    (SwingAbilityWheel.Open ? " (the wheel was open: offered, lit)" : ""));
            }
            catch (Exception e) { Oops("the corridors' start", e); }
        }

        // one frame of the corridors
        private int TickCorridors(Vector3 me)
        {
            try
            {
                // StepGive runs every frame, even before the checkpoint. The method returns Yard
                // on every path, including after an exception.
                StepGive();
                if (!_ocBegun)
                {
                    if (!SwingDam.Built || !FindHim()) return Yard;
                    EnterCorridors();
                    if (!_ocBegun) return Yard;
                }
                if (_motor == null) return Yard;
                HoldRival();
                string zone = SwingDam.ZoneOf(me);
                // The scan comes before the trickle and the prompts because they read its counts,
                // its nearest men and the alight flag.
                CorrScan(me);
                CorrTrickle();
                CorrSeal(me, zone);
                // Once sealed, or inside the corridors outside the hall, the hall's four prompts
                // are taken down each frame they are up.
                if (_ocSealed || (zone != "hall" && SwingDam.InCorridors(me)))
                {
                    // the hall's prompts leave once he's in the corridors
                    if (OgUp("target")) Undo("target");
                    if (OgUp("swing")) Undo("swing");
                    if (OgUp("grab")) Undo("grab");
                    if (OgUp("throw")) Undo("throw");
                }
                // The later steps set _ocA and _ocRoom, which the earlier steps test to stop their
                // own prompts.
                CorrFire(me, zone);
                CorrElectric(me, zone);
                CorrKnot(me, zone);
                CorrRoom(me, zone);
            }
            catch (Exception e) { Oops("the corridors' tick", e); }
            return Yard;
        }

        // how far past door 8's plane he is; at8 when he stands in its
        // doorway; 0 with no door
        private float CorrPast8(Vector3 me, out bool at8)
        {
            // Example: door 8 at the origin with _ocN8 (0,0,1) and him at (1,0,2) gives along 2
            // and a sideways offset of 1. at8 is true if 1 is under OgNameLen and he is within 3
            // in height.
            at8 = false;
            if (!_ocHas8) return 0f;
            Vector3 w = Flatten(me - _ocD8);
            float along = Vector3.Dot(w, _ocN8);
            at8 = Mathf.Abs(me.y - _ocD8.y) < 3f && (w - _ocN8 * along).magnitude < OgNameLen;
            return along;
        }

        // through door 8 it closes behind him and the hall is put away
        // once it is shut; stepping back under it opens it again
        private void CorrSeal(Vector3 me, string zone)
        {
            // Runs only on the hall path, until sealed. The hall keeps ticking meanwhile, and its
            // errors are caught separately so the seal logic still runs.
            if (!_ocFromHall || _ocSealed) return;
            try { TickHall(me); } catch (Exception e) { Oops("the hall's tick", e); }
            float along = CorrPast8(me, out bool at8);
            bool beyond = (zone == "corridorB" || zone == "corridorA" || zone == "checkpoint" ||
                           (zone != null && zone != "hall" && SwingDam.InCorridors(me)));
            // Past means in a corridor zone, or in door 8's doorway more than DuckBark beyond its
            // plane.
            bool pastPark = beyond || (at8 && along > DuckBark);
            // Back inside means in the hall and not in the doorway or not past the plane, or in
            // the doorway more than 0.3 behind it.
            bool backInside = !beyond && ((zone == "hall" && (!at8 || along <= 0f)) ||
                                          (at8 && along < -0.3f));
            // First phase, with the door still open: it closes once he is past.
            if (!_otGone)
            {
                if (pastPark)
                {
                    _otGone = true;
                    SwingDam.CloseBlastDoor(8, OgSurgeLen);
                }
                return;
            }
            bool shut = !_ocHas8 || SwingDam.BlastDoorShut(8);
            // A shut door with him neither past nor in the doorway beyond the plane also counts as
            // back inside.
            if (!backInside && shut && !pastPark) { if (!at8 || along <= 0f) backInside = true; }
            // Clearing _otGone returns to the first phase, which closes the door again once he is
            // past.
            if (backInside)
            {
                _otGone = false;
                if (!_ocBackSaid)
                {
                    _ocBackSaid = true;
                    OutLog("the corridors · he went back under door 8: it opens again, the hall still runs");
                }
                return;
            }
            // Waits while the door is still closing; a missing door counts as shut.
            if (!shut) return;
            if (_otUnit >= 0) SwingArmy.Dismiss(_otUnit);
            StrikeHall();
            _ocSealed = true;
            OutLog("the corridors · sealed: door 8 shut and locked behind him, the hall put away");
        }

        // door 2 opens on B, B opens fire, and the FIRE prompts run
        // until he is in corridor A
        private void CorrFire(Vector3 me, string zone)
        {
            // Door 2 opens once the FIRE hand-over is done or 2 s after the checkpoint began, but
            // never while OgSurging.
            if (!_ocDoor2 && !OgSurging &&
                (HandOverDone("FIRE") || Time.unscaledTime > _ocT0 + 2f))
            {
                _ocDoor2 = true;
                OutLog("the corridors · blast door 2 opens on six men");
            }
            // Asked to open every frame until CorrElectric starts shutting it or it is done.
            if (_ocDoor2 && !_ocDoor2Shutting && !_ocDoor2Done) SwingDam.OpenBlastDoor(2, 1.2f);
            float open = _ocDoor2 ? SwingDam.BlastDoorOpenness(2) : 0f;
            // B opens fire once door 2 is more than 35% open, or at once if there is no door 2.
            if (_ocDoor2 && !_ocFireOn && (open > 0.35f || !_ocHas2))
            {
                _ocFireOn = true;
                SwingArmy.Hold(_ocB, false);
                OutLog("the corridors · they open fire up the ramp");
            }
            if (_ocFireKill && !_ocFireLine)
            {
                _ocFireLine = true;
                WheelLine("FIRE");
            }
            // Corridor A and the room end the FIRE prompts; CorrElectric and CorrRoom take them
            // down.
            if (_ocA || _ocRoom) return;
            if (!_ocSealed && !SwingDam.InCorridors(me))
            {
                if (OgUp("burn")) Undo("burn");
                return;
            }
            // Once anyone is alight the burn step is done: _ocBurnt reads the same flag.
            if (_ocAlight)
            {
                if (OgUp("pick")) Undo("pick");
            }
            else if (_ocDoor2 && (open > 0.2f || !_ocHas2))
            {
                if (!SwingAbilityWheel.FireEnabled)
                {
                    if (OgUp("burn")) Undo("burn");
                    Do("pick", WheelKey, "HOLD  ·  PICK FIRE");
                }
                else
                {
                    if (OgUp("pick")) Undo("pick");
                    if (_ocNearB != null) Do("burn", SwingPrompt.RT, "HOLD  ·  BURN THEM", _ocMarkB, _ocBurnt);
                    else if (OgUp("burn")) Undo("burn");
                }
            }
        }

        // corridor A: the lamps brown out, ELECTRIC is handed over,
        // door 1 opens on the file, door 2 shuts behind him, and the
        // ELECTRIC prompts run
        private void CorrElectric(Vector3 me, string zone)
        {
            // The first frame in corridor A dims its lamps, hands over ELECTRIC and lets the knot
            // trickle in.
            if (!_ocA)
            {
                if (zone != "corridorA") return;
                _ocA = true;
                _ocAAt = Time.unscaledTime;
                Undo("burn");
                Undo("pick");
                SwingArmy.EnterRoom("corridorA");
                SwingDam.ZoneLights("corridorA", 0.35f, DuckBark, 0);
                Music("dam_escape", 0.6f, 1f);
                OutLog("the corridors · beat 10 · the corner: the tube's lamps brown out");
                HandOver("ELECTRIC", CorrDna);
                OutLog("the corridors · ELECTRIC handed over: given, saved, in his hand" +
                    (SwingAbilityWheel.Open ? " (the wheel was open: offered, lit)" : ""));
                _ocKnotOn = true;
                // Rebased so that arcs used before corridor A cause no bursts.
                _ocHoldSeen = SwingElectricArc.HoldCount;
                _ocBlastSeen = SwingElectricArc.BlastCount;
            }
            // Door 1 follows door 2's rule: hand-over done or 2 s, and never while OgSurging.
            if (!_ocDoor1 && !OgSurging &&
                (HandOverDone("ELECTRIC") || Time.unscaledTime > _ocAAt + 2f))
            {
                _ocDoor1 = true;
            }
            if (_ocDoor1) SwingDam.OpenBlastDoor(1, 1.2f);
            float open = _ocDoor1 ? SwingDam.BlastDoorOpenness(1) : 0f;
            if (_ocDoor1 && !_ocFileFree)
            {
                // The file is freed at 35% open, or at once with no door 1.
                if (open > 0.35f || !_ocHas1)
                {
                    _ocFileFree = true;
                    SwingArmy.Free(_ocFile);
                    OutLog("the corridors · blast door 1 opens: the file walks at him");
                }
            }
            if (!_ocDoor2Done && _ocDoor2)
            {
                // along measures how far west of door 2 he is; frontOf2 measures how far north of
                // it.
                float along = Vector3.Dot(Flatten(me - _ocD2), _ocWest);
                float frontOf2 = Vector3.Dot(Flatten(me - _ocD2), _ocNorth);
                if (!_ocDoor2Shutting)
                {
                    // Door 2 starts shutting once he is more than 5 m west of it in corridor A.
                    if (zone == "corridorA" && (along > 5f || !_ocHas2))
                    {
                        _ocDoor2Shutting = true;
                        SwingDam.CloseBlastDoor(2);
                    }
                }
                else if (_ocHas2 && zone == "corridorB" && frontOf2 < -0.3f)
                {
                    _ocDoor2Shutting = false;
                    if (!_ocDoor2BackSaid)
                    {
                        _ocDoor2BackSaid = true;
                        OutLog("the corridors · he went back under door 2: it opens again");
                    }
                }
                else if (!_ocHas2 || SwingDam.BlastDoorShut(2))
                {
                    // When shut, B's hidden living men are put away and their number logged.
                    _ocDoor2Done = true;
                    OutLog(string.Format("the corridors · door 2 shut behind him: {0} living men of B put away", CorrPutAwayB()));
                }
            }
            else if (_ocDoor2Done && _ocUpB > 0)
            {
                CorrPutAwayB();
            }
            if (_ocBoltKill && !_ocBoltLine)
            {
                _ocBoltLine = true;
                WheelLine("ELECTRIC");
            }
            int holds = SwingElectricArc.HoldCount;
            int blasts = SwingElectricArc.BlastCount;
            // held arcs and blasts in corridor A burst its lamps
            if (zone == "corridorA" && SwingAbilityWheel.ElectricEnabled && !_ocRoom)
            {
                if (_ocArc == null) _ocArc = _motor.GetComponent<SwingElectricArc>();
                // A new hold resets the timer and bursts one lamp; a held arc bursts another every
                // 0.8 s. Example: a 2 s hold gives bursts at 0, 0.8 and 1.6 s.
                if (holds != _ocHoldSeen)
                {
                    _ocHeld = 0f; // a fresh hold restarts the tick count
                    CorrBurst(me, 1);
                }
                else if (_ocArc != null && _ocArc.Holding)
                {
                    _ocHeld += Time.deltaTime;
                    if (_ocHeld >= 0.8f)
                    {
                        _ocHeld -= 0.8f;
                        CorrBurst(me, 1);
                    }
                }
                else _ocHeld = 0f;
                // Each new blast bursts two lamps.
                if (blasts != _ocBlastSeen) CorrBurst(me, 2);
            }
            else _ocHeld = 0f;
            // The hold baseline is refreshed every frame, in any zone, so holds made elsewhere
            // never burst lamps later.
            _ocHoldSeen = holds;
            // a blast near the knot's centre counts as done
            if (blasts != _ocBlastSeen && _ocBlastAsked && !_ocBlastDid &&
                _ocKnotHas && Flat(SwingElectricArc.BlastAt - _ocKnotMid) < 5f) _ocBlastDid = true;
            _ocBlastSeen = blasts;
            if (!_ocRoom && _ocDoor1 && (open > 0.2f || !_ocHas1))
            {
                // a zap that lowers the health of the file and the knot
                // without a man falling also counts as a bolt
                int mid = 0;
                float midHp = 0f;
                IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
                for (int i = 0; i < slots.Count; i++)
                {
                    SwingArmy.Slot s = slots[i];
                    if (s.unit != _ocFile && s.unit != _ocKnot) continue;
                    if (s.unit < 0 || s.state != SwingArmy.State.Real || !CorrUp(s.man)) continue;
                    mid++;
                    midHp += s.man.health;
                }
                int zaps = SwingElectricArc.ZapCount;
                // A zap counts as a bolt only across consecutive frames: a new zap since last
                // frame and since the prompt, the same number of men, and their summed health down
                // by more than 0.01. A fall changes the count and is left to OnCorrFell.
                if (_ocBoltAsked && !_ocBoltDid && _ocBoltFrame == Time.frameCount - 1 && zaps > _ocZapSeen
                    && zaps > _ocZapAsk && mid == _ocBoltMen && midHp < _ocBoltHp - 0.01f) _ocBoltDid = true;
                _ocZapSeen = zaps;
                _ocBoltMen = mid;
                _ocBoltHp = midHp;
                _ocBoltFrame = Time.frameCount;
                if (_ocBoltDid)
                {
                    if (OgUp("pick")) Undo("pick");
                }
                else if (!SwingAbilityWheel.ElectricEnabled)
                {
                    if (OgUp("bolt")) Undo("bolt");
                    Do("pick", WheelKey, "HOLD  ·  PICK ELECTRIC");
                }
                else
                {
                    if (OgUp("pick")) Undo("pick");
                    if (_ocNearBolt != null)
                    {
                        if (!_ocBoltAsked)
                        {
                            // The zap count at first showing is kept, so earlier zaps never
                            // complete the prompt.
                            _ocBoltAsked = true;
                            _ocZapAsk = SwingElectricArc.ZapCount;
                        }
                        Do("bolt", SwingPrompt.RT, "HOLD  ·  BOLT THEM", _ocMarkFile, _ocZapped);
                    }
                    else if (OgUp("bolt")) Undo("bolt");
                }
            }
        }

        // n lamp bursts in corridor A, ahead of him
        private void CorrBurst(Vector3 me, int n)
        {
            // Bursts are sought 5 m west of him; BurstFitting finding none ends the loop early.
            for (int i = 0; i < n; i++)
            {
                Vector3 at;
                if (!SwingDam.BurstFitting("corridorA", me + _ocWest * 5f, out at)) return;
                _ocBursts++;
                OutLog(string.Format("the corridors · lamp burst {0} of 6 at {1:0.0}", _ocBursts, at));
            }
        }

        // B's living men out of view are removed from the world
        private int CorrPutAwayB()
        {
            // Only B's living men in the Real state whose chest is hidden from view are vanished
            // and forgotten; it returns how many.
            if (_ocB < 0) return 0;
            int n = 0;
            IReadOnlyList<SwingArmy.Slot> slots = SwingArmy.Slots;
            for (int i = 0; i < slots.Count; i++)
            {
                SwingArmy.Slot s = slots[i];
                if (s.unit != _ocB || s.state != SwingArmy.State.Real || !CorrUp(s.man)) continue;
                if (SwingBystanders.HiddenFromView(CorrChest(s.man) * U))
                {
                    SwingOpponent x = s.man;
                    SwingArmyBodies.Vanish(x);
                    SwingArmy.Forget(x);
                    n++;
                }
            }
            return n;
        }

        // door 0 opens on the knot once the file is thinned, he is
        // around the corner or in the checkpoint room; then the BLAST
        // prompt runs
        private void CorrKnot(Vector3 me, string zone)
        {
            if (!_ocA) return;
            // Nothing runs before corridor A or after door 0 is shut.
            if (_oyDoor0Shut) return;
            if (!_ocDoor0)
            {
                // Around means more than DuckBark west of door 1 in corridor A.
                bool around = _ocHas1 && zone == "corridorA" && Vector3.Dot(Flatten(me - _ocD1), _ocWest) > DuckBark;
                // Door 0 waits until the file is freed and down to two or fewer, or he is around
                // the corner, or in the checkpoint.
                if (!(_ocFileFree && _ocUpFile <= 2) && !around && zone != "checkpoint") return;
                // B is put away first so the knot can fill the free places under CorrCap, pinned
                // and holding fire. Filling stops when ManNext gives no one; negative need tries
                // none.
                CorrPutAwayB();
                int need = CorrCap - CorrLiving();
                for (int i = 0; i < need; i++) if (SwingArmy.ManNext(_ocKnot, true, true) == null) break;
                // A rescan makes the knot's count and centre include the new men before door 0's
                // log.
                CorrScan(me);
                _ocDoor0 = true;
            }
            SwingDam.OpenBlastDoor(0);
            float open = SwingDam.BlastDoorOpenness(0);
            if (!_ocKnotFree && (open > 0.35f || !_ocHas0))
            {
                _ocKnotFree = true;
                SwingArmy.Free(_ocKnot);
                OutLog(string.Format("the corridors · door 0 opens on a knot of {0}", _ocUpKnot));
            }
            // The blast prompt shows only while door 0 is at least 20% open (or missing), before
            // the room and until a blast counts.
            if (_ocRoom || _ocBlastDid || (open <= 0.2f && _ocHas0)) return;
            if (!_ocKnotHas || !SwingAbilityWheel.ElectricEnabled)
            {
                if (OgUp("blast")) Undo("blast");
            }
            else
            {
                // Set on showing, so only blasts after it can count near the knot.
                _ocBlastAsked = true;
                Do("blast", CorrBlastKey, "TOGETHER  ·  BLAST THEM", _ocMarkKnot, _ocBlasted);
            }
        }

        // the checkpoint room: the corridor prompts go, the room is
        // dressed, and the wheel prompt goes if the wheel was not
        // opened within 8 s
        private void CorrRoom(Vector3 me, string zone)
        {
            bool room = zone == "checkpoint";
            if (!_ocRoom)
            {
                if (!room) return;
                // The first frame in the room takes down all four corridor prompts and dresses it.
                _ocRoom = true;
                _ocWheelAt = Time.unscaledTime;
                Undo("burn");
                Undo("bolt");
                Undo("blast");
                Undo("pick");
                CorrRoomDress(me, true);
                OutLog("the corridors · beat 12 · the room before: nobody, two lamps, engines outside");
            }
            if (SwingAbilityWheel.Open) _ocWheelSeen = true;
            // If the wheel was not opened within 8 s of entering, the wheel prompt is taken down
            // once.
            if (!_ocWheelDown && !_ocWheelSeen && Time.unscaledTime > _ocWheelAt + 8f)
            {
                _ocWheelDown = true;
                Undo("wheel");
            }
            // The room's loop runs only while he is in the room and _oyParted is false.
            CorrRoomLoop(room && !_oyParted);
        }
    }
}
