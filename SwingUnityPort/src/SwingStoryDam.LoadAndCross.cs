/*
 * Runs two steps of the dam mission: loading the case onto MAKO, then crossing to the island.
 * During loading, a hotspot at his truck's back and the LineLoad/WhereLoad prompts lead him from
 * truck to case to ramp to yacht, while StepShy moves bystanders aside. Board then stows the case
 * and puts him on deck behind a fade. EnterCross resets the crossing state, and TickCross returns
 * the next step (Cross or In) while watching the helm, the docking zone and failure. FixedCrossing
 * eases her in during the physics step and sets _dockThere, which TickCross reads. Zone/StepZone
 * build and animate the buoy ring, and Lightning/Bolt/StepBolt drive the storm.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort {
    // The dam crossing: the case goes from his truck onto MAKO's aft deck, he takes her helm and
    // crosses the reservoir through the storm to a lit buoy docking zone off the island's pier.
    public sealed partial class SwingStoryDam {

        // ---- the truck at the dam ----

        // The hotspot behind his truck: "TAKE OUT THE CASE", kept at the truck's back every frame.
        private void KeepTruckBack() {
            // Once the case is out or aboard, or _rollAt is non-negative, the hotspot is no longer
            // moved.
            if (_caseOut || _caseAboard || _rollAt >= 0f) { return; }
            SwingVan v = SwingDepot.HisTruck;
            if (v == null || v.root == null) { return; }
            // The hotspot is made once. Its label, condition and action are lambdas read later, so
            // the condition follows live state: he must be on foot, in the Dock or Load step, with
            // no fade pending (_fadeAt negative).
            if (_truckBack == null) {
                _truckBack = SwingStoryDamHotspot.Make(Set, "Truck back (dam)",
                    () => "TAKE OUT THE CASE",
                    () => !_caseOut && !_caseAboard && !SwingDriver.Active
                          && (_step == Dock || _step == Load) && _fadeAt < 0f, TakeOutTheCase, 2.1f);
            }
            // Root and outline are re-pointed on each call, so the hotspot keeps following his
            // truck's current root.
            _truckBack.Root = v.root;
            _truckBack.Outline = v.root;
            // The point is in the truck's own frame: 1.2 m up and about 4.1 m along its negative
            // z. It therefore turns and moves with the truck.
            Vector3 place = v.root.TransformPoint(new Vector3(0f, 1.2f, -4.1023664f));
            _truckBack.Place(place, new Vector3(OgNameLen, YardShutAbort, OgNameLen));
        }

        // The case is pushed aboard: behind a fade it is stowed on MAKO and he is put on her deck.
        private void Board(SwingCase c) {
            // _boarding is set before the 0.5 s fade and cleared in its callback, so pushes during
            // the fade are ignored.
            if (_boarding || _caseAboard) { return; }
            _boarding = true;
            c.Let(false);
            SwingSfx.Scene("case_load", c.Feet, 1f, 8f, 22000f);
            Fade(0.5f, () => {
                // Runs after the fade. If MAKO is missing, StowCaseOnMako returns false and
                // _caseAboard stays false, so LineLoad and WhereLoad go back to leading him to the
                // yacht; PutHimAboard then returns early as well.
                _caseAboard = StowCaseOnMako();
                PutHimAboard();
                _boarding = false;
                Log(_caseAboard ? "the case is aboard MAKO, strapped to her aft deck; him aboard beside it"
                                : "MAKO isn't there to take the case");
            });
        }

        // The side MAKO is alongside on: the dam's berth when she is nearer to it (or there is no
        // dock), else the dock; defaults to 1 when neither can be read.
        private float DockSide(Transform mako) {
            // FindDock is called first and its result is reused. The berth wins when the dam is
            // built and there is no dock or she is nearer the berth; for example, 10 m from the
            // berth and 30 m from _dkBoard picks the berth.
            bool atDock = FindDock();
            if (SwingDam.Built && (!atDock || Flat(mako.position - SwingDam.BoatBerth.position) < Flat(mako.position - _dkBoard))) {
                // The sign of the gangway's x in her own frame gives the side. Negative gives -1,
                // and anything else, including exactly 0, gives 1.
                return mako.InverseTransformPoint(SwingDam.BerthGangway).x < 0f ? -1f : 1f;
            }
            if (!atDock) {
                return 1f;
            }
            return mako.InverseTransformPoint(_dkBoard).x < 0f ? -1f : 1f;
        }

        // The deck's top at (x, z) in MAKO's frame: the nearest surface of her own below a ray from
        // above, ignoring the case; solid tells whether anything was hit.
        private static Vector3 DeckAt(Transform mako, float x, float z, out bool solid) {
            // Only the deck height is used. A non-positive value falls back to YardShutAbort.
            SwingBoats.StoryMakoSize(out float deckHeight, out _, out _);
            if (deckHeight <= 0f) {
                deckHeight = YardShutAbort;
            }
            // The ray starts deckHeight + 2.2 m above her origin and runs 3.6 m down her own up axis,
            // so it ends 1.4 m below deckHeight; a surface lower than that is not found.
            Vector3 from = mako.TransformPoint(new Vector3(x, deckHeight + 2.2f, z));
            solid = false;
            float bestD = float.MaxValue;
            // Fallback result when nothing is hit: just under deckHeight, with solid left false.
            Vector3 best = mako.TransformPoint(new Vector3(x, deckHeight - 0.08f, z));
            // RaycastAll returns hits in no set order, so the loop below keeps the nearest one
            // itself.
            RaycastHit[] hits = Physics.RaycastAll(from, -mako.up, 3.6f, -5,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) {
                // Only colliders inside MAKO's own hierarchy count, and any collider belonging to
                // a SwingCase is skipped, so the case never seats on itself.
                if (!hits[i].collider.transform.IsChildOf(mako)
                    || hits[i].collider.GetComponentInParent<SwingCase>() != null) {
                    continue;
                }
                if (hits[i].distance < bestD) {
                    bestD = hits[i].distance;
                    best = hits[i].point;
                    solid = true;
                }
            }
            return best;
        }

        // Makes the case on MAKO's stow spot and straps it to her.
        private bool StowCaseOnMako() {
            // Without MAKO nothing is made and false is returned. Every caller stores the result
            // in _caseAboard.
            Transform mako = SwingDam.Mako;
            if (mako == null) {
                return false;
            }
            SwingBoats.StoryMakoSolid();
            // StowSpot also sets _caseSeated. When it comes back false, SeatCase finishes the
            // seating later against the deck.
            Vector3 spot = StowSpot(mako, out float sideLocal, out _caseSeated);
            // A case is made at the chosen spot and side, opened with 0, then stowed on MAKO with
            // the same spot and side.
            SwingCase made = SwingCase.Make(spot, sideLocal);
            made.Open(0f);
            made.Stow(mako, spot, sideLocal, true);
            return true;
        }

        // Seats the stowed case on the deck under it, once.
        private void SeatCase() {
            // A one-shot guard: TickCross calls SeatCase on every tick, but seating happens only
            // once.
            if (_caseSeated) {
                return;
            }
            SwingCase c = SwingCase.It;
            Transform mako = SwingDam.Mako;
            // Only a stowed case whose direct parent is MAKO is seated.
            if (c == null || mako == null || !c.Stowed || c.transform.parent != mako) {
                return;
            }
            // The case's position in her frame supplies x and z for DeckAt, which returns a world
            // point, and that point is passed to Reseat.
            Vector3 ml = mako.InverseTransformPoint(c.transform.position);
            Vector3 p = DeckAt(mako, ml.x, ml.z, out bool solid);
            if (!solid) {
                return;   // over open water at this angle: nothing to seat on, try again next tick
            }
            c.Reseat(p);
            _caseSeated = true;
        }

        // Puts him on MAKO's deck, facing along her.
        private void PutHimAboard() {
            Transform mako = SwingDam.Mako;
            // Returns early without MAKO or when FindHim fails; _motor is used below.
            if (mako == null || !FindHim()) {
                return;
            }
            // If he is driving, he is taken out of the vehicle before being moved.
            if (SwingDriver.Active && SwingDriver.Instance != null) {
                SwingDriver.Instance.Exit();
            }
            SwingBoats.StoryMakoSolid();
            SwingBoats.StoryMakoSize(out _, out _, out _);
            // He stands opposite the dock side. For example, a dock on her +x side gives DockSide
            // 1, so reach is -2.3 m, at PlankZ along her length.
            float reach = -DockSide(mako) * 2.3f;
            Vector3 deckPt = DeckAt(mako, reach, PlankZ, out _);
            // DeckAt's solid flag is ignored here. With no hit, the fallback point just under deck
            // height is used.
            SwingFastTravel.ToSpot(_motor, deckPt, out _);
            // He and the camera both take her heading, and the camera's pitch is levelled to 0.
            float yaw = mako.eulerAngles.y;
            _motor.FaceYaw(yaw);
            SwingCameraRig cam = FindFirstObjectByType<SwingCameraRig>();
            if (cam != null) {
                cam.SnapLook(yaw, 0f);
            }
        }

        // ---- the loading step ----

        private string LineLoad(Vector3 me) {
            // No prompt while boarding or once the case is aboard.
            if (_caseAboard || _boarding) {
                return null;
            }
            if (!_caseOut) {
                return SwingDriver.Active ? "PARK AND GET OUT" : "GET THE CASE OUT OF YOUR TRUCK";
            }
            SwingCase c = SwingCase.It;
            // A gliding case gets no prompt, and WhereLoad gives no marker for it either.
            if (c != null && c.Gliding) {
                return null;
            }
            if (!SwingCase.Held) {
                return "GET THE CASE TO THE YACHT";
            }
            return "PUSH IT ABOARD THE YACHT";
        }

        /// <summary>
        /// Checks state in the same order as LineLoad, so the marker matches the prompt. at is the
        /// marker's point, floor the point under it, and a false return means no target.
        /// </summary>
        private bool WhereLoad(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column) {
            at = floor = Vector3.zero;
            label = null;
            column = true;
            if (_caseAboard || _boarding) {
                return false;
            }
            if (!_caseOut) {
                SwingVan truck = SwingDepot.HisTruck;
                if (truck == null || truck.root == null) {
                    return false;
                }
                // The marker's base is in the truck's frame, about 4 m along its negative z at
                // ground level, with the marker 3 m above it.
                Vector3 tb = truck.root.TransformPoint(new Vector3(0f, 0f, -4.0023665f));
                at = tb + Vector3.up * 3f;
                floor = tb;
                label = "YOUR TRUCK";
                return true;
            }
            SwingCase c = SwingCase.It;
            if (c == null || c.Gliding) {
                return false;
            }
            if (!SwingCase.Held) {
                at = c.Feet + Vector3.up * 1.9f;
                floor = c.Feet;
                label = "THE CASE";
                return true;
            }
            // The yacht can be pointed at only once FindDock succeeds.
            if (!FindDock()) {
                return false;
            }
            // Example: with _pierTop at 2.0, a case at y 1.6 is more than 0.3 m below, so he is
            // led to the ramp first.
            if (_ramp != null && c.Feet.y < _pierTop - 0.3f) {
                // the case is still below the pier's top: lead him to the ramp
                at = _rampFoot + Vector3.up * 2.2f;
                floor = _rampFoot;
                label = "THE RAMP";
                return true;
            }
            // Without a ramp but with a pier found, the target is _quay; otherwise it is _dkBoard.
            Vector3 me2 = _ramp == null && _pierFound ? _quay : _dkBoard;
            // Within 3.2 m (flat) of the dock board, the target moves onto MAKO. It sits 0.8 m in
            // from the plank's side, at the plank foot's height and PlankZ; a plank side of 1
            // gives x = -0.8.
            if (_dockPlank != null && SwingDam.Mako != null
                && Flat(c.Feet - _dkBoard) < 3.2f) {
                me2 = SwingDam.Mako.TransformPoint(new Vector3(
                    -_dockPlank.side * 0.8f,
                    _dockPlank.footLocal.y, PlankZ));
            }
            at = me2 + Vector3.up * 2.2f;
            floor = me2;
            label = "THE YACHT";
            return true;
        }

        // The shy ones (and the henchman) step out of the way of the case when it comes near them,
        // and walk back home once it is stowed or far away.
        private void StepShy() {
            SwingCase cs = SwingCase.It;
            // The henchman joins _shy only once, so the same loop moves him.
            if (_henchman != null && !_shy.Contains(_henchman)) {
                _shy.Add(_henchman);
            }
            for (int si = 0; si < _shy.Count; si++) {
                SwingActor a = _shy[si];
                if (a == null || a.Down) {
                    continue;
                }
                // Each actor's home is where they stand when first handled.
                if (!_shyHome.ContainsKey(a)) {
                    _shyHome[a] = a.Feet;
                }
                // Seconds since the actor last moved. An actor that has never moved gets 99, so
                // its first reaction is not delayed.
                float idle = _shyAt.TryGetValue(a, out float t) ? Time.time - t : 99f;
                // An actor steps aside only when an unstowed case is within 3.1 m flat and 2 m in
                // height, and 1.2 s have passed since its last move. With idle at 0.8 s, it waits.
                if (cs != null && !cs.Stowed && Flat(cs.Feet - a.Feet) < 3.1f
                    && Mathf.Abs(cs.Feet.y - a.Feet.y) < 2f && idle > 1.2f) {
                    Vector3 step = Flatten(a.Feet - cs.Feet);
                    // When the case stands right on the actor, the step goes to the case's right
                    // (up crossed with its forward).
                    if (step.sqrMagnitude < 0.01f) {
                        step = Vector3.Cross(Vector3.up, cs.Forward);
                    }
                    step.Normalize();
                    Vector3 goal = a.Feet + step * 2.1f;
                    // The 2.1 m step is taken only if nothing blocks it from the chest within
                    // YardShutAbort, and ground at the goal lies within DuckBark of the actor's
                    // current foot height.
                    bool wall = Physics.Raycast(a.Chest, step, YardShutAbort, -5, QueryTriggerInteraction.Ignore);
                    bool hasGround = GroundAt(goal + Vector3.up * 0.5f, out float y) && Mathf.Abs(y - a.Feet.y) < DuckBark;
                    if (!wall && hasGround) {
                        a.Walk(new Vector3[] { goal }, 1.6f);
                        a.LookAt(cs.transform, 0f, 200f);
                        _shyAt[a] = Time.time;
                    }
                } else if ((cs == null || cs.Stowed || Flat(cs.Feet - _shyHome[a]) > 6f)
                    && idle > 4f && Flat(a.Feet - _shyHome[a]) > 0.5f && a.Arrived) {
                    // Walks home only when the case is gone, stowed or over 6 m from home, after 4
                    // s idle, when more than 0.5 m away and the last walk has arrived.
                    a.Walk(new Vector3[] { _shyHome[a] }, 1.1f);
                    _shyAt[a] = Time.time;
                }
            }
        }

        // ---- the crossing ----

        private void EnterCross() {
            // All crossing flags are reset, so each entry to the step starts fresh.
            _helmTaken = false;
            _madeFast = false;
            _overT = 0f;
            _overboardSeen = false;
            _slowT = 0f;
            _docking = _dockThere = false;
            StartAt = 0;
            // Stows only when nothing is aboard and no stowed case exists yet.
            if (!_caseAboard && (SwingCase.It == null || !SwingCase.It.Stowed)) {
                _caseAboard = StowCaseOnMako();
            }
            if (SwingDam.Built) {
                SwingDam.SetSearchlights(true);
                // The lambda reads _motor on each call and falls back to the berth when he is
                // missing.
                SwingDam.SearchlightTarget = () => _motor != null ? _motor.transform.position : SwingDam.BoatBerth.position;
            }
            // The first bolt comes no sooner than 5 s after entry; Lightning may push it later.
            _boltNext = Time.time + 5f;
            Music("dam_crossing", 0.12f, 2f);
            PostGuards();
        }

        private int TickCross(Vector3 me) {
            // While she exists without the case, stowing is retried at most once a second.
            if (!_caseAboard && SwingDam.Mako != null && Time.time >= _stowNext) {
                _stowNext = Time.time + 1f;
                _caseAboard = StowCaseOnMako();
            }
            SeatCase();
            // _makoLast is frozen once she sinks, so TryAgainCross sees where she went down.
            if (SwingDam.Mako != null && !SwingDam.MakoSinking && !SwingDam.MakoSunk) {
                _makoLast = SwingDam.Mako.position;
            }
            // Likewise, his last place is frozen once going overboard has been seen.
            if (!_overboardSeen) {
                _himLast = me;
            }
            // The first time he takes the helm, the music rises.
            if (!_helmTaken && SwingDam.MakoAtHelm) {
                _helmTaken = true;
                Music("dam_crossing", 0.6f, 4f);
                Log("at MAKO's helm: the crossing");
            }
            Lightning(me);
            StepGuards();
            Transform mako = SwingDam.Mako;
            // Docking is tested only after the helm is taken and until she is made fast.
            if (mako != null && SwingDam.Built && !_madeFast && _helmTaken) {
                Zone();
                if (!_docking) {
                    // A point 15 m ahead along her flat heading also counts. Heading straight in
                    // from 20 m out, that point is 5 m from the centre, within ZoneR if ZoneR
                    // exceeds 5. He must be aboard and below 12 m/s.
                    Vector3 ahead = mako.position + Flatten(mako.forward).normalized * 15f;
                    if ((Flat(mako.position - _zoneAt) < ZoneR || Flat(ahead - _zoneAt) < ZoneR)
                        && SwingDam.MakoAboard && SwingBoats.StoryMakoSpeed < 12f) {
                        if (SwingDam.MakoWhere != 1) {
                            SwingDam.MakoAt(1);
                        }
                        // Docking starts only when BringIn succeeds; otherwise the test repeats
                        // next tick.
                        if (SwingBoats.StoryMakoBringIn()) {
                            _docking = true;
                            _dockThere = false;
                            _dockT = 0f;
                            SwingSfx.Scene("winch", SwingDam.BerthCleatA, 1f, YardOutDeck, 22000f);
                            Music("dam_crossing", 0f, 5f);
                            Log("into the docking zone at " + SwingBoats.StoryMakoSpeed.ToString("0.0") + " m/s, "
                                + Flat(mako.position - SwingDam.BoatBerth.position).ToString("0") + " m off her berth: she's brought in");
                        }
                    }
                } else {
                    // _dockThere is set by FixedCrossing when easing ends. After 7 s she is made
                    // fast anyway, and the step moves on to In.
                    _dockT += Time.deltaTime;
                    if (_dockThere || _dockT > 7f) {
                        SwingBoats.StoryMakoEaseEnd();
                        _madeFast = true;
                        _docking = false;
                        SwingBoats.StoryMakoMakeFast();
                        SwingSfx.Scene("hull_scrape", mako.position, 0.5f, YardBridgeNear, 22000f);
                        StartAt = 0;
                        Log("MAKO made fast at the island's pier (" + _dockT.ToString("0.0") + " s from the zone's edge)");
                        return In;
                    }
                    return Cross;
                }
            }
            // Sinking or sunk fails the mission on each tick that reaches here, and the step stays
            // Cross.
            if (SwingDam.MakoSinking || SwingDam.MakoSunk) {
                SwingStoryGuide.MissionFailed("THE YACHT WENT DOWN");
                return Cross;
            }
            // No overboard or adrift checks before the helm is taken or while docking.
            if (!_helmTaken || _docking) {
                return Cross;
            }
            // Overboard means on neither boat, over neither land nor the bridge (tested at
            // position times U), and below a fixed height.
            bool overboard = !SwingDam.MakoAboard && !SwingBoats.Aboard
                && !SwingOcean.IsLand(me.x * U, me.z * U)
                && !SwingDam.OnBridge(me.x * U, me.z * U)
                && me.y < -0.8710058f;
            // Adrift means off MAKO and more than 45 m (flat) from her.
            bool adrift = !SwingDam.MakoAboard && mako != null && Flat(me - mako.position) > 45f;
            // Left adrift within 160 m of her berth, she is brought in without him instead of
            // failing the mission.
            if (adrift && SwingDam.Built && !_madeFast && Flat(mako.position - SwingDam.BoatBerth.position) < 160f) {
                if (SwingDam.MakoWhere != 1) {
                    SwingDam.MakoAt(1);
                }
                if (SwingBoats.StoryMakoBringIn()) {
                    _docking = true;
                    _dockThere = false;
                    _dockT = 0f;
                    _overT = 0f;
                    Log("he left her by the island, " + Flat(mako.position - SwingDam.BoatBerth.position).ToString("0")
                        + " m off her berth: she's brought in without him");
                    return Cross;
                }
            }
            // _overT counts up while overboard, adrift or held by the shark, and drops to 0
            // otherwise.
            _overT = overboard || adrift || SwingShark.Holding ? _overT + Time.deltaTime : 0f;
            if (!_overboardSeen) {
                // The mission fails after 0.5 s, but while the shark holds only after 9 s.
                // Released at 5 s while still overboard, it fails at once.
                if ((_overT > 0.5f && !SwingShark.Holding) || _overT > 9f) {
                    _overboardSeen = true;
                    SwingStoryGuide.MissionFailed(overboard || SwingShark.Holding ? "YOU WENT OVERBOARD" : "YOU LEFT THE YACHT ADRIFT");
                }
            }
            return Cross;
        }

        private string LineCross(Vector3 me) {
            if (_docking) {
                return null;
            }
            if (!_helmTaken && !SwingDam.MakoAtHelm) {
                return SwingDam.MakoAboard ? "TAKE THE HELM" : "GET ABOARD THE YACHT";
            }
            if (!SwingDam.Built || SwingDam.Mako == null) {
                return null;
            }
            // Only once the zone exists and she is within YardOutUp of its centre. The 12 m/s
            // limit matches the one TickCross docks under.
            if (_zone != null && Flat(SwingDam.Mako.position - _zoneAt) < YardOutUp) {
                return SwingBoats.StoryMakoSpeed < 12f ? "INTO THE DOCKING ZONE" : "EASE OFF";
            }
            return "CROSS TO THE ISLAND";
        }

        private bool WhereCross(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column) {
            at = floor = Vector3.zero;
            label = null;
            column = true;
            if (!_helmTaken && !SwingDam.MakoAtHelm) {
                // No helm position means no marker. The helm marker has no column.
                if (!SwingBoats.StoryMakoHelmAt(out Vector3 helm)) {
                    return false;
                }
                at = helm + Vector3.up * 1.2f;
                floor = helm;
                label = "THE HELM";
                column = false;
                return true;
            }
            if (!SwingDam.Built || SwingDam.Mako == null || _docking) {
                return false;
            }
            // Builds the zone if needed, so the marker works even before TickCross has made it.
            Zone();
            at = _zoneAt + Vector3.up * 7f;
            floor = _zoneAt;
            label = "DOCKING ZONE";
            column = true;
            return true;
        }

        // The docking zone: a ring of lit buoys off the berth, on the open-water side.
        private void Zone() {
            // Built once; later calls return at once.
            if (_zone != null || !SwingDam.Built) {
                return;
            }
            Vector3 berth = SwingDam.BoatBerth.position;
            Vector3 along = Flatten(SwingDam.BoatBerth.rotation * Vector3.forward).normalized;
            // outward runs from the gangway to the berth with its along-berth part removed. For
            // example, along (0,0,1) and (3,0,2) give (1,0,0). Near-zero lengths fall back to up
            // crossed with along.
            Vector3 outward = Flatten(berth - SwingDam.BerthGangway);
            outward -= along * Vector3.Dot(outward, along);
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.Cross(Vector3.up, along);
            _zoneAt = berth + outward * 13f;
            // The same height StepZone uses as waterY, so the buoys start level with where they
            // ride.
            _zoneAt.y = -2.0710058f;
            // The materials are made once; both lamp materials fall back to Standard without the
            // emissive shader.
            if (_buoyHull == null) {
                _buoyHull = new Material(Shader.Find("Standard")) { name = "DockBuoy", color = new Color(0.85f, 0.2f, 0.08f) };
                _buoyHull.SetFloat("_Glossiness", DuckBark);
                Shader emissive = Shader.Find("Swing/Emissive");
                _buoyOn = new Material(emissive != null ? emissive : Shader.Find("Standard")) { name = "DockBuoyLampOn" };
                _buoyDim = new Material(emissive != null ? emissive : Shader.Find("Standard")) { name = "DockBuoyLampDim" };
                _buoyOn.SetColor("_Color", new Color(1f, 0.82f, 0.3f) * 6f);
                _buoyDim.SetColor("_Color", new Color(1f, 0.82f, 0.3f) * PlankW);
            }
            _zone = new GameObject("Docking zone (dam)~nomerge").transform;
            _zone.SetParent(Set, false);
            // 18 positions, 20° apart, on a circle of radius ZoneR round the centre.
            for (int i = 0; i < 18; i++) {
                float ang = i * Mathf.PI * 2f / 18f;
                Vector3 p = _zoneAt + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * ZoneR;
                // Along outward, a point's offset is 13 + ZoneR·cosθ, where θ is its angle from
                // outward. Points below -2.6 are skipped.
                if (Vector3.Dot(p - berth, outward) < -2.6f) {
                    continue;   // no buoys on the berth's own side
                }
                Transform buoy = new GameObject("Buoy").transform;
                buoy.SetParent(_zone, false);
                buoy.position = p;
                Transform can = SwingPrimitives.Create(buoy, "Buoy can", PrimitiveType.Cylinder, _buoyHull);
                can.localPosition = new Vector3(0f, 0.2f, 0f);
                can.localScale = new Vector3(0.8f, 0.45f, 0.8f);
                Transform mast = SwingPrimitives.Create(buoy, "Buoy mast", PrimitiveType.Cylinder, _buoyHull);
                mast.localPosition = new Vector3(0f, 1.25f, 0f);
                mast.localScale = new Vector3(0.08f, 0.6f, 0.08f);
                Transform lamp = SwingPrimitives.Create(buoy, "Buoy lamp", PrimitiveType.Sphere, _buoyOn);
                lamp.localPosition = new Vector3(0f, 1.95f, 0f);
                lamp.localScale = Vector3.one * 0.42f;
                Renderer lampR = lamp.GetComponent<Renderer>();
                lampR.shadowCastingMode = ShadowCastingMode.Off;
                // Buoys and lamps are added together, so index i matches in StepZone.
                _buoys.Add(buoy);
                _buoyLamps.Add(lampR);
            }
            Log("the docking zone: " + _buoys.Count.ToString() + " lit buoys round " + _zoneAt.ToString("0") + ", 45 m across");
        }

        // The buoys ride the waves, their lamps chase round the ring (all lit while docking), and
        // a bell rings now and then when he is near.
        private void StepZone() {
            if (_zone == null) {
                return;
            }
            float waterY = -2.0710058f;
            int n = _buoys.Count;
            float sweep = Time.time * 7f;
            for (int i = 0; i < n; i++) {
                Transform buoy = _buoys[i];
                if (buoy == null) {
                    continue;
                }
                Vector3 p = buoy.position;
                // Heights sampled 0.8 m along x and z give slopes for tilt, times 40 and clamped
                // to ±22°. For example, hz - h0 = 0.2 gives an 8° pitch.
                float h0 = SwingOcean.HeightAt(p.x, p.z);
                float hx = SwingOcean.HeightAt(p.x + 0.8f, p.z);
                float hz = SwingOcean.HeightAt(p.x, p.z + 0.8f);
                buoy.position = new Vector3(p.x, waterY + h0, p.z);
                buoy.rotation = Quaternion.Euler(Mathf.Clamp((hz - h0) * 40f, -22f, 22f), 0f, Mathf.Clamp(-(hx - h0) * 40f, -22f, 22f));
                // Four consecutive buoys are lit, with the window moving 7 places a second. With n
                // = 12 and t = 1, sweep is 7, so i = 7 to 10 are lit. While docking, all are lit.
                bool lit = Mathf.Repeat(i - sweep, n) < 4f || _docking;
                Renderer lamp = _buoyLamps[i];
                if (lamp != null) {
                    lamp.sharedMaterial = lit ? _buoyOn : _buoyDim;
                }
            }
            // A random buoy rings every 2.8–5.5 s, but only while he is within 170 m (flat) of the
            // centre.
            if (n > 0 && Time.time > _bellAt && _motor != null && Flat(_motor.transform.position - _zoneAt) < 170f) {
                _bellAt = Time.time + UnityEngine.Random.Range(2.8f, 5.5f);
                Transform bell = _buoys[UnityEngine.Random.Range(0, n)];
                if (bell != null) {
                    SwingSfx.Sea("buoy_bell", bell.position + Vector3.up * 1.6f, 0.7f, 90f);
                }
            }
        }

        private void FixedCrossing() {
            if (_docking && !_dockThere) {
                // Eased with the fixed step until StoryMakoEase reports done, which sets
                // _dockThere for TickCross.
                _dockThere = SwingBoats.StoryMakoEase(Time.fixedDeltaTime, 1.1f);
            }
            // Loading's fixed step runs in every case.
            FixedLoading();
        }

        private bool ButtonCross(Vector3 me, out string key, out string what) {
            // The crossing offers no button.
            key = what = null;
            return false;
        }

        // ---- the storm ----

        private void Lightning(Vector3 me) {
            if (!SwingDam.Built) {
                return;
            }
            // While bolts are held, the next bolt stays at least 1.5 s away and the hold is
            // remembered.
            if (SwingDam.SeaBoltsHeld) {
                _boltNext = Mathf.Max(_boltNext, Time.time + 1.5f);
                _boltWasHeld = true;
                return;
            }
            // When the hold ends, the next bolt waits 0.5–5 s if SeaUnder, else 3–9 s, unless it
            // was already due later.
            if (_boltWasHeld) {
                _boltWasHeld = false;
                _boltNext = Mathf.Max(_boltNext, Time.time + (SwingDam.SeaUnder
                    ? UnityEngine.Random.Range(0.5f, 5f) : UnityEngine.Random.Range(3f, 9f)));
            }
            if (Time.time < _boltNext) {
                return;
            }
            // The normal gap is SeaBoltGapLo–20 s if SeaUnder, else 6.5–13 s.
            _boltNext = Time.time + (SwingDam.SeaUnder
                ? UnityEngine.Random.Range(SeaBoltGapLo, 20f) : UnityEngine.Random.Range(6.5f, 13f));
            // 70% strike above LightTop. The rest split evenly between the island and city tower
            // tops, 15% each.
            Vector3 hit = UnityEngine.Random.value < 0.7f
                ? SwingDam.LightTop + Vector3.up * 11.6f
                : (UnityEngine.Random.value < 0.5f ? SwingDam.TowerTopIsland : SwingDam.TowerTopCity) + Vector3.up * 1.4f;
            Bolt(hit);
        }

        private void Bolt(Vector3 hit) {
            // The line and its light are built on the first bolt only.
            if (_bolt == null) {
                GameObject go = new GameObject("Lightning~nomerge");
                go.transform.SetParent(Set, false);
                _bolt = go.AddComponent<LineRenderer>();
                _bolt.useWorldSpace = true;
                _bolt.positionCount = 14;
                _bolt.widthMultiplier = OgSurgeLen;
                Shader emissive = Shader.Find("Swing/Emissive");
                Material mat = emissive != null ? new Material(emissive) : new Material(Shader.Find("Sprites/Default"));
                mat.SetColor("_Color", new Color(0.85f, OgSurgeLen, 1f) * 6f);
                _bolt.sharedMaterial = mat;
                _bolt.shadowCastingMode = ShadowCastingMode.Off;
                GameObject lightGo = new GameObject("Lightning light");
                lightGo.transform.SetParent(go.transform, false);
                _boltLight = lightGo.AddComponent<Light>();
                _boltLight.type = LightType.Point;
                _boltLight.range = 160f;
                _boltLight.color = new Color(0.8f, 0.86f, 1f);
                _boltLight.shadows = LightShadows.None;
            }
            // The bolt's top is 260 m above the strike, shifted up to 40 m sideways.
            Vector3 top = hit + new Vector3(UnityEngine.Random.Range(-40f, 40f), 260f, UnityEngine.Random.Range(-40f, 40f));
            for (int i = 0; i < _bolt.positionCount; i++) {
                // The two end points stay exact. Inner points jitter by 9 × (1 - 0.6t), for
                // example 6.3 at t = 0.5, so the bolt wanders most near the top.
                float t = (float)i / (_bolt.positionCount - 1);
                Vector3 p = Vector3.Lerp(top, hit, t);
                if (i > 0 && i < _bolt.positionCount - 1) {
                    p += new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-0.4f, DuckBark),
                        UnityEngine.Random.Range(-1f, 1f)) * 9f * (1f - t * 0.6f);
                }
                _bolt.SetPosition(i, p);
            }
            _boltLight.transform.position = hit + Vector3.up * 6f;
            _bolt.enabled = true;
            _boltLight.enabled = true;
            // A _boltT of 0 starts StepBolt's flicker; -1 means idle.
            _boltT = 0f;
            // When SeaUnder, there is no light, a SeaBoltSky flash and no strike sound.
            bool below = SwingDam.SeaUnder;
            _boltBelow = below;
            if (below) {
                _boltLight.enabled = false;
            }
            SwingTimeOfDay.FlashSky(below ? SeaBoltSky : 1.25f);
            SwingDam.SeaBolt(1f);
            if (!below) {
                SwingSfx.Scene("lightning_strike", hit, 1f, 140f, 22000f);
            }
            Log("lightning on " + hit.ToString("0"));
        }

        // The bolt flickers twice and goes out.
        private void StepBolt() {
            // A negative _boltT means no bolt is showing.
            if (_bolt == null || _boltT < 0f) {
                return;
            }
            _boltT += Time.deltaTime;
            // The bolt is visible from 0–0.09 s and 0.16–0.26 s. The light stays until 0.3 s, at 9
            // when the bolt shows and 3 otherwise, and everything is off after 0.32 s.
            bool on = _boltT < 0.09f || (_boltT > 0.16f && _boltT < 0.26f);
            _bolt.enabled = on;
            if (_boltLight != null) {
                _boltLight.enabled = _boltT < 0.3f && !_boltBelow;
                _boltLight.intensity = on ? 9f : 3f;
            }
            if (_boltT > 0.32f) {
                _bolt.enabled = false;
                if (_boltLight != null) {
                    _boltLight.enabled = false;
                }
                _boltT = -1f;
            }
        }

        // TRY AGAIN on the crossing: back at her helm if she is whole; else, if she or he was lost
        // near the island, a whole MAKO made fast there; else a whole MAKO back at the dock.
        private int TryAgainCross() {
            // Clears the failure state and the shark before choosing where to restart.
            _overT = 0f;
            _overboardSeen = false;
            SwingShark.Cancel();
            // When she is afloat and he can be put at her helm, the crossing just continues.
            if (SwingDam.Mako != null && !SwingDam.MakoSinking && !SwingDam.MakoSunk && SwingBoats.StoryMakoHelm()) {
                Log("TRY AGAIN: back at MAKO's helm where she is");
                return Cross;
            }
            SwingBoats.LetGo();
            if (SwingDam.Built) {
                Vector3 berth = SwingDam.BoatBerth.position;
                // Vector3.zero counts as unset. Either last position within HvSee (flat) of the
                // berth is enough.
                bool nearIsland = (_makoLast != Vector3.zero && Flat(_makoLast - berth) < HvSee)
                    || (_himLast != Vector3.zero && Flat(_himLast - berth) < HvSee);
                if (nearIsland) {
                    // Restarting at the island skips the crossing: she is made fast and the step
                    // is In.
                    SwingDam.MakoAt(1);
                    _caseAboard = StowCaseOnMako();
                    PutHimAboard();
                    _madeFast = true;
                    Log("TRY AGAIN: lost at the island — a whole MAKO at its pier, the case aboard, him on her deck");
                    return In;
                }
            }
            YachtToDock();
            _caseAboard = StowCaseOnMako();
            // If the helm can't be taken, he is put on her deck instead.
            if (!SwingBoats.StoryMakoHelm()) {
                PutHimAboard();
            }
            Log("TRY AGAIN: a whole MAKO at the warehouse dock, the case aboard, him at her helm");
            return Cross;
        }
    }
}
