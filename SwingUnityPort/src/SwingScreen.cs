using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;

namespace Swing.UnityPort
{
    /// <summary>
    /// A wall television. Switched on, it plays the current news programme at the live broadcast
    /// time shared by every set, with its own sound, a scrolling caption band and a light cast into
    /// the room. Without a video file it paints a small, dim, drifting picture instead.
    /// </summary>
    public sealed class SwingScreen : MonoBehaviour, ISwingInteractable
    {
        const float ReachMetres = 6f;
        const int W = 48;
        const int H = 27;
        const float HardSlip = 0.35f;
        const float SeekLongest = 2f;

        /// <summary>The programme a screen is on when nobody has said otherwise.</summary>
        public const string Storm = "news_storm";

        public static string Programme { get; private set; } = Storm;

        static readonly List<SwingScreen> _all = new List<SwingScreen>();

        /// <summary>
        /// When the current programme went on the air. Negative means no screen has been on the air
        /// in this run yet.
        /// </summary>
        static float _onAirSince = -1f;

        static readonly List<float> _airAt = new List<float>(4);
        static readonly List<float> _airSince = new List<float>(4);
        static readonly List<string> _airProg = new List<string>(4);

        Renderer _renderer;
        Material _off;
        Material _on;
        Texture2D _tex;
        Color32[] _px;
        Light _light;
        Light _cast;
        float _lightK;
        float _nextFrame;
        float _sceneEnd;
        Vector3 _normal;
        Color _base;
        Color _accent;
        Transform _player;
        bool _reading;
        float _readAt;
        float _drift;
        AudioClip _clip;
        int _resyncs;
        VideoPlayer _video;
        RenderTexture _rt;
        Transform _picture;
        AudioSource _sound;
        bool _broadcasting;
        bool _held;
        Vector3 _viewer;
        bool _viewerSet;
        bool _lockedOff;
        float _lockedUntil;
        bool _wasSeated;
        bool _seeking;
        float _seekTo;
        float _seekUntil;
        Transform _band;
        TextMesh _bandText;
        Renderer _bandTextR;
        static Material _bandMat;
        static Material _bandTextMat;
        static Font _bandFont;
        bool _posed;
        bool _mute0;
        float _poseSeekAt;
        AudioClip _clipLive;
        VideoTimeReference _ref0;

        readonly Vector2[] _blob = new Vector2[4];
        readonly Vector2[] _blobV = new Vector2[4];
        readonly float[] _blobR = new float[4];
        readonly Color[] _blobC = new Color[4];
        string _tuned = Storm;
        Color _picCol = new Color(0.5f, 0.6f, 0.9f);
        Color _glow = new Color(0.5f, 0.6f, 0.9f);
        float _syncLogAt = -1f;
        readonly List<float> _onAt = new List<float>(4);
        readonly List<bool> _onWas = new List<bool>(4);
        readonly List<float> _bandWhen = new List<float>(16);
        readonly List<string> _bandWas = new List<string>(16);
        int _posedShown = -1;

        /// <summary>Records a change of programme or air time, keeping a short history for replays.</summary>
        static void AirNote()
        {
            int n = _airAt.Count;
            // Skip the entry when neither the programme nor its air time has changed, so repeated
            // calls add nothing. The air-time check is an exact float match.
            if (n > 0 && _airProg[n - 1] == Programme && _airSince[n - 1] == _onAirSince) return;
            float now = Time.time;
            // At most one old entry is dropped per call, and only when the second entry is itself
            // over 200 s old. The entry in force 200 s ago is therefore kept, so a replay reaching
            // that far back still finds its programme.
            if (n > 2 && _airAt[1] < now - 200f)
            {
                _airAt.RemoveAt(0);
                _airProg.RemoveAt(0);
                _airSince.RemoveAt(0);
            }
            _airAt.Add(now);
            _airProg.Add(Programme);
            _airSince.Add(_onAirSince);
        }

        /// <summary>
        /// A new programme goes on the air, on every set that is broadcasting.
        /// </summary>
        public static void Air(string programme)
        {
            // A null or empty name means the storm. Nothing below ever handles an empty programme.
            if (string.IsNullOrEmpty(programme)) programme = Storm;
            // A programme whose file is not in this build falls back to the storm's broadcast.
            if (!Web
                && !System.IO.File.Exists(Application.streamingAssetsPath + "/TV/" + programme + ".mp4"))
            {
                Debug.Log("[SWING] TV · NEWS 6 has no '" + programme + "' in this build: the storm's broadcast instead");
                programme = Storm;
            }
            Programme = programme;
            // Every set shares this one clock, so a retune restarts the programme from its
            // beginning on all of them.
            _onAirSince = Time.time;
            AirNote();
            foreach (SwingScreen s in _all)
                if (s != null && s.On && s._broadcasting) s.Retune();
            Debug.Log("[SWING] TV · NEWS 6 goes over to " + programme);
        }

        /// <summary>Which file this television is on — the id is also the sound's.</summary>
        static string BroadcastFile { get { return "TV/" + Programme + ".mp4"; } }
        static string BroadcastSound { get { return "VO/" + Programme + "_broadcast"; } }

        /// <summary>
        /// WebGL cannot ask whether a file exists, so there the broadcast always goes on the air.
        /// </summary>
        static bool Web { get { return Application.platform == RuntimePlatform.WebGLPlayer; } }

        static string BroadcastUrl
        {
            get { return Application.streamingAssetsPath + "/" + BroadcastFile; }
        }

        static bool HasBroadcast
        {
            get { return Web || System.IO.File.Exists(BroadcastUrl); }
        }

        public bool On { get; private set; }

        /// <summary>Is this one on the air — showing its programme, and so a thing that can be heard.</summary>
        public bool Broadcasting { get { return On && _broadcasting; } }

        /// <summary>
        /// How strongly any broadcasting set reaches an ear — 0 to 1, faded between 8 and 20 metres
        /// across the floor, ignoring sets more than 3.5 metres above or below.
        /// </summary>
        public static float HeardAt(Vector3 ear)
        {
            float heard = 0f;
            foreach (SwingScreen s in _all)
            {
                if (s == null || !s.Broadcasting) continue;
                Vector3 d = s.Centre - ear;
                if (Mathf.Abs(d.y) > 3.5f) continue;
                // Full strength within 8 m, silent past 20 m, linear between. At 14 m across the
                // floor this gives 0.5. The loudest set wins rather than the sets adding together.
                heard = Mathf.Max(heard, 1f - Mathf.InverseLerp(8f, 20f, new Vector2(d.x, d.z).magnitude));
            }
            return heard;
        }

