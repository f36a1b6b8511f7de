/*
 * Turns gamepad, pad-pointer and mouse input into camera moves, focus navigation, paint strokes
 * and edits to the character draft. The per-frame readers ReadPad, ReadPointerPaint and
 * ReadMouseOrbit set _padLast, orbit or zoom the studio, scroll the sidebar, and start, continue
 * or end strokes. Painting works on one texture, _paint, loaded for the entry named by _padKey.
 * Strokes write into _paintPixels and set _paintDirty, and FlushPaint encodes the texture back
 * into that draft entry. Draft edits call PushUndo first, which flushes pending paint and
 * snapshots _draft as JSON, so undo and redo swap whole drafts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingCharacterEditor : MonoBehaviour
    {
        /// <summary>
        /// Polls the current gamepad once per frame. Any input above its deadzone sets _padLast,
        /// and ReadMouseOrbit clears it again when the mouse moves far enough.
        /// </summary>
        private void ReadPad()
        {
            Gamepad pad = Gamepad.current;
            // With no gamepad nothing below runs, so _navX keeps its previous value until a pad
            // returns.
            if (pad == null)
            {
                return;
            }
            // The shoulders combine into +1 for right alone, -1 for left alone and 0 for both.
            // Scaling by unscaledDeltaTime keeps the rate independent of Time.timeScale.
            float lift = (pad.rightShoulder.isPressed ? 1f : 0f) - (pad.leftShoulder.isPressed ? 1f : 0f);
            if (Mathf.Abs(lift) > 0f && _studio)
            {
                _padLast = true;
                _studio.Raise(lift * Time.unscaledDeltaTime * PadLiftSpeed);
            }
            // An open pad stroke is finished before Close so its pixels reach the draft. The early
            // return stops any further input from being read this frame.
            if (pad.buttonEast.wasPressedThisFrame)
            {
                if (_padPainting)
                {
                    _padPainting = false;
                    FinishPaint();
                }
                Close(true);
                return;
            }
            // A squared magnitude of 0.04 is a 0.2 radius deadzone. The left stick only marks pad
            // use here.
            if (pad.leftStick.ReadValue().sqrMagnitude > 0.04f)
            {
                _padLast = true;
            }
            Vector2 stick = pad.rightStick.ReadValue();
            // A squared magnitude of 0.03 is a deadzone of about 0.17. The stick orbits the model
            // while the pad pointer is over the preview and scrolls the sidebar anywhere else.
            if (stick.sqrMagnitude > 0.03f)
            {
                _padLast = true;
                if (_previewRect.Contains(SwingPointer.Position))
                {
                    if (_studio)
                    {
                        // Vertical orbit is inverted and softened by -0.82 relative to horizontal.
                        _studio.Orbit(stick.x * Time.unscaledDeltaTime * PadOrbitSpeed,
                            stick.y * Time.unscaledDeltaTime * PadOrbitSpeed * -0.82f);
                    }
                }
                else
                {
                    // The limit is zero when the content fits, which pins the scroll at the top.
                    // For example, content 900 tall in a 600 view allows scroll from 0 to 300.
                    // Pushing the stick up, which is positive y, lowers the scroll value.
                    float maxScroll = Mathf.Max(0f, _sidebarContentH - _sidebarViewHeight);
                    _sidebarScroll.y = Mathf.Clamp(_sidebarScroll.y - stick.y * Time.unscaledDeltaTime * PadScrollSpeed,
                        0f, maxScroll);
                }
            }
            // The right trigger raises the zoom percent and the left lowers it. When both are held
            // they partly cancel. The result stays within the same 45 to 105 range used by the
            // wheel and Nudge.
            float rightZoom = pad.rightTrigger.ReadValue();
            float leftZoom = pad.leftTrigger.ReadValue();
            if (rightZoom > 0.08f || leftZoom > 0.08f)
            {
                _padLast = true;
                _studioZoomPercent = Mathf.Clamp(_studioZoomPercent + (rightZoom - leftZoom) * Time.unscaledDeltaTime * PadZoomSpeed, 45f, 105f);
            }
            Vector2 dpad = pad.dpad.ReadValue();
            // D-pad x becomes -1, 0 or 1 past a 0.55 threshold. Comparing with last frame's _navX
            // fires undo or redo once per press, not on every frame it is held.
            int navX = Mathf.Abs(dpad.x) > 0.55f ? (int)Mathf.Sign(dpad.x) : 0;
            if (navX != _navX && navX != 0)
            {
                _padLast = true;
                if (navX < 0)
                {
                    Undo();
                }
                else
                {
                    Redo();
                }
            }
            // This is stored every frame, including 0, so releasing the d-pad rearms the edge
            // detection.
            _navX = navX;
        }

        /// <summary>
        /// Runs strokes from the pad-driven virtual pointer and does nothing while the pad does not
        /// own it. A press starts a stroke either on the 2D paint pad or, in model paint mode, on a
        /// surface hit in the preview. Holding continues the stroke and releasing finishes it.
        /// </summary>
        private void ReadPointerPaint()
        {
            if (!SwingPointer.PadOwns)
            {
                return;
            }
            Vector2 local = SwingPointer.Position;
            if (SwingPointer.Pressed && !_padPainting)
            {
                // PadPaintRect is in screen space. ToPadContent converts the point back into
                // sidebar content space for PaintMouse.
                if (PadPaintRect().Contains(local))
                {
                    _focus = FocusPaint;
                    // PushUndo runs before the first dab, so the snapshot holds the draft as it
                    // was before this stroke.
                    PushUndo();
                    BeginStroke();
                    PaintMouse(ToPadContent(local));
                    _padPainting = true;
                }
                else if (_modelPaint && _previewRect.Contains(local))
                {
                    Vector2 uv = PreviewUv(local);
                    // When TryModelHit fails, no stroke starts and _padPainting stays false, so
                    // holding the button paints nothing.
                    if (TryModelHit(uv, out string hitKey, out Vector2 hitUv))
                    {
                        _focus = FocusModelPaint;
                        PushUndo();
                        BeginStroke();
                        // When the hit lands on a different entry, SwitchPadKey flushes the old
                        // texture and loads the new one, so PaintAt writes into the surface that
                        // was hit.
                        SwitchPadKey(hitKey);
                        PaintAt(hitUv);
                        _padPainting = true;
                    }
                }
            }
            else if (SwingPointer.Down && _padPainting)
            {
                // While held, the pointer may move between the pad and the preview. Outside both,
                // the stroke stays open but nothing is drawn.
                if (PadPaintRect().Contains(local))
                {
                    PaintMouse(ToPadContent(local));
                }
                else if (_previewRect.Contains(local))
                {
                    PaintModelAt(PreviewUv(local));
                }
            }
            // On release, FinishPaint encodes the working texture into the draft and refreshes the
            // preview.
            if (!SwingPointer.Down && _padPainting)
            {
                _padPainting = false;
                FinishPaint();
            }
        }

        /// <summary>
        /// _paintRect is kept in sidebar content coordinates, and subtracting the scroll gives its
        /// on-screen position. For example, y 400 with scroll 150 appears at 250.
        /// </summary>
        private Rect PadPaintRect()
        {
            return new Rect(_paintRect.x, _paintRect.y - _sidebarScroll.y, _paintRect.width, _paintRect.height);
        }

        /// <summary>
        /// This is the inverse of PadPaintRect's shift. Screen y 250 with scroll 150 maps back to
        /// content y 400.
        /// </summary>
        private Vector2 ToPadContent(Vector2 screen)
        {
            return new Vector2(screen.x, screen.y + _sidebarScroll.y);
        }

        /// <summary>
        /// Input.mousePosition is in pixels with a bottom-left origin. Flipping y against
        /// Screen.height and dividing by _uiScale gives top-left UI units.
        /// </summary>
        private void ReadMouseOrbit()
        {
            Vector2 touch = new Vector2(Input.mousePosition.x / _uiScale, (Screen.height - Input.mousePosition.y) / _uiScale);
            // Holding the right mouse button over the preview orbits, with vertical mouse motion
            // inverted.
            if (_previewRect.Contains(touch) && Input.GetMouseButton(1) && _studio)
            {
                _studio.Orbit(Input.GetAxisRaw("Mouse X") * 0.34f, Input.GetAxisRaw("Mouse Y") * -0.28f);
            }
            if (_previewRect.Contains(touch))
            {
                // The wheel zooms over the preview without any button held, at 2 percent per wheel
                // unit.
                _studioZoomPercent = Mathf.Clamp(_studioZoomPercent + Input.mouseScrollDelta.y * 2f, 45f, 105f);
            }
            // A move of more than 3 pixels (9 squared) hands control back to the mouse. Smaller
            // jitter leaves _padLast as it was.
            if ((Input.mousePosition - _lastMouse).sqrMagnitude > 9f)
            {
                _padLast = false;
            }
            _lastMouse = Input.mousePosition;
        }

        /// <summary>
        /// Steps focus one slot in the direction of delta's sign and skips slots whose recorded
        /// rect has zero width. Slot 0 and FocusMax always end the search, so focus stops at the
        /// ends instead of wrapping.
        /// </summary>
        private void MoveFocus(int delta)
        {
            // An open _painting stroke is finished first, so its paint is committed before the
            // focused control changes.
            if (_painting)
            {
                _painting = false;
                FinishPaint();
            }
            int next = _focus;
            // The search takes at most FocusMax+1 steps. For example, from slot 3 with delta 1 and
            // slots 4 and 5 at zero width, it passes both and stops on 6 if 6 has width.
            for (int i = 0; i <= FocusMax; i++)
            {
                next = Mathf.Clamp(next + (delta < 0 ? -1 : 1), 0, FocusMax);
                if (_focusRects[next].width > 0f || next == 0 || next == FocusMax)
                {
                    break;
                }
            }
            _focus = next;
            EnsureFocusVisible();
        }

        /// <summary>
        /// Called during layout. Stores each slot's rect, its content-space center for scrolling,
        /// and whether it sits in the scrolled sidebar. Indexes outside the arrays are ignored.
        /// </summary>
        private void RecordFocus(int focus, Rect rect)
        {
            if (focus < 0 || focus >= _focusContentY.Length)
            {
                return;
            }
            _focusContentY[focus] = rect.center.y;
            _focusRects[focus] = rect;
            // This flag tells FocusScreenRect and FocusAt whether the stored rect must be shifted
            // by the sidebar scroll.
            _focusScrolled[focus] = _recordingSidebar;
        }

        private Rect FocusScreenRect(int focus)
        {
            Rect rect = _focusRects[focus];
            // Only sidebar rects move with the scroll. Rects recorded elsewhere are returned
            // unchanged.
            if (_focusScrolled[focus])
            {
                rect.y -= _sidebarScroll.y;
            }
            return rect;
        }

        /// <summary>
        /// A point with x below SideW can only match sidebar slots, and any other point can only
        /// match unscrolled slots. This keeps a scrolled-away sidebar rect from catching a click
        /// elsewhere. Returns the lowest matching slot, or -1 when none matches.
        /// </summary>
        private int FocusAt(Vector2 point)
        {
            bool inSidebar = point.x < SideW;
            for (int i = 0; i <= FocusMax; i++)
            {
                if (_focusRects[i].width <= 0f || _focusScrolled[i] != inSidebar)
                {
                    continue;
                }
                if (FocusScreenRect(i).Contains(point))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Scrolls the sidebar just enough to keep the focused control's center at least 82 units
        /// inside the view. For example, with view 600, scroll 0 and center 700, the check is 700
        /// &gt; 518, so scroll becomes 700 - 600 + 82 = 182.
        /// </summary>
        private void EnsureFocusVisible()
        {
            if (_focus < 0 || _focus >= _focusContentY.Length || _sidebarViewHeight <= 0f)
            {
                return;
            }
            float center = _focusContentY[_focus];
            // A center of 0 or less is treated as unrecorded, and the apply and cancel slots never
            // scroll the sidebar.
            if (center <= 0f || _focus == FocusApply || _focus == FocusCancel)
            {
                return;
            }
            const float margin = 82f;
            if (center < _sidebarScroll.y + margin)
            {
                _sidebarScroll.y = Mathf.Max(0f, center - margin);
            }
            else if (center > _sidebarScroll.y + _sidebarViewHeight - margin)
            {
                _sidebarScroll.y = center - _sidebarViewHeight + margin;
            }
        }

        /// <summary>
        /// Adjusts the focused control left or right. The first RegionNames.Length slots are region
        /// buttons and cycle the region. For example, with 5 regions, region 0 and delta -1 gives
        /// (0 - 1 + 5) % 5 = 4.
        /// </summary>
        private void Nudge(int delta)
        {
            if (_focus < RegionNames.Length)
            {
                SelectRegion((_region + delta + RegionNames.Length) % RegionNames.Length);
                return;
            }
            switch (_focus)
            {
                case FocusBodyColor:
                    _colorSlot = 0;
                    // _colorSlot is switched as well, so later picker changes edit the body color.
                    _bodyPalette = Wrap(_bodyPalette + delta, SkinPalette.Length);
                    SetBodyColor(SkinPalette[_bodyPalette]);
                    break;
                case FocusBrushColor:
                    _colorSlot = 1;
                    _brushPalette = Wrap(_brushPalette + delta, Palette.Length);
                    _brushColor = Palette[_brushPalette];
                    // The picker HSV follows the new brush color, so later hue, saturation or
                    // value nudges start from it.
                    Color.RGBToHSV(_brushColor, out _hue, out _saturation, out _value);
                    break;
                case FocusHue:
                    // Hue wraps in steps of 0.025, or 40 steps per turn. Saturation and value
                    // clamp to 0..1 in steps of 0.04.
                    ApplyPicker(Mathf.Repeat(_hue + delta * 0.025f, 1f), _saturation, _value);
                    break;
                case FocusSat:
                    ApplyPicker(_hue, Mathf.Clamp01(_saturation + delta * 0.04f), _value);
                    break;
                case FocusValue:
                    ApplyPicker(_hue, _saturation, Mathf.Clamp01(_value + delta * 0.04f));
                    break;
                case FocusBrush:
                    // The brush size changes by 2 per step within 2 to 72.
                    _brush = Mathf.Clamp(_brush + delta * 2, 2, 72);
                    break;
                case FocusErase:
                    // Erase is set by direction rather than toggled: right turns it on and left
                    // turns it off.
                    _erase = delta > 0;
                    break;
                case FocusZoom:
                    _studioZoomPercent = Mathf.Clamp(_studioZoomPercent + delta, 45f, 105f);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Performs the confirm action for the focused control. A region slot selects that region
        /// directly.
        /// </summary>
        private void ActivateFocus()
        {
            if (_focus < RegionNames.Length)
            {
                SelectRegion(_focus);
                return;
            }
            switch (_focus)
            {
                case FocusBodyColor:
                    _colorSlot = 0;
                    SyncPickerFromSlot();
                    break;
                case FocusBrushColor:
                    _colorSlot = 1;
                    SyncPickerFromSlot();
                    break;
                case FocusErase:
                    _erase = !_erase;
                    break;
                case FocusLockPart:
                    _lockPart = !_lockPart;
                    break;
                case FocusFill:
                    // Fill forces erase off and floods every current target with the brush color.
                    _erase = false;
                    _fill = true;
                    FillZone();
                    break;
                case FocusClear:
                    ClearPaint();
                    break;
                case FocusReset:
                    ResetCharacter();
                    break;
                case FocusBake:
                    BakeAtlas();
                    break;
                case FocusWear:
                    SaveSkinSlot();
                    break;
                case FocusRevert:
                    LoadSkinSlot();
                    break;
                case FocusApply:
                    Close(true);
                    break;
                case FocusCancel:
                    Close(true);
                    break;
                // Five consecutive slots map to views 0 to 4 by their offset from FocusViewFirst.
                case FocusViewFirst:
                case FocusViewFirst + 1:
                case FocusViewFirst + 2:
                case FocusViewFirst + 3:
                case FocusViewFirst + 4:
                    SetView(_focus - FocusViewFirst);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// This is a modulo that never returns a negative value. C# % keeps the dividend's sign, so
        /// Wrap(-1, 4) takes -1 and adds 4 to give 3. A count of 0 throws DivideByZeroException.
        /// </summary>
        private static int Wrap(int value, int count)
        {
            value %= count;
            return value < 0 ? value + count : value;
        }

        /// <summary>
        /// The studio and the input owner are both told about the mode, so camera and gameplay
        /// input follow the change.
        /// </summary>
        private void SetModelPaint(bool value)
        {
            _modelPaint = value;
            if (_studio)
            {
                _studio.SetPaintMode(value);
            }
            SyncInputOwnership();
        }

        /// <summary>
        /// Finds SwingInput on first use, caches it, then passes it the editor's active state and
        /// the model paint flag. The cursor is left visible and unlocked.
        /// </summary>
        private void SyncInputOwnership()
        {
            if (!_input)
            {
                _input = FindFirstObjectByType<SwingInput>();
            }
            if (_input)
            {
                _input.SetCharacterStudioInput(Active, Active, _modelPaint);
            }
            Cursor.visible = true;
            if (Cursor.visible)
            {
                Cursor.lockState = CursorLockMode.None;
            }
        }

        /// <summary>
        /// Paint is flushed first because LoadPaint destroys the working texture. _padKey is
        /// dropped when CanModelPaint rejects it, so LoadPaint picks the new region's first target.
        /// </summary>
        private void SelectRegion(int value)
        {
            FlushPaint();
            _region = Mathf.Clamp(value, 0, RegionNames.Length - 1);
            _focus = _region;
            if (!CanModelPaint(_padKey))
            {
                _padKey = null;
            }
            LoadPaint();
        }

        /// <summary>
        /// Side 0 means both sides, 1 left and 2 right, as read by SideOk. The key is always
        /// cleared, so LoadPaint picks the first target for the new side.
        /// </summary>
        private void SelectSide(int value)
        {
            FlushPaint();
            _side = Mathf.Clamp(value, 0, 2);
            _padKey = null;
            LoadPaint();
        }

        /// <summary>
        /// Collects the draft entries for the current region and side. Region 0 takes every entry
        /// that passes the side filter. Other regions match by GroupOf, and if that finds nothing,
        /// by keys equal to the region token or starting with the token and an underscore. The list
        /// holds the draft's own entry objects, so writes through it change _draft.
        /// </summary>
        private List<SwingCharacterSkinEntry> Targets()
        {
            string family = RegionTokens[Mathf.Clamp(_region, 0, RegionTokens.Length - 1)];
            List<SwingCharacterSkinEntry> list = new List<SwingCharacterSkinEntry>();
            if (_region == 0)
            {
                for (int i = 0; i < _draft.parts.Count; i++)
                {
                    if (SideOk(_draft.parts[i].key))
                    {
                        list.Add(_draft.parts[i]);
                    }
                }
                return list;
            }
            for (int i = 0; i < _draft.parts.Count; i++)
            {
                SwingCharacterSkinEntry entry = _draft.parts[i];
                string group = GroupOf(entry.key);
                // arms는 hand 부위도 포괄한다.
                bool match = group == family || (family == "arms" && group == "hands");
                if (match && SideOk(entry.key))
                {
                    list.Add(entry);
                }
            }
            if (list.Count > 0)
            {
                return list;
            }
            for (int i = 0; i < _draft.parts.Count; i++)
            {
                SwingCharacterSkinEntry entry = _draft.parts[i];
                if ((entry.key == family || entry.key.StartsWith(family + "_", StringComparison.Ordinal)) && SideOk(entry.key))
                {
                    list.Add(entry);
                }
            }
            return list;
        }

        private bool SideOk(string key)
        {
            if (_side == 0)
            {
                return true;
            }
            // Center keys pass either side filter. With _side 1, a key ending "_l" passes, one
            // ending "_r" fails, and one with neither passes.
            char side = SideOf(key);
            return side == 'c' || side == (_side == 1 ? 'l' : 'r');
        }

        /// <summary>
        /// Reads the side from "_l" or "_r" as a suffix or a middle segment, checking left first. A
        /// key such as "leg_l_upper" gives 'l'. Anything else counts as center.
        /// </summary>
        private static char SideOf(string key)
        {
            if (key.EndsWith("_l", StringComparison.Ordinal) || key.Contains("_l_"))
            {
                return 'l';
            }
            if (key.EndsWith("_r", StringComparison.Ordinal) || key.Contains("_r_"))
            {
                return 'r';
            }
            return 'c';
        }

        /// <summary>
        /// Takes the prefix before the first underscore, or the whole key when there is no
        /// underscore, and maps it through GroupByFamily. Unknown prefixes and null or empty keys
        /// give an empty group.
        /// </summary>
        private static string GroupOf(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            int index = key.IndexOf('_');
            string family = index < 0 ? key : key.Substring(0, index);
            return GroupByFamily.TryGetValue(family, out string group) ? group : "";
        }

        /// <summary>
        /// The flush skips the preview refresh but still writes pending strokes into _draft, so the
        /// snapshot includes them. Past HistoryLimit the oldest snapshot is dropped, and any new
        /// edit clears the redo history.
        /// </summary>
        private void PushUndo()
        {
            FlushPaint(false);
            _undo.Add(JsonUtility.ToJson(_draft));
            if (_undo.Count > HistoryLimit)
            {
                _undo.RemoveAt(0);
            }
            _redo.Clear();
        }

        /// <summary>
        /// The current draft is pushed to redo before the newest undo snapshot is restored. Redo
        /// below mirrors this in the other direction.
        /// </summary>
        private void Undo()
        {
            if (_undo.Count == 0)
            {
                return;
            }
            FlushPaint(false);
            _redo.Add(JsonUtility.ToJson(_draft));
            string json = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            RestoreDraft(json);
        }

        private void Redo()
        {
            if (_redo.Count == 0)
            {
                return;
            }
            FlushPaint(false);
            _undo.Add(JsonUtility.ToJson(_draft));
            string json = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            RestoreDraft(json);
        }

        /// <summary>
        /// _draft becomes a new object built from JSON, so entry lists taken from Targets earlier
        /// refer to the old draft. The first entry that differs between the two drafts becomes the
        /// paint key, so the editor shows what changed.
        /// </summary>
        private void RestoreDraft(string json)
        {
            SwingCharacterSkinData restored = _draft;
            _draft = JsonUtility.FromJson<SwingCharacterSkinData>(json);
            // 되돌린 변경이 가리킨 부위로 편집 커서를 데려간다.
            string changed = FirstChangedKey(restored, _draft);
            if (!string.IsNullOrEmpty(changed))
            {
                _padKey = changed;
            }
            LoadPaint();
            RefreshPreview();
        }

        /// <summary>
        /// Walks after's entries in order and compares each with the first entry in before that has
        /// the same key. Returns the first key whose color or paint string differs. Keys present in
        /// only one draft are never reported, and a null draft gives null.
        /// </summary>
        private static string FirstChangedKey(SwingCharacterSkinData before, SwingCharacterSkinData after)
        {
            if (before == null || after == null)
            {
                return null;
            }
            for (int i = 0; i < after.parts.Count; i++)
            {
                SwingCharacterSkinEntry entry = after.parts[i];
                for (int j = 0; j < before.parts.Count; j++)
                {
                    SwingCharacterSkinEntry other = before.parts[j];
                    if (other.key != entry.key)
                    {
                        continue;
                    }
                    if (other.color != entry.color || other.paintPng != entry.paintPng)
                    {
                        return entry.key;
                    }
                    break;
                }
            }
            return null;
        }

        /// <summary>
        /// Overwrites every pixel of each target's paint and re-encodes it. PushUndo has already
        /// flushed pending strokes, and LoadPaint afterward reloads the working texture from the
        /// filled data.
        /// </summary>
        private void FillZone()
        {
            PushUndo();
            Color32 color = _brushColor;
            List<SwingCharacterSkinEntry> targets = Targets();
            for (int i = 0; i < targets.Count; i++)
            {
                Texture2D tex = SwingCharacterSkin.DecodePaint(targets[i].paintPng);
                // Targets whose paint does not decode to a texture are skipped.
                if (!tex)
                {
                    continue;
                }
                Color32[] pixels = tex.GetPixels32();
                for (int p = 0; p < pixels.Length; p++)
                {
                    // Alpha is forced to 255, so the fill fully covers the base color when
                    // composited.
                    pixels[p] = new Color32(color.r, color.g, color.b, 255);
                }
                tex.SetPixels32(pixels);
                tex.Apply();
                targets[i].paintPng = SwingCharacterSkin.EncodePaint(tex);
                // The decoded texture is only needed for encoding and is destroyed right after.
                Destroy(tex);
            }
            LoadPaint();
            RefreshPreview();
        }

        /// <summary>
        /// Stores the color as #RRGGBB with alpha dropped, records an undo step, and moves the
        /// picker HSV to the new color.
        /// </summary>
        private void SetBodyColor(Color color)
        {
            PushUndo();
            _draft.skinColor = "#" + ColorUtility.ToHtmlStringRGB(color);
            Color.RGBToHSV(color, out _hue, out _saturation, out _value);
            RefreshPreview();
        }

        private void SetHSV(float h, float s, float v)
        {
            ApplyPicker(h, s, v);
        }

        // 색 슬롯: 몸(0)은 _draft.skinColor, 브러시(1)는 _brushColor에 들어간다.
        private void ApplyPicker(float h, float s, float v)
        {
            // Body slot changes go through SetBodyColor and add an undo step each time. Brush
            // changes only update _brushColor and add none.
            _hue = h;
            _saturation = s;
            _value = v;
            Color color = Color.HSVToRGB(h, s, v);
            if (_colorSlot == 0)
            {
                SetBodyColor(color);
            }
            else
            {
                _brushColor = color;
            }
        }

        /// <summary>
        /// Reloads the picker HSV from whichever slot is active, so the sliders show that color.
        /// </summary>
        private void SyncPickerFromSlot()
        {
            Color.RGBToHSV(_colorSlot == 0 ? BodySlotColor() : _brushColor, out _hue, out _saturation, out _value);
        }

        private Color BodySlotColor()
        {
            // The inner Parse of a fixed hex color with Red supplies the second argument used for
            // the body slot.
            return SwingCharacterSkin.Parse(_draft.skinColor, SwingCharacterSkin.Parse("#B97854", Red));
        }

        private void SetHeadgear(int value)
        {
            PushUndo();
            _draft.headgear = value;
            RefreshPreview();
        }

        /// <summary>
        /// Wrap makes stepping past either end cycle. For example, with 4 presets, -1 becomes 3.
        /// Face and outfit work the same way.
        /// </summary>
        private void SetEyes(int value)
        {
            PushUndo();
            _draft.eyePreset = Wrap(value, EyePresets.Length);
            RefreshPreview();
        }

        private void SetFace(int value)
        {
            PushUndo();
            _draft.facePreset = Wrap(value, FacePresets.Length);
            RefreshPreview();
        }

        /// <summary>
        /// A new outfit clears the clothing color override.
        /// </summary>
        private void SetOutfit(int value)
        {
            PushUndo();
            _draft.outfitPreset = Wrap(value, OutfitPresets.Length);
            _draft.clothingColor = "";
            RefreshPreview();
        }

        /// <summary>
        /// Eye and accessory color changes also restart the appearance thumbnails.
        /// </summary>
        private void SetEyeColor(Color color)
        {
            PushUndo();
            _draft.eyeColor = "#" + ColorUtility.ToHtmlStringRGB(color);
            RefreshPreview();
            RestartAppearanceThumbnails();
        }

        private void SetClothingColor(Color color)
        {
            PushUndo();
            _draft.clothingColor = "#" + ColorUtility.ToHtmlStringRGB(color);
            RefreshPreview();
        }

        /// <summary>
        /// An empty clothing color is the same value SetOutfit writes when it clears the override.
        /// </summary>
        private void SetClothingOriginal()
        {
            PushUndo();
            _draft.clothingColor = "";
            RefreshPreview();
        }

        private void SetAccessoryColor(Color color)
        {
            PushUndo();
            _draft.accessoryColor = "#" + ColorUtility.ToHtmlStringRGB(color);
            RefreshPreview();
            RestartAppearanceThumbnails();
        }

        /// <summary>
        /// Rebuilds the working texture. It keeps _padKey if a draft entry still has that key,
        /// otherwise uses the first target, otherwise none. Strokes not yet flushed are discarded,
        /// so callers flush first. A false updateBodyColor leaves the picker HSV unchanged.
        /// </summary>
        private void LoadPaint(bool updateBodyColor = true)
        {
            if (_paint)
            {
                Destroy(_paint);
            }
            List<SwingCharacterSkinEntry> targets = Targets();
            SwingCharacterSkinEntry entry = null;
            if (!string.IsNullOrEmpty(_padKey))
            {
                for (int i = 0; i < _draft.parts.Count; i++)
                {
                    if (_draft.parts[i].key == _padKey)
                    {
                        entry = _draft.parts[i];
                        break;
                    }
                }
            }
            if (entry == null && targets.Count > 0)
            {
                entry = targets[0];
            }
            _padKey = entry != null ? entry.key : null;
            // With no entry, DecodePaint is given an empty string.
            _paint = SwingCharacterSkin.DecodePaint(entry != null ? entry.paintPng : "");
            _paintPixels = _paint.GetPixels32();
            // The compose buffer is reused across loads and reallocated only when the pixel count
            // changes.
            if (_composedPixels == null || _composedPixels.Length != _paintPixels.Length)
            {
                _composedPixels = new Color32[_paintPixels.Length];
            }
            _paintDirty = false;
            if (entry != null && updateBodyColor)
            {
                Color.RGBToHSV(_colorSlot == 0 ? BodySlotColor() : _brushColor, out _hue, out _saturation, out _value);
            }
        }

        /// <summary>
        /// Does nothing for an empty key or the current one, so repeated hits on one surface do not
        /// reload its texture on every frame.
        /// </summary>
        private void SwitchPadKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key == _padKey)
            {
                return;
            }
            FlushPaint(false);
            _padKey = key;
            _lastPickedKey = key;
            LoadPaint(false);
        }

        /// <summary>
        /// Clearing _lastPaintKey makes the next PaintAt begin with a single dab instead of joining
        /// the previous stroke's end point.
        /// </summary>
        private void BeginStroke()
        {
            _lastPaintKey = null;
        }

        /// <summary>
        /// Paints one step of a stroke at a UV point. It joins the last point with a segment when
        /// the key is the same and both axes moved at most 0.35. Larger jumps, such as (0.1, 0.5)
        /// to (0.9, 0.5), draw a lone dab.
        /// </summary>
        private void PaintAt(Vector2 uv)
        {
            if (!_paint || string.IsNullOrEmpty(_padKey))
            {
                return;
            }
            // The clamp keeps UV below 1, so pixel coordinates never exceed width-1 or height-1.
            uv.x = Mathf.Clamp(uv.x, 0f, 0.999999f);
            uv.y = Mathf.Clamp(uv.y, 0f, 0.999999f);
            bool sameStroke = _lastPaintKey == _padKey && Mathf.Abs(_lastPaintUv.x - uv.x) <= 0.35f &&
                Mathf.Abs(_lastPaintUv.y - uv.y) <= 0.35f;
            Vector2 prev = sameStroke ? _lastPaintUv : uv;
            StrokeSegment(prev, uv);
            // Uploads without rebuilding mipmaps and keeps the texture readable for later strokes
            // and encoding.
            _paint.Apply(false, false);
            _paintDirty = true;
            SwingCharacterSkin.ApplyLayerPreview(_previewRig, _draft, _padKey, _paint, _paintPixels, _composedPixels);
            _lastPaintUv = uv;
            _lastPaintKey = _padKey;
        }

        /// <summary>
        /// Blends a capsule of the computed radius around segment A-B into _paintPixels. Brush size
        /// is scaled to texture width against 320, halved, then multiplied by reference extent over
        /// the surface's measured extent. For example, _brush 20 at width 256 gives 8, and 16 on a
        /// surface half the reference extent.
        /// </summary>
        private void StrokeSegment(Vector2 uvA, Vector2 uvB)
        {
            int width = _paint.width;
            int height = _paint.height;
            float brush = _brush * width / 320f * 0.5f;
            float extent = _surfaceExtent.TryGetValue(_padKey, out float measured) ? measured : _referenceExtent;
            float radius = Mathf.Clamp(brush * (_referenceExtent / Mathf.Max(0.01f, extent)), 0.75f, width * 0.5f);
            Vector2 pA = new Vector2(uvA.x * (width - 1), uvA.y * (height - 1));
            Vector2 pB = new Vector2(uvB.x * (width - 1), uvB.y * (height - 1));
            // On surfaces that wrap horizontally, x is not clamped here and is wrapped below, so
            // strokes continue across the seam.
            bool wrapX = SwingCharacterSkin.WrapsHorizontally(_padKey);
            // Erase blends toward transparent black, and paint blends toward the brush RGB at full
            // alpha.
            Color32 paintColor = _erase
                ? new Color32(0, 0, 0, 0)
                : (Color32)new Color(_brushColor.r, _brushColor.g, _brushColor.b, 1f);
            // The bounding box is padded by radius plus one pixel so the soft edge is covered.
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(pA.y, pB.y) - radius - 1f));
            int maxY = Mathf.Min(height - 1, Mathf.CeilToInt(Mathf.Max(pA.y, pB.y) + radius + 1f));
            int minX = Mathf.FloorToInt(Mathf.Min(pA.x, pB.x) - radius - 1f);
            int maxX = Mathf.CeilToInt(Mathf.Max(pA.x, pB.x) + radius + 1f);
            if (!wrapX)
            {
                minX = Mathf.Max(0, minX);
                maxX = Mathf.Min(width - 1, maxX);
            }
            Color32[] pixels = _paintPixels;
            // The cached array is re-read when its size no longer matches the texture.
            if (pixels == null || pixels.Length != width * height)
            {
                pixels = _paintPixels = _paint.GetPixels32();
            }
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Falloff is 1 up to radius - 0.5 and falls to 0 at the radius. For example,
                    // with radius 8, a distance of 7.75 gives 0.5.
                    float falloff = Mathf.Clamp01((radius - DistanceToSegment(x, y, pA, pB)) * 2f);
                    if (falloff <= 0f)
                    {
                        continue;
                    }
                    // This is a double modulo so negative x wraps. With width 256, x = -3 maps to
                    // 253.
                    int sx = wrapX ? ((x % width) + width) % width : x;
                    if (sx < 0 || sx >= width)
                    {
                        continue;
                    }
                    int index = y * width + sx;
                    // Lerping toward the color lets overlapping dabs build up along soft edges.
                    pixels[index] = Color32.Lerp(pixels[index], paintColor, falloff);
                }
            }
            _paint.SetPixels32(pixels);
        }

        /// <summary>
        /// Projects the point onto segment a-b with t clamped to 0..1 and returns the distance to
        /// that point. A near-zero-length segment gives the distance to a. For example, the point
        /// (5, 3) against (0, 0)-(10, 0) gives 3.
        /// </summary>
        private static float DistanceToSegment(float px, float py, Vector2 a, Vector2 b)
        {
            float dx = b.x - a.x;
            float dy = b.y - a.y;
            float len = dx * dx + dy * dy;
            float t = len <= 0.000001f ? 0f : Mathf.Clamp01(((px - a.x) * dx + (py - a.y) * dy) / len);
            float ex = a.x + t * dx - px;
            float ey = a.y + t * dy - py;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Ends a stroke by breaking the stroke chain, writing the paint into the draft and
        /// refreshing the preview.
        /// </summary>
        private void FinishPaint()
        {
            _lastPaintKey = null;
            FlushPaint();
            RefreshPreview();
        }

        /// <summary>
        /// Encodes the working texture into the draft entry for _padKey, but only if strokes
        /// changed it since the last load or flush. A false apply skips the preview refresh;
        /// PushUndo, Undo, Redo and SwitchPadKey flush this way.
        /// </summary>
        private void FlushPaint(bool apply = true)
        {
            if (!_paintDirty || !_paint)
            {
                return;
            }
            string encoded = SwingCharacterSkin.EncodePaint(_paint);
            if (!string.IsNullOrEmpty(_padKey))
            {
                SwingCharacterSkin.Entry(_draft, _padKey).paintPng = encoded;
            }
            _paintDirty = false;
            if (apply)
            {
                RefreshPreview();
            }
        }

        /// <summary>
        /// Empties every target's paint. LoadPaint then replaces the working texture, so its old
        /// pixels cannot be flushed back.
        /// </summary>
        private void ClearPaint()
        {
            PushUndo();
            List<SwingCharacterSkinEntry> targets = Targets();
            for (int i = 0; i < targets.Count; i++)
            {
                targets[i].paintPng = "";
            }
            LoadPaint();
            RefreshPreview();
        }

        /// <summary>
        /// Replaces the whole draft and clears the key, so LoadPaint starts from the first target.
        /// </summary>
        private void ResetCharacter()
        {
            PushUndo();
            _draft = SwingCharacterSkin.His(SwingCharacterSkin.Default());
            _padKey = null;
            LoadPaint();
            RefreshPreview();
        }

        /// <summary>
        /// Sets every target's color to the current body color and clears its paint, as one undo
        /// step.
        /// </summary>
        private void ResetPart()
        {
            PushUndo();
            string hex = "#" + ColorUtility.ToHtmlStringRGB(BodySlotColor());
            List<SwingCharacterSkinEntry> targets = Targets();
            for (int i = 0; i < targets.Count; i++)
            {
                targets[i].color = hex;
                targets[i].paintPng = "";
            }
            LoadPaint();
            RefreshPreview();
        }

        /// <summary>
        /// Flushes first so the saved and worn data include the open stroke, then applies the skin
        /// to player rigs.
        /// </summary>
        private void SaveSkinSlot()
        {
            FlushPaint(true);
            SwingCharacterSkin.Save(_draft);
            ApplyToPlayer(_draft);
        }
        /// <summary>
        /// Loading replaces the draft but stays undoable through PushUndo.
        /// </summary>
        private void LoadSkinSlot()
        {
            PushUndo();
            _draft = SwingCharacterSkin.Load().Clone();
            LoadPaint();
            RefreshPreview();
        }

        /// <summary>
        /// Writes a PNG sheet of every draft entry as 256-pixel tiles in five columns. Each tile
        /// shows the entry color with its paint blended in, a darkened band at its top edge and its
        /// key as a label. With no entries nothing is written.
        /// </summary>
        private void BakeAtlas()
        {
            FlushPaint(true);
            const int tile = 256;
            int surfaces = _draft.parts.Count;
            if (surfaces == 0)
            {
                return;
            }
            int columns = 5;
            // For example, 12 entries give ceil(12 / 5) = 3 rows, for a 1280x768 atlas.
            int rows = Mathf.CeilToInt(surfaces / (float)columns);
            int atlasW = columns * tile;
            int atlasH = rows * tile;
            Color32[] atlas = new Color32[atlasW * atlasH];
            for (int surface = 0; surface < surfaces; surface++)
            {
                SwingCharacterSkinEntry entry = _draft.parts[surface];
                int cellX = (surface % columns) * tile;
                // Pixel row 0 is the bottom of the texture, so tile rows are placed from the top.
                // With 3 rows, surface 0 gets cellY 512.
                int cellY = atlasH - (surface / columns) * tile - tile;
                Color skin = SwingCharacterSkin.Parse(entry.color, Red);
                Texture2D encodedPaint = SwingCharacterSkin.DecodePaint(entry.paintPng);
                Color32[] paintPixels = encodedPaint.GetPixels32();
                for (int py = 0; py < tile; py++)
                {
                    int row = (cellY + py) * atlasW + cellX;
                    for (int px = 0; px < tile; px++)
                    {
                        Color pixel = skin;
                        Color32 paint = paintPixels[py * tile + px];
                        if (paint.a != 0)
                        {
                            // The paint alpha mixes the paint RGB over the entry color. The atlas
                            // pixels themselves stay opaque.
                            float alpha = paint.a / 255f;
                            pixel = Color.Lerp(pixel, new Color(paint.r / 255f, paint.g / 255f, paint.b / 255f), alpha);
                        }
                        atlas[row + px] = pixel;
                    }
                }
                Destroy(encodedPaint);
                // Darkens rows counting down from the tile's top row, moving each 70 percent
                // toward black.
                for (int clip = 0; clip < FocusClear; clip++)
                {
                    int clipY = cellY + tile - 1 - clip;
                    if (clipY >= 0 && clipY < atlasH)
                    {
                        int clipRow = clipY * atlasW + cellX;
                        for (int px = 0; px < tile; px++)
                        {
                            atlas[clipRow + px] = Color32.Lerp(
                                atlas[clipRow + px], new Color32(0, 0, 0, 255), 0.7f);
                        }
                    }
                }
                // The label shows the key upper-cased with underscores as spaces. It starts 6
                // pixels from the left, 4 below the top row, at scale 2.
                DrawAtlasLabel(atlas, atlasW, atlasH, entry.key.Replace('_', ' ').ToUpperInvariant(),
                    cellX + 6, cellY + tile - 1 - 4, 2);
            }
            Texture2D bake = new Texture2D(atlasW, atlasH, TextureFormat.RGBA32, false);
            bake.SetPixels32(atlas);
            bake.Apply();
            byte[] png = bake.EncodeToPNG();
            Destroy(bake);
            // The file goes under persistentDataPath. A write failure is logged as a warning and
            // not thrown.
            string path = Path.Combine(Application.persistentDataPath, "swing_character_texture_atlas.png");
            try
            {
                File.WriteAllBytes(path, png);
                Debug.Log("[SWING] character editor · baked " + surfaces + " surfaces, " + atlasW + "x" + atlasH + " -> " + path);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[SWING] character editor · bake failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws text in a 5x7 bitmap font into a bottom-up pixel array, going downward from
        /// yDownTop. Each glyph row character's index in Base32 is a 5-bit mask, with bit 4 as the
        /// leftmost column. Characters missing from GlyphOrder advance as blanks, each cell is
        /// 6*scale wide, and pixels outside the array are skipped.
        /// </summary>
        private static void DrawAtlasLabel(Color32[] px, int w, int h, string text, int x, int yDownTop, int scale)
        {
            Color32 ink = new Color32(255, 255, 255, 255);
            int cursor = x;
            for (int g = 0; g < text.Length; g++)
            {
                int glyph = GlyphOrder.IndexOf(text[g]);
                if (glyph < 0)
                {
                    cursor += 6 * scale;
                    continue;
                }
                for (int row = 0; row < 7; row++)
                {
                    int bits = Base32.IndexOf(GlyphRows[glyph * 7 + row]);
                    // A value of zero or less skips the row. This covers empty rows and characters
                    // missing from Base32, where IndexOf gives -1.
                    if (bits <= 0)
                    {
                        continue;
                    }
                    for (int col = 0; col < 5; col++)
                    {
                        if ((bits & (1 << (4 - col))) == 0)
                        {
                            continue;
                        }
                        for (int dy = 0; dy < scale; dy++)
                        {
                            int py = yDownTop - (row * scale + dy);
                            if (py < 0 || py >= h)
                            {
                                continue;
                            }
                            for (int dx = 0; dx < scale; dx++)
                            {
                                int tx = cursor + col * scale + dx;
                                if (tx >= 0 && tx < w)
                                {
                                    px[py * w + tx] = ink;
                                }
                            }
                        }
                    }
                }
                cursor += 6 * scale;
            }
        }

        /// <summary>
        /// Reapplies the whole draft to the preview rig when one exists.
        /// </summary>
        private void RefreshPreview()
        {
            if (_previewRig)
            {
                SwingCharacterSkin.Apply(_previewRig, _draft);
            }
        }

        /// <summary>
        /// Applies the stored skin to player rigs without needing an open editor.
        /// </summary>
        public static void WearSaved()
        {
            ApplyToPlayer(SwingCharacterSkin.Load());
        }

        /// <summary>
        /// Applies the skin to every SwingProceduralRig, including inactive ones, that has a
        /// SwingPlayerMotor on itself or an ancestor.
        /// </summary>
        private static void ApplyToPlayer(SwingCharacterSkinData data)
        {
            SwingProceduralRig[] rigs = UnityEngine.Object.FindObjectsByType<SwingProceduralRig>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < rigs.Length; i++)
            {
                if (rigs[i].GetComponentInParent<SwingPlayerMotor>())
                {
                    SwingCharacterSkin.Apply(rigs[i], data);
                }
            }
        }
    }
}
