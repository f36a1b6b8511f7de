using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>The police ferry's landing stage, built at the front: a timber deck on piles
    /// standing in the sea, a walk running out from the coast and a wide head, open to the
    /// water, where the launch lies. A rail runs along the walk and around the head, fenders
    /// hang on the berthing face and a bollard stands at each end of it.
    ///
    /// The site is MEASURED, not fixed. Starting from the coast point nearest the island rock,
    /// it steps along the coast either way until a clear stretch is found: the stage and its
    /// mooring court stand in open water, well off every pier deck, the marina mouth and the
    /// dam bridge's foot and approach. Everything built here is a child of the parent passed
    /// to Lay, so a regenerate buries this stage and it is built again.</summary>
    public static class SwingPoliceFerry
    {
        public const string Name = "POLICE FERRY";
        const float U = 6.76f;   // world metres per shoreline polygon unit

        const float WalkHalf = 1.8f;       // half-width of the timber walk leading out to the head (3.6 m)
        const float WalkOut = 10f;         // metres the walk runs out from the coast to the head
        const float HeadDeep = 3.6f;       // depth of the head along the walk
        const float HeadHalf = 9f;         // half-width of the wide head — 18 m end to end
        const float DeckRise = 0.025f;     // deck sits this much above the promenade lip
        const float DeckThick = 0.4f;
        const float RailH = 1.1f;          // rail height
        const float Face = WalkOut + HeadDeep;   // the berthing face at the head's seaward edge
        internal const float BerthOff = 2.25f;   // where a ferry moors: this far off the berthing face
        internal const float Keep = 16f;
        internal const float Run = 50f;
        const float SlideMost = 240f;      // how far along the coast to look for a clear stretch
        const float SlideStep = 10f;       // step along the coast, either way

        static SwingPoliceFerry.Site _site;
        static int _siteFor = -1;          // the shoreline version _site was measured against
        static Transform _root;
        static float _top;
        static Material _board, _fender, _lamp, _blue;

        public static bool Built { get { return _root != null; } }

        /// <summary>The landing stage's measured site, re-measured whenever the shoreline
        /// version changes.</summary>
        static Site SiteNow()
        {
            // The cache is keyed on the shoreline version alone, so a moved rock or changed piers
            // on the same version keep the old site; LayInner resets _siteFor to force a fresh
            // measure.
            if (_siteFor == SwingShoreline.Version) return _site;
            _siteFor = SwingShoreline.Version;
            _site = Measure();
            return _site;
        }

        /// <summary>The measured site's point at (x metres along the coast, z metres seaward).</summary>
        static Vector2 At(Site s, float x, float z)
        {
            // x and z are in polygon units, since q comes from the polygon scaled down by U; for
            // example x = 9, z = 13.6 lies 9 units along the coast and 13.6 units seaward of q.
            return s.q + s.t * x + s.n * z;
        }

        /// <summary>Where the walk is laid: the promenade lip plus DeckRise, or the built deck top once the stage is built.</summary>
        static float Top { get { return _root != null ? _top : SwingWaterfront.PromenadeTop + DeckRise; } }

        // --- Where: stepping along the coast from the rock's nearest point --------------
        //
        // Each step is tested with Clear. If no clear stretch is found within SlideMost
        // either way, a warning is logged and no site is returned.

        static Site Measure()
        {
            Site none = default(Site);
            // The shoreline must be ready, the rock placed and the coast real; otherwise no site.
            if (!SwingShoreline.Ready)
            {
                return none;
            }
            Vector3 r = SwingRock.Location;
            // A rock still at the origin is taken as not yet placed.
            if (r == Vector3.zero)
            {
                return none;
            }
            Vector2 at = new Vector2(r.x, r.z);
            // The rock position is compared with this polygon after it is scaled down by U, so the
            // rock and the coast are not measured in the same units.
            Vector2[] poly = SwingShoreline.BoundaryPolygon(512);
            int m = poly.Length;
            if (m < 3)
            {
                return none;
            }
            // The same polygon scaled down by U, with its cumulative edge lengths.
            Vector2[] zone = new Vector2[m];
            for (int i = 0; i < m; i++)
            {
                zone[i] = poly[i] / U;
            }
            float[] cum = new float[m + 1];
            for (int i = 0; i < m; i++)
            {
                cum[i + 1] = cum[i] + Vector2.Distance(zone[i], zone[(i + 1) % m]);
            }
            // A coast shorter than one unit in total has no room for the sliding search.
            if (cum[m] < 1f)
            {
                return none;
            }
            // The edge point nearest the rock. Ties take the first.
            int seg = 0;
            float sf = 0f;
            float near = float.MaxValue;
            for (int i = 0; i < m; i++)
            {
                Vector2 a = zone[i];
                Vector2 ab = zone[(i + 1) % m] - a;
                // A degenerate edge under 1e-6 squared length is treated as its own start point,
                // so there is no division by zero.
                float f = ab.sqrMagnitude > 1e-6f
                    ? Mathf.Clamp01(Vector2.Dot(at - a, ab) / ab.sqrMagnitude)
                    : 0f;
                float d = (a + ab * f - at).sqrMagnitude;
                if (d < near)
                {
                    near = d;
                    seg = i;
                    sf = f;
                }
            }
            // d0 is the arc length of the nearest point, for example cum[seg] = 40, sf = 0.5 and
            // an edge of 4 give 42.
            float d0 = cum[seg] + sf * (cum[seg + 1] - cum[seg]);
            // 240 / 10 gives 24 steps each way, so 49 candidates including the start.
            int steps = Mathf.RoundToInt(SlideMost / SlideStep);
            for (int s = 0; s <= steps * 2; s++)
            {
                // s alternates 0, +10, -10, +20, -20 and so on, so the nearest clear stretch on
                // either side wins; a tie goes forward.
                float k = ((s + 1) / 2) * SlideStep * ((s & 1) == 1 ? 1f : -1f);
                float d = d0 + k;
                Vector2 q = PolyAt(zone, cum, d);
                // The tangent is a chord 24 units long, which smooths out small kinks in the
                // 512-point polygon; a near-zero chord at a hairpin skips the step.
                Vector2 tan = PolyAt(zone, cum, d + 12f) - PolyAt(zone, cum, d - 12f);
                if (tan.sqrMagnitude < 1e-4f)
                {
                    continue;
                }
                tan.Normalize();
                // The seaward perpendicular — decided against the point's own outside rather
                // than the polygon's winding.
                Vector2 n = new Vector2(tan.y, -tan.x);
                // The outside is judged by pointing away from the origin, which assumes the origin
                // lies inland of this stretch of coast.
                if (Vector2.Dot(n, q) < 0f)
                {
                    n = -n;
                }
                Vector2 rk = at - q;
                // The rock must be at least 1 unit off and lie within about 70 degrees of the
                // seaward normal, since cos 70 is about 0.34.
                if (rk.sqrMagnitude < 1f || Vector2.Dot(n, rk.normalized) < 0.35f)
                {
                    continue;   // the sea side faces away from the rock
                }
                Site site = new Site
                {
                    ok = false,
                    q = q,
                    n = n,
                    t = new Vector2(n.y, -n.x),
                    slid = k
                };
                if (!Clear(site))
                {
                    continue;
                }
                // ok is set only after Clear passes, so a default Site always reads as no site.
                site.ok = true;
                Debug.Log("[SWING] police ferry · landing stage measured: its root (" + q.x.ToString("0") + ", " + q.y.ToString("0") + ") m on the coast, facing " + Compass(n) + ", "
                    + Mathf.Abs(k).ToString("0") + " m " + (k >= 0f ? "on" : "back") + " along the coast from the island's nearest, " + rk.magnitude.ToString("0") + " m to the island's middle");
                return site;
            }
            Debug.LogWarning("[SWING] police ferry · no clear coast for the landing stage within " + SlideMost.ToString("0")
                + " m of the island's nearest — no ferry this coast.");
            return none;
        }

        /// <summary>The polygon point at arc length d, wrapping round the closed polygon.</summary>
        static Vector2 PolyAt(Vector2[] poly, float[] cum, float d)
        {
            int m = poly.Length;
            // Mathf.Repeat wraps negative and past-the-end arc lengths, so the search may slide
            // across the polygon's first vertex.
            d = Mathf.Repeat(d, cum[m]);
            int seg = 0;
            int hi = m;
            // This is a binary search for the last cum entry not above d, and it relies on cum
            // never decreasing.
            while (hi - seg > 1)
            {
                int mid = (seg + hi) >> 1;
                if (cum[mid] <= d) seg = mid;
                else hi = mid;
            }
            float span = cum[seg + 1] - cum[seg];
            // A zero-length segment returns its start point rather than dividing by zero.
            return Vector2.Lerp(poly[seg], poly[(seg + 1) % m], span > 1e-5f ? (d - cum[seg]) / span : 0f);
        }

        /// <summary>The head stands in water, the mooring court in front of it is open water
        /// clear of every pier deck, the stage's corners are clear of the piers, and the site
        /// keeps its distance from the marina mouth and the dam bridge's foot and approach.</summary>
        static bool Clear(Site s)
        {
            // Six points are sampled, at x = -9, 0 and 9 just past the walk's end and on the face,
            // and all must be water.
            for (int i = -1; i <= 1; i++)
            {
                foreach (float depth in new float[] { WalkOut + 0.5f, Face })
                {
                    if (!Water(At(s, i * 9f, depth)))
                    {
                        return false;
                    }
                }
            }
            // The court is sampled every 3 units over 112 along the coast at four depths out to 12
            // past the berth, and each point must be water and at least 20 from every pier.
            const float berth = Face + BerthOff;
            const float slackLen = 56f;   // half the length of the mooring court, either side of the stage
            for (float z = -slackLen; z <= slackLen + 0.01f; z += 3f)
            {
                foreach (float depth in new float[] { Face + 0.3f, berth, berth + 1.7f + 2.5f, berth + 12f })
                {
                    Vector2 p = At(s, z, depth);
                    if (!Water(p) || NearPier(p, 20f))
                    {
                        return false;
                    }
                }
            }
            foreach (Vector2 p in new[] { At(s, -9f, 0f), At(s, 9f, 0f), At(s, -9f, Face), At(s, 9f, Face) })
            {
                if (NearPier(p, 20f))
                {
                    return false;
                }
            }
            // These distances are tested on q, which is in polygon units; whether the marina and
            // dam values share those units is not shown.
            if (SwingWaterfront.HasMarina && Vector2.Distance(s.q, SwingWaterfront.MarinaMouth) < 150f)
            {
                return false;   // too close to the marina mouth
            }
            float dam;
            Vector2 damCut, damAxis;
            if (SwingDam.BridgeFoot(out damCut, out damAxis, out _, out dam))
            {
                Vector2 off = s.q - damCut;
                if (off.sqrMagnitude < 60f * 60f)
                {
                    return false;
                }
                for (float z = -slackLen; z <= slackLen + 0.01f; z += 6f)
                {
                    // The berth line is sampled every 6 units and must stay 30 from the first 200
                    // of the bridge's axis.
                    if (SegDist(At(s, z, berth), damCut, damCut + damAxis * 200f) < 30f)
                    {
                        return false;   // the mooring line runs too close to the bridge's approach
                    }
                }
            }
            return true;
        }

        /// <summary>Open water at a point in polygon units (scaled by U to world metres):
        /// neither land nor under a quay.</summary>
        internal static bool Water(Vector2 p)
        {
            // IsLand and UnderQuay take world metres, hence the multiply by U.
            return !SwingShoreline.IsLand(p.x * U, p.y * U)
                && !SwingShoreline.UnderQuay(p.x * U, p.y * U);
        }

        /// <summary>Whether the point lies within margin of any pier deck's rectangular footprint.</summary>
        internal static bool NearPier(Vector2 p, float margin)
        {
            IReadOnlyList<SwingWaterfront.PierDeck> piers = SwingWaterfront.Piers;
            for (int i = 0; i < piers.Count; i++)
            {
                SwingWaterfront.PierDeck d = piers[i];
                Vector2 c = new Vector2(d.centre.x, d.centre.z);
                Vector2 a = new Vector2(d.along.x, d.along.z);
                Vector2 x = new Vector2(d.across.x, d.across.z);
                if (a.sqrMagnitude < 1e-4f || x.sqrMagnitude < 1e-4f)
                {
                    continue;
                }
                a.Normalize();
                x.Normalize();
                Vector2 rel = p - c;
                // This is the distance outside the rectangle per axis, zero inside, so a point
                // inside any deck always counts as near.
                float across = Mathf.Max(0f, Mathf.Abs(Vector2.Dot(rel, x)) - d.width * 0.5f);
                float along = Mathf.Max(0f, Mathf.Abs(Vector2.Dot(rel, a)) - d.length * 0.5f);
                if (across * across + along * along < margin * margin)
                {
                    return true;
                }
            }
            return false;
        }

        static float SegDist(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float k = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
            return Vector2.Distance(p, a + ab * k);
        }

        static string Compass(Vector2 d)
        {
            return Mathf.Abs(d.x) > Mathf.Abs(d.y) ? (d.x > 0f ? "east" : "west") : (d.y > 0f ? "north" : "south");
        }

        // --- Ferry mooring ----------------------------------

        /// <summary>The gap in the promenade rail where the walk meets the coast: its centre,
        /// its axes and its half-extents.</summary>
        internal static bool RailGap(
            out Vector2 at, out Vector2 across, out Vector2 along, out float halfAcross, out float halfAlong)
        {
            at = across = along = Vector2.zero;
            halfAcross = halfAlong = 0f;
            Site site;
            // Measuring may throw, and the rail gap then reports none instead of breaking the
            // promenade build.
            try { site = SiteNow(); } catch (Exception e) { Debug.LogException(e); return false; }
            if (!site.ok) return false;
            at = site.q;
            across = site.t;       // along the coast, across the walk
            along = site.n;        // the walk's seaward direction
            // 2.05 is just over WalkHalf of 1.8, so the gap clears the walk's edges.
            halfAcross = 2.05f;
            halfAlong = 3f;
            return true;
        }

        /// <summary>Where a launch ties up: BerthOff off the middle of the berthing face,
        /// lying along the face.</summary>
        internal static bool Berth(out Vector2 at, out Vector2 line)
        {
            at = line = Vector2.zero;
            // Berth, WalkOn and SignAt read the cached _site directly without re-measuring, so
            // they only answer once Lay has built the stage.
            if (!Built || !_site.ok)
            {
                return false;
            }
            at = At(_site, 0f, Face + BerthOff);
            line = _site.t;
            return true;
        }

        /// <summary>A standing point on the walk, three metres out from the coast, at deck height.</summary>
        public static bool WalkOn(out Vector3 at)
        {
            at = Vector3.zero;
            if (!Built || !_site.ok)
            {
                return false;
            }
            // The walk point is the site mapped 3 units out, while the y value is in metres.
            Vector2 w = At(_site, 0f, 3f);
            at = new Vector3(w.x, Top, w.y);
            return true;
        }

        /// <summary>A point by the sign over the walk, near the coast.</summary>
        internal static bool SignAt(out Vector3 at)
        {
            at = Vector3.zero;
            if (!Built || !_site.ok)
            {
                return false;
            }
            Vector2 s = At(_site, 0f, 1.2f);
            // HeadDeep, which is 3.6, serves here as a height above the deck, near the sign
            // board's top.
            at = new Vector3(s.x, Top + HeadDeep, s.y);
            return true;
        }

        // --- Build: walk, head, piles, rails, fenders, bollards, sign and lamp ----------------

        /// <summary>Builds the landing stage under the given parent. A failure is logged and the
        /// rest of the front carries on without it.</summary>
        public static void Lay(Transform parent, Material deck, Material kerb, Material piling, Material rail, float promenadeTop)
        {
            try
            {
                LayInner(parent, deck, kerb, piling, rail, promenadeTop);
            }
            catch (Exception e)
            {
                Debug.LogError("[SWING] police ferry · the landing stage failed — the front carries on without it: " + e);
                // Clearing _root makes Built read false, so Berth and WalkOn refuse a partly built
                // stage.
                _root = null;
            }
        }

        static void LayInner(Transform parent, Material deck, Material kerb, Material piling, Material rail, float promenadeTop)
        {
            // Any earlier stage is destroyed and the site cache cleared before measuring, so every
            // Lay re-measures against the current coast.
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root.gameObject);
            }
            _root = null;
            _siteFor = -1;
            Site site = SiteNow();
            if (!site.ok)
            {
                return;
            }
            Mats();
            float top = promenadeTop + DeckRise;
            float under = top - DeckThick;
            // The sea level is fixed here rather than read, and the fenders, piles and built log
            // all measure from it.
            const float sea = -2.0710058f;   // the sea surface under the stage

            GameObject root = new GameObject("Police ferry stage");
            root.transform.SetParent(parent, false);
            // The root faces along n, so local +z is seaward and local +x is -t. The root sits at
            // q in polygon units, while the children are placed in metres.
            root.transform.SetPositionAndRotation(new Vector3(site.q.x, 0f, site.q.y), Quaternion.LookRotation(new Vector3(site.n.x, 0f, site.n.y), Vector3.up));
            _root = root.transform;
            // _top is stored for Top, so the walk height follows the promenadeTop passed in.
            _top = top;

            // The walk, out from the coast, and the wide head at its end.
            Box("Walk", deck, V(-WalkHalf, under, -0.4f), V(WalkHalf, top, WalkOut), true);
            Box("Head", deck, V(-HeadHalf, under, WalkOut), V(HeadHalf, top, Face), true);
            // The berthing face — a rubbing timber along the head's seaward edge.
            Box("Rubbing timber", kerb, V(-HeadHalf, top - 1.15f, Face - 0.22f), V(HeadHalf, under, Face), false);

            // Fenders across the face and a bollard at each end of the head.
            foreach (float fx in new[] { -6.5f, -2.2f, 2.2f, 6.5f })
            {
                // The fenders hang 0.3 proud of the face, from just above the sea to just under
                // the deck top.
                Box("Fender", _fender, V(fx - 0.28f, sea + 0.35f, Face), V(fx + 0.28f, top - 0.12f, Face + 0.3f), false, false);
            }
            foreach (float bx in new[] { -7.8f, 7.8f })
            {
                Box("Bollard", rail, V(bx - 0.18f, top, Face - 0.63f), V(bx + 0.18f, top + 0.55f, Face - 0.27f), true);
                Box("Bollard cap", rail, V(bx - 0.26f, top + 0.5f, Face - 0.71f), V(bx + 0.26f, top + 0.6f, Face - 0.19f), false, false);
                // For the world bollard tops, x passes through At along +t while local x runs
                // along -t, so the left and right bollards report swapped sides.
                Vector2 cap = At(site, bx, Face - 0.45f);
                // BollardTops is appended to and never cleared here, so each Lay adds two more
                // entries.
                SwingWaterfront.BollardTops.Add(new Vector3(cap.x, top + 0.6f, cap.y));
            }

            // Piles: two pairs under the walk, two rows of five under the head.
            foreach (float pz in new[] { 2.2f, 6.2f })
            {
                Pile(piling, -1.5f, pz, sea, under);
                Pile(piling, 1.5f, pz, sea, under);
            }
            for (int i = -2; i <= 2; i++)
            {
                // The head piles sit at x = -8.4, -4.2, 0, 4.2 and 8.4, inside the 9 half-width.
                Pile(piling, i * 4.2f, 10.4f, sea, under);
                Pile(piling, i * 4.2f, 13.1f, sea, under);
            }

            // Rails along both sides of the walk, along the back of the head and down its sides;
            // the berthing face stays open.
            float back = WalkOut + 0.05f;
            Rail(rail, V(-1.75f, top, 0f), V(-1.75f, top, back));
            Rail(rail, V(1.75f, top, 0f), V(1.75f, top, back));
            Rail(rail, V(-8.95f, top, back), V(-1.75f, top, back));
            Rail(rail, V(1.75f, top, back), V(8.95f, top, back));
            // The side rails stop at 13.55, 0.05 short of the face, so the berthing side stays
            // open.
            Rail(rail, V(-8.95f, top, back), V(-8.95f, top, 13.55f));
            Rail(rail, V(8.95f, top, back), V(8.95f, top, 13.55f));

            // The sign over the walk near the coast, lettered on both sides, with a blue light on top.
            foreach (float sx in new[] { -1.7f, 1.7f })
            {
                Box("Sign post", rail, V(sx - 0.06f, top, 1.14f), V(sx + 0.06f, top + 3.3f, 1.26f), true);
            }
            Box("Sign board", _board, V(-1.78f, top + 2.45f, 1.16f), V(1.78f, top + 3.25f, 1.24f), false);
            // RailH is 1.1 and ends the light's span here.
            Box("Sign light", _blue, V(-1.1f, top + 3.25f, 1.17f), V(RailH, top + 3.33f, 1.23f), false, false);
            Color sign = new Color(0.95f, 0.95f, 0.93f);
            // The board is lettered on both faces, each just off the board's thickness and facing
            // away from it.
            SwingDam.Text(_root, Name, V(0f, top + 2.95f, 1.15f), Vector3.back, 0.32f, sign, TextAnchor.MiddleCenter);
            SwingDam.Text(_root, Name, V(0f, top + 2.95f, 1.25f), Vector3.forward, 0.32f, sign, TextAnchor.MiddleCenter);
            SwingDam.Text(_root, "TO THE ISLAND PRISON", V(0f, top + 2.62f, 1.15f), Vector3.back, 0.15f, sign, TextAnchor.MiddleCenter);
            SwingDam.Text(_root, "TO THE ISLAND PRISON", V(0f, top + 2.62f, 1.25f), Vector3.forward, 0.15f, sign, TextAnchor.MiddleCenter);

            // A lamp at the back of the head, on the starboard side.
            const float lampX = 8.65f;
            const float lampZ = 10.4f;
            Transform post = SwingPrimitives.Create(_root, "Lamp post", PrimitiveType.Cylinder, rail);
            post.localPosition = V(lampX, top + 2.2f, lampZ);
            post.localScale = V(0.14f, 2.2f, 0.14f);
            post.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Box("Lamp arm", rail, V(lampX - 0.9f, top + 4.3f, lampZ - 0.05f), V(lampX, top + 4.38f, lampZ + 0.05f), false, false);
            Box("Lamp", _lamp, V(lampX - 1.05f, top + 4.15f, lampZ - 0.16f), V(lampX - 0.55f, top + 4.3f, lampZ + 0.16f), false, false);

            Vector2 berth = At(site, 0f, Face + BerthOff);
            Debug.Log("[SWING] police ferry · landing stage built: a " + WalkOut.ToString("0") + " m walk and an "
                + (HeadHalf * 2f).ToString("0") + " m head at " + top.ToString("0.00") + " m "
                + "(" + (top - sea).ToString("0.0") + " over the sea); she lies off its face at (" + berth.x.ToString("0") + ", " + berth.y.ToString("0") + ") m");
        }

        static void Mats()
        {
            if (_board == null)
            {
                _board = SwingLairKit.Std("Police ferry sign", new Color(0.04f, 0.07f, 0.18f), 0.35f, 0f);
            }
            if (_fender == null)
            {
                _fender = SwingLairKit.Std("Police ferry fender", new Color(0.05f, 0.05f, 0.055f), 0.15f, 0f);
            }
            if (_lamp == null)
            {
                _lamp = SwingLairKit.Lit("Police ferry lamp", new Color(1f, 0.75f, 0.45f), new Color(2.4f, 1.4f, 0.6f), 0.3f);
            }
            if (_blue == null)
            {
                _blue = SwingLairKit.Glow("Police ferry blue", new Color(0.25f, 0.5f, 1f) * 4f);
            }
        }

        static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

        /// <summary>A box between two corners in the stage's own metres, optionally with a
        /// collider and optionally without shadows.</summary>
        static Transform Box(string name, Material m, Vector3 a, Vector3 b, bool solid, bool shadows = true)
        {
            Vector3 min = Vector3.Min(a, b);
            Vector3 max = Vector3.Max(a, b);
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            if (!shadows)
            {
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            go.transform.localPosition = (min + max) * 0.5f;
            go.transform.localScale = max - min;
            if (solid)
            {
                go.AddComponent<BoxCollider>();
            }
            return go.transform;
        }

        /// <summary>A sea pile spanning from the sea bed (5 m below the surface) up to the
        /// underside of the deck.</summary>
        /// <param name="sea">The sea surface level.</param>
        /// <param name="under">The underside of the deck.</param>
        static void Pile(Material m, float x, float z, float sea, float under)
        {
            // The sea bed is fixed at 5 below the surface, so every pile is under - sea + 5 long;
            // with the promenade at 0 that is 0.025 - 0.4 + 2.07 + 5, about 6.7.
            float bed = sea - 5f;
            float run = under - bed;
            Transform p = SwingPrimitives.Create(_root, "Pile", PrimitiveType.Cylinder, m);
            p.localPosition = V(x, bed + run * 0.5f, z);
            // The Unity cylinder is 2 units tall at scale 1, hence the half-run scale.
            p.localScale = V(0.45f, run * 0.5f, 0.45f);
            p.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>A line of posts with a top rail and a mid rail, and one invisible wall
        /// collider along it.</summary>
        static void Rail(Material m, Vector3 a, Vector3 b)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.1f)
            {
                return;
            }
            // Posts stand at most 1.85 apart, for example 10.05 / 1.85 gives 6 spans and 7 posts.
            int spans = Mathf.Max(1, Mathf.CeilToInt(len / 1.85f));
            for (int i = 0; i <= spans; i++)
            {
                Vector3 p = a + d * (i / (float)spans);
                Box("Rail post", m, p + V(-0.03f, 0f, -0.03f), p + V(0.03f, RailH, 0.03f), false, false);
            }
            Bar(m, a + Vector3.up * RailH, b + Vector3.up * RailH, 0.06f);
            Bar(m, a + Vector3.up * 0.55f, b + Vector3.up * 0.55f, 0.04f);
            // One collider spans the whole rail, with the 0.04 overlap closing corner gaps, and it
            // sits on the Ignore Raycast layer.
            var wall = new GameObject("Rail collider") { layer = 2 };   // Ignore Raycast
            wall.transform.SetParent(_root, false);
            wall.transform.localPosition = (a + b) * 0.5f + Vector3.up * 0.55f;
            wall.transform.localRotation = Quaternion.LookRotation(d / len, Vector3.up);
            wall.AddComponent<BoxCollider>().size = new Vector3(0.12f, 1.16f, len + 0.04f);
        }

        /// <summary>One horizontal bar between two endpoints (no collider — see Rail).</summary>
        static void Bar(Material m, Vector3 a, Vector3 b, float w)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.01f)
            {
                return;
            }
            var go = new GameObject("Rail bar", typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.localPosition = (a + b) * 0.5f;
            go.transform.localRotation = Quaternion.LookRotation(d / len, Vector3.up);
            go.transform.localScale = new Vector3(w, w, len);
        }

        // The measured site on the coast.
        struct Site
        {
            public bool ok;
            public Vector2 q;    // the coast point the walk starts from
            public Vector2 t;    // along the coast, across the walk
            public Vector2 n;    // seaward, along the walk
            public float slid;   // metres moved along the coast from the rock's nearest
        }
    }
}
