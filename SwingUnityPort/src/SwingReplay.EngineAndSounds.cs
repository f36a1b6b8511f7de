/*
 * Records what the car's engine and the scene's audio sources do during a take, keeps it trimmed
 * to a rolling window, stores it in the take's file, plays it back, and writes the render's audio
 * to a WAV file. While recording, FindSounds registers sources and SampleSounds opens, keys and
 * shuts their spans. TrimSounds and TrimEngine then drop what falls before a cut. Snapshot, Write
 * and Read go together: each Write must emit fields in exactly the order its Read consumes them.
 * On playback, ApplySounds drives ApplyEngine and the pooled sources, using the time SoundAt gave.
 * CaptureBegin, CaptureFrame and CaptureEnd bracket a render in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingReplay
    {
        // The time the render asks the sounds to be at, taken before Unity's clock is moved to
        // the rendered instant.
        public static void SoundAt(float t)
        {
            var me = P;
            // The flag makes the next ApplySounds use this time instead of its own argument.
            // ApplySounds clears the flag, so it holds for one call only. With no instance the
            // call does nothing.
            if (me != null) { me._sndT = t; me._sndSet = true; }
        }

        // Poses the car's engine machines from the take's keys: the grain loop and the synth's
        // state are interpolated between the keys around st, and the one-shots and gear shifts
        // passed since the last call are fired.
        void ApplyEngine(float st, bool silent, bool held)
        {
            // With no keys nothing is posed, so neither machine's PoseBegin is called.
            if (_eng.Count == 0) return;
            // The first call after a stop begins posing on both machines. _engLast is set to NaN
            // so this first call fires no one-shots.
            if (!_engPosed)
            {
                _engPosed = true;
                SwingCarGrain.PoseBegin();
                SwingCarSynth.PoseBegin();
                _engLast = float.NaN;
            }
            // Binary search for the last key with t at or before st; at stays -1 when st is before
            // every key. It relies on _eng being in ascending t.
            int at = -1, lo = 0, hi = _eng.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (_eng[mid].t <= st) { at = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            // Before the first key both ends are the first key and f is 0. Example: keys at 1.0
            // and 1.5 with st 1.2 give f = 0.2 / 0.5 = 0.4.
            var k0 = _eng[Mathf.Max(at, 0)];
            var k1 = at >= 0 && at + 1 < _eng.Count ? _eng[at + 1] : k0;
            float f = k1.t > k0.t && at >= 0 ? Mathf.Clamp01((st - k0.t) / (k1.t - k0.t)) : 0f;
            // on multiplies both gains: a jump, a fast scrub, a hold or a time before the first
            // key poses the machines at zero gain rather than stopping them.
            float on = silent || held || at < 0 ? 0f : 1f;
            // A voice index outside Voices falls back to the "v8" voice.
            SwingCarGrain.PoseSet(k0.voice >= 0 && k0.voice < SwingCarGrain.Voices.Length ? SwingCarGrain.Voices[k0.voice] : "v8",
                                  Mathf.Lerp(k0.rpm, k1.rpm, f), Mathf.Lerp(k0.pedal, k1.pedal, f), Mathf.Lerp(k0.gain, k1.gain, f) * on);
            // Only the fields set below are interpolated; health and reverse take k0's values.
            var s = k0.s;
            s.rpm = Mathf.Lerp(k0.s.rpm, k1.s.rpm, f);
            s.load = Mathf.Lerp(k0.s.load, k1.s.load, f);
            s.mph = Mathf.Lerp(k0.s.mph, k1.s.mph, f);
            s.squeal = Mathf.Lerp(k0.s.squeal, k1.s.squeal, f);
            s.slip = Mathf.Lerp(k0.s.slip, k1.s.slip, f);
            s.handbrake = Mathf.Lerp(k0.s.handbrake, k1.s.handbrake, f);
            s.interior = Mathf.Lerp(k0.s.interior, k1.s.interior, f);
            s.gain = Mathf.Lerp(k0.s.gain, k1.s.gain, f) * on;
            SwingCarSynth.PoseSet(s);
            // one-shots only on a short forward step, so a jump doesn't fire a burst of them
            if (!float.IsNaN(_engLast) && on > 0f && st > _engLast && st - _engLast < FindMs)
            {
                // Every event is scanned, so their order doesn't matter here. An event fires when
                // its time is after the last call's and at or before this one. Example: last 2.00
                // and st 2.03 fire one at 2.03 but not one at exactly 2.00, which the previous
                // step already covered.
                foreach (var e in _engEv)
                {
                    if (e.t > _engLast && e.t <= st)
                    {
                        // Kind 1 is the gear shift; any other kind is a one-shot at volume e.k.
                        if (e.kind == 1) SwingCarSynth.PoseShift();
                        else SwingCarSynth.PoseThump(e.k);
                    }
                }
            }
            // This is updated even while silent, so when sound resumes the events passed during
            // the silence don't fire all at once.
            _engLast = st;
        }

        /// <summary>
        /// Ends both machines' poses only if ApplyEngine began them; the next ApplyEngine begins
        /// them again.
        /// </summary>
        void StopEngine()
        {
            if (!_engPosed) return;
            _engPosed = false;
            SwingCarGrain.PoseEnd();
            SwingCarSynth.PoseEnd();
        }

        // The record a take keeps of the engine's pose.
        public sealed class WEngine
        {
            /// <summary>
            /// Kept in ascending t, since ApplyEngine searches it by halving.
            /// </summary>
            public EngKey[] k;
            public EngEvent[] ev;
        }

        /// <summary>
        /// One sample of the engine at take time t, interpolated against its neighbour during
        /// playback.
        /// </summary>
        public struct EngKey
        {
            public float t;
            public sbyte voice;  // SwingCarGrain.Voices index, -1 = none
            public float rpm, pedal, gain;
            public SwingCarSoundState s;
        }

        public struct EngEvent
        {
            public float t;
            public byte kind;    // 0 = a one-shot (k is its volume), 1 = the gear shift (k unused)
            public float k;
        }

        /// <summary>
        /// Example: keys at 1, 2 and 3 with a cut at 2.5. i stops at 1 because key 3 is not before
        /// 2.5, so only key 1 is removed, and key 2 stays to interpolate toward key 3. The event
        /// scan stops at the first event at or after the cut, so events are taken to be in
        /// ascending t.
        /// </summary>
        void TrimEngine(float cut)
        {
            // keep one key before the cut: a later sample may need to interpolate from it
            int i = 0; while (i + 1 < _eng.Count && _eng[i + 1].t < cut) i++;
            if (i > 0) _eng.RemoveRange(0, i);
            int j = 0; while (j < _engEv.Count && _engEv[j].t < cut) j++;
            if (j > 0) _engEv.RemoveRange(0, j);
        }

        /// <summary>
        /// Stops any pose first so the machines aren't left posed with no keys behind them.
        /// </summary>
        void ClearEngine()
        {
            StopEngine();
            _eng.Clear(); _engEv.Clear();
            _engAt = float.MinValue;
        }

        // The engine's keys over a window, with the key the window opens on, and the one-shots
        // inside it.
        WEngine SnapshotEngine(float from, float to)
        {
            // The break assumes ascending t; keys up to half a second past the window's end are
            // kept as a tail.
            var ks = new List<EngKey>();
            for (int i = 0; i < _eng.Count; i++)
            {
                var k = _eng[i];
                if (k.t > to + 0.5f) break;
                // A key before from is dropped only if the next key is also at or before from, so
                // exactly the last such key survives. Example: keys at 1, 2 and 3 with from at 2.5
                // drop 1 and keep 2 and 3.
                if (k.t < from && i + 1 < _eng.Count && _eng[i + 1].t <= from) continue; // the key the window opens on
                ks.Add(k);
            }
            var ev = new List<EngEvent>();
            // Events get the same half-second tail as the keys.
            foreach (var e in _engEv) if (e.t >= from && e.t <= to + 0.5f) ev.Add(e);
            return new WEngine { k = ks.ToArray(), ev = ev.ToArray() };
        }

        // One pose's keys, as the file's sub-list: count, then each key's fields.
        static void WriteEngine(BinaryWriter b, WEngine w)
        {
            // The voice is stored by its name, or as an empty string for none; ReadEngine maps it
            // back to an index. The reverse flag goes out as a bool, and every other field as a
            // float.
            b.Write(w.k.Length);
            foreach (var k in w.k)
            {
                b.Write(k.t);
                b.Write(k.voice >= 0 && k.voice < SwingCarGrain.Voices.Length ? SwingCarGrain.Voices[k.voice] : "");
                b.Write(k.rpm); b.Write(k.pedal); b.Write(k.gain);
                var s = k.s;
                b.Write(s.rpm); b.Write(s.load); b.Write(s.mph); b.Write(s.squeal); b.Write(s.slip);
                b.Write(s.handbrake); b.Write(s.health); b.Write(s.reverse); b.Write(s.interior); b.Write(s.gain);
            }
            b.Write(w.ev.Length);
            foreach (var e in w.ev) { b.Write(e.t); b.Write(e.kind); b.Write(e.k); }
        }

        void ReadEngine(BinaryReader b)
        {
            // Keys and events are appended to what _eng and _engEv already hold, in the file's
            // order.
            int n = b.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var k = new EngKey { t = b.ReadSingle() };
                // A name not in Voices, including the empty one, becomes -1, which ApplyEngine
                // plays as the "v8" voice.
                int v = Array.IndexOf(SwingCarGrain.Voices, b.ReadString());
                k.voice = (sbyte)(v < 0 ? -1 : v);
                k.rpm = b.ReadSingle(); k.pedal = b.ReadSingle(); k.gain = b.ReadSingle();
                k.s = new SwingCarSoundState
                {
                    rpm = b.ReadSingle(), load = b.ReadSingle(), mph = b.ReadSingle(), squeal = b.ReadSingle(), slip = b.ReadSingle(),
                    handbrake = b.ReadSingle(), health = b.ReadSingle(), reverse = b.ReadBoolean(), interior = b.ReadSingle(), gain = b.ReadSingle()
                };
                _eng.Add(k);
            }
            int m = b.ReadInt32();
            for (int i = 0; i < m; i++)
                _engEv.Add(new EngEvent { t = b.ReadSingle(), kind = b.ReadByte(), k = b.ReadSingle() });
        }

        // ---- the world's sounds ----------------------------------------------------

        // One kept sound in the file: its clip by name, its settings and its keys.
        internal sealed class WSound
        {
            /// <summary>
            /// ReadSounds finds the clip again by this name alone.
            /// </summary>
            public string name;
            /// <summary>
            /// The span itself; WriteSounds takes the source's settings from it.
            /// </summary>
            public Sv v;
            public SvKey[] k;
            /// <summary>
            /// t1 is capped at the window's end plus half a second, so an open span gets a finite
            /// end.
            /// </summary>
            public float t0, t1;
        }

        /// <summary>
        /// Each watched source has one of these; sources found in the tape or on the engine
        /// machines have none.
        /// </summary>
        sealed class Sw        // one sound source of the game's
        {
            public AudioSource s;
            public AudioLowPassFilter lp;
            public Sv open;       // the span it's sounding in, null when shut
            public float lastCt;  // its clip time at the last look
            public bool was;      // whether it was playing at the last look
            /// <summary>
            /// keyAt sets how often keys are taken: 50 ms after opening, then 50 or 125 ms
            /// depending on distance.
            /// </summary>
            public float keyAt;   // when its next key may be taken
            public int id;        // the instance ID, the key into _swById
        }

        /// <summary>
        /// The source's settings are copied once when the span opens. t1 stays at float.MaxValue
        /// until Shut sets it.
        /// </summary>
        internal sealed class Sv        // one of the take's sounding spans
        {
            public AudioClip clip;
            public bool loop, lp;   // lp: whether the source's own low-pass filter was on
            public float blend, minD, maxD, spread, doppler, reverb, pan;
            public int rolloff, prio, bypass;   // bypass: effects 1, listener effects 2, reverb zones 4
            public float t0, t1 = float.MaxValue;  // the instants it begins and ends at
            /// <summary>
            /// Appended in ascending t, which Bracket relies on.
            /// </summary>
            public readonly List<SvKey> k = new List<SvKey>();
            /// <summary>
            /// src is set by Acquire and cleared by Release; it is non-null only while the span is
            /// sounding in playback.
            /// </summary>
            public AudioSource src;     // the pooled source playing it back, if any
            public AudioLowPassFilter srcLp;
            public bool paused;
        }

        // One moment of a source, as the playback plays it out.
        internal struct SvKey
        {
            public float t;
            public float ct;      // the clip's AudioSource.time at this instant
            public float vol;     // the source's volume, 0 when muted
            public float pitch;
            public float ts;      // Time.timeScale at this instant
            public float cut;     // the low-pass cutoff (22000 when the filter is off)
            public Vector3 p;     // where the source stood
        }

        /// <summary>
        /// A muted source is keyed at volume 0, so playback reproduces the mute as silence.
        /// </summary>
        static SvKey KeyOf(AudioSource s, Sw sw, float ct, float now, float ts, Vector3 p) => new SvKey
        {
            t = now,
            ct = ct,
            vol = s.mute ? 0f : s.volume,
            pitch = s.pitch,
            ts = ts,
            p = p,
            cut = sw.lp != null && sw.lp.enabled ? sw.lp.cutoffFrequency : 22000f,   // 22000 is the filter's off state
        };

        // Every active sound source in the scene not yet known, registered once; the tape's own
        // sources and the engine machines' are marked and skipped.
        void FindSounds()
        {
            // Inactive objects are excluded, so a source becomes known only once it is active on
            // some call.
            var all = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                var s = all[i];
                if (s == null) continue;
                int id = s.GetInstanceID();
                // Known ids include the skipped ones stored as null, so each source is checked
                // only once.
                if (_swById.ContainsKey(id)) continue;
                // A null entry keeps the id known while leaving it out of _sws, so it is never
                // sampled.
                if (InTape(s.transform) || s.GetComponent<SwingCarGrain>() != null
                    || s.GetComponent<SwingCarSynth>() != null) { _swById[id] = null; continue; }
                var sw = new Sw { s = s, id = id, lp = s.GetComponent<AudioLowPassFilter>() };
                _swById[id] = sw;
                _sws.Add(sw);
            }
        }

        // Takes a look at every registered source: opens a span when one starts sounding, shuts it
        // when it stops or changes clip, and keys it when what it does or where it sits changed.
        void SampleSounds(float now, Vector3 me)
        {
            float ts = Time.timeScale;
            // The loop runs backward because a removal moves the last element into slot i.
            for (int i = _sws.Count - 1; i >= 0; i--)
            {
                var sw = _sws[i];
                var s = sw.s;
                // Unity's null test is true for a destroyed source. Its span is shut at now, and
                // it is removed by swapping in the last element.
                if (s == null)
                {
                    if (sw.open != null) Shut(sw, now);
                    _swById.Remove(sw.id);
                    _sws[i] = _sws[_sws.Count - 1];
                    _sws.RemoveAt(_sws.Count - 1);
                    continue;
                }
                bool playing = s.isPlaying;
                // The previous look's state is kept before being overwritten; it decides below
                // whether a new span is dated back.
                bool was = sw.was;
                sw.was = playing;
                if (!playing)
                {
                    if (sw.open != null) Shut(sw, now);
                    continue;
                }
                var clip = s.clip;
                if (clip == null)
                {
                    if (sw.open != null) Shut(sw, now);
                    continue;
                }
                float ct = s.time;
                var sv = sw.open;
                // A new clip, or a non-looping playhead that fell back more than 20 ms, means a
                // restart and so a new span. Example: lastCt 1.50 and ct 0.10 shut the old span.
                // Clearing was dates the new span back by ct.
                if (sv != null && (clip != sv.clip || !sv.loop && ct < sw.lastCt - 0.02f))
                {
                    Shut(sw, now);
                    sv = null;
                    was = false;
                }
                sw.lastCt = ct;
                if (sv == null)
                {
                    float blend = s.spatialBlend;
                    var pos = s.transform.position;
                    // 62500 is 250 squared. The distance is checked again on each look, so such a
                    // source opens a span once it comes within range.
                    if (blend > 0.5f && (pos - me).sqrMagnitude > 62500f) continue;   // a 3D source too far to hear
                    sv = new Sv
                    {
                        clip = clip, loop = s.loop, blend = blend, minD = s.minDistance, maxD = s.maxDistance,
                        rolloff = (int)s.rolloffMode, spread = s.spread, doppler = s.dopplerLevel, reverb = s.reverbZoneMix,
                        pan = s.panStereo, prio = s.priority,
                        bypass = (s.bypassEffects ? 1 : 0) | (s.bypassListenerEffects ? 2 : 0) | (s.bypassReverbZones ? 4 : 0),
                        lp = sw.lp != null && sw.lp.enabled
                    };
                    var first = KeyOf(s, sw, ct, now, ts, pos);
                    // a source found already playing is dated back by how far into its clip it is
                    sv.t0 = was ? now : now - Mathf.Min(ct / Mathf.Max(ClipRate(first.pitch, ts), 0.01f), FindMs);
                    sv.k.Add(first);
                    _svs.Add(sv);
                    sw.open = sv;
                    sw.keyAt = now + 0.05f;
                }
                else if (now >= sw.keyAt)
                {
                    var last = sv.k[sv.k.Count - 1];
                    var pos = s.transform.position;
                    var key = KeyOf(s, sw, ct, now, ts, pos);
                    // 1600 is 40 squared: 3D sources within 40 units are keyed every 50 ms, the
                    // rest every 125 ms.
                    bool near = sv.blend > 0.5f && (pos - me).sqrMagnitude < 1600f;
                    sw.keyAt = now + (near ? 0.05f : 0.125f);
                    // A key is kept only when something moved past a threshold. Volume must change
                    // by more than 0.005 plus 3% of the last value; for example, from 0.5 it needs
                    // more than 0.02. Position must move more than 0.05 units, and only for
                    // sources with any 3D blend. Cutoff must change by more than 3%. A key is also
                    // taken after 2 s regardless, so long steady spans still get keys.
                    bool changed = Mathf.Abs(key.vol - last.vol) > 0.005f + 0.03f * last.vol
                                   || Mathf.Abs(key.pitch - last.pitch) > 0.004f
                                   || Mathf.Abs(key.ts - last.ts) > 0.01f
                                   || sv.blend > 0.01f && (key.p - last.p).sqrMagnitude > 0.0025f
                                   || Mathf.Abs(key.cut - last.cut) > 0.03f * last.cut
                                   || now - last.t > 2f;
                    if (changed) sv.k.Add(key);
                }
            }
        }

        void Shut(Sw sw, float now)
        {
            // Spans stay in _svs after shutting; only TrimSounds drops them.
            if (sw.open != null) sw.open.t1 = now;
            sw.open = null;
        }

        void TrimSounds(float cut)
        {
            // The list is compacted in place: n counts kept spans, and the tail is cut off after
            // the loop.
            int n = 0;
            for (int i = 0; i < _svs.Count; i++)
            {
                var sv = _svs[i];
                // A span still playing back is kept even if it ended before the cut, so Release
                // can still reach its source.
                if (sv.t1 < cut && sv.src == null) continue;   // ended before the cut and not playing
                // keep one key before the cut
                int j = 0; while (j < sv.k.Count && sv.k[j].t < cut) j++;
                // Example: keys at 1, 2 and 3 with a cut at 2.5 give j = 2, so one key is removed
                // and 2 and 3 stay.
                if (j > 1) sv.k.RemoveRange(0, j - 1);
                _svs[n++] = sv;
            }
            if (n < _svs.Count) _svs.RemoveRange(n, _svs.Count - n);
            // Skipped ids pile up as null entries. Once they exceed the live sources by 512 they
            // are dropped, and FindSounds marks them again if they are still present.
            if (_swById.Count > _sws.Count + 512)
            {
                var skipped = new List<int>();
                foreach (var kv in _swById) if (kv.Value == null) skipped.Add(kv.Key);
                foreach (int id in skipped) _swById.Remove(id);
            }
        }

        void ClearSounds()
        {
            // Releases pooled sources and stops the engine before the spans that own them are
            // forgotten.
            StopSounds();
            _sws.Clear();
            _swById.Clear();
            _svs.Clear();
        }

        // Plays the take's sounds at t (or at the time SoundAt gave): a jump or a fast scrub
        // silences them, a near standstill pauses them, otherwise each span sounds on a pooled
        // source at the recorded place, volume and pitch, times the playback's speed.
        void ApplySounds(float t)
        {
            // A time given by SoundAt wins, for this call only.
            float now = _sndSet ? _sndT : t;
            _sndSet = false;
            // During a fixed-step capture, frames advance by captureDeltaTime, not by real time.
            bool capturing = Time.captureDeltaTime > 0f;
            float dt = capturing ? Time.captureDeltaTime : Time.unscaledDeltaTime;
            float rate = 0f;
            bool jumped = !_sndRun;
            if (_sndRun)
            {
                float step = now - _sndLast;
                // rate is take time per real second; 1 is normal speed. Example: a step of 0.033
                // over dt 0.0166 gives about 2.
                rate = step / Mathf.Max(dt, 0.0001f);
                // A backward step, or one longer than FindMs plus four frames, counts as a jump.
                // The first call after a stop always does.
                if (step < -0.0001f || step > FindMs + dt * 4f) jumped = true;
            }
            _sndRun = true;
            _sndLast = now;
            // Faster than 3.2 times normal speed silences; slower than 0.02 holds, which pauses
            // sources in place.
            bool silent = jumped || rate > 3.2f;
            bool held = !silent && rate < 0.02f;
            // Capture tolerates less drift before re-seeking, since its frames are exact.
            float slack = capturing ? 0.05f : 0.15f;
            ApplyEngine(now, silent, held);
            for (int i = 0; i < _svs.Count; i++)
            {
                var sv = _svs[i];
                // A span sounds only while now lies in [t0, t1) and it has a clip and at least one
                // key.
                bool on = !silent && sv.clip != null && now >= sv.t0 && now < sv.t1 && sv.k.Count > 0;
                float ct = 0f, len = 0f;
                int at = -1;
                if (on)
                {
                    at = Bracket(sv.k, now);
                    var k = sv.k[Mathf.Max(at, 0)];
                    // The clip time is run forward from the last key at the key's clip rate.
                    // Example: ct 2.0 keyed at t 10.0, with now 10.5 at rate 1, gives 2.5. A loop
                    // wraps into the clip's length; a one-shot that is before its start or within
                    // 2 ms of its end goes quiet.
                    ct = k.ct + (now - k.t) * ClipRate(k.pitch, k.ts);
                    len = sv.clip.length;
                    if (sv.loop) ct = len > 0f ? Mathf.Repeat(ct, len) : 0f;
                    else if (ct < -0.01f || ct >= len - 0.002f) on = false;
                    else ct = Mathf.Max(ct, 0f);
                }
                if (!on)
                {
                    if (sv.src != null) Release(sv);
                    continue;
                }
                // When the pool is full the span is skipped for this call and tried again on the
                // next.
                if (sv.src == null && !Acquire(sv)) continue;
                var src = sv.src;
                // Holding pauses the source but keeps it acquired, so playing on resumes from the
                // same spot.
                if (held)
                {
                    if (src.isPlaying) { src.Pause(); sv.paused = true; }
                    continue;
                }
                var k0 = sv.k[Mathf.Max(at, 0)];
                var k1 = at >= 0 && at + 1 < sv.k.Count ? sv.k[at + 1] : k0;
                float f = k1.t > k0.t ? Mathf.Clamp01((now - k0.t) / (k1.t - k0.t)) : 0f;
                src.transform.position = Vector3.Lerp(k0.p, k1.p, f);
                src.volume = Mathf.Lerp(k0.vol, k1.vol, f);
                // The recorded pitch is multiplied by the playback rate, so half-speed playback
                // sounds half as high. It is clamped to 0.02–3.
                src.pitch = Mathf.Clamp(ClipRate(Mathf.Lerp(k0.pitch, k1.pitch, f), Mathf.Lerp(k0.ts, k1.ts, f)) * rate, 0.02f, 3f);
                if (sv.lp && sv.srcLp != null) sv.srcLp.cutoffFrequency = Mathf.Lerp(k0.cut, k1.cut, f);
                if (sv.paused) { src.UnPause(); sv.paused = false; }
                if (!src.isPlaying)
                {
                    // A stopped source starts at the computed clip time, kept at least 10 ms
                    // before the clip's end.
                    src.time = Mathf.Clamp(ct, 0f, Mathf.Max(0f, len - 0.01f));
                    src.Play();
                }
                else
                {
                    // re-seek only when the playhead drifted off the record
                    float off = src.time - ct;
                    // For a loop the offset is wrapped into [-len/2, len/2). Example: len 4,
                    // src.time 3.9 and ct 0.1 give an offset of 3.8, which wraps to -0.2.
                    if (sv.loop && len > 0f) off = Mathf.Repeat(off + len * 0.5f, len) - len * 0.5f;
                    // The tolerance grows with pitch, since a faster source drifts further per
                    // frame.
                    if (Mathf.Abs(off) > slack * Mathf.Max(1f, src.pitch))
                        src.time = Mathf.Clamp(ct, 0f, Mathf.Max(0f, len - 0.01f));
                }
            }
        }

        // The index of the last key at or before t, -1 when none is.
        static int Bracket(List<SvKey> k, float t)
        {
            // The same halving search as ApplyEngine's; the keys must be in ascending t.
            int at = -1, lo = 0, hi = k.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (k[mid].t <= t) { at = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return at;
        }

        bool Acquire(Sv v)
        {
            AudioSource s;
            // Sources come from the free list first; new ones are made only up to SoundVoices.
            if (_sndFree.Count > 0)
            {
                s = _sndFree[_sndFree.Count - 1];
                _sndFree.RemoveAt(_sndFree.Count - 1);
            }
            else
            {
                if (_sndMade >= SoundVoices) return false;
                _sndMade++;
                var go = new GameObject("TapeSound");
                go.transform.SetParent(Pool, false);
                s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                // The source keeps playing while AudioListener.pause is set.
                s.ignoreListenerPause = true;
                // The filter is made disabled; each span switches it on only if its source had one
                // on.
                go.AddComponent<AudioLowPassFilter>().enabled = false;
            }
            // A pooled source whose object was destroyed yields false, and that span tries again
            // on the next call.
            if (s == null) return false;
            v.src = s;
            v.srcLp = s.GetComponent<AudioLowPassFilter>();
            v.paused = false;
            s.clip = v.clip;
            s.loop = v.loop;
            s.spatialBlend = v.blend;
            s.minDistance = v.minD;
            s.maxDistance = v.maxD;
            // Only 1 maps to Linear; every other stored value, Custom included, plays as
            // Logarithmic.
            s.rolloffMode = v.rolloff == 1 ? AudioRolloffMode.Linear : AudioRolloffMode.Logarithmic;
            s.spread = v.spread;
            s.dopplerLevel = v.doppler;
            s.reverbZoneMix = v.reverb;
            s.panStereo = v.pan;
            // Unity treats lower numbers as higher priority, so playback sources rank 32 above the
            // recorded ones, within 0–256.
            s.priority = Mathf.Clamp(v.prio - 32, 0, 256);
            s.bypassEffects = (v.bypass & 1) != 0;
            s.bypassListenerEffects = (v.bypass & 2) != 0;
            s.bypassReverbZones = (v.bypass & 4) != 0;
            if (v.srcLp != null) v.srcLp.enabled = v.lp;
            return true;
        }

        void Release(Sv v)
        {
            var s = v.src;
            v.src = null;
            v.srcLp = null;
            v.paused = false;
            // If the object was destroyed, the span is just let go and nothing returns to the
            // pool.
            if (s == null) return;
            s.Stop();
            // The clip is cleared so the idle pooled source holds no reference to it.
            s.clip = null;
            _sndFree.Add(s);
        }

        void StopSounds()
        {
            foreach (var sv in _svs)
                if (sv.src != null) Release(sv);
            // Clearing _sndRun makes the next ApplySounds count as a jump, so its first call is
            // silent.
            _sndRun = false;
            _sndSet = false;
            StopEngine();
        }

        System.Collections.Generic.List<WSound> SnapshotSounds(float from, float to)
        {
            var r = new System.Collections.Generic.List<WSound>();
            foreach (var sv in _svs)
            {
                // Spans with no clip name are skipped, because ReadSounds can only find clips by
                // name.
                if (sv.clip == null || string.IsNullOrEmpty(sv.clip.name)) continue;
                // Keeps spans that overlap [from, to]; a span still open has t1 at float.MaxValue
                // and always passes the first test.
                if (sv.t1 < from || sv.t0 > to) continue;
                if (sv.k.Count == 0) continue;
                r.Add(new WSound
                {
                    name = sv.clip.name,
                    v = sv,
                    k = sv.k.ToArray(),
                    t0 = sv.t0,
                    t1 = Mathf.Min(sv.t1, to + 0.5f),
                });
            }
            return r;
        }

        static void WriteSounds(BinaryWriter b, System.Collections.Generic.List<WSound> ls)
        {
            // A null list is written as an empty one.
            b.Write(ls != null ? ls.Count : 0);
            if (ls == null) return;
            foreach (var x in ls)
            {
                var v = x.v;
                // The field order must match ReadSounds exactly; rolloff, prio and bypass go out
                // as ints.
                b.Write(x.name); b.Write(x.t0); b.Write(x.t1);
                b.Write(v.loop); b.Write(v.lp);
                b.Write(v.blend); b.Write(v.minD); b.Write(v.maxD); b.Write(v.spread); b.Write(v.doppler); b.Write(v.reverb); b.Write(v.pan);
                b.Write(v.rolloff); b.Write(v.prio); b.Write(v.bypass);
                b.Write(x.k.Length);
                foreach (var k in x.k)
                {
                    b.Write(k.t); b.Write(k.ct); b.Write(k.vol); b.Write(k.pitch); b.Write(k.ts); b.Write(k.cut);
                    WV3(b, k.p);
                }
            }
        }

        void ReadSounds(BinaryReader b)
        {
            int n = b.ReadInt32();
            // Counts spans whose clip can't be found; they are dropped with one log line at the
            // end.
            int missing = 0;
            // the clips already loaded, by name, built once for the whole file
            var seen = new Dictionary<string, AudioClip>();
            var loaded = new Dictionary<string, AudioClip>();
            // Every loaded clip is indexed by name once, and only when the file holds any sounds;
            // if two share a name, the last one seen wins.
            if (n > 0)
                foreach (var c in Resources.FindObjectsOfTypeAll<AudioClip>())
                {
                    if (c != null && !string.IsNullOrEmpty(c.name)) loaded[c.name] = c;
                }
            for (int i = 0; i < n; i++)
            {
                string name = b.ReadString();
                var sv = new Sv { t0 = b.ReadSingle(), t1 = b.ReadSingle(), loop = b.ReadBoolean(), lp = b.ReadBoolean() };
                sv.blend = b.ReadSingle(); sv.minD = b.ReadSingle(); sv.maxD = b.ReadSingle();
                sv.spread = b.ReadSingle(); sv.doppler = b.ReadSingle(); sv.reverb = b.ReadSingle(); sv.pan = b.ReadSingle();
                sv.rolloff = b.ReadInt32(); sv.prio = b.ReadInt32(); sv.bypass = b.ReadInt32();
                int c = b.ReadInt32();
                // The keys are read even when the clip turns out missing, so the reader stays
                // aligned with the next span.
                for (int j = 0; j < c; j++) sv.k.Add(new SvKey { t = b.ReadSingle(), ct = b.ReadSingle(), vol = b.ReadSingle(), pitch = b.ReadSingle(), ts = b.ReadSingle(),
                    cut = b.ReadSingle(), p = RV3(b) });
                sv.clip = ClipNamed(name, loaded, seen);
                if (sv.clip == null) { missing++; continue; }
                _svs.Add(sv);
            }
            if (missing > 0) Debug.Log("[SWING] tape · " + missing + " of the take's " + n + " sounds have no clip of that name now");
        }

        // A clip by name: one already looked up, one loaded, or one from the sound folders in
        // Resources.
        static AudioClip ClipNamed(string name, System.Collections.Generic.Dictionary<string, AudioClip> loaded,
                                   System.Collections.Generic.Dictionary<string, AudioClip> seen)
        {
            AudioClip c;
            // seen caches misses as null too, so a missing name is searched for only once per
            // file.
            if (seen.TryGetValue(name, out c)) return c;
            if (!loaded.TryGetValue(name, out c) || c == null)
            {
                // Each SoundFolders entry is tried as a prefix to the name, in order; the first
                // clip found wins.
                foreach (var cand in SoundFolders)
                {
                    c = Resources.Load<AudioClip>(cand + name);
                    if (c != null) break;
                }
            }
            seen[name] = c;
            return c;
        }

        // ---- the render's audio file ----------------------------------------------

        const int WavHeaderLen = 44;

        // Opens the file the take's audio is rendered into and starts Unity's AudioRenderer.
        public static bool CaptureBegin(string path)
        {
            // Any capture already open is finished first, which writes its header or deletes it.
            CaptureEnd();
            try
            {
                int ch;
                // The channel count follows the speaker mode and is needed to step through the
                // interleaved samples; any other mode, stereo included, counts as 2.
                switch (AudioSettings.GetConfiguration().speakerMode)
                {
                    case AudioSpeakerMode.Mono: ch = 1; break;
                    case AudioSpeakerMode.Quad: ch = 4; break;
                    case AudioSpeakerMode.Surround: ch = 5; break;
                    case AudioSpeakerMode.Mode5point1: ch = 6; break;
                    case AudioSpeakerMode.Mode7point1: ch = 8; break;
                    default: ch = 2; break;
                }
                _capCh = ch;
                _capRate = AudioSettings.outputSampleRate;
                if (!AudioRenderer.Start())
                {
                    Debug.LogWarning("[SWING] director · the sound couldn't be taken (AudioRenderer)");
                    return false;
                }
                _capFs = File.Create(path);
                // 44 zero bytes hold the header's place until CaptureEnd writes it, once the data
                // size is known.
                _capFs.Write(new byte[WavHeaderLen], 0, WavHeaderLen);
                _capPath = path;
                _capFrames = 0;
                _capWanted = 0;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] director · the sound couldn't be taken: " + e.Message);
                try { AudioRenderer.Stop(); } catch { }
                _capFs?.Dispose();
                _capFs = null;
                _capPath = null;
                return false;
            }
        }

        // One captured frame's worth of audio, written as 16-bit stereo (the first two channels,
        // a mono mix doubled).
        public static void CaptureFrame()
        {
            if (_capFs == null) return;
            try
            {
                // _capWanted adds up the samples the frames should have produced. Example: 1/60 s
                // at 48000 Hz adds 800.
                _capWanted += Mathf.RoundToInt(Time.captureDeltaTime * _capRate);
                int frames = AudioRenderer.GetSampleCountForCaptureFrame();
                if (frames <= 0) return;
                // Render fills the samples interleaved, frames × channels floats.
                using (var smp = new Unity.Collections.NativeArray<float>(frames * _capCh, Unity.Collections.Allocator.Temp))
                {
                    AudioRenderer.Render(smp);
                    // Each frame becomes two 16-bit samples: 4 bytes.
                    int size = frames * 4;
                    // The buffer is reused between frames and grows to a power of two only when
                    // too small.
                    if (_capBuf.Length < size) _capBuf = new byte[Mathf.NextPowerOfTwo(size)];
                    int o = 0;
                    for (int i = 0; i < frames; i++)
                    {
                        float l = smp[i * _capCh];
                        float r = _capCh > 1 ? smp[i * _capCh + 1] : l;
                        // Samples are scaled to 16 bits, clamped, and written low byte first.
                        short L = (short)Mathf.Clamp(Mathf.RoundToInt(l * 32767f), -32768, 32767);
                        short R = (short)Mathf.Clamp(Mathf.RoundToInt(r * 32767f), -32768, 32767);
                        _capBuf[o++] = (byte)L; _capBuf[o++] = (byte)(L >> 8);
                        _capBuf[o++] = (byte)R; _capBuf[o++] = (byte)(R >> 8);
                    }
                    _capFs.Write(_capBuf, 0, size);
                }
                _capFrames += frames;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] director · the sound stopped being taken: " + e.Message);
                // On any failure the file is closed; CaptureEnd decides whether it is kept.
                CaptureEnd();
            }
        }

        // Ends the file: writes its header and returns its path, or deletes it and returns null
        // when there was none or it came out short.
        public static string CaptureEnd()
        {
            if (_capFs == null) return null;
            // The renderer is stopped first so the header is written after the last data.
            try { AudioRenderer.Stop(); } catch { }
            string path = _capPath;
            long frames = _capFrames, wanted = _capWanted;
            try
            {
                long data = frames * 4L;
                _capFs.Seek(0, SeekOrigin.Begin);
                using (var w = new BinaryWriter(_capFs, Encoding.ASCII, true))
                {
                    w.Write(1179011410);   // "RIFF"
                    // The RIFF size is the whole file minus its first 8 bytes: 36 header bytes
                    // plus the data.
                    w.Write((int)(36L + data));
                    w.Write(1163280727);   // "WAVE"
                    w.Write(544501094);    // "fmt "
                    // A 16-byte format chunk: PCM, 2 channels, the output rate, 4 bytes per frame
                    // (rate × 4 bytes per second) and 16 bits per sample.
                    w.Write(16);
                    w.Write((short)1);
                    w.Write((short)2);
                    w.Write(_capRate);
                    w.Write(_capRate * 4);
                    w.Write((short)4);
                    w.Write((short)16);
                    w.Write(1635017060);   // "data"
                    w.Write((int)data);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] director · the sound's file couldn't be finished: " + e.Message);
                // If the header can't be written, the frame count becomes zero, so the file is
                // deleted below.
                frames = 0;
            }
            _capFs.Dispose();
            _capFs = null;
            _capPath = null;
            // Fewer than half the wanted samples counts as short. Example: 20000 of 48000 is under
            // 24000, so the file is deleted.
            if (frames == 0 || (wanted > 0 && frames < wanted / 2L))
            {
                Debug.LogWarning("[SWING] director · the render's sound came out short (" + frames +
                                 " of " + wanted + " samples): the video goes without it");
                try { File.Delete(path); } catch { }
                return null;
            }
            Debug.Log("[SWING] director · the render's sound taken: " + (frames / (float)_capRate).ToString("0.00") +
                      " s (" + frames + " of " + wanted + " samples)");
            return path;
        }
    }
}
