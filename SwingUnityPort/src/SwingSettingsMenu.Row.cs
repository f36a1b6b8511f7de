/*
 * Fills the settings menu's lists of screen resolutions, map places and drop-down rows, and
 * defines the records those lists and the menu lines hold. AddResolution, AddPlace and
 * AddDropHeading each append one entry to the shared _res, _places and _dropRows lists. Row
 * carries a setting's range, its getter and setter delegates and its display text; Place holds one
 * map switcher entry; Line pairs a category and key with its label and help text.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        private void ResetCharacter()
        {
            ResetGroup("character");
        }

        /// <summary>Offers a resolution once, and only from 640 x 480 up.</summary>
        private void AddResolution(int w, int h)
        {
            var size = new Vector2Int(w, h);
            // List.Contains compares Vector2Int by value, so offering 1920 x 1080 twice keeps one
            // entry, while 800 x 400 is dropped because 400 is under 480.
            if (w >= 640 && h >= 480 && !_res.Contains(size))
                _res.Add(size);
        }

        /// <summary>
        /// When label is null it becomes the lowercased name, so "Harbor" gives "harbor"; name must
        /// then be non-null or ToLowerInvariant throws.
        /// </summary>
        private void AddPlace(string group, string name, string note, Vector3 at, bool exact, Color tint,
            string label = null)
        {
            _places.Add(new Place
            {
                group = group,
                name = name,
                note = note,
                at = at,
                exact = exact,
                tint = tint,
                label = label ?? name.ToLowerInvariant()
            });
        }

        private void AddDropHeading(string text, Color tint, bool big, string note = null)
        {
            // A heading carries only text: place, chapter and cut are -1, which is never a valid
            // list index, and a big heading is 28 high against 22 for a normal one.
            _dropRows.Add(new DropRow
            {
                head = text,
                tint = tint,
                big = big,
                note = note,
                place = -1,
                chapter = -1,
                cut = -1,
                h = big ? 28f : 22f
            });
        }

        private sealed class Row
        {
            public RowType Type;
            public string Group;
            public string Label;
            public string Key;
            public float Min, Max, Step;
            public Func<float> Get;
            public Action<float> Set;
            public Func<float, string> Fmt;
            public string[] Opts;
            public Func<int> GetOpt;
            public Action<int> SetOpt;
            public Action Act;
            public string ActText;
            public Func<string> ActFn;
            public float Default;
            public string Missing;
            public bool Unsaved;
            public string PlayerTab;
            public string RealLabel;
            public string About;
            public string Ask;
            public Func<float, string> RealFmt;
            public Func<string> Greyed;
            public bool LoadLast;
            public string DevTab;
            public bool Dialed;
            public string RoomNote;
            public string RoomId;

            /// <summary>
            /// &amp;&amp; binds tighter than ||, so any non-default Type counts as stepped; a
            /// default-type slider needs a positive Step and at most about three steps across its
            /// range, e.g. 0 to 3 by 1 gives 3 (stepped) but by 0.5 gives 6 (not). The 3.01 bound
            /// absorbs float rounding.
            /// </summary>
            public bool Stepped =>
                Type != default(RowType) || Step > 0f && (Max - Min) / Step <= 3.01f;

            /// <summary>
            /// The tab a row appears under is its DevTab when one is set, otherwise its Group.
            /// </summary>
            public string Shown => DevTab ?? Group;

            public bool Backed = true;
        }

        /// <summary>One place in the map switcher.</summary>
        private sealed class Place
        {
            public string group;
            public string name;
            public string note;
            public string label;
            public string why;
            public bool later;
            public System.Action picked;
            public Vector3 at;
            public bool exact;
            public Color tint;
            public bool job;
            public bool done;
            public bool stay;
            public string state;
            public int part;
            public bool pinless;
        }

        /// <summary>
        /// One line of the menu: its category, its setting key, its label and the sentence
        /// shown while it is held.
        /// </summary>
        private sealed class Line
        {
            public string Cat;
            public string Key;
            public string Label;

            /// <summary>What the right side shows while the line is held, cut where it says "||".</summary>
            public string About;
            public string Ask;
            public Func<float, string> Fmt;

            /// <summary>
            /// fmt and ask are optional and stay null when omitted.
            /// </summary>
            public Line(string cat, string key, string label, string about,
                Func<float, string> fmt = null, string ask = null)
            {
                Cat = cat;
                Key = key;
                Label = label;
                About = about;
                Fmt = fmt;
                Ask = ask;
            }
        }
    }
}
