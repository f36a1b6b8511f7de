using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

namespace Swing.UnityPort
{
    // SwingNet's room, message, world and effect state, the host's men, rides taken from the host
    // and riding with a friend, and the types they use.
    public sealed partial class SwingNet : MonoBehaviour
    {
        // ---- room -----------------------------------------------------------------------------
        /// <summary>The ids of everyone in the room, ourselves included, as the relay lists them.</summary>
        public static readonly List<int> Roster = new List<int>();
        /// <summary>The corner box's role line: players in the city and whether we host the world.</summary>
        public static string RoleText { get; private set; } = "";
        /// <summary>Whether players can hurt each other; the settings menu switches it.</summary>
        public static bool HurtEachOther = true;

        private readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        private readonly Dictionary<int, int> _seats = new Dictionary<int, int>();
        private readonly HashSet<int> _known = new HashSet<int>();
        private readonly List<int> _drop = new List<int>();
        private readonly List<RoomPlayer> _who = new List<RoomPlayer>();
        private static readonly List<Peer> _focus = new List<Peer>();
        private static readonly Comparison<Peer> ById = (a, b) => a.id.CompareTo(b.id);
        private float _fixedBase = 0.02f;
        private string _myLookNote = "";
        private int _myLookPublished = -1;

        // ---- message reading buffers ----------------------------------------------------------
        private readonly float[] _f = new float[BoneCount * 4];   // the longest array a state line carries is the body
        private readonly float[] _cff = new float[6];
        private readonly float[] _cqf = new float[4];
        private readonly float[] _phf = new float[6];
        private static readonly float[] _intBuf = new float[64];  // room lists: 64 is more than a room holds
        private static readonly List<int> _ints = new List<int>();
        // A number with no default given reads as 0 when it is missing.
        static float Num(string m, string key) => Num(m, key, 0f);
        private readonly StringBuilder _sb = new StringBuilder(1024);
        private readonly StringBuilder _wsb = new StringBuilder(1024);

        // ---- broken things --------------------------------------------------------------------
        private readonly List<Brk> _brk = new List<Brk>();
        private readonly HashSet<long> _brkSeen = new HashSet<long>();
        private readonly List<Brk> _brkLoose = new List<Brk>();
        private readonly Queue<string> _brkOut = new Queue<string>();
        private readonly float[] _brkF = new float[BrkNums * BrkPerMessage];
        private static readonly RaycastHit[] _brkHits = new RaycastHit[16];

        // ---- the host's world -----------------------------------------------------------------
        private readonly WorldPack _pack = new WorldPack();
        // Two-part pieces are gathered per kind: men 0, rides 1, peds 4 and cars 6 (SpillOf).
        private readonly Parts[] _parts = { new Parts(), new Parts(), null, null, new Parts(), null, new Parts() };
        private readonly WorldFrame[] _frames = new WorldFrame[WorldRing];
        private int _frameNewest = -1;
        private double _worldHeardAt = -1e9;
        private float _worldGap = WorldEvery;
        private float _worldDelay = StartDelay;
        private static readonly int[] _carOrder = new int[CarSlots];
        private readonly SwingTraffic.Car[] _puppets = new SwingTraffic.Car[CarSlots];
        private readonly float[] _heldAt = new float[240];
        private readonly List<ManShot> _shots = new List<ManShot>();
        private readonly List<ManShot> _pendingShots = new List<ManShot>();
        private readonly HeliFrame[] _heliFrames = new HeliFrame[HeliRing];
        private int _heliNewest;
        private static readonly List<SwingVan> _cityVans = new List<SwingVan>();
        // The wire sends an index into these tables; both ends use the same tables, so the order is
        // ours to choose (read off the values the game's files set).
        private static readonly string[] States = { "stand", "ragdoll", "recover", "dead" };
        private static readonly string[] Modes = { "idle", "circle", "chase", "attack", "aim", "burst", "backoff", "guard", "dodge", "down", "recover" };
        private static readonly string[] Kinds = { "jab", "hook", "kick" };
        private static readonly string[] CopStates = { "parked", "pursue", "responding", "loose", "taken" };
        private static readonly string[] VanStates = { "hunt", "approach", "deployed", "recall", "parked", "dead" };

        // ---- fights, fire and effects ---------------------------------------------------------
        private readonly List<NetRound> _rounds = new List<NetRound>();
        private readonly List<PendingHit> _pendingHits = new List<PendingHit>();
        private readonly List<PendingFx> _pendingFx = new List<PendingFx>();
        private readonly List<FxLine> _fxLines = new List<FxLine>();
        private readonly Dictionary<int, Stream> _streams = new Dictionary<int, Stream>();
        private readonly List<int> _streamDrop = new List<int>();
        private readonly List<CarFireTold> _carFires = new List<CarFireTold>();
        private static readonly float[] _fireSent = { -1e9f, -1e9f };
        private static readonly float[] _fireHurt = { -1e9f, -1e9f };

