/*
 * Draws the immediate-mode widgets of the character editor: the view and zoom strip over the
 * preview, the pad cursor, sliders and buttons, all built from one shared white pixel that `Fill`
 * tints and `Frame` edges. Widgets draw in content coordinates but test input through `HitRect`,
 * which shifts rects into the scrolled sidebar viewport while the sidebar is being recorded.
 * Buttons and the zoom slider log their rects with `RecordFocus`, and user action moves `_focus`
 * to them. Text styles come from a cache that is rebuilt whenever `GUI.skin` changes. `OnDestroy`
 * restores cursor and input state and frees the textures this editor created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingCharacterEditor : MonoBehaviour
    {
        readonly List<string> _undo = new List<string>();
        readonly List<string> _redo = new List<string>();
        Color _brushColor = new Color32(255, 59, 92, 255);
        float _saturation = 0.82f, _value = 1f;
        int _brush = 18;
        Vector2 _paintCursor = new Vector2(0.5f, 0.5f), _modelCursor = new Vector2(0.5f, 0.52f);
        bool _modelPaint = true, _lockPart = true;
        float _appearanceRow = 64, _appearancePage = 320;
        int _warmedRow = -1;
        readonly Dictionary<string, Texture2D> _appearanceThumbs = new Dictionary<string, Texture2D>();
        float _nudgeAt = -10f;
        float _sidebarContentH = 1160f;
        readonly Rect[] _focusRects = new Rect[31];
        readonly bool[] _focusScrolled = new bool[31];
        int _realWarmCat = -1;
        float _studioZoomPercent = 70f;
        readonly float[] _focusContentY = new float[31];
        float _uiScale = 1f;
        // A mesh kept for picking body parts by ray hit.
        sealed class PickMesh
        {
            public Transform transform;
            public string key;
            public Vector3[] vertices;
            public Vector2[] uv;
            public int[] triangles;
        }
        readonly List<PickMesh> _pickMeshes = new List<PickMesh>();

        readonly Dictionary<string, float> _surfaceExtent = new Dictionary<string, float>();
        float _referenceExtent = 1f;
        float _svTextureHue = -1f;

        struct ClosetLay
        {
            public float k;
            public float m;
            public float pw;
            public float rowH;
            public float capH;
            public float titleSize;
            public Rect title;
            public Rect list;
        }

        struct RealLay
        {
            public float k;
            public float m;
            public float top;
            public float cell;
            public float nameH;
            public float gap;
            public float wayH;
            public float gridX;
            public float gridW;
            public float catH;
            public float catW;
            public float titleSize;
            public Rect title;
        }

        void DrawViewButtons()
        {
            // View buttons are 62 wide with a 5-pixel gap, and the "VIEW" caption sits 16 pixels
            // above the row.
            float x = _previewRect.x + 18f, y = _previewRect.y + 30f;
            GUI.Label(new Rect(x, y - 16f, 200f, 14f), "VIEW", Style(8, Dim, FontStyle.Bold));
            for (int i = 0; i < ViewNames.Length; i++)
            {
                var r = new Rect(x + i * (62f + 5f), y, 62f, 26f);
                RecordFocus(FocusViewFirst + i, r);
                if (Button(r, ViewNames[i], _viewPreset == i, _focus == (FocusViewFirst + i)))
                {
                    _focus = FocusViewFirst + i;
                    SetView(i);
                }
            }

            // The zoom slider spans exactly the button row, e.g. four names give 4*62 + 3*5 = 263
            // pixels.
            float strip = ViewNames.Length * 62f + (ViewNames.Length - 1) * 5f;
            float zoomY = y + 26f + 10f;
            GUI.Label(new Rect(x, zoomY, 80f, 14f), "ZOOM", Style(8, Dim, FontStyle.Bold));
            GUI.Label(new Rect(x + strip - 80f, zoomY, 80f, 14f),
                Mathf.RoundToInt(_studioZoomPercent) + "%", Style(8, Dim, FontStyle.Bold, false, TextAnchor.MiddleRight));
            // Focus moves to the zoom only when the value actually changes, so drawing the slider
            // every frame never takes focus from the view buttons.
            float zoom = Slider(new Rect(x, zoomY + 17f, strip, 18f), _studioZoomPercent, 45f, 105f);
            if (!Mathf.Approximately(zoom, _studioZoomPercent))
            {
                _studioZoomPercent = zoom;
                _focus = FocusViewZoom;
            }
            // The focus rect covers the caption and the slider together: 17 pixels of caption plus
            // 18 of slider gives 35.
            RecordFocus(FocusViewZoom, new Rect(x, zoomY, strip, 35f));
        }

        void DrawPadCursor()
        {
            // The brush cursor shows over the pad's paint area, or over the preview when model
            // painting is on; the OS cursor is hidden then and the ring uses the brush color with
            // half the brush size, never under 6 (brush 18 gives 9).
            bool paint = PadPaintRect().Contains(SwingPointer.Position) || (_modelPaint && _previewRect.Contains(SwingPointer.Position));
            Cursor.visible = !SwingPointer.PadOwns && !paint;
            SwingPointer.Draw(paint ? _brushColor : Accent, paint ? Mathf.Max(6f, _brush * 0.5f) : 0f);
        }

        /// <summary>A slider: hairline track, accent fill, light thumb,
        /// drag to set.</summary>
        float Slider(Rect r, float value, float min, float max)
        {
            // Input is tested against the viewport-mapped rect while drawing uses r, so a scrolled
            // sidebar slider still tracks the pointer correctly.
            Rect hit = HitRect(r);
            Rect track = new Rect(r.x, r.y + r.height * 0.5f - 2f, r.width, 4f);
            Fill(track, new Color(1, 1, 1, 0.13f));
            if (GUI.enabled && SwingPointer.Holding(hit) && hit.width > 0f)
            {
                // The pointer's fraction across the hit rect is clamped to 0..1, so dragging past
                // either end pins to min or max; e.g. with 45..105, a quarter of the way gives 60.
                value = Mathf.Lerp(min, max, Mathf.Clamp01((SwingPointer.Position.x - hit.x) / hit.width));
            }
            float pct = Mathf.InverseLerp(min, max, value);
            Fill(new Rect(r.x, track.y, r.width * pct, track.height), Accent);
            // The 10x16 thumb is centred on the end of the accent fill.
            Rect thumb = new Rect(r.x + r.width * pct - 5f, r.y + r.height * 0.5f - 8f, 10f, 16f);
            Fill(thumb, Ink);
            Frame(thumb, new Color(0, 0, 0, 0.55f), 1f);
            return value;
        }

        /// <summary>A filled, framed button; the click comes from IMGUI or,
        /// while the pad owns the pointer, from `SwingPointer`.</summary>
        bool Button(Rect r, string text, bool selected, bool focused)
        {
            Fill(r, selected ? new Color(.1f, .36f, .52f, .95f) : new Color(.07f, .09f, .13f, .98f));
            // The focused control gets the heavier accent frame.
            Frame(r, focused ? Accent : selected ? new Color(.35f, .78f, 1) : new Color(1, 1, 1, .14f), focused ? 3f : 1f);
            // Narrow buttons (under 100 wide, like the 62-wide view buttons) get size 8 text,
            // wider ones size 10.
            GUI.Label(r, text, Style(r.width < 100 ? 8 : 10, Ink, FontStyle.Bold, false, TextAnchor.MiddleCenter));
            // The label is the button's whole visual; an invisible button over
            // it takes the click.
            return GUI.Button(r, GUIContent.none, GUIStyle.none)
                   || (GUI.enabled && SwingPointer.PadOwns && SwingPointer.Click(HitRect(r)));
        }

        /// <summary>While the sidebar is being recorded, maps a rect into the
        /// scrolled viewport; rows scrolled out of view get an empty rect.</summary>
        Rect HitRect(Rect r)
        {
            // Outside sidebar recording, rects are already in screen space and pass through
            // unchanged.
            if (!_recordingSidebar) return r;
            var s = new Rect(r.x, r.y - _sidebarScroll.y, r.width, r.height);
            // E.g. scroll 200 and a row at y 150, height 40, maps to -50..-10, which is fully
            // above the view; the zero-size rect at (-1,-1) can never contain the pointer, and
            // `Slider` also skips it by its zero width.
            if (s.yMax <= 0f || s.y >= _sidebarViewHeight) return new Rect(-1f, -1f, 0f, 0f);
            return s;
        }

        static void Panel(Rect r)
        { Fill(r, new Color(.028f, .042f, .068f, .98f)); Frame(r, new Color(1, 1, 1, .12f), 1f); }

        /// <summary>
        /// GUI.color is restored after drawing, so the tint never leaks into later labels or
        /// textures.
        /// </summary>
        static void Fill(Rect r, Color c) { var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, Pixel); GUI.color = o; }

        /// <summary>
        /// The four strips lie inside r, t thick along each edge; the corners are drawn twice.
        /// </summary>
        static void Frame(Rect r, Color c, float t)
        {
            Fill(new Rect(r.x, r.y, r.width, t), c); Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c); Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        /// <summary>Cached per style key, so no `new GUIStyle` is made each
        /// frame. Cleared when the GUI skin changes, so no style outlives the
        /// skin it was built from.</summary>
        static GUIStyle Style(int size, Color color, FontStyle font = FontStyle.Normal, bool wrap = false,
            TextAnchor align = TextAnchor.UpperLeft, bool rich = false)
        {
            var skin = GUI.skin;
            if (_stylesSkin != skin) { _styles.Clear(); _stylesSkin = skin; }
            Color32 c32 = color;
            // Packs every style parameter into one key: RGBA bytes in bits 0-31, the low 16 bits
            // of size from bit 32, 2 bits of font at 48, wrap at 50, 4 bits of alignment at 51,
            // rich at 55. Colors that round to the same Color32 share a style.
            long key = c32.r | (long)c32.g << 8 | (long)c32.b << 16 | (long)c32.a << 24 | (long)(size & 0xffff) << 32
                       | (long)((int)font & 3) << 48 | (wrap ? 1L : 0L) << 50 | (long)((int)align & 15) << 51 | (rich ? 1L : 0L) << 55;
            if (!_styles.TryGetValue(key, out var s))
            {
                s = new GUIStyle(skin.label) { fontSize = size, fontStyle = font, wordWrap = wrap, alignment = align };
                // Rich text is only switched on, never off, so when rich is false the label skin's
                // own setting stays.
                s.normal.textColor = color; if (rich) s.richText = true;
                _styles[key] = s;
            }
            return s;
        }

        static Texture2D Pixel
        {
            // Unity's object test also fails for a destroyed texture, so the pixel is rebuilt on
            // demand. HideAndDontSave keeps it out of scenes and out of unused-asset unloading.
            get { if (_pixel) return _pixel; _pixel = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave }; _pixel.SetPixel(0, 0, Color.white); _pixel.Apply(); return _pixel; }
        }

        void OnDestroy()
        {
            // Only this editor's own registration is cleared, so a newer instance that took over
            // `Instance` stays registered.
            if (Instance == this) Instance = null;
            // A destroyed studio must not leave raw touch swallowed or indirect
            // input enabled for gameplay.
            if (_input) _input.SetCharacterStudioInput(false, false, false);
            Active = false;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // Thumbnails are textures this editor created, so they are destroyed here, not just
            // dropped; entries already destroyed are skipped.
            foreach (var tex in _appearanceThumbs.Values) { if (tex) Destroy(tex); }
            _appearanceThumbs.Clear();
            if (_thumbnailPlaceholder) Destroy(_thumbnailPlaceholder);
            DestroyPreview();
        }
    }
}
