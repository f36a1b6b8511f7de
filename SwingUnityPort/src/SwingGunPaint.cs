/*
 * Paints and caches the gun's materials, and builds and caches its meshes. Mats turns each Stuff
 * into a pair of materials on first request. Make fills 256-pixel colour, mask and relief maps
 * from tiling value noise (Wrap over the hashed lattice Lat), while Edge makes a flat one-texel
 * worn variant; both go through Build. Loft sweeps rounded-rectangle rings into a capped tube and
 * BoxMesh builds a bevelled box, each putting its surface in sub-mesh 0 and its bevels in sub-mesh
 * 1. Merged groups pieces by Stuff and sub-mesh into one mesh whose sub-mesh order matches the
 * returned materials, so every piece's sub-mesh 1 gets the worn material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The gun's paint and geometry. Every material runs the Clothing shader where it exists,
    /// with a colour map, a relief map and a mask whose red is how metallic the surface is and
    /// whose green how smooth. Each stuff has a painted material and a flat "worn" edge material.
    /// </summary>
    public static class SwingGunPaint
    {
        /// <summary>What a part is painted with.</summary>
        public enum Stuff { Steel, Bright, Furniture, Nickel, Tuft }

        // Two materials a stuff, built once and kept.
        private const int N = 256;
        /// <summary>
        /// All UVs below are divided by this, so one repeat of every map covers 0.6 units of
        /// surface; Make also uses it as a 0.6 weight when mixing noise.
        /// </summary>
        private const float TileSu = 0.6f;   // SU per repeat of the maps
        /// <summary>
        /// BoxMesh takes this or a fifth of the box's smallest side, whichever is smaller.
        /// </summary>
        private const float EdgeSu = 0.016f; // the widest bevel a box's edges get

        /// <summary>
        /// Indexed by the Stuff value cast to int, so it needs one slot per enum member; each slot
        /// holds the painted material at 0 and the worn one at 1.
        /// </summary>
        private static readonly Material[][] _mats = new Material[5][];
        /// <summary>
        /// BoxMesh cache, keyed by the box's size rounded to whole millimetres.
        /// </summary>
        private static readonly Dictionary<Vector3Int, Mesh> _meshes = new Dictionary<Vector3Int, Mesh>(64);

        public static Material[] Mats(Stuff s)
        {
            int k = (int)s;
            // Unity's bool conversion is false for a destroyed object, so a pair whose painted
            // material was destroyed is rebuilt rather than returned.
            if (_mats[k] != null && _mats[k][0]) return _mats[k];
            // Make takes colour, metallic, smoothness, grain (how strongly stroke noise shifts
            // brightness), relief strength and brush: 0 gives isotropic machined noise, 1 strokes
            // along u, 2 strokes down v. Furniture falls to the default case.
            switch (s)
            {
                case Stuff.Steel:
                    _mats[k] = new[] { Make("Gun steel", new Color(0.062f, 0.065f, 0.071f), 0.35f, 0.46f, 0.20f, 0.28f, 0f),
                                       Edge("Gun steel, worn", new Color(0.30f, 0.31f, 0.33f), TileSu, TileSu) };
                    break;
                case Stuff.Bright:
                    _mats[k] = new[] { Make("Gun bright", new Color(0.17f, 0.175f, 0.19f), 0.55f, 0.55f, 0.12f, 0.22f, 1f),
                                       Edge("Gun bright, worn", new Color(0.42f, 0.43f, 0.45f), 0.65f, 0.65f) };
                    break;
                case Stuff.Nickel:
                    _mats[k] = new[] { Make("Gun nickel", new Color(0.36f, 0.365f, 0.375f), 0.45f, TileSu, 0.06f, 0.14f, 1f),
                                       Edge("Gun nickel, worn", new Color(0.80f, 0.80f, 0.81f), 0.5f, 0.7f) };
                    break;
                case Stuff.Tuft:
                    _mats[k] = new[] { Make("Dart tuft", new Color(0.80f, 0.17f, 0.025f), 0f, 0.16f, TileSu, 0.7f, 2f),
                                       Edge("Dart tuft, worn", new Color(0.97f, 0.56f, 0.24f), 0f, 0.18f) };
                    break;
                default:
                    _mats[k] = new[] { Make("Gun furniture", new Color(0.115f, 0.068f, 0.04f), 0.05f, 0.48f, 0.35f, 0.4f, 0f),
                                       Edge("Gun furniture, worn", new Color(0.23f, 0.15f, 0.095f), 0.05f, 0.50f) };
                    break;
            }
            return _mats[k];
        }

        /// <summary>
        /// Every map is a single texel, so the worn material reads as one flat colour with a flat
        /// normal ((0.5, 0.5, 1) points straight out) and constant metal and smoothness.
        /// </summary>
        private static Material Edge(string name, Color c, float metal, float smooth) =>
            Build(name, Flat(name, c), Flat(name + " relief", new Color(0.5f, 0.5f, 1f)),
                  Flat(name + " mask", new Color(metal, smooth, 0f, 1f)));

        private static Texture2D Flat(string name, Color c)
        {
            // Only the colour texel, whose name ends in "worn", is sampled as sRGB; the " relief"
            // and " mask" names don't, so they are linear and their values reach the shader
            // unconverted.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false, !name.EndsWith("worn"))
            { name = name, hideFlags = HideFlags.HideAndDontSave };
            // makeNoLongerReadable uploads the texel and drops the CPU copy, so script can't read
            // or change it afterwards.
            t.SetPixel(0, 0, c); t.Apply(false, true);
            return t;
        }

        private static Material Build(string name, Texture2D colour, Texture2D relief, Texture2D mask)
        {
            // Shader.Find returns null for a missing shader, so ?? falls back to Standard; the
            // HasProperty checks then skip any map the chosen shader doesn't declare.
            var m = new Material(Shader.Find("Swing/Clothing") ?? Shader.Find("Standard"))
            { name = name, hideFlags = HideFlags.HideAndDontSave, mainTexture = colour };
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", relief);
            if (m.HasProperty("_MaskTex")) m.SetTexture("_MaskTex", mask);
            return m;
        }

        // ---- The painting ------------------------------------------------------------------

        private static Material Make(string name, Color col, float metal, float smooth,
                                     float grain, float relief, float brush)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The height field is filled in the first pass and differentiated in the second;
            // colour and mask pixels are final after the first pass.
            var h = new float[N * N];          // the height the relief is taken from
            var pxC = new Color32[N * N];
            var pxM = new Color32[N * N];
            var pxN = new Color32[N * N];

            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // u and v stay in [0, 1), so the last texel sits one step before the seam and
                    // Wrap carries its neighbour around to texel 0.
                    float u = x / (float)N, v = y / (float)N;
                    // Where the strokes run, then how far along a stroke you are.
                    float streak =
                          brush > 1.5f ? Wrap(u, v, 96, 6, 3) * TileSu + Wrap(u, v, 32, 3, 5) * 0.4f   // down
                        : brush > 0.5f ? Wrap(u, v, 6, 96, 3)                                          // along
                        : Wrap(u, v, 90, 90, 1) * 0.65f + Wrap(u, v, 40, 40, 4) * 0.35f;               // machined
                    // Low-frequency mottling over 5 and 11 cells, shared by colour, smoothness and
                    // height.
                    float tee = Wrap(u, v, 5, 5, 2) * TileSu + Wrap(u, v, 11, 11, 7) * 0.4f;
                    // Brightness factor: with tee and streak at 0.5 it is 0.97; for Steel (grain
                    // 0.2) a streak of 1 adds 0.1, giving 1.07.
                    float clr = 0.9f + 0.14f * tee + grain * (streak - 0.5f);
                    // col is scaled as a linear colour, then C32 converts it to gamma bytes,
                    // matching the sRGB colour texture Tex makes with linear false.
                    pxC[y * N + x] = C32(new Color(col.r * clr, col.g * clr, col.b * clr, 1f));
                    // Red is metal as given; green is smoothness moved up to ±0.08 by the mottling
                    // and lowered by up to 0.05 where streaks are bright, then clamped to 0..1 by
                    // B.
                    pxM[y * N + x] = new Color32(B(metal), B((smooth + 0.16f * (tee - 0.5f)) - 0.1f * (streak - 0.5f)), 0, 255);
                    // Mottling weighs twice the stroke noise here, so the relief mostly shows the
                    // broad pattern.
                    h[y * N + x] = TileSu * streak + 1.2f * tee;
                }
            }
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    // A gradient on a periodic surface has to wrap or it puts a seam exactly where the
                    // repeat of the texture falls, and the normal flips sign crossing it.
                    float dx = (h[y * N + ((x + 1) % N)] - h[y * N + ((x + N - 1) % N)]) * relief;
                    // Central difference over two texels, scaled by relief with no division by
                    // texel spacing, so relief alone sets how steep the bumps look.
                    float dy = (h[((y + 1) % N) * N + x] - h[((y + N - 1) % N) * N + x]) * relief;
                    // Normalises (-dx, -dy, 1); k is also its z, and each component is packed from
                    // -1..1 to 0..1, so a flat spot gives k = 1 and bytes (128, 128, 255).
                    float k = 1f / Mathf.Sqrt(dx * dx + dy * dy + 1f);
                    pxN[y * N + x] = new Color32(B(-dx * k * 0.5f + 0.5f), B(-dy * k * 0.5f + 0.5f), B(k * 0.5f + 0.5f), 255);
                }
            }
            // The colour map is sRGB, while relief and mask are linear so their numbers reach the
            // shader as stored.
            var m = Build(name, Tex(name, false, pxC), Tex(name + " relief", true, pxN), Tex(name + " mask", true, pxM));
            // Logs build time per material; each Make fills three 65,536-pixel maps and calls Wrap
            // up to four times a pixel.
            Debug.Log($"[SWING] gun paint · {name} in {sw.ElapsedMilliseconds} ms");
            return m;
        }

        private static Texture2D Tex(string name, bool linear, Color32[] px)
        {
            // Mipmapped; linear decides whether the GPU treats the bytes as sRGB colour or raw
            // data.
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true, linear) { name = name };
            // Repeat wrapping lets the seamless noise tile over UVs that run well past 1.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels32(px);
            // Rebuilds the mip chain from the new pixels, then frees the CPU copy.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Maps 0..1 to a byte and clamps out-of-range input: 1.2 gives 255 and -0.1 gives 0.
        /// </summary>
        private static byte B(float f) => (byte)Mathf.Clamp(Mathf.RoundToInt(f * 255f), 0, 255);

        /// <summary>
        /// Channels are converted from linear to gamma before quantising; alpha is always 255.
        /// </summary>
        private static Color32 C32(Color c) => new Color32(
            B(Mathf.LinearToGammaSpace(c.r)), B(Mathf.LinearToGammaSpace(c.g)), B(Mathf.LinearToGammaSpace(c.b)), 255);

        /// <summary>
        /// Hashes an integer lattice point and seed to a value in 0..1; unchecked lets the
        /// multiplications wrap instead of throwing. Equal inputs give equal outputs, which Wrap
        /// relies on to match values across the seam.
        /// </summary>
        private static float Lat(int x, int y, int seed)
        {
            unchecked
            {
                uint q = (uint)(x * 374761393 + y * 668265263 + seed * 0x7FFFFFFF);
                q = (q ^ (q >> 13)) * 1274126177;
                q = q ^ (q >> 16);
                // Keeps the low 16 bits, so results are multiples of 1/65535 from 0 to 1
                // inclusive.
                return (q & 0xFFFF) / 65535f;
            }
        }

        /// <summary>
        /// Periodic value noise with nx by ny cells over the unit square: lattice indices wrap
        /// modulo the cell counts, so the value at u = 1 equals the value at u = 0 and the map
        /// tiles seamlessly.
        /// </summary>
        private static float Wrap(float u, float v, int nx, int ny, int seed)
        {
            float fx = u * nx, fy = v * ny;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            // Smoothstep eases the blend so the noise shows no creases at cell borders.
            tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
            // With nx = 6 and u = 0.99: fx = 5.94, x0 = 5 and x1 = 0, and tx = 0.94 eases to about
            // 0.99, so the last cell blends back into the first column's values.
            int x = x0 % nx, x1 = (x0 + 1) % nx, y = y0 % ny, y1 = (y0 + 1) % ny;
            return Mathf.Lerp(Mathf.Lerp(Lat(x, y, seed), Lat(x1, y, seed), tx),
                              Mathf.Lerp(Lat(x, y1, seed), Lat(x1, y1, seed), tx), ty);
        }

        // ---- Geometry ----------------------------------------------------------------------

        public struct Ring
        {
            /// <summary>
            /// c is the centre, w and h the full width and height, r the corner radius; the
            /// constructor fixes the centre's x at 0.
            /// </summary>
            public Vector3 c; public float w, h, r;
            public Ring(float y, float z, float w, float h, float r) { c = new Vector3(0, y, z); this.w = w; this.h = h; this.r = r; }
        }

        // Lofts shared by key rather than rebuilt each time they are asked for.
        private static readonly Dictionary<string, Mesh> _shared = new Dictionary<string, Mesh>(4);

        public static Mesh LoftShared(string key, Ring[] rings, float bevel)
        {
            // rings and bevel only matter on the first call for a key, or after its mesh has been
            // destroyed.
            if (_shared.TryGetValue(key, out var m) && m) return m;
            return _shared[key] = Loft(rings, bevel);
        }

        // One merged mesh and its materials per gun.
        private static readonly Dictionary<string, (Mesh m, Material[] mats)> _merged =
            new Dictionary<string, (Mesh, Material[])>(4);

        /// <summary>
        /// True exactly when Merged would return its cached mesh for this gun.
        /// </summary>
        public static bool HasMerged(string gun) => _merged.TryGetValue(gun, out var e) && e.m != null;

        public static Mesh Loft(Ring[] rings, float bevel)
        {
            // Each ring is a rounded rectangle of 16 corners. A shrunk ring at each end carries the
            // bevel, the bevel bands go in sub-mesh 1, the body and the end caps in sub-mesh 0.
            const int around = 16;
            // End ring inset by the bevel on every side; floors of 0.01 for size and 0.002 for
            // radius stop a bevel larger than the ring from turning it inside out.
            Ring Shrunk(Ring al, Vector3 at) => new Ring
            {
                c = at,
                w = Mathf.Max(0.01f, al.w - 2f * bevel),
                h = Mathf.Max(0.01f, al.h - 2f * bevel),
                r = Mathf.Max(0.002f, al.r - bevel),
            };
            // al is a struct copy, so the caller's ring is left unchanged.
            Ring Moved(Ring al, Vector3 at) { al.c = at; return al; }

            // Needs at least two rings. The result has two more: a shrunk ring at each end, the
            // end rings pushed inward by bevel along the first and last segments, and the inner
            // rings as given. Rings at z 0 and 1 with bevel 0.1 give rings at 0, 0.1, 0.9 and 1.
            var rings2 = new List<Ring>(rings.Length + 2);
            Vector3 d = (rings[1].c - rings[0].c).normalized;
            Vector3 e = (rings[rings.Length - 1].c - rings[rings.Length - 2].c).normalized;
            rings2.Add(Shrunk(rings[0], rings[0].c));
            rings2.Add(Moved(rings[0], rings[0].c + d * bevel));
            for (int i = 1; i < rings.Length - 1; i++) rings2.Add(rings[i]);
            rings2.Add(Moved(rings[rings.Length - 1], rings[rings.Length - 1].c - e * bevel));
            rings2.Add(Shrunk(rings[rings.Length - 1], rings[rings.Length - 1].c));

            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var uv = new List<Vector2>();
            var skin = new List<int>();
            var ends = new List<int>();
            // Starting point in the maps derived from the first ring's position and size, so parts
            // placed or sized differently don't start the pattern at the same spot.
            Vector2 offset = new Vector2(
                Mathf.Repeat(rings[0].c.y * 3.17f + rings[0].w * 7.3f, 1f),
                Mathf.Repeat(rings[0].c.z * 2.31f + rings[0].h * 5.1f, 1f));

            // s is the running distance along the ring centres and becomes the v coordinate.
            float s = 0f;
            for (int y = 0; y < rings2.Count; y++)
            {
                var al = rings2[y];
                // Tangent by central difference, one-sided at the first and last ring.
                Vector3 along = (rings2[Mathf.Min(y + 1, rings2.Count - 1)].c - rings2[Mathf.Max(y - 1, 0)].c).normalized;
                if (y > 0) s += (al.c - rings2[y - 1].c).magnitude;

                // Frame across the tube: world right unless the tube runs nearly along it (|dot|
                // above 0.9), then up, with its along component removed so side is perpendicular.
                Vector3 side = Mathf.Abs(Vector3.Dot(along, Vector3.right)) > 0.9f ? Vector3.up : Vector3.right;
                side = (side - along * Vector3.Dot(side, along)).normalized;
                Vector3 up = Vector3.Cross(along, side).normalized;

                // Radius clamped to half the shorter side: a 0.02 by 0.05 ring with r 0.03 gets
                // round 0.01, making its short ends fully round.
                float round = Mathf.Min(al.r, Mathf.Min(al.w, al.h) * 0.5f);
                float run = 0f;
                Vector3 last = default;
                // 17 vertices a ring: the last repeats the first position so u can reach the full
                // perimeter instead of jumping back to 0.
                for (int k = 0; k <= around; k++)
                {
                    int corner = k % around;
                    int quarter = corner / 4;
                    int step = corner % 4;
                    // Each quarter has four points at 0°, 30°, 60° and 90° past its base angle,
                    // around its own corner centre; one quarter's last point and the next
                    // quarter's first share an angle but sit on different corner centres, leaving
                    // a straight side between them.
                    float angle = (quarter + step / 3f) * Mathf.PI * 0.5f;
                    // Quarter 0 is the +side +up corner, then -side +up, -side -up and +side -up,
                    // going round as the angle grows.
                    float sx = quarter == 0 || quarter == 3 ? 1f : -1f;
                    float sy = quarter < 2 ? 1f : -1f;
                    float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                    Vector3 p = al.c + side * (sx * (al.w * 0.5f - round) + cos * round)
                                     + up * (sy * (al.h * 0.5f - round) + sin * round);
                    if (k > 0) run += (p - last).magnitude;
                    last = p;
                    v.Add(p);
                    // The normal points out from the corner centre; both ends of a straight side
                    // share one normal, so the flat sides shade flat.
                    n.Add((side * cos + up * sin).normalized);
                    // u is distance around the ring and v distance along the tube, both in repeats
                    // of TileSu.
                    uv.Add(offset + new Vector2(run, s) / TileSu);
                }
            }

            // Vertices per ring, counting the repeated seam vertex.
            int stride = around + 1;
            for (int ring = 0; ring + 1 < rings2.Count; ring++)
            {
                // The first and last bands join a shrunk end ring to its full ring, so they are
                // the bevels and go to sub-mesh 1; all others are body.
                var into = ring == 0 || ring == rings2.Count - 2 ? ends : skin;
                for (int k = 0; k < around; k++)
                {
                    int a0 = ring * stride + k;
                    int a1 = a0 + 1;
                    int b0 = a0 + stride;
                    int b1 = b0 + 1;
                    Vector3 across = v[b0] - v[a0];
                    Vector3 face = Vector3.Cross(across, v[a1] - v[a0]);
                    // Winding is picked by comparing the quad's geometric normal with its
                    // vertices' outward normals, so faces point out whichever way the rings run.
                    if (Vector3.Dot(face, n[a0] + n[a1]) > 0f)
                    {
                        into.Add(a0); into.Add(b0); into.Add(a1);
                        into.Add(a1); into.Add(b0); into.Add(b1);
                    }
                    else
                    {
                        into.Add(a0); into.Add(a1); into.Add(b0);
                        into.Add(a1); into.Add(b1); into.Add(b0);
                    }
                }
            }

            // A flat fan over an end ring, facing along normal.
            void Cap(int first, Vector3 centre, Vector3 normal)
            {
                // The cap gets its own copies of the end ring's vertices so they can carry the
                // flat cap normal instead of the ring's radial ones.
                int start = v.Count;
                v.Add(centre);
                n.Add(normal);
                uv.Add(offset);
                for (int k = 0; k <= around; k++)
                {
                    Vector3 p = v[first + k];
                    v.Add(p);
                    n.Add(normal);
                    // Planar map from x + z and y, which follows the face when the cap faces along
                    // x or z.
                    uv.Add(offset + new Vector2(p.x + p.z, p.y) / TileSu);
                }
                for (int k = 0; k < around; k++)
                {
                    int a = start + 1 + k;
                    int b = a + 1;
                    if (Vector3.Dot(Vector3.Cross(v[a] - centre, v[b] - centre), normal) > 0f)
                    { skin.Add(start); skin.Add(a); skin.Add(b); }
                    else
                    { skin.Add(start); skin.Add(b); skin.Add(a); }
                }
            }
            // Caps face outward, back along the first segment and forward along the last, and both
            // go into sub-mesh 0.
            Cap(0, rings2[0].c, -d);
            Cap((rings2.Count - 1) * stride, rings2[rings2.Count - 1].c, e);

            Mesh mesh = new Mesh { name = "Gun loft", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(skin, 0);
            mesh.SetTriangles(ends, 1);
            mesh.RecalculateBounds();
            // Tangents are rebuilt from the UVs so the relief map shades correctly.
            mesh.RecalculateTangents();
            return mesh;
        }

        /// <summary>
        /// One mesh from a gun's parts, one sub-mesh per material. Cached per gun.
        /// </summary>
        public static Mesh Merged(string gun, List<Piece> pieces, out Material[] mats)
        {
            // A cache hit returns without touching pieces, so owned piece meshes are destroyed
            // only when a merge really runs.
            if (_merged.TryGetValue(gun, out var cached) && cached.m != null)
            {
                mats = cached.mats;
                return cached.m;
            }
            var parts = new List<CombineInstance>(6);
            var list = new List<Material>(6);
            var born = new List<Mesh>(6);
            // Groups by stuff in enum order, then by sub-mesh; each non-empty group becomes one
            // sub-mesh and adds one material, keeping both lists in step. Steel and Furniture
            // pieces alone give four: steel painted, steel worn, furniture painted, furniture
            // worn.
            foreach (Stuff stuff in System.Enum.GetValues(typeof(Stuff)))
            {
                for (int sub = 0; sub < 2; sub++)
                {
                    var group_parts = new List<CombineInstance>(pieces.Count);
                    foreach (var part in pieces)
                    {
                        if (part.stuff != stuff) continue;
                        // Each piece mesh is read at sub-mesh 0 and 1, the layout Loft and BoxMesh
                        // build; at places it in the gun's space.
                        group_parts.Add(new CombineInstance { mesh = part.mesh, subMeshIndex = sub, transform = part.at });
                    }
                    if (group_parts.Count == 0) continue;
                    var group = new Mesh { hideFlags = HideFlags.HideAndDontSave };
                    // Flattens the group's pieces into one sub-mesh with their transforms applied.
                    group.CombineMeshes(group_parts.ToArray(), true, true);
                    born.Add(group);
                    parts.Add(new CombineInstance { mesh = group, transform = Matrix4x4.identity });
                    list.Add(Mats(stuff)[sub]);
                }
            }
            var mesh = new Mesh { name = gun + ", painted", hideFlags = HideFlags.HideAndDontSave };
            // Keeps each group as its own sub-mesh; identity transforms because positions are
            // already baked in.
            mesh.CombineMeshes(parts.ToArray(), false, false);
            mesh.RecalculateBounds();
            // The group meshes were only intermediates; their data now lives in mesh.
            foreach (var p in born) Object.DestroyImmediate(p);
            // Parts marked as owned were allocated for this merge. Let go of them now.
            foreach (var p in pieces) if (p.own) Object.DestroyImmediate(p.mesh);
            mats = list.ToArray();
            // Later calls for this gun return this pair until the mesh is destroyed.
            _merged[gun] = (mesh, mats);
            return mesh;
        }

        /// <summary>
        /// One part of a gun: its mesh, its placement, what it is painted with, and whether Merged
        /// may destroy its mesh once merged.
        /// </summary>
        public struct Piece
        {
            public Mesh mesh;
            public Matrix4x4 at;
            public Stuff stuff;
            public bool own;
        }

        // A box with bevelled edges and corners: the six faces in sub-mesh 0, the edge strips
        // and corner triangles in sub-mesh 1. Cached by size in millimetres.
        public static Mesh BoxMesh(float w, float h, float d)
        {
            // Sizes that round to the same millimetres share one mesh: widths 0.0251 and 0.0254
            // both key 25.
            var key = new Vector3Int(Mathf.RoundToInt(w * 1000), Mathf.RoundToInt(h * 1000), Mathf.RoundToInt(d * 1000));
            if (_meshes.TryGetValue(key, out var mesh) && mesh) return mesh;

            // A 0.05 by 0.2 by 0.3 box gets bevel 0.01, a fifth of its 0.05 side; a box whose
            // smallest side is 0.08 or more gets the full 0.016.
            float bevel = Mathf.Min(EdgeSu, 0.2f * Mathf.Min(w, Mathf.Min(h, d)));
            Vector3 half = new Vector3(w, h, d) * 0.5f;
            var v = new List<Vector3>(96);
            var n = new List<Vector3>(96);
            var uv = new List<Vector2>(96);
            var skin = new List<int>(36);
            var edges = new List<int>(120);
            // Per-size starting point in the maps, so boxes of different sizes don't show the same
            // patch.
            Vector2 offset = new Vector2(Mathf.Repeat(key.x * 0.137f, 1f), Mathf.Repeat(key.z * 0.311f + key.y * 0.07f, 1f));

            Vector3 P(int axis, int a, int b, int c) // a along the face's normal; b and c slide its bevel in
            {
                // The two other axes taken cyclically: 0 pairs with 1 and 2, 1 with 2 and 0, 2
                // with 0 and 1.
                int next = (axis + 1) % 3, far = (axis + 2) % 3;
                Vector3 point = default;
                point[axis] = a * half[axis];
                point[next] = b * (half[next] - bevel);
                point[far] = c * (half[far] - bevel);
                return point;
            }
            void Quad(List<int> into, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 normal, int axis)
            {
                int first = v.Count;
                int next = (axis + 1) % 3, far = (axis + 2) % 3;
                foreach (var p in new[] { p0, p1, p2, p3 })
                {
                    v.Add(p); n.Add(normal);
                    // The map runs along the longer of the face's two sides.
                    float across = p[next], height = p[far];
                    // flush picks which coordinate becomes u by comparing the box's half-sizes on
                    // the two in-plane axes.
                    bool flush = half[next] > half[far];
                    uv.Add(offset + new Vector2(flush ? across : height, flush ? height : across) / TileSu);
                }
                // Winding follows the normal, so a quad's corners can be passed in either turning
                // order.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) > 0)
                { into.Add(first); into.Add(first + 1); into.Add(first + 2); into.Add(first); into.Add(first + 2); into.Add(first + 3); }
                else
                { into.Add(first); into.Add(first + 2); into.Add(first + 1); into.Add(first); into.Add(first + 3); into.Add(first + 2); }
            }

            // Six faces, each inset by bevel from every edge to leave room for the strips and
            // corners.
            for (int axis = 0; axis < 3; axis++)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 normal = default; normal[axis] = side;
                    Quad(skin, P(axis, side, -1, -1), P(axis, side, 1, -1), P(axis, side, 1, 1), P(axis, side, -1, 1), normal, axis);
                }
            }
            // Twelve edge strips, one per sign pair on axis and next, running along far; each
            // joins the inset border of the axis face to that of the next face, tilted 45° between
            // them.
            for (int axis = 0; axis < 3; axis++)
            {
                int next = (axis + 1) % 3, far = (axis + 2) % 3;
                for (int sa = -1; sa <= 1; sa += 2)
                {
                    for (int sb = -1; sb <= 1; sb += 2)
                    {
                        Vector3 OnFace(int sc) => new Vector3
                        {
                            [axis] = sa * half[axis],
                            [next] = sb * (half[next] - bevel),
                            [far] = sc * (half[far] - bevel),
                        };
                        Vector3 OnNext(int sc) => new Vector3
                        {
                            [axis] = sa * (half[axis] - bevel),
                            [next] = sb * half[next],
                            [far] = sc * (half[far] - bevel),
                        };
                        Vector3 normal = default;
                        normal[axis] = sa;
                        normal[next] = sb;
                        normal.Normalize();
                        Quad(edges, OnFace(-1), OnFace(1), OnNext(1), OnNext(-1), normal, axis);
                    }
                }
            }
            // Eight corner triangles close the gaps where three strips meet, one vertex on each
            // adjoining face and one shared UV.
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 p0 = new Vector3(sx * half.x, sy * (half.y - bevel), sz * (half.z - bevel));
                        Vector3 p1 = new Vector3(sx * (half.x - bevel), sy * half.y, sz * (half.z - bevel));
                        Vector3 p2 = new Vector3(sx * (half.x - bevel), sy * (half.y - bevel), sz * half.z);
                        Vector3 normal = new Vector3(sx, sy, sz).normalized;
                        int first = v.Count;
                        v.Add(p0); v.Add(p1); v.Add(p2);
                        n.Add(normal); n.Add(normal); n.Add(normal);
                        uv.Add(offset); uv.Add(offset); uv.Add(offset);
                        if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), normal) > 0)
                        { edges.Add(first); edges.Add(first + 1); edges.Add(first + 2); }
                        else
                        { edges.Add(first); edges.Add(first + 2); edges.Add(first + 1); }
                    }
                }
            }

            mesh = new Mesh { name = "Gun box", hideFlags = HideFlags.HideAndDontSave };
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            mesh.SetUVs(0, uv);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(skin, 0);
            mesh.SetTriangles(edges, 1);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            // Cached under the rounded size, so a later request for a nearby size gets this mesh,
            // built to this request's exact dimensions.
            _meshes[key] = mesh;
            return mesh;
        }
    }
}
