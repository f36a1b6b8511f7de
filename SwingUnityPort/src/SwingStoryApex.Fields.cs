using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
using static Swing.UnityPort.SwingLockOn;

namespace Swing.UnityPort
{
    // Members the other pieces of the apex story use but no piece declared.
    public sealed partial class SwingStoryApex : MonoBehaviour, IThing
    {
        private Vector3 eagleAt;
        private Vector3 eagleStart;
        private float nextEagleHit;
        private float eaglePhase;
        private float eagleBurn;
        private float eagleAge;
        private bool eagleDown;
        private float escortAt;
        private int escortCount;
        private Vector3 catLanding;
        private Vector3 orbitCentre;
        private bool swooping;
        private float nextSwoop;
        private bool _mapFilm;
        private SwingRaptorRig chaseBird;
        private Transform _set;
        private SwingFormChange eagleChange;
        private const string GiantForm = "GORILLA"; // chosen: the form the giant ape takes
        private SwingApexGiant.TowerApe _ape;
        private Vector3 eagleOut;
        private Rigidbody captive;
        private SwingCutscene _film;
        private TalonPass talonPass;
        private Vector3 swoopEnd;
        private const float HoleBank = 3f; // chosen: metres above the hole
        private SwingPlayerMotor _motor;
        private Vector3 outsideFace;
        private Vector3 _faceFoot;
        private Vector3 _faceN;
        private float _roofY;
        private const float FillSeconds = 2.5f; // chosen: metres he hangs below the talons, and seconds its roar fills the bar
        private Bounds _tower;
        private const string CatFallFilm = "THE TOWER · CATFALL"; // chosen
        private SwingBigCat fallingCat;
        private const float U = 6.76f; // the same metres-per-unit scale SwingLockOn keeps
        private SwingRival.TowerSet _streetSet;
        private Vector3 _streetL;
        private bool _hero;
        public static float StreetFormShare = 0.2f; // chosen
        public static int StreetSprays = 3; // chosen
        public static float StreetHurtEnds = 0.4f; // chosen
        private St _st;
        private bool _armyLeaving;
        private Vector3 _streetFoe;
        private bool _streetMet;
        private bool _vOpen;
        private bool _vLowSaid;
        private bool _dropDue;
        public static float ElephantAt = 0.5f; // chosen
        private float _wolvesH0;
        private Part _part;
        private bool _streetTaken;
        private Vector3 _wolfAt;
        private float _wolfHealth;
        private const string WolfFilm = "THE TOWER · WOLF"; // chosen
        private Vector3 _dropFrom;
        private bool _test;
        private const float FinHoldFor = 1.2f; // chosen: seconds
        private string _endText;
        private bool _endRings;
        private float _endLine;
        private static SwingStoryApex _it;
        private static readonly Dictionary<string, string> ManTexts = new Dictionary<string, string>();
        private static readonly string[] StoryColonel = new string[0];
        private static readonly string[] StoryShark = new string[0];
        private const string FirstColonel = "colonel_first"; // chosen
        private const string FirstShark = "shark_first"; // chosen
        // His barks, one a Bark in its order (TryBark reads Barks[(int)b]), named as his first
        // line is; their sound (Resources/VO) and words are not in the first commit, so they play
        // as missing lines.
        private static readonly string[] BarksColonel = { "colonel_on", "colonel_hit", "colonel_off", "colonel_still", "colonel_low" };
        private static readonly string[] BarksShark = { "shark_on", "shark_hit", "shark_off", "shark_still", "shark_low" };
        private static readonly int[] _storyAt = new int[2];
        private static readonly HashSet<string> _heard = new HashSet<string>();
        public static bool ManTalks = true;
        private float _vBarkAt;
        private float _vQuietUntil;
        private SwingApexGiant.TowerApe _vApe;
        private string _vForm;
        private bool _vRiding;
        public static bool RoofRounds;
        private float _vGripLost;
        private float _vGripWas;
        private float _vLullAt;
        private static readonly float[] BarkChance = { 1f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f }; // chosen
        private static SwingJobs.Job _job;
        private const string Key = SwingJobs.TowerKey;
        private const string Name = "THE APEX"; // chosen
        private float _partT;
        private Collider _towerCol;
        private SwingApexGiant.TowerApe.Shape _shape;
        private Bounds _building;
        private Vector3 _faceSide;
        private float _findAt;
        private Rigidbody _rb;
        private SwingSubwaySnake subwaySnake;
        private SwingCrocHall sewerHall;
        private SwingElephant _ele;
        private SwingApexGiant.SeaMega _sea;
        private const string CatManFilm = "THE TOWER · CATMAN"; // chosen
        private const string WolfManFilm = "THE TOWER · WOLFMAN"; // chosen
        private const string PythonFilm = "THE TOWER · PYTHON"; // chosen
        private const string SnakeManFilm = "THE TOWER · SNAKEMAN"; // chosen
        private const string ManSnakeFilm = "THE TOWER · MANSNAKE"; // chosen
        private const string CrocFilm = "THE TOWER · CROC"; // chosen
        private const string MegaFilm = "THE TOWER · MEGA"; // chosen
        private bool _seaDown;
        private SwingActor damMan;
        private static Vector3 DamLedge => SwingDam.SpillwayShore; // chosen: the ledge is taken as the spillway shore
        private int _from;
        private const string SeaKey = "swing.story.apex.sea"; // the sea checkpoint, as the save carries it
        public static bool StreetFromY;
        private const string StreetKey = "swing.story.apex.street"; // the street checkpoint, as the save carries it
        private float _perchAt;
        private int _perched;
        private Vector3 perch;
        private SwingProceduralRig _hisRig;
        private float beatAge;
        private float damCombo;
        private bool damAnimals;
        private Vector3 suspendedAt;
        private bool triggerWasHeld;
        private static readonly Color ReceiverBlue = new Color(0.35f, 0.7f, 1f); // chosen
        private LineRenderer fieldRing;
        private const float FieldRadius = 9f; // chosen: metres of the receiver field
        private LineRenderer fieldBolt;
        private Light strikeWarning;
        private float fieldCharge;
        private ParticleSystem chargeAura;
        private float heldAge;
        private Transform[] auraBones;
        private ParticleSystem.Particle[] auraParticles;
        private Material auraMaterial;
        private SwingRaptorRig damEagle;
        private SwingReptileRig damCroc;
        private SwingPrimate damApe;
        private SwingBigCat damCat;
        private SwingSnake damSnake;
        private SwingGoreBody trackedForm;
        private float previousFormLife;
        private float guardDamage;
        private bool fieldIntroduced;
        private LastBeat lastBeat;
        private SwingElectricArc damArc;
        private bool receiverPowered;
        private bool webHeld;
        // What he webs up to after the core: the dish's exit, the ring of amber lamps over the
        // chamber's aperture (SwingDam.DishExitMark), a lock-on target while that web is asked.
        private readonly IThing dishExit = new DishExit();
        private sealed class DishExit : IThing
        {
            public Vector3 LockPoint => SwingDam.DishExitMark;
            public bool Lockable => DishReturn;
        }
        private const float BreakGuard = 40f; // chosen: guard damage that breaks it
        private float staggerUntil;
        private float nextAttack;
        private int attackIndex;
        private Vector3 strikeFrom;
        private bool sharkTaken;
        private const float RevealStandFor = 1.7f; // chosen: metres / seconds of the man standing
        private float _dTake;
        private float _dT;
        private Vector3 _dLeapDir;
        private float _dVx;
        private float _dVy0;
        private Vector3 _dLeapL;
        private float _dY0;
        private bool _dropLanded;
        private bool _dropManGone;
        private bool _dWolfGrown;
        private bool _dWolfGone;
        private bool _dGathered;
        private bool _dLeapt;
        private bool _dManBack;
        private bool _dManGone2;
        private bool _dEleGrown;
        private bool _dEleUp;
        private bool _dEleStood;
        private bool _dRootSet;
        private bool _holeOn;
        private Vector3 _dropD;
        private Vector3 _dropAxis;
        private float _eleS;
        private float _eleH;
        private float _eleLen;
        private float _eleKg;
        private float _wolfS;
        private float _wolfHm;
        private float _holeR;
        private float _holeDeep;
        private const float LeapX = 14f; // chosen: metres of the wolf's leap
        private float _dropYaw;
        private const float LeapUp = 6f; // chosen: metres the leap rises
        private float _dSwell1;
        private float _dGone1;
        private float _dWolf;
        private float _dTA;
        private float _dShrink;
        private float _dMan;
        private float _dSwell2;
        private float _dGone2;
        private float _dEle;
        private float _dTL;
        private Transform _dropRoot;
        private SwingBeast _wolf;
        private const int SetMask = ~0; // chosen: every layer
        private Vector3 _dHeldDir;
        private Vector3 _dRootWas;
        private Vector3 _eleRest;
        private float _eleRestYaw;
        private SwingFormChange _dfc;
        private Light _dropLight;
        private SkinnedMeshRenderer _dfcSmr;
        private bool _dfcGrow;
        private Mesh _growMesh;
        private MaterialPropertyBlock _growMpb;
        private Vector3 _holeAt;
        private readonly List<Chunk> _chunks = new List<Chunk>();
        private static Material _crDark;
        private static Material _crDeep;
        private static Material _crAsph;
        private static Material _crCrack;
        private static Material _crEarth;
        private static Material _crRebar;
        private const float FilmAt = 240f; // chosen: metres out a map film looks from
        private static GameObject _roadCut;
        private static MeshRenderer _roadWas;
        private static Mesh _roadCutMesh;
        private static MeshCollider breachedRoad;
        private static Mesh intactRoad;
        private static readonly List<CV> _clipA = new List<CV>();
        private static readonly List<CV> _clipB = new List<CV>();
        private const float FrameAspect = 1.7777778f; // chosen: a 16:9 frame
        private const float RocksT1 = 3f; // chosen: seconds of the first rocks shot
        private GameObject _model; // the film jet's generated template
        private const float FighterJetDim = 17f; // chosen: metres of a fighter
        private const float MaxJetDim = 20f; // chosen: metres at most
        private readonly List<Bounds> _roofs = new List<Bounds>();
        private const float ChangeIn = 1.2f; // chosen: seconds into the fall of the change
        public static int RowPart = -1;
        public static bool RowTest;
        // The legs the map offers, in PartNow's order (0 the climb ... 7 the sea, 8 the dam's end),
        // named by the stages they retry from (the crown's, 1, has none); each is begun from the
        // map's row (FromRowPart, BeginAtSea, StartDamEnding).
        public static readonly string[] PartNames = { "THE CLIMB", "THE TOP", "THE GIANT EAGLE", "THE STREET", "THE WOLF",
            "THE LINE", "THE FLOODED GATE", "THE SEA", "THE LAST STRIKE" };
        public static readonly bool[] PartBuilt = { true, true, true, true, true, true, true, true, true };
        private int _seaNext;
        private int _round;
        private bool _revealed;
        private bool _growing;
        private bool _manShown;
        private bool _finOn;
        private bool _finHeld;
        private float _finHeldFor;
        private bool _manTaken;
        private SwingRival.TowerSet _manSet;
        private Vector3 _revealMan;
        private SwingActor revealActor;
        private Vector3 _revealOut;
        private Vector3 _revealStand;
        private const float RevealStandUp = 2.4f; // chosen: seconds into the reveal film he starts to stand
        private float _turnAskAt;
        public static float RoundTwoGaps = 0.6f; // chosen
        private Component _swatter; // chosen type: only ever cleared here
        private bool _swatDone;
        private float _swatAsk;
        private float _jetNext;
        public static int ManSprays = 3; // chosen
        public static float ManHurtEnds = 0.4f; // chosen
        public static float GrabAt = 0.8f; // chosen: the settings default of the grab share
        private const string GrabLine = "HE'S HURT · GRAB ONTO HIM";
        private readonly SwingAsk[] _finAsks = new SwingAsk[4];
        private const string HoldLine = "HOLD ON TO HIM"; // chosen
        private const string FinishLine = "FINISH HIM"; // chosen
        private const string TunnelsCue = "apex_tunnels"; // chosen
        public static int UnderSet;
        private static string _underStingOwner;
        private static string _underThen;
        private static string _underNow;
        private static string _underOwner;
        private const string SnakeCue = "apex_snake"; // chosen
        public static int SnakeTakes;
        private const string DarkCue = "apex_dark"; // chosen
        public static int DarkTakes;
        private const string CrocCue = "apex_croc"; // chosen
        public static int CrocTakes;
        private const string CrocFightCue = "apex_crocfight"; // chosen
        public static int CrocFightTakes;
        private const string StrikeCue = "apex_strike"; // chosen
        public static int StrikeTake;
        private const string EyesCue = "apex_eyes"; // chosen
        public static int EyesTake;
        private static float _underStingLen;
        private static float _underStingAt;
        private static bool _underStingHeard;
        private Part _scorePart;
        private bool _ringOut;
        private bool _seaEnded;
        private Score _score;
        private bool _scoreHooked;
        private int _scoreBeat;
        private bool _landHeard;
        private int _scoreTakes;
        public static int ClimbTakes = 3;
        public static int CrownTakes;
        public static int CatTakes;
        public static int WolfTakes;
        private const string ClimbCue = "apex_climb"; // chosen
        private const string CrownCue = "apex_crown"; // chosen
        private const string FallCue = "apex_fall"; // chosen
        public static int FallTake;
        private const string LandCue = "apex_land"; // chosen
        public static int LandTake;
        private const string CatCue = "apex_cat"; // chosen
        private const string WolfCue = "apex_wolf"; // chosen
        private const string CatStingCue = "apex_catsting"; // chosen
        public static int CatStingTake;
        private const string WolfStingCue = "apex_wolfsting"; // chosen
        public static int WolfStingTake;
        private bool _stingHeard;
        private float _stingLen;
        private float _stingAt;
        private static int[] _stFam;
        public static bool SeaFromY;
        private Vector3 _outfall;
        private float _outfallYaw;
        private Vector3[] _eight;
        private bool _seaFilmed;
        private SwingFormChange seaChange;
        private const string SeaForm = "MEGALODON"; // chosen
        private float _eightStep;
        // The metres a point of the 8 is moved in (-) or out along its ring's radius, tried in this
        // order until it has clear water round it (OffLand): on the ring first, then 20 m steps
        // either way to 200 m, so the island's loop can run through the channel between the
        // island and the city's coast.
        private static readonly float[] EightOffs = { 0f, -20f, 20f, -40f, 40f, -60f, 60f, -80f, 80f, -100f, 100f,
            -120f, 120f, -140f, 140f, -160f, 160f, -180f, 180f, -200f, 200f };
        private Bounds _eightBox;
        // The sewer's outfall: the flooded hall's bore ends over the sea at its lip; with no hall
        // yet, where the hall the gate builds (169 m back from the line's first platform, turned
        // round, BuildHallAt) ends its shortest bore, 108 + 72 m on (SwingCrocHall.BuildApproach).
        // OutfallSpot walks from there to the shore. With no line there is no sewer, and the city's
        // middle stands in.
        private Vector2 OutfallXZ
        {
            get
            {
                if (sewerHall) return new Vector2(sewerHall.Lip.x, sewerHall.Lip.z);
                if (!LineReady) return Vector2.zero;
                Vector3 p = Platform(0);
                return new Vector2(p.x, p.z - 169f - 108f - 72f);
            }
        }
        private float _seaDownAt;
        private SwingActor _seaMan;
        private float _seaManUp;
        private bool _seaManHeld;
        private readonly List<Heli> _helis = new List<Heli>();
        private float _heliMade;
        private float _heliNext;
        private const string SeaCue = "apex_sea"; // chosen
        public static int SeaTakesSet;
        private Vector3 _seaManFeet;
        private float _seaManYaw;
        private Vector3 _seaManRock;
        private const float RocksT2 = 4f; // chosen: seconds of the second rocks shot
        private bool craterOpen;
        private float fallSpeed;
        private const string SewerScore = "apex_sewer"; // chosen
        private bool enteredHall;
        private readonly List<Jet> _jets = new List<Jet>();
        // The army's foe: at sea the megalodon till it is down (its top on the water), else the ape.
        private bool FoeOk => _part == Part.Sea ? _sea != null && !_seaDown : _ape != null && _ape.Root != null;
        private Vector3 FoeChest => !FoeOk ? Vector3.zero : _part == Part.Sea ? _sea.TopPoint
            : _ape.Root.position + Vector3.up * 4f; // chosen: 4 m up its root
        private const float JetSpeed = 170f; // chosen: metres per second of a pass
        private int damMove;
        private Vector3 comboPrev;
        private float humanStagger;
        private Vector3 comboFrom;
        private LineRenderer damWeb;
        private Vector3 diveTarget;
        public static readonly string[] PartNotes = { "", "", "", "", "", "", "", "", "" };
        public static readonly string[] TurnOpts = { "A THEN B", "A", "B", "B THEN A" };
        public static readonly string[] OneOpts = { "A", "B" };


