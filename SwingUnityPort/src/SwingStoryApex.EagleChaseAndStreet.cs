/*
 * Runs a giant-eagle chase and then sets up a street fight with a big cat on the city's street
 * grid. StartEagleChase resets the shared state and spawns the bird, starting it tiny while a form
 * change plays. StepEagleChase then moves it each frame: it circles, swoops past the player and
 * may snatch them, and CarryInTalons flies the captive through three legs before ReleaseTalons
 * lets go. After three seconds of laser burn, or once its gore body dies, FallAsCat brings it down
 * over the street, turns it into a cat and hands that cat to StreetBegin. The street helpers snap
 * points onto avenue and cross-street lines, build the cat's route and place the ring.
 */
using System.Collections.Generic;
using Swing;
using Swing.City;
using Swing.UnityPort.Gymnasium;
using UnityEngine;
namespace Swing.UnityPort
{
    public sealed partial class SwingStoryApex : MonoBehaviour, SwingLockOn.IThing
    {
        /// <summary>
        /// Clears any earlier chase first, so calling this again through the Stage callback never
        /// leaves a second rig or form change running.
        /// </summary>
        private void StartEagleChase()
        {
            ClearEagleChase();
            eagleAt = eagleStart; nextEagleHit = 0;
            eaglePhase = eagleBurn = eagleAge = 0; eagleDown = false;
            // The first escort bird is due at eagleAge 2 s, and the first swoop may come no sooner
            // than 4 s.
            escortAt = 2f;
            escortCount = 0;
            // The landing spot is fixed now, so FallAsCat and PlayCatFall later aim at the same
            // place.
            catLanding = StreetStartAt();
            var centre = CrownStand(out _);
            orbitCentre = centre;
            swooping = false;
            nextSwoop = 4f;
            if (!_mapFilm) SwingJobs.Stage("THE GIANT EAGLE", centre,
                YawOf(eagleStart - centre), StartEagleChase);
            // The rig is never scaled below 5, whatever EagleScale holds.
            chaseBird = SwingRaptorRig.Make(_set, SwingRaptorRig.Kind.BaldEagle,
                Mathf.Max(5f, SwingApexGiant.EagleScale), "The giant eagle over Midtown");
            // Morphs from GiantForm into the eagle at eagleAt. The rig stays at 0.02 scale until
            // StepEagleChase grows it along Size01.
            eagleChange = SwingFormChange.Begin(GiantForm, "EAGLE", eagleAt, true,
                default);
            eagleChange.From = _ape?.Primate?.Skin;
            eagleChange.Pace = 2.5f;
            chaseBird.Grow(0.02f);
            // The bird first faces to the right of eagleOut's flat direction, and is posed with dt
            // 0.
            PoseChaseBird(RightOf(FlatDir(eagleOut)), 0f);
            SwingSfx.Scene("eagle_takeoff", eagleAt);
        }

        /// <summary>
        /// Builds the whole rig pose from the current velocity and the chase timers, so it reads
        /// the shared fields eagleAge, eaglePhase, swooping, captive and eagleDown.
        /// </summary>
        private void PoseChaseBird(Vector3 velocity, float dt)
        {
            float moveYaw = YawOf(FlatDir(velocity));
            // The horizontal speed is floored at 1, so a near-vertical move cannot snap the pitch
            // to ±90°. Descending gives a positive pitch: velocity (10, -10, 0) gives -atan2(-10,
            // 10) = 45°.
            float pitch = -Mathf.Atan2(velocity.y, Mathf.Max(1f, Flat(velocity))) * Mathf.Rad2Deg;
            // Wings beat at 5.4 rad/s, about one stroke each 1.16 s. beat remaps the sine to 0..1
            // for bend and push, and handLift lags the stroke by 0.65 rad.
            float flap = Mathf.Sin(eagleAge * 5.4f);
            float beat = 0.5f + 0.5f * flap;
            chaseBird.Apply(new SwingRaptorRig.Pose
            {
                pos = eagleAt, yaw = moveYaw, headYaw = moveYaw, pitch = pitch,
                roll = eagleDown ? 28f : 12f * Mathf.Sin(eaglePhase),
                lift = 36f * flap,
                handLift = 15f * Mathf.Sin(eagleAge * 5.4f - 0.65f),
                reach = swooping ? 1f : captive ? 0.65f : 0f,
                curl = swooping ? 0f : 1f,
                bend = 0.12f + 0.52f * beat,
                push = 1f - beat,
                tailSpread = 0.5f, headAt = new Vector3(0f, 0.035f, 0.1f),
                dt = dt
            });
        }

