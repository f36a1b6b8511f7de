/*
 * Holds the effects layer's static settings and the gore, spark, water, rotor-wash and spatter
 * emitters. Each public static call checks that the instance _it exists and its group is live,
 * then forwards to an instance method inside try/catch, so a throw is logged once for its group
 * and the frame goes on; Tick and Tock bracket the work. BuildGore and BuildSpatter create the
 * particle systems, and RecapGore resizes their caps by version. In version 3, Spatter emits
 * specks and casts rays, and LayStain writes quads into per-cell StainBatch meshes. SpatterFrame
 * resets the per-frame stain quota, runs the pending jets and uploads the changed meshes;
 * ClearSpatter destroys all batches and jets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The effects layer's settings' switches, the gore and spatter systems, wounds, zaps, the water
    /// run and rotor wash.
    /// </summary>
    public sealed partial class SwingFx : MonoBehaviour
    {
        /// <summary>The effects' look by its number, 1 to 3, as the settings row sets Version.</summary>
        public readonly struct Look
        {
            /// <summary>
            /// Wraps an int with no range check; the explicit cast in and the implicit cast out let
            /// a Look stand wherever an int is read.
            /// </summary>
            private readonly int _n;
            private Look(int n) { _n = n; }
            public static explicit operator Look(int n) => new Look(n);
            public static implicit operator int(Look look) => look._n;
        }

        /// <summary>
        /// Runs once before any static member is used, so the groups, colours and vertex-stream
        /// lists exist before BuildGore or BuildSpatter read them.
        /// </summary>
        static SwingFx()
        {
            _on = true;
            _groupOn = new bool[GroupCount];
            _amount = new float[GroupCount];
            // Every group starts switched on at an amount of 1.
            for (int i = 0; i < GroupCount; i++) { _groupOn[i] = true; _amount[i] = 1f; }
            // The settings' defaults: 4000 particles at once, 140 m of reach, version 1.
            Budget = 4000;
            Range = 140f;
            _version = 1;
            Fresh = new Color(0.42f, 0.02f, 0.03f);
            Dark = new Color(0.17f, 0.005f, 0.01f);
            Meat = new Color(0.55f, 0.13f, 0.12f);
            Froth = new Color(0.72f, 0.28f, 0.27f);
            // Above 6 m/s a body is thrown, not dripping (a plausible value; none is read off).
            DripFast = 6f;
            StainK = 1f;
            // GoopStreams adds UV2 to the four streams of SoftStreams and is set on the goop and
            // gob mesh renderers in BuildGore; the list order fixes the vertex layout the material
            // receives.
            SoftStreams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };
            GoopStreams = new List<ParticleSystemVertexStream> { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV, ParticleSystemVertexStream.UV2 };
            IdNow = Shader.PropertyToID("_Now");   // chosen: nothing reads it
        }

        // ----- the settings' switches

        public static bool Layer { get => On; set => On = value; }
        /// <summary>
        /// The value is rounded and floored at zero: 2500.6 stores 2501, and -3 stores 0.
        /// </summary>
        public static float ParticleBudget { get => Budget; set => Budget = Mathf.Max(0, Mathf.RoundToInt(value)); }
        public static int AliveParticles => LiveCount;
        public static float Reach { get => Range; set => Range = Mathf.Max(0f, value); }
        /// <summary>0 is the old look, 1 the new, for the fire's tongues.</summary>
        public static int FlameStyle { get => SwingFire.OldFlames ? 0 : 1; set => SwingFire.OldFlames = value == 0; }
        /// <summary>
        /// Like FlameStyle, these map a style number to an Old flag: only 0 sets the flag, any
        /// other value clears it, and reading gives back 0 or 1.
        /// </summary>
        public static int SmokeStyle { get => SwingFire.OldSmoke ? 0 : 1; set => SwingFire.OldSmoke = value == 0; }
        public static int BlastFireball { get => SwingBlast.OldBall ? 0 : 1; set => SwingBlast.OldBall = value == 0; }
        public static int BlastSparks { get => SwingBlast.OldParts ? 0 : 1; set => SwingBlast.OldParts = value == 0; }
        /// <summary>
        /// Negative exposures are stored as 0.
        /// </summary>
        public static float FireExposure { get => SwingPostFX.FireExposure; set => SwingPostFX.FireExposure = Mathf.Max(0f, value); }
        /// <summary>The gore mist in percent; 100 is MistK 1.</summary>
        public static float MistDensity { get => MistK * 100f; set => MistK = Mathf.Max(0f, value) / 100f; }

        /// <summary>
        /// These can be read from outside but set only inside this class.
        /// </summary>
        public static float LastGoreForce { get; private set; }
        public static int LastGoreChunks { get; private set; }
        public static Spat LastGoreKind { get; private set; }

        /// <summary>Version 3 lays spatter stains, so its marks refill slower (0.6, a plausible value).</summary>
        static float MarksRate => V3 ? 0.6f : 1f;

        /// <summary>
        /// GoreLive also needs _goop, which BuildGore makes, so gore calls do nothing before the
        /// systems are built.
        /// </summary>
        static bool GoreLive => Live(Group.Gore) && _it._goop != null;
        static bool VehLive => Live(Group.Vehicles) && _it._vSmoke != null;

        /// <summary>
        /// Only the first gore exception is logged because _goreFaulted latches. Later throws are
        /// still caught by the callers but pass silently.
        /// </summary>
        static void GoreFault(Exception e)
        {
            if (_goreFaulted) return;
            _goreFaulted = true;
            Debug.LogError("[SWING] effects layer · gore: " + e);
        }

        /// <summary>
        /// Same latch as GoreFault, kept separately for the vehicle group.
        /// </summary>
        static void VehFault(Exception e)
        {
            if (_vehFaulted) return;
            _vehFaulted = true;
            Debug.LogError("[SWING] effects layer · vehicles: " + e);
        }

        // ----- gore calls

        /// <summary>A burst of gore at a point, thrown along dir; the kind comes from the hint As set this frame.</summary>
        public static void Gore(Vector3 at, Vector3 dir, float force, int chunks)
        {
            if (_it == null || !GoreLive) return;
            // Tock runs in the finally, so the timing closes even when the work throws.
            long t = Tick();
            // Negative force and chunk counts become 0. TakeHint is read at call time, so the kind
            // set this frame goes with this burst.
            try { _it.DoGore(at, dir, Mathf.Max(0f, force), Mathf.Max(0, chunks), TakeHint()); }
            catch (Exception e) { GoreFault(e); }
            finally { Tock(t); }
        }

        /// <summary>Takes over a flesh sliver as goop; true when it did, and the caller drops the sliver.</summary>
        public static bool Goop(Transform t, Vector3 v)
        {
            // Returns false when the sliver lies further from the eye than RangeNow, so the caller
            // keeps it; a throw also returns false.
            if (_it == null || t == null || !GoreLive || FromEye(t.position) > RangeNow) return false;
            long t0 = Tick();
            try { _it.ChunkToGoop(t.position, t.lossyScale, v); return true; }
            catch (Exception e) { GoreFault(e); return false; }
            finally { Tock(t0); }
        }

        /// <summary>A wound on a part: a puff of mist and a dripper riding the part; a chest wound also spurts.</summary>
        public static void Wound(Transform part, Vector3 at, Vector3 dir, float force, bool chest)
        {
            if (_it == null || part == null || !GoreLive) return;
            long t = Tick();
            try
            {
                // A near-zero direction falls back to straight down.
                var way = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
                // Force is clamped to 0.3..3. At force 1, mist size is 0.25, Drip gets 6 and 5 and
                // a scale of 1. At force 10, k is 3: mist 0.75, Drip gets 10 and 15 and a scale of
                // 1.6.
                var k = Mathf.Clamp(force, 0.3f, 3f);
                _it.Mist(at, way, 0.25f * k, true);
                // The last argument is true only for wounds that are not on the chest.
                _it.Drip(part, at, 4f + 2f * k, 5f * k, Fresh, Mathf.Clamp(k, 0.6f, 1.6f), !chest);
                // The jet points against the hit direction. AddJet itself does nothing outside
                // version 2.
                if (chest) _it.AddJet(at, -way, k);
            }
            catch (Exception e) { GoreFault(e); }
            finally { Tock(t); }
        }

        /// <summary>A torn place: a heavy dripper on what tore (when given) and a fine mist.</summary>
        public static void Torn(Transform t, Vector3 at, float k)
        {
            if (_it == null || !GoreLive) return;
            long t0 = Tick();
            try
            {
                // At k 1, Drip gets 8 and 9 and a colour 30% of the way from Fresh toward Dark.
                k = Mathf.Clamp(k, 0.2f, 2f);
                // Without a transform only the mist is made.
                if (t != null) _it.Drip(t, at, 5f + 3f * k, 9f * k, Color.Lerp(Fresh, Dark, 0.3f), k, false);
                _it.Mist(at, Vector3.down, 0.35f * k, true);
            }
            catch (Exception e) { GoreFault(e); }
            finally { Tock(t0); }
        }

        // ----- fire-group calls

        /// <summary>An electric discharge: bright sparks thrown mostly along dir.</summary>
        public static void Zap(Vector3 at, Vector3 dir, float k)
        {
            // Zap needs the fire group live, a spark system, and the point within RangeNow of the
            // eye.
            if (_it == null || !FireLive || _it._fSpark == null || FromEye(at) > RangeNow) return;
            long t0 = Tick();
            try
            {
                k = Mathf.Clamp(k, 0.05f, 3f);
                var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
                // EmitParams is a struct, so ep is a copy; setting its fields in the loop leaves
                // FireEp unchanged.
                var ep = FireEp;
                // Count gets a base of 40 × k, so 40 sparks are asked for at k 1.
                int n = Count(Group.Fire, at, 40f * k);
                for (int i = 0; i < n; i++)
                {
                    ep.position = at + UnityEngine.Random.insideUnitSphere * 0.05f * k;
                    // The direction is jittered by up to 0.9 and then normalised, so sparks lean
                    // along d but can go wide. Speed scales with the square root of k: k 0.25
                    // gives half speed.
                    ep.velocity = (d + UnityEngine.Random.insideUnitSphere * 0.9f).normalized * Rr(2f, 7f) * Mathf.Sqrt(k);
                    ep.startSize = Rr(0.004f, 0.01f) * Fine;
                    ep.startLifetime = Rr(0.15f, 0.5f);
                    ep.rotation = 0f;
                    ep.startColor = Color.white;
                    _it._fSpark.Emit(ep, 1);
                }
            }
            catch (Exception x) { FireFault(x); }
            finally { Tock(t0); }
        }

        /// <summary>Running on water: drops thrown back and up from the feet, and mist at the foot of the run, by speed.</summary>
        public static void WaterRun(bool on, Vector3 at, Vector3 back, float speed, float dt)
        {
            // Returns early when off, without a frame time, when the fire group is down, or when
            // there is no spray system.
            if (!on || _it == null || dt <= 0f || !FireLive || _it._fSpray == null) return;
            // Nothing below 2 m/s, full from 12.
            float k = Mathf.Clamp01((speed - 2f) / 10f);
            // k of 0.01 is a speed of 2.1 m/s, so anything slower makes nothing.
            if (k <= 0.01f) return;
            long t0 = Tick();
            try
            {
                var b = back.sqrMagnitude > 1e-6f ? back.normalized : Vector3.back;
                var ep = FireEp;
                // The rate is per second times dt. At 12 m/s and 60 frames a second, 90 × 1 ×
                // 0.0167 ≈ 1.5 drops are asked for each frame.
                int n = Count(Group.Fire, at, 90f * k * dt);
                for (int i = 0; i < n; i++)
                {
                    ep.position = at + UnityEngine.Random.insideUnitSphere * 0.2f;
                    // Velocity mixes a push backward, a lift upward (both growing with k) and a
                    // random jitter of up to 0.6.
                    ep.velocity = b * Rr(1f, 3f) * (0.5f + k) + Vector3.up * Rr(1.5f, 4f) * (0.5f + 0.5f * k) + UnityEngine.Random.insideUnitSphere * 0.6f;
                    ep.startSize = Rr(0.015f, 0.04f) * Fine;
                    ep.startLifetime = Rr(0.5f, 1f);
                    ep.rotation = 0f;
                    ep.startColor = new Color(0.86f, 0.92f, 0.96f, Rr(0.5f, 0.85f));
                    _it._fSpray.Emit(ep, 1);
                }
                // This return is inside the try, so Tock still runs in the finally.
                if (_it._fMist == null) return;
                int m = Count(Group.Fire, at, 10f * k * dt);
                for (int i = 0; i < m; i++)
                {
                    ep.position = at + b * Rr(0.3f, 1.2f) + Vector3.up * 0.2f;
                    ep.velocity = b * Rr(0.3f, 1f) + Vector3.up * Rr(0.2f, 0.6f);
                    ep.startSize = Rr(0.5f, 1.1f);
                    ep.startLifetime = Rr(1f, 2f);
                    ep.rotation = Rr(0f, 360f);
                    // The mist's alpha is scaled by k, so it thins out near the low end of the
                    // speed range.
                    ep.startColor = new Color(0.92f, 0.95f, 0.97f, Rr(0.2f, 0.35f) * k);
                    _it._fMist.Emit(ep, 1);
                }
            }
            catch (Exception x) { FireFault(x); }
            finally { Tock(t0); }
        }

        // ----- rotor wash

        private SwingHeliRig[] _rotorRigs = new SwingHeliRig[0];
        /// <summary>
        /// The time of the next rig lookup. It starts at 0, so the first call looks the rigs up.
        /// </summary>
        private float _rotorsAt;

        /// <summary>Rotor wash under every spooled helicopter; the list of rigs is looked up once a second.</summary>
        void Rotors(float dt)
        {
            if (_vWash == null) return;
            if (Time.time >= _rotorsAt)
            {
                _rotorsAt = Time.time + 1f;
                // A rig spawned after a lookup waits up to a second before it gets wash. A
                // destroyed rig compares equal to null and is skipped below.
                _rotorRigs = FindObjectsByType<SwingHeliRig>(FindObjectsSortMode.None);
            }
            var ep = FireEp;
            foreach (var r in _rotorRigs)
            {
                // Under a third of spool the rotor moves too little air to raise anything.
                if (r == null || !r.isActiveAndEnabled || r.Rotor < 0.3f) continue;
                // Without a main rotor the wash centres on the rig's own transform.
                var hub = r.MainRotor != null ? r.MainRotor.position : r.transform.position;
                // Passing dt × Rotor scales the wash amount with spool.
                Wash(hub, r.transform, dt * r.Rotor, ref ep);
            }
        }

        // ----- the gore systems

        void BuildGore()
        {
            // Goop and gobs share this material.
            var goopMat = GoopMat(0.85f, 0.2f);
            var dropMat = SoftMat("blood drop", Tex.Drop, 8f, 1f, 0.9f, 0f, 0.4f, 1f);
            var mistMat = SoftMat("blood mist", Tex.Puff, 1.2f, 1f, 0f, 0f, 0.8f, 0.8f);

            // goop: blobs that fly, land and leave marks through GoopHit
            _goop = Make("Gore goop", Group.Gore, 900);
            { var m = _goop.main; m.gravityModifier = 1f; m.startSize3D = true; }
            { var col = _goop.collision;
              // With no bounce and a lifetimeLoss of 1, a goop particle dies on its first hit, so
              // GoopHit gets one event per blob.
              col.enabled = true; col.type = ParticleSystemCollisionType.World;
              col.mode = ParticleSystemCollisionMode.Collision3D; col.quality = ParticleSystemCollisionQuality.Medium;
              col.collidesWith = GoreMask; col.maxCollisionShapes = 96;
              col.bounce = 0f; col.dampen = 1f; col.lifetimeLoss = 1f; col.radiusScale = 0.5f; }
            var gr = _goop.GetComponent<ParticleSystemRenderer>();
            gr.renderMode = ParticleSystemRenderMode.Mesh;
            gr.mesh = Tex.Blob;
            gr.sharedMaterial = goopMat;
            gr.alignment = ParticleSystemRenderSpace.World;
            gr.SetActiveVertexStreams(GoopStreams);
            // Hits attaches a SwingFxHits component that hands each collision to GoopHit.
            Hits(_goop, GoopHit);
            // The splash is a collision sub-emitter of the goop, so every goop hit also throws
            // small stretched drops.
            _goopSplat = MakeSub("Gore splash", Group.Gore, 300, _goop, ParticleSystemSubEmitterType.Collision, 1, 3);
            { var m = _goopSplat.main;
              m.startLifetime = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
              m.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
              m.startSize = new ParticleSystem.MinMaxCurve(0.003f, 0.008f);
              m.startColor = Fresh;
              m.gravityModifier = 1.2f; }
            Soft(_goopSplat, dropMat, ParticleSystemRenderMode.Stretch, 0.015f);

            // gobs: landed goop, lying where it fell and kept when it settles
            _gobs = Make("Gore gobs", Group.Gore, MostGobs);
            { var m = _gobs.main; m.gravityModifier = 0f; m.startSize3D = true; m.startRotation3D = true; }
            var br = _gobs.GetComponent<ParticleSystemRenderer>();
            br.renderMode = ParticleSystemRenderMode.Mesh;
            br.mesh = Tex.Gob;
            br.sharedMaterial = goopMat;
            br.alignment = ParticleSystemRenderSpace.World;
            br.SetActiveVertexStreams(GoopStreams);
            Settles(_gobs, Tex.Gob, goopMat);

            // drips: single drops that fall and splat on what faces up through DripHit
            _drip = Make("Gore drips", Group.Gore, 600);
            { var m = _drip.main; m.gravityModifier = 1f; }
            { var col = _drip.collision;
              col.enabled = true; col.type = ParticleSystemCollisionType.World;
              col.mode = ParticleSystemCollisionMode.Collision3D; col.quality = ParticleSystemCollisionQuality.Low;
              col.collidesWith = GoreMask; col.maxCollisionShapes = 64;
              col.bounce = 0f; col.dampen = 1f; col.lifetimeLoss = 1f; col.radiusScale = 0.5f; }
            Soft(_drip, dropMat, ParticleSystemRenderMode.Stretch, 0.02f);
            // The drips use the same die-on-hit collision as the goop, so DripHit sees each drop
            // once.
            Hits(_drip, DripHit);

            // mist: a soft red cloud that swells and thins
            _mist = Make("Gore mist", Group.Gore, 400);
            { var m = _mist.main; m.gravityModifier = 0.02f; }
            { var ltv = _mist.limitVelocityOverLifetime;
              // The limit of 1000 sits far above any speed emitted here, so only the drag of 2
              // acts and slows the mist.
              ltv.enabled = true; ltv.limit = 1000f; ltv.dampen = 0f; ltv.drag = 2f; ltv.multiplyDragByParticleSize = false; }
            { var sol = _mist.sizeOverLifetime; sol.enabled = true; sol.size = Curve(0f, 0.5f, 1f, 1.8f); }
            { var col = _mist.colorOverLifetime; col.enabled = true; col.color = Fade(Color.white, Color.white, 0f, 0f, 0.1f, 1f, 1f, 0f); }
            Soft(_mist, mistMat, ParticleSystemRenderMode.Billboard, 0.6f);

            // spray: fine fast drops
            _spray = Make("Gore spray", Group.Gore, 1200);
            { var m = _spray.main; m.gravityModifier = 1f; }
            Soft(_spray, dropMat, ParticleSystemRenderMode.Stretch, 0.02f);
            var sr = _spray.GetComponent<ParticleSystemRenderer>();
            // Drops stretch by speed (velocityScale) and by a fixed 1.2 (lengthScale).
            sr.velocityScale = 0.02f; sr.lengthScale = 1.2f;

            // The splash is left out of this list; as a sub-emitter of the goop, it is started
            // along with it by Play(true).
            foreach (var ps in new[] { _goop, _gobs, _drip, _mist, _spray })
                if (ps != null) ps.Play(true);
        }

        /// <summary>
        /// The wants delegate reads GoreLive each time it is checked, so turning gore off later
        /// stops the hit handling without rebuilding.
        /// </summary>
        static void Hits(ParticleSystem ps, Action<ParticleCollisionEvent> onHit)
        {
            var h = ps.gameObject.AddComponent<SwingFxHits>();
            h.ps = ps;
            h.onHit = onHit;
            h.wants = () => GoreLive;
        }

        /// <summary>The gore caps follow the version: version 1 keeps fewer gobs and drips.</summary>
        void RecapGore()
        {
            // Outside version 2, gobs keep half of MostGobs and drips keep 300. Specks are capped
            // at 0 outside version 3, so none can live.
            if (_gobs != null) { var m = _gobs.main; m.maxParticles = V2 ? MostGobs : MostGobs / 2; }
            if (_drip != null) { var m = _drip.main; m.maxParticles = V2 ? 600 : 300; }
            if (_specks != null) { var m = _specks.main; m.maxParticles = V3 ? 2400 : 0; }
        }

        /// <summary>In version 3 a small sliver turns to a spit of spray rather than a blob; true when it did.</summary>
        bool SliverToSpray(Vector3 at, Vector3 v, float ml)
        {
            // Slivers under 2 cm across (a plausible cut) go to spray.
            if (ml > 0.02f || _spray == null) return false;
            // A fresh EmitParams is used here, not FireEp, so no fire defaults carry over.
            var ep = new ParticleSystem.EmitParams();
            // A 2 cm sliver asks Count for 2 + 3 = 5 drops, and a 1 cm sliver for 3.5.
            int n = Count(Group.Gore, at, 2f + ml * 150f);
            for (int i = 0; i < n; i++)
            {
                ep.position = at + UnityEngine.Random.insideUnitSphere * 0.01f;
                ep.velocity = v * Rr(0.6f, 1f) + UnityEngine.Random.insideUnitSphere * 0.8f;
                ep.startSize = Rr(0.004f, 0.01f);
                ep.startLifetime = Rr(0.4f, 0.9f);
                ep.startColor = Color.Lerp(Fresh, Dark, UnityEngine.Random.value * 0.4f);
                _spray.Emit(ep, 1);
            }
            // Returns true even when Count yields no drops, so the sliver is still consumed.
            return true;
        }

        // ----- jets: pulses of blood from a wound over a short time

        void AddJet(Vector3 at, Vector3 axis, float k)
        {
            // Jets run only in version 2 and up, with at most 64 at once; further jets are dropped
            // without notice.
            if (!V2 || _jets.Count >= 64) return;
            var a = axis.sqrMagnitude > 1e-6f ? axis.normalized : Vector3.up;
            // Frame yields two more axes, b1 and b2, which JetFrame uses to spread drops sideways
            // from the axis.
            Frame(a, out var b1, out var b2);
            // At k 1 the jet asks for 14 × Share drops spread over 1.2 s and is removed by 3 s at
            // the latest.
            _jets.Add(new Jet
            {
                at = at, axis = a, b1 = b1, b2 = b2, cone = 0.18f, skew = Rr(-0.1f, 0.1f),
                spLo = 1.5f * k, spHi = 3.2f * k, dLo = 0.006f, dHi = 0.014f, px = Fine, alpha = 1f,
                t0 = Time.time, dur = 0.8f + 0.4f * k, maxAge = 2f + k, total = Mathf.RoundToInt(14f * k * Share(Group.Gore, at)),
            });
        }

        void JetFrame()
        {
            // Without a spray system, pending jets are discarded rather than kept.
            if (_spray == null) { _jets.Clear(); return; }
            float now = Time.time;
            // Walking backward lets RemoveAt drop a jet without skipping the next one.
            for (int i = _jets.Count - 1; i >= 0; i--)
            {
                var j = _jets[i];
                float age = now - j.t0;
                // A jet ends at its maximum age or once all its drops are out, whichever comes
                // first.
                if (age >= j.maxAge || j.done >= j.total) { _jets.RemoveAt(i); continue; }
                // Drops come out in step with the share of the jet's duration gone by.
                int due = Mathf.Min(j.total, Mathf.CeilToInt(j.total * Mathf.Clamp01(age / Mathf.Max(0.05f, j.dur))));
                for (; j.done < due; j.done++)
                {
                    // The skew shifts the b1 spread off centre, so each jet's narrow fan (cone
                    // 0.18) leans to one side.
                    var d = (j.axis + (j.b1 * (Rr(-1f, 1f) + j.skew) + j.b2 * Rr(-1f, 1f)) * j.cone).normalized;
                    _jep.position = j.at;
                    _jep.velocity = d * Rr(j.spLo, j.spHi);
                    _jep.startSize = Rr(j.dLo, j.dHi) * j.px;
                    _jep.startLifetime = Rr(1.2f, 2f);
                    _jep.startColor = new Color(Fresh.r, Fresh.g, Fresh.b, j.alpha);
                    _spray.Emit(_jep, 1);
                }
                // Writing j back keeps the advanced done count in the list, whether Jet is a class
                // or a struct.
                _jets[i] = j;
            }
        }

        // ----- version 3's spatter: specks in the air and stains laid where they reach

        void BuildSpatter()
        {
            var dropMat = SoftMat("blood speck", Tex.Drop, 8f, 1f, 0.9f, 0f, 0.4f, 1f);
            _specks = Make("Gore specks", Group.Gore, 2400);
            { var m = _specks.main; m.gravityModifier = 1f; }
            { var ltv = _specks.limitVelocityOverLifetime;
              ltv.enabled = true; ltv.limit = 1000f; ltv.dampen = 0f; ltv.drag = DragSpeck; ltv.multiplyDragByParticleSize = false; }
            Soft(_specks, dropMat, ParticleSystemRenderMode.Stretch, 0.02f);
            _fine = Make("Gore fine", Group.Gore, 800);
            { var m = _fine.main; m.gravityModifier = 0.3f; }
            Soft(_fine, dropMat, ParticleSystemRenderMode.Billboard, 0.01f);

            Shaders();
            // Falls back to the Sprites/Default shader when _softSh is null.
            var sh = _softSh != null ? _softSh : Shader.Find("Sprites/Default");
            _spatMat = new Material(sh) { name = "Fx spatter", mainTexture = Tex.Spatter, renderQueue = 2981 };
            if (_quadTris == null)
            {
                // The triangle index list is built once and shared by every batch. Quad q uses
                // vertices 4q..4q+3 as two triangles; q 1 gives (4,6,5) and (4,7,6).
                _quadTris = new int[StainsBatch * 6];
                for (int q = 0; q < StainsBatch; q++)
                {
                    int b = q * 4, t = q * 6;
                    _quadTris[t] = b; _quadTris[t + 1] = b + 2; _quadTris[t + 2] = b + 1;
                    _quadTris[t + 3] = b; _quadTris[t + 4] = b + 3; _quadTris[t + 5] = b + 2;
                }
            }
            _specks.Play(true);
            _fine.Play(true);
        }

        /// <summary>Version 3's spatter from one gore burst: specks thrown by the hit's kind, and stains where rays along the spray reach a still surface.</summary>
        void Spatter(Vector3 at, Vector3 way, float force, int chunks, Spat kind)
        {
            if (_specks == null) return;
            var k = Mathf.Clamp(force, 0.3f, 3f);
            // Entry wounds blow back toward the shooter; cuts fan along the slash; blows and bites splash round.
            Vector3 axis = kind == Spat.Entry ? -way : kind == Spat.Cut && _slash.sqrMagnitude > 1e-6f ? _slash.normalized : way;
            // The cone is 1 for blows and bites, 0.35 for through and exit hits, and 0.55 for the
            // rest.
            float cone = kind == Spat.Blow || kind == Spat.Bite ? 1f : kind == Spat.Through || kind == Spat.Exit ? 0.35f : 0.55f;
            var ep = new ParticleSystem.EmitParams();
            // Only the first 12 chunks count. At force 1 with 4 chunks and StainK 1, Count gets
            // (12 + 12) × 1 = 24.
            int n = Count(Group.Gore, at, (12f + Mathf.Min(chunks, 12) * 3f) * Mathf.Sqrt(k) * StainK);
            for (int i = 0; i < n; i++)
            {
                var d = (axis + UnityEngine.Random.insideUnitSphere * cone).normalized;
                ep.position = at + UnityEngine.Random.insideUnitSphere * 0.02f;
                ep.velocity = d * Rr(1.5f, 6f) * Mathf.Sqrt(k);
                ep.startSize = Rr(0.003f, 0.009f) * Fine;
                ep.startLifetime = Rr(0.5f, 1.2f);
                ep.startColor = Color.Lerp(Fresh, Dark, UnityEngine.Random.value * 0.5f);
                _specks.Emit(ep, 1);
            }
            int fine = Count(Group.Gore, at, 6f * k);
            for (int i = 0; i < fine && _fine != null; i++)
            {
                ep.position = at;
                ep.velocity = (axis + UnityEngine.Random.insideUnitSphere).normalized * Rr(0.5f, 2f);
                ep.startSize = Rr(0.002f, 0.004f);
                ep.startLifetime = Rr(0.3f, 0.7f);
                ep.startColor = Froth;
                _fine.Emit(ep, 1);
            }
            // Stain rays reach further with force: 2.5 m at force 1.
            int rays = Mathf.Clamp(2 + chunks, 2, 8);
            // Force 4 clamps to k 3, giving 2.5 × 1.73 ≈ 4.3 m.
            float reach = 2.5f * Mathf.Sqrt(k);
            for (int i = 0; i < rays; i++)
            {
                // A downward bias of 0.3 tilts rays toward floors.
                var d = (axis + UnityEngine.Random.insideUnitSphere * cone + Vector3.down * 0.3f).normalized;
                if (!Physics.Raycast(at, d, out var hit, reach, GoreMask, QueryTriggerInteraction.Ignore)) continue;
                // Surfaces with a rigidbody are skipped, because a stain is a fixed mesh under the
                // keep root and could not follow a moving body.
                if (hit.collider != null && hit.collider.attachedRigidbody != null) continue;
                // near runs from 1 at the burst down to 0 at full reach, so the size factor 0.5 +
                // near falls from 1.5 to 0.5.
                float near = 1f - hit.distance / reach;
                LayStain(hit.point, hit.normal, Rr(0.05f, 0.14f) * (0.5f + near) * Mathf.Sqrt(k), kind);
            }
        }

        void LayStain(Vector3 p, Vector3 n, float size, Spat kind)
        {
            // _stainsFrame caps stains per frame at StainsAFrame; SpatterFrame resets it.
            if (_spatMat == null || _stainsFrame >= StainsAFrame) return;
            if (n.sqrMagnitude < 1e-6f) return;
            n.Normalize();
            // The oldest batch goes when the total would pass the cap.
            while (StainCount + 1 > MostStains && _stainBatches.Count > 0) DropStainBatch(0);
            var b = StainFor(p);
            // Normals with y above 0.55 are floors, and those between -0.3 and 0.55 are walls.
            // Ceilings take the spun branch but are counted as neither.
            bool floor = n.y > 0.55f, wall = !floor && n.y > -0.3f;
            Frame(n, out var t1, out var t2);
            if (wall)
            {
                // On a wall the cell's runs point down the surface.
                t2 = Vector3.ProjectOnPlane(Vector3.down, n).normalized;
                t1 = Vector3.Cross(n, t2);
            }
            else
            {
                var spin = Quaternion.AngleAxis(Rr(0f, 360f), n);
                t1 = spin * t1; t2 = spin * t2;
            }
            // Atlas rows: 0-1 splats, 2-3 splats with runs, 4-7 droplet sprays (the texture is flipped, row 0 on top).
            int row = wall ? 2 + UnityEngine.Random.Range(0, 2) : kind == Spat.Through || kind == Spat.Exit ? 4 + UnityEngine.Random.Range(0, 4) : UnityEngine.Random.Range(0, 2);
            int colm = UnityEngine.Random.Range(0, 4);
            // For example, row 2 and column 1 give u0 0.25 and v0 = 1 − 3/8 = 0.625; the cell
            // spans v 0.625 to 0.75.
            float u0 = colm * 0.25f, v0 = 1f - (row + 1) / 8f;
            // The quad is lifted 4 to 6 mm off the surface along its normal.
            var centre = p + n * (0.004f + UnityEngine.Random.value * 0.002f);
            // StainFor only returns batches with room, so b.n × 4 is always within the batch's
            // arrays.
            int i = b.n * 4;
            float h = size * 0.5f;
            b.v[i] = centre - t1 * h - t2 * h; b.v[i + 1] = centre + t1 * h - t2 * h;
            b.v[i + 2] = centre + t1 * h + t2 * h; b.v[i + 3] = centre - t1 * h + t2 * h;
            b.uv[i] = new Vector2(u0, v0 + 0.125f); b.uv[i + 1] = new Vector2(u0 + 0.25f, v0 + 0.125f);
            b.uv[i + 2] = new Vector2(u0 + 0.25f, v0); b.uv[i + 3] = new Vector2(u0, v0);
            var c = (Color32)Color.Lerp(Fresh, Dark, UnityEngine.Random.value * 0.35f);
            // The birth time and a random value go into UV channel 1 when SpatterFrame uploads the
            // mesh.
            var born = new Vector2(Time.time, UnityEngine.Random.value);
            for (int k = 0; k < 4; k++)
            {
                b.nrm[i + k] = n; b.c[i + k] = c; b.born[i + k] = born;
                // The first vertex of a batch's first quad resets the bounds; after that they only
                // grow.
                b.lo = b.n == 0 && k == 0 ? b.v[i] : Vector3.Min(b.lo, b.v[i + k]);
                b.hi = b.n == 0 && k == 0 ? b.v[i] : Vector3.Max(b.hi, b.v[i + k]);
            }
            // dirty makes SpatterFrame rebuild this mesh once this frame, however many stains were
            // added.
            b.n++; b.dirty = true;
            _stainsFrame++;
            StainCount++; StainsLaid++;
            if (floor) StainsFloor++; else if (wall) StainsWall++;
        }

        StainBatch StainFor(Vector3 at)
        {
            // Cell indices are offset by 100000 to keep them positive before gx goes into the high
            // 32 bits and gz into the low; a cell index of -1 becomes 99999.
            long gx = Mathf.FloorToInt(at.x / KeepCell) + 100000, gz = Mathf.FloorToInt(at.z / KeepCell) + 100000;
            long key = (gx << 32) | gz;
            // A full batch is not reused. The new batch takes its key in _openStains, while the
            // full one stays in _stainBatches until it is dropped.
            if (_openStains.TryGetValue(key, out var b) && b != null && b.go != null && b.n < StainsBatch) return b;
            // The keep root is made on first use, under this object.
            if (_keepRoot == null)
            {
                var root = new GameObject("Kept"); _keepRoot = root.transform;
                _keepRoot.SetParent(transform, false);
            }
            b = new StainBatch { key = key };
            b.go = new GameObject("Stains", typeof(MeshFilter), typeof(MeshRenderer));
            b.go.transform.SetParent(_keepRoot, false);
            // DontSave keeps the mesh out of saved scenes; MarkDynamic suits its rewriting on
            // every dirty frame.
            b.mesh = new Mesh { name = "Stains", hideFlags = HideFlags.DontSave };
            b.mesh.MarkDynamic();
            b.go.GetComponent<MeshFilter>().sharedMesh = b.mesh;
            var mr = b.go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _spatMat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            _openStains[key] = b; _stainBatches.Add(b);
            return b;
        }

        void DropStainBatch(int index)
        {
            var b = _stainBatches[index];
            _stainBatches.RemoveAt(index);
            StainCount -= b.n;
            // The map entry is removed only if it still points to this batch, since a full batch
            // may already have been replaced under the same key.
            if (_openStains.TryGetValue(b.key, out var ob) && ob == b) _openStains.Remove(b.key);
            if (b.go != null) Destroy(b.go);
            if (b.mesh != null) Destroy(b.mesh);
        }

        /// <summary>Each frame: the jets' drops, and the stain meshes that changed.</summary>
        void SpatterFrame(float dt)
        {
            // Resetting here gives LayStain a fresh quota each frame.
            _stainsFrame = 0;
            JetFrame();
            for (int i = 0; i < _stainBatches.Count; i++)
            {
                var b = _stainBatches[i];
                if (!b.dirty || b.mesh == null) continue;
                b.dirty = false;
                // Clear drops the old triangles first, so the new vertex array is not checked
                // against them.
                b.mesh.Clear();
                b.mesh.vertices = b.v;
                b.mesh.normals = b.nrm;
                b.mesh.colors32 = b.c;
                b.mesh.SetUVs(0, b.uv);
                b.mesh.SetUVs(1, b.born);
                b.mesh.SetTriangles(_quadTris, 0, false);
                // The bounds are padded by 0.01, so a set of stains lying flat still has nonzero
                // depth for culling.
                b.mesh.bounds = new Bounds((b.lo + b.hi) * 0.5f, b.hi - b.lo + Vector3.one * 0.01f);
            }
        }

        void ClearSpatter()
        {
            while (_stainBatches.Count > 0) DropStainBatch(_stainBatches.Count - 1);
            // Clearing the map also drops entries for full batches that were already removed from
            // the list.
            _openStains.Clear();
            _jets.Clear();
            // Dropping the batches already brings StainCount down; setting 0 keeps it exact.
            StainCount = 0;
        }
    }
}
