/*
 * Runs the late part of the yard fight and the dam's staff and entrance music, all on one shared
 * set of fields. Each frame, YardOptions applies the ARMY tab's settings: it grows the body pool,
 * shuts or reopens the bridge, switches the searchlights, changes the helicopter count through
 * YardHelis, and releases helicopters that have flown off. YardZero hands the city back at count
 * 0, DrawYard shows the yard's plates, and StrikeYard resets every yard field. The staff part
 * keeps pooled bystander hands across runs and posts guards that step aside from the open case.
 * The case's progress along its own line sets the stage for the six-loop entrance cue.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;
namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        
        private void YardOptions(Vector3 me)
        {
            // Everything the ARMY tab can do while the yard is on. Once the
            // count is 0 the city is handed over and the buttons mean nothing.
            if (!_oyPoolDone)
            {
                // The count from before the call lets the stall check see whether Grow added
                // anything. The stall counter is not reset when a later call does grow the pool,
                // so 41 stalled calls in all end the growing.
                int before = SwingArmyBodies.Count;
                SwingArmyBodies.Grow(_oyPoolWant, 2);
                if (SwingArmyBodies.Grown(_oyPoolWant)) { _oyPoolDone = true;
                    ArmyLog("cap · bodies " + SwingArmyBodies.Count + " (the ARMY tab asks for " + _oyPoolWant + ")");
                }
                else if (SwingArmyBodies.Count == before && ++_oyPoolStall > 40)
                {
                    _oyPoolDone = true;
                    ArmyLog("THE POOL COULD NOT BE GROWN to " + _oyPoolWant
                        + ": " + SwingArmyBodies.Count + " bodies is what the fight has");
                }
            }
            // Everything below needs the yard to hold the drive. YardToBridge and StrikeYard clear
            // _oyHolds, and from then on only the pool growth above still runs.
            if (!_oyHolds) return;
            // At count 0 the wanted state is always open, whatever the tab says. If the state has
            // not changed but the dam reports the bridge open while the yard thinks it shut, the
            // bridge is shut again.
            bool shut = SwingArmyOptions.BridgeShutNow && !_oyZero;
            if (shut != _oyBridge) YardBridge(shut, "the ARMY tab");
            else if (_oyBridge && !SwingDam.BridgeIsShut) SwingDam.BridgeShut(true, 12f);
            _oyAtWall = false;
            if (_oyBridge)
            {
                // The wall is the bridge's own near end.
                Vector3 d = Flatten(me - SwingDam.BridgeIslandEnd);
                // along is the distance from the bridge's island end measured along the deck. The
                // rest of d is the sideways offset from the deck's line.
                float along = Vector3.Dot(d, _oyDeckDir);
                SwingDriver D = SwingDriver.Instance;
                // Half the car's length, scaled by U as positions are elsewhere in the class, is
                // added when he is driving. This lets the front of the car reach the threshold
                // before its centre does.
                float nose = SwingDriver.Active && D != null && D.Car != null
                    ? D.Car.kind.l * 0.5f / U : 0f;
                // At the wall means past HvOfferFor (nose included), under 13 along the deck, and
                // within 19 of the deck's line. For example, along 8 with an offset of 20 is not
                // at the wall.
                _oyAtWall = along + nose > HvOfferFor && along < 13f
                    && (d - _oyDeckDir * along).sqrMagnitude < 19f * 19f;
            }
            if (SwingArmyOptions.Searchlights != _oySearchOn)
            {
                // The gate's one eye on the fight, on its own switch.
                YardSearchlights(SwingArmyOptions.Searchlights);
                ArmyLog("the towers' searchlights " + (_oySearchOn ? "on" : "off") + " (the ARMY tab)");
            }
            // Any change in the wanted count goes through YardHelis, which records the new count
            // in _oyHelisN. That stops this test from firing again on the next frame.
            int helis = SwingArmyOptions.HelisOr(_oyHelisBuilt, WebBuild);
            if (helis != _oyHelisN) YardHelis(helis, me);
            // The sweep of departed helicopters runs at most once per second of unscaled time, so
            // it keeps going while time is slowed or paused.
            if (_oyAway.Count == 0 || Time.unscaledTime < _oyOptAt) return;
            _oyOptAt = Time.unscaledTime + 1f;
            // The list is walked backwards so that RemoveAt does not skip the entry that moves
            // into the freed slot.
            for (int i = _oyAway.Count - 1; i >= 0; i--)
            {
                SwingStoryDamChopper h = _oyAway[i];
                if (h == null) _oyAway.RemoveAt(i);
                else if (h.Gone)
                {
                    _oyAway.RemoveAt(i);
                    // Forgetting the pad helicopter here means YardHelis cannot later restore a
                    // released helicopter as _padChopper.
                    if (h == _oyAwayPad) _oyAwayPad = null;
                    h.Release();         // and tidied up where it stood
                }
            }
        }

        /// <summary>
        /// Brings the number of live helicopters to want, either by recalling or spawning them, or
        /// by sending the farthest ones away. A helicopter counts as live when it is not null, not
        /// down and not escaping.
        /// </summary>
        private void YardHelis(int want, Vector3 me)
        {
            int before = _oyHelisN;
            _oyHelisN = want;
            // _oyHelisN is stored before this return, so once the count is 0 a tab change is
            // recorded but never acted on.
            if (_oyZero) return;    // there is a city to hand back first
            // Set mid-countdown, the helicopters reinforce. Anything on the
            // way, and a chart with fewer the second time round, would leave
            // the count waiting on a rotor that is not coming.
            _oyHeliAt0 = _oyHeliAt1 = -1f;
            _oyHeliDue = -1f;
            _oyHeliWant = want;
            int have = 0;
            for (int i = 0; i < _choppers.Count; i++)
            {
                SwingStoryDamChopper h = _choppers[i];
                if (h != null && !h.Down && h.plan != SwingStoryDamChopper.Plan.Escape) have++;
            }
            if (want > have)
            {
                // Those that flew off come back first.
                int turned = 0;
                // Helicopters that left most recently are taken first, and only as many as are
                // still short. Gone or downed ones are skipped and stay in the list for the sweep
                // in YardOptions.
                for (int i = _oyAway.Count - 1; i >= 0 && have < want; i--)
                {
                    SwingStoryDamChopper h = _oyAway[i];
                    if (h == null || h.Gone || h.Down) continue;
                    _oyAway.RemoveAt(i);
                    h.takeable = true;
                    h.plan = SwingStoryDamChopper.Plan.Evade;
                    _choppers.Add(h);
                    // A recalled pad helicopter gets its pad role back, which undoes what the else
                    // branch does when it sends one away.
                    if (h == _oyAwayPad) { _padChopper = h; _oyAwayPad = null; }
                    have++;
                    turned++;
                }
                if (have < want) Choppers(want, Villain, null);
                YardEvade();
                // want - have + turned counts the new ones plus the recalled ones. For example,
                // with 1 live, want 4 and one recalled: have becomes 2, and the log says 4 - 2 + 1
                // = 3 more, 1 of them turned back.
                ArmyLog("helicopters " + before + " to " + want + " (the ARMY tab): "
                    + (want - have + turned) + " more over the yard"
                    + (turned > 0 ? " (" + turned + " of them turned back)" : ""));
            }
            else
            {
                // This branch also runs when want equals have. The loop then does nothing and the
                // log reports 0 fly off.
                int quit = 0;
                while (have > want)
                {
                    SwingStoryDamChopper bird = null;
                    float outermost = -1f;
                    for (int i = 0; i < _choppers.Count; i++)
                    {
                        SwingStoryDamChopper h = _choppers[i];
                        if (h == null || h.Down || h.plan == SwingStoryDamChopper.Plan.Escape) continue;
                        // Subtracting 10000 from the pad helicopter's distance makes it the last
                        // one chosen, so it leaves only when every other helicopter has gone.
                        float d = Flat(h.Position - me) - (h == _padChopper ? 10000f : 0f);
                        if (bird == null || d > outermost) { bird = h; outermost = d; }
                    }
                    // With no live helicopter left the loop would never end, so it stops here even
                    // if have is still above want.
                    if (bird == null) break;
                    _choppers.Remove(bird);
                    if (bird == _padChopper) { _oyAwayPad = bird; _padChopper = null; }
                    // It escapes in the direction pointing from him to the helicopter, and it is
                    // kept in _oyAway so that a later increase can turn it back.
                    bird.Escape(bird.Position - me);
                    _oyAway.Add(bird);
                    have--;
                    quit++;
                }
                ArmyLog("helicopters " + before + " to " + want + " (the ARMY tab): " + quit + " fly off");
            }
        }

        private void YardZero()
        {
            // Runs once per yard. _oyZero also blocks YardHelis and removes the bridge from
            // YardOptions and DrawYard.
            if (_oyZero) return;
            _oyZero = true;
            if (_oyOut) { _oyOut = false; _oyOutN = 0; }
            // A failure in SwingArmyQuiet is logged through Oops, so the gate, the helicopters and
            // the music below still change.
            try { SwingArmyQuiet.On(); }
            catch (Exception ex) { Oops("handing the city back at count 0", ex); }
            if (_oyBridge)       // his wall is down with the rest
            {
                // Only the yard's own flags are cleared here. The gate is opened on the next line,
                // and YardOptions no longer asks for the bridge to be shut because it wants it
                // open at count 0.
                _oyBridge = false;
                _oyAtWall = false;
                ArmyLog("the bridge opens (count 0)");
            }
            SwingDam.GateOpen(true);
            for (int i = 0; i < _choppers.Count; i++)
            {
                SwingStoryDamChopper h = _choppers[i];
                // Downed and escaping helicopters are left alone. Every other one drops its focus
                // and chases at YardOutDeck.
                if (h == null || h.Down || h.plan == SwingStoryDamChopper.Plan.Escape) continue;
                h.focus = null;
                h.plan = SwingStoryDamChopper.Plan.Chase;
                h.topSpeed = YardOutDeck;   // and a deck is still quicker
            }
            Music(Villain ? "villain_fight_1" : "dam_escape", DuckBark, 1.5f);
            SwingSfx.Ui("checkpoint");
            ArmyLog("count 0 · the city handed back, the gate held open, the helicopters to the bridge");
        }

        private void YardToBridge()
        {
            _oyHolds = false;  // the drive belongs to the bridge now
        }
        private void DrawYard(float W, float H, float k)
        {
            try
            {
                // The yard draws only during the Yard step, after it is staged and parted, and not
                // under a suppressed HUD, a cutscene or a card.
                if (_step != Yard || !_oyStaged || !_oyParted) return;
                if (SwingHomeScreen.HudSuppressed || SwingCutscene.Playing
                    || _card != null) return;
                if (!_oyZero)
                {
                    int left = SwingArmy.Left;
                    // The plate string is rebuilt only when the count changes or there is no plate
                    // yet, so a steady count costs no new string each frame.
                    if (left != _oyPlateN || _oyPlate == null)
                    {
                        _oyPlateN = left;
                        _oyPlate = (Villain ? "POLICE LEFT" : "MILITIA LEFT") + "  ·  " +
                                    left.ToString();
                    }
                    SwingUI.HintLine(H - 160f * k, _oyPlate, SwingUI.Ink, 1f, 18f);
                }
                // The turn-back warning takes the same screen spot as the bridge hint and wins
                // over it, and a failed yard shows neither.
                if (_oyOut && _oyOutN > 0 && !_oyFailed)
                {
                    if (_oyOutN != _oyTurnN || _oyTurn == null)
                    {
                        _oyTurnN = _oyOutN;
                        _oyTurn = "TURN BACK" + "  ·  " + _oyOutN.ToString();
                    }
                    SwingUI.HintLine(H * 0.30f, _oyTurn, SwingUI.DangerC, 1f, 28f);
                }
                else if (_oyAtWall && !_oyZero && !_oyFailed)
                    SwingUI.HintLine(H * 0.30f, "THE BRIDGE IS SHUT  ·  FINISH THE FIGHT", SwingUI.Ink, 1f, 18f);
            }
            catch (Exception e) { Oops("the yard on the screen", e); }
        }
        private void StrikeYard()
        {
            try
            {
                // The handlers are detached first so that no fall or wreck event reaches yard
                // fields that are partway through being reset.
                SwingArmy.Fell -= OnYardFell;
                SwingArmy.TruckWrecked -= OnYardTruck;
                SwingArmyOptions.End();
                for (int i = 0; i < _oyAway.Count; i++)
                {
                    SwingStoryDamChopper h = _oyAway[i];
                    if (h != null)
                    {
                        // Each release has its own try, so one failing helicopter does not stop
                        // the others being released or the reset that follows.
                        try { h.Release(); }
                        catch (Exception e) { UnityEngine.Debug.LogException(e); }
                    }
                }
                _oyAway.Clear();
                _oyAwayPad = null;
                _oyNeed = _oyFirstN = _oyPreN = 0;
                _oyPoolWant = _oyPoolStall = _oyHelisBuilt = 0;
                // With _oyPoolDone true, a YardOptions call after the strike does not grow the
                // pool.
                _oyPoolDone = true;
                _oySearchOn = true;
                _oyOptAt = 0f;
                _oyShutAsked = _oyShutDone = _oyBridge = _oyAtWall = false;
                _oyShutWait = 0f;
                _oyClearAt = -1f;
                SwingFire.OppJump = 0f;
                // The searchlight target and the automatic gate are handed back only if the yard
                // held the drive and the dam exists.
                if (_oyHolds && SwingDam.Built)
                {
                    SwingDam.SearchlightTarget = null;
                    SwingDam.GateAuto = true;
                }
                _oyHolds = false;
                if (SwingDam.Built) SwingDam.Door5Glow(false, false);
                if (_ocLoop)                    // the idle his own car went back to
                {
                    _ocLoop = false;
                    SwingSfx.LoopAt("car_eng_idle", 0f, null, YardBridgeNear, 1f, 3f);
                }
                _oyStaged = _oyFromCorr = _oyRestaged = _oyNoPoints = false;
                // -1 is the value these indices hold when nothing is chosen.
                _oyRank = _oyFar = _oySwat = _oyCol = -1;
                _oyTotal = _oyTrucksN = _oyHelisN = 0;
                _oyAt = 0f;
                _oyDoor = Vector3.zero;
                _oyOutDir = _oyDeckDir = Vector3.forward;
                _oyDoor0Shut = _oyCorrDone = false;
                _oyDoor0At = 0f;
                _oyRankN = 0;
                _oyRankAt = 0f;
                _oyPreAt = 0f;
                for (int i = 0; i < 4; i++) { _oyT[i] = null; _oyTTried[i] = false; }
                _oyHeliWant = 0;
                _oyHeliAt0 = _oyHeliAt1 = _oyHeliDue = -1f;
                _oyWreckAt = 0f;
                _oyParted = _oyThrough = _oyRoom = _oyShot = _oyNudge = false;
                _oyPartAt = _oyThroughAt = _oyShotAt = _oyNudgeT = 0f;
                _oyRig = null;
                _oyWave2 = _oyT4Sent = _oySwatFree = _oyWave4 = _oyLast = _oyZero = _oyColHidden = false;
                _oyWave2At = 0f;
                _oySwatOutAt = -1f;
                _oyLastAt = 0f;
                _oySecAt = 0f;
                _oyDown60 = 0;
                for (int i = 0; i < 2; i++) { _oyCarrier[i] = 0; _oyDriveAt[i] = 0f; }
                _oyOut = _oyFailed = _oyBoundSaid = false;
                _oyOutT = _oyShoreAt = _oyShoreD = 0f;
                _oyOutN = 0;
                // -1 can never equal a real count, so the next DrawYard rebuilds the plate and the
                // turn-back strings.
                _oyPlateN = -1; _oyPlate = null;
                _oyTurnN = -1; _oyTurn = null;
                _oyMarkN = -1; _oyMark = null;
                _oyClock.Clear();
                _oyGuardAt = 0f;
            }
            catch (Exception e) { Oops("the yard's strike", e); }
        }
        
        private static float SeaStartPitch
        {
            get
            {
                // When SeaOriginal is set the starting pitch is 0, and otherwise it comes from the
                // dam.
                return SwingDam.SeaOriginal ? 0f : SwingDam.SeaStartPitch;
            }
        }
        private void SeaTell()
        {
            // Each call hands the dam the line flag and the time left to the next beat of voice A.
            // When no cue is playing that time is -1.
            SwingDam.SeaLineBusy = LineBusy;
            // The drone's own position in the cue, for the sea's note
            float beatIn = -1f;
            if (_cueA != null && _cueA.isPlaying && _cueA.clip != null)
            {
                double rate = _cueA.clip.frequency;
                double beat = CueBeat * rate;
                double pos = _cueA.timeSamples % beat;
                // Sample position modulo the beat length gives the distance into the beat. For
                // example, at 48000 Hz with CueBeat 0.5, a beat is 24000 samples; timeSamples
                // 30000 gives pos 6000, so 18000 samples (0.375 s) remain. Exactly on a beat it
                // gives 0.
                beatIn = (float)((pos <= 0.0 ? 0.0 : beat - pos) / rate);
            }
            SwingDam.SeaBeatIn = beatIn;
        }

        private void SeaOpened(float ride)
        {
            if (SwingDam.SeaOriginal) return;     // the sea goes where it is put
            _seaOpened = true;
            // Max keeps any bolt already set for later. Otherwise the next bolt comes after the
            // ride plus a random gap from SeaBoltGapLo up to 20 s; with a ride of 9 and a gap of
            // 12, that is 21 s from now.
            _boltNext = Mathf.Max(_boltNext,
                Time.time + ride + UnityEngine.Random.Range(SeaBoltGapLo, 20f));
        }

        // The one place the sea is allowed to open: the case going down the
        // pier lift from its top stop.
        private void SeaGoingDown(SwingCase c)
        {
            if (SwingDam.SeaOriginal) return;        // the sea waits where it is put
            // The sea opens at most once per run, and only while the case is stowed.
            if (_seaOpened || c == null || !c.Stowed || !SwingDam.Built) return;
            Transform pf = SwingDam.PierLift.Platform;
            // Every one of these must hold: a platform exists, the case is its child, the lift is
            // moving, and the lift's At is 0. If any fails the method returns with _seaOpened
            // still false, so a later call can still open the sea.
            if (pf == null || c.transform.parent != pf || !SwingDam.PierLift.Moving
                || SwingDam.PierLift.At != 0) return;
            SwingDam.SeaReset();
            SeaOpened(9f);
            Log("the case is going down the pier lift: the sea below put to its opening");
        }

        #region The dam's staff
        
        // The hands are kept between runs; they are forgotten only when the
        // game starts afresh.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshHands()
        {
            // Clearing the static list when play starts means every session builds its pool of
            // hands from nothing.
            _hands.Clear();
        }
        private static SwingCharacterSkinData CrewLook()
        {
            SwingCharacterSkinData look = SwingCharacterSkin.Default();
            look.outfitPreset = 46;                 // the crewman's set
            look.skinColor = "#2C2D33";             // grey-skinned, as the others are
            look.clothingColor = "";                // the set's own colours
            look.parts.Clear();                     // bare-chested and bare-legged
            return look;
        }
        /// <summary>
        /// The head and hair colour 0x2C2D33 is the same value as the skin colour in CrewLook, so a
        /// pooled body and a skinned rig match.
        /// </summary>
        private static SwingBystanders.Outfit CrewOutfit()
        {
            return new SwingBystanders.Outfit
            {
                head = 0x2C2D33, hands = 0x1B1C20, hair = 0x2C2D33,
                chest = 0x1D1F23, arms = 0x1D1F23, pelvis = 0x191A1E, legs = 0x191A1E,
                feet = 0x0D0D0F, woman = false
            };
        }
        private static void CrewDress(SwingEnemyMesh body)
        {
            // CrewDress is the callback given to SwingBystanders.Post. A missing rig is skipped,
            // and a skinning failure is logged instead of being thrown into the caller.
            if (body == null || body.Rig == null) return;
            try { SwingCharacterSkin.Apply(body.Rig, CrewLook()); }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }
        }
        private static Hand Hire()
        {
            Hand h = null;
            // The search runs from the newest hand and stops at the first free one. Stale hands
            // are pruned only up to that point, and the rest are left for later calls.
            for (int i = _hands.Count - 1; i >= 0 && h == null; i--)
            {
                Hand c = _hands[i];
                // A hand that once had a root (seen) and has lost it is dropped. A hand that has
                // never been seen is kept even without a root.
                if (c.c == null || (c.seen && c.c.root == null)) { _hands.RemoveAt(i); continue; }
                if (!c.busy) h = c;
            }
            if (h == null)
            {
                // A new hand is posted 400 below the origin, and its postBackAt of float.MaxValue
                // keeps it there until Take brings it up.
                var civ = SwingBystanders.Post(new Vector3(0f, -400f, 0f), 0f,
                    CrewOutfit(), CrewDress);
                civ.postBackAt = float.MaxValue;        // down until he is posted
                h = new Hand { c = civ };
                _hands.Add(h);
            }
            h.busy = true;
            if (h.c.mesh != null && h.c.mesh.root != null)
                SwingFleshDummy.Clear(h.c.mesh.root);
            return h;
        }
        private static bool OnTheGround(Vector3 p)
        {
            float sh = SwingCityBoxes.StreetSurfaceHeightAt(
                p.x * U, p.z * U) / U;
            // The street surface is sampled in scaled units and brought back by U. A point within
            // 0.35 of that surface counts as ground, and its guard is then a pooled bystander
            // rather than a Crewman actor.
            return Mathf.Abs(p.y - sh) < 0.35f;
        }
        private void GuardAt(Vector3 at, float yaw, string name)
        {
            _guards.Add(new Guard { home = at, yaw = yaw, name = name,
                                      pending = true,
                                      civ = OnTheGround(at) });
        }
        private void Take(Guard g)
        {
            g.hand = Hire();
            var civ = g.hand.c;
            // A patrol guard starts at his current corner, facing the next one (wrapping to the
            // first). A posted guard uses his home and yaw.
            Vector3 spot = g.loop != null ? g.loop[g.at] : g.home;
            float face = g.loop != null ? YawTo(spot, g.loop[(g.at + 1) % g.loop.Count]) : g.yaw;
            civ.postPos = spot * U;
            civ.postFacing = face * Mathf.Deg2Rad;
            // pos is set along with postPos so he appears at his post instead of walking there,
            // and postBackAt 0 raises him.
            civ.pos = spot * U;
            civ.facing = face * Mathf.Deg2Rad;
            civ.postBackAt = 0f;        // up now
        }
        private void PostGuards()
        {
            // Posts go up once until StandGuardsDown clears _guardsUp, and never before the dam is
            // built.
            if (_guardsUp || !SwingDam.Built) return;
            _guardsUp = true;
            int stand = 0, walk = 0;
            foreach (SwingDam.Spot s in SwingDam.GuardPosts)
            {
                string n = s.name ?? "";
                // Posts whose names begin with checkpoint desk or control room are skipped by
                // prefix.
                if (n.StartsWith("checkpoint desk") || n.StartsWith("control room")) continue;
                GuardAt(s.at, s.yaw, n);
                stand++;
            }
            // A crewman either side of the pier lift's top stop, facing back
            // down its line, where there is a floor at the stop's height.
            List<Vector3> pc = SwingDam.PierCasePath;
            if (pc.Count > 2)
            {
                Vector3 top = pc[1];
                // out_ points from the top stop along the path's next step. The Atan2 of its
                // negation gives the yaw that faces back the other way.
                Vector3 out_ = Flatten(pc[2] - pc[1]).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, out_);
                float look = Mathf.Atan2(-out_.x, -out_.z) * Mathf.Rad2Deg;
                foreach (float side_ in new float[] { -1f, 1f })
                {
                    // Each crewman stands 4.2 to one side and 1.2 back from the stop. He is placed
                    // only if GroundAt finds a floor within 0.5 of the stop's height, and he is
                    // put on that floor.
                    Vector3 at = top + side * (side_ * 4.2f) - 1.2f * out_;
                    float floor;
                    if (!GroundAt(at, out floor) || Mathf.Abs(floor - top.y) >= 0.5f) continue;
                    at.y = floor;
                    GuardAt(at, look, "pier");
                    stand++;
                }
            }
            // And one walks each of the yard's patrol loops, starting at a
            // random corner of it.
            foreach (List<Vector3> loop in SwingDam.PatrolLoops)
            {
                // A loop needs at least 3 corners. The start index runs from 0 to Count - 1, and a
                // patrol guard always counts as civ, whatever the ground is.
                if (loop == null || loop.Count < 3) continue;
                int start = UnityEngine.Random.Range(0, loop.Count);
                _guards.Add(new Guard { home = loop[start],
                    loop = loop, at = start, name = "patrol",
                    pending = true, civ = true });
                walk++;
            }
            Log(stand + " of his men at their posts on the island, " +
                walk + " walking the yard");
        }
        private void StepGuards()
        {
            if (!_guardsUp) return;
            SwingCase c = SwingCase.It;
            // The case's feet matter only while it is out of its stow. Otherwise want is false and
            // every test that uses at is skipped.
            bool want = c != null && !c.Stowed;
            Vector3 at = want ? c.Feet : Vector3.zero;
            Vector3 me = _motor != null ? _motor.transform.position : Vector3.zero;
            for (int i = 0; i < _guards.Count; i++)
            {
                Guard g = _guards[i];
                if (g.pending)
                {
                    // One creation at a time: each creation pushes _guardMadeAt forward, and every
                    // pending guard after it waits until that time has passed.
                    if (Time.time < _guardMadeAt) continue;
                    if (g.civ)              // walks the yard already: no bring-up needed
                    {
                        _guardMadeAt = Time.time + 0.12f;
                        g.pending = false;
                        Take(g);
                        continue;
                    }
                    // A crewman actor is made only within 130 of him and at least 0.25 s after the
                    // last creation. It is added to _shy, which StandGuardsDown takes it back out
                    // of.
                    if ((g.home - me).sqrMagnitude >= 130f * 130f) continue;
                    _guardMadeAt = Time.time + 0.25f;
                    g.pending = false;
                    Vector3 at0 = g.home;
                    g.actor = Crewman("Guard (" + g.name + ")", at0, g.yaw);
                    g.actor.LookAt(() => _motor != null
                        ? _motor.transform.position + Vector3.up * 1.4f : at0, 0f, 140f);  // head only at him
                    _shy.Add(g.actor);
                    continue;
                }
                if (g.hand == null) continue;
                SwingBystanders.Civ h = g.hand.c;
                if (h == null) continue;
                // Hire uses seen to prune hands whose root has since gone.
                if (h.root != null) g.hand.seen = true;     // out of the pool, and his own to keep
                Vector3 mine = h.pos / U;
                // He steps aside only while standing, within 3.3 flat and 2 high of the case's
                // feet, and at least 1.5 s after his last step aside.
                if (want && Flat(mine - at) < 3.3f && Mathf.Abs(mine.y - at.y) < 2f
                    && Time.time - g.shyAt > 1.5f && h.state == "stand")
                {
                    // He steps off to the side when he is in his men's way,
                    // instead of standing in front of the open case.
                    Vector3 side_ = Flatten(mine - at);
                    // Standing on top of the case gives no direction, so the side across the
                    // case's forward is used instead.
                    if (side_.sqrMagnitude < 0.01f) side_ = Vector3.Cross(Vector3.up, c.Forward);
                    side_.Normalize();
                    // The ray is cast at chest height across every layer except layer 2 and
                    // ignores triggers. If it hits within PlankIn, he stays where he is.
                    Vector3 spot = mine + side_ * OgNameLen;
                    // Only where the air to that side is clear.
                    if (!Physics.Raycast(mine + Vector3.up * 1.2f, side_, PlankIn,
                                          ~4, QueryTriggerInteraction.Ignore))
                    {
                        h.postPos = spot * U;
                        g.away = true;
                        g.shyAt = Time.time;
                    }
                }
                else if (g.away && (!want || Flat(at - g.home) > 6.5f) && Time.time - g.shyAt > 4f)
                {
                    g.away = false;
                    h.postPos = (g.loop != null ? g.loop[g.at] : g.home) * U;
                }
                // A walker reaching a corner of his circuit turns along the next one and stops to look round.
                if (g.loop != null && !g.away && h.state == "stand"
                    && Flat(mine - g.loop[g.at]) < OgNameLen)
                {
                    // waitUntil is 0 when no wait is running. On reaching a corner, the first pass
                    // picks a pause of 1.5 to 4 s, and a later pass after it ends moves him on to
                    // the next corner, wrapping round, and faces him toward it.
                    if (g.waitUntil <= 0f) g.waitUntil = Time.time + UnityEngine.Random.Range(1.5f, 4f);
                    else if (Time.time > g.waitUntil)
                    {
                        g.waitUntil = 0f;
                        g.at = (g.at + 1) % g.loop.Count;
                        h.postPos = g.loop[g.at] * U;
                        h.postFacing = YawTo(mine, g.loop[g.at]) * Mathf.Deg2Rad;
                    }
                }
            }
        }
        private void StandGuardsDown()
        {
            // The hands go back to the pool, sunk out of sight; the crewmen
            // brought up for their posts are taken off.
            foreach (Guard g in _guards)
            {
                if (g.hand != null)
                {
                    // Setting postBackAt to float.MaxValue sends the body down. Clearing busy lets
                    // Hire give the same hand to another guard.
                    if (g.hand.c != null) g.hand.c.postBackAt = float.MaxValue; // down by now, whatever it said
                    g.hand.busy = false;
                }
                if (g.actor != null)
                {
                    _shy.Remove(g.actor);
                    Object.Destroy(g.actor.gameObject);
                }
            }
            if (_guards.Count > 0) Log("his men off their posts");
            // Clearing the list and _guardsUp lets PostGuards run again later.
            _guards.Clear();
            _guardsUp = false;
        }
        // The case's own line: down the pier lift's path, then from the
        // receiving door to the core door, with the marks along it that the
        // cue goes by.
        private bool WayLine()
        {
            // Returns the index of the point closest to to. On an empty list it returns 0.
            int Nearest(List<Vector3> l, Vector3 to)
            {
                int bi = 0;
                float bd = float.MaxValue;
                for (int i = 0; i < l.Count; i++)
                {
                    float d = (l[i] - to).sqrMagnitude;
                    if (d < bd) { bd = d; bi = i; }
                }
                return bi;
            }
            // A mark takes the _wayAt value of the nearest point, not a projection onto a segment,
            // so its accuracy is the spacing of the points.
            float Mark(Vector3 at) { return _wayAt[Nearest(_wayLine, at)]; }

            // Once built the line is cached. While the dam is unbuilt, or either path has fewer
            // than 6 points, the method returns false and StepWayK tries again on a later call.
            if (_wayLine.Count > 1) return true;
            if (!SwingDam.Built) return false;
            List<Vector3> top = SwingDam.PierCasePath;
            List<Vector3> send = SwingDam.CasePath;
            if (top.Count < 6 || send.Count < 6) return false;
            _wayLine.Clear();
            _wayAt.Clear();
            for (int i = 0; i < top.Count; i++) AddWayPoint(top[i]);
            int fromSend = Nearest(send, SwingDam.ReceivingDoor);
            int toSend = Nearest(send, SwingDam.CoreDoor);
            // Only the send path's points from the one nearest the receiving door to the one
            // nearest the core door are added. If the core door's index comes first, none are
            // added.
            for (int i = fromSend; i <= toSend; i++) AddWayPoint(send[i]);
            _wayLen = _wayAt[_wayAt.Count - 1];
            _mPortal = Mark(top[4]);
            _mSeaHall = Mark(SwingDam.SeaHallStart);
            _mTubeEnd = Mark(SwingDam.SeaTubeEnd);
            _mPersonnel = Mark(SwingDam.ReceivingDoor);
            _mYard = _mPersonnel;                          // the yard is what follows the tube's end
            // The yard mark is the first point after the tube's end that rises more than 3 above
            // it. If there is none, it stays at the receiving door's mark.
            for (int i = Nearest(_wayLine, SwingDam.SeaTubeEnd) + 1; i < _wayLine.Count; i++)
                if (_wayLine[i].y > SwingDam.SeaTubeEnd.y + 3f) { _mYard = _wayAt[i]; break; }
            _mHall = Mark(SwingDam.TurbineHallEntry);
            // Max keeps the far bay at least 1 past the hall's entry.
            _mHallWest = Mathf.Max(_mHall + 1f, Mark(SwingDam.CaseLiftUnload));   // the far bay, west of the opening
            Log("the way in is " + _wayLen.ToString("0") + " m of the case's own line: the portal at "
                + _mPortal.ToString("0") + ", the sea hall " + _mSeaHall.ToString("0")
                + ", the tube's end " + _mTubeEnd.ToString("0")
                + ", the yard " + _mYard.ToString("0") + ", "
                + "the receiving door " + _mPersonnel.ToString("0")
                + ", the turbine hall " + _mHall.ToString("0") + ", its far bay " + _mHallWest.ToString("0"));
            return true;
        }
        // How far the case is along its own line, by the nearest step on it;
        // the distance only ever grows.
        private void StepWayK()
        {
            SwingCase c = SwingCase.It;
            if (c == null || !WayLine()) return;
            Vector3 at = c.Feet;
            // last is the final segment's start index, so i + 1 is always a valid point.
            int last = _wayLine.Count - 2;
            // With a known segment, pass 0 searches from one segment behind to three ahead. If
            // nothing close enough is found there, pass 1 searches the whole line. Without a known
            // segment, only pass 1 runs.
            for (int pass = _wayFound ? 0 : 1; pass < 2; pass++)
            {
                int from = pass == 0 ? Mathf.Max(0, _waySeg - 1) : 0;
                int to = pass == 0 ? Mathf.Min(last, _waySeg + 3) : last;
                float best = float.MaxValue;
                float s = 0f;
                int seg = -1;
                for (int i = from; i <= to; i++)
                {
                    Vector3 a = _wayLine[i];
                    Vector3 d = _wayLine[i + 1] - a;
                    // The case is projected onto each segment, with t clamped to the segment's
                    // ends. The zero-length guard keeps the division defined.
                    float t = Mathf.Clamp01(Vector3.Dot(at - a, d) / Mathf.Max(0.0001f, d.sqrMagnitude));
                    Vector3 gap = at - (a + d * t);
                    // For example, a segment from (0,0,0) to (10,0,0) with _wayAt[i] = 20 and feet
                    // at (4,1,2) gives t 0.4 and a gap of (0,2,2) after doubling, which is 8
                    // squared and so accepted, and s = 24.
                    gap.y *= 2f;                                      // a floor below is the line itself; out on the fall is not
                    float sq = gap.sqrMagnitude;
                    if (sq < best) { best = sq; seg = i; s = _wayAt[i] + d.magnitude * t; }
                }
                // Nothing of the way near the case:
                // retry the whole line rather than jump to the nearest bend.
                if (seg < 0 || best > 12f * 12f) continue;
                _wayFound = true;
                // A smaller s is dropped and _waySeg does not move with it, so the local window
                // stays around the farthest point reached.
                if (s >= _wayS) { _wayS = s; _waySeg = seg; }
                return;
            }
        }
        // How far along in distance, 0 at the line's start, 1 at its end.
        private float WayK
        {
            // The guard returns 0 until the line exists. Otherwise distance over length, clamped,
            // so 30 of 120 is 0.25.
            get { return _wayLen > 1f ? Mathf.Clamp01(_wayS / _wayLen) : 0f; }
        }
        // How far along in darkness, 0 at the portal, 1 at the tube's end.
        private float WayDusk
        {
            // InverseLerp clamps the result, so before the portal it is 0. With the portal at 40
            // and the tube's end at 140, an _wayS of 90 gives 0.5.
            get { return _wayLen > 1f ? Mathf.InverseLerp(_mPortal, _mTubeEnd, _wayS) : 0f; }
        }
        
        // The stage the building is at, from how far along the case's own
        // line it is.
        private int CueStageNow()
        {
            // Outside the In step the stage is 5. In the step but without a line, it is 0.
            if (_step != In || _wayLen < 1f) return _step == In ? 0 : 5;
            float s = _wayS;
            // The checks run from the highest stage down and the first match wins. Each mark has a
            // little slack, so at _mYard - 0.5 the stage is already 3.
            if (s >= _mHall - 2f) return 5;                // the turbine hall
            if (s >= _mPersonnel - 1f) return 4;           // the receiving chamber
            if (s >= _mYard - 1f) return 3;                // the tube's end, the yard behind the door
            if (s >= _mSeaHall - 3f) return 2;             // the sea hall's water and cut
            if (s >= _mPortal - 2f) return 1;              // the tube's dark and its one light: the door has opened
            return 0;                                      // the chamber: bearing, bridge, turbine hall far away
        }
        private AudioSource CueVoice(string name)
        {
            // The cue plays flat, at the same level everywhere.
            AudioSource s = new GameObject(name).AddComponent<AudioSource>();
            // In Unity a lower priority number is more important. The volume starts at 0 so the
            // gain fade brings the voice in.
            s.priority = 16;
            s.transform.SetParent(Set, false);
            s.spatialBlend = 0f;                         // everywhere at the same level
            s.loop = true;
            s.playOnAwake = false;
            s.volume = 0f;
            return s;
        }
        private void CueBegin()
        {
            // _cueNone latches once the clips are found missing, and CueStrike does not clear it,
            // so the load is not tried again.
            if (_cueA != null || _cueNone) return;
            bool any = false;
            for (int s = 0; s < 6; s++)
            {
                _cueClips[s] = Resources.Load<AudioClip>(
                    "Music/dam_entrance_" + (s + 1));
                any = any || _cueClips[s] != null;
            }
            int at = CueStageNow();
            while (at > 0 && _cueClips[at] == null) at--;
            if (!any || _cueClips[at] == null)
            {
                _cueNone = true;
                Log("no Music/dam_entrance_1 .. 6 yet: the way in has no cue");
                return;
            }
            Music(null, 0f, 1.5f);           // the surface score's side let go of the player
            _cueA = CueVoice("Score · the entrance (a)");
            _cueB = CueVoice("Score · the entrance (b)");
            _cueStage = at;
            _cueNext = -1;
            _cueTop = false;
            _cueA.clip = _cueClips[at];
            _cueA.Play();
            _cueLevel = CueLevel[at];
            _cueGain = 0f;
            _cueGainTo = 1f;
            // The gain goes from 0 to 1 at a third per second, so the fade-in takes 3 s.
            _cueGainRate = 1f / 3f;
            Log("the entrance's cue: in on loop " + (at + 1) + " of " + 6);
        }
        // The cue goes to its height once the door is shutting behind him.
        private void CueToTop()
        {
            // This only raises the _cueTop flag, and a second call changes nothing.
            if (_cueA == null || _cueTop) return;
            _cueTop = true;
            Log("the entrance's cue to its height: the door is shutting behind him");
        }
        // The whole cue faded out over the given seconds.
        private void CueEnd(float seconds)
        {
            if (_cueA == null || _cueGainTo <= 0f) return;
            _cueGainTo = 0f;
            // The rate is the present gain over the seconds, so the fade ends on time. For
            // example, a gain of 0.8 over 2 s falls 0.4 a second; the floors keep the rate above
            // zero and the time at least 0.05 s.
            _cueGainRate = Mathf.Max(0.001f, _cueGain) / Mathf.Max(0.05f, seconds);
            Log("the entrance's cue cut (" + seconds.ToString("0.0") + " s)");
        }
        /// <summary>
        /// The voices are destroyed and their state reset, but the loaded clips and _cueNone are
        /// kept.
        /// </summary>
        private void CueStrike()
        {
            // The voices are destroyed.
            if (_cueA != null) Object.Destroy(_cueA.gameObject);
            if (_cueB != null) Object.Destroy(_cueB.gameObject);
            _cueA = _cueB = null;
            _cueStage = _cueNext = -1;
            _cueTop = false;
            _cueGain = _cueGainTo = 0f;
        }
        #endregion
    }
    
}
