/*
 * Builds the underwater cavern under _root and then leaves it switched off. It samples the Cavern
 * outline into noisy wall rings, a height-sampled sand bed, and a downward-facing surface sheet
 * with square gaps around two lift shafts. It then adds a boat hull and two bubble columns, and
 * runs the remaining sea builders in a fixed order. The later builders are wrapped so that one
 * failing does not stop the rest. Afterwards every checkable mesh under _sea is tested for
 * vertices in dry space, and the result is logged. The geometry helpers give a signed distance to
 * the outline, an even-odd inside test, sand height, route strips and dry volumes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        private static void Sea()
        {
            // The flag is set before the shader check, so when the shaders are missing the route
            // still counts as built and nothing is made.
            _seaRouteBuilt = true;
            if (!_seaShadersOk) return;
            // Start time for the build duration reported in the final log.
            float t0 = Time.realtimeSinceStartup;
            _sea = new GameObject("Made sea~nomerge").transform;
            _sea.SetParent(_root, false);
            _sea.gameObject.AddComponent<SeaGuard>();
            Transform g = _sea;
            float surfaceY = SeaL;
            float bedYBase = SeaBedL;
            var walls = new MeshB();
            int cn = Cavern.Length;
            var pts = new List<Vector2>();
            // Resamples each outline edge into round(length / 3) points, with at least one. The
            // far end is excluded because the next edge starts there. Example: an edge 10 m long
            // gives 3 points, at t = 0, 1/3 and 2/3, and the modulo closes the loop.
            for (int i = 0; i < cn; i++)
            {
                Vector2 a = Cavern[i], b = Cavern[(i + 1) % cn];
                int steps = Mathf.Max(1, Mathf.RoundToInt(Vector2.Distance(a, b) / 3f));
                for (int s = 0; s < steps; s++) pts.Add(Vector2.Lerp(a, b, (float)s / steps));
            }
            int n = pts.Count;
            // The plain average of the resampled points. Longer edges carry more points, so they
            // pull the centre toward themselves.
            Vector2 centre = Vector2.zero;
            foreach (Vector2 q in pts) centre += q;
            centre /= n;
            // Seven rings per outline point, spread evenly from 2.5 m below SeaBedL to 0.3 m above
            // SeaL, one sixth of that height apart.
            var rings = new Vector3[n, 7];
            for (int i = 0; i < n; i++)
                for (int k = 0; k <= 6; k++)
                {
                    float y = Mathf.Lerp(bedYBase - 2.5f, surfaceY + 0.3f, k / 6f);
                    Vector2 outward = (pts[i] - centre).normalized;
                    float push = Noise(i, k + 7) * 1.6f + Noise(i * 3, k) * 0.8f;
                    // The outward noise push is cut to 30% on the bottom and top rings, so the
                    // wall's ends stay close to the outline.
                    push *= k == 0 || k == 6 ? 0.3f : 1f;
                    Vector2 at = KeepOffPierShaft(pts[i] + outward * push);
                    rings[i, k] = new Vector3(at.x, y, at.y);
                }
            for (int i = 0; i < n; i++)
            {
                // j wraps to 0 so the last column joins the first and the wall has no seam gap.
                int j = (i + 1) % n;
                for (int k = 0; k < 6; k++)
                {
                    Vector3 p00 = rings[i, k], p01 = rings[j, k], p11 = rings[j, k + 1], p10 = rings[i, k + 1];
                    // Horizontal direction from the quad's lower edge toward the centre. The
                    // centre Vector2 holds (x, z), hence centre.y is paired with z.
                    Vector3 inward = new Vector3(centre.x - (p00.x + p01.x) * 0.5f, 0f, centre.y - (p00.z + p01.z) * 0.5f).normalized;
                    Vector3 nrm = Vector3.Cross(p01 - p00, p10 - p00).normalized;
                    // Flips each wall normal to face the cavern's inside, whatever the ring order.
                    if (Vector3.Dot(nrm, inward) < 0f) nrm = -nrm;
                    walls.Quad(p00, p01, p11, p10, nrm);
                }
            }
            Mesh wallMesh = walls.Build("DamSeaWalls");
            {
                var holeColours = new Color[wallMesh.vertexCount];
                // Every wall vertex gets white with alpha 0, while bed vertices carry alpha = 1 -
                // cast, set below.
                for (int c = 0; c < holeColours.Length; c++) holeColours[c] = new Color(1f, 1f, 1f, 0f);
                wallMesh.colors = holeColours;
            }
            MeshPiece(g, "Cavern walls", _seaRock, wallMesh, false, false);
            float bedGridMinX = -6f, bedGridMaxX = 75f, bedGridMinZ = 6f, bedGridMaxZ = 82f;
            var xSamples = new List<float>(96);
            // Unit x steps from -6 to 75; the 1e-3 slack keeps 75 despite float drift, giving 82
            // values.
            for (float x = bedGridMinX; x <= bedGridMaxX + 1e-3f; x += 1f) xSamples.Add(x);
            // Four extra x positions are inserted and then sorted in, so grid columns land exactly
            // on them. That makes 86 samples and 85 columns.
            xSamples.Add(40.65f); xSamples.Add(41.75f); xSamples.Add(48.25f); xSamples.Add(49.35f);
            xSamples.Sort();
            int cols = xSamples.Count - 1;
            // 76 rows of 1 m along z, so the bed has 86 × 77 = 6622 vertices.
            int rows = Mathf.RoundToInt(bedGridMaxZ - bedGridMinZ);
            var bedV = new Vector3[(cols + 1) * (rows + 1)];
            var bedC = new Color[bedV.Length];
            Color sand = new Color(0.93f, 0.89f, 0.78f);
            Color dark = new Color(0.43f, 0.39f, 0.44f);
            for (int i = 0; i <= rows; i++)
                for (int j = 0; j <= cols; j++)
                {
                    float wu = xSamples[j], wv = bedGridMinZ + i;
                    float wy = SeaGround(wu, wv);
                    bedV[i * (cols + 1) + j] = new Vector3(wu, wy, wv);
                    // Darkens from sand toward dark as the ground rises above SandY: sand colour
                    // at 0 m over the sand, fully dark at 0.5 m or more. Ground below the sand
                    // clamps to sand.
                    Color c = Color.Lerp(sand, dark, Mathf.Clamp01((wy - SandY(wu, wv)) / 0.5f));
                    // Cast is 0 at 8 m or more inside the edge and 1 at 2 m or less,
                    // smoothstepped. Outside the outline the distance is negative, which also
                    // clamps to 1.
                    float cast = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(8f, 2f,
                        DistToCavernEdge(wu, wv)));
                    // Below ShowHushHimS along z, a second ramp on x between CastGridU and 8 can
                    // raise cast, and the larger of the two values wins.
                    if (wv < ShowHushHimS) cast = Mathf.Max(cast, Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(CastGridU, 8f, wu)));
                    c.a = 1f - cast;
                    bedC[i * (cols + 1) + j] = c;
                }
            var bedT = new List<int>(cols * rows * 6);
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                {
                    // Rows run along z and columns along x. This winding makes RecalculateNormals
                    // give upward (+y) normals.
                    int v00 = i * (cols + 1) + j, v01 = v00 + 1, v10 = v00 + cols + 1, v11 = v10 + 1;
                    bedT.Add(v00); bedT.Add(v10); bedT.Add(v01);
                    bedT.Add(v01); bedT.Add(v10); bedT.Add(v11);
                }
            var bedMesh = new Mesh { name = "DamSeaBed" };
            // The index format must be set before the vertices go in. With 6622 vertices this
            // picks UInt16.
            bedMesh.indexFormat = bedV.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            bedMesh.vertices = bedV;
            bedMesh.colors = bedC;
            bedMesh.SetTriangles(bedT, 0);
            bedMesh.RecalculateNormals();
            bedMesh.RecalculateBounds();
            MeshPiece(g, "Sea bed", _seaSand, bedMesh, false, false);
            int bedVerts = bedV.Length;
            var surfaceHoles = new List<float>();
            // Cleared before the later builders run in this pass.
            _rockSpots.Clear();
            var surf = new MeshB();
            // Same half-size as the square shafts in DryAt, 2.36 m.
            float rim = 2.36f;
            var holes = new[] {
                            new Vector4(PierU - rim, LiftAV - rim, PierU + rim, LiftAV + rim),
                            new Vector4(LiftBU - rim, LiftBV - rim, LiftBU + rim, LiftBV + rim) };
            // Sorted z breakpoints from the grid ends and each hole's z range split the surface
            // into bands.
            surfaceHoles.Add(bedGridMinZ);
            surfaceHoles.Add(bedGridMaxZ);
            foreach (Vector4 h in holes) { surfaceHoles.Add(h.y); surfaceHoles.Add(h.w); }
            surfaceHoles.Sort();
            for (int b = 0; b + 1 < surfaceHoles.Count; b++)
            {
                float v0 = surfaceHoles[b], v1 = surfaceHoles[b + 1];
                // Skips slivers where two breakpoints nearly coincide.
                if (v1 - v0 < 0.01f) continue;
                var belt = new List<Vector2>();
                // A hole cuts a band only if it spans the whole band, within 0.005 of its ends.
                // Example: a band inside LiftAV ± 2.36 loses a 4.72 m gap in x around PierU.
                foreach (Vector4 h in holes) if (h.y <= v0 + 0.005f && h.w >= v1 - 0.005f) belt.Add(new Vector2(h.x, h.z));
                // Each returned Vector2 is used as (start x, end x) of a span left over after the
                // cuts. Each span becomes one quad at SeaL, facing down toward the viewer below.
                foreach (Vector2 seg in Subtract(bedGridMinX, bedGridMaxX, belt))
                    surf.Quad(new Vector3(seg.x, surfaceY, v0), new Vector3(seg.y, surfaceY, v0),
                              new Vector3(seg.y, surfaceY, v1), new Vector3(seg.x, surfaceY, v1), Vector3.down);
            }
            MeshPiece(g, "Sea surface", _seaSurfaceMat, surf.Build("DamSeaSurface"), false, false);
            MakoHull(g);
            // Bubble feet sit 0.3 m above the ground at two fixed points.
            SeaBubbleAt[0] = new Vector3(53.5f, SeaGround(53.5f, 53f) + 0.3f, 53f);
            SeaBubbleAt[1] = new Vector3(46.5f, SeaGround(46.5f, 20.5f) + 0.3f, 20.5f);
            foreach (Vector3 at in SeaBubbleAt) Bubbles(g, at);
            // _seaBuilding names the stage in progress. SeaLife and ThudBubbles run unguarded, so
            // an exception there ends Sea. Each of the five later builders only logs its exception
            // and lets the next one run.
            _seaBuilding = "life";
            SeaLife();
            ThudBubbles(g);
            _seaBuilding = "reef";
            try { ReefBuild(g); }
            catch (System.Exception e) { Debug.LogException(e); }
            _seaBuilding = "schools";
            try { SchoolsBuild(g); }
            catch (System.Exception e) { Debug.LogException(e); }
            _seaBuilding = "cast";
            try { CastBuild(g); }
            catch (System.Exception e) { Debug.LogException(e); }
            _seaBuilding = "show";
            try { ShowBuild(g); }
            catch (System.Exception e) { Debug.LogException(e); }
            _seaBuilding = "light";
            try { LightBuild(g); }
            catch (System.Exception e) { Debug.LogException(e); }
            // Restored to "life" once the guarded builders are done.
            _seaBuilding = "life";
            int checkedMeshes = 0, checkedVerts = 0, dryAt = 0;
            Transform reefRoot;
            // If no "reef" root is registered, reefRoot stays null and reef meshes are not
            // excluded by the subtree test.
            _seaRoots.TryGetValue("reef", out reefRoot);
            // Includes inactive children. It skips unreadable meshes, the walls, the bed, anything
            // under the reef root and the shared primitive meshes.
            foreach (MeshFilter mf in _sea.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh m = mf.sharedMesh;
                if (m == null || !m.isReadable || m == wallMesh || mf.name == "Sea bed") continue;
                if (reefRoot != null && mf.transform.IsChildOf(reefRoot)) continue;
                if (m == SwingPrimitives.Cube || m == SwingPrimitives.Cylinder || m == SwingPrimitives.Sphere)
                    continue;
                // The surface sheet and the hull pass false as the last argument, and every other
                // mesh passes true. The returned counts are summed into dryAt.
                bool over = mf.name == "Sea surface" || mf.transform == _mako;
                checkedMeshes++; checkedVerts += m.vertexCount;
                dryAt += SeaCheckMeshAt(mf.name, m, mf.transform, !over);
            }
            string say = string.Format(
                "[SWING] dam · sea check: {0} meshes of the made sea (the reef's are in its own line), {1} vertices: {2} in a dry space or a swimmer's lane",
                checkedMeshes, checkedVerts, dryAt);
            // Logged as a warning when any vertex was counted.
            if (dryAt == 0) Debug.Log(say); else Debug.LogWarning(say);
            SeaBuildChecks();
            // The finished sea is left inactive, with _sea and _seaOn agreeing.
            _seaWarmLeft = 3;
            _sea.gameObject.SetActive(false);
            _seaOn = false;
            int kindPieces = 0;
            System.Text.StringBuilder counts = new System.Text.StringBuilder();
            // Totals the kinds' counts and joins them as "count name" pairs separated by commas.
            foreach (Kind kd in _seaKinds) { kindPieces += kd.count; counts.Append(counts.Length > 0 ? ", " : "").Append(kd.count).Append(' ').Append(kd.name); }
            Debug.Log("[SWING] dam · the sea hall's sea: a cavern " + Bounds2(Cavern)
                + string.Format(" in the island's rock, {0:0} m deep to its sand; its walls the water's own colour, its bed one mesh of {1} vertices from the ground function (sand and the reef's shelf), the surface open round both lift shafts, the yacht's hull on the surface, two bubble columns; " + "ten floodlights as numbers in every sea shader, fog counted from the glass; " + "swimming: {2} in {3} kinds, {4} posed (instancing {5}); built in {6:0} ms",
                    19.928993f,
                    bedVerts, counts, _seaKinds.Count, kindPieces, SystemInfo.supportsInstancing ? "on: one draw a kind" : "off: one draw each",
                    (Time.realtimeSinceStartup - t0) * 1000f));
            HybridBuilt();
        }
        private static Vector3 V3(float x, float y, float z)
        {
            return new Vector3(x, y, z);
        }
        private static string Bounds2(Vector2[] p)
        {
            // Needs at least one point, since p[0] seeds the box.
            Vector2 lo = p[0], hi = p[0];
            foreach (Vector2 q in p)
            {
                lo = Vector2.Min(lo, q);
                hi = Vector2.Max(hi, q);
            }
            // Width and depth of the bounding box, rounded to whole metres. Example: points (0, 0)
            // and (10, 4) give "10 x 4 m".
            return string.Format("{0:0} x {1:0} m", hi.x - lo.x, hi.y - lo.y);
        }
        private static float SandY(float u, float v)
        {
            // Three crossing sine ripples on SeaBedL, with amplitudes FinSink, 0.45 and 0.25.
            float y = SeaBedL + FinSink * Mathf.Sin(u * 0.21f + v * 0.13f)
                    + 0.45f * Mathf.Sin(u * 0.07f - v * 0.19f + 1.3f)
                    + 0.25f * Mathf.Sin(u * 0.53f + v * 0.41f);
            float shore = DistToCavernEdge(u, v);
            // Raises the sand near the wall: +5 m at the edge, easing to 0 at 9 m inside. Negative
            // distances outside clamp to the full +5.
            y += 5f * Mathf.SmoothStep(1f, 0f, Mathf.Clamp01(shore / 9f));
            // Within 5 m of a route strip the sand is lowered by 0.8 m.
            if (NearRoute(u, v, 5f)) y -= 0.8f;
            return y;
        }
        private static float DistToCavernEdge(float u, float v)
        {
            float d = float.MaxValue;
            Vector2 p = new Vector2(u, v);
            for (int i = 0; i < Cavern.Length; i++)
            {
                Vector2 a = Cavern[i], b = Cavern[(i + 1) % Cavern.Length] - a;
                // Projects the point onto each edge and clamps to the segment. The 1e-4 floor
                // avoids dividing by zero on repeated vertices. Example: point (12, 3) on edge (0,
                // 0) to (10, 0) clamps to t = 1, distance √13 ≈ 3.6.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, b) / Mathf.Max(1e-4f, b.sqrMagnitude));
                d = Mathf.Min(d, Vector2.Distance(p, a + b * t));
            }
            // Signed: positive inside the outline, negative outside.
            return InCavern(u, v, 0f) ? d : -d;
        }
        private static bool InCavern(float u, float v, float margin)
        {
            bool inside = false;
            // Even-odd test: counts edge crossings of a ray running toward +x, where j trails i.
            for (int i = 0, j = Cavern.Length - 1; i < Cavern.Length; j = i++)
            {
                Vector2 a = Cavern[i], b = Cavern[j];
                if ((a.y > v) != (b.y > v) &&
                    u < (b.x - a.x) * (v - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            // With a positive margin, inside points must also lie at least margin from every edge.
            if (!inside || margin <= 0f) return inside;
            return DistToCavernEdgeRaw(u, v) >= margin;
        }
        private static float DistToCavernEdgeRaw(float u, float v)
        {
            float d = float.MaxValue;
            Vector2 p = new Vector2(u, v);
            for (int i = 0; i < Cavern.Length; i++)
            {
                Vector2 a = Cavern[i], b = Cavern[(i + 1) % Cavern.Length] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, b) / Mathf.Max(1e-4f, b.sqrMagnitude));
                d = Mathf.Min(d, Vector2.Distance(p, a + b * t));
            }
            return d;
        }
        private static bool NearRoute(float u, float v, float margin)
        {
            // Three zones, each widened by margin. First, a strip 4.8 m either side of PierU, from
            // SndPassNear to 79.2 along v.
            if (Mathf.Abs(u - PierU) < 4.8f + margin && v > SndPassNear - margin && v < 79.2f + margin) return true;
            float ug = u - TubeCU, vg = v - 31f, rg = Mathf.Sqrt(ug * ug + vg * vg);
            // Second, a ring 13 m from (TubeCU, 31), ShaftIn wide, kept to vg below 1 + margin.
            if (vg < 1f + margin && Mathf.Abs(rg - 13f) < ShaftIn + margin) return true;
            // Third, a strip 2.9 m either side of LiftBU, from 31 to 37.5 along v.
            if (Mathf.Abs(u - LiftBU) < 2.9f + margin && v > 31f - margin && v < 37.5f + margin) return true;
            return false;
        }
        private static void MakoHull(Transform g)
        {
            var hull = new MeshB();
            Vector3[][] rows = new Vector3[21][];
            // Builds 21 cross-sections along the length, each a five-point profile: two deck edges
            // at y 0, two chines at 55% depth, and the keel.
            for (int i = 0; i <= 20; i++)
            {
                float u = i / 20f;
                // Half-width rises from 0.86 to 1 of RecvIn up to u = 0.75, then tapers with
                // exponent 1.6 to 0.05. Example: u = 0.875 gives 0.5^1.6 ≈ 0.33, so about 0.69 ×
                // RecvIn.
                float hw = RecvIn * (u < 0.75f ? Mathf.Lerp(0.86f, 1f, u / 0.75f)
                                              : Mathf.Lerp(1f, 0.05f, Mathf.Pow((u - 0.75f) / 0.25f, 1.6f)));
                // Depth stays 2.2 m until u = 0.85, then falls to 0.55 m at the end.
                float depth = 2.2f * (u < 0.85f ? 1f : Mathf.Lerp(1f, 0.25f, (u - 0.85f) / 0.15f));
                float z = (u - 0.5f) * MakoL;
                rows[i] = new Vector3[] {
                                new Vector3(-hw, 0f, z), new Vector3(-hw * 0.8f,  -depth * 0.55f, z),
                                new Vector3(0f, -depth, z), new Vector3( hw * 0.8f, -depth * 0.55f, z),
                                new Vector3( hw, 0f, z) };
            }
            for (int i = 0; i < 20; i++)
                for (int k = 0; k < 4; k++)
                {
                    Vector3 a = rows[i][k], b = rows[i][k + 1], c = rows[i + 1][k + 1], d = rows[i + 1][k];
                    Vector3 nrm = Vector3.Cross(b - a, d - a).normalized;
                    // The two points share a z, so this is the vector from (0, -0.88) in the
                    // section's plane to the edge midpoint. Normals are flipped to point away from
                    // that inner point.
                    Vector3 hi = (a + b) * 0.5f - new Vector3(0f, -0.88000005f, a.z);
                    if (Vector3.Dot(nrm, hi) < 0f) nrm = -nrm;
                    hull.Quad(a, b, c, d, nrm);
                }
            // The same four thin prisms are placed at x = -1.4 and at x = YColRank, between the
            // given points and with the given sizes.
            foreach (float x in new[] { -1.4f, YColRank })
            {
                Prism(hull, new Vector3(x, -1.98f, -7.6f), new Vector3(x, -2.31f, -16.72f), 0.09f);
                Prism(hull, new Vector3(x - 0.6f, -2.31f, -17.1f), new Vector3(x + 0.6f, -2.31f, -17.1f), 0.08f);
                Prism(hull, new Vector3(x, -2.9099998f, -17.1f), new Vector3(x, -1.7099999f, -17.1f), 0.08f);
                Prism(hull, new Vector3(x, -1.32f, -17.86f), new Vector3(x, -2.64f, -18.24f), 0.18f);
            }
            Mesh m = hull.Build("DamSeaMako");
            Transform mako = MeshPiece(g, "MAKO (hull on the surface)~nomerge", _seaDark, m, false, false);
            // Turning -90° about y lays the hull's length (+z) along -x.
            mako.localPosition = new Vector3(PierU, -6.9326625f, 61f);
            mako.localRotation = Quaternion.Euler(0f, -90f, 0f);
            // Kept so the sea check treats the hull as lying over the water, like the surface.
            _mako = mako;
        }
        private static bool DryAt(Vector3 l, float m)
        {
            // Box along the pier, widened by m. Below y -18.28 it counts as dry outright; above
            // that, an ellipse 3.65 m wide and 4.95 m tall.
            if (l.z > 30.05f - m && l.z < 74.149994f + m && Mathf.Abs(l.x - PierU) < 3.7f + m && l.y > -19.481657f - m)
            {
                float d = l.y - -18.281656f;
                if (d <= 0f) return true;
                float du = (l.x - PierU) / (3.65f + m), dd = d / (4.9500003f + m);
                if (du * du + dd * dd < 1f) return true;
            }
            float ug = l.x - TubeCU, vg = l.z - 31f, rg = Mathf.Sqrt(ug * ug + vg * vg);
            if (vg < 0.9f + m && Mathf.Abs(rg - 13f) < 1.4499999f + m)
            {
                // Angle around the ring, clamped to 0..π. The floor climbs 2.7 m across it;
                // example: π/2 puts the floor at SHFloor + 1.35.
                float ag = Mathf.Clamp(-Mathf.Atan2(vg, ug), 0f, Mathf.PI);
                float fl = SHFloor + 2.7f * ag / Mathf.PI;
                float dh = l.y - (fl + 0.25f);
                // A band from 0.5 m below the floor to 0.25 m above it is dry. Above that, the
                // section is an ellipse of half-width YColRank and height 2.75.
                if (dh <= 0f && l.y > fl - 0.5f - m) return true;
                float du = (rg - 13f) / (YColRank + m), dd = dh / (2.75f + m);
                if (dh > 0f && du * du + dd * dd < 1f) return true;
            }
            // Both lift shafts are squares of half-size 2.36 + m, matching the surface holes.
            float r = 2.36f + m;
            if (Mathf.Abs(l.x - PierU) < r && Mathf.Abs(l.z - LiftAV) < r) return true;
            if (Mathf.Abs(l.x - LiftBU) < r && Mathf.Abs(l.z - LiftBV) < r) return true;
            // Strip beside LiftBU below -12.73, from z 30.88 up to LiftBV.
            if (Mathf.Abs(l.x - LiftBU) < 1.8599999f + m && l.z > 30.88f - m && l.z < LiftBV && l.y < -12.731656f + m) return true;
            return false;
        }
        private static void Bubbles(Transform g, Vector3 foot)
        {
            var go = new GameObject("Bubbles");
            go.transform.SetParent(g, false);
            go.transform.localPosition = foot;
            // LookRotation(up) points local +z upward, so the cone emits straight up.
            go.transform.localRotation = Quaternion.LookRotation(Vector3.up);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first so the modules are configured on an idle system. It plays
            // at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = true; main.maxParticles = 160; main.prewarm = true;
            float climb = (SeaL - foot.y);
            // Lifetime is the climb to SeaL divided by the speed range, so particles last about as
            // long as the rise. Example: a 16 m climb gives 10 to 14.5 s.
            main.startLifetime = new ParticleSystem.MinMaxCurve(climb / 1.6f, climb / 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.1f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.16f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startColor = new Color(0.85f, 0.95f, 1f, 0.6f);
            var em = ps.emission; em.rateOverTime = 7f;
            // Bursts of 6 to 12 particles, with 0 cycles meaning they repeat without end, every
            // 3.7 s.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 6, 12, 0, 3.7f) });
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 6f; sh.radius = 0.25f;
            var noise = ps.noise; noise.enabled = true; noise.strength = 0.35f; noise.frequency = 0.6f;
            var szl = ps.sizeOverLifetime; szl.enabled = true;
            // Particles grow from 0.8 to 1.6 of their start size over their life.
            szl.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.8f, 1f, 1.6f));
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = SeaOwn(new Material(Shader.Find("Sprites/Default")) { name = "DamSeaBubble",
                mainTexture = _bubbleTex, renderQueue = 2950 });
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ps.Play();
        }
    }
}
