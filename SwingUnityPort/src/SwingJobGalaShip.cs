/*
 * Runs the helicopter that comes to the rail. MakeShip spawns it either at its station or at a
 * spot out of his view. PilotUpdate then steers it each frame, from Coming to Station or toward a
 * meeting point, with a smoothed goal and a capped velocity. In Hero mode StepShipMen sends up to
 * three men off its sill while it is on station, and StepShipHero sends it away once it is hurt or
 * all its men are down. When he rides it, Route plans a flight to the sub or out over water, and
 * PilotFixed moves the body along that plan each physics step while carrying the seated player.
 */
using System.Linq;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobGala
    {
        private float StationYaw => SetYaw - MeetFrom;

        private bool ShipUp => _ship != null && !_ship.Down;
        private bool ShipBusy => ShipUp && (_shipStep == ShipStep.Coming || _shipStep == ShipStep.Station);
        /// <summary>
        /// On station counts only within 1.6 of the station point, the same distance at which
        /// PilotUpdate switches from Coming to Station.
        /// </summary>
        private bool ShipOnStation => ShipUp && _shipStep == ShipStep.Station
                                              && (_ship.transform.position - W(ShipStation)).magnitude < 1.6f;
        /// <summary>
        /// True only when the player is seated and the seat is this ship's own seat.
        /// </summary>
        private bool Aboard => _motor != null && _seat != null && _motor.Seated
                                              && _motor.SeatedOn == _seat;

        private void EnsurePilot()
        {
            // The pilot component is added once and kept, so later calls return here.
            if (_pilot != null) return;
            _pilot = gameObject.AddComponent<SwingJobGalaPilot>();
            _pilot.gala = this;
        }

        private void MakeShip(bool atStation)
        {
            // Per-ship state is reset before anything is made, including the men still due: three
            // in Hero mode, none otherwise.
            StrikeShip();
            _shipSaid = _shipOffSaid = false;
            _menGoneT = 0f;
            _stepNext = 0f;
            _shipDue = Hero ? 3 : 0;
            _shipGrabber = Hero;
            Vector3 at = W(ShipStation);
            Vector3 pos = at;
            float yaw = StationYaw;
            if (!atStation)
            {
                // With no spot out of his view, nothing is made; PilotUpdate retries through
                // _shipPending one second later.
                if (!ShipFrom(out pos))
                {
                    _shipPending = true;
                    _shipRetryAt = Time.unscaledTime + 1f;
                    Note("the helicopter: nowhere out of his sight to come from yet");
                    return;
                }
                Vector3 into = at - pos; into.y = 0f;
                // A ship coming in faces the station unless it is within 1 of it in the flat
                // plane.
                if (into.sqrMagnitude > 1f) yaw = Yaw(into);
            }
            _shipPending = false;
            _ship = SwingStoryDamChopper.Make(transform, pos, yaw, false);
            if (_ship == null) return;
            _ship.plan = SwingStoryDamChopper.Plan.Hold;
            _ship.takeable = Hero;
            _ship.topSpeed = 0f;
            _ship.onDown = ShipDown;
            _shipBody = _ship.GetComponent<Rigidbody>();
            var rig = _ship.Rig;
            if (rig != null)
            {
                rig.SearchRange = 120f;
                // The second door opens only for a non-Hero ship that is made already at the
                // station.
                rig.SetDoors(0f, atStation && !Hero ? 1f : 0f);
            }
            _shipAtt.Reset();
            _shipVel = Vector3.zero;
            _shipHasGoal = false;
            _shipIn = atStation;
            _shipYaw = yaw;
            _shipT = 0f;
            _shipMeet = false;
            if (!atStation)
            {
                // A ship coming in starts already moving at cruise speed toward the port point:
                // the station's x, 5 above its height, at z 34.4.
                Vector3 round = W(ShipStation.x, ShipStation.y + 5f, 34.4f) - pos;
                if (round.sqrMagnitude > 1f) _shipVel = round.normalized * ShipCruise;
            }
            _shipStep = atStation ? ShipStep.Station : ShipStep.Coming;
            SwingReplay.Keep(_ship.transform);
            EnsurePilot();
            Note(atStation
                ? "the helicopter at the rail"
                : $"the helicopter coming, from {Flat(pos - at):0} m off");
        }

        // Where she comes out of. Only out of his sight.
        private bool ShipFrom(out Vector3 at)
        {
            at = Vector3.zero;
            // Five headings are tried in order (forward, the two forward diagonals, then right and
            // left), and the first that passes wins.
            Vector3[] outs = { Vector3.forward, new Vector3(0.7f, 0f, 0.7f), new Vector3(-0.7f, 0f, 0.7f),
                               Vector3.right, Vector3.left };
            Vector3 me = Camera.main != null ? Camera.main.transform.position :
                         _motor != null ? _motor.transform.position : _o;
            foreach (Vector3 o in outs)
            {
                // Each candidate is ShipMadeAt out along the heading and 16.4 up, passed through
                // W.
                Vector3 p = W(o.normalized * ShipMadeAt + Vector3.up * 16.4f);
                if (SwingArmy.InHisView(p)) continue;
                // A spot must also be at least 150 from the viewer, which is the main camera, else
                // the player, else _o.
                if ((p - me).magnitude < 150f) continue;
                at = p;
                return true;
            }
            return false;
        }

        private void ShipDown(SwingStoryDamChopper c)
        {
            Note("the helicopter is going down");
            if (Hero && Live)
                SwingJobs.Speak("job_gala_colonel_ship_down", "THE COLONEL", "That's the helicopter. Now finish them.");
        }

        // ---- flying it ---------------------------------------------------------

        internal void PilotUpdate(float dt)
        {
            BailedHud(dt);
            // The deferred MakeShip is retried here, before the null checks, because there may be
            // no ship yet.
            if (_shipPending && Time.unscaledTime >= _shipRetryAt && Live) MakeShip(false);
            // While he rides her, PilotFixed moves the ship instead, so this returns.
            if (_ship == null || _riding || _ship.Down || dt <= 0f || _motor == null) return;
            if (_shipStep != ShipStep.Coming && _shipStep != ShipStep.Station) return;

            Transform t = _ship.transform;
            Vector3 pos = t.position;
            Vector3 st = W(ShipStation);
            bool leaving = _phase == Phase.Board;
            _shipT += dt;
            // _meetAt is only meaningful while Meet returns true.
            _shipMeet = !leaving && Meet(pos, st, out _meetAt);

            Vector3 goal;
            if (leaving)
            {
                goal = st;
            }
            else if (_shipMeet)
            {
                goal = _meetAt;
            }
            else if (_shipStep == ShipStep.Coming)
            {
                Vector3 port = W(ShipStation.x, ShipStation.y + 5f, 34.4f);
                // She turns for the station once within 30 of the port, or once past z 28.4 and
                // within 26 of the station; nothing here sets _shipIn back to false.
                if (!_shipIn && ((pos - port).magnitude < 30f
                    || (L(pos).z < 28.4f && (pos - st).magnitude < 26f))) _shipIn = true;
                goal = _shipIn ? st : port;
                // Arrival within 1.6 changes the step, so OnStation is called once per approach.
                if (_shipIn && (pos - st).magnitude < 1.6f) { _shipStep = ShipStep.Station; OnStation(); }
            }
            else
            {
                // On station she drifts 0.25 side to side along _r and 0.05 up and down.
                goal = st + _r * (0.25f * Mathf.Sin(_shipT * 0.5f))
                          + Vector3.up * (0.05f * Mathf.Sin(_shipT * 0.7f));
            }
            // The goal is eased toward the new target at rate 1.6 per second, so a change of goal
            // does not jerk the ship; the first frame takes the goal outright.
            if (!_shipHasGoal) { _shipGoal = goal; _shipHasGoal = true; }
            else _shipGoal = Vector3.Lerp(_shipGoal, goal, 1f - Mathf.Exp(-dt * 1.6f));

            Vector3 d = _shipGoal - pos;
            float left = d.magnitude;
            // Speed is the least of cruise, a braking curve sqrt(12.6 × distance) and 0.9 ×
            // distance; e.g. 10 away gives min(cruise, 11.2, 9) = 9.
            float spd = Mathf.Min(ShipCruise, Mathf.Sqrt(12.599999f * left), left * 0.9f);
            Vector3 want = left < 0.001f ? Vector3.zero : d * (spd / left);
            // Velocity changes by at most 9 per second each second, so starts, stops and turns are
            // gradual.
            _shipVel = Vector3.MoveTowards(_shipVel, want, 9f * dt);
            pos += _shipVel * dt;
            Vector3 ff = _shipVel; ff.y = 0f;
            // She faces her flat travel direction only when faster than 6 and farther than
            // MeetReach from the station; otherwise she turns to the station yaw, at 45 degrees
            // per second either way.
            float tyaw = ff.magnitude > 6f && (pos - st).magnitude > MeetReach ? Yaw(ff) : StationYaw;
            _shipYaw = Mathf.MoveTowardsAngle(_shipYaw, tyaw, 45f * dt);
            t.SetPositionAndRotation(pos, _shipAtt.Step(pos, _shipYaw, dt));

            var rig = _ship.Rig;
            if (rig != null)
            {
                rig.Rotor = 1f;
                rig.Searchlight = !leaving;
                if (leaving) rig.Park();
                else rig.Aim(_senator != null && !_senator.Down && !_carried
                    ? _senator.Body : _motor.transform.position + Vector3.up);
                // The port opens on station, while leaving, or within 10 of a meeting point.
                bool open = _shipStep == ShipStep.Station || leaving
                    || (_shipMeet && (pos - _meetAt).magnitude < 10f);
                rig.OpenPort(open ? 1f : 0f);
            }
            // The colonel's line is spoken once per ship, when she first comes within 170 of the
            // player.
            if (Hero && !_shipSaid
                && (pos - _motor.transform.position).magnitude < 170f)
            {
                _shipSaid = true;
                SwingJobs.Speak("job_gala_colonel_ship", "THE COLONEL",
                    "A helicopter, coming up to the glass. Bring it down, or get a line on it.");
            }
        }

        private void BailedHud(float dt)
        {
            // This HUD shows only in the non-Hero getaway to the sub, once he has been riding but
            // is no longer aboard, and never during a cutscene.
            if (dt <= 0f || !_riding || Aboard || !_rideToSub || _phase != Phase.Away || !Live
                || Hero || _motor == null || SwingCutscene.Playing) return;
            if (!LairRendezvous(out Vector3 port, out float r)) return;
            Vector3 deck = LairDeck;
            SwingJobs.Objective("FOLLOW THE HELICOPTER TO THE SUBMARINE");
            // The distance is rounded up to whole metres for the counter.
            int m = Mathf.CeilToInt((deck - _motor.transform.position).magnitude);
            SwingHud.Count("job.gala.away", "THE SUBMARINE", m + " M", SwingUI.Ink, 10);
            SwingMarker.Post(deck + Vector3.up * SoftCap, "THE SUBMARINE", SwingMarker.Kind.Story);
        }

        // The shark man stepping to his feet: a ledge his eye has already left,
        // the nose-to-nose hold, and him on her sill for the drop.
        private bool Meet(Vector3 pos, Vector3 st, out Vector3 at)
        {
            at = st;
            // A meeting applies only outside Hero mode, in the ship phase, with OnHisShoulder true
            // and the ship within MeetFrom of the station.
            if (Hero || !OnHisShoulder || _phase != Phase.Ship || (pos - st).magnitude > MeetFrom) return false;
            Vector3 me = _motor.transform.position;
            Vector3 l = L(me);
            // He must be at z 11 or beyond, within MeetReach of the station in the flat plane,
            // between -1.5 and RideHoldNose in height, and not seated.
            if (l.z < 11f || Flat(me - st) > MeetReach || l.y < -1.5f
                || l.y > RideHoldNose || _motor.Seated) return false;
            Vector3 h = me + _n * 1f;
            // The hold point is 1 ahead of him along _n with the DoorIn offset taken away along
            // _r, up and _n, with DoorIn's x and z swapped as in DoorStation.
            Vector3 df = L(h + _r * DoorIn.z - Vector3.up * DoorIn.y - _n * DoorIn.x);
            // The hold point is never nearer than the station's z, nor lower than 0.3 below the
            // station.
            df.z = Mathf.Max(df.z, ShipStation.z);
            df.y = Mathf.Max(df.y, ShipStation.y - 0.3f);
            at = W(df);
            return true;
        }

        private void OnStation()
        {
            Note("the helicopter on her station at the rail");
            if (Hero || !Live) return;
            // The shark man's line is skipped when the senator is carried and the player is within
            // 9 of her door.
            if (_carried && _motor != null && FromHerDoor(_motor.transform.position) <= 9f) return;
            SwingJobs.Speak("job_gala_shark_ship", "THE SHARK MAN", "There. Get her aboard.");
        }

        // ---- the men she brought -----------------------------------------------

        private void StepShipMen(float dt)
        {
            // men going down off the sill
            for (int i = 0; i < _shipMen.Count; i++)
            {
                Man m = _shipMen[i];
                if (!m.stepping || m.a == null) continue;
                if (m.a.Down) { m.stepping = false; continue; }
                // Each step off the sill takes 0.75 seconds, with a hop of 0.7 at its middle from
                // the sine.
                m.stepT += dt / 0.75f;
                float k = Mathf.Clamp01(m.stepT);
                Vector3 pos = Vector3.Lerp(m.stepFrom, m.stepTo, k) + Vector3.up * (0.7f * Mathf.Sin(k * Mathf.PI));
                m.a.Place(pos, SetYaw + 180f);
                if (k >= 1f)
                {
                    m.stepping = false;
                    // A landed man waits 0.3 before retargeting; the grabber gets no walk order,
                    // and the others walk to their terrace post.
                    m.retargetAt = _t + 0.3f;
                    if (!m.grabs) m.a.Walk(new[] { W(m.post) }, SoldierPace, null);
                }
            }
            // Men are sent only in Hero mode, while some are still due and the ship is on station,
            // at most one every 0.9 seconds.
            if (!Hero || _shipDue <= 0 || !ShipOnStation || _t < _stepNext) return;
            var rig = _ship.Rig;
            if (rig != null && rig.PortOpen < 0.35f) return; // a closed hatch has no step
            _stepNext = _t + 0.9f;
            // nth runs 0, 1, 2 as _shipDue counts down 3, 2, 1. It spreads the landing spots
            // across the rail and picks the terrace posts.
            int nth = 3 - _shipDue;
            Vector3 sillWorld = _ship.transform.TransformPoint(DoorIn);
            Man man = NewMan(L(sillWorld), SetYaw + 180f, Kind.Raider);
            man.hot = true;
            man.viaShip = true;
            man.stepping = true; man.stepT = 0f;
            man.stepFrom = sillWorld;
            // Landing spots sit DoorHalf apart along x, 0.4 back in z from RailOut: nth 0, 1 and 2
            // give -DoorHalf, 0 and +DoorHalf.
            man.stepTo = W(RailOut + new Vector3((nth - 1) * DoorHalf, 0f, -0.4f));
            man.grabs = _shipGrabber && _shipDue == 1;   // exactly one of them is sent for the senator
            // The post index wraps with the modulo, so having fewer posts than men still works.
            man.post = TerracePosts[nth % TerracePosts.Length];
            _shipMen.Add(man);
            _shipDue--;
            SwingSfx.Scene("boot_step", sillWorld, 1f, 8f, 22000f);
            Note("a man down off her sill" + (man.grabs ? ": the one sent for the senator" : ""));
        }

        private void StepShipHero(float dt)
        {
            if (_ship == null) return;
            if (_shipStep == ShipStep.Leaving)
            {
                // Out of his view: strike her.
                if (_motor != null && (_ship.transform.position - _motor.transform.position).magnitude > 420f
                    && !SwingArmy.InHisView(_ship.transform.position)) StrikeShipOnly();
                return;
            }
            if (!ShipBusy) return;
            // She took more than half: she sheers off.
            if (_ship.health <= _ship.maxHealth * 0.45f) { ShipLeaves("hurt past half"); return; }
            // Every man she brought is down and she has nobody left aboard to send.
            bool men = _shipDue <= 0 && _shipMen.Count > 0;
            foreach (Man m in _shipMen) if (m.a != null && !m.a.Down) { men = false; break; }
            // Every man must stay down for over 2.5 seconds in a row before she leaves.
            if (men) { _menGoneT += dt; if (_menGoneT > 2.5f) { ShipLeaves("every man she brought is down"); return; } }
            else _menGoneT = 0f;
        }

        private void ShipLeaves(string why)
        {
            // Once she is leaving, a second call does nothing, so the colonel's line and the note
            // come once.
            if (_ship == null || _shipStep == ShipStep.Leaving) return;
            _shipStep = ShipStep.Leaving;
            // Zeroing the count means StepShipMen sends no more men.
            _shipDue = 0;
            _ship.Escape(_n + _r * 0.35f);
            if (Hero && Live && !_shipOffSaid)
            {
                _shipOffSaid = true;
                SwingJobs.Speak("job_gala_colonel_ship_off", "THE COLONEL", "It's pulling away. Finish the rest.");
            }
            Note("the helicopter pulls away: " + why);
        }

        // ---- riding her --------------------------------------------------------

        // Where her port is, world, where she is.
        private Vector3 DoorAt => _ship != null ? _ship.transform.TransformPoint(DoorIn) : W(DoorStation);
        private static Vector3 DoorStation => new Vector3(
            ShipStation.x - DoorIn.z, ShipStation.y + DoorIn.y, ShipStation.z + DoorIn.x);

        private void Route()
        {
            // Every ride counter restarts from the current ride position, and the attitude limits
            // are set to 10 pitch, 15 bank and 1.6 ease.
            _rideFrom = _ridePos; _rideAlong = 0f; _rideT = 0f; _rideV = 0f; _rideClimb = 0f;
            _rideHV = Vector3.zero; _rideArrived = false;
            _rideYawRate = 0f; _rideAtt.MaxPitch = 10f; _rideAtt.MaxBank = 15f; _rideAtt.Ease = 1.6f;
            Vector3 aim;
            // Outside Hero mode, a lair rendezvous sends the ride to hover RideHover above the
            // sub's deck.
            _rideToSub = !Hero && LairRendezvous(out _, out _);
            if (_rideToSub)
            {
                _rideTo = LairDeck + Vector3.up * RideHover;
                aim = _rideTo - _ridePos; aim.y = 0f;
                _rideEnd = aim.magnitude;
                aim = _rideEnd > 0.1f ? aim / _rideEnd : _n;
                _dropAt = _rideTo;
                _dropYaw = SetYaw;
            }
            else
            {
                // Out past the line of the buildings, over open water, and drop him.
                float gap = -1f; Vector3 coast = _ridePos;
                // This walks out along _n in steps of 15 from RideHoldNose to 3000, keeping the
                // last land point; the first point over water ends the walk.
                for (float d = RideHoldNose; d <= 3000f; d += 15f)
                {
                    Vector3 p = _ridePos + _n * d;
                    if (SwingOcean.IsLand(p.x * U, p.z * U)) coast = p;
                    else { gap = d; break; }
                }
                // The ride length is the water gap plus PrepAt, clamped to 700–3200; with no water
                // found, it is 1400, and the drop is 600 out.
                _rideEnd = gap > 0f ? Mathf.Clamp(gap + PrepAt, 700f, 3200f) : 1400f;
                aim = _n;
                _dropAt = gap > 0f ? coast : _ridePos + _n * 600f;
                _dropYaw = SetYaw + 180f;
            }
            // Cruise height starts 18 above _o and rises to clear, by RideHoldNose, each box with
            // walls along the path, counting boxes up to 40 to the side.
            float top = _o.y + 18f;
            Vector3 across = Vector3.Cross(Vector3.up, aim);
            var boxes = SwingCityBoxes.Boxes;
            for (int i = 0; i < boxes.Count; i++)
            {
                var b = boxes[i];
                if (b.floorOnly) continue;
                Vector3 rel = new Vector3(b.x / U, 0f, b.z / U) - _ridePos; rel.y = 0f;
                float along = Vector3.Dot(rel, aim);
                float side = Mathf.Abs(Vector3.Dot(rel, across));
                // The larger of width and depth is used, so each box is treated as a square bound.
                float halfLen = Mathf.Max(b.w, b.d) * 0.5f / U;
                if (along + halfLen < 0f || along - halfLen > _rideEnd || side > halfLen + 40f) continue;
                top = Mathf.Max(top, b.top / U + RideHoldNose);
            }
            // The cleared height is then capped at PrepAt.
            _rideCruise = Mathf.Min(top, PrepAt);
            // For the water ride, the endpoint is _rideEnd out along the aim at cruise height.
            if (!_rideToSub) _rideTo = new Vector3(_ridePos.x + aim.x * _rideEnd, _rideCruise, _ridePos.z + aim.z * _rideEnd);
        }

        private float RideLeft { get { Vector3 d = _rideTo - _ridePos; d.y = 0f; return d.magnitude; } }

        // A clear, free spot on land near p, stepping back from it; else the street under p.
        private Vector3 ClearGround(Vector3 p)
        {
            Vector3 spot = p;
            spot.y = SwingCityBoxes.StreetSurfaceHeightAt(p.x * U, p.z * U) / U;
            // This searches back along _n in steps of 10 up to 240, trying five side offsets along
            // _r at each step; the first land point that is free, fits a capsule and has nothing
            // within 6 overhead is used.
            for (float back = 0f; back <= 240f; back += 10f)
                foreach (float side in new[] { 0f, 8f, -8f, AccuseAimFar, -16f })
                {
                    Vector3 q = p - _n * back + _r * side;
                    if (!SwingOcean.IsLand(q.x * U, q.z * U)) continue;
                    q.y = SwingCityBoxes.StreetSurfaceHeightAt(q.x * U, q.z * U) / U;
                    if (!SwingOpponentAI.StandingSpotFree(q.x * U, q.z * U, q.y * U)) continue;
                    if (Physics.CheckCapsule(q + Vector3.up * 0.8f, q + Vector3.up * 1.7f, 0.6f,
                            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    if (Physics.Raycast(q + Vector3.up * 0.5f, Vector3.up, 6f,
                            Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
                    return q;
                }
            Debug.LogWarning($"[SWING] job · the gala · no clear pavement at the shore: he's set down at {spot:F1}");
            return spot;
        }

        private void GetawayEnd()
        {
            // _film is cleared even when the phase has moved on; the pursuit is raised only in
            // Away.
            _film = null;
            if (_phase != Phase.Away) return;
            SwingWanted.Pursuit(4, "the senator taken off the gala's roof");
            _raisedStars = true;
            // The police come 4 seconds after the wanted level is raised.
            _policeAt = _t + 4f;
        }

        private void StepAway(Vector3 me)
        {
            // The pursuit starts 8 seconds into the phase if it has not started already.
            if (!_raisedStars && _phaseT > 8f) GetawayEnd();
            if (!_policeMade && _t >= _policeAt && _riding) MakePolice();
            if (_riding && !Aboard && !_offSaid)
            {
                _offSaid = true;
                Note("he's left her in the air: she flies on with the senator"
                     + (_rideToSub ? " to the sub, and he follows" : ""));
            }
            // On the sub ride this always returns before Pass, so arriving at the sub is the only
            // way the ride ends.
            if (_rideToSub)
            {
                // She's over the sub: either he rode her there, or he came after her
                // and is at the sub himself.
                if (_rideArrived && Aboard) { Go(Phase.Lair); LairBegin(true); return; }
                // If he followed her instead of riding, he must be near the deck, not driving or
                // changing vehicles, and alive.
                if (_rideArrived && !Aboard
                    && (me - LairDeck).magnitude < AtTheSub
                    && !SwingDriver.Active && !SwingDriver.Transitioning && !SwingPlayerDamage.Dead)
                {
                    Note("he's at the sub after her, and she's over it: the arrival");
                    if (LairRendezvous(out _, out _)) LairPark(LairPierFeet(), true);
                    Go(Phase.Lair); LairBegin(true);
                    return;
                }
                return;
            }
            // The water ride ends once the distance flown reaches the planned length.
            if (_rideAlong >= _rideEnd) Pass();
        }

        // The city's helicopters come out at her once she's up: from behind him
        // or off to the side, and not in his view.
        private void MakePolice()
        {
            if (_motor == null) return;
            Vector3 me = _motor.transform.position;
            // Five directions around him are tried in order, behind-right first, and the first
            // spot 300 out that is not in his view is used.
            foreach (Vector3 from in new[] { -_n + _r, -_n - _r, _r, -_r, -_n })
            {
                Vector3 at = me + from.normalized * 300f;
                // The spawn height is at least 10 above him and no lower than cruise height.
                at.y = Mathf.Max(me.y + 10f, _rideCruise);
                if (SwingArmy.InHisView(at)) continue;
                _police = SwingStoryDamChopper.Make(transform, at, Yaw(me - at), true);
                // _policeMade is set before the null check, so a failed make is not retried.
                _policeMade = true;
                if (_police == null) return;
                _police.plan = SwingStoryDamChopper.Plan.Circle;
                _police.topSpeed = 46f;
                _police.takeable = true;
                SwingReplay.Keep(_police.transform);
                Note($"a police helicopter after him, from {from:F1}");
                return;
            }
            // When every direction is in view, it tries again half a second later.
            _policeAt = _t + 0.5f;
        }

        // ---- flying her: from under the driver ---------------------------------

        internal void PilotFixed()
        {
            if (!_riding || _ship == null || _shipBody == null) return;
            float dt = Time.fixedDeltaTime;
            Vector3 from = _ridePos;
            Quaternion fromRot = _rideRot;
            _rideT += dt;
            Vector3 aim = _rideTo - _ridePos; aim.y = 0f;
            float lft = aim.magnitude;
            float risen = _ridePos.y - _rideFrom.y;
            float target = _rideToSub ? _rideTo.y : _rideCruise;
            // Far out she holds cruise height; between 160 and 8 left, the height blends down to
            // the target, e.g. 84 left is halfway.
            float hold = lft > RideApproach ? _rideCruise
                : Mathf.Lerp(target, Mathf.Max(target, _rideCruise), Mathf.Clamp01((lft - 8f) / 152f));
            // There is no climb for the first 0.35 seconds, then a fixed 3.2 while she has risen
            // under 6 and is still far, then 0.6 per unit of height error, clamped to -5..7.
            float w = _rideT < 0.35f ? 0f
                : (risen < 6f && lft > RideApproach) ? 3.2f
                : Mathf.Clamp((hold - _ridePos.y) * 0.6f, -5f, 7f);
            _rideClimb = Mathf.MoveTowards(_rideClimb, w, 3.5f * dt);

            float turnFrom = lft > RideHoldNose ? Yaw(aim) : _rideYaw;
            // Turning waits until she has risen 3.5 or flown 30; the rate wants 0.7 of the
            // remaining angle, capped at 30 degrees per second.
            float wantYaw = risen > 3.5f || _rideAlong > 30f
                ? Mathf.Clamp(Mathf.DeltaAngle(_rideYaw, turnFrom) * 0.7f, -30f, 30f) : 0f;
            _rideYawRate = Mathf.MoveTowards(_rideYawRate, wantYaw, RideTurnAccel * dt);
            _rideYaw += _rideYawRate * dt;

            float offBy = Mathf.Abs(Mathf.DeltaAngle(_rideYaw, turnFrom));
            Vector3 hWant;
            // She hovers in place until she has risen 2; while far and badly off heading, she
            // creeps along _n at 2.
            if (risen < 2f && _rideAlong < 1f) hWant = Vector3.zero;
            else if (offBy > AtTheSub && lft > RideApproach) hWant = _n * 2f;
            else
            {
                // Speed is the least of 32, 0.85 × sqrt(6 × distance) and 0.8 × distance; e.g. 100
                // left gives min(32, 20.8, 80) = 20.8.
                float sp = Mathf.Min(32f, Mathf.Sqrt(6f * lft) * 0.85f, lft * 0.8f);
                hWant = lft > 0.05f ? aim / lft * sp : Vector3.zero;
            }
            _rideHV = Vector3.MoveTowards(_rideHV, hWant, 4f * dt);
            _rideAlong += _rideHV.magnitude * dt;
            _ridePos += _rideHV * dt + Vector3.up * (_rideClimb * dt);
            _rideRot = _rideAtt.Step(_ridePos, _rideYaw, dt);
            // Arrival needs under 1.6 of flat distance, and height error and speed both under
            // DoorHalf.
            if (_rideToSub && !_rideArrived && lft < 1.6f && Mathf.Abs(_ridePos.y - _rideTo.y) < DoorHalf
                && _rideHV.magnitude < DoorHalf)
                _rideArrived = true;
            // The body is moved each physics step by MovePosition and MoveRotation to the pose
            // computed above.
            _shipBody.MovePosition(_ridePos);
            _shipBody.MoveRotation(_rideRot);
            // Him sat in her: carry him with her.
            if (Aboard)
            {
                // The seat's point before and after this step: their difference moves the seated
                // player, and divided by dt it is the velocity handed to the platform carry.
                Vector3 o = from + fromRot * SeatAt;
                Vector3 n = _ridePos + _rideRot * SeatAt;
                _motor.SeatCarried(_seat, Vector3.zero, n - o, n);
                // The player's rigidbody is looked up once and then cached.
                if (_motorBody == null) _motorBody = _motor.GetComponent<Rigidbody>();
                if (_motorBody != null && dt > 0f)
                    SwingPlatformCarry.Carry(_motorBody, (n - o) / dt, _shipBody, SeatAt);
            }
        }
    }
}