        /// <summary>
        /// The per-frame chase driver. It decides whether the bird is downed or carrying, otherwise
        /// steers it, then grows it through its form change, tries a snatch, spawns escorts and
        /// updates the HUD.
        /// </summary>
        private void StepEagleChase(Vector3 me, float dt)
        {
            // Death or a retry drops any captive without a fling.
            if (SwingPlayerDamage.Dead || SwingJobs.Retrying)
            {
                ReleaseTalons(false);
                return;
            }
            // Only this class's own film keeps the chase running during a cutscene; any other
            // cutscene pauses it. A zero dt returns too, since velocity is divided by dt below.
            bool eagleFilm = _film != null && SwingCutscene.Playing;
            if (SwingCutscene.Playing && !eagleFilm || dt <= 0f) return;
            eagleAge += dt;
            // eagleBurn counts seconds of laser fire, so three seconds or a dead or gone gore body
            // downs the bird once.
            if (!eagleDown
                && (eagleBurn >= 3f || (chaseBird.gore != null && (chaseBird.gore.Dead
                    || chaseBird.gore.Gone))))
            {
                ReleaseTalons(false);
                SwingGiantRide.Withdraw(chaseBird.gore);
                SwingApexBeasts.TowerOff();
                eagleDown = true;
            }
            if (eagleDown) { FallAsCat(dt); return; }
            if (talonPass != TalonPass.Free) { CarryInTalons(dt); return; }
            float away = Vector3.Distance(me, eagleAt);
            bool heldByRider = SwingGiantRide.Rides(chaseBird.root);
            int lineStage = SwingGiantRide.EagleLineStage(chaseBird.root);
            // The turn rate also serves as the MoveTowards speed. A web line slows it from 23 to
            // 9, so at 23 the phase advances 23/32 ≈ 0.72 per second.
            float turning = lineStage > 0 ? 9f : 23f;
            eaglePhase += dt * turning / 32f;
            var node = EaglePath(eaglePhase);
            // The orbit node flies 14 above whichever is higher, the orbit centre or the ground
            // below it.
            node.y = Mathf.Max(orbitCentre.y, DeckGround(node, 600f)) + 14f;
            if (eagleFilm)
            {
                float t = eagleAge;
                // The film follows a scripted arc that dips first and then climbs. At t=1,
                // fallDrop = -13 + 16/1.45 ≈ -2, and at t=4 it is -52 + 256/2.8 ≈ 39.
                float fallDrop = -13f * t + 16f * t * t / (1f + 0.45f * t);
                Vector3 out0 = FlatDir(eagleOut);
                node = eagleStart + out0 * (9f * t) + RightOf(out0) * (2f * t * t)
                       + Vector3.up * fallDrop;
                // A fast pace of 60 lets the bird keep up with the scripted point.
                turning = 60f;
            }
            else if (heldByRider || lineStage > 0)
            {
                // While ridden or lined, swooping is cancelled and the next swoop is pushed back
                // every frame, so no swoop can come sooner than 3 s after release.
                swooping = false;
                nextSwoop = eagleAge + 3f;
            }
            else if (!swooping && eagleAge >= nextSwoop
                     && eagleChange == null && Flat(me - orbitCentre) < 75f)
            {
                // The swoop aims 12 m past the player, along the flat line from the bird through
                // them and 2.5 up, so the pass carries through rather than stopping on them.
                var tail = me - eagleAt;
                Vector3 ahead = FlatDir(tail);
                swoopEnd = me + ahead * 12f + Vector3.up * 2.5f;
                swooping = true;
                SwingSfx.Scene("eagle_takeoff", eagleAt);
            }
            if (swooping) { node = swoopEnd; turning = 32f; }
            Vector3 nextPosition = Vector3.MoveTowards(eagleAt, node, turning * dt);
            // The climb off low ground is capped at 40 m/s. With eagleAt.y 10, ground 20 and dt
            // 0.02, y rises only to 10.8 that frame, not to the safe 26.
            float safeHeight = DeckGround(nextPosition, 600f) + (swooping ? 2.5f : 6f);
            nextPosition.y = Mathf.Max(nextPosition.y,
                Mathf.Min(safeHeight, eagleAt.y + 40f * dt));
            if (swooping)
            {
                // A missed pass ends after a short run, not at an empty hold.
                if (Flat(nextPosition - swoopEnd) < HoleBank
                    || eagleAge > nextSwoop + 6f)
                {
                    swooping = false;
                    nextSwoop = eagleAge + 5f;
                }
            }
            // Velocity is taken before eagleAt moves, and both the pose and the escort side use
            // it.
            Vector3 velocity = (nextPosition - eagleAt) / dt;
            eagleAt = nextPosition;
            if (eagleChange != null)
            {
                eagleChange.Core = eagleAt;
                eagleChange.Step(dt);
                // The rig follows the form change's Size01 only once the change is erupting or
                // showing the new body; before that it stays tiny.
                chaseBird.Grow(eagleChange.Erupting || eagleChange.NewReal
                    ? eagleChange.Size01 : 0.02f);
                if (eagleChange.Done)
                {
                    eagleChange.End();
                    eagleChange = null;
                    chaseBird.Grow(1f);
                    // The giant's primate is disposed here, because the eagle is now the real
                    // body.
                    _ape?.Dispose(true);
                    _ape = null;
                    var body = chaseBird.MakeGore("the giant eagle");
                    // A round hit marks a 3 m wound centred on the impact, along the shot
                    // direction, and hurts by the full force.
                    body.RoundBy = (at, dir, force, his, part, normal) =>
                    {
                        body.MarkRound(at - dir * 1.5f, at + dir * 1.5f, dir, force);
                        HurtEagle(force, his);
                    };
                    body.StruckBy = (nx, nz, force, up, lethal, at, by, his) =>
                    {
                        // A strike hurts by force/80 and returns true.
                        HurtEagle(force / 80f, his);
                        return true;
                    };
                    SwingGiantRide.Offer(body, "EAGLE", 1f).chaseEagle = true;
                }
            }
            PoseChaseBird(velocity, dt);
            // Film frames stop here: no snatch, escorts, markers or prompts.
            if (eagleFilm) return;
            // A snatch needs a real swoop with no rider or line, and talons within 3 m of a point
            // 1 m above the player.
            if (swooping && !heldByRider && lineStage == 0
                && Vector3.Distance(Talons, me + Vector3.up) < 3f
                && TrySnatch()) return;
            // At most six escorts, and only while fewer than four tower birds are alive. They
            // alternate 29 m to each side. The gaps run 0.65, 0.65, then 9 s, so they come in
            // bursts of three.
            if (escortCount < 6 && eagleAge >= escortAt
                && SwingApexBeasts.TowerAlive < 4)
            {
                Vector3 side = RightOf(FlatDir(velocity))
                    * ((escortCount % 2 == 0 ? 1 : -1) * 29f);
                Vector3 escort = eagleAt + side + Vector3.up * 5f;
                SwingApexBeasts.TowerBird(escort, me, false, YawOf(me - escort));
                escortCount++;
                escortAt = eagleAge + (escortCount % 3 == 0 ? 9f : 0.65f);
            }
            SwingApexBeasts.TowerCentre(me + Vector3.up * 5f);
            SwingMarker.Post(eagleAt, "THE GIANT EAGLE", SwingMarker.Kind.Target, null);
            // The prompt text is chosen by priority: riding, then line stage 2, then stage 1, then
            // swooping, then the default.
            SwingJobs.Objective(heldByRider ? "HOLD RB TO GRIP · CRAWL ON HIM AND USE LASERS"
                : lineStage == 2 ? "HOLD RB TO GRAB THE EAGLE"
                : lineStage == 1 ? "TAP A TO PULL IN"
                : swooping ? "INCOMING · WEB HIM ON THE PASS"
                : "CLICK LS TO TARGET · WEB HIM OR FLY UP AND GRAB HIM");
            if (!heldByRider && lineStage == 1)
                SwingHud.Prompt(SwingAsk.Press(SwingBtn.A, "SPACE", "PULL IN"), SwingHud.Pri.Mission);
            if (!heldByRider && (lineStage == 2 || (_motor.Flying && away < 18f)))
                SwingHud.Prompt(SwingAsk.Hold(SwingBtn.RB, "ALT", "GRAB ON"), SwingHud.Pri.Mission);
            // Burn builds only while riding and pouring "the laser" into this bird.
            if (heldByRider && SwingGiantRide.PouringInto(chaseBird.root, out string held)
                && held == "the laser")
                eagleBurn += dt;
            // Shows the remaining share: eagleBurn 1.2 gives ceil(0.6 × 100) = 60%.
            if (heldByRider || eagleBurn > 0f) SwingHud.Status("eagle.hold", "GIANT EAGLE",
                Mathf.CeilToInt((1 - Mathf.Clamp01(eagleBurn / 3f)) * 100)
                    + "%", 1 - Mathf.Clamp01(eagleBurn / 3f), SwingUI.Ink);
        }