        // ---- vehicles made from the network ---------------------------------------------------
        private readonly Dictionary<int, Realized> _realized = new Dictionary<int, Realized>();
        private readonly HashSet<UnityEngine.Object> _netMade = new HashSet<UnityEngine.Object>();
        private readonly HashSet<object> _netBoats = new HashSet<object>();
        private static readonly List<SwingOpponent> _noCrew = new List<SwingOpponent>();

        // ---- the corner box -------------------------------------------------------------------
        private readonly List<string> _lines = new List<string>();
        private readonly List<bool> _lineBad = new List<bool>();
        private static readonly int LinesTag = SwingHud.Id("net.lines");
        // The head bone's place on the rig as SwingProceduralRig builds it (0, 1.4, 0 over U).
        private static readonly Vector3 HeadRest = new Vector3(0f, 1.4f, 0f) / U;

        // ---- the host's men: their shots told to the guests ---------------------------------------
        private readonly float[] _esf = new float[8 * 32];   // up to 32 shots of 8 numbers in one "es"
        private readonly float[] _ohf = new float[7];
        private readonly List<RideHold> _holds = new List<RideHold>();
        private SwingTraffic.Car _asked;                        // the ride we last asked the host for
        private readonly List<int> _drop2 = new List<int>();

        static int OppIndex(SwingOpponent o)
        {
            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            if (dir == null || o == null) return -1;
            IReadOnlyList<SwingOpponent> opps = dir.Opponents;
            for (int i = 0; i < opps.Count; i++) if (opps[i] == o) return i;
            return -1;
        }

        static SwingOpponent OppAt(int i)
        {
            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            if (dir == null || i < 0 || i >= dir.Opponents.Count) return null;
            return dir.Opponents[i];
        }

        /// <summary>The host's man fired: the shot is queued for the guests, who show it at the same moment.</summary>
        public static void ManFired(SwingOpponent o, Vector3 muzzle, Vector3 dir)
        {
            SwingNet net = Instance;
            if (net == null || !On || !InRoom || !Authority || Roster.Count < 2 || net._shots.Count >= 32) return;
            int i = OppIndex(o);
            if (i < 0) return;
            net._shots.Add(new ManShot { i = i, from = muzzle, dir = dir, ts = ClockMs() });
        }

        void FlushShots()
        {
            if (_shots.Count == 0) return;
            var sb = _wsb; sb.Clear();
            sb.Append("\"s\":[");
            for (int k = 0; k < _shots.Count; k++)
            {
                ManShot s = _shots[k];
                if (k > 0) sb.Append(',');
                Int(sb, s.i); sb.Append(',');
                Vec(sb, s.from, 100f); sb.Append(',');
                Vec(sb, s.dir.normalized, 1000f); sb.Append(',');
                Int(sb, s.ts);
            }
            sb.Append(']');
            _shots.Clear();
            Event("es", sb.ToString());
        }

        void OnManShots(string m, int from)
        {
            if (Authority || from != Host) return;
            int n = ReadNums(m, "s", _esf);
            for (int at = 0; at + 8 <= n && _pendingShots.Count < 64; at += 8)
            {
                _pendingShots.Add(new ManShot
                {
                    i = (int)_esf[at],
                    from = new Vector3(_esf[at + 1], _esf[at + 2], _esf[at + 3]) / 100f,
                    dir = new Vector3(_esf[at + 4], _esf[at + 5], _esf[at + 6]) / 1000f,
                    ts = (int)_esf[at + 7],
                });
            }
        }

        /// <summary>Shots wait until the world's playback reaches them, so a man fires where he is seen.</summary>
        void FireDueShots()
        {
            SwingBullets bullets = SwingBullets.Instance;
            for (int k = 0; k < _pendingShots.Count; k++)
            {
                ManShot s = _pendingShots[k];
                double at = s.ts * 0.001;
                // Due, or so far from the playback clock (a host restart) that waiting is pointless.
                if (at > _worldPlay && at - _worldPlay < 2.0) continue;
                _pendingShots.RemoveAt(k--);
                SwingOpponent o = OppAt(s.i);
                if (bullets != null && o != null && s.dir.sqrMagnitude > 1e-6f) bullets.FireGhost(o, s.from, s.dir.normalized);
            }
        }

        /// <summary>
        /// On the host, a man's round along <paramref name="a"/>→<paramref name="b"/> (scene units) that
        /// meets another player's body is told to that player, and the round stops there.
        /// </summary>
        public static bool ManRoundAlong(Vector3 a, Vector3 b, Vector3 dir, bool rifle, float hole)
        {
            SwingNet net = Instance;
            if (net == null || !On || !InRoom || !Authority || !HurtEachOther || net._peers.Count == 0) return false;
            foreach (KeyValuePair<int, Peer> kv in net._peers)
            {
                Peer p = kv.Value;
                if (!Hittable(p) || p.dead) continue;
                if (!BodyAlong(p, a, b, 0.05f, out _, out Vector3 at, out bool head)) continue;
                net.SendEnemyHit(p, HitEnemyRound, dir, 0f, 0f, head, at, hole, rifle ? 0 : 3);
                return true;
            }
            return false;
        }

