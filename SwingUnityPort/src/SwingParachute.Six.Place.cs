/*
 * Poses and animates one parachute style every frame. It blends simulated canopy state for
 * rendering, then places the canopy, pilot chute, bridle and suspension lines through the opening
 * and canopy phases. It drives a chase camera, and hands released or landed canopies to a list of
 * loose records that animate until their lifetime runs out. Interp6 writes the R-suffixed render
 * values that Place6 and Camera6 read. Left6 detaches the live chute objects into a SixLeft record
 * and clears the fields, after which StepLoose6 animates that record by kind. Skin6 and Lower6
 * give points on a cambered foil laid along a curved span.
 */
using System.Collections.Generic;
using UnityEngine;
using Swing;

namespace Swing.UnityPort
{
    public sealed partial class SwingParachute : MonoBehaviour
    {
        /// <summary>
        /// Blends the previous and current simulated state by a, where a = 0.25 puts the render
        /// position a quarter of the way from the previous to the current value; toggle and brake
        /// inputs are blended here too.
        /// </summary>
        void Interp6(float a)
        {
            // Outside the canopy phase the render values snap to the current state with no
            // blending, and _toggle and _brakes keep whatever value they already had.
            if (_phase != Phase.Canopy) { _x6CR = _x6C; _x6PhiR = _x6Phi; _x6RollR = _x6Roll; _x6CpR = _x6Cp; return; }
            _x6CR    = Vector3.Lerp(_x6CPrev, _x6C, a);
            _x6PhiR  = Mathf.Lerp(_x6PhiPrev, _x6Phi, a);
            _x6RollR = Mathf.Lerp(_x6RollPrev, _x6Roll, a);
            _x6CpR   = Mathf.Lerp(_x6CpPrev, _x6Cp, a);
            _toggle  = Mathf.Lerp(_x6TogP, _x6Tog, a);
            _brakes  = Mathf.Lerp(_x6BrkP, _x6Brk, a);
        }

