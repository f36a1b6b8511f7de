/*
 * Drives the per-frame look, camera, sound, HUD text and on-screen flight symbols of one aircraft.
 * LateUpdate animates gear, hook, stabilators, exhaust flames and strobes for every aircraft. For
 * the aircraft equal to Flown it also runs camera, sound, landing light, retro feedback, lock
 * tracking and guns. The static PostHud posts either a boarding prompt for NearOne or the flown
 * aircraft's status lines and control prompts, rebuilding cached strings only when their rounded
 * values change. OnGUI draws the aim ring, lock box, flight path marker and pitch ladder, using
 * Line and Ring to stretch a white texture into lines.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingAircraft : MonoBehaviour
    {
        public SwingTraffic.Car Shell => _shell;

        /// <summary>
        /// Returns the list itself, so callers that change it change this aircraft's panels.
        /// </summary>
        public List<MeshFilter> Panels => _panels;

        /// <summary>
        /// True only for the airframe mesh filter; a null argument gives false.
        /// </summary>
        public bool Deforms(MeshFilter mf)
        {
            return mf != null && mf == _airframe;
        }

        /// <summary>
        /// Spawns a free copy of the canopy at its current pose and throws it clear. It then hides
        /// the renderers of the fixed canopy and of the CanopyFrame child, so only the thrown copy
        /// stays visible. The fixed objects stay in the hierarchy with their renderers off.
        /// </summary>
        private void BlowCanopy()
        {
            if (rig.canopy != null)
            {
                GameObject canopy = Object.Instantiate(rig.canopy.gameObject, rig.canopy.position, rig.canopy.rotation);
                canopy.name = "Canopy (blown off)";
                // Launch velocity is the aircraft velocity plus a kick in the aircraft's own
                // frame: up to 2 sideways, 16 up and 3 back. The spin is random, mostly pitching
                // backward.
                SwingParachute.Toss(canopy, _vel + _rot * new Vector3(Random.Range(-2f, 2f), 16f, -3f), new Vector3(Random.Range(-260f, -160f), Random.Range(-50f, 50f), Random.Range(-90f, 90f)), 9f);
                Renderer[] renderers = rig.canopy.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < renderers.Length; i++)
                {
                    renderers[i].enabled = false;
                }
            }
            Transform frame = (rig.root != null) ? rig.root.Find("CanopyFrame") : null;
            if (frame != null)
            {
                Renderer[] renderers = frame.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < renderers.Length; i++)
                {
                    renderers[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// Moves the pilot rigidbody to the seat point in world space, _pos plus the seat offset
        /// rotated by _rot; does nothing without a pilot body.
        /// </summary>
        private void PinPilot()
        {
            if (!(_prb == null))
            {
                _prb.MovePosition(_pos + _rot * rig.seat);
            }
        }

        /// <summary>
        /// Keeps the strongest shake asked for this frame rather than adding them up. Camera_
        /// bleeds it off at 1.6 per second, so a 0.5 shake fades in about 0.31 s.
        /// </summary>
        private static void Shake(float k)
        {
            _shake = Mathf.Max(_shake, k);
        }

        /// <summary>
        /// Runs after the frame's Update calls. The animation part runs for every aircraft; the
        /// camera, sound and weapon part runs only for the flown one.
        /// </summary>
        private void LateUpdate()
        {
            float t = Time.deltaTime;
            bool flown = Flown == this;
            StepPilot();
            // Hides the canopy glass while this aircraft is flown and shows it otherwise, writing
            // enabled only when the state has to change.
            if ((_canopyGlass != null) && (_canopyGlass.enabled == flown))
            {
                _canopyGlass.enabled = !flown;
            }
            // Gear travel takes 3 s from end to end and the hook 1.2 s; the targets flip at once,
            // but the visuals follow these ramps.
            _gearK = Mathf.MoveTowards(_gearK, _gearDown ? 1f : 0f, t / 3f);
            _hookK = Mathf.MoveTowards(_hookK, _hookDown ? 1f : 0f, t / 1.2f);
            foreach (Transform leg in rig.gear)
            {
                if (!(leg == null))
                {
                    // Legs fold up by 88 degrees when fully retracted; at _gearK 0.5 they sit at
                    // -44 degrees. At 0.02 or below a leg is switched off, so a stowed leg is not
                    // drawn.
                    leg.localRotation = Quaternion.Euler(-((1f - _gearK) * 88f), 0f, 0f);
                    leg.gameObject.SetActive(_gearK > 0.02f);
                }
            }
            if (rig.hook != null)
            {
                rig.hook.localRotation = Quaternion.Euler(Mathf.Lerp(-4f, 42f, _hookK), 0f, 0f);
            }
            // Both stabilators share a pitch tilt and split by roll. For example, _pitch 0.5 and
            // _roll 1 give -14 degrees on the left and 0 on the right.
            float stabTilt = (0f - _pitch) * 14f;
            if (rig.stabL != null)
            {
                rig.stabL.localRotation = Quaternion.Euler(stabTilt - _roll * 7f, 0f, 0f);
            }
            if (rig.stabR != null)
            {
                rig.stabR.localRotation = Quaternion.Euler(stabTilt + _roll * 7f, 0f, 0f);
            }
            // The afterburner glow reaches full or zero in about a third of a second after the
            // button changes.
            _abK = Mathf.MoveTowards(_abK, _abHeld ? 1f : 0f, t * 3f);
            // Thrust is zero for a wreck, and also for an aircraft that is neither flown nor in
            // Flying mode; otherwise it is the throttle clamped to 0..1.
            float thrust = ((_mode == Mode.Wreck) ? 0f : (Mathf.Clamp01(_throttle) * ((flown || _mode == Mode.Flying) ? 1f : 0f)));
            // Two sines at unrelated rates multiply to a value in -1..1, so flicker wanders
            // between 0.8 and 1.0.
            float flicker = 0.9f + 0.1f * (Mathf.Sin(Time.time * 53f) * Mathf.Sin(Time.time * 31f));
            foreach (Transform flame in rig.flames)
            {
                if (!(flame == null))
                {
                    // Flame length is 0.4 at idle, 1.6 at full throttle and 6.1 with full
                    // afterburner, each times flicker.
                    flame.localScale = new Vector3(1f, 1f, (0.4f + thrust * 1.2f + _abK * 4.5f) * flicker);
                }
            }
            if (rig.flameMat != null)
            {
                Color color = Color.Lerp(new Color(1f, 0.45f, 0.2f, 0.18f), new Color(1f, 0.62f, 0.3f, 0.75f), _abK);
                if (_space)
                {
                    color = Color.Lerp(new Color(0.3f, 0.6f, 1f, 0.35f), new Color(0.55f, 0.85f, 1f, 0.8f), _abK);
                }
                // Alpha reaches the chosen colour's own alpha once throttle is at about two
                // thirds, or with full afterburner.
                color.a *= Mathf.Clamp01(thrust * 1.5f + _abK) * flicker;
                rig.flameMat.color = color;
            }
            foreach (Renderer strobe in rig.strobes)
            {
                if (!(strobe == null))
                {
                    // Each strobe is lit for 0.08 s of every 1.3 s. The instance ID shifts the
                    // phase, so different aircraft do not flash together.
                    strobe.enabled = Mathf.Repeat(Time.time + GetInstanceID() * 0.37f, 1.3f) < 0.08f;
                }
            }
            LampTape.Ensure();
            if (_space)
            {
                Plasma();
                RideSeat();
            }
            // Only the flown aircraft drives the main camera, audio, landing light and weapons;
            // the missile cooldown also counts down only while flown.
            if (flown)
            {
                Camera_(t);
                Sound();
                LandingLight();
                RetroFeel(t);
                _missileCd = Mathf.Max(0f, _missileCd - t);
                FindLock();
                TrackLock(t);
                if (_space)
                {
                    ShotAt();
                }
                // Guns fire only while the trigger is held and the aircraft is airborne.
                Guns(t, _firing && !_onGround);
            }
            else if (_firing)
            {
                // An aircraft that is no longer flown but still has _firing set clears it and
                // calls Guns once with fire off.
                _firing = false;
                Guns(t, fire: false);
            }
        }

        /// <summary>
        /// Sets each lamp for time t, not for the frame clock. A lamp is on only if the airframe
        /// renderer is visible, its outage has not started or it has come back, and its strobe
        /// phase allows it. With outAt 2 and backAt 5 a lamp is lit before 2, dark from 2 to 5 and
        /// lit again from 5. A negative outAt means it never goes out; a backAt at or before outAt
        /// keeps it dark for good.
        /// </summary>
        private void LampsAt(float t)
        {
            if (rig == null)
            {
                return;
            }
            // Looks up the airframe renderer once and keeps it; without one no lamp is changed.
            if ((_airframeR == null) && (_airframe != null))
            {
                _airframeR = _airframe.GetComponent<Renderer>();
            }
            if (_airframeR == null)
            {
                return;
            }
            bool airframeShown = _airframeR.enabled && _airframeR.gameObject.activeInHierarchy;
            bool strobeOn = Mathf.Repeat(t + GetInstanceID() * 0.37f, 1.3f) < 0.08f;
            for (int i = 0; i < rig.lamps.Count; i++)
            {
                SwingAircraftBuild.Bulb bulb = rig.lamps[i];
                bool on = airframeShown && (!(bulb.outAt >= 0f) || !(t >= bulb.outAt) || (bulb.backAt > bulb.outAt && t >= bulb.backAt)) && (!bulb.strobe || strobeOn);
                for (int j = 0; j < bulb.lit.Length; j++)
                {
                    // Writes enabled only when it differs from the wanted state.
                    if ((bulb.lit[j] != null) && bulb.lit[j].enabled != on)
                    {
                        bulb.lit[j].enabled = on;
                    }
                }
            }
        }

        /// <summary>
        /// Sets lamps by their dead flag and the live strobe phase alone, ignoring the outage times
        /// and airframe visibility that LampsAt uses.
        /// </summary>
        private void LampsBack()
        {
            if (rig == null)
            {
                return;
            }
            bool strobeOn = Mathf.Repeat(Time.time + GetInstanceID() * 0.37f, 1.3f) < 0.08f;
            for (int i = 0; i < rig.lamps.Count; i++)
            {
                SwingAircraftBuild.Bulb bulb = rig.lamps[i];
                bool on = !bulb.dead && (!bulb.strobe || strobeOn);
                for (int j = 0; j < bulb.lit.Length; j++)
                {
                    if (bulb.lit[j] != null)
                    {
                        bulb.lit[j].enabled = on;
                    }
                }
            }
        }

        private void RetroFeel(float dt)
        {
            // Runs only when retro is on and the aircraft is airborne.
            if (!(!_retro || _onGround))
            {
                float speed = _vel.magnitude;
                _retroPuff -= dt;
                // Puffs repeat every 0.07 s above 25 m/s and every 0.16 s below, with none under 2
                // m/s. Volume is 0.4 plus speed/60, so 30 m/s gives 0.9.
                if ((_retroPuff <= 0f) && (speed > 2f))
                {
                    SwingSfx.Sea("rcs_puff", _pos, Mathf.Clamp01(0.4f + speed / 60f), 20f);
                    _retroPuff = ((speed > 25f) ? 0.07f : 0.16f);
                }
                if (speed > 25f)
                {
                    // Adds shake above 25 m/s; at 125 m/s this asks for 0.25.
                    Shake(Mathf.Clamp01(speed / 250f) * 0.5f);
                }
            }
        }

        private void LandingLight()
        {
            float lampNight = SwingTimeOfDay.LampNight;
            // Turns the light off unless the gear is more than 90% down, LampNight is above 0.25
            // and the aircraft is not a wreck.
            if (!(!(_gearK <= 0.9f) && !(lampNight <= 0.25f)) || !(_mode != Mode.Wreck))
            {
                if (_landing != null)
                {
                    _landing.enabled = false;
                }
                return;
            }
            // The spot light is built once, on first need, and kept afterwards.
            if (_landing == null)
            {
                GameObject go = new GameObject("LandingLight");
                _landing = go.AddComponent<Light>();
                _landing.type = LightType.Spot;
                _landing.spotAngle = 34f;
                _landing.range = 220f;
                _landing.color = new Color(1f, 0.96f, 0.88f);
                _landing.shadows = LightShadows.None;
            }
            // Parents the light under this aircraft and places it just above and ahead of the nose
            // wheel. This runs again whenever the light is found under another parent.
            if (_landing.transform.parent != base.transform)
            {
                _landing.transform.SetParent(base.transform, worldPositionStays: false);
                _landing.transform.localPosition = rig.noseWheel + new Vector3(0f, 0.9f, 0.35f);
                _landing.transform.localRotation = Quaternion.Euler(4f, 0f, 0f);
            }
            // Intensity ramps from 0 at LampNight 0.25 to 4 at 0.65; at 0.45 it is 2.
            _landing.intensity = 4f * Mathf.Clamp01((lampNight - 0.25f) / 0.4f);
            _landing.enabled = true;
        }

        private void Camera_(float dt)
        {
            Camera main = Camera.main;
            if (main == null)
            {
                return;
            }
            // In space the arcade camera may take over the whole frame; when it does, chase and
            // cockpit placement are skipped.
            if (_space && ArcadeCamera(main, dt))
            {
                return;
            }
            Transform cam = main.transform;
            Vector3 position = base.transform.position;
            Quaternion rotation = base.transform.rotation;
            _shake = Mathf.MoveTowards(_shake, 0f, dt * 1.6f);
            // Extra shake comes from g above 4, reaching 0.35 at 9 g, from the afterburner, and
            // from rolling on the ground. For example, 6.5 g adds (2.5/5)*0.35 = 0.175.
            float extraShake = Mathf.Clamp01((_g - 4f) / 5f) * 0.35f + _abK * 0.12f + (_onGround ? (Mathf.Clamp01(_vel.magnitude / 70f) * 0.15f) : 0f);
            // The same shake moves the camera far less in the cockpit view (0.03) than in the
            // chase view (0.25).
            Vector3 jitter = Random.insideUnitSphere * (_shake + extraShake) * ((_view == 1) ? 0.03f : 0.25f);
            // View 1 is the cockpit view. The camera sits at the eye point, look input turns it up
            // to 60 degrees in pitch and 110 in yaw, and the field of view eases toward 74.
            if (_view == 1)
            {
                Quaternion cockpitLook = Quaternion.Euler((0f - _look.y) * 60f, _look.x * 110f, 0f);
                cam.position = base.transform.TransformPoint(rig.eye) + jitter;
                cam.rotation = rotation * cockpitLook;
                main.nearClipPlane = 0.01f;
                // 1 - exp(-3·dt) makes the easing rate the same at any frame rate.
                main.fieldOfView += (74f - main.fieldOfView) * (1f - Mathf.Exp((0f - dt) * 3f));
                return;
            }
            // On the first chase frame the lagged rotation is seeded from the aircraft, so the
            // camera does not swing in from identity.
            if (!_camHas)
            {
                _camRot = rotation;
                _camHas = true;
            }
            _camRot = Quaternion.Slerp(_camRot, rotation, 1f - Mathf.Exp((0f - dt) * 5.5f));
            Quaternion chaseLook = Quaternion.Euler((0f - _look.y) * 40f, _look.x * 160f, 0f);
            // The chase distance grows with size and speed. A 15 m aircraft at 200 m/s sits 20.25
            // + 4 + 2.4 = 26.65 m back.
            float back = rig.length * 1.35f + 4f + _vel.magnitude * 0.012f;
            Vector3 offset = new Vector3(0f, rig.length * 0.22f, 0f - back);
            cam.position = position + _camRot * chaseLook * offset + jitter;
            // The camera looks at a point ahead of and above the aircraft's centre, using the
            // lagged rotation's up so the horizon follows the lag.
            Vector3 aimAhead = _camRot * new Vector3(0f, rig.length * 0.08f, rig.length * 0.4f);
            cam.rotation = Quaternion.LookRotation(position + aimAhead - cam.position, _camRot * Vector3.up);
            main.nearClipPlane = 0.3f;
            // The field of view widens from 62 by up to 10 at 300 m/s and by 4 more on
            // afterburner.
            float fov = 62f + Mathf.Clamp01(_vel.magnitude / 300f) * 10f + _abK * 4f;
            main.fieldOfView += (fov - main.fieldOfView) * (1f - Mathf.Exp((0f - dt) * 3f));
        }

        private void Sound()
        {
            Camera main = Camera.main;
            if (main == null)
            {
                return;
            }
            Vector3 position = main.transform.position;
            Vector3 forward = base.transform.forward;
            Vector3 tail = base.transform.TransformPoint(new Vector3(0f, 0f, (0f - rig.length) * 0.5f));
            Vector3 front = base.transform.TransformPoint(new Vector3(0f, 0f, rig.length * 0.12f));
            Vector3 fromTail = position - tail;
            // behind is the cosine between the camera's direction from the tail and the aircraft's
            // rear; it is 1 straight behind and 0 at the side or ahead.
            float behind = Mathf.Clamp01(Vector3.Dot(fromTail.normalized, -forward));
            bool cockpit = _view == 1;
            // From outside, the cutoff opens fully once behind reaches about 0.62. In the cockpit
            // it stays fixed at 1400 for a muffled sound.
            float cutoff = (cockpit ? 1400f : Mathf.Lerp(2600f, 22000f, Mathf.Clamp01(behind * 1.3f + 0.2f)));
            float volume = ((_mode == Mode.Wreck) ? 0f : (0.25f + 0.75f * _throttle));
            // Space uses its own engine and boost loops and returns early, so no wind sound plays
            // there.
            if (_space)
            {
                SwingSfx.LoopAtFiltered("space_engine", Soft(volume * 0.9f), tail, 6f, 0.8f + 0.4f * _throttle, cockpit ? 3000f : 22000f);
                SwingSfx.LoopAtFiltered("space_boost", Soft(_abK * 1.1f), tail, 6f, 1f, cockpit ? 3000f : 22000f);
                return;
            }
            float jetVolume = volume * (0.35f + 0.9f * behind) * (cockpit ? 0.55f : 1f);
            // Cockpit sound is placed at the camera itself; chase sound is placed at the tail
            // point.
            SwingSfx.LoopAtFiltered("jet_engine", Soft(jetVolume), cockpit ? position : tail, cockpit ? 30f : 4f, 0.85f + 0.35f * _throttle, cutoff);
            SwingSfx.LoopAtFiltered("jet_afterburner", Soft(_abK * (0.5f + 0.8f * behind) * (cockpit ? 0.5f : 1f)), cockpit ? position : tail, cockpit ? 30f : 5f, 1f, cutoff);
            SwingSfx.LoopAt("flight_wind", Soft(Mathf.Clamp01(_vel.magnitude / 250f) * (cockpit ? 0.7f : 0.45f)), null, 10f, 0.8f + Mathf.Clamp01(_vel.magnitude / 300f) * 0.5f, 3f);
        }

        /// <summary>
        /// Squashes a level into 0..1 so that stacked factors cannot overdrive a loop: 1 becomes
        /// about 0.71, and zero or negative becomes 0.
        /// </summary>
        private static float Soft(float x)
        {
            if (!(x <= 0f))
            {
                return 1f - Mathf.Exp((0f - x) * 1.25f);
            }
            return 0f;
        }

        /// <summary>
        /// With nothing flown it offers boarding of the nearest aircraft. The prompt text is built
        /// once per aircraft from its label at that moment and then reused.
        /// </summary>
        private static void PostHud()
        {
            SwingAircraft flown = Flown;
            if (flown == null)
            {
                SwingAircraft near = NearOne;
                if (!(near == null))
                {
                    if (near._boardVerb == null)
                    {
                        near._boardVerb = "FLY THE " + near.label;
                    }
                    SwingHud.Prompt(SwingAsk.Press(SwingBtn.Y, "F", near._boardVerb), SwingHud.Pri.Interact);
                }
            }
            else
            {
                flown.PostNumbers();
                flown.PostControls();
            }
        }

        private void PostNumbers()
        {
            Color ink = SwingUI.Ink;
            // Converts m/s to knots; the speed string is rebuilt only when the whole knots or the
            // Mach hundredths change.
            int kt = Mathf.RoundToInt(_vel.magnitude * 1.943844f);
            int mach100 = Mathf.RoundToInt(_mach * 100f);
            if (kt != _ktN || mach100 != _machN)
            {
                _ktN = kt;
                _machN = mach100;
                _speedS = kt + " KT  ·  M " + ((float)mach100 / 100f).ToString("0.00", Inv);
            }
            SwingHud.Status("jet.speed", "SPEED", _speedS, ink, 10);
            // Converts height above SeaLevel from metres to feet.
            int ft = Mathf.RoundToInt((_pos.y - SeaLevel) * 3.28084f);
            if (ft != _ftN)
            {
                _ftN = ft;
                _ftS = ft + " FT";
            }
            SwingHud.Status("jet.alt", "ALT", _ftS, ink, 11);
            int throttlePct = Mathf.RoundToInt(_throttle * 100f);
            // Throttle percent is doubled, and the low bit records whether the afterburner shows.
            int thrKey = throttlePct * 2 + ((_abK > 0.5f) ? 1 : 0);
            bool holding = _space && _assist && !_retro;
            int holdKt = (holding ? Mathf.RoundToInt(_hold * 1.943844f) : (-1));
            // Packs throttle, the afterburner flag and the held speed into one change key, so the
            // string is rebuilt only when one of them changes. When no hold is shown, holdKt is -1,
            // so the +1 makes that part 0. For example, 80% throttle with afterburner on and no
            // hold gives (80*2+1)*4096 + 0 = 659456. Held speeds must stay below 4095 knots, or
            // they spill into the throttle bits.
            thrKey = thrKey * 4096 + holdKt + 1;
            if (thrKey != _thrN)
            {
                _thrN = thrKey;
                _thrS = throttlePct + "%" + (holding ? ("  ·  HOLD " + holdKt + " KT") : "") + ((_abK > 0.5f) ? (_space ? "  BOOST" : "  AB") : "");
            }
            // While speed hold is on, the bar is labelled SPEED, but its fill still follows the
            // throttle.
            SwingHud.Status("jet.thr", (!holding) ? "THROTTLE" : "SPEED", _thrS, _throttle, ink, 12);
            if (_lock.kind != 0)
            {
                // LockPos gets a copy of the lock by reference, not the field itself.
                Lock locked = _lock;
                SwingHud.Status("jet.lock", "LOCK", SwingType.Metres((LockPos(ref locked) - _pos).magnitude), SwingUI.DangerC, 13);
            }
            SwingHud.Status("jet.gear", "GEAR", (_gearK > 0.5f) ? "DOWN" : "UP", ink, 14);
            if (_hookK > 0.5f || _mode == Mode.Trapped)
            {
                SwingHud.Status("jet.hook", "HOOK", (_mode == Mode.Trapped) ? "TRAPPED" : "DOWN", (_mode == Mode.Trapped) ? SwingUI.GoodC : ink, 15);
            }
            if (_brake)
            {
                SwingHud.Status("jet.brake", "BRAKES", "ON", ink, 16);
            }
            if (_retro)
            {
                SwingHud.Status("jet.retro", "RETRO", (_vel.magnitude < 25f) ? "HOVER" : "BRAKE", ink, 16);
            }
            if (_space)
            {
                ArcadeStatus(ink);
            }
            // The FIELD line stays up for 0.6 s after _fieldAt was last set.
            if (_space && _assist && Time.time - _fieldAt < 0.6f)
            {
                SwingHud.Status("jet.field", "FIELD", "HOLDING OFF", SwingUI.GoodC, 13);
            }
            int g10 = Mathf.RoundToInt(_g * 10f);
            // Angle of attack is converted from radians to whole degrees.
            int aoa = Mathf.RoundToInt(_alpha * 57.29578f);
            if (g10 != _gN || aoa != _aoaN)
            {
                _gN = g10;
                _aoaN = aoa;
                _gS = ((float)g10 / 10f).ToString("0.0", Inv) + "  ·  AOA " + aoa;
            }
            SwingHud.Status("jet.g", "G", _gS, ink, 18);
            // Stall and pull-up warnings are held back on the catapult and while trapped. Stall
            // wins over pull-up. Pull-up needs a sink faster than 15 m/s below SfTurnMax above sea
            // level.
            if (_mode != Mode.Cat && _mode != Mode.Trapped)
            {
                if (!_space && _alpha > _aStall && !_onGround)
                {
                    SwingHud.Objective("STALL", SwingHud.Pri.Danger);
                }
                else if (!_space && !_onGround && _vel.y < -15f && _pos.y - SeaLevel < SfTurnMax)
                {
                    SwingHud.Objective("PULL UP", SwingHud.Pri.Danger);
                }
            }
        }

        private void PostControls()
        {
            bool pad = SwingPrompt.Pad;
            // Climbing out is offered only below 4 m/s; otherwise the same button must be held to
            // eject.
            bool canClimbOut = (_onGround || _mode == Mode.Cat || _mode == Mode.Flying || _space) && _vel.magnitude < 4f;
            SwingAsk ask = (canClimbOut ? SwingAsk.Press(SwingBtn.Y, "F", "CLIMB OUT") : SwingAsk.Hold(SwingBtn.Y, "F", "EJECT"));
            int n = 0;
            if (_mode == Mode.Cat && !_catFired)
            {
                // On the catapult the player must first push the throttle past 85% before LAUNCH
                // is offered.
                _asks[n++] = ((_throttle < 0.85f) ? SwingAsk.Hold(SwingBtn.RT, "SHIFT", "THROTTLE UP") : SwingAsk.Press(SwingBtn.A, "SPACE", "LAUNCH"));
                _asks[n++] = ask;
            }
            else if (_retro)
            {
                _asks[n++] = SwingAsk.Hold(SwingBtn.RB, "R", (_vel.magnitude < 25f) ? "HOVER" : "RETRO BRAKE");
                _asks[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.zero, "WASD", "MOVE");
                _asks[n++] = SwingAsk.Either(SwingBtn.RT, SwingBtn.LT, "SHIFT", "CTRL", "UP / DOWN", SwingGesture.Press);
            }
            else if (_space)
            {
                ArcadeAsks(ref n, ask);
            }
            else
            {
                // Normal flight fills ten entries, so _asks needs at least ten slots; n counts the
                // ones filled.
                _asks[n++] = SwingAsk.Tilt(SwingBtn.LS, Vector2.zero, "WASD", "FLY");
                _asks[n++] = SwingAsk.Either(SwingBtn.RT, SwingBtn.LT, "SHIFT", "CTRL", "THROTTLE", SwingGesture.Press);
                _asks[n++] = SwingAsk.Press(SwingBtn.A, "SPACE", "AFTERBURNER");
                _asks[n++] = SwingAsk.Press(SwingBtn.X, "LEFT CLICK", "GUN");
                _asks[n++] = (_onGround ? SwingAsk.Hold(SwingBtn.B, "B", "BRAKES") : SwingAsk.Press(SwingBtn.B, "RIGHT CLICK", "MISSILE"));
                _asks[n++] = ask;
                _asks[n++] = SwingAsk.Either(SwingBtn.LB, SwingBtn.RB, "Q", "E", "RUDDER", SwingGesture.Press);
                _asks[n++] = SwingAsk.Either(SwingBtn.DPadDown, SwingBtn.DPadUp, "G", null, "GEAR", SwingGesture.Press);
                _asks[n++] = SwingAsk.Press(SwingBtn.DPadLeft, "H", "HOOK");
                _asks[n++] = SwingAsk.Press(SwingBtn.Back, "C", "CAMERA");
            }
            SwingHud.Prompt(_asks, n, SwingHud.Pri.Vehicle, instant: false);
        }

        private void Awake()
        {
            // Stops Unity sending the layout pass to OnGUI, which this class does not need because
            // it draws with plain GUI calls only.
            useGUILayout = false;
        }

        private void OnGUI()
        {
            // Draws only on the Repaint event, only for the flown aircraft, and only while
            // SwingHud.Furniture is on.
            if (Event.current.type != EventType.Repaint || Flown != this || !SwingHud.Furniture)
            {
                return;
            }
            GUI.depth = 40;
            Styles();
            Camera main = Camera.main;
            if (main == null)
            {
                return;
            }
            // In space the aim ring follows _shotAt; otherwise it marks a point 600 m ahead of the
            // nose.
            Vector3 aim = main.WorldToScreenPoint(_space ? _shotAt : (_pos + _rot * Vector3.forward * 600f));
            // A z of zero or less means the point is behind the camera and is not drawn. GUI y
            // runs downward, so screen y is flipped.
            if (aim.z > 0f)
            {
                Ring(new Vector2(aim.x, (float)Screen.height - aim.y), 7f, new Color(1f, 0.85f, 0.4f, 0.8f));
            }
            if (_lock.kind != 0)
            {
                Lock locked = _lock;
                Vector3 lockAt = LockPos(ref locked);
                Vector3 lockScreen = main.WorldToScreenPoint(lockAt);
                if (lockScreen.z > 0f)
                {
                    Vector2 lockGui = new Vector2(lockScreen.x, (float)Screen.height - lockScreen.y);
                    // The lock box pulses between 12 and 24 pixels half-width on unscaled time, so
                    // it keeps moving when time scale is 0.
                    float half = 18f + 6f * Mathf.Sin(Time.unscaledTime * 10f);
                    Color color = new Color(1f, 0.3f, 0.25f, 0.95f);
                    Line(lockGui + new Vector2(0f - half, 0f - half), lockGui + new Vector2(half, 0f - half), color);
                    Line(lockGui + new Vector2(half, 0f - half), lockGui + new Vector2(half, half), color);
                    Line(lockGui + new Vector2(half, half), lockGui + new Vector2(0f - half, half), color);
                    Line(lockGui + new Vector2(0f - half, half), lockGui + new Vector2(0f - half, 0f - half), color);
                }
            }
            // When the arcade GUI draws in space, it replaces the flight path marker, ladder and
            // waterline.
            if (!(_space && ArcadeGui(main)))
            {
                float cx = (float)Screen.width * 0.5f;
                float cy = (float)Screen.height * 0.5f;
                Vector3 fwd = base.transform.forward;
                if (_vel.magnitude > 8f)
                {
                    // The flight path marker is projected along the velocity and is shown only
                    // above 8 m/s, where the direction is steady.
                    Vector3 pathScreen = main.WorldToScreenPoint(main.transform.position + _vel.normalized * 1000f);
                    if (pathScreen.z > 0f)
                    {
                        Vector2 pathGui = new Vector2(pathScreen.x, (float)Screen.height - pathScreen.y);
                        Ring(pathGui, 9f, Green);
                        Line(pathGui + new Vector2(9f, 0f), pathGui + new Vector2(22f, 0f), Green);
                        Line(pathGui - new Vector2(9f, 0f), pathGui - new Vector2(22f, 0f), Green);
                        Line(pathGui - new Vector2(0f, 9f), pathGui - new Vector2(0f, 18f), Green);
                    }
                }
                // The ladder is built around the flat heading, which falls back to world forward
                // when the nose points straight up or down.
                Vector3 heading = new Vector3(fwd.x, 0f, fwd.z);
                if (heading.sqrMagnitude < 0.0001f)
                {
                    heading = Vector3.forward;
                }
                heading.Normalize();
                Vector3 across = Vector3.Cross(Vector3.up, heading);
                for (int i = -12; i <= 12; i++)
                {
                    float f = (float)i * 5f * Mathf.Deg2Rad;
                    // Rungs run every 5 degrees from -60 to +60. Each is a short segment across
                    // the heading, 1000 m out from the camera.
                    Vector3 rungDir = heading * Mathf.Cos(f) + Vector3.up * Mathf.Sin(f);
                    Vector3 leftScreen = main.WorldToScreenPoint(main.transform.position + (rungDir - across * 0.09f) * 1000f);
                    Vector3 rightScreen = main.WorldToScreenPoint(main.transform.position + (rungDir + across * 0.09f) * 1000f);
                    if (!(leftScreen.z <= 0f) && !(rightScreen.z <= 0f))
                    {
                        Vector2 left = new Vector2(leftScreen.x, (float)Screen.height - leftScreen.y);
                        Vector2 right = new Vector2(rightScreen.x, (float)Screen.height - rightScreen.y);
                        // Rungs more than 32% of the screen height from the centre are skipped.
                        if (!(Mathf.Abs((left.y + right.y) * 0.5f - cy) > (float)Screen.height * 0.32f))
                        {
                            Color ink = ((i == 0) ? Green : new Color(Green.r, Green.g, Green.b, 0.6f));
                            if (i == 0)
                            {
                                // The horizon line is stretched 1.2 rung-widths past each end, 3.4
                                // times as wide as a rung. Climb rungs are solid, and dive rungs
                                // are drawn as three dashes out of six.
                                Line(left + (left - right) * 1.2f, right + (right - left) * 1.2f, ink);
                            }
                            else if (i > 0)
                            {
                                Line(left, right, ink);
                            }
                            else
                            {
                                Vector2 dash = (right - left) / 6f;
                                for (int j = 0; j < 6; j += 2)
                                {
                                    Line(left + dash * (float)j, left + dash * (float)(j + 1), ink);
                                }
                            }
                            if (i != 0)
                            {
                                Label(new Rect(right.x + 4f, right.y - 9f, 40f, 18f), Rungs[i + 12], _hud, ink);
                            }
                        }
                    }
                }
                // A fixed W-shaped waterline marks the screen centre.
                Line(new Vector2(cx - 18f, cy), new Vector2(cx - 6f, cy + 6f), Green);
                Line(new Vector2(cx - 6f, cy + 6f), new Vector2(cx, cy), Green);
                Line(new Vector2(cx, cy), new Vector2(cx + 6f, cy + 6f), Green);
                Line(new Vector2(cx + 6f, cy + 6f), new Vector2(cx + 18f, cy), Green);
            }
        }

        /// <summary>
        /// Builds the 25 labels "-60" to "60" once, indexed by rung plus 12, so OnGUI makes no new
        /// strings each frame.
        /// </summary>
        private static string[] MakeRungs()
        {
            string[] rungs = new string[25];
            for (int i = -12; i <= 12; i++)
            {
                rungs[i + 12] = (i * 5).ToString();
            }
            return rungs;
        }

        /// <summary>
        /// Creates the bold label style and the white line texture on first use only.
        /// </summary>
        private static void Styles()
        {
            if (_hud != null)
            {
                return;
            }
            _hud = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };
            _px = Texture2D.whiteTexture;
        }

        /// <summary>
        /// Draws a one-pixel offset shadow whose alpha is 0.55 times the colour's alpha. This
        /// changes the shared style's text colour, which ends up as c.
        /// </summary>
        private static void Label(Rect r, string s, GUIStyle st, Color c)
        {
            st.normal.textColor = new Color(0f, 0f, 0f, 0.55f * c.a);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), s, st);
            st.normal.textColor = c;
            GUI.Label(r, s, st);
        }

        /// <summary>
        /// Rotates the GUI matrix around a, then draws a 2-pixel-thick strip of length len. It
        /// restores the matrix and resets GUI.color to white afterwards, and skips segments under
        /// half a pixel.
        /// </summary>
        private static void Line(Vector2 a, Vector2 b, Color c)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            if (len < 0.5f)
            {
                return;
            }
            Matrix4x4 matrix = GUI.matrix;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * 57.29578f, a);
            GUI.color = c;
            GUI.DrawTexture(new Rect(a.x, a.y - 1f, len, 2f), (_px != null) ? ((Texture)_px) : ((Texture)Texture2D.whiteTexture));
            GUI.matrix = matrix;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Approximates a circle with 16 straight segments, starting and ending at the rightmost
        /// point.
        /// </summary>
        private static void Ring(Vector2 c, float r, Color col)
        {
            Vector2 from = c + new Vector2(r, 0f);
            for (int i = 1; i <= 16; i++)
            {
                float f = (float)i * Mathf.PI * 2f / 16f;
                Vector2 to = c + new Vector2(Mathf.Cos(f), Mathf.Sin(f)) * r;
                Line(from, to, col);
                from = to;
            }
        }
    }
}
