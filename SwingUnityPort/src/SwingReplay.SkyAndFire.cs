/*
 * Records and replays the scene's surroundings on a tape: lights, weather and hour samples,
 * flashes, shader globals, fluid-fire source boxes and engine sound samples. Sample and Note
 * methods append time-stamped keys to lists while recording. Apply methods binary-search those
 * lists at a playback time t and push blended values into the weather, the time of day, shader
 * globals, lights and fire. Snapshot methods cut a time window out of the lists, Write methods
 * serialise that window, and Read methods append it back in the same field order. SaveSky must run
 * before playback, because RestoreSky does nothing unless it did.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay : MonoBehaviour
    {
        /// <summary>
        /// Walks from t up through its parents and reports whether t or any ancestor is the pool,
        /// the file root, or carries a SwingReplay component; a null parent ends the walk.
        /// </summary>
        bool InTape(Transform t)
        {
            for (Transform p = t; p; p = p.parent)
                if (p == _pool || p == _fileRoot || p.TryGetComponent<SwingReplay>(out _)) return true;
            return false;
        }

        void ApplyLights(float t)
        {
            // Hidden lights are forced off on every call, and only written when they are still
            // enabled.
            for (int i = 0; i < _ltHidden.Count; i++)
                if (_ltHidden[i] && _ltHidden[i].enabled) _ltHidden[i].enabled = false;
            for (int i = 0; i < _lts.Count; i++)
            {
                var l = _lts[i];
                var f = l.f;
                // Binary search for the newest frame at or before t, which relies on frames being
                // stored in ascending time; idx stays -1 when the list is empty or t precedes it,
                // e.g. times {0,1,2} with t=1.5 gives idx=1.
                int idx = -1, lo = 0, hi = f.Count - 1;
                while (lo <= hi) { int m = (lo + hi) >> 1; if (f[m].t <= t) { idx = m; lo = m + 1; } else hi = m - 1; }
                // The light goes dark when no frame has started, the frame is off, or its
                // intensity is near zero and the next frame will not raise it; a zero frame
                // followed by an on frame at intensity 2 is kept so the light can fade in.
                if (idx < 0 || !f[idx].on || (f[idx].i <= 0.001f && (idx + 1 >= f.Count || !f[idx + 1].on || !(f[idx + 1].i > 0.001f)))) { if (l.pool && l.pool.enabled) l.pool.enabled = false; continue; }
                // The scene light is created only the first time this tape light actually needs to
                // show.
                if (!l.pool) l.pool = LightPool(l);
                var fr = f[idx]; var p = fr.p; var rq = fr.q; var c = fr.c; float inten = fr.i, r = fr.r;
                // Blending happens only toward a later, switched-on frame; the strict time check
                // keeps the division below from being by zero, and otherwise the current frame's
                // values are held.
                if (idx + 1 < f.Count && f[idx + 1].on && f[idx + 1].t > fr.t)
                {
                    var n = f[idx + 1]; float k = Mathf.Clamp01((t - fr.t) / (n.t - fr.t));
                    p = Vector3.Lerp(fr.p, n.p, k); rq = Quaternion.Slerp(fr.q, n.q, k);
                    c = Color.Lerp(fr.c, n.c, k); inten = Mathf.Lerp(fr.i, n.i, k); r = Mathf.Lerp(fr.r, n.r, k);
                }
                l.pool.transform.SetPositionAndRotation(p, rq);
                l.pool.color = c; l.pool.intensity = inten; l.pool.range = r;
                // A blend that ends near zero intensity leaves the light disabled rather than lit
                // at nothing.
                l.pool.enabled = inten > 0.001f;
            }
        }
        /// <summary>
        /// Builds a disabled light under the pool with the tape light's fixed settings, clamping
        /// the inner spot angle so it never exceeds the outer one; ApplyLights enables it when
        /// needed.
        /// </summary>
        Light LightPool(Lt lt)
        {
            var o = new GameObject("TapeLight");
            o.transform.SetParent(Pool, false);
            var lg = o.AddComponent<Light>();
            lg.type = lt.type; lg.spotAngle = lt.spot; lg.innerSpotAngle = Mathf.Min(lt.inner, lt.spot);
            lg.cullingMask = lt.cull;
            lg.shadows = lt.shadows; lg.shadowStrength = lt.shadowStrength; lg.renderMode = lt.mode;
            if (lt.cookie) lg.cookie = lt.cookie;
            lg.enabled = false; return lg;
        }

        /// <summary>
        /// For each logging light, keeps the frames inside the window plus the last frame at or
        /// before its start, and drops lights that never shine there; reach is reused across lights
        /// and copied out by ToArray.
        /// </summary>
        List<WLight> SnapshotLights(float from, float to)
        {
            var o = new List<WLight>();
            var reach = new List<LtFrame>(SoundVoices);
            foreach (var lt in _lts)
            {
                if (!lt.logging) continue;
                reach.Clear(); bool live = false;
                for (int i = 0; i < lt.f.Count; i++)
                {
                    var fr = lt.f[i];
                    if (fr.t > to + 0.5f) break;
                    // Example: from=5 with frames at 3, 4 and 6 skips 3 (4 is also before 5),
                    // keeps 4 as the state at the window's start, and keeps 6.
                    if (fr.t < from && !(i + 1 < lt.f.Count && lt.f[i + 1].t <= from)) continue;
                    reach.Add(fr); live |= fr.on && fr.i > 0.001f;
                }
                if (reach.Count == 0 || !live) continue;
                o.Add(new WLight { type = lt.type, spot = lt.spot, inner = lt.inner, shadowStrength = lt.shadowStrength, cull = lt.cull, shadows = lt.shadows, mode = lt.mode, f = reach.ToArray(), cookie = lt.cookie });
            }
            return o;
        }

        /// <summary>
        /// A null list writes a count of zero so the reader sees no lights; the field order must
        /// match ReadLights exactly, and colour alpha is not stored.
        /// </summary>
        static void WriteLights(BinaryWriter b, List<WLight> ls)
        {
            b.Write(ls?.Count ?? 0);
            if (ls == null) return;
            foreach (var l in ls)
            {
                b.Write((int)l.type); b.Write(l.spot); b.Write(l.inner);
                b.Write(l.shadowStrength); b.Write(l.cull); b.Write((int)l.shadows); b.Write((int)l.mode);
                b.Write(l.f.Length);
                foreach (var f in l.f)
                {
                    b.Write(f.t); WV3(b, f.p); b.Write(f.q.x); b.Write(f.q.y); b.Write(f.q.z); b.Write(f.q.w);
                    b.Write(f.c.r); b.Write(f.c.g); b.Write(f.c.b); b.Write(f.i); b.Write(f.r); b.Write(f.on);
                }
            }
        }
        /// <summary>
        /// Appends loaded lights without clearing existing ones, giving them negative ids counting
        /// down from -1000000 by index and marking them logging, so a later snapshot can carry them
        /// again.
        /// </summary>
        void ReadLights(BinaryReader b)
        {
            int n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var lt = new Lt { id = -1000000 - i, type = (LightType)b.ReadInt32(), spot = b.ReadSingle(),
                    inner = b.ReadSingle(), shadowStrength = b.ReadSingle(), cull = b.ReadInt32(),
                    shadows = (LightShadows)b.ReadInt32(), mode = (LightRenderMode)b.ReadInt32(), logging = true,
                    next = float.MaxValue };
                int kf = b.ReadInt32();
                for (int j = 0; j < kf; j++)
                    lt.f.Add(new LtFrame { t = b.ReadSingle(), p = RV3(b),
                        q = new Quaternion(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle()),
                        c = new Color(b.ReadSingle(), b.ReadSingle(), b.ReadSingle()),
                        i = b.ReadSingle(), r = b.ReadSingle(), on = b.ReadBoolean() });
                _lts.Add(lt); _ltKept++;
            }
        }

        /// <summary>
        /// Caches the first SwingTimeOfDay found and searches again whenever the cached one is null
        /// or destroyed.
        /// </summary>
        SwingTimeOfDay Tod => _todOf ? _todOf : (_todOf = FindFirstObjectByType<SwingTimeOfDay>());

        /// <summary>true while a tape plays that carries sky keys: the tape then drives
        /// the weather and the time of day.</summary>
        public static bool PosesSky { get { var p = P; return p && p._replaying && p._sky.Count > 0; } }

        /// <summary>
        /// Throttled against _skyAt; a missing time-of-day or traffic component is stored as -1,
        /// which ApplySky reads as absent.
        /// </summary>
        void SampleSky(float now)
        {
            if (now - _skyAt < Every(4f)) return;
            _skyAt = now;
            var tod = Tod; var tr = SwingTraffic.Instance;
            _sky.Add(new SkyKey
            {
                t = now, hour = tod ? tod.ShownHour : -1f, traffic = tr ? tr.Clock : -1f,
                cloud = SwingWeather.Cloud, rain = SwingWeather.Rain, storm = SwingWeather.Storm,
                fog = SwingWeather.Fog, wet = SwingWeather.Wet,
            });
        }

        /// <summary>
        /// Time scale is floored at 0.02 because ApplySky divides the fade rate by it.
        /// </summary>
        public static void NoteFlash(float level)
        {
            if (!Recording) return;
            _it._flashes.Add(new FlashKey { t = Time.time, level = level, ts = Mathf.Max(Time.timeScale, 0.02f) });
        }

        /// <summary>a weather system's shader global, logged while recording.</summary>
        public static void NoteGlobal(int id, Vector4 v) { if (Recording) _it.Global(id, v, false); }
        /// <summary>
        /// The float overload packs the value into x and marks the log as float so playback
        /// restores it with SetGlobalFloat.
        /// </summary>
        public static void NoteGlobal(int id, float v) { if (Recording) _it.Global(id, new Vector4(v, 0, 0, 0), true); }

        /// <summary>
        /// A global's float or vector kind is fixed by the first call for its id.
        /// </summary>
        void Global(int id, Vector4 v, bool isFloat)
        {
            if (!_globalById.TryGetValue(id, out var g))
            {
                g = new GLog { id = id, isFloat = isFloat };
                _globalById[id] = g;
                _globals.Add(g);
            }
            int n = g.ts.Count; float t = Time.time;
            // Unchanged values add nothing, and a second value in the same frame replaces the last
            // one, so times stay strictly increasing.
            if (n > 0 && g.vs[n - 1] == v) return;
            if (n > 0 && t <= g.ts[n - 1]) { g.vs[n - 1] = v; return; }
            g.ts.Add(t); g.vs.Add(v);
        }

        /// <summary>
        /// Builds the reverse map from property id to name once, on first use; ids not in
        /// GlobalNames return null.
        /// </summary>
        static string GlobalName(int id)
        {
            if (_globalNames is null)
            {
                _globalNames = new Dictionary<int, string>(GlobalNames.Length);
                foreach (var s in GlobalNames) _globalNames[Shader.PropertyToID(s)] = s;
            }
            return _globalNames.TryGetValue(id, out var n) ? n : null;
        }

        /// <summary>
        /// Fed fills shared buffers, so each box's sources are copied into arrays of exactly n
        /// before storing, or the next sample would overwrite saved keys.
        /// </summary>
        void SampleFire(float now)
        {
            if (!SwingFluidFire.On || now - _fireAt < Every(MidRate)) return;
            _fireAt = now;
            for (int b = 0; b < _fires.Length && b < SwingFluidFire.Boxes; b++)
            {
                if (!SwingFluidFire.Fed(b, out Vector3 min, out int n, _fsrc, _fsrcK)) continue;
                var s = new Vector4[n]; var k = new Vector4[n];
                System.Array.Copy(_fsrc, s, n); System.Array.Copy(_fsrcK, k, n);
                _fires[b].Add(new FireKey { t = now, min = min, count = n, src = s, srcK = k });
            }
        }

        /// <summary>the newest key at or before t.</summary>
        static int FireAt(List<FireKey> l, float t)
        {
            // Same search as in ApplyLights: -1 when the list is empty or t is before its first
            // key.
            int idx = -1, lo = 0, hi = l.Count - 1;
            while (lo <= hi) { int m = (lo + hi) >> 1; if (l[m].t <= t) { idx = m; lo = m + 1; } else hi = m - 1; }
            return idx;
        }

        /// <summary>
        /// The first call begins fire posing and sets _firePosed so RestoreSky ends it; NaN as the
        /// last shown time marks that no frame has been shown yet.
        /// </summary>
        void ApplyFire(float t)
        {
            bool any = false;
            foreach (var l in _fires) any |= l.Count > 0;
            if (!any || !SwingFluidFire.On) return;
            if (!_firePosed) { SwingFluidFire.PoseBegin(); _firePosed = true; _fireShownT = float.NaN; }
            float lastT = _fireShownT; _fireShownT = t;
            float gap = float.IsNaN(lastT) ? float.NaN : t - lastT;
            // A reseed is forced on the first frame, on a jump forward larger than FindMs, or on a
            // step back of more than 0.25 s.
            bool reseed = float.IsNaN(gap) || gap > FindMs || gap < -0.25f;
            for (int b = 0; b < _fires.Length && b < SwingFluidFire.Boxes; b++)
            {
                var list = _fires[b];
                int idx = FireAt(list, t);
                if (idx < 0 || t - list[idx].t > 9f) // dead at t, or the newest key is more than 9 s old
                { SwingFluidFire.PoseBox(b, false, default, 0, null, null, 0f, false); continue; }
                var fk = list[idx];
                if (reseed)
                {
                    // the first step back in: walk back to where this box's run of keys
                    // began and replay it over the gap (at most 0.8 s), in up to twelve
                    // ticks of about 1/15 s and never under 1/60 s, each tick fed with the
                    // keys that were live at that moment.
                    int j0 = idx;
                    while (j0 > 0 && list[j0 - 1].min == fk.min && list[j0].t - list[j0 - 1].t < PsMs) j0--;
                    // The replay window starts where the box's run began, but never earlier than
                    // PsMsAlways before t.
                    float w = Mathf.Max(list[j0].t, t - PsMsAlways);
                    // Ticks are 60/900 = 1/15 s: a 0.5 s window gives ceil(7.5) = 8 ticks of
                    // 0.0625 s, and a zero window still gives one tick of 1/60 s.
                    int n = Mathf.Clamp(Mathf.CeilToInt((t - w) / (60f / 900f)), 1, 12);
                    float dt = Mathf.Max((t - w) / n, 1f / 60f);
                    for (int i = 0; i < n; i++)
                    {
                        float ti = w + (i + 1) * dt;
                        int j = FireAt(list, ti);
                        // A key feeds a tick only while it is younger than FindMs at that tick and
                        // belongs to the same box origin.
                        bool live = j >= 0 && ti - list[j].t < FindMs && list[j].min == fk.min;
                        SwingFluidFire.PoseBox(b, true, fk.min, live ? list[j].count : 0,
                            live ? list[j].src : null, live ? list[j].srcK : null, dt, i == 0);
                    }
                }
                else if (gap > 0f)
                {
                    bool live = t - fk.t < FindMs;
                    // Forward steps run in sub-steps of about 30/900 = 1/30 s, capped at three: a
                    // 0.05 s gap gives ceil(1.5) = 2 steps of 0.025 s.
                    int reps = Mathf.Clamp(Mathf.CeilToInt(gap / (30f / 900f)), 1, 3);
                    for (int i = 0; i < reps; i++)
                        SwingFluidFire.PoseBox(b, true, fk.min, live ? fk.count : 0, live ? fk.src : null, live ? fk.srcK : null, gap / reps, false);
                }
                else
                    SwingFluidFire.PoseBox(b, true, fk.min, 0, null, null, 0f, false); // this frame again
            }
        }

        /// <summary>
        /// Captures live weather, the borrowed hour and every logged global's current value; the
        /// impossible shown hour and weather vector make the first ApplySky push both.
        /// </summary>
        void SaveSky()
        {
            _sky0Cloud = SwingWeather.Cloud; _sky0Rain = SwingWeather.Rain; _sky0Storm = SwingWeather.Storm;
            _sky0Fog = SwingWeather.Fog; _sky0Wet = SwingWeather.Wet;
            var tod = Tod; _sky0Hour = tod ? tod.Borrowed : -1f; _skyShownHour = -999f;
            _skyShownW = new Vector4(-1, -1, -1, -1);
            foreach (var g in _globals)
                g.live0 = g.isFloat ? new Vector4(Shader.GetGlobalFloat(g.id), 0, 0, 0) : Shader.GetGlobalVector(g.id);
            _skySaved = true;
        }

        void ApplySky(float t)
        {
            if (_sky.Count > 0)
            {
                // the two samples either side of t, blended; the hour crosses on the
                // dial's shortest arc, wrap-safe.
                int idx = -1, lo = 0, hi = _sky.Count - 1;
                while (lo <= hi) { int m = (lo + hi) >> 1; if (_sky[m].t <= t) { idx = m; lo = m + 1; } else hi = m - 1; }
                // When t precedes every sample, idx is -1 and both ends are the first sample with
                // frac 0, so that sample is held.
                var pa = _sky[Mathf.Max(idx, 0)];
                var pb = (idx >= 0 && idx + 1 < _sky.Count) ? _sky[idx + 1] : pa;
                float frac = pb.t > pa.t ? Mathf.Clamp01((t - pa.t) / (pb.t - pa.t)) : 0f;
                var tod = Tod;
                var w = new Vector4(Mathf.Lerp(pa.cloud, pb.cloud, frac), Mathf.Lerp(pa.rain, pb.rain, frac),
                                      Mathf.Lerp(pa.storm, pb.storm, frac), Mathf.Lerp(pa.fog, pb.fog, frac));
                SwingWeather.Cloud = w.x; SwingWeather.Rain = w.y; SwingWeather.Storm = w.z; SwingWeather.Fog = w.w;
                SwingWeather.Wet = Mathf.Lerp(pa.wet, pb.wet, frac);
                // The time of day is reapplied only when the blended weather has moved, by squared
                // distance, more than 1e-4.
                if ((w - _skyShownW).sqrMagnitude > 1e-4f)
                {
                    _skyShownW = w;
                    if (tod) tod.Reapply();
                }
                if (pa.hour >= 0f && tod)
                {
                    // Hours run on a 0 to 100 dial, so the difference is wrapped into ±50: 95 to 5
                    // gives -90, becomes +10, and at frac 0.5 lands on Repeat(100, 100) = 0.
                    float dh = pb.hour >= 0f ? pb.hour - pa.hour : 0f;
                    if (dh > 50f) dh -= 100f; else if (dh < -50f) dh += 100f;
                    float h = Mathf.Repeat(pa.hour + dh * frac, 100f);
                    // Multiplying by 3.6 turns the dial into degrees, and Show runs only on the
                    // first call or when the hour moves more than 0.07 degrees.
                    float d = Mathf.Abs(Mathf.DeltaAngle(h * 3.6f, _skyShownHour * 3.6f));
                    if (_skyShownHour < -900f || d > 0.07f) { tod.Show(h); _skyShownHour = h; }
                }
                // The traffic clock blends only forward; when the next sample reads lower, the
                // earlier value is held.
                if (pa.traffic >= 0f)
                    SwingTrafficLights.PoseClock(pb.traffic >= pa.traffic ? Mathf.Lerp(pa.traffic, pb.traffic, frac) : pa.traffic);
            }
            // the flash: the newest one at or before t, fading at 3.2 per second of the run's own time
            if (_flashes.Count > 0)
            {
                float f = 0f;
                // Scans back from the newest flash and uses the first at or before t: level 1 at
                // time scale 1, 0.2 s later, gives 1 - 0.64 = 0.36; with none, the flash is 0.
                for (int i = _flashes.Count - 1; i >= 0; i--)
                {
                    var k = _flashes[i];
                    if (k.t > t) continue;
                    f = Mathf.Max(0f, k.level - 3.2f / k.ts * (t - k.t));
                    break;
                }
                SwingTimeOfDay.HoldFlash(f);
            }
            for (int gi = 0; gi < _globals.Count; gi++)
            {
                var g = _globals[gi];
                int n = g.ts.Count; if (n == 0) continue;
                int idx = At(g.ts, t);
                // Before a global's first key the zero vector is used.
                var v = idx < 0 ? Vector4.zero : g.vs[idx];
                // Keys less than 0.1 s apart are blended; wider gaps hold the earlier value as a
                // step.
                if (idx >= 0 && idx + 1 < n && g.ts[idx + 1] - g.ts[idx] < 0.1f)
                    v = Vector4.LerpUnclamped(v, g.vs[idx + 1], Mathf.InverseLerp(g.ts[idx], g.ts[idx + 1], t));
                if (g.isFloat) Shader.SetGlobalFloat(g.id, v.x); else Shader.SetGlobalVector(g.id, v);
            }
            ApplyFire(t);
        }

        /// <summary>
        /// Runs once per SaveSky; weather, hour and traffic clock are put back only when the tape
        /// carried sky keys, while globals always return to their saved live values.
        /// </summary>
        void RestoreSky()
        {
            if (!_skySaved) return;
            _skySaved = false;
            if (_sky.Count > 0)
            {
                SwingWeather.Cloud = _sky0Cloud; SwingWeather.Rain = _sky0Rain; SwingWeather.Storm = _sky0Storm;
                SwingWeather.Fog = _sky0Fog; SwingWeather.Wet = _sky0Wet;
                var tod = Tod;
                if (tod) { tod.Show(_sky0Hour); tod.Reapply(); }     // the clock back where the open left it
                SwingTrafficLights.PoseClock(-1f);                   // the lights follow the clock again
            }
            if (_flashes.Count > 0) SwingTimeOfDay.HoldFlash(-1f);   // the public flash follows the live set
            foreach (var g in _globals)
                if (g.isFloat) Shader.SetGlobalFloat(g.id, g.live0.x); else Shader.SetGlobalVector(g.id, g.live0);
            if (_firePosed) { SwingFluidFire.PoseEnd(); _firePosed = false; }
        }

        void TrimSky(float cut)
        {
            // Keeps the last sample before the cut so the state at the cut can still be blended.
            int i = 0; while (i + 1 < _sky.Count && _sky[i + 1].t < cut) i++;
            if (i > 0) _sky.RemoveRange(0, i);
            // Flashes are kept two seconds before the cut so a fade that began earlier still
            // shows.
            int j = 0; while (j < _flashes.Count && _flashes[j].t < cut - 2f) j++;
            if (j > 0) _flashes.RemoveRange(0, j);
            for (int gi = _globals.Count - 1; gi >= 0; gi--)
            {
                var g = _globals[gi];
                int k = 0; while (k + 1 < g.ts.Count && g.ts[k + 1] < cut) k++;
                if (k > 0) { g.ts.RemoveRange(0, k); g.vs.RemoveRange(0, k); }
            }
            foreach (var l in _fires)
            {
                // Fire keys are kept one second before the cut.
                int i2 = 0; while (i2 < l.Count && l[i2].t < cut - 1f) i2++;
                if (i2 > 0) l.RemoveRange(0, i2);
            }
            TrimEngine(cut);
        }

        /// <summary>
        /// Setting the sample times to float.MinValue makes the next SampleSky and SampleFire run
        /// at once.
        /// </summary>
        void ClearSky()
        {
            _sky.Clear(); _flashes.Clear(); _globals.Clear(); _globalById.Clear();
            _skyAt = float.MinValue;
            _fireAt = float.MinValue;
            foreach (var l in _fires) l.Clear();
            ClearEngine();
        }

        /// <summary>
        /// Sky samples and globals use the same window rule as lights; flashes reach one second
        /// before the window and fire keys nine, matching ApplyFire's nine-second age limit.
        /// </summary>
        WSky SnapshotSky(float from, float to)
        {
            var o = new WSky();
            var sk = new List<SkyKey>();
            for (int i = 0; i < _sky.Count; i++)
            {
                var s = _sky[i]; if (s.t > to + 0.5f) break;
                if (s.t < from && !(i + 1 < _sky.Count && _sky[i + 1].t <= from)) continue;
                sk.Add(s);
            }
            o.sky = sk.ToArray();
            var fl = new List<FlashKey>();
            foreach (var f in _flashes) if (f.t >= from - 1f && f.t <= to + 0.5f) fl.Add(f);
            o.flashes = fl.ToArray();
            // times and values cut by the same window, so the writer below can walk both arrays in lockstep
            o.globals = new List<(string name, bool isFloat, float[] t, Vector4[] v)>();
            foreach (var g in _globals)
            {
                string name = GlobalName(g.id);
                // Each unnamed id is logged only once, since the Add on the set fails for ids
                // already reported.
                if (name is null) // outside the table: an unnamed global can never load on another machine
                {
                    if (_globalUnnamedSaid.Add(g.id)) Debug.Log($"[SWING] tape · a shader global with no name in the list (SwingReplaySky.GlobalNames): not in the world file");
                    continue;
                }
                var kt = new List<float>(); var kv = new List<Vector4>();
                for (int i = 0; i < g.ts.Count; i++)
                {
                    if (g.ts[i] > to + 0.5f) break;
                    if (g.ts[i] < from && !(i + 1 < g.ts.Count && g.ts[i + 1] <= from)) continue;
                    kt.Add(g.ts[i]); kv.Add(g.vs[i]);
                }
                if (kt.Count > 0) o.globals.Add((name, g.isFloat, kt.ToArray(), kv.ToArray()));
            }
            o.fires = new FireKey[_fires.Length][];
            for (int b = 0; b < _fires.Length; b++)
            {
                var fk = new List<FireKey>();
                foreach (var k in _fires[b]) if (k.t >= from - 9f && k.t <= to + 0.5f) fk.Add(k);
                o.fires[b] = fk.ToArray();
            }
            return o;
        }

        /// <summary>
        /// Fields are written in the order ReadSky reads them back: t, hour, cloud, rain, storm,
        /// fog, wet, traffic.
        /// </summary>
        static void WriteSky(BinaryWriter b, WSky w)
        {
            b.Write(w.sky.Length);
            foreach (var k in w.sky) { b.Write(k.t); b.Write(k.hour); b.Write(k.cloud); b.Write(k.rain); b.Write(k.storm); b.Write(k.fog); b.Write(k.wet); b.Write(k.traffic); }
            b.Write(w.flashes.Length);
            foreach (var f in w.flashes) { b.Write(f.t); b.Write(f.level); b.Write(f.ts); }
        }
        void ReadSky(BinaryReader b)
        {
            int n = b.ReadInt32();
            for (int i = 0; i < n; i++) _sky.Add(new SkyKey { t = b.ReadSingle(), hour = b.ReadSingle(), cloud = b.ReadSingle(), rain = b.ReadSingle(), storm = b.ReadSingle(), fog = b.ReadSingle(), wet = b.ReadSingle(), traffic = b.ReadSingle() });
            int m = b.ReadInt32();
            for (int i = 0; i < m; i++) _flashes.Add(new FlashKey { t = b.ReadSingle(), level = b.ReadSingle(), ts = b.ReadSingle() });
        }
        static void WriteGlobals(BinaryWriter b, WSky w)
        {
            b.Write(w.globals.Count);
            foreach (var g in w.globals)
            {
                b.Write(g.name); b.Write(g.isFloat); b.Write(g.t.Length);
                for (int i = 0; i < g.t.Length; i++) { b.Write(g.t[i]); b.Write(g.v[i].x); b.Write(g.v[i].y); b.Write(g.v[i].z); b.Write(g.v[i].w); }
            }
        }
        /// <summary>
        /// Ids are resolved from stored names; when an id already has a log, the loaded one is
        /// dropped after its keys are read, so the stream stays aligned.
        /// </summary>
        void ReadGlobals(BinaryReader b)
        {
            int ng = b.ReadInt32();
            for (int i = 0; i < ng; i++)
            {
                var g = new GLog { id = Shader.PropertyToID(b.ReadString()), isFloat = b.ReadBoolean() };
                int m = b.ReadInt32();
                for (int j = 0; j < m; j++) { g.ts.Add(b.ReadSingle()); g.vs.Add(new Vector4(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle())); }
                if (!_globalById.ContainsKey(g.id)) { _globalById[g.id] = g; _globals.Add(g); }
            }
        }
        static void WriteFires(BinaryWriter b, WSky w)
        {
            b.Write(w.fires.Length);
            foreach (var l in w.fires)
            {
                b.Write(l.Length);
                foreach (var k in l)
                {
                    b.Write(k.t); WV3(b, k.min); b.Write(k.count);
                    for (int i = 0; i < k.count; i++) { WV4(b, k.src[i]); WV4(b, k.srcK[i]); }
                }
            }
        }
        /// <summary>
        /// Boxes beyond _fires.Length are still read in full to keep the stream aligned, then
        /// discarded.
        /// </summary>
        void ReadFires(BinaryReader b)
        {
            int nb = b.ReadInt32();
            for (int bi = 0; bi < nb; bi++)
            {
                int m = b.ReadInt32();
                for (int i = 0; i < m; i++)
                {
                    var k = new FireKey { t = b.ReadSingle(), min = RV3(b), count = b.ReadInt32() };
                    k.src = new Vector4[k.count]; k.srcK = new Vector4[k.count];
                    for (int j = 0; j < k.count; j++) { k.src[j] = RV4(b); k.srcK[j] = RV4(b); }
                    if (bi < _fires.Length) _fires[bi].Add(k);
                }
            }
        }
        static void WV4(BinaryWriter b, Vector4 v) { b.Write(v.x); b.Write(v.y); b.Write(v.z); b.Write(v.w); }
        static Vector4 RV4(BinaryReader b) => new Vector4(b.ReadSingle(), b.ReadSingle(), b.ReadSingle(), b.ReadSingle());

        /// <summary>
        /// Pitch over time scale, floored at 0.05: pitch 1 at scale 0.5 gives 2, and at scale 0
        /// gives 20.
        /// </summary>
        static float ClipRate(float pitch, float ts) => pitch / Mathf.Max(ts, 0.05f);

        /// <summary>
        /// Sources that report no state are zeroed; _engAt advances only when a sample is actually
        /// banked.
        /// </summary>
        void SampleEngine(float now)
        {
            if (now - _engAt < Every(20f)) return;
            bool eg = SwingCarGrain.State(out string voice, out float rpm, out float pedal, out float gain);
            bool cs = SwingCarSynth.State(out var st);
            if (!eg) { voice = null; rpm = pedal = gain = 0f; }
            if (!cs) st = default;
            bool audible = gain > 1e-4f || st.gain > 1e-4f;
            int n = _eng.Count;
            // a silent sample banks only while something was audible last time too; the
            // final silence after a sound is one extra sample, and that is the fade's end
            if (!audible && (n == 0 || (_eng[n - 1].gain <= 1e-4f && _eng[n - 1].s.gain <= 1e-4f))) return;
            _engAt = now;
            // A null voice is looked up as "v8", and a voice missing from the list stores -1.
            _eng.Add(new EngKey { t = now, voice = (sbyte)System.Array.IndexOf(SwingCarGrain.Voices, voice ?? "v8"),
                rpm = rpm, pedal = pedal, gain = gain, s = st });
        }

        /// <summary>an engine sound event, logged at the time it happened while recording.</summary>
        public static void NoteEngineEvent(byte kind, float k)
        {
            // Events carry Time.time, the same clock the other recorded keys use.
            if (!Recording) return;
            _it._engEv.Add(new EngEvent { t = Time.time, kind = kind, k = k });
        }
    }
}
