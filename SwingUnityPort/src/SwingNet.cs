/*
 * Keeps this player's seat in a relay room and streams their body to the other players over one
 * socket. Knock normalises the room code and opens a socket with a join mode. Update then pumps
 * it, notices when the link opens or drops, sends the join message, retries every three seconds
 * while the link is down, and passes at most 512 messages a frame to Dispatch. Dispatch routes on
 * the "t" field and OnEvent routes on "k", dropping events stamped with our own id. Entered
 * finishes the door step. From then on, LateUpdate sends a pose fifteen times a second and steps
 * the peers. The static On, Id, Host and InRoom carry the link state to the rest of the game.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    [DefaultExecutionOrder(31500)]
    public sealed partial class SwingNet : MonoBehaviour
    {
        /// <summary>
        /// Update returns at once while this is null; LateUpdate returns only when it is null and
        /// no peers are left.
        /// </summary>
        private SwingSocket _sock;
        private SwingPlayerMotor _motor;
        private SwingProceduralRig _rig;
        private Transform[] _myBones;      // BonesOf(_rig), re-cached when the body is rebuilt
        private Renderer _myChest;
        private SwingWebSystem _webs;
        private SwingGunner _gunner;
        private SwingPlayerCombatState _combat;
        private Rigidbody _rb;
        /// <summary>
        /// _sendT counts down to the next pose send. _reconnectT counts unscaled seconds to the
        /// next Open while the link is down, and restarts at 3 after each try.
        /// </summary>
        private float _sendT, _reconnectT;
        private string _room, _relay;                        // the room code, and the relay address override
        private bool _joinedBefore;                          // held a seat already, so the next seat is a return
        private bool _atDoor;                                // we knocked and have not been let in yet
        /// <summary>
        /// Set to eight unscaled seconds past the moment of entering the room.
        /// </summary>
        private float _panelUntil;
        private Hud _hud;        // the corner box
        private float _statsT;   // spaces the round-trip line out: one figure every ten seconds
        /// <summary>
        /// U multiplies every position, velocity and anchor before it goes on the wire. SendHz sets
        /// the pose rate, so _sendT restarts at 1/15 of a second.
        /// </summary>
        private const float U = 6.76f, SendHz = 15f;
        // One pose is seventeen bone rotations.
        public const int BoneCount = 17;
        /// <summary>
        /// PlayerPrefs keys: the name is stored after CleanName, and the token holds a
        /// twelve-character id that is kept between sessions.
        /// </summary>
        private const string NameKey = "swing.online.name", TokenKey = "swing.room.token";

        /// <summary>
        /// Bits packed into the "f" field. Each is a power of two, so they combine with OR; a dead
        /// player holding the horn sends 1 | 16 = 17.
        /// </summary>
        private const int FlagDead = 1, FlagHidden = 4, FlagHurts = 8, FlagHorn = 16;
        /// <summary>
        /// Written first in the "c" array. With VehNone, SendState writes no "c" field at all.
        /// </summary>
        private const int VehNone = 0, VehCar = 1, VehTruck = 2, VehAir = 3, VehBoat = 4, VehHeli = 5, VehSub = 6;

        private float _bigSaidAt;
        private static int _cdBy;
        private static bool _applyingCarHurt;
        private const float SkyEvery = 5f;
        private const float RowsEvery = 20f;
        private float _skyT;
        private float _rowsT;
        private float _todAt;
        private float _todWant;
        private bool _rowsDue;
        private bool _todHave;
        private SwingTimeOfDay _tod;
        private int _cityMark;
        private const int BrkWindow = 1;
        private const int BrkPane = 2;
        private const int BrkPost = 3;
        private const int BrkLantern = 4;
        private const int BrkProp = 5;
        private const int BrkNums = 12;
        private const int BrkPerMessage = 32;
        private const int BrkKeep = 3000;
        private const int BrkTellMax = 640;
        private double _brkOutAt;
        private double _brkStepAt;
        private bool _brkRoom;
        private static bool _brkApplying;
        private const int PieceCars = 6;
        private const int CarSlots = 256;
        private bool _carsFollowed;
        private const int HitRound = 1;
        private const int HitBlow = 2;
        private const int HitFinisher = 3;
        private const int HitMaim = 4;
        private const int HitGone = 5;
        private const float RoundPad = 0.1f;
        private int _roundsLive;
        private Material _tracer;
        private Material _tracerSniper;
        public static bool Echo;
        private const int CarFireOutS = 0;
        private const int CarFireLitS = 1;
        private const int CarFireBlownS = 2;
        private const int HeliShips = 2;
        private const int HeliRing = 16;
        private int _heliCount;
        private const int PiecePeds = 4;
        private static bool _pedApplying;
        private const int Ring = 16;
        private const float MinDelay = 0.1f;
        private const float MaxDelay = 0.4f;
        private const float StartDelay = 0.2f;
        private const float MostExtrapolation = 0.25f;
        private const float LingerSeconds = 30f;
        private const float DressBudgetMs = 3f;
        private Material _webMat;
        private string _token;
        private string _myHash;
        private int _myOf;
        private double _myLookNotBefore;
        private Peer _dressingPeer;
        private SwingTraffic.Car _myLastCar;
        private SwingTraffic.Car _adopted;
        private int _adoptedFrom;
        private double _adoptedAt;
        private const int FxBolt = 1;
        private const int FxElecSlam = 2;
        private const int FxFireSlam = 3;
        private const int FxFire = 4;
        private const int FxStrand = 5;
        private const int FxWebSlam = 6;
        private const int HitPowerBlast = 8;
        private const int HitPowerZap = 9;
        private const int HitPowerBurn = 10;
        private Material _fxMat;
        private const float RealizeAt = 25f;
        private const float UnrealizeAt = 45f;
        private SwingAircraft _myLastJet;
        private SwingHeliFlight _myLastHeli;
        private SwingVan _myLastVan;
        private Transform _myLastBoat;
        private object _myLastBoatMade;
        private Realized _justTook;
        private int _justTookFrom;
        private double _justTookAt;
        private const float RideLetGo = 444f;
        private SwingTraffic.Car _refused;
        private const float WorldEvery = 0.1f;
        private const float FollowStale = 2.5f;
        private const int PieceMen = 0;
        private const int PieceRides = 1;
        private const int WorldRing = 10;
        private const float WorldDelayMin = 0.12f;
        private const float WorldDelayMax = 0.6f;
        private const float OwnFall = 1.1f;
        private float _worldSendT;
        private static int WorldMenChars;
        private static int WorldRideChars;
        private const int NodeScale = 16;
        private int _frameCount;
        private double _worldOffset;
        private float _worldJitter;
        private double _worldPlay;
        private const int PieceBytes = 8600;
        private float _bigWarnAt;
        private const int HitEnemyRound = 6;
        private const int HitEnemyBlow = 7;

        /// <summary>
        /// Set in Awake. The static accessors below return empty strings or do nothing while it is
        /// null.
        /// </summary>
        public static SwingNet Instance { get; private set; }
        public static bool On { get; private set; }
        public static int Id { get; private set; }
        public static int Host { get; private set; }
        public static bool InRoom { get; private set; }
        /// <summary>
        /// True offline, true when the relay names no host (Host 0), and otherwise only for the
        /// player whose id is the host's.
        /// </summary>
        public static bool Authority => !On || Host == 0 || Host == Id;
        private void Awake() { Instance = this; }
        /// <summary>
        /// Finds the motor by a scene search and the other parts on the motor. Anything still
        /// missing stays null and is looked for again on the next call. The result is whether the
        /// rig was found, through Unity's object-to-bool conversion.
        /// </summary>
        private bool Resolve()
        {
            if (!_motor) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            if (!_motor) return false;
            if (!_rig) _rig = _motor.GetComponentInChildren<SwingProceduralRig>(true);
            if (!_webs) _webs = _motor.GetComponent<SwingWebSystem>();
            if (!_rb) _rb = _motor.GetComponent<Rigidbody>();
            if (!_gunner) _gunner = _motor.GetComponent<SwingGunner>();
            if (!_combat) _combat = _motor.GetComponent<SwingPlayerCombatState>();
            return _rig;
        }
        // The bone set and its order, beside SendState that uses it.
        private static Transform[] BonesOf(SwingProceduralRig r)
        {
            // This order is the wire order of the "b" array, so index 4 is always the pelvis. The
            // pelvis is looked up by name and can be null, in which case SendState writes identity
            // in its slot.
            return new Transform[]
            {
                r.BoneLumbar, r.BoneThoracic, r.BoneUpperBody, r.BoneHead, r.BoneRoot.Find("Pelvis"),
                r.BoneShoulderL, r.BoneElbowL, r.BoneWristL, r.BoneShoulderR, r.BoneElbowR, r.BoneWristR,
                r.BoneHipL, r.BoneKneeL, r.BoneAnkleL, r.BoneHipR, r.BoneKneeR, r.BoneAnkleR
            };
        }

        // Built once per rig rather than once per send.
        private Transform[] MyBones()
        {
            // Null while the rig is not built, so SendState skips that tick.
            if (!Resolve() || !_rig.RigBuilt) return null;
            // A destroyed Transform compares false, so a rebuilt body fails the check on index 0
            // and is cached again. The chest renderer is cleared so that SendState looks it up on
            // the new body.
            if (_myBones == null || !_myBones[0])
            {
                _myBones = BonesOf(_rig);
                _myChest = null;
            }
            return _myBones;
        }

        /// <summary>
        /// Passed to every socket as its version string.
        /// </summary>
        public static string GameVersion => "4/" + UnityEngine.Application.version;

        public static string PlayerName
        {
            get
            {
                // A signed-in name wins over the stored one; with neither, the result is the
                // stored default, an empty string.
                if (SwingOnline.SignedIn) return SwingOnline.Name;
                return PlayerPrefs.GetString(NameKey, "");
            }
            // Saved at once, so the name survives even if the game does not close cleanly.
            set { PlayerPrefs.SetString(NameKey, CleanName(value)); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Disconnect runs first so that no old link carries over. _atDoor keeps Update from
        /// reconnecting on its own while knocking. Join mode 2 creates the room and 1 joins it; the
        /// plain Open used on reconnect passes 0.
        /// </summary>
        public static void Knock(string room, bool create)
        {
            if (Instance == null) return;
            Instance.Disconnect();
            Instance._room = NormalRoom(room);
            Instance._atDoor = true;
            Instance.Open(create ? 2 : 1);
        }
        public static bool Inside => On && Id != 0;   // the menu's Go, greyed out until the wire has given us a seat
        public static string DoorProblem => Instance != null && Instance._sock != null ? Instance._sock.Problem : "";
        public static string DoorNote => Instance != null && Instance._sock != null ? Instance._sock.Note : "";
        public static string RoomCode => Instance != null ? Instance._room : "";
        // Idempotent while in.
        public static void Entered()
        {
            var self = Instance;
            if (self == null || self._sock == null || !self._atDoor) return;
            // Clearing the flag makes any later call return at the guard, which is what keeps this
            // idempotent.
            self._atDoor = false;
            InRoom = true;
            // Records the fixed step as it would be at time scale 1. For example, 0.01 at scale
            // 0.5 gives 0.02. Max keeps a paused game (scale 0) from dividing by zero by dividing
            // by 0.05 instead. LateUpdate restores this value when it forces the scale back to 1.
            self._fixedBase = Time.fixedDeltaTime / Mathf.Max(0.05f, Time.timeScale);
            self._cityMark = CityMark();
            SwingSettingsMenu.RoomDoorNow();
            SwingRoomStart.Begin(Id);
            SwingRoomStart.PlayersNow(Roster);     // the roster heard at the door seats him
            if (self._hud == null) self._hud = self.gameObject.AddComponent<Hud>();
            self._panelUntil = Time.unscaledTime + 8f;
            if (On) self.SendHi();
            // A zero sky timer sends a sky sample on the next step, and _rowsDue asks for the rows
            // as well.
            self._skyT = 0f;
            self._rowsDue = true;
        }
        /// <summary>
        /// Drops all whitespace and lowers case, so " Ab C " and "abc" name the same room; a null
        /// or blank code gives "".
        /// </summary>
        public static string NormalRoom(string room)
        {
            if (string.IsNullOrWhiteSpace(room)) return "";
            var sb = new StringBuilder(room.Length);
            foreach (char c in room)
                if (!char.IsWhiteSpace(c)) sb.Append(char.ToLowerInvariant(c));  // locale-blind lower case
            return sb.ToString();
        }

        private void Open(int joinMode = 0)
        {
            // The environment variable is read first, and a "-swingRelay value" pair on the
            // command line replaces it. The loop stops one short of the end so that args[i + 1]
            // always exists.
            _relay = System.Environment.GetEnvironmentVariable("SWING_RELAY") ?? "";
            var args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-swingRelay") _relay = args[i + 1];
            string room = _room;
            // A blank override falls back to the default host.
            string url = SwingSocket.BuildUrl(string.IsNullOrWhiteSpace(_relay) ? SwingSocket.DefaultHost : _relay.Trim(), room, SwingSocket.PageIsHttps);
            // With no usable URL, the current socket and state are left as they are.
            if (url == null) return;
            _sock?.Dispose();
            _sock = new SwingSocket(url, room, false, joinMode, GameVersion);
            // Clearing On lets Update see the next open as a fresh edge and send the join message
            // again.
            On = false;                        // the socket restarts, the handshake with it
            // Read once per run. A stored token is reused only if it is exactly twelve characters;
            // otherwise a new one is taken from the first twelve of the 32 hex digits of a GUID in
            // "N" form and saved.
            if (_token == null)
            {
                _token = PlayerPrefs.GetString(TokenKey, "");
                if (_token.Length != 12)
                {
                    _token = System.Guid.NewGuid().ToString("N").Substring(0, 12);
                    PlayerPrefs.SetString(TokenKey, _token);
                    PlayerPrefs.Save();
                }
            }
            Debug.Log($"[SWING] net · connecting to room '{room}' on {url}");
        }

        // Each frame drains what arrived (a bounded number), and reconnects when the link has dropped.
        private void Update()
        {
            if (_sock == null) return;
            _sock.Pump();
            // Entered runs only while knocking, with the link up and the home screen closed on the
            // multiplayer choice.
            if (_atDoor && On && !SwingHomeScreen.Active
                && SwingHomeScreen.Chosen == SwingHomeScreen.Mode.Multiplayer)
                Entered();
            bool open = _sock.Status == SwingSocket.State.Open;
            // The rising edge: the join message carries the room code quoted as a JSON string by
            // Q.
            if (open && !On)
            {
                On = true;
                Send("{\"t\":\"j\",\"room\":" + Q(_room) + "}");
                PaintRole();
                _cityMark = CityMark();
            }
            else if (!open && On)
            {
                // The falling edge: the host and roster are dropped, every known peer lingers
                // instead of vanishing, and a reconnect is due in three seconds.
                On = false;
                Host = 0;
                Roster.Clear();
                foreach (var kv in _peers) Linger(kv.Value);
                PaintRole();
                _reconnectT = 3f;
            }
            // Runs every frame whether or not the link is up.
            StepWorld();
            if (!On)
            {
                // While knocking, Update never reopens; only a new Knock does.
                if (_atDoor) return;                 // knocked but not let in yet
                if (_sock.Status != SwingSocket.State.None)
                {
                    _reconnectT -= Time.unscaledDeltaTime;
                    if (_reconnectT <= 0f) { _reconnectT = 3f; Open(); }
                }
                return;
            }

            // The cap bounds the work done in one frame; anything left stays queued for the next
            // Update.
            const int MaxPerFrame = 512;
            for (int i = 0; i < MaxPerFrame && _sock.TryReceive(out var msg); i++) Dispatch(msg);
            PumpLooks();
            StepSky();
            _statsT -= Time.unscaledDeltaTime;
            // The line is printed every ten seconds, which is why the poll count is divided by 10
            // to show polls per second.
            if (_statsT <= 0f)
            {
                _statsT = 10f;
                if (_sock.Polled)
                    Debug.Log($"[SWING] net · round trip {Mathf.RoundToInt(_sock.RttMs)} ms"
                        + $" (worst {Mathf.RoundToInt(_sock.TakeRttWorst())})"
                        + $" · {(_sock.TakePolls() / 10f).ToString("0.0", CultureInfo.InvariantCulture)} polls a second · "
                        + $"{Mathf.Max(1, Roster.Count)} in room '{_room}' · id {Id}{(Authority ? " (host)" : " (guest)")}"
                        + (Authority && WorldMenChars > 0 ? $" · world {WorldMenChars}+{WorldRideChars} chars ten times a second" : Following ? " · following the host's world" : ""));
            }
        }

        // After the animator has written this frame's body: send, then step the peers.
        private void LateUpdate()
        {
            if (_sock == null && _peers.Count == 0) return;
            // While in a room, the time scale is held at 1 and the fixed step is put back to the
            // value saved in Entered.
            if (InRoom && Time.timeScale != 1f) { Time.timeScale = 1f; Time.fixedDeltaTime = _fixedBase; }
            if (_sock != null && On && InRoom) SendState();
            if (InRoom) StepPeers();
            StepBreaks();
            StepFires();
            StepRounds(Time.deltaTime);
        }

        private void Dispatch(string message)
        {
            // Message types not listed here are ignored.
            switch (Str(message, "t"))
            {
                // A missing id reads as 0, which OnWelcome ignores.
                case "w": OnWelcome((int)Num(message, "id", 0f)); break;
                case "h": OnRoster(message); break;
                case "s": OnPeerState(message); break;
                // Any non-zero "bye" marks the leave as deliberate.
                case "l": OnLeave((int)Num(message, "id", 0f), Num(message, "bye", 0f) != 0f); break;
                case "e": OnEvent(message); break;
                case "W": OnWorld(message); break;
            }
        }

        private void OnEvent(string message)
        {
            string kind = Str(message, "k");
            int from = (int)Num(message, "id", 0f);
            // The relay can hand back events we sent ourselves; those are dropped here by id.
            if (from == Id) return;
            switch (kind)
            {
                case "hi": OnHi(message, from); break;
                case "look": OnLook(message, from); break;
                case "sky": OnSky(message, from); break;
                case "sh": OnShot(message, from); break;
                case "hit": OnHit(message, from); break;
                case "door": OnDoor(message); break;
                case "es": OnManShots(message, from); break;
                case "oh": OnOppHit(message, from); break;
                case "ow": OnOppWound(message); break;
                case "cd": OnCarHurt(message, from); break;
                case "wd": OnWound(message, from); break;
                case "fx": OnFx(message, from); break;
                case "cr": OnCrime(message, from); break;
                case "sw": OnSwing(message, from); break;
                case "tk": OnTake(message, from); break;
                case "ph": OnCivHit(message, from); break;
                case "bk": OnBreak(message, from); break;
                case "cf": OnCarFire(message, from); break;
                case "fb": OnPersonAlight(message, from); break;
                case "fs": OnFireStrike(message, from); break;
                case "hh": OnHeliHit(message, from); break;
                case "cw": OnCivWound(message, from); break;
                case "pd": OnCivDied(message, from); break;
                case "pg": OnCivHeld(message, from); break;
                case "sk": OnSharkTook(message, from); break;
                case "cq": OnCarAsk(message, from); break;
                case "ct": OnCarTaken(message, from); break;
                case "tv": OnTookVehicle(message, from); break;
                case "rd": OnRideTake(message, from); break;
                case "rn": OnRideRefused(message, from); break;
                case "hr": OnStreetHorn(message, from); break;
            }
        }

        private void OnWelcome(int id)
        {
            // Ids of zero or below are not seats.
            if (id <= 0) return;
            // Only logged when a seat was held before and the relay hands out a different id.
            if (_joinedBefore && Id != id) Debug.Log($"[SWING] net · rejoined as {id} (was {Id})");
            _joinedBefore = true;
            Id = id;
            _known.Clear();         // everyone in the roster gets a fresh look,
            _myLookPublished = -1;  // and our own one is published again
            _myHash = null;
            SendHi();
            PaintRole();
            Debug.Log($"[SWING] net · in the room as id {id}");
        }
        // The seat a roster entry was given; the id itself when unknown.
        public static int SeatOf(int id)
        {
            // Example: if id 7 was given seat 2, SeatOf(7) is 2, and an id with no entry, such as
            // 9, returns 9.
            return Instance != null && Instance._seats.TryGetValue(id, out int seat) ? seat : id;
        }

        private void OnRoster(string message)
        {
            // A missing host field reads as 0, which PaintRole reports as an out-of-date relay.
            Host = (int)Num(message, "host", 0f);
            Roster.Clear();
            foreach (int id in NumArray(message, "peers")) Roster.Add(id);
            _seats.Clear();
            var seats = NumArray(message, "seats");
            // Seats are paired with peers by position, and only when both lists have the same
            // length; otherwise the table stays empty and SeatOf falls back to ids.
            if (seats.Count == Roster.Count) for (int i = 0; i < seats.Count; i++) _seats[Roster[i]] = seats[i];
            if (InRoom) SwingRoomStart.PlayersNow(Roster);
            bool someoneNew = false;
            // _known.Add is false for ids already seen, so only first-time peers count, and our
            // own id is skipped.
            foreach (int id in Roster)
            {
                if (id == Id || !_known.Add(id)) continue;
                someoneNew = true;
            }
            // One burst of hi, look, sky, breaks and fires goes out however many newcomers arrived
            // in this roster.
            if (someoneNew)
            {
                SendHi();
                AnnounceLook();
                _skyT = 0f;     // and the next sky sample goes out this frame
                _rowsDue = true;
                TellBreaks();
                TellFires();
            }
            // Peers that are missing from the new roster are sent away.
            foreach (var kv in _peers)
                if (!Roster.Contains(kv.Key)) Away(kv.Value);
            if (Authority) SwingWeather.RoomState = -1;
            PaintRole();
        }
        private void PaintRole()
        {
            if (!On) { RoleText = ""; return; }
            if (Host == 0) { RoleText = "relay out of date · world not shared"; return; }
            RoleText = $"{Mathf.Max(1, Roster.Count)} in city · {(Authority ? "hosting world" : "guest")}";   // the corner box's own lines
        }

        // 15 a second.
        private void SendState()
        {
            // Counting unscaled time keeps the rate at fifteen a second through slow motion. A
            // long frame still yields only one send, because the timer restarts rather than
            // catching up.
            _sendT -= Time.unscaledDeltaTime;
            if (_sendT > 0f) return;
            _sendT = 1f / SendHz;
            var bones = MyBones();
            if (bones == null) return;
            // Defaults for on foot: no vehicle, kind -1, colour 0. The extra craft values stay
            // zero unless a branch below fills them.
            int vehicle = VehNone, vehKind = -1, vehColour = 0;
            float pRpm = 0f, pBurn = 0f, pGear = 0f; string pBoat = null;
            Transform boatT = null;
            var drv = SwingDriver.Instance;
            // The car branch covers both driving and the step of getting in or out. A truck takes
            // its kind and paint from helpers, and a car takes them from its kind entry.
            if (drv != null && (SwingDriver.Active || SwingDriver.Transitioning)
                && drv.Car != null && drv.Car.root)
            {
                boatT = drv.Car.root;
                if (drv.Car.truck != null) { vehicle = VehTruck; vehKind = TruckKind(drv.Car); vehColour = Rgb(TruckPaint(drv.Car)); }
                else
                {
                    vehicle = VehCar; vehKind = KindIndex(drv.Car.kind.k); vehColour = Rgb(drv.Car.kind.colour);
                    var t = SwingTraffic.Instance;
                    // Remembers the last plain traffic car, not a cruiser, and only while it is
                    // still in the traffic list.
                    if (drv.Car.cruiser == null && t != null && ContainsCar(t.Cars, drv.Car)) _myLastCar = drv.Car;
                }
            }
            else if (SwingAircraft.Flown != null)
            {
                var ai = SwingAircraft.Flown;
                vehicle = VehAir; boatT = ai.transform;
                vehKind = (int)ai.type;
                pRpm = ai.NetThrottle; pBurn = ai.NetBurner; pGear = ai.NetGear;
            }
            else if (SwingHeliFlight.Flown != null)
            {
                var heli = SwingHeliFlight.Flown;
                vehicle = VehHeli; boatT = heli.transform;
                // Without a rig, the helicopter sends livery 0 and rotor 1.
                vehKind = heli.rig != null ? (int)heli.rig.Livery : 0;
                pRpm = heli.rig != null ? heli.rig.Rotor : 1f;
            }
            else if (SwingSub.AtHelm && SwingSub.Root != null) { vehicle = VehSub; boatT = SwingSub.Root; vehKind = 0; pRpm = SwingSub.NetRpm; }
            else if (SwingBoats.HelmRoot != null) { vehicle = VehBoat; boatT = SwingBoats.HelmRoot; pBoat = SwingBoats.HelmKey; vehKind = 0; }
            var fellow = _motor.transform;
            // For aircraft, helicopters and subs, "p" is the craft's position; otherwise it is the
            // body's. These three branches always set boatT.
            bool craftPose = vehicle == VehAir || vehicle == VehHeli || vehicle == VehSub;
            var position = (craftPose ? boatT.position : fellow.position) * U;
            // Cars and trucks take the driver's velocity. Aircraft send zero unless piloted.
            // Anything else sends the rigidbody's velocity, or zero while it is kinematic.
            var velocity = vehicle == VehCar || vehicle == VehTruck ? SwingDriver.Velocity * U
                : vehicle == VehAir ? (SwingAircraft.Piloting ? SwingAircraft.FlownVelocity * U : Vector3.zero)
                : ((_rb && !_rb.isKinematic ? _rb.linearVelocity : Vector3.zero) * U);
            var sb = _sb; sb.Clear();    // the send reuses one builder
            // Each vector goes with the factor passed to Arr or Vec: 100 for positions, 10 for
            // velocity and web anchors, 1000 for small offsets.
            sb.Append("{\"t\":\"s\",\"ts\":"); Int(sb, ClockMs());
            Arr(sb, "p", position, 100f);
            Arr(sb, "v", velocity, 10f);
            Arr(sb, "q", fellow.rotation);
            var pelvis = _rig.BoneRoot;
            Arr(sb, "tp", pelvis.position * U, 100f);
            Arr(sb, "tq", pelvis.rotation);
            sb.Append(",\"b\":[");
            // A missing bone writes identity, so the array always holds seventeen entries and the
            // indexes stay aligned.
            for (int i = 0; i < bones.Length; i++) { if (i > 0) sb.Append(','); Quat(sb, bones[i] ? bones[i].localRotation : Quaternion.identity); }
            sb.Append(']');
            if (_rig.BoneHead)
            {
                // The head offset from its rest pose is sent only when it is longer than 0.001
                // (squared length above 1e-6).
                var hp = _rig.BoneHead.localPosition - HeadRest;
                if (hp.sqrMagnitude > 1e-6f) Arr(sb, "hp", hp, 1000f);
            }
            int flags = 0;
            if (SwingPlayerDamage.Dead) flags |= FlagDead;
            if (HurtEachOther) flags |= FlagHurts;
            if (SwingDriver.HornHeld) flags |= FlagHorn;
            // The chest renderer is looked up once per body. It marks the player hidden when it is
            // disabled, inactive or forced off.
            if (!_myChest && _rig.BoneUpperBody != null)
            {
                var chest = _rig.BoneUpperBody.Find("Chest");
                if (chest) _myChest = chest.GetComponent<Renderer>();
            }
            if (_myChest != null)
            {
                var ac = _myChest;
                if (!ac.enabled || !ac.gameObject.activeInHierarchy || ac.forceRenderingOff) flags |= FlagHidden;
            }
            sb.Append(",\"f\":"); Int(sb, flags);
            // Our own round trip, rounded to whole milliseconds.
            sb.Append(",\"r\":"); Int(sb, Mathf.RoundToInt(_sock.RttMs));
            // The "g" array holds the gun id, then its position scaled by 1000, then its rotation.
            if (GunInHand(pelvis, out int gun, out var gp, out var gr))
            {
                sb.Append(",\"g\":["); Int(sb, gun); sb.Append(','); Vec(sb, gp, 1000f); sb.Append(','); Quat(sb, gr); sb.Append(']');
            }
            if (SwingRide.On && SwingRide.Frame != null)
            {
                var frame = SwingRide.Frame;
                sb.Append(",\"rd\":"); Int(sb, SwingRide.Owner);
                // The pelvis is sent in the ride frame's local space, so receivers can place it on
                // a frame that moves under it.
                Arr(sb, "rp", frame.InverseTransformPoint(pelvis.position), 1000f);
                Arr(sb, "rq", Quaternion.Inverse(frame.rotation) * pelvis.rotation);
            }
            // The canopy, while one is open
            if (SwingParachute.CanopyPose(out var pcr, out var pcrq, out var pcs))
            {
                Arr(sb, "pc", pcr * U, 100f);
                Arr(sb, "pq", pcrq);
                Arr(sb, "ps", pcs, 1000f);
            }
            // The vehicle, while one is driven or flown
            if (vehicle != VehNone)
            {
                // The "c" array holds vehicle code, kind, position scaled by 100, rotation, and
                // steer times 100 rounded; steer 0.42 is sent as 42.
                sb.Append(",\"c\":[");
                Int(sb, vehicle); sb.Append(','); Int(sb, vehKind); sb.Append(',');
                var bodyCarAt = boatT ? boatT.position * U : Vector3.zero;
                Vec(sb, bodyCarAt, 100f); sb.Append(',');
                Quat(sb, boatT ? boatT.rotation : Quaternion.identity); sb.Append(',');
                Int(sb, Mathf.RoundToInt(SwingDriver.Steer * 100f)); sb.Append(']');
                sb.Append(",\"cc\":"); Int(sb, vehColour);
                // Sent only when some value is non-zero; a throttle of 0.75 goes out as 750.
                if (pRpm != 0f || pBurn != 0f || pGear != 0f)
                {
                    sb.Append(",\"cx\":["); Int(sb, Mathf.RoundToInt(pRpm * 1000f)); sb.Append(',');
                    Int(sb, Mathf.RoundToInt(pBurn * 1000f)); sb.Append(','); Int(sb, Mathf.RoundToInt(pGear * 1000f)); sb.Append(']');
                }
                if (!string.IsNullOrEmpty(pBoat)) sb.Append(",\"bk\":").Append(Q(pBoat));
            }

            // The web anchors of each hand
            if (_webs)
            {
                // Each hand's anchor is written only while that hand has one.
                if (_webs.TryGetAnchor(true, out var aL)) Arr(sb, "aL", aL * U, 10f);
                if (_webs.TryGetAnchor(false, out var aR)) Arr(sb, "aR", aR * U, 10f);
            }
            sb.Append('}');
            Send(sb.ToString());
        }
    }
}
