/*
 * OPENS, RUNS AND CLOSES THE DIRECTOR VIEW OVER EITHER AN INSTANT REPLAY OR A SAVED TAKE. OPEN
 * SAVES THE PLAYER, CAMERA, CURSOR AND AUDIO STATE IT CHANGES INTO FIELDS, AND CLOSE PUTS THOSE
 * SAME FIELDS BACK, SO A NEW CHANGE IN OPEN NEEDS A MATCHING RESTORE IN CLOSE. EACH FRAME, UPDATE
 * ADVANCES THE PLAYHEAD _T, POINTS THE GAME CAMERAS AT ONE RENDER TEXTURE, POSES THE WORLD AT
 * RECORDED TIME AND PICKS THE SHOT IN SHOOT. LATEUPDATE AND PRECULL REAPPLY THAT SHOT AFTER OTHER
 * SCRIPTS HAVE MOVED THE CAMERA. WHILE A RENDER JOB RUNS, ITS CLOCK DRIVES _T, PRECULL JITTERS
 * EACH SUBFRAME, AND THE END-OF-FRAME LOOP CAPTURES THE FRAME AND REMOVES THE JITTER.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingDirector : MonoBehaviour
    {
        /// <summary>
        /// RETURNS FALSE BEFORE TOUCHING THE PLAYER, CAMERA OR CURSOR WHEN THERE IS NO MOTOR OR
        /// MAIN CAMERA, OR, FOR A REPLAY, WHEN SETTINGS ARE OPEN OR THE REPLAY CANNOT BEGIN. ONCE
        /// PAST THOSE CHECKS IT OPENS AND RETURNS TRUE.
        /// </summary>
        bool Open(Src src)
        {
            _motor  = FindFirstObjectByType<SwingPlayerMotor>();
            _camC   = Camera.main;
            if (_motor == null || _camC == null) return false;
            var inp = FindFirstObjectByType<SwingInput>();
            if (src == Src.Replay && inp != null && inp.SettingsOpen) return false;
            if (src == Src.Replay && !SwingReplay.Begin()) return false;
            _src = src;
            On   = true;
            if (src == Src.Take) SwingApexGiant.TakeHold(true);
            _input = FindFirstObjectByType<SwingInput>();
            if (_input) _input.SetSettingsOpen(true);
            // THIS OVERRIDE BECOMES TIME.TIMESCALE EACH FRAME. A REPLAY STARTS AT HELD, AND A TAKE
            // STARTS AT FULL SPEED.
            SwingSpiderSense.Override = src == Src.Replay ? Held : 1f;

            _rb = _motor.GetComponent<Rigidbody>();
            if (_rb)
            {
                // CLOSE RESTORES THE VELOCITIES UNDER THE SAME TEST, SO THEY ARE ONLY KEPT FOR A
                // BODY THAT WAS MOVING UNDER PHYSICS.
                _rbKin = _rb.isKinematic;
                if (!_rbKin) { _rbVel = _rb.linearVelocity; _rbAng = _rb.angularVelocity; }
                // KINEMATIC SO THAT PHYSICS DOES NOT FIGHT THE POSES THE DIRECTOR SETS ON HIM.
                _rb.isKinematic = true;
            }
            // THE MOTOR IS SWITCHED OFF FOR THE SAME REASON. ITS OLD ENABLED STATE AND THE
            // TRANSFORM ARE KEPT FOR CLOSE.
            _motorWas = _motor.enabled; _motor.enabled = false;
            _motor.transform.GetPositionAndRotation(out _mp0, out _mr0);
            SaveBody();

            _rigCam = FindFirstObjectByType<SwingCameraRig>();
            if (_rigCam) { _rigCamWas = _rigCam.enabled; _rigCam.enabled = false; }
            _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (_rig)
            {
                _rigWas = _rig.enabled; _rig.enabled = false;
                _rig.transform.GetLocalPositionAndRotation(out _rigLp0, out _rigLq0);
            }
            _camC.transform.GetPositionAndRotation(out _camP0, out _camR0);
            _fov0 = _camC.fieldOfView; _near0 = _camC.nearClipPlane;
            // THE NEAR PLANE IS KEPT AT 0.05 OR MORE. FOR EXAMPLE, 0.01 BECOMES 0.05, AND 0.3
            // STAYS 0.3. CLOSE PUTS BACK THE SAVED _NEAR0.
            _camC.nearClipPlane = Mathf.Max(_near0, 0.05f);
            _post = _camC.GetComponent<SwingPostFX>();
            if (_post) { _postBlur0 = _post.blurOn; _post.blurOn = false; }
            _lookFx = _camC.GetComponent<SwingDirectorLook>();
            // THE LOOK COMPONENT IS ADDED ONCE AND STAYS ON THE CAMERA. CLOSE ONLY DISABLES IT.
            if (_lookFx == null) _lookFx = _camC.gameObject.AddComponent<SwingDirectorLook>();
            _lookFx.enabled = true;
            _depth0  = _camC.depthTextureMode;
            _lock0   = Cursor.lockState; _cursor0 = Cursor.visible;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            _audio0  = AudioListener.pause;

            if (src == Src.Replay)
            {
                // A REPLAY PAUSES GAME AUDIO. THE WEATHER PARTICLES ARE MOVED TO UNSCALED TIME, SO
                // THEY KEEP ANIMATING WHEN THE TIME SCALE DROPS TO ZERO.
                AudioListener.pause = true;
                _weather.Clear(); _weatherWas.Clear();
                foreach (var w in FindObjectsByType<SwingWeather>(FindObjectsSortMode.None))
                    foreach (var ps in w.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        var m = ps.main;
                        // _WEATHER AND _WEATHERWAS ARE PARALLEL LISTS. INDEX I HOLDS A SYSTEM AND
                        // ITS OLD FLAG, AND CLOSE WALKS THEM TOGETHER.
                        _weather.Add(ps); _weatherWas.Add(m.useUnscaledTime);
                        m.useUnscaledTime = true;
                    }
            }

            // A SAVED FOV OF 110 OPENS AS 100, AND ONE OF 15 OPENS AS 20.
            _fov = Mathf.Clamp(_fov0, 20f, 100f);
            // EULER PITCH COMES BACK IN 0..360. AN UPWARD TILT READ AS 350 BECOMES -10, SO PITCH
            // STAYS CENTRED ON ZERO.
            var e = _camR0.eulerAngles; _yaw = e.y; _pitch = e.x > 180f ? e.x - 360f : e.x;
            _free = _camP0; _camPos = _camP0; _camRot = _camR0; _camFov = _fov0;
            _tripodSet = false; _paused = false; _speed = 7;
            _hideUi = false; _dropOpen = false; _snap = true;
            OrbitHome(); _bumpBoth = false;

            if (src == Src.Replay)
            {
                _t0 = SwingReplay.From; _t1 = SwingReplay.To;
                // THE REPLAY ALWAYS STARTS WHERE THE REPLAY STARTS. KEYS PLACED ON
                // AN EARLIER OPEN STAY PUT WHERE THEY STILL FIT.
                _keys = TapeKeys;
                _aim  = _tapeAim;
                _ride = _tapeRide;
                _ramp.Clear();
                _freezes.Clear();
                // KEYS OUTSIDE THE NEW REPLAY WINDOW ARE DROPPED. WITH A WINDOW OF 2..12, A KEY AT
                // 15 GOES AND A KEY AT 5 STAYS.
                _keys.RemoveAll(k => k.t < _t0 || k.t > _t1);
                _in = _t0; _out = _t1; _t = _t0;
                _cam = Cam.Game;
                Say("THE TAKE  ·  " + Mathf.RoundToInt(_t1 - _t0) + " S", 3f);
            }
            else
            {
                _keys = _takeKeys;
                Scan();
                // OPENS THE FIRST SCANNED FILE. WITH NO FILES, THERE IS NO TAKE AND THE RANGE IS
                // ZERO LENGTH.
                if (_files.Count > 0) Load(0);
                else { _take = null; _t0 = _t1 = _in = _out = _t = 0f; }
                // THE GAME SHOT IS ONLY USABLE WHEN THE TAKE CARRIES ITS OWN CAMERA TRACK.
                _cam = TakeCam ? Cam.Game : Cam.Follow;
            }
            Debug.Log("[SWING] director · " + (src == Src.Replay ? "instant replay" : "recordings") + " open");
            return true;
        }

        void Close()
        {
            // RETURNS AT ONCE WHEN ALREADY CLOSED, SO THE SEVERAL PATHS THAT CALL CLOSE NEVER
            // RESTORE TWICE.
            if (!On) return;
            // THE RENDER STOPS FIRST, SO NO FRAME IS CAPTURED WHILE STATE IS BEING PUT BACK.
            if (_job != null) StopJob(true);
            // THE REPLAY SESSION ENDS FOR A REPLAY, OR FOR A TAKE THAT HAD PUT THE WORLD ON
            // RECORDED TIME.
            if (_src == Src.Replay || _world) SwingReplay.End();
            _world = false;
            SwingReplay.LeaveHim = false;
            // THE CAMERAS GO BACK TO THE SCREEN BEFORE THEIR TRANSFORMS AND FOV ARE RESTORED
            // BELOW.
            Unredirect();
            if (_webL) _webL.enabled = false;
            if (_webR) _webR.enabled = false;
            if (_takeHid) HideHim(false);
            if (_src == Src.Take && _gunner != null) _gunner.TakeGunsDone();
            if (_motor) { _motor.transform.SetPositionAndRotation(_mp0, _mr0); _motor.enabled = _motorWas; }
            if (_rig) { _rig.transform.SetLocalPositionAndRotation(_rigLp0, _rigLq0); _rig.enabled = _rigWas; }
            if (_rb)
            {
                _rb.position = _mp0; _rb.rotation = _mr0; _rb.isKinematic = _rbKin;
                if (!_rbKin) { _rb.linearVelocity = _rbVel; _rb.angularVelocity = _rbAng; }
            }
            // PUSHES THE RESTORED TRANSFORMS INTO PHYSICS, SO THE NEXT STEP STARTS FROM THEM AND
            // NOT FROM THE LAST POSE.
            Physics.SyncTransforms();
            if (_rigCam) _rigCam.enabled = _rigCamWas;
            if (_camC) { _camC.transform.SetPositionAndRotation(_camP0, _camR0); _camC.fieldOfView = _fov0; _camC.nearClipPlane = _near0; }
            if (_post) _post.blurOn = _postBlur0;
            if (_lookFx != null) _lookFx.enabled = false;
            if (_camC) _camC.depthTextureMode = _depth0;
            _follow = null;
            _picking = false;
            _holding = false; _holdK = -1f; _holdHas = false;
            for (int i = 0; i < _weather.Count; i++)
                if (_weather[i] != null) { var m = _weather[i].main; m.useUnscaledTime = _weatherWas[i]; }
            _weather.Clear(); _weatherWas.Clear();
            AudioListener.pause = _audio0;
            SwingOcean.TimeShift   = 0f;
            Shader.SetGlobalFloat("_SwingTimeShift", 0f);
            // NAN IS THE NO-REPLAY VALUE, THE SAME ONE UPDATE WRITES WHEN THE WORLD IS NOT ON
            // RECORDED TIME.
            SwingOcean.ReplayShift = float.NaN;
            SwingSpiderSense.Override = -1f;
            // ZERO TURNS OFF THE FIXED CAPTURE STEP, AND UNITY GOES BACK TO REAL FRAME TIME.
            Time.captureDeltaTime = 0f;
            if (_input) _input.SetSettingsOpen(false);
            // THE REPLAY'S AIM AND RIDE ARE STORED, AND THE NEXT REPLAY OPEN READS THEM BACK.
            if (_src == Src.Replay) { _tapeAim = _aim; _tapeRide = _ride; }
            // A TAKE OPENED FROM THE HOME SCREEN LEAVES THE CURSOR LOCKED AND HIDDEN. OTHERWISE
            // THE SAVED CURSOR STATE RETURNS.
            Cursor.lockState = _src == Src.Take && !_fromGame ? CursorLockMode.Locked : _lock0;
            Cursor.visible   = (_src != Src.Take || _fromGame) && _cursor0;
            On = false;
            // ENDING THE TAKE SENDS YOU BACK TO THE HOME SCREEN.
            if (_src == Src.Take && !_fromGame) SwingHomeScreen.LeaveCameraMode();
            // -1 MEANS NOTHING WAS SAVED. BOTH SAVES ARE RESET TO IT, SO A LATER CLOSE RESTORES
            // NOTHING STALE.
            if (_tod0 >= 0f && _todC != null) _todC.SetTOD(_tod0);
            _tod0 = -1f;
            if (_weather0 >= 0) { SwingWeather.Mode = _weather0; _weather0 = -1; }
            if (_weatherHeld) { SwingWeather.PutBack(_we0State, _we0, _we0Wet); _weatherHeld = false; }
            _weShown = -1;
            if (Room) PutBodyBack();
            _bodyT.Clear(); _bodyPose.Clear(); _formPlay.Clear();
            SwingReplay.LeaveForms = false;
            SwingApexGiant.TakeHold(false);
            Undress();
            if (_screen != null) _screen.enabled = false;
            _exporting = false;
            _closeAfter = false;
            _fromGame  = false;
            Debug.Log("[SWING] director · closed, back to the city");
        }

        void Update()
        {
            // CHECKED EVEN WHILE CLOSED. AN EXPORT IS DELIVERED ONCE THE ENCODER IS DONE AND THE
            // MUX, IF THERE IS ONE, HAS COMPLETED.
            if (_finishing != null && _finishing.enc != null && _finishing.enc.Done &&
                (_finishing.mux == null || _finishing.mux.IsCompleted))
                Delivered(_finishing);
            if (_toastT > 0f) _toastT -= Time.unscaledDeltaTime;
            if (!On)
            {
                // THIS WATCHES THE HOME SCREEN'S CHOICE. CAMERA OPENS, CAMERA SHUTS.
                bool cam = SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Camera
                           && !SwingHomeScreen.HudSuppressed;
                // STORING OPEN'S RESULT MEANS A FAILED OPEN TRIES AGAIN NEXT FRAME WHILE CAMERA IS
                // STILL CHOSEN. CLEARING THE FLAG WHEN THE CHOICE CHANGES LETS THE NEXT CHOICE
                // OPEN AGAIN.
                if (cam && !_cameraCard) _cameraCard = Open(Src.Take);
                else if (!cam) _cameraCard = false;
                if (_takePending != null)
                {
                    // THE REQUEST IS CLEARED BEFORE OPENING, SO A FAILED OPEN IS NOT RETRIED.
                    var name = _takePending; _takePending = null;
                    if (Open(Src.Take))
                    {
                        _fromGame = true;
                        // AN EMPTY NAME MEANS THE FIRST FILE. OTHERWISE FILE NAMES ARE MATCHED
                        // WITHOUT FOLDERS AND IGNORING CASE, SO "TAKES/ONE.REC" MATCHES "one.rec".
                        // NO MATCH GIVES -1.
                        int ix = string.IsNullOrEmpty(name) ? 0
                               : _files.FindIndex(x => string.Equals(System.IO.Path.GetFileName(x),
                                                         System.IO.Path.GetFileName(name),
                                                         StringComparison.OrdinalIgnoreCase));
                        // OPEN HAS ALREADY LOADED FILE 0, SO BOTH 0 AND -1 KEEP IT.
                        if (ix > 0) Load(ix);
                        if (_take == null)
                        {
                            SwingCompass.Say("NOTHING RECORDED YET  ·  PAUSE · RECORDING",
                                             SwingUI.Ink, 3f);
                            Close();
                        }
                        else if (_takeExport)
                        {
                            _exporting = true;
                            // AN EXPORT COVERS THE WHOLE TAKE FROM ITS START. THE JOB ITSELF
                            // STARTS ON THE NEXT FRAME.
                            _in = _t0; _out = _t1; _speed = 7; _t = _t0;
                            _startJob = true;
                        }
                    }
                    else SwingCompass.Say("CAN'T OPEN THE CAMERA RIGHT NOW",
                                          SwingUI.DangerC, 3f);
                }
                return;
            }
            if (_motor == null || _camC == null) { Close(); return; }
            if (_closeAfter) { _closeAfter = false; Close(); return; }
            // IN THE ROOM THE BODY IS PUT BACK EVERY FRAME, NOT ONLY ON CLOSE.
            if (Room) PutBodyBack();

            // START THE RENDER ONLY ONCE THE CAMERA HAS A FRAME OF THE WORLD BEHIND IT.
            if (_startJob)
            {
                _startJob = false;
                StartJob();
                // AN EXPORT THAT CANNOT START FINISHES BEFORE IT BEGAN
                // RATHER THAN SITTING WITH A HELD PAUSE AND NOTHING HAPPENING.
                if (_exporting && _job == null) { _exporting = false; Close(); return; }
            }

            // UNSCALED, BECAUSE THIS METHOD SETS TIME.TIMESCALE ITSELF AND PLAYBACK MUST NOT SLOW
            // WITH IT.
            float dt = Time.unscaledDeltaTime;

            if (_job != null)
            {
                if (EscPressed()) { StopJob(true); Say("RENDER STOPPED", 3f); }
                else { _t = JobTime(_job); _holdK = JobHold(_job); FullSize(); Drain(-1); }
            }
            else
            {
                if (!_holding) _holdK = -1f;
                ReadInput(dt);
                // READINPUT CAN CLOSE THE DIRECTOR, AND NOTHING BELOW MAY RUN AFTER THAT.
                if (!On) return;
                if (!_paused && !_drag && _holding)
                {
                    // A HOLD LASTS 3 SECONDS, THEN THE WORLD RETURNS.
                    _holdT += dt; _holdK = Mathf.Clamp01(_holdT / 3f);
                    if (_holdT >= 3f) { _holding = false; _holdK = -1f; }
                }
                else if (!_paused && !_drag)
                {
                    // THE RATE CAN BE NEGATIVE, WHICH PLAYS BACKWARDS.
                    float rate = PlaySpeed(_t);
                    float before = _t;
                    _t += dt * rate;
                    // ONLY ON THE WAY FORWARD — A HIT IS A HIT, NOT ONE ON THE WAY BACK.
                    if (rate > 0f)
                        foreach (var st in _freezes)
                            if (before < st && _t >= st) { _t = st; _holding = true; _holdT = 0f; _holdK = 0f; break; }
                    // REACHING EITHER END OF THE RANGE CLAMPS THERE AND PAUSES.
                    if (rate > 0f && _t >= _t1){ _t = _t1; _paused = true; }
                    if (rate < 0f && _t <= _t0){ _t = _t0; _paused = true; }
                }
            }
            // ALSO BOUNDS TIME FROM SCRUBBING AND FROM THE JOB.
            _t = Mathf.Clamp(_t, _t0, _t1);

            // RENDER AT THE EXPORT SIZE, NOT THE BOX — THE SAME FRAME, JUST BIGGER.
            var sz = _job != null ? new Vector2Int(_job.w, _job.h) : PreviewSize();
            Redirect(sz.x, sz.y);
            World();

            // THE WORLD GOES BACK ONTO RECORDED TIME WHENEVER THERE'S RECORDED TIME
            // TO BE ON — ALWAYS ON THE REPLAY, OR ON A TAKE OPENED WHILE STANDING
            // IN THE CITY.
            float shown = _t;
            // SHORT-CIRCUIT: A TAKE TRIES THE RECORDER'S WORLD TIME, THEN THE REPLAY FILE, AND
            // EACH CAN REWRITE SHOWN. FOR A REPLAY, SHOWN STAYS _T.
            bool remote = _src == Src.Replay || (_world && _take != null
                       && (SwingPathRecorder.WorldTime(_take.file, _t, out shown) || SwingReplay.FileTime(_t, out shown)));
            if (remote) SwingReplay.Pose(shown);
            if (remote && _job != null)
            {
                // WHILE RENDERING, THE SOUND FOLLOWS THE WORLD'S OWN TIME AT THE RENDER'S PACE.
                float wall = JobClock(_job), st = wall;
                if (_src == Src.Replay)
                    SwingReplay.SoundAt(wall);
                else if (_take != null && (SwingPathRecorder.WorldTime(_take.file, wall, out st)
                                           || SwingReplay.FileTime(wall, out st)))
                    SwingReplay.SoundAt(st);
            }
            // A RENDER AT 30 FPS WITH 4 SUBFRAMES STEPS THE CAMERA BY 1/120 S.
            float ds = _job != null ? 1f / (_job.fps * _job.subs) : dt;
            Shoot(_t, ds);
            ApplyCamera();
            if (_src == Src.Replay) SwingReplay.ShowHead(_cam != Cam.Game);
            // SHOWN 40 AND TIME.TIME 100 GIVE -60, SO THE OCEAN AND SHADERS DRAW AT RECORDED TIME.
            SwingOcean.TimeShift = remote ? shown - Time.time : 0f;
            Shader.SetGlobalFloat("_SwingTimeShift", SwingOcean.TimeShift);
            SwingOcean.ReplayShift = remote ? SwingOcean.TimeShift : float.NaN;
            // THE FIRST MATCH WINS: THE ROOM RUNS AT 1; A WORLD HELD ON RECORDED TIME, OR A HOLD,
            // FREEZES AT 0; A RENDER USES ITS RAMP OR SPEED; PAUSED, DRAGGING OR A ZERO SPEED GIVE
            // 0; OTHERWISE PLAY SPEED. BOTH OF THE LAST TWO RUNNING RATES ARE SCALED BY THE TAKE.
            SwingSpiderSense.Override = Room ? 1f :
                                        _src == Src.Replay || _world ? 0f
                                        : _holdK >= 0f ? 0f
                                        : _job != null ? (Ramped ? RampAt(_t) : _job.speed) * TakeScale(_t)
                                        : _paused || _drag || Speeds[_speed] <= 0f ? 0f
                                        : PlaySpeed(_t) * TakeScale(_t);
            // THE GAME'S OWN CLOCK RUNS AT THE SAME RATE.
            Time.timeScale = SwingSpiderSense.Override;
            // A STEADY STEP PER RENDERED SUBFRAME WHILE RENDERING.
            Time.captureDeltaTime = _job != null ? 1f / (_job.fps * _job.subs) : 0f;
        }

        // NOTHING THAT FOLLOWS THE PLAYER RUNS AFTER THIS — NOT THE SPIDER-SENSE
        // RIG, NOT THE FIRST-PERSON RIG — SO THE SHAKE, AND THE LOOK, LAND HERE.
        void LateUpdate()
        {
            if (!On) return;
            // THE TAKE IS POSED HERE, WHERE IT'S DRAWN.
            if (_src == Src.Take)
            {
                // IN THE ROOM THE BODY IS POSED IN PRECULL INSTEAD, ONCE PER FRAME.
                if (!Room) PoseTake(_t);
                PoseForms(_t);
            }
            else if (_takeHid) HideHim(false);
            // APPLIED AGAIN HERE SO THE SHOT WINS OVER CAMERA MOVES MADE IN UPDATE. THE TIME SCALE
            // IS REASSERTED FOR THE SAME REASON.
            ApplyCamera();
            Time.timeScale = SwingSpiderSense.Override;
        }

        void ApplyCamera()
        {
            if (_camC == null) return;
            // THE SLIDE IS AN OFFSET IN CAMERA SPACE, AND THE SHAKE TURNS ON TOP OF THE SHOT'S
            // ROTATION.
            var shake = Shake(_t, out var slide);
            _camC.transform.SetPositionAndRotation(_camPos + _camRot * slide, _camRot * shake);
            _camC.fieldOfView = _camFov;
            ApplyLook();
        }

        // RUNS FOR EVERY CAMERA THAT DRAWS INTO THE DIRECTOR'S VIEW.
        void PreCull(Camera c)
        {
            // CAMERAS THAT WERE NEVER REDIRECTED INTO THE VIEW ARE LEFT ALONE.
            if (!On || c == null || !_redirected.Contains(c)) return;
            // IN THE ROOM THE TAKE IS POSED ONCE PER FRAME, BEFORE THE FIRST CAMERA DRAWS.
            if (Room && _src == Src.Take && _bodyPosedFrame != Time.frameCount)
            {
                // THE FRAME STAMP KEEPS A SECOND REDIRECTED CAMERA FROM POSING THE BODY AGAIN.
                _bodyPosedFrame = Time.frameCount;
                PoseTake(_t);
            }
            if (c == _camC)
            {
                // SET ONCE MORE JUST BEFORE CULLING, IN CASE ANYTHING MOVED THE CAMERA AFTER
                // LATEUPDATE.
                var shake = Shake(_t, out var slide);
                c.transform.SetPositionAndRotation(_camPos + _camRot * slide, _camRot * shake);
                c.fieldOfView = _camFov;
            }
            if (_job != null && _job.subs > 1)
            {
                // EACH SUBFRAME IS NUDGED BY A HALTON STEP SO THE SUBFRAMES
                // AVERAGE INTO A SMOOTHER FRAME.
                var j = new Vector2(Halton(_job.sub + 1, 2) - 0.5f, Halton(_job.sub + 1, 3) - 0.5f);
                // RESETTING FIRST STOPS JITTER FROM STACKING ON A CAMERA THAT WAS ALREADY
                // JITTERED.
                c.ResetProjectionMatrix();
                var m = c.projectionMatrix;
                // NDC SPANS 2 ACROSS W PIXELS, SO THIS SHIFTS THE IMAGE BY J.X PIXELS. AT W 1920,
                // J.X 0.25 ADDS ABOUT 0.00026.
                m.m02 += j.x * 2f / _job.w;
                m.m12 += j.y * 2f / _job.h;
                c.projectionMatrix = m;
                _jittered = true;
            }
        }

        /// <summary>
        /// RADICAL INVERSE OF I IN BASE B. FOR EXAMPLE, I=3, B=2: F=0.5, R=0.5, I=1; THEN F=0.25,
        /// R=0.75, I=0. BASE 2 GIVES 0.5, 0.25, 0.75 FOR I=1, 2, 3.
        /// </summary>
        static float Halton(int i, int b)
        {
            float f = 1f, r = 0f;
            while (i > 0) { f /= b; r += f * (i % b); i /= b; }
            return r;
        }

        IEnumerator EndOfFrames()
        {
            var eof = new WaitForEndOfFrame();
            while (true)
            {
                yield return eof;
                // THE LOOP KEEPS RUNNING WHILE CLOSED, SO IT NEEDS NO RESTART ON THE NEXT OPEN.
                if (!On) continue;
                // CAPTURE ONLY WHILE THE VIEW IS STILL THE RENDER'S SIZE.
                if (_job != null && _job.w == (_view != null ? _view.width : 0) && _job.h == _view.height) Capture();
                if (_jittered)
                {
                    // REMOVES THE JITTER SO THE NEXT FRAME STARTS FROM THE PLAIN PROJECTION.
                    foreach (var c in _redirected) if (c != null) c.ResetProjectionMatrix();
                    _jittered = false;
                }
            }
        }

        void Redirect(int w, int h)
        {
            // THE TEXTURE IS ONLY REBUILT WHEN THE SIZE CHANGES. CAMERAS STILL DRAWING INTO THE
            // OLD ONE ARE DETACHED FIRST, THEN PICKED UP AGAIN BELOW.
            if (_view == null || _view.width != w || _view.height != h)
            {
                foreach (var c in _redirected)
                    if (c != null && c.targetTexture == _view) c.targetTexture = null;
                _redirected.Clear();
                if (_view != null) { _view.Release(); Destroy(_view); }
                _view = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                { name = "SwingDirectorView" };
                _view.Create();
            }
            if (_screen == null)
            {
                var g = new GameObject("~DirectorScreen") { hideFlags = HideFlags.HideAndDontSave };
                g.transform.SetParent(transform, false);
                _screen = g.AddComponent<Camera>();
                // THIS CAMERA DRAWS NOTHING, AND AT DEPTH -1000 IT CLEARS THE DISPLAY TO BLACK
                // AHEAD OF ALL OTHERS, SINCE THE REDIRECTED CAMERAS NO LONGER DRAW THERE.
                _screen.cullingMask = 0;
                _screen.clearFlags  = CameraClearFlags.SolidColor;
                _screen.backgroundColor = Color.black;
                _screen.depth = -1000f;
                _screen.useOcclusionCulling = false;
                _screen.allowHDR = false;
                _screen.allowMSAA = false;
            }
            _screen.enabled = true;

            int n = Camera.allCamerasCount;
            // THE BUFFER GROWS TO TWICE THE NEEDED COUNT, SO A FEW NEW CAMERAS DO NOT FORCE A NEW
            // ALLOCATION EACH TIME.
            if (_camBuf.Length < n) _camBuf = new Camera[n * 2];
            n = Camera.GetAllCameras(_camBuf);
            for (int i = 0; i < n; i++)
            {
                var c = _camBuf[i];
                if (c == null || c == _screen) continue;
                // ONLY GAME CAMERAS THAT DRAW TO THE DISPLAY ARE TAKEN. CAMERAS ALREADY ON _VIEW
                // ARE SKIPPED HERE BUT STAY IN THE LIST.
                if (c.cameraType != CameraType.Game || c.targetTexture != null) continue;

                c.targetTexture = _view;
                // THE ASPECT IS RECOMPUTED SO IT FOLLOWS THE TEXTURE AND NOT THE WINDOW.
                c.ResetAspect();
                if (!_redirected.Contains(c)) _redirected.Add(c);
            }
        }

        void Unredirect()
        {
            // A CAMERA THAT SOMETHING ELSE HAS RETARGETED SINCE KEEPS ITS NEW TARGET.
            foreach (var c in _redirected)
                if (c != null && c.targetTexture == _view)
                {
                    c.targetTexture = null;
                    c.ResetAspect();
                    c.ResetProjectionMatrix();
                }
            _redirected.Clear();
            if (_view != null) { _view.Release(); Destroy(_view); _view = null; }
        }

        // THE SHOT IS ALWAYS 16:9.
        float Aspect => 16f / 9f;
        Vector2Int OutSize() => new Vector2Int(OutW, OutH);
        /// <summary>
        /// ZERO WHEN THE UI IS HIDDEN OR DURING A RENDER, SO THE PICTURE THEN TAKES THE FULL
        /// HEIGHT.
        /// </summary>
        float PanelH => _hideUi || _job != null ? 0f : 258f * SwingUI.K;   // ROOM FOR THE PANELS

        // THE PICTURE FILLS EVERYTHING ABOVE THE PANELS.
        Vector2Int PreviewSize()
        {
            // ON 1920X1080 WITH 258 PIXELS OF PANELS, THE AREA IS 1920X822. THE 16:9 FIT IS
            // 1461X822, CLAMPED TO 64..4096 ON EACH SIDE.
            var r = Fit(new Rect(0, 0, Screen.width, Screen.height - PanelH), Aspect);
            return new Vector2Int(Mathf.Clamp(Mathf.RoundToInt(r.width), 64, 4096),
                                  Mathf.Clamp(Mathf.RoundToInt(r.height), 64, 4096));
        }

        /// <summary>
        /// RETURNS THE LARGEST RECT OF THE ASPECT THAT FITS THE AREA, CENTRED. IT TRIES FULL WIDTH
        /// FIRST AND FALLS BACK TO FULL HEIGHT.
        /// </summary>
        static Rect Fit(Rect area, float aspect)
        {
            float w = area.width, h = w / aspect;
            if (h > area.height) { h = area.height; w = h * aspect; }
            return new Rect(area.x + (area.width - w) * 0.5f, area.y + (area.height - h) * 0.5f, w, h);
        }

        // ═══════════════════════════════════════════════════════════════════
        //  CAMERA
        // ═══════════════════════════════════════════════════════════════════

        void Shoot(float t, float dt)
        {
            Subject(t, dt, out var s, out var vel);
            _subject = s;
            // THE ORBIT AIMS ABOVE THE FEET, AT A POINT LIFTED TO SUIT HIS SIZE.
            bool onMan = _cam == Cam.Orbit;
            var focus = onMan ? s + Vector3.up * (_lift * AnchorFit(t)) : s;

            if (_holdK >= 0f && _holdHas)
            {
                // SMOOTHSTEP EASES THE SWING IN AND OUT. THE CAPTURED OFFSET TURNS ABOUT THE
                // VERTICAL AXIS THROUGH THE FOCUS, ENDING FREEZEARC DEGREES ROUND.
                float a = Mathf.SmoothStep(0f, 1f, _holdK) * FreezeArc;
                _camPos = focus + Quaternion.AngleAxis(a, Vector3.up) * _holdRel;
                _camRot = onMan ? Framed(_camPos, focus, _holdFov, _frame) : Look(_camPos, focus);
                _camFov = _holdFov;
                _snap   = false;
                return;
            }
            // ONCE THE HOLD ENDS, THE CAPTURE IS CLEARED, SO THE NEXT HOLD RECORDS A FRESH
            // POSITION.
            if (_holdK < 0f) _holdHas = false;

            // AT DT 1/60, MOVE IS ABOUT 0.125 OF THE WAY PER FRAME. A SNAP JUMPS ALL THE WAY.
            float move = _snap ? 1f : 1f - Mathf.Exp(-dt * 8f);

            switch (_cam)
            {
                case Cam.Game:
                case Cam.Follow:
                {
                    if (_cam == Cam.Game)
                    {
                        if (_src == Src.Replay
                            && SwingReplay.ShotAt(t, out var rp, out var rrot, out var rfov,
                                                  out var rfoc, out var rvel))
                        {
                            _camPos = rp; _camRot = rrot; _camFov = rfov;
                            break;
                        }
                        if (TakeCam)
                        {
                            TakeView(t, out _camPos, out _camRot, out _camFov);
                            break;
                        }
                        _cam = Cam.Follow;   // THIS FRAME AND EVERY ONE AFTER IT
                    }

                    {
                        var horiz = new Vector3(vel.x, 0f, vel.z);
                        // BELOW ABOUT 0.71 M/S OF GROUND SPEED, THE CAMERA'S OWN FLAT FACING
                        // STANDS IN FOR HIS HEADING.
                        if (horiz.sqrMagnitude < 0.5f)
                        {
                            horiz = _camRot * Vector3.forward;
                            horiz.y = 0f;
                        }
                        // A CAMERA LOOKING STRAIGHT DOWN HAS NO FLAT FACING, SO WORLD FORWARD IS
                        // USED.
                        if (horiz.sqrMagnitude < 0.0001f) horiz = Vector3.forward;
                        horiz.Normalize();
                        float sc = HimFit(t);
                        // AT A FIT OF 1, THE CAMERA SITS 6.5 BEHIND HIM AND 2.4 ABOVE HIM, BOTH
                        // SCALED WITH HIS SIZE.
                        var want = s - horiz * (6.5f * sc) + Vector3.up * (2.4f * sc);
                        _camPos = _snap ? want : Vector3.SmoothDamp(_camPos, want, ref _camVel, 0.18f, float.PositiveInfinity, dt);
                        _camRot = Quaternion.Slerp(_camRot, Look(_camPos, s), _snap ? 1f : 1f - Mathf.Exp(-dt * 10f));
                        _camFov = Mathf.Lerp(_camFov, _fov, move);
                    }
                    break;
                }

                case Cam.Orbit:
                {
                    var rot = Quaternion.Euler(_oPitch, _oYaw, 0f);
                    // THE CAMERA SITS _ORBIT UNITS BACK FROM THE FOCUS ALONG THE YAW AND PITCH
                    // DIRECTION.
                    _camPos = focus - rot * Vector3.forward * _orbit;
                    _camFov = Mathf.Lerp(_camFov, _fov, move);
                    _camRot = Framed(_camPos, focus, _camFov, _frame);
                    break;
                }

                // ONE PLACE. BUILT AGAINST NOTHING BUT HIS HEIGHT AT THE MOMENT IT CAME UP.
                case Cam.Tripod:
                {
                    if (!_tripodSet)
                    {
                        // WITH A FIT OF 1, THE TRIPOD STANDS 12 ALONG WORLD X, 4 UP AND 12 ALONG
                        // -Z FROM HIM. IT STAYS THERE UNTIL _TRIPODSET IS CLEARED.
                        _tripod = s + new Vector3(12f, 4f, -12f) * HimFit(t);
                        _tripodSet = true;
                    }
                    _camPos = _tripod;
                    _camRot = Quaternion.Slerp(_camRot, Look(_camPos, s), _snap ? 1f : 1f - Mathf.Exp(-dt * 6f));
                    _camFov = Mathf.Lerp(_camFov, _fov, move);
                    break;
                }

                case Cam.Free:
                    _camPos = _free;
                    _camRot = Quaternion.Euler(_pitch, _yaw, 0f);
                    _camFov = Mathf.Lerp(_camFov, _fov, move);
                    break;

                case Cam.Keys:
                {
                    // WITHOUT A USABLE KEY TRACK, THE FREE CAMERA'S POSE IS USED AT THE TARGET
                    // FOV.
                    if (!Track(t, s, out _camPos, out _camRot, out _camFov))
                    {
                        _camPos = _free;
                        _camRot = Quaternion.Euler(_pitch, _yaw, 0f);
                        _camFov = _fov;
                    }
                    else if (!_paused)
                    {
                        // LET THE FOCUS KNOW WHERE THE SHOT WILL BE LOOKING THREE SECONDS ON.
                        float ahead = Mathf.Min(t + 3f, _t1);
                        Subject(ahead, 0f, out var sAhead, out _);
                        if (Track(ahead, sAhead, out var pAhead, out var rAhead, out _))
                            SwingDetailFocus.Expect(pAhead, rAhead * Vector3.forward);
                    }
                    break;
                }
            }

            // THE FIRST FRAME OF A HOLD RECORDS WHERE THE CAMERA IS, SO THE HOLD
            // SPINS AROUND WHAT WAS SEEN RATHER THAN CUTTING TO A NEW SHOT.
            if (_holdK >= 0f && !_holdHas) { _holdRel = _camPos - focus; _holdFov = _camFov; _holdHas = true; }
            _snap = false;

            // THE FREE CAMERA PICKS UP FROM THE LAST SHOT
            if (_cam != Cam.Free)
            {
                // EVERY OTHER MODE HANDS ITS POSE TO THE FREE CAMERA, SO SWITCHING TO FREE STARTS
                // WHERE THE SHOT WAS.
                _free = _camPos;
                var e = _camRot.eulerAngles;
                _yaw = e.y; _pitch = e.x > 180 ? e.x - 360 : e.x;
            }
        }

        /// <summary>
        /// SCALES THE RUNNING RATE BY THE TAKE'S RECORDED TIME SCALE. THE VALUE IS LINEARLY BLENDED
        /// BETWEEN THE TWO BRACKETING FRAMES AND HELD TO 0.02..1. WITHOUT A TAKE CAMERA THE RESULT
        /// IS 1.
        /// </summary>
        float TakeScale(float t)
        {
            if (!TakeCam) return 1f;
            var f = _take.frames;
            // FRAMES AT 0 AND 1 WITH SCALES 1 AND 0.5, AT T 0.5, GIVE I=1, K=0.5 AND A SCALE OF
            // 0.75. A SINGLE FRAME GIVES A=B AND K=0.
            int i = 1; while (i < f.Count - 1 && f[i].t < t) i++;
            var a = f[Mathf.Max(0, i - 1)]; var b = f[Mathf.Min(i, f.Count - 1)];
            float k = b.t > a.t ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0f;
            return Mathf.Clamp(Mathf.Lerp(a.ts, b.ts, k), 0.02f, 1f);
        }

        /// <summary>
        /// THE SAME BRACKET SEARCH AS TAKESCALE. IT BLENDS THE RECORDED CAMERA POSITION AND FOV
        /// LINEARLY, AND THE ROTATION BY SLERP.
        /// </summary>
        void TakeView(float t, out Vector3 pos, out Quaternion rot, out float fov)
        {
            var f = _take.frames;
            int i = 1; while (i < f.Count - 1 && f[i].t < t) i++;
            var a = f[Mathf.Max(0, i - 1)]; var b = f[Mathf.Min(i, f.Count - 1)];
            float k = b.t > a.t ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0f;
            pos = Vector3.Lerp(a.cp, b.cp, k);
            rot = Quaternion.Slerp(a.cr, b.cr, k);
            fov = Mathf.Lerp(a.cf, b.cf, k);
        }

        /// <summary>
        /// COINCIDENT POINTS GIVE THE IDENTITY ROTATION INSTEAD OF A LOOKROTATION OF A ZERO VECTOR.
        /// </summary>
        static Quaternion Look(Vector3 from, Vector3 at)
        {
            var d = at - from;
            return d.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(d) : Quaternion.identity;
        }
    }
}
