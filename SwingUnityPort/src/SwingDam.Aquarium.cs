/*
 * Builds the Operation Apex rooms in code. Three static factories paint textures pixel by pixel
 * with fixed random seeds and configure Standard-shader materials: a condensation glass, a water
 * surface and a file photo. ApexPassage lays out the landing and the corridor, then calls
 * ApexGallery, which builds the gallery and the portal. ApexHall builds the tank hall. Everything
 * is placed in local coordinates under group transforms, from a floor height y plus shared
 * constants such as GalU0, PortV0, PortV1 and PortH, so neighbouring rooms line up only while
 * those constants agree. Every red lamp built with a light adds it to the shared _apexRed list.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam
    {
        // === OPERATION APEX ===============================================
        //
        // The passage runs from the landing, along the corridor and through the
        // portal gallery, into the tank hall: a concrete core at its south end
        // (x 76.6–95.4), five tanks on the west wall and seven on the east wall
        // under the catwalk.

        // condensation on the tank glass: densest low down, thinning upward,
        // with a few runs down its lower part
        private static Material FogGlass()
        {
            var tex = new Texture2D(64, 128, TextureFormat.RGBA32, false) { name = "ApexCondensation" };
            // Clamp keeps bilinear sampling at the top and bottom edges from blending the clear
            // top rows into the dense bottom row.
            tex.wrapMode = TextureWrapMode.Clamp;
            // A fixed seed makes the run pattern the same on every build. The generator only
            // advances for cells in a run column, so changing the column rule reshuffles every
            // run's strength.
            var rnd = new System.Random(4101);
            var px = new Color32[64 * 128];
            for (int row = 0; row < 128; row++)
            {
                // v runs from 0 at row 0 to 1 at row 127. SetPixels32 fills from the bottom row,
                // so row 0 is the bottom of the glass.
                float v = row / 127f;
                // Fog falls linearly to zero at three quarters of the height, then is squared and
                // halved. Row 0 gives .5, v = .375 (about row 48) gives .5 × .5 × .5 = .125, and
                // everything above v = .75 is clear.
                float fog = Mathf.Clamp01(1f - v / .75f);
                fog = fog * fog * .5f;
                for (int col = 0; col < 64; col++)
                {
                    // Because 7 and 11 share no factor, col*7 % 11 is zero exactly when col is a
                    // multiple of 11, giving run columns 0, 11, 22, 33, 44 and 55. Each run adds
                    // up to .06 alpha at the bottom, fading to nothing at v = .7, scaled by a
                    // random factor from .6 to 1.
                    float run = col * 7 % 11 == 0 && v < .7f ? .06f * (1f - v / .7f) * (.6f + .4f * (float)rnd.NextDouble()) : 0f;
                    // The sum is clamped and truncated to a byte. The densest cell, column 0 at
                    // row 0, reaches at most .56 × 255 ≈ 142, so the glass never goes fully
                    // opaque.
                    px[row * 64 + col] = new Color32(232, 240, 244, (byte)(Mathf.Clamp01(fog + run) * 255f));
                }
            }
            tex.SetPixels32(px);
            // Passing true for makeNoLongerReadable uploads the pixels and drops the CPU copy, so
            // script can no longer read or edit this texture.
            tex.Apply(false, true);
            var m = new Material(Shader.Find("Standard")) { name = "ApexCondensation", mainTexture = tex, color = Color.white };
            // _Mode 2 is the Standard shader's Fade mode. Setting it from script does not
            // reconfigure the blend, ZWrite or keyword settings, so the lines below set them by
            // hand to match.
            m.SetFloat("_Mode", 2f);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // With depth writes off, the glass never hides what lies behind it, including the
            // water surface drawn after it.
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetFloat("_Glossiness", .85f);
            // Queue 3001 draws just after the default transparent queue, and the water surface at
            // 3002 draws after the glass.
            m.renderQueue = 3001;
            return m;
        }

        // the water surface in the tanks, premultiplied so the highlights stay bright
        private static Material WaterTop()
        {
            // In premultiplied mode the shader scales the diffuse colour by the .35 alpha but adds
            // the specular highlight undimmed, so reflections stay bright on a mostly see-through
            // surface.
            var m = new Material(Shader.Find("Standard")) { name = "ApexWaterTop", color = new Color(.36f, .62f, .7f, .35f) };
            // _Mode 3 is the Standard shader's Transparent mode. It is paired by hand with
            // One/OneMinusSrcAlpha blending and the _ALPHAPREMULTIPLY_ON keyword.
            m.SetFloat("_Mode", 3f);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.DisableKeyword("_ALPHABLEND_ON");
            m.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetFloat("_Glossiness", .95f);
            // One queue step above the glass, so the surface blends over condensation already
            // drawn.
            m.renderQueue = 3002;
            return m;
        }

        // a grainy grey file photo: a grid of lighter blocks and a small figure in it
        private static Material PhotoMaterial()
        {
            // RGB24 has no alpha channel, so the photo is opaque. Bilinear filtering softens the
            // blocky 96 by 72 image when it is enlarged.
            var tex = new Texture2D(96, 72, TextureFormat.RGB24, false) { name = "ApexFilePhoto" };
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[96 * 72];
            // The fixed seed keeps the grain the same on every build. There is one random draw per
            // pixel whatever its final colour, so the noise does not shift when the block or
            // figure rectangles change.
            var rnd = new System.Random(46);
            for (int row = 0; row < 72; row++)
            {
                for (int col = 0; col < 96; col++)
                {
                    // The base grey lies between .07 and .11.
                    float f = .07f + .04f * (float)rnd.NextDouble();
                    // Blocks repeat every 16 columns and 14 rows: columns 3 to 12 and rows 4 to 11
                    // of each cell get +.05, giving 10 by 8 pixel blocks. Rows 70 and 71 fall at
                    // the start of a cell, so only five full rows of six blocks appear.
                    if (col % 16 > 2 && col % 16 < 13 && row % 14 > 3 && row % 14 < 12)
                        f += .05f;
                    // The figure is an 11 by 9 pixel rectangle at columns 50–60, rows 31–39. The 3
                    // by 7 mark at columns 54–56, rows 31–37 lies inside it and is applied second,
                    // so it wins.
                    bool body = col >= 50 && col < 61 && row >= 31 && row < 40;
                    bool mark = col >= 54 && col < 57 && row >= 31 && row < 38;
                    // The grey is tinted slightly toward blue. Each Color converts to Color32 when
                    // it is stored in the array.
                    var c = new Color(f, f * 1.02f, f * 1.06f);
                    if (body) c = new Color(.86f, .72f, .46f);
                    if (mark) c = new Color(.12f, .1f, .08f);
                    px[row * 96 + col] = c;
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, true);
            var m = new Material(Shader.Find("Standard")) { name = "ApexFilePhoto", mainTexture = tex, color = Color.white };
            m.SetFloat("_Glossiness", .35f);
            return m;
        }

        /// <summary>
        /// Builds the landing between x 46.85 and AxLandU1, from z wallBack to 78, then the
        /// corridor from AxLandU1 to GalU0, and hands over to ApexGallery at the corridor's end.
        /// </summary>
        private static void ApexPassage(Transform parent, float y, float wallBack)
        {
            var g = Group("APEX passage", parent);
            const float hallH = 4.0f;

            // --- landing: big enough to read from the door on the east wall.
            Slab(g, "APEX landing floor", _floor, new Vector3(47.15f, y - 0.5f, wallBack), new Vector3(AxLandU1, y, 78f));
            // hallH + 0.3 brings each wall up to the top of the 0.3 ceiling slab that sits at y +
            // hallH.
            Wall(g, "APEX landing wall", _concDark, new Vector3(46.85f, y, wallBack), new Vector3(47.15f, y + hallH + 0.3f, 78f));
            Wall(g, "APEX landing wall", _concDark, new Vector3(46.85f, y, 78f), new Vector3(AxLandU1, y + hallH + 0.3f, 78.3f));
            // east wall beside and above the door
            Wall(g, "APEX landing wall", _concDark, new Vector3(AxDoorU1, y, wallBack), new Vector3(AxLandU1 + .3f, y + hallH + 0.3f, AxCorV0));
            // The two east wall pieces stop at AxCorV0 and resume at AxCorV1, leaving a
            // full-height opening into the corridor between them.
            Wall(g, "APEX landing wall", _concDark, new Vector3(AxLandU1, y, AxCorV1), new Vector3(AxLandU1 + .3f, y + hallH + 0.3f, 78.3f));
            Deco(g, "APEX landing ceiling", _concDark, new Vector3(46.85f, y + hallH, wallBack), new Vector3(AxLandU1 + .3f, y + hallH + 0.3f, 78.3f));
            // plaque over the door, and the red state strip
            Box(g, "APEX plaque", _steelDark, new Vector3(47.44f, y + 1.65f, (wallBack + 78f) * .5f), new Vector3(.04f, .62f, .95f));
            // The plaque box, both sign lines and the red lamp share the landing's mid-depth z,
            // (wallBack + 78) / 2, so moving wallBack keeps them centred together.
            Sign(g, new Vector3(47.47f, y + 1.82f, (wallBack + 78f) * .5f), Vector3.right, .11f, Look.Stencil, "OPERATION APEX");
            Sign(g, new Vector3(47.47f, y + 1.56f, (wallBack + 78f) * .5f), Vector3.right, .045f, Look.Stencil,
                "COMMISSIONED 14 MARCH 2020", "MARINE HOLDING · LEVEL B6");
            ApexPlaque = W(47.47f, y + 1.7f, (wallBack + 78f) * .5f);
            // "NO ADMITTANCE BEYOND THIS POINT" above the door, red strip over it
            Sign(g, new Vector3(50f, y + 2.6f, 77.97f), Vector3.back, .12f, Look.Restricted, "APEX", "NO ADMITTANCE BEYOND THIS POINT");
            // This call uses the default real = true, so the lamp also adds a point light to
            // _apexRed.
            ApexRedLamp(g, new Vector3(49.025f, y + hallH - .12f, (wallBack + 78f) * .5f));
            Cctv(g, new Vector3(AxLandU1 - .2f, y + hallH - .3f, 77.8f), new Vector3(-1, -.5f, -1));

            // --- corridor from the landing to the gallery.
            // Close quarters: pipes run the length of the ceiling.
            float x0 = AxLandU1, z0 = AxCorV0, x1 = GalU0, z1 = AxCorV1;
            // The corridor spans z AxCorV0 to AxCorV1. Its side walls are .3 thick and sit outside
            // that span, so the walkable width matches the gap left in the landing wall.
            Slab(g, "APEX corridor floor", _floor, new Vector3(x0, y - .5f, z0), new Vector3(x1, y, z1));
            Wall(g, "APEX corridor wall", _concDark, new Vector3(x0, y, AxCorV0 - .3f), new Vector3(x1, y + hallH + 0.3f, AxCorV0));
            Wall(g, "APEX corridor wall", _concDark, new Vector3(x0, y, z1), new Vector3(x1, y + hallH + 0.3f, z1 + .3f));
            // The ceiling overhangs both side walls by their .3 thickness.
            Deco(g, "APEX corridor ceiling", _concDark, new Vector3(x0, y + hallH, AxCorV0 - .3f), new Vector3(x1, y + hallH + .3f, z1 + .3f));
            // The sea against the tunnel past the landing door.
            if (_seaConcrete != null)
            {
                // The sea shell is built only when _seaConcrete is set. It runs from AxDoorU1 to x
                // 58 as a .06 skin just outside the north wall at AxCorV0 - .3, over the roof and
                // at z 78.3 on the south side.
                const float near = 78.3f, far = 58f;
                Deco(g, "APEX corridor (in the sea)", _seaConcrete, new Vector3(AxDoorU1, y - .6f, AxCorV0 - .36f), new Vector3(far, y + hallH + .36f, AxCorV0 - .3f));
                Deco(g, "APEX corridor (in the sea)", _seaConcrete, new Vector3(AxDoorU1, y + hallH + .3f, AxCorV0 - .36f), new Vector3(far, y + hallH + .36f, near + .06f));
                Deco(g, "APEX corridor (in the sea)", _seaConcrete, new Vector3(AxDoorU1, y - .6f, near), new Vector3(far, y + hallH + .36f, near + .06f));
            }
            // Three ceiling pipes: only the one at z 77.1 (above 77) gets the larger .22 size,
            // while the pair at 74.85 and 75.15 get .12.
            foreach (float pz in new float[] { 74.85f, 75.15f, 77.1f })
                Bar(g, "APEX pipe", _galv, new Vector3(x0, y + hallH - .25f, pz), new Vector3(x1, y + hallH - .25f, pz),
                    pz > 77f ? .22f : .12f, false);
            foreach (float sz in new float[] { 74.65f, 77.35f })
                Deco(g, "APEX corridor strip", _axStrip, new Vector3(x0, y + .02f, sz - .03f), new Vector3(x1, y + .05f, sz + .03f));
            // Lamps start 3.5 m in and repeat every 9 m while more than 1 m short of GalU0. Each
            // one is real, so the number of point lights grows with the corridor's length.
            for (float rx = x0 + 3.5f; rx < x1 - 1f; rx += 9f)
                ApexRedLamp(g, new Vector3(rx, y + hallH - .12f, AxCorV1 - .2f));
            Sign(g, new Vector3(x1 - 1.2f, y + 2.4f, AxCorV0 + .03f), Vector3.forward, .08f, Look.Warning,
                "LIVE SPECIMENS", "DO NOT TAP THE GLASS");

            // The gallery continues from the corridor mouth at GalU0 and is built under the same
            // group g.
            ApexGallery(g, y);
        }

        // the corridor opens into APEX's portal gallery: concrete walls all round,
        // the corridor mouth in its west end and the portal's jambs at its east end.
        private static void ApexGallery(Transform gl, float y)
        {
            // gal0 73.1 is also the x where ApexHall's west wall begins, so the gallery's east end
            // and the hall meet there.
            const float gw = GalU0;       // west edge — the corridor opens out here
            const float gal0 = 73.1f;     // east end wall
            const float gcz = 74.2f;      // the gallery's middle line
            const float gnM = 70.0f;      // north/south walls
            const float gsM = 78.4f;
            const float gh = 8.0f;

            // floor-to-ceiling concrete shell, open only at the corridor mouth
            Slab(gl, "APEX gallery floor", _floor, new Vector3(gw - .3f, y - .5f, gnM), new Vector3(gal0 + .4f, y, gsM));
            // The north and south walls sit outside gnM and gsM and rise 8.3 m, to the top of the
            // ceiling slab.
            Wall(gl, "APEX gallery wall", _concDark, new Vector3(gw, y, gnM - .3f), new Vector3(gal0, y + gh + .3f, gnM));
            Wall(gl, "APEX gallery wall", _concDark, new Vector3(gw, y, gsM), new Vector3(gal0, y + gh + .3f, gsM + .3f));
            Deco(gl, "APEX gallery ceiling", _concDark, new Vector3(gw - .3f, y + gh, gnM - .3f), new Vector3(gal0, y + gh + .3f, gsM + .3f));
            // The west end is split into two full-height pieces. They leave z AxCorV0 - .3 to
            // AxCorV1 + .3 open, the corridor's outer width including its walls.
            Wall(gl, "APEX gallery end", _concDark, new Vector3(gw - .3f, y, gnM - .3f), new Vector3(gw, y + gh + .3f, AxCorV0 - .3f));
            Wall(gl, "APEX gallery end", _concDark, new Vector3(gw - .3f, y, AxCorV1 + .3f), new Vector3(gw, y + gh + .3f, gsM + .3f));
            // The lintel over the corridor mouth starts at y + 4.3, the top of the corridor
            // ceiling built with hallH 4 plus .3. The two heights have to change together.
            Deco(gl, "APEX gallery end", _concDark, new Vector3(gw - .3f, y + 4f + .3f, AxCorV0 - .3f), new Vector3(gw, y + gh, AxCorV1 + .3f));

            // work strips down both side walls
            foreach (float sz in new[] { gnM + .08f, gsM - .08f, gnM + 1.5f, gsM - 1.5f })
                Deco(gl, "APEX gallery strip", _axStrip, new Vector3(gw, y + .02f, sz - .03f), new Vector3(gal0 + .4f, y + .05f, sz + .03f));

            // cable trays and pipes along both walls
            foreach (float bz in new[] { gnM + .45f, gsM - .45f })
                Deco(gl, "APEX cable tray", _galv, new Vector3(gw, y, bz - .25f), new Vector3(gal0, y + .06f, bz + .25f));
            // Four ceiling pipes: even indexes are galvanised at size .32 and height gh - .5, odd
            // ones steel at .2, hung .3 lower.
            float[] px = { PortV0, gnM + 1.3f, gsM - 1.3f, PortV1 };
            for (int i = 0; i < px.Length; i++)
                Bar(gl, "APEX pipe", i % 2 == 0 ? _galv : _steel,
                    new Vector3(gw, y + gh - .5f - (i % 2) * .3f, px[i]), new Vector3(gal0, y + gh - .5f - (i % 2) * .3f, px[i]),
                    i % 2 == 0 ? .32f : .2f, false);
            // one tray low across the ceiling, out of reach
            Deco(gl, "APEX gallery tray", _galv, new Vector3(gw, y + gh - 1.3f, gcz - .4f),
                new Vector3(gal0 - 1.5f, y + gh - 1.24f, gcz + .4f));
            // ceiling ribs across the gallery
            for (float bx = gw + 2f; bx < gal0 - 1.2f; bx += 3f)
                Deco(gl, "APEX gallery rib", _steelDark, new Vector3(bx - .15f, y + gh - .4f, gnM), new Vector3(bx + .15f, y + gh, gsM));

            // posters on both side walls
            ApexPanel(gl, new Vector3(gw + 5f, y, gnM), Vector3.forward, 1.8f, false);
            ApexPanel(gl, new Vector3(gw + 9.5f, y, gsM), Vector3.back, 1.8f, false);
            Sign(gl, new Vector3(gw + 2.2f, y + 3f, gsM - .03f), Vector3.back, .1f, Look.Warning,
                "BIOHAZARD", "AUTHORISED PERSONNEL ONLY");

            // red lamps along both side walls
            for (float rx = gw + 3.5f; rx < gal0 - 1f; rx += 5f)
            {
                // Passing false builds only the housing and glass, so these side-wall lamps add no
                // Light and are not added to _apexRed.
                ApexRedLamp(gl, new Vector3(rx, y + gh - .15f, gnM + .3f), false);
                ApexRedLamp(gl, new Vector3(rx, y + gh - .15f, gsM - .3f), false);
            }

            // two ceiling lamps down the middle of the gallery
            for (int r = 0; r < 2; r++)
            {
                // The first lamp is 2.2 m from the east end at intensity 1.4, the second 6 m
                // further west at .8, so the light is strongest near the portal.
                float lx = gal0 - 2.2f - r * 6f;
                var l = new GameObject("APEX gallery light").AddComponent<Light>();
                l.transform.SetParent(gl, false);
                l.transform.localPosition = new Vector3(lx, y + gh - .6f, gcz);
                // LookRotation(down, right) aims the spot's forward axis straight down. The up
                // hint only has to be non-parallel to down.
                l.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.right);
                l.type = LightType.Spot; l.spotAngle = 80f; l.innerSpotAngle = 30f;
                l.range = 15f; l.intensity = r == 0 ? 1.4f : .8f;
                l.color = new Color(.72f, .84f, .96f); l.shadows = LightShadows.None;
                Box(gl, "APEX gallery lamp", _axLamp, new Vector3(lx, y + gh - .42f, gcz), new Vector3(1.2f, .04f, .4f));
            }

            // ---- the portal: two floor-standing jambs, an aperture between them
            const float jx = 73.3f, jw = .5f, jd = .9f, cz = 74.2f;
            var portal = Group("APEX portal", gl);
            // The jambs are .9 deep in x and .5 wide in z, set just inside PortV0 and PortV1 and
            // PortH tall. The head spans the full aperture width, .7 high at the top.
            Box(portal, "APEX portal jamb", _steelYellow, new Vector3(jx, y + PortH * .5f, PortV0 + jw * .5f), new Vector3(jd, PortH, jw), default, true);
            Box(portal, "APEX portal jamb", _steelYellow, new Vector3(jx, y + PortH * .5f, PortV1 - jw * .5f), new Vector3(jd, PortH, jw), default, true);
            Box(portal, "APEX portal head", _steelYellow, new Vector3(jx, y + PortH - .35f, cz), new Vector3(jd, .7f, PortV1 - PortV0), default, true);
            // Op-Apex hazard chevrons: a band along each jamb face, either side of the aperture
            foreach (float fx in new[] { jx - jd * .5f - .012f, jx + jd * .5f + .012f })
            {
                // fx places the chevrons .012 outside each jamb face (jd * .5 = .45 either side of
                // jx). Each face gets one band across the head and a 1 m band low on each jamb.
                Box(portal, "APEX portal chevrons", _hazard, new Vector3(fx, y + PortH - .35f, cz), new Vector3(.02f, .4f, PortV1 - PortV0 - .2f));
                foreach (float by in new[] { PortV0 + jw * .5f, PortV1 - jw * .5f })
                    Box(portal, "APEX portal chevrons", _hazard, new Vector3(fx, y + .6f, by), new Vector3(.02f, 1f, jw - .1f));
            }
            // industrial bolts down the outer faces of both jambs
            for (int i = 0; i < 9; i++)
                foreach (float bz in new[] { PortV0 + .08f, PortV1 - .08f })
                    foreach (float bx in new[] { jx - jd * .5f - .02f, jx + jd * .5f + .02f })
                        Cyl(portal, "APEX portal bolt", _steel, new Vector3(bx, y + 1.2f + i * .55f, bz), .06f, .04f, new Vector3(0, 0, 90));
            // heavy tracks the roller door runs in, sunk just outside the faces
            foreach (float tz in new[] { PortV0 + jw + .04f, PortV1 - jw - .04f })
                Box(portal, "APEX portal track", _steelDark, new Vector3(jx, y + (PortH - .7f) * .5f, tz), new Vector3(.2f, PortH - .7f, .08f));
            // The threshold covers the floor between the jambs' inner faces, PortV0 + jw to PortV1
            // - jw, across the full jamb depth.
            Deco(portal, "APEX portal threshold", _hazard,
                new Vector3(jx - jd * .5f, y + .004f, PortV0 + jw), new Vector3(jx + jd * .5f, y + .02f, PortV1 - jw));
            // the dark sign over the aperture, and a red beacon at either wall
            Sign(portal, new Vector3(jx - jd * .5f - .03f, y + PortH + .45f, cz), Vector3.left, .26f, Look.Dark,
                "OPERATION APEX", "SPECIMEN HOLDING · B6-E");
            // There is one beacon at each side wall. Each is a real red lamp with a point light,
            // plus a box set .3 higher.
            foreach (float bz in new[] { gnM + .15f, gsM - .15f })
            {
                ApexRedLamp(portal, new Vector3(jx - jd * .5f - .1f, y + PortH - .2f, bz));
                Box(portal, "APEX portal beacon", _axRed, new Vector3(jx - jd * .5f - .12f, y + PortH + .1f, bz), new Vector3(.16f, .24f, .16f));
            }
        }

        // One APEX red lamp; with `real` it also gets a point light.
        private static void ApexRedLamp(Transform g, Vector3 at, bool real = true)
        {
            // The housing sits .05 above the given point and the glass .02 below it. The point
            // light, when made, sits .25 below so that it clears both boxes.
            Box(g, "APEX red lamp", _steelDark, at + Vector3.up * .05f, new Vector3(.26f, .08f, .16f));
            Box(g, "APEX red lamp glass", _axRed, at - Vector3.up * .02f, new Vector3(.2f, .06f, .11f));
            // Without a real light the lamp is only geometry and is not tracked.
            if (!real) return;
            var l = new GameObject("APEX red light").AddComponent<Light>();
            l.transform.SetParent(g, false);
            l.transform.localPosition = at - Vector3.up * .25f;
            l.type = LightType.Point;
            l.color = new Color(1f, .16f, .1f);
            l.range = 7f; l.intensity = .55f; l.shadows = LightShadows.None;
            // _apexRed is shared by every caller. It grows by one per real lamp and is never
            // cleared here.
            _apexRed.Add(l);
        }

        /// <summary>
        /// Builds the tank hall between x 73.1 and 95.9, with the core between AxU0 and AxU1
        /// running from AxV0 to z 24.2. It then adds walls, beams, the aisle, pipes, the catwalk,
        /// twelve tanks and five aisle lamps, all under one group.
        /// </summary>
        private static void ApexHall(Transform g, float y)
        {
            var A = Group("APEX tank hall", g);
            const float axH = AxH;
            const float u0 = AxU0, u1 = AxU1, w0 = AxV0, w1 = 78f;
            const float ring = Ring2;
            const float back = 24.2f;

            // --- the core
            Slab(A, "APEX hall floor", _floor, new Vector3(73.1f, y - .5f, w0), new Vector3(95.9f, y, w1));
            // core sides
            Wall(A, "APEX core side", _concDark, new Vector3(u0 - .4f, y, w0), new Vector3(u0, y + axH, back));
            Wall(A, "APEX core side", _concDark, new Vector3(u1, y, w0), new Vector3(u1 + .4f, y + axH, back));
            Deco(A, "APEX core ceiling", _steelDark, new Vector3(u0 - .4f, y + axH, w0), new Vector3(u1 + .4f, y + axH + .3f, back));
            // the hall's own walls (beyond the core sides)
            Wall(A, "APEX hall wall", _concDark, new Vector3(73.1f, y, 23.8f), new Vector3(u0 - .4f, y + 11f, back));
            Wall(A, "APEX hall wall", _concDark, new Vector3(u1 + .4f, y, 23.8f), new Vector3(95.9f, y + 11f, back));
            Deco(A, "APEX hall wall", _concDark, new Vector3(u0 - .4f, y + axH, 23.8f), new Vector3(u1 + .4f, y + 11f, back));
            // west wall: the portal at 70.6–77.8
            Wall(A, "APEX hall wall", _concDark, new Vector3(73.1f, y, 24f), new Vector3(73.5f, y + 11f, PortV0));
            // The west wall leaves the portal open between PortV0 and PortV1 up to PortH, in line
            // with the jambs ApexGallery puts at x 73.3.
            Wall(A, "APEX hall wall", _concDark, new Vector3(73.1f, y + PortH, PortV0), new Vector3(73.5f, y + 11f, PortV1));
            Wall(A, "APEX hall wall", _concDark, new Vector3(73.1f, y, PortV1), new Vector3(73.5f, y + 11f, 78f));
            // east wall, and the window onto the megalodon tank behind it
            Wall(A, "APEX hall wall", _concDark, new Vector3(HxU1, y, 24f), new Vector3(95.9f, y + 11f, 78f));
            ApexMegWindow(A, y);
            // ceiling, and the beams across it
            Deco(A, "APEX hall ceiling", _steelDark, new Vector3(73.1f, y + 11f, 23.8f), new Vector3(95.9f, y + 11f + .3f, 78.4f));
            // Beams repeat every 6 m from z 28 while below 78, giving nine beams (28, 34 … 76)
            // hung .7 below the ceiling.
            for (float bz = 28f; bz < w1; bz += 6f)
                Deco(A, "APEX ceiling beam", _steelDark, new Vector3(73.5f, y + 11f - .7f, bz - .2f), new Vector3(HxU1, y + 11f, bz + .2f));

            // --- the work aisle: a strip, a cable tray and its cables on each side.
            foreach (float ax in new[] { AxAisle0, AxAisle1 })
            {
                Deco(A, "APEX aisle strip", _axStrip, new Vector3(ax - .04f, y + .01f, 25f), new Vector3(ax + .04f, y + .035f, 77f));
                // a cable tray and its cables beside each strip
                float tx = ax < 86f ? ax - .55f : ax + .55f;
                // Each tray goes on the outer side of its strip: a strip west of x 86 gets its
                // tray .55 further west, otherwise .55 east.
                Deco(A, "APEX cable tray", _galv, new Vector3(tx - .25f, y, 26f), new Vector3(tx + .25f, y + .06f, 77f));
                // Three cables .06 wide at .13 pitch sit at tx - .18, tx - .05 and tx + .08, all
                // within the .5-wide tray.
                for (int i = 0; i < 3; i++)
                    Deco(A, "APEX cable", _axHose, new Vector3(tx - .18f + i * .13f, y + .06f, 26f), new Vector3(tx - .12f + i * .13f, y + .11f, 77f));
            }
            // Pipes up high, running the length of the hall.
            float[] wx = { AxU0 - .9f, AxU0, AxU0 + 6f, 88f, 92f, 92.9f };
            // wd holds each pipe's size, index-aligned with wx.
            float[] wd = { .3f, .18f, .42f, .24f, .18f, .3f };
            for (int i = 0; i < wx.Length; i++)
            {
                // Even-indexed pipes hang at y + 10.1 and odd ones .32 lower at y + 9.78. i % 3 ==
                // 1 makes indexes 1 and 4 steel and the rest galvanised.
                float z = y + 11f - .9f - (i % 2) * .32f;
                // Each pipe then gets five flanges, at z 27, 39, 51, 63 and 75, each .08 larger
                // than the pipe size.
                Bar(A, "APEX pipe", i % 3 == 1 ? _steel : _galv, new Vector3(wx[i], z, 24f), new Vector3(wx[i], z, w1), wd[i], false);
                // a flange per length stops each pipe reading as one unbroken roll
                for (float fz = 27f; fz < 77f; fz += 12f)
                    Cyl(A, "APEX pipe flange", _steel, new Vector3(wx[i], z, fz - .05f), wd[i] + .08f, .1f, new Vector3(90, 0, 0));
            }

            // --- steel catwalk along the east wall, walkable.
            const float cwVX = 94.1f, cwNZ = 25f, cwSZ = 72.8f;
            // The deck spans x 94.1 to HxU1 at height AxWalkY, from z 25 to 72.8.
            Slab(A, "APEX catwalk", _grating, new Vector3(cwVX, y + AxWalkY - .06f, cwNZ), new Vector3(HxU1, y + AxWalkY, cwSZ));
            for (float cz = cwNZ; cz <= cwSZ; cz += 2.5f)
            {
                // Posts and hangers repeat every 2.5 m from 25 while not past 72.8, giving twenty
                // of each (25 … 72.5). Because 2.5 is exact in binary floating point, the sum does
                // not drift.
                Cyl(A, "APEX catwalk post", _steelYellow, new Vector3(cwVX + .04f, y + AxWalkY, cz), .05f, 1.05f);
                Cyl(A, "APEX catwalk hanger", _steel, new Vector3(cwVX + .2f, y + AxWalkY, cz), .03f, 4.4f);
            }
            // The top rail runs from 1.02 to 1.08 above the deck and a mid rail from .52 to .56,
            // both on the aisle-side edge at cwVX.
            Deco(A, "APEX catwalk rail", _steelYellow, new Vector3(cwVX, y + AxWalkY + 1.02f, cwNZ), new Vector3(cwVX + .06f, y + AxWalkY + 1.08f, cwSZ));
            Deco(A, "APEX catwalk rail", _steelYellow, new Vector3(cwVX, y + AxWalkY + .52f, cwNZ), new Vector3(cwVX + .06f, y + AxWalkY + .56f, cwSZ));
            // steel steps up the aisle, level by level, to the catwalk's north end
            for (int i = 0; i < 24; i++)
            {
                // f runs from 0 to 1 over 24 treads: tread i rises AxWalkY × i/23 and moves from z
                // 77.5 to cwSZ 72.8, so tread 23 is level with the deck's end. Treads advance
                // about .20 m but are .3 deep, so neighbours overlap.
                float f = i / 23f;
                Box(A, "APEX catwalk stair", _grating, new Vector3(cwVX + .7f, y + AxWalkY * f, 77.5f - (77.5f - cwSZ) * f), new Vector3(1.3f, .06f, .3f), default, true);
            }

            // i0 is .3 inside the west wall's inner face at 73.5, and w1o mirrors it .3 inside
            // HxU1. The two tank rows pass these as their wall positions.
            float i0 = 73.8f;   // just inside the hall's west wall
            float w1o = HxU1 - .3f;

            // --- five tanks on the west wall
            float[] z0a = { 25.2f, 32.6f, 41.2f, 53.2f, 61.8f };
            // Each west tank runs from z0a to z1a, leaving 1 m between neighbours (31.6 to 32.6,
            // and so on). Each call reads every array at the same index.
            float[] z1a = { 31.6f, 40.2f, 52.2f, 60.8f, 69.6f };
            float[] d5 = { SHCrown, 5.2f, 6.4f, 5.2f, 5.2f };
            float[] crowns = { .5f, .5f, .5f, .5f, .5f };
            int[] waterA = { 0, 0, 0, 0, 0 };
            // Every west call passes true with i0, while the east calls below pass false with w1o.
            ApexTankAt(A, y, "silverback", "APEX-14 · GORILLA GORILLA · ZOO TRANSFER", true, i0, z0a[0], z1a[0], d5[0], 5f,
                false, crowns[0], waterA[0]);
            ApexTankAt(A, y, "lion", "APEX-11 · PANTHERA LEO · ZOO TRANSFER", true, i0, z0a[1], z1a[1], d5[1], 4.2f,
                false, crowns[1], waterA[1]);
            ApexTankAt(A, y, "elephant", "APEX-01 · LOXODONTA AFRICANA", true, i0, z0a[2], z1a[2], d5[2], 6f,
                false, crowns[2], waterA[2]);
            ApexTankAt(A, y, "bears", "APEX-05 · URSUS ARCTOS", true, i0, z0a[3], z1a[3], d5[3], 4.6f,
                false, crowns[3], waterA[3]);
            ApexTankAt(A, y, "wolves", "APEX-03 · CANIS LUPUS", true, i0, z0a[4], z1a[4], d5[4], 3.8f,
                false, crowns[4], waterA[4]);
            // seven tanks on the east wall, under the catwalk
            float[] rz = { 25.2f, 35.1f, 40.6f, 44.1f, 52.4f, 61.9f, 68.2f };
            // East tanks run from rz to rz1, leaving .9 m between neighbours. rx mixes fixed
            // values with GateHalf for the tiger tank.
            float[] rx = { 3.2f, 3.6f, 3.6f, GateHalf, 4.3f, 4.3f, 2.4f };
            float[] rz1 = { 34.2f,  39.7f, 43.2f, 51.5f, 61f,  67.3f, 72.4f };
            float[] rd = { 5.2f, 3f,   3f,  5.2f,  5.2f,  5.2f,  4.2f };
            float[] rg = { .5f, .5f,  .5f, .5f,   .5f,   .5f,   1.1f };
            // Only the crocodile call passes a non-zero last argument (1.3). The sixth argument is
            // true for crocodile, subjects, subject and sharks, and false for tiger, eagles and
            // snakes.
            ApexTankAt(A, y, "crocodile", "APEX-15 · CROCODYLUS NILOTICUS · ZOO TRANSFER", false,
                w1o, rz[0], rz1[0], rd[0], rx[0], true, rg[0], 1.3f);
            ApexTankAt(A, y, "subjects", "APEX-H07 · SUBJECT 7 · TURNED 11.06.2024",
                false, w1o, rz[1], rz1[1], rd[1], rx[1], true, rg[1], 0);
            ApexTankAt(A, y, "subject", "APEX-H12 · SUBJECT 12 · TURNED 19.10.2026",
                false, w1o, rz[2], rz1[2], rd[2], rx[2], true, rg[2], 0);
            ApexTankAt(A, y, "tiger", "APEX-06 · PANTHERA TIGRIS",
                false, w1o, rz[3], rz1[3], rd[3], rx[3], false, rg[3], 0);
            ApexTankAt(A, y, "sharks", "APEX-09 · CARCHARIAS TAURUS",
                false, w1o, rz[4], rz1[4], rd[4], rx[4], true, rg[4], 0);
            ApexTankAt(A, y, "eagles", "APEX-07 · HALIAEETUS LEUCOCEPHALUS",
                false, w1o, rz[5], rz1[5], rd[5], rx[5], false, rg[5], 0);
            ApexTankAt(A, y, "snakes", "APEX-04 · PYTHON MOLURUS",
                false, w1o, rz[6], rz1[6], rd[6], rx[6], false, rg[6], 0);

            // --- ceiling lamps down the aisle, 11.5 m apart
            const float lampX = 85.15f;                   // midway between the two aisle strips
            // Five spotlights start at Ring2 in 11.5 m steps, covering z Ring2 to Ring2 + 46, and
            // hang .8 below the 11 m ceiling.
            for (int x = 0; x < 5; x++)
            {
                float lz = ring + x * 11.5f;
                var l = new GameObject("APEX aisle light").AddComponent<Light>();
                l.transform.SetParent(A, false);
                l.transform.localPosition = new Vector3(lampX, y + 11f - .8f, lz);
                // Forward points down, and the forward hint keeps the spot's local axes aligned
                // with the hall's length.
                l.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
                l.type = LightType.Spot; l.spotAngle = 80f; l.innerSpotAngle = 34f;
                l.range = 21f; l.intensity = 1.05f;
                l.color = new Color(.74f, .84f, .95f); l.shadows = LightShadows.None;
                Box(A, "APEX aisle lamp", _axLamp, new Vector3(lampX, y + 11f - .62f, lz), new Vector3(.6f, .04f, 1.8f));
            }

            // ApexHallIn takes x 76.5, the floor y and z 74.2, inside the hall just east of the
            // portal on the portal's centre line cz.
            ApexHallIn = W(76.5f, y, 74.2f);
        }
    }
}
