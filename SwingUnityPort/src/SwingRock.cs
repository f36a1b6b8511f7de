/*
 * Places an island prison offshore of a generated city coast and answers ground and land queries
 * about it. SiteNow rebuilds lazily whenever SwingShoreline.Version changes. BuildOutline smooths
 * the Round corners into _outline and _brow, Measure picks a frame (centre c, facing f, across r)
 * beside the coast, and WorldOutline turns the outline into source-space polygons and bounding
 * boxes. The public queries call SiteNow first, so any of them can trigger the rebuild. Frame
 * units times U give source coordinates.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort {

public sealed partial class SwingRock : MonoBehaviour
{
    /// <summary>
    /// Scale between frame units and source coordinates: coast points are divided by U on the way
    /// in, and heights and polygons are multiplied by U on the way out.
    /// </summary>
    const float U = 6.76f;
    public const string Name = "SWING DISTRICT CORRECTIONAL FACILITY";
    public const float P = 12f;
    /// <summary>
    /// The dock constants below are frame coordinates. u runs along r, and v runs along f toward
    /// the city, so the jetty, head and berth sit at large v.
    /// </summary>
    const float JettyU = -8f, JettyHalf = 2.5f;
    const float RootU0 = -14f, RootU1 = -2f, RootV0 = 93.6f, RootV1 = 101f;
    const float HeadU0 = -28f, HeadU1 = 12f, HeadV0 = 128f, HeadV1 = 133f;
    const float BerthV = 137.6f;
    const float RampU0 = -2f, RampU1 = 34f, RampV0 = 95f, RampV1 = 100.5f;
    const float LandU0 = 34f, LandU1 = 46f, LandV0 = 82f, LandV1 = 100.5f;
    const float WX = 74f, WN = 64f, WS = -82f, WT = 2.4f, WH = 6.5f;
    const float GateU0 = 31f, GateU1 = 37f, GateH = 5f;
    const float BU0 = -20f, BU1 = 22f, BV0 = 8f, BV1 = 30f, BT = 0.4f, BH = 9.6f;
    const float CU0 = -16.4f, CW = 2.6f, NF = 26.6f, SF = 11.4f, Tier = 3.25f;
    const int CN = 13, HisCell = 8;
    const float PU0 = 22f, PU1 = 40f, PV0 = 12f, PV1 = 26f, PH = 5f;
    const float MU0 = -60f, MU1 = -24f, MV0 = 10f, MV1 = 30f, MH = 6f;
    const float LHU = -98f, LHV = 30f, LHTop = 21f;
    const float NetV1 = -128f, NetV2 = -140f, NetHalf = 92f, NetDeep = 7f;
    const float PickV = -215f;

    /// <summary>
    /// Cached result of Measure. It stays valid while _siteFor matches SwingShoreline.Version.
    /// </summary>
    static Site _site;

    /// <summary>
    /// Added to each gap, so a candidate centre lies gap + 93 frame units seaward of its coast
    /// point.
    /// </summary>
    const float CityShoreV = 93f;

    /// <summary>
    /// Inset distance of each _brow point from its _outline point.
    /// </summary>
    const float Brow = 2f;

    /// <summary>
    /// Box around _isleSu in source coordinates, used as a cheap reject before the polygon test.
    /// </summary>
    static Vector2 _isleMin, _isleMax;

    /// <summary>
    /// The island box widened by dock and path points outside the outline. SurfaceAt rejects
    /// anything outside it.
    /// </summary>
    static Vector2 _surfMin, _surfMax;

    static Dictionary<string, MarkL> _marks;

    public const int CellsPerRow = 13;

    const float DeckY = 0.3f, RampTop = 3f;

    const float PY = 9.4f, HairY = 7.5f;
    const float WallFoot = 4.5f, HillWall = 9f, EdgeY = 2.6f, SouthEdgeY = 7.4f;
    const float LegU0 = -46f, LegU1 = 34f;
    const float Leg1V0 = 82f, Leg1V1 = 89f;
    const float Leg2V0 = 75f, Leg2V1 = 82f;
    const float HairU0 = -60f;
    const float ApronU0 = -46f, ApronU1 = 46f, ApronV1 = 75f;
    const float StairU0 = 47.5f, StairU1 = 50.5f, StairFootV = 88f;
    const float PostV1 = 80f, PostV0 = 76f, StairTopV = 68f;
    const float PostU0 = 46f, PostU1 = 56f;
    const float StairPadU1 = 52f, StepsV1 = 3f, StepsV0 = -3f;
    const float YardStairFootU = -33.5f, YardStairHeadU = -48.2f;
    const float HutY = 10.6f;
    const float PathHeadU0 = -14f, PathHeadU1 = -11f, PathHeadV1 = -95.2f;
    const float PathV0 = -99.6f, PathV1 = -98.3f, PathU0 = -32f, PathU1 = -14f;
    const float PathTopY = 7.4f, PathFootY = -1f;
    const float PathFootU0 = -36.5f, PathFootV0 = -100.6f, PathFootV1=-97.6f;
    const float CoveHalf = 12.5f, CoveDeep = 9f;
    static Material _blockN, _blockS;
    static Material _procSkin, _messSkin;
    static Material _wallOut, _wallIn, _hutSkin, _towerConc;
    static Material _rubble, _kerbStone, _pave, _yardPave, _crestPave, _quay;
    static Material _bleach, _scrub, _sand, _leaf, _leafDark, _roofGravel, _sill, _baseCourse, _splash, _stain, _rust, _patch;
    static Material _pier, _pipe, _chain, _timber, _timberDark, _dockRail, _pole, _bulb;
    static Material _signFace, _signFrame, _shingle, _lensLamp;
    static Shader _facadeShader;
    static Texture2D _chainTex;
    const float FinishTile=0.9144f;
    const float DressFar = 330f;

    static bool _search;
    static float _searchT;
    static int _searchFrame;

    const float SearchSpread = 5f;

    const float SearchLampR = 0.28f;
    const float SearchRange = 260f;
    const float SearchHand = 3f;
    const float SearchSlew = 60f;
    static MaterialPropertyBlock _mpb;
    static Material _hBeam, _hGlare;
    static Mesh _hHull, _hFlare;
    static Texture _hCookie;

    public static System.Func<Vector3> SearchlightTarget;

    static Transform _rotor;

    static GameObject _beamL, _beamR;
    static Renderer _shaftL, _shaftR, _glareL, _glareR;
    static float _turn;

    static float _hornAt;
    static Light _alarmLight;
    static bool _alarm;
    static bool _flashWas;
    static bool _bellOn;
    static float _alarmT, _klaxonAt;

    float _lookAt;
    static SwingRock _it;

    static Transform _root, _isle, _dress, _moving, _cellDoors;

    static Vector3 _o;

    static int _made, _filedW, _filedF;

    static Material _rockM, _rockWet, _ground, _conc, _concDark, _block;
    static Material _floor, _asphalt, _paint, _yellow, _steel, _steelDark, _bars, _wire, _green;
    static Material _cream, _wood, _linen, _glassDark, _glass, _tube, _warm, _sky, _white, _redPaint, _lantern, _rope, _float;
    static Material _redOff, _redOn, _lensDark, _lensLit;

    static float _surfSecond, _surfSoundAt;
    static int _surfThisSecond;
    const float SurfNear = 150f;

    static float SeaY => -2.0710058f;
    static float WalkY => 18.5f;
    static float UpY => 15.25f;

    /// <summary>
    /// Indices 0 and 3 lie at u -72.8 and the rest at +72.8. Indices 0 and 1 lie at v 62.8 and the
    /// rest at -80.8. For example, i = 2 gives (72.8, -80.8).
    /// </summary>
    static Vector2 TowerAt(int i) {
        float u = (i == 0 || i == 3) ? -72.8f : 72.8f;
        float v = i < 2 ? 62.8f : -80.8f;
        return new Vector2(u, v);
    }

    static Site SiteNow() {
        if (_siteFor == SwingShoreline.Version)
            return _site;
        // The version is stamped first. The order matters: Measure needs _outline, and
        // WorldOutline needs the new _site.
        _siteFor = SwingShoreline.Version;
        BuildOutline();
        _site = Measure();
        WorldOutline();
        return _site;
    }

    /// <summary>
    /// Maps frame (u, v) to plane (x, z). ToFrame inverts it by dot products, which works because r
    /// and f are perpendicular axis-aligned unit vectors.
    /// </summary>
    static Vector2 FromFrame(Site s, float u, float v) => s.c + s.r * u + s.f * v;

    static Vector2 ToFrame(Site s, float x, float z) {
        Vector2 d = new Vector2(x, z) - s.c;
        return new Vector2(Vector2.Dot(d, s.r), Vector2.Dot(d, s.f));
    }

    static Site Measure() {
        Site none = default(Site);
        // A default Site has ok false, which callers treat as no island.
        if (!SwingShoreline.Ready || _outline.Count < 3)
            return none;

        Vector2[] boundary = SwingShoreline.BoundaryPolygon(256);
        int n = boundary.Length;
        var coast = new Vector2[n];
        // Brings the 256-point shoreline into frame units.
        for (int i = 0; i < n; i++)
            coast[i] = boundary[i] / U;

        bool dam = SwingDam.BridgeFoot(out Vector2 jail, out Vector2 bridgeDir, out Vector2 _, out float _);
        Vector2 damC = default(Vector2);
        float damR = 0f;
        dam = dam && SwingDam.IslandCircle(out damC, out damR);

        // east and west start at 0, so each is at least 0 even if the coast lies wholly on one
        // side.
        int south = 0, north = 0;
        float east = 0f, west = 0f;
        for (int i = 0; i < n; i++) {
            if (coast[i].y < coast[south].y) south = i;
            if (coast[i].y > coast[north].y) north = i;
            east = Mathf.Max(east, coast[i].x);
            west = Mathf.Max(west, -coast[i].x);
        }
        if (!dam) {
            jail = coast[south];
            bridgeDir = Vector2.down;
        }

        // Keep-out zones: two parallel lanes 160 apart running south from below the coast, and two
        // caps 340 either side of the north point.
        Vector2 laneA = coast[south] + new Vector2(-80f, -270f);
        Vector2 laneB = laneA + new Vector2(180f, -2400f);
        Vector2 laneW = new Vector2(160f, 0f);
        Vector2 capW = coast[north] + new Vector2(-340f, 840f);
        Vector2 capE = coast[north] + new Vector2(340f, 840f);
        // Island radius about the frame origin, padded into every clearance test below.
        float reach = Reach();

        var places = new List<(float score, Vector2 at, Vector2 face, float gap)>(512);
        for (int i = 0; i < n; i++) {
            Vector2 p = coast[i];
            float nearJail = (p - jail).magnitude;
            // Only coast points 300 to 1700 from the jail are candidates.
            if (nearJail < 300f || nearJail > 1700f) continue;

            // The tangent is a central difference across neighbours. Rotating it gives a normal,
            // which is flipped to point away from the origin, i.e. seaward.
            Vector2 tangent = coast[(i + 1) % n] - coast[(i - 1 + n) % n];
            Vector2 normal = new Vector2(tangent.y, -tangent.x);
            if (normal.sqrMagnitude < 1e-06f) continue;
            normal.Normalize();
            if (Vector2.Dot(normal, p) < 0f)
                normal = -normal;
            // face is snapped to the axis of the normal's larger component and points back inland.
            // For example, normal (0.6, -0.8) gives face (0, 1).
            Vector2 face = Mathf.Abs(normal.x) > Mathf.Abs(normal.y)
                ? new Vector2(-Mathf.Sign(normal.x), 0f)
                : new Vector2(0f, -Mathf.Sign(normal.y));

            // Each gap puts the candidate centre that far plus CityShoreV seaward of the coast
            // point.
            for (int k = 0; k < Gaps.Length; k++) {
                Vector2 at = p - face * (Gaps[k] + CityShoreV);
                if (dam) {
                    // With a dam, reject centres crowding its island, the bridge from the jail,
                    // the line running 1200 out from the dam centre, the mirror point -damC, or a
                    // jail-to-candidate line passing near the dam.
                    if ((at - damC).magnitude < damR + reach + 350f
                        || SegDist(at, jail, jail + bridgeDir * 190f) < reach + 350f
                        || SegDist(at, damC, damC + bridgeDir * 1200f) < reach + 250f)
                        continue;
                    if ((at + damC).magnitude < reach + 600f || SegDist(damC, jail, at) < damR + 30f)
                        continue;
                }
                // The island plus the SurfNear surf band must stay within 810 of the coast's east
                // and west extremes.
                if (at.x + reach + SurfNear > east + 810f || at.x - reach - SurfNear < -(west + 810f))
                    continue;
                if (Mathf.Min(SegDist(at, laneA, laneB), SegDist(at, laneA + laneW, laneB + laneW)) < reach + SearchSlew + 250f)
                    continue;
                if ((at - capW).magnitude < reach + 400f || (at - capE).magnitude < reach + 400f)
                    continue;
                float fromJail = (at - jail).magnitude;
                if (fromJail > 1700f) continue;
                // Lower is better: distance from the jail plus twice the gap's distance from 340.
                // For example, 900 m and gap 300 score 900 + 80 = 980.
                places.Add((fromJail + 2f * Mathf.Abs(Gaps[k] - 340f), at, face, Gaps[k]));
            }
        }

        // Candidates are tried in ascending score, and the first one that passes the clearance
        // checks wins.
        places.Sort((a, b) => a.score.CompareTo(b.score));

        for (int i = 0; i < places.Count; i++) {
            var place = places[i];
            // r is f turned clockwise. For example, f (0, 1) gives r (1, 0).
            var site = new Site { c = place.at, f = place.face, r = new Vector2(place.face.y, -place.face.x) };

            float clear = float.MaxValue;
            float dock = float.MaxValue;
            // Every third outline point is sampled, stopping once any falls under 300. A point
            // inside the coast gives -1 and so also fails.
            for (int k = 0; k < _outline.Count && clear >= 300f; k += 3)
                clear = Mathf.Min(clear, PolyDist(coast, FromFrame(site, _outline[k].x, _outline[k].y)));
            if (clear < 300f) continue;

            // Dock keep-points need only 220 of clearance, and the loop stops at the first miss.
            foreach (Vector2 keep in DockKeep) {
                dock = Mathf.Min(dock, PolyDist(coast, FromFrame(site, keep.x, keep.y)));
                if (dock < 220f) break;
            }
            if (dock < 220f) continue;

            site.ok = true;
            site.jail = jail;
            site.gap = place.gap;
            site.clear = clear;
            site.dock = dock;
            site.fromJail = (site.c - jail).magnitude;
            site.fromDam = dam ? (site.c - damC).magnitude - damR - reach : -1f;

            // quay becomes the closest point on the coast polygon to the jetty head's far end.
            Vector2 head = FromFrame(site, JettyU, HeadV1);
            float best = float.MaxValue;
            for (int k = 0; k < n; k++) {
                Vector2 a = coast[k];
                Vector2 edge = coast[(k + 1) % n] - a;
                float t = edge.sqrMagnitude > 1e-06f ? Mathf.Clamp01(Vector2.Dot(head - a, edge) / edge.sqrMagnitude) : 0f;
                Vector2 q = a + edge * t;
                float d2 = (q - head).sqrMagnitude;
                if (d2 < best) {
                    best = d2;
                    site.quay = q;
                }
            }

            Debug.Log(string.Format("[SWING] rock · {0} measured: middle ({1:0}, {2:0}) m, its dock facing {3} to the city; ", Name, site.c.x, site.c.y, CompassOf(site.f))
                + string.Format("its waterline {0:0} m off the city's coast (a {1:0} m channel to its dock shore; dock and berth {2:0} m off), ", clear, place.gap, dock)
                + string.Format("{0:0} m from the dam bridge's city end (the jail's corner), ", site.fromJail)
                + (dam ? string.Format("{0:0} m clear of the dam's island; ", site.fromDam) : "no dam's island this coast; ")
                + string.Format("{0} places passed the first tests, this was #{1}", places.Count, i + 1));
            return site;
        }

        // Reached when the list is empty or every candidate fails clearance. The default site
        // leaves the island unbuilt.
        Debug.LogWarning(string.Format("[SWING] rock · this coast has no place for the island prison ({0} places near the jail's corner, none 300 m clear of the coast) — not built.", places.Count));
        return none;
    }

    /// <summary>
    /// The largest distance from the frame origin over all outline and dock keep-points.
    /// </summary>
    static float Reach() {
        float r = 0f;
        for (int i = 0; i < _outline.Count; i++)
            r = Mathf.Max(r, _outline[i].magnitude);
        foreach (Vector2 keep in DockKeep)
            r = Mathf.Max(r, keep.magnitude);
        return r;
    }

    static float SegDist(Vector2 p, Vector2 a, Vector2 b) {
        Vector2 ab = b - a;
        // The 0.0001 floor keeps a zero-length segment from dividing by zero, which reduces the
        // test to the distance to a.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
        return Vector2.Distance(p, a + ab * t);
    }

    /// <summary>Distance from <paramref name="p"/> to the polygon's edge; -1 when it lies inside.</summary>
    static float PolyDist(Vector2[] poly, Vector2 p) {
        bool inside = false;
        float best = float.MaxValue;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++) {
            Vector2 a = poly[i];
            Vector2 b = poly[j];
            // Even-odd ray crossing. The division is only reached when the edge straddles p.y, so
            // b.y never equals a.y there.
            if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                inside = !inside;
            Vector2 edge = b - a;
            float t = edge.sqrMagnitude > 1e-08f ? Mathf.Clamp01(Vector2.Dot(p - a, edge) / edge.sqrMagnitude) : 0f;
            best = Mathf.Min(best, (a + edge * t - p).sqrMagnitude);
        }
        return inside ? -1f : Mathf.Sqrt(best);
    }

    /// <summary>
    /// Ties between the two components go to north or south.
    /// </summary>
    static string CompassOf(Vector2 d) {
        if (Mathf.Abs(d.x) > Mathf.Abs(d.y))
            return d.x > 0f ? "east" : "west";
        return d.y > 0f ? "north" : "south";
    }

    /// <summary>
    /// Runs once, regardless of shoreline version. Catmull-Rom segments pass through each Round
    /// corner at about one sample per 3 units, with at least 2. For example, corners 30 apart give
    /// 10 samples.
    /// </summary>
    static void BuildOutline() {
        if (_outline.Count > 0) return;

        int corners = Round.Length;
        for (int i = 0; i < corners; i++) {
            Vector2 p0 = Round[(i - 1 + corners) % corners];
            Vector2 p1 = Round[i];
            Vector2 p2 = Round[(i + 1) % corners];
            Vector2 p3 = Round[(i + 2) % corners];
            int steps = Mathf.Max(2, Mathf.RoundToInt(Vector2.Distance(p1, p2) / 3f));
            for (int s = 0; s < steps; s++) {
                float t = (float)s / steps;
                float t2 = t * t;
                float t3 = t2 * t;
                _outline.Add(0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3));
            }
        }

        int count = _outline.Count;
        for (int i = 0; i < count; i++) {
            Vector2 prev = _outline[(i - 1 + count) % count];
            Vector2 cur = _outline[i];
            Vector2 next = _outline[(i + 1) % count];
            Vector2 d0 = (cur - prev).normalized;
            Vector2 d1 = (next - cur).normalized;
            // Sums the left-hand normals of both adjacent edges, which point inward when Round
            // runs counter-clockwise. On a full reversal the sum vanishes, so the next edge's
            // normal is used.
            Vector2 inward = new Vector2(-d0.y, d0.x) + new Vector2(-d1.y, d1.x);
            inward = inward.sqrMagnitude > 1e-06f ? inward.normalized : new Vector2(-d1.y, d1.x);
            _brow.Add(cur + inward * Brow);
        }
    }

    /// <summary>
    /// Unit direction from outline to brow, defaulting to up when the two coincide.
    /// </summary>
    static Vector2 InwardAt(int i) {
        Vector2 d = _brow[i] - _outline[i];
        return d.sqrMagnitude > 1e-06f ? d.normalized : Vector2.up;
    }

    static void WorldOutline() {
        // Cleared first, so a failed site leaves every land query returning false.
        _isleSu = new Vector2[0];
        if (!_site.ok) return;

        var poly = new Vector2[_outline.Count];
        _isleMin = new Vector2(float.MaxValue, float.MaxValue);
        _isleMax = new Vector2(float.MinValue, float.MinValue);
        for (int i = 0; i < _outline.Count; i++) {
            Vector2 w = FromFrame(_site, _outline[i].x, _outline[i].y) * U;
            poly[i] = w;
            _isleMin = Vector2.Min(_isleMin, w);
            _isleMax = Vector2.Max(_isleMax, w);
        }
        _isleSu = poly;

        _surfMin = _isleMin;
        _surfMax = _isleMax;
        // Dock tips, landing corners and the path foot lie off the outline and would fall outside
        // the island box.
        var extras = new[] {
            new Vector2(-29f, RootV0), new Vector2(13f, 134f), new Vector2(35f, 101.5f),
            new Vector2(47f, 100.5f), new Vector2(53f, 100.5f), new Vector2(-38.5f, -102.6f)
        };
        foreach (Vector2 e in extras) {
            Vector2 w = FromFrame(_site, e.x, e.y) * U;
            _surfMin = Vector2.Min(_surfMin, w);
            _surfMax = Vector2.Max(_surfMax, w);
        }
    }

    /// <summary>
    /// Bundles this island's delegates for SwingIslands. bounds divides the source-space box by U
    /// to give frame units, or an empty Rect before a site exists.
    /// </summary>
    internal static SwingIslands.Island IslandEntry() {
        return new SwingIslands.Island {
            name = Name,
            land = IsIsland,
            circle = IslandCircle,
            bounds = () => _isleSu.Length >= 3
                ? Rect.MinMaxRect(_isleMin.x / U, _isleMin.y / U, _isleMax.x / U, _isleMax.y / U)
                : default(Rect),
            ground = SurfaceAt,
            shore = ShoreNear,
            built = () => Built,
            pin = () => Location,
            mapLines = MapLines
        };
    }

    public static bool IsIsland(float xSource, float zSource) {
        if (_siteFor != SwingShoreline.Version)
            SiteNow();
        if (_isleSu.Length < 3)
            return false;
        if (xSource < _isleMin.x || xSource > _isleMax.x || zSource < _isleMin.y || zSource > _isleMax.y)
            return false;
        // Only reached inside the bounding box, so the polygon test runs just for nearby points.
        return SwingDam.InPoly(_isleSu, xSource, zSource);
    }

    public static bool IslandCircle(out Vector2 centre, out float radius) {
        if (_siteFor != SwingShoreline.Version)
            SiteNow();
        centre = Vector2.zero;
        radius = 0f;
        if (_isleSu.Length < 3)
            return false;
        // The surf box is widened to cover the berth points at v 141.6. The result comes back in
        // frame units. For example, a source box from (0, 0) to (60, 80) gives centre (30, 40)/U
        // and radius 50/U.
        Vector2 lo = Vector2.Min(_surfMin, FromFrame(_site, -22f, 141.6f) * U);
        Vector2 hi = Vector2.Max(_surfMax, FromFrame(_site, 6f, 141.6f) * U);
        centre = (lo + hi) * 0.5f / U;
        radius = (hi - lo).magnitude * 0.5f / U;
        return true;
    }

    public static bool Ready => SiteNow().ok;

    public static Vector3 Location {
        get {
            Site s = SiteNow();
            if (!s.ok)
                return Vector3.zero;
            // A point 20 frame units toward the city from the centre, at height 12. It is not
            // scaled by U.
            Vector2 p = FromFrame(s, 0f, 20f);
            return new Vector3(p.x, 12f, p.y);
        }
    }

    /// <summary>
    /// Each Vector4 holds one segment's two frame-unit end points. Nothing is added until the
    /// prison is built.
    /// </summary>
    static void MapLines(List<Vector4> into) {
        void Line(float u0, float v0, float u1, float v1) {
            Vector2 a = FromFrame(_site, u0, v0);
            Vector2 b = FromFrame(_site, u1, v1);
            into.Add(new Vector4(a.x, a.y, b.x, b.y));
        }

        if (!Built) return;

        Line(JettyU, RootV0, JettyU, HeadV1);
        Line(HeadU0, 130.5f, HeadU1, 130.5f);
        Line(-14f, 97.75f, 46f, 97.75f);
        float legV = 85.5f;
        float backV = 78.5f;
        float westU = -53f;
        Line(46f, legV, westU, legV);
        Line(westU, legV, westU, backV);
        Line(westU, backV, 34f, backV);
        Line(34f, backV, 34f, WN);
        Line(49f, 90f, 49f, WN);
    }

    /// <summary>
    /// Checks in order: dock deck, then shelf, then island terrain, so decks override the ground
    /// beneath them. Heights are scaled by U into source units.
    /// </summary>
    public static bool SurfaceAt(float xSource, float zSource, out float topSource) {
        topSource = 0f;
        if (_siteFor != SwingShoreline.Version)
            SiteNow();
        if (!_site.ok || xSource < _surfMin.x || xSource > _surfMax.x || zSource < _surfMin.y || zSource > _surfMax.y)
            return false;

        Vector2 uv = ToFrame(_site, xSource / U, zSource / U);
        float y;
        if (OnDock(uv.x, uv.y, out y)) {
            topSource = y * U;
            return true;
        }
        if (ShelfAt(uv.x, uv.y, out y)) {
            topSource = y * U;
            return true;
        }
        if (_isleSu.Length >= 3 && SwingDam.InPoly(_isleSu, xSource, zSource)) {
            topSource = TerrainY(uv.x, uv.y) * U;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Head, jetty and root are flat at DeckY.
    /// </summary>
    static bool OnDock(float u, float v, out float y) {
        y = DeckY;
        if (u >= HeadU0 && u <= HeadU1 && v >= HeadV0 && v <= HeadV1)
            return true;
        // The jetty is a 5-unit-wide strip centred on u -8, running from v 100.9 to the head.
        if (Mathf.Abs(u - JettyU) <= JettyHalf && v >= 100.9f && v <= HeadV0)
            return true;
        if (u >= RootU0 && u <= RootU1 && v >= RootV0 && v <= RootV1)
            return true;
        if (u >= RampU0 && u <= RampU1 && v >= RampV0 && v <= RampV1) {
            // The ramp climbs linearly along u. For example, u 16 gives t 0.5 and y 0.3 + 0.5 ×
            // 2.7 = 1.65.
            y = Mathf.Lerp(DeckY, RampTop, (u - RampU0) / (RampU1 - RampU0));
            return true;
        }
        return false;
    }
}}