        // ================================ 6-PC PILOT CHUTE ================================
        void Place6(float dt)
        {
            // Returns silently if any of the chute, canopy or motor is missing, which is the case
            // after Left6 has cleared them.
            if (_chute == null || _canopy == null || _motor == null) return;
            Ensure6();
            // Clamping the step to 0.1 s means one long stalled frame moves fold and collapse by
            // at most 0.3, since they travel 3 units per second.
            float ke = Mathf.Clamp(dt, 0f, 0.1f);
            float panelScale = SpanScale6;

            Quaternion body = Frame();
            Vector3 bodyUp = body * Vector3.up;
            Vector3 wrist = _motor.transform.position;
            // Without rig bones, each shoulder is guessed as 1.45 above the wrist point and 0.2 to
            // that side along the body's right axis.
            Vector3 shL = _rig != null && _rig.BoneShoulderL != null ? _rig.BoneShoulderL.position : wrist + bodyUp * 1.45f - body * Vector3.right * 0.2f;
            Vector3 shR = _rig != null && _rig.BoneShoulderR != null ? _rig.BoneShoulderR.position : wrist + bodyUp * 1.45f + body * Vector3.right * 0.2f;
            Vector3 packPos = (shL + shR) * 0.5f;
            Quaternion heading = Quaternion.Euler(0f, _yawR, 0f);
            _x6FoldR = Mathf.MoveTowards(_x6FoldR, _x6Fold, ke * 3f);
            _x6CollR = Mathf.MoveTowards(_x6CollR, _x6Coll, ke * 3f);
            float collapse = _x6CollR;
            float sag = 0f;
            bool bridleVisible = false;
            Vector3 pilotTop = packPos;
            int attachMode = 2; // 0 = static case, 2 = park at the shoulders, 1 = riding out on the line

            if (_phase == Phase.Opening)
            {
                // The chute streams opposite the velocity once speed exceeds 1 m/s, and points
                // straight up when slower.
                Vector3 away = _vel.sqrMagnitude > 1f ? -_vel.normalized : Vector3.up;
                Vector3 start                = _pack != null ? _pack.position : packPos;
                Vector3 along = Vector3.ProjectOnPlane(heading * Vector3.forward, away);
                // If the heading's forward lies along the away direction its projection vanishes,
                // so world forward is projected instead to keep LookRotation valid.
                if (along.sqrMagnitude < 1e-4f) along = Vector3.ProjectOnPlane(Vector3.forward, away);
                bridleVisible                = true;
                if (!_x6Snatch)
                {
                    // Before the snatch, the pilot chute sits out along the away direction at the
                    // fraction _x6Ls of the line length from the pack.
                    Vector3 pcPos = start + away * (LineLen * _x6Ls);
                    _canopy.position = pcPos;
                    _canopy.rotation = Quaternion.LookRotation(along.normalized, away);
                    // The canopy stays shrunk to a near-invisible size until _x6Pc reaches 1.
                    _canopy.localScale = _x6Pc >= 1f ? new Vector3(0.07f, FpTilt, 0.12f) * panelScale : Vector3.one * 0.001f;
                    pilotTop = pcPos + away * (0.5f + 2.5f * Smooth01(_x6Pc));   // the chute's crown
                    collapse = 1f;
                    attachMode = _x6Ls > 0.02f ? 1 : 0;   // still in the deployment bag: the riser hangs from the pilot chute, not his shoulders
                }
                else
                {
                    float pct = _x6F;
                    // Inflation is read as the square root of drag over area, so drag 25 on area
                    // 100 gives 0.5, and the span scale becomes lerp(0.15, 1, 0.5) = 0.575.
                    float dragN = Mathf.Clamp01(Mathf.Sqrt(_x6Drag / Mathf.Max(1f, 1f * Area6)));
                    // As fill goes from 0 to 1 the canopy swings from streaming behind the body to
                    // sitting overhead.
                    Vector3 dir = Vector3.Slerp(away, Vector3.up, Smooth01(pct));
                    Vector3 alongD = Vector3.ProjectOnPlane(heading * Vector3.forward, dir);
                    if (alongD.sqrMagnitude < 1e-4f) alongD = along;
                    // Distance grows from 0.85 to 1 times the line length, plus the 1.45 shoulder
                    // height, as the canopy fills.
                    _canopy.position = wrist + dir * (LineLen * Mathf.Lerp(0.85f, 1f, pct) + 1.45f);
                    _canopy.rotation = Quaternion.LookRotation(alongD.normalized, dir);
                    _canopy.localScale = new Vector3(Mathf.Lerp(0.15f, 1f, dragN), Mathf.Lerp(0.5f, 1f, pct), Mathf.Lerp(0.4f, 1f, dragN)) * panelScale;
                    // A canopy with little drag is drawn at least that collapsed, whatever the
                    // stored collapse value is.
                    collapse = Mathf.Max(collapse, 1f - dragN);
                    pilotTop = _canopy.position + dir * (SwCFlare * panelScale);
                    // The bridle and pilot chute hide once fill reaches 1.
                    bridleVisible = pct < 1f;
                    sag = 0.12f * (1f - pct);
                }
            }
            else
            {
                // In flight the canopy uses the interpolated render values, with pitch and roll
                // negated in the Euler order.
                _canopy.position = _x6CR;
                _canopy.rotation = heading * Quaternion.Euler(-_x6CpR, 0f, -_x6RollR);
                _canopy.localScale = Vector3.one * panelScale;
                sag = 0.15f * collapse;
            }

            // Each side's brake value comes from the larger of the symmetric brakes and that
            // side's toggle. With brakes 0.2 and toggle -0.6, braked is 0.6 and braked2 is 0.2.
            float braked  = Mathf.Clamp01(Mathf.Max(_brakes, -_toggle));
            float braked2 = Mathf.Clamp01(Mathf.Max(_brakes,  _toggle));
            bool fab = Fabric6Draw();
            // The mesh is bent by Deform6 only when the fabric path did not draw this frame.
            if (!fab) Deform6(braked, braked2, _x6FoldR, _x6Side, collapse, 0f);
            EnsurePc6(bridleVisible);
            if (_x6PcT != null && bridleVisible)
            {
                _x6PcT.position = pilotTop;
                Vector3 toA = pilotTop - _canopy.position;
                Vector3 crown = toA.sqrMagnitude > 1e-4f ? toA.normalized : Vector3.up;
                _x6PcT.rotation = Quaternion.FromToRotation(Vector3.up, crown);
                _x6PcT.localScale = new Vector3(0.95f, 0.40f, 0.95f);
                // In static mode the bridle runs from the pack. Otherwise it runs from the canopy
                // position.
                _x6Bridle.SetPosition(0, attachMode == 0 ? (_pack != null ? _pack.position : packPos) : _canopy.position);
                _x6Bridle.SetPosition(1, pilotTop);
            }

            // li walks the line renderers in a fixed order per side: one riser, then one line per
            // AttachS × AttachX pair, then one toggle line. fi keeps counting across both sides,
            // so the right side's fabric indices follow the left's.
            int li = 0;
            int fi = 0;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 wristSide = side < 0 ? shL : shR;
                Vector3 topSide = wristSide + bodyUp * 0.75f;
                // In static mode the riser becomes a zero-length segment at the shoulder.
                Line6(li++, wristSide, attachMode == 0 ? wristSide : topSide, 0f);
                foreach (float s in AttachS)
                    foreach (float x in AttachX)
                    {
                        // The lower end depends on the mode. Mode 1 gathers every line at the
                        // canopy centre, and mode 0 collapses it onto the riser top. Mode 2 uses
                        // the bent lower-skin point mirrored by side, or the fabric point when
                        // fabric is drawn.
                        Vector3 lower = attachMode == 1 ? _canopy.position : attachMode == 0 ? topSide : !fab ? _canopy.TransformPoint(Bend6(Lower6(side * s, x), braked, braked2, _x6FoldR, _x6Side, collapse, 0f)) : FabricPoint6(fi, false, side);
                        // fi advances in every mode, so fabric indices stay in step with the (s,
                        // x) loop order.
                        fi++;
                        Line6(li++, topSide, lower, sag);
                    }
                Transform hand = _rig == null ? null : side < 0 ? _rig.BoneWristL : _rig.BoneWristR;
                Vector3 toggle = hand != null ? hand.position : wristSide + bodyUp * 0.5f;
                // The toggle line meets the lower skin at span 0.46 and chord fraction 0.97, near
                // the trailing edge, and runs down to the hand bone or a point 0.5 above the
                // shoulder.
                Vector3 rLower = attachMode == 1 ? _canopy.position : attachMode == 0 ? toggle : !fab ? _canopy.TransformPoint(Bend6(Lower6(side * 0.46f, 0.97f), braked, braked2, _x6FoldR, _x6Side, collapse, 0f)) : FabricPoint6(0, true, side);
                Line6(li++, rLower, toggle, sag);
            }
        }

