/*
 * Fades a body by giving it private, see-through copies of its materials. The first Apply for a
 * root runs Capture, which copies every material slot and switches each copy to fade blending.
 * Capture also records the base colours and puts the copies on the renderers. Later Apply calls
 * only rescale alpha and emission from those recorded bases. Entries live in a static map keyed by
 * root until Release puts the shared materials back and destroys the copies. IsFading and AlphaOf
 * read that map.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// See-through materials for a fading body. Every material on the root and under it gets a private
    /// copy the first time the root is faded, and that copy is what is faded, so bodies that share
    /// materials never fade together.
    /// </summary>
    public static class SwingCorpseFade
    {
        /// <summary>
        /// One entry per faded root; presence here is what IsFading reports, and Release is the
        /// only place an entry is removed.
        /// </summary>
        private static readonly Dictionary<Transform, Entry> _live = new Dictionary<Transform, Entry>(16);
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int ModeId = Shader.PropertyToID("_Mode");
        private static readonly int SrcBlendId = Shader.PropertyToID("_SrcBlend");
        private static readonly int DstBlendId = Shader.PropertyToID("_DstBlend");
        private static readonly int ZWriteId = Shader.PropertyToID("_ZWrite");

        /// <summary>
        /// Parallel jagged arrays indexed [renderer][material slot]; every inner array for renderer
        /// i has that renderer's slot count.
        /// </summary>
        private sealed class Entry
        {
            public Renderer[] rends;
            public Material[][] shared;
            public Material[][] inst;
            /// <summary>
            /// Colours are read once at capture, so each Apply scales from the original rather than
            /// from the last faded value.
            /// </summary>
            public Color[][] baseColor;
            public Color[][] baseEmission;
            public bool[][] hasEmission;
            /// <summary>
            /// Last clamped alpha passed to Apply; AlphaOf reads it.
            /// </summary>
            public float alpha = 1f;
        }

        public static void Apply(Transform root, float alpha)
        {
            if (root == null)
            {
                return;
            }
            // Out-of-range input is pinned: 1.7 becomes 1 and -0.2 becomes 0.
            alpha = Mathf.Clamp01(alpha);
            SwingReplay.NoteFade(root, alpha);
            if (!_live.TryGetValue(root, out Entry e))
            {
                e = Capture(root);
                // Capture returns null only when the root has no renderers, and then nothing is
                // stored, so the next Apply tries to capture again.
                if (e == null)
                {
                    return;
                }
                _live[root] = e;
            }
            e.alpha = alpha;
            for (int i = 0; i < e.rends.Length; i++)
            {
                if (e.rends[i] == null)
                {
                    continue;
                }
                Material[] ms = e.inst[i];
                for (int j = 0; j < ms.Length; j++)
                {
                    Material m = ms[j];
                    if (m == null)
                    {
                        continue;
                    }
                    Color baseC = e.baseColor[i][j];
                    // Only the alpha channel is scaled. A base alpha of 0.8 at alpha 0.5 gives
                    // 0.4, and repeating Apply(0.5) stays at 0.4 instead of compounding.
                    baseC.a *= alpha;
                    m.SetColor(ColorId, baseC);
                    if (e.hasEmission[i][j])
                    {
                        // Emission is multiplied as a whole colour, so it dims toward black as the
                        // body fades.
                        m.SetColor(EmissionId, e.baseEmission[i][j] * alpha);
                    }
                }
            }
        }

        /// <summary>Restores the shared materials and destroys the private copies.</summary>
        public static void Release(Transform root)
        {
            if (root == null || !_live.TryGetValue(root, out Entry e))
            {
                return;
            }
            // Removing the entry first means a later Apply on the same root captures fresh copies
            // of whatever materials it then has.
            _live.Remove(root);
            for (int i = 0; i < e.rends.Length; i++)
            {
                if (e.rends[i] != null)
                {
                    // Puts back the array that was read before the copies were swapped in; a
                    // renderer destroyed in the meantime is skipped, but its copies are still
                    // destroyed below.
                    e.rends[i].sharedMaterials = e.shared[i];
                }
                Material[] ms = e.inst[i];
                for (int j = 0; j < ms.Length; j++)
                {
                    if (ms[j] != null)
                    {
                        Object.Destroy(ms[j]);
                    }
                }
            }
        }

        public static bool IsFading(Transform root)
        {
            return root != null && _live.ContainsKey(root);
        }

        /// <summary>
        /// Roots that are not fading report 1, the same as fully opaque.
        /// </summary>
        public static float AlphaOf(Transform root)
        {
            return root != null && _live.TryGetValue(root, out Entry e) ? e.alpha : 1f;
        }

        private static Entry Capture(Transform root)
        {
            // The argument true takes in inactive renderers too, so hidden parts fade with the
            // rest; renderers added under the root after capture are not covered.
            Renderer[] rends = root.GetComponentsInChildren<Renderer>(true);
            if (rends == null || rends.Length == 0)
            {
                return null;
            }
            Entry e = new Entry
            {
                rends = rends,
                shared = new Material[rends.Length][],
                inst = new Material[rends.Length][],
                baseColor = new Color[rends.Length][],
                baseEmission = new Color[rends.Length][],
                hasEmission = new bool[rends.Length][],
            };
            for (int i = 0; i < rends.Length; i++)
            {
                Material[] ms = rends[i].sharedMaterials;
                e.shared[i] = ms;
                e.inst[i] = new Material[ms.Length];
                e.baseColor[i] = new Color[ms.Length];
                e.baseEmission[i] = new Color[ms.Length];
                e.hasEmission[i] = new bool[ms.Length];
                for (int j = 0; j < ms.Length; j++)
                {
                    // Empty slots stay null in inst and keep default colours; Apply and Release
                    // both skip them.
                    if (ms[j] == null)
                    {
                        continue;
                    }
                    // Fading ms[j] in place would fade every other body that shares it, so the slot
                    // gets its own copy and the shared one is put back untouched by Release.
                    Material m = new Material(ms[j])
                    {
                        name = ms[j].name + "_Fade",
                    };
                    MakeFadeable(m);
                    e.inst[i][j] = m;
                    // Materials without a _Color property fade from white and those without
                    // emission from black.
                    e.baseColor[i][j] = m.HasProperty(ColorId) ? m.GetColor(ColorId) : Color.white;
                    e.hasEmission[i][j] = m.HasProperty(EmissionId);
                    e.baseEmission[i][j] = e.hasEmission[i][j] ? m.GetColor(EmissionId) : Color.black;
                }
                // The swap happens once per renderer, after all its slots are copied, so slot
                // order and count are kept.
                rends[i].sharedMaterials = e.inst[i];
            }
            return e;
        }

        /// <summary>Switches a Standard-shader material to fade mode: source-alpha blending, no depth
        /// writes, transparent queue.</summary>
        private static void MakeFadeable(Material m)
        {
            if (m.HasProperty(ModeId))
            {
                // The literal 2 is the Standard shader's fade mode value, paired with the blend,
                // depth and keyword settings below.
                m.SetFloat(ModeId, 2f);
            }
            if (m.HasProperty(SrcBlendId))
            {
                m.SetInt(SrcBlendId, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }
            if (m.HasProperty(DstBlendId))
            {
                m.SetInt(DstBlendId, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            }
            if (m.HasProperty(ZWriteId))
            {
                m.SetInt(ZWriteId, 0);
            }
            // The keywords must match the blend state: alpha blending on, with alpha testing and
            // premultiplied blending off.
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.renderQueue = 3000;
        }
    }
}
