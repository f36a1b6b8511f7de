/*
 * Runs the character editor's lifetime and its preview: Open creates the single component if
 * needed, and OpenInternal clones the saved skin into a draft, builds the studio preview and pick
 * meshes, then sets Active. Each frame, Update sends input to one of three places: the closet
 * readers, the appearance library scroller, or the keyboard, pad, paint and orbit readers.
 * Painting on the model casts a ray from the preview camera against per-submesh pick meshes and
 * turns the nearest hit into a part key and a UV. Close flushes paint, saves and applies the draft
 * when asked, tears the preview down and hands control back to settings or the game. Static
 * properties give the viewer its camera distance and screen shift, and DrawRealCloset draws the
 * closet panel.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingCharacterEditor : MonoBehaviour
    {
        /// <summary>
        /// Set true only at the end of OpenInternal and false in Close; Update does nothing while
        /// it is false, and OpenInternal returns at once while it is true.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Assigned in Awake, so it exists as soon as Open adds the component.
        /// </summary>
        public static SwingCharacterEditor Instance { get; private set; }

        /// <summary>Distance scale for the character in the viewer; 0.7 while no editor exists.</summary>
        public static float CameraDistanceScale => Instance ? ZoomScale(Instance._studioZoomPercent) : 0.7f;

        /// <summary>Fraction of the screen width the preview shifts by for the panel beside it;
        /// 0 while no editor exists.</summary>
        public static float ViewerShift
        {
            get
            {
                if (!Instance) return 0;
                // The closet widths are used as screen pixels, while the side-panel widths are UI
                // units multiplied by _uiScale; only the non-closet branch is scaled. With the
                // appearance library open, the shift shrinks by the modal width and gap, and the
                // modal is sized from the screen width in UI units. Dividing by at least 1 keeps a
                // zero screen width from dividing by zero.
                return (FirstCloset
                                ? (ClosetStyle >= 3 ? RealPanelW : FirstPanelW)
                                : (Instance._appearanceOpen ? SideW - ModalW(Screen.width / Mathf.Max(0.01f, Instance._uiScale)) - ModalGap : SideW)
                                  * Instance._uiScale) / Mathf.Max(1f, Screen.width);
            }
        }

        /// <summary>
        /// Capped at 620 UI units, and otherwise leaves 48 units beside the side panel. For
        /// example, a 1920-pixel screen at uiScale 1.5 is 1280 units wide, giving min(620, 1280 -
        /// SideW - 48).
        /// </summary>
        static float ModalW(float screenW) => Mathf.Min(620f, screenW - SideW - 48f);

        /// <summary>Zoom percent to a camera distance multiplier: 1.4 at 0, 0.7 at 70, 0.16 at 100.</summary>
        static float ZoomScale(float p)
        {
            // The two pieces meet at 0.7 when p is 70. For example, p = 30 gives 1.1, and p = 85
            // gives Lerp(0.7, 0.16, 0.5) = 0.43. Above 100, Mathf.Lerp clamps t, so the result
            // stays at 0.16.
            if (p <= 70f) return 1.4f - p / 100f;
            return Mathf.Lerp(0.7f, 0.16f, (p - 70f) / 30f);
        }

        // Convenience views into the shared prompt pad-state.
        static bool _padLast { get => SwingPrompt.Pad; set => SwingPrompt.Pad = value; }

        // The villain colour on the story's villain path, the hero colour otherwise.
        static Color Accent => SwingSaveGame.InStory && SwingStoryOpening.Path == 2 ? SwingUI.VillainC : SwingUI.HeroC;

        /// <summary>The outfit's primary colour at full brightness with its saturation capped, so its
        /// name stays readable on the dark card.</summary>
        public static Color OutfitLettering(int look)
        {
            // The clamp maps an out-of-range look to the first or last entry; primary is read as
            // 0xRRGGBB, and each byte cast keeps only the low 8 bits of the shift.
            var p = SwingOutfits.Looks[Mathf.Clamp(look, 0, SwingOutfits.Looks.Length - 1)].primary;
            Color.RGBToHSV(new Color32((byte)(p >> 16), (byte)(p >> 8), (byte)p, 255), out float h, out float s, out _);
            // Value is forced to 1 and saturation capped at 0.62. Pure red (s = 1) therefore
            // becomes (1, 0.38, 0.38), because the other two channels are 1 × (1 − 0.62).
            return Color.HSVToRGB(h, Mathf.Min(s, 0.62f), 1f);
        }

        /// <summary>The full closet - open outside the story, while suits are featured, or from
        /// story stage 7 on.</summary>
        public static bool FullCloset =>
            !SwingSaveGame.InStory || _featureSuits || PlayerPrefs.GetInt("swing.story.stage", 0) >= 7;

        /// <summary>Super suits - open outside the story, while suits are featured, or from story
        /// stage 7 on.</summary>
        public static bool SuperSuitsUnlocked =>
            !SwingSaveGame.InStory || _featureSuits || PlayerPrefs.GetInt("swing.story.stage", 0) >= 7;

        /// <summary>
        /// Reads what SwingCharacterSkin.Load returns, not the unsaved _draft, so a suit picked
        /// during editing counts only after Close(true) saves it.
        /// </summary>
        public static bool WearingSuperSuit =>
            SwingOutfits.IsSuper(SwingCharacterSkin.Load().outfitPreset);

        public static bool FeaturingSuperSuits => _featureSuits;

        /// <summary>
        /// Draws the closet panel with its categories, item cards, way-out button, story hint and
        /// button prompts, laid out by RealLayout.
        /// </summary>
        void DrawRealCloset()
        {
            float sw = Screen.width, sh = Screen.height;
            float panel = RealPanelW;
            // _previewRect is set on every event, before the repaint check, so non-repaint events
            // also see the preview area; it starts past the panel and is in UI units.
            _previewRect = new Rect(panel / _uiScale, 0f, (sw - panel) / _uiScale, sh / _uiScale);
            if (Event.current.type != EventType.Repaint) return;
            // L.k is the layout's scale factor, and every pixel size below is multiplied by it and
            // rounded.
            var L = RealLayout();
            float k = L.k;

            SwingInk.Fill(new Rect(0f, 0f, panel, sh), new Color(SwingUI.Black.r, SwingUI.Black.g, SwingUI.Black.b, 0.93f));
            SwingBox.Frame(1f);
            SwingType.Caps(L.title, "GET DRESSED", SwingType.Fit("GET DRESSED", L.titleSize, L.title.width), SwingUI.White, TextAnchor.MiddleLeft);

            // During the first 2.4 seconds after _nudgeAt, the story ask blinks fast and the hint
            // reads "First, …"; after that the blink falls back to the shared Blink.
            float need = Time.unscaledTime - _nudgeAt;
            var prep = OutfitLettering(44);
            bool askShown = SwingStoryGuide.WantsUniform && !Uniformed;
            // The fast blink runs from 0 to 1 along a sine at 16 rad/s, about 2.5 pulses a second.
            float blink = askShown && need < 2.4f ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 16f) : Blink;

            // The category strips: the current one marked by a square, the focused one black on paper.
            for (int ci = 0; ci < RealCats.Length; ci++)
            {
                var box = RealCatBox(L, ci);
                bool cur = ci == _realCat;
                // inside means the focus is on the category list itself, which paints the strip as
                // paper with black text; a current strip without focus gets only a small paper
                // square.
                bool inside = cur && _realInCats;
                if (inside) SwingInk.Fill(SwingBox.Snap(box), SwingUI.Paper);
                // gap reserves room for the icon square plus its 10k left margin and 14k spacing
                // before the label starts.
                float icon = Mathf.Round(14f * k), gap = icon + Mathf.Round(14f * k) + Mathf.Round(10f * k);
                if (cur && !inside)
                {
                    SwingInk.Fill(SwingBox.Snap(new Rect(box.x + Mathf.Round(10f * k), box.center.y - icon * 0.5f, icon, icon)), SwingUI.Paper);
                }
                float tw = box.width - gap - Mathf.Round(6f * k);
                SwingType.Caps(new Rect(box.x + gap, box.y, tw, box.height), RealCats[ci],
                    SwingType.Fit(RealCats[ci], 60f, tw), inside ? SwingUI.Black : ci == 0 && (askShown && !cur) ? prep : cur ? SwingUI.Paper : SwingUI.White, TextAnchor.MiddleLeft);
                if (ci == 0 && askShown && !cur) RealBlink(box, prep, blink, k);
            }

            // The cards: picture, name, a tick and outline on the one worn; the asked-for outfit blinks.
            int n = RealCount(_realCat);
            for (int i = 0; i < n; i++)
            {
                var rect = RealCard(L, _realCat, i);
                // A card counts as focused only when focus has left the category list.
                bool cur = !_realInCats && _realItem == i;
                bool worn = RealWorn(_realCat, i);
                // prep is look 44's lettering colour; in category 0, while the story ask is shown,
                // the card whose FirstOutfits entry is 44 takes that colour and blinks.
                bool prepped = (askShown && _realCat == 0 && FirstOutfits[i] == 44);
                if (cur) SwingBox.Paper(rect); else SwingBox.Draw(rect);
                float pad = Mathf.Round(7f * k);
                float top = RealPicH(L, _realCat);
                var pic = new Rect(rect.x + pad, rect.y + pad, rect.width - 2f * pad, top - pad);
                var sprite = RealPic(_realCat, i);
                if (sprite != null)
                {
                    // Fits the sprite inside pic while keeping its aspect. A 200×400 sprite in a
                    // 100×100 area gives a = 0.5, w = min(100, 50) = 50 and h = 100, centred.
                    // Max(1, height) avoids dividing by zero.
                    float a = (float)sprite.width / Mathf.Max(1, sprite.height), w = Mathf.Min(pic.width, pic.height * a), h = w / a;
                    RealDrawPic(new Rect(Mathf.Round(pic.center.x - w * 0.5f), Mathf.Round(pic.center.y - h * 0.5f), Mathf.Round(w), Mathf.Round(h)), sprite);
                }
                string nm = RealName(_realCat, i);
                var nr = new Rect(rect.x + pad, rect.yMax - L.nameH, rect.width - 2f * pad, L.nameH - Mathf.Round(3f * k));
                // Colour priority for the name is focused black, then the ask colour, then paper
                // for the worn card, then white.
                SwingType.Caps(nr, nm, SwingType.Fit(nm, 36f, nr.width), cur ? SwingUI.Black : prepped ? prep : worn ? SwingUI.Paper : SwingUI.White, TextAnchor.LowerCenter);
                if (worn)
                {
                    float tick = Mathf.Round(24f * k);
                    SwingBox.Tick(new Rect(rect.xMax - tick - pad, rect.y + pad, tick, tick), cur ? SwingUI.Black : SwingUI.Paper);
                    SwingInk.Outline(SwingBox.Snap(rect), Mathf.Max(2f, Mathf.Round(3f * k)), cur ? SwingUI.Black : SwingUI.Paper);
                }
                if (prepped) RealBlink(rect, prep, blink, k);
            }
            var way = RealWayBox(L, _realCat);
            var wayBox = SwingBox.Snap(way);
            bool onWay = OnWayOut;
            // A focused way-out button is filled; otherwise only a faint 1-pixel line at its top
            // separates it from the cards.
            if (onWay) SwingInk.Fill(wayBox, SwingUI.Paper);
            else SwingInk.Fill(new Rect(wayBox.x, wayBox.y, wayBox.width, 1f), new Color(1f, 1f, 1f, 0.16f));
            var wayCol = onWay ? SwingUI.Black : SwingUI.White;
            if (WayOutWaits) wayCol.a = onWay ? 0.6f : 0.5f;
            SwingType.Caps(RealWayBox(L, _realCat), WayOutName, SwingType.Fit(WayOutName, 36f, RealWayBox(L, _realCat).width - 20f * k), wayCol, TextAnchor.MiddleCenter);
            if (SentForUniform && Uniformed) RealBlink(RealWayBox(L, _realCat), prep, Blink, k);

            // The hint under the way out while the story asks for the uniform.
            string say = !SwingStoryGuide.WantsUniform ? ""
                : Uniformed ? "Outfit on. Off to work."
                : need < 2.4f ? "First, put on your delivery driver outfit." : "Put on your delivery driver outfit.";
            if (say.Length > 0)
            {
                // The hint spans from the left margin to the way-out box's right edge, and its
                // height is measured with wrapping so it fits that width.
                float rw = RealWayBox(L, _realCat).xMax - L.m, rh = SwingType.ReadHeight(say, 27f, rw);
                SwingType.Read(new Rect(L.m, RealWayBox(L, _realCat).yMax + Mathf.Round(12f * k), rw, rh), say, 27f, SwingUI.Paper, TextAnchor.UpperLeft, wrap: true);
            }

            // A default value stands for no prompt (None). On an item that is already worn, the
            // Wear prompt is hidden.
            var askC = _realInCats ? SwingAsk.Accept("Select")
                : OnWayOut ? (WayOutWaits ? default : SwingAsk.Accept(SentForUniform ? "Off to work" : "Done"))
                : (RealWorn(_realCat, _realItem) ? default : SwingAsk.Accept("Wear"));
            // The back prompt is hidden while the way out waits or has focus.
            var askB = WayOutWaits || OnWayOut ? default : SwingAsk.Back(SentForUniform ? "Off to work" : "Done");
            var askT = SwingAsk.Either(SwingBtn.RS, SwingBtn.RS, "Q", "E", "Turn around", SwingGesture.Press);
            // Prompts are placed right to left from the right margin: back, then turn, then
            // accept. Each is centred on its own width, and x then moves left by that width plus
            // the spacing.
            float pr = Mathf.Round(64f * k), space = Mathf.Round(12f * k), x = sw - L.m, y = sh - Mathf.Round(L.m * 0.62f) - pr * 0.5f;
            // Cleared every draw so that a hidden prompt leaves no clickable rect behind; the turn
            // prompt's rect is not kept.
            _realAskPick = _realAskBack = default;
            if (!askB.None) { float bw = SwingGlyph.PromptSize(askB).x; _realAskBack = SwingGlyph.Prompt(new Vector2(Mathf.Round(x - bw * 0.5f), Mathf.Round(y)), askB); x -= bw + space; }
            float tw2 = SwingGlyph.PromptSize(askT).x; SwingGlyph.Prompt(new Vector2(Mathf.Round(x - tw2 * 0.5f), Mathf.Round(y)), askT); x -= tw2 + space;
            if (!askC.None) { float ew = SwingGlyph.PromptSize(askC).x; _realAskPick = SwingGlyph.Prompt(new Vector2(Mathf.Round(x - ew * 0.5f), Mathf.Round(y)), askC); }
        }

        /// <summary>A ring just outside the box in the given colour, fading in and out with the blink.</summary>
        static void RealBlink(Rect r, Color c, float b, float k)
        {
            // Ring width is at least 3 pixels, and the blink value moves the alpha between 0.08
            // and 1.
            float w = Mathf.Max(3f, Mathf.Round(5f * k));
            SwingInk.Outline(SwingBox.Snap(Grown(r, w)), w, new Color(c.r, c.g, c.b, Mathf.Lerp(0.08f, 1f, b)));
        }

        /// <summary>
        /// If the editor is already open, it jumps to the suits at once; otherwise OpenInternal
        /// reads the flag on its next open, and Close clears it.
        /// </summary>
        public static void FeatureSuperSuits(bool on = true)
        {
            _featureSuits = on;
            if (on && Active && Instance) Instance.ShowSuperSuits();
        }

        /// <summary>
        /// Runs at subsystem registration, so these statics reset on each play start even when the
        /// scripting domain isn't reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _featureSuits = false;
            _shirt = _pants = 0;
        }

        void ShowSuperSuits()
        {
            // Opens region 0 in the appearance library, scrolled to the top.
            SelectRegion(0);
            _appearanceOpen = true;
            _appearanceScroll = Vector2.zero;
        }

        // When the menu opens this, closing hands back to the settings panel instead of the game.
        public static void Open() => Open(false);

        public static void Open(bool fromSettings)
        {
            // The first Open creates the GameObject; AddComponent runs Awake, which sets Instance
            // before OpenInternal is called.
            if (!Instance)
            {
                var instanceObject = new GameObject("SwingCharacterEditor");
                Instance = instanceObject.AddComponent<SwingCharacterEditor>();
            }
            // Stored even when the editor is already Active, in which case OpenInternal returns
            // without further changes.
            _cameFromSettings = fromSettings;
            Instance.OpenInternal();
        }

        void Awake()
        {
            Instance = this;
            // Turns off the GUI layout pass, so OnGUI receives no Layout events for this
            // component.
            useGUILayout = false;
        }

        void Start()
        {
            _input = FindFirstObjectByType<SwingInput>();
            // Puts the saved skin on the player when the game starts, before any editing.
            ApplyToPlayer(SwingCharacterSkin.Load());
        }

        /// <summary>
        /// The order matters: the draft must exist before CreatePreview applies it to the rig, and
        /// Active is set only after the preview, paint and closet are ready. The draft is a clone,
        /// so edits leave the saved skin untouched until Close(true).
        /// </summary>
        void OpenInternal()
        {
            if (Active) return;
            _draft = SwingCharacterSkin.Load().Clone();
            _undo.Clear(); _redo.Clear();
            _region = 0; _side = 0; _focus = 0; _colorSlot = 0;
            _brushColor = Palette[0];
            _studioZoomPercent = 70f;
            _modelPaint = true; _lockPart = true;
            _appearanceOpen = false;
            _padKey = null; _lastPaintKey = null;
            _viewPreset = 0;
            CreatePreview();
            LoadPaint(true);
            if (_featureSuits) ShowSuperSuits();
            if (FirstCloset)
            {
                OpenFirstCloset();
                // ClosetStyle 3 and above opens the real closet on top of the first closet.
                if (ClosetStyle >= 3) OpenRealCloset();
            }
            Active = true;
            if (!_input) _input = FindFirstObjectByType<SwingInput>();
            if (_input) _input.SetSettingsOpen(false);
            SyncInputOwnership();
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        void Close(bool apply)
        {
            // Runs before Save and before DestroyPreview, which destroys the paint texture and
            // clears its pixel buffers.
            FlushPaint(true);
            // Close(false) discards the draft, and the saved skin stays as it was.
            if (apply)
            {
                SwingCharacterSkin.Save(_draft);
                ApplyToPlayer(_draft);
            }
            Active = false;
            _featureSuits = false;
            if (_input) _input.SetCharacterStudioInput(false, false, false);
            DestroyPreview();
            if (_cameFromSettings && SwingSettingsMenu.Instance)
            {
                // Settings was open behind - hand back to it, not the game.
                SwingSettingsMenu.Instance.ReopenFromCharacterEditor();
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
            else
            {
                // Outside the settings hand-back, the cursor and settings input stay on only if
                // the home screen is active.
                if (_input) _input.SetSettingsOpen(SwingHomeScreen.Active);
                Cursor.visible = SwingHomeScreen.Active;
            }
        }

        void CreatePreview()
        {
            // Any earlier preview is torn down first. If the studio's Enter fails, the rig and
            // camera stay null, so no pick meshes are built and TryModelHit returns false.
            DestroyPreview();
            if (!_studio) _studio = GetComponent<SwingCharacterStudio>();
            if (!_studio) _studio = gameObject.AddComponent<SwingCharacterStudio>();
            if (!_studio.Enter()) return;

            _previewRig = _studio.Rig;
            _previewCamera = _studio.GameplayCamera;
            SwingCharacterSkin.Apply(_previewRig, _draft);
            BuildPickMeshes();
            _studio.SetPaintMode(_modelPaint);
        }

        static void ResetNeutralPose(SwingProceduralRig rig)
        {
            // Clears the local rotation of every descendant, inactive ones included, then puts the
            // root at the origin turned 180° about Y.
            foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
                if (t != rig.transform) t.localRotation = Quaternion.identity;
            rig.transform.localPosition = Vector3.zero;
            rig.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        }

        void DestroyPreview()
        {
            if (_paint) Destroy(_paint);
            _paint = null; _paintPixels = null; _composedPixels = null;
            if (_studio) _studio.Exit();
            _pickMeshes.Clear();
            _previewRig = null; _previewCamera = null;
        }

        static void SetLayer(Transform root, int layer)
        {
            // Includes inactive children, so parts that are hidden now also change layer.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
        }

        /// <summary>
        /// Builds one pick mesh per submesh of each renderer that has a SwingCharacterPart above it
        /// and a shared mesh, and records each key's size.
        /// </summary>
        void BuildPickMeshes()
        {
            _pickMeshes.Clear();
            if (!_previewRig) return;
            foreach (Renderer renderer in _previewRig.GetComponentsInChildren<Renderer>(true))
            {
                SwingCharacterPart part = renderer.GetComponentInParent<SwingCharacterPart>();
                if (!part) continue;
                MeshFilter mf = renderer.GetComponent<MeshFilter>();
                if (!mf || !mf.sharedMesh) continue;
                Mesh mesh = mf.sharedMesh;
                Bounds rb = renderer.bounds;
                // The size is the average of the world bounds' three sides, at least 0.01; bounds
                // of 0.3, 0.6 and 0.3 give 0.4. Each chest submesh sets _referenceExtent, so the
                // last chest renderer found decides it.
                float extent = Mathf.Max(0.01f, (rb.size.x + rb.size.y + rb.size.z) / 3f);
                // Read once per renderer; all of its submesh entries share these arrays and differ
                // only in their triangle lists.
                Vector3[] verts = mesh.vertices;
                Vector2[] uvs = mesh.uv;
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    _surfaceExtent[part.KeyAt(s)] = extent;
                    if (part.region == SwingCharacterRegion.Chest) _referenceExtent = extent;
                }
                for (int s = 0; s < mesh.subMeshCount; s++)
                    _pickMeshes.Add(new PickMesh
                    {
                        transform = renderer.transform, key = part.KeyAt(s),
                        vertices = verts, uv = uvs, triangles = mesh.GetTriangles(s)
                    });
            }
            DumpPickDiagnostic();
        }

        // Logs each pick mesh once per open: its key, UV and triangle counts, the UV range it
        // covers and whether it can be painted.
        void DumpPickDiagnostic()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("[SWING] pick meshes: ").Append(_pickMeshes.Count).Append('\n');
            for (int i = 0; i < _pickMeshes.Count; i++)
            {
                PickMesh p = _pickMeshes[i];
                // A pick mesh with no UV array prints -1, and with no UVs its ranges stay at their
                // starting 1.00..0.00.
                int n = p.uv == null ? -1 : p.uv.Length;
                float v0 = 1f, v1 = 0f, uLo = 1f, uHi = 0f;
                if (n > 0)
                    for (int u = 0; u < p.uv.Length; u++)
                    {
                        v0 = Mathf.Min(v0, p.uv[u].y); v1 = Mathf.Max(v1, p.uv[u].y);
                        uLo = Mathf.Min(uLo, p.uv[u].x); uHi = Mathf.Max(uHi, p.uv[u].x);
                    }
                sb.Append("  ").Append(p.key).Append("  uv=").Append(n)
                  .Append("  tris=").Append(p.triangles == null ? -1 : p.triangles.Length / 3)
                  .Append("  u=").Append(uLo.ToString("F2")).Append("..").Append(uHi.ToString("F2"))
                  .Append("  v=").Append(v0.ToString("F2")).Append("..").Append(v1.ToString("F2"))
                  .Append("  canPaint=").Append(CanModelPaint(p.key)).Append('\n');
            }
            Debug.Log(sb.ToString());
        }

        void UpdatePreviewCamera()
        {
            // The studio owns its fixed camera.
        }

        bool CanModelPaint(string key)
        {
            // With the part lock off, any key can be painted; with it on, only keys listed by
            // Targets().
            if (!_lockPart) return true;
            var targets = Targets();
            for (int i = 0; i < targets.Count; i++) if (targets[i].key == key) return true;
            return false;
        }

        bool TryModelHit(Vector2 viewport, out string key, out Vector2 uv)
        {
            key = null; uv = Vector2.zero;
            if (!_modelPaint || !_previewCamera) return false;

            // A ray through the preview camera, tested against every paintable pick mesh; the
            // nearest hit gives the key and the interpolated UV.
            Ray ray = _previewCamera.ViewportPointToRay(new Vector3(
                Mathf.Clamp01(viewport.x), Mathf.Clamp01(viewport.y), 0f));
            for (int i = 0; i < _pickMeshes.Count; i++)
                if (!_pickMeshes[i].transform) { BuildPickMeshes(); break; }
            float bestDistance = float.PositiveInfinity;
            for (int m = 0; m < _pickMeshes.Count; m++)
            {
                PickMesh pick = _pickMeshes[m];
                if (!pick.transform || !CanModelPaint(pick.key)) continue;
                if (pick.uv == null || pick.uv.Length == 0) continue;
                Matrix4x4 w2l = pick.transform.worldToLocalMatrix;
                // The ray is moved into each mesh's local space because vertices are local; hit
                // distances are compared in world space, since local t values differ between
                // transforms with different scales.
                Vector3 from = w2l.MultiplyPoint3x4(ray.origin);
                Vector3 dir = w2l.MultiplyVector(ray.direction);
                int[] tris = pick.triangles;
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                    // Triangles that index past the UV array are skipped.
                    if (a >= pick.uv.Length || b >= pick.uv.Length || c >= pick.uv.Length) continue;
                    if (!RayTriangle(from, dir, pick.vertices[a], pick.vertices[b], pick.vertices[c],
                            out float dist, out float bU, out float bV)) continue;
                    Vector3 hit = from + dir * dist;
                    float distance = Vector3.Distance(ray.origin, pick.transform.TransformPoint(hit));
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    key = pick.key;
                    // Barycentric weights: c0 goes to vertex a. For bU = 0.25 and bV = 0.25, c0 =
                    // 0.5, so the UV is half a's plus a quarter each of b's and c's.
                    float c0 = 1f - bU - bV;
                    uv = pick.uv[a] * c0 + pick.uv[b] * bU + pick.uv[c] * bV;
                }
            }
            return key != null;
        }

        /// <summary>
        /// Möller–Trumbore ray-triangle test: u and v are barycentric coordinates of the hit, and t
        /// is its distance along direction.
        /// </summary>
        static bool RayTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c,
            out float t, out float u, out float v)
        {
            t = u = v = 0f;
            Vector3 edge1 = b - a, edge2 = c - a;
            Vector3 pvec = Vector3.Cross(direction, edge2);
            float det = Vector3.Dot(edge1, pvec);
            // A near-zero determinant means the ray runs parallel to the triangle. Taking the
            // absolute value means neither face is culled.
            if (Mathf.Abs(det) < 1e-7f) return false;
            float inv = 1f / det;
            Vector3 tvec = origin - a;
            u = Vector3.Dot(tvec, pvec) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qvec = Vector3.Cross(tvec, edge1);
            v = Vector3.Dot(direction, qvec) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(edge2, qvec) * inv;
            // Only hits in front of the origin count.
            return t > 0f;
        }

        bool PaintModelAt(Vector2 viewport)
        {
            // A miss clears _lastPaintKey; a hit switches the pad's key before painting at the UV.
            if (!TryModelHit(viewport, out string key, out Vector2 uv)) { _lastPaintKey = null; return false; }
            SwitchPadKey(key);
            PaintAt(uv);
            return true;
        }

        void Update()
        {
            if (!Active) return;
            // While a closet is showing and the library is closed, only the closet reads input.
            if (FirstCloset && !_appearanceOpen)
            {
                // The closet reads its own input; the pointer rests where it was left.
                SwingPointer.Rest();
                if (ClosetStyle >= 3) ReadRealCloset();
                else ReadFirstCloset();
                // Reading the closet can close the editor, so Active is checked again.
                if (Active)
                {
                    _lastMouse = Input.mousePosition;
                    UpdatePreviewCamera();
                }
                return;
            }
            SwingPointer.Update(_uiScale, _screenUiW, _screenUiH);
            if (_appearanceOpen)
            {
                // Escape or the pad's east button closes the library, and it scrolls in the same
                // frame.
                if (Input.GetKeyDown(KeyCode.Escape)) CloseAppearanceLibrary();
                var ap = UnityEngine.InputSystem.Gamepad.current;
                if (ap != null && ap.buttonEast.wasPressedThisFrame) CloseAppearanceLibrary();
                ScrollAppearance();
                return;
            }
            // Editing input is read in a fixed order: keys, lift keys, pad, pointer paint, then
            // mouse orbit.
            ReadKeyboard();
            ReadLiftKeys();
            ReadPad();
            ReadPointerPaint();
            ReadMouseOrbit();
            UpdatePreviewCamera();
        }

        void ReadKeyboard()
        {
            bool command = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            // Ctrl or Command with Z undoes, and with Shift held it redoes. Returning skips the
            // other keys this frame.
            if ((command) && Input.GetKeyDown(KeyCode.Z))
            {
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) Redo(); else Undo();
                return;
            }
            if ((command) && Input.GetKeyDown(KeyCode.Y)) { Redo(); return; }
            // Escape closes and applies the draft.
            if (Input.GetKeyDown(KeyCode.Escape)) { Close(true); return; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) MoveFocus(-1);
            if (Input.GetKeyDown(KeyCode.DownArrow)) MoveFocus(1);
            if (Input.GetKeyDown(KeyCode.LeftArrow)) Nudge(-1);
            if (Input.GetKeyDown(KeyCode.RightArrow)) Nudge(1);
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space)) ActivateFocus();
            // Any key press marks the keyboard, not the pad, as the last input.
            if (Input.anyKeyDown) _padLast = false;
        }

        void ScrollAppearance()
        {
            // Nothing scrolls when the content fits, that is, when travel is zero or less.
            if (_appearanceTravel <= 0) return;
            float dt = Time.unscaledDeltaTime;
            float delta = 0f;
            delta -= Input.mouseScrollDelta.y * _appearanceRow;
            if (Input.GetKeyDown(KeyCode.DownArrow)) delta += _appearanceRow;
            if (Input.GetKeyDown(KeyCode.UpArrow)) delta -= _appearanceRow;
            if (Input.GetKeyDown(KeyCode.PageDown)) delta += _appearancePage;
            if (Input.GetKeyDown(KeyCode.PageUp)) delta -= _appearancePage;
            var pad = UnityEngine.InputSystem.Gamepad.current;
            if (pad != null)
            {
                float stick = pad.rightStick.ReadValue().y;
                // Stick up lowers the scroll offset. For a 0.5 stick at 60 fps, delta falls by 0.5
                // × (1/60) × PadScrollSpeed.
                if (Mathf.Abs(stick) > 0.18f) { _padLast = true; delta -= stick * dt * PadScrollSpeed; }
                float trigger = pad.rightTrigger.ReadValue(), zoom = pad.leftTrigger.ReadValue();
                // The right trigger scrolls down and the left trigger scrolls up, each past a 0.08
                // dead zone.
                if (trigger > 0.08f || zoom > 0.08f) { _padLast = true; delta += (trigger - zoom) * dt * PadScrollSpeed; }
                var dpad = pad.dpad.ReadValue();
                int st = Mathf.Abs(dpad.y) > 0.55f ? (int)Mathf.Sign(dpad.y) : 0;
                // The d-pad steps one row only when its direction changes from the last frame, so
                // holding it does not repeat.
                if (st != 0 && st != _appearanceStep) { _padLast = true; delta -= st * _appearanceRow; }
                _appearanceStep = st;
            }
            // The offset is clamped between 0 and the full travel.
            if (delta != 0f) _appearanceScroll.y = Mathf.Clamp(_appearanceScroll.y + delta, 0f, _appearanceTravel);
        }

        void ReadLiftKeys()
        {
            // E raises and Q lowers; holding both cancels out. The move scales with unscaled frame
            // time, so it runs the same while the game is paused.
            float dir = (Input.GetKey(KeyCode.E) ? 1f : 0f) - (Input.GetKey(KeyCode.Q) ? 1f : 0f);
            if (dir != 0f && _studio) _studio.Raise(dir * Time.unscaledDeltaTime * PadLiftSpeed);
        }
    }
}
