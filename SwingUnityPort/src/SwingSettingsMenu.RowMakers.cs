/*
 * Builds the settings menu's rows and keeps their values in step with the room state. Each row
 * maker (S, V, T, G, A, Absent) appends one Row to _rows. Def, R, RoomOff and Move then change
 * whichever row was appended last, so each must be called straight after the maker it belongs to.
 * StepRoom watches SwingNet.InRoom, holding values on the way into a room and restoring them on
 * the way out. RoomConditions and ApplyRoomConditions turn the rows registered by R into an
 * "id=thousandths" string and back. Spawn creates one hidden menu that persists across scenes, and
 * Resolve finds the scene components that S rows read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// Each V row reads the setting's live value as its default, and the Def that follows
        /// replaces it, so a reset goes back to the listed number rather than to whatever the
        /// setting held when the menu was built; for example, the stiffness row is built with its
        /// current value and Def(1f) then makes 1 its default.
        /// </summary>
        void VehicleRows()
        {
            // A toggle row holds 1 for on and 0 for off, so Def(1f) below makes "drawn" the
            // default.
            T("vehicles", "insides · drawn", () => SwingAnatomy.On, v => SwingAnatomy.On = v);
            Def(1f);
            V("vehicles", "insides · full detail within (m)", 5f, 60f, 1f, () => SwingAnatomy.NearMetres, v => SwingAnatomy.NearMetres = v);
            Def(25f);
            V("vehicles", "insides · simple within (m)", 10f, 150f, 5f, () => SwingAnatomy.FarMetres, v => SwingAnatomy.FarMetres = v);
            Def(60f);
            V("vehicles", "insides · build ms a frame", 0.5f, 8f, 0.5f, () => SwingAnatomy.BuildMsPerFrame, v => SwingAnatomy.BuildMsPerFrame = v);
            Def(2f);
            V("vehicles", "crush · stiffness", 0.2f, 4f, 0.05f, () => SwingCarCrush.Stiffness, v => SwingCarCrush.Stiffness = v);
            Def(1f);
            V("vehicles", "crush · greenhouse gives at (kJ)", 2f, 120f, 1f, () => SwingCarCrush.GreenhouseKJ, v => SwingCarCrush.GreenhouseKJ = v);
            Def(22f);
            V("vehicles", "crush · body gives at (kJ)", 5f, 400f, 5f, () => SwingCarCrush.BodyKJ, v => SwingCarCrush.BodyKJ = v);
            Def(85f);
            V("vehicles", "crush · floor gives at (kJ)", 5f, 400f, 5f, () => SwingCarCrush.FloorKJ, v => SwingCarCrush.FloorKJ = v);
            Def(70f);
            V("vehicles", "crush · tyres burst past (kJ)", 1f, 100f, 1f, () => SwingCarCrush.BurstKJ, v => SwingCarCrush.BurstKJ = v);
            Def(12f);
            V("vehicles", "crush · a slam brings down (kJ a unit of its force)", 0f, 1f, 0.01f, () => SwingCarCrush.SlamKJ, v => SwingCarCrush.SlamKJ = v);
            Def(0.22f);
            V("vehicles", "fixing · door latch", 1f, 80f, 0.5f, () => SwingCarFixings.DoorLatch, v => SwingCarFixings.DoorLatch = v);
            Def(9f);
            V("vehicles", "fixing · door hinge", 2f, 160f, 1f, () => SwingCarFixings.DoorHinge, v => SwingCarFixings.DoorHinge = v);
            Def(26f);
            V("vehicles", "fixing · a loose door's swing", 0f, 4f, 0.05f, () => SwingCarFixings.DoorSwing, v => SwingCarFixings.DoorSwing = v);
            Def(1f);
            V("vehicles", "fixing · engine mounts give", 5f, 300f, 5f, () => SwingCarFixings.EngineMounts, v => SwingCarFixings.EngineMounts = v);
            Def(40f);
            V("vehicles", "fixing · engine torn off its mounts", 10f, 600f, 5f, () => SwingCarFixings.EngineTear, v => SwingCarFixings.EngineTear = v);
            Def(110f);
            V("vehicles", "fixing · roof welds", 5f, 300f, 5f, () => SwingCarFixings.RoofWelds, v => SwingCarFixings.RoofWelds = v);
            Def(70f);
            V("vehicles", "fixing · bonnet and boot hinges", 5f, 300f, 5f, () => SwingCarFixings.LidHinges, v => SwingCarFixings.LidHinges = v);
            Def(30f);
            V("vehicles", "blast · its own fuel's load", 0f, 300f, 5f, () => SwingCarFixings.BlastLoad, v => SwingCarFixings.BlastLoad = v);
            Def(70f);
            V("vehicles", "crash · opens its inside at (m into an end)", 0.02f, 0.6f, 0.01f, () => SwingAnatomy.CrashOpensAt, v => SwingAnatomy.CrashOpensAt = v);
            Def(0.12f);
            V("vehicles", "slice · cut faces slide (friction)", 0f, 0.8f, 0.01f, () => SwingAnatomySlice.CutFriction, v => SwingAnatomySlice.CutFriction = v);
            Def(0.12f);
            V("vehicles", "slice · a piece off grips (friction)", 0.1f, 1.2f, 0.05f, () => SwingAnatomySlice.GripFriction, v => SwingAnatomySlice.GripFriction = v);
            Def(0.65f);
            V("vehicles", "slice · smallest cut again (m)", 0.05f, 1f, 0.05f, () => SwingAnatomySlice.SmallestCut, v => SwingAnatomySlice.SmallestCut = v);
            Def(0.25f);
            V("vehicles", "slice · eased out of an overlap (m/s)", 0.1f, 10f, 0.1f, () => SwingAnatomySlice.Unstick, v => SwingAnatomySlice.Unstick = v);
            Def(0.8f);
            V("vehicles", "slice · pieces kept awake (s)", 0f, 10f, 0.5f, () => SwingAnatomySlice.AwakeSeconds, v => SwingAnatomySlice.AwakeSeconds = v);
            Def(3f);
            V("vehicles", "slice · inside split after, ms a frame", 0.5f, 10f, 0.5f, () => SwingPlaneCut.Later.BudgetMs, v => SwingPlaneCut.Later.BudgetMs = v);
            Def(2.5f);
            V("vehicles", "slice · a piece crumples landing past (m/s)", 2f, 30f, 0.5f, () => SwingAnatomySlice.CrumpleSpeed, v => SwingAnatomySlice.CrumpleSpeed = v);
            Def(6f);
        }

        // The villain choice · made last, then moved up to sit just under the character row.
        void VillainRow()
        {
            // Marks where the villain rows begin, so everything G adds below can later be cut out
            // as one block.
            int start = _rows.Count;
            // Option indices are zero-based while VillainMan runs 1 to 2, so the getter clamps the
            // stored value into that range and subtracts one; a stored 0 shows as option 0 and a
            // stored 5 as option 1.
            G("character", "villain", new[] { "THE SHARK MAN", "THE COLONEL" },
                () => Mathf.Clamp(SwingRival.VillainMan, 1, 2) - 1,
                v =>
                {
                    SwingRival.VillainMan = v + 1;
                    // The final villain's wanted value follows the choice only while it is already
                    // set to something other than zero.
                    if (SwingFinalVillain.Wanted != 0) SwingFinalVillain.Wanted = v + 1;
                });
            Def(0f);
            // The block moves only when a character row exists and is not already directly above
            // the new rows; when it sits just before them, at + 1 equals start and nothing moves.
            int at = _rows.FindIndex(r => r.Group == "character" && r.Label == "character");
            if (at >= 0 && at + 1 < start)
            {
                // GetRange returns a separate list, which is needed because RemoveRange then
                // empties that span of _rows before InsertRange puts the rows back right after the
                // character row.
                List<Row> moved = _rows.GetRange(start, _rows.Count - start);
                _rows.RemoveRange(start, _rows.Count - start);
                _rows.InsertRange(at + 1, moved);
            }
        }

        /// <summary>
        /// The developer door · read once from DoorKept. Always off outside the Unity Editor.
        /// </summary>
        public static bool Developer
        {
            get
            {
                // Outside the Editor the answer is false and the cache is never touched. In the
                // Editor the first read caches DoorKept in _door, later reads return that cache,
                // and SetDoor can overwrite it.
                if (!Application.isEditor) return false;
                if (!_doorRead) { _doorRead = true; _door = DoorKept; }
                return _door;
            }
        }
        static bool DoorKept { get => false; set { } }

        /// <summary>
        /// A row a build does not let through: outside the Editor, one with no player tab.
        /// </summary>
        static bool Locked(Row r) => !Application.isEditor && r.PlayerTab == null;

        /// <summary>
        /// Groups is a two-column table with one tab per row: column 0 holds the tab id and column
        /// 1 its shown label.
        /// </summary>
        int TabCount => Groups.GetLength(0);
        string TabId(int i) => Groups[i, 0];
        static string TabLabel(string id)
        {
            // A linear search of the table; an id that is not in it is shown as its own label.
            for (int i = 0; i < Groups.GetLength(0); i++) if (Groups[i, 0] == id) return Groups[i, 1];
            return id;
        }
        bool TabShown(string id) { for (int i = 0; i < TabCount; i++) if (TabId(i) == id) return true; return false; }

        /// <summary>
        /// Does nothing outside the Editor. After switching, a tab that is no longer listed falls
        /// back to "game", and scroll, selection and the cached visible list are cleared so the
        /// next draw rebuilds them for the new set of rows.
        /// </summary>
        void SetDoor(bool on)
        {
            if (!Application.isEditor) return;
            _door = on; _doorRead = true; DoorKept = on;
            if (!TabShown(_group)) _group = "game";
            _scroll = Vector2.zero; _sel = 0; _selScrolled = -1; _visible = null; RealReset();
            Debug.Log("[SWING] settings · " + (on ? "through the door" : "back on the real menu"));
        }
        /// <summary>
        /// Walks TodMarks in order and keeps the name of the last mark that v reaches, so the marks
        /// must ascend; a value below every mark gets the first name. With marks 0, 6 and 18, for
        /// example, v = 7 passes 0 and 6 and returns the name at 6.
        /// </summary>
        static string TodName(float v)
        {
            string n = TodMarks[0].Item2;
            foreach ((float mark, string name) in TodMarks) if (v >= mark) n = name;
            return n;
        }

        /// <summary>
        /// Unity runs this at startup, after the first scene loads; the lookup stops a second menu
        /// from being made when one is already present. The object is hidden, not saved and kept
        /// across scene loads, so the one menu outlives scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Spawn()
        {
            if (FindAnyObjectByType<SwingSettingsMenu>()) return;
            GameObject o = new("~SwingSettingsMenu") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(o);
            o.AddComponent<SwingSettingsMenu>();
        }

        // ══════════════════════════════ HANDLES ══════════════════════════════

        void Resolve()
        {
            // Each handle is looked up only while it is missing, so repeated calls cost little
            // once everything is found. Unity's truth test treats a destroyed component as
            // missing, so a handle lost with its scene is found again. contacts is taken from the
            // rig once the rig exists.
            if (!motor) motor = FindAnyObjectByType<SwingPlayerMotor>();
            if (!rig) rig = FindAnyObjectByType<SwingProceduralRig>();
            if (!web) web = FindAnyObjectByType<SwingWebSystem>();
            if (!webThrow) webThrow = FindAnyObjectByType<SwingWebThrow>();
            if (contacts == null && rig) contacts = rig.WallContacts;
            if (!cam) cam = FindAnyObjectByType<SwingCameraRig>();
            if (!input) input = FindAnyObjectByType<SwingInput>();
            if (!postfx) postfx = FindAnyObjectByType<SwingPostFX>();
            if (!tod) tod = FindAnyObjectByType<SwingTimeOfDay>();
        }

        // ══════════════════════════ ROW CONSTRUCTORS ══════════════════════════

        // A backed row: a public float field of a component that is in the scene, read
        // and written through reflection.
        void S(string g, object target, string field, string label, float min, float max, float step, bool metre = false)
        {
            Row r = new() { Type = RowType.Value, Group = g, Label = label, Key = field, Min = min, Max = max, Step = step };
            // A destroyed Unity object is not C# null but compares equal to null through Unity's
            // operator, so the cast is needed to tell a destroyed component from a live one.
            bool present = target is UnityEngine.Object o ? o != null : target != null;
            // Only a public instance field of type float can back the row; a property, a private
            // field or a field of another type leaves it unbacked.
            FieldInfo fi = present ? target.GetType().GetField(field, BindingFlags.Public | BindingFlags.Instance) : null;
            if (fi == null || fi.FieldType != typeof(float))
            {
                // Nothing to back it · the row keeps its place, reads its minimum and
                // does nothing.
                r.Backed = false; r.Missing = present ? "field missing" : "component missing";
                r.Get = () => min; r.Set = _ => { };
            }
            else
            {
                // With metre set, the shown value is the field times U, and a written value is
                // divided by U before it is stored, so the field keeps its own units; with U = 2,
                // a field holding 3 shows as 6, and setting 10 stores 5.
                float scale = metre ? U : 1f;
                object t = target;
                r.Get = () => (float)fi.GetValue(t) * scale;
                r.Set = v => fi.SetValue(t, v / scale);
            }
            // The default is whatever the row reads as it is built, which is min for an unbacked
            // row, until a following Def replaces it.
            r.Default = r.Get();
            _rows.Add(r);
        }

        // A value on another script, read and written through its own get and set.
        void V(string g, string label, float min, float max, float step, Func<float> get, Action<float> set, Func<float, string> fmt = null)
        {
            Row r = new() { Type = RowType.Value, Group = g, Label = label, Key = label, Min = min, Max = max, Step = step,
                Get = get, Set = set, Fmt = fmt };
            // The getter is called while the rows are built, so whatever it reads must already be
            // usable at that point.
            r.Default = get();
            _rows.Add(r);
        }

        void T(string g, string label, Func<bool> get, Action<bool> set)
        {
            // The toggle travels as a float: any value above 0.5 sets true, so 1 means on and 0
            // means off.
            Row r = new() { Type = RowType.Toggle, Group = g, Label = label, Key = label,
                Get = () => get() ? 1f : 0f, Set = v => set(v > 0.5f) };
            r.Default = r.Get();
            _rows.Add(r);
        }

        /// <summary>A row of named options.</summary>
        void G(string g, string label, string[] opts, Func<int> get, Action<int> set)
        {
            // Option rows use GetOpt and SetOpt with an index into opts, not Get and Set, and
            // their default is the index read at build time.
            _rows.Add(new Row { Type = RowType.Seg, Group = g, Label = label, Key = label, Opts = opts, GetOpt = get, SetOpt = set, Default = get() });
        }

        /// <summary>The row just made's default value.</summary>
        void Def(float v) { if (_rows.Count > 0) _rows[_rows.Count - 1].Default = v; }

        /// <summary>
        /// True only in a build while in a room; the Editor never counts, so its developer rows
        /// stay as set.
        /// </summary>
        static bool RoomDevOff => SwingNet.InRoom && !Application.isEditor;
        /// <summary>
        /// Registers the last row under id in _roomRows, which both RoomConditions and
        /// ApplyRoomConditions read; a repeated id replaces the earlier row.
        /// </summary>
        void R(string id) { if (_rows.Count == 0) return; Row r = _rows[_rows.Count - 1]; r.RoomNote = "set by the room"; r.RoomId = id; _roomRows[id] = r; }
        /// <summary>
        /// Notes the last row without registering it, so Held holds it in a room but it never
        /// travels in the room string.
        /// </summary>
        void RoomOff() { if (_rows.Count > 0) _rows[_rows.Count - 1].RoomNote = "off in a room"; }
        static bool Held(Row r) => r.RoomNote != null && SwingNet.InRoom;
        /// <summary>
        /// Gives one float for any row: the option index for a Seg row, the read value otherwise,
        /// and 0 when the needed getter is absent, as on an action row.
        /// </summary>
        static float ValueOf(Row r) => r.Type == RowType.Seg ? (r.GetOpt != null ? r.GetOpt() : 0) : (r.Get != null ? r.Get() : 0f);
        /// <summary>
        /// A Seg row rounds the float to the nearest index; a row without a setter ignores the
        /// value.
        /// </summary>
        static void Put(Row r, float v) { if (r.Type == RowType.Seg) r.SetOpt?.Invoke(Mathf.RoundToInt(v)); else r.Set?.Invoke(v); }

        /// <summary>
        /// Acts only on a change of InRoom: going in keeps the rows' own values (and puts
        /// a build's developer rows at their defaults); coming out puts them back.
        /// </summary>
        void StepRoom()
        {
            bool inRoom = SwingNet.InRoom;
            // Compared with the last state seen, so repeated calls do nothing until InRoom flips.
            if (inRoom == _roomWas) return;
            _roomWas = inRoom;
            if (inRoom)
            {
                _roomKept.Clear();
                // A row is kept only if it is backed, saved and not an action, and it is either a
                // room row or, in a build in a room, a developer row with no player tab.
                foreach (Row r in _rows)
                    if (r.Backed && !r.Unsaved && r.Type != RowType.Act && (RoomDevOff && r.PlayerTab == null || r.RoomId != null))
                    {
                        // The value is kept before any reset so that leaving the room can restore
                        // it; the reset below writes only when the value is more than 1e-4 from
                        // its default.
                        float f = ValueOf(r); _roomKept[r] = f;
                        // A build's developer rows are at their defaults in a room; the player's
                        // own (PlayerTab ones) keep theirs. The Editor keeps the developer rows too.
                        if (RoomDevOff && r.PlayerTab == null && Mathf.Abs(f - r.Default) > 1e-4f) Put(r, r.Default);
                    }
                // The set of shown tabs can change with the room state, so a tab that is no longer
                // listed falls back to "game".
                if (!TabShown(_group)) _group = "game";
                Debug.Log("[SWING] settings · in a room: " + _roomKept.Count + " rows held for it" + (Application.isEditor ? " (the Editor keeps its developer rows)" : ", developer rows at their defaults"));
            }
            else
            {
                // By value: only a row that differs from what was kept is put back.
                foreach (KeyValuePair<Row, float> kv in _roomKept) if (Mathf.Abs(ValueOf(kv.Key) - kv.Value) > 1e-4f) Put(kv.Key, kv.Value);
                _roomKept.Clear();
                if (!TabShown(_group)) _group = "game";
                Debug.Log("[SWING] settings · out of the room: his own values back");
            }
            // Dropping the cached visible list makes the next draw rebuild it for the new room
            // state.
            _visible = null;
        }

        /// <summary>
        /// Steps the room state at once, as soon as the rows are built.
        /// </summary>
        public static void RoomDoorNow() { if (Instance != null && Instance._built) Instance.StepRoom(); }

        /// <summary>
        /// The rows a room sets, as "id=thousandths" joined by '|', leaving out the time of
        /// day ones and those with nothing behind them. "" with no menu.
        /// </summary>
        public static string RoomConditions()
        {
            if (Instance == null) return "";
            StringBuilder sb = new(256);
            foreach (KeyValuePair<string, Row> kv in Instance._roomRows)
            {
                // The order follows dictionary enumeration, which the reader does not depend on,
                // since each part names its own id.
                if (kv.Key.StartsWith("tod", StringComparison.Ordinal)) continue;
                if (!kv.Value.Backed) continue;
                if (sb.Length > 0) sb.Append('|');
                // Values are written as rounded thousandths in the invariant culture, so the text
                // is the same on every locale: 0.12 becomes 120, an on toggle becomes 1000, and
                // precision finer than 0.001 is lost.
                sb.Append(kv.Key).Append('=').Append(Mathf.RoundToInt(ValueOf(kv.Value) * 1000f).ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the string RoomConditions makes and ignores what it cannot use: an empty string,
        /// one over 2000 characters, an unknown id, or a value that is not a whole number. A row is
        /// written only when it differs by more than 0.001, so applying the same string twice
        /// writes nothing the second time.
        /// </summary>
        public static void ApplyRoomConditions(string c)
        {
            if (Instance == null || string.IsNullOrEmpty(c) || c.Length > 2000) return;
            foreach (string part in c.Split('|'))
            {
                int eq = part.IndexOf('=');
                // eq <= 0 skips both a part with no '=' and a part whose id is empty.
                if (eq <= 0) continue;
                if (!Instance._roomRows.TryGetValue(part.Substring(0, eq), out Row row)) continue;
                if (!int.TryParse(part.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int th)) continue;
                float val = th * 0.001f;
                // A value row clamps to its range, so "x=1250" on a 0 to 1 row gives 1.25, clamped
                // to 1. A Seg row with three options rounds and keeps the index in range, so 2400
                // gives 2.4, rounded to 2.
                if (row.Type == RowType.Value) val = Mathf.Clamp(val, row.Min, row.Max);
                else if (row.Type == RowType.Toggle) val = val > 0.5f ? 1f : 0f;
                else if (row.Type == RowType.Seg) val = Mathf.Clamp(Mathf.RoundToInt(val), 0, (row.Opts != null ? row.Opts.Length : 1) - 1);
                if (Mathf.Abs(ValueOf(row) - val) > 0.001f) Put(row, val);
            }
        }

        /// <summary>Puts the row just made on a developer tab.</summary>
        void Move(string tab) { if (_rows.Count > 0) _rows[_rows.Count - 1].DevTab = tab; }
        /// <summary>
        /// Adds "+" only for positive values and shows whole numbers, so 3.4 reads "+3 dB" and -6
        /// reads "-6 dB".
        /// </summary>
        static string Db(float v) => (v > 0 ? "+" : "") + v.ToString("0") + " dB";

        /// <summary>
        /// Action rows carry button text and an action instead of a value; StepRoom skips them, and
        /// ValueOf reads them as 0.
        /// </summary>
        void A(string g, string label, string text, Action act)
            => _rows.Add(new Row { Type = RowType.Act, Group = g, Label = label, Key = label, ActText = text, Act = act });

        /// <summary>A slider for a system that is not in the game yet · reads its own minimum, never moves.</summary>
        void Absent(string g, string label, float min, float max, float step, string key)
            => _rows.Add(new Row { Type = RowType.Value, Group = g, Label = label, Key = key, Min = min, Max = max, Step = step,
                Backed = false, Missing = "no system", Get = () => min, Set = _ => { }, Default = min });
    }
}
