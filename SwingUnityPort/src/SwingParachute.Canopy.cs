/*
 * Builds and drives a parachute's visuals and camera: it poses the rider's rig while the canopy
 * opens and flies, places the canopy mesh and its suspension lines, steers the main camera between
 * a third-person orbit and a first-person eye view, draws a landing ring, and fits or removes a
 * pack. The shared phase and the `_open` progress decide how strongly each of these applies.
 * MakeChute must run before PlaceChute, because `Line` skips any index past the renderers it
 * created. LetGoAtEyes records a camera offset and arms a timer, and HandBack then uses them to
 * ease the camera back. The canopy mesh and both materials are built once and cached in static
 * fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingParachute : MonoBehaviour
    {
        /// <summary>
        /// Blends rig bones toward a seated riding pose with weight `pull`, which is 0 outside
        /// Opening/Canopy, `Smooth01(_open * TeaseTime)` while Opening and `Smooth01(1f)` under
        /// Canopy. Before the canopy, a tease weight tips the root 70 degrees forward and lifts the
        /// head's gaze instead.
        /// </summary>
        void Pose()
        {
            // The rig is found lazily among the motor's children; with no rig or no bone root,
            // nothing is posed.
            if (_rig == null) _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (_rig == null || _rig.BoneRoot == null) return;
            Transform root = _rig.BoneRoot;
            Quaternion yaw = Quaternion.Euler(0, _yawR, 0);
            Vector3 fwd = yaw * Vector3.forward;
            bool canopy = _phase == Phase.Opening || _phase == Phase.Canopy;
            float pull = canopy ? Smooth01(_phase == Phase.Opening ? _open * TeaseTime : 1f) : 0f;
            // The tease branch returns early, so the tease pose and the canopy pose are never
            // mixed in one frame.
            if (!canopy && _teaseW > 0.001f)
            {
                float w = Smooth01(_teaseW);
                root.rotation = Quaternion.Slerp(root.rotation, yaw * Quaternion.Euler(70, 0, 0), w);
                if (_rig.BoneHead != null) _rig.BoneHead.rotation = Quaternion.Slerp(_rig.BoneHead.rotation, Quaternion.LookRotation((fwd + Vector3.up * 0.2f).normalized, Vector3.up), w);
                return;
            }
            // With almost no weight, the method leaves the bones to whatever else is driving them.
            if (pull <= 0.001f) return;
            Quaternion frame = Frame();
            Vector3 up = frame * Vector3.up;
            // At pull 1 the root lands exactly on this fixed local height; smaller weights move it
            // only part of the way each frame.
            root.localPosition = Vector3.Lerp(root.localPosition, new Vector3(0, 1.1464497f, 0), pull); // settle into the ride
            Quaternion lean = frame * Quaternion.Euler(-6, 0, 0);
            root.rotation = Quaternion.Slerp(root.rotation, lean, pull);
            // Spine bones are eased toward identity local rotations, which straightens the back
            // under the canopy frame's 6 degree lean.
            if (_rig.BoneLumbar != null) _rig.BoneLumbar.localRotation = Quaternion.Slerp(_rig.BoneLumbar.localRotation, Quaternion.identity, pull);
            if (_rig.BoneThoracic != null) _rig.BoneThoracic.localRotation = Quaternion.Slerp(_rig.BoneThoracic.localRotation, Quaternion.identity, pull);
            Transform upper = _rig.BoneUpperBody;
            if (upper != null) upper.localRotation = Quaternion.Slerp(upper.localRotation, Quaternion.identity, pull);
            // Multiplied by `side` below, this sine at 1.7 rad/s pushes one foot forward while the
            // other goes back.
            float fp = Mathf.Sin(Time.time * 1.7f) * FpTilt;
            for (int side = -1; side <= 1; side += 2)
            {
                Transform hip = side < 0 ? _rig.BoneHipL : _rig.BoneHipR, knee = side < 0 ? _rig.BoneKneeL : _rig.BoneKneeR, ankle = side < 0 ? _rig.BoneAnkleL : _rig.BoneAnkleR;
                if (hip == null || knee == null) continue;
                // F is the hip origin and T the foot target in IK space; `side` mirrors x, so left
                // uses -1.1 and right +1.1.
                Vector3 F = new Vector3(side * 1.1f, -2.25f, 0f);
                Vector3 T = new Vector3(side * 1.25f, -8.95f, 1f + fp * side);
                // When `_style` is 6 or more, the foot target moves to a higher, more forward
                // point: fully under Canopy, by `Smooth01(_open)` while Opening.
                if (_style >= 6 && canopy)
                    T = Vector3.Lerp(T, new Vector3(side * 1.4f, -8.1f, 2.5f), _phase == Phase.Canopy ? 1f : Smooth01(_open));
                // The first-person weight pulls the feet toward FpSeat, mirrored on x and keeping
                // the alternating sway.
                if (_fpK > 0f)
                    T = Vector3.Lerp(T, new Vector3(side * FpSeat.x, FpSeat.y, FpSeat.z + fp * side), Smooth01(_fpK));
                // Two-bone solve with thigh length 3.84, shin length Chord and a forward pole; it
                // returns the thigh and shin rotations.
                SwingProceduralRig.SolveIK(F, T, 3.84f, Chord, new Vector3(0, 0, 1), null, out Quaternion th, out Quaternion sh);
                hip.localRotation = Quaternion.Slerp(hip.localRotation, th, pull); knee.localRotation = Quaternion.Slerp(knee.localRotation, sh, pull);
                // The ankle is set outright rather than blended, so it switches in only once the
                // weight passes 0.5.
                if (ankle != null && pull > 0.5f)
                {
                    Vector3 sd = (fwd + Vector3.down * SixE).normalized;
                    ankle.rotation = Quaternion.LookRotation(sd, Vector3.Cross(sd, frame * Vector3.right));
                }
            }
            if (upper != null) // arms to the risers: brake-shortened handles
                for (int side = -1; side <= 1; side += 2)
                {
                    Transform shl = side < 0 ? _rig.BoneShoulderL : _rig.BoneShoulderR, elb = side < 0 ? _rig.BoneElbowL : _rig.BoneElbowR;
                    if (shl == null || elb == null) continue;
                    // Brake amount per side: the right takes `+_toggle`, the left `-_toggle`, each
                    // raised to at least `_brakes` and clamped to 0..1. With `_brakes` 0.2 and
                    // `_toggle` 0.7, that gives right 0.7 and left 0.2.
                    float br = Mathf.Clamp01(Mathf.Max(_brakes, side > 0 ? _toggle : -_toggle));
                    // At br 0 the handle sits 0.55 above the shoulder and 0.06 forward; at br 1 it
                    // is 0.2 below and 0.24 forward, spread sideways by ClothMargin.
                    Vector3 handle = shl.position + up * Mathf.Lerp(0.55f, -0.2f, br) + fwd * Mathf.Lerp(0.06f, 0.24f, br) + frame * Vector3.right * (side * ClothMargin);
                    // The world handle point is moved into the upper body's local space and
                    // multiplied by U, so the solver works in that space.
                    Vector3 tgt = upper.InverseTransformPoint(handle) * U;
                    // Shoulder origin and pole hint are mirrored by `side`; upper arm 3.04,
                    // forearm 2.64.
                    SwingProceduralRig.SolveIK(new Vector3(side * SixGMax, TeaseTime, 0f), tgt, 3.04f, 2.64f, new Vector3(side * Swing4Damp, -0.8f, -0.4f), null, out Quaternion ash, out Quaternion elq);
                    shl.localRotation = Quaternion.Slerp(shl.localRotation, ash, pull); elb.localRotation = Quaternion.Slerp(elb.localRotation, elq, pull);
                }
            // The head turns to look forward and slightly down, by the same weight.
            if (_rig.BoneHead != null) _rig.BoneHead.rotation = Quaternion.Slerp(_rig.BoneHead.rotation, Quaternion.LookRotation((fwd + Vector3.down * 0.3f).normalized, Vector3.up), pull);
        }
        /// <summary>
        /// Positions the canopy and every line renderer each frame while the chute is Opening or
        /// flying; it does nothing in other phases or before MakeChute.
        /// </summary>
        void PlaceChute()
        {
            if (!(_phase == Phase.Opening || _phase == Phase.Canopy) || _chute == null) return;
            // While Opening, the canopy's growth follows `Overshoot(_open)` instead of `_open`
            // directly.
            float open = _phase == Phase.Opening ? Overshoot(_open) : 1f;
            Quaternion frame = Frame();
            Vector3 up = frame * Vector3.up;
            Vector3 hip = _motor.transform.position;
            // If shoulder bones are missing, each shoulder is estimated 1.45 above the hip and 0.2
            // to the side.
            Vector3 L = _rig != null && _rig.BoneShoulderL != null ? _rig.BoneShoulderL.position : hip + up * 1.45f - frame * Vector3.right * 0.2f;
            Vector3 R = _rig != null && _rig.BoneShoulderR != null ? _rig.BoneShoulderR.position : hip + up * 1.45f + frame * Vector3.right * 0.2f;
            Vector3 torso = (L + R) * 0.5f;
            // The canopy rises from SixGMax to LineLen above the mid-shoulder point as `open` goes
            // from 0 to 1.
            _canopy.position = torso + up * Mathf.Lerp(SixGMax, LineLen, open);
            // Canopy pitch is 5 degrees, less 7 degrees per unit of `_pitchR`.
            _canopy.rotation = frame * Quaternion.Euler(5f - _pitchR * 7f, 0, 0);
            // The scale starts from the same (FpChin, 0.5, 0.3) MakeChute gives it and reaches 1
            // on every axis when fully open.
            _canopy.localScale = new Vector3(Mathf.Lerp(FpChin, 1f, open), Mathf.Lerp(0.5f, 1f, open), Mathf.Lerp(0.3f, 1f, open));
            // Lines are filled in the order MakeChute allocated them: per side one riser, one per
            // AttachS×AttachX pair, then one brake line.
            int li = 0;
            for (int side = -1; side <= 1; side += 2)
            {
                // Each side's lines fan out from an attach point SixPcCdA above its shoulder.
                Vector3 shoulder = side < 0 ? L : R, attach = shoulder + up * SixPcCdA;
                Line(li++, shoulder, attach);
                foreach (float s in AttachS)
                    foreach (float xx in AttachX)
                        Line(li++, attach, _canopy.TransformPoint(Lower(side * s, xx)));
                Transform wr = _rig == null ? null : side < 0 ? _rig.BoneWristL : _rig.BoneWristR;
                // The brake line runs from the trailing-edge point (0.46 span, 0.97 chord) to the
                // wrist, or to 0.5 above the shoulder without a wrist bone.
                Line(li++, _canopy.TransformPoint(Lower(side * 0.46f, 0.97f)), wr != null ? wr.position : shoulder + up * 0.5f);
            }
        }
        void Line(int i, Vector3 a, Vector3 b)
        {
            // Indices past the created renderers are ignored, so calls before MakeChute draw
            // nothing.
            if (i >= _lines.Count) return;
            _lines[i].SetPosition(0, a); _lines[i].SetPosition(1, b);
        }
        /// <summary>
        /// Moves the main camera in a third-person orbit that lifts and pulls back as the canopy
        /// opens, then blends it by `_fpK` toward an eye view at the rider's head.
        /// </summary>
        void Camera_(float dt)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            // The camera rig is searched for once and then cached; while none is found, first
            // person stays off.
            if (_camRig == null) _camRig = UnityEngine.Object.FindAnyObjectByType<SwingCameraRig>();
            bool invert = _camRig != null && _camRig.invertY;
            bool fp = _camRig != null && _camRig.FirstPerson && _rig != null && _rig.BoneHead != null;
            bool fpRebake = false;
            // Entering first person from a fully third-person view snaps the look to the lens
            // direction: yaw is atan2(x,z) and pitch asin(y) plus 14 degrees, converted to
            // degrees. Leaving after more than half the blend turns the current look back into an
            // orbit offset. It also sets `fpRebake`, so the camera jumps to its orbit spot this
            // frame.
            if (fp != _fpWas) { if (fp && _fpK <= 0f) { var ab = _lensRot * Vector3.forward; _camRig.SnapLook(Mathf.Atan2(ab.x, ab.z) * 57.29578f, Mathf.Asin(Mathf.Clamp(ab.y, -1, 1)) * 57.29578f + 14f); } else if (!fp && _camRig != null && _fpK > 0.5f) { var abOut = _camRig.LookNow; _orbit = Mathf.DeltaAngle(_camYaw, abOut.x); _orbitPitch = Mathf.Clamp(-abOut.y, -34, BoneHit); _idle = 0; fpRebake = true; } _fpWas = fp; }
            Vector2 look = _input != null && !fp ? _input.Look : Vector2.zero;
            // Look input changes the orbit, with pitch clamped to -34..BoneHit. With no input for
            // longer than SixSwingW seconds, orbit and pitch ease back to zero at a rate that does
            // not depend on frame rate.
            if (look.sqrMagnitude > 1e-6f) { _orbit += look.x; _orbitPitch = Mathf.Clamp(_orbitPitch + (invert ? -look.y : look.y), -34f, BoneHit); _idle = 0; }
            else { _idle += dt; if (_idle > SixSwingW) { float k = 1f - Mathf.Exp(-dt * TeaseTime); _orbit = Mathf.LerpAngle(_orbit, 0, k); _orbitPitch = Mathf.Lerp(_orbitPitch, 0, k); } }
            bool canopy = _phase == Phase.Opening || _phase == Phase.Canopy;
            float rise = canopy ? Smooth01(_phase == Phase.Opening ? _open : 1f) : 0f;
            Vector3 him = _motor.transform.position;
            // Height above the rider goes from 1 to 3.4 and distance from 7.5 to 12.5; at rise 0.5
            // that is 2.2 and 10.
            Vector3 target = him + Vector3.up * Mathf.Lerp(1f, 3.4f, rise);
            float dist = Mathf.Lerp(7.5f, 12.5f, rise);
            // On the first frame, the camera yaw starts at the rider's yaw with no lag.
            if (!_camHas) _camYaw = _yawR;
            // Yaw follows the rider faster under the canopy, at rate SixGMax instead of 4.
            _camYaw = Mathf.LerpAngle(_camYaw, _yawR, 1f - Mathf.Exp(-dt * (canopy ? SixGMax : 4f)));
            Vector3 desired = target + Quaternion.Euler(14f + _orbitPitch, _camYaw + _orbit, 0f) * new Vector3(0, 0, -dist);
            // The orbit point is kept at least Swing4Damp above the ground.
            float gy = Ground(desired) + Swing4Damp; if (desired.y < gy) desired.y = gy;
            // The camera is first carried by the rider's movement, so the smoothing below lags
            // only on changes in offset and not on travel.
            if (_camHas) _camPos += him - _himPrev; _himPrev = him;
            _camPos = _camHas && !fpRebake ? Vector3.Lerp(_camPos, desired, 1f - Mathf.Exp(-dt * 4f)) : desired;
            _camHas = true;
            // Shake fades linearly at SixAvoidT per second and jitters the camera by up to 0.2
            // times its value.
            _shake = Mathf.MoveTowards(_shake, 0, dt * SixAvoidT);
            Vector3 s = UnityEngine.Random.insideUnitSphere * _shake * 0.2f;
            // `target` is passed by reference, so the look direction below uses whatever value
            // LensClear leaves in it.
            Vector3 lens = LensClear(him + Vector3.up * Swing4Damp, ref target, _camPos, dt);
            Vector3 camPos = lens + s;
            // Roll follows bank only as the canopy rises, so there is none in free fall.
            Quaternion lookAt = Quaternion.LookRotation((target - lens).normalized, Vector3.up) * Quaternion.Euler(0, 0, -_bankR * SixHead * rise);
            // FOV widens with speed, capped at +14, plus 8 times the tease weight.
            float fov = BoneHit + Mathf.Min(14f, _vel.magnitude * (canopy ? 0.35f : FpTilt)) + 8f * _teaseW;
            // The first-person blend takes 0.45 s of unscaled time, with the step clamped so time
            // scale and long frames do not skew it.
            _fpK = Mathf.MoveTowards(_fpK, fp ? 1f : 0f, Mathf.Clamp(Time.unscaledDeltaTime, 1e-4f, FabFs) / 0.45f);
            AtHisEyes = false;
            if (_fpK > 0f && _camRig != null && _rig != null && _rig.BoneHead != null)
            {
                // In first person the rig's yaw is turned by the rider's yaw change since the last
                // frame, so the view turns with him.
                if (fp) _camRig.AddYawDegrees(Mathf.DeltaAngle(_fpYawWas, _yawR));
                var mlook = _camRig.LookNow; var look_ = Quaternion.Euler(-mlook.y, mlook.x, 0);
                Quaternion frame = Frame();
                // `_fpLean` keeps the FpTilt × rise share of the canopy frame's tilt beyond pure
                // yaw; HandBack later unwinds it.
                _fpLean = Quaternion.Slerp(Quaternion.identity, frame * Quaternion.Inverse(Quaternion.Euler(0f, _yawR, 0f)), FpTilt * rise);
                Quaternion turn = Quaternion.Slerp(_camRig.TrickTurn(), Quaternion.identity, rise);
                Quaternion lk = _fpLean * turn * look_;
                Vector3 f = look_ * Vector3.forward; f.y = 0;
                // Looking down moves the eye forward horizontally, up to FpChin when pitched down
                // by BoneHit.
                float lift = FpChin * Mathf.Clamp01(-mlook.y / BoneHit);
                Vector3 fpTgt = SwingGunner.FpEye(_rig.BoneHead.position, look_ * Vector3.forward) + (f.sqrMagnitude > 1e-6f ? f.normalized * lift : Vector3.zero) + s * FpTilt;
                float fpk = Smooth01(_fpK);
                camPos = Vector3.Lerp(camPos, fpTgt, fpk); lookAt = Quaternion.Slerp(lookAt, lk, fpk);
                fov = Mathf.Lerp(fov, 76f, fpk);
                // Counts as at the eyes within 0.6 units (0.36 squared).
                AtHisEyes = (camPos - fpTgt).sqrMagnitude < 0.36f;
            }
            _fpYawWas = _yawR;
            // Rider position and camera offset are saved for LetGoAtEyes and HandBack.
            _fpHim = him; _fpOff = camPos - him;
            cam.transform.position = camPos; cam.transform.rotation = lookAt;
            _lensRot = lookAt;
            // FOV eases toward its target at an exponential rate of 3.
            cam.fieldOfView += (fov - cam.fieldOfView) * (1f - Mathf.Exp(-dt * 3));
        }
        /// <summary>
        /// Drops the eye view at once. The return ease is armed only if first person was on and
        /// partly blended and the rider is within 30 units of the last camera frame; clearing
        /// `_fpWas` makes the next first-person entry snap its look again.
        /// </summary>
        void LetGoAtEyes()
        {
            AtHisEyes = false;
            bool fp = _camRig != null && _camRig.FirstPerson && _motor != null;
            _fpBackT = fp && _fpK > 0f && (_motor.transform.position - _fpHim).sqrMagnitude < 30f * 30f ? 0f : -1f;
            _fpHimWas = _fpHim;
            _fpK = 0f; _fpWas = false;
        }
        void HandBack()
        {
            // A negative timer means no return is in progress.
            if (_fpBackT < 0f) return;
            Camera mcam = Camera.main;
            // Any of these conditions cancels the ease, including a phase other than Stow or an
            // open menu.
            if (mcam == null || _camRig == null || !_camRig.FirstPerson || _phase != Phase.Stow || _motor == null || _input != null && _input.MenuOpen) { _fpBackT = -1f; return; }
            Vector3 him = _motor.transform.position;
            // A jump of more than 3 units in one frame also cancels it.
            if ((him - _fpHimWas).sqrMagnitude > 3f * 3f) { _fpBackT = -1f; return; }
            // The ease lasts 0.3 s of clamped unscaled time, and the rider's position is stored
            // each frame for the jump check.
            const float ReturnArc3 = 0.3f; _fpHimWas = him; _fpBackT += Mathf.Clamp(Time.unscaledDeltaTime, 1e-4f, FabFs); float t = Smooth01(_fpBackT / ReturnArc3);
            Transform tr = mcam.transform;
            // At t 0 the camera sits at the saved first-person offset, and at t 1 it keeps the
            // position set this frame.
            tr.position = him + Vector3.Lerp(_fpOff, tr.position - him, t);
            // The saved lean is removed step by step, applied on top of the current rotation.
            tr.rotation = Quaternion.Slerp(_fpLean, Quaternion.identity, t) * tr.rotation;
            if (t >= 1f) _fpBackT = -1f;
        }
        // Landing ring: marks where the current glide line meets the ground or the sea.
        void StepRing()
        {
            // The ring shows only under Canopy with `_preciseK` above 0.3, and is hidden
            // otherwise.
            if (_phase != Phase.Canopy || _preciseK <= 0.3f) { if (_ring != null && _ring.enabled) _ring.enabled = false; return; }
            Vector3 from = _pos + Vector3.up * FabCpRam;
            // The glide line follows the velocity, or points straight down when the speed is
            // almost zero.
            Vector3 dir = _vel.sqrMagnitude > 0.01f ? _vel.normalized : Vector3.down;
            bool hit = false; Vector3 pt;
            if (Physics.Raycast(from, dir, out var h, 900f, Env, QueryTriggerInteraction.Ignore)) { pt = h.point; hit = true; }
            else pt = from;
            // When descending, the sea crossing is at t = (SeaLevel − from.y)/dir.y; from.y 50,
            // SeaLevel 0 and dir.y −0.5 give t = 100. It is used if it comes before any ground
            // hit, and lifted to the wave height there.
            if (Sea() && dir.y < -0.01f) { float t = (SeaLevel - from.y) / dir.y; if (t > 0f && (!hit || t < h.distance)) { pt = from + dir * t; pt.y = SeaLevel + SwingOcean.HeightAt(pt.x, pt.z); hit = true; } }
            if (!hit) { if (_ring != null) _ring.enabled = false; return; }
            // The ring renderer is created lazily as a closed 40-point loop in world space.
            if (_ring == null) { var go = new GameObject("ChuteLandingRing"); _ring = go.AddComponent<LineRenderer>(); _ring.loop = true; _ring.positionCount = 40; _ring.useWorldSpace = true; _ring.widthMultiplier = 0.16f; _ring.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "ChuteRing" }; _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _ring.receiveShadows = false; }
            _ring.enabled = true;
            // The radius pulses around SixGMax by ±FpTilt.
            float rad = SixGMax + FpTilt * Mathf.Sin(Time.time * 4f);
            for (int i = 0; i < 40; i++) { float a = i / 40f * 2 * Mathf.PI; _ring.SetPosition(i, pt + new Vector3(Mathf.Cos(a) * rad, 0.15f, Mathf.Sin(a) * rad)); }
            // Alpha pulses between 0.2 and 0.9 at the same rate as the radius.
            var c = new Color(0.55f, 1f, 0.6f, 0.55f + 0.35f * Mathf.Sin(Time.time * 4f));
            _ring.startColor = c; _ring.endColor = c;
        }
        /// <summary>
        /// Attaches a pack to the upper body. It does nothing if a pack exists, there is no upper
        /// body, or a follower named BackpackAnchor is already on the rig.
        /// </summary>
        void WearPack()
        { 
            if (_pack != null) return;
            if (_rig == null) _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            Transform upperBody = _rig != null ? _rig.BoneUpperBody : null;
            if (upperBody == null) return;
            foreach (SwingCharacterAccessoryFollower f in _rig.GetComponentsInChildren<SwingCharacterAccessoryFollower>(true)) if (f.name == "BackpackAnchor") return; // a backpack is already worn
            _pack = new GameObject("ParachutePack").transform;
            _pack.gameObject.layer = upperBody.gameObject.layer;
            _pack.SetParent(upperBody, false);
            // The offset is divided by U because it is applied in the upper body's local space.
            _pack.localPosition = new Vector3(0f, 0.85f, 0.48f) / U;
            _pack.localRotation = Quaternion.identity;
            SwingNpcWardrobe.BuildPack(_pack);
        }
        void DropPack()
        {
            // Besides destroying the pack, this clears the flag `_airPack`.
            if (_pack != null) Destroy(_pack.gameObject);
            _pack = null;
            _airPack = false;
        }
        /// <summary>
        /// Creates the chute root, the canopy child with the shared mesh and material, and one line
        /// renderer per line PlaceChute draws.
        /// </summary>
        void MakeChute()
        {
            _chute = new GameObject("Parachute").transform;
            GameObject cano = new GameObject("Canopy"); cano.transform.SetParent(_chute, false);
            cano.AddComponent<MeshFilter>().sharedMesh = CanopyMesh();
            cano.AddComponent<MeshRenderer>().sharedMaterial = Nylon();
            _canopy = cano.transform; _canopy.localScale = new Vector3(FpChin, 0.5f, 0.3f);
            _lines.Clear();
            // Two sides × (riser + AttachS×AttachX lines + brake line); with 3 spans and 2 chord
            // points that is 2 × 8 = 16.
            int n = 2 * (1 + AttachS.Length * AttachX.Length + 1);
            for (int i = 0; i < n; i++)
            {
                GameObject go = new GameObject("Line"); go.transform.SetParent(_chute, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = true; lr.positionCount = 2; lr.widthMultiplier = 0.02f; lr.numCapVertices = 0;
                lr.sharedMaterial = Cord(); lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; lr.receiveShadows = false;
                _lines.Add(lr);
            }
        }
        /// <summary>
        /// Point on the lower skin, with no bulge.
        /// </summary>
        static Vector3 Lower(float s, float x) { return Skin(s, x, false, 0); }
        static Vector3 Skin(float s, float x, bool upper, float bulge)
        { // s spanwise, x chordwise (x = 0 is the leading edge)
            float half = 0.6f;
            // `s` from −0.5 to 0.5 maps to angles of ±0.6 rad across the span.
            float a = s * 2f * half;
            Vector3 radial = new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0f);
            // The spine is an arc of radius 7.5 centred 7.5 below the origin, so the middle of the
            // span (s 0) sits at the origin.
            Vector3 spine = new Vector3(7.5f * Mathf.Sin(a), 7.5f * Mathf.Cos(a) - 7.5f, 0f);
            // The NACA symmetric-airfoil thickness polynomial, scaled by 2.64.
            float th = 2.64f * (0.2969f * Mathf.Sqrt(x) - 0.126f * x - 0.3516f * x * x + 0.2843f * x * x * x - 0.1015f * x * x * x * x);
            // Camber is a parabola that peaks at 0.1155 at mid-chord.
            float arch = 0.462f * x * (1f - x);
            // The upper skin adds full thickness plus bulge × 0.35 × thickness; the lower skin
            // sits 0.35 × thickness under the camber.
            float up = upper ? arch + th + bulge * 0.35f * th : arch - 0.35f * th;
            // z runs from +Chord/2 at the leading edge to −Chord/2 at the trailing edge.
            return spine + radial * up + new Vector3(0f, 0f, Chord * (0.5f - x));
        }
        static Mesh CanopyMesh()
        {
            // Built once and shared by every chute.
            if (_canopyMesh != null) return _canopyMesh;
            Color rip = new Color(0.95f, 0.36f, 0.06f), white = new Color(FabCpRam, FabCpRam, 0.88f), blue = new Color(0.07f, SixMouth, 0.3f);
            Color[] ray = { rip, white, rip, blue, rip, white, rip };
            var verts = new List<Vector3>(); var vcol = new List<Color>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int half = 0; half < 2; half++)
            {
                int start = verts.Count;
                // Each skin is a grid of 29 span rows by 13 chord columns; half 0 is the upper
                // skin.
                for (int r = 0; r <= 28; r++)
                {
                    // `m` is the row's place within a 4-row cell; bulge is sin(top·π), 0 on rows
                    // where m is 0 and largest at m 2.
                    float s = r / 28f - 0.5f; int m = r % 4; float top = m / 4f;
                    // The colour band is r/4, capped at 6 so row 28 reuses the last colour; rows
                    // where m is 0 are scaled by SixTrackCdA.
                    int ci = Mathf.Min(6, r / 4); float k = m == 0 ? SixTrackCdA : 1f;
                    // x is the mean of smoothstep and linear, which packs samples toward both
                    // edges: c 3 gives 0.25 → 0.203.
                    for (int c = 0; c <= 12; c++) { float x = c / 12f; x = x * x * (3f - 2f * x) * 0.5f + x * 0.5f; verts.Add(Skin(s, x, half == 0, Mathf.Sin(top * Mathf.PI))); vcol.Add(ray[ci] * k); uvs.Add(new Vector2(s * 9f, x * Chord)); }
                }
                for (int r = 0; r < 28; r++) for (int c = 0; c < 12; c++)
                    {
                        // `j` is the same column one row on, with a row stride of 13.
                        int i = start + r * 13 + c, j = i + 12 + 1;
                        // The two skins wind in opposite directions so both face outward.
                        if (half == 0) { tris.Add(i); tris.Add(i + 1); tris.Add(j); tris.Add(j); tris.Add(i + 1); tris.Add(j + 1); }
                        else { tris.Add(i); tris.Add(j); tris.Add(i + 1); tris.Add(j); tris.Add(j + 1); tris.Add(i + 1); }
                    }
            }
            // `cap` (29×13 = 377) is the index of the lower skin's first vertex.
            int ring = 13, cap = 29 * ring;
            for (int side = 0; side < 2; side++)
            { // close the two open side edges between upper and lower skin
                // Only the end rows 0 and 28 are stitched.
                int e = side == 0 ? 0 : 28;
                for (int c = 0; c < 12; c++)
                {
                    int a0 = e * ring + c, b0 = cap + e * ring + c;
                    if (side == 0) { tris.Add(a0); tris.Add(b0); tris.Add(a0 + 1); tris.Add(a0 + 1); tris.Add(b0); tris.Add(b0 + 1); }
                    else { tris.Add(a0); tris.Add(a0 + 1); tris.Add(b0); tris.Add(a0 + 1); tris.Add(b0 + 1); tris.Add(b0); }
                }
            }
            // Duplicating every vertex doubles the count to 1508, still within the 16-bit index
            // format set below.
            int n0 = verts.Count, t0 = tris.Count;
            for (int i = 0; i < n0; i++) { verts.Add(verts[i]); vcol.Add(vcol[i]); uvs.Add(uvs[i]); }
            for (int u = 0; u < t0; u += 3) { tris.Add(tris[u] + n0); tris.Add(tris[u + 2] + n0); tris.Add(tris[u + 1] + n0); } // reversed windings for the underside
            var mesh = new Mesh { name = "ChuteCanopy", indexFormat = UnityEngine.Rendering.IndexFormat.UInt16 };
            mesh.SetVertices(verts); mesh.SetColors(vcol); mesh.SetUVs(0, uvs); mesh.SetTriangles(tris, 0, true);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
            _canopyMesh = mesh;
            return mesh;
        }
        static Material Nylon()
        {
            // Prefers the custom shader with its properties set, and falls back to Standard if it
            // is absent.
            if (_nylon != null) return _nylon;
            const string shaderPath = "Swing/MarinaFinish";
            Shader sh = Shader.Find(shaderPath);
            if (sh != null)
            {
                _nylon = new Material(sh) { name = "ChuteNylon" };
                _nylon.SetFloat("_Tile", 1f); _nylon.SetFloat("_Glossiness", 0.36f); _nylon.SetFloat("_Metallic", 0f);
                _nylon.SetFloat("_WetY", -100000f); _nylon.SetFloat("_Weed", 0f);
            }
            else _nylon = new Material(Shader.Find("Standard")) { name = "ChuteNylon" };
            return _nylon;
        }
        static Material Cord()
        {
            // Cached, like the canopy material.
            if (_cord != null) return _cord;
            _cord = new Material(Shader.Find("Sprites/Default")) { name = "ChuteCord", color = new Color(SixMouth, SixMouth, 0.13f, 1f) };
            return _cord;
        }
        public static void Toss(GameObject go, Vector3 vel, Vector3 spin, float life)
        {
            // Null objects are ignored; others are queued as loose debris of kind 0 with the given
            // velocity, spin and life.
            if (go == null) return;
            _loose.Add(new Loose { t = go.transform, v = vel, spin = spin, life = life, kind = 0 });
        }
    }
}