        /// <summary>
        /// The midpoint of both feet, used for snatch range and for carrying.
        /// </summary>
        private Vector3 Talons
            => (chaseBird.footL.position + chaseBird.footR.position) * 0.5f;

        /// <summary>
        /// Refuses the snatch if the player has no Rigidbody, is already kinematic, has the motor
        /// off, or is holding a ride.
        /// </summary>
        private bool TrySnatch()
        {
            var body = _motor.GetComponent<Rigidbody>();
            if (!body || body.isKinematic || !_motor.enabled || SwingGiantRide.Holding)
                return false;
            _motor.webs?.ReleaseAll();
            _motor.GetComponent<SwingLockOn>()?.EndHover("caught by the eagle");
            _motor.ResetTraversalState();
            captive = body;
            captive.linearVelocity = Vector3.zero;
            captive.isKinematic = true;
            // With the body kinematic and the motor off, CarryInTalons can set the player's
            // position directly each frame.
            _motor.enabled = false;
            swooping = false;
            talonPass = TalonPass.Lift;
            // The lift goes to a point 24 m out from the face along _faceN.
            outsideFace = _faceFoot + _faceN * 24f;
            SwingSfx.Animal("eagle_talons", Talons, voices: -1);
            return true;
        }

        /// <summary>
        /// Flies three legs in turn: Lift to 14 above the roof level, Dive down to the higher of
        /// face foot +12 and roof −27, and PullUp 8 m back toward the face at least 7 above ground.
        /// The captive is then flung.
        /// </summary>
        private void CarryInTalons(float dt)
        {
            Vector3 roof = outsideFace;
            roof.y = _roofY + 14f;
            if (talonPass == TalonPass.Dive)
                roof.y = Mathf.Max(_faceFoot.y + 12f, _roofY - 27f);
            if (talonPass == TalonPass.PullUp)
            {
                roof -= _faceN * 8f;
                roof.y = Mathf.Max(_roofY - 13f, DeckGround(roof, 600f) + 7f);
            }
            float speed = talonPass == TalonPass.Dive ? 35f : 26f;
            var next = Vector3.MoveTowards(eagleAt, roof, speed * dt);
            float floor = DeckGround(next, 600f) + 5f;
            // If the next step would sink below the 5 m floor and that floor is over 1 m above the
            // bird, this step only climbs straight up. Otherwise y is just clamped to the floor.
            if (next.y < floor && floor > eagleAt.y + 1f)
                next = Vector3.MoveTowards(eagleAt, new Vector3(eagleAt.x, floor, eagleAt.z), speed * dt);
            else next.y = Mathf.Max(next.y, floor);
            var velocity = (next - eagleAt) / dt;
            eagleAt = next;
            PoseChaseBird(velocity, dt);
            // The player hangs FillSeconds below the talons. The safe position is forgotten so
            // that no respawn point is recorded mid-air.
            var carry = Talons - Vector3.up * FillSeconds;
            captive.position = carry;
            _motor.transform.position = carry;
            _motor.ForgetSafePosition();
            SwingJobs.Objective("CAUGHT IN HIS TALONS");
            // A leg ends within 1 m of its target. A Dive also ends when the bird sits on the
            // floor within 1 m flat of the target, even if it is held above the target's height.
            if (Vector3.Distance(next, roof) > 1f
                && (talonPass != TalonPass.Dive || next.y > floor + 0.1f || Flat(next - roof) >= 1f))
                return;
            if (talonPass == TalonPass.Lift) talonPass = TalonPass.Dive;
            else if (talonPass == TalonPass.Dive) talonPass = TalonPass.PullUp;
            else ReleaseTalons(fling: true);
        }

