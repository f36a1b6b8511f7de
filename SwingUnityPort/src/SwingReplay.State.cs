/*
 * Holds the replay component's state and runs its playback. The director drives it through static
 * entry points: Begin, End, Pose, ShowHead, ShotAt and Mux. Begin saves the live gore, sky and
 * lights before it sets the replaying flag, so EndLive can put each back later. While replaying,
 * Apply poses every unit's tracks at the requested time, then the logs, gore, particles, lines,
 * lights, sky and sound. A second instance made by MakePlay plays a take's world file. The static
 * registration lists are shared by both instances, and Clear returns the taped state to how it was
 * before the first frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Swing.UnityPort
{
    // The tape's fields and nested types, its entry points and its playback.
    public sealed partial class SwingReplay : MonoBehaviour
    {
        // ---- the finder's yield markers ----
        private static readonly object Idle = new object();
        private static readonly object Search = new object();

        // ---- registration before and outside the recorder ----
        private static readonly List<(Transform, int)> _early = new List<(Transform, int)>();
        private static readonly List<LineRenderer> _earlyLines = new List<LineRenderer>();
        private static readonly Dictionary<int, Transform> _rigs = new Dictionary<int, Transform>();
        private readonly List<(Transform, int)> _containers = new List<(Transform, int)>();
        private readonly HashSet<int> _containerSet = new HashSet<int>();
        private readonly HashSet<int> _containerIds = new HashSet<int>();
        private readonly List<(Transform, int)> _keeps = new List<(Transform, int)>();
        private readonly HashSet<int> _keepSet = new HashSet<int>();
        private readonly List<(LineRenderer, int)> _notedLines = new List<(LineRenderer, int)>();
        private readonly HashSet<int> _notedSet = new HashSet<int>();
        private readonly HashSet<int> _cameras = new HashSet<int>();
        private readonly List<(int, Component, bool)> _notOurs = new List<(int, Component, bool)>();

        // ---- the units and their tracks ----
        private readonly List<Unit> _units = new List<Unit>();
        private readonly HashSet<int> _unitIds = new HashSet<int>();
        private readonly Dictionary<int, Track> _byId = new Dictionary<int, Track>();
        private readonly List<Unit> _woken = new List<Unit>();
        /// <summary>
        /// Two min-heaps of units ordered by each unit's next look time; see Lane for the ordering.
        /// </summary>
        private readonly Lane _hot = new Lane();
        private readonly Lane _cold = new Lane();
        private readonly List<Transform> _tmpT = new List<Transform>();
        private readonly List<Shot> _shots = new List<Shot>();

        // ---- timing ----
        private float _firstT = float.MaxValue;
        /// <summary>
        /// Starts at float.MaxValue, the value Clear also restores, so any sample time compares
        /// smaller than it.
        /// </summary>
        private float _lastT;
        private float _prevNow = float.MinValue;
        private float _reportAt;
        private float _frameAvg;
        private float _rateK = 1f;
        private float _alwaysMs = AlwaysBudget;
        private float _ceilMs = Budget;
        private float _denseUntil;
        private float _psMsEach = 0.002f; // a first guess at the cost of one particle, in ms

        // ---- particles ----
        private CP[] _cp = new CP[65536]; // the ring starts at 64k records and doubles up to CpMax
        private readonly List<PsFrame> _psf = new List<PsFrame>();
        private readonly List<Ps> _pss = new List<Ps>();
        private readonly Dictionary<int, Ps> _psById = new Dictionary<int, Ps>();
        private readonly List<PsLook> _looks = new List<PsLook>();
        private readonly Dictionary<(int, int, int, bool), int> _lookBy = new Dictionary<(int, int, int, bool), int>();
        private ParticleSystem.Particle[] _pbuf = new ParticleSystem.Particle[256];
        private readonly Dictionary<uint, int> _next = new Dictionary<uint, int>();

        // ---- lines ----
        private readonly List<Ln> _lns = new List<Ln>();
        private readonly Dictionary<int, Ln> _lnById = new Dictionary<int, Ln>();
        private Vector3[] _lbuf = new Vector3[64];

        // ---- ghosts and laid things ----
        private readonly List<Transform> _ghostSrc = new List<Transform>();
        private readonly List<Transform> _ghostDst = new List<Transform>();
        private readonly List<Mesh> _ghostLent = new List<Mesh>();
        private readonly List<(float, GameObject, List<Mesh>)> _ghosts = new List<(float, GameObject, List<Mesh>)>();
        private readonly List<(int, GameObject)> _hatching = new List<(int, GameObject)>();
        private readonly List<Laid> _laid = new List<Laid>();
        private readonly List<(Laid, int)> _fileGrow = new List<(Laid, int)>();

        // ---- the change logs ----
        private readonly List<MeshLog> _meshLogs = new List<MeshLog>();
        private readonly Dictionary<int, MeshLog> _meshById = new Dictionary<int, MeshLog>();
        private readonly List<VertLog> _vertLogs = new List<VertLog>();
        private readonly Dictionary<int, VertLog> _vertById = new Dictionary<int, VertLog>();
        private readonly List<MatLog> _matLogs = new List<MatLog>();
        private readonly Dictionary<int, MatLog> _matById = new Dictionary<int, MatLog>();
        private readonly List<BlockLog> _blockLogs = new List<BlockLog>();
        private readonly Dictionary<int, BlockLog> _blockById = new Dictionary<int, BlockLog>();
        private readonly List<FloatLog> _floatLogs = new List<FloatLog>();
        private readonly Dictionary<long, FloatLog> _floatById = new Dictionary<long, FloatLog>();
        private readonly List<FadeLog> _fadeLogs = new List<FadeLog>();
        private readonly Dictionary<int, FadeLog> _fadeById = new Dictionary<int, FadeLog>();
        private readonly List<Holes> _holes = new List<Holes>();
        private readonly Dictionary<int, Holes> _holesById = new Dictionary<int, Holes>();
        private readonly List<Shape> _shapes = new List<Shape>();
        private readonly Dictionary<int, Shape> _shapeById = new Dictionary<int, Shape>();
        /// <summary>
        /// These scratch lists are static, so the live instance and the one MakePlay creates share
        /// them.
        /// </summary>
        private static readonly List<Vector3> _vtmp = new List<Vector3>();
        private static readonly List<Color32> _ctmp = new List<Color32>();
        private readonly List<Material> _matTmp = new List<Material>();

        // ---- drawn (instanced) things ----
        private readonly Dictionary<object, DrawnLog> _drawn = new Dictionary<object, DrawnLog>();
        private readonly Dictionary<object, string> _drawnNames = new Dictionary<object, string>();
        private readonly Dictionary<string, DrawnLog> _drawnByName = new Dictionary<string, DrawnLog>();

        // ---- lights ----
        private readonly List<Lt> _lts = new List<Lt>();
        private readonly Dictionary<int, Lt> _ltById = new Dictionary<int, Lt>();
        private readonly List<Light> _ltHidden = new List<Light>();
        private readonly List<bool> _ltHiddenWas = new List<bool>();
        private readonly HashSet<int> _ltHiddenIds = new HashSet<int>();

        // ---- the live scene hidden under a file's world ----
        private readonly List<Renderer> _hiddenLive = new List<Renderer>();
        /// <summary>
        /// _hiddenWas[i] holds the enabled state that _hiddenLive[i] had before Hide turned it off.
        /// _hiddenIds keeps a renderer from being listed twice, which would record its
        /// already-hidden state as the original.
        /// </summary>
        private readonly List<bool> _hiddenWas = new List<bool>();
        private readonly HashSet<int> _hiddenIds = new HashSet<int>();
        private readonly List<Renderer> _hideTmp = new List<Renderer>();
        private readonly HashSet<UnityEngine.Object> _fileMade = new HashSet<UnityEngine.Object>();

        // ---- sky, globals, fire ----
        private readonly List<SkyKey> _sky = new List<SkyKey>();
        private readonly List<FlashKey> _flashes = new List<FlashKey>();
        private readonly List<GLog> _globals = new List<GLog>();
        private readonly Dictionary<int, GLog> _globalById = new Dictionary<int, GLog>();
        private readonly HashSet<int> _globalUnnamedSaid = new HashSet<int>();
        private float _skyAt = float.MinValue;
        private float _fireAt = float.MinValue;
        private float _skyShownHour = -999f;
        private float _sky0Hour = -1f;
        private float _fireShownT = float.NaN;

        // ---- the car's engine ----
        private readonly List<EngKey> _eng = new List<EngKey>();
        private readonly List<EngEvent> _engEv = new List<EngEvent>();
        private float _engAt = float.MinValue;
        private float _engLast = float.NaN;

        // ---- sounds ----
        private readonly List<Sw> _sws = new List<Sw>();
        private readonly Dictionary<int, Sw> _swById = new Dictionary<int, Sw>();
        private readonly List<Sv> _svs = new List<Sv>();
        private readonly List<AudioSource> _sndFree = new List<AudioSource>();
        private static byte[] _capBuf = new byte[4096];

        // ---- fire ----
        private readonly List<FireKey>[] _fires = NewFires();
        private readonly Vector4[] _fsrc = new Vector4[16], _fsrcK = new Vector4[16]; // 16: the fire's sources per box

        // ---- takes' own figures ----
        private static readonly List<Transform> _takeTops = new List<Transform>();
        private static readonly List<Transform> _untaped = new List<Transform>();

        // ---- shared constants ----
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Shader.PropertyToID gives a stable int for the property name, so material lookups skip
        /// the string hash each time.
        /// </summary>
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        // The shader globals the game notes (SwingReplay.NoteGlobal callers), by name, so a
        // world file can carry them to another machine.
        private static readonly string[] GlobalNames =
        {
            "_SwingShark", "_SwingSharkDir", "_SwingBlood",
            "_SwingGridC", "_SwingGridH", "_SwingGridS", "_WakeCount",
            "_SwingBlackoutC0", "_SwingBlackoutC1", "_SwingBlackoutC2",
            "_SwingBlackoutH0", "_SwingBlackoutH1", "_SwingBlackoutH2",
        };

        // The Resources folders the game loads its clips from, searched in this order.
        private static readonly string[] SoundFolders = { "SFX/", "Sfx/", "VO/", "Music/", "CarAudio/", "" };

        // What the finder searches for besides the registered roots. Containers hold their
        // things as children. The list is a choice made here: the fleets of cars and boats.
        private readonly Kind[] _kinds =
        {
            new Kind { type = typeof(SwingTraffic), children = true },
            new Kind { type = typeof(SwingParkedCars), children = true },
            new Kind { type = typeof(SwingBoats), children = true },
        };

        // ---- drawn order, gore, playback state ----
        private readonly Dictionary<Type, int> _drawnCount = new Dictionary<Type, int>();
        /// <summary>
        /// Each laid renderer's enabled state at the moment SaveGore ran. RestoreGore puts it back
        /// and ApplyGore consults it through WasOn.
        /// </summary>
        private readonly List<(Renderer, bool)> _laidWas = new List<(Renderer, bool)>();
        /// <summary>
        /// Ghost tops that PoseTrack woke under the grave. RestoreGore turns them off again and
        /// empties the list.
        /// </summary>
        private readonly List<GameObject> _ghostsShown = new List<GameObject>();
        /// <summary>
        /// A reused buffer that GetComponentsInChildren refills on each ShowHeadNow call, so no
        /// list is allocated per frame.
        /// </summary>
        private readonly List<Renderer> _headRs = new List<Renderer>();
        private const float GrowTime = 2f; // seconds a laid thing takes from its starting growth to full (a choice)

        // ---- the director's entry points ----

        /// <summary>Starts playing the live tape back; false when there's nothing worth showing
        /// or it already plays.</summary>
        public static bool Begin()
        {
            var it = _it;
            // Refuses when there is no recorder instance, when it is already replaying, or when
            // Ready says the tape holds too little.
            if (it == null || it._replaying || !Ready) return false;
            // A take's file playback and the live tape never run together, so any file playback is
            // ended first.
            if (_play != null) End();
            // Playback opens on the newest sampled instant until Pose moves it.
            it._poseT = it._lastT;
            // The live gore, sky and lights are captured before _replaying turns on; EndLive
            // restores exactly these captures.
            it.SaveGore();
            it.SaveSky();
            it.HideLiveLights(it);
            it._replaying = true;
            Debug.Log($"[SWING] tape · replaying {To - From:0.0} s");
            return true;
        }

        /// <summary>Ends whatever plays: a take's world is put away, the live tape lets go of
        /// everything it posed.</summary>
        public static void End()
        {
            if (_play != null)
            {
                var p = _play;
                // EndFileReplay runs inside a try, so a failure there still clears _play and
                // destroys the second instance.
                try { p.EndFileReplay(); }
                catch (Exception e) { Debug.LogWarning("[SWING] tape · " + e); }
                _play = null;
                Destroy(p.gameObject);
                // The head renderers follow _it's rig, so they are switched back on through _it
                // once the file's world is gone.
                if (_it != null) _it.ShowHeadNow(); // his head back on once the take's world is gone
            }
            var it = _it;
            // Nothing more to do unless the live tape is playing.
            if (it == null || !it._replaying) return;
            // A failure while restoring goes to Fault, and _replaying is still cleared so the next
            // Begin is allowed.
            try { it.EndLive(); }
            catch (Exception e) { it.Fault(e); }
            it._replaying = false;
            it.ShowHeadNow();
        }

        /// <summary>The instant the playback shows; the next LateUpdate poses it.</summary>
        public static void Pose(float t)
        {
            var p = P;
            // Ignored unless a replay is running; the time is only stored here and takes effect on
            // the next pose.
            if (p == null || !p._replaying) return;
            p._poseT = t;
        }

        /// <summary>Whether the player's head is drawn while the tape plays (hidden for his own
        /// eyes' view).</summary>
        public static void ShowHead(bool show)
        {
            var p = P;
            if (p == null) return;
            p._headShown = show;
            // Applied at once, so the change shows even on a frame when no new pose is set.
            p.ShowHeadNow();
        }

        /// <summary>The game camera and the subject at t, blended between the shots either side;
        /// vel is the subject's speed between them.</summary>
        public static bool ShotAt(float t, out Vector3 pos, out Quaternion rot, out float fov, out Vector3 him, out Vector3 vel)
        {
            // Every out value gets a neutral default first, so a false return still leaves them
            // defined (fov 60).
            pos = him = vel = Vector3.zero; rot = Quaternion.identity; fov = 60f;
            var p = P;
            if (p == null || p._shots.Count == 0) return false;
            var sh = p._shots;
            // Binary search for at, the last shot whose time is at or before t. It stays -1 when t
            // comes before every shot.
            int at = -1, lo = 0, hi = sh.Count - 1;
            while (lo <= hi) { int m = (lo + hi) >> 1; if (sh[m].t <= t) { at = m; lo = m + 1; } else hi = m - 1; }
            // Example: shots at 1.0 and 2.0 s and t = 1.5 give at = 0, a = shot 0, b = shot 1 and
            // f = 0.5. For t = 0.5, at = -1, so a and b are both shot 0 and f = 0.
            var a = sh[Mathf.Max(at, 0)];
            var b = at >= 0 && at + 1 < sh.Count ? sh[at + 1] : a;
            // The b.t > a.t test avoids dividing by zero when two shots share a time or b falls
            // back to a. Clamp01 holds f at 1 past the last pair.
            float f = b.t > a.t && at >= 0 ? Mathf.Clamp01((t - a.t) / (b.t - a.t)) : 0f;
            pos = Vector3.Lerp(a.p, b.p, f);
            rot = Quaternion.Slerp(a.q, b.q, f);
            fov = Mathf.Lerp(a.fov, b.fov, f);
            him = Vector3.Lerp(a.s, b.s, f);
            // Speed comes from the pair around t. At the last shot, where b is a, it comes from
            // the pair that ends there, so playback to the end still has a velocity. It stays zero
            // before the first shot or with a single shot.
            if (b.t > a.t) vel = (b.s - a.s) / (b.t - a.t);
            else if (at > 0 && sh[at].t > sh[at - 1].t) vel = (sh[at].s - sh[at - 1].s) / (sh[at].t - sh[at - 1].t);
            return true;
        }

        /// <summary>Lays the sound beside a finished video into it with ffmpeg. The task's result
        /// is null when it worked, else what went wrong.</summary>
        public static Task<string> Mux(string ffmpeg, string video, string wav)
        {
            // The work runs on a thread-pool thread, so the caller's frame isn't blocked while
            // ffmpeg runs.
            return Task.Run(() =>
            {
                if (string.IsNullOrEmpty(ffmpeg)) return "no ffmpeg";
                if (!File.Exists(video) || !File.Exists(wav)) return "no video or no sound";
                // The output goes beside the video with .mux before the extension; for example
                // out/clip.mp4 gives out/clip.mux.mp4. The original is only replaced after ffmpeg
                // succeeds.
                string tmp = Path.Combine(Path.GetDirectoryName(video) ?? "", Path.GetFileNameWithoutExtension(video) + ".mux" + Path.GetExtension(video));
                var info = new ProcessStartInfo
                {
                    FileName = ffmpeg,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                };
                // Video comes from the first input and is copied without re-encoding. Audio comes
                // from the second input and is encoded as AAC. -shortest ends the output with the
                // shorter stream, and -y overwrites any leftover temp file. ArgumentList quotes
                // each argument, so paths with spaces pass intact.
                foreach (var a in new[] { "-y", "-i", video, "-i", wav, "-map", "0:v", "-map", "1:a", "-c:v", "copy", "-c:a", "aac", "-shortest", tmp })
                    info.ArgumentList.Add(a);
                try
                {
                    using (var pr = Process.Start(info))
                    {
                        // Standard error is read to its end before WaitForExit. If the process
                        // filled the redirected pipe while nobody read it, both sides would wait
                        // forever.
                        string err = pr.StandardError.ReadToEnd();
                        pr.WaitForExit();
                        if (pr.ExitCode != 0 || !File.Exists(tmp))
                        {
                            if (File.Exists(tmp)) File.Delete(tmp);
                            // Only the last 200 characters of ffmpeg's error output go into the
                            // message, where its final error lines sit.
                            int cut = Math.Max(0, err.Length - 200);
                            return "ffmpeg exit " + pr.ExitCode + ": " + err.Substring(cut).Trim();
                        }
                    }
                    // The swap: the original video is deleted, the muxed temp takes its name, and
                    // the wav is removed. An exception partway through is returned as its message.
                    File.Delete(video);
                    File.Move(tmp, video);
                    File.Delete(wav);
                    return null;
                }
                catch (Exception e) { return e.Message; }
            });
        }

        /// <summary>A figure whose drawing belongs to a take: with take set it is the take's own
        /// copy, kept off the world file; otherwise a live one the file's playback leaves drawn.</summary>
        public static void TakeDraws(Transform top, bool take)
        {
            if (top == null) return;
            var list = take ? _takeTops : _untaped;
            // Entries whose objects Unity has destroyed compare equal to null and are pruned. A
            // top already listed is not added again.
            list.RemoveAll(x => x == null);
            if (!list.Contains(top)) list.Add(top);
            if (!take || _it == null) return;
            // Tracks that already exist under the new take top are marked here; TakeMark marks
            // tracks checked against the list afterwards.
            foreach (var tr in _it._byId.Values)
                if (tr.t != null && tr.t.IsChildOf(top)) tr.take = true;
        }

        /// <summary>
        /// True when t is the same as or below any listed top. Destroyed tops are skipped.
        /// </summary>
        private static bool UnderAny(Transform t, List<Transform> tops)
        {
            for (int i = 0; i < tops.Count; i++)
                if (tops[i] != null && t.IsChildOf(tops[i])) return true;
            return false;
        }

        // A unit that holds, or sits under, a take's figure.
        private static bool TakeUnder(Transform root)
        {
            if (root == null) return false;
            for (int i = 0; i < _takeTops.Count; i++)
            {
                var top = _takeTops[i];
                // Ancestry is checked both ways, so a unit counts whether its root sits inside a
                // take figure or holds one.
                if (top != null && (root.IsChildOf(top) || top.IsChildOf(root))) return true;
            }
            return false;
        }

        private static void TakeMark(Track tr, Transform c)
        {
            if (c != null && UnderAny(c, _takeTops)) tr.take = true;
        }

        private static bool Untaped(Transform root) => root != null && UnderAny(root, _untaped);

        // ---- the drawn logs ----

        // Gives a holder key its name in the file: its type and how many of that type came
        // before it.
        private void DrawnOrder(object key)
        {
            // String keys already are names, and a key that has been named keeps that name.
            if (key == null || key is string || _drawnNames.ContainsKey(key)) return;
            var ty = key.GetType();
            _drawnCount.TryGetValue(ty, out int c);
            _drawnCount[ty] = c + 1;
            // The name is the type name plus how many keys of that type were named before it: the
            // first two keys of one type become "~T#0" and "~T#1".
            _drawnNames[key] = "~" + ty.Name + "#" + c;
        }

        private bool DrawnLogOf(object key, out DrawnLog d)
        {
            d = null;
            if (key == null) return false;
            // Live taping looks a log up by the key object itself. In a world file the log is
            // looked up by the key's name.
            if (!_fileWorld) return _drawn.TryGetValue(key, out d);
            var name = key as string;
            if (name == null)
            {
                // A non-string key is named on its first lookup, so its name depends on how many
                // keys of its type were named before it.
                DrawnOrder(key);
                _drawnNames.TryGetValue(key, out name);
            }
            return name != null && _drawnByName.TryGetValue(name, out d);
        }

        private void TrimDrawn(float cut)
        {
            List<object> dead = null;
            foreach (var kv in _drawn)
            {
                var d = kv.Value;
                // One sample before the cut stays, so a blend at the cut has its earlier side.
                int k = 0;
                while (k + 1 < d.ts.Count && d.ts[k + 1] < cut) k++;
                if (k > 0)
                {
                    // The six lists are parallel, one entry per sample, so each loses the same
                    // leading count to stay aligned.
                    d.ts.RemoveRange(0, k); d.ms.RemoveRange(0, k); d.a.RemoveRange(0, k);
                    d.b.RemoveRange(0, k); d.n.RemoveRange(0, k); d.v.RemoveRange(0, k);
                }
                // Only a key that is a destroyed Unity object can be dropped, and only once it has
                // no samples or all of them lie before the cut.
                bool gone = kv.Key is UnityEngine.Object o && o == null;
                // Keys are gathered here and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                if (gone && (d.ts.Count == 0 || d.ts[d.ts.Count - 1] < cut)) (dead ??= new List<object>()).Add(kv.Key);
            }
            if (dead == null) return;
            foreach (var key in dead) { _drawn.Remove(key); _drawnNames.Remove(key); }
        }

        // ---- gore, laid things and shapes ----

        // Every 64th note, logs whose target is gone or that stopped before the window are let go.
        private void PruneGore()
        {
            // The count rises on every call, but the sweep only runs on every 64th, which spreads
            // the cost.
            if (++_goreNotes % 64 != 0) return;
            // Anything that stopped more than one second before the start of the kept window
            // counts as old.
            float old = Time.time - Window - 1f;
            PruneLogs(old);
            // The loops run from the end so RemoveAt doesn't shift entries that are still to be
            // checked.
            for (int i = _laid.Count - 1; i >= 0; i--)
            {
                var l = _laid[i];
                // A laid thing goes once both its object and its ghost are destroyed, or when it
                // ended before the window.
                if ((l.go == null && l.ghost == null) || l.end < old) _laid.RemoveAt(i);
            }
            for (int i = _holes.Count - 1; i >= 0; i--)
                if (_holes[i].r == null) { _holesById.Remove(_holes[i].id); _holes.RemoveAt(i); }
            for (int i = _shapes.Count - 1; i >= 0; i--)
                if (_shapes[i].mf == null) { _shapeById.Remove(_shapes[i].id); _shapes.RemoveAt(i); }
        }

        private void SaveGore()
        {
            SaveLogs();
            foreach (var s in _shapes)
            {
                // shown is reset so the next ApplyGore writes the shape again rather than trusting
                // an index left from earlier.
                s.shown = -2;
                // The live vertices are captured only from a readable mesh, since reading vertices
                // from an unreadable one is not allowed. Otherwise RestoreGore has nothing to
                // write back.
                s.live0 = s.own != null && s.own.isReadable ? s.own.vertices : null;
            }
            _laidWas.Clear();
            foreach (var l in _laid)
                if (l.rs != null) foreach (var r in l.rs) if (r != null) _laidWas.Add((r, r.enabled));
        }

        private void RestoreGore()
        {
            RestoreLogs();
            float now = Time.time;
            foreach (var h in _holes)
                if (h.r != null && h.live != null) WriteHoles(h, h.live, h.liveBorn, now);
            foreach (var s in _shapes)
            {
                // The saved vertices go back only if the mesh still has the same vertex count;
                // assigning a differently sized array would not match the mesh.
                if (s.own != null && s.live0 != null && s.own.vertexCount == s.live0.Length)
                { s.own.vertices = s.live0; s.own.RecalculateBounds(); }
                s.shown = -2;
            }
            foreach (var (r, on) in _laidWas) if (r != null) r.enabled = on;
            _laidWas.Clear();
            // Growing things without a ghost return to the growth they have at the current time.
            foreach (var l in _laid) if (l.grow > 0f && l.ghost == null) SetGrow(l, GrowAt(l, now));
            foreach (var g in _ghostsShown) if (g != null) g.SetActive(false);
            _ghostsShown.Clear();
        }

        /// <summary>
        /// Growth rises linearly from l.grow to 1 over GrowTime seconds after l.t. Example: grow =
        /// 0.4, l.t = 10 and t = 11 give Lerp(0.4, 1, 0.5) = 0.7. From t = 12 on it is 1, and
        /// before l.t it stays at 0.4.
        /// </summary>
        private static float GrowAt(Laid l, float t) => Mathf.Lerp(l.grow, 1f, Mathf.Clamp01((t - l.t) / GrowTime));

        private void ApplyGore(float t)
        {
            foreach (var h in _holes)
            {
                if (h.r == null) continue;
                // A negative index means t comes before the first change, so the starting holes
                // are written.
                int i = At(h.ts, t);
                WriteHoles(h, i < 0 ? h.start : h.vs[i], i < 0 ? h.bstart : h.bs[i], t);
            }
            foreach (var s in _shapes)
            {
                if (s.own == null) continue;
                // Shapes are only rewritten when their index changes, which saves a vertex upload
                // on frames that show the same state. Holes are written on every call.
                int i = At(s.ts, t); if (i == s.shown) continue;
                s.shown = i;
                var v = i < 0 ? s.start : s.vs[i];
                if (v != null && v.Length == s.own.vertexCount) { s.own.vertices = v; s.own.RecalculateBounds(); }
            }
            foreach (var l in _laid)
            {
                if (l.rs == null) continue;
                bool there = t >= l.t && t < l.end;
                // A laid thing shows only inside [t, end), and then only if its renderer was on
                // when SaveGore ran. Renderers of a laid thing with a ghost are not touched here.
                if (l.ghost == null) foreach (var r in l.rs) if (r != null) r.enabled = there && WasOn(r);
                if (there && l.grow > 0f) SetGrow(l, GrowAt(l, t));
            }
            // Things in _fileGrow get their growth set at every t, with no time-window check.
            foreach (var (l, _) in _fileGrow) SetGrow(l, GrowAt(l, t));
        }

        private bool WasOn(Renderer r)
        {
            // A linear search of the saved states. A renderer that was never saved counts as on.
            foreach (var (x, on) in _laidWas) if (x == r) return on;
            return true;
        }

        // ---- the live scene under a take's world ----

        private void Hide(Renderer r)
        {
            // HashSet.Add returns false for an instance id already hidden, which keeps the first
            // saved state.
            if (r == null || !_hiddenIds.Add(r.GetInstanceID())) return;
            _hiddenLive.Add(r);
            _hiddenWas.Add(r.enabled);
            r.enabled = false;
        }

        // The marks laid over the city's own surfaces (shadows, blood, stains, marks) go too: the
        // take lays its own.
        private void HideOverlays()
        {
            foreach (var r in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                // Only renderers that are enabled and that Ours accepts are considered, so nothing
                // already hidden is recorded.
                if (r == null || !r.enabled || !Ours(r.transform)) continue;
                // The match is on lowercase substrings of the object's name; for example
                // "BloodPool_3" matches "blood".
                string n = r.name.ToLowerInvariant();
                if (n.Contains("shadow") || n.Contains("blood") || n.Contains("stain") || n.Contains("mark") || n.Contains("decal"))
                {
                    // Figures registered as untaped are left drawn even when their names match.
                    if (_untaped.Count > 0 && Untaped(r.transform)) continue;
                    Hide(r);
                }
            }
        }

        // ---- the second instance a take's file plays in ----

        private static SwingReplay MakePlay(bool room)
        {
            // Unity runs Awake inside AddComponent, so _making is set around it and cleared in
            // finally, even if creation throws.
            _making = true;
            try
            {
                var go = new GameObject("~SwingReplayPlay");
                // The instance survives scene loads until End destroys it.
                DontDestroyOnLoad(go);
                var p = go.AddComponent<SwingReplay>();
                p._room = room;
                _play = p;
                return p;
            }
            finally { _making = false; }
        }

        // ---- playback ----

        private void Apply(float t)
        {
            try
            {
                // On a file's world, the live scene is hidden again once the time set in _rehideAt
                // has passed, and the timer is cleared so this happens only once.
                if (_fileWorld && _rehideAt > 0f && Time.unscaledTime >= _rehideAt) { _rehideAt = 0f; HideLive(); }
                // Transforms are posed before the rest is applied on top of them. Any exception
                // goes to Fault, so one bad frame doesn't escape LateUpdate.
                PoseTracks(t);
                ApplyLogs(t);
                ApplyGore(t);
                ApplyPs(t);
                ApplyLines(t);
                ApplyLights(t);
                ApplySky(t);
                ApplySounds(t);
                ShowHeadNow();
            }
            catch (Exception e) { Fault(e); }
        }

        private void PoseTracks(float t)
        {
            foreach (var u in _units)
            {
                // The player's unit is skipped while LeaveHim holds, and take tracks while
                // LeaveForms holds.
                if (u.player && LeaveHim) continue;
                for (int i = 0; i < u.tracks.Count; i++)
                {
                    var tr = u.tracks[i];
                    // Tracks that are skipped, whose transform is destroyed, or that have no keys
                    // are left alone.
                    if (tr.skip || tr.t == null || tr.n == 0) continue;
                    if (tr.take && LeaveForms) continue;
                    PoseTrack(tr, t);
                }
            }
        }

        private void PoseTrack(Track tr, float t)
        {
            var x = tr.t;
            // The first time a track is posed, its live local pose and renderer state are saved,
            // and EndLive puts them back.
            if (!tr.posed)
            {
                tr.posed = true;
                x.GetLocalPositionAndRotation(out tr.p0, out tr.q0);
                tr.s0 = x.localScale;
                tr.vis0 = tr.r != null && tr.r.enabled;
                // A ghost copy sleeps under the grave until the tape needs it.
                if (tr.buried)
                {
                    var top = x;
                    while (top.parent != null && top.parent != _grave) top = top.parent;
                    if (top.parent == _grave && !top.gameObject.activeSelf) { top.gameObject.SetActive(true); _ghostsShown.Add(top.gameObject); }
                }
            }
            int at = -1, lo = 0, hi = tr.n - 1;
            // The same binary search as ShotAt, over the ring's keys in order: at is the last key
            // at or before t.
            while (lo <= hi) { int m = (lo + hi) >> 1; if (tr.K(m).t <= t) { at = m; lo = m + 1; } else hi = m - 1; }
            // Before its first key the thing wasn't on the tape yet: not shown.
            if (at < 0) { if (tr.r != null) tr.r.enabled = false; return; }
            var a = tr.K(at);
            // A key with flag 4 turns the renderer off and leaves the transform where it is.
            if ((a.f & 4) != 0) { if (tr.r != null) tr.r.enabled = false; return; }
            Vector3 p = a.p, s = S(a);
            Quaternion q = Q(a);
            if (at + 1 < tr.n)
            {
                var b = tr.K(at + 1);
                // The pose is blended only toward a later key that is not flagged 4 and that uses
                // the same space bit (flag 2). Otherwise the pose holds at key a, with no blend
                // between world and local values.
                if (b.t > a.t && (b.f & 4) == 0 && (b.f & 2) == (a.f & 2))
                {
                    float f = Mathf.Clamp01((t - a.t) / (b.t - a.t));
                    p = Vector3.Lerp(a.p, b.p, f);
                    q = Quaternion.Slerp(q, Q(b), f);
                    s = Vector3.Lerp(s, S(b), f);
                }
            }
            if ((a.f & 2) != 0)
            {
                x.SetPositionAndRotation(p, q);
                // The key holds a world scale, so it is divided by the parent's lossy scale per
                // axis. An axis where that scale is zero keeps the raw value. Example: s = (2, 2,
                // 2) under a parent scaled (4, 1, 0) gives (0.5, 2, 2).
                var up = x.parent != null ? x.parent.lossyScale : Vector3.one;
                x.localScale = new Vector3(up.x != 0f ? s.x / up.x : s.x, up.y != 0f ? s.y / up.y : s.y, up.z != 0f ? s.z / up.z : s.z);
            }
            else
            {
                x.SetLocalPositionAndRotation(p, q);
                x.localScale = s;
            }
            // Flag 1 of the earlier key decides whether the renderer draws.
            if (tr.r != null) tr.r.enabled = (a.f & 1) != 0;
        }

        // The live tape's playback let go: every posed thing back as it stood.
        private void EndLive()
        {
            foreach (var u in _units)
                foreach (var tr in u.tracks)
                {
                    // Only tracks this playback posed are restored, and posed is cleared so the
                    // next Begin captures them again.
                    if (!tr.posed) continue;
                    tr.posed = false;
                    if (tr.t == null) continue;
                    tr.t.SetLocalPositionAndRotation(tr.p0, tr.q0);
                    tr.t.localScale = tr.s0;
                    // hasChanged is cleared so the restore itself doesn't read as a movement of
                    // the transform.
                    tr.t.hasChanged = false;
                    if (tr.r != null) tr.r.enabled = tr.vis0;
                }
            // The head is forced back on before gore, sky, lights and sounds return to their live
            // state.
            _headShown = true;
            ShowHeadNow();
            RestoreGore();
            RestoreSky();
            RestoreLiveLights();
            StopSounds();
            // Particle pools are emptied and turned off, and line pools stop drawing, so no
            // replayed effect stays on screen.
            foreach (var L in _looks) if (L.pool != null && L.pool.gameObject.activeSelf) { L.pool.Clear(); L.pool.gameObject.SetActive(false); }
            foreach (var ln in _lns) if (ln.pool != null) ln.pool.enabled = false;
        }

        private void ShowHeadNow()
        {
            var it = _it;
            // The head always comes from _it's rig, even when this runs on the file playback's
            // instance.
            var head = it != null && it._rig != null ? it._rig.BoneHead : null;
            if (head == null) return;
            // The head shows whenever this instance isn't replaying, and while replaying only if
            // ShowHead allowed it.
            bool show = !_replaying || _headShown;
            // The true argument includes inactive children, so renderers under inactive parts are
            // switched too.
            head.GetComponentsInChildren(true, _headRs);
            foreach (var r in _headRs) if (r != null && r.enabled != show) r.enabled = show;
        }

        // Everything taped let go, as before the first frame.
        private void Clear()
        {
            // Units are flagged dropped before the lists empty, so anything still holding a Unit
            // can see it was let go.
            foreach (var u in _units) u.dropped = true;
            _units.Clear(); _unitIds.Clear(); _byId.Clear(); _woken.Clear();
            _hot.Clear(); _cold.Clear();
            _player = null;
            _shots.Clear();
            // The particle ring keeps its array; zero tail and length make it empty.
            _psf.Clear(); _cpTail = 0; _cpLen = 0;
            _pss.Clear(); _psById.Clear();
            // Line pools are real GameObjects, so they are destroyed rather than only forgotten.
            foreach (var ln in _lns) if (ln.pool != null) Destroy(ln.pool.gameObject);
            _lns.Clear(); _lnById.Clear();
            _notOurs.Clear();
            _laid.Clear(); _fileGrow.Clear(); _laidWas.Clear();
            _meshLogs.Clear(); _meshById.Clear(); _vertLogs.Clear(); _vertById.Clear();
            _matLogs.Clear(); _matById.Clear(); _blockLogs.Clear(); _blockById.Clear();
            _floatLogs.Clear(); _floatById.Clear(); _fadeLogs.Clear(); _fadeById.Clear();
            _holes.Clear(); _holesById.Clear(); _shapes.Clear(); _shapeById.Clear();
            _drawn.Clear(); _drawnNames.Clear(); _drawnByName.Clear(); _drawnCount.Clear();
            ClearLights();
            StopSounds();
            ClearSounds();
            ClearSky();
            _firstT = float.MaxValue;
            _lastT = 0f;
            _gathered = false;
        }

        private static List<FireKey>[] NewFires()
        {
            // One key list per fire box, so index i holds the keys of box i.
            var f = new List<FireKey>[SwingFluidFire.Boxes];
            for (int i = 0; i < f.Length; i++) f[i] = new List<FireKey>();
            return f;
        }

        // The world file's tagged chunks, each written into its own bytes so the file can give
        // its length before its body. A chunk with nothing to say is left out.
        sealed class WriteScope
        {
            public WWorld w;
            public List<(int, byte[])> chunks;

            public void AddChunk(int id, Action<BinaryWriter> body)
            {
                // Each body is written into its own MemoryStream first, so the chunk's length is
                // known before its bytes go out.
                using (var ms = new MemoryStream())
                {
                    // leaveOpen keeps the stream usable once the writer is disposed. The writer is
                    // disposed first, so its bytes are flushed before ToArray reads them.
                    using (var b = new BinaryWriter(ms, System.Text.Encoding.UTF8, true)) body(b);
                    // An empty body leaves the chunk out, which is how Chunk1 to Chunk3 drop
                    // themselves when their parts are null.
                    if (ms.Length > 0) chunks.Add((id, ms.ToArray()));
                }
            }

            public void Chunk1(BinaryWriter b) { if (w.sky != null && w.sky.sky != null && w.sky.flashes != null) WriteSky(b, w.sky); }
            public void Chunk2(BinaryWriter b) { if (w.sky != null && w.sky.globals != null) WriteGlobals(b, w.sky); }
            public void Chunk3(BinaryWriter b) { if (w.sky != null && w.sky.fires != null) WriteFires(b, w.sky); }
            public void Chunk4(BinaryWriter b) { if (w.engine != null) WriteEngine(b, w.engine); }
            public void Chunk5(BinaryWriter b) { WriteDrawn(b, w); }
            public void Chunk6(BinaryWriter b) { WriteLogs(b, w.logs); }

            public void Chunk7(BinaryWriter b)
            {
                // Chunk7 always writes the count, so it is written even with no cookies: an int
                // count, then each pair.
                b.Write(w.cookies.Count);
                foreach (var (light, tex) in w.cookies) { b.Write(light); b.Write(tex); }
            }

            public void Chunk8(BinaryWriter b) { WriteSkins(b, w); }
        }

        // One recorded thing: a root and the tracks of every transform under it.
        sealed class Unit
        {
            public Transform root, anchor;
            public int id, depth, visTick;
            public bool player, rig, near, far, dormant, dropped, gone;
            public float next, refresh, refreshEvery, lastChange, reach, farSince;
            public float hotUntil, wokeAt, wakeLook, wakeRefresh;
            public readonly List<Track> tracks = new List<Track>();
        }

        // One transform's keys, in a ring that grows as it fills.
        sealed class Track
        {
            public Transform t, parentT;
            public int id;
            public Renderer r;
            public Unit unit;
            public Track parent;
            public bool world, skip, buried, outNow, scaled, saved, take;
            public float lastSample;
            public Key[] k = new Key[4];
            public int k0, n;
            // The pose the live transform had when the replay took it over.
            public Vector3 p0, s0;
            public Quaternion q0;
            public bool vis0, posed;

            /// <summary>
            /// K(i) is the i-th oldest key. Example: with 4 slots, k0 = 3 and i = 2, the index is
            /// (3 + 2) % 4 = 1.
            /// </summary>
            public Key K(int i) => k[(k0 + i) % k.Length];

            /// <summary>
            /// Last requires n &gt; 0.
            /// </summary>
            public Key Last => K(n - 1);

            public void Add(Key key)
            {
                if (n == k.Length)
                {
                    // A full ring doubles, and its keys are copied in order from oldest to newest,
                    // so the new ring starts at index 0. Example: 4 slots with k0 = 2 become [k2,
                    // k3, k0, k1, _, _, _, _].
                    var nk = new Key[k.Length * 2];
                    for (int i = 0; i < n; i++) nk[i] = K(i);
                    k = nk;
                    k0 = 0;
                }
                // The new key goes into the slot after the newest, wrapping around the array.
                k[(k0 + n) % k.Length] = key;
                n++;
            }

            // Drops the keys before index i+1 (i < 0 drops nothing).
            public void Drop(int i)
            {
                if (i < 0) return;
                // The count is capped at n, so asking past the end empties the ring rather than
                // running negative. Example: k0 = 3 with 4 slots and Drop(1) gives c = 2, k0 = 1
                // and n reduced by 2.
                int c = Mathf.Min(i + 1, n);
                k0 = (k0 + c) % k.Length;
                n -= c;
            }
        }

        // The units waiting for their next look, soonest first.
        sealed class Lane
        {
            /// <summary>
            /// A binary min-heap on Unit.next: the children of slot i sit at 2i+1 and 2i+2, and
            /// slot 0 is always the earliest due.
            /// </summary>
            private readonly List<Unit> _heap = new List<Unit>();

            public void Clear() => _heap.Clear();

            /// <summary>
            /// Due is true once the earliest unit's time has arrived.
            /// </summary>
            public bool Due(float now) => _heap.Count > 0 && _heap[0].next <= now;

            // How long the most overdue unit has waited.
            public float Late(float now) => _heap.Count > 0 ? Mathf.Max(0f, now - _heap[0].next) : 0f;

            public void Push(Unit u)
            {
                _heap.Add(u);
                int i = _heap.Count - 1;
                while (i > 0)
                {
                    int p = (i - 1) >> 1;
                    // Sift-up stops when the parent is due no later than the child, so ties stay
                    // where they are.
                    if (_heap[p].next <= _heap[i].next) break;
                    (_heap[p], _heap[i]) = (_heap[i], _heap[p]);
                    i = p;
                }
            }

            public Unit Pop()
            {
                // Pop requires a non-empty lane; callers check Due first. The last unit moves to
                // the root and sifts down.
                var top = _heap[0];
                int last = _heap.Count - 1;
                _heap[0] = _heap[last];
                _heap.RemoveAt(last);
                int i = 0;
                while (true)
                {
                    int a = 2 * i + 1, b = a + 1, m = i;
                    // The later of two equal children is never chosen, and the loop stops when
                    // neither child is strictly earlier.
                    if (a < _heap.Count && _heap[a].next < _heap[m].next) m = a;
                    if (b < _heap.Count && _heap[b].next < _heap[m].next) m = b;
                    if (m == i) break;
                    (_heap[m], _heap[i]) = (_heap[i], _heap[m]);
                    i = m;
                }
                return top;
            }
        }

        // One particle system of the game's.
        sealed class Ps
        {
            public ParticleSystem ps;
            public ParticleSystemRenderer pr;
            public int id, profile = -1, n, shown;
            public bool want, local, had;
            public Matrix4x4 m;
        }

        // How a group of particle systems is drawn, and the pooled system that draws it back.
        sealed class PsLook
        {
            public Material mat, trail;
            public ParticleSystemRenderMode mode;
            public Mesh mesh;
            public bool rot3D, sheet, recv;
            public float vScale, lScale, cvScale, normalDir, fudge, minSize, maxSize;
            public ParticleSystemRenderSpace align;
            public ParticleSystemSortMode sort;
            public Vector3 pivot;
            public UnityEngine.Rendering.ShadowCastingMode shadows;
            public int tilesX, tilesY;
            public ParticleSystemAnimationType sheetType;
            public ParticleSystem.MinMaxCurve frames;
            public List<ParticleSystemVertexStream> streams;
            /// <summary>
            /// The buffer starts at 256 particles.
            /// </summary>
            public ParticleSystem.Particle[] buf = new ParticleSystem.Particle[256];
            public int count;
            public ParticleSystem pool;
        }

        // One line or trail of the game's.
        sealed class Ln
        {
            public Renderer r;
            public LineRenderer lr;
            public TrailRenderer tr;
            public int id, colorId;
            public bool web, far, recv, loop;
            public Material[] mats;
            public UnityEngine.Rendering.ShadowCastingMode shadows;
            public AnimationCurve width;
            public Gradient grad;
            public LineAlignment align;
            public LineTextureMode texMode;
            public int caps, corners;
            public readonly List<LnFrame> f = new List<LnFrame>();
            public LineRenderer pool;
        }

        // Something laid into the scene (a decal, a pool), with its growth.
        sealed class Laid
        {
            public float t, grow;
            public float end = float.MaxValue; // until a ghost takes it over it never ends
            public GameObject go, ghost;
            public Renderer[] rs;
        }

        sealed class MeshLog
        {
            public int id;
            public MeshFilter mf;
            public Mesh startRef, startCopy, live0;
            /// <summary>
            /// -2 is the starting value of shown, before any change has been shown.
            /// </summary>
            public int shown = -2;
            public readonly List<float> ts = new List<float>();
            public readonly List<Mesh> ms = new List<Mesh>();

            // The mesh in force before the first change.
            public Mesh Start => startCopy != null ? startCopy : startRef;
        }

        sealed class VertLog
        {
            public int id;
            public Mesh mesh;
            public Vector3[] start, end0;
            public Color32[] cstart, cend0;
            public int shown = -2;
            public readonly List<float> ts = new List<float>();
            public readonly List<Vector3[]> vs = new List<Vector3[]>();
            public readonly List<Color32[]> cs = new List<Color32[]>();
            public readonly List<Vector3[]> seen = new List<Vector3[]>();
            public readonly List<Color32[]> cseen = new List<Color32[]>();
        }

        sealed class Holes
        {
            public int id, cap;
            public Renderer r;
            public Transform part;
            public List<Vector4> live;
            public List<float> liveBorn;
            public SwingAnatomyFrame frame;
            public Vector4[] start, buf;
            public float[] bstart;
            public readonly List<float> ts = new List<float>();
            public readonly List<Vector4[]> vs = new List<Vector4[]>();
            public readonly List<float[]> bs = new List<float[]>();
        }

        sealed class Shape
        {
            public int id;
            public MeshFilter mf;
            public Mesh before, own;
            public Vector3[] start, live0;
            public int shown = -2;
            public readonly List<float> ts = new List<float>();
            public readonly List<Vector3[]> vs = new List<Vector3[]>();
        }

        // A kind of object the finder searches the scene for.
        sealed class Kind
        {
            public Type type;
            public bool children;
            public string fleet;
            /// <summary>
            /// at starts at float.MinValue and found starts empty, so a new kind holds no results.
            /// </summary>
            public float at = float.MinValue;
            public UnityEngine.Object[] found = new UnityEngine.Object[0];
        }

        sealed partial class MatLog
        {
            public int id;
            public Renderer r;
            public Material[] start, live0;
        }
    }
}
