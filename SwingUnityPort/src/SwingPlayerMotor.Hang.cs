using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        static bool GrabAhead(Vector3 root, Vector3 dir)
        {
            bool Ahead(Vector3 p)
            {
                // Only ground distance counts along the heading. Height is checked separately.
                var to = p - root; float along = Vector3.Dot(new Vector3(to.x, 0f, to.z), dir);
                if (along < 0.3f || along > 8f) return false;
                // A target counts if it is 0.3–8 m ahead, within 3 m to the side, and between 1 m
                // below and 6 m above the root.
                return (new Vector3(to.x, 0f, to.z) - dir * along).sqrMagnitude < 9f && to.y > -1f && to.y < 6f;
            }
            // The probe point sits 2 m up and 3 m ahead, so each bar or wire gives its point
            // nearest where the hands would be.
            var above = root + Vector3.up * 2f + dir * 3f;
            foreach (var bar in SwingHangBar.All) if (bar && Ahead(bar.Closest(above))) return true;
            foreach (var rope in SwingRope.All) if (rope && Ahead(rope.Bottom)) return true;
            foreach (var zip in SwingZipLine.All) if (zip && Ahead(zip.Closest(above, out _))) return true;
            return false;
        }

        bool FaceWithin(Vector3 horizontal, out string what)
        {
            what = "";
            float dist = horizontal.magnitude;
            // A horizontal move under 1 m is not probed.
            if (dist < 1f) return false;
            Vector3 root = _rb.position;
            if (!ProbeObstacle(root, horizontal / dist, dist * 0.8f + 2f, 0.3f, 2.3f,
                root.y + runUpBigMaxHeight + 0.3f, out var hit, out float top, out _)) return false;
            if (NotAClimb(hit.collider)) return false;
            float rise = top - root.y;
            // Only faces too tall to step over but within the big run-up are reported.
            if (rise < CourseExtraReach || rise > runUpBigMaxHeight) return false;
            what = "'" + hit.collider.name + "' " + hit.distance.ToString("0.0") + " m ahead";
            return true;
        }

        /// <summary>What is directly ahead of the player, and how far away it is.</summary>
        public AheadMove PeekAhead(float reach, out float distance, out string what, out Vector3 top)
        {
            distance = 0f; what = ""; top = Vector3.zero;
            Vector3 dir = PeekDirection();
            if (dir == Vector3.zero) return AheadMove.None;
            Vector3 root = _rb.position;
            if (!ProbeObstacle(root, dir, reach, 0.3f, 2.3f, root.y + runUpBigMaxHeight + 0.3f, out var hit, out float at, out _)) return AheadMove.None;
            if (NotAClimb(hit.collider)) return AheadMove.None;
            distance = hit.distance;
            what = hit.collider.name;
            top = new Vector3(hit.point.x, at, hit.point.z); // level with the face, elevation from the top
            float rise = at - root.y;
            // Height bands for the move, from low to high: vault up to 1.35 m, then mantle, run-up
            // and big wall.
            if (rise < CourseExtraReach) return AheadMove.None; // ankle-high kerb: nothing to announce
            if (rise <= 1.35f) return AheadMove.Vault;
            if (rise <= mantleMaxHeight) return AheadMove.Climb;
            if (rise <= runUpMaxHeight) return AheadMove.RunUp;
            if (rise <= runUpBigMaxHeight) return AheadMove.BigWall;
            return AheadMove.None;
        }

        /// <summary>Whether a gap in the floor lies ahead: how far off it starts and the point midway across it.</summary>
        public bool PeekGap(float reach, out float distance, out Vector3 across)
        {
            distance = 0f; across = Vector3.zero;
            Vector3 dir = PeekDirection();
            if (dir == Vector3.zero || !Grounded) return false;
            Vector3 root = _rb.position;
            float gapStart = -1f;
            // The scan goes past reach by 4.5 m so a gap that starts within reach can still find
            // its far side.
            for (float step = 0.5f; step <= reach + 4.5f; step += CourseExtraReach)
            {
                // Floor is a walkable face no more than StairExitRise below the root. A steep face
                // or a deep drop counts as gap.
                bool floor = Physics.Raycast(root + dir * step + Vector3.up * 0.5f, Vector3.down, out RaycastHit outHit, 3f, environmentMask,
                    QueryTriggerInteraction.Ignore) && outHit.normal.y > CourseArcCarry && outHit.point.y > root.y - StairExitRise;
                if (gapStart < 0f)
                {
                    if (floor) continue;
                    // A gap that only begins beyond reach is not reported.
                    if (step > reach) return false;
                    gapStart = step;
                }
                else
                {
                    if (floor)
                    { distance = gapStart; across = root + dir * ((gapStart + step) * 0.5f); return step - gapStart >= 0.5f; }
                    // Gaps wider than 4.5 m are not reported.
                    if (step - gapStart > 4.5f) return false;
                }
            }
            return false;
        }

        /// <summary>The way the player is moving, or the way they press when nearly still.</summary>
        Vector3 PeekDirection()
        {
            Vector3 moving = _rb.linearVelocity;
            Vector3 horiz = new Vector3(moving.x, 0f, moving.z);
            // Above 1 m/s the actual motion decides the direction. Slower than that, the stick
            // does.
            if (horiz.sqrMagnitude > 1f) return horiz.normalized;
            Vector3 wish = WishDirection;
            wish.y = 0f;
            if (wish.sqrMagnitude <= 0.01f) return Vector3.zero;
            return wish.normalized;
        }

        /// <summary>Whether a landing runs on into something: a ledge within reach ahead, or a bar to catch.</summary>
        bool FreeRunMoveAhead(Vector3 horizontal, float impact, out string what)
        {
            what = "";
            Vector3 dir = horizontal.normalized;
            // Reach is the roll-out speed carried for RollTime plus 1.5 m, using the same clamp as
            // BeginRoll.
            float reach = Mathf.Clamp(horizontal.magnitude + impact * CourseCoyote, 4f, runSpeed * sprintMultiplier) * RollTime + 1.5f;
            Vector3 root = _rb.position;
            if (ProbeObstacle(root, dir, reach, 0.3f, 2.3f, root.y + runUpBigMaxHeight + 0.3f,
                    out var hit, out float top, out _) && !NotAClimb(hit.collider))
            {
                float rise = top - root.y;
            if (rise >= CourseExtraReach && rise <= runUpBigMaxHeight)
            {
                what = "'" + hit.collider.name + "' " + hit.distance.ToString("0.0") + " m ahead";
                return true;
            }
            }
            var bars = SwingHangBar.All;
            Vector3 above = root + Vector3.up * 2.4f + dir * (reach * 0.5f);
            for (int i = 0; i < bars.Count; i++)
            {
                SwingHangBar bar = bars[i];
                if (bar == null) continue;
                Vector3 to = bar.Closest(above) - root;
                float along = Vector3.Dot(to, dir);
                // Bars are taken from 0.5 m ahead to 2 m past the reach.
                if (along < 0.5f || along > reach + 2f) continue;
                Vector3 lateral = to - dir * along;
                float rise = lateral.y;
                lateral.y = 0f;
                // A bar must be within 1.5 m of the line and between 1.2 and 4.5 m above the root.
                if (lateral.sqrMagnitude > 1.5f * 1.5f || rise <= 1.2f || rise >= 4.5f) continue;
                what = "bar '" + bar.name + "' " + along.ToString("0.0") + " m ahead";
                return true;
            }
            return false;
        }

        void BeginRoll(Vector3 horizontal, float impact)
        {
            Rolling = true; _rollT = 0f; _rollJump = false;
            _rollDir = horizontal.normalized;
            // Roll speed is ground speed plus a share of the landing impact, kept between 4 m/s
            // and full sprint.
            _rollSpeed = Mathf.Clamp(horizontal.magnitude + impact * CourseCoyote, 4f, runSpeed * sprintMultiplier);
            _rb.linearVelocity = _rollDir * _rollSpeed;
            _landingTimer = 0f; _jumpBuffer = 0f; _coyote = 0f;
            ResetWallChain();
            var tricks = GetComponent<SwingAirTricks>();
            if (tricks != null) tricks.StartPoseClip(SwingAirPoseKind.Knees, RollTime);
            FlowBeat("roll");
            FreeRunTrace("ROLL · landed " + impact.ToString("0.0") + " m/s down, out at " + _rollSpeed.ToString("0.0") + " m/s");
        }

        void TickRoll(float dt)
        {
            _rollT += dt;
            float t = Mathf.Clamp01(_rollT / RollTime);
            Grounded = true;
            // The jump is held until the roll ends and then re-armed as a fresh buffer.
            if (_jumpBuffer > 0f) _rollJump = true; // a jump pressed anywhere during the tuck goes at the end of it
            // You roll where you're going: direction steers gently while the speed bleeds out.
            if (WishDirection.sqrMagnitude > 0.01f)
            {
                Vector3 steer = Vector3.Slerp(_rollDir, WishDirection, Mathf.Min(1f, dt * 3f));
                steer.y = 0f;
                if (steer.sqrMagnitude > 0.01f) _rollDir = steer.normalized;
            }
            // Speed dips mid-roll by the CourseCoyote fraction and recovers to full by the end.
            float speed = _rollSpeed * (1f - CourseCoyote * Mathf.Sin(t * Mathf.PI));
            Vector3 v = _rollDir * speed;
            // Only downward vertical speed is kept, so the roll never lifts off.
            _rb.linearVelocity = new Vector3(v.x, Mathf.Min(0f, _rb.linearVelocity.y), v.z);
            if (t >= 1f)
            {
                // Rolled out: straight back to a run at the speed the roll started with.
                Rolling = false;
                // The exit speed is the entry speed; the mid-roll dip is not carried out.
                _rb.linearVelocity = _rollDir * _rollSpeed;
                _landingTimer = 0.08f;
                if (_rollJump) { _jumpBuffer = jumpBufferTime; _rollJump = false; }
                FreeRunTrace("ROLL OUT · running at " + _rollSpeed.ToString("0.0") + " m/s" + (_jumpBuffer > 0f ? ", jumping" : ""));
            }
        }

        public bool OnRope => BarHanging && _hangKind == HangKind.Rope;
        public bool OnZipLine => BarHanging && _hangKind == HangKind.Zip;

        /// <summary>The bar this player is working, or null when they are on a rope, wire or the air.</summary>
        public SwingHangBar HeldBar => BarHanging && _hangKind == HangKind.Bar ? _bar : null;

        /// <summary>The wire this player is sliding, or null when they are not on one.</summary>
        public SwingZipLine HeldZip => OnZipLine ? _zip : null;

        void TickHang(float dt)
        {
            if (_hangKind == HangKind.Rope) TickRope(dt);
            else if (_hangKind == HangKind.Zip) TickZip(dt);
            else TickBarHang(dt);
        }

        bool TryEnterRope()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.Rope)) return false;
            if (Grounded || BarHanging || Vaulting || Climbing || WallHopping || FreeWallRunning || Seated) return false;
            if (Time.time < _barCooldownUntil) return false;
            var ropes = SwingRope.All;
            if (ropes.Count == 0) return false;
            Vector3 chest = _rb.position + Vector3.up * 2f;
            SwingRope rope = null;
            float best = float.MaxValue;
            for (int i = 0; i < ropes.Count; i++)
            {
                SwingRope r = ropes[i];
                if (r == null) continue;
                // The rope just let go is skipped until its lock runs out.
                if (r == _lastRope && Time.time < _lastBarUntil) continue;
                // Outside free running only a rope that catches by itself is grabbed.
                if (!FreeRunning && !r.autoCatch) continue;
                float d = Vector3.Distance(r.Closest(chest), chest);
                // The nearest rope within the larger of RopeReach and the rope's own reach wins.
                if (d < Mathf.Max(RopeReach, r.reach) + (CourseAssist ? CourseExtraReach : 0f) && d < best) { best = d; rope = r; }
            }
            if (rope == null) return false;

            _rope = rope;
            _hangKind = HangKind.Rope;
            // Line length is at least 2.5 m even when caught near the top.
            _ropeLen = Mathf.Max(2.5f, Vector3.Distance(rope.top, _rb.position));
            _cornerSwing = false;
            _pendulumSwing = false;
            if (rope.pendulum)
            {
                // A pendulum rope: swing about its top, toward the landing or the way the player was moving.
                _pendPivot = rope.top;
                Vector3 chord = rope.landing - rope.top;
                chord.y = 0f;
                Vector3 carried = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
                // The swing plane follows the landing if one is set, otherwise the carried motion,
                // otherwise the facing.
                _pendDir = chord.sqrMagnitude > 0.01f ? chord.normalized
                    : carried.sqrMagnitude > 0.01f ? carried.normalized
                    : transform.forward;
                Vector3 offset = _rb.position - _pendPivot;
                _pendL = Mathf.Max(3f, offset.magnitude);
                float alongSwing = Vector3.Dot(offset, _pendDir);
                // The angle from vertical uses at least 0.1 m of drop, so a catch level with the
                // pivot stays finite.
                _pendTheta = Mathf.Atan2(alongSwing, Mathf.Max(0.1f, -offset.y));
                _pendSide = new Vector3(offset.x, 0f, offset.z) - _pendDir * alongSwing;
                // Speed out along the swing, at least 6 m/s; a cable or an aimed line is capped at 7.5 m/s.
                float outward = Vector3.Dot(_rb.linearVelocity, _pendDir);
                // Arm speed is outward speed over arm length. For example, 4 m/s on a 3 m arm
                // becomes the 6 m/s floor, so 2 rad/s.
                float armOmega = (rope.IsCable || rope.aimed ? Mathf.Clamp(outward, 6f, 7.5f) : Mathf.Max(outward, 6f)) / _pendL;
                _pendOmega = armOmega;
                _pendulumSwing = true;
            }
            else if (rope.landing != Vector3.zero)
            {
                // A corner rope: a curve from the catch through the swing point to the landing.
                Vector3 carried = new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z);
                float speed = carried.magnitude;
                _cornerFrom = _rb.position;
                _cornerCtrl = rope.swingVia != Vector3.zero ? rope.swingVia : rope.top;
                _cornerTo = rope.landing + Vector3.up * 0.6f;
                _cornerSpeed = Mathf.Clamp(speed, 10f, 14f);
                float length = 0f; Vector3 at = _cornerFrom;
                for (int s = 1; s <= 10; s++)
                {
                    Vector3 p = CornerPoint(s / 10f);
                    length += Vector3.Distance(at, p);
                    at = p;
                }
                // Curve length is summed over 10 chords, then turned into a duration from the
                // clamped speed.
                _cornerDur = Mathf.Clamp(length / _cornerSpeed, PendulumMinOmega, 1.4f);
                _cornerT = 0f;
                _cornerSwing = true;
            }
            Vector3 v = _rb.linearVelocity;
            Vector3 horiz = new Vector3(v.x, 0f, v.z);
            float along = horiz.magnitude;
            if (rope.assist.sqrMagnitude > 0.01f)
            {
                // An assisted rope swings the player sideways around its top, on the side its assist points to.
                Vector3 around = _rb.position - rope.top; around.y = 0f;
                if (around.sqrMagnitude > 0.04f)
                {
                    Vector3 side = Vector3.Cross(around.normalized, Vector3.up);
                    if (Vector3.Dot(side, new Vector3(rope.assist.x, 0f, rope.assist.z)) < 0f) side = -side;
                    // An assisted rope replaces the horizontal velocity with a tangent around its
                    // top at no less than 9 m/s. Only upward vertical speed is kept.
                    v = side * Mathf.Max(along, 9f) + Vector3.up * Mathf.Max(v.y, 0f);
                }
            }
            if (along < 3f)
            {
                Vector3 dir2 = along > 0.5f ? horiz / along
                    : WishDirection.sqrMagnitude > 0.01f ? WishDirection.normalized
                    : transform.forward;
                // Horizontal speed is topped up to at least 3 m/s. For example, 1 m/s gains 2 more
                // along the same heading.
                v += dir2 * (3f - along);
            }
            _rb.linearVelocity = v;
            rope.held = true;
            rope.grip = chest;
            _barHang = chest;
            _barTime = 0f;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            _barSwingDir = flat.sqrMagnitude > 0.01f ? flat.normalized : transform.forward;
            _barRight = Vector3.Cross(Vector3.up, _barSwingDir);
            _barTheta = 0f;
            BarHanging = true;
            Grounded = false;
            _coyote = 0f; _jumpBuffer = 0f;
            ResetWallChain();
            var tricks = GetComponent<SwingAirTricks>();
            if (tricks != null) tricks.Clear();
            FlowBeat("rope swing");
            SwingRumble.Catch();
            FreeRunTrace("ROPE CATCH '" + rope.name + "' · line " + _ropeLen.ToString("0.0") + " m, " + new Vector3(v.x, 0f, v.z).magnitude.ToString("0.0") + " m/s");
            return true;
        }

        Vector3 CornerPoint(float t)
        {
            float a = 1f - t;
            Vector3 p = a * a * _cornerFrom + 2f * a * t * _cornerCtrl + t * t * _cornerTo;
            // The height runs straight from catch to landing and dips 0.9 m at the middle, instead
            // of following the curve's own height.
            p.y = Mathf.Lerp(_cornerFrom.y, _cornerTo.y, t) - Mathf.Sin(t * Mathf.PI) * 0.9f; // sags in the middle, so the line reads as a rope
            return p;
        }

        bool TryEnterBarHang()
        {
            if (SwingApexGiant.Refuses(SwingApexGiant.Wall.BarHang)) return false;
            if (!FreeRunning || Grounded || Vaulting || Climbing || WallHopping || FreeWallRunning || Seated) return false;
            if (Time.time < _barCooldownUntil) return false;
            Vector3 root = _rb.position;
            Vector3 chest = root + Vector3.up * 2f;
            Vector3 vel = _rb.linearVelocity;
            Vector3 horiz = new Vector3(vel.x, 0f, vel.z);
            SwingHangBar bar = null;
            Vector3 hang = Vector3.zero;
            // The course assist reaches a little further.
            float best = CourseAssist ? 0.6f + 0.35f : 0.6f;
            var bars = SwingHangBar.All;
            for (int i = 0; i < bars.Count; i++)
            {
                SwingHangBar candidate = bars[i];
                if (candidate == null) continue;
                // The bar just released is skipped until its lock runs out.
                if (candidate == _lastBar && Time.time < _lastBarUntil) continue;
                Vector3 closest = candidate.Closest(chest);
                float d = Vector3.Distance(closest, chest);
                if (d < best) { best = d; bar = candidate; hang = closest; }
            }
            if (bar == null) return false;
            Vector3 axis = bar.Axis;
            Vector3 travel = horiz.sqrMagnitude > 0.25f
                ? horiz.normalized
                : WishDirection;
            if (travel.sqrMagnitude < 0.01f)
            {
                // No momentum and no stick: swing the way the player faces.
                float yaw = _facingYaw * Mathf.Deg2Rad;
                travel = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            }
            // Across the bar's own axis.
            Vector3 swingDir = travel - axis * Vector3.Dot(travel, axis);
            swingDir.y = 0f;
            // Travelling almost along the bar gives no swing direction, so there is no catch.
            if (swingDir.sqrMagnitude < 0.05f) return false;
            swingDir.Normalize();

            _bar = bar;
            _barCollider = bar.GetComponent<Collider>();
            _barHang = hang;
            _barSwingDir = swingDir;
            _barRight = Vector3.Cross(Vector3.up, swingDir);
            _barL = barLength;
            Vector3 offset = root - _barHang;
            // θ is measured from straight down, toward the swing direction. The height floor of
            // 0.2 keeps a catch at or above bar level from flipping the angle.
            _barTheta = Mathf.Atan2(Vector3.Dot(offset, swingDir), Mathf.Max(0.2f, -offset.y));
            Vector3 swingU = Mathf.Cos(_barTheta) * swingDir + Mathf.Sin(_barTheta) * Vector3.up;
            // The velocity along the swing carries over; a minimum swing stands in when it is too slow.
            _barOmega = Vector3.Dot(vel, swingU) / BarSwingLength;
            // Any swing slower than 1.2 rad/s, including a backward one, starts at +1.2 forward.
            if (Mathf.Abs(_barOmega) < 1.2f) _barOmega = 1.2f;
            _barTime = 0f;
            BarHanging = true;
            _hangKind = HangKind.Bar;
            Grounded = false;
            _coyote = 0f;
            _jumpBuffer = 0f;
            _barReleaseQueued = false;
            _aimedFlightUntil = -10f;
            ResetWallChain();
            // The capsule passes through the bar it hangs from while swinging.
            if (_barCollider) Physics.IgnoreCollision(_capsule, _barCollider, true);
            var tricks = GetComponent<SwingAirTricks>();
            if (tricks != null) tricks.Clear();
            FlowBeat("bar swing");
            SwingRumble.Catch();
            FreeRunTrace("BAR CATCH '" + bar.name + "' · swinging at " + (_barOmega * BarSwingLength).ToString("0.0") + " m/s");
            return true;
        }

        /// <summary>Work the bar: a pendulum driven by gravity and pumped by the stick along the swing. Jump queues the release,
        /// which goes at the sweet spot of a forward swing, near the bottom of a dying one, or after a short wait.</summary>
        void TickBarHang(float dt)
        {
            Grounded = false;
            _barTime += dt;
            if (_bar == null) { ReleaseBar(false, "bar gone"); return; }
            // Outside free running, the bar is let go after a quarter second.
            if (!FreeRunning && _barTime > 0.25f) { ReleaseBar(false, "RT released"); return; }

            if (input != null && input.JumpPressed)
            {
                // Jump with the stick held more than half against the swing drops straight off
                // without a launch.
                if (InputMagnitude > 0.5f && Vector3.Dot(WishDirection, _barSwingDir) < -0.5f)
                {
                    ReleaseBar(false, "A with the stick back: dropped");
                    return;
                }
                // Only the first press sets the queue time, so repeated presses do not extend the
                // wait.
                if (!_barReleaseQueued) { _barReleaseQueued = true; _barQueuedAt = Time.time; }
            }
            if (_barReleaseQueued)
            {
                // Let go at the sweet spot of a forward swing, or near the bottom when the swing has died, or once the wait runs out.
                bool full = _barOmega > 0.6f && _barTheta >= BarSweetAngle;
                // A swing slower than 0.6 rad/s near the bottom counts as spent, so the release
                // goes there.
                bool ridden = Mathf.Abs(_barOmega) < 0.6f && Mathf.Abs(_barTheta) < StairExitFor;
                if (full || ridden || Time.time - _barQueuedAt > BarReleaseMaxWait)
                { ReleaseBar(true, "A"); return; }
            }

            float push = 0f;
            if (InputMagnitude > BarSweetAngle)
                push = Vector3.Dot(WishDirection, _barSwingDir) * InputMagnitude * 6f * (_barOmega >= 0f ? 1f : -1f);
            // Gravity restoring term on sin θ, plus light damping of a quarter of ω per second,
            // plus the stick pump.
            float accel = -gravity * BarSwingQuicken / BarSwingLength * Mathf.Sin(_barTheta) - 0.25f * _barOmega + push;
            _barOmega += accel * dt;
            // Angular speed is capped so the tip never exceeds 9 m/s.
            float cap = 9f / BarSwingLength;
            _barOmega = Mathf.Clamp(_barOmega, -cap, cap);
            _barTheta += _barOmega * dt;
            // The angle stops at ±1.65 rad, just past horizontal, so the player never swings over
            // the top of the bar. Speed heading further out is dropped.
            if (_barTheta > 1.65f) { _barTheta = 1.65f; _barOmega = Mathf.Min(0f, _barOmega); }
            if (_barTheta < -1.65f) { _barTheta = -1.65f; _barOmega = Mathf.Max(0f, _barOmega); }
            Vector3 bob = _barHang + (_barSwingDir * Mathf.Sin(_barTheta) - Vector3.up * Mathf.Cos(_barTheta)) * _barL;
            // Over the first LieHipsOverSeat seconds the body eases onto the pendulum arc. It
            // always moves at least the CourseExtraReach fraction of the way each step.
            float seat = Mathf.Max(CourseExtraReach, Mathf.Clamp01(_barTime / LieHipsOverSeat));
            Vector3 posNow = Vector3.Lerp(_rb.position, bob, seat);
            // The body is steered by velocity, so physics carries it onto the pendulum point
            // within this step rather than being teleported there.
            _rb.linearVelocity = (posNow - _rb.position) / dt;
        }

        /// <summary>The flight out of a bar: to the nearest other bar ahead in the swing line, otherwise onto the first floor
        /// ahead, falling back to the old fixed launch when neither is there.</summary>
        Vector3 AimedBarThrow(out string at, out float flight)
        {
            Vector3 root = _rb.position;
            Vector3 dir = _barSwingDir;
            Vector3 chest = root + Vector3.up * 2f;
            // Another bar in the swing line: the flight ends below it, hands at its height.
            SwingHangBar onto = null;
            Vector3 seat = Vector3.zero;
            float seated = float.MaxValue;
            foreach (var bar in SwingHangBar.All)
            {
                if (bar == null || bar == _bar) continue;
                // Each bar is sampled at its point nearest 4 m ahead of the chest along the swing.
                Vector3 closest = bar.Closest(chest + dir * 4f);
                Vector3 across = closest - chest;
                Vector3 forward = new Vector3(across.x, 0f, across.z);
                float along = Vector3.Dot(forward, dir);
                if (along < 1.5f || along > 8.5f) continue;
                if ((forward - dir * along).magnitude > 1.8f) continue;            // not near the line you are swinging along
                // A candidate bar must sit within StairExitRise of chest height.
                if (Mathf.Abs(across.y) > StairExitRise) continue;                 // a bar above or below you is not where you are headed
                if (along >= seated) continue;
                seated = along; onto = bar; seat = closest;
            }
            if (onto != null)
            {
                at = "the bar '" + onto.name + "' " + seated.ToString("0.0") + " m on";
                // The target puts the root 1.85 m below the bar, so the hands meet it.
                return Ballistic(root, seat - Vector3.up * 1.85f, out flight);
            }
            // Otherwise the first floor straight ahead, nearest first.
            for (float step = StairExitRise; step <= FlightAimSnap; step += 0.5f)
            {
                if (Physics.Raycast(root + dir * step + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 7.5f, environmentMask,
                    QueryTriggerInteraction.Ignore) && hit.normal.y >= CourseArcCarry)
                {
                    // Floors more than 4.5 m below the root are passed over in favour of a farther
                    // one.
                    if (hit.point.y < root.y - 4.5f) continue;                                // far below the bar
                    // Not the player's own colliders.
                    if (hit.collider.transform.IsChildOf(transform)) continue;
                    at = "'" + hit.collider.name + "' " + step.ToString("0.0") + " m on";
                    // The landing is aimed 0.9 m past the edge that was hit, 0.1 m above it.
                    return Ballistic(root, hit.point + dir * 0.9f + Vector3.up * 0.1f, out flight);
                }
            }
            at = "nothing ahead";
            flight = 0f;
            // With no target there is no aimed flight: a plain throw of 8.5 m/s forward and 5 m/s
            // up.
            return dir * 8.5f + Vector3.up * 5f;
        }

        /// <summary>Launch velocity for a flight that lands at <paramref name="to"/>, rising under plain gravity and falling
        /// under the heavier fall gravity; <paramref name="flight"/> is its time in the air.</summary>
        Vector3 Ballistic(Vector3 from, Vector3 to, out float flight)
        {
            Vector3 d = to - from;
            Vector3 horiz = new Vector3(d.x, 0f, d.z);
            float dist = horiz.magnitude;
            // Flight time is the distance at 9 m/s, kept between 0.45 and 1 s. For example, 4.5 m
            // and 18 m both hit the bounds, and 6.3 m gives 0.7 s.
            float T = Mathf.Clamp(dist / 9f, 0.45f, 1f);
            float g = gravity, g2 = gravity * fallMultiplier;
            // This is the vertical take-off speed if the whole flight fell under fall gravity,
            // from d.y = vy·T − ½·g2·T². A positive result means the flight rises first, so it is
            // solved again below.
            float vyBase = (d.y + 0.5f * g2 * T * T) / T;
            if (vyBase > 0f)
            {
                // The flight rises first: solve for the take-off speed with plain gravity up to the peak and fall gravity after it.
                float a = (1f - g2 / g) / (2f * g);
                float b = g2 * T / g;
                float c = -0.5f * g2 * T * T - d.y;
                float sq = b * b - 4f * a * c;
                // With no real root, the take-off speed falls back to half of g·T.
                vyBase = sq >= 0f ? (-b + Mathf.Sqrt(sq)) / (2f * a) : g * T * 0.5f;
            }
            // Vertical launch speed stays between −6 m/s and FlightLeavesGround whatever the solve
            // returned.
            vyBase = Mathf.Clamp(vyBase, -6f, FlightLeavesGround);
            flight = T;
            // Horizontal speed covers the distance in T with 4% to spare and never exceeds 14 m/s.
            // For example, 9 m in 1 s launches at 9.36 m/s.
            return (dist > 0.01f ? horiz / dist * Mathf.Min(14f, dist / T * 1.04f) : Vector3.zero) + Vector3.up * vyBase;
        }

        void ReleaseBar(bool launch, string why)
        {
            _barReleaseQueued = false;
            // Without a launch, the player leaves along the swing tangent at the tip speed.
            float perp = _barOmega * BarSwingLength; // speed along the swing, measured at the tip of the rod
            Vector3 tangent = (Mathf.Cos(_barTheta) * _barSwingDir + Mathf.Sin(_barTheta) * Vector3.up) * perp;
            if (launch)
            {
                string spot; float flight;
                tangent = AimedBarThrow(out spot, out flight);
                // The extra 0.1 s keeps the steering on through the landing step.
                if (flight > 0f) _aimedFlightUntil = Time.time + flight + 0.1f; // steer the arc until the flight lands
                why += " → " + spot;
                _takeoffTimer = 0.26f;
            }
            _rb.linearVelocity = tangent;
            BarHanging = false;
            // The released bar cannot be caught again for 0.8 s, and no bar or rope for 0.35 s.
            // Without this, the release would be caught again on the next step.
            _lastBar = _bar;
            _lastBarUntil = Time.time + 0.8f;
            _barCooldownUntil = Time.time + 0.35f;
            // Restores the collision that was switched off at the catch, before the bar reference
            // is cleared.
            if (_barCollider) Physics.IgnoreCollision(_capsule, _barCollider, false);
            _bar = null;
            _barCollider = null;
            _jumpBuffer = 0f; _coyote = 0f;
            ClearFall();
            FreeRunTrace("BAR RELEASE (" + why + ") · " + tangent.magnitude.ToString("0.0") + " m/s");
        }
    }
}