        // One fighter pass: c is its closest point, reached at tClose; it lives half seconds
        // either side of that.
        private sealed class Jet
        {
            public SwingAircraftBuild.Rig rig;
            public Vector3 c, dir, aim;
            public float speed, tClose, half, fireLeft, fireNext;
            public bool atHim, fired, heard;
            public GameObject gun;
            private Transform _point;
            // The spot a metre behind the film jet, made under it the first time it is asked for.
            public Transform point
            {
                get
                {
                    if (_point == null && gun != null)
                    {
                        _point = new GameObject("jet point").transform;
                        _point.SetParent(gun.transform, false);
                    }
                    return _point;
                }
            }
            public float began;
            public Vector3 heading;
        }

        private sealed class Heli
        {
            public SwingStoryDamChopper c;
            public bool gun;
            public float cycleAt;
        }

        // Smooths a followed point across frames; frame below 0 means not yet set.
        private sealed class FallKeep
        {
            public Vector3 off, last;
            public int frame = -1;
        }

        // Builds a jet rig flying along dir, closest to start at tClose, and adds it to the passes.
        private void MakeJet(Vector3 start, Vector3 dir, float speed, float tClose, bool atHim, Transform parent)
        {
            var rig = SwingAircraftBuild.Build(SwingAircraftBuild.Type.SuperHornet, parent != null ? parent : _set,
                start, Quaternion.LookRotation(dir, Vector3.up));
            _jets.Add(new Jet
            {
                rig = rig, c = start, dir = dir.normalized, speed = speed, tClose = tClose,
                half = 900f / Mathf.Max(1f, speed), atHim = atHim // chosen: 900 m either side
            });
        }

