/*
 * Builds parts of the APEX wing in code: alpha-only textures baked pixel by pixel (a beam profile,
 * an arc profile and capsule-based floor shadows), the wing's materials, a furnished desk, and the
 * emergency lighting. The textures and materials live in shared static fields, and later builders
 * read them, so ApexCoreMaterials should run before anything that uses the arc or shadow
 * materials. ApexEmergencyBuild resets the emergency state and creates the lens materials before
 * it calls ApexEmergUnit for each wall unit. Each unit is registered in _apexEmerg with its spot
 * light switched off, and ApexEmergency later flips the on/off state and records when it changed.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Swing;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        /// <summary>
        /// Makes a billboard-free volume out of three crossed quads, which reads from any
        /// horizontal direction: the group's origin sits half the height above the foot, so each
        /// quad, centred on it, spans exactly foot to foot + height.
        /// </summary>
        private static Transform BeamSheets(Transform parent, string name, Material m, Vector3 foot,
            float width, float height)
        {
            Transform g = Group(name + "~nomerge", parent);
            g.localPosition = foot + Vector3.up * (height * 0.5f);
            // k = 0, 1, 2 gives yaws of 0°, 60° and 120°, six evenly spaced faces around the
            // vertical axis; a fourth sheet would only repeat the first turned by 180°.
            for (int k = 0; k < 3; ++k)
            {
                var s = SwingPrimitives.Create(g, name + " sheet", PrimitiveType.Quad, m);
                s.localPosition = Vector3.zero;
                s.localRotation = Quaternion.Euler(0f, k * 60f, 0f);
                s.localScale = new Vector3(width, height, 1f);
                Collider c = s.GetComponent<Collider>();
                // A primitive quad comes with a collider, and removing it keeps these purely
                // visual sheets from blocking movement or raycasts.
                if (c != null) Object.Destroy(c);
            }
            return g;
        }
        // ---- the bank beam --------------------------------------------------------
        //
        // Its profile texture is baked here, in code.

        private static Texture2D BeamProfile()
        {
            // The texture is built once and cached in _axBeamProfile; the field is set before the
            // pixels are filled, and later calls return the same instance.
            if (_axBeamProfile != null) return _axBeamProfile;
            const int nu = 64, nv = 32;
            var tex = new Texture2D(nu, nv, TextureFormat.RGBA32, false) { name = "ApexBeamProfile" };
            tex.wrapMode = TextureWrapMode.Clamp;
            _axBeamProfile = tex;
            var px = new Color32[nu * nv];
            for (int j = 0; j < nv; ++j)
            {
                // t grows down the rows, and fade is 1 until t reaches 0.8, then falls linearly to
                // 0 at t = 1, so the strip's end dissolves into the body.
                float t = (j + 0.5f) / TubeCU;
                float fade = Mathf.Clamp01((1f - t) / 0.2f); // strip end -> body
                for (int i = 0; i < nu; ++i)
                {
                    // c runs from -1 at the left column to +1 at the right. The Gaussian times the
                    // (1 - |c|) taper reaches exactly zero at both edges; for example c = 0.5
                    // gives exp(-1.375) ≈ 0.253, times 0.5, ≈ 0.126, or alpha ≈ 32 when fade is 1.
                    float c = ((i + 0.5f) / nu - 0.5f) * 2f;
                    float g = Mathf.Exp(-c * c * 5.5f) * (1f - Mathf.Abs(c)) * fade;
                    px[j * nu + i] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(g) * 255f));
                }
            }

            _axBeamProfile.SetPixels32(px);
            // No mipmaps are regenerated, and the second argument drops the CPU copy, so the
            // pixels can't be read or rewritten after this call.
            _axBeamProfile.Apply(false, true);
            return _axBeamProfile;
        }

        // The APEX verdict arcs' profile: mostly down the middle, thinning to the edges
        private static Texture2D ArcProfile()
        {
            // Cached like the beam profile. Only 4 columns wide because the alpha changes only
            // from row to row, and every column in a row gets the same value.
            if (_axArcProfile != null) return _axArcProfile;
            const int nu = 4, nv = 32;
            var tex = new Texture2D(nu, nv, TextureFormat.RGBA32, false) { name = "ApexArcProfile" };
            tex.wrapMode = TextureWrapMode.Clamp;
            _axArcProfile = tex;
            var px = new Color32[nu * nv];
            for (int j = 0; j < nv; ++j)
            {
                // The arc's profile runs along the rows: c maps the row into roughly -1..1, and
                // the slightly steeper exp(-6c²) keeps the arc narrower than the beam.
                float c = ((j + 0.5f) / TubeCU - 0.5f) * 2f;
                byte a = (byte)(Mathf.Clamp01(Mathf.Exp(-c * c * 6f) * (1f - Mathf.Abs(c))) * 255f);
                for (int i = 0; i < nu; ++i) px[j * nu + i] = new Color32(255, 255, 255, a);
            }

            _axArcProfile.SetPixels32(px);
            _axArcProfile.Apply(false, true);
            return _axArcProfile;
        }

        // ---- the APEX wing: the accelerator itself --------------------------------
        //
        // The shadow shapes, the verdict arcs and the readout, emitter and scorch
        // materials.
        private static void ApexCoreMaterials()
        {
            _axShadowMat = new Material(Shader.Find("Sprites/Default")) { name = "ApexShadow", color = new Color(0f, 0f, 0f, 0.85f) };
            // The array holds five slots, but only indices 1 to 4 are filled, so that a shape
            // number can index it directly; slot 0 stays null.
            _axShadowTex = new Texture2D[5];
            for (int s = 1; s < 5; ++s) _axShadowTex[s] = ShadowShape(s);
            // The verdict arcs, sharing the arc profile
            _axArcMat = Additive("ApexArc", new Color(0.82f, 0.92f, 1.00f, 1f));
            _axArcGlowMat = Additive("ApexArcGlow", new Color(0.45f, LightBeamEnd, 1f, 0.32f)); // soft halo
            // Both arc materials share this one cached texture, so the glow and the core keep the
            // same cross-section and differ only in colour and strength.
            Texture2D arc = ArcProfile();
            _axArcMat.mainTexture = arc;
            _axArcGlowMat.mainTexture = arc;
            _axReadoutLit = Emissive("ApexReadoutLit", new Color(0.15f, 0.55f, 0.45f));
            _axReadoutDead = Std("ApexReadoutDead", 0x0B_0D0F, 0.20f, 0.30f);
            _axEmitterLit = Emissive("ApexFieldLit", new Color(ShaftT, 1.6f, ShaftIn));
            _axEmitterDead = Std("ApexFieldDead", 0x1A_1D20, 0.6f, ShaftT);
            _axScorch = Std("ApexScorch", 0x0C_0A09, 0.95f, 0f);
        }

        // One shadow shape's coverage: capsule segments' distance fields,
        // united and cut hard-edged into the texture's alpha.
        private static Texture2D ShadowShape(int shape)
        {
            // The 64×84 size matches the coordinate span below: x covers 2 units and yy covers
            // 2.6, and 84/64 ≈ 1.31, so capsules come out round rather than stretched.
            const int w = 64, h = 84; // the floor quad's aspect
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "ApexShadow" + shape };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[w * h];
            // a capsule segment's distance field: each sample's distance off the
            // segment, less its radius
            System.Func<float, float, float, float, float, float, float, float> cap = (x, yy, ax, ay, bx, by, r) =>
            {
                var p = new Vector2(x, yy);
                var a = new Vector2(ax, ay);
                var d = new Vector2(bx, by) - a;
                // t projects the sample onto the segment and is clamped to its ends. The Max guard
                // keeps the division finite when both ends coincide, which turns the capsule into
                // a circle.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / Mathf.Max(1e-5f, d.sqrMagnitude));
                // The result is negative inside the capsule, zero on its rim and positive outside,
                // so taking the minimum of several fields gives their union.
                return (p - (a + d * t)).magnitude - r;
            };
            for (int jy = 0; jy < h; ++jy)
            for (int ix = 0; ix < w; ++ix)
            {
                float x = (ix + 0.5f) / w * 2f - 1f;   // across the column
                // Row 0 is the bottom row of a Unity texture, so yy = -1.3 lies at the bottom and
                // +1.3 at the top.
                float yy = (jy + 0.5f) / h * 2.6f - 1.3f;
                float g;
                switch (shape)
                {
                    // Shapes 1 to 3 are each a central chain of capsules plus pairs that are
                    // mirror images in x, so each silhouette is left-right symmetric.
                    case 1:
                        g = Mathf.Min(cap(x, yy, 0f, 0.95f, 0f, 0.98f, 0.13f),
                                      cap(x, yy, 0f, 0.75f, 0f, 0.05f, 0.2f));
                        g = Mathf.Min(g, Mathf.Min(cap(x, yy, -0.26f, 0.72f, -0.32f, 0.02f, PitHeight),
                                                   cap(x, yy, 0.26f, 0.72f, 0.32f, 0.02f, PitHeight)));
                        g = Mathf.Min(g, Mathf.Min(cap(x, yy, -0.1f, 0.05f, -0.12f, -1.2f, 0.09f),
                                                   cap(x, yy, 0.1f, 0.05f, 0.12f, -1.2f, 0.09f)));
                        break;
                    case 2:
                        g = Mathf.Min(cap(x, yy, 0f, 0.55f, 0f, 0.6f, 0.17f),
                                      cap(x, yy, -0.35f, 0.45f, 0.35f, 0.45f, 0.3f));
                        g = Mathf.Min(g, cap(x, yy, 0f, 0.3f, 0f, -0.35f, 0.38f));
                        g = Mathf.Min(g, Mathf.Min(cap(x, yy, -0.6f, ShaftT, -0.75f, -1.2f, 0.14f),
                                                   cap(x, yy, 0.6f, ShaftT, 0.75f, -1.2f, 0.14f)));
                        g = Mathf.Min(g, Mathf.Min(cap(x, yy, -0.2f, -0.35f, -0.25f, -1.2f, 0.13f),
                                                   cap(x, yy, 0.2f, -0.35f, 0.25f, -1.2f, 0.13f)));
                        break;
                    case 3:
                        g = Mathf.Min(cap(x, yy, 0f, 0.95f, 0f, 0.98f, 0.12f),
                                      cap(x, yy, 0f, 0.75f, 0f, 0f, 0.18f));
                        g = Mathf.Min(g, Mathf.Min(cap(x, yy, -0.15f, FinSink, -0.98f, 1.1f, 0.12f),
                                                   cap(x, yy, 0.15f, FinSink, 0.98f, 1.1f, 0.12f)));
                        g = Mathf.Min(g, Mathf.Min(cap(x, yy, -0.2f, 0.6f, -0.98f, 0.55f, 0.16f),
                                                   cap(x, yy, 0.2f, 0.6f, 0.98f, 0.55f, 0.16f)));
                        g = Mathf.Min(g, Mathf.Min(cap(x, yy, -0.25f, 0.5f, -0.9f, 0.05f, 0.12f),
                                                   cap(x, yy, 0.25f, 0.5f, 0.9f, 0.05f, 0.12f)));
                        g = Mathf.Min(g, Mathf.Min(cap(x, yy, -0.1f, 0f, -0.12f, -1.2f, 0.09f),
                                                   cap(x, yy, 0.1f, 0f, 0.12f, -1.2f, 0.09f)));
                        break;
                    // Shape 4, and any number outside 1–3, takes this branch: a small tilted
                    // capsule near the top plus a chain of nine joined segments.
                    default:
                        g = cap(x, yy, -0.1f, 0.85f, 0.1f, 0.95f, 0.12f);
                        for (int k = 0; k < 9; ++k)
                        {
                            // Each segment runs from step k to k+1. Its height climbs 1.95/9 ≈
                            // 0.217 per step, from -1.1 up to 0.85, and its x follows a cosine of
                            // a 9.4-radian sweep with a shrinking amplitude, so the chain snakes
                            // upward and thins from radius 0.12 toward 0.0933.
                            float t0 = k / 9f, t1 = (k + 1) / 9f;
                            float ac0 = t0 * 9.4f, ac1 = t1 * 9.4f;
                            float r0 = LightBeamEnd - t0 * 0.45f;
                            float r1 = LightBeamEnd - t1 * 0.45f;
                            g = Mathf.Min(g, cap(x, yy, Mathf.Cos(ac0) * r0, -1.1f + t0 * 1.95f,
                                                 Mathf.Cos(ac1) * r1, -1.1f + t1 * 1.95f, 0.12f - t0 * 0.03f));
                        }
                        break;
                }

                // Inside the union (g < 0) the alpha goes up and outside it goes down, with
                // exactly 0.5 on the rim. MegY1 sets how many texels the edge takes to go from
                // clear to opaque.
                float alpha = Mathf.Clamp01(0.5f - g * MegY1);
                px[jy * w + ix] = new Color32(0, 0, 0, (byte)(alpha * 255f));
            }

            tex.SetPixels32(px);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Applies the pod door's opening fraction as a yaw. _apexPodOpenK runs through the
        /// smoothstep k²(3 - 2k), so the door eases in and out: k = 0.5 gives 0.5, or -50°, and k =
        /// 1 gives the full -100°. Without a front transform it does nothing.
        /// </summary>
        private static void ApexPodFront()
        {
            if (_apexPodFront == null) return;
            _apexPodFront.localRotation = Quaternion.Euler(0f, -100f * (_apexPodOpenK * _apexPodOpenK * (3f - 2f * _apexPodOpenK)), 0f);
        }

        // The desk the case files lie on, with its lamp, chair, mug and darts
        private static void ApexDeskBuild(Transform g, float y)
        {
            Transform o = Group("APEX desk", g);
            // The desk's x and z are fixed positions in the wing; only the floor height y comes
            // in. Every part below is placed relative to these values.
            float x = 84.2f, z = 27.3f;
            Box(o, "APEX desk top", _steel, new Vector3(x, y + 0.76f, z), new Vector3(1.6f, 0.04f, 0.8f), default, true);
            // The two x offsets crossed with the two z offsets give the four legs.
            foreach (float lx in new[] { -0.74f, RiverScale })
            foreach (float lz in new[] { RvWalkTurn, 0.34f })
                Box(o, "APEX desk leg", _steelDark, new Vector3(x + lx, y + 0.37f, z + lz), new Vector3(0.05f, RiverScale, 0.05f));
            Box(o, "APEX desk drawers", _steelDark, new Vector3(x + 0.55f, y + ShaftT, z), new Vector3(0.42f, 0.66f, 0.72f));
            Cyl(o, "APEX desk lamp", _steelDark, new Vector3(x - 0.6f, y + SchJackLen, z - 0.25f), 0.14f, 0.03f, default, false);
            Bar(o, "APEX desk lamp arm", _steelDark, new Vector3(x - 0.6f, y + 0.8f, z - 0.25f), new Vector3(x - 0.45f, y + 1.25f, z - 0.1f), 0.025f);
            Box(o, "APEX desk lamp shade", _steelDark, new Vector3(x - 0.32f, y + 1.22f, z - 0.02f), new Vector3(SchBaitLen, 0.1f, 0.16f), new Vector3(0f, 0f, -25f));
            // The lamp's point light casts no shadows, and its bulb gets a new emissive material
            // each time the desk is built.
            _apexDeskLamp = new GameObject("APEX desk light").AddComponent<Light>();
            _apexDeskLamp.transform.SetParent(o, false);
            _apexDeskLamp.transform.localPosition = new Vector3(x - SearchLampR, y + 1.15f, z);
            _apexDeskLamp.type = LightType.Point; _apexDeskLamp.color = new Color(1f, SchJackLen, 0.5f);
            _apexDeskLamp.range = 3.2f; _apexDeskLamp.intensity = 1.6f; _apexDeskLamp.shadows = LightShadows.None;
            Box(o, "APEX desk lamp bulb", Emissive("ApexDeskBulb", new Color(3f, 2.2f, 1.2f)), new Vector3(x - 0.3f, y + 1.165f, z), new Vector3(0.06f, 0.02f, 0.06f));
            // the case file on the desk, its pages face up
            float p = y + 0.785f;
            Box(o, "APEX file folder", _paintYellow, new Vector3(x, p, z), new Vector3(LightBeamEnd, 0.006f, 0.42f));
            Box(o, "APEX file page", _axPaper, new Vector3(x - 0.15f, p + 0.006f, z), new Vector3(SearchLampR, 0.004f, 0.38f));
            Box(o, "APEX file page", _axPaper, new Vector3(x + 0.15f, p + 0.006f, z), new Vector3(SearchLampR, 0.004f, 0.38f));
            Box(o, "APEX file photo", _axPhoto, new Vector3(x - 0.15f, p + 0.0095f, z + 0.06f), new Vector3(SchBaitLen, 0.003f, 0.165f));
            Box(o, "APEX file clip", _steel, new Vector3(x - 0.15f, p + LightFloorLift, z + 0.15f), new Vector3(0.05f, 0.006f, 0.02f));
            // This turn points the text's forward axis straight down, with its up toward -Z, so
            // the lettering lies flat on the page and reads from above.
            var flip = Quaternion.LookRotation(Vector3.down, Vector3.back);
            var ink = new Color(PitHeight, PitHeight, 0.08f);
            TextTurned(o, "SUBJECT 14 · 46C", new Vector3(x - 0.15f, p + 0.011f, z - 0.075f), flip, 0.016f, ink, TextAnchor.MiddleCenter);
            TextTurned(o, "OBSERVED 26 OCT · 23:40", new Vector3(x - 0.15f, p + 0.011f, z - SchAnthiasLen), flip, 0.011f, ink, TextAnchor.MiddleCenter);
            TextTurned(o, "EMPLOYER: PACKAGE DEALS DELIVERY", new Vector3(x + 0.15f, p + 0.011f, z + 0.13f), flip, 0.0085f, ink, TextAnchor.MiddleCenter);
            TextTurned(o, "ROUTE: HARBOR DAM · CASE 1", new Vector3(x + 0.15f, p + 0.011f, z + 0.1f), flip, 0.0085f, ink, TextAnchor.MiddleCenter);
            TextTurned(o, "EXPOSURE: CONFIRMED", new Vector3(x + 0.15f, p + 0.011f, z + 0.03f), flip, 0.0085f, ink, TextAnchor.MiddleCenter);
            TextTurned(o, "RESPONSE: EXCEEDS ALL MODELS", new Vector3(x + 0.15f, p + 0.011f, z), flip, 0.0085f, ink, TextAnchor.MiddleCenter);
            TextTurned(o, "SOURCE: BUILDING STAFF", new Vector3(x + 0.15f, p + 0.011f, z - 0.12f), flip, 0.013f, new Color(0.5f, 0.04f, 0.03f), TextAnchor.MiddleCenter);
            // the subject list and the program list, and 14 alone gets the red
            // "cleared for APEX" line
            Box(o, "APEX file list", _axPaper, new Vector3(x - 0.52f, p + 0.004f, z + 0.05f), new Vector3(0.24f, 0.003f, BerthCalm), new Vector3(0f, -8f, 0f));
            // Rolling about the text's own forward axis, which now points down, turns the writing
            // about the vertical, matching the list sheet's -8° yaw.
            var lay = flip * Quaternion.Euler(0f, 0f, 8f); // the list's writing turned with its sheet
            string[] rows = { "03 · 2020 · TURNED", "04 · 2021 · TURNED", "05 · 2021 · TURNED", "06 · 2022 · DECEASED", "07 · 2024 · TURNED", "08 · 2024 · TURNED", "09 · 2025 · TURNED", "10 · 2025 · DECEASED", "11 · 2026 · TURNED", "12 · 2026 · TURNED", "13 · 2026 · TURNED" };
            TextTurned(o, "SUBJECTS", new Vector3(x - 0.52f, p + 0.007f, z + 0.2f), lay, LightFloorLift, ink, TextAnchor.MiddleCenter);
            // The eleven rows step down 0.0125 each from z + 0.18, so the last one sits at z +
            // 0.0425, just above the red line at z + 0.02. The ten program lines then step 0.0115
            // each below that, ending at z - 0.11.
            for (int i = 0; i < rows.Length; ++i)
                TextTurned(o, rows[i], new Vector3(x - 0.53f, p + 0.007f, z + 0.18f - (i + 1) * 0.0125f), lay, 0.007f, ink, TextAnchor.MiddleCenter);
            string[] prog = { "THE BANK", "NEWS 6", "THE SNIPER", "SWING DISTRICT CORRECTIONAL FACILITY", "THE PRISON BUS", "THE SUBWAY HIJACK", "THE ROOFTOP GALA", "SWING CITY ZOO", "CARRIER AND SUB", "THE POWER STATION" };
            TextTurned(o, "14 · CLEARED FOR APEX", new Vector3(x - 0.52f, p + 0.007f, z + 0.02f), lay, 0.009f, new Color(0.5f, 0.04f, 0.03f), TextAnchor.MiddleCenter);
            for (int i = 0; i < prog.Length; ++i)
                TextTurned(o, "x  " + prog[i], new Vector3(x - 0.53f, p + 0.007f, z + 0.005f - (i + 1) * 0.0115f), lay, 0.0065f, ink, TextAnchor.MiddleCenter);
            // Three points are recorded from the desk's own coordinates: one at the desktop, one
            // just above the file, and one on the floor at the chair side.
            ApexDesk = W(x, p, z);
            ApexFile = W(x, p + 0.01f, z);
            ApexDeskStand = W(x + 0.45f, y, z + 0.85f);
            // the operator's chair, turned to the desk
            Box(o, "APEX chair seat", _steelDark, new Vector3(x - 0.1f, y + 0.46f, z + 0.75f), new Vector3(0.46f, 0.06f, 0.44f), new Vector3(0f, CastGridU, 0f), true);
            Box(o, "APEX chair back", _steelDark, new Vector3(x - 0.02f, y + 0.82f, z + 0.97f), new Vector3(0.44f, 0.6f, 0.05f), new Vector3(-8f, CastGridU, 0f));
            // the mug and the darts off to the side
            Cyl(o, "APEX mug", _paintWhite, new Vector3(x + 0.58f, p, z + 0.18f), 0.08f, 0.1f, default, false);
            Box(o, "APEX dart tray", _steelDark, new Vector3(x + 0.5f, p + 0.02f, z - 0.2f), new Vector3(0.24f, 0.03f, 0.12f));
            // Five darts spaced 0.04 apart fill the tray from x + 0.42 to x + 0.58. The 90° turn
            // about X lays each cylinder on its side.
            for (int k = 0; k < 5; ++k)
                Cyl(o, "APEX dart", _axTag, new Vector3(x + 0.42f + k * 0.04f, p + 0.035f, z - 0.2f), LightFloorLift, 0.1f, new Vector3(90f, 0f, 0f), false);
        }

        // Switches the APEX wing's emergency lights on or off.
        public static void ApexEmergency(bool on)
        {
            // Repeating the current state returns early, so _apexEmergAt only moves on a real
            // change.
            if (on == _apexEmergOn) return;
            _apexEmergOn = on;
            _apexEmergAt = Time.time;
            // Switching off applies the dark state at once through ApexEmergencyApply. Switching
            // on only records the state and the time here.
            if (!on)
                ApexEmergencyApply(-1f);
            Debug.Log("[SWING] dam · the APEX wing's emergency lights " + (on ? "up" : "dark"));
        }

        private static void ApexEmergencyBuild(Transform g, float y)
        {
            // The lists and flags are reset first so that a rebuild starts off and empty.
            // ApexEmergUnit appends to _apexEmerg, and without this a second build would register
            // every unit twice.
            _apexEmerg.Clear();
            _apexExitFaces.Clear();
            _apexExitWords.Clear();
            _apexEmergOn = false;
            _apexExitLit = false;
            _apexPanelLit = false;
            _apexPanelLamp = null;
            _apexPanelLampLens = null;
            // These lens materials must exist before any ApexEmergUnit call, because each unit's
            // lenses are created with _axEmergDead.
            _axEmergLit = Emissive("ApexEmergencyLens", new Color(3.4f, 3.3f, 3.0f));
            _axEmergDead = Std("ApexEmergencyLensDark", 0x2B_2E31, 0.25f, 0.10f);
            _axExitLit = Emissive("ApexExitLit", new Color(0.25f, 1.6f, 0.55f));
            _axExitDead = Std("ApexExitDark", 0x10_251A, ShaftT, 0f);
            _axPanelLive = Emissive("ApexPanelLive", new Color(0.30f, 1.05f, 0.85f));
            var epos = Group("APEX emergency~nomerge", g);
            float n = 23.8f; // the strip's -Z face at the walls
            // over the doors
            ApexEmergUnit(epos, new Vector3(86f, y + 4.75f, n - 0.06f), Vector3.back, new Vector3(86f, y, 16.5f), 2.6f, 12f, 100f);
            // the anteroom's walls
            ApexEmergUnit(epos, new Vector3(77.06f, y + 3.4f, 16.2f), Vector3.right, new Vector3(84.5f, y, 15.2f), ShaftIn, 10f, 110f);
            ApexEmergUnit(epos, new Vector3(94.94f, y + 3.4f, 16.2f), Vector3.left, new Vector3(87.5f, y, 15.2f), ShaftIn, 10f, 110f);
            ApexExit(epos, new Vector3(86f, y + 5.3f, n - 0.04f), Vector3.back);
            // the corridor's six units, alternating between its walls
            float px = 85.15f, xl = 73.8f, xr = 95.2f;
            // side true means the left wall: s = +1, so the unit faces +X. For example, entry 0 is
            // on the right wall at x = 90; s = -1 moves it to 89.87 and turns it to face -X, and
            // it aims at (85.15, y, 26.7), 1.5 past its own z along the corridor's line.
            var sd = new[] {
                (x: xr - 5.2f, z: 25.2f, side: false), (x: xl + SHCrown, z: 31.6f, side: true),
                (x: xr - 5.2f, z: 44.1f, side: false), (x: xl + 5.2f, z: 53.2f, side: true),
                (x: xr - 5.2f, z: 61.9f, side: false), (x: xl + 5.2f, z: 69.6f, side: true)
            };
            for (int i = 0; i < sd.Length; ++i)
            {
                var sp = sd[i];
                float s = sp.side ? 1f : -1f;
                // The last unit aims at a fixed point 2 left of the corridor line at z = 73,
                // toward the far-end exit, instead of 1.5 ahead of itself.
                var spot = i == sd.Length - 1 ? new Vector3(px - 2f, y, 73f) : new Vector3(px, y, sp.z + 1.5f);
                ApexEmergUnit(epos, new Vector3(sp.x + s * 0.13f, y + 3.2f, sp.z), new Vector3(s, 0f, 0f), spot, 2.2f, 10f, 110f);
            }
            // the corridor's far end
            ApexExit(epos, new Vector3(73.54f, y + PortH + 0.45f, 74.2f), Vector3.right);
            // the panel's room
            ApexEmergUnit(epos, new Vector3(64.5f, y + 3.6f, 78.34f), Vector3.back, new Vector3(65.5f, y, 74f), 2f, 11f, 110f); // ceiling, tilted down onto the pad
            ApexEmergUnit(epos, new Vector3(56.3f, y + 3f, 77.34f), Vector3.back, new Vector3(51.5f, y, RvSleeveFar), YT4R, 9f, 100f); // outboard, down the stage's rim
            ApexEmergUnit(epos, new Vector3(48.2f, y + 3.4f, 77.94f), Vector3.back, new Vector3(47.9f, y, 74.5f), 1.6f, 7f, 110f); // the stage's own fill
            var ctr = ApexPanelRoot;
            // The panel lamp is built only when the panel root already exists. Its positions are
            // local to the panel, and it starts with the dark lens and its light disabled.
            if (ctr != null)
            {
                // The panel lamp: a gooseneck from the panel's top corner and a
                // hood, its spot off until the panel lights
                Bar(ctr, "APEX panel lamp post", _steelDark, new Vector3(0.44f, 1.62f, 0.05f), new Vector3(0.44f, 1.97f, 0.05f), 0.03f);
                Bar(ctr, "APEX panel lamp arm", _steelDark, new Vector3(0.44f, 1.97f, 0.05f), new Vector3(0.2f, 1.97f, -0.24f), 0.025f);
                Box(ctr, "APEX panel lamp hood", _steelDark, new Vector3(0.16f, 1.95f, -0.27f), new Vector3(SearchLampR, 0.06f, 0.16f));
                _apexPanelLampLens = Box(ctr, "APEX panel lamp lens", _axEmergDead, new Vector3(0.16f, 1.918f, -0.27f), new Vector3(SchBaitLen, 0.006f, SchAnthiasLen)).GetComponent<Renderer>();
                _apexPanelLamp = new GameObject("APEX panel lamp light").AddComponent<Light>();
                _apexPanelLamp.transform.SetParent(ctr, false);
                _apexPanelLamp.transform.localPosition = new Vector3(0.16f, 1.88f, -0.27f);
                _apexPanelLamp.transform.localRotation = Quaternion.LookRotation(new Vector3(-0.25f, -1f, ShaftT).normalized, Vector3.forward);
                _apexPanelLamp.type = LightType.Spot; _apexPanelLamp.spotAngle = AxU1; _apexPanelLamp.innerSpotAngle = 40f;
                _apexPanelLamp.range = 3.4f; _apexPanelLamp.intensity = YT4R; _apexPanelLamp.color = new Color(0.86f, 0.94f, 1f);
                _apexPanelLamp.shadows = LightShadows.None; _apexPanelLamp.enabled = false;
            }
        }

        // One emergency unit: the body on the wall with its hazard band, two
        // flood heads on the shelf below, and its spot light - off until the
        // emergency lights are switched on.
        private static void ApexEmergUnit(Transform g, Vector3 at, Vector3 outward, Vector3 aim, float intensity, float range, float angle)
        {
            // span is the horizontal direction along the wall. For outward = back (0,0,-1) it
            // comes out as (-1,0,0), and Abs makes the body 0.44 wide, 0.18 tall and 0.12 deep
            // whichever way the wall faces.
            var span = Vector3.Cross(Vector3.up, outward).normalized;
            Box(g, "APEX emergency unit", _steelDark, at, Abs(span) * 0.44f + Vector3.up * 0.18f + Abs(outward) * 0.12f);
            // The band stands 0.061 out from the body's centre, just past its 0.06 half-depth, so
            // it shows on the front face without z-fighting.
            Box(g, "APEX emergency unit band", _hazard, at + outward * 0.061f + Vector3.up * 0.05f, Abs(span) * 0.42f + Vector3.up * 0.03f + Abs(outward) * 0.005f);
            var shelf = at + outward * 0.13f + Vector3.down * 0.05f;
            // Both heads and the light share one direction, from the shelf point to the aim, so
            // the beams converge on the aimed floor spot.
            var dir = (aim - shelf).normalized;
            // Rotating the cylinder's up axis onto dir makes its flat ends face the aim.
            var head = Quaternion.FromToRotation(Vector3.up, dir).eulerAngles; // the flat cylinders' faces go to the aim
            var eu = new EmergUnit { i = intensity };
            for (int k = 0; k < 2; ++k)
            {
                // The two heads sit 0.13 either side of the unit's centre along the wall. Each is
                // set back 0.03, and its lens 0.05 forward, along the same axis.
                var o = span * (k == 0 ? -0.13f : 0.13f);
                var pos = shelf + o;
                Bar(g, "APEX emergency head mount", _steelDark, at + o + outward * 0.06f, pos, 0.03f);
                Cyl(g, "APEX emergency head", _steelDark, pos - dir * 0.03f, 0.12f, 0.08f, head, false);
                var lens = Cyl(g, "APEX emergency lens", _axEmergDead, pos + dir * 0.05f, 0.1f, LightFloorLift, head, false);
                if (k == 0) eu.a = lens.GetComponent<Renderer>(); else eu.b = lens.GetComponent<Renderer>();
            }

            var l = new GameObject("APEX emergency light").AddComponent<Light>();
            l.transform.SetParent(g, false);
            l.transform.localPosition = shelf + dir * 0.1f;
            l.transform.localRotation = Quaternion.LookRotation(dir, Vector3.up);
            // The inner cone is 45% of the outer one; for example a 110° spot gets a 49.5° bright
            // core.
            l.type = LightType.Spot; l.spotAngle = angle; l.innerSpotAngle = angle * 0.45f;
            l.range = range; l.intensity = intensity; l.color = EmergC;
            l.shadows = LightShadows.None; l.enabled = false;
            // The unit's strength, its two lens renderers and its light are kept together so that
            // switching code can drive them as one entry in _apexEmerg.
            eu.light = l;
            _apexEmerg.Add(eu);
        }
    }
}