        private void ReleaseTalons(bool fling)
        {
            // Free is set even when there is no captive. The next swoop is also delayed 6 s in
            // that case.
            talonPass = TalonPass.Free;
            if (!captive) return;
            captive.isKinematic = false;
            captive = null;
            _motor.enabled = true;
            _motor.LeaveGroundForImpulse();
            if (fling)
            {
                // The fling sends the player flat, away from the tower centre, at strength
                // HoleBank.
                var away = FlatDir(_motor.transform.position - _tower.center);
                _motor.GetComponent<SwingPlayerCombatState>()
                    ?.Dive(away.x, away.z, HoleBank);
            }
            nextSwoop = eagleAge + 6f;
        }

        /// <summary>
        /// Stages the fall without the chase: the bird starts 86 m above and 9 m beside the
        /// landing, already downed, and the player is set 8 m beside the landing facing it.
        /// </summary>
        private void PlayMapCatFall()
        {
            catLanding = StreetStartAt();
            eagleAt = catLanding + Vector3.up * 86f + Vector3.right * 9f;
            chaseBird = SwingRaptorRig.Make(_set, SwingRaptorRig.Kind.BaldEagle,
                Mathf.Max(5f, SwingApexGiant.EagleScale), "The falling eagle");
            eagleDown = true;
            Go(Part.Fall);
            PoseChaseBird(Vector3.left, 0);
            SwingJobCut.Put(_motor, catLanding + Vector3.right * 8f, catLanding);
            PlayCatFall();
        }

