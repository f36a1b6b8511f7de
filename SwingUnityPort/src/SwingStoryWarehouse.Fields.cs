/*
 * Holds the warehouse story's per-run state and the helpers that tear it down, play voices, move
 * the player and save progress. StrikeAll returns every field to its starting value and undoes
 * changes made to other systems: the music hush, the lent ability wheel, the respawn override, the
 * opponent director's swat flag, the shark pool and the army units. OnDestroy calls it only for
 * the instance held in _it. Voice and GuardSays each reuse one lazily built 3D AudioSource from
 * Source, and subtitle timing comes from the clip's length or a fallback. SwingWarehouseConsole
 * passes each interaction query to its owner by desk index.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoryWarehouse : MonoBehaviour
    {
        private readonly List<ControlDesk> _consoles = new List<ControlDesk>(6);
        private bool _gridWas = true;
        private readonly List<Renderer> _subjRs = new List<Renderer>(32);
        private string _camName = "CAM 04";
        private readonly SwingProceduralRig.PoleMemory _pmL = new SwingProceduralRig.PoleMemory();
        private readonly SwingProceduralRig.PoleMemory _pmR = new SwingProceduralRig.PoleMemory();
        /// <summary>
        /// Starts at -1, the same value StrikeAll puts back.
        /// </summary>
        private float _smokeT = -1f;
        private readonly List<Rect> _plates = new List<Rect>(8);
        private int _strainArg = -1;
        private int _hotArg = -1;
        private float _gaveZ = -1f;
        private readonly Dictionary<int, List<int>> _cellMarks = new Dictionary<int, List<int>>();
        private readonly List<(Transform slot, int part)> _stars = new List<(Transform, int)>(64);
        private readonly List<Vector4> _burning = new List<Vector4>(64);
        private float _streamAt = -9f;
        private readonly List<(Vector3 rel, int part)> _webs = new List<(Vector3, int)>(16);
        private int _strikeStage = -1;
        private readonly List<Tree> _trees = new List<Tree>(6);
        private int _blastsSeen = -1;
        private float _rockT = -1f;
        private float _shockAt = -9f;
        private float _lockSparkAt = 2f;
        private readonly List<Renderer> _panelLamps = new List<Renderer>(6);
        private readonly List<Renderer> _lockGlows = new List<Renderer>(12);
        private readonly List<Light> _lockLights = new List<Light>(2);
        private readonly List<Vector3> _lockAt = new List<Vector3>(12);
        private readonly List<Transform> _webQuads = new List<Transform>(16);
        private readonly List<Light> _lights = new List<Light>(12);
        private readonly List<Material> _mats = new List<Material>(32);
        private float _doorRate = 1f;
        private float _subT = -1f;
        private readonly List<Mesh> _stairMeshes = new List<Mesh>(2);
        private float _wetAt = -9f;
        private readonly RenderTexture[] _screens = new RenderTexture[3];
        private readonly Vector3[] _viewEye = new Vector3[3];
        private readonly Vector3[] _viewLook = new Vector3[3];
        private readonly Material[] _screenMats = new Material[3];
        private readonly List<SwingActor> _crew = new List<SwingActor>(8);
        private readonly Dictionary<SwingActor, Transform> _slung = new Dictionary<SwingActor, Transform>(8);
        /// <summary>
        /// -1 means no guard unit is up; StrikeAll calls SwingArmy.ClearUnseen only when this is 0
        /// or more or _armyUp is set.
        /// </summary>
        private int _guardUnit = -1;
        private float _wreckT = -1f;
        private readonly List<Light> _roomLights = new List<Light>(6);
        private readonly List<(Light light, float baseI)> _alarms = new List<(Light, float)>(4);
        private readonly List<Rigidbody> _chunks = new List<Rigidbody>(8);
        private readonly List<Renderer> _alarmLamps = new List<Renderer>(5);
        private int _path = 2;
        private readonly SwingChoice _choice = new SwingChoice { LeftColour = SwingUI.VillainC, RightColour = SwingUI.HeroC };
        private float _fireAt = -1f;
        private int _shotsSeen = -1;
        private float _hisShotAt = -99f;
        private float _lastStarAt = -1f;
        private float _flinchAt = -9f;

        /// <summary>
        /// While watching, only the restore sound plays and powers and the ability wheel are left
        /// alone. Otherwise powers come back, and the wheel saved in _had is restored once, because
        /// _lent is cleared straight after. Then FIRE pulses for 6 seconds.
        /// </summary>
        void PowersBack()
        {
            if (_watching)
            {
                SwingSfx.SceneInRoom("power_restore", HisHead(), 1f, 5f);
                return;
            }
            Powers(true);
            SwingSfx.SceneInRoom("power_restore", HisHead(), 1f, 5f);
            if (_lent)
            {
                SwingAbilityWheel.Restore(_had);
                _lent = false;
            }
            SwingAbilityWheel.Pulse("FIRE", 6f);
        }

        void HoldSwat(bool off)
        {
            // Finds the director lazily, preferring SwingOpponentDirector.Live over a scene
            // search, and caches it in _dir.
            if (_dir == null)
                _dir = SwingOpponentDirector.Live != null ? SwingOpponentDirector.Live : FindFirstObjectByType<SwingOpponentDirector>();
            if (_dir == null)
                return;
            // The director's own value is saved only on the first hold, so a repeated
            // HoldSwat(true) cannot overwrite the saved value with false. A release without a hold
            // changes nothing.
            if (off && !_swatHeld)
            {
                _swatHeld = true;
                _swatWas = _dir.swatEnabled;
                _dir.swatEnabled = false;
            }
            else if (!off && _swatHeld)
            {
                _swatHeld = false;
                _dir.swatEnabled = _swatWas;
            }
        }

        void StrikeAll()
        {
            // Logs only if something was running; the suffix notes when the save is no longer in
            // story mode and nothing is being watched.
            if (_phase != Phase.Idle || _set != null)
                Log($"struck (was {_phase}{(SwingSaveGame.InStory || _watching ? "" : ", no longer a story game")})");
            CancelInvoke();
            // The field is cleared before Stop runs, so anything Stop reaches finds no cut in
            // progress.
            if (_cut != null)
            {
                var c = _cut;
                _cut = null;
                c.Stop(false);
            }
            CctvOff();
            _overlay = Overlay.None;
            _choice.Close();
            // The hush is lifted only if the story was mid-way; in Idle or Over it is left as it
            // is.
            if (_phase != Phase.Idle && _phase != Phase.Over && SwingMusic.Hush)
                SwingMusic.Hush = false;
            _powersOff = false;
            if (_lent)
                SwingAbilityWheel.Restore(_had);
            _lent = false;
            HoldShove(false);
            // Delegate equality matches the same method on the same target, so only an override
            // installed by this instance is removed.
            if (SwingPlayerDamage.RespawnOverride == (System.Func<Vector3?>)RespawnHere)
                SwingPlayerDamage.RespawnOverride = null;
            if (_shaftPool)
            {
                SwingShark.NoPool();
                _shaftPool = false;
            }
            HoldSwat(false);
            if (_guardUnit >= 0 || _armyUp)
                SwingArmy.ClearUnseen();
            _guardUnit = -1;
            _armyUp = false;
            // StrikeSet runs after the outside systems are released and before the flags below
            // return to their starting values.
            StrikeSet();
            _shark = _good = null;
            _crew.Clear();
            _phase = Phase.Idle;
            _phaseT = 0;
            _exitAsked = _fight = _floorClear = _inside = _saidGlad = _saidGood = false;
            _fireAt = -1f;
            _shotsSeen = -1;
            _firedNow = false;
            _hisShotAt = -99f;
            _talkStep = 0;
            _talkAt = 0f;
            _cut2 = false;
            _refStep = 0;
            _refAt = 0f;
            _glassTold = false;
            _liveHush = false;
            _lastStarAt = -1f;
            _starsAtShoot = 0;
            _after = false;
            _comeAt = 0f;
            _falling = false;
            _diveIn = false;
            _diveT = 0f;
            _smokeT = -1f;
            _clapOn = _tapOn = _watchOn = false;
            _clapW = _tapW = _watchW = 0;
            _subjRoot = null;
            _subjRs.Clear();
            _subjCar = false;
            _boxed = false;
        }

        void OnDestroy()
        {
            // Only the instance that _it refers to tears down and clears it, so destroying another
            // copy leaves the live run untouched.
            if (_it == this)
            {
                StrikeAll();
                _it = null;
            }
        }

        void Save()
        {
            // Nothing is stored while watching; otherwise _at is written under AtKey and flushed
            // to disk at once.
            if (_watching)
                return;
            PlayerPrefs.SetInt(AtKey, _at);
            PlayerPrefs.Save();
        }

        void ToSpot(Vector3 at, float yaw)
        {
            // Without a motor the call does nothing. On success the player faces the given yaw and
            // the camera rig snaps to that yaw at pitch 0; on failure the reason from
            // SwingFastTravel is logged.
            if (_motor == null)
                return;
            string why;
            if (SwingFastTravel.ToSpot(_motor, at, out why))
            {
                _motor.FaceYaw(yaw);
                var r = FindFirstObjectByType<SwingCameraRig>();
                if (r != null)
                    r.SnapLook(yaw, 0);
            }
            else
                Log($"couldn't put him on his mark: {why}");
        }

        /// <summary>
        /// Horizontal length with height ignored: (3, 5, 4) gives 5.
        /// </summary>
        static float Flat(Vector3 d)
        {
            d.y = 0;
            return d.magnitude;
        }

        /// <summary>
        /// Loads the clip from the Resources "VO/" folder on every call; a missing clip gives dflt.
        /// </summary>
        static float Len(string clip, float dflt)
        {
            var c = Resources.Load<AudioClip>("VO/" + clip);
            return c != null ? c.length : dflt;
        }

        /// <summary>
        /// Builds the source once and stores it through the ref, so later calls return the cached
        /// one. It is parented to _set when there is one, otherwise to this object. It is fully 3D,
        /// fades linearly from 3 to 30 units, has no doppler, and has priority 0, Unity's highest.
        /// </summary>
        AudioSource Source(ref AudioSource s, string name)
        {
            if (s != null)
                return s;
            s = new GameObject(name).AddComponent<AudioSource>();
            s.transform.SetParent(_set != null ? _set : transform, false);
            s.spatialBlend = 1;
            s.minDistance = 3;
            s.maxDistance = 30;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.dopplerLevel = 0;
            s.priority = 0;
            return s;
        }

        void Voice(string clip)
        {
            var c = Resources.Load<AudioClip>("VO/" + clip);
            var s = Source(ref _voice, "His voice");
            // A missing clip leaves the source where it was and silent.
            if (c == null || s == null)
                return;
            s.transform.position = SharkHead();
            s.Stop();
            s.clip = c;
            s.Play();
        }

        /// <summary>
        /// The rest of the sound is ducked 0.25 s longer than the subtitle shows. With no clip and
        /// dflt 3, the subtitle lasts 3 s and the ducking 3.25 s.
        /// </summary>
        void SayLive(string clip, string text, float dflt)
        {
            Voice(clip);
            SwingSfx.UnderVoice(Len(clip, dflt) + 0.25f);
            SwingSubtitle.Say("THE SHARK MAN", text, Len(clip, dflt), false);
        }

        /// <summary>
        /// Records that this hush was set during the live scene; StrikeAll clears the flag.
        /// </summary>
        void LiveHush()
        {
            SwingMusic.Hush = true;
            _liveHush = true;
        }

        void GuardSays(SwingActor g, string clip, string text, Vector3 mouth = default)
        {
            var c = Resources.Load<AudioClip>("VO/" + clip);
            var s = Source(ref _guardVoice, "The crew's voice");
            // With a guard, the guard turns to look at his head, nods, and the voice comes from
            // the guard's head. Without one it comes from mouth, which is the world origin if
            // omitted.
            if (g != null)
            {
                g.LookAt(() => HisHead(), 0f, 200f);
                g.Nod();
                if (s != null)
                    s.transform.position = g.Head;
            }
            else if (s != null)
                s.transform.position = mouth;
            // Ducking uses the real clip length plus 0.2 s and happens only when the clip exists.
            // The subtitle and log still run without it, using a 2 s fallback.
            if (c != null && s != null)
            {
                s.Stop();
                s.clip = c;
                s.Play();
                SwingSfx.UnderVoice(c.length + 0.2f);
            }
            SwingSubtitle.Say("GUARD", text, Len(clip, 2f), false);
            Log($"a guard: {text}");
        }

        static void Log(string s)
        {
            Debug.Log("[SWING] warehouse · " + s);
        }

        enum DeskKind
        {
            Breakers,
            Vent,
            MagLock,
            Lights,
            Door,
            Cctv
        }

        enum Overlay
        {
            None,
            Cctv,
            Map
        }

        /// <summary>
        /// StrikeAll always returns the phase to Idle.
        /// </summary>
        enum Phase
        {
            Idle,
            Arrive,
            GetOut,
            Floor,
            Office,
            Shoot,
            Chance,
            Smoke,
            Talk,
            Refused,
            Leaving,
            Drop,
            Melt,
            Over
        }

        enum Watched { Arrival, Office, Empire, Trapdoor }

        enum Way
        {
            None,
            Melted,
            Shot,
            Fists,
            Charge,
            Rammed
        }

        /// <summary>
        /// Per-desk state. toldAt starts at -99 and deniedT and effectT at -1 as not-yet values;
        /// busy starts true.
        /// </summary>
        sealed class ControlDesk
        {
            public DeskKind kind;
            public string label;
            public Transform root;
            public BoxCollider col;
            public Renderer denied;
            public Transform needle, breaker;
            public readonly List<Renderer> screens = new List<Renderer>(3);
            public readonly List<Material> feeds = new List<Material>(3);
            public readonly List<Renderer> lamps = new List<Renderer>(8);
            public readonly List<Material> lampMats = new List<Material>(8);
            public float fed, again, sparkAt, toldAt = -99f, deniedT = -1f, effectT = -1f;
            public bool busy = true, dead;
        }

        sealed class Tree
        {
            public Transform t;
            public Material m;
            public Vector3 l;
            public float side, k, fedAt = -9f;
        }

        static readonly Color SignInk = new Color(0.98f, 0.82f, 0.16f);
        static readonly Color NInk = new Color32(8, 8, 10, 255);
        static readonly Color NPaper = new Color32(243, 233, 194, 255);
        static readonly Color NOrange = new Color32(255, 107, 61, 255);
        static readonly Color NWater = new Color32(168, 197, 204, 255);
        static readonly Color NDim = new Color32(169, 166, 156, 255);

        /// <summary>
        /// Gathers mesh data for bands across the grid, reading the grid sizes from the owning
        /// warehouse.
        /// </summary>
        sealed class GridBand
        {
            public List<Vector3> verts;
            public List<Vector2> uvs;
            public List<int> idx, tris;
            public SwingStoryWarehouse warehouse;
            /// <summary>
            /// Each grid slot maps to row y = slot / _gz and column z = slot % _gz, and gets two
            /// vertices at x = +_gHalf and -_gHalf, both with uv (1,0) and tagged with the slot in
            /// idx. With _gz 4, slot 9 is row 2, column 1. Indices are offset from the existing
            /// vertex count, so several strips can share one list.
            /// </summary>
            internal void Strip(System.Func<int, int> gridAt, int count)
            {
                int baseI = verts.Count;
                for (int i = 0; i < count; i++)
                {
                    int slot = gridAt(i);
                    int y = slot / warehouse._gz, z = slot % warehouse._gz;
                    verts.Add(new Vector3(warehouse._gHalf, y * warehouse._gdy, z * warehouse._gdz));
                    uvs.Add(new Vector2(1, 0));
                    idx.Add(slot);
                    verts.Add(new Vector3(-warehouse._gHalf, y * warehouse._gdy, z * warehouse._gdz));
                    uvs.Add(new Vector2(1, 0));
                    idx.Add(slot);
                }
                // Each neighbouring pair of slots forms a quad of two triangles, (a,b,d) and
                // (a,d,c). A count of 1 adds vertices but no triangles.
                for (int i = 0; i + 1 < count; i++)
                {
                    int a = baseI + i * 2, b = a + 1, c = a + 2, d = a + 3;
                    tris.Add(a);
                    tris.Add(b);
                    tris.Add(d);
                    tris.Add(a);
                    tris.Add(d);
                    tris.Add(c);
                }
            }

            /// <summary>
            /// Slot k of the top row: with _gy 3 and _gz 4, TopCell(1) is 9.
            /// </summary>
            internal int TopCell(int k)
            {
                return (warehouse._gy - 1) * warehouse._gz + k;
            }

            /// <summary>
            /// The first column of row k.
            /// </summary>
            internal int NearCell(int k)
            {
                return k * warehouse._gz;
            }

            /// <summary>
            /// The last column of row k: with _gz 4, FarCell(2) is 11.
            /// </summary>
            internal int FarCell(int k)
            {
                return k * warehouse._gz + warehouse._gz - 1;
            }
        }

        public static float PowerBackAfter = 15f;

        static Quaternion _face = Quaternion.identity;
        static int _framedFor = -1;

        static readonly Color SharkC = new Color(0.62f, 0.78f, 1f);

        static readonly string[] Offer = { "JOIN", "I'LL TAKE MY CHANCES." };
    }

    /// <summary>A control desk you can stand in front of.</summary>
    sealed class SwingWarehouseConsole : MonoBehaviour, ISwingInteractable, ISwingInteractLine
    {
        internal SwingStoryWarehouse owner;
        internal int index;

        /// <summary>
        /// Interaction needs the component enabled, an owner that reports this desk live, and no
        /// active driving.
        /// </summary>
        public bool CanInteract => isActiveAndEnabled && owner != null && owner.ConsoleLive(index) && !SwingDriver.Active;

        /// <summary>
        /// Without an owner, the verb falls back to "CONSOLE", the line to null and the bounds to
        /// empty.
        /// </summary>
        public string InteractVerb => owner != null ? owner.ConsoleLabel(index) : "CONSOLE";
        public string InteractLine => owner != null ? owner.ConsoleLine(index) : null;
        public float InteractReach => 2f;
        public Transform InteractRoot => transform;
        public Bounds InteractBounds => owner != null ? owner.ConsoleBounds(index) : default;

        public void InteractRenderers(List<Renderer> into) => SwingInteract.RenderersUnder(transform, into);

        public void Interact()
        {
            if (owner != null)
                owner.ConsoleY(index);
        }

        /// <summary>
        /// Registration follows the enabled state, so a disabled console drops out of interaction.
        /// </summary>
        void OnEnable() => SwingInteract.Register(this);
        void OnDisable() => SwingInteract.Unregister(this);
    }
}
