using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobZoo : MonoBehaviour
    {
        // --- the loose cats ---------------------------------------------------------------------

        /// <summary> Each opened cage's cat hunts the nearest soldier, two kills at most, and then
        /// walks away. Close enough, it growls and pounces; the bite that lands roars once. </summary>
        private void StepLoose()
        {
            if (Hero) return;
            foreach (Rig r in _rigs)
            {
                if (r == null || r.cage == null || !r.cage.Opened || r.away) continue;
                SwingBigCat c = r.cat;
                if (c == null || c.Down) { r.away = true; continue; }
                if (c.Leaping) continue;                                                  // the pounce is never interrupted
                if (r.prey == null && !c.Arrived && _t - r.outAt < 2.5f) continue;       // just out: it has a moment before it hunts
                if (!Up(r.prey))
                {
                    r.prey = null;
                    // Only soldiers within 26 m count, compared on the flat. Once r.kills reaches
                    // 2 the search is skipped, so r.prey stays null and the cat walks off.
                    float best = 26f;                                                            // the nearest soldier, twice at most
                    if (r.kills < 2) foreach (Man m in _men) if (Up(m) && m.military)
                    {
                        float d = Flat(Feet(m) - c.Feet);
                        if (d < best) { best = d; r.prey = m; }
                    }
                    // With no prey the rig is marked away before the walk starts. From then on the
                    // rig is skipped above, and the pounce's contact check (!rr.away) stops any
                    // bite still in flight.
                    if (r.prey == null)                                                          // nothing to eat: it goes away
                    { r.away = true; c.Walk(Away(new[] { Ground(W(0f, 0f, HalfX)) }), true); continue; }
                    // Zeroing huntAt makes the chase branch below fire this same tick instead of
                    // waiting out the 0.5 s repath interval.
                    r.huntAt = 0f;                                                          // a new man: run to him now rather than wait
                }
                if (Flat(Feet(r.prey) - c.Feet) < PounceAt)                                                    // close enough to be worth it: the big cat pounces
                {
                    Man m = r.prey;
                    // The callbacks below capture these locals rather than the loop variable, so
                    // each lambda keeps its own rig and man.
                    Rig rr = r;
                    Vector3 spot = Ground(Feet(m));                                          // that man's feet now: he may have moved since the hunt began
                    c.Growl();                                                                            // a growl as it goes, so a man has a second to move before it lands
                    // The kill is counted when the leap finishes, not when the bite lands. r.prey
                    // is cleared there too, so the next tick picks a fresh man.
                    c.Leap(spot, 0.5f, () => { rr.prey = null; rr.kills++; });
                    SwingContact.Window w = SwingApexBeasts.Pounce(c, 0.5f, 110f, FirstLeaves,          // one bite and a man stops
                                                                   SwingOpponentDamage.HitDamage(110f, FirstLeaves), "a big cat", contact: () => !rr.away);
                    // Pounce may return null. In that case no landing hook is set, and there is no
                    // gore or roar for this leap.
                    if (w != null)
                    {
                        // One flag per pounce: if the window reports several landings, only the
                        // first plays the roar.
                        bool roared = false;
                        w.landed = t =>
                        {
                            SwingOpponent hit = t.Man;
                            // The hit man is matched back to the job's Man by reference. ManDown
                            // then reports him as "to a cat".
                            if (hit != null) foreach (Man g in _men) if (ReferenceEquals(g.o, hit)) g.byCat = true;   // a cat's kill, not his
                            if (hit != null && SwingBreakable.GoreOn)
                            {
                                var d = t.vel; d.y = 0f;
                                // A flat velocity under 1e-4 squared (about 0.01 m/s) has no
                                // usable direction, so forward is used instead.
                                SwingBreakable.BloodSpray(t.at, d.sqrMagnitude > 1e-4f ? d.normalized : Vector3.forward, WebHold);        // the blood, thrown the way the bite is going
                            }
                            if (!roared && c != null) { roared = true; c.Roar(); }                                                         // the roar as it lands, once
                        };
                    }
                }
                else if (_t >= r.huntAt) { r.huntAt = _t + 0.5f; c.Walk(new[] { Ground(Feet(r.prey)) }, true); }          // after the man, wherever he's gone
            }
        }

        /// <summary> A cat went down. If it was one of this zoo's, killing a caged one is charged to him,
        /// and a live job outside the film fails. </summary>
        private void CatDown(SwingBigCat c)
        {
            if (c == null) return;
            SwingLooseAnimals.Caught(c.transform);
            bool caged = false, any = false;
            // A resident counts as caged outright. The loop doesn't break, so both flags just stay
            // true.
            foreach (SwingBigCat r in _residents) if (ReferenceEquals(r, c)) { caged = true; any = true; }
            // A wagon cat counts as caged only while its cage still reports it as its Cat. Once
            // released it is loose, and killing it carries no caged-animal harm.
            foreach (Rig r in _rigs)                                                                               // the wagon's cat: caged while its cage still holds it
                if (r != null && ReferenceEquals(r.cat, c)) { any = true; if (r.cage != null && ReferenceEquals(r.cage.Cat, c)) caged = true; }
            if (!any) return;                                                                                     // not one of this zoo's
            // The morality penalty applies only when the player made the kill. The fail below
            // applies to any killer.
            if (caged && c.KilledByHim)
                SwingMorality.Harm(SwingMorality.Who.Animal, 0.5f, "killed a caged animal", c.Middle);
            Note("a cat killed (" + c.kind + (caged ? ", caged" : ", loose") + ")");
            // During the film phase a cat's death is noted but never fails the job.
            if (Live && _phase != Phase.Film)
                Fail("A CAT WAS KILLED", true);
        }

        /// <summary> The cat's middle, read each time it's asked. </summary>
        private static Func<Vector3> MiddleOf(SwingBigCat c) => () => c != null ? c.Middle : Vector3.zero;

        /// <summary> Any of the job's kept cages still shut. </summary>
        private bool AnyKept
        {
            // Only a rig flagged kept whose cage is still shut counts. Once that cage opens,
            // AnyKept turns false.
            get { foreach (Rig r in _rigs) if (r != null && r.kept && r.cage != null && !r.cage.Opened) return true; return false; }
        }

        // --- the screen ------------------------------------------------------------------------

        private void Post(Vector3 me)
        {
            // Nothing is posted unless the HUD is in play mode. Markers and objectives are
            // reposted every call, not kept between calls.
            if (!SwingHud.Play) return;
            int open = 0, gone = 0;
            foreach (Rig r in _rigs)
            {
                // Unlike most loops here, this one doesn't null-check rigs. Post relies on every
                // rig being set while a phase is live.
                if (r.cage != null && r.cage.Opened) open++;
                if (r.gone) gone++;
            }
            switch (_phase)
            {
                case Phase.Guard:
                    {
                        bool cutting = false;
                        foreach (Man u in _men) cutting |= u.cutT > 0f && Up(u);
                        SwingJobs.Objective(cutting ? "STOP THE MAN AT THE LOCK" : "GUARD THE TRUCKS  ·  NO CAGE OPENS");
                        // Before the first attack _wave is 0, so the count reads "1 OF n" rather
                        // than 0.
                        SwingHud.Count("job.zoo.waves", "ATTACK", Mathf.Max(1, _wave) + " OF " + WaveSize.Length);
                        break;
                    }
                case Phase.Look:
                    SwingJobs.Objective("SHUT THE MIDDLE TRUCK'S BACK DOOR");
                    break;
                case Phase.Out:
                    SwingJobs.Objective(AnyStranded ? "DRIVE THE STRANDED TRUCK OUT OF THE GATE" : "SEE THE TRUCKS OUT OF THE ZOO");
                    SwingHud.Count("job.zoo.out", "TRUCKS OUT", gone + " OF " + _rigs.Length);
                    break;
                case Phase.Free:
                    {
                        float shortest = float.MaxValue;
                        foreach (Rig r in _rigs)
                            if (r.leaving && !r.his && !r.cut && !r.kept && r.cage != null && !r.cage.Opened && r.truck != null && r.truck.root != null)
                                shortest = Mathf.Min(shortest, Flat(r.truck.root.position - r.end));
                        bool kept = AnyKept;
                        SwingJobs.Objective(shortest < LeavesAnyway
                            ? "A TRUCK IS GETTING AWAY WITH A CAT  ·  " + (Mathf.CeilToInt(shortest / 5f) * 5) + " M LEFT"
                            : kept ? "STOP THE TRUCKS  ·  OPEN THE OTHER CAGES" : "STOP THE TRUCKS  ·  OPEN EVERY CAGE");
                        // When one cage is kept, it is taken out of the total. With 3 rigs the
                        // count reads "of 2".
                        SwingHud.Count("job.zoo.loose", "CATS LOOSE", open + " OF " + (_rigs.Length - (kept ? 1 : 0)));
                        break;
                    }
            }
            // Index 1 is the middle truck, the one whose back door the Look phase asks about.
            Rig looked = _rigs[1];
            bool lockHere = _picked == 0 && Stands(looked) && (_phase == Phase.Look || _phase == Phase.Free);
            if (lockHere) SwingMarker.Post(TailOf(looked) + Vector3.up * 2.4f, "BACK DOOR", SwingMarker.Kind.Place);
            foreach (Rig r in _rigs)
            {
                if (r.cage == null || r.cage.Opened || r.gone || r.kept) continue;            // only the caged cats are marked
                if (Hero && r.stranded && r.truck != null && r.truck.root != null)           // a wagon nobody's driving
                    SwingMarker.Post(r.truck.root.position + Vector3.up * 3.6f, "DRIVE IT OUT", SwingMarker.Kind.Place);
                else if (Hero)
                {
                    // When the back-door marker is already shown over the middle truck, its CAGE
                    // marker is skipped so the two don't stack.
                    if (!lockHere || !ReferenceEquals(r, looked))                             // the truck's own marker already points the way
                        SwingMarker.Post(r.cage.transform.position + Vector3.up * LockPace, "CAGE", SwingMarker.Kind.Place);
                }
                else if (r.loaded) SwingMarker.Post(r.cage.Door + Vector3.up * 0.5f, r.leaving ? "GETTING AWAY" : "LOCK", SwingMarker.Kind.Target);
            }
            // Enemy markers only appear within 110 m (flat) of the job's origin.
            if (Flat(me - _o) > 110f) return;
            foreach (Man g in _men)
            {
                // Only hot men on the other side from the player get Danger markers.
                if (!Up(g) || !g.hot || g.military == Hero) continue;
                SwingMarker.Post(Feet(g) + Vector3.up * 2.3f, g.cutT > 0f ? "CUTTING THE LOCK" : g.military ? "SOLDIER" : "SHARK MAN'S MAN", SwingMarker.Kind.Danger, null, false);
            }
        }

        // --- ends -------------------------------------------------------------------------------

        /// <summary> The job's done: the pay, the ending's lines, and the card a moment later. </summary>
        private void Pass(bool chased = false)
        {
            if (!Live) return;
            // The phase changes first, so Live is false from here on. A second Pass or a late Fail
            // returns at the top.
            Go(Phase.Passed);
            TakeDartsBack();
            _failed = null;
            // The card appears 1.2 s of wall time later, the same delay handed to Jobs.Done.
            _cardAt = Time.unscaledTime + 1.2f;
            StopMusic();
            SwingGoals.Xp(250);
            if (Hero) SwingMorality.Help(1f, "did the colonel's job");
            bool ThreeC = Hero && _picked == 2;
            bool TwoC = !Hero && AnyKept;
            // Ending codes: 1 is the colonel's side, 3 the colonel's side with pick 2, 2 the Shark
            // Man's side, 4 the Shark Man's side with a cage kept.
            SwingJobs.Done("swing.job.zoo", Hero ? ThreeC ? 3 : 1 : TwoC ? 4 : 2, 1.2f);
            if (chased)
            {
                // The chased ending brings the spoken queue forward to no later than 0.2 s from
                // now.
                _sayFree = Mathf.Min(_sayFree, Time.unscaledTime + 0.2f);
                if (Hero) Say("job_zoo_colonel_done", "THE COLONEL", "That's the last of them. The transport is waiting.");
                else if (TwoC) Say("job_zoo_shark_caged_kept", "THE SHARK MAN", "That's both of them. My pilots have them from here. The other one gets the needle.");
                else Say("job_zoo_shark_caged", "THE SHARK MAN", "That's all of them. My pilots have them from here.");
                Say("job_zoo_news_over", "NEWS 6", "The last of the zoo's cats is off the streets tonight.");
            }
            else if (ThreeC) SwingJobs.Speak("job_zoo_colonel_done_let", "THE COLONEL", "Two of three. There's a tiger loose in this city now.");
            else if (TwoC) SwingJobs.Speak("job_zoo_shark_done_kept", "THE SHARK MAN", "Two of them free. The other one gets the needle.");
            else SwingJobs.Speak(Hero ? "job_zoo_colonel_done" : "job_zoo_shark_done", Hero ? "THE COLONEL" : "THE SHARK MAN",
                Hero ? "That's the last of them. The transport is waiting." : "Look at them run. Thank you.");
            SwingSfx.Ui("finish");
            Note("passed" + (chased ? ", the cats caged" : "") + (ThreeC ? ", the middle one let go" : TwoC ? ", the middle one left aboard" : ""));
        }

        private void Fail(string why, bool again = true)
        {
            // During a retry, fails are ignored, so a death mid-reset can't fail the job twice.
            if (!Live || SwingJobs.Retrying) return;
            // A life left: SwingJobs puts him back at the checkpoint, and this loop starts again.
            if (SwingJobs.Fail(why, again, null))
            {
                StopMusic();
                Note("failed, " + why + ": again from the checkpoint");
                return;
            }
            // A chase is ended as failed before the phase switch.
            if (Chasing) ChaseOff(false);
            Go(Phase.Failed);
            _failed = why;
            _cardAt = Time.unscaledTime;
            StopMusic();
            Note("failed, " + why);
        }

        private bool AnyStranded
        {
            get { foreach (Rig r in _rigs) if (r != null && r.stranded && !r.gone) return true; return false; }
        }

        private void StepAfter()
        {
            _t += Time.deltaTime;
            // The card's time is wall time, so it's not lost behind game time.
            if (Time.unscaledTime - _cardAt < CardFor || SwingJobs.Carding) return;
            // PutAway runs only once per ending. StrikeAll resets the latch for the next run.
            if (!_putAway) { _putAway = true; PutAway(); }
            if (AnyLeft()) return;                                    // not yet: things are only removed once out of sight
            StrikeAll();
        }

        /// <summary> The job's over: every man, cat and cage of it is put away out of sight, and the
        /// transports the job made are cleared once they can't be seen. </summary>
        private void PutAway()
        {
            MenOver();
            foreach (Rig r in _rigs)
            {
                if (r == null) continue;
                if (r.cat != null) { SwingLooseAnimals.Caught(r.cat.transform); SwingUnseen.PutAway(r.cat.gameObject); }
                if (r.cage != null) SwingUnseen.PutAway(r.cage.gameObject);
            }
            // Transports are cleared only if this job made them, and only once their bounds are
            // out of sight.
            if (!_madeTrucks) return;
            // The batch is captured, so a hide that fires after a newer run has started does
            // nothing. StrikeAll bumps _batch.
            int batch = _batch;
            // The hide stays pending only while the same batch is current and an army run is
            // active.
            SwingUnseen.When(TrucksBounds, delegate { if (batch != _batch || !_madeTrucks) return; _madeTrucks = false; SwingArmyTrucks.Clear(); },
                null, () => batch == _batch && SwingArmy.Active);
        }

        /// <summary> The bounds of the transports the job made: what the put-away folds away behind him. </summary>
        private Bounds TrucksBounds()
        {
            bool any = false; Bounds b = new Bounds(_o, Vector3.zero);
            var trucks = SwingArmy.Trucks;
            for (int i = 0; i < trucks.Count; i++)
            {
                SwingVan v = trucks[i];
                // Driven vans are left out, so a truck the player is in never enters the hidden
                // bounds.
                if (v == null || v.root == null || v.driven) continue;
                Bounds s = SwingUnseen.Of(v.root);
                if (any) b.Encapsulate(s); else { b = s; any = true; }
            }
            // With no van to cover, the bounds become a 1 m box 500 m under the origin, which
            // should always be out of view.
            if (!any) b = new Bounds(_o + Vector3.down * 500f, Vector3.one);
            return b;
        }

        private bool AnyLeft()
        {
            // The made trucks are counted as left while _madeTrucks is set, even if none remain.
            if (_madeTrucks) return true;
            if (MenLeft) return true;
            foreach (Rig r in _rigs)
                if (r != null && (r.cat != null || r.cage != null)) return true;
            return false;
        }

        /// <summary> Everything's put away: what's still standing goes, and the job's state is
        /// cleared for the next run. </summary>
        private void StrikeAll()
        {
            // Ending a chase takes the darts back on its own path, so it is done one way or the
            // other, never both.
            if (Chasing) ChaseOff(true);
            else TakeDartsBack();
            // The phase is switched off before the men are struck, so ManDown sees the job as not
            // Live and raises no alarm or note.
            _phase = Phase.Off;
            StrikeMen();
            for (int i = 0; i < _rigs.Length; i++)
            {
                Rig r = _rigs[i];
                if (r == null) continue;
                if (r.cat != null) r.cat.Strike();
                if (r.cage != null) Destroy(r.cage.gameObject);
                // Nulled slots are skipped by every rig loop that checks for null.
                _rigs[i] = null;
            }
            // While an army run is active, the trucks and _madeTrucks are left as they are.
            if (_madeTrucks && !SwingArmy.Active) { _madeTrucks = false; SwingArmyTrucks.Clear(); }  // the transports, unless an army run still uses them
            _batch++;
            _putAway = false;
            StopMusic();
            _alarm = _atDoor = _atTruck = false;
            _wave = _sent = 0;
            _waveT = _alarmT = _phaseT = _arriveWait = 0f;
            _failed = null;
            _film = null;
            _cut = false;
            _lookFilm = null;
            _choice.Close();
            // The spared man becomes shootable again before the reference is dropped.
            if (_spared != null) { _spared.shootable = true; _spared = null; }
        }

        // --- music -------------------------------------------------------------------------------

        private void StartMusic(string clip) { SwingMusic.Cue(clip, "swing.job.zoo"); }

        private void StopMusic() { SwingMusic.CueOff("swing.job.zoo"); SwingMusic.CueHush(false, "swing.job.zoo"); }

        // --- the men -----------------------------------------------------------------------------

        private static Vector3 Feet(Man g) => g.o.anchor / U;

        /// <summary>
        /// Uses the body's second node when it has nodes. Otherwise it takes 8.8 units above the
        /// anchor; like every point here, that is divided by U into world metres.
        /// </summary>
        private static Vector3 Chest(Man g) =>
            (g.o.N != null && g.o.N.Length != 0 ? g.o.N[1].pos : g.o.anchor + Vector3.up * 8.8f) / U;

        /// <summary>
        /// A man is up only while he still belongs to the army roster and isn't dead, removed or
        /// marked down.
        /// </summary>
        private static bool Up(Man g) =>
            g != null && g.o != null && !g.down && !g.o.Dead && !g.o.corpseRemoved && g.o.armyMan;

        /// <summary> The soldiers' and the crew's bodies made ahead of time, once. </summary>
        private void MenAhead()
        {
            if (_menAhead) return;
            try
            {
                _menAhead = _hands.Ahead(new[] { SwingArmyBodies.Look.Soldier, SwingArmyBodies.Look.Crew });
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // Even on an exception the flag is set, so a failing build isn't retried every
                // call.
                _menAhead = true;
            }
        }

        // --- the scene's own eyes ----------------------------------------------------------------

        private void EyesOn()
        {
            if (_eyes != null) return;
            _eyes = gameObject.AddComponent<SwingJobEyes>();
            _eyes.look = ZooEyes;
        }

        /// <summary> The zoo's men: soldiers and, for the colonel's side, the Shark Man's crew. </summary>
        private void HandsOn()
        {
            EyesOn();
            // Eyes are always attached first, even when the hands have already begun.
            if (_handsOn) return;
            _handsOn = true;
            _hands.Begin(!Hero, false);
            List<Vector3> at = new List<Vector3>(_rigs.Length);
            for (int i = 0; i < _rigs.Length; i++) at.Add(Ground(W(Lanes[i] + TrailerZ, 0f, -1.4f)));
            _uLoaders = _hands.AddUnit("the zoo's soldiers at the cages", at, SetYaw + 200f, SwingArmyBodies.Look.Soldier);
            // The crew's bodies are all placed at the origin until an attack sends them to a
            // corner.
            if (!Hero) { List<Vector3> guards = new List<Vector3>(5); for (int i = 0; i < 5; i++) guards.Add(Ground(W(Posts[i]))); _uGuards = _hands.AddUnit("the zoo's soldiers on watch", guards, SetYaw, SwingArmyBodies.Look.Soldier); }
            else { List<Vector3> hole = new List<Vector3>(CrewMost); for (int i = 0; i < CrewMost; i++) hole.Add(_o); _uCrew = _hands.AddUnit("the Shark Man's crew at the zoo", hole, SetYaw, SwingArmyBodies.Look.Crew); }  // out of the way until the first attack has somewhere to form up
        }

        /// <summary> One of the zoo's men: a body, his post, and where he's watching. </summary>
        private Man NewMan(SwingOpponent o, bool military, Vector3 post, Vector3 watch)
        {
            Man m = new Man { o = o, military = military, post = post, watch = watch };
            // Only soldiers on the colonel's side are marked as allies.
            o.armyAlly = military && Hero;                            // allies of the colonel's side
            _men.Add(m);
            Calm(m, watch);
            return m;
        }

        /// <summary> The soldiers at the cages, and for the Shark Man's side five more on watch. </summary>
        private void Soldiers()
        {
            HandsOn();
            int made = 0;
            // Stops at the first empty draw from the roster, so a short roster gives fewer men.
            // The note below reports that.
            for (int i = 0; i < _rigs.Length; i++)                    // one at each truck
            {
                SwingOpponent o = _hands.Next(_uLoaders);
                if (o == null) break;
                Vector3 at = Ground(W(Lanes[i] + TrailerZ, 0f, -1.4f));
                Vector3 watch = W(new Vector3(Lanes[i] + TrailerZ, 0f, -1.4f) + Quaternion.Euler(0f, 200f, 0f) * Vector3.forward * 6f) + Vector3.up * 1.2f;
                NewMan(o, true, at, watch);
                made++;
            }
            if (!Hero)
            {
                for (int i = 0; i < 5; i++)
                {
                    SwingOpponent o = _hands.Next(_uGuards);
                    if (o == null) break;
                    Vector3 p = Posts[i];
                    // The guard looks NightEvery metres outward, away from a point 2 m ahead of
                    // the origin.
                    Vector3 rim = W(p + new Vector3(p.x, 0f, p.z - 2f).normalized * NightEvery) + Vector3.up * 1.2f;   // looking out over the grounds
                    NewMan(o, true, Ground(W(p)), rim);
                    float ya = (SetYaw + Yaw(new Vector3(p.x, 0f, p.z - 2f))) * Mathf.Deg2Rad;
                    o.forward = new Vector3(Mathf.Sin(ya), 0f, Mathf.Cos(ya));
                    made++;
                }
            }
            int want = _rigs.Length + (Hero ? 0 : 5);
            Note(made < want ? $"the soldiers: {made} of {want}, the roster had no more to spare" : $"the soldiers: {made}, the street's men in the military's olive");
        }

        private void Calm(Man g, Vector3 at)
        {
            // hunts is written every call, even when the hold is already set.
            g.o.hunts = at * U;                                      // wherever he's watching, every tick
            // The hold is written only when it isn't already set, so per-tick calls stay cheap.
            if (g.calm && g.o.armyHold && g.o.armyEase) return;      // already held: not written again
            g.calm = true;
            _hands.Hold(g.o, true);
        }

        /// <summary> Something's up with him: not standing, hurt, or held in a fight. </summary>
        private static bool Disturbed(SwingOpponent o) =>
            o.state != "stand" || o.health < o.maxHealth - 0.01f || SwingCombatWeb.HeldCountFor(o) > 0;

        private void Loose(Man g, Vector3? foe)
        {
            g.o.hunts = foe;
            // A man who is already loose only gets a new target. The hold is released once.
            if (!g.calm) return;
            g.calm = false;
            _hands.Hold(g.o, false, false);
        }

        private void ManDown(Man g)
        {
            g.cutT = 0f;
            if (!Live) return;
            // Losses on the player's own side neither alarm nor fail.
            if (g.military == Hero) return;                            // his own side's man down isn't to the job's count
            Note((g.military ? "a soldier down" : g.cutter ? "a lock man down" : "a crewman down") + (g.byCat ? " to a cat" : ""));
            SwingSfx.Ui("gate");
            Alarm();
        }

        /// <summary> The crew still alive. </summary>
        private int CrewUp => _handsOn && _uCrew >= 0 ? _hands.Living(_uCrew) : 0;

        /// <summary> A crew comes in at a corner of the lot: the farthest one that's not close to him, not in his view and out of sight,
        /// with the corner next in turn counting for more. With no such corner they come out of the cat house instead. </summary>
        private bool Arrive(int n, int cutters)
        {
            HandsOn();
            int corner = -1;
            float score = -1f;
            Vector3 here = _motor.transform.position;
            for (int i = 0; i < Corners.Length; i++)
            {
                Vector3 c = Ground(W(Corners[i]));
                // Corners within 14 m of the player are never used.
                if (Flat(c - here) < 14f) continue;                    // too close to him
                if (!SwingArmy.InHisView(c) && SwingOutOfSight.Of(c, null, 4f))
                {
                    // The corner next in turn gets a 25 m bonus, so attacks rotate unless another
                    // corner is much farther away.
                    float s = (c - here).magnitude + (i == (_wave + _sent) % Corners.Length ? 25f : 0f);
                    if (s > score) { score = s; corner = i; }
                }
            }
            // When no corner qualifies, the crew falls back to the cat house. That path waits 6 s
            // first.
            if (corner < 0) return ArriveFromTheHouse(n, cutters);        // every corner's in his eyes
            Vector3 cornerAt = Corners[corner];
            int sent = 0;
            for (int i = 0; i < n; i++)
            {
                // For example, man 4 stands at x offset 0 and one row of 1.1 m deeper, away from
                // the lot.
                Vector3 at = cornerAt + new Vector3((i % 3 - 1) * 0.9f, 0f, Mathf.Sign(cornerAt.z) * (i / 3) * 1.1f);   // three abreast, the second line behind
                SwingOpponent o = _hands.NextAt(_uCrew, Ground(W(at)), false);
                if (o != null) { Man g = Crewman(o, sent < cutters, sent); _hands.Send(o, new[] { cornerAt.z < 0f ? Ground(W(cornerAt.x > 0f ? 11.4f : -11.4f, 0f, -18.5f)) : Ground(W(0f, 0f, 20.5f)), cornerAt.z < 0f ? Ground(W(cornerAt.x > 0f ? 11.3f : -11.3f, 0f, -6.8f)) : Ground(W(cornerAt.x > 0f ? 2.4f : -2.4f, 0f, 16f)), g.post }, 25.688f); sent++; }
            }
            // If the roster sends nobody, the wave isn't consumed and ZooEyes retries next frame.
            if (sent == 0) return false;
            Note($"attack {_wave + 1}: {sent} of {n} men from {cornerAt}, the street's men in the crew's black");
            return true;
        }

        /// <summary> Every corner of the lot is in his eyes: after a wait, the crew comes out of the front of a cat house
        /// that's not near him, not in his view and not near the camera. </summary>
        private bool ArriveFromTheHouse(int n, int cutters)
        {
            // _arriveWait is only reset when a wave actually arrives.
            if (_arriveWait < 6f) return false;
            Vector3 here = _motor.transform.position;
            foreach (float x in new[] { -8.8f, 8.8f, 2.7f })
            {
                Vector3 front = Ground(W(x, 0f, -11f));
                if ((front - here).magnitude < 6f || SwingArmy.InHisView(front)) continue;
                Camera mine = Camera.main;
                if (mine != null && (front - mine.transform.position).magnitude < 6f) continue;
                // The middle door leads into lane 0. The side doors lead into lane 2, taking the
                // door's side.
                float lane = Mathf.Abs(x) < 4f ? 0f : Mathf.Sign(x) * Lanes[2];
                int sent = 0;
                for (int i = 0; i < n; i++)
                {
                    Vector3 from = Ground(W(x + (i % 3 - 1) * 0.7f, 0f, -11f + i / 3 * SlamBind));   // three abreast, the second line behind
                    SwingOpponent o = _hands.NextAt(_uCrew, from, false);
                    if (o != null) { Man g = Crewman(o, sent < cutters, sent); _hands.Send(o, new[] { Ground(W(lane, 0f, -10.2f)), Ground(W(lane, 0f, -6.6f)), g.post }, 25.688f); sent++; }
                }
                if (sent == 0) continue;                               // nobody to send: the next door's another chance
                Note($"attack {_wave + 1}: {sent} of {n} men out of the cat house (every corner was in his sight)");
                return true;
            }
            return false;
        }

        private Man Crewman(SwingOpponent o, bool cutter, int nth)
        {
            // _sent advances for every crewman, so with 5 posts each new man lands on the same
            // post, stepping 5 at a time.
            Vector3 post = Ground(W(Posts[(_sent++ * 5) % Posts.Length]));           // the men spread over the posts
            Man g = NewMan(o, false, post, post + Vector3.up * 1.2f);
            g.hot = true;
            g.cutter = cutter;
            // Cutters are spread over the cages by wave plus their index within the wave.
            g.rig = cutter ? (_wave + nth) % _rigs.Length : -1;      // whichever cage he's sent to
            Loose(g, null);
            return g;
        }

        /// <summary> The eyes' own turn: the units' eyes, then the next attack when one is due. </summary>
        private void ZooEyes()
        {
            if (_handsOn) _hands.Eyes();
            if (!_partyDue || _phase != Phase.Guard || !Live || _motor == null || SwingJobs.Retrying || SwingPlayerDamage.Dead) return;
            if (_wave >= WaveSize.Length) { _partyDue = false; return; }
            // The last wave sends two lock cutters, every other wave one.
            if (!Arrive(WaveSize[_wave], _wave == WaveSize.Length - 1 ? 2 : 1)) return;          // nobody could: try again next frame
            _partyDue = false;
            _arriveWait = 0f;
            _wave++;
            _waveT = 0f;
            Alarm();
        }

        private void StepMen(Vector3 me, float dt)
        {
            if (!_handsOn) return;
            _hands.Walks();
            _hands.Keep(_o, 70f);
            for (int mi = 0; mi < _men.Count; mi++)
            {
                Man g = _men[mi];
                SwingOpponent o = g.o;
                if (o == null || g.down) continue;
                if (o.Dead || o.corpseRemoved || !o.armyMan)
                {
                    g.down = true;
                    // If his death ends the job, the loop stops at once, since the men may have
                    // been struck.
                    if (o.Dead) { ManDown(g); if (!Live) return; }
                    // A freshly opened cat with no prey holds for 2.5 s after r.outAt unless it
                    // has already arrived; only then does it start hunting.
                    continue;
                }
                // A standing man with no walk order is pinned in place.
                if (!o.armyGo.HasValue && o.state == "stand") o.armyPin = true;
                if (!_alarm && g.military != Hero)
                    if (Disturbed(o)) { Note("one of them hit and still up"); Alarm(); }
                if (g.cutter && !g.military && _phase == Phase.Guard)
                { if (Cut(g, dt)) { if (!Live) return; continue; } }       // working a lock
                if (!g.hot && !(g.military && _alarm)) { Calm(g, g.watch); continue; }
                Fight(g, me, mi);
            }
        }

        /// <summary> One of them at a lock: walk to the door, work a while, and the cat's out.
        /// If his cage is no longer to be opened, he turns to another one that is. </summary>
        private bool Cut(Man g, float dt)
        {
            Rig r = g.rig >= 0 ? _rigs[g.rig] : null;
            if (r == null || r.cage == null || r.cage.Opened || !r.loaded || r.leaving)
            {
                g.cutT = 0f;
                for (int i = 0; i < _rigs.Length; i++)               // onto a cage still shut
                    if (_rigs[i] != null && _rigs[i].cage != null && !_rigs[i].cage.Opened && _rigs[i].loaded && !_rigs[i].leaving) { g.rig = i; return true; }
                return false;
            }
            // While walking, he is left alone until he first reaches the lock.
            if (g.o.armyGo.HasValue && g.cutT <= 0f) return true;     // still on his way
            Vector3 front = Ground(r.cage.Door - r.cage.transform.forward * 0.5f);
            if (Flat(front - Feet(g)) > CutReach)                     // not there yet: sent again now and then, so he doesn't stop short
            {
                g.cutT = 0f;
                // Re-sent at most every SlamBind seconds.
                if (_t < g.retargetAt) return true;
                g.retargetAt = _t + SlamBind;
                _hands.Send(g.o, new[] { front }, 21.632002f);
                return true;
            }
            if (g.cutT <= 0f)                                         // the first moment at the lock
            { Note($"a man at the lock of cage {g.rig + 1}: {CutFor:0.0} s"); SwingJobs.Speak("job_zoo_colonel_cut", "THE COLONEL", "He's at a lock. Stop him."); }
            Calm(g, r.cage.Door);                                      // his eyes where he's working
            g.cutT += dt;
            // Fires on the tick where cutT wraps past a multiple of 0.7 s.
            if (Mathf.Repeat(g.cutT, 0.7f) < dt)
                SwingSfx.Scene("cloth_turn", r.cage.Door, SlamBind, 5f, 22000f);     // the work: once every 0.7 s
            // The cage opens once cutT reaches CutFor. Next tick the opened cage sends him to
            // another.
            if (g.cutT < CutFor) return true;
            r.cage.Open();                                             // the cat is out
            return true;
        }

        private Man Foe(Man g)
        {
            Man hit = null;
            // Foes are compared by squared distance, so 55 m is 3025. Only men on the other side
            // who are up count.
            float best = 55f * 55f;
            Vector3 at = Feet(g);
            foreach (Man o in _men) if (o.military != g.military && Up(o))
                {
                    float d = (Feet(o) - at).sqrMagnitude;
                    if (d < best) { best = d; hit = o; }
                }
            return hit;
        }
    }
}