        private void PlayCatFall()
        {
            var eye = catLanding + Vector3.up * 4f + Vector3.right * 12f;
            // Lasts as long as the longer of the EAGLE-to-CAT change and the fall at FallAsCat's
            // 32 m/s, plus 0.65 s. For example, 86 m gives 86/32 ≈ 2.7 s.
            float hold = Mathf.Max(SwingFormChange.Total("EAGLE", "CAT"),
                (eagleAt.y - catLanding.y) / 32f) + 0.65f;
            var shot = Shot(0f, hold, eye, eye, eagleAt, 52f, "DOWN TO THE AVENUE", 0.05f);
            shot.lookOn = () => eagleAt + Vector3.up;
            shot.focusOn = shot.lookOn;
            // The camera eye rides at 92% of the bird's remaining height above the landing, so it
            // sinks with the fall.
            shot.eyeOn = () => Clear(eye + Vector3.up
                * (0.92f * (eagleAt.y - catLanding.y)), eagleAt);
            _film = SwingCutscene.Play(CatFallFilm, new List<SwingCutscene.Shot> { shot },
                new List<SwingCutscene.Cue>(), null, shot.lookOn, () => _film = null);
        }

        private void FallAsCat(float dt)
        {
            // First flies flat at 44 m/s to the point above the landing, at least 12 m over the
            // ground. Only then does it start descending.
            var downward = new Vector3(catLanding.x, eagleAt.y, catLanding.z);
            if (Vector3.Distance(downward, eagleAt) > 1f)
            {
                var next = Vector3.MoveTowards(eagleAt, downward, dt * 44f);
                next.y = Mathf.Max(next.y, DeckGround(next, 600f) + 12f);
                var velocity = (next - eagleAt) / dt;
                eagleAt = next;
                PoseChaseBird(velocity, dt);
                return;
            }
            // Both guards make sure the form change and the cat are created only once.
            if (eagleChange == null && !fallingCat)
            {
                if (!_mapFilm) PlayCatFall();
                eagleChange = SwingFormChange.Begin("EAGLE", "CAT", eagleAt, true,
                    Vector3.down * 16f);
                var fallKind = SwingApexGiant.CatKind == 1
                    ? SwingBigCat.Kind.Panther : SwingBigCat.Kind.Tiger;
                // The cat stays hidden until the form change finishes. Its skinned mesh becomes
                // the morph target.
                fallingCat = SwingBigCat.Make(fallKind, null, eagleAt, YawOf(_faceN), 9310,
                    Mathf.Clamp(SwingApexGiant.CatScale, 1.5f, 12f));
                fallingCat.Show(false);
                eagleChange.To = fallingCat.GetComponentInChildren<SkinnedMeshRenderer>(true);
            }
            // Sinks at 32 m/s, and push carries that vertical speed into the pose and into the
            // cat's Drive.
            float origin = Mathf.MoveTowards(eagleAt.y, catLanding.y, dt * 32f);
            var push = Vector3.up * ((origin - eagleAt.y) / dt);
            eagleAt.y = origin;
            if (eagleChange != null)
            {
                eagleChange.Core = eagleAt;
                eagleChange.Step(dt);
                // Once the old body is gone, the bird is shrunk and hidden.
                chaseBird.Grow(eagleChange.OldGone ? 0.02f : eagleChange.Size01);
                chaseBird.Show(!eagleChange.OldGone);
                PoseChaseBird(push + _faceN, dt);
                if (eagleChange.Done) { eagleChange.End(); eagleChange = null;
                    fallingCat.Show(true); }
            }
            fallingCat.Drive(eagleAt, push, origin > catLanding.y + 0.02f);
            // Hands off only when the cat is down and the change has ended. A map film or any
            // cutscene holds it.
            if (origin > catLanding.y + 0.02f || eagleChange != null) return;
            if (_mapFilm || SwingCutscene.Playing) return;
            var cat = fallingCat;
            // fallingCat is cleared before ClearEagleChase, so that call does not Strike the cat
            // being handed on.
            fallingCat = null;
            cat.Undrive();
            cat.Give(26f);
            cat.Roar();
            ClearEagleChase();
            StreetBegin(cat);
        }