        /// <summary>An enemy's round (HitEnemyRound) or blow (HitEnemyBlow) told to the player it struck; only the host sends these.</summary>
        void SendEnemyHit(Peer p, int kind, Vector3 way, float power, float up, bool heavy, Vector3 at, float hole, int weapon = 0)
        {
            if (p == null || !On || !InRoom) return;
            Vector3 flat = way; flat.y = 0f;
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
            var sb = new StringBuilder(160);
            sb.Append("{\"t\":\"e\",\"k\":\"hit\",\"to\":"); Int(sb, p.id);
            sb.Append(",\"ts\":"); Int(sb, ClockMs());
            sb.Append(",\"h\":"); Int(sb, kind);
            sb.Append(",\"w\":"); Int(sb, weapon);
            Arr(sb, "o", flat, 1000);
            if (kind == HitEnemyRound)
            {
                // A round carries its wound: where, which way, how big; "hd" marks the head.
                Arr(sb, "a", at, 1000); Arr(sb, "d", way.normalized, 1000);
                sb.Append(",\"s\":"); Int(sb, Mathf.RoundToInt(Mathf.Clamp(hole, 0.1f, 2f) * 100f));
                if (heavy) sb.Append(",\"hd\":1");
            }
            else
            {
                sb.Append(",\"s\":"); Int(sb, Mathf.RoundToInt(power * 100f));
                sb.Append(",\"u\":"); Int(sb, Mathf.RoundToInt(up * 100f));
                if (heavy) sb.Append(",\"hv\":1");
            }
            sb.Append('}');
            Send(sb.ToString());
        }

        /// <summary>The host's man hit us: a round or a blow, taken as a player's would be but blamed on nobody.</summary>
        void TakeEnemyHit(string m, int kind, Vector3 way)
        {
            int asKind = kind == HitEnemyRound ? HitRound : Num(m, "hv") != 0f ? HitFinisher : HitBlow;
            TakeHit(asKind, (int)Num(m, "w"), way, m, 0);
        }

        // ---- a guest's blows on the host's men --------------------------------------------------
        /// <summary>A following guest asks the host to hit one of the host's men the way it hit him here.</summary>
        public static void OppHitAsk(SwingOpponent o, float nx, float nz, float force, float up, float? damage, int hitNode, bool bullet)
        {
            if (Instance == null || !On || !InRoom || Echo) return;
            int i = OppIndex(o);
            if (i < 0) return;
            var sb = new StringBuilder(96);
            sb.Append("\"i\":"); Int(sb, i);
            sb.Append(",\"h\":[");
            Int(sb, Mathf.RoundToInt(nx * 1000f)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(nz * 1000f)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(force * 10f)); sb.Append(',');
            Int(sb, Mathf.RoundToInt(up * 10f)); sb.Append(',');
            // -1 stands for "no damage given": the host works it out as for any blow.
            Int(sb, damage.HasValue ? Mathf.RoundToInt(Mathf.Max(0f, damage.Value) * 100f) : -1); sb.Append(',');
            Int(sb, hitNode); sb.Append(',');
            Int(sb, bullet ? 1 : 0); sb.Append(']');
            Event("oh", sb.ToString());
        }

        void OnOppHit(string m, int from)
        {
            if (!Authority || !InRoom) return;
            int i = (int)Num(m, "i", -1f);
            SwingOpponent o = OppAt(i);
            if (o == null || ReadNums(m, "h", _ohf) != 7) return;
            float? damage = _ohf[4] < 0f ? (float?)null : _ohf[4] * 0.01f;
            SwingOpponentDamage.ByPeer = from;
            try
            {
                SwingOpponentDamage.Hit(o, _ohf[0] * 0.001f, _ohf[1] * 0.001f, _ohf[2] * 0.1f, _ohf[3] * 0.1f,
                    null, damage, false, (int)_ohf[5], _ohf[6] != 0f);
            }
            finally
            {
                SwingOpponentDamage.ByPeer = 0;
            }
            // The asker hears how the man came out of it, so it stops holding its own guess.
            var sb = new StringBuilder(48);
            sb.Append("\"i\":"); Int(sb, i);
            sb.Append(",\"to\":"); Int(sb, from);
            sb.Append(",\"hp\":"); Int(sb, Mathf.RoundToInt(o.health * 100f));
            Event("ow", sb.ToString());
        }

