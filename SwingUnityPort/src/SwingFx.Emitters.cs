/*
 * Spawns short-lived particle effects: rotor or jet downwash, wingtip contrails and afterburner
 * haze, tyre smoke, glass shards, splashes and foam, dust rings, grit, feathers and blast dust.
 * Each emitter fills one ParticleSystem.EmitParams value, gets its particle count from Count for a
 * group and a position, and calls Emit one particle at a time. The public static entry points do
 * nothing when _it is null or the vehicle or world group is not live. They wrap their work so the
 * value from Tick always reaches Tock, and a thrown exception goes to VehFault or WorldFault.
 * Radiator and FuelLeak only record entries in _streams; they emit nothing here.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingFx : MonoBehaviour
    {
        /// <summary>
        /// Emits ground wash under a point at hub, using the nearest surface below it that is not
        /// part of self. The caller's EmitParams is reused by ref, so fields not set here keep
        /// whatever the caller put in them.
        /// </summary>
        void Wash(Vector3 hub, Transform self, float dt, ref ParticleSystem.EmitParams ep)
        {
            if (FromEye(hub) > RangeNow) return;
            // Casts up to 28 units straight down, skips layers 2, 5 and 30 and ignores triggers;
            // the hit count is capped by the size of _washHits.
            int hits = Physics.RaycastNonAlloc(hub, Vector3.down, _washHits, 28f, ~(1 << 2 | 1 << 5 | 1 << 30), QueryTriggerInteraction.Ignore);
            RaycastHit best = default;
            bool found = false;
            for (int i = 0; i < hits; i++)
            {
                var col = _washHits[i].collider;
                if (col == null) continue;
                // Skips colliders under self, so the emitter's own body can never count as the
                // ground.
                if (self != null && col.transform.IsChildOf(self)) continue;
                if (!found || _washHits[i].distance < best.distance)
                {
                    best = _washHits[i];
                    found = true;
                }
            }
            if (!found) return;
            float d = best.distance;
            // Ground closer than 2.5 units gives no wash.
            if (d < 2.5f) return;
            // Strength fades with height: d = 4 or less gives k = 1, d = 16 gives 0.5, and d = 28
            // gives 0.
            float k = Mathf.Clamp01(1f - (d - 4f) / 24f);
            // Probes just under the hit point and 0.3 below it, so a hit on a water surface counts
            // as wet and gets pale spray instead of brown dust.
            bool wet = SwingFire.InWater(best.point - Vector3.up * 0.05f) || SwingFire.InWater(best.point + Vector3.down * 0.3f);
            // The rate is per second, scaled by dt: at k = 1 it is 50 per second, so a 0.02 s
            // frame asks Count for 1.0.
            int n = Count(Group.Vehicles, best.point, (10f + 40f * k) * dt);
            for (int i = 0; i < n; i++)
            {
                float a = Rr(0f, 6.2832f);
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                ep.position = best.point + dir * Rr(0.5f, 3f) + Vector3.up * 0.25f;
                // Spreads outward at Rr(5, 11), and only at half that speed when k is 0.
                ep.velocity = dir * Rr(5f, 11f) * (0.5f + 0.5f * k) + Vector3.up * Rr(0.3f, 1.5f);
                ep.startSize = Rr(0.6f, 1.3f);
                ep.startLifetime = Rr(0.9f, 1.8f);
                ep.rotation = Rr(0f, 360f);
                ep.startColor = wet
                    ? new Color(0.9f, 0.93f, 0.95f, Rr(0.25f, 0.45f) * k)
                    : new Color(0.55f, 0.5f, 0.44f, Rr(0.18f, 0.35f) * k);
                _vWash.Emit(ep, 1);
            }
        }
        void Jets(float dt)
        {
            // Frees a slot once its aircraft is gone, disabled or below 110 speed. New claims need
            // 130, so an aircraft between the two keeps its slot and trail but emits nothing.
            for (int i = 0; i < _trailFor.Length; i++)
            {
                var p = _trailFor[i];
                if (p != null && p.isActiveAndEnabled && p.Velocity.magnitude >= 110f) continue;
                _trailFor[i] = null;
            }
            foreach (var p in SwingAircraft.All)
            {
                if (p == null || !p.isActiveAndEnabled || p.rig == null) continue;
                if (p.Velocity.magnitude < 130f || FromEye(p.transform.position) > RangeNow * 6f) continue;
                // The slot index picks the matching entry in _vTrails, so an aircraft keeps the
                // same trail system for as long as it holds the slot. When every slot is taken,
                // extra aircraft get no trail.
                int slot = Array.IndexOf(_trailFor, p);
                if (slot < 0)
                {
                    slot = Array.IndexOf(_trailFor, (SwingAircraft)null);
                    if (slot < 0) continue;
                    _trailFor[slot] = p;
                }
                var trail = _vTrails[slot];
                if (trail == null) continue;
                var ep = FireEp;
                // Half the wingspan, with a floor of 2. Each tip sits at 96% of it, 10% of the
                // length behind the origin; side -1 gives the left tip and +1 the right.
                float half = Mathf.Max(2f, p.rig.span * 0.5f);
                for (int side = -1; side <= 1; side += 2)
                {
                    ep.position = p.transform.TransformPoint(new Vector3(half * side * 0.96f, 0f, -p.rig.length * 0.1f));
                    ep.velocity = p.Velocity * 0.02f;
                    ep.startSize = 0.35f * Fine;
                    // Trails last 5.5 s when V2 is set and 3.5 s otherwise.
                    ep.startLifetime = V2 ? 5.5f : 3.5f;
                    ep.rotation = 0f;
                    ep.startColor = new Color(1f, 1f, 1f, 0.6f);
                    trail.Emit(ep, 1);
                }
                if (_vHaze != null && p.Afterburner > 0.15f)
                {
                    // Haze needs Afterburner above 0.15; at full afterburner (1) the rate is 24
                    // per second.
                    int n = Count(Group.Vehicles, p.transform.position, 24f * p.Afterburner * dt);
                    // The nozzle point is half the aircraft length behind its origin.
                    var tail = p.transform.TransformPoint(new Vector3(0f, 0f, -p.rig.length * 0.5f));
                    for (int i = 0; i < n; i++)
                    {
                        ep.position = tail - p.transform.forward * Rr(0.5f, 3f) + UnityEngine.Random.insideUnitSphere * 0.3f;
                        // Haze keeps 60% of the aircraft's velocity and is pushed backwards, so it
                        // trails behind the nozzle.
                        ep.velocity = p.Velocity * 0.6f - p.transform.forward * Rr(8f, 20f);
                        ep.startSize = Rr(0.8f, 1.6f);
                        ep.startLifetime = Rr(0.25f, 0.5f);
                        ep.rotation = Rr(0f, 360f);
                        ep.startColor = new Color(1f, 1f, 1f, p.Afterburner);
                        _vHaze.Emit(ep, 1);
                    }
                }
            }
        }
        public static void Skid(Vector3 left, Vector3 right, float slip, float speed, float dt)
        {
            // A dt of zero or less returns at once, so a paused frame adds no smoke.
            if (_it == null || dt <= 0f || !VehLive) return;
            long t = Tick();
            try
            {
                // Normalises slip: k stays 0 up to slip 10.14 (6.76 × 1.5) and reaches 1 at slip
                // 50.7 (6.76 × 7.5). Any k of 0.02 or below, below about slip 10.95, returns
                // without emitting; finally still calls Tock.
                float k = Mathf.Clamp01((slip / 6.76f - 1.5f) / 6f);
                if (k <= 0.02f) return;
                var ep = FireEp;
                // Runs once per wheel: w = 0 uses left and w = 1 uses right, each with its own
                // Count at that point.
                for (int w = 0; w < 2; w++)
                {
                    var at = w == 0 ? left : right;
                    int n = Count(Group.Vehicles, at, 26f * k * dt);
                    for (int i = 0; i < n; i++)
                    {
                        ep.position = at + Vector3.up * 0.25f + UnityEngine.Random.insideUnitSphere * 0.2f;
                        ep.velocity = UnityEngine.Random.insideUnitSphere * 1.2f + Vector3.up * Rr(0.2f, 0.8f);
                        ep.startSize = Rr(0.4f, 0.8f);
                        ep.startLifetime = Rr(1.5f, 3f);
                        ep.rotation = Rr(0f, 360f);
                        ep.startColor = new Color(0.86f, 0.86f, 0.87f, Rr(0.3f, 0.55f) * k);
                        _it._vTyre.Emit(ep, 1);
                    }
                }
            }
            catch (Exception e) { VehFault(e); }
            finally { Tock(t); }
        }
        /// <summary>
        /// Marks a steam stream for 6 s at steam's own origin, with k clamped to 0..1; dead is
        /// passed on as the dark flag.
        /// </summary>
        public static void Radiator(Transform steam, float k, bool dead)
        {
            if (_it == null || steam == null || !VehLive) return;
            _it.Keep(steam, Vector3.zero, 6f, Mathf.Clamp01(k), dead, false);
        }
        public static void FuelLeak(Transform car, Vector3 at)
        {
            if (_it == null || car == null || !VehLive) return;
            _it.Keep(car, car.InverseTransformPoint(at), 0.3f, 1f, false, true);
        }
        /// <summary>
        /// Keeps at most one entry for each pair of transform and fuel flag. The first match gets
        /// the new position, end time, strength and dark flag, and the method returns without
        /// adding an entry.
        /// </summary>
        void Keep(Transform t, Vector3 local, float seconds, float k, bool dark, bool fuel)
        {
            for (int i = 0; i < _streams.Count; i++)
            {
                var s = _streams[i];
                if (s.t != t || s.fuel != fuel) continue;
                s.local = local;
                s.until = Time.time + seconds;
                s.k = k;
                s.dark = dark;
                return;
            }
            // With 16 entries, the one at index 0 is dropped. Refreshing an entry does not move
            // it, so this is the earliest added, not the least recently refreshed.
            if (_streams.Count >= 16) _streams.RemoveAt(0);
            _streams.Add(new Stream { t = t, local = local, until = Time.time + seconds, k = k, dark = dark, fuel = fuel });
        }
        public static void Glass(Bounds pane, Vector3 at, Vector3 dir)
        {
            if (_it == null || !VehLive) return;
            long t = Tick();
            try
            {
                var ep = FireEp;
                // Uses down when dir is near zero, so normalising never divides by a zero length.
                var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
                var s = pane.size;
                // Adds up three face areas of the pane bounds, clamped to 0.1..3. A 1 × 0.8 × 0.01
                // pane gives 0.818, so Count gets 30 + 32.7 = 62.7. This is a single burst, not a
                // rate times dt.
                float area = Mathf.Clamp(s.x * s.y + s.y * s.z + s.x * s.z, 0.1f, 3f);
                int n = Count(Group.Vehicles, at, 30f + 40f * area);
                for (int i = 0; i < n; i++)
                {
                    var p = new Vector3(Rr(pane.min.x, pane.max.x), Rr(pane.min.y, pane.max.y), Rr(pane.min.z, pane.max.z));
                    // Starts each shard somewhere in the pane bounds and pulls it up to halfway
                    // toward the impact point, so shards bunch near the hit.
                    p = Vector3.Lerp(p, at, Rr(0f, 0.5f));
                    float z = Rr(0.012f, 0.045f) * Fine;
                    ep.position = p;
                    ep.velocity = d * Rr(0.8f, 4f) + UnityEngine.Random.insideUnitSphere * 1.5f + Vector3.up * Rr(0f, 1.2f);
                    // Gives thin, flat shards: the y size is only 6–12% of z, and Fine scales all
                    // three sizes.
                    ep.startSize3D = new Vector3(z * Rr(0.5f, 1f), z * Rr(0.06f, 0.12f), z * Rr(1f, 2.2f));
                    ep.rotation3D = new Vector3(Rr(0f, 360f), Rr(0f, 360f), Rr(0f, 360f));
                    ep.startLifetime = Rr(14f, 22f);
                    float b = Rr(0.55f, 0.75f);
                    ep.startColor = new Color(b * 0.85f, b * 0.95f, b, 1f);
                    _it._vShards.Emit(ep, 1);
                }
            }
            catch (Exception e) { VehFault(e); }
            finally { Tock(t); }
        }
        void OnMega(SwingApexGiant.MegaFxKind kind, Vector3 at, Vector3 vel, float size)
        {
            // Normalises effect size by 18.6, so a size of 37.2 gives k = 2.
            float k = size / 18.6f;
            switch (kind)
            {
                case SwingApexGiant.MegaFxKind.Leave:
                    Breach(at, vel, k, false); break;
                // Leave and Breach both go through Breach, which scales k by 0.8 or 1.6. Enter and
                // Crash go through Dive, which scales it by 0.9 or 1.8.
                case SwingApexGiant.MegaFxKind.Breach:
                    Breach(at, vel, k, true); break;
                case SwingApexGiant.MegaFxKind.Enter:
                    Dive(at, vel, k, false); break;
                case SwingApexGiant.MegaFxKind.Crash:
                    Dive(at, vel, k, true); break;
                case SwingApexGiant.MegaFxKind.Thrash:
                    // leviathan thrash agitates the water under it
                    if (!WorldLive || SwingFire.InWater(at + Vector3.up * 0.6f))
                        break;
                    {
                        // Thrash calls Water directly at half strength, so it needs its own Tick,
                        // Tock and fault handling here. It is skipped when the point 0.6 above at
                        // already reads as water.
                        long t = Tick();
                        try { Water(at, vel, k * 0.5f, true); }
                        catch (Exception e) { WorldFault(e); }
                        finally { Tock(t); }
                    }
                    break;
                case SwingApexGiant.MegaFxKind.BedStrike:
                // BedStrike and Bite emit nothing here.
                case SwingApexGiant.MegaFxKind.Bite:
                    break;
            }
        }
        /// <summary>
        /// Runs the giant's continuous effects for a frame. Each effect only fires while its query
        /// returns true with a strength above 0.02, and the rate is per second times dt.
        /// </summary>
        void MegaFrame(float dt, ref ParticleSystem.EmitParams ep)
        {
            // spray sheet
            if (SwingApexGiant.MegaBreaking(out var at, out var fd, out float b) && b > 0.02f)
            {
                int n = Count(Group.World, at, 140f * b * dt);
                for (int i = 0; i < n; i++)
                {
                    // Flattens a direction on the unit sphere so the spray fans out sideways and
                    // then rises by Rr(2, 6).
                    var a = UnityEngine.Random.onUnitSphere; a.y = 0f;
                    ep.position = at + a.normalized * Rr(0.3f, 1.5f);
                    ep.velocity = fd * Rr(0.2f, 0.45f) + a * Rr(1f, 3f) + Vector3.up * Rr(2f, 6f);
                    ep.startSize = Rr(0.02f, 0.05f) * Fine;
                    ep.startLifetime = Rr(0.7f, 1.4f);
                    ep.rotation = 0f;
                    ep.startColor = new Color(0.86f, 0.92f, 0.95f, Rr(0.6f, 0.85f));
                    _wSpray.Emit(ep, 1);
                }
            }
            // white bubble trail
            if (SwingApexGiant.MegaTrail(out var tp, out var tv, out float tb) && tb > 0.02f)
            {
                int n = Count(Group.World, tp, 60f * tb * dt);
                for (int i = 0; i < n; i++)
                {
                    ep.position = tp + UnityEngine.Random.insideUnitSphere * 0.8f;
                    ep.velocity = tv * Rr(0.05f, 0.2f) + Vector3.up * Rr(0.3f, 1f);
                    ep.startSize = Rr(0.02f, 0.07f);
                    ep.startLifetime = Rr(1.2f, 2.5f);
                    ep.rotation = 0f;
                    ep.startColor = new Color(0.85f, 0.93f, 1f, Rr(0.4f, 0.7f));
                    _wBubble.Emit(ep, 1);
                }
            }
        }
        /// <summary>
        /// With _dustLook off, returns c with alpha a. With it on, a is ignored: the colour's
        /// average, times 0.95 and clamped to 0.18..0.55, goes to SwingFire.SmokeColor. For
        /// example, (0.5, 0.47, 0.42) gives 0.44.
        /// </summary>
        Color DustC(Color c, float a)
        {
            if (!_dustLook) return new Color(c.r, c.g, c.b, a);
            return SwingFire.SmokeColor(Mathf.Clamp((c.r + c.g + c.b) / 3f * 0.95f, 0.18f, 0.55f), 0f, 0f);
        }
        /// <summary>
        /// Dn and Dz scale particle count and size only when _dustLook is on, and are 1 otherwise.
        /// </summary>
        float Dn => _dustLook ? DustN : 1f;
        float Dz => _dustLook ? DustZ : 1f;
        /// <summary>
        /// Tints dust from the lighting at the point. Any exception leaves the light at 0.9, and
        /// the light is clamped to 0.35..1.1, so red runs from 0.175 to 0.55.
        /// </summary>
        static Color Ground(Vector3 at)
        {
            float l = 0.9f;
            try { l = Mathf.Clamp(SwingLitAt.At(at, Vector3.up), 0.35f, 1.1f); } catch { }
            return new Color(0.50f * l, 0.47f * l, 0.42f * l, 1f);
        }
        public static void Stomp(Vector3 at, float scale)
        {
            if (_it == null || !WorldLive) return;
            long t = Tick();
            // A footfall ring: count 60, outward speed 3–8, size from DragDrop to 1.8, and 30
            // grit.
            try { _it.Ring(at, scale, 60f, 3f, 8f, DragDrop, 1.8f, 30f); }
            catch (Exception e) { WorldFault(e); }
            finally { Tock(t); }
        }
        /// <summary>
        /// Emits a flat ring of dust at ground level, then a grit burst. scale is clamped to 0.3..3
        /// first, so count, spread, speed and size all stay bounded.
        /// </summary>
        void Ring(Vector3 at, float scale, float count, float s0, float s1, float z0, float z1, float grit)
        {
            scale = Mathf.Clamp(scale, 0.3f, 3f);
            var ep = FireEp;
            var c = Ground(at);
            int n = Count(Group.World, at, count * scale * Dn);
            for (int i = 0; i < n; i++)
            {
                float a = Rr(0f, 6.2832f);
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                ep.position = at + dir * Rr(0.2f, 0.6f) * scale + Vector3.up * Rr(0.05f, 0.3f);
                // Speed grows with the square root of scale: at the largest scale of 3 it is about
                // 1.73 times the base, not 3 times.
                ep.velocity = dir * Rr(s0, s1) * Mathf.Sqrt(scale) + Vector3.up * Rr(0.05f, _dustLook ? 0.50f : 0.8f);
                ep.startSize = Rr(z0, z1) * scale * Dz * (_dustLook ? Rr(0.6f, 1.40f) : 1f);
                ep.startLifetime = Rr(1.2f, 2.4f) * (_dustLook ? 0.8f : 1f);
                ep.rotation = Rr(0f, 360f);
                // Brightens the ground colour by 5–30% per particle, with each channel capped at
                // 1.
                float bb = Rr(1.05f, 1.3f);
                ep.startColor = DustC(new Color(Mathf.Min(1f, c.r * bb), Mathf.Min(1f, c.g * bb), Mathf.Min(1f, c.b * bb)), Rr(0.40f, 0.65f));
                _wDust.Emit(ep, 1);
            }
            // Grit count is grit times scale, so Blast's grit of 0 asks Count for nothing; grit
            // speed runs from 2 up to 5·√scale.
            Grit(at, Vector3.up, grit * scale, 2f, 5f * Mathf.Sqrt(scale), c);
        }
        /// <summary>
        /// Throws small chips around the normal n. Adding jitter of 0.8 before normalising keeps
        /// most chips on the n side, and count is a one-off total, not a rate.
        /// </summary>
        void Grit(Vector3 at, Vector3 n, float count, float s0, float s1, Color c)
        {
            var ep = FireEp;
            int k = Count(Group.World, at, count);
            for (int i = 0; i < k; i++)
            {
                ep.position = at + n * 0.05f + UnityEngine.Random.insideUnitSphere * 0.1f;
                ep.velocity = (n + UnityEngine.Random.insideUnitSphere * 0.8f).normalized * Rr(s0, s1);
                ep.startSize = Rr(0.016f, 0.04f);
                ep.startLifetime = Rr(0.8f, 1.8f);
                ep.rotation = Rr(0f, 360f);
                float b = Rr(0.45f, 0.75f);
                ep.startColor = new Color(c.r * b, c.g * b, c.b * b, 1f);
                _wGrit.Emit(ep, 1);
            }
        }
        public static void Handhold(Vector3 at, Vector3 n, float k)
        {
            if (_it == null || !WorldLive) return;
            long t = Tick();
            try
            {
            k = Mathf.Clamp(k, 0.2f, 2f);
            var c = Ground(at);
            // Tilts the grit direction 0.6 toward down before normalising. With n = (1, 0, 0)
            // chips head along (1, −0.6, 0)/1.166; with n = up they still go straight up.
            _it.Grit(at, (n + Vector3.down * 0.6f).normalized, 16f * k, 0.3f, 1.8f, c);
            // k is clamped to 0.2..2 above, so the dust puff asks for 1.4 to 14 particles before
            // Dn.
            var ep = FireEp; int dn = Count(Group.World, at, 7f * k * _it.Dn);
            for (int i = 0; i < dn; i++)
            {
                ep.position = at + n * 0.15f + UnityEngine.Random.insideUnitSphere * 0.15f;
                ep.velocity = n * Rr(0.3f, 0.9f) + Vector3.down * Rr(0f, 0.4f);
                ep.startSize = Rr(0.4f, 0.8f) * k * _it.Dz;
                ep.startLifetime = Rr(1.2f, 2.4f);
                ep.rotation = Rr(0f, 360f);
                ep.startColor = _it.DustC(new Color(Mathf.Min(1f, c.r * 1.2f), Mathf.Min(1f, c.g * 1.2f), Mathf.Min(1f, c.b * 1.2f)), Rr(0.35f, 0.6f));
                _it._wDust.Emit(ep, 1);
            }
            }
            catch (Exception e) { WorldFault(e); }
            finally { Tock(t); }
        }
        static void WorldFault(Exception e)
        {
            // Only the first world fault is logged. _worldFaulted is static, and nothing here
            // clears it.
            if (_worldFaulted) return;
            _worldFaulted = true;
            Debug.LogError("[SWING] effects layer · world: " + e);
        }
        /// <summary>
        /// Reads _it._wDust, so every caller must check _it for null first, as the `_it == null ||`
        /// short-circuit in each entry point does.
        /// </summary>
        static bool WorldLive => Live(Group.World) && _it._wDust != null;
        public static void Breach(Vector3 at, Vector3 v, float scale, bool breach)
        {
            if (_it == null || !WorldLive) return;
            long t = Tick();
            try { _it.Water(at, v, scale * (breach ? 1.6f : 0.8f), true); }
            catch (Exception e) { WorldFault(e); }
            finally { Tock(t); }
        }
        public static void Dive(Vector3 at, Vector3 v, float scale, bool crash)
        {
            if (_it == null || !WorldLive) return;
            long t = Tick();
            try { _it.Water(at, v, scale * (crash ? 1.8f : 0.9f), false); }
            catch (Exception e) { WorldFault(e); }
            finally { Tock(t); }
        }
        void Water(Vector3 at, Vector3 v, float k, bool up)
        {
            // Clamps strength to 0.2..4: k = 1 asks for 180 spray drops and 26 foam puffs, and k =
            // 4 for 720 and 104.
            k = Mathf.Clamp(k, 0.2f, 4f);
            var ep = FireEp;
            var flat = new Vector3(v.x, 0f, v.z);
            int n = Count(Group.World, at, 180f * k);
            for (int i = 0; i < n; i++)
            {
                float a = Rr(0f, 6.2832f);
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                ep.position = at + dir * Rr(0.5f, 1.6f) * Mathf.Sqrt(k);
                // up throws spray mostly upward and carries 25% of the mover's horizontal
                // velocity. Otherwise the sideways and upward speeds both scale with √k, with a
                // small pull against the motion.
                ep.velocity = up
                    ? dir * Rr(1.5f, 5f) + Vector3.up * Rr(5f, 13f) * Mathf.Sqrt(k) * 0.8f + flat * 0.25f
                    : dir * Rr(2.5f, 7f) * Mathf.Sqrt(k) + Vector3.up * Rr(3f, 9f) * Mathf.Sqrt(k) - flat * 0.05f;
                ep.startSize = Rr(0.02f, 0.06f);
                ep.startLifetime = Rr(0.9f, 1.9f);
                ep.rotation = 0f;
                ep.startColor = new Color(0.86f, 0.92f, 0.95f, Rr(0.6f, 0.9f));
                _wSpray.Emit(ep, 1);
            }
            int fN = Count(Group.World, at, 26f * k);
            for (int i = 0; i < fN; i++)
            {
                float a = Rr(0f, 6.2832f);
                var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                // Even indices are low drifting foam at 0.15 height with longer, denser life. Odd
                // ones are lifted up to 3·√k, rise faster and fade sooner.
                bool drift = (i % 2 == 0);
                ep.position = at + dir * Rr(0.8f, 2.2f) * Mathf.Sqrt(k) + Vector3.up * (drift ? 0.15f : Rr(0.5f, 3f) * Mathf.Sqrt(k));
                ep.velocity = dir * Rr(1f, 3f) + Vector3.up * (drift ? 0.1f : Rr(0.5f, 2f));
                ep.startSize = Rr(0.8f, 1.8f) * Mathf.Sqrt(k);
                ep.startLifetime = drift ? Rr(2.5f, 4.5f) : Rr(1.2f, 2.4f);
                ep.rotation = Rr(0f, 360f);
                ep.startColor = new Color(0.92f, 0.95f, 0.97f, drift ? Rr(0.45f, 0.7f) : Rr(0.2f, 0.35f));
                _wFoam.Emit(ep, 1);
            }
        }
        public static void Feathers(Vector3 at, Vector3 dir, float count, Color coat, float size)
        {
            if (_it == null || !WorldLive) return;
            long t = Tick();
            try
            {
            var ep = FireEp;
            // Uses up when dir is near zero.
            var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            int n = Count(Group.World, at, count);
            for (int i = 0; i < n; i++)
            {
                // size is clamped to 0.4..2, so feather length stays between 0.032 and 0.32.
                float p = Rr(0.08f, 0.16f) * Mathf.Clamp(size, 0.4f, 2f);
                ep.position = at + UnityEngine.Random.insideUnitSphere * 0.1f;
                ep.velocity = d * Rr(0.5f, 2.2f) + Vector3.up * Rr(0.5f, 1.8f) + UnityEngine.Random.insideUnitSphere * 1.2f;
                ep.startSize3D = new Vector3(p * Rr(1.2f, 1.6f), p, p * Rr(1.5f, 2.1f));
                ep.rotation3D = new Vector3(Rr(0f, 360f), Rr(0f, 360f), Rr(0f, 360f));
                ep.startLifetime = Rr(14f, 22f);
                float b = Rr(0.85f, 1.35f);
                // Lifts each coat channel by about 0.05 and clamps it to 0..1, so a black coat
                // still shows as dark grey; alpha is fixed at 0.4.
                ep.startColor = new Color(Mathf.Clamp01(coat.r * b + 0.05f), Mathf.Clamp01(coat.g * b + 0.05f), Mathf.Clamp01(coat.b * b + 0.04f), 0.4f);
                _it._wFeather.Emit(ep, 1);
            }
            }
            catch (Exception e) { WorldFault(e); }
            finally { Tock(t); }
        }
        public static void CoatShake(Vector3 at, float size)
        {
            if (_it == null || !WorldLive) return;
            long t = Tick();
            try
            {
            // Weather mode 2 or higher gives tiny water drops on the spray system; below that it
            // gives faint dust.
            bool high = SwingWeather.Mode >= 2;
            var ep = FireEp;
            int n = Count(Group.World, at, (high ? 60f : 14f) * Mathf.Clamp(size, 0.3f, 2f));
            for (int i = 0; i < n; i++)
            {
                // Folds directions into the upper half and flattens them to 40% height, so the
                // shake sprays mostly sideways.
                var d = UnityEngine.Random.onUnitSphere; d.y = Mathf.Abs(d.y) * 0.4f;
                ep.position = at + d * 0.25f * size;
                ep.velocity = d * Rr(1.5f, 4f) + Vector3.up * Rr(0.3f, 1.2f);
                ep.rotation = 0f;
                if (high)
                {
                    ep.startSize = Rr(0.008f, 0.02f);
                    ep.startLifetime = Rr(0.5f, 1f);
                    ep.startColor = new Color(0.85f, 0.9f, 0.95f, Rr(0.5f, 0.8f));
                    _it._wSpray.Emit(ep, 1);
                }
                else
                {
                    // Size uses size unclamped, while the count above clamps it to 0.3..2.
                    ep.startSize = Rr(0.15f, 0.3f) * size * (_it._dustLook ? 0.6f : 1f);
                    ep.startLifetime = Rr(0.8f, 1.6f);
                    ep.startColor = _it.DustC(new Color(0.55f, 0.5f, 0.45f), Rr(0.15f, 0.3f));
                    _it._wDust.Emit(ep, 1);
                }
            }
            }
            catch (Exception e) { WorldFault(e); }
            finally { Tock(t); }
        }
        /// <summary>Ordnance burst — dust + ground-picked grit, or a sea splash.</summary>
        public static void Blast(Vector3 at, float radius, bool sea)
        {
            if (_it == null || !WorldLive) return;
            long t = Tick();
            try
            {
            // Radius 8 gives k = 1, radius 40 is clamped to 3, and radius 1 is raised to 0.3.
            float k = Mathf.Clamp(radius / 8f, 0.3f, 3f);
            var pt = at;
            // Probes from 1.5 above to 4.5 below the burst with the same layer mask as Wash; with
            // no hit, pt stays at at.
            if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 6f, ~(1 << 2 | 1 << 5 | 1 << 30), QueryTriggerInteraction.Ignore))
                pt = hit.point;
            var ep = FireEp;
                // A sea burst only splashes, at the original point with an upward velocity of 4,
                // and returns before any dust; finally still calls Tock.
                if (sea) { _it.Water(at, Vector3.up * 4f, k * 1.2f, true); return; }
                // Ground more than 4 below the burst gives no dust, so a hit between 4 and 4.5
                // down still suppresses it.
                if (at.y - pt.y > 4f) return;
                var c = Ground(pt);
                int n = Count(Group.World, pt, 45f * k * _it.Dn);
                for (int i = 0; i < n; i++)
                {
                    ep.position = pt + UnityEngine.Random.insideUnitSphere * 0.8f * k + Vector3.up * 0.3f;
                    ep.velocity = (Vector3.up * Rr(2.5f, 8f) + UnityEngine.Random.insideUnitSphere * Rr(1f, 3.5f)) * Mathf.Sqrt(k);
                    ep.startSize = Rr(1.1f, 2.4f) * k * _it.Dz * (_it._dustLook ? Rr(0.6f, 1.5f) : 1f);
                    ep.startLifetime = Rr(3.5f, 6.5f) * (_it._dustLook ? 0.75f : 1f);
                    ep.rotation = Rr(0f, 360f);
                    float b = Rr(0.45f, 0.8f);
                    ep.startColor = _it.DustC(new Color(c.r * b, c.g * b, c.b * b), Rr(0.45f, 0.7f));
                    _it._wDust.Emit(ep, 1);
                }
                // The extra ring is only drawn when SwingBlast.DrawsLook is false; it passes grit
                // 0, so grit comes only from the call below.
                if (!SwingBlast.DrawsLook) _it.Ring(pt, k * 1.4f, 30f, 6f, 12f, 1f, 2f, 0f);
                _it.Grit(pt, Vector3.up, 60f * k, 4f, 12f * Mathf.Sqrt(k), c);
            }
            catch (Exception e) { WorldFault(e); }
            finally { Tock(t); }
        }
    }
}
