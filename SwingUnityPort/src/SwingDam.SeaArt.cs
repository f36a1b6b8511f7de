/*
 * Generates the procedural textures and meshes for the sea scene. SeaTexturesOld runs once: after
 * SeaTextures it copies the shared textures into the fields with the Old suffix, then paints rock,
 * kelp, a silhouette strip and a soft dot through PaintOld, which samples a colour function at
 * pixel centres. SmoothNoiseOld and Hash01Old supply the value noise those colour functions use.
 * FishLoftOld turns a table of body stations plus fin polygons into a fish mesh, and BaitMeshOld
 * and GrouperMeshOld feed it fixed tables. RayMeshOld builds a flat ray or manta body; each mesh
 * and painted texture passes through OwnOld.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam
    {
        /// <summary>
        /// Later calls return at once because _causticTexOld is set below. SeaTextures must fill
        /// the shared fields before they are copied.
        /// </summary>
        static void SeaTexturesOld()
        {
            if (_causticTexOld != null) return;
            SeaTextures();
            _causticTexOld = _causticTex; _noiseTexOld = _noiseTex; _sandTexOld = _sandTex;
            _streakTexOld = _streakTex; _dropTexOld = _dropTex; _bubbleTexOld = _bubbleTex;
            // Rock: two noise octaves blend dark stone into light stone. A thin band, where
            // another noise lies between 0.47 and 0.5, is darkened to 55%. Two further noises tint
            // patches wherever they pass their thresholds, and the tint grows three times as fast
            // as the excess.
            _rockTexOld = PaintOld(128, 128, (u, v) =>
            {
                float n = SmoothNoiseOld(u * 6, v * 6) * 0.6f + SmoothNoiseOld(u * Ring1, v * Ring1) * ShaftT;
                var c = Color.Lerp(new Color(0.24f, 0.23f, 0.21f), new Color(0.46f, 0.43f, 0.38f), n);
                float band = SmoothNoiseOld(u * 11 + 3, v * 3);
                if (band > 0.47f && band < 0.5f) c *= 0.55f;
                float kelp = SmoothNoiseOld(u * 4 + 9, v * 4 + 2);
                if (kelp > LightBeamEnd) c = Color.Lerp(c, new Color(0.17f, 0.3f, 0.14f), (kelp - LightBeamEnd) * 3f);
                float o = SmoothNoiseOld(u * 9 + 5, v * 9 + 11);
                if (o > FinSink) c = Color.Lerp(c, new Color(LightBeamEnd, 0.36f, 0.42f), (o - FinSink) * 3f);
                return c;
            });
            // Kelp, with alpha: a stem fills the middle tenth of the width, and the height splits
            // into ten leaf segments. Side flips each segment, so v=0.05 (segment 0) puts blades
            // right of the stem and v=0.15 puts them on the left. off is the distance from the
            // stem on the current side, and blade pixels count as opaque only above 0.15, which
            // gives hard edges.
            _kelpTexOld = PaintOld(64, 256, (u, v) =>
            {
                float stem = Mathf.Abs(u - 0.5f) < 0.05f ? 1f : 0f;
                float ef = Mathf.Repeat(v * 10, 1f);
                float side = Mathf.Floor(v * 10) % 2 == 0f ? 1f : -1f;
                float off = (u - 0.5f) * side;
                float blade = off > 0 && off < HybridRoomLux
                    ? Mathf.Clamp01(1f - Mathf.Abs(ef - 0.5f - off * 0.6f) / (SchBaitLen * (1f - off * 1.6f))) : 0f;
                float a = Mathf.Max(stem, blade > 0.15f ? 1f : 0f);
                var c = Color.Lerp(new Color(0.3f, 0.26f, PitHeight), new Color(0.55f, 0.47f, 0.14f), blade * Mathf.Clamp01(off * 3f));
                c.a = a; return c;
            }, true);
            // Column heights for the silhouette's rock ridge, one per texel column, taken from two
            // noise octaves along a fixed row.
            var rockHeights = new float[256];
            for (int i = 0; i < 256; i++)
            {
                float ph = (i + 0.5f) / 256f;
                rockHeights[i] = 0.25f + 0.45f * (SmoothNoiseOld(ph * 5, 0.5f) * 0.6f + SmoothNoiseOld(ph * 13, 3.5f) * ShaftT);
            }
            // Nine stalks get hashed positions and heights. Their sway and half width are
            // tabulated per texel row, so the paint callback only indexes arrays.
            var stalkX = new float[9]; var stalkHeight = new float[9];
            var sway = new float[128, 9]; var halfWidth = new float[128, 9];
            for (int k = 0; k < 9; k++)
            {
                stalkX[k] = Hash01Old(k * 3.7f, 1); stalkHeight[k] = 0.55f + ShaftT * Hash01Old(k * 1.3f, 2);
                for (int j = 0; j < 128; j++)
                {
                    float vv = (j + 0.5f) / 128f;
                    sway[j, k] = Mathf.Sin(vv * 9 + k) * LightFloorLift;
                    halfWidth[j, k] = 0.006f + 0.01f * Mathf.Abs(Mathf.Sin(vv * 40 + k));
                }
            }
            _silTexOld = PaintOld(256, 128, (u, v) =>
            {
                // PaintOld samples pixel centres, so v*128 and u*256 give row and column indices
                // of exactly 0..127 and 0..255.
                int j = (int)(v * 128);
                bool rock = v < rockHeights[(int)(u * 256)];
                // Repeat(...+0.5)-0.5 gives the signed horizontal distance to a stalk, wrapped
                // into -0.5..0.5. Stalks near one edge therefore continue across the other, and
                // the strip tiles sideways.
                for (int k = 0; k < 9 && !rock; k++)
                    rock = v < stalkHeight[k] &&
                        Mathf.Abs(Mathf.Repeat(u - stalkX[k] + sway[j, k] + 0.5f, 1f) - 0.5f) < halfWidth[j, k];
                // Red rises with height, and alpha is 1 only on rock or stalk, so everything else
                // is transparent.
                return new Color(0.3f + ShaftT * v, 0, 0, rock ? 1 : 0);
            }, true);
            // Soft round dot: alpha is (1-2d)^2 for distance d from the centre, 1 at the middle
            // and 0 from d=0.5 outward.
            _dotTexOld = PaintOld(SchSlots, SchSlots, (u, v) =>
            {
                float a = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(u, v), new Vector2(0.5f, 0.5f)) * 2f);
                return new Color(1, 1, 1, a * a);
            }, true);
        }

        /// <summary>
        /// Calls f once per pixel with its centre mapped into 0..1, e.g. (0.5/w, 0.5/h) for the
        /// first pixel, and fills rows from y=0 upward in the order SetPixels expects. Alpha is
        /// forced opaque unless alpha is true, and linear selects a linear colour texture. Apply
        /// generates the mipmaps and keeps the texture readable.
        /// </summary>
        static Texture2D PaintOld(int w, int h, Func<float, float, Color> f, bool alpha = false, bool linear = false)
        {
            var px = new Color[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                var c = f((x + 0.5f) / w, (y + 0.5f) / h);
                if (!alpha) c.a = 1f;
                px[y * w + x] = c;
            }
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 2;
            t.SetPixels(px);
            t.Apply(true, false);
            return OwnOld(t);
        }

        /// <summary>
        /// Sine-based hash that returns the fractional part, always in [0,1). Equal inputs give
        /// equal outputs, so the painted textures come out the same on every run.
        /// </summary>
        static float Hash01Old(float x, float y)
        {
            float v = Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.547f;
            return v - Mathf.Floor(v);
        }

        /// <summary>
        /// Value noise: hashes the four integer corners around (x, y) and blends them bilinearly
        /// with smoothstep weights 3u²-2u³. At x=2.5 the weight is 0.5, halfway between columns 2
        /// and 3. The result stays in [0,1).
        /// </summary>
        static float SmoothNoiseOld(float x, float y)
        {
            int xi = Mathf.FloorToInt(x), yi = Mathf.FloorToInt(y);
            float u = x - xi, v = y - yi;
            u = u * u * (3 - 2 * u); v = v * v * (3 - 2 * v);
            return Mathf.Lerp(
                Mathf.Lerp(Hash01Old(xi, yi), Hash01Old(xi + 1, yi), u),
                Mathf.Lerp(Hash01Old(xi, yi + 1), Hash01Old(xi + 1, yi + 1), u), v);
        }

        /// <summary>
        /// Each row of st is one station: [0] its position from nose (0) to tail (1), [1] half
        /// width, [2] half height and [3] vertical centre, all multiplied by L. A station at 0.3
        /// with L=0.46 sits at z=(0.5-0.3)*0.46=0.092, so the nose faces +z. Each station gets
        /// ring+1 vertices, and the last repeats the position of the first.
        /// </summary>
        static Mesh FishLoftOld(string name, float L, float[,] st, int ring,
            List<Vector3[]> fins, Color tint)
        {
            var v = new List<Vector3>(512); var uv = new List<Vector2>(512);
            var c = new List<Color>(512); var t = new List<int>(1024);
            int n = st.GetLength(0);
            var ri = new int[n, ring + 1];
            for (int j = 0; j < n; j++)
            {
                for (int k = 0; k <= ring; k++)
                {
                    float th = k / (float)ring * Mathf.PI * 2;
                    float x = (0.5f - st[j, 0]) * L;
                    float r = st[j, 1] * L, rv = st[j, 2] * L, rd = st[j, 3] * L;
                    v.Add(new Vector3(Mathf.Cos(th) * r, rd + Mathf.Sin(th) * rv, x));
                    // u follows the sine of the angle: the top maps to 0.98 and the bottom to
                    // 0.02, while left and right flanks at the same height share a texel. v runs
                    // with the station position.
                    uv.Add(new Vector2(0.5f + 0.5f * Mathf.Sin(th) * 0.96f, st[j, 0] * 0.94f));
                    c.Add(tint);
                    ri[j, k] = v.Count - 1;
                }
            }
            // Joins each station's ring to the next with two triangles per segment.
            for (int j = 0; j + 1 < n; j++)
                for (int k = 0; k < ring; k++)
                {
                    int a = ri[j, k], b = ri[j + 1, k], cc = ri[j + 1, k + 1], d = ri[j, k + 1];
                    t.Add(a); t.Add(d); t.Add(cc); t.Add(a); t.Add(cc); t.Add(b);
                }
            // One nose vertex at z=0.5L caps the front ring, and a centre vertex at the last
            // station's z caps the tail; the two fans are wound in opposite orders because the
            // caps face opposite ends.
            int nose = v.Count;
            v.Add(new Vector3(0, st[0, 3] * L, 0.5f * L)); uv.Add(new Vector2(0.5f, 0)); c.Add(tint);
            for (int k = 0; k < ring; k++) { t.Add(nose); t.Add(ri[0, k + 1]); t.Add(ri[0, k]); }
            int tailC = v.Count;
            v.Add(new Vector3(0, st[n - 1, 3] * L, (0.5f - st[n - 1, 0]) * L));
            uv.Add(new Vector2(0.5f, 0.94f)); c.Add(tint);
            for (int k = 0; k < ring; k++) { t.Add(tailC); t.Add(ri[n - 1, k]); t.Add(ri[n - 1, k + 1]); }
            // Each fin is fan-triangulated from its first vertex and scaled by L, and all its
            // vertices map to one texel near the UV corner.
            if (fins != null) foreach (var poly in fins)
                {
                    int b0 = v.Count;
                    for (int k = 0; k < poly.Length; k++) { v.Add(poly[k] * L); uv.Add(new Vector2(0.97f, 0.97f)); c.Add(tint); }
                    for (int k = 1; k + 1 < poly.Length; k++) { t.Add(b0); t.Add(b0 + k); t.Add(b0 + k + 1); }
                }
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetColors(c);
            mesh.SetTriangles(t, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Bounds grow in size by 0.3L on each axis.
            var bb = mesh.bounds; bb.Expand(L * 0.3f); mesh.bounds = bb;
            return OwnOld(mesh);
        }

        /// <summary>
        /// Eight stations and six three-point fins for a bait fish 0.46 long; the last two fins
        /// mirror each other in x.
        /// </summary>
        static Mesh BaitMeshOld()
        {
            var stations = new float[,] {
                {0.02f,LightFloorLift,0.014f,0}, {PitHeight,0.035f,0.05f,0.002f}, {0.16f,0.055f,0.085f,0.006f},
                {0.3f,0.065f,0.1f,0.008f}, {HybridRoomLux,0.06f,0.095f,0.008f}, {0.66f,0.04f,0.065f,0.005f},
                {0.8f,0.02f,0.032f,0.002f}, {0.88f,LightFloorLift,0.02f,0}
            };
            var fins = new List<Vector3[]> {
                new[]{V3(0,0.01f,-0.38f),V3(0,0.15f,-0.52f),V3(0,0.03f,-0.48f)},
                new[]{V3(0,-0.01f,-0.38f),V3(0,-0.15f,-0.52f),V3(0,-0.03f,-0.48f)},
                new[]{V3(0,0.1f,0.12f),V3(0,0.16f,0.04f),V3(0,0.1f,-0.02f)},
                new[]{V3(0,0.09f,-0.1f),V3(0,0.13f,-0.14f),V3(0,0.08f,-0.18f)},
                new[]{V3(0.05f,-0.03f,0.2f),V3(0.12f,-0.06f,0.12f),V3(0.05f,-0.04f,0.14f)},
                new[]{V3(-0.05f,-0.03f,0.2f),V3(-0.12f,-0.06f,0.12f),V3(-0.05f,-0.04f,0.14f)}
            };
            return FishLoftOld("DamFishBait", 0.46f, stations, PaneCracksMost, fins, Color.white);
        }

        /// <summary>
        /// Eight stations and eight fins with a 14-segment ring; the last two pairs of fins mirror
        /// each other in x.
        /// </summary>
        static Mesh GrouperMeshOld()
        {
            var stations = new float[,] {
                {0.01f,0.03f,0.03f,-0.02f}, {0.05f,0.08f,0.09f,-0.015f}, {0.13f,0.13f,0.16f,0f},
                {0.26f,0.165f,0.205f,0.01f}, {0.44f,0.17f,0.215f,0.02f}, {LightBeamEnd,0.135f,0.175f,0.02f},
                {0.77f,0.08f,SchAnthiasLen,LightFloorLift}, {0.86f,SeamW,0.075f,0.006f}
            };
            var fins = new List<Vector3[]> {
                new[]{V3(0,0,-0.35f),V3(0,0.16f,-0.46f),V3(0,0.1f,-0.53f),V3(0,-0.1f,-0.53f),V3(0,-0.16f,-0.46f)},
                new[]{V3(0,0.2f,0.2f),V3(0,0.3f,0.12f),V3(0,0.29f,0f),V3(0,0.27f,-0.14f),V3(0,0.2f,-0.22f)},
                new[]{V3(0,0.17f,-0.2f),V3(0,0.26f,-0.25f),V3(0,SchBaitLen,-0.33f),V3(0,0.12f,RvWalkTurn)},
                new[]{V3(0,-0.17f,-0.14f),V3(0,-0.25f,-0.2f),V3(0,-0.2f,-0.3f),V3(0,-0.11f,-0.3f)},
                new[]{V3(0.15f,-0.03f,0.15f),V3(0.29f,-0.08f,0.06f),V3(0.25f,-0.15f,0f),V3(0.13f,-0.08f,0.06f)},
                new[]{V3(-0.15f,-0.03f,0.15f),V3(-0.29f,-0.08f,0.06f),V3(-0.25f,-0.15f,0f),V3(-0.13f,-0.08f,0.06f)},
                new[]{V3(0.06f,-0.2f,0.12f),V3(0.1f,-0.29f,0.04f),V3(0.05f,-0.21f,0.05f)},
                new[]{V3(-0.06f,-0.2f,0.12f),V3(-0.1f,-0.29f,0.04f),V3(-0.05f,-0.21f,0.05f)}
            };
            return FishLoftOld("DamFishGrouper", YStartLat, stations, 14, fins, Color.white);
        }

        /// <summary>
        /// Builds a flat ray body from a top and a bottom grid of 25 by 11 vertices. They span x
        /// from -half to half and z from the trailing to the leading outline. Lead and Trail give
        /// that outline for ax, the distance from the centre line as a fraction of half: an ellipse
        /// for a stingray, whose wingtips pinch to a point, and a tapered wing for a manta.
        /// </summary>
        static Mesh RayMeshOld(float half, float nose, float tail, float tailLen, bool manta)
        {
            var v = new List<Vector3>(1024); var uv = new List<Vector2>(1024);
            var c = new List<Color>(1024); var t = new List<int>(2048);
            float Lead(float ax) => !manta
                ? nose * Mathf.Sqrt(Mathf.Max(0, 1 - ax * ax))
                : nose * (1 - 0.92f * Mathf.Pow(ax, 1.25f));
            float Trail(float ax) => !manta
                ? tail * Mathf.Sqrt(Mathf.Max(0, 1 - ax * ax))
                : tail * (1 - 0.75f * ax * ax) + 0.12f * ax;
            for (int side = 0; side < 2; side++)
            {
                int b = v.Count;
                const int seg = 24, seg2 = 10;
                for (int i = 0; i <= seg; i++)
                    for (int j = 0; j <= seg2; j++)
                    {
                        float x = Mathf.Lerp(-half, half, i / (float)seg);
                        float ax = Mathf.Abs(x) / half;
                        float z = Mathf.Lerp(Trail(ax), Lead(ax), j / (float)seg2);
                        // Thickness falls off towards the wingtips and follows a sine hump across
                        // the chord. The hump's argument runs from 0.15 to about 2.98, so it stays
                        // above zero. The top sheet is raised by half of it and the bottom sheet
                        // lowered by 0.35 of it.
                        float y = (manta ? 0.36f : 0.14f) * Mathf.Pow(1 - ax, YColRank) *
                                  Mathf.Sin(Mathf.Clamp01(j / (float)seg2) * Mathf.PI * 0.9f + 0.15f);
                        v.Add(new Vector3(x, side == 0 ? y * 0.5f : -y * 0.35f, z));
                        // Only the top sheet carries a real UV grid; the underside maps to a
                        // single texel.
                        uv.Add(side == 0 ? new Vector2(i / (float)seg * 0.94f, j / (float)seg2 * 0.94f) : new Vector2(0.985f, 0.985f));
                        c.Add(Color.white);
                    }
                for (int i = 0; i < seg; i++) for (int j = 0; j < seg2; j++)
                    {
                        int p = b + i * (seg2 + 1) + j, q = p + seg2 + 1;
                        // The bottom sheet uses the reverse vertex order, so it faces the opposite
                        // way from the top.
                        if (side == 0) { t.Add(p); t.Add(p + 1); t.Add(q + 1); t.Add(p); t.Add(q + 1); t.Add(q); }
                        else { t.Add(p); t.Add(q + 1); t.Add(p + 1); t.Add(p); t.Add(q); t.Add(q + 1); }
                    }
            }
            // tail sting and manta cephalic lobes as simple quads
            void Plate(Vector3 a, Vector3 b2, Vector3 c2, Vector3 d)
            {
                // Each plate adds four dark grey vertices, all at the UV centre, and two
                // triangles.
                int o = v.Count;
                v.Add(a); v.Add(b2); v.Add(c2); v.Add(d);
                for (int i = 0; i < 4; i++) { uv.Add(new Vector2(0.5f, 0.5f)); c.Add(new Color(0.25f, 0.25f, 0.27f)); }
                t.Add(o); t.Add(o + 1); t.Add(o + 2); t.Add(o); t.Add(o + 2); t.Add(o + 3);
            }
            // The sting runs from the centre of the trailing edge a further tailLen towards -z,
            // narrowing from 0.08 to 0.02 wide.
            Plate(new Vector3(-0.04f, 0, Trail(0)), new Vector3(0.04f, 0, Trail(0)), new Vector3(0.01f, 0, Trail(0) - tailLen), new Vector3(-0.01f, 0, Trail(0) - tailLen));
            // Manta lobes: one plate on each side, mirrored by s, reaching 0.36 to 0.38 ahead of
            // the nose and slightly below it.
            if (manta)
                foreach (float s in new[] { -1f, 1f })
                    Plate(new Vector3(s * (0.32f), 0, nose * 0.96f), new Vector3(s * 0.5f, 0, nose * 0.9f),
                          new Vector3(s * 0.46f, -0.08f, nose + 0.38f), new Vector3(s * 0.34f, -0.05f, nose + 0.36f));
            var mesh = new Mesh { name = manta ? "DamFishManta" : "DamFishStingray" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetColors(c);
            mesh.SetTriangles(t, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            // Bounds grow in size by 1 on each axis.
            var bb = mesh.bounds; bb.Expand(1f); mesh.bounds = bb;
            return OwnOld(mesh);
        }
    }
}
