using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay : MonoBehaviour
    {
        // Makes room in the particle ring buffer for n more records; false when it cannot.
        private bool Room(int n)
        {
            // The fast path needs no buffer change when the new records already fit in the free
            // slots.
            if (_cpLen + n <= _cp.Length) return true;
            // A single request this large is refused outright.
            if (n > 1 << 20) return false;
            if (_cp.Length >= CpMax && !_fileWorld)
            {
                // At the cap outside a loaded file world: drop the oldest particle
                // frames until the new records fit.
                int ds = 0;
                while (ds < _psf.Count && _cpLen + n > _cp.Length)
                {
                    // The ring tail advances by each dropped frame's record count and wraps at the
                    // buffer length. The particle frames in _psf run oldest first, so the oldest
                    // records always go first.
                    _cpTail = (_cpTail + _psf[ds].count) % _cp.Length;
                    _cpLen -= _psf[ds].count;
                    ds++;
                }
                // The frames are removed in one call after the loop because removing them one at a
                // time inside the loop would shift the indices it reads.
                if (ds > 0) _psf.RemoveRange(0, ds);
                return _cpLen + n <= _cp.Length;
            }
            // The capacity doubles until the live records plus the new ones fit. For example,
            // length 1024 with 900 live and 300 new gives 2048.
            int c = _cp.Length;
            while (c < _cpLen + n) c *= 2;
            if (c > CpMax)
            {
                if (_cp.Length >= CpMax) return false; // already at the cap
                c = CpMax;
                if (_cpLen + n > c) return false;
            }
            var ncp = new CP[c];
            // Copying in ring order unwraps the records, so the oldest lands at index 0 of the new
            // buffer.
            for (int i = 0; i < _cpLen; i++) ncp[i] = _cp[(_cpTail + i) % _cp.Length];
            for (int i = 0; i < _psf.Count; i++)
            {
                  // Each frame start is rebased to the unwrapped layout. With tail 1000, length
                  // 1024 and start 10: (10 - 1000 + 1024) % 1024 = 34. This must use the old
                  // length and tail, so it comes before the swap below.
                  var f = _psf[i]; f.start = (f.start - _cpTail + _cp.Length) % _cp.Length; _psf[i] = f;
            }
            // The tail resets to 0 because the copy above put the oldest record first.
            _cp = ncp; _cpTail = 0;
            return true;
        }

        // Registers a LineRenderer. Before the recorder exists, up to 4096 are kept
        // for later; while recording, it is added to the tape straight away.
        public static void NoteLine(LineRenderer lr)
        {
            if (lr == null) return;
            // Early lines are capped at 4096 so the pending list stays bounded before the recorder
            // exists.
            if (_it == null) { if (_earlyLines.Count < 4096) _earlyLines.Add(lr); return; }
            try
            {
                int id = lr.GetInstanceID();
                // HashSet.Add returns false for an id already present, so each line enters
                // _notedLines only once.
                if (_it._notedSet.Add(id)) _it._notedLines.Add((lr, id));
                if (Recording) _it.AddLine(lr, lr, null);
            }
            catch (System.Exception e) { _it.Fault(e); }
        }

        private void AddLine(Renderer r, LineRenderer lr, TrailRenderer tr)
        {
            int id = r.GetInstanceID();
            if (_lnById.ContainsKey(id)) return; // already known
            if (!Ours(r.transform))
            {
                // Not ours: remember it so it is skipped, until it is destroyed.
                _lnById[id] = null;
                _notOurs.Add((id, r, true));
                return;
            }
            var ln = new Ln { r = r, lr = lr, tr = tr, id = id };
            CopyLook(ln);
            // A web line is the line of either hand of the player's web system.
            var web = Motor != null ? _motor.GetComponent<SwingWebSystem>() : null;
            // A line counts as a web line only when it is a LineRenderer. Trails never match.
            ln.web = web != null && lr != null &&
                     ((web.leftHand != null && web.leftHand.line == lr) ||
                      (web.rightHand != null && web.rightHand.line == lr));
            _lnById[id] = ln; _lns.Add(ln);
        }

        private static void CopyLook(Ln ln)
        {
            var r = ln.r;
            if (r == null) return;
            ln.mats = r.sharedMaterials;
            ln.shadows = r.shadowCastingMode;
            ln.recv = r.receiveShadows;
            if (ln.lr != null) { ln.width = ln.lr.widthCurve; ln.grad = ln.lr.colorGradient; ln.align = ln.lr.alignment; ln.texMode = ln.lr.textureMode; ln.caps = ln.lr.numCapVertices; ln.corners = ln.lr.numCornerVertices; ln.loop = ln.lr.loop; }
            else if (ln.tr != null) { ln.width = ln.tr.widthCurve; ln.grad = ln.tr.colorGradient; ln.align = ln.tr.alignment; ln.texMode = ln.tr.textureMode; ln.caps = ln.tr.numCapVertices; ln.corners = ln.tr.numCornerVertices; ln.loop = false; }
            var m0 = ln.mats != null && ln.mats.Length > 0 ? ln.mats[0] : null;
            // A colorId of 0 means the first material has neither color property. Sampling then
            // uses white.
            ln.colorId = m0 == null ? 0 : (m0.HasProperty(ColorId) ? ColorId : (m0.HasProperty(BaseColorId) ? BaseColorId : 0));
        }

        private void SampleLines(float now, Vector3 me, bool due)
        {
            for (int k = 0; k < _lns.Count; k++)
            {
                var ln = _lns[k];
                bool was = ln.f.Count > 0 && ln.f[ln.f.Count - 1].vis;
                bool shown = ln.r != null && ln.r.enabled && ln.r.gameObject.activeInHierarchy;
                // When not due, a line is sampled only if its visibility changed. A shown line
                // that is far waits for a due pass.
                if (!due && (shown == was || (shown && ln.far))) continue;
                // Hidden lines record no points.
                int n = shown ? Points(ln) : 0;
                // Lines more than 220 units away are recorded as hidden.
                ln.far = n >= 2 && (_lbuf[0] - me).sqrMagnitude > LineRange * LineRange;
                if (ln.far) n = 0;
                // A single hidden frame is written on the change from visible. After that, hidden
                // lines add nothing.
                if (n < 2) { if (was) ln.f.Add(new LnFrame { t = now, vis = false }); continue; }
                // The look is copied again when the renderer's material no longer matches the
                // cached one.
                if (ln.mats == null || ln.mats.Length == 0 || ln.r.sharedMaterial != ln.mats[0]) CopyLook(ln);
                float w = ln.lr != null ? ln.lr.widthMultiplier : ln.tr.widthMultiplier;
                Color32 c0 = ln.lr != null ? ln.lr.startColor : ln.tr.startColor;
                Color32 c1 = ln.lr != null ? ln.lr.endColor : ln.tr.endColor;
                var m = ln.colorId != 0 && ln.mats != null && ln.mats.Length > 0 ? ln.mats[0] : null;
                Color mc = m != null ? m.GetColor(ln.colorId) : Color.white;
                if (was)
                {
                    var p = ln.f[ln.f.Count - 1];
                    // The small tolerances let jitter count as unchanged, so a still line adds no
                    // frames.
                    bool same = p.pts.Length == n && Mathf.Abs(p.w - w) < 1e-5f && p.c0.Equals(c0) && p.c1.Equals(c1) && p.mc == mc;
                    for (int i = 0; same && i < n; i++) { var d = p.pts[i] - _lbuf[i]; same = d.sqrMagnitude < 1e-6f; }
                    if (same) continue;
                }
                // The points are copied out because _lbuf is reused for every line.
                var pts = new Vector3[n]; System.Array.Copy(_lbuf, pts, n);
                ln.f.Add(new LnFrame { t = now, pts = pts, w = w, c0 = c0, c1 = c1, vis = true, mc = mc });
            }
        }

        private int Points(Ln ln)
        {
            int cnt = ln.lr != null ? ln.lr.positionCount : ln.tr.positionCount;
            if (cnt < 2) return 0;
            // The scratch buffer grows to the next power of two, so 100 points give 128, and it is
            // then reused.
            if (_lbuf.Length < cnt) _lbuf = new Vector3[Mathf.NextPowerOfTwo(cnt)];
            cnt = ln.lr != null ? ln.lr.GetPositions(_lbuf) : ln.tr.GetPositions(_lbuf);
            if (ln.lr != null && !ln.lr.useWorldSpace)
                for (int i = 0; i < cnt; i++) _lbuf[i] = ln.lr.transform.TransformPoint(_lbuf[i]);
            if (cnt > SoundVoices)
            {
                // Too many points: resample evenly down to SoundVoices, keeping both ends.
                for (int i = 0; i < SoundVoices; i++)
                    _lbuf[i] = _lbuf[Mathf.RoundToInt(i * (cnt - 1) / 63f)];
                cnt = SoundVoices;
            }
            return cnt;
        }

        // Trims a slice of the units per call, walking backwards from where the last
        // pass stopped. After the first 16 it stops once the clock reaches `end`.
        private void TrimUnits(float cut, long end)
        {
            int lenOld = _units.Count;
            // The slice is at least 16 units, grows with count and frame time, and never exceeds
            // the count. For example, 1000 units at deltaTime 0.02 gives 10, raised to 16.
            int chunk = Mathf.Min(lenOld, Mathf.Max(16, Mathf.CeilToInt(lenOld * Time.deltaTime * 0.5f)));
            for (int lap = 0; lap < chunk; lap++)
            {
                if (lap >= 16 && Clock >= end) return;
                // The index wraps to the end when it runs out or when Drop has shrunk the list
                // past it.
                if (_trimNext <= 0 || _trimNext > _units.Count) _trimNext = _units.Count;
                // Walking backwards keeps Drop's swap safe. The last unit moved into slot i has
                // already been visited in this pass.
                int i = --_trimNext;
                TrimUnit(i, cut);
            }
        }

        // Drops a unit that has been far since more than 5 seconds before the cut;
        // otherwise trims its tracks to the cut and drops the ones left empty.
        private void TrimUnit(int i, float cut)
        {
            var u = _units[i];
            if (u.far && !u.player && u.farSince < cut - 5f)
            {
                foreach (var t in u.tracks) _byId.Remove(t.id);
                Drop(i);
                return;
            }
            for (int j = u.tracks.Count - 1; j >= 0; j--)
            {
                var t = u.tracks[j];
                int k = 0;
                while (k < t.n && t.K(k).t < cut) k++;
                t.Drop(k - 1);
                if (t.t == null && (t.n == 0 || (t.n == 1 && (t.K(0).f & 4) != 0)))
                { _byId.Remove(t.id); u.tracks.RemoveAt(j); }
            }
            if (u.gone && u.tracks.Count == 0) Drop(i);
        }

        /// <summary>Removes the unit at i by moving the last unit into its place.</summary>
        private void Drop(int i)
        {
            var u = _units[i];
            _unitIds.Remove(u.id);
            u.dropped = true;
            int last = _units.Count - 1;
            // Swapping the last unit into slot i removes it in constant time, but the unit order
            // is not kept.
            _units[i] = _units[last];
            _units.RemoveAt(last);
        }

        private void TrimTape(float cut)
        {
            TrimLights(cut);
            TrimSounds(cut);
            int si = 0;
            while (si < _shots.Count && _shots[si].t < cut) si++;
            if (si > 0) _shots.RemoveRange(0, si);
            int pi = 0;
            // Expired particle frames release their records from the ring tail, as in Room.
            while (pi < _psf.Count && _psf[pi].t < cut) { _cpTail = (_cpTail + _psf[pi].count) % _cp.Length; _cpLen -= _psf[pi].count; pi++; }
            if (pi > 0) _psf.RemoveRange(0, pi);
            for (int i = _pss.Count - 1; i >= 0; i--)
                if (_pss[i].ps == null && !_pss[i].had) { _psById.Remove(_pss[i].id); _pss.RemoveAt(i); }
            for (int li = _lns.Count - 1; li >= 0; li--)
            {
                var ln = _lns[li];
                int f = 0;
                while (f < ln.f.Count && ln.f[f].t < cut) f++;
                // One frame older than the cut is kept, so the state at the cut can still be
                // shown.
                if (f > 1) ln.f.RemoveRange(0, f - 1);
                // A destroyed line is removed only when no frame at or after the cut remains.
                if (ln.r == null && (ln.f.Count == 0 || ln.f[ln.f.Count - 1].t < cut))
                {
                    if (ln.pool != null) Destroy(ln.pool.gameObject);
                    _lnById.Remove(ln.id); _lns.RemoveAt(li);
                }
            }
            TrimSky(cut);
            // Forget destroyed foreign objects, compacting the list in place.
            int nk = 0;
            for (int i = 0; i < _notOurs.Count; i++)
            {
                var o = _notOurs[i];
                if (o.Item2 == null)
                {
                    if (o.Item3) _lnById.Remove(o.Item1); else _psById.Remove(o.Item1);
                }
                else _notOurs[nk++] = o;
            }
            // Everything past nk is a destroyed entry already handled above.
            _notOurs.RemoveRange(nk, _notOurs.Count - nk);
            for (int i = _ghosts.Count - 1; i >= 0; i--)
                if (_ghosts[i].Item2 == null || _ghosts[i].Item1 < cut - 5f)
                {
                    // A ghost is dropped once its object is gone or it is older than five seconds
                    // before the cut.
                    if (_ghosts[i].Item2 != null) Destroy(_ghosts[i].Item2);
                    SwingFidelityCar.Unshare(_ghosts[i].Item3);
                    _ghosts.RemoveAt(i);
                }
            TrimDrawn(cut);
            TrimLogs(cut);
            // Nothing kept is older than the cut, so the tape start moves up with it.
            if (_firstT < cut) _firstT = cut; // nothing kept is older than the cut
        }

        // Records wound lists per renderer: the state before the first change, then
        // each change after it. `frame` is the anatomy frame the renderer uses.
        public static void NoteWounds(Renderer r, Transform part, List<Vector4> wounds,
                                      List<float> born, SwingAnatomyFrame frame, int cap,
                                      bool beforeChange)
        {
            if (!Recording || r == null || wounds == null) return;
            var self = _it; int id = r.GetInstanceID();
            if (!self._holesById.TryGetValue(id, out var h))
            {
                // Changes that arrive without a recorded starting state are ignored.
                if (!beforeChange) return; // no starting state was seen
                h = new Holes { id = id, r = r, part = part, live = wounds, liveBorn = born,
                                frame = frame, cap = Mathf.Max(1, cap),
                                start = wounds.ToArray(), bstart = born != null ? born.ToArray() : null };
                // The buffer is sized to the cap once and reused on every write.
                h.buf = new Vector4[h.cap];
                self._holesById[id] = h; self._holes.Add(h);
            }
            if (!beforeChange)
            {
                h.ts.Add(Time.time); h.vs.Add(wounds.ToArray()); h.bs.Add(born != null ? born.ToArray() : null);
                h.part = part; h.live = wounds; h.liveBorn = born; h.frame = frame;
            }
            self.PruneGore();
        }

        private void WriteHoles(Holes h, IList<Vector4> w, IList<float> born = null, float at = 0f)
        {
            if (_holeMpb == null) _holeMpb = new MaterialPropertyBlock();
            h.r.GetPropertyBlock(_holeMpb);
            int n = Mathf.Min(w.Count, h.cap);
            // Slots past n are zeroed so wounds from an earlier, longer write do not linger.
            for (int i = 0; i < h.cap; i++)
            {
                if (i >= n) { h.buf[i] = Vector4.zero; continue; }
                var lw = w[i];
                var wp = h.part != null ? h.part.TransformPoint((Vector3)lw) : (Vector3)lw;
                // Strength eases in by the wound's age at `at`, as it does live.
                float o = born != null && i < born.Count ? SwingFleshDummy.Opening(at - born[i]) : 1f;
                h.buf[i] = new Vector4(wp.x, wp.y, wp.z, lw.w * o);
            }
            _holeMpb.SetVectorArray("_Wounds", h.buf);
            _holeMpb.SetFloat("_WoundCount", n);
            // Gore style 4 and up also writes the anatomy frame onto the block.
            if (SwingBreakable.GoreStyle >= 4) h.frame.Set(_holeMpb, h.part);
            h.r.SetPropertyBlock(_holeMpb);
        }

        // Records an object laid into the scene together with all of its renderers.
        public static void NoteLaid(GameObject go) { NoteLaid(go, 0f); }

        // `grow` is the object's starting growth value.
        public static void NoteLaid(GameObject go, float grow)
        {
            if (!Recording || go == null) return;
            var rs = go.GetComponentsInChildren<Renderer>(true);
            // Objects with no renderers are not recorded, since there is nothing to set _Grow on.
            if (rs.Length == 0) return;
            _it._laid.Add(new Laid { t = Time.time, go = go, rs = rs, grow = grow });
            _it.PruneGore();
        }

        private static void SetGrow(Laid l, float g)
        {
            if (_growMpb == null) _growMpb = new MaterialPropertyBlock();
            for (int i = 0; i < l.rs.Length; i++)
            {
                var r = l.rs[i];
                if (r == null) continue;
                r.GetPropertyBlock(_growMpb);
                _growMpb.SetFloat("_Grow", g);
                r.SetPropertyBlock(_growMpb);
            }
        }

        // Records the vertices of a MeshFilter's mesh: the state before the first hit,
        // then the vertices after each hit.
        public static void NoteShape(MeshFilter mf, Mesh before, bool beforeHit)
        {
            if (!Recording || mf == null || mf.sharedMesh == null) return;
            var self = _it; int id = mf.GetInstanceID();
            if (!self._shapeById.TryGetValue(id, out var s))
            {
                if (!beforeHit) return;
                s = new Shape { id = id, mf = mf, before = before, own = mf.sharedMesh,
                                start = mf.sharedMesh.vertices };
                self._shapeById[id] = s; self._shapes.Add(s);
            }
            if (!beforeHit) { s.ts.Add(Time.time); s.vs.Add(mf.sharedMesh.vertices); }
            self.PruneGore();
        }

        // Newest entry at or before t; -1 when t is older than everything recorded.
        private static int At(List<float> ts, float t)
        {
            int lo = 0, hi = ts.Count - 1, j = -1;
            while (lo <= hi)
            {
                int m = (lo + hi) >> 1;
                // Binary search over ascending times. For ts [1, 2, 3] and t = 2.5 it returns 1.
                if (ts[m] <= t) { j = m; lo = m + 1; } else hi = m - 1;
            }
            return j;
        }

        private static Mesh CopyMesh(Mesh src)
        {
            var m = Instantiate(src);
            // DontSave keeps these runtime copies out of saved scenes.
            m.name = src.name + " (tape)"; m.hideFlags = HideFlags.DontSave;
            return m;
        }

        private static MaterialPropertyBlock CopyBlock(Renderer r)
        {
            var mpb = new MaterialPropertyBlock(); r.GetPropertyBlock(mpb); return mpb;
        }

        // A write closer than LogGap to the last one replaces it instead of adding a
        // new entry; returns true when a new entry was added.
        private static bool Fresh(List<float> ts, float now)
        {
            int k = ts.Count;
            // Writes closer together than LogGap are merged, so the list holds the latest value of
            // a burst.
            if (k > 0 && now - ts[k - 1] < LogGap) { ts[k - 1] = now; return false; }
            ts.Add(now); return true;
        }
        // Records whole-mesh changes: a copy of the mesh before the first change,
        // then a copy after each change.
        public static void NoteMesh(MeshFilter mf, bool beforeChange)
        {
            if (!Recording || mf == null) return;
            var self = _it; int id = mf.GetInstanceID();
            if (!self._meshById.TryGetValue(id, out var m))
            {
                if (!beforeChange || mf.sharedMesh == null) return;
                m = new MeshLog { id = id, mf = mf, startRef = mf.sharedMesh, startCopy = CopyMesh(mf.sharedMesh) };
                self._meshById[id] = m; self._meshLogs.Add(m);
                self.PruneGore();
                return;
            }
            if (beforeChange) return;
            var src = mf.sharedMesh; if (src == null) return;
            // The filter now holds a different mesh than at the start, so the start
            // copy is no longer needed.
            if (m.ts.Count == 0 && m.startCopy != null && src != m.startRef)
            {
                Destroy(m.startCopy); m.startCopy = null;
            }
            var copy = CopyMesh(src);
            if (Fresh(m.ts, Time.time)) m.ms.Add(copy);
            else { Destroy(m.ms[m.ms.Count - 1]); m.ms[m.ms.Count - 1] = copy; }
        }

        // Records vertex positions, and vertex colors when the mesh had them at the start.
        public static void NoteVerts(Mesh mesh, bool beforeChange)
        {
            if (!Recording || mesh == null) return;
            var self = _it; int id = mesh.GetInstanceID();
            if (!self._vertById.TryGetValue(id, out var v))
            {
                if (!beforeChange) return;
                v = new VertLog { id = id, mesh = mesh, start = mesh.vertices };
                var sc = mesh.colors32;
                // Colors are tracked only when the start mesh has one color per vertex.
                if (sc != null && sc.Length == v.start.Length && sc.Length > 0) v.cstart = sc;
                self._vertById[id] = v; self._vertLogs.Add(v);
                self.PruneGore();
                return;
            }
            if (beforeChange) return;
            mesh.GetVertices(_vtmp);
            var verts = SharedLook(v.seen, _vtmp, v.start);
            Color32[] cols = null;
            if (v.cstart != null)
            {
                mesh.GetColors(_ctmp);
                // A change whose color count differs from its vertex count stores null colors.
                if (_ctmp.Count == _vtmp.Count) cols = SharedLook(v.cseen, _ctmp, v.cstart);
            }
            if (Fresh(v.ts, Time.time)) { v.vs.Add(verts); v.cs.Add(cols); }
            else { v.vs[v.vs.Count - 1] = verts; v.cs[v.cs.Count - 1] = cols; }
        }

        // Returns an array already stored for the same contents - the start state or
        // one of the last six seen - so repeated states share one allocation.
        private static T[] SharedLook<T>(List<T[]> seen, List<T> now, T[] start) where T : struct, System.IEquatable<T>
        {
            if (Same(start, now)) return start;
            for (int i = seen.Count - 1; i >= 0; i--)
                if (Same(seen[i], now)) return seen[i];
            var fresh = now.ToArray();
            // Only the six most recent arrays are kept for reuse.
            if (seen.Count >= 6) seen.RemoveAt(0);
            seen.Add(fresh);
            return fresh;
        }

        private static bool Same<T>(T[] a, List<T> b) where T : struct, System.IEquatable<T>
        {
            if (a == null || a.Length != b.Count) return false;
            // A strided pass rejects most differences early. With n = 1600 the step is 100, giving
            // 16 probes. The full pass then confirms equality.
            int n = a.Length, step = Mathf.Max(1, n / 16), i = 0;
            for (; i < n; i += step) if (!a[i].Equals(b[i])) return false;
            for (i = 0; i < n; i++) if (!a[i].Equals(b[i])) return false;
            return true;
        }

        // Records a renderer's shared materials: the start state, then each change.
        public static void NoteMaterials(Renderer r, bool beforeChange)
        {
            if (!Recording || r == null) return;
            var self = _it; int id = r.GetInstanceID();
            if (!self._matById.TryGetValue(id, out var m))
            {
                if (!beforeChange) return;
                m = new MatLog { id = id, r = r, start = r.sharedMaterials };
                self._matById[id] = m; self._matLogs.Add(m);
                self.PruneGore();
                return;
            }
            if (beforeChange) return;
            var mats = r.sharedMaterials;
            if (Fresh(m.ts, Time.time)) m.ms.Add(mats);
            else m.ms[m.ms.Count - 1] = mats;
        }

        // Records a renderer's MaterialPropertyBlock: the start state, then each change.
        public static void NoteBlock(Renderer r, bool beforeChange)
        {
            if (!Recording || r == null) return;
            var self = _it; int id = r.GetInstanceID();
            if (!self._blockById.TryGetValue(id, out var b))
            {
                if (!beforeChange) return;
                b = new BlockLog { id = id, r = r, start = CopyBlock(r) };
                self._blockById[id] = b; self._blockLogs.Add(b);
                self.PruneGore();
                return;
            }
            if (beforeChange) return;
            var mpb = CopyBlock(r);
            if (Fresh(b.ts, Time.time)) b.bs.Add(mpb);
            else b.bs[b.bs.Count - 1] = mpb;
        }

        // Records one float property of a material, keyed by material and property.
        public static void NoteMatFloat(Material mat, string prop, bool beforeChange)
        {
            if (!Recording || mat == null) return;
            var self = _it; int pid = Shader.PropertyToID(prop);
            // The instance id fills the high 32 bits and the property id the low ones. The uint
            // cast stops a negative property id from sign-extending over the high half.
            long id = (long)mat.GetInstanceID() << 32 ^ (uint)pid;
            if (!self._floatById.TryGetValue(id, out var fl))
            {
                if (!beforeChange) return;
                fl = new FloatLog { id = id, m = mat, prop = pid, name = prop, start = mat.GetFloat(pid) };
                self._floatById[id] = fl; self._floatLogs.Add(fl);
                self.PruneGore();
                return;
            }
            if (beforeChange) return;
            float v = mat.GetFloat(pid);
            if (Fresh(fl.ts, Time.time)) fl.vs.Add(v);
            else fl.vs[fl.vs.Count - 1] = v;
        }

        // Records the fade alpha of an object tree.
        public static void NoteFade(Transform root, float alpha)
        {
            if (!Recording || root == null) return;
            var self = _it; int id = root.GetInstanceID();
            if (!self._fadeById.TryGetValue(id, out var fd))
            {
                fd = new FadeLog { id = id, root = root };
                self._fadeById[id] = fd; self._fadeLogs.Add(fd);
                self.PruneGore();
            }
            int n = fd.ts.Count; float now = Time.time;
            if (n > 0)
            {
                float last = fd.vs[n - 1];
                // Only one entry is kept per time value, and times must rise.
                if (now <= fd.ts[n - 1]) return;
                // Small steps are skipped unless they reach fully hidden or fully shown.
                if (Mathf.Abs(last - alpha) < 0.02f && !(alpha <= 0f && last > 0f) && !(alpha >= 1f && last < 1f)) return;
            }
            fd.ts.Add(now); fd.vs.Add(alpha);
        }

        // An existing object was moved by the game.
        public static void Touch(Transform t)
        {
            if (!Recording || t == null) return;
            try { _it.Wake(t, Time.time, true); }
            catch (System.Exception e) { _it.Fault(e); }
        }

        // A new object entered the scene.
        public static void Adopt(GameObject go)
        {
            if (!Recording || go == null) return;
            try { _it.Wake(go.transform, Time.time, false); }
            catch (System.Exception e) { _it.Fault(e); }
        }

        // Finds or creates the unit holding t and keeps it sampled for the next
        // three seconds.
        private void Wake(Transform t, float now, bool existing)
        {
            if (Motor == null) return;
            Unit u = null;
            // The parents are walked upward, so a moved child wakes the unit that already holds an
            // ancestor.
            for (var p = t; p != null && u == null; p = p.parent)
                if (_byId.TryGetValue(p.GetInstanceID(), out var hit) && hit.unit != null && !hit.buried) u = hit.unit;
            if (u == null)
            {
                u = AddUnit(t, false, now, PsRange);
                if (u == null) return;
                u.wakeRefresh = now + 0.2f;
                // An object that already existed was there from the start of the tape.
                if (existing && _firstT < now)
                    foreach (var tk in u.tracks)
                        if (tk.n == 1) tk.k[tk.k0 % tk.k.Length].t = Mathf.Min(tk.K(0).t, _firstT);
            }
            if (u.player || u.dropped || u.root == null) return;
            if (now >= u.wakeRefresh || !_byId.ContainsKey(t.GetInstanceID()))
            {
                Refresh(u, now);
                u.wakeRefresh = now + 0.2f;
            }
            // Tracks are sampled at once for units that are not rigs or that were dormant.
            if (!u.rig || u.dormant)
                for (int i = 0; i < u.tracks.Count; i++) SampleTrack(u.tracks[i], now, true);
            u.dormant = false; u.far = false; u.lastChange = now;
            // A unit is added to _woken only when it is not already hot, which keeps the list free
            // of repeats.
            if (now >= u.hotUntil) { _woken.Add(u); u.wokeAt = now; }
            u.hotUntil = Mathf.Max(u.hotUntil, now + 3f);
        }

        // Samples woken units while they are hot; movement extends the hot time by a
        // second, up to eight seconds after waking.
        private void Wakes(float now)
        {
            for (int i = _woken.Count - 1; i >= 0; i--)
            {
                var u = _woken[i];
                if (u.root == null || u.dropped || now >= u.hotUntil) { _woken.RemoveAt(i); continue; }
                // Sampling is throttled to the interval that Every(60f) returns.
                if (now - u.wakeLook < Every(60f)) continue;
                u.wakeLook = now;
                if (now >= u.wakeRefresh) { Refresh(u, now); u.wakeRefresh = now + FindMs; }
                bool moved = false;
                for (int j = 0; j < u.tracks.Count; j++) moved |= SampleTrack(u.tracks[j], now, true);
                if (moved)
                {
                    u.lastChange = now; u.dormant = false;
                    // For example, with a wake at 10, now at 17.5 and hotUntil 13, this gives max
                    // 18.5, capped to 18.
                    u.hotUntil = Mathf.Min(Mathf.Max(u.hotUntil, now + 1f), u.wokeAt + 8f);
                }
            }
        }

        public static void Ghost(GameObject go)
        {
            if (!Recording || go == null) return;
            try { _it.MakeGhost(go, Time.time); }
            catch (System.Exception e) { _it.Fault(e); }
        }
    }
}
