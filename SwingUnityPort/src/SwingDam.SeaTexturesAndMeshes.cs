/*
 * Builds the procedural textures and meshes for an underwater scene once, and keeps them in static
 * fields. SeaTextures makes a tiling cellular caustic pattern, a layered value-noise texture,
 * sand, light streaks, drop and bubble textures. Most of these come from per-texel callbacks
 * passed to Paint, which use the sine hash Hash01 or a seeded System.Random, so a given seed
 * always yields the same pattern. FishLoft expands a table of body stations plus fin polygons into
 * one mesh, and BaitMesh and GrouperMesh each feed it their own tables. RayMesh and JellyMesh
 * build their shapes directly from parametric grids and ribbons.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        static void SeaTextures()
        {
            // _causticTex alone guards every texture this method assigns, so they are all built
            // together or not at all; clearing only another field will not make it rebuild.
            if (_causticTex != null) return;
            ConcreteTextures();
            // One Random feeds the 49 caustic feature points first and then every Lattice call, so
            // changing the order or count of these draws changes the noise texture too.
            var r = new System.Random(789079);
            var pts = new Vector2[7 * 7];
            for (int i = 0; i < pts.Length; i++) pts[i] = new Vector2((float)r.NextDouble(), (float)r.NextDouble());
            var cp = new Color32[256 * 256];
            for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++)
            {
                // Maps 256 texels onto 7 cells per axis, e.g. x = 128 gives u = 3.5, so cx = 3.
                float u = x / 256f * 7f, v = y / 256f * 7f;
                int cx = Mathf.FloorToInt(u), cy = Mathf.FloorToInt(v);
                float d1 = 9, d2 = 9;
                // Scans the 3×3 block of cells around the texel for the nearest (d1) and
                // second-nearest (d2) feature point; the start value 9 exceeds any distance
                // reachable inside that block (at most about 2.83).
                for (int oy = -1; oy <= 1; oy++) for (int ox = -1; ox <= 1; ox++)
                {
                    int nx = cx + ox, ny = cy + oy;
                    // The ((n % 7) + 7) % 7 wrap maps a neighbour such as cx = 0, ox = -1 to cell
                    // 6, so the pattern tiles seamlessly, while the distance still uses the
                    // unwrapped nx, ny position.
                    var pt = pts[((ny % 7) + 7) % 7 * 7 + ((nx % 7) + 7) % 7];
                    float d = Vector2.Distance(new Vector2(u, v), new Vector2(nx + pt.x, ny + pt.y));
                    if (d < d1) { d2 = d1; d1 = d; } else if (d < d2) d2 = d;
                }
                // d2 - d1 falls to zero on the border between two cells, so bright lines trace the
                // cell edges; SchBaitLen sets how far from the edge brightness reaches zero, and
                // the 3.2 power sharpens the falloff.
                float edge = d2 - d1;
                byte g = (byte)(Mathf.Clamp01(Mathf.Pow(Mathf.Clamp01(1f - edge / SchBaitLen), 3.2f)) * 255);
                cp[y * 256 + x] = new Color32(g, g, g, 255);
            }
            // The fourth and fifth arguments request mipmaps and linear (not sRGB) colour data.
            _causticTex = new Texture2D(256, 256, TextureFormat.RGBA32, true, true) { name = "DamCaustics" };
            _causticTex.wrapMode = TextureWrapMode.Repeat; _causticTex.filterMode = FilterMode.Trilinear;
            _causticTex.SetPixels32(cp); _causticTex.Apply();
            var cnp = new Color32[128 * 128];
            // Three lattices of 8, SchSlots and 32 cells per side, drawn in this order from the
            // same Random.
            var lat0 = Lattice(8); var lat1 = Lattice(SchSlots); var lat2 = Lattice(32);
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                float u = x / 128f, v = y / 128f;
                // Octave weights 0.55 + 0.30 + 0.15 sum to 1, and each Sample interpolates values
                // in [0,1), so h stays in [0,1) before the clamp.
                float h = Sample(lat0, 8, u, v) * 0.55f + Sample(lat1, SchSlots, u, v) * 0.30f + Sample(lat2, 32, u, v) * 0.15f;
                byte g = (byte)(Mathf.Clamp01(h) * 255);
                cnp[y * 128 + x] = new Color32(g, g, g, 255);
            }
            _noiseTex = new Texture2D(128, 128, TextureFormat.RGBA32, true, true) { name = "DamSeaNoise" };
            _noiseTex.wrapMode = TextureWrapMode.Repeat; _noiseTex.filterMode = FilterMode.Trilinear;
            _noiseTex.SetPixels32(cnp); _noiseTex.Apply();
            // the seabed: smooth cream sand with cross-bedding ripples
            _sandTex = Paint(128, 128, (u, v) =>
            {
                // Nine sine bands along v, their phase bent by a sine across u so the ripple lines
                // wave; 6.2832 is 2π.
                float ripple = 0.5f + 0.5f * Mathf.Sin((v * 9f + Mathf.Sin(u * 6.2832f * 2f) * 0.35f) * 6.2832f);
                float grain = Hash01(u * 911f, v * 577f);
                float l = 0.86f + 0.08f * ripple + 0.10f * (grain - 0.5f);
                var c = new Color(0.82f, 0.76f, 0.6f) * l;
                // Texels whose second hash exceeds 0.985, roughly 1.5%, are darkened to 55% as
                // specks.
                if (Hash01(u * 131f + 7f, v * 173f) > 0.985f) c *= 0.55f;
                return c;
            });
            // god-ray beams: thin vertical streaks with flickering intensity
            _streakTex = Paint(64, 256, (u, v) =>
            {
                // Each of the 64 columns gets one seed; only columns with a seed above 0.82 carry
                // a beam, and doubling the sine then subtracting 1 keeps just its peaks, leaving
                // gaps along the beam.
                float seed = Hash01(Mathf.Floor(u * 64f), 9f);
                float inten = seed > 0.82f ? Mathf.Clamp01(Mathf.Sin(v * 6.2832f * (1f + seed * 2f) + seed * 30f) * 2f - 1f) : 0f;
                float a = inten * (0.4f + 0.6f * seed);
                return new Color(a, a, a, 1f);
            }, linear: true);
            // Splits the texture into 24×24 cells with one disc per cell: centre offset 0.2 to 0.8
            // within the cell, radius 0.15 to 0.4, brightness 1 at the centre falling to 0.4 at
            // the rim. Each texel tests only its own cell, so any part of a disc past the cell
            // border is cut off.
            _dropTex = Paint(128, 128, (u, v) =>
            {
                float s = 0;
                float cx = Mathf.Floor(u * 24f), cy = Mathf.Floor(v * 24f);
                float rx = Hash01(cx, cy), ry = Hash01(cx + 31f, cy + 17f), rr = 0.15f + 0.25f * Hash01(cx + 7f, cy + 3f);
                float lu = u * 24f - cx - (0.2f + 0.6f * rx), lv = v * 24f - cy - (0.2f + 0.6f * ry);
                float d = Mathf.Sqrt(lu * lu + lv * lv);
                if (d < rr) s = 1f - d / rr * 0.6f;
                return new Color(s, s, s, 1f);
            }, linear: true);
            // d is 1 at the texture edge; the rim peaks at d = 0.82 and fades to zero 0.16 either
            // side, an off-centre highlight of radius 0.12 sits at (0.36, 0.66), and the interior
            // gets a faint 0.08 fill.
            _bubbleTex = Paint(32, 32, (u, v) =>
            {
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f;
                float ring = Mathf.Clamp01(1f - Mathf.Abs(d - 0.82f) / 0.16f);
                float core = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(u, v), new Vector2(0.36f, 0.66f)) / 0.12f);
                return new Color(1f, 1f, 1f, Mathf.Clamp01(ring * 0.9f + core + (d < 0.8f ? 0.08f : 0f)));
            }, alpha: true);
            // Draws from the captured r, so each call advances the sequence shared with the
            // caustic points.
            float[] Lattice(int cells)
            {
                var p = new float[cells * cells];
                for (int i = 0; i < p.Length; i++) p[i] = (float)r.NextDouble();
                return p;
            }
            // Value noise: bilinear interpolation between lattice values, with indices wrapped
            // modulo cells so u, v over [0,1] tile.
            float Sample(float[] l, int cells, float u, float v)
            {
                float x = u * cells, y = v * cells;
                int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
                float fx = x - ix, fy = y - iy;
                // Smoothstep weights 3f² − 2f³ have zero slope at lattice points, which hides the
                // grid lines.
                fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
                float LatticeAt(int a, int b) => l[((b % cells) + cells) % cells * cells + ((a % cells) + cells) % cells];
                return Mathf.Lerp(Mathf.Lerp(LatticeAt(ix, iy), LatticeAt(ix + 1, iy), fx),
                                  Mathf.Lerp(LatticeAt(ix, iy + 1), LatticeAt(ix + 1, iy + 1), fx), fy);
            }
        }

        /// <summary>
        /// Samples f at texel centres, (x + 0.5) / w, so u and v stay strictly inside (0,1). Alpha
        /// is forced to 1 unless alpha is true, and linear picks linear over sRGB storage. Each
        /// call makes a new Texture2D.
        /// </summary>
        static Texture2D Paint(int w, int h, System.Func<float, float, Color> f, bool alpha = false, bool linear = false)
        {
            var px = new Color[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                var c = f((x + 0.5f) / w, (y + 0.5f) / h);
                if (!alpha) c.a = 1f;
                px[y * w + x] = c;
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, linear);
            tex.wrapMode = TextureWrapMode.Repeat; tex.filterMode = FilterMode.Trilinear; tex.anisoLevel = 2;
            tex.SetPixels(px); tex.Apply();
            return tex;
        }

        /// <summary>
        /// Returns the fractional part of a scaled sine, in [0,1); equal inputs always give equal
        /// output, and integer-spaced inputs give values with no visible pattern.
        /// </summary>
        static float Hash01(float x, float y)
        {
            float s = Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.547f;
            return s - Mathf.Floor(s);
        }

        /// <summary>
        /// Smoothstep-weighted value noise over the integer lattice of Hash01; unlike Sample it
        /// does not wrap, so its domain is unbounded.
        /// </summary>
        static float SmoothNoise(float x, float y)
        {
            int ix = Mathf.FloorToInt(x), iy = Mathf.FloorToInt(y);
            float fx = x - ix, fy = y - iy;
            fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
            return Mathf.Lerp(Mathf.Lerp(Hash01(ix, iy), Hash01(ix + 1, iy), fx),
                              Mathf.Lerp(Hash01(ix, iy + 1), Hash01(ix + 1, iy + 1), fx), fy);
        }

        // a lofted fish: stations (t along the body 0 snout → 1 tail, rx, ry, y) expanded into a ring mesh,
        // capped at nose and tail, with flat fin fans, all in one tint
        static Mesh FishLoft(string name, float L, float[,] st, int ring, List<Vector3[]> fins, Color tint)
        {
            var v = new List<Vector3>(512); var uv = new List<Vector2>(512);
            var c = new List<Color>(512); var t = new List<int>(1024);
            // Each station stores ring + 1 vertices because the last one repeats the first
            // position with a different UV, a seam that stops texture coordinates wrapping back
            // across the body.
            int n = st.GetLength(0);
            var idx = new int[n, ring + 1];
            for (int s = 0; s < n; s++) for (int k = 0; k <= ring; k++)
            {
                float a = (float)k / ring * Mathf.PI * 2f;
                // Station t maps to z = (0.5 − t)·L, so the snout points to +z; e.g. grouper t =
                // 0.44 with L = 1.85 gives z ≈ 0.111.
                float z = (0.5f - st[s, 0]) * L, rx = st[s, 1] * L, ry = st[s, 2] * L, y = st[s, 3] * L;
                v.Add(new Vector3(Mathf.Cos(a) * rx, y + Mathf.Sin(a) * ry, z));
                // Body UVs span u 0.02 to 0.98 and v up to about 0.83, leaving the (0.97, 0.97)
                // corner for the fins.
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Sin(a) * 0.96f, st[s, 0] * 0.94f));
                c.Add(tint);
                idx[s, k] = v.Count - 1;
            }
            for (int s = 0; s + 1 < n; s++) for (int k = 0; k < ring; k++)
            {
                int a0 = idx[s, k], b0 = idx[s + 1, k], b1 = idx[s + 1, k + 1], a1 = idx[s, k + 1];
                // Two triangles per quad between stations s and s + 1.
                t.Add(a0); t.Add(a1); t.Add(b1); t.Add(a0); t.Add(b1); t.Add(b0);
            }
            int noseIdx = v.Count;
            // The nose apex sits at z = +L/2, the t = 0 point, ahead of the first ring; its fan
            // runs k + 1 before k, the reverse of the tail fan, since the two caps face opposite
            // ends.
            v.Add(new Vector3(0, st[0, 3] * L, 0.5f * L)); uv.Add(new Vector2(0.5f, 0f)); c.Add(tint);
            for (int k = 0; k < ring; k++) { t.Add(noseIdx); t.Add(idx[0, k + 1]); t.Add(idx[0, k]); }
            int tailIdx = v.Count;
            // The tail apex lies at the last station's own z, so that cap is flat.
            v.Add(new Vector3(0, st[n - 1, 3] * L, (0.5f - st[n - 1, 0]) * L)); uv.Add(new Vector2(0.5f, 0.94f)); c.Add(tint);
            for (int k = 0; k < ring; k++) { t.Add(tailIdx); t.Add(idx[n - 1, k]); t.Add(idx[n - 1, k + 1]); }
            // Each fin is fanned from its first point and scaled by L; a fin with fewer than three
            // points adds vertices but no triangles.
            if (fins != null) foreach (var fin in fins)
            {
                int f0 = v.Count;
                for (int k = 0; k < fin.Length; k++) { v.Add(fin[k] * L); uv.Add(new Vector2(0.97f, 0.97f)); c.Add(tint); }
                for (int k = 1; k + 1 < fin.Length; k++) { t.Add(f0); t.Add(f0 + k); t.Add(f0 + k + 1); }
            }
            var m = new Mesh { name = name };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(c); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            // Bounds.Expand grows the box's size by 0.3·L on each axis.
            var bb = m.bounds; bb.Expand(L * 0.3f); m.bounds = bb;
            return m;
        }

        static Mesh RayMesh(float half, float nose, float tail, float tailLen, bool manta)
        {
            var v = new List<Vector3>(1024); var uv = new List<Vector2>(1024);
            var c = new List<Color>(1024); var t = new List<int>(2048);
            // For normalised span ax in [0,1], Lead gives the front-edge z and Trail the back-edge
            // z. The stingray follows an ellipse that closes to 0 at the tip; the manta's front
            // edge ends at 0.08·nose and its back edge at 0.25·tail + 0.12.
            float Lead(float ax) => manta
                ? nose * (1 - 0.92f * Mathf.Pow(ax, 1.25f))
                : nose * Mathf.Sqrt(Mathf.Max(0, 1 - ax * ax));
            float Trail(float ax) => manta
                ? tail * (1 - 0.75f * ax * ax) + 0.12f * ax
                : tail * Mathf.Sqrt(Mathf.Max(0, 1 - ax * ax));
            // Side 0 is the textured top and side 1 the bottom, each a 25×11 vertex grid from
            // wingtip to wingtip.
            for (int side = 0; side < 2; side++)
            {
                int baseIdx = v.Count;
                for (int xi = 0; xi <= 24; xi++)
                for (int zi = 0; zi <= 10; zi++)
                {
                    float x = Mathf.Lerp(-half, half, xi / 24f);
                    float ax = Mathf.Abs(x) / half;
                    float z = Mathf.Lerp(Trail(ax), Lead(ax), zi / 10f);
                    // Thickness peaks at the centreline, falls off toward the tips by the YColRank
                    // power, and follows a sine along the chord; the top is raised by half of it
                    // and the bottom lowered by 0.35.
                    float amp = (manta ? 0.36f : 0.14f) * Mathf.Pow(1 - ax, YColRank)
                        * Mathf.Sin(Mathf.Clamp01(zi / 10f) * Mathf.PI * 0.9f + 0.15f);
                    v.Add(new Vector3(x, side == 0 ? amp * 0.5f : -amp * 0.35f, z));
                    // The bottom samples the single (0.985, 0.985) texel instead of the body map.
                    uv.Add(side == 0 ? new Vector2(xi / 24f * 0.94f, zi / 10f * 0.94f) : new Vector2(0.985f, 0.985f));
                    c.Add(Color.white);
                }
                for (int xi = 0; xi < 24; xi++) for (int zi = 0; zi < 10; zi++)
                {
                    // Each span column holds 11 vertices, so i1 is the same chord position one
                    // column over; the bottom uses the opposite winding to the top.
                    int i0 = baseIdx + xi * 11 + zi, i1 = i0 + 11;
                    if (side == 0) { t.Add(i0); t.Add(i0 + 1); t.Add(i1 + 1); t.Add(i0); t.Add(i1 + 1); t.Add(i1); }
                    else { t.Add(i0); t.Add(i1 + 1); t.Add(i0 + 1); t.Add(i0); t.Add(i1); t.Add(i1 + 1); }
                }
            }
            // Adds a separate grey quad with its own four vertices, two triangles and a centre UV.
            void Plate(Vector3 a, Vector3 r, Vector3 s, Vector3 u) { int i = v.Count; v.Add(a); v.Add(r); v.Add(s); v.Add(u); for (int k = 0; k < 4; k++) { uv.Add(new Vector2(0.5f, 0.5f)); c.Add(new Color(0.25f, 0.25f, 0.27f)); } t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3); }
            // Tail spine: 0.08 wide at the centreline's back edge, narrowing to 0.02 over tailLen
            // toward −z.
            Plate(new Vector3(-0.04f, 0, Trail(0)), new Vector3(0.04f, 0, Trail(0)),
                  new Vector3(0.01f, 0, Trail(0) - tailLen), new Vector3(-0.01f, 0, Trail(0) - tailLen));
            if (manta) foreach (float sx in new[] { -1f, 1f })   // the cephalic wings
                Plate(new Vector3(sx * 0.32f, 0, nose * 0.96f), new Vector3(sx * 0.5f, 0, nose * 0.9f),
                      new Vector3(sx * 0.46f, -0.08f, nose + 0.38f), new Vector3(sx * 0.34f, -0.05f, nose + 0.36f));
            var m = new Mesh { name = manta ? "DamFishManta" : "DamFishStingray" };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetColors(c); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            var bb = m.bounds; bb.Expand(1f); m.bounds = bb;
            return m;
        }

        static Mesh JellyMesh()
        {
            var v = new List<Vector3>(512); var n = new List<Vector3>(512);
            var uv = new List<Vector2>(512); var t = new List<int>(1024);
            // Within the first loop t is the float position along the ribbon; in the second loop t
            // is the triangle list again.
            void Ribbon(Vector3 top, float len, float w, Vector3 across)
            {
                int i0 = v.Count;
                for (int k = 0; k <= 8; k++)
                {
                    float t = k / 8f;
                    Vector3 pos = top + Vector3.down * len * t;
                    // Nine vertex pairs run down the ribbon, its width tapering to 40% at the
                    // bottom; the normal is fixed per ribbon, e.g. angle 0 gives (−1, 0, 0),
                    // pointing toward the axis.
                    float ww = w * (1 - t * 0.6f);
                    // Ribbons use v 0.5 down to 0 and the bell uses v 1 down to 0.5, splitting the
                    // texture in halves.
                    v.Add(pos - across * ww); n.Add(Vector3.Cross(across, Vector3.up)); uv.Add(new Vector2(0, 0.5f - t * 0.5f));
                    v.Add(pos + across * ww); n.Add(Vector3.Cross(across, Vector3.up)); uv.Add(new Vector2(1, 0.5f - t * 0.5f));
                }
                for (int k = 0; k < 8; k++) { int q = i0 + k * 2; t.Add(q); t.Add(q + 2); t.Add(q + 1); t.Add(q + 1); t.Add(q + 2); t.Add(q + 3); }
            }
            // hemisphere: seven rings × fifteen meridians (the closed ring's twin seam)
            for (int yi = 0; yi <= 6; yi++)
            {
                // beta = 0 is the top apex (y = 0.32) and beta = π/2 the rim (y = 0, radius 0.38).
                float beta = yi / 6f * Mathf.PI * 0.5f;
                for (int xi = 0; xi <= 14; xi++)
                {
                    float alpha = xi / 14f * Mathf.PI * 2f;
                    var p = new Vector3(Mathf.Cos(alpha) * Mathf.Sin(beta) * 0.38f, Mathf.Cos(beta) * 0.32f, Mathf.Sin(alpha) * Mathf.Sin(beta) * 0.38f);
                    v.Add(p); n.Add(p.normalized); uv.Add(new Vector2(xi / 14f, 1f - yi / 6f * 0.5f));
                }
            }
            // Fifteen vertices per ring, matching the 0..14 loop above.
            int rr = 15;
            for (int yi = 0; yi < 6; yi++) for (int xi = 0; xi < 14; xi++)
            {
                int i0 = yi * rr + xi, i1 = i0 + rr;
                t.Add(i0); t.Add(i1); t.Add(i0 + 1); t.Add(i0 + 1); t.Add(i1); t.Add(i1 + 1);
            }
            // Four wide ribbons 1.1 long at 90° steps near the centre, each set across its radius
            // by the tangent vector.
            for (int k = 0; k < 4; k++) { float a = k * Mathf.PI * 0.5f; Ribbon(new Vector3(Mathf.Cos(a) * 0.05f, 0.02f, Mathf.Sin(a) * 0.05f), 1.1f, 0.07f, new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a))); }
            // Eight thin ribbons 1.7 long hang from radius 0.361 around the rim, offset 0.2 rad
            // from the inner ones.
            for (int k = 0; k < 8; k++) { float a = k * Mathf.PI * 0.25f + 0.2f; Ribbon(new Vector3(Mathf.Cos(a) * 0.38f * 0.95f, 0, Mathf.Sin(a) * 0.38f * 0.95f), 1.7f, 0.012f, new Vector3(-Mathf.Sin(a), 0, Mathf.Cos(a))); }
            var m = new Mesh { name = "DamFishJelly" };
            // Normals are set explicitly and not recalculated; the bounds grow by 0.6 per axis.
            m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
            m.RecalculateBounds(); var bb = m.bounds; bb.Expand(0.6f); m.bounds = bb;
            return m;
        }
        static Mesh BaitMesh()
        {
            var st = new[,] {   // t, rx, ry, y: the anchovy's hull
                { 0.02f, 0.012f, 0.014f, 0f }, { 0.07f, 0.035f, 0.05f, 0.002f },
                { 0.16f, 0.055f, 0.085f, 0.006f }, { 0.30f, 0.065f, 0.10f, 0.008f },
                { 0.48f, 0.06f, 0.095f, 0.008f }, { 0.66f, 0.04f, 0.065f, 0.005f },
                { 0.80f, 0.020f, 0.032f, 0.002f }, { 0.88f, LightFloorLift, 0.02f, 0f }};
            // Fin points are in body lengths and scaled by L in FishLoft; each three-point fin
            // gives one triangle. The last station at t = 0.88 ends the hull at z = −0.38, where
            // the first two fins begin.
            var fins = new List<Vector3[]> {
                new[] { V3(0, 0.01f, -0.38f), V3(0, 0.15f, -0.52f), V3(0, 0.03f, -0.48f) },
                new[] { V3(0, -0.01f, -0.38f), V3(0, -0.15f, -0.52f), V3(0, -0.03f, -0.48f) },
                new[] { V3(0, 0.10f, 0.12f), V3(0, 0.16f, 0.04f), V3(0, 0.10f, -0.02f) },
                new[] { V3(0, 0.09f, -0.10f), V3(0, 0.13f, -0.14f), V3(0, 0.08f, -0.18f) },
                new[] { V3(0.05f, -0.03f, 0.20f), V3(0.12f, -0.06f, 0.12f), V3(0.05f, -0.04f, 0.14f) },
                new[] { V3(-0.05f, -0.03f, 0.20f), V3(-0.12f, -0.06f, 0.12f), V3(-0.05f, -0.04f, 0.14f) },
            };
            return FishLoft("DamFishBait", 0.46f, st, 10, fins, Color.white);
        }

        static Mesh GrouperMesh()
        {
            var st = new[,] {
                { 0.010f, 0.03f, 0.03f, -0.02f }, { 0.05f, 0.08f, 0.09f, -0.015f },
                { 0.13f, 0.13f, 0.16f, 0.00f }, { 0.26f, 0.165f, 0.205f, 0.010f },
                { 0.44f, 0.17f, 0.215f, 0.020f }, { 0.62f, 0.135f, 0.175f, 0.020f },
                { 0.77f, 0.080f, 0.11f, LightFloorLift }, { 0.86f, 0.045f, 0.075f, 0.006f }};
            // Fins of five, four or three points fan into three, two or one triangles. The hull
            // ends at t = 0.86 (z = −0.36), and the first fin reaches back to z = −0.53.
            var fins = new List<Vector3[]> {
                new[] { V3(0, 0, -0.35f), V3(0, 0.16f, -0.46f), V3(0, 0.10f, -0.53f), V3(0, -0.10f, -0.53f), V3(0, -0.16f, -0.46f) },
                new[] { V3(0, 0.20f, 0.20f), V3(0, 0.30f, 0.12f), V3(0, 0.29f, 0.0f), V3(0, 0.27f, -0.14f), V3(0, 0.20f, -0.22f) },
                new[] { V3(0, 0.17f, -0.2f), V3(0, 0.26f, -0.25f), V3(0, 0.22f, -0.33f), V3(0, 0.12f, -0.34f) },
                new[] { V3(0, -0.17f, -0.14f), V3(0, -0.25f, -0.2f), V3(0, -0.20f, -0.30f), V3(0, -0.11f, -0.30f) },
                new[] { V3(0.15f, -0.03f, 0.15f), V3(0.29f, -0.08f, 0.06f), V3(0.25f, -0.15f, 0), V3(0.13f, -0.08f, 0.06f) },
                new[] { V3(-0.15f, -0.03f, 0.15f), V3(-0.29f, -0.08f, 0.06f), V3(-0.25f, -0.15f, 0), V3(-0.13f, -0.08f, 0.06f) },
                new[] { V3(0.06f, -0.20f, 0.12f), V3(0.10f, -0.29f, 0.04f), V3(0.05f, -0.21f, 0.05f) },
                new[] { V3(-0.06f, -0.20f, 0.12f), V3(-0.10f, -0.29f, 0.04f), V3(-0.05f, -0.21f, 0.05f) },
            };
            return FishLoft("DamFishGrouper", 1.85f, st, 14, fins, Color.white);
        }
    }
}
