/*
 * Stages and plays the cutscenes of the prison bus job and steps the world during its Rest, Kill
 * and Drop phases, including rebuilding a stage for a retry. Most films go through Roll, which
 * stores a completion action in _filmEnd and hushes the scene. SwingCutscene then calls FilmDone,
 * which clears the film state before running that action. PlayChoice and PlayAsk start their films
 * directly, hold them at a WaitAt until _choice.Picked is non-zero, and turn skipping off. The
 * usual chain runs from BriefEnd to the Escort or Bus stage, then Answered to PlayLine or
 * PlayLetGo, then ToTheCar into Drop. There StepDropCar spawns the waiting car out of view,
 * StepDrop starts PlayDrop once both the player and the man are close, and StepFilmWorld drives
 * the car off while that film runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobBus : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the Catch stage for a retry. If RestoreConvoy fails, it notes that and retires
        /// instead. Otherwise it puts the man back with the cage blown, opens the rear door and
        /// gate, and sends each runner still loose back out from its hide spot.
        /// </summary>
        void RestageRunners()
        {
            WipeMen();
            RaidersNow();
            if (!RestoreConvoy(true))
            {
                SwingJobs.Note("no convoy to make again");
                Retire();
                return;
            }
            ManBack();
            _cageBlown = true;
            _manBare = false;
            // Target and current value are set together, so the doors start at 1 instead of moving
            // toward it.
            _rearTo = _rearOpen = 1;
            _gateTo = _gateOpen = 1;
            SwingJobsBusDoorsNow();
            _passS = float.NaN;
            _overAt = -1;
            _later.Clear();
            foreach (var r in _runners)
            {
                // Runners that are caught, dead, away, without an actor, or down are left as they
                // are; only free, standing ones are restaged.
                if (r.caught || r.dead || r.away || r.a == null || r.a.Down) continue;
                // Takes the actor out of the leaving list so it is not handled as leaving while it
                // runs again.
                _leaving.RemoveAll(l => l.a == r.a);
                r.a.keepHeight = r.a.ghost = r.a.shotproof = false;
                r.a.Show(true);
                // Places the runner at its hide spot, facing along the direction from the halt
                // point to that spot, then walks it toward its far point.
                r.a.Place(r.hide, YawOf(r.hide - _haltAt));
                r.a.Walk(new[] { r.far }, 3f);
                // The Contains check keeps _running free of duplicates when the same actor is
                // already listed.
                if (!_running.Contains(r.a)) _running.Add(r.a);
            }
            _catchUntil = _t + CatchFor;
            Go(SwingJobBus.Phase.Catch);
            StartMusic("job_convoy_roll");
            SwingJobs.Note("made again: the prisoners");
        }

        /// <summary>
        /// Rebuilds the Escort stage for a retry. Whether the cage was blown decides between
        /// putting the man back behind open doors and caging everyone again.
        /// </summary>
        void RestageLast()
        {
            WipeMen();
            RaidersNow();
            if (!RestoreConvoy(true))
            {
                SwingJobs.Note("no convoy to make again");
                Retire();
                return;
            }
            // The flag is read before ResetEscort, so the branch below uses the value from before
            // the reset.
            bool blown = _cageBlown;
            ResetEscort(SwingJobEscort.Close, true);
            if (blown)
            {
                ManBack();
                _rearTo = _rearOpen = 1;
                _gateTo = _gateOpen = 1;
                SwingJobsBusDoorsNow();
                _manBare = false;
            }
            else CageAll();
            // The next wave is scheduled four seconds after the restage.
            _waveAt = _t + 4f;
            _resumeT = _t;
            Go(SwingJobBus.Phase.Escort);
            StartMusic("job_convoy_roll");
            SwingJobs.Note("made again: the last blocks");
        }

        /// <summary>
        /// Reuses the existing man when he is usable; otherwise it destroys the old object and
        /// makes a new caged one 40 units below _a. It then clears all of the man's walk, hit and
        /// down state and steps the cage.
        /// </summary>
        void ManBack()
        {
            // A ghosted man counts as usable even when inactive, since PlayDrop hides the man and
            // ghosts him on purpose.
            if (_man == null || _man.Down || (!_man.isActiveAndEnabled && !_man.ghost))
            {
                if (_man != null) Destroy(_man.gameObject);
                _man = MakeCaged(0, Hero, _a + Vector3.down * 40);
            }
            _man.gameObject.SetActive(true);
            _man.keepHeight = true;
            _man.HandsUp(false, 0.1f);
            _manOut = _manWalk = _manOnStreet = false;
            _manHits = 0;
            _manHitAt = -99;
            _manDownWhy = null;
            _manBlow = false;
            // A position far off on x, so it sits nowhere near a real bus position after the
            // reset.
            _lastBusAt = new Vector3(1e6f, 0, 0);
            StepCage();
        }

        /// <summary>
        /// Colour for the job giver's spoken lines: green-grey on the Hero side, light blue
        /// otherwise.
        /// </summary>
        Color Ink => Hero ? new Color(0.80f, 0.86f, 0.66f) : new Color(0.62f, 0.78f, 1f);

        /// <summary>
        /// Shared film starter. The end action is kept in _filmEnd, and FilmDone is passed as the
        /// cutscene's completion callback, so every film rolled here finishes through FilmDone.
        /// </summary>
        void Roll(string name, List<SwingCutscene.Shot> shots, List<SwingCutscene.Cue> cues,
                  List<SwingCutscene.Line> lines, Func<Vector3> ear, Action end)
        {
            _filmEnd = end;
            Hush(true);
            _film = SwingCutscene.Play(name, shots, cues, lines, ear, FilmDone).Fades(0.45f, 0.35f).Exposed();
        }

        /// <summary>
        /// Copies the end action and clears _film and _filmEnd before calling it. The action may
        /// start a new film (Answered leads to Roll in PlayLine), and clearing afterwards would
        /// wipe that new film's state. An exception in the action is logged and fails the job.
        /// </summary>
        void FilmDone()
        {
            Action then = _filmEnd;
            _film = null;
            _filmEnd = null;
            if (then == null) return;
            try { then(); }
            catch (Exception e) { Debug.LogException(e); Fail("THE FILM BROKE", false); }
        }

        /// <summary>
        /// A FilmShot with its hand value fixed at 0.04, used for every shot in these films.
        /// </summary>
        static SwingCutscene.Shot Held(float at, float len, Vector3 eye, Vector3 look, float fov,
                                       string note, Func<Vector3> on)
        {
            var s = SwingJobs.FilmShot(at, len, eye, look, fov, note, on);
            s.hand = 0.04f;
            return s;
        }

        /// <summary>
        /// Moves the shot's end eye the given number of metres from eye toward look. For example,
        /// eye (0,0,0), look (0,0,10) and 1 metre give eyeTo (0,0,1). Metres larger than the
        /// eye-to-look distance carry the eye past the look point.
        /// </summary>
        static void PushIn(SwingCutscene.Shot s, float metres)
        {
            s.eyeTo = s.eye + (s.look - s.eye).normalized * metres;
        }

        /// <summary>
        /// Leaving actors are stepped whenever any exist, with or without a film. The drop car is
        /// only moved while a film plays in the Drop phase after the boarding cue has set
        /// _dropGoing, using the film's own clock.
        /// </summary>
        void StepFilmWorld(float dt)
        {
            if (_leaving.Count > 0) StepLeaving();
            if (_film == null || _phase != SwingJobBus.Phase.Drop || !_dropGoing) return;
            DriveAway(_film.Now, dt);
        }

        /// <summary>
        /// Briefing film of three spoken lines, each covered by one shot. Each shot starts where
        /// the previous one ended and lasts until a short pause after its line. For example, with a
        /// first line of 4 s, t0 = 0.6 + 4 + 0.5 = 5.1.
        /// </summary>
        void PlayBrief()
        {
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            Vector3 busAt = OnRoute(18.8f);
            Vector3 right = Right;
            SwingJobs.FilmSay(cues, lines, 0.6f, Hero ? "job_bus_colonel_esc_who" : Key + "who", Who,
                Hero ? "There's a man on the county's prison bus this morning who's agreed to testify against the Shark Man. The Shark Man knows it."
                     : "One of my crew is riding the county's prison bus this morning. Twelve in the cage, guards with rifles.",
                Ink, out float said);
            float t0 = 0.6f + said + 0.5f;

            Vector3 look1 = busAt + Vector3.up * 1.7f;
            Vector3 away = busAt - _ringAt;
            away.y = 0;
            // Horizontal direction from the ring to the bus. When the two almost coincide it falls
            // back to -_fwd, so normalizing never yields a zero vector.
            away = away.sqrMagnitude > 0.001f ? away.normalized : -_fwd;
            Vector3 side = Vector3.Cross(Vector3.up, away);
            // Default eye, used when none of the candidates below is free.
            Vector3 from1 = _ringAt + Vector3.up * DoorRate + away * 3f + side * 1.2f;

            // Candidate offsets are tried in order from nearest to farthest, and the first eye
            // that SwingJobFrame.Free accepts is used.
            var cams = new Vector3[]
            {
                away*3f+side*1.2f,
                away*3f-side*1.2f,
                away*5.5f+side*2f,
                away*5.5f-side*2f,
                away*8f,
            };
            foreach (var o in cams)
            {
                Vector3 eye = _ringAt + Vector3.up * DoorRate + o;
                if (SwingJobFrame.Free(eye, look1, 12f, 40f))
                {
                    from1 = eye;
                    break;
                }
            }
            var base1 = Held(0, t0, from1, look1, 22f, "THE AVENUE", () => look1);
            PushIn(base1, 1f);
            shots.Add(base1);

            SwingJobs.FilmSay(cues, lines, t0 + 0.3f, Hero ? "job_bus_colonel_esc_how" : Key + "how", Who,
                Hero ? "It comes down this avenue to the courthouse, a cruiser in front and one behind. They'll hit it somewhere along the way. Stay with it."
                     : "Police in front and behind it, all the way down this avenue. Stop it. I don't care how. Get him off.",
                Ink, out float said2);
            float t1 = t0 + 0.3f + said2 + 0.4f;

            Vector3 from2 = busAt + _fwd * 11f + right * 4.6f;
            // Eye height is taken above the street at the eye's own spot, not above the bus.
            from2.y = Street(from2) + 1.55f;
            Vector3 look2 = busAt + Vector3.up * 1.9f + _fwd * 1.5f;
            var bus = Held(t0, t1 - t0, from2, look2, 36f, "THE BUS", () => look2);
            PushIn(bus, 1.1f);
            shots.Add(bus);

            SwingJobs.FilmSay(cues, lines, t1 + 0.3f, Hero ? "job_bus_colonel_esc_then" : Key + "then", Who,
                Hero ? "The guards and the escort are on our side. Whatever happens on that road, he reaches the end of it breathing."
                     : "The rest of them? Your call. Leave them, or finish them. Then bring him to my car.",
                Ink, out float said3);
            float t2 = t1 + 0.3f + said3 + 0.7f;

            // The cage shot looks at a point 2.7 above the street just behind the bus's route
            // point, from 7.775 to the right at the same height. SwingJobFrame.Clear may then move
            // that eye.
            Vector3 liftFrom = busAt - _fwd * 0.8f;
            float liftM = 2.7f;
            Vector3 liftLook = liftFrom;
            liftLook.y = Street(liftFrom) + liftM;
            Vector3 liftEye = liftFrom + right * 7.775f;
            liftEye.y = Street(liftEye) + liftM;
            liftEye = SwingJobFrame.Clear(liftEye, liftLook, Accel, 40f);
            var up = Held(t1, t2 - t1, liftEye, liftLook, 34f, "THE CAGE", () => liftLook);
            PushIn(up, 0.6f);
            up.aperture = 4f;
            shots.Add(up);

            // The listening point stays fixed 1.5 above the bus's route position for the whole
            // film.
            Roll(Title, shots, cues, lines, () => busAt + Vector3.up * 1.5f, BriefEnd);
        }

        /// <summary>
        /// Runs after the briefing. It does nothing if the phase has already left Brief, and it
        /// stops after casting if the job is no longer live. The Hero side goes to Escort with a
        /// radio call; the other side goes to Bus.
        /// </summary>
        void BriefEnd()
        {
            if (_phase != SwingJobBus.Phase.Brief) return;
            if (_spawnAt > 0) CastAll();
            if (!Live) return;
            Hush(false);
            if (Hero)
            {
                Go(SwingJobBus.Phase.Escort);
                StageEscort();
                StartMusic("job_convoy_roll");
                Say(1.2f, "job_bus_radio_rolling", "POLICE RADIO", "County transport rolling. Unit one leading, unit two on the tail.");
            }
            else
            {
                Go(SwingJobBus.Phase.Bus);
                StageBus();
                StartMusic("job_convoy_roll");
            }
        }

        /// <summary>
        /// Film for the choice about the remaining prisoners. It clears space around the cage
        /// camera, plays a prisoner's line, opens the choice at ask0 and holds at ask0 + 0.8 until
        /// a pick is made.
        /// </summary>
        void PlayChoice()
        {
            RestRingOff();
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            float eye = 2.7f;
            float back = -0.70000005f;
            SwingSpotClear.Clear(BusFlat(new Vector3(4.275f, 0, back)),
                BusYaw, 5.5f, Accel, "the prison bus's cage lens", RoofFor);
            var from = BusFlat(new Vector3(4.475f, eye, back + 1.2f));
            var look = BusFlat(new Vector3(0, eye, -4f));
            from = SwingJobFrame.Clear(from, look, Accel, 40f);
            SwingJobs.FilmSay(cues, lines, 0.5f, "job_bus_prisoner_us", "A PRISONER",
                              "Hey. Hey! What about the rest of us?", PrisonerInk, out float said);
            float ask0 = 0.5f + said + 0.3f;

            var shot = Held(0, ask0 + Accel, from, look, 38f, "THE CAGE", () => look);
            PushIn(shot, 0.35f);
            shot.aperture = 3.2f;
            shots.Add(shot);
            cues.Add(new SwingCutscene.Cue
            {
                at = ask0,
                act = () => _choice.Begin(),
            });

            // Sets _filmEnd and hushes by hand instead of using Roll, because this film needs its
            // own fades and a WaitAt.
            _filmEnd = Answered;
            Hush(true);
            _film = SwingCutscene.Play("the prison bus: the rest of them", shots, cues, lines,
                () => look, FilmDone).Fades(0.35f, 0.01f).WaitAt(ask0 + 0.8f, () => _choice.Picked != 0).Exposed();
            // Skipping is turned off, so the film only moves on through the held WaitAt.
            _film.noSkip = true;
        }

        /// <summary>
        /// A pick of 0 is treated as 1. Only 2 takes the kill path; any other value lets them go.
        /// For example, Picked 0 gives how 1, which lets them go. StageDrop runs before either
        /// path.
        /// </summary>
        void Answered()
        {
            int how = _choice.Picked == 0 ? 1 : _choice.Picked;
            _choice.Close();
            StageDrop();
            if (how == 2)
            {
                SwingJobs.Note("the rest: KILL THEM");
                LineUp();
                PlayLine();
            }
            else
            {
                SwingJobs.Note("the rest: LET THEM GO");
                PlayLetGo();
            }
        }

        /// <summary>
        /// Single 4.6 s shot of the line-up. When it ends, sound returns and the phase moves to
        /// Kill.
        /// </summary>
        void PlayLine()
        {
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            float sx = 3.375f;
            var from = BusFlat(new Vector3(sx + 0.5f, Accel, -10.6f));
            var look = BusFlat(new Vector3(sx, 1.45f, -0.5f));
            var line = Held(0, 4.6f, from, look, 30f, "THE LINE", () => look);
            PushIn(line, 0.8f);
            shots.Add(line);

            Roll("the prison bus: the line", shots, cues, lines,
                 () => look, () =>
                 {
                     Hush(false);
                     Go(SwingJobBus.Phase.Kill);
                 });
        }

        /// <summary>
        /// Release film. Only the door targets are set, so the doors move toward open while the
        /// shot runs. The actors to release are copied from _rest when the film starts, so later
        /// changes to _rest do not change who scatters.
        /// </summary>
        void PlayLetGo()
        {
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            _gateTo = 1;
            _rearTo = 1;
            SwingJobsBusDoorsNow();
            var who = new List<SwingActor>(_rest);
            var from = BusFlat(new Vector3(4.475f, Accel, -15.3f));
            var look = BusFlat(new Vector3(0, 1.3f, -7.3f));
            var r = Held(0, 4.8f, from, look, 38f, "THE BACK DOOR", () => look);
            shots.Add(r);
            // The scatter fires at BusWearToStop on the film clock.
            cues.Add(new SwingCutscene.Cue { at = BusWearToStop, act = () => Scatter(who, true) });
            Roll("the prison bus: let go", shots, cues, lines,
                 () => look,
                 () =>
                 {
                     // On finish, scatters again only when nothing is running or leaving, then
                     // continues to the car.
                     if (_running.Count == 0 && _leaving.Count == 0) Scatter(who, true);
                     Hush(false);
                     ToTheCar();
                 });
        }

        /// <summary>
        /// Per-frame step of the Rest phase. It lazily makes the choice ring once, keeps it on
        /// _restRing, ends the phase if the player walks off, and starts PlayChoice when interact
        /// is pressed inside the ring.
        /// </summary>
        void StepRest(Vector3 me, float dt)
        {
            StepDoors(dt);
            StepMan(me);
            if (_restRingT == null)
            {
                _restRingT = MakeRing(transform, _restRing, Hero ? SwingUI.HeroC : SwingUI.VillainC);
                SwingReplay.Keep(_restRingT);
            }
            _restRingT.position = _restRing;

            // Walk-off timer. It grows by dt while the player is more than 45 flat units from the
            // halt point and resets to 0 when closer. At a steady dt of 0.5, six far frames are
            // needed, since 2.5 does not exceed 2.5.
            _restLeftT = Flat(me - _haltAt) > 45f ? _restLeftT + dt : 0;
            if (_restLeftT > 2.5f)
            {
                SwingJobs.Note("he walked off: the rest are let go");
                RestRingOff();
                StageDrop();
                Scatter(new List<SwingActor>(_rest), true);
                ToTheCar();
                return;
            }

            _inRestRing = false;
            Vector3 o = me - _restRing;
            // The ring counts horizontally within 2.4 units (5.76 is its square) and within 2.5
            // vertically. It does not count while driving, during a driver transition or while
            // seated.
            if (new Vector2(o.x, o.z).sqrMagnitude > 5.76f || Mathf.Abs(o.y) > 2.5f
                || SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated)
                return;
            _inRestRing = true;
            OwnsY = true;
            SwingHud.Prompt(SwingAsk.Interact("KILL THEM OR LET THEM GO"), SwingHud.Pri.Interact);
            if (_input == null) _input = _motor.GetComponent<SwingInput>();
            if (_input == null || !_input.InteractPressed) return;
            // The press is consumed so the same input cannot trigger the choice again.
            _input.ConsumeInteract();
            PlayChoice();
        }

        /// <summary>
        /// Kill phase step. It ends when no prisoner is standing. Walking more than 40 flat units
        /// from the line spot for over 3 s lets the rest of the line scatter and also ends the
        /// phase.
        /// </summary>
        void StepKill(Vector3 me, float dt)
        {
            StepMan(me);
            if (PrisonersStanding == 0) { KillOver(); return; }
            Vector3 stand = BusFlat(new Vector3(3.375f, 0, 0));
            _killLeftT = Flat(me - stand) > 40f ? _killLeftT + dt : 0;
            if (_killLeftT > 3f)
            {
                SwingJobs.Note("he walked off: the rest of the line are let go");
                Scatter(_line, false);
                KillOver();
            }
        }

        /// <summary>
        /// The colonel's rebuke plays only on the Hero side, and only when at least one was killed.
        /// </summary>
        void KillOver()
        {
            if (Hero && _killed > 0)
                SwingJobs.Speak("job_bus_colonel_killed", "THE COLONEL", "They were in chains, son. That isn't what I sent you for.");
            ToTheCar();
        }

        /// <summary>
        /// Enters Drop, clears both walk-off timers and picks a drop spot only if none has been
        /// picked yet.
        /// </summary>
        void ToTheCar()
        {
            Go(SwingJobBus.Phase.Drop);
            _killLeftT = _restLeftT = 0;
            if (!_dropPicked) PickDrop(0);
        }

        /// <summary>
        /// Picks where the waiting car parks. here is the halt point projected onto the route and
        /// clamped to 0.._len. Offsets alternate ahead and behind at growing distances. A candidate
        /// is skipped when it falls inside the LeftFor margin at either end, has no kerb spot, or
        /// lies within 60 of the halt. nth wraps around the list, so 3 found spots and nth 4 give
        /// index 1.
        /// </summary>
        void PickDrop(int nth)
        {
            _dropTry = nth;
            _dropTryAt = _t;
            float here = Mathf.Clamp(Vector3.Dot(_haltAt - _a, _fwd), 0, _len);
            var found = new List<(Vector3 at, float yaw)>(8);
            foreach (float off in new[] { 120f, -120f, 160f, -160f, 90f, -90f, 200f, -200f })
            {
                float s = here + off;
                if (s < LeftFor || s > _len - LeftFor) continue;
                if (!SwingDepot.KerbSpot(OnRoute(s), out var at, out var yaw, out _, out _)) continue;
                if (Flat(at - _haltAt) < 60f) continue;
                found.Add((at, yaw));
            }
            if (found.Count > 0)
            {
                var p = found[nth % found.Count];
                _dropAt = p.at;
                _dropYaw = p.yaw;
                _dropPicked = true;
            }
            else
            {
                // Fallback when no candidate passes: the kerb at CatchFor behind here (not below
                // 0), facing along the route.
                _dropAt = Kerb(OnRoute(Mathf.Max(0, here - CatchFor)));
                _dropYaw = RouteYaw;
                _dropPicked = true;
            }
        }

        /// <summary>
        /// Spawns the drop car once, only in Drop, Kill or Rest and only while the spot's bounds
        /// are not seen. In Drop, a spot that stays seen for more than 12 s since the last try
        /// moves on to the next candidate.
        /// </summary>
        void StepDropCar()
        {
            if (!_dropPicked || (_dropCar != null && _dropCar.root != null)
                || (_phase != SwingJobBus.Phase.Drop && _phase != SwingJobBus.Phase.Kill && _phase != SwingJobBus.Phase.Rest))
                return;
            var tr = SwingTraffic.Instance;
            if (tr == null) return;
            if (SwingJobUnseen.Seen(new Bounds(_dropAt + Vector3.up * 0.8f, new Vector3(3.2f, DoorRate, 5.6f))))
            {
                if (_phase == SwingJobBus.Phase.Drop && _t - _dropTryAt > 12f) PickDrop(_dropTry + 1);
                return;
            }
            SwingSpotClear.Clear(_dropAt, _dropYaw, 2.6f, 1.2f, "the prison bus's car", 0.8f);
            var car = tr.SpawnShell(Hero ? "suv" : "luxury",
                                    Hero ? new Color(0.2f, 0.24f, 0.16f) : new Color(0.025f, 0.025f, 0.030f));
            if (car == null || car.root == null) return;
            car.bway = true;
            car.parked = false;
            SwingCarDamage.Forget(car);
            SwingTrafficOccupants.NetSeat(car, 0, 0, 0, 0);
            car.root.gameObject.SetActive(true);
            car.root.SetPositionAndRotation(_dropAt, Quaternion.Euler(0, _dropYaw, 0));
            Vector3 heading = car.root.forward;
            // The dominant axis of the heading sets the car's travel axis and sign. For example,
            // yaw 90 gives a forward of about (1,0,0), so alongZ is false, dir is 1, pos is x·U
            // and lane is z·U.
            car.alongZ = Mathf.Abs(heading.z) >= Mathf.Abs(heading.x);
            car.dir = (car.alongZ ? heading.z : heading.x) >= 0 ? 1f : -1f;
            car.pos = (car.alongZ ? _dropAt.z : _dropAt.x) * U;
            car.lane = (car.alongZ ? _dropAt.x : _dropAt.z) * U;
            car.laneGoal = car.lane;
            car.speed = car.vel = 0;
            // The seated driver, if there is one, is dressed in a single side colour and made
            // visible.
            var driver = SwingFidelityCar.SeatedDriverTransform(car);
            if (driver != null)
            {
                var drape = SwingBystanders.BystanderOutfit(0);
                drape.chest = drape.arms = drape.pelvis = drape.legs = Hero ? 0x4C5A3B : 0x141519;
                drape.feet = 0x141416;
                SwingTrafficOccupants.DressAvatar(driver, drape);
                SwingFidelityCar.SetSeatedDriverVisible(car, true);
            }
            _dropCar = car;
            SwingJobs.Note($"the car waits at ({_dropAt.x:0.0}, {_dropAt.z:0.0})");
        }

        /// <summary>
        /// Starts the drop film once the car exists, the man is up, the player is within 7 flat
        /// units of the car, the man is within 9, and the player is not driving.
        /// </summary>
        void StepDrop(Vector3 me, float dt)
        {
            StepMan(me);
            if (_dropCar == null || _dropCar.root == null) return;
            if (_man == null || _man.Down) return;
            Vector3 car = _dropCar.root.position;
            if (Flat(me - car) < 7f && Flat(_man.Feet - car) < 9f && !SwingDriver.Active)
                PlayDrop();
        }

        /// <summary>
        /// Drop film. The man walks to a point beside the car's right rear, and the job giver's
        /// line plays. At board the man is hidden and ghosted and the drive-away starts, with a
        /// door sound 0.2 s later. _dropGoFrom and _dropFrom give DriveAway its start time and
        /// position, and Pass runs at the end.
        /// </summary>
        void PlayDrop()
        {
            var car = _dropCar;
            Vector3 at = car.root.position;
            Vector3 fwd = car.root.forward;
            Vector3 right = car.root.right;

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            Vector3 door = at + right * 1.35f - fwd * 0.6f;
            door.y = Street(door);
            _man.keepHeight = false;
            _man.Walk(new[] { door }, 1.5f, YawOf(-right));
            SwingJobs.FilmSay(cues, lines, 0.9f, Key + "done", Who,
                              Hero ? "He's alive, and he's with us. Good work, son." : "Welcome back. Get in.",
                              Ink, out float said);
            float board = 0.9f + said + 1f;

            Vector3 eye1 = at + fwd * 4.6f + right * 2.7f;
            eye1.y = Street(eye1) + 1.6f;
            Vector3 look1 = at + Vector3.up * 1.15f - fwd * 0.6f;
            // The first shot follows the man's head while he exists and falls back to a fixed
            // point by the car.
            var meet = Held(0, board, eye1, look1, 34f, "THE CAR", () => _man != null ? _man.Head : look1);
            PushIn(meet, 0.6f);
            shots.Add(meet);

            float awayFor = 6f;
            Vector3 eye2 = at - fwd * 15f + right * 2.6f;
            eye2.y = Street(eye2) + 1.7f;
            Vector3 look2 = at + fwd * 18f + Vector3.up * 1f;
            var away = Held(board, awayFor, eye2, look2, 32f, "AWAY",
                            () => car.root != null ? car.root.position : look2);
            away.lookOn = () => car.root != null
                ? car.root.position + Vector3.up * 1.1f + car.root.forward * 2f
                : look2;
            away.aperture = 9f;
            shots.Add(away);

            cues.Add(new SwingCutscene.Cue
            {
                at = board,
                act = () =>
                {
                    if (_man != null)
                    {
                        _man.Show(false);
                        _man.ghost = true;
                    }
                    _dropGoing = true;
                },
            });
            cues.Add(new SwingCutscene.Cue
            {
                at = board + 0.2f,
                sound = true,
                act = () => SwingSfx.Scene("van_doors", at + Vector3.up, 0.7f, 8f, 22000f),
            });
            _dropGoFrom = board;
            _dropFrom = at;
            Roll(Hero ? "THE COLONEL'S CAR" : "THE SHARK MAN'S CAR", shots, cues, lines,
                 () => _dropCar != null && _dropCar.root != null ? _dropCar.root.position : at, Pass);
        }

        /// <summary>
        /// Moves the car along a scripted path on the film clock. k runs from 0 to 1 over 6 s, and
        /// along = 46·k² gives an easing-in start. For example, 3 s gives k 0.5 and along 11.5.
        /// Over the first 12 metres the car eases up to 4.2 to the left, since side is the car's
        /// right. Its yaw swings up to 14° and returns by 12 metres.
        /// </summary>
        void DriveAway(float t, float dt)
        {
            var car = _dropCar;
            if (car == null || car.root == null || t < _dropGoFrom) return;
            float k = Mathf.Clamp01((t - _dropGoFrom) / 6f);
            float along = 46f * k * k;
            Vector3 fwd = Quaternion.Euler(0, _dropYaw, 0) * Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            float pull = Mathf.SmoothStep(0, 1, Mathf.Clamp01(along / 12f)) * 4.2f;
            Vector3 at = _dropFrom + fwd * along - side * pull;
            at.y = Street(at);
            float yaw = _dropYaw - Mathf.Sin(Mathf.Clamp01(along / 12f) * Mathf.PI) * 14f;
            float moved = (car.root.position - at).magnitude;
            car.root.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
            car.pos = (car.alongZ ? at.z : at.x) * U;
            car.lane = (car.alongZ ? at.x : at.z) * U;
            car.laneGoal = car.lane;
            // Speed comes from the distance actually moved this frame, capped at 12 before scaling
            // by U, and is 0 when dt is 0.
            car.speed = dt > 0 ? Mathf.Min(moved / dt, 12f) * U : 0;
            car.vel = car.speed * car.dir;
            if (dt > 0) SwingFidelityCar.Animate(car, 0, car.speed, 0, dt);
        }

        /// <summary>
        /// Guard's version of the choice film at the back door. Like PlayChoice, it opens the
        /// choice at rise, holds at rise + 0.8 until a pick is made and cannot be skipped, but it
        /// ends in AskAnswered.
        /// </summary>
        void PlayAsk()
        {
            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();

            SwingSpotClear.Clear(BusFlat(new Vector3(3.875f, 0, -9.200001f)), BusYaw,
                3f, Accel, "the prison bus's back door lens", RoofFor);
            Vector3 from = BusFlat(new Vector3(3.6750002f, DoorRate, -9.4f));
            Vector3 look = BusFlat(new Vector3(0, 2.55f, -4f));
            from = SwingJobFrame.Clear(from, look, 1.4f, 40f);

            SwingJobs.FilmSay(cues, lines, 0.5f, "job_bus_guard_choice", "A GUARD",
                              "Eleven of them, out and running. We can't leave the bus. Your call.",
                              GuardInk, out float said);
            float rise = 0.5f + said + 0.3f;

            var shot = Held(0, rise + Accel, from, look, 40f, "THE BACK DOOR", () => look);
            PushIn(shot, RingAlong);
            shots.Add(shot);
            cues.Add(new SwingCutscene.Cue
            {
                at = rise,
                act = () => _choice.Begin(),
            });

            _filmEnd = AskAnswered;
            Hush(true);
            _film = SwingCutscene.Play("the prison bus: the rest of them", shots, cues, lines,
                () => look, FilmDone).Fades(0.35f, 0.01f).WaitAt(rise + 0.8f, () => _choice.Picked != 0).Exposed();
            _film.noSkip = true;
        }
    }
}