        /// <summary>
        /// The television with its middle nearest this point, measured on X and Z only.
        /// </summary>
        public static SwingScreen Nearest(Vector3 p, float maxDist)
        {
            SwingScreen best = null;
            // Starting at maxDist makes the distance a strict limit. A set exactly maxDist away is
            // not returned, and with none in range the result is null.
            float bestD = maxDist;
            foreach (SwingScreen s in _all)
            {
                if (s == null || s._renderer == null) continue;
                Vector3 d = s._renderer.bounds.center - p;
                // A set more than 2.5 m above or below is on another floor and never counts.
                if (Mathf.Abs(d.y) > 2.5f) continue;
                float flat = new Vector2(d.x, d.z).magnitude;
                if (flat < bestD) { bestD = flat; best = s; }
            }
            return best;
        }

        // the light the set casts into the room, carrying the picture's own colour
        public float CastStrength
        {
            get { return _cast != null && _cast.enabled ? _cast.intensity : 0f; }
        }
        public Color CastColor
        {
            get { return _cast != null ? _cast.color : Color.white; }
        }

        /// <summary>The middle of the set.</summary>
        public Vector3 Centre
        {
            get { return _renderer ? _renderer.bounds.center : transform.position; }
        }

        /// <summary>
        /// Switch on facing the given viewer, starting the broadcast clock now.
        /// </summary>
        public void SwitchOn(Vector3 viewer)
        {
            if (On) return;
            // Switching a set on restarts the shared broadcast clock, which also moves every other
            // set's live time.
            _onAirSince = Time.time;
            AirNote();
            _viewer = viewer;
            // The viewer is only honoured for this one Toggle. Later toggles face the player
            // instead.
            _viewerSet = true;
            Toggle();
            _viewerSet = false;
        }

        void OnEnable() { _all.Add(this); SwingInteract.Register(this); }
        void OnDisable() { _all.Remove(this); SwingInteract.Unregister(this); }

        public bool LockedOff { get { return _lockedOff; } }

        /// <summary>
        /// Keeps this set from being switched for one broadcast's length.
        /// </summary>
        public void LockOffForOneBroadcast()
        {
            _lockedOff = true;
            // The length is that of the clip, the video or 60 s, whichever is known now. Before
            // the set first broadcasts it is 60 s.
            _lockedUntil = Time.time + BroadcastLength;
        }

        /// <summary>
        /// Switches off every set that is on within the given distance, and releases its lock.
        /// </summary>
        public static int SwitchOffNear(Vector3 at, float within)
        {
            int count = 0;
            // Iterates a copy, so the loop does not depend on the list staying unchanged while
            // sets are toggled.
            foreach (SwingScreen s in _all.ToArray())
                if (s != null && s.On
                    && (s.Centre - at).sqrMagnitude <= within * within)
                {
                    // The lock is released before Toggle so the set is not left locked once it is
                    // off.
                    s._lockedOff = false;
                    s.Toggle();
                    count++;
                }
            return count;
        }

        /// <summary>
        /// Releases every lock and switches every set off.
        /// </summary>
        public static void StandDownAll()
        {
            foreach (SwingScreen s in _all.ToArray())
                if (s != null)
                {
                    s._lockedOff = false;
                    if (s.On) s.Toggle();
                }
        }

        public bool CanInteract
        {
            // never while the story guide has the player on the couch
            get
            {
                return isActiveAndEnabled && _renderer != null && _renderer.enabled
                    && !_lockedOff
                    && !SwingStoryGuide.OnCouch;
            }
        }
        public string InteractVerb
        {
            get { return On ? "TURN OFF THE TV" : "TURN ON THE TV"; }
        }
        public float InteractReach { get { return ReachMetres; } }
        public Transform InteractRoot { get { return transform; } }

        // the set's own bounds, not whatever object it hangs off
        public Bounds InteractBounds
        {
            get
            {
                return _renderer != null
                    ? _renderer.bounds
                    : new Bounds(transform.position, Vector3.one * 0.5f);
            }
        }
        public void InteractRenderers(List<Renderer> into)
        {
            if (_renderer != null) into.Add(_renderer);
            if (_picture != null)
            {
                Renderer picR = _picture.GetComponent<Renderer>();
                if (picR != null && picR.enabled) into.Add(picR);
            }
        }
        public void Interact() { Toggle(); SwingSfx.LampClick(Centre); }

        void Awake()
        {
            _renderer = GetComponent<Renderer>();
            _off = _renderer ? _renderer.sharedMaterial : null;
        }

        /// <summary>The wall it hangs on: the shortest axis of the set's own shape.</summary>
        void Start()
        {
            Bounds b = _renderer ? _renderer.bounds : new Bounds(transform.position, Vector3.one);
            // The thinnest extent is taken as the depth through the wall. On ties X wins, then Z.
            // Up is used only when Y is strictly thinnest.
            _normal = b.extents.x <= b.extents.y && b.extents.x <= b.extents.z ? Vector3.right
                : b.extents.z <= b.extents.x && b.extents.z <= b.extents.y ? Vector3.forward : Vector3.up;
        }

        /// <summary>
        /// Is any set within reach and in front of the player.
        /// </summary>
        public static bool AnyInAim(Vector3 playerPos, Vector3 facing)
        {
            foreach (SwingScreen s in _all)
                if (s != null && s.InAim(playerPos, facing)) return true;
            return false;
        }

        bool InAim(Vector3 playerPos, Vector3 facing)
        {
            if (_renderer == null) return false;
            Vector3 to = _renderer.bounds.center - playerPos;
            float dy = to.y; to.y = 0f;
            float dist = to.magnitude;
            // Too close (under 0.2 m) returns false, which also keeps the division below away from
            // zero. The 0.8 dot product means about 37° either side of facing.
            if (dist > ReachMetres || dist < 0.2f || Mathf.Abs(dy) > 2.2f) return false;
            return Vector3.Dot(to / dist, facing) > 0.8f;
        }

