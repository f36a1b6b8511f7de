/*
 * Builds an anchored aircraft carrier in the scene and keeps its lights in step with the time of
 * day. After scene load a single component retries once a second until the shoreline and ocean
 * exist. Build then picks an anchorage and assembles hull, hangar, deck, markings and island from
 * vertex-coloured meshes made with the K builder, places aircraft and adds the lamp sets. Each
 * later frame, Update hides the ship on the space map or runs StepNight, which scales lamps,
 * floodlights and hangar lights by night level and broken pieces. Static queries and Wire,
 * SetOnCat, TowToCat and LayWaterline all work through the ship's local frame under _root.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingCarrier : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component. The
        /// static queries read it, so they report no ship until a carrier has been built.
        /// </summary>
        public static SwingCarrier Instance { get; private set; }
        static float SeaLevel => -2.0710058f;
        /// <summary>
        /// Scale between the ship's layout units and the coordinates SwingShoreline.IsLand and
        /// SwingOcean's shore extents use. Points are multiplied by it before asking IsLand, and
        /// the ocean shore extents are divided by it.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Local height of the flight deck's top face. The deck slab spans DeckTop - 0.8 to
        /// DeckTop, and markings, wire checks and plane placement are measured from this value.
        /// </summary>
        public const float DeckTop = 19.2f;
        /// <summary>
        /// Local height of the hangar floor. Hangar walls and the end bulkheads rise from here to
        /// the underside of the deck slab, 19.2 - 0.8 - 9 = 9.4 high.
        /// </summary>
        public const float HangarFloor = 9f;
        /// <summary>
        /// Half the span of each arrestor wire across the landing axis. Wire accepts a crossing
        /// only within this distance of the wire's middle.
        /// </summary>
        const float WireHalf = 18f;
        /// <summary>
        /// Length of each catapult track forward of its CatStart point. It is passed to OnCatapult
        /// as the run length.
        /// </summary>
        const float CatLen = 94f;
        /// <summary>
        /// The ship's root object. Every part, light and plane is parented under it, so moving or
        /// hiding it moves or hides the whole carrier.
        /// </summary>
        Transform _root;
        /// <summary>
        /// Set at the very start of Build, so a failure part way through is not retried.
        /// </summary>
        bool _built;
        /// <summary>
        /// Next unscaled time at which Update may try to build again. Together with the +1 in
        /// Update it limits tries to one per second.
        /// </summary>
        float _tryAt;
        /// <summary>
        /// Flight deck outline, static so the static OnDeck can clip markings and lights to it. It
        /// stays null until Build assigns it, and it holds the outline of the last carrier built.
        /// </summary>
        static List<Vector2> _deck;
        /// <summary>
        /// Every plane placed by Build. Its count goes into the build log line.
        /// </summary>
        readonly List<SwingAircraft> _air = new List<SwingAircraft>();
        /// <summary>
        /// One entry per call to Lamps, plus one for the island windows. StepNight walks the list
        /// to set each material's brightness.
        /// </summary>
        readonly List<LampSet> _lampSets = new List<LampSet>();
        /// <summary>
        /// The island's spot lights, in the same order as _floodLens and _floodFlare. StepNight
        /// pairs them by index.
        /// </summary>
        readonly List<Light> _floods = new List<Light>();
        /// <summary>
        /// Starts at -1 so the first StepNight call sees a change and sets lamp levels for any
        /// night value of 0 or more.
        /// </summary>
        float _nightWas = -1f;
        /// <summary>
        /// The hangar's point lights, each with the lamp pieces that feed it.
        /// </summary>
        readonly List<Fixture> _hangarLights = new List<Fixture>();
        /// <summary>
        /// One breakable lens per floodlight, filled by Lamps in the same order as _floods.
        /// </summary>
        readonly List<SwingCarGlass> _floodLens = new List<SwingCarGlass>();
        /// <summary>
        /// One flare renderer per floodlight, parallel to _floods and _floodLens.
        /// </summary>
        readonly List<Renderer> _floodFlare = new List<Renderer>();

        /// <summary>
        /// Brightness for one lamp material. StepNight sets the lens colour to c times a level
        /// lerped from day to night, and drives the flare's intensity separately. Either material
        /// may be null if its shader was not found.
        /// </summary>
        sealed class LampSet
        {
            public Material lens;
            public Material flare;
            public Color c;
            public float day;
            public float night;
        }

        /// <summary>
        /// A hangar point light and the lamp pieces counted against it. full is the light's
        /// intensity with every lamp intact.
        /// </summary>
        sealed class Fixture
        {
            public Light light;
            public float full;
            public readonly List<SwingCarGlass> lens = new List<SwingCarGlass>(9);
            /// <summary>
            /// The lit-lamp count last applied. Starting at -1 differs from any real count, so the
            /// first StepHangarLights call always writes the intensity.
            /// </summary>
            public int lit = -1;
        }

        /// <summary>
        /// Origin of the landing area in the ship's plan (x, z), near the stern. The centreline,
        /// edge lines, wires and drop-line pole are all laid out from here along Axis.
        /// </summary>
        static readonly Vector2 Round = new Vector2(-4f, -150f);

        /// <summary>
        /// Unit direction of the angled landing area, 9 degrees off the ship's length towards
        /// negative x: about (-0.156, 0.988). Perpendicular offsets use (Axis.y, -Axis.x).
        /// </summary>
        static readonly Vector2 Axis = new Vector2(
            -Mathf.Sin(9f * Mathf.Deg2Rad), Mathf.Cos(9f * Mathf.Deg2Rad));

        /// <summary>
        /// Distances along Axis from Round to each arrestor wire. Build draws the wires at these
        /// distances and Wire tests crossings against the same values.
        /// </summary>
        static readonly float[] WireAt = { 42f, 54f, 66f, 78f };

        /// <summary>
        /// Start of each catapult track, indexed by catapult number. With CatLen the tracks run
        /// from z 62 to z 156 at x = ±9.
        /// </summary>
        static readonly Vector3[] CatStart =
        {
            new Vector3(9f, DeckTop, 62f),
            new Vector3(-9f, DeckTop, 62f),
        };

        /// <summary>
        /// Runs once after the first scene loads. It creates the carrier object only when none
        /// exists yet, so a carrier placed in the scene by hand is kept.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Object.FindFirstObjectByType<SwingCarrier>() != null) return;
            new GameObject("~SwingCarrier").AddComponent<SwingCarrier>();
        }

        void Awake() => Instance = this;

        // The ship's middle and a spot on her deck, in first-map world feet.
        // False while there is no ship: space, or before she has been built.
        public static bool At(out Vector3 middle, out Vector3 deck)
        {
            // All three checks are needed: before Build, _root is null. On the space map the ship
            // exists but is hidden, and it is reported as absent.
            var c = Instance;
            if (c == null || !c._built || c._root == null || SwingSpace.SpaceMap)
            {
                middle = deck = Vector3.zero;
                return false;
            }
            middle = c._root.position;
            // A fixed local spot on the flight deck, 0.1 above its surface, turned into world
            // space with the ship's current position and rotation.
            deck = c._root.TransformPoint(new Vector3(14f, DeckTop + 0.1f, 12f));
            return true;
        }

        // Her spot on the deck for the spaceplane, with the ship as parent.
        public static bool SpaceplaneBerth(
            out Transform parent, out Vector3 deck, out Quaternion facing)
        {
            var c = Instance;
            // Outputs are given neutral values first, so the caller sees null, zero and identity
            // whenever false comes back.
            parent = null; deck = Vector3.zero; facing = Quaternion.identity;
            if (c == null || !c._built || c._root == null || SwingSpace.SpaceMap)
                return false;
            parent = c._root;
            // Local (21, DeckTop, 40) on the starboard side forward of the island. The caller gets
            // _root as parent so a plane set there moves with the ship.
            deck = c._root.TransformPoint(new Vector3(21f, DeckTop, 40f));
            facing = c._root.rotation;
            return true;
        }

        // Her heading, degrees clockwise from north; 0 while none.
        public static float Heading =>
            Instance != null && Instance._root != null
                ? Instance._root.eulerAngles.y : 0f;

        void OnDestroy() { if (Instance == this) Instance = null; }

        void Update()
        {
            // Once built, the ship only shows or hides and steps its lights. SetActive is called
            // only when the state differs, not every frame.
            if (_built)
            {
                // Hidden while the space map is up.
                bool on = !SwingSpace.SpaceMap;
                if (_root.gameObject.activeSelf != on)
                    _root.gameObject.SetActive(on);
                if (on) StepNight();
                return;
            }
            // Until built, tries are spaced a second apart by unscaled time, so pausing or slowing
            // the game does not change the pace.
            if (Time.unscaledTime < _tryAt) return;
            _tryAt = Time.unscaledTime + 1f;
            // Building waits for the shoreline data and an ocean in the scene, because Anchorage
            // asks IsLand and the shore extents. An early return still uses up this second's try.
            if (SwingSpace.SpaceMap || !SwingShoreline.Ready) return;
            if (Object.FindFirstObjectByType<SwingOcean>() == null) return;
            Build();
        }

        // Off the island's far coast, in the first clear water found going
        // outward, lying broadside to the shore; otherwise where she lay before.
        Vector3 Anchorage(out float yaw)
        {
            // Yaw stays 0 for the fallback spots, which lie along the world axes.
            yaw = 0f;
            if (SwingDam.IslandReady && SwingDam.IslandCircle(out var isle, out _))
            {
                // IslandCircle's first output is negated, giving the spot on the opposite side of
                // the origin from it. bow is the unit direction of that spot, or world up when it
                // sits within 1 unit of the origin.
                var ashore = -isle;
                var bow = ashore.sqrMagnitude > 1f ? ashore.normalized : Vector2.up;
                // side is bow turned 90 degrees. The yaw from Atan2(x, y) points the ship's length
                // along side, so she lies broadside to the shore direction.
                var side = new Vector2(bow.y, -bow.x);
                yaw = Mathf.Atan2(side.x, side.y) * Mathf.Rad2Deg;
                // Tries 21 spots, 0 to 2000 out along bow in steps of 100. The first whose whole
                // footprint, laid out along side, is free of land wins.
                for (float r = 0f; r <= 2000f; r += 100f)
                {
                    var at = ashore + bow * r;
                    if (ClearWater(at, side))
                        return new Vector3(at.x, SeaLevel, at.y);
                }
                Debug.LogWarning("[SWING] carrier · no clear water off the far coast: " +
                                 "where she lay before");
                // Reset because the fallback spots are not turned to the island.
                yaw = 0f;
            }
            return AnchorageBefore();
        }

        // No land anywhere on a grid of points along her length and beam.
        static bool ClearWater(Vector2 c, Vector2 bow)
        {
            // tack is the beam direction. The grid is 9 points along the length, ±180 in steps of
            // 45, by 3 across the beam at -45, 0 and 45, giving 27 IsLand checks. Any single land
            // hit rejects the spot.
            var tack = new Vector2(bow.y, -bow.x);
            for (int i = -4; i <= 4; i++)
            for (int j = -1; j <= 1; j++)
            {
                var p = c + bow * (i * 45f) + tack * (j * 45f);
                if (SwingShoreline.IsLand(p.x * U, p.y * U)) return false;
            }
            return true;
        }

        Vector3 AnchorageBefore()
        {
            // A few candidate spots beyond the shore, tried in order.
            float sx = SwingOcean.ShoreX / U;
            // The ocean's shore extents, brought into layout units. The candidates sit 950 or 1400
            // beyond them on different sides.
            float sz = SwingOcean.ShoreZ / U;
            var offAt = new[] {
                new Vector2(sx + 950f, -sz * 0.15f),
                new Vector2(-sx - 950f, sz * 0.1f),
                new Vector2(sx * 0.2f, -sz - 950f),
                new Vector2(sx + 1400f, 0f),
            };
            foreach (var s in offAt)
            {
                bool dry = true;
                // Each candidate is tested on a 3 by 9 grid, 45 apart, stopping at the first land
                // point. Here the 9-point run is along z and the 3-point run along x, since these
                // spots keep yaw 0.
                for (int i = -4; i <= 4 && dry; i++)
                for (int j = -1; j <= 1 && dry; j++)
                    if (SwingShoreline.IsLand((s.x + j * 45f) * U, (s.y + i * 45f) * U)) dry = false;
                if (dry) return new Vector3(s.x, SeaLevel, s.y);
            }
            // When every candidate touches land the first is used anyway, so Build always has a
            // position.
            return new Vector3(offAt[0].x, SeaLevel, offAt[0].y);
        }

        void Build()
        {
            // Set before any building, so Update will not call Build a second time even if this
            // call throws.
            _built = true;
            _root = new GameObject("USS Swing (CVN-77)").transform;
            _root.SetParent(transform, false);
            // Anchorage supplies both position and yaw. Parts added later use local coordinates
            // and inherit this placement.
            _root.SetPositionAndRotation(Anchorage(out float yaw), Quaternion.Euler(0f, yaw, 0f));
            var grey = Lin(0.47f, 0.50f, 0.53f);   // superstructure
            var cardinal = Lin(0.36f, 0.09f, 0.07f);
            var deckCol = Lin(0.20f, 0.21f, 0.22f);
            var markrd = Lin(0.10f, 0.10f, 0.11f); // dark markings
            var markwt = Lin(0.90f, 0.90f, 0.88f);
            var markgr = Lin(0.95f, 0.80f, 0.15f);
            var markrd2 = Lin(0.8f, 0.12f, 0.1f);

            var hullK = new K();
            var deckK = new K();
            var markK = new K();
            var iK = new K();

            // The hull's plan, starboard half from stern to bow, mirrored.
            var halfsec = new List<Vector2>
            {
                new Vector2(0f, -160f), new Vector2(18f, -158f), new Vector2(20.5f, -140f),
                new Vector2(20.5f, 80f), new Vector2(18f, 120f), new Vector2(12f, 145f),
                new Vector2(5f, 160f), new Vector2(0f, 166f),
            };
            var sec = new List<Vector2>(halfsec);
            // Mirrors the starboard points back from the bow, skipping the first and last (both at
            // x = 0) so the stern and bow tips are not doubled. 8 points become a closed 14-point
            // outline, counter-clockwise around the plan.
            for (int i = halfsec.Count - 2; i >= 1; i--) sec.Add(new Vector2(-halfsec[i].x, halfsec[i].y));
            // Two prisms on the same plan: the reddish band from 11 below the waterline to 0, then
            // grey from 0 to 9, the hangar floor height.
            Prism(hullK, sec, -11f, 0f, cardinal, true, true);   // reddish boot stripe
            Prism(hullK, sec, 0f, 9f, grey, false, true);
            var hull = hullK.Make("Carrier_Hull");
            Part("Hull", hull, SwingAircraftBuild.Skin, true);

            var hangarK = new K();
            // Wall height from the hangar floor up to the underside of the deck slab: 19.2 - 0.8 -
            // 9 = 9.4.
            float box0 = DeckTop - 0.8f - HangarFloor;
            // Hangar walls from the hangar floor up to the flight deck,
            // with openings left in them.
            WallRun(hangarK, 20.5f, -140f, 80f, new[] {
                new Vector2(55f, 75f), new Vector2(-65f, -45f), new Vector2(-95f, -75f) },
                grey, box0);
            // Starboard gaps at z 55..75, -65..-45 and -95..-75 leave walls at -140..-95,
            // -75..-65, -45..55 and 75..80. The port wall has one opening, at the stern end.
            WallRun(hangarK, -20.5f, -140f, 80f, new[] { new Vector2(-135f, -115f) }, grey, box0);
            // The bulkheads closing both ends.
            Quad(hangarK,
                new Vector3(-20.5f, 9f, 80f), new Vector3(20.5f, 9f, 80f),
                new Vector3(20.5f, 9f + box0, 80f), new Vector3(-20.5f, 9f + box0, 80f),
                grey, Vector3.forward);
            Quad(hangarK,
                new Vector3(-20.5f, 9f, -140f), new Vector3(20.5f, 9f, -140f),
                new Vector3(20.5f, 9f + box0, -140f), new Vector3(-20.5f, 9f + box0, -140f),
                grey, Vector3.back);
            // lampK is reused for each lamp. Piece builds a mesh from what it holds and clears it,
            // so each lamp gets a one-box mesh.
            var lampK = new K();
            Part("HangarWalls", hangarK.Make("Carrier_HangarWalls"), SwingAircraftBuild.Skin, true);

            // The hangar's overhead lamps, three to a row, each its own
            // breakable piece.
            var lampMat = new Material(SwingAircraftBuild.LampMat) { name = "HangarLamp" };
            lampMat.SetColor("_EmissionColor", new Color(1f, 0.95f, 0.85f) * 3f);
            var lampGroup = Group("HangarLamps");
            var lampAt = new List<Vector3>();
            var lamps = new List<SwingCarGlass>();
            // Rows every 20 from z -130 to 70 give 11 rows of 3, so 33 lamps, each a separate
            // SwingCarGlass marked as a lamp.
            for (float z = -130f; z <= 70f; z += 20f)
                foreach (float x in new[] { -10f, 0f, 10f })
                {
                    var at = new Vector3(x, 18.2f, z);
                    Box(lampK, at, new Vector3(1.6f, 0.1f, 0.5f), Color.white);
                    lampAt.Add(at);
                    var g = Piece(lampGroup, "HangarLamp", lampK, lampMat);
                    g.lamp = true;
                    lamps.Add(g);
                }
            // z = -110, -53 and 4; the next step, 61, is past 60, so there are three point lights.
            // Each remembers its starting intensity as full.
            for (float z = -110f; z <= 60f; z += 57f)
            {
                var lo = new GameObject("HangarLight");
                lo.transform.SetParent(_root, false);
                lo.transform.localPosition = new Vector3(0f, 17.2f, z);
                var l = lo.AddComponent<Light>();
                l.type = LightType.Point;
                l.range = 45f;
                l.intensity = 1.6f;
                l.color = new Color(1f, 0.95f, 0.85f);
                l.shadows = LightShadows.None;
                _hangarLights.Add(new Fixture { light = l, full = l.intensity });
            }
            // Each lamp feeds the nearest light it lies within range of.
            for (int i = 0; i < lampAt.Count; i++)
            {
                // Squared distances are compared with the squared range, so no root is taken. A
                // lamp outside every light's range is added to no fixture; the lamp at z 70, for
                // one, is 66 from the nearest light at z 4.
                int bi = -1;
                float best = float.MaxValue;
                for (int j = 0; j < _hangarLights.Count; j++)
                {
                    var l = _hangarLights[j].light;
                    float d = (l.transform.localPosition - lampAt[i]).sqrMagnitude;
                    if (d < best && d <= l.range * l.range) { best = d; bi = j; }
                }
                if (bi >= 0) _hangarLights[bi].lens.Add(lamps[i]);
            }

            // The flight deck's outline, wider than the hull and angled to port.
            var deck = new List<Vector2>
            {
                new Vector2(28f, -158f), new Vector2(32f, -120f), new Vector2(32f, 100f),
                new Vector2(30f, 120f), new Vector2(22f, 150f), new Vector2(12f, 165f),
                new Vector2(-12f, 165f), new Vector2(-20f, 130f), new Vector2(-38f, 40f),
                new Vector2(-40f, -30f), new Vector2(-36f, -100f), new Vector2(-30f, -158f),
            };
            // Assigned before any DeckStrip or OnDeck call below, so the markings are clipped to
            // this outline. Before this line OnDeck accepts every point.
            _deck = deck;
            // The deck slab is 0.8 thick, with its top face exactly at DeckTop.
            Prism(deckK, deck, DeckTop - 0.8f, DeckTop, deckCol, true, true);
            Part("FlightDeck", deckK.Make("Carrier_FlightDeck"), SwingAircraftBuild.Skin, true);

            // Landing-area markings: dashed centreline, edge lines, and the
            // red and yellow foul lines.
            float markY = DeckTop + 0.02f;
            var across = new Vector2(Axis.y, -Axis.x);
            // Dashes 6 long every 12 along the landing axis, over 230 from Round. DeckStrip drops
            // any dash that does not lie on the deck.
            for (float u = 0f; u < 230f; u += 12f)
                DeckStrip(markK, Round + Axis * u, Round + Axis * (u + 6f), 0.5f, markY, markwt);
            foreach (float sd in new[] { -11.5f, 11.5f })
                DeckStrip(markK, Round + across * sd, Round + across * sd + Axis * 230f, 0.35f, markY, markwt);
            DeckStrip(markK, Round + across * 13.5f, Round + across * 13.5f + Axis * 230f, 0.3f, markY, markrd2);
            DeckStrip(markK, Round + across * 14.2f, Round + across * 14.2f + Axis * 230f, 0.3f, markY, markgr);
            // The arrestor wires with their sheaves.
            foreach (float u in WireAt)
            {
                // Each wire runs ±WireHalf across the landing axis at its WireAt distance, 0.12
                // above the markings, with a yellow sheave box at each end.
                var cable = Round + Axis * u;
                var w0 = new Vector3(cable.x - across.x * WireHalf, markY + 0.12f, cable.y - across.y * WireHalf);
                var w1 = new Vector3(cable.x + across.x * WireHalf, markY + 0.12f, cable.y + across.y * WireHalf);
                Tube(markK, w0, w1, 0.05f, markrd);
                Box(markK, w0 + Vector3.up * 0.1f, new Vector3(0.6f, 0.3f, 0.6f), markgr);
                Box(markK, w1 + Vector3.up * 0.1f, new Vector3(0.6f, 0.3f, 0.6f), markgr);
            }
            // Catapult tracks and, behind each, a raised jet blast deflector.
            foreach (var cs in CatStart)
            {
                // A dark track strip between two yellow rails 1.6 to each side, all CatLen long
                // from the catapult's start.
                DeckStrip(markK, new Vector2(cs.x, cs.z), new Vector2(cs.x, cs.z + CatLen), 0.45f, markY, markrd);
                DeckStrip(markK, new Vector2(cs.x - 1.6f, cs.z), new Vector2(cs.x - 1.6f, cs.z + CatLen), 0.2f, markY, markgr);
                DeckStrip(markK, new Vector2(cs.x + 1.6f, cs.z), new Vector2(cs.x + 1.6f, cs.z + CatLen), 0.2f, markY, markgr);
                // The deflector plate stands 15 behind the catapult start, tilted 55 degrees back
                // about x.
                BoxAt(markK, new Vector3(cs.x, 21.1f, cs.z - 15f), Quaternion.Euler(-55f, 0f, 0f),
                    new Vector3(11f, 4.6f, 0.35f), Lin(0.30f, 0.32f, 0.34f));
            }
            // A yellow line just inside the deck edge.
            for (int i = 0; i < deck.Count; i++)
                Strip(markK, deck[i] * 0.985f, deck[(i + 1) % deck.Count] * 0.985f, 0.25f, markY, markgr);
            Box(markK, new Vector3(-34f, 20.6f, -80f), new Vector3(0.6f, 2.4f, 1.6f), markrd);
            Part("Markings", markK.Make("Carrier_Markings"), SwingAircraftBuild.Skin, false);

            // The island: stepped blocks, the bridge windows' frames, the
            // mast with its yard, and the hull number on its side.
            Box(iK, new Vector3(27f, 26.2f, -18f), new Vector3(8f, 14f, 34f), grey);
            Box(iK, new Vector3(27f, 35.7f, -14f), new Vector3(8.5f, 5f, 24f), grey);
            Box(iK, new Vector3(27f, 40.2f, -12f), new Vector3(9.5f, 4f, 16f), grey);
            Box(iK, new Vector3(22.2f, 40.4f, -12f), new Vector3(0.1f, 1.6f, 15f), markrd);
            Box(iK, new Vector3(27f, 40.4f, -3.95f), new Vector3(9f, 1.6f, 0.1f), markrd);
            Box(iK, new Vector3(22.9f, 31.2f, -14f), new Vector3(0.12f, 5f, 5f), Lin(0.25f, 0.27f, 0.29f));
            Box(iK, new Vector3(27f, 31.2f, -1.1f), new Vector3(5f, 5f, 0.12f), Lin(0.25f, 0.27f, 0.29f));
            Tube(iK, new Vector3(27f, 42.2f, -14f), new Vector3(27f, 61.2f, -14f), 0.5f, Lin(0.3f, 0.3f, 0.32f));
            Box(iK, new Vector3(27f, 55.2f, -14f), new Vector3(6f, 0.4f, 0.4f), Lin(0.3f, 0.3f, 0.32f));
            Box(iK, new Vector3(27f, 51.2f, -14f), new Vector3(0.4f, 2.4f, 5.5f), Lin(0.2f, 0.21f, 0.22f));
            // Two copies 6 apart along z on the island's starboard face form the hull number.
            Digit7(iK, new Vector3(22.85f, 25.2f, -26f));
            Digit7(iK, new Vector3(22.85f, 25.2f, -20f));
            Part("Island", iK.Make("Carrier_Island"), SwingAircraftBuild.Skin, true);

            // Planes on the catapults: one Super Hornet, one Lightning.
            Place(SwingAircraftBuild.Type.SuperHornet, CatStart[0], 0f, 0);
            Place(SwingAircraftBuild.Type.Lightning, CatStart[1], 0f, 1);
            // Parked on deck.
            Place(SwingAircraftBuild.Type.SuperHornet, new Vector3(21f, DeckTop, 88f), -55f, -1);
            Place(SwingAircraftBuild.Type.SuperHornet, new Vector3(21f, DeckTop, 108f), -55f, -1);
            Place(SwingAircraftBuild.Type.SuperHornet, new Vector3(18f, DeckTop, 128f), -55f, -1);
            Place(SwingAircraftBuild.Type.Lightning, new Vector3(20f, DeckTop, -70f), -125f, -1);
            Place(SwingAircraftBuild.Type.Lightning, new Vector3(20f, DeckTop, -92f), -125f, -1);
            // Down in the hangar.
            Place(SwingAircraftBuild.Type.SuperHornet, new Vector3(-8f, 9f, -90f), 90f, -1);
            Place(SwingAircraftBuild.Type.SuperHornet, new Vector3(8f, 9f, -55f), -90f, -1);
            Place(SwingAircraftBuild.Type.Lightning, new Vector3(-8f, 9f, -20f), 90f, -1);
            Place(SwingAircraftBuild.Type.SuperHornet, new Vector3(8f, 9f, 15f), -90f, -1);

            // Lights come after the deck and island because they use _deck, Axis and the island's
            // coordinates. NightLights ends with a StepNight call, so the levels are set on the
            // build frame.
            NightLights();
            Debug.Log($"[SWING] carrier · USS Swing at anchor at " +
                      $"({_root.position.x:0}, {_root.position.z:0}), {_air.Count} aircraft aboard: " +
                      "two on the catapults");
        }

        // A plane set down at a spot on the ship, turned by `yaw`, resting
        // on its wheels; `cat` puts it on that catapult.
        void Place(SwingAircraftBuild.Type type, Vector3 local, float yaw, int cat = -1)
        {
            // Spawned at the ship's origin first, because wheelDrop is known only after the rig
            // exists. It is then moved so its wheels rest at `local`.
            var a = SwingAircraft.Spawn(type, _root, _root.position, _root.rotation, cat);
            float drop = a.rig.wheelDrop;
            var p = _root.TransformPoint(local + Vector3.up * drop);
            var r = _root.rotation * Quaternion.Euler(0f, yaw, 0f);
            a.transform.SetPositionAndRotation(p, r);
            // The placed pose is kept as the plane's home.
            a.SetHome(p, r);
            if (cat >= 0) SetOnCat(a, cat);
            _air.Add(a);
        }

        // Put a plane on catapult `i`, facing along the ship.
        public void SetOnCat(SwingAircraft a, int i)
        {
            // Out-of-range catapult numbers, a null plane or an unbuilt ship make this do nothing.
            if (a == null || i < 0 || i >= CatStart.Length || _root == null) return;
            a.cat = i;
            // Raised by the plane's wheelDrop so it rests on the track. The launch direction is
            // the ship's forward, not the landing axis.
            var p = _root.TransformPoint(CatStart[i] + Vector3.up * a.rig.wheelDrop);
            a.OnCatapult(p, _root.forward, CatLen);
        }

        // Tow a plane to the first catapult no other plane holds; none
        // free, nothing happens.
        public void TowToCat(SwingAircraft a)
        {
            // Scans catapults in order. A catapult counts as held if any live plane other than `a`
            // has that cat number, so re-towing a plane to its own catapult is allowed.
            for (int c = 0; c < CatStart.Length; c++)
            {
                bool taken = false;
                foreach (var o in SwingAircraft.All)
                    if (o != a && o != null && o.cat == c) taken = true;
                if (taken) continue;
                SetOnCat(a, c);
                Debug.Log($"[SWING] carrier · towed to catapult {c + 1}");
                return;
            }
        }

        // Did the tailhook, moving from a to b, cross one of the arrestor
        // wires near deck height and within the wire's span?
        public bool Wire(Vector3 a, Vector3 b)
        {
            // Both points go into ship-local space so the wires can be tested in the deck plan,
            // whatever the ship's heading.
            if (_root == null) return false;
            var la = _root.InverseTransformPoint(a);
            var lb = _root.InverseTransformPoint(b);
            // Only the end point's height is checked: it must lie from 17.7 to 20.8 local, that is
            // 1.5 below to 1.6 above the deck.
            if (lb.y > DeckTop + 1.6f || lb.y < DeckTop - 1.5f) return false;
            var along = new Vector2(Axis.y, -Axis.x);
            foreach (float u in WireAt)
            {
                var cable = Round + Axis * u;
                // fa and fb are signed distances along the landing axis past the wire. A catch
                // needs a forward crossing: a before the wire (fa < 0) and b on or past it (fb >=
                // 0). Motion towards the stern never counts.
                float fa = Vector2.Dot(new Vector2(la.x, la.z) - cable, Axis);
                float fb = Vector2.Dot(new Vector2(lb.x, lb.z) - cable, Axis);
                // The across-axis offset of b must be within WireHalf. For example, b 17 to the
                // side of the wire's middle catches, and 19 does not.
                if (fa < 0f && fb >= 0f &&
                    Mathf.Abs(Vector2.Dot(new Vector2(lb.x, lb.z) - cable, along)) <= WireHalf)
                    return true;
            }
            return false;
        }

        // Lay the water's touch marks along both sides of the hull; skipped
        // when there is no camera or she is too far off to be seen.
        public void LayWaterline()
        {
            var cam = UnityEngine.Camera.main;
            // Skipped before Build, without a main camera, or while the ship is hidden.
            if (!_built || cam == null || !_root.gameObject.activeSelf) return;
            // Squared distance against 1300 squared.
            if ((cam.transform.position - _root.position).sqrMagnitude > 1300f * 1300f)
                return;
            // Stations every 10 from z -155 to 155, 32 of them, each with a touch on both sides:
            // 64 calls per lay.
            for (float s = -155f; s <= 160f; s += 10f)
            {
                // The hull's half-width here, narrowing towards the bow.
                foreach (float side in new[] { -1f, 1f })
                {
                    // Full beam of 20.5 up to z 80, then linear towards 2 at z 165. At s = 125
                    // that is 20.5 - 18.5 * 45/85, about 10.7. The touch is set 1.2 outboard of
                    // that.
                    float wx = s > 80f ? Mathf.Lerp(20.5f, 2f, Mathf.InverseLerp(80f, 165f, s)) : 20.5f;
                    var local = new Vector3(side * (wx + 1.2f), 0.0f, s);
                    var world = _root.TransformPoint(local);
                    float depth = SwingOcean.HeightAt(world.x, world.z);
                    var bow = _root.forward;
                    // The strength rises with the wave height at the point: 0.3 plus 0.35 per unit
                    // of height either way, capped at 1. A height of 1 gives 0.65.
                    SwingBoats.AddTouch(new Vector2(world.x, world.z),
                        new Vector2(bow.x, bow.z), 10f, 1.6f, Mathf.Clamp01(0.3f + Mathf.Abs(depth) * 0.35f),
                        0.04f);
                }
            }
        }

        // Colours here are declared as sRGB and converted once.
        static Color Lin(float r, float g, float b) => new Color(r, g, b, 1f).linear;

        /// <summary>
        /// Adds one mesh as a child of the ship with the given material. A collider that reuses the
        /// same mesh is added only when collide is true, so markings and lamps do not block.
        /// </summary>
        void Part(string name, Mesh mesh, Material mat, bool collide)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            if (collide) go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        // An empty child of the ship to hold a set of pieces.
        Transform Group(string name)
        {
            var g = new GameObject(name).transform;
            g.SetParent(_root, false);
            return g;
        }

        // One fixture's own mesh, built from the shape already in the
        // builder (then cleared: the next fixture shares it).
        SwingCarGlass Piece(Transform group, string name, K k, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(group, false);
            go.AddComponent<MeshFilter>().sharedMesh = k.Make("Carrier_" + name);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            k.Clear();
            return go.AddComponent<SwingCarGlass>();
        }

        // ---------------------------------------------------------------
        // Mesh authoring: vertices with colours and triangles; normals,
        // bounds and tangents are derived when the mesh is made.
        // ---------------------------------------------------------------
        sealed class K
        {
            /// <summary>
            /// Parallel lists: v[i] and c[i] are one vertex's position and colour. t holds index
            /// triples into them.
            /// </summary>
            public readonly List<Vector3> v = new List<Vector3>(4096);
            public readonly List<Color> c = new List<Color>(4096);
            public readonly List<int> t = new List<int>(8192);
            public void Clear() { v.Clear(); c.Clear(); t.Clear(); }

            /// <summary>
            /// Appends one vertex and returns its index for use in t.
            /// </summary>
            public int V(Vector3 p, Color col)
            {
                v.Add(p); c.Add(col);
                return v.Count - 1;
            }

            public Mesh Make(string name)
            {
                var m = new Mesh { name = name };
                // Above 65000 vertices, 16-bit indices may not reach every vertex, so the index
                // format switches to 32-bit first.
                if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(v);
                m.SetColors(c);
                m.SetTriangles(t, 0);
                // Each Quad adds fresh vertices, so faces share no vertices and the recalculated
                // normals come out flat per face.
                m.RecalculateNormals();
                m.RecalculateBounds();
                var n = m.normals;
                var tan = new Vector4[n.Length];
                for (int i = 0; i < n.Length; i++)
                {
                    // The tangent is the normal crossed with world up, or with right when the
                    // normal is within about 8 degrees of vertical, where the cross with up would
                    // nearly vanish. Handedness is fixed at 1.
                    var ref0 = Mathf.Abs(n[i].y) < 0.99f ? Vector3.up : Vector3.right;
                    var tg = Vector3.Cross(n[i], ref0).normalized;
                    tan[i] = new Vector4(tg.x, tg.y, tg.z, 1f);
                }
                m.tangents = tan;
                return m;
            }
        }

        // A triangle wound so that its face points along `outward`;
        // degenerate ones are dropped.
        static void Tri(K k, int a, int b, int c, Vector3 outward)
        {
            // The cross product of two edges gives the face normal from the winding a, b, c. A
            // squared length under 1e-12 marks a zero-area triangle, and nothing is added.
            var d = Vector3.Cross(k.v[b] - k.v[a], k.v[c] - k.v[a]);
            if (d.sqrMagnitude < 1e-12f) return;
            // Winding is flipped when the face would point against `outward`. Callers then never
            // need to order corners, only give a rough outward direction.
            if (Vector3.Dot(d, outward) >= 0f) { k.t.Add(a); k.t.Add(b); k.t.Add(c); }
            else { k.t.Add(a); k.t.Add(c); k.t.Add(b); }
        }

        static void Quad(K k, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color col, Vector3 outward)
        {
            // Two triangles, a-b-c and a-c-d, so the corners must go round the quad in order.
            int ia = k.V(a, col), ib = k.V(b, col), ic = k.V(c, col), id = k.V(d, col);
            Tri(k, ia, ib, ic, outward);
            Tri(k, ia, ic, id, outward);
        }

        // A prism: a closed section extruded in Y; cap flags seal the ends.
        static void Prism(K k, List<Vector2> o, float y0, float y1, Color col, bool bottom, bool top)
        {
            // The centroid of the outline points serves as the reference for each side's outward
            // direction and as the apex of both cap fans.
            var ctr = Vector2.zero;
            foreach (var q in o) ctr += q;
            ctr /= o.Count;
            for (int i = 0; i < o.Count; i++)
            {
                var a = o[i]; var b = o[(i + 1) % o.Count];
                // Each side faces away from the centroid at its midpoint. This holds for the hull
                // and deck plans used here, whose centroids lie inside them.
                var mid = (a + b) * 0.5f; var out2 = mid - ctr;
                Quad(k,
                    new Vector3(a.x, y0, a.y), new Vector3(b.x, y0, b.y),
                    new Vector3(b.x, y1, b.y), new Vector3(a.x, y1, a.y),
                    col, new Vector3(out2.x, 0f, out2.y));
            }
            if (top)
            {
                // Caps get their own copies of the outline vertices, so their flat normals do not
                // blend with the sides.
                int cc = k.V(new Vector3(ctr.x, y1, ctr.y), col);
                int b0 = k.v.Count;
                foreach (var q in o) k.V(new Vector3(q.x, y1, q.y), col);
                int n = o.Count;
                for (int i = 0; i < n; i++) Tri(k, cc, b0 + i, b0 + (i + 1) % n, Vector3.up);
            }
            if (bottom)
            {
                int cc = k.V(new Vector3(ctr.x, y0, ctr.y), col);
                int b0 = k.v.Count;
                foreach (var q in o) k.V(new Vector3(q.x, y0, q.y), col);
                int n = o.Count;
                for (int i = 0; i < n; i++) Tri(k, cc, b0 + i, b0 + (i + 1) % n, Vector3.down);
            }
        }

        // A wall along one side at x from z0 to z1, standing h high on the
        // hangar floor, left open across each of the gaps.
        static void WallRun(K k, float x, float z0, float z1, Vector2[] gaps, Color col, float h)
        {
            // Gap ends become cut points between z0 and z1. After sorting, each pair of
            // neighbouring cuts is one candidate wall segment.
            var cuts = new List<float> { z0 };
            foreach (var gp in gaps) { cuts.Add(gp.x); cuts.Add(gp.y); }
            cuts.Add(z1);
            cuts.Sort();
            for (int i = 0; i + 1 < cuts.Count; i++)
            {
                float a = cuts[i], b = cuts[i + 1];
                bool open = false;
                // A segment is open when it lies within a gap, allowing 0.01 of slack. Slivers
                // under 0.1 long are also left out.
                foreach (var gp in gaps) if (a >= gp.x - 0.01f && b <= gp.y + 0.01f) open = true;
                if (!open && b - a >= 0.1f)
                    Box(k, new Vector3(x, 9f + h * 0.5f, (a + b) * 0.5f),
                        new Vector3(0.6f, h, b - a), col);
            }
        }

        static void Box(K k, Vector3 c, Vector3 s, Color col) => BoxAt(k, c, Quaternion.identity, s, col);

        static void BoxAt(K k, Vector3 c, Quaternion r, Vector3 s, Color col)
        {
            // The box is built from its half-extents. P maps a unit-cube corner through the
            // rotation r and then the centre c, and each face's outward hint is rotated the same
            // way.
            var h = s * 0.5f;
            Vector3 P(float x, float y, float z) => c + r * new Vector3(x * h.x, y * h.y, z * h.z);
            Quad(k, P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), col, r * Vector3.forward);
            Quad(k, P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), col, r * Vector3.back);
            Quad(k, P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), col, r * Vector3.right);
            Quad(k, P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), col, r * Vector3.left);
            Quad(k, P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), col, r * Vector3.up);
            Quad(k, P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), col, r * Vector3.down);
        }

        // Inside the flight deck's outline and at least `margin` from its
        // edge; true while no deck has been built.
        static bool OnDeck(Vector2 p, float margin)
        {
            // With no outline yet every point passes, so drawing before Build sets _deck is not
            // clipped.
            if (_deck == null) return true;
            int n = _deck.Count;
            bool inside = false;
            // Even-odd ray test: each edge that straddles p's z and lies to its +x side flips
            // `inside`.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = _deck[i];
                var b = _deck[j];
                if ((a.y > p.y) != (b.y > p.y) &&
                    p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            if (!inside) return false;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                var a = _deck[j];
                var ab = _deck[i] - a;
                // Projects p onto each edge, clamped to the segment. Edges of zero length are
                // guarded by the 1e-6 floor. Any point closer than margin rejects p.
                float s = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                if ((a + ab * s - p).sqrMagnitude < margin * margin) return false;
            }
            return true;
        }

        // A painted strip from a to b, drawn only over the parts that lie
        // on the deck.
        static void DeckStrip(K k, Vector2 a, Vector2 b, float w, float y, Color col)
        {
            if (Vector2.Distance(a, b) < 0.001f) return;
            // Samples at most 0.5 apart along a to b. A length of 6 gives 12 steps and 13 samples.
            int bits = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / 0.5f));
            // The clearance is half the width plus 0.3, so the painted strip stays off the deck's
            // edge.
            float m = w * 0.5f + 0.3f;
            int run = -1;
            for (int i = 0; i <= bits; i++)
            {
                bool ok = OnDeck(Vector2.Lerp(a, b, i / (float)bits), m);
                // run holds the first sample of the current stretch of on-deck samples. When a
                // stretch ends, or at the last sample, it becomes one Strip from its first to its
                // last on-deck sample.
                if (ok && run < 0) run = i;
                if (!ok || i == bits)
                {
                    if (run >= 0)
                    {
                        int end = ok ? i : i - 1;
                        // Stretches of a single sample are dropped, as they would have no length.
                        if (end > run)
                            Strip(k, Vector2.Lerp(a, b, run / (float)bits),
                                  Vector2.Lerp(a, b, end / (float)bits), w, y, col);
                        run = -1;
                    }
                }
            }
        }

        void Lamps(string name, List<Vector3> at, Color c, float size, float day, float night,
            bool flares = true, List<SwingCarGlass> lensOut = null, List<Renderer> flareOut = null)
        {
            // No lamps means no LampSet, so no empty entry reaches StepNight.
            if (at.Count == 0) return;
            var set = new LampSet { c = c, day = day, night = night };
            var sh = Shader.Find("Swing/Emissive");
            // Without the emissive shader no lens meshes are built. The set is still added with a
            // null lens, and StepNight skips it.
            if (sh != null)
            {
                var bulbs = new K();
                set.lens = new Material(sh) { name = name };
                if (flares)
                {
                    set.lens.SetFloat("_FarFade", 1f);
                    set.lens.SetFloat("_FarSize", size);
                }
                if (lensOut == null)
                {
                    // Without lensOut all lamps in the set share one combined mesh and cannot be
                    // broken one at a time.
                    foreach (var p in at) Box(bulbs, p, Vector3.one * size, c);
                    Part(name, bulbs.Make("Carrier_" + name), set.lens, false);
                }
                else
                {
                    // One mesh each, so every lamp can be broken on its own.
                    var group = Group(name);
                    foreach (var p in at)
                    {
                        Box(bulbs, p, Vector3.one * size, c);
                        var g = Piece(group, name, bulbs, set.lens);
                        g.lamp = true;
                        lensOut.Add(g);
                    }
                }
            }
            // Flares need both flares set and the far-lamp shader found. Otherwise set.flare stays
            // null.
            var su = flares ? Shader.Find("Swing/LampFar") : null;
            if (su != null)
            {
                set.flare = new Material(su) { name = name + " flare" };
                set.flare.SetFloat("_Flare", 1f);
                set.flare.SetColor("_Color", c);
                set.flare.SetFloat("_BulbSize", size);
                set.flare.SetFloat("_FlarePixels", 3.5f);
                // With flareOut, one flare renderer per lamp so each can be
                // switched off on its own.
                if (flareOut == null)
                    Flares(name, at, set.flare);
                else
                    for (int i = 0; i < at.Count; i++)
                        flareOut.Add(Flares(name, at.GetRange(i, 1), set.flare));
            }
            // Added last, whatever was built, so every call to Lamps with lamps present gives one
            // entry.
            _lampSets.Add(set);
        }

        // The far-field half as one billboarded quad per lamp.
        Renderer Flares(string name, List<Vector3> at, Material mat)
        {
            // Each lamp gets four vertices all at its own position, told apart only by their UV
            // corners (0,0), (1,0), (1,1), (0,1), making two triangles per lamp.
            var vs = new List<Vector3>(at.Count * 4);
            var uv = new List<Vector2>(at.Count * 4);
            var t = new List<int>(at.Count * 6);
            foreach (var p in at)
            {
                int i = vs.Count;
                vs.Add(p); vs.Add(p); vs.Add(p); vs.Add(p);
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(1, 0));
                uv.Add(new Vector2(1, 1)); uv.Add(new Vector2(0, 1));
                t.Add(i); t.Add(i + 1); t.Add(i + 2);
                t.Add(i); t.Add(i + 2); t.Add(i + 3);
            }
            var m = new Mesh { name = "Carrier_" + name + "Flares" };
            m.SetVertices(vs);
            m.SetUVs(0, uv);
            m.SetTriangles(t, 0);
            m.RecalculateBounds();
            // Bounds from the coincident vertices are only as big as the lamp layout, so they are
            // widened by 20 to keep the renderer from being culled while a flare is still visible.
            var b2 = m.bounds; b2.Expand(20f); m.bounds = b2; // corners lie off the bulbs
            var go = new GameObject(name + " flares");
            go.transform.SetParent(_root, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return r;
        }

        void NightLights()
        {
            var skin = SwingAircraftBuild.Skin;
            var b = new K();
            var fitting = Lin(0.14f, 0.15f, 0.16f);

            // ---- flight deck: edge lights every 12 ft around the outline --
            const float deckLit = 19.26f;
            var blue = new List<Vector3>();
            int n = _deck.Count;
            // fill is the distance into the current edge where the next lamp goes. It carries over
            // between edges, so the spacing stays 12 around corners. With a first edge of 40,
            // lamps fall at 6, 18 and 30, and fill ends at 42 - 40 = 2 on the next edge.
            float fill = 6f;
            for (int i = 0; i < n; i++)
            {
                var a = _deck[i];
                var ab = _deck[(i + 1) % n] - a;
                float len = ab.magnitude;
                if (len < 0.01f) continue;
                var dir = ab / len;
                // right is the edge direction turned 90 degrees. The lamps sit 0.5 to that side of
                // the outline.
                var right = new Vector2(-dir.y, dir.x);
                for (; fill < len; fill += 12f)
                {
                    var p = a + dir * fill + right * 0.5f;
                    blue.Add(new Vector3(p.x, deckLit, p.y));
                }
                fill -= len;
            }
            Lamps("DeckEdgeLights", blue, new Color(0.25f, 0.45f, 1f), 0.22f, 0.25f, 4f,
                flares: true);
            // Centreline lights, and edge lights along the landing area.
            var right2 = new Vector2(Axis.y, -Axis.x);
            var centre = new List<Vector3>();
            var edge = new List<Vector3>();
            // One lamp every 7.5 along the landing axis from 4 to 236, kept only where OnDeck
            // finds it at least 0.8 inside the outline.
            for (float u = 4f; u < 236f; u += 7.5f)
            {
                var p = Round + Axis * u;
                if (!OnDeck(p, 0.8f)) continue;
                centre.Add(new Vector3(p.x, deckLit, p.y));
            }
            foreach (float sd in new[] { -12.2f, 12.2f })
                for (float u = 2f; u < 236f; u += 15f)
                {
                    var p = Round + right2 * sd + Axis * u;
                    if (!OnDeck(p, 0.8f)) continue;
                    edge.Add(new Vector3(p.x, deckLit, p.y));
                }
            Lamps("CentrelineLights", centre, new Color(1f, 0.97f, 0.9f), 0.22f, 0.25f, 4f);
            Lamps("LandingEdgeLights", edge, new Color(0.95f, 0.95f, 1f), 0.2f, 0.20f, 3f);

            // A pole at the stern on the landing axis, with a vertical drop
            // line of amber lights down it.
            float otMag = (-158f - Round.y) / Axis.y;
            var otPos = Round + Axis * otMag;
            // The pole runs from the hangar floor at 9 up to the deck slab's underside at 18.4.
            Box(b, new Vector3(otPos.x, (HangarFloor + DeckTop - 0.8f) * 0.5f, -158.25f),
                new Vector3(0.3f, DeckTop - 0.8f - HangarFloor, 0.3f), fitting);
            var otRow = new List<Vector3>();
            // 11 amber lamps 0.72 apart, from 1.4 below deck level downward, so the lowest is at
            // 17.8 - 7.2 = 10.6.
            for (int i = 0; i < 11; i++)
                otRow.Add(new Vector3(otPos.x, (DeckTop - 1.4f) - i * 0.72f, -158.45f));
            Lamps("DropLine", otRow, new Color(1f, 0.55f, 0.12f), 0.24f, 0.20f, 4.5f);
            // The landing mirror's bar with its green datum lights.
            Box(b, new Vector3(-34f, 20.6f, -80.9f), new Vector3(5.2f, 0.26f, 0.2f), fitting);
            var swingRow = new List<Vector3>();
            // Three green lamps on each side of the mirror bar's middle at x -34, leaving a gap
            // between -35.3 and -32.7 around the ball.
            foreach (float p in new[] { -36.3f, -35.8f, -35.3f, -32.7f, -32.2f, -31.7f })
                swingRow.Add(new Vector3(p, 20.6f, -81.05f));
            Lamps("MirrorDatum", swingRow, new Color(0.15f, 1f, 0.3f), 0.20f, 0.4f, 4.5f);
            // The orange ball above the bar.
            Lamps("MirrorBall",
                new List<Vector3> { new Vector3(-34f, 20.95f, -80.85f) },
                new Color(1f, 0.62f, 0.1f), 0.36f, 0.6f, 6f);

            // Masthead, red mast light, and anchor lights fore and aft.
            Lamps("MastRed", new List<Vector3> { new Vector3(27f, 61.2f + 0.4f, -14.0f) },
                new Color(1f, 0.08f, 0.06f), 0.4f, 0.5f, 5.0f);
            Lamps("Masthead", new List<Vector3> { new Vector3(27f, 55.7f, -13.6f) },
                new Color(1f, 0.98f, 0.92f), 0.35f, 0.3f, 4f);
            Box(b, new Vector3(0f, 20.7f, 163f), new Vector3(0.12f, 3f, 0.12f), fitting); // mast
            Box(b, new Vector3(26f, DeckTop + 0.6f, -155f), new Vector3(0.12f, 1.2f, 0.12f), fitting); // stub
            Lamps("AnchorLights", new List<Vector3> { new Vector3(0f, 22.35f, 163f),
                new Vector3(26f, DeckTop + 1.35f, -155f) }, new Color(1f, 0.97f, 0.9f), 0.32f, 0.2f, 4f);

            // ---- island windows: lit up after dark ---------------------
            // Each pane is its own piece sharing one emissive material.
            var sh = Shader.Find("Swing/Emissive");
            // Without the emissive shader the panes are still boxed into `bridge` but thrown away
            // by Clear, so nothing is drawn and no LampSet is added.
            Material winMat = sh != null ? new Material(sh) { name = "IslandWindows" } : null;
            var panes = winMat != null ? Group("IslandWindows") : null;
            // A fixed seed gives the same window pattern on every build.
            var rng = new System.Random(77);
            var bridge = new K();
            void Pane(Vector3 mid, Vector3 size)
            {
                Box(bridge, mid, size, Color.white);
                if (panes != null) Piece(panes, "IslandWindow", bridge, winMat);
                else bridge.Clear();
            }
            // The bridge windows, side and back.
            Pane(new Vector3(22.12f, 40.4f, -12.0f), new Vector3(0.04f, 1.4f, 14.6f));
            Pane(new Vector3(27f, 40.4f, -3.87f), new Vector3(8.6f, 1.4f, 0.04f));
            // Scattered lit windows down the island's side.
            for (int row = 0; row < 4; row++)
                for (float wz = -33f; wz <= -4f; wz += 2.9f)
                {
                    float yy = 3.5f + row * 3f;
                    // Not over the hull number or the side panel.
                    bool blocked = (wz > -28.5f && wz < -17.5f && yy > 3f && yy < 9.2f)
                                || (wz > -17f && wz < -11f && yy > 9f);
                    // A random number is drawn for every spot, blocked or not, so the pattern at
                    // each spot does not depend on the blocking rules.
                    if (rng.NextDouble() < 0.45 && !blocked)
                        Pane(new Vector3(22.95f, DeckTop + yy, wz), new Vector3(0.04f, 0.7f, 1.2f));
                }
            if (winMat != null)
                _lampSets.Add(new LampSet { lens = winMat,
                    c = new Color(1f, 0.86f, 0.62f), day = 0.03f, night = 2.6f });

            // Floodlights on the island, aimed down across the deck.
            var fl = new[] {
                new Vector3(22.7f, 32.4f, -30f), new Vector3(22.45f, 36.2f, -8f),
                new Vector3(25f, 38.6f, -3.7f) };
            var at = new[] {
                new Vector3(-6f, DeckTop, -55f), new Vector3(-8f, DeckTop, 22f),
                new Vector3(-4f, DeckTop, 85f) };
            var swings = new List<Vector3>();
            // Each floodlight starts disabled at zero intensity, pointed from its island mount at
            // a deck spot. StepNight decides when it comes on.
            for (int i = 0; i < fl.Length; i++)
            {
                swings.Add(fl[i]);
                var lo = new GameObject("Floodlight");
                lo.transform.SetParent(_root, false);
                lo.transform.localPosition = fl[i];
                lo.transform.localRotation = Quaternion.LookRotation(at[i] - fl[i], Vector3.up);
                var l = lo.AddComponent<Light>();
                l.type = LightType.Spot;
                l.spotAngle = 105f;
                l.range = 120f;
                l.intensity = 0f;
                l.color = new Color(1f, 0.74f, 0.42f);
                l.shadows = LightShadows.None;
                l.enabled = false;
                _floods.Add(l);
            }
            // lensOut and flareOut give one breakable lens and one flare per floodlight, appended
            // in the same order as _floods, which StepNight relies on.
            Lamps("FloodFixtures", swings, new Color(1f, 0.8f, 0.5f), 0.55f, 0.3f, 5f,
                flares: true, lensOut: _floodLens, flareOut: _floodFlare);
            Part("LightFittings", b.Make("Carrier_LightFittings"), skin, false);

            StepNight();
        }

        void StepNight()
        {
            float night = SwingTimeOfDay.LampNight;
            // Lamp brightness follows the time of day, updated when it changes.
            bool changed = Mathf.Abs(night - _nightWas) > 0.004f;
            if (changed)
            {
                _nightWas = night;
                foreach (var s in _lampSets)
                {
                    // Each set's lens brightness is lerped from its own day level to its night
                    // level. Flare intensity uses one curve for all sets, 0.15 to 1.6.
                    float level = Mathf.Lerp(s.day, s.night, night);
                    if (s.lens != null) s.lens.SetColor("_Color", s.c * level);
                    if (s.flare != null)
                        s.flare.SetFloat("_Intensity", Mathf.Lerp(0.15f, 1.6f, night));
                }
            }
            // Floodlights: on after dusk while the camera is near, off once
            // their fixture is broken (its flare goes with it).
            var cam = UnityEngine.Camera.main;
            // Floodlights run only with the main camera within 1200 of the ship's origin, compared
            // as squared distances.
            bool near = cam != null && (cam.transform.position - _root.position).sqrMagnitude < 1200f * 1200f;
            // Zero until night passes 0.25, then linear to full at 0.7. At night 0.5, on is 0.556
            // and the intensity is 2.4 * 0.556, about 1.33.
            float on = Mathf.Clamp01((night - 0.25f) / 0.45f);
            for (int i = 0; i < _floods.Count; i++)
            {
                var l = _floods[i];
                if (l == null) continue;
                // Floodlight i is broken when lens i exists and reports Broken. A missing entry
                // counts as intact.
                bool broken = i < _floodLens.Count && _floodLens[i] != null && _floodLens[i].Broken;
                bool live = near && on > 0.01f && !broken;
                if (l.enabled != live) l.enabled = live;
                if (live) l.intensity = 2.4f * on;
                // The flare's enabled flag is written only when it matches broken, that is when it
                // is out of step, so a broken fixture's flare goes dark and an intact one shows.
                if (i < _floodFlare.Count && _floodFlare[i] != null
                    && _floodFlare[i].enabled == broken)
                    _floodFlare[i].enabled = !broken;
            }
            // Hangar lights are stepped every frame, whether or not the night level changed, since
            // breaking a lamp does not change the night level.
            StepHangarLights();
        }

        // Each hangar light dims in proportion to its unbroken lamps, and
        // goes out when none are left.
        void StepHangarLights()
        {
            for (int i = 0; i < _hangarLights.Count; i++)
            {
                var f = _hangarLights[i];
                // Lights that no lamp feeds are never touched, so they keep their built intensity.
                if (f.light == null || f.lens.Count == 0) continue;
                int lit = 0;
                for (int j = 0; j < f.lens.Count; j++)
                    if (f.lens[j] != null && !f.lens[j].Broken) lit++;
                // Only a change in the intact count rewrites the light. With 12 lamps of which 3
                // are broken, intensity becomes 1.6 * 9 / 12 = 1.2.
                if (lit == f.lit) continue;
                f.lit = lit;
                f.light.intensity = f.full * lit / f.lens.Count;
                f.light.enabled = lit > 0;
            }
        }

        static void Strip(K k, Vector2 a, Vector2 b, float w, float y, Color col)
        {
            // Strips shorter than 0.01 are skipped, since their perpendicular could not be
            // normalised.
            var d = b - a;
            if (d.sqrMagnitude < 0.0001f) return;
            // perp is the strip direction turned 90 degrees and scaled to half the width. The four
            // corners lie flat at height y and face up.
            var perp = new Vector2(-d.y, d.x).normalized * (w * 0.5f);
            Quad(k,
                new Vector3(a.x - perp.x, y, a.y - perp.y), new Vector3(a.x + perp.x, y, a.y + perp.y),
                new Vector3(b.x + perp.x, y, b.y + perp.y), new Vector3(b.x - perp.x, y, b.y - perp.y),
                col, Vector3.up);
        }

        // A cylinder of the given radius along a→b (mast, wires).
        static void Tube(K k, Vector3 a, Vector3 b, float r, Color col)
        {
            var dir = (b - a).normalized;
            // u and v are two unit vectors at right angles to the tube. World up is the reference
            // unless the tube is near vertical, where world right is used.
            var refAxis = Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right;
            var u = Vector3.Cross(dir, refAxis).normalized;
            var v = Vector3.Cross(dir, u);
            // Eight flat sides with no end caps. Each side's outward hint is the sum of its two
            // rim directions, which points through the middle of that side.
            const int segs = 8;
            for (int i = 0; i < segs; i++)
            {
                float a0 = i * Mathf.PI * 2f / segs, a1 = (i + 1) * Mathf.PI * 2f / segs;
                var p0 = u * Mathf.Cos(a0) + v * Mathf.Sin(a0);
                var p1 = u * Mathf.Cos(a1) + v * Mathf.Sin(a1);
                Quad(k, a + p0 * r, a + p1 * r, b + p1 * r, b + p0 * r, col, p0 + p1);
            }
        }

        // A painted figure 7 on the island's side: a top bar and a slanted stem.
        static void Digit7(K k, Vector3 at)
        {
            var chalk = Lin(0.92f, 0.92f, 0.9f);
            // A horizontal bar 1.8 above `at`, then a stem tilted 28 degrees about x, set 0.3 back
            // and 0.2 down. Both are 0.05 thick so they lie flat on the island's face.
            Box(k, at + new Vector3(0f, 1.8f, 0f), new Vector3(0.05f, 0.5f, 2.6f), chalk);
            BoxAt(k, at + new Vector3(0f, -0.2f, -0.3f), Quaternion.Euler(-28f, 0f, 0f),
                new Vector3(0.05f, 3.6f, 0.55f), chalk);
        }
    }
}
