/*
 * Tracks the player's shots as timed rounds and drives the guards, the target and his car through
 * the job's phases, with the HUD text and markers that go with them. WatchRounds turns each new
 * shot into a round with a due time. At that time the round either hits the seated target (passing
 * the job) or, if nothing went down, counts as a miss that raises the alarm. StepGuards and
 * StepTarget run the guards and the current phase, and both call Alarm, which sets the shared
 * _alarm flag once and reroutes the target by phase. Pass, Fail, StepAfter and StrikeAll end the
 * job and clear its cast. _phase, _phaseT, _downs, _rounds, _lostT and _targetAboard are shared
 * across all of these.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobSniper : MonoBehaviour
    {
        void WatchRounds()
        {
            // Rounds are only tracked through the gunner; without one nothing is logged or
            // resolved.
            if (_gun == null)
                return;

            var cam = Camera.main;
            // A change in ShotCount since the last call logs one round, however large the change
            // was.
            if (_gun.ShotCount != _shotsSeen)
            {
                _shotsSeen = _gun.ShotCount;
                // The aim used is the camera pose stored on an earlier call (it is refreshed
                // below), and a zero direction, as left by ClearCast, means no pose has been
                // stored yet.
                if (_aimDir != Vector3.zero)
                {
                    var eye = _aimEye;
                    // Flight distance runs to the car seat while the target is aboard, otherwise
                    // to the fixed point W(0, LookTurn, 6).
                    var through = _targetAboard && _car != null && _car.root != null ? SeatPoint : W(0f, LookTurn, 6f);
                    var speed = _gun.Current == SwingGunner.Weapon.Sniper ? _gun.sniperBulletSpeed
                        : _gun.Current == SwingGunner.Weapon.Rifle ? _gun.rifleBulletSpeed
                        : _gun.Current == SwingGunner.Weapon.Shotgun ? _gun.shotgunBulletSpeed : _gun.pistolBulletSpeed;
                    // Flight time is distance over the weapon's bullet speed, floored at 1 to
                    // avoid dividing by zero; e.g. 300 m at 600 m/s gives 0.5 s, so the round
                    // falls due at _t + 0.5.
                    var flight = Vector3.Distance(eye, through) / Mathf.Max(1f, speed);
                    // The _downs snapshot lets the miss check see whether anything went down
                    // between firing and resolving.
                    _rounds.Add(new Round { due = _t + flight, flight = flight, eye = eye, dir = _aimDir, downs = _downs });
                }
            }
            // While the bullet camera rides, the stored aim is kept so the flying camera is not
            // taken for the player's aim.
            if (cam != null && !SwingBulletCam.Riding)
            {
                _aimEye = cam.transform.position;
                _aimDir = cam.transform.forward;
            }
            for (var i = 0; i < _rounds.Count; i++)
            {
                var r = _rounds[i];
                // Rounds not yet due are skipped; the loop removes with i-- so the next round is
                // not skipped after a removal.
                if (_t < r.due)
                    continue;

                // A due round that lands in the seat ends tracking at once: RoundInSeat has
                // already passed the job, so every other round is discarded.
                if (_targetAboard && _car != null && _car.root != null && RoundInSeat(r))
                {
                    _rounds.Clear();
                    return;
                }
                // Under alarm a miss means nothing, so a round is just dropped once its 0.12 s hit
                // window has gone.
                if (_alarm)
                {
                    if (_t > r.due + 0.12f)
                        _rounds.RemoveAt(i--);
                }
                else if (_t >= r.due + 0.4f)
                {
                    // Without the alarm, a round is judged a miss only 0.4 s after it fell due,
                    // giving any guard it killed time to raise _downs first.
                    _rounds.RemoveAt(i--);
                    // Nothing went down since the shot, so the round counts as a miss if its line
                    // passed close enough to the chest point.
                    if (_downs == r.downs)
                    {
                        var chest = W(0f, LookTurn, 6f);
                        // dot is the distance along the shot to the closest approach and miss the
                        // offset there; e.g. eye at the origin, direction forward and chest at (1,
                        // 0, 100) give dot 100 and a miss of 1 m, which raises the alarm if 1 <
                        // SeesBodyFrom.
                        var dot = Vector3.Dot(chest - r.eye, r.dir);
                        var miss = r.eye + r.dir * dot - chest;
                        if (dot > 0f && miss.magnitude < SeesBodyFrom)
                        {
                            Alarm("YOU MISSED. THEY HEARD THE ROUND");
                            return;
                        }
                    }
                }
            }
        }

        // The round was going to stop in him, so it does.
        bool RoundInSeat(Round r)
        {
            // The hit can land only within 0.12 s of the due time; later calls treat the round as
            // gone past.
            if (_t > r.due + 0.12f)
                return false;

            var chest = SeatPoint;
            var dot = Vector3.Dot(chest - r.eye, r.dir);
            // A seat behind the shooter can't be hit.
            if (dot <= 0f)
                return false;
            // Only the sniper round drops, by 0.5·g·t²; e.g. dropGravity 9.8 and flight 0.5 s
            // lower the line by 1.225 m before the 0.5 m hit test.
            var drop = _gun.IsSniper ? 0.5f * _gun.dropGravity * r.flight * r.flight : 0f;
            var closest = r.eye + r.dir * dot + Vector3.down * drop;
            if ((closest - chest).magnitude > 0.5f)
                return false;

            // Nothing between the muzzle and the glass.
            if (dot > DriveClear && !Clear(r.eye, r.eye + r.dir * (dot - 3f)))
                return false;

            // The slump plays only while the driver is shown seated.
            var head = SwingFidelityCar.SeatedDriverTransform(_car);
            if (head != null && _seated)
                SwingSlump.Begin(head, _car, true, r.dir);
            if (SwingBreakable.GoreOn)
                SwingBreakable.BloodSpray(chest, r.dir, 30f);
            SwingReticle.Hit(true);
            SwingSfx.HitConfirm(true);
            CoastCar();
            // An excused target costs no morality.
            if (!SwingJobs.Excused(_target))
                SwingMorality.Harm(SwingMorality.Who.Defenceless, 1f, "killed the general", chest, false, false, false);
            // _downs is counted before Pass so the kill shows in the round snapshots.
            _downs++;
            Pass();
            return true;
        }

        // Another guard standing with a clear view of the spot.
        Guard Onlooker(Guard g, Vector3 at)
        {
            // The first qualifying guard in list order is returned, so list order decides which
            // witness gets named.
            foreach (var o in _guards)
                if (o != g && Up(o) && Sees(o, at))
                    return o;
            return null;
        }

        bool SeenByAnother(Guard g, Vector3 at)
        {
            return Onlooker(g, at) != null;
        }

        void GuardDown(Guard g)
        {
            // Guards falling after the job has ended are not counted.
            if (!InPlay)
                return;

            _downs++;
            var here = Body(g);
            Log("guard " + g.post + " down, " + g.where + (g.watched ? ", watched" : ""));
            // Before the alarm, the first other guard who saw the spot is kept as a named witness;
            // StepGuards then uses the shorter SawFor delay while that witness stays up.
            g.witness = _alarm ? null : Onlooker(g, here);
            // The sighting timer starts fresh for this body.
            g.seenT = 0f;
            SwingSfx.Ui("gate");
            // During the meeting the drop itself can be seen from the meet.
            if (_phase == Phase.Meet && !_alarm && MeetSees(here))
                Alarm("THEY SAW HIM DROP");
        }

        /// <summary>
        /// Recounted on every read, so each use walks the whole guard list.
        /// </summary>
        int GuardsUp
        {
            get
            {
                var n = 0;
                foreach (var g in _guards)
                    if (Up(g))
                        n++;
                return n;
            }
        }

        void StepGuards(Vector3 me, float dt)
        {
            // While the hands are on, they walk and are held to GuardsRange around _o each step.
            if (_handsOn)
            {
                _hands.Walks();
                _hands.Keep(_o, GuardsRange);
            }
            var terrace = W(0f, 0f, 8f);
            // Coming within 30 m flat of the terrace below _o.y + LeftFor, while any guard stands,
            // is spotted at once.
            if (!_alarm && Flat(me - terrace) < 30f && me.y < _o.y + LeftFor && GuardsUp > 0)
            {
                Alarm("THEY'VE SEEN YOU");
                return;
            }

            foreach (var g in _guards)
            {
                var o = g.o;
                if (o == null)
                    continue;

                // A guard leaves play when dead, when his corpse is removed or when he stops being
                // an army man, but only a death goes through GuardDown and counts toward _downs.
                if (!g.down && (o.Dead || o.corpseRemoved || !o.armyMan))
                {
                    g.down = true;
                    if (o.Dead)
                    {
                        GuardDown(g);
                        // Stepping stops if the job left play during GuardDown.
                        if (!InPlay)
                            return;
                    }
                }

                if (g.down)
                {
                    // A fallen body seen by its named witness or by another standing guard builds
                    // up seenT until SawFor or BodyFor, and losing sight resets it to zero.
                    if (!_alarm && Fallen(g))
                    {
                        var here = Body(g);
                        var saw = SeenByAnother(g, here);
                        var named = g.witness != null && Up(g.witness);
                        if (named || saw)
                        {
                            g.seenT += dt;
                            if (g.seenT > (named ? SawFor : BodyFor))
                            {
                                Alarm(named ? "THEY SAW HIM DROP" : "THEY FOUND A BODY");
                                return;
                            }
                        }
                        else
                        {
                            g.seenT = 0f;
                        }
                    }
                    continue;
                }

                // A standing guard with no move order is pinned in place.
                if (!o.armyGo.HasValue && o.state == "stand")
                    o.armyPin = true;

                if (!_alarm && Hurt(g))
                {
                    Alarm("A GUARD LIVED THROUGH THE ROUND");
                    return;
                }

                // && binds before ||, so a guard is watched when another guard sees his feet, or
                // during the meeting when the meet sees his body.
                g.watched = !_alarm && (SeenByAnother(g, Feet(g)) || _phase == Phase.Meet && MeetSees(Body(g)));
                if (_alarm)
                {
                    ReturnFire(g);
                    continue;
                }

                // Only walking guards with no move order patrol.
                if (!g.walks || o.armyGo.HasValue)
                    continue;

                // Every 3 s a walker turns and heads for the other end of his beat, beatTo or
                // home.
                g.waitT -= dt;
                if (g.waitT <= 0f)
                {
                    g.atEnd = !g.atEnd;
                    g.waitT = 3f;
                    Beat(g, g.atEnd ? g.beatTo : g.home);
                }
            }
        }

        void ReturnFire(Guard g)
        {
            // The noticed flag makes Loose run once per guard.
            if (g.noticed)
                return;

            g.noticed = true;
            Loose(g);
        }

        void Alarm(string why, bool said = false)
        {
            // Only the first alarm of a job counts; later calls and calls after the job ends do
            // nothing.
            if (_alarm || !InPlay)
                return;

            _alarm = true;
            SwingSfx.Ui("crime_alert");
            SwingToast.Say(why, SwingToast.Rank.Info, 4f, "job.sniper");
            // said lets a caller that already spoke skip the spoken line.
            if (!said)
                SwingJobs.Speak(
                    Hero ? "job_sniper_colonel_alarm" : "job_sniper_shark_alarm",
                    Hero ? "THE COLONEL" : "THE SHARK MAN",
                    Hero ? "They know. Don't let him get away." : "He's been warned. Do not lose him.");
            // Pending rounds are dropped so none is judged as a miss after the alarm.
            _rounds.Clear();
            StartMusic("job_sniper_chase");
            Log("the alarm (" + why + ") in " + _phase);
            // In Guards no car exists yet, so _carSaid is reset and StepTarget spawns the car and
            // sends it to flee. Arrive flees at once. From the table he walks back through _front
            // and _stand to the door and bolts if his car is still usable; otherwise he runs on
            // foot.
            switch (_phase)
            {
                case Phase.Guards:
                    _carSaid = false;
                    break;
                case Phase.Arrive:
                    Flee();
                    break;
                case Phase.Meet:
                    MeetScatter();
                    HeGoes();
                    break;
                case Phase.Out:
                case Phase.Table:
                    if (_car != null && _car.root != null && !_car.loose)
                    {
                        _target.LookAway(0f);
                        _target.HandsUp(false, 0.45f);
                        _target.Walk(_phase == Phase.Table ? new[] { _front, _stand, _door } : new[] { _door }, 4.6f);
                        Go(Phase.Bolt);
                    }
                    else
                    {
                        RunForIt();
                    }
                    break;
            }
        }

        /// <summary>
        /// The escape route is planned, the lost timer reset and the engine sound started before
        /// the phase changes.
        /// </summary>
        void Flee()
        {
            FleeRoute();
            _lostT = 0f;
            if (_engine != null && _engine.clip != null && !_engine.isPlaying)
                _engine.Play();
            Go(Phase.Flee);
        }

        void StepTarget(Vector3 me, float dt)
        {
            switch (_phase)
            {
                case Phase.Guards:
                {
                    // The car sets off on the alarm, two seconds after the last guard falls, or
                    // once CarBy seconds pass; && binds before ||.
                    if (!(_alarm || GuardsUp == 0 && _phaseT > 2f || _phaseT > CarBy))
                        return;

                    // SpawnCar fails while no loop point is out of sight, and the wait is logged
                    // only once until a car spawns.
                    if (!SpawnCar())
                    {
                        if (!_carSaid)
                        {
                            _carSaid = true;
                            Log("his car waits for a place out of his sight");
                        }
                        return;
                    }
                    _carSaid = false;
                    if (_alarm)
                    {
                        Flee();
                        return;
                    }
                    SwingJobs.Speak(
                        Hero ? "job_sniper_colonel_car" : "job_sniper_shark_car",
                        Hero ? "THE COLONEL" : "THE SHARK MAN",
                        Hero ? "That's his car. Wait for him to step out." : "His car. Let him step out of it.");
                    Go(Phase.Arrive);
                    break;
                }
                case Phase.Arrive:
                    SeatHim();
                    // A car hit before he steps out raises the alarm. From Arrive, Alarm has
                    // already moved to Flee, so he abandons the car on foot either way.
                    if (CarBeat)
                    {
                        if (!_alarm)
                            Alarm("THEY'VE SEEN THE CAR HIT");
                        if (_phase == Phase.Flee || _phase == Phase.Arrive)
                            RunForIt();
                        break;
                    }
                    // DriveCar returning true marks the car reaching its stop, where he gets out
                    // at _stand facing _front.
                    if (DriveCar(dt, false))
                    {
                        _speed = 0f;
                        PlaceCar(_car.root.position, dt);
                        SeatEmpty();
                        _targetAboard = false;
                        _target.Place(_stand, Yaw(_front - _stand));
                        _target.Show(true);
                        _target.ghost = false;
                        SwingSfx.Scene("car_door_shut", _door, 1f, 8f, 22000f);
                        Go(Phase.Out);
                    }
                    break;
                case Phase.Meet:
                    StepMeet(me, dt);
                    break;
                case Phase.Out:
                    // He waits eight seconds by the car before walking to the table.
                    if (_phaseT < 8f)
                        return;
                    _target.Walk(new[] { _front, W(TableMark) }, LookTurn, SetYaw);
                    Go(Phase.Table);
                    break;
                case Phase.Table:
                    if (!_target.Arrived)
                    {
                        // _phaseT is held at zero while he walks, so the 2.5 s and StaysFor checks
                        // count from his arrival.
                        _phaseT = 0f;
                        return;
                    }
                    // Once seated, he finds any fallen guard within SeesBodyFrom of his feet.
                    if (_phaseT > 2.5f)
                        foreach (var g in _guards)
                            if (Fallen(g) && Flat(Body(g) - _target.Feet) < SeesBodyFrom)
                            {
                                Alarm("HE FOUND A BODY");
                                return;
                            }
                    if (_phaseT > StaysFor)
                        Alarm("THE MEETING IS OVER. HE'S LEAVING");
                    break;
                case Phase.Bolt:
                    // A lost or hit car sends him running on foot.
                    if (_car == null || _car.root == null || CarBeat)
                    {
                        RunForIt();
                        break;
                    }
                    if (!_target.Arrived)
                    {
                        // If he is still short of the door after ArriveSpeed seconds of phase
                        // time, he gives up and runs.
                        if (_phaseT > ArriveSpeed)
                            RunForIt();
                        break;
                    }
                    // At the door he is hidden and marked aboard, so hits now go through
                    // RoundInSeat.
                    _target.Show(false);
                    _target.ghost = true;
                    _targetAboard = true;
                    _seated = false;
                    SwingSfx.Scene("car_door_shut", _door, 1f, 8f, 22000f);
                    _speed = 0f;
                    Flee();
                    break;
                case Phase.Flee:
                    SeatHim();
                    if (CarBeat)
                    {
                        RunForIt();
                        break;
                    }
                    // Reaching the end of the route counts as leaving the chase if the player was
                    // already lost over a second without closing in; otherwise he simply got away.
                    if (DriveCar(dt, true))
                    {
                        if (_lostT > 1f && !Chased)
                            Fail("YOU LEFT THE CHASE");
                        else
                            Stumble("HE GOT OUT OF THE CITY");
                    }
                    else
                    {
                        Lost(_car.root.position, me, dt);
                    }
                    break;
                case Phase.OnFoot:
                    if (_target == null)
                    {
                        Stumble("HE GOT AWAY");
                        break;
                    }
                    // At the end of his run he puts his hands up and faces the player.
                    if (_target.Arrived && !_target.HandsAreUp)
                    {
                        _target.HandsUp(true, 0.45f);
                        _target.TurnTo(me);
                    }
                    Lost(_target.Feet, me, dt);
                    break;
            }
        }

        bool Chased
        {
            // The chase counts when the ground closed is at least 4 m per second lost; e.g. after
            // 10 s lost, 40 m made toward him.
            get { return _closed >= 4f * _lostT; }
        }

        void Lost(Vector3 him, Vector3 me, float dt)
        {
            var toward = him - me;
            var run = me - _lostMe;
            _lostMe = me;
            // Within 420 m flat the player is in touch, and both counters reset.
            if (Flat(toward) <= 420f)
            {
                _lostT = 0f;
                _closed = 0f;
                return;
            }
            toward.y = 0f;
            run.y = 0f;
            // The first lost frame starts _closed at zero. A jump longer than TravelJump sets it
            // to -100000, so Chased stays false until the player is back in range; otherwise each
            // frame adds the run made toward him.
            if (_lostT <= 0f)
                _closed = 0f;
            else if (run.magnitude > TravelJump)
                _closed = -100000f;
            else
                _closed += Vector3.Dot(run, toward.normalized);
            _lostT += dt;
            // After 15 s out of range the chase ends, as lost if the player closed in, as failed
            // if not.
            if (_lostT <= 15f)
                return;
            Log(string.Format("lost at {0:0} m, {1:0} m made toward him in {2:0} s: {3}",
                Flat(him - me), _closed, _lostT, Chased ? "lost him" : "he left"));
            if (Chased)
                Stumble("YOU LOST HIM");
            else
                Fail("YOU LEFT THE CHASE");
        }

        void RunForIt()
        {
            // If he is in the car, he is put out at the left door 1.7 m from the root, or at the
            // right one when the left is blocked. With no car he appears beside its last spot, or
            // at _stand if that spot is zero.
            if (_targetAboard)
            {
                CoastCar();
                SeatEmpty();
                _targetAboard = false;
                Vector3 door;
                if (_car != null && _car.root != null)
                {
                    var left = _car.root.position - _car.root.right * 1.7f;
                    var right = _car.root.position + _car.root.right * 1.7f;
                    door = Physics.CheckSphere(left + Vector3.up, Sink, -5, QueryTriggerInteraction.Ignore) ? right : left;
                }
                else
                {
                    door = _carLast != Vector3.zero ? _carLast + _r * 2f : _stand;
                }
                // Heights come from the street surface, which works in units scaled by U, so
                // positions are multiplied by U and the result divided back.
                door.y = SwingCityBoxes.StreetSurfaceHeightAt(door.x * U, door.z * U) / U;
                _target.Place(door, Yaw(door - _motor.transform.position));
                _target.Show(true);
                _target.ghost = false;
                SwingSfx.Scene("car_door_open", door, 1f, 8f, 22000f);
            }

            var o = _target.Feet;
            _target.keepHeight = false;
            // He runs away from the player; if the player is on top of him, he runs along world
            // forward.
            var away = o - _motor.transform.position;
            away.y = 0f;
            away = away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward;
            var far = o;
            var best = 0f;
            // Headings tried in order are 0, -30, +30, -60, +60, -90, +90 and -120 degrees from
            // away.
            for (var i = 0; i < 8; i++)
            {
                var heading = Quaternion.Euler(0f, (i % 2 == 0 ? 1f : -1f) * ((i + 1) / 2) * 30f, 0f) * away;
                // Each heading allows up to 40 m, cut to 0.6 m short of the first hit.
                var gap = 40f;
                if (Physics.SphereCast(o + Vector3.up, 0.3f, heading, out var hit, gap, -5, QueryTriggerInteraction.Ignore))
                    gap = hit.distance - 0.6f;
                // A heading replaces the best only by beating it by more than 3 m, and the search
                // stops past 30 m; e.g. 0 degrees blocked at 10.6 m gives 10, then a clear -30
                // gives 40 and ends the search.
                if (gap > best + 3f)
                {
                    best = gap;
                    far = o + heading * gap;
                }
                if (best > 30f)
                    break;
            }
            far.y = SwingCityBoxes.StreetSurfaceHeightAt(far.x * U, far.z * U) / U;
            _target.Walk(new[] { far }, 4.8f);
            _lostT = 0f;
            Go(Phase.OnFoot);
        }

        void TargetDown()
        {
            if (_target == null)
                return;

            // Fell decides kill or hurt; the job passes only if it is still in play afterwards.
            SwingJobs.Fell(_target, "killed the general", "hurt the general");
            if (!InPlay)
                return;

            _downs++;
            if (_engine != null)
                _engine.Stop();
            Pass();
        }

        void Post(Vector3 me)
        {
            if (!SwingHud.Play || SwingBulletCam.Riding)
                return;

            var scoped = _gun != null && _gun.Scoped;
            string text = null;

            switch (_phase)
            {
                case Phase.Guards:
                    if (_alarm)
                        text = "THEY'VE WARNED HIM  ·  GET DOWN TO THE CAR AND STOP HIS";
                    else if (_carSaid)
                        text = "HIS CAR IS COMING  ·  WATCH THE TERRACE THROUGH THE SCOPE";
                    else if (GuardsUp == 0)
                        text = "WAIT FOR THE " + TargetWord + "'S CAR";
                    else
                        text = "TAKE OUT THE GUARDS  ·  NEVER ONE ANOTHER CAN SEE  ·  DON'T MISS";
                    break;
                case Phase.Meet:
                    text = MeetObjective;
                    var left = MeetLeft();
                    // The countdown is a body-found warning when MeetLeft falls short of the time
                    // the meeting has left.
                    var casualty = left < MeetFor - _meetT - 0.01f;
                    // Shown under 15 s as 0:SS, rounded up and floored at zero.
                    if (left < 15f)
                        SwingHud.Count("job.sniper.meet", casualty ? "BODY FOUND IN" : "HE LEAVES IN",
                            "0:" + Mathf.CeilToInt(Mathf.Max(0f, left)).ToString("00"), SwingUI.DangerC, 11);
                    break;
                case Phase.Arrive:
                    text = "WAIT FOR THE " + TargetWord + " TO STEP OUT";
                    break;
                case Phase.Out:
                case Phase.Table:
                    text = "TAKE OUT THE " + TargetWord + " BEFORE HE FINDS A BODY";
                    break;
                case Phase.Bolt:
                    text = "TAKE OUT THE " + TargetWord + " BEFORE HE REACHES HIS CAR";
                    break;
                case Phase.Flee:
                    text = RouteLength - _s < NearlyOut
                        ? "HE'S NEARLY OUT OF THE CITY  ·  STOP HIS CAR"
                        : "CHASE THE " + TargetWord + "  ·  SHOOT OR RAM HIS CAR TO STOP IT";
                    break;
                case Phase.OnFoot:
                    text = "TAKE OUT THE " + TargetWord;
                    break;
            }

            if (_phase == Phase.Flee || _phase == Phase.OnFoot)
            {
                // Only while he flees or runs is his position tracked for the losing warning.
                Vector3? him = _phase == Phase.Flee
                    ? (_car != null && _car.root != null ? _car.root.position : (Vector3?)null)
                    : (_target != null ? _target.Feet : (Vector3?)null);
                if (_phase == Phase.Flee && RouteLength - _s < NearlyOut)
                    SwingHud.Count("job.sniper.out", "OUT IN", SwingType.Metres(Mathf.Max(0f, RouteLength - _s)), SwingUI.DangerC, 12);
                // The warning appears while lost or beyond WarnAt, and the countdown shows the 15
                // s left before Lost ends the chase.
                if (him != null && (_lostT > 0f || Flat(him.Value - me) > WarnAt))
                {
                    text = "YOU'RE LOSING HIM  ·  CLOSE IN";
                    if (_lostT > 0f)
                        SwingHud.Count("job.sniper.lost", "LOST IN", "0:" + Mathf.CeilToInt(Mathf.Max(0f, 15f - _lostT)).ToString("00"), SwingUI.DangerC, 13);
                }
                // High near the nest, the way down is marked; otherwise a car within 90 m is
                // marked when the player isn't driving.
                if (me.y > _foot.y + 8f && Flat(me - _nest) < 25f)
                    SwingMarker.Post(_nest + Vector3.up * 0.9f, "THE WAY DOWN", SwingMarker.Kind.Place, null, true);
                else if (!SwingDriver.Active && _ride != null && _ride.root != null && Flat(_ride.root.position - me) < 90f)
                    SwingMarker.Post(_ride.root.position + Vector3.up * 2f, "A CAR", SwingMarker.Kind.Place, null, true);
            }
            else if (me.y < _foot.y + 4f && Flat(me - _foot) < 120f)
            {
                SwingMarker.Post(_foot + Vector3.up * 2.6f, "BACK UP TO THE NEST", SwingMarker.Kind.Place, null, true);
            }

            // The car countdown appears only once the phase has run past GuardsRange seconds.
            if (_phase == Phase.Guards && !_alarm && GuardsUp > 0 && _phaseT > GuardsRange)
            {
                SwingHud.Count("job.sniper.car", "HIS CAR IN", "0:" + Mathf.CeilToInt(Mathf.Max(0f, CarBy - _phaseT)).ToString("00"), SwingUI.Ink, 11);
            }

            SwingJobs.Objective(text);

            var standing = GuardsUp;
            if (!_alarm && standing > 0)
                SwingHud.Count("job.sniper.guards", "GUARDS", standing + " OF " + _guards.Count, SwingUI.Ink, 10);
            foreach (var g in _guards)
            {
                if (!Up(g))
                    continue;
                var head = Feet(g) + Vector3.up * 2.3f;
                // Under alarm, only guards within 200 m are marked, as danger; a watched guard is
                // danger too; any other is a target.
                if (_alarm)
                {
                    if (Flat(Feet(g) - me) < 200f)
                    {
                        SwingTags.Labelled(g.o, false);
                        SwingMarker.Post(head, "GUARD", SwingMarker.Kind.Danger, null, false);
                    }
                }
                else if (g.watched)
                {
                    SwingTags.Labelled(g.o, true);
                    SwingMarker.Post(head, "WATCHED", SwingMarker.Kind.Danger, null, false);
                }
                else
                {
                    SwingTags.Labelled(g.o, false);
                    SwingMarker.Post(head, "GUARD", SwingMarker.Kind.Target, null, !scoped);
                }
            }

            if (_targetAboard)
            {
                if (_car != null && _car.root != null)
                {
                    SwingTags.Labelled(_car, false);
                    SwingMarker.Post(_car.root.position + Vector3.up * 2.4f, TargetWord, SwingMarker.Kind.Target, null, true);
                }
            }
            else if (_target != null && !_target.Down && _phase != Phase.Meet)
            {
                SwingTags.Labelled(_target, false);
                SwingMarker.Post(_target.Feet + Vector3.up * 2.3f, TargetWord, SwingMarker.Kind.Target, null, true);
            }

            // Control prompts show only at the nest, within 20 m flat and 4 m of height, before
            // any alarm.
            if (_alarm || _gun == null || Flat(me - _nest) > 20f || Mathf.Abs(me.y - _nest.y) > 4f)
                return;

            var n = 0;
            // Prompts step through turning the gunner on, picking the sniper, scoping, then zoom,
            // lean and tagging while guards stand.
            if (!SwingAbilityWheel.GunnerEnabled)
            {
                _asks[n++] = SwingAsk.Hold(SwingBtn.LB, "TAB", "PICK GUNNER ON THE WHEEL");
            }
            else if (!_gun.IsSniper)
            {
                _asks[n++] = SwingAsk.Hold(SwingBtn.RB, "ALT", "THE GUN WHEEL  ·  PICK THE SNIPER");
            }
            else if (!scoped)
            {
                _asks[n++] = SwingAsk.Click(SwingBtn.RS, "MIDDLE MOUSE", "INTO THE SCOPE");
            }
            else
            {
                _asks[n++] = SwingAsk.Press(SwingBtn.DPad, "WHEEL", "ZOOM");
                _asks[n++] = SwingAsk.Together(SwingBtn.LT, SwingBtn.DPad, "RIGHT CLICK", "[ ]", "LEAN");
                if (!_alarm && GuardsUp > 0)
                    _asks[n++] = SwingTags.Ask;
            }
            // _asks is reused each call, and only its first n entries are live.
            SwingHud.Prompt(_asks, n, SwingHud.Pri.Mission);

            // Away from the lip and unscoped, the firing spot is marked.
            if (!scoped && Flat(me - Lip) > LookTurn)
                SwingMarker.Post(Lip + Vector3.up * 0.4f, "FIRE FROM HERE", SwingMarker.Kind.Place, null, false);
        }

        void Pass()
        {
            Go(Phase.Passed);
            GuardsOver();
            _failed = null;
            // The result card waits LookTurn seconds of unscaled time.
            _cardAt = Time.unscaledTime + LookTurn;
            StopMusic();
            if (_engine != null)
                _engine.Stop();

            SwingGoals.Xp(250);
            if (Hero)
                SwingMorality.Help(1f, "did the colonel's job");
            SwingJobs.Done("swing.job.sniper", Hero ? 1 : 2, LookTurn, true);
            SwingJobs.Speak(
                Hero ? "job_sniper_colonel_done" : "job_sniper_shark_done",
                Hero ? "THE COLONEL" : "THE SHARK MAN",
                Hero ? "Target down. That sale doesn't happen." : "Exactly as I asked. Thank you.");
            SwingSfx.Ui("finish");
            // The stage counter restarts after a pass.
            _cp = 0;
            MeetScatter();
            Log(string.Format("passed, the target's down{0}, {1:0} s", _alarm ? ", after the alarm" : ", never seen", _t));
        }

        void Fail(string why)
        {
            // Only a live job can fail.
            if (!Live)
                return;

            _phase = Phase.Failed;
            _phaseT = 0f;
            GuardsOver();
            _failed = why;
            // The fail card shows at once, unlike the delayed pass card.
            _cardAt = Time.unscaledTime;
            SwingJobs.Fail(why, false, "THE RING IS BACK UNDER THE NEST", 0f);
            StopMusic();
            if (_engine != null)
                _engine.Stop();
            if (_gun != null)
                _gun.LeaveScope();
            Log("over, failed: " + why + ", the ring keeps stage " + _cp);
        }

        void StepAfter()
        {
            // Clearing waits CardFor seconds after the card and until no card is showing.
            if (Time.unscaledTime - _cardAt < CardFor || SwingJobs.Carding)
                return;

            GuardsOver();

            // The cast is kept while the car, the target, the guards or the meeting are still in
            // view, and the check runs again on the next call.
            if (CarSeen())
                return;
            if (SwingJobUnseen.Seen(_target))
                return;
            if (GuardsLeft)
                return;
            if (MeetSeen())
                return;

            StrikeAll();
        }

        bool SetSeen()
        {
            // Six ground points are tested: offsets -8, 0 and 8 at depths 5 and 16.
            foreach (var side in new[] { -8f, 0f, 8f })
                if (SwingArmy.InHisView(W(side, 0f, 5f)) || SwingArmy.InHisView(W(side, 0f, 16f)))
                    return true;
            return false;
        }

        void StrikeAll()
        {
            _phase = Phase.Off;
            ClearCast();
            StopMusic();
            _failed = null;
            _film = null;
        }

        void ClearCast()
        {
            // Guards are released before the list is cleared.
            GuardsNow();
            _guards.Clear();
            ClearMeet();
            if (_target != null)
                Destroy(_target.gameObject);
            _target = null;
            StrikeCar();
            // With _carLast zero, RunForIt falls back to _stand.
            _carLast = Vector3.zero;
            _rounds.Clear();
            _alarm = false;
            _targetAboard = false;
            _carSaid = false;
            _downs = 0;
            _lostT = 0f;
            _phaseT = 0f;
            _aimDir = Vector3.zero;
        }

        void StartMusic(string clip)
        {
            SwingMusic.Cue(clip, "swing.job.sniper");
        }

        void StopMusic()
        {
            SwingMusic.CueOff("swing.job.sniper");
            SwingMusic.CueHush(false, "swing.job.sniper");
        }

        static Vector3 Ground(Vector2 p)
        {
            return new Vector3(p.x, SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.y * U) / U, p.y);
        }

        int LoopI(int i)
        {
            // A true modulo for negative indices; e.g. 10 points and i = -3 give ((-3 % 10) + 10)
            // % 10 = 7.
            return ((i % _loop.Count) + _loop.Count) % _loop.Count;
        }

        bool SpawnCar()
        {
            // A car needs traffic and at least eight loop points.
            if (SwingTraffic.Instance == null || _loop.Count < 8)
                return false;

            var from = -1;
            var at = 0;
            var eye = _motor.transform.position + Vector3.up * EyeUp;
            // Going forward first, then backward, it walks back along the loop from _loopAt,
            // summing road length.
            foreach (var way in new[] { 1, -1 })
            {
                var i0 = way > 0 ? _loopAt : _loopAt + 1;
                var run = 0f;
                // The walk stops four points short of a full lap.
                for (var i = 1; i < _loop.Count - 4; i++)
                {
                    var k = LoopI(i0 - way * i);
                    run += (_loop[k] - _loop[LoopI(k + way)]).magnitude;
                    // The first point at least 90 m of road back, 30 m flat from the player's eye,
                    // and unseen at its spot and 3 m either way along the road is chosen.
                    if (run < 90f)
                        continue;
                    var g = Ground(_loop[k]);
                    if (Flat(g - eye) < 30f)
                        continue;
                    if (SwingArmy.InHisView(g) || SwingArmy.InHisView(g + (Ground(_loop[LoopI(k + way)]) - g).normalized * 3f)
                        || SwingArmy.InHisView(g - (Ground(_loop[LoopI(k + way)]) - g).normalized * 3f))
                        continue;
                    from = i;
                    _loopDir = way;
                    break;
                }
                if (from >= 0)
                    break;
            }
            if (from < 0)
                return false;

            at = _loopDir > 0 ? _loopAt : _loopAt + 1;
            var seq = new List<Vector3>();
            // The path runs from the chosen point back toward _loopAt, then to _stop.
            for (var i = from; i >= 0; i--)
                seq.Add(Ground(_loop[LoopI(at - _loopDir * i)]));
            seq.Add(_stop);
            return MakeCar(seq, ArriveSpeed);
        }

        bool CarAtStop()
        {
            if (_loop.Count < 8)
                return false;

            // A stationary car is made at the stop, facing _stopWay along the loop direction.
            var dest = _stopWay * _loopDir;
            var seq = new List<Vector3> { _stop, _stop + dest * 2f };
            return MakeCar(seq, 0f);
        }
    }
}
