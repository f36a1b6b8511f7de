using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The ARMY tab's options for the yard's fight: how many men at once, stand-ins, trucks,
    /// helicopters, the body pool, the count to kill, what of the city is put out and how far the
    /// view, the shadows and the lamps reach. The tab sets the wanted values (saved in the
    /// prefs); Begin puts them in force for a fight; a change while it runs goes in force at once
    /// for what can change live and at the next restage for the rest (trucks, pool, count, far
    /// ranks). An arrangement (0 the game's own, 1 light, 2 full, 3 all real) sets every value;
    /// any other change makes it 4, your own. Also the census of lights the fight's log reports.
    /// </summary>
    public static class SwingArmyOptions
    {
        private const string Pref = "swing.army.";

        private sealed class Set
        {
            /// <summary>Men up at once (-1 the game's own), and the rest likewise: -1 keeps the caller's figure.</summary>
            public int men = -1, trucks = -1, helis = -1, pool = 24, toKill = 94;
            public int manShadows = 2, cascades = -1, lamps = -1, lampShadows = -1, truckLamps = -1, farSoldiers = 2;
            public float far = -1f, shadow = -1f;
            public bool standIns = true, searchlights = true, bridgeShut = true, carLampsOut = true, carsHidden, roomsHidden = true, insideShut = true, torches = true;

            public Set Copy() => (Set)MemberwiseClone();

            public bool Same(Set o) =>
                men == o.men && trucks == o.trucks && helis == o.helis && pool == o.pool && toKill == o.toKill && manShadows == o.manShadows
                && cascades == o.cascades && lamps == o.lamps && lampShadows == o.lampShadows && truckLamps == o.truckLamps && farSoldiers == o.farSoldiers
                && Mathf.Approximately(far, o.far) && Mathf.Approximately(shadow, o.shadow) && standIns == o.standIns && searchlights == o.searchlights
                && bridgeShut == o.bridgeShut && carLampsOut == o.carLampsOut && carsHidden == o.carsHidden && roomsHidden == o.roomsHidden
                && insideShut == o.insideShut && torches == o.torches;
        }

        private static readonly string[] Names = { "the game's own", "light", "full", "all real", "your own" };
        private static readonly Set[] Arranged =
        {
            new Set(),
            new Set { men = 8, trucks = 2, helis = 1, pool = 16, toKill = 60, manShadows = 1, cascades = 1, lamps = 2, lampShadows = 0, truckLamps = 2, farSoldiers = 1, far = 400f, shadow = 30f, carsHidden = true },
            new Set { men = 20, pool = 40, manShadows = 2, cascades = 4, lamps = 8, lampShadows = 2, truckLamps = 8, far = 1500f, shadow = 120f, carLampsOut = false, roomsHidden = false, insideShut = false },
            new Set { standIns = false, pool = 40 },
        };

        private static Set _want, _now;
        private static int _arrangement;
        private static bool _dirty, _web;
        private static float _changedAt;

        // the light census
        private static Transform _traffic, _men, _city;
        private static float _viewAt = -99f, _sampleAt = -99f;
        private static int _byTraffic, _byMen, _byCity, _seenRenderers = -1;

        public static bool InForce { get; private set; }
        public static int LightsIn { get; private set; }
        public static int LightsShadowed { get; private set; }
        public static int LightsScene { get; private set; }
        public static string Line1 { get; private set; } = "";
        public static string Line2 { get; private set; } = "";

        /// <summary>The chosen arrangement: 0 to 3 a set of values, 4 your own.</summary>
        public static int Arrangement
        {
            get { Load(); return _arrangement; }
            set { Load(); _arrangement = Mathf.Clamp(value, 0, Names.Length - 1); Dirty(); }
        }

        public static string ArrangementLine => "arrangement " + Arrangement + " (" + Names[Arrangement] + ")";

        /// <summary>Whether the wanted values are exactly those of an arrangement.</summary>
        public static bool Matches(int arrangement)
        {
            Load();
            return arrangement >= 0 && arrangement < Arranged.Length && _want.Same(Arranged[arrangement]);
        }

        // ---- what is in force ----

        public static bool StandIns => Now.standIns;
        public static int Pool => Now.pool;
        public static int ToKill => Now.toKill;
        public static bool Searchlights => Now.searchlights;
        public static bool BridgeShutNow => Now.bridgeShut;
        public static bool CarLampsOutNow => Now.carLampsOut;
        public static bool CarsHiddenNow => Now.carsHidden;
        public static bool InsideShutNow => Now.insideShut;
        public static bool RoomsHidden => Now.roomsHidden;
        /// <summary>The men's shadows: 0 none, 1 the near ones, 2 all within the shadow distance.</summary>
        public static int ManShadowsNow => Now.manShadows;
        /// <summary>The far ranks: 2 drawn real (instanced), less the basic figures.</summary>
        public static int FarSoldiers => Now.farSoldiers;

        public static int TrucksOr(int n, bool web) => Now.trucks < 0 ? n : Mathf.Clamp(Now.trucks, 0, web ? 3 : 4);
        public static int HelisOr(int n, bool web) => Now.helis < 0 ? n : Mathf.Clamp(Now.helis, 0, web ? 1 : 2);
        public static float Far(float metres) => Now.far < 0f ? metres : Now.far;
        public static float Shadow(float metres) => Now.shadow < 0f ? metres : Now.shadow;
        public static int CascadesOr(int n) => Now.cascades < 0 ? n : Now.cascades;
        public static int Lamps(int n) => Now.lamps < 0 ? n : Now.lamps;
        public static int LampShadows(int n) => Now.lampShadows < 0 ? n : Now.lampShadows;
        public static int TruckLampsOr(int n) => Now.truckLamps < 0 ? n : Now.truckLamps;

        /// <summary>Split a count to kill into the door rank, the far ranks, the SWAT and the column, as the game's own 12, 48, 10 and 24 of 94.</summary>
        public static void Split(int total, out int rank, out int far, out int swat, out int column)
        {
            total = Mathf.Max(0, total);
            rank = Mathf.RoundToInt(total * 12f / 94f);
            far = Mathf.RoundToInt(total * 48f / 94f);
            swat = Mathf.RoundToInt(total * 10f / 94f);
            column = Mathf.Max(0, total - rank - far - swat);
        }

        // ---- the fight ----

        /// <summary>Put the wanted values in force for a fight.</summary>
        public static void Begin(bool web)
        {
            Load();
            _web = web;
            _now = _want.Copy();
            InForce = true;
            Log("in force · " + ArrangementLine);
        }

        public static void End()
        {
            if (!InForce) return;
            InForce = false;
            _now = null;
            Log("the fight is over · the game's own values again");
        }

        /// <summary>The men up at once, when the tab sets them: under a threat 4 (web) or 6 more.</summary>
        public static void ApplyCaps()
        {
            if (Now.men <= 0) return;
            SwingArmy.UpCap = Mathf.Clamp(Now.men, 4, 40);
            SwingArmy.ThreatCap = SwingArmy.UpCap + (_web ? 4 : 6);
        }

        /// <summary>The tab's rules over the chapter's: the men's torches.</summary>
        public static void RulesSet()
        {
            if (InForce) SwingArmyRules.Torches = SwingArmyRules.Torches && Now.torches;
        }

        /// <summary>
        /// After a change: an arrangement sets its values, and in a fight what can change live
        /// goes in force now (the men at once and the stand-ins with it).
        /// </summary>
        public static void Apply()
        {
            Load();
            if (_arrangement < Arranged.Length) _want = Arranged[_arrangement].Copy();
            if (!InForce) return;
            Set live = _want.Copy();
            live.trucks = _now.trucks; live.pool = _now.pool; live.toKill = _now.toKill; live.farSoldiers = _now.farSoldiers;
            _now = live;
            ApplyCaps();
            if (SwingArmy.RanksOn) SwingArmy.StandIns(_now.standIns, false);
        }

        public static void Changed(string label, string was, string now, string when)
        {
            Dirty();
            Log("option · " + label + ": " + was + " → " + now + (string.IsNullOrEmpty(when) ? "" : " (" + when + ")"));
        }

        public static void SayStaged(int rank, int far, int swat, int column, int shown, int helis)
        {
            Log("staged with the ARMY tab · " + ArrangementLine + " · count " + (rank + far + swat + column)
                + " · stand-ins " + (Now.standIns ? "on" : "off") + " · " + shown + " trucks shown · " + helis + " helicopters"
                + " · searchlights " + (Now.searchlights ? "on" : "off") + " · bridge " + (Now.bridgeShut ? "shut" : "open"));
        }

        // ---- saving ----

        /// <summary>Write the wanted values if they changed.</summary>
        public static void Flush()
        {
            if (!_dirty || _want == null) return;
            _dirty = false;
            Set s = _want;
            PlayerPrefs.SetInt(Pref + "arrangement", _arrangement);
            PlayerPrefs.SetString(Pref + "values", string.Join(",",
                s.men, s.trucks, s.helis, s.pool, s.toKill, s.manShadows, s.cascades, s.lamps, s.lampShadows, s.truckLamps, s.farSoldiers,
                Mathf.RoundToInt(s.far), Mathf.RoundToInt(s.shadow), B(s.standIns), B(s.searchlights), B(s.bridgeShut), B(s.carLampsOut),
                B(s.carsHidden), B(s.roomsHidden), B(s.insideShut), B(s.torches)));
            PlayerPrefs.Save();
        }

        /// <summary>Every frame: a change left alone for two seconds is saved.</summary>
        public static void Tick()
        {
            if (_dirty && Time.unscaledTime - _changedAt > 2f) Flush();
        }

        // ---- the light census ----

        /// <summary>Whose lights the census tells apart: the traffic's, the men's and the city's.</summary>
        public static void Owners(Transform traffic, Transform men, Transform city)
        {
            _traffic = traffic; _men = men; _city = city;
        }

        /// <summary>Whether the census is younger than a number of seconds.</summary>
        public static bool ViewFresh(float seconds) => Time.unscaledTime - _viewAt < seconds;

        /// <summary>Count the lights: in the scene, in the camera's view, shadowed, and by owner; and the renderers drawn, when given.</summary>
        public static void View(MeshRenderer[] all, Light[] lights)
        {
            _viewAt = Time.unscaledTime;
            Camera cam = Camera.main;
            Plane[] planes = cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;
            int scene = 0, seen = 0, shadowed = 0;
            _byTraffic = _byMen = _byCity = 0;
            if (lights != null)
                foreach (Light l in lights)
                {
                    if (l == null || !l.isActiveAndEnabled || l.intensity <= 0.001f) continue;
                    scene++;
                    bool inView = l.type == LightType.Directional || planes == null
                        || GeometryUtility.TestPlanesAABB(planes, new Bounds(l.transform.position, Vector3.one * (2f * l.range)));
                    if (!inView) continue;
                    seen++;
                    if (l.shadows != LightShadows.None) shadowed++;
                    Transform t = l.transform;
                    if (_traffic != null && t.IsChildOf(_traffic)) _byTraffic++;
                    else if (_men != null && t.IsChildOf(_men)) _byMen++;
                    else if (_city != null && t.IsChildOf(_city)) _byCity++;
                }
            LightsScene = scene; LightsIn = seen; LightsShadowed = shadowed;
            _seenRenderers = -1;
            if (all != null)
            {
                _seenRenderers = 0;
                foreach (MeshRenderer r in all) if (r != null && r.isVisible) _seenRenderers++;
            }
        }

        /// <summary>The lights in view by owner, for the log.</summary>
        public static string LightOwnersLine()
        {
            int other = LightsIn - _byTraffic - _byMen - _byCity;
            return " [traffic " + _byTraffic + ", men " + _byMen + ", the city " + _byCity + ", other " + Mathf.Max(0, other) + "]";
        }

        /// <summary>The end of the fight's log line: the options in force, and the renderers drawn when counted.</summary>
        public static string MarkTail()
        {
            var sb = new StringBuilder(" · options ").Append(Names[Arrangement]);
            if (InForce && !_now.Same(_want)) sb.Append(" (changes wait for the restage)");
            if (_seenRenderers >= 0) sb.Append(" · renderers drawn ").Append(_seenRenderers);
            return sb.ToString();
        }

        /// <summary>Refresh the two lines of the settings' army box, four times a second.</summary>
        public static void Sample()
        {
            float now = Time.unscaledTime;
            if (now - _sampleAt < 0.25f) return;
            _sampleAt = now;
            if (!ViewFresh(2f)) View(null, Object.FindObjectsByType<Light>(FindObjectsSortMode.None));
            Line1 = "ARMY · " + Names[Arrangement] + " · up " + SwingArmy.Up + " of " + SwingArmy.UpCap + " · left " + SwingArmy.Left
                + " · bodies " + SwingArmyBodies.Count + " · stand-ins " + (Now.standIns ? "on" : "off");
            Line2 = "lights in view " + LightsIn + " (" + LightsShadowed + " shadowed) of " + LightsScene + " · far "
                + (Now.far < 0f ? "own" : Now.far.ToString("0") + " m") + " · shadows " + (Now.shadow < 0f ? "own" : Now.shadow.ToString("0") + " m");
        }

        // ---- inside ----

        /// <summary>The values in force in a fight, else the wanted ones.</summary>
        private static Set Now
        {
            get { Load(); return InForce && _now != null ? _now : _want; }
        }

        private static void Load()
        {
            if (_want != null) return;
            _want = new Set();
            _arrangement = Mathf.Clamp(PlayerPrefs.GetInt(Pref + "arrangement", 0), 0, Names.Length - 1);
            string[] v = PlayerPrefs.GetString(Pref + "values", "").Split(',');
            if (v.Length != 21) return;
            int[] n = new int[21];
            for (int i = 0; i < 21; i++) if (!int.TryParse(v[i], out n[i])) return;
            _want = new Set
            {
                men = n[0], trucks = n[1], helis = n[2], pool = n[3], toKill = n[4], manShadows = n[5], cascades = n[6], lamps = n[7],
                lampShadows = n[8], truckLamps = n[9], farSoldiers = n[10], far = n[11], shadow = n[12], standIns = n[13] != 0,
                searchlights = n[14] != 0, bridgeShut = n[15] != 0, carLampsOut = n[16] != 0, carsHidden = n[17] != 0,
                roomsHidden = n[18] != 0, insideShut = n[19] != 0, torches = n[20] != 0,
            };
        }

        private static void Dirty()
        {
            _dirty = true;
            _changedAt = Time.unscaledTime;
        }

        private static int B(bool b) => b ? 1 : 0;

        private static void Log(string s) => Debug.Log("[SWING] army · " + s);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _want = null; _now = null; InForce = false; _dirty = false;
        }
    }
}
