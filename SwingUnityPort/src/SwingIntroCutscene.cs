/*
 * Plays a recorded intro cutscene by taking over the player body, its procedural rig and the main
 * camera, then restoring them afterwards. Load reads a take (body, rig and per-bone frames, plus
 * an optional time of day) and a camera path (timed keys with field of view and cuts) from
 * Resources text, once per selected variant, and it is first called through Ready. Drive maps a
 * 0..1 progress to seconds and takes control on first use. From then on each LateUpdate poses the
 * body from the frames and places the camera on a Hermite path at that time. This continues until
 * Release, an early back-out or destruction calls Give. A single static instance backs the whole
 * static API.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Swing.UnityPort
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after components with a lower order in
    /// the same frame, so the body pose and camera it writes override theirs.
    /// </summary>
    [DefaultExecutionOrder(20010)]
    public sealed class SwingIntroCutscene : MonoBehaviour
    {
        public static bool On = true;
        public static int StoryShot;
        // take + camera file per variant; both variants share the same take
        static readonly string[] TakePaths = { "Cutscenes/intro_take", "Cutscenes/intro_take" };
        /// <summary>
        /// Indexed by _use, in step with TakePaths.
        /// </summary>
        static readonly string[] CameraPaths = { "Cutscenes/intro_camera", "Cutscenes/intro_camera_reframed" };

        // frame tags, in file order, exactly as the recorder wrote them
        static readonly Regex PointRx = new Regex(@"\{""t"":(-?[0-9.]+)(.*?)\}(?=,\s*\{""t""|\s*\])", RegexOptions.Singleline);
        /// <summary>
        /// Group 1 names the array and group 2 holds its comma-separated numbers, which Nums
        /// parses.
        /// </summary>
        static readonly Regex ArrRx = new Regex(@"""(p|rp|rr|q|d)"":\[([^\]]*)\]");
        // {"t": ..., "fov": ..., "cut": ..., "p":[..], "o":[..], "r":[..]} - p is the
        // camera position, r its rotation quaternion
        static readonly Regex KeyRx = new Regex(@"\{""t"":(-?[0-9.eE+-]+),""fov"":(-?[0-9.eE+-]+),""cut"":(true|false),""p"":\[([^\]]*)\],""o"":\[([^\]]*)\],""r"":\[([^\]]*)\]\}");

        /// <summary>
        /// One take sample: p is the body position, rp the rig position (hasRig when recorded), rr
        /// the body rotation, q seven floats per bone, and a tod below zero means no time of day
        /// was recorded.
        /// </summary>
        sealed class Frame {
            public float t;
            public Vector3 p;
            public Vector3 rp; public bool hasRig;
            public Quaternion rr = Quaternion.identity;
            public float[] q;
            public float tod = -1f;
        }
        /// <summary>
        /// A camera key; cut makes the camera jump to this key at its time instead of blending into
        /// it.
        /// </summary>
        sealed class Key {
            public float t, fov;
            public bool cut;
            public Vector3 pos;
            public Quaternion rot;
        }

        readonly List<Frame> _frames = new List<Frame>();
        readonly List<Key> _keys = new List<Key>();
        /// <summary>
        /// Bone paths under the rig; entry k matches the seven floats starting at k*7 in each
        /// Frame.q.
        /// </summary>
        string[] _bones = new string[0];
        /// <summary>
        /// Transforms resolved from _bones; a path that Find can't resolve stays null and that bone
        /// is skipped.
        /// </summary>
        readonly List<Transform> _boneMap = new List<Transform>(32);
        int _weather;
        float _end;
        bool _loaded, _failed;
        /// <summary>
        /// _held is true from a successful Take until Give; _dressed records that the fixed look
        /// was applied.
        /// </summary>
        bool _held, _dressed;
        SwingPlayerMotor _motor;
        Rigidbody _rb;
        SwingProceduralRig _rig;
        SwingCameraRig _rigCam;
        Camera _cam;
        SwingTimeOfDay _tod;
        /// <summary>
        /// State captured in Take so Give can put everything back as it was.
        /// </summary>
        bool _motorWas, _rbKin, _rigWas, _rigCamWas;
        Vector3 _mp0, _rigLp0, _rbVel, _rbAng;
        Quaternion _mr0, _rigLq0;
        float _fov0, _near0;
        /// <summary>
        /// -1 marks that no time of day or weather was saved, so Give leaves it alone.
        /// </summary>
        float _tod0 = -1f;
        int _weather0 = -1;

        /// <summary>
        /// Picking the current variant, or switching while the cutscene is held, does nothing.
        /// Otherwise the loaded data and the failure flag are cleared, so the next Ready loads from
        /// the new paths, including a variant that failed before.
        /// </summary>
        public static void Use(int which)
        {
            which = Mathf.Clamp(which, 0, TakePaths.Length - 1);
            if (which == _use) return;
            if (_it != null && _it._held) return;
            _use = which;
            if (_it == null) return;
            _it._loaded = false; _it._failed = false;
            _it._frames.Clear(); _it._keys.Clear();
            _it._bones = new string[0]; _it._weather = 0;
        }

        static string TakePath => TakePaths[_use];
        static string CameraPath => CameraPaths[_use];
        static SwingIntroCutscene _it;
        // which take/camera pair is loaded:
        //   0 - the original camera
        //   1 - the reframed camera
        static int _use;

        /// <summary>
        /// Creates the persistent host after the first scene loads, unless an instance already
        /// exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingIntroCutscene");
            DontDestroyOnLoad(go);
            go.AddComponent<SwingIntroCutscene>();
        }

        void Awake()
        {
            useGUILayout = false;
            // Keeps a single instance; a second component removes itself before registering
            // anything.
            if (_it != null && _it != this) { Destroy(this); return; }
            _it = this;

            // The first two entries select a variant and then watch it; the third calls
            // Watch(false) without choosing a variant.
            SwingCutscenes.Add(new SwingCutscenes.Entry
            {
                name = "THE OPENING · YOUR SHOT",
                where = "HIS WINDOW · THE STORM",
                blocked = () => SwingStoryOpening.WatchBlocked(true),
                watch = () => { Use(0); SwingStoryOpening.Watch(true); },
            });
            SwingCutscenes.Add(new SwingCutscenes.Entry
            {
                name = "THE OPENING · REFRAMED",
                where = "YOUR SHOT, REFRAMED",
                blocked = () => SwingStoryOpening.WatchBlocked(true),
                watch = () => { Use(1); SwingStoryOpening.Watch(true); },
            });
            SwingCutscenes.Add(new SwingCutscenes.Entry
            {
                name = "THE OPENING · ORIGINAL",
                where = "THE SKETCH ON THE DARK",
                blocked = () => SwingStoryOpening.WatchBlocked(false),
                watch = () => SwingStoryOpening.Watch(false),
            });
        }

        void OnDestroy()
        {
            // Restores the player, camera and world if the object goes away mid-cutscene.
            if (_held) Give();
            if (_it == this) _it = null;
        }

        /// <summary>
        /// Ready triggers the first Load, so the files are read when a caller first asks.
        /// </summary>
        public static bool Ready => _it != null && SwingApartment.Ready && _it.Load();
        public static bool Playing => _it != null && _it._held;
        // fade from full black back to the scene, in seconds
        const float FromBlack = 0.8f;
        float _veil;
        /// <summary>
        /// Sets the black veil to full; LateUpdate fades it out over FromBlack seconds.
        /// </summary>
        public static void FadeUp() { if (_it != null) _it._veil = 1f; }
        float _driveT;
        /// <summary>
        /// Returns false if nothing is loaded or Take could not find a motor and camera. Example: k
        /// = 0.5 with _end = 40 s sets the time to 20 s. Drive only sets the time; the caller
        /// advances it.
        /// </summary>
        public static bool Drive(float k)
        {
            if (!Ready) return false;
            if (!_it._held) _it.Take();
            if (!_it._held) return false;
            _it._driven = true;
            _it._driveT = Mathf.Clamp01(k) * _it._end;
            return true;
        }
        public static void Release() { if (_it != null && _it._held) _it.Give(); }

        void OnGUI()
        {
            // Drawing only on Repaint avoids repeating the texture for layout and input events.
            if (_veil <= 0.001f || Event.current.type != EventType.Repaint) return;
            // A lower GUI.depth draws over GUI with a higher depth.
            GUI.depth = -2500;
            Color c = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, Mathf.Clamp01(_veil));
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = c;
        }

        void LateUpdate()
        {
            // Unscaled time keeps the fade running when timeScale is zero; at 60 fps each frame
            // removes about 1/48 of the veil.
            if (_veil > 0f) _veil = Mathf.Max(0f, _veil - Time.unscaledDeltaTime / FromBlack);
            if (!_held) return;
            // Hands control back as soon as the opening is no longer up.
            if (!SwingStoryOpening.Up) { Give(); return; }   // backed out early
            Pose(_driveT);
            Shoot(_driveT);
            // look three seconds ahead on the camera path so detail focus can
            // prepare what that shot will see
            Vector3 p; Quaternion r; float f;
            // The lookahead is clamped to _end, so near the end it targets the final camera pose.
            if (Eval(Mathf.Min(_driveT + 3f, _end), out p, out r, out f))
                SwingDetailFocus.Expect(p, r * Vector3.forward);
        }

        // --- take ---

        bool _driven;

        /// <summary>
        /// Saves and disables everything that would fight the cutscene for the body and camera,
        /// then sets _held.
        /// </summary>
        void Take()
        {
            _motor = FindFirstObjectByType<SwingPlayerMotor>();
            _cam = Camera.main;
            // Returning here leaves _held false and nothing changed, so Drive reports failure.
            if (_motor == null || _cam == null) return;

            // hold the body: the rigidbody goes kinematic and the motor is
            // disabled, both restored in Give
            _rb = _motor.GetComponent<Rigidbody>();
            if (_rb)
            {
                _rbKin = _rb.isKinematic;
                // Velocities are read only from a non-kinematic body, and Give restores them only
                // in that case.
                if (!_rbKin) { _rbVel = _rb.linearVelocity; _rbAng = _rb.angularVelocity; }
                _rb.isKinematic = true;
            }
            _motorWas = _motor.enabled;
            _motor.enabled = false;
            _motor.transform.GetPositionAndRotation(out _mp0, out _mr0);

            _rigCam = FindFirstObjectByType<SwingCameraRig>();
            if (_rigCam) { _rigCamWas = _rigCam.enabled; _rigCam.enabled = false; }
            _rig = _motor.GetComponentInChildren<SwingProceduralRig>();
            if (_rig)
            {
                _rigWas = _rig.enabled;
                _rig.enabled = false;
                _rig.transform.GetLocalPositionAndRotation(out _rigLp0, out _rigLq0);
            }

            // bone map, in the same order the recorder wrote it
            _boneMap.Clear();
            // The map is rebuilt on each Take, so its order always follows the currently loaded
            // _bones.
            if (_rig != null)
                foreach (string n in _bones) _boneMap.Add(_rig.transform.Find(n));

            // fixed look for the take: outfit preset 43, default colour,
            // no headgear; the saved look is put back in Give
            if (_rig != null)
            {
                SwingCharacterSkinData skin = SwingCharacterSkin.Load();
                skin.outfitPreset = 43;
                skin.clothingColor = "";
                skin.headgear = 0;
                SwingCharacterSkin.Apply(_rig, skin);
                _dressed = true;
            }

            _fov0 = _cam.fieldOfView;
            _near0 = _cam.nearClipPlane;
            // The near plane is raised to at least 0.05 and never lowered.
            _cam.nearClipPlane = Mathf.Max(_near0, 0.05f);

            // time of day and weather: only an explicit weather (1..5) is
            // applied - 0 leaves whatever is currently set
            _tod = FindFirstObjectByType<SwingTimeOfDay>();
            _tod0 = _tod != null ? _tod.timeOfDay : -1f;
            _weather0 = SwingWeather.Mode;
            if (_weather >= 1 && _weather <= 5) SwingWeather.Mode = _weather;

            // _held is set last, so an early return above never leaves a half-held state.
            _held = true;
        }

        /// <summary>
        /// Clears the flags first, then restores transforms, components, the skin, physics, camera,
        /// time of day and weather from the values saved in Take.
        /// </summary>
        void Give()
        {
            _held = false; _driven = false;
            if (_motor) { _motor.transform.SetPositionAndRotation(_mp0, _mr0); _motor.enabled = _motorWas; }
            if (_rig) { _rig.transform.SetLocalPositionAndRotation(_rigLp0, _rigLq0); _rig.enabled = _rigWas; }
            if (_rig && _dressed) { SwingCharacterSkin.Apply(_rig, SwingCharacterSkin.Load()); _dressed = false; }
            // The rigidbody pose is reset as well as the transform, so physics resumes from the
            // saved spot rather than the cutscene pose.
            if (_rb) { _rb.position = _mp0; _rb.rotation = _mr0; _rb.isKinematic = _rbKin;
                if (!_rbKin) { _rb.linearVelocity = _rbVel; _rb.angularVelocity = _rbAng; } }
            if (_rigCam) _rigCam.enabled = _rigCamWas;
            if (_cam) { _cam.fieldOfView = _fov0; _cam.nearClipPlane = _near0; }
            // The time of day is restored only when it was captured (not -1).
            if (_tod != null && _tod0 >= 0f) _tod.SetTOD(_tod0);
            if (_weather0 >= 0) SwingWeather.Mode = _weather0;
        }

        void Pose(float t)
        {
            if (_frames.Count == 0 || _motor == null) return;
            // i ends as the first frame at or after t, capped at the last. Example with frames at
            // 0, 1 and 2 s and t = 1.5: i = 2, blending frames 1 and 2 at u = 0.5; t = 5 gives u =
            // 1 on the last frame.
            int i = 1;
            while (i < _frames.Count - 1 && _frames[i].t < t) i++;
            // before the first frame and after the last one the end pose holds
            Frame f0 = _frames[Mathf.Max(0, i - 1)], f1 = _frames[Mathf.Min(i, _frames.Count - 1)];
            // Frames with equal times give u = 0 instead of dividing by zero.
            float u = f1.t > f0.t ? Mathf.Clamp01((t - f0.t) / (f1.t - f0.t)) : 0f;

            _motor.transform.position = Vector3.Lerp(f0.p, f1.p, u);
            Quaternion body = Quaternion.Slerp(f0.rr, f1.rr, u);
            // When the rig was recorded, the rig gets the world position and rotation and the
            // motor body keeps only its position; otherwise the motor carries the rotation.
            if (_rig && f0.hasRig)
            {
                _rig.transform.SetPositionAndRotation(Vector3.Lerp(f0.rp, f1.rp, u), body);
            }
            else _motor.transform.rotation = body;

            if (f0.q != null && f1.q != null && _rig != null)
            {
                for (int k = 0; k < _boneMap.Count; k++)
                {
                    Transform b = _boneMap[k];
                    // Each bone uses seven floats: local position x, y, z, then rotation x, y, z,
                    // w.
                    int j = k * 7;
                    // Unresolved bones and arrays too short for this bone are skipped, so the rest
                    // still animate.
                    if (b == null || j + 6 >= f0.q.Length || j + 6 >= f1.q.Length) continue;
                    b.localPosition = Vector3.Lerp(new Vector3(f0.q[j], f0.q[j + 1], f0.q[j + 2]),
                                                   new Vector3(f1.q[j], f1.q[j + 1], f1.q[j + 2]), u);
                    b.localRotation = Quaternion.Slerp(
                        new Quaternion(f0.q[j + 3], f0.q[j + 4], f0.q[j + 5], f0.q[j + 6]),
                        new Quaternion(f1.q[j + 3], f1.q[j + 4], f1.q[j + 5], f1.q[j + 6]), u);
                }
            }

            if (_tod != null && f0.tod >= 0f && f1.tod >= 0f)
            {
                float a = f1.tod - f0.tod;
                // Takes the short way round the cycle. Example: 95 to 5 gives a = -90, wrapped to
                // +10; at u = 0.5 the sum is 100, which Repeat turns into 0.
                if (a > 50f) a -= 100f; else if (a < -50f) a += 100f; // TOD cycle is 0..100
                _tod.SetTOD(Mathf.Repeat(f0.tod + a * u, 100f));
            }
        }

        void Shoot(float t)
        {
            if (_cam == null || !Eval(t, out Vector3 p, out Quaternion r, out float fov)) return;
            _cam.transform.SetPositionAndRotation(p, r);
            // The key's field of view is limited to the 10 to 120 degree range.
            _cam.fieldOfView = Mathf.Clamp(fov, 10f, 120f);
        }

        // the camera path: Hermite segments between keys, holding at the ends
        // and at a cut
        bool Eval(float t, out Vector3 pos, out Quaternion rot, out float fov)
        {
            // These defaults are what callers receive when there are no keys and the method
            // returns false.
            pos = default; rot = Quaternion.identity; fov = 60f;
            int n = _keys.Count;
            if (n == 0) return false;
            int i = 0;
            while (i + 1 < n && _keys[i + 1].t <= t) i++;
            Key k0 = _keys[i];
            // before the first key, at one key, at/after the last key, or a cut
            // ahead: hold
            if (n == 1 || t <= _keys[0].t || i + 1 >= n || _keys[i + 1].cut)
            {
                if (t < _keys[0].t) k0 = _keys[0];
                pos = k0.pos; rot = k0.rot; fov = k0.fov;
                return true;
            }
            Key k1 = _keys[i + 1];
            // A flat tangent leaves a cut key, so the segment starting at a cut does not pull
            // motion from the previous shot.
            Key a = (i > 0 && !k0.cut) ? _keys[i - 1] : null;
            Key b = (i + 2 < n && !_keys[i + 2].cut) ? _keys[i + 2] : null;
            float len = k1.t - k0.t;
            // Example: keys at 0, 2 and 4 s with t = 1 give i = 0, len = 2 and u = 0.5; the
            // tangent at key 1 is (key2 - key0) / 4 * 2.
            float u = Mathf.Clamp01((t - k0.t) / len);
            // tangents from the neighbouring keys, scaled to the segment; a
            // missing neighbour (an end or a cut) gives a flat tangent
            pos = Hermite(k0.pos, a != null ? (k1.pos - a.pos) / (k1.t - a.t) * len : Vector3.zero,
                          k1.pos, b != null ? (b.pos - k0.pos) / (b.t - k0.t) * len : Vector3.zero, u);
            Vector3 fw = Hermite(k0.rot * Vector3.forward, a != null ? (k1.rot * Vector3.forward - a.rot * Vector3.forward) / (k1.t - a.t) * len : Vector3.zero,
                                 k1.rot * Vector3.forward, b != null ? (b.rot * Vector3.forward - k0.rot * Vector3.forward) / (b.t - k0.t) * len : Vector3.zero, u);
            Vector3 up = Hermite(k0.rot * Vector3.up, a != null ? (k1.rot * Vector3.up - a.rot * Vector3.up) / (k1.t - a.t) * len : Vector3.zero,
                                 k1.rot * Vector3.up, b != null ? (b.rot * Vector3.up - k0.rot * Vector3.up) / (b.t - k0.t) * len : Vector3.zero, u);
            // The forward and up vectors are blended separately and rebuilt into a rotation. If
            // either shrinks near zero, a smoothstep slerp between the two keys is used instead.
            rot = fw.sqrMagnitude > 1e-4f && up.sqrMagnitude > 1e-4f
                ? Quaternion.LookRotation(fw, up)
                : Quaternion.Slerp(k0.rot, k1.rot, u * u * (3f - 2f * u));
            fov = Hermite1(k0.fov, a != null ? (k1.fov - a.fov) / (k1.t - a.t) * len : 0f,
                           k1.fov, b != null ? (b.fov - k0.fov) / (b.t - k0.t) * len : 0f, u);
            return true;
        }

        /// <summary>
        /// A cubic Hermite curve: u = 0 gives p1 and u = 1 gives p2, with m1 and m2 as the end
        /// tangents scaled to the segment.
        /// </summary>
        static Vector3 Hermite(Vector3 p1, Vector3 m1, Vector3 p2, Vector3 m2, float u)
        {
            float u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * p1 + (u3 - 2 * u2 + u) * m1 + (-2 * u3 + 3 * u2) * p2 + (u3 - u2) * m2;
        }
        static float Hermite1(float p1, float m1, float p2, float m2, float u)
        {
            float u2 = u * u, u3 = u2 * u;
            return (2 * u3 - 3 * u2 + 1) * p1 + (u3 - 2 * u2 + u) * m1 + (-2 * u3 + 3 * u2) * p2 + (u3 - u2) * m2;
        }

        // --- load ---

        bool Load()
        {
            if (_loaded) return true;
            if (_failed) return false;
            // A failure stays sticky, so later Ready calls return false without rereading, until
            // Use clears it.
            _failed = true; // cleared below on success

            var takeFile = Resources.Load<TextAsset>(TakePath);
            var camFile = Resources.Load<TextAsset>(CameraPath);
            if (takeFile == null || camFile == null)
            {
                Debug.LogWarning($"[SWING] title cutscene · Resources/{TakePath} or {CameraPath} is missing: the original title");
                return false;
            }
            try
            {
                string t = takeFile.text;
                var wm = Regex.Match(t, @"""weather"":\s*(\d+)");
                // Without a weather field, _weather stays at its current value, 0 after
                // construction or a Use reset.
                if (wm.Success) _weather = int.Parse(wm.Groups[1].Value, CultureInfo.InvariantCulture);
                var bm = Regex.Match(t, @"""bones"":\s*\[([^\]]*)\]");
                // Quotes are removed and names split on commas, in recorder order.
                if (bm.Success && bm.Groups[1].Value.Trim().Length > 0) _bones = bm.Groups[1].Value.Replace("\"", "").Split(',');

                int pi = t.IndexOf("\"points\"", StringComparison.Ordinal);
                // Starting at "points" skips header fields that PointRx would otherwise take as
                // frames.
                string pts = pi >= 0 ? t.Substring(pi) : t; // past header's few {"t":..} fields
                foreach (Match m in PointRx.Matches(pts))
                {
                    var f = new Frame { t = Num(m.Groups[1].Value) };
                    foreach (Match a in ArrRx.Matches(m.Groups[2].Value))
                    {
                        float[] v = Nums(a.Groups[2].Value);
                        switch (a.Groups[1].Value)
                        {
                            // An array with too few values throws here; the catch below then drops
                            // the whole load.
                            case "p": f.p = new Vector3(v[0], v[1], v[2]); break;
                            case "rp": f.rp = new Vector3(v[0], v[1], v[2]); f.hasRig = true; break;
                            case "rr": f.rr = new Quaternion(v[0], v[1], v[2], v[3]); break;
                            case "q": f.q = v; break;
                            case "d": f.tod = v[0]; break;
                        }
                    }
                    // Without a rig position, the rig defaults to the body position.
                    if (!f.hasRig) f.rp = f.p;
                    _frames.Add(f);
                }
                // The sort puts frames in time order, which the forward search in Pose depends on.
                _frames.Sort((x, y) => x.t.CompareTo(y.t));

                foreach (Match m in KeyRx.Matches(camFile.text))
                {
                    float[] o = Nums(m.Groups[4].Value), r = Nums(m.Groups[6].Value);
                    _keys.Add(new Key
                    {
                        t = Num(m.Groups[1].Value),
                        fov = Num(m.Groups[2].Value),
                        cut = m.Groups[3].Value == "true",
                        pos = new Vector3(o[0], o[1], o[2]),
                        rot = new Quaternion(r[0], r[1], r[2], r[3]).normalized,
                    });
                }
                _keys.Sort((x, y) => x.t.CompareTo(y.t));
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[SWING] title cutscene · couldn't read it: {e.Message}");
                // Both lists are cleared, so a partly parsed take is never played; _failed stays
                // set.
                _frames.Clear(); _keys.Clear();
                return false;
            }
            // Pose needs at least two frames to blend, and Eval needs at least one key.
            if (_frames.Count < 2 || _keys.Count == 0)
            {
                Debug.LogWarning("[SWING] title cutscene · no frames or no camera keys: the original title");
                return false;
            }
            // The cutscene lasts until the later of the last frame and the last camera key.
            _end = Mathf.Max(_frames[_frames.Count - 1].t, _keys[_keys.Count - 1].t);
            _loaded = true; _failed = false;
            Debug.Log($"[SWING] title cutscene · {_frames.Count} frames, {_end:0.0} s, {_keys.Count} camera keys, weather {_weather}");
            return true;
        }

        static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        static float[] Nums(string s)
        {
            string[] f = s.Split(',');
            var v = new float[f.Length];
            // Empty entries become 0, so "1,,3" parses as 1, 0, 3 and an empty array yields a
            // single 0.
            for (int i = 0; i < f.Length; i++) v[i] = f[i].Trim().Length > 0 ? Num(f[i].Trim()) : 0f;
            return v;
        }
    }
}
