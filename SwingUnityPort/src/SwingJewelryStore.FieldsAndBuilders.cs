/*
 * Shared static state and small builders that the jewelry store partial class uses to assemble its
 * geometry. EnsureMaterials creates every material once, and CardBox and WayToHim read them, so it
 * has to run first. Cube is the core builder: Solid, Deco, Box, Wall, Glass and CaseGlass all
 * funnel into it, each choosing the parent, collider and shadow settings. World, InStore and
 * WorldBox convert store-space points through _o and _rot, so those must be set before any of them
 * is called. Wall records its result in _file, and Seal and Burns record breakables in _burns;
 * those lists are static and keep their contents between calls.
 */
#pragma warning disable 618
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingJewelryStore : MonoBehaviour
    {
        static readonly float[] WayBoxes = {
            -0.65f, -0.6f, 0f, 0.7f, 2.6f, 1.2f, -3.6f, -0.6f, 1.1f, 0.7f, 2.6f, 3.15f, -3.6f, -0.6f,
            3f, -2.25f, 2.6f, 3.8f, -3.6f, -0.6f, 3.7f, 2.5f, 2.6f, 5.3f, 2.4f, -0.6f, 3.65f, 3.7f, 3.6f, 5.35f,
            2.95f, 1.2f, 5.25f, 4.2f, 4f, 6.15f, 2.95f, 1.2f, 6f, 4.2f, 6.6f, 9.6f, 1.55f, 3.7f, 9.4f, 4.2f,
            6.6f, 10.45f, 1.55f, 3.7f, 4.9f, 3.05f, 6.6f, 9.6f, -4.2f, 3.7f, 0.3f, 2.6f, 6.6f, 5.05f, 2.6f, 3.7f,
            2.2f, 4.2f, 6.6f, 5.3f, -4.2f, 3.7f, 4.9f, -1.55f, 6.6f, 10.4f, -1.45f, 3.7f, 4.9f, 1.45f, 6.6f, 10.4f,
            2.15f, 3.7f, 10.3f, 3.45f, 6.6f, 11.1f, -4.2f, 3.7f, 10.5f, 3.45f, 6.6f, 12.25f, -4.2f, 0.9f, 11.7f, -2.35f,
            6.6f, 14.65f, -2.6f, 1.4f, 11.5f, 2f, 7f, 13.5f, 1.75f, -0.6f, 10.5f, 4.2f, 3f, 12.65f, 1.55f, -0.6f,
            12.5f, 4.2f, 3.6f, 13.8f, 1.55f, -0.6f, 13.65f, 4.2f, 2.8f, 16.7f, 1.6f, -0.6f, 16.3f, 3f, 2.8f, 17.2f,
            -0.3f, -0.6f, 5f, 2.6f, 2.6f, 10.45f, 0.1f, -0.6f, 10.3f, 1.9f, 2.6f, 11.7f,
        };

        /// <summary>
        /// These static lists are shared by every instance of the class and keep their contents
        /// between calls; the numbers only preset their capacities.
        /// </summary>
        static readonly List<Transform> _rubble = new List<Transform>(6);
        static readonly List<Vector3> _seeds = new List<Vector3>(64);

        static readonly List<Vector3> _path = new List<Vector3>(16), _windowWait = new List<Vector3>(2);
        static readonly List<Vector3> _clerkWay = new List<Vector3>(4), _customerWay = new List<Vector3>(4);
        static readonly List<Vector3> _fourWay = new List<Vector3>(4);

        /// <summary>
        /// World uses _rot, so until it is assigned, store space and world space differ only by the
        /// _o offset.
        /// </summary>
        static Quaternion _rot = Quaternion.identity, _inv = Quaternion.identity;
        static readonly List<GameObject> _hidden = new List<GameObject>(16);
        static readonly List<Transform> _file = new List<Transform>(48);
        static readonly List<SwingBreakable> _burns = new List<SwingBreakable>(64);
        static readonly List<Mesh> _meshes = new List<Mesh>(2);
        /// <summary>
        /// Outs and OutNames are parallel arrays: index i of OutNames labels Outs[i] (back is
        /// south, forward is north, left is west, right is east), so reordering one means
        /// reordering the other.
        /// </summary>
        static readonly Vector3[] Outs = { Vector3.back, Vector3.forward, Vector3.left, Vector3.right };
        static readonly string[] OutNames = { "south", "north", "west", "east" };
        /// <summary>
        /// Cached property ID for the same emission property that Glow sets by its string name.
        /// </summary>
        static readonly int GridEmission = Shader.PropertyToID("_EmissionColor");
        struct Site
        {
            public SwingPocketPlaza.Plot plot;
            public int gx, gz; public Vector3 n, o, door, kerb, away;
            public bool end, alongZ; public float travel, street, score; public string face;
        }

        // A lamp that can go out with the shots, with the renderers it lights up and whether it
        // stays glowing with the power off.
        sealed class ShotLamp { public Light light; public float full; public SwingCarGlass[] glass; public Renderer[] with; public bool grid; public int lit = -1; }
        static readonly List<ShotLamp> _shotLamps = new List<ShotLamp>(16);
        /// <summary>
        /// Same hue as the _emergLamp emission before that material scales it by 2.4.
        /// </summary>
        static readonly Color EmergencyWhite = new Color(0.8f, 0.88f, 1);
        static readonly List<Light> _near = new List<Light>(12);
        static readonly List<ShotLamp> _nearLamp = new List<ShotLamp>(12);

        /// <summary>
        /// Measures the combined world bounds of the parts' renderers, sizes a breakable from them,
        /// and registers it. For example, part bounds of (0..1, 0..2, 0..1) and (1..3, 0..1, 0..1)
        /// give a size of (3, 2, 1).
        /// </summary>
        static SwingBreakable Seal(Transform piece, SwingBreakable.Stuff stuff, Material m, params Transform[] parts)
        {
            var lo = Vector3.positiveInfinity; var hi = Vector3.negativeInfinity;
            foreach (var p in parts)
            {
                var r = p.GetComponent<Renderer>();
                // Parts without a Renderer add nothing to the bounds.
                if (r == null) continue;
                lo = Vector3.Min(lo, r.bounds.min); hi = Vector3.Max(hi, r.bounds.max);
            }
            // If no part had a renderer, lo is still +infinity and hi is still -infinity, so hi.x
            // >= lo.x fails and the size falls back to 0.5 m on each axis.
            var size = hi.x >= lo.x ? hi - lo : Vector3.one * 0.5f;
            var burn = SwingBreakable.Mark(piece, m, stuff, SwingBreakable.Toughness(size, stuff));
            // When Mark gives nothing, no parts are set and nothing is added to _burns.
            if (burn == null) return null;
            // The parts array is copied into a new list, so later changes to the caller's array do
            // not reach the breakable.
            burn.SetParts(new List<Transform>(parts));
            _burns.Add(burn);
            return burn;
        }

        /// <summary>
        /// Uses lossyScale as the size, because Cube scales a unit cube mesh, so the box's world
        /// scale is its extent.
        /// </summary>
        static SwingBreakable Burns(Transform box, SwingBreakable.Stuff stuff, Material m)
        {
            var burn = SwingBreakable.Mark(box, m, stuff, SwingBreakable.Toughness(box.lossyScale, stuff));
            if (burn != null) _burns.Add(burn);
            return burn;
        }

        // One carton body with its tape strip.
        static void CardBox(Vector3 at, Vector3 size, float yaw, bool burns = true)
        {
            // The carton's colour comes from the parity of the truncated (int)(x*7 + z*3). For
            // example, at (1, 0, 2) that is 13, which is odd, so _kraft2 is used. The centre is
            // raised by half the height, which makes at the carton's floor point.
            var b = Cube(_root, "Carton", ((int)(at.x * 7 + at.z * 3) & 1) == 0 ? _kraft : _kraft2,
                at + V(0, size.y * 0.5f, 0), size, Quaternion.Euler(0, yaw, 0), true, true);
            // The tape is a child of the scaled carton, so its local values are divided by the
            // carton size: it sits 2 mm above the top, is 7 cm wide and 4 mm thick, and spans 1.01
            // of the carton's depth.
            var tape = Cube(b, "Carton tape", _tape, V(0, 0.5f + 0.002f / size.y, 0),
                V(0.07f / size.x, 0.004f / size.y, 1.01f), Quaternion.identity, false, false);
            // Cartons built with burns false stay plain geometry and are never added to _burns.
            if (!burns) return;
            var burn = Burns(b, SwingBreakable.Stuff.Soft, b.GetComponent<Renderer>().sharedMaterial);
            // The tape strip is handed to the carton's breakable through alsoTakes.
            if (burn != null) burn.alsoTakes = new[] { tape };
        }

        static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);
        /// Store-space offset to world.
        static Vector3 World(Vector3 local) => _o + _rot * local;

        /// <summary>
        /// Lays pairs of angled floor strips every 1.05 m along the kick polyline, under its own
        /// hidden parent. The spacing carries on across corners instead of restarting at each
        /// point.
        /// </summary>
        static void WayToHim()
        {
            _wayToHim = new GameObject("The way to him~nomerge").transform; _wayToHim.SetParent(_root, false);
            var kick = new[]
            {
                V(2.2f, 0, 5.7f), V(1.4f, 0, 7.6f), V(0.85f, 0, 9.4f),
                V(0.85f, 0, 10.9f), V(2.4f, 0, 11.6f), V(ShopCeil, 0, 12.3f), V(ShopCeil, 0, 13.4f),
            };
            // The first chevron falls 0.5 m along the first segment.
            float along = 0.5f;
            for (int i = 1; i < kick.Length; i++)
            {
                // Segments are flattened to the floor plane before their length is taken.
                var a = kick[i - 1]; var seg = kick[i] - a; seg.y = 0; float span = seg.magnitude;
                // Coincident points would give a zero-length segment and a division by zero in
                // dir, so they are skipped.
                if (span < 0.01f) continue;
                // The yaw is measured from +z toward +x: +z gives 0° and +x gives 90°.
                var dir = seg / span; float yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                for (float t = along; t < span; t += 1.05f)
                {
                    // The strips are lifted 6 mm above the floor.
                    var p = a + dir * t + Vector3.up * 0.006f;
                    Vector3 seam = Quaternion.Euler(0, yaw, 0) * Vector3.right, run = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                    // For s = -1 and s = 1, two strips are placed 11 cm to either side along seam,
                    // pulled back by FloorLift along run, and turned yaw+38° and yaw-38°, which
                    // makes a V per step.
                    for (int s = -1; s <= 1; s += 2) Box(_wayToHim, "Floor chevron", _glowTape,
                        p + seam * (0.11f * s) - run * FloorLift, V(0.055f, 0.005f, WallT), V(0, yaw - 38 * s, 0));
                    // Carries the leftover distance into the next segment. With span 2.0 and
                    // chevrons at 0.5 and 1.55, along becomes 1.55 + 1.05 - 2.0 = 0.6, so the 1.05
                    // m spacing holds around the corner.
                    along = t + 1.05f - span;
                }
            }
            // The trail starts hidden and is shown only through ShowWayToHim.
            _wayToHim.gameObject.SetActive(false);
        }

        static void EnsureMaterials()
        {
            // _brick acts as the done-flag: once it is set, every later call returns at once and
            // the materials are not rebuilt.
            if (_brick != null) return;
            _brick = Tri("StoreBrick", 0x6B4436, "brick", 0.9f, 0.88f, 0f);
            _plaster = Tri("StorePlaster", 0xE2D7C3, "plaster", 1, 0.92f, 0f);
            _ceiling = Tri("StoreCeiling", 0xEEE8DC, "plaster", 1, 0.95f, 0f);
            _floorShop = Tri("StoreFloorBoards", 0x3E2B1F, "wood", HoleX1, 0.5f, 0f);
            _floorBack = Tri("StoreFloorConcrete", 0x85837D, "stucco", 1, 0.9f, 0f);
            _floorUp = Tri("StoreFloorUpstairs", 0x4A3424, "wood", HoleX1, 0.55f, 0f);
            _roof = Tri("StoreRoofTar", 0x2C2D2F, "stucco", 0.8f, 0.95f, 0f);
            _shutter = Tri("StoreShutter", 0x868B90, "siding", 0.5f, 0.6f, 0.5f);
            _paper = Tri("StoreWallpaper", 0x6D5E48, "plaster", 0.8f, 0.9f, 0f);
            _coping = Std("StoreCoping", 0x8C857A, 0.85f, 0f);
            _granite = Std("StoreGranite", 0x17181A, StockDoorX0, 0.15f);
            _green = Std("StoreGreen", 0x1D3B2C, 0.45f, 0.1f);
            _brass = Std("StoreBrass", 0xB8924A, WallT, 0.85f);
            _steel = Std("StoreSteel", 0x6E7378, 0.45f, 0.75f);
            _darkSteel = Std("StoreDarkSteel", 0x2A2D30, 0.5f, 0.6f);
            _canvasG = Std("StoreAwningGreen", 0x1F4A33, 0.9f, 0f);
            _canvasC = Std("StoreAwningCream", 0xE8DFC6, 0.9f, 0f);
            _cream = Std("StoreSashCream", 0xD9D0BB, 0.6f, 0f);
            _clockGreen = Std("StoreClockGreen", 0x173326, 0.4f, 0.35f);
            _walnut = Std("StoreWalnut", 0x4A2E1D, 0.45f, 0f);
            _walnutTop = Std("StoreWalnutTop", 0x5E3B25, 0.35f, 0f);
            _maple = Std("StoreMaple", 0xB88A55, 0.6f, 0f);
            _pine = Std("StorePine", 0xA8824F, 0.8f, 0f);
            _kraft = Std("StoreKraft", 0x9B7650, 0.95f, 0f);
            _kraft2 = Std("StoreKraftDark", 0x86663F, 0.95f, 0f);
            _tape = Std("StoreTape", 0xB59A6A, SillY, 0f);
            _velvet = Std("StoreVelvet", 0x5C1422, 0.98f, 0f);
            _velvetNavy = Std("StoreVelvetNavy", 0x1B2240, 0.98f, 0f);
            _rugBorder = Std("StoreRugBorder", 0x1D2547, 0.97f, 0f);
            _curtain = Std("StoreCurtain", 0x5E1520, 0.95f, 0f);
            _coat = Std("StoreCoat", 0x3A3F46, 0.95f, 0f);
            _timber = Std("StoreTimber", 0x5D4430, 0.9f, 0f);
            _board = Std("StoreCeilingBoard", 0xC9C2B4, 0.9f, 0f);
            _insulation = Std("StoreInsulation", 0xD8B04A, 1, 0f);
            _debris = Std("StorePlasterDebris", 0xD6D0C4, 0.95f, 0f);
            _dust = Std("StoreDust", 0x9A958C, 1, 0f);
            _safe = Std("StoreSafe", 0x2E3B35, 0.5f, SillY);
            _soot = Std("StoreSoot", 0x0C0B0A, 1, 0f);
            _charcoal = Std("StoreCharcoal", 0x1A1512, 0.95f, 0f);
            _black = Std("StoreBlack", 0x121214, 0.6f, StockDoorX0);
            _card = Std("StoreCard", 0xF2EFE8, 0.85f, 0f); // paper, not mirror white
            _red = Std("StoreRed", 0xA31D1D, 0.5f, 0.1f);
            _gold = Std("StoreGold", 0xD4A94A, StockDoorX0, 0.95f);
            _silver = Std("StoreSilver", 0xD9DDE0, 0.15f, 0.95f);
            _leather = Std("StoreLeather", 0x6B4A2E, 0.6f, 0f);
            _rearDoor = Std("StoreRearDoor", 0x3C4A45, SillY, 0.45f);
            _cable = Std("StoreCable", 0x141414, SillY, FloorLift);
            _copper = Glow("StoreCableEnd", new Color(SillY, 0.32f, 0.16f), new Color(1, 0.6f, 0.25f) * 1.2f, 0.7f);
            _diamond = Glow("StoreDiamond", new Color(0.95f, 0.97f, 1), new Color(0.8f, 0.85f, 1) * 0.6f, 0.95f);
            _glow = Glow("StoreLampGlow", new Color(0.23f, 0.17f, 0.06f), new Color(1f, 0.88f, 0.68f) * 2.4f, WallT);
            _strip = Glow("StoreCaseLight", new Color(WallT, 0.27f, 0.2f), new Color(1, 0.93f, 0.8f) * 1.7f, WallT);
            _screen = Glow("StoreScreen", new Color(0.08f, 0.1f, 0.12f), new Color(0.35f, 0.45f, SillY) * 0.9f, 0.6f);
            _exit = Glow("StoreExit", new Color(FloorLift, WallT, 0.12f), new Color(0.15f, 0.9f, 0.35f) * 1.4f, 0.4f);
            _emergBox = Std("StoreEmergencyBox", 0xD9D6CC, SillY, 0f);           // Matte, so the strip is the whole read
            _emergLamp = Glow("StoreEmergencyLamp", new Color(0.62f, 0.66f, 0.72f), new Color(0.8f, 0.88f, 1f) * 2.4f, 0.5f);
            _glowTape = Glow("StoreGlowTape", new Color(0.5f, 0.58f, 0.48f), new Color(0.38f, 0.85f, 0.5f) * 0.9f, WallT);
            // Shop glass: a faint blue-green tint over the real glass shader, with a dark
            // Standard fallback when that shader is missing.
            _glassFallback = Std("StoreGlassDark", 0x16202B, 0.08f, 0.6f);
            // When the RealGlass shader is absent, _glass and _glassFallback are the same Material
            // object.
            var rg = Shader.Find("Swing/RealGlass");
            if (rg != null)
            {
                _glass = new Material(rg) { name = "StoreShopGlass" };
                // The low alpha of 0.16 keeps the tint faint.
                _glass.SetColor("_Tint", new Color(0.45f, 0.58f, 0.66f, 0.16f));
            }
            else _glass = _glassFallback;
            // The display cases are a smear of haze.
            _caseGlass = Fade("StoreCaseGlass", new Color(0.8f, 0.88f, 0.92f, 0.16f), 0.95f);
            _shard = Fade("StoreShardGlass", new Color(0.75f, 0.85f, 0.95f, 0.7f), 0.9f);
        }

        /// <summary>
        /// Falls back to a plain Standard material of the same colour when the triplanar shader is
        /// missing; that fallback has no finish texture or normal map.
        /// </summary>
        static Material Tri(string name, int rgb, string finish, float metresPerTile, float rough, float metal)
        {
            var sh = Shader.Find("Swing/Triplanar");
            if (sh == null) return Std(name, rgb, rough, metal);
            var m = new Material(sh) { name = name, color = Rgb(rgb) };
            m.SetTexture("_MainTex", SwingApartment.FinishTexture(finish));
            m.SetTexture("_BumpMap", SwingApartment.FinishNormal(finish));
            SwingSurfaceGrain.Register(m, "_BumpScale", 1f, false);
            // The tile size is passed in metres per tile.
            m.SetFloat("_Tile", metresPerTile);
            // Roughness is inverted into smoothness: a roughness of 0.9 gives _Glossiness 0.1.
            m.SetFloat("_Glossiness", 1 - rough); m.SetFloat("_Metallic", metal);
            return m;
        }

        static Material Std(string name, int rgb, float rough, float metal)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = Rgb(rgb) };
            m.SetFloat("_Glossiness", 1 - rough); m.SetFloat("_Metallic", metal);
            return m;
        }

        /// <summary>
        /// Unlike Std and Tri, the last argument here is smoothness itself, not roughness.
        /// </summary>
        static Material Glow(string name, Color albedo, Color emission, float smooth)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = albedo };
            m.SetFloat("_Glossiness", smooth); m.SetFloat("_Metallic", 0);
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", emission);
            return m;
        }

        static Material Fade(string name, Color c, float smooth)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, color = c };
            // These are the Standard shader's Fade mode settings: blending SrcAlpha over
            // OneMinusSrcAlpha, with depth writes off.
            m.SetFloat("_Mode", 2); m.SetInt("_SrcBlend", 5); m.SetInt("_DstBlend", 10); m.SetInt("_ZWrite", 0);
            // Queue 3000 is the Transparent queue, so these surfaces draw after opaque ones.
            m.EnableKeyword("_ALPHABLEND_ON"); m.renderQueue = 3000;
            m.SetFloat("_Glossiness", smooth); m.SetFloat("_Metallic", 0);
            return m;
        }

        /// <summary>
        /// Splits a packed 0xRRGGBB value into channels. For example, 0x6B4436 gives 107/255 ≈
        /// 0.42, 68/255 ≈ 0.27 and 54/255 ≈ 0.21, with alpha left at 1.
        /// </summary>
        static Color Rgb(int rgb) { return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f); }

        /// <summary>
        /// A solid box under _root that is also recorded in _file.
        /// </summary>
        static Transform Wall(string name, Material m, Vector3 a, Vector3 b) { var w = Solid(_root, name, m, a, b); _file.Add(w); return w; }

        /// Glazing that casts no shadow.
        static Transform Glass(string name, Vector3 a, Vector3 b)
        {
            // Going through Wall gives the pane a collider and an entry in _file.
            var g = Wall(name + "~nomerge", _glass, a, b);
            g.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return g;
        }

        static Transform Solid(Transform parent, string name, Material m, Vector3 a, Vector3 b)
        {
            // Min and Max let the two corners come in any order. For example, (0,0,0) and (2,3,-1)
            // give centre (1,1.5,-0.5) and size (2,3,1).
            var lo = Vector3.Min(a, b); var hi = Vector3.Max(a, b);
            return Cube(parent, name, m, (lo + hi) * 0.5f, hi - lo, Quaternion.identity, true, true);
        }

        /// <summary>
        /// Same corner handling as Solid, but with no collider and no shadows.
        /// </summary>
        static Transform Deco(Transform parent, string name, Material m, Vector3 a, Vector3 b)
        {
            var lo = Vector3.Min(a, b); var hi = Vector3.Max(a, b);
            return Cube(parent, name, m, (lo + hi) * 0.5f, hi - lo, Quaternion.identity, false, false);
        }

        static Transform CaseGlass(Transform parent, string name, Vector3 a, Vector3 b)
        {
            // The case glass is built through Deco, so it has no collider.
            var g = Deco(parent, name + "~nomerge", _caseGlass, a, b);
            g.gameObject.AddComponent<SwingCarGlass>();
            return g;
        }

        /// <summary>
        /// The solid flag turns on both the collider and shadow casting.
        /// </summary>
        static Transform Box(Transform parent, string name, Material m, Vector3 at, Vector3 size,
            Vector3 euler = default(Vector3), bool solid = false)
        { return Cube(parent, name, m, at, size, Quaternion.Euler(euler), solid, solid); }

        static Transform Cube(Transform parent, string name, Material m, Vector3 at, Vector3 size,
            Quaternion turn, bool solid, bool shadows)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            // SetParent with false keeps the values below in the parent's local space, so at, turn
            // and size are all relative to parent.
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            if (!shadows) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.localPosition = at;
            go.transform.localRotation = turn;
            go.transform.localScale = size;
            if (solid) go.AddComponent<BoxCollider>().size = Vector3.one; // The unit primitive, scaled
            return go.transform;
        }

        static Transform Cyl(Transform parent, string name, Material m, Vector3 at, float dia, float height, Vector3 euler)
        {
            var go = SwingPrimitives.Create(parent, name, PrimitiveType.Cylinder, m);
            // The cylinder primitive is two units tall and one unit across, so height is halved
            // while dia is used as it is.
            go.localPosition = at; go.localRotation = Quaternion.Euler(euler); go.localScale = new Vector3(dia, height * 0.5f, dia);
            go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Only the position is set; the rotation and scale stay at the identity.
        /// </summary>
        static Transform MeshAt(Transform parent, string name, Material m, Mesh mesh, Vector3 at)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.localPosition = at;
            return go.transform;
        }

        static Material TextMaterial()
        {
            // Once the material is created it is cached and reused.
            if (_textMat != null) return _textMat;
            var sh = Shader.Find("Swing/Label3D") ?? Shader.Find("GUI/3D Text Shader");
            // When neither shader exists, the font's own material is returned and nothing is
            // cached, so the shader lookup runs again on every call.
            if (sh == null) return _font.material;
            _textMat = new Material(sh) { name = "StoreLabel3D", mainTexture = _font.material.mainTexture };
            if (!_textHooked)
            {
                // A dynamic font can rebuild its glyph atlas into a new texture. This handler
                // copies that texture onto the label material, and _textHooked keeps it from being
                // subscribed more than once.
                Font.textureRebuilt += f => { if (_textMat != null && f == _font) _textMat.mainTexture = f.material.mainTexture; };
                _textHooked = true;
            }
            return _textMat;
        }

        /// TextMesh inherits the parent transform, so it goes unrotated under _root and
        /// rotates with it.
        static void Text(string text, Vector3 at, float yaw, float height, Color colour,
            Transform parent = null, float roll = 0)
        {
            // The built-in font is loaded once. If it cannot be found, no label is made.
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (_font == null) return;
            var go = new GameObject("StoreText~nomerge");
            // With no parent given, the label goes under _root.
            go.transform.SetParent(parent != null ? parent : _root, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0, yaw, roll);
            var t = go.AddComponent<TextMesh>();
            t.text = text; t.font = _font; t.fontSize = 96; t.fontStyle = FontStyle.Bold;
            t.anchor = TextAnchor.MiddleCenter; t.alignment = TextAlignment.Center;
            t.characterSize = height * JambW; t.color = colour;
            go.GetComponent<MeshRenderer>().sharedMaterial = TextMaterial();
        }

        public static void ShowWayToHim(bool on)
        {
            // The active state is set only when it actually changes, and the call does nothing
            // until WayToHim has built the trail.
            if (_wayToHim != null && _wayToHim.gameObject.activeSelf != on) _wayToHim.gameObject.SetActive(on);
        }

        /// Store-space offset to world.
        public static Vector3 InStore(Vector3 local) { return World(local); }

        /// <summary>
        /// Flat is the horizontal length, with y ignored. Yaw is the heading in degrees from +z:
        /// (1,0,0) gives 90 and (0,0,-1) gives 180.
        /// </summary>
        static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }
        static float Yaw(Vector3 v) { return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg; }

        /// Eight corners through World, as a world AABB.
        static Bounds WorldBox(Vector3 a, Vector3 b)
        {
            var lo = Vector3.positiveInfinity; var hi = Vector3.negativeInfinity;
            // Bits 0, 1 and 2 of i pick a or b for x, y and z; for example, i = 5 (binary 101)
            // takes b.x, a.y and b.z. All eight corners are needed because _rot can turn the box,
            // so two opposite corners alone would miss its world extent.
            for (int i = 0; i < 8; i++)
            {
                var c = World(new Vector3((i & 1) == 0 ? a.x : b.x, (i & 2) == 0 ? a.y : b.y, (i & 4) == 0 ? a.z : b.z));
                lo = Vector3.Min(lo, c); hi = Vector3.Max(hi, c);
            }
            var box = new Bounds(); box.SetMinMax(lo, hi); return box;
        }
    }
}
