/*
 * Saves the director's camera keys, speed ramp, freeze points and look settings to a hand-written
 * JSON-style file and reads them back with regular expressions, then renders the view into a movie
 * one frame at a time. StartJob builds a Job with the output size, the number of sub-frames
 * blended per frame, and, when the take is ramped or has freezes, a table of source times and hold
 * progress per output frame. Each Capture call blends one sub-frame into a half-float texture;
 * once a frame is complete it is read back, either asynchronously into the encoder or
 * synchronously into the encoder or a PNG. FinishJob or StopJob drains the readbacks, ends sound
 * capture, restores the settings HandsOff changed and frees the textures; Delivered then lays the
 * sound into the video and reports. OnGUI draws the view with either the progress bar or the
 * panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Unity.Collections;
using Debug = UnityEngine.Debug;

namespace Swing.UnityPort
{
    public sealed partial class SwingDirector : MonoBehaviour
    {
        void SaveKeys()
        {
            // Only a take with a loaded take object is saved; in any other state nothing is
            // written.
            if (_src != Src.Take || _take == null) { return; }
            try
            {
                Directory.CreateDirectory(Path.Combine(Folder, "Cameras"));
                // Only a starting-capacity guess of 256 characters plus 160 per key; the builder
                // grows past it if needed.
                var sb = new StringBuilder(256 + _keys.Count * 160);
                // The exact spacing matters: LoadKeys finds these flags by searching for the
                // literal text "\"aim\": true", so "\"aim\":true" would read back as false.
                sb.Append("{\n  \"aim\": ").Append(_aim ? "true" : "false")
                  .Append(",\n  \"ride\": ").Append(_ride ? "true" : "false").Append(",\n  \"keys\": [\n");
                for (int i = 0; i < _keys.Count; i++)
                {
                    var k = _keys[i];
                    // Fields go out as t, fov, cut, p, o, r with no spaces, and LoadKeys reads
                    // them from KeyRx groups 1 to 6 by position, so this order and that pattern
                    // have to change together.
                    sb.Append("    {\"t\":").Append(F(k.t))
                      .Append(",\"fov\":").Append(F(k.fov))
                      .Append(",\"cut\":").Append(k.cut ? "true" : "false")
                      .Append(",\"p\":[").Append(F(k.pos.x)).Append(',').Append(F(k.pos.y)).Append(',').Append(F(k.pos.z))
                      .Append("],\"o\":[").Append(F(k.off.x)).Append(',').Append(F(k.off.y)).Append(',').Append(F(k.off.z))
                      .Append("],\"r\":[").Append(F(k.rot.x)).Append(',').Append(F(k.rot.y)).Append(',').Append(F(k.rot.z)).Append(',').Append(F(k.rot.w))
                      .Append("]}").Append(i < _keys.Count - 1 ? ",\n" : "\n");
                }
                sb.Append("  ],\n  \"ramp\": [");
                // Each ramp point is written as {"t":time,"s":speed} with no spaces, the exact
                // shape the ramp pattern in LoadKeys matches.
                for (int i = 0; i < _ramp.Count; i++) { sb.Append(i > 0 ? "," : "").Append("{\"t\":").Append(F(_ramp[i].x)).Append(",\"s\":").Append(F(_ramp[i].y)).Append('}'); }
                sb.Append("],\n  \"freeze\": [");
                for (int i = 0; i < _freezes.Count; i++)
                {
                    sb.Append(i > 0 ? "," : "").Append(F(_freezes[i]));
                }
                // The look block is lens index, grade written as 3 when on and 0 when off, shake
                // index, and bars as 1 or 0; LoadKeys expects exactly four unsigned integers here.
                sb.Append("],\n  \"look\": [").Append(_lens).Append(',').Append(_grade > 0 ? 3 : 0).Append(',')
                  .Append(_shake).Append(',').Append(_bars ? 1 : 0).Append("]\n}\n");
                // Any exception, from the write or from CreateDirectory, lands in the catch and is
                // only logged.
                File.WriteAllText(KeysFile, sb.ToString());
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] director · couldn't save the camera keys: " + e.Message);
            }
        }

        void LoadKeys()
        {
            // Everything is reset first, undo and redo history and any drag in progress included,
            // so a missing or unreadable file leaves an empty take rather than the previous one's
            // keys.
            _keys.Clear(); _aim = false; _ride = false; _ramp.Clear(); _freezes.Clear(); _undo.Clear(); _redo.Clear(); _grab = null; _dragCamKey = null;
            _lens = 0; _grade = 0; _shake = 0; _bars = false;
            string path = KeysFile;
            // With no file the defaults set above stand.
            if (path == null || !File.Exists(path)) { return; }
            try
            {
                string s = File.ReadAllText(path);
                _aim = s.Contains("\"aim\": true");
                _ride = s.Contains("\"ride\": true");
                foreach (Match m in KeyRx.Matches(s))
                {
                    // The indexes below need at least three values for p and o and four for r; a
                    // shorter array throws into the catch, which keeps the keys added so far but
                    // skips the ramp, freeze and look sections.
                    float[] p = Nums(m.Groups[4].Value), o = Nums(m.Groups[5].Value), r = Nums(m.Groups[6].Value);
                    // The rotation is normalized because five-decimal rounding in F leaves the
                    // stored quaternion slightly off unit length.
                    _keys.Add(new CamKey
                    {
                        t = Num(m.Groups[1].Value), fov = Num(m.Groups[2].Value), cut = m.Groups[3].Value == "true",
                        pos = new Vector3(p[0], p[1], p[2]), off = new Vector3(o[0], o[1], o[2]),
                        rot = new Quaternion(r[0], r[1], r[2], r[3]).normalized
                    });
                }
                // Keys end up in time order whatever order the file listed them in.
                _keys.Sort((a, b) => a.t.CompareTo(b.t));
                // The speed curve — kept even when no key has been made yet.
                var rm = Regex.Match(s, "\"ramp\":\\s*\\[(.*?)\\]");
                // The lazy match stops at the first closing bracket, which ends the ramp array
                // because its entries contain no brackets.
                if (rm.Success)
                {
                    // Each speed is clamped to 0.02–8, so a stored 10 loads as 8 and a stored 0 as
                    // 0.02.
                    foreach (Match m in Regex.Matches(rm.Groups[1].Value, "\\{\"t\":(-?[0-9.eE+-]+),\"s\":(-?[0-9.eE+-]+)\\}"))
                    {
                        _ramp.Add(new Vector2(Num(m.Groups[1].Value), Mathf.Clamp(Num(m.Groups[2].Value), 0.02f, 8f)));
                    }
                }
                _ramp.Sort((a, b) => a.x.CompareTo(b.x));
                // The freeze array is bare comma-separated times; an empty "[]" splits into one
                // empty part, which the trim check below skips.
                var fm = Regex.Match(s, "\"freeze\":\\s*\\[([^\\]]*)\\]");
                if (fm.Success)
                {
                    foreach (string part in fm.Groups[1].Value.Split(','))
                    {
                        if (part.Trim().Length > 0) { _freezes.Add(Num(part.Trim())); }
                    }
                }
                // Freeze times are sorted so StartJob can walk them in order.
                _freezes.Sort();
                var lm = Regex.Match(s, "\"look\":\\s*\\[(\\d+),(\\d+),(\\d+),(\\d+)\\]");
                if (lm.Success)
                {
                    // The index from the file is clamped into LensNames, so 7 with four names
                    // becomes 3.
                    _lens = Mathf.Clamp(int.Parse(lm.Groups[1].Value), 0, LensNames.Length - 1);
                    // Only a stored 3 counts as graded, and SaveKeys writes 3 for any positive
                    // _grade, so any grade that is on loads back as 1.
                    _grade = int.Parse(lm.Groups[2].Value) == 3 ? 1 : 0;
                    _shake = Mathf.Clamp(int.Parse(lm.Groups[3].Value), 0, ShakeNames.Length - 1);
                    // Anything other than exactly "0" turns the bars on.
                    _bars = lm.Groups[4].Value != "0";
                }
            }
            catch (Exception e) { Debug.LogWarning("[SWING] director · couldn't read the camera keys: " + e.Message); }
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in every locale; up to five
        /// decimals with trailing zeros dropped, so 1.5f gives "1.5" and 0.000001f gives "0".
        /// </summary>
        static string F(float v) { return v.ToString("0.#####", CultureInfo.InvariantCulture); }

        /// <summary>Where the job's frame stands in a freeze-frame hold — -1 where the
        /// frame isn't held, else the hold's progress at this moment of the frame.</summary>
        static float JobHold(Job j)
        {
            // Both this frame's entry and the next are read, so at least two entries are needed.
            if (j.hold == null || j.hold.Length < 2) { return -1f; }
            // The clamp keeps lo + 1 in range: with 10 entries, frame 12 gives lo 8.
            int lo = Mathf.Clamp(j.frame, 0, j.hold.Length - 2);
            float inT = j.hold[lo], outT = j.hold[lo + 1];
            // StartJob writes -1 for every frame that is not inside a hold.
            if (inT < 0f) { return -1f; }
            // h is the centre of the current sub-frame scaled by the shutter: 4 subs, sub 1 and
            // shutter 0.5 give (1.5 / 4) × 0.5 = 0.1875; with a single sub it is 0.
            float h = j.subs > 1 ? (j.sub + 0.5f) / j.subs * j.shutter : 0f;
            // When the next entry is not held, this being the hold's last frame, the frame's own
            // progress is returned unblended.
            return outT < 0f ? inT : Mathf.Lerp(inT, outT, h);
        }

        /// <summary>
        /// Returns the source time shown at the centre of the current sub-frame, spread across the
        /// shutter like JobHold.
        /// </summary>
        static float JobTime(Job j)
        {
            float h = j.subs > 1 ? (j.sub + 0.5f) / j.subs * j.shutter : 0f;
            // With a table, the time is blended between this frame's entry and the next, which
            // StartJob's closing entry guarantees exists.
            if (j.times != null)
            {
                int lo = Mathf.Clamp(j.frame, 0, j.times.Length - 2);
                return Mathf.Lerp(j.times[lo], j.times[lo + 1], h);
            }
            // The linear case: from 2, frame 30, 30 fps, speed 0.5 and h 0 give 2 + 30 / 30 × 0.5
            // = 2.5.
            return j.from + (j.frame + h) / j.fps * j.speed;
        }

        /// <summary>
        /// The moment the job's current sub-frame starts at, without the shutter.
        /// </summary>
        static float JobClock(Job j)
        {
            // sub / subs with no half-step or shutter: 4 subs at sub 1 give 0.25.
            float h = j.subs > 1 ? (float)j.sub / j.subs : 0f;
            if (j.times != null)
            {
                int lo = Mathf.Clamp(j.frame, 0, j.times.Length - 2);
                return Mathf.Lerp(j.times[lo], j.times[lo + 1], h);
            }
            return j.from + (j.frame + h) / j.fps * j.speed;
        }

        /// <summary>
        /// Movies/SWING under the user's home folder.
        /// </summary>
        static string MoviesDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Movies", "SWING");

        // --- the movie ---

        void StartJob()
        {
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                Say("RENDERING IS THE DESKTOP GAME'S AND THE EDITOR'S", 3f); return;
            }
            // A speed entry of zero or less falls back to 1, which keeps the frame-count division
            // below from dividing by zero.
            float speed = Speeds[_speed] > 0f ? Speeds[_speed] : 1f;
            float from, to;
            // In and out points may be set in either order.
            from = Mathf.Min(_in, _out); to = Mathf.Max(_in, _out);
            // A range shorter than FineK means no range was marked, so the whole take from _t0 to
            // _t1 renders.
            if (to - from < FineK) { from = _t0; to = _t1; }
            if (to - from < FineK) { Say("NOTHING TO RENDER", 3f); return; }
            var res = OutSize();
            int rate = Rates[_rate];
            // Sub-frames per frame are 1 at quality 0, 4 at quality 1 and 8 above, halved at 120
            // fps or more; the shutter applies only to takes. Frame count example: 0 to 4 s at
            // speed 0.5 and 30 fps gives 4 / 0.5 × 30 = 240 frames.
            var j = new Job
            {
                w = res.x, h = res.y, fps = rate, speed = speed, from = from,
                subs = _quality == 0 ? 1 : (_quality == 1 ? (rate >= 120 ? 2 : 4) : (rate >= 120 ? 4 : 8)),
                shutter = _src == Src.Take ? Shutters[_shutter] : 1f,
                frames = Mathf.Max(1, Mathf.RoundToInt((to - from) / speed * rate)),
                started = Time.realtimeSinceStartup
            };
            // With a ramp or freezes, a per-frame table of source times replaces the linear
            // formula; hold carries each frame's progress through a freeze, or -1.
            if (Ramped || _freezes.Count > 0)
            {
                var times = new List<float>(Mathf.Max(16, j.frames));
                var hold = new List<float>(Mathf.Max(16, j.frames));
                // The sorted copy leaves _freezes itself untouched.
                var freezes = new List<float>(_freezes);
                freezes.Sort();
                int fi = 0;
                // Freezes before the range start are skipped.
                while (fi < freezes.Count && freezes[fi] < from) { fi++; }
                float t = from;
                // The 200000-entry cap bounds the table if the step becomes tiny.
                while (t < to && times.Count < 200000)
                {
                    if (fi < freezes.Count && t >= freezes[fi] - 1e-5f)
                    {
                        // A hold lasts three seconds of output: at 30 fps, 90 frames all at the
                        // freeze time with progress 0, 1/90 … 89/90. The continue leaves t
                        // unchanged, so the next pass emits an ordinary frame at the freeze time
                        // and moves on past it.
                        int hf = Mathf.Max(1, Mathf.RoundToInt(3f * rate));
                        for (int k2 = 0; k2 < hf; k2++)
                        {
                            times.Add(freezes[fi]);
                            hold.Add((float)k2 / hf);
                        }
                        fi++;
                        continue;
                    }
                    times.Add(t);
                    hold.Add(-1f);
                    // The step is source seconds per output frame: speed 0.5 at 30 fps moves 1/60
                    // s.
                    float sp = (Ramped ? RampAt(t) : speed) / rate;
                    // The step is shortened so t lands exactly on the next freeze rather than
                    // stepping over it.
                    if (fi < freezes.Count) { sp = Mathf.Min(sp, freezes[fi] - t); }
                    // The 1e-5 floor keeps the loop advancing when the step comes out as zero.
                    t += Mathf.Max(sp, 1e-5f);
                }
                // A closing entry at the end time lets the last frame blend toward lo + 1, which
                // is why frames is one less than the count.
                times.Add(t); hold.Add(-1f);
                j.times = times.ToArray(); j.hold = hold.ToArray();
                j.frames = Mathf.Max(1, times.Count - 1);
            }
            if (_accumMat == null)
            {
                var sh = Shader.Find("Hidden/SwingAccum");
                if (sh != null && sh.isSupported) { _accumMat = new Material(sh); }
            }
            // Without the accumulation material, blending is switched off, so Capture never uses a
            // null material.
            if (_accumMat == null) { j.subs = 1; }
            var folder = MoviesDir;
            // The local-time stamp names the movie, the PNG folder and the sound file alike.
            string stamp = "SWING_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            try { Directory.CreateDirectory(folder); }
            catch (Exception e) { Say("CAN'T WRITE TO " + folder, 3f); Debug.LogWarning("[SWING] director · " + e.Message); return; }
            // A null result means no ffmpeg was found, which leads to the PNG fallback below.
            string ffmpeg = Encoder.Find();
            // Async readback delivers RGBA, 4 bytes a pixel, while the synchronous path reads
            // RGB24, 3 bytes; the input pixel format and the frame buffer size follow this choice.
            j.async = SystemInfo.supportsAsyncGPUReadback;
            if (ffmpeg != null)
            {
                j.path = Path.Combine(folder, stamp + (_prores ? ".mov" : ".mp4"));
                // ProRes writes 10-bit 4:2:2 into a .mov; otherwise H.264 4:2:0 into an .mp4, with
                // a slower preset and lower CRF above quality 0.
                string codec = _prores ? "-c:v prores_ks -profile:v 3 -vendor apl0 -pix_fmt yuv422p10le"
                    : (_quality == 0
                        ? "-c:v libx264 -preset veryfast -crf 16 -pix_fmt yuv420p -movflags +faststart"
                        : "-c:v libx264 -preset medium -crf 14 -pix_fmt yuv420p -movflags +faststart");
                // The output is tagged BT.709 in limited range with the sRGB transfer curve,
                // matching the sRGB output texture.
                const string encTag = "scale=out_color_matrix=bt709:out_range=tv," +
                    "setparams=range=tv:color_primaries=bt709:color_trc=iec61966-2-1:colorspace=bt709";
                // Raw frames arrive on stdin ("-i -"); vflip is needed because the rows read back
                // from the texture start at the bottom of the image.
                string args = string.Format("-hide_banner -loglevel error -y -f rawvideo -pix_fmt {0} -s {1}x{2} -r {3} "
                    + "-i - -vf vflip,{4} {5} \"{6}\"",
                    j.async ? "rgba" : "rgb24", j.w, j.h, rate, encTag, codec, j.path);
                // The buffer holds one frame: 1920×1080 in RGBA is 8,294,400 bytes.
                try { j.enc = new Encoder(ffmpeg, args, j.w * j.h * (j.async ? 4 : 3)); }
                catch (Exception e) { Debug.LogWarning("[SWING] director · ffmpeg would not start: " + e.Message); j.enc = null; }
            }
            // No encoder, whether none was found or it failed to start, means numbered PNGs in a
            // folder named by the stamp, and path then points at that folder.
            if (j.enc == null)
            {
                j.dir = Path.Combine(folder, stamp);
                Directory.CreateDirectory(j.dir);
                j.path = j.dir;
            }
            // Blending happens in linear half-float so many weighted samples keep their precision;
            // the result goes to an 8-bit sRGB texture.
            j.accum = new RenderTexture(j.w, j.h, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) { name = "SwingDirectorAccum" };
            j.accum.Create();
            j.outRt = new RenderTexture(j.w, j.h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "SwingDirectorOut" };
            j.outRt.Create();
            j.read = new Texture2D(j.w, j.h, TextureFormat.RGB24, false, false);
            // The PNG path has to read synchronously because Drain only hands data to an encoder.
            if (j.enc == null) { j.async = false; }

            // The take's sound rides with its picture — written as the frames render,
            // in step with them, at the same speed and to the same moment.
            j.wav = Path.Combine(j.dir ?? folder, stamp + ".wav");
            // When capture can't begin, the job goes on without sound.
            if (!SwingReplay.CaptureBegin(j.wav)) { j.wav = null; }

            _job = j;
            _snap = true;
            _paused = true; // on our clock now — film and game alike
            // Saves and overrides vsync, the frame cap and background running for the length of
            // the job.
            HandsOff(true);
            Debug.Log(string.Format("[SWING] director · rendering {0} frames at {1}x{2} {3} fps ({4} moments a frame, {5:0.##}x) to {6}",
                j.frames, j.w, j.h, j.fps, j.subs, j.speed, j.path));
        }

        void Capture()
        {
            // One call handles one sub-frame; the frame counter advances only when a frame is
            // complete.
            var j = _job;

            // The take's sound for this frame.
            SwingReplay.CaptureFrame();
            if (j.subs > 1)
            {
                // The first sub-frame clears the accumulator; each one then adds the view weighted
                // 1/subs, so the finished texture holds their average.
                if (j.sub == 0)
                {
                    var old = RenderTexture.active;
                    RenderTexture.active = j.accum;
                    GL.Clear(false, true, Color.clear);
                    RenderTexture.active = old;
                }
                _accumMat.SetFloat("_Weight", 1f / j.subs);
                Graphics.Blit(_view, j.accum, _accumMat);
                // With 4 subs, sub goes to 1, 2 and 3 and returns early each time; the fourth call
                // resets it to 0 and copies the average out.
                if (++j.sub < j.subs) { return; }
                j.sub = 0;
                Graphics.Blit(j.accum, j.outRt);
            }
            else
            {
                Graphics.Blit(_view, j.outRt);
            }

            if (j.async)
            {
                _reads.Enqueue(AsyncGPUReadback.Request(j.outRt, 0, TextureFormat.RGBA32));
                _readJob = j;
                // Drain waits on the oldest request only while more than six are pending, and
                // pushes finished frames to the encoder in request order.
                Drain(6); // bound the in-flight readbacks to keep VRAM steady
                // Checked after draining, because a push is what can mark the encoder failed.
                if (_readJob != null && _readJob.enc != null && _readJob.enc.Failed)
                {
                    Debug.LogWarning("[SWING] director · ffmpeg stopped: " + j.enc.Tail());
                    StopJob(cancelled: false);
                    Say("RENDER FAILED  ·  SEE THE CONSOLE", 3f);
                    return;
                }
                // After the last frame, FinishJob drains whatever readbacks are still pending.
                if (++j.frame >= j.frames) { FinishJob(); }
                return;
            }

            // Synchronous readback: stalls the GPU each frame. Used when async readback
            // isn't there, or when the frames go out as images.
            var old2 = RenderTexture.active;
            RenderTexture.active = j.outRt;
            // Reads from whichever render texture is active, which is why outRt is made active
            // just above and the old one restored after.
            j.read.ReadPixels(new Rect(0, 0, j.w, j.h), 0, 0, false);
            RenderTexture.active = old2;
            if (j.enc != null)
            {
                NativeArray<byte> data = j.read.GetRawTextureData<byte>();
                byte[] frame = j.enc.Buffer();
                // At most the buffer's length is copied, so a size mismatch can't overrun it.
                NativeArray<byte>.Copy(data, frame, Mathf.Min(data.Length, frame.Length));
                j.enc.Push(frame);
                if (j.enc.Failed)
                {
                    Debug.LogWarning("[SWING] director · ffmpeg stopped: " + j.enc.Tail());
                    StopJob(cancelled: false);
                    Say("RENDER FAILED  ·  SEE THE CONSOLE", 3f);
                    return;
                }
            }
            else
            {
                // Frames are named by zero-padded index, so frame 42 becomes frame_00042.png.
                File.WriteAllBytes(Path.Combine(j.dir, string.Format("frame_{0:D5}.png", j.frame)), j.read.EncodeToPNG());
            }
            if (++j.frame >= j.frames) { FinishJob(); }
        }

        /// <summary>
        /// inFlight below zero stops at the first unfinished request, 0 waits for all of them, and
        /// n leaves up to n pending. Requests leave the queue in order, so frames reach the encoder
        /// in order; one with an error, or with no encoder to take it, is dropped without a push.
        /// </summary>
        void Drain(int inFlight)
        {
            while (_reads.Count > 0)
            {
                var req = _reads.Peek();
                if (!req.done)
                {
                    if (inFlight < 0 || _reads.Count <= inFlight) { break; }
                    req.WaitForCompletion();
                }
                _reads.Dequeue();
                if (req.hasError || _readJob == null || _readJob.enc == null) { continue; }
                NativeArray<byte> data = req.GetData<byte>();
                byte[] frame = _readJob.enc.Buffer();
                NativeArray<byte>.Copy(data, frame, Mathf.Min(data.Length, frame.Length));
                _readJob.enc.Push(frame);
            }
        }

        void HandsOff(bool on)
        {
            // Repeat calls do nothing, so the values saved at the start are never overwritten by
            // the job's own settings.
            if (on == _handsOff) { return; }
            _handsOff = on;
            if (on)
            {
                _vsync0 = QualitySettings.vSyncCount;
                _fpsCap0 = Application.targetFrameRate;
                _bgRun0 = Application.runInBackground;
                // With vsync off, no frame cap and running in the background, the render goes as
                // fast as the GPU allows and keeps going when the window loses focus.
                QualitySettings.vSyncCount = 0;
                Application.targetFrameRate = -1;
                Application.runInBackground = true;
                FullSize();
                if (_post) { _post.blurOn = _quality == 0 && _postBlur0; } // the blur stays only on the fastest pass, and only if it was on
            }
            else
            {
                QualitySettings.vSyncCount = _vsync0;
                Application.targetFrameRate = _fpsCap0;
                Application.runInBackground = _bgRun0;
                // The render scale is clamped to 0.5–1, and dynamic resolution comes back on only
                // when that scale is below full.
                float s = Mathf.Clamp(SwingRenderPath.EffectiveRenderScale, 0.5f, 1f);
                ScalableBufferManager.ResizeBuffers(s, s);
                if (_camC) { _camC.allowDynamicResolution = s < 0.999f; }
                if (_post) { _post.blurOn = false; }
            }
        }

        void FullSize()
        {
            // Dynamic resolution would run our renders at a fraction of their size.
            // Pin full scale for the job.
            foreach (var c in _redirected)
            {
                if (c != null) { c.allowDynamicResolution = false; }
            }
            if (_camC) { _camC.allowDynamicResolution = false; }
            // Buffers are resized only when either axis is below full scale.
            if (ScalableBufferManager.widthScaleFactor < 0.999f || ScalableBufferManager.heightScaleFactor < 0.999f)
            {
                ScalableBufferManager.ResizeBuffers(1f, 1f);
            }
        }

        void FinishJob()
        {
            var j = _job;
            // Waits for every pending readback so all frames reach the encoder before it is
            // finished.
            Drain(0);

            // The sound stops on the last frame — and rides with the picture once
            // ffmpeg has finished the file.
            j.wav = SwingReplay.CaptureEnd();

            _readJob = null;
            HandsOff(false);
            _job = null;
            // 0 switches off the fixed capture step, so game time runs from real frame time again.
            Time.captureDeltaTime = 0f;
            Release(j);
            if (_exporting) { _exporting = false; _closeAfter = true; SwingCompass.Say("EXPORTED  ·  FINISHING THE FILE...", SwingUI.Ink, 4f); }

            // With an encoder, the job waits in _finishing while ffmpeg completes, and Delivered
            // is not called from here.
            if (j.enc != null)
            {
                j.enc.Finish();
                _finishing = j;
                Say("FINISHING THE FILE...", 3f);
                return;
            }
            Delivered(j);
        }

        void StopJob(bool cancelled)
        {
            var j = _job;
            if (j == null) { return; }
            // A cancelled or failed render keeps no partial sound file.
            string wav = SwingReplay.CaptureEnd();
            if (wav != null) { try { File.Delete(wav); } catch { } }
            // Pending readbacks are waited on and dropped without being pushed to the encoder.
            while (_reads.Count > 0)
            {
                var r = _reads.Dequeue();
                if (!r.done) { r.WaitForCompletion(); }
            }
            _readJob = null;
            HandsOff(false);
            _job = null;
            Time.captureDeltaTime = 0f;
            Release(j);
            if (_exporting) { _exporting = false; _closeAfter = true; SwingCompass.Say(cancelled ? "EXPORT STOPPED" : "EXPORT FAILED  ·  SEE THE CONSOLE", cancelled ? SwingUI.Ink : SwingUI.DangerC, 3f); }
            if (j.enc != null)
            {
                j.enc.Kill();
                // The partial movie is deleted only when the user cancelled; after a failure it
                // stays on disk.
                if (cancelled) { try { if (File.Exists(j.path)) { File.Delete(j.path); } } catch { } }
            }
        }

        static void Release(Job j)
        {
            // GPU memory is released before each object is destroyed.
            if (j.accum != null) { j.accum.Release(); Destroy(j.accum); }
            if (j.outRt != null) { j.outRt.Release(); Destroy(j.outRt); }
            if (j.read != null) { Destroy(j.read); }
        }

        void Delivered(Job j)
        {
            // Runs in two passes: a clean encode with a sound file starts the mux and returns; on
            // the later pass mux is set, so the result is reported instead.
            if (j.enc != null && j.enc.ExitCode == 0 && j.wav != null && j.mux == null && File.Exists(j.wav))
            {
                // It finished the way it should have: the sound is laid to the picture
                // now, before the director is told the file is out — the video plays it,
                // with no second file to find.
                j.mux = SwingReplay.Mux(Encoder.Find(), j.path, j.wav);
                _finishing = j;
                Say("ADDING THE SOUND...", 3f);
                return;
            }
            if (j.mux != null && j.mux.IsCompleted && j.mux.Result != null)
            {
                // A non-null result is logged as the reason, and the sound file is left beside the
                // video.
                Debug.LogWarning("[SWING] director · the sound wasn't put in the video (" + j.mux.Result + "); it's beside it: " + j.wav);
            }
            else if (j.mux != null)
            {
                Debug.Log("[SWING] director · the sound is in the video");
            }
            if (_finishing == j) { _finishing = null; }
            // The time counts from StartJob, so it includes finishing and muxing.
            float took = Time.realtimeSinceStartup - j.started;
            // A non-zero exit is reported and returns before any saved message.
            if (j.enc != null && j.enc.ExitCode != 0)
            {
                Debug.LogWarning(string.Format("[SWING] director · ffmpeg exited {0}: {1}", j.enc.ExitCode, j.enc.Tail()));
                Say("THE FILE DIDN'T FINISH  ·  SEE THE CONSOLE", 3f);
                if (!On) { SwingCompass.Say("THE FILE DIDN'T FINISH  ·  SEE THE CONSOLE", SwingUI.DangerC, 5f); }
                return;
            }
            // The home folder is shown as ~ to shorten the path.
            string shown = j.path.Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "~");
            Say("SAVED  ·  " + shown, 8f);
            if (!On) { SwingCompass.Say("SAVED  ·  " + shown, SwingUI.GoodC, 6f); }
            Debug.Log(string.Format("[SWING] director · {0} frames in {1:0} s to {2}", j.frames, took, j.path));
            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
            {
                // On macOS, open -R reveals the saved file in the file browser; any failure is
                // ignored.
                try { Process.Start("open", "-R \"" + j.path + "\""); } catch { }
            }
        }

        /// <summary>
        /// Only sets the toast text and how many seconds it lasts.
        /// </summary>
        void Say(string s, float seconds = 3f) { _toast = s; _toastT = seconds; }
        /// <summary>
        /// Two decimals with an "S" suffix: 1.5 gives "1.50 S".
        /// </summary>
        static string Clock(float s) { return s.ToString("0.00", CultureInfo.InvariantCulture) + " S"; }

        void OnGUI()
        {
            if (!On) { return; }
            GUI.depth = -1000;
            var e = Event.current;
            float W = Screen.width, H = Screen.height, k = SwingUI.K, ph = PanelH;
            // The black backdrop and the letterboxed view above the panel are drawn only on
            // repaint.
            if (e.type == EventType.Repaint)
            {
                SwingUI.Fill(new Rect(0, 0, W, H), Color.black);
                if (_view != null)
                {
                    GUI.DrawTexture(Fit(new Rect(0, 0, W, H - ph), _view.width / (float)_view.height), _view, ScaleMode.StretchToFill, false);
                }
            }
            // While a job runs, only the progress bar is drawn and no input is handled.
            if (_job != null) { Progress(W, H, k); return; }

            // Aim: a click on the view names what the camera follows.
            if (_picking && e.type == EventType.MouseDown && e.button == 0 && _view != null)
            {
                var vr = Fit(new Rect(0, 0, W, H - ph), _view.width / (float)_view.height);
                if (vr.Contains(e.mousePosition)) { PickFollow(vr, e.mousePosition); e.Use(); }
            }
            if (_toastT > 0f)
            {
                // The toast is centred just above the panel.
                float tw = SwingUI.Width(_toast, 18f) + 60f * k;
                var tr = new Rect((W - tw) * 0.5f, H - ph - 56f * k, tw, 36f * k);
                SwingUI.Plate(tr, 0.7f);
                SwingUI.Text(tr, _toast, 18f, SwingUI.Ink, TextAnchor.MiddleCenter, false);
            }
            // With the panel hidden, only the hint for bringing it back is drawn.
            if (_hideUi)
            {
                SwingUI.Text(new Rect(W - 330f * k, H - 30f * k, 310f * k, 22f * k), "H  ·  THE PANEL", 16f, new Color(1f, 1, 1, 0.35f), TextAnchor.MiddleRight, true);
                return;
            }
            Top(W, k);
            Deck(new Rect(0, H - ph, W, ph), k);
        }

        void Progress(float W, float H, float k)
        {
            var j = _job;
            // Progress counts finished sub-frames too: frame 10 of 100 at sub 2 of 4 gives 0.105.
            float frac = (j.frame + j.sub / (float)j.subs) / j.frames;
            var bar = new Rect(40f * k, H - 60f * k, W - 80f * k, 10f * k);
            SwingUI.Plate(new Rect(0, H - 110f * k, W, 110f * k), 0.8f);
            SwingUI.Pill(bar, new Color(1, 1, 1, 0.15f));
            // The minimum width keeps the filled pill visible at zero progress.
            SwingUI.Pill(new Rect(bar.x, bar.y, Mathf.Max(bar.height, bar.width * frac), bar.height), SwingUI.HeroC);
            float elapsed = Time.realtimeSinceStartup - j.started;
            // Remaining time extrapolates from elapsed time, so 20 s at 0.25 gives 60 s left; it
            // stays hidden until 1% is done.
            float eta = frac > 0.01f ? elapsed / frac - elapsed : 0f;
            SwingUI.Text(new Rect(bar.x, bar.y - 36f * k, bar.width, 28f * k),
                string.Format("RENDERING  ·  FRAME {0} OF {1}  ·  {2}×{3}  ·  {4} FPS  ·  {5}  ·  {6}",
                    j.frame + 1, j.frames, j.w, j.h, j.fps, j.subs == 1 ? "FAST" : (j.subs <= 4 ? "SMOOTH" : "BEST"),
                    eta > 0f ? Mathf.CeilToInt(eta) + " S LEFT" : ""),
                18f, SwingUI.Ink, TextAnchor.MiddleLeft, true);
            SwingUI.Text(new Rect(bar.x, bar.yMax + 8f * k, bar.width, 20f * k), "{VIEW|ESC} STOPS IT", 16f, SwingUI.Dim, TextAnchor.MiddleRight, true);
        }
    }
}