        /// <summary>
        /// Draws a five-point line whose droop follows 4t(1−t), peaking at the midpoint at sag
        /// times the line length. Sag 0.15 on a 10 m line lowers the middle point by 1.5 m.
        /// </summary>
        void Line6(int i, Vector3 a, Vector3 b, float sag)
        {
            // Indices past the pooled renderers, or null entries, are skipped without error.
            if (i >= _lines.Count || _lines[i] == null) return;
            LineRenderer lr = _lines[i];
            if (lr.positionCount != 5) lr.positionCount = 5;
            lr.widthMultiplier = 0.018f;
            float hangLen = (b - a).magnitude;
            for (int k = 0; k < 5; k++)
            {
                float t = k / 4f;
                lr.SetPosition(k, Vector3.Lerp(a, b, t) + Vector3.down * (sag * hangLen * 4f * t * (1f - t)));
            }
        }

        /// <summary>
        /// Builds the pilot chute sphere and its bridle only when one must be shown and a chute
        /// root exists. The material is kept and reused if they are built again later.
        /// </summary>
        void EnsurePc6(bool show)
        {
            if (_x6PcT == null && show && _chute != null)
            {
                if (_x6PcMat == null) _x6PcMat = new Material(Shader.Find("Standard")) { name = "Pilot chute 6", color = new Color(0.95f, 0.40f, 0.08f) };
                _x6PcT = SwingPrimitives.Create(_chute, "PilotChute", PrimitiveType.Sphere, _x6PcMat);
                GameObject go = new GameObject("Bridle"); go.transform.SetParent(_chute, false);
                _x6Bridle = go.AddComponent<LineRenderer>();
                _x6Bridle.useWorldSpace = true; _x6Bridle.positionCount = 2; _x6Bridle.widthMultiplier = 0.025f;
                _x6Bridle.sharedMaterial = Cord();
                _x6Bridle.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Active state and bridle visibility change only when they differ from show.
            if (_x6PcT != null && _x6PcT.gameObject.activeSelf != show) { _x6PcT.gameObject.SetActive(show); _x6Bridle.enabled = show; }
        }

        /// <summary>
        /// Third-person chase camera for this style. It yields to Camera_ while first person is on,
        /// still blending out (_fpK &gt; 0), or just toggled, and flags _x6FromFp so the next chase
        /// frame resets _himPrev rather than carrying a stale offset.
        /// </summary>
        void Camera6(float dt)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            if (_camRig == null) _camRig = Object.FindAnyObjectByType<SwingCameraRig>();
            bool fp = _camRig != null && _camRig.FirstPerson && _rig != null && _rig.BoneHead != null;
            if (fp || _fpK > 0f || fp != _fpWas) { Camera_(dt); _x6FromFp = true; return; }
            AtHisEyes = false;
            bool inv = _camRig != null && _camRig.invertY;
            Vector2 look = _input != null ? _input.Look : Vector2.zero;
            if (look.sqrMagnitude > 1e-6f)
            {
                _orbit      += look.x;
                // Pitch input is flipped when the rig inverts Y, and the orbit pitch is clamped to
                // −34..60 degrees.
                _orbitPitch  = Mathf.Clamp(_orbitPitch + (inv ? -look.y : look.y), -34f, 60f);
                _idle = 0f;
            }
            else
            {
                _idle += dt;
                // After 1.8 s without look input, orbit eases back toward zero. At 60 fps the
                // blend r = 1 − e^(−1.6/60) is about 0.026 per frame.
                if (_idle > 1.8f)
                {
                    float r = 1f - Mathf.Exp(-dt * 1.6f);
                    _orbit = Mathf.LerpAngle(_orbit, 0f, r);
                    _orbitPitch = Mathf.Lerp(_orbitPitch, 0f, r);
                }
            }
            // During opening the framing grows with the eased opening amount, and in flight it is
            // full.
            float span = _phase == Phase.Opening ? Smooth01(_open) : 1f;
            Vector3 hip = _motor.transform.position;
            // In flight the target is derived from the canopy, one line length plus shoulder
            // height below it.
            Vector3 him = _phase == Phase.Canopy ? _x6CR - Vector3.up * (1.45f + LineLen) : hip;
            Vector3 anchor = him + Vector3.up * Mathf.Lerp(1f, 3.4f, span);
            // Distance blends from 7.5 m toward the configured distance, which is clamped to 4..40
            // m.
            float distReq = Mathf.Lerp(7.5f, Mathf.Clamp(SixCamDist, 4f, 40f), span);
            float lag = Mathf.Clamp(SixCamLag, 0.03f, 2f);
            // On the first frame the camera yaw snaps to the heading instead of easing from an
            // arbitrary value.
            if (!_camHas) _camYaw = _yawR;
            // Exponential follow with time constant lag seconds, so the result does not depend on
            // frame rate.
            _camYaw = Mathf.LerpAngle(_camYaw, _yawR, 1f - Mathf.Exp(-dt / lag));
            Vector3 followed = anchor + Quaternion.Euler(14f + _orbitPitch, _camYaw + _orbit, 0f)
                                                    * new Vector3(0f, 0f, -distReq);
            float ground = Ground(followed) + 1.2f;
            // The camera is kept at least 1.2 m above the ground under it.
            if (followed.y < ground) followed.y = ground;
            if (_x6FromFp)
            {
                _himPrev = him;
                _x6FromFp = false;
            }
            // The camera is first carried by the target's own motion, so the smoothing below lags
            // only changes of offset and angle, not travel.
            if (_camHas) _camPos += him - _himPrev;
            _himPrev = him;
            _camPos = _camHas ? Vector3.Lerp(_camPos, followed, 1f - Mathf.Exp(-dt / lag)) : followed;
            _camHas = true;
            // Shake decays at 1.5 per second and adds up to 0.2 × shake of random jitter.
            _x6Shake = Mathf.MoveTowards(_x6Shake, 0f, dt * 1.5f);
            // LensClear gets the hip-height point and may move anchor through ref before the view
            // direction is taken from it.
            Vector3 constrained = LensClear(hip + Vector3.up * 1.2f, ref anchor, _camPos, dt);
            if (_x6Shake > 0.001f) constrained += Random.insideUnitSphere * _x6Shake * 0.2f;
            Vector3 chase       = anchor - constrained;
            // The camera rolls by 15 % of the canopy roll, scaled by the opening span.
            Quaternion pose = (chase.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(chase.normalized, Vector3.up) : cam.transform.rotation) * Quaternion.Euler(0f, 0f, -_x6RollR * 0.15f * span);
            float sp6   = _phase == Phase.Canopy ? Mathf.Sqrt(_x6U * _x6U + _x6W * _x6W) : _vel.magnitude;
            // Field of view widens 0.6 degrees per m/s above 9 m/s, capped at 14 over BoneHit. At
            // 19 m/s it adds 6.
            float fovDamped = BoneHit + Mathf.Clamp((sp6 - 9f) * 0.6f, 0f, 14f);
            cam.transform.position   = constrained;
            cam.transform.rotation   = pose;
            cam.fieldOfView         += (fovDamped - cam.fieldOfView) * (1f - Mathf.Exp(-dt * 2.5f));
            _lensRot = pose;
            _fpYawWas = _yawR;
            _fpHim    = hip;
            // Pose, heading and the camera's offset from the hip are kept for later frames.
            _fpOff    = constrained - hip;
        }