        void Update()
        {
            // a replay shows the set as it was at the replayed time
            if (SwingReplay.Replaying && !SwingReplay.PlayingFile) { PoseTick(); return; }
            if (_posed) PoseEnd();
            if (_player == null)
            {
                SwingPlayerMotor pm = Object.FindFirstObjectByType<SwingPlayerMotor>();
                if (pm == null) return;
                _player = pm.transform;
            }
            SwingPlayerMotor motor = _player.GetComponent<SwingPlayerMotor>();
            bool seated = motor != null && motor.Seated;
            // True only on the frame the player sits down. That press belongs to the seat, not to
            // the set.
            bool halted = seated && !_wasSeated;
            _wasSeated = seated;
            SwingInput input = _player.GetComponent<SwingInput>();
            if (input != null)
                if (input.InteractPressed && !SwingLiftButton.AnyInReach(_player.position))
                {
                    float yaw = (motor ? motor.FacingYaw : 0f) * Mathf.Deg2Rad;
                    Vector3 facing = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
                    if (InAim(_player.position, facing)
                        && !SwingLightSwitch.AnyInReach(_player.position, facing)
                        && !SwingLamp.AnyInReach(_player.position)
                        && !halted && CanInteract) Interact();
                }
            if (_lockedOff && Time.time >= _lockedUntil) _lockedOff = false;
            // a set whose renderer went away is no longer powered
            if (On && (_renderer == null || !_renderer.enabled)) Dead();
            if (On && _broadcasting) TickBroadcast();
            else if (On) TickPicture();
            float want = On ? 1f : 0f;
            if (_light != null && Mathf.Abs(_lightK - want) > 0.001f)
            {
                // The lamp fades fully in or out over 0.6 s whatever the frame rate.
                _lightK = Mathf.MoveTowards(_lightK, want, Time.deltaTime / 0.6f);
                _light.intensity = 0.55f * _lightK;
                if (_lightK <= 0f) _light.enabled = false;
                if (_cast != null)
                {
                    _cast.enabled = _lightK > 0f;
                    // While broadcasting, TickBroadcast owns the spot's intensity from the
                    // picture's colour.
                    if (!_broadcasting) _cast.intensity = 1.2f * _lightK;
                }
            }
        }

        public void Toggle()
        {
            On = !On;
            if (On)
            {
                if (_tex == null)
                {
                    _tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
                    _tex.filterMode = FilterMode.Bilinear;
                    _tex.wrapMode = TextureWrapMode.Clamp;
                    _px = new Color32[W * H];
                    _on = new Material(Shader.Find("Standard")) { name = "ScreenOn" };
                    // a dark face, with the picture in its emission
                    _on.color = new Color(0.05f, 0.05f, 0.06f);
                    _on.SetFloat("_Glossiness", 0.85f);
                    _on.EnableKeyword("_EMISSION");
                    _on.SetTexture("_EmissionMap", _tex);
                    _on.SetColor("_EmissionColor", Color.white * 0.95f);
                    _on.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    // the lights hang on the wall, not on the prop
                    GameObject lightGO = new GameObject("ScreenLight");
                    // Placed under the set's parent with local position untouched. Toggle moves
                    // the light to world coordinates right after.
                    lightGO.transform.SetParent(transform.parent, false);
                    _light = lightGO.AddComponent<Light>();
                    _light.type = LightType.Point;
                    _light.range = 3f;
                    GameObject castGO = new GameObject("ScreenCast");
                    castGO.transform.SetParent(transform.parent, false);
                    _cast = castGO.AddComponent<Light>();
                    _cast.type = LightType.Spot;
                    _cast.spotAngle = 150f;
                    _cast.innerSpotAngle = 70f;
                    _cast.range = 9f;
                    _cast.intensity = 0f;               // faded in with the lamp
                    _cast.shadows = LightShadows.Soft;
                    _cast.shadowStrength = 0.75f;
                    _cast.shadowResolution = UnityEngine.Rendering.LightShadowResolution.Low;
                    _cast.enabled = false;
                    _light.intensity = 0f;
                    _light.shadows = LightShadows.None;
                }
                Bounds b = _renderer.bounds;
                Vector3 n = _normal;
                // toward the viewer, else toward the player
                Vector3 toward = _viewerSet ? _viewer
                    : _player != null ? _player.position : b.center + n;
                // The wall normal is flipped to point at the viewer, so the lights and picture go
                // on the room side.
                if (Vector3.Dot(n, toward - b.center) < 0f) n = -n;
                _light.transform.position = b.center + n * 0.6f;
                if (_cast != null)
                {
                    // from the front of the set, out into the room
                    _cast.transform.SetPositionAndRotation(b.center + n * 0.18f, Quaternion.LookRotation(n, Vector3.up));
                    _cast.enabled = true;
                }
                _light.enabled = true;
                // On WebGL this is always true, so the made-up picture never shows there.
                if (HasBroadcast) StartBroadcast(n);
                else
                {
                NewScene();
                _sceneEnd = Time.time + Random.Range(3f, 6f);
                // Only the made-up picture swaps the set's material. A broadcast draws on its own
                // quad and leaves the set's material alone.
                _renderer.sharedMaterial = _on;
                }
            }
            else
            {
                // stop the broadcast before restoring the set's own material
                StopBroadcast();
                _renderer.sharedMaterial = _off;
            }
            OnNote();
        }

