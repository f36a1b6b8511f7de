// Stand-in for the Unity engine (not Unity): IMGUI value types - TextAnchor, TextClipping, FontStyle, ScaleMode, RectOffset, GUIContent, GUIStyleState, GUIStyle, GUISkin.
using System;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum TextClipping
    {
        Overflow,
        Clip
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public enum ScaleMode
    {
        StretchToFill,
        ScaleAndCrop,
        ScaleToFit
    }

    [Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;

        public int vertical => top + bottom;
    }

    [Serializable]
    public class GUIContent
    {
        /// <summary>
        /// Each read builds a new GUIContent here, unlike Unity, where none is one shared instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");

        public string text;

        public GUIContent()
        {
            text = "";
        }

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor };
    }

    [Serializable]
    public class GUIStyle
    {
        /// <summary>
        /// Each read builds a new style here, unlike Unity, which returns one cached style.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public RectOffset margin = new RectOffset();
        public RectOffset border = new RectOffset();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        }

        // The size the text would take: a plain estimate from the character count and font size
        // (nothing is rasterised), plus padding.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = Visible(content);
            float px = PixelSize;
            float widest = 0f;
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                widest = Math.Max(widest, line.Length * px * CharWidth);
                lines++;
            }
            return new Vector2(widest + padding.horizontal, lines * px * LineHeight + padding.vertical);
        }

        // The height the text takes at the given width, wrapping when wordWrap is on.
        public float CalcHeight(GUIContent content, float width)
        {
            // The height is estimated like CalcSize, not measured as Unity does. With fontSize 0
            // and no font, px is 13, so a 20-character line is 143 wide. At width 104 with padding
            // 2+2, room is 100, so the line wraps to 2 lines, giving 2 × 15.6 = 31.2 plus vertical
            // padding.
            string text = Visible(content);
            float px = PixelSize;
            float room = Math.Max(1f, width - padding.horizontal);
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                float w = line.Length * px * CharWidth;
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(w / room)) : 1;
            }
            return lines * px * LineHeight + padding.vertical;
        }

        // Draws the content in the given state; nothing is drawn here.
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
        }

        const float CharWidth = 0.55f;
        const float LineHeight = 1.2f;

        internal float PixelSize => fontSize > 0 ? fontSize : font != null && font.StandInSize > 0 ? font.StandInSize : 13f;

        string Visible(GUIContent content)
        {
            string text = content?.text ?? "";
            // Any span from '<' to the next '>' is dropped as a tag here, unlike Unity, which
            // shows tags it does not recognise as text.
            if (!richText || text.IndexOf('<') < 0) return text;
            var sb = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int close = text.IndexOf('>', i);
                    if (close > i)
                    {
                        i = close;
                        continue;
                    }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }

    [Serializable]
    public sealed class GUISkin : Object
    {
        public GUIStyle label = Made(TextAnchor.UpperLeft, true);
        public GUIStyle verticalScrollbar = Made(TextAnchor.UpperLeft, false);

        public GUISkin()
        {
        }

        static GUIStyle Made(TextAnchor anchor, bool wrap)
        {
            var s = new GUIStyle { alignment = anchor, wordWrap = wrap };
            s.normal.textColor = Color.white;
            s.padding = new RectOffset(2, 2, 1, 1);
            return s;
        }
    }
}