        void OnOppWound(string m)
        {
            if (Authority || (int)Num(m, "to") != Id) return;
            SwingOpponent o = OppAt((int)Num(m, "i", -1f));
            if (o == null) return;
            o.health = Mathf.Min(o.health, Num(m, "hp", o.health * 100f) * 0.01f);
            o.netHurtUntil = 0f;
        }

        // ---- who a host's man goes for ----------------------------------------------------------
        /// <summary>
        /// Swaps <paramref name="him"/> (our player, in U) for another player when one is nearer to
        /// <paramref name="anchor"/>; <paramref name="other"/> gets the next nearest, and
        /// <paramref name="victim"/> the chosen player when it is not us. DoneTargeting ends the pick.
        /// </summary>
        public static void NearestPlayer(Vector3 anchor, ref Vector3 him, ref Vector3 other, ref ISwingMeleeVictim victim)
        {
            SwingNet net = Instance;
            if (net == null || !On || !InRoom || !Authority || net._peers.Count == 0) return;
            Vector3 best = him, second = other;
            float bestD = (him - anchor).sqrMagnitude, secondD = float.MaxValue;
            Peer chosen = null;
            foreach (KeyValuePair<int, Peer> kv in net._peers)
            {
                Peer p = kv.Value;
                if (!p.drawn || p.left || p.away || p.dead) continue;
                Vector3 at = p.cur * U;
                float d = (at - anchor).sqrMagnitude;
                if (d < bestD)
                {
                    second = best; secondD = bestD;
                    best = at; bestD = d; chosen = p;
                }
                else if (d < secondD) { second = at; secondD = d; }
            }
            him = best;
            other = second;
            if (chosen != null)
            {
                victim = new PeerVictim { p = chosen };
                TargetIsPeer = true;
            }
        }

        public static void DoneTargeting() { TargetIsPeer = false; }

        // ---- powers' effects from other players -------------------------------------------------
        void PlayFx(PendingFx e)
        {
            switch (e.f)
            {
                case FxBolt:
                    AddFxLine(e.a, e.b, 1, 0.18f, new Color(0.75f, 0.88f, 1f, 1f), 0.25f / U);
                    break;
                case FxElecSlam:
                    for (int i = 0; i < 6; i++)
                    {
                        Vector3 outWard = Quaternion.AngleAxis(i * 60f, e.b) * Vector3.Cross(e.b, Vector3.forward).normalized;
                        if (outWard.sqrMagnitude < 1e-4f) outWard = Quaternion.AngleAxis(i * 60f, Vector3.up) * Vector3.right;
                        AddFxLine(e.a, e.a + outWard * (10f / U), 1, 0.25f, new Color(0.75f, 0.88f, 1f, 1f), 0.2f / U);
                    }
                    break;
                case FxFireSlam:
                    for (int i = 0; i < 12; i++)
                        SwingFire.Lick(e.a + UnityEngine.Random.insideUnitSphere * (4f / U), e.b * (3f / U), 0.6f);
                    break;
                case FxFire:
                {
                    // s packs the hand (1000 for the left) and the speed.
                    float speed = e.s % 1000;
                    Vector3 dir = e.b.sqrMagnitude > 1e-6f ? e.b.normalized : Vector3.forward;
                    _streams[e.from * 2 + (e.s >= 1000 ? 1 : 0)] = new Stream
                    {
                        from = e.a, dir = dir, speed = speed,
                        reach = Mathf.Max(0.5f, Mathf.Min(LingerSeconds, speed * 0.8f)),
                        until = Now + 0.2,
                    };
                    break;
                }
                case FxStrand:
                    AddFxLine(e.a, e.b, 0, 0.6f, Color.white, 0.3f / U);
                    break;
                case FxWebSlam:
                    AddFxLine(e.a, e.b, 0, 0.4f, Color.white, 0.44f / U);
                    break;
            }
        }

        void AddFxLine(Vector3 a, Vector3 b, int kind, float seconds, Color colour, float width)
        {
            FxLine fl = null;
            for (int i = 0; i < _fxLines.Count; i++) if (!_fxLines[i].l.enabled) { fl = _fxLines[i]; break; }
            if (fl == null)
            {
                if (!_fxMat)
                {
                    var sh = Shader.Find("Universal Render Pipeline/Unlit");
                    if (!sh) sh = Shader.Find("Sprites/Default");
                    _fxMat = new Material(sh) { hideFlags = HideFlags.DontSave };
                }
                var go = new GameObject("NetFxLine") { hideFlags = HideFlags.DontSave };
                go.transform.SetParent(transform, false);
                var l = go.AddComponent<LineRenderer>();
                l.useWorldSpace = true;
                l.numCapVertices = 2;
                l.material = _fxMat;
                l.enabled = false;
                fl = new FxLine { l = l };
                _fxLines.Add(fl);
            }
            fl.kind = kind; fl.a = a; fl.b = b; fl.until = Now + seconds;
            fl.l.startColor = fl.l.endColor = colour;
            fl.l.widthMultiplier = width;
            fl.l.positionCount = 2;
            fl.l.SetPosition(0, a);
            fl.l.SetPosition(1, b);
            fl.l.enabled = true;
            if (kind != 0) DrawLine(fl);
        }

