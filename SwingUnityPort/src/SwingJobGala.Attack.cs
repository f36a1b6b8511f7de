/*
 * Drives the hostile side of the gala job: waves of armed men, their attempts to take the senator
 * away, their gunfire, and the room's growing suspicion of the player. Each frame StepWaves
 * decides when the next of three attacks starts and queues arrivals in _due, and StepMen spawns
 * those arrivals and drives every hot man to grab her, shoot or hold a post. StepSuspicion
 * separately raises or lets decay _suspicion from shots, powers, running and carrying, with
 * StepWatch turning police heads toward him. Disturbed and Alarm are the shared turning point,
 * since once _alarm is set suspicion stops counting. StrikeCast destroys the cast and resets this
 * shared state, while PutAwayCast hands the actors to SwingUnseen and keeps the lists.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobGala : MonoBehaviour
    {
        /// <summary>
        /// Reports a fallen man through SwingJobs.Fell, releases the senator if he held her, and
        /// while the job is live notes the fall and treats it as a disturbance.
        /// </summary>
        private void ManDown(Man g)
        {
            var a = g.a;
            if (a == null)
                return;
            // Detail men are reported as police; everyone else counts as fighting, labelled
            // soldier or Shark Man's man by kind.
            if (g.detail)
                SwingJobs.Fell(a, SwingMorality.Who.Cop, null, null);
            else
                SwingJobs.Fell(a, SwingMorality.Who.Fighting, g.kind == Kind.Soldier ? "a soldier" : "the Shark Man's man", g.kind == Kind.Soldier ? "a soldier" : "the Shark Man's man");
            // FreeHer runs only when this man held her, but holds is cleared either way so Holder
            // stops returning him.
            if (g.holds)
                FreeHer();
            g.holds = false;
            // The bookkeeping above runs even when the job is not live; only the note, sound and
            // disturbance need Live.
            if (!Live)
                return;
            Note(g.kind + " down" + (g.grabs ? ", the one sent for the senator" : "") + (g.viaShip ? " (off the helicopter)" : ""));
            SwingSfx.Ui("gate");
            Disturbed("one of the men down");
        }

        /// <summary>
        /// Counts men who are standing and Hostile; non-hostile men, including the detail, never
        /// hold up the next wave in StepWaves.
        /// </summary>
        private int MenUp
        {
            get
            {
                var n = 0;
                foreach (var g in _men)
                    if (g.a != null && !g.a.Down && Hostile(g))
                        n++;
                return n;
            }
        }

        /// <summary>
        /// First standing man in _men order with holds set, or null; GoForHer and DetailTakesHer
        /// use it to allow one holder at a time.
        /// </summary>
        private Man Holder
        {
            get
            {
                foreach (var g in _men)
                    if (g.holds && g.a != null && !g.a.Down)
                        return g;
                return null;
            }
        }

        private void Disturbed(string why)
        {
            if (!Live)
                return;
            // && binds tighter than ||, so any disturbance in Find goes to Loud, while in Walk it
            // does only before the alarm and while she isn't carried; in other cases the non-Hero
            // variant raises the alarm and the Hero variant does nothing.
            if (_phase == Phase.Find || _phase == Phase.Walk && !_alarm && !_carried)
                Loud(why);
            else if (!Hero)
                Alarm();
        }

        /// <summary>
        /// Runs once per cast: _alarm makes later calls return at once, and StrikeCast is what
        /// clears it.
        /// </summary>
        private void Alarm()
        {
            if (_alarm || !Live)
                return;
            _alarm = true;
            Note("the alarm");
            SwingSfx.Ui("crime_alert");
            StartMusic("job_gala_fight");
            // Every standing guest who isn't carried, heaved or the senator walks to the spot
            // HideOf gives and raises hands.
            foreach (var f in _folk)
            {
                var a = f.a;
                if (a != null && !a.Down && !a.Carried && !a.Heaved && a != _senator)
                {
                    var w = HideOf(f);
                    a.Walk(new[] { W(w) }, B1, SetYaw + Yaw(-w));
                    a.HandsUp(true, 0.6f);
                }
            }
            foreach (var g in _men)
            {
                if (g.watching)
                {
                    // watching is cleared along with LookAway so StepWatch's record matches where
                    // the actor looks.
                    g.watching = false;
                    g.a.LookAway();
                }
                // Hostile men only turn hot here; they skip the detail step below.
                if (Hostile(g))
                {
                    g.hot = true;
                    continue;
                }
                // Each detail man closes to 1.6 units from her along the line toward himself, so
                // one standing 4 units east of her stops 1.6 east of her.
                if (g.detail && _senator != null && g.a != null)
                    g.a.Walk(new[] { _senator.Feet + (g.a.Feet - _senator.Feet).normalized * 1.6f }, TalkLens);
            }
            // Only the non-Hero variant calls the army here; StartAttack calls it in both.
            if (!Hero)
                CallArmy(MeetReach);
        }

        /// <summary>
        /// Makes the nearest free detail man the one who takes the senator, unless she is missing,
        /// down, carried by the player or already held.
        /// </summary>
        private void DetailTakesHer()
        {
            if (_senator == null || _senator.Down || _carried || Holder != null)
                return;
            Man near = null;
            var best = float.MaxValue;
            foreach (var g in _men)
                if (g.a != null && !g.a.Down && g.detail && !g.a.Carried && !g.a.Heaved && ((g.a.Feet - _senator.Feet).sqrMagnitude is var d) && d < best)
                {
                    best = d;
                    near = g;
                }
            if (near == null)
                return;
            near.grabs = true;
            near.hot = true;
            // retargetAt 0 lets GoForHer path him on its next call, and viaShip false sends her to
            // the lift.
            near.retargetAt = 0;
            near.viaShip = false;
            Note("the police move her out: " + near.a.name);
        }

        /// <summary>
        /// Counts three attacks: with _wave at 0 the first starts after 3 s, and each later one
        /// starts 3 s after the previous wave is fully dealt with; after the third clears,
        /// Reached(4) and Pass end it.
        /// </summary>
        private void StepWaves(float dt)
        {
            if (Hero)
                StepShipHero(dt);
            // From the first wave on, the timer is held at zero while any hostile stands, arrivals
            // wait in _due, or the ship is busy or pending.
            if (_wave > 0 && (MenUp > 0 || _due.Count > 0 || ShipBusy || _shipPending))
            {
                _waveT = 0;
                return;
            }
            _waveT += dt;
            if (_waveT < 3f)
                return;
            _waveT = 0;
            if (_wave > 0)
                Reached(_wave + 1);
            if (_wave >= 3)
            {
                Pass();
                return;
            }
            StartAttack(_wave);
            _wave++;
        }

        /// <summary>
        /// k is zero-based, so k = 1 is noted as attack 2 of 3; Alarm is called each time but acts
        /// only the first time.
        /// </summary>
        private void StartAttack(int k)
        {
            Note($"attack {k + 1} of {3}");
            if (k == 0)
            {
                Alarm();
                TurnKiller();
                // Queue entries are (lift, count, grab, kind): two raiders by the lift with no
                // grabber, then four by the kitchen with one grabber.
                _due.Add((true, 2, false, Kind.Raider));
                CallArmy(AtTheSub);
                return;
            }
            if (k == 1)
            {
                Alarm();
                _due.Add((false, 4, true, Kind.Raider));
                return;
            }
            Alarm();
            MakeShip(false);
            CallArmy(6);
        }

        /// <summary>
        /// Spawns the head of _due once its entrance can be used unseen, switching an entry between
        /// lift and kitchen when one is blocked.
        /// </summary>
        private void StepArrivals(float dt)
        {
            if (_due.Count == 0)
                return;
            var (lift, n, grab, kind) = _due[0];
            var at = lift ? LiftIn : KitchenIn;
            // _dueWait counts time spent on the current head entry and is reset whenever it
            // switches route or spawns.
            _dueWait += dt;
            // A lift entry whose shaft holds the player for over half a second is moved to the
            // kitchen.
            if (lift && InTheShaft(_motor.transform.position) && _dueWait > 0.5f)
            {
                _due[0] = (false, n, grab, kind);
                _dueWait = 0;
                return;
            }
            // Lift arrivals also wait while the lift is open.
            if (lift && _liftOpen > 0.01f)
                return;
            var mouth = W(at + new Vector3(AtTheRail, 0, -0.2f));
            var here = _motor.transform.position;
            // A kitchen arrival in sight of the player, the camera or the army waits up to 4 s and
            // then moves to the lift, so an entry can swap routes more than once if both stay
            // blocked.
            if (!lift && ((here - mouth).magnitude < 6f || SwingArmy.InHisView(mouth)
                || (Camera.main != null && (Camera.main.transform.position - mouth).magnitude < 6f)))
            {
                if (_dueWait < 4f)
                    return;
                _due[0] = (true, n, grab, kind);
                _dueWait = 0;
                return;
            }
            _dueWait = 0;
            _due.RemoveAt(0);
            for (var i = 0; i < n; i++)
            {
                // Lift arrivals stand in rows of three: i % 3 - 1 gives columns -1, 0, 1 spaced
                // GrabReach, and i / 3 steps rows back 0.75, so i = 4 lands in the middle column
                // of the second row; kitchen arrivals line up 0.8 apart along z.
                var where = lift ? at + new Vector3((i % 3 - 1) * GrabReach, 0, -0.75f * (i / 3))
                                  : at + new Vector3(AtTheRail, 0, -0.45f + 0.8f * i);
                // Kitchen spots are held to x at most 9.4 and z between -9.8 and -8.1.
                if (!lift)
                    where = new Vector3(Mathf.Min(where.x, 9.4f), 0, Mathf.Clamp(where.z, -9.8f, -8.1f));
                // When SoldierIn takes a soldier no Man is made here, yet _sent still advances;
                // posts step by five, so with seven posts the order would run 0, 5, 3, 1, 6.
                if (kind == Kind.Soldier && SoldierIn(where, at, lift ? LiftOut : KitchenOut, Posts[_sent++ * 5 % Posts.Length]))
                    continue;
                var g = NewMan(where, SetYaw, kind);
                g.hot = true;
                // Only the last man of a grab batch gets grabs.
                g.grabs = grab && i == n - 1; // one of them has the plan
                g.post = Posts[_sent++ * 5 % Posts.Length];
                var outside = lift ? LiftOut : KitchenOut;
                // The grabber walks in only as far as outside the entrance; the rest carry on to
                // their post.
                if (g.grabs)
                    g.a.Walk(new[] { W(at), W(outside) }, TalkLens);
                else
                    g.a.Walk(new[] { W(at), W(outside), W(g.post) }, SoldierPace);
                // retargetAt delays GoForHer by 1.6 s so the entry walk isn't overridden at once.
                g.retargetAt = _t + 1.6f;
            }
            // The soldier line is spoken once per cast; StrikeCast clears _soldierSaid.
            if (kind == Kind.Soldier && !_soldierSaid)
            {
                _soldierSaid = true;
                if (Hero)
                    SwingJobs.Speak("job_gala_soldier_2", "A SOLDIER", "Get her down! Clear the room!");
                else
                    SwingJobs.Speak("job_gala_soldier_1", "A SOLDIER", "Everybody down! Down on the floor!");
            }
            if (!lift)
                return;
            // Lift arrivals play a door sound and keep the lift running for 5 s through
            // _liftUntil.
            SwingSfx.Scene("car_door_open", W(0, CarefulGapMin, CoreZ), 1f, 10f, 22000f);
            _liftUntil = _t + 5f;
        }

        /// <summary>
        /// Steps arrivals, ship men and the lift before the men themselves, so newly spawned men
        /// are handled in the same frame.
        /// </summary>
        private void StepMen(Vector3 me, float dt)
        {
            StepArrivals(dt);
            StepShipMen(dt);
            var holder = Holder;
            // The lift keeps running while _liftUntil holds, the player is in the shaft, or a
            // lift-bound holder is within 3 units of LiftOut.
            StepLift(dt, _t < _liftUntil || InTheShaft(me) || holder != null && !holder.viaShip && (holder.a.Feet - W(LiftOut)).magnitude < 3);
            // Grabbers chase her only in Guard or Walk while she stands free; otherwise they fall
            // through to shooting like the rest.
            var herExposed = !_carried && _senator != null && !_senator.Down && (_phase == Phase.Guard || _phase == Phase.Walk);
            for (var i = 0; i < _men.Count; i++)
            {
                var g = _men[i];
                if (g.a == null || g.a.Down || !g.hot || g.stepping || g.a.Carried || g.a.Heaved)
                    continue;
                if (g.grabs && herExposed)
                {
                    GoForHer(g, dt);
                    // GoForHer can end the job through Fail, so the loop stops once it is no
                    // longer live.
                    if (!Live)
                        return;
                }
                else if (Hostile(g))
                    Fire(g, me);
                else if (g.kind == Kind.Soldier)
                    SoldierFire(g);
            }
            StepGunmen(me);
        }

        /// <summary>
        /// Three cases: the holder walks her out and can end the job, others wait while she is
        /// held, and the rest close in until within GrabReach.
        /// </summary>
        private void GoForHer(Man g, float dt)
        {
            if (g.holds)
            {
                if (!_senator.Carried)
                {
                    // Unless she is carried, she is placed beside him each frame, 0.45 to his side
                    // and 0.55 behind, rotated by his yaw.
                    var side = Quaternion.Euler(0, g.a.Yaw, 0) * new Vector3(0.45f, 0, -0.55f);
                    _senator.Place(g.a.Feet + side, g.a.Yaw);
                }
                // The helicopter's gone while he's walking her: he takes her to the lift instead.
                if (g.viaShip && !ShipUp)
                {
                    g.viaShip = false;
                    g.liftT = 0;
                    g.a.Walk(new[] { W(0, 0, RoomTop), W(0, 0, TalkLens), W(LiftOut), W(LiftIn) }, WalksHerAt);
                    Note("the helicopter's gone: he walks her to the lift instead");
                }
                // By ship he must be within AtTheRail of RailOut with the ship on station, by lift
                // within 1.6 of LiftIn; liftT resets whenever he leaves.
                var there = g.viaShip ? (g.a.Feet - W(RailOut)).magnitude < AtTheRail && ShipOnStation : (g.a.Feet - W(LiftIn)).magnitude < 1.6f;
                g.liftT = there ? g.liftT + dt : 0;
                // Holding her there for longer than CarefulGapMin seconds fails the job.
                if (g.liftT > CarefulGapMin)
                {
                    _liftUntil = 0;
                    Fail(Hero ? "THEY TOOK THE SENATOR" : "HER DETAIL GOT HER AWAY", true);
                }
                return;
            }
            if (Holder != null)
                return;
            // The grab sets _herWay, which FreeHer later needs, and _found.
            if ((g.a.Feet - _senator.Feet).magnitude < GrabReach)
            {
                g.holds = true;
                g.liftT = 0;
                _herWay = true;
                _found = true;
                // Off the ship she is carried on his rig if he has one, else walked with hands up,
                // toward RailOut.
                if (g.viaShip)
                {
                    _senator.HandsUp(false, 0.05f);
                    if (g.a.Rig != null)
                        _senator.Carry(g.a.Rig, 0.45f);
                    else
                        _senator.HandsUp(true, 0.45f);
                    Note("the senator is being carried out to the helicopter");
                    g.a.Walk(new[] { W(0, 0, TalkLens), W(0, 0, RoomTop), W(RailOut) }, WalksHerAt);
                    SwingJobs.Speak("job_gala_colonel_held_ship", "THE COLONEL", "He's taking her to that helicopter. Stop him.");
                    return;
                }
                _senator.HandsUp(true, 0.45f);
                Note("the senator is being walked to the lift");
                g.a.Walk(new[] { W(LiftOut), W(LiftIn) }, WalksHerAt);
                if (Hero)
                    SwingJobs.Speak("job_gala_colonel_held", "THE COLONEL", "They have her. Stop him before he reaches that lift.");
                else
                    SwingJobs.Speak("job_gala_shark_loud", "THE SHARK MAN", "Her detail is moving her. Don't let them reach the lift.");
                return;
            }
            // Chasers re-path at most every 0.7 s.
            if (_t < g.retargetAt)
                return;
            g.retargetAt = _t + 0.7f;
            // When he is beyond z 3.8 and she is below 3.2, he crosses by RoomTop and TalkLens
            // first; between those values he walks straight to her.
            var mine = L(g.a.Feet).z > 3.8f;
            var hers = L(_senator.Feet).z < 3.2f;
            if (mine && hers)
                g.a.Walk(new[] { W(0, 0, RoomTop), W(0, 0, TalkLens), _senator.Feet }, SoftCap);
            else
                g.a.Walk(new[] { _senator.Feet }, SoftCap);
        }

        /// <summary>
        /// Undoes a grab: a carried senator is first set down on the floor under her, then she
        /// lowers her hands and walks home.
        /// </summary>
        private void FreeHer()
        {
            if (!_herWay || _senator == null || _senator.Down)
                return;
            _herWay = false;
            Note("the senator is freed");
            if (_senator.Carried)
            {
                // Still carried: set her down on the floor below her first.
                var foot = _senator.Body;
                // The ray starts 0.3 above her body and reaches 6 units down, ignoring triggers.
                if (Physics.Raycast(foot + Vector3.up * 0.3f, Vector3.down, out var hit, 6f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    foot = hit.point;
                else
                    foot = _senator.Feet; // floor's gone: put her where she is
                _senator.PutDown(foot, _senator.Yaw, 0.6f);
            }
            _senator.HandsUp(false, 0.45f);
            // Home is HeroHer or _herMark; the side tests use 3.8 for her and 3.5 for home, and
            // the crossing visits RoomTop then TalkLens when she is on the high side, TalkLens
            // then RoomTop otherwise.
            var home = Hero ? HeroHer : _herMark;
            var yaw = SetYaw;
            var mine = L(_senator.Feet).z > 3.8f;
            var there = home.z > 3.5f;
            if (mine != there) // back across the sill first
                _senator.Walk(new[] { W(0, 0, mine ? RoomTop : TalkLens), W(0, 0, mine ? TalkLens : RoomTop), W(home) }, 2.2f, yaw);
            else
                _senator.Walk(new[] { W(home) }, 2.2f, yaw);
        }

        // She's on his shoulder: the men fire carefully.
        private bool Careful => OnHisShoulder && !Hero;

        /// <summary>
        /// Aim height above him: 0.55 in careful mode, otherwise GrabReach.
        /// </summary>
        private float AimOnHim => Careful ? 0.55f : GrabReach;

        /// <summary>
        /// Once arrived, a hostile arms and aims, waits a random first delay, then fires at random
        /// intervals, skipping shots that are too far, too close, through her or blocked.
        /// </summary>
        private void Fire(Man g, Vector3 me)
        {
            if (!g.a.Arrived)
                return;
            if (!g.aimed)
            {
                g.aimed = true;
                if (g.a.Gun == null)
                    g.a.ArmPistol();
                g.a.Ease(false);
                g.a.LookAt(() => _motor.transform.position + Vector3.up * CarefulGapMin, 0, 75);
                g.a.AimAt(() => _motor.transform.position + Vector3.up * (AimOnHim + 0.1f), 0.3f);
                // The first shot comes between 0.6 and AtTheRail seconds after aiming.
                g.fireAt = _t + Random.Range(0.6f, AtTheRail);
            }
            g.a.TurnTo(me);
            if (_t < g.fireAt)
                return;
            // In careful mode _carefulAt is a shared cooldown, so the whole group fires slowly,
            // not each man.
            if (Careful && _t < _carefulAt)
                return;
            g.fireAt = _t + Random.Range(DoorHalf, 2.2f);
            if (Careful)
                _carefulAt = _t + Random.Range(CarefulGapMin, 2.2f); // a slower thing: the whole group, not one man's
            var bullets = SwingBullets.Instance;
            var from = g.a.Muzzle;
            var toward = me + Vector3.up * AimOnHim - from;
            var dist = toward.magnitude;
            if (bullets == null || dist > 45f || dist < 1f)
                return;
            // Holds fire when her body lies within 0.7 of the line of fire between shooter and
            // target: with the target 10 ahead and her 5 ahead, 0.5 to the side, along is 5 and
            // the gap 0.5.
            if (_senator != null && !OnHisShoulder && !_senator.Down)
            {
                var ts = _senator.Body;
                var along = Vector3.Dot(ts - from, toward / dist);
                if (along > 0 && along < dist && (from + (toward / dist) * along - ts).magnitude < 0.7f)
                    return;
            }
            // The ray stops DoorHalf short of the target, and hits on glass under _glassRoot don't
            // count as cover.
            if (Physics.Raycast(from, toward / dist, out var cover, dist - DoorHalf, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                && !IsPane(cover.collider))
                return;
            bullets.FireFrom(from * U, toward / dist, (dist + 25f) * U, Careful ? 0.04f : 0.02f);
            g.a.Fired();
            SwingMusic.Fight(0.3f, me);
        }

        /// <summary>
        /// True only for colliders under _glassRoot; false when either is null.
        /// </summary>
        private bool IsPane(Collider c)
        {
            if (c == null || _glassRoot == null)
                return false;
            var t = c.transform;
            return t.IsChildOf(_glassRoot);
        }

        /// <summary>
        /// Hides every actor, the ship, army and gunmen through their put-away calls; unlike
        /// StrikeCast it leaves lists and state as they are.
        /// </summary>
        private void PutAwayCast()
        {
            foreach (var g in _men)
                if (g.a != null)
                    SwingUnseen.PutAway(g.a.gameObject);
            foreach (var f in _folk)
                if (f.a != null && f.a != _senator)
                    SwingUnseen.PutAway(f.a.gameObject);
            if (_senator != null)
                SwingUnseen.PutAway(_senator.gameObject);
            PutAwayShip();
            ArmyPutAway();
            GunmenOver();
        }

        /// <summary>
        /// True while anything of the cast remains: a man or guest with an actor, the ship, police,
        /// gunmen or the senator.
        /// </summary>
        private bool AnyLeft()
        {
            foreach (var g in _men)
                if (g.a != null)
                    return true;
            foreach (var f in _folk)
                if (f.a != null)
                    return true;
            if (_ship != null || _police != null)
                return true;
            if (GunmenLeft)
                return true;
            return _senator != null;
        }

        /// <summary>
        /// Destroys the cast and returns every job counter to its start, so a fresh cast begins
        /// with no alarm, suspicion, wave or queued arrivals.
        /// </summary>
        private void StrikeCast()
        {
            foreach (var g in _men)
                if (g.a != null)
                    Destroy(g.a.gameObject);
            foreach (var f in _folk)
                if (f.a != null && f.a != _senator)
                    Destroy(f.a.gameObject);
            if (_senator != null)
                Destroy(_senator.gameObject);
            _men.Clear();
            _folk.Clear();
            _due.Clear();
            _killer = null;
            _senator = null;
            _carried = _alarm = _herWay = _found = false;
            _killerOut = _killerTold = false;
            _findT = 0;
            // The killer timer restarts at KillerAfter and _sayAt at -1, not zero.
            _killerAt = KillerAfter;
            _aimAtT = 0;
            _aimAtF = null;
            _suspicion = _calmT = 0;
            _suspLevel = 0;
            _askedAt2.Clear();
            _sayAt = -1;
            _wrongWomen = _wrongMen = 0;
            _wave = _sent = 0;
            _waveT = 0;
            _liftUntil = _dueWait = 0;
            _carefulAt = 0;
            _soldierSaid = false;
            GunmenNow();
            ForgetGuest();
        }

        /// <summary>
        /// Loads the saved look and overrides outfit, colour and headgear for the suit.
        /// </summary>
        private static SwingCharacterSkinData SuitLook()
        {
            var o = SwingCharacterSkin.Load();
            o.outfitPreset = 28;
            o.clothingColor = "#16171B";
            o.headgear = 0;
            return o;
        }

        /// <summary>
        /// No-op when already in the requested look; if applying throws, the error is logged and
        /// _suited stays as it was, so a later call tries again.
        /// </summary>
        private void Suit(bool on)
        {
            if (on == _suited || _motor == null)
                return;
            var rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (rig == null)
                return;
            try { SwingCharacterSkin.Apply(rig, on ? SuitLook() : SwingCharacterSkin.Load()); }
            catch (System.Exception ex) { Debug.LogException(ex); return; }
            _suited = on;
            Note(on ? "in his suit" : "his own clothes back");
        }

        /// <summary>
        /// Moves the player onto the lift car, then faces him and the camera along SetYaw; on
        /// failure it only notes why.
        /// </summary>
        private void IntoTheLift()
        {
            if (_motor == null)
                return;
            if (!SwingFastTravel.ToSpot(_motor, W(LiftCar), out var detail))
            {
                Note("couldn't stand him in the lift: " + detail);
                return;
            }
            _motor.FaceYaw(SetYaw);
            var cr = Object.FindFirstObjectByType<SwingCameraRig>();
            if (cr != null)
                cr.SnapLook(SetYaw, 0f);
        }

        /// <summary>
        /// A box in the coordinates L returns: x and z within 11.4 of zero, y between -2 and 7.4.
        /// </summary>
        private bool InTheCrown(Vector3 me)
        {
            var p = L(me);
            return Mathf.Abs(p.x) < 11.4f && Mathf.Abs(p.z) < 11.4f
                && p.y > -2f && p.y < 7.4f;
        }

        /// <summary>
        /// True only when the senator is carried by the rig HisRig returns.
        /// </summary>
        private bool OnHisShoulder => _senator != null && _senator.Carried && HisRig() != null && _senator.CarriedBy == HisRig();

        /// <summary>
        /// Keeps question times from the last 12 s; three or more make a run: asks at 0, 5 and 10
        /// form one, while at 20 only 10 remains.
        /// </summary>
        private void Asked()
        {
            _askedAt2.Add(_t);
            for (var i = _askedAt2.Count - 1; i >= 0; i--)
                if (_t - _askedAt2[i] > 12f)
                    _askedAt2.RemoveAt(i);
            var run = _askedAt2.Count >= 3;
            Suspect(CalmRate + (run ? 0.3f : 0f), run ? "a run of questions" : null);
        }

        /// <summary>
        /// A second word with the police within 45 s adds a hard 0.8; otherwise a soft 0.2.
        /// </summary>
        private void AskedPolice()
        {
            _policeAt2.Add(_t);
            for (var i = _policeAt2.Count - 1; i >= 0; i--)
                if (_t - _policeAt2[i] > 45f)
                    _policeAt2.RemoveAt(i);
            if (_policeAt2.Count >= 2)
            {
                Suspect(0.8f, "kept talking to the police", true);
                return;
            }
            Suspect(0.2f, "spoke to the police");
        }

        /// <summary>
        /// Ignored after the alarm, while quiet, when not live or for non-positive amounts; the
        /// calm timer resets even if a soft add changes nothing.
        /// </summary>
        private void Suspect(float amount, string why, bool hard = false)
        {
            if (_alarm || _quiet || !Live || amount <= 0)
                return;
            var was = _suspicion;
            // A soft add rises no higher than SoftCap but never lowers a value already above it; a
            // hard add has no cap.
            _suspicion = hard ? _suspicion + amount : Mathf.Max(_suspicion, Mathf.Min(_suspicion + amount, SoftCap));
            _calmT = 0;
            if (why != null && _suspicion > was)
                Note($"the room's suspicion {_suspicion:0.0} ({why}{(hard ? "" : ", soft")})");
        }

        /// <summary>
        /// Per frame, updates suspicion from what the player does inside the room, then decays it
        /// and acts on the level reached.
        /// </summary>
        private void StepSuspicion(Vector3 me, float dt)
        {
            if (_alarm || SwingCutscene.Playing || !Live)
                return;
            // Missing components are searched for at most once a second of unscaled time.
            if (Time.unscaledTime >= _gunFindAt && (_gun == null || _volt == null || _flame == null))
            {
                _gunFindAt = Time.unscaledTime + 1f;
                if (_gun == null)
                    _gun = Object.FindFirstObjectByType<SwingGunner>();
                if (_volt == null)
                    _volt = _motor.GetComponent<SwingElectricArc>();
                if (_flame == null)
                    _flame = _motor.GetComponent<SwingFirePower>();
            }
            var shots = _gun != null ? _gun.ShotCount : 0;
            // A shot is a change in ShotCount; _shotsWas is -1 without a gun, so finding one
            // doesn't count as a shot.
            var shot = _gun != null && _shotsWas >= 0 && shots != _shotsWas;
            _shotsWas = _gun != null ? shots : -1;
            if (InTheCrown(me))
            {
                if (shot)
                {
                    Loud("a shot in the room");
                    return;
                }
                var holding = false;
                // Carrying any guest or man other than the senator adds a hard 3 each frame,
                // enough for level 3 at once.
                foreach (var f in _folk)
                    if (f.a != null && f.a != _senator && f.a.Carried && f.a.CarriedBy == HisRig())
                    {
                        holding = true;
                        break;
                    }
                if (!holding)
                    foreach (var g in _men)
                        if (g.a != null && g.a.Carried && g.a.CarriedBy == HisRig())
                        {
                            holding = true;
                            break;
                        }
                if (holding && !_quiet)
                    Suspect(3f, "his hands on one of them", true);
                var gunUp = _gun != null && SwingAbilityWheel.GunnerEnabled && !SwingDriver.Active && (_gun.AimBlend > 0.5f || _gun.Scoped);
                _gunUpFor = gunUp ? _gunUpFor + dt : 0;
                // In the Hero variant a gun held on the target doesn't count.
                var onTarget = Hero && AimedAt(out _);
                if (_gunUpFor >= 0.5f && !onTarget)
                {
                    if (_quiet)
                    {
                        Loud("a gun up while they moved her");
                        return;
                    }
                    Suspect(1.5f * dt, null, true);
                }
                // Outside quiet mode a power adds 2 at most once every 2 s.
                var power = _volt != null && _volt.Holding && SwingAbilityWheel.ElectricEnabled
                    || _flame != null && _flame.Holding && SwingAbilityWheel.FireEnabled;
                if (power && _quiet)
                {
                    Loud("a power while they moved her");
                    return;
                }
                if (power && _t - _powerAt > 2f)
                {
                    _powerAt = _t;
                    Suspect(2f, "a power used", true);
                }
                var v = _motor.Velocity;
                v.y = 0;
                // Running faster than 12 on the ground for over half a second adds 0.6 a second.
                _runFor = _motor.Grounded && v.magnitude > 12f ? _runFor + dt : 0;
                if (_runFor > 0.5f)
                    Suspect(0.6f * dt, null, true);
            }
            else
            {
                _gunUpFor = 0;
                _runFor = 0;
            }
            // Quiet mode hands over to StepQuiet and skips decay and levels.
            if (_quiet)
            {
                StepQuiet(me);
                return;
            }
            // After 4 s with no Suspect call, suspicion falls at CalmRate a second, floored at
            // zero.
            _calmT += dt;
            if (_calmT > 4f)
                _suspicion = Mathf.Max(0f, _suspicion - CalmRate * dt);
            // Thresholds 1, 2 and 3 give the level, so 2.4 is level 2; only a rise is noted, and a
            // rise to 2 makes the nearest police speak.
            var level = _suspicion >= 3f ? 3 : _suspicion >= 2f ? 2 : _suspicion >= 1f ? 1 : 0;
            if (level > _suspLevel)
            {
                Note("the room: " + (level == 2 ? "followed" : level == 1 ? "watched" : "too far: they move her"));
                if (level == 2)
                {
                    var near = NearestPolice(me, true);
                    if (near != null)
                        Say(near.a, PoliceSay[2].clip, PoliceSay[2].who, PoliceSay[2].text, me);
                }
            }
            _suspLevel = level;
            // At level 3 Hero sends the killer and other variants move her quietly; StepWatch is
            // skipped.
            if (level >= 3)
            {
                if (Hero)
                {
                    KillerMoves("the police moved her, and he took his chance");
                    return;
                }
                MoveHerQuietly("they've had enough of him");
                return;
            }
            StepWatch(me, level);
        }

        /// <summary>
        /// Calm detail men watch the player when within 8 units, or from level 1 when they are his
        /// two nearest; at level 2 the nearest police follows him.
        /// </summary>
        private void StepWatch(Vector3 me, int level)
        {
            Man first = null;
            Man second = null;
            var firstD = float.MaxValue;
            var secondD = float.MaxValue;
            foreach (var g in _men)
            {
                if (g.a == null || g.a.Down || g.hot || !g.detail)
                    continue;
                var d = (g.a.Feet - me).sqrMagnitude;
                if (d < firstD)
                {
                    // The old nearest becomes second whenever a closer man is found.
                    second = first;
                    secondD = firstD;
                    first = g;
                    firstD = d;
                }
                else if (d < secondD)
                {
                    second = g;
                    secondD = d;
                }
            }
            foreach (var g in _men)
            {
                if (g.a == null || g.a.Down || g.hot || !g.detail)
                    continue;
                var watch = (g.a.Feet - me).sqrMagnitude < 64f || level >= 1 && (g == first || g == second);
                // LookAt and LookAway are called only when the state changes.
                if (watch == g.watching)
                    continue;
                g.watching = watch;
                if (watch)
                    g.a.LookAt(() => _motor != null ? _motor.transform.position + Vector3.up * 1.5f : g.a.Head, 0.2f, LeftAt);
                else
                    g.a.LookAway(DoorHalf);
            }
            // Following re-targets at most every 1.5 s.
            if (level < 2 || _t < _followAt)
                return;
            _followAt = _t + 1.5f;
            var near = NearestPolice(me, true);
            if (near == null)
                return;
            var off = near.a.Feet - me;
            off.y = 0;
            if (off.magnitude < CardFor)
                return;
            // Target is 3.5 from the player toward the officer, so one 10 east ends 3.5 east; when
            // the target and officer are on opposite sides of z 3.5, he goes to the crossing point
            // on the target's side instead.
            var to = me + (off.sqrMagnitude > 0.01f ? off.normalized : Vector3.back) * 3.5f;
            if ((L(to).z < 3.5f) != (L(near.a.Feet).z < 3.5f))
                to = W(0, 0, L(to).z < 3.5f ? TalkLens : RoomTop);
            near.a.Walk(new[] { to }, CarefulGapMin);
        }
    }
}
