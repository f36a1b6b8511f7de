using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The motor's free-run state and its flow, the vault arc and its read-outs, roll, hang (rope
    /// and wire), seating, fall and safe-spot bookkeeping, and the wall-run views the camera and
    /// telemetry read.
    /// </summary>
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        /// <summary>Fired on every touchdown: the motor, the drop speed, and whether it was taken soft.</summary>
        public static event Action<SwingPlayerMotor, float, bool> Landed;

        // ------------------------------------------------------------ states

        public bool Rolling { get; private set; }
        public bool BarHanging { get; private set; }
        public bool FreeWallRunning { get; private set; }
        public Vector3 FreeWallRunNormal => _fwrNormal;
        public Vector3 WebRunNormal { get; private set; }
        public int VaultCombo { get; private set; }
        public VaultStyle CurrentVaultStyle => _vaultStyle;
        public int TicTacChain { get; private set; }
        public Vector3 TicTacNormal { get; private set; }
        public float TicTacSide { get; private set; }

        /// <summary>Free running: the ability is his and the free-run trigger is held.</summary>
        public bool FreeRunning => SwingAbilityWheel.FreeRunEnabled && input != null && input.FreeRunHeld;

        /// <summary>The course helps him (longer reach, buffers, slower arcs) while a course run is on.</summary>
        public bool CourseAssist => SwingCourseMission.Running;

        /// <summary>The speed set's multiplier; above 1 while super speed is in hand.</summary>
        public float SpeedBoost => SwingAbilityWheel.SpeedMultiplier;

        public float ActiveRunSpeed => runSpeed * SpeedBoost;
        public float ActiveWalkSpeed => walkSpeed * SpeedBoost;
        public float ActiveAirAcceleration => airAcceleration * SpeedBoost;

        /// <summary>Take-off speed of the set in hand: the plain man's own, the gunner's, or the full one.</summary>
        public float ActiveJumpVelocity => SwingAbilityWheel.NoAbility ? baseJumpVelocity
            : SwingAbilityWheel.GunnerEnabled ? gunnerJumpVelocity : jumpVelocity;

        /// <summary>Set while a bridge-gap launch carries him.</summary>
        public bool CrossingBridgeGap => bridgeLaunch;

        /// <summary>Length of the rod from the bar to his hands while hanging.</summary>
        float BarSwingLength => Mathf.Max(0.5f, _barL);

        float RollTime => CourseAssist ? CourseRollTime : rollDuration;

        /// <summary>0..1 weight of the tuck, peaking mid-roll.</summary>
        public float RollBlend => Rolling ? Mathf.Clamp01(Mathf.Sin(Mathf.Clamp01(_rollT / RollTime) * Mathf.PI) * 2f) : 0f;

        /// <summary>The visual offset of a fresh step, fading over StepEaseTime.</summary>
        public float StepEase => _stepEase == 0f ? 0f : _stepEase * Mathf.Exp(-(Time.time - _stepEaseAt) / StepEaseTime);

        static float S01(float t)
        {
            t = Mathf.Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        // ------------------------------------------------------------ wall running views

        public bool WallRunOwnsVelocity
        {
            get
            {
                if (_slide == null) _slide = GetComponent<SwingSpinAttack>();
                return _slide != null && _slide.WallSliding;
            }
        }

        public bool SpeedSurfaceOwnsVelocity
        {
            get
            {
                if (_speedSurface == null) _speedSurface = GetComponent<SwingSpeedSurface>();
                return _speedSurface != null && _speedSurface.enableSpeedSurface;
            }
        }

        /// <summary>A super-speed wall run takes the wall as floor: gravity pulls into it.</summary>
        public bool WallRunGroundLike => WebWallRunning && SpeedBoost > 1f;

        public float WebRunPlaneSpeed => _rb != null ? Vector3.ProjectOnPlane(_rb.linearVelocity, WebRunNormal).magnitude : 0f;

        /// <summary>How far the shot should turn from ground to wall space.</summary>
        public float WallOrientAmount => WallRunGroundLike ? 1f : 0f;

        public Quaternion WallGroundRot => Quaternion.Euler(0f, _facingYaw, 0f);

        public Quaternion WallFaceRot => WebRunNormal.sqrMagnitude > 0.5f
            ? Quaternion.FromToRotation(Vector3.up, WebRunNormal) * WallGroundRot
            : WallGroundRot;

        // ------------------------------------------------------------ flow

        public int FlowCount => FlowLive ? _flowCount : 0;
        public float FlowLastAt => _flowAt;
        public bool FlowLive => _flowAt >= 0f && Time.time - _flowAt <= flowWindow;

        /// <summary>A spike on each beat, gone in half a second.</summary>
        public float FlowKick => _flowAt >= 0f ? Mathf.Clamp01(1f - (Time.time - _flowAt) / 0.5f) : 0f;

        public float FlowSpeedBonus => 1f + flowSpeedPerBeat * Mathf.Min(FlowCount, flowSpeedBeats);

        void FlowBeat(string what)
        {
            if (!FlowLive) _flowCount = 0;
            _flowCount++;
            _flowAt = Time.time;
            FlowLast = what;
        }

        /// <summary>Records a free-run line. Refusals (log) are said at most twice a second.</summary>
        void FreeRunTrace(string what, bool log = false)
        {
            LastFreeRunTrace = what;
            LastFreeRunTraceAt = Time.time;
            if (!logFreeRun) return;
            if (log)
            {
                if (Time.time - _freeRunLogAt < 0.5f) return;
                _freeRunLogAt = Time.time;
            }
            Debug.Log("[SWING] free run · " + what);
        }

        // ------------------------------------------------------------ the arc

        public string ArcPhase => _arcPhase;
        public string ArcObstacle => _arcObstacle;
        public float ArcObstacleHeight => _arcObstacleH;
        public float ArcEntrySpeed => _arcEntrySpeed;
        public float ArcSpeed => _arcSpeed;
        public float ArcElapsed => _vaultT;
        public float ArcPlannedDuration => _vaultDuration;
        public float ArcProgress => Vaulting ? Mathf.Clamp01(_vaultT / Mathf.Max(0.01f, _vaultDuration)) : 0f;
        public float ArcPitchDegrees => _arcPitch;
        public float ArcRollDegrees => _arcRoll;
        public float ArcContactBell => _arcBell;
        public float ArcExitReach => _arcReach;
        public float ArcStepLead => _arcStepLead;
        public Vector3 ArcTravel => Vaulting ? _vaultLand - _vaultStart : Vector3.zero;

        /// <summary>Mantle and ledge: how far up the lift to the lip he is (0..1).</summary>
        public float ArcClimbT
        {
            get
            {
                if (!Vaulting || _arcKind == ArcKind.Vault) return 0f;
                float lip = Mathf.Max(_vaultStart.y, _vaultLand.y - AHoldMax);
                return lip - _vaultStart.y < 0.01f ? 1f : Mathf.Clamp01((_rb.position.y - _vaultStart.y) / (lip - _vaultStart.y));
            }
        }

        /// <summary>The legs lift with the contact bell; a hurdle carries them highest.</summary>
        public float ArcLegLift => _arcBell * (_vaultStyle == VaultStyle.Hurdle ? 1f : _vaultStyle == VaultStyle.Kong ? 0.8f : 0.6f);

        /// <summary>Side the legs swing past the obstacle: away from the planted hand.</summary>
        public float ArcLegSwingSide => _vaultStyle == VaultStyle.Speed ? -_arcHandSide : 0f;

        /// <summary>Weight of a hand's reach to its plant; a speed vault plants only one hand.</summary>
        public float ArcHandBlendFor(bool left)
        {
            if (!Vaulting) return 0f;
            if (_arcKind == ArcKind.Vault && _vaultStyle == VaultStyle.Speed)
                return (left ? _arcHandSide < 0f : _arcHandSide > 0f) ? _arcHand : 0f;
            return _arcHand;
        }

        public Vector3 ArcHandWorld(bool left) => left ? _arcHandL : _arcHandR;

        /// <summary>Starts a vault, mantle or ledge move: from, to, the speed carried out, the
        /// hump of a plain lift, its time, the face contact, its way, top and depth.</summary>
        void BeginArc(ArcKind kind, Vector3 from, Vector3 to, Vector3 carry, float hump, float duration,
            Vector3 contact, Vector3 dir, float top, float depth, bool window)
        {
            _arcKind = kind;
            _vaultStart = from;
            _vaultLand = to;
            _vaultCarryVel = carry;
            _vaultHump = hump;
            _vaultDuration = Mathf.Max(0.05f, duration);
            _vaultT = 0f;
            _vaultWindow = window;
            _arcDir = dir;
            _arcPivotY = kind == ArcKind.Vault ? _arcPivotY : top;
            _arcDepth = depth;
            if (kind != ArcKind.Vault)
            {
                Vector3 flatFrom = new Vector3(from.x, 0f, from.z);
                _arcFaceX = Vector3.Dot(new Vector3(contact.x, 0f, contact.z) - flatFrom, dir);
                _arcTotal = Vector3.Distance(flatFrom, new Vector3(to.x, 0f, to.z));
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                _arcHandL = new Vector3(contact.x, top + 0.02f, contact.z) - side * 0.22f;
                _arcHandR = new Vector3(contact.x, top + 0.02f, contact.z) + side * 0.22f;
            }
            _arcStepLead = -_arcStepLead;
            _arcBell = 0f; _arcReach = 0f; _arcHand = kind == ArcKind.Vault ? 0f : 1f;
            _arcPitch = 0f; _arcRoll = 0f;
            _arcJumpQueued = false;
            Vaulting = true;
            Grounded = false;
            _jumpBuffer = 0f; _coyote = 0f;
            _rb.linearVelocity = Vector3.zero;
            ClearFall();
        }

        /// <summary>Looks ahead along dir for a face between lowUp and highUp above root, then the
        /// top of it (cast down from ceilingY) and how deep the top runs.</summary>
        bool ProbeObstacle(Vector3 root, Vector3 dir, float reach, float lowUp, float highUp, float ceilingY,
            out RaycastHit hit, out float top, out float depth)
        {
            top = 0f; depth = 0f; hit = default;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) return false;
            dir.Normalize();
            bool found = false;
            for (float up = lowUp; up <= highUp + 1e-4f; up += 0.25f)
            {
                if (Physics.Raycast(root + Vector3.up * up, dir, out var h, reach, environmentMask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(h.normal.y) < 0.5f && (!found || h.distance < hit.distance))
                {
                    hit = h;
                    found = true;
                }
            }
            if (!found) return false;
            Vector3 over = hit.point + dir * 0.05f;
            if (!Physics.Raycast(new Vector3(over.x, ceilingY, over.z), Vector3.down, out var onTop,
                    Mathf.Max(0.1f, ceilingY - root.y), environmentMask, QueryTriggerInteraction.Ignore)) return false;
            top = onTop.point.y;
            if (top <= root.y + lowUp * 0.5f) return false;
            // Walk across the top until it drops away; 3 m of top counts as deep.
            depth = 3f;
            for (float d = 0.1f; d <= 3f; d += 0.1f)
            {
                Vector3 at = over + dir * d;
                if (!Physics.Raycast(new Vector3(at.x, ceilingY, at.z), Vector3.down, out var step,
                        ceilingY - top + 0.3f, environmentMask, QueryTriggerInteraction.Ignore)
                    || step.point.y < top - 0.3f)
                {
                    depth = d;
                    break;
                }
            }
            return true;
        }

        /// <summary>Lets the capsule pass through everything on the obstacle's footprint for the arc.</summary>
        void IgnoreVaultFootprint(Vector3 face, Vector3 dir, float depth, float rootY, float top)
        {
            RestoreVaultCollisions();
            if (_capsule == null) return;
            Vector3 centre = new Vector3(face.x, (rootY + top) * 0.5f, face.z) + dir * (depth * 0.5f);
            Vector3 half = new Vector3(0.6f, Mathf.Max(0.1f, (top - rootY) * 0.5f + 0.1f), depth * 0.5f + 0.2f);
            Quaternion rot = dir.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(dir, Vector3.up) : Quaternion.identity;
            int n = Physics.OverlapBoxNonAlloc(centre, half, _vaultIgnored, rot, environmentMask, QueryTriggerInteraction.Ignore);
            _vaultIgnoredCount = 0;
            for (int i = 0; i < n; i++)
            {
                var c = _vaultIgnored[i];
                if (c == null || c == _capsule) continue;
                Physics.IgnoreCollision(_capsule, c, true);
                _vaultIgnored[_vaultIgnoredCount++] = c;
            }
        }

        void RestoreVaultCollisions()
        {
            for (int i = 0; i < _vaultIgnoredCount; i++)
            {
                if (_vaultIgnored[i] != null && _capsule != null) Physics.IgnoreCollision(_capsule, _vaultIgnored[i], false);
                _vaultIgnored[i] = null;
            }
            _vaultIgnoredCount = 0;
        }

        /// <summary>Offset that keeps the hips (hipUp above the root) in place when the body turns by rot.</summary>
        static Vector3 HipPivotOffset(Quaternion rot, float hipUp)
        {
            Vector3 hips = Vector3.up * hipUp;
            Vector3 yawOnly = Quaternion.Euler(0f, rot.eulerAngles.y, 0f) * hips;
            return yawOnly - rot * hips;
        }

        /// <summary>Hands the posed tilt to the upright path, which eases it away over seconds.</summary>
        void LeaveTilt(Quaternion posed, Vector3 offset, float seconds)
        {
            _tiltCarry = posed * Quaternion.Inverse(Quaternion.Euler(0f, _facingYaw, 0f));
            _pivotCarry = offset;
            _tiltCarryTime = Mathf.Max(0.01f, seconds);
            _tiltCarryBlend = 1f;
        }

        // ------------------------------------------------------------ rope and wire

        void TickRope(float dt)
        {
            Grounded = false;
            _barTime += dt;
            if (_rope == null) { LetGoRope(_rb.linearVelocity, "rope gone"); return; }
            Vector3 v = _rb.linearVelocity;
            if (input != null && input.JumpPressed)
            {
                input.ConsumeJumpPressed();
                LetGoRope(v + Vector3.up * (ActiveJumpVelocity * 0.5f), "A");
                return;
            }
            Vector3 pos = _rb.position;
            if (_pendulumSwing)
            {
                float accel = -gravity * PendulumGravity / _pendL * Mathf.Sin(_pendTheta);
                _pendOmega += accel * dt;
                _pendTheta += _pendOmega * dt;
                Vector3 bob = _pendPivot + _pendSide + (_pendDir * Mathf.Sin(_pendTheta) - Vector3.up * Mathf.Cos(_pendTheta)) * _pendL;
                _rb.linearVelocity = (bob - pos) / dt;
                _barSwingDir = _pendOmega >= 0f ? _pendDir : -_pendDir;
                // Let go on the way up at the release angle, flying on along the swing.
                if (_pendOmega > 0f && _pendTheta >= PendulumReleaseAngle)
                {
                    Vector3 tangent = (_pendDir * Mathf.Cos(_pendTheta) + Vector3.up * Mathf.Sin(_pendTheta)) * (_pendOmega * _pendL);
                    LetGoRope(tangent, "swung out");
                }
                _rope.grip = bob + Vector3.up * 2f;
                return;
            }
            if (_cornerSwing)
            {
                _cornerT += dt;
                float k = Mathf.Clamp01(_cornerT / _cornerDur);
                Vector3 p = CornerPoint(k);
                _rb.linearVelocity = (p - pos) / dt;
                _rope.grip = p + Vector3.up * 2f;
                if (k >= 1f)
                {
                    Vector3 way = _cornerTo - CornerPoint(0.95f); way.y = 0f;
                    LetGoRope(way.normalized * Mathf.Min(_cornerSpeed, CornerRopeSpeed), "landed");
                }
                return;
            }
            // A plain rope: a ball on a line of _ropeLen from the top, pumped by the stick.
            v.y -= gravity * dt;
            if (InputMagnitude > BarSweetAngle) v += WishDirection * (RopePump * InputMagnitude * dt);
            Vector3 next = pos + v * dt;
            Vector3 fromTop = next - _rope.top;
            if (fromTop.magnitude > _ropeLen)
            {
                next = _rope.top + fromTop.normalized * _ropeLen;
                v = (next - pos) / dt;
            }
            _rb.linearVelocity = v;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            if (flat.sqrMagnitude > 0.01f) _barSwingDir = flat.normalized;
            _rope.grip = next + Vector3.up * 2f;
            if (!FreeRunning && !_rope.autoCatch && _barTime > 0.25f) LetGoRope(v, "RT released");
        }

        void LetGoRope(Vector3 velocity, string why)
        {
            if (_rope != null) _rope.held = false;
            _lastRope = _rope;
            _rope = null;
            _pendulumSwing = false;
            _cornerSwing = false;
            _lastBarUntil = Time.time + 0.8f;
            _barCooldownUntil = Time.time + 0.35f;
            BarHanging = false;
            _rb.linearVelocity = velocity;
            _jumpBuffer = 0f; _coyote = 0f;
            _takeoffTimer = 0.26f;
            ClearFall();
            FreeRunTrace("ROPE LET GO (" + why + ") · " + velocity.magnitude.ToString("0.0") + " m/s");
        }

        void TickZip(float dt)
        {
            Grounded = false;
            _barTime += dt;
            if (_zip == null) { LetGoZip("wire gone"); return; }
            Vector3 ab = _zip.b - _zip.a;
            float len = ab.magnitude;
            if (len < 0.1f) { LetGoZip("no wire"); return; }
            Vector3 along = ab / len;
            // Gravity along the wire, less a little rolling drag.
            _zipSpeed += (-gravity * along.y - 0.1f * _zipSpeed) * dt;
            _zipSpeed = Mathf.Max(_zipSpeed, 1f);
            _zipT += _zipSpeed * dt / len;
            if (input != null && input.JumpPressed)
            {
                input.ConsumeJumpPressed();
                LetGoZip("A");
                _rb.linearVelocity += Vector3.up * (ActiveJumpVelocity * 0.5f);
                return;
            }
            if (_zipT >= 1f) { LetGoZip("end of the wire"); return; }
            Vector3 hands = _zip.a + ab * _zipT;
            Vector3 body = hands - Vector3.up * 2f;
            _rb.linearVelocity = (body - _rb.position) / dt;
            _barSwingDir = new Vector3(along.x, 0f, along.z).sqrMagnitude > 1e-4f ? new Vector3(along.x, 0f, along.z).normalized : _barSwingDir;
        }

        void LetGoZip(string why)
        {
            Vector3 along = _zip != null ? (_zip.b - _zip.a).normalized : Vector3.zero;
            _lastZip = _zip;
            _zip = null;
            BarHanging = false;
            _lastBarUntil = Time.time + 0.8f;
            _barCooldownUntil = Time.time + 0.35f;
            _rb.linearVelocity = along * _zipSpeed;
            _jumpBuffer = 0f; _coyote = 0f;
            ClearFall();
            FreeRunTrace("WIRE LET GO (" + why + ") · " + _zipSpeed.ToString("0.0") + " m/s");
        }

        // ------------------------------------------------------------ seats

        /// <summary>Sits him on the seat (the seat's own interaction).</summary>
        public void SitDown(SwingSeat seat) => SitOn(seat);

        /// <summary>Puts him on the seat: kinematic, at its sit point, facing its way.</summary>
        public bool SitOn(SwingSeat seat)
        {
            if (seat == null || _rb == null || Seated) return false;
            seat.Resolve();
            _lieStandPos = _rb.position;
            _lieStandYaw = _facingYaw;
            SeatDropMetres = seat.Aloft ? seat.AloftDrop : 0f;
            _seatPos = seat.Rides ? seat.SitterFeet(SeatDropMetres) : seat.SitPoint;
            _seatYaw = seat.Rides ? seat.SitterRotation.eulerAngles.y : seat.FacingYaw;
            _seatTime = 0f;
            var web = GetComponent<SwingWebSystem>();
            if (web) web.ReleaseAll();
            if (tricks) tricks.Clear();
            ResetTraversalState();
            _rb.linearVelocity = Vector3.zero;
            _rb.isKinematic = true;
            _rb.position = _seatPos;
            transform.position = _seatPos;
            Seated = true;
            SeatedOn = seat;
            Lying = false;
            Grounded = false;
            ClearFall();
            ForgetSafePosition();
            Debug.Log("[SWING] seat · sat on '" + seat.name + "'");
            return true;
        }

        /// <summary>Gets him up: out of the door of a seat aloft, else a step in front of it.</summary>
        public void StandUp()
        {
            if (!Seated) return;
            var seat = SeatedOn;
            Vector3 to = seat != null && seat.Aloft ? seat.OutPoint
                : seat != null ? _seatPos + seat.Facing * 0.5f
                : _lieStandPos;
            Seated = false;
            SeatedOn = null;
            Lying = false;
            if (_rb != null)
            {
                _rb.isKinematic = false;
                _rb.position = to;
                _rb.linearVelocity = seat != null ? seat.Velocity : Vector3.zero;
            }
            transform.position = to;
            if (facingRoot != null) facingRoot.localPosition = Vector3.zero;
            ClearFall();
            ForgetSafePosition();
            Debug.Log("[SWING] seat · stood up");
        }

        /// <summary>A moving seat carries him: the seat's point is now `now`; jump is a jump of the
        /// whole carrier, which the spot he stands back up at follows as well.</summary>
        public void SeatCarried(SwingSeat on, Vector3 jump, Vector3 delta, Vector3 now)
        {
            if (!Seated || on != SeatedOn || _rb == null) return;
            _seatPos = on.Rides ? on.SitterFeet(SeatDropMetres) : now;
            _lieStandPos += delta + jump;
            _rb.position = _seatPos;
            transform.position = _seatPos;
            _seatTime += Time.fixedDeltaTime;
        }

        /// <summary>Seated in a seat aloft: the body follows the seat's tilt.</summary>
        void PoseAloft()
        {
            if (SeatedOn == null || facingRoot == null) return;
            facingRoot.rotation = SeatedOn.SitterRotation;
            _seatYaw = SeatedOn.SitterRotation.eulerAngles.y;
        }

        // ------------------------------------------------------------ fall, safe spot, jump

        /// <summary>Forgets the fall so far, so the next touchdown is not a landing from height.</summary>
        public void ClearFall()
        {
            _fallSpeed = 0f;
            _descentPrev = 0f;
            _descentNow = 0f;
            _airSteps = 0;
        }

        /// <summary>The last good ground no longer counts (he was moved by something else).</summary>
        public void ForgetSafePosition()
        {
            _safeHad = false;
            _safePos = Vector3.zero;
        }

        public void ClearJumpBuffer() => _jumpBuffer = 0f;

        /// <summary>World direction for a stick reading, relative to the camera (or the body).</summary>
        public Vector3 WishDirectionFor(Vector2 move)
        {
            Transform view = movementCamera != null ? movementCamera.transform : transform;
            Vector3 f = view.forward; f.y = 0f;
            if (f.sqrMagnitude < 1e-4f) f = Quaternion.Euler(0f, _facingYaw, 0f) * Vector3.forward;
            f.Normalize();
            Vector3 r = Vector3.Cross(Vector3.up, f);
            Vector3 w = f * move.y + r * move.x;
            return w.sqrMagnitude > 1f ? w.normalized : w;
        }

        /// <summary>Speed his body must hit a pane at to break it: the pane's own in the air, at
        /// least OnFootBreakSpeed on foot, so running into glass doesn't break it.</summary>
        public float BodyBreakSpeed(float need) => Grounded ? Mathf.Max(need, OnFootBreakSpeed) : need;

        // ------------------------------------------------------------ penetration

        public int PenetrationsThisStep { get; private set; }
        public float LastPenetrationPush { get; private set; }

        /// <summary>Pushes the capsule out of any world geometry it overlaps.</summary>
        public void ResolveWorldPenetration()
        {
            PenetrationsThisStep = 0;
            LastPenetrationPush = 0f;
            if (_rb == null || _capsule == null) return;
            Vector3 pos = _rb.position;
            float r = _capsule.radius;
            Vector3 centre = pos + _capsule.center;
            Vector3 half = Vector3.up * Mathf.Max(0f, _capsule.height * 0.5f - r);
            int n = Physics.OverlapCapsuleNonAlloc(centre - half, centre + half, r, _penetrationHits, environmentMask, QueryTriggerInteraction.Ignore);
            Vector3 push = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                var c = _penetrationHits[i];
                if (c == null || c == _capsule) continue;
                if (Physics.ComputePenetration(_capsule, pos + push, Quaternion.identity, c, c.transform.position, c.transform.rotation,
                        out Vector3 dir, out float dist) && dist > 0f)
                {
                    push += dir * dist;
                    PenetrationsThisStep++;
                }
            }
            if (push == Vector3.zero) return;
            LastPenetrationPush = push.magnitude;
            _rb.position = pos + push;
            transform.position = pos + push;
            Vector3 v = _rb.linearVelocity;
            Vector3 n0 = push.normalized;
            float into = Vector3.Dot(v, n0);
            if (into < 0f) _rb.linearVelocity = v - n0 * into;
        }

        // ------------------------------------------------------------ the step

        private readonly RaycastHit[] _groundHits = new RaycastHit[8];
        private SwingPlayerCombatState _combatState;

        void Awake()
        {
            _rb = GetComponent<Rigidbody>();
            _capsule = GetComponent<CapsuleCollider>();
            if (input == null) input = GetComponent<SwingInput>();
            // The motor moves the body itself: its own gravity, and the body never tips over.
            _rb.useGravity = false;
            _rb.constraints = RigidbodyConstraints.FreezeRotation;
            // A capsule left at its default stands on the root, as every piece reads the root as
            // the feet. 1.8 m tall by 0.35 m is a chosen size.
            if (_capsule.center == Vector3.zero)
            {
                _capsule.height = 1.8f;
                _capsule.radius = 0.35f;
                _capsule.center = Vector3.up * 0.9f;
            }
            _facingYaw = transform.eulerAngles.y;
        }

        /// <summary>The components added after the motor are looked up once they are all there.</summary>
        void Start()
        {
            if (input == null) input = GetComponent<SwingInput>();
            if (webs == null) webs = GetComponent<SwingWebSystem>();
            if (tricks == null) tricks = GetComponent<SwingAirTricks>();
            _combat = GetComponent<SwingCombat>();
            _gunner = GetComponent<SwingGunner>();
            _pointLock = GetComponent<SwingLockOn>();
            _combatState = GetComponent<SwingPlayerCombatState>();
        }

        /// <summary>One physics step: read the stick, find the ground, then hand the step to the
        /// state that owns the body (arc, roll, hang, wall, hop, web run, free wall run, flight, or the feet).</summary>
        void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            if (_rb == null || _capsule == null || dt <= 0f) return;
            ReadMove();
            if (Seated) { StandDownAir(true); UpdateFacing(dt); EndStep(dt); return; }
            // Something else moves him: a car, a ride, a boat, a plane, the shark, the water, the
            // giant or the chute.
            if (_rb.isKinematic || SwingDriver.Active || SwingRide.On || SwingBoats.AtHelm || SwingAircraft.Piloting
                || SwingShark.Holding || SwingSwim.Holding || SwingGiantRide.Holding || SwingParachute.Holding)
            {
                StandDownAir(false);
                ClearFall();
                EndStep(dt);
                return;
            }
            if (_filmHold || (_filmCarry && TickFilmCarry(dt)))
            {
                if (_filmHold) TickFilmHold(dt);
                UpdateFacing(dt);
                EndStep(dt);
                return;
            }
            // An arc or a hang passes through what it ignores, so it is not pushed out of it.
            if (!Vaulting && !BarHanging) ResolveWorldPenetration();
            SuppressRivalWallSystems();
            TickIndoor(dt);
            if (!Vaulting && !Rolling && !BarHanging && !Climbing && !WallHopping && !WebWallRunning) ProbeGround(dt);
            TickFlight(dt);
            UpdateWallDetachHold(dt);
            TickAirWebSlam(dt);

            if (Vaulting) TickVault(dt);
            else if (Rolling) TickRoll(dt);
            else if (BarHanging) TickHang(dt);
            else if (Climbing) TickClimb(dt);
            else if (WallHopping) TickWallHop(dt);
            else if (WebWallRunning) TickWebWallRun(dt);
            else if (FreeWallRunning) TickFreeWallRun(dt);
            else if (_flying) TickFlyMovement(dt);
            else
            {
                // Free-run entries first: on the ground the arcs and the leap, in the air the
                // catches and the kick; a wall aimed at is climbed either way.
                if (Grounded)
                {
                    TryEnterVault();
                    if (!Vaulting) TryEnterMantle();
                    if (!Vaulting) TryAutoLeap();
                }
                else if (!TryEnterBarHang() && !TryEnterRope() && !TryEnterZip() && !TryEnterWebWallRun() && !TryEnterFreeWallRun())
                {
                    TryEnterLedgeCatch();
                    if (!Vaulting) TryTicTac();
                }
                if (!Vaulting && !BarHanging && !WebWallRunning && !FreeWallRunning && _ticTacAt != Time.time) TryEnterClimb();
                if (!Vaulting && !BarHanging && !WebWallRunning && !FreeWallRunning && !Climbing)
                {
                    TickSkidDrift(dt);
                    TickBoost(dt);
                    TickFreeMovement(dt);
                    UpdateAntennaPerch(dt);
                    RideRoof();
                }
            }
            TickAutoWallRun(dt);
            TickFlightSmash(dt);
            TickElectricSlamDive(dt);
            TickGroundSlam(dt);
            UpdateFacing(dt);
            EndStep(dt);
        }

        /// <summary>The stick, turned by the camera's yaw: WishDirection flat and unit, InputMagnitude
        /// 0..1, and a jump press buffered. Menus, a story hold, death and a knock-down give none.</summary>
        void ReadMove()
        {
            if (movementCamera == null) movementCamera = Camera.main;
            bool gated = input == null || input.MenuOpen || input.SettingsOpen || input.CharacterStudioActive
                || StoryHold || SwingPlayerDamage.Dead || (_combatState != null && _combatState.ControlLocked);
            Vector2 move = gated ? Vector2.zero : input.Move;
            InputMagnitude = Mathf.Clamp01(move.magnitude);
            Vector3 wish = InputMagnitude > 0f ? WishDirectionFor(move) : Vector3.zero;
            WishDirection = wish.sqrMagnitude > 1e-6f ? wish.normalized : Vector3.zero;
            if (gated || !input.JumpPressed) return;
            _jumpBuffer = CourseAssist ? Mathf.Max(jumpBufferTime, CourseJumpBuffer) : jumpBufferTime;
            if (Vaulting) _arcJumpQueued = true;   // re-buffered for the landing by FinishVault
        }

        /// <summary>Walkable ground within groundProbeDistance under the feet, not while rising off
        /// a jump. On it: coyote time, no sinking, the feet set on it. Off it: the fall is measured.</summary>
        void ProbeGround(float dt)
        {
            Vector3 p = _rb.position;
            Vector3 v = _rb.linearVelocity;
            float lift = _capsule.radius + StepEaseTime;
            int n = Physics.SphereCastNonAlloc(p + Vector3.up * lift, Mathf.Max(0.05f, _capsule.radius * 0.88f), Vector3.down,
                _groundHits, lift + groundProbeDistance, environmentMask, QueryTriggerInteraction.Ignore);
            bool found = false;
            float top = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _groundHits[i];
                if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
                if (Vector3.Angle(h.normal, Vector3.up) > maxGroundSlope) continue;
                float y = h.distance <= 0f ? p.y : h.point.y;   // already touching at the start
                if (y > p.y + 0.35f || y < p.y - groundProbeDistance) continue;
                if (y > top) { top = y; found = true; }
            }
            bool rising = v.y > StairExitRise || (_takeoffTimer > 0f && v.y > 0f);
            Grounded = found && !rising;
            if (Grounded)
            {
                _coyote = coyoteTime;
                _airSteps = 0;
                if (v.y < 0f) { v.y = 0f; _rb.linearVelocity = v; }
                if (Mathf.Abs(p.y - top) > 0.01f) SnapFeetRootToSurface(top);
                _safePos = _rb.position;
                _safeHad = true;
            }
            else
            {
                _coyote = Mathf.Max(0f, _coyote - dt);
                _airSteps++;
                _descentPrev = _descentNow;
                _descentNow = Mathf.Max(0f, -v.y);
                _fallSpeed = Mathf.Max(_fallSpeed, -v.y);
            }
            if (!_groundStateInitialized) { _wasGrounded = Grounded; _groundStateInitialized = true; }
        }

        /// <summary>End of the step: the timers run down, and the ground and velocity are kept for the next.</summary>
        void EndStep(float dt)
        {
            _jumpBuffer = Mathf.Max(0f, _jumpBuffer - dt);
            _takeoffTimer = Mathf.Max(0f, _takeoffTimer - dt);
            _landingTimer = Mathf.Max(0f, _landingTimer - dt);
            _comboWindow = Mathf.Max(0f, _comboWindow - dt);
            _wallComboWindow = Mathf.Max(0f, _wallComboWindow - dt);
            _wallDetachLock = Mathf.Max(0f, _wallDetachLock - dt);
            _wasGrounded = Grounded;
            Vector3 v = _rb.linearVelocity;
            Acceleration = _accelerationPrimed ? (v - _previousStepVelocity) / dt : Vector3.zero;
            _previousStepVelocity = v;
            _accelerationPrimed = true;
        }

        /// <summary>Catches a zip line near his hands while free running in the air.</summary>
        bool TryEnterZip()
        {
            if (!FreeRunning || Grounded || BarHanging || Vaulting || Climbing || WallHopping || Seated) return false;
            if (Time.time < _barCooldownUntil) return false;
            Vector3 hands = _rb.position + Vector3.up * 2f;
            SwingZipLine zip = null;
            float at = 0f;
            float best = ZipReach + (CourseAssist ? CourseExtraReach : 0f);
            foreach (var z in SwingZipLine.All)
            {
                if (z == null || z.ridersOnly || (z == _lastZip && Time.time < _lastBarUntil)) continue;
                float d = Vector3.Distance(z.Closest(hands, out float t), hands);
                if (d < best) { best = d; zip = z; at = t; }
            }
            if (zip == null) return false;
            _zip = zip;
            _zipT = at;
            _zipSpeed = Mathf.Max(1f, Vector3.Dot(_rb.linearVelocity, (zip.b - zip.a).normalized));
            _hangKind = HangKind.Zip;
            BarHanging = true;
            _barTime = 0f;
            Grounded = false;
            _coyote = 0f;
            _jumpBuffer = 0f;
            ResetWallChain();
            FlowBeat("zip line");
            FreeRunTrace("WIRE CATCH '" + zip.name + "' · " + _zipSpeed.ToString("0.0") + " m/s");
            return true;
        }

        // ------------------------------------------------------------ the free run's wall run

        /// <summary>Free running in the air with a wall at his side, from his chest down to his feet,
        /// and fast enough along it: he runs its face. A set with a wall run of its own
        /// (SwingSpinAttack) keeps the wall to that one.</summary>
        bool TryEnterFreeWallRun()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.FreeWallRun)) return false;
            if (!FreeRunning || Grounded || SwingAbilityWheel.WallRunEnabled || Flying || Seated) return false;
            if (Time.time < _fwrCooldownUntil || _wallDetachLock > 0f) return false;
            Vector3 v = _rb.linearVelocity;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            // Falling faster than a run peels off at, there's no catching the wall.
            if (flat.magnitude < freeWallRunMinSpeed || v.y < -freeWallRunPeelDrop) return false;
            Vector3 right = Vector3.Cross(Vector3.up, flat.normalized);
            Vector3 chest = _rb.position + Vector3.up * (_capsule.height * 0.52f);
            Vector3 feet = _rb.position + Vector3.up * freeWallRunFootHeight;
            for (int s = -1; s <= 1; s += 2)
            {
                if (!Physics.SphereCast(chest, _capsule.radius * 0.72f, right * s, out RaycastHit hit, wallProbeDistance,
                        environmentMask, QueryTriggerInteraction.Ignore) || Mathf.Abs(hit.normal.y) > 0.38f) continue;
                Vector3 n = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                if (!Physics.Raycast(feet, -n, _capsule.radius + wallProbeDistance, environmentMask, QueryTriggerInteraction.Ignore)) continue;
                Vector3 along = Vector3.ProjectOnPlane(flat, n);
                if (along.magnitude < freeWallRunMinSpeed) continue;
                FreeWallRunning = true;
                _fwrNormal = n;
                _fwrAlong = along.normalized;
                // +1 with the wall on his right, -1 on his left (as TicTacSide).
                _fwrSide = s;
                // The face takes him at the wall run's speed, or faster if he came in faster.
                _fwrEntryAlong = along.magnitude;
                _fwrSpeed = _fwrAlongNow = Mathf.Max(_fwrEntryAlong, freeWallRunSpeed);
                _fwrVy = v.y;
                _fwrTime = 0f;
                Grounded = false;
                _jumpBuffer = 0f;
                FlowBeat("wall run");
                FreeRunTrace($"WALL RUN '{hit.collider.name}' · wall on his {(s > 0 ? "right" : "left")}, in at {_fwrEntryAlong:0.0} m/s, along at {_fwrSpeed:0.0}", log: false);
                return true;
            }
            return false;
        }

        /// <summary>Along the face: the speed bleeds, gravity grows from its start to its end scale over
        /// the run's time, and the run ends when the wall does, too slow, falling past the peel drop,
        /// out of time or on the ground. Jump climbs onto the top in reach, else kicks off.</summary>
        void TickFreeWallRun(float dt)
        {
            _fwrTime += dt;
            bool wall = Physics.SphereCast(_rb.position + Vector3.up * (_capsule.height * 0.52f), _capsule.radius * 0.72f,
                    -_fwrNormal, out RaycastHit hit, wallProbeDistance + BarSweetAngle, environmentMask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.normal.y) <= 0.38f;
            if (wall)
            {
                // A face within about 23° of the run's is followed, as the web's run does; a sharper
                // corner ends it.
                Vector3 nn = new Vector3(hit.normal.x, 0f, hit.normal.z).normalized;
                wall = Vector3.Dot(nn, _fwrNormal) > 0.92f;
                if (wall) _fwrNormal = nn;
            }
            if (wall && _jumpBuffer > 0f)
            {
                if (TryWallRunClimbUp()) return;
                ForceWallKickOff();
                if (!FreeWallRunning) FreeRunTrace($"WALL RUN KICK-OFF after {_fwrTime:0.00} s, {_rb.linearVelocity.y:0.0} m/s up", log: false);
                return;
            }
            _fwrSpeed = Mathf.Max(0f, _fwrSpeed - freeWallRunBleed * dt);
            _fwrAlongNow = _fwrSpeed;
            _fwrVy -= gravity * Mathf.Lerp(freeWallRunGravityStart, freeWallRunGravityEnd, _fwrTime / freeWallRunSeconds) * dt;
            string why = !wall ? "the wall ends" : Grounded ? "on the ground" : _fwrSpeed < freeWallRunMinSpeed ? "too slow"
                : _fwrVy < -freeWallRunPeelDrop ? "peeled off" : _fwrTime >= freeWallRunSeconds ? "out of time" : null;
            if (why != null)
            {
                FreeWallRunning = false;
                _fwrCooldownUntil = Time.time + 0.4f;
                FreeRunTrace($"WALL RUN END · {why} after {_fwrTime:0.00} s, {_fwrSpeed:0.0} m/s along", log: false);
                return;
            }
            _fwrAlong = Vector3.ProjectOnPlane(_fwrAlong, _fwrNormal).normalized;
            _rb.linearVelocity = _fwrAlong * _fwrSpeed + Vector3.up * _fwrVy;
            _rb.AddForce(-_fwrNormal * wallStickAcceleration, ForceMode.Acceleration);
        }

        void OnCollisionEnter(Collision c) => OnCollisionStay(c);

        /// <summary>Contacts mark step edges and stairs for the step and stair easing.</summary>
        void OnCollisionStay(Collision c)
        {
            NoteStepEdge(c);
            if (IsStairs(c.collider)) _onStairAt = Time.fixedTime;
        }

        /// <summary>Flight that rights itself less: auto-level eased off to a third.
        /// (The third is a chosen value.)</summary>
        void LooserFlight()
        {
            flightPitchAutoLevel *= 0.33f;
            flightBankAutoLevel *= 0.33f;
        }
    }
}