        /// <summary>A bolt is redrawn every frame as a fresh jagged line between its ends.</summary>
        static void DrawLine(FxLine fl)
        {
            const int Points = 8;
            Vector3 span = fl.b - fl.a;
            float jag = span.magnitude * 0.06f;
            fl.l.positionCount = Points;
            for (int i = 0; i < Points; i++)
            {
                float k = i / (float)(Points - 1);
                Vector3 at = fl.a + span * k;
                if (i > 0 && i < Points - 1) at += UnityEngine.Random.insideUnitSphere * jag;
                fl.l.SetPosition(i, at);
            }
        }

        // ---- vehicles made from the network ---------------------------------------------------
        void RemoveVan(SwingVan v)
        {
            if (v == null) return;
            if (v.root)
            {
                _netMade.Remove(v.root);
                Destroy(v.root.gameObject);
            }
        }

        /// <summary>Undoes a vehicle we made from another player's: the copy goes, a scene-owned one is left.</summary>
        void Unrealize(Realized r)
        {
            if (r == null) return;
            if (r.jet != null && _netMade.Remove(r.jet)) Destroy(r.jet.gameObject);
            if (r.heli != null && _netMade.Remove(r.heli)) Destroy(r.heli.transform.root.gameObject);
            if (r.van != null && r.van.root && _netMade.Contains(r.van.root)) RemoveVan(r.van);
            if (r.boat != null && _netBoats.Remove(r.boat)) SwingBoats.NetRetire(r.boat);
            r.jet = null; r.heli = null; r.van = null; r.boat = null;
        }

        /// <summary>
        /// The vehicles made from other players' are watched: the one we climb into becomes ours
        /// (Took), and those whose owner went or that fell behind are undone.
        /// </summary>
        void StepTakeable()
        {
            if (_realized.Count == 0 || !Resolve()) return;
            _drop2.Clear();
            Vector3 me = _motor.transform.position;
            foreach (KeyValuePair<int, Realized> kv in _realized)
            {
                Realized r = kv.Value;
                _peers.TryGetValue(kv.Key, out Peer p);
                bool mine = (r.jet != null && SwingAircraft.Flown == r.jet) || (r.heli != null && SwingHeliFlight.Flown == r.heli)
                            || (r.van != null && SwingDriver.Instance != null && SwingDriver.Instance.Car != null && SwingDriver.Instance.Car.truck == r.van);
                if (mine && p != null) { Took(p, r); _drop2.Add(kv.Key); continue; }
                UnityEngine.Object thing = r.Thing;
                Transform at = thing is Component c ? c.transform : thing is GameObject g ? g.transform : null;
                bool far = at != null && (at.position - me).magnitude * U > UnrealizeAt;
                if (p == null || p.left || thing == null || far) { Unrealize(r); _drop2.Add(kv.Key); }
            }
            for (int i = 0; i < _drop2.Count; i++) _realized.Remove(_drop2[i]);
        }

        // ---- the host's city rides (vans, police cars) taken by a guest -----------------------------
        /// <summary>Which of the host's rides a car is: vans first (kind 0), then police cars (kind 1).</summary>
        static bool RideIndex(SwingTraffic.Car car, out int kind, out int index)
        {
            kind = index = -1;
            if (car == null) return false;
            if (car.truck != null)
            {
                List<SwingVan> vans = CityVans();
                index = vans.IndexOf(car.truck); kind = 0;
                return index >= 0;
            }
            if (car.cruiser != null)
            {
                IReadOnlyList<SwingCopCars.Cruiser> cops = SwingCopCars.AllCruisers;
                if (cops == null) return false;
                for (int i = 0; i < cops.Count; i++) if (cops[i] == car.cruiser) { kind = 1; index = i; return true; }
            }
            return false;
        }

        /// <summary>True when the car is one of the rides the host's world drives and we follow.</summary>
        public static bool HostsRide(SwingTraffic.Car car) => Following && RideIndex(car, out _, out _);

        /// <summary>We are taking one of the host's rides: the host is asked to hand it over.</summary>
        public static void RideTaking(SwingTraffic.Car car) => AskRide(car, 0, 0f);

        /// <summary>The crew is out of the ride we took (hauled to <paramref name="side"/>, 0 for none): the host lets his crew out too.</summary>
        public static void RideEmptied(SwingTraffic.Car car, float side) => AskRide(car, 1, side);

