// Stand-in for the Unity engine (not Unity): Font. No glyphs are made; the font keeps its name and size.
using System;

namespace UnityEngine
{
    public sealed class Font : Object
    {
        // Raised when a dynamic font's glyph texture is rebuilt; there is no glyph texture here.
        public static event Action<Font> textureRebuilt;

        Material _material;

        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        internal int StandInSize;

        public Material material
        {
            get => _material ??= new Material();
            set => _material = value;
        }

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname) { StandInSize = size };
        }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
        {
            string first = fontnames != null && fontnames.Length > 0 ? fontnames[0] : "";
            return new Font(first) { StandInSize = size };
        }
    }
}
