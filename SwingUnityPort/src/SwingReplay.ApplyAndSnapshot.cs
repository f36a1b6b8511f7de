/*
 * Plays back recorded particle and line frames at a time t, and packs a time span of the recording
 * into a world snapshot that is written to disk. ApplyPs and ApplyLines each binary-search a
 * time-sorted frame list for the last frame at or before t and blend toward the next frame. They
 * push the results into ParticleSystem and LineRenderer objects that are created on demand under
 * one shared pool transform. SaveWorld runs Snapshot on the static instance _it on the calling
 * thread, then gzips and writes the result on a background task. Snapshot gathers tracks, laid
 * renderers, shots, particle frames, lines and more, and shares index dictionaries with its
 * helpers so each mesh, material and texture is stored once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay : MonoBehaviour
    {
        /// <summary>
        /// Normalized linear blend of two rotations. q and -q describe the same rotation, so b is
        /// negated when the 4D dot product is negative, which keeps the blend on the shorter arc.
        /// The component-wise lerp is then renormalized; a result shorter than 1e-6 returns a
        /// rather than dividing by almost zero.
        /// </summary>
        static Quaternion Nlerp(Quaternion a, Quaternion b, float u)
        {
            if (a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f) { b.x = -b.x; b.y = -b.y; b.z = -b.z; b.w = -b.w; }
            Quaternion mid = new Quaternion(a.x + (b.x - a.x) * u, a.y + (b.y - a.y) * u, a.z + (b.z - a.z) * u, a.w + (b.w - a.w) * u);
            float len = Mathf.Sqrt(mid.x * mid.x + mid.y * mid.y + mid.z * mid.z + mid.w * mid.w);
            if (len < 1e-6f) return a;
            len = 1f / len;
            return new Quaternion(mid.x * len, mid.y * len, mid.z * len, mid.w * len);
        }

        /// <summary>
        /// Rebuilds every look's particle buffer for time t. Each Ps contributes only its newest
        /// frame from the FindMs window before t. Particles matched by seed in that Ps's next frame
        /// are interpolated toward it; the rest are extrapolated along their stored velocity. A
        /// final pass fills, shows or hides each look's pool.
        /// </summary>
        void ApplyPs(float t)
        {
            // Counts are reset first, so a look with no frame near t ends this call at zero and is
            // hidden in the final loop.
            for (int i = 0; i < _looks.Count; i++) _looks[i].count = 0;
            int hi = _psf.Count - 1, lo = 0, first = -1;
            // Finds the last index whose time is <= t; this relies on _psf being sorted by time.
            // Example: times [0,10,20] and t=15 give first=1. If every frame is later than t,
            // first stays -1 and no particles are drawn.
            while (lo <= hi) { int m = (lo + hi) >> 1; if (_psf[m].t <= t) { first = m; lo = m + 1; } else hi = m - 1; }
            // A fresh stamp on each call lets the p.shown comparison mark the Ps already handled,
            // without clearing a flag on every Ps.
            _psShown += 1;
            if (first >= 0)
            {
                // Walks backward from the newest frame while it is younger than FindMs. The first
                // frame met for a Ps claims it, so that Ps's older frames are skipped.
                for (int i = first; i >= 0 && t - _psf[i].t < FindMs; i--)
                {
                    Ps p = _psf[i].ps;
                    if (p.shown == _psShown) continue;
                    p.shown = _psShown;
                    // The Ps is marked before this check, so an empty newest frame hides the Ps
                    // rather than falling back to an older, non-empty frame.
                    if (_psf[i].count == 0) continue;
                    if (p.profile < 0) continue;
                    PsLook L = _looks[p.profile];
                    // Grows to the next power of two so repeated growth stays rare. Example: 300
                    // queued plus 50 new gives a 512-slot buffer.
                    if (L.buf.Length < L.count + _psf[i].count) Array.Resize(ref L.buf, Mathf.NextPowerOfTwo(L.count + _psf[i].count));
                    // since is how far t lies past frame i; unmatched particles are moved by
                    // velocity times this value.
                    float since = t - _psf[i].t;
                    int nx = -1;
                    // Looks after t for the next frame of the same Ps within FindMs of frame i. A
                    // matching frame with no particles stops the search with nx=-1, so nothing is
                    // blended toward it.
                    for (int j = first + 1; j < _psf.Count && _psf[j].t - _psf[i].t < FindMs; j++)
                        if (_psf[j].ps == p && _psf[j].t > _psf[i].t)
                        { if (_psf[j].count <= 0) break; nx = j; break; }
                    // _next maps a particle seed to its _cp index in the next frame, which is how
                    // particles are paired across frames.
                    _next.Clear();
                    float fr = 0f;
                    if (nx >= 0)
                    {
                        PsFrame g = _psf[nx];
                        // _cp is a ring buffer, so start+q wraps modulo its length. If two
                        // particles share a seed, the later one wins.
                        for (int q = 0; q < g.count; q++) { int ci = (g.start + q) % _cp.Length; _next[_cp[ci].seed] = ci; }
                        // fr is the fraction of the gap already covered. Example: frame i at 100,
                        // next at 140, t at 110 gives since=10 and fr=0.25. The 1e-5 floor avoids
                        // dividing by zero.
                        fr = Mathf.Clamp01(since / Mathf.Max(1e-5f, g.t - _psf[i].t));
                    }
                    float pt = nx >= 0 ? _psf[nx].t : 0f;
                    for (int q = 0; q < _psf[i].count; q++)
                    {
                        CP n = _cp[(_psf[i].start + q) % _cp.Length];
                        {
                            // Velocity, size, rotation and age are stored as half floats and
                            // unpacked here. The default position extrapolates from p along vel by
                            // since.
                            Vector3 vel = new Vector3(Mathf.HalfToFloat(n.vx), Mathf.HalfToFloat(n.vy), Mathf.HalfToFloat(n.vz)), pos = n.p + vel * since;
                                Vector3 sz = new Vector3(Mathf.HalfToFloat(n.sx), Mathf.HalfToFloat(n.sy), Mathf.HalfToFloat(n.sz)), rot = new Vector3(Mathf.HalfToFloat(n.rx), Mathf.HalfToFloat(n.ry), Mathf.HalfToFloat(n.rz));
                                float age = Mathf.HalfToFloat(n.age);
                                Color32 col = n.c;
                                int qn;
                                // With a seed match, position, size, age and color are lerped
                                // toward the next frame. Velocity becomes the displacement over
                                // the frame gap. LerpAngle lets rotation cross the wrap point, so
                                // 350 to 10 passes through 0.
                                if (nx >= 0 && _next.TryGetValue(n.seed, out qn))
                                {
                                    CP m = _cp[qn];
                                    pos = Vector3.Lerp(n.p, m.p, fr);
                                    vel = (m.p - n.p) / Mathf.Max(1e-5f, pt - _psf[i].t);
                                    sz = Vector3.Lerp(sz, new Vector3(Mathf.HalfToFloat(m.sx), Mathf.HalfToFloat(m.sy), Mathf.HalfToFloat(m.sz)), fr);
                                    rot = new Vector3(Mathf.LerpAngle(rot.x, Mathf.HalfToFloat(m.rx), fr), Mathf.LerpAngle(rot.y, Mathf.HalfToFloat(m.ry), fr), Mathf.LerpAngle(rot.z, Mathf.HalfToFloat(m.rz), fr));
                                    age = Mathf.Lerp(age, Mathf.HalfToFloat(m.age), fr);
                                    col = Color32.Lerp(n.c, m.c, fr);
                                }
                                // Lifetime is fixed at 1000, and remaining life is derived from
                                // the stored age capped at 0.999, so it never drops below 1.
                                // Example: age 0.25 gives 750. A zero seed is replaced by a value
                                // computed from the index q.
                                L.buf[L.count++] = new ParticleSystem.Particle
                                {
                                    position = pos, velocity = vel, startSize3D = sz, rotation3D = rot,
                                    startColor = col, startLifetime = 1000f,
                                    remainingLifetime = 1000f * (1f - Mathf.Min(0.999f, age)),
                                    randomSeed = n.seed != 0 ? n.seed : (uint)q * 2654435761u,
                                };
                            }
                    }
                }
            }
            // Looks with no particles have a live pool cleared and deactivated. Other looks get a
            // pool on first use; it is activated through Play then Pause, so it stays frozen and
            // shows only what SetParticles gives it each call.
            for (int i = 0; i < _looks.Count; i++)
            {
                PsLook L = _looks[i];
                if (L.count == 0) { if (L.pool != null && L.pool.gameObject.activeSelf) { L.pool.Clear(); L.pool.gameObject.SetActive(false); } }
                else
                {
                    if (L.pool == null) L.pool = PoolFor(L);
                    if (!L.pool.gameObject.activeSelf) { L.pool.gameObject.SetActive(true); L.pool.Play(); L.pool.Pause(); }
                    L.pool.SetParticles(L.buf, L.count);
                }
            }
        }

        /// <summary>
        /// Lazily creates one container under this object for all replay renderers. SetParent with
        /// false keeps its local pose relative to this transform.
        /// </summary>
        Transform Pool { get { if (_pool == null) { _pool = new GameObject("~SwingReplayPool").transform; _pool.SetParent(transform, false); } return _pool; } }

        /// <summary>
        /// Builds a particle system that emits nothing and applies neither gravity nor start speed,
        /// so only particles set by ApplyPs appear. Its renderer is copied from the look's recorded
        /// settings. It is returned inactive; ApplyPs activates it when the look has particles.
        /// </summary>
        ParticleSystem PoolFor(PsLook L)
        {
            GameObject go = new GameObject("TapeParticles");
            go.transform.SetParent(Pool, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared so it holds no particles of its own before it is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = 100000;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startRotation3D = L.rot3D;
            main.startSize3D = true;
            main.gravityModifier = 0f;
            main.startSpeed = 0f;
            // With emission and shape off, every particle comes from SetParticles.
            var em = ps.emission; em.enabled = false;
            var shp = ps.shape; shp.enabled = false;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = L.mat;
            r.trailMaterial = L.trail;
            r.renderMode = L.mode;
            if (L.mesh != null) r.mesh = L.mesh;
            r.velocityScale = L.vScale;
            r.lengthScale = L.lScale;
            r.cameraVelocityScale = L.cvScale;
            r.normalDirection = L.normalDir;
            r.sortingFudge = L.fudge;
            r.minParticleSize = L.minSize;
            r.maxParticleSize = L.maxSize;
            r.alignment = L.align;
            r.sortMode = L.sort;
            r.pivot = L.pivot;
            r.shadowCastingMode = L.shadows;
            r.receiveShadows = L.recv;
            if (L.sheet)
            {
                var tx = ps.textureSheetAnimation;
                tx.enabled = true;
                tx.mode = ParticleSystemAnimationMode.Grid;
                tx.numTilesX = L.tilesX;
                tx.numTilesY = L.tilesY;
                tx.animation = L.sheetType;
                // Uses the recorded frame curve only in Curve mode. Otherwise it uses a linear
                // 0-to-1 ramp with one cycle, so the sheet advances once across each particle's
                // lifetime, which ApplyPs drives through remainingLifetime.
                tx.frameOverTime = L.frames.mode == ParticleSystemCurveMode.Curve ? L.frames : new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                tx.cycleCount = 1;
            }
            // Custom vertex streams are applied only when the look recorded some.
            if (L.streams != null && L.streams.Count > 0) r.SetActiveVertexStreams(L.streams);
            go.SetActive(false);
            return ps;
        }

        /// <summary>
        /// For each recorded line, finds the last frame at or before t. The renderer is hidden when
        /// there is no such frame or the frame is invisible. Otherwise points, width and colors are
        /// blended toward the next frame when that frame is visible and later.
        /// </summary>
        void ApplyLines(float t)
        {
            for (int li = 0; li < _lns.Count; li++)
            {
                Ln ln = _lns[li];
                // When LeaveHim is set, web lines are kept hidden whatever their frames hold.
                if (LeaveHim && ln.web)
                {
                    if (ln.pool != null && ln.pool.enabled) ln.pool.enabled = false;
                    continue;
                }
                List<LnFrame> fs = ln.f;
                int at = -1, lo = 0, hi = fs.Count - 1;
                // Same last-frame-at-or-before-t search as ApplyPs; ln.f must be sorted by time.
                while (lo <= hi) { int m = (lo + hi) >> 1; if (fs[m].t <= t) { at = m; lo = m + 1; } else hi = m - 1; }
                if (at < 0 || !fs[at].vis)
                {
                    if (ln.pool != null && ln.pool.enabled) ln.pool.enabled = false;
                    continue;
                }
                if (ln.pool == null) ln.pool = LinePool(ln);
                // LinePool returns null when the line has no non-null material. The pool then
                // stays null, so creation is tried again on each call and the line is skipped.
                if (ln.pool == null) continue;
                LnFrame a = fs[at];
                // Blending needs a visible next frame with a strictly later time, which also keeps
                // the division in u nonzero.
                bool tween = at + 1 < fs.Count && fs[at + 1].vis && fs[at + 1].t > a.t;
                LnFrame b = tween ? fs[at + 1] : a;
                float u = tween ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0f;
                // Uses the larger point count, and Along resamples the shorter frame so both line
                // up index by index.
                int count = Mathf.Max(a.pts.Length, b.pts.Length);
                // One scratch buffer serves every line and only grows, to a power of two; only the
                // first count entries belong to the current line.
                if (_lbuf.Length < count) _lbuf = new Vector3[Mathf.NextPowerOfTwo(count)];
                for (int k = 0; k < count; k++)
                {
                    Vector3 p = Along(a.pts, k, count);
                    _lbuf[k] = tween ? Vector3.LerpUnclamped(p, Along(b.pts, k, count), u) : p;
                }
                ln.pool.positionCount = count;
                ln.pool.SetPositions(_lbuf);
                ln.pool.widthMultiplier = Mathf.Lerp(a.w, b.w, u);
                ln.pool.startColor = Color32.Lerp(a.c0, b.c0, u);
                ln.pool.endColor = Color32.Lerp(a.c1, b.c1, u);
                // The material color goes through a shared property block, cleared first so one
                // line's color never carries over to another.
                if (ln.colorId != 0)
                {
                    if (_lnMpb == null) _lnMpb = new MaterialPropertyBlock();
                    _lnMpb.Clear();
                    _lnMpb.SetColor(ln.colorId, Color.Lerp(a.mc, b.mc, u));
                    ln.pool.SetPropertyBlock(_lnMpb);
                }
                ln.pool.enabled = true;
            }
        }

        /// <summary>
        /// Returns the k-th of n evenly spaced samples along the polyline pts. Example: 3 points,
        /// n=5, k=3 gives pos=1.5, halfway between pts[1] and pts[2]. When the lengths already
        /// match, or there is a single point, the stored point is returned.
        /// </summary>
        static Vector3 Along(Vector3[] pts, int k, int n)
        {
            int len = pts.Length;
            if (len == n || len < 2) return pts[Mathf.Min(k, len - 1)];
            float pos = n > 1 ? k * (len - 1f) / (n - 1f) : 0f;
            // The clamp to len-2 lets the last sample, where pos equals len-1, use the final
            // segment with fraction 1 instead of reading past the end.
            int seg = Mathf.Min((int)pos, len - 2);
            return Vector3.LerpUnclamped(pts[seg], pts[seg + 1], pos - seg);
        }

        /// <summary>
        /// Creates a world-space LineRenderer with the line's recorded materials and style. It
        /// returns null when every material is null. The renderer starts disabled, and ApplyLines
        /// enables it once it has positions.
        /// </summary>
        LineRenderer LinePool(Ln ln)
        {
            bool any = false;
            if (ln.mats != null) foreach (Material mat in ln.mats) any |= mat != null;
            if (!any) return null;
            GameObject go = new GameObject("TapeLine");
            go.transform.SetParent(Pool, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.sharedMaterials = ln.mats;
            lr.shadowCastingMode = ln.shadows;
            lr.receiveShadows = ln.recv;
            if (ln.width != null) lr.widthCurve = ln.width;
            if (ln.grad != null) lr.colorGradient = ln.grad;
            lr.alignment = ln.align;
            lr.textureMode = ln.texMode;
            lr.numCapVertices = ln.caps;
            lr.numCornerVertices = ln.corners;
            lr.loop = ln.loop;
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// The world file sits beside the take with its extension changed to .world; a null or
        /// empty take yields null.
        /// </summary>
        public static string WorldFileOf(string take)
        {
            if (!string.IsNullOrEmpty(take)) return Path.ChangeExtension(take, ".world");
            return null;
        }

        public static bool HasWorldFile(string take)
        {
            string file = WorldFileOf(take);
            return file != null && File.Exists(file);
        }

        /// <summary>
        /// Returns false when there is no instance, the path or arrays are missing, wG has fewer
        /// than 2 entries, the span misses the recording, or the copy throws. The first and last
        /// entries of wG set the span. true means the write was queued, not that it finished; write
        /// failures are only logged.
        /// </summary>
        public static bool SaveWorld(string path, float[] wT, float[] wG)
        {
            if (_it == null || string.IsNullOrEmpty(path) || wT == null || wG == null || wG.Length < 2) return false;
            float from = wG[0], to = wG[wG.Length - 1];
            // The span must overlap the recorded range from StartT to _lastT, allowing 0.5 of
            // slack past to.
            if (_it._lastT < from || _it.StartT > to + 0.5f)
            {
                Debug.Log("[SWING] tape · no world for the take: the tape doesn't hold it");
                return false;
            }
            long t0 = Clock;
            WWorld w;
            // The copy runs here rather than on the task, since Unity objects must be read on the
            // main thread.
            try { w = _it.Snapshot(from, to, false); }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] tape · couldn't copy the take's world: " + e);
                return false;
            }
            // The arrays are cloned so changes the caller makes after return can't reach the
            // background write.
            w.wT = (float[])wT.Clone();
            w.wG = (float[])wG.Clone();
            // copyMs is the Clock difference scaled by 1000 over Stopwatch.Frequency.
            float copyMs = (Clock - t0) * 1000f / System.Diagnostics.Stopwatch.Frequency;
            string name = Path.GetFileName(path);
            Task.Run(() =>
            {
                try
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // The data goes to a .part file first, so an existing file at path is replaced
                    // only after a full write. A failure leaves the old file and a stray .part.
                    string part = path + ".part";
                    using (FileStream fs = File.Create(part))
                    using (GZipStream gz = new GZipStream(fs, CompressionLevel.Fastest))
                    using (BinaryWriter bw = new BinaryWriter(gz))
                        Write(bw, w);
                    // File.Move won't overwrite an existing file, so the old one is deleted first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(part, path);
                    long bytes = new FileInfo(path).Length;
                    Debug.Log(string.Format("[SWING] tape · the take's world written: {0}, {1} parts, {2} meshes, {3} materials, {4} textures ({5} read back), {6} particle frames, {7} lines, {8} lights, {9} sounds, {10} sky keys, {11} change logs, {12} drawn, {13:0.0} MB ({14:0} ms to copy, {15} ms to write)",
                        name, w.tracks.Count, w.meshes.Count, w.mats.Count, w.tex.Count, w.readBack.Count, w.frames.Count, w.lines.Count,
                        w.lights != null ? w.lights.Count : 0, w.sounds != null ? w.sounds.Count : 0, w.sky.sky.Length,
                        w.logs.meshes.Count + w.logs.mats.Count + w.logs.blocks.Count + w.logs.floats.Count + w.logs.fades.Count + w.logs.holes.Count + w.logs.shapes.Count + w.logs.verts.Count,
                        w.drawn.Count, bytes / 1048576f, copyMs, sw.ElapsedMilliseconds));
                }
                catch (Exception ex) { Debug.LogWarning("[SWING] tape · couldn't write the take's world: " + ex.Message); }
            });
            return true;
        }

        /// <summary>
        /// Copies everything needed to replay the span from..to into a WWorld. Index dictionaries
        /// let every track, look and line share one entry per texture, mesh and material. The live
        /// flag is only stored on the result.
        /// </summary>
        WWorld Snapshot(float from, float to, bool live)
        {
            WWorld w = new WWorld { @from = from, to = to, live = live };
            var texAt = new Dictionary<int, int>();
            var meshAt = new Dictionary<int, int>();
            var matAt = new Dictionary<int, int>();
            var trackAt = new Dictionary<Track, int>();
            // Candidates are tracks of non-player units that are not take tracks, not empty, and
            // whose first key is not after to.
            var picked = new List<Track>(_byId.Count);
            foreach (Unit unit in _units)
            {
                if (unit.player) continue;
                foreach (Track tr in unit.tracks)
                {
                    if (tr.take || tr.n == 0 || tr.K(0).t > to) continue;
                    // last is the last key at or before to, and start is the key in force at from,
                    // or 0. Example: key times [0,5,10,15] with from 6 and to 12 give start 1 and
                    // last 2.
                    int last = tr.n - 1;
                    while (last > 0 && tr.K(last).t > to) last--;
                    int start = last;
                    while (start > 0 && tr.K(start).t > from) start--;
                    bool shown = false;
                    // Flag 4 marks a hidden key; a track is kept only if some key in its span is
                    // shown.
                    for (int k = start; k <= last && !shown; k++) shown = (tr.K(k).f & 4) == 0;
                    if (shown) picked.Add(tr);
                }
            }
            // Repeats until nothing changes, because dropping one track can leave its children
            // without a kept parent. Such a child is dropped only when NeedsParent says it uses
            // its parent in the span.
            bool changed = true;
            var kept = new HashSet<Track>(picked);
            while (changed)
            {
                changed = false;
                for (int s = picked.Count - 1; s >= 0; s--)
                {
                    Track tr = picked[s];
                    if (tr.parent != null && !kept.Contains(tr.parent) && NeedsParent(tr, from, to))
                    { kept.Remove(tr); picked.RemoveAt(s); changed = true; }
                }
            }
            // Indices are reserved before any track is built, so a child can find its parent's
            // index whatever the list order.
            foreach (Track tr in picked) { trackAt[tr] = w.tracks.Count; w.tracks.Add(null); }
            foreach (Track tr in picked)
            {
                WTrack wt = new WTrack();
                int last = tr.n - 1;
                while (last > 0 && tr.K(last).t > to) last--;
                int start = last;
                while (start > 0 && tr.K(start).t > from) start--;
                wt.k = new Key[last - start + 1];
                for (int k = start; k <= last; k++) wt.k[k - start] = tr.K(k);
                int parentAt;
                // A parent not in the snapshot leaves wt.parent at its default.
                if (tr.parent != null && trackAt.TryGetValue(tr.parent, out parentAt)) wt.parent = parentAt;
                DressOf(tr.r, wt, w, texAt, meshAt, matAt);
                w.tracks[trackAt[tr]] = wt;
            }
            SnapshotSkins(w, picked, trackAt);
            // Laid renderers whose life from t to end overlaps the span become one-key tracks. A
            // renderer that already owns a snapshot track only adds its grow entry.
            foreach (Laid ld in _laid)
            {
                if (ld.t > to || ld.end < from || ld.rs == null) continue;
                for (int ri = 0; ri < ld.rs.Length; ri++)
                {
                    Renderer r = ld.rs[ri];
                    if (r == null) continue;
                    Transform tf = r.transform;
                    Track own;
                    int ownAt;
                    if (_byId.TryGetValue(tf.GetInstanceID(), out own) && trackAt.TryGetValue(own, out ownAt))
                    {
                        if (ld.grow > 0f) w.logs.grows.Add((ownAt, ld.t, ld.grow));
                        continue;
                    }
                    Track host = null;
                    // Walks up the hierarchy to the nearest ancestor that is itself a kept,
                    // unburied track, so the laid piece can follow it.
                    for (Transform up = tf.parent; up != null && host == null; up = up.parent)
                    {
                        Track upTrack;
                        if (_byId.TryGetValue(up.GetInstanceID(), out upTrack) && !upTrack.buried && upTrack.t == up && trackAt.ContainsKey(upTrack)) host = upTrack;
                    }
                    WTrack wt = new WTrack();
                    Key key;
                    if (host != null)
                    {
                        Transform ht = host.t;
                        Vector3 hs = ht.lossyScale, ls = tf.lossyScale;
                        // Per-axis scale relative to the host; a zero host axis falls back to the
                        // object's own scale instead of dividing by zero.
                        Vector3 rel = new Vector3(hs.x != 0f ? ls.x / hs.x : ls.x, hs.y != 0f ? ls.y / hs.y : ls.y, hs.z != 0f ? ls.z / hs.z : ls.z);
                        // The key time is clamped to from. With a host it stores pose and scale
                        // local to the host. Without one it stores world values and includes flag
                        // 2, which NeedsParent treats as needing no parent.
                        key = Make(Mathf.Max(ld.t, from), ht.InverseTransformPoint(tf.position), Quaternion.Inverse(ht.rotation) * tf.rotation, rel, 1);
                        wt.parent = trackAt[host];
                    }
                    else key = Make(Mathf.Max(ld.t, from), tf.position, tf.rotation, tf.lossyScale, 3);
                    // A renderer that ends inside the span gets a second, hidden key (flag 4) at
                    // its end time.
                    if (ld.end < to)
                    {
                        Key gone = key;
                        gone.t = ld.end;
                        gone.f = 4;
                        wt.k = new[] { key, gone };
                    }
                    else wt.k = new[] { key };
                    DressOf(r, wt, w, texAt, meshAt, matAt);
                    // The track count before the Add is this track's own index.
                    if (ld.grow > 0f) w.logs.grows.Add((w.tracks.Count, ld.t, ld.grow));
                    w.tracks.Add(wt);
                }
            }
            // Shots up to 0.1 outside either end of the span are kept.
            foreach (Shot sh in _shots)
                if (sh.t >= from - 0.1f && sh.t <= to + 0.1f) w.shots.Add(sh);
            var lookAt = new Dictionary<int, int>();
            var psAt = new Dictionary<Ps, int>();
            // Particle frames from 0.3 before from to 0.05 after to are copied. Each distinct Ps
            // gets one psLook entry pointing at its look index, or -1 when its profile is out of
            // range.
            foreach (PsFrame pf in _psf)
            {
                if (pf.t < from - 0.3f || pf.t > to + 0.05f || pf.ps == null) continue;
                int psIndex;
                if (!psAt.TryGetValue(pf.ps, out psIndex))
                {
                    int lookIndex = -1;
                    // Looks are stored once per profile, together with their material, trail, mesh
                    // and any frame curve keys.
                    if (pf.ps.profile >= 0 && pf.ps.profile < _looks.Count && !lookAt.TryGetValue(pf.ps.profile, out lookIndex))
                    {
                        PsLook L = _looks[pf.ps.profile];
                        WLook wl = new WLook { l = L, mat = MatOf(L.mat, w, texAt, matAt), trail = MatOf(L.trail, w, texAt, matAt), mesh = MeshOf(L.mesh, w, meshAt) };
                        wl.curve = L.frames.mode == ParticleSystemCurveMode.Curve && L.frames.curve != null;
                        if (wl.curve) { wl.mul = L.frames.curveMultiplier; wl.keys = L.frames.curve.keys; }
                        lookIndex = w.looks.Count;
                        w.looks.Add(wl);
                        lookAt[pf.ps.profile] = lookIndex;
                    }
                    psIndex = w.psLook.Count;
                    w.psLook.Add(lookIndex);
                    psAt[pf.ps] = psIndex;
                }
                WFrame wf = new WFrame { t = pf.t, ps = psIndex, count = pf.count, cp = new CP[pf.count] };
                // Particles are copied out of the ring buffer so the snapshot doesn't change when
                // _cp wraps.
                for (int k = 0; k < pf.count; k++) wf.cp[k] = _cp[(pf.start + k) % _cp.Length];
                w.frames.Add(wf);
            }
            // Web lines and lines without materials are skipped. The kept frames are those in the
            // span plus the last frame before from, so the state at from can be rebuilt.
            foreach (Ln ln in _lns)
            {
                if (ln.web || ln.mats == null) continue;
                var keep = new List<LnFrame>();
                for (int k = 0; k < ln.f.Count; k++)
                {
                    LnFrame lf = ln.f[k];
                    bool nextIn = k + 1 < ln.f.Count && ln.f[k + 1].t >= from;
                    if (lf.t > to) continue;
                    if (lf.t >= from || nextIn) keep.Add(lf);
                }
                if (keep.Count == 0) continue;
                WLine wl = new WLine { f = keep, shadows = (byte)ln.shadows, recv = ln.recv, align = ln.align, texMode = ln.texMode, caps = ln.caps, corners = ln.corners, loop = ln.loop };
                // Only the two known color property ids are stored by name; any other id becomes
                // an empty string.
                wl.colorProp = ln.colorId == ColorId ? "_Color" : ln.colorId == BaseColorId ? "_BaseColor" : "";
                wl.mats = new int[ln.mats.Length];
                for (int k = 0; k < ln.mats.Length; k++) wl.mats[k] = MatOf(ln.mats[k], w, texAt, matAt);
                // A missing width curve or gradient is stored as constant width 1 and opaque
                // white.
                wl.width = ln.width != null ? ln.width.keys : new[] { new Keyframe(0f, 1f), new Keyframe(1f, 1f) };
                wl.ck = ln.grad != null ? ln.grad.colorKeys : new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
                wl.ak = ln.grad != null ? ln.grad.alphaKeys : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
                w.lines.Add(wl);
            }
            w.lights = SnapshotLights(from, to);
            // Light cookies are stored as pairs of light index and texture index; a negative TexOf
            // result is left out.
            for (int k = 0; k < w.lights.Count; k++)
            {
                if (w.lights[k].cookie != null)
                {
                    int tex = TexOf(w.lights[k].cookie, w, texAt);
                    if (tex >= 0) w.cookies.Add((k, tex));
                }
            }
            w.sounds = SnapshotSounds(from, to);
            w.sky = SnapshotSky(from, to);
            w.engine = SnapshotEngine(from, to);
            SnapshotDrawn(w, from, to);
            SnapshotLogs(w, from, to, trackAt, texAt, meshAt, matAt);
            ReadBack(w);
            return w;
        }

        /// <summary>
        /// True when some saved key, from the one in force at from up to to, is shown and lacks
        /// flag 2, which the track needs its parent for.
        /// </summary>
        static bool NeedsParent(Track tr, float from, float to)
        {
            int last = tr.n - 1;
            while (last > 0 && tr.K(last).t > to) last--;
            int start = last;
            while (start > 0 && tr.K(start).t > from) start--;
            // Scans from the key in force at from until the first key past to. Hidden keys (flag
            // 4) never count as needing the parent.
            for (int k = start; k < tr.n; k++)
            {
                Key key = tr.K(k);
                if (key.t > to) break;
                if ((key.f & 2) == 0 && (key.f & 4) == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Records a renderer's mesh, materials, shadow settings and property block into wt.
        /// Particle, line and trail renderers, and renderers without a mesh, leave wt untouched
        /// with hasR false.
        /// </summary>
        void DressOf(Renderer r, WTrack wt, WWorld w, Dictionary<int, int> texAt, Dictionary<int, int> meshAt, Dictionary<int, int> matAt)
        {
            if (r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) return;
            Mesh mesh = null;
            if (r is MeshRenderer)
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
            }
            else
            {
                SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
                if (smr != null) mesh = smr.sharedMesh;
            }
            if (mesh == null) return;
            wt.hasR = true;
            wt.mesh = MeshOf(mesh, w, meshAt);
            // _matTmp is a reused list that GetSharedMaterials refills on each call.
            r.GetSharedMaterials(_matTmp);
            wt.mats = new int[_matTmp.Count];
            for (int k = 0; k < _matTmp.Count; k++) wt.mats[k] = MatOf(_matTmp[k], w, texAt, matAt);
            wt.shadows = (byte)r.shadowCastingMode;
            wt.recv = r.receiveShadows;
            // A property block is captured only when the renderer has one and its first material
            // has a shader, because BlockProps reads the block against that shader.
            if (r.HasPropertyBlock() && _matTmp.Count > 0 && _matTmp[0] != null && _matTmp[0].shader != null)
            {
                if (_snapMpb == null) _snapMpb = new MaterialPropertyBlock();
                r.GetPropertyBlock(_snapMpb);
                wt.block = BlockProps(_snapMpb, _matTmp[0].shader, w, texAt);
            }
        }
    }
}