        static void AskRide(SwingTraffic.Car car, int step, float side)
        {
            SwingNet net = Instance;
            if (net == null || !On || !InRoom || !Following || !RideIndex(car, out int kind, out int index)) return;
            net._asked = car;
            var sb = new StringBuilder(64);
            sb.Append("\"v\":"); Int(sb, kind);
            sb.Append(",\"r\":"); Int(sb, index);
            sb.Append(",\"x\":"); Int(sb, step);
            sb.Append(",\"s\":"); Int(sb, Mathf.RoundToInt(side * 100f));
            Event("rd", sb.ToString());
        }

        void OnRideTake(string m, int from)
        {
            if (!Authority || !InRoom) return;
            int kind = (int)Num(m, "v", -1f), index = (int)Num(m, "r", -1f);
            SwingVan van = null; SwingCopCars.Cruiser cop = null;
            if (kind == 0) { List<SwingVan> vans = CityVans(); if (index >= 0 && index < vans.Count) van = vans[index]; }
            else if (kind == 1) { var cops = SwingCopCars.AllCruisers; if (cops != null && index >= 0 && index < cops.Count) cop = cops[index]; }
            if (van == null && cop == null) return;
            RideHold hold = null;
            for (int i = 0; i < _holds.Count; i++) if ((van != null && _holds[i].van == van) || (cop != null && _holds[i].cop == cop)) hold = _holds[i];
            SwingTraffic.Car mine = SwingDriver.Instance != null ? SwingDriver.Instance.Car : null;
            bool ours = mine != null && ((van != null && mine.truck == van) || (cop != null && mine.cruiser == cop));
            if (ours || (hold != null && hold.from != from))
            {
                var sb = new StringBuilder(48);
                sb.Append("\"to\":"); Int(sb, from);
                sb.Append(",\"v\":"); Int(sb, kind);
                sb.Append(",\"r\":"); Int(sb, index);
                Event("rn", sb.ToString());
                return;
            }
            if (hold == null)
            {
                Transform root = van != null ? van.root : cop.root;
                _holds.Add(new RideHold { from = from, van = van, cop = cop, last = root ? root.position : Vector3.zero });
            }
            if ((int)Num(m, "x") == 1)
            {
                if (van != null) { van.taken = true; SwingVanController.EjectCrew(van, Num(m, "s") * 0.01f); }
                else cop.taken = true;
            }
        }

        void OnRideRefused(string m, int from)
        {
            if (from != Host || (int)Num(m, "to") != Id) return;
            _refused = _asked;
            _asked = null;
            SwingToast.Say("SOMEONE ELSE HAS THAT RIDE", SwingToast.Rank.Info, 3f);
        }

        /// <summary>
        /// On the host, a ride a guest holds is kept out of the way while he has it (his own copy is
        /// what everyone sees), then left where he was last seen with it.
        /// </summary>
        void StepRideHolds()
        {
            for (int i = _holds.Count - 1; i >= 0; i--)
            {
                RideHold h = _holds[i];
                Transform root = h.van != null ? h.van.root : h.cop != null ? h.cop.root : null;
                if (!root || !Authority) { _holds.RemoveAt(i); continue; }
                bool held = _peers.TryGetValue(h.from, out Peer p) && !p.left && !p.away && p.veh != SwingNetCore.VEH_NONE;
                if (held)
                {
                    Transform his = p.veh == SwingNetCore.VEH_CAR && p.car != null && p.car.root ? p.car.root : p.vehT;
                    if (his) h.last = his.position;
                    if (root.gameObject.activeSelf) root.gameObject.SetActive(false);
                    continue;
                }
                // Farther than RideLetGo (U) from where it was held means the hold never showed it: leave it be.
                if ((root.position - h.last).magnitude * U < RideLetGo) root.position = h.last;
                if (!root.gameObject.activeSelf) root.gameObject.SetActive(true);
                _holds.RemoveAt(i);
            }
        }

        /// <summary>A guest plays the host's vans and police cars back from the world frames.</summary>
        void FollowRides(float dt)
        {
            if (!Bracket(false, out WorldFrame a, out WorldFrame b, out float t)) return;
            SwingTraffic.Car mine = SwingDriver.Instance != null ? SwingDriver.Instance.Car : null;
            List<SwingVan> vans = CityVans();
            int n = Mathf.Min(vans.Count, Mathf.Min(a.rides, b.rides));
            for (int i = 0; i < n; i++)
            {
                SwingVan v = vans[i];
                if (v == null || !v.root || (mine != null && mine.truck == v && mine != _refused)) continue;
                if (!FollowRide(v.root, a.r[i], b.r[i], t, out float speed, out bool loose)) continue;
                v.speed = speed; v.loose = loose;
                int st = b.r[i].state;
                if (st < VanStates.Length) v.state = VanStates[st];
                v.DoorOpenL = Mathf.Lerp(a.r[i].doorL, b.r[i].doorL, t);
                v.DoorOpenR = Mathf.Lerp(a.r[i].doorR, b.r[i].doorR, t);
            }
            IReadOnlyList<SwingCopCars.Cruiser> cops = SwingCopCars.AllCruisers;
            if (cops == null) return;
            int m = Mathf.Min(cops.Count, Mathf.Min(a.cops, b.cops));
            for (int i = 0; i < m; i++)
            {
                SwingCopCars.Cruiser c = cops[i];
                if (c == null || !c.root || (mine != null && mine.cruiser == c && mine != _refused)) continue;
                if (!FollowRide(c.root, a.r[a.rides + i], b.r[b.rides + i], t, out float speed, out bool loose)) continue;
                c.speed = speed; c.loose = loose;
                int st = b.r[b.rides + i].state;
                if (st < CopStates.Length) c.state = CopStates[st];
            }
        }

