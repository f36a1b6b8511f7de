using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The Rock: a concrete pier and the tower on it. Facade skins, weathering, barred windows,
    /// lamps, fences, a guard booth and nameboards, batched by material.
    /// </summary>
    public sealed partial class SwingRock : MonoBehaviour
    {
        /// <summary>The interior-window facade material. Falls back to a plain finish material when the
        /// shader is missing or unsupported.</summary>
        private static Material Facade(string name, int rgb, string finish, float bay, float storey, Vector2 winMin, Vector2 winMax, float seed, float lit, float office, float depth)
        {
            // The shader is looked up once and cached; when it stays missing or unsupported, every
            // facade falls back to the plain finish material.
            if (_facadeShader == null) _facadeShader = Resources.Load<Shader>("SwingFacadeInterior");
            if (_facadeShader == null || !_facadeShader.isSupported) return SwingDam.Tri(name, rgb, finish, FinishTile, 0.9f, 0f);
            Material m = new Material(_facadeShader) { name = name };
            m.SetTexture("_MainTex", SwingApartment.FinishTexture(finish));
            Texture2D normal = SwingApartment.FinishNormal(finish);
            if (normal != null) { m.SetTexture("_BumpMap", normal); SwingSurfaceGrain.Register(m, "_BumpScale", 0.70f, false); }
            else m.SetFloat("_BumpScale", 0f);
            // Colours pass through the city's shared grading, so the Rock's facades match the
            // palette of the other buildings.
            m.SetColor("_Color", SwingCityLook.Unify(Hex(rgb), 0.18f));
            // One finish tile spans FinishTile / bay window cells. For example, with a tile of 4
            // and a bay of 2 the shader repeats two cells across each tile.
            m.SetFloat("_Cells", FinishTile / bay);
            // The tile height is scaled by storey / bay so that each cell is one bay wide and one
            // storey tall. With a tile of 4, a bay of 2 and a storey of 3, the tile is 4 by 6.
            m.SetVector("_TileSize", new Vector4(FinishTile, FinishTile * storey / bay, 0f, 0f));
            m.SetVector("_WinMin", new Vector4(winMin.x, winMin.y, 0f, 0f));
            m.SetVector("_WinMax", new Vector4(winMax.x, winMax.y, 0f, 0f));
            m.SetFloat("_Depth", depth);
            m.SetFloat("_Seed", seed);
            m.SetFloat("_Office", office);
            SwingCityLook.UnifySurface(m, 0.22f);
            SwingCityLook.UnifyGlass(m, lit);
            return m;
        }

        /// <summary>
        /// Every skin is registered in _skins so that FlushSkins can turn it into a mesh. A skin
        /// made outside this method is never flushed.
        /// </summary>
        private static Skin NewSkin(string name, Material m, float bay, float storey)
        {
            Skin s = new Skin(name, m, bay, storey);
            _skins.Add(s);
            return s;
        }

        /// <summary>
        /// The grid origin and the pushed-out plane for one Clad call, as APt and AUv read them.
        /// </summary>
        private struct CladGrid { public bool alongU; public float gridA, gridY, pl; }

        /// <summary>One vertical sheet of skin along an axis, with an opening cut wherever a door's
        /// interval [d.x..d.y] meets it (d.z is its height above <paramref name="y0"/>).</summary>
        private static void Clad(Skin s, bool alongU, float a0, float a1, float plane, float outN,
            float y0, float y1, float gridA, float gridY, params Vector3[] doors)
        {
            if (s == null) return;
            // The wall ends and both edges of every door become cut points. Clamping keeps a door
            // that overhangs the wall from producing cuts outside it.
            List<float> cut = new List<float>(2 + doors.Length * 2) { a0, a1 };
            for (int i = 0; i < doors.Length; i++) { cut.Add(Mathf.Clamp(doors[i].x, a0, a1)); cut.Add(Mathf.Clamp(doors[i].y, a0, a1)); }
            // Sorting turns the cut points into ordered intervals. Overlapping or duplicate doors
            // only yield zero-width intervals, which the sliver test below drops.
            cut.Sort();
            // The sheet stands 0.02 in front of the wall plane on its outward side.
            var g = new CladGrid { alongU = alongU, gridA = gridA, gridY = gridY, pl = plane + outN * 0.02f };
            Vector3 nm = g.alongU ? new Vector3(0f, 0f, outN) : new Vector3(outN, 0f, 0f);
            for (int i = 0; i + 1 < cut.Count; i++)
            {
                float ia = cut[i], ib = cut[i + 1];
                // Slivers under a centimetre, such as those left by duplicate cut points, are not
                // drawn.
                if (ib - ia < 0.01f) continue;
                float mid = (ia + ib) * 0.5f;
                float yTop = y0;
                for (int d = 0; d < doors.Length; d++)
                    if (mid > doors[d].x && mid < doors[d].y) yTop = Mathf.Max(yTop, y0 + doors[d].z);
                // When a door reaches the top of the wall, nothing is left above it, so no quad is
                // made.
                if (y1 - yTop < 0.01f) continue;
                // corners: min-along,min-y ; min-along,max-y ; max-along,max-y ; max-along,min-y
                s.Quad(APt(ia, yTop, g), APt(ia, y1, g), APt(ib, y1, g), APt(ib, yTop, g), nm,
                       AUv(ia, yTop, g), AUv(ia, y1, g), AUv(ib, y1, g), AUv(ib, yTop, g));
            }
        }

        private static void FlushSkins()
        {
            foreach (Skin s in _skins)
            {
                // Skins that received no quads make no mesh and no piece.
                if (s.v.Count == 0) continue;
                Mesh mesh = new Mesh { name = "RockFacade " + s.name };
                mesh.SetVertices(s.v);
                mesh.SetNormals(s.n);
                mesh.SetUVs(0, s.uv);
                // UV channel 1 is filled with zeros, giving every vertex the same phase in the
                // facade shader.
                List<Vector2> phase = new List<Vector2>(s.v.Count);
                for (int i = 0; i < s.v.Count; i++) phase.Add(Vector2.zero);
                mesh.SetUVs(1, phase);
                mesh.SetTriangles(s.t, 0);
                mesh.RecalculateBounds();
                // Tangents are rebuilt because the facade material may carry a normal map.
                mesh.RecalculateTangents();
                Piece(_root, "Facade, " + s.name, s.m, mesh, false, false);
            }
            // Clearing the list means the next build starts with no skins, and a second flush adds
            // nothing.
            _skins.Clear();
        }

        /// <summary>A stable 0..1 hash of a position and a key.</summary>
        private static float Hash(float a, float b, int k)
        {
            // Positions are rounded to steps of 1/13 before hashing. Points closer than about 0.04
            // therefore hash alike, and a given position always gives the same value.
            int h = (Mathf.RoundToInt(a * 13f) * 73856093) ^ (Mathf.RoundToInt(b * 13f) * 19349663) ^ (k * 83492791);
            // Integer overflow wraps on purpose. Only the low 16 bits are kept and divided by
            // 65535, so the result covers 0..1 inclusive.
            unchecked { h = (h ^ (int)((uint)h >> 13)) * 1540483477; return ((uint)(h ^ (int)((uint)h >> 15)) & 0xffff) / 65535f; }
        }

        /// <summary>Base course, string courses, coping, damp runs and patches for one wall, batched by
        /// material. Whatever falls in the <paramref name="gap"/> span (below gap.z) is left open.</summary>
        private static void Weather(bool alongU, float a0, float a1, float plane, float outN,
            float foot, float top, float baseH, bool coping,
            int seed, Vector3 gap, params float[] courses)
        {
            // A gap with y not above x counts as no gap, and nothing is cut out.
            bool hasGap = gap.y > gap.x;
            void Box(Dictionary<Material, SwingDam.MeshB> into, Material w,
                float s0, float s1, float y0, float y1, float off0, float off1)
            {
                if (s1 - s0 < 0.01f || y1 - y0 < 0.002f) return;
                float p0 = plane + outN * off0, p1 = plane + outN * off1;
                Vector3 a = alongU ? V(s0, y0, p0) : V(p0, y0, s0);
                Vector3 b = alongU ? V(s1, y1, p1) : V(p1, y1, s1);
                Cube(Batch(into, w), a, b);
            }

            void Put(Dictionary<Material, SwingDam.MeshB> into, Material w,
                float s0, float s1, float y0, float y1, float off0, float off1)
            {
                // A box clear of the gap, whether fully above gap.z or wholly to one side of it,
                // is drawn whole. Otherwise it is split into up to three boxes: left of the gap,
                // right of it, and the part above gap.z. The gap span below gap.z is left open.
                if (!hasGap || y0 >= gap.z || s1 <= gap.x || s0 >= gap.y) { Box(into, w, s0, s1, y0, y1, off0, off1); return; }
                Box(into, w, s0, gap.x, y0, Mathf.Min(y1, gap.z), off0, off1);
                Box(into, w, gap.y, s1, y0, Mathf.Min(y1, gap.z), off0, off1);
                if (y1 > gap.z) Box(into, w, s0, s1, gap.z, y1, off0, off1);
            }

            float len = a1 - a0;
            // Walls shorter than DeckY get no weathering at all.
            if (len < DeckY) return;

            // the plinth down to the pier deck, and the splash-wet band above it
            if (baseH > 0f)
            {
                // The plinth runs 0.04 past each end of the wall so that it wraps the corners.
                Put(_trim, _baseCourse, a0 - 0.04f, a1 + 0.04f, foot, foot + baseH, -0.02f, 0.07f);
                Put(_dressB, _splash, a0, a1, foot + baseH, foot + baseH + 0.45f, 0.01f, 0.03f);
            }

            // string courses at the floor lines
            for (int i = 0; i < courses.Length; i++)
                Put(_trim, _sill, a0 - 0.03f, a1 + 0.03f, courses[i] - 0.11f, courses[i] + 0.11f, -0.02f, 0.09f);

            // the parapet coping, cantilevered over the wall's face
            if (coping) Put(_trim, _sill, a0 - 0.05f, a1 + 0.05f, top - 0.14f, top + 0.06f, -0.03f, 0.12f);

            // damp runs off the coping, and patched masses
            int runs = Mathf.Max(1, Mathf.RoundToInt(len / 3.2f));
            // There is at least one run; otherwise one per 3.2 along the wall. For example, a
            // 16-long wall gives 5 candidate runs.
            for (int i = 0; i < runs; i++)
            {
                float h = Hash(a0 + i, plane, seed);
                float h2 = Hash(a0 - i, plane, seed + 1);
                float h3 = Hash(plane + i, a1, seed + 2);
                if (h < 0.3f) continue;                                   // most copings are simply dry
                // Runs are spread evenly across the wall, each jittered within its own slot, and
                // kept BT in from the ends.
                float x = Mathf.Lerp(a0 + BT, a1 - BT, (i + h2) / runs);
                float wdt = 0.25f + 1.1f * h3;
                float yTop = top - 0.16f;
                // A taller wall and larger hashes give longer runs. For example, a 10-high wall
                // with h = h2 = 1 runs 0.8 + 4.5 = 5.3.
                float ext = 0.8f + (top - foot) * 0.45f * h * h2;
                // No stain reaches below the splash band above the plinth.
                Put(_dressB, _stain, x - wdt * 0.5f, x + wdt * 0.5f, Mathf.Max(foot + baseH + BT, yTop - ext), yTop, 0.022f, 0.032f);
                if (h3 > 0.55f)                                            // a feathered lower bead
                    Put(_dressB, _stain, x - wdt * 0.2f, x + wdt * 0.25f, Mathf.Max(foot + baseH + BT, yTop - ext * 1.6f), yTop - ext * 0.5f, 0.022f, 0.032f);
            }
            // This count can be zero. Walls shorter than 7 get no patches.
            int downs = Mathf.RoundToInt(len / 14f);
            for (int i = 0; i < downs; i++)
            {
                float h = Hash(a1 + i, plane, seed + 7);
                float h3 = Hash(a0, plane + i, seed + 9);
                if (h < 0.35f) continue;
                float wdt = 0.9f + 2.2f * h3, det = 0.6f + 1.4f * h;
                float x = Mathf.Lerp(a0 + wdt, a1 - wdt, h3);
                float bot = Mathf.Lerp(foot + baseH + 0.6f, top - det - 0.6f, h);
                // This test is only reached after the hashes are drawn, so skipping a patch does
                // not change the values that later patches get.
                if (top - foot < det + baseH + 1.4f) continue;
                Put(_dressB, _patch, x - wdt * 0.5f, x + wdt * 0.5f, bot, bot + det, 0.02f, 0.035f);
            }
        }

        /// <summary>The bars, head and sill of every window on a wall, on a bay grid, with the odd
        /// stain or rust run below. The first row is skipped where it meets [skip0..skip1].</summary>
        private static void Windows(bool alongU, float a0, float a1, float plane, float outN,
            float gridA, float bay, float y0, float storey, int rows,
            float wx0, float wx1, float wy0, float wy1, float barStep, int seed,
            float skip0 = 1f, float skip1 = 0f)
        {
            void Box(SwingDam.MeshB mb, float s0, float s1, float ya, float yb, float off0, float off1)
            {
                float p0 = plane + outN * off0, p1 = plane + outN * off1;
                Vector3 a = alongU ? V(s0, ya, p0) : V(p0, ya, s0);
                Vector3 b = alongU ? V(s1, yb, p1) : V(p1, yb, s1);
                Cube(mb, a, b);
            }

            SwingDam.MeshB bars = Batch(_trim, _bars);
            SwingDam.MeshB sill = Batch(_trim, _sill);
            // The bay range is padded by one bay at each end so that windows near the ends are
            // considered. Any window within 0.15 of an end is then rejected.
            int i0 = Mathf.FloorToInt((a0 - gridA) / bay) - 1, i1 = Mathf.CeilToInt((a1 - gridA) / bay) + 1;
            for (int i = i0; i <= i1; i++)
            {
                float x0 = gridA + (i + wx0) * bay, x1 = gridA + (i + wx1) * bay;
                if (x0 < a0 + 0.15f || x1 > a1 - 0.15f) continue;
                for (int row = 0; row < rows; row++)
                {
                    // With the default skip0 above skip1, a first-row window is only skipped if it
                    // starts before 0 and ends after 1.
                    if (row == 0 && x1 > skip0 && x0 < skip1) continue;
                    float yT = y0 + (row + wy0) * storey, yB = y0 + (row + wy1) * storey;
                    // Bars are spaced barStep apart, the first sitting half a step in from the
                    // left jamb.
                    for (float x = x0 + barStep * 0.5f; x < x1; x += barStep)
                        Box(bars, x - 0.018f, x + 0.018f, yT - 0.02f, yB + 0.02f, 0.03f, 0.065f);
                    Box(bars, x0, x1, (yT + yB) * 0.5f - 0.02f, (yT + yB) * 0.5f + 0.02f, 0.03f, 0.07f);
                    Box(sill, x0 - 0.12f, x1 + 0.12f, yT - 0.11f, yT, -0.02f, 0.13f);
                    Box(sill, x0 - 0.06f, x1 + 0.06f, yB, yB + 0.10f, -0.02f, 0.06f);
                    // the odd streak off a window's bottom edge
                    float h = Hash(x0, yT, seed), h2 = Hash(yT, x1, seed + 1);
                    // About half the windows get a stain below them, and some get a rust run from
                    // the sill as well.
                    if (h > 0.45f)
                        Box(Batch(_dressB, _stain), x0 + (x1 - x0) * 0.2f * h2, x1 - (x1 - x0) * 0.25f * h,
                            Mathf.Max(y0 + 0.9f, yT - 0.5f - 1.4f * h2), yT - 0.11f, 0.022f, 0.03f);
                    if (h2 > 0.6f)
                        Rust(alongU, Mathf.Lerp(x0, x1, h), plane, outN, yT - 0.11f, DeckY + 0.9f * h, 0.05f);
                }
            }
        }

        /// <summary>A plain precast frame (jambs, head, hood) around an entrance, with an optional
        /// wall lamp above it.</summary>
        private static void Surround(bool alongU, float a0, float a1, float plane, float outN,
            float y0, float h, bool lamp = true)
        {
            // Every part of the surround is batched into the sill material.
            SwingDam.MeshB mb = Batch(_trim, _sill);
            void Box(float s0, float s1, float ya, float yb, float off0, float off1)
            {
                float p0 = plane + outN * off0, p1 = plane + outN * off1;
                Vector3 a = alongU ? V(s0, ya, p0) : V(p0, ya, s0);
                Vector3 b = alongU ? V(s1, yb, p1) : V(p1, yb, s1);
                Cube(mb, a, b);
            }
            // jambs and head
            Box(a0 - 0.38f, a0, y0, y0 + h + 0.35f, -0.02f, 0.10f);
            Box(a1, a1 + 0.38f, y0, y0 + h + 0.35f, -0.02f, 0.10f);
            Box(a0 - 0.38f, a1 + 0.38f, y0 + h, y0 + h + 0.35f, -0.02f, 0.10f);
            // The hood stands 0.75 proud of the wall, well beyond the 0.10 of the jambs.
            Box(a0 - 0.6f, a1 + 0.6f, y0 + h + 0.35f, y0 + h + 0.47f, -0.02f, 0.75f);   // the hood
            if (lamp) WallLamp(alongU, (a0 + a1) * 0.5f, plane, outN, y0 + h + 0.85f);
        }

        /// <summary>A run-off off a seam or a fixing, hanging a little way below it.</summary>
        private static void Rust(bool alongU, float a, float plane, float outN, float y, float run, float w = 0.07f)
        {
            // The run sits between 0.024 and 0.034 off the plane, just in front of the stains at
            // 0.022.
            float p0 = plane + outN * 0.024f, p1 = plane + outN * 0.034f;
            Vector3 lo = alongU ? V(a - w * 0.5f, y - run, p0) : V(p0, y - run, a - w * 0.5f);
            Vector3 hi = alongU ? V(a + w * 0.5f, y, p1) : V(p1, y, a + w * 0.5f);
            Cube(Batch(_dressB, _rust), lo, hi);
        }

        /// <summary>A downpipe and what fed it: the pipe itself held off the wall on spacers, the
        /// head under the outlet, its shoe onto the drain, rust runs under the spacers and a wet
        /// patch at the foot.</summary>
        private static void Drainpipe(bool alongU, float a, float plane, float outN, float foot, float top)
        {
            SwingDam.MeshB pipe = Batch(_dressB, _pipe);
            // Every part of the pipe is placed relative to this plane, 0.12 off the wall. The
            // offsets in At are taken from it.
            float p = plane + outN * 0.12f;   // off the wall, on the spacers
            Vector3 At(float aa, float y, float off)
                => alongU ? V(aa, y, p + outN * off) : V(p + outN * off, y, aa);
            Cube(pipe, At(a - 0.055f, foot + 0.25f, -0.055f), At(a + 0.055f, top - 0.35f, 0.055f));   // down the wall
            Cube(pipe, At(a - 0.11f, top - 0.5f, -0.1f), At(a + 0.11f, top - 0.2f, 0.12f));           // up under the outlet
            Cube(pipe, At(a - 0.06f, foot, -0.06f), At(a + 0.06f, foot + DeckY, 0.20f));              // the shoe onto the drain
            // A spacer is placed every 2 up the pipe, beginning 1.4 above the foot, and each one
            // leaves a rust run of its own.
            for (float y = foot + 1.4f; y < top - 0.8f; y += 2f)
            {
                Cube(pipe, At(a - 0.08f, y - 0.03f, -0.12f), At(a + 0.08f, y + 0.03f, 0.07f));      // spacers
                Rust(alongU, a + 0.05f, plane, outN, y - 0.03f, 0.35f + Hash(a, y, 3) * 0.9f, 0.05f);
            }
            Cube(Batch(_dressB, _stain), At(a - 0.22f, foot, -0.11f), At(a + 0.22f, foot + 0.9f, -0.10f));   // splash-wet at the grate
        }

        /// <summary>A slab of any orientation: a cube scaled to the run, turned along it and centred
        /// between the two points, reaching <paramref name="below"/> under and <paramref name="above"/>
        /// over the line. Without a material it is only a collider.</summary>
        private static Transform TiltBox(Transform parent, string name, Material m, Vector3 a, Vector3 b,
            float width, float below, float above, bool solid, bool shadows)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // Runs shorter than a centimetre make no object and return null.
            if (len < 0.01f) return null;
            // The local z axis lies along the run, so the cube's z scale is the run's length.
            Quaternion rot = Quaternion.LookRotation(d / len, Vector3.up);
            GameObject go = m != null
                ? new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer))
                : new GameObject(name);
            go.transform.SetParent(parent != null ? parent : _root, false);
            go.transform.localRotation = rot;
            // The centre is shifted along the local up axis by half the difference between above
            // and below, so the box spans from below under the line to above over it.
            go.transform.localPosition = (a + b) * 0.5f + rot * Vector3.up * ((above - below) * 0.5f);
            if (m != null)
            {
                go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
                var r = go.GetComponent<MeshRenderer>();
                r.sharedMaterial = m;
                if (!shadows) r.shadowCastingMode = ShadowCastingMode.Off;
                go.transform.localScale = new Vector3(width, above + below, len);
                if (solid) go.AddComponent<BoxCollider>();
                // Only rendered slabs are counted in _made. Collider-only slabs are not.
                _made++;
            }
            else if (solid) go.AddComponent<BoxCollider>().size = new Vector3(width, above + below, len);
            return go.transform;
        }

        /// <summary>A parapet wall between two points: the masonry, its coping, and a stop along its
        /// run.</summary>
        private static void Parapet(Vector3 a, Vector3 b, float h = 0.95f, float t = 0.45f, float down = 1.2f)
        {
            // The masonry reaches down to the depth given by down, below the points, and stops
            // 0.08 short of h to leave room for the coping.
            TiltBox(_root, "Parapet", _rubble, a, b, t, down, h - 0.08f, true, true);
            TiltBox(_root, "Parapet coping", _kerbStone, a + Vector3.up * (h - 0.08f), b + Vector3.up * (h - 0.08f),
                t + 0.08f, 0f, 0.1f, false, false);
            Vector3 lo = Vector3.Min(a, b), hi = Vector3.Max(a, b);
            // The stop is thickened by half the wall across whichever axis the wall runs less
            // along.
            Vector3 o = Mathf.Abs(b.x - a.x) > Mathf.Abs(b.z - a.z) ? V(0f, 0f, t * 0.5f) : V(t * 0.5f, 0f, 0f);
            File(lo - o, hi + o + Vector3.up * h, false);
        }

        /// <summary>Chain-link on posts between two points, with top and bottom rails, a coil of razor
        /// wire over the top, and a stop along its run.</summary>
        private static void Fence(Vector3 a, Vector3 b, float h = 3f)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            if (len < 0.2f) return;
            SwingDam.MeshB cl = Batch(_trim, _chain);
            // The mesh is drawn twice, 0.01 apart with opposite normals, so the chain-link shows
            // from both sides.
            Vector3 side = Vector3.Cross(Vector3.up, d / len) * 0.01f;
            // The batch is shared by other calls, so uvScale is changed for the mesh only and then
            // set back to 1.
            cl.uvScale = 3.3333333f;
            cl.Quad(a + side, b + side, b + side + Vector3.up * h, a + side + Vector3.up * h,
                    Vector3.Cross(d, Vector3.up).normalized);
            cl.Quad(a - side, a - side + Vector3.up * h, b - side + Vector3.up * h, b - side,
                    -Vector3.Cross(d, Vector3.up).normalized);
            cl.uvScale = 1f;

            SwingDam.MeshB posts = Batch(_trim, _steel);
            // There is at least one span; otherwise one span per 3. That gives n + 1 posts, one at
            // each end.
            int n = Mathf.Max(1, Mathf.CeilToInt(len / 3f));
            for (int i = 0; i <= n; i++)
            {
                Vector3 p = a + d * (i / (float)n);
                Cube(posts, p + V(-0.04f, 0f, -0.04f), p + V(0.04f, h + 0.45f, 0.04f));
            }
            Strut(posts, a + Vector3.up * h, b + Vector3.up * h, 0.05f);                 // top rail
            Strut(posts, a + Vector3.up * 0.08f, b + Vector3.up * 0.08f, 0.04f);         // bottom rail

            SwingDam.MeshB wire = Batch(_trim, _wire);
            // There are at least two segments, about one per 0.5 along the fence.
            int seg = Mathf.Max(2, Mathf.RoundToInt(len / 0.5f));
            Vector3 hop = Vector3.Cross(Vector3.up, d / len) * 0.25f;
            Vector3 prev = a + Vector3.up * (h + DeckY) + hop;
            for (int i = 1; i <= seg; i++)
            {
                // Advancing the phase by 2.1 per segment with sin and cos coils the wire around
                // the top rail, 0.25 out in each direction.
                float p = i * 2.1f;
                Vector3 at = a + d * (i / (float)seg) + Vector3.up * (h + DeckY + Mathf.Sin(p) * 0.25f)
                           + hop * Mathf.Cos(p);
                Strut(wire, prev, at, 0.02f);                                            // razor wire
                prev = at;
            }
            Vector3 lo = Vector3.Min(a, b), hi = Vector3.Max(a, b);
            Vector3 o = Mathf.Abs(d.x) > Mathf.Abs(d.z) ? V(0f, 0f, 0.05f) : V(0.05f, 0f, 0f);
            // The stop rises 0.5 above the rail height and is 0.05 thick on each side across the
            // fence.
            Stop("Fence", lo - o, hi + o + Vector3.up * (h + 0.5f), null, true);
        }

        /// <summary>The city's own lamp standard: a column on a flanged base, an arm with a brace, and
        /// the lamp head. Returns the point just under the head.</summary>
        private static Vector3 CityLamp(Vector3 foot, Vector3 armDir, float tall = 7.2f)
        {
            Cyl(_root, "Lamp post", _pole, foot, 0.2f, tall, true, false);
            SwingDam.MeshB pole = Batch(_trim, _pole);
            Cube(pole, foot + V(-0.17f, 0f, -0.17f), foot + V(0.17f, 0.5f, 0.17f));   // the base flange
            Vector3 head = foot + Vector3.up * (tall - 0.1f) + armDir * 1.9f;
            Strut(pole, foot + Vector3.up * (tall - 0.1f), head, 0.08f);
            Strut(pole, foot + Vector3.up * (tall - 0.7f), foot + Vector3.up * (tall - 0.1f) + armDir * 1.0f, 0.04f);
            Cube(pole, head + V(-0.24f, -0.1f, -0.24f), head + V(0.24f, 0.08f, 0.24f));
            Cube(Batch(_trim, _bulb), head + V(-0.17f, -0.24f, -0.17f), head + V(0.17f, -0.1f, 0.17f));
            // The returned point is DeckY below the head's centre.
            return head + Vector3.down * DeckY;
        }

        /// <summary>A wall-mounted lamp beside a doorway: back plate, bracket, housing, a bulb under
        /// it, and a rust run below.</summary>
        private static void WallLamp(bool alongU, float a, float plane, float outN, float y)
        {
            Vector3 At(float aa, float yy, float off)
                => alongU ? V(aa, yy, plane + outN * off) : V(plane + outN * off, yy, aa);
            SwingDam.MeshB m = Batch(_trim, _pole);
            Cube(m, At(a - 0.12f, y - 0.2f, 0f), At(a + 0.12f, y + 0.2f, 0.08f));
            Cube(m, At(a - 0.03f, y + 0.08f, 0.05f), At(a + 0.03f, y + 0.14f, 0.70f));
            Cube(m, At(a - 0.22f, y - 0.02f, 0.55f), At(a + 0.22f, y + 0.10f, 0.95f));
            Cube(Batch(_trim, _bulb), At(a - 0.15f, y - 0.12f, 0.6f), At(a + 0.15f, y - 0.02f, 0.9f));
            Rust(alongU, a, plane, outN, y - 0.2f, 0.9f + Hash(a, y, 5) * 1.4f, 0.07f);
        }

        /// <summary>A guard booth on the deck: a low wall with dark glazing and a head above it on the
        /// closed sides, a doorway on the <paramref name="door"/> side, corner studs, a roof slab with
        /// a lamp, and a stool and counter inside.</summary>
        private static void Booth(float u0, float u1, float v0, float v1, float y, int door)
        {
            // The booth is as tall as JettyHalf.
            const float h = JettyHalf;
            var sides = new (bool a, float s, float dir)[]
                { (true, v0, -1f), (true, v1, 1f), (false, u0, -1f), (false, u1, 1f) };
            for (int i = 0; i < 4; i++)
            {
                var (a, s, dir) = sides[i];
                // The walls are 0.16 thick and always stand on the inner side of the plan edge.
                float inx = s - (dir > 0f ? 0.16f : 0f), out1 = s + (dir < 0f ? 0.16f : 0f);
                // which of the four sides this wall is, matched against the door's
                int outer = a ? (dir > 0f ? 2 : 3) : (dir > 0f ? 0 : 1);
                float lo = a ? u0 : v0, hi = a ? u1 : v1;
                if (outer == door)
                {
                    // the door wall: full height, one doorway in the middle
                    float mid = (lo + hi) * 0.5f;
                    WallRun("Guard booth wall", _towerConc, a, lo, hi, inx, out1, y, y + h,
                        new[] { V(mid - 0.45f, mid + 0.45f, 2.1f) });
                }
                else
                {
                    WallRun("Guard booth wall", _towerConc, a, lo, hi, inx, out1, y, y + 1f, System.Array.Empty<Vector3>());
                    Trim(_glassDark, a ? V(lo + 0.1f, y + 1f, s - 0.03f) : V(s - 0.03f, y + 1f, lo + 0.1f),
                        a ? V(hi - 0.1f, y + 2.05f, s + 0.03f) : V(s + 0.03f, y + 2.05f, hi - 0.1f));
                    // the head over the glazing
                    B(_root, "Guard booth head", _towerConc, a ? V(lo, y + 2.05f, inx) : V(inx, y + 2.05f, lo),
                      a ? V(hi, y + h, out1) : V(out1, y + h, hi), false, true);
                }
            }
            // the corner studs
            foreach (float x in new[] { u0 + 0.08f, u1 - 0.08f })
                foreach (float z in new[] { v0 + 0.08f, v1 - 0.08f })
                    Trim(_steelDark, V(x - 0.06f, y + 1f, z - 0.06f), V(x + 0.06f, y + 2.05f, z + 0.06f));
            // the roof slab with its overhang, its trim, and a lamp on top
            Deck("Guard booth roof", _towerConc, V(u0 - 0.2f, y + h, v0 - 0.2f), V(u1 + 0.2f, y + h + 0.18f, v1 + 0.2f), true);
            // The trim overhangs the roof slab by another 0.05.
            Trim(_sill, V(u0 - 0.25f, y + h + 0.18f, v0 - 0.25f), V(u1 + 0.25f, y + h + 0.26f, v1 + 0.25f));
            Cube(Batch(_trim, _bulb), V((u0 + u1) * 0.5f - 0.12f, y + h + 0.26f, (v0 + v1) * 0.5f - 0.12f),
                V((u0 + u1) * 0.5f + 0.12f, y + h + 0.44f, (v0 + v1) * 0.5f + 0.12f));
            // a stool and a counter
            Dress(_steelDark, V(u0 + 0.3f, y, v0 + 0.3f), V(u0 + 0.75f, y + 0.7f, v0 + 0.75f));
            Dress(_green, V(u0 + 0.2f, y + 1f, v0 + 0.2f), V(u1 - 0.2f, y + 1.06f, v0 + 0.5f));
        }

        /// <summary>A flat metal nameboard: a frame, a face, optional posts down to the ground, and
        /// one or two lines of lettering.</summary>
        private static void NameBoard(Transform parent, Vector3 at, Vector3 facing, float w, float h,
            string line1, float h1, string line2, float h2, Color ink, bool posts)
        {
            // Depending on facing, the corners may come out in either order, so Min and Max put
            // them back in order before boxes are built.
            Vector3 Lo(Vector3 p, Vector3 q) => Vector3.Min(p, q);
            Vector3 Hi(Vector3 p, Vector3 q) => Vector3.Max(p, q);
            Vector3 across = Vector3.Cross(Vector3.up, facing).normalized;
            Vector3 Box(float a, float y, float off) => at + across * a + Vector3.up * y + facing * off;
            Vector3 fl = Box(-w * 0.5f - 0.08f, -h * 0.5f - 0.08f, -0.1f), fh = Box(w * 0.5f + 0.08f, h * 0.5f + 0.08f, 0.05f);
            Trim(_signFrame, Lo(fl, fh), Hi(fl, fh));
            Vector3 bl = Box(-w * 0.5f, -h * 0.5f, 0.05f), bh = Box(w * 0.5f, h * 0.5f, 0.07f);
            Trim(_signFace, Lo(bl, bh), Hi(bl, bh));
            if (posts)
                foreach (float x in new[] { -w * 0.38f, w * 0.38f })
                {
                    // The posts reach from the board down to the ground under at, and a further
                    // DeckY below it.
                    Vector3 sl = Box(x - 0.06f, -h * 0.5f - (at.y - GroundY(at.x, at.z)) - DeckY, -0.16f);
                    Vector3 sh = Box(x + 0.06f, -h * 0.5f, -0.04f);
                    Trim(_signFrame, Lo(sl, sh), Hi(sl, sh));
                }
            // With a second line, the two lines sit gap / 2 above and below the centre, where gap
            // is 0.55 times their summed heights.
            float gap = line2 != null ? (h1 + h2) * 0.55f : 0f;
            SwingDam.Text(parent, line1, Box(0f, line2 != null ? gap * 0.5f : 0f, 0.09f), facing,
                h1, ink, TextAnchor.MiddleCenter);
            if (line2 != null)
                SwingDam.Text(parent, line2, Box(0f, -gap * 0.5f, 0.09f), facing, h2, ink, TextAnchor.MiddleCenter);
        }

        // ---------------------------------------------------------------------------------------

        /// <summary>
        /// Hands the roofs of the two pier buildings to the rooftop pass, once the Rock is built.
        /// A failure is logged and the roofs stay bare.</summary>
        public static void CityRoofs()
        {
            // Nothing is done until the Rock has been built.
            if (!Built) return;
            try
            {
                Roof(22f, PU1, 12f, PV1, 17.25f, 5f);
                Roof(-60f, MU1, MV0, 30f, 18.25f, 6f);
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[SWING] rock · the roofs' gear failed — the roofs stay bare: " + e); }
        }

        /// <summary>One roof over the plan (u0..u1, v0..v1), inset by the wall thickness, at height
        /// <paramref name="top"/> and of depth <paramref name="tall"/>, scaled by <see cref="U"/> for
        /// the rooftop pass.</summary>
        private static void Roof(float u0, float u1, float v0, float v1, float top, float tall)
        {
            // The plan is inset by BT on every side. Min and Max keep the extent positive
            // whichever way W maps the axes.
            Vector3 pa = W(u0 + BT, top, v0 + BT), pb = W(u1 - BT, top, v1 - BT);
            Vector3 lo = Vector3.Min(pa, pb), hi = Vector3.Max(pa, pb);
            // The centre, size and heights are all scaled by U. The stated depth is deepened by 3
            // before scaling.
            SwingRooftops.ForBuilding((lo.x + hi.x) * 0.5f * U,
                                      (lo.z + hi.z) * 0.5f * U,
                                      (hi.x - lo.x) * U, (hi.z - lo.z) * U,
                                      top * U, (tall + 3f) * U);
        }
    }
}
