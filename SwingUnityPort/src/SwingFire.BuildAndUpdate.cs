/*
 * Builds and runs the fire visuals: particle emitters, their materials, up to six flickering point
 * lights and a looping fire sound. Update drives each frame: it poses cooling during replay, stays
 * idle while nothing burns, and otherwise calls Build once, gathers every 0.2 s, steps drops,
 * strands, patches and blazes, then calls LightAndSound. Fires offered through Consider pile up in
 * _hot until LightAndSound ranks them, merges close ones into _lit, places the lights, sets the
 * loop volume and clears the list. Materials are cached in statics, and the first read of
 * FlameMaterial decides Flipbook, which UseFlipbook checks before it touches an emitter. Explosion
 * is a static entry point that needs the _it instance for everything after the garment blast.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingFire : MonoBehaviour
    {
        /// <summary>
        /// Only FlameMaterial's getter sets this, and only when the flame sheet loads; nothing here
        /// resets it. Until FlameMaterial has been read it stays false and UseFlipbook does
        /// nothing.
        /// </summary>
        public static bool Flipbook { get; private set; }

        /// <summary>
        /// Plays the 8×8 flame sheet once over each particle's life, with the
        /// vertex streams the flipbook shader reads: position, colour, both
        /// UV pairs and the animation blend.
        /// </summary>
        public static void UseFlipbook(ParticleSystem ps)
        {
            if (!Flipbook || ps == null) return;
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true;
            tsa.mode = ParticleSystemAnimationMode.Grid;
            tsa.numTilesX = 8;
            tsa.numTilesY = 8;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            // A multiplier of 1 on a linear 0→1 curve sweeps all 64 tiles from first to last over
            // each particle's lifetime, and cycleCount 1 keeps it to a single pass.
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0f, 1f, 1f));
            tsa.cycleCount = 1;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            // UV2 and AnimBlend hold the next frame's coordinates and the blend fraction, so the
            // shader can cross-fade between neighbouring tiles rather than jump.
            if (r != null) r.SetActiveVertexStreams(new List<ParticleSystemVertexStream> {
                ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV, ParticleSystemVertexStream.UV2,
                ParticleSystemVertexStream.AnimBlend });
        }

        // ------------------------------------------------------ emitters

        void Build()
        {
            // Update calls Build on every active frame, so this guard makes it return at once
            // after _flames has been assigned.
            if (_flames != null) return;

            // Tall FLAME, unless the tongues take its place.
            bool tongues = BuildTongues();
            if (!tongues)
            {
                // FlameMaterial is read in this argument before UseFlipbook runs below, so
                // Flipbook is already decided when it is checked. A gravity of -0.25 makes
                // particles rise, and additive gives the sorting fudge.
                _flames = Ps("Flames", FlameMaterial, 6000, -0.25f, true);
                var col = _flames.colorOverLifetime;
                col.enabled = true;
                col.color = new ParticleSystem.MinMaxGradient(OldFlameColours());
                var siz = _flames.sizeOverLifetime;
                siz.enabled = true;
                // The size starts at half, peaks at full size at 30% of life, then shrinks to 0.3
                // at death.
                siz.size = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(new Keyframe(0f, 0.5f),
                        new Keyframe(0.3f, 1f), new Keyframe(1f, 0.3f)));
                var n = _flames.noise;
                n.enabled = true;
                n.strength = 1.2f;
                n.frequency = 1.7f;
                n.scrollSpeed = 1.3f;
                n.octaveCount = 2;
                var rot = _flames.rotationOverLifetime;
                rot.enabled = true;
                // Through the script API, each particle gets a random spin rate between -0.4 and
                // 0.4 radians per second.
                rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
                UseFlipbook(_flames);
            }

            // HEAT HAZE, where its shader is supported and not on WebGL.
            if (Shader.Find("Swing/HeatHaze") is Shader haze
                && haze.isSupported && Application.platform != RuntimePlatform.WebGLPlayer)
            {
                // Turbulence() supplies the haze's main texture. The material is made fresh here
                // and not cached.
                var hm = new Material(haze) { name = "HeatHaze", mainTexture = Turbulence() };
                // The cap is 260 particles, and a tiny negative gravity gives a slow drift upward.
                // The emitter is not additive, so it keeps the default sorting.
                _haze = Ps("Haze", hm, 260, -0.02f, false);
                var col = _haze.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                // Alpha climbs from 0 to full by a quarter of life, drops to 0.7 by 70%, then
                // fades out, so haze never pops in or out.
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                            new GradientAlphaKey(0.7f, 0.7f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);
                var siz = _haze.sizeOverLifetime;
                siz.enabled = true;
                siz.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.6f));
            }

            // The puffs result decides two emitters: smoke here and steam further down are both
            // skipped when puffs are built.
            bool puffs = BuildPuffs();
            if (!puffs)
            {
                // SMOKE, unless the puffs take its place.
                _smoke = Ps("Smoke", SwingSmokeSprite.Material, 3000, -0.06f, false);
                // Smoke holds up to 3000 particles, rises gently (gravity -0.06) and uses the
                // smoke sprite's shared material.
                var col = _smoke.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                // Alpha peaks at 0.85 early (12% of life) and is already down to 0.4 by 60%, so
                // smoke is densest near its source.
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.12f),
                            new GradientAlphaKey(0.4f, 0.6f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);
                var siz = _smoke.sizeOverLifetime;
                siz.enabled = true;
                // Each puff swells from 0.6 to 3.4 times its start size with ease-in-out,
                // spreading as it rises.
                siz.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.EaseInOut(0f, 0.6f, 1f, 3.4f));
                var noi = _smoke.noise;
                noi.enabled = true;
                noi.strength = 0.55f;
                noi.frequency = 0.35f;
                noi.scrollSpeed = 0.25f;
                var rot = _smoke.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            }

            // EMBERS: heavy, slowed by drag, stretched along their flight.
            _embers = Ps("Embers", EmberMaterial, 1500, 0.25f, true);
            // Embers have positive gravity (0.25), so they fall, and they are additive. The noise
            // here is much weaker than the flame's.
            var embNoise = _embers.noise;
            embNoise.enabled = true;
            embNoise.strength = 0.3f;
            embNoise.frequency = 0.9f;
            embNoise.scrollSpeed = 0.5f;

            var embCol = _embers.colorOverLifetime;
            embCol.enabled = true;
            var embYellow = new Gradient();
            embYellow.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.75f, 0.35f), 0f),
                        new GradientColorKey(new Color(1f, 0.32f, 0.06f), 0.5f),
                        new GradientColorKey(new Color(0.5f, 0.06f, 0.01f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.6f),
                        new GradientAlphaKey(0f, 1f) });
            embCol.color = new ParticleSystem.MinMaxGradient(embYellow);
            // With a limit of 1000 and zero dampen the speed cap has no effect, so only the
            // size-independent drag of 0.9 slows embers.
            var embLim = _embers.limitVelocityOverLifetime;
            embLim.enabled = true;
            embLim.limit = 1000f;
            embLim.dampen = 0f;
            embLim.drag = new ParticleSystem.MinMaxCurve(0.9f);
            embLim.multiplyDragByParticleSize = false;
            var embRend = _embers.GetComponent<ParticleSystemRenderer>();
            // Stretched billboards grow longer with speed: at 10 m/s the speed term adds 0.25 to a
            // length of 1.2 times size. maxParticleSize caps on-screen size as a fraction of
            // viewport height.
            embRend.renderMode = ParticleSystemRenderMode.Stretch;
            embRend.velocityScale = 0.025f;
            embRend.lengthScale = 1.2f;
            embRend.maxParticleSize = 0.010f;

            // SPARKS: same ember material, falling and bouncing off the world.
            _sparks = Ps("Sparks", EmberMaterial, 1500, 1f, true);
            // Sparks feel full gravity (1) and share the ember material, so they differ from
            // embers only in colour, collision and stretch.
            var sCol = _sparks.colorOverLifetime;
            sCol.enabled = true;
            var yellow = new Gradient();
            yellow.SetKeys(
                new[] { new GradientColorKey(new Color(1f, 0.95f, 0.75f), 0f),
                        new GradientColorKey(new Color(1f, 0.55f, 0.15f), 0.45f),
                        new GradientColorKey(new Color(0.7f, 0.12f, 0.02f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.6f),
                        new GradientAlphaKey(0f, 1f) });
            sCol.color = new ParticleSystem.MinMaxGradient(yellow);
            // Sparks collide with world colliders on the Env layers. Each hit keeps 30% of the
            // normal speed as bounce, loses 40% of speed to dampen and 40% of lifetime, and the
            // collision radius is half the particle size.
            var sColl = _sparks.collision;
            sColl.enabled = true;
            sColl.type = ParticleSystemCollisionType.World;
            sColl.mode = ParticleSystemCollisionMode.Collision3D;
            sColl.quality = ParticleSystemCollisionQuality.Medium;
            sColl.collidesWith = Env;
            sColl.maxCollisionShapes = 64;
            sColl.bounce = 0.3f;
            sColl.dampen = 0.4f;
            sColl.lifetimeLoss = 0.4f;
            sColl.radiusScale = 0.5f;
            var sRend = _sparks.GetComponent<ParticleSystemRenderer>();
            sRend.renderMode = ParticleSystemRenderMode.Stretch;
            sRend.velocityScale = 0.03f;
            sRend.lengthScale = 1f;
            sRend.maxParticleSize = 0.008f;

            // STEAM: same smoke material as the smoke.
            if (!puffs)
            {
                // Steam exists only when puffs were not built. It is capped at 600 and rises
                // faster than smoke (gravity -0.12).
                _steam = Ps("Steam", SwingSmokeSprite.Material, 600, -0.12f, false);
                var scol = _steam.colorOverLifetime;
                scol.enabled = true;
                var sgrad = new Gradient();
                // Alpha simply fades from 0.7 to 0, so steam is strongest at birth.
                sgrad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0.7f, 0f), new GradientAlphaKey(0f, 1f) });
                scol.color = new ParticleSystem.MinMaxGradient(sgrad);
                var ssiz = _steam.sizeOverLifetime;
                ssiz.enabled = true;
                ssiz.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.EaseInOut(0f, 0.7f, 1f, 2.4f));
            }

            // Six lights are pooled. Slots already filled are skipped, so a repeated Build never
            // duplicates a light. Each light starts disabled, and LightAndSound turns on as many
            // as it needs.
            if (_lights == null) _lights = new Light[6];
            for (int i = 0; i < _lights.Length; i++)
            {
                if (_lights[i] != null) continue;
                var lgo = new GameObject("FireLight");
                lgo.transform.SetParent(transform, false);
                var l = lgo.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1f, 0.55f, 0.22f);
                l.shadows = LightShadows.None;
                l.enabled = false;
                _lights[i] = l;
            }
        }

        /// <summary>
        /// One emitter in world space. Emission off and shape off: every
        /// particle is handed to `Emit`. Additive emitters get a negative
        /// sorting fudge so they draw over the rest.
        /// </summary>
        ParticleSystem Ps(string name, Material mat, int max, float gravity, bool additive)
        {
            // The emitter is parented without keeping world position, so it sits at this object's
            // origin. World-space simulation below keeps particles put when the parent moves.
            var go = new GameObject("Fire" + name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once so the new system starts empty; it is configured while
            // stopped and only played at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            // A start speed of 0, with emission and shape off, means the caller's Emit parameters
            // supply each particle's position and velocity.
            main.startSpeed = 0f;
            var em = ps.emission;
            em.enabled = false;
            var sh = ps.shape;
            sh.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            if (additive) r.sortingFudge = -10f;

            // With emission off, playing spawns nothing on its own; it only keeps the system
            // simulating whatever Emit hands it.
            ps.Play();
            return ps;
        }

        // ------------------------------------------------------ look

        public static Material FlameMaterial
        {
            get
            {
                // The first read decides the material for the whole run: either the loaded sheet
                // or the procedural fallback.
                if (_flameMat != null) return _flameMat;
                var sheet = Resources.Load<Texture2D>("SwingFlameSheet");
                if (sheet != null)
                {
                    // This is a side effect of the getter. Every later UseFlipbook call applies
                    // the 8×8 animation because a sheet exists.
                    Flipbook = true;
                    var fm = new Material(FireShader()) { name = "Flame",
                        mainTexture = sheet };
                    // The HasProperty checks leave fallback shaders that lack these properties
                    // untouched.
                    if (fm.HasProperty("_FrameBlend")) fm.SetFloat("_FrameBlend", 1f);
                    if (fm.HasProperty("_Color")) fm.SetColor("_Color", Color.white);
                    if (fm.HasProperty("_Gain")) fm.SetFloat("_Gain", 3f);
                    return _flameMat = fm;
                }
                // Fallback: a soft procedural tongue.
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true)
                    { hideFlags = HideFlags.HideAndDontSave };
                tex.wrapMode = TextureWrapMode.Clamp;
                var px = new Color32[64 * 64];
                for (int z = 0; z < 64; z++)
                    for (int x = 0; x < 64; x++)
                    {
                        // u runs from -1 to 1 across the columns and v from 0 to 1 up the rows,
                        // both sampled at pixel centres.
                        float u = (x + 0.5f) / 64f * 2f - 1f;
                        float v = (z + 0.5f) / 64f;
                        // The ellipse narrows upward: its half-width is 0.78 at v=0 and about 0.47
                        // at v=1. Its vertical half-height is 0.47 around v=0.43.
                        float w = 0.78f * (1f - 0.4f * v), h = 0.47f;
                        // d is the normalised elliptical distance: 0 at the centre (u=0, v=0.43)
                        // and 1 on the ellipse edge.
                        float d = Mathf.Sqrt(u / w * (u / w) + (v - 0.43f) / h * ((v - 0.43f) / h));
                        // Noise is scaled by v, so the top of the tongue is ragged and the base
                        // stays smooth.
                        d += (Mathf.PerlinNoise(x * 0.14f + 3.7f, z * 0.10f + 8.1f) - 0.5f) * 0.5f * v;
                        // Alpha is 1 for d ≤ 0.35 and 0 for d ≥ 1, then smoothstepped. For
                        // example, d=0.675 gives 0.5 before smoothing and 0.5 after.
                        float a = Mathf.Clamp01((1f - d) / 0.65f);
                        a = a * a * (3f - 2f * a);
                        // The grey level runs from 255 at the centre down to 170 once d reaches
                        // about 0.77, so the core is brighter than the rim.
                        byte c = (byte)(170f + 85f * Mathf.Clamp01(1f - d * 1.3f));
                        px[z * 64 + x] = new Color32(c, c, c, (byte)(a * 255f));
                    }
                tex.SetPixels32(px);
                // Apply(true, true) builds the mip chain and then drops the CPU-side copy, so no
                // further pixel writes are possible.
                tex.Apply(true, true);
                var m = new Material(FireShader()) { name = "Flame", mainTexture = tex };
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                return _flameMat = m;
            }
        }

        public static Material EmberMaterial
        {
            get
            {
                if (_emberMat != null) return _emberMat;
                // Embers reuse the smoke sprite's texture on the fire shader and are cached in a
                // static. Gain 3.5 makes them brighter than the sheet flame's 3.
                _emberMat = new Material(FireShader()) { name = "Ember",
                                                         mainTexture = SwingSmokeSprite.Material.mainTexture };
                if (_emberMat.HasProperty("_Color")) _emberMat.SetColor("_Color", Color.white);
                if (_emberMat.HasProperty("_Gain")) _emberMat.SetFloat("_Gain", 3.5f);
                return _emberMat;
            }
        }

        /// <summary>
        /// `Swing/FireParticle` where supported, else the first built-in
        /// particle shader found.
        /// </summary>
        public static Shader FireShader()
        {
            // Only the custom shader is checked with isSupported; the built-in fallbacks are tried
            // in order and checked only for null.
            var s = Shader.Find("Swing/FireParticle");
            if (s != null && s.isSupported) return s;
            var fb = Shader.Find("Legacy Shaders/Particles/Additive");
            if (fb == null) fb = Shader.Find("Particles/Standard Unlit");
            if (fb == null) fb = Shader.Find("Sprites/Default");
            return fb;
        }

        // -----------------------------------------------------------

        /// <summary>
        /// A blast: garments are blown, cinders and the blast itself are
        /// thrown from the ground below, and a big blast close to dry ground
        /// leaves fires burning there.
        /// </summary>
        public static void Explosion(Vector3 at, float size)
        {
            // Garments are blasted before the _it check, so this happens even when no fire
            // instance exists.
            SwingGarments.Blast(at, size * 1.1f);
            if (_it == null) return;
            // The default ground lies 0.3×size below the blast, used when the ray below finds
            // nothing.
            Vector3 ground = at - Vector3.up * size * 0.3f;
            RaycastHit gh;
            // The ray starts 0.5 above and is size×0.5+0.5 long, so it reaches half the size below
            // the blast. For size 4 that is 2 m down; with no hit, ground is 1.2 m down.
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out gh,
                size * 0.5f + 0.5f, Env, QueryTriggerInteraction.Ignore))
                ground = gh.point;
            // The burst sits slightly above the ground, and its second and third arguments grow
            // with size: size 4 gives 18 and 8.6.
            SwingCinders.Burst(ground + Vector3.up * size * 0.12f,
                14 + (int)size, 5f + size * 0.9f, 0.05f, 0.16f);
            SwingBlast.Go(at, ground, size);
            // Lingering fires need a big blast (size ≥ 2.5) whose centre lies less than
            // size×PuffSize above the ground, outside cutscenes and above water.
            if (size >= 2.5f && at.y - ground.y < size * PuffSize
                && !SwingCutscene.Playing && !Underwater(ground + Vector3.up * 0.2f))
                _it.Lingering(ground, size);
        }

        /// <summary>
        /// Scatters a few lasting fires on level, dry ground around the foot
        /// of a blast.
        /// </summary>
        void Lingering(Vector3 foot, float size)
        {
            // (int) truncates, so size 2.5 gives 4 fires, and sizes of 15 or more hit the cap of
            // 9.
            int n = Mathf.Clamp(3 + (int)(size * 0.4f), 3, 9);
            for (int i = 0; i < n; i++)
            {
                // Fires are scattered in a disc of radius 0.35×size around the foot of the blast.
                Vector2 o = Random.insideUnitCircle * size * 0.35f;
                // Each ray starts 2 above the foot and is 4 long, so only ground within 2 m above
                // or below the foot can catch.
                Vector3 w = foot + new Vector3(o.x, 0f, o.y)
                    + Vector3.up * 2f;
                RaycastHit rh;
                // A normal.y of at least 0.6 admits slopes up to about 53°. Steeper hits, misses
                // and wet points are skipped, so fewer than n fires may start.
                if (Physics.Raycast(w, Vector3.down, out rh, 4f, Env,
                    QueryTriggerInteraction.Ignore)
                    && !(rh.normal.y < 0.6f)
                    && !Underwater(rh.point + Vector3.up * 0.1f))
                    AddFuel(rh.point, rh.normal, null,
                        Random.Range(1.5f, 3.5f), true, SwingCabCrew.HisRound, false);
            }
        }

        /// <summary>
        /// One emitter per explosion flipbook in `Resources/Boom`, each named
        /// `Boom_{columns}x{rows}_...`.
        /// </summary>
        void LoadBooms()
        {
            // The flag is set before the shader check, so a missing or unsupported explosion
            // shader is never retried.
            if (_boomsLoaded) return;
            _boomsLoaded = true;
            var shader = Shader.Find("Swing/Explosion");
            if (shader == null || !shader.isSupported) return;
            foreach (var tex in Resources.LoadAll<Texture2D>("Boom"))
            {
                // The name must start with Boom_, then two digit runs around an x, then an
                // underscore. Others are skipped, and the digits give the grid columns and rows.
                var match = Regex.Match(tex.name, @"^Boom_(\d+)x(\d+)_");
                if (!match.Success) continue;
                var mat = new Material(shader) { name = "Explosion " + tex.name, mainTexture = tex };
                // The name uses the count before adding, giving Boom0, Boom1 and so on. Each
                // emitter holds 24 particles, has no gravity and is not additive.
                var ps = Ps("Boom" + _booms.Count, mat, 24, 0f, false);
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.8f),
                            new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);
                var siz = ps.sizeOverLifetime;
                siz.enabled = true;
                siz.size = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(new Keyframe(0f, 0.9f),
                        new Keyframe(0.3f, 1f), new Keyframe(1f, 1.12f)));
                var tsa = ps.textureSheetAnimation;
                tsa.enabled = true;
                tsa.mode = ParticleSystemAnimationMode.Grid;
                tsa.numTilesX = int.Parse(match.Groups[1].Value);
                tsa.numTilesY = int.Parse(match.Groups[2].Value);
                tsa.animation = ParticleSystemAnimationType.WholeSheet;
                tsa.cycleCount = 1;
                // Frames race early and slow later: the first 6.5% of life covers 3% to 22% of the
                // sheet. The curve ends at 0.999, just under the end of the sheet.
                tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                    Segments(0f, 0.03f, 0.065f, 0.22f, 0.3f, 0.52f, 1f, 0.999f));
                var r = ps.GetComponent<ParticleSystemRenderer>();
                r.SetActiveVertexStreams(new List<ParticleSystemVertexStream> {
                    ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color,
                    ParticleSystemVertexStream.UV, ParticleSystemVertexStream.UV2,
                    ParticleSystemVertexStream.AnimBlend });
                // Raising maxParticleSize to 4 lets explosions fill the screen, well past the
                // renderer's default cap.
                r.maxParticleSize = 4f;
                _booms.Add(ps);
                _boomMats.Add(mat);
            }
            // The count logged includes only textures whose names matched.
            Debug.Log(string.Format("[SWING] fire · {0} explosion flipbook(s) (Resources/Boom)", _booms.Count));
        }

        /// <summary>
        /// A piecewise-linear curve through (time, value) pairs.
        /// </summary>
        static AnimationCurve Segments(params float[] tv)
        {
            // Values are read in (time, value) pairs. An odd trailing value is ignored, and an
            // empty array gives an empty curve.
            int n = tv.Length / 2;
            var keys = new Keyframe[n];
            for (int i = 0; i < n; i++)
                keys[i] = new Keyframe(tv[i * 2], tv[i * 2 + 1]);
            for (int i = 0; i < n; i++)
            {
                // before is the slope of the incoming segment and after that of the outgoing one.
                // Setting in and out tangents to these keeps each span straight. For example, (0,
                // 0.03) to (0.065, 0.22) has a slope of about 2.92.
                float before = i > 0
                    ? (keys[i].value - keys[i - 1].value) / (keys[i].time - keys[i - 1].time) : 0f;
                float after = i < n - 1
                    ? (keys[i + 1].value - keys[i].value) / (keys[i + 1].time - keys[i].time) : before;
                // At the ends the missing side copies the other, so the curve continues straight
                // past its first and last keys.
                keys[i].inTangent = i > 0 ? before : after;
                keys[i].outTangent = after;
            }
            return new AnimationCurve(keys);
        }

        static float Sq(float x)
        {
            return x * x;
        }

        void Consider(Vector3 at, float size)
        {
            // Offers beyond 64 per frame are dropped. LightAndSound clears the list, so the cap
            // applies between its calls.
            if (_hot.Count < 64) _hot.Add(new Hot { at = at, size = size });
        }

        /// <summary>
        /// Lights the hottest fires nearest the camera, merging close ones,
        /// and drives the fire loop from the loudest.
        /// </summary>
        void LightAndSound(float now)
        {
            Camera cam = Camera.main;
            // With no main camera, the origin is used as the listening and viewing point.
            Vector3 camAt = cam != null ? cam.transform.position : Vector3.zero;
            // The cached comparer reads this field rather than a local, so it always ranks against
            // the current frame's camera.
            _camAt = camAt;
            // Heat is size²/(1+distance²), sorted descending. A size 2 fire 3 m away scores 0.4,
            // so a size 1 fire at the camera (score 1) ranks first.
            if (_byHeat == null)
                _byHeat = (a, b) =>
                    (b.size * b.size / (1f + (b.at - _camAt).sqrMagnitude))
                    .CompareTo(a.size * a.size / (1f + (a.at - _camAt).sqrMagnitude));
            _hot.Sort(_byHeat);

            int lit = 0;
            for (int i = 0; i < _hot.Count && lit < _lit.Length; i++)
            {
                Hot h = _hot[i];
                int k = 0;
                for (; k < lit; k++)
                    if ((_lit[k].at - h.at).sqrMagnitude < Sq(1.6f + 0.45f * _lit[k].size)) break;
                if (k < lit)
                    _lit[k].size = Mathf.Min(6f,
                        Mathf.Sqrt(_lit[k].size * _lit[k].size + h.size * h.size * 0.5f));
                else
                    _lit[lit++] = h;
            }
            // Each lit group is passed 0.5 above its position with 0.3× its size.
            for (int i = 0; i < lit; i++)
                Cover(_lit[i].at + Vector3.up * 0.5f, 0.3f * _lit[i].size);

            // Every slot of the pool must exist here, which is why Build fills the pool before the
            // first call.
            for (int i = 0; i < _lights.Length; i++)
            {
                Light l = _lights[i];
                if (i >= lit)
                {
                    l.enabled = false;
                    continue;
                }
                Hot h = _lit[i];
                // Two Perlin layers give a flicker of roughly 0.7 to 1.15: a slow swell plus a
                // fast jitter, offset per light by i.
                float flicker = 0.7f + 0.3f * Mathf.PerlinNoise(now * 9f + i * 7.3f, i)
                    + 0.15f * Mathf.PerlinNoise(now * 23f, i * 3.1f);
                l.transform.position = h.at + Vector3.up * (0.6f + 0.15f * h.size);
                // Range is 3+2.2×size, capped at 16, and intensity is 0.7+0.45×size, capped at
                // 2.6. A size 2 group gets range 7.4 and intensity 1.6 times the flicker.
                l.range = Mathf.Min(16f, 3f + h.size * 2.2f);
                l.intensity = Mathf.Min(2.6f, 0.7f + h.size * 0.45f) * flicker;
                l.enabled = true;
            }

            // Closeness is 1.5×size/distance, with distances under 1 treated as 1: a size 2 fire 6
            // m away gives 0.5.
            float near = 0f;
            for (int i = 0; i < _hot.Count; i++)
                near = Mathf.Max(near, Mathf.Clamp01(_hot[i].size * 1.5f
                    / Mathf.Max(1f, (_hot[i].at - camAt).magnitude)));
            // Unscaled time lets NearFire keep easing, at 2 per second, while the game is paused.
            NearFire = Mathf.MoveTowards(NearFire, near, Time.unscaledDeltaTime * 2f);

            float loud = 0f;
            Vector3 loudAt = camAt;
            for (int i = 0; i < _hot.Count; i++)
            {
                // Loudness falls off gently with distance: a size 2 fire 10 m away gives 2/2.2 ≈
                // 0.91, so the loop volume is about 0.32.
                float v = _hot[i].size / (1f + (_hot[i].at - camAt).magnitude * 0.12f);
                if (v > loud)
                {
                    loud = v;
                    loudAt = _hot[i].at;
                }
            }
            SwingSfx.LoopAt("fire_loop", Mathf.Clamp01(loud * 0.35f), loudAt, 10f, 1f, 3f);
            // Emptied so the next frame's Consider calls start from scratch.
            _hot.Clear();
        }

        void Update()
        {
            // LookFrame runs every frame, before the replay and idle checks.
            LookFrame();
            // During replay the simulation is skipped and cooling is posed at the replay's time.
            // _coolPosed records this so live time is restored once afterward.
            if (SwingReplay.Replaying)
            {
                CoolAt(SwingReplay.PoseTime);
                _coolPosed = true;
                return;
            }
            if (_coolPosed)
            {
                _coolPosed = false;
                CoolAt(Time.time);
            }
            float dt = Time.deltaTime;
            // A zero delta, such as when time is paused, skips all stepping and keeps the fires
            // frozen.
            if (dt <= 0f) return;

            // With nothing burning anywhere, Build is never reached. The loop is silenced only if
            // the emitters exist, and NearFire eases to 0.
            if (_dropN <= 0 && _patches.Count == 0 && _blazes.Count == 0
                && _cooling.Count == 0 && _burnt.Count == 0
                && _strands[0].Count == 0 && _strands[1].Count == 0)
            {
                _kindled.Clear();
                if (_flames != null) SwingSfx.LoopAt("fire_loop", 0f, null, 14f, 1f, 3f);
                NearFire = Mathf.MoveTowards(NearFire, 0f, Time.unscaledDeltaTime * 2f);
                return;
            }

            Build();
            float now = Time.time;
            int count = _flames.particleCount;
            // The budget is 1 up to 2500 live flame particles and falls linearly, floored at 0.25
            // from 4750 on. At 4000 particles it is 0.5.
            _budgetK = Mathf.Clamp(1f - (count - 2500f) / 3000f, 0.25f, 1f);
            Vector3 wind = Wind();
            // Gather runs at most every 0.2 s of game time, not every frame.
            if (now >= _gatherAt)
            {
                _gatherAt = now + 0.2f;
                Gather();
            }
            // LightAndSound runs after all steps, so it sees every Consider call made earlier in
            // the frame.
            StepDrops(dt, wind);
            StepStrands(dt, wind);
            StepPatches(dt, wind, now);
            StepBlazes(dt, wind, now);
            LightAndSound(now);
        }

        public static Vector3 WindNow
        {
            get { return Wind(); }
        }

        /// <summary>
        /// The sea's wind direction wandering ±20°, gusting, stronger in storms.
        /// </summary>
        static Vector3 Wind()
        {
            // Gust adds two Perlin layers to 0.45, giving about 0.45 to 1.8. Its slow term drifts
            // over tens of seconds and the faster one over seconds.
            float t = Time.time;
            float gust = 0.45f + 1.1f * Mathf.PerlinNoise(t * 0.23f, 0.5f)
                + 0.25f * Mathf.PerlinNoise(t * 1.1f, 7.7f);
            // Perlin noise drifts the sea wind angle by up to ±20 degrees before it is converted
            // to radians.
            float dir = (SwingOcean.Wind + (Mathf.PerlinNoise(t * 0.11f, 3.3f) - 0.5f) * 40f) * Mathf.Deg2Rad;
            // The wind is horizontal only. Its base of 1.2 grows by 7 per unit of Storm, so Storm
            // 1 gives 8.2 before the gust.
            return new Vector3(Mathf.Cos(dir), 0f, Mathf.Sin(dir))
                * (1.2f + 7f * SwingWeather.Storm) * gust;
        }

        static float SeaAt(Vector3 p)
        {
            // This is the ocean surface height at the point, offset by -14/U.
            return -14f / U + SwingOcean.HeightAt(p.x, p.z);
        }

        static bool Underwater(Vector3 p)
        {
            // A point counts as underwater only when all three hold: it is below 2.9/U, the ocean
            // reports no land at the U-scaled position, and it is more than 0.15 below SeaAt.
            return p.y < 2.9f / U && !SwingOcean.IsLand(p.x * U, p.z * U)
                && p.y < SeaAt(p) - 0.15f;
        }
    }
}
