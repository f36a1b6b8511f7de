using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// Records where the player went, with his body, webs, camera, the clock and the weather, to a
    /// JSON take in <see cref="Folder"/>.
    ///
    /// K starts a 45-second take, L stops one early, J saves the last minute kept in a rolling window,
    /// and a take that reaches its end stops itself.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    public sealed class SwingPathRecorder : MonoBehaviour
    {
        const float Length = 45f;
        /// <summary>Whether a take is being recorded.</summary>
        public static bool Recording => _it != null && _it._recording;

        /// <summary>Seconds into the current tape.</summary>
        public static float Elapsed => Recording ? _it._clock - _it._t0 : 0f;

        /// <summary>The last take written.</summary>
        public static string LastFile { get; private set; }
        /// <summary>How long the last take written is, in seconds.</summary>
        public static float LastSeconds { get; private set; }

        /// <summary>Starts a tape now, three minutes at most.</summary>
        public static void StartClip()
        {
            if (_it != null && !_it._recording) _it.Begin(true);
        }
        /// <summary>Stops the tape, writing what there is of it.</summary>
        public static void StopClip()
        {
            if (_it != null && _it._recording) _it.Stop();
        }

        const float ClipLength = 180f;
        float _clock;

        static SwingPathRecorder _it;
        bool _clip;
        SwingWebSystem _webs;
        const int WebPts = 48;
        static Vector3[] _webBuf = new Vector3[64];

        const float PoseRate = 60f;
        SwingProceduralRig _rig;

        int _formPhaseWas;

        bool _recording;
        float _t0;
        float _lastT;
        float _dist;
        Vector3 _last;
        bool _padPrev;
        bool _writeEvents;
        SwingTimeOfDay _tod;
        SwingGunner _gunner;
        readonly List<Renderer> _drawn = new List<Renderer>(64);

        // The points of a hand's web line, in world space and at most WebPts of them.
        static Vector3[] Line(SwingWebSystem.HandState hand)
        {
            var line = hand != null ? hand.line : null;
            if (line == null || !line.enabled || line.positionCount < 2) return null;
            int count = line.positionCount;
            // The shared buffer only grows, to the next power of two, so a longer line is read
            // whole without reallocating every frame. 70 points grow it to 128.
            if (_webBuf.Length < count) _webBuf = new Vector3[Mathf.NextPowerOfTwo(count)];
            // GetPositions returns how many it copied, and that count is used from here on.
            count = line.GetPositions(_webBuf);
            int kept = Mathf.Min(count, WebPts);
            var pts = new Vector3[kept];
            for (int i = 0; i < kept; i++)
            {
                // With fewer stored points than kept ones, samples are spread evenly from first to
                // last, so both ends of the web always survive. With 100 points and 48 kept, point
                // i takes index round(i * 99 / 47): 0, 2, 4 … 99.
                var q = _webBuf[kept == count ? i : Mathf.RoundToInt((float)(i * (count - 1)) / (kept - 1))];
                // A line drawn in local space is turned into world space so every point in the
                // file shares one frame.
                pts[i] = line.useWorldSpace ? q : line.transform.TransformPoint(q);
            }
            return pts;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (FindFirstObjectByType<SwingPathRecorder>() != null) return;
            var go = new GameObject("~SwingPathRecorder");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingPathRecorder>();
        }

        void Awake()
        {
            _it = this;
            SwingDriver.Crash += OnCrash;
            useGUILayout = false;
        }

        void OnDestroy() => SwingDriver.Crash -= OnCrash;

        /// <summary>
        /// Notes a happening in the take by its kind, at the time into the take. A kind that comes
        /// again too soon after the last one of its sort is dropped.
        /// </summary>
        public static void Mark(string kind)
        {
            var r = _it;
            if (r == null || !r._recording || string.IsNullOrEmpty(kind)) return;
            float when = r._clock - r._t0;
            float gap = kind == "shot" ? 0.6f : 0.25f;
            // A repeat within the gap is dropped: a shot at 3.0 s hides another at 3.5 s but not
            // one at 3.7 s. Other kinds need 0.25 s.
            if (r._eventLast.TryGetValue(kind, out float prev) && when - prev < gap) return;
            r._eventLast[kind] = when;
            r._events.Add((when, kind));
        }

        readonly List<Transform> _bones = new List<Transform>(64);
        readonly List<string> _bonePaths = new List<string>(64);

        readonly List<Point> _samples = new List<Point>(4096);
        readonly SwingTakeForm.Recorder _form = new SwingTakeForm.Recorder();

        readonly List<Point> _rolling = new List<Point>(4096);
        float _rollLast = -1f;
        const float Rolling = 60f;

        readonly List<(float t, string kind)> _events = new List<(float t, string kind)>(64);
        readonly Dictionary<string, float> _eventLast = new Dictionary<string, float>(8);
        int _deadSeen = -1;

        void OnCrash(SwingTraffic.Car car, float impact) => Mark("crash");

        void WatchTheDead()
        {
            int dead = 0;
            var opDir = SwingOpponentDirector.Live;
            if (opDir != null && opDir.AnyShown)
                foreach (var op in opDir.Opponents)
                    if (op != null && !op.populationDisabled && !op.corpseRemoved && op.Dead && opDir.Shows(op))
                        dead++;
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs != null)
                for (int i = 0; i < civs.Count; i++)
                    if (civs[i] != null && civs[i].isDead) dead++;
            // The first count after a take begins only sets the baseline, so those already dead
            // are not marked as kills.
            if (_deadSeen >= 0 && dead > _deadSeen) Mark("kill");
            _deadSeen = dead;
        }

        /// <summary>
        /// Marks a form event when the form's phase turns to one of the marked phases.
        /// </summary>
        void WatchTheForm()
        {
            int phase = _form.Phase;
            // Only a change into phase 1, 3 or 4 is marked; staying in one adds nothing.
            if (phase != _formPhaseWas &&
                (phase == 1 || phase == 3 || phase == 4))
                Mark("form");
            _formPhaseWas = phase;
        }

        void Update()
        {
            bool startOneNow = false, stopOneEarly = false, clipThisMinute = false;
            var kb = Keyboard.current;
            if (kb != null)
            {
                startOneNow = kb.kKey.wasPressedThisFrame;
                stopOneEarly = kb.lKey.wasPressedThisFrame;
                clipThisMinute = kb.jKey.wasPressedThisFrame;
            }
            bool pad = false;
            _padPrev = pad;

            // The director moves him, and typing a take's name must not record one.
            if (SwingDirector.On) { startOneNow = stopOneEarly = clipThisMinute = false; }
            if (SwingHomeScreen.Typing) { startOneNow = stopOneEarly = clipThisMinute = false; }

            if (startOneNow && !_recording) Begin(false);
            else if (stopOneEarly && _recording) Stop();

            // Saving the last minute wants nothing more than to be asked for it, recording or
            // not. The saved take is opened only when no tape is running.
            if (clipThisMinute && !SwingHomeScreen.HudSuppressed && SaveLast() && !_recording)
                SwingDirector.OpenTake(LastFile, false);

            if (_messageT > 0f) _messageT -= Time.unscaledDeltaTime;
        }

        void LateUpdate()
        {
            // Only while the game runs and the director is not in charge.
            if (Time.timeScale > 0f && !SwingDirector.On)
                _clock += Mathf.Min(Time.unscaledDeltaTime, 0.1f);

            Roll();

            if (_recording)
            {
                Take(force: false);
                WatchTheDead();
                WatchTheForm();
            }

            // A timed tape reaching its end stops itself.
            if (_recording && _clock - _t0 >= (_clip ? ClipLength : Length)) Stop();
        }

        SwingPlayerMotor _motor;
        SwingPlayerMotor Motor =>
            _motor ? _motor : _motor = FindFirstObjectByType<SwingPlayerMotor>();

        void EnsureBody()
        {
            var live = Motor != null ? Motor.GetComponentInChildren<SwingProceduralRig>() : null;
            // Nothing is redone while the same rig is in use and its bones are already listed; a
            // missing rig with nothing listed is also left alone.
            if (live == _rig && (_bones.Count > 0 || live == null)) return;
            _rig = live;
            _webs = Motor != null ? Motor.GetComponent<SwingWebSystem>() : null;
            _bones.Clear();
            _bonePaths.Clear();
            if (_rig != null)
            {
                foreach (var t in _rig.GetComponentsInChildren<Transform>(true))
                {
                    if (t == _rig.transform) continue;
                    // Mesh-bearing children are skipped as parts rather than bones, except the
                    // head, which is always kept.
                    if (t.GetComponent<MeshFilter>() != null && t != _rig.BoneHead) continue;
                    _bones.Add(t);
                    _bonePaths.Add(PathOf(t, _rig.transform));
                }
            }
            // A new body means new bones, and old rolling samples would carry poses that no longer
            // match the bone list, so the window starts again.
            _rolling.Clear();
        }

        void Roll()
        {
            // Nothing is kept while the director has him or the HUD is hidden.
            if (Motor == null || SwingDirector.On || SwingHomeScreen.HudSuppressed) return;
            // Samples come at most every 15 ms, about sixty a second.
            if (_clock - _rollLast < 0.015f) return;
            EnsureBody();
            _rollLast = _clock;
            _rolling.Add(Make(_clock));
            // Five seconds more than the minute are kept, so a save always finds a full minute
            // even when samples sit just either side of the edge.
            float keep = _clock - Rolling - 5f;
            int cut = 0;
            while (cut < _rolling.Count && _rolling[cut].t < keep) cut++;
            if (cut > 0) _rolling.RemoveRange(0, cut);
        }

        /// <summary>
        /// SAVE <c>LAST</c> MINUTE — what the window has of the last minute, so a take can be
        /// kept after the moment has passed instead of arranging to start one early.
        /// </summary>
        bool SaveLast()
        {
            if (_rolling.Count < 2)
            {
                Say("nothing to save yet");
                return false;
            }
            float window = _clock - Rolling;
            var take = new List<Point>(_rolling.Count);
            float first = -1f, dist = 0f;
            Vector3 last = default;
            foreach (var p in _rolling)
            {
                // Only the last minute goes into the file; the five spare seconds stay behind.
                if (p.t < window) continue;
                var q = p;
                // The first kept position is where distance starts, so the first step adds
                // nothing.
                if (first < 0f) { first = q.t; last = q.p; }
                // With the first kept sample at 123.4 s of the clock, it becomes 0 and one at
                // 150.4 s becomes 27.
                q.t -= first;                       // every clip starts at nought
                dist += (q.p - last).magnitude;     // from the body, not the body's camera
                last = q.p;
                take.Add(q);
            }
            // The take's length is the last sample's time once shifted to start at nought.
            Write(take, dist, $"saved the last {(take.Count>0?take[take.Count-1].t:0f):0} s");
            HoldWorld(take);
            SaveWorld(take);
            return true;
        }

        Point Make(float t)
        {
            var m = Motor;
            bool hides = SwingApexGiant.HidesHim;
            var pose = new Point {
                t = t, p = m.transform.position, v = m.Velocity, grounded = m.Grounded,
                rp = _rig ? _rig.transform.position : m.transform.position,
                rr = _rig ? _rig.transform.rotation : m.transform.rotation,
                pose = null,
                wl = _webs ? Line(_webs.leftHand) : null,
                wr = _webs ? Line(_webs.rightHand) : null,
            };
            // No bones are kept while the giant hides him.
            if (_rig != null && _bones.Count > 0 && !hides)
            {
                var local = new float[_bones.Count * 7];
                for (int i = 0; i < _bones.Count; i++)
                {
                    var b = _bones[i];
                    // A destroyed bone keeps its slot as zeros, so later bones stay at their
                    // index.
                    if (b == null) continue;
                    var lp = b.localPosition; var lr = b.localRotation;
                    // Each bone takes seven floats: local position x, y, z, then rotation x, y, z,
                    // w. Bone 3 starts at index 21.
                    int k = i * 7;
                    local[k] = lp.x; local[k + 1] = lp.y; local[k + 2] = lp.z;
                    local[k + 3] = lr.x; local[k + 4] = lr.y; local[k + 5] = lr.z; local[k + 6] = lr.w;
                }
                pose.pose = local;
            }
            var cam = Camera.main;
            if (cam != null)
            {
                pose.cam = true;
                pose.cp = cam.transform.position;
                pose.cr = cam.transform.rotation;
                pose.cf = cam.fieldOfView;
            }
            // Where the day stood. Found once, then asked for.
            if (_tod == null) _tod = FindFirstObjectByType<SwingTimeOfDay>();
            // The game's own clock rather than the sun's angle.
            pose.tod = _tod != null ? _tod.ShownHour : -1f;
            // The time scale and the game time, so a replay can find the world's moment.
            pose.ts = Time.timeScale;
            pose.gt = Time.time;
            pose.we = Array.IndexOf(SwingWeather.Names, SwingWeather.Now);
            if (_rig != null)
            {
                _rig.GetComponentsInChildren(false, _drawn);
                bool anyOn = false;
                for (int i = 0; i < _drawn.Count && !anyOn; i++)
                    anyOn = _drawn[i] != null && _drawn[i].enabled;
                // A body with no renderer switched on is hidden, as is one the giant hides.
                pose.hid = (_drawn.Count > 0 && !anyOn) | hides;
                if (_gunner == null) _gunner = m.GetComponent<SwingGunner>();
                if (_gunner != null && !pose.hid)
                    pose.gn = _gunner.TakeGuns(_rig.transform);
            }
            pose.form = _form.Now(_rig != null ? _rig.transform.position : m.transform.position);
            return pose;
        }

        void Begin(bool clip)
        {
            if (Motor == null) { Say("no player to record"); return; }
            // Everything kept per take is cleared before the first forced sample, so nothing from
            // the last take leaks in.
            _samples.Clear();
            _events.Clear();
            _eventLast.Clear();
            _deadSeen = -1;
            _recording = true;
            _clip = clip;
            EnsureBody();
            _t0 = _clock;
            _lastT = -1f;
            _dist = 0f;
            _last = Motor.transform.position;
            _worldFile = null;
            // The traffic is taped before the first sample is taken.
            SwingReplay.StartTaping();
            // The first sample is forced so a take always starts at time zero with the starting
            // position.
            Take(force: true);
            // The phase is read after the first sample, so a form already showing is not marked as
            // an event.
            _formPhaseWas = _form.Phase;
            Say(clip ? "recording · stop it in Settings · GAME · record (three minutes at most)"
                     : "recording 45 s — L to stop early · J any time saves the last minute and replays it");
            Debug.Log($"[SWING] path recorder · recording from {Fmt(_last)}");
        }

        void Take(bool force)
        {
            var m = Motor;
            if (m == null) return;
            var p = m.transform.position;
            float t = _clock - _t0;
            float d = (p - _last).magnitude;
            // Distance is added only when a sample is kept, always from the last kept position.
            if (!force && t - _lastT < 0.015f) return; // about sixty a second
            _dist += d;
            _samples.Add(Make(t));
            _last = p;
            _lastT = t;
        }

        void Stop()
        {
            // A final sample is forced so the take ends at the moment it was stopped.
            Take(force: true);
            _recording = false;
            // Events are written only by a stopped take; a saved last minute has its times on a
            // different clock and leaves them out.
            _writeEvents = true;
            Write(_samples, _dist, _clip ? "saved · it's in CAMERA" : "saved");
            _writeEvents = false;
            _clip = false;
            SwingReplay.StopTaping();
            // The take's world is held for replays in this scene.
            HoldWorld(_samples);
            SaveWorld(_samples);
        }

        /// <summary>
        /// Saves the take's timeline against game time beside the last file written, for replays.
        /// </summary>
        void SaveWorld(List<Point> take)
        {
            if (take == null || take.Count < 2 || string.IsNullOrEmpty(LastFile)) return;
            var ts = new float[take.Count];
            var gt = new float[take.Count];
            for (int i = 0; i < take.Count; i++) { ts[i] = take[i].t; gt[i] = take[i].gt; }
            SwingReplay.SaveWorld(SwingReplay.WorldFileOf(LastFile), ts, gt);
        }

        // The kept take's own timeline, held so a replay in this scene can find the world's time.
        float[] _wT, _wG;
        string _worldFile;

        void HoldWorld(List<Point> take)
        {
            int n = take.Count;
            // Without a ready replay, nothing is held and any world held before is dropped.
            if (n == 0 || !SwingReplay.Ready) { _worldFile = null; return; }
            _wT = new float[n];
            _wG = new float[n];
            for (int i = 0; i < n; i++) { _wT[i] = take[i].t; _wG[i] = take[i].gt; }
            _worldFile = LastFile;
        }

        /// <summary>Whether <paramref name="file"/> is the take whose world is still held here.</summary>
        public static bool HasWorld(string file)
        {
            var r = _it;
            return r != null && r._worldFile != null && r._wT != null && r._wG != null && r._wG.Length > 0
                && !string.IsNullOrEmpty(file)
                && string.Equals(System.IO.Path.GetFileName(file), System.IO.Path.GetFileName(r._worldFile), StringComparison.OrdinalIgnoreCase)
                // Still the scene this world was taped in.
                && SwingReplay.From <= r._wG[0] + 0.5f;
        }

        /// <summary>The game time <paramref name="t"/> seconds into the take was taped at.</summary>
        public static bool WorldTime(string file, float t, out float gameT)
        {
            gameT = 0f;
            if (!HasWorld(file)) return false;
            var ts = _it._wT; var gtArr = _it._wG;
            int n = ts.Length;
            // Times before the first sample or after the last are held to the ends rather than run
            // on past them.
            if (t <= ts[0]) { gameT = gtArr[0]; return true; }
            if (t >= ts[n - 1]) { gameT = gtArr[n - 1]; return true; }
            int lo = 0, hi = n - 1;
            // The search keeps ts[lo] ≤ t < ts[hi] until the two are next to each other.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (ts[mid] <= t) lo = mid; else hi = mid;
            }
            // Two samples at the same time give the earlier one's game time rather than a division
            // by zero.
            float span = ts[hi] > ts[lo] ? (t - ts[lo]) / (ts[hi] - ts[lo]) : 0f;
            // Halfway between samples taped at game times 10 and 10.2 gives 10.1.
            gameT = Mathf.Lerp(gtArr[lo], gtArr[hi], span);
            return true;
        }

        /// <summary>Where recordings of gameplay are kept.</summary>
        public static string Folder => Path.Combine(Application.persistentDataPath, "Recorded");

        /// <summary>
        /// Moves takes from the old folder inside the game's data over to <see cref="Folder"/>.
        /// Only what is missing here is moved; what exists here too is left where it was.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void BringOldTakes()
        {
            var data = Path.Combine(Application.dataPath, "SWING");
            var missions = Path.Combine(data, "Missions");
            var old = Path.Combine(missions, "Recorded");
            try
            {
                if (!Directory.Exists(old)) return;
                foreach (var file in Directory.GetFiles(old, "*", SearchOption.AllDirectories))
                {
                    // The path below the old folder is kept, so subfolders such as Cameras come
                    // across as they were.
                    var rest = file.Substring(old.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    var dest = Path.Combine(Folder, rest);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // A file already at the destination is left in the old folder, so nothing is
                    // overwritten.
                    if (!File.Exists(dest)) File.Move(file, dest);
                }
                // Only folders with nothing left in them are removed.
                foreach (var d in new[] { Path.Combine(old, "Cameras"), old, missions, data })
                    if (Directory.Exists(d) && Directory.GetFileSystemEntries(d).Length == 0) Directory.Delete(d);
            }
            catch (System.Exception ex) { Debug.LogWarning($"[SWING] recorder · could not bring the old takes across: {ex.Message}"); }
        }

        // Writes a take as JSON into Folder and remembers it as the last file.
        void Write(List<Point> _samples, float _dist, string what)
        {
            string folder = Folder;
            Directory.CreateDirectory(folder);
            // Names are made to the second, so two takes written in the same second share one name
            // and the later overwrites the earlier.
            string file = "path_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json";
            string path = Path.Combine(folder, file);
            var b = new System.Text.StringBuilder(_samples.Count * 96);
            b.Append("{\n  \"recorded\": \"").Append(DateTime.Now.ToString("s")).Append("\",\n");
            b.Append("  \"units\": \"metres, Unity world\",\n");
            b.Append("  \"guns\": 1,\n");
            b.Append("  \"seconds\": ").Append(F(_samples.Count > 0 ? _samples[_samples.Count - 1].t : 0)).Append(",\n");
            b.Append("  \"distance\": ").Append(F(_dist)).Append(",\n");
            // A first sample with weather index zero or less falls back to the weather now.
            b.Append("  \"weather\": ").Append(_samples.Count > 0 && _samples[0].we > 0
                ? _samples[0].we : Array.IndexOf(SwingWeather.Names, SwingWeather.Now)).Append(",\n");
            // His look is kept with the take itself, not with the character that happened
            // to be in use when it was played back.
            try
            {
                var look = SwingCharacterSkin.PlayerLook ?? SwingCharacterSkin.Load();
                if (look != null)
                    b.Append("  \"look\": \"")
                     .Append(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonUtility.ToJson(look)))).Append("\",\n");
            }
            catch (Exception e) { Debug.LogWarning($"[SWING] path recorder · his look not kept: {e.Message}"); }
            b.Append("  \"bones\": [");
            for (int i = 0; i < _bonePaths.Count; i++) { if (i > 0) b.Append(','); b.Append('"').Append(_bonePaths[i]).Append('"'); }
            b.Append("],\n");

            // The form layouts, once, ahead of the frames that point at them.
            bool anywhere = false;
            for (int i = 0; i < _samples.Count && !anywhere; i++) anywhere = _samples[i].form.Has;
            // Layouts are written only when some frame has a form to point at.
            if (anywhere) SwingTakeForm.WriteLayouts(b, _form.layouts);
            // Happenings, kept beside the frames rather than inside them.
            if (_writeEvents && _events.Count > 0)
            {
                b.Append("  \"events\": [");
                for (int i = 0; i < _events.Count; i++) { if (i > 0) b.Append(','); b.Append("{\"t\":").Append(F(_events[i].t)).Append(",\"k\":\"").Append(_events[i].kind).Append("\"}"); }
                b.Append("],\n");
            }
            b.Append("  \"points\": [\n");
            for (int i = 0; i < _samples.Count; i++)
            {
                var s = _samples[i];
                b.Append("    {\"t\":").Append(F(s.t)).Append(",\"p\":[").Append(F(s.p.x)).Append(',').Append(F(s.p.y)).Append(',').Append(F(s.p.z))
                 .Append("],\"v\":[").Append(F(s.v.x)).Append(',').Append(F(s.v.y)).Append(',').Append(F(s.v.z))
                 .Append("],\"g\":").Append(s.grounded ? "true" : "false")
                 .Append(",\"rp\":[").Append(F(s.rp.x)).Append(',').Append(F(s.rp.y)).Append(',').Append(F(s.rp.z))
                 .Append("],\"rr\":[").Append(F4(s.rr.x)).Append(',').Append(F4(s.rr.y)).Append(',').Append(F4(s.rr.z)).Append(',').Append(F4(s.rr.w)).Append(']');
                if (s.wl != null) { b.Append(",\"wl\":["); for (int j = 0; j < s.wl.Length; j++) { if (j > 0) b.Append(','); b.Append(V(s.wl[j])); } b.Append(']'); }
                if (s.wr != null) { b.Append(",\"wr\":["); for (int j = 0; j < s.wr.Length; j++) { if (j > 0) b.Append(','); b.Append(V(s.wr[j])); } b.Append(']'); }
                // Weather is written only where it changes, and only for indices above zero.
                if (s.we > 0) { if (i == 0 || _samples[i - 1].we != s.we) b.Append(",\"we\":[").Append(s.we).Append(']'); }
                if (s.cam) b.Append(",\"cp\":[").Append(V(s.cp)).Append("],\"cr\":[").Append(F4(s.cr.x)).Append(',').Append(F4(s.cr.y)).Append(',').Append(F4(s.cr.z)).Append(',').Append(F4(s.cr.w)).Append("],\"cf\":[").Append(F(s.cf)).Append(']');
                if (s.tod >= 0f) b.Append(",\"d\":[").Append(F4(s.tod)).Append(']');
                // A body taped while it was hidden.
                if (s.hid) b.Append(",\"h\":[1]");
                // Time scale is written only when it differs from one, and only on frames with a
                // camera.
                if (s.cam && Mathf.Abs(s.ts - 1f) > 0.001f) b.Append(",\"s\":[").Append(F4(s.ts)).Append(']');
                if (s.gn != null)
                {
                    b.Append(",\"gn\":[");
                    for (int j = 0; j < s.gn.Length; j++) { if (j > 0) b.Append(','); b.Append(F4(s.gn[j])); }
                    b.Append(']');
                }
                if (s.pose != null)
                {
                    b.Append(",\"q\":[");
                    for (int j = 0; j < s.pose.Length; j++) { if (j > 0) b.Append(','); b.Append(F4(s.pose[j])); }
                    b.Append(']');
                }
                SwingTakeForm.WriteSample(b, in s.form);
                b.Append('}').Append(i < _samples.Count - 1 ? ",\n" : "\n");
            }
            b.Append("  ]\n}\n");
            File.WriteAllText(path, b.ToString());
            LastFile = path;
            LastSeconds = _samples.Count > 0 ? _samples[_samples.Count - 1].t : 0f;
            Say($"{what} · {_samples.Count} points · {_dist:0} m · {file}");
            Debug.Log($"[SWING] path recorder · saved {_samples.Count} points, " +
                      $"{_dist:0} m over {(_samples.Count>0?_samples[_samples.Count-1].t:0):0.0} s to {path}");
        }

        // --- small things

        string _message;
        float _messageT;

        void Say(string s) { _message = s; _messageT = 4f; }

        /// <summary>
        /// Numbers use the invariant culture so every locale writes a point, not a comma, as JSON
        /// needs.
        /// </summary>
        static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        static string F4(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);
        static string V(Vector3 v) => F(v.x) + "," + F(v.y) + "," + F(v.z);

        static string PathOf(Transform t, Transform root)
        {
            // The path below the root, so bones of the same name are told apart in the file.
            var sb = new StringBuilder(t.name);
            for (var p = t.parent; p != null && p != root; p = p.parent) sb.Insert(0, p.name + "/");
            return sb.ToString();
        }
        static string Fmt(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";

        static readonly int RecTag = SwingHud.Id("path.recorder");
        GUIStyle _style;
        void OnGUI()
        {
            // Nothing is drawn when there is neither a take running nor a message left to show.
            if (!_recording && _messageT <= 0f) return;
            if (_style == null)
                _style = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperCenter };
            string text;
            float sway = SwingHud.TopCentreBottom;
            if (_recording)
            {
                // The dot shows for 0.6 s of each second.
                bool blink = Time.unscaledTime % 1f < 0.6f;
                int shown = Mathf.FloorToInt(_clock - _t0);
                // A clip counts up in minutes and seconds; a key take counts down from 45 with the
                // distance so far.
                text = _clip
                    ? (blink ? "● " : "  ") + $"REC  {shown/60}:{shown%60:00}"
                    : (blink ? "● " : "  ") + $"REC  {Mathf.Max(0f, Length-(_clock-_t0)):0.0} s left  ·  {_dist:0} m";
                _style.normal.textColor = new Color(1f, 0.25f, 0.25f);
            }
            else
            {
                text = _message;
                _style.normal.textColor = Color.white;
            }
            // Kept clear of what else stands at the top of the screen.
            var at = new Rect(0, 18 + sway, Screen.width, 40);
            // The space the text needs, measured from the strings themselves.
            float cardW = _style.CalcSize(new GUIContent(text)).x + 8f;
            if (_recording && _messageT > 0f)
            {
                var smallStyle = new GUIStyle(_style) { fontSize = 16 };
                cardW = Mathf.Max(cardW, smallStyle.CalcSize(new GUIContent(_message)).x + 8f);
            }
            var block = new Rect(Screen.width * 0.5f - cardW * 0.5f, at.y, cardW, _recording && _messageT > 0f ? 64f : 34f);
            // The HUD may move the block away from others at the top, and the text follows it by
            // the same amount.
            sway += SwingHud.Block(block, RecTag).y - block.y;
            at.y = 18 + sway;
            // A dark copy two pixels down and right is drawn first, as a shadow behind the text.
            var shadow = new Rect(at.x + 2, at.y + 2, at.width, at.height);
            var was = _style.normal.textColor;
            _style.normal.textColor = new Color(0, 0, 0, 0.8f);
            GUI.Label(shadow, text, _style);
            _style.normal.textColor = was;
            GUI.Label(at, text, _style);
            if (_recording && _messageT > 0f)
            {
                var status = new Rect(0, 52 + sway, Screen.width, 30);
                var smallStyle = new GUIStyle(_style) { fontSize = 16, normal = { textColor = Color.white } };
                GUI.Label(status, _message, smallStyle);
            }
            SwingHud.EndBlock();
        }

        struct Point
        {
            public float t;
            public Vector3 p;
            public Vector3 v;
            public bool grounded;
            public Vector3 rp;
            public Quaternion rr;
            public float[] pose;
            public Vector3[] wl;
            public Vector3[] wr;
            public bool cam;
            public Vector3 cp;
            public Quaternion cr;
            public float cf;
            public float tod;
            public float ts;
            public float gt;
            public bool hid;
            public int we;
            public float[] gn;
            public SwingTakeForm.Sample form;
        }
    }
}
