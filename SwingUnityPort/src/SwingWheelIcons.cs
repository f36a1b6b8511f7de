using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The small square markings on the gun wheel and the ability wheel.
    ///
    /// Weapons are rendered once off-screen from their props into a 2:1 picture, and a white
    /// silhouette is cut from that picture on demand. Ability and form glyphs are signed
    /// distance shapes painted into a 128 px square with a soft drop shadow, cached by name.
    /// </summary>
    public static class SwingWheelIcons
    {
        const int IconLayer = 31;
        const int GunW = 512, GunH = 256;
        // Side of an ability glyph, in pixels.
        const int Icon = 128;
        const int GunCount = 5;
        static Texture2D[] _guns;
        static Texture2D[] _marks;                       // the weapons' silhouettes, made on first use
        static int _noPic;                               // weapons already reported as having no picture

        /// <summary>A weapon's item as a picture.</summary>
        public static Texture2D Gun(int weapon)
        {
            if (_guns == null || weapon < 0 || weapon >= _guns.Length) return null;
            return _guns[weapon];
        }

        /// <summary>
        /// A weapon's item as a white silhouette.
        ///
        /// The shape is read from the picture's alpha when that alpha varies enough to carry
        /// it, and otherwise from the brightest channel of each pixel against the black
        /// background.
        /// </summary>
        public static Texture2D GunMark(int weapon)
        {
            var src = Gun(weapon);
            if (src == null)
            {
                // No picture to cut a mark out of. Say so once per weapon.
                if (_guns != null && (_noPic & (1 << weapon)) == 0)
                {
                    _noPic |= 1 << weapon;
                    Debug.Log("[SWING] gun wheel icon " + weapon + ": no picture was taken");
                }
                return null;
            }
            // The picture must still be readable here; WarmGuns applies it with
            // makeNoLongerReadable false, so GetPixels32 can read it.
            if (_marks == null) _marks = new Texture2D[_guns.Length];
            if (_marks[weapon] != null) return _marks[weapon];

            var px = src.GetPixels32();
            // Does this picture carry its shape in its alpha? It does when its alpha spans more
            // than 64 levels.
            byte lo = 255, hi = 0;
            for (var i = 0; i < px.Length; i++) { var a = px[i].a; if (a < lo) lo = a; if (a > hi) hi = a; }
            // A picture whose alpha is nearly flat carries no shape there. For example, if every
            // pixel had alpha 255, the range would be 0 and the shape would come from colour
            // instead.
            var fromAlpha = hi - lo > 64;

            for (var i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // On the colour path, any channel of 11 or more gives full opacity (11 * 24 = 264,
                // clamped to 255), and a channel of 5 gives 120. Faint edges and dark metal
                // therefore still count as part of the shape.
                var alpha = fromAlpha
                    ? (int)c.a
                    : Mathf.Min(255, Mathf.Max(c.r, Mathf.Max(c.g, c.b)) * 24);
                // Only alpha carries the mark. RGB is white so a tint set at draw time shows
                // unchanged.
                px[i] = new Color32(255, 255, 255, (byte)alpha);
            }
            Debug.Log("[SWING] gun wheel icon " + weapon + ": its shape from its "
                + (fromAlpha ? "alpha" : "colour") + " (alpha " + lo + ".." + hi + ")");

            var m = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
            };
            m.SetPixels32(px);
            // Builds mipmaps for the trilinear filter, then releases the CPU copy. After this the
            // mark cannot be read back with GetPixels.
            m.Apply(true, true);
            return _marks[weapon] = m;
        }

        /// <summary>Render the weapons. Once: a gun does not change between settings.</summary>
        public static void WarmGuns()
        {
            // _guns is assigned before anything is rendered. A second call returns at once, even
            // if an earlier call threw partway, and it keeps whatever slots were filled.
            if (_guns != null) return;
            _guns = new Texture2D[GunCount];

            const int W = GunW, H = GunH;                           // 2:1

            var stage = new GameObject("GunIconStage") { hideFlags = HideFlags.HideAndDontSave };
            // Placed far from the level, and combined with the layer-only culling mask, so level
            // geometry stays out of the picture.
            stage.transform.position = new Vector3(0f, -4000f, 0f);          // away from the level

            var camGo = new GameObject("GunIconCamera") { hideFlags = HideFlags.HideAndDontSave };
            var cam = camGo.AddComponent<Camera>();
            // Disabled so the camera renders only on the explicit Render call below, not every
            // frame.
            cam.enabled = false;
            cam.orthographic = true;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // The clear colour has zero alpha, so empty background reads as alpha 0. GunMark
            // relies on this to find the shape in alpha.
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
            // Both the camera and the lights see only IconLayer, so only the props moved onto that
            // layer are drawn or lit.
            cam.cullingMask = 1 << IconLayer;
            cam.renderingPath = RenderingPath.Forward;
            cam.allowHDR = false;
            cam.allowMSAA = true;
            cam.nearClipPlane = 0.05f;
            // The camera sits 10 units from the bounds centre. Anything more than about 20 units
            // behind that centre falls past the far plane.
            cam.farClipPlane = 30f;
            // Multisampled as far as the device allows, up to 8x.
            var desc = new RenderTextureDescriptor(W, H, RenderTextureFormat.ARGB32, 24) { msaaSamples = 8 };
            // Returns the highest sample count the device supports for this descriptor. The clamp
            // keeps antiAliasing within 1..8.
            var fsaa = SystemInfo.GetRenderTextureSupportedMSAASampleCount(desc);
            var rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32) { antiAliasing = Mathf.Clamp(fsaa, 1, 8) };
            cam.targetTexture = rt;

            // Three directional lights, seen only by the icon layer.
            MakeLight(stage.transform, Quaternion.Euler(30f, -60f, 0f), 1.15f, new Color(1.0f, 0.97f, 0.92f));
            MakeLight(stage.transform, Quaternion.Euler(10f, 120f, 0f), 0.55f, new Color(0.80f, 0.87f, 1.0f));
            MakeLight(stage.transform, Quaternion.Euler(-20f, 180f, 0f), 0.35f, Color.white);

            // The finally block tears down the stage, camera and render texture even if a prop
            // factory throws.
            try
            {
            for (var k = 0; k < GunCount; k++)
            {
                var holder = new GameObject("gun").transform;
                holder.SetParent(stage.transform, false);
                SwingGunProp gun;
                switch (k)
                {
                    case 0: gun = SwingGunProp.Rifle(holder); break;
                    case 1: gun = SwingGunProp.Shotgun(holder); break;
                    case 2: gun = SwingGunProp.Sniper(holder); break;
                    case 3: gun = SwingGunProp.Pistol(holder); break;
                    // Index 4 and any index past it build the dart pistol.
                    default: gun = SwingGunProp.DartPistol(holder, true); break;
                }
                // A prop that failed to build leaves its slot null. Gun then returns null, and
                // GunMark logs it once.
                if (gun == null || gun.root == null) { GameObject.DestroyImmediate(holder.gameObject); continue; }

                // At rest, upright, and on the icon layer.
                gun.root.localPosition = Vector3.zero;
                gun.root.localRotation = Quaternion.identity;
                gun.root.gameObject.SetActive(true);
                // The whole hierarchy is moved, because the camera's culling mask checks each
                // renderer's own layer.
                SetLayer(holder, IconLayer);

                // Face it side on, and frame it tight.
                if (!Fit(holder, out var bounds))
                {
                    GameObject.DestroyImmediate(holder.gameObject);
                    continue;
                }
                // The camera looks along -x from the +x side, so the gun's z extent runs across
                // the picture and y runs up.
                cam.transform.rotation = Quaternion.LookRotation(Vector3.left, Vector3.up);
                cam.transform.position = bounds.center + Vector3.right * 10f;
                // Fit the height, or the length over the picture's width to height, whichever
                // needs more, with a 10% margin.
                const float slotAlongView = 2f;
                // The orthographic size is half the view height, and the picture is twice as wide
                // as it is tall. For a gun 1.2 long and 0.3 high: max(0.15, 1.2 * 0.5 / 2 = 0.3) *
                // 1.1 = 0.33. That gives a view 0.66 high and 1.32 wide.
                cam.orthographicSize = Mathf.Max(bounds.size.y * 0.5f,
                                                 bounds.size.z * 0.5f / slotAlongView) * 1.10f;
                cam.Render();
                // ReadPixels copies from the active render target, so rt is made active and the
                // previous target is restored afterwards.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(W, H, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = TextureWrapMode.Clamp,
                };
                tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
                // Kept readable, without mipmaps, so GunMark can read the pixels later.
                tex.Apply(false, false);
                RenderTexture.active = prev;
                _guns[k] = tex;

                GameObject.DestroyImmediate(holder.gameObject);
            }
            }
            finally
            {
                cam.targetTexture = null;
                GameObject.DestroyImmediate(rt);
                GameObject.DestroyImmediate(camGo);
                GameObject.DestroyImmediate(stage);
            }
        }
        /// <summary>
        /// Directional lights ignore position, so only the rotation matters. Shadows are off, since
        /// a lone prop has nothing to cast onto.
        /// </summary>
        static Light MakeLight(Transform parent, Quaternion rot, float intensity, Color c)
        {
            var go = new GameObject("GunIconLight");
            go.transform.SetParent(parent, false);
            go.transform.rotation = rot;
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            l.color = c;
            l.shadows = LightShadows.None;
            l.cullingMask = 1 << IconLayer;
            return l;
        }
        static void SetLayer(Transform t, int layer)
        {
            t.gameObject.layer = layer;
            for (var i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
        }
        static bool Fit(Transform t, out Bounds b)
        {
            b = default;
            var any = false;
            foreach (var r in t.GetComponentsInChildren<Renderer>(true))
            {
                // Hidden or inactive parts do not widen the frame.
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is ParticleSystemRenderer) continue;     // particles do not count toward the frame
                // Muzzle flashes are hidden and left out of the bounds.
                if (r.name.ToLowerInvariant().Contains("flash")) { r.enabled = false; continue; }
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            return any;
        }
        /// <summary>An ability glyph, at 128 px.</summary>
        public static Texture2D Ability(string name)
        {
            // Null and empty names return null and are never cached.
            if (string.IsNullOrEmpty(name)) return null;
            // Lookup is case-sensitive. A name missing from Shape draws the standing figure, and
            // that figure is cached under the name too.
            if (_abilities.TryGetValue(name, out var t)) return t;
            // Painted once per name and cached.
            t = Paint(name);
            _abilities[name] = t;
            return t;
        }

        // Drawn art in Resources/GiantFormIcons takes the place of the painted glyph of the
        // same name.
        static bool _formIconsLoaded;
        static readonly Dictionary<string, Texture2D> _abilities = new Dictionary<string, Texture2D>();

        /// <summary>A change-of-form glyph, by the shape's name.</summary>
        public static Texture2D FormIcon(string name)
        {
            // Loaded once. Each drawn texture is stored under its asset name and overwrites any
            // glyph already painted for that name, so drawn art wins even after Ability has run.
            if (!_formIconsLoaded)
            {
                foreach (var t in Resources.LoadAll<Texture2D>("GiantFormIcons"))
                    _abilities[t.name] = t;
                _formIconsLoaded = true;
            }
            return Ability(name);
        }

        /// <summary>
        /// Paint a glyph: white, antialiased over one pixel, over a soft dark shadow offset
        /// down and to the right.
        /// </summary>
        internal static Texture2D Paint(string name)
        {
            var px = new Color32[Icon * Icon];
            // The glyph spans 2 units over 128 px, so one pixel is 1/64 of a unit, or 0.015625.
            var pixel = 2f / Icon;                                           // one pixel in glyph space
            for (var y = 0; y < Icon; y++)
            {
                for (var x = 0; x < Icon; x++)
                {
                    // This samples pixel centres. Column 0 maps to -0.9921875 and column 127 to
                    // +0.9921875. Row 0 is the texture's bottom row, so glyph y points up.
                    var p = new Vector2((x + 0.5f) / Icon * 2f - 1f, (y + 0.5f) / Icon * 2f - 1f);
                    var d = Shape(name, p);
                    // Sampling at p + (-0.035, 0.045) moves the shape right and down. Subtracting
                    // 0.035 grows the shadow by that much on every side.
                    var sd = Shape(name, p + new Vector2(-0.035f, 0.045f)) - 0.035f;
                    // The edge ramps over one pixel: d = 0 gives 0.5, d = -0.5 px gives 1, and d =
                    // +0.5 px gives 0.
                    var fill = Mathf.Clamp01(0.5f - d / pixel);
                    // The shadow edge ramps over three pixels and peaks at 0.55 opacity.
                    var shadow = Mathf.Clamp01(0.5f - sd / (pixel * 3f)) * 0.55f;
                    // White fill is composited over the black shadow. For example, fill 0.5 and
                    // shadow 0.55 give alpha 0.5 + 0.55 * 0.5 = 0.775.
                    var alpha = fill + shadow * (1f - fill);
                    // Un-premultiplies the colour, so pixels that are only shadow are black and
                    // fill pixels stay white. For the same example, 0.5 / 0.775 gives about 0.645
                    // grey.
                    var white = alpha > 0f ? fill / alpha : 0f;
                    px[y * Icon + x] = new Color32((byte)(255f * white), (byte)(255f * white), (byte)(255f * white), (byte)(255f * alpha));
                }
            }
            var tex = new Texture2D(Icon, Icon, TextureFormat.RGBA32, true)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
            };
            tex.SetPixels32(px);
            // Mipmapped and made unreadable, like the gun marks.
            tex.Apply(true, true);
            return tex;
        }

        static readonly Vector2[] LionNose = { new Vector2(-0.12f, -0.12f), new Vector2(0.12f, -0.12f), new Vector2(0f, -0.27f) };
        static readonly Vector2[] FinPts = { new Vector2(-0.50f, -0.30f), new Vector2(0.06f, 0.82f), new Vector2(0.18f, 0.60f), new Vector2(0.24f, 0.20f), new Vector2(0.52f, -0.30f) };
        static readonly Vector2[] WolfFace = { new Vector2(-0.62f, 0.34f), new Vector2(0.62f, 0.34f), new Vector2(0.50f, -0.05f), new Vector2(0.16f, -0.72f), new Vector2(-0.16f, -0.72f), new Vector2(-0.50f, -0.05f) };
        static readonly Vector2[] WolfEarL = { new Vector2(-0.60f, 0.28f), new Vector2(-0.52f, 0.92f), new Vector2(-0.16f, 0.36f) };
        static readonly Vector2[] CrocJaw = { new Vector2(-0.88f, 0.22f), new Vector2(-0.50f, 0.24f), new Vector2(0.92f, 0.06f), new Vector2(0.92f, -0.10f), new Vector2(-0.50f, -0.24f), new Vector2(-0.88f, -0.20f) };
        static readonly Vector2[] CrocTooth = { new Vector2(-0.04f, 0.02f), new Vector2(0.04f, 0.02f), new Vector2(0f, -0.10f) };
        static readonly Vector2[] EagleWing = { new Vector2(0.06f, 0.24f), new Vector2(0.50f, 0.50f), new Vector2(0.78f, 0.44f), new Vector2(0.74f, 0.20f), new Vector2(0.06f, 0f) };
        static readonly Vector2[] EagleTail = { new Vector2(0f, -0.36f), new Vector2(0.14f, -0.36f), new Vector2(0.24f, -0.78f), new Vector2(0f, -0.84f) };
        static readonly Vector2[] CarBody = { new Vector2(-0.92f, -0.18f), new Vector2(0.93f, -0.18f), new Vector2(0.95f, -0.05f), new Vector2(0.62f, 0.09f), new Vector2(-0.90f, 0.12f) };
        static readonly Vector2[] CarCabin = { new Vector2(-0.62f, 0.08f), new Vector2(0.50f, 0.08f), new Vector2(0.10f, 0.42f), new Vector2(-0.36f, 0.42f) };
        static readonly Vector2[] CarGlass = { new Vector2(-0.48f, 0.15f), new Vector2(0.33f, 0.15f), new Vector2(0.06f, 0.34f), new Vector2(-0.32f, 0.34f) };
        static readonly Vector2[] BoltPts = { new Vector2(0.22f, 0.95f), new Vector2(-0.42f, -0.02f), new Vector2(-0.02f, -0.02f), new Vector2(-0.24f, -0.95f), new Vector2(0.44f, 0.12f), new Vector2(0.04f, 0.12f) };

        /// <summary>
        /// Signed distance to the named glyph at p, negative inside. The glyph spans [-1, 1]
        /// on both axes, origin at its centre, x to the right and y up. Unknown names draw a
        /// standing figure.
        /// </summary>
        static float Shape(string name, Vector2 p)
        {
            // Within each shape, Min of two distances joins them and Max(a, -b) cuts b out of a.
            // Several names share one shape.
            switch (name)
            {
                case "SWING": return Web(p);
                case "SPEED": return Speed(p);
                case "FLIGHT": return Wings(p);
                case "ELECTRIC": return Bolt(p);
                case "GUNNER": return Crosshair(p);
                case "FIRE": return Flame(p);
                case "LASERS": case "LASER EYES": return LaserEyes(p);
                case "CHUTE": return Chute(p);
                case "FREERUN": return Runner(p);
                case "CAR": return Car(p);
                case "CLIMB": return Climber(p);

                case "LIONS": return LionHead(p);
                case "TIGERS": return TigerHead(p);
                case "SNAKES": return Snake(p);
                case "ANIMALS": return Paw(p);

                // The giant forms, for the HUD's change-of-form marker.
                case "GIANT CAT": return LionHead(p);
                case "GIANT SNAKE": return Snake(p);
                case "MEGAS": case "GIANT SHARK": case "GIANT MEGALODON": return Fin(p);
                case "BEARS": case "GIANT BEAR": return BearHead(p);
                case "WOLVES": case "GIANT WOLF": return WolfHead(p);
                case "ELEPHANTS": case "GIANT ELEPHANT": return ElephantHead(p);
                case "MONKEYS": case "GIANT APE": return ApeHead(p);
                case "GIANT CROCODILE": return CrocHead(p);
                case "GIANT EAGLE": return Eagle(p);
                case "CHANGE FORM": return Claws(p);

                default: return Figure(p);
            }
        }

        static float Climber(Vector2 p)
        {
            // A figure climbing a wall: the wall on the right, a head, a body, and arms and legs
            // reaching to the wall.
            float wall = Mathf.Min(Seg(p, new Vector2(0.72f, -0.95f), new Vector2(0.72f, 0.95f), 0.07f),
                                   Circle(p, new Vector2(0.18f, 0.5f), 0.16f));
            var arm = new Vector2(0.14f, 0.30f);
            var hip = new Vector2(0.02f, -0.20f);
            return Mathf.Min(wall, Mathf.Min(Seg(p, arm, hip, 0.12f),
                Mathf.Min(Seg(p, arm + new Vector2(0.04f, -0.02f), new Vector2(0.40f, 0.55f), 0.06f),
                Mathf.Min(Seg(p, new Vector2(0.40f, 0.55f), new Vector2(0.62f, 0.76f), 0.06f),
                Mathf.Min(Seg(p, arm + new Vector2(0.02f, -0.06f), new Vector2(0.42f, 0.12f), 0.06f),
                Mathf.Min(Seg(p, new Vector2(0.42f, 0.12f), new Vector2(0.62f, 0.20f), 0.06f),
                Mathf.Min(Seg(p, hip, new Vector2(0.38f, -0.18f), 0.08f),
                Mathf.Min(Seg(p, new Vector2(0.38f, -0.18f), new Vector2(0.62f, -0.42f), 0.07f),
                Mathf.Min(Seg(p, hip, new Vector2(-0.12f, -0.6f), 0.08f),
                          Seg(p, new Vector2(-0.12f, -0.6f), new Vector2(0.10f, -0.9f), 0.07f))))))))));
        }

        static float LionHead(Vector2 p) {
            // A lion, face on: a round face inside a scalloped mane, with two eyes and a nose
            // cut out of it.
            var r = p.magnitude; var ang = Mathf.Atan2(p.y, p.x);
            // |sin(6 angle)| has twelve lobes, so the mane radius runs from 0.74 to 0.85 in twelve
            // scallops.
            var mane = r - (0.74f + 0.11f * Mathf.Abs(Mathf.Sin(ang * 6f)));
            var faceD = Circle(new Vector2(p.x / 0.9f, p.y + 0.04f), Vector2.zero, 0.46f);
            // The mane is cut back 0.07 from the face, which leaves a dark ring of that width
            // between them.
            var head = Mathf.Min(Mathf.Max(mane, -(faceD - 0.07f)), faceD);
            head = Mathf.Max(head, -Circle(p, new Vector2(-0.17f, 0.08f), 0.06f));   // eyes
            head = Mathf.Max(head, -Circle(p, new Vector2(0.17f, 0.08f), 0.06f));
            return Mathf.Max(head, -Polygon(p, LionNose));
        }

        static float TigerHead(Vector2 p) {
            // A tiger, head on: round ears on a round face, stripes over the brow, whisker cuts,
            // eyes and a nose.
            var face = Circle(new Vector2(p.x / 1.08f, p.y + 0.06f), Vector2.zero, 0.66f);
            var head = Mathf.Min(face, Circle(p, new Vector2(-0.52f, 0.52f), 0.20f));
            head = Mathf.Min(head, Circle(p, new Vector2(0.52f, 0.52f), 0.20f));
            head = Mathf.Max(head, -Seg(p, new Vector2(0f, 0.58f), new Vector2(0f, 0.34f), 0.045f));     // stripe

            head = Mathf.Max(head, -Seg(p, new Vector2(-0.16f, 0.55f), new Vector2(-0.10f, 0.36f), 0.04f));
            head = Mathf.Max(head, -Seg(p, new Vector2(0.16f, 0.55f), new Vector2(0.10f, 0.36f), 0.04f));
            foreach (var s in new[] { -1f, 1f })
            {
                head = Mathf.Max(head, -Seg(p, new Vector2(s * 0.72f, 0.05f), new Vector2(s * 0.44f, 0f), 0.04f));
                head = Mathf.Max(head, -Seg(p, new Vector2(s * 0.70f, -0.18f), new Vector2(s * 0.46f, -0.16f), 0.04f));
                head = Mathf.Max(head, -Circle(p, new Vector2(s * 0.22f, 0.14f), 0.065f));
            }
            head = Mathf.Max(head, -Polygon(p, LionNose));          // muzzle
            return head;
        }

        static float Snake(Vector2 p) {
            // A snake: a body along a winding path, thickening towards the head, an oval head
            // with an eye, and a forked tongue.
            var prev = SnakeAt(0f);
            float min = float.MaxValue;
            const int N = 18;
            for (var i = 1; i <= N; i++)
            {
                var t = i / (float)N;
                var pt = SnakeAt(t);
                // The body is 0.035 thick at the tail, where t = 0, and 0.12 at the head, where t
                // = 1. The square root thickens it fast near the tail.
                min = Mathf.Min(min, Seg(p, prev, pt, 0.035f + 0.085f * Mathf.Sqrt(t)));
                prev = pt;
            }
            // Head at the end of the path, stretched along x.
            var last = SnakeAt(1f) + new Vector2(0.1f, 0.06f);
            // Dividing x by 1.35 stretches the head 1.35 times along x.
            min = Mathf.Min(min, Circle(new Vector2((p.x - last.x) / 1.35f, p.y - last.y), Vector2.zero, 0.13f));
            min = Mathf.Max(min, -Circle(p, last + new Vector2(0.04f, 0.05f), 0.035f));          // eye
            // Tongue.
            var a = last + new Vector2(0.20f, 0f);
            var b = a + new Vector2(0.14f, 0f);
            min = Mathf.Min(min, Seg(p, a, b, 0.022f));
            min = Mathf.Min(min, Seg(p, b, b + new Vector2(0.08f, 0.06f), 0.02f));
            min = Mathf.Min(min, Seg(p, b, b + new Vector2(0.08f, -0.06f), 0.02f));
            return min;
        }

        static Vector2 SnakeAt(float t) {
            // A diagonal from lower left to upper right, with a sideways wave along it.
            return new Vector2(-0.7f + 1.15f * t, -0.78f + 1.35f * t
                               + 0.30f * Mathf.Sin(t * 6.2832f * 1.05f));
        }

        static float Fin(Vector2 p)
        {
            // A shark's fin, with two wavy lines of water under it.
            var d = Polygon(p, FinPts);
            for (var i = 0; i < 2; i++)
            {
                var cy = -0.42f - i * 0.30f;
                var gill = p.y - (cy + 0.07f * Mathf.Sin(p.x * 7f + i * 1.7f));
                // Each water line is a band 0.09 wide around a sine curve, clipped to |x| <= 0.88.
                d = Mathf.Min(d, Mathf.Max(Mathf.Abs(gill) - 0.045f, Mathf.Abs(p.x) - 0.88f));
            }
            return d;
        }

        /// <summary>
        /// The change-of-form glyph: three slightly bowed claw marks, thickest in the middle.
        /// </summary>
        static float Claws(Vector2 p)
        {
            var d = float.MaxValue;
            for (var i = -1; i <= 1; i++)
            {
                var a = new Vector2(-0.38f + i * 0.34f, 0.78f - Mathf.Abs(i) * 0.08f);
                var b = new Vector2(0.18f + i * 0.34f, -0.78f + Mathf.Abs(i) * 0.08f);
                const int N = 10;
                var prev = a;
                for (var k = 1; k <= N; k++)
                {
                    var t = k / (float)N;
                    // The sine bows each mark up to 0.06 to the right at its middle, and the
                    // thickness runs from 0.025 at the ends to 0.1 there.
                    var pt = Vector2.Lerp(a, b, t) + new Vector2(0.06f * Mathf.Sin(t * 3.1416f), 0f);
                    d = Mathf.Min(d, Seg(p, prev, pt, 0.025f + 0.075f * Mathf.Sin(t * 3.1416f)));
                    prev = pt;
                }
            }
            return d;
        }

        static float BearHead(Vector2 p)
        {
            // A bear: a broad round head with small round ears, hollows in the ears, a muzzle
            // ring with a round nose in it, and two eyes.
            var head = Circle(new Vector2(p.x / 1.05f, p.y + 0.02f), Vector2.zero, 0.62f);
            var ear = Mathf.Min(Circle(p, new Vector2(-0.50f, 0.50f), 0.20f),
                                Circle(p, new Vector2(0.50f, 0.50f), 0.20f));
            head = Mathf.Max(Mathf.Min(head, ear), -Circle(p, new Vector2(-0.5f, 0.5f), 0.08f));
            head = Mathf.Max(head, -Circle(p, new Vector2(0.5f, 0.5f), 0.08f));
            var muzzle = Circle(new Vector2(p.x / 1.25f, p.y + 0.24f), Vector2.zero, 0.24f);
            // abs(muzzle) - 0.03 is a ring 0.06 wide around the muzzle outline, cut out of the
            // head.
            head = Mathf.Max(head, -(Mathf.Abs(muzzle) - 0.03f));
            head = Mathf.Max(head, -Circle(new Vector2(p.x / 1.3f, p.y + 0.14f), Vector2.zero, 0.07f));
            head = Mathf.Max(head, -Circle(p, new Vector2(-0.22f, 0.14f), 0.06f));
            return Mathf.Max(head, -Circle(p, new Vector2(0.22f, 0.14f), 0.06f));
        }

        static float WolfHead(Vector2 p) {
            // A wolf, head on: a face tapering to a narrow snout, long pointed ears, the snout
            // bridge and the nose cut out.
            var face = Polygon(p, WolfFace);
            // Mirroring x makes the right ear from the left ear's points.
            var ear = Mathf.Min(Polygon(p, WolfEarL), Polygon(new Vector2(-p.x, p.y), WolfEarL));
            var d = Mathf.Min(face, ear);
            d = Mathf.Max(d, -Seg(p, new Vector2(-0.32f, 0.2f), new Vector2(-0.14f, 0.12f), 0.045f));   // snout bridge
            d = Mathf.Max(d, -Seg(p, new Vector2(0.32f, 0.2f), new Vector2(0.14f, 0.12f), 0.045f));
            d = Mathf.Max(d, -Circle(new Vector2(p.x / 1.4f, p.y + 0.62f), Vector2.zero, 0.07f));      // nose
            return d;
        }

        static float ElephantHead(Vector2 p) {
            // An elephant head facing the player: two big ears either side of a round head, two
            // eyes, a trunk hanging down, tapering and lifting at the tip, and two small tusks.
            var d = Mathf.Min(Circle(new Vector2(p.x / 0.85f, p.y - 0.22f), Vector2.zero, 0.40f),
                              Mathf.Min(Circle(new Vector2((p.x + 0.52f) / 0.8f, p.y - 0.14f), Vector2.zero, 0.36f),
                                        Circle(new Vector2((p.x - 0.52f) / 0.8f, p.y - 0.14f), Vector2.zero, 0.36f)));
            d = Mathf.Max(d, -Circle(p, new Vector2(-0.14f, 0.30f), 0.05f));
            d = Mathf.Max(d, -Circle(p, new Vector2(0.14f, 0.30f), 0.05f));

            // Trunk: from the front edge, curving down and a little out, tapering, lifting at the tip.
            const int N = 10;
            var prev = new Vector2(0f, 0.02f);
            for (var i = 1; i <= N; i++)
            {
                var t = i / (float)N;
                // x stays 0 until t = 0.7 and then curves out to 0.24 * 0.3 * 3.3, about 0.24. y
                // falls 0.86 by t = 0.85 and then rises 0.12 to the tip.
                var pt = new Vector2(0.24f * Mathf.Max(0f, t - 0.70f) / 0.30f * Mathf.Max(0f, t - 0.70f) * 3.3f,
                                     0.02f - 0.86f * Mathf.Min(t, 0.85f) / 0.85f + 0.12f * Mathf.Max(0f, t - 0.85f) / 0.15f);
                // The trunk is 0.13 thick at the head and tapers to 0.06 at the tip.
                d = Mathf.Min(d, Seg(p, prev, pt, 0.13f - 0.07f * t));
                prev = pt;
            }
            d = Mathf.Min(d, Seg(p, new Vector2(-0.18f, -0.12f), new Vector2(-0.30f, -0.42f), 0.04f));
            return Mathf.Min(d, Seg(p, new Vector2(0.18f, -0.12f), new Vector2(0.30f, -0.42f), 0.04f));
        }

        static float ApeHead(Vector2 p)
        {
            // An ape: a broad head with round ears, the face outlined as a ring, a brow line,
            // two eyes and a mouth cut out.
            return Mathf.Max(
                    Mathf.Max(
                        Mathf.Max(
                            Mathf.Max(
                                Mathf.Max(
                                Mathf.Min(Mathf.Min(Circle(new Vector2(p.x / 0.9f, p.y), Vector2.zero, 0.60f),
                                                    Circle(p, new Vector2(-0.6f, 0.04f), 0.17f)),
                                          Circle(p, new Vector2(0.6f, 0.04f), 0.17f)),
                                -(Mathf.Abs(Mathf.Min(Circle(new Vector2(p.x / 1.1f, p.y - 0.12f), Vector2.zero, 0.30f),
                                                      Circle(new Vector2(p.x / 1.2f, p.y + 0.24f), Vector2.zero, 0.28f))) - 0.03f)),
                            -Seg(p, new Vector2(-0.30f, 0.20f), new Vector2(0.30f, 0.20f), 0.035f)),
                        -Circle(p, new Vector2(-0.14f, 0.08f), 0.055f)),
                    -Circle(p, new Vector2(0.14f, 0.08f), 0.055f)),
                -Seg(p, new Vector2(-0.14f, -0.32f), new Vector2(0.14f, -0.32f), 0.03f));
        }

        static float CrocHead(Vector2 p)
        {
            // A crocodile head, snout to the right: a long flat jaw with an eye bump on top, the
            // mouth line cut along it and a row of teeth hanging from it.
            var jaw = Polygon(p, CrocJaw);
            jaw = Mathf.Min(jaw, Circle(p, new Vector2(-0.32f, 0.20f), 0.13f));        // eye bump, on the top
            jaw = Mathf.Max(jaw, -Circle(p, new Vector2(-0.30f, 0.22f), 0.045f));
            jaw = Mathf.Max(jaw, -Seg(p, new Vector2(-0.50f, -0.02f), new Vector2(0.86f, -0.02f), 0.025f));
            for (var i = 0; i < 6; i++)
                jaw = Mathf.Min(jaw, Polygon(p - new Vector2(-0.36f + i * 0.22f, -0.02f), CrocTooth));
            return jaw;
        }
        static float Eagle(Vector2 p)
        {
            // An eagle from above, head towards the top: a body, a head, two wings with three
            // feather tips each, and a tail, mirrored about x = 0.
            var d = Seg(new Vector2(Mathf.Abs(p.x), p.y), new Vector2(0f, 0.36f), new Vector2(0f, -0.42f), 0.11f);
            d = Mathf.Min(d, Circle(p, new Vector2(0f, 0.48f), 0.12f));
            d = Mathf.Min(d, Polygon(new Vector2(Mathf.Abs(p.x), p.y), EagleWing));
            for (var i = 0; i < 3; i++)   // feathers, along the tips
                d = Mathf.Min(d, Seg(new Vector2(Mathf.Abs(p.x), p.y),
                                     new Vector2(0.62f + i * 0.10f, 0.42f - i * 0.12f),
                                     new Vector2(0.86f + i * 0.04f, 0.50f - i * 0.18f), 0.035f));
            d = Mathf.Min(d, Polygon(new Vector2(Mathf.Abs(p.x), p.y), EagleTail));
            return d;
        }

        static float Paw(Vector2 p)
        {
            // A paw print: a wide pad under four toe-pads in an arc.
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                       Circle(new Vector2(p.x / 1.25f, p.y + 0.32f), Vector2.zero, 0.36f),            // pad
                       Circle(new Vector2((p.x + 0.56f) / 0.85f, p.y - 0.12f), Vector2.zero, 0.16f)), // outer toe
                       Circle(new Vector2((p.x + 0.20f) / 0.85f, p.y - 0.40f), Vector2.zero, 0.17f)), // inner toe
                       Circle(new Vector2((p.x - 0.20f) / 0.85f, p.y - 0.40f), Vector2.zero, 0.17f)), // inner toe
                       Circle(new Vector2((p.x - 0.56f) / 0.85f, p.y - 0.12f), Vector2.zero, 0.16f)); // outer toe
        }

        // ------------------------------------------------------- primitives

        static float Seg(Vector2 p, Vector2 a, Vector2 b, float r)
        {
            var pa = p - a; var ba = b - a;
            // The Max guards a segment whose two ends coincide. In that case, h is 0 and the
            // result is the distance to a circle around a.
            var h = Mathf.Clamp01(Vector2.Dot(pa, ba) / Mathf.Max(1e-6f, Vector2.Dot(ba, ba)));
            return (pa - ba * h).magnitude - r;
        }
        static float Circle(Vector2 p, Vector2 c, float r) { return (p - c).magnitude - r; }
        static float Figure(Vector2 p)
        {
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                   Circle(p, new Vector2(0, 0.6f), 0.17f),                         // head
                   Seg(p, new Vector2(0, 0.30f), new Vector2(0, -0.12f), 0.17f)),  // torso
                   Seg(p, new Vector2(-0.20f, 0.28f), new Vector2(-0.33f, -0.18f), 0.065f)),
                   Seg(p, new Vector2(0.20f, 0.28f), new Vector2(0.33f, -0.18f), 0.065f)),
                   Seg(p, new Vector2(-0.09f, -0.2f), new Vector2(-0.14f, -0.82f), 0.075f)),
                   Seg(p, new Vector2(0.09f, -0.2f), new Vector2(0.14f, -0.82f), 0.075f));
        }
        static float Chute(Vector2 p)
        {
            // A parachute: a half-ellipse canopy with three scallops cut into its hem, four
            // lines running down to a small figure under it.
            var dome = Mathf.Max(new Vector2(p.x / 0.920f, (p.y - 0.120f) / 0.760f).magnitude - 1f,
                                 0.12f - p.y) * 0.760f;
            foreach (var gx in new[] { -0.610f, 0.000f, 0.610f })
                dome = Mathf.Max(dome, -Circle(p, new Vector2(gx, 0.02f), 0.26f));

            var apex = new Vector2(0f, -0.72f);
            var d = Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(dome,
                     Seg(p, new Vector2(-0.87f, 0.14f), apex, 0.05f)),
                     Seg(p, new Vector2(-0.30f, 0.12f), apex, 0.05f)),
                     Seg(p, new Vector2(0.30f, 0.12f), apex, 0.05f)),
                     Seg(p, new Vector2(0.87f, 0.14f), apex, 0.05f)),
                     Seg(p, apex + new Vector2(0f, 0.02f), apex + new Vector2(0f, -0.10f), 0.14f));
            return d;
        }
        static float Runner(Vector2 p)
        {
            // A running man, profile and leaning forward: torso and head, one arm
            // back, one driving forward, and wide-set legs.
            var head = Circle(p, new Vector2(0.36f, 0.68f), 0.17f);
            var shoulder = new Vector2(0.20f, 0.38f);
            var hip = new Vector2(-0.08f, -0.12f);
            var d = Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                    Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(head,
                    Seg(p, shoulder, hip, 0.13f)),                                   // torso
                    Seg(p, shoulder, new Vector2(0.48f, 0.10f), 0.075f)),            // arm forward
                    Seg(p, new Vector2(0.48f, 0.10f), new Vector2(0.78f, 0.28f), 0.070f)),
                    Seg(p, shoulder, new Vector2(-0.22f, 0.36f), 0.075f)),           // arm back
                    Seg(p, new Vector2(-0.22f, 0.36f), new Vector2(-0.48f, 0.06f), 0.070f)),
                    Seg(p, hip, new Vector2(0.34f, -0.30f), 0.090f)),                // leading leg
                    Seg(p, new Vector2(0.34f, -0.30f), new Vector2(0.24f, -0.80f), 0.080f)),
                    Seg(p, hip, new Vector2(-0.38f, -0.46f), 0.090f)),               // trailing leg
                    Seg(p, new Vector2(-0.38f, -0.46f), new Vector2(-0.84f, -0.32f), 0.080f));
            return d;
        }
        static float Car(Vector2 p)
        { 
            // A car side-on: a long low hull with a cabin on it, windows cut into the cabin with
            // a pillar between them, and two round wheels set in arches.
            var hull = Polygon(p, CarBody) - 0.05f;
            var cab = Polygon(p, CarCabin) - 0.03f;
            var body = Mathf.Min(hull, cab);
            body = Mathf.Max(body, -Polygon(p, CarGlass));            // windows in the cabin
            body = Mathf.Min(body, Seg(p, new Vector2(-0.10f, 0.12f), new Vector2(-0.10f, 0.37f), 0.045f));
            foreach (var gx in new[] { -0.55f, 0.56f })
            {
                // Cutting a 0.27 radius and then adding a 0.20 wheel leaves a 0.07 gap around each
                // wheel.
                body = Mathf.Max(body, -Circle(p, new Vector2(gx, -0.21f), 0.27f)); // wheel arch gap
                body = Mathf.Min(body, Circle(p, new Vector2(gx, -0.21f), 0.20f));
            }
            return body;
        }
        static float Web(Vector2 p)
        {
            // A spider web: eight spokes and three rings that dip inward between the spokes.
            var d = float.MaxValue;
            for (var i = 0; i < 8; i++)
            {
                var a = i * Mathf.PI / 4f + Mathf.PI / 8f;
                d = Mathf.Min(d, Seg(p, Vector2.zero, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 0.90f, 0.032f));
            }
            // 0 on a spoke, 1 halfway between two.
            var ang = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(p.y, p.x) - Mathf.PI / 8f + Mathf.PI / 8f, Mathf.PI / 4f) - Mathf.PI / 8f)
                      / (Mathf.PI / 8f);
            foreach (var fr in new[] { 0.30f, 0.56f, 0.82f })
            {
                // This is a quadratic dip. For example, the 0.82 ring sits at 0.82 on a spoke and
                // 0.7216 halfway between spokes.
                var f = fr - fr * 0.12f * (1f - (1f - ang) * (1f - ang));   // 12% lower between them
                d = Mathf.Min(d, Mathf.Abs(p.magnitude - f) - 0.028f);
            }
            // Clips everything to a disc of radius 0.95 inside the glyph square.
            return Mathf.Max(d, p.magnitude - 0.95f);
        }
        static float Speed(Vector2 p)
        {
            // Two chevrons pointing forward, with three speed lines behind them.
            var d = float.MaxValue;
            foreach (var ground in new[] { -0.05f, 0.35f })
            {
                d = Mathf.Min(d, Seg(p, new Vector2(ground, 0.5f), new Vector2(ground + 0.38f, 0), 0.1f));
                d = Mathf.Min(d, Seg(p, new Vector2(ground + 0.38f, 0), new Vector2(ground, -0.5f), 0.1f));
            }
            d = Mathf.Min(d, Seg(p, new Vector2(-0.88f, 0.32f), new Vector2(-0.40f, 0.32f), 0.055f));
            d = Mathf.Min(d, Seg(p, new Vector2(-0.95f, 0.00f), new Vector2(-0.35f, 0.00f), 0.055f));
            d = Mathf.Min(d, Seg(p, new Vector2(-0.88f, -0.32f), new Vector2(-0.40f, -0.32f), 0.055f));
            return d;
        }
        static float Wings(Vector2 p)
        {
            var d = Seg(p, new Vector2(0, 0.28f), new Vector2(0, -0.30f), 0.11f);    // body
            foreach (var s in new[] { -1f, 1f })
            {
                var shoulder = new Vector2(s * 0.12f, 0.12f); 
                // Three feathers a side, fanned out from the shoulder.
                var ang = new[] { 12f, 34f, 56f };
                var len = new[] { 0.82f, 0.70f, 0.56f };
                var th = new[] { 0.085f, 0.080f, 0.075f };
                for (var i = 0; i < 3; i++)
                {
                    var a = (90f - ang[i]) * Mathf.Deg2Rad;
                    var end = shoulder + new Vector2(s * Mathf.Sin(a) * len[i],
                                                     Mathf.Cos(a) * len[i] * 0.55f - 0.10f * i);
                    d = Mathf.Min(d, Seg(p, shoulder + new Vector2(0, -0.08f * i), end, th[i]));
                }
            }
            return d;
        }
        static float Bolt(Vector2 p)
        {
            // A lightning bolt.
            return Polygon(p, BoltPts);
        }
        static float LaserEyes(Vector2 p)
        {
            // Two wide eyes, each with a beam running down to a point at the lower right.
            var d = float.MaxValue;
            foreach (var s in new[] { -1f, 1f })
            {
                var c = new Vector2(s * 0.36f, 0.52f);
                var q = p - c;
                d = Mathf.Min(d, Circle(new Vector2(q.x / 1.7f, q.y), Vector2.zero, 0.11f));             // eye
                d = Mathf.Min(d, Seg(p, c + new Vector2(0.06f, -0.06f), new Vector2(0.62f, -0.78f), 0.055f));
            }
            d = Mathf.Min(d, Circle(p, new Vector2(0.62f, -0.78f), 0.12f));                                  // where the beams meet
            return d;
        }
        static float Flame(Vector2 p)
        {
            // A flame: an outer tongue with a smaller inner one cut out of it.
            var outer = Tongue(p, new Vector2(0f, -0.30f), 0.44f, new Vector2(0.10f, 0.84f));
            var inner = Tongue(p, new Vector2(0.02f, -0.42f), 0.20f, new Vector2(0.08f, 0.20f));
            return Mathf.Max(outer, -inner);
        }
        static float Tongue(Vector2 p, Vector2 a, float r, Vector2 tip)
        {
            var d = float.MaxValue;
            const int N = 14;
            for (var i = 0; i <= N; i++)
            {
                var t = i / (float)N;
                var c = Vector2.Lerp(a, tip, t) + new Vector2(Mathf.Sin(t * 3.4f) * 0.07f, 0);
                // Circles shrink to 0.015 at the tip, so the tongue ends in a rounded point.
                d = Mathf.Min(d, Circle(p, c, r * (1f - t) * (1f - t * 0.25f) + 0.015f));
            }
            return d;
        }
        static float Crosshair(Vector2 p)
        {
            // A sight: a thin ring, four ticks crossing it and a dot in the centre.
            return Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(Mathf.Min(
                Mathf.Abs(p.magnitude - 0.55f) - 0.06f,   // ring
                Seg(p, new Vector2(0, 0.22f), new Vector2(0, 0.90f), 0.055f)),
                Seg(p, new Vector2(0, -0.22f), new Vector2(0, -0.90f), 0.055f)),
                Seg(p, new Vector2(0.22f, 0), new Vector2(0.90f, 0), 0.055f)),
                Seg(p, new Vector2(-0.22f, 0), new Vector2(-0.90f, 0), 0.055f)),
                Circle(p, Vector2.zero, 0.07f));
        }

        // Signed distance to a closed polygon, negative inside.
        static float Polygon(Vector2 p, Vector2[] v)
        {
            // Needs at least one vertex. It starts from the squared distance to the first vertex
            // and keeps the smallest squared distance until the square root at the end.
            var d = Vector2.Dot(p - v[0], p - v[0]);
            var s = 1f;
            for (int i = 0, j = v.Length - 1; i < v.Length; j = i++)
            {
                var e = v[j] - v[i];
                var w = p - v[i];
                var b = w - e * Mathf.Clamp01(Vector2.Dot(w, e) / Vector2.Dot(e, e));
                d = Mathf.Min(d, Vector2.Dot(b, b));
                // This crossing test flips the sign each time a ray from p crosses an edge, so p
                // is inside for either winding order.
                bool c1 = p.y >= v[i].y, c2 = p.y < v[j].y, c3 = e.x * w.y > e.y * w.x;
                if ((c1 && c2 && c3) || (!c1 && !c2 && !c3)) s = -s;
            }
            return s * Mathf.Sqrt(d);
        }
    }
}
