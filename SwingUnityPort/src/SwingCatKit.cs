/*
 * Builds house-cat models and owns the materials they share. Mat caches plain materials by colour
 * and surface settings, and CoatOf caches coat material sets by coat and scruffiness, so cats with
 * the same look reuse one set; Dispose destroys everything in both caches and empties them. Build
 * creates the cat's transform skeleton under a root, skins it through SwingBigCatBody dressed with
 * the cached coat, and optionally adds collar and bell meshes through Bit, which counts each
 * renderer it makes.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Swing.UnityPort
{
    public sealed class SwingCatKit
    {
        /// <summary>
        /// Running total across every Build on this kit, including each skin renderer that exists;
        /// Dispose does not change it.
        /// </summary>
        public int Renderers { get; private set; }
        /// <summary>
        /// Each cached coat entry is counted as two materials.
        /// </summary>
        public int Materials => _mats.Count + 2 * _coats.Count;

        /// <summary>
        /// Forwards to SwingBigCatBody.Warm for the house-cat kind, passing until through and
        /// returning its result.
        /// </summary>
        public static bool Warm(long until) => SwingBigCatBody.Warm(SwingBigCat.Kind.House, until);

        public void Dispose()
        {
            // The null checks skip entries whose Unity objects were already destroyed elsewhere.
            foreach (var m in _mats.Values) if (m != null) Object.Destroy(m);
            foreach (var coat in _coats.Values)
                if (coat != null)
                    foreach (var m in coat) if (m != null) Object.Destroy(m);
            _mats.Clear();
            _coats.Clear();
        }

        /// <summary>
        /// Sets _Shine to 0.06 times k on each cached coat material that has it, so k = 0.5 gives
        /// 0.03; materials from Mat are not touched.
        /// </summary>
        public void EyeShine(float k)
        {
            foreach (var coat in _coats.Values)
                if (coat != null)
                    foreach (var m in coat)
                        if (m != null && m.HasProperty("_Shine")) m.SetFloat("_Shine", 0.06f * k);
        }

        /// <summary>
        /// Colours for one coat: main fur, back, pale underside, dark markings, eyes and nose, plus
        /// whether stripes are drawn.
        /// </summary>
        private struct Fur { public Color fur, back, pale, ink, eye, nose; public bool striped; }
        /// <summary>
        /// Unlisted coats fall to the default, which matches Ginger except for its pale tone;
        /// GingerWhite likewise differs from Ginger only in pale.
        /// </summary>
        private static Fur FurOf(SwingCat.Coat c)
        {
            var ginger = new Color(0.55f, 0.60f, 0.22f);
            var amber = new Color(0.82f, 0.56f, 0.12f);
            var blue = new Color(0.32f, 0.55f, 0.86f);
            var rose = new Color(0.86f, 0.52f, 0.50f);
            var rhub = new Color(0.60f, 0.34f, 0.32f);
            var gr = new Color(0.86f, 0.48f, 0.18f);
            var gb = new Color(0.74f, 0.36f, 0.11f);
            var gi = new Color(0.52f, 0.22f, 0.06f);
            switch (c)
            {
                case SwingCat.Coat.Ginger:
                    return new Fur { fur = gr, back = gb, pale = new Color(0.98f, 0.85f, 0.66f), ink = gi, eye = amber, nose = rose, striped = true };
                case SwingCat.Coat.GreyTabby:
                    return new Fur { fur = new Color(0.54f, 0.54f, 0.55f), back = new Color(0.43f, 0.43f, 0.45f), pale = new Color(0.83f, 0.82f, 0.80f), ink = new Color(0.15f, 0.15f, 0.16f), eye = ginger, nose = rhub, striped = true };
                case SwingCat.Coat.Black:
                    return new Fur { fur = new Color(0.045f, 0.045f, 0.05f), back = new Color(0.035f, 0.035f, 0.04f), pale = new Color(0.075f, 0.07f, 0.075f), ink = new Color(0.02f, 0.02f, 0.02f), eye = new Color(0.84f, 0.72f, 0.12f), nose = new Color(0.07f, 0.06f, 0.06f) };
                case SwingCat.Coat.White:
                    return new Fur { fur = new Color(0.94f, 0.93f, 0.91f), back = new Color(0.90f, 0.89f, 0.87f), pale = new Color(0.97f, 0.96f, 0.95f), ink = new Color(0.78f, 0.68f, 0.68f), eye = blue, nose = new Color(0.92f, 0.60f, 0.60f) };
                case SwingCat.Coat.Calico:
                    return new Fur { fur = new Color(0.93f, 0.91f, 0.87f), back = new Color(0.84f, 0.46f, 0.17f), pale = new Color(0.97f, 0.96f, 0.94f), ink = new Color(0.12f, 0.10f, 0.09f), eye = amber, nose = rose };
                case SwingCat.Coat.Tuxedo:
                    return new Fur { fur = new Color(0.05f, 0.05f, 0.055f), back = new Color(0.04f, 0.04f, 0.045f), pale = new Color(0.94f, 0.94f, 0.93f), ink = new Color(0.02f, 0.02f, 0.02f), eye = ginger, nose = new Color(0.74f, 0.45f, 0.45f) };
                case SwingCat.Coat.Siamese:
                    return new Fur { fur = new Color(0.92f, 0.85f, 0.73f), back = new Color(0.78f, 0.68f, 0.53f), pale = new Color(0.96f, 0.92f, 0.85f), ink = new Color(0.26f, 0.17f, 0.12f), eye = blue, nose = new Color(0.30f, 0.21f, 0.19f) };
                case SwingCat.Coat.BrownTabby:
                    return new Fur { fur = new Color(0.47f, 0.35f, 0.23f), back = new Color(0.36f, 0.26f, 0.16f), pale = new Color(0.80f, 0.70f, 0.55f), ink = new Color(0.10f, 0.07f, 0.04f), eye = ginger, nose = rhub, striped = true };
                case SwingCat.Coat.Cream:
                    return new Fur { fur = new Color(0.95f, 0.83f, 0.63f), back = new Color(0.90f, 0.76f, 0.55f), pale = new Color(0.99f, 0.94f, 0.84f), ink = new Color(0.78f, 0.60f, 0.40f), eye = amber, nose = rose, striped = true };
                case SwingCat.Coat.GingerWhite:
                    return new Fur { fur = gr, back = gb, pale = new Color(0.97f, 0.95f, 0.92f), ink = gi, eye = amber, nose = rose, striped = true };
                case SwingCat.Coat.Grey:
                    return new Fur { fur = new Color(0.40f, 0.42f, 0.45f), back = new Color(0.34f, 0.36f, 0.39f), pale = new Color(0.56f, 0.58f, 0.61f), ink = new Color(0.21f, 0.22f, 0.25f), eye = amber, nose = new Color(0.40f, 0.37f, 0.41f) };
                case SwingCat.Coat.Tortie:
                    return new Fur { fur = new Color(0.09f, 0.07f, 0.06f), back = new Color(0.55f, 0.28f, 0.10f), pale = new Color(0.50f, 0.30f, 0.16f), ink = new Color(0.04f, 0.03f, 0.03f), eye = amber, nose = new Color(0.16f, 0.10f, 0.10f) };
                default:
                    return new Fur { fur = gr, back = gb, pale = new Color(0.97f, 0.96f, 0.93f), ink = gi, eye = amber, nose = rose, striped = true };
            }
        }

        /// <summary>
        /// Gives only the main fur colour of a coat, without the scruffy tint CoatOf applies.
        /// </summary>
        public static Color FurColour(SwingCat.Coat c) => FurOf(c).fur;

        private readonly Dictionary<Color, Material> _mats = new();
        private readonly Dictionary<int, Material[]> _coats = new(8);
        private Material[] CoatOf(SwingCat k)
        {
            // Two keys per coat: the coat's enum value doubled, plus one when scruffy, so coat 3
            // gives 6 clean and 7 scruffy.
            int key = (int)k.coat * 2 + (k.scruffy ? 1 : 0);
            // A null entry is rebuilt rather than returned.
            if (_coats.TryGetValue(key, out var coat) && coat != null) return coat;
            var f = FurOf(k.coat);
            if (k.scruffy)
            {
                // Dirty white is not a darker white. Pull every tone toward grimy, keeping the fur's shape.
                var grime = new Color(0.24f, 0.21f, 0.18f);
                f.fur = Color.Lerp(f.fur, grime, 0.16f);
                f.back = Color.Lerp(f.back, grime, 0.22f);
                f.pale = Color.Lerp(f.pale, grime, 0.30f);
            }
            // The name passed is the coat's enum name, with " scruffy" appended for grimy cats.
            coat = SwingBigCatBody.HouseCoat(k.coat + (k.scruffy ? " scruffy" : ""),
                f.fur, f.back, f.pale, f.ink, f.eye, f.nose, f.striped);
            _coats[key] = coat;
            return coat;
        }

        public Material Mat(Color c, float gloss = 0.14f, float glow = 0f, float metal = 0f)
        {
            // Gloss, glow and metal are folded into the key colour's alpha, so the bell's gloss
            // 0.75 and metal 0.9 give alpha 90.75; the colour's own alpha is not part of the key.
            var key = new Color(c.r, c.g, c.b, gloss + glow * 10f + metal * 100f);
            // A cached material that has been destroyed is replaced by a new one under the same
            // key.
            if (_mats.TryGetValue(key, out var m) && m != null) return m;
            // Instancing is enabled so renderers sharing this material can be drawn in instanced
            // batches.
            m = new Material(Shader.Find("Standard")) { name = "Cat fur", color = c, enableInstancing = true };
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Glossiness", gloss);
            // Emission is switched on only for positive glow, with the emission colour scaled by
            // glow.
            if (glow > 0f) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * glow); }
            _mats[key] = m;
            return m;
        }

        /// <summary>
        /// Creates a child mesh object with the given shared mesh and material; small renderers go
        /// into k.small and shadow casters into k.casters.
        /// </summary>
        private Transform Bit(SwingCat k, Transform parent, string name, Mesh mesh, Material m, bool shadow, bool small = false)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            // Passing false keeps the new object's local position, rotation and scale instead of
            // preserving its world placement.
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = m; mr.shadowCastingMode = shadow ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            Renderers++;
            if (small) k.small.Add(mr);
            if (shadow) k.casters.Add(mr);
            return go.transform;
        }

        private static Transform Mark(Transform parent, string name)
        {
            var t = new GameObject(name).transform; t.SetParent(parent, false); return t;
        }

        /// <summary>
        /// Fills the cat's transform fields before creating its skin; ears and eyes hang from the
        /// head, all other marks from the root. The loops write four leg and six tail entries, so
        /// k.legs and k.tail must have at least that many slots.
        /// </summary>
        public void Build(SwingCat k, Transform parent)
        {
            var root = new GameObject("A cat (" + k.coat + ")").transform;
            root.SetParent(parent, false);
            k.root = root;
            k.hips = Mark(root, "Cat hips");
            k.ribs = Mark(root, "Cat ribs");
            k.chest = Mark(root, "Cat shoulders");
            k.head = Mark(root, "Cat head");
            k.earL = Mark(k.head, "Cat ear"); k.earR = Mark(k.head, "Cat ear");
            k.eyeL = Mark(k.head, "Cat eye"); k.eyeR = Mark(k.head, "Cat eye");
            for (int i = 0; i < 4; i++) k.legs[i] = Mark(root, "Cat leg");
            for (int i = 0; i < 6; i++) k.tail[i] = Mark(root, "Cat tail");
            k.back1 = Mark(root, "Cat back");
            k.back2 = Mark(root, "Cat back");
            k.neck = Mark(root, "Cat neck");
            // The skin is created at 1.15 times the cat's size.
            k.skin = new SwingBigCatBody(root, SwingBigCat.Kind.House, k.size * 1.15f);
            k.skin.Dress(CoatOf(k));
            // The skin renderer is counted and added as a shadow caster only when the body has
            // one.
            var sr = k.skin.Renderer; if (sr != null) { k.casters.Add(sr); Renderers++; }
            if (k.collar)
            {
                // Red, blue or green, picked by the cat's id.
                var collarCols = new[] { new Color(0.85f, 0.12f, 0.16f), new Color(0.20f, 0.35f, 0.85f), new Color(0.20f, 0.65f, 0.30f) };
                // The collar colour index is the cat's id modulo 3. Collar and bell cast no shadow
                // and are registered as small renderers.
                k.collarT = Bit(k, root, "Cat collar", SwingPrimitives.Cylinder, Mat(collarCols[k.id % 3], 0.40f), false, true);
                k.bell = Bit(k, root, "Cat bell", SwingPrimitives.Sphere, Mat(new Color(0.90f, 0.72f, 0.25f), 0.75f, 0f, 0.9f), false, true);
            }
        }
    }
}
