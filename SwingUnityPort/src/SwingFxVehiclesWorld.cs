/*
 * Vehicle and world-skin effects: vehicle trail settings, a shed of flakes or feathers onto the
 * world feather system, a burst of embers and haze, a heat shimmer around a fast body, and a
 * ground ring on a blast. The emitters follow the fire part's pattern: test _it and a group's live
 * flag, bracket the work between Tick and Tock, emit through a copy of FireEp in counts from
 * Count, and send exceptions to the matching fault handler. ChangeBurst and ChangeShimmer emit
 * into the fire systems and are gated by FireLive, while ChangeShed and ChangeRing use WorldLive
 * and WorldFault.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Profiling;
using Swing.Visuals;

namespace Swing.UnityPort
{
    public sealed partial class SwingFx
    {
        // ---- vehicles --------------------------------------------------------------------------------
        private ParticleSystem _vSmoke, _vTyre, _vSteam, _vFuel, _vWash, _vHaze, _vShards;
        private static bool _vehFaulted;
        /// <summary>
        /// With V2 the fuel trails last longer, 0.16–0.26 s instead of 0.1–0.16 s.
        /// </summary>
        private void RecapVehicles()
        {
            if (_vFuel != null)
            {
                var tr = _vFuel.trails;
                tr.lifetime = V2 ? new ParticleSystem.MinMaxCurve(0.16f, 0.26f) : new ParticleSystem.MinMaxCurve(0.1f, 0.16f);
            }
        }
        /// <summary>
        /// Same layers excluded as FireMask: 2, 5 and 30.
        /// </summary>
        private const int VehMask = ~((1 << 2) | (1 << 5) | (1 << 30));

        /// <summary>
        /// The vehicle group's amount when it is live and the vehicle smoke system exists,
        /// otherwise 0.
        /// </summary>
        public static float CarExtras => Live(Group.Vehicles) && _it != null && _it._vSmoke != null ? Amount(Group.Vehicles) : 0f;

        #region world skin — raindrop + foam clouds on water, feather litter

        private ParticleSystem _wDust, _wGrit, _wSpray, _wFoam, _wFeather, _wLitter, _wBubble, _wCond, _wMote;
        private static bool _worldFaulted;
        private const int WorldMask = ~((1 << 2) | (1 << 5) | (1 << 30));
        private float _litterAcc;
        private float _tankAt;
        private bool _dustLook;
        private const float DustN = 2.5f;
        private const float DustZ = 0.38f;

        public static void ChangeShed(Vector3 at, Vector3 vel, Vector3 outward, Color coat, float size, int kind, float n)
        {
            // A zero or negative n emits nothing, even before Count is reached.
            if (_it == null || !WorldLive || _it._wFeather == null || n <= 0f) return;
            long t0 = Tick();
            try
            {
                var ep = FireEp;
                int cnt = Count(Group.World, at, n);
                float sz = Mathf.Clamp(size, 0.5f, 3f);
                // Without a usable outward direction the pieces are thrown upward.
                Vector3 o = outward.sqrMagnitude > 1e-6f ? outward.normalized : Vector3.up;
                for (int i = 0; i < cnt; i++)
                {
                    // Base length 0.07–0.15 m times the clamped size, scaled per kind (1: 1.15, 3:
                    // 0.8, 2: 0.55, others 0.75); kind 1 at size 2 gives 0.16–0.35 m.
                    float cm = Rr(0.07f, 0.15f) * sz * (kind == 3 ? 0.8f : kind == 2 ? 0.55f : kind == 1 ? 1.15f : 0.75f);
                    ep.position = at + UnityEngine.Random.insideUnitSphere * (0.2f * sz);
                    // Inherits the body's velocity, then flies roughly outward at 2–6.5 m/s scaled
                    // by the square root of size, plus a small upward push.
                    ep.velocity = vel + (o + UnityEngine.Random.insideUnitSphere * 0.7f).normalized * Rr(2f, 6.5f) * Mathf.Sqrt(sz) + Vector3.up * Rr(0.3f, 2f);
                    // Kinds 2 and up are flat flakes, a third as thick as they are wide; lower
                    // kinds are long and narrow.
                    ep.startSize3D = kind >= 2 ? new Vector3(cm, cm * 0.35f, cm * Rr(0.8f, 1.1f)) : new Vector3(cm * Rr(0.45f, 0.75f), cm, cm * Rr(1.4f, 2.2f));
                    ep.rotation3D = new Vector3(Rr(0, 360), Rr(0, 360), Rr(0, 360));
                    ep.startLifetime = kind == 1 ? Rr(12f, 18f) : Rr(5f, 9f);
                    float s = Rr(0.75f, 1.2f);
                    // Each piece tints the coat colour by 0.75–1.2 and adds 0.02, so a black coat
                    // still shows; kinds 2 and up are more opaque.
                    ep.startColor = new Color(Mathf.Clamp01(coat.r * s + 0.02f), Mathf.Clamp01(coat.g * s + 0.02f), Mathf.Clamp01(coat.b * s + 0.02f), kind >= 2 ? 0.6f : 0.4f);
                    _it._wFeather.Emit(ep, 1);
                }
            }
            catch (System.Exception x) { WorldFault(x); }
            finally { Tock(t0); }
        }

        public static void ChangeBurst(Vector3 at, float size, Vector3 vel)
        {
            if (_it == null || !FireLive) return;
            long t0 = Tick();
            try
            {
                var emitP = FireEp;
                // Size is measured against 6: size 12 gives s = 2, so 54 is passed to Count for
                // embers.
                float s = Mathf.Clamp(size / 6f, 0.4f, 3f);
                // Each system is checked on its own, so a missing one only skips its part of the
                // burst.
                if (_it._fEmber != null)
                {
                    int em = Count(Group.Fire, at, 26f + 14f * s);
                    for (int i = 0; i < em; i++)
                    {
                        var dirn = UnityEngine.Random.onUnitSphere;
                        emitP.position = at + dirn * Rr(0.1f, 0.5f) * s;
                        emitP.velocity = vel * 0.6f + dirn * Rr(3f, 10f) * Mathf.Sqrt(s) + Vector3.up * Rr(0.5f, 2.5f);
                        emitP.startSize = Rr(0.012f, 0.03f) * Fine; emitP.startLifetime = Rr(0.7f, 1.6f);
                        emitP.rotation = 0f; emitP.startColor = Color.white;
                        _it._fEmber.Emit(emitP, 1);
                    }
                }
                if (_it._fHaze != null)
                {
                    int hz = Count(Group.Fire, at, 8f + 6f * s);
                    for (int i = 0; i < hz; i++)
                    {
                        // The haze spread uses the raw size rather than s, so large bodies spread
                        // it widely.
                        emitP.position = at + UnityEngine.Random.insideUnitSphere * (0.35f * size);
                        emitP.velocity = vel * 0.7f + UnityEngine.Random.onUnitSphere * Rr(0.5f, 2f) + Vector3.up * Rr(0.3f, 1.2f);
                        // The size factor is held between 1 and 6, whatever size is passed.
                        emitP.startSize = Rr(0.5f, 1f) * Mathf.Clamp(0.3f * size, 1f, 6f);
                        emitP.startLifetime = Rr(0.45f, 0.9f);
                        emitP.rotation = Rr(0, 360);
                        emitP.startColor = new Color(1f, 1f, 1f, Rr(0.7f, 1f));
                        _it._fHaze.Emit(emitP, 1);
                    }
                }
            }
            catch (System.Exception x) { FireFault(x); }
            finally { Tock(t0); }
        }

        // heat shimmer around a fast body, every frame while k holds above 0.05
        public static void ChangeShimmer(Vector3 at, float size, Vector3 vel, float k, float dt)
        {
            // Weak shimmer at k of 0.05 or less returns before any timing or emission.
            if (_it == null || dt <= 0f || k <= 0.05f || !FireLive || _it._fHaze == null) return;
            long t0 = Tick();
            try
            {
                var ep = FireEp;
                // Rate grows with size clamped to 1–20 and scales with k and dt; size 10 at k = 1,
                // dt = 0.02 passes 0.52.
                int n = Count(Group.Fire, at, (6f + 2f * Mathf.Clamp(size, 1f, 20f)) * k * dt);
                for (int i = 0; i < n; i++)
                {
                    ep.position = at + UnityEngine.Random.insideUnitSphere * (0.3f * Mathf.Max(1.2f, size));
                    ep.velocity = vel * 0.8f + Vector3.up * Rr(0.4f, 1.4f);
                    ep.startSize = Rr(0.4f, 0.8f) * Mathf.Clamp(0.25f * size, 0.8f, 5f); ep.startLifetime = Rr(0.4f, 0.8f); ep.rotation = Rr(0, 360);
                    // Alpha scales with k, so the shimmer fades out as k falls toward the cutoff.
                    ep.startColor = new Color(1f, 1f, 1f, Rr(0.5f, 0.9f) * k);
                    _it._fHaze.Emit(ep, 1);
                }
            }
            catch (System.Exception x) { FireFault(x); }
            finally { Tock(t0); }
        }

        // expanding ring at ground on a blast, scaled against a 7 m blast
        public static void ChangeRing(Vector3 ground, float size)
        {
            // Gated by the world group rather than fire, unlike the burst and the shimmer.
            if (_it == null || !WorldLive) return;
            long t0 = Tick();
            try
            {
                // Size is measured against a 7 m blast and held to 0.35–3: size 14 gives 2, and
                // size 1 gives 0.35.
                float k = Mathf.Clamp(size / 7f, 0.35f, 3f);
                _it.Ring(ground, k, 70f, 5f, 13f, 0.6f, 1.5f, 36f);
            }
            catch (System.Exception x) { WorldFault(x); }
            finally { Tock(t0); }
        }
    }
    #endregion
}
