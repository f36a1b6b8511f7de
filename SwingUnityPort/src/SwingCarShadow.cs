/*
 * Builds one shared material with a generated, feathered, rounded-rectangle alpha texture, and
 * uses it on a flat quad parented under each car. Attach creates the pad at rest under the root.
 * Hug moves it to the street height under the car in world space, hides it over open water away
 * from bridges, and fades it as the car rises. Settle returns it to rest. Fade changes go through
 * a shared property block and are reported to the replay when they change enough.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The soft contact shadow pad under a car: a quad named ContactShadow with a generated feathered texture.
    /// </summary>
    public static class SwingCarShadow
    {
        private const float U = 6.76f;

        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        // The fade last noted to the replay, by renderer instance id.
        private static readonly System.Collections.Generic.Dictionary<int, float> _noted
            = new System.Collections.Generic.Dictionary<int, float>(32);
        public const string Name = "ContactShadow";

        /// <summary>
        /// Reference car size the texture is drawn for. PadW and PadL widen the pad beyond it, so
        /// the feathered edge falls outside the car's outline.
        /// </summary>
        private const float RefW = 15.4f, RefL = 38f;
        private const float PadW = 1.45f, PadL = 1.18f;
        /// <summary>
        /// The alpha band in signed distance: full 2.6 inside the rounded edge, zero 3.2 outside
        /// it.
        /// </summary>
        private const float FadeIn = -2.6f, FadeOut = 3.2f;
        private const float Corner = 3.2f;
        /// <summary>
        /// Height above the root for the pad. Hug also uses it as the fade below which the pad is
        /// hidden.
        /// </summary>
        private const float Lift = 0.01f;
        private const float GoneAt = 7f;

        private static Material _mat;
        private static Texture2D _tex;
        private static bool _missing;
        private static MaterialPropertyBlock _mpb;

        private static Material Mat
        {
            get
            {
                // The material is built once. After a failed shader lookup, _missing stops further
                // Find calls and warnings.
                if (_mat) return _mat;
                if (_missing) return null;
                Shader sh = Shader.Find("Swing/ContactShadow");
                if (sh == null || !sh.isSupported)
                {
                    _missing = true;
                    Debug.LogWarning("[SWING] Swing/ContactShadow not found or unsupported — cars will have no contact shadow.");
                    return null;
                }
                if (!_tex) _tex = ShapeTexture();
                _mat = new Material(sh) { name = "CarContactShadow" };
                _mat.SetTexture("_MainTex", _tex);
                return _mat;
            }
        }

        /// <summary>
        /// Signed distance to a rectangle with half sizes hx and hz and corner radius r. At the
        /// centre of a box with half sizes 7.7 and 19 and radius 3.2, ax is -4.5 and az is -15.8,
        /// giving -7.7, the distance to the nearer side.
        /// </summary>
        private static float RoundedRect(float x, float z, float hx, float hz, float r) // signed; <0 inside
        {
            float ax = Mathf.Abs(x) - (hx - r), az = Mathf.Abs(z) - (hz - r);
            float qx = Mathf.Max(ax, 0f), qz = Mathf.Max(az, 0f);
            return Mathf.Sqrt(qx * qx + qz * qz) + Mathf.Min(Mathf.Max(ax, az), 0f) - r;
        }

        private static Texture2D ShapeTexture()
        {
            const int w = 64, h = 128;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, true)
            {
                name = "CarContactShadow",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 2
            };
            var px = new Color32[w * h];
            float srcW = RefW * PadW, srcL = RefL * PadL;
            for (int row = 0; row < h; row++)
                for (int col = 0; col < w; col++)
                {
                    // Texel centres are spread across the padded span, 15.4 × 1.45 = 22.33 wide,
                    // not just the car's width.
                    float x = ((col + 0.5f) / w - 0.5f) * srcW;
                    float z = ((row + 0.5f) / h - 0.5f) * srcL;
                    float d = RoundedRect(x, z, RefW / 2f, RefL / 2f, Corner);
                    // outside runs from 0 to 1 across the band, and inverted smoothstep turns it
                    // into alpha. At d = 0.3, outside is 0.5 and alpha is 0.5.
                    float outside = Mathf.Clamp01((d - FadeIn) / (FadeOut - FadeIn));
                    float a = 1f - outside * outside * (3f - 2f * outside);
                    if (col == 0 || row == 0 || col == w - 1 || row == h - 1) a = 0f;  // no clamp smear across the map
                    px[row * w + col] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            t.SetPixels32(px);
            // Mipmaps are built and the CPU copy is released after upload.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return t;
        }

        /// <summary>Hangs a shadow pad on a car's root, sized from the car's width and length in source units.</summary>
        public static MeshRenderer Attach(Transform root, float wSource, float lSource)
        {
            var m = Mat;
            if (m == null || root == null) return null;
            // Non-positive sizes fall back to fixed default dimensions.
            if (wSource <= 0f) wSource = 8f * 2.24f;
            if (lSource <= 0f) lSource = 19.5f * 2.24f;

            var go = new GameObject(Name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(root, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Quad;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            r.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            go.transform.localRotation = Rest;
            go.transform.localPosition = new Vector3(0f, Lift, 0f);
            // The quad's scale matches the texture's padded span: source size times padding,
            // divided by U.
            go.transform.localScale = new Vector3(wSource * PadW / U, lSource * PadL / U, 1f);
            return r;
        }

        static Quaternion Rest => Quaternion.Euler(90f, 0f, 0f);

        /// <summary>Whether a renderer is one of the shadow pads.</summary>
        public static bool Is(Renderer r) => r != null && _mat != null && r.sharedMaterial == _mat;

        /// <summary>Puts the pad back to its resting place under the car, fully shown.</summary>
        public static void Settle(SwingTraffic.Car car)
        {
            var pad = car?.shadow;
            if (pad == null) return;
            var t = pad.transform;
            t.localRotation = Rest;
            t.localPosition = new Vector3(0f, Lift, 0f);
            Faded(pad, 1f);
            if (!pad.enabled) pad.enabled = true;
        }

        /// <summary>Sets the pad's fade, noting the change to the replay while it records.</summary>
        private static void Faded(Renderer r, float fade)
        {
            int id = r.GetInstanceID();
            // Notes only while recording. A renderer never noted is noted only when its fade drops
            // below 1. After that, a change is noted when the fade moves more than 0.02 from the
            // last noted value, or crosses the fully-shown boundary.
            bool note = SwingReplay.Recording
                        && (!_noted.TryGetValue(id, out float was)
                            ? fade < 1f
                            : (Mathf.Abs(was - fade) > 0.02f || ((fade >= 1f) != (was >= 1f))));
            if (note)
            {
                SwingReplay.NoteBlock(r, true);
                _noted[id] = fade;
            }
            // A full fade clears the property block, so the material's own value applies.
            if (fade >= 1f) r.SetPropertyBlock(null);
            else
            {
                if (_mpb == null) _mpb = new MaterialPropertyBlock();
                _mpb.SetFloat(FadeId, fade);
                r.SetPropertyBlock(_mpb);
            }
            if (note) SwingReplay.NoteBlock(r, false);
        }

        /// <summary>Places the pad on the street surface under the car, turned with the car's heading, and fades
        /// it out as the car rises above the ground. Hidden over water away from bridges.</summary>
        public static void Hug(SwingTraffic.Car car, Vector3 posSource)
        {
            var pad = car != null ? car.shadow : null;
            if (pad == null || car.root == null) return;
            if (!SwingOcean.IsLand(posSource.x, posSource.z)
                && !SwingDam.OnBridge(posSource.x, posSource.z))
            {
                if (pad.enabled) pad.enabled = false; return;
            }
            float floor = SwingCityBoxes.StreetSurfaceHeightAt(posSource.x, posSource.z);
            // The fade begins 0.5 above the street and reaches zero 7 above it. At 3.75 above,
            // depth is 0.5 and the fade is 0.5.
            float depth = Mathf.Clamp01((posSource.y - floor - 0.5f) / 6.5f);
            float fade = 1f - depth * depth * (3f - 2f * depth);   // smoothstep
            bool shown = fade > Lift;
            if (pad.enabled != shown) pad.enabled = shown;
            if (!shown) return;
            // Positioned in source units just above the street, then divided by U. It follows only
            // the car's yaw, so it stays flat when the car tilts.
            pad.transform.SetPositionAndRotation(new Vector3(posSource.x, floor + 0.0676f, posSource.z) / U,
                                                 Quaternion.Euler(90f, car.root.eulerAngles.y, 0f));
            // Near-full fades snap to 1 so the property block is cleared.
            Faded(pad, fade > 0.995f ? 1f : fade);
        }
    }
}
