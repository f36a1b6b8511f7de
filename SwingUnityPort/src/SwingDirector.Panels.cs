/*
 * Draws the director's immediate-mode panels: a header with a take picker and a two-press delete,
 * a deck of transport, speed, in/out, render, camera-mode, keyframe and look controls, and a
 * timeline for scrubbing and dragging camera keys. Every method runs once per IMGUI event, so Btn,
 * Slider and Timeline both read input and, on Repaint only, draw. They share the playhead state:
 * _t is the time, _paused stops playback, _snap is set whenever the time jumps, and _t0/_t1 bound
 * the window. Key edits call Remember before they change anything and SaveKeys after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Swing.UnityPort
{
    public sealed partial class SwingDirector : MonoBehaviour
    {
        // ── STATE ────────────────────────────────────────────────────────────
        private int _speed = 7;                    // 1.0× — play live first
        private Cam _cam = Cam.Follow;
        private float _fov = 60f;
        private float _pitch = 12f, _orbit = 7f, _oPitch = 12f;
        private float _followFit = 1f;
        private float _holdK = -1f, _tod0 = -1f;
        private int _weather0 = -1, _weShown = -1;
        private Quaternion _camRot = Quaternion.identity;
        private float _camFov = 60f;

        // ── CAMERA KEYS ─────────────────────────────────────────────────────
        private readonly List<CamKey> _takeKeys = new List<CamKey>();
        /// <summary>
        /// _keys starts as the static TapeKeys list, so edits made through it before it is
        /// reassigned land in the one list every director instance shares.
        /// </summary>
        private List<CamKey> _keys = TapeKeys;
        /// <summary>
        /// Times drawn as tall pale markers on the timeline.
        /// </summary>
        private readonly List<float> _freezes = new List<float>();
        /// <summary>
        /// Speed keys, each with x as a time and y as a speed; Timeline plots them and CLEAR KEYS
        /// empties them together with _keys.
        /// </summary>
        private readonly List<Vector2> _ramp = new List<Vector2>();
        private static readonly List<CamKey> TapeKeys = new List<CamKey>();
        private static readonly float[] RampSpeeds = { 0.1f, 0.25f, 0.5f, 1f, 2f };
        /// <summary>
        /// LensNames, LensBlur and LensRange are parallel and indexed by _lens, which Deck cycles
        /// 0→1→2→3→0; index 0 is OFF with zero blur.
        /// </summary>
        private static readonly string[] LensNames = { "OFF", "f/5.6", "f/2.8", "f/1.4" };
        private static readonly float[] LensBlur = { 0f, 6f, 11f, 20f };
        private static readonly float[] LensRange = { 0f, 3f, 1.4f, 0.6f };
        /// <summary>
        /// Deck flips _grade with 1 - _grade, so only these two entries, and the two matching rows
        /// of Grades, are ever selected.
        /// </summary>
        private static readonly string[] GradeNames = { "OFF", "NOIR" };
        private static readonly float[,] Grades = {
            { 1f, 1f, 0f, 0f, 0f, 0f, 0f, 1f, 1f, 1f },
            { 1f, 1.35f, 1f, 0.45f, 0f, 0f, 0f, 1f, 1f, 1f },
        };
        /// <summary>
        /// Indexed by _shake, which Deck cycles through all three entries.
        /// </summary>
        private static readonly string[] ShakeNames = { "OFF", "HANDHELD", "ACTION" };
        /// <summary>
        /// Matches objects that open with {"t":number, capturing the number and then, lazily, the
        /// rest up to a } followed either by another {"t" object or by the closing ], so inner
        /// braces do not end a match early.
        /// </summary>
        private static readonly Regex PointRx = new Regex(
            "\\{\"t\":(-?[0-9.]+)(.*?)\\}(?=,\\s*\\{\"t\"|\\s*\\])", RegexOptions.Singleline);

        // ── TAKE PLAYBACK ───────────────────────────────────────────────────
        private readonly List<string> _files = new List<string>();
        private int _pick = -1;

        /// <summary>
        /// Captures a listed field name and the text between its brackets; the capture stops at the
        /// first ], so the value has to be a flat array.
        /// </summary>
        private static readonly Regex ArrRx = new Regex(
            "\"(p|rp|rr|q|wl|wr|cp|cr|cf|d|s|h|gn|we|fm|fa|fs)\":\\[([^\\]]*)\\]");
        private readonly List<Transform> _boneMap = new List<Transform>(64);
        private readonly SwingTakeForm.Player _formPlay = new SwingTakeForm.Player();
        private readonly List<Snap> _undo = new List<Snap>();
        private readonly List<Snap> _redo = new List<Snap>();
        /// <summary>
        /// Matches one serialised camera key only when the fields come in exactly this order (t,
        /// fov, cut, p, o, r) with no whitespace, capturing the two numbers, the cut flag and the
        /// three array bodies in groups 1 to 6.
        /// </summary>
        private static readonly Regex KeyRx = new Regex(
            "\\{\"t\":(-?[0-9.eE+-]+),\"fov\":(-?[0-9.eE+-]+),\"cut\":(true|false)," +
            "\"p\":\\[([^\\]]*)\\],\"o\":\\[([^\\]]*)\\],\"r\":\\[([^\\]]*)\\]\\}");

        private readonly List<Transform> _bodyT = new List<Transform>(128);
        private readonly List<(Vector3 pos, Quaternion rot, Vector3 rp)> _bodyPose =
            new List<(Vector3, Quaternion, Vector3)>(128);
        private int _bodyPosedFrame = -1;

        // ── RECORDING 2.0: EYES, EARS, COLOR ────────────────────────────────
        private static readonly string[] ShutterNames = { "180°", "90°", "45°" };
        private readonly List<ParticleSystem> _weather = new List<ParticleSystem>();
        private readonly List<bool> _weatherWas = new List<bool>();
        private readonly List<Camera> _redirected = new List<Camera>(4);
        private Camera[] _camBuf = new Camera[16];
        private readonly List<Renderer> _takeHidden = new List<Renderer>();
        private readonly Queue<AsyncGPUReadbackRequest> _reads = new Queue<AsyncGPUReadbackRequest>(8);

        private static readonly float[] Shutters = { 0.5f, 0.25f, 0.125f };

        // ── QUALITY + CAMERA + DECK ─────────────────────────────────────────
        private static readonly string[] QualityNames = { "FAST", "SMOOTH", "BEST" };
        private static readonly int[] Rates = { 30, 60, 120 };

        /// <summary>
        /// The order must match the Cam enum, since Deck casts between Cam and these indices and
        /// numbers the buttons i + 1.
        /// </summary>
        private static readonly string[] CamNames = { "GAME", "FOLLOW", "ORBIT", "TRIPOD", "FREE", "KEYS" };
        /// <summary>
        /// Indexed by _speed, which the +/- buttons clamp to 0..9. Index 7 is 1×, and indices 0–3
        /// play in reverse.
        /// </summary>
        private static readonly float[] Speeds = { -2f, -1f, -0.5f, -0.25f, 0.1f, 0.25f, 0.5f, 1f, 2f, 4f };

        /// <summary>
        /// The comparisons are strict, so a key lying exactly on _t0 or _t1 counts as inside the
        /// window.
        /// </summary>
        private bool OutsideWindow(CamKey k) => k.t < _t0 || k.t > _t1;

        private static readonly Color Panel = new Color(0.03f, 0.035f, 0.045f, 0.94f);
        private static readonly Color Dark = new Color(0.05f, 0.06f, 0.08f);

        /// <summary>
        /// A mutable reference type: Timeline keeps one instance in _dragCamKey, rewrites its t,
        /// re-sorts _keys around it and then finds it again with IndexOf.
        /// </summary>
        private sealed class CamKey
        {
            public float t;
            public float fov;
            public Vector3 pos;
            public Vector3 off;
            public Quaternion rot;
            public bool cut;
        }

        /// <summary>
        /// W is the screen width and k the UI scale. Tape mode shows a fixed caption; take mode
        /// shows the recording picker, and the delete button appears only once a take is loaded.
        /// </summary>
        private void Top(float W, float k)
        {
            float pad = 24 * k;
            SwingUI.Plate(new Rect(0, 0, 760 * k, 64 * k), 0.6f);
            SwingUI.Text(new Rect(pad, 14 * k, 200 * k, 34 * k), "DIRECTOR", 28, SwingUI.HeroC, TextAnchor.MiddleLeft, true);
            float x = pad + SwingUI.Width("DIRECTOR", 28, true) + 20 * k;
            if (_src == Src.Tape)
            {
                SwingUI.Text(new Rect(x, 14 * k, 420 * k, 34 * k), "INSTANT REPLAY  ·  EVERYTHING IN IT", 18, SwingUI.Ink, TextAnchor.MiddleLeft, true);
            }
            else
            {
                Rect pickR = new Rect(x, 16 * k, 250 * k, 30 * k);
                // The loaded take's label wins; with nothing loaded, the text depends on whether
                // any files were found.
                string lbl = _take != null ? _take.label : _files.Count == 0 ? "NO RECORDINGS YET (K / L)" : "PICK ONE";
                if (Btn(pickR, lbl + (_dropOpen ? "  (CLOSE)" : "  (CHANGE)"), _dropOpen))
                {
                    // Opening the list calls Scan first, so _files is refreshed before the menu is
                    // drawn below.
                    _dropOpen = !_dropOpen; if (_dropOpen) Scan();
                }
                if (_dropOpen && _files.Count > 0)
                {
                    float rh = 32 * k * 1f;
                    // The menu grows with the list up to 360k; with 20 files at k = 1 the content
                    // is 648 tall but the view is 360, so the rest scrolls.
                    float H = Mathf.Min(360 * k, rh * _files.Count + 8 * k);
                    Rect menu = new Rect(pickR.x, pickR.yMax + 6 * k, pickR.width + 20 * k, H);
                    SwingUI.Fill(menu, Panel);
                    // No fixed cap — the list scrolls instead of hiding the eldest away.
                    _dropScroll = GUI.BeginScrollView(menu, _dropScroll,
                        new Rect(0, 0, pickR.width, rh * _files.Count + 8 * k), false, false,
                        GUIStyle.none, GUI.skin.verticalScrollbar);
                    for (int i = 0; i < _files.Count; i++)
                    {
                        Rect r = new Rect(4 * k, 4 * k + i * rh, pickR.width - 8 * k, rh - 4 * k);
                        if (Btn(r, Label(_files[i]), i == _pick)) Load(i);
                    }
                    GUI.EndScrollView();
                }
                if (_take != null)
                {
                    // Two-press delete: the first press arms it for 3 seconds of real time, and a
                    // second press inside that window deletes and disarms; once the time passes,
                    // the label reverts by itself.
                    bool armed = Time.realtimeSinceStartup < _delArmUntil;
                    Rect del = new Rect(pickR.xMax + 10 * k, pickR.y, FreezeArc * k, pickR.height);
                    if (Btn(del, armed ? "SURE? PRESS AGAIN" : "DELETE TAKE", armed, true, new Color(0.95f, FineEase, 0.17f)))
                    {
                        if (armed) { _delArmUntil = 0f; DeleteTake(); }
                        else _delArmUntil = Time.realtimeSinceStartup + 3f;
                    }
                }
            }
            bool orb = _cam == Cam.Orbit;
            // The help box is drawn taller in orbit mode, for the orbit help text.
            SwingUI.Text(new Rect(W - 900 * k - pad, 12 * k, 900 * k, (orb ? 100 : 80) * k), orb ? HelpOrbit : Help, 14.4f, new Color(1f, 1f, 1f, 0.55f), TextAnchor.UpperRight, true);
        }

        /// <summary>
        /// Lays out four rows of controls plus the timeline. y moves down row by row, x runs left
        /// to right, and the right-hand render controls are placed leftwards from the panel's right
        /// edge.
        /// </summary>
        private void Deck(Rect p, float k)
        {
            SwingUI.Fill(p, Panel);
            float pad = 24 * k, w = p.width, y = p.y + 14 * k;

            // Timeline row
            SwingUI.Text(new Rect(pad, y, 90 * k, 26 * k), Clock(_t - _t0), 18, SwingUI.Ink, TextAnchor.MiddleLeft, true);
            SwingUI.Text(new Rect(w - pad - 90 * k, y, 90 * k, 26 * k), Clock(_t1 - _t0), 18, SwingUI.Dim, TextAnchor.MiddleRight, true);
            Timeline(new Rect(pad + 100 * k, y, w - 2 * pad - 200 * k, 26 * k), k);
            y += 44 * k;

            // Row 1 — transport, speed, marks
            float bh = 32 * k, gap = 8 * k;
            float x = pad;
            // In and out may have been set in either order, so this jumps to the earlier of the
            // two.
            if (Btn(new Rect(x, y, 44 * k, bh), "|<")) { _t = Mathf.Min(_in, _out); _snap = true; }
            x += 44 * k + gap;
            if (Btn(new Rect(x, y, 44 * k, bh), "<"))
            {
                // This steps without clamping _t; only Timeline's scrubbing clamps it to the
                // window.
                _paused = true; _t -= 1f / 30f; _snap = true;     // one frame back, at 30 fps
            }
            x += 44 * k + gap;
            if (Btn(new Rect(x, y, 96 * k, bh), _paused ? "PLAY" : "PAUSE", !_paused))
            {
                // Pressing play at the end of a forward take restarts it: with _t1 = 10 and _t =
                // 9.995, playback jumps back to the earlier mark first.
                if (_paused && Speeds[_speed] > 0f && _t >= _t1 - 0.01f) _t = Mathf.Min(_in, _out);
                _paused = !_paused;
            }
            x += 96 * k + gap;
            if (Btn(new Rect(x, y, 44 * k, bh), ">"))
            {
                _paused = true; _t += 1f / 30f; _snap = true;     // one frame forward, at 30 fps
            }
            x += 44 * k + gap * 3;
            if (Btn(new Rect(x, y, 36 * k, bh), "-")) _speed = Mathf.Max(0, _speed - 1);
            x += 36 * k + gap;
            // While speed keys exist, the readout shows the ramp's speed at the playhead instead
            // of the fixed step.
            float curSp = Ramped ? RampAt(_t) : Speeds[_speed];
            // For example, _speed 2 gives -0.5, shown as "REV 0.5×". The text is Ink only at
            // exactly 1× and uses the hero colour otherwise.
            SwingUI.Text(new Rect(x, y, 70 * k, bh), (Ramped ? "RAMP " : curSp < 0f ? "REV " : "") + Mathf.Abs(curSp).ToString("0.##", CultureInfo.InvariantCulture) + "×", 18, curSp == 1f ? SwingUI.Ink : SwingUI.HeroC, TextAnchor.MiddleCenter, true);
            x += 70 * k + gap;
            if (Btn(new Rect(x, y, 36 * k, bh), "+")) _speed = Mathf.Min(Speeds.Length - 1, _speed + 1);
            x += 36 * k + gap * 3;
            if (Btn(new Rect(x, y, 60 * k, bh), "IN"))
            {
                _in = _t; Say("IN  " + Clock(_t - _t0));
            }
            x += 60 * k + gap;
            if (Btn(new Rect(x, y, 60 * k, bh), "OUT"))
            {
                _out = _t; Say("OUT  " + Clock(_t - _t0));
            }
            x += 60 * k + gap;
            // Clip length is the mark distance over the current speed, using 1 for a reverse speed
            // and never dividing by less than FineK: marks 2 and 6 at 0.5× give 8 seconds, and at
            // -1× they give 4.
            SwingUI.Text(new Rect(x, y, 200 * k, bh), Clock(Mathf.Abs(_out - _in) / Mathf.Max(FineK, curSp > 0 ? curSp : 1f)) + " CLIP", 16, SwingUI.Dim, TextAnchor.MiddleLeft, true);
            float rx = w - pad;
            rx -= 110 * k;
            if (Btn(new Rect(rx, y, 110 * k, bh), "LEAVE")) { Close(); return; }
            rx -= 150 * k + gap;
            // RENDER spans two rows and only raises _startJob; the render job is started from that
            // flag, not here.
            if (Btn(new Rect(rx, y, 150 * k, bh * 2 + gap), "RENDER", true, true, SwingUI.DangerC)) _startJob = true;
            rx -= 96 * k + gap;
            if (Btn(new Rect(rx, y, 96 * k, bh), _prores ? "PRORES" : "MP4")) _prores = !_prores;
            rx -= 96 * k + gap;
            if (Btn(new Rect(rx, y, 96 * k, bh), QualityNames[_quality], _quality == 0)) _quality = (_quality + 1) % QualityNames.Length;
            float row2 = y + bh + gap;
            // The second row starts left of the LEAVE and RENDER slots, because RENDER already
            // fills both rows on the right.
            float ox = w - pad - 110 * k - gap - 150 * k - gap;
            ox -= 96 * k;
            if (Btn(new Rect(ox, row2, 96 * k, bh), Rates[_rate] + " FPS")) _rate = (_rate + 1) % Rates.Length;
            ox -= 110 * k + gap;
            if (Btn(new Rect(ox, row2, 110 * k, bh), "SHUTTER " + ShutterNames[_shutter],
                false, _quality > 0 && _src == Src.Tape)) _shutter = (_shutter + 1) % Shutters.Length;
            var size = OutSize();
            // The output size is drawn in the second row, under LEAVE.
            SwingUI.Text(new Rect(w - pad - 110 * k, row2, 110 * k, bh), size.x + "×" + size.y, 16, SwingUI.Dim, TextAnchor.MiddleRight, true);
            y += bh + gap;

            // Row 2 — mode + camera readout
            x = pad;
            for (int i = 0; i < CamNames.Length; i++)
            {
                // GAME mode is offered only for a tape source or when TakeCam holds.
                bool live = i != (int)Cam.Game || _src == Src.Tape || TakeCam;
                if (Btn(new Rect(x, y, 92 * k, bh), (i + 1) + "  " + CamNames[i], _cam == (Cam)i, live))
                    SetCam((Cam)i);
                x += 92 * k + gap;
            }
            x += gap * 2;
            SwingUI.Text(new Rect(x, y, 56 * k, bh), "LENS", 16, SwingUI.Dim, TextAnchor.MiddleLeft, true);
            x += 56 * k;
            _fov = Slider(new Rect(x, y, 170 * k, bh), _fov, 5f, FovMax, k);
            x += 170 * k + gap;
            // The slider sets _fov, but this readout converts _camFov, the lens actually in use,
            // so the two can differ for a moment.
            SwingUI.Text(new Rect(x, y, 70 * k, bh), Mathf.RoundToInt(Mm(_camFov)) + " MM", 16, SwingUI.Ink, TextAnchor.MiddleLeft, true);
            y += bh + gap;

            // Row 3 — keyframes
            x = pad;
            // Labels holding "||" carry two variants; the whole string goes to SwingUI.Text.
            if (Btn(new Rect(x, y, 110 * k, bh), "+ KEY||K  + KEY")) AddKey();
            x += 110 * k + gap;
            if (Btn(new Rect(x, y, 110 * k, bh), "- KEY||L  - KEY", false, _keys.Count > 0)) DeleteKey();
            x += 110 * k + gap;
            if (Btn(new Rect(x, y, 90 * k, bh), "CUT||C  CUT", false, _keys.Count > 0)) CutKey();
            x += 90 * k + gap;
            if (Btn(new Rect(x, y, 150 * k, bh), "AIM AT HIM", _aim)) { _aim = !_aim; SaveKeys(); }
            x += 150 * k + gap;
            if (Btn(new Rect(x, y, 170 * k, bh), "RIDE WITH HIM", _ride)) { _ride = !_ride; SaveKeys(); }
            x += 170 * k + gap;
            // The clear confirmation expires 3 seconds of unscaled time after arming; the check
            // runs on every draw.
            if (_clearArmed && Time.unscaledTime - _clearAt > 3f) _clearArmed = false;
            if (Btn(new Rect(x, y, 130 * k, bh), _clearArmed ? "SURE?" : "CLEAR KEYS", _clearArmed,
                    _keys.Count > 0 || _ramp.Count > 0, SwingUI.DangerC))
            {
                if (_clearArmed)
                {
                    // The snapshot is taken before the lists are emptied, so the cleared keys can
                    // be brought back with undo.
                    Remember("CLEAR KEYS");
                    _keys.Clear();                 // the whole camera track, cuts included
                    _ramp.Clear();                 // and its speed keys
                    _clearArmed = false; SaveKeys();
                    Say("KEYS AND SPEED KEYS CLEARED  ·  {LB}+{X} UNDOES IT||KEYS AND SPEED KEYS CLEARED  ·  U UNDOES IT");
                }
                else { _clearArmed = true; _clearAt = Time.unscaledTime; }
            }
            x += 130 * k + gap;
            if (Btn(new Rect(x, y, 90 * k, bh), "UNDO||U  UNDO", false, _undo.Count > 0)) Undo();
            x += 90 * k + gap;
            if (Btn(new Rect(x, y, 90 * k, bh), "REDO||Y  REDO", false, _redo.Count > 0)) Redo();
            x += 90 * k + gap;
            // Same 3-second expiry as CLEAR KEYS; the button is live only for a take with recorded
            // events.
            if (_epicArmed && Time.unscaledTime - _epicAt > 3f) _epicArmed = false;
            if (Btn(new Rect(x, y, 170 * k, bh), _epicArmed ? "SURE?" : "MAKE IT EPIC||M  MAKE IT EPIC", _epicArmed, _src == Src.Take && _take != null && _take.events.Count > 0, SwingUI.HeroC)) MakeItEpic();
            x += 170 * k + gap * 2;
            SwingUI.Text(new Rect(x, y, 420 * k, bh), _keys.Count == 0 ? "FLY TO A VIEW, PRESS {B|K}; LATER ON, ANOTHER; THEN {A|6} PLAYS THE MOVE" : _keys.Count + (_keys.Count == 1 ? " KEY" : " KEYS"), 16, SwingUI.Dim, TextAnchor.MiddleLeft, true);
            y += bh + gap;

            // Row 4 — look: lens, grade, shake, bars, follow
            x = pad;
            SwingUI.Text(new Rect(x, y, 70 * k, bh), "LOOK", 16, SwingUI.Dim, TextAnchor.MiddleLeft, true);
            x += 70 * k;
            if (Btn(new Rect(x, y, 150 * k, bh), "LENS " + LensNames[_lens], _lens > 0))
            {
                // Every look change calls SaveKeys, so lens, grade, shake and bars are stored
                // along with the keys.
                _lens = (_lens + 1) % LensNames.Length; SaveKeys();
            }
            x += 150 * k + gap;
            if (Btn(new Rect(x, y, 240 * k, bh), "GRADE " + GradeNames[_grade], _grade > 0))
            {
                _grade = 1 - _grade; SaveKeys();
                Say(_grade > 0 ? "GRADE NOIR" : "GRADE OFF  ·  THE PICTURE AS IT IS");
            }
            x += 240 * k + gap;
            if (Btn(new Rect(x, y, 190 * k, bh), "SHAKE " + ShakeNames[_shake], _shake > 0))
            {
                _shake = (_shake + 1) % ShakeNames.Length; SaveKeys();
            }
            x += 190 * k + gap;
            if (Btn(new Rect(x, y, 130 * k, bh), "BARS 2.39", _bars)) { _bars = !_bars; SaveKeys(); }
            x += 130 * k + gap * 3;
            if (Btn(new Rect(x, y, 230 * k, bh), _picking ? "CLICK A THING" : _follow != null ? "FOLLOWING · HIM||F  FOLLOWING · HIM" : "FOLLOW A THING||F  FOLLOW A THING", _picking || _follow != null))
                ToggleFollow();
            x += 230 * k + gap;
            if (Btn(new Rect(x, y, 150 * k, bh), NearFreeze ? "UNFREEZE||Z  UNFREEZE" : "FREEZE||Z  FREEZE", NearFreeze, true, default)) FreezeKey();
            x += 150 * k + gap;
            if (_fine) SwingUI.Text(new Rect(x, y, FovMax * k, bh), "FINE", 16, SwingUI.Ink, TextAnchor.MiddleLeft, true);
        }

        /// <summary>
        /// Handles the mouse first on every event and draws only on Repaint. A press on a camera
        /// key drags that key; a press elsewhere scrubs the playhead. Release is read from rawType,
        /// so it still ends the drag when the event was already used or the pointer is off the
        /// rail.
        /// </summary>
        private void Timeline(Rect r, float k)
        {
            Event e = Event.current;
            // The floor on span keeps the time-to-pixel mapping finite when _t1 equals _t0.
            float span = Mathf.Max(0.001f, _t1 - _t0);
            // A click near a camera key carries it, letting go drops it in place.
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition))
            {
                _dragCamKey = null;
                for (int j = 0; j < _keys.Count; j++)
                {
                    float rx = r.x + ((_keys[j].t - _t0) / span) * r.width;
                    // The hit area is ±8k across and ±16k up and down from the rail centre; keys
                    // are tested in list order and the first hit wins.
                    if (Mathf.Abs(e.mousePosition.x - rx) <= 8 * k && Mathf.Abs(e.mousePosition.y - r.center.y) <= 16 * k)
                    { _dragCamKey = _keys[j]; _dragKeyMoved = false; _t = _keys[j].t; _paused = true; _snap = true; break; }
                }
                if (_dragCamKey == null) _drag = true;
                e.Use();
            }
            if (_dragCamKey != null && (e.type == EventType.MouseDrag))
            {
                // The snapshot is taken only on the first movement, so a click without a drag
                // leaves no undo entry.
                if (!_dragKeyMoved) { Remember("KEY MOVED"); _dragKeyMoved = true; }
                // Pointer to time: with r.x 100, a width of 800, _t0 0 and _t1 20, a pointer at x
                // 500 gives 10 seconds, clamped to the window.
                _dragCamKey.t = Mathf.Clamp(_t0 + ((e.mousePosition.x - r.x) / r.width) * span, _t0, _t1);
                // Re-sorting on every move keeps _keys ordered in time while the dragged key
                // passes its neighbours.
                _keys.Sort((a, b) => a.t.CompareTo(b.t));
                _t = _dragCamKey.t; _paused = true; _snap = true;
                e.Use();
            }
            if (_drag && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown))
            {
                _t = Mathf.Clamp(_t0 + ((e.mousePosition.x - r.x) / r.width) * span, _t0, _t1);
                _paused = true; _snap = true;
            }
            if (e.rawType == EventType.MouseUp)
            {
                // Keys are saved and announced only when one actually moved, giving its new
                // 1-based position after the sort.
                if (_dragCamKey != null && _dragKeyMoved)
                {
                    _keys.Sort((a, b) => a.t.CompareTo(b.t));
                    Say("KEY " + (_keys.IndexOf(_dragCamKey) + 1) + " MOVED TO " + Clock(_dragCamKey.t - _t0));
                    SaveKeys();
                }
                _dragCamKey = null; _dragKeyMoved = false;
                _drag = false;
            }
            if (e.type != EventType.Repaint) return;
            float cy = r.center.y;
            float X(float wt) => r.x + ((wt - _t0) / span) * r.width;
            const float hi = 2f;
            // Log scale: speeds clamped to FineK..2 map into a band below the rail centre, with 2×
            // at cy + 10k and FineK at cy + 27k.
            float Y(float sp) => cy + 27 * k - Mathf.InverseLerp(Mathf.Log(FineK), Mathf.Log(hi),
                Mathf.Log(Mathf.Clamp(sp, FineK, hi))) * 17 * k;   // BELOW the rail, and still in it

            SwingUI.Pill(new Rect(r.x, cy - 4 * k, r.width, 8 * k), new Color(1f, 1f, 1f, 0.14f));
            // The in/out band is at least 8k wide, so it stays visible when the two marks
            // coincide.
            float ix = X(Mathf.Min(_in, _out)), ox = X(Mathf.Max(_in, _out));
            SwingUI.Pill(new Rect(ix, cy - 4 * k, Mathf.Max(8 * k, ox - ix), 8 * k), new Color(SwingUI.SwingC.r, SwingUI.SwingC.g, SwingUI.SwingC.b, 0.55f));
            // Take events, colored by kind: kills red, crashes gold, shots white.
            if (_src == Src.Take && _take != null)
            {
                foreach (var (et, ek) in _take.events)
                {
                    // Booms are orange and form events use the villain colour; shot ticks are 7
                    // tall and all other kinds 12.
                    Color ec = ek == "kill" ? SwingUI.DangerC : ek == "boom" ? new Color(1f, 0.55f, 0.15f)
                        : ek == "crash" ? new Color(1f, 0.85f, FineEase) : ek == "form" ? SwingUI.VillainC : new Color(1f, 1f, 1f, 0.7f);
                    float eh = ek == "shot" ? 7 : 12;
                    SwingUI.Fill(new Rect(X(et) - LiftRate * k, cy - (8 + eh) * k, 3 * k, eh * k), ec);
                }
            }
            foreach (CamKey ck in _keys)
                SwingUI.Pill(new Rect(X(ck.t) - 5 * k, cy - 10 * k, 10 * k, 20 * k), ck.cut ? SwingUI.DangerC : SwingUI.HeroC);
            if (_ramp.Count > 0)
            {
                var lane = new Color(0.55f, 0.85f, 1f, 0.85f);
                // The ramp curve is sampled at 80 points, and s / 79 makes the first and last
                // samples land exactly on _t0 and _t1.
                for (int s = 0; s < 80; s++)
                {
                    float wt = Mathf.Lerp(_t0, _t1, s / 79f);
                    float sy = RampAt(wt);
                    SwingUI.Fill(new Rect(X(wt) - 1 * k, Y(sy) - 1 * k, Mathf.Max(2 * k, r.width / 79f), 2 * k), lane);
                }
                foreach (Vector2 kk in _ramp)
                    SwingUI.Pill(new Rect(X(kk.x) - 4 * k, Y(kk.y) - 4 * k, 8 * k, 8 * k), lane);
            }
            foreach (float fz in _freezes)
                SwingUI.Pill(new Rect(X(fz) - 3 * k, cy - 16 * k, 6 * k, 32 * k), new Color(0.75f, 0.9f, 1f, 0.9f));
            // The playhead is drawn last, so it sits on top of every marker.
            float ph = X(_t);
            SwingUI.Fill(new Rect(ph - 1 * k, r.y - 2 * k, 2 * k, r.height + 4 * k), Color.white);
            SwingUI.Pill(new Rect(ph - 7 * k, cy - 7 * k, 14 * k, 14 * k), Color.white);
        }

        /// <summary>
        /// One _sliding flag is shared by every Slider call. A press inside the track starts a
        /// slide and any later drag sets the value until the mouse is released; InverseLerp clamps,
        /// so dragging past either end pins the value at lo or hi. With lo 5 and hi 65, a pointer
        /// at the middle gives 35.
        /// </summary>
        private float Slider(Rect r, float v, float lo, float hi, float k)
        {
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(e.mousePosition)) { _sliding = true; e.Use(); }
            if (_sliding && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown))
                v = Mathf.Lerp(lo, hi, Mathf.InverseLerp(r.x, r.xMax, e.mousePosition.x));
            if (e.rawType == EventType.MouseUp) _sliding = false;
            if (e.type == EventType.Repaint)
            {
                float cy = r.center.y, f = Mathf.InverseLerp(lo, hi, v);
                SwingUI.Pill(new Rect(r.x, cy - 3 * k, r.width, 6 * k), new Color(1f, 1f, 1f, 0.14f));
                SwingUI.Pill(new Rect(r.x, cy - 3 * k, Mathf.Max(6 * k, r.width * f), 6 * k), SwingUI.SwingC);
                SwingUI.Pill(new Rect(r.x + r.width * f - 8 * k, cy - 8 * k, 16 * k, 16 * k), Color.white);
            }
            return v;
        }

        /// <summary>
        /// Draws on Repaint and detects clicks with an invisible GUI.Button, so a disabled button
        /// never reports a click. An active button uses the accent colour if one is given,
        /// otherwise the hero colour, and a disabled one is drawn at 40% alpha.
        /// </summary>
        private bool Btn(Rect r, string label, bool on = false, bool live = true, Color? accent = null)
        {
            Event e = Event.current;
            if (e.type == EventType.Repaint)
            {
                bool hot = live && r.Contains(e.mousePosition);
                Color f = on ? (accent ?? SwingUI.HeroC) : (hot ? new Color(1f, 1f, 1f, 0.24f) : new Color(1f, 1f, 1f, FineK));
                if (!live) f.a *= 0.4f;
                SwingUI.Pill(r, f);
                SwingUI.Text(r, label, 16, on ? Dark : (live ? SwingUI.Ink : SwingUI.Dim), TextAnchor.MiddleCenter, true);
            }
            return live && GUI.Button(r, GUIContent.none, GUIStyle.none);
        }
    }
}
