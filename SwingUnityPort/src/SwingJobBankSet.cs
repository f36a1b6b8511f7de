using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The bank the bank job plays in: a hall on one free block, its front on the street. Holds the
    /// bank's own frame (local +z runs from the front kerb into the block, x along the block) and the
    /// marks the job stands its people on, and moves the vault door and drawer 1138.
    /// </summary>
    public sealed class SwingJobBankSet : MonoBehaviour
    {
        private const float U = 6.76f;
        private const float HalfX = 22.5f, FrontZ = 1f, BackZ = 29f, Height = 7f, T = 0.3f;   // the hall, chosen to hold every mark
        private const float DoorHalf = 1.6f, DoorH = 3.2f;
        private const float VaultZ = 22.5f, VaultHalf = 1.3f;                                    // the vault door's line
        private const float SwingPace = 0.35f, DrawerPace = 1.5f;                                // per second, chosen

        private static SwingJobBankSet _it;
        private static Transform _root, _vaultDoor, _drawer;
        private static Quaternion _rot = Quaternion.identity;
        private static Vector3 _o;
        private static float _vault, _vaultTo, _draw, _drawTo;
        private static Font _font;

        // ── The frame ───────────────────────────────────────────────────────────────────────────

        /// <summary>Counts builds, so a run can tell the city was built again under it.</summary>
        public static int Built { get; private set; }
        public static bool Ready => _it != null;

        /// <summary>The front kerb, the middle of the street in front and of the street behind, in the bank's z.</summary>
        public static float KerbZ => 14.75f - SwingCityBoxes.SidewalkX * 0.5f / U;
        public static float StreetZ => KerbZ - (SwingCityBoxes.CellX - SwingCityBoxes.SidewalkX) * 0.5f / U;
        public static float BackStreetZ => KerbZ + SwingCityBoxes.SidewalkX / U + (SwingCityBoxes.CellX - SwingCityBoxes.SidewalkX) * 0.5f / U;

        public static Vector3 World(Vector3 local) => _o + _rot * local;
        public static Vector3 Local(Vector3 world) => Quaternion.Inverse(_rot) * (world - _o);
        public static Vector3 Dir(Vector3 local) => _rot * local;
        public static float Yaw(Vector3 local)
        {
            Vector3 d = _rot * local;
            return Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
        }

        /// <summary>True when a world point is within the hall's walls and under its roof, the walls pushed out by margin.</summary>
        public static bool Holds(Vector3 world, float margin = 0f)
        {
            if (_it == null) return false;
            Vector3 p = Local(world);
            return Mathf.Abs(p.x) < HalfX + margin && p.z > FrontZ - margin && p.z < BackZ + margin
                && p.y > -2f && p.y < Height + margin;
        }

        // ── The marks, in the bank's frame ──────────────────────────────────────────────────────

        public static readonly Vector3 DoorMark = new Vector3(0f, 0f, -0.4f);
        public static readonly Vector3 RingMark = new Vector3(3.5f, 0f, -1.2f);
        public static readonly Vector3 BackMark = new Vector3(20.2f, 0f, 29.6f);
        public static readonly Vector3 StairMark = new Vector3(-20.5f, 0f, 12.5f);
        public static readonly Vector3 VaultMark = new Vector3(0f, 0f, 24.4f);
        /// <summary>Where a man stands at drawer 1138; the drawer is 1 ahead of it and 1.35 up.</summary>
        public static readonly Vector3 BoxMark = new Vector3(1.2f, 0f, 25.6f);
        /// <summary>The stair hall and the loading room, where the crew's second men wait unseen.</summary>
        public static readonly Vector3[] WayInMarks = { new Vector3(-20.2f, 0f, 10.7f), new Vector3(20.6f, 0f, 22.4f) };
        /// <summary>Five customers, two tellers behind the counter, the manager at his desk.</summary>
        public static readonly Vector3[] PeopleMarks =
        {
            new Vector3(-6f, 0f, 8f), new Vector3(-8.5f, 0f, 6f), new Vector3(5f, 0f, 9f),
            new Vector3(7f, 0f, 6.5f), new Vector3(-1.3f, 0f, 5.5f),
            new Vector3(-3.35f, 0f, 13.3f), new Vector3(3f, 0f, 13.3f), new Vector3(-16.4f, 0f, 7.2f),
        };
        /// <summary>Where the crew stand; from 6 on, inside the vault.</summary>
        public static readonly Vector3[] PostMarks =
        {
            new Vector3(-4f, 0f, 6.2f), new Vector3(5.5f, 0f, 4.6f), new Vector3(0f, 0f, 3.5f),
            new Vector3(3f, 0f, 10.5f), new Vector3(-2.6f, 0f, 3.8f), new Vector3(-10f, 0f, 12.8f),
            new Vector3(-1.5f, 0f, 23.5f), new Vector3(1.8f, 0f, 23.8f),
        };

        // ── The vault and the drawer ────────────────────────────────────────────────────────────

        /// <summary>Sets the vault door swinging open or shut; snap puts it there at once.</summary>
        public static void SetVault(bool open, bool snap = false)
        {
            _vaultTo = open ? 1f : 0f;
            if (snap) _vault = _vaultTo;
            Pose();
        }
        public static void SetDrawer(bool open, bool snap = false)
        {
            _drawTo = open ? 1f : 0f;
            if (snap) _draw = _drawTo;
            Pose();
        }
        public static bool VaultOpen => _vaultTo > 0.5f;
        /// <summary>True once the vault door has come to rest where it was sent.</summary>
        public static bool VaultStanding => Mathf.Approximately(_vault, _vaultTo);

        /// <summary>True while the vault door or the drawer is still moving and in his view.</summary>
        public static bool MovingSeen()
        {
            if (_it == null) return false;
            if (_vault != _vaultTo && SwingJobUnseen.SeenDrawn(_vaultDoor)) return true;
            return _draw != _drawTo && SwingJobUnseen.SeenDrawn(_drawer);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            _vault = Mathf.MoveTowards(_vault, _vaultTo, SwingPace * dt);
            _draw = Mathf.MoveTowards(_draw, _drawTo, DrawerPace * dt);
            Pose();
        }

        private static void Pose()
        {
            if (_vaultDoor != null) _vaultDoor.localRotation = Quaternion.Euler(0f, -100f * Mathf.SmoothStep(0f, 1f, _vault), 0f);
            if (_drawer != null) _drawer.localPosition = new Vector3(BoxMark.x, 1.35f, BoxMark.z + 1.3f - 0.45f * _draw);
        }

        // ── Choosing and building ───────────────────────────────────────────────────────────────

        /// <summary>Lower is better: lots that would be built as plazas, nearest the middle of the grid; infinite for the rest.</summary>
        public static float Score(int gx, int gz)
        {
            if (!SwingPocketPlaza.WouldBeBuilt(gx, gz)) return Mathf.Infinity;
            return gx * gx + gz * gz;
        }

        public static void Forget()
        {
            if (_it != null) Destroy(_it.gameObject);
            _it = null;
            _root = _vaultDoor = _drawer = null;
            _vault = _vaultTo = _draw = _drawTo = 0f;
        }

        /// <summary>Builds the bank on the block, its front toward the middle of the city.</summary>
        public static void Build(Transform parent, int gx, int gz, float cxSu, float czSu)
        {
            Forget();
            var sw = Stopwatch.StartNew();
            // Local x runs along the block's long side (world z); the front faces the city's middle in x.
            _rot = Quaternion.Euler(0f, cxSu >= 0f ? 90f : -90f, 0f);
            Vector3 centre = new Vector3(cxSu / U, SwingCityBoxes.SidewalkTop / U + 0.02f, czSu / U);
            _o = centre - _rot * new Vector3(0f, 0f, KerbZ + SwingCityBoxes.SidewalkX * 0.5f / U);

            var go = new GameObject("~JobBank~nomerge");
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(_o, _rot);
            _root = go.transform;

            var stone = SwingLairKit.Std("Bank stone", new Color(0.70f, 0.66f, 0.58f), 0.2f);
            var floor = SwingLairKit.Std("Bank marble", new Color(0.82f, 0.80f, 0.76f), 0.6f);
            var wood = SwingLairKit.Std("Bank counter", new Color(0.36f, 0.24f, 0.15f), 0.4f);
            var steel = SwingLairKit.Std("Bank vault steel", new Color(0.55f, 0.57f, 0.58f), 0.6f, 0.8f);
            var glass = SwingLairKit.Glass("Bank glass", new Color(0.62f, 0.75f, 0.78f, 0.2f));

            SwingLairKit.Span(_root, -HalfX, HalfX, -0.12f, 0f, FrontZ, BackZ, floor, true, "Bank floor");
            SwingLairKit.Span(_root, -HalfX, HalfX, Height - T, Height, FrontZ, BackZ, stone, true, "Bank roof");
            SwingLairKit.Span(_root, -HalfX, -DoorHalf, 0f, Height, FrontZ, FrontZ + T, stone, true, "Bank front");
            SwingLairKit.Span(_root, DoorHalf, HalfX, 0f, Height, FrontZ, FrontZ + T, stone, true, "Bank front");
            SwingLairKit.Span(_root, -DoorHalf, DoorHalf, DoorH, Height, FrontZ, FrontZ + T, stone, true, "Bank lintel");
            SwingLairKit.Span(_root, -HalfX, -HalfX + T, 0f, Height, FrontZ, BackZ, stone, true, "Bank west wall");
            SwingLairKit.Span(_root, HalfX - T, HalfX, 0f, Height, FrontZ, BackZ, stone, true, "Bank east wall");
            SwingLairKit.Span(_root, -HalfX, BackMark.x - DoorHalf, 0f, Height, BackZ - T, BackZ, stone, true, "Bank back wall");
            SwingLairKit.Span(_root, BackMark.x + DoorHalf, HalfX, 0f, Height, BackZ - T, BackZ, stone, true, "Bank back wall");
            SwingLairKit.Span(_root, -8f, 8f, 0f, 1.1f, 12.4f, 12.9f, wood, true, "Teller counter");
            SwingLairKit.Span(_root, -8f, 8f, 1.1f, 2.2f, 12.6f, 12.7f, glass, false, "Teller glass");
            // The vault: walls round it, a round door on a hinge at its west edge, drawer 1138 in the back wall.
            SwingLairKit.Span(_root, -6f, -VaultHalf, 0f, 3.4f, VaultZ, VaultZ + 0.5f, steel, true, "Vault front");
            SwingLairKit.Span(_root, VaultHalf, 6f, 0f, 3.4f, VaultZ, VaultZ + 0.5f, steel, true, "Vault front");
            SwingLairKit.Span(_root, -6f, 6f, 0f, 3.4f, 26.9f, 27.2f, steel, true, "Vault back");
            var hinge = new GameObject("Vault door hinge").transform;
            hinge.SetParent(_root, false);
            hinge.localPosition = new Vector3(-VaultHalf, 0f, VaultZ);
            SwingLairKit.Box(hinge, new Vector3(VaultHalf, 1.3f, 0.2f), new Vector3(VaultHalf * 2f, 2.6f, 0.4f), steel, false, 0f, "Vault door");
            _vaultDoor = hinge;
            _drawer = SwingLairKit.Box(_root, Vector3.zero, new Vector3(0.5f, 0.25f, 0.6f), steel, false, 0f, "Drawer 1138");
            Text(_root, "FIRST HARBOR TRUST", new Vector3(0f, DoorH + 1.2f, FrontZ - 0.05f),
                Quaternion.LookRotation(Vector3.forward, Vector3.up), 0.6f, new Color(0.86f, 0.68f, 0.34f));

            _it = go.AddComponent<SwingJobBankSet>();
            Pose();
            Built++;
            SwingCityBoxes.InvalidateObstacleCache();
            UnityEngine.Debug.Log($"[SWING] bank · built on lot ({gx}, {gz}) at ({_o.x:0.0}, {_o.z:0.0}), {sw.ElapsedMilliseconds} ms");
        }

        /// <summary>A line of text on a part, height in the part's units, read from the side it faces away from.</summary>
        public static void Text(Transform under, string text, Vector3 at, Quaternion rot, float height, Color colour)
        {
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (_font == null) return;
            var go = new GameObject("Bank text~nomerge");
            go.transform.SetParent(under, false);
            go.transform.localPosition = at;
            go.transform.localRotation = rot;
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.font = _font;
            tm.fontSize = 96;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.characterSize = height * 0.1f;
            tm.color = colour;
            go.GetComponent<MeshRenderer>().sharedMaterial = _font.material;
        }
    }
}