        /// <summary>
        /// Tears down in this order: drop the captive, withdraw and destroy the rig with the tower
        /// birds, end the morph, then strike any cat still falling.
        /// </summary>
        private void ClearEagleChase()
        {
            ReleaseTalons(false);
            if (chaseBird != null)
            {
                SwingGiantRide.Withdraw(chaseBird.gore);
                chaseBird.Destroy();
                chaseBird = null;
                SwingApexBeasts.TowerOff(corpses: true);
            }
            eagleChange?.End();
            eagleChange = null;
            if (fallingCat) fallingCat.Strike();
            fallingCat = null;
        }

        private Vector3 StreetStartAt()
        {
            // Starts 34 m out from the face along _faceN, snapped onto a street line and set on
            // the street surface. If the cat does not fit there, it searches within 32 m for room.
            var start = SnapToStreet(_faceFoot + _faceN * 34f);
            start.y = SwingCityBoxes.StreetSurfaceHeightAt(start.x * U, start.z * U)
                      / U;
            if (!SwingApexGiant.Fits("CAT", start, out _)
                && SwingApexGiant.RoomNear("CAT", start, 32f, out var room))
                start = room;
            return start;
        }

        /// <summary>
        /// With black set, the cat opens at _streetL facing the retry spot. Otherwise it takes the
        /// first route point whose cat-sized box is unseen, and faces the player.
        /// </summary>
        private Vector3 StreetCatSpot(bool black, out float yaw)
        {
            var route = _streetSet.route;
            var roundEye = _motor != null ? _motor.transform.position : _streetL;
            var opener = _streetL;
            if (!black)
            {
                // The box is a cube one cat length wide, raised 0.3 lengths above the point. A
                // length of 4 at scale 3 tests a 12 m cube.
                float catLength = SwingBigCat.LengthOf(SwingApexGiant.CatKind == 1
                    ? SwingBigCat.Kind.Panther : SwingBigCat.Kind.Tiger)
                    * Mathf.Clamp(SwingApexGiant.CatScale, 1.5f, 12f);
                for (int i = 0; i < route.Count; i++)
                {
                    if (SwingJobUnseen.Seen(new Bounds(route[i]
                        + Vector3.up * (0.30f * catLength),
                        Vector3.one * catLength), null)) continue;
                    opener = route[i];
                    break;
                }
            }
            var to = black ? StreetRetrySpot : roundEye;
            yaw = YawOf(to - opener);
            return opener;
        }

