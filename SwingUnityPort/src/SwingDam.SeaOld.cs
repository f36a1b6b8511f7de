/*
 * Builds the underwater scene once and leaves it switched off. SeaOld makes the shared materials,
 * parents a new root under _root, then adds the cavern walls, backdrop screens, sand grid, rocks,
 * kelp, surface strips and hull, and calls the other sea builders. All placement derives from the
 * CavernOld outline: InCavernOld runs a crossing test, the distance helpers find the nearest
 * outline segment, SandYOld shapes the sand, and NearRouteOld marks the zones kept clear.
 * SeaGlobalsOld pushes shader globals that shift toward night with SwingTimeOfDay.LampNight. One
 * seeded System.Random is passed through rocks, KelpOld and RaysOld in turn, so reordering those
 * calls moves everything placed after the change.
 */
namespace Swing.UnityPort
{
    using System.Collections.Generic;
    using UnityEngine;
    /// <summary>
    /// The original sea: a cavern of rock walls round a rippled sand bed, with rock stacks, kelp,
    /// backdrop screens, an open water surface and the yacht's hull seen from below.
    /// </summary>
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// _seaRockOld serves as the built flag. Once it is set, later calls return at once and
        /// reuse the existing materials.
        /// </summary>
        private static void SeaMaterialsOld()
        {
            if (_seaRockOld != null) return;
            _seaGlowWhiteOld = OwnOld(Emissive("DamSeaLamp (original)", new Color(0.75f, 0.9f, 1f) * 2.6f));
            // The texture fields are called for before any material reads them, so these first
            // steps must keep their order.
            SeaTexturesOld();
            _seaRockOld = TerMatOld("DamSeaRock", _rockTexOld, new Color(0.9f, 0.92f, 0.95f), 3.2f, 1f, 0f);
            _seaSandOld = TerMatOld("DamSeaSand", _sandTexOld, new Color(1f, 0.98f, 0.92f), 2.6f, 1.25f, 0f);
            _seaConcreteOld = TerMatOld("DamSeaConcrete", _concTex, new Color(LightBeamEnd, 0.66f, 0.68f), 2.4f, 0.9f, 0f);
            _seaSteelOld = TerMatOld("DamSeaSteel", _concTex, new Color(0.18f, 0.2f, SchBaitLen), 2.4f, 0.5f, 0f);
            _seaDarkOld = TerMatOld("DamSeaHull", Texture2D.whiteTexture, new Color(0.02f, 0.025f, 0.03f), 8f, 0f, 0f);
            _seaKelpMatOld = OwnOld(new Material(Shader.Find("Swing/SeaOldKelp")) { name = "DamSeaKelp (original)", mainTexture = _kelpTexOld });
            _seaKelpMatOld.SetFloat("_Cutoff", 0.42f);
            _seaSurfaceMatOld = OwnOld(new Material(Shader.Find("Swing/SeaOldSurface")) { name = "DamSeaSurface (original)" });
            _seaSurfaceMatOld.SetTexture("_NoiseTex", _noiseTexOld);
            _seaRaysMatOld = OwnOld(new Material(Shader.Find("Swing/SeaOldRays")) { name = "DamSeaRays (original)" });
            _seaRaysMatOld.SetTexture("_NoiseTex", _noiseTexOld);
            _seaGlassOld = OwnOld(new Material(Shader.Find("Swing/SeaOldGlass")) { name = "DamSeaGlass (original)" });
            _seaGlassOld.SetTexture("_StreakTex", _streakTexOld); _seaGlassOld.SetTexture("_DropTex", _dropTexOld);
            // Makes one material per backdrop screen. For k = 0, 1, 2, _Far is 0.18, 0.45 and
            // 0.72, and the texture offsets are 0, 0.37 and 0.74, so the three silhouettes do not
            // line up.
            for (int k = 0; k < 3; k++)
            {
                Material bm = OwnOld(new Material(Shader.Find("Swing/SeaOldBackdrop"))
                { name = "DamSeaBackdrop" + k + " (original)", mainTexture = _silTexOld });
                bm.SetColor("_Color", new Color(0.03f, 0.09f, SchAnthiasLen)); bm.SetFloat("_Far", 0.18f + k * 0.27f);
                bm.SetTextureOffset("_MainTex", new Vector2(k * 0.37f, 0f));
                _seaBackdropOld[k] = bm;
            }
        }
        private static void SeaGlobalsOld()
        {
            // The night factor is clamped to 0..1. The fog and deep colours move only 42% of the
            // way toward their night colours. At nt = 1 the fog colour works out to about (0.071,
            // 0.294, 0.374).
            float nt = Mathf.Clamp01(SwingTimeOfDay.LampNight);
            Shader.SetGlobalFloat("_SeaSurfaceY", -2.0710058f);
            Shader.SetGlobalFloat("_SeaFloorY", SeaBedW);
            // The fog and deep colours darken with the night.
            Shader.SetGlobalFloat("_SeaFogDensity", 0.034f);
            Shader.SetGlobalColor("_SeaFogColor", Color.Lerp(new Color(0.10f, 0.42f, 0.50f), new Color(0.03f, 0.12f, 0.20f), nt * 0.42f));
            Shader.SetGlobalColor("_SeaDeepColor", Color.Lerp(new Color(0.010f, PitHeight, 0.130f), new Color(0.004f, 0.020f, 0.050f), nt * 0.42f));
            Shader.SetGlobalColor("_SeaLightColor", Color.Lerp(new Color(1f, SndBedTube, 1.12f), new Color(0.24f, 0.36f, 0.6f), nt * ShaftT));
            Shader.SetGlobalTexture("_SeaCausticTex", _causticTexOld);
            Shader.SetGlobalFloat("_SeaCausticScale", 0.085f);
            // Caustic strength falls from 0.95 by day to 0.6 at full night.
            Shader.SetGlobalFloat("_SeaCausticStrength", Mathf.Lerp(0.95f, 0.6f, nt));
            Shader.SetGlobalFloat("_SeaCausticSpeed", 0.55f);
        }
        private static void SeaOld()
        {
            // The start time feeds the build duration printed in the closing log line.
            float t0 = Time.realtimeSinceStartup;
            SeaMaterialsOld();
            _seaOld = new GameObject("Made sea (original)~nomerge").transform;
            _seaOld.SetParent(_root, false);
            _seaOld.gameObject.AddComponent<SeaGuardOld>();
            Transform sg = _seaOld;

            // ── the cavern: multi-ring walls of rock ──
            float Y0 = SeaL, Y1 = SeaBedL;
            // The fixed seed gives the same rock, kelp and ray layout on every build, as long as
            // the draws happen in the same order.
            System.Random rng = new System.Random(24229);
            MeshB cb = new MeshB();
            // Densifies the outline so each edge is split into pieces of about 3 m, with at least
            // one piece per edge. A 10 m edge gives SP = 3, with points at 0, 1/3 and 2/3; its end
            // point is added by the next edge, and the modulo closes the loop.
            int n0 = CavernOld.Length;
            List<Vector2> dense = new List<Vector2>();
            for (int i = 0; i < n0; i++)
            {
                Vector2 a = CavernOld[i], b = CavernOld[(i + 1) % n0];
                int SP = Mathf.Max(1, Mathf.RoundToInt(Vector2.Distance(a, b) / 3f));
                for (int k = 0; k < SP; k++) dense.Add(Vector2.Lerp(a, b, k / (float)SP));
            }
            int n = dense.Count;
            // The plain average of the dense points. It serves as the inward reference for wall
            // normals and screen insets.
            Vector2 ctr = Vector2.zero; foreach (Vector2 p0 in dense) ctr += p0; ctr /= n;
            int NR = 7;
            Vector3[,] rings = new Vector3[n, NR];
            // Floor rings sit under the bed plane so no floor wedge lifts above the sand.
            for (int i = 0; i < n; i++) for (int k = 0; k < NR; k++)
                {
                    // Ring 0 sits 2.5 m under the bed level and ring 6 sits 0.3 m above the
                    // surface level, with five even steps between them, so the walls run past both
                    // planes.
                    float y = Mathf.Lerp(Y1 - 2.5f, Y0 + 0.3f, k / (float)(NR - 1));
                    Vector2 dirv = dense[i] - ctr; Vector2 dir = dirv.normalized;
                    // Each point is pushed outward from the centre by two noise terms. The bottom
                    // and top rings keep only 30% of this push, so the wall meets the floor and
                    // surface close to the outline.
                    float amp = (Noise(i, k + 7) * 1.6f + Noise(i * 3, k) * 0.8f) * (k == 0 || k == NR - 1 ? 0.3f : 1f);
                    Vector2 p = KeepOffPierShaft(dense[i] + dir * amp);
                    rings[i, k] = new Vector3(p.x, y, p.y);
                }
            for (int i = 0; i < n; i++)
            {
                // The modulo joins the last column back to the first, closing the wall.
                int I1 = (i + 1) % n;
                for (int k = 0; k < NR - 1; k++)
                {
                    Vector3 a1 = rings[i, k], b1 = rings[I1, k], c1 = rings[I1, k + 1], d1 = rings[i, k + 1];
                    // The cross-product normal is flipped whenever it points away from the
                    // horizontal direction to the centre, so the walls face into the cavern
                    // whatever the outline's winding.
                    Vector3 want = new Vector3(ctr.x - (a1.x + b1.x) * 0.5f, 0f, ctr.y - (a1.z + b1.z) * 0.5f).normalized;
                    Vector3 nn = Vector3.Cross(b1 - a1, d1 - a1).normalized;
                    if (Vector3.Dot(nn, want) < 0f) nn = -nn;
                    cb.Quad(a1, b1, c1, d1, nn);
                }
            }
            MeshPiece(sg, "Cavern walls", _seaRockOld, cb.Build("DamSeaWalls"), false);

            // Backdrop screens: three screens stepped inward from the cavern outline, rising from
            // under the floor.
            for (int k2 = 0; k2 < 3; k2++)
            {
                // Screen k2 is inset by YT4R + 2.4·k2 toward the centre. BAMP accumulates the run
                // length along the screen to drive the U coordinate.
                float scale = YT4R + k2 * 2.4f, BAMP = 0f;
                MeshB mb = new MeshB();
                for (int i = 0; i < n; i++)
                {
                    int I1 = (i + 1) % n;
                    Vector2 a1 = dense[i], b1 = dense[I1];
                    Vector2 aa = a1 + (ctr - a1).normalized * scale, bb = b1 + (ctr - b1).normalized * scale;
                    float seg = Vector2.Distance(aa, bb);
                    // the screen shows the open sea only: segments near the route are left out
                    bool blocked = false; for (int k = 0; k <= 4 && !blocked; k++) { Vector2 m = Vector2.Lerp(aa, bb, k / 4f); blocked = NearRouteOld(m.x, m.y, 1.5f); }
                    // A dropped segment still adds its length to BAMP, so the texture on the
                    // segments after a gap stays in step.
                    if (blocked) { BAMP += seg; continue; }
                    // Screens start 1 m under the bed and rise 9 m above it, plus 3 m per screen,
                    // capped 1 m below the surface. For k2 = 2 that is bed + 15 m, unless the cap
                    // is lower.
                    float y0 = Y1 - 1f, y1 = Mathf.Min(Y0 - 1f, Y1 + 9f + k2 * 3f);
                    Vector3 want = new Vector3(ctr.x - (aa.x + bb.x) * 0.5f, 0f, ctr.y - (aa.y + bb.y) * 0.5f).normalized;
                    // Each segment gets four vertices of its own, all with the flat inward normal.
                    // U = BAMP/24 repeats the texture every 24 m, and V runs from 0 at the bottom
                    // to 1 at the top.
                    int p0 = mb.Vert(new Vector3(aa.x, y0, aa.y), want, new Vector2(BAMP / 24f, 0f));
                    int p1 = mb.Vert(new Vector3(bb.x, y0, bb.y), want, new Vector2((BAMP + seg) / 24f, 0f));
                    int p2 = mb.Vert(new Vector3(bb.x, y1, bb.y), want, new Vector2((BAMP + seg) / 24f, 1f));
                    int p3 = mb.Vert(new Vector3(aa.x, y1, aa.y), want, new Vector2(BAMP / 24f, 1f));
                    mb.t.Add(p0); mb.t.Add(p1); mb.t.Add(p2); mb.t.Add(p0); mb.t.Add(p2); mb.t.Add(p3);
                    BAMP += seg;
                }
                MeshPiece(sg, "Sea backdrop " + k2, _seaBackdropOld[k2], mb.Build("DamSeaBackdrop" + k2), false);
            }

            // the sea bed: a grid at 2 m spacing, each vertex at the sand height
            float GXN = -6f, GXP = 75f, GZN = 6f, GZP = 82f, GAP = 2f;
            // The grid spans 81 by 76 m. That gives GRX = ceil(40.5) = 41 and GRZ = 38 cells, so
            // the last column lands at u = 76, and the grid has 42 × 39 = 1638 vertices.
            int GRX = Mathf.CeilToInt((GXP - GXN) / GAP), GRZ = Mathf.CeilToInt((GZP - GZN) / GAP);
            Mesh bed = new Mesh { name = "DamSeaSand" };
            Vector3[] bv = new Vector3[(GRX + 1) * (GRZ + 1)];
            for (int z = 0; z <= GRZ; z++) for (int x = 0; x <= GRX; x++)
                {
                    float u0 = GXN + x * GAP, v0 = GZN + z * GAP;
                    bv[z * (GRX + 1) + x] = new Vector3(u0, SandYOld(u0, v0), v0);
                }
            var bt = new List<int>(GRX * GRZ * 6);
            for (int z = 0; z < GRZ; z++) for (int x = 0; x < GRX; x++)
                {
                    // Vertices are stored in rows, so i2 is the vertex one row further in z. The
                    // order i0, i2, i1 runs clockwise seen from above, which makes the sand face
                    // up.
                    int i0 = z * (GRX + 1) + x, i1 = i0 + 1, i2 = i0 + GRX + 1, i3 = i2 + 1;
                    bt.Add(i0); bt.Add(i2); bt.Add(i1); bt.Add(i1); bt.Add(i2); bt.Add(i3);
                }
            // 16-bit indices reach only 65535, so the format is chosen from the vertex count. This
            // grid fits in 16 bits.
            bed.indexFormat = bv.Length > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            // Normals are recomputed from the ripple heights.
            bed.vertices = bv; bed.SetTriangles(bt, 0); bed.RecalculateNormals(); bed.RecalculateBounds();
            MeshPiece(sg, "Sea bed", _seaSandOld, bed, false);

            // ── rock stacks + boulders, every base set at the sand height at its position ──
            MeshB rocks = new MeshB();
            Mesh[] shapes = new Mesh[4];
            // Four boulder shapes are made from seeds 11015, 11826, 12637 and 13448.
            for (int i = 0; i < 4; i++) shapes[i] = OwnOld(Boulder(11015 + i * 811, false, "DamSeaRockShape" + i));
            // Each call wraps the shared shapes and the one rocks builder in a RockBatch, so all
            // stacks and boulders end up in a single mesh.
            void AddRock(Vector3 rockFoot, Vector3 rockSize, float rockYaw, int rockShape) { var batch = new RockBatch { shapes = shapes, rocks = rocks }; RockAt(rockFoot, rockSize, rockYaw, rockShape, ref batch); }
            Vector2[] heads = new Vector2[]
            {
                V2(4f, FirstLightTo), V2(12f, SndReefEnd0), V2(SndPassNear, 72f), V2(SndReefEnd0, 73f), V2(GapLip, TowerTop), V2(65f, 26f), V2(54f, 13f), V2(12f, MegY1), V2(7f, RampB0),
                V2(RecvV, TowerTop), V2(ShowHushCaseS, 40f), V2(23f, 47f)
            };
            _rockSpotsOld.Clear();
            for (int hi = 0; hi < heads.Length; hi++)
            {
                Vector2 hp = heads[hi];
                // The first nine heads are tall stacks, 7–14 m high and 5–9 m wide. The last three
                // are 3.5–6 m high and 3.5–5 m wide. Each head makes four random draws.
                float height = hi < 9 ? 7f + (float)rng.NextDouble() * 7f : 3.5f + (float)rng.NextDouble() * 2.5f;
                float width = hi < 9 ? 5f + (float)rng.NextDouble() * 4f : 3.5f + (float)rng.NextDouble() * 1.5f;
                AddRock(new Vector3(hp.x, SandYOld(hp.x, hp.y) - 0.6f, hp.y), new Vector3(width, height, width * 0.8f), (float)rng.NextDouble() * 360f, hi);
                // A companion rock sits beside each stack, sized 60%, 55% and 50% of it in width,
                // height and depth.
                AddRock(new Vector3(hp.x + width * ShaftT, SandYOld(hp.x, hp.y) - ShaftT, hp.y - width * 0.3f), new Vector3(width * 0.6f, height * 0.55f, width * 0.5f), (float)rng.NextDouble() * 360f, hi + 1);
                // Records a point 45% of the way up each stack.
                _rockSpotsOld.Add(new Vector3(hp.x, SandYOld(hp.x, hp.y) + height * 0.45f, hp.y));
            }
            // Makes 46 tries. A rejected try still uses up its two position draws, so at most 46
            // boulders are placed.
            for (int k = 0; k < 46; k++)
            {
                float u = Mathf.Lerp(2f, 68f, (float)rng.NextDouble()), v = Mathf.Lerp(12f, RvSleeveFar, (float)rng.NextDouble());
                if (!InCavernOld(u, v, 3f) || NearRouteOld(u, v, 3.5f)) continue;
                float wr = 0.6f + (float)rng.NextDouble() * YT4R;
                // Boulders are sunk 0.2 m into the sand, and their height is FinSink times their
                // width.
                AddRock(new Vector3(u, SandYOld(u, v) - 0.2f, v), new Vector3(wr, wr * FinSink, wr * 0.85f), (float)rng.NextDouble() * 360f, k);
            }
            MeshPiece(sg, "Sea rocks", _seaRockOld, rocks.Build("DamSeaRocks"), false);

            // ── kelp: up to 15 plants round each of four clumps, batched into one mesh ──
            KelpOld(sg, rng);

            // ── the water surface: strips across the bed grid, open round both lift shafts,
            //    facing down ──
            MeshB surf = new MeshB();
            // The breaks are z values: the two grid ends plus each hole's near and far edge.
            // Sorted, each pair of neighbours bounds one strip.
            List<float> breaks = new List<float> { GZN, GZP };
            float holeR = 2.36f;
            // Each hole is a square 4.72 m on a side, centred on a lift shaft.
            Vector4[] holes = new Vector4[] { new Vector4(PierU - holeR, LiftAV - holeR, PierU + holeR, LiftAV + holeR), new Vector4(LiftBU - holeR, LiftBV - holeR, LiftBU + holeR, LiftBV + holeR) };
            foreach (Vector4 hh in holes) { breaks.Add(hh.y); breaks.Add(hh.w); }
            breaks.Sort();
            for (int bi = 0; bi + 1 < breaks.Count; bi++)
            {
                float bmz = breaks[bi], bpz = breaks[bi + 1];
                // Skips strips that are almost empty, such as those made by two breaks that
                // coincide.
                if (bpz - bmz < 0.01f) continue;
                // A hole cuts its x range out of a strip only when it covers the strip's whole z
                // range, allowing 0.005 m of tolerance.
                List<Vector2> pierSpans = new List<Vector2>(); foreach (Vector4 hh in holes) if (hh.y <= bmz + 0.005f && hh.w >= bpz - 0.005f) pierSpans.Add(new Vector2(hh.x, hh.z));
                foreach (Vector2 ss in Subtract(GXN, GXP, pierSpans)) surf.Quad(new Vector3(ss.x, Y0, bmz), new Vector3(ss.y, Y0, bmz), new Vector3(ss.y, Y0, bpz), new Vector3(ss.x, Y0, bpz), Vector3.down);
            }
            MeshPiece(sg, "Sea surface", _seaSurfaceMatOld, surf.Build("DamSeaSurface"), false);

            MakoHullOld(sg);

            RaysOld(sg, rng); SnowOld(sg);
            // Four bubble sources, each set 0.3 m above the sand under it.
            foreach (Vector3 bp in new Vector3[] { V3(12f, 0f, SndReefEnd0), V3(ShowHushCaseS, 0f, 40f), V3(SndPassNear, 0f, 13f), V3(MegU0, 0f, 27f) })
                BubblesOld(sg, new Vector3(bp.x, SandYOld(bp.x, bp.z) + 0.3f, bp.z));
            TankLampsOld(sg);
            SeaLifeOld();
            ThudBubblesOld(sg);
            // built switched off
            _seaOld.gameObject.SetActive(false); _seaOnOld = false;
            // Reads counts set by the builders above, so it must stay after them.
            Debug.Log("[SWING] dam · sea (original) · built in " + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms: a cavern " + Bounds2(CavernOld) + " in the island's rock, " + 19.928993f.ToString("0") + " m deep to its sand; " + heads.Length + " rock stacks and their boulders, " + _kelpCountOld + " kelp, 3 backdrop screens, " + _raysMadeOld + " shafts of light (none through the hall or the tube), the surface open round both lift shafts, the yacht's hull on the surface; " + _tankLampsOld + " flood heads along the hall and the tube; swimming: " + _baitOld.count + " baitfish and " + _fusilierOld.count + " fusiliers in " + (_shoalsOld.Count - 2) + " schools on the glass, " + _jackOld.count + " jacks, " + _grouperOld.count + " groupers and " + _wrasseOld.count + " wrasse at arm's length, " + _mantaOld.count + " mantas, " + _rayOld.count + " stingrays on the glass, " + _jellyOld.count + " jellyfish, " + 6 + " sharks (instancing " + (SystemInfo.supportsInstancing ? "on: nine draws" : "off: one draw each, the schools cut to a third") + ")");
        }

        /// <summary>Sand height: the bed level plus three sine ripples, raised toward the cavern
        /// wall and lowered along the route.</summary>
        private static float SandYOld(float u, float v)
        {
            // Three crossed sine ripples with amplitudes FinSink, 0.45 and 0.25.
            float y = SeaBedL + FinSink * Mathf.Sin(u * 0.21f + v * 0.13f) + 0.45f * Mathf.Sin(u * PitHeight - v * 0.19f + 1.3f) + 0.25f * Mathf.Sin(u * 0.53f + v * 0.41f);
            float ed = DistToCavernEdgeOld(u, v);
            // Raises the sand by up to 5 m at the wall, easing to 0 at 9 m inside. At 4.5 m inside
            // the rise is 2.5 m. Points outside clamp to the full 5 m.
            y += 5.0f * Mathf.SmoothStep(1f, 0f, Mathf.Clamp01(ed / 9f));
            // lowered along the route
            if (NearRouteOld(u, v, 5.0f)) y -= 0.8f;
            return y;
        }

        /// <summary>Distance to the cavern wall, signed +inside/-outside, computed over the cavern outline.</summary>
        private static float DistToCavernEdgeOld(float u, float v)
        {
            // Projects the point onto each segment with the parameter clamped to 0..1. The 1e-4
            // floor stops a repeated vertex from dividing by zero.
            float best = float.MaxValue;
            Vector2 p = new Vector2(u, v);
            for (int i = 0; i < CavernOld.Length; i++)
            {
                Vector2 a = CavernOld[i], ab = CavernOld[(i + 1) % CavernOld.Length] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
                best = Mathf.Min(best, Vector2.Distance(p, a + ab * t));
            }
            // The crossing test settles the sign.
            return InCavernOld(u, v, 0f) ? best : -best;
        }

        private static bool InCavernOld(float u, float v, float margin)
        {
            // Even-odd test: each outline edge crossing the horizontal line through v, to the
            // right of u, flips inside. The division only runs when a.y and b.y differ.
            bool inside = false;
            for (int i = 0, j = CavernOld.Length - 1; i < CavernOld.Length; j = i++)
            {
                Vector2 a = CavernOld[i], b = CavernOld[j];
                if ((a.y > v) != (b.y > v) && u < (b.x - a.x) * (v - a.y) / (b.y - a.y) + a.x) inside = !inside;
            }
            if (!inside || margin <= 0f) return inside;
            // With a margin, the point must also lie at least that far from the wall. The unsigned
            // distance is used, so a second crossing test is not run.
            return DistToCavernEdgeRawOld(u, v) >= margin;
        }
        private static float DistToCavernEdgeRawOld(float u, float v)
        {
            float best = float.MaxValue;
            Vector2 p = new Vector2(u, v);
            for (int i = 0; i < CavernOld.Length; i++)
            {
                Vector2 a = CavernOld[i], ab = CavernOld[(i + 1) % CavernOld.Length] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
                best = Mathf.Min(best, Vector2.Distance(p, a + ab * t));
            }
            return best;
        }


        private static bool NearRouteOld(float u, float v, float margin)
        {
            // Three kept-clear zones, each widened by the margin. The first is a strip along PierU
            // with a half-width of 4.8 m plus the margin; at a margin of 1.5 that is 6.3 m.
            if (Mathf.Abs(u - PierU) < 4.8f + margin && v > SndPassNear - margin && v < 79.2f + margin) return true;
            float dx = u - TubeCU, dz = v - 31f, rr = Mathf.Sqrt(dx * dx + dz * dz);
            // The second is a band of half-width ShaftIn plus the margin around a 13 m circle
            // centred on (TubeCU, 31). It counts only where dz is under 1 plus the margin.
            if (dz < 1f + margin && Mathf.Abs(rr - 13f) < ShaftIn + margin) return true;
            if (Mathf.Abs(u - LiftBU) < 2.9f + margin && v > 31f - margin && v < 37.5f + margin)
                return true;
            return false;
        }

        /// <summary>Kelp: crossed pairs of blades round four clumps in one mesh; the second UV set
        /// carries height and phase for the sway.</summary>
        private static void KelpOld(Transform g, System.Random rng)
        {
            // The count is reset, since it only tallies plants actually made here.
            var VT = new List<Vector3>(4096); var NT = new List<Vector3>(4096); var U0 = new List<Vector2>(4096); var U1 = new List<Vector2>(4096); var IT = new List<int>(8192); _kelpCountOld = 0;
            Vector2[] clumps = new Vector2[] { V2(8f, 50f), V2(63f, 60f), V2(60f, ST1), V2(9f, RampB0) };
            foreach (Vector2 c in clumps)
                for (int k = 0; k < 15; k++)
                {
                    // Four clumps × 15 tries gives up to 60 plants, each scattered within ±6 m of
                    // its clump. Rejected tries still make their two draws.
                    float u = c.x + ((float)rng.NextDouble() - 0.5f) * 12f, v = c.y + ((float)rng.NextDouble() - 0.5f) * 12f;
                    if (!InCavernOld(u, v, 2.0f)) continue;
                    if (NearRouteOld(u, v, 2.5f)) continue;
                    // The base sits 0.2 m into the sand. Height is a random 6–15 m, but never more
                    // than the room up to -8.452662. The phase runs from 0 to 2π.
                    float by = SandYOld(u, v) - 0.2f, H = Mathf.Min(-8.452662f - by, 6f + (float)rng.NextDouble() * 9f), phase = (float)rng.NextDouble() * 6.28f;
                    float ang = (float)rng.NextDouble() * Mathf.PI;
                    // Two blades at right angles; n1 is each blade's face normal.
                    Vector3 u1 = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)), v1 = Vector3.Cross(Vector3.up, u1);
                    for (int sx = 0; sx < 2; sx++)
                    {
                        Vector3 d1 = sx == 0 ? u1 : v1, n1 = sx == 0 ? v1 : -u1;
                        int bse = VT.Count;
                        for (int s = 0; s <= 14; s++)
                        {
                            // Makes 15 rows of two vertices. UV0.y = t·H/1.6 repeats the texture
                            // every 1.6 m of height, and UV1 carries the (t, phase) pair described
                            // in the summary.
                            float t = s / MegY1;
                            // The width bulge peaks where t·1.2 = 0.5 (t ≈ 0.42) and is gone from
                            // t ≈ 0.83. Each row then gets a random width factor of 0.85–1.15.
                            float half = 0.5f * (ShaftT + 0.9f * Mathf.Sin(Mathf.Clamp01(t * 1.2f) * Mathf.PI)) * (0.85f + 0.3f * (float)rng.NextDouble());
                            // The blade centre wanders by up to 0.3·t, so the base stays put.
                            Vector3 ce = new Vector3(u, by + H * t, v) + new Vector3(Mathf.Sin(t * 3f + phase) * 0.3f, 0f, Mathf.Cos(t * 2.3f + phase) * 0.3f) * t;
                            VT.Add(ce - d1 * half); NT.Add(n1); U0.Add(new Vector2(0f, t * H / 1.6f)); U1.Add(new Vector2(t, phase));
                            VT.Add(ce + d1 * half); NT.Add(n1); U0.Add(new Vector2(1f, t * H / 1.6f)); U1.Add(new Vector2(t, phase));
                        }
                        // Makes 14 quads per blade, each from two triangles over neighbouring
                        // rows.
                        for (int s = 0; s < 14; s++) { int o = bse + s * 2; IT.Add(o); IT.Add(o + 2); IT.Add(o + 1); IT.Add(o + 1); IT.Add(o + 2); IT.Add(o + 3); }
                    }
                    _kelpCountOld++;
                }
            Mesh km = new Mesh { name = "DamSeaKelp" }; km.SetVertices(VT); km.SetNormals(NT); km.SetUVs(0, U0); km.SetUVs(1, U1); km.SetTriangles(IT, 0); km.RecalculateBounds();
            // Expand adds 4 m to the size, 2 m per side, so the bounds still cover the blades when
            // they sway.
            Bounds bnd = km.bounds; bnd.Expand(4f); km.bounds = bnd;
            MeshPiece(g, "Kelp", _seaKelpMatOld, km, false);
        }

        /// <summary>The yacht's hull seen from below: 21 five-point sections along its length joined
        /// by quads, plus four prisms at each of two side positions toward the stern.</summary>
        private static void MakoHullOld(Transform g)
        {
            MeshB hullSea = new MeshB();
            Vector3[][] ss = new Vector3[(21)][];
            for (int j = 0; j <= 20; j++)
            {
                // Sections run from -MakoL/2 to +MakoL/2. Half-width grows from 0.86 to 1 times
                // RecvIn over the first 75% of the length, then tapers to 0.05 times RecvIn with a
                // 1.6 power. Depth stays at 2.2 until 85% of the length, then falls to 0.55.
                float t01 = j / 20f, thickness = RecvIn * (t01 < 0.75f ? Mathf.Lerp(0.86f, 1f, t01 / 0.75f) : Mathf.Lerp(1f, 0.05f, Mathf.Pow((t01 - 0.75f) / 0.25f, 1.6f))), halfHeight = 2.2f * (t01 < 0.85f ? 1f : Mathf.Lerp(1f, 0.25f, (t01 - 0.85f) / 0.15f)), zz = (t01 - 0.5f) * MakoL;
                // The five points are two at the deck line, two at 55% depth, and the keel.
                ss[j] = new Vector3[] { new Vector3(-thickness, 0f, zz), new Vector3(-thickness * 0.8f, -halfHeight * 0.55f, zz), new Vector3(0f, -halfHeight, zz), new Vector3(thickness * 0.8f, -halfHeight * 0.55f, zz), new Vector3(thickness, 0f, zz) };
            }
            for (int j = 0; j < 20; j++) for (int q = 0; q < 4; q++)
                {
                    Vector3 p0 = ss[j][q], p1 = ss[j][q + 1], p2 = ss[j + 1][q + 1], p3 = ss[j + 1][q];
                    Vector3 nn = Vector3.Cross(p1 - p0, p3 - p0).normalized;
                    // Normals are flipped to point away from a line along the hull at y = -0.88,
                    // so the skin faces outward.
                    if (Vector3.Dot(nn, (p0 + p1) * 0.5f - new Vector3(0f, -0.88000005f, p0.z)) < 0f) nn = -nn;
                    hullSea.Quad(p0, p1, p2, p3, nn);
                }
            float[] colX = { -1.4f, YColRank };
            foreach (float cx in colX)
            {
                Prism(hullSea, new Vector3(cx, -1.98f, -7.6f), new Vector3(cx, -2.31f, -16.72f), 0.09f);
                Prism(hullSea, new Vector3(cx - 0.6f, -2.31f, -17.1f), new Vector3(cx + 0.6f, -2.31f, -17.1f), 0.08f);
                Prism(hullSea, new Vector3(cx, -2.9099998f, -17.1f), new Vector3(cx, -1.7099999f, -17.1f), 0.08f);
                Prism(hullSea, new Vector3(cx, -1.32f, -17.86f), new Vector3(cx, -2.64f, -18.24f), 0.18f);
            }
            Mesh hm = hullSea.Build("DamSeaMako");
            Transform hullInSea = MeshPiece(g, "MAKO (hull on the surface)~nomerge", _seaDarkOld, hm, false);
            // The -90° yaw lays the hull's length, its local z, along world x.
            hullInSea.localPosition = new Vector3(PierU, -6.9326625f, 61f); hullInSea.localRotation = Quaternion.Euler(0f, -90f, 0f);
            _makoOld = hullInSea;
        }
    }
}
