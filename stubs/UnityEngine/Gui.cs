// Stand-in for the Unity engine (not Unity): the immediate-mode GUI (GUI, GUIUtility). Nothing is drawn;
// state is kept, and buttons and text fields answer the fed mouse clicks and key presses.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the state of Unity's immediate-mode GUI (matrix, colour, groups, clips, scroll views,
    /// named controls and keyboard focus) but draws nothing; buttons and text fields test the
    /// current Event against their rect through Hit, which undoes GUI.matrix and requires the point
    /// to lie in every open group, clip and scroll view.
    /// </summary>
    public class GUI
    {
        static GUISkin _skin;
        static Matrix4x4 _matrix = Matrix4x4.identity;
        static Matrix4x4 _inverse = Matrix4x4.identity;

        // Groups, clips and scroll views: each entry is the clip rect (GUI screen space before the
        // matrix) and the origin of the space inside it.
        struct Clip
        {
            public Rect Area;
            public Vector2 Origin;
        }

        static readonly List<Clip> _clips = new List<Clip>();
        static Vector2 _origin;

        // Keyboard focus: controls that take it get an id in drawing order each event.
        static int _nextId;
        static string _nextName;
        static string _focusWanted;
        static readonly Dictionary<int, string> _names = new Dictionary<int, string>();

        public static Color color { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static int depth { get; set; }

        public static Matrix4x4 matrix
        {
            get => _matrix;
            set
            {
                _matrix = value;
                _inverse = value.inverse;
            }
        }

        public static GUISkin skin
        {
            get => _skin ??= new GUISkin();
            set => _skin = value;
        }

        /// <summary>
        /// Draws nothing, where Unity draws the label; the same holds for the other Label overloads
        /// and for both DrawTexture calls.
        /// </summary>
        public static void Label(Rect position, string text)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
        }

        public static void Label(Rect position, GUIContent content)
        {
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true)
        {
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Pressed(position);

        /// <summary>
        /// Text is only appended at the end or trimmed by Backspace; unlike Unity's text field,
        /// there is no cursor, selection, arrow-key movement or clipboard editing.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength);

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => Edit(position, password, maxLength);

        public static void BeginGroup(Rect position) => Push(position, position.position);

        public static void EndGroup() => Pop();

        public static void BeginClip(Rect position) => Push(position, position.position);

        public static void EndClip() => Pop();

        /// <summary>
        /// Both scrollbar flags are ignored, and no scrollbar is drawn or takes room; unlike Unity,
        /// the mouse wheel does not scroll the view.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            return Scroll(position, scrollPosition, viewRect);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            return Scroll(position, scrollPosition, viewRect);
        }

        public static void EndScrollView() => Pop();

        public static void SetNextControlName(string name)
        {
            _nextName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            return GUIUtility.keyboardControl != 0 && _names.TryGetValue(GUIUtility.keyboardControl, out string n) ? n : "";
        }

        public static void FocusControl(string name)
        {
            _focusWanted = null;
            if (string.IsNullOrEmpty(name))
            {
                GUIUtility.keyboardControl = 0;
                return;
            }
            foreach (var kv in _names)
            {
                if (kv.Value == name)
                {
                    GUIUtility.keyboardControl = kv.Key;
                    return;
                }
            }
            // Not drawn yet: focus it when it is.
            GUIUtility.keyboardControl = 0;
            _focusWanted = name;
        }

        // ---- stand-in plumbing ----

        // Called by GuiPass before each event: the per-event GUI state starts afresh.
        internal static void StandInBeginEvent()
        {
            matrix = Matrix4x4.identity;
            color = Color.white;
            enabled = true;
            depth = 0;
            _clips.Clear();
            _origin = Vector2.zero;
            _nextId = 0;
            _nextName = null;
        }

        internal static Vector2 StandInToLocal(Vector2 screen)
        {
            Vector3 p = _inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            return new Vector2(p.x - _origin.x, p.y - _origin.y);
        }

        internal static Vector2 StandInToScreen(Vector2 local)
        {
            Vector3 p = _matrix.MultiplyPoint3x4(new Vector3(local.x + _origin.x, local.y + _origin.y, 0f));
            return new Vector2(p.x, p.y);
        }

        // Turns a local point into the space GUI.matrix applies to (groups undone).
        internal static Vector2 StandInUnclip(Vector2 local) => new Vector2(local.x + _origin.x, local.y + _origin.y);

        // True when a GUI screen point falls inside a rect given in the current GUI space and inside
        // every open group, clip and scroll view.
        static bool Hit(Rect r, Vector2 screen)
        {
            Vector3 p = _inverse.MultiplyPoint3x4(new Vector3(screen.x, screen.y, 0f));
            var abs = new Vector2(p.x, p.y);
            foreach (Clip c in _clips)
            {
                if (!c.Area.Contains(abs)) return false;
            }
            return r.Contains(new Vector2(abs.x - _origin.x, abs.y - _origin.y));
        }

        static void Push(Rect area, Vector2 origin)
        {
            var abs = new Rect(area.x + _origin.x, area.y + _origin.y, area.width, area.height);
            _clips.Add(new Clip { Area = abs, Origin = _origin });
            _origin += origin;
        }

        static void Pop()
        {
            if (_clips.Count == 0) return;
            _origin = _clips[_clips.Count - 1].Origin;
            _clips.RemoveAt(_clips.Count - 1);
        }

        static Vector2 Scroll(Rect position, Vector2 scroll, Rect view)
        {
            float maxX = Mathf.Max(0f, view.width - position.width);
            float maxY = Mathf.Max(0f, view.height - position.height);
            scroll = new Vector2(Mathf.Clamp(scroll.x, 0f, maxX), Mathf.Clamp(scroll.y, 0f, maxY));
            Push(position, new Vector2(position.x - scroll.x - view.x, position.y - scroll.y - view.y));
            return scroll;
        }

        // A button fires on the mouse-up of a click whose press and release both fall inside it.
        static bool Pressed(Rect r)
        {
            _nextName = null;
            Event e = Event.current;
            if (e == null || !enabled) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && Hit(r, e.screenPosition))
            {
                e.Use();
                return false;
            }
            if (e.type == EventType.MouseUp && e.button == 0 && Hit(r, e.screenPosition)
                && Hit(r, StandIn.Keys.PressedAt(0)))
            {
                e.Use();
                return true;
            }
            return false;
        }

        // A text field: a click inside focuses it; while focused it takes typed characters and
        // Backspace.
        static string Edit(Rect r, string text, int maxLength)
        {
            text ??= "";
            int id = ++_nextId;
            if (_nextName != null)
            {
                _names[id] = _nextName;
                if (_nextName == _focusWanted)
                {
                    GUIUtility.keyboardControl = id;
                    _focusWanted = null;
                }
                _nextName = null;
            }
            else
            {
                _names.Remove(id);
            }
            Event e = Event.current;
            if (e == null || !enabled) return text;
            if (e.type == EventType.MouseDown && e.button == 0 && Hit(r, e.screenPosition))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (e.character >= ' ' && e.character != (char)127)
                {
                    if (maxLength <= 0 || text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            return text;
        }
    }

    public class GUIUtility
    {
        public static int keyboardControl { get; set; }

        /// <summary>
        /// A plain string kept in memory, where Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";

        // Turns the GUI about a point given in the current GUI space.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = GUI.StandInUnclip(pivotPoint);
            var at = new Vector3(p.x, p.y, 0f);
            GUI.matrix = Matrix4x4.TRS(at, Quaternion.identity, Vector3.one)
                * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                * Matrix4x4.TRS(-at, Quaternion.identity, Vector3.one)
                * GUI.matrix;
        }
    }
}
