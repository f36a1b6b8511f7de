using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The construction sites: a raised podium behind a hoarding, a core going up in stages with its lift shafts,
    /// a tower crane slewed over it with its hook hanging, and a few containers.
    /// </summary>
    public static class SwingConstructionSite
    {
        /// <summary>
        /// Site numbers are in source units; every transform divides by U, so 6.76 source units
        /// make one world unit.
        /// </summary>
        private const float U = 6.76f;

        private static Material _slab, _core, _yellow, _dark, _fence;
        private static Material[] _cont;
        private static Transform _root;
        private static List<Mesh> _owned;
        /// <summary>
        /// This is reset by Begin and counts only Build calls that got past the missing-root check.
        /// </summary>
        private static int _built;

        /// <summary>How many sites this city has.</summary>
        public static int BuiltThisCity => _built;

        /// <summary>Start the city's construction. Call once, at the start of the build, before any district.</summary>
        public static void Begin(Transform parent, List<Mesh> owned)
        {
            _root = new GameObject("ConstructionSites").transform;
            _root.SetParent(parent, false);
            _owned = owned;
            _built = 0;
            // Channel 6 is this class's walk-blocker set; it is cleared here so blockers from a
            // previous city do not linger.
            SwingWalkBlockers.Clear(6);
            EnsureMaterials();
        }

        private static void EnsureMaterials()
        {
            // The materials are shared by every site and flagged DontSave; they are made only
            // once, while the slab is unset.
            if (_slab) return;
            _slab = Std("SiteSlab", 0x8d9298, 0.95f, 0f);      // the podium
            _core = Std("SiteCore", 0xb5b9bd, 0.9f, 0f);       // unglazed steel and exposed concrete
            _yellow = Std("CraneYellow", 0xf2b824, 0.55f, 0.35f);
            _dark = Std("CraneDark", 0x3c3f45, 0.7f, 0.5f);
            _fence = Std("SiteFence", 0x2e6db4, 0.8f, 0f);     // a site fence is blue
            _cont = new[]
            {
                Std("Container0", 0xb3482f, 0.75f, 0f),
                Std("Container1", 0x2f6db3, 0.75f, 0f),
                Std("Container2", 0x3f9950, 0.75f, 0f),
            };
        }

        /// <summary>
        /// A `Standard` material with the given colour, roughness and metalness.
        /// </summary>
        private static Material Std(string name, int rgb, float roughness, float metallic)
        {
            var m = new Material(Shader.Find("Standard")) { name = name, hideFlags = HideFlags.DontSave };
            m.color = new Color((rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f);
            // Standard takes smoothness, so roughness is inverted: 0.95 roughness gives 0.05
            // glossiness.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 1f - roughness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            return m;
        }

        /// <summary>
        /// The podium on the sidewalk, the hoarding, the core going up in stages, the crane and a few containers.
        /// Footprint-relative so it fits a long block and a cross block both.
        /// </summary>
        public static void Build(float cxSource, float czSource, System.Func<float> next01)
        {
            // Without Begin there is nowhere to parent the site, so the call does nothing and
            // isn't counted.
            if (_root == null) return;
            EnsureMaterials();
            float sidewalkTop = SwingCityBoxes.SidewalkTop;
            // The site is inset 10 on each side of the sidewalk footprint.
            float fw = SwingCityBoxes.SidewalkX - 20f, fh = SwingCityBoxes.SidewalkZ - 20f;
            float side = next01.Invoke() < 0.5f ? 1f : -1f;     // which end of the block the crane is on

            Transform site = new GameObject($"Site_{cxSource:0}_{czSource:0}").transform;
            site.SetParent(_root, false);

            Box(site, _slab, fw, 2.4f, fh, cxSource, sidewalkTop + 1.2f, czSource, solid: true);

            // The hoarding.
            float wall = sidewalkTop + 2.4f + 3.25f;
            // The slab is 2.4 high, so each 6.5 fence wall is centred 3.25 above the slab top.
            Box(site, _fence, fw, 6.5f, 1.2f, cxSource, wall, czSource - fh / 2f, solid: true);
            Box(site, _fence, fw, 6.5f, 1.2f, cxSource, wall, czSource + fh / 2f, solid: true);
            Box(site, _fence, 1.2f, 6.5f, fh, cxSource - fw / 2f, wall, czSource, solid: true);
            Box(site, _fence, 1.2f, 6.5f, fh, cxSource + fw / 2f, wall, czSource, solid: true);

            float coreW = Mathf.Min(150f, fw - 50f);
            // The core is pushed toward one end of the block, leaving 40 to the fence; for
            // example, fh 300 gives coreZ = cz ± 10.
            float coreD = 200f, coreZ = czSource + side * (fh / 2f - coreD / 2f - 40f);
            for (int fl = 1; fl <= 4; fl++)
                Box(site, _core, coreW, 3f, coreD, cxSource, sidewalkTop + fl * 34f, coreZ, solid: true, baseY: sidewalkTop + fl * 34f - 8f);
            // The lift shafts, not yet closed in.
            foreach (Vector2 s in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 0), new Vector2(1, 0), new Vector2(-1, 1), new Vector2(1, 1) })
                Box(site, _core, 4f, 136f, 4f, cxSource + s.x * (coreW / 2f - 5f), sidewalkTop + 68f, coreZ + s.y * (coreD / 2f - 8f), solid: false);

            // The crane — on a corner of the site, slewed over the core.
            float cx2 = czSource - side * (fh / 2f - 120f);
            float mastH = Rand(next01, 180f, 240f);
            Box(site, _dark, 16f, 3.5f, 16f, cxSource, sidewalkTop + 2.4f + 1.75f, cx2, solid: false);      // the tower's base
            Box(site, _yellow, 9f, mastH, 9f, cxSource, sidewalkTop + mastH / 2f, cx2, solid: true);         // the mast
            Box(site, _dark, 11f, 9f, 10f, cxSource, sidewalkTop + mastH + 4.5f, cx2, solid: false);         // the cab
            Box(site, _yellow, 5f, 18f, 5f, cxSource, sidewalkTop + mastH + 18f, cx2, solid: false);         // the gantry over the cab
            float slew = sidewalkTop + mastH + 12f;                                                          // the jib's height
            // The jib reaches toward the core side, and the back-jib and counterweight go the
            // other way.
            Box(site, _yellow, 7f, 6f, 170f, cxSource, slew, cx2 + side * 170f / 2f, solid: false);          // the jib
            Box(site, _yellow, 7f, 6f, 45f, cxSource, slew, cx2 - side * 45f / 2f, solid: false);            // the back-jib
            Box(site, _dark, 12f, 10f, 16f, cxSource, slew - 7f, cx2 - side * 39f, solid: false);            // its counterweight
            // This invisible beam makes the jib walkable, from 4 below the jib's centre to 3 above
            // it, 215 long.
            Beam(site, cxSource, cx2 + side * 125f / 2f, 8f, 215f, slew + 3f, slew - 4f);                    // the walkable jib
            // The trolley sits 62% out along the jib; the cable hangs 55% of the mast's height.
            float tipZ = cx2 + side * 170f * 0.62f;
            float cable = mastH * 0.55f;
            Box(site, _dark, 4f, 2.5f, 6f, cxSource, slew - 4f, tipZ, solid: false);                         // the trolley
            Box(site, _dark, 1.1f, cable, 1.1f, cxSource, slew - 5f - cable / 2f, tipZ, solid: false);       // the cable
            Box(site, _dark, 3f, 4.5f, 3f, cxSource, slew - 5f - cable - 2f, tipZ, solid: false);            // the hook block
            Box(site, _dark, 4f, 4f, 26f, cxSource, slew - 5f - cable - 6.5f, tipZ, solid: false);           // the beam on the hook

            // The project's containers and a few stacked pallets.
            Box(site, Cont(next01), 10f, 10f, 26f, cxSource - fw / 2f + 26f, sidewalkTop + 2.4f + 5f, czSource - side * 40f, solid: true);
            Box(site, Cont(next01), 10f, 10f, 26f, cxSource + fw / 2f - 30f, sidewalkTop + 2.4f + 5f, czSource + side * 20f, solid: true);
            // This container is stacked on the one below, 10 higher.
            Box(site, Cont(next01), 10f, 10f, 26f, cxSource + fw / 2f - 30f, sidewalkTop + 2.4f + 15f, czSource + side * 20f, solid: true);
            for (int i = 0; i < 3; i++)
                Box(site, _core, 8f, 3f, 8f, cxSource + Rand(next01, -fw / 3f, fw / 3f), sidewalkTop + 2.4f + 1.5f, czSource + side * Rand(next01, 60f, 140f), solid: false);
            _built++;
        }

        private static float Rand(System.Func<float> r, float a, float b) => a + r.Invoke() * (b - a);

        /// <summary>
        /// The Min guards against r returning exactly 1, which would index past the three
        /// materials.
        /// </summary>
        private static Material Cont(System.Func<float> r) => _cont[Mathf.Min(2, (int)(r.Invoke() * 3f))];

        /// <summary>
        /// A site box (u). `solid` false = just visual: no collider. A solid box is also added to the city's boxes,
        /// from `baseY` (or 0) up to its top.
        /// </summary>
        private static void Box(Transform parent, Material mat, float w, float h, float d, float x, float y, float z, bool solid,
            float baseY = float.NaN)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "SiteBox";
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localScale = new Vector3(w, h, d) / U;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            // Every box is registered as a walk blocker, even the visual-only ones that get no
            // collider.
            SwingWalkBlockers.Box(6, x, y, z, w, h, d);
            Collider col = go.GetComponent<Collider>();
            // The cube's collider is removed from non-solid boxes, so only solid ones collide.
            if (!solid) { if (col) Object.Destroy(col); return; }
            float top = y + h / 2f;
            // Without an explicit baseY, a solid box is registered as reaching down to 0.
            SwingCityBoxes.Add(x, z, w, d, top, float.IsNaN(baseY) ? 0f : baseY);
        }

        private static void Beam(Transform parent, float x, float z, float w, float d, float top, float baseY)
        {
            var go = new GameObject("JibBeam");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, (top + baseY) * 0.5f, z) / U;
            BoxCollider col = go.AddComponent<BoxCollider>();
            // Collision height is at least 1 source unit, so a flat or inverted beam still gets a
            // thin collider.
            col.size = new Vector3(w, Mathf.Max(1f, top - baseY), d) / U;
            SwingCityBoxes.Add(x, z, w, d, top, baseY);
        }
    }
}
