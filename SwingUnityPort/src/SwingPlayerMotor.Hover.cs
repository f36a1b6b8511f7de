/*
 * Runs the character's hover around a lock-on point taken from the SwingLockOn component, plus a
 * set of read-only accessors over the motor's state. TickPointHover is the per-step entry: it
 * opens a stopping phase, then orbits the point, hands off to MarkGo or ZoomIn when the zoom chord
 * is armed, or goes to TickBareHover when the lock has no point. The orbit is stored as radius,
 * azimuth and height in the point's frame; SeatHover writes them and HoverOffset rebuilds the
 * vector. PutDown ends a hover by clearing the point and starting a landing.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingPlayerMotor : MonoBehaviour
    {
        // hovering: going to the marked spot in one motion
        private bool MarkGo(bool press, Vector3 T, Vector3 Vt, Vector3 Vf,
            Quaternion F, Vector3 p, Vector3 v, float dt)
        {
            // A kinematic body can't be steered by velocity, so the trip is dropped and false is
            // returned; the caller then runs the ordinary orbit.
            if (_rb.isKinematic) { _markGoing = false; return false; }
            int mk = _pointLock.HoverSerial;
            // A trip starts only on a press, and only if none is running or the lock's serial has
            // changed. The serial and start time are recorded for the checks below.
            if (press && (!_markGoing || mk != _markGoSerial))
            {
                _markGoing = true;
                _markGoSerial = mk;
                _markGoAt = Time.time;
                Debug.Log("[SWING] hover · going to the mark, " +
                    (T - p).magnitude.ToString("F0") + " m");
            }
            // With no trip running, false hands control back to the orbit code in TickPointHover.
            if (!_markGoing) return false;
            if (mk != _markGoSerial)
            { MarkStop("the mark moved on", Vf, p, T, F); return false; }
            // MarkGoMost is measured from the press, not from the last progress, so a trip longer
            // than that always gives up.
            if (Time.time - _markGoAt > MarkGoMost)
            { MarkGiveUp("no nearer in " + MarkGoMost.ToString() + " s",
                "CAN'T GET ANY NEARER", Vf, p, T, F); return false; }

            // MarkStand returns the spot to head for and sets down when the trip ends by landing
            // on it. A zero-length gap falls back to a downward direction instead of dividing by
            // zero.
            Vector3 stand = MarkStand(T, p, out bool down);
            Vector3 gap = stand - p;
            float dist = gap.magnitude;
            Vector3 hop = dist > 0.001f ? gap / dist : Vector3.down;
            // The sweep stops CourseJumpBuffer short of the stand point and is never negative. way
            // is true when the sweep reaches that full length, within 0.001.
            float jump = Mathf.Max(0f, dist - CourseJumpBuffer);
            float hit = MarkSweep(p, hop, jump);
            bool way = hit >= jump - 0.001f;   // the straight way is open

            // Arrival for a landing is within 0.5 m, or within PendulumMinOmega with floor under
            // the feet. Otherwise it is within StairExitFor.
            bool done = down ? (dist < 0.5f || (dist < PendulumMinOmega && FloorUnderFeet()))
                : dist < StairExitFor;
            // blocked right next to the mark with little left: count it as there
            if (!done && !way && hit < 1f && dist < 6f) done = true;
            // On arrival the trip and zoom flags are cleared. It lands if the trip is a landing or
            // the feet touch floor; otherwise MarkStop runs and false lets the orbit take over
            // from here.
            if (done)
            {
                Debug.Log("[SWING] hover · at the mark (" +
                    (down ? "down on it" : "beside it") + "), " +
                    (T - p).magnitude.ToString("F1") + " m from the spot");
                _markGoing = false; _zooming = false; _zoomArmed = false;
                Afterburning = false;
                if (down || FloorUnderFeet()) { PutDown(Vt, v); return true; }
                MarkStop(null, Vf, p, T, F);
                return false;
            }

            // All shaping is done on velocity relative to the point (Vt), and Vt is added back
            // when writing, so the trip rides along with a moving point.
            Vector3 rel = v - Vt;
            float cap = down ? 8f : 1.5f;
            bool stair;
            if (way)
            { // straight along the open way to the mark
                // Speed along the way rises with distance, cap + dist·StairExitRise up to ZoomTop.
                // It brakes at 900 m/s² and speeds up at ZoomAccel. Sideways drift decays by
                // exp(−8·dt), keeping about 85% per step at dt 0.02.
                float curu = Vector3.Dot(rel, hop);
                Vector3 sideu = rel - hop * curu;
                float tu = Mathf.Min(ZoomTop, cap + dist * StairExitRise);
                curu = Mathf.MoveTowards(curu, tu, (tu < curu ? 900f : ZoomAccel) * dt);
                sideu *= Mathf.Exp(-8f * dt);
                _rb.linearVelocity = Vt + hop * curu + sideu;
            }
            // stair records whether the climb branch already set the velocity; the fallback branch
            // runs only when it did not.
            stair = false;
            if (!way)
            {
                Vector3 flat = new Vector3(stand.x - p.x, 0f, stand.z - p.z);
                float flatM = flat.magnitude;
                Vector3 sideAx = new Vector3(rel.x, 0f, rel.z);
                float dh = stand.y - p.y;
                if (down && dh > BarSweetAngle)
                { // the mark is overhead: climb up to it
                    // The climb aims BarSweetAngle above the mark. The horizontal path is swept
                    // only from 1.5 m out; nearer than that it climbs straight up. A blocked
                    // horizontal path skips to the fallback.
                    float need = dh + BarSweetAngle;
                    Vector3 dirO = flatM > 0.001f ? flat / flatM : Vector3.zero;
                    bool clearO = flatM >= 1.5f && MarkSweep(p, dirO, flatM) >= flatM - 0.001f;
                    if (flatM < 1.5f || clearO)
                    {
                        Vector3 dirF;
                        float fslow, floor;
                        // If the upward sweep is blocked, he moves sideways out from under the
                        // obstruction, with −dirO passed to MarkOutFromUnder. A zero result means
                        // no way out was found.
                        if (MarkSweep(p, Vector3.up, need) < need - 0.001f)
                        { // something overhead: get out from under it first
                            dirF = MarkOutFromUnder(p, -dirO);
                            if (dirF == Vector3.zero)
                            { MarkGiveUp("boxed in under something",
                                "NO WAY UP FROM HERE", Vf, p, T, F); return false; }
                            // While getting out from under, upward speed is driven to zero (floor
                            // 0) and sideways speed is at most 14 m/s.
                            fslow = Mathf.Min(ZoomTop, 14f);
                            floor = 0f;
                        }
                        else
                        {
                            // Room ahead is swept at the mark's height less the capsule height.
                            // sqrt(1800·(room−2)) is the speed that can still stop 2 m short at
                            // 900 m/s², since v² = 2·900·d; room 7 gives about 94.9. The climb
                            // speed 4 + sqrt(450·need) gives 64 for need 8, then is capped at
                            // MarkClimbTop.
                            dirF = flatM >= 1.5f ? dirO : Vector3.zero;
                            float room = flatM >= 1.5f
                                ? MarkSweep(new Vector3(p.x,
                                    stand.y - _capsule.height, p.z), dirF, flatM) : 0f;
                            fslow = Mathf.Min(Mathf.Min(ZoomTop, cap + flatM * StairExitRise),
                                Mathf.Sqrt(1800f * Mathf.Max(0f, room - 2f)));
                            floor = Mathf.Min(MarkClimbTop, 4f + Mathf.Sqrt(450f * need));
                        }
                        // When dirF is zero, all horizontal relative speed counts as sideways and
                        // is damped away.
                        float curz = dirF == Vector3.zero ? 0f : Vector3.Dot(sideAx, dirF);
                        Vector3 sideC = sideAx - dirF * curz;
                        curz = Mathf.MoveTowards(curz, fslow, (fslow < curz ? 900f : ZoomAccel) * dt);
                        sideC *= Mathf.Exp(-8f * dt);
                        // Vertical speed rises at ZoomAccel and falls at 900 m/s², the reverse of
                        // the horizontal rule.
                        float upC = Mathf.MoveTowards(rel.y, floor,
                            (floor > rel.y ? ZoomAccel : 900f) * dt);
                        _rb.linearVelocity = Vt + dirF * curz + sideC + Vector3.up * upC;
                        stair = true;
                    }
                }
                if (!way && !stair)
                {
                    // This is the fallback when there is neither an open way nor a climb. Within
                    // 1.5 m horizontally no heading can be formed, so it gives up.
                    if (flatM < 1.5f)
                    { MarkGiveUp("no way in to it from here",
                        "NO WAY IN FROM HERE", Vf, p, T, F); return false; }
                    Vector3 cdir = flat / flatM;
                    float clear = MarkSweep(p, cdir, flatM);
                    // closing means the horizontal path is blocked. Speed is then limited by the
                    // same stop-2-m-short rule used for the climb.
                    bool closing = clear < flatM - 0.001f;
                    Vector3 side = new Vector3(rel.x, 0f, rel.z);
                    float cur = Vector3.Dot(side, cdir);
                    Vector3 clean = side - cdir * cur;
                    float eflat = Mathf.Min(ZoomTop, cap + flatM * StairExitRise);
                    if (closing)               // slow down before the wall ahead
                        eflat = Mathf.Min(eflat, Mathf.Sqrt(1800f * Mathf.Max(0f, clear - 2f)));
                    cur = Mathf.MoveTowards(cur, eflat, (eflat < cur ? 900f : ZoomAccel) * dt);
                    clean *= Mathf.Exp(-8f * dt);
                    // the vertical
                    float v2 = rel.y; float floor = 0f;
                    if (closing)
                    { // blocked ahead, so climb
                        // When blocked the vertical target is MarkClimbTop; otherwise it is 0,
                        // which damps relative vertical speed. The overhead sweep covers two steps
                        // of upward travel plus 1.5 m. A hit within 1 m gives up.
                        floor = MarkClimbTop;
                        if (MarkSweep(p, Vector3.up, Mathf.Max(0f, v2) * dt * 2f + 1.5f) < 1f)
                        { MarkGiveUp("boxed in under something",
                            "NO WAY UP FROM HERE", Vf, p, T, F); return false; }
                    }
                    v2 = Mathf.MoveTowards(v2, floor,
                        (floor > v2 ? ZoomAccel : 900f) * dt);
                    _rb.linearVelocity = Vt + cdir * cur + clean + Vector3.up * v2;
                }
            }

            // The offset is reseated from the current spot on each travelling step, so whenever
            // the trip ends, the orbit resumes from where he is and not from the old offset.
            SeatHover(p, T, F);
            _hoverOffPrev = HoverOffset();
            _floatMouse = Vector2.zero;
            _floatZoom = 0f;
            _hoverHold = p;
            _zooming = true; _hoverClosing = true;
            // Yaw follows relative velocity only above 1 m/s horizontally, and pitch only above 1
            // m/s overall. Below that, atan2 and asin of tiny vectors would jitter.
            Vector3 vel = _rb.linearVelocity - Vt;
            if (new Vector2(vel.x, vel.z).sqrMagnitude > 1f)
                _flightYawDeg = Mathf.LerpAngle(_flightYawDeg,
                    Mathf.Atan2(vel.x, vel.z) * Mathf.Rad2Deg,
                    1f - Mathf.Exp(-12f * dt));
            if (vel.sqrMagnitude > 1f)
                _flightPitchDeg = Mathf.Lerp(_flightPitchDeg,
                    Mathf.Asin(Mathf.Clamp(vel.normalized.y, -1f, 1f)) * Mathf.Rad2Deg,
                    1f - Mathf.Exp(-8f * dt));
            _flightBankDeg = Mathf.MoveTowards(_flightBankDeg, 0f, MarkClimbTop * dt);
            // Afterburning is set true only on this travelling path; both orbit paths set it
            // false.
            Afterburning = true;
            return true;
        }

        // stores where he is relative to the point, in the point's frame
        private void SeatHover(Vector3 p, Vector3 T, Quaternion F)
        {
            // Inverse(F) expresses the offset in the point's frame. The azimuth is kept from
            // before when the radius is 0.05 m or less, since atan2 near the axis is unstable.
            // Radius is capped at 900 and height is clamped to −200..900.
            Vector3 off = Quaternion.Inverse(F) * (p - T);
            _hoverR = Mathf.Min(new Vector2(off.x, off.z).magnitude, 900f);
            if (_hoverR > 0.05f)
                _hoverAz = Mathf.Atan2(off.x, off.z) * Mathf.Rad2Deg;
            _hoverH = Mathf.Clamp(off.y, -200f, 900f);
        }

        // the stored offset rebuilt as a vector in the point's frame
        private Vector3 HoverOffset()
        {
            // Inverse of SeatHover: azimuth is measured from +z toward +x, matching Atan2(x, z).
            // For example, az 90 and r 10 give (10, h, 0).
            float az = _hoverAz * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(az) * _hoverR, _hoverH, Mathf.Cos(az) * _hoverR);
        }

        // walkable ground right under the feet
        private bool FloorUnderFeet()
        {
            // A sphere 0.88 of the capsule radius (at least 0.05) is cast down from above the
            // body. Triggers are ignored. A hit counts as floor only if its normal is within
            // maxGroundSlope of up.
            float young = Mathf.Max(0.05f, _capsule.radius * 0.88f);
            return Physics.SphereCast(
                    _rb.position + Vector3.up * (_capsule.radius + StepEaseTime),
                    young, Vector3.down, out RaycastHit step,
                    groundProbeDistance + LieHipsOverSeat, environmentMask,
                    QueryTriggerInteraction.Ignore)
                && Vector3.Angle(step.normal, Vector3.up) <= maxGroundSlope;
        }

        // drop the point and land where the feet are
        private void PutDown(Vector3 Vt, Vector3 v)
        {
            _pointLock.ClearPoint();
            _hoverOn = false; _hoverClosing = false;
            _pointLanded = true;
            // Horizontal velocity becomes the point's, and vertical is at least 1 m/s downward
            // relative to it. With v.y 3 and Vt.y 0, it gives −1.
            _rb.linearVelocity = new Vector3(Vt.x,
                Mathf.Min(v.y, Vt.y - 1f), Vt.z);
        }

        // hovering around a locked point: stop, then orbit, climb and zoom around it
        private bool TickPointHover(float dt)
        {
            // The lock component is fetched lazily. A false return means no hover ran this step,
            // and all hover flags are cleared.
            if (_pointLock == null) _pointLock = GetComponent<SwingLockOn>();
            bool bare = _pointLock != null && _pointLock.HoverBare;
            if (_pointLock == null || (!_pointLock.HasPoint && !bare))
            {
                _hoverOn = false;
                _hoverClosing = false;
                _floatWanted = false;
                _hoverHeld = false;
                return false;
            }
            if (SwingSpace.FrameJump.sqrMagnitude > MarkGoMost && _hoverOn)
            {
                _pointLock.EndHover("carried down through the burn");
                _hoverOn = false; _hoverHeld = false;
                return false;
            }
            Vector3 p = _rb.position;
            Vector3 v = _rb.linearVelocity;
            // In keeping mode, the point's velocity is ignored (vpe zero) and its frame is
            // replaced by identity. The body then holds a world spot instead of riding with the
            // point.
            bool keeping = _pointLock.HoverHolds;
            // If the lock stops being marked mid-trip, the trip is cancelled and a fresh stopping
            // phase begins.
            if (_markGoing && !_pointLock.HoverMarked)
            { _markGoing = false; _zooming = false;
              _hoverStopping = true; _hoverAt = Time.time; }
            if (!_hoverOn)
            {
                // First hover step: it starts by stopping, records the lock serial, and sets the
                // ceiling at the current height.
                _hoverOn = true;
                _hoverStopping = true;
                _hoverAt = Time.time;
                _hoverClosing = false;
                _floatWanted = false;
                _zoomArmed = false;
                _hoverHeld = false;
                _hoverSerial = _pointLock.HoverSerial;
                _hoverCeil = p.y;
            }
            else if (keeping && !_hoverHeld)
            {
                _hoverStopping = true; _hoverAt = Time.time; // new lock: stop first
            }
            bool flies = HoverFlies;
            // When flying, the ceiling follows him up. When not flying, it caps upward motion in
            // both orbit and bare hover.
            if (flies)
                _hoverCeil = Mathf.Max(p.y, _hoverHeld ? _hoverHold.y : p.y);
            // Setting the serial one behind forces the serial check below to reseat the offset
            // from the current position after keeping ends.
            if (!keeping && _hoverHeld) { _hoverHeld = false; _hoverSerial = _pointLock.HoverSerial - 1; }
            float fast = FloatSpeed(dt);
            // Bare hover runs after the shared entry and ceiling updates, but before any point
            // data is read.
            if (bare) return TickBareHover(p, v, dt, fast);
            Vector3 pt = _pointLock.PointWorld;
            Vector3 vp = _pointLock.PointVelocity;
            Quaternion fr = _pointLock.PointFrame;
            Vector3 vpe = keeping ? Vector3.zero : vp;
            if (keeping) fr = Quaternion.identity;
            Vector2 move = input != null ? input.Move : Vector2.zero;
            // The zoom chord needs flight enabled, jump held, and either wall-run-right or
            // right-web held. _zoomArmed is cleared on a serial change, so a held chord must be
            // released first.
            bool zoom = SwingAbilityWheel.FlightEnabled && input != null &&
                (input.WallRunRightHeld || input.RightWebHeld) && input.JumpHeld;
            if (!zoom) _zoomArmed = true;      // only released, then held again, is a request
            // A new serial reseats the offset, unless a stop is running, which reseats every step
            // anyway.
            if (_hoverSerial != _pointLock.HoverSerial)
            {
                _hoverSerial = _pointLock.HoverSerial;
                if (!_hoverStopping)
                {
                    SeatHover(keeping && _hoverHeld ? _hoverHold : p, pt, fr);
                    _hoverOffPrev = HoverOffset();
                    _floatMouse = Vector2.zero;
                    _floatZoom = 0f;
                }
                _zoomArmed = false;
            }

            Vector3 v2;
            float roll;
            if (_hoverStopping)
            {
                // Velocity eases toward the point's velocity at rate HoverStopK, and the offset is
                // reseated each step. The stop ends below 1.2 m/s relative, compared squared, or
                // after HoverStopFor seconds.
                v = Vector3.Lerp(v, vpe, 1f - Mathf.Exp(-HoverStopK * dt));
                _rb.linearVelocity = v;
                SeatHover(p, pt, fr);          // note where he stopped
                _hoverOffPrev = HoverOffset();
                _floatMouse = Vector2.zero;
                _floatZoom = 0f;
                if (keeping) { _hoverHold = p; _hoverHeld = true; }
                _hoverCeil = p.y;
                if ((v - vpe).sqrMagnitude < 1.2f * 1.2f || Time.time - _hoverAt > HoverStopFor)
                {
                    if (_catchK > 0f) { _catchK = 0f; ClearFall(); }
                    _hoverStopping = false;
                    // Finishing a stop on the floor while flying lifts the orbit height, and the
                    // held spot, by StairExitRise.
                    if (flies && FloorUnderFeet()) { _hoverH += StairExitRise; if (keeping) _hoverHold.y += StairExitRise; }
                }
            }
            else
            {
                // A marked lock runs MarkGo every step, passing the armed chord as the press.
                // Otherwise ZoomIn runs only while armed and held. True means velocity is already
                // set.
                if (_pointLock.HoverMarked
                        ? MarkGo(_zoomArmed && zoom, pt, vp, vpe, fr, p, v, dt)
                        : (_zoomArmed && zoom && ZoomIn(pt, vp, fr, p, v, dt)))
                    return true;
                _zooming = false;
                Vector2 stick = input != null ? input.RightStickRaw : Vector2.zero;
                // When locked, the horizontal stick is always dropped, and the vertical stick is
                // kept only when it dominates.
                if (_pointLock.HoverLocked)
                { if (Mathf.Abs(stick.x) > Mathf.Abs(stick.y)) stick.y = 0f; stick.x = 0f; }
                // Mouse deltas are consumed once per step.
                Vector2 mouse = _floatMouse; _floatMouse = Vector2.zero;

                if (keeping) SeatHover(_hoverHold, pt, fr);
                // held is where the offset puts him before input; the keeping branch moves the
                // held spot by the change from it.
                Vector3 held = pt + fr * HoverOffset();
                float keepH = _hoverH;

                Vector2 pad = input != null ? input.PadMove : Vector2.zero;
                // Subtracting pad from move leaves only the non-pad part of move, with a 0.05 dead
                // zone (0.0025 squared).
                Vector2 move2 = move - pad; if (move2.sqrMagnitude < 0.0025f) move2 = Vector2.zero;
                float dist = Mathf.Sqrt(_hoverR * _hoverR + _hoverH * _hoverH);
                float pitch = dist > 0.05f ? Mathf.Atan2(_hoverH, _hoverR) * Mathf.Rad2Deg : 45f;
                // Angular rate is 700/dist deg/s, clamped 14..MarkClimbTop and scaled by fast;
                // dist 20 gives 35. Azimuth uses the radius instead of the full distance.
                float circle = Mathf.Clamp(700f / Mathf.Max(3f, dist), 14f, MarkClimbTop) * fast;
                float circleIn = Mathf.Clamp(move2.x + stick.x + pad.x, -1f, 1f);
                float pitchIn = Mathf.Clamp(move2.y + stick.y, -1f, 1f);
                if (!flies) pitchIn *= 0.5f;
                _hoverAz -= circleIn * Mathf.Clamp(700f / Mathf.Max(3f, _hoverR), 14f, MarkClimbTop) * fast * dt
                    + mouse.x;
                // In keeping mode the pitch limits widen to include the current pitch, so a held
                // spot outside −60..88 is not snapped.
                float loP = keeping ? Mathf.Min(pitch, -60f) : -60f;
                float hiP = keeping ? Mathf.Max(pitch, 88f) : 88f;
                pitch = Mathf.Clamp(pitch + pitchIn * circle * dt + mouse.y, loP, hiP);
                // out/in from the mouse wheel, eased in
                float zind = _floatZoom * (1f - Mathf.Exp(-8f * dt));
                _floatZoom -= zind;
                float inOut = Mathf.Clamp(pad.y, -1f, 1f);
                if (!flies) inOut *= 0.5f;
                // Pad in/out speed is 0.9·dist + 3, clamped 5..40, so dist 10 gives 12 m/s.
                // Distance stays within BarSweetAngle..900.
                dist = Mathf.Clamp(dist
                        - inOut * Mathf.Clamp(dist * 0.9f + 3f, 5f, 40f) * fast * dt
                        + zind,
                    BarSweetAngle, 900f);
                _hoverR = dist * Mathf.Cos(pitch * Mathf.Deg2Rad);
                _hoverH = dist * Mathf.Sin(pitch * Mathf.Deg2Rad);
                _hoverClosing = inOut > BarSweetAngle || zind < -0.02f;
                _hoverCircle = circleIn != 0f ? circleIn
                    : Mathf.Clamp(mouse.x * BarSweetAngle, -1f, 1f);

                Vector3 holdAt = pt + fr * HoverOffset();
                // WaterFloorAt returns negative infinity where there is no water; otherwise the
                // orbit height is raised so the spot stays at or above it.
                float water = WaterFloorAt(holdAt.x, holdAt.z);
                if (!float.IsNegativeInfinity(water) && holdAt.y < water)
                    _hoverH += water - holdAt.y;
                // coming down close to the point: draw in and land
                bool reeling = _hoverH < keepH - 0.0001f;
                if (reeling && _hoverH < 4f && _hoverR < StairExitRise)
                {
                    _hoverR = Mathf.MoveTowards(_hoverR, 0f, 3f * dt);
                }
                if (reeling)
                {
                    // He lands when reeling and either within 1.15 m high and 1.2 m out, or with
                    // floor under the feet.
                    bool stub = _hoverH < 1.15f && _hoverR < 1.2f;
                    if (stub || FloorUnderFeet()) { PutDown(vpe, v); return true; }
                }

                Vector3 off = HoverOffset();
                // The offset's rate of change is fed forward so orbiting isn't lagged by the
                // spring; dt is floored to avoid dividing by zero.
                Vector3 offVel = (off - _hoverOffPrev) / Mathf.Max(dt, 0.0001f);
                _hoverOffPrev = off;
                Vector3 target = pt + fr * off;
                if (keeping)
                {
                    // keeping: the held spot moves by the change of the offset only
                    Vector3 fromHere = target - held;
                    Vector3 was = _hoverHold;
                    _hoverHold += fromHere;
                    // The held spot never rises above the higher of the ceiling and its previous
                    // height.
                    if (!flies && _hoverHold.y > _hoverCeil)
                        _hoverHold.y = Mathf.Max(_hoverCeil, Mathf.Min(_hoverHold.y, was.y));
                    fromHere = _hoverHold - was;
                    target = _hoverHold;
                    offVel = fromHere / Mathf.Max(dt, 0.0001f);
                }
                else
                {
                    // Without keeping, the target is capped at the ceiling and upward feed-forward
                    // is dropped.
                    if (!flies && target.y > _hoverCeil)
                    { target.y = _hoverCeil; if (offVel.y > 0f) offVel.y = 0f; }
                }
                // A small bob of two sines, periods about 3.1 s and 8.6 s, keeps the hover from
                // sitting dead still.
                target += Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.09f +
                    Mathf.Sin(Time.time * 0.73f) * 0.04f);
                // The spring gives 3.5 m/s per metre of error, capped at 30 m/s; 4 m off gives 14.
                // The result is blended in at rate 7.
                v2 = vpe + fr * offVel + Vector3.ClampMagnitude((target - p) * 3.5f, 30f);
                v = Vector3.Lerp(v, v2, 1f - Mathf.Exp(-7f * dt));
                _rb.linearVelocity = v;
            }
            Vector3 want = pt - p;
            // He turns to face the point only when it is more than 0.2 m away horizontally.
            if (new Vector2(want.x, want.z).sqrMagnitude > 0.04f)
                _flightYawDeg = Mathf.LerpAngle(_flightYawDeg,
                    Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg, 1f - Mathf.Exp(-12f * dt));
            _flightPitchDeg = Mathf.Lerp(_flightPitchDeg,
                _hoverStopping ? 84f : 72f, 1f - Mathf.Exp(-(_hoverStopping ? 9f : 4f) * dt));
            // Roll follows orbit input at 14° per unit except while stopping, plus a sine sway;
            // bank moves toward it at 60°/s.
            roll = (_hoverStopping ? 0f : _hoverCircle * 14f) +
                Mathf.Sin(Time.time * RopeReach) * SpaceGrip;
            _flightBankDeg = Mathf.MoveTowards(_flightBankDeg, roll, 60f * dt);
            Afterburning = false;
            return true;
        }

        // hovering with no point: holds the spot where he stopped, moved by the stick
        // relative to the camera
        private bool TickBareHover(Vector3 p, Vector3 v, float dt, float fast)
        {
            _zooming = false; _hoverClosing = false;
            _floatMouse = Vector2.zero; _floatZoom = 0f;
            // fwd is the camera's flattened forward. It is zero when there is no camera or the
            // view is straight down, which disables stick motion and yaw.
            Camera cam = movementCamera ? movementCamera : Camera.main;
            Vector3 fwd = Vector3.zero, want = Vector3.zero;
            if (cam != null)
            {
                fwd = cam.transform.forward; fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.zero;
            }
            if (_hoverStopping)
            {
                // Stopping eases to zero world velocity and pins the held spot and ceiling to the
                // current spot. The end test matches the point hover.
                v = Vector3.Lerp(v, Vector3.zero, 1f - Mathf.Exp(-HoverStopK * dt));
                if (!_rb.isKinematic) _rb.linearVelocity = v;
                _hoverHold = p; _hoverHeld = true;
                _hoverCeil = p.y;              // the stop was the floor
                if (v.sqrMagnitude < 1.2f * 1.2f || Time.time - _hoverAt > HoverStopFor)
                {
                    if (_catchK > 0f) { _catchK = 0f; ClearFall(); }
                    _hoverStopping = false;
                    if (HoverFlies && FloorUnderFeet()) _hoverHold.y += StairExitRise; }
            }
            else
            {
                if (!_hoverHeld) { _hoverHold = p; _hoverHeld = true; }
                Vector2 move = input != null ? input.Move : Vector2.zero;
                // Camera-right is (fwd.z, 0, −fwd.x). Stick input is clamped to length 1, then
                // scaled to 8·fast m/s.
                if (fwd != Vector3.zero && move.sqrMagnitude > 0.0025f)
                    want = Vector3.ClampMagnitude(
                        new Vector3(fwd.z, 0f, -fwd.x) * move.x + fwd * move.y, 1f)
                        * 8f * fast;
                _hoverHold += want * dt;
                Vector3 step = _hoverHold - p;
                // If the held spot gets more than 2.5 m from the body (6.25 squared), it is pulled
                // back to StairExitRise along the same line.
                if (step.sqrMagnitude > 6.25f)
                    _hoverHold = p + step.normalized * StairExitRise;
                if (!HoverFlies && _hoverHold.y > _hoverCeil) _hoverHold.y = _hoverCeil;
                float water = WaterFloorAt(_hoverHold.x, _hoverHold.z);
                if (!float.IsNegativeInfinity(water) && _hoverHold.y < water)
                    _hoverHold.y = water;
                Vector3 at = _hoverHold + Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.09f +
                    Mathf.Sin(Time.time * 0.73f) * 0.04f);
                // want is fed forward and the spring closes the gap, the same as the point orbit
                // but with no point velocity.
                Vector3 v2 = want + Vector3.ClampMagnitude((at - p) * 3.5f, 30f);
                v = Vector3.Lerp(v, v2, 1f - Mathf.Exp(-7f * dt));
                if (!_rb.isKinematic) _rb.linearVelocity = v;
                _hoverCircle = Mathf.Clamp(move.x, -1f, 1f);
            }
            if (fwd != Vector3.zero)
                _flightYawDeg = Mathf.LerpAngle(_flightYawDeg,
                    Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, 1f - Mathf.Exp(-12f * dt));
            _flightPitchDeg = Mathf.Lerp(_flightPitchDeg,
                _hoverStopping ? 84f : 72f, 1f - Mathf.Exp(-(_hoverStopping ? 9f : 4f) * dt));
            float roll = (_hoverStopping ? 0f : _hoverCircle * 14f) +
                Mathf.Sin(Time.time * RopeReach) * SpaceGrip;
            _flightBankDeg = Mathf.MoveTowards(_flightBankDeg, roll, 60f * dt);
            Afterburning = false;
            return true;
        }

        public bool AntennaPerch { get; private set; }
        public Vector3 PerchCenterSource { get; private set; }
        public bool Climbing { get; private set; }
        public Vector3 ClimbNormal { get; private set; }
        public bool Vaulting { get; private set; }
        /// <summary>
        /// True only while airborne and before _runUpUntil.
        /// </summary>
        public bool RunningUpWall => !Grounded && Time.time < _runUpUntil;
        public Vector3 ClimbContactPoint { get; private set; }

        public Vector3 Velocity
        {
            get
            {
                // While the parachute is holding, its velocity replaces the body's.
                if (SwingParachute.Holding) return SwingParachute.Velocity;
                return _rb ? _rb.linearVelocity : Vector3.zero;
            }
        }

        public Vector3 Acceleration { get; private set; }
        public Vector3 WishDirection { get; private set; }
        public float InputMagnitude { get; private set; }
        public float Throttle => _throttle;
        public float CurrentGroundTargetSpeed => SpeedForThrottle(_throttle);

        public void PrimeWallRunThrottleFromInput()
        {
            // Raises the throttle to the input magnitude; it never lowers it.
            if (InputMagnitude > _throttle) _throttle = InputMagnitude;
        }

        /// <summary>
        /// Sprinting needs throttle above CourseArcCarry and no positive stance cap.
        /// </summary>
        public bool Sprinting => _throttle > CourseArcCarry && !StanceWalk;
        private bool StanceWalk => StanceCap > 0f;

        private float StanceCap
        {
            get
            {
                // First positive cap wins in this order: PushCap, fight stance over 0.5 (ArcCoM),
                // grounded gunner aim over 0.5 (RopeReach), then StairCap.
                if (PushCap > 0f) return PushCap;
                if (_combat != null && _combat.FightStance > 0.5f) return ArcCoM;
                if (_gunner == null) _gunner = GetComponent<SwingGunner>();
                if (_gunner != null && SwingAbilityWheel.GunnerEnabled &&
                    _gunner.AimBlend > 0.5f && Grounded)
                    return RopeReach;
                return StairCap;
            }
        }

        public float FacingYaw => _facingYaw;

        public float HorizontalSpeed
        {
            get
            {
                if (!_rb) return 0f;
                return new Vector3(_rb.linearVelocity.x, 0f, _rb.linearVelocity.z).magnitude;
            }
        }

        public int JumpCombo { get; private set; }
        public int JumpSerial { get; private set; }
        /// <summary>
        /// The takeoff blend runs 1 down to 0 as the timer drains from 0.26.
        /// </summary>
        public float JumpTakeoffBlend => Mathf.Clamp01(_takeoffTimer / 0.26f);

        public void FireTakeoffExtend()
        {
            _takeoffTimer = 0.26f;
        }

        public void FireLandingSquash()
        {
            _landingTimer = BarSweetAngle;
        }

        /// <summary>
        /// The timer is divided by 0.24 and clamped to 0..1.
        /// </summary>
        public float LandingBlend => Mathf.Clamp01(_landingTimer / 0.24f);
        public float ComboWindowRemaining => _comboWindow;
        public int WallCombo { get; private set; }
        public int WallLaunchSerial { get; private set; }
        public float WallComboWindowRemaining => _wallComboWindow;
        public bool WallGathering => _wallGather > 0f;

        public float WallGatherBlend
        {
            get
            {
                if (_wallGather <= 0f || _wallGatherTotal <= 0f) return 0f;
                // Smoothstep of the elapsed fraction: a quarter elapsed gives 0.15625, half gives
                // 0.5.
                float t = Mathf.Clamp01(1f - _wallGather / _wallGatherTotal);
                return t * t * (3f - 2f * t);
            }
        }

        public bool WallHopping => _wallHop > 0f;
        /// <summary>
        /// Time since the hop started, derived from the remaining _wallHop.
        /// </summary>
        public float WallHopAge => Mathf.Max(0f, _wallHopMax - _wallHop);
        public float WallHopNormalized =>
            _wallHopMax > 0f ? Mathf.Clamp01(WallHopAge / _wallHopMax) : 0f;
        /// <summary>
        /// A committed hop is a cork at combo 1 and a flip at combo 2; their progress runs over
        /// 0.48 s and 0.54 s.
        /// </summary>
        public bool WallCorkActive => WallHopping && _wallTrickCommitted && WallCombo == 1;
        public bool WallFlipActive => WallHopping && _wallTrickCommitted && WallCombo == 2;
        public float WallCorkProgress => WallCorkActive ? Mathf.Clamp01(WallHopAge / 0.48f) : 0f;
        public float WallFlipProgress => WallFlipActive ? Mathf.Clamp01(WallHopAge / 0.54f) : 0f;
        public float WallCorkDirection => _wallCorkDirection;
        public Vector3 ClimbTangent => _climbTangent;
        public Vector3 ClimbMove => _climbMove;
        public Vector3 ClimbIntent { get; private set; }
        public bool ClimbIdle { get; private set; }
        public float SlamTimer => _slam;
        public bool AirSlamActive => _airSlamActive;
        public Vector3 SlamLeft => _slamL;
        public Vector3 SlamRight => _slamR;
        public bool WebWallRunning { get; private set; }

        public Vector3 ActiveWallNormal
        {
            get
            {
                // An active spin-attack wall slide takes precedence over the web wall run.
                if (_slide == null) _slide = GetComponent<SwingSpinAttack>();
                if (_slide != null && _slide.WallSliding) return _slide.WallNormal;
                return WebRunNormal;
            }
        }

        public Vector3 ActiveWallDir
        {
            get
            {
                if (_slide == null) _slide = GetComponent<SwingSpinAttack>();
                // Without a wall slide there is no direction, so the zero vector is returned.
                if (_slide != null && _slide.WallSliding) return _slide.WallDir;
                return Vector3.zero;
            }
        }
    }
}
