/*
 * Holds the state of the dam story component: spoken lines, actors, buoys, opponents, choppers and
 * posts, fixed-size arrays for six hover moves, and a guidance route for the player. The route is
 * a polyline stored with a running length at each point, plus legs, doors and lifts. WhereWay
 * picks the current marker from the case's state and the active leg. StrikeWay tears the route
 * down and resets the related counters, cue and sea state. Several fields are static, so their
 * values outlive any one instance, and fixed tables hold move names, announcement beats and post
 * descriptions.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort {
public sealed partial class SwingStoryDam : MonoBehaviour {
    readonly List<Said> _said = new List<Said>(8);
    readonly List<SwingActor> _winMen = new List<SwingActor>(2);
    int _dockBuild = -1;
    readonly List<SwingActor> _shy = new List<SwingActor>(8);
    readonly Dictionary<SwingActor, Vector3> _shyHome = new Dictionary<SwingActor, Vector3>(8);
    readonly Dictionary<SwingActor, float> _shyAt = new Dictionary<SwingActor, float>(8);
    readonly List<Transform> _buoys = new List<Transform>(16);
    readonly List<Renderer> _buoyLamps = new List<Renderer>(16);
    float _boltT = -1f, _sharkLetGoAt = -99f, _fadeAt = -1f;
    readonly List<SwingOpponent> _men = new List<SwingOpponent>(32);
    readonly Dictionary<SwingOpponent, Vector2> _menHome = new Dictionary<SwingOpponent, Vector2>(32);
    readonly List<SwingStoryDamChopper> _choppers = new List<SwingStoryDamChopper>(6);
    readonly List<Post> _posts = new List<Post>(48);
    float _vanishAt = -1f, _escapeAt = -1f;
    readonly SwingChoice _choice = new SwingChoice { LeftColour = SwingUI.VillainC, RightColour = SwingChoice.Neutral };
    /// <summary>
    /// These arrays and _hvOffers, _hvUpFor and _hvRestTill have six slots each, the same count as
    /// HvMoves and HvOldMoves, so changing the number of moves means resizing them together.
    /// </summary>
    readonly bool[] _hvDone = new bool[6], _hvCan = new bool[6], _hvOffering = new bool[6];
    readonly int[] _hvOffers = new int[6];
    readonly float[] _hvUpFor = new float[6], _hvRestTill = new float[6];
    int _hvUp = -1, _hvFlicks0 = -1, _hvDrops0 = -1, _hvPickMask = -1;
    float _hvLastAt = -1f, _flyToldFor = -1f;
    readonly List<Horn> _horns = new List<Horn>(20);
    /// <summary>
    /// Each queued bark keeps its ok predicate as an unevaluated delegate, so the condition is
    /// tested whenever the code calls it, not when the entry is added.
    /// </summary>
    readonly List<(string clip, string text, int last, System.Func<bool> ok)> _barkQueue = new List<(string, string, int, System.Func<bool>)>(4);
    readonly HashSet<string> _barked = new HashSet<string>();
    float _barkStartAt = -99f;
    float _deadUntil = -1f, _stutterUntil = -1f;
    bool _backSaid = true;
    float _rollAt = -1f, _strapAt = -1f;
    int _ocB = -1, _ocFile = -1, _ocKnot = -1, _ocFirstB = -1, _ocFirstFile = -1, _ocFirstKnot = -1;
    Vector3 _ocNorth = Vector3.forward, _ocWest = Vector3.left;
    int _ocBoltFrame = -9;
    readonly List<Vector3> _ocPostsB = new List<Vector3>(6), _ocPostsFile = new List<Vector3>(6), _ocPostsKnot = new List<Vector3>(5);
    readonly List<OgPrompt> _ogUp = new List<OgPrompt>(6);
    float _ogWheelAt = -99f;
    readonly Dictionary<string, float> _ogGiven = new Dictionary<string, float>(4);
    float _ogGiveAt = -99f;
    Color _ogColour = Color.white;
    readonly HashSet<string> _ogAsked = new HashSet<string>();
    float _otAimedAt = -1f;
    bool _otLow = true, _otOnFloor = true;
    int _otPathN = 3;
    float _otCarryMax = 4f;
    int _otUnit = -1, _otFirst = -1;
    float _otLessonAt = -9f;
    Vector3 _otEast = Vector3.right;
    readonly float[] _otManWet = new float[16];
    readonly Vector3[] _otPath = new Vector3[4];
    readonly List<Vector3> _otPostList = new List<Vector3>(12);
    float _owT0 = -1f, _owHitAt = -1f;
    int _ohUnit = -1; float _ohDoorAt = -1f;
    int _oyRank = -1, _oyFar = -1, _oySwat = -1, _oyCol = -1;
    float _oyHeliAt0 = -1f, _oyHeliAt1 = -1f, _oyHeliDue = -1f, _oySwatOutAt = -1f;
    Vector3 _oyOutDir = Vector3.forward, _oyDeckDir = Vector3.forward;
    readonly SwingVan[] _oyT = new SwingVan[4];
    readonly bool[] _oyTTried = new bool[4];
    readonly int[] _oyCarrier = new int[2];
    readonly float[] _oyDriveAt = new float[2];
    float _oyClearAt = -1f;
    int _oyPlateN = -1, _oyTurnN = -1;
    bool _oyPoolDone = true, _oySearchOn = true;
    readonly List<SwingStoryDamChopper> _oyAway = new List<SwingStoryDamChopper>(2);
    /// <summary>
    /// Returns true only for zero.
    /// </summary>
    static readonly System.Func<int, bool> _owNoNone = i => i == 0;
    /// <summary>
    /// Reads SwingArmy.SpotlightPoint again on every call, so a caller gets the current point
    /// rather than a value fixed at startup.
    /// </summary>
    static readonly System.Func<Vector3> _oySpot = () => SwingArmy.SpotlightPoint;
    readonly Dictionary<SwingArmy.Slot, OyClock> _oyClock = new Dictionary<SwingArmy.Slot, OyClock>(32);
    int _oyMarkN = -1;
    /// <summary>
    /// One clock per army slot; lostAt starts at -1 while the other times start at zero.
    /// </summary>
    sealed class OyClock { public float refD, refAt, firedAt, movedAt; public int moves; public float lostAt = -1f; }
    sealed class Hand { public SwingBystanders.Civ c; public bool seen, busy; }
    /// <summary>
    /// Static, so every SwingStoryDam instance shares one list of hands, and it survives when an
    /// instance is destroyed.
    /// </summary>
    static readonly List<Hand> _hands = new List<Hand>(32);
    sealed class Guard {
        public Hand hand;
        public SwingActor actor;
        public string name;
        public bool pending, civ;
        public Vector3 home; public float yaw;
        public List<Vector3> loop; public int at; public float waitUntil;
        public bool away;
        public float shyAt = -99f;
    }
    sealed class WayDoor { public int index; public Vector3 at; public bool shuts, through;
        public float reach = 7f; }
    readonly List<Guard> _guards = new List<Guard>(32);
    /// <summary>
    /// Parallel to _wayAt: index i of _wayAt holds the distance along the line from the first point
    /// to _wayLine[i].
    /// </summary>
    readonly List<Vector3> _wayLine = new List<Vector3>(72);
    readonly List<float> _wayAt = new List<float>(72);
    readonly AudioClip[] _cueClips = new AudioClip[6];
    int _cueStage = -1, _cueNext = -1, _paNext = -1;
    readonly List<WayDoor> _wayDoors = new List<WayDoor>(12);
    readonly List<Leg> _legs = new List<Leg>(8);
    /// <summary>
    /// A route leg gives its marker position lazily through at, and past takes the case and returns
    /// a bool.
    /// </summary>
    sealed class Leg { public System.Func<Vector3> at; public string label; public System.Func<SwingCase, bool> past; }
    readonly List<LiftRef> _lifts = new List<LiftRef>(2);
    /// <summary>
    /// Lift access is held as delegates for reading the platform, its motion and its stop, and for
    /// riding or calling it.
    /// </summary>
    sealed class LiftRef {
        public string name;
        public System.Func<Transform> plat;
        public System.Func<bool> moving;
        public System.Func<int> stop;
        public System.Action ride;
        public System.Action<int> call;
        public int from;
        public bool turns; public Vector3 exit;
        public float both;
        public float rideT; public bool turning; public Quaternion rot0; public Vector3 pos0;
    }
    int _hoistLeg = -1;
    /// <summary>
    /// These statics keep their values across instances and scene reloads until the code changes
    /// them.
    /// </summary>
    static int _sideFixed = -1;
    static readonly Dictionary<string, int> _oops = new Dictionary<string, int>();
    static float _hisVolume = -1f;
    static float _duckK = 1f, _duckTo = 1f, _duckUntil = -1f;
    static readonly int SubTag = SwingHud.Id("dam.sub");
    static readonly Color CrewC = new Color(0.78f, 0.82f, 0.88f);
    static readonly bool WayInBuilt = true;
    static readonly Color BlueC = new Color(0.62f, 0.78f, 1f);
    static readonly string[] HvMoves = { "hvhover", "hvtarget", "hvhit", "hvnext", "hvgo", "hvdrop" };
    static readonly string[] HvOldMoves = { "hoverlock", "hoverpower", "hoverdown", "hovernext", "hoverclick", "hoverpick" };
    static readonly Vector3 HvCabin = new Vector3(0f, 0.3f, 1.2f);
    /// <summary>
    /// Appends a route point and its running distance. A point closer than 0.1 m to the last one is
    /// dropped. For example, (0,0,0) then (3,0,4) stores distances 0 and 5, and a later (3,0,4.05)
    /// is skipped because its squared gap is 0.0025.
    /// </summary>
    void AddWayPoint(Vector3 p) {
        int n = _wayLine.Count;
        // Skipping near-duplicates keeps zero-length segments out of the line.
        if (n > 0 && (p - _wayLine[n - 1]).sqrMagnitude < 0.01f) return;
        _wayAt.Add(n == 0 ? 0f : _wayAt[n - 1] + Vector3.Distance(_wayLine[n - 1], p));
        _wayLine.Add(p);
    }
    /// <summary>
    /// Chooses where the guidance marker should stand and returns false when none should show.
    /// Every out value is set first, so callers get zeros, a null label and no column on any false
    /// return. The marker sits above a floor point, 1.6 m over a rope or unload spot and 1.2 m over
    /// the case's middle.
    /// </summary>
    bool WhereWay(Vector3 me, out Vector3 at, out Vector3 floor, out string label, out bool column) {
        at = floor = Vector3.zero; label = null; column = false;
        var c = SwingCase.It;
        // No case, a gliding case, or an unbuilt route all mean there is nothing to point at.
        if (c == null || c.Gliding || !_wayBuilt) return false;
        string z = SwingDam.ZoneOf(me);
        // No marker is shown inside the two sea zones.
        if (z == "seahall" || z == "seatube") return false;
        // A stowed case only counts while it is parented to the case lift platform.
        if (c.Stowed) {
            if (c.transform.parent != SwingDam.CaseLift.Platform) return false;
            // If the Flat distance to the rope end is smaller than to the rope start, the marker
            // goes to the unload point as THE CASE. Otherwise it picks a rope end by height:
            // anyone above 1.2 m below the start's height is sent to RopeEnd, and anyone lower to
            // RopeStart.
            bool c1 = Flat(me - SwingDam.RopeEnd) < Flat(me - SwingDam.RopeStart);
            var pa = c1 ? SwingDam.CaseLiftUnload
                : me.y > SwingDam.RopeStart.y - 1.2f ? SwingDam.RopeEnd : SwingDam.RopeStart;
            at = pa + Vector3.up * 1.6f; floor = pa; label = c1 ? "THE CASE" : "THE ROPES";
            return true;
        }
        if (!SwingCase.Held) {
            // A loose case resting on the lift platform before the hoist is sent points to the
            // ropes, by the same height rule as above.
            if (!_hoistSent && OnDeck(SwingDam.CaseLift.Platform, c.Feet, 0.95f)) {
                var ph = me.y > SwingDam.RopeStart.y - 1.2f ? SwingDam.RopeEnd : SwingDam.RopeStart;
                at = ph + Vector3.up * 1.6f; floor = ph; label = "THE ROPES";
                return true;
            }
            // Otherwise the loose case itself is marked, with column set.
            at = c.Middle + Vector3.up * 1.2f; floor = c.Feet; label = "THE CASE"; column = true;
            return true;
        }
        // Once the case is held, the active leg drives the marker, and running past the last leg
        // hides it.
        if (_leg >= _legs.Count) return false;
        at = _legs[_leg].at(); floor = at; label = _legs[_leg].label;
        return true;
    }
    /// <summary>
    /// Resets every piece of route state so it can be built again from scratch.
    /// </summary>
    void StrikeWay() {
        // Guards are stood down first, while the route lists they may use are still filled.
        StandGuardsDown();
        if (_checker != null) Destroy(_checker.gameObject);
        // The checker reference is cleared as well as destroyed, so later null checks see it as
        // gone.
        _checker = null; _checkSaid = 0;
        _wayBuilt = false; _wayDoors.Clear(); _legs.Clear(); _lifts.Clear();
        _leg = 0; _hoistSent = _hoistOver = false;
        _hoistLeftT = _pitT = _aloneT = 0f; _seaHallMarked = false;
        _wayLine.Clear(); _wayAt.Clear(); _wayLen = _wayS = 0f; _waySeg = 0; _wayFound = false;
        // _paNext returns to -1, the same value it starts with.
        CueStrike(); _cueNone = false; _paNext = -1;
        _shark = 0; _saidLast = _saidCore = _saidAway = false;
        SwingDam.SeaReset(); _seaOpened = false; SwingDam.SeaLineBusy = false; SwingDam.SeaBeatIn = -1f;
    }
    sealed class Card {
        public string head; public UnityEngine.Color headC;
        public string[] lines; public UnityEngine.Color[] lineC;
        public string foot; public UnityEngine.Color footC;
        public float at, len;
        public System.Action done;
        public string sting;
    }
    sealed class Said {
        public float at;
        public SwingActor who, to;
        public System.Func<Vector3> from;
        public string clip, name, text;
        public Color c;
    }
    sealed class Post {
        public Vector3 at;
        public int kind;
        public string name;
        public SwingOpponent man;
        public bool manned;
        public int slot, tries;
    }
    sealed class Plank {
        public Transform t;
        public Rigidbody rb;
        public Vector3 crest, footLocal;
        public float len, side;
        public bool seated;
    }
    /// <summary>
    /// Six levels, one for each of the six _cueClips slots.
    /// </summary>
    static readonly float[] CueLevel = { 1f, 0.8f, 0.78f, 0.76f, 0.78f, 0.8f };
    static readonly UnityEngine.Color PaC = new UnityEngine.Color(0.85f, 0.85f, 0.88f);
    /// <summary>
    /// Each beat pairs a cue name and its line with the number of seconds left at which it belongs,
    /// running from ten minutes down to one.
    /// </summary>
    static readonly (string cue, string said, float atSecondsLeft)[] PaBeats = {
        ("dam_pa_ten",  "Attention. The final stone is on site. Test sequence in ten minutes.", 600f),
        ("dam_pa_five", "Test sequence in five minutes. All crews to stations.", 300f),
        ("dam_pa_two",  "Two minutes. Clear the core level.", 120f),
        ("dam_pa_one",  "One minute.", 60f),
    };
    sealed class Horn { public Transform t; public AudioSource src; }
    sealed class OgPrompt { public string move, key, what; public System.Func<Vector3?> mark; public System.Func<bool> done; }
    static readonly string[] OgMoves = { "crawl", "letgo", "shoot", "target", "grab", "throw", "swing", "burn", "bolt", "blast", "wheel",
                                         "htarget", "hgrab", "hthrow", "bayswing", "pump" };
    static readonly string[] TurbPosts = {
        "west deck, the broken end", "west stair head", "east deck, the broken end", "east deck, mid", "east stair head",
        "east bay, by door 8", "west deck, mid", "east deck, the rail's east end", "east deck", "east deck", "east landing",
        "east bay" };
}
}