        // ================================ THE LEAVING 6 ===============================
        SixLeft Left6(int kind)
        {
            // Ends fabric drawing, then snapshots the live chute into a record. The vertex buffer
            // is sized to the base mesh, and the line list is copied so clearing _lines below does
            // not empty the record.
            Fabric6End();
            SixLeft l = new SixLeft { t = _chute, c = _canopy, mesh = _x6Mesh, b = _x6Base, v = _x6Base != null ? new Vector3[_x6Base.Length] : null,
                lines = new List<LineRenderer>(_lines), kind = kind, p = _canopy.position, p0 = _canopy.position, rot0 = _canopy.rotation,
                scale = _canopy.localScale, coll0 = _x6CollR, coll = _x6CollR };
            // The pilot chute and bridle are hidden rather than handed over; they stay children of
            // the chute root.
            if (_x6PcT != null) _x6PcT.gameObject.SetActive(false);
            if (_x6Bridle != null) _x6Bridle.enabled = false;
            _sixLeft.Add(l);
            // After these are cleared, Place6 and Release6 do nothing until a new chute is
            // assigned.
            _chute = null; _canopy = null;
            _lines.Clear(); _x6Mesh = null; _x6For = null; _x6Base = null; _x6PcT = null; _x6Bridle = null;
            return l;
        }

