/*
 * Places a dam island off the city coast and answers where things are on it. SiteNow measures a
 * site from the shoreline's farthest notch and caches it per SwingShoreline.Version, together with
 * the island outline and its bounding boxes; the public queries check that version and then read
 * the cached fields. Points move between source space, metres (source divided by U) and a site
 * frame of (u along right, v inland), in which the city coast sits at u = -10.34, v = CityV. Begin
 * tears down any earlier build and re-reads the site, and builds the scene only when the site is
 * ok; queries that depend on the built objects return false, null or defaults until Built is true.
 * BuildDischarge and BuildSewerApproach lay out concrete boxes and lights under a given transform.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Lays a sloped culvert that starts at z = 108 and climbs rise over a run of length. The
        /// invert, crown and two walls share one rotation that looks along the slope, and each is
        /// centred on the tube's midpoint. Their length is the slope's true length,
        /// direction.magnitude, plus 0.35 for the invert and crown and 3.7 for the walls.
        /// </summary>
        internal static void BuildDischarge(Transform t, float length, float rise)
        {
            var start = new Vector3(0.0f, 0.0f, 108.0f);
            var direction = new Vector3(0.0f, rise, length);
            // Example: length 30 and rise 4 tilt the tube by atan(4/30), about 7.6 degrees, and
            // the same Euler angles are reused for all four shells.
            var rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
            var center = start + direction * 0.5f;
            var size = new Vector3(8.8f, 0.8f, direction.magnitude + 0.35f);
            // The invert and crown offsets run along world up, not along the tilted axis, so they
            // are vertical shifts of the shell centres. The 0.8-thick shells at -0.43 and 8.43
            // leave a bore of about 8 units, and the walls are centred 4 up inside that bore.
            Box(t, "Discharge invert", _concDark, center - Vector3.up * 0.43f, size, rotation.eulerAngles);
            Box(t, "Discharge crown", _concDark, center + Vector3.up * 8.43f, size, rotation.eulerAngles);
            for (var side = -1; side <= 1; side += 2)
                Box(t, "Discharge wall", _concWall, center + new Vector3(side * 4.35f, 4.0f, 0.0f), new Vector3(0.72f, 9.4f, direction.magnitude + 3.7f), rotation.eulerAngles);
            // Collar stations fall every 8 units of run, starting at 4, so length 30 gives
            // stations 4, 12, 20 and 28, and a length of 4 or less gives none. Each point is
            // interpolated along the slope by distance/length, so its height follows the rise.
            for (var distance = 4.0f; distance < length; distance += 8.0f)
            {
                var point = start + direction * (distance / length);
                for (var side = -1; side <= 1; side += 2)
                    Box(t, "Collar", _steelDark, point + new Vector3(side * 3.97f, 4.0f, 0.0f), new Vector3(0.14f, 8.0f, 0.18f), Vector3.zero, false);
                Box(t, "Guide reflector", _backlight, point + new Vector3(-3.85f, 2.0f, 0.0f), new Vector3(SchAnthiasLen, 0.16f, 0.5f), Vector3.zero, false);
            }
        }

        /// <summary>
        /// Builds the fixed concrete of the sewer route: a broken landing at height 55 over the
        /// deep end, a flooded sump from z = -175 to z = -72, an outfall culvert beyond z = 72, and
        /// the lights along them.
        /// </summary>
        internal static void BuildSewerApproach(Transform t)
        {
            // The materials are static fields that every Box call below reads, so they must exist
            // before the first one.
            EnsureMaterials();
            Box(t, "Broken landing", _concDark, new Vector3(0.0f, 55.0f, -169.5f), new Vector3(MegY1, 2.0f, 11.0f));
            Box(t, "Fractured lip", _concWall, new Vector3(0.0f, 55.75f, -164.25f), new Vector3(MegY1, 0.5f, HybridRoomLux));
            // Each side mirrors the hazard strip and three rebar stubs across x = 0. Stub k starts
            // 3.5 + 0.85k out and droops by 0.18k, so k = 2 starts at 5.2 and drops 0.36.
            foreach (var side in new[] { -1, 1 })
            {
                Box(t, "Worn hazard edge", _hazard, new Vector3(side * GateHalf, 56.012f, -164.5f), new Vector3(4.6f, 0.022f, 0.27f), Vector3.zero, false);
                for (var k = 0; k < 3; k++)
                {
                    var from = new Vector3(side * (3.5f + k * 0.85f), 55.45f, -164.0f);
                    Bar(t, "Exposed reinforcement", _steelDark, from, from + new Vector3(side * 0.12f, -0.18f * k, 0.55f + k * 0.1f), 0.048f, false);
                }
            }

            // The bed is 103 long and centred at -123.5, so it spans z -175 to -72 and meets the
            // sump back at -175 and the blind headwall at -72.
            Box(t, "Sump bed", _concDark, new Vector3(0.0f, -0.5f, -123.5f), new Vector3(MegY1, 1.0f, 103.0f));
            Box(t, "Sump back", _concWall, new Vector3(0.0f, TubeCU, -175.0f), new Vector3(DishR, MegU0, 1.0f));
            Box(t, "Broken shaft lintel", _concWall, new Vector3(0.0f, 64.0f, -164.0f), new Vector3(DishR, 2.0f, 1.0f));
            Box(t, "Vault above the dive", _concDark, new Vector3(0.0f, 63.5f, -118.0f), new Vector3(DishR, 1.0f, 92.0f));
            // The walls are centred at ±7.5 and are 1 thick, which leaves inner faces at ±7; the
            // recessed guide lights below sit at x -6.96, against the -x face.
            foreach (var side in new[] { -1, 1 })
                Box(t, "Sump wall", _concDark, new Vector3(side * 7.5f, TubeCU, -123.5f), new Vector3(1.0f, MegU0, 103.0f));
            Box(t, "Submerged baffle", _concWall, new Vector3(0.0f, 41.0f, -137.0f), new Vector3(DishR, GateLine, 1.5f));
            Box(t, "Baffle sill light", _backlight, new Vector3(0.0f, 19.2f, -137.8f), new Vector3(7.0f, 0.16f, 0.16f), Vector3.zero, false);
            Box(t, "Blind headwall", _concDark, new Vector3(0.0f, 37.5f, -72.0f), new Vector3(DishR, 31.0f, 1.0f));

            // The culvert walls are centred at ±4.4 and are 0.8 thick, which leaves an 8-wide bore
            // that matches the 8-wide invert. The 8.8-wide crown spans 8.0 to 8.8 in height, so it
            // rests on the 8-high wall tops.
            foreach (var side in new[] { -1, 1 })
            {
                Box(t, "Outfall cheek", _concDark, new Vector3(side * PaneCracksMost, 11.0f, 72.0f), new Vector3(12.0f, ST1, 1.0f));
                Box(t, "Culvert wall", _concDark, new Vector3(side * 4.4f, 4.0f, 90.0f), new Vector3(0.8f, 8.0f, YDoorFaceV));
            }
            Box(t, "Outfall headwall", _concDark, new Vector3(0.0f, DishR, 72.0f), new Vector3(8.0f, MegY1, 1.0f));
            Box(t, "Culvert invert", _concDark, new Vector3(0.0f, -0.4f, 90.0f), new Vector3(8.0f, 0.8f, YDoorFaceV));
            Box(t, "Culvert crown", _concDark, new Vector3(0.0f, 8.4f, 90.0f), new Vector3(8.8f, 0.8f, YDoorFaceV));
            // Joint rings repeat every 6 units from z = 75. The side strips at ±3.94 and the top
            // strip at 7.94 are 0.12 thick, so they lie flush against the wall faces at ±4 and the
            // crown underside at 8.
            for (var z = 75; z < CastGridNu; z += 6)
            {
                foreach (var side in new[] { -1, 1 })
                    Box(t, "Socket joint", _steelDark, new Vector3(side * 3.94f, 4.0f, z), new Vector3(0.12f, 8.0f, 0.2f), Vector3.zero, false);
                Box(t, "Socket joint", _steelDark, new Vector3(0.0f, 7.94f, z), new Vector3(8.0f, 0.12f, 0.2f), Vector3.zero, false);
                Box(t, "Outfall guide", _backlight, new Vector3(-3.84f, 2.2f, z), new Vector3(0.08f, 0.16f, 0.46f), Vector3.zero, false);
            }

            // Four lights alternate sides, starting on +x: i = 0 and 2 go on +x, and 1 and 3 on
            // -x. They step along z by SchAnthiasN from -60. Each Light sits one unit inboard of
            // its fixture, because at - right * side moves it toward x = 0, so 24.2 becomes 23.2.
            for (var i = 0; i < 4; i++)
            {
                float side = i % 2 == 0 ? 1 : -1;
                var at = new Vector3(side * 24.2f, 7.0f, -60 + i * SchAnthiasN);
                Box(t, "Pier work light", _backlight, at, new Vector3(0.18f, 0.36f, 1.2f), Vector3.zero, false);
                // The Light component goes on the object Group returns, and localPosition is set
                // afterward, relative to that object's parent.
                var light = Group("Pier work light", t).gameObject.AddComponent<Light>();
                light.transform.localPosition = at - Vector3.right * side;
                light.color = new Color(0.64f, 0.83f, SchJackLen);
                light.range = 31.0f;
                light.intensity = 2.1f;
                light.shadows = LightShadows.None;
            }

            Box(t, "Sump waterline", _water, new Vector3(0.0f, 43.99f, -123.25f), new Vector3(MegY1, 0.02f, 102.5f), Vector3.zero, false);
            // The guide-light base height steps with depth: z = -163 gets 40, z = -139 gets
            // SchSlots, and -114 and -89 both fall through to 2. The fixture sits 1.5 above that
            // base and the Light 2.0 above it.
            foreach (var z in new[] { -163.0f, -139.0f, -114.0f, -89.0f })
            {
                float y = z < -150.0f ? 40.0f : z < -130.0f ? SchSlots : 2.0f;
                Box(t, "Recessed guide light", _backlight, new Vector3(-6.96f, y + 1.5f, z), new Vector3(0.12f, 0.25f, 1.25f), Vector3.zero, false);
                var light = Group("Sump guide light", t).gameObject.AddComponent<Light>();
                light.transform.localPosition = new Vector3(-5.9f, y + 2.0f, z);
                light.color = new Color(0.45f, 0.72f, 0.75f);
                light.range = 12.0f;
                light.intensity = 1.1f;
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Frame distance, in metres along the inland axis, between the frame origin and the city
        /// coast; Measure places the origin this far out to sea, and the deck extends up to v =
        /// CityV.
        /// </summary>
        private static float CityV
        {
            get
            {
                return 269.0f;
            }
        }

        /// <summary>
        /// The deck length in metres that DeckYL normalises by; the deck's far end at v = 82 gives
        /// s = 269 - 82 = 187, the full length.
        /// </summary>
        private static float BridgeLen
        {
            get
            {
                return 187.0f;
            }
        }

        /// <summary>
        /// Returns the cached site while SwingShoreline.Version is unchanged; otherwise it measures
        /// again and rebuilds the outline. The version is stamped before measuring, so a site that
        /// comes back not ok is cached too and is not retried until the version changes. Outline
        /// reads _site, so it must run after this assignment.
        /// </summary>
        private static SiteFrame SiteNow()
        {
            if (_siteFor == SwingShoreline.Version)
                return _site;
            _siteFor = SwingShoreline.Version;
            _site = Measure();
            Outline();
            return _site;
        }

        /// <summary>
        /// Chooses the site. The notch farthest from the origin sets the sea direction, and the
        /// best avenue lane near that notch fixes where the bridge meets the city coast. Returns a
        /// default SiteFrame with ok false when the shoreline is not ready, when there are no
        /// notches, or when no lane passes every test.
        /// </summary>
        private static SiteFrame Measure()
        {
            var s = default(SiteFrame);
            if (!SwingShoreline.Ready)
                return s;
            var notches = SwingShoreline.Notches();
            if (notches.Count == 0)
                return s;
            // the notch farthest from the origin
            var found = 0;
            // Because farthest starts at -1, even a notch at the origin is taken; ties keep the
            // earlier notch because the comparison is strict.
            var farthest = -1.0f;
            for (var k = 0; k < notches.Count; k++)
            {
                var d2 = notches[k].Item1.sqrMagnitude;
                if (d2 > farthest)
                {
                    farthest = d2;
                    found = k;
                }
            }
            s.bay = notches[found].Item1;
            // A near-zero notch direction falls back to Vector2.down, which means the sea lies
            // toward -z.
            s.sea = ((notches[found].Item2.sqrMagnitude > 0.0001f) ? notches[found].Item2.normalized : Vector2.down);
            s.inland = -s.sea;
            // Example: sea (0, -1) gives inland (0, 1) and right (1, 0), so the coast runs along
            // x.
            s.right = new Vector2(s.inland.y, -s.inland.x);  // clockwise when seen from above
            // along picks the coordinate that runs along the coast: when right is mostly x, lanes
            // are spaced by CellX and the bay's x is used; otherwise CellZ and the bay's y are
            // used.
            var along = Mathf.Abs(s.right.x) > 0.5f;
            var cell = along ? SwingCityBoxes.CellX : SwingCityBoxes.CellZ;
            var a = along ? s.bay.x : s.bay.y;
            var coast = CoastAt(s, a);
            var bestD = float.NaN;
            var bestScore = float.MinValue;
            for (var k = -12; k <= 12; k++)
            {
                // Candidate lanes sit at half-cell offsets. With cell 10 and a = 37, a/cell - 0.5
                // = 3.2 rounds to 3, so k = 0 gives 35 and k = ±1 gives 45 and 25. Twenty-five
                // candidates are tried in all.
                var t = (Mathf.Round(a / cell - 0.5f) + 0.5f + k) * cell;   // a lane centre
                var d1 = Mathf.Abs(t - a) / U;                              // metres
                // t and a are in source units, so the gap is divided by U before it is compared in
                // metres; lanes nearer than 60 or farther than IslandFar are skipped.
                if (d1 < 60.0f || d1 > IslandFar) continue;
                var c = CoastAt(s, t);
                // Straight-coast test: the coast 81.12 units to either side of the lane may differ
                // from the coast at the lane by at most 20.28.
                if (Mathf.Abs(CoastAt(s, t - 81.12f) - c) > 20.28f || Mathf.Abs(CoastAt(s, t + 81.12f) - c) > 20.28f) continue;
                // SeaOut signs the offset so that positive means seaward; the lane's coast must
                // lie at least 169 units farther out than the coast at the bay.
                if (SeaOut(s, c - coast) < 169.0f) continue;                // the headland must rise above its bench
                // A point 40.56 units inland of the lane's coast must still lie within all four
                // city edges.
                var rim = Pt(s, t, c) + s.inland * 40.56f;
                if (!CityLand(rim.x, rim.y)) continue;
                // Since d1 * U equals |t - a|, the score is |t| - 0.5 * |t - a|: it favours lanes
                // far from coordinate zero and penalises distance from the bay at half weight.
                var score = Mathf.Abs(t) - d1 * 0.5f * U;
                if (score > bestScore) { bestScore = score; bestD = t; }
            }
            // NaN marks that no lane survived the tests.
            if (float.IsNaN(bestD))
            {
                Debug.LogWarning("[SWING] dam · no avenue near the far notch ends on a straight coast — no island this room");
                return s;
            }
            s.avenue = bestD;
            s.cityCoast = Pt(s, bestD, CoastAt(s, bestD));
            // Traced through ToFrame, cityCoast/U lands at frame (-10.34, CityV). Stepping CityV
            // out to sea puts the coast +269 inland of the origin, and subtracting right * -10.34
            // puts it at u = -10.34, the deck centreline that OnBridge and SurfaceAt test against.
            var origin = s.cityCoast / U + s.sea * CityV - s.right * -10.34f;               // metres
            // The frame origin's x and z are in metres, and its height is Rise.
            s.origin = new Vector3(origin.x, Rise, origin.y);
            s.ok = true;
            return s;
        }

        /// <summary>
        /// True only when the point is inside all four edges at once, edges included; the east and
        /// west edges are sampled at z, and the north and south edges at x.
        /// </summary>
        private static bool CityLand(float x, float z)
        {
            return x <= SwingShoreline.EastEdge(z) && x >= SwingShoreline.WestEdge(z) && z <= SwingShoreline.NorthEdge(x) && z >= SwingShoreline.SouthEdge(x);
        }

        /// <summary>
        /// Picks the shoreline edge that faces the sea: sea toward -z reads SouthEdge, +z reads
        /// NorthEdge, +x reads EastEdge, and anything else reads WestEdge, each at the along-coast
        /// coordinate a.
        /// </summary>
        private static float CoastAt(SiteFrame s, float a)
        {
            return (s.sea.y < -0.5f) ? SwingShoreline.SouthEdge(a) : (s.sea.y > 0.5f) ? SwingShoreline.NorthEdge(a) : (s.sea.x > 0.5f) ? SwingShoreline.EastEdge(a) : SwingShoreline.WestEdge(a);
        }

        /// <summary>
        /// Rebuilds a 2-D point from an along-coast coordinate and a coast coordinate, swapping the
        /// two when the coast runs along z.
        /// </summary>
        private static Vector2 Pt(SiteFrame s, float a, float c)
        {
            return Mathf.Abs(s.right.x) > 0.5f ? new Vector2(a, c) : new Vector2(c, a);
        }

        /// <summary>
        /// Projects an offset along the coast axis onto the sea direction. With sea (0, -1), a
        /// coast 200 units lower in z gives d = -200 and a result of 200.
        /// </summary>
        private static float SeaOut(SiteFrame s, float d)
        {
            return Mathf.Abs(s.sea.y) > 0.5f ? d * s.sea.y : d * s.sea.x;
        }

        /// <summary>
        /// Takes metres and returns (u, v), with u along right and v inland from the frame origin;
        /// y is ignored. FromFrame undoes it, because right and inland are perpendicular unit
        /// vectors.
        /// </summary>
        private static Vector2 ToFrame(SiteFrame s, float x, float z)
        {
            var r = new Vector2(x - s.origin.x, z - s.origin.z);   // metres
            return new Vector2(Vector2.Dot(r, s.right), Vector2.Dot(r, s.inland));
        }

        /// <summary>
        /// The result is in metres; callers multiply by U to get source space.
        /// </summary>
        private static Vector2 FromFrame(SiteFrame s, float u, float v)
        {
            return new Vector2(s.origin.x, s.origin.z) + s.right * u + s.inland * v;   // metres
        }

        /// <summary>
        /// Converts the island outline from frame metres to source space and records its bounding
        /// box. It then widens a copy of that box by four frame points to get the surface bounds,
        /// which OnBridge and SurfaceAt use as a quick reject.
        /// </summary>
        private static void Outline()
        {
            // Reset first, so a failed site leaves an empty polygon, which the island queries
            // treat as no island.
            _isleSu = new Vector2[0];
            if (!_site.ok)
                return;
            BuildOutline();
            var su = new Vector2[_outline.Count];
            _isleMin = new Vector2(float.MaxValue, float.MaxValue);
            _isleMax = new Vector2(float.MinValue, float.MinValue);
            for (var k = 0; k < _outline.Count; k++)
            {
                var w = FromFrame(_site, _outline[k].x, _outline[k].y) * U;
                su[k] = w;
                _isleMin = Vector2.Min(_isleMin, w);
                _isleMax = Vector2.Max(_isleMax, w);
            }
            _isleSu = su;
            var sMin = _isleMin;
            var sMax = _isleMax;
            // (-18.34, 81) and (-2.34, CityV + 1) lie 8 m to either side of the deck line u =
            // -10.34, at the two ends of the deck. This makes the surface box cover the whole
            // bridge even where it leaves the island outline.
            var feet = new[]
            {
                new Vector2(-18.34f, 81.0f),
                new Vector2(-2.3400002f, CityV + 1.0f),
                new Vector2(RampB0, PierStemV0),
                new Vector2(GapLip, 117.5f),
            };
            foreach (var p in feet)
            {
                var u = FromFrame(_site, p.x, p.y) * U;
                sMin = Vector2.Min(sMin, u);
                sMax = Vector2.Max(sMax, u);
            }
            _surfMin = sMin;
            _surfMax = sMax;
        }

        /// <summary>
        /// Even-odd ray test that counts the edges crossed by a ray from (x, z) toward +x. j trails
        /// i and starts at the last vertex, so the closing edge is included. The division only runs
        /// for edges that straddle z, so pj.y - pi.y is not zero there. An empty array returns
        /// false.
        /// </summary>
        internal static bool InPoly(Vector2[] poly, float x, float z)
        {
            var inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                var pi = poly[i];
                var pj = poly[j];
                if ((pi.y > z) != (pj.y > z) && x < (pj.x - pi.x) * (z - pi.y) / (pj.y - pi.y) + pi.x)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Is this source-space point on the island?</summary>
        public static bool IsIsland(float xSource, float zSource)
        {
            // Only a change in shoreline version triggers SiteNow; otherwise the fields it filled
            // earlier are read as they are.
            if (_siteFor != SwingShoreline.Version)
                SiteNow();
            // Fewer than three vertices means no island, and this includes the empty array Outline
            // leaves after a failed site.
            if (_isleSu.Length < 3)
                return false;
            // The bounding box rejects far points before the polygon walk.
            if (xSource < _isleMin.x || xSource > _isleMax.x || zSource < _isleMin.y || zSource > _isleMax.y)
                return false;
            return InPoly(_isleSu, xSource, zSource);
        }

        /// <summary>Is this source-space point on the bridge deck?</summary>
        public static bool OnBridge(float xSource, float zSource)
        {
            if (_siteFor != SwingShoreline.Version)
                SiteNow();
            if (!_site.ok || xSource < _surfMin.x || xSource > _surfMax.x || zSource < _surfMin.y || zSource > _surfMax.y)
                return false;
            // The point is divided by U into metres before it goes into the frame. A hit needs |u
            // + 10.34| ≤ 7.2 and v between 81.5 and CityV + 0.5, a strip centred on the deck line.
            var at = ToFrame(_site, xSource / U, zSource / U);
            return Mathf.Abs(at.x - -10.34f) <= 7.2f && at.y >= 81.5f && at.y <= CityV + 0.5f;
        }

        /// <summary>Its bounding circle in source space (good for "is it close" prefilters).</summary>
        public static bool IslandCircle(out Vector2 centre, out float radius)
        {
            if (_siteFor != SwingShoreline.Version)
                SiteNow();
            // The out values are set before the early return, so callers get zeros when there is
            // no island.
            centre = Vector2.zero;
            radius = 0.0f;
            if (_isleSu.Length < 3)
                return false;
            // The circle is the bounding box's centre and half its diagonal, divided by U, so it
            // encloses the whole box. For example, a 100 by 60 box gives sqrt(13600)/2, about
            // 58.3, before that division.
            centre = (_isleMin + _isleMax) * 0.5f / U;
            radius = (_isleMax - _isleMin).magnitude * 0.5f / U;
            return true;
        }
        /// <summary>The bridge's geometry for anything that must follow it — its city-side foot,
        /// its direction toward the island, its lateral, and its half-width.</summary>
        public static bool BridgeFoot(out Vector2 at, out Vector2 along, out Vector2 across, out float halfWidth)
        {
            // This calls SiteNow directly rather than checking the version first; the outcome is
            // the same.
            var s = SiteNow();
            at = along = across = Vector2.zero;
            halfWidth = 0.0f;
            if (!s.ok)
                return false;
            // at is the city-coast point in metres, which the frame maps to u = -10.34. along is
            // the sea direction, which points from the coast toward the frame origin.
            at = s.cityCoast / U;
            along = s.sea;          // toward the island
            across = s.right;
            halfWidth = 7.6f;
            return true;
        }

        /// <summary>Where the dam is, for a map pin.</summary>
        public static Vector3 Location
        {
            get
            {
                var s = SiteNow();
                if (!s.ok)
                    return Vector3.zero;
                // The frame point (YT4U, 10) is returned in metres without multiplying by U, at a
                // fixed height of 5; Vector3.zero means there is no site.
                var w = FromFrame(s, YT4U, 10.0f);
                return new Vector3(w.x, 5.0f, w.y);
            }
        }

        // Source-space footprint of the island.
        public static Rect IslandBounds
        {
            get
            {
                if (_siteFor != SwingShoreline.Version)
                    SiteNow();
                // Returns an empty Rect when there is no outline; otherwise the bounding box
                // divided by U, as IslandCircle does.
                if (_isleSu.Length < 3)
                    return new Rect();
                return Rect.MinMaxRect(_isleMin.x / U, _isleMin.y / U, _isleMax.x / U, _isleMax.y / U);
            }
        }

        /// <summary>Is there a footprint — a coast with an avenue to it this room?</summary>
        public static bool IslandReady => SiteNow().ok;

        /// <summary>
        /// Packages this class's queries as delegates for SwingIslands.Island. The bounds, built
        /// and pin lambdas read the properties each time they are called, not when the entry is
        /// made.
        /// </summary>
        internal static SwingIslands.Island IslandEntry()
        {
            return new SwingIslands.Island
            {
                name = "THE DAM",
                land = IsIsland,
                circle = IslandCircle,
                bounds = () => IslandBounds,
                ground = SurfaceAt,
                shore = ShoreNear,
                built = () => Built,
                pin = () => Location,
                // the source-space ends of the bridge
                mapLines = into =>
                {
                    // The bridge ends are set by a build, so nothing is added before one. The
                    // Vector4 packs the city end's x and z, then the island end's x and z.
                    if (!Built)
                        return;
                    var c = BridgeCityEnd;
                    var i = BridgeIslandEnd;
                    into.Add(new Vector4(c.x, c.z, i.x, i.z));
                },
            };
        }

        /// <summary>
        /// Deck height in metres along the bridge: a quarter sine from -4.763 at s = 0 to -4.763 +
        /// Rise at s = BridgeLen, with s clamped to that range. At s = 93.5 the deck has climbed
        /// sin(pi/4), about 0.707, of Rise.
        /// </summary>
        private static float DeckYL(float s)
        {
            return -4.7633133f + Rise * Mathf.Sin(Mathf.PI * 0.5f * Mathf.Clamp01(s / BridgeLen));
        }

        /// <summary>
        /// Converts inland frame distance into distance from the city end: v = CityV gives 0, and v
        /// = 82 gives 187.
        /// </summary>
        private static float DeckS(float v)
        {
            return CityV - v;
        }

        /// <summary>The walkable top at a source-space point on the dam — the dish, the deck,
        /// the pier, the rocks and the island's top. Everything in source-space metres.</summary>
        public static bool SurfaceAt(float xSource, float zSource, out float topSource)
        {
            // topSource stays 0 on every false return.
            topSource = 0.0f;
            if (_siteFor != SwingShoreline.Version)
                SiteNow();
            if (!_site.ok || xSource < _surfMin.x || xSource > _surfMax.x || zSource < _surfMin.y || zSource > _surfMax.y)
                return false;
            var at = ToFrame(_site, xSource / U, zSource / U);
            // The checks run in a fixed order and the first hit wins: dish, deck, pier, rocks,
            // then the island's flat top. A dish or deck over the island therefore reports its own
            // height.
            if (DishIsGround)
            {
                var ex = at.x - Tc.x;
                var ey = at.y - Tc.y;
                var er2 = ex * ex + ey * ey;
                // Compares the squared distance from Tc, in frame metres, with 16², and takes the
                // square root only once the point is known to be on the dish.
                if (er2 <= 16.0f * 16.0f)                    // dish outer radius
                {
                    topSource = (DishTopL(Mathf.Sqrt(er2)) + Rise) * U;
                    return true;
                }
            }
            if (Mathf.Abs(at.x - -10.34f) <= 7.0f && at.y >= 82.0f && at.y <= CityV + 0.5f)
            {
                var s = DeckS(at.y);
                // While _holdOpen is set, a point in the gap returns false at once, so the pier,
                // rock and island checks are never reached for it.
                if (_holdOpen && s > GapCity && s < GapLip)
                    return false;   // the open gap
                // Past the lip, only the central strip within 4.5 m of the centreline adds
                // RampRise; the outer edges keep the plain deck height.
                var hinged = _holdOpen && s >= GapLip && Mathf.Abs(at.x - -10.34f) < 4.5f;
                var ramp = hinged ? RampRise(s) : 0.0f;
                topSource = (DeckYL(s) + Rise + ramp) * U;
                return true;
            }
            if (OnPier(at.x, at.y, out var pierTop))
            {
                topSource = (pierTop + Rise) * U;
                return true;
            }
            for (var k = 0; k < _rocks.Count; k++)
            {
                var rk = _rocks[k];
                // Rock boxes are tested directly in source units, and rk.top is returned as
                // stored, without adding Rise or scaling by U.
                if (Mathf.Abs(xSource - rk.c.x) <= rk.hx && Mathf.Abs(zSource - rk.c.y) <= rk.hz)
                {
                    topSource = rk.top;
                    return true;
                }
            }
            // Any other point inside the outline gets the flat 33.8 source-unit top.
            if (_isleSu.Length >= 3 && InPoly(_isleSu, xSource, zSource))
            {
                // the rock's level top
                topSource = 33.800003f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dish profile in metres by radius: 15.25 and beyond returns TowerTop, the band from 14.95
        /// returns a fixed 55.55, and inside that a parabola rises from DishV0. r is floored at
        /// 1.6, so r = 0 and r = 1.6 both give DishV0 + 0.057, and r = 9 gives DishV0 + 1.8.
        /// </summary>
        private static float DishTopL(float r)
        {
            if (r >= 15.25f)
                return TowerTop;
            if (r >= 14.95f)
                return 55.55f;
            var r2 = Mathf.Max(r, 1.6f);
            return DishV0 + r2 * r2 * 5.0f / 225.0f;
        }

        /// <summary>Has the dam been built?</summary>
        public static bool Built => _it != null && _root != null;

        /// <summary>Per-build public dam queries.</summary>
        public static Vector3 BridgeCityEnd
        {
            // These auto-properties have private setters, so only this class assigns them; each
            // holds its type's default until it is assigned.
            get;
            private set;
        }

        public static float BridgeCityEndYaw
        {
            get;
            private set;
        }
        public static Vector3 BridgeIslandEnd
        {
            get;
            private set;
        }
        public static float BridgeIslandEndYaw
        {
            get;
            private set;
        }
        public static Vector3 BridgeBarrierAt
        {
            get;
            private set;
        }
        public static Vector3 TowerTopCity
        {
            get;
            private set;
        }

        public static Vector3 TowerTopIsland
        {
            get;
            private set;
        }
        public static Pose BoatBerth
        {
            get;
            private set;
        }
        public static Vector3 BerthApproach
        {
            get;
            private set;
        }
        public static Vector3 BerthCleatA
        {
            get;
            private set;
        }
        public static Vector3 BerthCleatB
        {
            get;
            private set;
        }
        public static Vector3 BerthGangway
        {
            get;
            private set;
        }
        public static Vector3 PierGate
        {
            get;
            private set;
        }
        public static float PierGateYaw
        {
            get;
            private set;
        }
        public static Vector3 OutsideGate
        {
            get;
            private set;
        }
        public static float OutsideGateYaw
        {
            get;
            private set;
        }
        public static Vector3 GateStop
        {
            get;
            private set;
        }
        public static float GateStopYaw
        {
            get;
            private set;
        }
        public static Vector3 BoothWindow
        {
            get;
            private set;
        }
        public static float BoothWindowYaw
        {
            get;
            private set;
        }
        public static Vector3 VanBay
        {
            get;
            private set;
        }
        public static float VanBayYaw
        {
            get;
            private set;
        }
        public static Vector3 TruckBay
        {
            get;
            private set;
        }
        public static float TruckBayYaw
        {
            get;
            private set;
        }
        public static Vector3 PersonnelDoor
        {
            get;
            private set;
        }
        public static float PersonnelDoorYaw
        {
            get;
            private set;
        }
        public static Vector3 ReceivingDoor
        {
            get;
            private set;
        }
        public static Vector3 ReceivingIn
        {
            get;
            private set;
        }
        public static Vector3 ReceivingSwing
        {
            get;
            private set;
        }
        public static Vector3 WideGate
        {
            get;
            private set;
        }
        /// <summary>
        /// The world point goes through Loc first, and only its z is tested, strictly between 20
        /// and 30.3.
        /// </summary>
        public static bool PastWideGate(Vector3 world)
        {
            if (!Built)
                return false;
            var p = Loc(world);
            return p.z < 30.3f && p.z > 20.0f;
        }
        public static Vector3 LiftHouseOut
        {
            get;
            private set;
        }
        public static Vector3 CheckpointDesk
        {
            get;
            private set;
        }
        public static float CheckpointDeskYaw
        {
            get;
            private set;
        }
        public static Vector3 CorridorStart
        {
            get;
            private set;
        }
        public static float CorridorStartYaw
        {
            get;
            private set;
        }
        public static Vector3 TurbineHallEntry
        {
            get;
            private set;
        }
        public static float TurbineHallEntryYaw
        {
            get;
            private set;
        }
        public static Vector3 RopeStart
        {
            get;
            private set;
        }
        public static float RopeStartYaw
        {
            get;
            private set;
        }
        public static Vector3 RopeEnd
        {
            get;
            private set;
        }
        public static float RopeEndYaw
        {
            get;
            private set;
        }
        public static Vector3 RopeFallBack
        {
            get;
            private set;
        }
        public static float RopeFallBackYaw
        {
            get;
            private set;
        }
        public static Vector3 CoreDoor
        {
            get;
            private set;
        }
        public static float CoreDoorYaw
        {
            get;
            private set;
        }
        public static Vector3 ChamberCentre
        {
            get;
            private set;
        }
        public static float ChamberFloorY
        {
            get;
            private set;
        }
        public static Vector3 ReceiverSocket
        {
            get;
            private set;
        }
        public static Vector3 CorePlatform
        {
            get;
            private set;
        }
        public static float CorePlatformYaw
        {
            get;
            private set;
        }
        public static Vector3 JewelCentre
        {
            get;
            private set;
        }
        public static Pose CaseStuck
        {
            get;
            private set;
        }
        public static Vector3 LightTop
        {
            get;
            private set;
        }
        public static Vector3 LightBottom
        {
            get;
            private set;
        }
        public static Vector3 LiftBottom
        {
            get;
            private set;
        }
        public static Vector3 LiftTop
        {
            get;
            private set;
        }
        public static Vector3 TopCatwalk
        {
            get;
            private set;
        }
        public static float TopCatwalkYaw
        {
            get;
            private set;
        }
        public static Vector3 EscapeDoorAt
        {
            get;
            private set;
        }

        public static Vector3 ChamberDoorAt
        {
            get;
            private set;
        }
        public static Vector3 ControlRoomWindow
        {
            get;
            private set;
        }
        public static Vector3 ControlRoomWindowNormal
        {
            get;
            private set;
        }
        public static Spot GrabRail
        {
            get;
            private set;
        }
        public static Vector3 GrabRailA
        {
            get;
            private set;
        }
        public static Vector3 GrabRailB
        {
            get;
            private set;
        }
        public static Vector3 CaseLiftLoad
        {
            get;
            private set;
        }
        public static Vector3 CaseLiftUnload
        {
            get;
            private set;
        }
        public static Vector3 SpillwayShore
        {
            get;
            private set;
        }
        /// <summary>Bank heading at <see cref="SpillwayShore"/>.</summary>
        public static float SpillwayShoreYaw
        {
            get;
            private set;
        }

        /// <summary>
        /// Corners are sorted per axis, so callers may pass them in any order; ZoneOf's strict
        /// comparisons need a below b on every axis.
        /// </summary>
        private static void AddZone(string name, Vector3 a, Vector3 b)
        {
            _zones.Add(new Zone { name = name, a = Vector3.Min(a, b), b = Vector3.Max(a, b) });
        }

        /// <summary>Is this world point inside one of the dam's rooms? The pier is outside.</summary>
        public static bool Holds(Vector3 p)
        {
            // A point counts only when ZoneOf names a zone other than the open-air pier.
            var z = ZoneOf(p);
            return z != null && !OpenAir(z);
        }

        private static bool OpenAir(string zone)
        {
            return zone == "pier";
        }

        /// <summary>
        /// Zones are tested in the order they were added, and the first box that strictly contains
        /// the local point wins, so faces lie outside and overlaps go to the earlier zone. A point
        /// in no box but inside the tower cylinder, above -1 and below _towerTop, reports chamber.
        /// Anything else gives null, and so does every point before a build.
        /// </summary>
        public static string ZoneOf(Vector3 p)
        {
            if (!Built)
                return null;
            var q = Loc(p);
            for (var i = 0; i < _zones.Count; i++)
            {
                var z = _zones[i];
                if (q.x > z.a.x && q.x < z.b.x && q.y > z.a.y && q.y < z.b.y && q.z > z.a.z && q.z < z.b.z)
                    return z.name;
            }
            if (q.y > -1.0f && q.y < _towerTop && (new Vector2(q.x, q.z) - _towerC).sqrMagnitude < _towerR * _towerR)
                return "chamber";   // the tower's shaft
            return null;
        }

        /// <summary>Build the dam — if its notch is on the map.</summary>
        public static void Begin(Transform parent)
        {
            // Any exception from the build is logged and swallowed, so the caller's own setup goes
            // on without the dam.
            try { BeginInner(parent); }
            catch (Exception e) { Debug.LogError("[SWING] dam · the build failed — the city carries on without it: " + e); }
        }

        private static void BeginInner(Transform parent)
        {
            _parent = parent;
            // Teardown comes first. The previous dam, the island object and its meshes are
            // destroyed and the list is emptied before the site is read, so a build that stops at
            // the not-ok check leaves nothing of the old one. Unity's Destroy takes effect at the
            // end of the frame.
            if (_it != null)
                UnityEngine.Object.Destroy(_it.gameObject);
            // the old rock, if a rebuild follows
            if (_isle != null)
                UnityEngine.Object.Destroy(_isle.gameObject);
            for (var i = 0; i < _isleMeshes.Count; i++)
                if (_isleMeshes[i] != null)
                    UnityEngine.Object.Destroy(_isleMeshes[i]);
            _isleMeshes.Clear();
            _isle = null;
            Clear();
            // SiteNow reuses the cached site when the shoreline version is unchanged.
            var s = SiteNow();
            if (!s.ok)
            {
                Debug.LogWarning("[SWING] dam · this coast has no place for the island (no far notch with an avenue to it) — not built.");
                return;
            }
            // The order is fixed: materials first, then Frame with the site, then the island, then
            // the rest of the build.
            EnsureMaterials();
            Frame(s);
            RaiseIsland();
            Build();
        }
    }
}