        private sealed partial class TowerScene
        {
            internal List<SwingCutscene.Cue> cues;
            internal Func<Vector3> ape, look6;
            internal Vector3 g0, up, perch, perchAlong, e3, e4, e5, e6, him, head, keepSide;
            internal float w6, span;
            internal SwingStoryApex owner;
            internal SwingCutscene.Shot s6;
        }

        // Only this story's own giants (under its set) count when one of them is broken.
        private static bool AllowTag(Transform giant, string form)
        {
            return _it != null && _it._set != null && giant != null && giant.IsChildOf(_it._set);
        }

        private void OnBroken(Transform giant, string form, string by)
        {
            Log("broken: its " + form + " form, by " + by);
        }

        // Restages the climb from its start.
        private void Again()
        {
            Strike(true);
            Begin(_hero ? SwingSides.Side.Military : SwingJobs.SideNow);
        }

        // The falling ape becomes the eagle where it is now, and the chase begins there.
        private void BeginEagleChange()
        {
            if (_ape != null && _ape.Root != null) eagleStart = _ape.Root.position;
            StartEagleChase();
        }

        // The fall's film has ended.
        private void FallOver()
        {
            _film = null;
        }

        // A jet's heading: the flat heading climbing by pitch metres per metre.
        private static Vector3 JetDir(Vector3 flat, float pitch)
        {
            return new Vector3(flat.x, pitch, flat.z).normalized;
        }

