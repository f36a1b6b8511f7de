using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingDirector : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Input reading
        // ------------------------------------------------------------------
        private void ReadInput(float dt)
        {
            // All per-frame intents are gathered first and acted on below, so pad and keyboard can
            // both raise the same flag; nothing here changes state until the gathering ends, apart
            // from the timers kept for taps and holds.
            Vector2 move = Vector2.zero, look = Vector2.zero;
            Vector2 frameMv = Vector2.zero, frameLook = Vector2.zero, frameTab = Vector2.zero;
            float up = 0f, roll = 0f, zoomFb = 0f, speedMul = 1f;
            bool play = false;
            bool stop = false;
            bool xKeyUp = false;   // the key button came up this frame
            bool xKeyDown = false; // …went down
            bool xKeyHeld = false; // …is held right now
            bool ctrlHeld = false;
            bool startJob = false, tripodD = false, cycleD = false, freeze = false;
            bool undoD = false, redoD = false, usDone = false;
            bool addD = false, deleteD = false, cutD = false, epicD = false;
            bool markIn = false, markOut = false, uiD = false, hastenD = false, lingerD = false;
            bool slowerD = false, fasterD = false, stepBack = false, stepFwd = false;
            bool orbitUD = false, orbitDD = false;      // the anchor held, by both shoulders or by Tab
            bool toggle = false, freezeK = false, rewind = false;
            int digit = -1;

            var gp = Gamepad.current;
            if (gp != null)
            {
                move = gp.leftStick.ReadValue();
                // Scaled by dt and 140, so a full stick turns about 140 degrees a second; at 60
                // fps that is about 2.33 degrees a frame.
                look = gp.rightStick.ReadValue() * 140f * dt;
                // The triggers scrub the head back and forth.
                roll = gp.rightTrigger.ReadValue() - gp.leftTrigger.ReadValue();
                play = gp.buttonSouth.wasPressedThisFrame;
                xKeyDown = gp.buttonEast.wasPressedThisFrame;
                xKeyUp = gp.buttonEast.wasReleasedThisFrame;
                xKeyHeld = gp.buttonEast.isPressed;
                bool shH = gp.leftShoulder.isPressed;   // the left shoulder is the shift
                // With the left shoulder held, West and North become undo and redo instead of
                // tripod and cycle, so the two never fire together.
                if (shH && gp.buttonWest.wasPressedThisFrame) { undoD = true; }
                else { tripodD = gp.buttonWest.wasPressedThisFrame; }
                if (shH && gp.buttonNorth.wasPressedThisFrame) { redoD = true; }
                else { cycleD = gp.buttonNorth.wasPressedThisFrame; }
                bool lsh = gp.leftShoulder.isPressed, rsh = gp.rightShoulder.isPressed;
                if (_cam == Cam.Orbit)
                {
                    // Both shoulders together hold the anchor; a quick two-handed tap,
                    // under 0.4 seconds and without a bend, centres it instead.
                    if (lsh && rsh && !_bumpBoth) { _bumpBoth = true; _bumpAt = Time.unscaledTime; _bumpUsed = false; _liftVel = 0f; }
                    if (_bumpBoth && !lsh && !rsh)
                    {
                        _bumpBoth = false;
                        // A release counts as a tap only if no bend moved the frame and it came
                        // within 0.4 seconds of the press; a hold of 0.5 seconds does nothing on
                        // release.
                        if (!_bumpUsed && Time.unscaledTime - _bumpAt < 0.4f) { usDone = true; }
                    }
                    orbitUD = _bumpBoth;
                }
                else _bumpBoth = false;
                // While both shoulders hold the anchor they must not also lift it, so up is left
                // alone.
                if (!_bumpBoth)
                {
                    if (rsh) up++;
                    if (lsh) up--;
                }
                stop = gp.selectButton.wasPressedThisFrame;   // close
                startJob = gp.startButton.wasPressedThisFrame;
                // Up and down zoom. Left and right change the speed while playing; while
                // paused, a tap hops to a marker and a hold steps frame by frame.
                if (gp.dpad.up.isPressed) zoomFb--;
                if (gp.dpad.down.isPressed) zoomFb++;
                bool padL = gp.dpad.left.wasPressedThisFrame, padR = gp.dpad.right.wasPressedThisFrame;
                if (_paused)
                {
                    if (padL) _dpadAt = Time.unscaledTime;
                    if (padR) _dpadAt = Time.unscaledTime;
                    bool dl = gp.dpad.left.isPressed, dr = gp.dpad.right.isPressed;
                    float up2 = Time.unscaledTime - _dpadAt;
                    // A hold of over 0.3 seconds repeats a step every 1/30 second, one replay
                    // frame at 30 fps; before that nothing steps, so a quick tap stays a tap.
                    if ((dl || dr) && up2 > 0.30f && Time.unscaledTime >= _dpadStepAt)
                    {
                        _dpadStepAt = Time.unscaledTime + 1f / 30f;
                        if (dl) stepBack = true; else stepFwd = true;
                        _dpadStepped = true;
                    }
                    // A release after stepping only ends the hold; only a release with no step
                    // hops to a marker. The stepped flag is cleared either way.
                    if (gp.dpad.left.wasReleasedThisFrame) { if (!_dpadStepped) hastenD = true; _dpadStepped = false; }   // previous marker
                    if (gp.dpad.right.wasReleasedThisFrame) { if (!_dpadStepped) lingerD = true; _dpadStepped = false; }  // next marker
                }
                else { slowerD = padL; fasterD = padR; }
                toggle = gp.leftStickButton.wasPressedThisFrame;
                if (gp.rightStickButton.wasPressedThisFrame) { _r3At = Time.unscaledTime; _r3Held = false; }
                // The hold fires once, after 0.45 seconds; the held flag then keeps the release
                // from also rewinding.
                if (gp.rightStickButton.isPressed && !_r3Held && Time.unscaledTime - _r3At > 0.45f)
                {
                    // Held: hide or show the overlay.
                    _r3Held = true; uiD = true;
                }
                if (gp.rightStickButton.wasReleasedThisFrame && !_r3Held) rewind = true;
                if (_fine)
                {
                    // The whole stick again, eased: only the far end is full speed.
                    move = Eased(move); look = Eased(gp.rightStick.ReadValue()) * 140f * dt;
                }
                else { if (move.magnitude < 0.15f) move = Vector2.zero; if (look.magnitude < 21f * dt) look = Vector2.zero; }
                frameLook = look;
            }
            var kb = Keyboard.current;
            if (kb != null)
            {
                // W/S and A/D: the move. Shift is the speed; left Control or Alt the fine.
                Vector2 bm = Vector2.zero;
                if (kb.wKey.isPressed) bm.y++; if (kb.sKey.isPressed) bm.y--;
                if (kb.dKey.isPressed) bm.x++; if (kb.aKey.isPressed) bm.x--;
                if (_cam == Cam.Orbit)
                {
                    if (kb.tabKey.wasPressedThisFrame) { _tabAt = Time.unscaledTime; _tabUsed = false; }
                    if (kb.tabKey.wasReleasedThisFrame && !_tabUsed && Time.unscaledTime - _tabAt < 0.35f) usDone = true;
                    orbitDD = kb.tabKey.isPressed;
                }
                // With Tab held in orbit, the keys move the frame rather than the camera, and are
                // not added to the stick move.
                if (orbitDD) frameMv = bm; else move += bm;
                if (kb.eKey.isPressed) up++; if (kb.qKey.isPressed) up--;
                speedMul = (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed) ? 4f : 1f;
                ctrlHeld = kb.leftCtrlKey.isPressed || kb.leftAltKey.isPressed;
                if (kb.rightArrowKey.isPressed) roll++; if (kb.leftArrowKey.isPressed) roll--;
                play |= kb.spaceKey.wasPressedThisFrame;
                slowerD |= kb.leftBracketKey.wasPressedThisFrame;
                fasterD |= kb.rightBracketKey.wasPressedThisFrame;
                stepBack |= kb.commaKey.wasPressedThisFrame; stepFwd |= kb.periodKey.wasPressedThisFrame; // the head, one step
                hastenD |= kb.upArrowKey.wasPressedThisFrame; lingerD |= kb.downArrowKey.wasPressedThisFrame; // marker hops
                xKeyDown |= kb.kKey.wasPressedThisFrame;
                xKeyUp |= kb.kKey.wasReleasedThisFrame;
                xKeyHeld |= kb.kKey.isPressed;
                deleteD |= kb.lKey.wasPressedThisFrame;
                cutD |= kb.cKey.wasPressedThisFrame;
                bool ctrl = kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
                bool shift = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
                undoD |= kb.uKey.wasPressedThisFrame || (ctrl && !shift && kb.zKey.wasPressedThisFrame);
                redoD |= kb.yKey.wasPressedThisFrame || (ctrl && shift && kb.zKey.wasPressedThisFrame);
                tripodD |= kb.tKey.wasPressedThisFrame;
                rewind |= kb.rKey.wasPressedThisFrame;
                epicD |= kb.mKey.wasPressedThisFrame; freezeK |= kb.fKey.wasPressedThisFrame;
                // Z with either Control is undo or redo, so the freeze only takes a bare Z.
                freeze |= kb.zKey.wasPressedThisFrame && !kb.leftCtrlKey.isPressed && !kb.rightCtrlKey.isPressed;
                markIn |= kb.iKey.wasPressedThisFrame; markOut |= kb.oKey.wasPressedThisFrame;
                uiD |= kb.hKey.wasPressedThisFrame;
                startJob |= kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame;
                stop |= kb.escapeKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame;
                if (kb.equalsKey.isPressed || kb.numpadPlusKey.isPressed) zoomFb--;
                if (kb.minusKey.isPressed || kb.numpadMinusKey.isPressed) zoomFb++;
                // The digits give zero-based indices that are cast straight to the camera modes
                // below, so keys 1 to 6 pick the first six modes in order.
                if (kb.digit1Key.wasPressedThisFrame) digit = 0;
                if (kb.digit2Key.wasPressedThisFrame) digit = 1;
                if (kb.digit3Key.wasPressedThisFrame) digit = 2;
                if (kb.digit4Key.wasPressedThisFrame) digit = 3;
                if (kb.digit5Key.wasPressedThisFrame) digit = 4;
                if (kb.digit6Key.wasPressedThisFrame) digit = 5;
            }
            // Remember whether the pad or the keyboard pressed key or play last.
            if (gp != null && (gp.buttonEast.wasPressedThisFrame || gp.buttonSouth.wasPressedThisFrame)) _padLast = true;
            else if (kb != null && (kb.kKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame)) _padLast = false;
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // With the right button held the mouse looks around; with Tab held in
                // orbit it pulls the frame aside instead.
                Vector2 mdX = mouse.delta.ReadValue();
                if (_cam == Cam.Orbit && orbitDD) frameTab = mdX;            // pulled aside, not moved
                else if (mouse.rightButton.isPressed) look += mdX * 0.15f;   // click and drag looks round it
                float wheel = mouse.scroll.ReadValue().y;
                // The wheel only acts above the bottom panel, so scrolling over the panel doesn't
                // move the camera.
                if (Mathf.Abs(wheel) > 0.01f && mouse.position.ReadValue().y > PanelH)
                {
                    // The wheel pulls the orbit in and out, or zooms.
                    if (_cam == Cam.Orbit) _orbit = Mathf.Clamp(_orbit - wheel * 0.010f, LiftRate, 60f);
                    else _fov = Mathf.Clamp(_fov * Mathf.Exp(-wheel * 0.0015f), 5f, FovMax);
                }
            }

            if (orbitUD || orbitDD)
            {
                // While the anchor is held, the input moves the frame instead of the view.
                float FineK2 = (_fine || ctrlHeld) ? FineK : 1f;
                Vector2 mv = Vector2.zero;
                if (orbitUD)
                {
                    mv += frameLook * (0.006f * FineK2);
                    // Any bend marks the hold as used, so its release no longer centres.
                    if (frameLook.sqrMagnitude > 0) _bumpUsed = true;   // a bend, not a tap
                }
                if (orbitDD)
                {
                    // The mouse by the preview's size, the keys at their own pace.
                    Vector2Int fs = PreviewSize();
                    // Mouse pixels are made into frame units by the preview size: a drag of half
                    // the width moves the frame by 1. The floor of 64 keeps a tiny preview from
                    // blowing the step up.
                    mv += new Vector2(frameTab.x * 2f / Mathf.Max(64, fs.x), frameTab.y * 2f / Mathf.Max(64, fs.y)) * FineK2;
                    mv += frameMv * (0.84f * dt * speedMul * FineK2);
                    // Mouse jitter of up to 2 pixels is not taken as a move, so a quick Tab still
                    // centres.
                    if (frameMv.sqrMagnitude > 0f || frameTab.sqrMagnitude > 4f) _tabUsed = true;
                }
                if (mv.sqrMagnitude > 0) _frameHome = false;
                // The frame stays within -2/3 to FrameMax on each axis.
                _frame = new Vector2(Mathf.Clamp(_frame.x + mv.x, -2f / 3f, FrameMax), Mathf.Clamp(_frame.y + mv.y, -2f / 3f, FrameMax));
                // The look went to the frame, so the view itself doesn't turn.
                look = Vector2.zero;
            }
            if (usDone)
            {
                // The first tap centres the frame; only once centred does a tap send the anchor
                // home, and the lift is homed only if it is away from zero.
                if (_frame.sqrMagnitude > 1e-6f && !_frameHome)
                { _frameHome = true; Say("CENTRED  ·  TAP AGAIN: ANCHOR HOME", 2.5f); }
                else if (Mathf.Abs(_lift) > 0.001f)
                {
                    // Centred already: a second tap sends the anchor home as well.
                    _frameHome = true; _liftHome = true; _liftVel = 0f;
                    Say("ANCHOR HOME", 2f);
                }
                else Say("CENTRED", LiftRate);
            }
            if (toggle)
            {
                // Fine mode: slowed and eased.
                _fine = !_fine;
                Say(_fine ? "FINE  ·  A TENTH, EASED  ·  {LS CLICK|CTRL} AGAIN: FULL" : "FULL SPEED", 3f);
            }

            // Fine, by the toggle or by holding left Control or Alt: the move, the
            // zoom and the look slowed, and smoothed.
            if (_fine || ctrlHeld)
            {
                speedMul *= FineK; zoomFb *= FineK;
                // An exponential ease that doesn't depend on the frame rate: with dt equal to
                // FineEase, k is about 0.63.
                float k = 1f - Mathf.Exp(-dt / FineEase);
                // The look is a per-frame amount, so it is made a rate before smoothing and
                // multiplied back by dt after; otherwise frame-rate changes would change its
                // speed.
                Vector2 lookEq = dt > 0f ? look * FineK / dt : Vector2.zero;
                _fMove = Vector2.Lerp(_fMove, move, k);
                _fUp = Mathf.Lerp(_fUp, up, k);
                _fLook = Vector2.Lerp(_fLook, lookEq, k);
                bool idle = move.sqrMagnitude <= 0 && Mathf.Abs(up) <= 0 && look.sqrMagnitude <= 0;
                // In free flight the glide runs down before it snaps to zero; in other modes,
                // letting go stops at once.
                if (idle && (_cam != Cam.Free || (_fMove.magnitude < 0.01f && Mathf.Abs(_fUp) < 0.01f && _fLook.magnitude < 0.05f)))
                { _fMove = Vector2.zero; _fUp = 0f; _fLook = Vector2.zero; }
                move = _fMove; up = _fUp; look = _fLook * dt;
            }
            else { _fMove = Vector2.zero; _fUp = 0f; _fLook = Vector2.zero; }

            if (freezeK) ToggleFollow();
            if (freeze) FreezeKey();
            // Close and the job start return at once, so nothing else from this frame runs after
            // them.
            if (stop) { Close(); return; }
            if (startJob)
            {
                _startJob = true;
                return;
            }
            if (play)
            {
                // Play or pause. Right after keying, playback starts a second before the
                // first key; at the end it starts again from the loop's start.
                if (_paused && _keyedLast && _keys.Count >= 2 && Speeds[_speed] > 0f)
                { SetCam(Cam.Keys); _t = Mathf.Max(_t0, _keys[0].t - 1f); _snap = true; Say("PLAYING YOUR MOVE", 3f); }
                else if (_paused && Speeds[_speed] > 0f && _t >= _t1 - 0.01f) { _t = Mathf.Min(_in, _out); }
                _keyedLast = false;
                _paused = !_paused;
            }
            if (slowerD) _speed = Mathf.Max(0, _speed - 1);
            if (fasterD) _speed = Mathf.Min(Speeds.Length - 1, _speed + 1);

            // The key button near a key grabs it; while it is held, the scrub and the
            // single steps move the key, and marker hops become single steps.
            if (xKeyDown) { int gi = KeyNear(_t, 0.12f); _grab = gi >= 0 ? _keys[gi] : null; _grabMoved = false; }
            // The grab must still be in the list; an undo or delete while held may have taken it
            // out.
            bool keyInHand = xKeyHeld && _grab != null && _keys.Contains(_grab);
            if (keyInHand && (hastenD || lingerD)) { if (hastenD) stepBack = true; else stepFwd = true; hastenD = lingerD = false; }

            // The transport: the hands push the head.
            if (Mathf.Abs(roll) > 0.05f)
            {
                _paused = true;
                // A full trigger moves the head 2 seconds for each real second, 8 with Shift; in
                // fine mode it is slowed further.
                _t += roll * dt * 2f * speedMul;
                _snap = true;
            }
            if (stepBack)
            {
                _paused = true;
                _t -= 1f / 30f;
                _snap = true;
            }
            if (stepFwd)
            {
                _paused = true;
                _t += 1f / 30f;
                _snap = true;
            }
            if (hastenD || lingerD) JumpMarker(lingerD ? 1 : -1);
            // A key in hand follows the head.
            if (keyInHand && Mathf.Abs(Mathf.Clamp(_t, _t0, _t1) - _grab.t) > 0.0001f && (Mathf.Abs(roll) > 0.05f || stepBack || stepFwd))
            {
                if (!_grabMoved) { Remember("KEY MOVED"); _grabMoved = true; }
                _grab.t = Mathf.Clamp(_t, _t0, _t1);
                // The list is kept in time order as the key passes others, so the number shown is
                // its new place.
                _keys.Sort((x, y) => x.t.CompareTo(y.t));
                Say("KEY " + (_keys.IndexOf(_grab) + 1) + " AT " + Clock(_grab.t - _t0), 3f);
            }
            if (xKeyUp)
            {
                if (_grabMoved && _grab != null)
                {
                    _keys.Sort((x, y) => x.t.CompareTo(y.t));
                    Say("KEY " + (_keys.IndexOf(_grab) + 1) + " MOVED TO " + Clock(_grab.t - _t0), 3f);
                    // The keys are saved once, on release, not on every frame of the drag.
                    SaveKeys();
                }
                else addD = true;
                _grab = null; _grabMoved = false;
            }
            if (undoD) Undo();
            if (redoD) Redo();
            // Moving the head ends a hold, and with the hands off hands the view to the keys.
            bool headMoved = Mathf.Abs(roll) > 0.05f || stepBack || stepFwd || hastenD || lingerD || _drag;
            if (headMoved && _holding) { _holding = false; _holdK = -1f; }
            bool handsOff = move.sqrMagnitude <= 0 && Mathf.Abs(up) <= 0 && look.sqrMagnitude <= 0;
            // Moving the head with the hands off gives the view back to the keys, but only from
            // free flight and only when there is a key.
            if (headMoved && handsOff && _keys.Count >= 1 && _cam == Cam.Free) SetCam(Cam.Keys);
            if (digit >= 0) { SetCam((Cam)digit); _keyedLast = false; }
            // Cycling wraps from the keys mode back to the first mode, so the keys mode must stay
            // the last in the enum.
            if (cycleD) { SetCam(_cam == Cam.Keys ? default(Cam) : _cam + 1); _keyedLast = false; }
            if (tripodD)
            {
                // The tripod is set straight, not through SetCam, and takes the current camera
                // position.
                _tripod = _camPos;
                _tripodSet = true;
                _cam = Cam.Tripod;
                Say("TRIPOD HERE", 3f);
            }
            if (addD) AddKey();
            if (deleteD) DeleteKey();
            if (cutD) CutKey();
            if (rewind) RampKey();
            if (epicD) MakeItEpic();
            if (markIn) { _in = _t; Say("IN  " + Clock(_t - _t0), 3f); }
            if (markOut) { _out = _t; Say("OUT  " + Clock(_t - _t0), 3f); }
            if (uiD) _hideUi = !_hideUi;

            // Zoom input scales the field of view by e to 0.9 a second, kept within 5 to FovMax.
            _fov = Mathf.Clamp(_fov * Mathf.Exp(zoomFb * 0.9f * dt), 5f, FovMax);

            bool mixed = move.sqrMagnitude > 0 || Mathf.Abs(up) > 0;

            if (_cam == Cam.Orbit)
            {
                // Orbit: the look turns round the anchor, the move pulls in and out,
                // up and down lifts the anchor.
                _oYaw += look.x;
                // The orbit pitch is held within -80 to 85 degrees, and the free pitch within 89
                // degrees either way, which keeps it off the poles.
                _oPitch = Mathf.Clamp(_oPitch - look.y, -80f, 85f);
                _orbit = Mathf.Clamp(_orbit - move.y * 8f * dt * speedMul, LiftRate, 60f);
                if (Mathf.Abs(up) > 0) _liftHome = false;
                // The lift eases toward the held rate and stops at its limits.
                float k = 1f - Mathf.Exp(-dt / 0.12f);
                _liftVel = Mathf.Lerp(_liftVel, up * LiftRate * speedMul, k);
                float wasLift = _lift;
                _lift = Mathf.Clamp(_lift + _liftVel * dt, LiftLo, LiftHi);
                // At a limit the lift rate is zeroed so it doesn't build up against the wall, and
                // the notice is shown only on the frame it arrives.
                bool pushedIn = (_lift <= LiftLo && _liftVel < 0f) || (_lift >= LiftHi && _liftVel > 0f);
                if (pushedIn) _liftVel = 0f;
                if (pushedIn && wasLift != _lift)
                    Say(_lift <= LiftLo ? "ANCHOR AT THE FEET" : "ANCHOR AS HIGH AS IT GOES", LiftRate);
                if (_liftHome)
                {
                    // Homing eases at a rate of 6 a second and snaps to zero at 0.002, so it ends
                    // instead of creeping forever.
                    _lift = Mathf.Lerp(_lift, 0f, 1f - Mathf.Exp(-dt * 6f));
                    if (Mathf.Abs(_lift) < 0.002f) { _lift = 0f; _liftHome = false; }
                }
                if (_frameHome)
                {
                    _frame = Vector2.Lerp(_frame, Vector2.zero, 1f - Mathf.Exp(-dt * 6f));
                    if (_frame.sqrMagnitude < 1e-6f) { _frame = Vector2.zero; _frameHome = false; }
                }
                // Orbit returns here, so the free-flight takeover below never applies to it.
                return;
            }

            // Moving takes over the view, except while a keyed move is playing.
            bool keying = _cam == Cam.Keys && !_paused;
            if (mixed || look.sqrMagnitude > 0)
            {
                // A playing keyed move keeps the view; when paused, any input takes it over in
                // free flight.
                if (_cam != Cam.Free && !keying) SetCam(Cam.Free);
            }
            if (_cam == Cam.Free)
            {
                // Free camera: the look turns it, the move flies it the way it faces.
                _yaw += look.x;
                _pitch = Mathf.Clamp(_pitch - look.y, -89f, 89f);
                Quaternion q = Quaternion.Euler(_pitch, _yaw, 0f);
                _free += (q * new Vector3(move.x, 0f, move.y) + Vector3.up * up) * 14f * speedMul * dt;
            }
        }

        // A dead zone, then a squared ease up to full deflection.
        private static Vector2 Eased(Vector2 s)
        {
            float m = s.magnitude;
            if (m < 0.15f) return Vector2.zero;
            // The input from 0.15 to 1 is mapped to 0 to 1 and squared: a stick at 0.575 gives
            // 0.25 of full speed, in its own direction.
            float x = Mathf.Clamp01((m - 0.15f) / 0.85f);
            return s / m * (x * x);
        }

        // F: stop following and go back to him, or start picking something to follow.
        private void ToggleFollow()
        {
            if (_follow != null || _picking)
            { _follow = null; _picking = false; Say("FOLLOWING HIM", 3f); }
            else
            {
                _picking = true;
                Say("CLICK WHAT TO FOLLOW  ·  A CAR, A PERSON  ·  F AGAIN: HIM", 5f);
            }
        }

        // The subject the camera looks at: the followed object when there is one,
        // else him.
        private void Subject(float t, float dt, out Vector3 at, out Vector3 vel)
        {
            if (_follow != null)
            {
                at = _follow.position + _follow.rotation * _followOff;
                // The speed is from the last position; a dt near zero gives zero and keeps the
                // last position, so a paused frame doesn't divide by nothing.
                vel = dt > 0.0001f ? (at - _followPrev) / dt : Vector3.zero;
                if (dt > 0.0001f) _followPrev = at;
                return;
            }
            Him(t, out at, out vel);
        }

        // The latest click, picked: the ray from under the cursor, to what stands first
        // along it. A click on nothing leaves whatever is being followed the way it is.
        private void PickFollow(Rect view, Vector2 mouse)
        {
            float vx = (mouse.x - view.x) / view.width;
            // The view rectangle is given from the bottom, and the viewport y is flipped to match.
            float vy = 1f - (mouse.y - view.y) / view.height;
            var ray = _camC.ViewportPointToRay(new Vector3(vx, vy, 0f));
            var hits = Physics.RaycastAll(ray, 2000f, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits)
            {
                // The rigidbody's transform when there is one. A click on him follows him again.
                var point = hit.collider.attachedRigidbody != null ? hit.collider.attachedRigidbody.transform : hit.collider.transform;
                if (_motor != null && point.IsChildOf(_motor.transform))
                {
                    _follow = null;
                    _picking = false;
                    Say("FOLLOWING HIM", 3f);
                    return;
                }
                while (point.parent != null && point.parent.parent != null && !point.parent.name.StartsWith("~")) point = point.parent;
                var mrs = point.GetComponentsInChildren<Renderer>();
                // Hits with nothing drawn, or bigger than 40 units across, are passed over for the
                // next hit behind.
                if (mrs.Length == 0) continue;
                var b = mrs[0].bounds;
                for (int i = 1; i < mrs.Length; i++) b.Encapsulate(mrs[i].bounds);
                if (b.size.magnitude > 40f) continue; // too big to hold in a frame
                _follow = point;
                // The offset is kept in the object's own frame, so the centre turns with it.
                _followOff = Quaternion.Inverse(point.rotation) * (b.center - point.position);
                _followPrev = b.center;
                // How far back to be, for what was grabbed.
                _followFit = Mathf.Clamp(b.extents.y / 0.9f, 1f, 12f);
                _picking = false;
                if (_cam != Cam.Keys) SetCam(Cam.Follow);
                // The object's name, up to a '~', tidied and cut short.
                string nm = point.name;
                int at = nm.IndexOf('~');
                if (at >= 0) nm = nm.Substring(0, at);
                nm = nm.Replace('_', ' ').Trim().ToUpperInvariant();
                if (nm.Length > 24) nm = nm.Substring(0, 24);
                Say("FOLLOWING " + nm + "  ·  F: HIM AGAIN", 3f);
                return;
            }
            Say("NOTHING THERE TO FOLLOW", 3f);
        }

        // ------------------------------------------------------------------
        // Camera keys
        // ------------------------------------------------------------------
        private bool NearFreeze
        {
            get { return _freezes.Exists(f => Mathf.Abs(f - _t) < 0.12f); }
        }

        // A freeze at the head, or the one near it taken away.
        private void FreezeKey()
        {
            Remember("FREEZE");
            for (int i = 0; i < _freezes.Count; i++)
            {
                // Within 0.12 seconds an existing freeze is toggled off, so freezes never stand
                // closer than that to the head's own.
                if (Mathf.Abs(_freezes[i] - _t) < 0.12f)
                {
                    _freezes.RemoveAt(i);
                    Say("FREEZE GONE", 3f);
                    SaveKeys();
                    return;
                }
            }
            _freezes.Add(_t);
            // The freezes are kept in time order.
            _freezes.Sort();
            Say("FREEZE HERE  ·  PLAYED THROUGH: " + 3f.ToString("0") + " S GOING ROUND  ·  Z AGAIN TO TAKE IT AWAY", 4f);
            SaveKeys();
        }

        // ------------------------------------------------------------------
        // The look, on the camera the player is seeing through.
        // ------------------------------------------------------------------
        private void ApplyLook()
        {
            if (_lookFx == null) return;
            // The blur scaled to the output height.
            float h = _view != null ? _view.height : 1080f;
            // The blur is set for a height of 1080 and scaled to the real one: 540 lines get half
            // of it.
            _lookFx.blur = LensBlur[_lens] * h / 1080f;
            _lookFx.range = LensRange[_lens];
            // Focus on the subject.
            _lookFx.focus = Mathf.Max(0.5f, Vector3.Distance(_camPos, _subject));
            // Only a blurred lens asks for the depth texture.
            if (_lens > 0) _camC.depthTextureMode |= DepthTextureMode.Depth;
            int g = _grade;
            _lookFx.sat = Grades[g, 0]; _lookFx.contrast = Grades[g, 1]; _lookFx.mono = Grades[g, 2]; _lookFx.vignette = Grades[g, 3];
            _lookFx.lift = new Color(Grades[g, 4], Grades[g, 5], Grades[g, 6]); _lookFx.gain = new Color(Grades[g, 7], Grades[g, 8], Grades[g, 9]);
            _lookFx.bars = _bars ? 0.128f : 0f;
        }
    }
}
