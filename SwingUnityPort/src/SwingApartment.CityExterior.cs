/*
 * Turns the parsed floor plan in Plan into outer-wall geometry for a city tower and supplies the
 * plan's materials. BuildCityExterior reads plan boxes through the small lookup helpers and keeps
 * the second-story boxes near the plan's edge. It stacks them once per floor inside the tower's
 * BoxCollider and merges them into one mesh per material under the tower. PlanMat caches every
 * material by its inputs, choosing a triplanar textured, interior-finish or standard material.
 * InteriorFinish classifies colours for it, while DressHome and RealGlassMat serve the interior
 * dressing.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>
        /// Boxed numbers and numeric strings convert with the invariant culture; null becomes 0,
        /// and a non-numeric string makes Convert throw.
        /// </summary>
        private static float F(object o) =>
            o == null ? 0f : (float)System.Convert.ToDouble(o, CultureInfo.InvariantCulture);
        /// <summary>
        /// A null dictionary, missing key or null value all return def; anything else goes through
        /// F(object).
        /// </summary>
        private static float F(Dictionary<string, object> d, string k, float def = 0f) =>
            d != null && d.TryGetValue(k, out object v) && v != null ? F(v) : def;
        private static string S(Dictionary<string, object> d, string k) =>
            d != null && d.TryGetValue(k, out object v) ? v?.ToString() : null;
        /// <summary>
        /// L and D return null when the value is not a List&lt;object&gt; or Dictionary&lt;string,
        /// object&gt;.
        /// </summary>
        private static List<object> L(Dictionary<string, object> d, string k) =>
            d != null && d.TryGetValue(k, out object v) ? v as List<object> : null;
        private static Dictionary<string, object> D(Dictionary<string, object> d, string k) =>
            d != null && d.TryGetValue(k, out object v) ? v as Dictionary<string, object> : null;
        private static bool PlanFootprint(out float width, out float depth)
        {
            // Width and depth are the bounds spans times Ft; e.g. minX -10, maxX 10 gives 20*Ft.
            var b = D(Plan, "bounds");
            if (b == null) { width = depth = 0; return false; }
            width = (F(b, "maxX") - F(b, "minX")) * Ft;
            depth = (F(b, "maxZ") - F(b, "minZ")) * Ft;
            if (Mathf.Abs(PlanYaw) > 45f) { var t = width; width = depth; depth = t; }  // rotation swaps the axes
            // Both outs are set even when it returns false for a side of 1 or less.
            return width > 1f && depth > 1f;
        }

        /// <summary>
        /// Returns false without touching the tower when the plan lacks boxes or bounds, or has a
        /// bad story height or half-extent, or when no box qualifies; every combined mesh goes into
        /// ownedMeshes for the caller to keep.
        /// </summary>
        public static bool BuildCityExterior(GameObject tower, int variant,
            List<Mesh> ownedMeshes)
        {
            var boxes = L(Plan, "boxes");
            var bounds = D(Plan, "bounds");
            if (boxes == null || bounds == null) return false;
            float storyFt = F(Plan, "storyFt", 10.3f);
            float halfW = (F(bounds, "maxX") - F(bounds, "minX")) * 0.5f;
            float halfD = (F(bounds, "maxZ") - F(bounds, "minZ")) * 0.5f;
            if (storyFt <= 0 || halfW <= 1 || halfD <= 1) return false;
            Vector3 size = tower.GetComponent<BoxCollider>().size;
            // Floor count is collider height over one story in world units, clamped to 8..60; e.g.
            // height 50 with a 2.5 story gives 20.
            int floors = Mathf.Clamp(Mathf.RoundToInt(size.y / (storyFt * Ft / U)), 8, 60);
            // Chosen so floors*storyFt plan feet fill size.y exactly; 50 / (20*10.3) ≈ 0.243.
            float yScale = size.y / (floors * storyFt);
            // Plan X maps onto tower Z and plan Z onto tower X, so zScale uses the width and
            // xScale the depth.
            float zScale = size.z / (2f * halfW);
            float xScale = size.x / (2f * halfD);
            // Per-building siding palette
            int[] siding = { 0xd6d0c5, 0xb7a18d, 0xa5adb0, 0xc3b6a0 };
            var sidingMat = PlanMat(siding[variant % siding.Length], 0.85f, 0, 1, false);
            // Cubes are grouped per material so each material becomes a single combined mesh and
            // renderer.
            var buckets = new Dictionary<Material, List<CombineInstance>>();
            void Add(Material m, Vector3 center, Vector3 s)
            {
                if (!buckets.TryGetValue(m, out var list))
                    buckets[m] = list = new List<CombineInstance>();
                list.Add(new CombineInstance
                {
                    mesh = SwingPrimitives.Cube,
                    transform = Matrix4x4.TRS(center, Quaternion.identity, s),
                });
            }
            foreach (var o in boxes)
            {
                var box = o as Dictionary<string, object>;
                // Skips non-dictionary entries, boxes whose f exceeds 0.5 and boxes with any
                // non-null q.
                if (box == null || F(box, "f") > 0.5f || (box.TryGetValue("q", out object q) && q != null)) continue;
                float y = F(box, "y"), x = F(box, "x"), z = F(box, "z");
                // Only boxes based on the second story, y in [storyFt, 2*storyFt), are kept; with
                // storyFt 10.3, y 10.3 passes and 20.6 does not.
                if (y < storyFt || y >= storyFt * 2f) continue;
                // Interior boxes are dropped; a box stays if either coordinate lies within 1 of
                // the bounds edge, e.g. x 14.5 with halfW 15.
                if (Mathf.Abs(x) < halfW - 1f && Mathf.Abs(z) < halfD - 1f) continue;
                float op = F(box, "o", 1f);
                int c = (int)F(box, "c");
                // Translucent boxes share one blue-grey glass material, the default siding colour
                // becomes this building's siding, and other colours keep their own roughness and
                // metal.
                Material mat = op < 0.99f
                    ? PlanMat(0x536d7c, 0.22f, PlanShellShare, 1, false)
                    : c == 0xd6d0c5 ? sidingMat
                    : PlanMat(c, F(box, "r", 0.85f), F(box, "m"), 1, false);
                // The template is shifted down one story, then up f stories, scaled and offset by
                // half the height so floor 0 sits at the collider bottom; size is d on X, h on Y
                // and w on Z.
                for (int f = 0; f < floors; f++)
                    Add(mat,
                        new Vector3(z * xScale, (y - storyFt + f * storyFt) * yScale - size.y * 0.5f, -x * zScale),
                        new Vector3(F(box, "d") * xScale, F(box, "h") * yScale, F(box, "w") * zScale));
            }
            if (buckets.Count == 0) return false;
            foreach (var kv in buckets)
            {
                // 32-bit indices let many floors of cubes exceed 65535 vertices in one mesh.
                var cm = new Mesh { name = "ApartmentExterior", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                cm.CombineMeshes(kv.Value.ToArray(), true, true);
                ownedMeshes.Add(cm);
                var go = new GameObject("ApartmentExterior", typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(tower.transform, false);
                go.GetComponent<MeshFilter>().sharedMesh = cm;
                go.GetComponent<MeshRenderer>().sharedMaterial = kv.Key;
            }
            // Pull the tower mesh's first 16 vertices 3% toward its axis
            var mesh0 = tower.GetComponent<MeshFilter>().sharedMesh;
            var v = mesh0.vertices;
            for (int i = 0; i < 16; i++) { v[i].x *= 0.97f; v[i].z *= 0.97f; }
            mesh0.vertices = v;
            mesh0.RecalculateBounds();
            // sharedMaterials returns a copy, so the edited array must be assigned back.
            var bm = tower.GetComponent<MeshRenderer>().sharedMaterials;
            bm[0] = sidingMat;
            tower.GetComponent<MeshRenderer>().sharedMaterials = bm;
            tower.name = "Apartment_" + tower.name;
            return true;
        }

        private static void DressHome(Transform geo, float hx, float hz, float homeBase,
            List<Vector4> obstacles, List<Vector4> walls, List<Vector2> furn,
            SwingApartmentLights lights, Vector3 rootSrc)
        {
            // DressApartment is an iterator; draining it here runs all of its steps at once.
            foreach (var _ in DressApartment(geo, hx, hz, homeBase, obstacles, walls, furn,
                lights, rootSrc, _closetSpotFt, DressSeed(hx, hz))) { }
        }

        // Per-parcel seed from the home's position; never zero.
        private static uint DressSeed(float hx, float hz)
        {
            // Coordinates are rounded to sevenths, multiplied by two large constants with wrapping
            // and XORed; hx 1, hz 0 gives 516992651.
            uint s = (uint)(Mathf.RoundToInt(hx * 7f) * 73856093 ^ Mathf.RoundToInt(hz * 7f) * 19349663);
            return s != 0 ? s : 0x9E3779B9u;
        }

        /// <summary>
        /// Exact colours are checked first, then metal against FloorTFt, roughness of at least 0.9
        /// for fabric, then a brown hue test for wood; e.g. 0x8b5a2b has hue ≈29°, saturation 0.69
        /// and value 0.55, so it is wood.
        /// </summary>
        private static bool InteriorFinish(int rgb, float rough, float metal, out string finish,
            out float tile, out float bump)
        {
            switch (rgb)
            {
                case 0xcabfad: finish = "wood";    tile = 1.7f; bump = 0.55f; return true;
                case 0xf7f1dd: finish = "plaster"; tile = 0.95f; bump = 0.35f; return true;
                case 0xf2efe7:
                case 0xf2f1ee:
                case 0xf3f0e9: finish = "plaster"; tile = 0.85f; bump = 0.45f; return true;
                case 0xb9afa0: finish = "plaster"; tile = 0.85f; bump = 0.45f; return true;
            }
            if (metal >= FloorTFt) { finish = "metal"; tile = 0.55f; bump = 0.5f; return true; }
            Color.RGBToHSV(new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f,
                (rgb & 255) / 255f), out float h, out float s, out float v);
            if (rough >= 0.9f) { finish = "fabric"; tile = 0.4f; bump = 0.45f; return true; }
            if (h * 360f is >= 12 and <= 48 && s >= 0.12f && v <= 0.8f)
            { finish = "wood"; tile = 0.65f; bump = 0.6f; return true; }
            // No match leaves finish null and tile and bump zero.
            finish = null; tile = 0; bump = 0; return false;
        }

        private static Material RealGlassMat(Vector3 rootSrc)
        {
            // One material is built lazily and shared; a missing shader returns null and is
            // retried on the next call.
            if (_realGlass == null)
            {
                var sh = Shader.Find("Swing/RealGlass");
                if (sh == null) return null;
                _realGlass = new Material(sh) { name = "RealGlass" };
                _realGlass.SetColor("_Tint", new Color(0.45f, 0.58f, 0.66f, 0.22f));
            }
            // The centre is rewritten on every call, so the latest caller's tower wins.
            _realGlass.SetVector("_TowerCentre", rootSrc / U);
            return _realGlass;
        }

        // Per (hex, roughness, metal, opacity, glow) material bank shared across
        // the district's buildings. Sidings go triplanar.
        private static Material PlanMat(int rgb, float rough, float metal, float opacity, bool emissive = false)
        {
            // Equal inputs return the same instance, so callers share it and must not change it
            // per object.
            string key = rgb + "|" + rough + "|" + metal + "|" + opacity + "|" + emissive;
            if (_planMats.TryGetValue(key, out var cached)) return cached;

            if (opacity >= 0.999f && !emissive)
            {
                // Four wall colours go triplanar: the siding colour gets a darker base and siding
                // textures, 0x8e8d86 stone, the rest stucco.
                if (rgb == 0xd6d0c5 || rgb == 0xa9a49c || rgb == 0x8a9098 || rgb == 0x8e8d86)
                {
                    var tri = Shader.Find("Swing/Triplanar");
                    if (tri != null)
                    {
                        var mt = new Material(tri) { name = "Plan" + rgb.ToString("x6") + "Tri" };
                        var col = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
                        if (rgb == 0xd6d0c5) col = new Color(0.44f, 0.41f, 0.37f);
                        col = SwingCityLook.Unify(col, 0.28f);
                        mt.color = col;
                        // The forced roughness changes only glossiness; the cache key already
                        // holds the original value.
                        rough = 0.78f;
                        string kind = rgb == 0xd6d0c5 ? "siding" : rgb == 0x8e8d86 ? "stone" : "stucco";
                        mt.SetTexture("_MainTex", FinishTexture(kind));
                        mt.SetTexture("_BumpMap", FinishNormal(kind));
                        SwingSurfaceGrain.Register(mt, "_BumpScale", 1f, false);
                        mt.SetFloat("_Tile", rgb == 0xd6d0c5 ? 0.9f : 0.7f);
                        mt.SetFloat("_Glossiness", 1f - rough);
                        mt.SetFloat("_Metallic", metal);
                        return _planMats[key] = mt;
                    }
                }
            }

            // Without the triplanar shader, both paths fall through to the standard material
            // below.
            if (opacity >= 0.999f && !emissive && InteriorFinish(rgb, rough, metal,
                out string finish, out float tile, out float bump))
            {
                var tri = Shader.Find("Swing/Triplanar");
                if (tri != null)
                {
                    var mt = new Material(tri) { name = "Plan" + rgb.ToString("x6") + "_" + finish };
                    mt.color = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f,
                        (rgb & 255) / 255f);
                    mt.SetTexture("_MainTex", FinishTexture(finish));
                    mt.SetTexture("_BumpMap", FinishNormal(finish));
                    SwingSurfaceGrain.Register(mt, "_BumpScale", bump, false);
                    mt.SetFloat("_Tile", tile);
                    mt.SetFloat("_Glossiness", 1f - rough);
                    mt.SetFloat("_Metallic", metal);
                    return _planMats[key] = mt;
                }
            }

            var m = Std("Plan" + rgb.ToString("x6"), rgb, rough, metal);
            if (opacity < 0.999f)
            {
                // Standard shader fade setup: alpha blending, no depth writes, transparent queue,
                // with opacity as the colour's alpha.
                m.SetFloat("_Mode", 2); m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0); m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.renderQueue = 3000;
                var c = m.color; c.a = opacity; m.color = c;
            }
            if (emissive)
            { m.color = new Color(0.62f, 0.59f, 0.53f); m.EnableKeyword("_EMISSION");
              m.SetColor("_EmissionColor", new Color(1f, 0.93f, 0.8f) * 0.45f); }
            return _planMats[key] = m;
        }
    }
}
