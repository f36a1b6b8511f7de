using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingZooBuild
    {
        // ---- sizes ------------------------------------------------------------
        // World metres per zoo unit, as in the zoo's other files.
        private const float U = 6.76f;
        // The worn-ground map's cell, in zoo units ("cells stride 0.8 m").
        private const float MapCellM = 0.8f;
        // The aquarium's roof height, as handed to the city's box list in Boxes().
        private const float AquariumH = 11.5f;
        // The elephant barn's roof height. chosen
        private const float BarnH = 8.5f;
        // Cache keys of the two prepared bear-pit rock faces.
        private const string BearCliffKey = "bear cliff";
        private const string BearEastWallKey = "bear east wall";

        // ---- the build's state ------------------------------------------------
        private static Mats _m;
        private static Transform _root, _chunk, _solids, _lights;
        private static bool _cullChunk;
        private static List<Mesh> _owned;
        private static SwingSeededRng _rng;

        // the labels' font and its two materials
        private static Font _font;
        private static Material _textMat, _litTextMat;
        private static bool _hooked;

        // the worn-ground map: size in cells, origin, texture, multipliers, material
        private static int _ww, _wh;
        private static float _wu0, _wv0;
        private static Texture2D _wear;
        private static Color[] _wmul;
        private static Material _worn;

        // lent crown materials for tree kinds 3 to 5
        private static Material[] _crowns;
        // the shared unit icosphere for lumps
        private static List<Vector3> _icoV;
        private static List<int> _icoT;

        // the zoo shaders, looked up once
        private static Shader _surfSh, _meshSh, _glassSh;
        private static bool _shadersLooked;

        // rockwork counters for the log
        private static int _rockVerts, _jobFrames;
        private static float _rockMs, _jobMs;

        // ---- build steps ------------------------------------------------------
        /// The exhibits the builder draws itself.
        static void Exhibits()
        {
            Bears();
            Wolves();
            Aviary();
            CatsSurround();
        }

        /// Keeps trees and dressing off the buildings, the pits and their galleries.
        static void KeepOuts()
        {
            _keepOut.Clear();
            foreach (Rect r in new[]
            {
                SwingZooPlan.TicketHall, SwingZooPlan.Shop, SwingZooPlan.Aquarium, SwingZooPlan.Reptiles,
                SwingZooPlan.Keepers, SwingZooPlan.MonkeyHouse, SwingZooPlan.Barn, SwingZooPlan.Cafe,
                SwingZooPlan.Deck, SwingZooPlan.CatGallery, SwingZooPlan.Bears, SwingZooPlan.BearTerrace,
                SwingZooPlan.BearTunnel, SwingZooPlan.Wolves, SwingZooPlan.WolfRamp, SwingZooPlan.WolfBunker,
                SwingZooPlan.Corridor, SwingZooPlan.SkywayStair,
            })
                KeepOut(r);
            var cats = SwingZooPlan.CatsO;
            KeepOut(Rect.MinMaxRect(cats.x - 11.4f, cats.y + 8f, cats.x + 11.4f, cats.y + 17.3f));
            KeepOut(Rect.MinMaxRect(SwingZooPlan.WaterTower.x - 6f, SwingZooPlan.WaterTower.y - 6f,
                                    SwingZooPlan.WaterTower.x + 6f, SwingZooPlan.WaterTower.y + 6f), 1f);
        }

        /// Wears the lawn along the paths, under the trees and round the beds, then hands the
        /// multipliers to the worn grass texture.
        static void PaintGround()
        {
            if (_wmul == null || _wear == null) return;
            foreach (SwingZooPlan.Path p in SwingZooPlan.Paths)
            {
                if (p.road || p.pts == null) continue;
                int n = p.pts.Length;
                for (int i = 0; i + 1 < n || (p.closed && i < n && n > 2); i++)
                    Trail(p.pts[i], p.pts[(i + 1) % n], p.half + 0.8f, GTrodden, 0.55f);
            }
            // shade under the crowns: x, z, reach of the shadow, crown radius
            foreach (Vector4 t in _treesForMap)
            {
                var c = new Vector2(t.x, t.y);
                MapEach(t.x, t.y, t.w, (i, u, v) =>
                    Toward(i, TShade, (1f - Vector2.Distance(new Vector2(u, v), c) / t.w) * 0.6f));
                Patch(c, 0.6f + t.w * 0.15f, GLitter, 0.5f);
            }
            foreach (Vector2 b in _bedsForMap) Patch(b, 1.3f, GMulch, 0.8f);
            // lusher by the lake
            Vector2 lake = SwingZooPlan.Lake;
            MapEach(lake.x, lake.y, 60f, (i, u, v) =>
            {
                var f = new Vector2(u, v);
                if (SwingZooPlan.InLake(f, 6f) && !SwingZooPlan.InLake(f, 0f)) Toward(i, TLush, 0.5f);
            });
            _wear.SetPixels(_wmul);
            _wear.Apply(true);
        }

        // ---- lights -------------------------------------------------------------
        /// A spot light at `at` aimed at `target`, kept in Lights so the zoo's life can switch it
        /// on at night near the eye.
        static void Flood(Vector3 at, Vector3 target, float intensity, float range, float angle, string what)
        {
            var go = new GameObject("Flood · " + what);
            go.transform.SetParent(_lights, false);
            // chunk-relative heights become root-relative
            Vector3 lift = _chunk != null ? _chunk.localPosition : Vector3.zero;
            go.transform.localPosition = at + lift;
            Vector3 d = target - at;
            if (d.sqrMagnitude > 1e-6f) go.transform.localRotation = Quaternion.LookRotation(d);
            var l = go.AddComponent<Light>();
            l.type = LightType.Spot;
            l.color = new Color(1f, 0.9f, 0.75f);
            l.intensity = intensity;
            // range is given in zoo units; the light's range is in world metres
            l.range = range * U;
            l.spotAngle = angle;
            l.shadows = LightShadows.None;
            l.enabled = false;
            Lights.Add(l);
        }

        /// A lamp mast of height h at `foot`, its head turned toward `aim`, lighting it.
        static void Mast(Vector2 foot, float h, Vector2 aim, float intensity, string what)
        {
            Drum(_m.concrete, L3(foot.x, 0f, foot.y), 0.35f, 0.3f, 8);
            Rod(_m.iron, L3(foot.x, 0f, foot.y), L3(foot.x, h, foot.y), 0.08f, 6);
            Solid(L3(foot.x, h * 0.5f, foot.y), new Vector3(0.2f, h, 0.2f));
            Vector2 dir = aim - foot;
            float yaw = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
            Vector3 head = L3(foot.x, h, foot.y) + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 0.25f);
            Box(_m.iron, L3(foot.x, h + 0.05f, foot.y), new Vector3(0.5f, 0.08f, 0.5f), yaw);
            Box(_m.lantern, head, new Vector3(0.45f, 0.35f, 0.2f), yaw);
            // the reach is the slant distance to the aim point and a half again (chosen)
            float reach = new Vector3(dir.x, h, dir.y).magnitude * 1.5f;
            Flood(head, L3(aim.x, 0f, aim.y), intensity, reach, 60f, what);
        }
        // ---- shadowless twins -----------------------------------------------------
        private static readonly Dictionary<Material, Material> _shadowless = new Dictionary<Material, Material>(8);

        /// A copy of m that the chunk draws without shadows (bags are kept per material, and
        /// quiet materials neither cast nor receive them). A glowing m keeps its twin glowing.
        static Material NoShadow(Material m)
        {
            if (m == null) return null;
            if (!_shadowless.TryGetValue(m, out var q) || q == null)
            {
                q = new Material(m) { name = m.name + " (no shadow)" };
                _shadowless[m] = q;
            }
            _quiet.Add(q);
            if (GlowMaterials.Contains(m) && !GlowMaterials.Contains(q)) GlowMaterials.Add(q);
            return q;
        }

        /// Span with a choice of shadow casting.
        static void Span(Material m, float u0, float u1, float y0, float y1, float v0, float v1, bool cast, bool solid = false)
            => Span(cast ? m : NoShadow(m), u0, u1, y0, y1, v0, v1, solid);

        /// Wall with a choice of shadow casting.
        static void Wall(Material m, Vector2 a, Vector2 b, float y0, float y1, float thick, bool cast, bool solid = true)
            => Wall(cast ? m : NoShadow(m), a, b, y0, y1, thick, solid);
    }
}
