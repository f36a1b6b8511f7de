/*
 * Shapes how a giant beast moves and how the camera frames it, and runs the player-driven form
 * change into and out of a beast. Each physics step FeelFixed reads the motor and rigidbody,
 * replaces a jump's rise with one sized from the beast's height, caps horizontal speed in the air,
 * and on the ground eases speed and heading toward a target set by the beast's pace. FrameFor
 * turns the beast's size and frame tables into camera distance, height, field of view and aim
 * offsets, blended by a weight, and FrameEase smooths the offsets into the static camera
 * properties. FeelLate runs late in the frame: it finds the head, records the eye offset, and in
 * first person swaps the skin for a headless twin or hides head pieces. A change started by
 * PlayChangeOut or PlayChangeIn is advanced by StepPlayChange until the new body is real or the
 * old one is gone.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        // Play feel for a beast, measured against that beast: a leap lifts by the beast's own height, carried forward
        // by the speed at take-off and capped while airborne; on the ground cruise and burst are reached with the
        // beast's own acceleration, braking and turn rate.
        private void FeelFixed(float dt)
        {
            // The early and late helper components must exist before shaping starts, since they
            // are added here on first use.
            EnsureFeelHooks();
            // The flag is read once and cleared, so the speed shaping below that depends on _fePre
            // runs only on a step where it was freshly set.
            bool fresh = _feFresh;
            _feFresh = false;
            // A null pace switches all shaping off: in the man phase, when the player is dead, or
            // when any needed reference is missing.
            Pace pace = _body != null && _form != null && _phase != Phase.Man && !SwingPlayerDamage.Dead
                && _rb != null && _motor != null
                ? PaceOf(_form.name) : null;
            // While shaping is off, _feOwnedWas is set true so a jump right after coming back is
            // treated as carried, and _feJump is synced so an old serial is not later read as a
            // new jump.
            if (pace == null || dt <= 0f)
            {
                _feAir = false;
                _feFromGround = false;
                _feOwnedWas = true;
                if (_motor != null) _feJump = _motor.JumpSerial;
                return;
            }

            Vector3 vel = _rb.linearVelocity;
            bool grounded = _motor.Grounded;
            float t = Time.time;

            // While any of these moves runs, that move drives the body and the feel code below
            // leaves its velocity alone.
            bool owned = _motor.Climbing || _motor.WebWallRunning || _motor.RunningUpWall || _motor.WallGathering || _motor.Vaulting
                || _motor.Flying || SwingSwim.Holding || _leaping || _cling || _wallLunge || _apeHanging || (_form.name == "EAGLE" && _eFly);

            // A jump read on this body: a fresh serial that the stage's own moves don't own.
            if (_motor.JumpSerial != _feJump)
            {
                _feJump = _motor.JumpSerial;
                // A jump that starts during an owned move, or on the step right after one, belongs
                // to that move.
                bool fromCarry = owned || _feOwnedWas;
                // The leap is only rebuilt within 0.15 s of last being grounded and only in the
                // Giant phase.
                if (!fromCarry && t - _feGroundAt < 0.15f && pace.jump > 0f && _phase == Phase.Giant)
                {
                    // Apex height in metres: with jump 0.5, height 4 and LeapK 1 it is 0.5 × 4 × 1
                    // = 2 m; height is floored at 0.5 and LeapK clamped to 0.2–4.
                    float giveUp = pace.jump * Mathf.Max(0.5f, _body.Height) * Mathf.Clamp(LeapK, 0.2f, 4f);
                    // Launch speed from v = √(2gh): with gravity 9.81 and a 2 m apex, v ≈ 6.26
                    // m/s; gravity is floored at 1.
                    vel.y = Mathf.Sqrt(2f * Mathf.Max(1f, _motor.gravity) * giveUp);
                    if (fresh)
                    {
                        Vector3 carry = new Vector3(_fePre.x, 0f, _fePre.z);
                        Vector3 lift = new Vector3(vel.x, 0f, vel.z);
                        float cs = carry.magnitude;
                        // Above 0.3 m/s before take-off, the horizontal speed is restored to the
                        // pre-step speed, pointed along the current motion if there is any and
                        // otherwise along the previous one.
                        if (cs > 0.3f)
                        {
                            Vector3 cd = lift.sqrMagnitude > 0.01f ? lift.normalized : carry / cs;
                            vel.x = cd.x * cs; vel.z = cd.z * cs;
                        }
                    }
                    _rb.linearVelocity = vel;
                    Say($"{_form.name.ToLowerInvariant()} jumps: {giveUp:0.0} m apex, {vel.y:0.0} m/s up");
                }
                else if (!fromCarry && fresh && pace.jump > 0f)
                {
                    // Any other unowned jump keeps no more upward speed than it had before the
                    // step, which cancels the motor's own jump push.
                    vel.y = Mathf.Min(vel.y, _fePre.y);
                    _rb.linearVelocity = vel;
                }
            }
            // Only ground time outside owned moves feeds the 0.15 s take-off window above.
            if (grounded && !owned) _feGroundAt = t;
            _feOwnedWas = owned;

            // Leaving air state here makes the air cap be worked out anew after an owned move
            // ends.
            if (owned) { _feAir = false; _feFromGround = false; return; }
            if (!fresh) return;

            float cruise = CruiseOf(_form, pace);
            // Running counts if asked for, or within 0.9 s of _charging.
            bool wantsRun = RunAsked() || Time.time - _charging < 0.9f;
            // For example, cruise 10 and burst 2 give a ceiling of 20 while running; burst below 1
            // is raised to 1.
            float ceiling = cruise * (wantsRun ? Mathf.Max(1f, pace.burst) : 1f);
            if (pace.burstFor > 0f)
            {
                float left = BurstLeft(pace, wantsRun, dt);
                // With a timed burst the extra above cruise shrinks with what is left: cruise 10,
                // burst 2, left 0.5 gives 10 × (1 + 1 × 0.5) = 15.
                ceiling = wantsRun ? cruise * (1f + (Mathf.Max(1f, pace.burst) - 1f) * left) : cruise;
            }

            Vector3 land0 = new Vector3(_fePre.x, 0f, _fePre.z);
            if (!grounded)
            {
                // An airborne stretch that did not start from the ground is left alone unless the
                // pace holds the air.
                if (!_feFromGround && !pace.holdAir) return;
                if (!_feAir)
                {
                    // The cap is fixed once, on the first airborne step: take-off speed bounded by
                    // RoomHeadroom × ceiling, but never below the ceiling after a ground start or
                    // half of it otherwise.
                    _feAirCap = _feFromGround
                        ? Mathf.Max(ceiling, Mathf.Min(land0.magnitude, RoomHeadroom * ceiling))
                        : Mathf.Max(0.5f * ceiling, Mathf.Min(land0.magnitude, RoomHeadroom * ceiling));
                }
                _feAir = true;
                Vector3 h = new Vector3(vel.x, 0f, vel.z);
                float hm = h.magnitude;
                // Only the horizontal part is scaled down, keeping its direction; vertical speed
                // is untouched.
                if (hm > _feAirCap && hm > 0.001f)
                {
                    h *= _feAirCap / hm;
                    vel.x = h.x; vel.z = h.z;
                    _rb.linearVelocity = vel;
                }
                return;
            }
            _feAir = false;
            // Marks the next airborne stretch as one that left from the ground.
            _feFromGround = true;

            // While stumbling the stick input counts a quarter.
            float move = Mathf.Clamp01(_motor.InputMagnitude) * (Time.time < _stumbleUntil ? 0.25f : 1f);
            float walkZone = Mathf.Clamp(_motor.walkZone, 0.05f, 0.95f);
            float walkCap = 0.22f * cruise;
            // Below walkZone the target climbs along power 1.6 to walkCap (22% of cruise); above
            // it the target rises from walkCap to the ceiling. For example, walkZone 0.5 and input
            // 0.25 give walkCap × 0.5^1.6 ≈ 0.33 walkCap.
            float want = move <= walkZone
                ? walkCap * Mathf.Pow(move / walkZone, 1.6f)
                : walkCap + Mathf.Pow((move - walkZone) / (1f - walkZone), RoomHeadroom) * (ceiling - walkCap);
            // While the ape is beating, it moves no faster than a walk.
            if (_form.name == "APE" && Ape != null && Ape.Beating) want = Mathf.Min(want, walkCap);

            Vector3 wish = _motor.WishDirection;
            wish.y = 0f;
            // Input at or below CD0 counts as none, and the target speed drops to zero.
            bool hasWish = wish.sqrMagnitude > 0.0001f && move > CD0;
            if (hasWish) wish.Normalize();
            else want = 0f;

            float s0 = land0.magnitude;
            // Heading comes from current ground motion above 0.3 m/s, else from the wish when the
            // pace has no pivot, else from the body's forward.
            Vector3 face = s0 > 0.3f ? land0 / s0 : (hasWish && pace.pivot <= 0f ? wish : _body.Forward);
            float brakeScale = 1f;
            // TurnFixed may change heading, target speed and brake scale; when it reports blocked,
            // the normal turn below is skipped.
            bool blocked = TurnFixed(pace, s0, hasWish, wish, ref face, ref want, ref brakeScale, dt);

            if (hasWish && !blocked)
            {
                float aimErr = Vector3.SignedAngle(face, wish, Vector3.up);
                // Turn rate is the smaller of spin and the grip limit ω = a / v, with a = grip × G
                // and speed floored at 1, in degrees per second.
                float maxTurn = Mathf.Min(pace.spin, pace.grip * G / Mathf.Max(1f, s0) * Mathf.Rad2Deg);
                // A turning radius of turnR body lengths adds the limit ω = v / r, with speed
                // floored at 0.5 and radius at 0.5 m.
                if (pace.turnR > 0f) maxTurn = Mathf.Min(maxTurn, Mathf.Max(s0, 0.5f) / Mathf.Max(0.5f, pace.turnR * _body.Length) * Mathf.Rad2Deg);
                float turnNow = Mathf.Clamp(aimErr, -maxTurn * dt, maxTurn * dt);
                face = Quaternion.Euler(0f, turnNow, 0f) * face;
                // Aim errors from 50° to 150° cut the target speed by up to the GrabHunt fraction,
                // and a pivot pace cuts it further from 30° to 120°.
                want *= 1f - GrabHunt * Mathf.InverseLerp(50f, 150f, Mathf.Abs(aimErr));
                if (pace.pivot > 0f) want *= 1f - pace.pivot * Mathf.InverseLerp(30f, 120f, Mathf.Abs(aimErr));
            }

            // Acceleration and braking are set in multiples of G.
            float up = pace.accel * G;
            float down = pace.brake * G * brakeScale;
            // Just after an ape lands (within 0.9 of ApeT, with no kind or smash under way),
            // braking is capped at a fixed value.
            if (_form.name == "APE" && t - _apeLandedAt < 0.9f * ApeT && _apeKind < 0 && _apeSmashT < 0f)
            {
                down = Mathf.Min(down, 3.4335f);
            }
            // Speed moves toward the target by at most one step of acceleration or braking and
            // never overshoots it.
            s0 = s0 < want ? Mathf.Min(want, s0 + up * dt) : Mathf.Max(want, s0 - down * dt);

            Vector3 applied = face * s0;
            if (_form.name == "ELEPHANT") applied = ElephantStep(applied, land0, hasWish ? wish : Vector3.zero, pace, dt);
            vel.x = applied.x;
            vel.z = applied.z;
            _rb.linearVelocity = vel;

            // The pace line is said once per body.
            if (!ReferenceEquals(_feSaid, _body))
            {
                _feSaid = _body;
                Say($"{_form.name.ToLowerInvariant()}'s pace: cruise {cruise:0.0} m/s, burst {cruise * Mathf.Max(1f, pace.burst):0.0}");
            }
        }

        private float BurstLeft(Pace p, bool held, float dt)
        {
            // A negative store means unset, so it starts full.
            if (_feBurst < 0f) _feBurst = p.burstFor;
            // Pressing run with more than half the store left gives a kick.
            if (held && !_feBurstHeld && _feBurst > 0.5f * p.burstFor) Kick(5f);
            _feBurstHeld = held;
            // Holding drains the store at 1 per second; letting go refills it at 0.5 per second up
            // to burstFor.
            _feBurst = held ? Mathf.Max(0f, _feBurst - dt) : Mathf.Min(p.burstFor, _feBurst + 0.5f * dt);
            if (!held) return 1f;
            // While held, the factor stays 1 until the store falls below 35% of burstFor, then
            // falls linearly: with burstFor 4, 0.7 s left gives 0.7 / 1.4 = 0.5.
            return Mathf.Clamp01(_feBurst / (0.35f * p.burstFor));
        }

        public static float CameraAhead { get; private set; }
        public static float CameraDrop { get; private set; }
        public static float CameraSide { get; private set; }
        /// <summary>
        /// Rotates the ahead and drop offsets by yaw plus LensSwing; the side offset is not part of
        /// this aim.
        /// </summary>
        public static Vector3 CameraAim(float yaw)
        {
            return Quaternion.Euler(0f, yaw + LensSwing, 0f) * new Vector3(0f, -CameraDrop, CameraAhead);
        }

        #region feel tables

        /// <summary>
        /// A null or unlisted form falls back to the CAT frame.
        /// </summary>
        private static Frame FrameOf(string f) { return f != null && Frames.TryGetValue(f, out Frame fr) ? fr : Frames["CAT"]; }

        /// <summary>
        /// The eagle's lens length is 2.2 body lengths; with no body it is 1.
        /// </summary>
        private float LensLength => _body != null ? (_form != null && _form.name == "EAGLE" ? 2.2f * _body.Length : _body.Length) : 1f;

        private void FrameFor(View view, float g, ref float k, ref float h, ref float fov, ref float ahead, ref float drop, ref float side)
        {
            if (_camRig == null) _camRig = FindAnyObjectByType<SwingCameraRig>();
            // The rig's floor distance (at least 0.5) and height are the baseline; fixed defaults
            // are used when there is no rig.
            float D0 = _camRig != null ? Mathf.Max(0.5f, _camRig.floorDistance) : 3.5502958f;
            float H0 = _camRig != null ? _camRig.floorHeight : 1.5384614f;
            float L = LensLength, H = Mathf.Max(0.5f, _body.Height);
            Frame fr = FrameOf(_form.name);

            Camera cm = UnityEngine.Camera.main;
            Vector3 cf = cm != null ? cm.transform.forward : _body.Forward;
            cf.y = 0f;
            // Horizontal camera forward, falling back to world forward when it is nearly vertical.
            cf = cf.sqrMagnitude > 0.0001f ? cf.normalized : Vector3.forward;
            Vector3 man = _motor != null ? _motor.transform.position : _body.Middle;
            // How far the body's middle sits ahead of him along the lens axis.
            float lead = fr.fromHim ? 0f : Mathf.Clamp(Vector3.Dot(_body.Middle - man, cf), -L, L);

            float D, camUp, zoom;
            if (view == View.Wide)
            {
                Lens w = LensOf(_form.name);
                // Span is body length measured in units of w.at (floored at 0.5).
                float span = _body.Length / Mathf.Max(0.5f, w.at);
                // Wide distance grows D0 by whatever back × span exceeds 1, minus lead, never
                // below D0: D0 3.5, back × span 3, lead 1 gives 3.5 × 3 − 1 = 9.5.
                D = Mathf.Max(D0, D0 * (1f + Mathf.Max(0f, w.back * span - 1f)) - lead);
                camUp = Mathf.Min(w.up * span, Headroom(H0 + w.up * span, H, D, cf) - H0);
                ahead = 0.6f * L + lead;
                drop = 0.3f * H;
                side = 0f;
                fov = w.wider;
            }
            else
            {
                D = Mathf.Max(D0, fr.back * L - lead);
                // The rise is kept under ceilings by Headroom, then raised by 0.045 of the
                // distance.
                camUp = Headroom(Mathf.Max(H0, fr.upH * H + fr.upL * L), H, D, cf) - H0 + 0.045f * D;
                ahead = fr.ahead * L + lead;
                drop = fr.aimH * H + fr.aimL * L;
                fov = fr.wider;
                side = fr.side * L;
            }
            LensSay(view, lead, D, camUp + H0, man, cf);

            // Drop is then turned into how far the aim point sits below the eye, never negative.
            float eye = 1.3313609f + camUp + 0.08f * D;
            // g blends from baseline to full framing: D 7, D0 3.5, g 0.5 gives k = 1 + (2 − 1) ×
            // 0.5 = 1.5; at g 0 every offset is zero.
            k = 1f + (D / D0 - 1f) * g;
            h = camUp * g;
            fov *= g;
            ahead *= g;
            drop = Mathf.Max(0f, eye - drop) * g;
            side *= g;
        }

        // Keeps the camera's height under any ceiling above him, ahead of him or behind him.
        private float Headroom(float camUp, float H, float D, Vector3 cf)
        {
            // With no motor the height passes unchanged.
            if (_motor == null) return camUp;
            int mask = _motor.environmentMask;
            Vector3 man = _motor.transform.position;
            Vector3 fwd = _motor.Velocity;
            fwd.y = 0f;
            // Rays start skip metres up, so they ignore anything just above his feet.
            float skip = Mathf.Min(0.5f * H, 0.5f * camUp);
            float up = camUp;
            for (int i = 0; i < 3; i++)
            {
                // Three probes: above him, 0.6 s ahead along his velocity, and D behind him along
                // the lens axis.
                Vector3 origin = i == 0 ? man : (i == 1 ? man + fwd * 0.6f : man - cf * D);
                if (Physics.Raycast(origin + Vector3.up * skip, Vector3.up, out RaycastHit hit, camUp + 1f - skip,
                    mask, QueryTriggerInteraction.Ignore))
                {
                    // The camera stays SpinCatch below the lowest ceiling hit.
                    up = Mathf.Min(up, hit.point.y - man.y - SpinCatch);
                }
            }
            return Mathf.Max(up, Mathf.Min(camUp, 0.6f * H)); // a beast with a low crown keeps at least 0.6 of his own over the floor
        }

        private void LensSay(View view, float lead, float D, float camUp, Vector3 him, Vector3 cf)
        {
            // Reported once per body, only in the Giant phase; the first call schedules the report
            // RoomHeadroom seconds of unscaled time later.
            if (ReferenceEquals(_lensSaid, _body) || _phase != Phase.Giant) return;
            if (_lensSayAt < 0f) { _lensSayAt = Time.unscaledTime + RoomHeadroom; return; }
            if (Time.unscaledTime < _lensSayAt) return;
            _lensSaid = _body;
            _lensSayAt = -1f;
            Camera c = UnityEngine.Camera.main;
            if (c == null) return;
            Vector3 rel = c.transform.position - him;
            Say($"lens · {_form.name.ToLowerInvariant()} {view.ToString().ToLowerInvariant()}: its middle {lead:0.0} m ahead of him; wanted {D:0.0} m back of him, {camUp:0.0} m up; "
                + $"the lens {-Vector3.Dot(rel, cf):0.0} m back, {rel.y:0.0} m up, {Vector3.Dot(rel, Vector3.Cross(Vector3.up, cf)):0.0} m right, {c.fieldOfView:0} deg");
        }

        private void FrameEase(float ahead, float drop, float side, float real, float ease)
        {
            // SmoothDamp uses the caller's time step and no speed limit, so each offset eases at
            // the same rate toward its target.
            CameraAhead = Mathf.SmoothDamp(CameraAhead, ahead, ref _aheadV, ease, float.PositiveInfinity, real);
            CameraDrop = Mathf.SmoothDamp(CameraDrop, drop, ref _dropV, ease, float.PositiveInfinity, real);
            CameraSide = Mathf.SmoothDamp(CameraSide, side, ref _sideV, ease, float.PositiveInfinity, real);
        }

        // A fresh launch starts flat.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void FreshFeel() { CameraAhead = 0f; CameraDrop = 0f; CameraSide = 0f; }

        #endregion

        #region feel hooks

        /// <summary>
        /// First person for a giant, except the megalodon.
        /// </summary>
        private bool GiantFp => _body != null && _form != null && _phase == Phase.Giant && _form.name != "MEGALODON" && ViewOf(_form.name) == View.First;

        private void FeelFind()
        {
            // A new body drops the old twin and clears every cached head reference.
            if (!ReferenceEquals(_feBody, _body))
            {
                FpTwinDrop();
                _feBody = _body; _feSkin = null; _feHead = null; _feHeadParts.Clear(); _fpOffKnown = false; _feLook = -1;
            }
            // Only forms with an eye entry are searched, and failed searches retry at most every
            // 15 frames until a head is found.
            if (_body == null || _root == null || _form == null || !Eyes.ContainsKey(_form.name) || _feHead != null || (_feLook >= 0 && Time.frameCount - _feLook < 15)) return;
            _feLook = Time.frameCount;
            // The ape's skin comes straight from its primate.
            if (_body is ApeBody ab && ab.Primate != null) { _feSkin = ab.Primate.Skin; }
            else if (_body is EagleBody) // rest the eye on the head bone nearest the jaws
            {
                float best = float.MaxValue;
                Vector3 at = _body.Jaws;
                foreach (Transform t in _root.GetComponentsInChildren<Transform>(false))
                {
                    if (t.name != "Head") continue;
                    float d = (t.position - at).sqrMagnitude;
                    if (d < best) { best = d; _feHead = t; }
                }
                if (_feHead != null) foreach (Renderer r in _feHead.GetComponentsInChildren<Renderer>(true)) if (r != null) _feHeadParts.Add(r);
                return;
            }
            // Otherwise the skinned renderer whose head bone is nearest the body's middle is
            // taken.
            if (_feSkin == null)
            {
                float best = float.MaxValue;
                Vector3 chest = _body.Middle;
                foreach (SkinnedMeshRenderer s in _root.GetComponentsInChildren<SkinnedMeshRenderer>(false))
                {
                    if (s == null || s.sharedMesh == null) continue;
                    Transform head = HeadBone(s);
                    if (head == null) continue;
                    float d = (head.position - chest).sqrMagnitude;
                    if (d < best) { best = d; _feSkin = s; }
                }
            }
            if (_feSkin != null) _feHead = HeadBone(_feSkin);
        }

        private static Transform HeadBone(SkinnedMeshRenderer smr)
        {
            Transform[] bones = smr.bones;
            // The first bone named exactly "head" wins; none gives null.
            if (bones != null) for (int i = 0; i < bones.Length; i++) if (bones[i] != null && bones[i].name == "head") return bones[i];
            return null;
        }

        /// <summary>
        /// Renderer parts with these names are treated as head pieces when the twin is made.
        /// </summary>
        private static bool HeadPart(string n) { return n == "head" || n == "jaw" || n == "lids" || n.StartsWith("ear ") || n.StartsWith("eye ") || n.StartsWith("lid "); }

        private Vector3 FeelEye()
        {
            if (_body == null) return Vector3.zero;
            // Forms without an eye entry use the body's own eye.
            if (_form == null || !Eyes.TryGetValue(_form.name, out EyeAt at)) return _body.Eye;
            Vector3 head;
            if (_body is ApeBody ab0 && ab0.Primate != null) head = ab0.Primate.HeadPos;
            else if (_feHead != null) head = _feHead.position;
            else return _body.Eye; // head bone not found: the body's own eye
            float len = _body.Length;
            // Offsets are in body lengths: fwd 0.1 on a 5 m body puts the eye 0.5 m ahead of the
            // head.
            return head + _body.Forward * (at.fwd * len) + Vector3.up * (at.up * len);
        }

        private void FpTwinMake(SkinnedMeshRenderer src)
        {
            if (_fpTwin == null) _fpTwin = new SkinTwin();
            // The twin casts no shadow and leaves out head parts.
            _fpTwin.Make(src, transform, "His giant · first person (its head off)", ShadowCastingMode.Off, HeadPart);
            if (!_fpTwin.Up) return;
            // The source's mode is kept so FpTwinDrop can restore it.
            _twinSrcMode = src.shadowCastingMode;
            src.shadowCastingMode = ShadowCastingMode.ShadowsOnly; // the source keeps casting its shadow without rendering
        }

        private void FpTwinDrop()
        {
            // A remembered ShadowsOnly is restored as On, since ShadowsOnly is the mode the twin
            // set.
            if (_fpTwin != null && _fpTwin.Of != null) _fpTwin.Of.shadowCastingMode = _twinSrcMode == ShadowCastingMode.ShadowsOnly ? ShadowCastingMode.On : _twinSrcMode;
            if (_fpTwin != null) _fpTwin.Drop();
            if (_partsOff)
            {
                foreach (Renderer r in _feHeadParts) if (r != null) r.shadowCastingMode = ShadowCastingMode.On;
                _partsOff = false;
            }
        }

        private void FpTwinStep()
        {
            if (_fpTwin == null || !_fpTwin.Up || _fpTwin.Of == null) return;
            SkinnedMeshRenderer g = _fpTwin.Of;
            // The twin is drawn only when its source would be drawn.
            _fpTwin.Pose(Vector3.zero, 1f, g.enabled && !g.forceRenderingOff && g.gameObject.activeInHierarchy);
        }

        #endregion

        #region play changes

        private float BuiltScale()
        {
            if (_form == null) return 1f;
            switch (_form.name)
            {
                // Each form's scale is clamped to its own range; unlisted forms use their size, at
                // least 1.
                case "CAT": return Mathf.Clamp(CatScale, RoomHeadroom, 12f);
                case "BEAR": return Mathf.Clamp(BearScale, RoomHeadroom, 12f);
                case "WOLF": return Mathf.Clamp(WolfScale, RoomHeadroom, 12f);
                case "ELEPHANT": return Mathf.Clamp(ElephantScale, 1f, 6f);
                case "APE": return Mathf.Clamp(ApeScale, 4f, 30f);
                case "CROCODILE": return Mathf.Clamp(CrocScale, 1f, 12f);
                case "EAGLE": return Mathf.Clamp(EagleScale, 2f, 20f);
                default: return Mathf.Max(1f, Size(_form));
            }
        }

        // Passes the beast's scale to its skin's material.
        private void CoatAtSize()
        {
            if (_feSkin == null) return;
            if (_coatMpb == null) _coatMpb = new MaterialPropertyBlock();
            float g = BuiltScale();
            // Reading the block first keeps the skin's other property values when the size is
            // written.
            _feSkin.GetPropertyBlock(_coatMpb);
            _coatMpb.SetFloat(IdSize, g);
            _feSkin.SetPropertyBlock(_coatMpb);
        }

        internal void FeelLate()
        {
            // During replay or a held take, any twin or hidden head parts are put back and nothing
            // else runs.
            if (SwingReplay.Replaying || _takeHeld)
            {
                if (_fpTwin != null && _fpTwin.Up || _partsOff) FpTwinDrop();
                return;
            }
            FeelFind();
            if (_body == null || _motor == null) { FpTwinDrop(); return; }

            CoatAtSize();
            // The eye offset from the motor is refreshed every late frame, in any view.
            _fpOff = FeelEye() - _motor.transform.position;
            _fpOffKnown = true;

            if (!GiantFp)
            {
                if (_fpTwin != null && _fpTwin.Up || _partsOff) FpTwinDrop();
                return;
            }
            if (_feSkin != null)
            {
                // A twin made from another skin is replaced.
                if (_fpTwin == null || !ReferenceEquals(_fpTwin.Of, _feSkin))
                {
                    FpTwinDrop();
                    FpTwinMake(_feSkin);
                }
                FpTwinStep();
                return;
            }
            if (_feHeadParts.Count > 0 && !_partsOff) // a beast with no skin to twin: its head pieces only cast shadows
            {
                foreach (Renderer r in _feHeadParts) if (r != null) r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                _partsOff = true;
            }
        }

        private void EnsureFeelHooks()
        {
            if (_feEarly == null)
            {
                // An existing helper is reused before one is added; each is linked back to this
                // giant.
                _feEarly = gameObject.GetComponent<SwingApexGiantEarly>();
                if (_feEarly == null) _feEarly = gameObject.AddComponent<SwingApexGiantEarly>();
                _feEarly.giant = this;
            }
            if (_feLate == null)
            {
                _feLate = gameObject.GetComponent<SwingApexGiantLate>();
                if (_feLate == null) _feLate = gameObject.AddComponent<SwingApexGiantLate>();
                _feLate.giant = this;
            }
        }

        private bool InWaterFor(Form f)
        {
            // Land forms count as in water only when Wet.
            if (f == null || !f.water) return Wet;
            // For the current form, being airborne as the megalodon also counts as in water.
            if (Wet || SwingSwim.Holding || f == _form && MegaAirborne) return true;
            if (_rb == null || _motor == null || _motor.Grounded) return false;
            Vector3 b = _rb.position;
            // An airborne body counts as in water up to 0.3 m above the surface there.
            return SwingSwim.SurfaceAt(b, out float s, out bool _) && b.y < s + 0.3f;
        }

        // True once the current beast has spent long enough out of its own element (land or water).
        private bool WrongWater(float dt)
        {
            // Forms at home on both land and water, or already in their element, reset the timer.
            if (_form == null || WildBoth(_form) || InWaterFor(_form) == _form.water) { _wrongFor = 0f; return false; }
            _wrongFor += Mathf.Max(0f, dt);
            // Water beasts get AimHold seconds out of water; land beasts get 0.2 s.
            if (_wrongFor <= (_form.water ? AimHold : 0.2f)) return false;
            // The timer resets on firing, so each long stretch reports once.
            _wrongFor = 0f;
            return true;
        }
        #endregion

        #region FP twin

        internal static void ChangeMarks(MaterialPropertyBlock b, Vector3 about, float s) { SwingApexGiant.SkinTwin.ScaleMarks(b, about, s); }

        private SkinnedMeshRenderer BodySkin()
        {
            return _bodyTop != null ? _bodyTop.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
        }

        private bool PlayChangeOut()
        {
            // Runs only when NewChange is on; any change still running is ended first.
            if (!NewChange || _body == null) return false;
            EndPlayChange();
            _pfcSkin = BodySkin();
            // With a skin, the body is held at full size while the change plays.
            if (_pfcSkin != null) _body.Grow(1f, true);
            Vector3 vel = _motor != null ? _motor.Velocity : Vector3.zero;
            // Changes from the current form (CAT if none) to no form, keeping airborne state and
            // velocity.
            _pfc = SwingFormChange.Begin(_form != null ? _form.name : "CAT",
                null, Chest, _motor != null && !_motor.Grounded, vel);
            _pfc.From = _pfcSkin;
            _pfcIn = false;
            return true;
        }

        private bool PlayChangeIn(Form f)
        {
            if (!NewChange || _body == null || f == null) return false;
            EndPlayChange();
            _pfcSkin = BodySkin();
            if (_pfcSkin != null)
            {
                _body.Grow(1f, true);
                _pfcSkin.forceRenderingOff = true; // hidden until the change shows it
            }
            else _body.Grow(0.05f, false);
            _pfc = SwingFormChange.Begin(null, f.name, Chest, _motor != null && !_motor.Grounded, default);
            _pfc.To = _pfcSkin;
            _pfcIn = true;
            return true;
        }

        private void StepPlayChange(float dt)
        {
            SwingFormChange fc = _pfc;
            // The change advances by frame time while Drive uses the caller's dt.
            float unscaled = Time.deltaTime;
            fc.Core = Chest;
            if (_body != null) Drive(dt);
            fc.Step(unscaled);

            if (_pfcIn)
            {
                // If the body is lost partway in, the player returns to the man.
                if (_body == null) { EndPlayChange(); HideMan(false); _phase = Phase.Man; _t = 0f; return; }
                if (!fc.ManShown) HideMan(true);
                if (_pfcSkin == null) _body.Grow(Mathf.Max(0.05f, fc.Size01), false);
                // Once the new form is real or the change is done, the body is full size and the
                // Giant phase begins.
                if (fc.NewReal || fc.Done)
                {
                    _body.Grow(1f, true);
                    EndPlayChange();
                    _phase = Phase.Giant; _t = 0f; _rowFor = 12f; TakeView(true);
                }
                return;
            }

            if (_body != null)
            {
                if (_pfcSkin == null) _body.Grow(Mathf.Max(CD0, fc.Size01), false);
                // Going out, nothing more happens until the change reports the old form gone, then
                // the body is removed.
                if (!fc.OldGone) return;
                _body.Gone(true);
                _body = null;
                HideMan(false);
                if (SwingFinalVillain.On) _rig.transform.localScale = _rigScale0 * ApeFarMost;
                Say("his own man (the new change)");
                _form = null;
                _t = 0f;
                return;
            }

            // The man waits out the tail of the change before the next beast may start.
            _t += unscaled;
            // A queued beast other than the man waits ManFor seconds; otherwise the wait lasts
            // until the change is done.
            bool manNext = _next != null && !ReferenceEquals(_next, Man);
            if (SwingFinalVillain.On)
                _rig.transform.localScale = _rigScale0 * Mathf.Lerp(ApeFarMost, 1f, Smooth(Mathf.Clamp01(_t / 0.26f)));
            if (manNext ? _t < SwingFormChange.ManFor : !fc.Done) return;
            if (SwingFinalVillain.On) _rig.transform.localScale = _rigScale0;
            _scaleKept = false;
            EndPlayChange();
            _phase = Phase.Man;
            _t = 0f;
            TakeView(false);
            // The queued beast starts only if it suits land or water here and InHand holds.
            if (manNext && (InWaterFor(_next) == _next.water || WildBoth(_next)) && InHand) Change(_next);
        }

        private void EndPlayChange()
        {
            if (_pfc != null) { _pfc.End(); _pfc = null; }
        }

        #endregion

        private static float FormSize(string form)
        {
            switch (form)
            {
                case "BEAR": return BearScale;
                case "WOLF": return WolfScale;
                case "ELEPHANT": return ElephantScale;
                // The ape's size is its scale divided by 2.2.
                case "APE": return ApeScale / 2.2f;
                default: return WildSize(form);
            }
        }
    }
}