        /// <summary>
        /// Returns false when no chute exists. Style 7 and up first tries Loose7, and _wrecking3 is
        /// cleared on every path that gets past the null check.
        /// </summary>
        bool Release6()
        {
            if (_chute == null || _canopy == null) return false;
            if (_style >= 7) { if (Loose7(_wrecking3 ? 1 : 0)) { _wrecking3 = false; return true; } }
            bool wreck = _wrecking3;
            _wrecking3 = false;
            // The tether anchor is the shoulder midpoint, or 1.45 above the body position without
            // bones.
            Vector3 chest = Shoulders6(_pos + Vector3.up * 1.45f);
            SixLeft l = Left6(wreck ? 1 : 0);
            // A wrecked canopy keeps 30 % of the velocity and lives 30 s still tethered. A clean
            // cutaway gets the full velocity plus 2 m/s upward, lives 9 s, and its lines are
            // hidden.
            l.vel = wreck ? _vel * 0.3f : _vel + Vector3.up * 2f;
            l.life = wreck ? 30f : 9f;
            l.lastB = chest;
            if (!wreck) foreach (LineRenderer lr in l.lines) if (lr != null) lr.enabled = false;
            if (wreck) Debug.Log("[SWING] parachute · style 6: wrecked — the canopy comes down with him on its lines");
            return true;
        }