        // Whether a jet of the given radius flies from a to b without touching the set.
        private static bool JetFlightClear(Vector3 a, Vector3 b, float radius)
        {
            return !Physics.CheckCapsule(a, b, radius, SetMask, QueryTriggerInteraction.Ignore);
        }

        // ---- the army: fighter passes and helis ----------------------------------------

        private bool _armyOn;
        private const int MaxHelis = 2; // chosen: helis up at once

        private bool ArmyFights =>
            _armyOn && (StreetArmyFires || SeaArmyFires || _part == Part.Climb || _part == Part.Top);

        private void MakeArmy()
        {
            _armyOn = true;
            _armyLeaving = false;
            _heliNext = Time.time + 4f;  // chosen
            _jetNext = Time.time + 12f;  // chosen
        }

        // The helis circle without firing and no new pass is begun.
        private void ArmyHold()
        {
            _armyLeaving = true;
            foreach (Heli h in _helis)
            {
                if (h.c == null || h.c.Down) continue;
                h.gun = false;
                h.c.plan = SwingStoryDamChopper.Plan.Circle;
            }
        }

        // The army comes back into the fight.
        private void ArmyAgain()
        {
            _armyLeaving = false;
            foreach (Heli h in _helis)
            {
                if (h.c == null || h.c.Down) continue;
                h.gun = true;
                h.c.plan = SwingStoryDamChopper.Plan.Gunship;
                h.cycleAt = Time.time + Random.Range(4f, 8f);
            }
            _jetNext = Mathf.Min(_jetNext, Time.time + 8f);
        }