        private Vector3 StreetRetrySpot
        {
            get
            {
                var route = _streetSet?.route;
                // The direction runs backward from the route's second point to its first, or
                // −_faceN when the route is too short.
                var backward = route != null && route.Count >= 2
                    ? FlatDir(route[0] - route[1]) : -_faceN;
                // Tries distances in order of preference and keeps the first spot free for a
                // walker of size 2. If none is free, it falls back to 30 m.
                foreach (float step in new[] { 34f, 26f, 42f, 18f })
                {
                    var at = _streetL + backward * step;
                    at.y = SwingCityBoxes.GroundHeightAt(at.x * U, at.z * U,
                               (_streetL.y + 3f) * U) / U;
                    if (!SwingCityBoxes.BlocksWalker(at.x * U, at.z * U, at.y * U, 2f))
                        return at;
                }
                return _streetL + backward * 30f;
            }
        }

        private SwingRival.TowerSet MakeStreetSet(Vector3 start)
        {
            // Clamps the tuning values into set ranges. For example, sprays stays between 1 and 8.
            var set = new SwingRival.TowerSet
            {
                street = true,
                man = _hero ? 2 : 1,
                formShare = Mathf.Clamp(StreetFormShare, .05f, .5f),
                kind = (int)SwingApexBeasts.HisCats,
                kind2 = -1,
                sprays = Mathf.Clamp(StreetSprays, 1, 8),
                hurtEnds = Mathf.Clamp(StreetHurtEnds, .05f, .85f),
                endBelow = 0
            };
            Route(start, set.route);
            set.onManOut = StreetManOut;
            // Crown points are dropped to the ground, probed from 2 m above the point.
            set.onCrown = p =>
            {
                p.y = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U,
                    (p.y + 2f) * U) / U;
                return p;
            };
            StreetPlace(set, start);
            return set;
        }

        private static float CellXm => SwingCityBoxes.CellX / U;
        private static float CellZm => SwingCityBoxes.CellZ / U;
        /// <summary>
        /// Snaps to the nearest half-cell line. With a 100 m cell, x=130 gives round(0.8)=1, so x
        /// becomes 150.
        /// </summary>
        private static float AvenueX(float x)
            => (Mathf.Round(x / CellXm - 0.5f) + 0.5f) * CellXm;
        private static float CrossZ(float z)
            => (Mathf.Round(z / CellZm - 0.5f) + 0.5f) * CellZm;
        /// <summary>
        /// Takes the half-cell line at or below z, allowing 0.02 of a cell. With an 80 m cell,
        /// z=119 gives floor(1.0075)=1, so z becomes 120.
        /// </summary>
        private static float CrossZSouth(float z)
            => (Mathf.Floor(z / CellZm - 0.5f + 0.02f) + 0.5f) * CellZm;
        /// <summary>
        /// True when x lies further than half SidewalkX from the nearest cell-boundary multiple.
        /// InCross does the same along z.
        /// </summary>
        private static bool InAvenue(Vector3 p)
            => Mathf.Abs(p.x - Mathf.Round(p.x / CellXm) * CellXm)
               > 0.5f * SwingCityBoxes.SidewalkX / U;
        private static bool InCross(Vector3 p)
            => Mathf.Abs(p.z - Mathf.Round(p.z / CellZm) * CellZm)
               > 0.5f * SwingCityBoxes.SidewalkZ / U;
        private static Vector3 SnapToStreet(Vector3 p)
        {
            // A point flagged on both axes is left where it is.
            bool avenue = InAvenue(p), cross = InCross(p);
            if (cross && !avenue) p.z = CrossZ(p.z);
            else if (avenue && !cross) p.x = AvenueX(p.x);
            else if (!avenue) // nearer seam wins
            {
                float dz = Mathf.Abs(CrossZ(p.z) - p.z);
                float dx = Mathf.Abs(AvenueX(p.x) - p.x);
                if (dz <= dx) p.z = CrossZ(p.z); else p.x = AvenueX(p.x);
            }
            return p;
        }

        /// <summary>
        /// The x of the first subway station when one exists, otherwise a fixed value.
        /// </summary>
        private static float LineX =>
            SwingSubway.Stations != null && SwingSubway.Stations.Count > 0
                ? SwingSubway.Stations[0].x / U : 84.31953f;

