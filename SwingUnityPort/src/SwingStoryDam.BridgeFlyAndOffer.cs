/*
 * Runs two chapters of the dam story: the escape across the bridge and the flight that follows it,
 * which ends with his chopper's offer. Each Enter method sets up its chapter. Each Tick method
 * runs per frame and returns the next step value. LineBridge, ButtonBridge and WhereBridge return
 * prompt text, a button hint and a world marker, and all three stay silent until the SPEED grant's
 * callback sets _speedCard. The flight chapter moves _offer through 0 (waiting), 1 (chopper
 * alongside), 2 (scene playing), 3 (choice) and 4 (decided). WatchOffer reuses BeginOffer with
 * _watchOffer set, so OfferTick ends that path through EndWatchOffer and never through Decided.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryDam : MonoBehaviour
    {
        /// <summary>
        /// Sets up the bridge chapter. It clears the speed flags, opens the bridge and
        /// searchlights, garrisons the yard once, sends every live chopper to chase and queues the
        /// SPEED grant. Until that grant's callback runs, the bridge's prompt methods return
        /// nothing.
        /// </summary>
        void EnterBridge()
        {
            _speedCard = false;
            _sprint = false;
            PlayerPrefs.SetInt(FightsKey, 1);
            YardToBridge();
            SwingAbilityWheel.Refuse = null;
            if (SwingDam.Built) { SwingDam.HoldBridgeOpen(true); SwingDam.SetSearchlights(true);
                // The lambda is read later on each searchlight update, so the lights follow the
                // motor while it exists and fall back to the island end of the bridge.
                SwingDam.SearchlightTarget = () => _motor != null ? _motor.transform.position : SwingDam.BridgeIslandEnd; }
            Horns();
            if (SwingDam.Built) { SwingDam.GateAuto = false; SwingDam.GateOpen(true); }
            // _ready makes Garrison run only on the first entry; StrikeEscape clears it, so a
            // restarted escape garrisons again.
            if (!_ready)
            {
                _ready = true;
                if (!SwingArmy.Active) Garrison();
            }
            EndHold("he's at the bridge");
            AlarmOnHim();
            // FIRE is the only key checked, but FIRE and ELECTRIC are given together, so both are
            // handed out once and saved in a single write.
            if (!SwingAbilityWheel.StoryHas("FIRE"))
            {
                SwingAbilityWheel.StoryGive("FIRE"); SwingAbilityWheel.StoryGive("ELECTRIC");
                PlayerPrefs.Save();
            }
            Bark("dam_blue_choppers", "Get the choppers up.", Bridge);
            // scrammed is true if any live chopper is already police, and it is passed to Choppers
            // as its second argument, the same argument Opposition sets to true when it wants
            // police choppers.
            bool scrammed = false;
            foreach (var c in _choppers) if (c != null && !c.Down && c.police) scrammed = true;
            Choppers(2, scrammed);
            foreach (var c in _choppers)
                if (c != null && !c.Down) { c.focus = null; c.plan = SwingStoryDamChopper.Plan.Chase; c.topSpeed = YardOutDeck; }
            // The callback runs only when the grant finishes; until then LineBridge, ButtonBridge
            // and WhereBridge all return early.
            SwingPowerGrant.Grant("SPEED", "YOUR DNA IS STILL CHANGING",
                () => _speedCard = true);
            Music("dam_escape", 0.6f, 1.5f);
        }

        /// <summary>
        /// Returns Fly when any of three tests passes and Bridge otherwise. The tests are: he is
        /// crossing the gap and is past the run gap; he is within 42 flat units of the city end; or
        /// he stands on non-island land past the run gap within 140 units of the city end. It also
        /// clears the army off the deck.
        /// </summary>
        int TickBridge(Vector3 me)
        {
            // _sprint latches, so the louder music and the log fire once per bridge entry, the
            // first frame super speed is on after the card.
            if (_speedCard && !_sprint && SwingAbilityWheel.SuperSpeedActive)
            {
                _sprint = true;
                Music("dam_escape", 0.85f, 0.6f);
                Log("SPEED on: the sprint");
            }
            int next = Bridge;
            if (_motor.CrossingBridgeGap && SwingDam.PastRunGap(me)) next = Fly;
            else if (Flat(me - SwingDam.BridgeCityEnd) < 42f) next = Fly;
            else if (SwingOcean.IsLand(me.x * U, me.z * U)
                  && !SwingDam.IsIsland(me.x * U, me.z * U)
                  && SwingDam.PastRunGap(me)
                  && Flat(me - SwingDam.BridgeCityEnd) < 140f) next = Fly;
            // && binds tighter than ||, so reaching Fly clears the army on its own. The distance
            // test instead needs him more than 60 units along the island-to-city deck axis and no
            // figure seen; for example, 70 units along with nothing seen clears it, 50 units does
            // not.
            if (SwingArmy.Active)
            {
                if (next == Fly || Vector3.Dot(Flatten(me - SwingDam.BridgeIslandEnd),
                    Flatten(SwingDam.BridgeCityEnd - SwingDam.BridgeIslandEnd).normalized) > 60f && !SwingArmy.FigureSeen())
                {
                    // Any exception is routed to Oops, so a failure here still lets the step
                    // return next.
                    try
                    {
                        StrikeYard();
                        SwingArmyQuiet.On();
                        SwingArmy.ClearUnseen();
                        Debug.Log("[SWING] army · the army cleared down the deck, each body when he can't see it");
                    }
                    catch (System.Exception e)
                    {
                        Oops("clearing the army on the bridge", e);
                    }
                }
            }
            return next;
        }

        string LineBridge(Vector3 me)
        {
            if (!_speedCard) return null;
            return "BOOST UP THE RAMP";
        }

        /// <summary>
        /// The boost prompt shows only with the speed card, super speed active, no wheel lesson
        /// running and BoostMove not yet done. Holding the boost for more than one second writes
        /// the done key and hides the prompt.
        /// </summary>
        bool ButtonBridge(out string key, out string what)
        {
            key = what = null;
            if (!_speedCard || !SwingAbilityWheel.SuperSpeedActive || SwingWheelLesson.Running
             || Did(BoostMove)) return false;
            if (_motor != null && _motor.BoostActive)
            {
                // Unscaled time keeps the one-second hold the same length in real seconds whatever
                // the time scale.
                _boostT += Time.unscaledDeltaTime;
                if (_boostT > 1f)
                {
                    PlayerPrefs.SetInt("swing.story.did." + BoostMove, 1);
                    PlayerPrefs.Save();
                    OutLog("lesson · the boost done");
                    return false;
                }
            }
            // Wording follows the input device: a trigger on a pad, the mouse button otherwise.
            key = SwingPrompt.Pad ? "HOLD RT" : "HOLD LEFT CLICK";
            what = "SPEED BOOST";
            return true;
        }
        /// <summary>
        /// Places the marker 3 units above the run's landing, with its floor at the landing itself;
        /// nothing is shown before the speed card or during a wheel lesson.
        /// </summary>
        bool WhereBridge(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column)
        {
            at = floor = Vector3.zero; label = null; column = true;
            if (!_speedCard || SwingWheelLesson.Running) return false;
            Vector3 land = SwingDam.RunLanding;
            at = land + Vector3.up * 3f;
            floor = land;
            label = "CLEAR THE GAP";
            return true;
        }

        /// <summary>
        /// Runs each frame of the escape. It steps the garrison only on the bridge and does one
        /// timed sweep that vanishes living men whose point 8 units above the anchor is hidden from
        /// view. Setting _vanishAt to -1 stops the sweep from repeating.
        /// </summary>
        void UpdateEscape()
        {
            if (_step == Bridge) StepGarrison(false);
            if (_vanishAt > 0f && Time.time > _vanishAt && Director())
            {
                _vanishAt = -1f;
                foreach (var m in _men)
                    if (m != null && !m.Dead
                        && SwingBystanders.HiddenFromView(m.anchor + Vector3.up * 8f))
                        _dir.Vanish(m);
            }
            // Walks backwards so RemoveAt does not shift an entry that has not been checked yet.
            for (int i = _choppers.Count - 1; i >= 0; i--) if (_choppers[i] == null) _choppers.RemoveAt(i);
        }

        /// <summary>
        /// Undoes the escape. Choppers are released and the list emptied, and each staged man is
        /// put back at his recorded home. A man whose body is seen while the army is not covered
        /// walks off; every other man vanishes. The bridge, lights and gate return to their resting
        /// state.
        /// </summary>
        void StrikeEscape()
        {
            foreach (var c in _choppers) if (c != null) c.Release();
            _choppers.Clear();
            _padChopper = null;
            _choppersDown = 0;
            _posts.Clear(); _ready = false; _holdFire = false; _byReach = false;
            SwingDam.DishIsGround = false;
            if (Director() && _men.Count > 0)
            {
                bool quiet = !SwingArmy.Covered;
                foreach (var m in _men)
                    if (m != null)
                    {
                        // _menHome holds the first position StageCityMen recorded, so a man staged
                        // several times still returns to his original spot.
                        if (_menHome.TryGetValue(m, out var home)) { m.sx = home.x; m.sz = home.y; }
                        if (quiet && _dir.SeenBody(m)) m.leaving = true;
                        else _dir.Vanish(m);
                    }
                _dir.RespawnOpponents(quiet);
            }
            _men.Clear(); _menHome.Clear();
            SwingOpponentAI.CrookAlarm = false;
            StrikeHorns();
            if (SwingDam.Built)
            {
                SwingDam.HoldBridgeOpen(false);
                SwingDam.SearchlightTarget = null; SwingDam.SetSearchlights(false);
            }
            SwingDam.GateAuto = true;
            _speedCard = _sprint = false;
            _vanishAt = -1f;
        }

        /// <summary>
        /// During a watched offer the chosen side replaces the story's Villain, so the scene can be
        /// shown either way without changing the story.
        /// </summary>
        bool OfferVillain => _watchOffer ? _watchVillain : Villain;

        /// <summary>
        /// Resets every offer field before the FLIGHT grant. Its callback records when the card
        /// came, then launches him and brings in the opposition, and TickFly does nothing until
        /// that point.
        /// </summary>
        void EnterFly()
        {
            _flyCard = false; _launched = false; _offer = 0; _retreated = false; _killing = false;
            _his = null; _flyCardAt = 0f;
            HoverLessonBegin();
            PlayerPrefs.SetInt(FightsKey, 1);
            if (SwingDam.Built)
            {
                SwingDam.HoldBridgeOpen(false); SwingDam.SearchlightTarget = null;
                SwingDam.GateAuto = true;
            }
            SwingPowerGrant.Grant("FLIGHT", "YOUR DNA IS CHANGING AGAIN",
                () => { _flyCard = true; _flyCardAt = Time.time; Launch(); Opposition(); });
        }

        /// <summary>
        /// _launched makes the launch happen once. On a non-kinematic body it keeps 30% of the
        /// horizontal speed and sets 38 upward; for example, (20, -5, 10) becomes (6, 38, 3).
        /// </summary>
        void Launch()
        {
            if (_launched || _motor == null) return;
            _launched = true;
            SwingAbilityWheel.Reselect("FLIGHT");
            var rb = _motor.GetComponent<Rigidbody>();
            if (rb != null && !rb.isKinematic)
            {
                _motor.LeaveGroundForImpulse();
                rb.linearVelocity = new Vector3(rb.linearVelocity.x * 0.3f, 38f, rb.linearVelocity.z * 0.3f);
                if (_motor.Flying) _motor.FlightAlongVelocity();
            }
            _motor.ClearFall();
            SwingSfx.Scene("speed_burst", _motor.transform.position, 1f, 10f, 22000f);
            SwingSfx.Scene("cloud_burst", _motor.transform.position + Vector3.up * 3f, 0.8f, 20f, 22000f);
            SwingTimeOfDay.FlashSky(0.25f);
            Log("FLIGHT: up into the storm");
        }

        /// <summary>
        /// Stages the side he is not on. As hero: three non-police choppers circling at 34 and nine
        /// men around him. As villain: the remaining non-police choppers flee away from him, two
        /// crimes raise his wanted level, and three police choppers circle.
        /// </summary>
        void Opposition()
        {
            if (_motor == null) return;
            Vector3 me = _motor.transform.position;
            if (!Villain)
            {
                Choppers(3, false);
                foreach (var c in _choppers)
                    if (c != null && !c.Down && !c.police)
                    { c.focus = null; c.plan = SwingStoryDamChopper.Plan.Circle; c.topSpeed = 34f; }
                StageCityMen(9, me);
                Log("THE OPPOSITION (hero): the blue man's militia — 3 choppers, his men, his vans");
            }
            else
            {
                foreach (var c in _choppers)
                    if (c != null && !c.Down && !c.police) c.Escape(c.Position - me);
                SwingWanted.Crime(OgSurgeLen, "officer killed (the dam)", me);
                SwingWanted.Crime(0.5f, "officer hurt (the dam)", me);
                Choppers(3, true);
                foreach (var c in _choppers)
                    if (c != null && !c.Down && c.police)
                    { c.focus = null; c.plan = SwingStoryDamChopper.Plan.Circle; c.topSpeed = 34f; }
                Log("THE OPPOSITION (villain): the police — wanted " + SwingWanted.Stars + " stars, 3 police choppers");
            }
            Music("dam_escape", 0.7f, 1.5f);
        }

        /// <summary>
        /// Counts choppers still in the fight: not down, gone or escaping, on the opposing side
        /// (police only when he is the villain), and not his own chopper. TickFly starts the offer
        /// from this count.
        /// </summary>
        int Opposing()
        {
            int n = 0;
            foreach (var c in _choppers)
                if (c != null && !c.Down && !c.Gone
                    && c.plan != SwingStoryDamChopper.Plan.Escape
                    && c.police == Villain && c != _his) n++;
            return n;
        }

        /// <summary>
        /// Walks the director's opponents and stages up to count crooks at crime spots around him.
        /// It skips disabled men, van passengers, city crooks, men held by webs and men walking off
        /// whose corpse is still there.
        /// </summary>
        void StageCityMen(int count, Vector3 me)
        {
            if (!Director()) return;
            var all = _dir.Opponents;
            int staged = 0;
            for (int i = 0; i < all.Count && staged < count; i++)
            {
                var m = all[i];
                if (m == null || m.faction != "crook" || m.populationDisabled || m.vanPassenger || m.cityCrook || SwingCombatWeb.HeldCountFor(m) > 0) continue;
                if (m.leaving && !m.corpseRemoved) continue;
                bool alreadyHere = _men.Contains(m);
                // A man already staged is taken again only if alive and over 250 flat units away,
                // which pulls stragglers back toward him.
                bool recover = alreadyHere && !m.Dead && Flat(m.anchor / U - me) > 250f;
                // A removed corpse always passes this test, so the man is reused. Otherwise a new
                // man must be standing idle, and a man already staged passes only through the
                // recover case.
                if (!m.corpseRemoved && !recover && (alreadyHere || (m.state != "stand" || m.aiMode != "idle"))) continue;
                Vector3? spot = SwingOpponentDirector.CrimeSpot(me * U, 236.6f, 743.60004f);
                if (!spot.HasValue) continue;
                // Home is recorded only on the first staging, so later restagings never overwrite
                // where StrikeEscape will return him.
                if (!_menHome.ContainsKey(m)) _menHome[m] = new Vector2(m.sx, m.sz);
                Place(m, spot.Value / U, me);
                if (!alreadyHere)
                    _men.Add(m);
                staged++;
            }
            AlarmOnHim();
            Log(staged + " of his men on the streets round him");
        }

        /// <summary>
        /// Stays on Fly until the flight card. After it, each frame runs the hover lesson and the
        /// prompt, tops up the hero's men, and advances the offer by _offer. It returns Passed only
        /// from stage 4, once 3.5 seconds have passed after the decision.
        /// </summary>
        int TickFly(Vector3 me)
        {
            if (!_flyCard) return Fly;
            StepHoverLesson(me);
            FlyPrompt();

            if (!Villain && Time.time > _waveAt && _offer == 0)
            {
                // Every 16 to 22 seconds before the offer, fewer than six living men within 250
                // units brings in four more; for example, five nearby stages four, seven stages
                // none.
                _waveAt = Time.time + Random.Range(16f, 22f);
                int near = 0; foreach (var m in _men) if (m != null && !m.Dead && !m.corpseRemoved && Flat(m.anchor / U - me) < 250f) near++;
                if (near < 6) StageCityMen(4, me);
            }
            if (!Villain && _offer == 0)
                SwingOpponentAI.CrookAlarmSite = me * U;

            if (_choiceSettling) SettleChoice();

            switch (_offer)
            {
                case 0:
                    int spare = Opposing();
                    // The hero's offer starts when at most one opposing chopper remains. That
                    // chopper becomes his if it is usable; otherwise a new one is spawned. The
                    // villain's offer waits until none remain.
                    if (!Villain && spare <= 1)
                    {
                        foreach (var c in _choppers)
                            if (c != null && !c.Down && !c.police && !c.Burning
                                && c.plan != SwingStoryDamChopper.Plan.Escape) { _his = c; break; }
                        if (_his == null) _his = HisChopper(me);
                        BeginOffer();
                    }
                    else if (Villain && spare == 0)
                    {
                        _his = HisChopper(me);
                        BeginOffer();
                    }
                    break;
                case 1:
                case 2:
                    OfferTick(me);
                    break;
                case 3: TickChoice(); break;
                case 4:
                    // If he chose to kill, this waits for the chopper to be down or gone before
                    // deciding with 2; otherwise the chopper retreats and the chapter passes after
                    // the delay.
                    if (_killing)
                    {
                        if (_his == null || _his.Down || _his.Gone) { _killing = false; Decided(2); }
                    }
                    else
                    {
                        if (!_retreated) Retreat();
                        if (Time.time - _decidedAt > 3.5f) return Passed;
                    }
                    break;
            }
            return Fly;
        }

        /// <summary>
        /// Stage 1 keeps the chopper alongside and plays the scene once it is within 20 units of a
        /// point 1.2 above him, or after 14 seconds, if no card, wheel lesson or cutscene is in the
        /// way. If the chopper goes down first, the stage jumps to 4 with decision 3. Stage 2 waits
        /// for the scene to end; the villain then moves to the choice and the hero to decision 3.
        /// </summary>
        void OfferTick(Vector3 me)
        {
            if (_offer == 1)
            {
                if (_his == null || _his.Down)
                {
                    _offer = 4;
                    if (_watchOffer) { EndWatchOffer(); return; }
                    Decided(3);
                    return;
                }
                _his.plan = SwingStoryDamChopper.Plan.Alongside;
                // PlayOffer is last in the chain, so it is called only when every other test has
                // passed, and its true result is what moves the stage to 2.
                if ((((_his.Position - (me + Vector3.up * 1.2f)).magnitude < 20f) || Time.time - _offerAt > 14f)
                    && _card == null && !SwingWheelLesson.Running && !SwingCutscene.Playing && PlayOffer(me))
                    _offer = 2;
            }
            else if (_offer == 2 && !SwingCutscene.Playing)
            {
                if (_watchOffer) { EndWatchOffer(); return; }
                if (Villain)
                {
                    _offer = 3;
                    _choice.Begin();
                    _lineText = null;
                    return;
                }
                _offer = 4;
                Decided(3);
            }
        }

        /// <summary>
        /// Spawns the chopper 150 units out at a random bearing and 30 above him, facing him.
        /// Adding it to _choppers lets UpdateEscape prune it and StrikeEscape release it.
        /// </summary>
        SwingStoryDamChopper HisChopper(Vector3 me)
        {
            Vector3 site = me + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 150f;
            site.y = me.y + 30f;
            var hc = SwingStoryDamChopper.Make(Set, site, YawTo(site, me), false);
            hc.onDown = OnChopperDown;
            _choppers.Add(hc);
            Log("the blue man's own chopper comes in");
            return hc;
        }

        /// <summary>
        /// Marks the chopper as his and untakeable, brings it alongside and opens its door. The
        /// door figure, strap and light are built only once and reused by later offers; StepDoor
        /// places them straight away.
        /// </summary>
        void BeginOffer()
        {
            if (_his == null) return;
            _offer = 1;
            _offerAt = Time.time;
            HoverLessonDown();
            _his.his = true;
            _his.takeable = false;
            _his.topSpeed = YardOutDeck;
            _his.focus = null;
            _his.plan = SwingStoryDamChopper.Plan.Alongside;
            if (_his.Rig != null) _his.Rig.Open(1f);
            if (_blueDoor == null)
            {
                var shots = SwingCharacterSkin.Default();
                shots.outfitPreset = 48; shots.skinColor = "#B07A55"; shots.clothingColor = ""; shots.parts.Clear();
                _blueDoor = SwingActor.Create("The blue man (his door)", shots, _his.Position, 0f);
                _blueDoor.transform.SetParent(Set, true);
                _blueDoor.keepHeight = true;
                var line = new GameObject("His strap"); line.transform.SetParent(Set, false);
                _strap = line.AddComponent<LineRenderer>();
                _strap.positionCount = 2; _strap.useWorldSpace = true; _strap.widthMultiplier = 0.035f;
                _strap.material = new Material(Shader.Find("Sprites/Default"));
                _strap.startColor = _strap.endColor = new Color(0.12f, 0.12f, 0.13f);
                var hamLit = new GameObject("His door light"); hamLit.transform.SetParent(Set, false);
                _doorLight = hamLit.AddComponent<Light>();
                _doorLight.type = LightType.Point; _doorLight.range = 5f; _doorLight.intensity = 1.9f;
                _doorLight.color = new Color(0.72f, 0.84f, 1f); _doorLight.shadows = LightShadows.None;
            }
            StepDoor();
            Log("the last chopper is his: it pulls up alongside");
        }

        /// <summary>
        /// Destroys the door figure, strap and light once his chopper is gone or wrecked. Otherwise
        /// it stands the figure at the starboard doorway, or at fixed offsets on the chopper when
        /// there is no rig. It turns the left shoulder so the wrist reaches the hand-hold, and runs
        /// the strap from the hold to where the wrist ends up.
        /// </summary>
        void StepDoor()
        {
            if (_blueDoor == null) return;
            if (_his == null || _his.Gone || _his.Wrecked)
            {
                Object.Destroy(_blueDoor.gameObject); _blueDoor = null;
                if (_strap != null) Object.Destroy(_strap.gameObject); _strap = null;
                if (_doorLight != null) Object.Destroy(_doorLight.gameObject); _doorLight = null;
                return;
            }
            var rig = _his.Rig;
            var sill = rig != null ? rig.StarboardDoorway : null;
            Vector3 at, fwd, handAt;
            if (sill != null)
            {
                fwd = Flatten(sill.forward);
                // A doorway whose flattened forward is shorter than 0.1 (squared length 0.01) is
                // near vertical, so the chopper's right axis is used instead.
                fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : _his.transform.right;
                at = sill.position + sill.forward * (SwingHeliShape.SkidFore.x - 0.83f) + sill.up * -0.5769999f;
                handAt = sill.position + sill.up * (0.72f + 0.67f + 0.2f) + sill.forward * 0.05f;
            }
            else
            {
                var t = _his.transform;
                fwd = Flatten(t.right).normalized;
                at = t.TransformPoint(new Vector3(1.12f, -0.84f - 0.72f, 0.78f));
                handAt = t.TransformPoint(new Vector3(0.8f + 0.08f, 0.2f + 0.41f, 0.78f));
            }
            _doorAt = at;
            _blueDoor.transform.SetPositionAndRotation(at, Quaternion.LookRotation(fwd, Vector3.up));
            var rigBone = _blueDoor.Rig;
            Vector3 wristAt = handAt;
            if (rigBone != null && rigBone.BoneShoulderL != null && rigBone.BoneWristL != null)
            {
                Vector3 a = rigBone.BoneShoulderL.position;
                Vector3 y = rigBone.BoneWristL.position - a, x = handAt - a;
                // FromToRotation needs non-zero vectors, so a degenerate arm or a hand-hold on the
                // shoulder leaves the bone as it is.
                if (y.sqrMagnitude > 1e-06f && x.sqrMagnitude > 1e-06f)
                    rigBone.BoneShoulderL.rotation = Quaternion.FromToRotation(y, x) * rigBone.BoneShoulderL.rotation;
                wristAt = rigBone.BoneWristL.position;
            }
            if (_strap != null) { _strap.SetPosition(0, handAt); _strap.SetPosition(1, wristAt); }
            if (_doorLight != null)
                _doorLight.transform.position = at + fwd * 0.95f + Vector3.up * 2.25f;
        }

        /// <summary>
        /// Freezes him in the air when the film hold is not taken, and hides his renderers while
        /// saving their state for OfferOver. It builds ALONGSIDE (0 to 2.6 s) and THE DOOR (2.6 to
        /// 5.8 s), with the line at 3.1 s. The hero version adds GONE at 5.8 s, with the chopper
        /// sent off at 5.6 s. It returns true once the scene is started.
        /// </summary>
        bool PlayOffer(Vector3 me)
        {
            if (_his == null || SwingCutscene.Playing || _motor == null) return false;
            var rb = _motor.GetComponent<Rigidbody>();
            if (!_motor.FilmHoldBegin() && rb != null && !rb.isKinematic && !_motor.Grounded && !_motor.Seated)
            { rb.linearVelocity = Vector3.zero; rb.isKinematic = true; _froze = true; }
            _hid = _motor.GetComponentsInChildren<Renderer>(true);
            _hidWas = new bool[_hid.Length];
            for (int i = 0; i < _hid.Length; i++) { _hidWas[i] = _hid[i] != null && _hid[i].enabled; if (_hid[i] != null) _hid[i].enabled = false; }
            SwingCutscene.HidesHim = true;
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            Vector3 head = me + Vector3.up * 1.62f;
            bool villainOffer = OfferVillain;
            // The lambdas are read during playback, so the shots track the moving chopper. With no
            // chopper they point 12 units ahead of his head, and the door falls back to the
            // chopper.
            System.Func<Vector3> doorAt; System.Func<Vector3> ship = () => _his != null ? _his.Position : head + Vector3.forward * 12f;
            doorAt = () => _blueDoor != null ? _doorAt + Vector3.up * 1.35f : ship();
            shots.Add(new SwingCutscene.Shot { at = 0f, len = 2.6f, eye = head, look = ship(),
                fov = 38f, focusOn = ship, aperture = 5f, hand = 0.35f, note = "ALONGSIDE", lookOn = ship });
            shots.Add(new SwingCutscene.Shot { at = 2.6f, len = 3.2f, eye = head, look = doorAt(),
                fov = 20f, focusOn = doorAt, aperture = 3.2f, hand = 0.2f, note = "THE DOOR", lookOn = doorAt });
            string vo = villainOffer ? "dam_blue_teamup" : "dam_blue_notover";
            string line = villainOffer ? "You're impressive. We should team up." : "This isn't over.";
            var vc = Resources.Load<AudioClip>("VO/" + vo);
            cues.Add(new SwingCutscene.Cue { at = 3.1f, sound = true,
                act = () => { Sub("THE SHARK MAN", line, BlueC, vc != null ? vc.length : 2f); VoiceFromDoor(vc); } });
            if (!villainOffer)
            {
                shots.Add(new SwingCutscene.Shot { at = 5.8f, len = 3f, eye = head, look = ship(),
                    fov = 42f, focus = YardOutDeck, aperture = 7f, hand = 0.4f, note = "GONE", lookOn = ship });
                cues.Add(new SwingCutscene.Cue { at = 5.6f, act = () =>
                    { if (_his != null && _motor != null)
                      { _his.Escape(_his.Position - _motor.transform.position); _his.topSpeed = 45f; } } });
            }
            Music("dam_escape", 0.25f, 1f);
            SwingCutscene.Play("the blue man", shots, cues, lines,
                () => _motor != null ? _motor.transform.position + Vector3.up * 1.6f : head,
                OfferOver).Fades(0.2f, 0.25f).Exposed().EndStill(true);
            Log("THE BLUE MAN (" + (villainOffer ? "villain: the offer" : "hero: this isn't over") + ")");
            return true;
        }

        /// <summary>
        /// Creates a half-spatial voice source once under Set and moves it to the door figure's
        /// head before each line.
        /// </summary>
        void VoiceFromDoor(AudioClip c)
        {
            if (c == null || _blueDoor == null) return;
            if (_doorVoice == null)
            {
                _doorVoice = new GameObject("His voice (door)").AddComponent<AudioSource>();
                _doorVoice.priority = 0;
                _doorVoice.transform.SetParent(Set, false);
                _doorVoice.spatialBlend = 0.45f; _doorVoice.spread = 110f; _doorVoice.dopplerLevel = 0f;
                _doorVoice.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
                _doorVoice.minDistance = 12f; _doorVoice.maxDistance = 80f;
            }
            _doorVoice.transform.position = _blueDoor.Head;
            Speak(_doorVoice, c, 0.25f, 1f, 0f);
        }

        /// <summary>
        /// Runs as the scene's end callback. It restores each renderer to its saved state,
        /// unfreezes his body only if PlayOffer froze it, and turns the camera to his facing.
        /// </summary>
        void OfferOver()
        {
            if (_hid != null) { for (int i = 0; i < _hid.Length; i++) if (_hid[i] != null) _hid[i].enabled = _hidWas[i]; _hid = null; }
            SwingCutscene.HidesHim = false;
            if (_froze && _motor != null)
            {
                var rb = _motor.GetComponent<Rigidbody>();
                if (rb != null) { rb.isKinematic = false; rb.linearVelocity = Vector3.zero; }
                _motor.ClearFall();
            }
            _froze = false;
            var cam = Object.FindFirstObjectByType<SwingCameraRig>();
            if (cam != null && _motor != null) cam.SnapLook(_motor.FacingYaw, 0f);
            Music("dam_escape", 0.45f, 1.5f);
        }

        /// <summary>
        /// Returns the first reason a watched offer cannot start, checked in order, or an empty
        /// string when it can.
        /// </summary>
        static string WatchOfferBlocked()
        {
            if (SwingCutscene.Playing) return "a scene is playing";
            if (Running) return "the dam's chapter is on";
            if (_it != null && _it._watchOffer) return "it's on its way";
            if (SwingPlayerDamage.Dead) return "not while he's down";
            if (SwingDriver.Active || SwingBoats.AtHelm) return "not from a car or a helm";
            if (Object.FindFirstObjectByType<SwingPlayerMotor>() == null) return "no player";
            return "";
        }

        /// <summary>
        /// Starts the offer from the map without the chapter running. It spawns his chopper, then
        /// moves it 34 units out at 70 degrees right of his facing and 10 units up, so it starts
        /// close and to the side.
        /// </summary>
        static void WatchOffer(bool villain)
        {
            if (WatchOfferBlocked().Length > 0) return;
            var dam = It;
            if (!dam.FindHim()) return;
            dam._watchOffer = true;
            dam._watchVillain = villain;
            Vector3 me = dam._motor.transform.position;
            dam._his = dam.HisChopper(me);
            Vector3 dir = Quaternion.Euler(0f, dam._motor.FacingYaw + 70f, 0f) * Vector3.forward;
            dam._his.transform.position = me + dir * 34f + Vector3.up * 10f;
            dam.BeginOffer();
            Log("THE BLUE MAN (" + (villain ? "the offer" : "this isn't over") + "): to watch, from the map");
        }

        /// <summary>
        /// Returns _offer to 0 and sends the chopper away at 45 if it is still flying. Decided is
        /// never called, so story progress stays as it was.
        /// </summary>
        void EndWatchOffer()
        {
            _watchOffer = false;
            _offer = 0;
            if (_his != null && !_his.Down && _his.plan != SwingStoryDamChopper.Plan.Escape && _motor != null)
            {
                _his.Escape(_his.Position - _motor.transform.position);
                _his.topSpeed = 45f;
            }
            Music(null, 0f, 2f);
            Log("watched: his chopper away, nothing of the story moved");
        }
    }
}
