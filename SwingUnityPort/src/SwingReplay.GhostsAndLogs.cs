/*
 * Keeps replay material alive and in step with live objects, in five strands. Bodies that are
 * leaving get copied into stripped, hidden ghosts, and their tracks and laid log are moved onto
 * the copy. Census prints what renders near the motor without being logged. Per-object logs for
 * meshes, vertices, materials, property blocks, floats and fades are pruned, trimmed into a start
 * state, saved, applied at a replay time and restored, with SaveLogs filling the live0 fields that
 * RestoreLogs writes back. Instanced draws are logged per key into parallel lists and read back
 * blended at _poseT.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay : MonoBehaviour
    {
        /// <summary>
        /// Copies a body into an inactive, stripped ghost under the nursery and hands
        /// its logged tracks and our own laid log over to the copy, so the replay can
        /// still show it after the original is gone.
        /// </summary>
        private void MakeGhost(GameObject go, float now)
        {
            // _ghostSrc and _ghostDst are shared buffers refilled on each call, so their contents
            // are only valid inside one MakeGhost call.
            Transform t = go.transform;
            t.GetComponentsInChildren(true, _ghostSrc);
            bool have = false;
            // Stops at the first transform under the body that has an unburied track with at least
            // one sample; buried tracks already belong to an earlier ghost.
            for (int i = 0; i < _ghostSrc.Count && !have; i++)
                have = _byId.TryGetValue(_ghostSrc[i].GetInstanceID(), out Track q) && !q.buried && q.n > 0;
            Laid mine = null;
            // Only searched when no track was found, and only among laid entries that have no
            // ghost yet, so a body is never handed to two ghosts.
            if (!have) foreach (var l in _laid) if (l.ghost == null && l.go == go) { mine = l; break; }
            // A body with neither a live track nor a laid log is not worth copying and is left to
            // vanish.
            if (!have && mine == null) return;
            // The nursery is inactive, so a copy instantiated under it is inactive in the
            // hierarchy and its behaviours do not wake before Strip removes them.
            if (_nursery == null)
            { GameObject n = new GameObject("~SwingReplayNursery"); n.SetActive(false);
                _nursery = n.transform; _nursery.SetParent(transform, false); }
            // The grave stays active; Hatch moves copies here from the nursery one frame later.
            if (_grave == null)
            { _grave = new GameObject("~SwingReplayGhosts").transform; _grave.SetParent(transform, false); }
            // Write out the current pose of every live track before the body is copied.
            if (have) for (int i = 0; i < _ghostSrc.Count; i++)
                    if (_byId.TryGetValue(_ghostSrc[i].GetInstanceID(), out Track q) && !q.buried)
                    { SampleTrack(q, now, true); Out(q, now); }
            // The copy's transforms are paired with the originals by index below, which only works
            // because both lists come from the same hierarchy in the same order.
            GameObject go2 = UnityEngine.Object.Instantiate(go, t.position, t.rotation, _nursery);
            go2.name = go.name + " (tape)";
            go2.transform.localScale = t.lossyScale;   // keep its world size under the nursery
            Strip(go2);
            go2.GetComponentsInChildren(true, _ghostDst);
            // If the copy's transform count differs from the original's, the index pairing cannot
            // be trusted, so the copy is destroyed and nothing is handed over.
            if (_ghostDst.Count != _ghostSrc.Count) { UnityEngine.Object.Destroy(go2); return; }
            // Records whether the root itself had a live track, which decides below whether the
            // copy is deactivated or only has its renderers turned off.
            bool was = _byId.TryGetValue(t.GetInstanceID(), out Track r) && !r.buried;
            if (have) for (int i = 0; i < _ghostSrc.Count; i++)
                {
                    int id = _ghostSrc[i].GetInstanceID();
                    Transform dst = _ghostDst[i];
                    if (!_byId.TryGetValue(id, out Track q) || q.buried) continue;
                    // The track is re-keyed from the original's instance id to the copy's, and
                    // buried stops any later MakeGhost from taking it again.
                    _byId.Remove(id); q.t = dst; q.id = dst.GetInstanceID(); q.buried = true;
                    // A track that cached a renderer now points at the copy's.
                    if (q.r != null) q.r = dst.GetComponent<Renderer>();
                    _byId[q.id] = q;
                }
            // Our own log of this body, if we drew one: hand it to the copy and freeze it.
            if (mine != null) { mine.ghost = go2; mine.end = now; mine.rs = go2.GetComponentsInChildren<Renderer>(true); }
            // A logged body stays inactive; any other copy keeps its renderers off.
            if (mine != null || was) go2.SetActive(false);
            else foreach (Renderer rr in go2.GetComponentsInChildren<Renderer>(true)) { rr.enabled = false; }
            // Stamped with the current frame so Hatch leaves it in the nursery until a later
            // frame.
            _hatching.Add((Time.frameCount, go2));
            SwingFidelityCar.Share(go2, _ghostLent);
            // Whatever the Share call leaves in _ghostLent is copied into a new list stored with
            // the ghost, or null when empty, because the shared buffer is cleared next for reuse.
            _ghosts.Add((now, go2, _ghostLent.Count > 0 ? new List<Mesh>(_ghostLent) : null));
            _ghostLent.Clear();
        }

        /// <summary>
        /// Moves each copy made in an earlier frame from the nursery to the grave, keeping its
        /// world pose, and forgets copies that were destroyed. Example: a copy stamped in frame 100
        /// stays put during frame 100 and moves in frame 101.
        /// </summary>
        private void Hatch()
        {
            // Walks backwards so RemoveAt does not shift entries that are still to be checked.
            for (int i = _hatching.Count - 1; i >= 0; i--)
            {
                var h = _hatching[i];
                if (h.Item2 == null || h.Item1 < Time.frameCount) // built in a later frame, or gone
                {
                    // worldPositionStays is true, so leaving the nursery does not change where the
                    // copy appears.
                    if (h.Item2 != null && _grave != null) h.Item2.transform.SetParent(_grave, true);
                    _hatching.RemoveAt(i);
                }
            }
        }


        /// <summary>
        /// Logs what is visible near him but not on the tape: renderers under a rigidbody
        /// that we never logged, and live particle systems without a log of their own.
        /// </summary>
        private void Census()
        {
            // Distances below are measured from the motor's position, so nothing is reported
            // without one.
            if (Motor == null) return;
            Vector3 me = _motor.transform.position;
            var other = new Dictionary<string, int>();
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                // Compares squared lengths against 60 squared, 3600, to avoid a square root; only
                // renderers within 60 units count.
                if ((r.transform.position - me).sqrMagnitude > 60f * 60f) continue;
                // A renderer whose transform already has a track is on the tape.
                if (_byId.ContainsKey(r.transform.GetInstanceID())) continue;
                // Only renderers somewhere under a rigidbody are counted, so static scenery is
                // left out.
                if (r.GetComponentInParent<Rigidbody>() == null) continue;
                if (!Ours(r.transform)) continue;
                string n = Clean(r.name);
                // Counts per cleaned name, so "Debris 2" and "Debris 3" add up under one "Debris"
                // entry.
                other[n] = other.TryGetValue(n, out int c) ? c + 1 : 1;
            }
            var emitters = new Dictionary<string, int>();
            // Systems that have a log of their own are on the tape already.
            foreach (ParticleSystem p in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                // Systems with no live particles show nothing and are skipped.
                if (p == null || p.particleCount == 0) continue;
                if ((p.transform.position - me).sqrMagnitude > PsRange * PsRange) continue;
                if (_psById.TryGetValue(p.GetInstanceID(), out Ps lg) && lg != null) continue;
                string n = Clean(p.name);
                emitters[n] = emitters.TryGetValue(n, out int c) ? c + 1 : 1;
            }
            // One line per Census call: top names of each kind, followed by the sizes of the ghost
            // and log collections.
            Debug.Log("[SWING] tape · not on it, near him: " + Top(other) + " · particles not on it: " + Top(emitters)
                + $" · ghosts {_ghosts.Count}, meshes {_meshLogs.Count}, points {_vertLogs.Count}, materials {_matLogs.Count}, blocks {_blockLogs.Count}, fades {_fadeLogs.Count}, holes {_holes.Count}, laid {_laid.Count}");
        }
        /// <summary>
        /// Example: "Crate_03 (Clone)" is cut at " (" to "Crate_03", then trailing digits,
        /// underscores and spaces go, leaving "Crate". A name made only of those characters becomes
        /// empty.
        /// </summary>
        private static string Clean(string n)
        {
            // b > 0 means a name that begins with " (" is not cut.
            int b = n.IndexOf(" (", StringComparison.Ordinal);        // GUY (269507)
            if (b > 0) n = n.Substring(0, b);
            return n.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '_', ' '); // Debris 2 -> Debris
        }
        /// <summary>
        /// Lists up to 12 names by count, highest first, as "name ×count". Example: with 14 names,
        /// 12 are listed and then " … 2 more".
        /// </summary>
        private static string Top(Dictionary<string, int> d)
        {
            if (d.Count == 0) return "nothing";
            var s = new List<KeyValuePair<string, int>>(d);
            // List.Sort is not stable, so names with equal counts may come out in any order.
            s.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Count && i < 12; i++)
                sb.Append(i > 0 ? ", " : "").Append(s[i].Key).Append(" ×").Append(s[i].Value);
            if (s.Count > 12) sb.Append(" … ").Append(s.Count - 12).Append(" more");
            return sb.ToString();
        }

        /// <summary>
        /// Leaves a copy that can only be drawn: behaviours, joints, rigidbodies, colliders and
        /// audio sources are destroyed, and lights, line and trail renderers and particle output
        /// are switched off. Mesh renderers are kept.
        /// </summary>
        private static void Strip(GameObject g)
        {
            foreach (var m in g.GetComponentsInChildren<MonoBehaviour>(true)) if (m != null) UnityEngine.Object.Destroy(m);
            // Joints go before rigidbodies because a Joint requires a Rigidbody on its object.
            foreach (var j in g.GetComponentsInChildren<Joint>(true)) if (j != null) UnityEngine.Object.Destroy(j);
            foreach (var rb in g.GetComponentsInChildren<Rigidbody>(true)) if (rb != null) UnityEngine.Object.Destroy(rb);
            foreach (var c in g.GetComponentsInChildren<Collider>(true)) if (c != null) UnityEngine.Object.Destroy(c);
            foreach (var s in g.GetComponentsInChildren<AudioSource>(true)) if (s != null) UnityEngine.Object.Destroy(s);
            foreach (var l in g.GetComponentsInChildren<Light>(true)) if (l != null) l.enabled = false;
            foreach (var lr in g.GetComponentsInChildren<LineRenderer>(true)) if (lr != null) lr.enabled = false;
            foreach (var tr in g.GetComponentsInChildren<TrailRenderer>(true)) if (tr != null) tr.enabled = false;
            foreach (var p in g.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (p == null) continue;
                // playOnAwake is cleared so the system does not start on its own if the copy is
                // activated later.
                var m = p.main; m.playOnAwake = false;
                if (p.TryGetComponent<ParticleSystemRenderer>(out var pr)) pr.enabled = false;
            }
        }

        /// <summary>
        /// Drops logs whose target is gone or whose last sample is older than <paramref name="old"/>.
        /// </summary>
        private void PruneLogs(float old)
        {
            // Each log type is walked backwards and removed from both its list and its id
            // dictionary together, keeping the two in step.
            for (int i = _meshLogs.Count - 1; i >= 0; i--)
            {
                MeshLog l = _meshLogs[i];
                // A mesh log is kept while its filter exists and it is either empty or its newest
                // sample is not older than old; a log with no samples is never pruned for age.
                if (l.mf != null && !(l.ts.Count > 0 && l.ts[l.ts.Count - 1] < old)) continue;
                // Mesh logs own their mesh copies, so those are destroyed here along with the log.
                if (l.startCopy != null) UnityEngine.Object.Destroy(l.startCopy);
                foreach (Mesh m in l.ms) if (m != null) UnityEngine.Object.Destroy(m);
                _meshById.Remove(l.id); _meshLogs.RemoveAt(i);
            }
            for (int i = _vertLogs.Count - 1; i >= 0; i--)
            {
                VertLog l = _vertLogs[i];
                // The && binds tighter than ||, so a log goes when its mesh is gone, or when it
                // has samples and the newest is older than old.
                if (l.mesh == null || l.ts.Count > 0 && l.ts[l.ts.Count - 1] < old)
                { _vertById.Remove(l.id); _vertLogs.RemoveAt(i); }
            }
            for (int i = _matLogs.Count - 1; i >= 0; i--)
            {
                MatLog l = _matLogs[i];
                if (l.r == null || l.ts.Count > 0 && l.ts[l.ts.Count - 1] < old)
                { _matById.Remove(l.id); _matLogs.RemoveAt(i); }
            }
            for (int i = _blockLogs.Count - 1; i >= 0; i--)
            {
                BlockLog l = _blockLogs[i];
                if (l.r == null || l.ts.Count > 0 && l.ts[l.ts.Count - 1] < old)
                { _blockById.Remove(l.id); _blockLogs.RemoveAt(i); }
            }
            for (int i = _floatLogs.Count - 1; i >= 0; i--)
            {
                FloatLog l = _floatLogs[i];
                if (l.m == null || l.ts.Count > 0 && l.ts[l.ts.Count - 1] < old)
                { _floatById.Remove(l.id); _floatLogs.RemoveAt(i); }
            }
            for (int i = _fadeLogs.Count - 1; i >= 0; i--)
            {
                FadeLog l = _fadeLogs[i];
                if (l.root == null || l.ts.Count > 0 && l.ts[l.ts.Count - 1] < old)
                { _fadeById.Remove(l.id); _fadeLogs.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Folds every sample older than <paramref name="cut"/> into the log's start state.
        /// </summary>
        private void TrimLogs(float cut)
        {
            // Index of the last sample before z, or -1.
            int Before(List<float> ts, float z)
            {
                // A linear scan from the front. Example: ts [1, 2, 3, 5] and z 3.5 give 2, and z
                // 0.5 gives -1.
                int last = -1;
                while (last + 1 < ts.Count && ts[last + 1] < z) last++;
                return last;
            }
            foreach (VertLog l in _vertLogs)
            {
                // Example: ts [1, 2, 3, 5] with cut 3.5 gives k 2, so sample 2 becomes the start
                // and three samples go, leaving [5]. A null vertex or color entry leaves the
                // previous start in place.
                int k = Before(l.ts, cut); if (k < 0) continue;
                if (l.vs[k] != null) l.start = l.vs[k];
                if (l.cs[k] != null) l.cstart = l.cs[k];
                l.ts.RemoveRange(0, k + 1); l.vs.RemoveRange(0, k + 1); l.cs.RemoveRange(0, k + 1);
            }
            foreach (MeshLog l in _meshLogs)
            {
                // Always keep at least the newest mesh in the log.
                int k = Mathf.Min(Before(l.ts, cut), l.ts.Count - 2); if (k < 0) continue;
                if (l.startCopy != null) UnityEngine.Object.Destroy(l.startCopy);
                // Meshes before k are destroyed; ms[k] is not, because it becomes the new start
                // copy.
                for (int j = 0; j < k; j++) if (l.ms[j] != null) UnityEngine.Object.Destroy(l.ms[j]);
                l.startCopy = l.ms[k];
                if (l.startCopy != null) l.startRef = l.startCopy;
                l.ts.RemoveRange(0, k + 1); l.ms.RemoveRange(0, k + 1);
            }
            foreach (MatLog l in _matLogs)
            {
                int k = Before(l.ts, cut); if (k < 0) continue;
                l.start = l.ms[k];
                l.ts.RemoveRange(0, k + 1); l.ms.RemoveRange(0, k + 1);
            }
            foreach (BlockLog l in _blockLogs)
            {
                int k = Before(l.ts, cut); if (k < 0) continue;
                l.start = l.bs[k];
                l.ts.RemoveRange(0, k + 1); l.bs.RemoveRange(0, k + 1);
            }
            foreach (FloatLog l in _floatLogs)
            {
                int k = Before(l.ts, cut); if (k < 0) continue;
                l.start = l.vs[k];
                l.ts.RemoveRange(0, k + 1); l.vs.RemoveRange(0, k + 1);
            }
            foreach (FadeLog l in _fadeLogs)
            {
                // Fades interpolate, so the last sample before the cut stays.
                int k = Before(l.ts, cut); if (k <= 0) continue;
                l.ts.RemoveRange(0, k); l.vs.RemoveRange(0, k);
            }
            foreach (Holes h in _holes)
            {
                int k = Before(h.ts, cut); if (k < 0) continue;
                // Holes carry two parallel sample lists, and both get a start from the same index.
                h.start = h.vs[k]; h.bstart = h.bs[k];
                h.ts.RemoveRange(0, k + 1); h.vs.RemoveRange(0, k + 1); h.bs.RemoveRange(0, k + 1);
            }
            foreach (Shape s in _shapes)
            {
                int k = Before(s.ts, cut); if (k < 0) continue;
                s.start = s.vs[k];
                s.ts.RemoveRange(0, k + 1); s.vs.RemoveRange(0, k + 1);
            }
        }

        /// <summary>Remembers the live state of everything logged, to put back after replay.</summary>
        private void SaveLogs()
        {
            foreach (MeshLog l in _meshLogs)
                if (l.mf != null) { l.live0 = l.mf.sharedMesh; l.shown = -2; }
            foreach (VertLog l in _vertLogs)
                if (l.mesh != null)
                {
                    l.end0 = l.mesh.vertices;
                    // Live colors are kept only when the log tracks colors, that is when cstart is
                    // set.
                    l.cend0 = l.cstart != null ? l.mesh.colors32 : null;
                    l.shown = -2;
                }
            foreach (MatLog l in _matLogs)
                if (l.r != null) { l.live0 = l.r.sharedMaterials; l.shown = -2; }
            // Block logs keep no shown index, because ApplyLogs writes them on every pass.
            foreach (BlockLog l in _blockLogs)
                if (l.r != null) l.live0 = CopyBlock(l.r);
            foreach (FloatLog l in _floatLogs)
                if (l.m != null) { l.live0 = l.m.GetFloat(l.prop); l.shown = -2; }
            foreach (FadeLog l in _fadeLogs)
                if (l.root != null)
                {
                    l.live0 = SwingCorpseFade.IsFading(l.root);
                    l.alpha0 = SwingCorpseFade.AlphaOf(l.root);
                    // -1 is far from any alpha, so the first ApplyLogs pass always writes the
                    // fade.
                    l.shownA = -1f;
                }
        }

        /// <summary>Shows every logged object as it was at time <paramref name="t"/>.</summary>
        private void ApplyLogs(float t)
        {
            foreach (MeshLog l in _meshLogs)
            {
                if (l.mf == null) continue;
                // A log already showing this index is left alone, so scrubbing within one sample
                // costs nothing.
                int i = At(l.ts, t); if (i == l.shown) continue;
                l.shown = i;
                Mesh m = i < 0 ? l.Start : l.ms[i];
                // A null mesh leaves whatever the filter already shows.
                if (m != null) l.mf.sharedMesh = m;
            }
            foreach (VertLog l in _vertLogs)
            {
                if (l.mesh == null) continue;
                int i = At(l.ts, t); if (i == l.shown) continue;
                l.shown = i;
                WriteVerts(l, i < 0 ? l.start : l.vs[i], i < 0 ? l.cstart : l.cs[i]);
            }
            foreach (MatLog l in _matLogs)
            {
                if (l.r == null) continue;
                int i = At(l.ts, t); if (i == l.shown) continue;
                l.shown = i;
                l.r.sharedMaterials = i < 0 ? l.start : l.ms[i];
            }
            foreach (BlockLog l in _blockLogs)
            {
                if (l.r == null) continue;
                int i = At(l.ts, t);
                // Written every call, since block logs have no shown check.
                l.r.SetPropertyBlock(i < 0 ? l.start : l.bs[i]);
            }
            foreach (FloatLog l in _floatLogs)
            {
                if (l.m == null) continue;
                int i = At(l.ts, t); if (i == l.shown) continue;
                l.shown = i;
                l.m.SetFloat(l.prop, i < 0 ? l.start : l.vs[i]);
            }
            foreach (FadeLog l in _fadeLogs)
            {
                if (l.root == null) continue;
                int i = At(l.ts, t);
                // Before the first sample the body is fully opaque; between samples alpha is
                // blended; after the last it holds. Example: ts 2 and 4 with vs 1 and 0.5, at t 3,
                // InverseLerp gives 0.5 and alpha 0.75.
                float a = i < 0 ? 1f
                    : i + 1 < l.ts.Count ? Mathf.Lerp(l.vs[i], l.vs[i + 1], Mathf.InverseLerp(l.ts[i], l.ts[i + 1], t))
                    : l.vs[i];
                // Changes smaller than 0.004 are skipped to avoid rewriting the fade for invisible
                // steps.
                if (Mathf.Abs(a - l.shownA) < 0.004f) continue;
                l.shownA = a;
                // Near-full alpha releases the fade rather than applying 1, so the body goes back
                // to its normal look.
                if (a >= 0.999f) SwingCorpseFade.Release(l.root);
                else SwingCorpseFade.Apply(l.root, a);
            }
        }

        private static void WriteVerts(VertLog v, Vector3[] vs, Color32[] cs)
        {
            // A sample whose length no longer matches the mesh's vertex count is not written.
            if (vs == null || vs.Length != v.mesh.vertexCount) return;
            v.mesh.vertices = vs;
            if (cs != null && cs.Length == vs.Length) v.mesh.colors32 = cs;
            // Bounds are recalculated so culling follows the moved vertices.
            v.mesh.RecalculateBounds();
        }

        /// <summary>Puts back the live state SaveLogs remembered.</summary>
        private void RestoreLogs()
        {
            foreach (MeshLog l in _meshLogs)
            {
                if (l.mf != null && l.live0 != null) l.mf.sharedMesh = l.live0;
                // shown is reset even when nothing is written, so the next replay writes fresh.
                l.shown = -2;
            }
            foreach (VertLog l in _vertLogs)
            {
                if (l.mesh != null && l.end0 != null) WriteVerts(l, l.end0, l.cend0);
                l.shown = -2;
            }
            foreach (MatLog l in _matLogs)
            {
                if (l.r != null && l.live0 != null) l.r.sharedMaterials = l.live0;
                l.shown = -2;
            }
            foreach (BlockLog l in _blockLogs)
                if (l.r != null && l.live0 != null) l.r.SetPropertyBlock(l.live0);
            foreach (FloatLog l in _floatLogs)
            {
                if (l.m != null) l.m.SetFloat(l.prop, l.live0);
                l.shown = -2;
            }
            foreach (FadeLog l in _fadeLogs)
            {
                if (l.root == null) continue;
                // A body that was fading when SaveLogs ran gets its saved alpha back; otherwise
                // any replay fade is released.
                if (l.live0) SwingCorpseFade.Apply(l.root, l.alpha0);
                else SwingCorpseFade.Release(l.root);
            }
        }

        private static float[] CopyOf(float[] x)
        {
            // null passes through, so an absent channel stays absent in the sample.
            if (x == null) return null;
            var c = new float[x.Length];
            Array.Copy(x, c, x.Length);
            return c;
        }

        /// <summary>Logs one frame of an instanced draw: matrices plus two optional float channels.</summary>
        public static void Drawn(object key, Matrix4x4[] m, float[] a, float[] b, int count)
        {
            // Static entry point: it does nothing unless Recording is set, and it writes into the
            // instance held in _it.
            if (!Recording || key == null || m == null) return;
            SwingReplay it = _it;
            float now = Time.time;
            if (!it._drawn.TryGetValue(key, out DrawnLog d))
            {
                d = new DrawnLog();
                it._drawn[key] = d;
                it.DrawnOrder(key);
            }
            int k = d.ts.Count;
            // A new sample is dropped when it comes sooner than Every(30f) after the previous one
            // for the same key.
            if (k > 0 && now - d.ts[k - 1] < Every(30f)) return;
            // Only the first n matrices are copied into an array sized to m.Length. Example: count
            // 50 with 64 matrices copies 50, and entries 50 to 63 stay default.
            int n = Mathf.Min(count, m.Length);
            var ms = new Matrix4x4[m.Length];
            Array.Copy(m, ms, n);
            d.ts.Add(now); d.ms.Add(ms);
            d.a.Add(CopyOf(a)); d.b.Add(CopyOf(b));
            // All six lists get one entry per sample so they stay parallel; v is null because this
            // sample carries no vectors.
            d.n.Add(n); d.v.Add(null);
        }

        /// <summary>Logs one frame of a draw's vector array.</summary>
        public static void DrawnVectors(object key, Vector4[] v)
        {
            if (!Recording || key == null || v == null) return;
            SwingReplay it = _it;
            float now = Time.time;
            if (!it._drawn.TryGetValue(key, out DrawnLog d))
            {
                d = new DrawnLog();
                it._drawn[key] = d;
                it.DrawnOrder(key);
            }
            int k = d.ts.Count;
            // Matrices and vectors share one timeline per key, so within the interval only
            // whichever call comes first is kept.
            if (k > 0 && now - d.ts[k - 1] < Every(30f)) return;
            var vs = new Vector4[v.Length];
            Array.Copy(v, vs, v.Length);
            d.ts.Add(now); d.v.Add(vs);
            // The matrix fields are null here, so DrawnAt returns false for a vector-only sample.
            d.ms.Add(null); d.a.Add(null); d.b.Add(null); d.n.Add(0);
        }

        /// <summary>
        /// The two samples around <paramref name="t"/> and how far between them it lies.
        /// False when the log is empty or starts well after t.
        /// </summary>
        private static bool Span(DrawnLog d, float t, out int i0, out int i1, out float f)
        {
            i0 = i1 = 0; f = 0f;
            int n = d.ts.Count;
            // A query earlier than the first sample by more than FindMs finds nothing; a nearer
            // one gets the first sample.
            if (n == 0 || t < d.ts[0] - FindMs) return false;
            int k = 0;
            while (k < n && d.ts[k] < t) k++;
            if (k == 0) return true;
            // Past the last sample both indices point at it and f stays 0, so the last state
            // holds.
            if (k >= n) { i0 = i1 = n - 1; return true; }
            i0 = k - 1; i1 = k;
            float span = d.ts[i1] - d.ts[i0];
            // Samples almost at the same time give f 0 instead of dividing by a near-zero span.
            f = span > 1e-05f ? Mathf.Clamp01((t - d.ts[i0]) / span) : 0f;
            return true;
        }

        /// <summary>
        /// The logged draw at the current replay time, blended between samples.
        /// <paramref name="aWrap"/> wraps the first channel (e.g. angles); with
        /// <paramref name="maxGap"/> set, too distant samples give nothing or snap.
        /// </summary>
        public static bool DrawnAt(object key, out Matrix4x4[] m, out float[] a, out float[] b, out int count, float aWrap = 0f, float maxGap = 0f)
        {
            m = null; a = b = null; count = 0;
            SwingReplay it = P;
            if (it == null || !it._replaying || key == null || !it.DrawnLogOf(key, out DrawnLog d)) return false;
            if (!Span(d, it._poseT, out int i0, out int i1, out float f) || d.ms[i0] == null || d.ms[i1] == null) return false;
            // With maxGap set, nothing is returned when t is farther than maxGap from both
            // neighbours.
            if (maxGap > 0f && Mathf.Min(Mathf.Abs(it._poseT - d.ts[i0]), Mathf.Abs(d.ts[i1] - it._poseT)) > maxGap) return false;
            // Neighbours more than twice maxGap apart are not blended; f snaps to the nearer one.
            // Example: maxGap 0.1, samples at 1.0 and 1.5, t 1.05: nearest distance 0.05 passes,
            // gap 0.5 exceeds 0.2, f 0.1 snaps to 0.
            if (maxGap > 0f && d.ts[i1] - d.ts[i0] > maxGap * 2f) f = f < 0.5f ? 0f : 1f;
            Matrix4x4[] m0 = d.ms[i0], m1 = d.ms[i1];
            // Uses the smaller instance count of the two samples so neither array is read past
            // what was copied.
            count = Mathf.Min(d.n[i0], d.n[i1]);
            // outM is reused per key: callers get the same array each call, it is overwritten by
            // the next call, and entries past count keep older contents.
            if (d.outM == null || d.outM.Length != m0.Length) d.outM = new Matrix4x4[m0.Length];
            for (int k = 0; k < count; k++)
                d.outM[k] = f <= 0f ? m0[k] : f >= 1f ? m1[k] : BlendTRS(in m0[k], in m1[k], f);
            m = d.outM;
            a = Blend(d.a[i0], d.a[i1], f, aWrap, ref d.outA);
            b = Blend(d.b[i0], d.b[i1], f, 0f, ref d.outB);
            return true;
        }

        /// <summary>
        /// Blends two matrices as position, rotation and scale; degenerate or
        /// mirrored pairs are blended element by element instead.
        /// </summary>
        private static Matrix4x4 BlendTRS(in Matrix4x4 x, in Matrix4x4 y, float f)
        {
            float dx = x.determinant, dy = y.determinant;
            // A zero determinant cannot be split into position, rotation and scale, and differing
            // signs mean one matrix is mirrored, so both cases fall back to an element-wise lerp.
            if (Mathf.Abs(dx) < 1e-12f || Mathf.Abs(dy) < 1e-12f || (dx < 0f) != (dy < 0f))
            {
                Matrix4x4 r = default(Matrix4x4);
                for (int i = 0; i < 16; i++) r[i] = x[i] + (y[i] - x[i]) * f;
                return r;
            }
            // Column 3 holds the translation of a TRS matrix.
            Vector3 px = x.GetColumn(3), py = y.GetColumn(3);
            return Matrix4x4.TRS(Vector3.LerpUnclamped(px, py, f), Nlerp(x.rotation, y.rotation, f),
                Vector3.LerpUnclamped(x.lossyScale, y.lossyScale, f));
        }

        private static float[] Blend(float[] x, float[] y, float f, float wrap, ref float[] into)
        {
            // Arrays that cannot be paired are not blended; the nearer sample's own array is
            // returned, not a copy.
            if (x == null || y == null || x.Length != y.Length) return f < 0.5f ? x : y;
            if (into == null || into.Length != x.Length) into = new float[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                float d = y[i] - x[i];
                // Example: wrap 360, x 350, y 10: d is -340, Repeat(-160, 360) gives 200, minus
                // 180 gives 20, so at f 0.5 the value is 360 rather than 180.
                if (wrap > 0f) d = Mathf.Repeat(d + wrap * 0.5f, wrap) - wrap * 0.5f; // shortest way round
                into[i] = x[i] + d * f;
            }
            return into;
        }

        /// <summary>The logged vector array at the current replay time, blended into <paramref name="into"/>.</summary>
        public static bool DrawnVectorsAt(object key, Vector4[] into)
        {
            SwingReplay it = P;
            if (it == null || !it._replaying || key == null || into == null || !it.DrawnLogOf(key, out DrawnLog d)) return false;
            if (!Span(d, it._poseT, out int i0, out int i1, out float f) || d.v[i0] == null || d.v[i1] == null) return false;
            Vector4[] v0 = d.v[i0], v1 = d.v[i1];
            // Only as many entries as all three arrays hold are written; the rest of into is left
            // unchanged.
            int n = Mathf.Min(into.Length, Mathf.Min(v0.Length, v1.Length));
            // f comes from Span and is already in 0 to 1, so the unclamped lerp stays between the
            // two samples.
            for (int i = 0; i < n; i++) into[i] = Vector4.LerpUnclamped(v0[i], v1[i], f);
            return true;
        }
    }
}
