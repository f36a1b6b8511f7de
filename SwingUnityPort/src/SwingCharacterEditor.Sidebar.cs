/*
 * Draws the character editor screen with immediate-mode GUI on every OnGUI pass. It shows either a
 * full-screen closet view, or a scaled sidebar, top bar, model preview and footer, with the outfit
 * browser modal drawn last on top. The sidebar runs as a basic dress-up flow (skin tone, outfit,
 * shirt colour) or as a paint studio (zones, skin and paint colour, brush tools, flat texture
 * pad), chosen by FullCloset. The section helpers DrawBasic, DrawRegions, DrawTools and StepHead
 * each take a running y and return the y below what they drew, and OnGUI stores that total as the
 * scroll height used on the next frame. Buttons register their rects through RecordFocus for pad
 * navigation, and FaceUv caches the head mesh's forward-facing UV that DrawFaceGuide draws over
 * the head texture.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingCharacterEditor : MonoBehaviour
    {
        private void OnGUI()
        {
            // Nothing is drawn without an active editor and a draft, so every helper below may
            // dereference _draft freely.
            if (!Active || _draft == null) return;
            // Scale follows screen width against a 1600 wide layout: 1920 gives 1.2, 1000 gives
            // 0.625 clamped up to 0.72, 3840 gives 2.4 clamped down to 1.5.
            _uiScale = Mathf.Clamp(Screen.width / 1600f, 0.72f, 1.5f);
            // The first closet owns the whole screen unless the outfit modal is open, and a
            // ClosetStyle of 3 or more picks the other closet view; both return before GUI.matrix
            // is touched, so nothing needs restoring.
            if (FirstCloset && !_appearanceOpen)
            {
                if (ClosetStyle >= 3) { DrawRealCloset(); return; }
                DrawFirstCloset();
                return;
            }
            // Everything below is laid out in unscaled units and the matrix scales it; w and h are
            // the screen in those units, so 1920x1080 at scale 1.2 gives 1600x900. The old matrix
            // is put back at the end.
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(_uiScale, _uiScale, 1f));
            float w = Screen.width / _uiScale;
            float h = Screen.height / _uiScale;
            _screenUiW = w; _screenUiH = h;
            // The enabled state is saved so the lock applied while the modal is open can be lifted
            // before the footer-side controls and modal.
            bool wasEnabled = GUI.enabled;
            if (_appearanceOpen) GUI.enabled = false;   // building stays visible behind the outfit browser
            Fill(new Rect(0, 0, SideW, h), new Color32(12, 16, 23, 252));
            Fill(new Rect(SideW, 0, w - SideW, 64), new Color(7f / 255, 10f / 255, 16f / 255, 0.76f));
            Frame(new Rect(379, 0, 1, h), new Color32(38, 48, 61, 255), 1);
            Frame(new Rect(SideW, 63, w - SideW, 1), new Color32(38, 48, 61, 255), 1);
            Rect outer = new Rect(0, 0, SideW, h);
            _sidebarViewHeight = outer.height;
            // The flag is raised only while the sidebar contents are drawn inside the scroll view
            // and is dropped right after EndScrollView.
            _recordingSidebar = true;
            // The content height comes from the previous frame's total, so a section that grows or
            // shrinks changes the scroll range one frame later; the vertical bar is forced on and
            // the content is 18 narrower to leave room for it.
            _sidebarScroll = GUI.BeginScrollView(outer, _sidebarScroll,
                new Rect(0, 0, SideW - 18f, _sidebarContentH), false, true);
            GUI.Label(new Rect(22, 27, 330, 18), "SWING CHARACTER", Style(FocusValue, Red, FontStyle.Bold, false, TextAnchor.UpperLeft));
            bool pro = FullCloset;
            GUI.Label(new Rect(22, 52, 330, 58), pro ? "PAINT YOUR\nCHARACTER" : "GET\nDRESSED", Style(FocusReset, Ink, FontStyle.Bold, false, TextAnchor.UpperLeft));
            // The paint studio chains DrawRegions into DrawTools by feeding one returned y into
            // the next; 24 is bottom padding under the last section.
            if (pro) _sidebarContentH = DrawTools(22, DrawRegions(22, 126, 336), 336) + 24;
            else _sidebarContentH = DrawBasic(22, 126, 336) + 24;
            GUI.EndScrollView();
            _recordingSidebar = false;
            GUI.Label(new Rect(404, 23, 360, 20), pro ? "PAINT STUDIO     YOUR CHARACTER" : "YOUR CLOSET", Style(FocusValue, new Color32(167, 182, 202, 255), FontStyle.Normal, false, TextAnchor.UpperLeft));
            Rect st = new Rect(w - 786, 14, 280, 40);
            // Region 0 is selected before the browser opens, the same region DrawTools treats as
            // the one that shows the current outfit.
            if (Button(st, "OUTFITS", true))
            {
                SelectRegion(0);
                OpenAppearanceLibrary(2);
            }
            // Nudge the player toward whatever outfit the story mission wants, and away once they have it.
            bool wantsUniform = SwingStoryGuide.WantsUniform;
            bool wears = _draft.outfitPreset == 44;
            // Alpha swings between 0.10 and 1.00 as 0.55 plus or minus 0.45; the cue is used only
            // for the super-suit outline.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
            Color cue = new Color(1f, 0.78f, 0.22f, pulse);
            // The delivery hint shows only while the story wants the uniform and the draft is not
            // on preset 44, and never while the modal is open; the colour tag relies on the
            // rich-text style.
            if (wantsUniform && !wears && !_appearanceOpen)
            {
                GUIStyle nudge = Style(FocusSaturation, Ink, FontStyle.Bold, false, TextAnchor.MiddleCenter, true);
                GUI.Label(new Rect(st.x - 70, st.yMax + 6, st.width + 140, 22),
                    "YOUR <color=#" + ColorUtility.ToHtmlStringRGB(OutfitLettering(44)) + ">DELIVERY DRIVER OUTFIT</color> IS IN HERE  ▲", nudge);
            }
            // The super-suit highlight needs the uniform mission to be inactive, so it never shows
            // at the same time as the delivery hint, and it stops once a super outfit is worn.
            if (_featureSuits && !wantsUniform && !_appearanceOpen && !SwingOutfits.IsSuper(_draft.outfitPreset))
            {
                Frame(new Rect(st.x - 4, st.y - 4, st.width + 8, st.height + 8), cue, 3f);
                GUI.Label(new Rect(st.x - 40, st.yMax + 6, st.width + 80, 22),
                    "YOUR SUPER SUITS ARE IN HERE  ▲", Style(FocusSaturation, new Color(1f, 0.82f, 0.30f), FontStyle.Bold, false, TextAnchor.MiddleCenter));
            }
            if (pro)
            {
                Rect clr = new Rect(w - 490, 14, 250, 40);
                RecordFocus(FocusReset, clr);
                // The outline is drawn after the button so it sits on top, accent while focused
                // and red otherwise.
                if (Button(clr, "CLEAR ALL / BLACK BRIEFS", false, _focus == FocusReset)) ResetCharacter();
                Frame(clr, _focus == FocusReset ? Accent : Red, 2f);
            }
            Rect back = new Rect(w - 224, 14, 200, 40);
            RecordFocus(FocusCancel, back);
            // The exit label reflects where the editor was entered from: settings first, then an
            // open pause menu, else the main menu.
            string exit = _cameFromSettings ? "←  BACK TO SETTINGS" : SwingPauseMenu.Up ? "←  BACK TO PAUSE" : "←  BACK TO MAIN";
            if (Button(back, exit, true, _focus == FocusCancel)) Close(true);

            // Once the uniform is on, the cue moves from the outfits button to the exit button.
            if (wantsUniform && wears && !_appearanceOpen)
            {
                GUI.Label(new Rect(back.x - 70, back.yMax + 6, back.width + 90, 22),
                    "OUTFIT ON — OFF TO WORK  ▲", Style(FocusSaturation, Ink, FontStyle.Bold, false, TextAnchor.MiddleCenter));
            }
            // The preview is everything right of the sidebar and below the 64 tall top bar; the
            // model cursor below maps into it.
            _previewRect = new Rect(SideW, 64, w - SideW, h - 64);
            // Hold off while an outfit is open: the building and the picker never click through each other.
            if (!_appearanceOpen && pro) HandleMouseModelPaint();

            // the cursor circle on the model, so the player can see where the stick is aiming
            if (pro && _padLast && !SwingPointer.PadOwns && _modelPaint)
            {
                // The cursor is normalised with y pointing up, so y is flipped: (0.5, 0.25) on a
                // 1220x836 preview at (380, 64) lands at (990, 691).
                Vector2 mp = new Vector2(_previewRect.x + _modelCursor.x * _previewRect.width, _previewRect.y + (1f - _modelCursor.y) * _previewRect.height);
                Frame(new Rect(mp.x - 7, mp.y - 7, 14, 14), Color.white, 2f);
                Fill(new Rect(mp.x - 1, mp.y - 12, 2, 24), new Color(1, 1, 1, 0.8f));
                Fill(new Rect(mp.x - 12, mp.y - 1, 24, 2), new Color(1, 1, 1, 0.8f));
            }
            // The footer is still drawn under the lock when the modal is open.
            DrawFooter(new Rect(SideW, h - 56, w - SideW, 56));
            // Enabled state is restored before the modal so its own controls respond.
            GUI.enabled = wasEnabled;   // confirm/cancel buttons stay clickable too, while locked
            if (_appearanceOpen) DrawAppearanceModal(new Rect(0f, 0f, w, h));   // modal last -> topmost
            GUI.matrix = old;
        }
        private float DrawBasic(float x, float y, float width)
        {
            // The basic layout records no focus rects, so clearing them keeps rects left by the
            // paint studio layout from staying focusable.
            Array.Clear(_focusRects, 0, _focusRects.Length);
            bool wantsUniform = SwingStoryGuide.WantsUniform;
            bool wears = _draft.outfitPreset == 44;
            y = StepHead(x, y, width, "1", "SKIN TONE");
            // Slot 0 makes DrawPalette show the skin swatches and write the body colour; the
            // palette uses 3 columns of 41 tall rows, so 10 swatches take 4 rows, 164 plus 10
            // padding.
            _colorSlot = 0; DrawPalette(x, y, width); y += Mathf.CeilToInt(SkinPalette.Length / 3f) * 41 + 10;

            bool outfitCue = wantsUniform && !wears;   // first mission: dress up before anything else matters
            y = StepHead(x, y, width, "2", "OUTFIT", outfitCue ? "your job" : "");
            Rect outfitButton = new Rect(x, y, width, 44);
            if (Button(outfitButton, "CHOOSE AN OUTFIT", outfitCue))
            {
                SelectRegion(0); OpenAppearanceLibrary(2);
            }
            if (outfitCue)
            {
                Frame(new Rect(outfitButton.x - 3, outfitButton.y - 3, outfitButton.width + 6, outfitButton.height + 6), Accent, 2f);
                GUIStyle hint = Style(FocusSaturation, Ink, FontStyle.Bold, true, TextAnchor.UpperLeft, true);
                GUI.Label(new Rect(x, outfitButton.yMax + 8, width, 36),
                    "PUT ON YOUR <color=#" + ColorUtility.ToHtmlStringRGB(OutfitLettering(44)) + ">DELIVERY DRIVER OUTFIT</color>", hint);
                // The extra 40 makes room for the two-line hint under the highlighted button.
                y += 40f;
            }
            y += 52;

            // The outfit name is looked up directly by the draft's preset index.
            GUI.Label(new Rect(x, y, width, 22), "WEARING   " + OutfitPresets[_draft.outfitPreset], Style(9, Dim, FontStyle.Bold, true));
            y += 32;

            bool lockedBlue = wantsUniform && wears;
            y = StepHead(x, y, width, "3", "SHIRT", lockedBlue ? "Package Deal blue" : "its color");
            // While the uniform mission is on and the uniform is worn, shirt colour is locked to
            // the outfit's own.
            if (lockedBlue)
            {
                // The empty check means the colour is cleared and the preview rebuilt once, not on
                // every GUI pass.
                if (!string.IsNullOrEmpty(_draft.clothingColor))
                {
                    _draft.clothingColor = ""; RefreshPreview();
                }
                GUI.Label(new Rect(x, y, width, 36), "THE UNIFORM STAYS PACKAGE DEAL BLUE", Style(9, Dim, FontStyle.Bold, true));
                y += 40;
            }
            else
            {
            // The colour as a swatch against the outfit itself — the swatch filled in picks the outfit back up.
            uint[] fabrics = SwingOutfits.FabricColours;
            // Six columns with 6 gaps of 6: a 336 wide sidebar gives 51 per square.
            float sw = (width - 30f) / 6f;
            bool own = string.IsNullOrEmpty(_draft.clothingColor);
            Color cur = SwingCharacterSkin.Parse(_draft.clothingColor, Color.black);
            // The loop runs one past the fabric count: square 0 is the outfit's own colour and
            // square i shows fabrics[i - 1].
            for (int i = 0; i <= fabrics.Length; i++)
            {
                Rect sq = new Rect(x + (i % 6) * (sw + 6f), y + (i / 6) * 40f, sw, 32f);
                Color cc; bool on;
                if (i == 0)
                {
                    // The first square is the outfit's own look.
                    uint pc = SwingOutfits.Looks[Mathf.Clamp(_draft.outfitPreset, 0, SwingOutfits.Looks.Length - 1)].primary;
                    // Colours are packed as 0xRRGGBB, and each shift with a byte cast takes one
                    // channel.
                    cc = new Color32((byte)(pc >> 16), (byte)(pc >> 8), (byte)pc, 255); on = own;
                }
                else
                {
                    uint c = fabrics[i - 1];
                    cc = new Color32((byte)(c >> 16), (byte)(c >> 8), (byte)c, 255);
                    // The stored colour is a string parsed back to a Color, so a match uses a
                    // small distance rather than exact equality.
                    on = !own && ColorDistance(cur, cc) < 0.01f;
                }
                Fill(sq, cc);
                if (i == 0) GUI.Label(sq, "OWN", Style(8, Color.white, FontStyle.Bold, false, TextAnchor.MiddleCenter));
                Frame(sq, on ? Color.white : new Color(1, 1, 1, 0.25f), on ? 3f : 1f);
                // A mouse click hits the invisible button; a pad click counts only when the GUI is
                // enabled and the pad owns the pointer, since && binds tighter than ||.
                if (GUI.Button(sq, GUIContent.none, GUIStyle.none) || GUI.enabled && SwingPointer.PadOwns && SwingPointer.Click(HitRect(sq)))
                {
                    if (i == 0) SetClothingOriginal(); else SetClothingColor(cc);
                }
            }
            // Rows are rounded up over the fabrics plus the OWN square: 11 fabrics make 12
            // squares, 2 rows, 86 in all.
            y += Mathf.CeilToInt((fabrics.Length + 1) / 6f) * 40f + 6f;
            }

            // Paint, patterns and full colours arrive through the story missions.
            GUI.Label(new Rect(x, y, width, 40), "Paint, every color and every outfit come later in the story.",
                Style(9, Dim, FontStyle.Normal, true));
            return y + 44f;
        }
        private float DrawRegions(float x, float y, float width)
        {
            // Region buttons use their region index as focus id, so ids 0 up to RegionNames.Length
            // - 1 belong to them.
            y = StepHead(x, y, width, "1", "PAINT ZONE", "both sides");
            float bw = (width - 7) / 2f;
            for (int i = 0; i < RegionNames.Length; i++)
            {
                Rect r = new Rect(x + (i % 2) * (bw + 7), y + (i / 2) * 42, bw, 35);
                RecordFocus(i, r);
                if (Button(r, RegionNames[i], _region == i, _focus == i)) SelectRegion(i);
            }
            // Two per row, so 7 regions take 4 rows: 168 plus 10 padding.
            return y + (Mathf.CeilToInt(RegionNames.Length / 2f) * 42) + 10;
        }

        /// <summary>
        /// Draws a numbered badge, a title and an optional right-aligned hint 110 wide, and always
        /// advances y by 27.
        /// </summary>
        private float StepHead(float x, float y, float width, string number, string title, string option = "")
        {
            Fill(new Rect(x, y, 17, 17), new Color(Accent.r, Accent.g, Accent.b, 0.13f));
            Frame(new Rect(x, y, 17, 17), Accent);
            GUI.Label(new Rect(x, y, 17, 17), number, Style(9, Accent, FontStyle.Bold, false, TextAnchor.MiddleCenter));
            GUI.Label(new Rect(x + 25, y, width - 25, 18), title, Style(9, new Color32(211, 224, 238, 255), FontStyle.Bold));
            if (!string.IsNullOrEmpty(option))
                GUI.Label(new Rect(x + width - 110, y, 110, 18), option, Style(8, new Color32(109, 125, 145, 255), FontStyle.Normal, false, TextAnchor.MiddleRight));
            return y + 27;
        }
        private float DrawTools(float x, float y, float width)
        {
            float bw = (width - 8) * 0.5f;

            y = StepHead(x, y, width, "2", "OUTFITS", "under paint");
            // Only region 0 shows the worn outfit; other zones explain that paint goes straight
            // onto the character.
            if (_region == 0)
                GUI.Label(new Rect(x, y, width, 30), "CURRENT   " + OutfitPresets[_draft.outfitPreset], Style(9, Dim, FontStyle.Bold, true));
            else
                GUI.Label(new Rect(x, y, width, 46), "Outfits live in ALL. Paint this zone directly on the character.",
                    Style(9, Dim, FontStyle.Normal, true));
            y += 43;

            y = StepHead(x, y, width, "3", "COLOR", "");
            // Two layers: the character's skin, and the paint on top of it. Separate pickers.
            Rect skinBtn = new Rect(x, y, bw, 34);
            // Focus ids 7 and 8 are used literally for the two layer buttons.
            RecordFocus(7, skinBtn);
            if (Button(skinBtn, "■   SKIN COLOR", _colorSlot == 0, _focus == 7))
            {
                // Switching layer resyncs the colour picker to that layer's current colour.
                _focus = 7; _colorSlot = 0; SyncPickerFromSlot();
            }
            Rect paintBtn = new Rect(x + bw + 8, y, bw, 34);
            RecordFocus(8, paintBtn);
            if (Button(paintBtn, "■   PAINT COLOR", _colorSlot == 1, _focus == 8))
            {
                _focus = 8; _colorSlot = 1; SyncPickerFromSlot();
            }
            y += 44;
            GUI.Label(new Rect(x, y, width, 38), _colorSlot == 0 ? "Skin is the bottom layer. The outfit and your paint stay unchanged." : "Paint is the top layer. It stays when the outfit changes.", Style(9, Dim, FontStyle.Normal, true));
            y += 43;
            // The palette and source picker do not return their height, so fixed advances of 123
            // and 174 follow them.
            DrawPalette(x, y, width); y += 123;
            DrawSourcePicker(x, y, width); y += 174;
            y = StepHead(x, y, width, "4", "PAINT", RegionNames[_region]);
            // Three equal buttons with two 8 gaps: 336 wide gives about 106.7 each.
            float fw = (width - 16) / 3f;
            Rect brush = new Rect(x, y, fw, 34);
            RecordFocus(FocusPaintMode, brush);
            if (Button(brush, "BRUSH", !_erase && !_fill, _focus == FocusPaintMode)) { _focus = FocusPaintMode; _erase = false; _fill = false; }
            Rect fill = new Rect(x + fw + 8, y, fw, 34);
            RecordFocus(FocusFill, fill);
            // FILL paints the zone at once, and later palette picks while fill is on refill it.
            if (Button(fill, "FILL", _fill, _focus == FocusFill)) { _focus = FocusFill; _erase = false; _fill = true; FillZone(); }
            Rect erase = new Rect(x + (fw + 8) * 2, y, fw, 34);
            if (Button(erase, "ERASE", _erase)) { _focus = FocusPaintMode; _erase = true; _fill = false; }
            y += 42;
            Rect lockPart = new Rect(x, y, width, 34);
            RecordFocus(FocusLockPart, lockPart);
            // Name what isolation is fenced to.
            string part = RegionNames[Mathf.Clamp(_region, 0, RegionNames.Length - 1)];
            if (Button(lockPart, _lockPart ? "ISOLATE TO " + part + "  ON" : "ISOLATE  OFF (WHOLE BODY)", _lockPart, _focus == FocusLockPart))
            { _focus = FocusLockPart; _lockPart = !_lockPart; }
            y += 42;
            GUI.Label(new Rect(x + 8f, y + 5f, width - 16f, 16f), "BRUSH SIZE", Style(8, Dim, FontStyle.Bold));
            GUI.Label(new Rect(x + 8f, y + 5f, width - 16f, 16f), _brush + " PX", Style(8, Dim, FontStyle.Bold, false, TextAnchor.MiddleRight));
            // The slider covers 2 to 72; the value is written back, rounded, only when it moved,
            // which also puts focus on the brush row.
            float nb = Slider(new Rect(x + 8, y + 25, width - 16, 18), _brush, 2, 72);
            if (!Mathf.Approximately(nb, _brush)) { _brush = Mathf.RoundToInt(nb); _focus = FocusBrush; }
            RecordFocus(FocusBrush, new Rect(x, y, width, 48)); y += 54;
            // The live, editable flat of whichever surface the cursor is over - click the character to
            // pick it up, then draw straight here for precise detail.
            string probeName = string.IsNullOrEmpty(_padKey) ? "NONE" : _padKey.Replace('_', ' ').ToUpperInvariant();
            // Until the pad's surface matches the last pick, the heading is accent-coloured and
            // asks for a click on the character.
            bool probeHot = _padKey == _lastPickedKey;
            GUI.Label(new Rect(x, y, width, 16f), probeHot ? "FLAT TEXTURE" : "FLAT TEXTURE  (CLICK THE CHARACTER)",
                Style(8, probeHot ? Dim : Accent, FontStyle.Bold));
            GUI.Label(new Rect(x, y, width, 16f), probeName, Style(8, probeHot ? Dim : Accent, FontStyle.Bold, false, TextAnchor.MiddleRight)); y += 21;
            _paintRect = new Rect(x, y, width, width);
            RecordFocus(FocusPaint, _paintRect);
            // The pad background is the surface's stored base colour, red if it fails to parse,
            // and black with no surface.
            Color bg = string.IsNullOrEmpty(_padKey) ? Color.black : SwingCharacterSkin.Parse(SwingCharacterSkin.Entry(_draft, _padKey).color, Red);
            Fill(_paintRect, bg);
            // The paint texture is alpha blended over that background.
            if (_paint) GUI.DrawTexture(_paintRect, _paint, ScaleMode.StretchToFill, true);
            if (_padKey == "head")
                DrawFaceGuide(_paintRect);
            Frame(_paintRect, _focus == FocusPaint ? Accent : new Color32(66, 80, 103, 255), _focus == FocusPaint ? 3 : 1);
            HandleMousePaint();
            if (_padLast && _focus == FocusPaint)
            {
                // Same y flip as the model cursor, scaled into the square pad.
                Vector2 cp = new Vector2(_paintRect.x + _paintCursor.x * _paintRect.width, _paintRect.y + (1f - _paintCursor.y) * _paintRect.height);
                Frame(new Rect(cp.x - 5, cp.y - 5, 10, 10), Color.white, 2f);
            }
            GUI.Label(new Rect(x, y + width + 4, width, ModalGap),
                "Drag here or on the model. This is the selected surface's own texture.",
                Style(8, Dim, FontStyle.Normal, true));
            // Skips the square pad plus its caption line.
            y += width + 34;
            if (Button(new Rect(x, y, bw, 30), "UNDO")) Undo();
            if (Button(new Rect(x + bw + 8, y, bw, 30), "REDO")) Redo();
            y += 36;
            Rect clear = new Rect(x, y, width, 34);
            RecordFocus(FocusClear, clear);
            if (Button(clear, "CLEAR " + RegionNames[_region] + " PAINT", false, _focus == FocusClear)) ClearPaint();
            y += 43;
            GUI.Label(new Rect(x, y, width, 43), "Draw directly on the character. This zone includes both sides; the brush marks only the surface you touch.",
                Style(9, Dim, FontStyle.Normal, true));
            y += 50;
            return y;
        }
        private Vector2? FaceUv()
        {
            // Finds the first head part that has a Renderer and needs its mesh readable to scan
            // vertices.
            if (_previewRig == null) return null;
            Renderer headRenderer = null;
            foreach (SwingCharacterPart part in _previewRig.GetComponentsInChildren<SwingCharacterPart>(true))
            {
                if (part.region == SwingCharacterRegion.Head)
                {
                    headRenderer = part.GetComponent<Renderer>();
                    if (headRenderer != null) break;
                }
            }
            MeshFilter filter = headRenderer != null ? headRenderer.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null || !mesh.isReadable) return null;
            // The result is cached per mesh, so the scan reruns only when the head mesh changes,
            // not when the facing yaw changes.
            if (mesh == _faceUvMesh) return _faceUv;
            // The motor lookup happens once and is reused; without one, the rig's own yaw is used.
            if (_faceMotor == null) _faceMotor = FindFirstObjectByType<SwingPlayerMotor>();
            float yaw = _faceMotor != null
                ? _faceMotor.FacingYaw
                : _previewRig.transform.eulerAngles.y;
            Vector3 worldForward = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
            // Facing is turned into the head's local space so it can be compared with mesh
            // normals.
            Vector3 localForward = headRenderer.transform.InverseTransformDirection(worldForward).normalized;
            Vector3[] normals = mesh.normals;
            Vector2[] uvs = mesh.uv;
            int best = -1;
            // -2 is below any dot of unit vectors, so the first vertex always wins; an empty mesh
            // leaves best at -1 and gives null.
            float bestDot = -2;
            for (int i = 0; i < normals.Length && i < uvs.Length; i++)
            {
                // The vertex whose normal points furthest along the facing direction supplies the
                // face UV.
                float dot = Vector3.Dot(normals[i], localForward);
                if (dot > bestDot) { bestDot = dot; best = i; }
            }
            _faceUvMesh = mesh;
            _faceUv = best < 0 ? (Vector2?)null : uvs[best];
            return _faceUv;
        }
        private void DrawFaceGuide(Rect r)
        {
            Vector2? uv = FaceUv();
            if (uv == null) return;
            Color line = new Color(1, 1, 1, 0.28f), mouth = new Color(1, 1, 1, 0.32f);
            // The UV is mapped to the pad with v flipped, like the cursors.
            float x = r.x + uv.Value.x * r.width, y = r.y + (1f - uv.Value.y) * r.height;
            Fill(new Rect(x - .5f, r.y, 1, r.height), line);
            float half = 0.16f * r.width;
            // The horizontal guide sits 0.07 of the pad height above the face point and is clipped
            // to the pad's sides.
            float my = y - 0.07f * r.height;
            Fill(new Rect(Mathf.Max(r.x, x - half), my - .5f, Mathf.Min(r.xMax, x + half) - Mathf.Max(r.x, x - half), 1), line);
            // 64 dots trace an ellipse 0.14 of the width by 0.20 of the height around a point just
            // above the face.
            for (int i = 0; i < 64; i++)
            {
                float a = i / 64f * Mathf.PI * 2f;
                float px = x + Mathf.Cos(a) * 0.14f * r.width;
                float py = y - 0.02f * r.height + Mathf.Sin(a) * 0.20f * r.height;
                // Dots past the left or right edge wrap to the other side; dots past the top or
                // bottom are skipped.
                if (px < r.x) px += r.width;
                else if (px > r.xMax) px -= r.width;
                if (py < r.y || py > r.yMax) continue;
                Fill(new Rect(px - 1, py - 1, 2, 2), mouth);
            }
        }
        private void DrawPalette(float x, float y, float width)
        {
            // Slot 0 shows skin swatches and tracks _bodyPalette; slot 1 shows paint swatches and
            // tracks _brushPalette.
            Color[] swatches = _colorSlot == 0 ? SkinPalette : Palette;
            float bw = (width - 18) / 3f;
            for (int i = 0; i < swatches.Length; i++)
            {
                // Three columns with 9 gaps and 41 tall rows, matching the 41 row step used by
                // DrawBasic.
                Rect r = new Rect(x + (i % 3) * (bw + 9), y + (i / 3) * 41, bw, 32);
                Fill(r, swatches[i]);
                int selected = _colorSlot == 0 ? _bodyPalette : _brushPalette;
                Frame(r, selected == i ? Color.white : new Color(1, 1, 1, .2f), selected == i ? 3f : 1f);
                if (GUI.Button(r, GUIContent.none, GUIStyle.none) || GUI.enabled && SwingPointer.PadOwns && SwingPointer.Click(HitRect(r)))
                {
                    // A skin pick applies to the body at once; a paint pick only sets the brush,
                    // refilling the zone if fill mode is on.
                    if (_colorSlot == 0) { _bodyPalette = i; SetBodyColor(swatches[i]); }
                    else { _brushPalette = i; _brushColor = swatches[i]; if (_fill) FillZone(); }
                    // The picked swatch's HSV is loaded so the picker continues from it.
                    Color.RGBToHSV(swatches[i], out _hue, out _saturation, out _value);
                }
            }
        }
    }
}