        /// <summary>
        /// On the air: the programme's video on its own quad in front of the set, with its own sound,
        /// started at the live broadcast time.
        /// </summary>
        void StartBroadcast(Vector3 worldNormal)
        {
            if (_video == null)
            {
                // The mips exist so the smallest one gives the picture's average colour for the
                // room light. That readback needs autoGenerateMips to keep them current.
                _rt = new RenderTexture(960, 540, 0, RenderTextureFormat.ARGB32)
                {
                    name = "Broadcast",
                    useMipMap = true,
                    autoGenerateMips = true
                };
                _rt.Create();
                Material mat = new Material(Shader.Find("Standard")) { name = "Broadcast" };
                mat.color = Color.black;
                mat.SetFloat("_Glossiness", 0.85f);
                mat.EnableKeyword("_EMISSION");
                mat.SetTexture("_EmissionMap", _rt);
                mat.SetColor("_EmissionColor", Color.white * 0.95f);
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;

                // its own quad on the glass, never the set's renderer
                GameObject pic = GameObject.CreatePrimitive(PrimitiveType.Quad);
                pic.name = "TvPicture";
                // The picture takes no collisions, so it cannot get in the way of aiming at or
                // walking near the set.
                Object.Destroy(pic.GetComponent<Collider>());
                MeshRenderer pr = pic.GetComponent<MeshRenderer>();
                pr.sharedMaterial = mat;
                pr.shadowCastingMode = ShadowCastingMode.Off;
                pr.receiveShadows = false;
                _picture = pic.transform;
                // Keeps its world pose when reparented. PlacePicture sets the pose and cancels the
                // parent's scale afterwards.
                _picture.SetParent(transform.parent, true);

                _video = gameObject.AddComponent<VideoPlayer>();
                _video.playOnAwake = false;
                _video.isLooping = true;
                // never try to catch up on lost frames
                _video.skipOnDrop = true;
                _video.source = VideoSource.Url;
                _video.url = BroadcastUrl;
                _video.renderMode = VideoRenderMode.RenderTexture;
                _video.targetTexture = _rt;
                _video.aspectRatio = VideoAspectRatio.FitInside;
                _video.errorReceived += (vp, msg) => Debug.LogWarning("[SWING] TV · NEWS 6 won't play: " + msg);
                _video.started += vp => Debug.Log(string.Format("[SWING] TV · NEWS 6 on ({0}x{1}) on {2}", vp.width, vp.height, name));

                // the set's own speaker
                _clip = Resources.Load<AudioClip>(BroadcastSound);
                _sound = gameObject.AddComponent<AudioSource>();
                // Highest priority, so the broadcast voice is the last sound the mixer drops.
                _sound.priority = 0;
                _sound.playOnAwake = false;
                _sound.spatialBlend = 1f;
                _sound.rolloffMode = AudioRolloffMode.Linear;
                _sound.minDistance = 3f;
                _sound.maxDistance = 20f;
                _sound.dopplerLevel = 0f;
                _sound.spread = 150f;
                if (_clip != null)
                {
                    // the clip carries the sound; the video stays silent
                    _video.audioOutputMode = VideoAudioOutputMode.None;
                    _sound.clip = _clip;
                    _sound.loop = true;
                    // the voice joins once the picture is really moving, at the live time
                    _video.started += vp =>
                    {
                        if (SwingReplay.Replaying && !SwingReplay.PlayingFile) return;
                        float live = LiveTime();
                        // If the picture started more than half a second off the live time, it is
                        // sent there first. The voice then joins in TickBroadcast once the seek
                        // lands.
                        if (Mathf.Abs((float)vp.time - live) > 0.5f)
                        {
                            _seekTo = live;
                            _seekUntil = Time.unscaledTime + SeekLongest;
                            _seeking = true;
                            vp.time = live;
                            return;
                        }
                        SoundJoins(vp);
                    };
                }
                else if (Web)
                {
                    _video.audioOutputMode = VideoAudioOutputMode.Direct;
                }
                else
                {
                    // the video's own sound track, routed into the set's speaker
                    _video.audioOutputMode = VideoAudioOutputMode.AudioSource;
                    // Only on desktop is the video's track routed through the set's spatial
                    // speaker. On WebGL it plays flat through Direct output.
                    _video.controlledAudioTrackCount = 1;
                    _video.EnableAudioTrack(0, true);
                    _video.SetTargetAudioSource(0, _sound);
                }
            }
            // A set switched on after a programme change catches up here, before it plays.
            if (_tuned != Programme) Tune();
            PlacePicture(worldNormal);
            _picture.gameObject.SetActive(true);
            float t = LiveTime();
            // An already prepared video takes this route to bring the voice in: the voice waits
            // for the seek to land, as a fresh start would.
            if (_video.isPrepared && _clip != null && _sound != null)
            {
                _seekTo = t;
                _seekUntil = Time.unscaledTime + SeekLongest;
                _seeking = true;
            }
            _video.time = t;
            _video.Play();
            _broadcasting = true;
            _held = false;
        }

        /// <summary>
        /// The picture is moving: the voice starts at the picture's own position.
        /// </summary>
        void SoundJoins(VideoPlayer vp)
        {
            _seeking = false;
            if (!_broadcasting || _clip == null || _sound == null) return;
            // Wraps the picture's time into the clip, so a video longer than the clip still lines
            // up. With a 90 s video and a 60 s clip, 75 s becomes 15 s.
            _sound.time = Mathf.Repeat((float)vp.time, _clip.length);
            _sound.Play();
            _drift = 0f;
            vp.playbackSpeed = 1f;
            // The drift report is written once, 8 s after the voice joins.
            _syncLogAt = Time.unscaledTime + 8f;
        }

        /// <summary>
        /// Static state survives scene loads, so it is reset once per run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void FreshAir() { _onAirSince = -1f; Programme = Storm; _airAt.Clear(); _airProg.Clear(); _airSince.Clear(); }

        /// <summary>One trip through the broadcast — its own length, which is a programme's.</summary>
        float BroadcastLength
        {
            get
            {
                // The clip's length wins when there is a clip. Otherwise the video's length is
                // used, but only once known and over a second. Otherwise 60 s.
                return _clip != null ? _clip.length
                     : _video != null && _video.length > 1 ? (float) _video.length : 60f;
            }
        }

        /// <summary>
        /// Where the programme must be right now: <c>(Time.time − the moment it went over) mod its length</c>.
        /// </summary>
        float LiveTime()
        {
            // The first set to ask starts the clock if nothing has started it this run.
            if (_onAirSince < 0f) { _onAirSince = Time.time; AirNote(); }
            // On air at 100 s, now 250 s, length 60 s: 150 mod 60 = 30 s into the programme.
            return Mathf.Repeat(Time.time - _onAirSince, BroadcastLength);
        }

