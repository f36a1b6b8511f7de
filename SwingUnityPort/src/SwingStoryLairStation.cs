/*
 * Dresses the orbital station lair. Dress fills a SwingLairDress with materials, the crew and
 * their lines, and the Colonel's look and voice, then hands over Outside as the builder for
 * everything beyond the hull. Floor, stone, marble and the wall photographs come from a
 * StationArtwork resource when one loads; otherwise PaintArtwork paints them in code through
 * EarthCap, CloudCap, Photos and Photo. Outside runs only when the set calls it. It builds the
 * sun, earthlight, wings, masts, running lights, pod and shuttle, then installs step, overhead and
 * sound closures on the set. Those closures share the shuttle's crossing time and last clock, so
 * overhead schedules from whatever clock step last stored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    /// <summary>
    /// The control station from ch.2. Seen from the inside.
    /// </summary>
    internal static class SwingStoryLairStation
    {
        /// <summary>
        /// Builds a fresh dress on every call, so every material, the crew array and, when no
        /// resource loads, every painted texture are new each time; only the Lines and Clips arrays
        /// are shared between dresses.
        /// </summary>
        public static SwingLairDress Dress()
        {
            var d = new SwingLairDress();
            d.sea = false;
            d.name = "orbit";
            d.film = "the station";

            // Resources.Load gives null when no asset of this type sits at that path. The painted
            // fallback then supplies the same four fields, because planks, stone, marble and
            // photos are all read below.
            var art = Resources.Load<SwingStationArtwork>("StationArtwork");
            if (art == null) art = PaintArtwork();
            // Textured keeps the map's own colours by tinting white; the Std materials below carry
            // their colour as a flat tint instead.
            d.floor = Textured("Ash planks", art.planks, 0.5f);
            d.floorHard = Textured("Pale stone", art.stone, 0.5f);
            d.wall = SwingLairKit.Std("White plaster", new Color(0.84f, 0.85f, 0.86f), 0.2f);
            d.panel = SwingLairKit.Std("Ash", new Color(0.6f, 0.5f, 0.38f), 0.45f);
            d.frame = SwingLairKit.Std("White composite", new Color(0.86f, 0.87f, 0.89f), 0.5f, 0.15f);
            d.trim = SwingLairKit.Std("Brushed steel", new Color(0.74f, 0.76f, 0.79f), 0.7f, 0.9f);
            d.shell = SwingLairKit.Std("Hull", new Color(0.8f, 0.81f, 0.83f), 0.35f, 0.1f);
            d.shellDark = SwingLairKit.Std("Hull dark", new Color(0.3f, 0.32f, 0.35f), 0.4f, 0.3f);
            d.keel = SwingLairKit.Std("Deck", new Color(0.2f, 0.21f, 0.24f), 0.45f, 0.4f);
            d.fabric = SwingLairKit.Std("Slate wool", new Color(0.24f, 0.3f, 0.38f), 0.06f);
            d.leather = SwingLairKit.Std("Black leather", new Color(0.055f, 0.055f, 0.065f), 0.5f);
            d.rug = SwingLairKit.Std("Navy rug", new Color(0.07f, 0.1f, 0.18f), 0.04f);
            d.rugHall = SwingLairKit.Std("Grey runner", new Color(0.19f, 0.21f, 0.24f), 0.04f);
            d.sheets = SwingLairKit.Std("Sheets", new Color(0.94f, 0.94f, 0.95f), 0.08f);
            d.blanket = SwingLairKit.Std("Blanket", new Color(0.12f, 0.16f, 0.26f), 0.12f);
            d.top = Textured("White marble", art.marble, 0.85f);
            // Glow colours are scaled past 1: the screens' 1.0 blue becomes 1.3, and the hatch
            // lamp's 0.9 red becomes 2.25.
            d.screen = SwingLairKit.Glow("Screens", new Color(0.25f, 0.62f, 1f) * 1.3f);
            d.shade = SwingLairKit.Glow("Lampshade", new Color(1f, 0.88f, 0.72f) * 1.6f);
            d.strip = SwingLairKit.Glow("Strip", new Color(0.86f, 0.92f, 1f) * 1.6f);
            d.shelfGlow = SwingLairKit.Glow("Shelf light", new Color(1f, 0.88f, 0.72f) * 1.2f);
            d.lamp = SwingLairKit.Glow("Hatch lamp", new Color(0.9f, 0.95f, 1f) * 2.5f);
            d.fire = SwingLairKit.Glow("Light wall", new Color(0.55f, 0.75f, 1f) * 2.4f);
            d.fireLight = new Color(0.6f, 0.8f, 1f);
            d.leaf = SwingLairKit.Std("Leaf", new Color(0.14f, 0.32f, 0.12f), 0.35f);
            d.pot = SwingLairKit.Std("Pot", new Color(0.9f, 0.9f, 0.9f), 0.5f);
            // With painted artwork this holds four photographs, because PaintArtwork asks Photos
            // for four.
            d.art = art.photos;
            d.glassTint = new Color(0.4f, 0.5f, 0.6f, 0.12f);
            d.warm = new Color(1f, 0.86f, 0.7f);
            d.cool = new Color(0.82f, 0.9f, 1f);
            d.spill = new Color(0.6f, 0.75f, 1f);
            d.face = new Color(0.9f, 0.95f, 1f);
            d.key = new Color(0.95f, 0.97f, 1f);

            // Eleven crew, each with a role, voice, look, skin colour and one or two lines; only
            // the soldiers set rifle, and headgear is left at its default where it isn't given.
            d.people = new[]
            {
                new SwingLairDress.Person { who = "SOLDIER", voice = "harry", look = 33, headgear = 3, skin = "#A87A5C", rifle = true, lines = new[] {
                    "We had to put you down to bring you in. Nothing personal."
                } },
                new SwingLairDress.Person { who = "SCIENTIST", voice = "will", look = 5, headgear = 6, skin = "#E0B896", lines = new[] {
                    "We can put a camera on any street in the city. Nothing happens down there we don't see."
                } },
                new SwingLairDress.Person { who = "DOCTOR", voice = "george", look = 4, skin = "#8D5B3E", lines = new[] {
                    "Your heart rate never went over fifty. Not even with the flashbang. " +
                        "We'd like more samples, when you have a minute."
                } },
                new SwingLairDress.Person { who = "SCIENTIST", voice = "liam", look = 5, skin = "#5A3A28", lines = new[] {
                    "These were made for you. Rated for re-entry. The gold one's my favourite.",
                    "Put one on. They're no use to anyone on a stand."
                } },
                new SwingLairDress.Person { who = "SOLDIER", voice = "chris", look = 33, headgear = 3, skin = "#6B4630", rifle = true, lines = new[] {
                    "Four checkpoints between the dock and this deck. You're the only one aboard who doesn't need a card."
                } },
                new SwingLairDress.Person { who = "PILOT", voice = "charlie", look = 11, skin = "#B98A62", lines = new[] {
                    "She takes you down to the carrier. Nine minutes. Say the word.",
                    "Don't worry about the heat shield. I've done this four hundred times."
                } },
                new SwingLairDress.Person { who = "SOLDIER", voice = "callum", look = 33, headgear = 3, skin = "#C49A7A", rifle = true, lines = new[] {
                    "Rifles, pistols, shotguns. Sign for whatever you want. Or don't."
                } },
                new SwingLairDress.Person { who = "OPERATOR", voice = "roger", look = 22, skin = "#7A5238", lines = new[] {
                    "Radar sees anything bigger than a bolt from a thousand kilometres out. Nobody gets near this place."
                } },
                new SwingLairDress.Person { who = "SCIENTIST", voice = "bill", look = 5, headgear = 6, skin = "#B98A62", lines = new[] {
                    "Don't mind her. She came up from the harbour last month. We're finding out what's making them aggressive."
                } },
                new SwingLairDress.Person { who = "SOLDIER", voice = "brian", look = 33, headgear = 3, skin = "#5A3A28", rifle = true, lines = new[] {
                    "The Colonel's in the meeting room. Go on in."
                } },
                new SwingLairDress.Person { who = "AIDE", voice = "eric", look = 35, skin = "#E0B896", lines = new[] {
                    "Every job in the city comes through this room."
                } },
            };

            d.suits = new[] { 49, 50, 51, 52 };
            d.man = "THE COLONEL";
            d.manLook = 1;
            d.manColour = "#4C5A3B";
            d.manHeadgear = 12;
            d.manFacialHair = 1;
            d.manMedals = 1;
            d.manSkin = "#C49A7A";
            d.ink = new Color(0.8f, 0.86f, 0.66f);
            d.lines = Lines;
            d.clips = Clips;
            d.after = new[] {
                "When you're ready, the pod takes you down. We'll be listening.",
                "Get some rest. Tomorrow we go to work."
            };
            d.manVoice = "colonel";
            d.closetVerb = "SUIT UP";
            d.closetLabel = "SUITS";
            d.exitVerb = "FLY THE STARFIGHTER";
            d.exitTitle = "THE HANGAR";
            d.exitLabel = "THE STARFIGHTER";

            // Only the method is stored here; nothing outside the hull exists until the set
            // invokes it with itself and a root.
            d.outside = Outside;
            return d;
        }

        /// <summary>
        /// Everything built here hangs under a Space child of root, while the pod is handed root
        /// itself. Besides geometry, it sets the set's step, overhead and sound callbacks plus its
        /// fog and ambient colours, replacing whatever the set held before.
        /// </summary>
        private static void Outside(SwingLairSet s, Transform root)
        {
            var space = new GameObject("Space").transform;
            space.SetParent(root, false);

            // The sun: one directional source, so the facing side is lit and the far side is in the shade.
            var sun = new GameObject("Lair light · the sun");
            sun.transform.SetParent(space, false);
            // LookRotation of the negated direction aims the light's forward from the sun toward
            // the station, so SunDir points at the sun.
            sun.transform.rotation = Quaternion.LookRotation(-SunDir, Vector3.up);
            var sunLight = sun.AddComponent<Light>();
            sunLight.type = LightType.Directional;
            sunLight.color = new Color(1f, 0.97f, 0.92f);
            sunLight.intensity = 1.25f;
            sunLight.shadows = LightShadows.Hard;
            sunLight.shadowStrength = 0.92f;

            // Earthlight on the shadowed sides, so they are not pitch black.
            var city = new (Vector3 p, float intensity, float reach)[] {
                (new Vector3(-5f, -1.2f, 10.5f), 1.3f, 12f),
                (new Vector3(4f, -1.2f, 10.5f), 1.3f, 12f),
                (new Vector3(11.5f, -1.2f, 4f), 1f, 10f),
                (new Vector3(-9f, -1.2f, -50.5f), 1.4f, 14f),
                (new Vector3(3f, -1.2f, -50.5f), 1.4f, 14f),
                (new Vector3(-32.5f, -1.2f, -17f), 1.1f, 10f)
            };
            // Six blue point lights, each with the intensity and reach from its row; all sit at y
            // -1.2.
            foreach (var c in city) SwingLairKit.Point(space, c.p, new Color(0.55f, 0.72f, 1f), c.intensity, c.reach, "Earthlight");

            // Wings: long flat arrays on trusses, one to each side, catching the sun.
            Material cell = SwingLairKit.Std("Solar cells", new Color(0.05f, 0.07f, 0.16f), 0.85f, 0.6f);
            Material truss = SwingLairKit.Std("Truss", new Color(0.62f, 0.63f, 0.66f), 0.4f, 0.6f);
            // Each tuple is eave, tip and height: the left wing runs from -31 out to -72 at height
            // -1, and the right wing from 11 out to 52 at 13.7.
            foreach (var wing in new[] { (-31f, -72f, -1f), (11f, 52f, 13.7f) })
            {
                float eave = wing.Item1, tip = wing.Item2, height = wing.Item3;
                // The sign of tip minus eave gives the outward direction, -1 for the left wing and
                // +1 for the right, so the panel loop steps away from the hull either way.
                float facing = Mathf.Sign(tip - eave);
                SwingLairKit.Rod(space, new Vector3(eave, height, -20f), new Vector3(tip, height, -20f), 0.5f, truss, "Truss");
                // Only the raised right wing gets struts. They stand at x 13, 31.5 and 45, centred
                // at 13.25 and 0.9 tall, filling the gap from 12.8 up to 13.7. A non-positive
                // height skips them, which also keeps the strut height from going negative.
                if (height > 0f)
                {
                    foreach (float z in new[] { eave + 2f, (eave + tip) * 0.5f, tip - 7f })
                        SwingLairKit.Box(space, new Vector3(z, (12.8f + height) * 0.5f, -20f),
                            new Vector3(0.6f, height - 12.8f, 0.6f), truss, false, 0f, "Wing strut");
                }
                for (int panel = 0; panel < 5; panel++)
                {
                    // Panel centres sit 6, 13.6, 21.2, 28.8 and 36.4 out from the eave. Panels 7
                    // wide on a 7.6 pitch leave 0.6 gaps, so the right wing's centres run from 17
                    // to 47.4.
                    float along = eave + facing * (6f + panel * 7.6f);
                    // Two 11-deep panels centred at z -26.2 and -13.8 cover -31.7 to -20.7 and
                    // -19.3 to -8.3, leaving a 1.4 gap around the truss line at z -20.
                    SwingLairKit.Box(space, new Vector3(along, height, -26.2f), new Vector3(7f, 0.08f, 11f), cell, false, 0f, "Wing");
                    SwingLairKit.Box(space, new Vector3(along, height, -13.8f), new Vector3(7f, 0.08f, 11f), cell, false, 0f, "Wing");
                    // The spar's 23.4 length equals the span from -31.7 to -8.3, so each spar runs
                    // the full depth of its pair of panels.
                    SwingLairKit.Box(space, new Vector3(along, height, -20f), new Vector3(0.25f, 0.25f, 23.4f), truss, false, 0f, "Wing spar");
                }
            }

            // Antennas on masts.
            foreach (var mast in new[] { new Vector3(-8f, 6.3f, -21f), new Vector3(4f, 6.3f, -13f) })
            {
                SwingLairKit.Rod(space, mast, mast + Vector3.up * 7f, 0.12f, truss, "Mast");
                // A sphere squashed to 2.4 by 0.5 and tilted 25 degrees about x forms the dish,
                // set 5.5 up a 7-high mast.
                SwingLairKit.Shape(space, PrimitiveType.Sphere, mast + Vector3.up * 5.5f, new Vector3(2.4f, 0.5f, 2.4f),
                    truss, new Vector3(25f, 0f, 0f), "Dish");
            }

            // Running lights at the tips, red one side green the other.
            Material red = SwingLairKit.Glow("Running light red", new Color(1f, 0.1f, 0.08f) * 4f);
            Material green = SwingLairKit.Glow("Running light green", new Color(0.1f, 1f, 0.3f) * 4f);
            var nav = new List<Renderer>(4);
            // The tips match the wing eaves at x -31 and 11, at both ends, z 10 and -49. Red goes
            // on the left wing and green on the right.
            foreach (var tip in new[] {
                (new Vector3(-31f, -0.2f, 10f), red), (new Vector3(-31f, -0.2f, -49f), red),
                (new Vector3(11f, -0.2f, 10f), green), (new Vector3(11f, -0.2f, -49f), green) })
            {
                var beacon = SwingLairKit.Shape(space, PrimitiveType.Sphere, tip.Item1, Vector3.one * 0.3f, tip.Item2, new Vector3(), "Running light");
                SwingLairKit.Quiet(beacon);
                nav.Add(beacon.GetComponent<Renderer>());
            }

            SwingLairPod.Build(root, s.dress);

            // A shuttle crosses the window at a steady distance and never comes near it,
            // so it reads as traffic on a lane.
            Transform shuttle = Shuttle(space);
            // The shuttle passes through zenith at the middle of each crossing, moving along the
            // flattened path direction.
            Vector3 zenith = new Vector3(-5.35f, 12f, 3.5f);
            Vector3 path = new Vector3(-1f, 0f, -0.22f).normalized;
            // The first crossing is centred 25 seconds into the clock.
            float crossAt = 25f;
            // Holds the last clock that step saw, so overhead can schedule from it between frames.
            float clockNow = 0f;
            // overhead centres the next crossing the given number of seconds after the last step
            // clock, with negatives clamped to zero. At clock 100, overhead(5) sets crossAt to
            // 105, so the next step sees t = -5 and the shuttle appears already mid-pass, 26 units
            // before zenith. Asking for more than 16 seconds leaves it hidden until its window
            // opens.
            s.overhead = seconds => crossAt = clockNow + Mathf.Max(0f, seconds);
            s.step = (dt, clock) =>
            {
                clockNow = clock;
                // t is time relative to the centre of the current crossing, and is negative while
                // the shuttle approaches.
                float t = clock - crossAt;
                // Once a pass ends, the next one is centred 40 to 70 seconds ahead. Recomputing t
                // at once puts it well below -16, so the shuttle hides this frame.
                if (t > 16f)
                {
                    crossAt = clock + Random.Range(40f, 70f);
                    t = clock - crossAt;
                }
                // A pass lasts 32 seconds, with t from -16 to 16; SetActive is called only when
                // the state changes.
                bool crossing = t > -16f && t < 16f;
                if (shuttle.gameObject.activeSelf != crossing) shuttle.gameObject.SetActive(crossing);
                if (crossing)
                {
                    // At 5.2 units per second the shuttle runs from 83.2 before zenith to 83.2
                    // after, 166.4 units along the path.
                    shuttle.localPosition = zenith + path * (t * 5.2f);
                    // A slow roll of up to 6 degrees, driven by a sine of the clock, is added
                    // about the travel axis.
                    shuttle.localRotation = Quaternion.LookRotation(path) * Quaternion.Euler(0f, 0f, 6f * Mathf.Sin(clock * 0.3f));
                }

                // The running lights over the hull: navigation.
                bool flash = clock % 2f < 0.25f;
                foreach (var r in nav)
                    if (r != null && r.enabled != flash) r.enabled = flash;
            };

            // Ship noise: the hum, console chatter and now and then the radio.
            float consoleAt = 4f;
            // The console and radio timers run on Time.time, not on the step clock, and first fire
            // after 4 and 20 seconds.
            float radioAt = 20f;
            s.sound = (lens, awake) =>
            {
                // speech damps the ship noise: speech 0 keeps full volume and speech 1 halves it.
                float quiet = 1f - 0.5f * s.speech;
                SwingSfx.LoopAt("space_ship_hum", awake ? 0.7f * quiet : 0f, null, 14f, 0.85f, 3f);
                // The hum is updated before this check, with volume 0 when not awake; the console
                // and radio run only while awake.
                if (!awake) return;
                float now = Time.time;
                if (now > consoleAt)
                {
                    consoleAt = now + Random.Range(4f, 10f);
                    // Each burst of chatter comes from a random point within 5 units of the lens,
                    // every 4 to 10 seconds.
                    SwingSfx.Scene("space_console", lens + Random.insideUnitSphere * 5f, 0.5f * quiet, 5f, 22000f);
                }
                if (now > radioAt)
                {
                    radioAt = now + Random.Range(25f, 55f);
                    // The radio timer is rescheduled even when speech blocks the call, so a
                    // skipped call waits for the next 25 to 55 second slot rather than playing as
                    // soon as speech drops.
                    if (s.speech < 0.2f) SwingSfx.Scene("space_radio", lens + Random.insideUnitSphere * 4f, 0.4f, 5f, 22000f);
                }
            };

            s.fog = Color.black;
            // Black fog at zero density shows no fog, and the faint, cool ambient colours leave
            // the sun and earthlight to do the lighting.
            s.fogDensity = 0f;
            s.ambSky = new Color(0.05f, 0.055f, 0.07f);
            s.ambEquator = new Color(0.035f, 0.04f, 0.05f);
            s.ambGround = new Color(0.05f, 0.065f, 0.09f);
        }

        /// <summary>
        /// Builds the shuttle under parent, facing +z with its engines at the back, and returns it
        /// inactive; step moves it and switches it on only during a pass.
        /// </summary>
        private static Transform Shuttle(Transform parent)
        {
            var shuttle = new GameObject("The shuttle").transform;
            shuttle.SetParent(parent, false);
            Material body = SwingLairKit.Std("Shuttle", new Color(0.88f, 0.88f, 0.86f), 0.4f, 0.2f);
            Material tiles = SwingLairKit.Std("Shuttle tiles", new Color(0.08f, 0.08f, 0.09f), 0.3f);
            Material glow = SwingLairKit.Glow("Engines", new Color(0.55f, 0.75f, 1f) * 4f);

            // A lifting body and a flat delta wing: small against the ship it serves.
            SwingLairKit.Shape(shuttle, PrimitiveType.Capsule, Vector3.zero,
                new Vector3(1.6f, 4.4f, 1.6f), body, new Vector3(90f, 0f, 0f), "Body");
            SwingLairKit.Box(shuttle, new Vector3(0f, -0.55f, -1.2f), new Vector3(6.4f, 0.18f, 3.6f), tiles, false, 0f, "Wing");
            SwingLairKit.Box(shuttle, new Vector3(0f, -0.45f, -0.6f), new Vector3(4.2f, 0.2f, 2.2f), body, false, 0f, "Wing root");
            SwingLairKit.Box(shuttle, new Vector3(0f, 1.2f, -3.4f), new Vector3(0.18f, 2f, 1.6f), body, false, 0f, "Tail");
            // Three engine bells, at x -0.42, 0 and 0.42 across the tail.
            for (int e = -1; e <= 1; e++)
                SwingLairKit.Quiet(SwingLairKit.Shape(shuttle, PrimitiveType.Cylinder,
                    new Vector3(e * 0.42f, 0.1f, -4.45f), new Vector3(0.36f, 0.08f, 0.36f), glow, new Vector3(90f, 0f, 0f), "Engine"));
            SwingLairKit.Point(shuttle, new Vector3(0f, 0.1f, -5.2f), new Color(0.55f, 0.75f, 1f), 1.5f, 8f, "Engines");

            // The true flag includes inactive children, and shadows are turned off on every
            // shuttle renderer.
            foreach (var r in shuttle.GetComponentsInChildren<Renderer>(true)) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The colliders that come with the primitives are removed, so the passing shuttle has
            // no physical presence.
            foreach (var col in shuttle.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(col);
            shuttle.gameObject.SetActive(false);
            return shuttle;
        }

        /// <summary>
        /// The station's textures painted in code: planks, stone, marble, and photographs
        /// taken from a generated Earth with clouds over it.
        /// </summary>
        internal static SwingStationArtwork PaintArtwork()
        {
            // Creates a new in-memory instance on each call; the textures it keeps are not
            // destroyed here.
            var art = ScriptableObject.CreateInstance<SwingStationArtwork>();
            art.planks = SwingLairKit.Planks(new Color(0.6f, 0.5f, 0.38f), new Color(0.72f, 0.62f, 0.48f), 9);
            // Only stone has its wrap mode set to Repeat here; the other textures keep whatever
            // SwingLairKit gave them.
            art.stone = SwingLairKit.Marble(new Color(0.78f, 0.79f, 0.8f), new Color(0.6f, 0.62f, 0.65f), 4); art.stone.wrapMode = TextureWrapMode.Repeat;
            art.marble = SwingLairKit.Marble(new Color(0.9f, 0.9f, 0.91f), new Color(0.55f, 0.57f, 0.6f), 6);

            // The Earth and cloud maps serve only to take the photographs, so they are freed in
            // the finally block even if Photos throws.
            Texture2D earth = EarthCap();
            Texture2D clouds = CloudCap();
            try { art.photos = Photos(earth, clouds, 4); }
            finally { if (Application.isPlaying) { UnityEngine.Object.Destroy(earth); UnityEngine.Object.Destroy(clouds); } else { UnityEngine.Object.DestroyImmediate(earth); UnityEngine.Object.DestroyImmediate(clouds); } }
            return art;
        }

        /// <summary>A wrapping Earth map: domain-warped continent noise threshold for ocean/land plus snow on the high ground.</summary>
        private static Texture2D EarthCap()
        {
            // Each of the 1024 by 1024 pixels takes three fractal noise reads (two for the warp
            // and one for the continent), plus a fourth for moisture on land.
            const int n = 1024;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true); t.wrapMode = TextureWrapMode.Repeat; t.anisoLevel = 8; t.name = "LairEarthCap";
            var px = new Color32[n * n];

            Color deep = new Color(0.012f, 0.045f, 0.14f), ocean = new Color(0.02f, 0.09f, 0.24f), shallow = new Color(0.05f, 0.27f, 0.40f);
            Color sand = new Color(0.78f, 0.68f, 0.48f), savanna = new Color(0.72f, 0.56f, 0.34f), sage = new Color(0.52f, 0.50f, 0.30f);
            Color pine = new Color(0.30f, 0.40f, 0.17f), forest = new Color(0.09f, 0.22f, 0.07f), rock = new Color(0.44f, 0.40f, 0.35f), ice = new Color(0.93f, 0.95f, 0.98f);

            for (int y = 0; y < n; y++)
            {
                float v = y / (float)n;
                for (int x = 0; x < n; x++)
                {
                    float theta = x / (float)n * Mathf.PI * 2f;
                    // x is wrapped onto a circle of radius 1.4323945, whose circumference is 9,
                    // the same as the v*9 span. The map therefore joins seamlessly left to right
                    // at equal scale both ways, but its top and bottom do not join.
                    Vector3 wp = new Vector3(Mathf.Cos(theta) * 1.4323945f, Mathf.Sin(theta) * 1.4323945f, v * 9f);
                    // Two noise reads at offset positions, each centred on zero, give an x and a y
                    // displacement; z is never warped.
                    Vector3 warp = new Vector3(SwingLairKit.Fbm(wp * 0.6f + new Vector3(3, 7, 1), 2) - .5f, SwingLairKit.Fbm(wp * 0.6f + new Vector3(9, 2, 5), 2) - .5f, 0f);
                    // Shifting the sample point by 0.55 of that displacement bends the continent
                    // edges before the five-octave noise is read.
                    float continent = SwingLairKit.Fbm((wp + 0.55f * warp) * 0.45f, 5);

                    Color col;
                    if (continent < 0.53f)
                    {
                        // Sea shades by depth, with continent 0.41 or less at the deepest. A value
                        // of 0.50 gives k 0.75, which is 94 percent of the way from deep to ocean;
                        // above k 0.8 the colour turns shallow toward the coast.
                        float k = Mathf.InverseLerp(0.41f, 0.53f, continent);
                        col = k < 0.8f ? Color.Lerp(deep, ocean, k / 0.8f) : Color.Lerp(ocean, shallow, (k - 0.8f) / 0.2f);
                    }
                    else
                    {
                        // Height h runs from 0 at the 0.53 coastline to 1 at 0.75 and above.
                        float h = Mathf.InverseLerp(0.53f, 0.75f, continent);
                        float moist = SwingLairKit.Fbm(wp * 1.1f + new Vector3(21, 13, 8), 3);
                        // Moisture picks the vegetation belt: savanna below 0.40, then blends
                        // through sage and pine to full forest at 0.64.
                        Color belt = moist < 0.40f ? savanna : moist < 0.47f ? Color.Lerp(savanna, sage, Mathf.InverseLerp(0.40f, 0.47f, moist))
                                   : moist < 0.54f ? Color.Lerp(sage, pine, Mathf.InverseLerp(0.47f, 0.54f, moist)) : Color.Lerp(pine, forest, Mathf.InverseLerp(0.54f, 0.64f, moist));
                        // High ground turns to rock from h 0.45 to 0.85, then to ice from 0.86 to
                        // 0.95.
                        col = Color.Lerp(belt, rock, Mathf.InverseLerp(0.45f, 0.85f, h));
                        col = Color.Lerp(col, ice, Mathf.InverseLerp(0.86f, 0.95f, h));                 // mountain snow
                        // Only the first 4 percent of height gets a sand fringe: continent 0.535
                        // gives h of about 0.023, which is roughly 57 percent land colour over
                        // sand.
                        col = Color.Lerp(sand, col, Mathf.InverseLerp(0f, 0.04f, h));                     // coastal sand fringe
                    }
                    px[y * n + x] = col;
                }
            }
            // Apply(true) builds the mipmaps from the written pixels and uploads them.
            t.SetPixels32(px); t.Apply(true); return t;
        }

        /// <summary>Wrapping cloud cover: white, with the noise as alpha.</summary>
        private static Texture2D CloudCap()
        {
            const int n = 512;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, true); t.wrapMode = TextureWrapMode.Repeat; t.name = "LairCloudCap";
            var px = new Color32[n * n];
            for (int y = 0; y < n; y++)
            {
                float v = y / (float)n;
                for (int x = 0; x < n; x++)
                {
                    float theta = x / (float)n * Mathf.PI * 2f;
                    // Radius 2.2281692 gives a circumference of 14, matching v*14, so the clouds
                    // join left to right like the Earth map; the added offset moves them onto a
                    // different patch of noise.
                    Vector3 wp = new Vector3(Mathf.Cos(theta) * 2.2281692f, Mathf.Sin(theta) * 2.2281692f, v * 14f) + new Vector3(41, 5, 17);
                    float d = SwingLairKit.Fbm(wp * 0.5f, 5);
                    // Noise below 0.5 is clear sky and 0.64 or above is full cover, with alpha
                    // topping out at 215 of 255; noise 0.57 gives a = 0.5 and alpha 107.
                    float a = Mathf.Clamp01((d - 0.50f) / 0.14f);
                    px[y * n + x] = new Color32(250, 252, 255, (byte)(a * 215f));
                }
            }
            t.SetPixels32(px); t.Apply(true); return t;
        }

        /// <summary>Photographs of the painted Earth to hang on the Colonel's walls: the windows nearest
        /// to half land, half sea, with cloud drifting over them and a gentle vignette.</summary>
        private static Texture2D[] Photos(Texture2D earth, Texture2D clouds, int n)
        {
            // Score windows across the map by the fraction of land pixels they hold.
            var hits = new List<(float land, float u, float v)>();
            // 48 candidate windows: u from 0 to 0.875 in eighths, and v from 0.05 to 0.80 in steps
            // of 0.15.
            for (int i = 0; i < 8; i++) for (int j = 0; j < 6; j++)
            {
                float u = i / 8f, v = 0.05f + j * 0.15f;
                float land = 0f;
                for (int k = 0; k < 64; k++)
                {
                    // An 8 by 8 grid of samples across the 0.24 by 0.16 window; u past 1 wraps
                    // around on the repeating Earth map.
                    Color pc = earth.GetPixelBilinear(u + (k % 8) / 8f * 0.24f, v + (k / 8) / 8f * 0.16f);
                    if (pc.b < pc.r + 0.05f) land += 1f;       // pixel reads as land, not ocean
                }
                land /= 64f;
                // The first tuple field stores this score, not the land fraction: half land scores
                // 1, a quarter or three quarters score 0.5, and all sea or all land score 0.
                hits.Add((1f - Mathf.Abs(land - 0.5f) * 2f, u, v));   // most interesting window = closest to half land, half sea
            }
            // Sorted best first.
            hits.Sort((a, b) => b.land.CompareTo(a.land));
            var t = new Texture2D[n];
            // Takes every second ranked window (ranks 0, 2, 4 and 6 for n = 4), so n must stay at
            // 24 or below to fit the 48 windows.
            for (int i = 0; i < n; i++) t[i] = Photo(earth, clouds, hits[i * 2].u, hits[i * 2].v);
            return t;
        }

        /// <summary>
        /// Renders one 192 by 128 photograph of the map window starting at u0, v0, with clouds laid
        /// over it.
        /// </summary>
        private static Texture2D Photo(Texture2D earth, Texture2D clouds, float u0, float v0)
        {
            const int w = 192, h = 128;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true); t.wrapMode = TextureWrapMode.Clamp; t.name = "LairPhoto";
            var px = new Color32[w * h];
            // 0.24 by 0.16 matches the 3:2 pixel shape of 192 by 128 on the square map, so the
            // land is not stretched; it is also the window that Photos scored.
            const float span = 0.24f, spanV = 0.16f;
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++)
            {
                float u = u0 + i / (float)w * span, v = v0 + j / (float)h * spanV;
                Color e = earth.GetPixelBilinear(u, v);
                // Clouds are read at 1.3 times the coordinates, so their pattern does not line up
                // with the Earth map's.
                Color c = clouds.GetPixelBilinear(u * 1.3f, v * 1.3f);
                Color col = Color.Lerp(e, new Color(0.97f, 0.98f, 1f), c.a);                 // drift cloud over the surface
                // The squared offset from the centre reaches 0.5 in the corners, so vig runs from
                // 1 at the centre to 0.75 at the corners.
                float vig = 1f - .25f * new Vector2(i / (float)w - .5f, j / (float)h - .5f).sqrMagnitude * 2f;  // gentle vignette
                // The 1.25 boost brightens the centre to 125 percent and the corners to about 94
                // percent; the conversion to Color32 clamps anything over 1.
                px[j * w + i] = col * vig * 1.25f;
            }
            t.SetPixels32(px); t.Apply(true); return t;
        }

        internal static readonly string[] Lines =
        {
            "Easy. You're four hundred kilometres up. Nothing down there can reach you.",
            "Sorry about the headache. You don't invite a man like you. You collect him.",
            "The man in the submarine has been building something under our noses for six years. The dam was just the start.",
            "He thinks he's some kind of apex predator at the top of the food chain. He's wrong.",
            "I have an army. Not one of them can do what you do."
        };

        /// <summary>
        /// One clip name for each entry in Lines, in the same order.
        /// </summary>
        internal static readonly string[] Clips =
            { "ch2_colonel_1", "ch2_colonel_2", "ch2_colonel_3", "ch2_colonel_4", "ch2_colonel_5" };

        /// <summary>
        /// A normalised direction toward the sun, used only to aim the directional light.
        /// </summary>
        private static readonly Vector3 SunDir = new Vector3(0.75f, 0.55f, 0.36f).normalized;

        /// <summary>
        /// Wraps a texture in a Std material with a white tint and the given gloss and metal, with
        /// metal 0 unless given.
        /// </summary>
        internal static Material Textured(string n, Texture2D t, float gloss, float metal = 0f)
        {
            Material m = SwingLairKit.Std(n, Color.white, gloss, metal);             // tint white so the printed texture shows true, not double-shaded
            m.mainTexture = t; return m;
        }
    }
}