        // The army leaves: the helis fly off and no pass is begun.
        private void ArmyOff()
        {
            _armyLeaving = true;
            foreach (Heli h in _helis)
                if (h.c != null && !h.c.Down) h.c.plan = SwingStoryDamChopper.Plan.Escape;
        }

        // On the street the helis circle and the jets come sooner.
        private void ArmyStreet()
        {
            _armyLeaving = false;
            _swatter = null;
            foreach (Heli h in _helis)
            {
                if (h.c == null || h.c.Down) continue;
                h.gun = true;
                h.c.plan = SwingStoryDamChopper.Plan.Circle;
                h.cycleAt = Time.time + Random.Range(4f, 8f);
            }
            _heliNext = Time.time + 6f;
            _jetNext = Time.time + 10f;
        }

        // Removes every jet and heli; now false lets the helis fly off instead of vanishing.
        private void StrikeArmy(bool now)
        {
            foreach (Jet jet in _jets)
                if (jet.rig != null && jet.rig.root) Destroy(jet.rig.root.gameObject);
            _jets.Clear();
            foreach (Heli h in _helis)
            {
                if (h.c == null) continue;
                if (now) Destroy(h.c.gameObject);
                else h.c.plan = SwingStoryDamChopper.Plan.Escape;
            }
            _helis.Clear();
            _armyOn = false;
            _armyLeaving = false;
        }

