/*
 * Records a replay by finding scene objects to track and sampling their transforms and particles
 * into compact keys. Finder is a resumable enumerator that walks the scene in repeated passes and
 * registers transform hierarchies through AddUnit. Find, Gather and FindAll drive it under
 * different time limits, sharing _findNow and _findMe as its clock and position. Refresh turns
 * each unit's transforms into tracks; SampleTrack fills them with keys quantized by Make, and Out
 * ends them. Particle systems are registered once by AddPs and LookFor; each frame PreparePs must
 * run before SamplePs, which spreads a budget over systems and writes particles into a ring buffer
 * through Capture.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay : MonoBehaviour
    {
        /// <summary>
        /// Yields Idle while waiting for the next pass, which can start at most once per 0.5 of
        /// _findNow. It yields Search just before each FindObjectsByType call so drivers can stop
        /// ahead of an expensive search, and null after most offers so the work can be split across
        /// frames. It never ends; every third pass (0, 3, 6…) is a sweep.
        /// </summary>
        IEnumerator Finder()
        {
            int pass = 0;
            while (true)
            {
                // Set before the wait so Gather sees _findPass become 1 as soon as the first pass
                // completes.
                _findPass = pass;
                while (_findNow < _passAt) yield return Idle;
                _passAt = _findNow + 0.5f;
                // These id sets are bounded only by clearing and are rebuilt from what the current
                // pass finds. _containerIds decides the 1-second refresh rate in AddUnit.
                if (_containerIds.Count > SoundVoices) _containerIds.Clear();
                if (_cameras.Count > 512) _cameras.Clear();
                bool sweep = pass % 3 == 0;

                for (int k = 0; k < _kinds.Length; k++)
                {
                    var kind = _kinds[k];
                    // Kinds without children are visited only on sweep passes; container kinds are
                    // visited every pass.
                    if (!kind.children && !sweep) continue;
                    // A kind without children searches again on each visit, while container kinds
                    // reuse kind.found until SystemEvery has passed since kind.at.
                    if (!kind.children || _findNow - kind.at >= SystemEvery)
                    {
                        yield return Search;
                        kind.found = FindObjectsByType(kind.type, FindObjectsSortMode.None);
                        kind.at = _findNow;
                    }
                    for (int i = 0; i < kind.found.Length; i++)
                    {
                        var c = kind.found[i] as Component;
                        Transform t = c != null ? c.transform : null;
                        // With a fleet name set, the unit is that named child, and an object
                        // lacking the child is skipped.
                        if (t != null && kind.fleet != null) t = t.Find(kind.fleet);
                        if (t == null) continue;
                        if (!kind.children)
                        {
                            AddUnit(t, false, _findNow, Far);
                            yield return null;
                        }
                        else
                        {
                            // Recording the container id gives each of its children refreshEvery 1
                            // instead of 3 in AddUnit.
                            _containerIds.Add(t.GetInstanceID());
                            for (int j = 0; t != null && j < t.childCount; j++)
                            {
                                AddUnit(t.GetChild(j), false, _findNow, Far);
                                yield return null;
                            }
                        }
                    }
                }

                // The walk runs backwards so RemoveAt does not shift entries still to be visited.
                // The bound check catches a list that shrank while the enumerator was suspended at
                // a yield.
                for (int k = _containers.Count - 1; k >= 0; k--)
                {
                    if (k >= _containers.Count) continue;
                    var t = _containers[k].Item1;
                    if (t == null)
                    {
                        // A destroyed container leaves the list and its id set together.
                        _containerSet.Remove(_containers[k].Item2);
                        _containers.RemoveAt(k);
                        continue;
                    }
                    _containerIds.Add(_containers[k].Item2);
                    for (int i = 0; t != null && i < t.childCount; i++)
                    {
                        AddUnit(t.GetChild(i), false, _findNow, Far);
                        yield return null;
                    }
                }

                for (int k = _keeps.Count - 1; k >= 0; k--)
                {
                    if (k >= _keeps.Count) continue;
                    var kept = _keeps[k].Item1;
                    if (kept == null)
                    {
                        _keepSet.Remove(_keeps[k].Item2);
                        _keeps.RemoveAt(k);
                    }
                    else
                    {
                        AddUnit(kept, false, _findNow, Far);
                        yield return null;
                    }
                }

                var vans = SwingVanController.AllVans;
                for (int k = 0; vans != null && k < vans.Count; k++)
                {
                    var van = vans[k];
                    if (van != null && van.root != null) AddUnit(van.root, false, _findNow, Far);
                    yield return null;
                }

                var owned = SwingVanController.OwnedVans;
                for (int k = 0; owned != null && k < owned.Count; k++)
                {
                    var van = owned[k];
                    if (van != null && van.root != null) AddUnit(van.root, false, _findNow, Far);
                    yield return null;
                }

                // Noted lines are offered again without yielding between them, and destroyed ones
                // are pruned from both list and set.
                for (int f = _notedLines.Count - 1; f >= 0; f--)
                {
                    if (f >= _notedLines.Count) continue;
                    var noted = _notedLines[f];
                    if (noted.Item1 == null)
                    {
                        _notedSet.Remove(noted.Item2);
                        _notedLines.RemoveAt(f);
                    }
                    else AddLine(noted.Item1, noted.Item1, null);
                }

                for (int k = 0; k < SwingAircraft.All.Count; k++)
                {
                    var aircraft = SwingAircraft.All[k];
                    if (aircraft != null) AddUnit(aircraft.transform, false, _findNow, Far);
                    yield return null;
                }

                for (int k = 0; k < SwingActor.All.Count; k++)
                {
                    var actor = SwingActor.All[k];
                    if (actor != null) AddUnit(actor.transform, false, _findNow, Far);
                    yield return null;
                }

                if (SwingSub.Root != null)
                {
                    AddUnit(SwingSub.Root, false, _findNow, Far);
                    yield return null;
                }
                if (SwingParachute.ChuteRoot != null)
                {
                    AddUnit(SwingParachute.ChuteRoot, false, _findNow, Far);
                    yield return null;
                }

                // Yielding Search before each scene-wide search lets Find return here and run the
                // search at the start of its next call.
                yield return Search;
                var lines = FindObjectsByType<LineRenderer>(FindObjectsSortMode.None);
                for (int k = 0; k < lines.Length; k++)
                {
                    if (lines[k] != null) AddLine(lines[k], lines[k], null);
                    yield return null;
                }

                yield return Search;
                var systems = FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
                for (int k = 0; k < systems.Length; k++)
                {
                    AddPs(systems[k]);
                    yield return null;
                }

                yield return Search;
                var bodies = FindObjectsByType<Rigidbody>(FindObjectsSortMode.None);
                for (int k = 0; k < bodies.Length; k++)
                {
                    Loose(bodies[k]);
                    yield return null;
                }

                yield return Search;
                var trails = FindObjectsByType<TrailRenderer>(FindObjectsSortMode.None);
                for (int k = 0; k < trails.Length; k++)
                {
                    if (trails[k] != null) AddLine(trails[k], null, trails[k]);
                    yield return null;
                }

                // Breakables, lamps, props and doors are checked only on sweep passes, and Stands
                // keeps only those near _findMe.
                if (sweep)
                {
                    for (int k = 0; k < SwingBreakable.Standing.Count; k++)
                    {
                        Stands(SwingBreakable.Standing[k]);
                        yield return null;
                    }
                    for (int k = 0; k < SwingLooseLamp.All.Count; k++)
                    {
                        Stands(SwingLooseLamp.All[k]);
                        yield return null;
                    }
                    for (int k = 0; k < SwingProp.Live.Count; k++)
                    {
                        Stands(SwingProp.Live[k]);
                        yield return null;
                    }
                    var doors = SwingApartmentDoor.All;
                    for (int k = 0; doors != null && k < doors.Count; k++)
                    {
                        Stands(doors[k]);
                        yield return null;
                    }
                }
                pass++;
            }
        }

        /// <summary>
        /// Runs at least one step, so a pass keeps moving even when the budget is already spent. It
        /// returns on Idle, when the enumerator ends, when Clock reaches end, or when a step stops
        /// at Search, so each call starts at most one scene-wide search. Example: a call resuming
        /// at a Search yield performs that search, then returns at the next Search.
        /// </summary>
        void Find(float now, Vector3 me, long end)
        {
            _findNow = now;
            _findMe = me;
            if (_finder == null) _finder = Finder();
            for (int steps = 0; ; steps++)
            {
                if (steps > 0 && (_finder.Current == Search || Clock >= end)) return;
                // A finished enumerator is dropped so the next call builds a new one.
                if (!_finder.MoveNext()) { _finder = null; return; }
                if (_finder.Current == Idle) return;
            }
        }

        /// <summary>
        /// Runs the first full pass across frames, returning false while it is unfinished and true
        /// once it completes. The first call restarts the finder with _passAt at 0 so the pass
        /// starts at once. It also makes sure the player unit wraps _motor.transform.
        /// </summary>
        bool Gather(float now, Vector3 me, long t0)
        {
            if (!_gathering)
            {
                _gathering = true;
                _gatherFrames = 0;
                _gatherMs = _gatherWorst = 0f;
                _passAt = 0f;
                _findPass = 0;
                _finder = Finder();
                // A stale player unit is retired: a destroyed root ends its tracks through Gone,
                // and a live one becomes an ordinary Far-reach unit queued on _cold.
                if (_player == null || _player.root != _motor.transform)
                {
                    if (_player != null)
                    {
                        if (_player.root == null) Gone(_player, now);
                        else
                        {
                            _player.player = false;
                            _player.reach = Far;
                            _cold.Push(_player);
                        }
                    }
                    _player = AddUnit(_motor.transform, true, now, Far);
                }
            }
            _findNow = now;
            _findMe = me;
            // hardEnd always stops the loop. A Search yield stops it only once searchEnd has also
            // passed, so several searches can run in one call while time remains.
            long hardEnd = t0 + Ticks(5f);
            long searchEnd = t0 + Ticks(SystemEvery);
            bool done = false;
            for (int steps = 0; ; steps++)
            {
                if (steps > 0 && (Clock >= hardEnd || _finder.Current == Search && Clock >= searchEnd)) break;
                // Gathering ends when the finder idles, ends, or has finished its first pass
                // (_findPass is 1).
                if (!_finder.MoveNext() || _finder.Current == Idle || _findPass > 0)
                {
                    done = true;
                    break;
                }
            }
            // An unfinished call adds its elapsed milliseconds to the total, the worst case and
            // the frame count.
            if (!done)
            {
                float ms = (Clock - t0) * 1000f / Stopwatch.Frequency;
                _gatherMs += ms;
                _gatherWorst = Mathf.Max(_gatherWorst, ms);
                _gatherFrames++;
                return false;
            }
            _finder = null;
            _gathering = false;
            _gathered = true;
            return true;
        }

        /// <summary>
        /// Runs one whole pass synchronously with no time limit, up to the first Idle. It uses its
        /// own enumerator and clears the shared one so Find starts fresh afterwards.
        /// </summary>
        void FindAll(float now, Vector3 me)
        {
            _findNow = now;
            _findMe = me;
            // A zero _passAt skips Finder's opening wait.
            _passAt = 0f;
            var finder = Finder();
            while (finder.MoveNext() && finder.Current != Idle) { }
            _finder = null;
        }

        void Stands(Component c)
        {
            if (c == null) return;
            var t = c.transform;
            // 3600 is 60 squared, so only objects within 60 of _findMe are added, with Near reach.
            if ((t.position - _findMe).sqrMagnitude < 3600f) AddUnit(t, false, _findNow, Near);
        }

        void Loose(Rigidbody rb)
        {
            if (rb == null) return;
            var t = rb.transform;
            // 14400 is 120 squared; bodies already tracked or farther than 120 are ignored, and
            // the rest get PsRange reach.
            if (_byId.ContainsKey(t.GetInstanceID()) || (t.position - _findMe).sqrMagnitude > 14400f) return;
            AddUnit(t, false, _findNow, PsRange);
        }

        /// <summary>
        /// Returns null for a null root, for the pool, or for a root that is already a unit or a
        /// tracked transform. The player gets unlimited reach and refreshes every 0.5. Other units
        /// refresh every 1 when their parent is a recorded container and every 3 otherwise.
        /// </summary>
        Unit AddUnit(Transform root, bool player, float now, float reach = Far)
        {
            if (root == null) return null;
            int id = root.GetInstanceID();
            if (_unitIds.Contains(id) || _byId.ContainsKey(id)) return null;
            if (root == _pool) return null;
            _unitIds.Add(id);
            // A registered rig for this id supplies the anchor; otherwise Refresh picks one from
            // the first renderer.
            bool rig = _rigs.TryGetValue(id, out var anchor);
            var u = new Unit
            {
                root = root, id = id, player = player, next = now, refresh = now, lastChange = now,
                reach = player ? float.MaxValue : reach
            };
            if (rig)
            {
                u.rig = true;
                u.anchor = anchor;
            }
            u.refreshEvery = player ? 0.5f
                : root.parent != null && _containerIds.Contains(root.parent.GetInstanceID()) ? 1f : 3f;
            for (var p = root.parent; p != null; p = p.parent) u.depth++;
            _units.Add(u);
            // Refresh runs before the unit is queued, so it enters _cold with its tracks and first
            // keys already made.
            Refresh(u, now);
            if (!player) _cold.Push(u);
            return u;
        }

        /// <summary>
        /// Adds a track, with a first key, for each transform under the unit that is not yet
        /// tracked, inactive ones included.
        /// </summary>
        void Refresh(Unit u, float now)
        {
            u.root.GetComponentsInChildren<Transform>(true, _tmpT);
            bool take = _takeTops.Count > 0 && TakeUnder(u.root);
            for (int i = 0; i < _tmpT.Count; i++)
            {
                var c = _tmpT[i];
                int id = c.GetInstanceID();
                // Cameras and everything beneath them are kept out. A transform with a Camera, or
                // whose parent is already in _cameras, is listed there itself, and this carries
                // down the hierarchy because parents come before their children in the list.
                if (_byId.ContainsKey(id) || _cameras.Contains(id)) continue;
                if (c.TryGetComponent<Camera>(out _) || c.parent != null && _cameras.Contains(c.parent.GetInstanceID()))
                {
                    _cameras.Add(id);
                    continue;
                }
                var tr = new Track { t = c, id = id, parentT = c.parent, unit = u };
                if (take) TakeMark(tr, c);
                // Particle, line and trail renderers are left out here because they are captured
                // separately.
                if (c.TryGetComponent<Renderer>(out var r) && !(r is ParticleSystemRenderer) && !(r is LineRenderer) && !(r is TrailRenderer))
                    tr.r = r;
                // A transform whose parent is already tracked records local values relative to
                // that parent track. The unit root, and any transform without a tracked parent,
                // records world values.
                if (c != u.root && tr.parentT != null && _byId.TryGetValue(tr.parentT.GetInstanceID(), out var parent))
                    tr.parent = parent;
                else
                    tr.world = true;
                if (u.player && c == u.root) tr.skip = true;
                // Without a rig anchor, the first track with a renderer sets one: a skinned mesh's
                // root bone if present, else that transform.
                if (u.anchor == null && tr.r != null)
                {
                    var skin = tr.r as SkinnedMeshRenderer;
                    u.anchor = skin != null && skin.rootBone != null ? skin.rootBone : c;
                }
                _byId[id] = tr;
                u.tracks.Add(tr);
                SampleTrack(tr, now, true);
            }
        }

        void Gone(Unit u, float now)
        {
            for (int i = 0; i < u.tracks.Count; i++) Out(u.tracks[i], now);
            u.gone = true;
            if (u.rig) _rigs.Remove(u.id);
        }

        /// <summary>
        /// Returns true when a key was recorded. A buried track does nothing, and a destroyed
        /// transform gets its end key through Out.
        /// </summary>
        bool SampleTrack(Track tr, float now, bool look)
        {
            if (tr.buried) return false;
            var t = tr.t;
            if (t == null)
            {
                Out(tr, now);
                return true;
            }
            bool first = tr.n == 0 || tr.outNow;
            // The renderer is queried only when look is set or this is a first key; otherwise bit
            // 1 of the last key is reused. A track without a renderer counts as shown.
            bool shown = tr.r == null || (look || first
                ? tr.r.enabled && tr.r.gameObject.activeInHierarchy
                : (tr.Last.f & 1) != 0);
            // Nothing moved and visibility matches the last key, so only lastSample advances.
            if (!first && !t.hasChanged && ((tr.Last.f & 1) != 0) == shown)
            {
                tr.lastSample = now;
                return false;
            }
            // A reparented transform switches to world values for good, since its local values no
            // longer relate to the parent track.
            if (!tr.world && t.parent != tr.parentT)
            {
                tr.world = true;
                tr.parent = null;
            }
            Vector3 p, s;
            Quaternion q;
            if (tr.world)
            {
                t.GetPositionAndRotation(out p, out q);
                s = t.lossyScale;
            }
            else
            {
                t.GetLocalPositionAndRotation(out p, out q);
                s = t.localScale;
            }
            // Clearing hasChanged keeps the fast path valid until Unity marks the transform moved
            // again.
            t.hasChanged = false;
            // Flag bit 1 means shown and bit 2 means world space; Out uses 4.
            var key = Make(now, p, q, s, (byte)((shown ? 1 : 0) | (tr.world ? 2 : 0)));
            if (!first)
            {
                var last = tr.Last;
                // The comparison uses the quantized values, so movement below key precision adds
                // no key. Position must move more than a squared distance of 1e-8, which is
                // 0.0001.
                if (last.f == key.f && (last.p - p).sqrMagnitude < 1e-8f
                    && last.qx == key.qx && last.qy == key.qy && last.qz == key.qz && last.qw == key.qw
                    && last.sx == key.sx && last.sy == key.sy && last.sz == key.sz)
                {
                    tr.lastSample = now;
                    return false;
                }
                if (last.sx != key.sx || last.sy != key.sy || last.sz != key.sz) tr.scaled = true;
                // This adds a hold key. When the last key is older than lastSample, a copy stamped
                // at lastSample goes in first. Example: a key at 1.0, unchanged samples until 2.0,
                // then a move at 2.5 give keys at 1.0, 2.0 and 2.5, so playback does not glide
                // from 1.0 to 2.5.
                if (last.t < tr.lastSample - 0.0001f)
                {
                    last.t = tr.lastSample;
                    tr.Add(last);
                }
            }
            tr.Add(key);
            tr.outNow = false;
            tr.lastSample = now;
            return true;
        }

        /// <summary>
        /// Ends a track at now with flag 4, adding a hold key first if needed. Tracks with no keys,
        /// or already out, are left alone, and outNow makes the next sample a first key.
        /// </summary>
        void Out(Track tr, float now)
        {
            if (tr.n == 0 || tr.outNow) return;
            var key = tr.Last;
            if (key.t < tr.lastSample - 0.0001f)
            {
                key.t = tr.lastSample;
                tr.Add(key);
            }
            key.t = now;
            key.f = 4;
            tr.Add(key);
            tr.outNow = true;
        }

        /// <summary>
        /// Position stays a full float. The rotation is normalized and each component stored as a
        /// short scaled by 32767, so identity (0,0,0,1) becomes (0,0,0,32767). Scale is stored as
        /// half floats. A near-zero quaternion becomes identity so the division stays finite.
        /// </summary>
        static Key Make(float t, Vector3 p, Quaternion q, Vector3 s, byte f)
        {
            float len = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (len < 1e-6f)
            {
                q = Quaternion.identity;
                len = 1f;
            }
            float k = 32767f / len;
            return new Key
            {
                t = t, p = p, f = f,
                qx = (short)Mathf.RoundToInt(q.x * k),
                qy = (short)Mathf.RoundToInt(q.y * k),
                qz = (short)Mathf.RoundToInt(q.z * k),
                qw = (short)Mathf.RoundToInt(q.w * k),
                sx = Mathf.FloatToHalf(s.x),
                sy = Mathf.FloatToHalf(s.y),
                sz = Mathf.FloatToHalf(s.z)
            };
        }

        /// <summary>
        /// Normalizing removes the 32767 scale along with the rounding drift.
        /// </summary>
        static Quaternion Q(in Key k) => new Quaternion(k.qx, k.qy, k.qz, k.qw).normalized;

        static Vector3 S(in Key k) => new Vector3(Mathf.HalfToFloat(k.sx), Mathf.HalfToFloat(k.sy), Mathf.HalfToFloat(k.sz));

        /// <summary>
        /// Falls back to Camera.main when the cached camera is missing or inactive, and records
        /// nothing without a camera. The subject is the rig's thoracic bone, or 1.1 above the motor
        /// when there is none.
        /// </summary>
        void TakeShot(float now)
        {
            if (_cam == null || !_cam.isActiveAndEnabled) _cam = Camera.main;
            if (_cam == null) return;
            var t = _cam.transform;
            Vector3 subject = _rig != null && _rig.BoneThoracic != null
                ? _rig.BoneThoracic.position
                : _motor.transform.position + Vector3.up * 1.1f;
            _shots.Add(new Shot { t = now, p = t.position, q = t.rotation, fov = _cam.fieldOfView, s = subject });
        }

        /// <summary>
        /// Each instance id is handled only once. Systems under excluded objects, or without a
        /// ParticleSystemRenderer, are stored as null and listed in _notOurs. The rest join _pss
        /// with a look index.
        /// </summary>
        void AddPs(ParticleSystem ps)
        {
            if (ps == null) return;
            int id = ps.GetInstanceID();
            if (_psById.ContainsKey(id)) return;
            if (!Ours(ps.transform))
            {
                _psById[id] = null;
                _notOurs.Add((id, ps, false));
                return;
            }
            var s = new Ps { ps = ps, pr = ps.GetComponent<ParticleSystemRenderer>(), id = id };
            if (s.pr == null)
            {
                _psById[id] = null;
                _notOurs.Add((id, ps, false));
                return;
            }
            s.profile = LookFor(ps, s.pr);
            _psById[id] = s;
            _pss.Add(s);
        }

        /// <summary>
        /// Checks t and each ancestor, rejecting the pool and anything under a Camera,
        /// SwingWeather, SwingSpace, SwingReplay or SwingDirector.
        /// </summary>
        bool Ours(Transform t)
        {
            for (var x = t; x != null; x = x.parent)
            {
                if (x == _pool) return false;
                if (x.TryGetComponent<Camera>(out _) || x.TryGetComponent<SwingWeather>(out _) || x.TryGetComponent<SwingSpace>(out _))
                    return false;
                if (x.TryGetComponent<SwingReplay>(out _) || x.TryGetComponent<SwingDirector>(out _))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Systems that share material, render mode, mesh and 3D start rotation share one index
        /// into _looks; a null material or mesh counts as 0. Every other stored setting comes from
        /// the first system that created the entry.
        /// </summary>
        int LookFor(ParticleSystem ps, ParticleSystemRenderer pr)
        {
            var mat = pr.sharedMaterial;
            var key = (mat != null ? mat.GetInstanceID() : 0, (int)pr.renderMode,
                pr.mesh != null ? pr.mesh.GetInstanceID() : 0, ps.main.startRotation3D);
            if (_lookBy.TryGetValue(key, out int index)) return index;
            var look = new PsLook
            {
                mat = mat,
                trail = pr.trailMaterial,
                mode = pr.renderMode,
                mesh = pr.mesh,
                rot3D = ps.main.startRotation3D,
                vScale = pr.velocityScale,
                lScale = pr.lengthScale,
                cvScale = pr.cameraVelocityScale,
                normalDir = pr.normalDirection,
                fudge = pr.sortingFudge,
                minSize = pr.minParticleSize,
                maxSize = pr.maxParticleSize,
                align = pr.alignment,
                sort = pr.sortMode,
                pivot = pr.pivot,
                shadows = pr.shadowCastingMode,
                recv = pr.receiveShadows
            };
            var sheet = ps.textureSheetAnimation;
            // Only grid-mode texture sheet animation is captured.
            if (sheet.enabled && sheet.mode == ParticleSystemAnimationMode.Grid)
            {
                look.sheet = true;
                look.tilesX = sheet.numTilesX;
                look.tilesY = sheet.numTilesY;
                look.sheetType = sheet.animation;
                look.frames = sheet.frameOverTime;
            }
            look.streams = new List<ParticleSystemVertexStream>(8);
            pr.GetActiveVertexStreams(look.streams);
            _looks.Add(look);
            _lookBy[key] = _looks.Count - 1;
            return _looks.Count - 1;
        }

        /// <summary>
        /// Marks a system wanted when it is enabled, active and within 160 of me (25600 is 160
        /// squared). Local and custom simulation spaces cache a local-to-world matrix so Capture
        /// can store world values; world-space systems need none.
        /// </summary>
        void PreparePs(float now, Vector3 me)
        {
            for (int i = 0; i < _pss.Count; i++)
            {
                var s = _pss[i];
                s.want = s.ps != null && s.pr != null && s.pr.enabled && s.ps.gameObject.activeInHierarchy
                    && (s.ps.transform.position - me).sqrMagnitude < 25600f;
                if (!s.want) continue;
                var main = s.ps.main;
                Transform space = main.simulationSpace == ParticleSystemSimulationSpace.Local ? s.ps.transform
                    : main.simulationSpace == ParticleSystemSimulationSpace.Custom ? main.customSimulationSpace : null;
                s.local = space != null;
                if (s.local) s.m = space.localToWorldMatrix;
            }
            _psDue = true;
            _psT = now;
        }

        /// <summary>
        /// Systems that had particles and now have none get an empty frame.
        /// </summary>
        void SamplePs(float now, long end)
        {
            int live = 0;
            for (int k = 0; k < _pss.Count; k++)
            {
                var s = _pss[k];
                s.n = s.want && s.ps != null ? s.ps.particleCount : 0;
                if (s.n > 0) live++;
                else if (s.had)
                {
                    AddPsFrame(now, s, 0);
                    s.had = false;
                }
            }
            if (live == 0) return;

            // The budget is the number of particles that fit in PsMsNow at the measured cost per
            // particle, clamped to 200..2500.
            int budget = Mathf.Clamp((int)(PsMsNow / _psMsEach), 200, 2500);
            float elapsed = Mathf.Max(0f, now - StartT);
            float left = Window - elapsed;
            // room spreads the free buffer over the rest of the window at 30 per second: 300000
            // free with 10 left gives 1000. With 1 or less left, it spreads the whole buffer over
            // the whole window. The budget never drops below 200.
            int room = left > 1f ? (int)((CpMax - _cpLen) / (left * 30f)) : (int)(CpMax / (Window * 30f));
            budget = Mathf.Clamp(Mathf.Min(budget, Mathf.Max(room, 200)), 200, 2500);

            // Finds the largest per-system cap, 1..1000, whose capped sum fits the budget. Counts
            // of 50, 500 and 2000 with a budget of 1000 give 475, since 476 would sum to 1002. The
            // cap stays 1 even when that sum is over budget.
            int lo = 1, hi = 1000;
            while (lo < hi)
            {
                int mid = (lo + hi + 1) >> 1;
                if (PsSum(mid) <= budget) lo = mid;
                else hi = mid - 1;
            }

            long t0 = Clock;
            int taken = 0;
            int resume = -1;
            // Starts at _psFirst and wraps around. Once end passes after something was taken, the
            // first skipped system becomes next call's start, so the systems skipped this time go
            // first then.
            for (int n = 0; n < _pss.Count; n++)
            {
                int o = (_psFirst + n) % _pss.Count;
                var s = _pss[o];
                if (s.n <= 0) continue;
                if (taken > 0 && Clock >= end)
                {
                    if (resume < 0) resume = o;
                }
                else taken += Capture(s, now, Mathf.Min(s.n, lo));
            }
            if (resume >= 0) _psFirst = resume;
            // The per-particle cost in milliseconds moves 30% toward this call's measurement and
            // is clamped to 1e-5..0.01.
            if (taken > 0)
                _psMsEach = Mathf.Clamp(Mathf.Lerp(_psMsEach, (Clock - t0) * 1000f / Stopwatch.Frequency / taken, 0.3f), 1e-5f, 0.01f);
        }

        int PsSum(int cap)
        {
            int sum = 0;
            for (int i = 0; i < _pss.Count; i++) sum += Mathf.Min(_pss[i].n, cap);
            return sum;
        }

        /// <summary>
        /// Returns how many particles were written. When not taking all of them, it reads up to
        /// four times take and thins them by seed, instead of keeping the first ones read.
        /// </summary>
        int Capture(Ps s, float now, int take)
        {
            int got = take >= s.n ? s.n : Mathf.Min(s.n, take * 4);
            if (_pbuf.Length < got) _pbuf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(got)];
            got = s.ps.GetParticles(_pbuf, got);
            take = Mathf.Min(take, got);
            // When nothing was read or there is no room, nothing is written, and a system that had
            // particles gets an empty frame.
            if (take <= 0 || !Room(take))
            {
                if (s.had)
                {
                    AddPsFrame(now, s, 0);
                    s.had = false;
                }
                return 0;
            }
            int start = (_cpTail + _cpLen) % _cp.Length;
            // keep is a threshold out of 1024. Taking 100 of 400 read gives 256, so particles pass
            // when the low ten bits of Mix of their seed are below 256. Fewer than take may pass,
            // so the frame records written.
            uint keep = (uint)(take >= got ? 1024 : Mathf.CeilToInt(1024f * take / got));
            int written = 0;
            for (int e = 0; e < got && written < take; e++)
            {
                ref var p = ref _pbuf[e];
                if (keep >= 1024u || (Mix(p.randomSeed) & 1023u) < keep)
                {
                    int slot = written++;
                    Vector3 pos = p.position;
                    Vector3 vel = p.totalVelocity;
                    if (s.local)
                    {
                        // Uses the matrix cached in PreparePs to turn local positions and
                        // velocities into world values.
                        pos = s.m.MultiplyPoint3x4(pos);
                        vel = s.m.MultiplyVector(vel);
                    }
                    Vector3 size = p.GetCurrentSize3D(s.ps);
                    Vector3 rot = p.rotation3D;
                    // Elapsed fraction of lifetime, from 0 to 1; a zero lifetime gives 0.
                    float age = p.startLifetime > 0.0001f ? Mathf.Clamp01(1f - p.remainingLifetime / p.startLifetime) : 0f;
                    _cp[(start + slot) % _cp.Length] = new CP
                    {
                        p = pos,
                        c = p.GetCurrentColor(s.ps),
                        age = Mathf.FloatToHalf(age),
                        vx = Mathf.FloatToHalf(vel.x),
                        vy = Mathf.FloatToHalf(vel.y),
                        vz = Mathf.FloatToHalf(vel.z),
                        sx = Mathf.FloatToHalf(size.x),
                        sy = Mathf.FloatToHalf(size.y),
                        sz = Mathf.FloatToHalf(size.z),
                        rx = Mathf.FloatToHalf(rot.x),
                        ry = Mathf.FloatToHalf(rot.y),
                        rz = Mathf.FloatToHalf(rot.z),
                        seed = p.randomSeed
                    };
                }
            }
            take = written;
            _cpLen += take;
            // The frame records where its particles start in the ring and how many there are.
            _psf.Add(new PsFrame { t = now, ps = s, start = start, count = take });
            s.had = true;
            return take;
        }

        /// <summary>
        /// The frame has count 0 and starts at the current write position.
        /// </summary>
        void AddPsFrame(float now, Ps s, int count)
        {
            _psf.Add(new PsFrame { t = now, ps = s, start = (_cpTail + _cpLen) % _cp.Length, count = count });
        }
    }
}
