/*
 * Produces the gore effects layer: particle bursts, mist and drips when a body is hit, surface
 * marks and pooled gobs when those particles land, and static "Kept" meshes that keep settled gore
 * after the particles die. DoGore and ChunkToGoop emit into the goop, spray and mist systems, and
 * Drip registers emitters that GoreFrame advances each frame. Goop and drip collisions pass
 * through GoopLanded and DripLanded, which spend tokens that GoreFrame refills and use a short
 * ring of recent hit points to space out marks. KeepFrame rebuilds dirty batch meshes and bakes
 * particles that have come to rest into batches chosen by BatchFor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingFx : MonoBehaviour
    {
        public static bool V3 => _version >= 3;

        /// <summary>
        /// Scale for self-inflicted spray: 0.4 only under version 3 with a live instance and
        /// GoreLive, otherwise 1.
        /// </summary>
        public static float OwnSprayK => V3 && _it != null && GoreLive ? 0.4f : 1f;

        public static int StainCount { get; private set; }
        public static int StainsLaid { get; private set; }
        public static int StainsWall { get; private set; }
        public static int StainsFloor { get; private set; }

        /// <summary>
        /// Number of entries in the instance's jet list, or 0 when no instance exists.
        /// </summary>
        public static int JetsLive => _it != null ? _it._jets.Count : 0;

        void DoGore(Vector3 at, Vector3 dir, float force, int chunks, Spat kind)
        {
            LastGoreForce = force;
            LastGoreChunks = chunks;
            LastGoreKind = kind;
            // A near-zero direction falls back to straight down so the normalise never divides by
            // zero.
            var way = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.down;
            // Force is clamped to 0.4..3 for sizing. Counts later scale by its square root, so a
            // force of 3 gives about 1.73 times the specks of force 1.
            var big = Mathf.Clamp(force, 0.4f, 3f);
            if (V3)
            {
                Spatter(at, way, force, chunks, kind);
            }
            {
                // Requested speck amount before Count. For example, pre-3 with 4 chunks and force
                // 1 asks for (3.5 + 4 * 0.7) * 1 = 6.3. Under version 3 the chunk term stops
                // growing after 10 chunks.
                int specks = Count(Group.Gore, at, V3 ? (SpeckLife + Mathf.Min(chunks, 10) * 0.2f) * Mathf.Sqrt(big) : (3.5f + chunks * 0.7f) * Mathf.Sqrt(big));
                for (int i = 0; i < specks; i++)
                {
                    Vector3 vel = way * Rr(1.2f, 4.2f) + UnityEngine.Random.insideUnitSphere * SpeckLife + Vector3.up * Rr(0.2f, 1.1f);
                    Blob(at + UnityEngine.Random.insideUnitSphere * 0.03f, vel * Mathf.Clamp(big, 0.6f, DropLife), Rr(0.012f, 0.03f) * (V3 ? 0.6f : 1f), Color.Lerp(Fresh, Dark, UnityEngine.Random.value * 0.4f));
                }
                // Fine light spray is skipped under version 3. About 35% of these particles fly
                // back against the hit direction.
                int light = V3 ? 0 : Count(Group.Gore, at, (5f + chunks * 1.1f) * Mathf.Sqrt(big));
                var sp = new ParticleSystem.EmitParams();
                for (int i = 0; i < light; i++)
                {
                    var vel = (UnityEngine.Random.value < 0.35f ? -way : way) + UnityEngine.Random.insideUnitSphere * 0.55f;
                    sp.position = at + UnityEngine.Random.insideUnitSphere * 0.025f;
                    sp.velocity = vel.normalized * Rr(1.2f, 5f) * Mathf.Sqrt(big);
                    sp.startSize = Rr(0.005f, 0.013f) * Fine;
                    sp.startLifetime = Rr(0.3f, 0.8f);
                    sp.startColor = Color.Lerp(Fresh, Dark, UnityEngine.Random.value * 0.6f);
                    _spray.Emit(sp, 1);
                }
                // Mist grows with force above 1.15 and with chunk count up to 6. Force 2.55 with 6
                // chunks gives 1 * 1 = 1, and anything at or below 0.02 emits no mist.
                var amt = Mathf.Clamp01((force - 1.15f) / 1.4f) * Mathf.Clamp01(chunks / 6f);
                if (amt > 0.02f) Mist(at, way, V3 ? amt * 0.5f : amt, false);
            }
        }

        void Blob(Vector3 at, Vector3 v, float size, Color c)
        {
            // Each axis gets its own jitter so drops are not perfect spheres, and alpha is forced
            // to 1 whatever colour is passed in.
            var e = new ParticleSystem.EmitParams
            {
                position = at, velocity = v,
                startSize3D = new Vector3(size * Rr(0.72f, 1.05f), size * Rr(0.72f, 1.05f), size * (V3 ? Rr(0.9f, 1.15f) : Rr(0.9f, 1.4f))),
                startLifetime = Rr(2.5f, 3.5f),
                startColor = new Color(c.r, c.g, c.b, 1f)
            };
            _goop.Emit(e, 1);
        }

        void ChunkToGoop(Vector3 at, Vector3 scale, Vector3 v)
        {
            // Absolute value keeps mirrored (negative) scales from giving a negative volume.
            float vol = Mathf.Abs(scale.x * scale.y * scale.z);
            // Edge length of a cube with the chunk's volume, times 1.24. A 0.05 cube gives about
            // 0.062.
            float ml = 1.24f * Mathf.Pow(Mathf.Max(vol, 1e-8f), 1f / 3f);
            // Under version 3, SliverToSpray can take the chunk over, and then no blobs are made.
            if (V3 && SliverToSpray(at, v, ml)) return;
            // Piece count follows edge length per version. With ml 0.062, version 3 gives
            // round(2.07) = 2 and version 2 gives round(2.82) = 3.
            int pieces = V3 ? Mathf.Clamp(Mathf.RoundToInt(ml / 0.03f), 1, 3)
                       : V2 ? Mathf.Clamp(Mathf.RoundToInt(ml / 0.022f), 1, 6)
                       : Mathf.Clamp(Mathf.RoundToInt(ml / 0.03f), 1, 4);
            // Dividing by the cube root of the piece count roughly keeps total volume. Version 3
            // also shrinks it by 0.75, so 0.75 * 0.062 / 1.26 ≈ 0.037, clamped to 0.026.
            var size = V3 ? Mathf.Clamp(0.75f * ml / Mathf.Pow(pieces, 1f / 3f), 0.006f, 0.026f)
                     : V2 ? Mathf.Clamp(ml / Mathf.Pow(pieces, 1f / 3f), 0.01f, 0.034f)
                     : Mathf.Clamp(ml / Mathf.Pow(pieces, 1f / 3f), 0.012f, 0.04f);
            var spd = v.magnitude;
            for (int i = 0; i < pieces; i++)
            {
                // Scatter grows with the chunk's own speed so fast chunks break up wider.
                var vel = v + UnityEngine.Random.insideUnitSphere * (0.4f + spd * 0.12f);
                Blob(at + UnityEngine.Random.insideUnitSphere * size * 0.4f, vel, size * Rr(0.7f, 1.15f),
                     Color.Lerp(Meat, Fresh, UnityEngine.Random.value));
            }
            var ep = new ParticleSystem.EmitParams();
            {
                var m = Count(Group.Gore, at, 2f);
                for (int i = 0; i < m; i++)
                {
                    ep.position = at; ep.velocity = v * Rr(0.5f, 0.95f) + UnityEngine.Random.insideUnitSphere * 1.2f;
                    ep.startSize = Rr(0.004f, 0.009f); ep.startLifetime = Rr(0.3f, 0.7f); ep.startColor = Fresh;
                    _spray.Emit(ep, 1);
                }
            }
        }

        void Mist(Vector3 at, Vector3 way, float amount, bool fine)
        {
            // Requested puff count: base 2, or 3 when fine, plus 6 per unit of amount, scaled by
            // MistK. Count may return zero, which ends early.
            var n = Count(Group.Gore, at, ((fine ? 3f : 2f) + 6f * amount) * MistK);
            if (n <= 0) return;
            var ep = new ParticleSystem.EmitParams();
            // Mist is dimmed toward 55% brightness as the night lamp value rises, so it does not
            // glow in the dark.
            var glow = Mathf.Lerp(1f, 0.55f, SwingTimeOfDay.LampNight);
            for (int i = 0; i < n; i++)
            {
                ep.position = at + UnityEngine.Random.insideUnitSphere * 0.05f;
                ep.velocity = way * Rr(0.4f, 1.8f) * (0.6f + amount) + UnityEngine.Random.insideUnitSphere * Rr(0.15f, 0.8f);
                ep.startSize = Rr(0.09f, 0.22f) * (fine ? 0.85f : 1f) * (0.8f + 0.6f * amount) * (V3 ? 0.8f : V2 ? 1.2f : 1f);
                ep.startLifetime = Rr(0.45f, 1f);
                ep.rotation = Rr(0f, 360f);
                float tint = Rr(0.85f, 1.1f);
                // Dark red, translucent puffs with alpha 0.2..0.38 and a per-puff brightness
                // jitter.
                ep.startColor = new Color(0.6f * tint * glow, 0.05f * glow, 0.055f * glow, Rr(0.2f, 0.38f) * (fine ? 0.9f : 1f));
                _mist.Emit(ep, 1);
            }
        }

        // ----- Drippers

        void Drip(Transform t, Vector3 at, float seconds, float rate, Color colour, float size, bool light)
        {
            // At the cap, light drippers are dropped. Others evict the dripper with the earliest
            // birth time.
            if (_drippers.Count >= MostDrippers)
            {
                if (light) return;
                int oldest = 0;
                for (int i = 1; i < _drippers.Count; i++) if (_drippers[i].born < _drippers[oldest].born) oldest = i;
                _drippers.RemoveAt(oldest);
            }
            // The point is stored in the transform's local space so the drip follows the object as
            // it moves.
            _drippers.Add(new Dripper { t = t, local = t.InverseTransformPoint(at), born = Time.time,
                until = Time.time + seconds, rate = rate, colour = colour, size = size, light = light });
        }

        void GoreFrame(float dt)
        {
            // Mark tokens refill at 40 * MarksRate per second, scaled by _amount[0] (at least
            // 0.5), and cap at MarkBurst times the same factor. Landings spend them.
            _markTokens = Mathf.Min(MarkBurst * MarksRate * Mathf.Max(0.5f, _amount[0]), _markTokens + dt * 40f * MarksRate * Mathf.Max(0.5f, _amount[0]));
            // Drip-mark tokens refill at 5 per second up to 6.
            _dripTokens = Mathf.Min(6f, _dripTokens + dt * 5f);
            if (_drippers.Count == 0) return;
            // When gore is off, pending drippers are dropped rather than kept for later.
            if (!GoreLive) { _drippers.Clear(); return; }
            var now = Time.time;
            var ep = new ParticleSystem.EmitParams();
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = _drippers.Count - 1; i >= 0; i--)
            {
                var d = _drippers[i];
                if (d.t == null || !d.t.gameObject.activeInHierarchy || now >= d.until) { _drippers.RemoveAt(i); continue; }
                Vector3 at = d.t.TransformPoint(d.local);
                // Velocity comes from the last frame's position, and is zero on the first frame or
                // a near-zero dt. It is then capped at 20 units per second.
                Vector3 vel = d.known && dt > 1e-5f ? (at - d.last) / dt : Vector3.zero;
                if (vel.sqrMagnitude > 20f * 20f) vel = vel.normalized * 20f;
                d.last = at; d.known = true;
                var frac = Mathf.Clamp01((now - d.born) / Mathf.Max(0.1f, d.until - d.born));
                // Rate falls off over the dripper's life. At half its life it is 0.5^1.5 ≈ 0.35 of
                // the start rate, and lifetimes under 0.1 s are treated as 0.1 s to avoid dividing
                // by zero.
                var rate = d.rate * Mathf.Pow(1f - frac, 1.5f);
                if (vel.sqrMagnitude > DripFast * DripFast) rate = 0f;
                // Fractional drops accumulate. Nothing accrues beyond half of Range from the eye,
                // or while the object moves faster than DripFast.
                d.acc += rate * dt * Share(Group.Gore, at) * (FromEye(at) > Range * 0.5f ? 0f : 1f);
                // Each whole unit emits one drop, and the remainder stays for later.
                while (d.acc >= 1f)
                {
                    d.acc -= 1f;
                    ep.position = at + UnityEngine.Random.insideUnitSphere * 0.012f * d.size;
                    ep.velocity = vel * 0.6f + UnityEngine.Random.insideUnitSphere * 0.12f + Vector3.down * Rr(0f, 0.3f);
                    ep.startSize = Rr(0.004f, 0.0085f) * Mathf.Sqrt(d.size);
                    ep.startLifetime = Rr(2f, 2.6f);
                    ep.startColor = Color.Lerp(d.colour, Dark, UnityEngine.Random.value * 0.35f);
                    _drip.Emit(ep, 1);
                }
            }
        }

        // ----- Marks

        bool Near(Vector3 p, float r)
        {
            // A stored mark only blocks a new one for 2 seconds. Squared distances avoid a square
            // root.
            float now = Time.time, rr = r * r;
            for (int i = 0; i < _marks.Length; i++)
                if (now - _markAt[i] < 2f && (_marks[i] - p).sqrMagnitude < rr) return true;
            return false;
        }

        void Remember(Vector3 p)
        {
            _marks[_markN] = p;
            _markAt[_markN] = Time.time;
            // Ring buffer: the oldest slot is overwritten once every slot has been used.
            _markN = (_markN + 1) % _marks.Length;
        }

        void GoopHit(ParticleCollisionEvent e)
        {
            long t = Tick();
            // try/finally makes sure Tock always closes the timing started by Tick, even if
            // landing throws.
            try { GoopLanded(e); }
            finally { Tock(t); }
        }

        void GoopLanded(ParticleCollisionEvent e)
        {
            var col = e.colliderComponent as Collider;
            var vel = e.velocity;
            var n = e.normal;
            // A collision with no usable normal is ignored.
            if (n.sqrMagnitude < 1e-6f) return;
            n.Normalize();
            float speed = vel.magnitude;
            // Only surfaces with no collider, or without an attached Rigidbody, get gobs and runs,
            // because those would not follow a moving body.
            bool still = col == null || col.attachedRigidbody == null;
            // n.y above 0.55 means the surface is within about 57 degrees of level.
            bool floor = n.y > 0.55f;
            if (still && _gobs.particleCount < MostGobs)
            {
                // Floors always get a gob. Walls not facing down past n.y -0.3 get one 22% of the
                // time, subject to the MostGobs cap.
                if (floor || (n.y > -0.3f && UnityEngine.Random.value < 0.22f))
                {
                    float size = (floor ? Rr(0.02f, 0.048f) : Rr(0.012f, 0.026f)) * Mathf.Lerp(1f, 1.3f, Mathf.Clamp01(speed / 10f));
                    // Faster hits give bigger, flatter gobs. At speed 10 or more, size is 1.3x and
                    // thickness is 0.2 of size instead of 0.42.
                    float flat = Mathf.Lerp(0.42f, 0.2f, Mathf.Clamp01(speed / 10f));
                    var slide = Vector3.ProjectOnPlane(vel, n);
                    var rot = Quaternion.FromToRotation(Vector3.up, n);
                    // A gob that slides along the surface faces its slide direction. Otherwise it
                    // gets a random spin about the normal.
                    if (slide.sqrMagnitude > 0.0001f) rot = Quaternion.LookRotation(slide.normalized, n);
                    else rot *= Quaternion.Euler(0f, Rr(0f, 360f), 0f);
                    // Stretch is the tangential speed over the normal speed plus 1, capped.
                    // Tangential 3 and normal 2 give 1 + 3/3 = 2.
                    float stretch = 1f + Mathf.Clamp(slide.magnitude / (Mathf.Abs(Vector3.Dot(vel, n)) + 1f), 0f, 1.6f);
                    var gp = _gobEp;
                    // Lifted by a fraction of its thickness to keep it from sinking into the
                    // surface.
                    gp.position = e.intersection + n * (size * flat * 0.3f);
                    gp.velocity = Vector3.zero;
                    gp.rotation3D = rot.eulerAngles;
                    gp.startSize3D = new Vector3(size * Rr(0.9f, 1.2f), size * flat, size * stretch * Rr(0.9f, 1.2f));
                    gp.startLifetime = 40f * Rr(0.8f, 1.2f);
                    gp.startColor = floor ? Color.Lerp(Meat, Fresh, UnityEngine.Random.value * 0.6f) : Color.Lerp(Fresh, Dark, UnityEngine.Random.value * 0.4f);
                    _gobs.Emit(gp, 1);
                }
            }
            // On walls, a 35% chance of a small run that slides down and slightly away from the
            // surface.
            if (still && !floor && n.y > -0.3f && UnityEngine.Random.value < 0.35f)
            {
                var dp = _gobEp;
                dp.position = e.intersection + n * 0.015f;
                dp.velocity = Vector3.down * Rr(0.05f, 0.4f) + n * Rr(0.05f, 0.25f);
                dp.startSize = Rr(0.006f, 0.011f);
                dp.startLifetime = Rr(2f, 2.6f);
                dp.startColor = Color.Lerp(Fresh, Dark, UnityEngine.Random.value * 0.4f);
                _drip.Emit(dp, 1);
            }
            if (_markTokens < 1f) return;
            // Mark radius grows 0.018 per unit of speed from 0.09 to a cap of 0.3, reached near
            // speed 11.7. Speed 5 gives 0.18, and version 3 takes 55% of that.
            float radius = Mathf.Clamp(0.09f + 0.018f * speed, 0.09f, 0.3f) * (V3 ? 0.55f : 1f);
            // A token is spent only after the spacing check passes, so rejected hits cost nothing.
            if (Near(e.intersection, radius * 0.3f)) return;
            _markTokens -= 1f;
            Remember(e.intersection);
            SwingCarGore.SurfaceSplat(e.intersection, n, vel, radius, Rr(0.65f, 0.95f), col);
        }

        void DripHit(ParticleCollisionEvent e)
        {
            // Tokens and surface angle are checked before timing starts. Only fairly level,
            // upward-facing hits (n.y at least 0.6) make drip marks.
            if (_dripTokens < 1f || e.normal.y < 0.6f) return;
            long t = Tick();
            try { DripLanded(e); }
            finally { Tock(t); }
        }

        void DripLanded(ParticleCollisionEvent e)
        {
            // Drip marks are spaced at least 5 cm from any mark laid in the last 2 seconds.
            if (Near(e.intersection, 0.05f)) return;
            _dripTokens -= 1f;
            Remember(e.intersection);
            SwingCarGore.SurfaceSplat(e.intersection, e.normal, e.velocity, Rr(0.035f, 0.07f), Rr(0.5f, 0.85f), e.colliderComponent as Collider);
        }

        /// <summary>
        /// Keeping baked gore needs a live instance, the _on flag and version 2 or later.
        /// </summary>
        public static bool Keeps => _it != null && _on && V2;
        public static void ClearKept()
        {
            if (_it == null) return;
            foreach (var b in _it._batches)
            {
                if (b.go != null) Destroy(b.go);
                if (b.mesh != null) Destroy(b.mesh);
            }
            // Clearing _openBatch too makes the next bake build a fresh batch rather than reuse a
            // destroyed one.
            _it._batches.Clear(); _it._openBatch.Clear();
            _it._keptVerts = 0;
            _it._settleAt = 0;
            _it.ClearSpatter();
        }
        static void ShowKept(bool on)
        { if (_it != null && _it._keepRoot != null) _it._keepRoot.gameObject.SetActive(on); }
        /// <summary>
        /// Returns the open batch for the material and 40 by 40 world cell around the point, or
        /// creates one when none exists, it was destroyed, or adding would pass KeepBatchVerts.
        /// </summary>
        Batch BatchFor(Vector3 at, Material mat, int adding)
        {
            int id;
            // Material ids start at 1 and are given out in first-seen order.
            if (!_matId.TryGetValue(mat, out id)) { id = _matId.Count + 1; _matId[mat] = id; }
            // The 100000 offset keeps cell indices non-negative for the bit packing. x = -10 gives
            // floor(-0.25) = -1, so 99999.
            long gx = Mathf.FloorToInt(at.x / 40f) + 100000, gz = Mathf.FloorToInt(at.z / 40f) + 100000;
            // Packs the x cell above bit 40, the z cell in bits 16..39 and the material id in the
            // low 16 bits.
            long key = (gx << 40) | (gz << 16) | id;
            Batch b;
            if (_openBatch.TryGetValue(key, out b) && b != null && b.go != null && b.v.Count + adding <= KeepBatchVerts) return b;
            // The root is created on demand under this component.
            if (_keepRoot == null)
            {
                var go = new GameObject("Kept"); _keepRoot = go.transform;
                _keepRoot.SetParent(transform, false);
            }
            b = new Batch { mat = mat, key = key };
            b.go = new GameObject("Kept " + mat.name, typeof(MeshFilter), typeof(MeshRenderer));
            b.go.transform.SetParent(_keepRoot, false);
            b.mesh = new Mesh { name = "Kept", hideFlags = HideFlags.DontSave };
            // MarkDynamic because KeepFrame rewrites these meshes whenever a bake lands.
            b.mesh.MarkDynamic();
            b.go.GetComponent<MeshFilter>().sharedMesh = b.mesh;
            var mr = b.go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = true;
            mr.lightProbeUsage = LightProbeUsage.Off; mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // A full batch stays in _batches and keeps rendering, while the new one takes over its
            // open slot.
            _openBatch[key] = b; _batches.Add(b);
            return b;
        }
        /// <summary>Bake a mesh into a Kept batch through a matrix; col=null keeps the
        /// mesh's own vertex colours.</summary>
        void Bake(Mesh mesh, Matrix4x4 m, Material mat, Color32? col, bool goopStreams, float rnd)
        {
            if (mesh == null || mat == null) return;
            var verts = mesh.vertices; var norms = mesh.normals;
            var tris = mesh.triangles; var uvs = mesh.uv; var cols = mesh.colors32;
            if (verts.Length == 0) return;
            // The matrix's translation picks the batch cell and, for goop, is written into the UV
            // streams.
            Vector3 origin = m.MultiplyPoint3x4(Vector3.zero);
            var batch = BatchFor(origin, mat, verts.Length);
            int baseIdx = batch.v.Count;
            for (int i = 0; i < verts.Length; i++)
            {
                batch.v.Add(m.MultiplyPoint3x4(verts[i]));
                batch.n.Add(i < norms.Length ? m.MultiplyVector(norms[i]).normalized : Vector3.up);
                // Colour order is the override, then the mesh's own colour, then white when the
                // mesh has fewer colours than vertices.
                batch.c.Add(col.HasValue ? col.Value : (i < cols.Length ? cols[i] : new Color32(255, 255, 255, 255)));
                var uv = i < uvs.Length ? uvs[i] : Vector2.zero;
                // With goopStreams, uv0.zw and uv1.x carry the origin and uv1.y carries the random
                // value for the material to use.
                batch.uv0.Add(goopStreams ? new Vector4(uv.x, uv.y, origin.x, origin.y) : new Vector4(uv.x, uv.y, 0f, 0f));
                batch.uv1.Add(goopStreams ? new Vector4(origin.z, rnd, 0f, 0f) : Vector4.zero);
            }
            // Source indices are shifted by the batch's prior vertex count so they address the
            // appended vertices.
            for (int i = 0; i < tris.Length; i++) batch.t.Add(baseIdx + tris[i]);
            batch.dirty = true; _keptVerts += verts.Length;
            // Oldest batches are destroyed first until the total fits MostKeptVerts, but the last
            // batch always stays.
            while (_keptVerts > MostKeptVerts && _batches.Count > 1)
            {
                var old = _batches[0]; _batches.RemoveAt(0);
                _keptVerts -= old.v.Count;
                // The open-map entry is removed only if it still points at this batch, so a newer
                // batch on the same key is not lost.
                Batch ob; if (_openBatch.TryGetValue(old.key, out ob) && ob == old) _openBatch.Remove(old.key);
                if (old.go != null) Destroy(old.go);
                if (old.mesh != null) Destroy(old.mesh);
            }
        }

        // ----- Keeping what settles
        public static bool KeepQuad(Renderer r, Material asMat = null, Transform owner = null)
        {
            if (!Keeps || r == null) return false;
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return false;
            var parent = r.transform.parent;
            // Marks under a Rigidbody move with it, so they are refused unless their parent is the
            // given owner.
            if (parent != null && parent != owner && parent.GetComponentInParent<Rigidbody>() != null) return false;
            // With an owner given, the parent must be the owner or inside its hierarchy.
            if (owner != null && parent != owner && parent != null && !parent.IsChildOf(owner)) return false;
            try
            {
                // Baked with the mesh's own colours, then the separate renderer object is
                // destroyed. Any error is logged and reported as false.
                _it.Bake(mf.sharedMesh, r.transform.localToWorldMatrix, asMat != null ? asMat : r.sharedMaterial, null, false, 0f);
                Destroy(r.gameObject);
                return true;
            }
            catch (Exception e) { Debug.LogError("[SWING] effects layer · keeping a mark: " + e.Message); return false; }
        }
        void KeepCorners(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, Material mat, Color32 col)
        {
            // The cell is chosen from the midpoint of the a-c diagonal.
            var batch = BatchFor((a + c) * 0.5f, mat, 4);
            int baseIdx = batch.v.Count;
            batch.v.Add(a); batch.v.Add(b); batch.v.Add(c); batch.v.Add(d);
            for (int i = 0; i < 4; i++)
            {
                batch.n.Add(n); batch.c.Add(col); batch.uv1.Add(Vector4.zero);
            }
            batch.uv0.Add(new Vector4(0, 0, 0, 0)); batch.uv0.Add(new Vector4(1, 0, 0, 0));
            batch.uv0.Add(new Vector4(1, 1, 0, 0)); batch.uv0.Add(new Vector4(0, 1, 0, 0));
            // The two triangles split along the a-c diagonal.
            batch.t.Add(baseIdx); batch.t.Add(baseIdx + 2); batch.t.Add(baseIdx + 1);
            batch.t.Add(baseIdx); batch.t.Add(baseIdx + 3); batch.t.Add(baseIdx + 2);
            batch.dirty = true; _keptVerts += 4;
        }
        void Settles(ParticleSystem ps, Mesh mesh, Material mat)
        {
            if (ps == null || mesh == null || mat == null) return;
            _settlers.Add(new Settler { ps = ps, mesh = mesh, mat = mat });
        }
        /// <summary>Rebuilds dirty Kept meshes, and every half second bakes the particles of
        /// each settling system that have come to rest near the end of their life.</summary>
        void KeepFrame(float dt)
        {
            for (int i = 0; i < _batches.Count; i++)
            {
                var b = _batches[i];
                if (!b.dirty || b.mesh == null) continue;
                b.dirty = false;
                b.mesh.Clear();
                // 16-bit indices reach 65535 at most, so larger batches switch to 32-bit.
                b.mesh.indexFormat = b.v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                b.mesh.SetVertices(b.v); b.mesh.SetNormals(b.n); b.mesh.SetColors(b.c);
                b.mesh.SetUVs(0, b.uv0);
                b.mesh.SetUVs(1, b.uv1);
                b.mesh.SetTriangles(b.t, 0);
                b.mesh.RecalculateBounds();
            }
            // Settling runs only under version 2 or later, at most once every 0.5 s.
            if (!V2 || Time.time < _settleAt) return;
            _settleAt = Time.time + 0.5f;
            long tick = Tick();
            foreach (var st in _settlers)
            {
                if (st.ps == null) continue;
                var count = st.ps.particleCount;
                if (count == 0) continue;
                // The buffer only grows, to the system's maxParticles, so it is reused between
                // passes.
                if (st.buf == null || st.buf.Length < st.ps.main.maxParticles) st.buf = new ParticleSystem.Particle[st.ps.main.maxParticles];
                count = st.ps.GetParticles(st.buf);
                bool done = false;
                for (int i = 0; i < count; i++)
                {
                    var p = st.buf[i];
                    // Only particles in the last 14% of their life, moving slower than 0.3 (0.09
                    // squared), are baked.
                    if (p.remainingLifetime > 0.14f * p.startLifetime) continue;
                    if (p.velocity.sqrMagnitude > 0.09f) continue;
                    var sz = p.GetCurrentSize3D(st.ps);
                    if (sz.sqrMagnitude < 1e-8f) continue;
                    var m = Matrix4x4.TRS(p.position, Quaternion.Euler(p.rotation3D), sz);
                    // After baking, remaining life is set to 0 so the live particle ends instead
                    // of showing twice. The seed gives a value from 0 to 0.999.
                    Bake(st.mesh, m, st.mat, p.GetCurrentColor(st.ps), true, (p.randomSeed % 1000u) / 1000f); p.remainingLifetime = 0; st.buf[i] = p; done = true;
                }
                // Particles are written back only when at least one was baked.
                if (done) st.ps.SetParticles(st.buf, count);
            }
            Tock(tick);
        }

        /// <summary>
        /// The hint is tied to the current frame, so it must be set in the same frame it is
        /// consumed.
        /// </summary>
        public static void As(Spat kind) { _hint = kind; _hintFrame = Time.frameCount; }

        public static void Slash(Vector3 dir) { _slash = dir; }
        /// <summary>
        /// Returns the hint only if set this frame, otherwise Plain. It resets the frame either
        /// way, so each hint is used once.
        /// </summary>
        static Spat TakeHint() { var v = _hintFrame == Time.frameCount ? _hint : Spat.Plain; _hintFrame = -1; return v; }
    }
}