        private void StepArmy(float dt, Vector3 me)
        {
            if (!_armyOn) return;
            StepJets(dt, me);
            float now = Time.time;
            _helis.RemoveAll(h => h.c == null || h.c.Gone);
            int up = 0;
            foreach (Heli h in _helis) if (!h.c.Down) up++;
            if (!_armyLeaving && ArmyFights && FoeOk && up < MaxHelis && now >= _heliNext)
            {
                Vector3 from = FoeChest + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 120f + Vector3.up * 40f;
                var c = SwingStoryDamChopper.Make(_set, from, YawOf(FoeChest - from), false);
                if (c != null)
                {
                    c.focus = () => FoeChest;
                    c.plan = SwingStoryDamChopper.Plan.Gunship;
                    _helis.Add(new Heli { c = c, gun = true, cycleAt = now + Random.Range(4f, 8f) });
                }
                _heliNext = now + 10f;
            }
            // Each heli with its gun on turns between firing and circling on its own cycle.
            foreach (Heli h in _helis)
            {
                if (h.c.Down || now < h.cycleAt) continue;
                h.cycleAt = now + Random.Range(4f, 8f);
                if (!h.gun || _armyLeaving) continue;
                h.c.plan = h.c.plan == SwingStoryDamChopper.Plan.Gunship
                    ? SwingStoryDamChopper.Plan.Circle : SwingStoryDamChopper.Plan.Gunship;
            }
        }

        // ---- the tower parts ---------------------------------------------------------

        private void MakeApe()
        {
            _ape?.Dispose(true);
            _ape = SwingApexGiant.TowerApe.Make(_set, _shape, _faceN, 0f, StartY);
        }

        // The developer's row: the gorilla straight to the crown.
        public static void DevToTop()
        {
            if (_it == null || _it._ape == null)
            {
                SwingCompass.Say("ONLY WITH THE GORILLA ON THE TOWER", SwingUI.Ink, 3f);
                return;
            }
            _it._ape.ToTopNow();
            _it.Go(Part.Top);
            Log("the developer's row: the gorilla to the top");
        }

        // On his way: the tower's film plays once he is near the tower.
        private void StepToTower(Vector3 me)
        {
            const float near = 150f; // chosen: metres from the building
            if (_building.SqrDistance(me) < near * near)
            {
                Go(Part.Film);
                PlayTowerFilm();
            }
        }

        private void StepClimb(Vector3 me)
        {
            if (_ape != null && _ape.OnTop) Go(Part.Top);
        }

        // On the crown: round one's full bar brings the reveal, round two's the big fall;
        // otherwise the finish runs once its bar is down to the cap.
        private void StepTop(Vector3 me)
        {
            if (_ape == null || RoundOneOver()) return;
            if (_round >= 2 && _ape.Harm01 >= 1f && !SwingCutscene.Playing)
            {
                Go(Part.Fall);
                PlayFall();
                return;
            }
            StepFinish();
        }

