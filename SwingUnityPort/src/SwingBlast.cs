/*
 * Spawns one pooled explosion effect: a flash, a fireball, smoke, a ground dust ring, sparks and a
 * brief point light. Go is the only entry point; it reaches the single hidden instance through It,
 * which creates it and calls Build on first use, and emits particles by hand into four non-looping
 * systems. Fireball envelope and most smoke particles are queued in _later and emitted by Update
 * once their time comes, and Update also drives the lights and a shrinking cover. The static
 * OldBall and OldParts flags choose between the plain materials and the "look" rendering, and
 * Apply re-reads them into _ballLook and _partsLook.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The blast: a flash, a fireball of burning bits, smoke, a ring of dust near the ground and
    /// a short point light.
    /// </summary>
    public sealed class SwingBlast : MonoBehaviour
    {
        /// <summary>
        /// Changing the flag only re-applies to an instance that already exists; it never creates
        /// one, so before the first blast the value is just stored for Build's own Apply.
        /// </summary>
        public static bool OldBall { get => _oldBall; set { if (_oldBall == value) return; _oldBall = value; if (_it != null) _it.Apply(); } }
        public static bool OldParts { get => _oldParts; set { if (_oldParts == value) return; _oldParts = value; if (_it != null) _it.Apply(); } }
        /// <summary>
        /// False while no instance exists, even if OldParts is false.
        /// </summary>
        public static bool DrawsLook => _it != null && _it._partsLook;

        static bool _oldBall = true, _oldParts;
        bool _ballLook, _partsLook;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; }

        static SwingBlast _it;
        /// <summary>
        /// Lazily creates a hidden, scene-surviving object, assigns _it before Build so the
        /// instance is set first, and reuses it for every later blast.
        /// </summary>
        static SwingBlast It
        {
            get
            {
                if (_it == null)
                {
                    var go = new GameObject("~SwingBlast");
                    DontDestroyOnLoad(go);
                    _it = go.AddComponent<SwingBlast>();
                    _it.Build();
                }
                return _it;
            }
        }

        ParticleSystem _flash, _fire, _smoke, _dust;
        Material _fireMat, _flashMat, _smokeMat, _dustMat;

        /// <summary>
        /// The marker, noise and replay calls run before the instance exists, so they happen even
        /// if the early return below is taken.
        /// </summary>
        public static void Go(Vector3 at, Vector3 foot, float size)
        {
            SwingPathRecorder.Mark("boom");
            SwingStrayCats.Heard(at, 50 + size * 2);
            SwingReplay.Dense(0.8f);
            var I = It;
            // Bails out when the fireball system was never made.
            if (I._fire == null) return;
            // s keeps particle counts and sizes bounded whatever size is passed; night is 0 by day
            // and 1 at full night and darkens smoke and dust.
            float s = Mathf.Clamp(size, 2f, 40f), night = Mathf.Clamp01(SwingTimeOfDay.LampNight);

            // Three bright lobes, then the fireball.
            var e = new ParticleSystem.EmitParams();
            for (int i = 0; i < 3; i++)
            {
                e.position = at + Random.insideUnitSphere * s * 0.05f;
                e.velocity = Vector3.zero;
                // With the parts look the flash lobes are about a fifth of the size and live only
                // 35 to 55 ms.
                e.startSize = s * Random.Range(0.9f, 1.4f) * (I._partsLook ? 0.22f : 1f);
                e.startLifetime = I._partsLook ? Random.Range(0.035f, 0.055f) : Random.Range(0.1f, 0.18f);
                e.rotation = Random.value * 360f; e.angularVelocity = 0f;
                e.startColor = new Color(1f, 0.95f, 0.85f, 1f);
                I._flash.Emit(e, 1);
            }

            bool look = I._ballLook;
            // For s = 10: 70 + 60 = 130 particles, or 208 with the look; core is then ceil(130 ×
            // 0.35) = 46.
            int balls = Mathf.RoundToInt((70 + s * 6f) * (look ? 1.6f : 1f));
            int core = Mathf.CeilToInt(balls * Core);   // the core goes out at once; the envelope follows it
            for (int i = 0; i < balls; i++)
            {
                var dir = Random.onUnitSphere;
                // Any direction is folded into the upper half and biased up: y becomes 0.15 to
                // 0.95 before normalising, so no bit starts downward.
                dir.y = Mathf.Abs(dir.y) * 0.8f + 0.15f; dir.Normalize();     // a billow rises
                e.position = at + dir * s * Random.Range(0.02f, 0.18f);
                e.velocity = dir * s * Random.Range(1.4f, 3.4f) * (look ? 1.25f : 1f);
                e.startSize = s * Random.Range(0.16f, 0.3f) * (look ? 0.55f : 1f);
                e.startLifetime = Random.Range(0.55f, 1.5f) * (look ? 0.7f : 1f);
                e.rotation = Random.value * 360f; e.angularVelocity = Random.Range(-90f, 90f);
                e.startColor = Color.white;
                if (i < core) I._fire.Emit(e, 1);                              // at once, tight
                else
                {
                    // frac runs from just above 0 to exactly 1 over the envelope; with 130 balls
                    // and core 46 the first delayed bit gets 1/84, the last 84/84, so it fires
                    // Grows = 0.12 s after the blast.
                    float frac = (i - core + 1f) / Mathf.Max(1, balls - core);
                    // EmitParams is a struct, so this is a copy and the spawn point can be pulled
                    // in without touching e for later iterations.
                    var later = e;
                    later.position = at + dir * s * Random.Range(0.02f, 0.08f);
                    I._later.Add(new Later { at = Time.time + Grows * Mathf.Pow(frac, 0.7f), ep = later });
                }
            }

            // For s = 10 this is 60 puffs, or 96 with the parts look.
            int smoke = Mathf.RoundToInt((30 + s * 3f) * (I._partsLook ? 1.6f : 1f));
            var smokeCol = Color.Lerp(new Color(0.1f, 0.093f, 0.086f), new Color(0.035f, 0.033f, 0.032f), night);
            for (int i = 0; i < smoke; i++)
            {
                var dir = Random.onUnitSphere;
                // Adding 0.3 to a non-negative y keeps smoke leaning upward, more than the
                // fireball does.
                dir.y = Mathf.Abs(dir.y) + 0.3f; dir.Normalize();
                e.position = at + dir * s * Random.Range(0.05f, 0.3f);
                e.velocity = dir * s * Random.Range(0.3f, 1.1f) + Vector3.up * s * 0.25f;
                e.startSize = s * Random.Range(0.3f, 0.5f);
                e.startLifetime = Random.Range(4f, 9f);
                e.rotation = Random.value * 360f; e.angularVelocity = Random.Range(-20f, 20f);
                e.startColor = new Color(smokeCol.r, smokeCol.g, smokeCol.b, Random.Range(0.7f, 0.95f));
                if (I._partsLook)
                {
                    e.startColor = SwingFire.SmokeColor(Random.Range(0.025f, 0.045f), 1f, 0f);
                    // Indices 0, 3, 6 and so on emit now.
                    if (i % 3 == 0)                 // a third lifts at once; the rest follow a little later
                    {
                        e.velocity = dir * s * Random.Range(0.8f, 2f);
                        e.startSize = s * Random.Range(0.16f, 0.28f) * 0.75f;
                        I._smoke.Emit(e, 1);
                    }
                    else
                    {
                        var rise = Vector3.up * s * Random.Range(0.1f, 0.3f);
                        // Only the horizontal part of dir is kept, so delayed puffs spread
                        // sideways while the up term sets their climb.
                        var side = new Vector3(dir.x, 0, dir.z);
                        var later = e;
                        later.position = at + rise + side * s * 0.15f;
                        later.velocity = Vector3.up * s * Random.Range(0.9f, 1.7f)
                            + side * s * Random.Range(0.3f, 0.9f);
                        later.startSize = s * Random.Range(0.22f, 0.4f) * 0.75f;
                        later.startLifetime = Random.Range(5f, 10f);
                        // Marked as smoke so Update emits it into _smoke rather than _fire.
                        I._later.Add(new Later { at = Time.time + Random.Range(0.1f, 0.6f),
                                                 ep = later, smoke = true });
                    }
                }
                else I._smoke.Emit(e, 1);
            }

            // Dust only for blasts near the ground.
            if (at.y - foot.y < s * 0.8f)
            {
                // Plain dust is emitted only while the world effects group is not live.
                if (I._partsLook || !SwingFx.Live(SwingFx.Group.World))
                {
                    // For s = 10 this gives 44 dust particles, or 88 with the parts look.
                    int dust = Mathf.RoundToInt((24f + s * 2f) * (I._partsLook ? 2f : 1f));
                    float fade = Mathf.Lerp(1f, 0.35f, night);   // it is darker at night
                    for (int i = 0; i < dust; i++)
                    {
                        // One ring around the burn, slowing and fading as it spreads.
                        float th = (i + Random.value * 0.6f) * Mathf.PI * 2f / dust;
                        // th gives each particle its own equal slice of the circle, jittered by up
                        // to 0.6 of a slice, so the ring has no gaps or clumps.
                        var dir = new Vector3(Mathf.Cos(th), 0, Mathf.Sin(th));
                        // Dust starts on a small circle at the foot point, lifted 0.3 units, not
                        // at the blast centre.
                        e.position = foot + dir * s * 0.2f + Vector3.up * 0.3f;
                        e.velocity = dir * s * Random.Range(2.5f, 4.5f) + Vector3.up * Random.Range(0.3f, 1.2f);
                        e.startSize = s * Random.Range(0.12f, 0.22f) * (I._partsLook ? 0.55f : 1f);
                        e.startLifetime = Random.Range(1.4f, 2.8f);
                        e.rotation = Random.value * 360f; e.angularVelocity = Random.Range(-30f, 30f);
                        e.startColor = new Color(0.5f * fade, 0.47f * fade, 0.42f * fade, Random.Range(0.35f, 0.6f));
                        if (I._partsLook)
                        {
                            e.startColor = SwingFire.SmokeColor(Random.Range(0.07f, 0.12f), 0f, 0f);
                            e.startSize *= 0.6f;
                        }
                        I._dust.Emit(e, 1);
                    }
                }
            }

            I.Light(at, s);
            // (int)s truncates, so s = 10.7 gives 24 + 20 = 44 sparks.
            SwingFire.Sparks(at, 24 + (int)s * 2, s * 1.4f);
        }

        /// <summary>
        /// Four lights are reused in turn; a fifth blast within the three-second life takes over
        /// the oldest slot and restarts it.
        /// </summary>
        readonly Light[] _light = new Light[4];
        readonly float[] _lightAt = new float[4];
        readonly float[] _lightSize = new float[4];
        int _lightNext;
        readonly List<Later> _later = new List<Later>(512);

        /// <summary>
        /// Core and Grows also serve as key times in the flash size curve and the fireball colour
        /// gradient, so changing them shifts those curves as well as the core count and envelope
        /// delay.
        /// </summary>
        const float Core = 0.35f;
        const float Grows = 0.12f;
        /// <summary>
        /// Seconds for a light to reach full strength; Update squares the ramp, so it eases in.
        /// </summary>
        const float LightRise = 0.035f;

        /// <summary>
        /// Takes the next slot round-robin, creating its light on first use, and only records start
        /// time and size; Update sets the intensity afterwards.
        /// </summary>
        void Light(Vector3 at, float s)
        {
            int i = _lightNext; _lightNext = (_lightNext + 1) % _light.Length;
            if (_light[i] == null)
            {
                var lgo = new GameObject("BlastLight"); lgo.transform.SetParent(transform, false);
                var l = lgo.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1f, 0.72f, 0.42f);
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel;
                _light[i] = l;
            }
            _light[i].transform.position = at + Vector3.up * s * 0.15f;
            _light[i].range = s * (_partsLook ? 2f : 2.6f);
            _light[i].enabled = true;
            // Starting at zero keeps a reused light from flashing at its old strength before
            // Update runs.
            _light[i].intensity = 0f;            // the light rises in the update
            SwingReplay.NoteLight(_light[i]);
            _lightAt[i] = Time.time; _lightSize[i] = s;
        }

        /// <summary>
        /// Runs every frame on the pooled object and handles light curves, the early cover and any
        /// queued emissions.
        /// </summary>
        void Update()
        {
            // Each light flickers, rises fast, holds a spike, then dies away within three seconds.
            for (int i = 0; i < _light.Length; i++)
            {
                var l = _light[i];
                if (l == null || !l.enabled) continue;
                float u = Time.time - _lightAt[i];
                if (u > 3f) { l.enabled = false; continue; }
                // w flickers between about 0.75 and 1 at 9 cycles per second; the i offset keeps
                // the four lights out of step.
                float w = 0.75f + 0.25f * Mathf.PerlinNoise(Time.time * 9f, i * 3.1f);
                float rise = Mathf.Clamp01(u / LightRise);
                float d = _partsLook ? 3.5f : 9f;
                // A flat spike of d for 80 ms that then decays by e^-7 per second, plus a slower
                // glow scaled by flicker, all times rise squared. At u = 0 the light is dark; with
                // d = 9 at u = 0.5 the spike term is about 0.48 and the glow about 1.3 × w.
                l.intensity = ((u < 0.08f ? d : d * Mathf.Exp(-(u - 0.08f) * 7f))
                              + 2.5f * Mathf.Exp(-u * 1.3f) * w)
                              * rise * rise;
            }

            // Cover over the burn for the first quarter second, shrinking as it goes.
            for (int i = 0; i < _light.Length; i++)
            {
                // Cover uses the light slots as its record of recent blasts, so it needs the light
                // still enabled.
                if (_light[i] == null || !_light[i].enabled) continue;
                float u = Time.time - _lightAt[i];
                if (u >= 0.25f) continue;
                // Radius shrinks linearly to zero; for s = 10 at u = 0.125 it is 10 × 0.45 × 0.5 =
                // 2.25.
                SwingFire.BlastCover(_light[i].transform.position, _lightSize[i] * 0.45f * (1f - u / 0.25f));
            }

            // Walks backwards so RemoveAt does not skip the entry that moves into the removed
            // slot.
            for (int i = _later.Count - 1; i >= 0; i--)
                if (_later[i].at <= Time.time)
                {
                    var ps = _later[i].smoke ? _smoke : _fire;
                    // A queued entry whose system is missing is still removed and dropped.
                    if (ps != null) ps.Emit(_later[i].ep, 1);
                    _later.RemoveAt(i);
                }
        }

        /// <summary>
        /// A deferred emission: the game time to fire at, the particle to emit, and which system
        /// takes it.
        /// </summary>
        struct Later { public float at; public ParticleSystem.EmitParams ep; public bool smoke; }

        /// <summary>
        /// Order matters: textures first, then materials that use them, then the systems, and Apply
        /// last because it reads all four systems and _flashMat.
        /// </summary>
        void Build()
        {
            var billow = Billow();
            var soft = Soft();
            var sh = SwingFire.FireShader();

            // Render queue 3100 and 3110 place fireball and flash after the smoke and dust at
            // 3000, so the flash draws over the fire and both over the smoke.
            _fireMat = new Material(sh) { name = "BlastFire", mainTexture = billow, hideFlags = HideFlags.HideAndDontSave };
            { var m = _fireMat; if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white); m.renderQueue = 3100; }
            _flashMat = new Material(sh) { name = "BlastFlash", mainTexture = soft, hideFlags = HideFlags.HideAndDontSave };
            { var m = _flashMat; if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white); m.renderQueue = 3110; }
            _smokeMat = Blended("BlastSmoke", billow);
            _dustMat = Blended("BlastDust", soft);

            // The flash: white turning orange.
            _flash = Make("Flash", _flashMat, 32, gravity: 0f, drag: 0f,
                Grad(new[] { (Color.white, 0f), (new Color(1f, 0.85f, 0.5f), 1f) },
                     new[] { (0f, 0f), (1f, 0.2f), (0f, 1f) }),
                new AnimationCurve(new Keyframe(0f, 0.33f, 0f, 3f), new Keyframe(Core, 1f), new Keyframe(1f, 1.3f)),
                0f, 0f);

            // The fireball: heat to flame to deep red to ash.
            _fire = Make("Fireball", _fireMat, 1500, gravity: -0.15f, drag: 4f,
                Grad(new[] { (new Color(1f, 0.97f, 0.85f), 0f), (new Color(1f, 0.75f, 0.3f), Grows), (new Color(1f, 0.42f, 0.1f), Core),
                             (new Color(0.6f, 0.14f, 0.04f), 0.7f), (new Color(0.15f, 0.04f, 0.02f), 1f) },
                     new[] { (0f, 0f), (1f, 0.04f), (0.95f, 0.3f), (0.5f, 0.7f), (0f, 1f) }),
                size: new AnimationCurve(new Keyframe(0f, Core, 0f, 5f), new Keyframe(0.3f, 1.6f), new Keyframe(1f, 2.6f)),
                noise: 1.6f, freq: Core);

            // Smoke rolls slowly and noisily, and keeps growing as it fades.
            _smoke = Make("Smoke", _smokeMat, 900, gravity: -0.06f, drag: 1.2f,
                Grad(new[] { (Color.white, 0f), (Color.white, 1f) },
                     new[] { (0f, 0f), (0.9f, 0.1f), (0.55f, 0.6f), (0f, 1f) }),
                size: new AnimationCurve(new Keyframe(0f, 0.6f, 0f, 3f), new Keyframe(0.4f, 2.2f), new Keyframe(1f, 3.6f)),
                noise: 0.8f, freq: 0.2f);

            // Slight positive gravity makes dust settle back; the high drag slows the ring as it
            // spreads.
            _dust = Make("Dust", _dustMat, 500, gravity: 0.02f, drag: 2.5f,
                Grad(new[] { (Color.white, 0f), (Color.white, 1f) },
                     new[] { (0f, 0f), (1f, 0.08f), (0.5f, 0.5f), (0f, 1f) }),
                size: new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 3f)),
                noise: 0.4f, freq: 0.4f);

            // Applies the current static flags once the systems exist.
            Apply();
        }

        void Apply()
        {
            if (_fire == null) return;
            // The fireball keeps its look only while OldBall is off and the look call succeeds;
            // otherwise Plain puts back its own material and streams.
            _ballLook = !_oldBall && SwingFire.DrawAsLook(_fire, true);
            if (!_ballLook) Plain(_fire, _fireMat, true);
            var fr = _fire.GetComponent<ParticleSystemRenderer>();
            // The look stretches particles along their velocity; the plain path turns back to
            // billboards, so toggling works both ways.
            fr.renderMode = _ballLook ? ParticleSystemRenderMode.Stretch
                                      : ParticleSystemRenderMode.Billboard;
            if (_ballLook) { fr.velocityScale = 0.025f; fr.lengthScale = 1f; }
            // Smoke and dust share one switch: both must take the look, or both go plain.
            _partsLook = !_oldParts && SwingFire.DrawAsLook(_smoke, false) && SwingFire.DrawAsLook(_dust, false);
            if (!_partsLook) { Plain(_smoke, _smokeMat, true); Plain(_dust, _dustMat, true); }
            // Flash settings are set only when its shader exposes a _Gain property.
            if (_flashMat.HasProperty("_Gain"))
            {
                _flashMat.SetFloat("_Gain", _partsLook ? 2f : 2.4f);
                _flashMat.SetFloat("_Soft", _partsLook ? 0.5f : 2.5f);
            }
        }

        /// <summary>
        /// Restores a system's own material, basic vertex streams and size cap; every shown call
        /// passes true for colour over lifetime.
        /// </summary>
        static void Plain(ParticleSystem ps, Material mat, bool colourOverLife)
        {
            if (ps == null) return;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.SetActiveVertexStreams(PlainStreams);
            r.maxParticleSize = 2f;
            var col = ps.colorOverLifetime; col.enabled = colourOverLife;
        }

        static readonly List<ParticleSystemVertexStream> PlainStreams = new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal,
            ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV
        };

        /// <summary>
        /// Builds one hand-driven system: emission and shape are off, so particles appear only
        /// through Emit, in world space, so they stay where emitted.
        /// </summary>
        ParticleSystem Make(string name, Material mat, int max, float gravity, float drag,
                            Gradient colour, AnimationCurve size, float noise, float freq)
        {
            var go = new GameObject("Blast" + name); go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared first because Unity rejects changing duration on a
            // playing system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 1f;
            // Start speed is zero because every emitted particle carries its own velocity.
            main.startSpeed = 0f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            var em = ps.emission; em.enabled = false;
            var sh = ps.shape; sh.enabled = false;
            // Drag is applied through the velocity limit module; the high limit keeps the cap
            // itself from mattering.
            if (drag > 0f)
            {
                var ld = ps.limitVelocityOverLifetime;
                ld.enabled = true; ld.limit = 500f; ld.drag = drag;
            }
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = colour;
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // The curve is used with a multiplier of 1, so curve values are direct size factors
            // over life.
            sz.size = new ParticleSystem.MinMaxCurve(1f, size);
            if (noise > 0f)
            {
                var n = ps.noise;
                n.enabled = true;
                n.strength = noise;
                n.frequency = freq;
                n.scrollSpeed = 0.6f;
                n.octaveCount = 2;
                n.quality = ParticleSystemNoiseQuality.Medium;
            }
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.sortMode = ParticleSystemSortMode.Distance;
            pr.maxParticleSize = 2f;
            // Played once with nothing to emit so manual Emit calls simulate at once.
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Each tuple is a value and its key time from 0 to 1; the first array gives colour keys,
        /// the second alpha keys.
        /// </summary>
        static Gradient Grad((Color, float)[] cs, (float, float)[] al)
        {
            var g = new Gradient();
            var ck = new GradientColorKey[cs.Length];
            for (int i = 0; i < cs.Length; i++) ck[i] = new GradientColorKey(cs[i].Item1, cs[i].Item2);
            var ak = new GradientAlphaKey[al.Length];
            for (int i = 0; i < al.Length; i++) ak[i] = new GradientAlphaKey(al[i].Item1, al[i].Item2);
            g.SetKeys(ck, ak);
            return g;
        }

        /// <summary>
        /// A standard alpha-blended, no-depth-write material at queue 3000 for the smoke and dust.
        /// </summary>
        static Material Blended(string name, Texture2D tex)
        {
            // Falls back to the sprite shader when the particle shader is not found.
            var sh = Shader.Find("Particles/Standard Unlit") ?? Shader.Find("Sprites/Default");
            var m = new Material(sh) { name = name, mainTexture = tex, hideFlags = HideFlags.HideAndDontSave };
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2);         // Fade
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.EnableKeyword("_ALPHABLEND_ON");
            m.renderQueue = 3000;
            return m;
        }

        // ---- textures ----

        static Texture2D Billow()
        {
            // A 128-square mipmapped billow: a disc whose edge radius and alpha are broken up by
            // noise.
            const int N = 128;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "BlastBillow", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // u and v map pixel centres to −1..1, so r is 0 at the centre and 1 at the
                    // middle of each edge.
                    float u = (x + 0.5f) / N * 2f - 1f, v = (y + 0.5f) / N * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Fractal noise, so the edge is torn: four octaves of Perlin noise.
                    float noise = 0f, amp = 0.5f, freq = 3f;
                    for (int o = 0; o < 4; o++)
                    {
                        // The per-octave offsets sample unrelated parts of the noise so the
                        // octaves do not line up.
                        noise += amp * Mathf.PerlinNoise(x / (float)N * freq + 17.3f * o, y / (float)N * freq + 9.1f * o);
                        amp *= 0.5f; freq *= 2f;
                    }
                    // The edge sits at r = 0.62 + 0.38 × noise and fades over 0.35; with noise 0.5
                    // alpha is full up to r ≈ 0.46 and zero from 0.81.
                    float a = Mathf.Clamp01((0.62f + 0.38f * noise - r) / 0.35f);
                    // Smoothstep softens both ends of that fade.
                    a = a * a * (3f - 2f * a);
                    a *= 0.55f + 0.45f * noise;
                    // Noisier texels are brighter, which gives the billow some inner shading.
                    byte g = (byte)(205 + 50 * noise);
                    px[y * N + x] = new Color32(g, g, g, (byte)(Mathf.Clamp01(a) * 255));
                }
            // Builds the mip levels and keeps the texture readable.
            t.SetPixels32(px); t.Apply(true, false);
            return t;
        }

        /// <summary>
        /// A 64-square round soft spot for the flash and dust, fully transparent at and beyond
        /// radius 1.
        /// </summary>
        static Texture2D Soft()
        {
            const int N = 64;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true) { name = "BlastSoft", wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
            var px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float u = (x + 0.5f) / N * 2f - 1f, v = (y + 0.5f) / N * 2f - 1f;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(u * u + v * v));
                    // Squaring makes the falloff steeper: at r = 0.5 alpha is 0.25, about 63 of
                    // 255.
                    a *= a;
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            t.SetPixels32(px); t.Apply(true, false);
            return t;
        }
    }
}
