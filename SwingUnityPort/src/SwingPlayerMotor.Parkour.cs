/*
 * Decides and launches the player's free-running moves: vault, mantle, wall run-up, tic-tac, ledge
 * catch (from the air or off a wall run) and auto-leap, plus the hold-to-jump and edge-keeping
 * helpers that reshape horizontal speed. Each Try method first checks SwingApexGiant.Refuses and
 * the motor's state flags, then probes the level with raycasts and sphere or capsule casts against
 * environmentMask, ignoring triggers. A move commits only after its probes pass, in one of three
 * ways: it fills the _arc fields and calls BeginArc, it sets the rigidbody velocity directly, or
 * it arms _jumpBuffer and _coyote for the normal take-off. Shared timers link the moves: WallRunUp
 * opens a _runUpUntil window that ledge catches read for their direction and extra reach.
 * _fwrCooldownUntil, _takeoffTimer and the per-move cooldowns stop a move from firing again at
 * once.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor
    {
        /// <summary>
        /// Starts a vault over a waist-high obstacle by computing an arc from the obstacle's face,
        /// top and depth and handing it to BeginArc. The first rejecting probe returns early, and
        /// most rejections are logged through FreeRunTrace.
        /// </summary>
        private void TryEnterVault()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.Vault)) return;
            // Vaulting is allowed when the ability wheel enables it or when free running is on.
            if (!SwingAbilityWheel.VaultEnabled && !FreeRunning) return;
            if (!Grounded || Climbing || Vaulting || WallHopping || WebWallRunning || Flying) return;
            if (InputMagnitude < 0.5f || WishDirection.sqrMagnitude < 0.01f) return;

            var v = _rb.linearVelocity;
            var horizontal = new Vector3(v.x, 0f, v.z);
            bool fromStanding = false;
            // Free running lowers the speed needed to vault. Below that speed, free running vaults
            // from standing at a fixed 4 m/s along the wish direction, while normal movement
            // refuses.
            float minSpeed = FreeRunning ? 2f : 4f;
            if (horizontal.sqrMagnitude < minSpeed * minSpeed)
            {
                if (!FreeRunning)
                {
                    FreeRunTrace($"too slow to vault · {horizontal.magnitude:0.0} m/s, needs {minSpeed}", log: true);
                    return;
                }
                horizontal = WishDirection.normalized * 4f;
                fromStanding = true;
            }

            // speed is never zero here: it is at least minSpeed, or 4 for a vault from standing,
            // so the division that gives fwd is defined.
            float speed = horizontal.magnitude;
            var fwd = horizontal / speed;
            var origin = _rb.position;

            // The probe distance grows with speed, so a run at 6 m/s reaches 0.6 m further than
            // wallProbeDistance. Obstacles are searched up to 1.95 m above the feet.
            if (!ProbeObstacle(origin, fwd, wallProbeDistance + speed * 0.1f, BarSweetAngle, 1.7f,
                    origin.y + 1.95f,
                    out var hit, out var top, out var depth)) return;
            if (NotAClimb(hit.collider)) { FreeRunTrace($"'{hit.collider.name}' is a rail or a ramp — not a vault", log: true); return; }

            // The glass check covers the face distance, the obstacle's depth and 0.6 m beyond the
            // far side.
            if (SwingApartmentGlass.InTheWay(origin, fwd, hit.distance + depth + 0.6f))
            {
                // A window in front and over the obstacle: no vault through glass.
                FreeRunTrace($"a window over '{hit.collider.name}' — break it and jump, no" +
                             " vault through glass", log: true);
                return;
            }

            // height is measured from the rigidbody position, which these probes treat as foot
            // level. Anything taller than 1.35 m is left to TryEnterMantle.
            float height = top - origin.y;
            if (height < CourseExtraReach || height > 1.35f)
            {
                FreeRunTrace($"'{hit.collider.name}' is {height:0.00} m — outside the vault band 0.35-1.35, trying mantle", log: true);
                return;
            }

            var landingPoint = hit.point + fwd * (depth * 0.5f);
            // Requires 1.4 m of clear space above the middle of the obstacle's top, where the body
            // passes over.
            if (Physics.Raycast(new Vector3(landingPoint.x, top + 0.1f, landingPoint.z),
                    Vector3.up, 1.4f, environmentMask, QueryTriggerInteraction.Ignore))
            {
                FreeRunTrace($"no headroom over '{hit.collider.name}'", log: true);
                return;
            }

            // Vaults chained before _vaultChainUntil cycle VaultCombo through 0, 1, 2 and then
            // back to 0. The second vault in a chain gets 1 and the third gets 2, which also sets
            // the flourish.
            bool combo = Time.time < _vaultChainUntil;
            VaultCombo = combo ? (VaultCombo < 2 ? VaultCombo + 1 : 0) : 0;
            bool deep = depth > 0.6f;
            bool circus = height > 1.05f;
            // Style precedence: any chained vault, a deep obstacle (over 0.6 m) or a tall one
            // (over 1.05 m) is a hurdle. Otherwise a low obstacle taken at 8 m/s or more is a
            // kong, 5 m/s or more is a speed vault, and anything slower falls back to a hurdle.
            _vaultStyle = VaultCombo > 0 || deep || circus ? VaultStyle.Hurdle
                : height <= PendulumMinOmega && speed >= 8f ? VaultStyle.Kong
                : speed >= 5f ? VaultStyle.Speed
                : VaultStyle.Hurdle;
            _vaultFlourish = VaultCombo == 2;
            var tricks = GetComponent<SwingAirTricks>();
            // A speed vault plays a split pose, and its hand goes on the side opposite the pose
            // side. Every other style flips the hand side on each vault.
            if (_vaultStyle == VaultStyle.Speed && tricks != null)
            {
                tricks.StartPoseClip(SwingAirPoseKind.Split, BarSweetAngle);
                _arcHandSide = tricks.PoseSide >= 0f ? -1f : 1f;
            }
            else _arcHandSide = -_arcHandSide;

            // Chained vaults add 6% or 12% to exit speed. Example: 6 m/s at combo 2 gives 6.72
            // m/s, unless that exceeds 1.05 times the sprint speed, where the cap takes over.
            float boost = VaultCombo == 1 ? 1.06f : VaultCombo == 2 ? 1.12f : 1f;
            var exit = horizontal * boost;
            float exitCap = runSpeed * sprintMultiplier * 1.05f;
            if (exit.magnitude > exitCap) exit = exit.normalized * exitCap;

            float sin = Mathf.Clamp(Vector3.Dot(hit.point - origin, fwd), BarSweetAngle, BarSwingQuicken);
            // swingHeight is used as the horizontal carry past the obstacle's far side, not as a
            // height. It scales with speed: 8 m/s gives 2.08 m, clamped to 3.4 m.
            float swingHeight = Mathf.Clamp(speed * 0.26f, PendulumMinOmega, 3.4f);

            // Never swing through or into another surface behind the obstacle:
            // the swing shortens to reach it instead of going through it.
            var sweepFrom = hit.point + fwd * (depth + 0.05f);
            sweepFrom.y = top + 0.6f;
            // The sweep starts just past the far side, 0.6 m above the top. It ignores the
            // obstacle itself and anything with a rigidbody, so only static geometry can shorten
            // the landing.
            if (Physics.SphereCast(sweepFrom, StairExitFor, fwd, out var behind,
                    swingHeight + CourseExtraReach, environmentMask, QueryTriggerInteraction.Ignore)
                && behind.collider != hit.collider && behind.collider.attachedRigidbody == null)
            {
                // Example: a wall 1 m behind the far side leaves a carry of 1 m minus
                // CourseExtraReach. A carry under 0.45 m cancels the vault.
                swingHeight = behind.distance - CourseExtraReach;
                if (swingHeight < 0.45f) { FreeRunTrace($"a wall right behind '{hit.collider.name}' ('{behind.collider.name}') — no vault", log: true); return; }
            }

            var landing = hit.point + fwd * (depth + swingHeight);
            // Looks for the landing floor from just above the top down to 1.5 m below the
            // take-off. When nothing is found, the landing uses the take-off height.
            float ground = Physics.Raycast(
                new Vector3(landing.x, top + BarSweetAngle, landing.z),
                Vector3.down, out var g, top + BarSweetAngle - (origin.y - 1.5f),
                    environmentMask, QueryTriggerInteraction.Ignore)
                ? g.point.y : origin.y;
            // The landing is never placed more than 0.5 m below the take-off, even when the floor
            // found is lower.
            ground = Mathf.Max(ground, origin.y - 0.5f);

            // flat is the horizontal take-off-to-landing distance. It is both the arc's total
            // length and the basis for its duration.
            float flat = Vector3.Distance(
                new Vector3(origin.x, 0f, origin.z),
                new Vector3(landing.x, 0f, landing.z));

            IgnoreVaultFootprint(hit.point, fwd, depth, origin.y, top);

            // The pivot sits at half the obstacle's depth, limited to CourseCoyote from the face.
            // Kong and speed vaults then shift it 0.45 m back toward the runner.
            var pivot = hit.point + fwd * Mathf.Min(depth * 0.5f, CourseCoyote);
            _arcDir = fwd;
            _arcFaceX = sin;
            _arcDepth = depth;
            _arcPivotX = Vector3.Dot(pivot - origin, fwd)
                - (_vaultStyle == VaultStyle.Hurdle ? 0f : 0.45f);
            _arcPivotY = top;
            _arcRadius = _vaultStyle == VaultStyle.Hurdle ? 0.5f
                : _vaultStyle == VaultStyle.Speed ? 0.42f : 0.65f;
            _arcSpanOut = _arcRadius * Mathf.Sin(ArcThetaMax);
            _arcSpanIn = Mathf.Clamp(_arcPivotX - CourseExtraReach, StairExitFor, _arcSpanOut);
            _arcTotal = flat;
            // Because _arcSpeed is at least flat / PendulumMinOmega, the duration passed to
            // BeginArc (flat / _arcSpeed) never exceeds PendulumMinOmega, however slow the exit.
            _arcSpeed = Mathf.Max(exit.magnitude, flat / PendulumMinOmega);
            _arcStartCoMY = origin.y + ArcCoM;
            _arcLandCoMY = ground + ArcCoM;
            _arcObstacle = hit.collider.name;
            _arcObstacleH = height;
            _arcEntrySpeed = speed;
            BeginArc(ArcKind.Vault, origin,
                new Vector3(landing.x, ground, landing.z),
                exit, 0f, flat / _arcSpeed, hit.point, fwd, top, depth, false);
            _takeoffTimer = CourseJumpBuffer;

            // A speed vault plants one hand on the obstacle top, to the side of the pivot.
            if (_vaultStyle == VaultStyle.Speed)
            {
                // Cross(up, fwd) is the runner's right in Unity's left-handed frame. A hand side
                // of +1 plants right of the pivot, and both hand targets share that single point.
                var outward = Vector3.Cross(Vector3.up, fwd);
                var hand = pivot + outward * (_arcHandSide * CourseExtraReach);
                hand.y = top + 0.02f;
                _arcHandR = _arcHandL = hand;
            }
            FlowBeat(_vaultStyle == VaultStyle.Hurdle ? "hurdle"
                : _vaultStyle == VaultStyle.Speed ? "speed vault"
                : _vaultFlourish ? "kong flip" : "kong");
            FreeRunTrace(
                $"VAULT {(fromStanding ? "from standing, " : "")}" +
                $"{(_vaultStyle == VaultStyle.Hurdle ? "hurdle" : _vaultStyle == VaultStyle.Speed ? "speed" : _vaultFlourish ? "kong+flip" : "kong")}" +
                $" x{VaultCombo + 1} '{hit.collider.name}' · {height:0.00} m, {depth:0.00} m deep, " +
                $"in {_vaultDuration:0.00} s, {exit.magnitude:0.0} m/s out", log: false);
        }

        /// <summary>
        /// Starts a mantle onto a top between 1.35 m and mantleMaxHeight. Taller walls within the
        /// run-up ceiling are handed to WallRunUp instead.
        /// </summary>
        private void TryEnterMantle()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.Mantle)) return;
            // Mantling belongs to free running only.
            if (!FreeRunning) return;
            if (!Grounded || Climbing || Vaulting || WallHopping || WebWallRunning || Flying) return;
            if (InputMagnitude < 0.4f || WishDirection.sqrMagnitude < 0.01f) return;

            var v = _rb.linearVelocity;
            var horizontal = new Vector3(v.x, 0f, v.z);
            // Below 1.5 m/s the mantle acts as if running at 4 m/s along the wish direction, which
            // keeps fwd defined.
            bool stationary = horizontal.sqrMagnitude < 1.5f * 1.5f;
            if (stationary) horizontal = WishDirection.normalized * 4f;

            float speed = horizontal.magnitude;
            var fwd = horizontal / speed;
            var origin = _rb.position;

            if (SwingApartmentGlass.InTheWay(origin, fwd, StairExitRise)) return;

            // Sprinting at BigRunUpSpeed or more, or holding a committed jump (_aCommitted),
            // raises both the probe ceiling and the height a run-up accepts.
            float probe = speed >= BigRunUpSpeed || _aCommitted
                ? runUpBigMaxHeight : runUpMaxHeight;
            if (!ProbeObstacle(origin, fwd, wallProbeDistance + speed * 0.08f, 0.5f, 2.3f,
                    origin.y + probe + BarSweetAngle,
                    out var hit, out var top, out var climb))
            {
                FreeRunTrace("nothing within reach of the chest probe", log: true);
                return;
            }
            if (NotAClimb(hit.collider)) return;

            float height = top - origin.y;
            // Up to 1.35 m is the vault's band.
            if (height <= 1.35f) return;
            if (height > mantleMaxHeight)
            {
                var wider = speed >= BigRunUpSpeed || _aCommitted;
                // A run-up needs at least 4.5 m/s or a standing start. A run between those speeds
                // is refused with a trace.
                if (height <= (wider ? runUpBigMaxHeight : runUpMaxHeight)
                    && (speed >= 4.5f || stationary))
                { WallRunUp(hit, fwd, height); return; }
                FreeRunTrace($"'{hit.collider.name}' is {height:0.00} m — past the run-up ceiling {(wider ? runUpBigMaxHeight : runUpMaxHeight)}" +
                             (speed < BigRunUpSpeed ? $" (sprint for {runUpBigMaxHeight})" : ""), log: true);
                return;
            }

            // The ledge point sits a capsule radius plus BarSweetAngle past the face, where the
            // body will stand.
            var ledge = hit.point + fwd * (_capsule.radius + BarSweetAngle);

            // Needs 90% of the capsule height clear above the ledge point, so the body fits once
            // on top.
            if (Physics.Raycast(new Vector3(ledge.x, top + 0.1f, ledge.z),
                    Vector3.up, _capsule.height * 0.9f, environmentMask, QueryTriggerInteraction.Ignore))
            {
                FreeRunTrace($"no headroom on top of '{hit.collider.name}'", log: true);
                return;
            }

            // The top must be a floor within CourseCoyote of the probed top height. Otherwise the
            // probe only grazed a thin edge, and the top counts as too narrow.
            if (!Physics.Raycast(new Vector3(ledge.x, top + CourseExtraReach, ledge.z),
                    Vector3.down, out var ground, CourseArcCarry, environmentMask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(ground.point.y - top) > CourseCoyote)
            {
                FreeRunTrace($"'{hit.collider.name}' at {height:0.00} m is too narrow on top to stand on", log: true);
                return;
            }

            IgnoreVaultFootprint(hit.point, fwd, 0.6f, origin.y, top);

            _arcObstacle = hit.collider.name;
            _arcObstacleH = height;
            _arcEntrySpeed = speed;
            _arcDir = fwd;
            // mix runs from 0 at 1.35 m to 1 at mantleMaxHeight, so the duration goes from 0.45 s
            // up to CourseArcTime as the wall gets taller.
            var mix = Mathf.InverseLerp(1.35f, mantleMaxHeight, height);
            BeginArc(ArcKind.Mantle, origin,
                new Vector3(ledge.x, top, ledge.z) + fwd * StairExitFor,
                horizontal * (CourseAssist ? CourseArcCarry : 0.5f),
                CourseCoyote,
                Mathf.Lerp(0.45f, CourseArcTime, mix)
                    * (CourseAssist ? CourseArcTime : 1f),
                hit.point, fwd, top, climb, false);
            FlowBeat("mantle");
            FreeRunTrace($"MANTLE '{hit.collider.name}' · {height:0.00} m in {_vaultDuration:0.00} s", log: false);
        }

        /// <summary>
        /// Launches straight up the wall face, with no arc, so that the peak lands about 1.8 m
        /// below the wall top. A ledge catch during the following 1.2 s window finishes the climb.
        /// </summary>
        private void WallRunUp(RaycastHit hit, Vector3 dir, float h)
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.RunUp)) return;
            // Example: a 3 m wall gives an apex of 1.2 m. Walls of 2.4 m or less still get the 0.6
            // m minimum.
            var apex = Mathf.Max(0.6f, h - 1.8f);
            // No run-up when something overhead is in the way of the rise.
            if (Physics.SphereCast(
                    _rb.position + Vector3.up * (_capsule.height * 0.5f),
                    _capsule.radius * 0.9f, Vector3.up,
                    out var over, apex + _capsule.height,
                    environmentMask, QueryTriggerInteraction.Ignore))
            {
                FreeRunTrace($"no run-up at '{hit.collider.name}': '{over.collider.name}' over him {over.distance:0.0} m up", log: true);
                return;
            }

            var v = _rb.linearVelocity;
            var horizontal = new Vector3(v.x, 0f, v.z);
            var along = Mathf.Min(horizontal.magnitude, StairExitRise);

            // sqrt(2·g·apex) is the ballistic take-off speed that reaches exactly apex height
            // under gravity. Forward speed is kept but capped at StairExitRise.
            v = dir * along + Vector3.up * Mathf.Sqrt(2f * gravity * apex);
            _rb.linearVelocity = v;

            // Clearing the ground, coyote, buffer and committed-hold state stops the normal jump
            // path from firing on top of this launch.
            Grounded = false;
            _coyote = 0f;
            _jumpBuffer = 0f;
            _aCommitted = false;
            _aHold = 0f;
            _takeoffTimer = 0.26f;
            _fwrCooldownUntil = Time.time + 0.6f;

            // TryEnterLedgeCatch steers along _runUpDir, and TryLedgeCatchToward lengthens its
            // cast, while Time.time is before _runUpUntil.
            _runUpDir = dir;
            _runUpUntil = Time.time + 1.2f;

            FlowBeat("wall run-up");
            FreeRunTrace($"WALL RUN-UP '{hit.collider.name}' · {h:0.00} m, launching {v.y:0.0} m/s", log: false);
        }

        /// <summary>
        /// Kicks off a wall ahead while airborne on a buffered jump press, reflecting the heading
        /// off the wall and relaunching upward. TicTacChain counts consecutive kicks until the
        /// player lands.
        /// </summary>
        private void TryTicTac()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.TicTac)) return;
            // On the ground the press is an ordinary take-off.
            if (Grounded)
            {
                TicTacChain = 0;
                return;
            }
            if (!FreeRunning || Vaulting || Climbing || BarHanging || FreeWallRunning
                || WallHopping || WebWallRunning || Flying || Seated) return;
            // The press must still be buffered, coyote time must have run out so that it is not a
            // ground jump, and the tic-tac cooldown must be over.
            if (_jumpBuffer <= 0f || _coyote > 0f || Time.time < _ticTacCooldownUntil) return;

            var v = _rb.linearVelocity;
            var flat = new Vector3(v.x, 0f, v.z);
            float speed = flat.magnitude;
            // Nearly standing still: kick off along the way he is facing.
            Vector3 fwd;
            if (speed > 1.5f) fwd = flat / speed;
            else
            {
                // The yaw is in degrees, with 0 facing +z, so sin and cos give the x and z of the
                // facing.
                float yaw = _facingYaw * Mathf.Deg2Rad;
                fwd = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            }

            var origin = _rb.position;
            float reach = CourseArcTime + speed * StepEaseTime;
            // The capsule spans ArcCoM to 1.45 m above the feet and reaches further at higher
            // speed.
            if (!Physics.CapsuleCast(origin + Vector3.up * ArcCoM,
                    origin + Vector3.up * 1.45f, StairExitFor,
                    fwd, out var hit, reach,
                    environmentMask, QueryTriggerInteraction.Ignore)) return;

            var normal = new Vector3(hit.normal.x, 0f, hit.normal.z);
            // Only a near-vertical surface is a wall to kick off.
            if (hit.point == Vector3.zero || Mathf.Abs(hit.normal.y) > 0.4f
                || normal.sqrMagnitude < 0.5f) return;
            normal.Normalize();
            // The heading must point into the wall by at least StairExitFor in cosine. Grazing
            // passes are refused.
            if (Vector3.Dot(fwd, -normal) < StairExitFor)
            {
                FreeRunTrace($"tic-tac: '{hit.collider.name}' is too glancing to kick", log: true);
                return;
            }

            // The reflected heading gets an extra push away from the wall before normalising, so
            // the kick leaves at a wider angle than a pure mirror.
            var reflected = Vector3.Reflect(fwd, normal) + normal * CourseExtraReach;
            reflected.Normalize();

            // Exit speed is 90% of the incoming speed, at least 3.5 m/s, and at most the sprint
            // speed times FlowSpeedBonus.
            float exitSpeed = Mathf.Clamp(speed * 0.9f, 3.5f, runSpeed * sprintMultiplier * FlowSpeedBonus);

            // Upward speed is a scaled jump plus a share of any upward speed already held. A
            // falling player gets no extra.
            float vy = ActiveJumpVelocity * jumpBoost * PendulumMinOmega
                + Mathf.Max(0f, v.y) * StairExitFor;

            _rb.linearVelocity = reflected * exitSpeed + Vector3.up * vy;
            _facingYaw = Mathf.Atan2(reflected.x, reflected.z) * Mathf.Rad2Deg;
            TicTacNormal = normal;
            // TicTacSide is +1 when the wall lies to the right of the incoming heading and -1 when
            // it lies to the left.
            TicTacSide = Vector3.Dot(Vector3.Cross(Vector3.up, fwd), -normal) >= 0f ? 1f : -1f;

            TicTacChain++;
            _ticTacAt = Time.time;
            // The tic-tac cooldown blocks an immediate second kick, and the wall-run cooldown is
            // pushed at least BarSweetAngle ahead.
            _ticTacCooldownUntil = Time.time + TapTime;
            _fwrCooldownUntil = Mathf.Max(_fwrCooldownUntil, Time.time + BarSweetAngle);
            _jumpBuffer = 0f;
            _coyote = 0f;
            _takeoffTimer = 0.26f;
            ResetWallChain();
            var tricks = GetComponent<SwingAirTricks>();
            if (tricks != null) tricks.StartPoseClip(SwingAirPoseKind.Split, 0.26f);
            FlowBeat("tic-tac");
            FreeRunTrace($"TIC-TAC off '{hit.collider.name}' · {exitSpeed:0.0} m/s out, {vy:0.0} m/s up" +
                         (TicTacChain > 1 ? $", {TicTacChain} in a row" : ""), log: false);
        }

        /// <summary>
        /// Airborne entry to the ledge catch: it picks a direction and a clamped horizontal carry,
        /// then calls TryLedgeCatchToward.
        /// </summary>
        private void TryEnterLedgeCatch()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.LedgeCatch)) return;
            if (!FreeRunning || Grounded || Vaulting || Climbing || BarHanging || FreeWallRunning || WallHopping) return;
            var v = _rb.linearVelocity;
            if (v.y > 3f) return;  // already flying up; a pull-up arc here would fight it

            var horizontal = new Vector3(v.x, 0f, v.z);
            // Direction priority: the run-up direction during its window, then the horizontal
            // velocity if fast enough, then the stick.
            var dir = Time.time < _runUpUntil ? _runUpDir
                : horizontal.sqrMagnitude > StairExitFor ? horizontal.normalized
                : WishDirection;
            if (dir.sqrMagnitude < 0.01f) return;

            // Carry is a share of horizontal speed, capped and floored. Without assist, 12 m/s
            // gives 6 and is capped to 5. 2 m/s gives 1 and is replaced by 3 along dir, which can
            // also change the carry's direction.
            var carry = horizontal * (CourseAssist ? CourseArcCarry : 0.5f);
            float carryCap = CourseAssist ? 7f : 5f;
            float carryFloor = CourseAssist ? 4f : 3f;
            if (carry.magnitude > carryCap) carry = carry.normalized * carryCap;
            if (carry.magnitude < carryFloor) carry = dir * carryFloor;
            TryLedgeCatchToward(dir, carry, horizontal.magnitude, "LEDGE CATCH", "ledge catch");
        }

        /// <summary>
        /// A short pull-up onto whatever level top lies inside reach in the given
        /// direction, used both from the air and from a wall run.
        /// </summary>
        private bool TryLedgeCatchToward(Vector3 dir, Vector3 carry, float entrySpeed, string what, string beat)
        {
            // Returns true only after BeginArc has started a Ledge arc. Each failing probe returns
            // false with no state changed.
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.LedgeCatch)) return false;
            var root = _rb.position;
            float footY = CourseAssist ? ArcCoM : 1f;
            float chest = CourseAssist ? 2.45f : SpaceGrip;
            float reach = CourseAssist ? 2.45f : 2.25f;
            // Sweeps a thin capsule from foot level to chest height toward dir. The sweep reaches
            // further while a wall run-up window is open.
            if (!Physics.CapsuleCast(
                    root + Vector3.up * (footY + CourseJumpBuffer),
                    root + Vector3.up * (chest - CourseJumpBuffer),
                    CourseJumpBuffer, dir, out var hit, (CourseAssist ? 1.05f : CourseArcCarry)
                        + (Time.time < _runUpUntil ? CourseExtraReach : 0f),
                    environmentMask, QueryTriggerInteraction.Ignore)) return false;
            // Only near-vertical faces count, those with |normal.y| of 0.5 or less.
            if (hit.point == Vector3.zero || Mathf.Abs(hit.normal.y) > 0.5f) return false;

            float gripY = root.y + reach + CourseJumpBuffer;
            // This uses the whole collider's bounds top, so a low step on a collider that is tall
            // anywhere else is refused.
            if (hit.collider.bounds.max.y >= gripY) return false;  // the wall is too tall to catch onto

            // Drops a small sphere just inside the face, from grip height down to 0.5 m above the
            // feet. The first surface it meets is the ledge top.
            if (!Physics.SphereCast(
                    new Vector3(hit.point.x, gripY, hit.point.z) + dir * 0.05f, 0.1f,
                    Vector3.down, out var top, gripY - (root.y + 0.5f),
                    environmentMask, QueryTriggerInteraction.Ignore)) return false;
            float ledgeY = top.point.y;
            float height = ledgeY - root.y;
            if (height > reach || height < 0.5f) return false;

            var ledge = hit.point + dir * (_capsule.radius + BarSweetAngle);
            // The same headroom and standing-surface checks as the mantle, applied at the found
            // ledge height.
            if (Physics.Raycast(new Vector3(ledge.x, ledgeY + 0.1f, ledge.z),
                    Vector3.up, _capsule.height * 0.9f, environmentMask, QueryTriggerInteraction.Ignore)) return false;

            if (!Physics.Raycast(new Vector3(ledge.x, ledgeY + CourseExtraReach, ledge.z),
                    Vector3.down, out var ground, CourseArcCarry, environmentMask, QueryTriggerInteraction.Ignore)
                || Mathf.Abs(ground.point.y - ledgeY) > CourseCoyote) return false;

            IgnoreVaultFootprint(hit.point, dir, 0.6f, root.y, ledgeY);
            _arcObstacle = hit.collider.name;
            _arcObstacleH = height;
            _arcEntrySpeed = entrySpeed;
            _arcDir = dir;
            // Duration grows with height: a 0.5 m ledge takes CourseExtraReach, and a 2.25 m ledge
            // takes 0.65 s, stretched by CourseArcTime with assist.
            BeginArc(ArcKind.Ledge, root, new Vector3(ledge.x, ledgeY, ledge.z) + dir * CourseJumpBuffer,
                carry, CourseCoyote,
                Mathf.Lerp(CourseExtraReach, 0.65f, Mathf.InverseLerp(0.5f, 2.25f, height))
                    * (CourseAssist ? CourseArcTime : 1f),
                hit.point, dir, ledgeY, 0.6f, false);
            FlowBeat(beat);
            FreeRunTrace($"{what} '{hit.collider.name}' · top {height:0.00} m above his feet", log: false);
            return true;
        }

        /// <summary>
        /// Up while he is running the wall: if the wall top is within a
        /// one-hand pull-up's reach, climb onto it and end the wall run.
        /// </summary>
        private bool TryWallRunClimbUp()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.FreeWallRun)) return false;
            var horizontal = -_fwrNormal * StairExitRise
                + _fwrAlong * Mathf.Min(_fwrAlongNow * 0.4f, StairExitRise);
            if (!TryLedgeCatchToward(-_fwrNormal, horizontal, _fwrAlongNow, "WALL RUN CLIMB-UP", "wall run climb-up"))
                return false;
            // The wall run ends only when the catch succeeded. The cooldown keeps it from
            // restarting during the pull-up.
            FreeWallRunning = false;
            _fwrCooldownUntil = Time.time + 0.4f;
            return true;
        }

        /// <summary>
        /// At a floor edge while running, finds the lowest jump in steps that still lands, and arms
        /// it through the jump buffer and coyote timers rather than setting velocity here.
        /// </summary>
        private void TryAutoLeap()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.AutoLeap)) return;
            // Auto-leap is the free-running momentum move.
            if (!FreeRunning || !Grounded || Vaulting || Climbing || Seated) return;
            if (Time.time < _leapCooldownUntil || _jumpBuffer > 0f) return;

            var v = _rb.linearVelocity;
            var horizontal = new Vector3(v.x, 0f, v.z);
            float speed = horizontal.magnitude;
            if (speed < 4f) return;

            var dir = horizontal / speed;
            // The stick must be pushed at least halfway and point within about 60° of the run.
            if (InputMagnitude < 0.5f || Vector3.Dot(WishDirection, dir) < 0.5f) return;

            var origin = _rb.position;
            // head is how far ahead to look for the edge: speed times LieHipsOverSeat, kept
            // between 0.6 and 1.4 m. Floor within 0.5 m below the feet there means there is no
            // edge yet.
            float head = Mathf.Clamp(speed * LieHipsOverSeat, 0.6f, 1.4f);
            if (Physics.Raycast(origin + dir * head + Vector3.up * 0.5f,
                    Vector3.down, 1f, environmentMask, QueryTriggerInteraction.Ignore)) return;

            // With no ability, the full leap is scaled by the first combo jump height.
            float full = ActiveJumpVelocity * jumpBoost * (SwingAbilityWheel.NoAbility ? baseComboJumpHeight[0] : 1f);

            // Shortest hop that still lands somewhere.
            var steps = new[] { 0.45f, 0.65f, ArcCoM, 1f };
            // steps is ordered smallest first, so the first fraction that LeapLands accepts is the
            // shortest hop that reaches something. _leapScale records it for the take-off.
            for (int i = 0; i < steps.Length; i++)
            {
                if (!LeapLands(origin, dir, speed, full * steps[i], head, out var onto)) continue;

                _comboWindow = 0f;
                _leapScale = steps[i];
                _jumpBuffer = jumpBufferTime;
                _coyote = coyoteTime;
                _leapCooldownUntil = Time.time + 0.5f;
                FlowBeat(steps[i] < 0.6f ? "hop" : "leap");
                FreeRunTrace(
                    $"{(steps[i] < 0.6f ? "HOP" : steps[i] < 1f ? "LEAP" : "FULL LEAP")} off the edge at {speed:0.0} m/s onto {onto}",
                    log: false);
                return;
            }
            FreeRunTrace("edge ahead, nothing to leap to", log: true);
        }

        /// <summary>
        /// Does a jump at vy, taken at this speed past the edge, come down on a
        /// floor or reach a ledge it can catch?
        /// </summary>
        private bool LeapLands(Vector3 root, Vector3 dir, float speed, float vy, float edge, out string onto)
        {
            onto = null;
            for (float t = 0.1f; t <= 1.5f; t += 0.05f)
            {
                float y = vy * t - 0.5f * gravity * t * t;
                if (y < -3.2f) break;

                float d = speed * t;
                if (d < edge + BarSweetAngle) continue;  // still over the block he left

                var queryAt = root + dir * d + Vector3.up * y;
                // A floor counts within 0.45 m above or below the path point, and its normal.y
                // must exceed CourseArcCarry, so steep slopes do not count.
                if (Physics.Raycast(queryAt + Vector3.up * 0.45f,
                        Vector3.down, out var floor, 0.9f, environmentMask, QueryTriggerInteraction.Ignore)
                    && floor.normal.y > CourseArcCarry)
                {
                    onto = floor.collider.name;
                    return true;
                }

                // Ledges are checked only once vertical speed has dropped to 3 m/s or below,
                // matching the limit in TryEnterLedgeCatch.
                if (vy - gravity * t > 3f) continue;
                if (!Physics.Raycast(queryAt + Vector3.up * 1.5f, dir,
                        out var step, speed * 0.08f + 0.5f, environmentMask, QueryTriggerInteraction.Ignore)) continue;
                if (Mathf.Abs(step.normal.y) >= 0.5f) continue;

                // A wall ahead at chest height counts when its collider top is between 0.5 and
                // 2.25 m above the path point. This is the same height band TryLedgeCatchToward
                // accepts.
                float apex = step.collider.bounds.max.y - queryAt.y;
                if (apex >= 0.5f && apex <= 2.25f)
                {
                    onto = $"{step.collider.name} (ledge)";
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the jump buffered while the player runs toward a move or an edge, for up to
        /// AHoldMax. _aCommitted marks that a course move lies ahead, and TryEnterMantle reads it.
        /// </summary>
        private bool HoldJumpForMove(Vector3 horizontal, float dt)
        {
            float speed = horizontal.magnitude;
            // This resets and returns false when free running is off, when speed is under 2 m/s,
            // or when the hold has outlasted AHoldMax.
            if (!FreeRunning || speed < 2f || _aHold > AHoldMax) { _aHold = 0f; _aCommitted = false; return false; }
            var dir = horizontal / speed;

            // The look-ahead grows with speed: 6 m/s reaches 3.6 m, and 9.5 m/s or more reaches
            // the 5 m cap.
            float reach = Mathf.Min(5f, 1.2f + speed * 0.4f);

            var course = PeekAhead(reach, out _, out _, out _);
            if (course != AheadMove.None)
            {
                _aCommitted = true;
                return Hold(dt);
            }

            float floorEnd = FloorEndsAt(dir, reach);
            // When the floor reaches past the look-ahead, there is nothing to prepare for, so the
            // hold and the commitment are both cleared.
            if (floorEnd < 0f) { _aHold = 0f; _aCommitted = false; return false; }
            // An edge closer than a capsule radius plus StairExitFor plus two frames of travel
            // clears the hold but keeps _aCommitted, and returns false.
            if (floorEnd <= _capsule.radius + StairExitFor + horizontal.magnitude * dt * 2f)
            {
                _aHold = 0f;
                return false;
            }
            return Hold(dt);
        }

        /// <summary>Arms the take-off by keeping the jump buffered.</summary>
        private bool Hold(float dt)
        {
            _aHold += dt;
            // Keeping the buffer at two frames or more means it cannot expire between calls while
            // the hold lasts.
            _jumpBuffer = Mathf.Max(_jumpBuffer, dt * 2f);
            return true;
        }

        /// <summary>
        /// Samples the floor every StairExitFor from BarSweetAngle up to reach. Returns the first
        /// distance where nothing lies within BarSwingQuicken below a point 0.4 m above the feet,
        /// or -1 if the floor continues.
        /// </summary>
        private float FloorEndsAt(Vector3 dir, float reach)
        {
            var root = _rb.position;
            for (float d = BarSweetAngle; d <= reach; d += StairExitFor)
            {
                if (!Physics.Raycast(
                        root + dir * d + Vector3.up * 0.4f,
                        Vector3.down, BarSwingQuicken, environmentMask, QueryTriggerInteraction.Ignore))
                    return d;
            }
            return -1f;
        }

        /// <summary>
        /// Turns away any speed that would carry him over a deadly drop, unless
        /// there is something ahead to grab.
        /// </summary>
        private Vector3 EdgeHold(Vector3 horizontal, float dt)
        {
            float speed = horizontal.magnitude;
            // Slow movement, or a jump already buffered, leaves the speed untouched.
            if (speed < CourseJumpBuffer || _jumpBuffer > 0f) return horizontal;

            var dir = horizontal / speed;
            var root = _rb.position;

            // The drop check looks a capsule radius plus CourseCoyote plus three frames of travel
            // ahead.
            float ahead = _capsule.radius + CourseCoyote + speed * dt * 3f;
            if (!DeadlyDropAhead(root, dir, ahead)) return horizontal;

            if (GrabAhead(root, dir)) return horizontal;

            // Try directions alternating left and right of his heading.
            for (int i = 1; i <= 10; i++)
            {
                // Integer division pairs the tries: i = 1, 2, 3, 4 give angles of +1, -1, +2 and
                // -2 times FirstPersonShoulderLock. The turn therefore widens while alternating
                // sides, over ten tries.
                float angle = (i + 1) / 2 * FirstPersonShoulderLock * (i % 2 == 0 ? -1f : 1f);
                var d = Quaternion.Euler(0f, angle, 0f) * dir;
                if (DeadlyDropAhead(root, d, ahead)) continue;
                // The first safe direction keeps only the speed component along the old heading.
                // Example: a 30° turn at 6 m/s leaves about 5.2 m/s.
                return d * (speed * Mathf.Cos(angle * Mathf.Deg2Rad));
            }

            // With no safe direction, horizontal movement stops completely.
            FreeRunTrace("EDGE HELD · a drop past 5.5 m, nothing to land on, nothing to grab", log: true);
            return Vector3.zero;
        }

        private bool DeadlyDropAhead(Vector3 root, Vector3 dir, float ahead)
        {
            // The ray starts 0.4 m up and is 2.9 m long, so a drop counts as deadly when there is
            // no floor within 2.5 m below the feet.
            return !Physics.Raycast(
                root + dir * ahead + Vector3.up * 0.4f,
                Vector3.down,
                2.9f,
                environmentMask, QueryTriggerInteraction.Ignore);
        }
    }
}
