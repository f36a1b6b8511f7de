/*
 * Builds the sea-floor version of the lair. Dress fills a SwingLairDress with materials, light
 * colours, cast, dialogue and labels, and hands over Outside as the builder for everything beyond
 * the glass. Outside lays out a seeded seabed of sand, rocks, coral, kelp, beacons, mines and
 * lights under a "The sea" object. It then installs closures on the SwingLairSet: step animates
 * the surface, fish, kelp, mines, searchlights and beacons; sound mixes the ambience; fogAt sets
 * fog density by position; overhead and windowPass steer two of the sharks. The closures share the
 * lists and Life object captured while building, so they only work after Outside has run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // The sea-floor lair: its dressing, and the open sea around the glass
    // tank (seabed, coral, kelp, mines, lights, fish and sharks).
    internal static class SwingStoryLairSea
    {
        /// <summary>
        /// Props are based at this height, 4 cm below the pad mesh's -0.86, so each base starts
        /// just under the sand surface.
        /// </summary>
        private const float SandY = -0.9f;
        /// <summary>
        /// SandPad clamps grid vertices to this radius around Middle, and GridLines spans the same
        /// ±56, so the grid's outer points are pulled onto the disc's rim.
        /// </summary>
        private const float PadR = 56f;
        /// <summary>
        /// Uses the house's centre, so the pad, rock rings, beacons, mines, surface and snow are
        /// all centred on the same point.
        /// </summary>
        private static Vector3 Middle => SwingStoryLairHouse.Middle;

        /// <summary>
        /// Returns a new dress on each call and loads the sea surfaces again each time; partner
        /// only changes the three people whose lines go through Pick.
        /// </summary>
        public static SwingLairDress Dress(bool partner)
        {
            // Local helper that chooses one of two line sets using the captured partner flag.
            string[] Pick(string[] withPartner, string[] alone) => partner ? withPartner : alone;
            SwingLairDress d = new SwingLairDress();
            d.sea = true; d.name = "the sea floor";
            // The loaded textures feed the oak, stone and marble materials below, and its art goes
            // straight into d.art.
            SwingSeaLairSurfaces sea = SwingSeaLairSurfaces.Load();
            // Textured gives these materials a white base, so the texture is shown without a
            // colour tint.
            d.floor = Textured("Oak planks", sea.planks, 0.5f);
            d.floorHard = Textured("Stone", sea.stone, 0.45f);
            d.wall = SwingLairKit.Std("Plaster", new Color(0.7f, 0.66f, 0.58f),
                0.12f);
            d.panel = SwingLairKit.Std("Walnut", new Color(0.27f, 0.17f, 0.1f),
                0.5f);
            d.frame = SwingLairKit.Std("Black steel", new Color(0.07f, 0.07f,
                0.08f), 0.6f, 0.7f);
            d.trim = SwingLairKit.Std("Brass", new Color(0.75f, 0.58f, 0.3f),
                0.72f, 0.9f);
            d.shell = SwingLairKit.Std("Concrete", new Color(0.4f, 0.41f, 0.43f),
                0.12f);
            d.shellDark = SwingLairKit.Std("Concrete dark", new Color(0.2f, 0.21f,
                0.23f), 0.15f);
            d.keel = SwingLairKit.Std("Pad", new Color(0.26f, 0.27f, 0.28f),
                0.1f);
            d.fabric = SwingLairKit.Std("Bouclé", new Color(0.55f, 0.5f, 0.43f),
                0.06f);
            d.leather = SwingLairKit.Std("Cognac leather", new Color(0.36f, 0.17f,
                0.08f), 0.45f);
            d.rug = SwingLairKit.Std("Teal rug", new Color(0.06f, 0.18f, 0.2f),
                0.04f);
            d.rugHall = SwingLairKit.Std("Runner", new Color(0.12f, 0.09f, 0.08f),
                0.04f);
            d.sheets = SwingLairKit.Std("Sheets", new Color(0.93f, 0.92f, 0.9f),
                0.08f);
            d.blanket = SwingLairKit.Std("Blanket", new Color(0.05f, 0.09f, 0.11f),
                0.12f);
            d.top = Textured("Black marble", sea.marble, 0.85f);
            // The glow colours are multiplied past 1 so they work as HDR emission; the red lamp,
            // at ×3, is brighter than the sonar screens at ×1.2.
            d.screen = SwingLairKit.Glow("Sonar screens", new Color(0.18f, 0.85f,
                0.62f) * 1.2f);
            d.shade = SwingLairKit.Glow("Lampshade", new Color(1f, 0.74f, 0.46f) *
                1.7f);
            d.strip = SwingLairKit.Glow("Cove", new Color(1f, 0.78f, 0.52f) *
                1.6f);
            d.shelfGlow = SwingLairKit.Glow("Shelf light", new Color(1f, 0.78f,
                0.52f) * 1.3f);
            d.lamp = SwingLairKit.Glow("Red lamp", new Color(1f, 0.08f, 0.05f) *
                3f);
            d.fire = SwingLairKit.Glow("Fire", new Color(1f, 0.48f, 0.16f) * 3.2f);
            d.leaf = SwingLairKit.Std("Leaf", new Color(0.12f, 0.24f, 0.09f),
                0.35f);
            d.pot = SwingLairKit.Std("Pot", new Color(0.08f, 0.08f, 0.09f), 0.55f);
            // Unlike Std and Glow, Lit takes both a base colour and an emitted colour, giving the
            // moon pool a faint teal glow over a darker base.
            d.poolTop = SwingLairKit.Lit("Moon pool", new Color(0.02f, 0.1f, 0.12f),
                new Color(0f, 0.16f, 0.19f), 0.95f);
            d.art = sea.art;
            // The alpha of 0.14 keeps the glass tint mostly see-through.
            d.glassTint = new Color(0.3f, 0.5f, 0.56f, 0.14f);
            d.warm = new Color(1f, 0.76f, 0.5f); d.cool = new Color(0.75f, 0.88f, 1f);
            d.spill = new Color(0.45f, 0.7f, 0.86f); d.face = new Color(1f, 0.82f,
                0.64f);
            d.key = new Color(1f, 0.8f, 0.6f); d.fireLight = new Color(1f, 0.55f,
                0.25f);
            d.gain = 1.7f;
            // The 11 people, and their roles.
            d.people = new SwingLairDress.Person[]
            {
                new SwingLairDress.Person { who = "GUARD", voice = "harry",
                    look = 46, skin = "#2C2D33", rifle = true,
                    lines = Pick(new[] {
                        "He's sorry about the flashbang. Nobody can know "
                        + "where this place is. Not even you, on the way in.",
                    }, new[] {
                        "The boss says the house is yours. Whether you "
                        + "work for him or not." }) },
                new SwingLairDress.Person { who = "GUARD", voice = "chris",
                    look = 46, skin = "#2C2D33", rifle = true,
                    lines = new[] {
                        "Same glass as his office. He knows how thick "
                        + "glass needs to be.",
                        "The lights keep the sharks off the glass. Mostly.",
                    } },
                new SwingLairDress.Person { who = "COOK", voice = "bill",
                    look = 13, skin = "#B98A62",
                    lines = new[] {
                        "Fridge is full. Anything you want. No fish, though. "
                        + "He's strict about that.",
                        "He eats alone. Every night. Same table, facing the "
                        + "glass.",
                    } },
                new SwingLairDress.Person { who = "VALET", voice = "george",
                    look = 45, skin = "#5A3A28",
                    lines = new[] {
                        "He had these made for you. Same tailor as his.",
                        "Put one on. They're no use to anyone on a stand.",
                    } },
                new SwingLairDress.Person { who = "GUARD", voice = "callum",
                    look = 46, skin = "#2C2D33", rifle = true,
                    lines = Pick(new[] {
                        "Twelve of us down here, three shifts. He doesn't "
                        + "trust anyone. You're the first he's let sleep here.",
                        "That door seals in half a second if the glass ever "
                        + "goes. Don't be on the wrong side of it.",
                    }, new[] {
                        "Twelve of us down here, three shifts. You're the "
                        + "first he's brought down who wasn't on the "
                        + "payroll.",
                        "That door seals in half a second if the glass ever "
                        + "goes. Don't be on the wrong side of it.",
                    }) },
                new SwingLairDress.Person { who = "PILOT", voice = "charlie",
                    look = 12, skin = "#7A5238",
                    lines = new[] {
                        "The sub runs to the harbour. Twenty minutes. When "
                        + "you want the city, I'll take you up.",
                        "She surfaces under the old pier. Nobody's ever "
                        + "looked twice.",
                    } },
                new SwingLairDress.Person { who = "HEAD OF SECURITY",
                    voice = "brian", look = 28, colour = "#141416",
                    headgear = 7, skin = "#5A3A28",
                    lines = Pick(new[] {
                        "Welcome to the family. Anything you need down here, "
                        + "you ask me.",
                        "Rifles, pistols, shotguns. Take what you like. He "
                        + "says you're good with them.",
                    }, new[] {
                        "You're free to come and go. He just likes to know "
                        + "where you sleep.",
                        "Rifles, pistols, shotguns. Take what you like." }) },
                new SwingLairDress.Person { who = "GUARD", voice = "liam",
                    look = 46, skin = "#2C2D33",
                    lines = new[] {
                        "Sonar hears anything bigger than a dolphin from ten "
                        + "kilometres out. Nobody finds this place by "
                        + "accident.",
                        "The sharks come for the lights. He's named every "
                        + "one of them.",
                    } },
                new SwingLairDress.Person { who = "BIOLOGIST", voice = "will",
                    look = 5, colour = "#2A3B40", skin = "#E0B896",
                    lines = new[] {
                        "Don't put your hand in. She's the smallest one he's "
                        + "got.",
                        "He comes down every night to feed them himself.",
                    } },
                new SwingLairDress.Person { who = "GUARD", voice = "roger",
                    look = 46, skin = "#2C2D33", rifle = true,
                    lines = new[] {
                        "He's in the meeting room. He doesn't like to be kept "
                        + "waiting.",
                    } },
                new SwingLairDress.Person { who = "AIDE", voice = "eric",
                    look = 28, colour = "#1A1A1E", skin = "#8D5B3E",
                    lines = new[] {
                        "Every job in the city comes through this room.",
                    } },
            };
            d.suits = new[] { 53, 54, 55, 56 };
            d.man = "THE SHARK MAN"; d.manLook = 48; d.manSkin = "#B07A55";
            d.manColour = ""; d.manHeadgear = 0;
            d.ink = new Color(0.62f, 0.78f, 1f);
            // These are references to the shared static arrays, not copies, so any change to Lines
            // or Clips reaches every dress built here.
            d.lines = Lines; d.clips = Clips;
            d.after = new[] {
                "When you want the city, the sub's yours. I'll be here.",
                "Get some rest. Tomorrow we go to work.",
            };
            d.manVoice = "shark";
            d.closetVerb = "GET DRESSED"; d.closetLabel = "CLOSET";
            d.exitVerb = "TAKE THE SUB"; d.exitTitle = "THE HARBOUR";
            d.exitLabel = "THE SUB"; d.film = "the glass house";
            // Only a method group is stored; the sea is built when a caller invokes outside with a
            // set and a root.
            d.outside = Outside;
            return d;
        }

        /// <summary>
        /// The shark man's five waking lines, returned by every dress through d.lines.
        /// </summary>
        internal static readonly string[] Lines =
        {
            "Easy. You're on the bottom of the sea. Nothing up there can "
                + "reach you.",
            "Sorry about the headache. You don't invite a man like you. "
                + "You collect him.",
            "The people who run this country have been building something in "
                + "the dark for six years. The dam was just the start.",
            "They think they're the top of the food chain. They're wrong.",
            "I have money, men and a submarine. None of it can do what you "
                + "do.",
        };

        /// <summary>
        /// Five clip names, the same count as Lines, given to the dress as d.clips.
        /// </summary>
        internal static readonly string[] Clips =
        {
            "ch2_shark_wake_1_floor",
            "ch2_shark_wake_2",
            "ch2_shark_wake_3",
            "ch2_shark_wake_4",
            "ch2_shark_wake_5",
        };

        /// <summary>
        /// Builds a Std material on white with the given gloss and metal, then sets the texture as
        /// its main texture.
        /// </summary>
        internal static Material Textured(string n, Texture2D t, float gloss, float metal = 0f)
        {
            Material m = SwingLairKit.Std(n, Color.white, gloss, metal); m.mainTexture = t; return m;
        }

        /// <summary>
        /// Tests for a box that is padded on three sides and left unpadded on the low-x side.
        /// </summary>
        private static bool InPit(Vector3 p, float pad)
        {
            // h is 2 plus pad. With pad 1.5, a point is inside when x is in (10.5, 44.5) and z is
            // in (-23.5, -10.5).
            float h = 2f + pad; return p.x > 10.5f && p.x < 41f + h && p.z > -20f - h && p.z < -14f + h;
        }

        // The sand pad: a grid clamped to a disc of PadR, with the house's
        // footprint left open.
        private static Mesh SandPad()
        {
            // The pad sits 4 cm above SandY and is centred on Middle, not on the origin.
            float y = -0.86f; float cx = Middle.x, cz = Middle.z;
            // The hole rectangle is given in absolute local coordinates: x from -8.6 to 43.5 and z
            // from -22.5 to -11.5.
            float h0 = -8.6f, h1 = 43.5f, v0 = -22.5f, v1 = -11.5f;
            var xs = GridLines(cx, h0, h1); var zs = GridLines(cz, v0, v1);
            int nx = xs.Count, nz = zs.Count;
            var verts = new Vector3[nx * nz]; var n = new Vector3[nx * nz];
            // outside records which vertices were pulled onto the rim; the triangle pass reads it
            // to drop quads lying wholly beyond the disc.
            var uv = new Vector2[nx * nz]; var outside = new bool[nx * nz];
            int kept;
            for (int j = 0; j < nz; j++)
            {
                for (int i = 0; i < nx; i++)
                {
                    float x = xs[i], z = zs[j];
                    // rr is the vertex's distance from the pad centre.
                    float dx = x - cx, dz = z - cz, rr = Mathf.Sqrt(dx * dx + dz * dz);
                    int k = j * nx + i;
                    outside[k] = rr > PadR;
                    // A vertex outside the disc is moved along its ray to distance PadR, so the
                    // outer edge follows a circle instead of the square grid.
                    if (outside[k]) { x = cx + dx / rr * PadR; z = cz + dz / rr * PadR; }
                    verts[k] = new Vector3(x, y, z); n[k] = Vector3.up;
                    // UVs come from the clamped world xz and repeat every 4 units.
                    uv[k] = new Vector2(x, z) * 0.25f;
                }
            }
            // The capacity allows six indices per grid point, which is more than the quads can
            // ever need.
            kept = nx * nz * 6;
            var tris = new List<int>(kept);
            for (int j = 0; j < nz - 1; j++)
                for (int i = 0; i < nx - 1; i++)
                {
                    // a and b are neighbours along x; d and c are the row above, at the next z.
                    int a = j * nx + i, b = a + 1, c = a + nx + 1, d = a + nx;
                    // A quad is skipped only when all four corners were clamped; partly clamped
                    // quads are kept so they close the gap up to the rim.
                    if (outside[a] && outside[b] && outside[c] && outside[d]) continue;
                    float mx = (xs[i] + xs[i + 1]) * 0.5f, mz = (zs[j] + zs[j + 1]) * 0.5f;
                    // The hole edges are real grid lines, so the quad centre falls either cleanly
                    // inside or cleanly outside the rectangle, and the hole's border is exact.
                    if (mx > h0 && mx < h1 && mz > v0 && mz < v1) continue;
                    // The a,d,c and a,c,b winding runs clockwise when seen from above, which makes
                    // the pad face up in Unity.
                    tris.Add(a); tris.Add(d); tris.Add(c);
                    tris.Add(a); tris.Add(c); tris.Add(b);
                }
            Mesh m = new Mesh { name = "The pad's sand" };
            // UInt16 indices cap a mesh at 65535 vertices; UInt32 is chosen only for larger grids.
            m.indexFormat = verts.Length > 65000
                ? UnityEngine.Rendering.IndexFormat.UInt32
                : UnityEngine.Rendering.IndexFormat.UInt16;
            // The normals are all straight up because the pad is flat.
            m.vertices = verts; m.normals = n; m.uv = uv; m.SetTriangles(tris, 0);
            m.RecalculateBounds(); return m;
        }

        /// <summary>
        /// Builds every outdoor object under a new "The sea" child of root, then sets the set's
        /// step, wake, sound, fog, ambient and shark callbacks.
        /// </summary>
        private static void Outside(SwingLairSet s, Transform root)
        {
            Material OutGlow(string n, Color hdr) => SwingLairKit.Lit(n, Color.black, hdr, 0f);
            // Clear rejects a prop spot at 54 m or more from Middle, inside the rectangle whose
            // edges carry the floodlight poles, or inside the padded pit box.
            bool Clear(Vector3 cb)
            {
                float eh = new Vector2(cb.x - Middle.x, cb.z - Middle.z).magnitude;
                // C# binds && tighter than ||, so this reads as "too far, or inside the x (-32.5,
                // 12.5), z (-50.5, 11.5) rectangle".
                if (eh >= 54f || cb.x > -32.5f && cb.x < 12.5f && cb.z > -50.5f
                    && cb.z < 11.5f) return false;
                return !InPit(cb, 1.5f);
            }
            // The fixed seed makes the layout the same on every build. Every nxf or rng call, Life
            // included, shifts all later draws, so adding or removing a call moves the rest of the
            // scene.
            var rng = new System.Random(24229);
            float nxf() => (float)rng.NextDouble();
            var sea = new GameObject("The sea").transform; sea.SetParent(root, false);
            var sand = SwingLairKit.Std("Sand", new Color(0.5f, 0.46f, 0.37f), 0.04f);
            var rock = SwingLairKit.Std("Rock", new Color(0.19f, 0.2f, 0.21f), 0.08f);
            var kelp = SwingLairKit.Std("Kelp", new Color(0.18f, 0.23f, 0.09f), 0.2f);
            var mine = SwingLairKit.Std("Mine", new Color(0.1f, 0.11f, 0.1f), 0.35f, 0.5f);
            var steel = SwingLairKit.Std("Steel", new Color(0.12f, 0.13f, 0.15f), 0.55f, 0.7f);
            var red = OutGlow("Red lamp", new Color(1f, 0.08f, 0.05f) * 3f);
            var corals = new[] {
                SwingLairKit.Std("Coral red", new Color(0.72f, 0.2f, 0.18f), 0.2f),
                SwingLairKit.Std("Coral orange", new Color(0.85f, 0.45f, 0.15f), 0.2f),
                SwingLairKit.Std("Coral purple", new Color(0.42f, 0.2f, 0.5f), 0.2f),
                SwingLairKit.Std("Coral bone", new Color(0.82f, 0.78f, 0.66f), 0.2f),
            };
            // The large sand pad casts no shadow.
            SwingLairKit.Mesh(sea, "Sand", SandPad(), sand, Vector3.zero, Quaternion.identity,
                Vector3.one).GetComponent<Renderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            // There are 60 attempts, not 60 rocks: a rejected spot is skipped without a retry,
            // though its draws are still used up.
            for (int i = 0; i < 60; i++)
            {
                float a = nxf() * Mathf.PI * 2f;
                // Taking the square root of a uniform draw pushes distances toward the 53 m end of
                // the 30–53 band.
                float d = Mathf.Lerp(30f, 53f, Mathf.Sqrt(nxf()));
                var p = new Vector3(Middle.x + Mathf.Cos(a) * d, SandY,
                    Middle.z + Mathf.Sin(a) * d);
                if (!Clear(p)) continue;
                // The product of two uniform draws favours small values: it averages 0.25, giving
                // a typical radius of 1.2 + 4.8 × 0.25 = 2.4.
                float rad = Mathf.Lerp(1.2f, 6f, nxf() * nxf());
                float h = rad * Mathf.Lerp(0.35f, 0.8f, nxf());
                // Raising the centre by only a quarter of h sinks the lower part of each boulder
                // into the sand.
                SwingLairKit.Shape(sea, PrimitiveType.Sphere,
                    p + Vector3.up * h * 0.25f,
                    new Vector3(rad, h, rad * Mathf.Lerp(0.6f, 1.2f, nxf())), rock,
                    new Vector3(0f, nxf() * 360f, 0f), "Rock");
                // About half the rocks get a smaller second lobe, shifted by 0.3 of the radius in
                // x.
                if (nxf() < 0.5f)
                    SwingLairKit.Shape(sea, PrimitiveType.Sphere,
                        p + new Vector3(rad * 0.3f, h * 0.45f, 0f),
                        new Vector3(rad * 0.55f, h * 0.6f, rad * 0.5f), rock,
                        new Vector3(0f, nxf() * 360f, 0f), "Rock");
            }
            // Each group gives a centre x, a centre z and an attempt count; spots spread ±15 m in
            // x and ±6 m in z around the centre.
            foreach (var grp in new[] { (c0: 0f, h0: 18f, n: 30), (c0: -3f, h0: -56f, n: 26), (c0: -36f, h0: -17f, n: 12) })
                for (int i = 0; i < grp.n; i++)
                {
                    var p = new Vector3(grp.c0 + (nxf() - 0.5f) * 30f, SandY,
                        grp.h0 + (nxf() - 0.5f) * 12f);
                    if (!Clear(p)) continue;
                    // One of the four coral materials is picked per clump; every rod or fan in
                    // that clump shares it.
                    var mat = corals[rng.Next(corals.Length)];
                    // 60% of clumps are staghorn, four rods each; the rest are single fans.
                    if (nxf() < 0.6f)
                        for (int k = 0; k < 4; k++)
                        {
                            // Tips rise 0.4–1.1 m and spread ±0.45 m, while bases spread only
                            // ±0.15 m, so the rods fan outward.
                            var tip = p + new Vector3((nxf() - 0.5f) * 0.9f,
                                Mathf.Lerp(0.4f, 1.1f, nxf()),
                                (nxf() - 0.5f) * 0.9f);
                            SwingLairKit.Rod(sea,
                                p + new Vector3((nxf() - 0.5f) * 0.3f, 0f,
                                    (nxf() - 0.5f) * 0.3f),
                                tip, Mathf.Lerp(0.06f, 0.12f, nxf()), mat,
                                "Staghorn");
                        }
                    else
                        SwingLairKit.Shape(sea, PrimitiveType.Sphere,
                            p + Vector3.up * 0.5f,
                            new Vector3(Mathf.Lerp(0.8f, 1.5f, nxf()),
                                Mathf.Lerp(0.8f, 1.3f, nxf()), 0.06f), mat,
                            new Vector3(0f, nxf() * 180f, 0f), "Fan");
                }
            // kelps and kelpYaw are parallel lists, so index i in one matches index i in the
            // other; step rebuilds each rotation from the stored yaw.
            var kelps = new List<Transform>(30); var kelpYaw = new List<float>(30);
            foreach (var grp in new[] { (c0: -2f, h0: 26f, n: 14), (c0: -3f, h0: -62f, n: 12), (c0: 18f, h0: -20f, n: 6) })
                for (int i = 0; i < grp.n; i++)
                {
                    // Kelp groups spread wider than coral, ±20 m in x and ±7 m in z.
                    var p = new Vector3(grp.c0 + (nxf() - 0.5f) * 40f, SandY,
                        grp.h0 + (nxf() - 0.5f) * 14f);
                    if (!Clear(p)) continue;
                    float yaw = nxf() * 360f;
                    // The holder sits on the sand and the frond is centred at half its height, so
                    // the sway in step pivots at the base.
                    var holder = new GameObject("Kelp").transform;
                    holder.SetParent(sea, false); holder.localPosition = p;
                    holder.localRotation = Quaternion.Euler(0f, yaw, 0f);
                    float kh = Mathf.Lerp(4f, 11f, nxf());
                    SwingLairKit.Box(holder, new Vector3(0f, kh * 0.5f, 0f),
                        new Vector3(0.3f, kh, 0.04f), kelp, false, 0f, "Frond");
                    kelps.Add(holder); kelpYaw.Add(yaw);
                }
            var beacons = new List<Renderer>(14);
            // Fourteen beacons stand at equal angles on an ellipse of 30 m in x and 44 m in z
            // around Middle.
            for (int i = 0; i < 14; i++)
            {
                float a = i / 14f * Mathf.PI * 2f;
                var p = new Vector3(Middle.x + Mathf.Cos(a) * 30f, SandY,
                    Middle.z + Mathf.Sin(a) * 44f);
                // A beacon that lands in the padded pit keeps its x and moves to z = -24. Beacons
                // never go through Clear.
                if (InPit(p, 1f)) p.z = -24f;
                SwingLairKit.Rod(sea, p, p + Vector3.up * 1.4f, 0.08f, steel, "Beacon post");
                var b = SwingLairKit.Shape(sea, PrimitiveType.Sphere,
                    p + Vector3.up * 1.5f, Vector3.one * 0.22f, red, Vector3.zero, "Beacon");
                SwingLairKit.Quiet(b);
                // Only the lamp renderers are kept, for the blink in step.
                beacons.Add(b.GetComponent<Renderer>());
            }
            var mines = new List<Transform>(9);
            // Nine mines are set at half-step angles, turned a further 0.3 rad.
            for (int i = 0; i < 9; i++)
            {
                float a = (i + 0.5f) / 9f * Mathf.PI * 2f + 0.3f;
                // Scaling the beacon ellipse by 1.08–1.22 puts every mine outside the beacon ring;
                // mines are not checked with Clear or InPit.
                float rr = Mathf.Lerp(1.08f, 1.22f, nxf());
                var at = new Vector3(Middle.x + Mathf.Cos(a) * 30f * rr, SandY,
                    Middle.z + Mathf.Sin(a) * 44f * rr);
                // The chain length of 5–11 m sets the mine's height; the shell's centre sits 0.5 m
                // above the chain top.
                float len = Mathf.Lerp(5f, 11f, nxf());
                SwingLairKit.Rod(sea, at, at + Vector3.up * len, 0.04f, steel,
                    "Mine chain");
                // Each mine is its own transform holding the shell and horns, so step can drift it
                // as one piece.
                var m = new GameObject("Mine").transform; m.SetParent(sea, false);
                m.localPosition = at + Vector3.up * (len + 0.5f);
                SwingLairKit.Shape(m, PrimitiveType.Sphere, Vector3.zero,
                    Vector3.one * 1f, mine, Vector3.zero, "Shell");
                // Seven horns spiralled round the shell at the golden angle.
                for (int k = 0; k < 7; k++)
                {
                    // 2.39996 rad is the golden angle, about 137.5°.
                    float ang = k * 2.39996f;
                    // yy runs from about 0.857 for k = 0 down to about -0.857 for k = 6, in steps
                    // of 2/7, so the horns spread from top to bottom.
                    float yy = 1f - (k + 0.5f) / 3.5f;
                    // ring = sqrt(1 - yy²) keeps dir at unit length. For k = 0, ring is about
                    // 0.515.
                    float ring = Mathf.Sqrt(Mathf.Max(0f, 1f - yy * yy));
                    var dir = new Vector3(Mathf.Cos(ang) * ring, yy, Mathf.Sin(ang) * ring);
                    // Each horn runs from 0.42 to 0.68 along dir, so it starts inside the shell
                    // and sticks out past it.
                    SwingLairKit.Rod(m, dir * 0.42f, dir * 0.68f, 0.06f, mine, "Horn");
                }
                mines.Add(m);
            }
            // Floodlights round the tank, each aimed down at a spot on the sand.
            foreach (var plo in new[] {
                (x: -12f, z: 11.5f, tx: -24f, tz: 26f),
                (x: 10.5f, z: 11.5f, tx: 22f, tz: 26f),
                (x: 12.5f, z: -6f, tx: 30f, tz: -4f),
                (x: 12.5f, z: -34f, tx: 30f, tz: -40f),
                (x: -32.5f, z: -8f, tx: -46f, tz: 2f),
                (x: -32.5f, z: -40f, tx: -46f, tz: -50f),
                (x: -14f, z: -50.5f, tx: -24f, tz: -64f),
                (x: 8f, z: -50.5f, tx: 18f, tz: -64f) })
            {
                // Each entry gives a pole position on the tank rectangle's edges and a target on
                // the sand further out.
                var foot = new Vector3(plo.x, SandY, plo.z);
                var head = new Vector3(plo.x, 3.8f, plo.z);
                SwingLairKit.Rod(sea, foot, head, 0.16f, steel, "Flood pole");
                SwingLairKit.Quiet(SwingLairKit.Box(sea, head + Vector3.up * 0.1f,
                    new Vector3(0.6f, 0.3f, 0.6f),
                    OutGlow("Floodlight", new Color(0.8f, 0.92f, 1f) * 3f), false, 0f,
                    "Flood head"));
                // The spot light starts at the lamp head and is aimed at the target point on the
                // sand.
                SwingLairKit.Spot(sea, head, new Vector3(plo.tx, SandY, plo.tz),
                    new Color(0.72f, 0.88f, 1f), 2.6f, 34f, 74f, false, "Flood");
            }
            // Spill lights along the outside of the glass.
            foreach (var pt in new[] {
                (at: new Vector3(-5f, 1.4f, 11.5f), power: 1.5f, range: 13f),
                (at: new Vector3(4f, 1.4f, 11.5f), power: 1.5f, range: 13f),
                (at: new Vector3(-12.5f, 1.4f, 3f), power: 1.2f, range: 11f),
                (at: new Vector3(12.5f, 1.4f, 4f), power: 1f, range: 10f),
                (at: new Vector3(-9f, 1.6f, -50.5f), power: 1.5f, range: 14f),
                (at: new Vector3(3f, 1.6f, -50.5f), power: 1.5f, range: 14f),
                (at: new Vector3(-32.5f, 1.6f, -17f), power: 1.1f, range: 10f)
            })
            {
                // Seven bluish point lights with their own power and range; they are not animated.
                SwingLairKit.Point(sea, pt.at, new Color(0.5f, 0.76f, 0.9f), pt.power, pt.range, "Spill");
            }
            // The sea's surface, seen from inside the house.
            var surface = SwingLairKit.Shape(sea, PrimitiveType.Cylinder,
                new Vector3(Middle.x, SwingOpenSea.SeaLevel - s.centre.y - 1f,
                    Middle.z), new Vector3(200f, 0.02f,
                    200f), SwingLairKit.Glow("The surface", new Color(0.045f,
                    0.155f, 0.19f)), Vector3.zero, "The surface");
            // step shows this disc only when the camera is indoors and the underwater room is off.
            SwingLairKit.Quiet(surface);

            // Two searchlights behind the tank, sweeping it.
            var searchRay = SwingLairKit.Cone(24f, 2.8f, 14, "Search beam");
            // The cone mesh and the material are built once and shared by both beams.
            var searchMat = SwingLairKit.Add("Search beam", new Color(0.55f, 0.8f, 0.95f, 0.08f),
                SwingLairKit.Gradient(64));
            // Each entry stores the pivot, the centre yaw in degrees and the sweep speed in rad/s;
            // a negative speed sweeps the other way.
            var sweeps = new List<(Transform pivot, float baseYaw, float spd)>(2);
            foreach (var plo in new[] {
                (mid: new Vector3(-14.5f, 9f, -48.5f), base0: 210f, spd: 0.21f),
                (mid: new Vector3(8.5f, 9f, -48.5f), base0: 150f, spd: -0.17f) })
            {
                var mid = plo.mid;
                float b0 = plo.base0, spd = plo.spd;
                // The lens, beam and spot are children of this pivot, so turning the pivot turns
                // all three together.
                var pol = new GameObject("Searchlight").transform;
                pol.SetParent(sea, false); pol.localPosition = mid;
                // The mast and mount belong to sea, not to the pivot, so they stay still while the
                // head sweeps.
                SwingLairKit.Rod(sea, new Vector3(mid.x, SandY, mid.z),
                    mid - Vector3.up * 0.3f, 0.22f, steel, "Searchlight mast");
                SwingLairKit.Box(sea, mid - Vector3.up * 0.15f,
                    new Vector3(0.5f, 0.3f, 0.5f), steel, false, 0f, "Searchlight mount");
                SwingLairKit.Quiet(SwingLairKit.Shape(pol, PrimitiveType.Cylinder,
                    Vector3.zero, new Vector3(0.5f, 0.2f, 0.5f),
                    OutGlow("Searchlight lens", new Color(0.85f, 0.95f, 1f) * 4f),
                    new Vector3(90f, 0f, 0f), "Lens"));
                SwingLairKit.Quiet(SwingLairKit.Mesh(pol, "Beam", searchRay, searchMat,
                    Vector3.zero, Quaternion.identity, Vector3.one));
                // The light is aimed along local +Z and its rotation is then reset to identity, so
                // it follows the pivot's forward axis.
                SwingLairKit.Spot(pol, Vector3.zero, Vector3.forward * 10f,
                    new Color(0.85f, 0.95f, 1f), 3.2f, 48f, 15f, false, "Search")
                    .transform.localRotation = Quaternion.identity;
                sweeps.Add((pol, b0, spd));
            }

            // Life is built last and keeps drawing from the same rng, so its fish offsets depend
            // on every draw made above.
            var life = new Life(sea, rng);
            // Both handlers are bound to this Life instance; they only change state that Life.Step
            // reads next frame.
            s.overhead = life.Overhead;
            s.windowPass = life.Pass;

            // The marine snow.
            var snow = Snow(sea);
            // wake restarts the snow only when it is not already playing.
            s.wake = () => { if (snow != null && !snow.isPlaying) snow.Play(); };

            float blink = 0f;
            // The camera is looked up on first use and again whenever the cached one has been
            // destroyed.
            Camera lensCam = null;
            s.step = (dt, clock) =>
            {
                if (lensCam == null) lensCam = Camera.main;
                // The surface is shown only when the camera, measured from s.centre, is indoors
                // within a 0.5 margin and the underwater room is not active.
                bool open = lensCam != null && SwingStoryLairHouse.Indoors(
                    lensCam.transform.position - s.centre, 0.5f) && !SwingUnderwaterRoom.On;
                // SetActive is called only when the state actually changes.
                if (surface != null && surface.gameObject.activeSelf != open)
                    surface.gameObject.SetActive(open);
                life.Step(dt, clock);
                // Kelp pitches ±6° and rolls ±4° at different rates, and the per-index phases keep
                // neighbouring fronds out of step.
                for (int i = 0; i < kelps.Count; i++)
                    if (kelps[i] != null)
                        kelps[i].localRotation = Quaternion.Euler(0f, kelpYaw[i], 0f)
                            * Quaternion.Euler(Mathf.Sin(clock * 0.45f + i * 1.7f) * 6f,
                                0f, Mathf.Sin(clock * 0.31f + i) * 4f);
                // This adds a small sine-shaped velocity each frame, so the drift stays bounded:
                // about ±0.1 m in x (0.04/0.4) and ±0.083 m in y (0.05/0.6) around the starting
                // point.
                for (int i = 0; i < mines.Count; i++)
                    if (mines[i] != null)
                        mines[i].localPosition += new Vector3(
                            Mathf.Sin(clock * 0.4f + i) * 0.04f * dt, Mathf.Sin(clock * 0.6f + i * 2f) * 0.05f * dt, 0f);
                for (int i = 0; i < sweeps.Count; i++)
                    if (sweeps[i].pivot != null)
                    {
                        // The yaw swings ±55° around the base. A full sweep takes about 30 s for
                        // the first light (2π/0.21) and about 37 s for the second, turning the
                        // other way.
                        float sw = sweeps[i].baseYaw
                            + (55f) * Mathf.Sin(clock * sweeps[i].spd + i * 1.7f);
                        // Pitch stays between 8° and 18°, tilting the beam down.
                        sweeps[i].pivot.localRotation =
                            Quaternion.Euler(13f + 5f * Mathf.Sin(clock * 0.23f + i), sw, 0f);
                    }
                // blink is a local timer that only grows by dt, so the beacons keep their own
                // rhythm.
                blink += dt;
                // During a replay that is not from a file, the timer is shifted by PoseTime -
                // Time.time so the blink matches the moment being replayed.
                float bt = SwingReplay.Replaying && !SwingReplay.PlayingFile
                    ? blink + (SwingReplay.PoseTime - Time.time) : blink;
                // The blink period is 1.6 s, with the lamps lit for the first 0.35 s of each
                // cycle.
                bool openEye = Mathf.Repeat(bt, 1.6f) < 0.35f;
                for (int i = 0; i < beacons.Count; i++)
                    if (beacons[i] != null && beacons[i].enabled != openEye)
                        beacons[i].enabled = openEye;
            };

            // --- Sound ---------------------------------------------------------
            float groanAt = 30f, crackleAt = 0f;
            // Counts the camera as by the glass when its local z is above -4.3 or between -48 and
            // -30.7.
            bool LensOnGlass(Vector3 lens)
            {
                var lp = lens - s.centre;
                return (lp.z > -4.3f) || (lp.z < -30.7f && lp.z > -48f);
            }
            // Sounds use UnityEngine.Random, not the seeded rng, so they differ from run to run
            // while the layout does not.
            s.sound = (lens, awake) =>
            {
                bool onGlass = awake && LensOnGlass(lens);
                // Full speech (s.speech = 1) cuts the sea sounds to 35%.
                float duck = 1f - 0.65f * s.speech;
                // The sea loop plays at 0.55 by the glass, 0.22 elsewhere while awake, and is
                // silent while asleep.
                SwingSfx.LoopAt("sea_room", (onGlass ? 0.55f : awake ? 0.22f : 0f) * duck,
                    null, 14f, 0.92f, 3f);
                // The hum is heard only while awake and away from the glass; speech halves it at
                // most.
                SwingSfx.LoopAt("electric_hum", awake && !onGlass
                    ? 0.35f * (1f - 0.5f * s.speech) : 0f, null, 14f, 0.9f, 3f);
                // The timed effects below run only while awake.
                if (!awake) return;
                float t = Time.time;
                if (t > crackleAt)
                {
                    // A crackle plays every 2–6 s at a random point exactly 6 m from the lens.
                    crackleAt = t + UnityEngine.Random.Range(2f, 6f);
                    SwingSfx.Scene("reef_crackle",
                        lens + UnityEngine.Random.onUnitSphere * 6f,
                        (onGlass ? 0.3f : 0.12f) * duck, 8f, 2200f);
                }
                // The first groan can come 30 s in; after that the timer waits 45–95 s.
                if (t > groanAt)
                {
                    // The timer moves on even when the sound is skipped, so a missed groan is not
                    // made up later.
                    groanAt = t + UnityEngine.Random.Range(45f, 95f);
                    // The groan plays only by the glass and when speech is below 0.2, from 30 m
                    // ahead and 6 m below.
                    if (onGlass && s.speech < 0.2f)
                        SwingSfx.Scene("sea_giant_pass",
                            lens + new Vector3(UnityEngine.Random.Range(-30f, 30f),
                                -6f, 30f), 0.45f, 40f, 900f);
                }
            };
            // --- Fog and ambience ----------------------------------------------
            s.fog = new Color(0.028f, 0.115f, 0.145f);
            s.fogDensity = 0.03f;
            // Density is 0.03 outside a local box, 0.022 between z -47.5 and -30.7, and 0.012 in
            // the rest.
            s.fogAt = p =>
            {
                var lp = p - s.centre;
                // Worked example: lp = (-10, 2, -20) falls inside the box and has z above -30.7,
                // so the density is 0.012.
                if (lp.z > -4.3f || lp.y > 7f || lp.x < -31f || lp.x > 11f
                    || lp.z < -47.5f) return 0.03f;
                return lp.z < -30.7f ? 0.022f : 0.012f;
            };
            // The sky, equator and ground ambient colours darken in that order.
            s.ambSky = new Color(0.05f, 0.1f, 0.12f);
            s.ambEquator = new Color(0.035f, 0.06f, 0.07f);
            s.ambGround = new Color(0.02f, 0.028f, 0.03f);
        }

        // Slow drifting marine snow over the whole site.
        private static ParticleSystem Snow(Transform sea)
        {
            // The emitter sits 9 m up over Middle, under the sea object.
            var go = new GameObject("Marine snow");
            go.transform.SetParent(sea, false);
            go.transform.localPosition = new Vector3(Middle.x, 9f, Middle.z);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first, because Unity does not allow a particle
            // system's duration to be changed while it is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.duration = 10f;
            main.playOnAwake = false;
            // At 66 particles a second over a 22 s lifetime, about 1452 are alive at once, just
            // under the 1500 cap.
            main.maxParticles = 1500;
            main.startLifetime = 22f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
            main.startColor = new Color(0.75f, 0.85f, 0.85f, 0.55f);
            // A very small gravity makes the flakes sink slowly.
            main.gravityModifier = 0.0012f;
            // World simulation space keeps the live flakes in place if the emitter moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Prewarm starts the system as if it had already been running a full cycle, so it is
            // not empty at first.
            main.prewarm = true;
            var emission = ps.emission;
            emission.rateOverTime = 66f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The box covers 70 × 20 × 90 m around the emitter.
            shape.scale = new Vector3(70f, 20f, 90f);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.06f;
            noise.frequency = 0.2f;
            noise.scrollSpeed = 0.05f;
            noise.quality = ParticleSystemNoiseQuality.Low;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = SwingSmokeSprite.Material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The maximum particle size is a fraction of the screen, so even close flakes stay
            // small.
            r.maxParticleSize = 0.02f;
            // The system plays at once; wake only restarts it if it has stopped.
            ps.Play();
            return ps;
        }

        // Grid lines across the pad, 2 m apart, with the hole's two edges
        // inserted exactly.
        internal static System.Collections.Generic.List<float> GridLines(float c, float h0, float h1)
        {
            // GridLines returns a new sorted list on each call.
            var l = new System.Collections.Generic.List<float>();
            // The 0.01 allows for rounding as v accumulates, so c + 56 is still reached. Lines
            // within 0.3 of an edge are dropped so no sliver quads form.
            for (float v = c - 56f; v <= c + 56f + 0.01f; v += 2f)
                if (Mathf.Abs(v - h0) > 0.3f && Mathf.Abs(v - h1) > 0.3f) l.Add(v);
            // Example with c = 0 and h0 = -8.6: the list goes -10, -8.6, -8. Both edges are added
            // even when they lie outside the ±56 range.
            l.Add(h0); l.Add(h1); l.Sort(); return l;
        }

        // The sea's life: four shoals of baitfish, a ring of jacks, and four
        // sharks on their own circles.
        private sealed class Life
        {
            /// <summary>
            /// Holds 96 baitfish (four shoals of 24) plus 7 jacks, 103 in all.
            /// </summary>
            private readonly System.Collections.Generic.List<Fish> _fish = new System.Collections.Generic.List<Fish>(110);
            private readonly System.Collections.Generic.List<Shark> _sharks = new System.Collections.Generic.List<Shark>(4);
            private readonly Transform _sea;
            /// <summary>
            /// -1 means no pass is in progress; otherwise it is the index of the passing shark.
            /// </summary>
            private int _passK = -1;
            /// <summary>
            /// _passA is the start point of the pass and _passV its velocity, both in sea-local
            /// space.
            /// </summary>
            private Vector3 _passA, _passV;
            /// <summary>
            /// _clock is the last clock given to Step; Pass times its start and end against it.
            /// </summary>
            private float _passStart, _passEnd, _clock;
            /// <summary>
            /// Shoal centres in sea-local space, one per shoal index.
            /// </summary>
            private readonly Vector3[] _schoolC =
            {
                new Vector3(-1f, 2f, 19.5f), new Vector3(-1f, 7.4f, 4f),
                new Vector3(-15.8f, 1.7f, 2f), new Vector3(-3f, 3f, -60f),
            };
            /// <summary>
            /// Each shoal's orbit radii: x is the radius along x and y is the radius along z.
            /// </summary>
            private readonly Vector2[] _schoolR =
            {
                new Vector2(18f, 7f), new Vector2(13f, 8.5f),
                new Vector2(3f, 9f), new Vector2(20f, 6f),
            };
            /// <summary>
            /// Each shoal's orbit speed in rad/s; the sign sets the direction.
            /// </summary>
            private readonly float[] _schoolSp = { 0.09f, -0.1f, 0.08f, -0.08f };
            public Life(Transform sea, System.Random rng)
            {
                _sea = sea;
                var mat = SwingLairKit.Std("Baitfish", new Color(0.8f, 0.84f, 0.88f), 0.2f);
                var jmat = SwingLairKit.Std("Jack", new Color(0.78f, 0.72f, 0.46f), 0.2f);
                var bait = SwingLairKit.Fish(0.38f, 0.1f, 0.05f, "Baitfish");
                var jack = SwingLairKit.Fish(0.85f, 0.3f, 0.1f, "Jack");
                // The shared rng continues from where Outside left off.
                float nx() => (float)rng.NextDouble();
                for (int i = 0; i < 4; i++)              // four shoals
                    for (int k = 0; k < 24; k++)         // of 24
                    {
                        var f = SwingLairKit.Mesh(sea, "Fish", bait, mat, Vector3.zero,
                            Quaternion.identity, Vector3.one * Mathf.Lerp(0.8f, 1.2f, nx()));
                        f.GetComponent<Renderer>().shadowCastingMode =
                            UnityEngine.Rendering.ShadowCastingMode.Off;
                        // For baitfish, off is an offset of ±2.25 m across and ±0.8 m up, ph is a
                        // phase and sp a wobble speed of 0.8–1.3.
                        _fish.Add(new Fish { t = f, school = i,
                            off = new Vector3((nx() - 0.5f) * 4.5f, (nx() - 0.5f) * 1.6f,
                                (nx() - 0.5f) * 4.5f),
                            ph = nx() * 10f,
                            sp = Mathf.Lerp(0.8f, 1.3f, nx()) });
                    }
                // Seven jacks in a slow ring.
                for (int k = 0; k < 7; k++)
                {
                    var f = SwingLairKit.Mesh(sea, "Jack", jack, jmat, Vector3.zero,
                        Quaternion.identity, Vector3.one * Mathf.Lerp(0.85f, 1.3f, nx()));
                    f.GetComponent<Renderer>().shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                    // For jacks, off is packed differently: x is the ring radius, 5–9 m; y is the
                    // height, 0.8–5 m; z is the starting angle.
                    _fish.Add(new Fish { t = f, school = -1,
                        off = new Vector3(Mathf.Lerp(5f, 9f, nx()),
                            Mathf.Lerp(0.8f, 5f, nx()), nx() * 6.28f),
                        ph = nx() * 10f,
                        sp = Mathf.Lerp(0.08f, 0.14f, nx()) * (nx() < 0.5f ? -1f : 1f) });
                }

                var sharkMat = SwingShark.SkinMaterial;
                for (int i = 0; i < 4; i++)
                {
                    Mesh body, jaw;
                    // Meshes is called once for each shark. Each Shark keeps its own body mesh,
                    // because the sway rewrites its vertices every frame.
                    SwingShark.Meshes(out body, out jaw);
                    var holder = new GameObject("Shark").transform;
                    holder.SetParent(sea, false);
                    // The first shark is drawn a little larger, 0.58 against 0.5.
                    float baseScale = i == 0 ? 0.58f : 0.5f;
                    holder.localScale = Vector3.one * baseScale;
                    var hg = new GameObject("Body", typeof(MeshFilter),
                        typeof(MeshRenderer));
                    hg.transform.SetParent(holder, false);
                    hg.GetComponent<MeshFilter>().sharedMesh = body;
                    hg.GetComponent<MeshRenderer>().sharedMaterial = sharkMat;
                    var jg = new GameObject("Jaw", typeof(MeshFilter),
                        typeof(MeshRenderer));
                    jg.transform.SetParent(holder, false);
                    // The jaw is placed at SwingShark.JawHinge, under the same holder as the body.
                    jg.transform.localPosition = SwingShark.JawHinge;
                    jg.GetComponent<MeshFilter>().sharedMesh = jaw;
                    jg.GetComponent<MeshRenderer>().sharedMaterial = sharkMat;
                    var sk = new Shark { t = holder, mesh = body,
                        rest = body.vertices, scale = baseScale };
                    sk.now = (Vector3[])sk.rest.Clone();
                    // Sway weight: 0 from z 0.6 up, rising to 1 at z -3.4.
                    sk.w = new float[sk.rest.Length];
                    for (int v = 0; v < sk.rest.Length; v++)
                    {
                        float zz = sk.rest[v].z;
                        // Worked example: z = -1.4 gives InverseLerp = 0.5 and a weight of 0.25;
                        // squaring keeps the sway slight near the middle and full at the tail.
                        float f = Mathf.InverseLerp(0.6f, -3.4f, zz);
                        sk.w[v] = f * f;
                    }
                    // The bounds grow by 1.2 in each direction. They are set once here and not
                    // recalculated when the sway moves the vertices.
                    var bnd = body.bounds; bnd.Expand(1.2f); body.bounds = bnd;
                    if (i == 0)
                    {
                        // c is the centre of the orbit, rx and rz its radii, y the cruising
                        // height, bob the bob amount, dir ±1 the direction and th the starting
                        // angle in radians.
                        sk.c = new Vector3(-5.75f, 0f, 16.8f);
                        // Each shark's radii and speed are given as halves of the written numbers.
                        sk.rx = 42f * 0.5f; sk.rz = 30f * 0.5f; sk.y = 7.6f;
                        sk.bob = 0.5f;      sk.speed = 4.6f * 0.5f;
                        sk.dir = 1f; sk.th = 0.4f;
                    }
                    else if (i == 1)
                    {
                        sk.c = new Vector3(0f, 0f, 18.5f);
                        sk.rx = 44f * 0.5f; sk.rz = 16f * 0.5f; sk.y = 2.4f;
                        sk.bob = 0.5f;      sk.speed = 4f * 0.5f;
                        sk.dir = -1f; sk.th = 2.1f;
                    }
                    else if (i == 2)
                    {
                        sk.c = new Vector3(-10f, 0f, -20f);
                        sk.rx = 68f * 0.5f; sk.rz = 84f * 0.5f; sk.y = 9.5f;
                        sk.bob = 1f;        sk.speed = 5.2f * 0.5f;
                        sk.dir = 1f; sk.th = 4.4f;
                    }
                    else
                    {
                        sk.c = new Vector3(-3f, 0f, -62f);
                        sk.rx = 44f * 0.5f; sk.rz = 14f * 0.5f; sk.y = 3.2f;
                        sk.bob = 0.6f;      sk.speed = 4.2f * 0.5f;
                        sk.dir = -1f; sk.th = 1.2f;
                    }
                    _sharks.Add(sk);
                }
            }

            // ``pass``: the second shark leaves its circle and swims straight
            // across the line from the eye through the crossing point, for
            // twice the given seconds, then rejoins its circle.
            public void Pass(Vector3 eyeW, Vector3 crossW, float seconds)
            {
                // Needs at least two sharks, because the pass always uses index 1.
                if (_sharks.Count < 2 || _sea == null) return;
                var eyeL = _sea.InverseTransformPoint(eyeW);
                var crossL = _sea.InverseTransformPoint(crossW);
                // Only the horizontal direction is used; the pass keeps the crossing point's
                // height throughout.
                var dir = crossL - eyeL;
                dir.y = 0f;
                // If the eye and the crossing point are within 1 cm horizontally, there is no
                // direction to use and the call does nothing.
                if (dir.sqrMagnitude < 1e-4f) return;
                dir.Normalize();
                // perp is dir turned 90° in the xz plane, so the shark crosses the line of sight
                // instead of swimming along it.
                var perp = new Vector3(dir.z, 0f, -dir.x);
                // seconds is at least 1, which keeps the speed to 14 m/s or less.
                seconds = Mathf.Max(1f, seconds);
                _passK = 1;
                // Worked example: for seconds = 4 the shark starts 14 m to one side, moves at 3.5
                // m/s, reaches the crossing at 4 s and ends 14 m past it at 8 s.
                _passA = crossL - perp * 14f;
                _passV = perp * (14f / seconds);
                // The timing uses _clock, which only changes in Step, so a Pass before the first
                // Step is timed from 0.
                _passStart = _clock;
                _passEnd = _clock + 2f * seconds;
            }

            // ``overhead``: sets the first shark so that its circle reaches
            // the quarter point after the given seconds.
            public void Overhead(float seconds)
            {
                // Only shark 0 is moved; this does not touch a pass on shark 1.
                if (_sharks.Count == 0) return;
                var sk = _sharks[0];
                // r is the mean radius, the same one StepShark uses to turn speed into angular
                // speed.
                float r = 0.5f * (sk.rx + sk.rz);
                // th rises by dir·speed/r each second, so it reaches -π/2 exactly after that many
                // seconds. Example for shark 0: r = 18 and ω = 2.3/18 ≈ 0.128 rad/s, so 5 s gives
                // th ≈ -2.21.
                sk.th = -Mathf.PI / 2f - sk.dir * (sk.speed / r) * Mathf.Max(0f, seconds);
            }

            /// <summary>
            /// Places every fish and shark from the clock alone; only the sharks' th and the
            /// mine-like state in the sharks change over time.
            /// </summary>
            public void Step(float dt, float clock)
            {
                _clock = clock;
                for (int i = 0; i < _fish.Count; i++)
                {
                    var f = _fish[i];
                    if (f.t == null) continue;
                    Vector3 pos, dpos;
                    if (f.school >= 0)
                    {
                        // a is the shoal's angle on its ellipse; the f.school·2.1 term spreads the
                        // four shoals apart.
                        float a = clock * _schoolSp[f.school] + f.school * 2.1f;
                        var c = _schoolC[f.school];
                        var r = _schoolR[f.school];
                        // The shoal centre also rises and falls ±1.2 m over time.
                        var shoalPos = c + new Vector3(Mathf.Cos(a) * r.x, Mathf.Sin(clock * 0.3f + f.school) * 1.2f, Mathf.Sin(a) * r.y);
                        // This is the exact rate of change of the shoal's horizontal path; its
                        // vertical bob is left out, so fish do not pitch with it.
                        var shoalDir = new Vector3(-Mathf.Sin(a) * r.x, 0f, Mathf.Cos(a) * r.y) * _schoolSp[f.school];
                        float fa = clock * f.sp + f.ph;
                        // Each fish wobbles within its shoal, up to ±0.6 m across and ±0.3 m up.
                        var fbob = new Vector3(Mathf.Sin(fa * 1.3f) * 0.6f, Mathf.Sin(fa * 0.9f) * 0.3f, Mathf.Cos(fa * 1.1f) * 0.6f);
                        pos = shoalPos + f.off + fbob;
                        // These terms are the exact rates of change of fbob (for example 1.3 × 0.6
                        // = 0.78), so the heading follows the real motion.
                        dpos = shoalDir + new Vector3(Mathf.Cos(fa * 1.3f) * 0.78f, Mathf.Cos(fa * 0.9f) * 0.27f, -Mathf.Sin(fa * 1.1f) * 0.66f) * f.sp;
                    }
                    else
                    {
                        // Jacks circle a fixed centre at x -1, z 20, near the first shoal.
                        float ang = f.off.z + clock * f.sp;
                        pos = new Vector3(-1f + Mathf.Cos(ang) * f.off.x,
                            f.off.y + Mathf.Sin(clock * 0.4f + f.ph) * 0.5f,
                            20f + Mathf.Sin(ang) * f.off.x);
                        // The tangent is scaled by speed and radius, and its sign turns a fish
                        // round for rings that run backwards.
                        dpos = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * f.sp * f.off.x;
                    }
                    f.t.localPosition = pos;
                    // Near-zero motion leaves the last rotation in place instead of calling
                    // LookRotation with no direction.
                    if (dpos.sqrMagnitude > 1e-5f)
                        f.t.localRotation = Quaternion.LookRotation(dpos.normalized) *
                            Quaternion.Euler(0f, Mathf.Sin(clock * 9f + f.ph) * 9f, 0f);
                }
                // Passing the index lets StepShark match it against _passK and use it as a phase
                // offset.
                for (int i = 0; i < _sharks.Count; i++) StepShark(_sharks[i], dt, i);
            }

            private void StepShark(Shark sk, float dt, int i)
            {
                if (sk.t == null) return;
                // r is the mean radius, so the angle moves at a constant rate even though the
                // speed along the ellipse varies.
                float r = 0.5f * (sk.rx + sk.rz);
                Vector3 pos, dpos;
                // A pass in progress: the shark swims the straight line.
                if (i == _passK && _clock < _passEnd)
                {
                    // On the straight path the position depends only on the time since the pass
                    // began.
                    pos = _passA + _passV * (_clock - _passStart);
                    dpos = _passV;
                    // th is set to the ellipse angle of the shark's bearing from c, so the circle
                    // picks up at that angle once the pass ends.
                    sk.th = Mathf.Atan2((pos.z - sk.c.z) / sk.rz,
                        (pos.x - sk.c.x) / sk.rx);
                }
                else
                {
                    // The first step after the pass ends clears _passK, which frees the shark back
                    // to its circle.
                    if (i == _passK) _passK = -1;
                    sk.th += sk.dir * (sk.speed / r) * dt;
                    pos = sk.c + new Vector3(Mathf.Cos(sk.th) * sk.rx,
                        Mathf.Sin(sk.th * 2f + i) * sk.bob,
                        Mathf.Sin(sk.th) * sk.rz);
                    // The height is the cruising y plus a bob that repeats twice per orbit; this
                    // replaces the y set just above.
                    pos.y = sk.y + Mathf.Sin(sk.th * 2f + i) * sk.bob;
                    // Tangent of the ellipse, plus a bob: the hull follows the ring.
                    dpos = new Vector3(-Mathf.Sin(sk.th) * sk.rx, Mathf.Cos(sk.th * 2f + i) * 2f * sk.bob,
                        Mathf.Cos(sk.th) * sk.rz) * sk.dir;
                }
                sk.t.localPosition = pos;
                // A sub-1e-5 velocity keeps the previous rotation.
                if (dpos.sqrMagnitude > 1e-5f)
                    sk.t.localRotation = Quaternion.LookRotation(dpos.normalized) *
                        Quaternion.Euler(0f, 0f, -sk.dir * 8f);

                // The body sway, rebuilt from the rest shape each frame so it
                // does not accumulate.
                float ch = _clock * 4.2f + i * 1.3f;
                for (int v = 0; v < sk.rest.Length; v++)
                {
                    var p = sk.rest[v];
                    // The sideways offset is a wave moving along z, so the tail swings behind the
                    // head. With ch rising at 4.2 rad/s, one stroke takes about 1.5 s, and i·1.3
                    // keeps the sharks out of step.
                    sk.now[v] = new Vector3(p.x + 0.42f * sk.w[v] * Mathf.Sin(ch - p.z * 0.85f),
                        p.y, p.z);
                }
                // The rewritten vertices are assigned each frame to this shark's own body mesh.
                if (sk.mesh != null) sk.mesh.vertices = sk.now;
            }

            /// <summary>
            /// Per-fish state read by Step; off, ph and sp mean different things for baitfish and
            /// jacks.
            /// </summary>
            private sealed class Fish
            {
                public Transform t;
                /// <summary>
                /// The shoal index, 0–3, or -1 for a jack.
                /// </summary>
                public int school;
                public Vector3 off;
                public float ph, sp;
            }
            /// <summary>
            /// Per-shark state: the transform, the body mesh, its rest and swayed vertices, the
            /// sway weights and the orbit settings.
            /// </summary>
            private sealed class Shark
            {
                public Transform t;
                public Mesh mesh;
                public Vector3[] rest, now;
                public float[] w;
                public Vector3 c;
                /// <summary>
                /// th is the current orbit angle in radians; dir is +1 or -1 for the orbit
                /// direction; scale is the holder's base scale.
                /// </summary>
                public float rx, rz, y, bob, speed, th, dir, scale;
            }
        }
    }
}
