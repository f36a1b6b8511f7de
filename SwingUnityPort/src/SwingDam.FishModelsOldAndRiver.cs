/*
 * Builds meshes and painted skins for an older set of fish models, draws batches of fish with
 * per-instance phase and swim values, and sets up the river's school of fusiliers. The mesh
 * builders append vertices and indices through local helpers and pass the finished Mesh to OwnOld.
 * The skin builders give PaintOld a colour function of (u, v). DrawOld advances each kind's stroke
 * phases at most once per frame, records or takes state through SwingReplay, then draws instanced
 * or one by one. RiverMake sizes the parallel per-fish arrays and seeds them from a fixed-seed
 * random, and RiverBall places resting offsets above the sampled seabed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // ------------------------------------------------------------------ meshes + skins

        static Mesh JellyMeshOld()                    // a dome bell, with ribbons hanging under it
        {
            // These lists are shared by the bell loops and the local Ribbon, which reads v.Count
            // as its base, so the indices stay right in either order of building.
            var v = new List<Vector3>(512); var n = new List<Vector3>(512);
            var uv = new List<Vector2>(512);
            var t = new List<int>(1024);
            // Each ribbon is 9 vertex pairs (i = 0..8) running len downward from top, tapering to
            // 40% of w at the bottom (1 - 0.6), joined by 8 quads. Every vertex gets the same
            // normal Cross(across, up), so a ribbon is a flat sheet. UV v goes from 0.5 at the top
            // to 0 at the tip, so ribbons use the lower half of the texture and the bell the upper
            // half (1 down to 0.5).
            void Ribbon(Vector3 top, float len, float w, Vector3 across)
            {
                // Pair i of this strip sits at b + 2i (left edge) and b + 2i + 1 (right edge).
                int b = v.Count;
                for (int i = 0; i <= 8; i++)
                {
                    float s = i / 8f;
                    Vector3 c = top + Vector3.down * (len * s);
                    float ww = w * (1f - s * 0.6f);
                    v.Add(c - across * ww); n.Add(Vector3.Cross(across, Vector3.up)); uv.Add(new Vector2(0f, 0.5f - s * 0.5f));
                    v.Add(c + across * ww); n.Add(Vector3.Cross(across, Vector3.up)); uv.Add(new Vector2(1f, 0.5f - s * 0.5f));
                }
                for (int i = 0; i < 8; i++)
                {
                    // k is the left vertex of row i, and the two triangles join row i to row i +
                    // 1.
                    int k = b + i * 2;
                    t.Add(k); t.Add(k + 2); t.Add(k + 1);
                    t.Add(k + 1); t.Add(k + 2); t.Add(k + 3);
                }
            }
            // the bell: a dome, 6 rings of 14 meridians
            for (int r = 0; r <= 6; r++)
                for (int m = 0; m <= (int)MegY1; m++)
                {
                    // phi runs from 0 at the pole to PI/2 at the rim, so the bell is a
                    // half-ellipsoid 0.38 wide and 0.32 tall, with its rim at y = 0. Because m
                    // runs up to (int)MegY1 inclusive, the seam column is duplicated, and u can
                    // run the full 0..1 without wrapping.
                    float phi   = r / 6f * Mathf.PI * 0.5f;      // 0 top - PI/2 the rim
                    float theta = m / MegY1 * Mathf.PI * 2f;
                    Vector3 p = new Vector3(Mathf.Cos(theta) * Mathf.Sin(phi) * 0.38f, Mathf.Cos(phi) * 0.32f,
                                            Mathf.Sin(theta) * Mathf.Sin(phi) * 0.38f);
                    v.Add(p); n.Add(p.normalized); uv.Add(new Vector2(m / MegY1, 1f - r / 6f * 0.5f));
                }
            for (int r = 0; r < 6; r++)
                for (int m = 0; m < (int)MegY1; m++)
                {
                    // Each ring holds (int)MegY1 + 1 vertices. a is this ring's vertex, and b is
                    // the same meridian one ring lower.
                    int a = r * ((int)MegY1 + 1) + m; int b = a + (int)MegY1 + 1;
                    t.Add(a); t.Add(b); t.Add(a + 1);
                    t.Add(a + 1); t.Add(b); t.Add(b + 1);
                }
            // four ribbons hanging from the middle
            for (int k = 0; k < 4; k++)
            {
                // Four ribbons sit 90° apart, 0.05 from the axis. across is the circle's tangent,
                // so each sheet faces outward.
                float th = k * Mathf.PI * 0.5f;
                Ribbon(new Vector3(Mathf.Cos(th) * 0.05f, 0.02f, Mathf.Sin(th) * 0.05f), 1.1f, PitHeight,
                       new Vector3(-Mathf.Sin(th), 0f, Mathf.Cos(th)));
            }
            // the tentacles, from underneath
            for (int k = 0; k < 8; k++)
            {
                // Eight tentacles sit 45° apart, offset by 0.2 rad. They hang from 95% of the bell
                // radius on the rim plane, each 1.7 long.
                float th = k * Mathf.PI * 0.25f + 0.2f;
                Ribbon(new Vector3(Mathf.Cos(th) * 0.38f * 0.95f, 0f, Mathf.Sin(th) * 0.38f * 0.95f), 1.7f, LightFloorLift,
                       new Vector3(-Mathf.Sin(th), 0f, Mathf.Cos(th)));
            }
            var mesh = new Mesh { name = "DamFishJelly" };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            // Expand(0.6) grows the bounds' size by 0.6 in total, which is 0.3 beyond the geometry
            // on each side.
            var bb = mesh.bounds; bb.Expand(0.6f); mesh.bounds = bb;
            return OwnOld(mesh);
        }
        static Mesh SharkMeshOld()          // the port's shark loft, round section, plus its fins
        {
            // Each Loft row is one station along the body: z, half-width rr, half-height bh and
            // centre height cy. RN = 20 vertices go around each ring.
            var lof = SwingShark.Loft;
            var slate = SwingShark.SlateColour; var belly = SwingShark.BellyColour; var ink = SwingShark.InkColour;
            int RN = 20;
            var v = new List<Vector3>(1024); var c = new List<Color>(1024);
            var t = new List<int>(2048);
            // Fin adds one single-colour triangle with its own three vertices. Like every vertex
            // here, it is shifted back by GiantMidZ.
            void Fin(Vector3 a, Vector3 b, Vector3 cc, Color col)
            {
                int i = v.Count;
                v.Add(a - Vector3.forward * GiantMidZ); v.Add(b - Vector3.forward * GiantMidZ); v.Add(cc - Vector3.forward * GiantMidZ);
                c.Add(col); c.Add(col); c.Add(col);
                t.Add(i); t.Add(i + 1); t.Add(i + 2);
            }
            // Box gives each of the six faces its own four vertices, so RecalculateNormals later
            // shades them flat instead of averaging the corners.
            void Box(Vector3 ct, Vector3 s, Color col)
            {
                Vector3 h = s * 0.5f;
                Vector3[] nm = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                foreach (var f in nm)
                {
                    // u is picked so it is never parallel to the face normal f, and w = f × u
                    // completes the face's frame. The corners lie at ±h along u and w.
                    Vector3 u = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                    Vector3 w = Vector3.Cross(f, u);
                    Vector3 cbtn = ct + Vector3.Scale(f, h) - Vector3.forward * GiantMidZ;
                    Vector3 du = Vector3.Scale(u, h), dw = Vector3.Scale(w, h);
                    int i = v.Count;
                    v.Add(cbtn - du - dw); v.Add(cbtn + du - dw); v.Add(cbtn + du + dw); v.Add(cbtn - du + dw);
                    for (int x = 0; x < 4; x++) c.Add(col);
                    t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
                }
            }
            int ll = lof.GetLength(0);
            // an[s, k] keeps the vertex index of ring s, position k, for stitching the rings
            // together and for the end fans.
            int[,] an = new int[ll, RN];
            for (int s = 0; s < ll; s++)
                for (int k = 0; k < RN; k++)
                {
                    float th = k / (float)RN * Mathf.PI * 2f;
                    float z = lof[s, 0], rr = lof[s, 1], bh = lof[s, 2], cy = lof[s, 3];
                    v.Add(new Vector3(Mathf.Cos(th) * rr, cy + Mathf.Sin(th) * bh, z - GiantMidZ));
                    float side = Mathf.Sin(th);
                    // side = sin(th) is +1 on top and -1 underneath. The belly/slate edge sits at
                    // side = -0.20 + 0.10·sin(2.3z), which wavers along the body, and the colours
                    // blend over ±0.12 around it. At z = 0 the edge is at -0.20: side -0.32 gives
                    // pure belly and side -0.08 pure slate.
                    float ramp = Mathf.SmoothStep(0f, 1f, (side - (-0.20f + 0.10f * Mathf.Sin(z * 2.3f)) + 0.12f) / 0.24f);
                    c.Add(Color.Lerp(belly, slate, ramp));
                    an[s, k] = v.Count - 1;
                }
            for (int s = 0; s + 1 < ll; s++)
                for (int k = 0; k < RN; k++)
                {
                    // kk wraps the last position back to 0, which closes each ring.
                    int kk = (k + 1) % RN;
                    t.Add(an[s, k]); t.Add(an[s, kk]); t.Add(an[s + 1, kk]);
                    t.Add(an[s, k]); t.Add(an[s + 1, kk]); t.Add(an[s + 1, k]);
                }
            // Two single apex vertices close the first ring (nose, z 3.58) and the last ring
            // (tail, z -2.72) as triangle fans. The two fans are wound in opposite orders because
            // they cap opposite ends.
            int nose = v.Count; v.Add(new Vector3(0f, -0.05f, 3.58f - GiantMidZ)); c.Add(slate);
            int tail = v.Count; v.Add(new Vector3(0f, 0f, -2.72f - GiantMidZ)); c.Add(slate);
            for (int k = 0; k < RN; k++)
            {
                t.Add(nose); t.Add(an[0, (k + 1) % RN]); t.Add(an[0, k]);
                t.Add(tail); t.Add(an[ll - 1, k]); t.Add(an[ll - 1, (k + 1) % RN]);
            }
            Fin(new Vector3(0f, 0.72f, 0.95f), new Vector3(0f, RiverScale, -0.25f), new Vector3(0f, 1.75f, -0.4f), slate);        // dorsal
            // sgn mirrors the pectoral pair across x = 0.
            foreach (float sgn in new[] { -1f, 1f })
            {
                Fin(new Vector3(sgn * LightBeamEnd, -0.32f, YColRank), new Vector3(sgn * 0.66f, -0.36f, FinSink), new Vector3(sgn * YStartLat, -0.8f, 0.15f), Color.Lerp(slate, belly, 0.25f));
            }
            Fin(new Vector3(0f, 0.1f, -2.85f), new Vector3(0f, -0.05f, -2.65f), new Vector3(0f, YColRank, -3.85f), slate);       // the caudal, two lobes
            Fin(new Vector3(0f, -0.05f, -2.85f), new Vector3(0f, 0.05f, -2.7f), new Vector3(0f, -0.95f, -3.55f), slate);
            Fin(new Vector3(0f, -0.62f, -1.2f), new Vector3(0f, -0.52f, -1.7f), new Vector3(0f, -0.95f, -1.85f), belly);          // anal
            foreach (float sgn in new[] { -1f, 1f })
            {
                Box(new Vector3(sgn * 0.47f, 0.10f, 2.35f), new Vector3(0.06f, 0.09f, 0.09f), ink);                                // ported eye
                for (int k = 0; k < 5; k++) Box(new Vector3(sgn * 0.79f, -0.02f, 1.62f - k * 0.12f), new Vector3(0.03f, 0.46f, 0.025f), ink);   // the striping
            }
            Box(new Vector3(0f, 1.28f, GiantMidZ), new Vector3(0.05f, 0.18f, 0.14f), new Color(0.98f, 0.82f, 0.10f));              // an amber flasher
            var mesh = new Mesh { name = "DamFishShark" };
            // Colour comes only from vertex colours. Every UV is (0.5, 0.5), so any texture on the
            // material is sampled at a single point.
            mesh.SetVertices(v); mesh.SetColors(c); mesh.SetTriangles(t, 0);
            var uv = new Vector2[v.Count];
            for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(0.5f, 0.5f);
            mesh.uv = uv;
            // Normals are computed after all parts are added. The body rings share vertices and
            // shade smoothly, while the fins and boxes use separate vertices and shade flat.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // Expand(1.5) adds 0.75 beyond the geometry on each side.
            var b2 = mesh.bounds; b2.Expand(1.5f); mesh.bounds = b2;
            return OwnOld(mesh);
        }

        static Texture2D BaitSkinOld()
        {
            Color masks = new Color(0.08f, 0.26f, 0.30f), ligs = new Color(0.80f, 0.84f, 0.88f), soft = new Color(0.95f, 0.96f, 0.97f);
            // Along u the colour is soft up to 0.3, blends to ligs by 0.45, holds ligs up to 0.68,
            // then blends to masks by 0.76.
            return PaintOld(128, 64, (u, v) =>
            {
                if (u > 0.95f && v > 0.95f) return new Color(LightBeamEnd, 0.68f, 0.72f);                                 // the port's cue-ball spot
                Color c = u > 0.68f ? Color.Lerp(ligs, masks, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.68f, 0.76f, u)))
                                            : Color.Lerp(soft, ligs, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.45f, u)));
                if (u > RiverScale && Mathf.Sin(v * 60f + Mathf.Sin(u * 30f) * 2f) > 0.55f) c *= 0.55f;                     // the light's fine lamp rings
                // This is a thin line where |u - 0.66| < 0.012 and v lies between 0.12 and 0.85,
                // pulled 60% toward teal.
                if (Mathf.Abs(u - 0.66f) < 0.012f && v > 0.12f && v < 0.85f) c = Color.Lerp(c, new Color(0.3f, 0.6f, 0.62f), 0.6f);
                // This is an eye centred at (LightBeamEnd, 0.07): a dark pupil inside radius 0.02
                // and a pale ring out to 0.035.
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(LightBeamEnd, 0.07f));
                if (d < 0.035f) c = d < 0.02f ? new Color(0.02f, 0.02f, 0.03f) : new Color(0.85f, 0.85f, 0.75f);
                return c;
            }, false, false);
        }
        static Texture2D GrouperSkinOld()
        {
            return PaintOld(128, 64, (u, v) =>
            {
                if (u > 0.95f && v > 0.95f) return new Color(0.20f, 0.18f, 0.13f);
                // A low-frequency noise sets the base blend between two browns. A finer, offset
                // noise above 0.72 adds pale spots.
                float ns = SmoothNoiseOld(u * 9f, v * 14f);
                Color c = Color.Lerp(new Color(0.24f, 0.21f, 0.14f), new Color(0.42f, 0.38f, 0.27f), ns);
                float sp = SmoothNoiseOld(u * 22f + 4f, v * 30f);
                if (sp > 0.72f) c = Color.Lerp(c, new Color(0.62f, 0.58f, 0.45f), 0.6f);
                // InverseLerp(0.30, 0.08, u) is 0 for u ≥ 0.30 and 1 for u ≤ 0.08, so the
                // lightening grows toward u = 0 and reaches at most 70%.
                c = Color.Lerp(c, new Color(0.52f, 0.47f, 0.36f), Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 0.08f, u)) * 0.7f);
                float d = Vector2.Distance(new Vector2(u, v), new Vector2(0.64f, 0.10f));
                // This is an eye at (0.64, 0.10): dark inside radius 0.016, amber out to 0.03.
                if (d < 0.03f) c = d < 0.016f ? new Color(0.02f, 0.02f, 0.02f) : new Color(0.70f, 0.55f, 0.20f);
                return c;
            }, false, false);
        }
        static Texture2D MantaSkinOld()
        {
            Color dark = new Color(0.08f, 0.09f, 0.11f);
            return PaintOld(128, 128, (u, v) =>
            {
                if (u > 0.97f && v > 0.97f) return new Color(0.92f, 0.93f, 0.92f);
                Color c = dark;
                // gu is the distance from the centre line u = 0.5, so the pattern mirrors left to
                // right.
                float gu = Mathf.Abs(u - 0.5f);
                // The band's centre line v = 0.55 + (gu - 0.08)·0.7 rises from 0.55 at gu 0.08 to
                // 0.704 at gu 0.30, with half-width 0.09. The v > 0.55 test trims its lower edge.
                if (v > 0.55f && v < 0.85f && gu > 0.08f && gu < 0.30f && Mathf.Abs(v - 0.55f - (gu - 0.08f) * 0.7f) < 0.09f)
                    c = Color.Lerp(c, new Color(0.62f, 0.64f, 0.66f), 0.8f);                                                          // V of pale grey
                c *= 0.9f + 0.2f * SmoothNoiseOld(u * 18f, v * 18f);                                                                      // mottling
                return c;
            }, false, false);
        }
        static Texture2D StingraySkinOld()
        {
            return PaintOld(64, 64, (u, v) =>
            {
                if (u > 0.97f && v > 0.97f) return new Color(0.90f, 0.88f, 0.84f);
                Color c = Color.Lerp(new Color(0.42f, 0.37f, 0.28f), new Color(0.60f, 0.53f, 0.40f),
                                     SmoothNoiseOld(u * 7f, v * 7f));
                // Wherever the fine noise exceeds 0.74, the colour is replaced by a flat blue, not
                // blended.
                if (SmoothNoiseOld(u * 26f, v * 26f) > 0.74f) c = new Color(0.2f, 0.32f, 0.5f);                                           // blue spots
                return c;
            }, false, false);
        }

        // ------------------------------------------------------------------ drawing

        static void DrawOld(KindOld k)
        {
            // Nothing is drawn if the kind, its mesh or its material is missing.
            if (k == null || k.mesh == null || k.mat == null) return;
            // A beat in (-1.5, 0) is an unresolved marker and is replaced here once. For the two
            // fish shaders it becomes _Speed, or 1 if that property is missing. Otherwise it
            // becomes -2, which lies outside the range, so the check is not repeated, and which is
            // not positive, so beats stay off.
            if (k.beat < 0f && k.beat > -1.5f && k.mat != null)                          // the seabed carpet's curl shaders share the name…
            {
                var sc = k.mat.shader != null ? k.mat.shader.name : ""; // …but their _Speed is the time scale the carpet's own lean runs on,
                k.beat = sc == "Swing/SeaFish" || sc == "Swing/SeaOldFish" ? (k.mat.HasProperty("_Speed") ? k.mat.GetFloat("_Speed") : 1f) : -2f;
            }   // not the fish's in-stride cycles — so their vessel keeps the default curl instead of reading a wrong push
            // Phases advance only for a positive beat with both phase and swim arrays present.
            // Otherwise the static phase array is drawn.
            bool beats = k.beat > 0f && k.phase != null && k.swim != null;
            if (beats)                                                                    // the park's own bodies drive off their own clock, so a
            {                                                                             // back-swimmer's friends ease through the ring instead of snapping
                // stroke starts as a copy of phase, so each fish's running cycle begins at its own
                // phase. It is copied again if the phase length changes.
                if (k.stroke == null || k.stroke.Length != k.phase.Length) k.stroke = (float[])k.phase.Clone();
            }
            // beatFrame limits the advance to once per frame, even if this kind is drawn more than
            // once in that frame. During replay the phases are not advanced, so the recorded ones
            // are used.
            if (beats && !SwingReplay.Replaying && k.beatFrame != Time.frameCount)
            {
                k.beatFrame = Time.frameCount;
                // stride is dt·2π·beat radians, and each fish runs at 0.35 + 0.65·swim of it. With
                // beat 1 and dt 0.02, stride ≈ 0.126, and a fish with swim 0.5 advances 0.675 of
                // that, ≈ 0.085 rad. The result wraps into [0, 2π).
                float stride = Time.deltaTime * 6.2832f * k.beat;
                // nb is the shortest of count, stroke and swim, so no index runs past an array.
                int nb = Mathf.Min(k.count, Mathf.Min(k.stroke.Length, k.swim.Length));
                for (int i = 0; i < nb; i++)
                    k.stroke[i] = Mathf.Repeat(k.stroke[i] + stride * (0.35f + 0.65f * k.swim[i]), 6.2832f);
            }
            var drawn = k.m;
            var ph = beats ? k.stroke : k.phase;
            var sw = k.swim;
            int cnt = k.count;
            if (SwingReplay.Replaying)
            {
                // During replay, the recorded matrices and count replace the live ones when
                // DrawnAt succeeds. Recorded phases and swim values are used only when their
                // lengths match the live arrays. Outside replay, the live state is handed to
                // SwingReplay.Drawn.
                if (SwingReplay.DrawnAt(k, out var omo, out var ops, out var osw, out int ocn, beats ? 6.2832f : 0f, 0f))
                { drawn = omo; cnt = ocn; if (ops != null && ph != null && ops.Length == ph.Length) ph = ops; if (osw != null && sw != null && osw.Length == sw.Length) sw = osw; }
            }
            else SwingReplay.Drawn(k, k.m, ph, k.swim, k.count);
            if (SystemInfo.supportsInstancing)
            {
                // The instanced path sets the per-instance arrays once and draws cnt instances
                // with shadows and light probes off. The fallback reuses the same props,
                // overwriting the two floats before each single draw.
                k.props.SetFloatArray("_Phase", ph);
                k.props.SetFloatArray("_Swim", sw);
                Graphics.DrawMeshInstanced(k.mesh, 0, k.mat, drawn, cnt, k.props,
                    UnityEngine.Rendering.ShadowCastingMode.Off, false, 0, null, UnityEngine.Rendering.LightProbeUsage.Off);
            }
            else
                for (int i = 0; i < cnt; i++)
                {
                    k.props.SetFloat("_Phase", ph[i]);
                    k.props.SetFloat("_Swim", sw[i]);
                    Graphics.DrawMesh(k.mesh, drawn[i], k.mat, 0, null, 0, k.props, false, false, false);
                }
        }
        static Matrix4x4 PoseOld(Vector3 p, Vector3 fwd, float bank = 0f, float scale = 1f)
        {
            // A near-zero forward falls back to +Z, since LookRotation needs a non-zero direction.
            if (fwd.sqrMagnitude < 1e-6f) fwd = Vector3.forward;
            // The look rotation with up kept at Vector3.up is rolled by bank degrees about its
            // forward axis, then premultiplied by _rot. Scale is uniform.
            var rot = _rot * Quaternion.LookRotation(fwd.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, bank);
            return Matrix4x4.TRS(W(p), rot, Vector3.one * scale);
        }

        // the river's fish
        static void RiverMake(int n)
        {
            // The river is cleared first, so if n ≤ 0 or the material is missing it stays absent,
            // with _river null and _riverN 0.
            _river = null; _riverN = 0;
            if (n <= 0) return;
            var skin = SeaOwn(FusilierSkin());
            var mat = SeaFishMat("DamFishFusilier", skin, 0.46f, 0.04f, 0.9f, 3.4f, 0.5f, 0f, 1f, 1.7f, 0.3f);
            if (mat == null) { Debug.LogWarning("[SWING] dam · sea river: no Swing/SeaFish here — the river is not made"); return; }
            _river = SeaKind("fusilier river", BaitMesh(), mat, n);
            _riverN = n;
            // Every per-fish array has length n and is indexed by fish number i.
            _rvLag = new float[n]; _rvOPhi = new float[n]; _rvOD = new float[n]; _rvRand = new float[n];
            _rvFlee = new float[n]; _rvPush = new float[n]; _rvGo = new float[n];
            _rvHubPhi = new float[n]; _rvHubD = new float[n];
            _rvWait = new Vector3[n]; _rvPark = new Vector3[n];
            _rvPos = new Vector3[n]; _rvFwd = new Vector3[n]; _rvFrom = new Vector3[n]; _rvFromP = new Vector3[n]; _rvRes = new Vector3[n];
            _rvHub = new Vector3[n]; _rvExit = new Vector3[n]; _rvExitP = new Vector3[n]; _rvAt = new byte[n]; _rvVia = new byte[n]; _rvKeep = new bool[n];
            // The fixed seed gives the same layout on every run. R() returns values in [0, 1).
            var rng = new System.Random(0x5C4001);
            float R() { return (float)rng.NextDouble(); }
            for (int i = 0; i < n; i++)
            {
                // Lag is uniform over a full cycle. OPhi is uniform in [-1, 1).
                _rvLag[i] = R() * 2f * Mathf.PI;
                _rvOPhi[i] = R() * 2f - 1f;
                _rvOD[i] = (R() + R()) * 0.5f;   // a triangular 0..1
                _rvRand[i] = R();
                // The hub angle stays within PI/2 ± 0.15 rad, about 1.42 to 1.72.
                _rvHubPhi[i] = Mathf.PI * 0.5f + (R() - 0.5f) * 0.3f;   // ~ around the bay, facing the bottleneck mouth it knows
                _rvHubD[i] = 4.4f + 0.8f * R();                          //   4.4-5.2 at RvHubS — just off the platform, clear of the ramp
                _rvHub[i] = RiverTubeAt(RvHubS, _rvHubPhi[i], _rvHubD[i]);
                // _rvExit packs the three RiverTubeAt arguments: x from 44.7 to 46.7, an angle
                // from 0.62π to 0.92π, and a distance from 1 to 1.9. _rvExitP is the point they
                // give.
                _rvExit[i] = new Vector3(44.7f + 2f * R(), Mathf.PI * (0.62f + 0.3f * R()), 1f + 0.9f * R());   // shortly inshore of the bottleneck, off the drop
                _rvExitP[i] = RiverTubeAt(_rvExit[i].x, _rvExit[i].y, _rvExit[i].z);
                // Fish 0, 20, 40 … are flagged, one in every 20. For n = 50 that is 3 fish.
                _rvKeep[i] = i % 20 == 0;   // one led straight back, every so often
                _rvFwd[i] = Vector3.back;
            }
            // Both balls draw from the same rng after the per-fish loop, so changing this order or
            // the loop changes every placement. Each call returns how many fish needed more than
            // one try.
            int st = RiverBall(_rvWait, RvWaitC, 2.5f, 1.6f, rng), ss = RiverBall(_rvPark, RvParkC, 2.2f, 1.0f, rng);
            Debug.Log($"[SWING] dam · sea river: {n} fusiliers; the ball they wait in at ({RvWaitC.x:0}, {RvWaitC.z:0}) kept 1.6 m over the canyon's terraces ({st} of them placed again), the park behind the Gate at ({RvParkC.x:0}, {RvParkC.z:0}) kept 1 m over its rock ({ss})");
        }
        static int RiverBall(Vector3[] into, Vector3 c, float radius, float clear, System.Random r)
        {
            // floor5 holds, for 11 rings from the centre out to radius, the highest ground over 16
            // directions plus clear. This gives a conservative floor for each horizontal distance.
            int slots = 16, steps = 10;
            var floor5 = new float[steps + 1];
            for (int ri = 0; ri <= steps; ri++)
            {
                float rad = radius * ri / steps;
                float f = -999f;
                for (int k = 0; k < slots; k++)
                { float th = k / (float)slots * 2f * Mathf.PI; f = Mathf.Max(f, SeaGround(c.x + rad * Mathf.Cos(th), c.z + rad * Mathf.Sin(th))); }
                floor5[ri] = f + clear;
            }
            int fails = 0;
            for (int i = 0; i < into.Length; i++)
            {
                // If all 60 tries fail, the fish falls back to a point straight above the centre
                // at 0.85·radius.
                Vector3 keep = new Vector3(0f, radius * 0.85f, 0f); bool ok = false;
                for (int tr = 0; tr < 60 && !ok; tr++)
                {
                    // Points outside the unit sphere are rejected, and tr-- means they do not use
                    // up one of the 60 tries.
                    Vector3 u = new Vector3((float)r.NextDouble() * 2f - 1f, (float)r.NextDouble() * 2f - 1f, (float)r.NextDouble() * 2f - 1f);
                    if (u.sqrMagnitude > 1f) { tr--; continue; }
                    Vector3 q = u * radius;
                    // tt maps horizontal distance to a ring index, and t0 is capped at steps - 1
                    // so that t0 + 1 stays valid. With radius 2.5 and distance 1.1, tt = 4.4, so
                    // the floor lies 40% of the way from floor5[4] to floor5[5].
                    float tt = new Vector2(q.x, q.z).magnitude / radius * steps;
                    int t0 = Mathf.Min(steps - 1, (int)tt);
                    float floor = Mathf.Lerp(floor5[t0], floor5[t0 + 1], Mathf.Clamp01(tt - t0));
                    // A point is accepted when it lies at least 0.15 above the interpolated floor
                    // and DryAt(c + q, 0.5) is false.
                    ok = (c.y + q.y - 0.15f >= floor) && !DryAt(c + q, 0.5f);
                    // fails counts only a failed first try, so it counts fish that had to be
                    // placed again, not the total number of retries.
                    if (ok) keep = q; else if (tr == 0) fails++;
                }
                into[i] = keep;
            }
            return fails;
        }
    }
}
