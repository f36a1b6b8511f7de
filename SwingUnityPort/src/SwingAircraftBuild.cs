/*
 * Builds each aircraft in code as a set of GameObjects under one root. A type builder first lays
 * out fuselage stations, wing and tail surfaces, nozzles and details in a mesh accumulator. It
 * mirrors the +x half to −x and bakes everything into one airframe mesh. It then adds separate
 * transforms for canopy, stabilators, gear legs, hook, flames and lamps, and records them and key
 * points in a Rig. Most helpers pick each triangle's winding by comparing (b − a) × (c − a) with
 * an outward direction, and Mirrored keeps that winding after reflecting. Materials, the generated
 * panel textures, the flare mesh and the per-colour flare materials are static, made once and
 * shared by every aircraft; Materials must run before any part is built, and Night later rescales
 * the shared flare and panel materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The three aircraft, built in code by a lofter: flat bottoms, straight lines, the
    /// silhouette of each machine — Super Hornet's outward-canted twin tails, Lightning's
    /// clipped delta, Starfighter's twin nacelles — with a generated panel texture on the skin.
    ///
    /// Every part is NOSE-FORWARD from the origin in its own parts frame.
    /// </summary>
    public static class SwingAircraftBuild
    {
        /// <summary>
        /// Selects the builder in Build; any value other than the first two reaches the switch's
        /// default branch and builds the nacelle aircraft.
        /// </summary>
        public enum Type
        {
            SuperHornet,
            Lightning,
            Starfighter
        }

        /// <summary>Everything kept after the parts are built; the parts in <c>gear</c>,
        /// <c>flames</c> and <c>strobes</c> are the ones that move or animate.</summary>
        public sealed class Rig
        {
            /// <summary>
            /// Transforms other code can pose: stabL and stabR sit at their hinge points, hook at
            /// its pivot, and canopy at the rig origin with its glass mesh in parts-frame
            /// coordinates.
            /// </summary>
            public Transform root, stabL, stabR, canopy, hook;
            /// <summary>
            /// Created by the first Flame call for this rig and then shared by all of its flames.
            /// </summary>
            public Material flameMat;
            /// <summary>
            /// Set by hand for each type in the parts frame; in all three the seat is lower than
            /// the eye and slightly aft of it.
            /// </summary>
            public Vector3 eye, seat;
            /// <summary>A little pilot shown in the transparent canopy.</summary>
            public Renderer figure;
            /// <summary>
            /// Centre of the pilot's helmet; the canopy bulkhead and the instrument panel are also
            /// placed from this point.
            /// </summary>
            public Vector3 head;
            /// <summary>The canopy's own lofted shape: centre, half length, half width and
            /// half height.</summary>
            public Vector3 canopyMid;
            public float canopyLen, canopyW, canopyH;
            /// <summary>
            /// Each leg's transform sits at the top of its strut, so rotating it swings the strut
            /// and wheel together. Legs are added nose first, then the +x main, then the −x main.
            /// </summary>
            public readonly List<Transform> gear = new List<Transform>();
            public readonly List<Transform> flames = new List<Transform>();
            /// <summary>
            /// Runs parallel to flames: entry i is the renderer of flames[i].
            /// </summary>
            public readonly List<Renderer> flameR = new List<Renderer>();
            /// <summary>
            /// Holds the strobe bulb and, when one was made, its flare; the two navigation lights
            /// are not listed here.
            /// </summary>
            public readonly List<Renderer> strobes = new List<Renderer>();
            /// <summary>
            /// Lamps adds exactly three entries per aircraft, in the order starboard, port, strobe.
            /// </summary>
            public readonly List<Bulb> lamps = new List<Bulb>(3);
            /// <summary>
            /// Ground-contact points: each axle centre moved down by its wheel radius. For the
            /// twin-tail type the nose wheel touches at 1.95 + 0.28 = 2.23 below the origin.
            /// </summary>
            public Vector3 noseWheel, mainL, mainR, hookTip;
            /// <summary>
            /// Height of the main-wheel contact below the origin: the axle drop plus the main wheel
            /// radius, for example 1.95 + 0.40 = 2.35 for the twin-tail type.
            /// </summary>
            public float wheelDrop;
            /// <summary>Overall length; wingspan.</summary>
            public float length, span;
        }

        /// <summary>One aircraft navigation light and the renderers that show it.</summary>
        public sealed class Bulb
        {
            public string name;
            public Transform at;
            public Renderer[] lit;
            /// <summary>
            /// Lamp sets this to the radius of the bulb ball, 0.07.
            /// </summary>
            public float size;
            public bool strobe, dead;
            /// <summary>
            /// Both start at -1 and dead starts false; Lamp leaves all three at those values.
            /// </summary>
            public float outAt = -1, backAt = -1;
        }

        /// <summary>Parts collect here; <see cref="Make"/> turns the pile into one mesh.</summary>
        sealed class M
        {
            /// <summary>
            /// Three parallel buffers. v and c hold one position and one colour per vertex at the
            /// same index, and t holds triples of indices into v.
            /// </summary>
            public readonly List<Vector3> v = new List<Vector3>(1024);
            public readonly List<Color> c = new List<Color>(1024);
            public readonly List<int> t = new List<int>(3072);

            /// <summary>
            /// Appends one vertex and returns its index for later triangle calls. Positions are
            /// never merged, so a point added twice becomes two vertices, and each gets its own
            /// normal.
            /// </summary>
            public int V(Vector3 p, Color col)
            {
                v.Add(p);
                c.Add(col);
                return v.Count - 1;
            }

            /// <summary>
            /// Stores the indices in the order given; the caller's order decides which side the
            /// face shows.
            /// </summary>
            public void T(int a, int b, int d)
            {
                t.Add(a);
                t.Add(b);
                t.Add(d);
            }

            /// <summary>
            /// Appends another accumulator, shifting its indices by this one's vertex count so they
            /// still point at the copied vertices. For example, with 100 vertices already here, o's
            /// triangle (0, 1, 2) becomes (100, 101, 102).
            /// </summary>
            public void Add(M o)
            {
                int off = v.Count;
                v.AddRange(o.v);
                c.AddRange(o.c);
                foreach (int i in o.t) t.Add(i + off);
            }

            /// <summary>
            /// Reflects across the x = 0 plane into a new accumulator and leaves this one
            /// unchanged.
            /// </summary>
            public M Mirrored()
            {
                M o = new M();
                foreach (Vector3 p in v) o.v.Add(new Vector3(-p.x, p.y, p.z));
                // Same colours straight across — skipping this is what stripes the two
                // wings a different grey.
                o.c.AddRange(c);
                // A reflection reverses handedness, so swapping the second and third index of each
                // triangle keeps every face pointing the same way relative to the surface.
                for (int i = 0; i + 2 < t.Count; i += 3)
                {
                    o.t.Add(t[i]);
                    o.t.Add(t[i + 2]);
                    o.t.Add(t[i + 1]);
                }

                return o;
            }

            public Mesh Make(string name)
            {
                Mesh m = new Mesh { name = name };
                // One mesh can need more vertices than 16-bit indexing allows.
                if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(v);
                m.SetColors(c);
                m.SetTriangles(t, 0);
                // Normals can only be computed after the triangles are set, and Frame reads those
                // normals to build tangents, so Frame must come last.
                m.RecalculateNormals();
                m.RecalculateBounds();
                Frame(m);
                return m;
            }
        }

        /// <summary>A cross-section of the loft: where it is, how wide and high.</summary>
        struct Sta
        {
            /// <summary>
            /// z is the station's place along the body, w and h are its half width and half height,
            /// and y is its centre height. n and nb are the superellipse exponents for the upper
            /// and lower halves; 2 gives an ellipse.
            /// </summary>
            public float z, w, h, y, n, nb;
            public Color top, bot;
        }

        /// <summary>
        /// Last value Night applied. It starts at -1, so the first call with n in 0..1 always takes
        /// effect.
        /// </summary>
        static float _nightWas = -1;
        /// <summary>
        /// One flare material per lamp colour, shared by every aircraft built; an entry whose
        /// material has been destroyed is rebuilt on the next request.
        /// </summary>
        static readonly Dictionary<Color, Material> _flareMats = new Dictionary<Color, Material>();
        /// <summary>
        /// Materials creates these once, except _panelGlow, which PanelGlow creates; _dark is the
        /// same object as _skin.
        /// </summary>
        static Material _skin, _glass, _dark, _lamp, _panelGlow;
        static Texture2D _panelAlb, _panelNrm;
        static Mesh _flareMesh;

        /// <summary>The shared airframe material with the generated panel texture.</summary>
        public static Material Skin
        {
            get
            {
                // Makes sure the shared materials exist before returning one, so this works even
                // if Build has never run.
                Materials();
                return _skin;
            }
        }

        /// <summary>The aircraft's running-light material.</summary>
        public static Material LampMat
        {
            get
            {
                Materials();
                return _lamp;
            }
        }

        /// <summary>
        /// Build and parent an aircraft under <paramref name="parent"/>, nose forward from
        /// the origin in its own frame, body on the floor. The caller sizes it.
        /// </summary>
        public static Rig Build(Type type, Transform parent, Vector3 at, Quaternion facing)
        {
            // Must run first, because the type builders read _skin and _lamp directly rather than
            // through Skin or LampMat.
            Materials();
            string rooName = type == Type.SuperHornet ? "F/A-18E Super Hornet"
                : type == Type.Lightning ? "F-35C Lightning II" : "Starfighter";
            GameObject root = new GameObject(rooName);
            root.transform.SetParent(parent, false);
            // SetPositionAndRotation works in world space, so at and facing are world values even
            // though the root is already parented.
            root.transform.SetPositionAndRotation(at, facing);

            Rig rig = new Rig { root = root.transform };
            switch (type)
            {
                case Type.SuperHornet: SuperHornet(rig); break;
                case Type.Lightning: Lightning(rig); break;
                default: Starfighter(rig); break;
            }

            return rig;
        }

        // ------------------------------------------------------------------ F-18E

        static void SuperHornet(Rig rig)
        {
            // Each colour goes through Lin, so these are sRGB triples converted to linear.
            Color grey = Lin(0.49f, 0.51f, 0.53f), top = Lin(0.6f, 0.62f, 0.63f), nozzle = Lin(0.41f, 0.43f, 0.45f);
            Color dark = Lin(0.11f, 0.11f, 0.12f), intake = Lin(0.18f, 0.18f, 0.19f), mouth = Lin(0.24f, 0.22f, 0.21f), throat = Lin(0.07f, 0.07f, 0.08f);

            M m = new M();
            // Nose out to the trailing edge, width/height/position as functions of z, so a
            // flat bottom rises to the spine into the tails and down the double belly strake.
            List<Sta> ss = new List<Sta>
            {
                St(9.2f, 0, 0, 0.15f, 2, 2, nozzle, nozzle),
                St(8.7f, 0.2f, 0.19f, 0.13f, 2, 2, nozzle, nozzle),
                St(7.8f, 0.4f, 0.38f, 0.1f, 2, 2, nozzle, nozzle),
                St(6.5f, 0.55f, 0.55f, 0.12f, 2.1f, 2.1f, grey, top),
                St(5.2f, 0.62f, 0.66f, 0.20f, 2.1f, 2.4f, intake, top),
                St(4.6f, 0.65f, 0.70f, 0.23f, 2.2f, 2.5f, dark, top),
                St(3.4f, 0.69f, 0.73f, 0.25f, 2.2f, 2.5f, dark, top),
                St(2.2f, 0.78f, 0.75f, 0.25f, 2.3f, 2.6f, dark, top),
                St(0.6f, 1.05f, 0.78f, 0.2f, 2.6f, 3.0f, grey, top),
                St(-1.0f, 1.3f, 0.78f, 0.12f, 3.0f, 3.4f, grey, top),
                St(-3.5f, 1.35f, 0.75f, 0.05f, 3.2f, 3.5f, grey, top),
                St(-5.5f, 1.26f, 0.66f, 0, 3.2f, 3.2f, grey, top),
                St(-7.2f, 1.16f, 0.55f, -0.02f, 3, 3, grey, top),
                St(-8.2f, 1.10f, 0.50f, -0.05f, 3, 3, mouth, mouth),
            };
            // Fourteen stations run from z 9.2 to −8.2. The first has zero width and height, so
            // the nose closes to a point, and nb above n mid-body flattens the lower half more
            // than the upper. capTail closes the ring at −8.2 with a flat disc facing aft.
            Loft(m, ss, 28, true);   // closed at the back

            // Wing, root to tip, leading edge swept, square tip leaning with the sweep.
            M wing = new M();
            // All three panels are on the +x side; the mirrored copy makes the left wing. On the
            // main panel the leading edge goes from (1.3, 0.10, 0.6) to (6.8, 0.05, −1.38). That
            // is 1.98 back over 5.5 out, about 20° of sweep, and the trailing edge runs from z
            // −3.8 at the root to −2.93 at the tip.
            Surface(wing, new Vector3(0.6f, 0.16f, 5.6f), 6.4f, new Vector3(1.3f, 0.14f, 3.0f), 3.9f, 0.035f, grey, top, 8);
            Surface(wing, new Vector3(1.3f, 0.14f, 3.0f), 3.9f, new Vector3(2.2f, 0.12f, 0.6f), 1.6f, 0.035f, grey, top, 8);
            Surface(wing, new Vector3(1.3f, 0.10f, 0.6f), 4.4f, new Vector3(6.8f, 0.05f, -1.38f), 1.55f, 0.05f, grey, top, 10);
            // Root-to-spine fillet, a blunt hexahedron.
            Hexa(wing, new Vector3(0.85f, -0.05f, 1.9f), new Vector3(1.55f, -0.05f, 1.6f), new Vector3(1.55f, -0.8f, 1.2f), new Vector3(0.85f, -0.85f, 1.5f),
                        new Vector3(0.85f, -0.05f, -1.2f), new Vector3(1.50f, -0.05f, -1.2f), new Vector3(1.45f, -0.75f, -1.2f), new Vector3(0.85f, -0.8f, -1.2f), top, dark);

            // TWIN vertical tails, canted 20° outward.
            Vector3 cant = new Vector3(Mathf.Sin(20f * Mathf.Deg2Rad), Mathf.Cos(20f * Mathf.Deg2Rad), 0);
            // cant is about (0.342, 0.940, 0), so the fin tip's leading edge lands near (1.94,
            // 3.35, −5.6): 20° outward lean and 2 units of sweep.
            Vector3 tBase = new Vector3(0.95f, 0.62f, -3.6f);
            Vector3 tTip = tBase + cant * 2.9f + new Vector3(0, 0, -2.0f);
            // capRoot false leaves the root open where the fin meets the body. A thick of 0.045 on
            // the 3.4 root chord gives about 0.15 total thickness.
            SurfaceUp(wing, tBase, 3.4f, tTip, 1.4f, 0.045f, cant, throat, throat, 8, capRoot: false);
            // The stripe band up at the tip, as its own surface on top.
            SurfaceUp(wing, tBase + cant * 2.2f + new Vector3(0, 0, -1.52f), 1.85f, tBase + cant * 2.45f + new Vector3(0, 0, -1.69f), 1.75f, 0.05f, cant, Lin(0.92f, 0.90f, 0.84f), Lin(0.92f, 0.90f, 0.84f), 4);

            // A capped rod along the wingtip at x 6.86, a cone in front of it widening from radius
            // 0.001 to 0.07, and a thin plate below it. All three are mirrored with the wing.
            Tube(wing, new Vector3(6.86f, 0.05f, 1.6f), new Vector3(6.86f, 0.05f, -1.3f), 0.07f, 0.07f, 8, Lin(0.88f, 0.88f, 0.86f), true, true);
            Tube(wing, new Vector3(6.86f, 0.05f, 1.9f), new Vector3(6.86f, 0.05f, 1.6f), 0.001f, 0.07f, 8, Lin(0.35f, 0.33f, 0.3f), false, false);
            Box(wing, new Vector3(6.86f, -0.02f, 0.2f), new Vector3(0.05f, 0.12f, 2.4f), Quaternion.identity, grey);

            m.Add(wing);
            // Add copies the vertices, so wing can still be mirrored after it has been added.
            m.Add(wing.Mirrored());

            // Two nozzles — circular rings with a dark throat inside.
            foreach (float sx in new[] { -0.62f, 0.62f })
            {
                // The outer shroud runs from z −8.1 back to −9.0 and is open at both ends. The
                // inner tube runs forward from −8.95, and its capA disc at −8.95 faces aft, so the
                // dark throat is what shows from behind.
                Tube(m, new Vector3(sx, -0.05f, -8.1f), new Vector3(sx, -0.05f, -9.0f), 0.60f, 0.53f, 16, mouth, false, false);
                Tube(m, new Vector3(sx, -0.05f, -8.95f), new Vector3(sx, -0.05f, -8.4f), 0.48f, 0.40f, 16, Lin(0.05f, 0.05f, 0.05f), true, false);
            }

            // Everything gathered in m becomes one mesh; the moving parts below are separate
            // objects so each can be transformed on its own.
            GameObject ac = Part(rig.root, "Airframe", m.Make("F18_Airframe"), _skin);
            Canopy(rig, new Vector3(0, 0.90f, 3.6f), 1.55f, 0.50f, 0.52f, Lin(0.12f, 0.12f, 0.13f));
            rig.seat = new Vector3(0, 0.55f, 3.2f);
            rig.eye = new Vector3(0, 1.20f, 3.35f);
            // Stabilator builds each surface relative to its pivot, so rotating stabL or stabR
            // turns it about that point. The left surface passes mirror true.
            rig.stabR = Stabilator(rig.root, "StabR", new Vector3(1.2f, 0.05f, -6.9f), new Vector3(1.2f, 0.05f, -5.9f), 2.6f, new Vector3(3.4f, -0.02f, -7.3f), 1.2f, 0.04f, grey, top, false);
            rig.stabL = Stabilator(rig.root, "StabL", new Vector3(-1.2f, 0.05f, -6.9f), new Vector3(-1.2f, 0.05f, -5.9f), 2.6f, new Vector3(-3.4f, -0.02f, -7.3f), 1.2f, 0.04f, grey, top, true);

            // The main legs splay: each axle sits 0.2 further out and 0.2 further aft than the top
            // of its strut.
            Gear(rig, new Vector3(0, -0.55f, 5.6f), new Vector3(0, -1.95f, 5.6f), 0.28f, nose: true);
            Gear(rig, new Vector3(1.4f, -0.60f, -1.7f), new Vector3(1.6f, -1.95f, -1.9f), 0.40f, nose: false);
            Gear(rig, new Vector3(-1.4f, -0.60f, -1.7f), new Vector3(-1.6f, -1.95f, -1.9f), 0.40f, nose: false);
            rig.noseWheel = new Vector3(0, -0.28f - 1.95f, 5.6f);
            rig.mainL = new Vector3(-1.6f, -0.40f - 1.95f, -1.9f);
            rig.mainR = new Vector3(1.6f, -0.40f - 1.95f, -1.9f);
            rig.wheelDrop = 2.35f;

            // The hook mesh points straight aft from its pivot; hookTip is a point set here by
            // hand, not taken from that mesh.
            rig.hook = Hook(rig.root, new Vector3(0, -0.55f, -6.8f), 2.3f);
            rig.hookTip = new Vector3(0, -2.25f, -6.8f - 1.5f);

            foreach (float sx in new[] { -0.62f, 0.62f })
            {
                // Each flame sits at the inner tube's aft end, z −8.95, with a radius just under
                // that tube's 0.48 opening.
                Flame(rig, new Vector3(sx, -0.05f, -8.95f), 0.46f);
            }

            // Lamps takes the starboard (+x), port (−x) and strobe positions in that order. Here
            // the two navigation lights sit on the wingtip rods.
            Lamps(rig, new Vector3(6.86f, 0.12f, -0.9f), new Vector3(-6.86f, 0.12f, -0.9f), new Vector3(0, 0.95f, -1.2f));

            rig.length = 8.0f + 8.0f + 2.3f;     // ≈18.3
            // Twice the main wing's tip x of 6.8.
            rig.span = 13.6f;
        }

        // ------------------------------------------------------------------ F-35C

        static void Lightning(Rig rig)
        {
            Color grey = Lin(0.36f, 0.38f, 0.40f), blend = Lin(0.40f, 0.42f, 0.44f), fac = Lin(0.47f, 0.49f, 0.51f);
            Color dark = Lin(0.10f, 0.10f, 0.11f), mouth = Lin(0.22f, 0.21f, 0.20f);

            M m = new M();
            List<Sta> ss = new List<Sta>
            {
                St(7.9f, 0, 0, 0.05f, 1.6f, 1.6f, grey, blend),
                St(7.3f, 0.33f, 0.2f, 0.05f, 1.55f, 1.6f, grey, blend),
                St(6.1f, 0.62f, 0.4f, 0.08f, 1.6f, 1.7f, grey, blend),
                St(4.9f, 0.82f, 0.55f, 0.13f, 1.8f, 1.9f, dark, blend),
                St(3.2f, 1.05f, 0.62f, 0.15f, 2.0f, 2.1f, dark, blend),
                St(1.2f, 1.45f, 0.68f, 0.10f, 2.2f, 2.4f, grey, blend),
                St(-1.0f, 1.58f, 0.70f, 0.08f, 2.3f, 2.6f, grey, blend),
                St(-3.0f, 1.52f, 0.66f, 0.05f, 2.4f, 2.6f, grey, blend),
                St(-5.0f, 1.20f, 0.60f, 0, 2.3f, 2.4f, grey, blend),
                St(-6.6f, 0.86f, 0.56f, 0, 2.2f, 2.2f, grey, blend),
                St(-7.4f, 0.68f, 0.56f, 0, 2.0f, 2.0f, mouth, mouth),
            };
            // Eleven stations run from a nose point at z 7.9 to a blunt ring at −7.4, closed aft.
            // n goes from 1.55 near the nose, slightly pinched, to 2.4 mid-body, slightly boxy.
            Loft(m, ss, 28, true);

            M wing = new M();
            // Clipped delta wing: roots fat into the tail, straight sweep, square tip.
            Surface(wing, new Vector3(1.45f, 0.08f, 0.9f), 5.1f, new Vector3(6.55f, 0.02f, -2.67f), 1.55f, 0.045f, grey, blend, 10);
            Hexa(wing, new Vector3(0.95f, 0.45f, 3.0f), new Vector3(1.4f, 0.4f, 2.7f), new Vector3(1.4f, -0.25f, 2.7f), new Vector3(0.95f, -0.3f, 3.0f),
                        new Vector3(0.95f, 0.5f, 0.6f), new Vector3(1.5f, 0.45f, 0.6f), new Vector3(1.5f, -0.3f, 0.6f), new Vector3(0.95f, -0.35f, 0.6f), fac, dark);
            // The tails lean 25° outward and are built the same way as the twin-tail type's canted
            // fins, with capRoot left false.
            Vector3 leanTip3 = new Vector3(Mathf.Sin(25f * Mathf.Deg2Rad), Mathf.Cos(25f * Mathf.Deg2Rad), 0);
            Vector3 lTip = new Vector3(0.95f, 0.55f, -3.2f), lBack = lTip + leanTip3 * 2.2f + new Vector3(0, 0, -1.7f);
            SurfaceUp(wing, lTip, 3.0f, lBack, 1.3f, 0.04f, leanTip3, grey, grey, 8);
            m.Add(wing);
            m.Add(wing.Mirrored());

            // One nozzle, dark.
            Tube(m, new Vector3(0, 0, -7.3f), new Vector3(0, 0, -8.1f), 0.66f, 0.60f, 14, mouth, false, false);
            Tube(m, new Vector3(0, 0, -8.05f), new Vector3(0, 0, -7.5f), 0.54f, 0.45f, 14, Lin(0.05f, 0.05f, 0.05f), true, false);

            GameObject ac = Part(rig.root, "Airframe", m.Make("F35_Airframe"), _skin);
            Canopy(rig, new Vector3(0, 0.8f, 3.7f), 1.7f, 0.52f, 0.48f, Lin(0.10f, 0.10f, 0.11f));
            rig.seat = new Vector3(0, 0.5f, 3.3f);
            rig.eye = new Vector3(0, 1.12f, 3.45f);

            rig.stabR = Stabilator(rig.root, "StabR", new Vector3(1.1f, 0.02f, -5.9f), new Vector3(1.1f, 0.02f, -4.8f), 2.7f, new Vector3(3.4f, 0, -6.4f), 1.1f, 0.04f, grey, blend, false);
            rig.stabL = Stabilator(rig.root, "StabL", new Vector3(-1.1f, 0.02f, -5.9f), new Vector3(-1.1f, 0.02f, -4.8f), 2.7f, new Vector3(-3.4f, 0, -6.4f), 1.1f, 0.04f, grey, blend, true);

            Gear(rig, new Vector3(0, -0.5f, 4.8f), new Vector3(0, -1.9f, 4.8f), 0.30f, true);
            Gear(rig, new Vector3(1.45f, -0.55f, -1.1f), new Vector3(1.6f, -1.85f, -1.2f), 0.42f, false);
            Gear(rig, new Vector3(-1.45f, -0.55f, -1.1f), new Vector3(-1.6f, -1.85f, -1.2f), 0.42f, false);
            rig.noseWheel = new Vector3(0, -1.9f - 0.3f, 4.8f);
            rig.mainL = new Vector3(-1.6f, -1.85f - 0.42f, -1.2f);
            rig.mainR = new Vector3(1.6f, -1.85f - 0.42f, -1.2f);
            // 1.85 of axle drop plus the 0.42 main wheel radius gives 2.27.
            rig.wheelDrop = 1.85f + 0.42f;
            rig.hook = Hook(rig.root, new Vector3(0, -0.5f, -6.2f), 2.2f);
            rig.hookTip = new Vector3(0, -2.2f, -6.2f - 1.4f);

            // The flame radius of 0.54 matches the inner tube's opening at −8.05.
            Flame(rig, new Vector3(0, 0, -8.05f), 0.54f);

            Lamps(rig, new Vector3(6.5f, 0.08f, -2.4f), new Vector3(-6.5f, 0.08f, -2.4f), new Vector3(0, 0.8f, -1f));
            rig.length = 7.7f + 8.0f; // ≈15.7
            // Twice the wing's tip x of 6.55.
            rig.span = 13.1f;
        }

        // ------------------------------------------------------------------ Starfighter

        static void Starfighter(Rig rig)
        {
            Color white = Lin(0.86f, 0.87f, 0.88f), belly = Lin(0.30f, 0.32f, 0.35f), orange = Lin(0.95f, 0.45f, 0.10f);
            Color dark = Lin(0.10f, 0.10f, 0.12f), mouth = Lin(0.24f, 0.25f, 0.28f);

            M m = new M();
            List<Sta> ss = new List<Sta>
            {
                St(7.6f, 0, 0, 0.10f, 2.4f, 1.4f, white, belly),
                St(6.8f, 0.45f, 0.28f, 0.10f, 2.4f, 1.5f, white, belly),
                St(5.2f, 0.90f, 0.50f, 0.15f, 2.4f, 1.6f, orange, belly),
                St(3.6f, 1.20f, 0.62f, 0.20f, 2.4f, 1.8f, dark, belly),
                St(1.4f, 1.60f, 0.66f, 0.15f, 2.6f, 2.0f, white, belly),
                St(-1.2f, 1.90f, 0.62f, 0.10f, 2.8f, 2.2f, white, belly),
                St(-3.8f, 1.80f, 0.55f, 0.05f, 2.8f, 2.4f, white, belly),
                St(-5.4f, 1.40f, 0.48f, 0, 2.6f, 2.4f, mouth, mouth),
            };
            // Eight stations. n stays 2.4 on top while nb runs from 1.4 to 2.4 below; exponents
            // under 2 draw the lower half in toward a diamond.
            Loft(m, ss, 28, true);

            M wing = new M();
            Surface(wing, new Vector3(1.6f, 0.10f, 1.0f), 5.4f, new Vector3(5.6f, -0.10f, -3.0f), 1.6f, 0.05f, white, belly, 10);
            Vector3 fTip = new Vector3(5.6f, -0.10f, -3f), fBack = fTip + new Vector3(0.4f, -1.0f, -0.5f);
            // A fin hanging from the wingtip, running 1 unit down, 0.4 out and 0.5 aft. capRoot
            // true also closes its root end.
            SurfaceUp(wing, fTip, 1.6f, fBack, 1.1f, 0.05f, new Vector3(0.4f, -1.0f, 0).normalized, orange, orange, 6, true);
            // Engine nacelle under the wing.
            Tube(wing, new Vector3(2.9f, -0.35f, 1.0f), new Vector3(2.9f, -0.35f, -5.2f), 0.55f, 0.60f, 16, mouth, true, false);
            Tube(wing, new Vector3(2.9f, -0.35f, 1.6f), new Vector3(2.9f, -0.35f, 1.0f), 0.2f, 0.55f, 16, white, true, false);
            Tube(wing, new Vector3(2.9f, -0.35f, -5.2f), new Vector3(2.9f, -0.35f, -5.6f), 0.60f, 0.52f, 16, Lin(0.15f, 0.15f, 0.17f), false, false);
            // into is +z, so the bore runs forward from the exit at −5.6 to a dark throat plate at
            // −5.3 facing aft. The annulus between radii 0.52 and 0.50 closes the gap to the
            // exhaust ring.
            Bore(wing, new Vector3(2.9f, -0.35f, -5.6f), Vector3.forward, 0.52f, 0.50f, 0.45f, 0.30f, 16, Lin(0.15f, 0.15f, 0.17f), Lin(0.05f, 0.05f, 0.05f));
            m.Add(wing);
            m.Add(wing.Mirrored());

            // The centre fin goes straight into m after the mirroring, so it is not doubled. With
            // up as world up, its thickness runs along x.
            SurfaceUp(m, new Vector3(0, 0.45f, -1.35625f), 3.3875f, new Vector3(0, 2.2f, -4.2f), 1.2f, 0.05f, Vector3.up, orange, orange, 8);

            Part(rig.root, "Airframe", m.Make("Starfighter_Airframe"), _skin);
            Canopy(rig, new Vector3(0, 0.78f, 3.8f), 1.9f, 0.62f, 0.45f, dark);
            rig.seat = new Vector3(0, 0.45f, 3.4f);
            rig.eye = new Vector3(0, 1.05f, 3.6f);

            Gear(rig, new Vector3(0, -0.4f, 4.6f), new Vector3(0, -1.50f, 4.6f), 0.25f, true);
            // The main wheels sit directly under the nacelles at x ±2.9.
            Gear(rig, new Vector3(2.9f, -0.8f, -1.6f), new Vector3(2.9f, -1.50f, -1.6f), 0.30f, false);
            Gear(rig, new Vector3(-2.9f, -0.8f, -1.6f), new Vector3(-2.9f, -1.50f, -1.6f), 0.30f, false);
            rig.noseWheel = new Vector3(0, -1.5f - 0.25f, 4.6f);
            rig.mainL = new Vector3(-2.9f, -1.5f - 0.3f, -1.6f);
            rig.mainR = new Vector3(2.9f, -1.5f - 0.3f, -1.6f);
            rig.wheelDrop = 1.5f + 0.3f;

            foreach (float sx in new[] { -2.9f, 2.9f })
            {
                // The flames are at x ±2.9, 0.05 inside the bore's exit.
                Flame(rig, new Vector3(sx, -0.35f, -5.55f), 0.50f);
            }

            // The navigation lights sit at the lower tip of each wingtip fin, 5.6 + 0.4 out and
            // −0.1 − 1.0 down. The strobe sits at the centre fin's tip height.
            Lamps(rig, new Vector3(6.0f, -0.1f - 1.0f, -3.6f), new Vector3(-6.0f, -0.1f - 1.0f, -3.6f), new Vector3(0, 2.2f, -4.6f));
            rig.length = 7.6f + 7.6f;
            rig.span = 12.2f;
        }

        // ------------------------------------------------------------------ shared parts

        /// <summary>
        /// The bubble canopy: each slice's size follows a softened sine along its length,
        /// with the frame, the pilot and a glowing instrument panel.
        /// </summary>
        static void Canopy(Rig rig, Vector3 mid, float halfLen, float halfW, float halfH, Color frame)
        {
            M glass = new M();
            List<Sta> ss = new List<Sta>();
            const int n = 8;
            // Nine stations run front to back, from mid.z + halfLen to mid.z − halfLen. k =
            // sin(πt)^0.55 is 0 at both ends and 1 in the middle, and the power below 1 keeps the
            // bubble full for longer: at t = 0.125, sin is 0.383 but k is about 0.59.
            for (int i = 0; i <= n; i++)
            {
                float t = i / (float)n;
                float z = mid.z + halfLen - t * halfLen * 2;
                float k = Mathf.Pow(Mathf.Max(0, Mathf.Sin(t * Mathf.PI)), 0.55f);
                // The 0.001 keeps the end rings from shrinking to exactly zero. The ring centre
                // drops by up to 0.35·halfH toward the ends, so the bubble closes low.
                ss.Add(St(z, halfW * k + 0.001f, halfH * k + 0.001f, mid.y - halfH * 0.35f * (1 - k), 2f, 2f, Color.white, Color.white));
            }
            // No tail cap is needed, because the end rings are already only 0.001 across.
            Loft(glass, ss, 24, false);
            GameObject go = new GameObject("Canopy");
            go.transform.SetParent(rig.root, false);
            go.AddComponent<MeshFilter>().sharedMesh = glass.Make("Canopy");
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _glass;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.AddComponent<SwingCarGlass>();
            rig.canopy = go.transform;

            // The window frame: two posts up to the top of the glass, and the bulkhead
            // behind the pilot.
            M metal = new M();
            // Each post runs from low on one side, near the front of the glass, up to the
            // centreline near the top.
            Tube(metal, new Vector3(-halfW * 0.9f, mid.y - halfH * 0.2f, mid.z + halfLen * 0.55f),
                     new Vector3(0, mid.y + halfH * 0.95f, mid.z + halfLen * 0.45f), 0.04f, 0.04f, 6, frame, true, true);
            Tube(metal, new Vector3(halfW * 0.9f, mid.y - halfH * 0.2f, mid.z + halfLen * 0.55f),
                     new Vector3(0, mid.y + halfH * 0.95f, mid.z + halfLen * 0.45f), 0.04f, 0.04f, 6, frame, true, true);
            // bh is the helmet centre; the bulkhead box sits 0.28 behind it, and the pilot and
            // panel are placed from it as well.
            Vector3 bh = new Vector3(0, mid.y + halfH * 0.25f, mid.z - halfLen * 0.15f);
            Box(metal, bh + new Vector3(0, 0.02f, -0.28f), new Vector3(0.36f, 0.5f, 0.14f), Quaternion.identity, Lin(0.15f, 0.15f, 0.16f));
            GameObject metalPart = Part(rig.root, "CanopyFrame", metal.Make("CanopyFrame"), _skin);

            // The pilot, seen through the glass.
            M fig = new M();
            Ball(fig, bh, 0.16f, Lin(0.85f, 0.86f, 0.84f), 10);       // helmet
            Ball(fig, bh + new Vector3(0, 0.01f, 0.10f), 0.13f, Lin(0.35f, 0.25f, 0.05f), 8); // visor
            Box(fig, bh + new Vector3(0, -0.32f, -0.05f), new Vector3(0.46f, 0.26f, 0.30f), Quaternion.identity, Lin(0.28f, 0.30f, 0.22f));
            // The pilot is parented to the frame object rather than the root, so it follows that
            // object.
            rig.figure = Part(metalPart.transform, "Pilot", fig.Make("CanopyPilot"), _skin).GetComponent<Renderer>();
            rig.head = bh;
            rig.canopyMid = mid;
            rig.canopyLen = halfLen;
            rig.canopyW = halfW;
            rig.canopyH = halfH;

            // A dim instrument panel ahead of the pilot; its glow is set by Night().
            M panel = new M();
            // Rotated −25° about x, and placed 0.52 ahead of and 0.27 below the helmet.
            Box(panel, bh + new Vector3(0, -0.27f, 0.52f), new Vector3(0.48f, 0.13f, 0.03f),
                Quaternion.Euler(-25, 0, 0), Color.white);
            Part(rig.root, "PanelGlow", panel.Make("PanelGlow"), PanelGlow());
        }

        /// <summary>
        /// Builds one all-moving tail surface on its own transform at pivot, in coordinates
        /// relative to the pivot, so the returned transform rotates it about that point. On the
        /// left side the x offsets are negated to build a right-hand surface, then Mirrored
        /// reflects it back with its winding kept. Example: rootLE −1.2 − (−1.2) = 0 and tipLE −3.4
        /// − (−1.2) = −2.2 become 0 and 2.2, then −2.2 again.
        /// </summary>
        static Transform Stabilator(Transform root, string name, Vector3 pivot,
                                    Vector3 rootLE, float rootC, Vector3 tipLE, float tipC,
                                    float thick, Color top, Color bot, bool mirror)
        {
            M m = new M();
            Vector3 r = rootLE - pivot, t = tipLE - pivot;
            if (mirror) { r.x = -r.x; t.x = -t.x; }
            Surface(m, r, rootC, t, tipC, thick, top, bot, 8);
            GameObject go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.transform.localPosition = pivot;
            Part(go.transform, "Surface", (mirror ? m.Mirrored() : m).Make(name), _skin);
            return go.transform;
        }

        /// <summary>
        /// Builds one leg on a transform at the top of the strut, with mesh coordinates relative to
        /// it, and adds it to rig.gear. down is the axle offset, and the strut stops half a wheel
        /// radius above the axle. A nose leg gets two narrow wheels at x ±0.17, while a main leg
        /// gets one wide wheel.
        /// </summary>
        static void Gear(Rig rig, Vector3 top, Vector3 axle, float wheelR, bool nose)
        {
            GameObject leg = new GameObject(nose ? "NoseGear" : "MainGear");
            leg.transform.SetParent(rig.root, false);
            leg.transform.localPosition = top;
            M m = new M();
            Color strut = Lin(0.86f, 0.86f, 0.84f), tyre = Lin(0.05f, 0.05f, 0.05f), rim = Lin(0.55f, 0.56f, 0.58f);
            Vector3 down = axle - top;
            Tube(m, Vector3.zero, down + Vector3.up * wheelR * 0.5f, 0.09f, 0.08f, 8, strut, true, true);
            // Side brace down the leg.
            Tube(m, down * 0.35f + new Vector3(0, 0, 0.35f), down * 0.7f, 0.04f, 0.04f, 6, strut, true, true);
            foreach (float k in nose ? new[] { -0.17f, 0.17f } : new[] { 0f })
            {
                Vector3 hub = down + new Vector3(k, 0, 0);
                float half = nose ? 0.14f : 0.26f;
                // Each wheel is a tube along x, capped on both sides. The rim is 0.55 of the tyre
                // radius and 0.01 wider on each side, so it shows past the tyre's caps.
                Tube(m, hub + Vector3.left * half * 0.5f, hub + Vector3.right * half * 0.5f, wheelR, wheelR, 16, tyre, true, true);
                Tube(m, hub + Vector3.left * (half * 0.5f + 0.01f), hub + Vector3.right * (half * 0.5f + 0.01f), wheelR * 0.55f, wheelR * 0.55f, 12, rim, true, true);
            }
            Part(leg.transform, "Leg", m.Make(leg.name), _skin);
            rig.gear.Add(leg.transform);
        }

        /// <summary>
        /// Returns the hook's pivot transform. The arm runs len straight aft from the pivot, with a
        /// box at its end.
        /// </summary>
        static Transform Hook(Transform root, Vector3 pivot, float len)
        {
            GameObject go = new GameObject("Tailhook");
            go.transform.SetParent(root, false);
            go.transform.localPosition = pivot;
            M m = new M();
            Tube(m, Vector3.zero, new Vector3(0, 0, -len), 0.06f, 0.05f, 6, Lin(0.30f, 0.30f, 0.32f), true, true);
            Box(m, new Vector3(0, -0.08f, -len), new Vector3(0.14f, 0.16f, 0.22f), Quaternion.identity, Lin(0.95f, 0.80f, 0.10f));
            Part(go.transform, "Hook", m.Make("Tailhook"), _skin);
            return go.transform;
        }

        /// <summary>
        /// Stand-in for a thrust flame: a cone of orange light out the nozzle. Its
        /// material is shared across the rig's flames.
        /// </summary>
        static void Flame(Rig rig, Vector3 at, float r)
        {
            // Made once per rig. It falls back to a built-in sprite shader, and sets _CullMode to
            // 0, which is CullMode.Off, where the shader has that property.
            if (rig.flameMat == null)
            {
                Shader flameSh = Shader.Find("Swing/Additive") ?? Shader.Find("Sprites/Default");
                rig.flameMat = new Material(flameSh) { name = "Afterburner", color = new Color(1f, 0.55f, 0.25f, 0.6f) };
                if (rig.flameMat.HasProperty("_CullMode")) rig.flameMat.SetFloat("_CullMode", 0);
            }
            // A cone pointing aft from the origin.
            M m = new M();
            // The glow: as wide as the nozzle and a metre long...
            Tube(m, Vector3.zero, new Vector3(0, 0, -1.0f), r, r * 0.35f, 16, Color.white, false, false);
            // ...with a row of shock rings stepping down along it.
            for (int i = 1; i <= 4; i++)
            {
                // Ring i sits at z −0.2i and is 0.06 long, with radii shrinking by 0.08r per ring:
                // 0.67r→0.64r at i = 1 down to 0.43r→0.40r at i = 4.
                Tube(m, new Vector3(0, 0, -i * 0.2f), new Vector3(0, 0, -i * 0.2f - 0.06f),
                     r * (0.75f - i * 0.08f), r * (0.72f - i * 0.08f), 12, Color.white, true, true);
            }

            GameObject go = new GameObject("Flame");
            go.transform.SetParent(rig.root, false);
            go.transform.localPosition = at;
            go.AddComponent<MeshFilter>().sharedMesh = m.Make("Flame");
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = rig.flameMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            rig.flames.Add(go.transform);
            rig.flameR.Add(mr);
        }

        // ------------------------------------------------------------------ point lights

        /// <summary>
        /// The aircraft's three navigation lights: a small bulb that always renders, and a
        /// billboarded flare around it where the flare shader is available.
        /// </summary>
        static void Lamps(Rig rig, Vector3 starboard, Vector3 port, Vector3 strobe)
        {
            Lamp(rig, starboard, new Color(0.10f, 1.00f, 0.20f), false);   // starboard: green
            Lamp(rig, port, new Color(1.00f, 0.08f, 0.06f), false);        // port: red
            Lamp(rig, strobe, new Color(1f, 1f, 1f), true);               // tail: white
        }

        /// <summary>
        /// Each lamp gets its own copy of _lamp, with emission at six times its colour, so no two
        /// bulbs share a material. A strobe's bulb and flare also go into rig.strobes, and the Bulb
        /// record keeps both renderers in lit.
        /// </summary>
        static void Lamp(Rig rig, Vector3 at, Color c, bool strobe)
        {
            // A bulb that always renders, tinted to the lamp; the flare draws over it.
            M bmesh = new M();
            Ball(bmesh, Vector3.zero, 0.07f, Color.white, 8);
            GameObject b = new GameObject(strobe ? "Strobe" : "NavLight");
            b.transform.SetParent(rig.root, false);
            b.transform.localPosition = at;
            b.AddComponent<MeshFilter>().sharedMesh = bmesh.Make("Lamp");
            MeshRenderer bmr = b.AddComponent<MeshRenderer>();
            Material bMat = new Material(_lamp) { name = "AircraftLamp" };
            bMat.SetColor("_EmissionColor", c * 6f);
            bMat.color = c;
            bmr.sharedMaterial = bMat;
            bmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (strobe) rig.strobes.Add(bmr);

            Renderer flare = Flare(rig.root, at, c, 0.14f);
            if (strobe && flare != null) rig.strobes.Add(flare);
            rig.lamps.Add(new Bulb { name = b.name, at = b.transform,
                lit = flare != null ? new[] { bmr, flare } : new[] { bmr },
                size = 0.07f, strobe = strobe });
        }

        /// <summary>
        /// The flare around a lamp bulb: a shared quad mesh whose corners the shader
        /// places, with one material per lamp colour.
        /// </summary>
        /// <returns>The flare's renderer, or null when the flare shader is missing.</returns>
        static Renderer Flare(Transform parent, Vector3 at, Color c, float bulb)
        {
            // Looked up on every call; if the shader is missing, the method returns null and
            // creates nothing.
            Shader sh = Shader.Find("Swing/LampFar");
            if (sh == null) return null; // no billboard path → the bulb alone represents it
            // One mesh serves every flare: four vertices all at the origin with corner UVs, and
            // two triangles.
            if (_flareMesh == null)
            {
                _flareMesh = new Mesh { name = "AircraftFlare" };
                _flareMesh.SetVertices(new List<Vector3> { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero });
                _flareMesh.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                _flareMesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
                // Wide bounds, or the degenerate quad would be culled.
                _flareMesh.bounds = new Bounds(Vector3.zero, Vector3.one * 40f);
            }
            // Cached by colour, and the m == null check also catches a destroyed material. The
            // first call for a colour fixes that material's _BulbSize, so a later call with
            // another bulb size reuses it unchanged.
            if (!_flareMats.TryGetValue(c, out Material m) || m == null)
            {
                m = new Material(sh) { name = "AircraftLampFlare" };
                m.SetFloat("_Flare", 1f);
                m.SetColor("_Color", c);
                m.SetFloat("_BulbSize", bulb);
                m.SetFloat("_FlarePixels", 3f);
                m.SetFloat("_Intensity", 1f);
                _flareMats[c] = m;
            }
            GameObject go = new GameObject("Flare");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.AddComponent<MeshFilter>().sharedMesh = _flareMesh;
            MeshRenderer fmr = go.AddComponent<MeshRenderer>();
            fmr.sharedMaterial = m;
            fmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            fmr.receiveShadows = false;
            return fmr;
        }

        /// <summary>The shared cockpit panel glow material; its brightness is set by
        /// <see cref="Night"/>.</summary>
        static Material PanelGlow()
        {
            // The fallback copies _lamp, so Materials must have run first; Canopy calls this only
            // from within Build, after that.
            if (_panelGlow == null)
            {
                Shader sh = Shader.Find("Swing/Emissive");
                _panelGlow = sh != null ? new Material(sh) : new Material(_lamp);
                _panelGlow.name = "CockpitPanelGlow";
            }
            return _panelGlow;
        }

        /// <summary>
        /// Scales the shared flare materials and the panel glow by a night amount; Mathf.Lerp
        /// clamps n to 0..1. A call that moves n by less than 0.004 from the last applied value
        /// does nothing, and flares created later keep intensity 1 until the next applied call.
        /// Example: n = 0.5 gives flare intensity 0.9 and a panel colour of (0.35, 1, 0.55) × 0.42.
        /// </summary>
        public static void Night(float n)
        {
            if (Mathf.Abs(n - _nightWas) < 0.004f) return;
            _nightWas = n;
            foreach (var m in _flareMats.Values)
            {
                if (m != null) m.SetFloat("_Intensity", Mathf.Lerp(0.2f, 1.6f, n));
            }
            if (_panelGlow != null)
            {
                _panelGlow.SetColor("_Color", new Color(0.35f, 1f, 0.55f) * Mathf.Lerp(0.04f, 0.8f, n));
            }
        }

        /// <summary>
        /// Creates a child holding the given mesh and material, both assigned as shared, and
        /// returns the new object.
        /// </summary>
        static GameObject Part(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        static void Materials()
        {
            // Everything below runs once, and a non-null _skin marks it as done. The panel maps
            // are generated even when the custom shader is missing, though only that shader's
            // branch uses them.
            if (_skin != null) return;
            Shader pbr = Shader.Find("Swing/MarinaFinish");
            PanelTiles(out _panelAlb, out _panelNrm);
            // isSupported is checked as well, so a shader that exists but cannot run here falls
            // back to Standard.
            if (pbr != null && pbr.isSupported)
            {
                _skin = new Material(pbr) { name = "AircraftSkin" };
                _skin.mainTexture = _panelAlb;
                _skin.SetTexture("_BumpMap", _panelNrm);
                _skin.SetFloat("_Tile", 2.4f);
                _skin.SetFloat("_Glossiness", 0.42f);
                _skin.SetFloat("_Metallic", 0.2f);
                _skin.SetFloat("_Weed", 0);
                // Keep the wetness term off the airframe everywhere.
                _skin.SetFloat("_WetY", -1e5f);
                _skin.SetFloat("_BumpScale", 1);
            }
            else _skin = new Material(Shader.Find("Standard")) { name = "AircraftSkin" };

            _glass = new Material(Shader.Find("Standard"))
            {
                name = "CanopyGlass",
                color = new Color(0.62f, 0.52f, 0.30f, 0.32f)
            };
            // Mode 3 with One / OneMinusSrcAlpha blending, no depth writes, the premultiply
            // keyword and queue 3000 is the Standard shader's transparent setup. The colour's
            // alpha of 0.32 sets how much of the glass shows.
            _glass.SetFloat("_Mode", 3);
            _glass.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            _glass.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _glass.SetInt("_ZWrite", 0);
            _glass.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            _glass.renderQueue = 3000;
            _glass.SetFloat("_Glossiness", 0.96f);
            _glass.SetFloat("_Metallic", 0.3f);

            _lamp = new Material(Shader.Find("Standard")) { name = "AircraftLamp" };
            _lamp.EnableKeyword("_EMISSION");
            _dark = _skin;
        }

        /// <summary>Generated panel albedo and normal maps: rows of panels with seams and
        /// rivets, and a little residue.</summary>
        static void PanelTiles(out Texture2D alb, out Texture2D nrm)
        {
            // Wraps any index into 0..255, negatives included: Wr(−1) = 255 and Wr(256) = 0. This
            // lets seams, rivets and the normal gradients tile across the texture edges.
            int Wr(int xxx) => (xxx % 256 + 256) % 256;
            // Row-major 256×256 grids indexed x·256 + z, where x is the row. Heights start at 0.6
            // and paint at full brightness.
            float[] heights = new float[256 * 256];
            float[] paint = new float[256 * 256];
            for (int z = 0; z < heights.Length; z++)
            {
                heights[z] = 0.6f;
                paint[z] = 1f;
            }

            // Fixed seed, so every run produces the same panel layout.
            System.Random rng = new System.Random(1811);
            for (int row = 0; row < 256;)
            {
                // A band is 24 to 75 rows deep. If it would end past row 240, it is stretched to
                // row 256, so no sliver under 16 rows is left: a band at row 200 with depth 50
                // becomes depth 56.
                int depth = 24 + rng.Next(52);
                if (row + depth > 256 - 16) depth = 256 - row;
                // Each band starts its panels at a random offset of 0 to 39 columns and lays
                // panels 30 to 109 wide around the 256 columns, wrapping through Wr.
                int col = rng.Next(40);
                for (int c = col; c < col + 256;)
                {
                    int seg = 30 + rng.Next(80);
                    // Panel brightness ranges from 0.93 to just under 1.03; anything above 1 is
                    // clamped when written to bytes.
                    float shade = 0.93f + 0.1f * (float)rng.NextDouble();
                    for (int x = row; x < row + depth && x < 256; x++)
                    {
                        for (int z = c; z < c + seg; z++)
                        {
                            paint[x * 256 + Wr(z)] = shade;
                        }
                    }

                    // A one-pixel seam down the panel's first column, with low height and 0.7
                    // brightness.
                    for (int x = row; x < row + depth && x < 256; x++)
                    {
                        heights[x * 256 + Wr(c)] = 0.2f;
                        paint[x * 256 + Wr(c)] *= 0.7f;
                    }

                    // Rivets along the seams.
                    for (int x = row + 4; x < row + depth - 2 && x < 256; x += 6)
                    {
                        // Every sixth row, starting at row + 4, a rivet sits three columns past
                        // the seam, raised above the 0.6 base.
                        heights[x * 256 + Wr(c + 3)] = 0.75f;
                        paint[x * 256 + Wr(c + 3)] *= 0.88f;
                    }

                    c += seg;
                }

                // A horizontal seam along the band's first row, then rivets three rows below it at
                // every sixth column.
                for (int z = 0; z < 256; z++)
                {
                    heights[Wr(row) * 256 + z] = 0.2f;
                    paint[Wr(row) * 256 + z] *= 0.7f;
                }

                for (int x = 2; x < 256; x += 6)
                {
                    heights[Wr(row + 3) * 256 + x] = 0.75f;
                    paint[Wr(row + 3) * 256 + x] *= 0.88f;
                }

                row += depth;
            }

            // Residue: small random darkening.
            for (int k = 0; k < 900; k++)
            {
                // 900 random pixels are darkened by 2 to 10 percent.
                int x = rng.Next(256), z = rng.Next(256);
                paint[z * 256 + x] *= 0.9f + 0.08f * (float)rng.NextDouble();
            }

            Color32[] albPx = new Color32[256 * 256], nrmPx = new Color32[256 * 256];
            for (int x = 0; x < 256; x++)
            {
                for (int z = 0; z < 256; z++)
                {
                    int ix = x * 256 + z;
                    byte s = (byte)(Mathf.Clamp01(paint[ix]) * 255f);
                    albPx[ix] = new Color32(s, s, s, 255);
                    // Central differences with wraparound, scaled by 2.2. Beside a seam, at z = c
                    // + 1 away from rivets, dx = (0.6 − 0.2) × 2.2 = 0.88. That gives a normal of
                    // about (−0.66, 0, 0.75), stored as red 43, green 127, blue 223.
                    float dx = (heights[x * 256 + Wr(z + 1)] - heights[x * 256 + Wr(z - 1)]) * 2.2f;
                    float dz = (heights[Wr(x + 1) * 256 + z] - heights[Wr(x - 1) * 256 + z]) * 2.2f;
                    Vector3 nn = new Vector3(-dx, -dz, 1f).normalized;
                    nrmPx[ix] = new Color32((byte)((nn.x * 0.5f + 0.5f) * 255), (byte)((nn.y * 0.5f + 0.5f) * 255), (byte)((nn.z * 0.5f + 0.5f) * 255), 255);
                }
            }

            // The albedo is sRGB with mips; the normal map below is created linear, so its values
            // are not colour-converted.
            Texture2D a = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "AircraftPanels" };
            a.wrapMode = TextureWrapMode.Repeat;
            a.filterMode = FilterMode.Trilinear;
            a.anisoLevel = 4;
            alb = a;
            alb.SetPixels32(albPx);
            // Apply(true, true) builds the mip chain and drops the CPU copy, so neither texture
            // can be read or edited afterwards.
            alb.Apply(true, true);
            Texture2D n = new Texture2D(256, 256, TextureFormat.RGBA32, true, linear: true) { name = "AircraftPanelsN" };
            n.wrapMode = TextureWrapMode.Repeat;
            n.filterMode = FilterMode.Trilinear;
            n.anisoLevel = 4;
            nrm = n;
            nrm.SetPixels32(nrmPx);
            nrm.Apply(true, true);
        }

        /// <summary>
        /// Converts an sRGB triple to linear space with alpha 1; the airframe colours in the
        /// builders all pass through it.
        /// </summary>
        static Color Lin(float r, float g, float b) => new Color(r, g, b, 1).linear;

        /// <summary>Meshes built here carry no tangents: Unity reads a missing one as
        /// tangent.w = 0, which the wetness shader takes as a mirrored frame. A
        /// face-aligned tangent with w = 1 fixes it.</summary>
        public static void Frame(Mesh mesh)
        {
            Vector3[] nn = mesh.normals;
            Vector4[] t = new Vector4[nn.Length];
            for (int i = 0; i < nn.Length; i++)
            {
                // Any vector not parallel to the normal gives a perpendicular tangent. up is
                // replaced by right when the normal is within about 8° of vertical, where the
                // cross product would shrink toward zero.
                Vector3 a = Mathf.Abs(nn[i].y) < 0.99f ? Vector3.up : Vector3.right;
                Vector3 tn = Vector3.Cross(nn[i], a).normalized;
                t[i] = new Vector4(tn.x, tn.y, tn.z, 1f);
            }

            mesh.tangents = t;
        }

        static Sta St(float z, float w, float h, float y, float n, float nb, Color top, Color bot)
            => new Sta { z = z, w = w, h = h, y = y, n = n, nb = nb, top = top, bot = bot };

        /// <summary>
        /// Rings of outward-facing quads, coloured from the bottom colour to the top
        /// colour around each ring; optionally closed at the tail with a cone.
        /// </summary>
        static void Loft(M m, List<Sta> s, int seg, bool capTail)
        {
            // Appends seg vertices per station, writing every ring before any triangle, so ring i
            // starts at baseCount + i·seg. The offsets use baseCount because m may already hold
            // other parts.
            int baseCount = m.v.Count;
            for (int i = 0; i < s.Count; i++)
            {
                for (int k = 0; k < seg; k++)
                {
                    float ang = k * Mathf.PI * 2 / seg;
                    float cz = Mathf.Cos(ang), sz = Mathf.Sin(ang);
                    float n = sz >= 0 ? s[i].n : s[i].nb;   // top and bottom can round differently (the flat belly)
                    // Superellipse: |cos|^(2/n). n = 2 gives an ellipse, and a larger n pushes the
                    // ring toward a rectangle. At 45° with n = 3.2 the x factor is 0.707^0.625 ≈
                    // 0.81 instead of 0.707.
                    float x = s[i].w * Mathf.Sign(cz) * Mathf.Pow(Mathf.Abs(cz), 2f / n);
                    float y = s[i].y + s[i].h * Mathf.Sign(sz) * Mathf.Pow(Mathf.Abs(sz), 2f / n);
                    // Bottom colour below and top colour above, blended in a band around the
                    // widest line: sz·1.6 + 0.5 reaches 1 at sz = 0.3125 and 0 at −0.3125.
                    m.V(new Vector3(x, y, s[i].z), Color.Lerp(s[i].bot, s[i].top, Mathf.Clamp01(sz * 1.6f + 0.5f)));
                }
            }

            for (int i = 0; i + 1 < s.Count; i++)
            {
                for (int k = 0; k < seg; k++)
                {
                    // The quad between rings i and i + 1, wrapping from k = seg − 1 back to 0. At
                    // a nose station of zero size, a and b coincide, so the first triangle is
                    // degenerate and Outward drops it.
                    int a = baseCount + i * seg + k;
                    int b = baseCount + i * seg + (k + 1) % seg;
                    int c = baseCount + (i + 1) * seg + (k + 1) % seg;
                    int d = baseCount + (i + 1) * seg + k;
                    Outward(m, a, b, c, s[i].y, s[i + 1].y);
                    Outward(m, a, c, d, s[i].y, s[i + 1].y);
                }
            }

            if (capTail)
            {
                // The apex has the last ring's z, so the cap is a flat fan. The cross-product test
                // turns each triangle's (b − a) × (c − a) toward −z, out of the back.
                Sta last = s[s.Count - 1];
                int apex = m.V(new Vector3(0, last.y, last.z), last.bot);
                int ring = baseCount + (s.Count - 1) * seg;
                for (int k = 0; k < seg; k++)
                {
                    int a = ring + k, b = ring + (k + 1) % seg;
                    if (Vector3.Cross(m.v[b] - m.v[a], m.v[apex] - m.v[a]).z > 0) m.T(a, apex, b);
                    else m.T(a, b, apex);
                }
            }
        }

        /// <summary>Wind a quad's triangles so they face away from the ring's centreline.</summary>
        static void Outward(M m, int a, int b, int c, float ya, float yb)
        {
            // Compares the triangle's normal with the direction from the centreline point (x = 0,
            // mean station y, centroid z) to its centroid. Triangles with near-zero area add
            // nothing.
            Vector3 A = m.v[a], B = m.v[b], C = m.v[c];
            Vector3 n = Vector3.Cross(B - A, C - A);
            if (n.sqrMagnitude < 1e-12f) return;
            Vector3 center = (A + B + C) / 3f, axisPt = new Vector3(0, (ya + yb) * 0.5f, center.z);
            if (Vector3.Dot(n, center - axisPt) >= 0) m.T(a, b, c); else m.T(a, c, b);
        }

        /// <summary>
        /// A lifting surface with a NACA-style section, lying in the XZ plane (leading
        /// edge at <paramref name="rootLE"/> / <paramref name="tipLE"/>, chords in
        /// parts-frame z), <paramref name="thick"/> thick. The tip is closed with a fan.
        /// </summary>
        static void Surface(M m, Vector3 rootLE, float rootC, Vector3 tipLE, float tipC,
                            float thick, Color top, Color bot, int nc)
        {
            Lifting(m, rootLE, rootC, tipLE, tipC, thick, Vector3.up, top, bot, nc);
        }

        /// <summary>
        /// As <see cref="Surface"/>, but the plane's own normal is <paramref name="up"/>
        /// rather than the parts frame's up — the canted tails.
        /// </summary>
        static void SurfaceUp(M m, Vector3 rootLE, float rootC, Vector3 tipLE, float tipC,
                              float thick, Vector3 up, Color a, Color b, int nc, bool capRoot = false)
        {
            // Thickness is side-to-side across the surface: (up × z) is that axis.
            Vector3 thickDir = Vector3.Cross(up, Vector3.forward).normalized;
            Lifting(m, rootLE, rootC, tipLE, tipC, thick, thickDir, a, b, nc, capRoot);
        }

        /// <summary>
        /// Each of the two sections has 2·nc + 1 points, running from the upper trailing edge
        /// forward round the leading edge, which is point nc, and back along the lower side. The
        /// thickness polynomial is 0 at x = 0 and exactly 0 at x = 1 with these coefficients, and
        /// peaks near x = 0.3 at about 0.1. Half thickness is therefore 5·thick·0.1·c, so thick is
        /// total thickness over chord: 0.035 on a 6.4 chord gives about 0.22.
        /// </summary>
        static void Lifting(M m, Vector3 rootLE, float rootC, Vector3 tipLE, float tipC,
                            float thick, Vector3 thickDir, Color top, Color bot, int nc, bool capRoot = false)
        {
            int chord = 2 * nc + 1;
            int rs = m.v.Count;
            // Root and tip sections, cosine-distributed along the chord.
            for (int s = 0; s < 2; s++)
            {
                Vector3 le = s == 0 ? rootLE : tipLE;
                float c = s == 0 ? rootC : tipC;
                for (int k = 0; k < chord; k++)
                {
                    bool up = k <= nc;
                    float t = up ? k / (float)nc : (k - nc) / (float)nc;
                    // Cosine spacing packs points near both edges. Upper x goes from 1 to 0 as k
                    // goes from 0 to nc, and lower x goes from 0 back to 1; with nc = 8 the first
                    // step back from the leading edge is x ≈ 0.038.
                    float x = up ? 0.5f * (1 + Mathf.Cos(Mathf.PI * t)) : 0.5f * (1 - Mathf.Cos(Mathf.PI * t));
                    float y = 5f * thick * (0.2969f * Mathf.Sqrt(x) - 0.126f * x - 0.3516f * x * x + 0.2843f * x * x * x - 0.1036f * x * x * x * x);
                    Vector3 p = le + (Vector3.back * x + thickDir * ((up ? 1f : -1f) * y)) * c;
                    m.V(p, up ? top : bot);
                }
            }
            // Skin strips around the section.
            for (int k = 0; k < chord - 1; k++)
            {
                // A strip between root point k and tip point k. The winding flips with the side
                // thickDir takes relative to forward × span. For a wing spanning +x with thickDir
                // up the test is positive and (a, b, c) is used; for a vertical fin with thickDir
                // +x and span up it is negative and the order is reversed.
                int a = rs + k, b = rs + k + 1, cIdx = rs + chord + k + 1, d = rs + chord + k;
                if (!shape(rootLE, tipLE)) { m.T(a, b, cIdx); m.T(a, cIdx, d); }
                else { m.T(a, cIdx, b); m.T(a, d, cIdx); }
            }

            bool shape(Vector3 r, Vector3 t) => Vector3.Dot(Vector3.Cross(Vector3.forward, (tipLE - rootLE).normalized), thickDir) < 0f;

            // Tip rib.
            int tiRing = rs + chord; Vector3 tipChord = (tipLE - rootLE).normalized;
            int[] tipRing = new int[chord];
            for (int k = 0; k < chord; k++) tipRing[k] = m.V(m.v[tiRing + k], k <= nc ? top : bot);
            for (int k = 0; k + 1 < chord; k++) Face(m, tipRing[nc], tipRing[k], tipRing[k + 1], tipChord);

            // The root rib is built only when asked for, facing the opposite way; surfaces that
            // meet the body leave it open.
            if (!capRoot) return;
            // Root rib for cut surfaces.
            int[] rootRing = new int[chord];
            for (int k = 0; k < chord; k++) rootRing[k] = m.V(m.v[rs + k], k <= nc ? top : bot);
            for (int k = 0; k + 1 < chord; k++) Face(m, rootRing[nc], rootRing[k], rootRing[k + 1], -tipChord);
        }

        static void Face(M m, int a, int b, int c, Vector3 outward)
        {
            // Keeps the order when (b − a) × (c − a) agrees with outward and otherwise swaps b and
            // c. Triangles with near-zero area are skipped, which removes the slivers at collapsed
            // poles and noses.
            Vector3 n = Vector3.Cross(m.v[b] - m.v[a], m.v[c] - m.v[a]);
            if (n.sqrMagnitude < 1e-14f) return;
            if (Vector3.Dot(n, outward) >= 0) m.T(a, b, c); else m.T(a, c, b);
        }

        /// <summary>
        /// An open or capped tube between two points, circular section.
        /// <paramref name="inward"/> winds it to be seen from inside — a nozzle's bore.
        /// </summary>
        static void Tube(M m, Vector3 a, Vector3 b, float r0, float r1, int seg, Color col,
                         bool capA, bool capB, bool inward = false)
        {
            Vector3 axis = b - a;
            float len = axis.magnitude;
            // A tube of near-zero length adds nothing.
            if (len < 1e-5f) return;
            axis /= len;
            // u and w span the ring plane. The helper vector switches from up to right when the
            // axis is near vertical, so the cross product never vanishes.
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 w = Vector3.Cross(axis, u);
            int baseCount = m.v.Count;
            for (int em = 0; em < 2; em++)
            {
                float r = em == 0 ? r0 : r1;
                for (int k = 0; k < seg; k++)
                {
                    float ang = k * Mathf.PI * 2 / seg;
                    Vector3 off = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                    m.V((em == 0 ? a : b) + off * r, col);
                }
            }

            for (int k = 0; k < seg; k++)
            {
                int i0 = baseCount + k, i1 = baseCount + (k + 1) % seg;
                int j0 = baseCount + seg + (k + 1) % seg, j1 = baseCount + seg + k;
                // Each quad faces away from the axis point level with its centre, or toward that
                // point when inward is set.
                Vector3 pc = (m.v[i0] + m.v[i1] + m.v[j0] + m.v[j1]) * 0.25f;
                Vector3 onAxis = a + axis * Vector3.Dot(pc - a, axis);
                Vector3 n = inward ? onAxis - pc : pc - onAxis;
                Face(m, i0, i1, j0, n); Face(m, i0, j0, j1, n);
            }

            // Caps are separate fans with their own vertices; capA faces back along the axis and
            // capB faces forward.
            if (capA) Cap(m, a, -axis, u, w, r0, seg, col);
            if (capB) Cap(m, b, axis, u, w, r1, seg, col);
        }

        static void Cap(M m, Vector3 at, Vector3 outward, Vector3 u, Vector3 w, float r, int seg, Color col)
        {
            // Adds a centre vertex and a fresh rim of seg vertices, then fans them, with each
            // triangle faced along outward.
            int c0 = m.V(at, col);
            int rim = m.v.Count;
            for (int k = 0; k < seg; k++)
            {
                float ang = k * Mathf.PI * 2 / seg;
                m.V(at + (u * Mathf.Cos(ang) + w * Mathf.Sin(ang)) * r, col);
            }

            for (int k = 0; k < seg; k++)
            {
                Face(m, c0, rim + k, rim + (k + 1) % seg, outward);
            }
        }

        // ------------------------------------------------- nozzles, bores

        /// <summary>
        /// A ring at the exit between two radii, then a bore going in to a dark throat
        /// plate, so the nozzle reads as a hole rather than a closed tip.
        /// </summary>
        static void Bore(M m, Vector3 exit, Vector3 into, float rOut, float rIn, float rThroat, float depth,
                         int seg, Color wall, Color throat)
        {
            // into points into the hole, so the exit annulus and the throat plate both face −axis,
            // back out of the hole, while the bore tube is wound to face its own axis.
            Vector3 axis = into.normalized;
            Vector3 u = Vector3.Cross(axis, Mathf.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 w = Vector3.Cross(axis, u);
            int baseCount = m.v.Count;
            for (int k = 0; k < seg; k++)
            {
                float ang = k * Mathf.PI * 2 / seg;
                Vector3 off = u * Mathf.Cos(ang) + w * Mathf.Sin(ang);
                m.V(exit + off * rOut, wall);
                m.V(exit + off * rIn, wall);
            }
            for (int k = 0; k < seg; k++)
            {
                // Vertices alternate outer and inner at each angle, so angle k's outer vertex is
                // 2k and its inner vertex 2k + 1.
                int o0 = baseCount + 2 * k, i0 = o0 + 1, o1 = baseCount + 2 * ((k + 1) % seg), i1 = o1 + 1;
                Face(m, o0, o1, i1, -axis); Face(m, o0, i1, i0, -axis);
            }

            Vector3 throatAt = exit + axis * depth;
            Tube(m, exit, throatAt, rIn, rThroat, seg, wall, capA: false, capB: false, inward: true);
            Cap(m, throatAt, -axis, u, w, rThroat, seg, throat);
        }

        /// <summary>A UV sphere, faces wound away from its centre.</summary>
        static void Ball(M m, Vector3 c, float r, Color col, int seg)
        {
            // rings = seg / 2 latitude steps from the +y pole (θ = 0) to −y, giving seg / 2 + 1
            // rings of seg vertices with the poles included. seg 8 gives 5 rings and 40 vertices,
            // and Face drops the triangles that collapse at the poles.
            int rings = seg / 2;
            int baseCount = m.v.Count;
            for (int i = 0; i <= rings; i++)
            {
                float th = Mathf.PI * i / rings;
                for (int k = 0; k < seg; k++)
                {
                    float ph = Mathf.PI * 2 * k / seg;
                    m.V(c + new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * r, col);
                }
            }

            for (int i = 0; i < rings; i++)
            {
                for (int k = 0; k < seg; k++)
                {
                    int a = baseCount + i * seg + k;
                    int b = baseCount + i * seg + (k + 1) % seg;
                    int d = baseCount + (i + 1) * seg + (k + 1) % seg;
                    int e = baseCount + (i + 1) * seg + k;
                    Vector3 pc = (m.v[a] + m.v[b] + m.v[d] + m.v[e]) * 0.25f;
                    Face(m, a, b, d, pc - c);
                    Face(m, a, d, e, pc - c);
                }
            }
        }

        /// <summary>A box, 24 unique verts, outward-wound.</summary>
        static void Box(M m, Vector3 c, Vector3 size, Quaternion r, Color col)
        {
            // Corners are scaled by half the size and rotated by r about the centre c. The +z face
            // is the front quad, passed to Hexa first.
            Vector3 h = size * 0.5f;
            Vector3 P(float x, float y, float z) => c + r * new Vector3(x * h.x, y * h.y, z * h.z);
            Hexa(m, P(-1, 1, 1), P(1, 1, 1), P(1, -1, 1), P(-1, -1, 1),
                    P(-1, 1, -1), P(1, 1, -1), P(1, -1, -1), P(-1, -1, -1), col, col);
        }

        /// <summary>A hexahedron from a front quad (f) and a back quad (k), every face
        /// wound away from its centre; the front face takes <paramref name="mouth"/>.</summary>
        static void Hexa(M m, Vector3 f0, Vector3 f1, Vector3 f2, Vector3 f3,
                              Vector3 k0, Vector3 k1, Vector3 k2, Vector3 k3,
                              Color col, Color mouth)
        {
            // Each face is wound away from the centre of all eight corners, which holds for convex
            // shapes. Every face gets four new vertices, so edges stay sharp once normals are
            // computed.
            Vector3 ctr = (f0 + f1 + f2 + f3 + k0 + k1 + k2 + k3) / 8f;
            void Q(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color cc)
            {
                int i0 = m.V(a, cc), i1 = m.V(b, cc), i2 = m.V(c, cc), i3 = m.V(d, cc);
                Vector3 outward = (a + b + c + d) * 0.25f - ctr;
                Face(m, i0, i1, i2, outward); Face(m, i0, i2, i3, outward);
            }
            Q(f0, f1, f2, f3, mouth);       // front
            Q(k0, k1, k2, k3, col);         // back
            Q(f0, f1, k1, k0, col);         // top
            Q(f3, f2, k2, k3, col);         // bottom
            Q(f0, f3, k3, k0, col);         // side
            Q(f1, f2, k2, k1, col);         // side
        }
    }
}