        // ---- the drop's film -----------------------------------------------------------

        // While held: the elephant's middle if it is there, else the dust and the hole's far side.
        private Vector3 DropAimLook()
        {
            if (_ele) return _ele.transform.position + Vector3.up * (0.5f * _eleH);
            return _dropD - Vector3.up * (0.4f * _holeDeep);
        }

        // A beat of the drop shakes him by k (0 to 1).
        private void DropBeat(float k)
        {
            if (_motor == null) return;
            var combat = _motor.GetComponent<SwingCombat>();
            if (combat != null) combat.RaiseShake(k);
        }

        // Where he is put to follow the fall: the ground or roof under p.
        private static Vector3 FligFollow(Vector3 p)
        {
            p.y = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (p.y + 3f) * U) / U;
            return p;
        }

        // ---- the birds' wheel over the crown ---------------------------------------------

        private Vector3 WheelCentre => new Vector3(_tower.center.x, _roofY + 25f, _tower.center.z); // chosen: 25 m over the crown

        private void MakeWheel()
        {
            SwingApexBeasts.TowerCentre(WheelCentre);
            _perched = 0;
            _perchAt = Time.time + 4f;
        }

        // On the tower a bird comes to perch on the crown's edge every few seconds, up to six.
        private void StepBirds(float dt, Vector3 me)
        {
            if (_part != Part.Climb && _part != Part.Top) return;
            if (_perchAt <= 0f) _perchAt = Time.time + 4f;
            if (Time.time < _perchAt || _perched >= 6) return; // chosen: six at most
            _perchAt = Time.time + Random.Range(5f, 9f);      // chosen
            Vector3 at = new Vector3(Random.Range(_tower.min.x, _tower.max.x), _roofY,
                Random.value < 0.5f ? _tower.min.z : _tower.max.z);
            if (SwingApexBeasts.TowerBird(at, WheelCentre, true, YawOf(me - at))) _perched++;
        }

        // After the end: its line stays up for _endLine seconds, then the army flies off.
        private void StepAfter(float dt)
        {
            if (_endLine <= 0f) return;
            if (_endText != null) SwingJobs.Objective(_endText);
            _endLine -= dt;
            if (_endLine <= 0f) StrikeArmy(false);
        }

        // A limp elephant is pinned where it lies.
        private static void PinLimpElephant(SwingGoreBody body)
        {
            if (body != null) body.ActivePin(0, body.RootNow, true);
        }

        // The dam's steps in LastBeat's order; from Yawns on the score hushes.
        private enum DamStep
        {
            Ascend,
            Core,
            Return,
            Charge,
            Aim,
            Struck,
            Yawns, // chosen: the step that LastBeat.Beg holds
        }

        // The settings menu's apex rows; the defaults are the rows' own Def values.
        public sealed class Config
        {
            public bool battle = true;
            public float fightStreak = 1f;
            public float crownHarm = 100f;
            public bool fightTalk = true;
            public float holdGrabFraction = 0.8f;
            public bool farewell;
            public float manFarewellSprays = 4f;
            public float manFarewellHurt = 0.4f;
            public float farewellBeatGap = 0.6f;
            public bool streetStandUp;
            public float streetDropHurt = 0.35f;
            public float streetBeat = 0.15f;
            public float manCatchSprays = 4f;
            public float manCatchHurt = 0.2f;
            public float streetMaxActive = 6f;
            public bool seaStandUp;
            public float megalodonOffHarm = 100f;
            public float megalodonSpeed = 11f;
            public float assaultSense = 150f;
            public float megalodonScale = 3.2f;
        }

        public static readonly Config cfg = new Config();

        // ---- the tower film's helpers, the reveal's film, the dam beam's hum ----------------

        // Keeps a shot level with the ape: at the shot's first frame the eye is raised by however
        // far the ape has risen since the film was planned, and held there for the shot.
        private void Interlace(SwingCutscene.Shot s)
        {
            if (_ape == null) return;
            ApeSpan(out Vector3 planned, false);
            float? rise = null;
            s.keep = (eye, look, fov) =>
            {
                if (rise == null)
                {
                    Vector3 now = planned;
                    if (_ape != null) ApeSpan(out now, false);
                    rise = now.y - planned.y;
                }
                return eye + Vector3.up * rise.Value;
            };
        }

