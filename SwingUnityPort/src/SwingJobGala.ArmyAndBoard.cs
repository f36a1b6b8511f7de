using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobGala : MonoBehaviour
    {
        private void Fail(string why, bool again = true)
        {
            // Ignored once the job is no longer Live or while SwingJobs is already retrying, so a
            // second failure during a retry changes nothing. When SwingJobs.Fail returns true the
            // job goes back to the checkpoint, and only the music and a note change here.
            if (!Live || SwingJobs.Retrying) return;
            if (SwingJobs.Fail(why, again))
            {
                StopMusic();
                Note("failed, " + why + ": again from the checkpoint");
                return;
            }

            // Out of lives: the failure state, put the senator down if she is carried,
            // then stop the music and say so.
            Go(Phase.Failed);
            _failed = why;
            // StepAfter measures its delays from this unscaled timestamp, so the card's timing is
            // unaffected by time scale.
            _cardAt = Time.unscaledTime;
            if (_carried) SetHerDown();
            StopMusic();
            Suit(false);
            Note("failed, " + why);
        }

        // She is put down on the ground beside him. `_carried` goes false first, or the
        // carry overlay moves her back to the shoulder the same frame.
        private void SetHerDown()
        {
            _carried = false;
            if (_senator == null) return;
            // The spot is 0.8 m to his right and 0.6 m up, turned by his yaw. Facing yaw 0 at (10,
            // 0, 5), it is (10.8, 0.6, 5).
            Vector3 spot = _motor.transform.position +
                           Quaternion.Euler(0f, _motor.FacingYaw, 0f) * new Vector3(0.8f, 0.6f, 0f);
            RaycastHit hit;
            // A 400 m ray straight down that skips layer 2 and triggers. When it hits nothing, the
            // street height is asked in the city's units (times U) and scaled back by dividing by
            // U.
            if (Physics.Raycast(spot, Vector3.down, out hit, 400f, ~(1 << 2), QueryTriggerInteraction.Ignore))
                spot = hit.point;
            else spot.y = SwingCityBoxes.StreetSurfaceHeightAt(spot.x * U, spot.z * U) / U;
            _senator.ghost = false;
            _senator.HandsUp(false, 0.45f);
            _senator.PutDown(spot, _motor.FacingYaw, 0.6f);
        }

        private SwingProceduralRig HisRig()
        {
            // Looked up lazily and cached, so it stays null and is retried on later calls until
            // the motor exists.
            if (_hisRig == null && _motor != null) _hisRig = _motor.GetComponentInChildren<SwingProceduralRig>();
            return _hisRig;
        }

        // After the card: out of the suit, off the ship, the cast put away, and once
        // nobody is left the whole job is struck.
        private void StepAfter()
        {
            // Seconds since the card. The suit comes off after half a second unless he is aboard.
            // Everything else waits out CardFor and any card SwingJobs is still showing.
            float under = Time.unscaledTime - _cardAt;
            if (_suited && under >= 0.5f && !Aboard) Suit(false);
            if (under < CardFor || SwingJobs.Carding) return;
            // While aboard, each step only calls Drop and returns, so the cast is not put away
            // until he is off the helicopter.
            if (Aboard) { Drop(); return; }
            // `_putAway` makes PutAwayCast run once; later steps only poll AnyLeft until it turns
            // false.
            if (!_putAway) { _putAway = true; PutAwayCast(); }
            if (AnyLeft()) return;
            StrikeAll();
            _dress.Clear();
            // Clearing `_dress` and setting `_wantedFor` to -1 is the last step, after the job is
            // fully struck.
            _wantedFor = -1;
        }

        // The job is over for everybody: stand-in, lair, army, ship, cast.
        private void StrikeAll()
        {
            // Sets `_phase` directly rather than going through Go, then tears down every piece and
            // resets the per-run flags so a later run starts from nothing.
            _phase = Phase.Off;
            EndStandIn();
            LairStrike();
            ArmyStrike();
            StrikeShip();
            StrikeCast();
            StopMusic();
            _failed = null;
            _phaseT = 0f;
            _film = null;
            _atHer = false;
            _putAway = false;
            _cut = false;
        }

        private void StartMusic(string clip)
        {
            // The same "swing.job.gala" key is passed to CueOff and CueHush in StopMusic.
            SwingMusic.Cue(clip, "swing.job.gala");
        }

        private void StopMusic()
        {
            SwingMusic.CueOff("swing.job.gala");
            SwingMusic.CueHush(false, "swing.job.gala");
        }

        // ===== The military =====

        // Called once; they arrive after `seconds`.
        private void CallArmy(float seconds)
        {
            // `_armyAt` below zero means not yet called, so a second call, or a call after they
            // came, does nothing. Called at `_t` = 20 with 45 seconds, they arrive when `_t`
            // reaches 65.
            if (_armyAt >= 0f || _armyCame) return;
            _armyAt = _t + seconds;
            Note($"the military called: here in {seconds:0} s");
        }

        private void StepArmy(Vector3 me)
        {
            // Retried until there is somewhere for the helicopter to come from.
            if (_armyPending && Time.unscaledTime >= _armyRetryAt) MakeArmyShip();
            if (_armyAt < 0f || _armyCame || _t < _armyAt) return;
            _armyCame = true;
            MakeArmyShip();
            // Their own pair of soldiers comes with it when she is close.
            if ((me - _o).magnitude < 60f)
            {
                _due.Add((true, 4, false, Kind.Soldier));
                _due.Add((false, 2, false, Kind.Soldier));
            }
            // Which line is spoken depends on Hero: the colonel's on his job, the Shark Man's
            // otherwise.
            if (Hero)
                SwingJobs.Speak("job_gala_colonel_backup", "THE COLONEL",
                                "Our people are on the stairs. Keep her down.");
            else SwingJobs.Speak("job_gala_shark_army", "THE SHARK MAN",
                                 "That's the army on the stairs. You don't have long.");
            Note("the military are here");
        }

        private void MakeArmyShip()
        {
            // At most one military helicopter exists at a time; a pending retry also stops here
            // once one is made.
            if (_army != null) return;
            Vector3 at;
            // When ShipFrom finds no start point, `_armyPending` makes StepArmy call this again a
            // second later.
            if (!ShipFrom(out at))
            {
                _armyPending = true;
                _armyRetryAt = Time.unscaledTime + 1f;   // until there is an edge to be in
                return;
            }
            _armyPending = false;
            Transform h = new GameObject("Military helicopter (the gala)~nomerge").transform;
            h.SetParent(transform, false);
            // Facing the job.
            Vector3 toOfficer = _o - at;
            toOfficer.y = 0f;
            // It faces `_o` on the flat. When it starts within 1 m of `_o` horizontally, the
            // direction is too short to trust, and yaw 0 is used instead.
            h.SetPositionAndRotation(at, Quaternion.Euler(0f, toOfficer.sqrMagnitude > 1f ? Yaw(toOfficer) : 0f, 0f));
            Rigidbody b = h.gameObject.AddComponent<Rigidbody>();
            // Kinematic and gravity-free, so the helicopter moves only as its controller places
            // it.
            b.isKinematic = true;
            b.useGravity = false;
            // The two materials are made on the first helicopter and reused by any later one.
            if (_armyPaint == null)
            {
                _armyPaint = SwingLairKit.Std("Gala military paint", new Color(0.24f, 0.27f, 0.19f), 0.35f);
                _armyStripe = SwingLairKit.Std("Gala military stripe", new Color(0.11f, CalmRate, 0.09f), 0.3f);
            }
            var rig = SwingHeli.Airframe(h, SwingHeli.Livery.Custom, _armyPaint, _armyStripe);
            _army = SwingStoryDamChopper.Take(h);
            // When Take gives nothing back, the airframe is destroyed and `_armyPending` is
            // already false, so no retry follows.
            if (_army == null) { Destroy(h.gameObject); return; }
            _army.plan = SwingStoryDamChopper.Plan.Circle;
            _army.topSpeed = 38f;
            _army.slot = 2;
            _army.takeable = !Hero;
            if (Hero)
            {
                // On the colonel's job it circles over the job itself.
                Vector3 over = W(0f, 2f, 0f);
                _army.focus = () => over;
            }
            if (rig != null)
            {
                rig.Rotor = 1f;
                rig.Lights = true;
                rig.Snap();
            }
            SwingReplay.Keep(h);
            Note("the military's helicopter, in from out of his sight");
        }

        // A soldier's shot: the nearest hostile in range, if the line to it is clear and
        // neither he nor the senator is in the way.
        private void SoldierFire(Man g)
        {
            // The next shot time is set before any target is looked for. A soldier with nothing to
            // shoot still waits a full interval before looking again.
            if (!g.a.Arrived || _t < g.fireAt) return;
            g.fireAt = _t + UnityEngine.Random.Range(AtTheRail, SoftCap);
            Man target = null;
            // Starting at 45², only hostiles within 45 m of his chest can be chosen, and the
            // nearest one wins.
            float best = 45f * 45f;
            foreach (Man m in _men)
            {
                // Men who are down, carried, heaved or stepping are never targeted, nor are
                // non-hostile ones.
                if (m.a == null || m.a.Down || !Hostile(m) || m.a.Carried || m.a.Heaved || m.stepping) continue;
                float d2 = (m.a.Chest - g.a.Chest).sqrMagnitude;
                if (d2 < best) { best = d2; target = m; }
            }
            if (target == null)
            {
                // With no target he lowers his aim once; `aimed` stops this repeating every step.
                if (g.aimed) { g.aimed = false; g.a.AimAt(null, 0.3f); g.a.LookAway(); }
                return;
            }
            SwingActor tgt = target.a;
            g.aimed = true;
            g.a.TurnTo(tgt.Feet);
            // If the target is destroyed mid-aim, the aim falls back to his own chest rather than
            // a dead reference.
            g.a.AimAt(() => tgt != null ? tgt.Chest : g.a.Chest, 0.3f);
            Vector3 from = g.a.Muzzle;
            Vector3 d = tgt.Chest - from;
            float len = d.magnitude;
            // Shots under 1 m are not fired, which also keeps the division by `len` away from
            // zero.
            if (len < 1f) return;
            d /= len;
            RaycastHit hit;
            // Only glass may stand between the soldier and his target.
            if (Physics.Raycast(from, d, out hit, len - DoorHalf, ~(1 << 2), QueryTriggerInteraction.Ignore) &&
                !IsPane(hit.collider))
                return;
            if (_motor != null)
            {
                // The line is kept clear of a point 1 m above his motor. Any point within 2 m of
                // the line, ahead of the muzzle and no farther than len + 2, holds the shot. With
                // `len` 20, a point 10 m along and 1.5 m off the line blocks it.
                Vector3 rotor = _motor.transform.position + Vector3.up;
                float along = Vector3.Dot(rotor - from, d);
                if (along > 0f && along < len + 2f && (from + d * along - rotor).magnitude < 2f) return;
            }
            // The senator gets a tighter 0.7 m clearance, checked only when she is standing and
            // not on his shoulder.
            if (_senator != null && !OnHisShoulder && !_senator.Down)
            {
                Vector3 b = _senator.Body;
                float along = Vector3.Dot(b - from, d);
                if (along > 0f && along < len + 2f && (from + d * along - b).magnitude < 0.7f) return;
            }
            SwingBullets bullets = SwingBullets.Instance;
            if (bullets == null) return;
            // The muzzle position and the range go out in the bullets' units (times U), reaching 2
            // m past the target's chest.
            bullets.FireFrom(from * U, d, (len + 2f) * U, 0.02f);
            g.a.Fired();
        }

        private void ArmyPutAway()
        {
            var h = _army;
            // `_army` is cleared at once so a new helicopter can be made. The old one is ghosted
            // and destroyed only when the SwingUnseen.Of test on its transform passes; the null
            // check covers it going away first.
            _army = null;
            if (h == null) return;
            SwingUnseen.When(() => SwingUnseen.Of(h.transform), () =>
            {
                if (h != null) { SwingReplay.Ghost(h.gameObject); Destroy(h.gameObject); }
            }, h.transform);
        }

        private void ArmyStrike()
        {
            // Immediate teardown, with all call and arrival state reset so CallArmy works again on
            // a later run.
            if (_army != null) { SwingReplay.Ghost(_army.gameObject); Destroy(_army.gameObject); }
            _army = null;
            _armyAt = -1f;
            _armyCame = false;
            _armyPending = false;
        }

        // ===== The heli that comes to the job =====

        private bool ShipReady
        {
            get
            {
                // Ready means up, either on its station or met within 3 m of `_meetAt`, and with
                // the port door more than half open. A ship without a rig counts as open.
                if (!ShipUp) return false;
                // Either on station or flown in to meet her.
                if (!ShipOnStation && !(_shipMeet && (_ship.transform.position - _meetAt).magnitude < 3f)) return false;
                SwingHeliRig rig = _ship.Rig;
                return rig == null || rig.PortOpen > 0.5f;
            }
        }

        // The gap between him and her door, metres.
        private float FromHerDoor(Vector3 me)
        {
            // On station, his body (0.9 m up) is measured to the segment from a point level with
            // the door at local z 10 out to the door; otherwise the segment is empty and the gap
            // is straight to the door.
            Vector3 door = DoorAt;
            Vector3 from = ShipOnStation ? W(L(door).x, 0.9f, 10f) : door;
            Vector3 body = me + Vector3.up * 0.9f;
            Vector3 seg = door - from;
            // The projection is clamped to 0..1 so the nearest point stays on the segment; a
            // near-zero-length segment uses its start.
            float t = seg.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(body - from, seg) / seg.sqrMagnitude) : 0f;
            return (body - (from + seg * t)).magnitude;
        }

        private void StepBoard(Vector3 me)
        {
            PrepStandIn();
            // While a new ship is pending, or after one is asked for here, nothing else happens
            // this step.
            if (_shipPending) return;                     // hers is being remade — wait on it
            if (_ship == null || _ship.Down) { MakeShip(false); return; }
            // Boarding needs her on his shoulder, a ready ship, no driving or transition, and him
            // not already seated.
            if (!OnHisShoulder || !ShipReady || SwingDriver.Active || SwingDriver.Transitioning || _motor.Seated) return;
            float gap = FromHerDoor(me);
            // Over 9 m nothing happens. Between 6 and 9 m a prompt waits for Interact. At 6 m or
            // less he boards without asking.
            if (gap > 9f) return;
            _atShip = true;
            if (gap > 6f)
            {
                SwingHud.Prompt(SwingAsk.Interact("CLIMB ABOARD WITH THE SENATOR"), SwingHud.Pri.Interact);
                if (_input == null || !_input.InteractPressed) return;
            }
            // The press is consumed here so nothing else reads it this step.
            if (_input != null && _input.InteractPressed) _input.ConsumeInteract();
            BoardFilm(gap > 6f ? "Y at her door" : _motor.Grounded ? "on foot at her door" : "in the air at her door");
        }

        // The boarding film.
        private void BoardFilm(string why)
        {
            PrepStandIn();
            if (_ship == null || _senator == null || _standIn == null || _standIn.Rig == null)
            {
                Note("the boarding film has nothing to play with");
                return;
            }
            Go(Phase.Board);
            _boardCut = false;
            _shipMeet = false;
            _atShip = false;
            Note($"at her door with the senator ({why}): the boarding film");
            SnapToStation();
            MakeSeat();
            SitHimInHerDoor();
            HideHim(true);
            SwingActor who = _standIn;
            who.gameObject.SetActive(true);
            who.Show(true);
            who.Place(W(BoardFrom), SetYaw);
            _senator.ghost = true;
            _senator.Carry(who.Rig, 0f);

            var shots = new List<SwingCutscene.Shot>();
            var cues = new List<SwingCutscene.Cue>();
            var lines = new List<SwingCutscene.Line>();
            Color pilot = new Color(0.62f, 0.78f, 1f);
            Func<Vector3> onShip = () => _ship != null ? _ship.transform.position : W(ShipStation);
            Func<Vector3> him = () => _standIn != null ? _standIn.Chest : W(BoardRail) + Vector3.up * AtTheRail;
            Vector3 inSide = W(0.3f, 1.5f, Half);
            // He walks out to the rail with her.
            SwingCutscene.Shot a = Held(0f, B1, W(-3.4f, 1.62f, 4.3f), inSide, 42f, "THE DOOR", him);
            PushIn(a, 0.6f);
            shots.Add(a);
            cues.Add(new SwingCutscene.Cue
            {
                at = 0f, note = "out to the rail",
                act = () => { if (_standIn != null) _standIn.Walk(new[] { W(BoardRail) }, 1.12f, SetYaw); }
            });
            SwingJobs.FilmSay(cues, lines, 0.6f, "job_gala_pilot_in", "THE PILOT", "Get her in! We're not waiting!", pilot, out float tPilot);
            Vector3 lookB = W(-0.2f, 1.45f, 10.9f);
            // The heave into the door.
            SwingCutscene.Shot b = Held(B1, SoldierPace, W(SoldierPace, 1.5f, 9.25f), lookB, ShipCruise, "THE HEAVE",
                          () => _senator != null ? _senator.Body : lookB);
            PushIn(b, 0.3f);
            shots.Add(b);
            // If he hasn't reached the rail by now, he is put there.
            cues.Add(new SwingCutscene.Cue
            {
                at = B1, note = "at the rail",
                act = () => { if (_standIn != null && (L(_standIn.Feet) - BoardRail).magnitude > 0.15f) { _standIn.Place(W(BoardRail), SetYaw); _standIn.Settle(); } }
            });
            // The heave and the cloth sound share 3.75 s; the body-fall sound lands 0.6 s later,
            // at 4.35.
            cues.Add(new SwingCutscene.Cue { at = 3.75f, note = "the heave", act = Heave });
            cues.Add(new SwingCutscene.Cue
            {
                at = 3.75f, sound = true, act = () => SwingSfx.Scene("cloth_turn",
                    W(BoardRail) + Vector3.up * 1.5f, 1f, 5f, 22000f)
            });
            cues.Add(new SwingCutscene.Cue
            {
                at = 4.35f, sound = true,
                act = () => { if (_ship != null) SwingSfx.Scene("body_fall",
                    _ship.transform.TransformPoint(new Vector3(0.2f, -0.9f, 0.6f)), 0.85f, 6f, 22000f); }
            });
            // One hand on the door's frame as he steps in.
            cues.Add(new SwingCutscene.Cue
            {
                at = 5.0f, note = "his hand on her door's frame",
                act = () =>
                {
                    if (_standIn == null) return;
                    _standIn.AimAt(() => _ship != null
                        ? _ship.transform.TransformPoint(new Vector3(-0.86f, -0.2f, 1.42f)) : W(0f, 1.9f, 11f), 0.5f);
                    _standIn.Walk(new[] { W(0f, 0f, 10.099999f) }, 0.35f, SetYaw);
                }
            });
            // BoardCut is also reached from BoardEnd and BoardSkip; its `_boardCut` guard makes
            // whichever comes first the only one that runs.
            cues.Add(new SwingCutscene.Cue { at = B2, note = "aboard: the ride", act = BoardCut });
            // The away shot, on the helicopter.
            SwingCutscene.Shot c = Held(B3, 3.3999996f, W(-2.2f, 1.55f, 7.7999997f), W(ShipStation) + Vector3.up * 0.8f, 44f, "AWAY", onShip);
            c.lookOn = () => onShip() + Vector3.up * 0.8f;
            shots.Add(c);
            SwingJobs.FilmSay(cues, lines, 7.2f, "job_gala_shark_aboard", "THE SHARK MAN", "Good. Now get her out over the water.", pilot, out float tShark);
            // BoardEnd runs when the film ends and BoardSkip when it is skipped; `_film` holds it
            // until BoardEnd clears it.
            _film = SwingCutscene.Play("ABOARD", shots, cues, lines, () => DoorAt, BoardEnd, BoardSkip).Fades(0.45f, 0.4f).Exposed();
        }

        // The heave: she is slung in through the door; the carry overlay stops applying
        // the same frame (`_carried`).
        private void Heave()
        {
            if (_senator == null || _ship == null) return;
            // Cleared before Heave is called on her so the carry overlay stops placing her on the
            // shoulder that frame.
            _carried = false;
            Transform haul = _ship.transform;
            // The push is SoftCap along the ship's right plus 3.3 up, with the ship's transform
            // and Cabin handed over for her landing.
            _senator.Heave(haul.right * SoftCap + Vector3.up * 3.3f, haul, Cabin);
            Note("the senator heaved in through her door");
        }

        private void BoardEnd()
        {
            _film = null;
            // If the film ended before its B2 cue, the cut happens here. GetawayEnd and the camera
            // snap follow only when the cut reached Away, not when it fell back to Ship.
            if (_phase == Phase.Board) BoardCut();
            if (_phase != Phase.Away) return;
            GetawayEnd();
            SwingCameraRig cam = FindFirstObjectByType<SwingCameraRig>();
            if (cam != null) cam.SnapLook(SetYaw, 6f);
        }

        private void BoardSkip()
        {
            // A skip only makes the cut; the rest of BoardEnd waits for the film's end.
            if (_phase == Phase.Board) BoardCut();
        }

        // She's aboard, seated: the stand-in goes, he is shown again in his seat, the
        // helicopter is taken off its own plan and the ride begins.
        private void BoardCut()
        {
            if (_boardCut) return;
            _boardCut = true;
            SwingStoryDamChopper ship = _ship;
            _carried = false;
            if (_senator != null)
            {
                _senator.ghost = true;
                _senator.HandsUp(false, 0.45f);
                // She is placed at cabin-local (0.45, DoorIn.y, 0.2), or where her feet are
                // without a ship, then hidden.
                Vector3 inCabin = ship != null ? ship.transform.TransformPoint(new Vector3(0.45f, DoorIn.y, 0.2f)) : _senator.Feet;
                _senator.PutDown(inCabin, SetYaw, 0f);
                _senator.Show(false);
            }
            if (_standIn != null)
            {
                Destroy(_standIn.gameObject);
                _standIn = null;
            }
            HideHim(false);
            // Without a ship or its rigidbody there is no ride. He is stood up if seated and the
            // job returns to Phase.Ship.
            if (ship == null || _shipBody == null)
            {
                Note("the helicopter has no body to fly: not boarded");
                if (_motor != null && _motor.Seated) _motor.StandUp();
                Go(Phase.Ship);
                return;
            }
            // The ship is taken off its own controller: not takeable, holding, and disabled. The
            // ride state then starts from its current pose, with the station yaw.
            ship.takeable = false;
            ship.plan = SwingStoryDamChopper.Plan.Hold;
            ship.enabled = false;
            _ridePos = ship.transform.position;
            _rideRot = ship.transform.rotation;
            _rideYaw = StationYaw;
            _shipBody.interpolation = RigidbodyInterpolation.Interpolate;
            // The rigidbody is set to the same pose so physics doesn't pull the ship off the
            // captured ride position.
            _shipBody.position = _ridePos;
            _shipBody.rotation = _rideRot;
            _rideAtt.Reset();
            SwingHeliRig rig = ship.Rig;
            if (rig != null)
            {
                rig.SetDoors(0f, 1f);
                rig.Searchlight = false;
                rig.Park();
                rig.Rotor = 1f;
            }
            // Only when he is not already aboard is the seat made and he is sat again.
            if (!Aboard)
            {
                MakeSeat();
                SitHimInHerDoor();
            }
            // Route runs before the note, which reports `_rideEnd`, `_rideCruise` and `_dropAt`.
            Route();
            _riding = true;
            _offSaid = false;
            Go(Phase.Away);
            Note($"aboard with the senator: away {_rideEnd:0} m along the terrace's view, at {_rideCruise:0} m up; set down after near {_dropAt:F0}");
        }

        // The helicopter put straight onto its station, doors open.
        private void SnapToStation()
        {
            SwingStoryDamChopper ship = _ship;
            if (ship == null) return;
            Vector3 at = W(ShipStation);
            Quaternion facing = Quaternion.Euler(0f, StationYaw, 0f);
            // Both transform and rigidbody are moved, and velocity, goal, yaw and attitude are
            // reset, so the approach logic sees the ship already at Station.
            ship.transform.SetPositionAndRotation(at, facing);
            if (_shipBody != null)
            {
                _shipBody.position = at;
                _shipBody.rotation = facing;
            }
            _shipVel = Vector3.zero;
            _shipGoal = at;
            _shipHasGoal = true;
            _shipYaw = StationYaw;
            _shipIn = true;
            _shipAtt.Reset();
            _shipStep = ShipStep.Station;
            SwingHeliRig rig = ship.Rig;
            if (rig != null)
            {
                rig.SetDoors(0f, 1f);
                rig.Searchlight = false;
                rig.Park();
            }
        }

        private void MakeSeat()
        {
            // The seat is made once and parented to the ship; later calls keep the existing one.
            if (_seat != null || _ship == null) return;
            GameObject go = new GameObject("His place in her door");
            go.transform.SetParent(_ship.transform, false);
            _seat = go.AddComponent<SwingSeat>();
            // The seat's bounds are 0.5 × 0.3 × 0.5 around SeatAt, facing forward, with a callback
            // that returns null for any input.
            _seat.ConfigureRiding(new Bounds(SeatAt, new Vector3(0.5f, 0.3f, 0.5f)), SeatAt, Vector3.forward, s => null);
        }

        private void SitHimInHerDoor()
        {
            if (_motor == null || _seat == null) return;
            // The parachute, both web hands, air tricks and traversal state are all cleared before
            // SitOn, so nothing carries him off the seat. A refusal is only noted.
            SwingParachute.LetGo();
            SwingWebSystem web = _motor.GetComponent<SwingWebSystem>();
            if (web != null)
            {
                web.Release(web.leftHand);
                web.Release(web.rightHand);
            }
            SwingAirTricks tricks = _motor.GetComponent<SwingAirTricks>();
            if (tricks != null) tricks.Clear();
            _motor.ResetTraversalState();
            if (!_motor.SitOn(_seat)) Note("he couldn't be sat in her door");
        }

        // His renderers off while the stand-in plays him, and back as they were after.
        private void HideHim(bool hide)
        {
            if (hide)
            {
                // The `_hidHim` guard stops a second hide from overwriting the saved states with
                // all-false.
                if (_hidHim || _motor == null) return;
                // Inactive children are included, and each renderer's own enabled state is saved,
                // so restoring puts back exactly what was on before.
                _hide = _motor.GetComponentsInChildren<Renderer>(true);
                _hideWas = new bool[_hide.Length];
                for (int i = 0; i < _hide.Length; i++)
                {
                    _hideWas[i] = _hide[i] != null && _hide[i].enabled;
                    if (_hide[i] != null) _hide[i].enabled = false;
                }
                _hidHim = true;
                // The cutscene-wide flag is kept in step with `_hidHim` on both paths.
                SwingCutscene.HidesHim = true;
                return;
            }
            if (!_hidHim) return;
            if (_hide != null)
            {
                for (int i = 0; i < _hide.Length; i++)
                    if (_hide[i] != null) _hide[i].enabled = _hideWas[i];
            }
            _hide = null;
            _hideWas = null;
            _hidHim = false;
            SwingCutscene.HidesHim = false;
        }

        private void PrepStandIn()
        {
            if (_standIn != null || Hero || !_placed) return;
            // He wears the suit look when suited, otherwise a clone of the player's look,
            // otherwise the loaded skin.
            SwingCharacterSkinData look = _suited ? SuitLook()
                : SwingCharacterSkin.PlayerLook != null ? SwingCharacterSkin.PlayerLook.Clone()
                : SwingCharacterSkin.Load();
            _standIn = SwingActor.Create("Him (aboard)", look, W(BoardFrom), SetYaw, null);
            _standIn.transform.SetParent(transform, true);
            _standIn.keepHeight = true;
            _standIn.slowestSteps = 0.5f;
            _standIn.ghost = true;
            if (_standIn.Rig != null) _standIn.Rig.postureLift = SwingSideJobs.Upright;
            // It is created inactive; BoardFilm activates and shows it.
            _standIn.gameObject.SetActive(false);
        }

        private void EndStandIn()
        {
            HideHim(false);
            if (_standIn != null) Destroy(_standIn.gameObject);
            _standIn = null;
        }

        private static SwingCharacterSkinData Dressed(int outfit, string skin, string colour)
        {
            // The default skin is reset to the outfit and colours given, with headgear, facial
            // hair, medals and extra parts cleared.
            SwingCharacterSkinData look = SwingCharacterSkin.Default();
            look.outfitPreset = outfit;
            look.skinColor = skin;
            look.clothingColor = colour;
            look.headgear = 0;
            look.facialHair = 0;
            look.medals = 0;
            look.parts.Clear();
            return look;
        }

        private static SwingCharacterSkinData RaiderLook()
        {
            return Dressed(46, "#B97854", "");
        }

        private static List<SwingCharacterSkinData> AllLooks()
        {
            var looks = new List<SwingCharacterSkinData>();
            looks.Add(RaiderLook());
            looks.Add(SwingStoryLanding.SoldierLook());
            return looks;
        }

        private void Ready(SwingActor a)
        {
            a.transform.SetParent(transform, true);
            a.keepHeight = true;
            a.slowestSteps = 0.6f;
            if (a.Rig != null) a.Rig.postureLift = SwingSideJobs.Upright;
            // Rounds that aren't his do nothing to them.
            a.notHisRound = (w, d, h) => { };
        }

        private void Cast()
        {
            GunmenAhead();
            CastRoom();
        }

        private Man NewMan(Vector3 local, float yaw, Kind kind)
        {
            // Skins are picked by how many men exist, with detectives offset by 3. With five skins
            // and two men, a police officer gets skin 2 and a detective skin 0.
            SwingCharacterSkinData look = kind switch
            {
                Kind.Soldier => SwingStoryLanding.SoldierLook(),
                Kind.Detective => DetectiveLook(Skins[(_men.Count + 3) % Skins.Length]),
                Kind.Police => PoliceLook(Skins[_men.Count % Skins.Length]),
                _ => RaiderLook()
            };
            string called = kind switch
            {
                Kind.Soldier => "A soldier ",
                Kind.Detective => "A detective ",
                Kind.Police => "A police officer ",
                _ => "The Shark Man's man "
            };
            // The running count is appended to the name, so each man's name differs from the
            // others'.
            SwingActor a = _dress.Make(look, called + _men.Count, W(local), yaw);
            Ready(a);
            return ManOf(a, kind);
        }

        private Man ManOf(SwingActor a, Kind kind)
        {
            // `detail` is true for the enum's default kind and for detectives. Only detectives and
            // killers go without gear and use plain footsteps.
            bool detail = kind == default(Kind) || kind == Kind.Detective;
            a.gear = kind != Kind.Detective && kind != Kind.Killer;
            a.stepSound = kind == Kind.Detective || kind == Kind.Killer ? "footstep" : "boot_step";
            SwingJobs.Ordered(a);
            var g = new Man
            {
                a = a, kind = kind, detail = detail,
                fireAt = _t + UnityEngine.Random.Range(CarefulGapMin, SoftCap)
            };
            // Detectives are never given a rifle.
            if (kind != Kind.Detective)
            {
                a.ArmRifle();
                a.Ease(detail);
            }
            // On the colonel's job, raiders and killers can be hit by the army once it is here.
            if (Hero && (kind == Kind.Raider || kind == Kind.Killer))
            {
                // Once the army has come, a hit that isn't his lands as a 55-point shot on a man
                // who is still up.
                a.notHisRound = (w, d, h) =>
                {
                    if (_armyCame && a != null && !a.Down) a.Shot(w, d, 55f, h, false);
                };
            }
            // The handler captures `g`, so ManDown gets this man's record.
            a.onDown = x => ManDown(g);
            _men.Add(g);
            return g;
        }

        private bool Hostile(Man g)
        {
            // On the colonel's job only raiders and killers are hostile; otherwise every man
            // counts as hostile.
            return g.kind == Kind.Raider || g.kind == Kind.Killer || !Hero;
        }
    }
}