        /// <summary>
        /// Builds the cat's route into a reused list: the snapped start, then a turn onto the cross
        /// line at x=LineX, then two points one and two cells further toward lower z along that
        /// line.
        /// </summary>
        private void Route(Vector3 start, System.Collections.Generic.List<Vector3> into)
        {
            into.Clear();
            var a = SnapToStreet(start);
            into.Add(a);
            float ax = LineX;
            // Near the line, the cross line at or below is used. Far from it, the nearest cross
            // line is used, unless the start is in an avenue strip only; then the route first runs
            // down the avenue to the line below.
            float cz = Mathf.Abs(a.x - ax) < 3f ? CrossZSouth(a.z) : CrossZ(a.z);
            if (Mathf.Abs(a.x - ax) >= 3f)
            {
                if (InAvenue(a) && !InCross(a))
                {
                    cz = CrossZSouth(a.z);
                    into.Add(new Vector3(a.x, 0, cz));
                }
                into.Add(new Vector3(ax, 0, cz));
            }
            else if (Mathf.Abs(a.z - cz) > 3f)
                into.Add(new Vector3(ax, 0, cz));
            into.Add(new Vector3(ax, 0, cz - CellZm));
            into.Add(new Vector3(ax, 0, cz - 2f * CellZm));
            for (int i = 0; i < into.Count; i++)
            {
                var point = into[i];
                point.y = SwingCityBoxes.StreetSurfaceHeightAt(point.x * U, point.z * U)
                          / U;
                into[i] = point;
                // The start was placed by the caller, so only later points are moved, within 30 m,
                // when the cat does not fit.
                if (i == 0) continue;
                if (!SwingApexGiant.Fits("CAT", point, out _)
                    && SwingApexGiant.RoomNear("CAT", point, 30f, out var room))
                    into[i] = room;
            }
        }

        /// <summary>
        /// Formats points as "(x, z) -&gt; (x, z)" with whole numbers.
        /// </summary>
        private static string RouteNote(System.Collections.Generic.List<Vector3> r)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < r.Count; i++)
                sb.Append(i == 0 ? "" : " -> ")
                  .Append("(")
                  .Append(r[i].x.ToString("0")).Append(", ")
                  .Append(r[i].z.ToString("0")).Append(")");
            return sb.ToString();
        }

        // Player-ring placement and face search, after the street sliver is set.
        private void StreetPlace(SwingRival.TowerSet set, Vector3 at)
        {
            // The ground is probed from 2 m above the point. Its height becomes the set's deck.
            at.y = SwingCityBoxes.GroundHeightAt(at.x * U, at.z * U,
                (at.y + 2f) * U) / U;
            set.mid = at;
            set.deck = at.y;
            bool avenue = InAvenue(at), cross = InCross(at);
            float halfAvenue = 0.5f * (SwingCityBoxes.CellX - SwingCityBoxes.SidewalkX) / U;
            float halfCross = 0.5f * (SwingCityBoxes.CellZ - SwingCityBoxes.SidewalkZ) / U;
            // On a plain avenue the axis runs along z; on a cross street it runs along x.
            // Elsewhere it follows the nearest route segment and takes the wider half width.
            if (avenue && !cross) { set.axis = Vector3.forward; set.halfW = halfAvenue; }
            else if (cross && !avenue) { set.axis = Vector3.right; set.halfW = halfCross; }
            else
            {
                var routePoints = set.route;
                var axis = Vector3.forward;
                if (routePoints.Count >= 2)
                {
                    float best = float.MaxValue;
                    for (int i = 0; i + 1 < routePoints.Count; i++)
                    {
                        var a = routePoints[i];
                        var b = routePoints[i + 1];
                        // Projects the point onto each segment, clamped to its ends. The divisor
                        // floor of 1 guards against zero-length segments.
                        var center = Vector3.Lerp(a, b,
                            Mathf.Clamp01(Vector3.Dot(at - a, b - a)
                            / Mathf.Max(1f, (b - a).sqrMagnitude)));
                        var d = Flat(center - at);
                        if (d < best) { best = d; axis = FlatDir(b - a); }
                    }
                }
                set.axis = axis;
                set.halfW = Mathf.Max(halfAvenue, halfCross);
            }
            set.ringR = 20f;
            StreetPerches(set);
            StreetFaces(set);
            set.turnAt = at;
            StreetLog("his round's place: " + set.mid.ToString("0")
                + ", along " + YawOf(set.axis).ToString("0") + "°, "
                + (2 * set.halfW).ToString("0") + " m kerb to kerb, "
                + set.perches.Count + " perches, " + set.faces.Count + " low faces");
        }
    }
}
