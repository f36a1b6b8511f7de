/*
 * Drives the camera, lights, sound and screen effects of a staged ambush that runs as a cutscene,
 * then holds the screen black until a following scene takes over. LateUpdate runs only in the
 * Flash phase: it animates the lights and the thrown canister, then CameraPass aims the main
 * camera. Before the flash the shot follows cutscene time; after it, the shot plays the _eyes pose
 * track built by Eyes from timings set in FallClock, and drives the lens, ear filters and blinks
 * from the same real-time clock. End switches to Black, and StepBlack then waits for a scene to
 * take the screen, the watch timer, or the BlackHold timeout.
 */
namespace Swing.UnityPort
{
    using UnityEngine;
    using UnityEngine.Audio;

    public sealed partial class SwingStoryTrap : MonoBehaviour
    {
        void End()
        {
            // Runs only once per flash, because the phase guard turns later calls into no-ops.
            // _hidHud records that the HUD was hidden here, as opposed to hidden by something
            // else.
            if (_phase != Phase.Flash) return;
            _phase = Phase.Black;
            _blackAt = Time.unscaledTime;
            if (!_watching) _done = true;
            SwingFade.Set(FadeOwner, 1f);
            if (!SwingHomeScreen.HudSuppressed) { SwingHomeScreen.HideHud(true); _hidHud = true; }
            RestoreLens();
            if (_hid) HideHim(false);
            // The ringing drops to 80% of its current volume at 0.10 per second, and StepRing
            // carries it out over time.
            _ringTo = _ring != null ? _ring.volume * 0.8f : 0f; _ringRate = 0.10f;
            _cut = null;
            Log("black: Done (the black is held till the next part calls Strike)");
        }
        void StepBlack()
        {
            if (SwingCutscene.Playing) // the next shot drove past the gap
            {
                Log("the next part's film has the screen: the trap struck");
                TakeDown(true);
            }
            else
            {
                SwingFade.Set(FadeOwner, 1f);
                // On each black frame, input stays held in its settings-open state and the cursor
                // stays locked and hidden.
                if (_input != null) { _input.SetSettingsOpen(true); _heldInput = true; Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
                var t = Time.unscaledTime - _blackAt;
                // After 1.5 s the target becomes silence. From a volume of 0.4, at 0.25 per
                // second, that takes 1.6 s.
                if (t > 1.5f) { _ringTo = 0f; _ringRate = 0.25f; } // the ringing tails off on its own
                if (_watching && t > 1.2f)
                {
                    // The watch flags are copied into locals before Tell and the move back, and
                    // the fields are cleared only after TakeDown has used them.
                    var frame = _watchFrame;
                    var stood = _watchStood;
                    Tell(0);
                    if (_motor != null) { SwingFastTravel.ToSpot(_motor, _watchFrom, out _); _motor.FaceYaw(_watchYaw); }
                    TakeDown(frame || stood);
                    // If anything was framed or stood up, its flags are reset so the setup can be
                    // laid again.
                    if (frame || stood) { _framed = false; _testFrame = false; _officeLaid = false; }
                    if (stood) SwingStoryWarehouse.Strike();
                    _watching = false; _watchFrame = false; _watchStood = false;
                    Log("watched: nothing of the story moved");
                }
                else if (t > BlackHold)
                {
                    Debug.LogWarning($"[SWING] trap · nothing took the black over in {BlackHold:0} s: back up where he lay");
                    TakeDown(true);
                }
            }
        }
        /// <summary>
        /// Converts decibels to linear gain with 10^(dB/20), scaled by the effects volume settings
        /// and clamped to 0..1. For example, -6 dB gives about 0.50 and -10 dB gives about 0.32
        /// when both settings are 1.
        /// </summary>
        static float RingDb(float db) => Mathf.Clamp01(Mathf.Pow(10f, db / 20f) * SwingSfx.Volume * SwingSfx.Effects);
        void StepRing()
        {
            if (_ring == null || !_ring.isPlaying) return;
            // Uses unscaled time so the fade keeps going while game time is slowed. The source
            // stops only once the target is zero and the volume is effectively gone.
            _ring.volume = Mathf.MoveTowards(_ring.volume, _ringTo, Time.unscaledDeltaTime * _ringRate);
            if (_ringTo <= 0f && _ring.volume <= 0.001f) _ring.Stop();
        }
        void EnsureEarSources()
        {
            if (_ring == null) _ring = EarSource("The ring in his ears");
            if (_bang == null) _bang = EarSource("The bang in his head");
        }
        AudioSource EarSource(string name)
        {
            // Each source is a child with worldPositionStays false. It is 2D, without doppler,
            // listener effects or reverb zones, and priority 0 is the highest Unity priority, so
            // the sound is heard as if inside the head.
            var src = new GameObject(name).AddComponent<AudioSource>(); src.transform.SetParent(transform, false);
            src.playOnAwake = false; src.loop = false; src.spatialBlend = 0f; src.dopplerLevel = 0f;
            src.bypassListenerEffects = true; src.bypassReverbZones = true; src.priority = 0;
            return src;
        }
        void LateUpdate()
        {
            if (_phase != Phase.Flash) return;
            // The step is capped at 0.1 s so a long frame cannot move the men too far in one tick.
            ActMen(Mathf.Min(Time.deltaTime, 0.1f));
            // The canister is scripted only before the flash and while nothing holds it.
            if (_can != null && _can.gameObject.activeSelf && _flashAt < 0f && !_canHeld) StepCanister();
            if (_flashLight != null && _flashLight.enabled)
            {
                var t = _flashAt >= 0f ? Time.unscaledTime - _flashAt : 0f;
                // The flash light fades linearly from 30 to 0 over 0.3 s after the flash. While
                // _flashAt is unset, t stays 0 and the light holds at 30.
                _flashLight.intensity = 30f * Mathf.Clamp01(1f - t / 0.3f);
                if (t > 0.3f) _flashLight.enabled = false;
            }
            if (_blastLight != null && _blastLight.enabled)
            {
                var t = Time.unscaledTime - _blastAt;
                // The blast light fades from 16 to 0 over 0.35 s.
                _blastLight.intensity = 16f * Mathf.Clamp01(1f - t / 0.35f);
                if (t > 0.35f) _blastLight.enabled = false;
            }
            if (_doorFire != null && _doorFire.enabled)
                _doorFire.intensity = 1.8f + 1.1f * Mathf.PerlinNoise(Time.time * 9f, 2.7f) + (Time.unscaledTime - _blastAt < 1.5f ? 1.5f : 0f);
            if (_rollAt >= 0f && _leaf != null)
            {
                var t = Smooth((Time.time - _rollAt) / 1.1f);
                // The leaf shrinks vertically over 1.1 s, but never below 3%. Its collider turns
                // off 60% of the way through the eased roll.
                _leaf.localScale = new Vector3(1f, Mathf.Max(0.03f, 1f - t), 1f);
                if (_leafCol != null) _leafCol.enabled = t < 0.6f;
                if (t >= 1f) _rollAt = -1f;
            }
            if (_cut == null || !SwingCutscene.Playing) return;
            // The cutscene is sped up or slowed down by real time since the flash only when _fast
            // is above 0.251.
            if (_flashAt >= 0f && _fast > 0.251f) _cut.Speed(SpeedAt(Time.unscaledTime - _flashAt));
            CameraPass();
        }
        void CameraPass()
        {
            var cam = Camera.main;
            if (cam == null) return;
            Vector3 pos;
            Quaternion rot;
            float fov;
            // This branch covers the time before the flash, which follows the cutscene clock.
            if (_flashAt < 0f)
            {
                var now = _cut.Now;
                var look = _doorLook;
                var lead = _men.Count > 0 ? _men[0] : null;
                // Over 0.5 s, starting 0.1 s after the lead goes, the look target moves from the
                // door to just above the lead's chest.
                if (lead != null && now > _leadGoAt + 0.1f) look = Vector3.Lerp(_doorLook, lead.Chest + Vector3.up * 0.15f, Smooth((now - _leadGoAt - 0.1f) / 0.5f));
                // Exponential smoothing that does not depend on frame rate. At 60 fps, 1 -
                // e^(-10/60) is about 0.15 of the gap per frame. A zero vector marks "not yet
                // set".
                _followLook = _followLook == Vector3.zero ? look : Vector3.Lerp(_followLook, look, 1f - Mathf.Exp(-Time.deltaTime * 10f));
                var wind = _followLook - _eye0;
                var to = wind.sqrMagnitude > 0.0001f ? wind.normalized : _look0;
                // The whip from the starting view toward the target begins at half of _doorGoAt
                // and lasts _whip seconds.
                var lk = Vector3.Slerp(_look0, to, Smooth((now - _doorGoAt * 0.5f) / _whip));
                // once it's in the air the eye waits on it
                if (now > _throwAt + 0.12f && _can != null && _can.gameObject.activeSelf)
                {
                    // The canister is chased with the faster rate of 14, and the eye turns onto it
                    // over 0.2 s.
                    _followCan = Vector3.Lerp(_followCan == Vector3.zero ? _can.position : _followCan, _can.position, 1f - Mathf.Exp(-Time.deltaTime * 14f));
                    var hand = _followCan - _eye0;
                    var onIt = hand.sqrMagnitude > 0.0001f ? hand.normalized : lk;
                    lk = Vector3.Slerp(lk, onIt, Smooth((now - _throwAt - 0.12f) / 0.20f));
                }
                // The wince is a 2.6° shake at the door that decays with a 0.22 s time constant,
                // and only when _blown is set.
                var wince = _blown && now >= _doorGoAt ? 2.6f * Mathf.Exp(-(now - _doorGoAt) / 0.22f) : 0f;
                var settle = Smooth((now - (_tFlash - 0.3f)) / 0.3f);
                rot = Quaternion.LookRotation(lk, Vector3.up) * Shake(0.35f + wince, 0.003f + wince * 0.005f, out var bump);
                // In the 0.3 s before _tFlash, the eye settles 5 cm against _fF and 2.5 cm down.
                _eyeF = _eye0 - _fF * 0.05f - Vector3.up * 0.025f;
                pos = Vector3.Lerp(_eye0, _eyeF, settle) + bump;
                fov = 62f;
                // The pitch and yaw of the final look are stored because Eyes and the post-flash
                // branch build on them. The pitch is negated because Unity's positive X rotation
                // looks down.
                _pitchF = -Mathf.Asin(Mathf.Clamp(lk.y, -1f, 1f)) * Mathf.Rad2Deg;
                _yawB = Mathf.Atan2(lk.x, lk.z) * Mathf.Rad2Deg;
                Lens(cam, 0.5f, Mathf.Clamp(Vector3.Distance(_eye0, _followLook), 1f, 30f), 13f, 0.12f);
            }
            else
            {
                var r = Time.unscaledTime - _flashAt;
                float senseP, senseY, senseR;
                // Along the keyed track, torsoRot holds pitch, yaw offset from _yawB and roll.
                // Once the track ends, the eye holds at _lieEye with a 6 mm breathing bob while
                // the roll eases from 79.5° to 77°.
                if (_eyes != null && r <= _eyes.Length)
                {
                    var p = _eyes.At(r); pos = p.torso; senseP = p.torsoRot.x; senseY = _yawB + p.torsoRot.y; senseR = p.torsoRot.z;
                }
                else
                {
                    var hold = _eyes != null ? _eyes.Length : _tLie;
                    // If no track exists, h is the default pose, so the yaw offset is zero.
                    var h = _eyes != null ? _eyes.At(hold) : default;
                    pos = _lieEye + Vector3.up * 0.006f * Mathf.Sin(r * 2.1f); senseP = -3f;
                    senseY = _yawB + h.torsoRot.y; senseR = Mathf.Lerp(79.5f, 77f, Smooth((r - hold) / FadeReal));
                }
                var lead = _men.Count > 0 ? _men[0] : null;
                var lookAt = _tLie + 0.45f;
                if (r > lookAt && lead != null)
                {
                    var to = lead.Feet + Vector3.up * 0.95f - pos;
                    if (to.sqrMagnitude > 0.001f)
                    {
                        // 0.45 s after lying down, the view turns toward a point 0.95 m above the
                        // lead's feet: up to 85% of the way in yaw, and 0.85 × 0.45 ≈ 38% in
                        // pitch.
                        var k = Smooth((r - lookAt) / FadeReal) * 0.85f;
                        senseY = Mathf.LerpAngle(senseY, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, k);
                        senseP = Mathf.Lerp(senseP, -Mathf.Asin(Mathf.Clamp(to.normalized.y, -1f, 1f)) * Mathf.Rad2Deg, k * 0.45f);
                    }
                }
                // The bang shake starts at 3.65° and decays toward 0.45°, and a second 2.2° jolt
                // at impact decays over 0.25 s.
                var bang = 3.2f * Mathf.Exp(-r / 0.55f) + 0.45f + (r > _tLie ? 2.2f * Mathf.Exp(-(r - _tLie) / 0.25f) : 0f);
                // _side mirrors the roll so the body can land on either side.
                rot = Quaternion.Euler(senseP, senseY, -senseR * _side) * Shake(bang, 0.02f * Mathf.Exp(-r / 0.8f), out var fall);
                pos += fall;
                fov = Mathf.Lerp(64f, 56f, Smooth(r / 6f));
                var stop = 0.3f;
                var lookD = lead != null ? Mathf.Max(0.4f, Vector3.Distance(pos, lead.Chest)) : 2f;
                // back moves the late focus, aperture and blink events by the difference between
                // _endReal and AfterReal.
                var back = _endReal - AfterReal;
                // Focus racks from 0.3 m out to the lead over 0.8 s, starting at 3.6 s or 1.25 s
                // after landing, whichever is later, then racks back in from 6.4 s + back.
                var focus = Mathf.Lerp(stop, lookD, Smooth((r - Mathf.Max(3.6f, _tLie + 1.25f)) / 0.8f) * (1f - Smooth((r - 6.4f - back) / 0.8f)));
                // Aperture opens wide at 18 for 0.4 s, narrows to 10 by 3 s, then breathes around
                // 8 and opens by 4 more from 7 s + back.
                var aperture = r < 0.4f ? 18f : r < 3f ? Mathf.Lerp(18f, 10f, (r - 0.4f) / 2.6f) : 8f + 2f * Mathf.Sin(r * 1.3f) + 4f * Smooth((r - 7f - back) / 1.5f);
                var vignette = Mathf.Lerp(0.20f, 0.55f, Smooth(r / 2.5f)) + 0.35f * Smooth((r - 4f) / 4.5f);
                Lens(cam, aperture, focus, 20f, vignette);
                Ears(r);
                var eyeBack = r - back;
                Blinks(eyeBack);
            }
            // _camEye keeps the final eye position of the frame.
            cam.transform.SetPositionAndRotation(pos, rot); cam.fieldOfView = fov; _camEye = pos;
        }
        static SwingStoreFire.Pose EyeKey(Vector3 eye, float pitch, float yaw, float roll) =>
            new SwingStoreFire.Pose { torso = eye, torsoRot = new Vector3(pitch, yaw, roll) };
        void FallClock()
        {
            // The foot is placed 2.5 cm under the starting eye. A fall is taken when he starts
            // high or the lying eye is more than 2.2 m below the foot.
            var foot = _eye0.y - 0.025f;
            _falls = _high || foot - _lieEye.y > 2.2f;
            _tOff = _high ? 1.5f : _falls ? 0.5f : 1.5f;
            var edge = _high ? _fallEdge.y : foot + 0.02f;
            // A fall lands after _tOff plus 0.6 s and 0.36 s per metre of drop, clamped to 1–2.4
            // s. For example, a 3 m drop below foot + 0.02 gives 0.6 + 1.09 ≈ 1.69, so _tLie is
            // about 2.19. Eyes reads _falls, _tOff and _tLie.
            _tLie = _falls ? _tOff + Mathf.Clamp(0.6f + 0.36f * (edge - _lieEye.y), 1.0f, 2.4f) : TLie;
        }
        void Eyes()
        {
            var up = Vector3.up;
            var eye = _eyeF;
            var away = eye - _fF * 0.22f + up * 0.02f;
            // If not high, the edge sits 30% of the way from above the feet toward above the lying
            // spot, 1 m over the floor and pulled 12 cm against _fF.
            var edge = _high ? _fallEdge
                             : Vector3.Lerp(new Vector3(eye.x, Mathf.Max(_floorF, _feet.y) + 1f, eye.z),
                                 new Vector3(_lieEye.x, _floorF + 1f, _lieEye.z), 0.30f) - _fF * 0.12f;
            var lie = _lieEye;
            var peek = _high ? 30f : 16f;
            var turn = Mathf.DeltaAngle(_yawB, _yawLie);
            var side = _side;
            // The track flinches at 0.12 s and backs off 22 cm by 0.5 s.
            var eyes = new SwingPoseTrack().Key(0f, EyeKey(eye, _pitchF, 0, 0), false)
                .Key(0.12f, EyeKey(eye - _fF * 0.09f + up * 0.03f, _pitchF - 7f, 0, 2f), false)
                .Key(0.5f, EyeKey(away, -6f, 0, 5f), false);
            // When standing, or when high, the eye moves to the edge and peeks down by 1.5 s.
            if (!_falls || _high)
                eyes = eyes.Key(1f, EyeKey(Vector3.Lerp(away, edge, 0.45f), Mathf.Lerp(-6f, peek, 0.45f), 0, 11.5f), false)
                      .Key(1.5f, EyeKey(edge, peek, turn * 0.33f + side * 10f, 18f), false);
            if (_falls)
            {
                var fromLook = _high ? edge : away;
                var tip = _high ? peek : -6f;
                var shift = _high ? turn * 0.33f + side * 10f : 0f;
                var fall = _high ? 18f : 5f;
                var drop = _tLie - _tOff;
                for (var k = 1; k <= 3; k++)
                {
                    var u = k / 4f;
                    // g = 0.3u + 0.7u² makes the height lag the horizontal move so the drop speeds
                    // up. At u = 0.5, the eye is halfway across but only 32.5% of the way down.
                    var g = 0.3f * u + 0.7f * u * u;
                    var pos = Vector3.Lerp(fromLook, lie, u);
                    pos.y = Mathf.Lerp(fromLook.y, lie.y, g);
                    eyes = eyes.Key(_tOff + drop * u, EyeKey(pos, Mathf.Lerp(tip, -3f, g), Mathf.Lerp(shift, turn + side * 4f, u), Mathf.Lerp(fall, 82f, g)), false);
                }
            }
            // After landing, the eye bounces 4.5 cm up and then settles, with its roll easing from
            // 82° to 79.5°.
            eyes = eyes.Key(_tLie, EyeKey(lie, -3f, turn + side * 4f, 82f), false)
                      .Key(_tLie + 0.14f, EyeKey(lie + up * 0.045f, -2f, turn + side * 4f, 80.5f), false)
                      .Key(_tLie + ThrowRelease, EyeKey(lie, -3f, turn + side * 4f, 79.5f), true);
            _eyes = eyes;
            Log($"his eyes keyed: {(_high ? "off the wreck" : _falls ? "off nothing under him" : "down where he stood")}, {Vector3.Distance(eye, lie):0.0} m to the floor's {Local(lie):F1}" +
                $"{(_falls ? $", falling {eye.y - lie.y:0.0} m from {_tOff:0.00} s" : "")}, on the floor at {_tLie:0.00} s, still at {eyes.Length:0.00} s");
        }
        static Quaternion Shake(float deg, float pos, out Vector3 jitter)
        {
            var t = Time.unscaledTime * 17f;
            // Perlin rows at different offsets give independent axes, and each is mapped from
            // about 0..1 to -1..1. Roll gets 0.6 of the angle. Jitter on each axis stays within
            // about ±pos.
            var s = (Mathf.PerlinNoise(t, 3.1f) - 0.5f) * 2f;
            var p = (Mathf.PerlinNoise(t, 7.7f) - 0.5f) * 2f;
            var r = (Mathf.PerlinNoise(t, 12.9f) - 0.5f) * 2f;
            jitter = new Vector3(Mathf.PerlinNoise(t * 0.8f, 21f) - 0.5f, Mathf.PerlinNoise(t * 0.8f, 27f) - 0.5f, Mathf.PerlinNoise(t * 0.8f, 33f) - 0.5f) * (2f * pos);
            return Quaternion.Euler(s * deg, p * deg, r * deg * 0.6f);
        }
        void Lens(Camera cam, float aperture, float focus, float maxBlur, float vignette)
        {
            if (_lens == null) _lens = cam.GetComponent<SwingCutsceneLens>();
            if (_lens == null) return;
            // Only maxBlur and vignette are recorded the first time, and RestoreLens puts back
            // only those two.
            if (!_lensTaken) { _lensTaken = true; _lensMax0 = _lens.maxBlur; _lensVig0 = _lens.vignette; } // the lens left as found
            _lens.aperture = aperture; _lens.focus = focus; _lens.maxBlur = maxBlur; _lens.vignette = vignette;
        }
        void RestoreLens()
        {
            if (_lensTaken && _lens != null) { _lens.maxBlur = _lensMax0; _lens.vignette = _lensVig0; }
            // The cache is cleared so the next Lens call looks the component up again on whichever
            // camera it is given.
            _lensTaken = false; _lens = null;
        }
        void Ears(float r)
        {
            // From 5 s on, the ringing target drifts from -6 dB down to -10 dB over 4 s.
            if (_ring != null && _ring.isPlaying && r > 5f) _ringTo = Mathf.Lerp(RingDb(-6f), RingDb(-10f), Smooth((r - 5f) / 4f));
            if (_earLp == null) return;
            // The low-pass filter stays open at 22 kHz for 0.07 s, drops to 280 Hz and opens to
            // 650 Hz by 4.5 s, then closes to 380 Hz by 8 s.
            _earLp.cutoffFrequency = r < 0.07f ? 22000f : r < 4.5f
                ? Mathf.Lerp(280f, 650f, Smooth((r - 0.07f) / 4.4f))
                : Mathf.Lerp(650f, 380f, Smooth((r - 4.5f) / 3.5f));
            if (_earGain != null) _earGain.Gain = r < 0.07f ? 1f : Mathf.Lerp(0.5f, 0.68f, Smooth(r / 5f));
        }
        static void Blinks(float r)
        {
            // Two blinks, at 6.3 s and at 7.35 s. The fade is touched only while an eye is
            // closing, so other frames leave BlinkOwner alone.
            var shut = Mathf.Max(Tri(r, 6.3f, 0.22f), Tri(r, 7.35f, 0.32f));
            if (shut > 0.001f) SwingFade.Set(BlinkOwner, shut);
        }
        static float Tri(float r, float at, float len)
        {
            var x = (r - at) / len;
            // A half-sine pulse that is 0 outside [at, at + len] and 1 at its middle. For example,
            // Tri(6.41, 6.3, 0.22) = 1.
            return x <= 0f || x >= 1f ? 0f : Mathf.Sin(x * Mathf.PI);
        }
        void OnGUI()
        {
            GUI.depth = 50;
            if (Event.current.type != EventType.Repaint || _phase != Phase.Flash || _flashAt < 0f) return;
            var t = Time.unscaledTime - _flashAt;
            const float fadeLen = 0.5f;
            // The white burn holds full for 0.5 s, then decays with a 1.05 s time constant toward
            // 3%. At t = 1.55 it is about 0.03 + 0.97/e ≈ 0.39.
            var v = t < fadeLen ? 1f : 0.03f + 0.97f * Mathf.Exp(-(t - fadeLen) / 1.05f);
            if (t > 1f && t < 1.7f) v *= 0.85f + 0.15f * Mathf.PerlinNoise(t * 30f, 4.2f); // the burn's own flicker on the way down
            SwingUI.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(1f, 1f, 0.98f, Mathf.Clamp01(v)));
        }
        void StepCanister()
        {
            // Without a cutscene, t stays 0 and the canister stays at the start of its arc.
            var t = _cut != null ? _cut.Now - _throwAt : 0f;
            if (t < _flight)
            {
                var a = Mathf.Clamp01(t / _flight);
                var pos = Vector3.Lerp(_canFrom, _canLand, a);
                // The arc rises 0.30 m, plus 0.12 m for each unit of Flat of the throw, plus half
                // of any climb. The 4a(1 - a) term peaks at lift when a = 0.5.
                var lift = 0.30f + Flat(_canLand - _canFrom) * 0.12f + Mathf.Max(0f, _canLand.y - _canFrom.y) * 0.5f;
                pos.y = Mathf.Lerp(_canFrom.y, _canLand.y, a) + 4f * lift * a * (1f - a);
                _can.position = pos;
                _can.rotation = Quaternion.Euler(a * 900f, _yawF, a * 300f);
            }
            else
            {
                if (!_canClinked)
                {
                    // The clink plays once on landing, and the latch keeps it from repeating.
                    _canClinked = true;
                    SwingSfx.Scene("impact_steel", _canLand, 0.6f, 4f, 22000f);
                }
                var a = Mathf.Clamp01((t - _flight) / 0.30f);
                // An ease-out over 0.3 s: at a = 0.5, e is 0.75 of the way to rest, while the
                // canister rolls on its side through 260°.
                var e = 1f - (1f - a) * (1f - a);
                _can.position = Vector3.Lerp(_canLand, _canRest, e);
                _can.rotation = Quaternion.Euler(0f, _yawF + e * 260f, 90f);
                if (a > 0.45f && !_canRolled)
                {
                    _canRolled = true;
                    SwingSfx.Scene("casing_shell", _canRest, 0.7f, 4f, 22000f);
                }
            }
        }
    }
}