        /// <summary>
        /// Sizes the picture to the set's front face and puts it just in front of the set and of
        /// anything close that stands in the way.
        /// </summary>
        void PlacePicture(Vector3 n)
        {
            Bounds b = _renderer.bounds;
            // The width is taken across the wall. A set facing along X spans Z.
            float wallW = Mathf.Abs(n.x) > 0.5f ? b.size.z : b.size.x;
            float wallH = b.size.y;
            float w = wallW * 0.96f;
            // 16:9 picture, capped at 96% of the set's height
            float h = w * 9f / 16f;
            // A 1.2 m wide set gives 1.152 × 0.648 m. If the set is only 0.6 m tall, h is capped
            // at 0.576 m and w becomes 1.024 m.
            if (h > wallH * 0.96f) { h = wallH * 0.96f; w = h * 16f / 9f; }
            // Half the set's depth along the normal plus 1 cm puts the picture just off its front
            // face.
            float front = Mathf.Abs(Vector3.Dot(b.extents, n)) + 0.01f;
            Vector3 side = new Vector3(Mathf.Abs(n.x), 0f, Mathf.Abs(n.z));
            Vector3 up = new Vector3(side.z, 0f, side.x);
            // The probe box sits 12 cm further out, thin in depth and 80% of the set's width and
            // height. Only things right in front of the glass are caught.
            Bounds slot = new Bounds(b.center + n * (front + 0.12f), side * 0.3f + up * (wallW * 0.8f) + Vector3.up * (wallH * 0.8f));
            // a neighbour in front of the set pushes the picture out past it
            foreach (Renderer o in (transform.parent != null ? transform.parent : transform).GetComponentsInChildren<Renderer>())
            {
                if (o == _renderer || !o.enabled || o.transform == _picture) continue;
                if (!o.bounds.Intersects(slot)) continue;
                float dep = Vector3.Dot(o.bounds.center - b.center, n) + Mathf.Abs(Vector3.Dot(o.bounds.extents, n));
                // Only a neighbour whose front lies beyond the current front and less than
                // HardSlip (0.35 m) from the set's middle pushes the picture out. Anything deeper
                // is left alone.
                if (dep > front - 0.01f && dep < SwingScreen.HardSlip) front = dep + 0.01f;
            }
            Vector3 center = b.center + n * front;
            _picture.SetPositionAndRotation(center, Quaternion.LookRotation(-n, Vector3.up));
            // a quad is one metre, so divide out the parent's scale
            Vector3 ls = _picture.parent != null ? _picture.parent.lossyScale : Vector3.one;
            // Sizes are worked out in metres and divided by the parent's scale, with a floor of
            // 1e-4 so a zero scale cannot divide by zero.
            _picture.localScale = new Vector3(w / Mathf.Max(1e-4f, Mathf.Abs(ls.x)), h / Mathf.Max(1e-4f, Mathf.Abs(ls.y)), 1f);
            Debug.Log(string.Format("[SWING] TV · picture {0:0.00} x {1:0.00} m on {2}, {3:0.000} m out from its middle", w, h, name, Vector3.Dot(center - b.center, n)));
            PlaceBand(center, n, w, h);
        }

        /// <summary>
        /// The scrolling band: a dark strip low on the picture with the news lines in it, one at a time.
        /// </summary>
        float _bandAt, _bandW, _bandH;
        int _bandLine;
        List<string> _bandLines;

        void PlaceBand(Vector3 front, Vector3 n, float w, float h)
        {
            if (_band == null)
            {
                _band = new GameObject("TvBand").transform;
                _band.SetParent(transform.parent, true);
                // a near-black strip with a faint red glow
                if (_bandMat == null)
                {
                    _bandMat = new Material(Shader.Find("Standard")) { name = "TvBand", color = Color.black };
                    _bandMat.EnableKeyword("_EMISSION");
                    _bandMat.SetColor("_EmissionColor", new Color(0.32f, 0.03f, 0.04f));
                }
                GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name = "TvBandStrip";
                Object.Destroy(quad.GetComponent<Collider>());
                MeshRenderer strip = quad.GetComponent<MeshRenderer>();
                strip.sharedMaterial = _bandMat;
                strip.shadowCastingMode = ShadowCastingMode.Off;
                strip.receiveShadows = false;
                quad.transform.SetParent(_band, false);
                GameObject textGO = new GameObject("TvBandText");
                textGO.transform.SetParent(_band, false);
                // in front of the strip
                textGO.transform.localPosition = new Vector3(0f, 0f, -0.004f);
                _bandText = textGO.AddComponent<TextMesh>();
                // The built-in font, font material and change handler are shared across all sets
                // and made once.
                if (_bandFont == null) _bandFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (_bandTextMat == null && _bandFont != null)
                {
                    Shader labelShader = Shader.Find("Swing/Label3D");
                    if (labelShader == null) labelShader = Shader.Find("GUI/3D Text Shader");
                    _bandTextMat = labelShader != null
                        ? new Material(labelShader) { name = "TvBand text" }
                        : _bandFont.material;
                    if (labelShader != null) _bandTextMat.mainTexture = _bandFont.material.mainTexture;
                    // When the font atlas is rebuilt, the shared text material is pointed at the
                    // new texture, otherwise the letters would draw from a stale atlas.
                    Font.textureRebuilt += (Font f) => {
                        if (_bandTextMat != null && f == _bandFont) _bandTextMat.mainTexture = f.material.mainTexture;
                    };
                }
                _bandText.font = _bandFont;
                _bandText.fontSize = 96;
                _bandText.fontStyle = FontStyle.Bold;
                _bandText.anchor = TextAnchor.MiddleCenter;
                _bandText.alignment = TextAlignment.Center;
                _bandText.color = new Color(1f, 0.97f, 0.9f);    // warm white: the words, not the trim
                _bandTextR = textGO.GetComponent<MeshRenderer>();
                _bandTextR.sharedMaterial = _bandTextMat;
                _bandTextR.shadowCastingMode = ShadowCastingMode.Off;
                _bandTextR.receiveShadows = false;
            }
            _bandW = w;           // one strip spanning the picture
            // The strip is 13% of the picture's height, and its centre sits 37% of the height
            // below the middle. Its bottom edge is therefore 43.5% down, inside the picture.
            _bandH = h * 0.13f;
            // low on the picture, just in front of it
            _band.SetPositionAndRotation(front + n * 0.006f + Vector3.down * (h * 0.37f), Quaternion.LookRotation(-n, Vector3.up));
            Vector3 ls = _band.parent != null ? _band.parent.lossyScale : Vector3.one;
            // Cancels the parent's scale so the strip's child scale below is in plain metres.
            _band.localScale = new Vector3(1f / Mathf.Max(1e-4f, Mathf.Abs(ls.x)), 1f / Mathf.Max(1e-4f, Mathf.Abs(ls.y)), 1f / Mathf.Max(1e-4f, Mathf.Abs(ls.z)));
            // Child 0 is the strip quad, the first child made above.
            _band.GetChild(0).localScale = new Vector3(_bandW, _bandH, 1f);
            _bandLines = null;                              // the programme can change between sets
        }

