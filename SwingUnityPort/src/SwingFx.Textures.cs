/*
 * Builds, on first request, the procedural meshes and textures the effects class draws with, and
 * caches each in a static field so later reads return that same object. The meshes are flat
 * two-sided fans made by TwoSided, plus an icosahedron and a once-subdivided icosphere. The
 * textures are soft white alpha masks and masks that pack a surface normal into red and green
 * through Px, plus one tiling noise texture. Every asset is flagged DontSave. The file also
 * declares the effect enums and the small record types Stream, Sys and Jet that carry per-effect
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingFx : MonoBehaviour
    {
        /// <summary>
        /// Sys stores one of these in its g field.
        /// </summary>
        public enum Group { Gore, Fire, Vehicles, World }

        public enum Spat { Plain, Entry, Exit, Through, Cut, Blow, Bite }

        private static partial class Tex
        {
            /// <summary>
            /// A narrow leaf outline in the xz plane, from z = -0.5 to 0.5 and at most 0.16 wide,
            /// lifting slightly in y toward the +z tip. TwoSided fans it from the first point, so
            /// the points must stay in order around the rim and every point must be visible from
            /// that first point.
            /// </summary>
            public static Mesh Feather
            {
                get
                {
                    if (_feather == null)
                    {
                        var outline = new Vector3[]
                        {
                            new Vector3(0, 0, -0.50f),
                            new Vector3(0.16f, 0.02f, -0.28f),
                            new Vector3(0.14f, 0.04f,  0.1f),
                            new Vector3(0,      0.06f,  0.5f),
                            new Vector3(-0.12f, 0.04f,  0.1f),
                            new Vector3(-0.13f, 0.02f, -0.28f),
                        };
                        _feather = TwoSided("FxFeather", outline);
                    }
                    return _feather;
                }
            }

            /// <summary>
            /// A unit quad from -0.5 to 0.5 on x and z, with corner heights between 0 and 0.10 that
            /// give it a slight warp; TwoSided turns it into two triangles per face.
            /// </summary>
            public static Mesh Sheet
            {
                get
                {
                    if (_sheet == null)
                    {
                        var outline = new Vector3[]
                        {
                            new Vector3(-0.5f, 0.06f, -0.5f),
                            new Vector3( 0.5f, 0.00f, -0.5f),
                            new Vector3( 0.5f, 0.05f,  0.5f),
                            new Vector3(-0.5f, 0.10f,  0.5f),
                        };
                        _sheet = TwoSided("FxSheet", outline);
                    }
                    return _sheet;
                }
            }

            // A fan drawn twice: the back copy carries the opposite normal
            // and the opposite winding, so both faces are lit alike.
            private static Mesh TwoSided(string name, Vector3[] outline)
            {
                // Every outline point is stored twice: indices 0..n-1 form the front copy with up
                // normals, and n..2n-1 form the back copy with down normals.
                int n = outline.Length;
                var v = new Vector3[n * 2];
                var normals = new Vector3[n * 2];
                for (int i = 0; i < n; i++)
                {
                    v[i] = outline[i];
                    v[n + i] = outline[i];
                    normals[i] = Vector3.up;
                    normals[n + i] = Vector3.down;
                }
                var tri = new List<int>();
                // Fans n-2 triangles per side from vertex 0. For the four-point Sheet, i takes 1
                // and 2, giving front (0,2,1),(0,3,2) and back (4,5,6),(4,6,7). Fewer than three
                // points gives no triangles.
                for (int i = 1; i + 1 < n; i++)
                {
                    // The front triangle lists its corners in the reverse of the back triangle's
                    // order, so the two copies face opposite ways.
                    tri.Add(0); tri.Add(i + 1); tri.Add(i);
                    tri.Add(n); tri.Add(n + i); tri.Add(n + i + 1);
                }
                var m = new Mesh
                {
                    name = name,
                    hideFlags = HideFlags.DontSave,
                    vertices = v,
                    normals = normals,
                    triangles = tri.ToArray(),
                };
                m.RecalculateBounds();
                return m;
            }

            /// <summary>
            /// Every texture made here is RGBA32 with mipmaps. Clamp stops bilinear filtering from
            /// pulling in texels from the opposite edge. The linear flag is true for the
            /// normal-packing textures so their values are read without sRGB conversion, and false
            /// for the colour masks.
            /// </summary>
            private static Texture2D New(string name, int w, int h, bool linear)
            {
                var t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear)
                {
                    name = name,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                    hideFlags = HideFlags.DontSave,
                };
                return t;
            }

            // Pack a normal xy (−1..1) plus mask alpha into an RGBA pixel.
            private static Color32 Px(float sx, float sy, float a)
            {
                // Maps -1..1 to 0..255 per channel, e.g. sx = -1 gives 0, 0 gives 127 because the
                // cast truncates 127.5, and 1 gives 255. Blue is fixed at 255 and alpha is the
                // clamped mask.
                return new Color32(
                    (byte)(Mathf.Clamp01(sx * 0.5f + 0.5f) * 255f),
                    (byte)(Mathf.Clamp01(sy * 0.5f + 0.5f) * 255f),
                    255,
                    (byte)(Mathf.Clamp01(a) * 255f));
            }

            /// <summary>
            /// Sums four octaves of Perlin noise. Despite the names, amp scales the sample
            /// frequency by 2.03 each octave and fq halves the weight. The weights add to 0.55 +
            /// 0.275 + 0.1375 + 0.06875 = 1.03125, so the result is roughly 0 to 1.03.
            /// </summary>
            private static float Fbm(float x, float y)
            {
                float total = 0f;
                float fq = 0.55f;
                float amp = 1f;
                for (int o = 0; o < 4; o++)
                {
                    // The per-octave offsets of 17.3·o and -9.1·o move each octave to a different
                    // patch of noise, so the octaves do not line up at the origin.
                    total += fq * Mathf.PerlinNoise(x * amp + 17.3f * o, y * amp - 9.1f * o);
                    amp *= 2.03f;
                    fq *= 0.5f;
                }
                return total;
            }

            /// <summary>
            /// Works in two passes: first a height field of a round falloff times noise, then a
            /// pixel pass that turns its slopes into packed normals and its height into alpha.
            /// </summary>
            public static Texture2D Puff
            {
                get
                {
                    if (_puff != null) return _puff;

                    const int ns = 128;
                    var phi = new float[ns * ns];
                    for (int j = 0; j < ns; j++)
                    {
                        for (int i = 0; i < ns; i++)
                        {
                            // The inner index i becomes yy and the outer index j becomes xx, and
                            // the value is stored at [i * ns + j], so the later row index y reads
                            // these same cells. Both run from -1 to 1 at pixel centres.
                            float yy = (i + 0.5f) / ns * 2f - 1f;
                            float xx = (j + 0.5f) / ns * 2f - 1f;
                            float dd = Mathf.Sqrt(xx * xx + yy * yy);
                            // 1 - d² gives 1 at the centre and 0 on the inscribed circle, and is
                            // clamped to 0 in the corners.
                            float edge = Mathf.Clamp01(1f - dd * dd);
                            // 0.045 per pixel spreads the 128 pixels over about 5.8 noise units.
                            float m = Fbm(j * 0.045f, i * 0.045f);
                            phi[i * ns + j] = edge * (0.35f + 0.9f * m);
                        }
                    }

                    var pixels = new Color32[ns * ns];
                    for (int y = 0; y < ns; y++)
                    {
                        for (int x = 0; x < ns; x++)
                        {
                            float i = phi[y * ns + x];
                            // Central differences. At the border the clamped index reuses the
                            // pixel itself, so edge pixels get a one-sided difference and no read
                            // goes out of bounds.
                            float gx = phi[y * ns + Mathf.Min(ns - 1, x + 1)]
                                - phi[y * ns + Mathf.Max(0, x - 1)];
                            float gy = phi[Mathf.Min(ns - 1, y + 1) * ns + x]
                                - phi[Mathf.Max(0, y - 1) * ns + x];
                            // Negating the slope tilts the normal away from rising height, so it
                            // points down the slope.
                            float nx = -gx;
                            float ny = -gy;
                            // Heights of 0.06 or less are fully transparent and heights of 0.55 or
                            // more are opaque; a smoothstep shapes the range between. For example,
                            // a height of 0.305 gives 0.5 and stays 0.5 after the smoothstep.
                            float a = Mathf.Clamp01((i - 0.06f) / 0.49f);
                            a = a * a * (3f - 2f * a);
                            // The slopes are small, so they are scaled by 9. Px clamps, so any
                            // slope steeper than about 0.111 packs as a fully tilted normal.
                            pixels[y * ns + x] = Px(
                                nx * 9f, ny * 9f, a);
                        }
                    }

                    _puff = New("FxPuff", ns, ns, true);
                    _puff.SetPixels32(pixels);
                    // Apply(true, true) rebuilds the mipmaps and releases the CPU copy, so the
                    // pixels cannot be read or changed after this call.
                    _puff.Apply(true, true);
                    return _puff;
                }
            }

            /// <summary>
            /// A 64 × 64 white disc whose alpha alone carries the shape, stored as sRGB.
            /// </summary>
            public static Texture2D Glow
            {
                get
                {
                    if (_glow != null) return _glow;
                    var px = new Color32[64 * 64];
                    for (int y = 0; y < 64; y++)
                    {
                        for (int x = 0; x < 64; x++)
                        {
                            float xx = (x + 0.5f) / 64f * 2f - 1f;
                            float yy = (y + 0.5f) / 64f * 2f - 1f;
                            float d = Mathf.Sqrt(xx * xx + yy * yy);
                            // Soft falloff reaching 0 exactly at the rim, so
                            // there is no hard boundary anywhere.
                            float a = Mathf.Clamp01(1f - d);
                            // Smoothstep and then squaring concentrate the glow near the centre.
                            // At d = 0.5, a is 0.5, stays 0.5 after the smoothstep, and becomes
                            // 0.25 after squaring, which stores as byte 63.
                            a = a * a * (3f - 2f * a);
                            a *= a;
                            px[y * 64 + x] = new Color32(
                                255, 255, 255, (byte)(a * 255f));
                        }
                    }
                    _glow = New("FxGlow", 64, 64, false);
                    _glow.SetPixels32(px);
                    _glow.Apply(true, true);
                    return _glow;
                }
            }

            /// <summary>
            /// An 8 × 32 white texture whose alpha varies only along y. A tent function peaks at
            /// the middle rows and is smoothed; all eight columns of a row are the same.
            /// </summary>
            public static Texture2D GlowStrand
            {
                get
                {
                    if (_glowStrand != null) return _glowStrand;
                    var px = new Color32[8 * 32];
                    for (int y = 0; y < 32; y++)
                    {
                        float c = Mathf.Abs((y + 0.5f) / 32f * 2f - 1f);
                        float a = Mathf.Clamp01(1f - c);
                        a = a * a * (3f - 2f * a);
                        for (int x = 0; x < 8; x++)
                            px[y * 8 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                    _glowStrand = New("FxGlowStrand", 8, 32, false);
                    _glowStrand.SetPixels32(px);
                    _glowStrand.Apply(true, true);
                    return _glowStrand;
                }
            }

            /// <summary>
            /// Packs each pixel's position from the centre as the normal, so normals lean outward
            /// toward the rim like a dome. The 0.95 factor keeps them just short of fully tilted.
            /// </summary>
            public static Texture2D Drop
            {
                get
                {
                    if (_drop != null) return _drop;
                    var px = new Color32[64 * 64];
                    for (int y = 0; y < 64; y++)
                    {
                        for (int x = 0; x < 64; x++)
                        {
                            float sx = (x + 0.5f) / 64f * 2f - 1f;
                            float sy = (y + 0.5f) / 64f * 2f - 1f;
                            float d = Mathf.Sqrt(sx * sx + sy * sy);
                            // Alpha reaches 1 wherever d is 5/6 (about 0.83) or less, then falls
                            // off sharply to 0 at the rim; for example, d = 0.9 gives 0.6.
                            float a = Mathf.Clamp01((1f - d) * 6f);
                            px[y * 64 + x] = Px(sx * 0.95f, sy * 0.95f, a);
                        }
                    }
                    _drop = New("FxDrop", 64, 64, true);
                    _drop.SetPixels32(px);
                    _drop.Apply(true, true);
                    return _drop;
                }
            }

            /// <summary>
            /// A one-dimensional version of Drop: the normal tilts only along y, and alpha is full
            /// for |t| up to 2/3, fading to 0 at the top and bottom rows.
            /// </summary>
            public static Texture2D Strand
            {
                get
                {
                    if (_strand != null) return _strand;
                    var px = new Color32[8 * 32];
                    for (int y = 0; y < 32; y++)
                    {
                        float t = (y + 0.5f) / 32f * 2f - 1f;
                        float a = Mathf.Clamp01((1f - Mathf.Abs(t)) * 3f);
                        for (int x = 0; x < 8; x++)
                            px[y * 8 + x] = Px(0f, t * 0.95f, a);
                    }
                    _strand = New("FxStrand", 8, 32, true);
                    _strand.SetPixels32(px);
                    _strand.Apply(true, true);
                    return _strand;
                }
            }

            // Gob mesh = regular icosahedron (verts at mean radius 0.5).
            public static Mesh Gob
            {
                get
                {
                    if (_gob != null) return _gob;
                    // The golden ratio. The twelve points (±1, ±phi, 0) and their cyclic
                    // permutations are the corners of a regular icosahedron.
                    float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
                    var verts = new[]
                    {
                        new Vector3(-1,  phi, 0), new Vector3( 1,  phi, 0),
                        new Vector3(-1, -phi, 0), new Vector3( 1, -phi, 0),
                        new Vector3(0, -1, phi), new Vector3(0,  1, phi),
                        new Vector3(0, -1, -phi), new Vector3(0,  1, -phi),
                        new Vector3( phi, 0, -1), new Vector3( phi, 0,  1),
                        new Vector3(-phi, 0, -1), new Vector3(-phi, 0,  1),
                    };
                    var normals = new Vector3[verts.Length];
                    for (int i = 0; i < verts.Length; i++)
                    {
                        // All twelve corners have the same length, so normalizing gives each a
                        // radial normal, and rescaling puts every vertex exactly 0.5 from the
                        // centre.
                        normals[i] = verts[i].normalized;
                        verts[i] = normals[i] * 0.5f;
                    }
                    // Twenty faces as 60 indices. The faces share vertices, so the radial normals
                    // blend across faces and shade the mesh smoothly.
                    var tris = new[]
                    {
                        0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                        1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                        3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                        4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
                    };
                    _gob = new Mesh
                    {
                        name = "FxGob",
                        hideFlags = HideFlags.DontSave,
                        vertices = verts,
                        normals = normals,
                        triangles = tris,
                    };
                    _gob.RecalculateBounds();
                    return _gob;
                }
            }

            // Detail-1 icosphere (80 tris, 42 verts, mean radius 0.5) with
            // radial normals.
            public static Mesh Blob
            {
                get
                {
                    if (_blob != null) return _blob;
                    // Starts from the same twelve corners and twenty faces as Gob, without
                    // normalizing, because the corners are projected onto the sphere only after
                    // subdivision.
                    float phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
                    var v = new List<Vector3>
                    {
                        new Vector3(-1,  phi, 0), new Vector3( 1,  phi, 0),
                        new Vector3(-1, -phi, 0), new Vector3( 1, -phi, 0),
                        new Vector3(0, -1, phi), new Vector3(0,  1, phi),
                        new Vector3(0, -1, -phi), new Vector3(0,  1, -phi),
                        new Vector3( phi, 0, -1), new Vector3( phi, 0,  1),
                        new Vector3(-phi, 0, -1), new Vector3(-phi, 0,  1),
                    };
                    var seed = new[]
                    {
                        0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                        1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                        3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                        4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
                    };
                    // Subdivide each face four ways; an edge's midpoint is
                    // keyed by its endpoints in either order, so neighbouring
                    // faces share the same vertex.
                    var mid = new Dictionary<long, int>();
                    int Mid(int a, int b)
                    {
                        // The smaller index goes in the high 32 bits and the larger in the low 32.
                        // The cast to uint stops sign extension from overwriting the high half.
                        long k = a < b ? ((long)a << 32 | (uint)b) : ((long)b << 32 | (uint)a);
                        if (mid.TryGetValue(k, out int i)) return i;
                        // The midpoint of the two raw positions lies inside the sphere; it is
                        // pushed out to the surface in the normalization loop further down.
                        v.Add((v[a] + v[b]) * 0.5f);
                        mid[k] = v.Count - 1;
                        return v.Count - 1;
                    }
                    // The capacity matches the result: 20 faces × 4 sub-triangles × 3 indices =
                    // 240.
                    var tris = new List<int>(20 * 4 * 3);
                    for (int f = 0; f < seed.Length; f += 3)
                    {
                        int a = seed[f], b = seed[f + 1], c = seed[f + 2];
                        int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                        // The three corner triangles and the centre triangle keep the parent
                        // face's vertex order, so every sub-triangle faces the same way as its
                        // parent.
                        tris.Add(a); tris.Add(ab); tris.Add(ca);
                        tris.Add(b); tris.Add(bc); tris.Add(ab);
                        tris.Add(c); tris.Add(ca); tris.Add(bc);
                        tris.Add(ab); tris.Add(bc); tris.Add(ca);
                    }
                    var normals = new List<Vector3>(v.Count);
                    for (int i = 0; i < v.Count; i++)
                    {
                        // Normalizing every vertex, midpoints included, puts them all on the
                        // radius-0.5 sphere. The normal is then just the unit direction of the
                        // vertex.
                        v[i] = v[i].normalized * 0.5f;
                        normals.Add(v[i].normalized);
                    }
                    _blob = new Mesh
                    {
                        name = "FxBlob",
                        hideFlags = HideFlags.DontSave,
                    };
                    _blob.SetVertices(v);
                    _blob.SetNormals(normals);
                    _blob.SetTriangles(tris, 0);
                    _blob.RecalculateBounds();
                    return _blob;
                }
            }

            // Periodic noise in two channels; tiles (Repeat wrap).
            public static Texture2D Turbulence
            {
                get
                {
                    if (_turb != null) return _turb;
                    var px = new Color32[64 * 64];
                    for (int y = 0; y < 64; y++)
                    {
                        for (int x = 0; x < 64; x++)
                        {
                            // Maps each pixel to an angle from 0 to about 2π, so samples lie on
                            // circles in noise space. Pixel 64 would land on the same point as
                            // pixel 0, which makes the edges match and the texture tile.
                            float ax = x / 64f * 6.2832f;
                            float ay = y / 64f * 6.2832f;
                            // Each channel takes one coordinate from one axis's circle and adds
                            // both circles in its other coordinate; the fixed offsets keep the two
                            // channels in separate regions of noise. MinPx sets the circle radius
                            // in noise space.
                            float nx = Mathf.PerlinNoise(
                                Mathf.Cos(ax) * MinPx + 5f,
                                Mathf.Sin(ax) * MinPx + Mathf.Cos(ay) * MinPx + 3f);
                            float ny = Mathf.PerlinNoise(
                                Mathf.Sin(ay) * MinPx + 11f,
                                Mathf.Cos(ay) * MinPx + Mathf.Sin(ax) * MinPx + 7f);
                            // Blue is fixed at 128 and alpha is opaque; only red and green carry
                            // noise.
                            px[y * 64 + x] = new Color32(
                                (byte)(nx * 255f), (byte)(ny * 255f), 128, 255);
                        }
                    }
                    // Built directly rather than through New because this texture needs Repeat
                    // wrapping, not Clamp.
                    _turb = new Texture2D(64, 64, TextureFormat.RGBA32, true, true)
                    {
                        name = "FxTurbulence",
                        wrapMode = TextureWrapMode.Repeat,
                        filterMode = FilterMode.Bilinear,
                        hideFlags = HideFlags.DontSave,
                    };
                    _turb.SetPixels32(px);
                    _turb.Apply(true, true);
                    return _turb;
                }
            }
        }

        // --- pools ---------------------------------------------------
        private sealed class Stream
        {
            public Transform t;
            public Vector3 local;
            public float until, k;
            public bool dark, fuel;
            public float acc;
        }

        private sealed class Sys
        {
            public ParticleSystem ps;
            public Group g;
            public int most1, most2;
        }

        /// <summary>
        /// Jet is a struct, so a Jet read from an array or list is a copy; changes to a field such
        /// as done take effect only when the copy is stored back.
        /// </summary>
        private struct Jet
        {
            public Vector3 at;
            public Vector3 axis;
            public Vector3 b1, b2;
            public float cone;
            public float spLo, spHi;
            public float dLo, dHi;
            public float skew;
            public float t0, dur;
            public float maxAge;
            public float px;
            public float alpha;
            public int total, done;
            public SwingGoreBody from;
        }
    }
}