        // The film jet screams on past along its heading until the glass cue hides it (or 3 s).
        private System.Collections.IEnumerator JetPass(Jet j)
        {
            Vector3 dir = j.heading.sqrMagnitude > 1e-6f ? j.heading.normalized : Vector3.forward;
            float end = Time.time + 3f; // chosen: seconds at most
            while (j.gun != null && j.gun.activeSelf && Time.time < end)
            {
                j.gun.transform.position += dir * (JetSpeed * Time.deltaTime);
                yield return null;
            }
        }

        // The reveal's film: the ape shrinking from his eyes, the blend from its chest onto the
        // man's head, then in on the man as he stands. Its end is RevealOver; with no figure to
        // frame there is no film and StepReveal runs the reveal on its own clock.
        private void PlayReveal()
        {
            if (_ape == null || _ape.Primate == null || _motor == null) return;
            Vector3 up = Vector3.up;
            Vector3 side = Vector3.Cross(_revealOut, up).normalized;
            RevealScene rs = new RevealScene { owner = this, up = up, man = _revealMan };
            rs.head0 = _revealMan + up * 1.9f;
            rs.head = rs.ManHead;
            rs.eyeH = _revealStand + up * 1.7f;
            Vector3 chest = rs.ApeChest();
            // Chosen offsets: the opening from his side of the crown, off to one side; the
            // close shots from in front of the man, who faces back toward him.
            rs.openingOffset = Clear(chest - _revealOut * 14f + side * 9f + up * 2f, chest) - chest;
            rs.e2 = chest + rs.openingOffset;
            rs.near = -_revealOut * 3.2f + side * 1.6f + up * 0.2f;
            rs.e3 = rs.head0 + rs.near;
            rs.e4 = rs.head0 - _revealOut * 1.6f + side * 0.5f;
            float span = ApeSpan(out Vector3 _, false);

            List<SwingCutscene.Shot> shots = new List<SwingCutscene.Shot>(4);
            List<SwingCutscene.Cue> cues = new List<SwingCutscene.Cue>(2);
            SwingCutscene.Shot r1 = Shot(0f, 1.9f, rs.eyeH, rs.eyeH, chest, FovFor(span, (chest - rs.eyeH).magnitude, 0.6f, 30f, 60f), "IT, FROM WHERE HE STANDS", 0.05f);
            r1.lookOn = rs.ApeChest;
            shots.Add(r1);
            SwingCutscene.Shot r2 = Shot(1.9f, 4f - 1.9f, rs.e2, rs.e2, chest, FovFor(span, rs.openingOffset.magnitude, 0.6f, 30f, 60f), "IT SHRINKS", 0.04f);
            r2.eyeOn = rs.BlendEye;
            r2.lookOn = rs.BlendHead;
            r2.focusOn = rs.BlendHead;
            r2.fovTo = 34f; // chosen: the lens a man's head and shoulders take at the near offset
            shots.Add(r2);
            SwingCutscene.Shot r3 = Shot(4f, 6.6f - 4f, rs.e3, rs.e3, rs.head0, 34f, "THE MAN", 0.03f);
            r3.eyeOn = rs.PullIn;
            r3.lookOn = rs.HeadLow;
            r3.focusOn = rs.head;
            shots.Add(r3);
            SwingCutscene.Shot r4 = Shot(6.6f, 1.6f, rs.e4, rs.e4, rs.head0, 30f, "HIS FACE", 0.02f);
            r4.eyeOn = rs.CloseEye;
            r4.lookOn = rs.HeadLower;
            r4.focusOn = rs.head;
            shots.Add(r4);
            cues.Add(new SwingCutscene.Cue { at = HoleBank, note = "the change's whoosh", sound = true, act = rs.Whoosh });
            _film = SwingCutscene.Play("THE TOWER · THE REVEAL", shots, cues, null, rs.Look, RevealOver, null)
                .Fades(0.35f, FinHoldFor).Exposed();
        }

        // The receiver's hum while its beam is powered at the dam's end. Runs every frame so the
        // loop fades away once the power or the part is gone.
        private void StepBeam()
        {
            SwingSfx.LoopAt("substation_hum", ReceiverPowered ? 0.6f : 0f, SwingDam.ReceiverSwitch, 30f, 1f, 0.5f); // chosen level
        }
    }
}
