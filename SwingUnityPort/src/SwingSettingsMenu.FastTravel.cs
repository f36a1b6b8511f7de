/*
 * Runs the world-map side of the settings window. It opens and closes the window and the map,
 * draws boats, the marina and the carrier over the map image, reads pad, keyboard and mouse into
 * per-frame map requests, builds the list of places, and fast travels to the pinned one. MapInput
 * compares each button with its _prev field and turns held buttons into one-shot flags and rates.
 * StepMapView then spends the wheel, trigger and stick parts of those on _mapZoom and _mapCenter.
 * BuildPlaces refills _places, Pin stores an index into it in _placePinned, and TravelToPin reads
 * that index back, so the index only holds for the list as last built. SetOpen and SetMap both
 * recompute the input's settings-open flag from the window, the map, the pause menu and the home
 * screen.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// <summary>
    /// The settings window. This is one part of it: the world map, with its
    /// list of places and fast travel to the pinned one.
    /// </summary>
    public sealed partial class SwingSettingsMenu : MonoBehaviour
    {
        /// <summary>
        /// False while there is no Instance. It reports the window only; the map's own state is in
        /// _mapOpen.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance._open;

        /// <summary>
        /// Both public entries go through SetOpen(true), so calling one while the window is already
        /// open does not run the fresh-open steps again.
        /// </summary>
        public void ReopenFromCharacterEditor() => SetOpen(true);

        public void OpenPanel() => SetOpen(true);

        private void SetOpen(bool v)
        {
            // was keeps the old state, so the reset and the close steps run only on an actual
            // change.
            bool was = _open;
            _open = v;
            // The input may not be resolved yet. Resolve is tried first, and if input is still
            // missing the flag is simply not sent.
            if (!input) Resolve();
            // The flag stays on while any of these screens is up, so closing the window with the
            // map still open keeps it set.
            if (input) input.SetSettingsOpen(v || _mapOpen || SwingPauseMenu.Up || SwingHomeScreen.Active);
            if (v)
            {
                // Selection and scroll reset on every open call, even a repeated one; RealReset
                // runs only when the window was shut before.
                _sel = 0;
                _scroll = Vector2.zero;
                if (!was) RealReset();
            }
            else if (was)
            {
                // Army options are flushed before RealClosed, and only when the window was open,
                // so closing a shut window does nothing.
                SwingArmyOptions.Flush();
                RealClosed();
            }
            // If the remembered tab is not shown at the moment, the window opens on the "game" tab
            // instead.
            if (v && !TabShown(_group)) _group = "game";
            if (v && !was)
            {
                _openedFrame = Time.frameCount;
                // The buttons already held when it opens do not count as presses.
                var pad = Gamepad.current;
                if (pad != null)
                {
                    // Recording these as already held means the first edge test sees no press, so
                    // a button still down from the action that opened the window does not act
                    // inside it. Without a pad the old values stay.
                    _prevA = pad.buttonSouth.isPressed;
                    _prevB = pad.buttonEast.isPressed;
                    _prevLB = pad.leftShoulder.isPressed;
                    _prevRB = pad.rightShoulder.isPressed;
                }
            }
        }

        /// <summary>
        /// Keeps one 1×1 texture per colour. The "&amp;&amp; t" test is Unity's destroyed-object
        /// check, so a destroyed texture is built again and replaces its entry. HideAndDontSave
        /// keeps it out of the hierarchy and out of saving.
        /// </summary>
        private Texture2D Tex(Color c)
        {
            if (_tex.TryGetValue(c, out var t) && t) return t;
            t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            _tex[c] = t;
            return t;
        }

        private void Fill(Rect r, Color c)
        {
            GUI.DrawTexture(r, Tex(c));
        }

        private void Frame(Rect r, Color c)
        {
            // Four one-pixel strips along the inside edges of r; the corner pixels are drawn
            // twice.
            Fill(new Rect(r.x, r.y, r.width, 1f), c);
            Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), c);
            Fill(new Rect(r.x, r.y, 1f, r.height), c);
            Fill(new Rect(r.xMax - 1f, r.y, 1f, r.height), c);
        }

        // Playing from a chapter takes a second press within three seconds.
        private bool PlayArmed(int chapter)
        {
            // True only for a second press on the same chapter within 3 s, and that press disarms
            // it. Chapter 2 pressed at 10.0 s and again at 12.5 s gives true; the second press at
            // 13.5 s would instead arm it again and return false.
            if (_playArmed == chapter && Time.unscaledTime - _playArmedAt <= 3f)
            {
                _playArmed = -1;
                return true;
            }
            // A different chapter, or a press that comes too late, arms this chapter and posts the
            // prompt with a fresh time.
            _playArmed = chapter;
            _playArmedAt = Time.unscaledTime;
            _travelNote = "press again to play from " + SwingStoryGuide.ChapterName(chapter).ToLowerInvariant();
            _travelNoteAt = Time.unscaledTime;
            return false;
        }


        // === THE WORLD MAP ====================================================
        private static float MapScale
        {
            get
            {
                // 1 up to a 1080-pixel-high screen, then in proportion: 2160 gives 2, while 720
                // still gives 1.
                return Mathf.Max(1f, Screen.height / 1080f);
            }
        }

        private void SetMap(bool open)
        {
            // No-op when nothing changes, so the opening resets below run only on a real open.
            if (open == _mapOpen) return;
            _mapOpen = open;
            MapShowing = open;
            if (open)
            {
                SwingMap.Ensure();
                _placesAt = -10f;
                _placeSel = -1;
                // Cleared on every opening so BuildPlaces may try SwingSkyStop.Build once more for
                // this opening.
                _skyTried = false;
                // The map opens fully zoomed out, centred on the city, with the centre clamped for
                // that zoom.
                _mapZoom = MapZoomMin;
                _mapCenter = ClampMapCenter(SwingMap.CityRect01.center);
            }
            if (open)
            {
                _dropSel = -1; _mapEnter = false; _mapTab = 0;
                _mapNav = 0;
            }
            // Screen takeover and the frozen spider sense follow the map's state both ways.
            MapTakesScreen(open);
            SwingSpiderSense.Frozen = open;
            if (!input) Resolve();
            // The same test as in SetOpen, but with the new map state passed in.
            if (input) input.SetSettingsOpen(_open || open || SwingPauseMenu.Up || SwingHomeScreen.Active);
            // On close, a menu the input still has open is shut as well.
            if (!open && input && input.MenuOpen) input.SetMenuOpen(false);
        }

        /// <summary>Opens the window on the map. Already open, or not possible now: false.</summary>
        public static bool OpenMap(bool missions = false)
        {
            var m = Instance;
            // Refuses when there is no instance, it is not built, the window itself is already
            // open, or the pause menu, a save, the title card or the home screen is up.
            if (m == null || !m._built || m._open || SwingPauseMenu.Showing || SwingSaveGame.Busy || SwingTitleCard.Up || SwingHomeScreen.Active) return false;
            m.SetMap(true);
            if (missions)
            {
                // The missions list opens at the top with nothing selected.
                m._drop = Drop.Missions; m._dropSel = -1; m._dropScroll = 0f;
            }
            return true;
        }

        private void DrawMapBoats(Rect img, Rect view, float U2, Color ink, Color halo)
        {
            SwingBoats.MapBoats(_mapBoats);
            // perPx is world units per image pixel, and world sizes divide by it to get pixels. A
            // span of 4000 with U2 = 1 on an 800-pixel image gives 5 units per pixel.
            float perPx = (SwingMap.MaxX - SwingMap.MinX) / U2 / Mathf.Max(1f, img.width);
            // The matrix is kept so that each rotated marker can be undone before the next one.
            Matrix4x4 keep = GUI.matrix;
            for (int i = 0; i < _mapBoats.Count; i++)
            {
                var boat = _mapBoats[i];
                float x = boat.at.x * U2, z = boat.at.z * U2;
                // Boats off the map's bounds, or outside the visible part of it, are skipped.
                if (x < SwingMap.MinX || x > SwingMap.MaxX || z < SwingMap.MinZ || z > SwingMap.MaxZ) continue;
                Vector2 at = W2S(img, x, z);
                if (!view.Contains(at)) continue;
                // A 50-unit boat at 5 units per pixel gives 10 px; the size always stays between 7
                // and 30 px.
                float size = Mathf.Clamp(boat.length / perPx, 7f, 30f);
                // Your own boat wins over ripper, and anything else is blue.
                Color tint = boat.mine ? new Color(1f, 0.55f, 0.1f)
                           : boat.ripper ? new Color(1f, 0.22f, 0.18f)
                           : new Color(0.2f, 0.52f, 0.92f);
                // On a turned map every heading gets 90° more so the arrows match the turned
                // image.
                GUIUtility.RotateAroundPivot(boat.yaw + (_mapTurned ? 90f : 0f), at);
                // The shadow copy is 1 px larger on each side and is drawn first, under the tint.
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                GUI.DrawTexture(new Rect(at.x - size * 0.5f - 1f, at.y - size * 0.5f - 1f, size + 2f, size + 2f),
                                SwingMap.Arrow, ScaleMode.StretchToFill, true);
                GUI.color = tint;
                GUI.DrawTexture(new Rect(at.x - size * 0.5f, at.y - size * 0.5f, size, size),
                                SwingMap.Arrow, ScaleMode.StretchToFill, true);
                // The matrix is restored before the label, so the text is not rotated.
                GUI.matrix = keep;
                GUI.color = Color.white;
                // The RIPPER label appears only on someone else's ripper, and never in the noir
                // pass.
                if (boat.ripper && !boat.mine && !_noirPass)
                    Haloed(new Rect(at.x + size * 0.5f + 3f, at.y - 8f, 120f, 16f), "RIPPER", 10, tint, halo);
            }
            GUI.color = Color.white;
            if (!_noirPass && SwingBoats.MarinaAt(out Vector3 marina))
            {
                Vector2 m = W2S(img, marina.x * U2, marina.z * U2);
                if (view.Contains(m))
                {
                    MapPin(m, 28f, new Color(0.1f, 0.45f, 0.95f));
                    Haloed(new Rect(m.x + 10f, m.y - 24f, 120f, 18f), "MARINA", 12, ink, halo);
                }
            }
            // The carrier hull is drawn in the noir pass too; only its pin and label are left out
            // there.
            if (SwingCarrier.At(out Vector3 deck, out _))
            {
                Vector2 c = W2S(img, deck.x * U2, deck.z * U2);
                if (view.Contains(c))
                {
                    // The hull is a rectangle sized from fixed world lengths, with a floor of 16
                    // by 5 px so it stays visible when zoomed out.
                    float length = Mathf.Max(16f, 333f / perPx);
                    float beam = Mathf.Max(5f, 62f / perPx);
                    GUIUtility.RotateAroundPivot(SwingCarrier.Heading + (_mapTurned ? 90f : 0f), c);
                    GUI.color = new Color(0f, 0f, 0f, 0.8f);
                    GUI.DrawTexture(new Rect(c.x - beam * 0.5f - 1f, c.y - length * 0.5f - 1f, beam + 2f, length + 2f), Texture2D.whiteTexture);
                    GUI.color = new Color(0.44f, 0.48f, 0.52f, 1f);
                    GUI.DrawTexture(new Rect(c.x - beam * 0.5f, c.y - length * 0.5f, beam, length), Texture2D.whiteTexture);
                    GUI.matrix = keep;
                    GUI.color = Color.white;
                    if (!_noirPass)
                    {
                        MapPin(c, 28f, new Color(0.42f, 0.54f, 0.68f));
                        Haloed(new Rect(c.x + 10f, c.y - 24f, 140f, 18f), "CARRIER", 12, ink, halo);
                    }
                }
            }
        }

        private void MapPin(Vector2 p, float size, Color tint)
        {
            // p is the pin's tip: the image sits above it, and a faint shadow is offset 2 px down
            // and right.
            GUI.color = new Color(0f, 0f, 0f, 0.25f);
            GUI.DrawTexture(new Rect(p.x - size * 0.5f + 2f, p.y - size + 2f, size, size), SwingMap.Pin, ScaleMode.StretchToFill, true);
            GUI.color = tint;
            GUI.DrawTexture(new Rect(p.x - size * 0.5f, p.y - size, size, size), SwingMap.Pin, ScaleMode.StretchToFill, true);
            GUI.color = Color.white;
        }

        // Text with a one-pixel halo all round it.
        private void Haloed(Rect r, string text, int size, Color ink, Color halo)
        {
            // Eight copies in the halo colour at each one-pixel offset, then the ink copy on top.
            GUIStyle back = Mono(size, halo, FontStyle.Bold, TextAnchor.MiddleLeft);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (dx != 0 || dy != 0)
                        GUI.Label(new Rect(r.x + dx, r.y + dy, r.width, r.height), text, back);
            GUI.Label(r, text, Mono(size, ink, FontStyle.Bold, TextAnchor.MiddleLeft));
        }

        // Zoomed out no further than the city filling the view.
        private static float MapZoomMin
        {
            get
            {
                Rect city = SwingMap.CityRect01;
                // The zoom at which the city fills the view on the axis that fits first. A city
                // 0.4 wide and 0.25 high gives min(2.5, 4) = 2.5. Sizes under 0.05 count as 0.05,
                // and the result is held to 1..MapZoomMax.
                return Mathf.Clamp(Mathf.Min(1f / Mathf.Max(0.05f, city.width), 1f / Mathf.Max(0.05f, city.height)), 1f, MapZoomMax);
            }
        }

        private Vector2 ClampMapCenter(Vector2 c)
        {
            // At zoom z the view spans 1/z of the map, so the centre keeps half of that from each
            // edge. At zoom 2 it stays within 0.25..0.75, and at zoom 1 it is pinned at 0.5.
            float half = 0.5f / _mapZoom;
            return new Vector2(Mathf.Clamp(c.x, half, 1f - half), Mathf.Clamp(c.y, half, 1f - half));
        }

        // Zooms so that the point under the anchor stays where it is.
        private void ZoomMap(Rect view, Vector2 anchor, float factor)
        {
            float from = _mapZoom;
            float to = Mathf.Clamp(from * factor, MapZoomMin, MapZoomMax);
            // Already at a limit: nothing changes, the centre included.
            if (Mathf.Approximately(from, to)) return;
            Vector2 off = anchor - view.center;
            // under is the map point at the anchor before the change; the new centre puts that
            // same point back under it. For a 1000-px view, an anchor 200 px right of centre, zoom
            // 2 to 4 and centre 0.5: under = 0.6 and the new centre is 0.55.
            Vector2 under = _mapCenter + new Vector2(off.x / (view.width * from), off.y / (view.height * from));
            _mapZoom = to;
            _mapCenter = ClampMapCenter(under - new Vector2(off.x / (view.width * to), off.y / (view.height * to)));
        }

        private void StepMapView(Rect baseR, Vector2 ptr, bool overMap)
        {
            // dt is capped at 0.05 s so one long frame cannot make a jump in zoom, pan or list
            // scroll.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            Vector2 anchor = overMap ? ptr : baseR.center;
            // Over an open list the wheel scrolls the list instead.
            if (_drop != default(Drop) && _dropPanel.Contains(ptr) && Mathf.Abs(_mapWheel) > 0.01f)
            {
                // 44 px per wheel notch. The wheel is used up here so it does not also zoom.
                _dropScroll -= _mapWheel * 44f;
                _mapWheel = 0f;
            }
            if (Mathf.Abs(_mapWheel) > 0.01f)
            {
                // 1.2× per notch, and only with the pointer over the map; elsewhere the wheel is
                // dropped.
                if (overMap) ZoomMap(baseR, anchor, Mathf.Pow(1.2f, _mapWheel));
                _mapWheel = 0f;
            }
            // A rate: the factor is 2.4^(trig·dt), so a full pull held for one second multiplies
            // zoom by 2.4 however the frames fall. It zooms about the pointer only while the pad
            // owns the pointer.
            if (Mathf.Abs(_mapTrig) > 0.05f)
                ZoomMap(baseR, SwingPointer.PadOwns ? anchor : baseR.center, Mathf.Pow(2.4f, _mapTrig * dt));
            // With a list open the stick scrolls it and does not pan.
            if (_drop != default(Drop))
            {
                if (Mathf.Abs(_mapStick.y) > 0.2f)
                    _dropScroll = Mathf.Clamp(_dropScroll - _mapStick.y * 900f * dt, 0f, _dropMax);
                _mapStick = Vector2.zero;
            }
            if (_mapStick.sqrMagnitude > 0.02f)
            {
                // 700 px/s at full stick. y is negated because stick up is positive but GUI y
                // grows downward.
                Vector2 step = new Vector2(_mapStick.x, -_mapStick.y) * 700f * dt;
                // On a turned map the step is rotated a quarter turn to match the image.
                Vector2 turned = _mapTurned ? new Vector2(step.y, -step.x) : step;
                // Pixels become map units by dividing by view size times zoom, so on-screen pan
                // speed is the same at every zoom.
                _mapCenter += new Vector2(turned.x / (baseR.width * _mapZoom), turned.y / (baseR.height * _mapZoom));
            }
            // Clamped every frame, because the zoom may have moved the allowed range.
            _mapCenter = ClampMapCenter(_mapCenter);
        }

        private void MapInput()
        {
            float s = MapScale;
            // The pointer works in scaled GUI space: screen size divided by MapScale.
            SwingPointer.Update(s, Screen.width / s, Screen.height / s);
            var pad = Gamepad.current;
            var kb = Keyboard.current;
            bool up = (pad != null && pad.dpad.up.isPressed) || (kb != null && kb.upArrowKey.isPressed);
            bool down = (pad != null && pad.dpad.down.isPressed) || (kb != null && kb.downArrowKey.isPressed);
            bool enter = kb != null && (kb.enterKey.isPressed || kb.numpadEnterKey.isPressed);
            bool travel = (pad != null && pad.buttonWest.isPressed) || enter;
            bool clear = pad != null && pad.buttonNorth.isPressed;
            bool back = pad != null && pad.buttonEast.isPressed;
            bool lt = (pad != null && pad.leftShoulder.isPressed) || (kb != null && (kb.leftArrowKey.isPressed || kb.leftBracketKey.isPressed));
            bool rt = (pad != null && pad.rightShoulder.isPressed) || (kb != null && (kb.rightArrowKey.isPressed || kb.rightBracketKey.isPressed));
            // Holding a direction repeats; the first step still comes at once.
            float now = Time.unscaledTime;
            // A fresh press steps at once and waits MapNavDelay. Holding one direction alone then
            // steps every MapNavRepeat, and holding both stops it.
            if (up && !_prevMapUp) { _mapNav = -1; _mapNavNext = now + MapNavDelay; }
            else if (down && !_prevMapDown) { _mapNav = 1; _mapNavNext = now + MapNavDelay; }
            else if (up != down && now >= _mapNavNext) { _mapNav = up ? -1 : 1; _mapNavNext = now + MapNavRepeat; }

            // X is not only a controller thing, and on a keyboard Enter travels as well.
            if (travel && !_prevMapX) { _mapTravel = true; _mapEnter = enter; }
            // Each action fires only on the frame its button goes down, by comparison with last
            // frame's state.
            if (clear && !_prevMapY) _mapClear = true;
            // B closes the map directly, here in the input pass.
            if (back && !_prevMapB) SetMap(false);
            if (lt && !_prevMapL) _mapTab = -1;
            if (rt && !_prevMapR) _mapTab = 1;
            // Previous states are stored after all the edge tests, ready for the next frame.
            _prevMapUp = up; _prevMapDown = down; _prevMapX = travel; _prevMapY = clear; _prevMapB = back;
            _prevMapL = lt; _prevMapR = rt;

            // Zoom: the triggers, or + and - on a keyboard. The trigger is a speed, not a step:
            // the longer it is pulled, the faster the map changes.
            float want = pad != null ? pad.rightTrigger.ReadValue() - pad.leftTrigger.ReadValue() : 0f;
            if (kb != null)
            {
                if (kb.equalsKey.isPressed || kb.numpadPlusKey.isPressed) want += 1f;
                if (kb.minusKey.isPressed || kb.numpadMinusKey.isPressed) want -= 1f;
            }
            // Sources add up: a right trigger at 0.6 with "-" held gives -0.4.
            _mapTrig = want;

            Vector2 stick = pad != null ? pad.rightStick.ReadValue() : Vector2.zero;
            // Dead zone of 0.18 on the stick's length; below it there is no pan.
            _mapStick = stick.magnitude > 0.18f ? stick : Vector2.zero;

            bool heldRB = pad != null && pad.rightShoulder.isPressed;
            bool heldT = kb != null && kb.tKey.isPressed;
            _prevMapRB = heldRB; _prevMapT = heldT;

            // The wheel builds up, each frame's delta held to ±3, until StepMapView spends it.
            _mapWheel += Mathf.Clamp(Input.mouseScrollDelta.y, -3f, 3f);
            if (Input.GetMouseButtonDown(1)) _mapClear = true;
        }

        private void BuildPlaces()
        {
            // Rebuilt from scratch. The order of the rows is the order of the groups, and any
            // stored index such as _placePinned points into this order.
            _places.Clear();
            // A row for something this city does not have, and why.
            void Missing(string group, string name, string why, Color tint)
            {
                // A Missing row has a why and no position.
                _places.Add(new Place { group = group, name = name, note = "",
                    why = why, tint = tint, label = name.ToLowerInvariant() });
            }
            // A zero spawn source is taken as no home, so no row is added.
            if (SwingApartment.SpawnSource != Vector3.zero)
                FromGame("LOCATIONS", "HOME", "the apartment", SwingRoomStart.HomeWorld, exact: true, tint: CCyan);
            if (SwingGunRange.Built)
                FromGame("LOCATIONS", "GUN RANGE", "range and shoot house", SwingGunRange.Door, exact: true, tint: CRange);
            if (SwingAlleyCourse.BlockBuilt)
                FromGame("LOCATIONS", "THE ALLEY", "the free-run course", SwingAlleyCourse.MissionStart, exact: true, tint: CCourse);
            // Times Square is always listed. Its fixed point is divided by U, like the warehouse
            // and the stations.
            FromGame("LOCATIONS", "TIMES SQUARE", "", new Vector3(0f, 0f, -950f) / U, tint: CWaypoint);
            if (SwingBoats.MarinaAt(out Vector3 marinaAt))
                FromGame("LOCATIONS", "MARINA", "boats to take · the ripper", marinaAt, exact: true, tint: CMarina);
            if (SwingCarrier.At(out _, out Vector3 carrierAt))
                FromGame("LOCATIONS", "CARRIER", "USS Swing · F/A-18E and F-35C to fly",
                         carrierAt, exact: true, tint: CCarrier);
            if (SwingSpace.Active && SwingSpace.Discovered && !NoirMap)
                FromGame("LOCATIONS", "SPACE SHIP", "4,200 m up · no gravity",
                         SwingSpace.HangarDeck, exact: true, tint: new Color(0.55f, 0.82f, 1f));
            FromGame("LOCATIONS", "WAREHOUSE", "armed men inside", SwingWarehouseDistrict.Location / U, tint: CWarehouse);
            if (SwingRazor.StandBy(out Vector3 razorAt))
                FromGame("LOCATIONS", "THE RAZOR",
                         SwingRazor.AtHome ? "320 mph · in the warehouse, armed men round it"
                                           : "320 mph · where you left it",
                         razorAt, exact: true, tint: new Color(1f, 0.32f, 0.05f));
            if (SwingDam.Built)
                FromGame("LOCATIONS", "THE DAM", "restricted · the bridge", SwingDam.BridgeCityEnd, exact: true, tint: CDam);
            if (SwingRock.Built && SwingRock.Mark("dock", out Vector3 rockDock, out _))
                FromGame("LOCATIONS", "SWING DISTRICT CORRECTIONAL FACILITY", "the island prison · the dock", rockDock, exact: true, tint: CRock);
            if (SwingZooLand.Built)
                FromGame("LOCATIONS", "SWING CITY ZOO", "the zoo · the entrance plaza", SwingZooPlan.Gate, exact: true, tint: CZoo);
            if (SwingBoats.FerryRunning && SwingPoliceFerry.WalkOn(out Vector3 ferryAt))
                FromGame("LOCATIONS", "POLICE FERRY", "to the island prison · all day",
                         ferryAt, exact: true, tint: CRock);
            // The jobs, in their own order, tinted for the side that gives them.
            if (SwingJobs.Opened && SwingJobs.All.Count > 0)
            {
                // The side is read once, so every job row shares one tint and note.
                bool sharkAll = SwingJobs.SideNow == SwingSides.Side.Shark;
                Color jobTint = sharkAll ? SwingUI.VillainC : SwingUI.HeroC;
                string jobView = sharkAll ? "the shark man's job" : "the colonel's job";
                string blockedByMission = SwingJobs.HeldWhy;
                string nowKey = SwingJobs.Now;
                for (int i = 0; i < SwingJobs.All.Count; i++)
                {
                    var j = SwingJobs.All[i];
                    bool done = SwingJobs.Passed(j);
                    // stay marks the job that is active now.
                    bool stay = nowKey != null && j.key == nowKey;
                    // The last job, while it is still shut, is offered as a test run.
                    if (j.key == "swing.job.turn" && !SwingJobs.TurnOpen
                        && blockedByMission == null)
                    {
                        var turnWhy = nowKey != null ? "finish the mission you're on first"
                                : j.ringAt == Vector3.zero ? "no place for it in this city"
                                : null;
                        _places.Add(new Place
                        {
                            @group = "JOBS", name = j.name, note = "after the other ten  ·  TEST: as if they were done, nothing saved",
                            why = turnWhy,
                            at = j.ringAt, exact = true, tint = jobTint,
                            label = j.name.ToLowerInvariant(), job = true, state = "TEST",
                            picked = () => { SwingJobs.TurnTest = true; }
                        });
                        continue;
                    }
                    // The tower job gets rows of its own.
                    if (j.key == "swing.job.apex.tower")
                    {
                        TowerPartRows(j, jobTint, blockedByMission, nowKey);
                        continue;
                    }
                    // For another job, HeldWhy comes first, then a job in progress, then a missing
                    // ring. For the active job only a missing ring gives a reason, "you're on it".
                    // The state label shows NOW before DONE before TO DO.
                    var why = !stay ? (blockedByMission
                            ?? (nowKey != null ? "finish the mission you're on first"
                            : j.ringAt == Vector3.zero ? "no place for it in this city" : null))
                        : (j.ringAt == Vector3.zero ? "you're on it" : null);
                    _places.Add(new Place
                    {
                        @group = "JOBS", name = j.name, note = jobView,
                        why = why,
                        at = j.ringAt, exact = true, tint = jobTint,
                        label = j.name.ToLowerInvariant(), job = true, done = done,
                        stay = stay, state = stay ? "NOW" : done ? "DONE" : "TO DO"
                    });
                }
            }
            string courseBest = Best("swing.course.bestTime.home", clock: true);
            if (SwingAlleyCourse.BlockBuilt)
                FromGame("ON FOOT", "FREE-RUN COURSE", courseBest,
                    SwingAlleyCourse.MissionStart, exact: true, tint: CCourse, story: "free-run course");
            else
                Missing("ON FOOT", "FREE-RUN COURSE", "no course in this city", CCourse);
            Color skyTint = new Color(1f, 0.55f, 0.15f);
            // Outside story mode it is always possible; in story mode it needs the saved stage to
            // be at least 5.
            bool skyPossible = !SwingSaveGame.InStory || PlayerPrefs.GetInt("swing.story.stage", 0) >= 5;
            // Tried once each time the map opens, while it still has no way up.
            if (!SwingSkyStop.Ready && skyPossible && !_skyTried)
            {
                _skyTried = true;
                SwingSkyStop.Build();
            }
            if (SwingSkyStop.Ready)
                FromGame("ON FOOT", "SKYDIVE", "the tallest tower · land on the target",
                    SwingSkyStop.Circle, exact: true, tint: skyTint, story: "skydive");
            else if (!skyPossible)
                _places.Add(new Place {
                    group = "ON FOOT", name = "SKYDIVE", note = "",
                    later = true, tint = skyTint, label = "skydive" });
            else
                Missing("ON FOOT", "SKYDIVE", "no tower to jump from", skyTint);
            if (SwingGunRange.Built)
            {
                FromGame("GUNNER", "SHOOTING LESSON",
                    Best("swing.range.lesson.bestScore", clock: false),
                    SwingGunRange.LessonRing, exact: true, tint: CRange, story: "shooting lesson");
                FromGame("GUNNER", "SHOOT HOUSE",
                    Best("swing.range.house.bestTime", clock: true),
                    SwingGunRange.HouseRing, exact: true, tint: CRange, story: "shoot house");
            }
            else
            {
                Missing("GUNNER", "SHOOTING LESSON", "no gun range in this city", CRange);
                Missing("GUNNER", "SHOOT HOUSE", "no gun range in this city", CRange);
            }
            if (SwingOverwatch.Nest.HasValue)
                FromGame("GUNNER", "SNIPER LESSON",
                    SwingOverwatch.BestText,
                    SwingOverwatch.Nest.Value, exact: true, tint: CRange, story: "sniper lesson");
            else
                Missing("GUNNER", "SNIPER LESSON", "no roof for it in this city", CRange);
            if (SwingSpeedRun.Start0.HasValue)
                FromGame("SPEED", "SPEED RUN", SwingSpeedRun.BestText,
                    SwingSpeedRun.Start0.Value, exact: true,
                    tint: SwingAbilityWheel.ColourOf("SPEED"), story: "speed run");
            else
                Missing("SPEED", "SPEED RUN", "not laid out in this city",
                    SwingAbilityWheel.ColourOf("SPEED"));
            // One group header for each ability the wheel already has.
            var aw = SwingAbilityWheel.Instance;
            // An ability header has a null name and only a tint; NONE, GUNNER and SWING get none,
            // since they are listed or left out elsewhere.
            if (aw != null && aw.slots != null)
                foreach (var s in aw.slots)
                    if (s.ready && s.name != "NONE" && s.name != "GUNNER" && s.name != "SWING")
                        _places.Add(new Place { group = s.name, name = null, tint = s.tint });
            var origins = SwingSubway.Origins;
            // Stations are numbered from 1 in the order the subway gives them.
            for (int i = 0; i < origins.Count; i++)
                FromGame("SUBWAY", "STATION " + (i + 1), "",
                    new Vector3(origins[i].x, 0, origins[i].z) / U, tint: CStation);
        }

        private void TravelToPin()
        {
            // Does nothing without an active waypoint. motor is looked up once if it is missing.
            if (!SwingWaypoint.Active) return;
            if (!motor) motor = UnityEngine.Object.FindAnyObjectByType<SwingPlayerMotor>();
            // Already on it: there is nothing to travel to.
            if (_placePinned >= 0 && _placePinned < _places.Count && _places[_placePinned].stay)
            {
                _travelNote = "you're on " + (_places[_placePinned].name ?? "it").ToLowerInvariant() + " now";
                _travelNoteAt = Time.unscaledTime;
                return;
            }
            bool go; string why;
            // An exact pinned row goes through ToPlace. Anything else goes to the raw waypoint
            // target.
            if (_placePinned >= 0 && _placePinned < _places.Count && _places[_placePinned].exact)
                go = ToPlace(_places[_placePinned], out why);
            else
                go = SwingFastTravel.To(motor, SwingWaypoint.Target.x, SwingWaypoint.Target.y, out why);
            if (go)
            {
                // On success the waypoint and the pin are cleared, the map shuts, and the window
                // is asked to close.
                SwingWaypoint.Clear();
                _placePinned = -1;
                SetMap(false);
                _closeRequested = true;
            }
            else
            {
                // On failure the map stays open and shows the reason.
                _travelNote = "cannot fast travel: " + why;
                _travelNoteAt = Time.unscaledTime;
            }
        }

        private static System.Nullable<Vector3> TallestRoof()
        {
            var boxes = SwingCityBoxes.Boxes;
            // The highest box at least 30 by 30 that is not floor-only; on a tie the first one
            // wins.
            int best = -1; float top = float.MinValue;
            for (int i = 0; i < boxes.Count; i++)
            {
                var b = boxes[i];
                if (b.floorOnly || b.w < 30f || b.d < 30f) continue;
                if (b.top <= top) continue;
                top = b.top; best = i;
            }
            if (best < 0) return null;
            var box = boxes[best];
            var p = new Vector3(box.x, box.top, box.z) / U;
            // A ray from 60 above, 80 long, looks for real geometry. The hit is used only within 6
            // below the box top; otherwise the box top stands.
            if (Physics.Raycast(new Vector3(p.x, p.y + 60f, p.z), Vector3.down, out var hit,
                                80f, ~0, QueryTriggerInteraction.Ignore) && hit.point.y > p.y - 6f)
                p = hit.point;
            return p;
        }
        private static string Best(string key, bool clock)
        {
            float v = PlayerPrefs.GetFloat(key, 0f);
            // Zero or less means no result. Scores are rounded to whole numbers.
            if (v <= 0f) return "not run yet";
            if (!clock) return "best " + v.ToString("0");
            int e = Mathf.FloorToInt(v * 10f);
            // Seconds as m:ss.t by tenths: 75.37 s gives e = 753, which reads 1:15.3.
            return "best " + (e / 600) + ":" + (e % 600 / 10).ToString("00") + "." + (e % 10);
        }

        private void Pin(int index)
        {
            // index must be within _places. The waypoint gets the place's x and z times U, plus
            // its label, and the index is kept for TravelToPin.
            var p = _places[index];
            SwingWaypoint.Set(p.at.x * U, p.at.z * U, p.label);
            _placePinned = index;
        }

    }
}
