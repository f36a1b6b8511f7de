/*
 * Runs the player's dive and slam attacks, the jump with its three-step combo, the respawn reset,
 * the suppression of wall systems, and the film hold that freezes the player in the air during
 * scripted scenes. The flight smash, the electric or fire dive, the air web slam and the ground
 * slam each keep their own flags and timers. Per-frame ticks drive them into an impact step that
 * runs once per landing. The film hold is a sequence: FilmHoldBegin records his velocity and
 * heading, TickFilmHold pins him each frame, FilmHoldEnd picks floor, float or carry, and
 * TickFilmCarry eases the recorded velocity back in over one second.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        // ---------------------------------------------------------------- slam

        /// Impact of the flight dive: shakes the screen and throws nearby opponents,
        /// cars and bystanders away from the landing point.
        private void FinishFlightSmash()
        {
            // Both flags are set before any effect runs, so a second call for the same landing
            // returns at once and the blast cannot hit twice.
            if (!_flightSmashActive || _flightSmashImpacted) return;
            _flightSmashImpacted = true;
            _flightSmashActive = false;

            _landingTimer = BarSweetAngle;
            // The combat component is looked up on first use and cached. The shake and the screen
            // flash share the strength 1.15.
            if (_flightSmashCombat == null)
                _flightSmashCombat = GetComponent<SwingCombat>();
            if (_flightSmashCombat != null) _flightSmashCombat.RaiseShake(1.15f);
            SwingImpactFlash.FireForShake(1.15f);

            // Opponents, and cars that are not loose, are measured in source units, so the
            // player's position is scaled to match. Only x and z are compared, so height
            // differences never keep a target out of range.
            Vector3 me = transform.position * SourceUnitsPerMetre;
            // The scene search runs only while no director is cached. Without a director the
            // opponent loop is skipped.
            if (_flightSmashDirector == null)
                _flightSmashDirector = UnityEngine.Object.FindFirstObjectByType<SwingOpponentDirector>();
            var opps = _flightSmashDirector != null ? _flightSmashDirector.Opponents : null;
            for (int i = 0; opps != null && i < opps.Count; i++)
            {
                var o = opps[i];
                if (SwingOpponentDirector.Off(o)) continue;
                float dx = o.N[0].pos.x - me.x, dz = o.N[0].pos.z - me.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                // Opponents 19 source units or more away horizontally are untouched.
                if (d >= 19f) continue;
                // d0 avoids a division by zero for a target on the landing point. fall runs from 1
                // at the centre to 0 at the rim: at d = 9.5, fall is 0.5, giving strengths 72 + 36
                // = 108 and 30 + 17 = 47.
                float d0 = d < 1e-4f ? 1f : d, fall = 1f - d / 19f;
                // Aliveness is read before Hit, so SlamKilled can tell whether this blow is the
                // one that killed.
                bool wasAlive = !o.Dead;
                SwingOpponentDamage.Hit(o, dx / d0, dz / d0,
                    72f + fall * 72f, 30f + fall * 34f);
                SwingCarGore.SlamKilled(o, wasAlive, dx / d0, dz / d0, _flightSmashDirector);
            }

            var traffic = SwingTraffic.Instance;
            var cars = traffic != null ? traffic.Cars : null;
            for (int i = 0; cars != null && i < cars.Count; i++)
            {
                var car = cars[i];
                if (car == null || car.root == null || !car.root.gameObject.activeSelf) continue;
                // Loose cars are read from their transform, scaled into source units. The rest use
                // WorldPos, which the code treats as already in those units.
                Vector3 p = car.loose ? car.root.position * SourceUnitsPerMetre : car.WorldPos;
                float dx = p.x - me.x, dz = p.z - me.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d >= flightSmashCarRadius) continue;
                float d0 = d < 1e-4f ? 1f : d, fall = 1f - d / flightSmashCarRadius;
                float ratio = car.MassRatio;
                // The shove grows with closeness and with the car's mass ratio. At the centre
                // (fall 1) it is flightSmashCarShove × (CourseExtraReach + 0.65) × ratio. The
                // random spin passed next lies within ±0.5 × SpaceGrip × ratio.
                float shove = flightSmashCarShove * (CourseExtraReach + 0.65f * fall) * ratio;
                SwingLooseCars.GoLoose(car, dx / d0 * shove, dz / d0 * shove,
                    (UnityEngine.Random.value - 0.5f) * SpaceGrip * ratio,
                    flightSmashCarDamage * fall, byPlayer: true);
                SwingVehicleImpact.Dent(car, new Vector3(dx / d0, 0f, dz / d0), shove, his: true);
            }
            // After the per-car loop, a second radius impact centred on the landing point is
            // applied through SwingVehicleImpact, with the same radius and damage figures.
            SwingVehicleImpact.ApplyAt(me, flightSmashCarRadius, me,
                flightSmashCarShove * 3.2f * CourseExtraReach, flightSmashCarShove * AHoldMax,
                6f, flightSmashCarDamage, byPlayer: true);

            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            for (int i = 0; civs != null && i < civs.Count; i++)
            {
                var c = civs[i];
                // Only standing bystanders on an active route are thrown. They use the same
                // 19-unit radius and the same 72–144 and 30–64 curves as opponents.
                if (c == null || !c.routeActive || c.root == null || !c.root.gameObject.activeSelf) continue;
                if (c.state != "stand") continue;
                float dx = c.chest.x - me.x, dz = c.chest.z - me.z;
                float d = Mathf.Sqrt(dx * dx + dz * dz);
                if (d >= 19f) continue;
                float d0 = d < 1e-4f ? 1f : d, fall = 1f - d / 19f;
                SwingBystanders.HisBlow(c, dx / d0, dz / d0,
                    72f + fall * 72f, 30f + fall * 34f, true, SwingBystanders.SlamGore);
            }
            // Seated bystanders inside the same radius are handled in one call with the peak
            // values 144 and 64, and the blow is non-lethal.
            SwingBystanders.HitSeated(me, 19f, 0f, 0f,
                144f, 64f,
                lethal: false, harm: SwingBystanders.Harm.Blow);

            // Actors and rivals are ringed at the unscaled transform position, over radius
            // 2.8106508, with the same strength ranges as above.
            SwingActor.Ring(transform.position, 2.8106508f,
                72f, 144f,
                30f, 64f,
                "thrown by FLIGHT's dive", 2f, false);
            SwingRival.Ring(transform.position, 2.8106508f,
                72f, 144f,
                30f, 64f, 2f, false);
            // With the final villain on, he is told of the impact with an upward normal.
            if (SwingFinalVillain.On)
                SwingFinalVillain.Slammed(transform.position, Vector3.up);
        }

        /// <summary>
        /// Starts the dive only when electric, fire or the final villain is enabled, and only in
        /// free air while no dive is running. It returns true when it starts. Horizontal speed is
        /// halved. v.y becomes the lower of its current value and -20.710058, so a fall that is
        /// already faster is kept.
        /// </summary>
        private bool TryElectricSlamDive()
        {
            if (!SwingAbilityWheel.ElectricEnabled && !SwingAbilityWheel.FireEnabled && !SwingFinalVillain.On) return false;
            if (_hoverOn || Grounded || Climbing || _elecSlamActive) return false;
            _elecSlamActive = true; _elecSlamImpacted = false; _elecSlamT = 0f;
            var v = _rb.linearVelocity;
            v.x *= 0.5f; v.z *= 0.5f;
            v.y = Mathf.Min(v.y, -20.710058f);
            _rb.linearVelocity = v;
            return true;
        }

        /// <summary>
        /// While airborne, the dive adds a steady downward pull and decays horizontal speed to half
        /// per second; 0.5^dt keeps that rate the same at any frame rate. If two seconds pass
        /// without touching ground, the dive ends with no impact. On landing, the impact runs once.
        /// </summary>
        private void TickElectricSlamDive(float dt)
        {
            if (!_elecSlamActive) return;
            _elecSlamT += dt;
            if (!Grounded)
            {
                var v = _rb.linearVelocity;
                v.y -= 76.92307f * dt;
                float k = Mathf.Pow(0.5f, dt);
                v.x *= k; v.z *= k;
                _rb.linearVelocity = v;
                if (_elecSlamT > 2f) _elecSlamActive = false;
            }
            else if (!_elecSlamImpacted)
                FinishElectricSlamDive();
        }

        private void FinishElectricSlamDive()
        {
            // The once-per-dive guard mirrors the flight smash. The landing timer is set even when
            // no effect fires below.
            if (!_elecSlamActive || _elecSlamImpacted) return;
            _elecSlamImpacted = true; _elecSlamActive = false;
            _landingTimer = BarSweetAngle;
            if (_elecArc == null) _elecArc = GetComponent<SwingElectricArc>();
            // With no arc component and the villain off, the method returns here, so neither the
            // fire slam nor the arc fires.
            if (_elecArc == null && !SwingFinalVillain.On) return;
            Vector3 here = transform.position;
            // The ground probe starts half a metre above the body and reaches 3 m down. On a miss,
            // the impact falls back to the body position with an upward normal.
            bool hit = Physics.Raycast(here + Vector3.up * 0.5f, Vector3.down,
                out var _sg, 3f, environmentMask, QueryTriggerInteraction.Ignore);
            Vector3 pt = hit ? _sg.point : here; Vector3 nm = hit ? _sg.normal : Vector3.up;
            // The villain case comes first and takes the fire slam with false as its last
            // argument. Otherwise the fire ability takes it with true. Only when neither applies
            // does the electric arc fire.
            if (SwingFinalVillain.On)
            {
                if (_firePow == null) _firePow = GetComponent<SwingFirePower>();
                if (_firePow != null) _firePow.FireSlam(pt, nm, false);
                SwingFinalVillain.Slammed(pt, nm);
                return;
            }
            if (SwingAbilityWheel.FireEnabled)
            {
                if (_firePow == null) _firePow = GetComponent<SwingFirePower>();
                if (_firePow != null) _firePow.FireSlam(pt, nm, true);
                return;
            }
            _elecArc.FireSlam(pt, nm, Time.unscaledTime);
        }

        /// AIR B: horizontal hold, gentle lift, then diagonal gravity.
        private void TickAirWebSlam(float dt)
        {
            // A first B press in free air opens a 0.62 s window. A second press inside that window
            // tries TryAirBB. On a wall, B kicks off instead and shuts the window, and touching
            // ground shuts it too.
            _airBWindow = Mathf.Max(0f, _airBWindow - dt);
            if (input != null && input.KickPressed)
            {
                // On a wall, B kicks off it.
                if (Climbing || _wallGather > 0f || WallHopping || WebWallRunning)
                { ForceWallKickOff(1.12f); _airBWindow = 0f; }
                else if (_airBWindow > 0f && TryAirBB()) { }
                else if (!_airSlamActive) _airBWindow = 0.62f;
            }
            if (Grounded) _airBWindow = 0f;

            // The slam phases below run only while an air slam is active.
            if (!_airSlamActive) return;
            _airSlamT += dt;
            var v = _rb.linearVelocity;
            // Before launch, horizontal speed decays by a factor of LieHipsOverSeat per second.
            // Vertical speed is nudged up only while it is below 0.73964494, which gives a small
            // lift. After 0.24 s the slam launches.
            if (!_airSlamLaunched)
            {
                v.x *= Mathf.Pow(LieHipsOverSeat, dt); v.z *= Mathf.Pow(LieHipsOverSeat, dt);
                if (v.y < 0.73964494f) v.y += 9.615384f * dt;
                _rb.linearVelocity = v;
                if (_airSlamT >= 0.24f) LaunchAirWebSlam();
            }
            else if (!Grounded)
            {
                // After launch, a strong downward pull applies, and horizontal speed falls to 34 %
                // per second.
                v.y -= 76.92307f * dt;
                float k = Mathf.Pow(0.34f, dt);
                v.x *= k; v.z *= k;
                _rb.linearVelocity = v;
            }
            // Landing finishes the slam only after launch. Touching down during the lift phase
            // falls through to the timeout instead.
            if (Grounded && _airSlamLaunched)
            {
                FinishAirWebSlam();
                return;
            }
            // The 1.15 s timeout also clears the ground-slam pull.
            if (_airSlamT > 1.15f) { _airSlamActive = false; _slam = 0f; }
        }

        /// Pulls the airborne body toward the midpoint of the two slam anchors.
        private void TickGroundSlam(float dt)
        {
            // The pull lasts while _slam counts down. Ground, a climb or an attached web ends it
            // at once.
            if (_slam <= 0f) return;
            if (Grounded || Climbing || (webs != null && webs.HasAttachedWeb))
            { _slam = 0f; return; }
            Vector3 aimFrom = (_slamL + _slamR) * 0.5f - _rb.position;
            // Steering applies only beyond about 0.148 m from the midpoint (the square root of the
            // threshold), so the body does not jitter on the target. The added speed is 25.887573
            // per second along the aim.
            if (aimFrom.sqrMagnitude > 0.021882987f)
                _rb.linearVelocity += aimFrom.normalized * (25.887573f * dt);
            _slam -= dt;
        }

        // --------------------------------------------------------- jump + combo

        private void PerformJump(ref Vector3 velocity, Vector3 horizontal)
        {
            // The combo counts 0, 1, 2 and then wraps to 0. A jump after tier 2 restarts the combo
            // even inside the window, and a jump outside the window always restarts it.
            JumpCombo = _comboWindow > 0f && JumpCombo < 2 ? JumpCombo + 1 : 0;
            _comboWindow = 0f;
            float boost = jumpBoost;
            // _leapScale acts for one jump only and is reset to 1 here.
            boost *= _leapScale; _leapScale = 1f;
            // Speed flattens the arc as horizontal speed builds.
            if (SwingAbilityWheel.SpeedMultiplier > 1.01f)
            {
                // tilt is the horizontal speed as a share of run speed, clamped to 0..1. At full
                // run speed the jump boost is multiplied by (1 − speedJumpFlatten).
                var lateralForJump = velocity; lateralForJump.y = 0f;
                float tilt = Mathf.Clamp01(lateralForJump.magnitude / Mathf.Max(0.01f, ActiveRunSpeed));
                boost *= 1f - speedJumpFlatten * tilt;
            }

            // The extra launch is cleared on every jump and set only when no ability is selected.
            _comboLaunch = Vector3.zero;
            if (SwingAbilityWheel.NoAbility)
            {
                int tier = Mathf.Clamp(JumpCombo, 0, baseComboJumpHeight.Length - 1);
                boost *= baseComboJumpHeight[tier];
                float drive = baseComboJumpDrive[Mathf.Clamp(JumpCombo, 0, baseComboJumpDrive.Length - 1)];
                float cur = horizontal.magnitude;
                if (drive > 1.001f && cur > 0.5f)
                {
                    float ceiling = ActiveRunSpeed * baseComboDriveCeiling;
                    // The target never drops below the current speed. Example: cur 8, drive 1.5,
                    // ceiling 10 gives min(12, 10) = 10, adding 2 along the run. With cur 12 it
                    // gives min(18, 12) = 12, adding nothing.
                    float target = Mathf.Min(cur * drive, Mathf.Max(cur, ceiling));
                    _comboLaunch = horizontal / cur * (target - cur);
                }
            }
            // Vertical speed is replaced, not added to, so a falling body still gets the full
            // jump.
            velocity.y = ActiveJumpVelocity * boost;

            Grounded = false;
            _coyote = 0f;
            _jumpBuffer = 0f;
            // JumpSerial rises once per jump. Coyote time and the jump buffer are spent, so one
            // press cannot jump twice.
            _takeoffTimer = 0.26f;
            _landingTimer = 0f;
            JumpSerial++;

            var wb = SwingAbilityWheel.WebsEnabled;
            // Only the third combo jump with webs spawns a burst. It starts just above the body
            // and points against the camera's forward, or up when there is no camera, with a size
            // of 9 + 2 × 3 = 15.
            if (JumpCombo >= 2 && wb)
            {
                Vector3 from = _rb.position + Vector3.up * 0.059171595f;
                Camera cam = movementCamera ? movementCamera : Camera.main;
                Vector3 dir = cam ? -cam.transform.forward : Vector3.up;
                SwingWebBurst.Instance.Spawn(from, dir, 9f + JumpCombo * 3f);
            }
        }

        // ----------------------------------------------------------------- facing

        /// <summary>Turn the body to the given yaw, no pitch.</summary>
        public void FaceYaw(float yawDegrees)
        {
            // The yaw is stored even without a facing root, so later code reading _facingYaw stays
            // in step.
            _facingYaw = yawDegrees;
            if (facingRoot) facingRoot.rotation = Quaternion.Euler(0f, yawDegrees, 0f);
        }

        /// <summary>Public reset of all traversal state, used on respawn.</summary>
        public void ResetTraversalState()
        {
            // Hover is ended through the lock-on only if it reports one, and the local hover flags
            // are cleared with it.
            _safeHad = false; // old floor doesn't count for "last good ground" on the new spot
            // End an active hover cleanly.
            if (_pointLock != null && (_pointLock.HoverBare || _pointLock.HoverLocked))
            {
                _pointLock.EndHover("moved by the game");
                _hoverOn = false;
                _hoverClosing = false; _hoverStopping = false;
                _zooming = false;
                _hoverHeld = false;
            }

            Grounded = false;
            Climbing = false;
            ClimbNormal = Vector3.zero;
            JumpCombo = 0;
            _comboWindow = 0f;
            _comboLaunch = Vector3.zero;
            _takeoffTimer = 0f;
            _landingTimer = 0f;
            _landGrip = 0f;
            _coyote = 0f;
            _jumpBuffer = 0f;
            _climbGrace = 0f;
            _climbMove = Vector3.zero;
            ClimbIntent = Vector3.zero; _climbTangent = Vector3.zero;
            _wallGather = 0f; _wallGatherTotal = 0f; _wallGatherUp = 0f; _wallGatherSide = 0f;
            _wallGatherLoad = 0f;
            _wallHop = 0f; _wallHopMax = 0f;
            _wallDetachLock = 0f; _wallDetachHold = 0f; _wallDetachHoldFired = false;
            ExitWebWallRun();
            _slam = 0f;
            _airSlamActive = _airSlamLaunched = _airSlamImpacted = false;
            _airSlamT = 0f;
            _airBWindow = 0f;
            _wallRunUpAmt = 0f; _wallRunAmt = 0f; _webRunAngle = 0f; _webRunBank = 0f; _wallSlideAmt = 0f;
            ResetWallChain();
            // Drop any vault in progress.
            if (Vaulting) { Vaulting = false; _vaultWindow = false; }
            // Vault collisions are restored whether or not a vault was in progress.
            RestoreVaultCollisions();
            VaultCombo = 0; _vaultChainUntil = 0f; _vaultFlourish = false;
            _tiltCarryBlend = 0f;
            Rolling = false;
            _fallSpeed = 0f; _descentPrev = _descentNow = 0f;
            if (facingRoot) facingRoot.localPosition = Vector3.zero;
            if (BarHanging)
            {
                // Collision with the bar is turned back on before the references are dropped;
                // otherwise it would stay ignored.
                if (_capsule && _barCollider) Physics.IgnoreCollision(_capsule, _barCollider, false);
                BarHanging = false; _bar = null; _barCollider = null;
                // The if guards only the rope flag. Both references are always cleared inside this
                // block.
                if (_rope) _rope.held = false; _rope = null; _zip = null;
                _hangKind = HangKind.Bar; _cornerSwing = false; _pendulumSwing = false;
            }
            FreeWallRunning = false;
            _groundStateInitialized = false;
        }

        /// Only SpeedSet, and only while no web-like ability is active.
        public static bool SpeedSetOwnsWalls
        {
            // True only while wall running is enabled and webs are not.
            get { return SwingAbilityWheel.WallRunEnabled && !SwingAbilityWheel.WebsEnabled; }
        }
        public static bool ClimbBanned
        {
            get { return !SwingAbilityWheel.ClimbEnabled; }
        }

        /// A climb that is kept even when wall systems are suppressed.
        private bool CrawlKept => Climbing && !SwingApexGiant.Has;

        /// <summary>
        /// Works in two stages. A banned climb is dropped unless it is a kept crawl. While SpeedSet
        /// owns the walls, cling, web wall runs, run amount and hops are also cleared. A kept crawl
        /// keeps its grace, move and gather values, so a climb with no apex giant always survives.
        /// </summary>
        private void SuppressRivalWallSystems()
        {
            bool crawl = CrawlKept;
            if (ClimbBanned && Climbing && !crawl)
            {
                Climbing = false; ClimbNormal = Vector3.zero; ClimbIntent = Vector3.zero;
                _climbTangent = Vector3.zero; _climbGrace = 0f; _climbMove = Vector3.zero;
            }
            if (!SpeedSetOwnsWalls) return;
            // SpeedSet has no cling.
            if (Climbing && !crawl) { Climbing = false; ClimbNormal = Vector3.zero; ClimbIntent = Vector3.zero; _climbTangent = Vector3.zero; }
            if (!crawl) { _climbGrace = 0f; _climbMove = Vector3.zero; }
            // ...and no wall-web run.
            if (WebWallRunning) ExitWebWallRun();
            _webRunGrace = 0f;
            _wallRunAmt = 0f;
            _wallHop = 0f; _wallHopMax = 0f;
            if (crawl) return;
            _wallGather = 0f; _wallGatherTotal = 0f;
        }

        /// True while vaulting through a window.
        public bool WindowClimbing => Vaulting && _vaultWindow;

        /// True while the film hold is active.
        public bool FilmHeld => _filmHold;

        /// Whether the player is airborne under his own movement and free to be held
        /// by the film: not driving, riding, piloting or otherwise carried, not seated
        /// or control-locked, and no floor close below.
        public bool FilmAirborne()
        {
            // The checks run in order: any vehicle, ride or carry blocks the hold; the parachute
            // allows it before any body check; a kinematic, seated or control-locked body blocks
            // it. He must also be flying, floating or aloft, with no floor within 1.2 m.
            if (SwingDriver.Active || SwingRide.On ||
                SwingBoats.AtHelm || SwingAircraft.Piloting ||
                SwingShark.Holding || SwingSwim.Holding ||
                SwingGiantRide.Holding) return false;
            // Under the parachute he can always be held.
            if (SwingParachute.Holding) return true;
            if (_rb == null || _rb.isKinematic || Seated) return false;
            var combat = GetComponent<SwingPlayerCombatState>();
            if (combat != null && combat.ControlLocked) return false;
            if (!Flying && !Floating && !Aloft) return false;
            return !FilmFloorNear(1.2f);
        }

        /// Is a level floor within `reach` metres below the body?
        private bool FilmFloorNear(float reach)
        {
            // The sphere starts above the base by the radius plus StepEaseTime and is 88 % of the
            // capsule radius, with a minimum of 0.05. Only a hit whose normal has y above 0.5, a
            // slope under 60°, counts as floor.
            if (_rb == null) return false;
            float r = _capsule != null ? _capsule.radius : CourseExtraReach;
            return Physics.SphereCast(_rb.position + Vector3.up * (r + StepEaseTime), Mathf.Max(0.05f, r * 0.88f),
                Vector3.down, out var h, reach + LieHipsOverSeat, environmentMask, QueryTriggerInteraction.Ignore)
                && h.normal.y > 0.5f;
        }

        /// Starts the film hold in the air. Returns whether he's frozen.
        public bool FilmHoldBegin()
        {
            // A hold already running returns true unchanged. _filmCarry is consumed here even if
            // the hold is then refused. If a carry was under way, the saved velocity, yaw and
            // pitch are kept rather than sampled from the eased speed.
            if (_filmHold) return true;
            bool carried = _filmCarry;
            _filmCarry = false;
            if (!FilmAirborne()) return false;
            _filmHold = true; _filmPlaced = false; _filmHoldAt = Time.time;
            _filmChute = SwingParachute.Holding;
            // A float or hover hold saves zero velocity, so its release goes back to the float.
            _filmFloated = !_filmChute && (_hoverOn || _floatWanted);
            _filmAt = _rb.position;
            if (!carried)
            {
                Vector3 v = _filmChute ? SwingParachute.Velocity : _rb.linearVelocity;
                _filmVel = _filmFloated ? Vector3.zero : v;
                Vector3 h = new Vector3(v.x, 0f, v.z);
                // Yaw is taken from horizontal velocity only above 1 m/s; otherwise the current
                // facing is kept. Example: v = (0, −5, 5) gives yaw 0 and pitch asin(−0.707) =
                // −45°.
                _filmYaw = h.sqrMagnitude > 1f
                    ? Mathf.Atan2(h.x, h.z) * Mathf.Rad2Deg : _facingYaw;
                _filmPitch = v.sqrMagnitude > 1f
                    ? Mathf.Asin(Mathf.Clamp(v.normalized.y, -1f, 1f)) * Mathf.Rad2Deg : 0f;
            }
            // Under the chute, the parachute freezes itself, and the body's webs and velocity are
            // left alone.
            if (_filmChute)
            {
                SwingParachute.FilmHold(true);
                Debug.Log("[SWING] film · held in the air under the chute");
                return true;
            }
            var web = GetComponent<SwingWebSystem>();
            if (web) web.ReleaseAll();
            if (tricks) tricks.Clear();
            ClearFall();
            _rb.linearVelocity = Vector3.zero;
            Grounded = false; Acceleration = Vector3.zero;
            // Flight state is cleared unless he was floating, so a float hold resumes as a float.
            if (!_filmFloated)
            {
                _flying = false; Afterburning = false; FlightThrottle = false; FlightBrake = false;
                _zooming = false;
            }
            Debug.Log("[SWING] film · held in the air (" +
                (_filmFloated ? "in the float" : "going " + _filmVel.magnitude.ToString("0.0") + " m/s") + ")");
            return true;
        }

        private void TickFilmHold(float dt)
        {
            // A stale hold outside a cutscene ends on its own.
            if (!SwingCutscene.Playing && Time.time - _filmHoldAt > 0.5f)
            {
                FilmHoldEnd(still: false);
                return;
            }
            if (_rb.isKinematic) return;
            Vector3 p = _rb.position;
            // Moved away from the held point: the film placed him.
            if ((p - _filmAt).sqrMagnitude > StairExitFor) { _filmPlaced = true; _filmAt = p; }
            // Once placed, a floor within 0.6 m ends the hold with no float and no carry.
            if (_filmPlaced && FilmFloorNear(0.6f))
            {
                FilmRelease("on a floor it put him on");
                return;
            }
            // Velocity is pinned every tick while the pose eases toward flight: pitch approaches
            // 72°, and bank sways on a sine.
            _rb.linearVelocity = Vector3.zero;
            Grounded = false; Acceleration = Vector3.zero; _jumpBuffer = 0f;
            HoverBlend = Mathf.MoveTowards(HoverBlend, 1f, dt * SpaceGrip);
            _flightPoseBlend += (1f - _flightPoseBlend) * Mathf.Min(1f, dt * flightPoseSettle);
            _flightPitchDeg = Mathf.Lerp(_flightPitchDeg, 72f, 1f - Mathf.Exp(-4f * dt));
            _flightBankDeg = Mathf.MoveTowards(_flightBankDeg,
                Mathf.Sin(Time.time * RopeReach) * SpaceGrip, 60f * dt);
            // The spin target is the nearest whole turn, so 400° settles at 360° and 550° at 720°
            // without unwinding.
            _flightSpinTarget = Mathf.Round(_flightSpinDeg / 360f) * 360f;
            _flightSpinDeg = Mathf.SmoothDamp(_flightSpinDeg, _flightSpinTarget, ref _flightSpinVel, flightSpinSettleTime, Mathf.Infinity, dt);
        }

        private void FilmRelease(string why)
        {
            // Clears both the hold and the carry and resets the pose blends. Velocity is left
            // untouched.
            _filmHold = false; _filmCarry = false;
            if (_filmChute) SwingParachute.FilmHold(false);
            HoverBlend = 0f; _flightPoseBlend = 0f;
            _flightPitchDeg = 0f; _flightBankDeg = 0f;
            Debug.Log("[SWING] film · let go " + why);
        }

        /// Ends the film hold: still → into the float; under the chute → let go;
        /// moving → eased back to his held speed. A floor close below always wins.
        public void FilmHoldEnd(bool still)
        {
            if (!_filmHold) return;
            _filmHold = false;
            if (_filmChute) SwingParachute.FilmHold(false);
            // This checks the parachute's live state, not _filmChute, so any chute still held
            // takes over.
            if (SwingParachute.Holding)
            {
                Debug.Log("[SWING] film · let go under the chute, its way eased back in");
                return;
            }
            if (_rb == null || _rb.isKinematic || Seated || SwingDriver.Active || SwingRide.On ||
                SwingBoats.AtHelm || SwingAircraft.Piloting || SwingShark.Holding || SwingSwim.Holding ||
                SwingGiantRide.Holding) { Debug.Log("[SWING] film · let go: something else has him"); return; }
            // The order sets priority: another system first, then a floor within 0.6 m, then the
            // float, and a carry only when none apply.
            if (FilmFloorNear(0.6f)) { FilmRelease("by a floor"); return; }
            if (still || _filmPlaced || _filmFloated) { FilmFloat(); Debug.Log("[SWING] film · let go still, in the float (" +
                (still ? "the film's say" : _filmPlaced ? "it put him there" : "he was in it") + ")"); return; }
            // The carry's time stamp and expected position let TickFilmCarry notice if anything
            // else moves him.
            _filmCarry = true; _filmCarryT = 0f; _filmCarryAt = Time.time; _filmCarryLast = _rb.position;
            if (_pointLock == null) _pointLock = GetComponent<SwingLockOn>();
            FaceYaw(_filmYaw); _flightYawDeg = _filmYaw;
            Debug.Log("[SWING] film · let go in the air, on his way again (" +
                _filmVel.magnitude.ToString("0.0") + " m/s eased in over " + 1f.ToString("0.0") + " s)");
        }

        /// Stops him and hands him to the float.
        private void FilmFloat()
        {
            _filmCarry = false;
            // Velocity is zeroed before the float is asked for. If the lock-on is missing or
            // refuses, he stays stopped and a line is logged.
            if (_rb != null && !_rb.isKinematic) _rb.linearVelocity = Vector3.zero;
            if (_pointLock == null) _pointLock = GetComponent<SwingLockOn>();
            if (_pointLock == null || !_pointLock.FloatFromFilm())
                Debug.Log("[SWING] film · no float to let him go into");
        }

        /// <summary>
        /// Returns true while the carry sets velocity. It stops if he drifts over 1 m from the
        /// expected spot, if ticks stop for longer than StairExitFor, or if hover, float, lock-on,
        /// a web or a floor within BarSweetAngle appears.
        /// </summary>
        private bool TickFilmCarry(float dt)
        {
            Vector3 p = _rb.position;
            var web = GetComponent<SwingWebSystem>();
            if (_rb.isKinematic || Seated
                || (p - _filmCarryLast).sqrMagnitude > 1f
                || Time.time - _filmCarryAt > StairExitFor
                || _floatWanted || _hoverOn
                || (_pointLock != null && (_pointLock.HoverBare || _pointLock.HasPoint))
                || (web != null && web.HasAttachedWeb)
                || FilmFloorNear(BarSweetAngle))
            { _filmCarry = false; return false; }
            // With FLIGHT, held RT carries into flight; otherwise he goes into the float.
            bool throttle = SwingAbilityWheel.FlightEnabled
                && input != null && input.WallRunRightHeld && !input.MenuOpen && !input.SettingsOpen;
            // With FLIGHT on, releasing RT drops the carry into the float at once.
            if (SwingAbilityWheel.FlightEnabled && !throttle)
            {
                FilmFloat();
                Debug.Log("[SWING] film · out of it into the float (FLIGHT, RT up)");
                return false;
            }
            _filmCarryT += dt;
            _filmCarryAt = Time.time;
            float k = Mathf.Clamp01(_filmCarryT / 1f);
            // A smoothstep over one second: k = 0.25 gives s = 0.15625, and k = 0.5 gives s = 0.5.
            // Speed rises from zero to the saved speed.
            float s = k * k * (3f - 2f * k); // ease in
            Vector3 before = _rb.linearVelocity;
            Vector3 wanted = _filmVel * s;
            _rb.linearVelocity = wanted;
            // The expected spot moves on by this frame's velocity, so the drift check only fires
            // on outside motion.
            _filmCarryLast = p + wanted * dt;
            Grounded = false;
            Acceleration = (wanted - before) / Mathf.Max(dt, 0.0001f);
            // Hover blend is capped at 1 − s, so it fades as speed returns.
            HoverBlend = Mathf.Min(HoverBlend, 1f - s);
            if (throttle)
            {
                _flying = true;
                _flightPoseBlend += (1f - _flightPoseBlend) * Mathf.Min(1f, dt * flightPoseSettle);
                _flightPitchDeg = Mathf.Lerp(72f, _filmPitch, s);
                _flightYawDeg = _filmYaw;
            }
            else
            {
                // On his own feet: stand up as the speed settles.
                _flightPoseBlend = Mathf.Min(_flightPoseBlend, 1f - s);
                _flightPitchDeg = Mathf.Lerp(72f, 0f, s);
            }
            _flightBankDeg = Mathf.MoveTowards(_flightBankDeg, 0f, 60f * dt);
            // At one second the carry ends. A flying carry also seeds the flight attitude.
            if (k >= 1f)
            {
                _filmCarry = false;
                if (throttle) SeedFlightAttitude();
                Debug.Log("[SWING] film · back on his way at " + wanted.magnitude.ToString("0.0") + " m/s" + (throttle ? ", flying" : ""));
            }
            return true;
        }

        /// The film says he's put down.
        public void FilmPlaced()
        {
            // During a hold, a placement zeroes the saved speed and marks him placed, so the end
            // goes to the float. During a carry, the carry stops and he floats unless a floor is
            // within 1.2 m.
            if (_filmHold) { _filmPlaced = true; if (_rb != null) _filmAt = _rb.position; _filmVel = Vector3.zero; }
            else if (_filmCarry)
            {
                _filmCarry = false;
                if (!FilmFloorNear(1.2f)) FilmFloat();
            }
        }

        /// The film says he's looking at something: turn the body to face it.
        /// Face-only — the position is the film's, and lean/roll untouched.
        public void FilmFace(Vector3 at)
        {
            // Only the yaw changes. Offsets too small to give a direction are ignored.
            if (!_filmHold || _filmChute || _rb == null) return;
            Vector3 to = at - _rb.position; to.y = 0f;
            if (to.sqrMagnitude > 0.0001f) FaceYaw(Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
        }

        /// The film says he's moved: take his body there and carry his heading.
        public void FilmMove(Vector3 at, Vector3 heading)
        {
            if (!_filmHold || _filmChute || _rb == null) return;
            // Rigidbody, transform and held point move together, so TickFilmHold does not read the
            // move as a placement.
            _rb.position = at; transform.position = at; _filmAt = at;
            heading.y = 0f;
            if (heading.sqrMagnitude > 0.0001f)
            {
                heading.Normalize();
                // The saved horizontal speed is kept but turned to the new heading, and vertical
                // speed is unchanged.
                float speed = new Vector2(_filmVel.x, _filmVel.z).magnitude;
                _filmVel = heading * speed + Vector3.up * _filmVel.y;
                _filmYaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
            }
            ForgetSafePosition();
        }


        /// <summary>
        /// Seated blocks the film hold and its release, and can be set only inside this class.
        /// </summary>
        public bool Seated { get; private set; }
        public float SeatDropMetres { get; private set; }
        /// The seat he's on, while Seated.
        public SwingSeat SeatedOn { get; private set; }
        /// Lying on his back.
        public bool Lying { get; private set; }
    }
}
