using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingDirector : MonoBehaviour
    {
        static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static float[] Nums(string s) { string[] p = s.Split(','); float[] r = new float[p.Length]; for (int i = 0; i < p.Length; i++) r[i] = p[i].Length > 0 ? Num(p[i]) : 0f; return r; }

        /// <summary>
        /// Sway the camera gives a handheld take: two layered lines of noise
        /// a few degrees out, for the human, and a steadier and faster pair of
        /// layers, plus a small dutch roll, for when he is on a rope. Layered
        /// sines would read as a wobble; these read as somebody's hand.
        /// </summary>
        Quaternion Shake(float t, out Vector3 nudge)
        {
            float N(float s, float k) => (Mathf.PerlinNoise(s, k) - 0.5f) * 2f;
            nudge = Vector3.zero;
            // Level 0 and the follow camera get no sway. Level 1 is the gentler handheld; any
            // other level gets the stronger settings.
            if (_shake == 0 || _cam == Cam.Follow) return Quaternion.identity;
            float a = _shake == 1 ? 0.45f : 1.3f;
            float b = _shake == 1 ? 0.55f : 1.6f;
            float pitch = (N(t * b, 0.3f) + 0.4f * N(t * b * 2.7f, 5.1f)) * a;
            float yaw = (N(t * b, 9.7f) + 0.4f * N(t * b * 2.3f, 13.3f)) * a;
            float roll = N(t * b * 0.7f, 21.1f) * a * 0.5f;
            if (_shake == 2)
            {
                // the small rope bob, which is position and not only rotation
                nudge = new Vector3(N(t * b * 1.3f, 31.0f), N(t * b * 1.3f, 37.0f), 0f) * 0.035f;
            }
            return Quaternion.Euler(yaw, pitch, roll);
        }

        void JumpMarker(int dir)
        {
            float best = dir > 0 ? float.MaxValue : float.MinValue;
            string what = null;
            void Try(float t, string k)
            {
                if (t < _t0 || t > _t1) return;
                // Markers within 0.02 s of the playhead don't count, so repeated jumps move past
                // the current marker instead of landing on it again.
                bool ahead = dir > 0 ? (t > _t + 0.02f && t < best) : (t < _t - 0.02f && t > best);
                if (!ahead) return;
                best = t; what = k;
            }
            if (_src == Src.Take && _take != null)
                foreach (var (t, k) in _take.events) Try(t, k);
            for (int i = 0; i < _keys.Count; i++) Try(_keys[i].t, "key " + (i + 1));
            Try(_in, "in");
            Try(_out, "out");
            if (what == null) { Say(dir > 0 ? "NOTHING AFTER THIS" : "NOTHING BEFORE THIS", 3f); return; }
            // Pausing and snapping stop the camera from easing over to the new time.
            _paused = true; _t = best; _snap = true;
            Say(what.ToUpperInvariant() + "  ·  " + Clock(_t - _t0), 3f);
        }

        void SetCam(Cam c)
        {
            if (c == Cam.Keys && _keys.Count == 0) Say("NO KEYS YET  ·  FLY TO A VIEW AND PRESS {B|K}", 3f);
            if (c == Cam.Orbit && _cam != Cam.Orbit)
            {
                // The camera stays where it is and its aim at the lifted
                // anchor becomes the orbit
                Subject(_t, 0f, out var anchor, out _);
                // The aim is taken at the lifted anchor, the same point the orbit circles, so
                // entering orbit does not jerk the view.
                var dir = anchor + Vector3.up * (_lift * AnchorFit(_t)) - _camPos;
                // Distance is clamped to 1.5–60. The angles are only read when the direction isn't
                // nearly zero, since LookRotation of zero is undefined.
                _orbit = Mathf.Clamp(dir.magnitude, 1.5f, 60f);
                if (dir.sqrMagnitude > 1e-4f)
                {
                    var e = Quaternion.LookRotation(dir).eulerAngles;
                    _oYaw = e.y;
                    // eulerAngles gives pitch as 0–360; folding it to ±180 keeps looking up
                    // negative.
                    _oPitch = e.x > 180f ? e.x - 360f : e.x;
                }
            }
            else if (c == Cam.Orbit && (Mathf.Abs(_lift) > 1e-3f || _frame.sqrMagnitude > 1e-6f))
            {
                // Already orbiting: the lifted and framed anchor eases home.
                _liftHome = _frameHome = true; _liftVel = 0f;
                Say("ANCHOR HOME  ·  CENTRED", 2f);
            }
            _cam = c;
            _camVel = Vector3.zero;
        }

        void Scan()
        {
            _files.Clear();
            if (Directory.Exists(Folder))
                _files.AddRange(Directory.GetFiles(Folder, "path_*.json"));
            // Descending ordinal order of the full path. For the dated file names this puts the
            // newest take first.
            _files.Sort((a, b) => string.CompareOrdinal(b, a));
        }

        void Load(int i)
        {
            if (i < 0 || i >= _files.Count) return;
            _pick = i;
            _dropOpen = false;
            var take = new Take { file = _files[i], label = Label(_files[i]) };
            string json = File.ReadAllText(_files[i]);
            // Which skeleton belongs to these coordinates. Old takes have none.
            var bones = Regex.Match(json, @"""bones"":\s*\[([^\]]*)\]");
            // An empty or blank bones array leaves take.bones as it was, so the take plays as a
            // path only.
            if (bones.Success && bones.Groups[1].Value.Trim().Length > 0)
                take.bones = bones.Groups[1].Value.Replace("\"", "").Split(',');
            // His weather and his guns. A take without these keys reads as the
            // day it was made: no changes, no guns.
            var wm = Regex.Match(json, @"""weather"":\s*(\d+)");
            if (wm.Success) take.weather = int.Parse(wm.Groups[1].Value);
            // A plain substring test for the exact spacing "guns": 1. Any other spacing reads as
            // no guns.
            take.guns = json.IndexOf("\"guns\": 1", StringComparison.Ordinal) >= 0;
            // his marks, each a time and a kind
            var em = Regex.Match(json, @"""events"":\s*\[(.*?)\]");
            if (em.Success)
                foreach (Match e in Regex.Matches(em.Groups[1].Value, @"\{""t"":([-0-9.eE]+),""k"":""(\w+)""\}"))
                    take.events.Add((Num(e.Groups[1].Value), e.Groups[2].Value));
            // The frames start at the points array; everything before it is
            // the header.
            int pi = json.IndexOf("\"points\"", StringComparison.Ordinal);
            string body = pi >= 0 ? json.Substring(pi) : json;
            // His forms' layouts, from the header. A take with none reads
            // exactly as it always has.
            take.forms = SwingTakeForm.ReadLayouts(json);
            foreach (Match fm in PointRx.Matches(body))
            {
                var f = new Frame { t = Num(fm.Groups[1].Value) };
                float[] fmv = null, fm2 = null, fmsz = null;
                foreach (Match m in ArrRx.Matches(fm.Groups[2].Value))
                {
                    float[] v = Nums(m.Groups[2].Value);
                    switch (m.Groups[1].Value)
                    {
                        case "p": f.p = new Vector3(v[0], v[1], v[2]); break;
                        case "rp": f.rp = new Vector3(v[0], v[1], v[2]); f.hasRig = true; break;
                        case "rr": f.rr = new Quaternion(v[0], v[1], v[2], v[3]); break;
                        case "q": f.q = v; break;
                        case "wl": f.wl = v; break;
                        case "wr": f.wr = v; break;
                        case "cp": f.cp = new Vector3(v[0], v[1], v[2]); f.hasCam = true; break;
                        case "cr": f.cr = new Quaternion(v[0], v[1], v[2], v[3]); break;
                        case "cf": f.cf = v[0]; break;
                        case "d": f.tod = v[0]; break;
                        case "s": f.ts = v[0]; break;
                        case "h": f.hid = true; break;
                        case "gn": f.gn = v; break;
                        case "we": f.we = v.Length > 0 ? (int)v[0] : -1; break;
                        case "fm": fmv = v; break;
                        case "fa": fm2 = v; break;
                        case "fs": fmsz = v; break;
                    }
                }
                // His form for this sample, rebuilt from the slices it was
                // recorded with. Absent for a take with none, which leaves
                // the field null.
                if (fmv != null)
                    f.form = SwingTakeForm.ReadSample(fmv, fm2, fmsz,
                        fm.Groups[2].Value, take.forms.Count);
                // Without a rig sample the rig sits on the path point, so the rig fields are
                // always usable.
                if (!f.hasRig) { f.rp = f.p; f.rr = Quaternion.identity; }
                take.frames.Add(f);
            }
            take.frames.Sort((x, y) => x.t.CompareTo(y.t));
            // A frame without a weather mark of its own carries the last one,
            // starting from the take's.
            {
                int cur = take.weather;
                // Only a mark of 1 or more counts as set. Every other frame is overwritten with
                // the carried value, so after this every frame holds a value and the per-frame
                // check in PoseTake never sees an unset one.
                foreach (Frame f in take.frames) { if (f.we >= 1) cur = f.we; else f.we = cur; }
            }
            // His look from the take's header, taken as is. Old takes, and
            // takes whose look could not be read, carry none, and put nothing
            // on him.
            var lm = Regex.Match(json, @"""look"":\s*""([A-Za-z0-9+/=]+)""");
            if (lm.Success) take.look = lm.Groups[1].Value;
            // A frame with no facing of its own (older takes, and any while
            // he stood still) gets one from its neighbours
            for (int j = 0; j < take.frames.Count; j++)
            {
                if (take.frames[j].q == null && !take.frames[j].hasRig)
                {
                    // Facing is taken across up to two frames each side, flattened to the ground,
                    // so a small vertical bob does not tip it. At the ends the window shrinks to
                    // the frames that exist.
                    Vector3 d = take.frames[Mathf.Min(j + 2, take.frames.Count - 1)].p - take.frames[Mathf.Max(0, j - 2)].p;
                    d.y = 0f;
                    // A stationary stretch keeps the previous frame's facing. The first frame of a
                    // still start faces identity.
                    take.frames[j].rr = d.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(d) : (j > 0 ? take.frames[j - 1].rr : Quaternion.identity);
                }
            }
            _take = take;
            // The whole take, from its first frame to its last.
            _t0 = 0f; _t1 = take.frames.Count > 0 ? take.frames[take.frames.Count - 1].t : 0f;
            _t = 0f; _in = _t0; _out = _t1;
            _paused = false; _speed = 7; _tripodSet = false; _snap = true;
            OrbitHome();
            _boneMap.Clear();
            // Lookups follow the order of take.bones, so index i matches joint i in each frame's
            // q. A bone that can't be found adds null, which PoseTake skips.
            if (_rig != null) foreach (string n in take.bones) _boneMap.Add(_rig.transform.Find(n));
            Vector3 p0 = take.frames.Count > 0 ? take.frames[0].p : Vector3.zero;
            Vector3 facing = take.frames.Count > 0 ? take.frames[0].rr * Vector3.forward : Vector3.forward;
            _formPlay.Load(take.forms, p0, Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg);
            // a take that wore forms tells the replay to leave them to us
            SwingReplay.LeaveForms = take.forms.Count > 0;
            LoadKeys();
            // His own view for the take if he left one, otherwise the view he
            // had.
            _cam = TakeCam ? Cam.Follow : (_cam == Cam.Follow ? Cam.Keys : _cam);
            TakeWeather(take.weather);
            _weShown = take.weather;
            DressAsTaken(take);
            Debug.Log(string.Format("[SWING] director · {0}: {1} frames, {2:0.0} s, {3}, {4} camera keys{5}{6}", take.label, take.frames.Count, _t1, take.bones.Length == 0 ? "path only" : take.bones.Length + " joints", _keys.Count, TakeCam ? ", his view" : "", take.forms.Count > 0 ? ", his forms " + string.Join(" ", take.forms.ConvertAll(l => l.form)) : ""));
        }

        // Dressing for the take: his look as he recorded it, from the take's
        // own header, and never on replays of an older version that did not
        // carry one.
        void DressAsTaken(Take take)
        {
            // The same look is not put on twice. Only the first change saves the player's own
            // look, so undressing always returns to what he wore before any take.
            if (_rig == null || string.IsNullOrEmpty(take.look) || take.look == _lookShown) return;
            try
            {
                var look = JsonUtility.FromJson<SwingCharacterSkinData>(Encoding.UTF8.GetString(Convert.FromBase64String(take.look)));
                if (look == null) return;
                if (!_lookChanged) _lookBefore = SwingCharacterSkin.PlayerLook ?? SwingCharacterSkin.Load();
                SwingCharacterSkin.Apply(_rig, look);
                _lookShown = take.look;
                _lookChanged = true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SWING] director · the take's look couldn't be put on him: " + e.Message);
            }
        }

        void Undress()
        {
            if (!_lookChanged) return;
            _lookChanged = false;
            _lookShown = null;
            // With nothing saved, the stored look is loaded again.
            if (_rig != null) SwingCharacterSkin.Apply(_rig, _lookBefore ?? SwingCharacterSkin.Load());
            _lookBefore = null;
        }

        static string Label(string file)
        {
            string n = Path.GetFileNameWithoutExtension(file);
            var m = Regex.Match(n, @"path_(\d{4})(\d{2})(\d{2})_(\d{2})(\d{2})(\d{2})");
            return m.Success ? m.Groups[2].Value + "/" + m.Groups[3].Value + "  " + m.Groups[4].Value + ":" + m.Groups[5].Value + ":" + m.Groups[6].Value : n;
        }

        void DeleteTake()
        {
            if (_take == null) return;
            string file = _take.file, label = _take.label;
            string cam = Path.Combine(Folder, "Cameras", Path.GetFileName(file));
            // The take's camera keys are only trashed once the take itself has gone, so a failed
            // delete leaves both in place.
            if (!Trash(file)) { Say("COULD NOT DELETE THAT TAKE", 3f); return; }
            if (File.Exists(cam)) Trash(cam);
            int i = _pick;
            _take = null;
            _pick = -1;
            Scan();
            // The next take is the one that slid into the same slot, or the last one if the
            // deleted take was at the end.
            if (_files.Count > 0) Load(Mathf.Clamp(i, 0, _files.Count - 1));
            Say("TAKE " + label + (Application.platform == RuntimePlatform.WindowsPlayer ? " IS IN THE RECYCLE BIN" : " IS IN THE TRASH"), 3f);
        }
        static bool Trash(string path)
        {
            try
            {
                if (Application.platform == RuntimePlatform.WindowsPlayer) { RecycleBin(path); if (File.Exists(path + ".meta")) RecycleBin(path + ".meta"); return true; }
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".Trash");
                string dest = Path.Combine(dir, Path.GetFileName(path));
                // A name clash in the trash gets the clock time added, so an earlier trashed file
                // is not replaced.
                if (File.Exists(dest)) dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(path) + " " + DateTime.Now.ToString("HHmmss") + Path.GetExtension(path));
                File.Move(path, dest);
                if (File.Exists(path + ".meta")) File.Move(path + ".meta", dest + ".meta");
                return true;
            }
            catch (Exception e) { Debug.LogWarning("[SWING] director · could not put " + path + " in the Trash: " + e.Message); return false; }
        }

        static void RecycleBin(string path)
        {
            // SHFileOperation takes a list of paths ended by a double null. The string's own
            // terminator plus the added one make that.
            IntPtr from = Marshal.StringToHGlobalUni(Path.GetFullPath(path).Replace('/', '\\') + "\0");
            try
            {
                var op = new SHFILEOPSTRUCTW { wFunc = 3 /*FO_DELETE*/, pFrom = from, fFlags = 0x0454 /*FOF_ALLOWUNDO | NOCONFIRMATION | SILENT | NOERRORUI*/ };
                int r = SHFileOperationW(ref op);
                // Aborted counts as failure too, so Trash reports false and the take stays listed.
                if (r != 0 || op.fAnyOperationsAborted != 0) throw new IOException("the shell refused it, code 0x" + r.ToString("X"));
            }
            finally { Marshal.FreeHGlobal(from); }
        }

        void World()
        {
            string take = _take != null ? _take.file : null;
            // Changing takes resets the failed flag and stops the old world before anything else.
            if (take != _worldTake) { _worldFailed = false; if (_world) WorldOff(); _worldTake = take; }
            bool have = On && _src == Src.Take && _take != null && SwingPathRecorder.HasWorld(_take.file);
            // A world file that failed once is not retried for this take, so a bad file is not
            // reopened every frame. Recorder worlds are always retried.
            bool there = have || (On && _src == Src.Take && _take != null && SwingReplay.HasWorldFile(_take.file) && !_worldFailed);
            if (there == _world) return;
            if (there)
            {
                // The world comes from the recorder if it holds one for this
                // take, otherwise from the file beside it
                bool began = have ? SwingReplay.Begin() : SwingReplay.BeginFile(SwingReplay.WorldFileOf(_take.file));
                if (!began)
                {
                    if (!have) _worldFailed = true;
                    return;
                }
                _world = true;
                SwingReplay.LeaveHim = true;      // he is posed from the take, not by the replay
                AudioListener.pause = true;
                if (_weather.Count == 0)
                    foreach (var w in FindObjectsByType<SwingWeather>(FindObjectsSortMode.None))
                        foreach (var ps in w.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var main = ps.main;
                            _weather.Add(ps); _weatherWas.Add(main.useUnscaledTime);
                            // Weather particles switch to unscaled time so they keep moving at any
                            // replay speed. Their old setting is stored by index and restored in
                            // WorldOff.
                            main.useUnscaledTime = true;    // whatever timeScale this plays at
                        }
                Debug.Log("[SWING] director · the world from the tape, with the take");
                return;
            }
            WorldOff();
        }

        void WorldOff()
        {
            SwingReplay.End();
            _world = false;
            SwingReplay.LeaveHim = false;
            AudioListener.pause = _audio0;
            for (int i = 0; i < _weather.Count; i++)
            {
                if (_weather[i] == null) continue;
                var main = _weather[i].main;
                main.useUnscaledTime = _weatherWas[i];
            }
            _weather.Clear(); _weatherWas.Clear();
        }

        // How he is, at time t of the take. Between frames; the feet and the
        // rig are separate recordings and follow separate rules, as they were.
        void PoseTake(float t)
        {
            if (_take == null || _take.frames.Count == 0 || _motor == null) return;
            var L = _take.frames;
            // Linear scan for the first frame at or after t, starting at 1 so a always sits before
            // b. Past the last frame hi stops at the end and k clamps to 1, which holds the final
            // pose.
            int hi = 1; while (hi < L.Count - 1 && L[hi].t < t) hi++;
            Frame a = L[Mathf.Max(0, hi - 1)], b = L[Mathf.Min(hi, L.Count - 1)];
            // Two frames with the same time give k = 0 rather than a division by zero, so the
            // earlier frame wins.
            float k = b.t > a.t ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0f;
            Vector3 rp = Vector3.Lerp(a.rp, b.rp, k);
            Quaternion rr = Quaternion.Slerp(a.rr, b.rr, k);
            _motor.transform.position = Vector3.Lerp(a.p, b.p, k);
            // A frame with no joints borrows its neighbour's, so a gap on one side holds the other
            // side's pose instead of dropping the skeleton.
            float[] A = a.q ?? b.q, B = b.q ?? a.q;
            bool hasBones = A != null && _boneMap.Count > 0 && _rig != null;
            // With a rig the rig carries the turn and the motor only the position; a path-only
            // take turns the motor itself.
            if (_rig && a.hasRig) _rig.transform.SetPositionAndRotation(rp, rr);
            else _motor.transform.rotation = rr;
            if (hasBones)
            {
                for (int i = 0; i < _boneMap.Count; i++)
                {
                    Transform bone = _boneMap[i];
                    // Each joint takes seven floats, position then rotation: joint 3 reads
                    // q[21..27]. A joint past the end of either array is left where it is.
                    int j = i * 7;
                    if (bone == null || j + 6 >= A.Length || j + 6 >= B.Length) continue;
                    bone.localPosition = Vector3.Lerp(new Vector3(A[j], A[j + 1], A[j + 2]), new Vector3(B[j], B[j + 1], B[j + 2]), k);
                    bone.localRotation = Quaternion.Slerp(new Quaternion(A[j + 3], A[j + 4], A[j + 5], A[j + 6]), new Quaternion(B[j + 3], B[j + 4], B[j + 5], B[j + 6]), k);
                }
            }
            // The guns, his own aims from his own frames. Left alone they
            // would keep the last controller aim.
            if (_take.guns && _rig != null && a.hasRig)
            {
                if (_gunner == null && _motor != null) _gunner = _motor.GetComponent<SwingGunner>();
                if (_gunner != null) _gunner.PoseTakeGuns(_rig.transform, a.gn, b.gn, k);
            }
            // His webs, his sky, whether he is shown, and his hour, from the
            // frames either side of him.
            {
                // The stepped values (weather, shown or hidden) come from the nearer frame, so
                // they change at the midpoint between samples and never blend.
                Frame fr = k < 0.5f ? a : b;
                if (_webSys == null && _motor != null) _webSys = _motor.GetComponent<SwingWebSystem>();
                Web(ref _webL, BlendWeb(a.wl, b.wl, k, ref _webBufL), _webSys != null && _webSys.leftHand != null ? _webSys.leftHand.line : null);
                Web(ref _webR, BlendWeb(a.wr, b.wr, k, ref _webBufR), _webSys != null && _webSys.rightHand != null ? _webSys.rightHand.line : null);
                // His sky from the nearer frame, unless the world is posing it.
                if (!SwingReplay.PosesSky && fr.we >= 1 && fr.we <= 5 && fr.we != _weShown) { TakeWeather(fr.we); _weShown = fr.we; }
                if (fr.hid != _takeHid) HideHim(fr.hid);
                // His hour, blended the short way round the clock. Not while
                // the world poses the sky.
                if (a.tod >= 0f && b.tod >= 0f && !SwingReplay.PosesSky)
                {
                    if (_todC == null) _todC = FindFirstObjectByType<SwingTimeOfDay>();
                    if (_todC != null)
                    {
                        // The hour before any take touched it is kept once, the first time, and
                        // never overwritten by a later frame.
                        if (_tod0 < 0f) _tod0 = _todC.timeOfDay;
                        // Time of day runs 0 to 100 and wraps. From 95 to 5 the raw delta is -90,
                        // which becomes +10, so the hour goes forward through midnight instead of
                        // back across the whole day.
                        float delta = b.tod - a.tod;
                        if (delta > 50f) delta -= 100f; else if (delta < -50f) delta += 100f;
                        _todC.SetTOD(Mathf.Repeat(a.tod + delta * k, 100f));
                    }
                }
            }
        }

        void PoseForms(float t)
        {
            if (_take == null || _take.frames.Count == 0 || !_formPlay.Any) return;
            var L = _take.frames;
            int hi = 1; while (hi < L.Count - 1 && L[hi].t < t) hi++;
            Frame a = L[Mathf.Max(0, hi - 1)], b = L[Mathf.Min(hi, L.Count - 1)];
            float k = b.t > a.t ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0f;
            _formPlay.Pose(a.form, b.form, k);
        }

        void TakeWeather(int we)
        {
            // Any value outside 1–5 means the weather was left as it was at that point.
            if (we < 1 || we > 5) return;                 // he did not touch it there
            if (_weather0 < 0) _weather0 = SwingWeather.Mode;
            // The weather before the first take is held only once, so later takes can't replace it
            // with a take's own weather.
            if (!_weatherHeld)
            {
                // hold the weather as it was before the first take touched it,
                // state, picture and wetness, so all of it can go back
                _weatherHeld = true;
                _we0State = SwingWeather.State; _we0 = SwingWeather.Now4; _we0Wet = SwingWeather.Wet;
            }
            SwingWeather.Mode = we;
            SwingWeather.Set(we - 1);
            // and the time of day applies its sky again with the new weather
            if (_todC == null) _todC = FindFirstObjectByType<SwingTimeOfDay>();
            if (_todC != null) _todC.Reapply();
        }

        // The web between two frames: both resampled to the larger count
        // along their arcs and blended point by point, so they trail the same.
        static float[] BlendWeb(float[] a, float[] b, float k, ref float[] buf)
        {
            int ma = a != null ? a.Length / 3 : 0, mb = b != null ? b.Length / 3 : 0;
            if (ma < 2 && mb < 2) return null;
            // When only one side has a line, the line pops in or out at the midpoint instead of
            // blending toward nothing.
            if (ma < 2 || mb < 2) return k < 0.5f ? (ma >= 2 ? a : null) : (mb >= 2 ? b : null);
            int n = Mathf.Max(ma, mb);
            // The buffer is reused between calls and only reallocated when the point count
            // changes. The array returned is that buffer, so callers must use it before the next
            // call.
            if (buf == null || buf.Length != n * 3) buf = new float[n * 3];
            for (int i = 0; i < n; i++)
            {
                Vector3 pa = WebAt(a, ma, i, n), pb = WebAt(b, mb, i, n);
                Vector3 p = Vector3.LerpUnclamped(pa, pb, k);
                buf[i * 3] = p.x; buf[i * 3 + 1] = p.y; buf[i * 3 + 2] = p.z;
            }
            return buf;
        }
        static Vector3 WebAt(float[] w, int m, int i, int n)
        {
            // Point i of n maps to the same fraction of the arc on a line of m points. With m = 4
            // and n = 7, point 3 lands at u = 1.5, halfway between points 1 and 2.
            float u = n > 1 ? i * (m - 1f) / (n - 1f) : 0f;
            // Clamped to m - 2 so the last point reads segment m - 2 with f = 1, never an index
            // past the end.
            int lo = Mathf.Min((int)u, m - 2);
            float f = u - lo;
            var p0 = new Vector3(w[lo * 3], w[lo * 3 + 1], w[lo * 3 + 2]);
            var p1 = new Vector3(w[lo * 3 + 3], w[lo * 3 + 4], w[lo * 3 + 5]);
            return Vector3.LerpUnclamped(p0, p1, f);
        }

        // Hide and bring back his body while it plays: his enabled renderers
        // are turned off and remembered, and turned on again afterwards.
        void HideHim(bool hide)
        {
            _takeHid = hide;
            if (hide)
            {
                // Hidden renderers are remembered, so showing him again turns back on only those
                // that were on before.
                if (_rig == null) return;
                foreach (var r in _rig.GetComponentsInChildren<Renderer>())
                    if (r != null && r.enabled) { r.enabled = false; _takeHidden.Add(r); }
            }
            else
            {
                foreach (var r in _takeHidden) if (r != null) r.enabled = true;
                _takeHidden.Clear();
            }
        }

        void Web(ref LineRenderer lr, float[] w, LineRenderer like)
        {
            if (lr == null)
            {
                lr = new GameObject("ReplayWeb").AddComponent<LineRenderer>();
                lr.transform.SetParent(transform, false);
                lr.useWorldSpace = true;
                lr.positionCount = 2;
                lr.widthMultiplier = 0.035f;
                lr.material = new Material(Shader.Find("Sprites/Default"));
                lr.startColor = lr.endColor = new Color(0.95f, 0.97f, 1f, 0.95f);
                lr.shadowCastingMode = ShadowCastingMode.Off;
            }
            int m = w != null ? w.Length / 3 : 0;
            bool on = m >= 2;
            lr.enabled = on;
            if (!on) return;
            // Its look is the one he shoots with, when his own web has one.
            if (like != null && lr.sharedMaterial != like.sharedMaterial && like.sharedMaterial != null)
            {
                lr.sharedMaterial = like.sharedMaterial;
                lr.widthCurve = like.widthCurve; lr.widthMultiplier = like.widthMultiplier;
                lr.colorGradient = like.colorGradient;
                lr.textureMode = like.textureMode; lr.alignment = like.alignment;
                lr.numCapVertices = like.numCapVertices; lr.numCornerVertices = like.numCornerVertices;
            }
            lr.positionCount = m;
            for (int i = 0; i < m; i++) lr.SetPosition(i, new Vector3(w[i * 3], w[i * 3 + 1], w[i * 3 + 2]));
        }

        string KeysFile => _take != null ? Path.Combine(Folder, "Cameras", Path.GetFileName(_take.file)) : null;
    }
}