        void TickBand()
        {
            if (_band == null) return;
            bool show = _broadcasting && SwingNewsLine.OnAir;
            if (_band.gameObject.activeSelf != show) _band.gameObject.SetActive(show);
            // The empty list is recorded so a replay shows the band gone from here on.
            if (!show) { _bandLines = null; BandNote(null); return; }
            // A fresh line list starts at its first line at once.
            if (_bandLines == null) { _bandLines = SwingNewsLine.Lines(); _bandAt = 0f; _bandLine = -1; }
            if (_bandLines.Count == 0 || Time.unscaledTime < _bandAt) return;
            _bandAt = Time.unscaledTime + 5.5f;
            // Wraps back to the first line after the last. Each line stays up 5.5 s of real time,
            // unaffected by pause.
            _bandLine = (_bandLine + 1) % _bandLines.Count;
            BandShow(_bandLines[_bandLine]);
            BandNote(_bandText.text);
        }

        /// <summary>
        /// Shows one line, sized to the strip's height and shrunk if it would run past the strip.
        /// </summary>
        void BandShow(string line)
        {
            // Reset to 1 before the text changes, so the size below is not compounded with the
            // previous line's shrink.
            _bandText.characterSize = 1f;
            _bandText.text = line;
            _bandText.characterSize = _bandH * 0.62f * 0.1f;
            Bounds tb = _bandTextR.bounds;          // measured, not counted — line sets differ
            // The strip may lie along X or Z depending on the wall, so the wider of the two is its
            // width.
            float tw = Mathf.Max(tb.size.x, tb.size.z);
            // Scaled down to fit 95% of the strip. A line measuring 1.4 m on a 1.0 m strip is
            // shrunk to 0.95/1.4 ≈ 0.68 of its size.
            if (tw > _bandW * 0.95f) _bandText.characterSize *= _bandW * 0.95f / tw;
        }

        /// <summary>The set stopped being powered.</summary>
        void Dead() { On = false; OnNote(); StopBroadcast(); _lightK = 0f;
            if (_light != null) { _light.intensity = 0f; _light.enabled = false; }
            if (_cast != null)  { _cast.intensity = 0f;  _cast.enabled = false; } }

        void OnDestroy()
        {
            if (_picture != null) Object.Destroy(_picture.gameObject);
            if (_band != null) Object.Destroy(_band.gameObject);
            // _light and _cast hang on the wall, not on this object
            if (_light != null) Object.Destroy(_light.gameObject);
            if (_cast != null) Object.Destroy(_cast.gameObject);
        }

        /// <summary>Change the programme the broadcast is now onto, without ending the broadcast.</summary>
        void Tune() { Tune(Programme); }

        /// <summary>
        /// Tune to a named programme — its video and, where the set plays a separate clip, its sound.
        /// </summary>
        void Tune(string programme)
        {
            _tuned = programme;
            if (_video == null) return;
            _video.Stop();
            _video.url = Application.streamingAssetsPath + "/TV/" + programme + ".mp4";
            string name = "VO/" + programme + "_broadcast";
            AudioClip loaded = Resources.Load<AudioClip>(name);
            if (loaded == null) Debug.LogWarning("[SWING] TV · NEWS 6's '" + programme + "' has no sound of its own (" + name + ")");
            // The clip is replaced only when the set already plays a separate clip. A set using
            // the video's own track keeps doing so.
            if (_sound != null && _video.audioOutputMode == VideoAudioOutputMode.None)
            {
                _sound.Stop();
                _clip = loaded;
                _sound.clip = loaded;
            }
            _drift = 0f;
        }

        /// <summary>Change programme. Picture and voice go with it.</summary>
        void Retune()
        {
            if (_video == null) return;
            Tune();
            _video.Play();
            // The voice restarts at 0 along with the shared clock, which Air has just reset.
            if (_clip != null && _sound != null) { _sound.time = 0f; _sound.Play(); }
        }

        /// <summary>
        /// Stands down — its picture, its voice and its scrolling lines all stop.
        /// </summary>
        void StopBroadcast()
        {
            if (!_broadcasting) return;
            _broadcasting = false;
            _seeking = false;
            // Paused rather than stopped, so the prepared video can resume quickly.
            if (_video != null) _video.Pause();
            if (_clip != null && _sound != null) _sound.Stop();
            if (_picture != null) _picture.gameObject.SetActive(false);
            if (_band != null) _band.gameObject.SetActive(false);
            BandNote(null);
        }

