/*
 * Runs the character closet's skin-tone and outfit choosing, in two forms: a grid closet of
 * picture cards sorted into categories, and a list of rows with colour swatches drawn by
 * DrawFirstCloset. For the grid, OpenRealCloset resets the shared choice state (_realCat,
 * _realItem, _realInCats), and ReadRealCloset then reads this frame's keyboard, pad and mouse
 * input. Keys and pad are turned into one step and one press, handled by RealStep and RealPress.
 * The mouse is then hit-tested by RealMouseAt against the rectangles that RealLayout, RealCatBox,
 * RealCard and RealWayBox compute, and the looks of the category on show are warmed. In every
 * category, an item index equal to the card count stands for the way-out slot under the grid.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    // The closet: skin tone and outfit, chosen beside the character studio, by keys, pad or mouse.
    public sealed partial class SwingCharacterEditor : MonoBehaviour
    {
        /// <summary>
        /// True when the choice sits on the way-out slot, which uses item index
        /// RealCount(_realCat), one past the last card.
        /// </summary>
        private bool OnWayOut => !_realInCats && _realItem >= RealCount(_realCat);

        /// <summary>
        /// For example, a 1920-wide screen at K = 1 gives min(1152, 880) = 880 pixels.
        /// </summary>
        private static float RealPanelW => Mathf.Round(Mathf.Min(Screen.width * 0.6f, 880f * SwingUI.K));

        // The outfits page holds the stock looks; every other page holds five pieces.
        private static int RealCount(int cat)
        {
            // Every category other than 0, skin tone included, has five cards.
            if (cat != 0) return 5;
            return FirstOutfits.Length;
        }

        // A card's picture, loaded once from the closet's resources and then kept.
        private static Texture2D RealPic(int cat, int i)
        {
            // A failed load leaves the slot null, so that picture is tried again on each call.
            Texture2D[] pics = _realPics[cat];
            if (pics[i] == null) pics[i] = RealLoad(RealPrefix[cat] + i);
            return pics[i];
        }

        private static Texture2D RealLoad(string name)
        {
            TextAsset bytes = Resources.Load<TextAsset>("UI/Closet/" + name);
            if (bytes == null) return null;
            // The 2x2 size is only a placeholder, since LoadImage resizes the texture to the
            // decoded image.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontSave;
            // The final true marks the decoded texture non-readable, and the TextAsset is unloaded
            // once its bytes are decoded.
            bool loaded = ImageConversion.LoadImage(tex, bytes.bytes, true);
            Resources.UnloadAsset(bytes);
            if (!loaded)
            {
                // A texture that failed to decode is destroyed here, so callers get either a
                // decoded picture or null.
                Destroy(tex);
                return null;
            }
            return tex;
        }

        private static void RealDrawPic(Rect r, Texture2D t)
        {
            // The material is built once and kept in a static field; while the shader cannot be
            // found, the load is tried again on each draw.
            if (_realMat == null)
            {
                Shader shader = Resources.Load<Shader>("SwingClosetPicture");
                if (shader != null) _realMat = new Material(shader) { hideFlags = HideFlags.DontSave };
            }
            if (_realMat != null)
            {
                Graphics.DrawTexture(r, t, _realMat);
                return;
            }
            // Without the material, the picture is drawn plainly with a white tint.
            SwingInk.Tex(r, t, Color.white);
        }

        private static string RealName(int cat, int i)
        {
            // Category 0 is outfits, 1 shirts, 2 pants, and any other index falls through to skin
            // tones.
            if (cat == 2) return SwingOutfits.PantsNames[i];
            if (cat == 1) return SwingOutfits.ShirtNames[i];
            if (cat == 0) return FirstOutfitNames[i];
            return SkinNames[i];
        }

        private bool RealWorn(int cat, int i)
        {
            if (cat == 2) return PantsOn == i;
            if (cat == 1) return ShirtOn == i;
            // An outfit card counts as worn only when the draft's preset is exactly that stock
            // look.
            if (cat == 0) return _draft.outfitPreset == FirstOutfits[i];
            return SkinOn() == i;
        }

        private void OpenRealCloset()
        {
            _realCat = 0;
            _realItem = 0;
            _realInCats = false;
            // -1 matches no category, so the next ReadRealCloset warms the outfits page as well.
            _realWarmCat = -1;
            // Shirts and pants are warmed up front, leaving only outfits and skin tones to be
            // warmed when their pages show.
            WarmCat(1);
            WarmCat(2);
        }

        // Load what this category will show before it is opened.
        private void WarmCat(int cat)
        {
            int n = RealCount(cat);
            for (int i = 0; i < n; i++)
            {
                // Shirt cards are paired with the pants now worn and pant cards with the shirt now
                // worn, so each card is warmed as the mix it would actually produce.
                if (cat == 0) WarmLook(FirstOutfits[i], null);
                else if (cat == 1) WarmLook(SwingOutfits.MixLook(i, _pants), null);
                else if (cat == 2) WarmLook(SwingOutfits.MixLook(_shirt, i), null);
                else WarmLook(_draft.outfitPreset, "#" + ColorUtility.ToHtmlStringRGB(FirstSkins[i]));
            }
        }

        /// <summary>
        /// Shirt and pants picks each rebuild the mixed look from both current indices, so changing
        /// one keeps the other.
        /// </summary>
        private void RealWear(int cat, int i)
        {
            if (cat == 3) { SetBodyColor(FirstSkins[i]); return; }
            if (cat == 1) { _shirt = i; SetOutfit(SwingOutfits.MixLook(_shirt, _pants)); return; }
            if (cat == 2) { _pants = i; SetOutfit(SwingOutfits.MixLook(_shirt, _pants)); return; }
            SetOutfit(FirstOutfits[i]);
            // When outfit 44 is put on while SentForUniform holds, the choice jumps straight to
            // the way-out slot.
            if (FirstOutfits[i] == 44 && SentForUniform)
            {
                _realItem = RealCount(0); // on to your way out
                SwingSfx.Ui("checkpoint");
            }
        }

        // Backing out while the way out still waits for the uniform sends you back to the outfits.
        private void RealLeave()
        {
            // Setting _nudgeAt makes DrawFirstCloset blink the wanted outfit fast for the next 2.4
            // seconds.
            if (WayOutWaits) { _nudgeAt = Time.unscaledTime; _realCat = 0; _realItem = 0; _realInCats = false; return; }
            Close(true);
        }

        private void ReadRealCloset()
        {
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            var mice = Mouse.current;
            // Key presses set the same dx, dy and press values as the pad, so both go through
            // RealStep and RealPress exactly once per frame.
            int dx = 0, dy = 0;
            bool press = false;
            if (kb != null)
            {
                // Arrows and WASD to choose, Enter or Space to wear, Escape or Backspace to back out.
                if (kb.escapeKey.wasPressedThisFrame || kb.backspaceKey.wasPressedThisFrame) { RealLeave(); return; }
                if (kb.upArrowKey.wasPressedThisFrame || kb.wKey.wasPressedThisFrame) dy = -1;
                // Down is checked after up and right after left, so if both of a pair are pressed
                // in one frame the later one wins.
                if (kb.downArrowKey.wasPressedThisFrame || kb.sKey.wasPressedThisFrame) dy = 1;
                if (kb.leftArrowKey.wasPressedThisFrame || kb.aKey.wasPressedThisFrame) dx = -1;
                if (kb.rightArrowKey.wasPressedThisFrame || kb.dKey.wasPressedThisFrame) dx = 1;
                if (kb.enterKey.wasPressedThisFrame || kb.spaceKey.wasPressedThisFrame) press = true;
                // Q/E turn the studio. Net input, so a double-bound key still turns once.
                float cq = (kb.eKey.isPressed ? 1f : 0f) - (kb.qKey.isPressed ? 1f : 0f);
                // E gives cq = 1 and a negative turn, Q the opposite; the turn is scaled by
                // unscaled frame time so it keeps going while time is paused.
                if (cq != 0f && _studio != null) _studio.Turn(-cq * Time.unscaledDeltaTime * PadOrbitSpeed);
            }
            if (pad != null)
            {
                // B backs out. Edge-triggered already.
                if (pad.buttonEast.wasPressedThisFrame) { RealLeave(); return; }
                if (pad.buttonSouth.wasPressedThisFrame) press = true;
                // A direction by the pad or the stick, with a hold repeat.
                // DOWN IS -Y ON A GAMEPAD.
                Vector2 s = pad.dpad.ReadValue();
                Vector2 ls = pad.leftStick.ReadValue();
                // The d-pad takes precedence once its vector is longer than 0.5; otherwise the
                // left stick is read.
                Vector2 raw = s.sqrMagnitude > 0.25f ? s : ls;
                // An axis counts only past 0.55 and only when it dominates, with an exact tie
                // going to x; y is negated so pad down gives dy = +1, matching the keyboard's
                // down.
                Vector2Int heldDir = new Vector2Int(
                    Mathf.Abs(raw.x) > 0.55f && Mathf.Abs(raw.x) >= Mathf.Abs(raw.y) ? (int)Mathf.Sign(raw.x) : 0,
                    Mathf.Abs(raw.y) > 0.55f && Mathf.Abs(raw.y) > Mathf.Abs(raw.x) ? -(int)Mathf.Sign(raw.y) : 0);
                // A direction already held when the closet opened waits until the stick has been at rest.
                if (!_stickArmed)
                {
                    if (heldDir == Vector2Int.zero) _stickArmed = true;
                    else heldDir = Vector2Int.zero;
                }
                // Capping each frame's drain at 0.05 s stops one long frame from using up the
                // whole repeat delay.
                _stickLeft -= Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                if (heldDir != Vector2Int.zero && (heldDir != _stickWas || _stickLeft <= 0f))
                {
                    // A new direction steps at once and then waits 0.34 s, and holding the same
                    // direction repeats every 0.16 s; holding right, for example, steps at 0,
                    // 0.34, 0.50 and 0.66 s.
                    _stickLeft = heldDir != _stickWas ? 0.34f : 0.16f;
                    dx = heldDir.x; dy = heldDir.y;
                }
                // Releasing the stick stores zero here, so the next push counts as a new direction
                // and steps immediately.
                _stickWas = heldDir;
                // Right stick: Q/E's turn.
                Vector2 rs = pad.rightStick.ReadValue();
                // Right-stick readings of 0.15 or less on x are treated as rest.
                if (Mathf.Abs(rs.x) > 0.15f && _studio != null) _studio.Turn(-rs.x * Time.unscaledDeltaTime * PadOrbitSpeed);
            }
            if (dx != 0 || dy != 0) RealStep(dx, dy);
            if (press) RealPress();
            // The mouse: on the preview, right drag turns the studio and the wheel zooms;
            // on the panel, pointing chooses and a click wears.
            if (!Active) return;
            if (mice != null)
            {
                Vector2 p = ClosetMouse;
                if (p.x > RealPanelW)
                {
                    if (mice.rightButton.isPressed && _studio != null) _studio.Turn(-mice.delta.ReadValue().x * 0.34f);
                    // The zoom moves 2 percent per wheel unit and stays within 45 to 105.
                    _studioZoomPercent = Mathf.Clamp(_studioZoomPercent + Input.mouseScrollDelta.y * 2f, 45f, 105f);
                }
                // Pointer movement counts only above one pixel and more than 0.3 s after
                // _closetOpenAt, so a resting cursor does not take over the pad's choice; a click
                // still counts at any time.
                RealMouseAt(p, mice.delta.ReadValue().sqrMagnitude > 1f && Time.unscaledTime - _closetOpenAt > 0.3f, mice.leftButton.wasPressedThisFrame);
            }
            if (!Active) return;
            // The key joins preset and skin colour, so wearing a new look re-warms the current
            // page, whose cards depend on what is worn.
            string want = _draft.outfitPreset + _draft.skinColor;
            if (_realCat != _realWarmCat || want != _realWarmFor)
            {
                _realWarmCat = _realCat; _realWarmFor = want;
                WarmCat(_realCat);
            }
            UnityEngine.Cursor.visible = !SwingPrompt.Pad;
        }

        // One step on the pad: through the grid, left out of the first column to the categories,
        // down past the last row to the way out.
        private void RealStep(int vx, int vy)
        {
            if (_realInCats)
            {
                if (vy != 0)
                {
                    // Moving up or down through the categories is clamped, and changing category
                    // starts its grid at the first card.
                    int cat = Mathf.Clamp(_realCat + vy, 0, RealCats.Length - 1);
                    if (cat != _realCat) { _realCat = cat; _realItem = 0; }
                }
                // Left in the category column does nothing; right enters the grid at card 0.
                if (vx > 0) { _realInCats = false; _realItem = 0; }
                return;
            }
            int n = RealCount(_realCat);
            if (OnWayOut)
            {
                // This lands on the first card of the last row: with 7 cards, 6 - 6 % 3 = 6, and
                // with 5 cards, 4 - 4 % 3 = 3.
                if (vy < 0) _realItem = Mathf.Max(0, n - 1 - (n - 1) % 3); // back to the grid's last row
                if (vx < 0) _realInCats = true;
                return;
            }
            if (vx != 0)
            {
                int col = _realItem % 3;
                if (vx < 0 && col == 0) { _realInCats = true; return; }
                // Horizontal steps move along the linear index, so right from the end of a row
                // continues on the next row's first card, clamped to the last card.
                _realItem = Mathf.Clamp(_realItem + vx, 0, n - 1);
            }
            // With 5 cards, down from card 1 goes to 4; from card 2, 5 is not under 5 but row 2
            // starts at 3 < 5, so it lands on the last card, 4; from card 4, no row follows, so it
            // goes to 5, the way out.
            if (vy > 0) _realItem = _realItem + 3 < n ? _realItem + 3 : (_realItem / 3 + 1) * 3 < n ? n - 1 : n; // last row falls to the way out
            if (vy < 0 && _realItem >= 3) _realItem -= 3;
        }

        private void RealPress()
        {
            // A press in the category column just enters the grid at card 0.
            if (_realInCats) { _realInCats = false; _realItem = 0; return; }
            if (OnWayOut) { RealLeave(); return; }
            RealWear(_realCat, _realItem);
        }

        private void RealMouseAt(Vector2 p, bool moved, bool press)
        {
            if (press)
            {
                // Clicks on the prompt rectangles are checked first, before any layout hit-test.
                if (_realAskBack.Contains(p)) { RealLeave(); return; }
                if (_realAskPick.Contains(p)) { RealPress(); return; }
            }
            if (!moved && !press) return; // a still pointer changes nothing, or the pad's choice is jerked back
            var L = RealLayout();
            for (int i = 0; i < RealCats.Length; i++)
            {
                if (!RealCatBox(L, i).Contains(p)) continue;
                // Hovering a category moves into the column only when it is already the shown one;
                // switching category needs a click.
                if (press || i == _realCat) { _realCat = i; _realInCats = true; _realItem = 0; }
                return;
            }
            int n = RealCount(_realCat);
            for (int i = 0; i < n; i++)
            {
                if (!RealCard(L, _realCat, i).Contains(p)) continue;
                _realInCats = false; _realItem = i;
                if (press) RealWear(_realCat, i);
                return;
            }
            // Hovering the way-out box selects slot n, and clicking it leaves.
            if (RealWayBox(L, _realCat).Contains(p)) { _realInCats = false; _realItem = n; if (press) RealLeave(); }
        }

        private static RealLay RealLayout()
        {
            float k = SwingUI.K;
            float W = Screen.width, H = Screen.height;
            float pw = RealPanelW;
            // The margin is 5% of the shorter screen side but never under 52k.
            RealLay L = new RealLay { k = k, m = Mathf.Round(Mathf.Max(52f * k, Mathf.Min(W, H) * 0.05f)) };
            // A screen at least 800 UI units tall gets the big 144 title; smaller ones get 60.
            bool big = H / k >= 800f;
            L.titleSize = big ? 144f : 60f;
            float titleH = Mathf.Round(L.titleSize * (big ? 0.98f : 1.1f) * k);
            L.title = new Rect(L.m, Mathf.Round(L.m * 0.62f), pw - L.m, titleH);
            L.top = L.title.yMax + Mathf.Round((big ? 14f : 10f) * k);
            L.catW = Mathf.Round(Mathf.Min(238f * k, pw * 0.30f));
            L.catH = Mathf.Round(66f * k);
            L.gap = Mathf.Round(10f * k);
            L.nameH = Mathf.Round(42f * k);
            L.wayH = Mathf.Round(60f * k);
            L.gridX = L.m + L.catW + Mathf.Round(18f * k);
            L.gridW = pw - L.gridX - Mathf.Round(16f * k);
            // The cell fits three across the grid and two rows into the height left above the way out.
            float avail = H - L.top - Mathf.Round(L.m * 0.62f) - L.wayH - Mathf.Round(70f * k);
            // At 1920x1080 and k = 1: m = 54, top = 188, gridX = 310, gridW = 554 and avail = 729,
            // so the cell is floor(min(178, 317.5)) = 178.
            L.cell = Mathf.Floor(Mathf.Min((L.gridW - 2f * L.gap) / 3f, (avail - 2f * L.nameH - L.gap) / 2f));
            return L;
        }

        /// <summary>
        /// Outfit pictures are 1.5 cells tall; the other categories use square pictures.
        /// </summary>
        private static float RealPicH(RealLay L, int cat) { return cat == 0 ? Mathf.Round(L.cell * 1.5f) : L.cell; }
        /// <summary>
        /// Category boxes stack directly under the title with no gap between them.
        /// </summary>
        private static Rect RealCatBox(RealLay L, int i) { return new Rect(L.m, L.top + i * L.catH, L.catW, L.catH); }

        private static Rect RealCard(RealLay L, int cat, int i)
        {
            float ph = RealPicH(L, cat) + L.nameH;
            // Card i sits in column i % 3 and row i / 3, its height being the picture plus the
            // name strip.
            return new Rect(L.gridX + i % 3 * (L.cell + L.gap), L.top + i / 3 * (ph + L.gap), L.cell, ph);
        }

        private static Rect RealWayBox(RealLay L, int cat)
        {
            // rows is the card count divided by three, rounded up, so the way-out box sits under
            // the last row even when that row is partly filled.
            int rows = (RealCount(cat) + 3 - 1) / 3;
            float ph = RealPicH(L, cat) + L.nameH;
            return new Rect(L.gridX, L.top + rows * (ph + L.gap) + Mathf.Round(4f * L.k), 3f * L.cell + 2f * L.gap, L.wayH);
        }

        // The whole option outlined, its strength following b.
        private static void Blinking(ClosetLay L, int row, Color c, float b)
        {
            // The outline is at least 3 pixels thick, and the box grows by that amount so the line
            // falls outside the row.
            float t = Mathf.Max(3f, Mathf.Round(5f * L.k));
            // The alpha never falls below 0.08, so even at b = 0 the outline stays faintly
            // visible.
            SwingInk.Outline(SwingBox.Snap(Grown(RowBox(L, row), t)), t, new Color(c.r, c.g, c.b, Mathf.Lerp(0.08f, 1f, b)));
        }

        private void ColourRow(ClosetLay L, int row, string label, string value, int on, System.Func<int, Color> colour)
        {
            float k = L.k, pad = Mathf.Round(22f * k);
            Rect r = RowBox(L, row), rr = SwingBox.Snap(r);
            bool cur = _row == row;
            // The current row is filled with paper and uses black ink; the others get only a faint
            // one-pixel line along the bottom.
            if (cur) SwingInk.Fill(rr, SwingUI.Paper); else SwingInk.Fill(new Rect(rr.x, rr.yMax - 1f, rr.width, 1f), new Color(1, 1, 1, 0.16f));
            Color inkh = cur ? SwingUI.Black : SwingUI.White;
            float a = r.x + pad;
            // The row's label on the left, the value beside it, the swatches to the right.
            Rect sw0 = SwatchBox(L, r, 0), sw4 = SwatchBox(L, r, 4);
            float gap = Mathf.Round(15f * k), width = sw0.x - a - gap - Mathf.Round(20f * k);
            // The label is capped to the width left before the swatches, and Fit shrinks its size
            // to that width.
            float captW = Mathf.Min(SwingType.CapsWidth(label, 36f), width);
            SwingType.Caps(new Rect(a, r.y, captW + 2f, r.height), label, SwingType.Fit(label, 36f, width), inkh, TextAnchor.MiddleLeft);
            if (value.Length > 0)
            {
                float x2 = a + captW + Mathf.Round(14f * k), w2 = sw0.x - x2 - gap - Mathf.Round(20f * k);
                // The value is drawn only when more than 20k pixels are left for it.
                if (w2 > 20f * k) SwingType.Caps(new Rect(x2, r.y, w2, r.height), value, SwingType.Fit(value, 27f, w2),
                    cur ? new Color(0f, 0f, 0f, 0.7f) : SwingUI.Paper, TextAnchor.MiddleLeft);
            }
            for (int i = 0; i < 5; i++)
            {
                Rect sw = SwatchBox(L, r, i);
                SwingInk.Fill(sw, True(colour(i)));
                SwingInk.Outline(sw, 1f, new Color(inkh.r, inkh.g, inkh.b, 0.35f)); // A pale dye's own shape has to read on paper too
                // The worn swatch gets a heavier outline grown by 4k; an on value of -1 marks none
                // of the five.
                if (on == i) SwingInk.Outline(Grown(sw, Mathf.Round(4f * k)), Mathf.Max(2f, Mathf.Round(3f * k)), inkh);
            }
            if (cur)
            {
                // Arrows either side of the swatches on the current row.
                SwingBox.Arrow(new Vector2(sw0.x - Mathf.Round(12f * k) - gap, r.center.y), Vector2.left, gap, inkh, 1f);
                SwingBox.Arrow(new Vector2(sw4.xMax + Mathf.Round(12f * k) + gap, r.center.y), Vector2.right, gap, inkh, 1f);
            }
        }

        // A text line: its label on the left, an optional value on the right.
        private void TextRow(ClosetLay L, int row, string label, string value, Color tint, bool off)
        {
            float k = L.k, pad = Mathf.Round(22f * k);
            Rect r = RowBox(L, row), rr = SwingBox.Snap(r);
            bool cur = _row == row;
            if (cur) SwingInk.Fill(rr, SwingUI.Paper); else SwingInk.Fill(new Rect(rr.x, rr.yMax - 1f, rr.width, 1f), new Color(1, 1, 1, 0.16f));
            Color ink = cur ? SwingUI.Black : tint;
            // An off row is dimmed to alpha 0.6 when current and 0.5 otherwise.
            if (off) ink.a = cur ? 0.6f : 0.5f;
            SwingType.Caps(new Rect(r.x + pad, r.y, r.width - 2f * pad, r.height), label,
                SwingType.Fit(label, 36f, r.width - 2f * pad), ink, TextAnchor.MiddleLeft);
            if (value.Length > 0) SwingType.Caps(new Rect(r.x + pad, r.y, r.width - 2f * pad, r.height), value, 36f, cur ? SwingUI.Black : SwingUI.White, TextAnchor.MiddleRight);
        }

        private void DrawFirstCloset()
        {
            // The preview rectangle is set on every event, before the Repaint check, so it holds
            // even for non-drawing events.
            _previewRect = new Rect(FirstPanelW / _uiScale, 0f, (Screen.width - FirstPanelW) / _uiScale, Screen.height / _uiScale);
            if (Event.current.type != EventType.Repaint) return;
            SwingCharacterEditor.ClosetLay L = ClosetLayout();
            float k = L.k;
            SwingInk.Fill(new Rect(0, 0, L.pw, Screen.height), new Color(SwingUI.Black.r, SwingUI.Black.g, SwingUI.Black.b, 0.93f));
            SwingBox.Frame(1f);
            SwingType.Caps(L.title, "GET DRESSED", SwingType.Fit("GET DRESSED", L.titleSize, L.title.width), SwingUI.White, TextAnchor.MiddleLeft);
            ColourRow(L, 0, "SKIN TONE", "", SkinOn(),
                i => FirstSkins[i]);
            ColourRow(L, 1, "SHIRT", ShirtOn >= 0 ? SwingOutfits.ShirtNames[ShirtOn] : "",
                ShirtOn, i => Hex(SwingOutfits.ShirtHex[i]));
            ColourRow(L, 2, "PANTS", PantsOn >= 0 ? SwingOutfits.PantsNames[PantsOn] : "",
                PantsOn, i => Hex(SwingOutfits.PantsHex[i]));
            Rect lrect = new Rect(L.list.x, L.list.y + 3f * L.rowH, L.list.width, L.capH);
            SwingType.Caps(new Rect(lrect.x + Mathf.Round(22f * k), lrect.y + Mathf.Round(8f * k), lrect.width, lrect.height - Mathf.Round(8f * k)), "OUTFITS", 27f, SwingUI.Paper, TextAnchor.MiddleLeft);
            // The wanted outfit blinks until it is worn: fast for a moment after a nudge, then slowly.
            float wf = Time.unscaledTime - _nudgeAt;
            Color lit = OutfitLettering(44);
            for (int i = 0; i < FirstOutfits.Length; i++)
            {
                // Outfit rows follow the three swatch rows, starting at row 3, and the way-out row
                // is drawn at row 6.
                int row = 3 + i;
                int f = FirstOutfits[i];
                bool wantsU = f == 44 && SwingStoryGuide.WantsUniform && !Uniformed;
                TextRow(L, row, FirstOutfitNames[i], _draft.outfitPreset == f ? "WEARING" : "", wantsU ? lit : SwingUI.White, false);
                if (wantsU)
                {
                    // For 2.4 s after a nudge the strength swings on a sine at 16 radians per
                    // second around 0.5; after that it follows Blink.
                    float bb = wf < 2.4f ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 16f) : Blink;
                    Blinking(L, row, lit, bb);
                }
            }
            TextRow(L, 6, WayOutName, "", SwingUI.White, WayOutWaits);
            if (SentForUniform && Uniformed) Blinking(L, 6, lit, Blink);
            string say = !SwingStoryGuide.WantsUniform ? "" : Uniformed ? "Outfit on. Off to work." : wf < 2.4f ? "First, put on your delivery driver outfit." : "Put on your delivery driver outfit.";
            if (say.Length > 0) { float yy = L.list.yMax + Mathf.Round(14f * k), hh = SwingType.ReadHeight(say, 27f, L.list.width); SwingType.Read(new Rect(L.list.x, yy, L.list.width, hh), say, 27f, SwingUI.Paper, TextAnchor.UpperLeft, false, true); }
            // The pick prompt is hidden on the way-out row while it waits, on the three swatch
            // rows, and on the outfit already worn.
            SwingAsk p = _row == 6 ? (WayOutWaits ? default(SwingAsk) : SwingAsk.Accept(SentForUniform ? "Off to work" : "Done"))
                : (_row < 3 || _draft.outfitPreset == FirstOutfits[_row - 3]) ? default(SwingAsk) : SwingAsk.Accept("Wear");
            SwingAsk b = WayOutWaits || _row == 6 ? default(SwingAsk) : SwingAsk.Back(SentForUniform ? "Off to work" : "Done");
            SwingAsk rs = SwingAsk.Either(SwingBtn.RS, SwingBtn.RS, "Q", "E", "Turn around", SwingGesture.Press);
            float sz = Mathf.Round(64f * k), gap = Mathf.Round(12f * k);
            float cr = Screen.width - L.m, cy = Screen.height - Mathf.Round(L.m * 0.62f) - sz * 0.5f;
            // Prompt rectangles are cleared on each repaint, so a prompt that is hidden leaves no
            // stale rectangle behind.
            _askTurnR = _askBackR = _askPickR = default;
            // Prompts are laid out right to left from the right margin: back first, then turn,
            // then pick, each shifted left by its width plus the gap.
            if (!b.None) { float w = SwingGlyph.PromptSize(b).x; _askBackR = SwingGlyph.Prompt(new Vector2(Mathf.Round(cr - w * 0.5f), Mathf.Round(cy)), b, 1f); cr -= w + gap; }
            float tw = SwingGlyph.PromptSize(rs).x; _askTurnR = SwingGlyph.Prompt(new Vector2(Mathf.Round(cr - tw * 0.5f), Mathf.Round(cy)), rs, 1f); cr -= tw + gap;
            if (!p.None) { float w = SwingGlyph.PromptSize(p).x; _askPickR = SwingGlyph.Prompt(new Vector2(Mathf.Round(cr - w * 0.5f), Mathf.Round(cy)), p, 1f); }
        }
    }
}
