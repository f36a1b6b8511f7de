/*
 * Builds, once per process, the static set of dam materials and the procedural textures they
 * sample, plus the polygon helpers that turn a 2D footprint into a slab mesh. EnsureMaterials
 * first calls ConcreteTextures, which fills the static texture fields that the factory calls below
 * it read, so that order must hold. The factories wrap a colour and roughness into a Standard or
 * custom-shader material; each custom-shader factory has a fallback for when its shader cannot be
 * found, except Additive, which substitutes another shader. PolySlab triangulates the footprint
 * with EarClip, caps it and adds outward-facing walls through MeshB.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        // ---------------------------------------------------------------------------------------
        // Materials -- the plain finishes reuse the apartment's textures.
        // ---------------------------------------------------------------------------------------
        private static void EnsureMaterials()
        {
            // The null check on this one field makes repeat calls return at once, so every
            // instance shares one set of materials held in static fields.
            if (_concDam != null) return;
            // Must run before the TriTex, WaterMaterial and SpillMaterial calls below, which read
            // the texture fields this fills.
            ConcreteTextures();

            // The four concrete finishes share one texture and normal map and differ only in tint
            // and roughness; the tile size is 2.4 m, matching the 2.4 m span the concrete texture
            // is drawn over.
            _concDam      = TriTex("DamConcreteFace", 0xB9B4A9, _concTex, _concNrm, 2.4f, 0.9f, 0f);
            _concWall     = TriTex("DamConcreteComplex", 0xA3A099, _concTex, _concNrm, 2.4f, 0.9f, 0f);
            _concTower    = TriTex("DamConcreteTower", 0xAEAAA2, _concTex, _concNrm, 2.4f, 0.88f, 0f);
            _concDark     = TriTex("DamConcreteStained", 0x77746E, _concTex, _concNrm, 2.4f, 0.93f, 0f);
            _paving       = Tri("DamYardConcrete", 0x9D9A93, "stucco", 1.6f, 0.94f, 0f);
            _asphalt      = Tri("DamAsphalt", 0x2C2E30, "stucco", FinSink, 0.95f, 0f);
            _kerb         = Tri("DamKerb", 0x8E8B85, "stucco", 1.0f, 0.9f, 0f);
            _paintYellow  = Std("DamPaintYellow", 0xE0B31E, 0.75f, 0f);
            _paintWhite   = Std("DamPaintWhite", 0xE9E9E4, 0.75f, 0f);
            _paintRed     = Std("DamPaintRed", 0xB32019, FinSink, 0f);
            _paintBlue    = Std("DamPaintBlue", 0x1D58B8, FinSink, 0f);
            _paintGreen   = Std("DamPaintGreen", 0x1F9A4C, FinSink, 0f);
            _block        = Tri("DamPaintedBlock", 0xD6D9DB, "brick", 1.6f, 0.82f, 0f);
            _blockDado    = Tri("DamBlockDado", 0x7F878D, "brick", 1.6f, 0.80f, 0f);
            _ceiling      = Std("DamCeiling", 0xE1E3E4, 0.95f, 0f);
            _floor        = Tri("DamFloorEpoxy", 0x565B60, "stucco", 1.2f, 0.42f, 0f);
            _floorChamber = TriTex("DamChamberFloor", 0x4C5156, _plateTex, _plateNrm, 2.0f, 0.50f, 0.35f);
            _hazard       = TriTex("DamHazardStripes", 0xFFFFFF, _hazardTex, null, FinSink, 0.6f, 0f);

            _steel       = Std("DamSteel", 0x8B9197, 0.45f, 0.75f);
            _steelDark   = Std("DamSteelDark", 0x2F3337, 0.5f, 0.6f);
            _steelYellow = Std("DamSafetyYellow", 0xD8A21A, 0.45f, 0.25f);
            _steelRed    = Std("DamSteelRed", 0x8E1C16, 0.5f, 0.35f);
            _galv        = Std("DamGalvanised", 0xA4A9AD, 0.5f, 0.8f);
            _grating     = Cutout("DamGrating", 0x6C7176, _gratingTex, 0.45f, FinSink);
            _chain       = Cutout("DamChainLink", 0x8F959A, _chainTex, 0.5f, 0.75f);
            _wire        = Std("DamRazorWire", 0xB3B9BE, 0.35f, 0.85f);

            _glassDark   = Std("DamGlassDark", 0x15202A, 0.08f, 0.6f);
            // If the glass shader is missing, all three panes fall back to the same dark opaque
            // Standard material as _glassDark, so the tint colours here are lost.
            _glassBooth  = RealGlass("DamGlassBooth", new Color(0.45f, 0.58f, 0.66f, 0.16f));
            _glassCheck  = RealGlass("DamGlassCheckpoint", new Color(0.45f, 0.58f, 0.66f, 0.14f));
            _glassControl = RealGlass("DamGlassControlRoom", new Color(0.36f, 0.50f, 0.60f, 0.20f));

            // Reads _rippleNrm, so it only works after ConcreteTextures has run.
            _water       = WaterMaterial();
            _waterFoam   = Std("DamFoam", 0xE8F0F2, FinSink, 0f);
            // Reads _spillTex, set at the end of ConcreteTextures.
            _spill       = SpillMaterial();

            _signWhite   = Std("DamSignWhite", 0xF1F1EE, 0.6f, 0f);
            _signYellow  = Std("DamSignYellow", 0xF2C42A, 0.55f, 0f);
            _signRed     = Std("DamSignRed", 0xC0140F, 0.55f, 0f);
            _signBlack   = Std("DamSignBlack", 0x151618, 0.55f, 0f);
            _signBlue    = Std("DamSignBlue", 0x14479A, 0.55f, 0f);

            // emissive HDR for lamps, screens and beacons
            _tube        = Glow("DamStripLight", new Color(0.85f, 0.88f, 0.90f),
                                new Color(0.92f, 0.97f, 1f) * 2.6f, ShaftT);
            // Emission is the colour times a multiplier above 1, giving HDR values that can exceed
            // 1 for bloom; albedo stays dark so the lamp reads as lit only through emission.
            _lampWarm    = Glow("DamLampWarm", new Color(0.30f, 0.26f, 0.18f),
                                new Color(1f, 0.86f, LightBeamEnd) * 2.4f, 0.30f);
            _lampHead    = Glow("DamFloodHead", new Color(0.35f, BerthCalm, 0.30f),
                                new Color(1f, 0.93f, 0.8f) * 2.8f, 0.50f);
            _redOff      = Std("DamBeaconOff", 0x5A1512, 0.25f, 0f);
            _redOn       = Glow("DamBeaconOn", new Color(FinSink, 0.05f, 0.04f),
                                new Color(1f, 0.06f, 0.03f) * 4.5f, 0.30f);
            _amberOn     = Glow("DamAmber", new Color(0.6f, ShaftT, 0.05f),
                                new Color(1f, 0.6f, 0.1f) * 2.2f, 0.30f);
            _greenOn     = Glow("DamGreenLed", new Color(0.05f, ShaftT, 0.12f),
                                new Color(0.15f, 1f, 0.35f) * 2.0f, 0.30f);
            _monitor     = Glow("DamMonitor", new Color(0.05f, 0.08f, 0.1f),
                                new Color(0.32f, LightBeamEnd, SchJackLen) * 1.3f, FinSink);
            _backlight   = Glow("DamColdBacklight", new Color(0.55f, LightBeamEnd, FinSink),
                                new Color(LightBeamEnd, SchJackLen, 1f) * 2.2f, ShaftT);
            // Through Emissive this uses the custom shader when present, otherwise a Glow whose
            // albedo is one fifth of the HDR colour.
            _aviation    = Emissive("DamAviationOn", new Color(1f, 0.04f, 0.02f) * 6.0f);
            _aviationOff = Std("DamAviationOff", 0x3A0A08, 0.3f, 0f);
            // Alpha 0.09 keeps the additive beam faint; overlapping beams add up.
            _beam        = Additive("DamSearchBeam", new Color(1f, 0.95f, 0.82f, 0.09f));

            _rubber      = Std("DamRubber", 0x161616, 0.9f, 0f);
            _insulator   = Std("DamPorcelain", 0x6B3420, 0.25f, 0f);
            _transformer = Std("DamTransformer", 0x667168, 0.6f, 0.45f);
            _dishWhite   = Std("DamDishWhite", 0xE6E7E3, 0.6f, 0.15f);
            _dishBack    = Std("DamDishBack", 0xA9ADB0, 0.55f, 0.5f);
            _rock        = Tri("DamRiprap", 0x6A655D, "stone", 1.3f, 0.95f, 0f);
            _rockDark    = Tri("DamRiprapWet", 0x3E3B37, "stucco", 0.9f, FinSink, 0f);

            // The palette must exist before Orange is read, otherwise the field copied here could
            // still be unset.
            SwingCourseKit.EnsurePalette();
            _orange      = SwingCourseKit.Orange;
            _cable       = Std("DamCable", 0x111214, 0.45f, 0.1f);
            _copper      = Std("DamCopper", 0xB06A37, 0.35f, 0.9f);
            _door        = Std("DamDoorGrey", 0x7D858C, 0.55f, 0.45f);
            _doorDark    = Std("DamBlastDoor", 0x4A5157, 0.55f, 0.6f);
            _desk        = Std("DamDesk", 0x3C4146, 0.5f, 0.2f);
            _screenDark  = Std("DamScreenOff", 0x0B0D0F, 0.15f, 0.2f);
            _cone        = Std("DamCone", 0xE85D12, 0.5f, 0f);
            _blackPaint  = Std("DamBlack", 0x121314, 0.6f, 0.1f);
        }

        // ---- material factories -----------------------------------------------------------
        private static Color Rgb(int rgb)
        {
            // Each channel is masked to one byte and divided by 255, so 0xFF gives 1; green comes
            // from bits 8 to 15 and blue from the low byte, e.g. 0x1D58B8 gives green 88/255 ≈
            // 0.35 and blue 184/255 ≈ 0.72.
            return new Color(((rgb >> SchSlots) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        }

        /// <summary>
        /// Callers pass roughness, while the Standard shader takes smoothness, so it is inverted:
        /// rough 0.75 gives _Glossiness 0.25.
        /// </summary>
        private static Material Std(string name, int rgb, float rough, float metal)
        {
            Material m = new Material(Shader.Find("Standard")) { name = name, color = Rgb(rgb) };
            m.SetFloat("_Glossiness", 1f - rough);
            m.SetFloat("_Metallic", metal);
            return m;
        }

        /// <summary>
        /// Looks up the named finish's texture and normal from SwingApartment and hands them to
        /// TriTex, so these finishes share the apartment's textures.
        /// </summary>
        internal static Material Tri(string name, int rgb, string finish, float metresPerTile,
            float rough, float metal)
        {
            return TriTex(name, rgb, SwingApartment.FinishTexture(finish),
                SwingApartment.FinishNormal(finish), metresPerTile, rough, metal);
        }

        private static Material TriTex(string name, int rgb, Texture2D tex, Texture2D nrm,
            float metresPerTile, float rough, float metal)
        {
            Shader sh = Shader.Find("Swing/Triplanar");
            // Without the triplanar shader the material degrades to a flat Standard colour,
            // dropping the texture and tile size but keeping tint, roughness and metalness.
            if (sh == null) return Std(name, rgb, rough, metal);
            Material m = new Material(sh) { name = name, color = Rgb(rgb) };
            m.SetTexture("_MainTex", tex);
            // Only textured normals register with SwingSurfaceGrain; with no normal map the bump
            // scale is zeroed so the shader applies no relief.
            if (nrm != null) { m.SetTexture("_BumpMap", nrm); SwingSurfaceGrain.Register(m, "_BumpScale", 1f, false); }
            else             m.SetFloat("_BumpScale", 0f);
            // _Tile is the texture's repeat length in metres, e.g. 2.4 means one copy of the
            // concrete texture per 2.4 m of surface.
            m.SetFloat("_Tile", metresPerTile);
            m.SetFloat("_Glossiness", 1f - rough);
            m.SetFloat("_Metallic", metal);
            return m;
        }

        /// <summary>
        /// Unlike Std, smoothness is passed directly, not as roughness.
        /// </summary>
        private static Material Glow(string name, Color albedo, Color emission, float smooth)
        {
            Material m = new Material(Shader.Find("Standard")) { name = name, color = albedo };
            m.SetFloat("_Glossiness", smooth);
            m.SetFloat("_Metallic", 0f);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", emission);
            // With GI flags cleared the emission lights only its own surface and does not feed
            // into global illumination.
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return m;
        }

        private static Material Emissive(string name, Color hdr)
        {
            Shader sh = Shader.Find("Swing/Emissive");
            if (sh == null) return Glow(name, hdr * 0.2f, hdr, 0.3f);
            Material m = new Material(sh) { name = name };
            m.SetColor("_Color", hdr);
            return m;
        }

        private static Material Additive(string name, Color c)
        {
            // Sprites/Default is the fallback when the additive shader is absent; it blends by
            // alpha rather than adding.
            Shader sh = Shader.Find("Swing/Additive") ?? Shader.Find("Sprites/Default");
            Material m = new Material(sh) { name = name, color = c };
            // Zero in the cull property turns face culling off so the beam shows from inside and
            // out; shaders without the property are left as they are.
            if (m.HasProperty("_CullMode")) m.SetFloat("_CullMode", 0f);
            // Queue 3100 draws after the standard transparent queue at 3000, so beams layer over
            // glass and spill water.
            m.renderQueue = 3100;
            return m;
        }

        private static Material Cutout(string name, int rgb, Texture2D tex, float rough, float metal)
        {
            Material m = new Material(Shader.Find("Standard")) { name = name, color = Rgb(rgb), mainTexture = tex };
            // Standard-shader cutout mode needs mode, blend factors, depth write, keyword and
            // queue set together; texels with alpha under 0.5 are discarded, which is how the
            // transparent gaps in the chain and grating textures vanish.
            m.SetFloat("_Mode", 1f); m.SetFloat("_Cutoff", 0.5f); m.SetInt("_SrcBlend", 1); m.SetInt("_DstBlend", 0);
            m.SetInt("_ZWrite", 1); m.EnableKeyword("_ALPHATEST_ON"); m.renderQueue = 2450;
            m.SetFloat("_Glossiness", 1f - rough); m.SetFloat("_Metallic", metal);
            return m;
        }

        private static Material Fade(string name, Color c, float smooth, Texture2D tex = null)
        {
            Material m = new Material(Shader.Find("Standard")) { name = name, color = c };
            if (tex != null) m.mainTexture = tex;
            // Mode 2 is the Standard shader's fade mode; source blend 5 is source alpha, and depth
            // write is off so surfaces behind stay visible.
            m.SetFloat("_Mode", 2f); m.SetInt("_SrcBlend", 5); m.SetInt("_DstBlend", PaneCracksMost);
            m.SetInt("_ZWrite", 0); m.EnableKeyword("_ALPHABLEND_ON"); m.renderQueue = 3000;
            m.SetFloat("_Glossiness", smooth); m.SetFloat("_Metallic", 0f);
            return m;
        }

        private static Material RealGlass(string name, Color tint)
        {
            Shader sh = Shader.Find("Swing/RealGlass");
            // Falls back to the same dark opaque glass colour and finish as _glassDark.
            if (sh == null) return Std(name, 0x15202A, 0.08f, 0.6f);
            Material m = new Material(sh) { name = name };
            m.SetColor("_Tint", tint);
            return m;
        }

        private static void GlassCentre(Material m, Vector3 worldCentre)
        {
            // Skips materials whose shader lacks the property, such as the Standard fallback from
            // RealGlass, and tolerates null.
            if (m != null && m.HasProperty("_TowerCentre")) m.SetVector("_TowerCentre", worldCentre);
        }

        private static Material WaterMaterial()
        {
            Material m = new Material(Shader.Find("Standard"))
            {
                name = "DamWater",
                color = new Color(PitHeight, 0.16f, 0.17f)
            };
            m.SetFloat("_Glossiness", 0.93f); m.SetFloat("_Metallic", 0.15f);
            // The Standard shader samples _BumpMap only when the _NORMALMAP keyword on the next
            // line is on.
            m.SetTexture("_BumpMap", _rippleNrm); m.SetFloat("_BumpScale", 0.55f);
            m.EnableKeyword("_NORMALMAP");
            // A scale of 0.18 stretches one ripple tile across about 5.6 UV units, so the waves
            // read larger than the texture.
            m.SetTextureScale("_BumpMap", new Vector2(0.18f, 0.18f));
            return m;
        }

        private static Material SpillMaterial()
        {
            Material m = Fade("DamSpillway", new Color(0.92f, 0.96f, 1f, 0.92f), 0.6f, _spillTex);
            // A constant emission keeps the spillway faintly bright even when unlit.
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.16f, 0.19f, 0.21f));
            return m;
        }

        // ---- textures ---------------------------------------------------------------------
        private static void ConcreteTextures()
        {
            // Guards the whole texture build, so a second call leaves the existing textures alone.
            if (_concTex != null) return;
            const int n = 256;
            float[] ht = new float[n * n];
            float[] col = new float[n * n];
            // The fixed seed makes every texture identical across runs; the same generator feeds
            // the concrete, the runnel lengths and the spill foam in order, so drawing more or
            // fewer numbers earlier changes everything after.
            System.Random pr = new System.Random(55861);
            // Sixty-four per-board tone offsets; board indices are masked with & 63 to wrap into
            // this table.
            float[] vary = new float[64];
            for (int i = 0; i < vary.Length; i++) vary[i] = (float)pr.NextDouble();
            for (int v = 0; v < n; v++)
            for (int u = 0; u < n; u++)
            {
                // Maps texels to metres: 256 px over 2.4 m is about 106.67 px per metre, so v =
                // 128 gives pu = 1.2 m.
                float pu = v / (n / 2.4f);   // 256 px over 2.4 m
                float pv = u / (n / 2.4f);
                // board battens every 150 mm with the seam gap
                int board = Mathf.FloorToInt(pu / 0.15f);
                // Position inside a 0.15 m board, e.g. pu = 0.4 gives board 2 and within 0.1.
                float within = pu - board * 0.15f;
                float tone = 0.92f + 0.06f * (vary[board & 63] - 0.5f);
                tone += 0.025f * Mathf.Sin(pv * 9.1f + vary[(board + 7) & 63] * SndPassNear + Mathf.Sin(pv * 2.3f + board) * 1.5f);
                tone += 0.035f * ((float)pr.NextDouble() - 0.5f);
                // The albedo tone goes into ht and this relief value into col; col later drives
                // the normal map, ht the grey texture.
                float h = 0.5f + (tone - 0.92f) * 0.15f;
                // The outer 6 mm at each side of a board darken and sink, forming the seam between
                // battens.
                if (within < 0.006f || within > 0.144f) { tone -= 0.05f; h -= 0.12f; }   // seam
                // panel joints every 1.2 m in both directions
                float bw = Mathf.Repeat(pv, 1.2f);
                float bp = Mathf.Repeat(pu, 1.2f);
                // Panel joints at every 1.2 m repeat darken more and sink further than board
                // seams, so they read as the deeper grooves.
                if (bw < LightFloorLift || bw > 1.188f || bp < LightFloorLift || bp > 1.188f) { tone -= 0.16f; h -= 0.5f; }
                int at = v * n + u;
                ht[at] = tone; col[at] = h;
            }
            // scattered blow holes
            for (float ty = 0.2f; ty < 2.4f; ty += 0.6f)
            for (float tx = 0.3f; tx < 2.4f; tx += 0.6f)
            {
                // Same 106.67 px per metre as n / 2.4; tx = 0.3 gives cx = 32.
                int cx = Mathf.RoundToInt(tx * 106.666664f), cy = Mathf.RoundToInt(ty * 106.666664f);
                for (int dy = -3; dy <= 3; dy++)
                for (int dx = -3; dx <= 3; dx++)
                {
                    float dd = Mathf.Sqrt(dx * dx + dy * dy);
                    // A disc of radius 3.2 px, deepest at the centre: dd = 0 darkens by 0.42 and
                    // sinks by 0.9, falling to zero at the rim.
                    if (dd <= 3.2f)
                    {
                        // Adding n before the modulo keeps negative offsets in range, so holes
                        // near an edge wrap to the opposite side and the texture stays tileable.
                        int x = (cx + dx + n) % n, y = (cy + dy + n) % n;
                        float f = Mathf.Clamp01(1f - dd / 3.2f);
                        ht[y * n + x] -= 0.42f * f; col[y * n + x] -= 0.9f * f;
                    }
                }
                // runnel below
                float len = 0.15f + (float)pr.NextDouble() * 0.5f;
                for (int i = 1; i < Mathf.RoundToInt(len * 106.666664f); i++)
                {
                    // Walks to lower row indices from the hole; adding 1024, a multiple of 256,
                    // keeps the value positive without changing the wrapped row.
                    int y = (cy - i + 1024) % n;
                    // Fades linearly to zero along the runnel; the centre column gets full
                    // strength and its two neighbours half.
                    float f = 1f - i / (len * 106.666664f);
                    // Only the albedo array is changed here, so runnels stain the colour without
                    // adding relief.
                    for (int dx = -1; dx <= 1; dx++)
                        ht[y * n + ((cx + dx + n) % n)] -= PitHeight * f * (dx == 0 ? 1f : 0.5f);
                }
            }
            Color32[] pix = new Color32[n * n];
            for (int i = 0; i < pix.Length; i++)
            {
                // Tone values outside 0..1, e.g. under a deep hole, clamp to black or white.
                byte g = (byte)Mathf.Clamp(Mathf.RoundToInt(ht[i] * 255f), 0, 255);
                pix[i] = new Color32(g, g, g, 255);
            }
            _concTex = NewTex("DamConcrete", n, true, false);
            _concTex.SetPixels32(pix); _concTex.Apply(true, false);
            // Built from the relief array with strength 3.5 and wrapping neighbours, so the normal
            // map tiles with the colour texture.
            _concNrm = NormalFrom(col, n, 3.5f, "DamConcreteN");

            // steel checker plate (floor chamber)
            const int m3 = 64;
            float[] fl = new float[m3 * m3];
            Color32[] pl = new Color32[m3 * m3];
            for (int y = 0; y < m3; y++)
            for (int x = 0; x < m3; x++)
            {
                // Rows and columns where the index is a multiple of 32 form the plate seams, two
                // per 64-px tile.
                bool grid = (x % 32 == 0) || (y % 32 == 0);
                // Alternating 4 × 4 cells carry a raised tread line on their second row or column,
                // giving the checker-plate pattern.
                bool tread = ((x / 4) + (y / 4)) % 2 == 0 && (x % 4 == 1 || y % 4 == 1);
                float l = grid ? 0.55f : tread ? 0.96f : 0.86f;
                fl[y * m3 + x] = grid ? 0f : tread ? FinSink : 0.5f;
                byte q = (byte)(l * 255f);
                pl[y * m3 + x] = new Color32(q, q, q, 255);
            }
            _plateTex = NewTex("DamPlate", m3, true, false);
            _plateTex.SetPixels32(pl); _plateTex.Apply(true, false);
            _plateNrm = NormalFrom(fl, m3, 2f, "DamPlateN");

            // hazard stripes
            Color32[] hz = new Color32[m3 * m3];
            for (int y = 0; y < m3; y++)
            for (int x = 0; x < m3; x++)
                hz[y * m3 + x] = (((x + y) % 32) < SchSlots) ? new Color32(236, 182, (byte)CastBarracuda, 255) : new Color32(22, 22, 24, 255);
            _hazardTex = NewTex("DamHazard", m3, true, false);
            _hazardTex.SetPixels32(hz); _hazardTex.Apply(true, false);

            // chain link diamond
            Color32[] ch = new Color32[m3 * m3];
            for (int y = 0; y < m3; y++)
            for (int x = 0; x < m3; x++)
            {
                // The two diagonals repeat every 16 px; wire texels are those within 2 px of
                // either, and the rest get alpha 0 for the cutout shader to discard.
                int ax = (x + y) & 15, bx = (x - y + m3) & 15;
                bool wire = ax < 2 || bx < 2;
                ch[y * m3 + x] = wire ? new Color32((byte)SchJackN, 224, 228, 255) : new Color32(0, 0, 0, 0);
            }
            _chainTex = NewTex("DamChainLink", m3, true, false);
            _chainTex.SetPixels32(ch); _chainTex.Apply(true, false);

            // grating
            Color32[] gr = new Color32[m3 * m3];
            for (int y = 0; y < m3; y++)
            for (int x = 0; x < m3; x++)
            {
                // Bars are 2 of every 8 columns and 3 of every 32 rows, leaving transparent
                // openings between them.
                bool bar = ((x & 7) < 2) || ((y & 31) < 3);
                gr[y * m3 + x] = bar ? new Color32(200, 204, 208, 255) : new Color32(0, 0, 0, 0);
            }
            _gratingTex = NewTex("DamGrating", m3, true, false);
            _gratingTex.SetPixels32(gr); _gratingTex.Apply(true, false);

            // water ripples + spill foam
            const int r = 128;
            float[] rp = new float[r * r];
            for (int v = 0; v < r; v++)
            for (int u = 0; u < r; u++)
            {
                // Angles run a full turn across the texture and every sine uses whole-number
                // frequencies, so the height field tiles without seams.
                float a = u * Mathf.PI * 2f / r, b = v * Mathf.PI * 2f / r;
                rp[v * r + u] = 0.5f + 0.18f * Mathf.Sin(a * 3f + b * 2f)
                                     + 0.12f * Mathf.Sin(a * 5f - b * 4f + 1.3f)
                                     + 0.08f * Mathf.Sin(a * 9f + b * 7f + 2.1f)
                                     + 0.05f * Mathf.Sin(a * 13f - b * 11f + ShaftT);
            }
            // Only a normal map is produced; the ripple heights never become a colour texture.
            _rippleNrm = NormalFrom(rp, r, 6f, "DamRipplesN");

            const int sn = 256;
            // The spill texture is 64 wide and 256 tall; each column has its own random age and
            // phase, giving independent streaks.
            Color32[] sp = new Color32[sn * 64];
            float[] age = new float[64], window_ = new float[64];
            for (int i = 0; i < 64; i++) { age[i] = (float)pr.NextDouble(); window_[i] = (float)pr.NextDouble() * 6.28f; }
            for (int y = 0; y < sn; y++)
            for (int x = 0; x < 64; x++)
            {
                float fy = y * Mathf.PI * 2f / sn;
                // Each column uses a whole-number frequency from 3 to 7 over one vertical turn, so
                // the foam repeats seamlessly down the texture.
                float breaking = 0.5f + 0.5f * Mathf.Sin(fy * (3 + x % 5) + window_[x]);
                float amount = Mathf.Clamp01(0.45f + 0.5f * age[x] * 0.8f + 0.35f * breaking);
                float op = Mathf.Clamp01(0.55f + 0.45f * (0.6f * breaking + ShaftT * age[(x + 3) & 63]));
                // Whiteness runs from 200 to 255 in red and green with blue fixed at 255; opacity
                // comes from op, so denser foam is more opaque.
                byte wv = (byte)Mathf.Lerp(200f, 255f, amount);
                sp[y * 64 + x] = new Color32(wv, wv, 255, (byte)(op * 255f));
            }
            // Built directly rather than with NewTex because it is not square; it also gets
            // bilinear filtering and no anisotropy.
            _spillTex = new Texture2D(64, sn, TextureFormat.RGBA32, true) { name = "DamSpill" };
            _spillTex.wrapMode = TextureWrapMode.Repeat; _spillTex.filterMode = FilterMode.Bilinear;
            _spillTex.SetPixels32(sp); _spillTex.Apply(true, false);
        }

        private static Texture2D NewTex(string name, int n, bool mips, bool linear)
        {
            // The linear flag is set for normal maps so their values are read without colour-space
            // conversion; colour textures pass false.
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, mips, linear) { name = name };
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
            return t;
        }

        private static Texture2D NormalFrom(float[] h, int n, float strength, string name)
        {
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Central differences with wraparound indexing, so edge texels compare against the
                // opposite edge and the normals tile.
                float l = h[y * n + ((x + 1) % n)] - h[y * n + ((x - 1 + n) % n)];
                float l2 = h[((y + 1) % n) * n + x] - h[((y - 1 + n) % n) * n + x];
                Vector3 nm = new Vector3(-l * strength, -l2 * strength, 1f).normalized;
                // Packs the unit normal from -1..1 into 0..1; a flat height field gives (0.5, 0.5,
                // 1).
                px[y * n + x] = new Color(nm.x * 0.5f + 0.5f, nm.y * 0.5f + 0.5f, nm.z * 0.5f + 0.5f, 1f);
            }
            Texture2D t = NewTex(name, n, true, true);
            t.SetPixels(px); t.Apply(true, false);
            return t;
        }

        // ---- shared geometry --------------------------------------------------------------
        private static float SignedArea(List<Vector2> p)
        {
            float a = 0f;
            for (int i = 0; i < p.Count; i++)
            {
                Vector2 p0 = p[i], p1 = p[(i + 1) % p.Count];
                a += p0.x * p1.y - p1.x * p0.y;
            }
            return a * 0.5f;
        }

        /// <summary>Ear-clip triangulation, returns index triples into the polygon.</summary>
        private static List<int> EarClip(List<Vector2> poly)
        {
            List<int> tris = new List<int>(poly.Count * 3);
            int n = poly.Count;
            if (n < 3) return tris;
            List<int> idx = new List<int>(n);
            bool ccw = SignedArea(poly) > 0f;
            // Reverses clockwise input so the working order is always counter-clockwise, while the
            // stored values stay indices into the original list.
            for (int i = 0; i < n; i++) idx.Add(ccw ? i : n - 1 - i);
            // Caps the passes so a polygon that never yields an ear cannot loop forever.
            int guard = n * n + PaneCracksMost;
            while (idx.Count > 3 && guard-- > 0)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count; i++)
                {
                    int ia = idx[(i - 1 + idx.Count) % idx.Count];
                    int ib = idx[i];
                    int ic = idx[(i + 1) % idx.Count];
                    Vector2 a = poly[ia], b = poly[ib], c = poly[ic];
                    float cross = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
                    // Skips reflex and near-collinear corners; only a convex corner can be an ear.
                    if (cross <= 1e-7f) continue;
                    bool inside = false;
                    for (int j = 0; j < idx.Count; j++)
                    {
                        int q = idx[j];
                        if (q == ia || q == ib || q == ic) continue;
                        // Any other remaining vertex inside or on the candidate triangle blocks
                        // it, since clipping would then cut across the outline.
                        if (InTri(poly[q], a, b, c)) { inside = true; break; }
                    }
                    if (inside) continue;
                    tris.Add(ia); tris.Add(ib); tris.Add(ic);
                    // Removing the ear's tip shrinks the ring by one; a simple polygon of n
                    // vertices ends with n − 2 triangles, e.g. a quad gives six indices.
                    idx.RemoveAt(i);
                    cut = true;
                    break;
                }
                if (!cut)
                {
                    // degenerate residue: drop the most collinear vertex and continue
                    int worst = 0; float wc = float.MaxValue;
                    for (int i = 0; i < idx.Count; i++)
                    {
                        Vector2 a = poly[idx[(i - 1 + idx.Count) % idx.Count]];
                        Vector2 b = poly[idx[i]];
                        Vector2 c = poly[idx[(i + 1) % idx.Count]];
                        float cr = Mathf.Abs((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x));
                        if (cr < wc) { wc = cr; worst = i; }
                    }
                    // The dropped vertex appears in no later triangle, so a degenerate outline can
                    // lose a sliver of area rather than stall.
                    idx.RemoveAt(worst);
                }
            }
            // The last three vertices form the final triangle; if the guard ran out first, the
            // remainder is left untriangulated.
            if (idx.Count == 3)
            {
                tris.Add(idx[0]); tris.Add(idx[1]); tris.Add(idx[2]);
            }
            return tris;
        }

        private static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            // A point is inside when the three edge tests do not disagree in sign; zeros count as
            // agreement, so points on an edge are inside.
            bool neg = d1 < 0 || d2 < 0 || d3 < 0;
            bool pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        /// <summary>Closed polygonal slab brush: a roofed shell footprint with walls between levels.</summary>
        internal static Mesh PolySlab(List<Vector2> poly, float y0, float y1, bool under,
            Func<int, bool> side, string name, float uvScale = 1f)
        {
            // Footprint x and y map to world x and z; y0 and y1 are the bottom and top heights.
            MeshB mb = new MeshB { uvScale = uvScale };
            List<int> tri = EarClip(poly);
            for (int i = 0; i + 2 < tri.Count; i += 3)
            {
                Vector2 p0 = poly[tri[i]], p1 = poly[tri[i + 1]], p2 = poly[tri[i + 2]];
                mb.Tri(new Vector3(p0.x, y1, p0.y), new Vector3(p1.x, y1, p1.y),
                    new Vector3(p2.x, y1, p2.y), Vector3.up);
                // The bottom cap is optional, e.g. for slabs whose underside is never seen.
                if (under)
                    mb.Tri(new Vector3(p0.x, y0, p0.y), new Vector3(p1.x, y0, p1.y),
                        new Vector3(p2.x, y0, p2.y), Vector3.down);
            }
            bool ccw = SignedArea(poly) > 0f;
            for (int i = 0; i < poly.Count; i++)
            {
                // side(i) decides whether the edge from vertex i to vertex i + 1 gets a wall; a
                // null delegate walls every edge.
                if (side != null && !side(i)) continue;
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
                Vector2 edge = b - a;
                // Zero-length edges from repeated points are skipped, since they would have no
                // direction to normalise.
                if (edge.sqrMagnitude < 1e-8f) continue;
                // For counter-clockwise outlines the right-hand perpendicular points away from the
                // interior, e.g. edge (1,0) on the square's bottom gives outward (0,0,−1);
                // clockwise outlines use the opposite side.
                Vector3 outward = ccw
                    ? new Vector3(edge.y, 0f, -edge.x).normalized
                    : new Vector3(-edge.y, 0f, edge.x).normalized;
                mb.Quad(new Vector3(a.x, y0, a.y), new Vector3(b.x, y0, b.y),
                    new Vector3(b.x, y1, b.y), new Vector3(a.x, y1, a.y), outward);
            }
            return mb.Build(name);
        }
    }
}