        void TickBroadcast()
        {
            TickBand();
            // the seek landed: the voice joins
            if (_seeking)
            {
                float d = (float) _video.time - _seekTo;
                // The seek has landed once the picture is 30 ms to 1 s past the target. After
                // SeekLongest (2 s) the voice joins anyway, so it is never left silent.
                if (d > 0.03f && d < 1f || Time.unscaledTime > _seekUntil)
                    SoundJoins(_video);
            }
            // paused while the game is paused
            bool held = Time.timeScale < 0.01f;
            if (held && !_held) { _video.Pause(); if (_clip != null) _sound.Pause(); _held = true; }
            else if (!held && _held) { _video.Play(); if (_clip != null) _sound.UnPause(); _held = false; }
            // the voice keeps time; the picture eases its speed toward it
            if (_clip != null && !held && _video.isPlaying && _sound.isPlaying)
            {
                float drift = _sound.time - (float) _video.time;
                // A gap of nearly a whole clip length is the two sides wrapping on different
                // frames. It is treated as no drift.
                if (Mathf.Abs(drift) > _clip.length - 1f) drift = 0f;   // a loop's wrap, not drift
                const float DriftCutoffHz = 3f;
                // One-pole smoothing with a 3 Hz cutoff. At 60 fps each frame moves about 5% of
                // the way toward the new reading.
                _drift = Mathf.Lerp(_drift, drift, 1f - Mathf.Exp(-Time.unscaledDeltaTime * DriftCutoffHz));
                // The raw drift is tested here, not the smoothed one, so a sudden jump past 0.35 s
                // snaps the voice to the picture at once.
                if (Mathf.Abs(drift) > HardSlip)             // too far out to bend back smoothly
                {
                    _sound.time = Mathf.Repeat((float) _video.time, _clip.length);
                    _drift = 0f;
                    _resyncs++;
                }
                // Picture speed is 1 + 0.9 × drift, held within ±6%. A voice 50 ms ahead runs the
                // picture at 1.045.
                _video.playbackSpeed = Mathf.Clamp(1f + _drift * 0.9f, 0.94f, 1.06f);
                if (_syncLogAt > 0f && Time.unscaledTime > _syncLogAt)
                {
                    _syncLogAt = -1f;
                    Debug.Log(string.Format("[SWING] TV · picture {0:0} ms off the sound now (speed {1:0.000}); put straight {2}x", -_drift * 1000f, _video.playbackSpeed, _resyncs));
                }
            }
            // the picture's own average colour, read back from its smallest mip, lights the room
            if (SystemInfo.supportsAsyncGPUReadback && _rt != null && !_reading && Time.unscaledTime >= _readAt)
            {
                _reading = true;
                // At most ten readbacks a second, and never more than one in flight.
                _readAt = Time.unscaledTime + 0.1f;
                AsyncGPUReadback.Request(_rt, Mathf.Max(0, _rt.mipmapCount - 1), TextureFormat.RGBA32,
                    r =>
                    {
                        _reading = false;
                        // The set may have been destroyed before the readback returned.
                        if (r.hasError || this == null) return;
                        NativeArray<Color32> px = r.GetData<Color32>();
                        // The smallest mip is one pixel, so its value is the picture's average
                        // colour.
                        if (px.Length > 0) _picCol = px[0];
                    });
            }
            // Eased toward the read colour at a 9/s rate, so cuts in the programme do not make the
            // room flash.
            _glow = Color.Lerp(_glow, _picCol, 1f - Mathf.Exp(-Time.unscaledDeltaTime * 9f));
            if (_light != null)
            {
                // Rec. 709 luma weights.
                float lum = 0.2126f * _glow.r + 0.7152f * _glow.g + 0.0722f * _glow.b;
                float peak = Mathf.Max(_glow.r, Mathf.Max(_glow.g, _glow.b));
                // Dividing by the peak keeps only the hue; brightness comes from lum. Near black
                // (peak ≤ 0.02) falls back to white so nothing is divided by almost zero.
                Color hue = peak > 0.02f ? new Color(_glow.r / peak, _glow.g / peak, _glow.b / peak) : Color.white;
                _light.color = Color.Lerp(Color.white, hue, 0.85f);
                // Luma 0.5 gives 0.8 after the ×1.6, so bright is 1.32. Anything at 0.625 or above
                // is capped at 1.6.
                float bright = Mathf.Lerp(0.2f, 1.6f, Mathf.Clamp01(lum * 1.6f));
                // Until the fade reaches full, the fade in Update owns the point light's
                // intensity.
                if (_lightK >= 0.999f) _light.intensity = 0.4f * bright;   // the fade's job until it lands
                if (_cast != null) { _cast.color = _light.color; _cast.intensity = 1.6f * bright * _lightK; }
            }
        }

        /// <summary>
        /// Records each switch on or off, keeping a short history for replays.
        /// </summary>
        void OnNote()
        {
            int n = _onAt.Count;
            // Only changes are recorded, and the first entry is only ever a switch on. A missing
            // history therefore reads as off.
            if (n > 0 ? _onWas[n - 1] == On : !On) return;
            float now = Time.time;
            if (n > 2 && _onAt[1] < now - 200f) { _onAt.RemoveAt(0); _onWas.RemoveAt(0); }
            _onAt.Add(now);
            _onWas.Add(On);
        }

        /// <summary>The scrolling line, same rule as <see cref="OnNote"/> — null means none.</summary>
        void BandNote(string line)
        {
            int n = _bandWhen.Count;
            // The first entry is never null, so an empty history means no line.
            if (n > 0 ? _bandWas[n - 1] == line : line == null) return;
            float now = Time.time;
            // Unlike the other histories this trims as many entries as needed. It always keeps
            // two, and the oldest kept one covers the time 200 s back.
            while (_bandWhen.Count > 2 && _bandWhen[1] < now - 200f) { _bandWhen.RemoveAt(0); _bandWas.RemoveAt(0); }
            _bandWhen.Add(now);
            _bandWas.Add(line);
        }

        /// <summary>
        /// During a replay: show the set as it was at the replayed time — on or off, the programme
        /// it carried and the line in its band — with its sound muted.
        /// </summary>
        void PoseTick()
        {
            float at = SwingReplay.PoseTime;
            if (!_posed)
            {
                _posed = true;
                _posedShown = -1;
                _poseSeekAt = 0f;
                _seeking = false;
                if (_sound != null)
                {
                    if (_sound.isPlaying) _sound.Pause();
                    // The mute state from before the replay is kept so PoseEnd can restore it.
                    _mute0 = _sound.mute;
                    _sound.mute = true;
                }
                _clipLive = _clip;
                if (_video != null) _ref0 = _video.timeReference;
            }
            bool wasOn = false;
            // Entries are in time order, so the last one at or before the replayed time gives the
            // state. Before the first entry the set was off.
            for (int i = 0; i < _onAt.Count && _onAt[i] <= at; i++) wasOn = _onWas[i];
            int shown = wasOn ? 1 : 0;
            // Visibility changes only when the on/off state changes, not every frame.
            if (shown != _posedShown)
            {
                _posedShown = shown;
                if (_video != null)
                {
                    if (_picture != null) _picture.gameObject.SetActive(wasOn);
                    if (!wasOn) _video.Pause();
                }
                else if (_renderer != null && _on != null)
                    _renderer.sharedMaterial = wasOn ? _on : _off;
            }
            if (wasOn && _video != null)
            {
                string prog = Programme;
                float since = _onAirSince;
                // Starts from the current programme and air time and takes the last history entry
                // at or before the replayed time.
                for (int i = 0; i < _airAt.Count && _airAt[i] <= at; i++)
                {
                    prog = _airProg[i];
                    since = _airSince[i];
                }
                if (_tuned != prog) Tune(prog);
                // Same wrap as LiveTime, but measured at the replayed time.
                FollowPose(_video, Mathf.Repeat(at - since, BroadcastLength), ref _poseSeekAt);
            }
            if (_band != null && _bandText != null)
            {
                string line = null;
                if (wasOn)
                    for (int i = 0; i < _bandWhen.Count && _bandWhen[i] <= at; i++) line = _bandWas[i];
                if (_band.gameObject.activeSelf != (line != null)) _band.gameObject.SetActive(line != null);
                if (line != null && _bandText.text != line) BandShow(line);
            }
        }