        static bool FollowRide(Transform root, RideSnap a, RideSnap b, float t, out float speed, out bool loose)
        {
            speed = 0f; loose = false;
            if (a == null || b == null) return false;
            bool on = (b.flags & 1) != 0;
            if (root.gameObject.activeSelf != on) root.gameObject.SetActive(on);
            if (!on) return false;
            bool both = (a.flags & 1) != 0;
            root.SetPositionAndRotation(both ? Vector3.Lerp(a.pos, b.pos, t) : b.pos,
                both ? Quaternion.Slerp(a.rot, b.rot, t) : b.rot);
            speed = both ? Mathf.Lerp(a.speed, b.speed, t) : b.speed;
            loose = (b.flags & 4) != 0;
            return true;
        }

        // ---- riding with a friend ---------------------------------------------------------------
        /// <summary>A friend's car within <paramref name="range"/> (U) of <paramref name="posU"/> that we can ride in; <paramref name="owner"/> is his id.</summary>
        public static SwingTraffic.Car NearestFriendRide(Vector3 posU, float range, out int owner)
        {
            owner = 0;
            SwingNet net = Instance;
            if (net == null || !InRoom) return null;
            SwingTraffic.Car best = null;
            float bestD = range * range;
            foreach (KeyValuePair<int, Peer> kv in net._peers)
            {
                Peer p = kv.Value;
                if (p.left || p.away || p.veh != SwingNetCore.VEH_CAR || p.car == null || !p.car.root || !p.car.root.gameObject.activeInHierarchy) continue;
                float d = (p.car.root.position * U - posU).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p.car; owner = p.id; }
            }
            return best;
        }

        /// <summary>A friend's van, plane, boat, helicopter or sub near <paramref name="pos"/> that we can ride on: his id and the vehicle's kind.</summary>
        public static Transform NearestFriendVehicle(Vector3 pos, out int owner, out int veh)
        {
            owner = 0; veh = 0;
            SwingNet net = Instance;
            if (net == null || !InRoom) return null;
            Transform best = null;
            // The same reach as a car: 46 U.
            float bestD = 46f / U * (46f / U);
            foreach (KeyValuePair<int, Peer> kv in net._peers)
            {
                Peer p = kv.Value;
                if (p.left || p.away || !p.vehShown || !p.vehT || !p.vehT.gameObject.activeInHierarchy) continue;
                float d = (p.vehT.position - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = p.vehT; owner = p.id; veh = p.vehVeh; }
            }
            return best;
        }

        /// <summary>Whether the friend we ride with is still aboard that vehicle.</summary>
        public static bool FriendAboard(int owner, Transform vehicle, int veh)
        {
            SwingNet net = Instance;
            return net != null && InRoom && net._peers.TryGetValue(owner, out Peer p)
                   && !p.left && !p.away && p.vehT == vehicle && p.vehVeh == veh && p.veh == veh;
        }

        /// <summary>Whether the friend we ride with is still driving that car.</summary>
        public static bool FriendDriving(int owner, SwingTraffic.Car car)
        {
            SwingNet net = Instance;
            return net != null && InRoom && net._peers.TryGetValue(owner, out Peer p)
                   && !p.left && !p.away && p.veh == SwingNetCore.VEH_CAR && p.car == car;
        }

        private sealed class Hud : MonoBehaviour
        {
            private SwingNet _net;

            private void OnGUI()
            {
                if (_net == null) _net = GetComponent<SwingNet>();
                if (_net != null) _net.DrawHud();
            }
        }

        private sealed partial class Realized
        {
            public int veh;
            public SwingAircraft jet;
            public SwingHeliFlight heli;
            public SwingVan van;
            public object boat;
        }

        /// <summary>Another player in the room: his timeline of states, his body, his vehicle and his look.</summary>
        public sealed class Peer
        {
            internal int id;
            internal string name = "";
            internal string token;
            internal int city;
            internal int ping;
            internal bool left, away, dead, hurts, drawn, everDrawn, prefit, gone;
            internal double leftAt, heardAt, goneAt, goreAt, hitByMe;
            internal string trouble;

