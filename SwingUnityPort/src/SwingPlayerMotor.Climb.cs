using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        /// <summary>
        /// Advances the active arc or lerp by one physics step and finishes it when its time runs
        /// out. A Vault follows the circle around the pivot by distance; a mantle or ledge follows
        /// normalized time over _vaultDuration.
        /// </summary>
        void TickVault(float dt)
        {
            _vaultT += dt;
            if (_arcKind == ArcKind.Vault)
            {
                // The body rides its own arc over the obstacle, placed along the plan by time.
                float t = Mathf.Min(_arcTotal, _arcSpeed * _vaultT);
                // Positive past the pivot, negative before it, so s * s below is the same either
                // side of the pivot.
                float s = t - _arcPivotX;   // along the course, from the pivot
                // d is where the take-off ends and e where the contact ends, both as distances
                // along the course; t below d is approach and t above e is exit.
                float d = _arcPivotX - _arcSpanIn;
                float e = _arcPivotX + _arcSpanOut;
                bool speed = _vaultStyle == VaultStyle.Speed;
                bool hurdle = _vaultStyle == VaultStyle.Hurdle;
                // How far the body leans over the bar depends on the style of the vault.
                float pitchStart   = hurdle ? 8f  : speed ? 8f   : FlightAimSnap;
                float pitchApex    = hurdle ? 18f : speed ? 14f  : 40f;
                float pitchTop     = hurdle ? 28f : speed ? LieRollDeg : 68f;
                float pitchLand    = 6f;
                float rollMax      = speed ? 14f : 0f;
                float rollTail     = speed ? 28f : 0f;
                float tap = 0f;               // the hand hit, speed only
                float handSide = -_arcHandSide;
                // The bell rises over the approach and falls away over the first half unit past e.
                // The Max keeps the divisor from reaching zero when d is zero or negative.
                _arcBell = S01(t / Mathf.Max(StairExitFor, d))
                         * (1f - S01((t - e) / 0.5f));
                float y;
                if (t < d)
                {
                    // take-off: drive into the lip, straighten, and stand on it.
                    float k = S01(t / Mathf.Max(0.05f, d));
                    // Height of the circle at the take-off edge, so the approach ends exactly
                    // where the contact branch begins. The Max(0) guards a span wider than the
                    // radius, which would otherwise take the root of a negative number.
                    float liftTarget = _arcPivotY + Mathf.Sqrt(Mathf.Max(0f, _arcRadius * _arcRadius - _arcSpanIn * _arcSpanIn));
                    y = Mathf.Lerp(_arcStartCoMY, liftTarget, k);
                    _arcPitch = Mathf.Lerp(pitchStart, pitchApex, k);
                    _arcRoll  = handSide * Mathf.Lerp(0f, rollMax, k);
                    _arcReach = 0f;
                    _arcHand = S01(k * 1.5f);
                    _arcPhase = "approach";
                }
                else if (t <= e)
                {
                    // the clear itself, standing on the turning top
                    y = _arcPivotY + Mathf.Sqrt(Mathf.Max(0f, _arcRadius * _arcRadius - s * s));
                    // c is 1 over the pivot and falls toward 0 as the angle nears ArcThetaMax. For
                    // example, at s = 0 the Asin is 0 and c = cos(0) = 1, so pitch reaches
                    // pitchTop there. Both clamps keep Asin and the ratio inside their domains.
                    float c = Mathf.Cos(Mathf.Clamp(Mathf.Asin(Mathf.Clamp(s / _arcRadius, -1f, 1f)) / ArcThetaMax, -1f, 1f) * Mathf.PI * 0.5f);
                    _arcPitch = pitchApex + (pitchTop - pitchApex) * c;
                    _arcRoll  = handSide * (rollMax + (rollTail - rollMax) * c);
                    if (speed)
                    {
                        tap = TapTime * c;      // the hand reaches for the bar
                    }
                    _arcReach = 0f;
                    _arcHand = 1f;
                    _arcPhase = "contact";
                }
                else
                {
                    // landing: set down on the lip with soft knees
                    float l = S01((t - e) / Mathf.Max(0.1f, _arcTotal - e));
                    // Circle height at the outer edge, matching where the contact branch left off,
                    // so the landing does not jump.
                    float exit = _arcPivotY + Mathf.Sqrt(Mathf.Max(0f, _arcRadius * _arcRadius - _arcSpanOut * _arcSpanOut));
                    // The sine adds a bump of up to 0.18 halfway through the landing, at l = 0.5,
                    // and is zero at both ends. The landing therefore starts and ends on the exact
                    // heights.
                    y = Mathf.Lerp(exit, _arcLandCoMY, l) + 0.18f * Mathf.Sin(l * Mathf.PI);
                    _arcPitch = Mathf.Lerp(pitchApex, pitchLand, l);
                    _arcRoll  = handSide * Mathf.Lerp(rollMax, 0f, l);
                    _arcReach = S01(l / 0.6f);
                    // the released hand eases back
                    _arcHand = 1f - S01(l / 0.4f);
                    _arcPhase = "exit";
                }

                // over the obstacle itself the body never dips below its top.
                if (t > _arcFaceX - CourseJumpBuffer
                    && t < _arcFaceX + _arcDepth + CourseJumpBuffer)
                {
                    // This floor applies across the whole obstacle depth plus a buffer on each
                    // side, whatever phase the arc is in.
                    y = Mathf.Max(y, _arcPivotY + CourseExtraReach);
                }

                // planar travel stays straight, offset sideways only by the hand's tap
                Vector3 along = new Vector3(_vaultStart.x, 0f, _vaultStart.z) + _arcDir * t
                              + Vector3.Cross(Vector3.up, _arcDir) * (-_arcHandSide * tap);
                // Everything above works with the centre of mass, so ArcCoM is taken off to place
                // the rigidbody origin.
                _rb.position = new Vector3(along.x, y - ArcCoM, along.z);

                // t is capped at _arcTotal, so this fires on the first step that reaches the end
                // of the course.
                if (t >= _arcTotal) FinishVault();
                return;
            }
            // a runs 0 to 1 over the duration; the Max keeps a zero duration from dividing by
            // zero, and that case finishes on the first tick.
            float a = Mathf.Clamp01(_vaultT / Mathf.Max(0.01f, _vaultDuration));
            float b;
            // A mantle or ledge first lifts the body to the lip, then carries it across onto the top.
            _arcPhase = _vaultWindow ? "window"
                : _arcKind == ArcKind.Mantle ? "mantle" : "ledge";
            if (_arcKind == ArcKind.Mantle || _arcKind == ArcKind.Ledge)
            {
                // The planar fraction at which the body stands before the face, held while it
                // rises to the lip.
                float planStart = Mathf.Clamp01((_arcFaceX - AHoldMax) / Mathf.Max(0.1f, _arcTotal));
                // Three phases in planar progress: ease up to planStart, hold there while lifting,
                // then carry across to the landing.
                if (a < CourseExtraReach) b = S01(a / CourseExtraReach) * planStart;
                else if (a < CourseArcCarry)
                    b = planStart;
                else b = Mathf.Lerp(planStart, 1f, S01((a - CourseArcCarry) / BarSweetAngle));
                // The lip never sits below the start height, so the lift is never a drop.
                float lip = Mathf.Max(_vaultStart.y, _vaultLand.y - AHoldMax);
                float y = a < CourseArcCarry
                    ? Mathf.Lerp(_vaultStart.y, lip, S01((a - 0.08f) / 0.5f))
                    : Mathf.Lerp(lip, _vaultLand.y, S01((a - CourseArcCarry) / StairExitFor))
                      + Mathf.Sin(Mathf.Clamp01((a - CourseArcCarry) / BarSweetAngle) * Mathf.PI) * _vaultHump;
                Vector3 op = Vector3.Lerp(new Vector3(_vaultStart.x, 0f, _vaultStart.z), new Vector3(_vaultLand.x, 0f, _vaultLand.z), b);
                _rb.position = new Vector3(op.x, y, op.z);
            }
            else
            {
                // A plain hop: straight planar lerp with a sine hump of height CourseArcCarry at
                // the midpoint.
                b = a;
                float y = Mathf.Lerp(_vaultStart.y, _vaultLand.y, a)
                    + Mathf.Sin(a * Mathf.PI) * CourseArcCarry;
                Vector3 op = Vector3.Lerp(new Vector3(_vaultStart.x, 0f, _vaultStart.z), new Vector3(_vaultLand.x, 0f, _vaultLand.z), b);
                _rb.position = new Vector3(op.x, y, op.z);
            }

            if (a >= 1f) FinishVault();
        }

        /// <summary>
        /// Collisions are restored and the fall is cleared before any velocity is set, so the exit
        /// velocity applies to a normal body.
        /// </summary>
        void FinishVault()
        {
            RestoreVaultCollisions();
            Vaulting = false;
            ClearFall();
            if (_vaultWindow)
            {
                _vaultWindow = false;
                // A window exit always leaves airborne, pushed outward, and skips the vault combo
                // handling below.
                _rb.linearVelocity = _vaultOutward * StairExitRise + Vector3.up * 0.5f;
                Grounded = false;
                ResetWallChain();
                return;
            }
            if (_arcKind == ArcKind.Vault)
            {
                // A new vault soon after this one chains onto it.
                _vaultChainUntil = Time.time + 1.4f;
                // A flourish that already faces the way the body travels is held as the finisher.
                if (_vaultFlourish && FaceWithin(new Vector3(_vaultCarryVel.x, 0f, _vaultCarryVel.z), out var finisher))
                {
                    // Clearing the flag here keeps the somersault branch below from also firing.
                    _vaultFlourish = false;
                    FreeRunTrace($"VAULT COMBO FINISHER held · {finisher}");
                }
                // Otherwise the flourish somersaults out of the vault.
                if (_vaultFlourish)
                {
                    _vaultFlourish = false;
                    var somer = _vaultCarryVel;
                    // the planar carry flies through the flip; the vertical part is the jump's own
                    somer.y = ActiveJumpVelocity * jumpBoost * 1.05f;
                    _rb.linearVelocity = somer;
                    Grounded = false;
                    _coyote = 0f;
                    _jumpBuffer = 0f;
                    JumpCombo = 2;
                    JumpSerial++;
                    // The same takeoff hold that the wall hops use.
                    _takeoffTimer = 0.26f;
                    ResetWallChain();
                    FreeRunTrace("VAULT COMBO FINISHER · somersault out");
                    return;
                }
            }
            _rb.linearVelocity = _vaultCarryVel;
            // The speed carried in stays with the body, and the landing runs as any other touchdown.
            Grounded = true;
            // A jump pressed during the arc is rebuffered, so it fires on the landing.
            if (_arcJumpQueued)
                _jumpBuffer = CourseAssist ? Mathf.Max(jumpBufferTime, CourseJumpBuffer) : jumpBufferTime;
            _arcJumpQueued = false;
            ResetWallChain();
            FireLandingSquash();
        }

        /// <summary>
        /// Entry checks run in order: permissions, then the dish underside, then a wall probe in
        /// the wished direction.
        /// </summary>
        void TryEnterClimb()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.Climb)) return;
            if (SpeedSetOwnsWalls || ClimbBanned) return;

            // In the air under the dish: a lateral probe misses its underside, so it is tested on its own.
            if (!Grounded && _wallDetachLock <= 0f && SpeedBoost <= 1f && _jumpBuffer <= 0f
                && TryDishContact(out var dishHit))
            {
                ClimbContactPoint = dishHit.point;
                // The dish is entered through the same climb, its normal kept unflattened (underDish),
                // so TickClimb sends it, steeper than 0.6 in y, to the dish crawl.
                EnterClimb(dishHit.normal, seedFromInput: false, underDish: true);
                return;
            }

            // Aiming at a wall climbs it, and so does an ask for the climb from outside.
            bool ridgeNow = SwingApexGiant.ClimbAskNow.sqrMagnitude > 0.5f;
            bool wanting = ridgeNow
                || (InputMagnitude >= CourseJumpBuffer && WishDirection.sqrMagnitude >= 0.01f);
            // A fresh detach or a pending jump blocks the wall probe, so a jump off a wall does
            // not grab it again at once.
            if (_wallDetachLock > 0f || !wanting || _jumpBuffer > 0f) return;

            // Grounded or airborne, the same probe and the same climb once entered.
            Vector3 origin = _rb.position + Vector3.up * (_capsule.height * 0.52f);
            Vector3 probeDir = ridgeNow ? SwingApexGiant.ClimbAskNow : WishDirection.normalized;
            if (!Physics.SphereCast(origin, _capsule.radius * 0.72f, probeDir,
                out var hit, wallProbeDistance, (int)environmentMask, QueryTriggerInteraction.Ignore))
                return;

            // Walls only. A floor that blocks horizontal progress is not one.
            if (Mathf.Abs(hit.normal.y) > 0.38f) return;
            if (IsStairs(hit.collider)) return;      // a stair riser is climbed by stepping, not by this
            if (SwingApexGiant.RefusesFace(hit)) return;
            float facing = Vector3.Dot(probeDir, -hit.normal);
            // On the ground the stick must point well into the wall; in the air a glancing aim is
            // enough.
            float facingNeed = Grounded ? 0.45f : 0.1f;
            if (facing < facingNeed) return;
            if (Grounded && IsDoorwayNotWall(hit, origin, probeDir)) return;   // walk through it, not onto it
            ClimbContactPoint = hit.point;
            EnterClimb(hit.normal, true);
        }

        public bool StoryCling(Vector3 wallPoint, Vector3 wallNormal)
        {
            // The same refusals that block TryEnterClimb, with SpeedBoost added.
            string refusal() => SpeedSetOwnsWalls || ClimbBanned || SpeedBoost > 1f ? $"the set in hand cannot crawl ({SwingAbilityWheel.Current.name})" : null;
            RaycastHit hit = default;
            var aim = wallNormal.sqrMagnitude > 1e-6f ? wallNormal.normalized : Vector3.zero;
            // The first failing reason wins; the SphereCast only runs once every earlier check has
            // passed, and it fills hit.
            string why =
                  _rb == null || _capsule == null ? "no body"
                : !SwingAbilityWheel.WebsEnabled ? $"the set in hand has no lines ({SwingAbilityWheel.Current.name})"
                : refusal() is { } banned ? banned
                : Seated ? "he is seated"
                : aim == Vector3.zero ? "no normal given"
                : !Physics.SphereCast(wallPoint + aim * 1f, _capsule.radius * 0.72f, -aim, out hit, 2f,
                                      (int)environmentMask, QueryTriggerInteraction.Ignore)
                    ? $"no wall within a metre of {wallPoint:0.0}"
                : Mathf.Abs(hit.normal.y) > 0.38f ? $"what is there is not a wall (its normal {hit.normal:0.00})"
                : new Vector3(hit.normal.x, 0f, hit.normal.z).sqrMagnitude < StairExitFor ? "what is there is not a wall"
                : null;
            // On refusal nothing has been changed yet, so false leaves the body as it was.
            if (why != null)
            {
                Debug.Log($"[SWING] way out · StoryCling: no: {why}");
                return false;
            }
            var faceN = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
            // The body is placed against the wall at its own radius, then put into the climb.
            var onto = hit.point + faceN * (_capsule.radius + 0.03f);
            var centre = onto - Vector3.up * (_capsule.height * 0.52f);
            // the body lets go of its lines first.
            var webs = GetComponent<SwingWebSystem>();
            if (webs)
            {
                webs.Release(webs.leftHand);
                webs.Release(webs.rightHand);
            }
            if (tricks) tricks.Clear();          // ... and of any trick in progress
            ResetTraversalState();
            ForgetSafePosition();
            _rb.position = centre;
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            // The transform is set as well as the rigidbody, so the body is already at the wall
            // before the next physics step.
            transform.position = centre;
            ClearFall();
            ClimbContactPoint = hit.point;
            EnterClimb(faceN, seedFromInput: false);
            FaceYaw(Mathf.Atan2(-faceN.x, -faceN.z) * Mathf.Rad2Deg);
            // Success depends on EnterClimb; the return value reports whether the climb actually
            // took.
            Debug.Log($"[SWING] way out · StoryCling: {(Climbing ? $"on the wall at {onto:0.0}, its normal {faceN:0.00}" : "no: put at the wall but the climb did not take")}");
            return Climbing;
        }

        /// <summary>
        /// The result is cached per collider instance id and never invalidated, so renaming or
        /// reparenting later is not seen.
        /// </summary>
        bool IsStairs(Collider c)
        {
            if (c == null) return false;
            var id = c.GetInstanceID();
            if (_stairs.TryGetValue(id, out var cached)) return cached;
            bool stairs = c.GetComponentInParent<SwingNoCrawl>() != null;   // what the map marks wins
            var p = c.transform;
            // Walks the collider and up to two parents. Names of upstairs, downstairs or tower are
            // skipped at that level only, and the walk goes on upward.
            for (int depth = 0; !stairs && p != null && depth < 3; depth++, p = p.parent)
            {
                var n = p.name.ToLowerInvariant();
                if (n.StartsWith("upstairs") || n.StartsWith("downstairs") || n.Contains("tower")) continue;
                stairs = n == "flight" || n.Contains("stair") || n.Contains("steps")
                      || n.Contains("flightwall") || n.Contains("railpost") || n.Contains("handrail");
            }
            _stairs[id] = stairs;
            return stairs;
        }

        /// <summary>Surfaces that are not climbed: anything marked SwingNoVault, and stairs.</summary>
        bool NotAClimb(Collider c)
            => c != null
            && (c.GetComponent<SwingNoVault>() != null || IsStairs(c));

        bool IsDoorwayNotWall(RaycastHit hit, Vector3 origin, Vector3 dir)
        {
            // A door, its leaf, a lift car or a jamb among the hit's nearest parents is walked through.
            var t = hit.collider ? hit.collider.transform : null;
            // Checks the collider and up to three parents; the name matches are case-sensitive.
            for (int depth = 0; t != null && depth < 4; depth++, t = t.parent)
            {
                var n = t.name;
                if (n.Contains("Door") || n.Contains("Leaf")
                    || n.Contains("LiftCar") || n.Contains("Jamb")) return true;
            }
            // The placement lookup uses the body position, not the hit point.
            var hitPos = _rb.position * SourceUnitsPerMetre;   // Unity metres into source units for the placement lookup
            bool tower = SwingApartment.IsInsideTower(hitPos.x, hitPos.y, hitPos.z);
            // Only a low face, or any face inside the tower, can be an opening.
            bool pier = hit.collider && hit.collider.bounds.size.y < 4.5f;
            if (!tower && !pier) return false;
            var right = Vector3.Cross(Vector3.up, dir).normalized;
            float far = wallProbeDistance + 0.9f;
            // Beside the hit, a ray that misses or reaches past the face finds the opening.
            foreach (var offset in new[] { -0.5f, 0.5f })
                if (!Physics.Raycast(origin + right * offset, dir, out var back, far,
                    (int)environmentMask, QueryTriggerInteraction.Ignore)
                    || back.distance > hit.distance + CourseArcCarry) return true;
            return false;
        }

        bool TryDishContact(out RaycastHit hit)
        {
            hit = default;
            var dish = SwingDam.DishUnderside;
            var chest = _rb.position + Vector3.up * (_capsule.height * 0.52f);
            // The chest must be within reach of the dish bounds before the more costly Raycast is
            // made.
            var reach = _capsule.height * AHoldMax + AHoldMax;
            // SqrDistance against the squared reach saves the square root.
            if (dish && dish.bounds.SqrDistance(chest) <= reach * reach
                && dish.Raycast(new Ray(chest, Vector3.up), out hit, reach))
                return hit.normal.y < -0.6f;   // an underside, not a floor that happens to be above
            return false;
        }

        void CrawlOnDish(float dt)
        {
            var face = SwingDam.DishFace;
            var fromTop = Vector3.ProjectOnPlane(_rb.position - SwingDam.LightTop, Vector3.up);
            var outward = fromTop.normalized;
            // At the rim, pushing outward mantles over onto the dish's face.
            if (face && fromTop.magnitude >= 14.65f && fromTop.magnitude <= 15.8f
                && InputMagnitude > CourseCoyote && Vector3.Dot(WishDirection, outward) > BarSweetAngle)
            {
                // With jump held this same step, the rim mantle gives way to the drop below.
                if (!input || !input.JumpPressed)
                {
                    var probe = _rb.position - outward * 1.2f + Vector3.up * 4f;
                    if (face.Raycast(new Ray(probe, Vector3.down), out var top, 4f))
                    {
                        ExitClimb();
                        // The detach lock keeps TryEnterClimb from catching the dish again
                        // mid-mantle.
                        _wallDetachLock = AHoldMax;
                        BeginArc(ArcKind.Mantle, _rb.position, top.point, -outward * 1.5f, CourseJumpBuffer, AHoldMax,
                            top.point + outward * PendulumMinOmega, -outward, top.point.y, 1f, false);
                        return;
                    }
                }
            }
            // Losing the underside, or a jump, drops off it.
            if (!TryDishContact(out var hit) || input && input.JumpPressed)
            {
                var away = ClimbNormal;
                ExitClimb();
                _wallDetachLock = 0.4f;
                // A jump pushes away harder, 4 against 1.5, along the last underside normal.
                _rb.linearVelocity += away * (input && input.JumpPressed ? 4f : 1.5f);
                return;
            }
            ClimbNormal = hit.normal;
            ClimbContactPoint = hit.point;
            var intent = Vector3.ProjectOnPlane(WishDirection, hit.normal).normalized * InputMagnitude;
            ClimbIntent = intent;
            _climbMove = Vector3.MoveTowards(_climbMove, intent, dt * crawlAimResponse);
            ClimbIdle = InputMagnitude < 0.02f;
            _climbTangent = Vector3.Cross(hit.normal, DishBodyUp()).normalized;
            // hold the body at half its height below the underside
            float hold = Mathf.Clamp((hit.distance - _capsule.height * 0.5f) * FlightLeavesGround, -3f, 3f);
            _rb.linearVelocity = Vector3.ProjectOnPlane(_climbMove, hit.normal) * crawlSpeed + Vector3.up * hold;
        }

        Vector3 DishBodyUp()
        {
            // Crawl directions follow the camera, then the transform, then the stored yaw when the
            // forward is near vertical.
            var forward = movementCamera ? movementCamera.transform.forward : transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
                forward = Quaternion.Euler(0f, _facingYaw, 0f) * Vector3.forward;
            return Vector3.ProjectOnPlane(forward, ClimbNormal).normalized;
        }

        void TickClimb(float dt)
        {
            if (Mathf.Abs(ClimbNormal.y) > 0.6f) { CrawlOnDish(dt); return; }
            // The wall itself, fresh each step.
            bool alive = Physics.SphereCast(_rb.position + Vector3.up * (_capsule.height * 0.52f),
                _capsule.radius * CourseArcCarry, -ClimbNormal, out var face,
                wallProbeDistance + BarSweetAngle, (int)environmentMask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(face.normal.y) <= 0.42f;
            // A tip is tried while the wall still holds; once it is lost, a tip and then a roof
            // mantle are tried before grace runs.
            if (TryCaptureTip(useRemembered: false)) return;
            if (!alive)
            {
                if (TryCaptureTip(useRemembered: true)) return;
                if (TryMantleRoof()) return;
                // Forgiveness at the top instead of a vanishing act.
                _climbGrace -= dt;
                if (_climbGrace <= 0f) { ExitClimb(); return; }
            }
            else
            {
                _climbGrace = wallGraceTime;
                ClimbContactPoint = face.point;
                var f = new Vector3(face.normal.x, 0f, face.normal.z).normalized;
                // Near-horizontal hits leave ClimbNormal unchanged, so it is never set from a
                // degenerate flat normal.
                if (f.sqrMagnitude > 0.5f)
                {
                    // A wall that turns under the hand restarts the motion along the new face.
                    if (Vector3.Dot(ClimbNormal, f) < 0.985f)
                        _enteringClimb = true;
                    ClimbNormal = f;
                }
            }

            var horizontal = Vector3.Cross(ClimbNormal, Vector3.up).normalized;
            _climbTangent = horizontal;
            var raw = input ? input.Move : default;
            var rawWish = horizontal * raw.x + Vector3.up * raw.y;
            float rawMag = Mathf.Clamp01(rawWish.magnitude);
            // Diagonal stick input is normalized to unit length and then rescaled to at most 1.
            if (rawMag > 0.001f) rawWish /= rawMag;
            float wished = raw.magnitude;
            float response = wished > 0.02f ? crawlAimResponse : crawlRelease;
            var intent = rawWish * rawMag;
            ClimbIntent = intent;
            if (_enteringClimb)
            {
                // Motion starts where the stick says it should: along the wall.
                _climbMove = intent;
                _enteringClimb = false;
            }
            else _climbMove = Vector3.Lerp(_climbMove, intent, Mathf.Min(1f, dt * response));

            // Gathering on a face holds the body against it and follows the stick for direction.
            if (_wallGather > 0f)
            {
                // dt * SlowSpace is capped at 1, so a long frame lands on the target instead of
                // overshooting.
                float delta = Mathf.Min(1f, dt * SlowSpace);
                float targetSide = Vector3.Dot(_climbMove, horizontal);
                _wallGatherUp += (_climbMove.y - _wallGatherUp) * delta;
                _wallGatherSide += (targetSide - _wallGatherSide) * delta;
                _wallGather = Mathf.Max(0f, _wallGather - dt);
                _climbMove = horizontal * _wallGatherSide + Vector3.up * _wallGatherUp;
                _rb.linearVelocity = Vector3.Lerp(_rb.linearVelocity, Vector3.zero, delta);
                _rb.AddForce(-ClimbNormal * wallStickAcceleration, ForceMode.Acceleration);
                ClimbIdle = true;
                // The hop fires on the step the gather timer runs out.
                if (_wallGather <= 0f) LaunchWallHop();
                return;
            }
            // JUMP during the climb: a keyboard push away from the wall escapes it, otherwise the hop gathers.
            if (input && input.JumpPressed)
            {
                float intoWall = Vector3.Dot(WishDirection, ClimbNormal);
                // A pad jump always gathers; the keyboard escapes unless the stick pushes well
                // into the wall.
                if (!input.PadJumpHeld && InputMagnitude > CourseJumpBuffer && intoWall > -0.25f)
                {
                    LaunchKeyboardWallEscape();
                    return;
                }
                BeginWallGather();
                return;
            }

            var desired = _climbMove;
            float commandedMagnitude = Mathf.Min(1f, desired.magnitude);
            if (commandedMagnitude > 0.0001f) desired /= commandedMagnitude;

            var velocity = Vector3.ProjectOnPlane(_rb.linearVelocity, ClimbNormal);
            float speed = velocity.magnitude;
            // Speed above the drive is kept only along the stick direction, and none of it when
            // the body is near standstill.
            float retainedDot = commandedMagnitude > 0.01f && speed > 0.014792899f
                ? Mathf.Max(0f, Vector3.Dot(desired, velocity / speed)) : 0f;
            float drive = crawlSpeed * commandedMagnitude;
            float inertia = Mathf.Max(0f, speed - drive) * crawlInertiaCarry * retainedDot;
            var velocityGoal = desired * (drive + inertia);
            float lerpAlpha =
                Mathf.Min(1f, dt * (wished > 0.02f ? crawlResponse : crawlRelease));
            _rb.linearVelocity = Vector3.Lerp(velocity, velocityGoal, lerpAlpha);
            ClimbIdle = wished <= 0.02f;

            // constant press against the wall
            _rb.AddForce(-ClimbNormal * wallStickAcceleration, ForceMode.Acceleration);
        }

        void BeginWallGather()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.Gather)) return;
            _wallGatherTotal = Mathf.Max(0.04f, wallGatherTime);
            _wallGather = _wallGatherTotal;
            _wallGatherUp = _climbMove.y;
            _wallGatherSide = Vector3.Dot(_climbMove, _climbTangent);
            _wallGatherPad = input && input.PadJumpHeld;
            var speedNow = Vector3.ProjectOnPlane(_rb.linearVelocity, ClimbNormal);
            // The load reaches 1 at 95 source units per second of speed along the wall.
            _wallGatherLoad = Mathf.Clamp01(speedNow.magnitude * SourceUnitsPerMetre / 95f);
            _jumpBuffer = 0f;
            ClimbIdle = true;   // the wall supports the crouch the gather begins
            _climbMove = Vector3.zero;
        }

        void LaunchWallHop()
        {
            // The combo climbs 0, 1, 2 inside its window and wraps to 0 after 2 or once the window
            // ends; it indexes the tables below.
            WallCombo = _wallComboWindow > 0f && WallCombo < 2 ? WallCombo + 1 : 0;
            JumpCombo = WallCombo;
            float hopUp = _wallGatherUp;
            float hopSide = _wallGatherSide;
            float push = Mathf.Min(1f, new Vector2(hopUp, hopSide).magnitude);
            float distance = Mathf.Max(CourseJumpBuffer, wallJumpDistance);
            float load = Mathf.Clamp01(_wallGatherLoad);
            float pushScale = 1f + load * wallPushInertia;
            // one entry per step of the combo
            float[] sideSpend = { 0.74f, 0.84f, 0.94f };
            float[] upSpend = { 0.92f, BarReleaseMaxWait, RopeReach };
            float[] awayBase = { FlightLeavesGround, FlightAimSnap, FlightLeavesGround };
            float[] awayPush = { 4f, 2f, 2f };
            float[] hopTime = { CourseArcTime, 0.9f, 1f };
            // Side speed is worked in source units, then divided back by SourceUnitsPerMetre for
            // the velocity.
            float side  = hopSide * (crawlSpeed * SourceUnitsPerMetre) * sideSpend[WallCombo] * distance * pushScale;
            float up    = climbJump * (0.52f + Mathf.Max(0f, hopUp) * upSpend[WallCombo])
                                    * Mathf.Sqrt(distance) * wallJumpUp
                                    * (1f + load * CourseJumpBuffer * wallPushInertia);
            float away  = (awayBase[WallCombo] + push * awayPush[WallCombo]) * wallJumpClearance
                        * (1f + load * 0.34f * wallPushInertia);
            var outVel = Vector3.ProjectOnPlane(_rb.linearVelocity, ClimbNormal);
            var side3  = _climbTangent * (side / SourceUnitsPerMetre);
            outVel.x = side3.x;
            outVel.z = side3.z;
            // Up is a floor: a faster climb keeps its own vertical speed.
            outVel.y = Mathf.Max(outVel.y, up);
            outVel += ClimbNormal * (away / SourceUnitsPerMetre);
            _rb.linearVelocity = outVel;
            _wallComboWindow = wallComboTime;
            _wallHop = hopTime[WallCombo];
            _wallHopMax = _wallHop;
            // a hop only counts as a trick once it is a real hop, not a graze against the wall
            _wallTrickCommitted = WallCombo > 0 && hopUp > CourseCoyote;
            // The trick input at the jump picks the spin; without it the body turns away from its lean.
            float trickX = input ? input.Trick.x : 0f;
            // The D-pad wins; otherwise the spin turns against the lean, and left when there is no
            // lean.
            _wallCorkDirection =
                  Mathf.Abs(trickX) > 0.5f ? Mathf.Sign(trickX)
                : Mathf.Abs(hopSide) > 0.001f ? -Mathf.Sign(hopSide)
                : 1f;
            Debug.Log($"[SWING] wall hop · combo {WallCombo}{(WallCombo == 1 && _wallTrickCommitted ? " corkscrew" : WallCombo == 2 && _wallTrickCommitted ? " flip" : "")}" +
                $" · D-pad x {trickX:0} · lean {hopSide:0.00} · turns {(_wallCorkDirection < 0f ? "right" : "left")}");
            WallLaunchSerial++;           // the animation apex rides on this, not on Grounded
            _takeoffTimer = 0.26f;        // stops the wall we jumped FROM cancelling the hop
            _jumpBuffer = 0f;
            _wallGather = 0f;
            _wallGatherTotal = 0f;
            _wallGatherLoad = 0f;
            _climbMove = Vector3.zero;
            // Climbing is cleared directly, without ExitClimb.
            Climbing = false;
            Grounded = false;
        }

        void LaunchKeyboardWallEscape()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.KeyboardEscape))
            {
                // If the escape is refused the hop gathers instead, and if that is refused too the
                // body is kicked off.
                if (!SwingApexGiant.Refuses(SwingApexGiant.Wall.Gather)) { BeginWallGather(); return; }
                ForceWallKickOff(1f);
                return;
            }
            var outward = WishDirection + ClimbNormal * 0.6f;
            outward.y = 0f;
            // Pushing straight into the wall cancels the wish, so the wall normal alone is used.
            if (outward.sqrMagnitude < 0.001f) outward = ClimbNormal;
            outward.Normalize();
            _rb.linearVelocity = outward * (climbJump * 0.95f) + Vector3.up * (climbJump * ArcCoM);
            _jumpBuffer = 0f;
            _takeoffTimer = 0.26f;
            ResetWallChain();
            ExitClimb();
            Grounded = false;
        }

        /// <summary>While airborne after a wall hop: fall, answer the stick, and watch for walls.</summary>
        void TickWallHop(float dt)
        {
            var v = _rb.linearVelocity;

            // The hop is an arc: gravity applies, and falling is faster.
            float g = gravity * (v.y < 0f ? fallMultiplier : 1f);
            v.y = FallStep(v.y, g, dt);

            float lean = input ? input.Move.x : 0f;
            v += _climbTangent * (lean * airAcceleration * dt);

            // Drag acts on the plane only; gravity alone shapes the vertical speed.
            v.x *= Mathf.Max(0f, 1f - airDrag * dt);
            v.z *= Mathf.Max(0f, 1f - airDrag * dt);

            _wallHop = Mathf.Max(0f, _wallHop - dt);
            float age = WallHopAge;
            // Early in the spin the trick input can still turn it the other way.
            if (WallCorkActive && WallCorkProgress < 0.6f && input != null
                && Mathf.Abs(input.Trick.x) > 0.5f
                && Mathf.Sign(input.Trick.x) != _wallCorkDirection)
            {
                _wallCorkDirection = Mathf.Sign(input.Trick.x);
                Debug.Log($"[SWING] wall hop · D-pad {(input.Trick.x < 0f ? "RIGHT" : "LEFT")} at {WallCorkProgress:0.00} of the spin: it turns {(_wallCorkDirection < 0f ? "right (clockwise from above)" : "left")}");
            }
            // After a short moment the body is pushed on away from the wall.
            float lockWay = WallCombo > 0 ? 0.1f : CourseCoyote;
            if (age > lockWay)
            {
                float tip = (WallCombo > 0 ? 105f : LieTiltDeg)
                          * wallJumpRegrab * Mathf.Max(StairExitFor, wallJumpClearance);
                // The push away from the wall grows each frame, because it is applied as an
                // acceleration scaled by dt.
                v -= ClimbNormal * (tip / SourceUnitsPerMetre * dt);
            }

            _rb.linearVelocity = v;

            // Regrab is tried only while the hop lasts; the step where it ends goes straight to
            // EndWallHop.
            if (_wallHop <= 0f) { EndWallHop(); return; }
            TryRegrabWall();
        }
    }
}
