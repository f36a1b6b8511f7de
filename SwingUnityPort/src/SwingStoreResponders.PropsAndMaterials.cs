/*
 * Builds the responders' props and the render resources they share. Helmets, breathing sets and
 * radios are assembled from primitive parts through Part, B and C, which divide positions and
 * sizes by U. A cached dome mesh, a rebuildable hose tube mesh, procedurally painted textures,
 * cached materials and 3-D text labels are created on first use and kept in static fields for
 * later calls. The file also tracks fire engines. NearestEngine, EngineNear and EngineAt search
 * the commandeered list first, then the active instance's store and city responses. Commandeer
 * moves an engine into that list, and Fresh clears the static state when the subsystems register.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreResponders : MonoBehaviour
    {
        static void Helmet(Transform head, bool chief)
        {
            // Stops if OnHead returns null; every helmet part hangs under the transform it
            // returns.
            var Sh = OnHead(head, "Fire helmet"); if (Sh == null) return;
            // chief selects the pale shell colour; everyone else gets the near-black one.
            var shell = Civ(chief ? 0xeeeeea : 0x101113, 0.22f);
            var trim = Civ(0xb8924a, 0.35f);
            var metal = Civ(0xd7e34a, 0.45f);
            var dark = Civ(0x111111, 0.5f);
            var glass = Civ(0xf2f2ee, 0.6f);
            // Every part hangs under one intermediate transform pitched -8° about X, so the whole
            // helmet tilts as a unit while each part keeps its offsets in helmet space.
            var Tilt = new GameObject("Tilt").transform;
            Tilt.SetParent(Sh, false);
            Tilt.localRotation = Quaternion.Euler(-8f, 0, 0);
            // Dome() has radius 0.5 and so a diameter of 1, which makes this scale the dome's
            // actual size.
            Part(Tilt, "Helmet dome", Dome(), shell, 0, 0.30f, -0.04f).localScale =
                new Vector3(2.40f, 2.64f, 2.68f) / U;
            // The scale set here replaces the one C sets, giving an elliptical brim that is longer
            // front to back (3.85) than across (3.05).
            C(Tilt, "Helmet brim", shell, 1.0f, 0.10f, 0, 0.31f, -0.42f, 1).localScale =
                new Vector3(3.05f, 0.05f, 3.85f) / U;
            B(Tilt, "Helmet comb", shell, 0.22f, 0.32f, 2.1f, 0, 1.56f, -0.12f);
            C(Tilt, "Helmet band", metal, 1.0f, 0.10f, 0, 0.52f, -0.04f, 1).localScale =
                new Vector3(2.46f, 0.10f, 2.74f) / U;
            B(Tilt, "Shield holder", trim, 0.46f, 0.24f, 0.18f, 0, 1.32f, 1.06f);
            // The front shield and its panel share the -14° pitch, which the number label copies
            // below.
            B(Tilt, "Front shield", dark, 1.06f, 1.16f, 0.08f, 0, 0.95f, 1.30f, -14f);
            B(Tilt, "Shield panel", glass, 0.68f, 0.52f, 0.09f, 0, 0.92f, 1.32f, -14f);
            // Label does not divide by U, so the position is scaled here. z 1.38 sits just ahead
            // of the panel at 1.32. Label returns null when no font is available.
            var tag = Label(Tilt, "7", new Vector3(0, 0.92f / U, 1.38f / U), 180f, 0.045f,
                new Color(0.72f, 0.05f, 0.05f));
            // Replaces Label's yaw-only rotation and adds the shield's -14° pitch so the number
            // lies flat on the panel.
            if (tag != null) tag.localRotation = Quaternion.Euler(-14f, 180f, 0);
            // Part turns shadow casting off on each renderer, so it is switched back on for
            // everything under the helmet.
            Shadows(Sh, true);
        }

        static void Scba(Transform ub)
        {
            if (ub == null) return;
            // The pack sits at the parent's origin and takes its layer, because Part copies each
            // parent's layer onto the new parts.
            var S = new GameObject("SCBA").transform;
            S.SetParent(ub, false);
            S.localPosition = Vector3.zero;
            S.localRotation = Quaternion.identity;
            S.gameObject.layer = ub.gameObject.layer;
            var black = Civ(0x141516, 0.6f);
            var body = Civ(0x2b2e33, 0.35f);
            var metal = Civ(0xe3c14b, 0.5f);
            var yellow = Civ(0xd4d9de, HoseLevel);
            var hose = Civ(0xc0201e, 0.6f);
            var glass = Civ(0x14222e, 0.08f);
            B(S, "Backplate", black, 1.55f, 3.00f, 0.28f, 0, 0.55f, -0.86f);
            C(S, "Bottle", body, 0.66f, 3.5f, 0, 0.35f, -1.62f, 1);
            // C scales the bottle's length to len: 0.35 ± 1.75 spans y -1.40 to 2.10, so this
            // sphere, twice the 0.66 radius across, caps the top at 2.10.
            Part(S, "Bottle top", SwingPrimitives.Sphere, body, 0, 2.10f, -1.62f).localScale =
                new Vector3(1.32f, 0.80f, 1.32f) / U;
            C(S, "Bottle band", metal, 0.68f, 0.26f, 0, 1.72f, -1.62f, 1);
            C(S, "Valve", yellow, 0.20f, 0.6f, 0, -1.55f, -1.62f, 1);
            C(S, "Valve wheel", black, 0.36f, 0.16f, 0, -1.82f, -1.62f, 1);
            C(S, "Regulator", hose, 0.22f, 0.5f, SirenPeak, -1.45f, -1.3f, 0);
            // x = -1 and x = 1 mirror each strap pair to both sides.
            foreach (var x in new[] { -1, 1 })
            {
                B(S, "Strap", black, 0.38f, 2.00f, HoseLevel, x * 0.55f, 0.95f, 0.70f);
                B(S, "Strap", black, 0.38f, 0.14f, 1.40f, x * 0.58f, 1.98f, 0.05f);
            }
            // RoundedBox receives sizes already divided by U, because Part divides only the
            // position.
            Part(S, "Mask", SwingPrimitives.RoundedBox(new Vector3(0.95f, 0.85f, 0.50f) / U, 0.2f / U, 6, 10),
                black, 0, 0.20f, 0.92f);
            B(S, "Mask lens", glass, 0.74f, 0.54f, 0.06f, 0, 0.30f, 1.18f);
            Shadows(S, true);
        }

        static void Shadows(Transform t, bool on)
        {
            // The true argument includes inactive children.
            foreach (var r in t.GetComponentsInChildren<MeshRenderer>(true))
                r.shadowCastingMode = on ? UnityEngine.Rendering.ShadowCastingMode.On
                    : UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>Dome from its apex down to the brim.</summary>
        static Mesh Dome()
        {
            // Built once and shared by every helmet.
            if (_dome != null) return _dome;
            var vs = new List<Vector3>();
            var nrm = new List<Vector3>();
            var tris = new List<int>();
            // A is the number of elevation rings from the brim (0) to the apex (π/2), and B is the
            // number of azimuth steps. B + 1 columns duplicate the seam vertex at 0 and 2π, so no
            // index has to wrap.
            int A = 8, B = 24;
            for (int a = 0; a <= A; a++)
            {
                float el = a / (float)A * Mathf.PI * 0.5f;
                for (int b = 0; b <= B; b++)
                {
                    float az = b / (float)B * Mathf.PI * 2f;
                    // At a = A, cos(el) is about 0, so the top ring collapses to the apex point
                    // (0, 0.5, 0).
                    var p = new Vector3(Mathf.Cos(el) * Mathf.Sin(az), Mathf.Sin(el),
                        Mathf.Cos(el) * Mathf.Cos(az)) * 0.5f;
                    vs.Add(p);
                    // For a sphere centred on the origin, the normal is the position direction.
                    nrm.Add(p.normalized);
                }
            }
            for (int a = 0; a < A; a++)
                for (int b = 0; b < B; b++)
                {
                    // k and k2 are the same column in neighbouring rings. The row stride is B + 1
                    // = 25, so k = 0 pairs with k2 = 25, and each quad becomes two triangles.
                    int k = a * (B + 1) + b, k2 = k + B + 1;
                    // Tri fixes the winding against the given normal, so the order of the indices
                    // passed in does not matter.
                    Tri(vs, tris, k, k + 1, k2, nrm[k]);
                    Tri(vs, tris, k + 1, k2 + 1, k2, nrm[k + 1]);
                }
            _dome = new Mesh { name = "Helmet dome" };
            _dome.SetVertices(vs);
            _dome.SetNormals(nrm);
            _dome.SetTriangles(tris, 0);
            _dome.RecalculateBounds();
            return _dome;
        }

        static Transform RadioProp(Transform parent)
        {
            var r = new GameObject("Radio").transform;
            r.SetParent(parent, false);
            // Mat caches by name, so both calls return the same material object.
            B(r, "Radio body", Mat("Engine black", 0x121215, 0.35f, 0.2f), 0.42f, 0.95f, 0.26f, 0, 0.45f, 0);
            // Axis 1 keeps the aerial upright. It spans y 0.9 to 1.5, just overlapping the body's
            // top at 0.925.
            C(r, "Radio aerial", Mat("Engine black", 0x121215, 0.35f, 0.2f), 0.06f, 0.6f, 0.1f, 1.20f, 0, 1);
            return r;
        }

        // Hose tube: an elliptical ring per point, flat when empty and round where charged
        static void BuildTube(Mesh mesh, List<Vector3> pts, List<float> at, float charged)
        {
            // Ring i occupies vertex indices i*Seg through i*Seg+Seg-1.
            const int Seg = 8;
            // Scratch lists are reused across calls. Clearing them means the mesh holds only this
            // call's rings.
            _tv.Clear(); _tn.Clear(); _tt.Clear();
            var prev = Vector3.up;
            for (int i = 0; i < pts.Count; i++)
            {
                // Central difference inside the path, one-sided at the ends: i = 0 uses pts[1] -
                // pts[0].
                var tangent = pts[Mathf.Min(pts.Count - 1, i + 1)] - pts[Mathf.Max(0, i - 1)];
                // Repeated points give a zero tangent, so forward stands in for it.
                if (tangent.sqrMagnitude < 1e-8f) tangent = Vector3.forward;
                tangent.Normalize();

                // up-facing frame, falling back to the previous one where the tube runs vertical
                var frame = Vector3.up - tangent * Vector3.Dot(Vector3.up, tangent);
                // Below 0.05, the tangent is within about 13° of vertical. The previous frame is
                // then re-projected instead, which keeps the ring orientation from flipping. prev
                // starts as world up.
                if (frame.sqrMagnitude < 0.05f) frame = prev - tangent * Vector3.Dot(prev, tangent);
                frame.Normalize();
                prev = frame;
                var side = Vector3.Cross(frame, tangent).normalized;
                // A negative charged value keeps the whole hose flat. Otherwise c ramps from 0 to
                // 1 as charged passes at[i] by 0.6: charged 1.0 and at[i] 0.7 give c = 0.5. at
                // needs an entry for each point.
                float c = charged < 0 ? 0f : Mathf.Clamp01((charged - at[i]) / 0.6f);
                // Flat section: half-width 0.037, half-height 0.008. Round section: 0.026 both
                // ways. With c = 0.5 these become 0.0315 and 0.017.
                float rw = Mathf.Lerp(0.037f, 0.026f, c), rh = Mathf.Lerp(0.008f, 0.026f, c);
                // Raising the centre by rh - 0.004 keeps the bottom of the ellipse 0.004 below the
                // path, however inflated the hose is.
                var ctr = pts[i] + frame * (rh - 0.004f);
                for (int e = 0; e < Seg; e++)
                {
                    float ang = e / (float)Seg * Mathf.PI * 2;
                    float cs = Mathf.Cos(ang), sn = Mathf.Sin(ang);
                    _tv.Add(ctr + side * (cs * rw) + frame * (sn * rh));
                    // Dividing by the radii gives the ellipse's gradient, so normals stay
                    // perpendicular to the flattened surface.
                    _tn.Add((side * (cs / rw) + frame * (sn / rh)).normalized);
                }
            }
            // Joins consecutive rings; fewer than two points leave the mesh with no triangles.
            for (int i = 0; i + 1 < pts.Count; i++)
                for (int e = 0; e < Seg; e++)
                {
                    // aa wraps back to the ring's first vertex when e = Seg - 1.
                    int a = i * Seg + e, aa = i * Seg + (e + 1) % Seg, b = a + Seg, bb = aa + Seg;
                    Tri(_tv, _tt, a, b, aa, _tn[a]);
                    Tri(_tv, _tt, aa, b, bb, _tn[aa]);
                }
            mesh.Clear();
            // 16-bit indices cannot address more than 65,535 vertices, so long hoses need 32-bit
            // indices.
            if (_tv.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(_tv);
            mesh.SetNormals(_tn);
            mesh.SetTriangles(_tt, 0);
            mesh.RecalculateBounds();
        }

        static void Tri(List<Vector3> v, List<int> t, int a, int b, int c, Vector3 outward)
        {
            // If the face normal points against outward, b and c are swapped, so every triangle
            // winds the same way relative to its outward direction.
            if (Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), outward) < 0)
            {
                t.Add(a); t.Add(c); t.Add(b);
            }
            else
            {
                t.Add(a); t.Add(b); t.Add(c);
            }
        }

        static Material SlatMaterial()
        {
            if (_slatMat != null) return _slatMat;
            // Trilinear filtering and the mipmaps built by Apply(true) keep the repeating stripes
            // from shimmering at a distance.
            _slatTex = new Texture2D(8, 128, TextureFormat.RGBA32, true) { name = "Roll-up slats", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
            var px = new Color32[8 * 128];
            for (int y = 0; y < 128; y++)
            {
                // Four rows repeat with grey levels 70, 165, 200 and 185, so the dark groove every
                // fourth row gives 32 slats per tile.
                byte g = (y % 4) == 0 ? (byte)70 : ((y % 4) == 2 ? (byte)200 : ((y % 4) == 1 ? (byte)165 : (byte)185));
                // Green and blue are raised by 4 and 8 for a faintly cool tint. The highest value
                // is 208, so the bytes cannot overflow.
                for (int x = 0; x < 8; x++) px[y * 8 + x] = new Color32(g, (byte)(g + 4), (byte)(g + 8), 255);
            }
            _slatTex.SetPixels32(px);
            _slatTex.Apply(true);
            _slatMat = new Material(Shader.Find("Standard")) { name = "Responders roll-up", mainTexture = _slatTex, color = new Color(0.92f, 0.94f, 0.96f) };
            _slatMat.SetFloat("_Glossiness", 0.60f);
            _slatMat.SetFloat("_Metallic", 0.75f);
            return _slatMat;
        }

        static Material ChevronMaterial()
        {
            if (_chevMat != null) return _chevMat;
            _chevTex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "Chevrons", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
            var px = new Color32[64 * 64];
            var red = new Color32(196, 20, 22, 255);
            var yel = new Color32(240, 206, 40, 255);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // V-shape: diagonals in both halves meet in the middle
                    int d = (x < 32 ? x + y : (63 - x) + y);
                    // Diagonal bands 12 wide alternate. At x = 10, y = 5, d = 15 and 15/12 = 1
                    // gives yellow; its mirror x = 53 also gives d = 15, so the pattern is
                    // symmetric.
                    px[y * 64 + x] = (d / 12) % 2 == 0 ? red : yel;
                }
            _chevTex.SetPixels32(px);
            _chevTex.Apply(true);
            _chevMat = new Material(Shader.Find("Standard")) { name = "Responders chevrons", mainTexture = _chevTex };
            _chevMat.SetFloat("_Glossiness", 0.55f);
            _chevMat.EnableKeyword("_EMISSION");
            _chevMat.SetTexture("_EmissionMap", _chevTex);
            // The same texture drives a dim emission, keeping the chevrons visible in low light.
            _chevMat.SetColor("_EmissionColor", new Color(0.12f, 0.12f, 0.12f));
            return _chevMat;
        }

        internal static Texture2D DropTexture()
        {
            if (_dropTex != null) return _dropTex;
            _dropTex = new Texture2D(32, 32, TextureFormat.RGBA32, true) { name = "Hose drop", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Pixel centres map to -1..1, and r below is the squared distance from the
                    // centre.
                    float dx = (x + 0.5f) / 32f * 2 - 1, dy = (y + 0.5f) / 32f * 2 - 1;
                    float r = dx * dx + dy * dy;
                    // Gaussian alpha falloff: the centre gives 1.05, clamped to 1. At r = 1,
                    // exp(-5)·1.1 - 0.05 is negative, so the edges are transparent.
                    float a = Mathf.Clamp01(Mathf.Exp(-r * 5f) * 1.1f - 0.05f);
                    // Brightens from 205 to 255 toward the centre; blue stays at 255.
                    byte lift = (byte)Mathf.Lerp(205f, 255f, Mathf.Exp(-r * 20f));
                    px[y * 32 + x] = new Color32(lift, lift, 255, (byte)(a * 255f));
                }
            _dropTex.SetPixels32(px);
            _dropTex.Apply(true);
            return _dropTex;
        }

        static Texture2D MistTexture()
        {
            if (_mistTex != null) return _mistTex;
            const int N = 64;
            _mistTex = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "Hose mist", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float dx = (x + 0.5f) / N * 2 - 1, dy = (y + 0.5f) / N * 2 - 1;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Two octaves of Perlin noise, weighted 0.6 and 0.4.
                    float n = Mathf.PerlinNoise(x * 0.13f + 3.1f, y * 0.13f + 7.7f) * 0.6f
                            + Mathf.PerlinNoise(x * 0.31f, y * 0.31f) * 0.4f;
                    // A low noise value makes the radial falloff steeper and fades the alpha,
                    // giving a ragged edge. Even at n = 1, the corners (r ≈ 1.41) reach zero.
                    float a = Mathf.Clamp01(1f - r * (1.1f - 0.35f * n)) * Mathf.Clamp01(0.35f + 0.9f * n);
                    // Smoothstep softens the alpha ramp. Peak opacity is 0.85.
                    a = a * a * (3 - 2 * a);
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(a * 0.85f * 255));
                }
            _mistTex.SetPixels32(px);
            _mistTex.Apply(true);
            return _mistTex;
        }

        internal static Texture2D WetTexture()
        {
            if (_wetTex != null) return _wetTex;
            const int N = 64;
            _wetTex = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "Wet", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float dx = (x + 0.5f) / N * 2 - 1, dy = (y + 0.5f) / N * 2 - 1;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float n = Mathf.PerlinNoise(x * 0.09f + 11f, y * 0.09f + 5f);
                    // The centre saturates at 1 (n = 0.5 gives 1.44). Past r = 1 the value is
                    // negative, so the corners stay clear.
                    float a = Mathf.Clamp01((1 - r) * 1.6f * (0.6f + 0.6f * n));
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(a) * 255));
                }
            _wetTex.SetPixels32(px);
            _wetTex.Apply(true);
            return _wetTex;
        }

        static Material Mat(string name, int rgb, float smooth, float metal, Color? glow = null)
        {
            Material m;
            // Destroyed Unity objects compare equal to null, so destroyed entries are rebuilt.
            // Otherwise the first call's colour and settings win for that name.
            if (_mats.TryGetValue(name, out m) && m != null) return m;
            // This name goes through SeeThrough, and smooth, metal and glow are not applied.
            if (name == "Engine glass clear")
            {
                m = SwingVanBody.SeeThrough("Responders " + name, rgb, 0.2f);
                _mats[name] = m;
                return m;
            }
            m = new Material(Shader.Find("Standard")) { name = "Responders " + name, color = Hex(rgb) };
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", metal);
            if (glow.HasValue)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", glow.Value);
                // Emission is set directly, with no global illumination contribution.
                m.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.None;
            }
            _mats[name] = m;
            return m;
        }

        static Transform Part(Transform parent, string name, Mesh mesh, Material m,
            float x, float y, float z)
        {
            // sharedMesh and sharedMaterial keep one mesh and material across many parts.
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            // Positions come in the props' units and are divided by U. Each part starts with
            // shadows off and takes its parent's layer.
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.layer = parent.gameObject.layer;
            return go.transform;
        }
        static Transform B(Transform p, string n, Material m, float w, float h, float d,
            float x, float y, float z, float rx = 0, float ry = 0, float rz = 0)
        {
            var t = Part(p, n, SwingPrimitives.Cube, m, x, y, z);
            t.localScale = new Vector3(w, h, d) / U;
            // The rotation is left at identity unless some angle is non-zero.
            if (rx != 0 || ry != 0 || rz != 0) t.localRotation = Quaternion.Euler(rx, ry, rz);
            return t;
        }
        static Transform C(Transform p, string n, Material m, float r, float len,
            float x, float y, float z, int axis)
        {
            var t = Part(p, n, SwingPrimitives.Cylinder, m, x, y, z);
            // Axis 0 lays the length along X, axis 2 along Z, and any other value keeps it on Y.
            t.localRotation = axis == 0 ? Quaternion.Euler(0, 0, 90)
                            : axis == 2 ? Quaternion.Euler(90, 0, 0) : Quaternion.identity;
            // the cylinder mesh's length runs along Y, diameter across it
            t.localScale = new Vector3(r * 2, len * 0.5f, r * 2) / U;
            // Bottle example: r 0.66 and len 3.5 give a scale of (1.32, 1.75, 1.32)/U.
            return t;
        }
        /// <summary>A box with rounded corners.</summary>
        static Transform RB(Transform p, string n, Material m, float w, float h, float d,
            float rad, float x, float y, float z)
        {
            // Size and radius are divided by U here; Part scales the position.
            return Part(p, n, SwingVanBody.RolledBox(new Vector3(w, h, d) / U, rad / U), m, x, y, z);
        }

        /// <summary>Turns shadow casting on for a single part.</summary>
        static Transform Sh(Transform t)
        {
            // A null transform, or one without a renderer, is passed through unchanged.
            if (t != null) { var mr = t.GetComponent<MeshRenderer>(); if (mr != null) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; }
            return t;
        }

        /// <summary>3-D text: a text shader if one is found, otherwise the font's own material.</summary>
        internal static Transform Label(Transform parent, string text, Vector3 local, float yaw, float height, Color colour)
        {
            // Loaded lazily. A null return tells callers there is no font.
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (_font == null) return null;
            if (_textMat == null)
            {
                var s = Shader.Find("Swing/Label3D") ?? Shader.Find("GUI/3D Text Shader");
                // Falls back to the font's own material when neither shader is found.
                _textMat = s != null ? new Material(s) { name = "Responders label", mainTexture = _font.material.mainTexture } : _font.material;
                if (!_textHooked)
                {
                    // Keep the material on the font's texture after it is rebuilt.
                    Font.textureRebuilt += f =>
                    {
                        if (_textMat != null && f == _font) _textMat.mainTexture = f.material.mainTexture;
                    };
                    _textHooked = true;
                }
            }
            var go = new GameObject("StoreText~nomerge");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.font = _font;
            // A large font size keeps the glyphs sharp, and characterSize scales the result down
            // to the requested height.
            tm.fontSize = 96;
            tm.fontStyle = FontStyle.Bold;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.characterSize = height * 0.1f;
            tm.color = colour;
            // TextMesh requires a MeshRenderer, so one is present here.
            go.GetComponent<MeshRenderer>().sharedMaterial = _textMat;
            return go.transform;
        }
        static bool InHeld(Transform t, Transform under, Func<Transform, bool> held)
        {
            // Checks t and its ancestors, stopping before under. If under is not an ancestor, the
            // walk runs to the root.
            for (var c = t; c != null && c != under; c = c.parent) if (held(c)) return true;
            return false;
        }
        static float RoadY(Vector3 w)
        {
            // Converts the world position into scaled units for the street query, then converts
            // the height back.
            return SwingCityBoxes.StreetSurfaceHeightAt(w.x * U, w.z * U) / U;
        }
        static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
        /// <summary>
        /// Gives 0° for +Z and 90° for +X: (1, 0, 0) yields 90.
        /// </summary>
        static float YawOf(Vector3 d) { return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; }
        /// <summary>
        /// Smoothstep: 0.25 maps to 0.15625 and 0.5 stays 0.5.
        /// </summary>
        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }
        static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f,
                (rgb & 255) / 255f);
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so static references from an
        /// earlier play session do not carry over when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _it = null;
            Motor = null;
            Cam = null;
            _staff.Clear();
            _takenEngines.Clear();
            _takenCars.Clear();
        }

        internal static SwingTraffic.Car NearestEngine(Vector3 pSource, float reach, ref float bd)
        {
            SwingVan best = null;
            // Iterating backwards lets RemoveAt drop engines whose root is destroyed without
            // skipping entries.
            for (int i = _takenEngines.Count - 1; i >= 0; i--)
            {
                if (_takenEngines[i].root == null) _takenEngines.RemoveAt(i);
                else TryEngine(_takenEngines[i], pSource, reach, ref bd, ref best);
            }
            if (_it != null)
            {
                if (_it._store != null)
                { TryEngine(_it._store.DrivableEngine(), pSource, reach, ref bd, ref best);
                  TryEngine(_it._store.DrivableAmbulance(), pSource, reach, ref bd, ref best); }
                for (int i = 0; i < _it._city.Count; i++)
                { TryEngine(_it._city[i].DrivableEngine(), pSource, reach, ref bd, ref best);
                  TryEngine(_it._city[i].DrivableAmbulance(), pSource, reach, ref bd, ref best); }
            }
            // bd is an in/out squared distance. Only an engine strictly closer than the caller's
            // seed can win.
            return best == null ? null : best.AsCar();
        }

        static void TryEngine(SwingVan v, Vector3 pSource, float reach, ref float bd, ref SwingVan best)
        {
            if (v == null || v.root == null || !v.root.gameObject.activeInHierarchy
                || v.wrecked || v.carKind == null) return;
            // Burning or loose engines are never offered.
            if (SwingCarFire.Burning(v.Shell)) return;
            if (v.loose) return;
            var k = v.carKind.Value;
            // pSource is in scaled units: it is divided by U, moved into the engine's local space,
            // and scaled back.
            var loc = (v.root.InverseTransformPoint(pSource / U) * U);
            if (Mathf.Abs(loc.y) > 30f) return;
            // Measures the distance from the footprint rectangle, not the centre. With w = 2.5 and
            // loc.x = 3, ex = 1.75; any point inside the footprint gives 0.
            float ex = Mathf.Max(0f, Mathf.Abs(loc.x) - k.w * 0.5f), ez = Mathf.Max(0f, Mathf.Abs(loc.z) - k.l * 0.5f);
            float d = ex * ex + ez * ez;
            if (d >= reach * reach || d >= bd) return;
            bd = d; best = v;
        }

        public static SwingTraffic.Car EngineNear(float x, float z, float pad, SwingTraffic.Car skip, out float d2)
        {
            d2 = float.MaxValue;
            SwingTraffic.Car best = null;
            for (int i = 0; i < _takenEngines.Count; i++)
            {
                var v = _takenEngines[i];
                // Commandeered engines without bodywork, being driven, or inactive are skipped.
                if (v == null || !v.bodywork || v.driven || v.root == null || !v.root.gameObject.activeInHierarchy) continue;
                EngineIn(v.AsCar(), v.root, x, z, pad, skip, ref best, ref d2);
            }
            var it = _it;
            if (it == null) return best;
            // The store and each city response fold their own engines into the same best and d2.
            if (it._store != null) it._store.EngineNear(x, z, pad, skip, ref best, ref d2);
            for (int i = 0; i < it._city.Count; i++)
                it._city[i].EngineNear(x, z, pad, skip, ref best, ref d2);
            return best;
        }

        static void EngineIn(SwingTraffic.Car sh, Transform root, float x, float z,
            float pad, SwingTraffic.Car skip, ref SwingTraffic.Car best, ref float bd)
        {
            // Casting to object compares references, bypassing any overloaded equality.
            if (sh == null || (object)sh == (object)skip) return;
            var at = root.position * U;
            // Example: w 2.5, l 10, pad 1 give 5 + 2 + 1 = 8 units, measured centre to centre in
            // XZ.
            float rad = Mathf.Max(sh.kind.w, sh.kind.l) * 0.5f + 2f + pad;
            float d = (at.x - x) * (at.x - x) + (at.z - z) * (at.z - z);
            if (d >= rad * rad || d >= bd) return;
            bd = d; best = sh;
        }

        public static SwingVan EngineAt(Transform root)
        {
            if (root == null) return null;
            for (int i = 0; i < _takenEngines.Count; i++)
            {
                var v = _takenEngines[i];
                if (v != null && v.bodywork && v.root == root) return v;
            }
            var it = _it;
            if (it == null) return null;
            // Stops at the first response that owns the root.
            var found = it._store != null ? it._store.EngineAt(root) : null;
            for (int i = 0; found == null && i < it._city.Count; i++) found = it._city[i].EngineAt(root);
            return found;
        }

        internal static void Commandeer(SwingVan v)
        {
            if (v == null || v.carKind == null || _takenEngines.Contains(v)) return;
            if (_it != null) // release it from whichever response held it
            {
                // Asks the store, then each city response in turn, until one reports it let the
                // engine go. The engine is added to the commandeered list either way.
                bool taken = _it._store != null && _it._store.LetGo(v);
                for (int i = 0; !taken && i < _it._city.Count; i++) taken = _it._city[i].LetGo(v);
            }
            _takenEngines.Add(v);
        }

        static bool DrivenNow(SwingTraffic.Car c)
        {
            // True only while the driver is active and controlling this exact car object.
            return SwingDriver.Active && SwingDriver.Instance != null && (object)SwingDriver.Instance.Car == (object)c;
        }
    }
}
