/*
 * Plays a scripted camera film over the live game. Play builds a hidden object holding time-sorted
 * shots, cues and subtitle lines, and Begin takes over the main camera, the audio listener, the
 * HUD, the cursor and the player motor; Stop hands them back. Each frame Update advances the play
 * head, cuts over gaps between shots, fires due cues and watches the skip keys. LateUpdate then
 * places the camera from the current shot, with SeeIt pulling the lens past walls or out of his
 * body, and OnGUI draws letterbox bars, fades, subtitles and the skip prompt. One scene runs at a
 * time through the static _now; by default in the editor it also saves a still per shot and a
 * stream of small frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// A camera on a list of shots, laid over the running game, with cues fired on the play head
    /// and subtitle lines under the picture. The set away from the lens stays live: cue its
    /// actions inside the shot and they play while the camera is looking elsewhere.
    /// </summary>
    [DefaultExecutionOrder(998)]
    public sealed class SwingCutscene : MonoBehaviour
    {
        /// <summary>
        /// Set once the current shot's still has been saved; LateUpdate clears it when the shot
        /// changes, so each shot gets at most one still.
        /// </summary>
        private bool _still;

        /// <summary>Where frames go; null puts them under the documents folder.</summary>
        public static string FramesRoot;

        /// <summary>
        /// _grab holds the full-size screen capture and _small the downscaled copy that is read
        /// back to the CPU. Both are rebuilt only when the screen or frame size changes, and
        /// FreeFrames frees them; _frameN numbers saved frames so file names sort in capture order.
        /// </summary>
        private RenderTexture _grab;
        private RenderTexture _small;
        private int _frameN;
        private string _frameDir;

        /// <summary>
        /// When set, InHim reports zero, so the lens is never moved out of his body.
        /// </summary>
        public static bool HidesHim;

        /// <summary>
        /// The scene now playing. Play stops any earlier one before replacing it, and Stop clears
        /// it only if it still points at the stopping scene.
        /// </summary>
        private static SwingCutscene _now;
        /// <summary>
        /// _end runs only when the scene finishes or is skipped, and _skip runs just before it on a
        /// skip. _returnFromMap runs on any stop, Stop(false) included.
        /// </summary>
        private Action _end;
        private Action _skip;
        private Action _returnFromMap;
        /// <summary>
        /// Gives where the scene's listener should be; Begin puts it there at once and Update eases
        /// it there afterwards.
        /// </summary>
        private Func<Vector3> _earAt;
        /// <summary>
        /// _t is the play head in seconds, advanced by scaled Time.deltaTime. _length is the latest
        /// end of any shot, and reaching it stops the scene.
        /// </summary>
        private float _t;
        private float _length;
        private Camera _cam;
        private SwingCutsceneLens _lens;
        private SwingPostFX _post;
        /// <summary>
        /// Auto exposure and viewport rect as Begin found them, put back by Stop.
        /// </summary>
        private bool _ae0;
        private Rect _rect0;
        /// <summary>
        /// 16:9; FrameRect letterboxes or pillarboxes the camera to this shape.
        /// </summary>
        private const float FrameAspect = 1.7777778f;
        /// <summary>
        /// _holdLeft counts down in unscaled seconds while the scene has time frozen. _timeTaken
        /// records that this scene has written SwingSpiderSense.Override and must give it back.
        /// </summary>
        private float _holdLeft;
        private bool _timeTaken;
        private Func<bool> _waitUntil;
        public bool noSkip;
        /// <summary>
        /// Called with the old and new play head when a gap between shots is cut over.
        /// </summary>
        public Action<float, float> onJump;
        /// <summary>
        /// Field of view and near clip as Begin found them, put back by Stop.
        /// </summary>
        private float _fov0;
        private float _near0;
        private AudioListener _camEar;
        /// <summary>
        /// _camEar is the camera's listener, disabled while _sceneEar stands in for it.
        /// </summary>
        private AudioListener _sceneEar;
        private SwingInput _input;
        /// <summary>
        /// True only when this scene hid the HUD, so Stop never shows a HUD that was suppressed
        /// before the scene began.
        /// </summary>
        private bool _hidHud;
        private bool _ending;
        /// <summary>
        /// _hold is how many seconds a skip key has been held, draining when it is let go. _armed
        /// turns true once no skip key is down.
        /// </summary>
        private float _hold;
        private bool _armed;
        private string _name;
        /// <summary>
        /// Passed to the motor's FilmHoldEnd when the scene ends.
        /// </summary>
        private bool _endStill;
        private SwingPlayerMotor _motor;
        /// <summary>
        /// SeeR is the radius of the sight sphere cast. SeePast is how far beyond a blocker the
        /// lens stops, and SeeRoom is the default clear space around the subject in which hits are
        /// ignored.
        /// </summary>
        private const float SeeR = 0.1f;
        private const float SeePast = 0.45f;
        private const float SeeRoom = 0.6f;
        private SwingProceduralRig _rig;
        /// <summary>
        /// _seeIn is the signed distance the lens now stands in from its shot position, positive
        /// toward the subject. The two flags limit each shot to one lens-moved log and one
        /// could-not-move log.
        /// </summary>
        private float _seeIn;
        private bool _seeTold;
        private bool _seeCantTold;
        /// <summary>
        /// _fadeBack is the opacity the black fade starts from after Stop: 1 after a finished
        /// scene, 0 otherwise. _fadeFrom is the unscaled time that fade starts.
        /// </summary>
        private float _fadeBack;
        private float _fadeFrom;
        /// <summary>
        /// Smoothed lookOn target, reset to the raw target on a shot's first frame.
        /// </summary>
        private Vector3 _follow;
        /// <summary>
        /// Cache key for Rows: the line and width that the cached _rows were built for.
        /// </summary>
        private Line _rowsOf;
        private float _rowsW;

        private readonly List<Shot> _shots = new List<Shot>();
        private readonly List<Cue> _cues = new List<Cue>();
        private readonly List<Line> _lines = new List<Line>();
        private float _fadeIn = 0.45f;
        private float _fadeOut = 0.35f;
        /// <summary>
        /// -1 so the first LateUpdate counts as a new shot.
        /// </summary>
        private int _shot = -1;
        private float _speed = 1f;
        /// <summary>
        /// A _waitAt of -1 with a null _waitUntil means no wait is set.
        /// </summary>
        private float _waitAt = -1f;
        /// <summary>
        /// Starts far in the past so the skip prompt stays hidden until a key is pressed.
        /// </summary>
        private float _holdSeen = -9f;
        /// <summary>
        /// -1 so the first shot seen resets SeeIt's state and the lookOn smoothing.
        /// </summary>
        private int _seeShot = -1;
        private int _followShot = -1;
        private readonly List<string> _rows = new List<string>();

        /// <summary>
        /// Stills and frame capture are on by default only in the editor. FrameEvery is how many
        /// rendered frames pass between saved frames, and FrameWidth is the saved width in pixels.
        /// </summary>
        public static bool Stills = Application.isEditor;
        public static bool Frames = Application.isEditor;
        public static int FrameEvery = 4;
        public static int FrameWidth = 480;

        /// <summary>Every layer but Ignore Raycast.</summary>
        private static readonly int SeeMask = ~(1 << 2);
        /// <summary>
        /// Shared hit buffer for the sight cast; at most 32 hits are looked at per cast.
        /// </summary>
        private static readonly RaycastHit[] _seeHits = new RaycastHit[32];
        /// <summary>
        /// Per-collider verdict from Blocks, keyed by instance id. It lives across scenes and is
        /// emptied outright once it passes 8000 entries.
        /// </summary>
        private static readonly Dictionary<int, bool> _seeBlocks = new Dictionary<int, bool>(512);

        public static bool Playing
        {
            get { return _now != null; }
        }

        public static bool OutOfHisHead
        {
            get { return _now != null && !_now._ending; }
        }

        /// <summary>Why a scene cannot be watched again from the map right now; empty if it can.</summary>
        internal static string MapReplayBlocked(SwingPlayerMotor motor)
        {
            // Checks run in this order, so the first that applies gives the reason. An empty
            // string is the only result that lets WatchFromMap go on.
            if (!motor || !SwingDam.Built || !SwingDam.ApexBuilt) return "the city is loading";
            if (Playing || SwingTitleCard.Up) return "a scene is playing";
            if (SwingJobs.Running) return "finish or leave the current mission";
            if (SwingPlayerDamage.Dead) return "not while he's down";
            if (SwingDriver.Active || SwingBoats.AtHelm || SwingGiantRide.On || SwingAircraft.Piloting || SwingRide.On)
                return "step off first";
            return "";
        }

        /// <summary>
        /// Plays a scene again from the map. stage must start it and return the scene or null, and
        /// clear runs when the scene ends; the player is then set back where he stood. Nothing
        /// happens when MapReplayBlocked gives a reason.
        /// </summary>
        internal static void WatchFromMap(SwingPlayerMotor motor, Func<SwingCutscene> stage, Action clear)
        {
            if (MapReplayBlocked(motor).Length > 0) return;
            Vector3 start = motor.transform.position;
            Vector3 facing = motor.transform.forward;

            // Runs clear and then, even if clear throws, returns the motor to the spot taken
            // before the scene began, with a look point 5 m ahead along the old facing.
            void Back()
            {
                try
                {
                    clear();
                }
                finally
                {
                    if (motor) SwingJobCut.Put(motor, start, start + facing * 5f);
                }
            }

            try
            {
                SwingCutscene scene = stage();
                // A stage that plays nothing still returns him at once.
                if (!scene)
                {
                    Back();
                    return;
                }
                // A replay drops the scene's own end and skip actions, so only Back runs when it
                // stops.
                scene._end = null;
                scene._skip = null;
                scene._returnFromMap = Back;
            }
            catch
            {
                // If staging throws, the player is still put back before the error goes on up.
                Back();
                throw;
            }
        }

        /// <summary>
        /// Viewport rect that keeps a 16:9 picture, with 0.01 of slack either way. On 2560x1080
        /// (aspect 2.370) the width is 1.7778 / 2.370 = 0.75, centred from x 0.125; on 16:10
        /// (aspect 1.6) the height is 0.9, starting at y 0.05. Mathf.Max guards against a zero
        /// screen height.
        /// </summary>
        private static Rect FrameRect()
        {
            float aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
            if (aspect > 1.7877778f)
            {
                float w = FrameAspect / aspect;
                return new Rect((1f - w) * 0.5f, 0f, w, 1f);
            }
            if (aspect < 1.7677778f)
            {
                float h = aspect / FrameAspect;
                return new Rect(0f, (1f - h) * 0.5f, 1f, h);
            }
            return new Rect(0f, 0f, 1f, 1f);
        }

        /// <summary>
        /// Freezes time for at least the given seconds; a shorter call never cuts a running hold
        /// short. Update counts the hold down in unscaled time and restores the speed afterwards.
        /// </summary>
        public void Hold(float seconds)
        {
            _holdLeft = Mathf.Max(_holdLeft, seconds);
            ApplyTime();
        }

        /// <summary>
        /// Sets the slow-motion scale, kept between 0.05 and 1. It takes effect at once unless a
        /// hold is running.
        /// </summary>
        public void Speed(float scale)
        {
            _speed = Mathf.Clamp(scale, 0.05f, 1f);
            ApplyTime();
        }

        /// <summary>
        /// A hold wins over the speed. A scale of about 1 gives the override back by writing -1,
        /// but only if this scene took it; any lower scale is written to SwingSpiderSense.Override.
        /// </summary>
        private void ApplyTime()
        {
            float scale = _holdLeft > 0f ? 0f : _speed;
            if (scale >= 0.999f)
            {
                if (_timeTaken)
                {
                    SwingSpiderSense.Override = -1f;
                    _timeTaken = false;
                }
                return;
            }
            SwingSpiderSense.Override = scale;
            _timeTaken = true;
        }

        public float Now
        {
            get { return _t; }
        }

        /// <summary>
        /// Makes the play head stop at the given moment until go returns true; Update asks go every
        /// frame from then on. Only one wait is kept, so a second call replaces the first.
        /// </summary>
        public SwingCutscene WaitAt(float moment, Func<bool> go)
        {
            _waitAt = moment;
            _waitUntil = go;
            return this;
        }

        /// <summary>
        /// Fade in may be zero. Fade out keeps a tiny floor so the division in OnGUI never sees
        /// zero, and any value at or under 0.001 counts as no fade out.
        /// </summary>
        public SwingCutscene Fades(float fadeIn, float fadeOut)
        {
            _fadeIn = Mathf.Max(0f, fadeIn);
            _fadeOut = Mathf.Max(0.0001f, fadeOut);
            return this;
        }

        /// <summary>
        /// _post and _ae0 are set in Begin, which Play runs before it returns. Calling this on
        /// Play's result therefore gives the scene back the camera's own auto exposure.
        /// </summary>
        public SwingCutscene Exposed()
        {
            if (_post != null) _post.autoExposure = _ae0;
            return this;
        }

        public SwingCutscene EndStill(bool still = true)
        {
            _endStill = still;
            return this;
        }

        /// <summary>
        /// Stops any running scene without its end action, then builds a new one. The lists are
        /// copied, but their Shot, Cue and Line items are the caller's own objects, so done flags
        /// and cleared callbacks change on them. Cues and lines timed after the last shot's end can
        /// be cut off by the stop.
        /// </summary>
        public static SwingCutscene Play(string name, List<Shot> shots, List<Cue> cues, List<Line> lines, Func<Vector3> ear, Action end, Action skip = null)
        {
            if (_now != null) _now.Stop(false);
            GameObject go = new GameObject("~Cutscene " + name);
            SwingCutscene c = go.AddComponent<SwingCutscene>();
            c._name = name;
            c._shots.AddRange(shots);
            c._cues.AddRange(cues);
            if (lines != null) c._lines.AddRange(lines);
            // List.Sort is not stable, so shots that share a start time may come out in any order.
            // OrderBy below keeps the given order for cues with equal times.
            c._shots.Sort((a, b) => a.at.CompareTo(b.at));
            List<Cue> unsorted = new List<Cue>(c._cues);
            c._cues.Clear();
            c._cues.AddRange(unsorted.OrderBy(x => x.at));
            // For example, shots at 0 s for 3 s and at 2.5 s for 4 s give a length of 6.5 s.
            foreach (Shot s in c._shots)
                c._length = Mathf.Max(c._length, s.at + s.len);
            c._earAt = ear;
            c._end = end;
            c._skip = skip;
            _now = c;
            c.Begin();
            return c;
        }

        private void Begin()
        {
            _cam = Camera.main;
            if (_cam != null)
            {
                _fov0 = _cam.fieldOfView;
                _near0 = _cam.nearClipPlane;
                _lens = _cam.GetComponent<SwingCutsceneLens>();
                if (_lens == null) _lens = _cam.gameObject.AddComponent<SwingCutsceneLens>();
                _lens.enabled = true;
                // The near clip is pulled in to 0.05 at most; Stop restores _near0.
                _cam.nearClipPlane = Mathf.Min(_near0, 0.05f);
                _post = _cam.GetComponent<SwingPostFX>();
                if (_post != null)
                {
                    _ae0 = _post.autoExposure;
                    _post.autoExposure = false;
                }
                _rect0 = _cam.rect;
                _cam.rect = FrameRect();
            }
            // The scene hears through its own listener at _earAt. The camera's listener, or any
            // other one found, is switched off for the run, and SwingSfx is told which listener is
            // current.
            _camEar = _cam != null ? _cam.GetComponent<AudioListener>() : null;
            if (_camEar == null) _camEar = FindAnyObjectByType<AudioListener>();
            GameObject earGo = new GameObject("~SceneEar");
            earGo.transform.SetParent(transform, false);
            if (_earAt != null) earGo.transform.position = _earAt();
            if (_camEar != null) _camEar.enabled = false;
            _sceneEar = earGo.AddComponent<AudioListener>();
            earGo.AddComponent<SwingMasterLimiter>();
            SwingSfx.EarChanged(_sceneEar);
            // The HUD is hidden, and later shown, only when it was not already suppressed.
            if (!SwingHomeScreen.HudSuppressed)
            {
                SwingHomeScreen.HideHud(true);
                _hidHud = true;
            }
            SwingPlayerMotor motor = FindFirstObjectByType<SwingPlayerMotor>();
            _input = motor != null ? motor.GetComponent<SwingInput>() : null;
            // Update sets this again every frame, so the flag holds even if something clears it
            // during the scene; Stop sets it back to false.
            if (_input != null) _input.SetSettingsOpen(true);
            _motor = motor;
            _rig = motor != null ? motor.GetComponentInChildren<SwingProceduralRig>() : null;
            if (_motor != null) _motor.FilmHoldBegin();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Debug.Log(string.Format("[SWING] cutscene · {0}: {1} shots, {2} cues, {3:0.0} s", _name, _shots.Count, _cues.Count, _length));
            // Frame capture runs as a coroutine on this object until Stop sets _ending.
            if (Frames) StartCoroutine(Record());
        }

        /// <summary>
        /// Empties earlier JPGs for this scene's name, then calls Grab at the end of every
        /// FrameEvery-th frame until Stop. If the folder cannot be made or emptied, the scene plays
        /// on with no frames.
        /// </summary>
        private IEnumerator Record()
        {
            try
            {
                string root = FramesRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Movies", "SWING", "Stills");
                // Colons in the scene name become " -" in the folder name.
                _frameDir = Path.Combine(root, _name.Replace(":", " -"), "frames");
                Directory.CreateDirectory(_frameDir);
                foreach (string old in Directory.GetFiles(_frameDir, "*.jpg"))
                    File.Delete(old);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] cutscene · no frames: " + e.Message);
                yield break;
            }
            WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
            // Checked again after the wait because Stop may run during the frame.
            while (!_ending)
            {
                yield return endOfFrame;
                if (_ending) break;
                // With FrameEvery 4, frames whose frameCount is divisible by 4 are saved;
                // Mathf.Max keeps a 0 from reaching the modulo.
                if (Time.frameCount % Mathf.Max(1, FrameEvery) == 0) Grab();
            }
        }

        /// <summary>
        /// Captures the finished screen, scales it to FrameWidth wide and reads it back off the GPU
        /// asynchronously. The JPEG is encoded in the readback callback and the file is written on
        /// a worker thread, so the frame loop never waits on the disk.
        /// </summary>
        private void Grab()
        {
            int w = Screen.width;
            int h = Screen.height;
            // Screens under 16 pixels on a side are skipped.
            if (w < 16 || h < 16) return;
            if (_grab == null || _grab.width != w || _grab.height != h)
            {
                if (_grab != null) _grab.Release();
                _grab = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            }
            int sw = Mathf.Min(FrameWidth, w);
            // The height follows the screen's shape: 1920x1080 at FrameWidth 480 gives 480x270. It
            // is never under 2 rows.
            int sh = Mathf.Max(2, Mathf.RoundToInt((float)(sw * h) / w));
            if (_small == null || _small.width != sw || _small.height != sh)
            {
                if (_small != null) _small.Release();
                _small = new RenderTexture(sw, sh, 0, RenderTextureFormat.ARGB32);
            }
            ScreenCapture.CaptureScreenshotIntoRenderTexture(_grab);
            // Where graphicsUVStartsAtTop, the capture is flipped vertically while it is
            // downscaled (scale -1, offset 1).
            if (SystemInfo.graphicsUVStartsAtTop)
                Graphics.Blit(_grab, _small, new Vector2(1f, -1f), new Vector2(0f, 1f));
            else
                Graphics.Blit(_grab, _small);
            // The file name, the width and the height are fixed now and captured by the callback,
            // so later grabs cannot change them. The name holds the frame number and the play
            // head, for example "0012 003.40.jpg".
            string path = Path.Combine(_frameDir, string.Format("{0:0000} {1:000.00}.jpg", _frameN++, _t));
            AsyncGPUReadback.Request(_small, 0, TextureFormat.RGBA32, req =>
            {
                // A failed readback drops the frame silently. Encode errors are logged, and write
                // errors are ignored.
                if (req.hasError) return;
                try
                {
                    // Quality 72. The native array is copied to a managed array and disposed
                    // before the bytes go to the worker thread.
                    NativeArray<byte> jpg = ImageConversion.EncodeNativeArrayToJPG(req.GetData<byte>(0), GraphicsFormat.R8G8B8A8_UNorm, (uint)sw, (uint)sh, 0u, 72);
                    byte[] bytes = jpg.ToArray();
                    jpg.Dispose();
                    Task.Run(() =>
                    {
                        try
                        {
                            File.WriteAllBytes(path, bytes);
                        }
                        catch
                        {
                        }
                    });
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[SWING] cutscene · frame: " + e.Message);
                }
            });
        }

        /// <summary>
        /// Releases and destroys both capture textures; OnDestroy calls it.
        /// </summary>
        private void FreeFrames()
        {
            if (_grab != null)
            {
                _grab.Release();
                Destroy(_grab);
                _grab = null;
            }
            if (_small != null)
            {
                _small.Release();
                Destroy(_small);
                _small = null;
            }
        }

        /// <summary>
        /// Does nothing once ending. Otherwise it counts the hold down, keeps the camera rect
        /// matched to the screen, applies any wait, advances _t, cuts over a gap and fires cues. It
        /// then sets the input flag again, eases the ear, checks skipping and stops when the length
        /// is reached.
        /// </summary>
        private void Update()
        {
            if (_ending) return;
            if (_holdLeft > 0f)
            {
                _holdLeft -= Time.unscaledDeltaTime;
                if (_holdLeft <= 0f)
                {
                    _holdLeft = 0f;
                    ApplyTime();
                }
            }
            // Recomputed every frame so a window resize keeps the letterbox.
            if (_cam != null) _cam.rect = FrameRect();
            float dt = Time.deltaTime;
            // Trace: _t is 2.98, the wait is at 3.0 and dt is 0.033, so 3.013 passes the mark. If
            // go is false, dt becomes 0.02 and _t rests at exactly 3.0, with dt 0 on later frames.
            // A go that throws is logged and counts as true, so the wait is dropped.
            if (_waitUntil != null && _t + dt >= _waitAt)
            {
                bool go = true;
                try
                {
                    go = _waitUntil();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                if (go) _waitUntil = null;
                else dt = Mathf.Max(0f, _waitAt - _t);
            }
            _t += dt;

            // A gap between two shots is cut over; the cues inside it still fire, bar the sounds.
            for (int i = 0; i + 1 < _shots.Count; i++)
            {
                // Only one gap is handled per frame. Trace: shot A runs 0–4 s and shot B starts at
                // 6 s. When _t reaches 4.01, every pending cue before 6 is marked done and those
                // not flagged sound run in time order; _t becomes 6 and onJump gets (4.01, 6).
                // Gaps of 0.02 s or less are played through.
                float shotEnd = _shots[i].at + _shots[i].len;
                float next = _shots[i + 1].at;
                if (_t >= shotEnd && _t < next && next - shotEnd > 0.02f)
                {
                    float from = _t;
                    for (int k = 0; k < _cues.Count; k++)
                    {
                        Cue cue = _cues[k];
                        if (cue.done || cue.at >= next) continue;
                        cue.done = true;
                        if (cue.sound) continue;
                        try
                        {
                            cue.act?.Invoke();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                    }
                    _t = next;
                    try
                    {
                        onJump?.Invoke(from, next);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                    Debug.Log(string.Format("[SWING] cutscene · cut from {0:0.00} to {1:0.00} s", from, next));
                    break;
                }
            }

            // Cues are in time order, so every due cue runs in order, even several in one frame.
            // Each runs once because done is set before it is invoked, and a cue that throws is
            // logged without stopping the rest.
            for (int i = 0; i < _cues.Count; i++)
            {
                Cue cue = _cues[i];
                if (cue.done || _t < cue.at) continue;
                cue.done = true;
                try
                {
                    cue.act?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            if (_input != null) _input.SetSettingsOpen(true);
            if (_sceneEar != null && _earAt != null)
            {
                // Exponential ease at rate 6: at 60 fps each frame covers about 9.5% of the
                // remaining distance.
                _sceneEar.transform.position = Vector3.Lerp(_sceneEar.transform.position, _earAt(), 1f - Mathf.Exp(-Time.deltaTime * 6f));
            }
            Skipping();
            // With no shots _length is 0, so the scene stops on its first Update.
            if (_t >= _length) Stop(true);
        }

        /// <summary>
        /// Places the camera for the current shot from the play head that Update advanced.
        /// </summary>
        private void LateUpdate()
        {
            if (_ending || _cam == null || _shots.Count == 0) return;
            // The current shot is the last one that has started; before the first start time, the
            // first shot is used.
            int index = 0;
            for (int i = 0; i < _shots.Count; i++)
            {
                if (_t >= _shots[i].at) index = i;
            }
            Shot shot = _shots[index];
            bool fresh = index != _shot;
            if (index != _shot)
            {
                _shot = index;
                _still = false;
                Debug.Log(string.Format("[SWING] cutscene · shot {0}/{1} at {2:0.00} s{3}", index + 1, _shots.Count, _t, shot.note != null ? " — " + shot.note : ""));
            }
            // One still per shot, taken 55% of the way through and saved under
            // Documents/Movies/SWING/Stills/<name>. It is named by shot number and note, with
            // slashes and dots removed, and this path does not use FramesRoot.
            if (Stills && !_still && shot.len > 0f && _t - shot.at >= shot.len * 0.55f)
            {
                _still = true;
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Movies", "SWING", "Stills", _name.Replace(":", " -"));
                    Directory.CreateDirectory(dir);
                    ScreenCapture.CaptureScreenshot(Path.Combine(dir, string.Format("{0:00} {1}.png", index + 1, (shot.note ?? "shot").Replace("/", "-").Replace(".", ""))));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[SWING] cutscene · no still: " + e.Message);
                }
            }

            // When moveLen is set, the move can finish before the shot does; p then stays 1 for
            // the rest of the shot.
            float moveLen = shot.moveLen > 0f ? shot.moveLen : shot.len;
            float p = moveLen > 0f ? Mathf.Clamp01((_t - shot.at) / moveLen) : 1f;
            // easeOut gives a cubic ease-out; otherwise ease blends linear motion (0) into
            // smoothstep (1). At p 0.25, ease-out gives 0.578, smoothstep gives 0.156 and ease 0.5
            // gives 0.203.
            float eased = shot.easeOut ? 1f - (1f - p) * (1f - p) * (1f - p) : Mathf.Lerp(p, p * p * (3f - 2f * p), shot.ease);
            // eyeOn overrides the eye path entirely. A zero eyeTo or lookTo means the eye or look
            // point holds at its start.
            Vector3 eye = shot.eyeOn != null ? shot.eyeOn() : Vector3.Lerp(shot.eye, shot.eyeTo == Vector3.zero ? shot.eye : shot.eyeTo, eased);
            Vector3 look = Vector3.Lerp(shot.look, shot.lookTo == Vector3.zero ? shot.look : shot.lookTo, eased);
            if (shot.lookOn != null)
            {
                Vector3 target = shot.lookOn();
                // On a shot's first frame the smoothed target starts on the real target, so no
                // swing carries over from the last shot. A follow of 0 or less tracks with no lag.
                if (_followShot != index)
                {
                    _followShot = index;
                    _follow = target;
                }
                _follow = shot.follow > 0f ? Vector3.Lerp(_follow, target, 1f - Mathf.Exp(-Time.deltaTime * shot.follow)) : target;
                look = _follow;
            }
            float fov = shot.fovTo > 0f ? Mathf.Lerp(shot.fov, shot.fovTo, eased) : shot.fov;
            // keep may move the eye, given the look point and field of view. A keep or focusOn
            // that throws is logged and cleared on the Shot object itself, so it is not called
            // again, even if the same Shot is played once more.
            if (shot.keep != null)
            {
                try
                {
                    eye = shot.keep(eye, look, fov);
                }
                catch (Exception e)
                {
                    shot.keep = null;
                    Debug.LogException(e);
                }
            }
            Vector3 subject = look;
            if (shot.focusOn != null)
            {
                try
                {
                    subject = shot.focusOn();
                }
                catch (Exception e)
                {
                    shot.focusOn = null;
                    Debug.LogException(e);
                }
            }
            eye = SeeIt(shot, index, eye, look, subject, ref fov, fresh);

            // When handTo is 0 or more, the shake amount fades from hand to handTo over handFade
            // seconds from the shot's start.
            float hand = shot.handTo >= 0f ? Mathf.Lerp(shot.hand, shot.handTo, Mathf.Clamp01((_t - shot.at) / Mathf.Max(0.05f, shot.handFade))) : shot.hand;
            float time = Time.time;
            // Slow Perlin drift on each axis, each with its own speed and noise row; subtracting
            // 0.5 centres the roughly 0..1 noise. At hand 0.3 the eye wanders about ±5 mm and the
            // view turns up to about ±0.14, ±0.17 and ±0.08 degrees.
            Vector3 shake = new Vector3(
                Mathf.PerlinNoise(time * 0.31f, 1.7f) - 0.5f,
                Mathf.PerlinNoise(time * 0.27f, 4.1f) - 0.5f,
                Mathf.PerlinNoise(time * 0.23f, 7.3f) - 0.5f) * (0.035f * hand);
            Vector3 forward = look - eye;
            // If the eye and look point sit on the same spot there is no direction, so world
            // forward stands in.
            if (forward.sqrMagnitude < 1e-06f) forward = Vector3.forward;
            Quaternion rotation = Quaternion.LookRotation(forward.normalized, Vector3.up) * Quaternion.Euler(
                (Mathf.PerlinNoise(time * 0.41f, 9.2f) - 0.5f) * 0.9f * hand,
                (Mathf.PerlinNoise(time * 0.37f, 2.6f) - 0.5f) * 1.1f * hand,
                (Mathf.PerlinNoise(time * 0.29f, 5.4f) - 0.5f) * 0.5f * hand);
            _cam.transform.SetPositionAndRotation(eye + shake, rotation);
            _cam.fieldOfView = fov;
            if (_lens != null)
            {
                // With focusTo set, focus racks over rackLen seconds, starting rackAt into the
                // shot and eased by smoothstep. A shot with focusOn passes -1 as the start focus.
                if (shot.focusTo > 0f)
                {
                    float r = Mathf.Clamp01((_t - shot.at - shot.rackAt) / Mathf.Max(0.05f, shot.rackLen));
                    _lens.Rack(subject, look, shot.focusOn != null ? -1f : shot.focus, shot.focusTo, r * r * (3f - 2f * r));
                }
                else
                {
                    _lens.Aim(subject, look);
                }
                // cold moves toward 1 or 0 at a rate that covers the full range in 0.6 s of scaled
                // time.
                _lens.cold = Mathf.MoveTowards(_lens.cold, shot.cold ? 1f : 0f, Time.deltaTime / 0.6f);
            }
        }

        /// <summary>Moves the lens in past the set or out of his body when either stands between it and
        /// the subject, widening the field of view to keep the framing.</summary>
        private Vector3 SeeIt(Shot shot, int s, Vector3 eye, Vector3 look, Vector3 subject, ref float fov, bool fresh)
        {
            // SeeIt's state belongs to one shot, so a new shot starts with the lens on its own
            // spot and may log again.
            if (fresh || _seeShot != s)
            {
                _seeShot = s;
                _seeIn = 0f;
                _seeTold = _seeCantTold = false;
                fresh = true;
            }
            // Shots marked through are never adjusted.
            if (shot.through) return eye;
            Vector3 toSubject = subject - eye;
            float dist = toSubject.magnitude;
            if (dist < 0.3f) return eye;
            Vector3 dir = toSubject / dist;
            Vector3 toLook = look - eye;
            // When the subject is more than 60 degrees off the line of sight, the lens is left
            // alone and its offset dropped.
            if (toLook.sqrMagnitude > 1e-06f && Vector3.Dot(toLook.normalized, dir) < 0.5f)
            {
                _seeIn = 0f;
                return eye;
            }
            // most is how far in the lens may go: the distance, less the clear room and another
            // 0.5 m, capped by seeMost. For example, a distance of 10 with room 0.6 gives 8.9 m.
            float room = shot.room > 0f ? shot.room : SeeRoom;
            float most = Mathf.Max(0f, dist - room - 0.5f);
            if (shot.seeMost > 0f) most = Mathf.Min(most, shot.seeMost);
            float move = InHim(eye, dir, subject);
            bool inHim = move != 0f;
            bool blocked = false;
            Collider by;
            // A blocker wins over his body only if it needs a longer move that still fits within
            // most. A blocker that needs more than most is logged once and left alone.
            float need = InTheWay(eye, subject, dir, dist, room, out by);
            if (need > 0f)
            {
                if (need <= most)
                {
                    if (need > move)
                    {
                        move = need;
                        inHim = false;
                        blocked = true;
                    }
                }
                else if (!_seeCantTold)
                {
                    _seeCantTold = true;
                    string which = shot.note ?? "shot " + (s + 1).ToString();
                    Debug.Log("[SWING] film · " + _name + " · " + which + ": "
                        + (by != null ? NameOf(by) : "the set") + " is in the way, "
                        + string.Format("{0:0.0} m in to see past it (more than the shot may move: {1:0.0} m); left as it is", need, most));
                }
            }
            // On a shot's first frame the lens jumps straight to the target. Moving further in, or
            // switching direction, eases fast (rate 10); backing off eases slowly (rate 1.5) and
            // never past the target.
            if (fresh)
            {
                _seeIn = move;
            }
            else if (Mathf.Abs(move) > Mathf.Abs(_seeIn) + 0.001f || move * _seeIn < 0f)
            {
                _seeIn = Mathf.Lerp(_seeIn, move, 1f - Mathf.Exp(-Time.deltaTime * 10f));
            }
            else
            {
                float eased = Mathf.Lerp(_seeIn, move, 1f - Mathf.Exp(-Time.deltaTime * 1.5f));
                _seeIn = move >= 0f ? Mathf.Max(move, eased) : Mathf.Min(move, eased);
            }
            // Offsets under 5 mm count as none.
            if (Mathf.Abs(_seeIn) < 0.005f)
            {
                _seeIn = 0f;
                return eye;
            }
            // If the new spot sits inside geometry (a 0.2 m sphere), the lens steps on 0.5 m at a
            // time, up to 8 times, never beyond most.
            if (_seeIn > 0f)
            {
                for (int q = 0; q < 8 && _seeIn < most && Physics.CheckSphere(eye + dir * _seeIn, 0.2f, SeeMask, QueryTriggerInteraction.Ignore); q++)
                    _seeIn = Mathf.Min(most, _seeIn + 0.5f);
            }
            if (!_seeTold && (inHim || blocked) && Mathf.Abs(move) > 0.05f)
            {
                _seeTold = true;
                string which = shot.note ?? "shot " + (s + 1).ToString();
                Debug.Log(string.Format("[SWING] film · {0} · {1}: lens moved {2} {3:0.0} m, ", _name, which, move >= 0f ? "in" : "back", Mathf.Abs(move))
                    + (inHim ? "his body" : by != null ? NameOf(by) : "the set") + " was in the way" + (fresh ? " (before its first frame)" : ""));
            }
            // Widens the view so the subject keeps its size in frame. Trace: distance 10, _seeIn
            // 4, fov 40 give zoom 10/6 = 1.667; tan 20° × 1.667 = 0.607, which gives 62.5°. The
            // clamp stops widening at 70 (or the shot's own fov if wider), and stops narrowing,
            // when the lens moved back, at 12.
            float zoom = dist / Mathf.Max(0.3f, dist - _seeIn);
            float wide = 2f * Mathf.Atan(Mathf.Tan(0.5f * fov * Mathf.Deg2Rad) * zoom) * Mathf.Rad2Deg;
            fov = Mathf.Clamp(wide, Mathf.Min(fov, 12f), Mathf.Max(fov, 70f));
            return eye + dir * _seeIn;
        }

        /// <summary>
        /// Casts a 0.1 m sphere from the subject back toward the eye and finds the nearest blocking
        /// hit more than room away from the subject. It returns how far in the lens must go to
        /// stand SeePast beyond that hit, or 0. Trace: distance 10 with a blocker 3 m from the
        /// subject gives 10 − 3 + 0.45 = 7.45 m, leaving the lens 2.55 m from the subject.
        /// </summary>
        private float InTheWay(Vector3 eye, Vector3 subject, Vector3 f, float n, float room, out Collider by)
        {
            by = null;
            int hits = Physics.SphereCastNonAlloc(subject, SeeR, -f, _seeHits, n, SeeMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            Transform him = _motor != null ? _motor.transform : null;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = _seeHits[i];
                // Hits no nearer than the best so far are skipped too.
                if (hit.distance <= room || hit.collider == null || hit.distance >= nearest) continue;
                if (!Blocks(hit.collider, him)) continue;
                nearest = hit.distance;
                by = hit.collider;
            }
            if (by != null) return Mathf.Max(0f, n - nearest + SeePast);
            return 0f;
        }

        /// <summary>
        /// Colliders with a Rigidbody attached, and his own colliders, never block. Others block
        /// when their longest side is at least 0.3 m and they cannot be seen through. The verdict
        /// is cached by instance id, so a collider renamed or re-materialled later keeps its first
        /// verdict.
        /// </summary>
        private static bool Blocks(Collider c, Transform him)
        {
            if (c.attachedRigidbody != null) return false;
            if (him != null && c.transform.IsChildOf(him)) return false;
            int id = c.GetInstanceID();
            bool blocks;
            if (_seeBlocks.TryGetValue(id, out blocks)) return blocks;
            Vector3 size = SizeOf(c);
            float thin = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
            blocks = Mathf.Max(size.x, Mathf.Max(size.y, size.z)) >= 0.3f && !SeeThrough(c, thin);
            if (_seeBlocks.Count > 8000) _seeBlocks.Clear();
            _seeBlocks[id] = blocks;
            return blocks;
        }

        /// <summary>
        /// Counts as see-through: glass components; names containing glass, screen or bar-like
        /// words; and thin colliders (under 0.15 m) whose renderer's shared material has a render
        /// queue of 2900 or more, or a glass name.
        /// </summary>
        private static bool SeeThrough(Collider c, float thin)
        {
            if (c.GetComponent<SwingHardGlass>() != null || c.GetComponent<SwingShellPanes>() != null) return true;
            string name = c.name;
            if (Has(name, "glass") || Has(name, "acrylic") || Has(name, "windscreen") || Has(name, "windshield")) return true;
            if (Has(name, "bars") || Has(name, "fence") || Has(name, "grille") || Has(name, "grate") || Has(name, "chain")) return true;
            // Only the first "pane" in the name is checked, and a name that ends in "pane" counts.
            int pane = name.IndexOf("pane", StringComparison.OrdinalIgnoreCase);
            if (pane >= 0)
            {
                // "pane" but not "panel"
                if (pane + 4 >= name.Length || char.ToLowerInvariant(name[pane + 4]) != 'l') return true;
            }
            if (thin < 0.15f)
            {
                Renderer r = c.GetComponent<Renderer>();
                Material m = r != null ? r.sharedMaterial : null;
                if (m != null)
                {
                    if (m.renderQueue >= 2900 || Has(m.name, "glass")) return true;
                }
            }
            return false;
        }

        private static bool Has(string s, string what)
        {
            return s != null && s.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A box collider gives its own scaled size along its axes, so a rotated thin wall stays
        /// thin. Other colliders fall back to their world-aligned bounds.
        /// </summary>
        private static Vector3 SizeOf(Collider c)
        {
            BoxCollider box = c as BoxCollider;
            if (box != null)
            {
                Vector3 scale = box.transform.lossyScale;
                return new Vector3(Mathf.Abs(box.size.x * scale.x), Mathf.Abs(box.size.y * scale.y), Mathf.Abs(box.size.z * scale.z));
            }
            return c.bounds.size;
        }

        /// <summary>
        /// Quoted collider name, plus its parent's name when it has one, for the logs.
        /// </summary>
        private static string NameOf(Collider c)
        {
            Transform parent = c.transform.parent;
            if (parent == null) return "\"" + c.name + "\"";
            return "\"" + c.name + "\" (" + parent.name + ")";
        }

        /// <summary>How far the lens must move (in, or back if the subject is his own body) to leave
        /// his head and torso; zero when it is not inside him.</summary>
        private float InHim(Vector3 eye, Vector3 f, Vector3 subject)
        {
            // With no built rig, or with HidesHim set, there is no body to avoid.
            if (HidesHim || _rig == null || !_rig.RigBuilt) return 0f;
            Transform head = _rig.BoneHead;
            Transform upper = _rig.BoneUpperBody;
            Transform root = _rig.BoneRoot;
            if (head == null || upper == null || root == null) return 0f;
            Vector3 headAt = head.position;
            // The head is a sphere of half its largest scale plus SeeR. The torso is a capsule of
            // radius 0.4 around a segment from 0.3 m below the root to 0.38 m above the upper
            // body, each measured along its bone's up.
            float headR = 0.5f * Mathf.Max(head.lossyScale.x, Mathf.Max(head.lossyScale.y, head.lossyScale.z)) + SeeR;
            Vector3 hip = root.position - root.up * 0.3f;
            Vector3 chest = upper.position + upper.up * 0.38f;

            bool Inside(Vector3 p)
            {
                return (p - headAt).sqrMagnitude < headR * headR || OffSegment(p, hip, chest) < 0.4f;
            }

            if (!Inside(eye)) return 0f;
            // If the subject is his own head or torso, the lens backs out (-1) instead of pushing
            // through him.
            float way = (subject - headAt).magnitude < headR + SeeRoom || OffSegment(subject, hip, chest) < 1f ? -1f : 1f;
            // Walks in 5 cm steps up to 2.5 m and returns the first clear distance plus SeeR,
            // signed; still inside after 2.5 m gives 0. For example, clear at 0.35 m forward
            // returns 0.45.
            for (float step = 0.05f; step <= 2.5f; step += 0.05f)
            {
                if (!Inside(eye + f * (way * step))) return way * (step + SeeR);
            }
            return 0f;
        }

        /// <summary>
        /// Distance from p to the segment ab, clamping the projection to the ends; a zero-length
        /// segment is measured from a.
        /// </summary>
        private static float OffSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float lenSq = ab.sqrMagnitude;
            float t = lenSq > 1e-06f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / lenSq) : 0f;
            return (p - (a + ab * t)).magnitude;
        }

        /// <summary>
        /// Any skip key on the keyboard or pad adds unscaled time to _hold, and when let go it
        /// drains at twice that rate. Reaching 1 s marks every cue done, runs _skip and then
        /// Stop(true), so the end action runs as well. noSkip keeps _hold at 0.
        /// </summary>
        private void Skipping()
        {
            if (noSkip)
            {
                _hold = 0f;
                return;
            }
            bool down = false;
            Keyboard kb = Keyboard.current;
            Gamepad pad = Gamepad.current;
            if (kb != null)
            {
                if (kb.escapeKey.isPressed || kb.tKey.isPressed || kb.yKey.isPressed || kb.enterKey.isPressed) down = true;
            }
            if (pad != null)
            {
                if (pad.buttonNorth.isPressed || pad.buttonEast.isPressed || pad.startButton.isPressed) down = true;
            }
            // A key already held when the scene began does not count until it has been let go.
            if (!down) _armed = true;
            if (!_armed) down = false;
            // _holdSeen keeps the prompt up for 2.5 s after the last press.
            if (down) _holdSeen = Time.unscaledTime;
            _hold = down ? _hold + Time.unscaledDeltaTime : Mathf.Max(0f, _hold - Time.unscaledDeltaTime * 2f);
            if (_hold >= 1f)
            {
                Debug.Log(string.Format("[SWING] cutscene · {0} skipped at {1:0.0} s", _name, _t));
                for (int i = 0; i < _cues.Count; i++)
                    _cues[i].done = true;
                try
                {
                    _skip?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                Stop(true);
            }
        }

        /// <summary>
        /// Runs once. It gives back camera settings, lens, exposure, listener, HUD, time override
        /// and input, then clears _now, and runs _end only when finished. The motor's film hold
        /// ends only if _end did not start another scene, which would have set _now and taken over
        /// the hold. _returnFromMap runs for any stop, and the object lingers 0.6 s so OnGUI can
        /// draw the fade back.
        /// </summary>
        public void Stop(bool finished)
        {
            if (_ending) return;
            _ending = true;
            if (_cam != null)
            {
                _cam.fieldOfView = _fov0;
                _cam.nearClipPlane = _near0;
                _cam.rect = _rect0;
                if (_lens != null) _lens.enabled = false;
                if (_post != null) _post.autoExposure = _ae0;
            }
            if (_sceneEar != null) Destroy(_sceneEar.gameObject);
            if (_camEar != null) _camEar.enabled = true;
            // Called even when no camera listener was found.
            SwingSfx.EarChanged(_camEar);
            if (_hidHud) SwingHomeScreen.HideHud(false);
            if (_timeTaken)
            {
                SwingSpiderSense.Override = -1f;
                _timeTaken = false;
            }
            _holdLeft = 0f;
            _speed = 1f;
            if (_input != null) _input.SetSettingsOpen(false);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            if (_now == this) _now = null;
            Debug.Log(string.Format("[SWING] cutscene · {0} over at {1:0.0} s", _name, _t));
            if (finished)
            {
                try
                {
                    _end?.Invoke();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            if (_motor != null && _now == null)
            {
                try
                {
                    _motor.FilmHoldEnd(_endStill);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            _returnFromMap?.Invoke();
            _returnFromMap = null;
            // A finished scene fades up from black over 0.4 s; a stopped one does not.
            _fadeBack = finished && _fadeOut > 0.001f ? 1f : 0f;
            _fadeFrom = Time.unscaledTime;
            Destroy(gameObject, 0.6f);
        }

        /// <summary>
        /// OnGUI here draws without GUILayout, so layout is turned off and Unity skips the layout
        /// pass.
        /// </summary>
        private void Awake()
        {
            useGUILayout = false;
        }

        /// <summary>Breaks a line into rows of about even width, cached while the line and width stay.</summary>
        private List<string> Rows(Line line, float step, float width)
        {
            // Cache hit: the same Line object and a width within 1 px.
            if (line == _rowsOf && Mathf.Abs(width - _rowsW) < 1f) return _rows;
            _rowsOf = line;
            _rowsW = width;
            _rows.Clear();
            string text = SwingType.Clean(line.text ?? "");
            string[] words = text.Split(' ', StringSplitOptions.None);
            float full = SwingType.Size(text, step, false).x;
            // count is the fewest rows that could hold the text, and lim aims each row at an even
            // share. Trace: text 900 px wide in a width of 600 gives count 2 and lim 450. If
            // greedy filling makes 3 rows, lim grows 6 px per try (456, 462, …) until it makes 2
            // rows or reaches 600.
            int count = Mathf.Max(1, Mathf.CeilToInt(full / Mathf.Max(1f, width)));
            float lim = full / count;
            while (true)
            {
                Fill(words, step, Mathf.Min(lim, width));
                if (_rows.Count <= count || lim >= width) break;
                lim += 6f;
            }
            return _rows;
        }

        /// <summary>
        /// Greedy word wrap that adds words until the row would pass lim, then starts a new row.
        /// Empty words from repeated spaces are skipped, and a word wider than lim still gets a row
        /// of its own.
        /// </summary>
        private void Fill(string[] words, float step, float lim)
        {
            _rows.Clear();
            string row = "";
            foreach (string word in words)
            {
                if (word.Length == 0) continue;
                string longer = row.Length == 0 ? word : row + " " + word;
                if (row.Length > 0 && SwingType.Size(longer, step, false).x > lim)
                {
                    _rows.Add(row);
                    row = word;
                }
                else
                {
                    row = longer;
                }
            }
            if (row.Length > 0) _rows.Add(row);
        }

        /// <summary>
        /// Draws only on repaint, in front at depth -60. While playing it draws black bars outside
        /// the 16:9 frame, the fade, the subtitle and the skip prompt; after Stop it draws only the
        /// fade back from black.
        /// </summary>
        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint) return;
            GUI.depth = -60;
            float sw = Screen.width;
            float sh = Screen.height;
            float k = SwingUI.K;
            float fade = 0f;
            Rect view = FrameRect();
            // Viewport y runs up from the bottom and GUI y runs down from the top, so the frame's
            // top is (1 − y − height) × screen height.
            Rect frame = new Rect(view.x * sw, (1f - view.y - view.height) * sh, view.width * sw, view.height * sh);
            if (!_ending)
            {
                if (frame.x > 0.5f)
                {
                    SwingUI.Fill(new Rect(0f, 0f, frame.x, sh), Color.black);
                    SwingUI.Fill(new Rect(frame.xMax, 0f, sw - frame.xMax, sh), Color.black);
                }
                if (frame.y > 0.5f)
                {
                    SwingUI.Fill(new Rect(0f, 0f, sw, frame.y), Color.black);
                    SwingUI.Fill(new Rect(0f, frame.yMax, sw, sh - frame.yMax), Color.black);
                }
            }
            if (!_ending)
            {
                // The darker of fade-in and fade-out wins. For example, with length 10 and
                // _fadeOut 0.35, the fade at 9.825 s is (9.825 − 9.65) / 0.35 = 0.5.
                fade = Mathf.Max(
                    _fadeIn > 0f ? 1f - Mathf.Clamp01(_t / _fadeIn) : 0f,
                    _length > 0f && _fadeOut > 0.001f ? Mathf.Clamp01((_t - (_length - _fadeOut)) / _fadeOut) : 0f);
                Line line = null;
                for (int i = 0; i < _lines.Count; i++)
                {
                    // The line shown is the last in the list whose span, plus 0.25 s of tail,
                    // covers _t.
                    if (_t >= _lines[i].at && _t <= _lines[i].at + _lines[i].len + 0.25f) line = _lines[i];
                }
                if (line != null)
                {
                    float into = _t - line.at;
                    // Fades in over 0.12 s and out over 0.2 s starting 0.05 s after len, so it is
                    // gone just as the 0.25 s tail ends.
                    float alpha = Mathf.Clamp01(into / 0.12f) * (1f - Mathf.Clamp01((into - line.len - 0.05f) / 0.2f));
                    float step = SwingType.Step(28f);
                    // Rows wrap at two thirds of the frame width.
                    List<string> rows = Rows(line, step, frame.width * 0.66f);
                    float rowH = SwingType.Size("Ag", step, false).y;
                    float gap = Mathf.Round(rowH * 0.92f);
                    float padX = 22f * k;
                    float padY = 9f * k;
                    float widest = 0f;
                    foreach (string row in rows)
                        widest = Mathf.Max(widest, SwingType.Size(row, step, false).x);
                    // The last row sits 130 k pixels above the frame bottom, and earlier rows
                    // stack upward by gap. The box is sized to the widest row plus padding, and
                    // the speaker's name goes above it.
                    float lastY = frame.yMax - 150f * k + 20f * k;
                    float top = lastY - (rows.Count - 1) * gap - rowH * 0.5f;
                    Rect box = new Rect(frame.center.x - widest * 0.5f - padX, top - padY, widest + 2f * padX, (rows.Count - 1) * gap + rowH + 2f * padY);
                    SwingBox.Slab(box, alpha);
                    SwingHud.Solid(box);
                    Color ink = new Color(SwingUI.Ink.r, SwingUI.Ink.g, SwingUI.Ink.b, alpha);
                    for (int r = 0; r < rows.Count; r++)
                    {
                        float y = lastY - (rows.Count - 1 - r) * gap;
                        SwingType.Read(new Rect(frame.x, y - rowH * 0.5f, frame.width, rowH), rows[r], step, ink, TextAnchor.MiddleCenter, false, false);
                    }
                    SwingUI.Text(new Rect(frame.x, box.yMin - 5.5f * k - 11f * k, frame.width, 22f * k), line.who, 16f,
                        new Color(line.colour.r, line.colour.g, line.colour.b, alpha), TextAnchor.MiddleCenter, true);
                }
                float since = Time.unscaledTime - _holdSeen;
                if (since < 2.5f || _hold > 0f)
                {
                    // Full for 2 s after the last press, then fading over 0.5 s. The bar under the
                    // plate fills with _hold and is full at the 1 s skip.
                    float a = 1f - Mathf.Clamp01((since - 2f) / 0.5f);
                    string key = SwingPrompt.Key("Y", "ESC");
                    string text = "HOLD " + key + " TO SKIP";
                    float w = SwingUI.Width(text, 16f, true) + 40f * k;
                    Rect plate = new Rect(frame.xMax - w - 36f * k, frame.yMax - 64f * k, w, 30f * k);
                    SwingUI.Plate(plate, 0.5f * a);
                    SwingUI.Fill(new Rect(plate.x, plate.yMax - 3f * k, plate.width * Mathf.Clamp01(_hold), 3f * k), new Color(1f, 1f, 1f, 0.9f * a));
                    SwingUI.Text(plate, text, 16f, new Color(1f, 1f, 1f, 0.85f * a), TextAnchor.MiddleCenter, true);
                }
            }
            else
            {
                // Measured in unscaled time from Stop and scaled by the starting opacity.
                fade = 1f - Mathf.Clamp01((Time.unscaledTime - _fadeFrom) / 0.4f);
                fade *= _fadeBack;
            }
            if (fade > 0.002f) SwingUI.Fill(new Rect(0f, 0f, sw, sh), new Color(0f, 0f, 0f, fade));
        }

        /// <summary>
        /// Destroying the object without Stop still gives everything back, without the end action.
        /// </summary>
        private void OnDestroy()
        {
            if (!_ending) Stop(false);
            FreeFrames();
        }

        /// <summary>
        /// One camera set-up, starting at at and lasting len seconds. A negative fovTo, focusTo or
        /// handTo, or a zero eyeTo or lookTo, means no change during the shot, and a moveLen of 0
        /// makes the move last the whole shot. eyeOn, lookOn and focusOn supply the eye, the look
        /// point and the focus subject fresh each frame.
        /// </summary>
        public sealed class Shot
        {
            public float at;
            public float len;
            public Vector3 eye;
            public Vector3 eyeTo;
            public Vector3 look;
            public Vector3 lookTo;
            public float rackAt;
            public float moveLen;
            public bool easeOut;
            public Func<Vector3> focusOn;
            public Func<Vector3> lookOn;
            public Func<Vector3> eyeOn;
            public bool cold;
            public Func<Vector3, Vector3, float, Vector3> keep;
            public string note;
            public bool through;
            /// <summary>
            /// room is the clear space around the subject for SeeIt (0 uses SeeRoom); seeMost caps
            /// how far in the lens may move (0 means no cap).
            /// </summary>
            public float room;
            public float seeMost;
            public float fov = 40f;
            public float fovTo = -1f;
            public float focus = 4f;
            public float focusTo = -1f;
            public float rackLen = 0.6f;
            public float aperture = 9f;
            public float ease = 1f;
            public float hand = 0.3f;
            public float handTo = -1f;
            public float handFade = 1f;
            /// <summary>
            /// The lookOn smoothing rate per second; 0 tracks with no lag.
            /// </summary>
            public float follow = 3.5f;
            // A cue re-reads the eye's spot once staging has placed things: the eye holds there.
            public Vector3 spotCached { set { eye = value; eyeTo = value; } }
        }

        /// <summary>
        /// An action at a time on the play head. done is set once the cue has fired, been cut over
        /// or been skipped. Cues marked sound are dropped, not run, when a gap between shots is cut
        /// over.
        /// </summary>
        public sealed class Cue
        {
            public float at;
            public Action act;
            public bool done;
            public string note;
            public bool sound;
        }

        /// <summary>
        /// A subtitle: the text shows for len seconds from at, with who drawn above it in colour.
        /// </summary>
        public sealed class Line
        {
            public float at;
            public float len;
            public string who;
            public string text;
            public Color colour = SwingUI.Ink;
        }
    }
}
