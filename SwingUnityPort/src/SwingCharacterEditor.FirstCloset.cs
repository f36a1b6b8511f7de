using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingCharacterEditor : MonoBehaviour
    {
        // ---- layout and colours (values chosen here where the code does not fix them) ----

        /// <summary>The sidebar's width in UI units; its edge line is drawn at 379.</summary>
        const float SideW = 380f;
        /// <summary>The gap between the outfit modal and the screen's right edge (chosen).</summary>
        const float ModalGap = 24f;
        static readonly Color Red = new Color32(255, 59, 92, 255);
        static readonly Color Ink = new Color32(235, 241, 248, 255);
        static readonly Color Dim = new Color32(139, 154, 173, 255);

        // ---- focus slots: the regions take 0..RegionNames.Length - 1, then the tools ----
        // Some slots also serve as sizes where the code reads them so (a font size, a depth, the
        // atlas label band), and their numbers are picked to fit both.
        const int FocusBodyColor = 7, FocusBrushColor = 8, FocusHue = 9, FocusSaturation = 10, FocusSat = FocusSaturation;
        const int FocusValue = 11, FocusPaintMode = 12, FocusFill = 13, FocusErase = 14, FocusLockPart = 15, FocusBrush = 16;
        const int FocusPaint = 17, FocusModelPaint = 18, FocusClear = 19, FocusReset = 20, FocusBake = 21, FocusDefaults = FocusBake;
        const int FocusWear = 22, FocusRevert = 23, FocusApply = 24, FocusCancel = 25, FocusViewFirst = 26;
        const int FocusViewZoom = FocusViewFirst + 4, FocusZoom = FocusViewZoom, FocusMax = 30;

        /// <summary>Pad speeds: degrees a second to orbit, points a second to scroll, lift a second;
        /// the zoom speed is also the lowest zoom percent (chosen).</summary>
        const float PadOrbitSpeed = 120f, PadScrollSpeed = 900f, PadLiftSpeed = 0.6f, PadZoomSpeed = 45f;
        const int HistoryLimit = 40;

        // ---- regions: the zones the paint is fenced to, and the key families each holds ----
        static readonly string[] RegionNames = { "ALL", "HEAD", "TORSO", "ARMS", "HANDS", "LEGS", "FEET" };
        static readonly string[] RegionTokens = { "all", "head", "torso", "arms", "hands", "legs", "feet" };
        static readonly Dictionary<string, string> GroupByFamily = new Dictionary<string, string>
        {
            { "head", "head" }, { "neck", "head" }, { "chest", "torso" }, { "waist", "torso" }, { "pelvis", "torso" },
            { "shoulder", "arms" }, { "upperarm", "arms" }, { "elbow", "arms" }, { "forearm", "arms" }, { "hand", "hands" },
            { "hip", "legs" }, { "thigh", "legs" }, { "knee", "legs" }, { "shin", "legs" }, { "foot", "feet" },
        };

        static readonly string[] ViewNames = { "FRONT", "SIDE", "BACK", "3/4" };
        static readonly float[] ViewAngles = { 0f, 90f, 180f, 35f };

        static readonly Color[] Palette =
        {
            new Color32(255, 59, 92, 255), new Color32(255, 140, 40, 255), new Color32(255, 214, 60, 255),
            new Color32(70, 200, 110, 255), new Color32(60, 170, 255, 255), new Color32(120, 90, 255, 255),
            new Color32(245, 245, 245, 255), new Color32(120, 128, 138, 255), new Color32(16, 18, 22, 255),
        };
        static readonly Color[] SkinPalette =
        {
            new Color32(255, 224, 196, 255), new Color32(241, 194, 157, 255), new Color32(224, 172, 128, 255),
            new Color32(198, 140, 96, 255), new Color32(185, 120, 84, 255), new Color32(160, 102, 66, 255),
            new Color32(128, 80, 52, 255), new Color32(96, 60, 40, 255), new Color32(66, 42, 30, 255),
        };

        // ---- the appearance library ----
        static readonly string[] OutfitPresets = Array.ConvertAll(SwingOutfits.Looks, l => l.name);
        static readonly string[] EyePresets = { "ROUND", "NARROW", "WIDE", "SLEEPY", "SHARP" };
        static readonly string[] FacePresets = { "PLAIN", "SQUARE", "LONG", "SOFT", "LEAN" };
        static readonly string[] HeadgearNames = { "NONE", "CAP", "BEANIE", "HELMET" };
        static readonly string[][] AppearanceIds =
        {
            Ids("eyes", EyePresets.Length), Ids("face", FacePresets.Length), Ids("outfit", OutfitPresets.Length), Ids("headgear", HeadgearNames.Length),
        };

        static string[] Ids(string tab, int n)
        {
            var ids = new string[n];
            for (int i = 0; i < n; i++) ids[i] = "appearance." + tab + "." + i;
            return ids;
        }

        // ---- the first closet and the real closet ----

        /// <summary>How the story's first closet looks: 1 a line, 2 rows of squares, 3 a real closet.</summary>
        public static int ClosetStyle = 3;
        /// <summary>The first closet is the one the story opens with, before the full one.</summary>
        static bool FirstCloset => !FullCloset;
        static float FirstPanelW => Mathf.Round(Mathf.Min(Screen.width * 0.5f, 760f * SwingUI.K));
        /// <summary>The pointer in screen pixels, top down, as the closets lay out.</summary>
        static Vector2 ClosetMouse => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
        /// <summary>The shared slow blink, 0 to 1.</summary>
        static float Blink => 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4f);

        static readonly int[] FirstOutfits = { 0, 3, 44 };
        static readonly string[] FirstOutfitNames = { "STREET", "JACKET", "DELIVERY DRIVER" };
        static readonly Color[] FirstSkins =
        {
            new Color32(241, 194, 157, 255), new Color32(224, 172, 128, 255), new Color32(185, 120, 84, 255),
            new Color32(128, 80, 52, 255), new Color32(78, 50, 34, 255),
        };
        static readonly string[] SkinNames = { "LIGHT", "FAIR", "TAN", "BROWN", "DEEP" };
        static readonly string[] RealCats = { "OUTFITS", "SHIRTS", "PANTS", "SKIN" };
        static readonly string[] RealPrefix = { "outfit_", "shirt_", "pants_", "skin_" };
        static readonly Texture2D[][] _realPics = { new Texture2D[FirstOutfits.Length], new Texture2D[5], new Texture2D[5], new Texture2D[5] };
        static Material _realMat;

        static int _shirt, _pants;
        static bool _featureSuits;
        static bool _cameFromSettings;

        bool SentForUniform => SwingStoryGuide.WantsUniform;
        bool Uniformed => _draft.outfitPreset == 44;
        /// <summary>The way out waits while the story wants the uniform and it is not on yet.</summary>
        bool WayOutWaits => SentForUniform && !Uniformed;
        string WayOutName => SentForUniform ? "OFF TO WORK" : "DONE";

        /// <summary>The shirt of the mix worn, or -1 when the outfit is no mix.</summary>
        int ShirtOn => MixOn(true);
        int PantsOn => MixOn(false);

        int MixOn(bool shirt)
        {
            for (int s = 0; s < SwingOutfits.ShirtNames.Length; s++)
                for (int p = 0; p < SwingOutfits.PantsNames.Length; p++)
                    if (SwingOutfits.MixLook(s, p) == _draft.outfitPreset) return shirt ? s : p;
            return -1;
        }

        /// <summary>The first-closet skin tone worn, or -1.</summary>
        int SkinOn()
        {
            Color c = BodySlotColor();
            for (int i = 0; i < FirstSkins.Length; i++) if (ColorDistance(c, FirstSkins[i]) < 0.01f) return i;
            return -1;
        }

        /// <summary>Composes a look ahead (this outfit, and this skin when given) so wearing it is quick.</summary>
        void WarmLook(int look, string skin)
        {
            SwingCharacterSkinData d = _draft.Clone();
            d.outfitPreset = look;
            if (skin != null) d.skinColor = skin;
            SwingCharacterSkin.Warm(d);
        }

        static Rect Grown(Rect r, float t) => new Rect(r.x - t, r.y - t, r.width + 2f * t, r.height + 2f * t);
        static Color Hex(uint c) => SwingOutfits.RGB.Hex(c);
        /// <summary>A swatch's colour as it is: fully opaque.</summary>
        static Color True(Color c) => new Color(c.r, c.g, c.b, 1f);

        static ClosetLay ClosetLayout()
        {
            float k = SwingUI.K, H = Screen.height;
            ClosetLay L = new ClosetLay { k = k, pw = FirstPanelW, m = Mathf.Round(Mathf.Max(52f * k, Mathf.Min(Screen.width, H) * 0.05f)) };
            bool big = H / k >= 800f;
            L.titleSize = big ? 144f : 60f;
            L.title = new Rect(L.m, Mathf.Round(L.m * 0.62f), L.pw - L.m, Mathf.Round(L.titleSize * (big ? 0.98f : 1.1f) * k));
            L.rowH = Mathf.Round(66f * k);
            L.capH = Mathf.Round(50f * k);
            float top = L.title.yMax + Mathf.Round((big ? 14f : 10f) * k);
            L.list = new Rect(L.m, top, L.pw - 2f * L.m, 7f * L.rowH + L.capH);
            return L;
        }

        /// <summary>Rows 0-2 are the colours, then the outfits under their caption, then the way out.</summary>
        static Rect RowBox(ClosetLay L, int row)
        {
            return new Rect(L.list.x, L.list.y + row * L.rowH + (row >= 3 ? L.capH : 0f), L.list.width, L.rowH);
        }

        /// <summary>The i-th of a colour row's five swatches, right-aligned in the row.</summary>
        static Rect SwatchBox(ClosetLay L, Rect r, int i)
        {
            float s = Mathf.Round(r.height * 0.56f), gap = Mathf.Round(10f * L.k), right = r.xMax - Mathf.Round(22f * L.k) - Mathf.Round(27f * L.k);
            return new Rect(right - (5 - i) * s - (4 - i) * gap, r.center.y - s * 0.5f, s, s);
        }

        void OpenFirstCloset()
        {
            _row = 0;
            _stickArmed = false;
            _stickLeft = 0f;
            _stickWas = Vector2Int.zero;
            _closetOpenAt = Time.unscaledTime;
        }

        // The first closet by keys, pad or mouse: up and down through the rows, left and right
        // through a colour row's swatches, a press to wear or to leave.
        void ReadFirstCloset()
        {
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            var mice = Mouse.current;
            int dx = 0, dy = 0;
            bool press = false;
            if (kb != null)
            {
                if (kb.escapeKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame) { FirstLeave(); return; }
                if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) dy = -1;
                if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) dy = 1;
                if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) dx = -1;
                if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) dx = 1;
                if (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame) press = true;
                float cq = (kb.eKey.isPressed ? 1f : 0f) - (kb.qKey.isPressed ? 1f : 0f);
                if (cq != 0f && _studio != null) _studio.Turn(-cq * Time.unscaledDeltaTime * PadOrbitSpeed);
            }
            if (pad != null)
            {
                if (pad.buttonEast.wasPressedThisFrame) { FirstLeave(); return; }
                if (pad.buttonSouth.wasPressedThisFrame) press = true;
                Vector2 s = pad.dpad.ReadValue(), raw = s.sqrMagnitude > 0.25f ? s : pad.leftStick.ReadValue();
                Vector2Int held = new Vector2Int(
                    Mathf.Abs(raw.x) > 0.55f && Mathf.Abs(raw.x) >= Mathf.Abs(raw.y) ? (int)Mathf.Sign(raw.x) : 0,
                    Mathf.Abs(raw.y) > 0.55f && Mathf.Abs(raw.y) > Mathf.Abs(raw.x) ? -(int)Mathf.Sign(raw.y) : 0);
                if (!_stickArmed) { if (held == Vector2Int.zero) _stickArmed = true; else held = Vector2Int.zero; }
                _stickLeft -= Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                if (held != Vector2Int.zero && (held != _stickWas || _stickLeft <= 0f))
                {
                    _stickLeft = held != _stickWas ? 0.34f : 0.16f;
                    dx = held.x; dy = held.y;
                }
                _stickWas = held;
                Vector2 rs = pad.rightStick.ReadValue();
                if (Mathf.Abs(rs.x) > 0.15f && _studio != null) _studio.Turn(-rs.x * Time.unscaledDeltaTime * PadOrbitSpeed);
            }
            if (dy != 0) _row = Mathf.Clamp(_row + dy, 0, 6);
            if (dx != 0 && _row < 3) FirstSwatch(_row, Wrap(FirstSwatchOn(_row) + dx, 5));
            if (press) FirstPress();
            if (!Active) return;
            if (mice != null)
            {
                Vector2 p = ClosetMouse;
                bool click = mice.leftButton.wasPressedThisFrame;
                if (p.x > FirstPanelW && mice.rightButton.isPressed && _studio != null) _studio.Turn(-mice.delta.ReadValue().x * 0.34f);
                if (click && _askBackR.Contains(p)) { FirstLeave(); return; }
                if (click && _askPickR.Contains(p)) { FirstPress(); return; }
                bool moved = mice.delta.ReadValue().sqrMagnitude > 1f && Time.unscaledTime - _closetOpenAt > 0.3f;
                if (moved || click)
                {
                    ClosetLay L = ClosetLayout();
                    for (int row = 0; row <= 6; row++)
                    {
                        Rect r = RowBox(L, row);
                        if (!r.Contains(p)) continue;
                        _row = row;
                        if (click && row < 3) { for (int i = 0; i < 5; i++) if (SwatchBox(L, r, i).Contains(p)) FirstSwatch(row, i); }
                        else if (click) FirstPress();
                        break;
                    }
                }
            }
            if (Active) UnityEngine.Cursor.visible = !SwingPrompt.Pad;
        }

        int FirstSwatchOn(int row) => Mathf.Max(0, row == 0 ? SkinOn() : row == 1 ? ShirtOn : PantsOn);

        // Wears swatch i of a colour row: a skin tone, or a shirt or pants mixed with the other.
        void FirstSwatch(int row, int i)
        {
            if (row == 0) { SetBodyColor(FirstSkins[i]); return; }
            if (row == 1) _shirt = i; else _pants = i;
            SetOutfit(SwingOutfits.MixLook(_shirt, _pants));
        }

        void FirstPress()
        {
            if (_row == 6) { FirstLeave(); return; }
            if (_row < 3) return;
            int look = FirstOutfits[_row - 3];
            if (_draft.outfitPreset == look) return;
            SetOutfit(look);
            // The uniform on while sent for it moves the choice straight to the way out.
            if (look == 44 && SentForUniform) { _row = 6; SwingSfx.Ui("checkpoint"); }
        }

        // Leaving while the way out waits for the uniform points back at it instead of closing.
        void FirstLeave()
        {
            if (WayOutWaits) { _nudgeAt = Time.unscaledTime; _row = 3 + Array.IndexOf(FirstOutfits, 44); return; }
            Close(true);
        }

        // ---- the editor's state ----
        SwingCharacterSkinData _draft;
        SwingCharacterStudio _studio;
        SwingInput _input;
        SwingProceduralRig _previewRig;
        Camera _previewCamera;
        SwingPlayerMotor _faceMotor;
        Rect _previewRect, _paintRect, _colorFieldRect, _hueRect;
        Rect _realAskPick, _realAskBack, _askTurnR, _askPickR, _askBackR;
        int _focus, _region, _side, _colorSlot, _row, _viewPreset, _navX;
        int _realCat, _realItem, _brushPalette, _bodyPalette, _appearanceStep;
        bool _realInCats, _appearanceOpen, _erase, _fill, _padPainting, _paintDirty, _painting;
        bool _mousePainting, _mouseModelPainting, _recordingSidebar, _stickArmed;
        float _hue, _sidebarViewHeight, _screenUiW, _screenUiH, _appearanceTravel, _stickLeft, _closetOpenAt;
        string _padKey, _lastPaintKey, _lastPickedKey, _realWarmFor;
        Vector2 _sidebarScroll, _appearanceScroll, _lastPaintUv;
        Vector2Int _stickWas;
        Vector3 _lastMouse;
        Texture2D _paint, _svTexture, _hueTexture, _thumbnailPlaceholder;
        Color32[] _paintPixels, _composedPixels;
        Coroutine _thumbnailBuild;
        Mesh _faceUvMesh;
        Vector2? _faceUv;
        static Texture2D _pixel;
        static readonly Dictionary<long, GUIStyle> _styles = new Dictionary<long, GUIStyle>();
        static GUISkin _stylesSkin;

        // ---- the atlas labels' own 5x7 font ----
        // Each glyph is seven rows; each row is one Base32 character whose index is the row's five
        // pixels, the most significant bit leftmost.
        const string Base32 = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
        const string GlyphOrder = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-";
        const string GlyphRows =
            "EHHVHHHUHHUHHUEHGGGHEUHHHHHUVGGUGGVVGGUGGGEHGNHHFHHHVHHHE44444E72222ICHIKOKIHGGGGGGVHRLLHHHHHPLJHHEHHHHHE" +
            "UHHUGGGEHHHLIDUHHUKIHFGGE11UV444444HHHHHHEHHHHHA4HHHLLLAHHA4AHHHHA4444V1248GVEHJLPHE4C4444EEH1248VV2421HE" +
            "26AIV22VGU11HE68GUHHEV124888EHHEHHEEHHF12C000V000";

        /// <summary>
        /// The cape block at the top of the outfit library: its header, then a card for no cape
        /// and one for the cape, then a line on what it does.
        /// </summary>
        void CapeSection(int columns, float cardW, float cardH, float gap, float headH, Rect viewport)
        {
            GUI.Label(new Rect(2f, 0f, 260f, 24f), "CAPE", Style(FocusValue, new Color32(211, 224, 238, 255), FontStyle.Bold, false, TextAnchor.MiddleLeft));
            string[] names = { "NO CAPE", "CAPE" };
            for (int i = 0; i < names.Length; i++)
            {
                Rect card = new Rect(i % columns * (cardW + gap), headH + i / columns * (cardH + gap), cardW, cardH);
                bool on = (_draft.cape > 0 ? 1 : 0) == i;
                Fill(card, on ? new Color(0.13f, 0.16f, 0.2f, 1f) : new Color(0.055f, 0.09f, 0.125f, 1f));
                Frame(card, on ? new Color(1f, 1f, 1f, 0.92f) : new Color32(49, 75, 97, 255), on ? 2f : 1f);
                GUI.Label(card, names[i], Style(9, Ink, FontStyle.Bold, false, TextAnchor.MiddleCenter));
                // The pad pointer is in screen space, so the card is moved by the viewport and scroll.
                Rect visible = new Rect(viewport.x + card.x, viewport.y + card.y - _appearanceScroll.y, card.width, card.height);
                if (GUI.Button(card, GUIContent.none, GUIStyle.none) ||
                    (SwingPointer.PadOwns && viewport.Contains(SwingPointer.Position) && SwingPointer.Click(visible)))
                {
                    PushUndo();
                    _draft.cape = i;
                    RefreshPreview();
                }
            }
            GUI.Label(new Rect(2f, headH + cardH + gap + 6f, columns * (cardW + gap) - gap, 40f),
                "The cape hangs from the shoulders and swings as you move.", Style(9, Dim, FontStyle.Normal, true));
        }

        // ---- the short forms the drawing code calls ----
        bool Button(Rect r, string text, bool selected = false) => Button(r, text, selected, false);
        static void Frame(Rect r, Color c) => Frame(r, c, 1f);
    }
}