        /// <summary>
        /// The replay is over: back to the live broadcast, or off.
        /// </summary>
        void PoseEnd()
        {
            _posed = false;
            if (_sound != null) _sound.mute = _mute0;
            bool live = On && _broadcasting;
            if (_video != null)
            {
                // Hands the video back to its own clock and normal speed after the replay drove it
                // externally.
                _video.timeReference = _ref0;
                _video.playbackSpeed = 1f;
                // Puts back the clip that was live before the replay, in case the replay retuned
                // to another programme.
                _clip = _clipLive;
                if (_tuned != Programme) Tune();
                if (_picture != null) _picture.gameObject.SetActive(live);
                if (live)
                {
                    float t = LiveTime();
                    if (_clip != null && _sound != null) _sound.Stop();
                    if (_video.isPrepared && _clip != null && _sound != null)
                    {
                        _seekTo = t;
                        _seekUntil = Time.unscaledTime + SeekLongest;
                        _seeking = true;
                    }
                    _video.time = t;
                    _video.Play();
                    _held = false;
                }
                else
                {
                    _video.Pause();
                    if (_clip != null && _sound != null) _sound.Stop();
                }
            }
            else if (_renderer != null && _on != null)
                _renderer.sharedMaterial = On ? _on : _off;
            if (_band != null && _bandText != null)
            {
                int n = _bandWas.Count;
                // The last line recorded is the one that was showing when the replay began.
                string line = live && n > 0 ? _bandWas[n - 1] : null;
                _band.gameObject.SetActive(line != null);
                if (line != null && _bandText.text != line) BandShow(line);
            }
        }

        /// <summary>
        /// Drives a video to a wanted time from outside, seeking only when it is too far off and
        /// not more often than every <see cref="HardSlip"/> seconds.
        /// </summary>
        internal static void FollowPose(VideoPlayer vp, float want, ref float seekAt)
        {
            if (vp == null) return;
            // The video follows the given time as its clock, so small gaps close without seeking.
            if (vp.timeReference != VideoTimeReference.ExternalTime) vp.timeReference = VideoTimeReference.ExternalTime;
            vp.externalReferenceTime = want;
            if (!vp.isPlaying) vp.Play();
            if (!vp.isPrepared) return;
            float off = want - (float)vp.time;
            float now = Time.unscaledTime;
            // A hard seek happens only when the picture is over 0.12 s ahead or over 1 s behind.
            // At most one seek happens every HardSlip (0.35) s, so seeks cannot pile up.
            if ((off < -0.12f || off > 1f) && now >= seekAt)
            {
                vp.time = want;
                seekAt = now + HardSlip;
            }
        }

        /// <summary>A new made-up scene: a base colour, an accent, and four drifting blobs.</summary>
        void NewScene()
        {
            float hue = Random.value;
            _base = Color.HSVToRGB(hue, Random.Range(0.25f, 0.6f), Random.Range(0.15f, 0.4f));
            // The accent's hue is 0.3 to 0.7 of the wheel away from the base, so the two always
            // contrast.
            _accent = Color.HSVToRGB((hue + Random.Range(0.3f, 0.7f)) % 1f, Random.Range(0.4f, 0.9f), Random.Range(0.6f, 1f));
            for (int i = 0; i < _blob.Length; i++)
            {
                _blob[i] = new Vector2(Random.value * W, Random.value * H);
                _blobV[i] = new Vector2(Random.Range(-6f, 6f), Random.Range(-3f, 3f));
                _blobR[i] = Random.Range(5f, 14f);
                _blobC[i] = Color.Lerp(_accent, Color.HSVToRGB(Random.value, 0.5f, 0.9f), Random.value * 0.7f);
            }
        }

        /// <summary>
        /// Paints the made-up picture, twelve frames a second.
        /// </summary>
        void TickPicture()
        {
            const float Interval = 1f / 12f;
            if (Time.time < _nextFrame) return;
            _nextFrame = Time.time + Interval;
            if (Time.time > _sceneEnd)          // a new scene every few seconds
            {
                NewScene();
                _sceneEnd = Time.time + Random.Range(2.5f, 7f);
            }

            // Drift the blobs.
            float step = Interval;
            for (int i = 0; i < _blob.Length; i++)
            {
                _blob[i] += _blobV[i] * step;
                // Blobs wrap sideways only once fully off the picture, by their radius, so they
                // slide out and back in.
                if (_blob[i].x < -_blobR[i]) _blob[i].x += W + _blobR[i] * 2;
                if (_blob[i].x > W + _blobR[i]) _blob[i].x -= W + _blobR[i] * 2;
                // Vertically they bounce at the edges, keeping the velocity's sign flipped until
                // they return inside.
                if (_blob[i].y < 0 || _blob[i].y > H) _blobV[i].y = -_blobV[i].y;
            }

            // A slow flicker across the whole thing.
            float flicker = 0.9f + 0.1f * Mathf.PerlinNoise(Time.time * 7f, 0.3f);

            for (int y = 0; y < H; y++)
            {
                // The rows darken by up to 30% at top and bottom, and the columns by up to 20% at
                // the sides.
                float vig = 1f - Mathf.Abs(y / (float)H - 0.5f) * 0.6f;
                for (int x = 0; x < W; x++)
                {
                    // Vignette the edges a little — it is a small, dim screen.
                    float vx = 1f - Mathf.Abs(x / (float)W - 0.5f) * 0.4f;
                    Color c = _base * (vx * vig);

                    for (int i = 0; i < _blob.Length; i++)
                    {
                        float dx = x - _blob[i].x, dy = y - _blob[i].y;
                        float d = _blobR[i] * _blobR[i];
                        // Falls from 1 at the blob's centre to 0 at its radius. Squaring it gives
                        // a soft edge, and overlapping blobs add up.
                        float g = 1f - (dx * dx + dy * dy) / d;
                        if (g > 0f) c += _blobC[i] * (g * g * 0.9f);
                    }
                    c *= flicker;
                    _px[y * W + x] = new Color32(
                        (byte) Mathf.Clamp(c.r * 255f, 0f, 235f),
                        (byte) Mathf.Clamp(c.g * 255f, 0f, 235f),
                        (byte) Mathf.Clamp(c.b * 255f, 0f, 235f),
                        255);
                }
            }
            _tex.SetPixels32(_px);
            _tex.Apply(false);

            // The light it casts is tinted the way the screen is.
            if (_light != null)
                _light.color = Color.Lerp(_base, _accent, 0.35f) * 1.4f + new Color(0.1f, 0.12f, 0.16f);
            // The spot gets the same colour as the point light.
            if (_cast != null && _light != null) _cast.color = _light.color;
        }
    }
}
