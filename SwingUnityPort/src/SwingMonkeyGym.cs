/*
 * Builds a climbing graph for monkeys in one of two places, the island in the lake or the monkey
 * house, and answers geometry and routing questions about it. Each factory fills the surface and
 * pole lists through Add and AddPole, whose list index becomes the id that edges, stops and spots
 * refer to. It then turns pole stops into climb edges with PoleEdges and runs Check against the
 * drawn timber mesh. On the island, ground heights come from a grid that HeightField rasterises
 * once and Floor samples; the house uses one flat floor height. Route searches the edges
 * breadth-first from one surface id to another.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// What the monkeys can climb. This holds the surfaces they stand or hang
    /// on: the ground, platforms, a rope, sills and bars. It also holds the
    /// poles that join those surfaces, the moves from one surface to another,
    /// and the spots where a monkey rests.
    ///
    /// THE ISLAND has two climbing frames with two platforms each, and a rope
    /// between their high platforms. It also has the shelter's roof and a tall
    /// tree with one small branch near its top.
    ///
    /// THE HOUSE has sills along its four walls. It also has three posts, each
    /// with a crossbar, and the crossbars can be leapt between.
    /// </summary>
    public sealed class SwingMonkeyGym
    {
        /// <summary>
        /// Set once by the constructor. It switches Floor, OnIsland, KeepOnFloor and InBush between
        /// the flat house floor and the island's circle and height grid.
        /// </summary>
        public readonly bool house;
        /// <summary>
        /// centre and radius describe the island's walkable circle. House sets radius to zero and
        /// relies on floor and floorY instead.
        /// </summary>
        public Vector3 centre;
        public float radius;
        /// <summary>
        /// The house floor rectangle in world x and z, inset 0.4 from the plan's outline; its y
        /// holds world z.
        /// </summary>
        public Rect floor;
        public float floorY;

        public enum Kind { Ground, Deck, Rope, Ledge, Bar }
        public enum Move { Pole, Leap, Step, BarLeap, Mount }

        /// <summary>
        /// One climbable surface. Decks, ledges and the ground use c as the centre, with ax and az
        /// as the axes and hx and hz as the half-widths along them. Ropes and bars use the
        /// endpoints a and b with thickness r, and c is set afterwards to their midpoint.
        /// </summary>
        public sealed class Surf
        {
            public int id;
            public string name;
            public Kind kind;

            public Vector3 c;
            public Vector3 ax, az;
            public float hx, hz;
            public Vector3 a, b;
            public float r;
            /// <summary>
            /// True for surfaces counted as high up. Frame platforms set it when their height above
            /// the frame's base is more than 3.
            /// </summary>
            public bool high;

            public float Top => c.y;
        }

        /// <summary>
        /// A climbing pole. Its stops list where along it a surface can be joined, and PoleEdges
        /// turns every ordered pair of stops into a climb edge.
        /// </summary>
        public sealed class Pole
        {
            public int id;
            public Vector3 foot, top;
            public float r;
            /// <summary>
            /// Horizontal unit direction that stop spots are offset along: ground stops sit out
            /// along it, and on the frames the deck stops sit back against it.
            /// </summary>
            public Vector3 face;
            public bool tree;
            public readonly List<Stop> stops = new List<Stop>(4);

            public Vector3 Axis => (top - foot).normalized;
            public float Len => Vector3.Distance(foot, top);
            /// <summary>
            /// The point h along the pole from its foot, so At(Len) is the top.
            /// </summary>
            public Vector3 At(float h) => foot + Axis * h;
        }

        /// <summary>
        /// A place on a pole. surf is the surface id joined there, h is the climb from the foot,
        /// spot is where the monkey stands on that surface, and deck is true for platform stops.
        /// </summary>
        public struct Stop { public int surf; public float h; public Vector3 spot; public bool deck; }

        /// <summary>
        /// One directed move from surface id from to surface id to, starting at point a and ending
        /// at point b. Only Pole moves set pole and the heights h0 and h1; other moves leave pole
        /// at -1.
        /// </summary>
        public sealed class Edge
        {
            public int from, to;
            public Move move;
            public int pole = -1;
            public float h0, h1;
            public Vector3 a, b;
        }

        public const float BarY = 4.5f;        // the crossbars' height

        /// <summary>
        /// Indices in these lists are the ids stored in Surf.id, Pole.id, Edge.from and to,
        /// Stop.surf and Spot.surf. Entries must therefore only be appended, never removed or
        /// reordered.
        /// </summary>
        public readonly List<Surf> surfs = new List<Surf>(16);
        public readonly List<Pole> poles = new List<Pole>(16);
        public readonly List<Edge> edges = new List<Edge>(64);
        public readonly List<Spot> spots = new List<Spot>(64);
        /// <summary>The sills' lines, as from-x, from-z, to-x, to-z.</summary>
        public readonly List<Vector4> glass = new List<Vector4>(6);

        /// <summary>
        /// Grid cells that no dome or rock triangle covers are given bedY, and Floor returns it for
        /// points off the grid.
        /// </summary>
        public float waterY = 0.07f, bedY = -0.9f;

        /// <summary>
        /// Private, so instances come only from Island and House.
        /// </summary>
        SwingMonkeyGym(bool house) { this.house = house; }

        /// <summary>
        /// Shorthand for the plan's conversion of plan coordinates u and v, with height y, into a
        /// world position.
        /// </summary>
        static Vector3 W(float u, float y, float v) => SwingZooPlan.W(u, y, v);

        // ------------------------------ THE ISLAND ------------------------------

        public static SwingMonkeyGym Island()
        {
            // Nothing is built until the zoo plan is ready, so callers must handle null.
            if (!SwingZooPlan.Ready) return null;
            var g = new SwingMonkeyGym(false);
            var o = SwingZooPlan.Lake;
            float R = 14f;

            g.centre = W(o.x, 0f, o.y);
            g.radius = R - 0.35f;
            // Added first, so the ground always has id 0. SurfAt and the hard-coded platform ids
            // below rely on this.
            var ground = g.Add(new Surf { name = "the island", kind = Kind.Ground, c = g.centre });

            // Must run before anything calls Floor, because the uprights, the tree and the ground
            // spots all take their foot height from the grid.
            g.HeightField(R);

            // Two frames, over the grass either side of the ropes.
            void Frame(Vector2 at, float side, float height, float yaw, string name)
            {
                // Frame adds two square platforms, four corner uprights that reach both, and
                // resting spots. side is the half-width of the square of uprights, height is their
                // length, and yaw turns the frame about the vertical.
                var yw = Quaternion.Euler(0f, yaw, 0f);
                var axX = yw * Vector3.right;
                var axZ = yw * Vector3.forward;
                var bace = W(at.x, 1.2f, at.y);

                // Holds the ids of the low and high platforms, in that order.
                int[] L = new int[2];
                for (int k = 0; k < 2; ++k)
                {
                    // The low platform sits at 38 percent of the frame's height and the high one
                    // at 75 percent. For the tall frame (height 7) that gives 2.66 and 5.25, and
                    // for the short one (5.6) it gives 2.128 and 4.2, so in each frame only the
                    // high platform passes 3.
                    float h = height * (k == 0 ? 0.38f : 0.75f);
                    // Each platform's half-width reaches 0.15 beyond the uprights, so the corner
                    // poles stand just inside its edge.
                    var p = g.Add(new Surf
                    {
                        name = name + (k == 0 ? "'s low platform" : "'s high platform"),
                        kind = Kind.Deck,
                        c = bace + Vector3.up * (h + 0.06f),
                        ax = axX, az = axZ, hx = side + 0.15f, hz = side + 0.15f,
                        high = h > 3f
                    });
                    L[k] = p.id;
                }

                // The uprights, at the frame's corners.
                for (int k = 0; k < 4; ++k)
                {
                    // Bit 0 of k picks the x side and bit 1 picks the z side. So k = 0, 1, 2 and 3
                    // give the corners (-,-), (+,-), (-,+) and (+,+) before the yaw turns them.
                    var off = yw * new Vector3((k & 1) == 0 ? -side : side, 0f,
                                               (k & 2) == 0 ? -side : side);
                    var p = bace + off;
                    // face is the corner's outward horizontal direction.
                    var pole = g.AddPole(new Pole
                    {
                        foot = new Vector3(p.x, g.Floor(p), p.z),
                        top = p + Vector3.up * height,
                        r = 0.14f,
                        face = new Vector3(off.x, 0f, off.z).normalized
                    });
                    // Each upright gets three stops: the ground, 0.42 outside the pole, then each
                    // platform, 0.42 inside it so the spot lands on the deck. PoleEdges therefore
                    // gives every upright six climb edges.
                    pole.stops.Add(new Stop { surf = ground.id, h = 0f,
                                              spot = pole.foot + pole.face * 0.42f });
                    foreach (int deck in L)
                    {
                        var d = g.surfs[deck];
                        // For deck stops, h is the vertical rise from the pole's foot to the
                        // platform top.
                        float h = d.Top - pole.foot.y;
                        pole.stops.Add(new Stop { surf = deck, h = h,
                            spot = new Vector3(p.x, d.Top, p.z) - pole.face * 0.42f,
                            deck = true });
                    }
                }

                // Resting spots along each platform's edges, and one in the middle.
                foreach (int deck in L)
                {
                    var d = g.surfs[deck];
                    for (int s = 0; s < 4; ++s)
                    {
                        // s picks one of four edge directions (+ax, -ax, +az, -az) together with
                        // the matching half-width.
                        var n = s == 0 ? axX : s == 1 ? -axX : s == 2 ? axZ : -axZ;
                        float half = s < 2 ? d.hx : d.hz;
                        // A little way along, so two monkeys aren't nose to tail.
                        var spot = d.c + n * (half - 0.16f)
                                 + (s < 2 ? axZ : axX) * ((s * 7 % 3 - 1) * 0.5f);
                        // The sideways shift (s*7 % 3 - 1) * 0.5 works out to -0.5, 0, +0.5 and
                        // -0.5 for s = 0 to 3. Each edge spot sits 0.16 in from its edge and faces
                        // outward along n.
                        g.spots.Add(new Spot { at = spot, yaw = Yaw(n), surf = deck,
                                               high = d.high, edge = true });
                    }
                    // The centre spot faces the frame's yaw and is not flagged as an edge.
                    g.spots.Add(new Spot { at = d.c, yaw = yaw, surf = deck, high = d.high });
                }
            }

            // The tall frame and the short one.
            Frame(o + new Vector2(-4f, 3f), 2.2f, 7f, 15f, "the tall frame");
            // The id of the tall frame's high platform: the ground is 0, and the tall frame added
            // ids 1 and 2. Likewise, high below is 4, the short frame's high platform after ids 3
            // and 4. Both values depend on the order of the Add calls above.
            int low = 2;
            Frame(o + new Vector2(5f, -4f), 1.8f, 5.6f, -20f, "the short frame");
            int high = 4;

            // THE ROPE between the two frames' high platforms, stepped onto
            // from either end.
            var rope = g.Add(new Surf
            {
                name = "the rope", kind = Kind.Rope,
                a = W(o.x - 4f, 6.8f, o.y + 3f),
                b = W(o.x + 5f, 5.6f, o.y - 4f),
                r = 0.035f, high = true
            });
            // c is only the rope's midpoint; ropes have no deck axes.
            rope.c = (rope.a + rope.b) * 0.5f;
            // Four Step edges, one each way at each end. The rope's end of each edge sits 0.45 in
            // from the rope's end and is raised by its radius. The platform's end sits 0.25 from
            // the platform centre along the rope's direction. The two edges of a pair share the
            // same two points, reversed.
            g.edges.Add(new Edge { from = low, to = rope.id, move = Move.Step,
                a = g.surfs[low].c + (rope.b - rope.a).normalized * 0.25f,
                b = rope.a + (rope.b - rope.a).normalized * 0.45f + Vector3.up * rope.r });
            g.edges.Add(new Edge { from = rope.id, to = low, move = Move.Step,
                a = rope.a + (rope.b - rope.a).normalized * 0.45f + Vector3.up * rope.r,
                b = g.surfs[low].c + (rope.b - rope.a).normalized * 0.25f });
            g.edges.Add(new Edge { from = high, to = rope.id, move = Move.Step,
                a = g.surfs[high].c - (rope.b - rope.a).normalized * 0.25f,
                b = rope.b - (rope.b - rope.a).normalized * 0.45f + Vector3.up * rope.r });
            g.edges.Add(new Edge { from = rope.id, to = high, move = Move.Step,
                a = rope.b - (rope.b - rope.a).normalized * 0.45f + Vector3.up * rope.r,
                b = g.surfs[high].c - (rope.b - rope.a).normalized * 0.25f });

            // --- THE SHELTER'S ROOF: a deck with resting spots along its edges.
            var ro = W(o.x + BarY, 3.6f, o.y + 5.25f);
            // The roof is turned 8 degrees, which matches the centre spot's yaw of 8 below.
            var rot = Quaternion.Euler(0f, 8f, 0f);
            int roof = g.Add(new Surf
            {
                name = "the shelter's roof", kind = Kind.Deck,
                c = ro, ax = rot * Vector3.right, az = rot * Vector3.forward,
                hx = 1.9f, hz = 1.6f, high = true
            }).id;
            // One spot in the middle and one 0.18 in from each of the four edges, each edge spot
            // facing outward.
            g.spots.Add(new Spot { at = ro, yaw = 8f, surf = roof, high = true });
            foreach (var ge in new[] { 0, 1, 2, 3 })
            {
                var gd = ge == 0 ? g.surfs[roof].ax : ge == 1 ? -g.surfs[roof].ax
                       : ge == 2 ? g.surfs[roof].az : -g.surfs[roof].az;
                float half = ge < 2 ? g.surfs[roof].hx : g.surfs[roof].hz;
                g.spots.Add(new Spot { at = ro + gd * (half - 0.18f), yaw = Yaw(gd),
                                       surf = roof, high = true, edge = true });
            }
            // Leaps up onto the roof and back down, only where the ground
            // below is on the island.
            foreach (var ge in new[] { 0, 1, 2, 3 })
            {
                var gd = ge == 0 ? g.surfs[roof].ax : ge == 1 ? -g.surfs[roof].ax
                       : ge == 2 ? g.surfs[roof].az : -g.surfs[roof].az;
                float half = ge < 2 ? g.surfs[roof].hx : g.surfs[roof].hz;
                // For each side, the roof end of the leap sits 0.45 in from the edge and the
                // ground end 1.3 beyond it, at the grid's height there. A side whose ground point
                // lies outside the island's circle gets no leap, and the way down lands a further
                // 0.6 out.
                var edge = g.surfs[roof].c + gd * (half - 0.45f);
                var over = g.surfs[roof].c + gd * (half + 1.3f);
                over.y = g.Floor(over);
                if (g.OnIsland(over))
                {
                    g.edges.Add(new Edge { from = ground.id, to = roof, move = Move.Leap,
                                           a = over, b = edge });
                    g.edges.Add(new Edge { from = roof, to = ground.id, move = Move.Leap,
                                           a = edge, b = over + gd * 0.6f });
                }
            }

            // --- THE TREE: a tall pole with one small branch near its top.
            var foot = W(o.x - 6f, 1f, o.y - 6f);
            var top = W(o.x - 6.6f, 10f, o.y - 6.4f);
            // Only the foot is dropped onto the grid; the top is offset from the foot, so the
            // trunk leans.
            foot.y = g.Floor(foot);

            // One branch, near the top of the post.
            int branch = g.Add(new Surf
            {
                name = "the tree", kind = Kind.Deck,
                c = Vector3.Lerp(foot, top, 0.93f) + Vector3.up * 0.02f,
                ax = Vector3.right, az = Vector3.forward,
                hx = 0.05f, hz = 0.05f, high = true
            }).id;
            // The branch is a tiny deck, half-width 0.05, 93 percent of the way up the trunk; the
            // leap-down loop below needs a half-width of 1 and so skips it. The pole is marked as
            // a tree so that Check ignores it, and its face points from the foot toward the
            // island's centre.
            var tt = g.AddPole(new Pole
            {
                foot = foot, top = top, r = 0.22f, tree = true,
                face = -new Vector3(foot.x - g.centre.x, 0f, foot.z - g.centre.z).normalized
            });
            tt.stops.Add(new Stop { surf = ground.id, h = 0f, spot = foot + tt.face * 0.45f });
            // The branch stop lies at 90 percent of the trunk's length, a little below the
            // branch's 93 percent. Its spot is the branch centre itself.
            tt.stops.Add(new Stop { surf = branch, h = Vector3.Distance(foot, top) * 0.9f,
                                    spot = g.surfs[branch].c });
            g.spots.Add(new Spot { at = g.surfs[branch].c, yaw = Yaw(tt.face), surf = branch,
                                   high = true });

            // Leaps down from the wide platforms' edges to the ground, where
            // there is room to land.
            for (int i = 1; i < g.surfs.Count; ++i)
            {
                // Starts at 1 to skip the ground. Only decks with hx of at least 1 are used, and
                // the roof is excluded by name because it already has its own leaps.
                var s = g.surfs[i];
                if (s.kind != Kind.Deck || s.hx < 1f || s.name.Contains("roof")) continue;
                foreach (var ge in new[] { 0, 1, 2, 3 })
                {
                    var n = ge == 0 ? s.ax : ge == 1 ? -s.ax : ge == 2 ? s.az : -s.az;
                    float half = ge < 2 ? s.hx : s.hz;
                    var edge = s.c + n * (half - 0.3f);
                    // Landings reach further out from higher decks: 1.4 plus 0.18 of the top's
                    // height beyond the edge, e.g. 1.4 + 0.18 × 5 = 2.3 for a top at 5. A landing
                    // outside the circle or within 0.6 of a pole foot is dropped. These leaps go
                    // one way only.
                    var ahead = s.c + n * (half + 1.4f + s.Top * 0.18f);
                    if (!g.OnIsland(ahead) || g.NearPole(ahead, 0.6f)) continue;
                    ahead.y = g.Floor(ahead);
                    g.edges.Add(new Edge { from = i, to = ground.id, move = Move.Leap,
                                           a = edge, b = ahead });
                }
            }

            // Runs after every pole and its stops exist. Running it again would add every pole
            // edge a second time.
            g.PoleEdges();

            // --- Resting spots round the rim, and a scatter across the grass.
            for (int i = 0; i < 18; ++i)
            {
                // 18 spots at 20-degree steps, 0.6 inside the island's radius, each facing along
                // its own angle and flagged as an edge spot.
                float ang = i * Mathf.PI * 2f / 18;
                var at = W(o.x + Mathf.Cos(ang) * (R - 0.6f), 0f, o.y + Mathf.Sin(ang) * (R - 0.6f));
                at.y = g.Floor(at);
                g.spots.Add(new Spot { at = at,
                    yaw = Yaw(new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang))),
                    surf = ground.id, edge = true });
            }
            for (int i = 0; i < 10; ++i)
            {
                // Angles step by a fixed 2.39996 radians. Radii use the fractional part of
                // i*0.61803 to spread between 3 and 3 + (R - 5) = 12; for i = 1, r ≈ 3 + 0.618 × 9
                // ≈ 8.56. A point within 1.2 of a pole foot is skipped, so fewer than ten may be
                // added.
                float a = i * 2.39996f, r = 3f + (i * 0.61803f % 1f) * (R - 5f);
                var at = W(o.x + Mathf.Cos(a) * r, 0f, o.y + Mathf.Sin(a) * r);
                if (g.NearPole(at, 1.2f)) continue;
                at.y = g.Floor(at);
                g.spots.Add(new Spot { at = at, yaw = i * 47f, surf = ground.id });
            }

            // Runs last, once every pole exists.
            g.Check();
            return g;
        }

        /// <summary>
        /// The monkey house: sills along its four walls, three posts with a
        /// crossbar each, and resting spots on the floor clear of the bushes.
        /// </summary>
        public static SwingMonkeyGym House()
        {
            if (!SwingZooPlan.Ready) return null;
            var g = new SwingMonkeyGym(true);
            var o = SwingZooPlan.MonkeyHouse;

            // The floor rectangle is the plan's outline inset 0.4 on each side, converted to world
            // x and z.
            g.floor = Rect.MinMaxRect(W(o.xMin + 0.4f, 0, o.yMin + 0.4f).x,
                                      W(o.xMin + 0.4f, 0, o.yMin + 0.4f).z,
                                      W(o.xMax - 0.4f, 0, o.yMax - 0.4f).x,
                                      W(o.xMax - 0.4f, 0, o.yMax - 0.4f).z);
            g.floorY = 0.03f;
            g.centre = W(o.center.x, 0f, o.center.y);
            // Radius is zero here, so OnIsland and KeepOnFloor use the floor rectangle instead of
            // a circle.
            g.radius = 0f;
            var fl = g.Add(new Surf { name = "the floor", kind = Kind.Ground,
                                      c = g.centre + Vector3.up * g.floorY });

            // The sills round the room's four walls.
            void Sill(Vector2 p0, Vector2 p1, Vector2 inward, string name)
            {
                // Sill adds one ledge along a wall from p0 to p1 at height 1.2, pushed 0.3 inward,
                // with resting spots and floor leaps. hx is half the wall's length less 0.6, so
                // the ledge stops short of the corners.
                var a = W(p0.x, 1.2f, p0.y);
                var b = W(p1.x, 1.2f, p1.y);
                var axis = b - a;
                float length = axis.magnitude;
                axis /= length;
                var normal = new Vector3(inward.x, 0f, inward.y);
                var s = g.Add(new Surf { name = name, kind = Kind.Ledge,
                    c = (a + b) * 0.5f + normal * 0.3f, ax = axis, az = normal,
                    hx = length * 0.5f - 0.6f, hz = 0.09f });
                // The glass line is the wall segment moved 0.2 inward, a little short of the ledge
                // centre's 0.3.
                g.glass.Add(new Vector4(a.x + normal.x * 0.2f, a.z + normal.z * 0.2f,
                                        b.x + normal.x * 0.2f, b.z + normal.z * 0.2f));
                // Resting spots spaced along it, each with a leap up from the
                // floor and back down.
                int n = Mathf.Max(1, Mathf.FloorToInt((length - 1.6f) / 2.5f));
                // The n spots sit at the middles of n equal parts of the wall, where n = max(1,
                // floor((length - 1.6) / 2.5)). For a length of 20, floor(18.4 / 2.5) = 7, at t =
                // 0.5/7, 1.5/7 and so on. A wall shorter than 4.1 still gets one spot.
                for (int i = 0; i < n; ++i)
                {
                    var rest = Vector3.Lerp(a, b, (i + 0.5f) / n) + normal * 0.3f;
                    // On the north sill, spots within 2.6 in x of a fixed plan position are
                    // skipped, and so are their leaps.
                    if (name.Contains("north") && Mathf.Abs(rest.x - W(166, 0, 0).x) < 2.6f)
                        continue;
                    g.spots.Add(new Spot { at = rest, yaw = Yaw(-normal),
                                           surf = s.id, sill = true, edge = true });
                    // Each spot gets a leap up from a floor point 1.2 inward, and a leap down that
                    // lands 0.3 further in.
                    var below = rest + normal * 1.2f; below.y = g.floorY;
                    g.edges.Add(new Edge { from = fl.id, to = s.id, move = Move.Leap,
                                           a = below, b = rest });
                    g.edges.Add(new Edge { from = s.id, to = fl.id, move = Move.Leap,
                                           a = rest, b = below + normal * 0.3f });
                }
            }
            // North and south run along x with inward z, and west and east run along z. Each wall
            // line sits 0.2 inside the plan's outline.
            Sill(new Vector2(o.xMin, o.yMax - 0.2f), new Vector2(o.xMax, o.yMax - 0.2f), new Vector2(0, -1), "the north sill");
            Sill(new Vector2(o.xMin, o.yMin + 0.2f), new Vector2(o.xMax, o.yMin + 0.2f), new Vector2(0, 1), "the south sill");
            Sill(new Vector2(o.xMin + 0.2f, o.yMin), new Vector2(o.xMin + 0.2f, o.yMax), new Vector2(1, 0), "the west sill");
            Sill(new Vector2(o.xMax - 0.2f, o.yMin), new Vector2(o.xMax - 0.2f, o.yMax), new Vector2(-1, 0), "the east sill");

            // Three posts, each with a crossbar across it.
            int left = -1;
            // left holds the previous bar's id, -1 before the first. Posts stand 9 apart in plan x
            // from xMin + 6, alternating 1 either side of the centre line. InBush repeats this
            // formula, so the two must change together.
            for (int i = 0; i < 3; ++i)
            {
                var c = new Vector2(o.xMin + 6f + i * 9f, o.center.y - 1f + (i % 2) * 2f);
                var pole = g.AddPole(new Pole
                {
                    foot = W(c.x, g.floorY, c.y), top = W(c.x, 7.2f, c.y),
                    r = 0.12f, face = Vector3.back
                });
                // Each post has two stops, the floor and its crossbar, so PoleEdges gives it one
                // edge up and one down.
                pole.stops.Add(new Stop { surf = fl.id, h = 0f,
                                          spot = pole.foot + pole.face * 0.45f });

                var bar = g.Add(new Surf
                {
                    name = $"crossbar {i + 1}", kind = Kind.Bar,
                    a = W(c.x - 3.0f, BarY, c.y), b = W(c.x + 3.0f, BarY, c.y),
                    r = 0.08f, high = true
                });
                bar.c = (bar.a + bar.b) * 0.5f;
                // The bar stop's h is its height above the floor, 4.5 - 0.03 = 4.47. Its spot lies
                // 0.5 along the bar from the middle.
                pole.stops.Add(new Stop { surf = bar.id, h = BarY - g.floorY,
                                          spot = bar.c + Vector3.right * 0.5f });

                // Drops from near each end of the bar to the floor, where no
                // bush is in the way.
                foreach (float side in new[] { -2.6f, 2.6f })
                {
                    // Drop points sit 2.6 either side of the bar's centre, inside its 3.0
                    // half-length, and the landing is moved 0.4 forward. A landing inside a bush
                    // gives no edge at that end.
                    var a = bar.c + Vector3.right * side;
                    var bot = new Vector3(a.x, g.floorY, a.z) + Vector3.forward * 0.4f;
                    if (g.InBush(bot)) continue;
                    g.edges.Add(new Edge { from = bar.id, to = fl.id, move = Move.Leap,
                                           a = a, b = bot });
                }

                // Leaps between neighbouring bars, both ways.
                if (left >= 0)
                {
                    // Joins the previous bar's b end to this bar's a end, each taken a little in
                    // from its end: 0.25 where a leap starts and 0.3 where it lands.
                    var prev = g.surfs[left];
                    g.edges.Add(new Edge { from = left, to = bar.id, move = Move.BarLeap,
                        a = prev.b - Vector3.right * 0.25f, b = bar.a + Vector3.right * 0.3f });
                    g.edges.Add(new Edge { from = bar.id, to = left, move = Move.BarLeap,
                        a = bar.a + Vector3.right * 0.25f, b = prev.b - Vector3.right * 0.3f });
                }

                // Set last, so that the next post links to this one.
                left = bar.id;
            }
            // Called after all three posts and their stops are in place.
            g.PoleEdges();

            for (int i = 0; i < 8; ++i)
            {
                // Eight candidate floor spots, kept 2 from the x sides, 1.5 from the low z side
                // and 3.5 from the high one. They are spread by the fractional parts of i*0.61803
                // and i*0.381966 + 0.2, and any candidate inside a bush is dropped.
                var rest = new Vector3(Mathf.Lerp(g.floor.xMin + 2f, g.floor.xMax - 2f, (i * 0.61803f) % 1f),
                                       g.floorY,
                                       Mathf.Lerp(g.floor.yMin + 1.5f, g.floor.yMax - 3.5f, (i * 0.381966f + 0.2f) % 1f));
                if (g.InBush(rest)) continue;
                g.spots.Add(new Spot { at = rest, yaw = i * 53f, surf = fl.id });
            }

            g.Check();
            return g;
        }

        /// <summary>
        /// Whether a point on the house's floor is inside one of the bushes
        /// beside the posts. Always false on the island.
        /// </summary>
        public bool InBush(Vector3 p)
        {
            // The island has no bushes.
            if (!house) return false;
            var o = SwingZooPlan.MonkeyHouse;
            for (int i = 0; i < 3; ++i)
            {
                var c = new Vector2(o.xMin + 6f + i * 9f, o.center.y - 1f + (i % 2) * 2f);
                // Each bush is an ellipse centred 4 along plan x and 2.5 back along plan y from
                // its post, with semi-axes of 2.3 in world x and 1.9 in world z. A point is inside
                // when the squares of its scaled offsets sum to less than 1; an offset of (1.15,
                // 0.95) gives 0.25 + 0.25 = 0.5, so it is inside.
                var s = W(c.x + 4f, 0f, c.y - 2.5f);
                float rx = (p.x - s.x) / 2.3f, rz = (p.z - s.z) / 1.9f;
                if (rx * rx + rz * rz < 1f) return true;
            }
            return false;
        }

        // ------------------------------ THE ISLAND'S HEIGHTS --------------------

        /// <summary>
        /// The island's ground, rasterised once into a height grid that
        /// `Floor` samples. The grid is built from a flattened dome and the
        /// rocks round its rim. Cells that nothing covers are the lake's bed.
        /// </summary>
        private void HeightField(float R)
        {
            // Cells are 0.2 apart. The grid starts one cell before the circle's lowest x and z and
            // spans the circle with a few spare cells, about 143 a side for R = 14.
            _hc = 0.2f;
            _hn = Mathf.CeilToInt(R * 2f / _hc) + 3;
            _hx0 = centre.x - R - _hc; _hz0 = centre.z - R - _hc;
            _hf = new float[_hn * _hn];
            // Starting at negative infinity lets Raster keep the highest height per cell by simple
            // comparison, and it marks the cells that no triangle covers.
            for (int i = 0; i < _hf.Length; ++i) _hf[i] = float.NegativeInfinity;

            // The dome: a flattened icosphere, clipped to the island's radius.
            var ico = new List<Vector3>(48);
            var ict = new List<int>(240);
            SwingCentralPark.AddIco(ico, ict, Vector3.zero, 1f, 1f, 0f);
            // Ball scales each vertex of ico per axis by r, turns it by yaw and moves it to c,
            // then rasterises each triangle from ict's index triples.
            void Ball(Vector3 c, Vector3 r, float yaw)
            {
                var q = Quaternion.Euler(0f, yaw, 0f);
                for (int i = 0; i + 2 < ict.Count; i += 3)
                {
                    // This local W shadows the class's W; it only maps a vertex index to its
                    // placed position.
                    Vector3 W(int k) { var p = ico[k]; return c + q * new Vector3(p.x * r.x, p.y * r.y, p.z * r.z); }
                    Raster(W(ict[i]), W(ict[i + 1]), W(ict[i + 2]), R);
                }
            }

            // The dome, then the rocks round its rim.
            var o = SwingZooPlan.Lake;
            // The dome and the rocks are placed relative to the monkey exhibit's floor height when
            // the plan has that exhibit, and relative to 0 otherwise.
            float bank = SwingZooPlan.Exhibit(SwingZooPlan.Kind.Monkeys, out var pen) ? pen.floor : 0f;
            Ball(W(o.x, bank - 0.6f, o.y), new Vector3(R, 2.4f, R), 0f);
            // 18 rocks at 20-degree steps round the rim at R - 0.6. Their height scales cycle
            // through 0.7, 0.9, 1.1 and 1.3 with i % 4, and each is turned i × 29 degrees.
            for (int i = 0; i < 18; ++i)
            {
                float a = i * Mathf.PI * 2f / 18;
                Ball(W(o.x + Mathf.Cos(a) * (R - 0.6f), bank + 0.2f, o.y + Mathf.Sin(a) * (R - 0.6f)),
                     new Vector3(1.3f, 0.7f + (i % 4) * 0.2f, 1f), i * 29f);
            }

            // Cells still unset lie outside every triangle, so they take the lake bed's height.
            for (int i = 0; i < _hf.Length; ++i)
                if (float.IsNegativeInfinity(_hf[i])) _hf[i] = bedY;    // the shallows
        }

        /// <summary>
        /// Searches every transform under the land's root, inactive ones included, for the first
        /// whose name matches exactly. Returns null when there is no root or no match.
        /// </summary>
        static Transform FindChunk(string name)
        {
            var root = SwingZooLand.Root;
            if (root == null) return null;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        bool Raster(Vector3 a, Vector3 b, Vector3 c, float R)
        {
            // Triangles whose centre lies more than R + 1 from the island's centre, measured
            // horizontally, are skipped.
            var ctr = (a + b + c) / 3f;
            if (new Vector2(ctr.x - centre.x, ctr.z - centre.z).sqrMagnitude > (R + 1f) * (R + 1f))
                return false;
            // The two cross products are the same vector with opposite signs, so both y parts are
            // at most 1e-6 only when the triangle's normal is nearly horizontal.
            if (Vector3.Cross(b - a, c - a).y <= 1e-6f && Vector3.Cross(c - a, b - a).y <= 1e-6f)
                return false;    // vertical: no usable height
            float mnx = Mathf.Min(a.x, Mathf.Min(b.x, c.x)), mxx = Mathf.Max(a.x, Mathf.Max(b.x, c.x));
            float mnz = Mathf.Min(a.z, Mathf.Min(b.z, c.z)), mxz = Mathf.Max(a.z, Mathf.Max(b.z, c.z));
            // The triangle's x-z bounding box becomes a range of cell indices clamped to the grid.
            // Cells are sampled at their corners, x = _hx0 + i·_hc.
            int i0 = Mathf.Max(0, Mathf.CeilToInt((mnx - _hx0) / _hc)), i1 = Mathf.Min(_hn - 1, Mathf.FloorToInt((mxx - _hx0) / _hc));
            int j0 = Mathf.Max(0, Mathf.CeilToInt((mnz - _hz0) / _hc)), j1 = Mathf.Min(_hn - 1, Mathf.FloorToInt((mxz - _hz0) / _hc));
            // d is the denominator of the barycentric weights in x and z; near zero means the
            // triangle has no area seen from above.
            float d = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
            if (Mathf.Abs(d) < 1e-9f) return false;
            for (int j = j0; j <= j1; ++j)
                for (int i = i0; i <= i1; ++i)
                {
                    float xw = _hx0 + i * _hc, zw = _hz0 + j * _hc;
                    float wa = ((b.z - c.z) * (xw - c.x) + (c.x - b.x) * (zw - c.z)) / d;
                    float wb = ((c.z - a.z) * (xw - c.x) + (a.x - c.x) * (zw - c.z)) / d;
                    float wc = 1f - wa - wb;
                    // The small negative tolerance keeps a cell lying exactly on an edge shared by
                    // two triangles from being missed by both.
                    if (wa < -1e-4f || wb < -1e-4f || wc < -1e-4f) continue;
                    float y = wa * a.y + wb * b.y + wc * c.y;
                    int k = j * _hn + i;
                    // Keeping the highest y means the dome's upper faces win over its lower ones,
                    // and any rock above the dome wins over it.
                    if (y > _hf[k]) _hf[k] = y;
                }
            return true;
        }

        /// <summary>
        /// Returns the grid height under p by bilinear interpolation of the four surrounding cells.
        /// In the house it is always floorY, before the grid exists it is 0, and off the grid
        /// (including the last row and column, which lack a next cell) it is bedY. For example, fx
        /// = 10.25 and fz = 4.5 blend columns 10 and 11 by 0.25, then rows 4 and 5 by 0.5.
        /// </summary>
        public float Floor(Vector3 p)
        {
            if (house) return floorY;
            if (_hf == null) return 0f;
            float fx = (p.x - _hx0) / _hc, fz = (p.z - _hz0) / _hc;
            int i = Mathf.FloorToInt(fx), j = Mathf.FloorToInt(fz);
            if (i < 0 || j < 0 || i >= _hn - 1 || j >= _hn - 1) return bedY;
            float u = fx - i, v = fz - j;
            float h00 = _hf[j * _hn + i], h10 = _hf[j * _hn + i + 1];
            float h01 = _hf[(j + 1) * _hn + i], h11 = _hf[(j + 1) * _hn + i + 1];
            return Mathf.Lerp(Mathf.Lerp(h00, h10, u), Mathf.Lerp(h01, h11, u), v);
        }

        /// <summary>
        /// _hf holds _hn × _hn heights in rows along x, one row per z step. _hc is the cell size,
        /// and _hx0 and _hz0 are the world x and z of cell (0, 0).
        /// </summary>
        float[] _hf;
        int _hn;
        float _hx0, _hz0, _hc;

        /// <summary>
        /// The height of whatever is under this point: the ground, or the
        /// highest deck or ledge at or below it.
        /// </summary>
        public float Under(Vector3 p)
        {
            // Starts from the ground, then rises to the highest deck or ledge top that is no more
            // than 0.05 above p and whose footprint holds p. Ropes and bars are ignored.
            float y = Floor(p);
            foreach (var s in surfs)
            {
                if (s.kind != Kind.Deck && s.kind != Kind.Ledge) continue;
                if (s.Top <= p.y + 0.05f && s.Top >= y && InDeck(s, p, 0f)) y = s.Top;
            }
            return y;
        }

        public bool OnIsland(Vector3 p)
        {
            // On the island, p counts when it lies strictly inside the horizontal circle of radius
            // R - 0.35; in the house, when it lies inside the floor rectangle.
            if (!house) return (new Vector2(p.x - centre.x, p.z - centre.z)).sqrMagnitude < radius * radius;
            return floor.Contains(new Vector2(p.x, p.z));
        }

        /// <summary>
        /// On the island, a point beyond radius - margin is pulled straight in toward the centre to
        /// that distance, and y becomes the ground height. In the house, x and z are clamped into
        /// the floor rectangle shrunk by margin, and y becomes floorY.
        /// </summary>
        public Vector3 KeepOnFloor(Vector3 p, float margin = 0.3f)
        {
            if (house)
            {
                p.x = Mathf.Clamp(p.x, floor.xMin + margin, floor.xMax - margin);
                p.z = Mathf.Clamp(p.z, floor.yMin + margin, floor.yMax - margin);
                p.y = floorY;
                return p;
            }
            var d = new Vector2(p.x - centre.x, p.z - centre.z);
            float r = radius - margin;
            if (d.sqrMagnitude > r * r) { d = d.normalized * r; p.x = centre.x + d.x; p.z = centre.z + d.y; }
            p.y = Floor(p);
            return p;
        }

        /// <summary>
        /// Compares p's offset along the deck's two axes with the half-widths less margin. A
        /// positive margin shrinks the accepted area and a negative one grows it, as SurfAt does
        /// with -0.15.
        /// </summary>
        public bool InDeck(Surf s, Vector3 p, float margin)
        {
            var d = p - s.c;
            return Mathf.Abs(Vector3.Dot(d, s.ax)) <= s.hx - margin
                && Mathf.Abs(Vector3.Dot(d, s.az)) <= s.hz - margin;
        }

        /// <summary>
        /// Clamps p's offset along each axis to the deck shrunk by margin, then rebuilds the point
        /// from the centre. Any part of the offset not along ax or az is dropped, so the height
        /// comes from c.
        /// </summary>
        public Vector3 KeepOnDeck(Surf s, Vector3 p, float margin)
        {
            var d = p - s.c;
            float u = Mathf.Clamp(Vector3.Dot(d, s.ax), -s.hx + margin, s.hx - margin);
            float v = Mathf.Clamp(Vector3.Dot(d, s.az), -s.hz + margin, s.hz - margin);
            return s.c + s.ax * u + s.az * v;
        }

        /// <summary>Nearest point on a rope chord; `t` is how far along it.</summary>
        public Vector3 OnLine(Surf s, Vector3 p, out float t)
        {
            // t is p's projection onto the chord, clamped to 0..1, so a point beyond either end
            // maps to that end.
            var axis = s.b - s.a;
            t = Mathf.Clamp01(Vector3.Dot(p - s.a, axis) / axis.sqrMagnitude);
            return s.a + axis * t;
        }

        /// <summary>
        /// The height at which a monkey stands on s near p. On the ground it follows the grid, on a
        /// rope it is the nearest chord point plus the radius, on a bar the midpoint height, and on
        /// anything else the top.
        /// </summary>
        public float StandY(Surf s, Vector3 p)
        {
            switch (s.kind)
            {
                case Kind.Ground: return Floor(p);
                case Kind.Rope: return OnLine(s, p, out _).y + s.r;
                case Kind.Bar: return s.c.y;
                default: return s.Top;
            }
        }

        /// <summary>
        /// True when p's horizontal distance from any pole's foot is under m.
        /// </summary>
        bool NearPole(Vector3 p, float m)
        {
            foreach (var pole in poles)
                if (new Vector2(p.x - pole.foot.x, p.z - pole.foot.z).sqrMagnitude < m * m) return true;
            return false;
        }

        /// <summary>
        /// Each gives the new item its list index as its id before appending it.
        /// </summary>
        Surf Add(Surf s) { s.id = surfs.Count; surfs.Add(s); return s; }
        Pole AddPole(Pole p) { p.id = poles.Count; poles.Add(p); return p; }

        /// <summary>
        /// For a pole with k stops this adds k × (k - 1) edges, one per ordered pair, each running
        /// from one stop's surface and spot to another's.
        /// </summary>
        void PoleEdges()
        {
            foreach (var pole in poles)
                for (int i = 0; i < pole.stops.Count; ++i)
                    for (int j = 0; j < pole.stops.Count; ++j)
                    {
                        if (i == j) continue;
                        var b = pole.stops[i];
                        var a = pole.stops[j];
                        edges.Add(new Edge { from = b.surf, to = a.surf,
                                             move = Move.Pole, pole = pole.id,
                                             h0 = b.h, h1 = a.h, a = b.spot, b = a.spot });
                    }
        }

        // ------------------------------ ROUTING ------------------------------

        /// <summary>
        /// A sequence of moves between two surfaces, found breadth-first over
        /// the edges. Without leaps, only those to or from a ledge or the roof
        /// are taken. Unreachable comes back false.
        /// </summary>
        public bool Route(int from, int to, Vector3 near, bool leapsOk,
                          List<Edge> into)
        {
            // into is cleared first. A route from a surface to itself returns true with an empty
            // list.
            into.Clear();
            if (from == to) return true;

            // prev[s] records the edge used to reach s, and seen keeps any surface from being
            // queued twice, so the route found has the fewest moves.
            int n = surfs.Count;
            var prev = new Edge[n];
            var seen = new bool[n];
            var q = new Queue<int>();
            q.Enqueue(from); seen[from] = true;

            while (q.Count > 0)
            {
                int s = q.Dequeue();
                if (s == to) break;
                // Distances are measured from where the monkey would be: near for the start
                // surface, otherwise the end point of the edge that reached this surface.
                var at = s == from ? near : prev[s].b;

                for (int pass = 0; pass < 2; ++pass)
                {
                    foreach (var e in edges)
                    {
                        if (e.from != s || seen[e.to]) continue;
                        if (e.move == Move.Leap && !leapsOk)
                        {
                            if (surfs[e.from].kind != Kind.Ledge && surfs[e.to].kind != Kind.Ledge
                                && !surfs[e.to].name.Contains("roof")
                                && !surfs[e.from].name.Contains("roof")) continue;
                        }

                        // Of several alike moves between the same two
                        // surfaces, take the nearest.
                        var best = e;
                        // The recorded edge may be any of these alike edges rather than e itself;
                        // only its target and its move are guaranteed to match e's.
                        float bd = (e.a - at).sqrMagnitude;
                        foreach (var alt in edges)
                            if (alt.from == s && alt.to == e.to && alt.move == e.move
                                && (alt.a - at).sqrMagnitude < bd)
                            { best = alt; bd = (alt.a - at).sqrMagnitude; }

                        // A surface is marked on first discovery, so the edge recorded for it then
                        // is never replaced.
                        seen[e.to] = true;
                        prev[e.to] = best;
                        q.Enqueue(e.to);
                    }
                }
            }

            if (!seen[to]) return false;
            // Walks back through prev from to until it reaches from, inserting each edge at the
            // front so that the list runs from start to end.
            for (int s = to; s != from; s = prev[s].from) into.Insert(0, prev[s]);
            return true;
        }

        /// <summary>The surface a point is on, or 0 for the ground.</summary>
        public int SurfAt(Vector3 p)
        {
            // Starts with the ground, id 0, at its vertical distance from p, and moves to any
            // surface that is closer. Decks and ledges count by vertical distance when p lies
            // within their footprint grown by 0.15; ropes and bars count by straight distance to
            // the chord when it is under 0.9. On a tie the earlier surface is kept.
            int best = 0;
            float bd = Mathf.Abs(p.y - (house ? floorY : Floor(p)));
            for (int i = 1; i < surfs.Count; ++i)
            {
                var s = surfs[i];
                float d;
                switch (s.kind)
                {
                    case Kind.Deck:
                    case Kind.Ledge:
                        if (!InDeck(s, p, -0.15f)) continue;
                        d = Mathf.Abs(p.y - s.Top);
                        break;
                    case Kind.Rope:
                    case Kind.Bar:
                        var c = OnLine(s, p, out _);
                        d = Vector3.Distance(p, c);
                        if (d > 0.9f) continue;
                        break;
                    default: continue;
                }
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// A heading in degrees from atan2(x, z): 0 along +z and 90 along +x.
        /// </summary>
        static float Yaw(Vector3 d) => Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;

        /// <summary>
        /// Warns once when posts here have no matching vertex at their top in
        /// the timber mesh, and counts them.
        /// </summary>
        void Check()
        {
            // Returns quietly when there is no such chunk, no timber mesh, or a mesh that can't be
            // read on the CPU.
            var chunk = FindChunk("The lake and monkey island");
            if (chunk == null) return;
            MeshFilter mf = null;
            foreach (var f in chunk.GetComponentsInChildren<MeshFilter>(true))
                if (f.gameObject.name.Contains("timber")) { mf = f; break; }
            if (mf == null || mf.sharedMesh == null || !mf.sharedMesh.isReadable) return;

            var verts = mf.sharedMesh.vertices;
            int missing = 0;
            foreach (var pole in poles)
            {
                if (pole.tree) continue;
                // Each pole top is brought into the mesh's local space and counts as drawn when
                // some vertex lies within 0.3 of it (squared distance under 0.09). Tree poles are
                // skipped.
                var p = mf.transform.InverseTransformPoint(pole.top);
                bool found = false;
                for (int i = 0; i < verts.Length && !found; ++i)
                    if ((verts[i] - p).sqrMagnitude < 0.09f) found = true;
                if (!found) ++missing;
            }
            if (missing > 0)
                Debug.LogWarning($"[SWING] monkeys · {missing} of the {(house ? "house's" : "island's")} posts aren't drawn where SwingMonkeyGym has them: SwingZooBuild.Exhibits has moved them");
        }

        /// <summary>
        /// A resting place: a position, a facing in degrees, the id of the surface it is on, and
        /// flags.
        /// </summary>
        public struct Spot
        {
            public Vector3 at;
            public float yaw;
            public int surf;
            public bool high;
            public bool edge;          // out at an edge or the rim
            public bool sill;          // on one of the house's sills
            public bool sunny;
        }
    }
}
