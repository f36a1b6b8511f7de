/*
 * Drives the megalodon's water movement each frame and its hand-offs between swimming, diving,
 * leaping and re-entering. Swim turns stick and camera into a target yaw, pitch and speed and
 * eases toward them. It then shapes vertical speed near the swim line and the floor, and either
 * launches into the air through Launch or hands whole frames to Plunge while _mPl is set. Reenter
 * turns the stored air velocity _mVel into water state and starts a plunge after a steep, fast
 * entry. Plunge runs its own drag and pull-out until PlungeOut returns control with a rise window,
 * and MegaBorn resets all this shared state plus the pose fields.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        // The megalodon: it swims smoothly and leaps or breaches into the air. A steep, fast
        // entry turns into a plunge: it carries on down its line until its fins take hold,
        // then levels out and turns back up.

        void Swim(float dt, float now, Vector3 p, float s, bool own, float g)
        {
            // tail is the body length used for probe distances and effect sizes; PlungeOut's log
            // divides by the same 7.15 * MegaScale.
            float big = MegaScale, tail = 7.15f * big;

            Camera cam = UnityEngine.Camera.main;
            Vector3 lk = cam != null ? cam.transform.forward : _motor.transform.forward;
            Vector3 flat = new Vector3(lk.x, 0f, lk.z);
            // When the camera looks nearly straight up or down its flattened forward vanishes, so
            // the current yaw supplies the horizontal forward instead.
            flat = flat.sqrMagnitude > 1e-4f ? flat.normalized : Quaternion.Euler(0f, _mYaw, 0f) * Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, flat);
            Vector2 mv = _input.Move;

            bool want = RunAsked();
            bool jMain = _input.JumpHeld;
            // jump is true only on the frame the button goes down, while jMain stays true as long
            // as it is held.
            bool jump = jMain && !_mJumpWas;
            _mJumpWas = jMain;
            // The burst message is logged once per press of run, on its rising edge.
            if (want && !_mBurstWas) Say($"burst at {_mSpeed:0} m/s");
            _mBurstWas = want;

            // line is the swim line just under the surface s, top means within 0.7 m of it or
            // above, and floor keeps 0.55 * MegaScale above whatever Floor returns.
            float line = s - 0.32f * big - AimHold;
            float floor = Floor(p, s, own) + 0.55f * MegaScale;
            bool top = p.y > line - 0.7f;
            // insideFor counts seconds since the last entry; MegaBorn sets _mInAt to -9 and
            // PlungeOut sets it one second back, so both read as long settled.
            float insideFor = now - _mInAt;

            // Near the top, unless the camera looks well down (lk.y below -0.42), forward stick
            // steers along the flat heading so the shark holds the line; otherwise it follows the
            // full look direction and can dive.
            Vector3 stick = (top && lk.y > -0.42f ? flat : lk) * mv.y + right * mv.x;
            float mag = Mathf.Clamp01(stick.magnitude);
            // With no stick the target pitch is half the current pitch, so each frame the nose
            // relaxes toward level.
            float wantYaw = _mYaw, wantPitch = Mathf.Lerp(_mPitch, 0f, 0.5f);
            if (mag > 0.1f)
            {
                Vector3 dir = stick / Mathf.Max(1e-4f, stick.magnitude);
                Vector2 h = new Vector2(dir.x, dir.z);
                // Yaw is only taken from a stick direction with a horizontal part, so a purely
                // vertical direction keeps the old heading.
                if (h.sqrMagnitude > 1e-4f) wantYaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                wantPitch = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            }

            // autoNose is the pitch the stick asked for, or -90 with no stick, so headingUp below
            // can tell a player's climb from the automatic rise.
            float autoNose = mag > 0.1f ? wantPitch : -90f;
            // Holding jump above 0.8 * LeapMin lifts the nose to at least the leap angle, 6°
            // steeper when more than 3 m under the line.
            if ((jMain || jump) && _mSpeed > LeapMin * 0.8f)
                wantPitch = Mathf.Max(wantPitch,
                    LeapAngle(_mSpeed, false) + (p.y < line - 3f ? 6f : 0f));

            bool spin = _mgDo == MgDo.Thrash;
            float wantSpeed;
            // Target speed is MegaTop when running, cruise scaled from 0.35 to 1 by stick size, or
            // else 3 m/s; holding jump keeps at least MegaCruise or 17 m/s.
            if (want) wantSpeed = MegaTop;
            else if (mag > 0.05f) wantSpeed = MegaCruise * Mathf.Lerp(0.35f, 1f, mag);
            else wantSpeed = 3f;
            if (jMain) wantSpeed = Mathf.Max(wantSpeed, Mathf.Max(MegaCruise, 17f));

            // speedTime is the SmoothDamp time: 0.55 s speeding up while running, 0.9 s otherwise,
            // 1.5 s slowing down; during Thrash speed is capped and the time cut to 0.35 s.
            float speedTime = wantSpeed > _mSpeed ? (want ? 0.55f : 0.9f) : 1.5f;
            if (spin)
            {
                wantSpeed = Mathf.Min(wantSpeed, Mathf.Max(3f, SwallowFor * MegaCruise));
                speedTime = 0.35f;
            }
            // A lunge request is consumed once and adds 0.3 * MegaCruise along the body, to the
            // plunge velocity when plunging or else to the speed, capped at 1.1 * MegaTop either
            // way.
            if (_mgLunge)
            {
                _mgLunge = false;
                if (_mPl) _mPlV = Vector3.ClampMagnitude(
                    _mPlV + Quaternion.Euler(-_mPitch, _mYaw, 0f) * Vector3.forward * (0.3f * MegaCruise), MegaTop * 1.1f);
                else _mSpeed = Mathf.Min(MegaTop * 1.1f, _mSpeed + 0.3f * MegaCruise);
            }

            _mgNearTop = top;
            // While plunging, Plunge owns the frame and nothing below runs; the stick yaw is
            // passed only while the stick is active.
            if (_mPl) { Plunge(dt, now, p, s, own, mag > 0.1f ? wantYaw : _mYaw, wantSpeed); return; }

            float yawTime = 0.32f, pitchTime = 0.38f;
            // The rise window PlungeOut opens adds 2.2° of climb per metre under the line, up to
            // 26° (5 m under gives 11°); steering more than 12° down cancels it, as does reaching
            // the top.
            if (now < _mRiseUntil && !top && _mDo == MegaDo.Swim)
            {
                if (wantPitch > -12f) wantPitch = Mathf.Max(wantPitch, Mathf.Clamp((line - p.y) * 2.2f, 0f, 26f));
                else _mRiseUntil = -9f;
            }
            else if (top) _mRiseUntil = -9f;

            // Dip forces a steep, fast dive and turns into Rise after AimHold seconds or within 1
            // m of the floor.
            if (_mDo == MegaDo.Dip)
            {
                wantPitch = -55f;
                wantSpeed = Mathf.Max(12f, _mSpeed * 0.7f);
                pitchTime = 0.12f;
                speedTime = 0.25f;
                if (now - _mDoAt > AimHold || p.y < floor + 1f)
                {
                    _mDo = MegaDo.Rise;
                    _mDoAt = now;
                }
            }
            else if (_mDo == MegaDo.Rise)
            {
                // Rise climbs at _mBreachSp when it is set, else at 30 + 2·sqrt(MegaScale) m/s
                // (about 33.2 at scale 2.6), and returns to Swim after PlungePullG seconds.
                float climb = _mBreachSp > 1f ? _mBreachSp : (30f + 2f * Mathf.Sqrt(MegaScale));
                wantPitch = LeapAngle(climb, true);
                wantSpeed = climb;
                pitchTime = 0.12f;
                speedTime = 0.2f;
                if (now - _mDoAt > PlungePullG) _mDo = MegaDo.Swim;
            }

            // For the first 0.3 s after entry the target pitch is the current one, so the entry
            // angle carries on.
            if (insideFor < 0.3f && _mDo == MegaDo.Swim) wantPitch = _mPitch;

            // The turn limit shrinks above 12 m/s: at 24 m/s the factor is 0.5^0.6, about 0.66, so
            // 95°/s at MegaTurn 1 becomes about 63°/s.
            float turnRate = 95f * Mathf.Max(0.2f, MegaTurn) * Mathf.Pow(12f / Mathf.Max(12f, _mSpeed), 0.6f);
            _mYaw = Mathf.SmoothDampAngle(_mYaw, wantYaw, ref _mYawV, yawTime, turnRate, dt);
            // Pitch is clamped to -70..85° and may turn at 420°/s in Dip or Rise, against 160°/s
            // in plain swimming.
            _mPitch = Mathf.SmoothDampAngle(_mPitch, Mathf.Clamp(wantPitch, -70f, 85f), ref _mPitchV,
                pitchTime, _mDo != MegaDo.Swim ? 420f : 160f, dt);
            _mSpeed = Mathf.SmoothDamp(_mSpeed, wantSpeed, ref _mSpeedV, speedTime,
                Mathf.Infinity, dt);

            Vector3 t = Quaternion.Euler(-_mPitch, _mYaw, 0f) * Vector3.forward;
            Vector3 v = t * _mSpeed;

            // headingUp ignores a nose raised only by the rise window: while that window is open
            // the stick itself must ask for more than 12°.
            bool headingUp = _mPitch > 12f && (now >= _mRiseUntil || autoNose > 12f);
            // fastUp means this frame may become a leap; outside Rise it also needs LeapMin speed
            // and 0.35 s since entry, so a fresh entry cannot bounce straight back out.
            bool fastUp = _mDo == MegaDo.Rise
                || (_mSpeed >= LeapMin && (headingUp || jMain || jump) && insideFor > 0.35f);
            // ke is the upward speed that reaches a height of AimHold·2.25·big + 1 under gravity
            // g, from v² = 2gh; Launch raises its exit to the same height.
            float ke = Mathf.Sqrt(2f * g * (AimHold * 2.25f * big + 1f));
            float lift = LeapAngle(_mSpeed, _mDo == MegaDo.Rise);
            // heave is the depth band under the line where a leap is set up; it widens with speed
            // and with the leap angle.
            float heave = HeaveUp * tail + 0.3f * _mSpeed * Mathf.Sin(lift * Mathf.Deg2Rad);
            // Inside that band the nose swings toward the leap angle at 140°/s and the velocity is
            // rebuilt from it; within HeaveUp·tail, vertical speed is also pushed toward ke at 60
            // m/s² and the pitch follows the real climb angle.
            if (fastUp && v.y > -0.5f && p.y > line - heave)
            {
                _mPitch = Mathf.MoveTowardsAngle(_mPitch, lift, 140f * dt);
                // Zeroing the SmoothDamp velocity keeps the next SmoothDampAngle from fighting
                // this direct pitch change.
                _mPitchV = 0f;
                v = Quaternion.Euler(-_mPitch, _mYaw, 0f) * Vector3.forward * _mSpeed;
                if (p.y > line - HeaveUp * tail && v.y < ke)
                {
                    v.y = Mathf.MoveTowards(v.y, ke, 60f * dt);
                    float vm = v.magnitude;
                    if (vm > 1f) _mPitch = Mathf.MoveTowardsAngle(_mPitch,
                        Mathf.Asin(Mathf.Clamp(v.y / vm, -1f, 1f)) * Mathf.Rad2Deg, 140f * dt);
                }

                t = v / Mathf.Max(1e-3f, v.magnitude);
            }

            // At the line while rising, a fastUp frame with vertical speed of at least
            // SpinCatch·ke leaves through Launch and ends Swim; just under the line and nearly
            // level, a pull of 1.5 m/s per metre settles the body onto it instead.
            if (p.y >= line - 0.05f && v.y > 0f)
            {
                bool rise = _mDo == MegaDo.Rise;
                if (fastUp && v.y >= SpinCatch * ke)
                {
                    _mSpeed = v.magnitude;
                    Launch(p, s, v.normalized, rise);
                    return;
                }

                // Without fastUp the climb is capped at three times the remaining distance, which
                // turns negative above the line and draws the body back down, and a raised nose
                // levels at 60°/s.
                if (!fastUp) { v.y = Mathf.Min(v.y, (line - p.y) * 3f); if (_mPitch > 0f) _mPitch = Mathf.MoveTowardsAngle(_mPitch, 0f, 60f * dt); }
            }
            else if (top && p.y < line && Mathf.Abs(_mPitch) < 8f && v.y > -1f)
                v.y += (line - p.y) * 1.5f;

            // Below the floor while sinking, the body is pushed up at three times its depth under
            // it, a nose-down pitch levels at 90°/s, and a Dip switches to Rise.
            if (p.y < floor && v.y < 0f)
            {
                v.y = Mathf.Max(v.y, (floor - p.y) * 3f);
                if (_mPitch < 0f) _mPitch = Mathf.MoveTowardsAngle(_mPitch, 0f, 90f * dt);
                if (_mDo == MegaDo.Dip) { _mDo = MegaDo.Rise; _mDoAt = now; }
            }

            // A point 0.35 body lengths ahead along the horizontal motion is probed; when
            // SurfaceAt returns false there, horizontal motion stops and speed eases to 3 m/s at
            // 60 m/s².
            Vector3 across = new Vector3(v.x, 0f, v.z);
            if (across.sqrMagnitude > 0.01f
                && !SwingSwim.SurfaceAt(p + across.normalized * (0.35f * tail), out _, out _))
            {
                v.x = v.z = 0f;
                _mSpeed = Mathf.MoveTowards(_mSpeed, 3f, 60f * dt);
            }

            _rb.linearVelocity = v;
            _motor.FaceYaw(_mYaw);

            float str = _mSpeed;
            bool hitting = p.y > line - 1.5f;
            // Spray strength runs from 0 at 9 m/s to 1 at 34 m/s while within 1.5 m of the line,
            // so 21.5 m/s gives 0.5.
            _mSprayK = hitting ? Mathf.Clamp01((str - 9f) / 25f) : 0f;

            Vector3 fwd = new Vector3(t.x, 0f, t.z);
            // With a vertical heading, the flat camera forward stands in for the horizontal
            // direction.
            fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : flat;
            // Within 0.6 m of the line a touch is added 1.7·MegaScale along the yaw's local -z;
            // its size grows 0.05·MegaScale per m/s and its strengths scale with speed over 14,
            // reaching full at 14 m/s.
            if (hitting && str > 1f && p.y > line - 0.6f)
            {
                float grip = Mathf.Clamp01(str / 14f);
                Vector3 snout = p + Quaternion.Euler(0f, _mYaw, 0f) * new Vector3(0f, 0f, -1.7f * MegaScale);
                SwingBoats.AddTouch(new Vector2(snout.x, snout.z), new Vector2(fwd.x, fwd.z),
                    (0.35f + 0.05f * str) * MegaScale, 0.09f * MegaScale,
                    0.55f * grip,
                    0.2f * grip);
            }

            if (_mSprayK > 0f)
            {
                Vector3 nose = p + fwd * (0.2f * tail);
                SwingBoats.AddTouch(new Vector2(nose.x, nose.z), new Vector2(fwd.x, fwd.z),
                    0.85f * tail, 0.42f * MegaScale, _mSprayK, 0.6f * _mSprayK);
                // The drop count is 1 + round(3·spray), from 1 to 4; at spray 0.5, RoundToInt(1.5)
                // gives 2, so 3 drops, alternating sides by index and each thrown sideways, up and
                // forward in proportion to speed.
                if (SwingBoats.CanSpray)
                {
                    Vector3 back = p + fwd * (SwallowFor * tail);
                    // Drops start at the surface height s rather than at the body.
                    back.y = s;
                    Vector3 side = Vector3.Cross(Vector3.up, fwd);
                    int n = 1 + Mathf.RoundToInt(3f * _mSprayK);
                    for (int i = 0; i < n; i++)
                    {
                        float s2 = (i % 2 == 0) ? 1f : -1f;
                        Vector3 pv = side * (s2 * (2f + str * 0.14f))
                            + Vector3.up * (2f + str * 0.16f * Random.Range(0.6f, 1.1f))
                            + fwd * (str * 0.35f);
                        SwingBoats.DiveDrop(back + side * (s2 * 0.3f * MegaScale), pv,
                            Random.Range(0.12f, 0.3f) * MegaScale / 2.6f, Random.Range(0.7f, 1.3f), 0.8f,
                            true, -1f);
                    }
                }
            }
        }

        /// <summary>
        /// Steps one plunge frame: the nose follows the travel direction _mPlV until the fins take
        /// hold, then pulls toward a climb and bends the travel after it, with drag, a bed check
        /// and exit tests that each end in PlungeOut.
        /// </summary>
        void Plunge(float dt, float now, Vector3 p, float s, bool own, float wantYaw, float wantSpeed)
        {
            float big = MegaScale, tail = 7.15f * big;
            // tScale is 1 at MegaScale 2.6; larger bodies stretch the hold ramps and get a slower
            // pull.
            float tScale = Mathf.Sqrt(MegaScale / 2.6f);
            Vector3 v0 = _mPlV;
            float sp = v0.magnitude;
            if (sp < 1f) { PlungeOut(now, "spent"); return; }

            Vector3 dir = v0 / sp;
            float deg = Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 body = Quaternion.Euler(-_mPitch, _mYaw, 0f) * Vector3.forward;
            float lag = Vector3.Angle(body, dir) * Mathf.Deg2Rad;

            float age = now - _mPlAt;
            // _mPlDeep keeps the deepest point reached, for the exit log.
            _mPlDeep = Mathf.Max(_mPlDeep, s - p.y);
            // The floor is raised in proportion to how steeply the travel points down, up to
            // 1.1·big, so a steep dive sees the bed sooner.
            float floor = Floor(p, s, own) + 0.55f * MegaScale + Mathf.Max(0f, -dir.y) * 1.1f * big;
            float clearance = p.y - floor;

            float lag01 = Mathf.Sin(lag);
            float k = (PlungeCd / MegaScale) * (1f + 3f * lag01 * lag01);
            // Drag is applied as sp/(1 + k·sp·dt), a quadratic drag step that cannot flip the
            // sign; travel broadside to the body (lag) raises k up to four times.
            sp /= (1f + k * sp * dt);

            const float g = 24.525f;
            // bound estimates the depth lost turning from the current downward angle under the
            // fixed 24.525 m/s² pull: at 30 m/s and 60° down it is 900/49.05·0.5, about 9.2 m, and
            // bed then fires under about 13.7 m of clearance.
            float bound = deg < 0f ? sp * sp / (2f * g) * (1f - Mathf.Cos(deg * Mathf.Deg2Rad)) : 0f;
            bool bed = clearance < 1.1f * bound + 0.5f + 0.12f * sp * Mathf.Max(0f, -dir.y);

            if (!_mPlHold)
            {
                // The fins take hold on the first of these: the hold time from Reenter running
                // out, the bed coming near, or travel flatter than 3° down; _mPlBedNear marks a
                // bed trigger, which shortens the ramp below.
                bool timeout = age > _mPlHoldT;
                if (timeout || bed || deg > -3f)
                {
                    _mPlHold = true;
                    _mPlHoldAt = now;
                    _mPlBedNear = bed && !timeout;
                    Say($"plunge · its fins take hold {s - p.y:0.0} m down at {sp:0} m/s, {-deg:0}° down, {age:0.00} s in"
                        + (_mPlBedNear ? $" (the bed {clearance:0.0} m under its snout)" : ""));
                }
            }

            float wantPitchP, pitchRate;
            if (!_mPlHold)
            {
                // Before the hold, the nose just follows the travel angle at 240°/s.
                wantPitchP = deg;
                pitchRate = 240f;
            }
            else
            {
                // After the hold, the pitch rate ramps in by Smooth over 0.12 s or 0.3 s, times
                // tScale.
                float k01 = Smooth((now - _mPlHoldAt) / ((_mPlBedNear ? 0.12f : 0.3f) * tScale));
                // cap is the turn rate a g pull gives at this speed, g/sp rad/s, about 46.8°/s at
                // 30 m/s; when diving with clearance left, bankC is the rate that levels within
                // it, and cap takes the larger of the two, at most double.
                float cap = g / Mathf.Max(5f, sp) * Mathf.Rad2Deg;
                if (deg < 0f && clearance > 0.3f)
                {
                    float bankC = sp * (1f - Mathf.Cos(deg * Mathf.Deg2Rad)) / clearance * Mathf.Rad2Deg;
                    cap = Mathf.Min(Mathf.Max(cap, bankC), 2f * cap);
                }

                // The climb target grows by 0.5° per metre of depth, from PlungeClimb up to 32°.
                wantPitchP = Mathf.Clamp(PlungeClimb + 0.5f * (s - p.y), PlungeClimb, 32f);
                pitchRate = (cap + 25f) * k01;
            }

            _mPitch = Mathf.MoveTowardsAngle(_mPitch, wantPitchP, pitchRate * dt);
            // The SmoothDamp pitch velocity is zeroed because this path moves pitch directly; yaw
            // is steered, at most 45°/s, only once the fins hold.
            _mPitchV = 0f;
            if (_mPlHold) _mYaw = Mathf.SmoothDampAngle(_mYaw, wantYaw, ref _mYawV, 0.5f, 45f, dt);

            body = Quaternion.Euler(-_mPitch, _mYaw, 0f) * Vector3.forward;
            float pull = (_mPlHold ? 0.2f : 0.12f) * sp / tScale;
            // Travel bends toward the body by 1 - exp(-pull·dt), which does not depend on frame
            // rate: at 30 m/s with hold and tScale 1, pull is 6/s and a 0.02 s frame turns about
            // 11% of the way.
            dir = Vector3.Slerp(dir, body, 1f - Mathf.Exp(-pull * dt)).normalized;

            if (_mPlHold)
            {
                // After the hold, a speed below the larger of 0.55·MegaCruise and the Swim target
                // rises toward it at 5/tScale m/s².
                float sustain = Mathf.Max(wantSpeed, 0.55f * MegaCruise);
                if (sp < sustain) sp = Mathf.MoveTowards(sp, sustain, 5f / tScale * dt);
            }

            Vector3 v = dir * sp;
            // Below the floor while sinking, vertical speed is pushed up, the whole velocity is
            // cut by half the sink speed over speed (bite 10 at 20 m/s keeps 75%), the nose levels
            // and the hold is forced on.
            if (clearance < 0f && v.y < 0f)
            {
                float bite = -v.y;
                v.y = Mathf.Max(v.y, -clearance * 3f);
                v *= 1f - Mathf.Clamp01(0.5f * bite / Mathf.Max(1f, sp));
                if (_mPitch < 0f) _mPitch = Mathf.MoveTowardsAngle(_mPitch, 0f, 120f * dt);
                if (!_mPlHold) { _mPlHold = true; _mPlHoldAt = now; }

                // Impact effects fire only above 2 m/s of sink and at most once per 0.6 s.
                if (now - _mPlBedAt > 0.6f && bite > 2f)
                {
                    _mPlBedAt = now;
                    Vector3 nose = p + body * (1.1f * big);
                    SwingSfx.Sea("boom_sub", nose,
                        Mathf.Clamp(AimHold + bite / 25f, AimHold, 1f), 30f);
                    Shake(Mathf.Clamp(bite / 14f, 0.25f, 1f));
                    FxAt(MegaFxKind.BedStrike, new Vector3(nose.x, Floor(p, s, own), nose.z), v,
                        Mathf.Clamp(bite / 10f, 0.2f, 1f) * 0.5f * tail);
                    Say($"plunge · struck the bed {s - p.y:0.0} m down at {bite:0} m/s down");
                }
            }

            // Same probe ahead as in Swim, but speed is not eased here; it comes from v just
            // below.
            Vector3 across = new Vector3(v.x, 0f, v.z);
            if (across.sqrMagnitude > 0.01f
                && !SwingSwim.SurfaceAt(p + across.normalized * (0.35f * tail), out _, out _))
            { v.x = 0f; v.z = 0f; }

            // _mPlV carries the velocity into the next frame, _mSpeed mirrors it for Swim and
            // PlungeOut, and spray stays off while plunging.
            _mPlV = v;
            _mSpeed = v.magnitude;
            _mSpeedV = 0f;
            _rb.linearVelocity = v;
            _motor.FaceYaw(_mYaw);
            _mSprayK = 0f;

            float line = s - 0.32f * big - AimHold;
            // The exits are checked in order: held over 0.25 s with the travel climb within 8° of
            // the target, above the line and rising, under 3.5 m/s, older than 6 s.
            float pitchOut = Mathf.Asin(Mathf.Clamp(v.y / Mathf.Max(0.1f, v.magnitude), -1f, 1f)) * Mathf.Rad2Deg;
            if (_mPlHold && now - _mPlHoldAt > 0.25f && pitchOut > wantPitchP - 8f)
            { PlungeOut(now, "levelled and turned up"); return; }
            if (p.y > line && v.y > 0f) { PlungeOut(now, "back at the top"); return; }

            if (_mSpeed < 3.5f) { PlungeOut(now, "spent"); return; }
            if (age > 6f) PlungeOut(now, "six seconds");
        }

        /// <summary>
        /// Ends the plunge and hands back to Swim: speed is at least 3 m/s from the last plunge
        /// velocity, every damp velocity is cleared so SmoothDamp restarts from rest, and a rise
        /// window of PlungePullG seconds opens.
        /// </summary>
        void PlungeOut(float now, string why)
        {
            _mPl = false;
            _mSpeed = Mathf.Max(3f, _mPlV.magnitude);
            _mSpeedV = 0f;
            _mPitchV = 0f;
            _mYawV = 0f;
            _mRiseUntil = now + PlungePullG;
            // Backdating entry by one second puts insideFor past both the 0.3 s pitch hold and the
            // 0.35 s leap delay in Swim.
            _mInAt = now - 1f;
            // Depth is also logged as a fraction of 7.15·MegaScale, the same length as tail.
            Say($"plunge · {why}: its head {_mPlDeep:0.0} m down at the deepest ({_mPlDeep / Mathf.Max(1f, 7.15f * MegaScale):0.00} of its length), in at {_mPlFrom:0} m/s, {now - _mPlAt:0.0} s");
        }

        /// <summary>
        /// Leaves the water along dir at the current speed and raises vertical speed to at least
        /// ke, so any exit reaches the ride height; this ke uses _motor.gravity rather than the g
        /// passed to Swim.
        /// </summary>
        void Launch(Vector3 p, float s, Vector3 dir, bool breach)
        {
            float big = MegaScale;
            float g = _motor.gravity;
            float tail = 7.15f * big;

            Vector3 v = dir * _mSpeed;
            float ride = AimHold * 2.25f * big + 1f;
            float ke = Mathf.Sqrt(2f * g * ride);
            if (v.y < ke) v.y = ke;

            // _mVel is what Reenter later reads, and _mDo goes back to Swim, so a Rise ends here.
            _mVel = v;
            _mAir = true;
            _mBreach = breach;
            _mDrop = false;
            _mPl = false;
            _mAirAt = Time.time;
            _mDo = MegaDo.Swim;
            _rb.linearVelocity = v;

            float str = v.magnitude;
            // Splash and effects sit on the surface a quarter body length ahead horizontally; a
            // breach gets a larger splash, a rumble and its own sound and effect.
            Vector3 liftOff = new Vector3(p.x, s, p.z) + new Vector3(dir.x, 0f, dir.z) * (0.25f * tail);
            SwingBoats.Splash(liftOff, v * AimHold, (breach ? 3.5f : 1.2f + 0.05f * str) * MegaScale / 2.6f);
            SwingSfx.Sea(breach ? "shark_breach" : "resurface", liftOff,
                breach ? ApeFlipFor : Mathf.Clamp(0.6f + str / 60f, 0.6f, 1.1f),
                breach ? MegaLine : ApeAimPlant);
            if (breach) SwingRumble.Pulse(0.5f, 0.7f, 0.25f);
            FxAt(breach ? MegaFxKind.Breach : MegaFxKind.Leave, liftOff, v, tail);
            // The logged height is v.y²/2g and the time is 2·v.y/g, so v.y 15 under g 20 gives 5.6
            // m and 1.5 s.
            Say((breach ? "breach" : "leap") + $" at {str:0} m/s, {Mathf.Asin(Mathf.Clamp(v.y / Mathf.Max(0.1f, str), -1f, 1f)) * Mathf.Rad2Deg:0} degrees up, "
                + $"{v.y * v.y / (2f * Mathf.Max(1f, g)):0.0} m high, {2f * v.y / Mathf.Max(1f, g):0.0} s up");
        }

        /// <summary>
        /// Turns the air velocity _mVel into water state on entry and starts a plunge when sinking
        /// faster than 3 m/s at over 8 m/s.
        /// </summary>
        void Reenter(Vector3 p, float s)
        {
            float big = MegaScale;
            float tail = 7.15f * big;
            float now = Time.time;
            Vector3 v = _mVel;
            float str = v.magnitude;
            float sink = Mathf.Max(0f, -v.y);
            // drop is a hard fall: only after MegaBorn began in the air, and only when sinking
            // faster than 18 m/s.
            bool drop = _mDrop && sink > 18f;
            bool breach = _mBreach;

            _mAir = false;
            _mInAt = now;
            _mgInAt = now;
            // Kept fraction of speed: 0.94 after a leap or breach, 0.88 for a soft drop, 0.8 for a
            // hard one.
            float keep = !_mDrop ? 0.94f : drop ? 0.8f : 0.88f;
            v *= keep;
            str *= keep;
            Vector3 flatV = new Vector3(v.x, 0f, v.z);
            // Yaw follows horizontal travel above 0.5 m/s, and pitch is clamped to -88..10°, so an
            // entry never starts steeply upward.
            if (flatV.sqrMagnitude > 0.25f) _mYaw = Mathf.Atan2(flatV.x, flatV.z) * Mathf.Rad2Deg;
            float pitch = Mathf.Asin(Mathf.Clamp(v.y / Mathf.Max(0.1f, str), -1f, 1f)) * Mathf.Rad2Deg;
            _mPitch = Mathf.Clamp(pitch, -88f, 10f);
            _mYawV = _mPitchV = 0f;
            _mSpeed = str;
            _mSpeedV = 0f;

            if (sink > 3f && str > 8f)
            {
                float tScale = Mathf.Sqrt(MegaScale / 2.6f);
                _mPl = true;
                _mPlHold = false;
                _mPlBedNear = false;
                _mPlAt = now;
                _mPlHoldAt = -9f;
                _mPlV = v;
                _mPlFrom = str;
                _mPlDeep = 0f;
                _mPlBedAt = -9f;
                // Hold time is the longer of 0.3..0.6 s (rising with speed from 12 to 42 m/s)
                // times tScale, and the time to travel 0.9 body lengths plus 0.5 m, plus 0.2 s; at
                // scale 2.6 and 30 m/s these are 0.48 s and about 0.77 s.
                _mPlHoldT = Mathf.Max((0.3f + 0.3f * Mathf.Clamp01((str - 12f) / 30f)) * tScale,
                    (0.9f * tail + 0.5f) / Mathf.Max(8f, str) + 0.2f);
            }
            else _mPl = false;

            // The flex kick is larger for a hard drop and reaches full strength at 30 m/s.
            _mgFlexV += (drop ? 0.5f : 0.3f) * Mathf.Clamp01(str / 30f);

            Vector3 at = new Vector3(p.x, s, p.z);
            // Splash sizes: 7 for a hard drop, 3.5 + 0.08·speed for a soft one, 0.9 + 0.03·speed
            // otherwise, all scaled by big/2.6.
            SwingBoats.Splash(at, v * 0.3f,
                (drop ? 7f : _mDrop ? 3.5f + 0.08f * str : 0.9f + 0.03f * str) * big / 2.6f);
            // Only hard drops and breaches call Boats and Contact; other entries play a sound,
            // with a shake only after a soft drop.
            if (drop)
            {
                SwingSfx.Sea("wave_crash", at, 1.4f, 50f);
                SwingSfx.Sea("boom_sub", at, 1f, MegaLine);
                Boats(at, 0.6f * tail, Vector3.down, 10f + 0.25f * sink, 6f);
                Contact(0f, 0f, 0.25f, SwingContact.Strikes.All, 240f, 50f, 160f, true, "his fall", null, true);
                Shake(1.4f);
            }
            else if (breach)
            {
                SwingSfx.Sea("impact_water", at, Mathf.Clamp(0.5f + str / 60f, 0.5f, 1.1f), 30f);
                Boats(at, 0.25f * tail, Vector3.down, 6f + 0.15f * sink, 3f);
                Contact(0f, 0f, 0.25f, SwingContact.Strikes.All, 240f, 50f, 160f, true, "his breach", null, true);
                Shake(0.45f);
            }
            else
            {
                SwingSfx.Sea(str > 25f ? "impact_water" : "splash", at,
                    Mathf.Clamp(0.5f + str / 50f, 0.5f, 1.2f), 26f);
                if (_mDrop) Shake(0.5f);
            }

            FxAt(drop ? MegaFxKind.Crash : MegaFxKind.Enter, at, v, drop ? tail : 0.35f * tail);
            if (_mDrop) Say($"into the water as the megalodon at {str:0} m/s");
            Say($"in head first at {str:0} m/s, {-pitch:0}° down" + (_mPl ? $", on down its line {_mPlHoldT:0.00} s before its fins take hold" : ""));
            // The breach and drop flags are one-shot and cleared once the entry is handled.
            _mBreach = false;
            _mDrop = false;
        }

        /// <summary>
        /// Starts the megalodon from the motor's current velocity and resets all swim, plunge and
        /// pose state, so no earlier motion or animation carries over.
        /// </summary>
        void MegaBorn(float yaw)
        {
            Vector3 v = _motor != null ? _motor.Velocity : Vector3.zero;
            float str = v.magnitude;
            Vector2 h = new Vector2(v.x, v.z);
            _mYaw = h.sqrMagnitude > 0.25f ? Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg : yaw;
            float hm = h.magnitude;
            // Under SwingSwim.Holding, pitch comes from vertical against horizontal speed, clamped
            // to -35..25° and only above 2 m/s horizontal; otherwise it comes from the velocity
            // direction, clamped to -70..60°.
            if (SwingSwim.Holding)
                _mPitch = hm > 2f ? Mathf.Clamp(Mathf.Atan2(v.y, hm) * Mathf.Rad2Deg, -35f, 25f) : 0f;
            else
                _mPitch = str > 1f ? Mathf.Clamp(Mathf.Asin(Mathf.Clamp(v.y / str, -1f, 1f)) * Mathf.Rad2Deg, -70f, 60f) : 0f;
            // Speed carries over only under SwingSwim.Holding; starting in the air sets _mDrop, so
            // the first Reenter counts as a drop.
            _mSpeed = SwingSwim.Holding ? str : 0f;
            _mSpeedV = 0f;
            _mYawV = _mPitchV = 0f;
            _mVel = v;
            _mDo = MegaDo.Swim;
            _mBreach = false;
            _mAir = _motor != null && !_motor.Grounded && !SwingSwim.Holding;
            _mDrop = _mAir;
            _mAirAt = Time.time;
            // _mInAt of -9 makes insideFor large, so no entry delays apply at the start.
            _mInAt = -9f;
            _dYaw = _mYaw; _dPitch = _mPitch;
            _dYawV = _dPitchV = _dBank = _dBankV = _dBend = _dBendV = 0f;
            _dRate = 2f; _dRateV = 0f; _dSwim = 0.4f; _dSwimV = 0f;
            _poseFrame = -1;
            _mgDo = MgDo.None;
            _mgX = _mgB = -9f;
            _mgLunge = false;
            _mgReactT0 = -9f;
            // Taking the current HurtAt treats any hurt recorded before this start as already
            // seen.
            _mgHurtSeen = SwingPlayerDamage.HurtAt;
            _mgThrust = 0.35f; _mgThrustV = 0f; _mgSpeedWas = _mSpeed;
            _mgArch = _mgArchV = 0f;
            _mgWave = MgWaveFor(0.35f); _mgWaveV = 0f;
            _mgPitchWas = _mPitch;
            _mgJaw = _mgJawV = _mgOut = _mgOutV = _mgYaw = _mgYawV = _mgRoll = _mgRollV = _mgLift = _mgLiftV = _mgBend = _mgBendV = 0f;
            _mgWet = _mAir ? 0f : 1f; _mgWetV = 0f;
            _mPl = _mPlHold = _mPlBedNear = false;
            _mRiseUntil = -9f;
            _mBreachSp = 0f;
            _mgHead = _mgHeadV = _mgUpper = _mgUpperV = _mgEye = _mgEyeV = _mgFlex = _mgFlexV = 0f;
            _mgLandAt = -9f; _mgLandK = 0f;
            _mgAcc = 0f;
            // The fixed counts of 5 and 2 need _mgGill, _mgGillV and the pectoral arrays to hold
            // at least that many entries.
            for (int i = 0; i < 5; i++) _mgGill[i] = _mgGillV[i] = 0f;
            for (int i = 0; i < 2; i++)
            {
                _mgPecD[i] = _mgPecDV[i] = 0f;
                _mgPecA[i] = _mgPecAV[i] = 0f;
                _mgPecS[i] = _mgPecSV[i] = 0f;
            }
            _mgYawRate = _mgPitchRate = 0f;
        }

        /// <summary>
        /// Wave value for a thrust clamped to 0..1, as 0.715·(0.55 + SwallowFor·thrust); MegaBorn
        /// starts it at thrust 0.35.
        /// </summary>
        static float MgWaveFor(float thrust) => 0.715f * (0.55f + SwallowFor * Mathf.Clamp01(thrust));
    }
}
