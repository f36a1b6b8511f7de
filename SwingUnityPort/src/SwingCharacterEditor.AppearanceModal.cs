/*
 * Draws the character editor's outfit closet: a scrolling three-column grid of outfit cards, with
 * optional cape and super-suit sections above an everyday list, and a row of fabric swatches that
 * recolor the outfit's main piece. Clicks from the mouse or the pad pointer change the shared
 * `_draft` through SetOutfit, SetClothingColor and SetClothingOriginal. Item thumbnails are built
 * one per frame by a single coroutine. Each step applies a candidate look to the live preview rig,
 * renders it through the preview camera into a temporary texture, caches the result by a key that
 * includes the draft's colours, and finally reapplies `_draft`. The file also draws the HSV colour
 * picker, routes mouse strokes onto the flat paint area or the 3D model, and draws the footer and
 * view presets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingCharacterEditor : MonoBehaviour
    {
        private void DrawAppearanceModal(Rect screen)
        {
            // Hides the system cursor while the pad pointer owns input; the pad cursor is drawn
            // last by SwingPointer.Draw.
            Cursor.visible = !SwingPointer.PadOwns;
            // Dims the side panel of width SideW behind the modal.
            Fill(new Rect(0, 0, SideW, screen.height), new Color(0f, 0f, 0f, 0.48f));
            float w = ModalW(screen.width);
            float h = Mathf.Min(760f, screen.height - 54f);
            Rect rect = new Rect(screen.xMax - w - ModalGap, (screen.height - h) * 0.5f, w, h);
            Panel(rect);
            GUI.Label(new Rect(rect.x + 28f, rect.y + 22f, 390f, 28f), "OUTFITS",
                Style(FocusReset, Ink, FontStyle.Bold, false));
            GUI.Label(new Rect(rect.x + 28f, rect.y + 53f, w - 118f, 38f),
                "Pick an outfit. Each comes in its own colors; recolor its main piece below. The character is the live preview.",
                Style(9, Dim, FontStyle.Normal, true));
            Rect doneR = new Rect(rect.xMax - 110f, rect.y + 20f, 82f, 38f);
            if (Button(doneR, "DONE")) CloseAppearanceLibrary();

            // The grid starts below the 102 px header and gives up 290 px of height to the header
            // and the swatch footer.
            Rect gridRect = new Rect(rect.x + 28f, rect.y + 102f, w - 56f, h - 290f);
            float gap = 10f;
            // Three columns share the width after two gaps and an 18 px strip for the always-on
            // vertical scrollbar. For example, a 600 px grid gives (600 - 20 - 18) / 3 ≈ 187.3 px
            // per card.
            float cardWidth = (gridRect.width - (gap * 2f) - 18f) / 3f;
            int[] order = SwingOutfits.DisplayOrder;
            // Without FullCloset the order is cut at the first 44, and 44 is always appended. So
            // {3, 44, 7} becomes {3, 44}, and an order with no 44 is kept whole with 44 added at
            // the end.
            if (!FullCloset)
            {
                var base3 = new List<int>(order.Length);
                foreach (int c in order)
                {
                    if (c == 44) break;
                    base3.Add(c);
                }
                base3.Add(44);
                order = base3.ToArray();
            }
            bool uniform = SwingStoryGuide.WantsUniform;
            // In uniform mode, 44 moves to the front and every other copy of 44 is dropped, so it
            // appears exactly once.
            if (uniform)
            {
                var o2 = new List<int>(order.Length);
                o2.Add(44);
                foreach (int c in order) if (c != 44) o2.Add(c);
                order = o2.ToArray();
            }
            // Super suits appear only when unlocked. The villain ordering is chosen when in story
            // mode and the opening path is 2.
            int[] supers = SuperSuitsUnlocked
                ? (SwingSaveGame.InStory && SwingStoryOpening.Path == 2 ? SwingOutfits.SuperOrderVillain : SwingOutfits.SuperOrder)
                : null;
            int superRows = supers != null ? Mathf.CeilToInt(supers.Length / 3f) : 0;
            bool capeSection = FullCloset || SwingCape.Unlocked;
            // Vertical layout: the cape block takes 194 px. The super block adds a 30 px heading,
            // 64 px per row and 6 px. The EVERYDAY heading adds 30 px when either block is shown.
            // With a cape and five supers, superRows is 2 and y = 194 + 30 + 128 + 6 + 30 = 388;
            // with neither block, y is 0.
            float capeY = capeSection ? 194f : 0f;
            float y = capeY + (supers != null ? 30f + superRows * 64f + 6f : 0f) +
                (supers != null || capeSection ? 30f : 0f);
            int closetRows = Mathf.CeilToInt(order.Length / 3f);
            // Content is never shorter than the viewport. The trailing gap after the last card row
            // is subtracted.
            float contentH = Mathf.Max(gridRect.height, y + closetRows * 64f - gap);
            // Scroll extents are recomputed on every draw so they follow the current content
            // height. A page is the viewport minus one 64 px row, but never less than one row.
            _appearanceTravel = Mathf.Max(0f, contentH - gridRect.height);
            _appearanceRow = 64f;
            _appearancePage = Mathf.Max(_appearanceRow, gridRect.height - _appearanceRow);
            // Content width subtracts the same 18 px reserved in cardWidth. The horizontal bar is
            // off and the vertical bar is always shown.
            _appearanceScroll = GUI.BeginScrollView(
                gridRect, _appearanceScroll, new Rect(0f, 0f, gridRect.width - 18f, contentH), false, true);
            if (capeSection) CapeSection(3, cardWidth, 64f - gap, gap, 30f, gridRect);
            if (supers != null)
            {
                // When `_featureSuits` is set and the current outfit is not a super suit, the
                // heading turns gold and every super card gets the pulsing outline.
                bool collection = _featureSuits && !SwingOutfits.IsSuper(_draft.outfitPreset);
                Color capeEdge = collection ? new Color(1f, 0.82f, 0.3f) : new Color32(211, 224, 238, 255);
                GUI.Label(new Rect(2f, capeY, 260f, 24f), "SUPER SUITS", Style(FocusValue, capeEdge, FontStyle.Bold, false, TextAnchor.MiddleLeft));
                Fill(new Rect(118f, capeY + 15f - 3.5f, 3f * (cardWidth + gap) - gap - 118f, 1f),
                    new Color(capeEdge.r, capeEdge.g, capeEdge.b, 0.3f));
                for (int si = 0; si < supers.Length; si++)
                {
                    int preset = supers[si];
                    // Out-of-range presets are skipped, but their slot index is still used for
                    // placement, so they leave an empty cell in the grid.
                    if (preset < 0 || preset >= OutfitPresets.Length) continue;
                    // Column is si % 3 and row is si / 3 on a 64 px pitch. The 54 px card height
                    // leaves the 10 px gap.
                    OutfitCard(preset, new Rect(si % 3 * (cardWidth + gap), capeY + 30f + si / 3 * 64f, cardWidth, 54f), gridRect, collection);
                }
            }
            if (supers != null || capeSection)
            {
                GUI.Label(new Rect(2f, y - 30f, 260f, 24f), "EVERYDAY", Style(FocusValue, new Color32(211, 224, 238, 255), FontStyle.Bold, false, TextAnchor.MiddleLeft));
                // Multiplying by (1, 1, 1, 0.3) keeps the heading colour's RGB and sets alpha to
                // 0.3, matching the super heading rule.
                Fill(new Rect(96f, y - 15f - 3.5f, 3f * (cardWidth + gap) - gap - 96f, 1f),
                    new Color32(211, 224, 238, 255) * new Color(1f, 1f, 1f, 0.3f));
            }
            for (int oi = 0; oi < order.Length; oi++)
            {
                int preset = order[oi];
                if (preset < 0 || preset >= OutfitPresets.Length) continue;
                OutfitCard(preset, new Rect(oi % 3 * (cardWidth + gap), y + oi / 3 * 64f,
                    cardWidth, 54f), gridRect, false,
                        uniform && preset == 44 ? "DELIVERY DRIVER OUTFIT" : null);
            }
            GUI.EndScrollView();

            float footerY = rect.yMax - 168f;
            // While pinned, any clothing colour is cleared on every draw, so the outfit keeps its
            // own colour. All fabric swatches below are shown faded and cannot be clicked.
            bool pinned = uniform && _draft.outfitPreset == 44;
            if (pinned && !string.IsNullOrEmpty(_draft.clothingColor))
            {
                _draft.clothingColor = "";
                RefreshPreview();
            }
            GUI.Label(new Rect(rect.x + 28f, footerY - 24f, 420f, 18f), pinned
                ? "OUTFIT COLOR  ·  PACKAGE DEAL BLUE ONLY" : "OUTFIT COLOR",
                Style(8, pinned ? Ink : Dim, FontStyle.Bold));
            uint[] fabrics = SwingOutfits.FabricColours;
            // Nine swatches per row: the inner width (w - 56) minus eight 8 px gaps (64 px) is
            // split nine ways.
            float swatchGap = 8f, swatchW = (w - 56f - 64f) / 9f;
            bool keepsParty = string.IsNullOrEmpty(_draft.clothingColor);
            Color selectedClothing = SwingCharacterSkin.Parse(_draft.clothingColor, Color.black);
            // The loop runs fabrics.Length + 1 times. Slot 0 is the OWN swatch, and slot i shows
            // fabric i - 1. It wraps every nine, so i = 10 sits in column 1 of the second row at
            // footerY + 46.
            for (int i = 0; i <= fabrics.Length; i++)
            {
                Rect swatch = new Rect(rect.x + 28f + i % 9 * (swatchW + swatchGap),
                    footerY + i / 9 * 46f, swatchW, 38f);
                if (i == 0)
                {
                    // The preset is clamped into the Looks range. The primary is packed as
                    // 0xRRGGBB, and the byte casts keep only the low eight bits of each shift.
                    uint fromOutfit = SwingOutfits.Looks[Mathf.Clamp(_draft.outfitPreset, 0,
                        SwingOutfits.Looks.Length - 1)].primary;
                    Fill(swatch, new Color32((byte)(fromOutfit >> 16), (byte)(fromOutfit >> 8),
                        (byte)fromOutfit, 255));
                    GUI.Label(swatch, "OWN", Style(8, Color.white,
                        FontStyle.Bold, align: TextAnchor.MiddleCenter));
                    Frame(swatch, keepsParty ? Color.white : new Color(1f, 1f, 1f, 0.25f),
                        keepsParty ? 3f : 1f);
                    if (GUI.Button(swatch, GUIContent.none, GUIStyle.none) ||
                        (SwingPointer.PadOwns && SwingPointer.Click(swatch)))
                        SetClothingOriginal();
                }
                else
                {
                    uint fabric = fabrics[i - 1];
                    Color paint = new Color32((byte)(fabric >> 16), (byte)(fabric >> 8),
                        (byte)fabric, 255);
                    // Pinned swatches draw at 0.16 alpha with a faint frame. The continue skips
                    // the button, so they are inert.
                    if (pinned)
                    {
                        Fill(swatch, new Color(paint.r, paint.g, paint.b, 0.16f));
                        Frame(swatch, new Color(1f, 1f, 1f, 0.1f), 1f);
                        continue;
                    }
                    Fill(swatch, paint);
                    // A fabric is marked selected when its summed RGB difference from the parsed
                    // clothing colour is under 0.01. It is never marked while the outfit keeps its
                    // own colour.
                    bool active = !keepsParty && ColorDistance(selectedClothing, paint) < 0.01f;
                    Frame(swatch, active ? Color.white : new Color(1f, 1f, 1f, 0.25f), active ? 3f : 1f);
                    if (GUI.Button(swatch, GUIContent.none, GUIStyle.none) ||
                        (SwingPointer.PadOwns && SwingPointer.Click(swatch)))
                        SetClothingColor(paint);
                }
            }
            GUI.Label(new Rect(rect.x + 28f, footerY + 96f, w - 56f, 36f),
                "Skin stays underneath. Your paint stays on top when the outfit changes.",
                Style(9, Dim, FontStyle.Normal, true));
            SwingPointer.Draw(Accent, 0f);
        }

        /// <summary>
        /// Draws one outfit card and selects it on click. The card rect is in scroll-content space:
        /// the IMGUI button uses it directly, while the pad test converts it to screen space by
        /// adding the viewport origin and subtracting the scroll offset. The pad click is also
        /// required to fall inside the viewport, so cards scrolled out of view cannot be hit.
        /// </summary>
        private void OutfitCard(int i, Rect card, Rect viewport, bool lit, string storyName = null)
        {
            bool active = _draft.outfitPreset == i;
            Fill(card, active ? new Color(0.13f, 0.16f, 0.2f, 1f) : new Color(0.055f, 0.09f, 0.125f, 1f));
            Frame(card, active ? new Color(1f, 1f, 1f, 0.92f) : new Color32(49, 75, 97, 255), active ? 2 : 1);
            if (lit && !active)
            {
                // Alpha swings between 0.1 and 1.0 about every 1.26 s (2π / 5). It uses unscaled
                // time, so it still pulses when the time scale is zero.
                float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 5f);
                Frame(new Rect(card.x - 2f, card.y - 2f, card.width + 4f, card.height + 4f),
                    new Color(1f, 0.78f, 0.22f, pulse), 3f);
            }

            uint clothing = SwingOutfits.Looks[i].primary;
            // The 6 px strip on the left edge shows the outfit's primary colour, unpacked from
            // 0xRRGGBB.
            Fill(new Rect(card.x, card.y, 6f, card.height),
                new Color32((byte)(clothing >> 16), (byte)(clothing >> 8), (byte)clothing, 255));
            GUI.Label(new Rect(card.x + 10f, card.y, card.width - 15f, card.height), storyName ?? OutfitPresets[i],
                Style(9, storyName != null ? OutfitLettering(i) : Ink, FontStyle.Bold, false, TextAnchor.MiddleCenter));
            Rect visible = new Rect(viewport.x + card.x, viewport.y + card.y - _appearanceScroll.y,
                card.width, card.height);
            if (GUI.Button(card, GUIContent.none, GUIStyle.none) ||
                (SwingPointer.PadOwns && viewport.Contains(SwingPointer.Position) && SwingPointer.Click(visible)))
                SetOutfit(i);
        }

        /// <summary>
        /// Manhattan distance over RGB only; alpha is ignored and the result ranges from 0 to 3.
        /// </summary>
        private static float ColorDistance(Color a, Color b) =>
            Mathf.Abs(a.r - b.r) + Mathf.Abs(a.g - b.g) + Mathf.Abs(a.b - b.b);

        /// <summary>
        /// Tab 0 maps to eyes, 1 to face, 2 to outfit, and any other value (including negative
        /// numbers or 4+) falls through to headgear.
        /// </summary>
        private void SelectAppearance(int tab, int index)
        {
            if (tab == 0)
            {
                SetEyes(index);
                return;
            }
            if (tab == 1)
            {
                SetFace(index);
                return;
            }
            if (tab == 2)
            {
                SetOutfit(index);
                return;
            }
            SetHeadgear(index);
        }

        /// <summary>
        /// Bounds-checks both the tab and the index, and returns a fixed fallback id instead of
        /// throwing.
        /// </summary>
        private static string AppearanceId(int tab, int index)
        {
            return tab >= 0 && tab < AppearanceIds.Length &&
                   index >= 0 && index < AppearanceIds[tab].Length
                ? AppearanceIds[tab][index]
                : "appearance.unknown";
        }

        /// <summary>
        /// The button face shows the `html` colour, but a click passes the current `_brushColor` to
        /// `apply`.
        /// </summary>
        private void ColorButton(Rect rect, string label, string html, Action<Color> apply)
        {
            Fill(rect, SwingCharacterSkin.Parse(html, Color.black));
            Frame(rect, new Color(1f, 1f, 1f, 0.45f));
            GUI.Label(rect, label, Style(9, Color.white, FontStyle.Bold, align: TextAnchor.MiddleCenter));
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none) ||
                (SwingPointer.PadOwns && SwingPointer.Click(rect)))
                apply(_brushColor);
        }

        /// <summary>
        /// The Unity truthiness check also rejects cached textures that have been destroyed. On a
        /// miss it returns the placeholder and asks for a build; that request does nothing while a
        /// build is already running.
        /// </summary>
        private Texture2D AppearanceThumb(int tab, int index)
        {
            string key = AppearanceThumbKey(tab, index);
            if (_appearanceThumbs.TryGetValue(key, out Texture2D cached) && cached)
                return cached;
            QueueAppearanceThumbnails();
            return ThumbnailPlaceholder();
        }

        /// <summary>
        /// The key includes the eye, clothing and accessory colours, so a colour change produces
        /// new keys and new renders. Entries under older keys stay in the dictionary.
        /// </summary>
        private string AppearanceThumbKey(int tab, int index) =>
            AppearanceId(tab, index) + ":" + _draft.eyeColor + ":" + _draft.clothingColor + ":" +
            _draft.accessoryColor;

        private void OpenAppearanceLibrary(int tab)
        {
            // Region 0 is selected before the modal opens.
            SelectRegion(0);
            _appearanceOpen = true;
        }

        private void CloseAppearanceLibrary()
        {
            _appearanceOpen = false;
            // Reapplies the draft to the preview when the modal closes.
            RefreshPreview();
        }

        private void QueueAppearanceThumbnails()
        {
            // Runs only while Active, with a live preview rig and camera, and with no build
            // already running, so at most one thumbnail coroutine exists at a time.
            if (!Active || !_previewRig || !_previewCamera || _thumbnailBuild != null) return;
            _thumbnailBuild = StartCoroutine(BuildAppearanceThumbnails());
        }

        /// <summary>
        /// Works in the order outfits, headgear, eyes, face, skipping keys already cached. Each
        /// candidate is a fresh clone of the draft snapshot taken at the start. Tabs other than
        /// headgear clear headgear to 0, and the headgear tab resets the outfit to preset 0. One
        /// candidate is rendered per frame.
        /// </summary>
        private IEnumerator BuildAppearanceThumbnails()
        {
            SwingCharacterSkinData original = _draft.Clone();
            int[] tabOrder = { 2, 3, 0, 1 };
            for (int tabOrderIndex = 0; tabOrderIndex < tabOrder.Length; tabOrderIndex++)
            {
                int tab = tabOrder[tabOrderIndex];
                for (int index = 0; index < AppearanceIds[tab].Length; index++)
                {
                    string key = AppearanceThumbKey(tab, index);
                    if (_appearanceThumbs.TryGetValue(key, out Texture2D existing) && existing)
                        continue;

                    SwingCharacterSkinData candidate = original.Clone();
                    if (tab == 0)
                    {
                        candidate.eyePreset = index;
                        candidate.headgear = 0;
                    }
                    else if (tab == 1)
                    {
                        candidate.facePreset = index;
                        candidate.headgear = 0;
                    }
                    else if (tab == 2)
                    {
                        candidate.outfitPreset = index;
                        candidate.headgear = 0;
                    }
                    else
                    {
                        candidate.headgear = index;
                        candidate.outfitPreset = 0;
                    }

                    // The candidate is applied to the shared preview rig, so the live preview
                    // shows each candidate while the build runs.
                    SwingCharacterSkin.Apply(_previewRig, candidate);
                    // Waiting for end of frame lets the rig update before the camera renders it.
                    yield return new WaitForEndOfFrame();
                    Texture2D thumbnail = CaptureAppearanceThumbnail(tab);
                    if (thumbnail) _appearanceThumbs[key] = thumbnail;
                }
            }

            // Restore the user's actual selection after the temporary frames.
            SwingCharacterSkin.Apply(_previewRig, _draft);
            // Clearing the handle lets QueueAppearanceThumbnails start a new build later.
            _thumbnailBuild = null;
        }

        private void RestartAppearanceThumbnails()
        {
            if (_thumbnailBuild != null)
            {
                StopCoroutine(_thumbnailBuild);
                _thumbnailBuild = null;
            }
            // A new build is queued only while the modal is open.
            if (_appearanceOpen)
                QueueAppearanceThumbnails();
        }

        /// <summary>
        /// Reframes the preview camera for a 256×256 capture and returns a non-readable texture, or
        /// null when the camera or rig is missing. Every camera setting it changes is saved first
        /// and restored in the finally block, and the temporary render target is released and
        /// destroyed even if rendering throws.
        /// </summary>
        private Texture2D CaptureAppearanceThumbnail(int tab)
        {
            if (!_previewCamera || !_previewRig) return null;
            var target = new RenderTexture(256, 256, FocusApply, RenderTextureFormat.ARGB32)
            {
                name = "Appearance thumbnail target",
                hideFlags = HideFlags.HideAndDontSave,
                antiAliasing = 2
            };

            RenderTexture previousTarget = _previewCamera.targetTexture;
            RenderTexture previousActive = RenderTexture.active;
            Vector3 position = _previewCamera.transform.position;
            Quaternion rotation = _previewCamera.transform.rotation;
            float fieldOfView = _previewCamera.fieldOfView;
            CameraClearFlags clearFlags = _previewCamera.clearFlags;
            Color backgroundColor = _previewCamera.backgroundColor;
            try
            {
                Bounds bounds = AppearanceBounds();
                // The outfit tab frames the whole body around the bounds centre; every other tab
                // frames the head bone.
                Vector3 target3d = tab == 2 ? bounds.center : _previewRig.BoneHead.position;
                Vector3 direction = (position - target3d).normalized;
                // If the camera sits on the target, normalizing gives a zero vector, so it falls
                // back to looking from Vector3.back.
                if (direction.sqrMagnitude < 0.5f) direction = Vector3.back;
                const float fieldOfViewRadians = 60f * Mathf.Deg2Rad;
                float halfHeight = (tab == 2 ? Mathf.Max(0.6f, bounds.size.y) : 0.65f) * 0.5f;
                // Distance fits the half height into a 60° field of view with an 18% margin. A
                // head (0.65 m tall) gives 0.325 / tan 30° × 1.18 ≈ 0.66 m; an outfit 1.8 m tall
                // gives 0.9 / 0.577 × 1.18 ≈ 1.84 m.
                float distance = halfHeight / Mathf.Tan(fieldOfViewRadians * 0.5f) * 1.18f;
                _previewCamera.fieldOfView = 60f;
                _previewCamera.clearFlags = CameraClearFlags.SolidColor;
                _previewCamera.backgroundColor = new Color32(219, 226, 227, 255);
                _previewCamera.transform.position = target3d + direction * distance;
                _previewCamera.transform.LookAt(target3d);
                _previewCamera.targetTexture = target;
                _previewCamera.Render();
                // ReadPixels reads from the active render texture, so the target must be made
                // active before reading.
                RenderTexture.active = target;

                var thumbnail = new Texture2D(256, 256, TextureFormat.RGBA32, false)
                {
                    name = "Appearance product render"
                };
                thumbnail.filterMode = FilterMode.Bilinear;
                thumbnail.wrapMode = TextureWrapMode.Clamp;
                thumbnail.hideFlags = HideFlags.HideAndDontSave;
                thumbnail.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0, false);
                // Uploading with makeNoLongerReadable frees the CPU copy; the thumbnail is never
                // read back.
                thumbnail.Apply(false, true);
                return thumbnail;
            }
            finally
            {
                _previewCamera.targetTexture = previousTarget;
                _previewCamera.transform.SetPositionAndRotation(position, rotation);
                _previewCamera.fieldOfView = fieldOfView;
                _previewCamera.clearFlags = clearFlags;
                _previewCamera.backgroundColor = backgroundColor;
                RenderTexture.active = previousActive;
                target.Release();
                Destroy(target);
            }
        }

        /// <summary>
        /// Merges the bounds of enabled renderers on the rig's own layer, including renderers under
        /// inactive children. When none qualify, the result is a 1 m cube at the rig position.
        /// </summary>
        private Bounds AppearanceBounds()
        {
            Renderer[] renderers = _previewRig.GetComponentsInChildren<Renderer>(true);
            var bounds = new Bounds(_previewRig.transform.position, Vector3.one);
            bool initialized = false;
            foreach (Renderer renderer in renderers)
            {
                if (!renderer.enabled || renderer.gameObject.layer != _previewRig.gameObject.layer)
                    continue;
                if (!initialized)
                {
                    // The first match replaces the placeholder cube so that cube is not merged
                    // into the union.
                    bounds = renderer.bounds;
                    initialized = true;
                }
                else bounds.Encapsulate(renderer.bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Created once and reused. It is rebuilt only if the cached texture has been destroyed.
        /// </summary>
        private Texture2D ThumbnailPlaceholder()
        {
            if (_thumbnailPlaceholder) return _thumbnailPlaceholder;
            _thumbnailPlaceholder = new Texture2D(32, 32, TextureFormat.RGB24, false)
            {
                name = "Appearance thumbnail loading"
            };
            _thumbnailPlaceholder.filterMode = FilterMode.Bilinear;
            _thumbnailPlaceholder.wrapMode = TextureWrapMode.Clamp;
            _thumbnailPlaceholder.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color[32 * 32];
            // Vertical gradient: y / 31 runs 0 to 1, and texture row 0 is the bottom, so the dark
            // colour sits at the bottom.
            for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
                pixels[y * 32 + x] =
                    Color.Lerp(new Color(0.32f, 0.37f, 0.39f), new Color(0.68f, 0.73f, 0.74f), y / 31f);
            _thumbnailPlaceholder.SetPixels(pixels);
            _thumbnailPlaceholder.Apply(false, true);
            return _thumbnailPlaceholder;
        }

        private void DrawSourcePicker(float x, float y, float width)
        {
            EnsurePickerTextures();
            _colorFieldRect = new Rect(x, y, width - 34f, 118f);
            _hueRect = new Rect(x + width - 26f, y, 26f, 118f);
            // Saturation and value share the colour field as focus targets; focus id 9 is the hue
            // strip.
            RecordFocus(FocusSaturation, _colorFieldRect);
            RecordFocus(FocusValue, _colorFieldRect);
            RecordFocus(9, _hueRect);
            GUI.DrawTexture(_colorFieldRect, _svTexture, ScaleMode.StretchToFill, false);
            GUI.DrawTexture(_hueRect, _hueTexture, ScaleMode.StretchToFill, false);
            Frame(_colorFieldRect, _focus == FocusSaturation || _focus == FocusValue ? Accent : new Color32(99, 117, 139, 255),
                _focus == FocusSaturation || _focus == FocusValue ? 2 : 1);
            Frame(_hueRect, _focus == 9 ? Accent : new Color32(99, 117, 139, 255), _focus == 9 ? 2 : 1);
            // Saturation maps left to right and value maps bottom to top, matching how the SV
            // texture is filled.
            Vector2 marker = new Vector2(_colorFieldRect.x + _saturation * _colorFieldRect.width,
                _colorFieldRect.y + (1f - _value) * _colorFieldRect.height);
            Frame(new Rect(marker.x - 5f, marker.y - 5f, 10f, 10f), Color.white, 2f);
            // Hue 0 is at the top of the strip, matching the hue texture's flipped rows.
            float hueY = _hueRect.y + _hue * _hueRect.height;
            Frame(new Rect(_hueRect.x - 2f, hueY - 3f, _hueRect.width + 4f, 6f), Color.white, 2f);
            // Input is handled after the markers are drawn, so the markers show the previous
            // values. The preview swatch and hex text below use the updated values.
            HandleColorPicker();
            Color value = Color.HSVToRGB(_hue, _saturation, _value);
            Fill(new Rect(x, y + 126f, 48f, 36f), value);
            Rect hex = new Rect(x + 57f, y + 126f, width - 57f, 36f);
            Fill(hex, new Color32(8, 13, 22, 255));
            Frame(hex, new Color32(66, 80, 103, 255));
            GUI.Label(hex, "#" + ColorUtility.ToHtmlStringRGB(value),
                Style(FocusSaturation, Accent, FontStyle.Bold, false, TextAnchor.MiddleCenter));
        }

        private void EnsurePickerTextures()
        {
            if (!_hueTexture)
            {
                _hueTexture = new Texture2D(1, 128, TextureFormat.RGB24, false);
                _hueTexture.wrapMode = TextureWrapMode.Clamp;
                _hueTexture.hideFlags = HideFlags.DontSave;
                for (int y = 0; y < 128; y++)
                    _hueTexture.SetPixel(0, 127 - y, Color.HSVToRGB(y / 127f, 1f, 1f));
                _hueTexture.Apply(false, true);
            }
            // The 128×128 SV field, 16 384 SetPixel calls, is rebuilt only when hue has moved by
            // at least 0.001 since the last build.
            if (_svTexture && Mathf.Abs(_svTextureHue - _hue) < 0.001f) return;
            if (!_svTexture)
            {
                _svTexture = new Texture2D(128, 128, TextureFormat.RGB24, false);
                _svTexture.wrapMode = TextureWrapMode.Clamp;
                _svTexture.hideFlags = HideFlags.DontSave;
            }
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                    _svTexture.SetPixel(x, 127 - y, Color.HSVToRGB(_hue, x / 127f, 1f - y / 127f));
            // Kept readable (makeNoLongerReadable false) because it is rewritten whenever hue
            // changes. The hue strip, written once, is made non-readable.
            _svTexture.Apply(false, false);
            _svTextureHue = _hue;
        }

        private void HandleColorPicker()
        {
            if (!GUI.enabled) return;
            // The pad pointer is checked first and returns on a hit, so a pad press skips the
            // mouse event path for that call.
            if (SwingPointer.PadOwns && SwingPointer.Down)
            {
                Vector2 padPoint = SwingPointer.Position;
                Rect hitSv = HitRect(_colorFieldRect);
                Rect hitHue = HitRect(_hueRect);
                if (hitSv.Contains(padPoint))
                {
                    _focus = FocusSaturation;
                    // InverseLerp gives a 0–1 position. Value is inverted because GUI y grows
                    // downward: the top edge gives value 1.
                    ApplyPicker(_hue, Mathf.InverseLerp(hitSv.x, hitSv.xMax, padPoint.x),
                        1f - Mathf.InverseLerp(hitSv.y, hitSv.yMax, padPoint.y));
                    return;
                }
                if (hitHue.Contains(padPoint))
                {
                    _focus = 9;
                    ApplyPicker(Mathf.InverseLerp(hitHue.y, hitHue.yMax, padPoint.y), _saturation, _value);
                    return;
                }
            }
            Event evt = Event.current;
            // Event.current can be null when this is called outside OnGUI.
            if (evt == null) return;
            if ((evt.type == EventType.MouseDown || evt.type == EventType.MouseDrag) &&
                evt.button == 0 && _colorFieldRect.Contains(evt.mousePosition))
            {
                _focus = FocusSaturation;
                ApplyPicker(_hue,
                    Mathf.InverseLerp(_colorFieldRect.x, _colorFieldRect.xMax, evt.mousePosition.x),
                    1f - Mathf.InverseLerp(_colorFieldRect.y, _colorFieldRect.yMax, evt.mousePosition.y));
                // Using the event stops later controls from reacting to the same press or drag.
                evt.Use();
                return;
            }
            if ((evt.type == EventType.MouseDown || evt.type == EventType.MouseDrag) &&
                evt.button == 0 && _hueRect.Contains(evt.mousePosition))
            {
                _focus = 9;
                ApplyPicker(Mathf.InverseLerp(_hueRect.y, _hueRect.yMax, evt.mousePosition.y),
                    _saturation, _value);
                evt.Use();
            }
        }

        /// <summary>
        /// A stroke starts only on a left press inside the paint rect, and a single undo step is
        /// pushed there. Drags continue even outside the rect because only `_mousePainting` is
        /// checked, and the clamped InverseLerp in PaintMouse pins them to the edge. Release
        /// finishes the stroke.
        /// </summary>
        private void HandleMousePaint()
        {
            Event evt = Event.current;
            if (evt == null) return;
            if (evt.type == EventType.MouseDown && evt.button == 0 && _paintRect.Contains(evt.mousePosition))
            {
                _focus = FocusPaint;
                _mousePainting = true;
                PushUndo();
                BeginStroke();
                PaintMouse(evt.mousePosition);
                evt.Use();
            }
            else if (evt.type == EventType.MouseDrag && _mousePainting)
            {
                PaintMouse(evt.mousePosition);
                evt.Use();
            }
            else if (evt.type == EventType.MouseUp && _mousePainting)
            {
                _mousePainting = false;
                FinishPaint();
                evt.Use();
            }
        }

        private void HandleMouseModelPaint()
        {
            Event evt = Event.current;
            if (evt == null || !_modelPaint) return;
            if (evt.type == EventType.MouseDown && evt.button == 0 &&
                _previewRect.Contains(evt.mousePosition))
            {
                Vector2 uv = PreviewUv(evt.mousePosition);
                // When the press misses the model, the event is left unconsumed and no undo step
                // is pushed.
                if (!TryModelHit(uv, out string key, out Vector2 textureUv)) return;
                _focus = FocusModelPaint;
                _mouseModelPainting = true;
                PushUndo();
                BeginStroke();
                // The paint target switches to whichever texture the hit reported before the first
                // dab.
                SwitchPadKey(key);
                PaintAt(textureUv);
                evt.Use();
            }
            else if (evt.type == EventType.MouseDrag && _mouseModelPainting)
            {
                // Drags go through PaintModelAt with screen UVs, unlike the first dab, which uses
                // the texture UV from the hit test.
                PaintModelAt(PreviewUv(evt.mousePosition));
                evt.Use();
            }
            else if (evt.type == EventType.MouseUp && _mouseModelPainting)
            {
                _mouseModelPainting = false;
                FinishPaint();
                evt.Use();
            }
        }

        /// <summary>
        /// Maps a GUI point to 0–1 across the UI, flipping y so 0 is the bottom. Max(1, …) avoids
        /// division by zero before sizes are known.
        /// </summary>
        private Vector2 PreviewUv(Vector2 point) =>
            new Vector2(point.x / Mathf.Max(1f, _screenUiW),
                1f - point.y / Mathf.Max(1f, _screenUiH));

        /// <summary>
        /// Converts a 0–1 point inside the preview rect, with y up, to screen UVs. On a preview
        /// rect at (100, 50) sized 400×300, local (0.5, 0.5) becomes screen point (300, 200) before
        /// normalizing.
        /// </summary>
        private Vector2 ModelViewport(Vector2 local)
        {
            Vector2 screen = new Vector2(_previewRect.x + local.x * _previewRect.width,
                _previewRect.y + (1f - local.y) * _previewRect.height);
            return PreviewUv(screen);
        }

        private void PaintMouse(Vector2 point)
        {
            // Same y flip as PreviewUv, but relative to the flat paint rect; positions outside
            // clamp to 0–1.
            Vector2 uv = new Vector2(
                Mathf.InverseLerp(_paintRect.x, _paintRect.xMax, point.x),
                1f - Mathf.InverseLerp(_paintRect.y, _paintRect.yMax, point.y));
            _paintCursor = uv;
            PaintAt(uv);
        }

        private void DrawFooter(Rect r)
        {
            Fill(r, new Color(0.025f, 0.035f, 0.055f, 1f));
            Frame(new Rect(r.x, r.y, r.width, 1f), new Color(1f, 1f, 1f, 0.12f));
            // Shows pad prompts when the pad was used last, otherwise keyboard and mouse prompts.
            string prompts = _padLast
                ? SwingPrompt.Say("{LS} CURSOR   {A} PAINT   {RS} ORBIT   TRIGGERS ZOOM   SHOULDERS HEIGHT   D-PAD UNDO REDO   {B} BACK")
                : "MOUSE PAINT   RIGHT DRAG ORBIT   WHEEL ZOOM   Q E HEIGHT   CTRL Z UNDO   ESC BACK";
            GUI.Label(new Rect(r.x + 24f, r.y + 16f, r.width - 240f, 24f), prompts,
                Style(FocusModelPaint, Dim, FontStyle.Bold, false, TextAnchor.MiddleLeft));
            Rect bake = new Rect(r.xMax - 190f, r.y + 11f, 166f, 34f);
            RecordFocus(FocusDefaults, bake);
            if (Button(bake, "BAKE UV ATLAS", false, _focus == FocusDefaults))
                BakeAtlas();
            DrawViewButtons();
            DrawPadCursor();
        }

        private void SetView(int preset)
        {
            // The preset is clamped into the ViewAngles range. The studio is only told when it
            // exists.
            _viewPreset = Mathf.Clamp(preset, 0, ViewAngles.Length - 1);
            if (_studio) _studio.SetView(ViewAngles[_viewPreset]);
        }
    }
}
