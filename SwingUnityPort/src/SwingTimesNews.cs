/*
 * Runs an occasional broadcast across a few of the Times Square signage boards and mixes its sound
 * from several delayed speakers. Pick scores the boards SwingSignage reports, and BuildMesh lays
 * one dynamic mesh over the chosen ones. A state machine driven from Update moves Idle → Preparing
 * → Hush → Live and back to Idle through Release, while Relay lets other code put any texture on
 * the same mesh instead. In Live, Run keeps a broadcast clock _t, nudges the video and each
 * AudioSource toward it, and sets every volume from distance. TapeNote keeps a log of what was on
 * screen in _aired, and during an in-session replay PoseNews reads that log back on a separate
 * video player instead of stepping the broadcast.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;

namespace Swing.UnityPort
{
    /// <summary>
    /// NEWS 6 on the Times Square billboards. While he is near the square, now and then the widest
    /// lit screens there go black and then all carry the same broadcast. The picture is one mesh
    /// laid just proud of the boards. The sound comes from a speaker at every screen plus two off
    /// the far wall, each late by its own distance, so the square sounds like one broadcast heard
    /// from many places.
    ///
    /// Other code can hand the same screens any picture through Relay, and a replay shows what
    /// was on the screens at the moment it poses.
    /// </summary>
    public sealed class SwingTimesNews : MonoBehaviour
    {
        /// <summary>
        /// U scales the fixed square coordinates into world units: the square's point (0,0,-950)
        /// and the 570 wall offset are divided by it, and a world position is multiplied by it
        /// before the tower test in Run.
        /// </summary>
        private const float U = 6.76f;
        /// <summary>
        /// At most six screens are chosen, and the voice arrays hold one speaker per screen plus
        /// Bounces wall reflections, so MaxVoices must stay at least MaxScreens + Bounces.
        /// </summary>
        private const int MaxScreens = 6;
        private const int Bounces = 2;
        private const int MaxVoices = 8;
        /// <summary>
        /// OnEnable destroys any object already carrying this name before this instance builds its
        /// own holder.
        /// </summary>
        private const string HolderName = "Times Square News";
        /// <summary>
        /// Flat distances from _centre: within NearMetres the idle check may start a broadcast, and
        /// beyond FarMetres a preparing or live one is dropped.
        /// </summary>
        private const float NearMetres = 240f;
        private const float FarMetres = 420f;
        /// <summary>
        /// Seconds on the scaled clock before the first broadcast after he arrives; GapMin..GapMax
        /// is the wait after one ends or fails to prepare.
        /// </summary>
        private const float FirstMin = 25f;
        private const float FirstMax = 50f;
        private const float GapMin = 180f;
        private const float GapMax = 420f;
        /// <summary>
        /// HushSeconds is how long the screens stay black before the picture starts; FadeSeconds is
        /// the length of a picture fade in or out.
        /// </summary>
        private const float HushSeconds = 0.7f;
        private const float FadeSeconds = 0.35f;
        /// <summary>
        /// Brightness ceilings for a broadcast and for a relayed picture, each multiplied by the
        /// signage material's alpha.
        /// </summary>
        private const float PictureGain = 0.8f;
        private const float RelayGain = 0.5f;
        /// <summary>
        /// Constants for Run and Gain: the speed of sound for delays, full level within FullMetres,
        /// a smooth fade from FadeFrom down to silence at SilentMetres, and SumCeiling caps the
        /// square root of the summed squared gains.
        /// </summary>
        private const float SoundSpeed = 343f;
        private const float FullMetres = 28f;
        private const float FadeFrom = 200f;
        private const float SilentMetres = 380f;
        private const float SumCeiling = 1.4f;
        /// <summary>
        /// BounceGain is the fixed level of each wall reflection, MaxBend caps the pitch nudge, and
        /// HardSlip is the drift in seconds beyond which video or voice is seeked instead of bent.
        /// </summary>
        private const float BounceGain = 0.42f;
        private const float MaxBend = 0.06f;
        private const float HardSlip = 0.6f;

        /// <summary>
        /// Programmes tried in turn outside the story; Programme skips any whose file is missing.
        /// </summary>
        private static readonly string[] Reel = { "news_storm", "news_dawn_hero", "news_dawn_villain" };
        /// <summary>
        /// Static scratch list for Pick, cleared at the start of every pass.
        /// </summary>
        private static readonly List<Screen> _cands = new List<Screen>(256);
        /// <summary>
        /// The enabled instance, set in OnEnable and cleared in OnDisable; Relay and Lit go through
        /// it and do nothing without it.
        /// </summary>
        private static SwingTimesNews _it;

        /// <summary>
        /// Only the first _count entries of _screens are valid; _centre is their mean at ground
        /// level, or the square's point before any pick.
        /// </summary>
        private int _count;
        private Vector3 _centre;
        private State _state;
        private Transform _player;
        /// <summary>
        /// _idleAt, _stateAt and _checkAt run on the unscaled clock, while _nextAt, the time of the
        /// next broadcast, runs on the scaled Time.time.
        /// </summary>
        private float _idleAt;
        private float _nextAt;
        private float _stateAt;
        private float _checkAt;
        /// <summary>
        /// _wasNear records that he was already near at the last idle check, so the first-broadcast
        /// delay is set only on arrival.
        /// </summary>
        private bool _wasNear;
        /// <summary>
        /// _dead stops all further broadcasts for this instance's life; _saidNone keeps the
        /// no-broadcast log to one line.
        /// </summary>
        private bool _dead;
        private bool _saidNone;
        /// <summary>
        /// _reel is the next Reel index to try; _fails counts broadcasts whose picture never got
        /// ready in time.
        /// </summary>
        private int _reel;
        private int _fails;

        /// <summary>
        /// The holder carries the mesh, its renderer and the eight speaker children and lives until
        /// OnDisable; the material, render texture, video player and clip below are made per
        /// broadcast and freed by Release.
        /// </summary>
        private GameObject _holder;
        private MeshRenderer _renderer;
        private Mesh _mesh;
        private Material _mat;
        private RenderTexture _rt;
        private VideoPlayer _video;
        private AudioClip _clip;
        /// <summary>
        /// _error is set by the video player's error event and read at the top of Run.
        /// </summary>
        private string _programme;
        private string _error;
        /// <summary>
        /// _t is the broadcast clock in seconds since Live began; _length is when the broadcast's
        /// content ends.
        /// </summary>
        private float _t;
        private float _length;
        /// <summary>
        /// _pic is the 0..1 picture fade, _kSet the brightness last written to the material, and
        /// _fade the close-down fade applied to the sound.
        /// </summary>
        private float _pic;
        private float _kSet;
        private float _fade;
        /// <summary>
        /// _held means picture and voices are paused, _ending that the clock has passed the end,
        /// _closing that a close-down was asked for, and _pictureOff that the video was stopped
        /// after fading out.
        /// </summary>
        private bool _held;
        private bool _ending;
        private bool _closing;
        private bool _pictureOff;
        /// <summary>
        /// Count of voice slots in use, _count plus Bounces.
        /// </summary>
        private int _voices;

        /// <summary>
        /// Replay posing state: a second video player with its own render texture and material,
        /// used only while a replay poses, and the programme it has loaded.
        /// </summary>
        private bool _posed;
        private GameObject _pvGo;
        private VideoPlayer _pv;
        private RenderTexture _prt;
        private Material _pmat;
        private string _pvProg;
        /// <summary>
        /// Passed by reference to SwingScreen.FollowPose and reset to zero whenever a pose begins.
        /// </summary>
        private float _pseekAt;

        /// <summary>
        /// _showing[i] tells whether screen i is on the mesh now; a screen dropped during a
        /// broadcast stays off until a fresh build.
        /// </summary>
        private readonly Screen[] _screens = new Screen[MaxScreens];
        private readonly bool[] _showing = new bool[MaxScreens];
        /// <summary>
        /// Per-side counts while Pick chooses, indexed by Screen.side.
        /// </summary>
        private readonly int[] _perSide = new int[4];
        /// <summary>
        /// SwingSignage.Built at the last Pick; -1 forces a pick on first use, and any other
        /// mismatch means the signage was rebuilt.
        /// </summary>
        private int _picked = -1;
        /// <summary>
        /// Buffers reused by BuildMesh and Quad on every rebuild.
        /// </summary>
        private readonly List<Vector3> _verts = new List<Vector3>(48);
        private readonly List<Vector2> _uvs = new List<Vector2>(48);
        private readonly List<Color32> _cols = new List<Color32>(48);
        private readonly List<int> _tris = new List<int>(72);
        /// <summary>
        /// SwingSignage.TileStamp of each screen at the last build; Retile rebuilds when one
        /// differs.
        /// </summary>
        private readonly int[] _tileStamp = new int[MaxScreens];
        /// <summary>
        /// The signage material's alpha, refreshed every quarter second while running.
        /// </summary>
        private float _lookAlpha = 1f;
        /// <summary>
        /// _duck eases toward _duckWant at two units a second; _level is the effects volume with
        /// its trim applied.
        /// </summary>
        private float _duck = 1f;
        private float _duckWant = 1f;
        private float _level = 1f;
        /// <summary>
        /// Per voice slot: the AudioSource, its position, extra path length added to the listener
        /// distance, its fixed gain, this frame's computed gain, and whether it has been started
        /// this broadcast.
        /// </summary>
        private readonly AudioSource[] _voice = new AudioSource[MaxVoices];
        private readonly Vector3[] _voiceAt = new Vector3[MaxVoices];
        private readonly float[] _voiceExtra = new float[MaxVoices];
        private readonly float[] _voiceGain = new float[MaxVoices];
        private readonly float[] _voiceG = new float[MaxVoices];
        private readonly bool[] _voiceOn = new bool[MaxVoices];
        /// <summary>
        /// Log of what was on air for the replay, appended in time order and trimmed by Air to
        /// roughly the last 200 seconds.
        /// </summary>
        private readonly List<AirKey> _aired = new List<AirKey>(256);

        private static bool Web
        {
            get { return Application.platform == RuntimePlatform.WebGLPlayer; }
        }

        /// <summary>
        /// On WebGL no file check is made and every programme counts as present; elsewhere the .mp4
        /// must exist under StreamingAssets/TV.
        /// </summary>
        private static bool Has(string programme)
        {
            return Web || System.IO.File.Exists(Application.streamingAssetsPath + "/TV/" + programme + ".mp4");
        }

        // --- The relay ----------------------------------------------------------------------

        /// <summary>
        /// Puts a picture on the square's screens, or takes it off again with null.
        /// </summary>
        public static bool Relay(Texture picture)
        {
            // Without an enabled instance nothing can be shown.
            if (_it == null)
            {
                return false;
            }

            // Null takes the relay off only if a relay is what is showing; a running broadcast or
            // an idle square is left alone and true is still returned.
            if (picture == null)
            {
                if (_it._state != State.Relay)
                {
                    return true;
                }

                // Release returns to Idle, and the next broadcast is scheduled 25 to 50 seconds
                // on.
                _it.Release();
                _it._nextAt = Time.time + Random.Range(FirstMin, FirstMax);
                Debug.Log("[SWING] times square · the relay is off");
                return true;
            }

            // A non-null picture returns RelayOn's result: false if fewer than two screens can
            // carry it or no material can be made.
            return _it.RelayOn(picture);
        }

        /// <summary>
        /// The screens showing something right now, as centres and normals; the count.
        /// </summary>
        public static int Lit(List<Vector3> centres, List<Vector3> normals)
        {
            centres.Clear();
            normals.Clear();
            // Nothing counts as lit while idle or preparing; in Hush the screens count even though
            // they are still black.
            if (_it == null || _it._state == State.Idle || _it._state == State.Preparing)
            {
                return 0;
            }

            for (int index = 0; index < _it._count; index++)
            {
                if (_it._showing[index])
                {
                    centres.Add(_it._screens[index].centre);
                    normals.Add(_it._screens[index].normal);
                }
            }
            return centres.Count;
        }

        /// <summary>
        /// Replaces whatever is showing with the given texture: any broadcast or earlier relay is
        /// released, every chosen screen whose board is lit is laid fresh, and a new material copy
        /// takes the picture, starting black. It stays in Relay until Relay(null) or OnDisable,
        /// with RelayStep fading it in. Unlike a broadcast, it does not test distance, Allowed or
        /// _dead.
        /// </summary>
        private bool RelayOn(Texture picture)
        {
            // Re-pick when the signage was rebuilt since the last pick.
            if (_picked != SwingSignage.Built)
            {
                Pick();
            }

            if (_count < 2)
            {
                return false;
            }

            // Releasing first frees the old material and video before new ones are made.
            if (_state != State.Idle)
            {
                Release();
            }

            EnsureHolder();
            // fresh = true lets every chosen screen whose board is lit back onto the mesh.
            if (BuildMesh(true) < 2)
            {
                return false;
            }

            Shader shader = Shader.Find("Swing/Sign");
            Material look = SwingSignage.ScreenLook;
            // The signage look is copied when present; the Swing/Sign shader is the fallback.
            if (look == null && shader == null)
            {
                return false;
            }

            _mat = look != null ? new Material(look) : new Material(shader);
            _mat.name = "Times Relay";
            _mat.mainTexture = picture;
            _mat.mainTextureOffset = Vector2.zero;
            _mat.mainTextureScale = Vector2.one;
            // Queue 3001 draws after anything in the default transparent queue 3000.
            _mat.renderQueue = 3001;
            if (_mat.HasProperty("_CullMode"))
            {
                _mat.SetFloat("_CullMode", 2f);
            }
            // Starts black; RelayStep raises it toward RelayGain times the look's alpha.
            _mat.color = new Color(0f, 0f, 0f, 1f);
            _lookAlpha = look != null ? look.color.a : 1f;
            _kSet = 0f;
            _pic = 0f;
            // Zero makes the first RelayStep check boards and alpha at once.
            _checkAt = 0f;
            _renderer.sharedMaterial = _mat;
            _renderer.enabled = true;
            _state = State.Relay;

            int lit = 0;
            for (int index = 0; index < _count; index++)
            {
                if (_showing[index])
                {
                    lit++;
                }
            }
            Debug.Log("[SWING] times square · relay on " + lit + " screens");
            return true;
        }

        /// <summary>
        /// Runs on the unscaled clock, so the relay fades in even with the game paused: every 0.25
        /// s it drops screens whose boards went out and re-reads the look's alpha, then each frame
        /// re-lays tiles if a board changed and fades the picture up over FadeSeconds. With alpha 1
        /// the final grey is 0.5.
        /// </summary>
        private void RelayStep()
        {
            float dt = Time.unscaledDeltaTime;
            float now = Time.unscaledTime;
            if (now >= _checkAt)
            {
                _checkAt = now + 0.25f;
                DropBroken();
                Material look = SwingSignage.ScreenLook;
                if (look != null)
                {
                    _lookAlpha = look.color.a;
                }
            }

            Retile();
            _pic = Mathf.MoveTowards(_pic, 1f, dt / FadeSeconds);
            float k = _pic * _lookAlpha * RelayGain;
            // The material is written only when brightness moved more than 0.002, so a settled
            // picture sets no colour each frame.
            if (Mathf.Abs(k - _kSet) > 0.002f)
            {
                _kSet = k;
                _mat.color = new Color(k, k, k, 1f);
            }
        }

        // --- Life cycle ---------------------------------------------------------------------

        private void OnEnable()
        {
            // The most recently enabled instance becomes the one Relay and Lit use.
            _it = this;
            // A holder left under the same name by an earlier instance is destroyed before this
            // one builds its own.
            GameObject stale = GameObject.Find(HolderName);
            if (stale != null)
            {
                Destroy(stale);
            }
            // Until Pick runs, the centre is the square's fixed point.
            _centre = new Vector3(0f, 0f, -950f) / U;
        }

        private void OnDisable()
        {
            if (_it == this)
            {
                _it = null;
            }
            // Frees the broadcast and any replay player, then the holder and mesh, both created in
            // code.
            Release();
            DropPose();
            if (_holder != null)
            {
                Destroy(_holder);
            }
            if (_mesh != null)
            {
                Destroy(_mesh);
            }
            _holder = null;
            _mesh = null;
            _renderer = null;
        }

        private void Update()
        {
            // During an in-session replay the screens are posed from the _aired log instead of
            // running; when the replay plays from a file this branch is skipped and the broadcast
            // steps as usual.
            if (SwingReplay.Replaying && !SwingReplay.PlayingFile)
            {
                PoseNews();
                return;
            }

            // First frame after a pose: drop the replay player and restore the live material; Run
            // then sees no pause and ends the hold the pose set.
            if (_posed)
            {
                PoseEnd();
            }

            Step();
            // Logged after stepping so the key reflects this frame's state.
            TapeNote();
        }

        private void Step()
        {
            // Idle polls at most every half second of unscaled time.
            if (_state == State.Idle)
            {
                if (Time.unscaledTime < _idleAt)
                {
                    return;
                }

                _idleAt = Time.unscaledTime + 0.5f;
                IdleLook();
                return;
            }

            if (_state == State.Relay)
            {
                RelayStep();
                return;
            }

            Run();
        }

        /// <summary>
        /// Horizontal distance, ignoring height.
        /// </summary>
        private static float Flat(Vector3 d)
        {
            return Mathf.Sqrt(d.x * d.x + d.z * d.z);
        }

        // --- What aired, for the replay ---------------------------------------------------

        private void TapeNote()
        {
            // On air means the renderer shows a material while a broadcast or relay runs; in
            // Preparing the renderer is still off, so nothing is logged until Hush.
            bool onAir = _renderer != null && _renderer.enabled && _mat != null && _state != State.Idle;
            int count = _aired.Count;
            float now = Time.time;
            // A key with k below zero marks the screens going dark; one is added only on the
            // change from on to off.
            bool lastOn = count > 0 && _aired[count - 1].k >= 0f;
            if (!onAir)
            {
                if (lastOn)
                {
                    Air(new AirKey { t = now, k = -1f });
                }
                return;
            }

            // Relay keys carry no programme; a replay can show them only while the relay is still
            // up.
            string programme = _state == State.Relay ? null : _programme;
            // Same programme within a quarter second adds no key, which bounds the log to about
            // four keys a second while on air.
            if (lastOn && _aired[count - 1].prog == programme && now - _aired[count - 1].t < 0.25f)
            {
                return;
            }

            // bt is the broadcast clock, meaningful only in Live; Hush and relay log zero.
            Air(new AirKey { t = now, bt = _state == State.Live ? _t : 0f, k = _kSet, prog = programme });
        }

        /// <summary>
        /// Appends a key after trimming: leading keys are dropped while the next key is still older
        /// than 200 s before this one, which keeps the last key before that window so a pose inside
        /// it still finds its predecessor, and always leaves at least two older keys. Example: keys
        /// at 0, 100, 250, 300 and a new one at 310 give a cutoff of 110; key 0 goes because key
        /// 100 is older, and key 100 stays because 250 is not.
        /// </summary>
        private void Air(AirKey key)
        {
            float since = key.t;
            int drop = 0;
            while (drop + 2 < _aired.Count && _aired[drop + 1].t < since - 200f)
            {
                drop++;
            }

            if (drop > 0)
            {
                _aired.RemoveRange(0, drop);
            }
            _aired.Add(key);
        }

        private void PoseNews()
        {
            // Entering a pose pauses a live broadcast and marks it held; after the pose ends, Run
            // finds no pause and resumes the video and every started voice.
            if (!_posed)
            {
                _posed = true;
                _pseekAt = 0f;
                if (_state == State.Live && !_held)
                {
                    _held = true;
                    if (_video != null)
                    {
                        _video.Pause();
                    }
                    for (int voice = 0; voice < _voices; voice++)
                    {
                        if (_voiceOn[voice] && _voice[voice] != null)
                        {
                            _voice[voice].Pause();
                        }
                    }
                }
            }

            if (_renderer == null)
            {
                return;
            }

            // Binary search for the last key at or before the pose time; keys are appended with
            // the current time, so the log is in time order.
            float at = SwingReplay.PoseTime;
            int found = -1;
            int low = 0;
            int high = _aired.Count - 1;
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                if (_aired[mid].t <= at)
                {
                    found = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            // Before the log starts or during a dark stretch, the screens are hidden.
            if (found < 0 || _aired[found].k < 0f)
            {
                if (_renderer.enabled)
                {
                    _renderer.enabled = false;
                }
                return;
            }

            AirKey key = _aired[found];
            // Without a usable next key the broadcast clock runs on from the key at real rate.
            float broadcastAt = key.bt + (at - key.t);
            float k = key.k;
            // Between two on-air keys of the same programme, clock and brightness are
            // interpolated. Example: keys at t 10 and 10.25 with bt 4 and 4.25, posed at 10.1,
            // give bt 4.1.
            if (found + 1 < _aired.Count)
            {
                AirKey next = _aired[found + 1];
                if (next.k >= 0f && next.prog == key.prog && next.t > key.t)
                {
                    float blend = Mathf.Clamp01((at - key.t) / (next.t - key.t));
                    broadcastAt = Mathf.Lerp(key.bt, next.bt, blend);
                    k = Mathf.Lerp(key.k, next.k, blend);
                }
            }

            // Relay keys can be shown only with the relay material that is up now, so the picture
            // is whatever the relay texture holds at this moment.
            if (key.prog == null)
            {
                if (_state != State.Relay || _mat == null)
                {
                    if (_renderer.enabled)
                    {
                        _renderer.enabled = false;
                    }
                    return;
                }

                _mat.color = new Color(k, k, k, 1f);
                _renderer.sharedMaterial = _mat;
                _renderer.enabled = true;
                return;
            }

            // A broadcast key needs a replay player for its programme; without a look, holder or
            // file the screens are hidden.
            if (!PosePlayer(key.prog))
            {
                if (_renderer.enabled)
                {
                    _renderer.enabled = false;
                }
                return;
            }

            _pmat.color = new Color(k, k, k, 1f);
            _renderer.sharedMaterial = _pmat;
            _renderer.enabled = true;
            // The seek target stops 0.05 s short of the clip's end once the player is prepared
            // with a length over one second, and is unbounded before that.
            float last = _pv.isPrepared && _pv.length > 1d ? (float)_pv.length - 0.05f : float.MaxValue;
            SwingScreen.FollowPose(_pv, Mathf.Clamp(broadcastAt, 0f, last), ref _pseekAt);
        }

        /// <summary>
        /// Keeps one replay player loaded for the programme asked. A different programme frees the
        /// old one and builds a black 960×540 target, a copy of the signage look and a muted
        /// VideoPlayer under the holder. Returns true once set up, before the player has finished
        /// preparing.
        /// </summary>
        private bool PosePlayer(string prog)
        {
            if (_pv != null && _pvProg == prog)
            {
                return true;
            }

            DropPose();
            Material look = SwingSignage.ScreenLook;
            if (look == null || _holder == null || !Has(prog))
            {
                return false;
            }

            _prt = new RenderTexture(960, 540, 0, RenderTextureFormat.ARGB32)
            {
                name = "TimesNews (replay)",
                useMipMap = true,
                autoGenerateMips = true,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 4,
            };
            _prt.Create();
            // The new target is cleared with the active render texture saved and put back, so it
            // reads black until the first decoded frame.
            RenderTexture active = RenderTexture.active;
            RenderTexture.active = _prt;
            GL.Clear(false, true, Color.black);
            RenderTexture.active = active;

            _pmat = new Material(look) { name = "Times News (replay)" };
            _pmat.mainTexture = _prt;
            _pmat.mainTextureOffset = Vector2.zero;
            _pmat.mainTextureScale = Vector2.one;
            _pmat.renderQueue = 3001;
            if (_pmat.HasProperty("_CullMode"))
            {
                _pmat.SetFloat("_CullMode", 2f);
            }
            _pmat.color = new Color(0f, 0f, 0f, 1f);

            _pvGo = new GameObject("Times Square News (replay)");
            _pvGo.transform.SetParent(_holder.transform, false);
            _pv = _pvGo.AddComponent<VideoPlayer>();
            _pv.playOnAwake = false;
            _pv.isLooping = false;
            _pv.skipOnDrop = true;
            _pv.source = VideoSource.Url;
            _pv.url = Application.streamingAssetsPath + "/TV/" + prog + ".mp4";
            _pv.renderMode = VideoRenderMode.RenderTexture;
            _pv.targetTexture = _prt;
            _pv.aspectRatio = VideoAspectRatio.FitInside;
            // Replay shows picture only; sound is off.
            _pv.audioOutputMode = VideoAudioOutputMode.None;
            _pv.Prepare();
            _pvProg = prog;
            return true;
        }

        /// <summary>
        /// Frees the replay player, its object, render texture and material; each step checks for
        /// null, so it may be called when nothing is loaded.
        /// </summary>
        private void DropPose()
        {
            if (_pv != null)
            {
                // The player is unhooked from its target before the render texture is released.
                _pv.Stop();
                _pv.targetTexture = null;
            }
            if (_pvGo != null)
            {
                Destroy(_pvGo);
            }
            if (_prt != null)
            {
                _prt.Release();
                Destroy(_prt);
            }
            if (_pmat != null)
            {
                Destroy(_pmat);
            }
            _pv = null;
            _pvGo = null;
            _prt = null;
            _pmat = null;
            _pvProg = null;
        }

        /// <summary>
        /// Leaves a pose: frees the replay player and puts the live material back, shown only where
        /// the live state would show it, so a preparing broadcast stays hidden; brightness returns
        /// to _kSet, the last value written live.
        /// </summary>
        private void PoseEnd()
        {
            _posed = false;
            DropPose();
            if (_renderer == null)
            {
                return;
            }

            bool show = _mat != null &&
                        (_state == State.Relay || (_state == State.Hush || _state == State.Live) && !_pictureOff);
            _renderer.sharedMaterial = _mat;
            _renderer.enabled = show;
            if (_mat != null)
            {
                _mat.color = new Color(_kSet, _kSet, _kSet, 1f);
            }
        }

        // --- When it may play -------------------------------------------------------------

        private static bool Allowed()
        {
            // Any of these running modes or scenes blocks a broadcast from starting and closes one
            // already playing.
            return !SwingCutscene.Playing && !SwingArmyQuiet.IsOff && !SwingArmy.Active && !SwingHomeScreen.Active &&
                   !SwingStoryOpening.Up && !SwingDirector.On && !SwingCharacterEditor.Active && !SwingStoreFire.Running &&
                   !SwingStoryDam.Running && !SwingRangeMission.Running && !SwingTutorial.Running &&
                   !SwingSpace.InSpace && !SwingSpace.SpaceMap;
        }

        /// <summary>
        /// Decides, twice a second while idle, whether to start a broadcast: he must be within
        /// NearMetres of the centre, at least two screens must be pickable, the scaled clock must
        /// pass _nextAt, and the game must be neither paused nor busy.
        /// </summary>
        private void IdleLook()
        {
            if (_dead)
            {
                return;
            }

            // The player is found once through its motor; until one exists the check backs off 1.5
            // s.
            if (_player == null)
            {
                SwingPlayerMotor motor = FindAnyObjectByType<SwingPlayerMotor>();
                if (motor == null)
                {
                    _idleAt = Time.unscaledTime + 1.5f;
                    return;
                }
                _player = motor.transform;
            }

            Vector3 now = _player.position;
            // Leaving the area clears _wasNear, so coming back sets a fresh first delay.
            if (Flat(now - _centre) > NearMetres)
            {
                _wasNear = false;
                return;
            }

            if (_picked != SwingSignage.Built)
            {
                Pick();
            }

            if (_count < 2)
            {
                return;
            }

            float time = Time.time;
            if (!_wasNear)
            {
                _wasNear = true;
                // Arriving moves the next broadcast to 25..50 s from now only if it was due sooner
                // than 25 s, so a longer wait already scheduled is kept.
                if (_nextAt < time + FirstMin)
                {
                    _nextAt = time + Random.Range(FirstMin, FirstMax);
                }
            }

            // Scaled clock: a paused game or near-zero time scale never starts a broadcast.
            if (time < _nextAt || Time.timeScale < 0.01f)
            {
                return;
            }

            if (!Allowed())
            {
                // Blocked by another mode: try again 15 to 30 s later.
                _nextAt = time + Random.Range(15f, 30f);
                return;
            }

            Begin(now);
        }

        // --- The screens --------------------------------------------------------------------

        /// Picks the screens: the widest 16:9 pictures, low, with open air in front, facing in
        /// towards the square, at most one a side first and never two close together.
        private void Pick()
        {
            // Recording the build first means a failed pick is not retried until the signage is
            // rebuilt.
            _picked = SwingSignage.Built;
            _count = 0;
            _cands.Clear();
            Vector3 square = new Vector3(0f, 0f, -950f) / U;
            _centre = square;
            int found = 0;

            // The second pass, with half the minimum picture width, runs only if the first found
            // fewer than three candidates, and rebuilds the list from scratch.
            for (int pass = 0; pass < 2 && _cands.Count < 3; pass++)
            {
                float least = pass == 0 ? 7f : 3.5f;
                _cands.Clear();
                found = 0;
                for (int board = 0, boards = SwingSignage.BoardCount; board < boards; board++)
                {
                    if (!SwingSignage.TimesScreen(board, out Vector3 centre, out Vector3 right, out Vector3 normal, out float w, out float h))
                    {
                        continue;
                    }
                    found++;

                    // picture is the width of the largest 16:9 rectangle that fits the board.
                    // Example: a 20 × 9 board gives min(20, 16) = 16.
                    float picture = Mathf.Min(w, h * 16f / 9f);
                    if (picture < least || !SwingSignage.BoardShowing(board))
                    {
                        continue;
                    }

                    // Open air in front is the raycast hit distance from 0.6 out along the normal,
                    // or 80 when nothing is hit.
                    float clear = Physics.Raycast(centre + normal * 0.6f, normal, out RaycastHit hit, 80f,
                                                  ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore)
                        ? hit.distance
                        : 80f;
                    Vector3 flat = square - centre;
                    flat.y = 0f;
                    // facing is the cosine between the board's normal and the flat direction to
                    // the square's point, or 0 for a board standing on that point.
                    float facing = flat.sqrMagnitude > 1f ? Vector3.Dot(normal, flat.normalized) : 0f;
                    // The score scales picture width by height (1 at 35 up or lower, down to 0.35
                    // at 90), clearance (0.25 at 8 or less, up to 1 at 45) and facing (0.55 facing
                    // away, 1 facing the point). Example: 16 wide, 20 up, 45 clear and facing
                    // straight in scores 16.
                    float score = picture
                        * Mathf.Lerp(1f, 0.35f, Mathf.InverseLerp(35f, 90f, centre.y))
                        * Mathf.Lerp(0.25f, 1f, Mathf.InverseLerp(8f, 45f, clear))
                        * Mathf.Lerp(0.55f, 1f, facing * 0.5f + 0.5f);

                    // side is the dominant horizontal axis of the normal: 0 for +x, 1 for -x, 2
                    // for +z, 3 for -z.
                    _cands.Add(new Screen
                    {
                        board = board,
                        centre = centre,
                        right = right,
                        normal = normal,
                        w = w,
                        h = h,
                        picture = picture,
                        score = score,
                        clear = clear,
                        side = Mathf.Abs(normal.x) > Mathf.Abs(normal.z)
                            ? (normal.x > 0f ? 0 : 1)
                            : (normal.z > 0f ? 2 : 3),
                    });
                }
            }

            // Best score first.
            _cands.Sort((one, other) => other.score.CompareTo(one.score));

            for (int side = 0; side < 4; side++)
            {
                _perSide[side] = 0;
            }

            // Three rounds over the same ranked list: one screen per side at least 30 apart, then
            // two per side 30 apart, then two per side 14 apart, stopping at six. A screen already
            // taken is never taken again, because its distance to itself is zero and always counts
            // as close.
            for (int round = 0; round < 3; round++)
            {
                int perSide = round == 0 ? 1 : 2;
                float apart = round < 2 ? 30f : 14f;
                for (int index = 0; index < _cands.Count && _count < MaxScreens; index++)
                {
                    Screen candidate = _cands[index];
                    if (_perSide[candidate.side] >= perSide)
                    {
                        continue;
                    }

                    bool close = false;
                    for (int taken = 0; taken < _count && !close; taken++)
                    {
                        close = (_screens[taken].centre - candidate.centre).sqrMagnitude < apart * apart;
                    }

                    if (close)
                    {
                        continue;
                    }

                    _screens[_count] = candidate;
                    _count++;
                    _perSide[candidate.side]++;
                }
            }

            // Fewer than two screens is treated as none.
            if (_count < 2)
            {
                Debug.Log("[SWING] times square · NEWS 6 has no screens to go on in this city (" + found + " screens, " +
                          _cands.Count + " big enough): the square stays as it is");
                _count = 0;
                return;
            }

            Vector3 sum = Vector3.zero;
            StringBuilder list = new StringBuilder(256);
            for (int index = 0; index < _count; index++)
            {
                Screen screen = _screens[index];
                sum += screen.centre;
                list.Append(index == 0 ? "" : ", ")
                    .Append(screen.picture.ToString("0")).Append(" m picture ")
                    .Append(screen.centre.y.ToString("0")).Append(" m up facing ")
                    .Append(screen.side == 0 ? "+x" : screen.side == 1 ? "-x" : screen.side == 2 ? "+z" : "-z")
                    .Append(" (").Append(screen.clear.ToString("0")).Append(" m clear)");
            }

            // The centre used for every distance test becomes the mean of the chosen screens at
            // ground level.
            _centre = sum / _count;
            _centre.y = 0f;
            Debug.Log("[SWING] times square · NEWS 6's screens: " + _count + " of " + found +
                      " (the widest 16:9 pictures, low, with open air in front, facing in, from every side, none close together): " +
                      list);
        }

        // --- The broadcast ------------------------------------------------------------------

        private string Programme()
        {
            // In the story the programme follows SwingScreen.Programme, falling back to news_storm
            // when that file is missing, and to nothing when news_storm is missing too.
            if (SwingSaveGame.InStory)
            {
                string story = SwingScreen.Programme;
                if (!Has(story))
                {
                    return Has("news_storm") ? "news_storm" : null;
                }
                return story;
            }

            // Outside the story the reel rotates from _reel, skipping missing files, and _reel
            // moves past the one chosen. Example: _reel 0 with news_storm missing picks
            // news_dawn_hero and sets _reel to 2.
            for (int step = 0; step < Reel.Length; step++)
            {
                string programme = Reel[(_reel + step) % Reel.Length];
                if (Has(programme))
                {
                    _reel = (_reel + step + 1) % Reel.Length;
                    return programme;
                }
            }
            return null;
        }

        /// <summary>
        /// Starts a broadcast in Preparing: it builds the mesh on every lit chosen screen, a black
        /// 960×540 render texture, a hidden material on it, and a muted VideoPlayer on the holder
        /// that begins preparing. The voices are loaded with the programme's sound from Resources,
        /// which may be absent and then leaves the broadcast silent.
        /// </summary>
        private void Begin(Vector3 now)
        {
            _programme = Programme();
            Shader shader = Shader.Find("Swing/Sign");
            Material look = SwingSignage.ScreenLook;
            // A missing programme or no material at all ends broadcasts for good, logged once.
            if (_programme == null || look == null && shader == null)
            {
                if (!_saidNone)
                {
                    _saidNone = true;
                    Debug.Log("[SWING] times square · NEWS 6 has no broadcast in this build: the screens stay as they are");
                }
                _dead = true;
                return;
            }

            EnsureHolder();
            if (BuildMesh(true) < 2)
            {
                // Screens went out between pick and start: try again in one to two minutes.
                _nextAt = Time.time + Random.Range(60f, 120f);
                return;
            }

            // Speakers of screens left off the mesh are muted, since EnsureHolder has just set
            // every screen gain to 1.
            for (int index = 0; index < _count; index++)
            {
                if (!_showing[index])
                {
                    _voiceGain[index] = 0f;
                }
            }

            _rt = new RenderTexture(960, 540, 0, RenderTextureFormat.ARGB32)
            {
                name = "TimesNews",
                useMipMap = true,
                autoGenerateMips = true,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp,
                anisoLevel = 4,
            };
            _rt.Create();
            RenderTexture active = RenderTexture.active;
            RenderTexture.active = _rt;
            GL.Clear(false, true, Color.black);
            RenderTexture.active = active;

            _mat = look != null ? new Material(look) : new Material(shader);
            _mat.name = "Times News";
            _mat.mainTexture = _rt;
            _mat.mainTextureOffset = Vector2.zero;
            _mat.mainTextureScale = Vector2.one;
            _mat.renderQueue = 3001;
            if (_mat.HasProperty("_CullMode"))
            {
                _mat.SetFloat("_CullMode", 2f);
            }
            _mat.color = new Color(0f, 0f, 0f, 1f);
            _kSet = 0f;
            _lookAlpha = look != null ? look.color.a : 1f;
            _renderer.sharedMaterial = _mat;
            // Hidden until the video is prepared; Run then shows it still black for the hush.
            _renderer.enabled = false;

            _video = _holder.AddComponent<VideoPlayer>();
            _video.playOnAwake = false;
            _video.isLooping = false;
            _video.skipOnDrop = true;
            _video.source = VideoSource.Url;
            _video.url = Application.streamingAssetsPath + "/TV/" + _programme + ".mp4";
            _video.renderMode = VideoRenderMode.RenderTexture;
            _video.targetTexture = _rt;
            _video.aspectRatio = VideoAspectRatio.FitInside;
            // The video's own sound is off; the voices carry the sound.
            _video.audioOutputMode = VideoAudioOutputMode.None;
            _error = null;
            // Errors arrive through the event and are acted on at the top of Run.
            _video.errorReceived += OnError;
            _video.Prepare();

            _clip = Resources.Load<AudioClip>("VO/" + _programme + "_broadcast");
            // Each voice slot in use gets the clip and counts as not yet started.
            for (int voice = 0; voice < _voices; voice++)
            {
                _voice[voice].clip = _clip;
                _voiceOn[voice] = false;
                _voiceG[voice] = 0f;
            }

            _t = 0f;
            _pic = 0f;
            _fade = 1f;
            _held = _ending = _closing = _pictureOff = false;
            _duck = _duckWant = 1f;
            // _stateAt marks when preparing began, for the 12 s timeout.
            _state = State.Preparing;
            _stateAt = Time.unscaledTime;
        }

        /// <summary>
        /// An empty message is replaced, so _error is never empty once an error has arrived.
        /// </summary>
        private void OnError(VideoPlayer source, string message)
        {
            _error = string.IsNullOrEmpty(message) ? "no picture" : message;
        }

        /// Makes the holder, its mesh and the speakers once, then puts a speaker a metre in front
        /// of every screen and the two bounces off the far wall.
        private void EnsureHolder()
        {
            if (_holder == null)
            {
                _holder = new GameObject(HolderName, typeof(MeshFilter), typeof(MeshRenderer));
                _mesh = new Mesh { name = "Times News" };
                _mesh.MarkDynamic();
                _holder.GetComponent<MeshFilter>().sharedMesh = _mesh;
                _renderer = _holder.GetComponent<MeshRenderer>();
                _renderer.shadowCastingMode = ShadowCastingMode.Off;
                _renderer.receiveShadows = false;
                _renderer.lightProbeUsage = LightProbeUsage.Off;
                _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _renderer.enabled = false;

                for (int index = 0; index < MaxVoices; index++)
                {
                    // Eight sources are made once: one per possible screen plus two bounces.
                    GameObject node = new GameObject(index < MaxScreens
                        ? "speaker " + index
                        : "off the far wall " + (index - MaxScreens));
                    node.transform.SetParent(_holder.transform, false);
                    AudioSource source = node.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.loop = false;
                    // Fully 3D for direction, but with the linear rolloff's minimum at 20000 the
                    // engine's own distance fade stays out of reach at the square's scale; Run
                    // sets each level from distance through Gain instead.
                    source.spatialBlend = 1f;
                    // No Doppler, so moving past a speaker does not change the pitch that Run
                    // steers.
                    source.dopplerLevel = 0f;
                    source.spread = 110f;
                    source.rolloffMode = AudioRolloffMode.Linear;
                    source.minDistance = 20000f;
                    source.maxDistance = 20001f;
                    source.reverbZoneMix = index < MaxScreens ? 1f : 1.1f;
                    source.priority = 64;
                    source.volume = 0f;
                    _voice[index] = source;
                }
            }

            Vector3 middle = Vector3.zero;
            for (int index = 0; index < _count; index++)
            {
                // Each screen's speaker sits one unit out along its normal, at full fixed gain.
                _voiceAt[index] = _screens[index].centre + _screens[index].normal;
                _voiceExtra[index] = 0f;
                _voiceGain[index] = 1f;
                middle += _screens[index].centre;
            }
            middle /= Mathf.Max(1, _count);

            Vector3 square = new Vector3(0f, 0f, -950f) / U;
            // The bounces take the two voice slots right after the last screen, at the square's
            // point moved 570/U either way along x and 22 up. Their extra path is the distance
            // from there to the screens' middle, so they arrive later than a direct speaker at the
            // same spot would.
            for (int bounce = 0; bounce < Bounces; bounce++)
            {
                int beam = _count + bounce;
                _voiceAt[beam] = square + Vector3.right * ((bounce == 0 ? 1f : -1f) * 570f / U) + Vector3.up * 22f;
                _voiceExtra[beam] = Vector3.Distance(_voiceAt[beam], middle);
                _voiceGain[beam] = BounceGain;
            }
            _voices = _count + Bounces;

            // Only voice slots in use are moved; unused sources stay where they were.
            for (int index = 0; index < _voices; index++)
            {
                _voice[index].transform.position = _voiceAt[index];
            }
        }

        /// Lays the picture over every screen still showing: black where the board is wider or
        /// taller than the 16:9 picture, and the picture on the board's lit tiles only. Returns
        /// how many screens are carrying it.
        private int BuildMesh(bool fresh = true)
        {
            int showing = 0;
            _verts.Clear();
            _uvs.Clear();
            _cols.Clear();
            _tris.Clear();

            for (int index = 0; index < MaxScreens; index++)
            {
                // fresh admits every chosen screen whose board is lit; otherwise only screens
                // already showing can stay, so a screen that went out does not return during a
                // broadcast.
                bool show = index < _count && (fresh || _showing[index]) && SwingSignage.BoardShowing(_screens[index].board);
                _showing[index] = show;
                if (!show)
                {
                    continue;
                }

                showing++;
                Screen screen = _screens[index];
                int board = screen.board;
                _tileStamp[index] = SwingSignage.TileStamp(board);
                float halfW = screen.w * 0.5f;
                float halfH = screen.h * 0.5f;
                float picW = screen.picture;
                float picH = picW * 9f / 16f;
                float halfPicW = picW * 0.5f;
                float halfPicH = picH * 0.5f;
                Color32 black = new Color32(0, 0, 0, 255);

                // A zero tile stamp lays the whole board black and the whole picture over it, with
                // no tile test.
                if (_tileStamp[index] == 0)
                {
                    // Black sits 0.03 and picture 0.05 out from the board, so the picture lies in
                    // front of the black.
                    Quad(in screen, -halfW, halfW, -halfH, halfH, 0.03f, false, picW, picH, black);
                    Quad(in screen, -halfPicW, halfPicW, -halfPicH, halfPicH, 0.05f, true, picW, picH, new Color32(255, 255, 255, 255));
                    continue;
                }

                // Otherwise black bars fill only the parts of the board outside the 16:9 picture.
                // Example: a 20 × 9 board with a 16 × 9 picture gets bars 2 wide on each side and
                // none above or below.
                if (halfW - halfPicW > 0.001f)
                {
                    Quad(in screen, -halfW, -halfPicW, -halfH, halfH, 0.03f, false, picW, picH, black);
                    Quad(in screen, halfPicW, halfW, -halfH, halfH, 0.03f, false, picW, picH, black);
                }
                if (halfH - halfPicH > 0.001f)
                {
                    Quad(in screen, -halfPicW, halfPicW, -halfH, -halfPicH, 0.03f, false, picW, picH, black);
                    Quad(in screen, -halfPicW, halfPicW, halfPicH, halfH, 0.03f, false, picW, picH, black);
                }

                // Only tiles overlapping the picture are visited. Example: 10 columns of width 2
                // on that board give columns 1 to 8, the first spanning x from -8 to -6.
                SwingSignage.TileGrid(board, out int columns, out int rows);
                float tileW = screen.w / columns;
                float tileH = screen.h / rows;
                int firstColumn = Mathf.Max(0, Mathf.FloorToInt((halfW - halfPicW) / tileW));
                int lastColumn = Mathf.Min(columns - 1, Mathf.CeilToInt((halfW + halfPicW) / tileW) - 1);
                int firstRow = Mathf.Max(0, Mathf.FloorToInt((halfH - halfPicH) / tileH));
                int lastRow = Mathf.Min(rows - 1, Mathf.CeilToInt((halfH + halfPicH) / tileH) - 1);
                for (int row = firstRow; row <= lastRow; row++)
                {
                    for (int column = firstColumn; column <= lastColumn; column++)
                    {
                        // Unlit tiles get nothing, so the board itself shows there; lit ones carry
                        // the picture tinted by the tile's colour and clipped to the picture.
                        if (!SwingSignage.TileShows(board, column, row, out Color32 tint))
                        {
                            continue;
                        }

                        float x0 = Mathf.Max(-halfW + column * tileW, -halfPicW);
                        float x1 = Mathf.Min(-halfW + (column + 1) * tileW, halfPicW);
                        float y0 = Mathf.Max(-halfH + row * tileH, -halfPicH);
                        float y1 = Mathf.Min(-halfH + (row + 1) * tileH, halfPicH);
                        // Pieces thinner than 0.001 in either direction are skipped.
                        if (x1 - x0 < 0.001f || y1 - y0 < 0.001f)
                        {
                            continue;
                        }

                        Quad(in screen, x0, x1, y0, y1, 0.05f, true, picW, picH, tint);
                    }
                }
            }

            _mesh.Clear();
            // 32-bit indices once vertices pass 65000, near the 16-bit limit.
            _mesh.indexFormat = _verts.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            _mesh.SetVertices(_verts);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetColors(_cols);
            _mesh.SetTriangles(_tris, 0);
            _mesh.RecalculateBounds();
            // Begin and RelayOn treat fewer than two screens as failure.
            return showing;
        }

        /// <summary>
        /// Adds one rectangle in the screen's plane, x along right and y straight up from the
        /// centre, pushed out along the normal by proud. Picture quads map u from 1 at x = -pw/2 to
        /// 0 at +pw/2 and v from 0 at the bottom to 1 at the top, so each tile's piece lines up
        /// with the whole picture; black quads all sample the middle. The two triangles use corners
        /// 0-1-2 and 0-2-3.
        /// </summary>
        private void Quad(in Screen s, float x0, float x1, float y0, float y1, float proud, bool picture, float pw, float ph, Color32 col)
        {
            int first = _verts.Count;
            Vector3 face = s.centre + s.normal * proud;
            _verts.Add(face + s.right * x0 + Vector3.up * y0);
            _verts.Add(face + s.right * x1 + Vector3.up * y0);
            _verts.Add(face + s.right * x1 + Vector3.up * y1);
            _verts.Add(face + s.right * x0 + Vector3.up * y1);

            if (picture)
            {
                float u0 = 0.5f - x0 / pw;
                float u1 = 0.5f - x1 / pw;
                float v0 = 0.5f + y0 / ph;
                float v1 = 0.5f + y1 / ph;
                _uvs.Add(new Vector2(u0, v0));
                _uvs.Add(new Vector2(u1, v0));
                _uvs.Add(new Vector2(u1, v1));
                _uvs.Add(new Vector2(u0, v1));
            }
            else
            {
                for (int corner = 0; corner < 4; corner++)
                {
                    _uvs.Add(new Vector2(0.5f, 0.5f));
                }
            }

            for (int corner = 0; corner < 4; corner++)
            {
                _cols.Add(col);
            }

            _tris.Add(first);
            _tris.Add(first + 1);
            _tris.Add(first + 2);
            _tris.Add(first);
            _tris.Add(first + 2);
            _tris.Add(first + 3);
        }

        /// Takes the screens whose boards went out off the mesh and silences their speakers;
        /// returns how many still show.
        private int DropBroken()
        {
            int still = 0;
            bool broke = false;
            for (int index = 0; index < _count; index++)
            {
                if (!_showing[index])
                {
                    continue;
                }

                if (SwingSignage.BoardShowing(_screens[index].board))
                {
                    still++;
                }
                else
                {
                    broke = true;
                    // Muting the speaker stops sound from coming out at a dark screen.
                    _voiceGain[index] = 0f;
                }
            }

            if (broke)
            {
                // fresh = false, so the dropped screen stays off.
                BuildMesh(false);
            }
            // Run starts closing when this reaches zero.
            return still;
        }

        /// <summary>
        /// Re-lays the mesh when any showing screen's tile stamp changed since the last build; one
        /// rebuild covers every screen, so it stops at the first change.
        /// </summary>
        private void Retile()
        {
            if (_mesh == null)
            {
                return;
            }

            for (int index = 0; index < _count; index++)
            {
                if (_showing[index] && SwingSignage.TileStamp(_screens[index].board) != _tileStamp[index])
                {
                    BuildMesh(false);
                    return;
                }
            }
        }

        // --- Running ------------------------------------------------------------------------

        private void Run()
        {
            float now = Time.unscaledTime;
            float dt = Time.unscaledDeltaTime;
            // Without a player, distances are measured from the centre.
            Vector3 position = _player != null ? _player.position : _centre;

            // A video error ends broadcasts for good.
            if (_error != null)
            {
                Debug.Log("[SWING] times square · NEWS 6 can't play here (" + _error + "): the screens stay as they are");
                _dead = true;
                Release();
                return;
            }

            if (_state == State.Preparing)
            {
                // Preparing is abandoned if blocked or if he has gone beyond FarMetres; retry 20
                // to 40 s later.
                if (!Allowed() || Flat(position - _centre) > FarMetres)
                {
                    Release();
                    _nextAt = Time.time + Random.Range(20f, 40f);
                    return;
                }

                // Prepared: the screens go up still black, crackles play at up to three speakers
                // within earshot, and the hush begins.
                if (_video.isPrepared)
                {
                    _renderer.enabled = true;
                    for (int crackles = 0, index = 0; index < _count && crackles < 3; index++)
                    {
                        if (_showing[index] && (position - _voiceAt[index]).sqrMagnitude < SilentMetres * SilentMetres)
                        {
                            SwingSfx.Scene("pa_crackle", _voiceAt[index], 1f, 40f, 22000f);
                            crackles++;
                        }
                    }
                    _state = State.Hush;
                    _stateAt = now;
                    return;
                }

                // Preparing for more than 12 s counts a failure, and the second failure ends
                // broadcasts for good.
                if (now - _stateAt > 12f)
                {
                    Debug.Log("[SWING] times square · NEWS 6's picture wasn't ready in time: the screens stay as they are");
                    _fails++;
                    if (_fails >= 2)
                    {
                        _dead = true;
                    }
                    Release();
                    _nextAt = Time.time + Random.Range(GapMin, GapMax);
                }
                return;
            }

            if (_state == State.Hush)
            {
                if (!Allowed())
                {
                    Release();
                    _nextAt = Time.time + Random.Range(20f, 40f);
                    return;
                }

                // The hush lasts 0.7 s of unscaled time and waits out a paused game.
                if (now - _stateAt < HushSeconds || Time.timeScale < 0.01f)
                {
                    return;
                }

                // Length comes from the sound clip, else from the video if longer than one second,
                // else 60 s.
                _length = _clip != null ? _clip.length : _video.length > 1d ? (float)_video.length : 60f;
                _video.Play();
                _t = 0f;
                _state = State.Live;
                _checkAt = 0f;

                int lit = 0;
                float nearest = float.MaxValue;
                for (int index = 0; index < _count; index++)
                {
                    if (_showing[index])
                    {
                        lit++;
                        nearest = Mathf.Min(nearest, Vector3.Distance(position, _screens[index].centre));
                    }
                }
                Debug.Log("[SWING] times square · NEWS 6 on " + lit + " screens: " + _programme + " (he is " + nearest.ToString("0") + " m off)" +
                          (_clip == null ? " — no sound of its own (VO/" + _programme + "_broadcast): silent" : ""));
                return;
            }

            // Paused game or paused audio holds the picture and every voice where they are.
            bool held = Time.timeScale < 0.01f || AudioListener.pause;
            // On a change of pause, video and started voices pause or resume together; the video
            // resumes only if it has not been stopped.
            if (held != _held)
            {
                _held = held;
                if (held)
                {
                    _video.Pause();
                    for (int voice = 0; voice < _voices; voice++)
                    {
                        if (_voiceOn[voice])
                        {
                            _voice[voice].Pause();
                        }
                    }
                }
                else
                {
                    if (!_pictureOff)
                    {
                        _video.Play();
                    }
                    for (int voice = 0; voice < _voices; voice++)
                    {
                        if (_voiceOn[voice])
                        {
                            _voice[voice].UnPause();
                        }
                    }
                }
            }

            // While held the clock stands still, and being blocked ends the broadcast at once.
            if (_held)
            {
                if (!Allowed())
                {
                    Over();
                }
                return;
            }

            _t += dt;
            // Quarter-second checks: end if he left or the signage was rebuilt, start closing if
            // blocked or no screen is left, and refresh duck, level and alpha.
            if (now >= _checkAt)
            {
                _checkAt = now + 0.25f;
                if (Flat(position - _centre) > FarMetres || _picked != SwingSignage.Built)
                {
                    Over();
                    return;
                }

                if (!_closing && (!Allowed() || DropBroken() == 0))
                {
                    _closing = true;
                }

                SwingScreen screen = SwingScreen.Nearest(position, 20f);
                // Ducking: silent near a broadcasting SwingScreen within 20, 0.3 inside a tower,
                // else full.
                _duckWant = screen != null && screen.Broadcasting
                    ? 0f
                    : SwingApartment.IsInsideTower(position.x * U, position.y * U, position.z * U) ? 0.3f : 1f;
                // The trim is in decibels: a trim of -6 multiplies the level by about 0.5.
                _level = SwingSfx.Enabled ? SwingSfx.Volume * Mathf.Pow(10f, SwingSfx.TrimOutThere / 20f) : 0f;
                Material look = SwingSignage.ScreenLook;
                if (look != null)
                {
                    _lookAlpha = look.color.a;
                }
            }

            Retile();

            if (_closing)
            {
                // Closing fades the sound out over 0.4 s and then ends the broadcast.
                _fade = Mathf.MoveTowards(_fade, 0f, dt / 0.4f);
                if (_fade <= 0f)
                {
                    Over();
                    return;
                }
            }

            _duck = Mathf.MoveTowards(_duck, _duckWant, dt * 2f);
            // Past the content's end the picture fades out while the delayed voices finish their
            // tails.
            if (!_ending && _t >= _length)
            {
                _ending = true;
            }

            // The picture fades in while running and out when ending or closing; brightness is
            // that fade times the look's alpha times 0.8.
            _pic = Mathf.MoveTowards(_pic, _ending || _closing ? 0f : 1f, dt / FadeSeconds);
            float k = _pic * _lookAlpha * PictureGain;
            if (Mathf.Abs(k - _kSet) > 0.002f)
            {
                _kSet = k;
                _mat.color = new Color(k, k, k, 1f);
            }

            // The picture follows the broadcast clock: a hard seek when far off, otherwise a
            // slightly faster or slower playback until it has caught up.
            if (!_pictureOff)
            {
                // Once faded out after the end, the video stops and stays off for the rest of this
                // broadcast.
                if (_ending && _pic <= 0f)
                {
                    _pictureOff = true;
                    _renderer.enabled = false;
                    _video.Stop();
                }
                else if (_video.isPlaying)
                {
                    float slip = _t - (float)_video.time;
                    // Slip is broadcast clock minus video time. Example: 0.05 s behind gives speed
                    // 1.045; more than 0.6 s off is a seek, except in the final second.
                    if (Mathf.Abs(slip) > HardSlip && _t < _length - 1f)
                    {
                        _video.time = _t;
                    }
                    else
                    {
                        _video.playbackSpeed = Mathf.Clamp(1f + slip * 0.9f, 0.94f, 1.06f);
                    }
                }
            }

            // Every speaker plays the broadcast late by its own distance over the speed of sound.
            float sum = 0f;
            float farthest = 0f;
            for (int voice = 0; voice < _voices; voice++)
            {
                // distance includes a bounce's extra path; heard is where this voice stands in the
                // clip. Example: 343 m away hears the broadcast 1 s late.
                float distance = Vector3.Distance(position, _voiceAt[voice]) + _voiceExtra[voice];
                float heard = _t - distance / SoundSpeed;
                // farthest is the longest delay among voices not silenced by distance, used to let
                // the last tail finish.
                if (distance < SilentMetres)
                {
                    farthest = Mathf.Max(farthest, distance / SoundSpeed);
                }

                // Gains are summed as squares so total power can be capped below.
                float gain = Gain(distance) * _voiceGain[voice];
                _voiceG[voice] = gain;
                sum += gain * gain;

                AudioSource source = _voice[voice];
                // With no clip the gains are still worked out, but no voice plays.
                if (_clip == null)
                {
                    continue;
                }

                // A voice starts only once its delayed time is inside the clip, not within 0.2 s
                // of its end and not while closing; it starts at zero volume and gets its level
                // below.
                if (!_voiceOn[voice])
                {
                    if (heard >= 0f && heard <= _length - 0.2f && !_closing)
                    {
                        source.time = heard;
                        source.pitch = 1f;
                        source.volume = 0f;
                        source.Play();
                        _voiceOn[voice] = true;
                    }
                }
                else if (source.isPlaying)
                {
                    // Only playing voices are steered; one that has stopped stays marked started
                    // and is not restarted this broadcast. Slip over 0.6 s seeks, or stops the
                    // voice when near the end.
                    float slip = heard - source.time;
                    if (Mathf.Abs(slip) > HardSlip)
                    {
                        if (heard >= _length - 0.05f)
                        {
                            source.Stop();
                        }
                        else
                        {
                            source.time = Mathf.Max(0f, heard);
                        }
                        source.pitch = 1f;
                    }
                    else
                    {
                        // A small slip bends pitch: none under 0.012 s, else 0.8 × slip capped at
                        // ±0.06. Example: 0.05 s behind gives pitch 1.04.
                        source.pitch = Mathf.Abs(slip) < 0.012f ? 1f : 1f + Mathf.Clamp(slip * 0.8f, -MaxBend, MaxBend);
                    }
                }
            }

            // If the root of the summed squared gains passes 1.4, every gain scales down to meet
            // it, then level, close-down fade and duck apply. Example: three voices at gain 1 give
            // a root of 1.73 and a scale of 0.81.
            float scale = (sum > SumCeiling * SumCeiling ? SumCeiling / Mathf.Sqrt(sum) : 1f) * _level * _fade * _duck;
            for (int voice = 0; voice < _voices; voice++)
            {
                _voice[voice].volume = Mathf.Clamp01(_voiceG[voice] * scale);
            }

            // Ends once the content length, plus the longest delay capped at 2 s, plus 0.4 s have
            // passed.
            if (_t >= _length + Mathf.Min(farthest, 2f) + 0.4f)
            {
                Over();
            }
        }

        /// <summary>
        /// Maps distance to level: 1 up to 28, then (28/d)^0.85, times a smoothstep that is 1 up to
        /// 200 and 0 at 380. Examples: d 100 gives about 0.34; d 290 gives 0.137 × 0.5, about 0.07.
        /// </summary>
        private static float Gain(float d)
        {
            if (d >= SilentMetres)
            {
                return 0f;
            }

            float fall = d <= FullMetres ? 1f : Mathf.Pow(FullMetres / d, 0.85f);
            float edge = Mathf.InverseLerp(SilentMetres, FadeFrom, d);
            return fall * edge * edge * (3f - 2f * edge);
        }

        /// <summary>
        /// Ends a broadcast and waits three to seven minutes of scaled time before the next.
        /// </summary>
        private void Over()
        {
            Debug.Log("[SWING] times square · NEWS 6 over");
            Release();
            _nextAt = Time.time + Random.Range(GapMin, GapMax);
        }

        /// <summary>
        /// Returns to Idle from any state: destroys the video player, material and render texture,
        /// stops and clears every voice, and leaves the holder and mesh for reuse. Most callers set
        /// _nextAt afterwards.
        /// </summary>
        private void Release()
        {
            if (_video != null)
            {
                _video.errorReceived -= OnError;
                _video.Stop();
                _video.targetTexture = null;
                Destroy(_video);
                _video = null;
            }

            // The mesh stays, hidden and without a material.
            if (_renderer != null)
            {
                _renderer.enabled = false;
                _renderer.sharedMaterial = null;
            }

            if (_mat != null)
            {
                Destroy(_mat);
                _mat = null;
            }

            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
                _rt = null;
            }

            for (int voice = 0; voice < MaxVoices; voice++)
            {
                if (_voice[voice] == null)
                {
                    continue;
                }

                _voice[voice].Stop();
                _voice[voice].clip = null;
                _voice[voice].volume = 0f;
                _voice[voice].pitch = 1f;
                _voiceOn[voice] = false;
            }

            _clip = null;
            _error = null;
            _held = _ending = _closing = _pictureOff = false;
            _state = State.Idle;
            // Marking him near keeps IdleLook from replacing a _nextAt the caller has just set, as
            // long as he stays within range.
            _wasNear = true;
        }

        /// <summary>
        /// A logged moment: t on Time.time, bt the broadcast clock then, k the brightness or -1 for
        /// dark, and prog the programme or null for a relay.
        /// </summary>
        private struct AirKey
        {
            public float t;
            public float bt;
            public float k;
            public string prog;
        }

        /// <summary>
        /// A candidate or chosen board: its index, the side it faces, its centre, right and normal,
        /// size w × h, picture width, pick score and clear air in front.
        /// </summary>
        private struct Screen
        {
            public int board;
            public int side;
            public Vector3 centre;
            public Vector3 right;
            public Vector3 normal;
            public float w;
            public float h;
            public float picture;
            public float score;
            public float clear;
        }

        /// <summary>
        /// Idle waits, Preparing loads the video, Hush shows black before the picture, Live plays,
        /// and Relay shows an outside texture.
        /// </summary>
        private enum State
        {
            Idle = 0,
            Preparing = 1,
            Hush = 2,
            Live = 3,
            Relay = 4,
        }
    }
}
