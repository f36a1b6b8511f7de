/*
 * Holds the static state of the SwingDam component. This includes presized lists and arrays,
 * cached shader property IDs, fixed coordinate and profile tables, colour constants and a few
 * public tuning values. Every field is static, so one copy is shared by all SwingDam instances and
 * is not tied to any single component's lifetime. Anything added to these lists stays until some
 * code clears it. Readonly fixes only which list or array a field refers to, and the contents stay
 * mutable. Initializers that read other fields, such as SeaFloodCols reading the flood colours,
 * depend on C# running static initializers in textual order within this file.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        private static readonly List<UnityEngine.Mesh> _isleMeshes = new List<UnityEngine.Mesh>(8);
        private static int _siteFor = -1;
/// <summary>
/// Public and not readonly, so any code can change this 120 default at runtime, and every SwingDam
/// instance sees the new value.
/// </summary>
public static float BelowFar = 120f;
        private static Vector2[] _isleSu = new Vector2[0];
        private static readonly List<Rock> _rocks = new List<Rock>(48);
        public static readonly List<Vector3> PierCasePath = new List<Vector3>(16);
        public static readonly List<SwingRope> Ropes = new List<SwingRope>(3);
        public static readonly List<Spot> SocketStands = new List<Spot>(2);
        public static readonly List<Vector3> JewelPath = new List<Vector3>(6);
        public static readonly List<Vent> FireVents = new List<Vent>(10);
        public static readonly List<Vector3> ArcPoints = new List<Vector3>(10);
        public static readonly List<Spot> WindowPosts = new List<Spot>(6);
        public static readonly List<Transform> LooseProps = new List<Transform>(20);
        public static readonly List<Vector3> CasePath = new List<Vector3>(28);
        public static readonly List<Spot> ShoreSearch = new List<Spot>(6);
        public static readonly List<Spot> GuardPosts = new List<Spot>(24);
        /// <summary>
        /// The capacity of 5 presizes only the outer list. It starts empty, and each inner path
        /// list must be created and added separately.
        /// </summary>
        public static readonly List<List<Vector3>> PatrolLoops = new List<List<Vector3>>(5);
        public static readonly List<Vector3> BlastDoors = new List<Vector3>(5);
        private static readonly List<Zone> _zones = new List<Zone>(28);
        private static readonly List<Pose> _propHome = new List<Pose>(20);
        /// <summary>
        /// Eleven zone names. The same spellings reappear in ShutZones and YardHiddenZones, so
        /// renaming a zone means editing each array that lists it.
        /// </summary>
        private static readonly string[] RoofedZones =
 { "checkpoint", "corridorA", "corridorB", "corridorC", "hall",
          "control", "escape", "lab2", "records", "servers", "yardlift" };
        /// <summary>
        /// Eight labels, some with spaces. They are plain strings, so any lookup against them must
        /// match the exact spelling and case.
        /// </summary>
        private static readonly string[] SurfaceGroups =
 { "Outside", "Inside", "Bridge", "Approach road", "Pier", "Rock marks", "Lines out", "Story" };
        /// <summary>
        /// This list and its buffer twin each reserve room for 8192 renderer references when the
        /// class initializes, before any renderer is added.
        /// </summary>
        private static readonly List<Renderer> _unseen = new List<Renderer>(8192);
        private static readonly List<Renderer> _unseenBuf = new List<Renderer>(8192);
        /// <summary>
        /// A single WaitForEndOfFrame instance, created once with the class rather than per use.
        /// </summary>
        private static readonly WaitForEndOfFrame _frameEnd = new WaitForEndOfFrame();
        /// <summary>
        /// All seven names here also appear in ShutZones. The three ShutZones entries left out are
        /// checkpoint, corridorA and control.
        /// </summary>
        private static readonly string[] YardHiddenZones =
 { "corridorB", "corridorC", "hall", "lab2", "records", "servers", "escape" };
        private static readonly List<Renderer> _inside = new List<Renderer>(2048);
        private static readonly List<Renderer> _insideHeld = new List<Renderer>(2048);
        /// <summary>
        /// These are exactly the RoofedZones names minus yardlift, listed in a different order.
        /// That is ten names against eleven.
        /// </summary>
        private static readonly string[] ShutZones =
 { "checkpoint", "corridorA", "corridorB", "corridorC", "hall",
          "lab2", "records", "servers", "escape", "control" };
        /// <summary>
        /// Like the renderer lists above, each of these two reserves 4096 slots up front and grows
        /// past that if more are added.
        /// </summary>
        private static readonly List<Renderer> _shutList = new List<Renderer>(4096);
        private static readonly List<Renderer> _shutHeld = new List<Renderer>(4096);
        private static readonly List<Light> _shutLights = new List<Light>(8);
        private static readonly List<Light> _shutLightBuf = new List<Light>(32);
        private static readonly List<Behaviour> _shutWork = new List<Behaviour>(64);
        private static readonly List<SwingDamReader> _shutReaderBuf = new List<SwingDamReader>(48);
        private static readonly List<SwingDamButton> _shutButtonBuf = new List<SwingDamButton>(16);
        private static readonly List<Zone> _shutZoneBuf = new List<Zone>(16);
        public static readonly List<ApexTank> ApexTanks = new List<ApexTank>(10);
        private static readonly List<Transform> _apexClamps = new List<Transform>(6);
        private static readonly List<Transform> _apexCables = new List<Transform>(8);
        private static readonly List<Transform> _apexCracks = new List<Transform>(6);
        private static readonly List<Vector3> _apexCableAt = new List<Vector3>(8);
        private static readonly List<Renderer> _apexReadout = new List<Renderer>(4);
        private static readonly List<Renderer> _apexEmitterCaps = new List<Renderer>(4);
        private static readonly List<Light> _apexAll = new List<Light>(24);
        private static readonly List<float> _apexAllI = new List<float>(24);
        /// <summary>
        /// Both factors start at 1 and are not readonly, so they can be reassigned while running.
        /// </summary>
        private static float _apexBrown = 1f;
        private static float _apexEmitK = 1f;
        private static readonly List<Transform> _apexBeamParts = new List<Transform>(3);
        private static readonly List<LineRenderer> _apexArcs = new List<LineRenderer>(2);
        private static readonly List<Light> _apexRed = new List<Light>(4);
        private static readonly List<Renderer> _apexPanelScreens = new List<Renderer>(4);
        private static readonly List<Vector3> _apexClampShut = new List<Vector3>(6);
        private static readonly List<Vector3> _apexClampOut = new List<Vector3>(6);
        private static readonly List<GameObject> _apexWebs = new List<GameObject>(6);
        private static readonly List<Vector2> _apexPodUv = new List<Vector2>(24);
        private static readonly List<EmergUnit> _apexEmerg = new List<EmergUnit>(12);
        private static readonly List<Renderer> _apexExitFaces = new List<Renderer>(2);
        private static readonly List<GameObject> _apexExitWords = new List<GameObject>(2);
        /// <summary>
        /// The three-argument Color constructor leaves alpha at 1, and the same holds for every
        /// colour here built from three values.
        /// </summary>
        private static readonly Color EmergC = new Color(0.93f, 0.95f, 1f);
        private static readonly List<AxAtk> _axAtk = new List<AxAtk>(10);
        /// <summary>
        /// A set, so adding a beast already present returns false and leaves the set unchanged.
        /// </summary>
        private static readonly HashSet<SwingBeast> _axBusy = new HashSet<SwingBeast>();
        /// <summary>
        /// Both times start at -1 and are mutable statics shared by all instances.
        /// </summary>
        private static float _axSharkRamT = -1f;
        private static float _axMegRamT = -1f;
        /// <summary>
        /// Four parallel-sized lists, each presized to 5. The ways list holds references to Vector3
        /// arrays, not copies of their points.
        /// </summary>
        private static readonly List<SwingBeast> _axBeasts = new List<SwingBeast>(5);
        private static readonly List<Vector3[]> _axBeastWays = new List<Vector3[]>(5);
        private static readonly List<float> _axBeastWait = new List<float>(5);
        private static readonly List<int> _axBeastAt = new List<int>(5);
        private static readonly List<AxEagle> _axEagles = new List<AxEagle>(2);
        private static readonly List<AxShark> _axSharks = new List<AxShark>(2);
        private static readonly List<AxSubject> _axSubjects = new List<AxSubject>(3);
        /// <summary>
        /// Shader.PropertyToID maps a property name to an integer that stays the same for the rest
        /// of the run, so it is computed once here. These four IDs name _Phase, _Swim, _Stun and
        /// _Bend.
        /// </summary>
        private static readonly int IdAxPhase = Shader.PropertyToID("_Phase");
        private static readonly int IdAxSwim = Shader.PropertyToID("_Swim");
        private static readonly int IdAxStun = Shader.PropertyToID("_Stun");
        private static readonly int IdAxBend = Shader.PropertyToID("_Bend");
        private static readonly List<Vector3> tankMegHull = new List<Vector3>(96);
        /// <summary>
        /// Built once as translation to SwingApexMegalodons.JawHinge, a 5 degree turn about X and
        /// unit scale. Multiplying a point p by it gives JawHinge plus p rotated 5 degrees. Reading
        /// JawHinge here makes that class's static initialization run first.
        /// </summary>
        private static readonly Matrix4x4 TankMegJaw =
            Matrix4x4.TRS(SwingApexMegalodons.JawHinge, Quaternion.Euler(5f, 0f, 0f), Vector3.one);
        private static readonly List<ApexSeal> _axSeals = new List<ApexSeal>(3);
        private static readonly List<Renderer> _axSealLamps = new List<Renderer>(3);
        private static float _axBombFlash = -9f;
        /// <summary>
        /// Three descending heat colours. The red channel goes 4.2, then 2.2, then 0.4, and Hot and
        /// Warm exceed 1 in red and green. Alpha stays 1 for all three.
        /// </summary>
        private static readonly Color SealHot = new Color(4.2f, 1.35f, 0.25f);
        private static readonly Color SealWarm = new Color(2.2f, 0.55f, 0.08f);
        private static readonly Color SealCold = new Color(0.4f, 0.035f, 0f);
        private static readonly int IdSealC = Shader.PropertyToID("_Color");
        /// <summary>
        /// Public and mutable, so the 1.8 default can be retuned from any code.
        /// </summary>
        public static float ApexSealSeconds = 1.8f;
        private static readonly List<Renderer> _bridgeFlash = new List<Renderer>(4);
        private static readonly List<float> _shutAt = new List<float>(4);
        private static readonly List<bool> _shutWas = new List<bool>(4);
        /// <summary>
        /// Color times float scales all four channels, alpha included. The result here is (3.4,
        /// 2.652, 1.428, 3.4), and DockGlassHdr works out to (2.4, 2.064, 1.488, 2.4).
        /// </summary>
        private static readonly Color DeckStudHdr = new Color(1f, 0.78f, 0.42f) * 3.4f;
        private static readonly Color DockGlassHdr = new Color(1f, 0.86f, 0.62f) * 2.4f;
        private static float _dockNight = -1f;
        private static float _dockLit = -1f;
        private static readonly List<NavLamp> _navLamps = new List<NavLamp>(6);
        private static readonly List<Renderer> _padLamps = new List<Renderer>(16);
        private static readonly Vector2 Tc = new Vector2(-62f, 10f);
        /// <summary>
        /// Named tuple fields let callers read entries as .door and .led rather than Item1 and
        /// Item2.
        /// </summary>
        private static readonly List<(int door, Renderer led)> _pendingLeds = new List<(int, Renderer)>(16);
        private static readonly List<SwingApartmentDoor> _swingDoors = new List<SwingApartmentDoor>(24);
        private static readonly List<Way> _doorways = new List<Way>(40);
        private static readonly List<(Transform leaf, Renderer led)> _leafBars = new List<(Transform, Renderer)>(24);
        /// <summary>
        /// Three ascending values: 0, then 6.6, then 25.3.
        /// </summary>
        private static readonly float[] SideRooms = { 0f, 6.6f, 25.3f };
        /// <summary>
        /// The flights use named tuple fields. The landings list below uses unnamed ones, so its
        /// entries are read as Item1 to Item3.
        /// </summary>
        private static readonly List<(string name, Vector3 a, Vector3 b, float width)> _flights = new List<(string, Vector3, Vector3, float)>(8);
        private static readonly List<(string, Vector3, Vector3)> _landings = new List<(string, Vector3, Vector3)>(24);
        /// <summary>
        /// DoorOpening and EscapeOpening share the same 16-unit gap between their first two values
        /// and the same -1 third value. Their last values differ by about 0.2 (4.7183433 against
        /// 4.5183434).
        /// </summary>
        private static readonly Opening DoorOpening = new Opening(-8f, 8f, -1f, 4.7183433f);
        private static readonly Opening EscapeOpening = new Opening(172f, 188f, -1f, 4.5183434f);
        private static readonly Opening ControlOpening = new Opening(-29.5f, 29.5f, 9.1f, 13.7f);
        /// <summary>
        /// Both outline lists start empty with room for 360 entries each.
        /// </summary>
        private static readonly List<Vector2> _outline = new List<Vector2>(360);
        private static readonly List<Vector2> _brow = new List<Vector2>(360);
        /// <summary>
        /// The three outline arrays chain into one loop. WestHead runs from (-128, -48) to (-50,
        /// -32), and EastHead starts at (50, -32), leaving a gap of 100 units at y -32 between
        /// them.
        /// </summary>
        private static readonly Vector2[] WestHead =
        {
            V2(-128f, -48f), V2(-116f, -66f), V2(-100f, -77f), V2(-84f, -72f), V2(-68f, -54f), V2(-58f, -42.6f), V2(-50f, -32f),
        };
        /// <summary>
        /// The last pair, (110, -40), is also the first pair of Round, so the two arrays join at
        /// that point.
        /// </summary>
        private static readonly Vector2[] EastHead =
        {
            V2(50f, -32f), V2(58f, -42.6f), V2(70f, -56f), V2(86f, -64f), V2(100f, -58f), V2(110f, -40f),
        };
        /// <summary>
        /// Runs from EastHead's last pair, (110, -40), round to (-128, -48), which is WestHead's
        /// first pair. That closes the loop formed with the other two arrays, apart from the gap
        /// between the two heads.
        /// </summary>
        private static readonly Vector2[] Round =
        {
            V2(110f, -40f), V2(114f, -14f), V2(115.5f, 14f), V2(113.5f, 44f), V2(106f, 68f),
            V2(92f, 82f), V2(70f, 86.5f), V2(46f, 87.5f), V2(20f, 85.5f), V2(0f, 84f),
            V2(-20f, 84f), V2(-42f, 83f), V2(-70f, 80f), V2(-98f, 73f), V2(-118f, 60f),
            V2(-129f, 38f), V2(-133f, 10f), V2(-133f, -20f), V2(-128f, -48f),
        };
        /// <summary>
        /// Both quaternions start as identity, so rotating by either one before it is reassigned
        /// leaves a vector unchanged.
        /// </summary>
        private static Quaternion _rot = Quaternion.identity;
        private static Quaternion _inv = Quaternion.identity;
        private static readonly List<Mesh> _meshes = new List<Mesh>(64);
        private static readonly Color Ink = new Color(0.06f, 0.06f, 0.07f);
        private static readonly Color SignRed = new Color(0.78f, 0.07f, 0.06f);
        private static readonly Color SignYellow = new Color(0.98f, 0.78f, 0.12f);
        private static readonly Color SignBlue = new Color(0.08f, 0.27f, 0.62f);
        private static readonly Color Paper = new Color(0.95f, 0.95f, 0.93f);
        /// <summary>
        /// Unlike the sign colours above, this one is not readonly and can be replaced while
        /// running.
        /// </summary>
        private static Color _stencil = new Color(0.98f, 0.82f, 0.16f);
        private static readonly List<Rect> _blockers = new List<Rect>(96);
        private static readonly List<Vector3> _rounds = new List<Vector3>(16);
        /// <summary>
        /// Outlets are spaced 6.4 apart around 0. The Piers values below fall halfway between
        /// neighbouring outlets (-3.2, 3.2) and half a spacing past each end outlet (-9.6, 9.6).
        /// </summary>
        private static readonly float[] Outlets = { -6.4f, 0f, 6.4f };
        private static readonly float[] Piers = { -9.6f, -3.2f, 3.2f, 9.6f };
        private static readonly List<Vector3> _pylonArms = new List<Vector3>(12);
        private static readonly List<Spot> _towerCabs = new List<Spot>(4);
        private static readonly List<Spot> _insidePosts = new List<Spot>(12);
        /// <summary>
        /// Static readonly rather than public, so this true setting is fixed for the run and cannot
        /// be toggled from outside.
        /// </summary>
        private static readonly bool ReefFarOn = true;
        private static readonly List<ReefPiece> _reefPieces = new List<ReefPiece>(1200);
        private static readonly List<Vector3> _reefSpots = new List<Vector3>(1200);
        /// <summary>
        /// Starts at 99 and is mutable.
        /// </summary>
        private static float _reefThinnest = 99f;
        private static readonly List<DamDoor> _doors = new List<DamDoor>(8);
        /// <summary>
        /// Public and mutable, defaulting to true.
        /// </summary>
        public static bool GateAuto = true;
        /// <summary>
        /// The initializer sets only the name. Every other DamLift field keeps its default, unlike
        /// the pier and yard lifts, which both set top speed 2.4, acceleration 1.2 and the same hum
        /// name.
        /// </summary>
        private static readonly DamLift _shaftLift = new DamLift { name = "the shaft's lift" };
        private static readonly DamLift _pierLift = new DamLift
        {
            name = "the pier lift", topSpeed = 2.4f, accel = 1.2f, hum = "lift_hum"
        };
        private static readonly DamLift _yardLift = new DamLift
        {
            name = "the yard lift", topSpeed = 2.4f, accel = 1.2f, hum = "lift_hum"
        };
        private static readonly List<Renderer> _aviationLamps = new List<Renderer>(16);
        private static readonly List<Beacon> _beacons = new List<Beacon>(40);
        private static readonly List<Light> _wash = new List<Light>(4);
        /// <summary>
        /// An auto-property with a static backing value of 1. Its getter and setter are both
        /// public.
        /// </summary>
        public static float AlarmLevel { get; set; } = 1f;
        private static readonly List<float> _alarmAt = new List<float>(4);
        private static readonly List<bool> _alarmWas = new List<bool>(4);
        private static readonly List<Searchlight> _searchlights = new List<Searchlight>(4);
        /// <summary>
        /// The mask sets every bit except 2, 5, 6 and 30. Those bits add to 4 + 32 + 64 +
        /// 1073741824 = 1073741924, and the complement is -1073741925. A set bit includes that
        /// layer, so layers 2 and 5 (Unity's built-in Ignore Raycast and UI) and layers 6 and 30
        /// are left out.
        /// </summary>
        private static readonly int SearchEnv = ~((1 << 2) | (1 << 5) | (1 << 6) | (1 << 30));
        /// <summary>
        /// A fixed array of 16. A non-allocating physics query writing into it can report at most
        /// 16 hits.
        /// </summary>
        private static readonly RaycastHit[] _searchRays = new RaycastHit[16];
        private static readonly List<float> _searchOnAt = new List<float>(8);
        private static readonly List<bool> _searchOnWas = new List<bool>(8);
        private static readonly List<Spill> _spills = new List<Spill>(6);
        private static readonly List<Transform> _arms = new List<Transform>(2);
        private static readonly List<Fixture> _fixtures = new List<Fixture>(256);
        private static readonly List<Fixture> _outdoorLamps = new List<Fixture>(64);
        private static readonly List<Light> _pool = new List<Light>(10);
        /// <summary>
        /// With this comparer, sorting orders entries by their float, smallest first. For example,
        /// (4.0, a), (1.5, b), (2.2, c) becomes b, c, a. List.Sort is not stable, so entries with
        /// equal floats may come out in either order.
        /// </summary>
        private static readonly List<(float, Fixture)> _cand = new List<(float, Fixture)>(64);
        private static readonly Comparer<(float, Fixture)> _candByD =
            Comparer<(float, Fixture)>.Create((a, b) => a.Item1.CompareTo(b.Item1));
        private static readonly Color DockWarm = new Color(1f, 0.86f, 0.64f);
        /// <summary>
        /// The glass list and the bool list below have the same initial capacity of 256.
        /// </summary>
        private static readonly List<SwingCarGlass> _fitGlass = new List<SwingCarGlass>(256);
        private static readonly List<bool> _fitSeen = new List<bool>(256);
        private static readonly List<(Renderer, int)> _fitLinks = new List<(Renderer, int)>(4);
        public static readonly List<Vector3> TubePath = new List<Vector3>(12);
        /// <summary>
        /// The three slots start null until materials are assigned.
        /// </summary>
        private static readonly Material[] _seaBackdrop = new Material[3];
        /// <summary>
        /// Sixteen coordinate pairs. The first, (-1, 16), and the last, (-3, 30), are different
        /// points.
        /// </summary>
        private static readonly Vector2[] Cavern =
        {
            V2(-1f, 16f), V2(8f, 11f), V2(24f, 9f), V2(40f, 9f),
            V2(56f, 11f), V2(68f, 18f), V2(72f, 34f), V2(71f, 52f),
            V2(66f, 68f), V2(56f, 77f), V2(44f, 79.2f), V2(34f, 76f),
            V2(24f, 66f), V2(12f, 56f), V2(2f, 44f), V2(-3f, 30f),
        };
        private static readonly List<Vector3> _rockSpots = new List<Vector3>(16);
        /// <summary>
        /// Both Vector4 slots start at zero.
        /// </summary>
        private static readonly Vector4[] _seaG = new Vector4[2];
        /// <summary>
        /// Unnamed tuple fields, so each lift and its two integers are read as Item1 to Item3.
        /// </summary>
        private static readonly List<(DamLift, int, int)> _liftGates = new List<(DamLift, int, int)>(2);
        private static float _castAwayT = -1f;
        private static readonly List<Vector3> _castVerts = new List<Vector3>(4096);
        private static readonly Vector3 CastHoldMid = new Vector3(43.2f, 0f, 36.8f);
        private static readonly Vector3 CastMantaRefuge = new Vector3(30.5f, 0f, 57f);
        private static readonly Runner[] _castMantaRun = new Runner[3];
        /// <summary>
        /// The CastBody arrays are filled with new instances at initialization. The Runner arrays
        /// beside them start with default entries.
        /// </summary>
        private static readonly CastBody[] _castMantaB = { new CastBody(), new CastBody(), new CastBody() };
        private static readonly int[] _castMantaState = new int[3];
        private static readonly float[] _castMantaT = new float[3];
        private static readonly float[] _castMantaHoldAt = new float[3];
        private static readonly Vector3[] _castMantaFrom = new Vector3[3];
        private static readonly bool[] _castMantaOnLap = new bool[3];
        private static readonly CastBody _castTurtleB = new CastBody();
        /// <summary>
        /// Two fixed points at y 0, whose x and z are (53, 43) and (51.5, 63).
        /// </summary>
        private static readonly Vector3[] CastWrasseRound =
        {
            new Vector3(53f, 0f, 43f), new Vector3(51.5f, 0f, 63f),
        };
        private static readonly Runner[] _castWrasseRun = new Runner[2];
        private static readonly CastBody[] _castWrasseB = { new CastBody(), new CastBody() };
        /// <summary>
        /// Both arrays hold seven zeroed Vector3 slots.
        /// </summary>
        private static readonly Vector3[] _castIn = new Vector3[7];
        private static readonly Vector3[] _castOut = new Vector3[7];
        private static int _castVisit = -1;
        private static float _castVisitNoWayS = -99f;
        private static readonly Vector3[] _castGrouperAt = new Vector3[3];
        private static readonly float[] _castGrouperSink = new float[3];
        private static readonly float[] _castGrouperRoom = new float[3];
        private static readonly CastBody[] _castGrouperB = { new CastBody(), new CastBody(), new CastBody() };
        /// <summary>
        /// A unit vector halfway between +X and +Z. Each component is about 0.7071068, which is 1
        /// divided by the square root of 2, so its length is 1.
        /// </summary>
        private static readonly Vector3 CastCudaNE = new Vector3(0.7071068f, 0f, 0.7071068f);
        private static readonly int[] _castCudaNear = new int[3];
        private static readonly float[] _castCudaNearD = new float[3];
        /// <summary>
        /// These four values are neither readonly nor public, so only code inside SwingDam can
        /// retune them.
        /// </summary>
        private static float GiantRange = 26f, GiantScale = 3.6f;
        private static float GiantPrint = 1f, GiantDoubt = 0f;
        private static readonly Color GiantSlate = new Color(0.16f, 0.19f, 0.22f);
        private static readonly Color GiantBelly = new Color(0.62f, 0.66f, 0.68f);
        private static readonly Color GiantInk = new Color(0.02f, 0.02f, 0.025f);
        private static float _giantSide = 1f;
        private static readonly bool[] _giantFitsAt = new bool[333];
        /// <summary>
        /// Sized 17 * 9 = 153 floats, one for each cell of a 17 by 9 grid stored in a flat array.
        /// </summary>
        private static readonly float[] _giantRoomAt = new float[17 * 9];
        private static float _giantGridScale = -1f;
        /// <summary>
        /// Three single-element arrays, one slot each for a matrix and two floats.
        /// </summary>
        private static readonly Matrix4x4[] _giantM = new Matrix4x4[1];
        private static readonly float[] _giantPr = new float[1];
        private static readonly float[] _giantPh = new float[1];
        /// <summary>
        /// Ten slots, the same as the number of entries in SeaFloods and SeaFloodCols.
        /// </summary>
        private static readonly Vector4[] _hybridFlood = new Vector4[10];
        /// <summary>
        /// Public and mutable. Together with the float settings below, these can be adjusted at
        /// runtime by any code, and the change applies to all instances.
        /// </summary>
        public static bool HybridFirstFish = true;
        public static bool HybridSpots = true;
        public static bool HybridShafts = true;
        public static float HybridFloods = 0.3f;
        public static float HybridCaustics = 0.75f;
        public static float HybridLight = 0.8f;
        public static float HybridFlash = 0.75f;
        public static float HybridRoom = 0.4f;
        private static readonly List<Transform> _hybridBorrowed = new List<Transform>(40);
        private static Color _hybridSeaLight = Color.white;
        /// <summary>
        /// Cached IDs for _RoomA, _RoomB and _RoomTint, computed once like the other PropertyToID
        /// fields.
        /// </summary>
        private static readonly int HybridRoomA = Shader.PropertyToID("_RoomA");
        private static readonly int HybridRoomB = Shader.PropertyToID("_RoomB");
        private static readonly int HybridRoomTint = Shader.PropertyToID("_RoomTint");
        /// <summary>
        /// Fourteen values read as seven pairs. The first value of each pair rises from 5 to 18,
        /// and the first pair's second value is -13.6. Every profile array here has an even length
        /// and starts with -13.6 as its second value.
        /// </summary>
        private static readonly float[] ProfCanyon = {
            5f, -13.6f, 6.2f, -12.5f, 7.8f, -12.5f, 9f, -10.5f,
            10.6f, -10.5f, 12.5f, -7f, 18f, -5f,
        };
        private static readonly float[] ProfFlatE = { 11.5f, -13.6f, 16f, -6f, 22f, -5f };
        private static readonly float[] ProfLipW = { 6f, -13.6f, 9f, -30f };
        /// <summary>
        /// ProfGateE and ProfGateW share their first three pairs. They diverge at the fourth pair
        /// (9 against 6.5), and the W profile ends at -30, as ProfLipW does.
        /// </summary>
        private static readonly float[] ProfGateE = {
            1.2f, -13.6f, 2.5f, -10.5f, 4.5f, -8.5f, 9f, -8.5f, 13f, -6f
        };
        private static readonly float[] ProfGateW = {
            1.2f, -13.6f, 2.5f, -10.5f, 4.5f, -8.5f, 6.5f, -8.5f, 9f, -30f
        };
        private static readonly List<SeaLaneOut> _seaLanes = new List<SeaLaneOut>(24);
        private static readonly List<SeaBandOut> _seaBands = new List<SeaBandOut>(16);
        private static readonly List<Vector3> _checkBuf = new List<Vector3>(4096);
        /// <summary>
        /// Keys are compared with the default string comparer, so matching is case-sensitive, and a
        /// name added twice is kept once.
        /// </summary>
        private static readonly HashSet<string> _seaShaderWarned = new HashSet<string>();
        private static readonly List<Kind> _seaKinds = new List<Kind>(16);
        // Set to the batch being built so every object is tagged by what it is
        private static string _seaBuilding = "life";
        /// <summary>
        /// A set keyed on UnityEngine.Object, so the same object is held at most once however often
        /// it is added.
        /// </summary>
        private static readonly HashSet<UnityEngine.Object> _seaOwned =
            new HashSet<UnityEngine.Object>();
        private static readonly List<SeaWarm> _seaWarm = new List<SeaWarm>(16);
        private static readonly Matrix4x4[] _warmM = new Matrix4x4[1];
        private static readonly float[] _warmF = new float[1];
        /// <summary>
        /// Presized for 8 entries. Reading a missing key through the indexer throws, and adding an
        /// existing key with Add throws.
        /// </summary>
        private static readonly Dictionary<string, Transform> _seaRoots =
            new Dictionary<string, Transform>(8);
        /// <summary>
        /// Six labels, indexed 0 to 5.
        /// </summary>
        private static readonly string[] SeaOffNames =
            { "none", "reef", "schools", "cast", "light", "all art" };
        private static readonly Color FloodWarm = new Color(1f, 0.86f, 0.62f);
        private static readonly Color FloodNeutral = new Color(1f, 0.95f, 0.85f);
        private static readonly Color FloodViolet = new Color(0.75f, 0.7f, 1f);
        /// <summary>
        /// Ten Vector4 entries. Their second component comes from a Yw call made during static
        /// initialization. The count matches SeaFloodCols and the ten-slot flood arrays.
        /// </summary>
        private static readonly Vector4[] SeaFloods =
        {
            new Vector4(54f, Yw(-12f), 68f, 7f), new Vector4(36f, Yw(-12f), 67f, 7f),
            new Vector4(52.5f, Yw(-12.8f), 57f, 6.5f), new Vector4(52.5f, Yw(-12.8f), 49f, 6.5f),
            new Vector4(52.5f, Yw(-12.8f), 41f, 6.5f), new Vector4(38.5f, Yw(-12.8f), 41f, 6f),
            new Vector4(45f, Yw(-9.5f), 30f, 11f), new Vector4(45f, Yw(-11.5f), 12f, 7f),
            new Vector4(46f, Yw(-14f), 21.4f, 7f), new Vector4(37.9f, Yw(-12.5f), 15.3f, 10f),
        };
        /// <summary>
        /// Each colour is scaled on all four channels before converting to Vector4. FloodWarm * 1.6
        /// gives (1.6, 1.376, 0.992, 1.6). These initializers read FloodWarm, FloodNeutral and
        /// FloodViolet, which is why those fields are declared above this one.
        /// </summary>
        private static readonly Vector4[] SeaFloodCols =
        {
            FloodWarm * 1.6f, FloodWarm * 1.5f, FloodNeutral * 1.5f, FloodNeutral * 1.5f,
            FloodNeutral * 1.5f, FloodNeutral * 1.3f, FloodWarm * 1.6f, FloodWarm * 1.7f,
            FloodNeutral * 1.5f, FloodViolet * 1.4f,
        };
        /// <summary>
        /// Two zeroed slots.
        /// </summary>
        private static readonly Vector3[] SeaBubbleAt = new Vector3[2];
        private static float SeaCaseS = -1f;
        private static Vector3 SeaEyeFwd = Vector3.back;
        private static float SeaHushT = -1f;
        /// <summary>
        /// Both ages start at 999 and are mutable.
        /// </summary>
        private static float SeaFlashAge = 999f, SeaThudAge = 999f;
        private static int SeaScaleShark = -1;
        private static float SeaRevealAge = -1f, SeaFlashGain = 1f;
        public static float SeaBeatIn = -1f;
        private static readonly Vector4[] _seaShadow = new Vector4[4];
        private static readonly Vector4[] _floodPosNow = new Vector4[10];
        private static readonly Vector4[] _floodColNow = new Vector4[10];
        private static readonly Vector4[] _shadowNow = new Vector4[4];
        /// <summary>
        /// Thirty-nine values that split evenly into 13 triples, such as (50, 68, -13.6). In every
        /// triple, only the third value is negative.
        /// </summary>
        private static readonly float[] GroundSpots = new float[]
        {
            50f, 68f, -13.6f, 58f, 68f, -10.5f, 62f, 68f, -6.8f, 58f,
            50f, -13.6f, 64.5f, 50f, -6f, 36f, 50f, -13.6f, 34f, 50f,
            -21f, 52f, 33f, -9.5f, 47f, 24f, -15.1f, 36.5f, 14f, -14f,
            32f, 12f, -8.4f, 30f, 18f, -22.6f, 32f, 24f, -23.2f,
        };
        private static float _seaFlashAt = -99f;
        private static readonly List<Runner> _runners = new List<Runner>(24);
        private static readonly Runner[] _sharkRun = new Runner[6];
        private static readonly Vector3[] _sharkAt = new Vector3[6];
        /// <summary>
        /// Six points, all sharing the same Yw(-18f) height. This matches the six-slot shark arrays
        /// around it.
        /// </summary>
        private static readonly Vector3[] SharkRefuge =
        {
            new Vector3(20f, Yw(-18f), 51f), new Vector3(25f, Yw(-18f), 46f),
            new Vector3(16f, Yw(-18f), 44f), new Vector3(22f, Yw(-18f), 40f),
            new Vector3(26f, Yw(-18f), 41f), new Vector3(21f, Yw(-18f), 45f),
        };
        private static readonly int[] _sharkGone = new int[6];
        private static readonly float[] _sharkGoneT = new float[6];
        private static readonly Vector3[] _sharkGoneFrom = new Vector3[6];
        private static readonly Vector3[] _sharkGoneFwd = new Vector3[6];
        /// <summary>
        /// Three fixed integers: 2, 3 and 5.
        /// </summary>
        private static readonly int[] ScaleCandidates = { 2, 3, 5 };
        private static int _strike = -1;
        private static float _strikeHitAt = -99f;
        /// <summary>
        /// The same base colour is scaled by 1.2 here and by 2.6 in SeaLampHdrOld. That gives (0.9,
        /// 1.08, 1.2, 1.2) here and (1.95, 2.34, 2.6, 2.6) there.
        /// </summary>
        private static readonly Color SeaLampHdr = new Color(0.75f, 0.9f, 1f) * 1.2f;
        private static readonly float SeaPitch = 8.5f;
        private static readonly bool LightTubeFloor = true;
        /// <summary>
        /// Static readonly, like the flags around it, so 600 is fixed for the run.
        /// </summary>
        private static readonly int LightSnowCount = 600;
        private static readonly bool LightBeams = true;
        private static readonly bool LightCookieOn = true;
        private static readonly Vector3 LightHeadHalf = new Vector3(0.15f, 0.13f, 0.17f);
        private static readonly Color LightCookieColour = new Color(0.75f, 0.95f, 1f);
#pragma warning restore 414
        private static float _ltRigAt = -99f, _ltFogAt = -99f;
        private static readonly int LtHull = Shader.PropertyToID("_Hull");
        private static readonly int LtHim = Shader.PropertyToID("_Him");
        private static readonly int LtSeaHim = Shader.PropertyToID("_SeaHim");
        /// <summary>
        /// Ten entries, each from 0 to 4, matching the ten entries of LightHeadAt below.
        /// </summary>
        private static readonly int[] LightHeadKind = { 0, 1, 0, 0, 0, 1, 3, 4, 2, 2 };
        private static readonly float[] LightHeadAt = { 69f, 69f, 57f, 49f, 41f, 41f, 0f, 0f, 7.5f, 16.5f };
#pragma warning disable 414
        private static readonly List<UnityEngine.Object> _ownedOld = new List<UnityEngine.Object>(96);
        private static readonly List<RoomSwapOld> _roomSwapsOld = new List<RoomSwapOld>(64);
        private static readonly List<Renderer> _roomBufOld = new List<Renderer>(256);
        private static readonly List<(int, Fixture)> _roomTakenOld = new List<(int, Fixture)>(12);
        private static readonly List<Fixture> _roomAddedOld = new List<Fixture>(12);
        private static readonly List<ShoalOld> _shoalsOld = new List<ShoalOld>(8);
        private static readonly List<RunnerOld> _runnersOld = new List<RunnerOld>(24);
        /// <summary>
        /// Both arrays have six slots. The Runner-type slots start at their default value.
        /// </summary>
        private static readonly RunnerOld[] _sharkRunOld = new RunnerOld[6];
        private static readonly Vector3[] _sharkAtOld = new Vector3[6];
        private static int _strikeOld = -1;
        private static float _strikeHitAtOld = -99f;
        private static readonly Color SeaLampHdrOld = new Color(0.75f, 0.9f, 1f) * 2.6f;
        private static readonly Material[] _seaBackdropOld = new Material[3];
        /// <summary>
        /// These sixteen pairs are identical, entry for entry, to Cavern.
        /// </summary>
        private static readonly Vector2[] CavernOld =
        {
            V2(-1f, 16f), V2(8f, 11f), V2(24f, 9f), V2(40f, 9f),
            V2(56f, 11f), V2(68f, 18f), V2(72f, 34f), V2(71f, 52f),
            V2(66f, 68f), V2(56f, 77f), V2(44f, 79.2f), V2(34f, 76f),
            V2(24f, 66f), V2(12f, 56f), V2(2f, 44f), V2(-3f, 30f),
        };
        private static readonly List<Vector3> _rockSpotsOld = new List<Vector3>(16);
        /// <summary>
        /// Seven entries. Indices 1 to 6 hold the described moves.
        /// </summary>
        private static readonly string[] RvMoveName =
        {
            "",
            "the pour",
            "over the end wall into the sleeve",
            "back over the end wall to the hall",
            "the sleeve breaks: away behind the Gate",
            "back to the sleeve",
            "back to the hall",
        };
        private static readonly Vector3 RvWaitC = new Vector3(55f, Yw(-10f), 62f);
        private static readonly Vector3 RvParkC = new Vector3(56f, Yw(-7f), 30f);
        /// <summary>
        /// PI / 3.125 is about 1.0053 radians, roughly 57.6 degrees.
        /// </summary>
        private static readonly float RvWalkPhi = Mathf.PI / 3.125f;
        /// <summary>
        /// 13.5 degrees converted to radians, about 0.2356.
        /// </summary>
        private static readonly float RvWalkSweep = Mathf.Deg2Rad * 13.5f;
        /// <summary>
        /// Seven entries. The two whose second value is 0 carry a nonzero fourth value (2.3 and
        /// 3.4), and the other five have 0 as the fourth value.
        /// </summary>
        private static readonly Vector4[] SchAnthiasAt = {
            new Vector4(52f, -10.5f, 70.5f, 0f),
            new Vector4(36f, 0f, 67f, 2.3f),
            new Vector4(52.5f, -9.7f, 57f, 0f),
            new Vector4(52f, -9.7f, 49f, 0f),
            new Vector4(55f, -9.7f, 41f, 0f),
            new Vector4(51f, 0f, 33f, 3.4f),
            new Vector4(45f, -11f, 13.5f, 0f),
        };
        /// <summary>
        /// Every schooling array from here down has 16 slots, more than the 7 entries in
        /// SchAnthiasAt.
        /// </summary>
        private static readonly Vector3[] _schHome = new Vector3[16];
        private static readonly float[] _schTuck = new float[16];
        private static readonly float[] _schShrink = new float[16];
        private static readonly float[] _schTurn = new float[16];
        private static readonly float[] _schDrop = new float[16];
        private static readonly Vector4[] _schCentre = new Vector4[16];
        private static readonly Vector4[] _schAxis = new Vector4[16];
        private static readonly Vector4[] _schMove = new Vector4[16];
        private static readonly Vector4[] _schShape = new Vector4[16];
        private static readonly Vector4[] _schFace = new Vector4[16];
        private static readonly Vector4[] _schTint = new Vector4[16];
        private static readonly Vector4[] _schTint2 = new Vector4[16];
        private static readonly Vector4[] _schRepA = new Vector4[16];
        private static readonly Vector4[] _schRepB = new Vector4[16];
        private static float _showFreeNext = -1f;
        private static float _showPeak = 1f;
        /// <summary>
        /// Five sound names, indexed 0 to 4.
        /// </summary>
        private static readonly string[] SndNew =
        {
            "sea_room",
            "reef_crackle",
            "sea_thunder_under",
            "sea_giant_pass",
            "fish_rush",
        };
        private static float _sndPitch = 1f;
        private static float _sndHushT = -1f;
        private static float _sndRevealT = -1f;
        private static float _sndGroanIn = 25f;
        private static float _sndBubbleIn = 10f;
        private static string _sndRollName = "sea_thunder_under";
        private static float _sndRollCut = 22000f;
        /// <summary>
        /// Eight preallocated slots.
        /// </summary>
        private static readonly SwingDam.SndShot[] _sndQ = new SwingDam.SndShot[8];
        /// <summary>
        /// Three entries, each starting at -9.
        /// </summary>
        private static readonly float[] _sndLast = { -9f, -9f, -9f };
        private static readonly List<CountBoard> _countBoards = new List<CountBoard>(4);
        private static float _count = -1f;
        /// <summary>
        /// Starts at int.MinValue.
        /// </summary>
        private static int _countShown = int.MinValue;
        private static readonly Color CountAmber = new Color(1f, 0.74f, 0.22f);
        private static readonly Color CountRed = new Color(1f, 0.2f, 0.12f);
        private static readonly Color CountGreen = new Color(0.35f, 1f, 0.55f);
        private static readonly Color HollisGold = new Color(0.95f, 0.78f, 0.4f);
        private static readonly Color ScreenCyan = new Color(0.6f, 0.92f, 1f);
        private static int _trackN = 47;
        private static readonly List<Transform> _trackBars = new List<Transform>(10);
        /// <summary>
        /// Unnamed tuple fields, so each entry's name and position are read as Item1 and Item2.
        /// </summary>
        private static readonly List<(string, Vector3)> _darkFittings
            = new List<(string, Vector3)>(4);
        private static readonly List<GameObject> _paneCracks
            = new List<GameObject>(10);
        private static readonly List<Vector3> _hallPosts = new List<Vector3>(12);
        private static readonly float[] _pitSouth = new float[41];
        private static readonly List<(Vector3, Renderer)> _hallDead
            = new List<(Vector3, Renderer)>(3);
        private static readonly Transform[] _fins = new Transform[2];
        /// <summary>
        /// Both arrays are declared in one statement, and each has two slots, matching the two fin
        /// transforms above.
        /// </summary>
        private static readonly float[] _finAlong = new float[2], _finRoll = new float[2];
        private static readonly List<HallBloodPatch> _hallBloods
            = new List<HallBloodPatch>(3);
        /// <summary>
        /// The only colour here built with an explicit alpha, 0.85.
        /// </summary>
        private static readonly Color BloodColour = new Color(0.30f, 0.008f, 0.008f, 0.85f);
        private static readonly List<Vector3> _corrFire = new List<Vector3>(6);
        private static readonly List<Vector3> _corrFile = new List<Vector3>(6);
        private static readonly List<Vector3> _corrKnot = new List<Vector3>(5);
        private static readonly List<CorrTube> _corrTubes = new List<CorrTube>(24);
        /// <summary>
        /// Three-slot arrays. The first two start at 1, and the rate and the integer arrays start
        /// at 0.
        /// </summary>
        private static readonly float[] _corrK = { 1, 1, 1 };
        private static readonly float[] _corrKTo = { 1, 1, 1 };
        private static readonly float[] _corrKRate = { 0, 0, 0 };
        private static readonly int[] _corrMost = { 0, 0, 0 };
        private static readonly int[] _corrLook = { 0, 0, 0 };
        private static int _d5Phase = -1;
        private static readonly Color D5White = new Color(1f, 0.96f, 0.88f);
        private static readonly Color D5Red = new Color(1f, 0.07f, 0.05f);
        private static readonly Color D5Blue = new Color(0.08f, 0.22f, 1f);
        /// <summary>
        /// Four values, each 11 below the last: -62, -73, -84, -95.
        /// </summary>
        private static readonly float[] YFarU = { -62f, -73f, -84f, -95f };
        private static readonly List<Vector3> _yRank = new List<Vector3>(12);
        private static readonly List<Vector3> _yFar = new List<Vector3>(48);
        private static readonly List<Vector3> _ySwat = new List<Vector3>(10);
        private static readonly List<Vector3> _yCol = new List<Vector3>(24);
        private static readonly List<Vector3> _yColPath = new List<Vector3>(3);
        private static readonly List<Vector3> _yArrive = new List<Vector3>(3);
        /// <summary>
        /// The four truck arrays each hold four zeroed slots.
        /// </summary>
        private static readonly Vector3[] _yTruck = new Vector3[4];
        private static readonly Vector3[] _yTruckStart = new Vector3[4];
        private static readonly float[] _yTruckYaw = new float[4];
        private static readonly float[] _yTruckStartYaw = new float[4];
        /// <summary>
        /// Slots 0 and 1 are null, and only slots 2 and 3 hold lists, each presized to 48. Reading
        /// a path for index 0 or 1 gives null.
        /// </summary>
        private static readonly List<Vector3>[] _yTruckPath =
            { null, null, new List<Vector3>(48), new List<Vector3>(48) };
    }
}
