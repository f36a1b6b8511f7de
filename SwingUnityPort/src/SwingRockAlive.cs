using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;
namespace Swing.UnityPort {
/// <summary>
/// Late execution order so this runs after the player's and the island's own updates each frame.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class SwingRockAlive : MonoBehaviour {
    // THE ISLAND'S PEOPLE. Guards at their posts (towers, gate, dock, the cordon wall, the stair landings, the
    // hall and the walkway) and inmates whose place follows the hour (yard, mess or cells), made one body at a
    // time while he is near and shown or hidden only where he can't see it happen. A trespasser in the walls
    // is warned over the speakers, then the alarm goes: doors open, searchlights lock on, the siren runs, and
    // street men are hired to relieve the guards and come out of the doors after him. Calm returns once he
    // leaves the walls (when only warned) or the island (when the alarm is up).
    static SwingRockAlive _it;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Fresh() { _it = null; }
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot() { if (_it != null || !Application.isPlaying) return; var o = new GameObject("~SwingRockAlive"); UnityEngine.Object.DontDestroyOnLoad(o); _it = o.AddComponent<SwingRockAlive>(); }

    const float U = 6.76f, MakeWithin = 1400f, MakeGap = 0.45f, ThinkGap = 0.25f;
    const int AskAtOnce = 8, GuardsAtMost = 13, Inmates = 20;
    const float NearR = 330f, FarR = 900f, FarNoPop = 650f;
    const float WarnTwoAt = 7f, WarnFireAt = 14f, LeaveCalmAfter = 4f, AlarmOffAfter = 40f, AlarmFar = 450f, HotFor = 120f;
    const int SwapMost = 8, RiotMost = 4;
    const float RiotGap = 2.5f, RiotPace = 22f, SwapGap = 0.6f, Stray = 300f, FightNear = 150f, WaysNear = 160f;
    /// <summary>
    /// Compared against SwingJobs.Ending for the prison job; that ending is the one that makes the
    /// island welcome him.
    /// </summary>
    const int HeroEnding = 1;   // the prison job's ending that makes the island his
    const string PaWho = "THE ISLAND'S SPEAKERS";
    const float MessQueueX = 15.3f; // the mess queue's line
    enum Mood { Calm, Warned, Alarm }
    enum Scene { Yard, Mess, Cells }
    enum Stance { Trespass, Hostile, Welcome }
    sealed class Person {
        public bool guard, farOk, shown, pending, swapped, aiming, cower, reqWant, moved;
        public string role;
        public int k, token;
        public SwingActor a;
        public Scene scene, reqScene;
        public Vector3 reqAt, focus;
        public float reqYaw, baseYaw, pace, reqPace, waitT, lookUntil, nodAt, idleAt, badUntil;
        public bool loop, reqLoop, saidBad;
        public int next, reqNext;
        public readonly List<Vector3> round = new List<Vector3>(8), reqRound = new List<Vector3>(8);
    }
    readonly List<Person> _people = new List<Person>(40);
    readonly List<Vector3> _wall = new List<Vector3>(4), _tmp = new List<Vector3>(8), _dockUp = new List<Vector3>(12);
    readonly SwingJobHands _hands = new SwingJobHands();
    int _uSwap = -1, _uRiot = -1;
    // every body is dressed through the cast dresser: one look for the guards, one per inmate skin tone
    readonly SwingCastDresser _dress = new SwingCastDresser("the island");
    SwingCastDresser.Look _dressGuard;
    readonly SwingCastDresser.Look[] _dressInmate = new SwingCastDresser.Look[InmateSkins.Length];
    // the yard's three gathering knots (the third moves to the court when the court has a mark)
    static readonly Vector2[] YardKnots = { new Vector2(-10f, 14f), new Vector2(12f, -8f), new Vector2(-55f, 9f) };
    static readonly Vector2 CourtKnot = new Vector2(-9f, 3f);
    // the weight bench's lifter, spotter and bar, used when the bench publishes no mark of its own
    static readonly Vector2 Lifter = new Vector2(55.9f, -26.7f);
    static readonly Vector2 Spotter = new Vector2(53.6f, -27.65f);
    static readonly Vector2 Bar = new Vector2(55.9f, -27.65f);
    static readonly Vector2[] YardTables = { new Vector2(22f, 10f), new Vector2(38f, -10f) };
    // the runners' lap round the yard
    static readonly Vector2[] YardLap = { new Vector2(-58f, -34f), new Vector2(61f, -34f), new Vector2(61f, 28f), new Vector2(-58f, 28f) };
    static readonly Vector2[] MessTables = { new Vector2(9f, 5.5f), new Vector2(-7f, 5.5f), new Vector2(9f, 0f), new Vector2(-7f, 0f), new Vector2(9f, -5.5f), new Vector2(-7f, -5.5f) };
    // the cell each group of four inmates starts from
    static readonly int[] CellPicks = { 1, 3, 6, 9, 11 };
    static readonly string[] StairRounds = { "stair", "stairs", "landings", "cliffstair" };
    static readonly string[] WaysIn = { "block", "mess", "processing", "forecourt", "gate", "ramp", "dock" };
    static readonly string[] InmateSkins = { "#E0B48C", "#B97854", "#6B4226" };
    static readonly int[] KeptIn = { 8, 10, 13, 16, 18, 19 };  // inmates who stay in the cells whatever the hour
    static readonly Vector3[] Sides = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };  // Ground's side-step fallbacks
    static readonly Vector3[] One = new Vector3[1];
    /// <summary>
    /// Layer bits 2, 5, 6 and 30 are cleared; every other layer blocks standing room.
    /// </summary>
    static readonly int Solid = ~(1 << 2 | 1 << 5 | 1 << 6 | 1 << 30);  // standing room: every layer but Ignore Raycast, UI, 6 and 30
    Transform _folk;
    SwingPlayerMotor _motor;
    SwingGunner _gunner;
    SwingTimeOfDay _tod;
    float _findAt, _gunAt, _thinkAt, _makeAt, _placesAt;
    bool _cast, _warmed, _aside, _siteSet, _handsOn, _doorsMine, _shotsKnown;
    int _tier, _shots0, _riotLeft, _warnSaid;
    Vector3 _site, _wallMid, _dockAt, _rampAt, _gateAt;
    float _wallTop;
    bool _hasDock, _hasRamp, _hasGate;
    // the alarm's mood, and his standing with the island read off the save twice a second
    Mood _mood;
    Stance _stance;
    float _moodT, _outT, _hotUntil, _riotAt, _swapAt, _stanceAt;
    string _provoked;
    SwingCharacterSkinData _guardLook;           // the guards' navy uniform
    SwingCharacterSkinData[] _inmateLooks;       // orange jumpsuit (#D8641E), one per skin tone
    Func<Vector3> _target, _himHead, _himChest;
    void Awake() {
        _it = this; useGUILayout = false;
        _folk = new GameObject("The island's people").transform; _folk.SetParent(transform, false);
        _himHead = () => _motor != null ? _motor.transform.position + Vector3.up * 1.6f : _site;
        _himChest = () => _motor != null ? _motor.transform.position + Vector3.up * 1.15f : _site;
        _target = _himChest;
    }
    static float Flat(Vector3 d) => new Vector2(d.x, d.z).magnitude;
    static float YawOf(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
    static bool MissionHasIt => SwingJobs.Now == "swing.job.prison";
    static bool CanFight => !SwingStoryGuide.CityQuiet && !SwingNet.InRoom && !SwingHomeScreen.Active;
    static Stance StanceNow() {
        if (!SwingSaveGame.InStory) return Stance.Trespass;
        if (SwingJobs.SideNow == SwingSides.Side.Shark) return Stance.Hostile;
        return SwingJobs.Ending("swing.job.prison") == HeroEnding ? Stance.Welcome : Stance.Trespass;
    }
    void LateUpdate() {
        if (Time.unscaledTime >= _findAt) {
            if (_motor == null || _tod == null) { _findAt = Time.unscaledTime + 2f;
                if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
                if (_tod == null) _tod = FindFirstObjectByType<SwingTimeOfDay>();
            }
        }
        _hands.Eyes();
        bool built;
        // A failing Built read is treated as no island, so its people are struck rather than the
        // update breaking.
        try { built = SwingRock.Built; } catch (Exception e) { Debug.LogException(e); built = false; }
        if (!built) { if (_siteSet || _cast) Struck("the island went"); return; }
        var where = SwingRock.Location;
        // A site moved by more than 1 m means a rebuild: the cast is struck and cast again at the
        // new place.
        if (_siteSet && (where - _site).sqrMagnitude > 1f) Struck("the island was built again elsewhere");
        _site = where; _siteSet = true;
        if (!_cast) { Cast(); _cast = true; }
        if (_motor == null) return;
        bool aside = MissionHasIt;
        if (aside != _aside) { _aside = aside; if (aside) StandAside(); else Debug.Log("[SWING] rock alive · the mission's done with the island: its people come back where he can't see them"); }
        var me = _motor.transform.position;
        var camera = Camera.main; var eye = camera != null ? camera.transform.position : me;
        if (Time.unscaledTime >= _placesAt) { _placesAt = Time.unscaledTime + 2f; Places(); }
        if (Time.unscaledTime >= _stanceAt) { _stanceAt = Time.unscaledTime + 0.5f; _stance = StanceNow(); }
        // While a job has the island, no moods, fights or hired-men upkeep run; Think still runs
        // to hide the people.
        if (!aside) { if (_handsOn) { _hands.Walks(); _hands.Keep(_site, Stray); } Moods(me, Time.deltaTime); Fight(me); }
        if (Time.unscaledTime >= _thinkAt) { _thinkAt = Time.unscaledTime + ThinkGap; Think(me, eye); if (!aside) Lights(me); }
        Make();
    }
    // Bodies are shown and hidden only out of his sight, so a pop never lands on a man the player is looking at.
    // --- the cast's bodies, made when he's about --------------------------
    void Struck(string why) {
        foreach (var p in _people) if (p.a != null) Destroy(p.a.gameObject);
        _people.Clear(); _dress.Clear(); _dressGuard = null; _cast = _siteSet = _handsOn = _doorsMine = false;
        // Everything about the alarm is reset too, so a rebuilt island starts calm with no hired
        // men.
        _uSwap = _uRiot = -1; _hands.Now(); _mood = Mood.Calm; _moodT = _outT = 0f; _warnSaid = 0; _provoked = null; _tier = 0;
        Debug.Log("[SWING] rock alive · " + why + ": its people struck with it");
    }
    void StandAside() {
        if (_mood != Mood.Calm) Calm(false);
        // a job that covers the island takes the hired men back too
        if (SwingJobs.Covered) _hands.Now();
        // searchlights and the alarm stand down; a searchlight target that isn't ours is left alone
        try {
            if (SwingRock.SearchlightTarget == _target) SwingRock.SearchlightTarget = null;
            SwingRock.Searchlights(false);
            if (SwingRock.AlarmOn) SwingRock.Alarm(false);
        } catch (Exception e) { Debug.LogException(e); }
        Debug.Log("[SWING] rock alive · the mission has the island: its people stand aside, out of his sight");
    }
    void Cast() {
        _people.Clear(); int g = 0;  // guards, capped at GuardsAtMost
        // The guard cap is checked per call, so the posts later in the list are the ones dropped
        // if the cap is reached.
        void G(string role, int k, bool far) { if (g >= GuardsAtMost) return; _people.Add(new Person { guard = true, role = role, k = k, farOk = far }); g++; }
        for (int t = 0; t < 4; t++) G("tower", t, true);          // four corners of the wall
        G("gate", 0, true);                                       // the gate
        G("dock", 0, true);                                       // water's edge
        G("wall", 0, true); G("wall", 2, true);                   // two walkers on the cordon wall
        G("yard", 0, false);                                      // one walking the yard
        // Landings are used up to three, from the first stair round that publishes any; with none,
        // a single "stair" post takes their place.
        int rounds = 0;                                           // the stair's landings: one post on each, up to three
        foreach (var n in StairRounds) {
            _tmp.Clear();
            if (!SwingRock.Patrol(n, _tmp) || _tmp.Count == 0) continue;
            rounds = Mathf.Min(3, _tmp.Count); for (int t = 0; t < rounds; t++) G("landing", t, false);
            break;                                                // the first stair that publishes landings
        }
        if (rounds == 0 && SwingRock.Mark("stair", out var sp, out var sh)) G("stair", 0, false);
        G("hall", 0, false);
        G("yard", 3, false);
        G("walkway", 0, false);
        // farOk marks inmates 0..8 (the knots) and 15 (the first runner) as the ones shown from
        // the far tier.
        for (int i = 0; i < Inmates; i++) _people.Add(new Person { guard = false, k = i, farOk = i < 9 || i == 15 });  // cast whole, made a body at a time
        Debug.Log(string.Format("[SWING] rock alive · cast: {0} guards ({1}), {2} inmates; made a body at a time when he's within {3:0} m",
            g, rounds > 0 ? rounds + " on the stair's landings" : "no stair landings published: the \"stair\" mark's one post", Inmates, MakeWithin));
    }
    static SwingCharacterSkinData Dressed(int outfit, string skin, string colour) {
        var d = SwingCharacterSkin.Default(); d.outfitPreset = outfit; d.skinColor = skin; d.clothingColor = colour;
        d.headgear = 0; d.facialHair = 0; d.medals = 0; d.parts.Clear(); return d;
    }
    void Looks() {
        if (_guardLook != null) return;
        _guardLook = Dressed(33, "#C9A27E", "#22324A");  // navy uniform
        _inmateLooks = new SwingCharacterSkinData[InmateSkins.Length];
        for (int i = 0; i < InmateSkins.Length; i++) _inmateLooks[i] = Dressed(1, InmateSkins[i], "#D8641E");
    }
    SwingCastDresser.Look DressOf(Person p) => p.guard ? _dressGuard : _dressInmate[p.k % InmateSkins.Length];
    // The four looks (guard + three inmates) are warmed and handed to the cast dresser together; bodies are
    // made only once all of them are ready.
    bool Dressed() {
        if (!_warmed) { Looks();
            SwingCharacterSkin.Warm(_guardLook);
            foreach (var o in _inmateLooks) SwingCharacterSkin.Warm(o);
            try { _hands.Ahead(SwingArmyBodies.Look.Guard, SwingArmyBodies.Look.Swat); } catch (Exception e) { Debug.LogException(e); }
            _warmed = true;
        }
        // Want is asked again if the guard look was let go, and this frame then reports not ready.
        if (_dressGuard == null || _dressGuard.Gone) {
            _dressGuard = _dress.Want(_guardLook);
            for (int i = 0; i < _dressInmate.Length; i++) _dressInmate[i] = _dress.Want(_inmateLooks[i]);
            return false;
        }
        return _dress.AllReady;
    }
    // One man made per beat, below the island and hidden until he's asked for; made bodies are kept for the replay.
    void Make() {
        // Nothing is made while the island stands aside, during a cutscene, or before the cast and
        // the player exist.
        if (_aside || !_cast || SwingCutscene.Playing || _motor == null) return;
        if (Flat(_motor.transform.position - _site) > MakeWithin) return;
        if (!Dressed() || Time.unscaledTime < _makeAt) return;
        // The first person without a body is made, in cast order: guards first, then inmates.
        Person first = null; foreach (var p in _people) if (p.a == null) { first = p; break; }
        if (first == null) return;
        _makeAt = Time.unscaledTime + MakeGap;
        // Bodies are made 60 m below the site and kept inactive, so a new body is never seen until
        // ShowNow places it.
        var a = _dress.Make(DressOf(first), first.guard ? "Island guard · " + first.role : "Island inmate", _site + Vector3.down * 60f, 0f);
        a.transform.SetParent(_folk, true); a.keepHeight = false; a.slowestSteps = 0.6f;
        if (a.Rig != null) a.Rig.postureLift = SwingSideJobs.Upright;
        a.notHisRound = (_, __, ___) => { };  // passers-by are no cue to the island's people
        if (first.guard) { a.gear = true; a.stepSound = "boot_step"; a.onDown = GuardDown; a.ArmRifle(); a.Ease(true); }
        else { a.onDown = InmateDown; }
        a.Show(false); a.ghost = true; a.gameObject.SetActive(false);
        first.a = a; first.shown = first.pending = first.swapped = false;
        SwingReplay.Keep(a.transform);
    }
    void GuardDown(SwingActor other) {
        SwingJobs.Fell(other, SwingMorality.Who.Cop);
        Provoke("officer down");
    }
    static bool Frame(string mark, out Vector3 at, out Vector3 f, out Vector3 r) {
        f = Vector3.forward; r = Vector3.right;
        if (!SwingRock.Mark(mark, out at, out var a)) return false;
        f = Quaternion.Euler(0f, a, 0f) * Vector3.forward; r = Vector3.Cross(Vector3.up, f); return true;
    }
    static Scene SceneOf(Person p, Scene s) {
        if (p.guard || s == Scene.Cells) return s;
        // Only the listed inmates stay in the cells; guards and the cells scene itself pass
        // through unchanged.
        return System.Array.IndexOf(KeptIn, p.k) >= 0 ? Scene.Cells : s;  // the kept inmates stay in the cells
    }
    /// <summary>
    /// Without a clock the hour is taken as 42, which falls in the yard hours. The day runs
    /// 0..&lt;72 here: cells before 23 and from 67, mess 23..27, 41..45 and 63..67, the yard
    /// otherwise.
    /// </summary>
    Scene SceneNow() { float h = _tod != null ? _tod.ShownHour : 42f;
        if (h < 23f || h >= 67f) return Scene.Cells;
        if (h < 27f || h >= 41f && h < 45f || h >= 63f) return Scene.Mess;
        return Scene.Yard;
    }
    void InmateDown(SwingActor other) { SwingJobs.Fell(other, "inmate killed", "inmate hurt"); Provoke("inmate down"); }
    void Provoke(string why) { if (!_aside && CanFight) _provoked = why; }
    // Where a man is asked to stand: guards at their post, inmates by the hour, put on the ground and given room.
    bool Spot(Person p, Scene scene) {
        p.reqRound.Clear(); p.reqLoop = false; p.reqNext = 0; p.reqPace = 1.15f; p.focus = Vector3.zero;
        var at = Vector3.zero; float yaw = 0f;
        if (!(p.guard ? GuardSpot(p, ref at, ref yaw) : InmateSpot(p, scene, ref at, ref yaw))) return false;
        if (!Ground(ref at)) return false;
        p.reqAt = at; p.reqYaw = p.baseYaw = yaw;
        return true;
    }
    bool GuardSpot(Person p, ref Vector3 at, ref float yaw) {
        _tmp.Clear();
        switch (p.role) {
        case "tower": {     // a wall corner, a step outward, watching the yard
            if (!SwingRock.Patrol("wall", _tmp) || _tmp.Count < 4) return false;
            var mid = Middle(_tmp); var corner = _tmp[p.k % _tmp.Count];
            var outward = corner - mid; outward.y = 0f;
            at = corner + (outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward) * 1.25f;
            yaw = SwingRock.Mark("yard", out var yard, out _) ? YawOf(yard - at) : YawOf(mid - at);
            return true;
        }
        case "wall": case "yard": case "hall": case "walkway": {     // walked routes: wall and yard loop, the others go back and forth
            if (!SwingRock.Patrol(p.role, _tmp) || _tmp.Count < 2) return false;
            bool loop = p.role == "wall" || p.role == "yard";
            // The walkway guard starts at the route's last point; the others start k points in, so
            // two walkers on one ring begin apart.
            int n = _tmp.Count, start = p.role == "walkway" ? n - 1 : p.k % n;
            p.reqRound.AddRange(_tmp); p.reqLoop = loop;
            // A loop heads to the next point; a back-and-forth route heads to the far end (the
            // last point from the first, otherwise the first).
            p.reqNext = loop ? (start + 1) % n : start == 0 ? n - 1 : 0;
            p.reqPace = p.role == "wall" ? 1.15f : 1.25f;
            at = _tmp[start]; yaw = YawOf(_tmp[p.reqNext] - at);
            return true;
        }
        case "gate": {
            if (!Frame("gate", out var gate, out var f, out var r)) return false;
            at = gate + f * 1.8f + r * 4.5f; yaw = YawOf(-f);
            return true;
        }
        case "dock": {      // paces along the water's edge
            if (!Frame("dock", out var dock, out var f, out var r)) return false;
            var edge = dock - f * 0.9f;
            p.reqRound.Add(edge + r * 6f); p.reqRound.Add(edge - r * 6f);
            p.reqNext = 1; p.reqPace = 1f;
            at = p.reqRound[0]; yaw = YawOf(-f);
            return true;
        }
        case "landing": {   // facing out from the island
            foreach (var n in StairRounds) { _tmp.Clear(); if (SwingRock.Patrol(n, _tmp) && _tmp.Count > p.k) break; }
            if (_tmp.Count <= p.k) return false;
            at = _tmp[p.k];
            var away = at - _site; away.y = 0f;
            yaw = YawOf(away.sqrMagnitude > 0.0001f ? away : Vector3.forward);
            return true;
        }
        case "stair": {
            if (!SwingRock.Mark("stair", out at, out var a)) return false;
            yaw = a + 180f;
            return true;
        }
        default: return false;
        }
    }
    bool InmateSpot(Person p, Scene scene, ref Vector3 at, ref float yaw) {
        int k = p.k;
        if (scene == Scene.Yard) {
            if (!Frame("yard", out var y0, out var f, out var r)) return false;
            Vector3 Y(Vector2 v) => y0 + r * v.x + f * v.y;
            if (k < 9) {                                   // three round each knot
                var knot = Y(YardKnots[k / 3]);
                if (k / 3 == 2 && Frame("court", out var c, out var cf, out var cr)) knot = c + cr * CourtKnot.x + cf * CourtKnot.y;
                // Each knot's three men sit 120° apart, and each knot's ring is turned a further
                // 40° so the knots don't look alike. Example: k = 4 gives 1*120 + 1*40 = 160°.
                float ang = (k % 3 * 120f + k / 3 * 40f) * Mathf.Deg2Rad;
                at = knot + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * 0.95f;
                // A fixed per-man turn of -15..+14 degrees so the circle isn't all staring at the
                // exact centre. Example: k = 4 gives 148 % 30 - 15 = 13.
                yaw = YawOf(knot - at) + (k * 37 % 30 - 15);
                p.focus = knot + Vector3.up * 1.55f;
            } else if (k <= 10) {                          // the weight bench: lifter and spotter
                if (Frame("weights", out var w, out var wf, out var wr)) {
                    var bar = w + wf * 1.35f;
                    at = k == 9 ? w + wf * 0.4f : bar + wr * 2.3f;
                    yaw = YawOf(bar - at);
                } else {
                    at = Y(k == 9 ? Lifter : Spotter);
                    yaw = YawOf(Y(Bar) - at);
                }
            } else if (k < 15) {                           // round the yard's tables
                if (Frame("tables", out var t, out var tf, out var tr)) {
                    var table = t + tf * 1.6f; int seat = k - 11;
                    at = seat < 2 ? table + tr * (seat == 0 ? -1.75f : 1.75f) : table + tf * (seat == 2 ? -1.6f : 1.6f);
                    yaw = YawOf(table - at);
                    p.focus = table + Vector3.up * 1.4f;
                } else {
                    var table = Y(YardTables[(k - 11) / 2]);
                    at = table + r * ((k - 11) % 2 == 0 ? -1.75f : 1.75f);
                    yaw = YawOf(table - at);
                    p.focus = table + Vector3.up * 1.4f;
                }
            } else {                                       // runners on the lap, spread along it
                // Runners are spread 0.8 of a leg apart. Example: k = 17 gives along 1.6: on leg
                // 1, 60% of the way to corner 2, heading for corner 2.
                float along = (k - 15) * 0.8f;
                int leg = Mathf.FloorToInt(along) % YardLap.Length;
                foreach (var c in YardLap) p.reqRound.Add(Y(c));
                at = Vector3.Lerp(p.reqRound[leg], p.reqRound[(leg + 1) % YardLap.Length], along - Mathf.Floor(along));
                p.reqLoop = true; p.reqNext = (leg + 1) % YardLap.Length;
                p.reqPace = 1.05f + k % 3 * 0.1f;
                yaw = YawOf(p.reqRound[p.reqNext] - at);
            }
            return true;
        }
        if (scene == Scene.Mess) {
            if (!Frame("mess", out var m0, out var f, out var r)) return false;
            Vector3 M(float x, float z) => m0 + r * x + f * z;
            if (k < 4) { at = M(MessQueueX, 4f - k * 1.2f); yaw = YawOf(r); return true; }  // the queue
            // Inmates 4..15 sit two to each of the six tables (i/2, side i%2); from 16 on, i - 12
            // picks a table and they sit at side 2, the table's far end.
            int i = k - 4, table = i < 12 ? i / 2 : i - 12, side = i < 12 ? i % 2 : 2;
            var t = MessTables[table];
            float dx = side == 1 ? 1.2f : side == 0 ? -1.8f : 0.2f, dz = side == 1 ? 1.45f : -1.45f;
            at = M(t.x + dx, t.y + dz);
            yaw = YawOf(side == 1 ? -f : f);
            p.focus = M(t.x, t.y) + Vector3.up * 1.2f;
            return true;
        }
        // Four inmates share a row pick: corner chooses side and front, the cell index wraps in
        // the row's 13 cells. Example: k = 6 gives corner 2, pick CellPicks[1] = 3, cell 5, side
        // 0, front false.
        int corner = k % 4, cell = (CellPicks[k / 4 % CellPicks.Length] + corner) % 13;   // the row's 13 cells
        int side2 = corner == 1 || corner == 3 ? 1 : 0;
        // sat is true for every third inmate (k % 3 == 0); those take the cell's seated pose and
        // keep its yaw unjittered.
        bool front = corner < 2, sat = k % 3 == 0;
        bool marked = SwingRock.Mark("cell", out var marker, out _);
        if (!SwingRock.Cell(side2, front, cell, false, out var probe, out _)) return false;
        // If the first cell picked is the published "cell" mark's, he moves one cell along so that
        // cell stays empty.
        if (marked && (probe - marker).sqrMagnitude < 1f) cell = (cell + 1) % 13;  // the marked cell is left alone
        if (!SwingRock.Cell(side2, front, cell, sat, out at, out yaw)) return false;
        // Example: k = 7 gives 7*53 % 80 - 40 = 31 - 40 = -9 degrees off the cell's facing.
        if (!sat) yaw += k * 53 % 80 - 40f;
        return true;
    }
    static Vector3 Middle(List<Vector3> pts) {
        var sum = Vector3.zero;
        foreach (var q in pts) sum += q;
        return pts.Count > 0 ? sum / pts.Count : sum;
    }
    // A spot goes onto the ground the city registry reports, and side-steps when a body doesn't fit there.
    static bool Ground(ref Vector3 at) {
        // Spots are in island units and the city registry works in city units, hence the U scaling
        // each way. The ground is taken only within 3 m, so a deck far above or below isn't
        // snapped onto.
        float h = SwingCityBoxes.StandHeightAt(at.x * U, at.z * U, at.y * U) / U;
        if (Mathf.Abs(h - at.y) < 3f) at.y = h;
        if (Room(at)) return true;
        foreach (var s in Sides) { var q = at + s * 0.7f; h = SwingCityBoxes.StandHeightAt(q.x * U, q.z * U, q.y * U) / U;
            // The side-steps only snap to ground within SwapGap (0.6 m) of the spot's height.
            if (Mathf.Abs(h - q.y) < SwapGap) q.y = h;
            if (Room(q)) { at = q; return true; } }
        return false;
    }
    // --- the men: what to do, when to show, when to withdraw -----------------
    static void WalkTo(SwingActor a, Vector3 to, float pace) { One[0] = to; a.Walk(One, pace); }
    /// <summary>
    /// The capsule runs from 0.75 to 1.6 m up with a 0.3 m radius, so the ground itself and low
    /// kerbs don't block a spot.
    /// </summary>
    static bool Room(Vector3 at) => !Physics.CheckCapsule(at + Vector3.up * 0.75f, at + Vector3.up * 1.6f, 0.3f, Solid, QueryTriggerInteraction.Ignore);
    void Think(Vector3 me, Vector3 eye) {
        float dm = Flat(eye - _site);  // distance from the island's centre
        int want = dm < NearR ? 2 : dm < FarR ? 1 : 0;
        // Hysteresis: once nearer than the 330 m or 900 m bands, a tier is kept until he's past
        // 360 m (tier 2) or 950 m (tier 1), so standing at a band's edge doesn't flicker the cast
        // in and out.
        if (want < _tier && (_tier == 2 && dm < 360f || _tier == 1 && dm < 950f)) want = _tier;
        _tier = want;
        Scene scene = SceneNow();
        int asked = 0; foreach (var p in _people) if (p.pending) asked++;
        float now = Time.time;
        foreach (var p in _people) {
            if (p.a == null) { p.pending = p.shown = false; continue; }
            // A carried or heaved body is flagged moved so that once it's let go, the next pass
            // hides it and it is re-placed at a fresh spot.
            if (p.a.Carried || p.a.Heaved) { if (p.pending) { p.token++; p.pending = false; } p.moved = true; continue; }  // a carried / heaved man is someone else's business
            Scene at = SceneOf(p, scene);
            bool want_ = Want(p, at);
            if (p.pending) {
                // a queued request stands while it still asks for the same thing (and, for an inmate, the same scene)
                if (p.reqWant == want_ && (!want_ || p.guard || p.reqScene == at)) continue;
                p.token++; p.pending = false;
            }
            if (p.shown) {
                if (!want_ || p.a.Down || p.moved || !p.guard && p.scene != at) AskHide(p, eye);
                else Act(p, me, now);
            } else if (want_ && asked < AskAtOnce && now >= p.badUntil) {
                if (AskShow(p, at, eye)) asked++;
            }
        }
    }
    bool Want(Person p, Scene scene) {
        if (_aside || p.swapped || p.a.Down || _tier == 0) return false;
        // Tier 2 wants everyone. Tier 1 wants only farOk men, and farOk inmates only while the
        // scene is the yard. Tier 0, a swapped or downed man, or standing aside wants nobody.
        return _tier != 1 || p.farOk && (p.guard || scene == Scene.Yard);  // from afar: only the far-visible guards and the yard
    }
    bool AskShow(Person p, Scene scene, Vector3 eye) {
        if (!Spot(p, scene)) {
            p.badUntil = Time.time + 15f;
            if (!p.saidBad) { p.saidBad = true; Debug.LogWarning("[SWING] rock alive · no room to stand for " + (p.guard ? "the " + p.role + " guard" : "inmate " + p.k) + " in the " + scene.ToString().ToLowerInvariant() + ": left empty"); }
            return false;
        }
        // The token taken here is checked when the unseen callback fires; any later request bumps
        // it, so only the newest ask can show the man.
        p.pending = true; p.reqWant = true; p.reqScene = scene; int tok = ++p.token; var at = p.reqAt;
        // Beyond FarNoPop the pop can't be noticed, so the man is shown at once without waiting
        // for the spot to go out of view.
        if ((at - eye).magnitude > FarNoPop) { ShowNow(p); return true; }   // too far to see: stand at once
        SwingUnseen.When(() => new Bounds(at + Vector3.up * 0.95f, new Vector3(1.1f, 2.1f, 1.1f)),
            () => { if (p.token == tok) ShowNow(p); });
        return true;
    }
    void AskHide(Person p, Vector3 eye) {
        p.pending = true; p.reqWant = false; int tok = ++p.token; var a = p.a;
        // Same rule for hiding: past FarNoPop he is hidden at once; otherwise only when his body
        // is out of sight and the token still matches.
        if ((a.Feet - eye).magnitude > FarNoPop) { HideNow(p); return; }
        var t = a.transform;
        SwingUnseen.When(() => SwingUnseen.Of(t), () => { if (p.token == tok) HideNow(p); }, t);
    }
    void ShowNow(Person p) {
        p.pending = false;
        var a = p.a;
        if (a == null || a.Down) return;
        a.gameObject.SetActive(true); a.Place(p.reqAt, p.reqYaw); a.Show(true); a.ghost = false;
        a.LookAway(0f); a.AimAt(null, 0.02f); a.HandsUp(false, 0.02f);
        p.shown = true; p.scene = p.reqScene; p.aiming = p.cower = false; p.moved = false;
        p.round.Clear(); p.round.AddRange(p.reqRound); p.loop = p.reqLoop; p.next = p.reqNext; p.pace = p.reqPace;
        p.waitT = Random.Range(0.5f, 3f); p.lookUntil = 0f; p.idleAt = Time.time + Random.Range(2f, 7f);
    }
    // HideNow leaves carried and heaved men alone: their own game owns the body. A downed man is removed for good.
    void HideNow(Person p) {
        // Pending is cleared but shown is left as it was, so the man's state is reconciled after
        // whoever holds him lets go.
        if (p.a != null && (p.a.Carried || p.a.Heaved)) { p.pending = false; return; }
        p.pending = false; p.shown = false; p.aiming = p.cower = false;
        var a = p.a;
        if (a == null) return;
        // A downed body is destroyed and p.a cleared, so Make builds a fresh body for this person
        // the next time he is near.
        if (a.Down) { Destroy(a.gameObject); p.a = null; return; }
        a.AimAt(null, 0.02f); a.HandsUp(false, 0.02f); a.LookAway(0f); a.Show(false); a.ghost = true; a.gameObject.SetActive(false);
    }
    // --- what a man in his square does, and the alarm's mood -----------------
    void Act(Person p, Vector3 me, float now) {
        var a = p.a;
        float fm = Flat(me - a.Feet);
        if (p.lookUntil > 0f && now > p.lookUntil) { p.lookUntil = 0f; if (!p.aiming) a.LookAway(0f); }
        if (p.guard) {
            bool aim = _mood == Mood.Alarm && fm < FightNear;
            if (aim != p.aiming) { p.aiming = aim;
                if (aim) { WalkTo(a, a.Feet, 1f); a.LookAt(_himHead, 0.15f, 75f); a.AimAt(_himChest, 0.4f); }
                else { a.AimAt(null, 0.5f); a.LookAway(0.6f); p.waitT = 2f; }   // lowers the rifle, then back to his post
            }
            if (p.aiming) { if (a.Arrived) a.TurnTo(me); return; }
            if (_mood == Mood.Warned && fm < AlarmOffAfter && p.lookUntil <= 0f) { a.LookAt(_himHead, 0.2f, 75f); p.lookUntil = now + 4f; }  // a warned guard watches him
            else if (_mood == Mood.Calm && fm < 7f && now >= p.nodAt && _stance == Stance.Welcome) { a.LookAt(_himHead, 0.15f, 75f); a.Nod(); p.lookUntil = now + 3.5f; p.nodAt = now + 30f; }  // a nod when he's welcome, at most every half minute
        } else {
            bool cow = _mood == Mood.Alarm && p.scene == Scene.Yard && fm < 30f;  // only out in the yard
            if (cow != p.cower) { p.cower = cow;
                if (cow) { Vector3 away = a.Feet - me; away.y = 0f; var to = a.Feet + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 4f;
                    if (Room(to)) WalkTo(a, to, 2.6f); else WalkTo(a, a.Feet, 1f);
                    a.HandsUp(true, 0.5f); }
                else { a.HandsUp(false, 0.6f); p.waitT = 2f; }
            }
            if (p.cower) return;
            if (fm < 5f && now >= p.nodAt) { a.LookAt(_himHead, 0.25f, 75f); p.lookUntil = now + 3f; p.nodAt = now + 15f; }  // a glance when he passes close, at most every 15 s
        }
        if (p.round.Count >= 2) {                                  // a walked route
            if (!a.Arrived) return;
            if (p.waitT > 0f) { p.waitT -= ThinkGap; return; }
            WalkTo(a, p.round[p.next], p.pace);
            int n = p.round.Count; p.next = p.loop ? (p.next + 1) % n : (p.next == 0 ? n - 1 : 0);
            p.waitT = p.loop ? 0f : Random.Range(2.5f, 5f);        // loops never pause; back-and-forth routes wait at each end
            return;
        }
        if (now < p.idleAt || p.lookUntil > 0f) return;
        p.idleAt = now + Random.Range(4f, 9f);
        if (p.focus != Vector3.zero && Random.value < 0.7f) { a.LookAt(p.focus + Random.insideUnitSphere * 0.4f, 0f, 75f); p.lookUntil = now + Random.Range(2f, 4f); }
        else if (p.guard) a.TurnTo(p.baseYaw + Random.Range(-50f, 50f), 1.6f);
        else a.TurnTo(p.baseYaw + Random.Range(-25f, 25f), 1.2f);
    }
    // The island's published places, re-read every couple of seconds: the wall ring, the dock's way up, and the dock, ramp and gate marks.
    void Places() {
        _wall.Clear();       // the cordon wall's ring, in walk order
        if (SwingRock.Patrol("wall", _wall) && _wall.Count >= 3) { _wallMid = Middle(_wall); _wallTop = float.MinValue; foreach (var w in _wall) _wallTop = Mathf.Max(_wallTop, w.y); }
        else _wall.Clear();
        _dockUp.Clear();     // the way up from the dock
        if (!SwingRock.Patrol("dockup", _dockUp)) _dockUp.Clear();
        _hasDock = SwingRock.Mark("dock", out _dockAt, out _); _hasRamp = SwingRock.Mark("ramp", out _rampAt, out _); _hasGate = SwingRock.Mark("gate", out _gateAt, out _);
    }
    // Inside the wall ring (no ring = outside), within 30 m of the wall's height.
    bool InWalls(Vector3 p) {
        if (_wall.Count < 3) return false;
        // Only within 30 m above or below the wall's highest point counts, so a man on a bridge
        // overhead or below the cliff isn't inside.
        if (p.y > _wallTop + 30f || p.y < _wallTop - 30f) return false;
        var p2 = new Vector2(p.x, p.z); var mid = new Vector2(_wallMid.x, _wallMid.z);
        for (int i = 0; i < _wall.Count; i++) {
            var a = new Vector2(_wall[i].x, _wall[i].z);
            var e = new Vector2(_wall[(i + 1) % _wall.Count].x, _wall[(i + 1) % _wall.Count].z) - a;
            var n = new Vector2(e.y, -e.x);
            if (n.sqrMagnitude < 1e-6f) continue;
            n.Normalize();
            // Each edge normal is made to point away from the ring's middle, so the test works for
            // either winding order of the published ring; it assumes the ring is convex.
            if (Vector2.Dot(mid - a, n) > 0f) n = -n;
            // Positive means outside this edge; 1.4 m of slack lets a man standing on the wall
            // still count as inside.
            if (Vector2.Dot(p2 - a, n) > 1.4f) return false;  // a little slack past the wall's line
        }
        return true;
    }
    bool OnDock(Vector3 p) {
        if (!_hasDock || !_hasRamp) return false;
        float top = Mathf.Max(_dockAt.y, _rampAt.y); if (_hasGate) top = Mathf.Max(top, _gateAt.y);
        // Only heights between 8 m below the dock and 6 m above the dock, ramp or gate mark count
        // as being on the dock's way.
        if (p.y > top + 6f || p.y < _dockAt.y - 8f) return false;
        // near the dock-to-ramp line, the way up, or the ramp-to-gate line, measured flat
        if (SegFlat(p, _dockAt, _rampAt) < 18f) return true;
        for (int i = 0; i + 1 < _dockUp.Count; i++) if (SegFlat(p, _dockUp[i], _dockUp[i + 1]) < 8f) return true;
        return _hasGate && SegFlat(p, _rampAt, _gateAt) < 10f;
    }
    // the way from a door to him: from the dock or the ramp it follows the way up, then straight to him
    List<Vector3> WayTo(string from, Vector3 at, Vector3 me) {
        var r = new List<Vector3>(12);
        if ((from == "dock" || from == "ramp") && _dockUp.Count > 1) {
            int n = NearestOf(_dockUp, at), m = NearestOf(_dockUp, me);
            // Only the way-up points past the door's nearest point and up to his nearest point are
            // walked; if he's nearer the start than the door, none are added and the man goes
            // straight to him.
            for (int i = n + 1; i <= m; i++) r.Add(_dockUp[i]);
        }
        r.Add(me); return r;
    }
    static int NearestOf(List<Vector3> pts, Vector3 p) {
        int best = 0; float bd = float.MaxValue;
        // Height counts double so that a point on another level of the way up loses to one on his
        // level.
        for (int i = 0; i < pts.Count; i++) { float d = Flat(pts[i] - p) + Mathf.Abs(pts[i].y - p.y) * 2f; if (d < bd) { bd = d; best = i; } }
        return best;
    }
    static float SegFlat(Vector3 p, Vector3 a, Vector3 b) {
        var p2 = new Vector2(p.x, p.z); var a2 = new Vector2(a.x, a.z); var e = new Vector2(b.x, b.z) - a2;
        // The point is projected onto the segment, with t clamped to 0..1 so the distance is to
        // the nearer end past either tip; a segment of zero length measures from a.
        float t = e.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector2.Dot(p2 - a2, e) / e.sqrMagnitude) : 0f;
        return ((a2 + e * t) - p2).magnitude;
    }
    // CALM -> WARNED: a trespasser in the walls. WARNED -> CALM once he's been out of the walls a few seconds,
    // or is welcome. ALARM on a hit, a shot fired in the walls, a hostile man at the walls or the dock, a
    // trespasser who stays after the final warning, or comes back while the island is still hot.
    // ALARM -> CALM when he's far away or off the island long enough.
    void Moods(Vector3 me, float dt) {
        string hit = _provoked; _provoked = null;
        // When fighting isn't allowed everything goes calm at once, with the hot window set if an
        // alarm was up.
        if (!CanFight) { if (_mood != Mood.Calm) Calm(true); return; }
        if (SwingPlayerDamage.Dead || dt <= 0f) return;
        bool walls = InWalls(me), dock = OnDock(me), fired = Fired(walls);
        Stance stance = _stance;
        switch (_mood) {
        case Mood.Calm:
            if (hit != null) { Alarm(hit, me); break; }
            if (stance == Stance.Hostile && (walls || dock)) Alarm(walls ? "inside the walls" : "at the dock", me);
            else if (stance == Stance.Trespass && walls) { if (fired || Time.time < _hotUntil) Alarm("inside the walls", me); else Warn(); }
            break;
        case Mood.Warned:
            _moodT += dt;
            if (hit != null || fired) { Alarm(hit ?? "a shot inside the walls", me); break; }
            if (stance == Stance.Hostile && (walls || dock)) { Alarm(walls ? "inside the walls" : "at the dock", me); break; }
            if (stance == Stance.Welcome) { Calm(true); break; }
            if (!walls) { _outT += dt; if (_outT > LeaveCalmAfter) { Calm(true); Debug.Log("[SWING] rock alive · he left the walls when warned: calm"); } }
            else {
                _outT = 0f;
                if (_warnSaid < 2 && _moodT >= WarnTwoAt) { _warnSaid = 2; Pa("Final warning. Leave now, or the guards will fire."); }
                if (_moodT >= WarnFireAt) Alarm("stayed inside the walls", me);
            }
            break;
        case Mood.Alarm:
            _moodT += dt;
            // Past AlarmFar from the island's centre the alarm ends at once; otherwise it needs
            // AlarmOffAfter seconds off the walls, the dock and the island.
            if (Flat(me - _site) > AlarmFar) { Calm(true); Debug.Log("[SWING] rock alive · he's off and away: the alarm stands down"); break; }
            bool on = walls || dock || SwingRock.IsIsland(me.x * U, me.z * U);
            _outT = on ? 0f : _outT + dt;
            if (_outT > AlarmOffAfter) { Calm(true); Debug.Log("[SWING] rock alive · off the island long enough: the alarm stands down"); }
            break;
        }
    }
    // A shot counts only when he fired it inside the walls.
    bool Fired(bool walls) {
        if (_gunner == null && Time.unscaledTime >= _gunAt) { _gunAt = Time.unscaledTime + 2f; _gunner = _motor.GetComponentInChildren<SwingGunner>(); }
        int s = _gunner != null ? _gunner.ShotCount : 0;
        // The first read only records the count, so shots fired before the island was watched
        // never count as one fired inside the walls.
        bool f = _shotsKnown && s != _shots0 && walls;
        _shots0 = s; _shotsKnown = true;
        return f;
    }
    // The speakers' lines are shown as subtitles: the cast has no voice bank.
    void Pa(string line) {
        // Example: a 50-letter line stays up 1.6 + 50 * 0.045 = 3.85 s.
        SwingSubtitle.Say(PaWho, line, 1.6f + line.Length * 0.045f);
        Debug.Log("[SWING] rock alive · the speakers: " + line);
    }
    void Warn() { _mood = Mood.Warned; _moodT = _outT = 0f; _warnSaid = 1; Pa("Attention. This is a restricted area. Leave the facility now."); }
    void Alarm(string why, Vector3 me) {
        _mood = Mood.Alarm; _outT = _moodT = 0f;
        Pa(why == "officer down" ? "Officer down. All posts, open fire." : why == "inmate down" ? "Inmate down. All posts, open fire." : why == "at the dock" ? "Intruder at the dock. All posts, open fire." : "Intruder inside the walls. All posts, open fire.");
        // Killings are skipped here because GuardDown and InmateDown have already booked them
        // through SwingJobs.Fell.
        if (why != "officer down" && why != "inmate down") SwingWanted.Crime(0.5f, "officer assaulted (the prison: " + why + ")", me);  // a killing is already booked where the man fell
        Doors(true);
        // no men are hired while a job or the army is running
        if (!SwingJobs.Running && !SwingArmy.Active) {
            _hands.Begin(true, false);
            var forecourt = SwingRock.Mark("forecourt", out var fc, out _) ? fc : _site;
            // All hired men start from the forecourt mark, or the island's site when there is
            // none; Fight then moves each to where he's needed.
            var a = new List<Vector3>(SwapMost); for (int i = 0; i < SwapMost; i++) a.Add(forecourt);
            _uSwap = _hands.AddUnit("the island's guards", a, 0f, SwingArmyBodies.Look.Guard);
            var b = new List<Vector3>(RiotMost); for (int i = 0; i < RiotMost; i++) b.Add(forecourt);
            _uRiot = _hands.AddUnit("the island's riot squad", b, 0f, SwingArmyBodies.Look.Swat);
            _handsOn = true; _riotLeft = RiotMost; _riotAt = Time.time + 1.5f; _swapAt = Time.time + 0.3f;
        }
        Debug.Log(string.Format("[SWING] rock alive · THE ALARM: {0} ({1}); wanted {2}; {3}", why, _stance, SwingWanted.Stars,
            _handsOn ? "the street's men hired as they can't be seen" : "no men hired (a job or the army has them)"));
    }
    void Calm(bool hot) {
        // Only an alarm that ended while a fight was possible makes the island hot for HotFor
        // seconds; calming from a warning never does.
        if (_mood == Mood.Alarm && hot) _hotUntil = Time.time + HotFor;
        _mood = Mood.Calm; _moodT = _outT = 0f; _warnSaid = 0;
        if (_handsOn) { _hands.Over(); _handsOn = false; _uSwap = _uRiot = -1; }
        // Swapped guards become wantable again, so Think puts them back at their posts once the
        // hired men are sent away.
        foreach (var p in _people) p.swapped = false;
        Doors(false);
    }
    // --- the island's own alarm machinery, plus the hands it's missing -------
    // The searchlights burn at night and whenever he's been warned, and lock onto him while he's on the
    // island; the siren runs only for the alarm. Doors open for the alarm and close again on calm.
    void Doors(bool open) {
        // The doors are only touched when the wanted state changes, so the calm sent on every
        // stand-down doesn't keep closing them.
        if (open == _doorsMine) return;
        _doorsMine = open;
        try { SwingRock.Door("yard", open); SwingRock.Door("mess", open); } catch (Exception e) { Debug.LogException(e); }
    }
    void Lights(Vector3 me) {
        try {
            // Warned counts too: the searchlights burn and lock on for a warning as well as for
            // the alarm.
            bool alarm = _mood != Mood.Calm;
            bool on = alarm || SwingTimeOfDay.LampNight > 0.5f;
            if (SwingRock.SearchlightsOn != on) SwingRock.Searchlights(on);
            var want = alarm && (InWalls(me) || OnDock(me) || SwingRock.IsIsland(me.x * U, me.z * U)) ? _target : null;
            // Our target is set whenever wanted; it's cleared only when the current target is
            // ours, so another system's target is left alone.
            if (SwingRock.SearchlightTarget != want && (want != null || SwingRock.SearchlightTarget == _target)) SwingRock.SearchlightTarget = want;
            bool siren = _mood == Mood.Alarm;
            if (SwingRock.AlarmOn != siren) SwingRock.Alarm(siren);
        } catch (Exception e) { Debug.LogException(e); }
    }
    // During the alarm: an unseen guard near him is swapped for one of the hired men (one per pass), and the
    // riot squad comes out of the nearest unseen door, one at a time.
    void Fight(Vector3 me) {
        if (!_handsOn || _mood != Mood.Alarm || SwingPlayerDamage.Dead) return;
        float now = Time.time;
        if (now >= _swapAt) {
            _swapAt = now + SwapGap;
            foreach (var p in _people)
                if (p.guard && p.shown && !p.swapped && !p.pending && p.a != null && !p.a.Down && Flat(me - p.a.Feet) <= FightNear && !SwingJobUnseen.Seen(p.a)) {
                    bool held = p.round.Count < 2;  // a guard without a route is replaced by a man held at his post
                    var spot = p.a.Feet;
                    var sub = _hands.NextAt(_uSwap, spot, held);
                    if (sub == null) break;  // nobody free right now: the next pass tries again
                    Floor(sub, spot);
                    _hands.Hold(_uSwap, false);
                    // The token is bumped before HideNow so a queued show or hide for this man is
                    // dropped when it fires.
                    p.swapped = true; p.token++;
                    HideNow(p);
                    Debug.Log("[SWING] rock alive · the " + p.role + " guard out of his sight: one of the street's men at his post, " + (held ? "held there" : "free"));
                    break;
                }
        }
        if (_riotLeft > 0 && now >= _riotAt) {
            _riotAt = now + 1f;  // look for a door once a second
            var spot = Vector3.zero; float bd = float.MaxValue; string way = null;
            bool walls = InWalls(me);
            foreach (var n in WaysIn)  // inside the walls they come from the gate, ramp or dock; outside, from the inner doors
                if ((n == "gate" || n == "ramp" || n == "dock") != walls && SwingRock.Mark(n, out var at, out _)) {
                    float d = Flat(at - me);
                    // only a door within reach that he can't see
                    if (d <= WaysNear && d < bd && !SwingJobUnseen.Seen(at)) { spot = at; bd = d; way = n; }
                }
            if (bd < float.MaxValue) {
                var u = _hands.NextAt(_uRiot, spot, false);
                if (u != null) {
                    Floor(u, spot);
                    _hands.Send(u, WayTo(way, spot, me), RiotPace);
                    _riotLeft--; _riotAt = now + RiotGap;
                    Debug.Log(string.Format("[SWING] rock alive · the riot squad: one out of a door {0:0} m from him, {1} to come", bd, _riotLeft));
                }
            }
        }
    }
    static void Floor(SwingOpponent o, Vector3 feet) {  // puts a hired man's anchor onto the ground under it and re-poses him standing
        // The anchor is in city units while feet are in island units, hence feet.y * U.
        var a = o.anchor; a.y = SwingCityBoxes.StandHeightAt(a.x, a.z, feet.y * U);
        // Within 5 cm of the ground already, the anchor and pose are left untouched.
        if (Mathf.Abs(a.y - o.anchor.y) < 0.05f) return;
        o.anchor = a; o.lastAnchor = a;
        SwingOpponentPose.PrepareStanding(o, "chase");
        SwingOpponentPose.Write(o, 1f);
    }
}
}
