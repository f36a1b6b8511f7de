/*
 * Builds and runs a reptile house inside the zoo: six terrariums and a glass-walled crocodile pit,
 * with their lamps and colliders, then spawns and animates three snakes, three lizards and one
 * crocodile. A single persistent component boots itself after scene load. Each Update it rebuilds
 * the props whenever SwingZooLand's root changes, tears them down when the zoo is gone, and marks
 * the animals loose or caught from the house's released state. While he is within WakeR of the
 * house, it switches the lamps by distance and spawns missing animals every half second where
 * their bounds are unseen. Unless a replay is playing, it also steps each animal's state machine.
 * Tanks are a back point plus two level unit axes, and every position inside them goes through
 * Tank.W and Tank.Local, so props, goals and ground queries share one frame. The gore bodies
 * report hurt, death, limpness and removal through callbacks that set the flags the steppers read.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The reptile house: three terrariums of snakes, three of lizards, and a crocodile pit.
    ///
    /// The tanks, their glass and their heat lamps are built with the zoo. An animal is only made
    /// where its glass can't be seen, and everything sleeps while he is far from the house.
    ///
    /// The diamondback rattles at a face on the glass, and any snake that is watched long enough
    /// strikes at it. The crocodile lunges at the glass, and rolls in the water when a blow would
    /// kill it. All of them are hurt and killed on the gore system.
    /// </summary>
    public sealed class SwingZooReptiles : MonoBehaviour
    {
        /// <summary>
        /// Scale that turns this house's plan-and-height values into the units
        /// SwingCityBoxes.AddFloor takes; each tank floor's centre, size and heights are multiplied
        /// by it there and nowhere else.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Update compares his distance from the house's middle, plan point (72, -52) at height 1,
        /// against this radius; beyond it nothing is lit, spawned or stepped.
        /// </summary>
        const float WakeR = 240f;      // the hook fires for the whole house; keep the ticking near
        /// <summary>
        /// World height of every tank floor: SnakeGround returns it, Tank.Ground raises it over the
        /// rock, and animal goals inside a tank are placed at it.
        /// </summary>
        const float FloorY = 0.92f;
        /// <summary>
        /// Inward size of each tank from back wall to glass, used for the cabinet, for the
        /// footprint tests in SnakeGround, LizardGround and KeepIn, and as the depth of a tank's
        /// front in Front.
        /// </summary>
        const float Depth = 0.9f;
        /// <summary>
        /// Pond semi-axis along plan x in PoolE; it is also passed as the heat lamps' range and as
        /// the snakes' front distance in Tank.Front.
        /// </summary>
        const float PoolRU = 2.4f;
        /// <summary>
        /// Pond semi-axis along plan y in PoolE; BuildTanks also uses it as the height of each
        /// tank's spawn bounds.
        /// </summary>
        const float PoolRV = 1.6f;
        /// <summary>
        /// Water surface height handed to the crocodile's rig and to its body's WaterAt.
        /// </summary>
        const float PoolY = 0.46f;
        /// <summary>
        /// Dry floor height of the crocodile pit; the same 0.4 is also passed in sound, noise,
        /// timer and night-dimming calls elsewhere, so changing it changes those as well.
        /// </summary>
        const float PitY = 0.4f;
        /// <summary>
        /// How far ahead of the crocodile rig's position its snout is taken to be, both when
        /// KeepCroc holds it off the glass and when Lunge sets where the charge stops.
        /// </summary>
        const float SnoutAhead = 1.465f;

        /// <summary>
        /// The one instance Boot makes; Fresh nulls it at subsystem registration so a play session
        /// without a domain reload still boots a new one.
        /// </summary>
        static SwingZooReptiles _it;
        /// <summary>
        /// Tanks in build order: indices 0 to 2 hold the snakes and 3 to 5 the lizards, which is
        /// how Spawn picks them.
        /// </summary>
        readonly List<Tank> _tanks = new List<Tank>(6);
        /// <summary>
        /// Every heat lamp, the six tank spots first and then the two over the pit, so Lamps and
        /// Sleep can switch them together.
        /// </summary>
        readonly List<Light> _lights = new List<Light>(10);
        /// <summary>
        /// Materials by name, so each colour is made once per component and reused when the house
        /// is rebuilt.
        /// </summary>
        readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();
        readonly List<Snake> _snakes = new List<Snake>(3);
        readonly List<Lizard> _lizards = new List<Lizard>(3);
        /// <summary>
        /// Grows with every animal made and is never reset, so a replacement animal gets a new seed
        /// and so a different random stream.
        /// </summary>
        int _seedBase = 1;

        /// <summary>
        /// The zoo root the current props were built under; Update rebuilds when SwingZooLand.Root
        /// is a different object and tears down when it is gone.
        /// </summary>
        Transform _builtFor;
        Transform _props;
        Transform _glass;
        Croc _croc;
        Transform _animals;
        /// <summary>
        /// Unscaled time of the next Spawn pass.
        /// </summary>
        float _spawnAt;
        /// <summary>
        /// Whether Update ran the in-range branch last frame, so Sleep runs once when he leaves
        /// rather than every frame.
        /// </summary>
        bool _awake;
        /// <summary>
        /// Whether the animals were last marked loose, so Mark makes one catching pass after the
        /// house shuts and then stops.
        /// </summary>
        bool _marked;

        /// <summary>
        /// Runs before any scene loads and clears the static instance, since static fields survive
        /// when the domain is not reloaded between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        /// <summary>
        /// Runs after the first scene loads and makes a persistent object to host the component,
        /// unless one already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingZooReptiles");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingZooReptiles>();
        }

        static void Log(string s) { Debug.Log("[SWING] zoo reptiles · " + s); }

        /// <summary>
        /// Passed to each rig's MakeBody; true only while neither cutscene is playing.
        /// </summary>
        static readonly Func<bool> NotInAFilm = () => !SwingCutscene.Playing && !SwingIntroCutscene.Playing;

        /// <summary>
        /// Maps a plan point (u, v) and a world height y to a world position through
        /// SwingZooPlan.W; all fixed positions in this house are written in plan units.
        /// </summary>
        static Vector3 F(float u, float y, float v) { return SwingZooPlan.W(u, y, v); }

        /// <summary>
        /// Returns the cached material for a name; colour and gloss only take effect the first time
        /// that name is asked for.
        /// </summary>
        Material M(string name, Color c, float gloss = 0.20f)
        {
            if (!_mats.TryGetValue(name, out var m)) _mats[name] = m = SwingLairKit.Std("Reptiles " + name, c, gloss);
            return m;
        }

        /// <summary>
        /// Creates one mesh object under _props, or under parent when given, at a world pose and
        /// scale; shadows are turned off for glass, glowing faces and water.
        /// </summary>
        Transform Prim(Mesh mesh, Material m, Vector3 at, Vector3 scale, Quaternion q,
                       Transform parent = null, bool shadows = true)
        {
            var g = new GameObject(mesh != null ? mesh.name : "Prop", typeof(MeshFilter), typeof(MeshRenderer));
            // Parenting keeps the world pose and the pose is set right after, so the parent's
            // transform never shifts the prop.
            g.transform.SetParent(parent != null ? parent : _props, true);
            g.transform.SetPositionAndRotation(at, q);
            g.transform.localScale = scale;
            g.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = g.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            if (!shadows) mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return g.transform;
        }

        /// <summary>
        /// Adds an invisible box collider for a tank part or a pane; panes go on layer 2, Unity's
        /// built-in Ignore Raycast layer, so raycasts pass the glass while bodies still hit it.
        /// </summary>
        void Solid(Vector3 at, Vector3 size, Quaternion q, bool seeThrough)
        {
            var g = new GameObject(seeThrough ? "Terrarium glass (solid)" : "Terrarium (solid)");
            g.transform.SetParent(_props, true);
            g.transform.SetPositionAndRotation(at, q);
            g.AddComponent<BoxCollider>().size = size;
            if (seeThrough) g.layer = 2;
        }

        // ------------------------------------------------------------------ the terrariums

        Tank AddTank(string n, Vector3 back, Vector3 along, Vector3 inward, float halfW, bool sand,
                     float rockA, float lampA, float rockScale, bool slate = false)
        {
            // Sizes are in the tank's own axes: a along its width, d inward from the back wall.
            // Slate picks a flat rock: the python's rockScale 1.6 gives rockRA 0.544, rockRD 0.32,
            // rockH 0.022 and rockD 0.30, while the monitor's non-slate 1.5 gives rockH 0.165 and
            // rockD 0.42.
            var t = new Tank
            {
                name = n, back = back, along = along, inward = inward, halfW = halfW, sand = sand,
                rockA = rockA, rockD = slate ? 0.30f : 0.42f, lampA = lampA,
                rockRA = 0.34f * rockScale, rockRD = (slate ? 0.20f : 0.26f) * rockScale,
                rockH = slate ? 0.022f : 0.11f * rockScale,
            };
            // Order of adding sets each tank's index for Spawn.
            _tanks.Add(t);
            return t;
        }

        /// <summary>
        /// Lays out the six tanks and builds their cabinets, frames, glass, rocks, branches,
        /// dishes, lamps and walkable floors, then the pit's two lamps and four glass walls, and
        /// merges the static props last.
        /// </summary>
        void BuildTanks()
        {
            // Clearing first keeps a rebuild from doubling the list.
            _tanks.Clear();
            var r = SwingZooPlan.Reptiles;
            // Back walls of the west and east tanks, inset 0.45 from the house's plan edges.
            float x0 = r.xMin + 0.45f, x1 = r.xMax - 0.45f;
            float zSouth = r.yMin + 0.45f;                        // the python's long tank on the south wall

            // python, mamba, diamondback: back wall on the west, or the south for the python.
            // monitor, iguana, dragon: back wall on the east.
            AddTank("python", F(62f, FloorY, zSouth), Vector3.right, Vector3.forward, 3.5f, false,
                1.6f, 1.6f, 1.6f, true);
            // The mamba runs along world forward with its glass facing east; the three east tanks
            // below use the mirrored axes, back and left.
            AddTank("mamba", F(x0, FloorY, -54f), Vector3.forward, Vector3.right, 1.5f, false,
                -0.6f, -0.6f, 0.9f, true);
            AddTank("diamondback", F(x0, FloorY, -46f), Vector3.forward, Vector3.right, 1.5f, true,
                0.5f, 0.5f, 0.9f, true);
            AddTank("monitor", F(x1, FloorY, -60f), Vector3.back, Vector3.left, 3.5f, false,
                -1.4f, -1.4f, 1.5f);
            AddTank("iguana", F(x1, FloorY, -50f), Vector3.back, Vector3.left, 1.5f, false,
                0.4f, 0.4f, 1f);
            AddTank("dragon", F(x1, FloorY, -42f), Vector3.back, Vector3.left, 1.5f, true,
                -0.3f, -0.3f, 0.75f);

            var cube = SwingPrimitives.Cube;
            var sphere = SwingPrimitives.Sphere;
            var cyl = SwingPrimitives.Cylinder;
            var cab = M("cabinet", new Color(0.15f, 0.10f, 0.065f), 0.3f);
            var lid = M("lid", new Color(0.07f, 0.07f, 0.07f), 0.35f);
            var sand = M("sand", new Color(0.60f, 0.50f, 0.34f), 0.05f);
            var bark = M("bark", new Color(0.27f, 0.18f, 0.11f), 0.05f);
            var rock = M("rock", new Color(0.40f, 0.37f, 0.32f), 0.12f);
            var branch = M("branch", new Color(0.33f, 0.25f, 0.16f), 0.10f);
            var dish = M("dish", new Color(0.46f, 0.45f, 0.42f), 0.35f);
            var water = M("water", new Color(0.05f, 0.11f, 0.13f), 0.95f);
            // Colour components above 1 make the lamp face glow brighter than plain white.
            var lampM = SwingLairKit.Glow("Reptiles heat lamp", new Color(2.4f, 1.35f, 0.6f));

            foreach (var t in _tanks)
            {
                // Rotation whose forward is the tank's inward axis, so a prim's local x lies on
                // the along axis and local z points at the glass.
                var q = Quaternion.LookRotation(t.inward, Vector3.up);
                // Full width of the tank, twice halfW.
                float along = t.halfW * 2f;

                // The cabinet under the tank, solid as a whole so nothing gets behind.
                Prim(cube, cab, t.W(0f, 0.45f, 0.45f), ScaleIn(t, along, Depth, Depth), q);
                // W(0, 0.45, 0.45) is mid-width, half the 0.9 Depth inward, at height 0.45, so the
                // box fills the cabinet from the ground up to 0.9.
                Solid(t.W(0f, 0.45f, 0.45f), new Vector3(along, Depth, Depth), q * AlongToX(t), false);
                Prim(cube, t.sand ? sand : bark, t.W(0f, 0.45f, 0.91f), Vector3.one, q)
                    .localScale = ScaleIn(t, along - 0.04f, 0.03f, Depth - 0.04f);

                // One post and one rail at each end of the tank, 0.02 and 0.01 in from the ends.
                foreach (float side in new[] { -1f, 1f })
                {
                    Prim(cube, cab, t.W(side * (t.halfW - 0.02f), 0.45f, 1.61f), Vector3.one, q)
                        .localScale = ScaleIn(t, 0.04f, 1.42f, Depth);
                    Prim(cube, lid, t.W(side * (t.halfW - 0.01f), 0.88f, 1.61f), Vector3.one, q)
                        .localScale = ScaleIn(t, 0.05f, 1.42f, 0.05f);
                }
                // Only the 3.5-wide python and monitor tanks get this extra panel at the back
                // wall's middle.
                if (t.halfW > 2f)
                {
                    Prim(cube, lid, t.W(0f, 0.015f, 1.61f), Vector3.one, q)
                        .localScale = ScaleIn(t, 1.05f, 1.42f, 0.02f);
                }
                // The roof of the tank, at height 2.33.
                Prim(cube, lid, t.W(0f, 0.45f, 2.33f), Vector3.one, q)
                    .localScale = ScaleIn(t, along, 0.06f, Depth);

                // the heat lamp's housing, and its glowing face below
                Prim(cube, lid, t.W(t.lampA, 0.45f, 2.42f), Vector3.one, q)
                    .localScale = ScaleIn(t, 0.32f, 0.14f, 0.32f);
                // A flat glowing disc just under the housing; it needs no tank rotation because it
                // is a level disc.
                Prim(cyl, lampM, t.W(t.lampA, 0.45f, 2.295f), new Vector3(0.18f, 0.004f, 0.18f),
                    Quaternion.identity, null, false);

                // The acrylic front and its solid.
                Prim(SwingZooAquarium.AcrylicSlab(), SwingZooAquarium.Acrylic(),
                     t.W(0f, 0.88f, 1.61f), Vector3.one, q, _glass, false)
                    .localScale = ScaleIn(t, along - 0.06f, 1.38f, 0.02f);
                // The pane's collider is 0.04 thick and the full width, on the Ignore Raycast
                // layer.
                Solid(t.W(0f, 0.88f, 1.61f), new Vector3(along, 1.42f, 0.04f), q * AlongToX(t), true);
                // Frame rails under and over the pane, at heights 0.93 and 2.29.
                Prim(cube, lid, t.W(0f, 0.88f, 0.93f), Vector3.one, q)
                    .localScale = ScaleIn(t, along, 0.06f, 0.06f);
                Prim(cube, lid, t.W(0f, 0.88f, 2.29f), Vector3.one, q)
                    .localScale = ScaleIn(t, along, 0.06f, 0.06f);

                // The basking rock the lamp lights.
                Prim(sphere, rock, t.W(t.rockA, t.rockD, FloorY), Vector3.one, q)
                    .localScale = ScaleIn(t, t.rockRA * 2f, t.rockH * 2f, t.rockRD * 2f);

                // a climbing branch across the tank, away from the rock
                float branchA = -t.rockA * 0.8f + (t.halfW > 2f ? 0f : 0.2f);
                // The branch sits on the side away from the rock: the python's rockA 1.6 in a long
                // tank gives branchA -1.28, while the mamba's rockA -0.6 in a short tank gives
                // 0.48 + 0.2 = 0.68.
                var low = t.W(branchA - 0.5f, 0.25f, 0.94f);
                var high = t.W(branchA + 0.45f, 0.6f, 1.47f);
                // A cylinder stood at the ends' midpoint and turned from up to the end-to-end
                // direction, its y scale half their distance.
                Prim(cyl, branch, (low + high) * 0.5f, new Vector3(0.06f, (high - low).magnitude * 0.5f, 0.06f),
                     Quaternion.FromToRotation(Vector3.up, (high - low).normalized));

                // The dish with water in it, on the floor.
                var leg = t.W(-t.rockA * 0.5f - 0.35f * Mathf.Sign(t.rockA == 0f ? 1f : t.rockA), 0.68f, 0.94f);
                // The dish goes beyond the rock's mirror point, away from it: rockA 0.5 puts it at
                // -0.25 - 0.35 = -0.6, and rockA -1.4 at 0.7 + 0.35 = 1.05.
                Prim(cyl, dish, leg, new Vector3(0.3f, 0.025f, 0.3f), Quaternion.identity);
                // Water surface disc 0.022 above the dish's centre.
                Prim(cyl, water, leg + Vector3.up * 0.022f, new Vector3(0.26f, 0.004f, 0.26f),
                     Quaternion.identity, null, false);

                // the tank's floor, for the city's walkable boxes
                var floorMid = t.W(0f, 0.45f, FloorY);
                // Because the tank axes are world axes, the absolute components give the floor's
                // world size: the mamba's forward width 3 and right Depth 0.9 give 0.9 in x and 3
                // in z.
                var extent = t.along * along + t.inward * Depth;
                // Registers the tank floor as a walkable box, every value scaled by U, with the
                // top at FloorY and the bottom 0.05 below.
                SwingCityBoxes.AddFloor(floorMid.x * U, floorMid.z * U, Mathf.Abs(extent.x) * U, Mathf.Abs(extent.z) * U,
                    FloorY * U, (FloorY - 0.05f) * U);

                // the heat lamp's light on the rock
                var spot = SwingLairKit.Spot(_props, t.W(t.lampA, 0.45f, 2.27f) - _props.position,
                    t.W(t.rockA, t.rockD, FloorY) - _props.position, new Color(1f, 0.74f, 0.46f),
                    2.2f, PoolRU, 115f, false, "heat lamp · " + t.name);
                // Lights start off; Lamps turns them on when he is near the house.
                spot.enabled = false;
                SwingReplay.NoteLight(spot);
                // The tank keeps its spot so Lamps can dim it at night.
                t.lamp = spot;
                _lights.Add(spot);
                // Bounds Spawn tests for visibility: mid-width at d 0.45 and height 1.6 (PoolRV),
                // 1.5 tall, so from 0.85 to 2.35, with 0.1 added to the floor's world size.
                t.bounds = new Bounds(t.W(0f, 0.45f, PoolRV), new Vector3(Mathf.Abs(extent.x) + 0.1f, 1.5f, Mathf.Abs(extent.z) + 0.1f));
            }
            // the pit's lamp, over the basking spot at its west end
            var croc = SwingLairKit.Spot(_props, F(68.5f, 6.2f, -50.8f) - _props.position,
                F(68.5f, PitY, -50.8f) - _props.position, new Color(1f, 0.82f, 0.60f), 2.6f,
                9f, 58f, true, "the pit's basking lamp");
            // Pit lamps are listed with the tank lamps for switching, but Lamps does not dim them
            // at night.
            croc.enabled = false;
            SwingReplay.NoteLight(croc);
            _lights.Add(croc);
            // a second lamp over the pit's south side
            croc = SwingLairKit.Spot(_props, F(73f, 6.2f, -57.6f) - _props.position,
                F(73f, PitY, -57.6f) - _props.position, new Color(1f, 0.85f, 0.65f), 1.8f,
                9f, 62f, false, "the pit's south lamp");
            croc.enabled = false;
            SwingReplay.NoteLight(croc);
            _lights.Add(croc);

            // the pit's glass on all four sides: the same acrylic, a solid, a rail on top and a post at each corner
            var pit = new Vector2[] { new Vector2(64f, -60f), new Vector2(80f, -60f),
                                      new Vector2(80f, -46f), new Vector2(64f, -46f) };
            // Pit walls are 1.3 high and centred at 1.65, so they stand from 1.0 to 2.3, with the
            // rail at 2.32.
            const float pitH = 1.3f;
            // Each pass builds the wall from corner f to the next, wrapping from the last corner
            // back to the first to close the square.
            for (int f = 0; f < 4; f++)
            {
                var c0 = pit[f];
                var c1 = pit[(f + 1) % 4];
                var p0 = F(c0.x, 0f, c0.y);
                var along = F(c1.x, 0f, c1.y) - p0;
                // Flattened and normalised; the 1e-4 floor keeps a zero-length wall from dividing
                // by zero.
                along.y = 0f;
                float span = along.magnitude;
                along /= Mathf.Max(1e-4f, span);
                // Forward is across the wall, so the pane's local x lies along the span and its
                // 0.03 depth is the thickness.
                var q = Quaternion.LookRotation(Vector3.Cross(Vector3.up, along), Vector3.up);
                var mid = F((c0.x + c1.x) * 0.5f, 1.65f, (c0.y + c1.y) * 0.5f);
                Prim(SwingZooAquarium.AcrylicSlab(), SwingZooAquarium.Acrylic(), mid,
                     new Vector3(span - 0.04f, pitH, 0.03f), q, _glass, false);
                Solid(mid, new Vector3(span, pitH, 0.06f), q, true);
                Prim(cube, lid, F((c0.x + c1.x) * 0.5f, 2.32f, (c0.y + c1.y) * 0.5f),
                     new Vector3(span + 0.06f, 0.05f, 0.07f), q);
                // A post at the first corner of each wall, so all four corners get one.
                Prim(cube, lid, F(c0.x, 1.65f, c0.y), new Vector3(0.07f, pitH + 0.05f, 0.07f), q);
            }
            // Merging happens only after every prop has been added.
            SwingStaticMerge.Merge(_props, "the reptile house's terrariums");
        }

        /// <summary>
        /// Returns the three sizes as x, y and z; with the tank rotation q that makes x the width,
        /// y the height and z the inward depth.
        /// </summary>
        static Vector3 ScaleIn(Tank t, float along, float up, float outward) { return new Vector3(along, up, outward); }
        /// <summary>
        /// Always the identity, so each solid uses the tank rotation q alone.
        /// </summary>
        static Quaternion AlongToX(Tank t) { return Quaternion.identity; }

        // ------------------------------------------------------------------ lifecycle

        void Update()
        {
            // With no built zoo, any existing house is torn down and nothing else runs.
            if (!SwingZooLand.Built || SwingZooLand.Root == null)
            {
                if (_builtFor != null) TearDown();
                return;
            }
            // A new zoo root means a fresh layout: the old props and animals go before the new
            // ones are built.
            if (_builtFor != SwingZooLand.Root) { TearDown(); Build(); }
            // Marking runs every frame, before the range test, so the loose-or-caught state
            // follows the house even when he is far away.
            Mark();

            // The house's middle in plan units, the centre of both range tests below.
            var inHouse = F(72f, 1f, -52f);
            if (!SwingZooCreatures.Within(inHouse, WakeR))
            {
                // Sleep switches off lamps and hides the animals once, on leaving range.
                if (_awake) { _awake = false; Sleep(); }
                return;
            }
            _awake = true;
            // Clamped to 50 ms so a long frame cannot push the animals far in one step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // Heat lamps light only within 45 of the middle; farther out, still in range, they
            // stay off.
            bool near = SwingZooCreatures.Within(inHouse, 45f);
            Lamps(near);   // the lamps cost a real spot each: only lit when he is near the house
            SwingZooCreatures.Bed("lizard_heatlamp", F(72f, 2.3f, -56f), 0.5f, 7f, 24f);

            // Spawning runs every half second of unscaled time, even during a replay.
            if (Time.unscaledTime >= _spawnAt)
            {
                _spawnAt = Time.unscaledTime + 0.5f;
                Spawn();
            }

            // During a replay the lamps and spawns still update, but no animal is stepped.
            if (SwingReplay.Replaying) return;

            for (int i = 0; i < _snakes.Count; i++) StepSnake(_snakes[i], dt);
            for (int i = 0; i < _lizards.Count; i++) StepLizard(_lizards[i], dt);
            if (_croc != null) StepCroc(_croc, dt);
        }

        /// <summary>
        /// While the reptiles are released, each live animal not yet loose is registered as loose
        /// and dead ones are caught; when the house shuts, one pass catches every animal and clears
        /// _marked, so later frames return at once.
        /// </summary>
        void Mark()
        {
            bool open = SwingZooCreatures.Released(SwingZooPlan.Kind.Reptiles);
            if (!open && !_marked) return;
            _marked = open;
            foreach (var k in _snakes)
            {
                var sn = k.s;
                if (sn == null) continue;
                // A snake is caught when the house is shut or it is dead.
                if (!open || k.dead) SwingLooseAnimals.Caught(sn.transform);
                else if (!SwingLooseAnimals.IsLoose(sn.transform))
                    SwingLooseAnimals.Loose(sn.transform, SwingLooseAnimals.Kind.Snake, () => sn != null ? sn.Head : Vector3.zero);
            }
            // Lizards and the crocodile go through MarkRig under the same rule.
            foreach (var l in _lizards) MarkRig(l.rig, l.dead, open, SwingLooseAnimals.Kind.Lizard);
            if (_croc != null) MarkRig(_croc.rig, _croc.dead, open, SwingLooseAnimals.Kind.Crocodile);
        }

        /// <summary>
        /// Registers the rig with its own position as the tracked point; a null rig or root is
        /// skipped.
        /// </summary>
        static void MarkRig(SwingReptileRig rig, bool dead, bool open, SwingLooseAnimals.Kind kind)
        {
            if (rig == null || rig.root == null) return;
            if (!open || dead) { SwingLooseAnimals.Caught(rig.root); return; }
            if (!SwingLooseAnimals.IsLoose(rig.root)) SwingLooseAnimals.Loose(rig.root, kind, () => rig.pos);
        }

        // ------------------------------------------------------------------ the house

        void Build()
        {
            // Remembers the root first so Update does not rebuild again next frame.
            _builtFor = SwingZooLand.Root;
            SwingZooCreatures.Voices();

            _props = new GameObject("Reptile house terrariums").transform;
            _props.SetParent(SwingZooLand.Root, false);
            // A zero position keeps the offsets passed to SwingLairKit.Spot equal to world
            // positions.
            _props.position = Vector3.zero;
            // The animals' parent is made once under this persistent object, so it outlives every
            // rebuild; TearDown destroys the animals one by one instead.
            if (_animals == null)
            {
                _animals = new GameObject("Animals").transform;
                _animals.SetParent(transform, false);
                _animals.position = Vector3.zero;
            }

            // While this house is built, snakes ask SnakeGround for the floor height; TearDown
            // unhooks it.
            SwingSnake.GroundHook = SnakeGround;

            // Panes are parented here rather than straight to _props.
            _glass = new GameObject("Glass~nomerge").transform;
            _glass.SetParent(_props, false);
            BuildTanks();

            SwingReplay.Keep(_props);
            Log("built: " + _tanks.Count + " terrariums, " + _lights.Count
                + " lamps; the animals come when he can't see their glass");
        }

        /// <summary>
        /// Returns FloorY when p lies over a tank, else NaN. The footprint allows 0.2 past each end
        /// and behind the back wall and 0.05 past the glass; p must be above FloorY - 1.2 and the
        /// lower of p.y and from under 2.42. In a 1.5-wide tank a = 1.65 still counts, a = 1.75
        /// does not.
        /// </summary>
        float SnakeGround(Vector3 p, float from)
        {
            for (int i = 0; i < _tanks.Count; i++)
            {
                var t = _tanks[i];
                t.Local(p, out float a, out float d);
                if (Mathf.Abs(a) <= t.halfW + 0.2f && d >= -0.2f && d <= Depth + 0.05f
                    && p.y > FloorY - 1.2f && Mathf.Min(p.y, from) < Depth + 1.52f)
                    return FloorY;
            }
            // NaN means no tank floor here.
            return float.NaN;
        }

        /// <summary>
        /// Destroys everything this house owns and empties its lists, leaving the component ready
        /// for Build.
        /// </summary>
        void TearDown()
        {
            // Two delegates to the same method on the same instance compare equal, so the hook is
            // cleared only while it is still this house's.
            if (SwingSnake.GroundHook == new Func<Vector3, float, float>(SnakeGround)) SwingSnake.GroundHook = null;
            foreach (var k in _snakes)
            {
                // Each snake's gore body is disposed before its object is destroyed.
                k.body?.Dispose();
                if (k.s != null) Destroy(k.s.gameObject);
            }
            foreach (var l in _lizards) l.rig?.Destroy();
            _croc?.rig?.Destroy();
            _snakes.Clear();
            _lizards.Clear();
            _croc = null;

            // Destroying the props takes the tanks, glass, colliders and lights with them.
            if (_props != null) Destroy(_props.gameObject);
            _props = null;
            _builtFor = null;
            _lights.Clear();
            _tanks.Clear();
        }

        /// <summary>
        /// Lights off, snakes disabled and hidden, rigs hidden, and every animal marked not awake,
        /// so its stepper shows it again when it comes back into range.
        /// </summary>
        void Sleep()
        {
            foreach (var l in _lights) if (l != null) l.enabled = false;
            foreach (var k in _snakes) Rest(k, false);
            foreach (var l in _lizards) { if (l.rig != null) l.rig.Show(false); l.awake = false; }
            if (_croc != null && _croc.rig != null) { _croc.rig.Show(false); _croc.awake = false; }
            SwingSfx.LoopAt("lizard_heatlamp", 0, null, 14, 1, 3);
        }

        void Lamps(bool on)
        {
            // Night dimming factor: 1 by day, falling to 0.4 at full night, so a tank lamp goes
            // from 2.2 to 0.88.
            float night = Mathf.Lerp(1f, PitY, SwingZooCreatures.Night);
            for (int i = 0; i < _lights.Count; i++)
            {
                var l = _lights[i];
                // Only touches enabled when it differs from the wanted state.
                if (l != null && l.enabled != on) l.enabled = on;
            }
            // Only the tank lamps are dimmed; the two pit lamps keep the intensity they were built
            // with.
            for (int i = 0; i < _tanks.Count; i++)
                if (_tanks[i].lamp != null) _tanks[i].lamp.intensity = 2.2f * night;
        }

        // ---------------------------------------------------------------- spawning

        bool CanMake(Bounds b) { return !SwingJobUnseen.Seen(b); }

        /// <summary>
        /// Fills each empty slot whose space is out of view: one snake per snake tank, one lizard
        /// per lizard tank and the crocodile in the pit.
        /// </summary>
        void Spawn()
        {
            // Needs all six tanks built, since it reads them by index.
            if (_tanks.Count < 6) return;
            float now = Time.time;

            // three snakes, in three terrariums: python, mamba, diamondback
            for (int i = 0; i < 3; i++)
            {
                var t = _tanks[i];
                Snake k = null;
                // The animal already tied to this tank, if any.
                foreach (var c in _snakes) if (ReferenceEquals(c.tank, t)) { k = c; break; }
                if (k != null)
                {
                    // An existing snake keeps its slot unless its body has been gone for over 60 s
                    // and the tank is unseen; a snake that is alive, or dead but still present,
                    // has goneAt -1 and is kept.
                    if (!(k.goneAt >= 0f) || now - k.goneAt <= 60f || !CanMake(t.bounds)) continue;
                    // The gone snake is dropped here and a new one is made below if the tank is
                    // still unseen.
                    _snakes.Remove(k);
                    k = null;
                }
                // Index 0 is the python, 1 the mamba and 2 the diamondback, matching the build
                // order.
                if (CanMake(t.bounds))
                    MakeSnake(t, i == 0 ? SwingSnake.Look.Python : i == 1 ? SwingSnake.Look.Mamba : SwingSnake.Look.Diamondback);
            }

            // three lizards: monitor, iguana, dragon
            for (int i = 3; i < 6; i++)
            {
                var t = _tanks[i];
                Lizard z = null;
                foreach (var c in _lizards) if (ReferenceEquals(c.tank, t)) { z = c; break; }
                if (z != null)
                {
                    // Same replacement rule as for the snakes.
                    if (!(z.goneAt >= 0f) || now - z.goneAt <= 60f || !CanMake(t.bounds)) continue;
                    _lizards.Remove(z);
                    z = null;
                }
                // Tank 3 gets a monitor, 4 an iguana and 5, the dragon tank, an agama.
                if (CanMake(t.bounds))
                    MakeLizard(t, i == 3 ? SwingReptileRig.Kind.Monitor : i == 4 ? SwingReptileRig.Kind.Iguana : SwingReptileRig.Kind.Agama);
            }

            // the crocodile, in the pit
            var pit = new Bounds(F(72f, 1.2f, -53f), new Vector3(16f, 2f, 14f));
            // His eye point in plan units.
            var v = SwingZooLand.L(SwingZooCreatures.Eye);
            var r = SwingZooPlan.Reptiles;
            // True when his eye is within one unit of the house's plan rectangle.
            bool nearHouse = v.x > r.xMin - 1f && v.x < r.xMax + 1f && v.y > r.yMin - 1f && v.y < r.yMax + 1f;
            // A gone crocodile is cleared after 90 s, but only while he is away from the house and
            // the pit is unseen.
            if (_croc != null && _croc.goneAt >= 0f && now - _croc.goneAt > 90f && !nearHouse && CanMake(pit)) _croc = null;
            // A new crocodile is made under the same two conditions.
            if (_croc == null && !nearHouse && CanMake(pit)) MakeCroc();
        }

        // ====================================================================== the snakes

        void MakeSnake(Tank t, SwingSnake.Look look)
        {
            // Each snake takes the next seed; its random stream mixes the seed with its look.
            var k = new Snake { tank = t, look = look, seed = _seedBase++ };
            int seed = k.seed;
            k.rng = new SwingZooCreatures.Rng(seed * 911 + (int)look * 37);

            // Length comes from the look and one random draw.
            k.len = SwingSnake.LengthFor(look, k.rng.Next());
            // Long snakes start with the head nearer the end: in a 3-wide tank a snake over 2.5
            // long starts at a = 1.38, a shorter one at 1.25.
            float a = k.len > t.halfW * 2f - 0.5f ? t.halfW - 0.12f : t.halfW - 0.25f;
            // Midway inward at d 0.45, just above the floor at 0.93.
            var head = t.W(a, 0.45f, 0.93f);
            // Yaw in degrees of the along axis, with z as 0 and x as 90: along forward gives 0,
            // along right gives 90.
            float heading = Mathf.Atan2(t.along.x, t.along.z) * Mathf.Rad2Deg;

            k.s = SwingSnake.Make(_animals, look, k.len, head, heading, seed * 13 + 5);
            var bones = k.s.transform.Find("Bones");
            // Bones are found by name; a missing Bones child or joint leaves nulls, and the Strike
            // state's reach test falls back to the head when bone 8 is null.
            k.bones = new Transform[28];
            if (bones != null)
                for (int i = 0; i < 28; i++)
                    k.bones[i] = bones.Find("joint " + i);
            k.smr = k.s.GetComponentInChildren<SkinnedMeshRenderer>();

            // Redrawn from 5 to 9 after each strike.
            k.strikeAfter = k.rng.Range(4f, 8f);      // he has to stand at the glass this long
            k.next = k.rng.Range(1f, 3f);
            // How long he must be watched before the snake turns to look at him.
            k.react = k.rng.Range(0.25f, 0.9f);
            // The python starts by coiling through its waypoints; the others wander.
            k.st = look == SwingSnake.Look.Python ? S.Coil : S.Wander;
            // For Coil this is the next waypoint index, from 0; for Wander it counts the goals
            // left, here 2.
            k.leg = look == SwingSnake.Look.Python ? 0 : 2;
            // Seeds the head-speed measure in StepSnake.
            k.prevHead = k.s.Head;

            // Hooks the gore callbacks before the snake is listed.
            SnakeBody(k);
            _snakes.Add(k);
            Log(look + " " + k.len.ToString("0.0") + " m in its box (" + t.name + ")");
        }

        /// <summary>
        /// Wires a snake's gore body to its record: hurts make it flee, death and limpness set
        /// flags StepSnake checks, and removal frees the slot for Spawn.
        /// </summary>
        void SnakeBody(Snake k)
        {
            var b = k.s != null ? k.s.Body : null;
            // Without a body the snake still moves but cannot be hurt.
            if (b == null) { Log("a snake with no body on the gore system"); return; }
            b.frame = _props;
            // A hurt that leaves the body limp does not make it flee.
            b.OnHurt += g => { if (!g.Limp) Flee(k, SwingZooCreatures.Him); };
            b.OnDied += (g, his) =>
            {
                k.dead = true;
                SwingZooCreatures.Noise(g.Middle, 6f, PitY);
                Log(k.look + " killed" + (his ? ", his hand" : ""));
            };
            b.OnLimp += (g, limp) =>
            {
                k.limp = limp;
            };
            // After removal only goneAt is left to read; Spawn replaces the snake 60 s later.
            b.OnGone += g => { k.s = null; k.goneAt = Time.time; k.body = null; };
            k.body = b;
        }

        /// <summary>
        /// Sets the awake flag and enables the snake's own behaviour only when awake, alive and not
        /// limp; the renderer follows awake alone, so a dead or limp snake stays visible in range.
        /// </summary>
        void Rest(Snake k, bool awake)
        {
            k.awake = awake;
            if (k.s == null) return;
            bool on = awake && !k.dead && !k.limp;
            if (k.s.enabled != on) k.s.enabled = on;
            if (k.smr != null && k.smr.enabled != awake) k.smr.enabled = awake;
        }

        /// <summary>
        /// Sends the snake to the end of its tank away from the source: if the source lies further
        /// along than the head, the goal is 0.35 from the low end, otherwise 0.35 from the high
        /// end, at a random inward depth.
        /// </summary>
        void Flee(Snake k, Vector3 from)
        {
            if (k.s == null || k.dead) return;
            var t = k.tank;
            t.Local(from, out float ph, out _);
            t.Local(k.s.Head, out float mh, out _);
            float side = ph > mh ? -t.halfW + 0.35f : t.halfW - 0.35f;
            k.s.GoTo(t.W(side, k.rng.Range(0.25f, 0.65f), FloorY), true);
            k.st = S.Startled;
            k.t = 0;
            // A 3 s cooldown keeps the next noise from startling it again at once.
            k.cool = 3f;
        }

        // ------------------------------------------------------------- the ticking

        void StepSnake(Snake k, float dt)
        {
            // Dead snakes and removed ones are not stepped.
            if (k.s == null || k.dead) return;
            var t = k.tank;
            // LOD 3 or more counts as asleep; a change either way goes through Rest.
            bool awake = SwingZooCreatures.Lod(k.s.Head) < 3;
            if (awake != k.awake) Rest(k, awake);
            // Limp snakes are left to the gore system.
            if (!awake || k.limp) return;

            var s = k.s;
            var head = s.Head;
            // Head speed from last frame's head position; it drives the slither sound.
            float speed = dt > 0f ? (head - k.prevHead).magnitude / dt : 0f;
            k.prevHead = head;
            k.t += dt;
            k.cool -= dt;
            float night = SwingZooCreatures.Night;
            // Released reptiles may roam the house and are not pulled back behind the glass.
            bool open = SwingZooCreatures.Released(SwingZooPlan.Kind.Reptiles);

            // a noise close by startles it
            if (k.cool <= 0 && SwingZooCreatures.Startle(head, 1f, 0.35f) > 0.25f
                && SwingZooCreatures.NoiseFrom(head, 1f, PitY, out var nz))
            {
                // A startle hisses and, unless the snake is mid-move, sends it away from the
                // noise.
                SwingZooCreatures.Say("snake_hiss", head, 0.75f, 3f, ref k.hissAt, 2f, k.rng.Next(), 30f);
                if (!s.Busy) Flee(k, nz);
            }

            // him, in front of the terrarium's glass
            var sy = t.W(0f, Depth, 1.4f);
            // He counts as watching when a watcher is within halfW + 2.5 of the glass's middle at
            // height 1.4 and stands in front of the tank within 2.4 of the glass.
            bool isHim = SwingZooCreatures.Watcher(sy, t.halfW + 2.5f, out var him, out _)
                         && t.Front(him, PoolRU);
            // Watching time builds at 1 per second and drains at 2: three seconds of watching are
            // gone 1.5 s after he leaves.
            k.watched = isHim ? k.watched + dt : Mathf.Max(0f, k.watched - dt * 2f);

            // Only the diamondback rattles, once watched past its reaction time and with him
            // within 2.6 of its head.
            if (isHim && k.look == SwingSnake.Look.Diamondback && k.watched > k.react
                && Vector3.Distance(him, head) < 2.6f)
                SwingZooCreatures.Say("snake_rattle", head, 0.8f, 3.5f, ref k.rattleAt, 1.05f, k.rng.Next(), 25f);

            // Louder the faster the head moves, capped at full volume.
            if (speed > 0.08f) SwingZooCreatures.Say("snake_slither", head, Mathf.Clamp01(0.35f + speed), 2.2f, ref k.slitherAt, 1.5f, k.rng.Next(), 14f);

            switch (k.st)
            {
                // Coil visits four waypoints in turn, then rests. With halfW 3.5, a is 3.1 and the
                // points lie at along -3.1, -0.62, 1.86 and 0.465.
                case S.Coil:
                    if (s.Arrived && !s.Busy)
                    {
                        float a = t.halfW - PitY;
                        Vector3[] legs =
                        {
                            t.W(-a, 0.3f, FloorY), t.W(-a * 0.2f, 0.62f, FloorY),
                            t.W(a * 0.6f, 0.3f, FloorY), t.W(a * 0.15f, 0.56f, FloorY),
                        };
                        // The flag passed to GoTo is true during the first 12 s of the state.
                        if (k.leg < legs.Length) { s.GoTo(legs[k.leg], k.t < 12f); k.leg++; }
                        else { k.leg = 0; Calm(k); }
                    }
                    break;

                case S.Rest:
                    // By day a watched snake turns to look; otherwise its rest timer runs down by
                    // day, or at any hour while released.
                    if (isHim && k.watched > k.react && night < 0.6f) Look(k, him);
                    else if (night <= 0.6f || open)
                    {
                        k.next -= dt;
                        if (k.next <= 0)
                        {
                            // A python coils again a little over a third of the time; every other
                            // case wanders.
                            k.st = k.look == SwingSnake.Look.Python && k.rng.Next() < 0.35f ? S.Coil : S.Wander;
                            // Sets the Coil starting index, or the number of Wander goals.
                            k.leg = k.rng.Int(2) + 1;
                            k.t = 0;
                        }
                    }
                    break;

                case S.Wander:
                    // Looking at him wins over wandering.
                    if (isHim && k.watched > k.react) Look(k, him);
                    else if (s.Arrived && !s.Busy)
                    {
                        // When no goals are left the snake rests.
                        if (k.leg <= 0) Calm(k);
                        else
                        {
                            k.leg--;
                            // Released snakes pick house points kept 3 inside its plan edges, at
                            // height 0.
                            if (open && k.rng.Next() < 0.5f)   // out of the terrarium, anywhere in the house
                            {
                                var r = SwingZooPlan.Reptiles;
                                s.GoTo(F(k.rng.Range(r.xMin + 3, r.xMax - 3), 0f, k.rng.Range(r.yMin + 3, r.yMax - 3)), false);
                            }
                            else s.GoTo(t.W(k.rng.Range(-t.halfW + PitY, t.halfW - PitY), k.rng.Range(0.25f, 0.65f), FloorY), false);
                        }
                    }
                    break;

                case S.Watch:
                    if (!isHim)
                    {
                        // It keeps watching until the watched time has drained to zero.
                        if (k.watched <= 0) Calm(k);
                    }
                    else
                    {
                        // A strike needs enough watching, no cooldown, daylight, a free snake, and
                        // his eye within 1.6 of the glass point at height 1.3 in front of him.
                        if (k.watched > k.strikeAfter && k.cool <= 0 && night < 0.6f && !s.Busy
                            && Vector3.Distance(him, t.Glass(him, 1.3f)) < 1.6f)
                        {
                            StrikeSet(k, him);
                        }
                        else
                        {
                            // follow his face along the glass, but not every small step
                            if (s.Arrived && !s.Busy && k.t > PitY)
                            {
                                // Follows him only after more than 0.4 s in place and when his
                                // along offset differs from the head's by over 0.7, keeping the
                                // head 0.35 off each end and 0.6 inward.
                                t.Local(him, out float hx, out _);
                                t.Local(head, out float mx, out _);
                                if (Mathf.Abs(hx - mx) > 0.7f)
                                { s.GoTo(t.W(Mathf.Clamp(hx, -t.halfW + 0.35f, t.halfW - 0.35f), Depth - 0.3f, FloorY), false); k.t = 0; }
                            }
                            // About 0.08 idle hisses a second on average while watching.
                            if (k.rng.Next() < dt * 0.08f)
                                SwingZooCreatures.Say("snake_hiss", head, 0.45f, 2.5f, ref k.hissAt, 6f, k.rng.Next(), 20f);
                        }
                    }
                    break;

                // Strike: leg 0 moves to the set point and strikes, leg 1 backs off; 6 s in the
                // state ends it in any case.
                case S.Strike:
                    if (k.t > 6)
                        Calm(k);
                    else if (!s.Busy)
                    {
                        if (k.leg == 0)
                        {
                            // Strikes once arrived, or after 3.5 s if it never gets there.
                            if (s.Arrived || k.t > 3.5f)
                            {
                                // how far the glass is from the body's middle, now that it has formed
                                var h0 = k.bones[8] != null ? k.bones[8].position : head;
                                // Horizontal distance from the body's middle bone to the target.
                                var d0 = k.strikeAt - h0; d0.y = 0;
                                float reach = d0.magnitude, ln = s.Length;
                                // The target must lie between 0.5 and 0.62 body lengths away: a
                                // 2-long snake strikes only from 1.0 to 1.24; outside that it
                                // cools 4 s and rests.
                                if (reach < 0.5f * ln || reach > 0.62f * ln)
                                { k.cool = 4; Calm(k); break; }   // out of reach: settle, watch again
                                // If the snake refuses the strike the state stays and tries again
                                // next frame; the callback plays the strike sound and makes a
                                // noise at the target.
                                if (!s.Strike(k.strikeAt, () =>
                                {
                                    SwingZooCreatures.Say("snake_strike", k.strikeAt, 1f, 3.5f, ref k.hurtAt, 0.2f, 0, 35f);
                                    SwingZooCreatures.Noise(k.strikeAt, 5f, 0.3f);
                                })) break;
                                k.leg = 1;
                                SwingZooCreatures.Say("snake_hiss", head, 0.8f, 3f, ref k.hissAt, 1f, k.rng.Next(), 30f);
                                break;
                            }
                        }
                        // Reached on a later frame, once the strike has finished and the snake is
                        // free.
                        if (k.leg == 1)   // back, and watch him again
                        {
                            // After a strike: a 10 to 18 s cooldown, watching reset and a fresh
                            // threshold, so another strike needs a new long look.
                            k.cool = k.rng.Range(10, 18);
                            k.watched = 0;
                            k.strikeAfter = k.rng.Range(5f, 9f);
                            Calm(k);
                        }
                    }
                    break;

                case S.Startled:
                    // Startled ends in rest once the snake has arrived, is free and has spent at
                    // least 1.5 s in the state.
                    if (s.Arrived && !s.Busy && k.t > 1.5f) Calm(k);
                    break;
            }

            // Back inside its own glass while the house is shut.
            if (!open && !s.Busy && k.st != S.Strike)
            {
                // While shut, a head within 0.12 of an end, 0.08 of the back wall or 0.1 of the
                // glass is sent back to middle depth, at least 0.6 from each end.
                t.Local(head, out float ph, out float pd);
                if (Mathf.Abs(ph) > t.halfW - 0.12f || pd < 0.08f || pd > Depth - 0.1f)
                    s.GoTo(t.W(Mathf.Clamp(ph, -t.halfW + 0.6f, t.halfW - 0.6f), 0.45f, FloorY), false);
            }
        }

        /// <summary>
        /// Sets Rest with a timer of 9 to 28 s by day; past 0.6 night the Lerp picks its far end,
        /// 9999.
        /// </summary>
        void Calm(Snake k)
        {
            k.st = S.Rest;
            k.t = 0;
            k.next = Mathf.Lerp(k.rng.Range(9f, 28f), 9999f, SwingZooCreatures.Night > 0.6f ? 1f : 0f);
            // Stops whatever move is in progress.
            if (k.s != null) k.s.Stop();
        }

        /// <summary>
        /// Moves the head in line with the point, 0.35 off each end and 0.6 inward, and enters
        /// Watch.
        /// </summary>
        void Look(Snake k, Vector3 w)
        {
            var t = k.tank;
            t.Local(w, out float ph, out _);
            k.s.GoTo(t.W(Mathf.Clamp(ph, -t.halfW + 0.35f, t.halfW - 0.35f), Depth - 0.3f, FloorY), false);
            k.st = S.Watch;
            k.t = 0;
        }

        /// <summary>
        /// Picks a spot along the glass from which the body can reach the target and sends the
        /// snake there, 0.45 back from the glass. Reach is sqrt((0.56L)^2 - 0.45^2) - 0.3L: for L =
        /// 2 that is sqrt(1.2544 - 0.2025) - 0.6, about 0.43, and never under 0.15.
        /// </summary>
        void StrikeSet(Snake k, Vector3 w)
        {
            var t = k.tank;
            var s = k.s;
            float len = s.Length;
            // the snake strikes at the glass in front of his face, from a point along the
            // glass far enough away for its body to reach
            var near = t.Glass(w, 1.04f);
            const float h = 0.45f;
            // Along offset of the glass point.
            t.Local(near, out float nx, out _);
            float strikeReach = Mathf.Sqrt(Mathf.Max(0.01f, 0.56f * len * 0.56f * len - h * h)) - 0.3f * len;
            strikeReach = Mathf.Max(0.15f, strikeReach);
            t.Local(s.Head, out float hx, out _);
            // The spot goes on the same side of the target as the head.
            float side1 = hx < nx ? -1f : 1f;
            float a = nx + side1 * strikeReach;
            // Flips to the other side when the first side runs past the 0.3 wall margin, then
            // clamps in case both sides do.
            if (Mathf.Abs(a) > t.halfW - 0.3f) { side1 = -side1; a = nx + side1 * strikeReach; }
            a = Mathf.Clamp(a, -t.halfW + 0.3f, t.halfW - 0.3f);
            s.GoTo(t.W(a, Depth - h, FloorY), false);
            // The target is pushed 0.02 further inward, to d 0.89, just past the pane drawn at
            // 0.88.
            k.strikeAt = near + t.inward * 0.02f;
            k.st = S.Strike;
            k.t = 0;
            // Leg 0 tells the Strike state to wait for arrival.
            k.leg = 0;
        }

        // ====================================================================== the lizards

        void MakeLizard(Tank t, SwingReptileRig.Kind kind)
        {
            // Seed and random stream work as for the snakes, mixed with the lizard kind.
            var z = new Lizard { tank = t, kind = kind, seed = _seedBase++ };
            z.rng = new SwingZooCreatures.Rng(z.seed * 4049 + (int)kind * 71);
            var spec = SwingReptileRig.SpecOf(kind);
            // Faces against the along axis, with the same atan2 yaw convention as the snakes.
            float yaw = Mathf.Atan2(-t.along.x, -t.along.z) * Mathf.Rad2Deg;
            // Starts on the basking rock, raised to its surface height.
            var at = t.W(t.rockA, t.rockD, FloorY);
            at.y = t.Ground(at);
            z.rig = new SwingReptileRig(spec, _animals, at, yaw, z.seed);
            // Ground and keep-in are per tank, captured by the lambdas.
            z.rig.groundAt = p => LizardGround(t, p);
            z.rig.keep = p => KeepIn(z, p);
            z.rig.liftTo = 0f;
            // Only the monitor flicks its tongue.
            z.rig.flicks = kind == SwingReptileRig.Kind.Monitor;
            z.st = S.Bask;
            // The first bask lasts 6 to 20 s.
            z.next = z.rng.Range(6f, 20f);
            SwingReplay.KeepRig(z.rig.root);

            var body = z.rig.MakeBody(spec.name, NotInAFilm);
            body.frame = _props;
            // Hurts that leave it limp do not make it scuttle.
            body.OnHurt = g => { if (!g.Limp) Scuttle(z, SwingZooCreatures.Him); };
            body.OnDied = (g, his) =>
            {
                z.dead = true;
                SwingZooCreatures.Noise(g.Middle, 5f, 0.3f);
                Log(spec.name + " killed" + (his ? ", his hand" : ""));
            };
            // On coming to, the rig is put back on its feet half a trunk ahead of the ragdoll
            // root, on the ground, held inside the tank, and then runs from him.
            body.OnLimp = (g, limp) =>
            {
                z.rig.limp = limp;
                if (!limp && !z.dead)
                {
                    var rt = g.RootNow;
                    float kf = g.FacingNow;
                    rt += Quaternion.Euler(0, kf, 0) * Vector3.forward * (spec.trunk * 0.5f);
                    rt.y = LizardGround(t, rt);
                    z.rig.Place(KeepIn(z, rt), kf);
                    Scuttle(z, SwingZooCreatures.Him);
                }
            };
            // Removal destroys the rig and starts the 60 s clock Spawn reads.
            body.OnGone = g => { z.rig.Destroy(); z.goneAt = Time.time; z.dead = true; };
            _lizards.Add(z);
            Log(spec.name + " in its box (" + t.name + ")");
        }

        /// <summary>
        /// Inside the lizard's own tank footprint the ground is the tank floor with its rock;
        /// anywhere else, such as loose in the house, it falls back to CrocGround.
        /// </summary>
        static float LizardGround(Tank t, Vector3 p)
        {
            t.Local(p, out float a, out float d);
            if (Mathf.Abs(a) <= t.halfW && d >= 0f && d <= Depth) return t.Ground(p);
            return CrocGround(p);
        }

        /// <summary>
        /// While the house is shut, clamps a wanted trunk position so the whole lizard fits in its
        /// tank; once released, it returns p unchanged.
        /// </summary>
        Vector3 KeepIn(Lizard z, Vector3 p)
        {
            if (SwingZooCreatures.Released(SwingZooPlan.Kind.Reptiles)) return p;
            var t = z.tank;
            var rg = z.rig.spec;
            t.Local(p, out float along, out float off);

            // offMax is how far the trunk keeps from the back wall and the glass; reach is head,
            // neck and half the trunk.
            float offMax = rg.trunkW + rg.sprawlF * 0.6f;
            float reach = rg.head + rg.neck + rg.trunk * 0.5f;
            // The trunk stays alongMax from each end, at most three quarters of the reach: with
            // halfW 1.5 and reach 1.0, along is held between -0.75 and 0.75.
            float alongMax = Mathf.Min(t.halfW - 0.1f, reach * 0.75f);
            along = Mathf.Clamp(along, -t.halfW + alongMax, t.halfW - alongMax);
            off = Mathf.Clamp(off, offMax, Depth - offMax);
            var q = t.W(along, off, p.y);

            // keep the head off the walls and the glass too
            var ahead = q + Quaternion.Euler(0, z.rig.yaw, 0) * Vector3.forward * reach;
            t.Local(ahead, out float ax, out float ay);
            // blame is how far that point passes an end wall 0.06 in, and rise how far it goes
            // past inward 0.84 or behind 0.04; their sum backs the trunk up along its facing.
            float blame = Mathf.Max(0f, Mathf.Abs(ax) - (t.halfW - 0.06f));
            float rise = Mathf.Max(0f, ay - 0.84f) + Mathf.Max(0f, 0.04f - ay);
            if (blame > 0 || rise > 0)
                q -= Quaternion.Euler(0, z.rig.yaw, 0) * Vector3.forward * (blame + rise);

            // Height always comes from p, the ground code's value.
            q.y = p.y;
            return q;
        }

        /// <summary>
        /// Sends the lizard running to the end of the tank away from the source, with a fast turn
        /// rate and a 4 s cooldown.
        /// </summary>
        void Scuttle(Lizard z, Vector3 from)
        {
            if (z.dead) return;
            var t = z.tank;
            var rg = z.rig;
            t.Local(from, out float pc, out _);
            t.Local(rg.pos, out float me, out _);
            // Same end choice as Flee: a source further along than the lizard sends it to the low
            // end.
            float side = pc > me ? -t.halfW + 0.3f : t.halfW - 0.3f;
            rg.hasGoal = true;
            rg.goal = t.W(side, z.rng.Range(0.3f, 0.6f), FloorY);
            rg.want = rg.spec.run;
            rg.turnMax = 260f;
            rg.liftTo = 0.75f;
            z.st = S.Scuttle;
            z.t = 0;
            // Freeze later looks back at this point.
            z.from = from;
            z.cool = 4f;
            if (z.kind == SwingReptileRig.Kind.Monitor)
                SwingZooCreatures.Say("lizard_hiss", rg.HeadAt, 0.6f, 2.5f, ref z.hissAt, 2f, z.rng.Next(), 25f);
        }

        /// <summary>
        /// Steps one lizard: range check, startle, watching time, the state machine, sounds, eyes,
        /// the night return and finally the rig.
        /// </summary>
        void StepLizard(Lizard z, float dt)
        {
            if (z.dead || z.rig == null || z.rig.limp) return;
            var rg = z.rig;
            var t = z.tank;
            int lod = SwingZooCreatures.Lod(rg.pos);
            // LOD 3 or more hides the rig; it is shown again on the first frame back in range.
            if (lod >= 3)
            {
                if (z.awake) { rg.Show(false); z.awake = false; }
                return;
            }
            if (!z.awake) { rg.Show(true); z.awake = true; }
            z.acc += dt;
            // At LOD 2 only every third frame steps, with the time saved up: three 16 ms frames
            // step once with 48 ms.
            if (lod == 2 && (++z.skip % 3) != 0) return;
            dt = z.acc; z.acc = 0f;

            z.t += dt;
            z.cool -= dt;
            float night = SwingZooCreatures.Night;
            var spec = rg.spec;
            var place = rg.HeadAt;

            if (z.cool <= 0 && SwingZooCreatures.Startle(place, 0.8f, 0.35f) > 0.25f
                && SwingZooCreatures.NoiseFrom(place, 0.8f, PitY, out var nz))
                Scuttle(z, nz);

            // the glass he's looking through
            var win = t.W(0f, Depth, 1.3f);
            // Counts a watcher near the glass's middle at height 1.3 who stands within 2.6 in
            // front of the tank.
            bool him = SwingZooCreatures.Watcher(win, t.halfW + 2.5f, out var h, out _) && t.Front(h, 2.6f);
            z.watched = him ? z.watched + dt : Mathf.Max(0f, z.watched - dt * 2f);
            // Look and display are cleared each tick and set again by the state that wants them.
            rg.hasLook = false;
            rg.displayTo = 0f;

            switch (z.st)
            {
                // Bask walks back to the rock while a goal is set, then lies flat, lifting its
                // head to look at him after 0.6 s of watching.
                case S.Bask:
                {
                    // on the way back to the rock, or lying on it
                    rg.liftTo = 0.5f;
                    rg.want = spec.walk * 0.8f;
                    if (rg.hasGoal) break;
                    rg.liftTo = 0f;
                    rg.want = 0f;
                    if (him && z.watched > 0.6f)
                    {
                        rg.hasLook = true;
                        rg.look = h;
                        rg.liftTo = 0.3f;
                    }
                    // At night a basking lizard never leaves.
                    if (night > 0.6f) break;
                    z.next -= dt;
                    // Leaves on its timer or, after 6 s of watching, at a chance of about 0.3 per
                    // second.
                    if (z.next <= 0f || (him && z.watched > 6f && z.rng.Next() < dt * 0.3f))
                    {
                        z.st = S.Walk;
                        z.t = 0;
                        Wander(z);
                    }
                    break;
                }

                case S.Walk:
                {
                    rg.liftTo = 0.55f;
                    rg.turnMax = 80f;
                    // Looks at him after 1.2 s of watching.
                    if (him && z.watched > 1.2f) { rg.hasLook = true; rg.look = h; }
                    if (!rg.hasGoal)
                    {
                        z.next -= dt;
                        if (z.next <= 0f)
                        {
                            // Once its pause runs out, a watched non-monitor displays 60% of the
                            // time; otherwise it goes back to bask for 14 to 40 s 45% of the time,
                            // and wanders again in the rest.
                            if (him && z.kind != SwingReptileRig.Kind.Monitor && z.rng.Next() < 0.6f)
                            { z.st = S.Display; z.t = 0; z.next = z.rng.Range(1.6f, 2.6f); }
                            else if (z.rng.Next() < 0.45f)
                            {
                                rg.hasGoal = true;
                                rg.goal = t.W(t.rockA, t.rockD, FloorY);
                                rg.want = spec.walk * 0.8f;
                                z.st = S.Bask;
                                z.next = z.rng.Range(14f, 40f);
                            }
                            else Wander(z);
                        }
                    }
                    break;
                }

                // Display: stand, face him and hold for 1.6 to 2.6 s, then walk.
                case S.Display:
                {
                    // a head nod at him: stand up, face him, hold it a moment
                    rg.liftTo = 0.7f;
                    rg.want = 0f;
                    // Only faces him while he is still there.
                    rg.hasLook = him;
                    rg.look = h;
                    rg.displayTo = 1f;
                    if (z.t > z.next) { z.st = S.Walk; z.next = z.rng.Range(2f, 6f); z.t = 0; }
                    break;
                }

                // Scuttle ends when the goal is reached or after 2.5 s, then freezes for 3 to 7 s
                // looking back at the source.
                case S.Scuttle:
                {
                    if (!rg.hasGoal || z.t > 2.5f)
                    {
                        rg.hasGoal = false;
                        rg.want = 0f;
                        z.st = S.Freeze;
                        z.t = 0;
                        z.next = z.rng.Range(3f, 7f);
                    }
                    else if (rg.Footfall >= 0)
                        SwingZooCreatures.Say("lizard_claws", rg.pos, 0.55f, 1.6f, ref z.clawAt, 0.11f, z.rng.Next(), 14f);
                    break;
                }

                // Freeze holds still, half raised, then resumes walking after a short pause.
                case S.Freeze:
                {
                    rg.liftTo = 0.6f;
                    rg.want = 0f;
                    rg.hasLook = true;
                    rg.look = z.from;
                    if (z.t > z.next) { z.st = S.Walk; z.next = z.rng.Range(1f, 4f); z.t = 0; rg.turnMax = 80f; }
                    break;
                }
            }

            // a quiet scratch of claws as it walks
            if (z.st == S.Walk && rg.speed > 0.05f && rg.Footfall >= 0)
                SwingZooCreatures.Say("lizard_claws", rg.pos, 0.3f, 1.2f, ref z.clawAt, PitY, z.rng.Next(), 9f);
            // The rig raises Flicked per tongue flick; clearing it here plays one sound for each.
            if (rg.Flicked)
            {
                rg.Flicked = false;
                SwingZooCreatures.Say("lizard_flick", rg.Snout, 0.5f, 1.2f, ref z.flickAt, Depth, z.rng.Next(), 7f);
            }

            // eyes close at night while it basks and nobody watches
            bool nite = night > 0.6f && z.st == S.Bask && !him;
            // Eyes close slowly, on a 2.5 damping, and open fast, on 0.15.
            z.shut = SwingZooCreatures.Damp(z.shut, nite ? 1f : 0f, ref z.shutV, nite ? 2.5f : 0.15f, dt);
            rg.shut = z.shut;

            // at night it goes back to the rock and stays
            if (night > 0.6f && z.st == S.Walk && !rg.hasGoal)
            {
                // At night a walking lizard with no goal is sent back to the rock to bask with a
                // 9999 s timer.
                rg.hasGoal = true;
                rg.goal = t.W(t.rockA, t.rockD, FloorY);
                rg.want = spec.walk * 0.7f;
                z.st = S.Bask;
                z.next = 9999;
            }

            // Full rig detail runs at LOD below 2, or on the stepping frame at LOD 2.
            rg.Step(dt, lod < 2 || (z.skip % 3) == 0);
        }

        /// <summary>
        /// Sets a wander goal: released lizards go anywhere 2 inside the house half the time;
        /// otherwise a point in their tank 0.3 off each end and 0.25 to 0.65 inward.
        /// </summary>
        void Wander(Lizard z)
        {
            var t = z.tank;
            var rg = z.rig;
            if (SwingZooCreatures.Released(SwingZooPlan.Kind.Reptiles) && z.rng.Next() < 0.5f)
            {
                var r = SwingZooPlan.Reptiles;
                rg.goal = F(z.rng.Range(r.xMin + 2, r.xMax - 2), 0f, z.rng.Range(r.yMin + 2, r.yMax - 2));
            }
            else rg.goal = t.W(z.rng.Range(-t.halfW + 0.3f, t.halfW - 0.3f), z.rng.Range(0.25f, 0.65f), FloorY);
            rg.hasGoal = true;
            // Walks at 60 to 100% of the spec's speed, then pauses 0.6 to 3 s once the goal is
            // reached.
            rg.want = rg.spec.walk * z.rng.Range(0.6f, 1f);
            rg.turnMax = 80f;
            z.next = z.rng.Range(0.6f, 3f);
        }

        // ------------------------------------------------------------------ the crocodile

        readonly static Vector2[] Rocks = new[]
        {
            new Vector2(66f, -58f), new Vector2(77f, -57f), new Vector2(75f, -56f), new Vector2(73f, -55f),
            new Vector2(71f, -54f), new Vector2(69f, -53f), new Vector2(67f, -52f),
        };
        /// <summary>
        /// Centre of the pond in plan units.
        /// </summary>
        static readonly Vector2 Pool = new Vector2(75, -50);

        /// <summary>
        /// Squared elliptical distance from the pond's centre, under 1 inside: a point 2.4 east of
        /// the centre, or 1.6 north, gives exactly 1.
        /// </summary>
        static float PoolE(Vector3 w)
        {
            var v = SwingZooLand.L(w);
            float a = (v.x - Pool.x) / PoolRU, b = (v.y - Pool.y) / PoolRV;
            return a * a + b * b;
        }

        /// <summary>
        /// Ground height for the crocodile and for lizards outside their tanks: 0.03 outside the
        /// pit's plan square, the dry floor elsewhere in the pit, and a sunken bed in the pond.
        /// </summary>
        static float CrocGround(Vector3 w)
        {
            var v = SwingZooLand.L(w);
            if (v.x < 64f || v.x > 80f || v.y < -60f || v.y > -46f) return 0.03f;      // outside the pit
            float e = PoolE(w);
            if (e >= 1f) return PitY;                        // the pit's dry floor
            // Inside the pond the bed sinks up to 0.5 below the dry floor: at e 0.7 the step gives
            // 0.5 and the height 0.15; at e 0.4 or less it is fully down at -0.1.
            return PitY - 0.5f * Mathf.SmoothStep(0f, 1f, (1f - e) / 0.6f);  // the pond, and the ramp into it
        }

        void MakeCroc()
        {
            // Seed and random stream as for the other animals.
            var c = new Croc { seed = _seedBase++ };
            c.rng = new SwingZooCreatures.Rng(c.seed * 6007 + 3);
            var spec = SwingReptileRig.SpecOf(SwingReptileRig.Kind.Crocodile);
            // Start spot drawn from Basks, where 0 and 7 appear twice.
            c.spot = Basks[c.rng.Int(Basks.Length)];
            if (c.spot == 2) c.spot = 0;   // he spawns on land; the pool is somewhere to go to
            var sp = Spots[c.spot];
            var at = F(sp.x, 0f, sp.y);
            at.y = CrocGround(at);
            // The spot's third value is the starting yaw.
            c.rig = new SwingReptileRig(spec, _animals, at, sp.z, c.seed);
            // Its ground is CrocGround everywhere, which gives the pond its slope.
            c.rig.groundAt = CrocGround;
            c.rig.keep = p => KeepCroc(c, p);
            c.rig.liftTo = 0f;
            c.st = S.Bask;
            // The first bask lasts 15 to 45 s.
            c.next = c.rng.Range(15f, 45f);
            SwingReplay.KeepRig(c.rig.root);

            var body = c.rig.MakeBody("a crocodile", NotInAFilm);
            body.frame = _props;
            // In the pond the body gets the water surface and the bed height; elsewhere a NaN
            // pair, meaning no water.
            body.WaterAt = p => PoolE(p) < 1f
                ? new Vector2(PoolY, CrocGround(p))
                : new Vector2(float.NaN, float.NaN);
            // a blow that would kill it afloat starts its death roll instead
            Action<Vector3, Vector3, float, bool, int, Vector3> round = null;
            // Intercepts every blow. Afloat, not limp and not already rolling, if life minus 44 ×
            // max(0.3, force), times 2.5 on part 4, would reach 0, it wounds, sets life 1 and
            // starts a death roll. A force of 0.2 counts as 0.3, giving 13.2, so life 10 rolls and
            // life 20 does not.
            round = (pt, dir, force, his, part, nrm) =>
            {
                if (!body.Dead && !c.rolling && c.rig.Afloat && !c.rig.limp && body.life - 44f * Mathf.Max(0.3f, force) * (part == 4 ? 2.5f : 1f) <= 0f)
                {
                    // A negative part is resolved to the part nearest the hit point.
                    int p = part >= 0 ? part : body.NearestPart(pt, out _);
                    body.Wounds(p, pt, dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward,
                        force, nrm, null, default);
                    // Life 1 keeps it alive until StepCroc ends the roll and kills it.
                    body.life = 1f;
                    c.rolling = true;
                    c.rollHis = his;
                    c.rollDir = dir;
                    c.rollT = 0f;
                    // Random spin direction, at a rate of 420 to 560.
                    c.rig.rollRate = (c.rng.Next() < 0.5f ? -1f : 1f) * c.rng.Range(420f, 560f);
                    SwingZooCreatures.Say("croc_roll", c.rig.pos + Vector3.up * PitY, 1f, 9f,
                                          ref c.hurtAt, 0.3f, 0, 60f);
                    SwingZooCreatures.Noise(c.rig.pos, 12f, 0.7f);
                }
                else
                {
                    // Every other blow goes to the body's own handler with RoundBy cleared for the
                    // call and restored after it.
                    body.RoundBy = null;
                    body.Round(pt, dir, force, his, part, nrm);
                    body.RoundBy = round;
                }
            };
            body.RoundBy = round;
            // Hurts that leave it standing startle it as hurt, which makes a bolt for the pond
            // more likely.
            body.OnHurt = g => { if (!g.Limp) Startle(c, SwingZooCreatures.Him, true); };
            body.OnDied = (g, his) =>
            {
                c.dead = true;
                // Ends any roll in progress.
                c.rolling = false;
                SwingZooCreatures.Noise(c.rig.pos, 10f, 0.5f);
                Log("the crocodile killed" + (his ? ", his hand" : ""));
            };
            body.OnLimp = (g, limp) =>
            {
                c.rig.limp = limp;
                // A limp or recovering crocodile stops spinning.
                c.rig.rollRate = 0f;
                // when it comes to, put it back on its legs where it lies, kept inside the pit
                if (!limp && !c.dead)
                {
                    // Put back half a trunk ahead of the ragdoll root, on the pit ground, held in
                    // the pit by KeepCroc.
                    var rt = g.RootNow;
                    float kf = g.FacingNow;
                    rt += Quaternion.Euler(0, kf, 0) * Vector3.forward * (spec.trunk * 0.5f);
                    rt.y = CrocGround(rt);
                    c.rig.Place(KeepCroc(c, rt), kf);
                    Startle(c, SwingZooCreatures.Him, true);
                }
            };
            // Removal starts the 90 s clock Spawn reads.
            body.OnGone = g => { c.rig.Destroy(); c.goneAt = Time.time; c.dead = true; };
            _croc = c;
            Log("a crocodile in the pit, at its spot " + c.spot);
        }

        /// <summary>
        /// Keeps a wanted crocodile position inside the pit, with its snout off the glass and its
        /// body off the rocks; while released it only keeps 1.2 inside the house.
        /// </summary>
        Vector3 KeepCroc(Croc c, Vector3 p)
        {
            var v = SwingZooLand.L(p);
            if (SwingZooCreatures.Released(SwingZooPlan.Kind.Reptiles))
            {
                var rr = SwingZooPlan.Reptiles;
                v.x = Mathf.Clamp(v.x, rr.xMin + 1.2f, rr.xMax - 1.2f);
                v.y = Mathf.Clamp(v.y, rr.yMin + 1.2f, rr.yMax - 1.2f);
                return F(v.x, p.y, v.y);
            }
            // stays inside the pit
            v.x = Mathf.Clamp(v.x, 64.65f, 79.35f);
            // Clamped 0.65 inside each pit wall.
            v.y = Mathf.Clamp(v.y, -59.35f, -46.65f);

            // and the snout stays off the glass
            float th = c.rig.yaw * Mathf.Deg2Rad;
            // Facing in plan units, sin of the yaw for x and cos for y.
            var fwd = new Vector2(Mathf.Sin(th), Mathf.Cos(th));
            var nose = v + fwd * SnoutAhead;
            float slide = 0f;
            // slide is how far the trunk must move back along its facing for the snout to sit 0.3
            // inside every wall: facing west from x 65, the snout is at 63.535, so slide is 0.765
            // and the trunk goes to 65.765.
            if (fwd.x < -0.05f) slide = Mathf.Max(slide, (64.3f - nose.x) / -fwd.x);
            if (fwd.x > 0.05f) slide = Mathf.Max(slide, (nose.x - 79.7f) / fwd.x);
            if (fwd.y < -0.05f) slide = Mathf.Max(slide, (-59.7f - nose.y) / -fwd.y);
            if (fwd.y > 0.05f) slide = Mathf.Max(slide, (nose.y + 46.3f) / fwd.y);
            // At most 1.5 per call; facing components under 0.05 are ignored.
            if (slide > 0f)
                v -= fwd * Mathf.Min(slide, 1.5f);

            // Each rock pushes the point out to 1.4 from its centre; a point exactly on a centre
            // is left where it is.
            for (int i = 0; i < Rocks.Length; i++)
            {
                var d = v - Rocks[i];
                float m = d.magnitude;
                float R = 0.7f + 0.7f;          // the rock's 0.7 m, and the crocodile's 0.7 m of bulk around it
                if (m < R && m > 0.0001f) v = Rocks[i] + d / m * R;
            }
            return F(v.x, p.y, v.y);
        }

        /// <summary>
        /// Breadth-first search over Ways from the current spot; the path lists the spots after the
        /// current one, ending at the target. From spot 0 to 4 it gives 1, 3, 4. A target equal to
        /// the current spot, or one that cannot be reached, gives a path of just that target.
        /// </summary>
        void Route(Croc c, int to)
        {
            c.path.Clear();
            if (to == c.spot) { c.path.Add(to); return; }
            var cameFrom = new int[Spots.Length];
            for (int i = 0; i < cameFrom.Length; i++) cameFrom[i] = -2;
            var queue = new Queue<int>();
            queue.Enqueue(c.spot);
            cameFrom[c.spot] = -1;
            while (queue.Count > 0)
            {
                int n = queue.Dequeue();
                if (n == to) break;
                foreach (int w in Ways[n])
                {
                    if (cameFrom[w] == -2) { cameFrom[w] = n; queue.Enqueue(w); }
                }
            }
            if (cameFrom[to] == -2) { c.path.Add(to); return; }
            // Walks back from the target through cameFrom, inserting each spot at the front.
            for (int i = to; i != -1 && i != c.spot; i = cameFrom[i]) c.path.Insert(0, i);
        }

        /// <summary>
        /// Nearest spot by plan distance; ties keep the lower index.
        /// </summary>
        int NearestSpot(Vector3 w)
        {
            var v = SwingZooLand.L(w);
            int best = 0;
            float bestD = float.MaxValue;
            for (int i = 0; i < Spots.Length; i++)
            {
                float d = (new Vector2(Spots[i].x, Spots[i].y) - v).sqrMagnitude;
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Opens the mouth, looks at the source, hisses and sets Startled with a 6 s cooldown; a
        /// dead or lunging crocodile ignores it.
        /// </summary>
        void Startle(Croc c, Vector3 from, bool hurt)
        {
            if (c.dead || c.st == S.Lunge) return;
            c.gape = 1f;
            c.rig.gapeTo = 1f;
            c.rig.hasLook = true;
            c.rig.look = from;
            SwingZooCreatures.Say("croc_hiss", c.rig.HeadAt, 1f, 7f, ref c.hissAt, 1.2f, c.rng.Next(), 45f);
            c.st = S.Startled;
            c.t = 0f;
            c.cool = 6f;
            // The current spot is recomputed so any route starts from where it stands.
            c.spot = NearestSpot(c.rig.pos);
            // near the pond, it often bolts into the water
            if (!c.rig.Afloat && (c.spot == 1 || c.spot == 3 || c.spot == 0)
                && c.rng.Next() < (hurt ? 0.9f : 0.6f))
            {
                // On land at spot 0, 1 or 3 it bolts for the pond, 90% of the time when hurt and
                // 60% otherwise, fast and low.
                Route(c, 2);
                c.rig.want = 1.3f;
                c.rig.liftTo = 0.25f;
                return;
            }
            // Otherwise it has no route, and Startled holds it in place for about 1.8 s.
            c.path.Clear();
        }

        /// <summary>
        /// Spots in plan units, each with a facing yaw in degrees as z.
        /// </summary>
        static readonly Vector3[] Spots =
        {
            new Vector3(67.6f, -50.7f, 90),   // under the basking lamp
            new Vector3(71.2f, -51.3f, 90),
            new Vector3(75f, -50f, 90),       // the pond
            new Vector3(76.2f, -53.5f, 90),
            new Vector3(79f, -53.8f, 180),
            new Vector3(79f, -57.6f, 225),
            new Vector3(75f, -58.7f, 270),
            new Vector3(70f, -58.7f, 270),
            new Vector3(67.6f, -58.9f, 270),
        };
        /// <summary>
        /// Neighbours of each spot; every link appears in both lists, so routes run both ways.
        /// </summary>
        static readonly int[][] Ways =
        {
            new[] { 1 }, new[] { 0, 2, 3 }, new[] { 1, 3 }, new[] { 1, 2, 4 },
            new[] { 3, 5 }, new[] { 4, 6 }, new[] { 5, 7 }, new[] { 6, 8 }, new[] { 7 },
        };
        /// <summary>
        /// Uniform draws from this list pick 0 and 7 twice as often as the others; 2 is the pond.
        /// </summary>
        static readonly int[] Basks = { 0, 3, 7, 6, 2, 0, 7 };

        /// <summary>
        /// A lunge lane: where the crocodile waits, the pane it charges at, and the yaw it must
        /// face.
        /// </summary>
        struct Lane
        {
            public Vector2 start, glass;
            public float yaw;   // the yaw he holds his head at, squared on the glass
        }
        /// <summary>
        /// West, north and east lanes, in the order Prep assigns them.
        /// </summary>
        static readonly Lane[] Lanes =
        {
            new Lane { start = new Vector2(67.8f, -50.9f), glass = new Vector2(64.2f, -50.9f), yaw = 270 },
            new Lane { start = new Vector2(69f, -51.4f), glass = new Vector2(69f, -46.2f), yaw = 0 },
            new Lane { start = new Vector2(76f, -53.4f), glass = new Vector2(79.8f, -53.4f), yaw = 90 },
        };

        /// <summary>
        /// Steps the crocodile: LOD, a death roll if one is running, pool depth, startle, watching
        /// at the glass, then the state machine, mouth, eyes and the rig.
        /// </summary>
        void StepCroc(Croc c, float dt)
        {
            var rg = c.rig;
            // A dead crocodile is still stepped while rolling, so the roll can finish.
            if (rg == null || (c.dead && !c.rolling)) return;
            if (rg.limp) return;
            int lod = SwingZooCreatures.Lod(rg.pos);
            if (lod >= 3)
            {
                if (c.awake) { rg.Show(false); c.awake = false; }
                return;
            }
            if (!c.awake) { rg.Show(true); c.awake = true; }
            c.acc += dt;
            // The same every-third-frame saving as the lizards.
            if (lod == 2 && (++c.skip % 3) != 0) return;
            dt = c.acc; c.acc = 0f;

            c.t += dt;
            c.cool -= dt;
            var spec = rg.spec;
            float night = SwingZooCreatures.Night;

            var place = rg.HeadAt;
            // During a roll it stops moving, keeps the mouth mostly open and spins, then hands
            // death to the gore body with the blow's direction plus a lift.
            if (c.rolling)
            {
                c.rollT += dt;
                rg.hasGoal = false;
                rg.want = 0f;
                rg.gapeTo = 0.8f;
                if (c.rollT > 0.45f)
                    SwingZooCreatures.Say("croc_roll", rg.pos + Vector3.up * PitY, 0.8f, 9f, ref c.slideAt, 0.6f, c.rng.Next(), 60f);
                rg.Step(dt, true);
                // The end threshold is drawn again each tick, from 1.6 to 1.7 s.
                if (c.rollT > c.rng.Range(1.3f, 1.4f) + 0.3f)
                {
                    c.rolling = false;
                    rg.rollRate = 0f;
                    // into the gore system, so the head and legs come off
                    var b = rg.body;
                    if (b == null) return;
                    b.Die(c.rollDir.normalized * 1.2f + Vector3.up * 0.5f, c.rollHis, c.rollDir);
                }
                return;
            }

            // into the water: deep enough that the body is mostly submerged
            bool deep = PoolE(rg.pos) < 0.55f;
            // Floats once PoolE is under 0.55, that is within about 74% of the pond's radii.
            rg.floating = deep;
            rg.waterY = PoolY;
            // A splash-in or climb-out sound each time that changes.
            if (deep != c.inPool)
            {
                c.inPool = deep;
                SwingZooCreatures.Say("croc_slide", rg.pos + Vector3.up * 0.3f, deep ? 1f : 0.7f,
                                      7f, ref c.slideAt, 1.5f, c.rng.Next(), 45f);
            }

            if (c.cool <= 0 && SwingZooCreatures.Startle(place, 1f, 0.35f) > 0.3f
                && SwingZooCreatures.NoiseFrom(place, 1f, PitY, out var nz))
                Startle(c, nz, false);

            // him at the glass of the west, north or east wall
            bool him = SwingZooCreatures.Watcher(rg.pos, 12f, out var h, out _);
            var hv = SwingZooLand.L(h);
            // Watching counts only when he is under 3.2 high and in a strip about 2.2 wide outside
            // the west, north or east glass; the south wall has no lane.
            bool nearGlass = him && h.y < 3.2f &&
                             ((hv.x < 64.2f && hv.x > 62f && hv.y > -60f && hv.y < -46f) ||
                              (hv.y > -46.2f && hv.y < -44f && hv.x > 64f && hv.x < 80f) ||
                              (hv.x > 79.8f && hv.x < 82f && hv.y > -60f && hv.y < -46f));
            // Drains at the same rate it builds.
            c.watched = nearGlass ? c.watched + dt : Mathf.Max(0f, c.watched - dt);
            rg.hasLook = false;
            // Looks at him within 9 of its head, unless lunging.
            if (him && Vector3.Distance(h, place) < 9f && c.st != S.Lunge)
            {
                rg.hasLook = true;
                rg.look = h;
            }

            // Target gape for this tick; a state may raise it.
            float move = 0f;
            switch (c.st)
            {
                // Bask: lie flat, gape in the heat by day, and wait for a lunge chance or the
                // timer.
                case S.Bask:
                {
                    rg.liftTo = 0f;
                    rg.want = 0f;
                    rg.hasGoal = false;
                    // it gapes in the heat, now and then, by day
                    move = night < 0.5f && Mathf.Repeat(c.t * 0.013f + c.seed * 0.37f, 1f) < 0.6f
                        ? 0.72f : 0f;
                    // Watched past a threshold drawn each tick from 3.5 to 4 s, with no cooldown
                    // and by day, it prepares to lunge.
                    if (nearGlass && c.watched > c.rng.Range(3.5f, 4f) && c.cool <= 0 && night < 0.6f)
                        Prep(c, hv);
                    else
                    {
                        if (nearGlass && c.watched > 9)
                            SwingZooCreatures.Say("croc_hiss", place, 0.55f, 6f, ref c.hissAt, 11f, c.rng.Next(), 30f);
                        if (him && c.rng.Next() < dt * 0.01f)
                            SwingZooCreatures.Say("croc_growl", place, 0.8f, 8f, ref c.growlAt, 25f, c.rng.Next(), 40f);
                        c.next -= dt;
                        if (c.next <= 0f)
                        {
                            // At night it heads for spot 2 or spot 1 beside it; by day for a
                            // basking spot. Drawing the current spot sends it to the pond instead.
                            int to = night > 0.6f
                                ? (c.rng.Next() < 0.5f ? 2 : 1)
                                : Basks[c.rng.Int(Basks.Length)];
                            if (to == c.spot) to = 2;
                            Route(c, to);
                            c.st = S.Walk;
                            c.t = 0;
                        }
                    }
                    break;
                }

                case S.Startled:
                case S.Walk:
                {
                    // Startled: mouth open for the first 1.6 s; with no route it stands until 1.8
                    // s, then pools or basks by where it is.
                    if (c.st == S.Startled)
                    {
                        move = c.t < 1.6f ? 1f : 0f;
                        if (c.path.Count == 0)
                        {
                            rg.hasGoal = false;
                            rg.want = 0f;
                            if (c.t > 1.8f) { c.st = c.spot == 2 ? S.Pool : S.Bask; c.t = 0; c.next = c.rng.Range(20f, 50f); }
                            break;
                        }
                    }
                    // Route done: at the pond it pools for 15 to 45 s, elsewhere it basks for 25
                    // to 70 s, or 9999 at night.
                    if (c.path.Count == 0)
                    {
                        c.st = c.spot == 2 ? S.Pool : S.Bask;
                        c.t = 0;
                        c.next = c.spot == 2 ? c.rng.Range(15f, 45f) : (night > 0.6f ? 9999f : c.rng.Range(25f, 70f));
                        rg.hasGoal = false;
                        rg.want = 0f;
                        break;
                    }
                    // Heads for the first spot on the route and moves on when within 0.45 of it.
                    int leg = c.path[0];
                    var goal = F(Spots[leg].x, 0f, Spots[leg].y);
                    float dist = Vector2.Distance(SwingZooLand.L(rg.pos), new Vector2(Spots[leg].x, Spots[leg].y));
                    // Walks high when more than 3.2 away or with more spots to go and slides low
                    // for the last stretch; in deep water it stays flat.
                    bool far = dist > 3.2f || c.path.Count > 1;     // a long haul is walked high
                    if (c.st == S.Walk)
                    {
                        // swims low in the water, walks high on a long way, slides the last of it
                        rg.liftTo = deep ? 0f : (far ? 0.95f : 0.12f);
                        rg.want = far ? spec.walk : spec.walk * 0.6f;
                    }
                    rg.hasGoal = true;
                    rg.goal = goal;
                    // A startled crocodile turns twice as fast.
                    rg.turnMax = c.st == S.Startled ? 90f : 45f;
                    if (dist < 0.45f)
                    {
                        c.spot = leg;
                        c.path.RemoveAt(0);
                    }
                    // Crawl sounds on land come faster as speed rises toward twice the walk speed.
                    if (rg.speed > 0.08f && !deep)
                        SwingZooCreatures.Say("croc_crawl", rg.pos, Mathf.Clamp01(0.4f + rg.speed), 6f,
                                              ref c.crawlAt, Mathf.Lerp(1.6f, 0.7f, rg.speed / Mathf.Max(0.1f, spec.walk * 2f)), c.rng.Next(), 30f);
                    break;
                }

                // Pool: drifts slowly around the pond's centre, up to 0.6 in x and 0.35 in y, with
                // a seed-based phase, until a lunge chance or its daytime timer.
                case S.Pool:
                {
                    rg.liftTo = 0f;
                    rg.want = 0.06f;
                    rg.hasGoal = true;
                    rg.goal = F(Pool.x + Mathf.Sin(c.t * 0.11f + c.seed) * 0.6f, 0f,
                                Pool.y + Mathf.Cos(c.t * 0.09f + c.seed) * 0.35f);
                    if (nearGlass && c.watched > 5f && c.cool <= 0 && night < 0.6f)
                        Prep(c, hv);
                    else
                    {
                        c.next -= dt;
                        if (c.next <= 0f && night < 0.6f)
                        {
                            Route(c, Basks[c.rng.Int(Basks.Length)]);
                            c.st = S.Walk;
                            c.t = 0;
                        }
                    }
                    break;
                }

                // Prep: walk to the lane's start, turn to the lane's yaw, then hold still; it
                // gives up if he leaves the glass or after 25 s.
                case S.Prep:
                {
                    var L = Lanes[c.lane];
                    if (!nearGlass)
                    {
                        c.st = S.Bask;
                        c.next = c.rng.Range(10f, 25f);
                        rg.hasGoal = false;
                        break;
                    }
                    // Walks high from more than 3 away and low for the last of it.
                    float dist = Vector2.Distance(SwingZooLand.L(rg.pos), L.start);
                    rg.liftTo = dist > 3f ? 0.9f : 0.15f;
                    rg.turnMax = 45f;
                    if (dist > 0.35f)
                    {
                        rg.hasGoal = true;
                        rg.goal = F(L.start.x, 0f, L.start.y);
                        rg.want = dist > 3f ? spec.walk : spec.walk * 0.6f;
                    }
                    else if (Mathf.Abs(Mathf.DeltaAngle(rg.yaw, L.yaw)) > 8f)
                    {
                        // Once within 0.35, it turns by creeping toward a point 0.6 ahead along
                        // the lane's yaw until within 8 degrees.
                        rg.hasGoal = true;
                        rg.goal = rg.pos + Quaternion.Euler(0, L.yaw, 0) * Vector3.forward * 0.6f;
                        rg.want = 0.12f;
                    }
                    else
                    {
                        rg.hasGoal = false;
                        rg.want = 0f;
                        c.st = S.Still;
                        c.t = 0;
                        c.next = c.rng.Range(1.8f, 4.5f);
                    }
                    if (rg.speed > 0.08f)
                        SwingZooCreatures.Say("croc_crawl", rg.pos, 0.6f, 6f, ref c.crawlAt, 1.2f, c.rng.Next(), 30f);
                    // After 25 s of trying it basks, with a 15 s cooldown.
                    if (c.t > 25f) { c.st = S.Bask; c.next = c.rng.Range(10f, 30f); c.cool = 15f; }
                    break;
                }

                // Still: waits 1.8 to 4.5 s on the lane, then lunges if he is still at the glass.
                case S.Still:
                {
                    rg.liftTo = 0.15f;
                    rg.want = 0f;
                    rg.hasGoal = false;
                    if (!nearGlass) { c.st = S.Bask; c.next = c.rng.Range(10f, 25f); }
                    else if (c.t > c.next) Lunge(c);
                    break;
                }

                // Lunge: charges high and fast with a narrow turn; the snap comes when the snout
                // is within 0.22 of the pane, after 0.75 s, or when the rig drops its goal.
                case S.Lunge:
                {
                    var L = Lanes[c.lane];
                    var glass = F(L.glass.x, 1.1f, L.glass.y);
                    float dist = Vector2.Distance(SwingZooLand.L(rg.Snout), L.glass);
                    rg.liftTo = 0.8f;
                    rg.frontTo = c.t < 0.5f ? 0.3f : 0.1f;
                    rg.turnMax = 20f;
                    move = 1f;
                    if (c.next < 0f) move = 0f;      // the snap is done: stop gaping
                    if (c.next >= 0f && (dist < 0.22f || c.t > 0.75f || !rg.hasGoal))
                    {
                        // next -1 marks the snap as done for the gape code below.
                        c.next = -1f;
                        rg.gapeTo = 0f;
                        c.gape = 0f;
                        rg.hasGoal = false;
                        rg.want = 0f;
                        SwingZooCreatures.Say("croc_snap", rg.Snout, 1f, 8f, ref c.growlAt, 0.2f, 0, 60f);
                        // A thud at the pane, played in the scene.
                        SwingSfx.Scene("shark_glass_thud", glass, Depth, 6f, 22000f);
                        SwingZooCreatures.Noise(glass, 10f, 0.5f);
                        c.t = 0f;
                        // Holds for 2.5 to 5 s before heading off.
                        c.st = S.Hold;
                        c.next = c.rng.Range(2.5f, 5f);
                    }
                    if (rg.speed > 0.5f && rg.Footfall >= 0)
                        SwingZooCreatures.Say("croc_crawl", rg.pos, 1f, 6f, ref c.crawlAt, 0.18f, c.rng.Next(), 40f);
                    break;
                }

                // Hold: lowered, a growl between 0.8 and 1 s, then a route from its nearest spot
                // to a basking spot, with a 14 to 26 s cooldown and watching reset.
                case S.Hold:
                {
                    rg.frontTo = 0f;
                    rg.liftTo = 0.3f;
                    rg.want = 0f;
                    if (c.t > 0.8f && c.t < 1f)
                        SwingZooCreatures.Say("croc_growl", place, 0.9f, 8f, ref c.growlAt, 8f, c.rng.Next(), 40f);
                    if (c.t > c.next)
                    {
                        c.spot = NearestSpot(rg.pos);
                        Route(c, Basks[c.rng.Int(Basks.Length)]);
                        c.st = S.Walk;
                        c.t = 0;
                        c.cool = c.rng.Range(14f, 26f);
                        c.watched = 0;
                    }
                    break;
                }
            }

            // at night a long bask away from the pond ends soon
            if (night > 0.6f && c.st == S.Bask && c.spot != 2 && c.spot != 1 && c.next > 30f) c.next = 2f;

            // Outside the lunge and hold, the gape eases toward this tick's target, opening on 0.7
            // and closing on 0.5.
            if (c.st != S.Lunge && c.st != S.Hold)
            {
                c.gape = SwingZooCreatures.Damp(c.gape, move, ref c.gapeV,
                                                move > c.gape ? 0.7f : 0.5f, dt);
                rg.gapeTo = c.gape;
            }
            else if (c.st == S.Lunge && c.next >= 0f) rg.gapeTo = 1f;     // wide open on the way in
            // Eyes shut at night while basking or pooling and not watched.
            bool asleep = night > 0.6f && (c.st == S.Bask || c.st == S.Pool) && !him;
            c.shut = SwingZooCreatures.Damp(c.shut, asleep ? 1f : 0f, ref c.shutV,
                                            asleep ? 3f : 0.2f, dt);
            rg.shut = c.shut;
            // Only the lunge and hold keep the front raised.
            if (c.st != S.Lunge && c.st != S.Hold) rg.frontTo = 0f;
            rg.Step(dt, lod < 2 || (c.skip % 3) == 0);
        }

        /// <summary>
        /// Chooses the lane on the side he stands, testing west, then north, then east; a point
        /// matching none leaves the state unchanged. In the north-west corner, at (63, -45), the
        /// west lane wins.
        /// </summary>
        void Prep(Croc c, Vector2 him)
        {
            int lane = -1;
            if (him.x < 64.2f) lane = 0;
            else if (him.y > -46.2f) lane = 1;
            else if (him.x > 79.8f) lane = 2;
            if (lane < 0) return;

            c.lane = lane;
            c.st = S.Prep;
            c.t = 0;
        }

        /// <summary>
        /// Aims the charge at a point SnoutAhead + 0.05 short of the pane along the lane: for the
        /// west lane that is x 64.2 + 1.515 = 65.715 at y -50.9. The hiss and next = 1 start the
        /// Lunge state.
        /// </summary>
        void Lunge(Croc c)
        {
            var L = Lanes[c.lane];
            var rg = c.rig;
            var to = (L.glass - L.start).normalized;
            // to a point short of the glass, so the snout stops at the pane
            var set = L.glass - to * (SnoutAhead + 0.05f);
            rg.hasGoal = true;
            rg.goal = F(set.x, 0f, set.y);
            // Much faster than the walk, for a short burst.
            rg.want = 3.2f;
            rg.turnMax = 20f;
            c.st = S.Lunge;
            c.t = 0;
            c.next = 1f;
            SwingZooCreatures.Say("croc_hiss", rg.HeadAt, 0.9f, 7f, ref c.hissAt, 0.5f, 0, 45f);
        }

        // ------------------------------------------------------------------ the data

        sealed class Tank
        {
            public string name;
            /// <summary>
            /// Back wall's centre at the floor, in world units; W and Local use it as the origin,
            /// with a along the width and d inward toward the glass.
            /// </summary>
            public Vector3 back;
            public Vector3 along;
            public Vector3 inward;
            /// <summary>
            /// Half the tank's width along the along axis.
            /// </summary>
            public float halfW;
            /// <summary>
            /// Rock centre: rockA along, rockD inward.
            /// </summary>
            public float rockA;
            public float rockD;
            /// <summary>
            /// Rock semi-axes along and inward; rockH is its height above the floor.
            /// </summary>
            public float rockRA;
            public float rockRD;
            public float rockH;
            /// <summary>
            /// Along offset of the heat lamp.
            /// </summary>
            public float lampA;
            public bool sand;
            public Light lamp;
            public Bounds bounds;

            /// <summary>
            /// World point at along offset a and inward offset d, with y set outright rather than
            /// added.
            /// </summary>
            public Vector3 W(float a, float d, float y)
            {
                var w = back + along * a + inward * d;
                w.y = y;
                return w;
            }

            /// <summary>
            /// Inverse of W for the horizontal part: the offsets come from dot products with the
            /// unit axes, and height drops out since the axes are level.
            /// </summary>
            public void Local(Vector3 w, out float a, out float d)
            {
                var o = w - back;
                a = Vector3.Dot(o, along);
                d = Vector3.Dot(o, inward);
            }

            // the floor, raised over the basking rock
            public float Ground(Vector3 w)
            {
                // Height over the rock's ellipse: at its centre FloorY + rockH; halfway out along
                // rockRA e is 0.25 and the rise is rockH × 0.866.
                Local(w, out float a, out float d);
                float ea = (a - rockA) / rockRA;
                float ed = (d - rockD) / rockRD;
                float e = ea * ea + ed * ed;
                return FloorY + (e < 1f ? rockH * Mathf.Sqrt(1f - e) : 0f);
            }

            /// <summary>
            /// Point on the glass line at d 0.87, opposite p but 0.15 off each end, at height y.
            /// </summary>
            public Vector3 Glass(Vector3 p, float y)
            {
                Local(p, out float a, out _);
                return W(Mathf.Clamp(a, -halfW + 0.15f, halfW - 0.15f), 0.87f, y);
            }

            /// <summary>
            /// True when p stands in front of the glass, from 0.05 behind it to m in front, within
            /// 0.6 past each end and below 3.52.
            /// </summary>
            public bool Front(Vector3 p, float m)
            {
                Local(p, out float a, out float d);
                return d > Depth - 0.05f && d < Depth + m && Mathf.Abs(a) < halfW + 0.6f && p.y < 3.52f;
            }
        }

        /// <summary>
        /// Per-snake record: its SwingSnake and body, its tank, state timers, sound spacing times
        /// and random stream.
        /// </summary>
        sealed class Snake
        {
            public SwingSnake s;
            public Tank tank;
            public SwingSnake.Look look;
            public float len;
            public int seed;
            public Transform[] bones;
            public SkinnedMeshRenderer smr;
            public SwingGoreBody body;
            public S st;
            /// <summary>
            /// Seconds since the state was entered.
            /// </summary>
            public float t;
            /// <summary>
            /// Countdown for the Rest state.
            /// </summary>
            public float next;
            public float watched;
            public float strikeAfter;
            public float cool;
            public float react;
            public float lastHead;
            public Vector3 strikeAt;
            /// <summary>
            /// Coil waypoint index, Wander goals left, or Strike phase, depending on the state.
            /// </summary>
            public int leg;
            public bool dead;
            public bool limp;
            public float hissAt;
            public float rattleAt;
            public float slitherAt;
            public float hurtAt;
            public Vector3 prevHead;
            public SwingZooCreatures.Rng rng;
            /// <summary>
            /// Starts true, so the first out-of-range tick runs Rest and hides it.
            /// </summary>
            public bool awake = true;
            /// <summary>
            /// -1 until the body is gone, then the time it went.
            /// </summary>
            public float goneAt = -1f;
        }

        /// <summary>
        /// Per-lizard record: its rig, tank, state, timers, sound spacing and LOD stepping.
        /// </summary>
        sealed class Lizard
        {
            public SwingReptileRig rig;
            public Tank tank;
            public SwingReptileRig.Kind kind;
            public int seed;
            public S st;
            public float t;
            public float next;
            public float watched;
            public float dispAt;
            public float cool;
            public Vector3 from;
            public bool dead;
            public float clawAt;
            public float flickAt;
            public float hissAt;
            public float shut;
            public float shutV;
            public SwingZooCreatures.Rng rng;
            /// <summary>
            /// Time saved up across skipped LOD 2 frames, and the frame counter that picks every
            /// third.
            /// </summary>
            public float acc;
            public int skip;
            public float goneAt = -1f;
            public bool awake = true;
        }

        /// <summary>
        /// Crocodile record: rig, state, timers, gape and eye damping, death roll, route and lane.
        /// </summary>
        sealed class Croc
        {
            public SwingReptileRig rig;
            public int seed;
            public S st;
            public float t;
            public float next;
            public float watched;
            public float gape;
            public float gapeV;
            public float shut;
            public float shutV;
            public float cool;
            public bool dead;
            public bool rolling;
            public bool rollHis;
            public bool inPool;
            /// <summary>
            /// The spot it last reached or was snapped to; routes start here.
            /// </summary>
            public int spot;
            public Vector3 rollDir;
            public float crawlAt;
            public float hissAt;
            public float growlAt;
            public float hurtAt;
            public float slideAt;
            public float rollT;
            public SwingZooCreatures.Rng rng;
            public float acc;
            public int skip;
            /// <summary>
            /// -1 until Prep picks a lane.
            /// </summary>
            public int lane = -1;
            /// <summary>
            /// Remaining spots on the route, the next one first.
            /// </summary>
            public readonly List<int> path = new List<int>(8);
            public float goneAt = -1f;
            public bool awake = true;
        }

        /// <summary>
        /// States shared by all three animals: snakes use Rest to Startled, lizards Bask, Walk,
        /// Display, Scuttle and Freeze, and the crocodile Bask, Walk, Startled, Pool, Prep, Still,
        /// Lunge and Hold.
        /// </summary>
        enum S
        {
            Rest,
            Wander,
            Coil,
            Watch,
            Strike,
            Startled,
            Bask,
            Walk,
            Display,
            Scuttle,
            Freeze,
            Pool,
            Prep,
            Still,
            Lunge,
            Hold,
            Night,
        }
    }
}