            // the received states, a ring of 16 with the clock they keep
            internal readonly Snap[] snaps = new Snap[16];
            internal int count, newest = -1;
            internal double offset;
            internal float gap = 1f / SendHz, jitter, delay = StartDelay;

            // the body shown for him
            internal Transform root;
            internal Vector3 cur, vel;
            internal int veh;
            internal SwingEnemyMesh mesh;
            internal Transform[] bones;
            internal Color cloth = new Color(0.22f, 0.22f, 0.24f);
            internal int struckSwing = -1;
            internal readonly List<PendingShot> shots = new List<PendingShot>();
            internal readonly SwingGunProp[] guns = new SwingGunProp[4];
            internal LineRenderer webA, webB;
            internal bool hadL, hadR;
            internal Transform chute;

            // his look: wanted, fetched, parsed, being put on and worn
            internal string wantHash, nextHash, parsingHash, dressHash, wornHash;
            internal int wantOf;
            internal bool fetching;
            internal int tries;
            internal double retryAt;
            internal Task<WireLook> parsing;
            internal SwingCharacterSkinData next, dressData;
            internal SwingEnemyMesh dressing;
            internal IEnumerator steps;

            // his car
            internal SwingTraffic.Car car;
            internal int carKind = -1, carPaint;
            internal Vector3 carPrev;
            internal bool carPrevSet, carLeftMoving;
            internal float carSpeed;
            internal double carLeftAt;
            internal AudioSource engine, horn;
            internal string engineName;
            internal float hornNext;

            // his other vehicle: van, plane, boat, helicopter or sub
            internal Transform vehT, vehProp;
            internal int vehVeh, vehKind, vehPaint;
            internal string vehBoat;
            internal Bounds vehBounds;
            internal SwingAircraftBuild.Rig vehJet;
            internal SwingHeliRig vehHeli;
            internal bool vehShown, vehPrevSet, vehLeftMoving;
            internal Vector3 vehPrev;
            internal float vehSpeed, vehSpin;
            internal double vehRetryAt;
        }

        /// <summary>One state line of a peer, as read off the wire into scene units.</summary>
        internal sealed class Snap
        {
            public double ts;
            public Vector3 pos, torso, vel, headOff;
            public Quaternion q, tq;
            public int flags;
            public bool hasBody;
            public readonly Quaternion[] b = new Quaternion[BoneCount];
            public int gun = -1;
            public Vector3 gunAt;
            public Quaternion gunQ;
            public int veh, kind, paint;
            public Vector3 carPos;
            public Quaternion carQ;
            public float steer, vx, vy, vz;
            public string vkey;
            public int ride;
            public Vector3 rideAt;
            public Quaternion rideQ;
            public bool hasChute;
            public Vector3 chutePos, chuteScale;
            public Quaternion chuteQ;
            public bool hasL, hasR;
            public Vector3 aL, aR;
        }

        /// <summary>One broken thing: told when it breaks, kept for late joiners, retried until it lands.</summary>
        private sealed class Brk
        {
            public int kind, code;
            public Vector3 a, b, d;
            public float f;
            public bool done, quiet;
            public double at;
            public int tries;
        }

        private sealed class HeliFrame
        {
            public double ts;
            public readonly bool[] has = new bool[HeliShips];
            public readonly HeliSnap[] s = new HeliSnap[HeliShips];
        }

        private sealed class CarSnap
        {
            public byte gen;
            public int kind, paint, flags;
            public Vector3 pos;
            public Quaternion rot;
            public float vel;
            public int seats, drvId, pasId;
        }

        private sealed class CivSnap
        {
            public byte flags;
            public Vector3 pos;
            public float yaw, speed, walk, crouch, hands, cower, film, flinch;
            public readonly Vector3[] n = new Vector3[15];
        }

        /// <summary>A round someone else fired, flown here for its tracer and where it stops.</summary>
        private sealed class NetRound
        {
            public bool alive, whizzed;
            public SwingGunner.Weapon w;
            public Vector3 pos, origin, vel;
            public float life;
            public LineRenderer trail;
            public Transform slug;
        }

        /// <summary>The host's word on a car fire: which car, lit or blown, and how far along.</summary>
        private sealed class CarFireTold
        {
            public int kind, id, gen, s;
            public float fuse, age;
            public bool quiet;
            public double heard;
        }

        /// <summary>A line an effect leaves in the air for a while (a bolt, a strand).</summary>
        private sealed class FxLine
        {
            public LineRenderer l;
            public int kind;
            public double until;
            public Vector3 a, b;
        }

        /// <summary>Another player's fire stream, licked out along its line until it runs out.</summary>
        private sealed class Stream
        {
            public Vector3 from, dir;
            public float speed, reach;
            public double until;
        }
    }
}
