/*
 * Builds and drives a single persistent effects object for cosmetic particles. Boot creates one
 * GameObject after the first scene loads, Awake stores it in the static _it, and Start builds each
 * group's particle systems, then calls Recap, then prepares every method ahead of use. Static
 * emitters such as Collapse and BeamMotes check _it and WorldLive, get a particle count from
 * Count, and fill one EmitParams per particle. Each emitter sends exceptions to WorldFault and
 * calls Tock in a finally with the value Tick returned. Static switches (On, group flags, amounts,
 * Version) live in shared static fields; switching something off clears its particles, and
 * changing Version re-mixes the systems already built.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// SWING's particle layer: cosmetic effects built in code, outside the simulation.
    /// </summary>
    public sealed partial class SwingFx : MonoBehaviour
    {
        // Dust rolling out from where something large came down.
        public static void Collapse(Vector3 at, float size)
        {
            // Returns with nothing emitted when the object does not exist yet, when WorldLive is
            // false, or when size is below 1.4. This return sits before Tick, so Tock is not
            // called for it.
            if (_it == null || !WorldLive || size < 1.4f) return;
            // The value from Tick is handed to Tock in the finally, which runs even when emission
            // throws partway through.
            long t0 = Tick();
            try
            {
                // Holds size / DustN between 0.5 and 3, so a result of 5 becomes 3. The scale then
                // multiplies both the count and each puff's start size.
                float scale = Mathf.Clamp(size / DustN, 0.5f, 3f);
                // EmitParams is a struct, so ep is a copy; setting its fields per particle leaves
                // FireEp unchanged.
                ParticleSystem.EmitParams ep = FireEp;
                Color ground = Ground(at);
                // Blends the sampled ground colour halfway toward a fixed light grey, so the dust
                // leans toward the ground without matching it exactly.
                ground = Color.Lerp(ground, new Color(0.62f, 0.6f, 0.56f), 0.5f);
                // Count is given the world group, the impact point and a base of 26 × scale ×
                // _it.Dn. For example, scale 2 and Dn 1 give a base of 52.
                int n = Count(Group.World, at, 26f * scale * _it.Dn);
                for (int i = 0; i < n; i++)
                {
                    Vector3 dir = UnityEngine.Random.insideUnitSphere;
                    // Folds downward directions upward and flattens them. A dir.y of -0.8 becomes
                    // 0.24, so the dust rolls outward along the ground instead of sinking.
                    dir.y = Mathf.Abs(dir.y) * 0.3f;          // spreads out, barely lifts
                    // Particles start within 0.4 × size of the point along the flattened
                    // direction, so size 5 puts them up to 2 units out.
                    ep.position = at + dir * size * 0.4f;
                    // Outward speed follows the same flattened dir, and a separate upward term
                    // keeps every particle rising a little.
                    ep.velocity = dir * Rr(0.5f, 2f) + Vector3.up * Rr(0.1f, 0.6f);
                    // When _dustLook is set, a second Rr factor varies the puff sizes further;
                    // otherwise that factor is 1.
                    ep.startSize = Rr(0.6f, 1.4f) * scale * _it.Dz * (_it._dustLook ? Rr(0.6f, 1.5f) : 1f);
                    ep.startLifetime = Rr(2.5f, 4.5f);
                    ep.rotation = Rr(0f, 360f);
                    ep.startColor = _it.DustC(ground, Rr(0.3f, 0.5f));
                    // Emits one particle per pass so that each gets its own position, velocity,
                    // size and colour.
                    _it._wDust.Emit(ep, 1);
                }
            }
            catch (Exception e) { WorldFault(e); }
            finally { Tock(t0); }
        }

        // Motes drifting in a light beam standing on a point.
        public static void BeamMotes(Vector3 top, Vector3 on, float k, float dt)
        {
            // A dt of zero or less returns early, so the rate × dt below is always positive.
            if (_it == null || dt <= 0f || !WorldLive) return;
            long t0 = Tick();
            try
            {
                ParticleSystem ps = _it._wMote;
                Vector3 mid = (top + on) * 0.5f;
                // The mote system is moved to the foot point at the beam's mid-height before
                // emitting.
                ps.transform.position = new Vector3(on.x, mid.y, on.z);
                ParticleSystem.EmitParams ep = FireEp;
                // k is clamped to 0..1, giving a rate of 40 to 120 per second that is then scaled
                // by the frame time. For example, k 0.5 and dt 0.02 give (40 + 40) × 0.02 = 1.6 as
                // the base passed to Count.
                int n = Count(Group.World, on, (40f + 80f * Mathf.Clamp01(k)) * dt);
                // Keeps the spawn height at least 1 even when top is at or below on. Particles
                // start between on.y - 0.8 and on.y + height.
                float height = Mathf.Max(1f, top.y - on.y);
                for (int i = 0; i < n; i++)
                {
                    // 6.2832 is a full turn in radians. The x and z offsets each draw their own
                    // radius from Rr, so the spread is not an exact ring.
                    float ang = Rr(0f, 6.2832f);
                    ep.position = new Vector3(on.x + Mathf.Cos(ang) * Rr(0.4f, 1.3f), on.y + Rr(-0.8f, height), on.z + Mathf.Sin(ang) * Rr(0.4f, 1.3f));
                    // Motes move only vertically, up to 0.3 in either direction.
                    ep.velocity = Vector3.up * Rr(-0.3f, 0.3f);
                    ep.startSize = Rr(0.012f, 0.03f);
                    ep.startLifetime = Rr(1.2f, 2.5f);
                    ep.rotation = 0f;
                    ep.startColor = Color.white;
                    ps.Emit(ep, 1);
                }
            }
            catch (Exception e) { WorldFault(e); }
            finally { Tock(t0); }
        }

        public static bool On
        {
            get { return _on; }
            // A repeated value does nothing. Switching off clears every particle and then calls
            // ShowKept(false); switching on only calls ShowKept(true).
            set
            {
                if (_on == value) return;
                _on = value;
                if (!value) ClearAll();
                ShowKept(value);
            }
        }

        public static bool GroupOn(Group g)
        {
            // _groupOn is indexed by the enum's integer value, so it needs one slot for each Group
            // value.
            return _groupOn[(int)g];
        }

        public static void SetGroupOn(Group g, bool v)
        {
            // Setting the same value again returns early; only a change to false clears that
            // group's particles.
            if (_groupOn[(int)g] == v) return;
            _groupOn[(int)g] = v;
            if (!v) Clear(g);
        }

        public static float Amount(Group g)
        {
            return _amount[(int)g];
        }

        public static void SetAmount(Group g, float v)
        {
            // Stored between 0 and 2, so 3 is kept as 2 and -1 as 0.
            _amount[(int)g] = Mathf.Clamp(v, 0f, 2f);
        }

        public static bool Live(Group g)
        {
            // A group is live only when the object exists, the master switch is on, and that
            // group's own flag is set.
            return _it != null && _on && _groupOn[(int)g];
        }

        public static int Version
        {
            get { return _version; }
            set
            {
                // Clamped to 1..3, so 0 becomes 1 and 5 becomes 3. A value that equals the current
                // one after clamping changes nothing.
                int v = Mathf.Clamp(value, 1, 3);
                if (v == _version) return;
                _version = v;
                // a re-mix of the systems already built, not a restart
                if (_it != null) _it.Recap();
                // Recap runs first, before any clearing. Dropping to version 1 clears kept
                // effects, and SwingPieces.Stay is true for versions 2 and 3 only.
                if (v == 1) ClearKept();
                SwingPieces.Stay = v >= 2;
            }
        }
        public static bool V2 { get { return _version >= 2; } }
        static float Fid { get { return _version < 2 ? 1f : 1.8f; } }
        static float Fine { get { return _version < 2 ? 1f : DragDrop; } }
        /// <summary>
        /// From version 2 upward the budget doubles, and the range is multiplied by SpeckLife.
        /// </summary>
        static int BudgetNow { get { return _version < 2 ? Budget : Budget * 2; } }
        static float RangeNow { get { return _version < 2 ? Range : Range * SpeckLife; } }
        public static int LiveCount { get; private set; }    // read by the stress report
        public static float OwnMs { get; private set; }

        // One object made once the first scene has loaded, kept across scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A second call finds _it set and does not make a second object.
            if (_it != null) return;
            GameObject go = new GameObject("~SwingFx");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // AddComponent runs Awake on the new component, which also sets _it.
            _it = go.AddComponent<SwingFx>();
        }

        void Awake()
        {
            // Every instance that wakes overwrites _it, so the static calls use whichever instance
            // woke last.
            _it = this;
        }

        void Start()
        {
            // Each build step has its own try, so a failure in one does not stop the later ones
            // from being built.
            try { BuildGore(); } catch (Exception e) { Debug.LogError("[SWING] effects layer · the gore's systems did not build: " + e); }
            try { BuildSpatter(); } catch (Exception e) { Debug.LogError("[SWING] effects layer · version 3's spatter did not build: " + e); }
            // These three share one try, so an exception in BuildFire skips BuildVehicles and
            // BuildWorld.
            try { BuildFire(); BuildVehicles(); BuildWorld(); } catch (Exception e) { Debug.LogError("[SWING] effects layer · a group's systems did not build: " + e); }
            // Recap runs after the builds, so it works on whatever systems were actually created.
            try { Recap(); } catch (Exception e) { Debug.LogError("[SWING] effects layer · its version: " + e); }
            // JIT every method on our own type up front, so the first effect does not hitch.
            try { foreach (System.Reflection.MethodInfo m in typeof(SwingFx).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)) if (!m.IsAbstract && !m.ContainsGenericParameters) System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle); } catch (Exception) { }
        }

        // ------------------------------------------------------------------ build

        void BuildFire()
        {
            Material smokeMat = SoftMat("fire smoke", Tex.Puff, 1.2f, 1.0f, 0f, 4.5f, 0.75f, 0.9f);
            // Only the smoke material gets this orange glow colour; the steam material built just
            // below does not.
            smokeMat.SetColor("_GlowColor", new Color(1f, 0.38f, 0.09f));
            Material stMat = SoftMat("steam", Tex.Puff, SpeckLife, 1.0f, 0f, 0f, 0.85f, 0.7f);
            Material dropMat = SoftMat("water drop", Tex.Drop, 8f, 1.0f, 0.9f, 0f, 0.4f, 1f);
            Material emberMat = GlowMat("ember", 2.6f, 6f);
            Material moltenMat = GlowMat("molten", 3.2f, 8f);
            Material sparkMat = GlowMat("spark", 4f, 8f);
            Material strandMat = GlowMat("glow strand", 2.6f, 8f);
            strandMat.mainTexture = Tex.GlowStrand;        // soft both ways: the ribbon fades at ends and edges

            // ---- smoke: drifting plume that swells and thins out
            _fSmoke = Make("Fire smoke", Group.Fire, 1200);
            { var m = _fSmoke.main; m.gravityModifier = -0.015f; }
            {
                var ltv = _fSmoke.limitVelocityOverLifetime;
                ltv.enabled = true;
                // A limit of 1000 with zero dampen never caps speed. The module is enabled only
                // for its drag of 0.45, which is applied the same whatever the particle's size.
                ltv.limit = 1000f; ltv.dampen = 0f;
                ltv.drag = 0.45f; ltv.multiplyDragByParticleSize = false;
            }
            { var sol = _fSmoke.sizeOverLifetime;
              sol.enabled = true;
              sol.size = Curve(0f, 0.45f, 0.35f, 1.2f, 1.0f, 2.4f); }
            { var col = _fSmoke.colorOverLifetime;
              col.enabled = true;
              col.color = Fade(Color.white,
                new Color(0.85f, 0.85f, 0.88f),
                0f, 0f, 0.08f, 0.9f, 0.55f, 0.55f, 1f, 0f); }
            { var rol = _fSmoke.rotationOverLifetime;
              rol.enabled = true;
              // Each particle spins at a random rate between -0.25 and 0.25, so neighbouring puffs
              // turn in opposite directions.
              rol.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f); }
            { var nz = _fSmoke.noise;
              nz.enabled = true;
              nz.strength = 0.55f; nz.frequency = 0.28f; nz.scrollSpeed = 0.15f;
              nz.octaveCount = 2;
              nz.quality = ParticleSystemNoiseQuality.Medium; }
            { var cd = _fSmoke.customData;
              cd.enabled = true;
              cd.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Vector);
              cd.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 1);
              // Gives each particle one float, carried in the Custom1 slot, that changes over its
              // lifetime along this curve.
              cd.SetVector(ParticleSystemCustomData.Custom1, 0,
                Curve(0f, 1f, 0.1f, 0.6f, 0.3f, 0.12f, 1f, 0f)); }
            Soft(_fSmoke, smokeMat, ParticleSystemRenderMode.Billboard, 0.9f);

            // ---- embers: bright cinders that tumble, cool to black, and land
            _fEmber = Make("Fire embers", Group.Fire, 900);
            { var m = _fEmber.main; m.gravityModifier = 0.25f; }
            { var ltv = _fEmber.limitVelocityOverLifetime;
              ltv.enabled = true; ltv.limit = 1000f; ltv.dampen = 0f;
              ltv.drag = 0.9f; ltv.multiplyDragByParticleSize = false; }
            { var nz = _fEmber.noise;                                      // flutter, not curl: the drag does the rising
              nz.enabled = true;
              nz.strength = 0.3f; nz.frequency = 0.9f; nz.scrollSpeed = 0.5f;
              nz.quality = ParticleSystemNoiseQuality.Low; }
            { var cl = _fEmber.colorOverLifetime;
              cl.enabled = true;
              cl.color = Ramp(
                new Color(1f, 0.92f, 0.6f), 0f,
                new Color(1f, 0.45f, 0.08f), 0.35f,
                new Color(0.75f, 0.12f, 0.02f), 0.75f,
                new Color(0.3f, 0.03f, 0f), 0f, 1f, 0.75f, 1f, 1f, 0f); }
            { var col = _fEmber.collision;
              col.enabled = true; col.type = ParticleSystemCollisionType.World;
              col.mode = ParticleSystemCollisionMode.Collision3D; col.quality = ParticleSystemCollisionQuality.Medium;
              // Uses the masks 4, 32 and 1073741824; inverting their sum lets embers hit every
              // layer except those three.
              col.collidesWith = ~((1 << 2) | (1 << 5) | (1 << 30)); col.maxCollisionShapes = 96; // all but Ignore Raycast, UI and layer 30
              // Each hit keeps 35% of the bounce and removes 10% of the ember's remaining
              // lifetime.
              col.bounce = 0.35f; col.dampen = 0.25f; col.lifetimeLoss = 0.1f;
              col.radiusScale = 0.5f; }
            var erend = _fEmber.GetComponent<ParticleSystemRenderer>();
            erend.renderMode = ParticleSystemRenderMode.Stretch;
            // Stretch mode lengthens each ember with its speed through velocityScale.
            // maxParticleSize caps its on-screen size as a fraction of the view.
            erend.velocityScale = 0.025f; erend.lengthScale = 1.3f; erend.maxParticleSize = 0.006f;
            erend.sharedMaterial = emberMat;

            // ---- molten spray: falls like lava, bounces and cools, leaves a streak
            _fMolten = Make("Laser molten", Group.Fire, 700);
            { var m = _fMolten.main; m.gravityModifier = 1.0f; }
            { var cl = _fMolten.colorOverLifetime;
              cl.enabled = true;
              cl.color = Ramp(
                new Color(1f, 0.97f, 0.85f), 0f,
                new Color(1f, 0.6f, 0.15f), 0.3f,
                new Color(0.75f, 0.13f, 0.02f), 0.75f,
                new Color(0.25f, 0.03f, 0f), 0f, 1f, 0.8f, 1f, 1f, 0f); }
            { var col = _fMolten.collision;
              col.enabled = true; col.type = ParticleSystemCollisionType.World;
              // Uses the same layer mask as the embers but High collision quality, and leaves
              // maxCollisionShapes at its default.
              col.mode = ParticleSystemCollisionMode.Collision3D; col.quality = ParticleSystemCollisionQuality.High;
              col.collidesWith = ~((1 << 2) | (1 << 5) | (1 << 30));
              col.bounce = 0.25f; col.dampen = 0.35f; col.lifetimeLoss = 0.2f;
              col.radiusScale = 0.5f; }
            {
                var tr = _fMolten.trails;
                tr.enabled = true; tr.mode = ParticleSystemTrailMode.PerParticle;
                // About 70% of molten particles get a trail, and each trail lasts 0.12 to 0.2
                // seconds.
                tr.ratio = 0.7f; tr.lifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
                tr.minVertexDistance = 0.01f;
                // Trails vanish with their particle, take its colour, and taper from full width to
                // zero.
                tr.dieWithParticles = true; tr.inheritParticleColor = true;
                tr.sizeAffectsWidth = true; tr.widthOverTrail = Curve(0f, 1f, 1f, 0f);
                tr.textureMode = ParticleSystemTrailTextureMode.Stretch;
            }
            var merend = _fMolten.GetComponent<ParticleSystemRenderer>();
            merend.renderMode = ParticleSystemRenderMode.Stretch;
            merend.velocityScale = 0.015f; merend.lengthScale = 1.2f; merend.maxParticleSize = 0.01f;
            // The strand material is shared with the spark trails, so changing it changes both.
            merend.sharedMaterial = moltenMat; merend.trailMaterial = strandMat;

            // ---- electric sparks: bright discharge streaks that bounce off surfaces
            _fSpark = Make("Electric sparks", Group.Fire, 1000);
            { var m = _fSpark.main; m.gravityModifier = 0.6f; }
            { var cl = _fSpark.colorOverLifetime;
              cl.enabled = true;
              cl.color = Ramp(
                new Color(0.9f, 0.97f, 1f), 0f,
                new Color(0.55f, 0.78f, 1f), 0.35f,
                new Color(0.35f, 0.5f, 1f), 0.7f,
                new Color(0.2f, 0.25f, 0.9f), 0f, 1f, 0.7f, 1f, 1f, 0f); }
            { var col = _fSpark.collision;
              col.enabled = true; col.type = ParticleSystemCollisionType.World;
              col.mode = ParticleSystemCollisionMode.Collision3D; col.quality = ParticleSystemCollisionQuality.Medium;
              col.collidesWith = ~((1 << 2) | (1 << 5) | (1 << 30)); col.maxCollisionShapes = 96;
              // Sparks bounce the most of these systems (0.55), and each hit removes 30% of their
              // remaining lifetime.
              col.bounce = 0.55f; col.dampen = 0.1f; col.lifetimeLoss = 0.3f;
              col.radiusScale = 0.5f; }
            { var tr = _fSpark.trails;
              tr.enabled = true; tr.mode = ParticleSystemTrailMode.PerParticle;
              tr.ratio = 0.55f; tr.lifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
              tr.minVertexDistance = 0.008f;
              tr.dieWithParticles = true; tr.inheritParticleColor = true;
              tr.sizeAffectsWidth = true; tr.widthOverTrail = Curve(0f, 0.8f, 1f, 0f);
              tr.textureMode = ParticleSystemTrailTextureMode.Stretch; }
            var sprend = _fSpark.GetComponent<ParticleSystemRenderer>();
            sprend.renderMode = ParticleSystemRenderMode.Stretch;
            sprend.velocityScale = 0.025f; sprend.lengthScale = 1.5f; sprend.maxParticleSize = 0.01f;
            sprend.sharedMaterial = sparkMat; sprend.trailMaterial = strandMat;

            // ---- steam: heavier than spray, cools fast, curls as it goes
            _fSteam = Make("Steam", Group.Fire, 500);
            { var m = _fSteam.main; m.gravityModifier = -0.05f; }               // warm vapor hangs
            { var ltv = _fSteam.limitVelocityOverLifetime;                      // cools to air quickly
              ltv.enabled = true;
              ltv.limit = 1000f;
              ltv.dampen = 0f;
              // A drag of 1.1, against 0.45 on the smoke, brings steam to a stop much sooner.
              ltv.drag = 1.1f;
              ltv.multiplyDragByParticleSize = false; }
            { var sol = _fSteam.sizeOverLifetime;
              sol.enabled = true;
              sol.size = Curve(0f, 0.4f, 1f, 2.2f); }
            { var cl = _fSteam.colorOverLifetime;
              cl.enabled = true;
              cl.color = (ParticleSystem.MinMaxGradient)Fade(Color.white, Color.white,
                0f, 0f, 0.1f, 1f, 0.5f, 0.55f, 1f, 0f); }
            { var rol = _fSteam.rotationOverLifetime;
              rol.enabled = true;
              rol.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f); }
            { var nz = _fSteam.noise;
                nz.enabled = true;
              nz.strength = 0.4f; nz.frequency = 0.5f; nz.scrollSpeed = 0.3f;
              nz.quality = ParticleSystemNoiseQuality.Low; }
            Soft(_fSteam, stMat, ParticleSystemRenderMode.Billboard, DragDrop);

            // ---- beam haze: the laser's heat wavering the air above a line

            Shader hazeShad = Shader.Find("Swing/HeatHaze");
            // Haze is built only when the shader is found, supported, and not running on WebGL.
            // Otherwise _fHaze is not assigned here, which is why the play loop checks for null.
            if (hazeShad != null && hazeShad.isSupported && Application.platform != RuntimePlatform.WebGLPlayer)
            {
                // A new material is made on each build, with a distortion strength of 0.016.
                var hazeMat = new Material(hazeShad);
                hazeMat.name = "Fx beam haze";
                hazeMat.mainTexture = Tex.Turbulence;
                hazeMat.SetFloat("_Strength", 0.016f);

                _fHaze = Make("Beam haze", Group.Fire, 240);
                var hc = _fHaze.colorOverLifetime;
                hc.enabled = true;
                hc.color = (ParticleSystem.MinMaxGradient)Fade(Color.white, Color.white,
                    0f, 0f, 0.25f, 1f, 0.7f, 0.7f, 1f, 0f);
                var hs = _fHaze.sizeOverLifetime;
                hs.enabled = true;
                hs.size = Curve(0f, 0.8f, 1f, 1.4f);
                var hazeRend = _fHaze.GetComponent<ParticleSystemRenderer>();
                hazeRend.renderMode = ParticleSystemRenderMode.Billboard;
                hazeRend.sharedMaterial = hazeMat;
                // Lets haze particles grow to half the view, far larger than the caps on the
                // streak systems.
                hazeRend.maxParticleSize = 0.5f;
            }

            // ---- water run drops: falling drops stretched along their motion
            _fSpray = Make("Water run drops", Group.Fire, 900);
            { var m = _fSpray.main; m.gravityModifier = 1.0f; }
            { var cl = _fSpray.colorOverLifetime;
              cl.enabled = true;
              cl.color = (ParticleSystem.MinMaxGradient)Fade(Color.white, Color.white,
                0f, 1f, 0.75f, 1f, 1f, 0f); }
            // Drops use Stretch rendering, and the two scales below are set after Soft so they
            // apply to it.
            Soft(_fSpray, dropMat, ParticleSystemRenderMode.Stretch, 0.03f);
            var sprayRend = _fSpray.GetComponent<ParticleSystemRenderer>();
            sprayRend.velocityScale = 0.02f;
            sprayRend.lengthScale = 1.1f;

            // ---- mist: a slow cloud gathering at the foot of a run
            _fMist = Make("Water run mist", Group.Fire, 300);
            { var m = _fMist.main; m.gravityModifier = -0.01f; }   // rides up, then thins
            { var ltv = _fMist.limitVelocityOverLifetime;
              ltv.enabled = true; ltv.limit = 1000f; ltv.dampen = 0f;
              // At 1.6, the mist has the highest drag in this group, so it gathers near its start
              // point.
              ltv.drag = 1.6f; ltv.multiplyDragByParticleSize = false; }
            { var sol = _fMist.sizeOverLifetime;
              sol.enabled = true;
              sol.size = Curve(0f, 0.5f, 1f, 2f); }
            { var cl = _fMist.colorOverLifetime;
              cl.enabled = true;
              cl.color = (ParticleSystem.MinMaxGradient)Fade(Color.white, Color.white,
                0f, 0f, 0.12f, 1f, 1f, 0f); }
            { var rol = _fMist.rotationOverLifetime;          // curl as it rides up
              rol.enabled = true;
              rol.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f); }
            Soft(_fMist, stMat, ParticleSystemRenderMode.Billboard, DragDrop);

            // Only systems that exist are started. Play(true) also starts any child systems.
            foreach (ParticleSystem ps in new[] { _fSmoke, _fEmber, _fMolten, _fSpark, _fSteam, _fHaze, _fSpray, _fMist })
                if (ps != null) ps.Play(true);
        }
    }
}
