/*
 * Handles saving, loading and migrating the menu's rows in PlayerPrefs, and reads the menu's
 * per-frame input. Each row carries Get/Set or GetOpt/SetOpt delegates. LoadPrefs rewrites old
 * keys and then calls ApplySaved, which pushes stored values into those delegates. Edits made
 * through SetVal, Nudge, Activate and Chaos write back through SavePref, and ResetGroup, ClearPref
 * and Chaos's default mode delete keys. Update builds the rows on the first frame, then handles
 * the map and ESC/Start, then routes keyboard and pad input to Move, Nudge, Activate and StepTab
 * over the current tab's rows from Visible. ArmyWrap replaces army rows' setters so each real
 * change is logged and can reset the arrangement. The _prev* fields hold last frame's button
 * state, so a held button acts once.
 */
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
    /// The runtime configuration menu. Every tuning value the game uses is registered
    /// here with its range, step, default and a callback that applies it instantly, so
    /// changes are felt in the world rather than theorised about. Changes persist
    /// between sessions through PlayerPrefs. Open with ESC or Start.
    /// </summary>
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        // ── Pause map ────────────────────────────────────────────────────
        //
        // A second full-screen overlay beside the settings menu, toggled with
        // M or Select.

        public static bool MapShowing { get; private set; }

        /// <summary>
        /// Set to this component in OnEnable.
        /// </summary>
        public static SwingSettingsMenu Instance { get; private set; }

        // ── Changed from army ────────────────────────────────────────────
        //
        // Every army row is wrapped so a change is logged. A change that no
        // longer matches the chosen arrangement sets the arrangement to 4, and
        // choosing an arrangement saves the rows it arranges.

        private void ArmyWrap(Row r, string when)
        {
            // Seg rows are wrapped on SetOpt and other rows on Set; the original delegates are
            // kept in locals so the wrapper calls through to them.
            if (r.Type == RowType.Seg)
            {
                // The old delegates must be captured before r.SetOpt is replaced; reading r.SetOpt
                // inside the lambda would call the wrapper again.
                var get = r.GetOpt; var set = r.SetOpt;
                r.SetOpt = i =>
                {
                    // The value is read through the getter before and after instead of being
                    // compared with i, so a setter that clamps or ignores the request logs
                    // nothing: if set(7) leaves the option at 3, was and now are both 3.
                    int was = get();
                    set(i);
                    int now = get();
                    if (was != now) ArmyChanged(r, ArmyText(r, was), ArmyText(r, now), when);
                };
                // Returning here keeps a Seg row from also being wrapped on Set.
                return;
            }

            var getv = r.Get; var setv = r.Set;
            r.Set = v =>
            {
                float was = getv();
                setv(v);
                float now = getv();
                // Approximately keeps a setter that stores the same value back with float noise
                // from logging a change.
                if (!Mathf.Approximately(was, now)) ArmyChanged(r, ArmyText(r, was), ArmyText(r, now), when);
            };
        }

        /// <summary>
        /// Builds the text for the log: Toggle is ON above 0.5, and Seg shows the option name when
        /// the index is in range, otherwise the number, so 2 with two options gives "2". Value rows
        /// use the row's Fmt, or Format when Fmt is null.
        /// </summary>
        private static string ArmyText(Row r, float v)
        {
            if (r.Type == RowType.Toggle) return v > 0.5f ? "ON" : "OFF";
            if (r.Type == RowType.Seg)
            {
                int i = Mathf.RoundToInt(v);
                return r.Opts != null && i >= 0 && i < r.Opts.Length ? r.Opts[i] : i.ToString();
            }
            return r.Fmt != null ? r.Fmt(v) : Format(r, v);
        }

        private void ArmyChanged(Row r, string was, string now, string when)
        {
            bool arrangement = r.Key == "arrangement";
            // Any edit to a row other than the arrangement that leaves the current arrangement no
            // longer matching sets it to 4. An arrangement already at 4 is not checked, so later
            // edits do not keep rewriting it.
            if (!arrangement && SwingArmyOptions.Arrangement != 4 && !SwingArmyOptions.Matches(SwingArmyOptions.Arrangement))
            {
                SwingArmyOptions.Arrangement = 4;
                // While _armyQuiet is set, nothing is written and no toast is shown, but the
                // change is still logged and applied.
                if (!_armyQuiet) ArmySave("arrangement");
            }

            // Choosing an arrangement saves every key in ArmyArranged, so the rows it set persist
            // along with it.
            if (arrangement && !_armyQuiet)
                foreach (string key in ArmyArranged) ArmySave(key);

            // For an arrangement change, the "now" text is replaced by ArrangementLine.
            SwingArmyOptions.Changed(r.Label, was, arrangement ? SwingArmyOptions.ArrangementLine : now, when);
            SwingArmyOptions.Apply();

            // A toast is shown only while the army options are in force, not quiet, and the change
            // did not come from "live".
            if (SwingArmyOptions.InForce && !_armyQuiet && when != "live")
                Toast(arrangement ? "men at once and stand-ins now · the rest at the next restage" : "takes effect at the next restage");
        }

        /// <summary>
        /// Saves the first army row with this key; if no row matches, nothing happens, and
        /// SavePref's own guards still apply.
        /// </summary>
        private void ArmySave(string key)
        {
            foreach (var r in _rows)
                if (r.Group == "army" && r.Key == key) { SavePref(r); return; }
        }

        private void ArmyRestage()
        {
            if (!SwingStoryDam.YardOn) { Toast("only in the yard's fight · chapter 5, the yard"); return; }
            string label, x;
            // A failed retry, or a non-empty x, stops the restage, and x's text goes into the
            // toast.
            if (!SwingMissionMenu.Retry(out label, out x) || x.Length > 0)
            {
                Toast(x.Length > 0 ? "not now · " + x : "not now");
                return;
            }

            // Persist the army options before the restage rebuilds the scene.
            SwingArmyOptions.Flush();
            Debug.Log("[SWING] army · option · RESTAGE THE YARD (SETTINGS > ARMY): the retry of checkpoint (32, 1)");
            // The menu is shut and the pause lifted before DoRetry, so the retry starts with both
            // closed.
            SetOpen(false);
            SwingPauseMenu.Resume();
            SwingMissionMenu.DoRetry();
        }

        /// <summary>
        /// Logs every row whose saved value differs from its Default by 0.0001 or more. The pass is
        /// wrapped in try, so a throwing Fmt or TabLabel only logs an exception.
        /// </summary>
        private void SaySaved()
        {
            try
            {
                var lines = new StringBuilder();
                int n = 0;
                foreach (var r in _rows)
                {
                    // Uses the same filters as SavePref, so only rows that can be written are
                    // reported.
                    if (!r.Backed || r.Unsaved || r.Type == RowType.Act || Locked(r)) continue;
                    string key = PrefPrefix + r.Group + "." + r.Key;
                    if (!PlayerPrefs.HasKey(key)) continue;
                    float v = PlayerPrefs.GetFloat(key);
                    if (Mathf.Abs(v - r.Default) < 0.0001f) continue;
                    // Same text rules as ArmyText, except that the value fallback is invariant
                    // "0.###": 1.23456 prints as 1.235.
                    string shown = r.Type == RowType.Toggle ? (v > 0.5f ? "ON" : "OFF")
                        : r.Type == RowType.Seg ? (r.Opts != null && Mathf.RoundToInt(v) >= 0 && Mathf.RoundToInt(v) < r.Opts.Length ? r.Opts[Mathf.RoundToInt(v)] : Mathf.RoundToInt(v).ToString())
                        : (r.Fmt != null ? r.Fmt(v) : v.ToString("0.###", CultureInfo.InvariantCulture));
                    // n++ > 0 puts a separator before every entry except the first.
                    if (n++ > 0) lines.Append(", ");
                    lines.Append(TabLabel(r.Group)).Append(' ').Append(r.Label).Append(' ').Append(shown);
                }
                Debug.Log("[SWING] settings · saved and not at default: " + (n > 0 ? lines.ToString() : "nothing"));
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>
        /// Sorts the current level into three buckets: 1 for the top level, 2 for the upper half, 3
        /// for the rest. With six levels, level 5 gives 1, levels 3 and 4 give 2, and levels 0 to 2
        /// give 3.
        /// </summary>
        private static int QualityIndex()
        {
            int c = QualitySettings.GetQualityLevel(), n = QualitySettings.names.Length;
            if (c >= n - 1) return 1;
            if (c >= n / 2) return 2;
            return 3;
        }

        /// <summary>
        /// Inverse of QualityIndex: 1 picks the top level, 2 picks n/2 and any other nonzero value
        /// picks 0. With six levels, 2 picks level 3, which QualityIndex reads back as 2.
        /// </summary>
        private static void SetQuality(int i)
        {
            int n = QualitySettings.names.Length;
            int level = i == 1 ? n - 1 : i == 2 ? n / 2 : 0;   // index 0 is refused
            if (i == 0) return;
            QualitySettings.SetQualityLevel(level, true);
            // Called after each level change, so the render path's floors are applied on top of
            // the new level's settings.
            SwingRenderPath.ReassertQualityFloors();
        }

        /// <summary>
        /// Runs the migrations in order and then ApplySaved; a version mismatch clears the rows'
        /// keys and skips every later migration.
        /// </summary>
        private void LoadPrefs()
        {
            // When the saved version differs from this one, every saved value is
            // cleared so the defaults in code apply, and the version is stored.
            const int lightingPassVersion = 3;
            // GetInt defaults to 0, so a first run with no version key also takes this path; with
            // nothing to delete, cleared stays 0 and nothing is logged.
            if (PlayerPrefs.GetInt(PrefPrefix + "version", 0) != lightingPassVersion)
            {
                int cleared = 0;
                foreach (var r in _rows)
                {
                    // Act rows have no stored value.
                    if (r.Type == RowType.Act) continue;
                    string prefKey = PrefPrefix + r.Group + "." + r.Key;
                    if (!PlayerPrefs.HasKey(prefKey)) continue;
                    PlayerPrefs.DeleteKey(prefKey);
                    cleared++;
                }
                // Storing the version makes the clear happen once per version change.
                PlayerPrefs.SetInt(PrefPrefix + "version", lightingPassVersion);
                PlayerPrefs.Save();
                if (cleared > 0)
                    Debug.Log("[SWING] settings · cleared " + cleared + " saved value(s) — the "
                              + "lighting pass moved their defaults, and a saved value always beats a default. "
                              + "Everything is back to what the code says.");
                // ApplySaved still runs after a clear, so locked and Dialed rows get their
                // Default.
                ApplySaved();
                return;
            }

            // A saved sfx volume below 5 is dropped once and the listener is put
            // back at full volume.
            if (PlayerPrefs.GetInt(PrefPrefix + "sfxVolumeRescued", 0) == 0)
            {
                // HasKey is checked first, because GetFloat would return 0 for a missing key and
                // pass the test below 5.
                if (PlayerPrefs.HasKey(PrefPrefix + "game.sfx volume") && PlayerPrefs.GetFloat(PrefPrefix + "game.sfx volume") < 5f)
                {
                    float savedSfx = PlayerPrefs.GetFloat(PrefPrefix + "game.sfx volume", 0f);
                    PlayerPrefs.DeleteKey(PrefPrefix + "game.sfx volume");
                    AudioListener.volume = 1f;
                    Debug.Log("[SWING] settings · sfx volume was saved at "
                              + savedSfx.ToString("0")
                              + "% from before the game had sound: back to 100%.");
                }
                // The flag is set whether or not a value was dropped, so this check runs only
                // once.
                PlayerPrefs.SetInt(PrefPrefix + "sfxVolumeRescued", 1);
                PlayerPrefs.Save();
            }

            // The old sfx volume key becomes the master volume unless that is
            // already saved; the old key is then removed.
            if (PlayerPrefs.HasKey(PrefPrefix + "game.sfx volume"))
            {
                // The old value is copied only when no master volume is saved, so a saved master
                // wins. Because the rescue above runs first, a value below 5 is gone before it can
                // become the master.
                if (!PlayerPrefs.HasKey(PrefPrefix + "game.master volume"))
                    PlayerPrefs.SetFloat(PrefPrefix + "game.master volume", PlayerPrefs.GetFloat(PrefPrefix + "game.sfx volume"));
                PlayerPrefs.DeleteKey(PrefPrefix + "game.sfx volume");
                PlayerPrefs.Save();
            }

            // The sound rows moved from the game tab to the volume tab.
            // (old key, new key)
            string[,] planeRenames = new string[,] {
                { "game.master volume",       "volume.MASTER VOLUME" },
                { "game.sound · city & rooms","volume.city & rooms" },
                { "game.sound · footsteps",   "volume.footsteps" },
                { "game.sound · moves & landings","volume.moves & landings" },
                { "game.sound · wind",        "volume.wind" },
                { "game.sound · guns & powers","volume.guns & powers" },
                { "game.sound · traffic, horns & sirens","volume.traffic, horns & sirens" },
                { "game.sound · course chimes","volume.course chimes" }
            };
            {
                // Each old key is copied only if the new key is absent, and deleted either way.
                // Trace: an old sfx volume of 80 becomes game.master volume 80 above, then
                // volume.MASTER VOLUME 80 here.
                bool moved = false;
                for (int i = 0; i < planeRenames.GetLength(0); i++)
                {
                    string oldK = PrefPrefix + planeRenames[i, 0];
                    string newK = PrefPrefix + planeRenames[i, 1];
                    if (PlayerPrefs.HasKey(oldK))
                    {
                        if (!PlayerPrefs.HasKey(newK))
                            PlayerPrefs.SetFloat(newK, PlayerPrefs.GetFloat(oldK));
                        PlayerPrefs.DeleteKey(oldK);
                        moved = true;
                    }
                }
                // One Save covers every rename.
                if (moved) PlayerPrefs.Save();

                // In the editor, a car entry / exit animation saved OFF is turned
                // back on once.
                if (Application.isEditor
                    && PlayerPrefs.GetInt(PrefPrefix + "carEntryRestored", 0) == 0)
                {
                    if (PlayerPrefs.HasKey("swingCfg.game.car entry / exit animation")
                        && PlayerPrefs.GetFloat("swingCfg.game.car entry / exit animation") < 0.5f)
                    {
                        PlayerPrefs.DeleteKey("swingCfg.game.car entry / exit animation");
                        // The saved value has been deleted, so the static is set directly to
                        // match.
                        SwingCarEntryAnimation.UseAnimation = true;
                        Debug.Log("[SWING] settings · car entry / exit animation was saved OFF, "
                                  + "which is the teleport into the seat: back on.");
                    }
                    // The flag is only written in the editor, so a build never runs this step.
                    PlayerPrefs.SetInt(PrefPrefix + "carEntryRestored", 1);
                    PlayerPrefs.Save();
                }

                // The saved values are applied only after every rename, so they are read under
                // their new keys.
                ApplySaved();
            }
        }

        /// <summary>
        /// For each backed, saved, non-Act row that is not marked LoadLast, picks a value: Default
        /// for a locked row (skipped if already there), the saved key, or Default for a Dialed row;
        /// any other row is left as it is. The value goes straight to Set/SetOpt, not SetVal, so it
        /// is not clamped, snapped or written back.
        /// </summary>
        private void ApplySaved()
        {
            StringBuilder droppedKeys = null;
            foreach (var r in _rows)
            {
                if (!r.Backed || r.Unsaved || r.Type == RowType.Act || r.LoadLast) continue;
                string key = PrefPrefix + r.Group + "." + r.Key;
                float v;
                // A locked row is put back on its Default instead of reading a
                // saved value; unless the row is Dialed, the change is logged.
                if (Locked(r))
                {
                    // A locked row already on its Default, within 0.0001, needs neither a set nor
                    // a log line.
                    if (Mathf.Abs(ValueOf(r) - r.Default) < 0.0001f) continue;
                    v = r.Default;
                    if (!r.Dialed)
                    {
                        // The builder is created only when the first line is logged.
                        droppedKeys ??= new StringBuilder();
                        droppedKeys.Append(r.Group).Append('.').Append(r.Key).Append(' ')
                                   .Append(ValueOf(r).ToString("0.###", CultureInfo.InvariantCulture))
                                   .Append(" to ").Append(v.ToString("0.###", CultureInfo.InvariantCulture)).Append(", ");
                    }
                }
                else if (PlayerPrefs.HasKey(key)) v = PlayerPrefs.GetFloat(key);
                else if (r.Dialed) v = r.Default;
                else continue;
                // Seg values are stored as floats and rounded back, so 2.0 becomes option 2; ?.
                // skips rows whose setter is null.
                if (r.Type == RowType.Seg) { r.SetOpt?.Invoke(Mathf.RoundToInt(v)); }
                else r.Set?.Invoke(v);
            }
            if (droppedKeys != null)
                Debug.Log("[SWING] settings · developer rows put on their stated Def in a build: " + droppedKeys);
        }

        private void SavePref(Row r)
        {
            // Rows that fail any of these guards are not written.
            if (!r.Backed || r.Unsaved || r.Type == RowType.Act || Locked(r)) return; // locked rows are never written
            // In a networked room, rows with a RoomNote are not written, and neither are rows with
            // no player tab while RoomDevOff is set.
            if (SwingNet.InRoom && (r.RoomNote != null || (RoomDevOff && r.PlayerTab == null))) return;
            // Seg rows store the option index as a float; a null GetOpt stores 0.
            float v = r.Type == RowType.Seg ? (r.GetOpt?.Invoke() ?? 0) : r.Get();
            PlayerPrefs.SetFloat(PrefPrefix + r.Group + "." + r.Key, v);
            // Each write is saved at once.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Uses the same guards as SavePref but does not Save; Chaos calls Save once after its
        /// loop.
        /// </summary>
        private void ClearPref(Row r)
        {
            if (!r.Backed || r.Unsaved || r.Type == RowType.Act || Locked(r)) return;
            if (SwingNet.InRoom && (r.RoomNote != null || (RoomDevOff && r.PlayerTab == null))) return;
            PlayerPrefs.DeleteKey(PrefPrefix + r.Group + "." + r.Key);
        }

        /// <summary>
        /// A null group resets every row; otherwise only rows whose tab matches, read from Shown in
        /// the developer menu and from PlayerTab in the player menu. Each row is set to Default and
        /// its key deleted, with one Save at the end.
        /// </summary>
        private void ResetGroup(string group)
        {
            foreach (var r in _rows)
            {
                if (group != null && ((Developer ? r.Shown : r.PlayerTab) != group)) continue;
                if (!Developer && r.PlayerTab == null) continue;   // the player's reset covers the rows it shows, and no others
                // Locked rows are not skipped here, so they are put on Default and their key is
                // deleted like any other row.
                if (!r.Backed || r.Unsaved || r.Type == RowType.Act) continue;
                if (SwingNet.InRoom && (r.RoomNote != null || (RoomDevOff && r.PlayerTab == null))) continue;
                if (r.Type == RowType.Seg) r.SetOpt?.Invoke(Mathf.RoundToInt(r.Default));
                else r.Set?.Invoke(r.Default);
                PlayerPrefs.DeleteKey(PrefPrefix + r.Group + "." + r.Key);
            }
            PlayerPrefs.Save();
            Toast(group == null ? "reset everything" : "reset " + TabLabel(group).ToLowerInvariant());
        }

        private void Export()
        {
            var sb = new StringBuilder();
            sb.Append("{\n");
            for (int i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                if (r.Type == RowType.Act) continue;
                if (r.Group == RealGroup) continue;
                float v = r.Type == RowType.Seg ? (r.GetOpt?.Invoke() ?? 0) : r.Get();
                sb.Append("  \"").Append(r.Group).Append('.').Append(r.Key).Append("\": ").Append(v.ToString("0.######", CultureInfo.InvariantCulture));
                if (!r.Backed) sb.Append("   /* no system */");
                sb.Append(",\n");
            }
            sb.Append("}\n");
            string json = sb.ToString();
            string path = Path.Combine(Application.persistentDataPath, "swing_settings.json");
            // A failed file write is ignored; the clipboard copy, the log and the toast still
            // happen.
            try { File.WriteAllText(path, json); } catch { }
            GUIUtility.systemCopyBuffer = json;
            Debug.Log("[SWING] settings exported -> " + path);
            // On WebGL the toast points to the browser console, where the text is logged.
            Toast(Application.platform == RuntimePlatform.WebGLPlayer ? "exported · in the browser console" : "exported · copied to clipboard");
            if (Application.platform == RuntimePlatform.WebGLPlayer) Debug.Log(json);
        }

        /// <summary>
        /// Update counts _toastT down with unscaled time, so a toast runs down even when timeScale
        /// is 0.
        /// </summary>
        private void Toast(string s) { _toast = s; _toastT = 2.2f; }

        /// <summary>
        /// Floors to whole seconds and clamps negatives to 0: 125.7 gives "2:05".
        /// </summary>
        private static string Clock(float secs)
        {
            int s = Mathf.Max(0, Mathf.FloorToInt(secs));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        /// <summary>
        /// Clamps, then snaps to the Step grid, then saves. With min 0, max 10 and step 0.25, 3.4
        /// becomes 13.6 steps, rounds to 14, and gives 3.5.
        /// </summary>
        private void SetVal(Row r, float v)
        {
            if (!r.Backed || Held(r)) return;
            v = Mathf.Clamp(v, r.Min, r.Max);
            v = Mathf.Round(v / r.Step) * r.Step;
            r.Set?.Invoke(v);
            SavePref(r);
        }

        /// <summary>
        /// Value rows move by Step times scale, at least one step, through SetVal. Toggle rows are
        /// set on by right and off by left rather than flipped. Seg rows wrap: with three options
        /// at 0, left gives (0-1+3)%3 = 2.
        /// </summary>
        private void Nudge(Row r, int dir, float scale)
        {
            if (r == null || Held(r)) return;
            switch (r.Type)
            {
                case RowType.Value:
                    SetVal(r, r.Get() + dir * r.Step * Mathf.Max(1f, scale));
                    break;
                case RowType.Toggle:
                    r.Set(dir > 0 ? 1f : 0f);
                    SavePref(r);
                    break;
                case RowType.Seg:
                    if (r.Opts == null || r.Opts.Length == 0) return;
                    int v = (r.GetOpt() + dir + r.Opts.Length) % r.Opts.Length;
                    r.SetOpt(v);
                    SavePref(r);
                    break;
            }
        }

        /// <summary>
        /// Act rows run their callback, Toggle rows flip about 0.5, and Seg rows step forward one
        /// and wrap to 0. These sets go straight to the setter, not through SetVal.
        /// </summary>
        private void Activate(Row r)
        {
            if (r == null || Held(r)) return;
            switch (r.Type)
            {
                case RowType.Act: r.Act?.Invoke(); break;
                case RowType.Toggle:
                    r.Set(r.Get() > 0.5f ? 0f : 1f);
                    SavePref(r);
                    break;
                case RowType.Seg:
                    if (r.Opts == null || r.Opts.Length == 0) return;
                    int v = (r.GetOpt() + 1) % r.Opts.Length;
                    r.SetOpt(v);
                    SavePref(r);
                    break;
            }
        }

        /// <summary>
        /// Applies "max", "min" or "default" to every row on the current tab; any other mode picks
        /// random values. The default mode sets values and deletes their keys, with one Save at the
        /// end.
        /// </summary>
        private void Chaos(string mode)
        {
            bool toDefault = mode == "default";
            foreach (var r in Visible())
            {
                if (!r.Backed || r.Unsaved || r.Type == RowType.Act || Held(r)) continue;
                switch (r.Type)
                {
                    case RowType.Value:
                    {
                        // The random pick is a whole number of steps. With min 0, max 1 and step
                        // 0.25 there are 4+1 = 5 choices, 0 to 1. A Random.value of exactly 1
                        // would give 1.25, which SetVal clamps back to Max.
                        float v = mode == "max" ? r.Max
                            : mode == "min" ? r.Min
                            : mode == "default" ? r.Default
                            : r.Min + Mathf.Floor(UnityEngine.Random.value * (Mathf.Max(0f, Mathf.Round((r.Max - r.Min) / r.Step)) + 1f)) * r.Step;
                        // The default mode skips SetVal, so Default is set as it stands and the
                        // key is deleted instead of written.
                        if (toDefault) { r.Set(v); ClearPref(r); continue; }
                        SetVal(r, v);
                        break;
                    }
                    case RowType.Toggle:
                    {
                        r.Set(mode == "max" ? 1f : mode == "min" ? 0f : mode == "default" ? r.Default : (UnityEngine.Random.value > 0.5f ? 1f : 0f));
                        if (toDefault) { ClearPref(r); continue; }
                        SavePref(r);
                        break;
                    }
                    case RowType.Seg:
                    {
                        if (r.Opts == null || r.Opts.Length == 0) break;
                        int v = mode == "max" ? r.Opts.Length - 1
                            : mode == "min" ? 0
                            : mode == "default" ? Mathf.RoundToInt(r.Default)
                            : UnityEngine.Random.Range(0, r.Opts.Length);
                        r.SetOpt(v);
                        if (toDefault) ClearPref(r); else SavePref(r);
                        break;
                    }
                }
            }
            if (toDefault) PlayerPrefs.Save();
            Toast(mode);
        }

        /// <summary>
        /// Returns the rows whose Shown equals the current tab. The list is cached and rebuilt only
        /// when the tab, the developer flag, the room flag, the row count or _rowsBuilt changes.
        /// Callers get the cached list itself.
        /// </summary>
        private List<Row> Visible()
        {
            bool dev = Developer, room = SwingNet.InRoom;
            if (_visible != null && _visGroup == _group && _visDev == dev && _visRoom == room
                && _visRows == _rows.Count && _visBuilt == _rowsBuilt) return _visible;
            var list = new List<Row>(32);
            foreach (var r in _rows) if (r.Shown == _group) list.Add(r);
            _visible = list; _visGroup = _group; _visDev = dev; _visRoom = room; _visRows = _rows.Count; _visBuilt = _rowsBuilt;
            return list;
        }

        /// <summary>
        /// Falls back to 0 when _group matches no tab.
        /// </summary>
        private int GroupIndex()
        {
            int n = TabCount;
            for (int i = 0; i < n; i++) if (TabId(i) == _group) return i;
            return 0;
        }

        private void StepTab(int d)
        {
            // The tabs are a looping row, so LB/RB and [ ] wrap at both ends.
            int n = TabCount;
            // With five tabs at index 0, d = -1 gives (0-1+5)%5 = 4.
            _group = TabId((GroupIndex() + d + n) % n);
            // Selection and scroll are reset, so the new tab opens at its first row.
            _sel = 0;
            _scroll = Vector2.zero;
        }

        private void Update()
        {
            // Rows are built on the first frame rather than in Awake.
            if (!_built) Build();
            StepRoom();

            if (_toastT > 0f) _toastT -= Time.unscaledDeltaTime;
            // Moves the smoothed frame rate 10% toward this frame's rate; the Max keeps a zero
            // delta from dividing by zero.
            _fps = Mathf.Lerp(_fps, 1f / Mathf.Max(0.00001f, Time.unscaledDeltaTime), 0.1f);

            // These run before the early returns below, so they keep updating while the character
            // editor or director is on.
            SwingArmyOptions.Tick();
            SwingBrightness.Sync();

            // While either is active, no input is read here, ESC included.
            if (SwingCharacterEditor.Active) return;
            if (SwingDirector.On) return;

            var kb = Keyboard.current;
            var gp = Gamepad.current;

            // A close asked for elsewhere is applied here.
            if (_closeRequested) { _closeRequested = false; SetOpen(false); }

            // ── Pause map ─────────────────────────────────────────────────
            // M or Select toggles the map; Select does not while piloting, and
            // nothing opens it over the pause menu, a save, the title card, the
            // ident, the opening choice, typing on the home screen or the credits.
            bool backKey = kb != null && kb.mKey.isPressed;
            // M is read with isPressed and checked against _prevMap, so holding it toggles the map
            // once.
            bool backHeld = backKey || (gp != null && gp.selectButton.isPressed);
            // Select is ignored while piloting, but M is not.
            if (backHeld && !_prevMap && (backKey || !SwingAircraft.Piloting) && !SwingPauseMenu.Showing
                && !SwingSaveGame.Busy && !SwingTitleCard.Up && !SwingStudioIdent.Up && !SwingStoryOpening.Choosing
                && !SwingHomeScreen.Typing && !SwingCredits.Up)
                SetMap(!_mapOpen);
            _prevMap = backHeld;

            // ESC, or Start on the pad, closes the map first, then the menu; it
            // is ignored while a save, the title card, the ident, the opening
            // choice or the credits are up.
            bool escape = kb != null && kb.escapeKey.wasPressedThisFrame;
            // Start counts as ESC only on the frame it goes down, matching the keyboard's
            // wasPressedThisFrame.
            bool startButton = gp != null && gp.startButton.isPressed;
            if (startButton && !_prevStart) escape = true;
            _prevStart = startButton;
            // Closing the map uses up the press, so the same press does not also close the menu.
            if (escape && _mapOpen) { SetMap(false); escape = false; }
            if (escape && (SwingSaveGame.Busy || SwingTitleCard.Up || SwingStudioIdent.Up || SwingStoryOpening.Choosing || SwingCredits.Up)) escape = false;
            if (escape)
            {
                if (_open)
                {
                    // In the player menu ESC first steps back; when there is
                    // nothing to step back from, the menu shuts.
                    if (!Developer && RealBack()) { }
                    else SetOpen(false);
                }
                else if (SwingHomeScreen.Active)
                {
                    // The home screen takes the back step first.
                    if (!SwingHomeScreen.BackStep()) SetOpen(true);
                }
                else if (SwingPauseMenu.TakesEscape) SwingPauseMenu.Escape();
                else if (!SwingHomeScreen.HudSuppressed) SetOpen(true);
            }

            // While the map is open, map input replaces all menu input below.
            if (_mapOpen) { MapInput(); return; }
            if (!_open) return;
            if (Time.frameCount == _openedFrame) return;   // the press that opened us is this frame

            // Editor only: backslash, Y on the pad in the developer menu, or a
            // pending request calls SetDoor.
            if (Application.isEditor)
            {
                // Y counts only in the developer menu and only on the frame it goes down;
                // _doorRequested is cleared every editor frame, so a request acts once.
                bool y = gp != null && gp.buttonNorth.isPressed;
                bool door = (kb != null && kb.backslashKey.wasPressedThisFrame) || _doorRequested || (Developer && y && !_prevY);
                _prevY = y;
                _doorRequested = false;
                // Returning keeps the rest of this frame's input from reaching the menu.
                if (door) { SetDoor(!Developer); return; }
            }

            // The player menu reads its own input.
            if (!Developer) { RealUpdate(); return; }

            var rows = Visible();
            // _sel is clamped here because the tab or the row count may have changed; cur is null
            // on an empty tab, and Nudge and Activate ignore null.
            var cur = rows.Count > 0 ? rows[Mathf.Clamp(_sel, 0, rows.Count - 1)] : null;
            bool shift = kb != null && kb.leftShiftKey.isPressed;

            if (kb != null)
            {
                if (kb.upArrowKey.wasPressedThisFrame) Move(-1, rows.Count);
                if (kb.downArrowKey.wasPressedThisFrame) Move(1, rows.Count);
                // Shift makes an arrow press move eight steps.
                if (kb.leftArrowKey.wasPressedThisFrame) Nudge(cur, -1, shift ? 8f : 1f);
                if (kb.rightArrowKey.wasPressedThisFrame) Nudge(cur, 1, shift ? 8f : 1f);
                if (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame) Activate(cur);
                if (kb.leftBracketKey.wasPressedThisFrame) StepTab(-1);
                if (kb.rightBracketKey.wasPressedThisFrame) StepTab(1);
            }

            // The pad is read after the keyboard, so both can act in the same frame.
            PadNav(gp, rows, cur);

            if (gp != null)
            {
                bool activate = gp.buttonSouth.isPressed;      // A: activate / toggle
                bool back = gp.buttonEast.isPressed;           // B: close
                bool lb = gp.leftShoulder.isPressed;           // LB: previous tab
                bool rb = gp.rightShoulder.isPressed;          // RB: next tab
                // Each button acts only on the frame it goes down; the _prev fields are updated
                // after all four are checked.
                if (activate && !_prevA) Activate(cur);
                if (back && !_prevB) SetOpen(false);
                if (lb && !_prevLB) StepTab(-1);
                if (rb && !_prevRB) StepTab(1);
                _prevA = activate; _prevB = back; _prevLB = lb; _prevRB = rb;
            }
        }

        /// <summary>
        /// Clamps rather than wraps: with 10 rows at index 9, moving down stays at 9.
        /// </summary>
        private void Move(int d, int count)
        {
            if (count <= 0) return;
            _sel = Mathf.Clamp(_sel + d, 0, count - 1);
        }

        /// <summary>
        /// The d-pad wins over the stick, and the raw stick has a 0.45 dead zone; up is -1, the row
        /// above. A new direction fires at once, then waits 0.18 s sideways or 0.34 s vertically,
        /// then repeats every 0.045 s or 0.085 s.
        /// </summary>
        private void PadNav(Gamepad gp, List<Row> rows, Row cur)
        {
            if (gp == null) { _navX = _navY = 0; _repT = 0f; _rep = 0; return; }
            Vector2 dpad = gp.dpad.ReadValue();
            Vector2 stick = gp.leftStick.ReadUnprocessedValue();
            int dy = 0, dx = 0;
            if (dpad.y > 0.5f) dy = -1; else if (dpad.y < -0.5f) dy = 1;
            else if (Mathf.Abs(stick.y) > 0.45f) dy = stick.y > 0f ? -1 : 1;
            if (dpad.x < -0.5f) dx = -1; else if (dpad.x > 0.5f) dx = 1;
            else if (Mathf.Abs(stick.x) > 0.45f) dx = (int)Mathf.Sign(stick.x);

            // Changing direction counts as a new press and restarts the repeat timing.
            bool changed = dy != _navY || dx != _navX;
            _navY = dy; _navX = dx;
            // Letting go resets the repeat state, so the next press starts slow again.
            if (dy == 0 && dx == 0) { _repT = 0f; _rep = 0; return; }

            bool fire = false;
            if (changed)
            { fire = true; _repT = dx != 0 ? 0.18f : 0.34f; _rep = 0; }
            else
            {
                _repT -= Time.unscaledDeltaTime;
                if (_repT <= 0f)
                {
                    fire = true;
                    _rep++;
                    _repT = dx != 0 ? 0.045f : 0.085f;
                }
            }
            if (!fire) return;

            if (dy != 0) Move(dy, rows.Count);
            // The scale grows with repeats and applies only to sideways nudges: repeats 1 to 4
            // move one step, 5 to 12 move six, and from 13 on move 25. Vertical moves are one row
            // per fire.
            float scale = _rep > 12 ? 25f : _rep > 4 ? 6f : 1f;
            if (dx != 0 && cur != null) Nudge(cur, dx, scale);
        }

        private void Awake()
        {
            // Turning off useGUILayout skips Unity's layout pass for this component's OnGUI.
            useGUILayout = false;
        }

        private void OnEnable()
        {
            // Enabling the menu also clears the spider-sense freeze.
            Instance = this;
            SwingSpiderSense.Frozen = false;
        }

        private void OnDisable()
        {
            // If the map is open when the component is disabled, the freeze is cleared here, so it
            // is not left set.
            if (_mapOpen) { _mapOpen = false; SwingSpiderSense.Frozen = false; }
            MapShowing = false;
            MapTakesScreen(false);

            // Each is disposed only when Valid.
            if (_recBatches.Valid) _recBatches.Dispose();
            if (_recTris.Valid) _recTris.Dispose();
        }
    }
}
