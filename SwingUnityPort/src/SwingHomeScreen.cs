/*
 * Runs the title menu as a page machine: Update holds the menu hour, checks whether another screen
 * owns input and passes control to Navigate, which routes by page (the card row, the list pages,
 * the online page). OnGUI draws the same page on each GUI pass and stores hit rectangles that the
 * next Update reads for mouse hover and clicks. Choosing a card calls Enter, which clears Active
 * and starts a swoop that LateUpdate flies from the menu orbit into the game camera before the
 * component disables itself; story starts and loads go through EnterDirect and skip the swoop.
 * QuitToHome reverses all this through StandDown and Arrive, and the static Chosen, Active and
 * HudSuppressed carry the state to other code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    /// First screen of the game: the title on the cover, a row of cards under it, and the
    /// pages the cards open.
    ///   SANDBOX      free play in the full city.
    ///   STORY        the story, saved in three slots. Carry on or start over,
    ///                after a yes/no that answers "is this what you want?"
    ///   PLAY ONLINE  make a room and hand out its code, or join one by its code.
    ///   CAMERA, SETTINGS and QUIT.
    /// The account badge in the top corner opens the sign-in page.
    [DefaultExecutionOrder(200)]
    public sealed class SwingHomeScreen : MonoBehaviour
    {
        /// <summary>
        /// The mode handed to play. Chosen holds it, and Arrive maps it back to the card to light
        /// when play ends and the cards return.
        /// </summary>
        public enum Mode { None, Sandbox, Test, Multiplayer, Camera, Space, Story }
        /// <summary>
        /// Reset to None in Awake and Arrive; only Enter, EnterDirect and LeaveCameraMode change it
        /// afterwards.
        /// </summary>
        public static Mode Chosen { get; private set; } = Mode.None;
        /// <summary>
        /// True while the menu is up. It is cleared when the swoop finishes, in EnterDirect or in
        /// OnDestroy, and set again by Arrive.
        /// </summary>
        public static bool HudSuppressed { get; private set; } = true;
        /// <summary>
        /// While set, Update and OnGUI do their work and LateUpdate drives the orbit camera; Enter
        /// and EnterDirect clear it, Arrive sets it back.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>
        /// Sub-states of the online page: Home picks create or join, Create and Join hold the
        /// forms, Getting waits on SwingNet, and Trouble shows the reason stored in _problem.
        /// </summary>
        enum Online { Home, Create, Join, Getting, Trouble }
        /// <summary>
        /// Decides which page Navigate reads input for and OnGUI draws. Ask is the yes/no page,
        /// which returns to whatever page opened it.
        /// </summary>
        enum Page { Cards, Slots, Ask, Account, Online }

        // ---- The cards ------------------------------------------------
        struct Card { public string title; public string sub; public bool locked; }
        /// <summary>
        /// The order here is what the Card* constants and _sel index. Navigation wraps modulo
        /// Cards.Length, and _cardRect has seven slots, so at most seven cards get click areas. No
        /// card in this table is locked.
        /// </summary>
        static readonly Card[] Cards = {
            new Card { title = "SANDBOX",      sub = "Explore the full city",      locked = false },
            new Card { title = "STORY",        sub = "Your saved games",           locked = false },
            new Card { title = "PLAY ONLINE",  sub = "With a friend",              locked = false },
            new Card { title = "CAMERA",       sub = "Film your recordings",       locked = false },
            new Card { title = "SETTINGS",     sub = "Controls, sound, picture",   locked = false },
            new Card { title = "QUIT",         sub = "Back to the desktop",        locked = false }
        };
        /// <summary>
        /// Positions in Cards that Navigate compares with _sel and that Arrive picks from when
        /// choosing which card to light again.
        /// </summary>
        const int CardSandbox = 0, CardStory = 1, CardMultiplayer = 2, CardCamera = 3, CardSpace = -1, CardSettings = 4, CardQuit = 5;

        /// <summary>
        /// One row of a list page. id is a save slot number (1..3) or one of the It* constants
        /// below; on=false greys the row and ListAccept ignores it; side marks a filled slot row
        /// that carries a START OVER box beside its label.
        /// </summary>
        struct Item { public int id; public string title; public string sub; public string tag; public bool on; public bool side; }
        /// <summary>
        /// These ids start at 20 so they can never clash with slot ids 1..3, since ListAccept's
        /// default case treats any unmatched id as a slot number.
        /// </summary>
        const int ItBack = 20, ItYes = 30, ItNo = 31, ItNewGame = 40;
        const int ItSignIn = 50, ItCreate = 51, ItOffline = 52, ItSignOut = 53, ItSubmit = 54, ItInfo = 55;

        // Rows of the online page.
        const int OName = 1, OCode = 2, OTime = 3, OWeather = 4, OCreate = 5, OJoin = 6;
        /// <summary>
        /// Row ids for the online page. _oRows holds them in drawn order, and _oi indexes _oRows,
        /// not these ids.
        /// </summary>
        const int OGoCreate = 7, OGoJoin = 8, OBack = 9, OCancel = 10, ORetry = 11, OOther = 12;
        /// <summary>
        /// MaxCode and MaxName bound both GUI.TextField input and the pad caret in PadEdit.
        /// </summary>
        const int MaxCode = 16, MaxName = 20;
        /// <summary>
        /// RowSlowCd spaces repeated steps while a key or stick is held. SliderCd moves the time
        /// slider one unit per 0.05 s, so holding a direction crosses the whole 0..100 range in
        /// about 5 s. GiveUpAfter is how many seconds in Getting pass before the knock counts as
        /// failed with "other".
        /// </summary>
        const float RowSlowCd = 0.18f, SliderCd = 0.05f, GiveUpAfter = 30f;

        /// <summary>
        /// Ground heights and the flat's spawn spot come in city units; dividing by U gives world
        /// units. For example, a floor of 67.6 city units is 10 world units.
        /// </summary>
        const float U = 6.76f;          // city units per world unit
        /// <summary>
        /// On the 0..100 day scale that ClockOf reads: 44 falls in the 42..62 band, so 12 + 2/20*6
        /// = 12.6 hours, shown as 12:36 NOON.
        /// </summary>
        const float MenuTod = 44f;
        /// <summary>
        /// SwoopDur is the length of the fly-in in unscaled seconds; CamClearance is how far the
        /// menu camera is kept above the ground under it.
        /// </summary>
        const float SwoopDur = 2.2f, CamClearance = 2.5f;

        [Header("Menu camera — first frame, exported 2026-08-22")]
        public float menuFeetBack = 506f;
        /// <summary>
        /// menuFov is forced on the camera on every menu frame; the rig's own value is kept in
        /// _rigFov and given back on the way into play.
        /// </summary>
        public float startPitch = 44.4f, menuFov = 70f;
        /// <summary>
        /// aimHeight lifts the look-at point above the player's position; menuYaw is the heading of
        /// the designed first frame.
        /// </summary>
        public float aimHeight = 6.87f, menuYaw = -50.8f;
        /// <summary>
        /// The live orbit pitch, alongside _yaw and _dist. MenuPose overwrites it with startPitch
        /// whenever _orbitInit is false.
        /// </summary>
        float _pitch = 45f;
        [Header("City overview — K")]
        public float overviewDist = 1500f;
        public float overviewPitch = 62f;

        // ---- The inbuilt camera ----
        //   right stick (or the mouse held on right-drag) .. swing round
        //   R2 / L2 (mouse wheel) .. pull away / push in
        //   R3, R or the middle button .. back to the front shot
        const float MinPitch = 8f, MaxPitch = 82f, MinDist = 12f, MaxDist = 420f;
        /// <summary>
        /// Orbit heading and distance about the aim point. SteerOrbit changes them, MenuPose reads
        /// them, and the swoop takes its start from them.
        /// </summary>
        float _yaw, _dist;
        /// <summary>
        /// False makes MenuPose reseed the designed first frame. The recall button and Arrive clear
        /// it.
        /// </summary>
        bool _orbitInit;
        /// <summary>
        /// Kept at -1 until the first menu frame in LateUpdate copies the camera's value. The swoop
        /// eases back to it (70 if it was never taken), and EnterDirect restores it outright.
        /// </summary>
        float _rigFov = -1f;    // the rig's own field of view, given back on the way into play

        /// <summary>
        /// The live instance that the static entry points (BackStep, QuitToHome, OnlineUp, Typing)
        /// reach through. Awake sets it, and OnDestroy clears it only if it still points here.
        /// </summary>
        static SwingHomeScreen _it;
        SwingInput _input;
        /// <summary>
        /// Index into Cards of the lit card.
        /// </summary>
        int _sel;
        Vector3 _mousePrev;
        /// <summary>
        /// Seconds left before a held direction may step again; the card row and the list pages
        /// share it.
        /// </summary>
        float _navCd;
        SwingTimeOfDay _tod;

        Page _page;
        /// <summary>
        /// _li is the lit row in _items, and _side says the START OVER box on that row is lit
        /// rather than the row itself.
        /// </summary>
        int _li;
        bool _side;
        /// <summary>
        /// The action run by YES. _askBack and _askBackLi record the page and row that YES and NO
        /// return to.
        /// </summary>
        Action _askYes;
        Page _askBack;
        int _askBackLi;
        string _askTitle = "", _askSub = "";
        /// <summary>
        /// _items is rebuilt from live state by BuildItems each time a list page is read or drawn.
        /// </summary>
        readonly List<Item> _items = new List<Item>(5);
        /// <summary>
        /// Filled by DoorAsks for DrawKeys. No branch adds more than four prompts, so six slots are
        /// enough.
        /// </summary>
        readonly SwingAsk[] _asks = new SwingAsk[6];
        /// <summary>
        /// Card title widths measured in DrawCard; eight entries cover the six cards.
        /// </summary>
        readonly float[] _rowW = new float[8];
        /// <summary>
        /// Hit areas written by OnGUI and read by the next Update. A zero width means the item was
        /// not drawn in the last pass, and the hover loops skip it.
        /// </summary>
        static readonly Rect[] _cardRect = new Rect[7];
        static readonly Rect[] _listRect = new Rect[6];
        static readonly Rect[] _sideRect = new Rect[6];

        /// <summary>
        /// The player's facing the first time a motor is found, which PlaceHome turns him back to
        /// on returning home.
        /// </summary>
        float _homeYaw;
        bool _homeYawSet;
        /// <summary>
        /// _placeFrames counts down to a PlaceHome call; _placeTries counts the failed attempts to
        /// stand him on the ground.
        /// </summary>
        int _placeFrames, _placeTries;

        /// <summary>
        /// Swoop state. _swoopFrom and _swoopFromRot are taken once from the menu orbit; _dest and
        /// _destRot trail the camera's own pose each frame.
        /// </summary>
        bool _swooping;
        float _swoopT;
        Vector3 _swoopFrom;
        Quaternion _swoopFromRot;
        bool _swoopFromSet;
        Vector3 _dest;
        Quaternion _destRot;
        bool _destSet;

        /// <summary>
        /// Forwards to SwingPrompt.Pad, so the flag is shared with other prompt code. The stick and
        /// face buttons set it, while keys and mouse movement clear it; it picks the pad or
        /// keyboard prompts and decides whether a text box takes focus.
        /// </summary>
        static bool _padLast { get => SwingPrompt.Pad; set => SwingPrompt.Pad = value; }

        public static bool OnlineUp => Active && _it != null && _it._page == Page.Online;
        public static bool Typing => Active && _it != null && _it.TypingNow;
        /// <summary>
        /// True on the sign-in form, or on the online page while an IMGUI control has keyboard
        /// focus; K and R use it to keep their letters for typing.
        /// </summary>
        bool TypingNow => (_page == Page.Account && _acct > 0) || (_page == Page.Online && GUIUtility.keyboardControl != 0);

        public static void LeaveCameraMode()
        {
            // Only Camera becomes Sandbox; any other mode is left as it is.
            if (Chosen == Mode.Camera) Chosen = Mode.Sandbox;
        }

        void Awake()
        {
            // The statics outlive any one instance, so they are reset here for a fresh menu: no
            // mode chosen, HUD hidden.
            _it = this;
            Active = true;
            HudSuppressed = true;
            Chosen = Mode.None;
        }

        void Start()
        {
            // While the menu is up, SwingInput is told a settings screen is open, and the cursor
            // is freed for clicking.
            _input = UnityEngine.Object.FindFirstObjectByType<SwingInput>();
            if (_input) _input.SetSettingsOpen(true);
            UnityEngine.Cursor.visible = true;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            _tod = UnityEngine.Object.FindFirstObjectByType<SwingTimeOfDay>();
            HoldTod();
        }

        /// The menu always shows the city at the same hour.
        void HoldTod()
        {
            // The intro cutscene is left to set its own time. The Approximately check means SetTOD
            // is only called when the hour has drifted from MenuTod.
            if (SwingIntroCutscene.Playing) return;
            if (!_tod) _tod = UnityEngine.Object.FindFirstObjectByType<SwingTimeOfDay>();
            if (_tod && !Mathf.Approximately(_tod.GetTOD(), MenuTod)) _tod.SetTOD(MenuTod);
        }

        void Update()
        {
            // Once Enter or EnterDirect clears Active, Update does nothing; the swoop belongs to
            // LateUpdate.
            if (!Active) return;
            HoldTod();
            // The first frame a motor exists, its facing is taken for PlaceHome.
            if (!_homeYawSet && Motor) { _homeYaw = Motor.FacingYaw; _homeYawSet = true; }
            // The countdown fires PlaceHome on the frame it reaches exactly zero. Arrive starts it
            // at 3, and a failed placement sets it to 2 for a retry. Like HoldTod, this runs ahead
            // of the gates below, so it keeps going while another screen has input.
            if (_placeFrames > 0 && --_placeFrames == 0) PlaceHome();
            // While the character editor, the studio ident, a save load, settings or the story
            // opening is up, that screen owns the input and the menu reads none.
            if (SwingCharacterEditor.Active) return;
            if (SwingStudioIdent.Up || SwingSaveGame.Busy || SwingSettingsMenu.IsOpen || SwingStoryOpening.Choosing) return;

            // Asked once, the first time the cover is up signed-out.
            if (!_acctAsked && !_touched && _page == Page.Cards && SwingOnline.Status == SwingOnline.State.SignedOut && !SwingOnline.Declined)
            {
                _acctAsked = true;
                OpenAccount();
            }
            // A sign-in or sign-up from the form has finished. The password is wiped, the form
            // closes, and the page returns straight to the cards rather than the account choices.
            if (_page == Page.Account && _acct > 0 && SwingOnline.SignedIn)
            {
                _acct = 0; _pass = "";
                _page = Page.Cards;
                // Drops text-box focus so the next page's keys are not swallowed by a field that
                // is no longer drawn.
                GUIUtility.keyboardControl = 0;
            }
            // Runs before page navigation, on every page; ToggleOverview itself ignores K while
            // typing.
            ToggleOverview();
            Navigate();
        }

        void Navigate()
        {
            // The online page and the list pages have their own readers; what follows handles only
            // the card row.
            if (_page == Page.Online) { NavigateOnline(); return; }
            if (_page != Page.Cards) { NavigateList(); return; }

            // Unscaled time keeps the menu responsive even if the game's time scale is zero.
            _navCd = Mathf.Max(0f, _navCd - Time.unscaledDeltaTime);
            // Input.mousePosition counts y up from the bottom, and IMGUI rects count down from the
            // top, so y is flipped before hit tests.
            Vector2 mouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            // The badge opens from Tab, from a click inside the rect DrawAccount stored last pass,
            // or from the pad's north button.
            bool badge = Input.GetKeyDown(KeyCode.Tab) || (Input.GetMouseButtonDown(0) && _badgeRect.Contains(mouse));
            var pad = Gamepad.current;
            if (pad != null && pad.buttonNorth.wasPressedThisFrame) badge = true;
            // _touched stops Update from opening the account page by itself later.
            if (badge) { _touched = true; OpenAccount(); return; }

            float x = 0f, y = 0f;
            bool go = false;
            // GetKey (held) rather than GetKeyDown: together with _navCd, holding a key repeats
            // every RowSlowCd seconds.
            if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) x--;
            if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) x++;
            if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) y--;
            if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) y++;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space)) go = true;

            // The mouse counts as used only after moving more than 2 pixels (squared length over
            // 4), so a resting cursor does not steal the selection.
            bool moved = (Input.mousePosition - _mousePrev).sqrMagnitude > 4f;
            if (Input.anyKeyDown || moved) _padLast = false;
            _mousePrev = Input.mousePosition;

            // Hover lights an unlocked card only when the mouse moved; a click on an unlocked card
            // selects it and accepts it in the same frame.
            for (int k = 0; k < Cards.Length && k < _cardRect.Length; k++)
            {
                // A zero-width rect was not drawn last pass, so it cannot be hovered.
                if (_cardRect[k].width <= 0f || !_cardRect[k].Contains(mouse)) continue;
                if (!Cards[k].locked && moved) { _sel = k; _padLast = false; }
                if (!Input.GetMouseButtonDown(0) || Cards[k].locked) break;
                _sel = k;
                go = true;
                break;
            }

            if (pad != null)
            {
                // The d-pad and the left stick are summed, and either counts once past 0.5.
                Vector2 stick = pad.dpad.ReadValue() + pad.leftStick.ReadValue();
                if (Mathf.Abs(stick.x) > 0.5f) x += Mathf.Sign(stick.x);
                // Stick y is positive upward while a down press means +1 here, so the sign is
                // subtracted.
                if (Mathf.Abs(stick.y) > 0.5f) y -= Mathf.Sign(stick.y);
                if (pad.buttonSouth.wasPressedThisFrame) go = true;
                if (stick.sqrMagnitude > 0.25f || pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame) _padLast = true;
            }

            if (_navCd <= 0f && (x != 0f || y != 0f))
            {
                // Horizontal input wins; vertical also steps because the cards are one row, with
                // down moving right. Example: _sel 0 and a left press give (0 - 1 + 6) % 6 = 5,
                // which wraps to QUIT.
                int step = x != 0f ? (int)Mathf.Sign(x) : (int)Mathf.Sign(y);
                _sel = (_sel + step + Cards.Length) % Cards.Length;
                _navCd = RowSlowCd;
            }

            if (!go) return;
            _touched = true;
            // A locked card swallows the press without acting.
            if (Cards[_sel].locked) return;
            if (_sel == CardMultiplayer) { OpenOnline(); return; }
            if (_sel == CardStory) { OpenStory(); return; }
            if (_sel == CardSettings)
            {
                if (SwingSettingsMenu.Instance) SwingSettingsMenu.Instance.OpenPanel();
                return;
            }
            // QUIT goes through the yes/no page; SwingSaveGame.Quit runs only if YES is chosen.
            if (_sel == CardQuit) { Ask("QUIT SWING?", "See you in the city.", SwingSaveGame.Quit); return; }
            // Every remaining card enters play directly: CAMERA in Camera mode, SANDBOX in Sandbox
            // mode.
            Enter(_sel == CardCamera ? Mode.Camera : _sel == CardSpace ? Mode.Space : Mode.Sandbox);
        }

        /// <summary>
        /// The order matters. Free play is set up first (except for a story), then the room code
        /// goes to the world session before Chosen is set, and IntoTheRoom runs only after Chosen
        /// names the mode.
        /// </summary>
        void Enter(Mode mode)
        {
            if (mode != Mode.Story) SwingSaveGame.EnterFreePlay();
            if (mode == Mode.Multiplayer)
            {
                // Online play asks for the room's flats and passes the room code to the world
                // session before the mode is recorded.
                var session = UnityEngine.Object.FindAnyObjectByType<SwingWorldSession>();
                SwingApartment.WantRoomFlats();
                if (session) session.ApplyRoomCode(_roomCode);
            }
            else if (mode == Mode.Test) SwingTestEnvironment.Activate();
            Chosen = mode;
            if (mode == Mode.Space) SwingSpace.EnterSpaceMode();
            if (mode == Mode.Multiplayer) IntoTheRoom();
            // Clearing Active is what moves LateUpdate from the orbit branch to the swoop branch.
            Active = false;
            _swooping = true;
            _swoopT = 0f;
            // Cleared so LateUpdate takes a fresh start pose from the orbit and a fresh
            // destination from the camera on the swoop's first frame.
            _swoopFromSet = false;
            _destSet = false;
            UnityEngine.Cursor.visible = false;
            UnityEngine.Cursor.lockState = CursorLockMode.Locked;
        }

        // ---- Online ----
        Online _on;
        /// <summary>
        /// _getT is seconds spent in Getting; it drives both the give-up and the 0.4 s guard on
        /// accept.
        /// </summary>
        float _getT;
        /// <summary>
        /// Index into SwingWeather.Names chosen for a new room; IntoTheRoom applies it.
        /// </summary>
        int _setWx;
        /// <summary>
        /// Index into _oRows of the lit online row.
        /// </summary>
        int _oi;
        /// <summary>
        /// A separate cooldown for the online page, used for row steps, the slider, the weather and
        /// pad spelling.
        /// </summary>
        float _oCd;
        /// <summary>
        /// Whether the last knock was a create; Retry and the back step out of Trouble use it.
        /// </summary>
        bool _creating;
        /// <summary>
        /// True while the pad is spelling into a field; PadEdit then takes all pad input.
        /// </summary>
        bool _padEdit;
        /// <summary>
        /// Set by a click on the time strip, and held only while the left button stays down.
        /// </summary>
        bool _dragTod;
        /// <summary>
        /// Pad spelling position in the field, from 0 up to one past the end.
        /// </summary>
        int _caret;
        /// <summary>
        /// Last mouse position on the online page, used for the 2-pixel movement test.
        /// </summary>
        Vector3 _oMouse;

        /// <summary>
        /// New codes pair one of these 32 words with a number from 10 to 99 (Random.Range's upper
        /// bound is exclusive), which gives 32 × 90 = 2880 possible codes, such as "OTTER47".
        /// </summary>
        static readonly string[] CodeWords = {
            "TIGER", "ROBIN", "OTTER", "PANDA", "EAGLE", "SHARK", "ZEBRA", "CAMEL", "RAVEN", "BISON", "COBRA",
            "HIPPO", "KOALA", "LLAMA", "MOOSE", "RHINO", "TAXI", "ROOF", "BRICK", "NEON", "METRO", "BRIDGE",
            "HARBOR", "TOWER", "PIGEON", "ANCHOR", "ROCKET", "COMET", "SUBWAY", "PIZZA", "BAGEL", "MAPLE"
        };

        /// A word and a number, every time: short, and there is nothing to forget.
        static string NewCode()
            => CodeWords[UnityEngine.Random.Range(0, CodeWords.Length)]
             + UnityEngine.Random.Range(10, 100);
        /// The same room regardless of spelling, spaces or case ("Tiger Robin 7" is "TIGERROBIN7").
        static string CodeOf(string typed) => SwingNet.NormalRoom(typed);

        // ---- Play online ----
        // Three moments: choosing, knocking, and "couldn't get in" - the last of them
        // says why, because "could not connect" tells a player nothing.
        void OpenOnline()
        {
            // Always opens at Home with no message or problem; the name box starts from the stored
            // player name.
            _page = Page.Online; _on = Online.Home;
            _say = _problem = ""; _padEdit = false;
            _nameIn = SwingNet.PlayerName ?? "";
            BuildORows();
            // An empty name with nobody signed in has to be typed before getting in.
            _oi = (_nameIn.Length == 0 && !SwingOnline.SignedIn) ? 0 : Mathf.Min(1, _oRows.Count - 1);
            // Signed in, Home has no name row, so row 0 is already CREATE A ROOM.
            if (SwingOnline.SignedIn) _oi = 0;
            // Queues text focus for the lit field, if any, and starts building the portrait shown
            // beside the rows.
            WantFieldFor();
            PortraitStart();
        }

        /// A name that isn't an account is remembered where it was asked for.
        void KeepName()
        {
            // Signed in, the account supplies the name, so the typed one is not stored.
            if (SwingOnline.SignedIn) return;   // the account's name wins
            string n = (_nameIn ?? "").Trim();
            // Blank or whitespace-only input leaves the stored name as it was.
            if (n.Length > 0) SwingNet.PlayerName = n;
        }

        void CloseOnline()
        {
            // The portrait's objects and render texture are freed on every close. The name is kept
            // only when leaving from the online page itself, and the card highlight goes back to
            // PLAY ONLINE (index 2).
            PortraitStop();
            if (_page == Page.Online) { KeepName(); _page = Page.Cards; _sel = 2; }
            UnityEngine.GUIUtility.keyboardControl = 0;
            _padEdit = false;
        }

        void OnlineBack()
        {
            _say = ""; _padEdit = false;
            UnityEngine.GUIUtility.keyboardControl = 0;
            // One step back per call: Home leaves the page; Create and Join return to Home;
            // Getting abandons the knock and returns to the form that started it; Trouble returns
            // to Join for "noroom", otherwise to the form matching _creating.
            switch (_on)
            {
                case Online.Home: CloseOnline(); return;
                case Online.Create: case Online.Join: _on = Online.Home; _oi = 0; break;
                case Online.Getting: SwingNet.Leave(); _on = _creating ? Online.Create : Online.Join; _oi = 0; break;
                case Online.Trouble:
                    _on = _problem == "noroom" ? Online.Join : _creating ? Online.Create : Online.Join; _oi = 0; break;
            }
            // The row set changed with _on, so it is rebuilt and the index clamped before focus is
            // queued.
            BuildORows();
            _oi = UnityEngine.Mathf.Clamp(_oi, 0, Mathf.Max(0, _oRows.Count - 1));
            WantFieldFor();
        }

        /// Rows are built fresh, in exactly the order they are drawn: {name, code, time, weather, Create}.
        /// The clock and the weather belong to creating only - a joiner walks into the host's world.
        void BuildORows()
        {
            // Rows come from _on and the sign-in state alone, so calling this every frame is what
            // keeps the page current when the state or sign-in changes.
            _oRows.Clear();
            switch (_on)
            {
                case Online.Home:
                    if (!SwingOnline.SignedIn) _oRows.Add(OName);   // signed in: the account's name decides
                    _oRows.Add(OGoCreate);
                    _oRows.Add(OGoJoin);
                    _oRows.Add(OBack);
                    break;
                case Online.Create:
                    _oRows.Add(OCode); _oRows.Add(OTime); _oRows.Add(OWeather);
                    _oRows.Add(OCreate); _oRows.Add(OBack);
                    break;
                case Online.Join:
                    _oRows.Add(OCode);
                    _oRows.Add(OJoin); _oRows.Add(OBack);
                    break;
                case Online.Getting:
                    _oRows.Add(OCancel);
                    break;
                case Online.Trouble:
                    // "noroom" and "taken" offer the other action (create it, or join it);
                    // "version" gets no retry; any other problem offers TRY AGAIN. BACK is always
                    // last.
                    if (_problem == "noroom" || _problem == "taken") _oRows.Add(OOther);
                    else if (_problem != "version") _oRows.Add(ORetry);   // a retry cannot fix how old the game is
                    _oRows.Add(OBack);
                    break;
            }
            // Keeps _oi valid when the list shrinks. Example: going from Create (5 rows) with _oi
            // 4 into Getting (1 row) gives 0.
            _oi = UnityEngine.Mathf.Clamp(_oi, 0, Mathf.Max(0, _oRows.Count - 1));
        }

        /// <summary>
        /// Out of range yields 0, which matches no row id, so nothing acts on it.
        /// </summary>
        int ORow => (_oi >= 0 && _oi < _oRows.Count) ? _oRows[_oi] : 0;
        bool OnAField => ORow == OName || ORow == OCode;

        string _wantField;
        /// <summary>
        /// With a pad on a field, focus is dropped because there is nothing to type with; with
        /// keyboard or mouse, the field's control name is queued for DrawOnline to focus on its
        /// next Repaint; on any other row focus is dropped.
        /// </summary>
        void WantFieldFor()
        {
            if (_padLast && OnAField)
            {
                UnityEngine.GUIUtility.keyboardControl = 0;     // nothing for a pad to type into
                _wantField = null;
                return;
            }
            if (OnAField) _wantField = ORow == OName ? "on_name" : "on_code";
            else { UnityEngine.GUIUtility.keyboardControl = 0; _wantField = null; }
        }

        /// <summary>
        /// The double modulo keeps negative steps in range. Example: _oi 0, step -1, four rows
        /// gives ((0 - 1) % 4 + 4) % 4 = 3, the last row. Moving also ends pad spelling.
        /// </summary>
        void MoveRow(int step)
        {
            if (_oRows.Count == 0) return;
            _oi = ((_oi + step) % _oRows.Count + _oRows.Count) % _oRows.Count;
            _padEdit = false;
            WantFieldFor();
        }

        void OActivate(int row)
        {
            // Any action clears the red message line.
            _say = "";
            switch (row)
            {
                case OName: case OCode:
                    // Activating a field only asks for focus on it; nothing else changes.
                    _wantField = row == OName ? "on_name" : "on_code"; return;
                case OGoCreate: case OGoJoin:
                    if (!SwingOnline.SignedIn)
                    {
                        KeepName();
                        // Both the typed box and the stored name must be non-blank. KeepName
                        // stores only non-blank input, so a blank box sends the player back to row
                        // 0 with a prompt.
                        if ((_nameIn ?? "").Trim().Length == 0 || SwingNet.PlayerName.Length == 0)
                        {
                            _say = "Type your name first."; _oi = 0; WantFieldFor(); return;
                        }
                        // The box is replaced with the stored, trimmed name.
                        _nameIn = SwingNet.PlayerName;
                    }
                    if (row == OGoCreate)
                    {
                        // A fresh code, with time and weather taken from the world as it stands.
                        // Index 3 in the Create rows {code, time, weather, CREATE, BACK} is
                        // CREATE, so one more press makes the room.
                        _on = Online.Create; _codeIn = NewCode();
                        var tod = UnityEngine.Object.FindFirstObjectByType<SwingTimeOfDay>();
                        _setTod = tod ? tod.GetTOD() : MenuTod;     // the world as it stands is the first setting on offer
                        _setWx = SwingWeather.Mode;
                        _oi = 3;                                    // straight to CREATE
                    }
                    else { _on = Online.Join; _codeIn = ""; _oi = 0; }
                    // Joining starts with an empty code on row 0, the code box.
                    BuildORows(); WantFieldFor(); return;
                case OCreate: Knock(create: true); return;
                case OJoin: Knock(create: false); return;
                // TRY AGAIN repeats the last attempt's kind, create or join.
                case ORetry: Knock(_creating); return;
                case OOther:
                    if (_problem == "noroom")
                    {
                        // Nobody was here: put the room back as they asked, so the fix is one press away.
                        _on = Online.Create; _codeIn = _roomCode.ToUpperInvariant();
                        // Same preset as choosing CREATE A ROOM, with the failed code kept and the
                        // cursor on CREATE.
                        var tod = UnityEngine.Object.FindFirstObjectByType<SwingTimeOfDay>();
                        _setTod = tod ? tod.GetTOD() : MenuTod;
                        _setWx = SwingWeather.Mode;
                        _oi = 3;
                        BuildORows(); WantFieldFor();
                    }
                    else Knock(false);          // taken: join the room that is already there
                    return;
                case OCancel: case OBack:
                    // CANCEL (during Getting) and BACK both take the single back step.
                    OnlineBack(); return;
            }
        }

        void Knock(bool create)
        {
            // The typed text is normalised first, so "tiger 47" and "TIGER47" knock on the same
            // room.
            string code = CodeOf(_codeIn);
            if (code.Length == 0)
            {
                _say = "Type a room code first.";
                // Row 0 is the code box in both Create and Join, so the cursor lands on the box
                // that needs filling.
                _oi = 0; BuildORows(); WantFieldFor(); return;
            }
            UnityEngine.GUIUtility.keyboardControl = 0;
            // The normalised code becomes _roomCode, which the headings, the Trouble rows and
            // Enter all use. Resetting _getT also restarts the 0.4 s guard that keeps the same
            // press from cancelling.
            _creating = create; _roomCode = code; _problem = ""; _getT = 0f;
            _on = Online.Getting; _oi = 0; _padEdit = false;
            BuildORows();
            // SwingNet.Knock comes last, after the page is already in Getting, so whatever answer
            // arrives is read by NavigateOnline in that state.
            SwingNet.Knock(code, create);
        }

        /// The room opened, or there already is one: into the city, at its clock and weather.
        void GoIn()
        {
            // Focus and the portrait are dropped, and the cards are left on PLAY ONLINE, ready for
            // Arrive later.
            UnityEngine.GUIUtility.keyboardControl = 0;
            PortraitStop();
            _page = Page.Cards; _sel = 2;
            Enter(Mode.Multiplayer);
        }

        /// Once inside: whoever made the room sets its clock and weather, once, for everyone.
        void IntoTheRoom()
        {
            // SwingNet.Entered runs for everyone; only the creator goes on to set the clock and
            // weather.
            SwingNet.Entered();
            if (!_creating) return;
            SwingWeather.Mode = _setWx;                              // the row after "clear" (0), so -1
            // Weather index 0 only sets the mode. Any other index n calls Set(n - 1); for example,
            // the third name (index 2) calls Set(1).
            if (_setWx > 0) SwingWeather.Set(_setWx - 1);
            var tod = UnityEngine.Object.FindFirstObjectByType<SwingTimeOfDay>();
            if (tod) tod.SetTOD(_setTod);
        }

        void NavigateOnline()
        {
            // Unscaled, like the rest of the menu, so the countdowns run even with the game's time
            // scale at zero.
            float dt = Time.unscaledDeltaTime;
            _oCd = Mathf.Max(0f, _oCd - dt);
            // The portrait's skin is applied a slice at a time, once per frame, while this page is
            // open.
            PortraitStep();

            if (_on == Online.Getting)
            {
                _getT += dt;
                // Success is checked before any problem, so a room that opens on the same frame as
                // an error still lets the player in.
                if (SwingNet.Inside) { GoIn(); return; }
                string problem = SwingNet.DoorProblem;
                // No SwingNet instance, or GiveUpAfter seconds without an answer, counts as
                // "other"; TroubleSay shows a generic message for it.
                if (problem.Length == 0 && (SwingNet.Instance == null || _getT > GiveUpAfter)) problem = "other";
                if (problem.Length > 0)
                {
                    _problem = problem;
                    // The knock is dropped before the reason is shown, so a late answer cannot
                    // pull the player in.
                    SwingNet.Leave();
                    _on = Online.Trouble;
                    _oi = 0;
                }
            }
            // Rebuilt every frame because the state can change above (Getting to Trouble) and
            // sign-in can change the Home rows.
            BuildORows();

            // While a box has focus, W, S, A, D, Space, Backspace and C go into the text and are
            // not read as menu keys.
            bool typing = GUIUtility.keyboardControl != 0;
            bool moved = (Input.mousePosition - _oMouse).sqrMagnitude > 4f;
            if (Input.anyKeyDown || moved) _padLast = false;
            _oMouse = Input.mousePosition;

            int step = 0, turn = 0;
            bool accept = false, back = false;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (Input.GetKeyDown(KeyCode.UpArrow) || (!typing && Input.GetKeyDown(KeyCode.W))) step = -1;
            if (Input.GetKeyDown(KeyCode.DownArrow) || (!typing && Input.GetKeyDown(KeyCode.S))) step = 1;
            // Tab steps rows, with Shift going up; DrawOnline uses up the Tab event so IMGUI does
            // not move focus itself.
            if (Input.GetKeyDown(KeyCode.Tab)) step = shift ? -1 : 1;
            if (!typing)
            {
                if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) turn = -1;
                if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) turn = 1;
                if (Input.GetKeyDown(KeyCode.Space)) accept = true;
                if (Input.GetKeyDown(KeyCode.Backspace)) back = true;
                if (_on == Online.Create && Input.GetKeyDown(KeyCode.C)) CopyCode();
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) accept = true;
            // For 0.4 s after a knock, Enter is ignored so the press that knocked does not land on
            // CANCEL.
            if (_on == Online.Getting && _getT < 0.4f) accept = false;   // the press that knocked must not cancel

            Vector2 mouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            bool click = Input.GetMouseButtonDown(0);
            // A click on COPY is handled first and ends the frame's input.
            if (click && _copyRect.width > 0f && _copyRect.Contains(mouse)) { CopyCode(); return; }
            // _oRect[n] was drawn for _oRows[n]. Hover moves the highlight only onto non-field
            // rows, and only when not typing. A click on a field asks for focus, a click on TIME
            // or WEATHER falls through to the slider and cell handling below, and any other row
            // acts at once.
            for (int n = 0; n < _oRows.Count && n < _oRect.Length; n++)
            {
                if (_oRect[n].width <= 0f || !_oRect[n].Contains(mouse)) continue;
                int row = _oRows[n];
                bool field = row == OName || row == OCode;
                if (moved && !field && !typing && n != _oi) { _oi = n; WantFieldFor(); }
                if (!click) break;
                _oi = n;
                _padLast = false;
                if (field) { _wantField = row == OName ? "on_name" : "on_code"; return; }
                GUIUtility.keyboardControl = 0;
                if (row == OTime || row == OWeather) break;
                OActivate(row);
                return;
            }

            // The drag starts with a click inside the strip and lasts while the button is held; x
            // maps linearly to 0..100. Example: a strip from x 100 to 400 with the mouse at 250
            // gives 50.
            if (click && _stripRect.width > 0f && _stripRect.Contains(mouse)) _dragTod = true;
            if (!Input.GetMouseButton(0) || _stripRect.width <= 0f) _dragTod = false;
            if (_dragTod) _setTod = Mathf.Clamp(Mathf.InverseLerp(_stripRect.x, _stripRect.xMax, mouse.x) * 100f, 0f, 100f);
            // Each weather cell's rect was stored by DrawWeather; a click in one picks its index.
            if (click)
                for (int q = 0; q < _wxRect.Length; q++)
                    if (_wxRect[q].width > 0f && _wxRect[q].Contains(mouse)) _setWx = q;

            var pad = Gamepad.current;
            if (pad != null)
            {
                Vector2 stick = pad.dpad.ReadValue() + pad.leftStick.ReadValue();
                bool south = pad.buttonSouth.wasPressedThisFrame;
                bool east = pad.buttonEast.wasPressedThisFrame;
                if (stick.sqrMagnitude > 0.25f || south || east) _padLast = true;
                // The pad's west button copies the code while creating, as C does on the keyboard.
                if (_on == Online.Create && pad.buttonWest.wasPressedThisFrame) { _padLast = true; CopyCode(); }
                // While spelling, PadEdit takes the pad and the frame ends here, so keyboard steps
                // and accepts gathered above are dropped for this frame.
                if (_padEdit) { PadEdit(stick, south, east); return; }
                // Stick up steps to the row above, with the row cooldown between steps.
                if (_oCd <= 0f && Mathf.Abs(stick.y) > 0.5f) { step = stick.y > 0f ? -1 : 1; _oCd = RowSlowCd; }
                if (Mathf.Abs(stick.x) > 0.5f) turn = stick.x > 0f ? 1 : -1;
                if (south)
                {
                    // South on a field starts spelling with the caret at the end of the text,
                    // rather than accepting.
                    if (OnAField) { _padEdit = true; _caret = FieldText().Length; return; }
                    accept = true;
                }
                if (east) back = true;
            }

            // Only one action per frame, in this order of priority: back, then a row step, then a
            // slider or weather change, then accept.
            if (back) { OnlineBack(); return; }
            if (step != 0) { MoveRow(step); return; }
            if (turn != 0 && _oCd <= 0f)
            {
                // Time moves one unit per SliderCd, clamped to 0..100; weather steps wrap over the
                // number of names, so right on the last wraps to the first.
                if (ORow == OTime) { _setTod = Mathf.Clamp(_setTod + turn, 0f, 100f); _oCd = SliderCd; }
                else if (ORow == OWeather) { _setWx = (_setWx + turn + _wxRect.Length) % _wxRect.Length; _oCd = RowSlowCd; }
            }
            if (accept)
            {
                int row = ORow;
                // Enter on the code box while joining joins straight away; on other field rows it
                // moves to the next row, as the NEXT prompt says.
                if (row == OCode && _on == Online.Join) { OActivate(OJoin); return; }
                if (row == OName || row == OCode || row == OTime || row == OWeather) { MoveRow(1); return; }
                OActivate(row);
            }
        }

        /// <summary>
        /// Any row other than the name reads the code, so spelling on a code row edits _codeIn.
        /// </summary>
        string FieldText() => ORow != OName ? (_codeIn ?? "") : (_nameIn ?? "");

        /// Spelling with a pad: up/down turns the letter under the caret, left/right moves along.
        void PadEdit(Vector2 d, bool south, bool east)
        {
            // Index 0 is a blank, then A..Z at 1..26 and 0..9 at 27..36: 37 symbols in all.
            const string Spell = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // South or east ends spelling without moving anything.
            if (south || east) { _padEdit = false; return; }
            if (_oCd > 0f) return;
            string text = FieldText().ToUpperInvariant();
            int most = ORow == OName ? MaxName : MaxCode;
            // The caret may sit one past the last letter so a new letter can be appended, but
            // never beyond most - 1. Example: "AB" with room left allows the caret at 2, which
            // appends.
            _caret = Mathf.Clamp(_caret, 0, Mathf.Min(text.Length, most - 1));
            if (Mathf.Abs(d.y) > 0.5f)
            {
                char c = _caret < text.Length ? text[_caret] : ' ';
                // A character not in Spell gives -1, which is treated as the blank. Up adds 1: 'Z'
                // (26) becomes '0' (27), and down from the blank wraps to '9'.
                int at = Spell.IndexOf(c);
                at = (Mathf.Max(0, at) + (d.y > 0f ? 1 : -1) + Spell.Length) % Spell.Length;
                // Replaces the letter under the caret, or appends one when the caret is past the
                // end.
                string next = _caret < text.Length
                    ? text.Substring(0, _caret) + Spell[at] + text.Substring(_caret + 1)
                    : text + Spell[at];
                // Trailing blanks are cut, so spinning the appended slot back to the blank removes
                // it again. The text was upper-cased above, so pad spelling leaves the name in
                // capitals.
                next = next.TrimEnd();
                if (ORow == OName) _nameIn = next;
                else _codeIn = next;
                // A letter can change every 0.16 s while the stick is held; the caret moves every
                // 0.2 s.
                _oCd = 0.16f;
                return;
            }
            if (Mathf.Abs(d.x) > 0.5f)
            {
                _caret = Mathf.Clamp(_caret + (d.x > 0f ? 1 : -1), 0, Mathf.Min(text.Length, most - 1));
                _oCd = 0.2f;
            }
        }

        void CopyCode()
        {
            // The normalised, upper-case code goes to the system clipboard, and _copiedAt starts
            // 1.5 s of COPIED on the button.
            GUIUtility.systemCopyBuffer = CodeOf(_codeIn).ToUpperInvariant();
            _copiedAt = Time.unscaledTime;
        }

        void OnlineHeading(out string kicker, out string head, out string blurb, out bool alarm)
        {
            kicker = "PLAY ONLINE";
            // A pending message takes the blurb's place in every state that shows one, and turns
            // the blurb red.
            alarm = _say.Length > 0;
            string room = _roomCode.ToUpperInvariant();
            switch (_on)
            {
                case Online.Create:
                    head = "CREATE A ROOM";
                    blurb = _say.Length > 0 ? _say : "Give your friend the code. The time and the weather are set here, once, for everyone in the room.";
                    return;
                case Online.Join:
                    head = "JOIN A ROOM";
                    blurb = _say.Length > 0 ? _say : "Type the code your friend gave you.";
                    return;
                case Online.Getting:
                    head = "GETTING IN";
                    // One to three dots, cycling 2.5 steps per second. Example: at 0.9 s,
                    // (int)2.25 = 2, 2 % 3 = 2, plus 1 gives three dots.
                    string dots = new string('.', 1 + (int)(Time.unscaledTime * 2.5f) % 3);
                    // After 6 s the wording changes, so the player can see the wait is known
                    // about.
                    blurb = (_getT > 6f ? "Still trying. The server is taking its time"
                           : _creating ? "Making room " + room : "Looking for room " + room) + dots;
                    return;
                case Online.Trouble:
                    head = "COULDN'T GET IN";
                    // The reason is drawn by DrawSaid above the rows, so the heading carries no
                    // blurb.
                    blurb = "";
                    return;
                default:
                    head = "PLAY ONLINE";
                    blurb = _say.Length > 0 ? _say : "Make a room and give a friend the code, or type the code they gave you.";
                    return;
            }
        }

        string TroubleSay()
        {
            // Maps the SwingNet problem word to a sentence; any unlisted word, "other" included,
            // gets the generic line.
            switch (_problem)
            {
                case "noroom": return "Nobody's in that room.";
                case "taken": return "Somebody's already in that room.";
                case "full": return "That room's full.";
                case "net": return "Can't reach the server. Check your internet.";
                case "version": return "Your game is a different version from this room's. Get the latest from game.example/download.";
                default: return "Something went wrong joining that room. Try again.";
            }
        }

        string EnterSays()
        {
            switch (ORow)
            {
                // The accept prompt's verb for the lit row. Field and setting rows advance; the
                // code box reads JOIN only on the Join form, matching what NavigateOnline does
                // there.
                case OName: case OTime: case OWeather: return "NEXT";
                case OCode: return _on != Online.Join ? "NEXT" : "JOIN";
                default: return "SELECT";
            }
        }

        int OnlineAsks(SwingAsk[] asks)
        {
            int n = 0;
            // While pad spelling, only the three spelling prompts show.
            if (_padLast && _padEdit)
            {
                asks[n++] = SwingAsk.Either(SwingBtn.DPadUp, SwingBtn.DPadDown, "UP", "DOWN", "Letter", SwingGesture.Press);
                asks[n++] = SwingAsk.Either(SwingBtn.DPadLeft, SwingBtn.DPadRight, "LEFT", "RIGHT", "Along", SwingGesture.Press);
                asks[n++] = SwingAsk.Accept("Done");
                return n;
            }
            // On a field with a pad, accept starts spelling, so the prompt says so.
            asks[n++] = SwingAsk.Accept(_padLast && OnAField ? "Spell it" : EnterSays());
            asks[n++] = SwingAsk.Back("Back");
            if (ORow == OTime || ORow == OWeather)
                asks[n++] = SwingAsk.Either(SwingBtn.DPadLeft, SwingBtn.DPadRight, "LEFT", "RIGHT", "Change", SwingGesture.Press);
            // Copy shows only on the Create form, and only when a pad is in use or no box has
            // focus, so C is not advertised while it would be typed.
            if (_on == Online.Create && (_padLast || GUIUtility.keyboardControl == 0))
                asks[n++] = SwingAsk.Press(SwingBtn.X, "C", "Copy code");
            return n;
        }

        /// <summary>
        /// Lays out the online column top-down: a state header, then one row per _oRows entry,
        /// storing each row's rect in _oRect under the same index. It returns the y below the last
        /// row.
        /// </summary>
        float DrawOnline(float y, float s)
        {
            Event ev = Event.current;
            // Tab is eaten here so NavigateOnline's Tab handling is the only thing that steps
            // rows.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Tab || ev.character == '\t'))
                ev.Use();                                   // Tab steps the rows here, not the focus
            float W = UnityEngine.Screen.width;
            // The column is 44% of the screen or 330 scaled pixels, whichever is narrower,
            // centred.
            float cx = W * 0.5f, w = Mathf.Min(W * 0.44f, 330f * s), x = cx - w * 0.5f;
            BuildORows();
            float top = y, gap = 10f * s;
            // Every click rect is cleared first, so rects from another state never catch a click.
            _copyRect = default(Rect);
            _stripRect = default(Rect);
            for (int i = 0; i < _wxRect.Length; i++) _wxRect[i] = default(Rect);
            for (int i = 0; i < _oRect.Length; i++) _oRect[i] = default(Rect);

            // Home shows the account's name as text when signed in; Getting shows the code and a
            // moving bar; Trouble shows the reason. Each pushes the rows down by its own height.
            if (_on == Online.Home && SwingOnline.SignedIn)
            {
                DrawNameShown(new Rect(x, y, w, 52f * s), s);
                y += 52f * s + gap;
            }
            else if (_on == Online.Getting)
            {
                DrawGoing(new Rect(x, y, w, 74f * s), s);
                y += 74f * s + gap;
            }
            else if (_on == Online.Trouble) y += DrawSaid(x, y, w, s) + gap;

            for (int i = 0; i < _oRows.Count && i < _oRect.Length; i++)
            {
                int row = _oRows[i];
                bool lit = i == _oi;
                float h;
                switch (row)
                {
                    case OName:
                        h = 60f * s;
                        DrawBox(new Rect(x, y, w, h), "YOUR NAME", "on_name", ref _nameIn, MaxName, false, lit, 24f, "TYPE YOUR NAME", s);
                        break;
                    case OCode:
                        bool joining = _on == Online.Join;
                        h = (joining ? 80f : 60f) * s;
                        // Only the Create form has a COPY button. The joining box is taller with
                        // larger text because the code is what the joiner types.
                        DrawBox(new Rect(x, y, w, h), "ROOM CODE", "on_code", ref _codeIn, MaxCode, !joining, lit, joining ? 40f : 24f, "TYPE THE CODE", s);
                        break;
                    case OTime:
                        h = 54f * s;
                        DrawTime(new Rect(x, y, w, h), lit, s);
                        break;
                    case OWeather:
                        h = 54f * s;
                        DrawWeather(new Rect(x, y, w, h), lit, s);
                        break;
                    default:
                        Item it = OItem(row);
                        h = ChoiceH(it.sub.Length > 0, s);
                        Choice(cx, y, it.title, it.sub, "", lit, lit && it.on, it.on, s);
                        break;
                }
                // _oRect[i] matches _oRows[i], the pairing NavigateOnline's hover and click loop
                // depends on.
                _oRect[i] = new Rect(x, y, w, h);
                y += h + gap;
            }

            // Focus requested by WantFieldFor is applied on a Repaint, after the named control has
            // been created this pass, and then forgotten.
            if (_wantField != null && ev.type == EventType.Repaint)
            {
                GUI.FocusControl(_wantField);
                _wantField = null;
            }

            // The portrait, to the right of the column, if there is room for it.
            float pw = 150f * s, px = x + w + 44f * s;
            // The portrait goes to the right of the column only if it fits 20 scaled pixels inside
            // the screen edge, and only on the painting pass.
            if (px + pw <= W - 20f * s && SwingInk.Painting)
            {
                Rect pic = new Rect(px, top, pw, 200f * s);
                // The render texture is shown only once the skin has been applied and the body
                // revealed; until then only the labels appear.
                if (_pvShown && _pvRt) GUI.DrawTexture(pic, _pvRt, ScaleMode.ScaleAndCrop, true);
                int lz = Mathf.RoundToInt(11f * s), nz = Mathf.RoundToInt(20f * s);
                Letters(px, pic.yMax + 12f * s, "GOING IN AS", Bebas, lz, 0.12f * lz,
                        new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, 0.75f));
                // The account's name when signed in, otherwise whatever is typed in the box, with
                // "..." while it is empty.
                string who = SwingOnline.SignedIn ? SwingOnline.Name : _nameIn;
                if (string.IsNullOrEmpty(who)) who = "...";
                Letters(px, pic.yMax + 34f * s, who.ToUpperInvariant(), Bebas, nz, 0.06f * nz, SwingUI.White);
            }
            return y;
        }

        Item OItem(int row)
        {
            // Title and subtitle for every non-field row. OOther's wording depends on why the
            // knock failed, and any unlisted id falls to BACK.
            switch (row)
            {
                case OGoCreate: return new Item { title = "CREATE A ROOM", sub = "Get a code to give your friends", on = true, tag = "" };
                case OGoJoin: return new Item { title = "JOIN A ROOM", sub = "A friend gave you a code", on = true, tag = "" };
                case OCreate: return new Item { title = "CREATE", sub = "Into the city, with this code", on = true, tag = "" };
                case OJoin: return new Item { title = "JOIN", sub = "Into your friend's city", on = true, tag = "" };
                case OCancel: return new Item { title = "CANCEL", sub = "", on = true, tag = "" };
                case ORetry: return new Item { title = "TRY AGAIN", sub = "", on = true, tag = "" };
                case OOther:
                    if (_problem != "noroom")
                        return new Item { title = "JOIN IT", sub = "Go into " + _roomCode.ToUpperInvariant(), on = true, tag = "" };
                    return new Item { title = "CREATE THIS ROOM", sub = "Make " + _roomCode.ToUpperInvariant() + " yourself", on = true, tag = "" };
                default: return new Item { title = "BACK", sub = "", on = true, tag = "" };
            }
        }

        static Color PaperA(float a) => new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, a);

        static void RowLabel(Rect r, string label, bool focus, float s)
        {
            int lz = Mathf.RoundToInt(12f * s);
            Letters(r.x, r.y + lz * 0.6f, label, Bebas, lz, 0.12f * lz, focus ? SwingUI.White : PaperA(0.75f));
        }

        /// <summary>
        /// Outside a GUI event it returns an off-screen point that the drawn rects on this page do
        /// not contain.
        /// </summary>
        static Vector2 MouseAt() => Event.current == null ? new Vector2(-1f, -1f) : Event.current.mousePosition;

        /// <summary>
        /// Draws a labelled text box bound to value by reference. Code input is upper-cased as it
        /// is typed, and any edit clears the red message. With copy set, it also lays out the COPY
        /// button and stores its rect in _copyRect.
        /// </summary>
        void DrawBox(Rect r, string label, string id, ref string value, int most, bool copy, bool focus, float size, string empty, float s)
        {
            RowLabel(r, label, focus, s);
            // The style is built once and shared by both boxes; font, size and padding are set
            // again on every call.
            if (_bigField == null)
            {
                _bigField = new GUIStyle { alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false, clipping = TextClipping.Clip };
                _bigField.normal.textColor = _bigField.hover.textColor = _bigField.focused.textColor = _bigField.active.textColor = SwingUI.White;
            }
            int pad = Mathf.RoundToInt(2f * s);
            _bigField.font = Bebas;
            _bigField.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * s));
            _bigField.padding = new RectOffset(pad, pad, 0, 0);

            float copyW = copy ? 64f * s : 0f;
            float top = r.y + 18f * s;
            float ul = Mathf.Max(1f, Mathf.Round(2f * s));
            Rect box = new Rect(r.x, top, r.width - (copy ? copyW + 14f * s : 0f), r.yMax - top - 8f * s);
            // The underline is lit when IMGUI has this control focused or when the pad is spelling
            // on this row.
            bool hot = GUI.GetNameOfFocusedControl() == id || (_padEdit && focus);
            if (SwingInk.Painting)
            {
                SwingInk.Fill(new Rect(box.x, Mathf.Round(box.yMax), box.width, ul), hot ? SwingUI.HeroC : new Color(1f, 1f, 1f, focus ? 0.7f : 0.3f));
                // The placeholder is painted under the text field only when the value is empty, so
                // it disappears with the first letter.
                if (string.IsNullOrEmpty(value))
                {
                    int ez = Mathf.RoundToInt(Mathf.Min(size, 24f) * s);
                    Letters(box.x + pad, box.center.y, empty, Bebas, ez, 0.08f * ez, PaperA(0.35f));
                }
            }
            GUI.SetNextControlName(id);
            // GUI.TextField enforces the length limit `most` on typed input.
            string typed = GUI.TextField(box, value ?? "", most, _bigField);
            if (typed != value)
            {
                value = id == "on_code" ? typed.ToUpperInvariant() : typed;
                _say = "";
            }
            if (_padEdit && focus && SwingInk.Painting)
            {
                // The caret marker sits where the text before the caret ends, measured with the
                // same style the box draws with.
                string before = (value ?? "").Substring(0, Mathf.Min(_caret, (value ?? "").Length));
                SwingInk.Fill(new Rect(box.x + _bigField.CalcSize(new GUIContent(before)).x - pad, box.yMax - 8f * s,
                                       Mathf.Max(8f * s, _bigField.fontSize * 0.5f), ul), SwingUI.HeroC);
            }
            if (copy)
            {
                _copyRect = new Rect(box.xMax + 14f * s, box.y, copyW, box.height);
                if (SwingInk.Painting)
                {
                    int cz = Mathf.RoundToInt(14f * s);
                    float ct = 0.1f * cz, cmid = _copyRect.center.y;
                    // COPIED shows for 1.5 s after a copy; _copiedAt starts at -9 so it is not
                    // showing at first.
                    bool copied = Time.unscaledTime - _copiedAt < 1.5f;
                    bool over = _copyRect.Contains(MouseAt());
                    string word = copied ? "COPIED" : "COPY";
                    float ww = WidthOf(word, Bebas, cz, ct);
                    float wx = _copyRect.center.x - ww * 0.5f;
                    Letters(wx, cmid, word, Bebas, cz, ct, copied ? SwingUI.GoodC : over ? SwingUI.Paper : new Color(1f, 1f, 1f, 0.55f));
                    if (over && !copied)
                        SwingInk.Fill(new Rect(wx, Mathf.Round(cmid + cz * 0.7f), Mathf.Round(ww), ul), SwingUI.HeroC);
                }
            }
        }

        void DrawNameShown(Rect r, float s)
        {
            RowLabel(r, "YOUR NAME", false, s);
            int nz = Mathf.RoundToInt(24f * s), sz = Mathf.RoundToInt(11f * s);
            float mid = r.y + 34f * s;
            // Signed in, the name comes from the account and is shown but cannot be edited.
            Letters(r.x, mid, SwingOnline.Name.ToUpperInvariant(), Bebas, nz, 0.06f * nz, SwingUI.White);
            Words(new Rect(r.x, mid - sz, r.width, sz * 2f), "From your account", SwingType.Reading, sz, PaperA(0.6f), TextAnchor.MiddleRight);
        }

        void DrawGoing(Rect r, float s)
        {
            RowLabel(r, "ROOM CODE", false, s);
            int cz = Mathf.RoundToInt(40f * s);
            Letters(r.x, r.y + 42f * s, _roomCode.ToUpperInvariant(), Bebas, cz, 0.06f * cz, SwingUI.White);
            if (!SwingInk.Painting) return;
            // A bar that runs along under the code while the door is being knocked on.
            Rect bar = new Rect(r.x, Mathf.Round(r.yMax - 4f * s), r.width, Mathf.Max(1f, Mathf.Round(2f * s)));
            SwingInk.Fill(bar, new Color(1f, 1f, 1f, 0.2f));
            // A lit segment 28% of the bar long sweeps left to right every 1/0.7 ≈ 1.43 s. The
            // head runs from 0 to width + run, and from/to are clipped so the segment slides in
            // and out. Example: width 300 makes run 84 and the head cycle 0..384.
            float run = bar.width * 0.28f;
            float head = Mathf.Repeat(Time.unscaledTime * 0.7f, 1f) * (bar.width + run);
            float from = Mathf.Max(bar.x, bar.x + head - run), to = Mathf.Min(bar.xMax, bar.x + head);
            if (to > from) SwingInk.Fill(new Rect(from, bar.y, to - from, bar.height), SwingUI.Paper);
        }

        float DrawSaid(float x, float y, float w, float s)
        {
            // Returns the height used, label plus wrapped reason plus 6 scaled pixels, so
            // DrawOnline can place the rows under it.
            string said = TroubleSay();
            RowLabel(new Rect(x, y, w, 20f * s), "ROOM " + _roomCode.ToUpperInvariant(), false, s);
            int sz = Mathf.RoundToInt(17f * s);
            float h = WordsHeight(said, SwingType.Reading, sz, w);
            Words(new Rect(x, y + 20f * s, w, h), said, SwingType.Reading, sz, SwingUI.DangerC, TextAnchor.UpperLeft, true);
            return 20f * s + h + 6f * s;
        }

        /// The 0..100 day as a clock and a word for it.
        static string ClockOf(float tod)
        {
            // Four uneven bands: 0–18 is midnight to 6:00, 18–42 is 6:00 to 12:00, 42–62 is 12:00
            // to 18:00, and 62–100 is 18:00 to midnight. Example: 50 gives 12 + 8/20*6 = 14.4
            // hours.
            float hours = tod <= 18f ? tod / 18f * 6f
                        : tod <= 42f ? 6f + (tod - 18f) / 24f * 6f
                        : tod <= 62f ? 12f + (tod - 42f) / 20f * 6f
                        : 18f + (tod - 62f) / 38f * 6f;
            // The % 1440 turns 100 (24:00) back into 00:00. Continuing the example, 14.4 hours is
            // 864 minutes, shown as 14:24 AFTERNOON.
            int minutes = Mathf.RoundToInt(hours * 60f) % 1440;
            string word = tod < 18f ? "NIGHT" : tod < 30f ? "DAWN" : tod < 40f ? "MORNING" : tod < 46f ? "NOON"
                        : tod < 58f ? "AFTERNOON" : tod < 68f ? "SUNSET" : tod < 78f ? "DUSK" : "NIGHT";
            return (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00") + "   " + word;
        }

        void DrawTime(Rect r, bool focus, float s)
        {
            RowLabel(r, "TIME OF DAY", focus, s);
            int lz = Mathf.RoundToInt(12f * s);
            string clock = ClockOf(_setTod);
            float cw = WidthOf(clock, Bebas, lz, 0.12f * lz);
            Letters(r.xMax - cw, r.y + lz * 0.6f, clock, Bebas, lz, 0.12f * lz, SwingUI.White);
            // The strip rect is stored on every pass, painting or not, so the drag in
            // NavigateOnline works off the latest layout.
            _stripRect = new Rect(r.x, r.y + 22f * s, r.width, 26f * s);
            if (!SwingInk.Painting) return;
            float ul = Mathf.Max(1f, Mathf.Round(2f * s));
            float mid = Mathf.Round(_stripRect.center.y);
            float t01 = Mathf.Clamp01(_setTod / 100f);
            SwingInk.Fill(new Rect(_stripRect.x, mid, _stripRect.width, ul), new Color(1f, 1f, 1f, 0.3f));
            // The knob's x is the strip's left edge plus the fraction of the width; 50 puts it in
            // the middle.
            float knob = Mathf.Round(_stripRect.x + _stripRect.width * t01);
            SwingInk.Fill(new Rect(_stripRect.x, mid, knob - _stripRect.x, ul), focus ? SwingUI.HeroC : PaperA(0.8f));
            float kw = Mathf.Max(2f, Mathf.Round(5f * s)), kh = Mathf.Round(16f * s);
            SwingInk.Fill(new Rect(knob - kw * 0.5f, mid + ul * 0.5f - kh * 0.5f, kw, kh), focus ? SwingUI.Paper : new Color(1f, 1f, 1f, 0.8f));
        }

        void DrawWeather(Rect r, bool focus, float s)
        {
            RowLabel(r, "WEATHER", focus, s);
            string[] names = SwingWeather.Names;
            int wz = Mathf.RoundToInt(15f * s);
            // Every weather name gets an equal cell across the row; the loop stops at whichever of
            // the names or _wxRect runs out first.
            float wt = 0.1f * wz, cell = r.width / names.Length, mid = r.y + 34f * s;
            float ul = Mathf.Max(1f, Mathf.Round(2f * s));
            for (int i = 0; i < names.Length && i < _wxRect.Length; i++)
            {
                Rect hit = new Rect(r.x + i * cell, r.y + 20f * s, cell, 28f * s);
                // The hit rect is stored before the painting check, so clicks work on every pass.
                _wxRect[i] = hit;
                bool chosen = i == _setWx;
                bool over = hit.Contains(MouseAt());
                float ww = WidthOf(names[i], Bebas, wz, wt);
                float wx = Mathf.Round(hit.center.x - ww * 0.5f);
                Letters(wx, mid, names[i], Bebas, wz, wt, chosen ? SwingUI.Paper : new Color(1f, 1f, 1f, over ? 0.85f : 0.55f));
                if (chosen && focus && SwingInk.Painting)
                    SwingInk.Fill(new Rect(wx, Mathf.Round(mid + wz * 0.75f), Mathf.Round(ww), ul), SwingUI.HeroC);
            }
        }

        void PortraitStart()
        {
            // Each lamp is a point light parented to the portrait root that lights layer 6 only,
            // the layer the body is moved to once it is coloured.
            void Lamp(Vector3 at, float power, Color tint)
            {
                var go = new GameObject("Lamp");
                go.transform.SetParent(_pvRoot.transform, false);
                go.transform.localPosition = at;
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 12f;
                light.intensity = power;
                light.color = tint;
                light.cullingMask = 1 << 6;
                light.renderMode = LightRenderMode.ForcePixel;
            }

            // If a portrait already exists, it is kept as it is.
            if (_pvRoot) return;
            try
            {
                _pvRoot = new GameObject("~OnlinePortrait");
                // The portrait is built at PortraitAt, far off the map.
                _pvRoot.transform.position = PortraitAt;
                _pvBody = new SwingEnemyMesh();
                // If the body cannot be built, everything made so far is torn down and no portrait
                // shows.
                if (!_pvBody.Build(_pvRoot.transform)) { PortraitStop(); return; }
                // The body stays hidden until PortraitStep has applied every colour step.
                _pvBody.root.gameObject.SetActive(false);
                SwingCharacterSkinData look = SwingCharacterSkin.PlayerLook;
                if (look == null) look = SwingCharacterSkin.Load();
                // ApplySlowly returns an enumerator that PortraitStep advances a few milliseconds
                // per frame.
                _pvSteps = SwingCharacterSkin.ApplySlowly(_pvBody.Rig, look);
                // 512×640 with a 24-bit depth buffer and 4× antialiasing; DrawOnline crops it into
                // its 150×200 frame.
                _pvRt = new RenderTexture(512, 640, 24, RenderTextureFormat.ARGB32) { name = "OnlinePortrait", antiAliasing = 4 };

                var lens = new GameObject("Lens");
                lens.transform.SetParent(_pvRoot.transform, false);
                // The lens stands 5.6 units in front of the body at chest height and is turned
                // 180° to face it.
                lens.transform.localPosition = new Vector3(0f, 1.03f, 5.6f);
                lens.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                var cam = lens.AddComponent<Camera>();
                // Only layer 6 is filmed, into the render texture, with a narrow field of view and
                // a clip range of 12 units, so nothing else in the scene shows.
                cam.cullingMask = 1 << 6;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = SwingUI.Black;
                cam.fieldOfView = 26f;
                cam.nearClipPlane = 0.3f;
                cam.farClipPlane = 12f;
                cam.renderingPath = RenderingPath.Forward;
                cam.allowHDR = false;
                cam.allowMSAA = true;
                // A low depth makes this camera render before the main one.
                cam.depth = -50f;
                cam.useOcclusionCulling = false;
                cam.targetTexture = _pvRt;

                Lamp(new Vector3(-2f, 2.6f, 3.2f), 3.2f, new Color(1f, 0.96f, 0.9f));
                Lamp(new Vector3(2.4f, 1.4f, 2.4f), 1.3f, new Color(0.75f, 0.85f, 1f));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                PortraitStop();
            }
        }

        /// Puts the colours on a few milliseconds at a time, then turns the body slowly.
        void PortraitStep()
        {
            // Nothing happens until PortraitStart has built the root.
            if (!_pvRoot) return;
            if (_pvSteps != null)
            {
                // Steps run for up to about 3 ms per frame. A Waiting value ends the slice early
                // so the next step happens on a later frame.
                var clock = Stopwatch.StartNew();
                try
                {
                    do
                    {
                        if (!_pvSteps.MoveNext())
                        {
                            // When the steps are done, the body's whole hierarchy, inactive parts
                            // included, moves to layer 6 for the lamps and lens, then it is shown.
                            _pvSteps = null;
                            foreach (Transform t in _pvBody.root.GetComponentsInChildren<Transform>(true))
                                t.gameObject.layer = 6;
                            _pvBody.root.gameObject.SetActive(true);
                            _pvShown = true;
                            break;
                        }
                        if (_pvSteps.Current == SwingCharacterSkin.Waiting) break;
                    } while (clock.Elapsed.TotalMilliseconds <= 3d);
                }
                catch (Exception e)
                {
                    // A failing step is logged and stepping stops; the body stays hidden.
                    UnityEngine.Debug.LogException(e);
                    _pvSteps = null;
                }
            }
            // A gentle sway of ±24°, with a period of 2π/0.55 ≈ 11.4 s.
            if (_pvShown && _pvBody.root)
                _pvBody.root.localRotation = Quaternion.Euler(0f, Mathf.Sin(Time.unscaledTime * 0.55f) * 24f, 0f);
        }

        void PortraitStop()
        {
            // Every piece is checked before it is freed, so a call when nothing was built does
            // nothing. CloseOnline, GoIn, OnDestroy and the failure paths all end here.
            _pvShown = false;
            _pvSteps = null;
            if (_pvBody != null) { _pvBody.Destroy(); _pvBody = null; }
            if (_pvRoot) UnityEngine.Object.Destroy(_pvRoot);
            _pvRoot = null;
            if (_pvRt)
            {
                // The render texture's memory is released before the object itself is destroyed.
                _pvRt.Release();
                UnityEngine.Object.Destroy(_pvRt);
                _pvRt = null;
            }
        }

        // ---- The pages: story slots, the account and the yes/no ----
        void AddItem(int id, string title, string sub, bool on, string tag = "", bool side = false)
        {
            // Null subtitles and tags become empty strings, so the drawing code can read .Length
            // without checks.
            _items.Add(new Item { id = id, title = title, sub = sub ?? "", on = on, tag = tag ?? "", side = side });
        }

        /// <summary>
        /// Built from live state each time: save data, sign-in status and the form state can all
        /// change while the page is up.
        /// </summary>
        void BuildItems()
        {
            _items.Clear();
            if (_page == Page.Slots)
            {
                if (!_replacing)
                {
                    int free = EmptySlot();
                    // Example: with slots 1 and 3 filled, EmptySlot gives 2 and the row reads "A
                    // new story, in Slot 2".
                    AddItem(ItNewGame, "NEW GAME", free > 0 ? "A new story, in Slot " + free : "Every slot has a game: pick one to replace", true);
                }
                for (int slot = 1; slot <= 3; slot++)
                {
                    // Peek returns null for an empty slot; empty slots read as a place to start.
                    SwingSaveGame.Data data = SwingSaveGame.Peek(slot);
                    string sub = data == null ? "Empty  ·  a new game starts here"
                               : _replacing ? "Replace  ·  " + SwingSaveGame.Describe(data)
                               : SwingSaveGame.Describe(data);
                    // The slot's id is its number, 1 to 3. LAST PLAYED marks the current slot when
                    // it has data. The START OVER box appears only on filled slots, and not while
                    // picking a slot to replace.
                    AddItem(slot, "SLOT " + slot, sub, true,
                            data != null && slot == SwingSaveGame.Current ? "LAST PLAYED" : "",
                            data != null && !_replacing);
                }
                AddItem(ItBack, "BACK", "", true);
            }
            else if (_page == Page.Account)
            {
                SwingOnline.State status = SwingOnline.Status;
                // On the form, SUBMIT and BACK are greyed and ignored while a request is working.
                if (_acct > 0)
                {
                    bool working = status == SwingOnline.State.Working;
                    AddItem(ItSubmit, working ? "ONE MOMENT…" : _acct == 1 ? "SIGN IN" : "CREATE ACCOUNT",
                            _acct == 1 ? "Enter works too" : "Password: 8+ with a capital, a number and a symbol", !working);
                    AddItem(ItBack, "BACK", "", !working);
                }
                else if (SwingOnline.SignedIn)
                {
                    AddItem(ItSignOut, "SIGN OUT", "Play as someone else, or offline", true);
                    AddItem(ItBack, "BACK", "", true);
                }
                else if (status == SwingOnline.State.Starting || status == SwingOnline.State.Working)
                {
                    // While the service starts up, the info row is greyed, so only PLAY OFFLINE
                    // can be chosen.
                    AddItem(ItInfo, "CONNECTING…", "", false);
                    AddItem(ItOffline, "PLAY OFFLINE", "", true);
                }
                else
                {
                    // When the servers are unreachable, sign-in and account creation are greyed
                    // but stay listed.
                    bool up = status != SwingOnline.State.Offline;
                    AddItem(ItSignIn, "SIGN IN", up ? "Your name on the Top 10" : "The SWING servers can't be reached", up);
                    AddItem(ItCreate, "CREATE ACCOUNT", up ? "Any name and a password. You get a login ID" : "", up);
                    AddItem(ItOffline, "PLAY OFFLINE", "Sign in later from your name, bottom right", true);
                }
            }
            else if (_page == Page.Ask)
            {
                AddItem(ItYes, "YES", "", true);
                AddItem(ItNo, "NO", "", true);
            }
            // The index is clamped to the rebuilt list, and the side highlight is dropped if the
            // lit row has no side box.
            _li = Mathf.Clamp(_li, 0, Mathf.Max(0, _items.Count - 1));
            if (_side && (_items.Count == 0 || !_items[_li].side)) _side = false;
        }

        void OpenAccount()
        {
            _page = Page.Account;
            // Opens on the choices, not the form, with any old error cleared.
            _acct = 0;
            _li = 0;
            _side = false;
            SwingOnline.ClearError();
        }

        void Submit()
        {
            // _acct 1 signs in and 2 signs up; 0 sends nothing.
            if (_acct == 1) SwingOnline.SignIn(_user, _pass);
            else if (_acct == 2) SwingOnline.SignUp(_user, _pass);
        }

        void OpenStory()
        {
            _page = Page.Slots;
            _side = false;
            _replacing = false;
            // Row n is slot n because NEW GAME sits at row 0, so the last played slot is lit on
            // opening; with no current slot, NEW GAME is.
            _li = SwingSaveGame.Current > 0 ? SwingSaveGame.Current : 0;
        }

        void NavigateList()
        {
            BuildItems();
            // The sign-in form has its own reader, which leaves the keyboard to the text boxes.
            if (_page == Page.Account && _acct > 0) { NavigateForm(); return; }

            _navCd = Mathf.Max(0f, _navCd - Time.unscaledDeltaTime);
            float step = 0f, side = 0f;
            bool go = false, back = false;
            if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W)) step--;
            if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S)) step++;
            if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A)) side--;
            if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D)) side++;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space)) go = true;
            if (Input.GetKeyDown(KeyCode.Backspace)) back = true;

            bool moved = (Input.mousePosition - _mousePrev).sqrMagnitude > 4f;
            if (Input.anyKeyDown || moved) _padLast = false;
            _mousePrev = Input.mousePosition;

            Vector2 mouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            for (int i = 0; i < _items.Count && i < _listRect.Length; i++)
            {
                if (_listRect[i].width <= 0f || !_listRect[i].Contains(mouse)) continue;
                // The side box counts only on rows that have one and only when the pointer is
                // inside its rect.
                bool onSide = _items[i].side && _sideRect[i].Contains(mouse);
                // Hover follows the mouse only when it moved; a click also accepts.
                if (moved) { _li = i; _side = onSide; }
                if (!Input.GetMouseButtonDown(0)) break;
                _li = i;
                _side = onSide;
                go = true;
                break;
            }

            var pad = Gamepad.current;
            if (pad != null)
            {
                Vector2 stick = pad.dpad.ReadValue() + pad.leftStick.ReadValue();
                if (Mathf.Abs(stick.y) > 0.5f) step -= Mathf.Sign(stick.y);
                if (Mathf.Abs(stick.x) > 0.5f) side += Mathf.Sign(stick.x);
                if (pad.buttonSouth.wasPressedThisFrame) go = true;
                if (pad.buttonEast.wasPressedThisFrame) back = true;
                if (stick.sqrMagnitude > 0.25f || pad.buttonSouth.wasPressedThisFrame || pad.buttonEast.wasPressedThisFrame) _padLast = true;
            }

            // Vertical steps win and clear the side highlight. Sideways input only matters on rows
            // with a side box: right lights START OVER and left returns to the row.
            if (_navCd <= 0f && step != 0f && _items.Count > 0)
            {
                _li = (_li + (int)Mathf.Sign(step) + _items.Count) % _items.Count;
                _side = false;
                _navCd = RowSlowCd;
            }
            else if (_navCd <= 0f && side != 0f && _items.Count > 0)
            {
                _side = side > 0f && _items[_li].side;
                _navCd = RowSlowCd;
            }

            // Back is handled before accept, so a frame with both steps back.
            if (back) { StepBack(); return; }
            if (go) ListAccept();
        }

        /// The sign-in form: the keys belong to the text boxes, so only Enter, the mouse and a pad act.
        void NavigateForm()
        {
            // No arrow keys here; they belong to the text boxes. The mouse hovers and clicks rows,
            // and the pad steps them.
            bool moved = (Input.mousePosition - _mousePrev).sqrMagnitude > 4f;
            _mousePrev = Input.mousePosition;
            Vector2 mouse = new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y);
            for (int i = 0; i < _items.Count && i < _listRect.Length; i++)
            {
                if (_listRect[i].width <= 0f || !_listRect[i].Contains(mouse)) continue;
                if (moved) _li = i;
                if (!Input.GetMouseButtonDown(0)) break;
                _li = i;
                ListAccept();
                return;
            }

            var pad = Gamepad.current;
            if (pad != null)
            {
                // The cooldown only counts down when a pad is connected, since only the pad steps
                // rows here.
                _navCd = Mathf.Max(0f, _navCd - Time.unscaledDeltaTime);
                float y = pad.dpad.ReadValue().y + pad.leftStick.ReadValue().y;
                if (_navCd <= 0f && Mathf.Abs(y) > 0.5f && _items.Count > 0)
                {
                    _li = (_li - (int)Mathf.Sign(y) + _items.Count) % _items.Count;
                    _navCd = RowSlowCd;
                    _padLast = true;
                }
                if (pad.buttonEast.wasPressedThisFrame) { _padLast = true; StepBack(); return; }
                if (pad.buttonSouth.wasPressedThisFrame) { _padLast = true; ListAccept(); return; }
            }
            // Enter submits whatever row is lit, so the form can be sent from inside a text box.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) Submit();
        }

        void ListAccept()
        {
            // Out-of-range or greyed rows do nothing.
            if (_li < 0 || _li >= _items.Count) return;
            Item it = _items[_li];
            if (!it.on) return;
            switch (it.id)
            {
                case ItBack:
                case ItNo:
                    StepBack();
                    return;
                case ItYes:
                {
                    // The page and row are restored before the action runs, so an action that
                    // changes the page itself, as StartNew does, is not undone afterwards.
                    Action yes = _askYes;
                    _askYes = null;
                    _page = _askBack;
                    _li = _askBackLi;
                    _side = false;
                    yes?.Invoke();
                    return;
                }
                case ItSignIn:
                case ItCreate:
                    // The form opens empty, and DrawFields puts focus in the first box on its next
                    // repaint.
                    _acct = it.id == ItSignIn ? 1 : 2;
                    _user = "";
                    _pass = "";
                    _focusUser = true;
                    _li = 0;
                    SwingOnline.ClearError();
                    return;
                case ItOffline:
                    // Declined stops Update from opening the account page by itself again.
                    SwingOnline.Declined = true;
                    _page = Page.Cards;
                    return;
                case ItSignOut:
                    // After signing out, the list rebuilds to the signed-out choices with the
                    // first one lit.
                    SwingOnline.SignOut();
                    _li = 0;
                    return;
                case ItSubmit:
                    Submit();
                    return;
                case ItNewGame:
                {
                    // A free slot starts at once; with none free, the slot list switches to
                    // picking one to replace, with NEW GAME itself hidden.
                    int free = EmptySlot();
                    if (free > 0) { StartNew(free); return; }
                    _replacing = true;
                    _li = 0;
                    _side = false;
                    return;
                }
                default:
                {
                    // Any other id is a slot number. Empty starts a new game, the side box or
                    // replace mode asks first, and otherwise the save is loaded.
                    int slot = it.id;
                    SwingSaveGame.Data data = SwingSaveGame.Peek(slot);
                    if (data == null) { StartNew(slot); return; }
                    if (_side || _replacing)
                    {
                        Ask("START OVER IN SLOT " + slot + "?", SwingSaveGame.Describe(data) + "  —  replaced by a new game.",
                            () => StartNew(slot));
                        return;
                    }
                    LoadSlot(slot);
                    return;
                }
            }
        }

        static int EmptySlot()
        {
            // Returns the first empty slot from 1 to 3, or 0 if all are full.
            for (int slot = 1; slot <= 3; slot++)
                if (SwingSaveGame.Peek(slot) == null) return slot;
            return 0;
        }

        /// The yes/no page; NO is lit to begin with.
        void Ask(string title, string sub, Action yes)
        {
            // The return page and row are kept so both YES and NO land where the question was
            // asked.
            _askBack = _page;
            _askBackLi = _li;
            _askTitle = title;
            _askSub = sub;
            _askYes = yes;
            _page = Page.Ask;
            // Row 1 is NO, so an accidental accept does nothing harmful.
            _li = 1;
            _side = false;
        }

        /// Back a single step, the way Escape does. The cards are the one case that
        /// reports false.
        public static bool BackStep()
        {
            // False when there is no menu or it is not active, so the caller can treat the press
            // as its own.
            if (_it == null || !Active) return false;
            if (SwingSaveGame.Busy) return true;            // ignore it: nothing must leave a screen mid-load
            // True means the press was used, even when the page stays the same.
            return _it.StepBack();
        }

        bool StepBack()
        {
            switch (_page)
            {
                case Page.Ask:
                    // The question is dropped without running its action.
                    _page = _askBack; _li = _askBackLi; _askYes = null; _side = false; return true;
                case Page.Account:
                    // With a request working, the form cannot be left, though the press still
                    // counts as used.
                    if (_acct > 0 && SwingOnline.Status != SwingOnline.State.Working)
                    {                                       // from typing back to the choices, not off the cover
                        _acct = 0; _pass = ""; _li = 0;
                        UnityEngine.GUIUtility.keyboardControl = 0;
                        SwingOnline.ClearError();
                        return true;
                    }
                    // From the choices, back returns to the cards.
                    if (_acct == 0) _page = Page.Cards;
                    return true;
                case Page.Slots:
                    // In replace mode, back returns to the normal slot list before leaving it.
                    if (_replacing) { _replacing = false; _li = 0; _side = false; return true; }
                    // Back on the cards with STORY (index 1) lit.
                    _page = Page.Cards; _sel = 1; _side = false;
                    return true;
                case Page.Online:
                    OnlineBack();                           // Escape steps back a page, no further than Home
                    return true;
                default:
                    return false;
            }
        }

        void StartNew(int slot)
        {
            // The slot is started fresh before the opening scene plays; the scene's end calls
            // EnterDirect.
            SwingSaveGame.NewGame(slot);
            _page = Page.Cards;
            _replacing = false;
            // Each new run opens with its cut scene, which hands over to the game.
            SwingStoryOpening.Play(() => EnterDirect());
        }

        /// <summary>
        /// Lets other code hide or show the HUD directly.
        /// </summary>
        public static void HideHud(bool hide) { HudSuppressed = hide; }

        void LoadSlot(int slot)
        {
            // EnterDirect runs once the load finishes.
            SwingSaveGame.Load(slot, () => EnterDirect(), true);
        }

        /// Straight into play, without the swoop.
        void EnterDirect()
        {
            // The swoop is skipped, the HUD is shown, and the rig's field of view comes back at
            // once. Disabling the component stops LateUpdate and OnGUI until Arrive enables it
            // again.
            _page = Page.Cards;
            Chosen = Mode.Story;
            Active = false;
            _swooping = false;
            HudSuppressed = false;
            if (_camC && _rigFov > 0f) _camC.fieldOfView = _rigFov;
            if (_input) _input.SetSettingsOpen(false);
            UnityEngine.Cursor.visible = false;
            UnityEngine.Cursor.lockState = CursorLockMode.Locked;
            enabled = false;
        }

        public static bool QuitToHome()
        {
            // Only from play: no menu, a menu already up, or a save in progress reports false.
            if (_it == null || Active || SwingSaveGame.Busy) return false;
            // The mode is captured now because Arrive resets Chosen. StandDown runs first, then
            // Arrive, through the callbacks SwingSaveGame.ToHome is given.
            Mode was = Chosen;
            var home = _it;
            return SwingSaveGame.ToHome(
                () => _it.StandDown(),
                () => home.Arrive(was));
        }

        void StandDown()
        {
            // Unwind everything play left running, each part on its own so one failure cannot stop the rest.
            void Try(string what, System.Action a)
            {
                // Each part is wrapped on its own, so one failure is logged with its name and the
                // rest still run.
                try { a(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); UnityEngine.Debug.LogWarning("[SWING] home · couldn't put away " + what); }
            }
            Try("the pause menu", () => SwingPauseMenu.Resume());
            Try("the missions", () => SwingMissionMenu.StandDown());
            // The story guide is only put away while a story is running.
            if (SwingSaveGame.InStory) Try("the story", () => SwingStoryGuide.PutAway());
            Try("the car", () => { if (SwingDriver.Instance != null) SwingDriver.Instance.ExitNow(); });
            Try("the helm", () => SwingBoats.LetGo());
            Try("the cockpit", () => SwingAircraft.LetGo());
            Try("the chute", () => SwingParachute.LetGo());
            Try("the shark", () => SwingShark.Cancel());
            Try("his web grabs", () => SwingCombatWeb.ClearAll());

            var motor = Motor;
            if (motor)
            {
                // Seat and scope are cleared only if a player motor exists.
                Try("the seat", () => motor.StandUp());
                Try("the scope", () => { var g = motor.GetComponent<SwingGunner>(); if (g != null && g.Scoped) g.LeaveScope(); });
            }
            if (!_input) _input = UnityEngine.Object.FindFirstObjectByType<SwingInput>();
            // The photo pause is closed only if the input says a menu is open.
            if (_input != null && _input.MenuOpen) Try("the photo pause", () => _input.SetMenuOpen(false));
            if (_input != null) Try("the fight stance", () => _input.ClearFightLatch());

            Try("the room", () => SwingNet.Leave());
            Try("the wanted level", () => SwingWanted.Forget());
            Try("the TV", () => SwingScreen.StandDownAll());
            Try("the street", () => SwingStreetSweep.Sweep());
        }

        void Arrive(Mode was)
        {
            // The card for the mode just left is lit again; Space and Test fall back to SANDBOX.
            _sel = was == Mode.Story ? CardStory : was == Mode.Camera ? CardCamera : was == Mode.Multiplayer ? CardMultiplayer : CardSandbox;
            Chosen = SwingHomeScreen.Mode.None;
            Active = true;
            HudSuppressed = true;
            _page = Page.Cards; _replacing = false; _side = false; _askYes = null; _acct = 0;
            // _page is already Cards here, so CloseOnline does not store a name; it only frees the
            // portrait and clears focus.
            CloseOnline();
            _swooping = false; _swoopFromSet = false; _destSet = false;
            // The orbit reseeds to the designed first frame and the overview is switched off.
            _orbitInit = false; _overview = false;
            // Placement waits three frames, then PlaceHome runs from Update.
            _placeFrames = 3;       // a few frames before he is stood in his flat
            _placeTries = 0;
            enabled = true;
            if (!_input) _input = UnityEngine.Object.FindFirstObjectByType<SwingInput>();
            if (_input) _input.SetSettingsOpen(true);
            UnityEngine.Cursor.visible = true;
            UnityEngine.Cursor.lockState = CursorLockMode.None;

            // A failure restoring the launch city is logged, and the rest of the return still goes
            // ahead.
            try
            {
                var session = UnityEngine.Object.FindAnyObjectByType<SwingWorldSession>();
                if (session) session.RestoreLaunchCity();
            }
            catch (Exception e) { UnityEngine.Debug.LogException(e); }

            // The weather stops drifting and stays as it is.
            SwingWeather.Hold(SwingWeather.State, 0f);

            // The screens go back to the menu's channel.
            if (SwingScreen.Programme != "news_storm") SwingScreen.Air("news_storm");

            SwingToast.Forget();

            UnityEngine.Debug.Log("[SWING] home · back to the cards from " + was.ToString().ToUpperInvariant());
        }

        /// Stand on the save's spot in the sandbox flat, with its heading.
        void PlaceHome()
        {
            // Without a motor or a ready flat, he is left where play ended.
            var motor = Motor;
            // No flat means there is nowhere to go back to: leave him where play ended.
            if (!motor || !SwingApartment.Ready) { UnityEngine.Debug.Log("[SWING] home · no flat to stand him in: left where play ended"); return; }

            // Find the ground and stand him on it; try again a little later while it isn't there yet.
            if (!SwingFastTravel.ToSpot(motor, SwingApartment.SpawnSource / U, out string why))
            {
                // Placement is retried every 2 frames, up to 30 tries (about 60 frames), before it
                // is given up and logged.
                if (++_placeTries < 30) _placeFrames = 2;
                else UnityEngine.Debug.Log("[SWING] home · couldn't stand him in his flat (" + why + "): left where play ended");
                return;
            }
            // Once he stands on the spot, the facing taken at first sight is restored and the
            // camera rig is snapped to it.
            SwingPlayerDamage.ForgetSafeSpot();
            if (_homeYawSet)
            {
                motor.FaceYaw(_homeYaw);
                var rig = UnityEngine.Object.FindFirstObjectByType<SwingCameraRig>();
                if (rig != null) rig.SnapLook(_homeYaw, 8f);
            }
        }

        Transform _cam;
        SwingPlayerMotor _motor;
        Camera _camC;
        /// <summary>
        /// The camera is looked up lazily and cached until it is destroyed; _camC caches the same
        /// camera's component for field-of-view changes.
        /// </summary>
        Transform Cam
        {
            get
            {
                if (!_cam)
                {
                    // The game's camera is tagged MainCamera; failing that, the rig's own child.
                    Camera c = UnityEngine.Camera.main;
                    // With no main camera, the first camera under the rig is used.
                    if (!c) { var rig = UnityEngine.Object.FindFirstObjectByType<SwingCameraRig>(); if (rig) c = rig.GetComponentInChildren<Camera>(); }
                    if (c) { _cam = c.transform; _camC = c; }
                }
                return _cam;
            }
        }
        /// <summary>
        /// Cached like Cam, and searched again whenever the motor is gone.
        /// </summary>
        SwingPlayerMotor Motor
        { get { if (!_motor) _motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>(); return _motor; } }

        /// Where the camera wants to be, and what it is on.
        bool MenuPose(out Vector3 pos, out Quaternion rot)
        {
            // Without a motor there is nothing to aim at, and LateUpdate leaves the camera alone.
            pos = Vector3.zero; rot = Quaternion.identity;
            if (!Motor) return false;

            // The designed shot is seeded once from the inspector values; after that, the orbit
            // state changed by SteerOrbit decides the pose.
            float dist = menuFeetBack * 0.3048f;
            Vector3 aimAt = Motor.transform.position + Vector3.up * aimHeight;
            if (!_orbitInit)
            {   // the designed first frame
                _yaw = menuYaw;
                _pitch = startPitch;
                _dist = dist / Mathf.Cos(startPitch * Mathf.Deg2Rad);
                _orbitInit = true;
            }

            pos = OrbitPos(aimAt, _yaw, _pitch, _dist);
            // The rotation always looks straight at the aim point, so steering only changes where
            // the camera stands.
            rot = Quaternion.LookRotation((aimAt - pos).normalized, Vector3.up);
            return true;
        }

        void ToggleOverview()
        {
            // Typing a code is what the keys are for, not a view change.
            if (TypingNow || !Input.GetKeyDown(KeyCode.K)) return;
            // K does nothing during a swoop.
            if (_swooping) return;
            if (!_overview)
            {
                // Entering the overview saves the current pitch and distance, and leaving it puts
                // them back, so steering done inside the overview is not kept.
                _savedPitch = _pitch;
                _savedDist = _dist;
                _pitch = overviewPitch;
                _dist = overviewDist;
                _overview = true;
            }
            else
            {
                _pitch = _savedPitch;
                _dist = _savedDist;
                _overview = false;
            }
        }

        /// Orbit point -> position. yaw is the compass heading to the camera, pitch the angle up.
        static Vector3 OrbitPos(Vector3 aim, float yawDeg, float pitchDeg, float dist)
        {
            // Example: yaw 0, pitch 0, dist 10 gives aim minus (0, 0, 10), behind along -z; at
            // pitch 90 the camera is straight above. The horizontal part shrinks by cos(pitch) and
            // the height grows by sin(pitch).
            float yaw = yawDeg * Mathf.Deg2Rad, pitch = pitchDeg * Mathf.Deg2Rad;
            Vector3 back = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            return aim - back * (dist * Mathf.Cos(pitch)) + Vector3.up * (dist * Mathf.Sin(pitch));
        }

        /// Position -> yaw, pitch and distance about the aim point.
        static void OrbitOf(Vector3 aim, Vector3 pos, out float yawDeg, out float pitchDeg, out float dist)
        {
            // The inverse of OrbitPos. Example: pos = aim + (0, 0, -10) gives back (0, 0, 10), yaw
            // atan2(0, 10) = 0, pitch 0 and dist 10, which OrbitPos(aim, 0, 0, 10) turns back into
            // the same point.
            Vector3 d = pos - aim;
            // The 0.01 floor prevents a division by zero, and the clamp keeps rounding error from
            // handing Asin a value just outside -1..1.
            dist = Mathf.Max(0.01f, d.magnitude);
            pitchDeg = Mathf.Asin(Mathf.Clamp(d.y / dist, -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 back = new Vector3(-d.x, 0f, -d.z);
            // Directly above or below there is no heading, so yaw falls back to 0.
            yawDeg = back.sqrMagnitude < 1e-6f ? 0f : Mathf.Atan2(back.x, back.z) * Mathf.Rad2Deg;
        }

        /// Dead zone, rescaled so the stick still reaches 1 at its edge.
        static float Dz(float v, float dz)
        {
            // Example: v 0.62 with dz 0.24 gives (0.62 - 0.24) / 0.76 = 0.5, and full deflection
            // still gives 1.
            float a = Mathf.Abs(v);
            return a <= dz ? 0f : Mathf.Sign(v) * (a - dz) / (1f - dz);
        }

        bool _overview;
        /// <summary>
        /// The pitch and distance saved on entering the overview, restored on leaving it.
        /// </summary>
        float _savedPitch, _savedDist;
        /// <summary>
        /// Where the right-drag last was, so each frame adds only the new movement.
        /// </summary>
        Vector3 _lastMouse;

        void SteerOrbit()
        {
            float dt = Time.unscaledDeltaTime;
            float dYaw = 0f, dPitch = 0f, dDist = 0f;

            var pad = Gamepad.current;
            if (pad != null)
            {
                // The stick at full deflection turns 110°/s and tilts 70°/s. The right trigger
                // pulls away and the left pushes in, at up to 30 units a second.
                var s = pad.rightStick.ReadValue();
                dYaw -= Dz(s.x, 0.24f) * 110f * dt;
                dPitch += Dz(s.y, 0.24f) * 70f * dt;
                dDist -= (Dz(pad.rightTrigger.ReadValue(), 0.18f) - Dz(pad.leftTrigger.ReadValue(), 0.18f)) * 30f * dt;
            }

            // The anchor is taken on the press, so the first drag frame does not jump by however
            // far the mouse moved since the last drag.
            if (Input.GetMouseButtonDown(1)) _lastMouse = Input.mousePosition;
            if (Input.GetMouseButton(1))
            {
                Vector3 m = Input.mousePosition;
                Vector3 dm = m - _lastMouse;
                _lastMouse = m;
                // Mouse drags turn 0.22° and tilt 0.16° per pixel; each wheel notch moves the
                // camera 3.5 units.
                dYaw -= dm.x * 0.22f;
                dPitch += dm.y * 0.16f;
            }

            dDist -= Input.mouseScrollDelta.y * 3.5f;

            _yaw += dYaw;
            // Pitch is kept within 8–82° so the camera never goes below or over the player, and
            // distance within 12–420, or up to the overview distance while the overview is up.
            _pitch = Mathf.Clamp(_pitch + dPitch, MinPitch, MaxPitch);
            // The overview raises only the upper limit; for example, with overviewDist 1500 the
            // limit becomes 1500 instead of 420.
            _dist = Mathf.Clamp(_dist + dDist, MinDist, _overview ? Mathf.Max(MaxDist, overviewDist) : MaxDist);

            // R, the middle button or the right stick click brings back the designed shot; R is
            // ignored while typing.
            bool recall = (!TypingNow && Input.GetKeyDown(KeyCode.R)) || Input.GetMouseButtonDown(2);
            if (pad != null && pad.rightStickButton.wasPressedThisFrame) recall = true;
            if (recall) _orbitInit = false;   // reseeded next frame
        }

        /// <summary>
        /// While the menu is up, this drives the orbit camera; after Enter, it flies the swoop;
        /// otherwise it leaves the camera to the game.
        /// </summary>
        void LateUpdate()
        {
            if (!Cam) return;

            if (SwingCharacterEditor.Active) return;
            if (Active)
            {
                // The pose is set once so SteerOrbit sees the current frame, then built again with
                // the steered values and lifted clear of the ground.
                if (MenuPose(out Vector3 pos, out Quaternion rot))
                {
                    Cam.position = pos;
                    Cam.rotation = rot;
                    SteerOrbit();
                    if (MenuPose(out Vector3 p2, out Quaternion r2))
                    {
                        // World to city units (×U) for the ground lookup, probing from 40 city
                        // units above the camera, then back to world units. The camera ends at
                        // least CamClearance above the ground, and the look is re-aimed after the
                        // lift.
                        float floor = SwingCityBoxes.GroundHeightAt(p2.x * U, p2.z * U, p2.y * U + 40f) / U;
                        p2.y = Mathf.Max(p2.y, floor + CamClearance);
                        Cam.position = p2;
                        Cam.rotation = Quaternion.LookRotation((Motor.transform.position + Vector3.up * aimHeight - p2).normalized, Vector3.up);
                    }
                }
                // The menu's own lens; the rig's is kept to give back.
                if (_camC)
                {
                    // The rig's own field of view is taken only once, before the menu's replaces
                    // it.
                    if (_rigFov <= 0f) _rigFov = _camC.fieldOfView;
                    _camC.fieldOfView = menuFov;
                }
                return;
            }

            if (!_swooping) return;

            _swoopT += Time.unscaledDeltaTime;
            // A quintic ease, 6t⁵ - 15t⁴ + 10t³: it starts and ends with zero speed and
            // acceleration, and t = 0.5 gives 0.5.
            float t01 = Mathf.Clamp01(_swoopT / SwoopDur);
            float e = t01 * t01 * t01 * (t01 * (t01 * 6f - 15f) + 10f);   // quintic ease

            // The swoop needs the player to aim at; without one the frame is skipped, though time
            // still advances.
            if (!Motor) return;

            // Target each frame, lerped (so a step in the playfield is a moment, not a snap).
            Vector3 cur = Cam.position;
            Quaternion curRot = Cam.rotation;
            // The destination starts where the camera is on the swoop's first frame, then trails
            // the camera's pose each frame with k = 1 - e^(-6·dt); at 60 fps that is about 0.095.
            if (!_destSet) { _dest = cur; _destRot = curRot; _destSet = true; }
            float kk = 1f - Mathf.Exp(-Time.unscaledDeltaTime * 6f);
            _dest = Vector3.Lerp(_dest, cur, kk);
            _destRot = Quaternion.Slerp(_destRot, curRot, kk);
            Vector3 d = _dest;
            Quaternion destRot = _destRot;

            // The last look, and by the end the in-game one.
            Vector3 aim = Motor.transform.position + Vector3.up * aimHeight;

            // The start position, on the menu orbit, captured once.
            if (!_swoopFromSet)
            {
                // The start is rebuilt from the orbit values rather than read from the camera,
                // which by now holds whatever pose it was given this frame.
                _swoopFrom = OrbitPos(aim, _yaw, _pitch, _dist);
                _swoopFromRot = Quaternion.LookRotation((aim - _swoopFrom).normalized, Vector3.up);
                _swoopFromSet = true;
            }

            Vector3 p0 = _swoopFrom;
            // Control points: part way along, then behind where the rig wants to be, a little higher.
            Vector3 u = new Vector3(d.x - p0.x, 0f, d.z - p0.z);
            // B sits 38% of the horizontal way along, at the start height. R sits behind the
            // destination along the player's facing, lifted 20% of the way back toward the start
            // height.
            Vector3 B = p0 + u * 0.38f;
            float yaw = Motor.FacingYaw * Mathf.Deg2Rad;
            Vector3 ahead = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
            // The lead-in is 22% of the horizontal distance, kept between 18 and 70. Example: 150
            // units across gives 33.
            float gap = Mathf.Clamp(u.magnitude * 0.22f, 18f, 70f);
            Vector3 R = d - ahead * gap;
            R.y = d.y + (p0.y - d.y) * 0.2f;

            float inv = 1f - e;
            // A cubic Bézier from p0 through B and R to d: e = 0 is the start and e = 1 lands
            // exactly on the destination.
            Vector3 newPos = inv * inv * inv * p0 + 3f * inv * inv * e * B + 3f * inv * e * e * R + e * e * e * d;
            Cam.position = newPos;
            // Early on the camera looks at the player; by the end it holds the destination's
            // rotation.
            Cam.rotation = Quaternion.Slerp(Quaternion.LookRotation((aim - newPos).normalized, Vector3.up), destRot, e);
            if (_camC)
            {
                // Without a captured rig value, the field of view eases to 70.
                float toFov = _rigFov > 0f ? _rigFov : 70f;
                _camC.fieldOfView = Mathf.Lerp(menuFov, toFov, e);
            }

            // At the end, the HUD and the game's input are handed back and the component turns
            // itself off.
            if (t01 >= 1f)
            {
                _swooping = false;
                HudSuppressed = false;
                if (_input) _input.SetSettingsOpen(false);
                enabled = false;
            }
        }

        void OnDestroy()
        {
            // The static pointer is cleared only if it still points here, the portrait is freed,
            // and the statics are left as in play.
            if (_it == this) _it = null;
            PortraitStop();
            Active = false;
            HudSuppressed = false;
        }

        // ---- Type ----
        static float Fs => UnityEngine.Screen.height / 619f;

        /// The designed face, or the platform's own if the asset is missing: a label cannot
        /// disappear just because a file did.
        static Font Bebas
        {
            get
            {
                // Resources.Load is tried again on each access while the font is missing; the
                // built-in lettering face stands in meanwhile.
                if (_bebasFace == null) _bebasFace = Resources.Load<Font>("Fonts/BebasNeue-Regular");
                return _bebasFace != null ? _bebasFace : SwingType.Lettering;
            }
        }
        /// Whether a face is the loaded Bebas and not its fallback.
        static bool IsBebas(Font f) => f != null && f == _bebasFace;
        static Font _bebasFace;
        static GUIStyle _tc;

        /// <summary>
        /// Returns one shared style, reconfigured on each call, so it has to be used before the
        /// next TC call changes it.
        /// </summary>
        static GUIStyle TC(Font f, int px, TextAnchor a, bool wrap = false)
        {
            if (_tc == null) _tc = new GUIStyle { richText = false,
                clipping = TextClipping.Overflow, padding = new RectOffset(), margin = new RectOffset() };
            _tc.font = f;
            _tc.fontSize = Mathf.Max(6, px);
            _tc.alignment = a;
            _tc.wordWrap = wrap;
            _tc.fontStyle = FontStyle.Normal;
            return _tc;
        }

        /// Characters as strings, cached: building a string per character on
        /// every frame would be per-frame garbage.
        static readonly string[] _chars = new string[128];
        /// One GUIContent for every label, reassigning .text only.
        static readonly GUIContent _gc1 = new GUIContent();
        /// <summary>
        /// ASCII characters are cached as strings on first use; anything above 127 gets a new
        /// string every time.
        /// </summary>
        static string Ch(char c)
            => c < 128 ? _chars[c] ?? (_chars[c] = c.ToString()) : c.ToString();

        /// Width of a run, with the same per-letter tracking it will be drawn with, and (if
        /// asked) the width of every character on the way: ONE CalcSize per character.
        static float WidthOf(string s, Font f, int px, float ls, float[] widths = null)
        {
            // The tracking is added after every character, the last one included, just as Letters
            // advances. Example: "AB" measures wA + ls + wB + ls.
            if (string.IsNullOrEmpty(s)) return 0f;
            GUIStyle st = TC(f, px, TextAnchor.MiddleLeft);
            float w = 0f;
            for (int i = 0; i < s.Length; i++)
            {
                _gc1.text = Ch(s[i]);
                float cw = st.CalcSize(_gc1).x;
                if (widths != null) widths[i] = cw;
                w += cw + ls;
            }
            return w;
        }

        /// Letters one by one with a fixed advance, so the gap is BETWEEN letters and not
        /// inside them. `mid` is the vertical centre of the cap height, not of a text box.
        /// `widths`, as WidthOf fills it, is read back instead of measuring every letter
        /// again: it holds each character's advance WITHOUT tracking, same as CalcSize gave.
        static void Letters(float x, float mid, string s, Font f, int px, float ls, Color c, float[] widths = null)
        {
            // Only the painting pass draws, and nearly transparent text is skipped.
            if (!SwingInk.Painting || string.IsNullOrEmpty(s) || c.a <= 0.003f) return;
            GUIStyle st = TC(f, px, TextAnchor.MiddleLeft);
            st.normal.textColor = c;
            float h = px * 1.4f;
            // Seat the caps on the mid line: Bebas and the fallback face need different nudges.
            float top = Mathf.Round(mid - h * 0.5f + px * (IsBebas(f) ? 0.05f : 0.015f));
            Color was = GUI.color;
            GUI.color = Color.white;        // the colour comes from the style
            for (int i = 0; i < s.Length; i++)
            {
                _gc1.text = Ch(s[i]);
                float wd = widths != null ? widths[i] : st.CalcSize(_gc1).x;
                // Each rect gets 2 extra pixels so the glyph is not clipped at its right edge.
                st.Draw(new Rect(Mathf.Round(x), top, wd + 2f, h), _gc1, false, false, false, false);
                x += wd + ls;
            }
            GUI.color = was;
        }

        static void Words(Rect r, string s, Font f, int px, Color c, TextAnchor a, bool wrap = false)
        {
            if (!SwingInk.Painting || string.IsNullOrEmpty(s) || c.a <= 0.003f) return;
            GUIStyle st = TC(f, px, a, wrap);
            st.normal.textColor = c;
            _gc1.text = s;
            Color was = GUI.color;
            GUI.color = Color.white;
            // Words draws the whole string in one call, with optional wrapping; WordsHeight
            // measures with the same settings so the reserved rect fits.
            st.Draw(r, _gc1, false, false, false, false);   // ONE Draw call, for a label this wide
            GUI.color = was;
        }

        static float WordsHeight(string s, Font f, int px, float w)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            _gc1.text = s;
            return TC(f, px, TextAnchor.UpperCenter, true).CalcHeight(_gc1, w);
        }

        /// Letters with a dark halo. The word is measured ONCE and its widths kept for
        /// every pass; the halo letters need no tracking.
        static float[] _glowWidths = new float[32];
        /// <summary>
        /// The halo is 4 rings of 12 faint copies (alpha 0.022 each) at radii of a quarter, half,
        /// three quarters and all of 30·s01, set 4·s01 lower and turned 0.4 rad per ring; the word
        /// is then drawn on top.
        /// </summary>
        static void Glowing(float cx, float mid, string s, Font f, int px, Color c, float s01)
        {
            if (!SwingInk.Painting || string.IsNullOrEmpty(s)) return;
            // The width buffer grows for long words and is reused for all 48 halo passes and the
            // final draw.
            if (_glowWidths.Length < s.Length) _glowWidths = new float[s.Length];
            float x = cx - WidthOf(s, f, px, 0f, _glowWidths) * 0.5f, off = 4f * s01, halo = 30f * s01;
            for (int pass = 1; pass <= 4; pass++)
            {
                float r = halo * pass / 4f;
                for (int a = 0; a < 12; a++)
                {
                    float th = a * Mathf.PI * 2f / 12f + pass * 0.4f;
                    Letters(x + Mathf.Cos(th) * r, mid + off + Mathf.Sin(th) * r, s, f, px, 0f, new Color(0, 0, 0, 0.022f), _glowWidths);
                }
            }
            Letters(x, mid, s, f, px, 0f, c, _glowWidths);
        }

        /// A one-column texture from four stops, built once.
        static Texture2D _shadeDoor, _shadePage;
        /// <summary>
        /// Stop positions and alphas for the two veils; f runs from 1 at row 0 to 0 at row 255.
        /// Example for the cover: f = 0.5 lies between 0.35 and 0.62, t = 0.15/0.27 ≈ 0.56, and the
        /// alpha is 0.3 × 0.56 ≈ 0.17.
        /// </summary>
        static readonly float[] DoorAt = { 0f, 0.35f, 0.62f, 1f }, DoorA = { 0.2f, 0f, 0.3f, 0.75f };
        static readonly float[] PageAt = { 0f, 0.35f, 0.62f, 1f }, PageA = { 0.5f, 0.55f, 0.66f, 0.94f };
        static Texture2D Shade(ref Texture2D t, float[] at, float[] alpha)
        {
            // Built on the first call and kept, HideAndDontSave, for every later call.
            if (t != null) return t;
            t = new Texture2D(1, 256, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            for (int i = 0; i < 256; i++)
            {
                float f = 1f - i / 255f, a = alpha[alpha.Length - 1];
                for (int s = 1; s < at.Length; s++)
                    if (f <= at[s]) { a = Mathf.Lerp(alpha[s - 1], alpha[s], Mathf.InverseLerp(at[s - 1], at[s], f)); break; }
                t.SetPixel(0, i, new Color(SwingUI.Black.r, SwingUI.Black.g, SwingUI.Black.b, a));
            }
            t.Apply();
            return t;
        }

        /// A halftone band down each side and along the bottom, drawn after the veil.
        static void DoorDots(float W, float H)
        {
            // Each band is 9% of the screen width. SwingUI.Scale is shrunk for finer dots and
            // restored in finally even if a draw throws.
            float band = Mathf.Round(W * 0.09f);
            float keep = SwingUI.Scale;
            SwingUI.Scale = keep * 0.55f;           // a cover pressing, not a page card: smaller and finer
            try
            {
                SwingBox.Halftone(new Rect(0, 0, band, H), true, SwingUI.Black, 0.85f);
                SwingBox.Halftone(new Rect(W - band, 0, band, H), false, SwingUI.Black, 0.85f);
                // Bottom band on the rotated world (-90):
                // top of the rotated rect (0,H)-(W,H+band) runs to the screen bottom.
                Matrix4x4 keepM = GUI.matrix;
                // Turning −90° about the bottom-left corner lets the same side-band call draw
                // along the bottom; the GUI matrix is restored afterwards.
                GUIUtility.RotateAroundPivot(-90f, new Vector2(0f, H));
                SwingBox.Halftone(new Rect(0, H, band, W), true, SwingUI.Black, 0.85f);
                GUI.matrix = keepM;
            }
            finally { SwingUI.Scale = keep; }
        }

        // ---- GUI ----
        void OnGUI()
        {
            // No drawing while the menu is inactive or another screen owns the display.
            if (!Active) return;
            if (SwingCharacterEditor.Active) return;
            if (SwingSettingsMenu.IsOpen) return;       // never stack two pages
            if (SwingIntroCutscene.Playing) return;   // the branded beat owns the screen

            float W = UnityEngine.Screen.width, H = UnityEngine.Screen.height, s = Fs;

            // The veil and the halftone edges are drawn only on Repaint, with the cover's lighter
            // shade on the cards and a heavier one on the other pages.
            if (Event.current.type == EventType.Repaint)
            {   // the veil, and on the cover the halftone edges
                Texture2D shade = _page == Page.Cards ? Shade(ref _shadeDoor, DoorAt, DoorA) : Shade(ref _shadePage, PageAt, PageA);
                GUI.DrawTexture(new UnityEngine.Rect(0, 0, W, H), shade, UnityEngine.ScaleMode.StretchToFill, true);
                if (_page == Page.Cards) DoorDots(W, H);
            }

            // The badge rect is cleared every pass and set only when the cards are drawn, so
            // Tab-badge clicks work only on the cover.
            _badgeRect = default(Rect);
            if (_page == Page.Cards)
            {   // the cover: the title, the cards and the account badge
                // The rects of pages that are not shown are zeroed, so the hover loops in Navigate
                // never hit stale areas.
                for (int i = 0; i < _listRect.Length; i++) { _listRect[i] = default(Rect); _sideRect[i] = default(Rect); }
                DrawCard(W, H, s);
                DrawAccount(W, H, s);
            }
            else
            {
                for (int i = 0; i < _cardRect.Length; i++) _cardRect[i] = default(Rect);
                float y = DrawHeading(W, H, s);
                if (_page == Page.Online)
                {   // its own column and its own rows
                    for (int i = 0; i < _listRect.Length; i++) { _listRect[i] = default(Rect); _sideRect[i] = default(Rect); }
                    DrawOnline(y, s);
                }
                else
                {
                    // The rows are rebuilt before drawing so the rows and their rects match what
                    // NavigateList reads next.
                    BuildItems();
                    float w = Mathf.Min(W * 0.36f, 300f * s);
                    if (_page == Page.Account && _acct > 0) y = DrawFields(W * 0.5f, y, w, s);
                    DrawPageRows(y, s);
                }
            }
            DrawKeys(W, H, s);
        }
        void DrawAccount(float W, float H, float s)
        {
            // Signed out, the badge reads PLAYER 1 with Offline or Not signed in under it.
            string who = SwingOnline.SignedIn ? SwingOnline.Name.ToUpperInvariant() : "PLAYER 1";
            string how = SwingOnline.SignedIn ? "Signed in"
                       : SwingOnline.Status == SwingOnline.State.Offline ? "Offline" : "Not signed in";
            int t1 = Mathf.RoundToInt(15f * s), t2 = Mathf.RoundToInt(11f * s);
            float track = 0.08f * t1;
            float wAll = WidthOf(who, Bebas, t1, track);
            _gc1.text = how;
            float wSub = TC(SwingType.Reading, t2, TextAnchor.MiddleRight).CalcSize(_gc1).x;
            float rx = Mathf.Round(W * 0.965f), ry = Mathf.Round(H * 0.035f);
            float w = Mathf.Max(wAll, wSub);

            // ---- the Y toggle, drawn as the thing it is: the BUTTON and a word for it ----
            float capH = t1 * 1.2f, subH = t2 * 1.4f, blockH = capH + subH;
            float hintGap = 10f * s;
            // The glyph is sized to this line, not to the settings' own scale.
            float keep = SwingUI.Scale;
            // The glyph scale is set from 22·s over 48, divided by SwingUI.K, and restored in
            // finally.
            SwingUI.Scale = keep * (22f * s / 48f) / Mathf.Max(0.01f, SwingUI.K);
            try
            {
                float sq = SwingGlyph.Width(SwingBtn.Y, "TAB");
                Rect hint = new Rect(rx - w - hintGap - sq, ry, w + hintGap + sq, blockH);
                // The click area is the whole hint block padded by 8 and 6 scaled pixels; it is
                // stored before the painting check so clicks register on every pass.
                _badgeRect = new Rect(hint.x - 8f * s, hint.y - 6f * s, hint.width + 16f * s, hint.height + 12f * s);
                if (!SwingInk.Painting) return;

                // The name and its status go brighter when the pointer is over them.
                float f = _badgeRect.Contains(UnityEngine.Event.current.mousePosition) ? 1f : 0.75f;
                Letters(rx - wAll, ry + capH * 0.5f, who, Bebas, t1, track, new Color(1, 1, 1, f));
                Words(new Rect(rx - wSub - 2f, ry + capH, wSub + 2f, subH), how, SwingType.Reading, t2,
                      new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, f), TextAnchor.MiddleRight);
                SwingGlyph.Still(new Vector2(hint.x + sq * 0.5f, ry + blockH * 0.5f), SwingBtn.Y, "TAB", f);
            }
            finally { SwingUI.Scale = keep; }
        }

        void DrawCard(float W, float H, float s)
        {
            Font face = SwingType.Lettering;
            // The title, as big as the width allows, glowing in the middle of the cover.
            int wide = Mathf.RoundToInt(150f * s);
            // The title is shrunk to fit 90% of the screen. Example: 1200 wide on a 1000-pixel
            // screen scales the size by 900/1200.
            float f0 = WidthOf("SWING", face, wide, 0);
            if (f0 > W * 0.9f) wide = Mathf.RoundToInt(wide * W * 0.9f / f0);
            Glowing(W * 0.5f, H * 0.5f, "SWING", face, wide, SwingUI.White, s);

            // The cards in a row along the bottom, shrunk until the row fits.
            int track = Mathf.RoundToInt(22f * s);
            float ls = 0.1f * track;
            float gap = 34f * s, total = 0f;
            float[] rowW = _rowW;
            // At most two rounds. If the row is wider than 92% of the screen, the size and gaps
            // scale by that ratio and the row is measured again; the second result is used
            // whatever it is.
            for (int round = 0; round < 2; round++)
            {
                total = 0f;
                for (int i = 0; i < Cards.Length; i++) { rowW[i] = WidthOf(Cards[i].title, Bebas, track, ls); total += rowW[i]; }
                total += gap * (Cards.Length - 1);
                if (total <= W * 0.92f) break;
                float sh = W * 0.92f / total;
                track = Mathf.Max(8, Mathf.RoundToInt(track * sh));
                ls = 0.1f * track; gap *= sh;
            }
            float ul = Mathf.Max(1f, Mathf.Round(2f * s));
            float gapU = 4f * s;            // the underline hangs under the cap height
            float capH = track * 1.2f;
            float baseY = H * 0.88f;
            float mid = baseY - ul - gapU - capH * 0.5f;   // the middle of the caps
            float rx = Mathf.Round((W - total) * 0.5f);
            for (int i = 0; i < Cards.Length && i < _cardRect.Length; i++)
            {
                Card c = Cards[i];
                bool lit = i == _sel;
                // Each card's rect reaches half a gap to each side, so there is no dead space
                // between cards.
                _cardRect[i] = new Rect(rx - gap * 0.5f, baseY - capH - ul - gapU - 14f * s,
                                        rowW[i] + gap, capH + ul + gapU + 28f * s);
                // Locked cards would stay dim even when lit; an unlit unlocked card is drawn at
                // 55% white.
                Color cool = c.locked ? new Color(1, 1, 1, lit ? 0.45f : 0.3f) : lit ? SwingUI.Paper : new Color(1, 1, 1, 0.55f);
                Letters(rx, mid, c.title, Bebas, track, ls, cool);
                if (lit && SwingInk.Painting)
                    SwingInk.Fill(new Rect(rx, Mathf.Round(baseY - ul), Mathf.Round(rowW[i]), ul),
                                  c.locked ? new Color(1, 1, 1, 0.35f) : SwingUI.HeroC);
                rx += rowW[i] + gap;
            }
            // The muted line under the row.
            if (_sel >= 0 && _sel < Cards.Length)
            {
                // With no saves yet, STORY (index 1) reads "Start your story" instead of its usual
                // line.
                string sub = _sel == 1 && !SwingSaveGame.Any ? "Start your story" : Cards[_sel].sub;
                int px = Mathf.RoundToInt(14f * s); float slh = px * 1.5f;
                Words(new Rect(0, H * 0.93f - slh, W, slh), sub, SwingType.Reading, px,
                      new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, 0.8f), TextAnchor.MiddleCenter);
            }
        }

        float DrawHeading(float W, float H, float s)
        {
            string kicker, head, blurb; bool alarmColour;
            // Stacks the kicker, the glowing heading and the wrapped blurb from 13% of the screen
            // height down, and returns the y where the rows start.
            DoorHeading(out kicker, out head, out blurb, out alarmColour);
            float cx = W * 0.5f, y = H * 0.13f;
            int k = Mathf.RoundToInt(14f * s);
            float ks = 0.12f * k, wk = WidthOf(kicker, Bebas, k, ks);
            Letters(cx - wk * 0.5f, y + k * 0.6f, kicker, Bebas, k, ks,
                    new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, 0.8f));
            y += k * 1.4f + 6f * s;
            int h = Mathf.RoundToInt(46f * s);
            float wh = WidthOf(head, SwingType.Lettering, h, 0f);
            // Example: a 600-pixel heading on a 600-pixel screen scales by 0.86 to fit.
            if (wh > W * 0.86f) h = Mathf.RoundToInt(h * W * 0.86f / wh);   // a long heading shrinks instead of overflowing
            Glowing(cx, y + h * 0.5f, head, SwingType.Lettering, h, SwingUI.White, s);
            y += h * 1.05f + 8f * s;
            if (blurb.Length > 0)
            {
                int bsz = Mathf.RoundToInt(14f * s); float bw = Mathf.Min(W * 0.6f, 420f * s);
                float bh = WordsHeight(blurb, SwingType.Reading, bsz, bw);   // one CalcHeight, not a second measure inside Words
                // Alarm messages, such as account errors or online prompts, draw in the danger
                // colour.
                Color bc = alarmColour ? SwingUI.DangerC : new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, 0.8f);
                Words(new Rect(cx - bw * 0.5f, y, bw, bh), blurb, SwingType.Reading, bsz, bc, TextAnchor.UpperCenter, true);
                y += bh;
            }
            return y + 26f * s;
        }

        void DoorHeading(out string kicker, out string head, out string blurb, out bool alarm)
        {
            alarm = false;
            switch (_page)
            {
                case Page.Slots:
                    if (_replacing) { kicker = "NEW GAME"; head = "PICK A GAME TO REPLACE"; blurb = "All three slots have a game in them."; }
                    else { kicker = "STORY"; head = "YOUR SAVED GAMES"; blurb = SwingSaveGame.Any ? "Carry on with a game, or start a new one." : "Start your story."; }
                    break;
                case Page.Ask: kicker = "ARE YOU SURE?"; head = _askTitle; blurb = _askSub; break;
                case Page.Online: OnlineHeading(out kicker, out head, out blurb, out alarm); break;
                case Page.Account:
                    kicker = "WHO'S PLAYING";
                    head = SwingOnline.SignedIn ? "HI, " + SwingOnline.Name.ToUpperInvariant()
                         : _acct == 1 ? "SIGN IN" : _acct == 2 ? "CREATE AN ACCOUNT" : "SIGN IN TO SWING";
                    // An error from the account service overrides every other blurb and turns it
                    // red.
                    blurb = SwingOnline.Error.Length > 0 ? SwingOnline.Error
                          : SwingOnline.SignedIn
                            ? (SwingOnline.LoginId.Length > 0 ? "Your login ID is " + SwingOnline.LoginId + ". Keep it: you sign in with it." : "Signed in. Your runs go on the Top 10.")
                          : _acct == 1 ? "Your login ID, like id_1, and your password."
                          : _acct == 2 ? "Any name you like, even one someone else has, and a password. You'll be given a login ID." + (_padLast ? "  Typing needs a keyboard." : "")
                          : SwingOnline.Status == SwingOnline.State.Offline ? "The SWING servers can't be reached. You can play offline."
                          : "Put your name on the Top 10, or just play.";
                    alarm = SwingOnline.Error.Length > 0;
                    break;
                default: kicker = ""; head = "SWING"; blurb = ""; break;
            }
            // Every branch's text is upper-cased here, and nulls become empty.
            kicker = (kicker ?? "").ToUpperInvariant();
            head = (head ?? "").ToUpperInvariant();
            blurb = blurb ?? "";
        }

        /// One row of a page: a label, an optional tag beside it, a muted line under it
        /// and an underline while it is lit.
        /// Returns the right edge, so something can be added after (the START OVER box).
        static float Choice(float cx, float top, string label, string sub, string tag, bool focus, bool lit, bool on, float s)
        {
            int lbl = Mathf.RoundToInt(22f * s), msz = Mathf.RoundToInt(12f * s);
            float ls = 0.1f * lbl, wl = WidthOf(label, Bebas, lbl, ls), lh = lbl * 1.2f;
            float x = Mathf.Round(cx - wl * 0.5f), mid = top + lh * 0.5f;
            // Greyed rows are 30% white, the lit row is paper, and a focused but unlit row (the
            // label while START OVER is lit) is 80%.
            Color c = !on ? new Color(1, 1, 1, 0.3f) : lit ? SwingUI.Paper : new Color(1, 1, 1, focus ? 0.8f : 0.55f);
            Letters(x, mid, label, Bebas, lbl, ls, c);
            float ul = Mathf.Max(1f, Mathf.Round(2f * s));
            if (lit && SwingInk.Painting)
                SwingInk.Fill(new Rect(x, Mathf.Round(top + lh + 3f * s), Mathf.Round(wl), ul), SwingUI.HeroC);
            // The tag, beside the name.
            float right = x + wl;
            if (!string.IsNullOrEmpty(tag))
            {
                int tz = Mathf.RoundToInt(13f * s);
                float tx = right + 12f * s;
                Letters(tx, mid, tag, Bebas, tz, 0.1f * tz, new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, 0.7f));
                right = tx + WidthOf(tag, Bebas, tz, 0.1f * tz);
            }
            if (!string.IsNullOrEmpty(sub))
                Words(new Rect(cx - 300f * s, top + lh + 7f * s, 600f * s, msz * 1.5f), sub, SwingType.Reading, msz,
                      new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, focus ? 0.8f : 0.5f),
                      TextAnchor.UpperCenter);
            return right;
        }
        /// The height a row will take, computed before anything is drawn.
        static float ChoiceH(bool two, float s) { return (two ? 52f : 38f) * s; }

        float DrawPageRows(float y, float s)
        {
            float W = UnityEngine.Screen.width;
            // Rows are up to 640 scaled pixels wide, or 90% of the screen, and all six rect slots
            // are written, with the unused ones zeroed.
            float cx = W * 0.5f, w = Mathf.Min(W * 0.9f, 640f * s);
            for (int i = 0; i < _listRect.Length; i++)
            {
                if (i >= _items.Count) { _listRect[i] = default(Rect); _sideRect[i] = default(Rect); continue; }
                Item a = _items[i];
                bool lit = i == _li;
                // When START OVER is lit, the row's own label is drawn unlit so only one underline
                // shows.
                bool focSide = lit && _side && a.side;
                float h = ChoiceH(a.sub.Length > 0, s);
                _listRect[i] = new Rect(cx - w * 0.5f, y, w, h);
                float right = Choice(cx, y, a.title, a.sub, a.tag, lit, lit && !focSide && a.on, a.on, s);
                if (a.side)
                {
                    int tz = Mathf.RoundToInt(15f * s); float tt = 0.1f * tz, wt = WidthOf("START OVER", Bebas, tz, tt);
                    float sx = right + 26f * s, shH = 22f * s * 1.2f;
                    // The side box's hit rect is padded around the words, and it is zeroed on rows
                    // without one.
                    _sideRect[i] = new Rect(sx - 8f * s, y - 4f * s, wt + 16f * s, shH + 12f * s);
                    Letters(sx, y + shH * 0.5f, "START OVER", Bebas, tz, tt,
                            focSide ? SwingUI.Paper : new Color(1, 1, 1, lit ? 0.55f : 0.3f));
                    if (focSide && SwingInk.Painting)
                        SwingInk.Fill(new Rect(sx, Mathf.Round(y + shH + 3f * s), Mathf.Round(wt), Mathf.Max(1f, Mathf.Round(2f * s))), SwingUI.HeroC);
                }
                else _sideRect[i] = default(Rect);
                y += h + 6f * s;
            }
            return y;
        }
        float DrawFields(float cx, float y, float w, float s)
        {
            // Tab moves between the two boxes.
            if (Event.current.type == EventType.KeyDown && (Event.current.keyCode == KeyCode.Tab || Event.current.character == '\t'))
            {
                // Tab swaps focus between the two named boxes and is used up so IMGUI does not
                // move it elsewhere.
                UnityEngine.GUI.FocusControl(UnityEngine.GUI.GetNameOfFocusedControl() == "acct_user" ? "acct_pass" : "acct_user");
                Event.current.Use();
            }
            string focus = UnityEngine.GUI.GetNameOfFocusedControl();
            float x = cx - w * 0.5f, ls = Mathf.Max(1f, Mathf.Round(2f * s));
            for (int i = 0; i < 2; i++)
            {
                string id = i == 0 ? "acct_user" : "acct_pass";
                bool on = focus == id;
                int lz = Mathf.RoundToInt(12f * s);
                Letters(x, y + lz * 0.6f, i == 0 ? (_acct == 1 ? "LOGIN ID" : "NAME") : "PASSWORD", Bebas, lz, 0.12f * lz,
                        on ? SwingUI.White : new Color(SwingUI.Paper.r, SwingUI.Paper.g, SwingUI.Paper.b, 0.75f));
                y += lz * 1.3f + 2f * s;
                Rect r = new Rect(x, y, w, 32f * s);
                UnityEngine.GUI.SetNextControlName(id);
                GUIStyle st = PlainField(SwingType.Reading, Mathf.RoundToInt(17f * s), s);
                // The name or login ID takes up to 20 characters; the password takes up to 30 and
                // is shown masked.
                if (i == 0) _user = UnityEngine.GUI.TextField(r, _user ?? "", 20, st);
                else _pass = UnityEngine.GUI.PasswordField(r, _pass ?? "", '•', 30, st);
                if (SwingInk.Painting)
                    SwingInk.Fill(new Rect(r.x, r.yMax, r.width, ls), on ? SwingUI.HeroC : new Color(1, 1, 1, 0.4f));
                y += 32f * s + 16f * s;
            }
            // Focus goes to the first box once, on the Repaint after ListAccept asks for it.
            if (_focusUser && Event.current.type == EventType.Repaint) { UnityEngine.GUI.FocusControl("acct_user"); _focusUser = false; }
            return y + 6f * s;
        }

        static GUIStyle PlainField(Font f, int px, float s)
        {
            // One shared style for the form, built once and resized on each call.
            if (_plainField == null)
            {
                _plainField = new GUIStyle { alignment = TextAnchor.MiddleLeft, wordWrap = false, richText = false, clipping = TextClipping.Clip };
                _plainField.normal.textColor = _plainField.hover.textColor = _plainField.focused.textColor = _plainField.active.textColor = Color.white;
            }
            _plainField.font = f;
            _plainField.fontSize = Mathf.Max(8, px);
            int pad = Mathf.RoundToInt(2f * s);
            _plainField.padding = new RectOffset(pad, pad, 0, 0);
            return _plainField;
        }
        static GUIStyle _plainField;
        static GUIStyle _bigField;

        /// The keys that work on this page.
        int DoorAsks(SwingAsk[] asks)
        {
            // The online page builds its own prompt list.
            if (_page == Page.Online) return OnlineAsks(asks);
            int n = 0;
            switch (_page)
            {
                case Page.Cards:
                    asks[n++] = SwingAsk.Accept("Select");
                    asks[n++] = SwingAsk.Press(SwingBtn.Start, "ESC", "Settings");
                    break;
                case Page.Slots:
                {
                    bool canSide = _li >= 0 && _li < _items.Count && _items[_li].side;
                    asks[n++] = SwingAsk.Accept(_side ? "Start over" : _replacing ? "Select" : "Play");
                    asks[n++] = SwingAsk.Back("Back");
                    // RIGHT for START OVER is offered only on rows that have the box and while it
                    // is not already lit.
                    if (canSide && !_side) asks[n++] = SwingAsk.Press(SwingBtn.DPadRight, "RIGHT", "Start over");
                    break;
                }
                case Page.Account:
                    // The form's Tab hint is for the keyboard only; with a pad, the plain choices
                    // show.
                    if (_acct > 0 && !_padLast)
                    {
                        asks[n++] = SwingAsk.Accept(_acct == 1 ? "Sign in" : "Create");
                        asks[n++] = SwingAsk.Back("Back");
                        asks[n++] = SwingAsk.Press(SwingBtn.None, "TAB", "Next box");
                    }
                    else
                    {
                        asks[n++] = SwingAsk.Accept("Select");
                        asks[n++] = SwingAsk.Back("Back");
                    }
                    break;
                default:
                    asks[n++] = SwingAsk.Accept("Select");
                    asks[n++] = SwingAsk.Back("Back");
                    break;
            }
            return n;
        }

        /// The keys along the bottom right, laid out from the right edge inwards.
        void DrawKeys(float W, float H, float s)
        {
            if (!SwingInk.Painting) return;
            int n = DoorAsks(_asks);
            int kz = Mathf.RoundToInt(13f * s);
            float kt = 0.06f * kz;
            // Laid out from the right edge inwards, the last prompt first: the verb, then its
            // second glyph if any, then the first, with an 18-pixel (scaled) gap before the next
            // prompt.
            float mid = H * 0.97f - 11f * s, x = W * 0.965f;
            Color ink = new Color(1f, 1f, 1f, 0.75f);
            float keep = SwingUI.Scale;
            // Glyphs use the same temporary scale as the badge, restored in finally.
            SwingUI.Scale = keep * (22f * s / 48f) / Mathf.Max(0.01f, SwingUI.K);
            try
            {
                for (int i = n - 1; i >= 0; i--)
                {
                    SwingAsk ask = _asks[i];
                    string verb = (ask.verb ?? "").ToUpperInvariant();
                    x -= WidthOf(verb, Bebas, kz, kt);
                    Letters(x, mid, verb, Bebas, kz, kt, ink);
                    x -= 7f * s;
                    if (ask.pad2 != default(SwingBtn) || !string.IsNullOrEmpty(ask.key2))
                    {
                        float w2 = SwingGlyph.Width(ask.pad2, ask.key2);
                        SwingGlyph.Still(new Vector2(x - w2 * 0.5f, mid), ask.pad2, ask.key2, 0.75f);
                        x -= w2 + 5f * s;
                    }
                    float w1 = SwingGlyph.Width(ask.pad, ask.key);
                    SwingGlyph.Still(new Vector2(x - w1 * 0.5f, mid), ask.pad, ask.key, 0.75f);
                    x -= w1 + 18f * s;
                }
            }
            finally { SwingUI.Scale = keep; }
        }

        bool _replacing;
        /// <summary>
        /// 0 shows the choices, 1 the sign-in form and 2 the create-account form; several checks
        /// read "_acct &gt; 0" as "the form is up".
        /// </summary>
        int _acct;                 // 0 choosing, 1 signing in, 2 creating
        string _user = "", _pass = "";
        bool _focusUser;
        bool _acctAsked;           // asked once, the first time the cover is up signed-out
        /// <summary>
        /// The online rows in drawn order; _oRect and _oi both index this list.
        /// </summary>
        readonly List<int> _oRows = new List<int>(6);      // what is on the page right now, in drawn order
        /// <summary>
        /// Set by any card or badge use, which stops the account page opening by itself.
        /// </summary>
        bool _touched;             // the cover has been used at least once - badge or card

        /// <summary>
        /// _roomCode is the normalised code of the last knock, and _problem is the SwingNet reason
        /// word that TroubleSay and BuildORows read.
        /// </summary>
        string _codeIn = "", _nameIn = "", _roomCode = "", _problem = "", _say = "";
        float _setTod = MenuTod;
        /// <summary>
        /// Starting at -9 keeps COPIED from showing before any copy.
        /// </summary>
        float _copiedAt = -9f;
        // Click rects, taken when the rows are drawn: {code box, copy} and the page's buttons.
        readonly Rect[] _oRect = new Rect[8];
        /// <summary>
        /// One rect per weather name, so its length is also what weather steps wrap around.
        /// </summary>
        readonly Rect[] _wxRect = new Rect[SwingWeather.Names.Length];
        Rect _copyRect, _stripRect;
        GUIStyle _fieldBig;

        // The portrait beside the rows: a body nobody else shares, lit from the side, filmed
        // small, and shown only once the colours have gone in. Far off the map, on its own layer.
        GameObject _pvRoot;
        SwingEnemyMesh _pvBody;
        System.Collections.IEnumerator _pvSteps;
        RenderTexture _pvRt;
        bool _pvShown;
        /// <summary>
        /// A spot far outside the city, so the portrait body and its lamps sit away from everything
        /// the game camera sees.
        /// </summary>
        static readonly Vector3 PortraitAt = new Vector3(-20000f, 400f, -20000f);

        // Hit area of the account badge on the cover.
        Rect _badgeRect;
    }
}
