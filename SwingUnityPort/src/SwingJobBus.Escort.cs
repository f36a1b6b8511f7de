/*
 * Runs the prison-bus job from the moving escort through the stop, the fight at the bus, an
 * optional chase after freed prisoners, and the restart of the convoy. Each frame the active
 * phase's Step method runs: StepEscort while moving, StepStand while halted and StepCatch during
 * the chase. HeroHalt moves from Escort to Stand. StandOver then goes to Ask or to Resume,
 * AskAnswered goes to Catch or to Resume, CatchOver calls Resume, and Resume returns to Escort.
 * The breacher, the wheel man, the crew list, the runner list and the reusable buffers are shared
 * across these steps. ResetEscort and the Restage methods put that state back for a retry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBus
    {
        /// <summary>
        /// Counts living guards and officers (a squad index below zero means that squad was never
        /// hired) plus people still aboard any rig that isn't gone, i.e. aboard minus those already
        /// stepped out. A rig with 4 aboard and outN 1 adds 3. StepWheel only lets the crew go for
        /// the wheel when this is zero.
        /// </summary>
        int AlliesLeft
        {
            get
            {
                int n = (_uGuards < 0 ? 0 : _hands.Living(_uGuards)) + (_uOfficers < 0 ? 0 : _hands.Living(_uOfficers));
                foreach (Rig r in Rigs())
                    if (!Gone(r)) n += Mathf.Max(0, r.aboard.Count - r.outN);
                return n;
            }
        }

        /// <summary>
        /// Convoy and cage simulation advance before the live/retry check, so they keep moving even
        /// while the job is not live.
        /// </summary>
        void StepEscort(Vector3 me, float dt)
        {
            StepConvoy(dt);
            StepCage();
            if (!Live || SwingJobs.Retrying) return;

            // _overAt is armed by Resume; once the time passes, _hands.Over() fires a single time
            // and the timer is disarmed with -1.
            if (_overAt > 0f && _t >= _overAt)
            {
                _overAt = -1f;
                _hands.Over();
            }

            // With no pass point set, the first rig that is on, blocked for more than 2.5 s and
            // has a finite gap ahead sets one 3 units past the obstacle. For example, s 100, halfL
            // 6 and gap 8 give _passS 117. Only one rig starts a pass per frame.
            if (float.IsNaN(_passS))
            {
                foreach (Rig r in Rigs())
                {
                    if (r.off || r.blockedT <= 2.5f || float.IsPositiveInfinity(r.gapBlock)) continue;
                    _passS = r.s + r.halfL + r.gapBlock + 3f;
                    SwingJobs.Note(r.name + " goes round what's in its lane");
                    break;
                }
            }
            else
            {
                // The pass point is cleared only when every rig still on has reached _passS +
                // LookAhead; one lagging rig keeps it set.
                bool clear = true;
                foreach (Rig r in Rigs())
                    if (!r.off && r.s < _passS + LookAhead) clear = false;
                if (clear) _passS = float.NaN;
            }

            // A bus that is off becomes a stand if raiders are engaging, otherwise the job fails.
            if (_busRig.off)
            {
                if (UnderFire()) HeroHalt("the bus stopped under fire");
                else Fail("THE BUS WAS STOPPED", true);
                return;
            }

            // Arrival is judged by the lead rig when it is present and on, otherwise by the bus
            // itself, and needs the bus nearly stopped below 0.5.
            Rig ahead = _lead != null && !_lead.off ? _lead : _busRig;
            if (ahead.s >= _len - ManHitGap && _busRig.speed < 0.5f)
            {
                Arrive(false);
                return;
            }

            // The leash distance comes from EscortOff, so it is measured from the bus or, early
            // on, from the start ring.
            if (SwingJobs.Leash(EscortOff(me), EscortLeftAt, LeftFor, LeftWarnBy, "GO BACK TO THE BUS"))
                Fail("YOU LEFT THE BUS", false);
        }

        /// <summary>
        /// Near the start, within 60 of the ring's route position, standing at the ring also counts
        /// as being with the bus; the smaller of the two flat distances is used.
        /// </summary>
        float EscortOff(Vector3 me)
        {
            float d = Flat(me - PosOf(_busRig));
            if (_busRig.s < _ringS + 60f) d = Mathf.Min(d, Flat(me - _ringAt));
            return d;
        }

        /// <summary>
        /// Counts as under fire while the helicopter is up or any raider is in the Pace, Out or
        /// Stop ride states.
        /// </summary>
        bool UnderFire()
        {
            if (_heli != null && !_heli.Down) return true;
            foreach (Raider r in _raiders)
                if (r.ride == Ride.Pace || r.ride == Ride.Out || r.ride == Ride.Stop) return true;
            return false;
        }

        /// <summary>
        /// Sideways offset for going round a blocker. The weight ramps from 0 at _passS-30 to 1 at
        /// _passS-18, holds at 1, then falls back to 0 between _passS+16 and _passS+30. With _passS
        /// 117 and s 93, the first factor is (93-87)/12 = 0.5, so the result is half of _innerLat.
        /// </summary>
        float PassLat(float s)
        {
            if (float.IsNaN(_passS)) return 0f;
            float i = Mathf.Clamp01((s - (_passS - 30f)) / 12f) * (1f - Mathf.Clamp01((s - (_passS + 16f)) / 14f));
            return _innerLat * i;
        }

        /// <summary>
        /// Only reacts during Escort; the boxed flag makes the stand want two crew men on foot from
        /// the corners.
        /// </summary>
        void BoxedIn()
        {
            if (_phase != Phase.Escort) return;
            HeroHalt("boxed in by the crew's van", true);
        }

        /// <summary>
        /// Records where and when the convoy stopped, which the stand and catch leashes measure
        /// from. The bus opens after 1.1 s and other rigs after Accel, so people don't pile out
        /// instantly.
        /// </summary>
        void HeroHalt(string why, bool boxed = false)
        {
            _haltAt = PosOf(_busRig);
            _haltT = _t;
            foreach (Rig r in Rigs())
            {
                r.outAt = _t + (r.isBus ? 1.1f : Accel);
                r.blockedT = 0f;
            }

            Go(Phase.Stand);
            StartMusic("job_convoy_fight");

            // Corner reinforcements are only wanted when boxed and have a 25 s window. The first
            // breach attempt can't start before 8 s into the stand.
            _cornersWant = boxed ? 2 : 0;
            _cornersMade = 0;
            _cornersUntil = _t + 25f;
            _breacher = null;
            _breachT = 0f;
            _breachTries = 0;
            _breachNextAt = _t + 8f;
            _wheelMan = null;
            _wheelT = 0f;

            if (boxed)
                SwingJobs.Speak("job_bus_radio_ahead", "POLICE RADIO", "Van across the road ahead. Stopping. Stopping!");
            // The 'behind us' radio line is queued at most once, and only if some raider uses the
            // Behind raid.
            foreach (Raider r in _raiders)
                if (r.raid == Raid.Behind)
                {
                    Say(3.2f, "job_bus_radio_behind", "POLICE RADIO", "There's another one behind us. We're boxed in.");
                    break;
                }

            SwingJobs.Note("the convoy stopped: " + why);
        }

        /// <summary>
        /// Here the leash check, measured 260 from the halt point, runs before the live/retry early
        /// return.
        /// </summary>
        void StepStand(Vector3 me, float dt)
        {
            StepConvoy(dt);
            StepCage();
            if (SwingJobs.Leash(Flat(me - _haltAt), 260f, LeftFor, LeftWarnBy, "GO BACK TO THE BUS"))
            {
                Fail("YOU LEFT THE BUS", false);
                return;
            }
            if (!Live || SwingJobs.Retrying) return;

            _hands.Walks();
            // Allies are kept within 400 of the halt point.
            _hands.Keep(_haltAt, 400f);

            StepDoors(dt);

            // Each rig lets out at most one person per frame, then waits 0.75 s before the next.
            // Rigs must be at rest and past their outAt. The bus first asks its front door to open
            // and lets no one out until _frontOpen reaches RoofFor.
            foreach (Rig r in Rigs())
                if (r.outN < r.aboard.Count && !Gone(r) && !(_t < r.outAt) && AtRest(r))
                {
                    if (r.isBus) _frontTo = 1f;
                    if (r.isBus && _frontOpen < RoofFor) continue;
                    StepOut(r, r.outN);
                    r.outN++;
                    r.outAt = _t + 0.75f;
                    // The guard's shout plays only once until ResetEscort clears _guardSaid.
                    if (_guardSaid) continue;
                    _guardSaid = true;
                    SwingJobs.Speak("job_bus_guard_out", "A GUARD", "Out! Everybody out! Rifles up!");
                }

            StepSides();
            StepBreach(dt);
            StepWheel(dt);

            // Fighting crew positions, scaled by U like the other anchor reads, are handed to the
            // chatter system for barks.
            _barkAt.Clear();
            foreach (SwingOpponent o in _crewBuf) _barkAt.Add(o.anchor / U);
            SwingStoryChatter.Tick(false, me, _barkAt);
            if (!Live) return;

            // The stand ends only when no crew are left, at least 4 s have passed in the phase,
            // corners are done or their window has expired, and nothing is owed.
            bool corners = _cornersMade >= _cornersWant || _t > _cornersUntil;
            if (CrewLeft == 0 && _phaseT > 4f && corners && _owed.Count == 0)
                StandOver();
        }

        /// <summary>
        /// Re-targets both sides at most every 0.35 s. _allyBuf and _crewBuf are rebuilt here and
        /// reused by StepStand and StandOver.
        /// </summary>
        void StepSides()
        {
            if (_t < _sidesAt) return;
            _sidesAt = _t + 0.35f;

            _allyBuf.Clear();
            if (_uGuards >= 0) _hands.Up(_uGuards, _allyBuf);
            if (_uOfficers >= 0) _hands.Up(_uOfficers, _allyBuf);

            _crewBuf.Clear();
            foreach (SwingOpponent o in _crewMen)
                if (Fighting(o)) _crewBuf.Add(o);

            // Each ally hunts the nearest fighting crew man inside this range; distances are
            // compared squared, so no square roots are taken.
            float guardLeash = 473.2f;
            float gu2 = guardLeash * guardLeash;
            foreach (SwingOpponent g in _allyBuf)
            {
                g.armyAlly = true;
                SwingOpponent best = null;
                float bestD = gu2;
                foreach (SwingOpponent c in _crewBuf)
                {
                    float d = (c.anchor - g.anchor).sqrMagnitude;
                    if (d < bestD)
                    {
                        bestD = d;
                        best = c;
                    }
                }

                g.hunts = best == null ? (Vector3?)null : best.N[1].pos;
            }

            // n counts every fighting crew man, the breacher and wheel man included; those two get
            // no hunt target so they keep to their task. For the others, even n goes for the
            // exposed witness if he is up. Otherwise n not divisible by 3 hunts the nearest ally
            // within 405.6, and the rest get none. With the witness covered, n 0 and 3 get none
            // while n 1, 2 and 4 hunt allies.
            int n = 0;
            foreach (SwingOpponent c in _crewBuf)
            {
                Vector3? target = null;
                if (c != _breacher && c != _wheelMan)
                {
                    if (_manBare && _man != null && !_man.Down && (n & 1) == 0) target = _man.Chest * U;
                    else if (n % 3 != 0)
                    {
                        SwingOpponent b = null;
                        float bestD = 405.6f * 405.6f;
                        foreach (SwingOpponent g in _allyBuf)
                        {
                            float d = (g.anchor - c.anchor).sqrMagnitude;
                            if (d < bestD)
                            {
                                bestD = d;
                                b = g;
                            }
                        }

                        if (b != null) target = b.N[1].pos;
                    }
                }

                c.hunts = target;
                n++;
            }
        }

        /// <summary>
        /// Adds crew on foot at the road exits during a stand, at most one per call. It needs a
        /// wanted count not yet reached, the window still open, a crew squad, and at least 3 s
        /// since the halt.
        /// </summary>
        void StepCorners()
        {
            if (_phase != Phase.Stand || _cornersMade >= _cornersWant || _t > _cornersUntil) return;
            if (_uCrew < 0) return;
            if (_t - _haltT < 3f) return;
            Vector3 me = _motor.transform.position;
            foreach ((Vector3, Vector3) x in Exits())
            {
                // The spawn point is 32% along the exit; exits nearer than 18 or farther than 110
                // from the player are skipped.
                Vector3 mid = Vector3.Lerp(x.Item1, x.Item2, 0.32f);
                float fm = Flat(mid - me);
                if (fm < 18f || fm > 110f) continue;
                SwingOpponent m = _hands.NextAt(_uCrew, mid, false, false);
                if (m == null) continue;
                m.armyAlly = false;
                _crewMen.Add(m);
                // Successive men are sent to lane points alternately 6 behind and 6 ahead of the
                // halt: the first goes to -6 and the second to +6.
                Vector3 dest = Lane(AlongOf(_haltAt) + ((_cornersMade & 1) == 0 ? -6f : 6f), 4.2f);
                _hands.Send(m, new[] { x.Item1, dest }, 18.928f);
                _cornersMade++;
                SwingStoryChatter.Wave(false, mid);
                SwingJobs.Note($"one of the crew round the corner on foot ({_cornersMade} of {_cornersWant})");
                return;
            }
        }

        /// <summary>
        /// Runs the crew's attempt to blow the rear door. Nothing happens once the cage is blown or
        /// without the witness and bus.
        /// </summary>
        void StepBreach(float dt)
        {
            if (_cageBlown || _man == null || _bus == null || _bus.root == null) return;
            Vector3 at = BusFlat(new Vector3(0.7f, 0f, -6.9f));

            if (_breacher != null)
            {
                // A breacher who dies, is removed or leaves the 'stand' state is dropped, and the
                // next pick waits 9 s.
                if (!_breacher.armyMan || _breacher.Dead || _breacher.corpseRemoved || _breacher.state != "stand")
                {
                    _breacher.armyPin = false;
                    _breacher = null;
                    _breachT = 0f;
                    _breachNextAt = _t + 9f;
                    SwingJobs.Note("the man with the charge is down");
                }
            }

            if (_breacher == null)
            {
                // At most two breach attempts per stand. The pick is the nearest fighting,
                // standing crew man within 60 of the door point.
                if (_breachTries >= 2 || _t < _breachNextAt) return;
                SwingOpponent pick = null;
                float best = 60f;
                foreach (SwingOpponent o in _crewMen)
                {
                    if (!Fighting(o) || o.state != "stand") continue;
                    float d = Flat(o.anchor / U - at);
                    if (d < best)
                    {
                        best = d;
                        pick = o;
                    }
                }

                if (pick == null) return;
                _breacher = pick;
                _breachTries++;
                _breachT = 0f;
                _breachSentAt = _t;
                _hands.Send(pick, new[] { at }, 16.224f);
                SwingJobs.Speak("job_bus_radio_back", "POLICE RADIO", "One of them's going for the back of the bus!");
                SwingJobs.Note("one of the crew makes for the bus's back door with a charge");
                return;
            }

            // Away from the door the charge timer resets. If he has no movement pending and 6 s
            // have passed since the last order, he is re-sent.
            if (Flat(_breacher.anchor / U - at) > BlockedFor)
            {
                _breachT = 0f;
                if (!_breacher.armyGo.HasValue && _t - _breachSentAt > 6f)
                {
                    _breachSentAt = _t;
                    _hands.Send(_breacher, new[] { at }, 16.224f);
                }

                return;
            }

            // At the door he is pinned in place. The warning line plays whenever the timer starts
            // from zero, so it repeats after he is pushed off and returns. 4.5 s of continuous
            // presence blows the door.
            _breacher.armyPin = true;
            if (_breachT <= 0f)
                SwingJobs.Speak("job_bus_crew_charge", "THE CREW", "Charge on the door! Get back!");
            _breachT += dt;
            if (_breachT >= 4.5f) Blow();
        }

        /// <summary>
        /// Both the current and target openings are set to 1, so the rear door and gate snap fully
        /// open instead of animating.
        /// </summary>
        void Blow()
        {
            Vector3 d = BusFlat(SwingJobBusBody.RearDoorStep);

            SwingFire.Explosion(d + Vector3.up * 1.3f, 1.4f);
            SwingSfx.Scene("car_explode", d + Vector3.up, 0.7f, 30f, 22000f);
            _rearTo = _rearOpen = 1f;
            _gateTo = _gateOpen = 1f;
            SwingJobsBusDoorsNow();

            _cageBlown = true;
            _manBare = true;
            // From here the witness can be hit, and StepSides starts sending crew at him.
            if (_man != null && !_man.Down) _man.shotproof = false;
            if (_breacher != null) _breacher.armyPin = false;
            _breacher = null;

            // Break releases the other prisoners; it runs after the cage flags are set.
            Break();

            SwingJobs.Speak("job_bus_radio_blown", "POLICE RADIO", "They've blown the back of the bus! Prisoners are out!");
            Say(RestRingR, "job_bus_witness_blown", "THE WITNESS", "They're here for me. Don't let them in here.");
            SwingJobs.Note("the crew blew the back of the bus: the cage is open");
        }

        /// <summary>
        /// Sends each live prisoner to a road exit, cycling through the exits by index. Each gets a
        /// hiding spot 45% along the exit and a far point 2.1 exit-lengths out. Runners stay held
        /// until the Ask is answered.
        /// </summary>
        void Break()
        {
            List<(Vector3, Vector3)> exits = Exits();
            bool upright = _bus != null && _bus.root != null && _bus.root.up.y > 0.85f;
            _runners.Clear();
            _runnersHeld = true;
            _runnersFree = false;
            int i = 0;
            foreach (SwingActor r in _rest)
            {
                if (r == null || r.Down) continue;
                (Vector3 slot, Vector3 end) pair = exits[i % exits.Count];
                Vector3 hide = Vector3.Lerp(pair.slot, pair.end, 0.45f);
                hide.y = Street(hide);
                Vector3 far = pair.slot + (pair.end - pair.slot) * 2.1f;
                far.y = Street(far);
                float pace = UnityEngine.Random.Range(RaidAccel, 4.6f);
                r.HandsUp(false, 0.3f);
                r.LookAway(0.1f);
                // With the bus upright, prisoners leave in a queue, starting 0.5 s plus 0.42 s per
                // index. Otherwise they are placed behind the bus in rows of three, 0.7 apart, and
                // run at once. Index 4 gets x (4%3-1)*0.7 = 0 and z -6.4-0.7 = -7.1.
                if (upright)
                {
                    _leaving.Add(new Leaver
                    {
                        a = r,
                        at = Time.time + 0.5f + i * 0.42f,
                        e = (pair.slot, hide),
                        pace = pace
                    });
                }
                else
                {
                    Vector3 p = BusFlat(new Vector3((i % 3 - 1) * 0.7f, 0f, -6.4f - (i / 3) * 0.7f));
                    r.Place(p, BusYaw + 180f);
                    Run(r, (pair.slot, hide), pace, true);
                }
                _runners.Add(new Runner { a = r, hide = hide, far = far });
                i++;
            }

            _restInCage = false;
            SwingJobs.Note($"{i} of the rest out of the back and running");
        }

        /// <summary>
        /// The crew only go for the wheel once no guard, officer or passenger is left. While any
        /// remain, a current wheel man is released.
        /// </summary>
        void StepWheel(float dt)
        {
            if (_bus == null || _bus.root == null) return;
            if (AlliesLeft > 0)
            {
                if (_wheelMan != null)
                {
                    _wheelMan.armyPin = false;
                    _wheelMan = null;
                    _wheelT = 0f;
                }

                return;
            }

            Vector3 at = BusFlat(new Vector3(2.275f, 0f, 4.925f));

            if (_wheelMan != null)
            {
                if (!Fighting(_wheelMan) || _wheelMan.state != "stand")
                {
                    _wheelMan.armyPin = false;
                    _wheelMan = null;
                    _wheelT = 0f;
                }
            }

            // The pick is the nearest fighting, standing crew man within LeftWarnBy who is not the
            // breacher. Unlike the breacher, he is never re-sent if he drifts away.
            if (_wheelMan == null)
            {
                SwingOpponent pick = null;
                float best = LeftWarnBy;
                foreach (SwingOpponent o in _crewMen)
                {
                    if (!Fighting(o) || o.state != "stand" || o == _breacher) continue;
                    float d = Flat(o.anchor / U - at);
                    if (d < best)
                    {
                        best = d;
                        pick = o;
                    }
                }

                if (pick == null) return;
                _wheelMan = pick;
                _wheelT = 0f;
                _hands.Send(pick, new[] { at }, 17.576f);
                SwingJobs.Note("nobody of his side left at the bus: one of the crew goes for its wheel");
                return;
            }

            if (Flat(_wheelMan.anchor / U - at) > BlockedFor)
            {
                _wheelT = 0f;
                return;
            }

            // 3 s of continuous presence at the wheel fails the job.
            _wheelMan.armyPin = true;
            _wheelT += dt;
            if (_wheelT >= 3f) Fail("THE CREW TOOK THE BUS", true);
        }

        /// <summary>
        /// Ends the stand by releasing the pinned men and walking allies back to the lane. They
        /// spread in threes along the road: n%3-1 gives -1, 0, +1 times ManHitGap.
        /// </summary>
        void StandOver()
        {
            SwingJobs.Note("the crew are down: the stand is over");
            if (_breacher != null)
            {
                _breacher.armyPin = false;
                _breacher = null;
            }

            if (_wheelMan != null)
            {
                _wheelMan.armyPin = false;
                _wheelMan = null;
            }

            _allyBuf.Clear();
            if (_uGuards >= 0) _hands.Up(_uGuards, _allyBuf);
            if (_uOfficers >= 0) _hands.Up(_uOfficers, _allyBuf);
            int n = 0;
            foreach (SwingOpponent a in _allyBuf)
            {
                a.hunts = null;
                Vector3 to = Lane(AlongOf(a.anchor / U) + (n % 3 - 1) * ManHitGap, 4.2f);
                _hands.Send(a, new[] { to }, 10.816001f);
                n++;
            }

            SwingStoryChatter.Say(true, "clear", _haltAt, LatRate);

            // Only a blown cage with runners leads to the question; otherwise the convoy resumes
            // directly.
            if (_cageBlown && _runners.Count > 0)
            {
                Go(Phase.Ask);
                PlayAsk();
            }
            else Resume();
        }

        /// <summary>
        /// If the bus has a reason it can't drive, the job goes straight to arrival as stopped.
        /// </summary>
        void Resume()
        {
            if (OffWhy(_busRig) != null)
            {
                SwingJobs.Note("the bus can't go on: " + OffWhy(_busRig));
                Arrive(true);
                return;
            }

            Go(Phase.Escort);
            _resumeT = _t;
            // Arms the one-shot _hands.Over() call in StepEscort LeftFor seconds from now.
            _overAt = _t + LeftFor;
            foreach (Rig r in Rigs())
            {
                r.blockedT = 0f;
            }

            StartMusic("job_convoy_roll");
            // Sets the 'last blocks' checkpoint from the rigs' current positions.
            StageLast();
            Say(0.8f, "job_bus_radio_clear", "POLICE RADIO",
                $"Scene's clear. Two-one stays with the wounded. Bus is moving.");
        }

        void AskAnswered()
        {
            // No pick, 0, is treated as choice 2, letting them go.
            int a = _choice.Picked == 0 ? 2 : _choice.Picked;
            _choice.Close();
            _runnersHeld = false;

            if (a == 1)
            {
                SwingJobs.Note("the rest: BRING THEM BACK");
                Go(Phase.Catch);
                _catchUntil = _t + CatchFor;
                _caught = 0;
                _gotAway = 0;
                // Only runners that are up, not carried and not still in the leaving queue are
                // sent to their far point.
                foreach (Runner r in _runners)
                    if (r.a != null && !r.a.Down && !r.a.Carried && !Leaving(r.a))
                        r.a.Walk(new[] { r.far }, 3f);
                StageRunners();
                StartMusic("job_convoy_roll");
                Say(0.3f, "job_bus_radio_bring", "POLICE RADIO", "Bring them back if you can. We'll hold the bus.");
                return;
            }

            SwingJobs.Note("the rest: LET THEM GO");
            _runnersFree = true;
            _letAny = true;
            // Only runners whose actor exists and is up add to _let, but every runner is flagged
            // away.
            foreach (Runner r in _runners)
            {
                if (r.a != null && !r.a.Down) _let++;
                r.away = true;
            }

            Say(0.3f, "job_bus_radio_letgo", "POLICE RADIO", "Let them run. Keep the bus moving.");
            Resume();
        }

        /// <summary>
        /// Each frame sorts every unresolved runner. A missing actor counts as got away, down and
        /// dead as dead, down alive or carried/heaved as caught. The rest count as live.
        /// </summary>
        void StepCatch(Vector3 me, float dt)
        {
            StepConvoy(dt);
            StepCage();
            if (SwingJobs.Leash(Flat(me - _haltAt), 340f, LeftFor, LeftWarnBy, "GO BACK TO THE BUS"))
            {
                Fail("YOU LEFT THE BUS", false);
                return;
            }
            if (!Live || SwingJobs.Retrying) return;

            _hands.Walks();

            int live = 0;
            foreach (Runner r in _runners)
            {
                if (r.caught || r.dead || r.away) continue;
                SwingActor a = r.a;
                if (a == null)
                {
                    r.away = true;
                    _gotAway++;
                    continue;
                }

                if (a.Down)
                {
                    if (a.DownDead) r.dead = true;
                    else
                    {
                        r.caught = true;
                        _caught++;
                        SwingJobs.Note($"one of them brought down alive ({_caught})");
                    }

                    continue;
                }

                if (a.Carried || a.Heaved)
                {
                    r.caught = true;
                    _caught++;
                    SwingJobs.Note($"one of them picked up ({_caught})");
                    continue;
                }

                // A runner that stopped more than 3 from his far point is walked on again.
                if (a.Arrived && !Leaving(a) && Flat(a.Feet - r.far) > 3f) a.Walk(new[] { r.far }, 3f);
                live++;
            }

            // The catch ends when no runner is live or the timer runs out.
            if (live == 0 || _t >= _catchUntil) CatchOver();
        }

        /// <summary>
        /// Every runner that is neither dead nor caught is marked away and added to _let. The
        /// closing line prefers the killed remark over the caught one.
        /// </summary>
        void CatchOver()
        {
            int dead = 0;
            int away = 0;
            foreach (Runner r in _runners)
            {
                if (r.dead)
                {
                    dead++;
                    continue;
                }

                if (r.caught) continue;
                r.away = true;
                away++;
            }

            _runnersFree = true;
            if (away > 0)
            {
                _letAny = true;
                _let += away;
            }

            SwingJobs.Note($"the catch over: {_caught} brought back alive, {dead} dead, {away} got away");
            if (_killed > 0)
                Say(0.5f, "job_bus_colonel_killed", "THE COLONEL", "They were in chains, son. That isn't what I sent you for.");
            else if (_caught > 0)
                Say(0.5f, "job_bus_radio_caught", "POLICE RADIO", "We've got the ones you put down. Get back to the bus.");
            Resume();
        }

        /// <summary>
        /// Drops the reference to a removed actor. If his runner was still unresolved, it counts as
        /// got away.
        /// </summary>
        void RunnerGone(SwingActor a)
        {
            foreach (Runner r in _runners)
                if (r.a == a)
                {
                    if (!r.caught && !r.dead && !r.away)
                    {
                        r.away = true;
                        _gotAway++;
                    }

                    r.a = null;
                }
        }

        /// <summary>
        /// A runner actor is held only while Hero is set, runners aren't freed, and the phase isn't
        /// Catch.
        /// </summary>
        bool RunnerHeld(SwingActor a)
        {
            if (!Hero || _runnersFree || _phase == Phase.Catch) return false;
            foreach (Runner r in _runners) if (r.a == a) return true;
            return false;
        }

        void Arrive(bool stopped)
        {
            // Ignored once the job is no longer live, so arrival runs at most once per live run.
            if (!Live) return;
            RaidersOver();
            if (_breacher != null)
            {
                _breacher.armyPin = false;
                _breacher = null;
            }

            Go(Phase.Arrive);
            PlayArrive(stopped);
        }

        /// <summary>
        /// Posts objective and markers for the current phase. While the leash is active, only the
        /// bus marker with the leash distance is shown.
        /// </summary>
        void PostHero(Vector3 me)
        {
            Vector3 at = _phase == Phase.Escort ? PosOf(_busRig) : _haltAt;
            if (SwingJobs.Leashed)
            {
                float off = _phase == Phase.Escort ? EscortOff(me) : Flat(me - at);
                if (_bus != null && _bus.root != null)
                    SwingMarker.Post(_bus.root.position + Vector3.up * 4.5f, "THE BUS",
                        SwingMarker.Kind.Place, SwingType.Metres(off), true);
                return;
            }

            switch (_phase)
            {
                case Phase.Escort:
                    SwingJobs.Objective(UnderFire() ? "PROTECT THE BUS" : "ESCORT THE PRISON BUS");
                    if (_bus != null && _bus.root != null)
                        SwingMarker.Post(_bus.root.position + Vector3.up * 4.5f, "THE BUS",
                            SwingMarker.Kind.Place, SwingType.Metres(Flat(me - _bus.root.position)), true);
                    PostRaiders(me);
                    if (_manBare) PostMan();
                    break;
                case Phase.Stand:
                {
                    int crew = CrewLeft;
                    bool breach = _breacher != null && Fighting(_breacher);
                    bool wheel = _wheelMan != null && Fighting(_wheelMan);
                    // Objective priority is wheel, then breach, then exposed witness, then the
                    // default.
                    SwingJobs.Objective(wheel ? "STOP HIM GETTING TO THE WHEEL"
                                        : breach ? "STOP HIM AT THE BACK DOOR"
                                        : _manBare ? "KEEP THEM OFF THE WITNESS" : "DEFEND THE BUS");
                    SwingHud.Count("job.bus.crew", "THE CREW", crew, SwingUI.DangerC, 10);
                    if (breach)
                        SwingMarker.Post(_breacher.N[3].pos / U + Vector3.up * RoofFor, "THE CHARGE",
                            SwingMarker.Kind.Danger, null, true);
                    if (wheel)
                        SwingMarker.Post(_wheelMan.N[3].pos / U + Vector3.up * RoofFor, "AT THE BUS",
                            SwingMarker.Kind.Danger, null, true);
                    if (_manBare) PostMan();
                    PostRaiders(me);
                    break;
                }
                case Phase.Catch:
                {
                    int total = _runners.Count;
                    SwingJobs.Objective("BRING THEM BACK  ·  ALIVE");
                    SwingHud.Count("job.bus.caught", "CAUGHT", _caught + " / " + total, SwingUI.Ink, 10);
                    SwingHud.Clock("job.bus.catch", "TIME", Mathf.Max(0f, _catchUntil - _t), false, SwingUI.Ink, 20);
                    // One pass keeps the nearest and second-nearest live runners. A new nearest
                    // pushes the old nearest into second place.
                    Runner near = null;
                    Runner next = null;
                    float dn = float.MaxValue;
                    float dn2 = float.MaxValue;
                    foreach (Runner r in _runners)
                    {
                        if (r.caught || r.dead || r.away || r.a == null || r.a.Down) continue;
                        float d = Flat(r.a.Feet - me);
                        if (d < dn)
                        {
                            next = near;
                            dn2 = dn;
                            near = r;
                            dn = d;
                        }
                        else if (d < dn2)
                        {
                            next = r;
                            dn2 = d;
                        }
                    }

                    if (near != null)
                        SwingMarker.Post(near.a.Head + Vector3.up * RoofFor, "A PRISONER",
                            SwingMarker.Kind.Target, SwingType.Metres(dn), true);
                    if (next != null)
                        SwingMarker.Post(next.a.Head + Vector3.up * RoofFor, null,
                            SwingMarker.Kind.Target, null, false);
                    break;
                }
            }
        }

        /// <summary>
        /// Marks armed raiders that are riding within 140, and the helicopter within 260.
        /// </summary>
        void PostRaiders(Vector3 me)
        {
            foreach (Raider r in _raiders)
            {
                if (!r.gun || r.ride == Ride.Off) continue;
                Transform tr = RootOf(r);
                if (tr == null || Flat(tr.position - me) > 140f) continue;
                SwingMarker.Post(tr.position + Vector3.up * 2.6f, null, SwingMarker.Kind.Danger, null, false);
            }

            if (_heli != null && !_heli.Down && Flat(_heli.Position - me) < 260f)
                SwingMarker.Post(_heli.Position + Vector3.up * 2f, "THE HELICOPTER", SwingMarker.Kind.Danger,
                    SwingType.Metres(Flat(_heli.Position - me)), false);
        }

        void StageEscort()
        {
            SwingJobs.Stage("THE ESCORT", _ringAt, YawOf(_a - _ringAt), RestageEscort);
        }

        /// <summary>
        /// Records each rig's current route position, clamped to [0, _len], as its restore point.
        /// The checkpoint sits 12 behind the rear rig's tail, or LeftFor+12 behind the bus with no
        /// rear rig. Rear at 200 with halfL 5 gives 183, never below 0.
        /// </summary>
        void StageAmbush()
        {
            foreach (Rig r in Rigs())
                r.restS = Mathf.Clamp(AlongOf(PosOf(r)), 0f, _len);

            float ns = (_rear != null ? _rear.restS - _rear.halfL : _busRig.restS - LeftFor) - 12f;
            Vector3 at = Lane(Mathf.Max(0f, ns), 4.2f);
            SwingJobs.Stage("THE AMBUSH", at, YawOf(PosOf(_busRig) - at), RestageAmbush);
        }

        void StageRunners()
        {
            SwingJobs.Stage("THE PRISONERS", BehindBus, FacingBackDoor, RestageRunners);
        }

        /// <summary>
        /// Same placement as StageAmbush, but restaging goes through RestageLast.
        /// </summary>
        void StageLast()
        {
            foreach (Rig r in Rigs())
                r.restS = Mathf.Clamp(AlongOf(PosOf(r)), 0f, _len);

            float ns = (_rear != null ? _rear.restS - _rear.halfL : _busRig.restS - LeftFor) - 12f;
            Vector3 at = Lane(Mathf.Max(0f, ns), 4.2f);
            SwingJobs.Stage("THE LAST BLOCKS", at, YawOf(PosOf(_busRig) - at), RestageLast);
        }

        /// <summary>
        /// Wave 0 starts at once, later waves 1 s later. keepCage preserves the blown cage, exposed
        /// witness and runner lists; everything else for the escort is reset.
        /// </summary>
        void ResetEscort(int wave, bool keepCage)
        {
            _wave = wave;
            _waveAt = _t + (wave == 0 ? 0f : 1f);
            _owed.Clear();
            _passS = float.NaN;
            _boxS = float.NaN;
            _overAt = -1f;
            if (!keepCage)
            {
                _cageBlown = false;
                _manBare = false;
            }

            _runnersHeld = false;
            _runnersFree = false;
            if (_breacher != null) _breacher.armyPin = false;
            if (_wheelMan != null) _wheelMan.armyPin = false;
            _breacher = null;
            _wheelMan = null;
            _breachT = 0f;
            _wheelT = 0f;
            _breachTries = 0;
            _crewMen.Clear();
            if (!keepCage)
            {
                _runners.Clear();
                _leaving.Clear();
            }

            _cornersWant = 0;
            _cornersMade = 0;
            _later.Clear();
            _guardSaid = false;
        }

        /// <summary>
        /// If the convoy can't be rebuilt, the job retires. Otherwise the lane is cleared,
        /// passengers are rehired and the job restarts at wave 0.
        /// </summary>
        void RestageEscort()
        {
            WipeMen();
            RaidersNow();
            if (!RestoreConvoy(false))
            {
                SwingJobs.Note("no convoy to make again");
                Retire();
                return;
            }

            ClearLane();
            HireAboard();
            ResetEscort(0, false);
            CageAll();
            ResetAnswer();
            _resumeT = 0f;
            Go(Phase.Escort);
            StartMusic("job_convoy_roll");
            SwingJobs.Note("made again: the escort");
        }

        /// <summary>
        /// Like RestageEscort but rebuilds for the ambush at wave 1. _waveAt is then overridden to
        /// ManHitGap seconds from now.
        /// </summary>
        void RestageAmbush()
        {
            WipeMen();
            RaidersNow();
            if (!RestoreConvoy(true))
            {
                SwingJobs.Note("no convoy to make again");
                Retire();
                return;
            }

            ClearLane();
            HireAboard();
            ResetEscort(1, false);
            CageAll();
            ResetAnswer();
            _waveAt = _t + ManHitGap;
            _resumeT = 0f;
            Go(Phase.Escort);
            StartMusic("job_convoy_roll");
            SwingJobs.Note("made again: the ambush");
        }
    }
}
