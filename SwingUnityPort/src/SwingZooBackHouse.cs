using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The zoo's back house: the keepers' wing on the Keepers plot, with three glass rooms (the
    /// lion, the silverback, the crocodile's pool), a fourth pen, the yard behind them, the staff
    /// door and the fuse box. It holds the marks the zoo delivery and its beasts read, the state of
    /// the power and of the inner doors. Marks are laid in the zoo's own frame (u east, v north,
    /// metres) through SwingZooLand.W; every number below is chosen to fit the Keepers plot.
    /// </summary>
    public sealed class SwingZooBackHouse : MonoBehaviour
    {
        const float U = 6.76f;

        /// <summary>One room of the wing: the visitors' walk (inside), the pen behind the glass,
        /// and the pen's marks. Unset marks stay zero, unset bounds stay empty.</summary>
        public sealed class Room
        {
            public string name;
            public Bounds inside, pen, water, feedBox;
            public Vector3 glassA, glassB, inward, atGlass, gate, gateOut, lair, feed, swimA, swimB, trigger;
            public float glassY0, glassY1, triggerR;
            public Vector3[] eyes = new Vector3[0];
            /// <summary>The climbing frame's holds, the top first (the silverback's room).</summary>
            public Vector3[] frame;
        }

        public static SwingZooBackHouse It { get { return _it; } }
        static SwingZooBackHouse _it;

        /// <summary>The wing's marks have been laid.</summary>
        public static bool Planned { get { return _it != null && _it._planned; } }

        /// <summary>Laid, and the zoo it stands in is built.</summary>
        public static bool Ready { get { return Planned && SwingZooLand.Built; } }

        public Room[] Rooms { get; private set; }
        public Room Fourth { get; private set; }
        public Bounds Yard { get; private set; }
        public Vector3 YardGate { get; private set; }
        public Vector3 WaterEdge { get; private set; }
        public Vector3[] Roofs { get; private set; }
        public Vector3[] Route { get; private set; }
        public Vector3[] MonkeyWay { get; private set; }
        public int MonkeyAtBox { get; private set; }
        public Vector3 FuseBox { get; private set; }
        public Vector3 WireAt { get; private set; }
        public Vector3 WirePerch { get; private set; }
        public Vector3 WirePole { get; private set; }
        public Vector3 CrateMark { get; private set; }
        public Vector3 KeeperMark { get; private set; }
        public Vector3 KeeperCover { get; private set; }
        public float KeeperYaw { get; private set; }
        public Vector3 Door { get; private set; }
        public Vector3 TruckStop { get; private set; }
        public bool PowerOn { get; private set; } = true;

        bool _planned;
        float _floor;
        readonly float[] _doors = new float[4];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        /// <summary>Makes the house once the zoo's site is known, and lays its marks.</summary>
        public static void Ensure()
        {
            if (_it != null || !SwingZooLand.Ready) return;
            var go = new GameObject("~SwingZooBackHouse");
            _it = go.AddComponent<SwingZooBackHouse>();
            _it.Plan();
        }

        void Awake() { if (_it == null) _it = this; }
        void OnDestroy() { if (_it == this) _it = null; }

        Vector3 P(float u, float y, float v) { return SwingZooLand.W(u, _floor + y, v); }

        Bounds B(float u0, float u1, float y0, float y1, float v0, float v1)
        {
            var b = new Bounds();
            b.SetMinMax(P(u0, y0, v0), P(u1, y1, v1));
            return b;
        }

        void Plan()
        {
            Rect k = SwingZooPlan.Keepers;
            Vector3 c = SwingZooLand.W(k.center.x, 0f, k.center.y);
            _floor = SwingZooLand.SurfaceAt(c.x * U, c.z * U, out float top) ? top / U
                : SwingCityBoxes.GroundHeightAt(c.x * U, c.z * U, 30f * U) / U;

            // The walk runs along the south, v -130 to -126; the glass at -126; the pens to -118;
            // the yard beyond them to -104. Rooms are 8 m wide from u 63, the fourth 9 m.
            Rooms = new Room[3];
            string[] names = { "the lion's room", "the silverback's room", "the crocodile's room" };
            for (int i = 0; i < 4; i++)
            {
                float u0 = 63f + i * 8f, u1 = i < 3 ? u0 + 8f : u0 + 9f, uc = (u0 + u1) * 0.5f;
                var r = new Room
                {
                    name = i < 3 ? names[i] : "the lioness's pen",
                    inside = B(u0, u1, 0f, 3.5f, -130f, -126f),
                    pen = B(u0, u1, 0f, 4f, -126f, -118f),
                    lair = P(uc, 0f, -119.5f),
                    feed = P(uc + 2f, 0f, -121f),
                    feedBox = B(uc + 0.5f, uc + 3.5f, 0f, 4f, -122.5f, -119.5f),
                    gate = P(uc, 0f, -118.3f),
                    gateOut = P(uc, 0f, -116f),
                    trigger = P(uc, 0f, -128f),
                    triggerR = 3f,
                };
                if (i < 3)
                {
                    r.glassA = P(u0 + 0.4f, 0f, -126f);
                    r.glassB = P(u1 - 0.4f, 0f, -126f);
                    r.inward = Vector3.forward;
                    r.atGlass = P(uc, 0f, -125.5f);
                    r.glassY0 = _floor + 0.2f;
                    r.glassY1 = _floor + 3f;
                    Rooms[i] = r;
                }
                else Fourth = r;
            }
            Room pool = Rooms[2];
            pool.water = B(80f, 86f, -1.5f, -0.2f, -124f, -119.5f);
            pool.swimA = P(81f, -0.6f, -122f);
            pool.swimB = P(85f, -0.6f, -122f);
            Room ape = Rooms[1];
            ape.frame = new[] { P(75f, 3.2f, -121f), P(74f, 2.2f, -121.5f), P(76f, 1.2f, -121.5f) };
            pool.eyes = new[] { P(82f, -0.2f, -121f), P(84f, -0.2f, -123.5f), P(85.2f, -0.2f, -120.3f) };

            Yard = B(63f, 96f, 0f, 6f, -116f, -104f);
            YardGate = P(79.5f, 0f, -104f);
            WaterEdge = SwingZooLand.ShoreNear(Yard.center, out Vector3 shore, out float _) ? shore : Vector3.zero;

            var roofs = new Vector3[8];
            for (int i = 0; i < 4; i++)
            {
                float uc = i < 3 ? 67f + i * 8f : 91.5f;
                roofs[i] = P(uc, 3.5f, -128f);
                roofs[4 + i] = P(uc, 4f, -122f);
            }
            Roofs = roofs;
            Route = new[] { P(63.5f, 3.5f, -128f), P(79.5f, 3.5f, -128f), P(95.5f, 3.5f, -128f) };

            // The monkey comes over the yard wall, along the roof and down the south wall to the box.
            FuseBox = P(62.4f, 1.6f, -131.3f);
            MonkeyWay = new[] { P(64f, 4f, -116.5f), P(64f, 3.5f, -124f), P(63.2f, 3.5f, -130.5f), P(62.4f, 2f, -131.2f) };
            MonkeyAtBox = 3;
            WirePole = P(56f, 7f, -133f);
            WirePerch = P(58.5f, 6.6f, -132.5f);
            WireAt = P(60f, 6.4f, -132f);

            Door = P(61f, 0f, -131f);
            TruckStop = P(61f, 0f, -137f);
            CrateMark = P(64.5f, 0f, -128.5f);
            KeeperMark = P(66f, 0f, -128.5f);
            KeeperYaw = 90f;
            KeeperCover = P(60f, 0f, -127f);
            _planned = true;
        }

        /// <summary>The floor under a point of the wing: the pool's bottom over the pool, else the
        /// wing's floor.</summary>
        public float GroundAt(Vector3 p)
        {
            Bounds w = Rooms != null ? Rooms[2].water : default;
            if (w.size.x > 0f && p.x >= w.min.x && p.x <= w.max.x && p.z >= w.min.z && p.z <= w.max.z) return w.min.y;
            return _floor;
        }

        /// <summary>A world point in the zoo's frame (u, height over the floor, v), for the log.</summary>
        public Vector3 L(Vector3 world)
        {
            Vector2 l = SwingZooLand.L(world);
            return new Vector3(l.x, world.y - _floor, l.y);
        }

        /// <summary>Sets how far room i's inner door stands open, 0 to 1.</summary>
        public void Doors(int i, float open)
        {
            if (i >= 0 && i < _doors.Length) _doors[i] = Mathf.Clamp01(open);
        }

        /// <summary>How far room i's inner door stands open, 0 to 1.</summary>
        public float DoorOpen(int i) { return i >= 0 && i < _doors.Length ? _doors[i] : 0f; }

        public void Power(bool on) { PowerOn = on; }

        /// <summary>The fuse box arcs.</summary>
        public void Spark()
        {
            SwingFire.Sparks(FuseBox, 30, 3f);
            SwingSfx.Scene("arc_crack", FuseBox, 1f, 25f, 22000f);
        }
    }
}
