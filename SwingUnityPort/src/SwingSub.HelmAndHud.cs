/*
 * Builds the submarine's cabin props and lights, reads the helm controls, drives the helm camera
 * and draws the HUD. HelmInput merges keyboard and gamepad into the set-points _thrSet, _rudSet
 * and _vertSet, plus edge-triggered actions. HelmCamera and OnGUI read the same state (_u, _depth,
 * _ballast, _helmView) to place the camera and draw the readouts. SaveCamera must run before the
 * chase view, because that view restores the near plane to the value it stored. SetView and the
 * `_viewTold` flag link the input code to the one-time view prompt in the HUD.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingSub : MonoBehaviour
    {
        // ===================================================================================
        // Build
        // ===================================================================================

        void Seat(float x, Material leather, Material shell, Material steel)
        {
            // pedestal + cushion + back + shell + headrest
            float drop = 0.45f;
            // The pedestal is `drop * 0.7` tall and centred `drop * 0.35` above FloorY, so it
            // spans from the floor up to FloorY + drop (0.45 m). The back, shell and headrest
            // share the same -14° tilt so they stay stacked along the reclined line.
            Box(_root, "Seat pedestal", steel,
                new Vector3(x, FloorY + drop * 0.35f, SeatZ), new Vector3(0.16f, drop * 0.7f, 0.16f), Quaternion.identity);
            RBox(_root, "Seat cushion", leather,
                new Vector3(x, -0.35f, 2.38f), new Vector3(0.50f, 0.12f, 0.50f), 0.04f, Quaternion.Euler(-4f, 0f, 0f));
            RBox(_root, "Seat back", leather,
                new Vector3(x, 0.06f, 2.08f), new Vector3(0.48f, 0.68f, 0.12f), 0.045f, Quaternion.Euler(-14f, 0f, 0f));
            RBox(_root, "Seat shell", shell,
                new Vector3(x, 0f, 2.01f), new Vector3(0.52f, 0.74f, 0.05f), 0.02f, Quaternion.Euler(-14f, 0f, 0f));
            RBox(_root, "Headrest", leather,
                new Vector3(x, 0.50f, 1.96f), new Vector3(0.28f, 0.16f, 0.10f), 0.04f, Quaternion.Euler(-14f, 0f, 0f));
        }

        /// <summary>
        /// Lamp assembly on its own mount transform, so `at` and `aim` place the whole unit at
        /// once. Its visuals sit along local +Z.
        /// </summary>
        void Lamp(Vector3 at, Quaternion aim, bool flood, Material pod, Material ring)
        {
            var mount = new GameObject(flood ? "Flood" : "Chin lamp").transform;
            mount.SetParent(_root, false);
            mount.localPosition = at;
            mount.localRotation = aim;

            // The flood lamp is wider and longer than the chin lamp, and its beam is longer and
            // narrower (34 m at 46° against 15 m at 80°).
            float d = flood ? 0.30f : 0.20f;
            float len = flood ? 0.45f : 0.26f;
            // Unity's cylinder is 2 units tall at scale 1, so a Y scale of `len * 0.5` gives a pod
            // `len` long. Rotated 90° about X it lies along Z, and the centre at `0.05 - len/2`
            // puts its front face at z = 0.05.
            Prim(mount, "Pod", PrimitiveType.Cylinder, pod, new Vector3(0f, 0f, 0.05f - len * 0.5f), new Vector3(d, len * 0.5f, d), Quaternion.Euler(90f, 0f, 0f), true);
            // The bezel and the lens sit just in front of the pod face (0.052 and 0.062), so they
            // don't z-fight with it.
            Prim(mount, "Bezel", PrimitiveType.Cylinder, ring, new Vector3(0f, 0f, 0.052f), new Vector3(d * 1.04f, 0.008f, d * 1.04f), Quaternion.Euler(90f, 0f, 0f), true);
            // The lens is a quad turned 180° about Y so its visible side faces out of the lamp. It
            // starts with the `_lensOff` material.
            var lens = Prim(mount, "Lens", PrimitiveType.Quad, _lensOff, new Vector3(0f, 0f, 0.062f), new Vector3(d * 0.86f, d * 0.86f, 1f), Quaternion.Euler(0f, 180f, 0f), false);
            // The lens renderer is kept in _lensR, in the same order as the beam light added to
            // _floods below.
            _lensR.Add(lens.GetComponent<Renderer>());

            // The beam ships off: intensity starts at zero.
            var ls = new GameObject("Sub light · " + (flood ? "flood" : "chin")).AddComponent<Light>();
            // Parenting under the mount puts the beam 0.12 in front of the lens and aims it along
            // the mount's rotation.
            ls.transform.SetParent(mount, false);
            ls.transform.localPosition = new Vector3(0f, 0f, 0.12f);
            ls.type = LightType.Spot;
            ls.color = new Color(0.86f, 0.93f, 1f);
            ls.intensity = 0f;
            ls.range = flood ? 34f : 15f;
            ls.spotAngle = flood ? 46f : 80f;
            ls.innerSpotAngle = flood ? 26f : 50f;
            ls.shadows = LightShadows.None;
            // ForcePixel keeps the spot lit per pixel rather than letting Unity demote it to a
            // vertex light.
            ls.renderMode = LightRenderMode.ForcePixel;
            _floods.Add(ls);
        }

        /// <summary>
        /// A navigation light is an unlit glowing sphere plus a small point light that actually
        /// lights nearby geometry.
        /// </summary>
        void Nav(string name, Vector3 at, Color hdr, Color lightC)
        {
            Prim(_root, name, PrimitiveType.Sphere, Glow(name, hdr), at, Vector3.one * 0.075f, Quaternion.identity, false);

            // The light is pushed 0.1 further out along the direction from the hull origin to
            // `at`, so it sits just outside the sphere. If `at` is zero, `normalized` is zero and
            // the light sits at the centre.
            _navLights.Add(PointLight(at + at.normalized * 0.1f, lightC, 0.7f, 2.6f, name));
        }

        /// <summary>
        /// `at` is in _root's local space, because SetParent with `false` keeps the local position.
        /// </summary>
        Light PointLight(Vector3 at, Color c, float intensity, float range, string name)
        {
            var l = new GameObject("Sub light · " + name).AddComponent<Light>();
            l.transform.SetParent(_root, false);
            l.transform.localPosition = at;
            l.type = LightType.Point;
            l.color = c;
            l.intensity = intensity;
            l.range = range;
            l.shadows = LightShadows.None;
            return l;
        }

        /// <summary>
        /// Radial dead zone with rescaling: inputs under `d` read as zero, and the rest is
        /// stretched so the output still reaches ±1. With the default 0.16, v = 0.58 gives (0.58 −
        /// 0.16) / 0.84 = 0.5, v = 1 gives 1, and v = −0.1 gives 0.
        /// </summary>
        static float Dz(float v, float d = 0.16f)
        {
            return Mathf.Abs(v) < d ? 0f : Mathf.Sign(v) * (Mathf.Abs(v) - d) / (1f - d);
        }

        // ----------------------------------------------------------------------- menus

        bool MenuUp => _input != null && (_input.MenuOpen || _input.SettingsOpen || _input.CharacterStudioActive) || SwingPauseMenu.Showing;
        // ---- helm: two-stick input and telegraph ----------------------------------------------

        void HelmInput(float dt)
        {
            // Every control is rebuilt from scratch each frame. The *Prev fields saved at the end
            // turn these levels into press edges.
            bool up=false,down=false,vu=false,vd=false,lights=false,ping=false,view=false
                ,v1=false,v2=false,outNow=false;
            float rud=0f,thr=0f;

            var kb = Keyboard.current;
            if (kb != null)
            {
                // Keyboard fills the flags first. The gamepad then ORs into them, and both add to
                // the rudder.
                up   = kb.wKey.isPressed || kb.upArrowKey.isPressed;
                down = kb.sKey.isPressed || kb.downArrowKey.isPressed;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) rud += 1f;
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) rud -= 1f;
                vu = kb.spaceKey.isPressed || kb.eKey.isPressed;
                vd = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed || kb.qKey.isPressed;
                lights = kb.lKey.isPressed; ping = kb.hKey.isPressed;
                view = kb.cKey.isPressed || kb.vKey.isPressed;
                v1 = kb.digit1Key.isPressed; v2 = kb.digit2Key.isPressed;
                outNow = kb.fKey.isPressed || kb.tKey.isPressed || kb.yKey.isPressed;
            }
            var gp = Gamepad.current;
            if (gp != null)
            {
                // Unprocessed stick values, so only Dz applies a dead zone here.
                float raw = Dz(gp.leftStick.y.ReadUnprocessedValue());
                float sx = Dz(gp.leftStick.x.ReadUnprocessedValue());
                // The left stick counts as a telegraph up or down only when pushed nearly
                // straight: |y| above 0.8 and more than 2.2 × |x|. Steering with the same stick
                // therefore doesn't also move the telegraph. Because it feeds `up`/`down`, the
                // tap-and-hold rules below apply to it too.
                bool mast = Mathf.Abs(raw) > 0.8f && Mathf.Abs(raw) > 2.2f * Mathf.Abs(sx);
                up |= mast && raw > 0f;
                down |= mast && raw < 0f;
                rud += sx;
                // Right trigger minus left trigger gives a −1..1 throttle nudge, used below as a
                // rate.
                thr = gp.rightTrigger.ReadValue() - gp.leftTrigger.ReadValue();
                vu |= gp.rightShoulder.isPressed;
                vd |= gp.leftShoulder.isPressed;
                lights |= gp.buttonWest.isPressed;
                ping |= gp.dpad.down.isPressed;
                view |= gp.rightStickButton.isPressed;
                outNow |= gp.buttonNorth.isPressed;
            }

            // ---- holds: a tap steps the telegraph one notch, a hold ramps it.
            bool held = (MenuUp || _black > 0.01f);
            // The *Prev flags are still recorded on these frames. A key held while a menu closes
            // therefore doesn't fire as a fresh press.
            if (held)
            {
                _rudSet = 0f; _vertSet = 0f;
            }
            else
            {
                // The timers count seconds held and reset to zero on release.
                _upHeld = up ? _upHeld + dt : 0f;
                _downHeld = down ? _downHeld + dt : 0f;
                // On the press frame the telegraph steps one notch. After 0.32 s of holding it
                // ramps instead at 0.6 per second, clamped to ±1.
                if (up && !_upPrev) StepTelegraph(+1);
                else if (_upHeld > 0.32f) _thrSet = Mathf.Clamp(_thrSet + dt * 0.6f, -1f, 1f);
                if (down && !_downPrev) StepTelegraph(-1);
                else if (_downHeld > 0.32f) _thrSet = Mathf.Clamp(_thrSet - dt * 0.6f, -1f, 1f);
                // Triggers past a 0.15 dead band move the setting at 0.7 per second at full pull.
                // This works on top of any notch stepping.
                if (Mathf.Abs(thr) > 0.15f) _thrSet = Mathf.Clamp(_thrSet + thr * dt * 0.7f, -1f, 1f);

                // Keyboard ±1 plus the stick can exceed 1, so the sum is clamped.
                _rudSet = Mathf.Clamp(rud, -1f, 1f);
                // Up wins when both vertical inputs are held.
                _vertSet = vu ? 1f : (vd ? -1f : 0f);

                // Lights and ping act only on the press edge, so holding the key does not repeat
                // them.
                if (lights && !_lightsPrev) SetLights(!_lights, false);
                if (ping && !_pingPrev) Ping();

                // C, V or the right stick toggles the view. Digit 1 selects view 1 (chase) and
                // digit 2 selects view 0 (viewport). Only one of the three is taken per frame.
                if (view && !_viewPrev) SetView(_helmView == 0 ? 1 : 0);
                else if (v1 && !_v1Prev) SetView(1);
                else if (v2 && !_v2Prev) SetView(0);

                // A stray thumb is not a departure: under way, leaving takes a hold.
                if (Surfaced && _vel.magnitude < Accel)
                {
                    // Surfaced and slower than Accel, one press asks to leave. Under way the
                    // button must be held for 0.6 s. Either way, nothing counts in the first 0.6 s
                    // after sitting down.
                    if (outNow && !_outPrev && Time.time - _seatedAt > 0.6f) AskOut();
                    _outHeld = 0f;
                }
                else if (outNow && Time.time - _seatedAt > 0.6f)
                {
                    _outHeld += dt;
                    // The hold timer resets after firing, so a continued hold needs another 0.6 s
                    // to fire again.
                    if (_outHeld > 0.6f) { _outHeld = 0f; AskOut(); }
                }
                else _outHeld = 0f;
            }

            // These are stored on every path, including menu frames.
            _upPrev = up; _downPrev = down; _lightsPrev = lights; _pingPrev = ping;
            _viewPrev = view; _v1Prev = v1; _v2Prev = v2; _outPrev = outNow;
        }

        /// <summary>
        /// Moves the throttle to the next telegraph notch in `dir`, assuming Telegraph is in
        /// ascending order. A notch within eps of the current value is skipped, so with a notch at
        /// 0.5 and a setting of 0.51, stepping down does not land on 0.5 again. With no notch in
        /// that direction the setting stays where it is.
        /// </summary>
        void StepTelegraph(int dir)
        {
            const float eps = 0.02f;
            float thr = _thrSet;
            float next = thr;
            if (dir > 0)
            {
                for (int i = 0; i < Telegraph.Length; i++)
                    if (Telegraph[i] > thr + eps) { next = Telegraph[i]; break; }
            }
            else
            {
                for (int i = Telegraph.Length - 1; i >= 0; i--)
                    if (Telegraph[i] < thr - eps) { next = Telegraph[i]; break; }
            }
            _thrSet = next;
        }

        /// The player's camera pick — remembered for the session.
        void SetView(int v)
        {
            // Choosing the current view does nothing, and does not mark the hint as seen.
            if (v == _helmView) return;
            _helmView = v;
            // This marks the view hint as seen, so OnGUI stops showing the CHANGE VIEW prompt.
            _viewTold = true;
            // Clearing _camHas makes the chase camera snap to its target on the next frame instead
            // of easing from a stale position. The orbit offsets also restart centred.
            _camHas = false;
            _orbit = 0f;
            _orbitPitch = 0f;
        }
        /// <summary>
        /// Shows the notch name when the setting is within 0.02 of a notch, otherwise a rounded
        /// percentage. For example 0.37 gives "AHEAD 37%" and −0.25 gives "ASTERN 25%".
        /// </summary>
        string TelegraphText()
        {
            // Telegraph words where the setting sits on a notch, otherwise a percentage.
            float thr = _thrSet;
            for (int i = 0; i < Telegraph.Length; i++)
                if (Mathf.Abs(thr - Telegraph[i]) < 0.02f) return TelegraphName[i];
            return thr >= 0f ? "AHEAD " + Mathf.RoundToInt(thr * 100f) + "%" : "ASTERN " + Mathf.RoundToInt(-thr * 100f) + "%";
        }

        /// <summary>
        /// The checks run in priority order, so the pen overrides everything and a blow in progress
        /// reads before SURFACED. BLOWING TANKS needs the tanks commanded empty while still over 3%
        /// full and the depth above 0.9.
        /// </summary>
        string StateText()
        {
            if (AtPenBerth() || UpInThePen()) return "IN THE PEN";
            if (_ballastWant < 0.5f && _ballast > 0.03f && _depth > 0.9f) return "BLOWING TANKS";
            if (_ballastWant > 0.5f && _ballast < 0.97f) return "VENTS OPEN · DIVING";
            if (_ballast < 0.5f) return "SURFACED";
            return "DIVED · HOLDING " + Mathf.RoundToInt(_depthOrder) + " M";
        }

        // ----------------------------------------------------------------------- camera

        void SaveCamera()
        {
            // _camSaved guards the capture, so repeated calls never overwrite the saved field of
            // view and near plane with helm values.
            var c = Camera.main;
            if (c == null || _camSaved) return;
            _fov0 = c.fieldOfView; _near0 = c.nearClipPlane;
            _camSaved = true; _camHas = false; _orbit = 0f; _orbitPitch = 0f;
            // The chase yaw starts at the hull's heading, so the first chase frame is already
            // behind the boat.
            _camYaw = _yaw;
        }
        void RestoreCamera()
        {
            var c = Camera.main;
            // Restores only what SaveCamera stored. It clears the flag either way, so the next
            // SaveCamera captures fresh values.
            if (c != null && _camSaved) { c.fieldOfView = _fov0; c.nearClipPlane = _near0; }
            _camSaved = false;
        }

        /// Helm camera: the viewport from the seat, or a chase view behind the hull.
        void HelmCamera()
        {
            // The camera is left alone while seated or during a cutscene.
            if (SwingCutscene.Playing || _in == In.Seat) { return; }
            var c = Camera.main;
            if (c == null) return;
            // Uses unscaled time so the camera keeps easing when the game's time scale changes.
            // The clamp to 0.05 s stops a long frame from jumping the smoothing.
            float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.0001f, 0.05f);
            var ct = c.transform;
            var look = _input != null && !MenuUp ? _input.Look : Vector2.zero;
            bool v0 = _helmView == 0;
            bool invertX = SwingBoats.CamInvertX;
            bool invertY2 = _camRig != null && _camRig.invertY;
            // In the viewport the Y sign is flipped relative to the chase view, and the rig's
            // invertY flips it back. CamInvertX affects only the chase view's yaw.
            float dx = v0 ? look.x : (invertX ? -look.x : look.x);
            float dy = v0 ? (invertY2 ? look.y : -look.y) : look.y;
            if (look.sqrMagnitude > 1e-6f)
            {
                _orbit += dx;
                // Pitch limits are −40..45 in the viewport and −25..45 in the chase view.
                _orbitPitch = Mathf.Clamp(_orbitPitch - dy, v0 ? -40f : -25f, v0 ? 45f : 45f);
                _orbitIdle = 0f;
            }
            else
            {
                _orbitIdle += dt;
                // After 1.3 s without look input, both orbit offsets ease back to centre. Using `1
                // − exp(−dt·k)` keeps the ease rate the same at any frame rate.
                if (_orbitIdle > 1.3f)
                {
                    float settle = 1f - Mathf.Exp(-dt * 2.2f);
                    _orbit = Mathf.LerpAngle(_orbit, 0f, settle);
                    _orbitPitch = Mathf.Lerp(_orbitPitch, 0f, settle);
                }
            }
            // Converts m/s to knots (1 m/s ≈ 1.944 kn).
            float kn = Mathf.Abs(_u) * 1.943844f;

            if (v0)
            {
                // DeltaAngle wraps the accumulated yaw to −180..180 before clamping it to ±115°,
                // so a look behind stops at the shoulder.
                _orbit = Mathf.Clamp(Mathf.DeltaAngle(0f, _orbit), -115f, 115f);
                // The fallback seat position is mirrored in X depending on which seat is in use.
                float sx = _in == In.Helm ? -SeatX : SeatX;
                Transform head = _him != null && _him.Rig != null ? _him.Rig.BoneHead : null;
                // The eye follows the character's head bone, nudged 0.1 forward and 0.05 up along
                // the hull, when a rig exists. Otherwise it uses a fixed point in hull space.
                Vector3 eye = head != null
                    ? head.position + _root.forward * 0.1f + _root.up * 0.05f
                    : _root.TransformPoint(new Vector3(sx, +0.52f, +2.45f));
                ct.position = eye;
                ct.rotation = _root.rotation * Quaternion.Euler(3f + _orbitPitch, _orbit, 0f);
                // A very close near plane keeps the cabin interior from clipping.
                c.nearClipPlane = 0.04f;
                // The field of view widens from 72° by 0.2° per knot, capped at +4° (reached at 20
                // kn).
                float z0 = 72f + Mathf.Min(4f, kn * 0.2f);
                c.fieldOfView += (z0 - c.fieldOfView) * (1f - Mathf.Exp(-dt * 3f));
                // Keeps the chase position from easing out of a stale spot after switching views.
                _camHas = false;
                return;
            }

            // Puts back the near plane saved by SaveCamera.
            c.nearClipPlane = _near0;
            // The chase camera trails the hull's yaw. It takes half its pitch and a small opposite
            // roll, each eased, so hull motion reads without shaking the view.
            _camYaw = Mathf.LerpAngle(_camYaw, _yaw, 1f - Mathf.Exp(-dt * 2.4f));
            _camPitchS = Mathf.Lerp(_camPitchS, _pitch * 0.5f, 1f - Mathf.Exp(-dt * 2f));
            _camRollS = Mathf.Lerp(_camRollS, -_roll * 0.15f, 1f - Mathf.Exp(-dt * 2f));
            const float aim = 2.5f;

            var target = _root.TransformPoint(new Vector3(0f, 1.1f, 1.2f));
            var rotDesired = Quaternion.Euler(Mathf.Clamp(-_camPitchS + 12f + _orbitPitch, -30f, MaxDepth), _camYaw + _orbit, 0f);
            // The chase distance grows 0.3 m per m/s of speed, up to 3 m beyond 9.5 m.
            float dist = 9.5f + Mathf.Min(3f, Mathf.Abs(_u) * 0.3f);
            Vector3 desired = target + rotDesired * new Vector3(0f, 0f, -dist);
            // The camera is kept at least 1.2 m above the seabed under its planned position.
            if (SwingOpenSea.Ready)
            {
                float floor = SwingOpenSea.BedY(desired.x, desired.z) + 1.2f;
                if (desired.y < floor) desired.y = floor;
            }
            Vector3 toCam = desired - target;
            float dm = toCam.magnitude;
            // Sphere-casts from the look target toward the camera to find anything in between.
            // Hits against the hull's own colliders and the motor's colliders are ignored. The
            // NonAlloc buffer _hits caps how many hits are seen.
            int n = dm > 0.1f
                ? Physics.SphereCastNonAlloc(target, AsternK, toCam / dm, _hits, dm, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                : 0;
            var camD = dm;
            for (int i = 0; i < n; i++)
            {
                var h = _hits[i];
                if (h.collider == null || h.collider.transform.IsChildOf(_root)) continue;
                if (_motor != null && h.collider.transform.IsChildOf(_motor.transform)) continue;
                if (h.distance > 0f && h.distance < camD)
                    camD = h.distance;
            }
            // On a hit the camera is pulled in to 0.3 m short of it, but never closer than `aim`
            // (2.5 m).
            if (camD < dm) desired = target + toCam / dm * Mathf.Max(aim, camD - 0.3f);

            // The first frame after _camHas is cleared snaps to the target. After that the
            // position eases, faster at higher speed.
            _camPos = _camHas
                ? Vector3.Lerp(_camPos, desired, 1f - Mathf.Exp(-dt * (5f + Mathf.Abs(_u) * 0.3f)))
                : desired;
            _camHas = true;
            ct.position = _camPos;
            // The camera looks at the target, with the smoothed counter-roll added about its view
            // axis.
            ct.rotation = Quaternion.LookRotation((target - _camPos).normalized, Vector3.up)
                * Quaternion.Euler(0f, 0f, _camRollS);

            float fovDesired = MaxDepth + Mathf.Min(8f, kn * AsternK);
            c.fieldOfView += (fovDesired - c.fieldOfView) * (1f - Mathf.Exp(-dt * BoatAim));
        }

        // ----------------------------------------------------------------------- HUD

        void OnGUI()
        {
            if (_root == null) return;
            // Only Repaint events draw, so layout and input passes don't draw a second time.
            if (Event.current.type != EventType.Repaint) return;
            float w = Screen.width, h = Screen.height;

            float K = SwingUI.K;
            // The fade overlay is drawn before the early return, so the screen still blacks out
            // during menus and cutscenes.
            if (_black > 0.002f)
            {
                GUI.depth = -50;
                SwingUI.Fill(new Rect(0, 0, w, h), new Color(0f, 0f, 0f, _black));
            }
            if (_in == In.Seat || SwingCutscene.Playing || SwingHomeScreen.HudSuppressed || MenuUp || SwingTitleCard.Up || _black > 0.5f) return;
            // The disc textures are built lazily on the first HUD frame.
            if (_disc == null) { _disc = Disc(32, false); _ring = Disc(128, true); }

            float x = w * 0.5f;
            float y = h - 230f * K - 150f * K;

            string hintText;

            bool say = Time.unscaledTime < _sayUntil && !string.IsNullOrEmpty(_say);
            bool fresh = !_viewTold && _in == In.Helm;
            // The top of the block is raised to make room for the warning line (96 K above) or the
            // first-time view prompt.
            float helmTop = say ? y - 96f * K - 6f * K
                          : fresh ? y - 44f * K - 64f * K * 0.6f
                                  : y - 24f * K;

            var helmRect = Rect.MinMaxRect(x - 560f * K, helmTop, x + 600f * K, y + 140f * K);
            var helmRect_ = SwingHud.Block(helmRect, HelmTag);
            // SwingHud.Block may move the rectangle. Shifting y by the same amount keeps every
            // line drawn below in place.
            y += helmRect_.y - helmRect.y;

            float kn2 = Mathf.Abs(_u) * 1.943844f;
            // The depth is shown 1.2 m deeper than _depth and never below zero. For example, 5 m/s
            // reads "10 KN", and a _depth of 3.3 reads "4.5 M" (one decimal under 10 m).
            float under = Mathf.Max(0f, _depth + 1.2f);
            string read = kn2.ToString("0") + " KN  ·  " + under.ToString(under < 10f ? "0.0" : "0") + " M";
            SwingUI.Text(new Rect(x - 260f * K, y, 520f * K, 40f * K), read, 28f, Color.white, TextAnchor.MiddleCenter, true);

            string st = StateText() + "  ·  " + TelegraphText() + (_lights ? "" : "  ·  LIGHTS OFF");
            SwingUI.Text(new Rect(x - 300f * K, y + 48f * K, 600f * K, 24f * K), st, 16f, new Color(0.96f, 0.86f, 0.55f, 1f), TextAnchor.MiddleCenter, true);

            if (_in == In.Helm)
            {
                // The OUT hint follows HelmInput's rule: tap when surfaced and slow, hold
                // otherwise.
                hintText = Surfaced && _vel.magnitude < Accel
                               ? SwingPrompt.Say("{LS} TELEGRAPH · {LS} HELM · {RB} UP · {LB} DOWN · {X} LIGHTS · {RS} VIEW · {Y} OUT||W/S TELEGRAPH · A/D HELM · SPACE UP · SHIFT DOWN · L LIGHTS · H PING · C VIEW · F OUT")
                               : SwingPrompt.Say("{LS} TELEGRAPH · {LS} HELM · {RB} UP · {LB} DOWN · {X} LIGHTS · {RS} VIEW · HOLD {Y} OUT||W/S TELEGRAPH · A/D HELM · SPACE UP · SHIFT DOWN · L LIGHTS · H PING · C VIEW · HOLD F OUT");
                SwingUI.Text(new Rect(x - 500f * K, y + 82f * K, 1000f * K, 20f * K), hintText,
                    16f, new Color(0.85f, 0.88f, 0.9f, 0.85f), TextAnchor.MiddleCenter, true);
            }
            else
            {
                hintText = _ride == RideKind.Live
                               ? SwingPrompt.Say("THE PILOT HAS HER · HOLD {Y} TO SKIP AHEAD||THE PILOT HAS HER · HOLD T TO SKIP AHEAD")
                               : "THE PILOT HAS HER";
                SwingUI.Text(new Rect(x - 400f * K, y + 82f * K, 800f * K, 20f * K), hintText,
                    16f, new Color(0.85f, 0.88f, 0.9f, 0.85f), TextAnchor.MiddleCenter, true);
                // The skip progress bar grows to its full 240 K width as _skipHold reaches 1.
                if (_skipHold > 0f)
                    SwingUI.Fill(new Rect(x - 120f * K, y + 106f * K, 240f * K * Mathf.Clamp01(_skipHold), 3f * K),
                        new Color(1f, 1f, 1f, 0.9f));
            }

            SwingUI.Text(new Rect(x - 160f * K, y + 114f * K, 320f * K, 18f * K),
                _helmView == 0 ? "VIEWPORT" : "CHASE", 16f, new Color(0.8f, 0.85f, 0.9f, 0.55f), TextAnchor.MiddleCenter, true);
            if (!_viewTold && _in == In.Helm)
                SwingGlyph.Prompt(new Vector2(x, y - 44f * K),
                    SwingAsk.Click(SwingBtn.RS, "C", "CHANGE VIEW"), 1f);
            if (Time.unscaledTime < _sayUntil && !string.IsNullOrEmpty(_say))
                SwingUI.Text(new Rect(x - 400f * K, y - 96f * K, 800f * K, 26f * K), _say, 18f, SwingUI.DangerC, TextAnchor.MiddleCenter, true);

            DepthGauge(new Rect(x - 560f * K, y - 10f * K, 26f * K, 150f * K), K);
            Sonar(new Vector2(x + 520f * K, y + 56f * K), 78f * K, K);

            SwingHud.EndBlock();
        }

        /// Depth gauge: the order, the actual depth, and the bed beneath.
        void DepthGauge(Rect r, float K)
        {
            // Bed depth below sea level at the hull's position. 30 m is used until the sea is
            // ready.
            float bed = SwingOpenSea.Ready ? SeaLevel - SwingOpenSea.BedY(_pos.x, _pos.z) : 30f;
            // The gauge scale is the bed plus 2 m, rounded up to a multiple of 5, at least 12. A
            // 23 m bed gives 25, and a 7 m bed gives 10, raised to 12.
            float scale = Mathf.Max(12f, Mathf.Ceil((bed + 2f) / 5f) * 5f);
            SwingUI.Plate(new Rect(r.x - 10f * K, r.y - 24f * K, r.width + 110f * K, r.height + 48f * K), 0.45f);
            SwingUI.Fill(r, new Color(0.05f, 0.18f, 0.26f, 0.85f));
            float yBed = r.y + r.height * Mathf.Clamp01(bed / scale);
            SwingUI.Fill(new Rect(r.x, yBed, r.width, r.yMax - yBed), new Color(0.32f, 0.24f, 0.15f, 0.95f));
            float shown = _depth + 1.2f;
            // The white marker uses _depth while the clearance text uses the shown depth (+1.2).
            // Both are clamped to the gauge.
            float yS = r.y + r.height * Mathf.Clamp01(_depth / scale);
            SwingUI.Fill(new Rect(r.x - 6f * K, yS - 2f * K, r.width + 12f * K, 4f * K), Color.white);
            // The ordered-depth tick appears only once the tanks are more than half full.
            if (_ballast > 0.5f)
            {
                float yO = r.y + r.height * Mathf.Clamp01(_depthOrder / scale);
                SwingUI.Fill(new Rect(r.xMax, yO - 1f * K, 10f * K, 2f * K), new Color(0.96f, 0.86f, 0.55f, 1f));
            }
            SwingUI.Text(new Rect(r.x - 6f * K, r.y - 22f * K, 120f * K, 18f * K), "DEPTH",
                16f, new Color(0.8f, 0.9f, 1f, 0.8f), TextAnchor.MiddleLeft, true);
            // Clearance to the bed turns the danger colour under 2 m.
            float atBed = Mathf.Max(0f, bed - shown);
            SwingUI.Text(new Rect(r.xMax + 8f * K, r.yMax - 18f * K, 110f * K, 18f * K), "BED " + atBed.ToString("0.0") + " M",
                16f, atBed < 2f ? SwingUI.DangerC : new Color(0.85f, 0.75f, 0.6f, 0.9f), TextAnchor.MiddleLeft, true);
        }
    }
}
