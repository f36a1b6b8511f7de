/*
 * Runs the hero's side of the bank job: it resets a run, rouses the crew, feeds reinforcements in
 * along routes, moves box 1138 through its states, turns a gun on a hostage, and builds walking
 * paths through the bank. StepHero is the per-frame dispatcher keyed on _part. In the Fight part
 * it calls StepRouse before StepThreat, then the box and board steps, and calls Cleared once no
 * crew remain. The box state _bx runs Drawer or Down, then Taking, then Carried, and back to Down
 * when the carrier lets go. StepTheBox, RunnerGo, NextRunner and TrackCarrier share _carrier,
 * _runnerAt, _runTries and _noRun. Paths are planned in the bank's local frame and turned into
 * world points with W as each point is added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBank : MonoBehaviour
    {
        /// <summary>
        /// Puts the fight, reinforcement and box state back to start values: no carrier or threat,
        /// the box at the vault mark in the drawer state, unit indices at -1, and the say queue
        /// emptied.
        /// </summary>
        private void ResetRun()
        {
            _carrier = _threat = null; _threatened = null;
            _roused = _moreSent = _hasBox = _leadOpen = _managerSaid = _caseDown = _soldierUp = _closing = false;
            _lost = _moreLeft = _swatLeft = _firstLeft = _firstCount = 0;
            _threatAt = _moreAt = _moreSince = _vaultT = _swatAt = _calmTill = 0;
            // _leftWas starts at -1 so the first crew count worked out in the Fight step always
            // differs from it and gets logged.
            _uSwat = _uTruck = -1; _leftWas = -1;
            _step = null;
            _boxAt = W(SwingJobBankSet.VaultMark); _bx = Bx.Drawer; _kept = false; _takeT = _runnerAt = _runSentAt = 0; _runTries = 0; _noRun.Clear();
            _crewBlow = false; _picked = 0;
            _sayQ.Clear(); QueueForget();
        }

        /// <summary>
        /// Always drops the film reference; it moves on only if the film part is still current and
        /// the job is on.
        /// </summary>
        private void FilmEnd()
        {
            _film = null;
            if (_part != Part.Film || !_on) return;
            // The part clock restarts before the Queue part begins, and the progress is saved.
            _t = 0; Go(Part.Queue); Save();
        }

        /// <summary>
        /// A crew member counts as up while alive and not removed, and either standing or held by
        /// no web.
        /// </summary>
        private static bool StillUp(SwingOpponent o)
            => o != null && !o.Dead && !o.corpseRemoved && (o.state == "stand" || SwingCombatWeb.HeldCountFor(o) <= 0);

        /// <summary>
        /// Counts living crew in the lobby-post, vault and second-wave groups; the truck group and
        /// those still on their way are not included.
        /// </summary>
        private int Inside => _hands.Living(_uPosts) + _hands.Living(_uVault) + _hands.Living(_uMore);

        private void Rouse(string why)
        {
            // One-shot, and ignored during the film and queue parts.
            if (_roused || _part == Part.Film || _part == Part.Queue) return;
            _roused = true;
            _hands.Free(_uPosts);
            _hands.Hold(_uVault, false);                        // the vault two
            // The first hostage threat can come ThreatAfter seconds after the crew open up.
            _threatAt = _t + ThreatAfter;
            Log("they open up: " + why);
        }
        private void StepRouse(Vector3 me)
        {
            if (_roused) return;
            // Three triggers, checked in order: the hero inside the bank once _calmTill has
            // passed, more than 20 s in the part whatever the calm, or a hit on any lobby or vault
            // crew member.
            if (_t >= _calmTill && SwingJobBankSet.Holds(me, 1f)) Rouse("he's inside");
            else if (_partT > 20f) Rouse("time");
            else if (_hands.AnyHit(_uPosts) || _hands.AnyHit(_uVault)) Rouse("one hit");
        }

        /// <summary>
        /// Works in two phases. While _firstLeft &gt; 0, the crew in the back come out first; after
        /// that, the second four are armed and sent.
        /// </summary>
        private void StepMore()
        {
            if (_firstLeft > 0)
            {
                // Tries at most one crew member every InLineReach seconds.
                if (_t < _moreAt) return;
                _moreAt = _t + InLineReach;
                for (int i = 0; i < 2; i++)
                {
                    // The starting way alternates with the count. With _firstLeft = 3 it tries way
                    // 1, then way 0; after one is sent the count is 2, so the next try starts at
                    // way 0.
                    int way = (_firstLeft + i) % 2;
                    var o = _hands.NextAt(_uPosts, W(SwingJobBankSet.WayInMarks[way]), false);
                    if (o != null)
                    {
                        Route(o, MoreWays[way], 22f);
                        _firstLeft--; _moreSince = _t;
                        Log($"one of the crew out of the back by way {way}, {_firstLeft} to come");
                        break;
                    }
                }
                // If no one has been sent for longer than ReinforceMost since _moreSince, the rest
                // are written off, so this phase cannot stall forever.
                if (_t - _moreSince > ReinforceMost) { Log($"no way out of the back out of his view, or nobody free: {_firstLeft} of them never came"); _firstLeft = 0; }
                return;
            }
            if (!_moreSent)
            {
                // The second wave waits until the crew are roused and the living lobby and vault
                // crew drop to 4 or fewer when _hero is set, or to 2 or fewer otherwise.
                if (!_roused || _hands.Living(_uPosts) + _hands.Living(_uVault) > (_hero ? 4 : 2)) return;
                _moreSent = true; _moreLeft = 4; _moreSince = _t;
                Log("the second four, from the stair hall and the loading room");
            }
            if (_moreLeft <= 0 || _t < _moreAt) return;
            // Sends at most one every 1.6 s.
            _moreAt = _t + 1.6f;
            for (int k = 0; k < 4; k++)
            {
                // k = 0 and 1 choose the two ways in from the entry marks; k = 2 and 3 choose ways
                // 2 and 3, from SwatFrom and SwatWays. With _moreLeft = 4 the order is 0, 1, 2, 3;
                // with _moreLeft = 3 it is 1, 0, 3, 2.
                int way = k < 2 ? (_moreLeft + k) % 2 : 2 + (_moreLeft + k) % 2;
                var o = _hands.NextAt(_uMore, W(way < 2 ? SwingJobBankSet.WayInMarks[way] : SwatFrom[way - 2]), false);
                if (o != null)
                {
                    Route(o, way < 2 ? MoreWays[way] : SwatWays[way - 2], 22f);
                    _moreLeft--; _moreSince = _t;
                    Log($"one more in by way {way}, {_moreLeft} to come");
                    break;
                }
            }
            if (_t - _moreSince > ReinforceMost) { Log($"no way in out of his view, or nobody free: {_moreLeft} of them never came"); _moreLeft = 0; }
        }

        /// <summary>
        /// Turns local waypoints into world points with W and hands them to _hands.Send at the
        /// given pace.
        /// </summary>
        private void Route(SwingOpponent o, Vector3[] local, float pace)
        {
            var path = new Vector3[local.Length];
            for (int i = 0; i < local.Length; i++) path[i] = W(local[i]);
            _hands.Send(o, path, pace);
        }

        private void StepRoutes() => _hands.Walks();

        private void StepHero(Vector3 me, float dt)
        {
            switch (_part)
            {
                case Part.Fight:
                    StepRouse(me); StepThreat(me);
                    // The rest of the Fight step is skipped once the job is no longer on.
                    if (!_on) break;
                    StepTheBox(dt); StepBoard();
                    // The remaining crew are: those living inside, those still in the back,
                    // second-wave crew still to come, a flat 4 for a second wave not yet sent, and
                    // the living truck crew. For example, 3 inside, none in the back, no wave sent
                    // and 1 in the truck gives 3+0+0+4+1 = 8. So the count reaches 0 only after
                    // the second wave has been sent.
                    int left = Inside + _firstLeft + _moreLeft + (_moreSent ? 0 : 4) + _hands.Living(_uTruck);
                    if (left != _leftWas)
                    {
                        _leftWas = left;
                        Log($"crew left {left} (lobby {_hands.Living(_uPosts)}, vault {_hands.Living(_uVault)}, second {_hands.Living(_uMore)} + {_moreLeft} to come{(_moreSent ? "" : ", not sent")}, {_firstLeft} still in the back, box 1138 {_bx})");
                    }
                    SwingHud.Count("job.bank.crew", "CREW", left, SwingUI.DangerC, 5);
                    SwingHud.Count("job.bank.people", "HOSTAGES", _people.Count - _lost, SwingUI.HeroC, 6);
                    // Priority of the hint: two or more hostages lost, then the box being carried,
                    // then the box on the truck, then the default.
                    Tell(_lost >= 2 ? "STOP THE ROBBERY. ONE MORE DEAD HOSTAGE FAILS IT."
                       : _bx == Bx.Carried ? "STOP THE MAN WITH BOX 1138."
                       : _bx == Bx.Aboard ? "BOX 1138 IS IN THEIR TRUCK. STOP THE ROBBERY."
                       : "STOP THE ROBBERY. KEEP BOX 1138 IN THE BANK.");
                    MarkLast();
                    SwingMarker.Post(W(V(0, 4.6f, -0.5f)), Name, SwingMarker.Kind.Story, null, true);
                    // The truck marker needs the carrier aboard and a truck root to place it on.
                    if (CarrierAboard && _truck != null && _truck.root != null)
                        SwingMarker.Post(_truck.root.position + Vector3.up * 3.6f, "BOX 1138", SwingMarker.Kind.Danger);
                    if (left == 0) Cleared();
                    break;
                case Part.Getaway: StepGetaway(me, dt); break;
                case Part.Box:
                    // Once the box is in hand, waits while FileUp holds, then finishes with
                    // TookBox.
                    if (_hasBox && FileUp) break;
                    if (_hasBox) { TookBox(); break; }
                    Tell("TAKE BOX 1138 BACK.");
                    SwingMarker.Post(_boxAt + Vector3.up * PickFor, "BOX 1138", SwingMarker.Kind.Story, null, true);
                    if (Press(me, _boxAt, TakeReach, "TAKE BOX 1138"))
                    {
                        _hasBox = true; _bx = Bx.His;
                        if (_case != null) _case.gameObject.SetActive(false);
                        SwingSfx.Scene("cloth_turn", _boxAt, 1f, 6f, 22000f);
                        BoxInHand();
                    }
                    break;
                case Part.Kept:
                    // Once closing, waits for the return film to end, shown by _returnFilm going
                    // null, then calls ReturnEnd.
                    if (_closing) { if (_returnFilm == null) ReturnEnd(); break; }
                    if (_partT < AtTheBox) break;
                    _closing = true;
                    { var m = ManagerIn(); if (m != null) { try { PlayEnd(m); } catch (Exception e) { Debug.LogException(e); _returnFilm = null; HeroDone(false); } } else HeroDone(false); }
                    break;
                case Part.Carry:
                    if (_closing) { if (_returnFilm == null) ReturnEnd(); break; }
                    Tell("RETURN BOX 1138 TO THE VAULT.");
                    var into = ManagerIn();
                    // The target is the manager's feet if the manager is in, otherwise the vault
                    // mark. A distance note shows only beyond 30 m.
                    Vector3 box = into != null ? into.Feet : W(SwingJobBankSet.VaultMark);
                    float d = Flat(me - box); string note = d > 30 ? SwingType.Metres(d) : null;
                    if (into != null)
                    {
                        SwingMarker.Post(into.Head + Vector3.up * 0.5f, "THE MANAGER", SwingMarker.Kind.Story, note, true);
                        if (Press(me, box, HandReach, "RETURN BOX 1138")) GiveBack(into);
                    }
                    else
                    {
                        SwingMarker.Post(box + Vector3.up * 2.2f, "THE VAULT", SwingMarker.Kind.Story, note, true);
                        if (Press(me, box, 2.2f, "PUT BOX 1138 BACK IN THE VAULT")) GiveBack(null);
                    }
                    break;
            }
        }

        /// <summary>
        /// Three outcomes. If the box never left, the part becomes Kept. If the carrier is aboard
        /// the truck, the getaway starts. Otherwise the box is lying somewhere, and the hero must
        /// pick it up.
        /// </summary>
        private void Cleared()
        {
            ThreatOff(); PeopleOut();
            // A take still in progress counts as the box never leaving; the state is set back to
            // Drawer.
            if (_bx == Bx.Drawer || _bx == Bx.Taking)
            {
                _bx = Bx.Drawer; _kept = true; _caseDown = true;
                Go(Part.Kept);
                Log($"the crew are down, {_lost} hostages lost: box 1138 never left the vault");
                return;
            }
            ManagerToVault(false);
            if (CarrierAboard) { Log($"the crew are down, {_lost} hostages lost: the box is in the armoured car"); GetawayBegin(); return; }
            Go(Part.Box); _bx = Bx.Down; _caseDown = true; Save();
            SwingJobs.Speak("ch3_bank_manager_thanks", "THE MANAGER", "Thank God. They made me open the vault.");
            Log($"the crew are down, {_lost} hostages lost");
        }
        private void MarkLast()
        {
            // Marks the last crew only once roused and with four or fewer inside. It skips the
            // carrier while he takes or holds the box, and the gunman on a hostage, since
            // StepThreat marks those.
            if (!_roused || Inside > 4) return;
            _up.Clear(); _hands.Up(_uPosts, _up); _hands.Up(_uVault, _up); _hands.Up(_uMore, _up); _hands.Up(_uTruck, _up);
            foreach (var o in _up)
                if (o != _carrier || (_bx != Bx.Carried && _bx != Bx.Taking))
                    if (o != _threat)
                        SwingMarker.Post(o.N[1].pos / U + Vector3.up * 1.1f, "CREW", SwingMarker.Kind.Danger);
            _up.Clear();
        }

        private void HeroDone(bool said)
        {
            // said is true when an ending line was already spoken; otherwise the colonel gets the
            // last word.
            if (!said) { var (line, who) = ColonelEnd(); SwingJobs.Speak(line, "THE COLONEL", who); }
            // All rewards turn on losing no hostage: help 2 against 1, XP 350 against 250, and
            // result 1 against 2.
            SwingMorality.Help(_lost == 0 ? 2f : 1f, "stopped the bank robbery");
            SwingGoals.Xp(_lost == 0 ? 350 : 250);
            SwingToast.Say("NEWS 6  ·  " + (_lost == 0 ? "ROBBERY STOPPED AT FIRST HARBOR TRUST. EVERY HOSTAGE OUT ALIVE, NOTHING TAKEN." : "HOSTAGES DEAD AT FIRST HARBOR TRUST. THE ROBBERY IS OVER, NOTHING TAKEN."), SwingToast.Rank.Info);
            KeepTheAnswer();
            SwingJobs.Done(Key, _lost == 0 ? 1 : 2, AtTheBox);
            SwingSfx.Ui("finish");
            Log($"done, the hero's: {_lost} lost, {_t:0} s, the box {(_picked == 1 ? "opened" : "sealed")}{(_gotAway ? ", taken back off the armoured car" : "")}, {(_kept ? "never out of the vault" : said ? "back to the manager" : "back in the vault")}");
            End();
        }

        private void StepThreat(Vector3 me)
        {
            // Does nothing until the crew are roused.
            if (!_roused) return;
            if (_threat != null)
            {
                // The threat is dropped if the gunman is no longer up, the hostage is gone or
                // down, or the hero comes within ThreatReach of the gunman. The next one may come
                // 14 s later.
                if (!StillUp(_threat) || _threatened == null || _threatened.Down
                    || Flat(_threat.N[1].pos / U - me) < ThreatReach) { ThreatOff(); _threatAt = _t + 14f; return; }
                _threat.hunts = Aim(_threatened);
                var hp = PersonFor(_threatened);
                // Health bar fraction is 1 - hits/5, clamped; for example, 2 hits gives 0.6. It is
                // -1 when the hostage has no record.
                float health = hp != null ? 1f - Mathf.Clamp01(hp.hits / 5f) : -1f;
                SwingMarker.Post(_threatened.Head + Vector3.up * 0.6f, "HOSTAGE IN DANGER", SwingMarker.Kind.Danger, null, true, health);
                SwingMarker.Post(_threat.N[1].pos / U + Vector3.up * 1.1f, "CREW", SwingMarker.Kind.Danger);
                return;
            }
            if (_t < _threatAt) return;
            // Between threats, scans every 2 s.
            _threatAt = _t + 2f;
            // Only lobby-post and second-wave crew can threaten; vault and truck crew cannot.
            _up.Clear(); _hands.Up(_uPosts, _up); _hands.Up(_uMore, _up);
            SwingOpponent by = null; SwingActor who = null; float best = float.MaxValue;
            foreach (var o in _up)
            {
                if (o == _carrier) continue;
                Vector3 head = o.N[1].pos / U;
                // A gunman within 7.5 m of the hero is skipped.
                if (Flat(head - me) < 7.5f) continue;
                foreach (var p in _people)
                {
                    if (p.a == null || p.a.Down || p.a.ghost) continue;
                    float d = Flat(p.a.Feet - head);
                    // Picks the closest gunman and hostage pair that is farther apart than 4.2 m
                    // and has a line of sight.
                    if (d < best && d > 4.2f && SwingBullets.GunnerLOS(o, Aim(p.a), false)) { best = d; by = o; who = p.a; }
                }
            }
            if (by == null) return;
            _threat = by; _threatened = who;
            _threat.hunts = Aim(who);
            // The plea is spoken 60% of the time.
            if (UnityEngine.Random.value < 0.6f) SwingJobs.Speak("ch3_bank_teller_please", "A HOSTAGE", "Please. Please, just let us go.");
            Log($"a gun turned on {who.name}");
        }
        private void ThreatOff()
        {
            if (_threat != null) _threat.hunts = null;
            _threat = null; _threatened = null;
        }

        /// <summary>
        /// Multiplies by U, the reverse of the / U used on opponent positions, and then lowers the
        /// point by 1.5.
        /// </summary>
        private static Vector3 Aim(SwingActor a) => a.Body * U - Vector3.up * 1.5f;

        /// <summary>
        /// Gives the box state each part begins with; any other part starts with the box in the
        /// drawer.
        /// </summary>
        private static Bx BoxAsStepBegan(Part p)
            => p == Part.Getaway ? Bx.Aboard : p == Part.Carry ? Bx.His : p == Part.Box ? Bx.Down : Bx.Drawer;
        private static Vector3 DrawerStand => W(SwingJobBankSet.BoxMark);
        private static Vector3 FeetOf(SwingOpponent o) => o.anchor / U;
        /// <summary>
        /// Able means the man can act for the box. Lets means a carrier has dropped it: gone, dead,
        /// ragdolled or held. A van passenger is not Able, but Lets does not count him as letting
        /// go.
        /// </summary>
        private static bool Able(SwingOpponent o) => o != null && !o.Dead && !o.corpseRemoved && !o.vanPassenger && SwingCombatWeb.HeldCountFor(o) == 0;
        private static bool Lets(SwingOpponent o) => o == null || o.Dead || o.corpseRemoved || o.state == "ragdoll" || SwingCombatWeb.HeldCountFor(o) > 0;
        private void StepTheBox(float dt)
        {
            switch (_bx)
            {
                case Bx.Drawer: case Bx.Down:
                    Vector3 here = _bx == Bx.Drawer ? DrawerStand : _boxAt;
                    var o = _carrier;
                    // With no able carrier, a dropped one is cleared and the next runner waits at
                    // least 3 s. Runners are picked only once the crew are roused, retried every
                    // second.
                    if (!Able(o))
                    {
                        if (o != null) { Log($"the man for the box is out of it, box 1138 {_bx}"); _carrier = null; _runnerAt = Mathf.Max(_runnerAt, _t + 3f); }
                        if (_t >= _runnerAt && _roused) { _runnerAt = _t + 1f; RunnerGo(NextRunner(here)); }
                        break;
                    }
                    // The take starts when he is standing within AtTheBox on the flat and 1.6
                    // vertically. He is pinned and held in place while he works.
                    if (o.state == "stand" && Flat(FeetOf(o) - here) < AtTheBox && Mathf.Abs(FeetOf(o).y - here.y) < 1.6f)
                    {
                        _fromDrawer = _bx == Bx.Drawer; _bx = Bx.Taking; _takeT = 0f;
                        o.armyGo = null; o.armyPin = true; _hands.Hold(o, true);
                        if (_fromDrawer)
                        {
                            SwingJobBankSet.SetDrawer(true, false);
                            SwingSfx.Scene("impact_metal", W(SwingJobBankSet.BoxMark + V(0, 1.35f, 1)), 0.55f, 10f, 22000f);
                        }
                        Log(_fromDrawer ? "one of them at drawer 1138, working it out" : "one of them stooping for box 1138");
                    }
                    else if (o.state == "stand" && o.armyGo == null && _t - _runSentAt > 1f)
                    {
                        // A standing man with no orders more than 1 s after the last send is sent
                        // again. RunnerGo resets the tries for a new man, so the fourth stall bars
                        // him and frees the slot at once.
                        if (++_runTries > 3) { _noRun.Add(o); _carrier = null; _runnerAt = _t; Log("the man for the box can't get to it: another goes"); break; }
                        RunnerGo(o);
                    }
                    break;

                case Bx.Taking:
                    var c = _carrier;
                    Vector3 into = _fromDrawer ? DrawerStand : _boxAt;
                    // The take aborts if the carrier can't act, stops standing, or drifts beyond
                    // AtTheBox + 0.6. The extra 0.6 gives slack over the start radius. The box
                    // goes back to where it was, and a new runner may go after 3 s.
                    if (!Able(c) || c.state != "stand" || Flat(FeetOf(c) - into) > AtTheBox + 0.6f)
                    {
                        _bx = _fromDrawer ? Bx.Drawer : Bx.Down;
                        if (c != null && !c.Dead) { _hands.Hold(c, false); c.armyPin = false; }
                        if (!Able(c)) _carrier = null;
                        _runnerAt = _t + 3f;
                        Log($"stopped at box 1138: it's {(_fromDrawer ? "still in the drawer" : "still on the floor")}");
                        break;
                    }
                    _takeT += dt;
                    SwingMarker.Post(c.N[1].pos / U + Vector3.up * 1.1f, "AT BOX 1138", SwingMarker.Kind.Danger);
                    // The drawer takes 3.5 s; the floor takes PickFor.
                    if (_takeT >= (_fromDrawer ? 3.5f : PickFor)) Taken(c);
                    break;

                case Bx.Carried: TrackCarrier(); break;
            }
        }

        private void Taken(SwingOpponent o)
        {
            // From here the box's spot follows the carrier's floor point.
            _bx = Bx.Carried; _boxAt = Floor(o.N[1].pos / U);
            DropCase(_boxAt); _caseDown = false; StepCase(0f);
            _hands.Hold(o, false); o.armyPin = false;
            if (_fromDrawer) Say("ch3_bank_lead_go", "THE CREW", "That's it. Police are stacking up. Get out of here.");
            // He runs for the armoured car only when the route is fine and the truck is home, not
            // driven, and parked.
            if (_routeOk && TruckAtHome && !_truck.driven && _ga == Ga.Parked)
            {
                _hands.Send(o, PathOut(SwingJobBankSet.Local(FeetOf(o))), 24f);
                _truck.SetDoors(1.32f, 1.32f);
                Log($"box 1138 {(_fromDrawer ? "out of the drawer" : "off the floor")}: he runs for the armoured car");
            }
            else Log($"box 1138 {(_fromDrawer ? "out of the drawer" : "off the floor")}: no truck to run for, he fights with it");
        }

        private void TrackCarrier()
        {
            var o = _carrier;
            // A carrier lost from tracking leaves the box down at its last spot.
            if (o == null) { _bx = Bx.Down; _caseDown = true; return; }
            // While he rides in the van, nothing is updated; the box goes with the truck.
            if (o.vanPassenger) return;
            // After the corpse is removed, the last tracked spot is kept.
            if (!o.corpseRemoved) _boxAt = Floor(o.N[1].pos / U);
            // When he lets go, the box lies where he was last tracked. A living carrier goes on
            // _noRun so NextRunner never picks him again.
            if (Lets(o)) { _bx = Bx.Down; _caseDown = true; _runnerAt = _t + 3f; if (o != null && !o.Dead) _noRun.Add(o); _carrier = null; Vector3 l = SwingJobBankSet.Local(_boxAt); Log($"box 1138 out of his hands where he fell, ({l.x:0.0}, {l.z:0.0}) in the bank's frame"); return; }
            SwingMarker.Post(o.N[1].pos / U + Vector3.up * 1.1f, "BOX 1138", SwingMarker.Kind.Danger);
        }
        private void RunnerGo(SwingOpponent o)
        {
            if (o == null) return;
            if (o != _carrier) _runTries = 0;
            _carrier = o; _hands.Hold(o, false); o.armyPin = false;
            // Heads for the floor spot if the box is down, otherwise the drawer stand.
            Vector3 go = _bx == Bx.Down ? _boxAt : DrawerStand;
            _hands.Send(o, PathIn(SwingJobBankSet.Local(FeetOf(o)), SwingJobBankSet.Local(go)), 24f);
            _runSentAt = _t;
            Log($"one of them goes for box 1138 ({(_bx == Bx.Down ? "on the floor" : "in the drawer")}), {Flat(FeetOf(o) - go):0} m off");
        }
        private SwingOpponent NextRunner(Vector3 to)
        {
            // Picks the nearest crew member on the flat among the vault, lobby and second-wave
            // groups. He must be able, have no orders, not be the gunman on a hostage, and not be
            // barred. Ties keep the first found, because the comparison is strict.
            _up.Clear(); _hands.Up(_uVault, _up); _hands.Up(_uPosts, _up); _hands.Up(_uMore, _up);
            SwingOpponent by = null; float d0 = float.MaxValue;
            foreach (var o in _up)
                if (o != _threat && !_noRun.Contains(o) && o.armyGo == null && Able(o))
                {
                    float d = Flat(FeetOf(o) - to);
                    if (d < d0) { d0 = d; by = o; }
                }
            _up.Clear();
            return by;
        }

        /// <summary>
        /// Sorts a local-frame point into bands along z. The back court is tested first, so it wins
        /// over band 2. For example, (5, 0, 14) is zone 1, but (20, 0, 14) is zone 0 since |x| ≥
        /// 15.
        /// </summary>
        private static int Zone(Vector3 l)
        {
            if (l.z >= 21.9f && Mathf.Abs(l.x) < 12f) return l.x <= 0.2f ? 3 : 4;   // the back court past the doors
            if (l.z >= 17.15f) return 2;
            if (l.z >= 12.4f && Mathf.Abs(l.x) < 15f) return 1;
            return 0;                                       // the lobby, and the street outside it
        }
        private List<Vector3> PathIn(Vector3 from, Vector3 to)
        {
            var path = new List<Vector3>(12);
            var at = from;
            // Starts on the far left or right sides first step in toward the middle, so the zone
            // walk starts from a central point.
            if (from.x < -15 && from.z < 9.2f) { Leg(path, ref at, V(-18.4f, 0, ServedFor)); Leg(path, ref at, V(-14.2f, 0, 3.9f)); }
            else if (from.x < -15) { Leg(path, ref at, V(-17, 0, 10.7f)); Leg(path, ref at, V(-13.4f, 0, 10.7f)); }
            else if (from.x > 15.2f && from.z >= RunPace) Leg(path, ref at, V(16.2f, 0, 19.3f));
            else if (from.x > 15.2f) Leg(path, ref at, V(WallLie, 0, from.z < 8 ? 5f : 11f));

            // Points far to either side, past the far end, or behind z = 0 count as the back.
            // Points with x > 15.2 and z ≥ RunPace count as the dock. Both have their target zone
            // capped at 2.
            bool toBack = Mathf.Abs(to.x) > 24f || to.z > 29f || to.z < 0f;
            bool toDock = to.x > 15.2f && to.z >= RunPace;
            int from0 = Zone(at), to0 = toBack || toDock ? 2 : Zone(to);
            // Going up, each Spine zone is walked in order; going down, each is walked in reverse.
            // For example, zone 0 to 2 runs Spine[0] then Spine[1], and zone 2 to 0 runs Spine[1]
            // reversed then Spine[0] reversed.
            for (int z = from0; z < to0; z++) foreach (var p in Spine[z]) Leg(path, ref at, p);
            for (int z = from0 - 1; z >= to0; z--) for (int k = Spine[z].Length - 1; k >= 0; k--) Leg(path, ref at, Spine[z][k]);

            if (toBack || toDock)
            {
                // The back and the dock are reached through the hall and round the pillars.
                Leg(path, ref at, V(11f, 0, 19.3f));
                Leg(path, ref at, V(16.2f, 0, 19.3f));
            }
            if (toBack)
            {
                Leg(path, ref at, V(18.75f, 0, 27f));
                Leg(path, ref at, SwingJobBankSet.BackMark);
                // Only destinations with x > 22 take the extra corner point.
                if (to.x > 22f) Leg(path, ref at, V(27f, 0, 30.3f));
            }
            Leg(path, ref at, to);
            return path;
        }
        private static void Leg(List<Vector3> path, ref Vector3 at, Vector3 p)
        {
            // When both ends lie in the band 17.2 < z < 21.5 and cross x = -7.4, three detour
            // points are added in the direction of travel before the target.
            if (at.z > 17.2f && at.z < 21.5f && p.z > 17.2f && p.z < 21.5f && at.x < -7.4f != p.x < -7.4f)
                foreach (var c in p.x > at.x
                    ? new[] { V(-9.3f, 0, 16.8f), V(-6.6f, 0, 16.8f), V(-5.6f, 0, 18.4f) }
                    : new[] { V(-5.6f, 0, 18.4f), V(-6.6f, 0, 16.8f), V(-9.3f, 0, 16.8f) })
                    path.Add(W(c));
            // at stays in the local frame; only the stored point is converted.
            path.Add(W(p)); at = p;
        }
        private List<Vector3> PathOut(Vector3 from)
        {
            List<Vector3> path;
            // A start already past x = 24 or z = 29 skips the inside route; it takes the (40.8,
            // 26) point only if z > 20.
            if (from.x > 24f || from.z > 29f) { path = new List<Vector3>(4); if (from.z > 20f) path.Add(W(V(40.8f, 0, 26f))); }
            else
            {
                // From inside, it walks to (8.8, 19.3) first and then follows the fixed exit
                // points.
                path = PathIn(from, V(8.8f, 0, 19.3f));
                path.Add(W(V(11f, 0, 19.3f)));                  // the hall, the lobby
                path.Add(W(V(16.2f, 0, 19.3f)));               // round the pillars
                path.Add(W(V(18.75f, 0, 27f)));                // the row
                path.Add(W(SwingJobBankSet.BackMark));
                path.Add(W(V(27f, 0, 30.3f)));
                path.Add(W(V(40.8f, 0, 26f)));
            }
            // Every path ends with two street points and then a spot offset in z from
            // TruckHomeMark.
            path.Add(W(V(40.8f, 0, 15.4f)));
            path.Add(W(V(41.6f, 0, 12.4f)));
            path.Add(W(TruckHomeMark + V(0, 0, -4.3023667f)));
            return path;
        }
    }
}