        /// <summary>
        /// Returns false with no chute. Otherwise it lays the canopy down 4.5 m ahead along the
        /// yaw, at FpChin above the water point or FpTilt above ground sampled from 3 m up.
        /// </summary>
        bool Settle6(Vector3 at, bool water)
        {
            if (_chute == null || _canopy == null) return false;
            if (_style >= 7 && Loose7(2)) return true;
            Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            Vector3 to = at + fwd * 4.5f;
            to.y = water ? at.y + FpChin : Ground(to + Vector3.up * 3f) + FpTilt;
            float yaw = _yaw;
            SixLeft l = Left6(2);
            l.to = to; l.rotTo = Quaternion.Euler(0f, yaw, 0f); l.water = water;
            // A settled canopy lasts 14 s on water and 40 s on land.
            l.life = water ? 14f : 40f;
            foreach (LineRenderer lr in l.lines) if (lr != null) lr.enabled = false;
            return true;
        }

        Vector3 Shoulders6(Vector3 or)
        {
            Transform a = _rig != null ? _rig.BoneShoulderL : null, b = _rig != null ? _rig.BoneShoulderR : null;
            // Unity's object truth test treats destroyed bones as missing, so the fallback point
            // is used then too.
            return a && b ? (a.position + b.position) * 0.5f : or;
        }
        /// <summary>
        /// Steps style-7 loose pieces first, then walks the records backwards so RemoveAt does not
        /// skip the next one.
        /// </summary>
        void StepLoose6(float dt)
        {
            StepLoose7(dt);
            if (_sixLeft.Count == 0) return;
            for (int i = _sixLeft.Count - 1; i >= 0; i--)
            {
                SixLeft l = _sixLeft[i];
                // Records whose objects were destroyed elsewhere are dropped, and their mesh is
                // freed.
                if (l.t == null || l.c == null) { if (l.mesh != null) Object.Destroy(l.mesh); _sixLeft.RemoveAt(i); continue; }
                l.age += dt;
                float flat = 0f;
                if (l.kind == 0)
                {
                    // A cut-away canopy's velocity eases toward the wind plus a FabKg downward
                    // drift, while it tumbles over 5 s.
                    l.vel = Vector3.Lerp(l.vel, Wind() + Vector3.down * FabKg, 1f - Mathf.Exp(-dt * 0.8f));
                    l.p += l.vel * dt;
                    l.c.position = l.p;
                    l.c.rotation = Quaternion.Slerp(l.rot0, l.rot0 * Quaternion.Euler(-100f, 0f, 25f), Smooth01(l.age / 5f));
                    l.coll = Mathf.MoveTowards(l.coll, 1f, dt / 1.5f);   // the bag opens as it runs
                    // Touching the sea surface ends its life at once.
                    if (Sea() && l.p.y < SeaLevel + SwingOcean.HeightAt(l.p.x, l.p.z)) l.age = l.life;
                }
                else if (l.kind == 1)
                {
                    Vector3 chest = Shoulders6(l.lastB);
                    // The lines snap free if the shoulders jump more than 15 m in one step, and
                    // they stay free from then on.
                    if (!l.free) { if ((chest - l.lastB).magnitude > 15f) l.free = true; }
                    l.lastB = chest;
                    if (!l.down)
                    {
                        // Falls at 0.6 g with exponential drag, then rests 0.35 m above the ground
                        // with zero velocity.
                        l.vel += Vector3.down * (9.81f * 0.6f) * dt;
                        l.vel -= l.vel * (1f - Mathf.Exp(-dt * 1.2f));
                        l.p += l.vel * dt;
                        float flr = Ground(l.p + Vector3.up * 1.5f);
                        if (l.p.y < flr + 0.35f) { l.p.y = flr + 0.35f; l.vel = Vector3.zero; l.down = true; }
                    }
                    // While tethered, the canopy is pulled back to one line length from the
                    // shoulders, and once down it is kept above the ground.
                    if (!l.free) { Vector3 d = l.p - chest; float m = d.magnitude; if (m > LineLen) { Vector3 q = chest + d / m * LineLen; if (l.down) q.y = Mathf.Max(q.y, Ground(q + Vector3.up * 1.5f) + 0.35f); l.p = q; } }
                    l.c.position = l.p;
                    Vector3 fwdL = l.c.forward; fwdL.y = 0f;
                    Quaternion level = l.down ? Quaternion.LookRotation(fwdL.sqrMagnitude > 1e-4f ? fwdL.normalized : Vector3.forward, Vector3.up)
                                              : Quaternion.LookRotation(Vector3.down, l.rot0 * Vector3.forward);   // falling: the pack leads toward the ground
                    l.c.rotation = Quaternion.Slerp(l.c.rotation, level, 1f - Mathf.Exp(-dt * 2f));
                    l.coll = Mathf.MoveTowards(l.coll, 1f, dt * 2.5f);
                    flat = l.down ? 0.85f : 0f;

                    for (int k = 0; k < l.lines.Count; k++)
                    {
                        LineRenderer lr = l.lines[k]; if (lr == null) continue;
                        if (l.free) { lr.enabled = false; continue; }
                        if (lr.positionCount != 5) lr.positionCount = 5;
                        // Each line's top is spread over the canopy by sine and cosine of its
                        // index, so the lines do not share one point.
                        Vector3 a = l.c.position + l.c.rotation * new Vector3(Mathf.Sin(k * 2.1f) * 1.4f, 0f, Mathf.Cos(k * 1.3f) * 0.7f);
                        float hangLen = (chest - a).magnitude;
                        // Sag is 0 when a line is taut at full length and rises to 1 as it goes
                        // slack, giving a midpoint droop of up to 0.35 line lengths.
                        float sag = Mathf.Clamp01((LineLen - hangLen) / LineLen);
                        for (int j = 0; j < 5; j++)
                        {
                            float t = j / 4f;
                            Vector3 p = Vector3.Lerp(a, chest, t) + Vector3.down * (sag * 0.35f * LineLen * 4f * t * (1f - t));
                            // Every line point is clamped above the ground.
                            p.y = Mathf.Max(p.y, Ground(p + Vector3.up * 0.5f) + FabFs);
                            lr.SetPosition(j, p);
                        }
                    }
                }
                else
                {
                    // A settling canopy eases to its target over 2.4 s. On water it then sinks
                    // 0.15 m per second after 4 s.
                    float t = Smooth01(l.age / 2.4f);
                    l.c.position = Vector3.Lerp(l.p0, l.to, t) - (l.water ? Vector3.up * Mathf.Max(0f, l.age - 4f) * 0.15f : Vector3.zero);
                    l.c.rotation = Quaternion.Slerp(l.rot0, l.rotTo, t);
                    l.coll = Mathf.Lerp(l.coll0, 0.55f, t);
                    flat = FabCpRam * t;
                }
                // The mesh is reshaped only in the first 4 s, or while a wreck is still falling.
                if (l.age < 4f || (l.kind == 1 && !l.down)) Shape6(l, flat);
                if (l.age >= l.life)
                {
                    Object.Destroy(l.t.gameObject);
                    if (l.mesh != null) Object.Destroy(l.mesh);
                    _sixLeft.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Each call rebuilds vertices from the untouched base mesh, so bending never accumulates
        /// across frames.
        /// </summary>
        void Shape6(SixLeft l, float flat)
        {
            if (l.mesh == null || l.b == null || l.v == null) return;
            float via = l.coll, dip = flat;
            for (int i = 0; i < l.b.Length; i++) l.v[i] = Bend6(l.b[i], 0f, 0f, 0f, 1, via, dip);
            l.mesh.vertices = l.v;
            l.mesh.RecalculateNormals();
            l.mesh.RecalculateBounds();
        }

        // ============================ THE FOIL, ON THE TILE ===========================
        static float SixChord(float s) { float c = Mathf.Abs(s) * 2f; if (c <= 0.5f) return 1f; float u = (c - 0.5f) / 0.5f; return 0.6f + 0.4f * Mathf.Sqrt(Mathf.Max(0f, 1f - u * u)); }

        /// <summary>
        /// Returns a skin point at span s (about −0.5..0.5) and chord fraction x (0 at the leading
        /// edge). The span is laid on a 7.5 m radius arc at angle s × 1.2 rad. SixChord keeps the
        /// full chord for |s| ≤ 0.25 and tapers it elliptically to 0.6 at |s| = 0.5.
        /// </summary>
        static Vector3 Skin6(float s, float x, bool upper, float bulge)
        {
            float arc = 0.6f;
            float ang = s * 2f * arc;
            Vector3 normal = new Vector3(Mathf.Sin(ang), Mathf.Cos(ang), 0f);
            Vector3 onArc = new Vector3(7.5f * Mathf.Sin(ang), 7.5f * Mathf.Cos(ang) - 7.5f, 0f);
            float chord = Chord * SixChord(s);
            // This is the NACA four-digit thickness polynomial, scaled by 1.15. The camber
            // parabola peaks at 4 % of the chord at mid-chord.
            float thick = 1.15f * chord * (0.2969f * Mathf.Sqrt(x) - 0.126f * x - 0.3516f * x * x + 0.2843f * x * x * x - 0.1015f * x * x * x * x);
            float camber = 0.04f * chord * 4f * x * (1f - x);
            // The lower surface takes half the thickness and a smaller bulge share than the upper.
            float y = upper ? camber + thick * (1f + 0.3f * bulge) : camber - 0.5f * thick * (1f + 0.15f * bulge);
            // The depth offset puts the quarter-chord point at 0.825 on every span station.
            return onArc + normal * y + new Vector3(0f, 0f, 0.825f - chord * (x - 0.25f));
        }

        /// <summary>
        /// Lower skin with no bulge, as used for the line attachment points.
        /// </summary>
        static Vector3 Lower6(float s, float x) { return Skin6(s, x, false, 0f); }

        /// <summary>
        /// Scales only RGB by k, and alpha is always 1.
        /// </summary>
        static Color Shade6(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }
    }
}
