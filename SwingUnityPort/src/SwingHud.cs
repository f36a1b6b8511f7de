/*
 * Collects what gameplay code asks the HUD to show each frame (a prompt, an objective, status
 * rows, mission steps, a flow counter, corner docks) and paints it from OnGUI on one hidden object
 * that lives across scenes. Every request stamps Time.frameCount and counts as live only for that
 * frame and the next, so callers must ask again every frame to keep something up. Placement goes
 * through a per-frame map of taken rects: the first use in a frame moves the old map into _last,
 * drawn pieces add their rect during Repaint, and later pieces move aside or give up when they
 * would overlap. Now decides who owns the screen, and the play layer is drawn only while play has
 * it; the subtitles sit just above whatever the prompt took.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The play HUD: keeps what the game asks for each frame (the prompt, the objective, status
    /// rows, the mission step, the flow counter) and draws it in OnGUI, along with the toasts,
    /// subtitles, cards, marks and fades. It also keeps the frame's map of the screen: every
    /// piece drawn marks its rect, and later pieces ask the map where they may sit.
    /// </summary>
    public sealed class SwingHud : MonoBehaviour
    {
        /// <summary>
        /// Declaration order is the priority. Take and Objective compare with &lt;=, so a later
        /// member outranks an earlier one, and an equal one asked later in the same frame loses.
        /// </summary>
        public enum Pri { Teach, Vehicle, Interact, Mission, Story, Danger }
        /// <summary>
        /// The value Now returns for the current frame.
        /// </summary>
        public enum Owner { Play, Menu, Card, Film, Wheel }
        public enum Region { TopLeft, TopRight, BottomLeft, BottomRight }

        /// <summary>Whether teaching prompts are shown (a setting).</summary>
        public static bool Tips { get; set; } = true;

        /// <summary>
        /// The single instance, set in Awake and cleared in OnDestroy only if it still points at
        /// this object.
        /// </summary>
        static SwingHud _it;

        /// <summary>
        /// Unity calls this once after the first scene loads, so the HUD exists even if nothing has
        /// asked for anything yet.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() => Ensure();

        /// <summary>
        /// Every entry point that stores a request calls this, so the component that ticks and
        /// draws the requests exists before they are needed.
        /// </summary>
        static void Ensure()
        {
            if (_it != null) return;
            var go = new GameObject("~SwingHud") { hideFlags = HideFlags.HideInInspector };
            // Keeps the drawing object alive across scene loads; the static request state would
            // outlive it anyway.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingHud>();
        }

        /// <summary>
        /// AddComponent runs Awake at once, so _it is already set before the assignment in Ensure.
        /// </summary>
        void Awake() => _it = this;
        void OnDestroy() { if (_it == this) _it = null; }

        // --- who has the screen ---

        public static Owner Now
        {
            // First match wins: a card beats a cutscene, which beats the pause, settings and home
            // screens; only when none is up does play own the screen.
            get
            {
                if (SwingCard.Up) return Owner.Card;
                if (SwingCutscene.Playing) return Owner.Film;
                if (SwingPauseMenu.Up || SwingSettingsMenu.IsOpen || SwingHomeScreen.Active) return Owner.Menu;
                return Owner.Play;
            }
        }

        /// <summary>
        /// Also false while the home screen asks to hide the HUD, even though Now may still say
        /// Play.
        /// </summary>
        public static bool Play => Now == Owner.Play && !SwingHomeScreen.HudSuppressed;
        /// <summary>Whether the standing panels (radar, goals, docks) may show.</summary>
        public static bool Furniture => Play && !SwingPlayerDamage.Dead && !SwingSettingsMenu.MapShowing;
        /// <summary>
        /// True while any mission step asked via Step in this frame or the last one.
        /// </summary>
        public static bool MissionUp { get { foreach (var s in _steps.Values) if (Live(s.frame)) return true; return false; } }

        /// <summary>
        /// One frame of grace: a request made on frame 100 is live on frames 100 and 101 and gone
        /// on 102, so something asked in the previous frame still draws before this frame's ask
        /// arrives.
        /// </summary>
        static bool Live(int frame) => frame >= Time.frameCount - 1;

        // --- the layout ---

        static float K => SwingUI.K;
        /// <summary>
        /// All sizes scale by SwingUI.K and are rounded to whole pixels.
        /// </summary>
        public static float Margin => Mathf.Round(24f * K);
        /// <summary>
        /// Example with K = 1: on a 1920-wide screen min(960, 900) gives 900; on a 1280-wide screen
        /// it is 640.
        /// </summary>
        public static float ColumnW => Mathf.Round(Mathf.Min(Screen.width * 0.5f, 900f * K));
        /// <summary>
        /// The compass, meter and line rows are stacked under the top margin, each centred, with a
        /// 6 * K gap between them.
        /// </summary>
        public static Rect CompassRow => Centred(Margin, Mathf.Min(ColumnW, 560f * K), 44f * K);
        public static Rect MeterRow => Centred(CompassRow.yMax + Mathf.Round(6f * K), Mathf.Min(ColumnW, 640f * K), 40f * K);
        public static Rect LineRow => Centred(MeterRow.yMax + Mathf.Round(6f * K), ColumnW, 44f * K);
        /// <summary>
        /// A square in the bottom-left corner, Margin in from both edges.
        /// </summary>
        public static Rect Radar { get { float s = Mathf.Round(220f * K); return new Rect(Margin, Screen.height - Margin - s, s, s); } }
        /// <summary>
        /// A square centred on the screen, 64 * K on a side.
        /// </summary>
        public static Rect Crosshair { get { float s = Mathf.Round(64f * K); return new Rect(Mathf.Round((Screen.width - s) * 0.5f), Mathf.Round((Screen.height - s) * 0.5f), s, s); } }
        /// <summary>The space round the crosshair nothing should be laid over.</summary>
        public static Rect KeepClear { get { Rect c = Crosshair; float p = Mathf.Round(90f * K); return Rect.MinMaxRect(c.xMin - p, c.yMin - p, c.xMax + p, c.yMax + p); } }

        /// <summary>
        /// Centres a row of width w horizontally at height y, with every edge rounded.
        /// </summary>
        static Rect Centred(float y, float w, float h) => new Rect(Mathf.Round((Screen.width - w) * 0.5f), Mathf.Round(y), Mathf.Round(w), Mathf.Round(h));

        /// <summary>The bottom of what stands in the top-centre column: the compass, its line, the meter and the wanted row.</summary>
        public static float TopCentreBottom
        {
            // Starts at Margin and raises it to the lowest edge of each piece that is showing, so
            // the objective line placed under it never overlaps them.
            get
            {
                float b = Margin;
                if (SwingCompass.Visible) b = Mathf.Max(b, CompassRow.yMax);
                if (SwingCompass.Stands) b = Mathf.Max(b, LineRow.yMax);
                // The morality and wanted rows report their own bottom edges; the larger of the
                // two wins if it is lower.
                return Mathf.Max(b, Mathf.Max(SwingMorality.Below, SwingWanted.Below));
            }
        }

        // --- the frame's map ---

        struct Mark { public Rect r; public int id; }
        /// <summary>
        /// _map holds this frame's marks and _last the previous frame's. They are swapped rather
        /// than reallocated.
        /// </summary>
        static List<Mark> _map = new List<Mark>(), _last = new List<Mark>();
        /// <summary>
        /// Blocks placed by Block wait here until EndBlock marks them. The stack is emptied every
        /// frame, so an unmatched Block never carries over.
        /// </summary>
        static readonly Stack<Mark> _open = new Stack<Mark>();
        /// <summary>
        /// Starts at -1 so the first Fresh in any frame resets the map.
        /// </summary>
        static int _mapFrame = -1;

        /// <summary>
        /// Each map function calls this on its first use in a frame, so the reset happens no matter
        /// which piece draws first.
        /// </summary>
        static void Fresh()
        {
            if (_mapFrame == Time.frameCount) return;
            _mapFrame = Time.frameCount;
            // After the swap, _last keeps what was drawn last frame and the cleared list starts
            // this frame.
            var t = _last; _last = _map; _map = t;
            _map.Clear();
            _open.Clear();
        }

        // Marks are laid down only while painting (or outside OnGUI), so a layout pass can't claim
        // the rect its own repaint then finds taken.
        static bool Recording => Event.current == null || Event.current.type == EventType.Repaint;

        /// <summary>
        /// Zero-area rects are ignored. During Layout and input events nothing is recorded; only
        /// the check is made.
        /// </summary>
        static void Add(Rect r, int id)
        {
            Fresh();
            if (Recording && r.width > 0f && r.height > 0f) _map.Add(new Mark { r = r, id = id });
        }

        /// <summary>
        /// Returns the index of the first mark that overlaps r, or -1. When self is non-zero, marks
        /// with that id are skipped so a piece does not collide with its own earlier mark. Id never
        /// returns 0, so 0 means no self.
        /// </summary>
        static int Hit(Rect r, int self)
        {
            Fresh();
            for (int i = 0; i < _map.Count; i++)
                if ((self == 0 || _map[i].id != self) && _map[i].r.Overlaps(r)) return i;
            return -1;
        }

        // Moved up (low on the screen) or down (high on it) past whatever the map holds there.
        static Rect Away(Rect r, int self)
        {
            // Example on a 1080-high screen: a rect centred at y 800 is below 540, so it is moved
            // up to sit gap pixels above the mark it hits; one centred at y 200 is moved down
            // below that mark.
            bool up = r.center.y > Screen.height * 0.5f;
            float gap = Mathf.Round(6f * K);
            // At most 24 moves. If something still overlaps after that, the last position is
            // returned as it is.
            for (int n = 0; n < 24; n++)
            {
                int i = Hit(r, self);
                if (i < 0) break;
                // Each move clears only the mark just hit, so the loop checks again in case the
                // new spot hits another.
                r.y = up ? _map[i].r.yMin - r.height - gap : _map[i].r.yMax + gap;
            }
            return r;
        }

        /// <summary>A stable, never-zero tag for a piece's name.</summary>
        public static int Id(string name)
        {
            // XORs each character into the hash, then multiplies; unchecked lets the multiply
            // wrap. A null name hashes like an empty one.
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                // Setting the low bit keeps the tag odd and so never zero, which Hit relies on to
                // tell a real id from no id.
                return (int)(h | 1);
            }
        }

        /// <summary>
        /// Busy and Clear pass id 0, so every mark counts against them. Used, Claim and Solid only
        /// record.
        /// </summary>
        public static bool Busy(Rect r) => Hit(r, 0) >= 0;
        public static void Used(Rect r) => Add(r, 0);
        public static void Claim(Rect r) => Add(r, 0);
        public static void Solid(Rect r, int id = 0) => Add(r, id);
        public static Rect Clear(Rect r) => Away(r, 0);
        /// <summary>
        /// Like Clear, but ignores marks made under the same id, so a piece can be stacked past the
        /// others without being pushed off its own mark.
        /// </summary>
        public static Rect Stack(Rect r, int id) => Away(r, id);

        /// <summary>Takes the row if nothing sits on it yet.</summary>
        public static bool RowFree(Rect r)
        {
            // Checks and claims in one call. Outside Repaint the claim records nothing but the
            // call still returns true, so a layout pass and its repaint agree.
            if (Busy(r)) return false;
            Add(r, 0);
            return true;
        }

        /// <summary>Where r may sit, clear of the map; marked when EndBlock closes it.</summary>
        public static Rect Block(Rect r, int tag)
        {
            // The block is placed now but marked only when EndBlock closes it, so what is drawn
            // inside the block can still use the map without hitting the block itself. Blocks nest
            // as a stack.
            Rect b = Away(r, tag);
            _open.Push(new Mark { r = b, id = tag });
            return b;
        }

        public static void EndBlock()
        {
            // Closes the most recent open block; does nothing if none is open.
            if (_open.Count > 0) { Mark m = _open.Pop(); Add(m.r, m.id); }
        }

        /// <summary>The box a line of text of that size takes, centred in r (nothing is drawn).</summary>
        public static Rect OldText(Rect r, string text, float size, bool upper = false)
        {
            // Measures only. Example: size 20 with K = 1 gives a height of 24, and both width and
            // height are capped at r's size.
            float w = Mathf.Min(r.width, SwingUI.Width(text, size, upper)), h = Mathf.Min(r.height, Mathf.Round(size * 1.2f * K));
            return new Rect(Mathf.Round(r.center.x - w * 0.5f), Mathf.Round(r.center.y - h * 0.5f), w, h);
        }

        /// <summary>How far either side of the screen's centre is free of side pieces between top and bottom (by: the nearest one).</summary>
        public static float LowHalf(float top, float bottom, out Rect by)
        {
            // Reads both this frame's and last frame's marks, so pieces that draw after the caller
            // in this frame still count from their last appearance.
            Fresh();
            // half starts at the distance from the centre to the screen edge, which is the answer
            // when nothing qualifies; by then stays default.
            float cx = Screen.width * 0.5f, half = cx;
            by = default;
            foreach (var l in new[] { _map, _last })
                foreach (var e in l)
                {
                    // Only what stands at the sides counts; a piece across the middle is the caller's own kind.
                    if (e.r.yMax <= top || e.r.yMin >= bottom || e.r.xMin <= cx && e.r.xMax >= cx) continue;
                    // The gap from the centre line to the mark's nearer edge. Example: cx 960 and
                    // a mark ending at x 700 give 260.
                    float d = e.r.xMax < cx ? cx - e.r.xMax : e.r.xMin - cx;
                    if (d < half) { half = d; by = e.r; }
                }
            return half;
        }

        // --- docks: panels stacked into the corners by order ---

        struct DockAsk { public Region region; public int order; public Vector2 size; public int frame; }
        /// <summary>
        /// Keyed by dock name. Entries stay in the dictionary once added, and only those asked in
        /// this frame or the last are counted.
        /// </summary>
        static readonly Dictionary<string, DockAsk> _docks = new Dictionary<string, DockAsk>();

        public static bool Dock(Region region, string name, Vector2 size, out Rect box) => Dock(region, name, size, 0, out box);

        /// <summary>
        /// Docks in the same corner stack away from the corner by order, ties broken by ordinal
        /// name, using each one's most recent size.
        /// </summary>
        public static bool Dock(Region region, string name, Vector2 size, int order, out Rect box)
        {
            Ensure();
            // The ask is stored first, so the other docks see this size when they are placed, both
            // this frame and next.
            _docks[name] = new DockAsk { region = region, order = order, size = size, frame = Time.frameCount };
            float gap = Mathf.Round(10f * K), ahead = 0f;
            foreach (var kv in _docks)
            {
                DockAsk d = kv.Value;
                if (kv.Key == name || d.region != region || !Live(d.frame)) continue;
                // Example: in TopRight a live dock of order -200 and height 100, and gap 10, give
                // ahead = 110 for a dock of order 0, so it starts 110 lower than the first dock.
                if (d.order < order || d.order == order && string.CompareOrdinal(kv.Key, name) < 0) ahead += d.size.y + gap;
            }
            bool left = region == Region.TopLeft || region == Region.BottomLeft;
            bool top = region == Region.TopLeft || region == Region.TopRight;
            float x = left ? Margin : Screen.width - Margin - size.x;
            float y = top ? Margin + ahead : Screen.height - Margin - ahead - size.y;
            box = new Rect(Mathf.Round(x), Mathf.Round(y), size.x, size.y);
            // Top stacks must end above 62% of the screen height and bottom stacks must start
            // below 38%. Example at 1080 high: a top dock reaching y 700 is past 669.6 and does
            // not fit.
            bool fits = top ? box.yMax <= Screen.height * 0.62f : box.yMin >= Screen.height * 0.38f;
            // box is filled in even when false is returned, but it is marked on the map only when
            // play owns the screen and the dock fits.
            if (!Play || !fits) return false;
            Add(box, Id(name));
            return true;
        }

        /// <summary>The toast's spot: right side, under the top-right docks.</summary>
        public static bool ToastPlace(Vector2 size, out Rect inset)
        {
            // Goes below every live top-right dock whatever its order, and does not consult the
            // map. The result is false when the toast would run past the bottom margin.
            float y = Margin, gap = Mathf.Round(10f * K);
            foreach (var d in _docks.Values)
                if (d.region == Region.TopRight && Live(d.frame)) y += d.size.y + gap;
            inset = new Rect(Mathf.Round(Screen.width - Margin - size.x), Mathf.Round(y), size.x, size.y);
            return inset.yMax <= Screen.height - Margin;
        }

        // --- the prompt ---

        static readonly SwingAsk[] _asks = new SwingAsk[8];
        /// <summary>
        /// Starting at -10 keeps the prompt and the old-prompt claim from being live on the first
        /// frames.
        /// </summary>
        static int _askN, _askFrame = -10, _oldFrame = -10;
        static Pri _askPri;
        static string _askLine;
        static bool _instant;
        static float _askAlpha;

        /// <summary>
        /// The first ask in a frame always wins; a later one in the same frame wins only with a
        /// strictly higher Pri. A win clears both the glyph list and the text line, so the two
        /// kinds replace each other.
        /// </summary>
        static bool Take(Pri p)
        {
            Ensure();
            if (_askFrame == Time.frameCount && p <= _askPri) return false;
            _askFrame = Time.frameCount;
            _askPri = p;
            _askLine = null;
            _askN = 0;
            return true;
        }

        public static void Prompt(SwingAsk ask, Pri p)
        {
            if (Take(p)) { _asks[0] = ask; _askN = 1; _instant = false; }
        }

        public static void Prompt(SwingAsk a, SwingAsk b, Pri p)
        {
            if (Take(p)) { _asks[0] = a; _asks[1] = b; _askN = 2; _instant = false; }
        }

        public static void Prompt(SwingAsk[] asks, int n, Pri p, bool instant = false)
        {
            if (asks == null || !Take(p)) return;
            // Capped at the caller's array and at the eight slots.
            _askN = Mathf.Min(n, Mathf.Min(asks.Length, _asks.Length));
            // The asks are copied into _asks, so the caller may reuse its array.
            for (int i = 0; i < _askN; i++) _asks[i] = asks[i];
            _instant = instant;
        }

        /// <summary>A prompt that is only words.</summary>
        public static void PromptLine(string text, Pri p)
        {
            if (Take(p)) { _askLine = text; _instant = false; }
        }

        /// <summary>
        /// Centred horizontally; its bottom edge sits Margin plus 56 * K above the bottom of the
        /// screen.
        /// </summary>
        public static Rect PromptHome(Vector2 size)
            => new Rect(Mathf.Round((Screen.width - size.x) * 0.5f), Mathf.Round(Screen.height - Margin - 56f * K - size.y), size.x, size.y);

        public static Rect OldPromptHome(Vector2 size) => PromptHome(size);

        /// <summary>Whether an old-style prompt may take the prompt spot this frame (no prompt of the HUD's own, and only one).</summary>
        public static bool OldPrompt()
        {
            // Refused while the HUD's own prompt is live or after another old-style prompt has
            // claimed this frame.
            if (Live(_askFrame) || _oldFrame == Time.frameCount) return false;
            // The claim is recorded only on Repaint, so one caller's layout and repaint passes
            // both get true.
            if (Recording) _oldFrame = Time.frameCount;
            return true;
        }

        // --- lines, rows, the step and the flow counter ---

        struct Line { public string text; public Color ink; public Pri pri; public int order, frame; }
        static Line _objective;

        public static void Objective(string text, Pri p, Color? ink = null)
        {
            Ensure();
            // Same priority rule as Take: within a frame only a strictly higher Pri replaces the
            // line.
            if (_objective.frame == Time.frameCount && p <= _objective.pri) return;
            _objective = new Line { text = text, ink = ink ?? SwingUI.Ink, pri = p, frame = Time.frameCount };
        }

        /// <summary>
        /// A class rather than a struct, so Put updates the stored row in place. A fill of -1 means
        /// no bar.
        /// </summary>
        sealed class Row { public string label, value; public float fill = -1f; public Color ink; public int order, frame; }
        static readonly Dictionary<string, Row> _rows = new Dictionary<string, Row>();
        /// <summary>
        /// A scratch list reused each frame for the live rows.
        /// </summary>
        static readonly List<Row> _drawn = new List<Row>();

        static void Put(string key, string label, string value, float fill, Color? ink, int order)
        {
            Ensure();
            // A row is created once per key and kept afterwards; rows not asked for lately are
            // filtered out by Live when drawing.
            if (!_rows.TryGetValue(key, out Row r)) _rows[key] = r = new Row();
            r.label = label; r.value = value; r.fill = fill; r.ink = ink ?? SwingUI.Ink; r.order = order; r.frame = Time.frameCount;
        }

        public static void Status(string key, string label, string value, Color ink, int order = 0) => Put(key, label, value, -1f, ink, order);
        public static void Status(string key, string label, string value, float fill, Color? ink = null, int order = 0) => Put(key, label, value, Mathf.Clamp01(fill), ink, order);
        public static void Count(string key, string label, object value, Color? ink = null, int order = 0) => Put(key, label, value?.ToString() ?? "", -1f, ink, order);
        /// <summary>
        /// Order 1000 sorts tags after rows that use the default order.
        /// </summary>
        public static void Tag(string key, string text, Color ink) => Put(key, text, "", -1f, ink, 1000);

        /// <summary>A clock row: seconds counting up (elapsed) or down (left).</summary>
        public static void Clock(string key, string label, float seconds, bool up, Color ink, int order = 0)
        {
            // Elapsed time rounds down and time left rounds up, so a countdown shows 0:00 only
            // when it reaches zero. Example: 59.2 s left gives 60, shown as 1:00; 59.2 s elapsed
            // gives 59, shown as 0:59.
            int s = up ? Mathf.FloorToInt(Mathf.Max(0f, seconds)) : Mathf.CeilToInt(Mathf.Max(0f, seconds));
            Put(key, label, (s / 60) + ":" + (s % 60).ToString("00"), -1f, ink, order);
        }

        /// <summary>
        /// One heading per mission key; DrawSteps shows the live one with the lowest step.
        /// </summary>
        static readonly Dictionary<string, Line> _steps = new Dictionary<string, Line>();

        /// <summary>The running mission's heading; with two at once the lower step comes first.</summary>
        public static void Step(string key, string title, int step = 0)
        {
            Ensure();
            _steps[key] = new Line { text = title, order = step, frame = Time.frameCount };
        }

        static string _flowHead, _flowSub;
        static float _flowFade;
        static int _flowFrame = -10;

        /// <summary>
        /// The fade is clamped to 0..1 and is used directly as the text's alpha.
        /// </summary>
        public static void Flow(string head, string sub, float fade)
        {
            Ensure();
            _flowHead = head; _flowSub = sub; _flowFade = Mathf.Clamp01(fade); _flowFrame = Time.frameCount;
        }

        // --- the frame ---

        void Update()
        {
            // Toasts and subtitles are ticked here, once per frame, because OnGUI runs several
            // times a frame.
            SwingToast.Tick();
            SwingSubtitle.Tick();
            // A prompt fades in over an eighth of a second, unless it asked to be there at once.
            if (!Live(_askFrame)) _askAlpha = 0f;
            else _askAlpha = _instant ? 1f : Mathf.MoveTowards(_askAlpha, 1f, Time.unscaledDeltaTime * 8f);
        }

        void OnGUI()
        {
            // A lower depth draws over GUI scripts that use a higher one.
            GUI.depth = -20;
            if (!SwingInk.Painting) return;
            // Called before any drawing, so this frame's map starts empty before the first piece
            // marks it.
            Fresh();
            // Order matters. The under-fade and the markers come first. Rows and steps dock before
            // the objective, and the flow counter moves clear of them. The prompt sets the
            // subtitle floor. Toasts, cards and the over-fade draw last, on top.
            SwingFade.Paint(false);
            SwingMarker.Paint();
            // When play does not own the screen, the subtitles sit on the bottom margin.
            float floor = Screen.height - Margin;
            if (Play)
            {
                DrawRows();
                DrawSteps();
                DrawObjective();
                DrawFlow();
                floor = DrawPrompt();
            }
            // The subtitles end 12 * K above the floor, and their rect is marked so the pieces
            // drawn after them can avoid it.
            SwingSubtitle.Paint(floor - Mathf.Round(12f * K), out Rect said);
            if (said.height > 0f) Add(said, 0);
            SwingToast.Paint();
            SwingCard.Paint();
            SwingFade.Paint(true);
        }

        // Returns the top of what the prompt took (the floor for the subtitles).
        static float DrawPrompt()
        {
            float floor = Screen.height - Margin;
            // Below this alpha the prompt would be all but invisible, so nothing is drawn or
            // marked.
            if (!Live(_askFrame) || _askAlpha <= 0.003f) return floor;
            if (!string.IsNullOrEmpty(_askLine))
            {
                // A word prompt uses a full-column slot 40 * K high and returns its top without
                // marking the map.
                float y = PromptHome(new Vector2(ColumnW, 40f * K)).y;
                SwingUI.HintLine(y, _askLine, _askPri == Pri.Danger ? SwingUI.DangerC : SwingUI.Ink, _askAlpha);
                return y;
            }
            if (_askN == 0) return floor;
            float gap = Mathf.Round(12f * K), w = 0f, h = 0f;
            // Total width is the glyph widths plus a gap between neighbours. Example: glyphs 100
            // and 80 wide with gap 12 give 192; the height is the tallest glyph.
            for (int i = 0; i < _askN; i++) { Vector2 s = SwingGlyph.PromptSize(_asks[i]); w += s.x + (i > 0 ? gap : 0f); h = Mathf.Max(h, s.y); }
            Rect home = PromptHome(new Vector2(w, h));
            float x = home.x;
            for (int i = 0; i < _askN; i++)
            {
                Vector2 s = SwingGlyph.PromptSize(_asks[i]);
                // Each glyph is centred in its own slot, and the slots run left to right from the
                // home rect's left edge.
                SwingGlyph.Prompt(new Vector2(x + s.x * 0.5f, home.center.y), _asks[i], _askAlpha);
                x += s.x + gap;
            }
            // Marked only for the glyph prompt, so later pieces keep off it.
            Add(home, 0);
            return home.y;
        }

        static void DrawObjective()
        {
            // Drawn 10 * K below the top-centre column and not marked on the map.
            if (!Live(_objective.frame) || string.IsNullOrEmpty(_objective.text)) return;
            SwingUI.HintLine(TopCentreBottom + Mathf.Round(10f * K), _objective.text, _objective.ink);
        }

        static void DrawRows()
        {
            _drawn.Clear();
            foreach (var r in _rows.Values) if (Live(r.frame)) _drawn.Add(r);
            if (_drawn.Count == 0) return;
            // List.Sort is not stable, so rows with equal order may swap places between frames.
            _drawn.Sort((a, b) => a.order.CompareTo(b.order));
            float k = K, rowH = Mathf.Round(40f * k), pad = Mathf.Round(16f * k), w = Mathf.Round(380f * k);
            // Order -200 puts the rows ahead of default-order top-right docks. If the stack does
            // not fit, no rows are drawn this frame.
            if (!Dock(Region.TopRight, "hud.rows", new Vector2(w, rowH * _drawn.Count + pad), -200, out Rect box)) return;
            SwingBox.Draw(box, 1f, true);
            // Half the padding goes above the first row, and the other half stays below the last
            // one.
            float y = box.y + pad * 0.5f;
            foreach (var r in _drawn)
            {
                Rect line = new Rect(box.x + pad, y, box.width - 2f * pad, rowH);
                SwingType.Caps(line, r.label, 24f, r.ink, TextAnchor.MiddleLeft);
                if (r.fill >= 0f)
                {
                    // The bar fills the right half of the row, 10 * K tall, and its filled part is
                    // fill times that width.
                    Rect bar = new Rect(line.center.x, line.center.y - 5f * k, line.width * 0.5f, 10f * k);
                    SwingUI.Fill(bar, new Color(1f, 1f, 1f, 0.2f));
                    SwingUI.Fill(new Rect(bar.x, bar.y, bar.width * r.fill, bar.height), r.ink);
                    // The value text is then confined to the space above the bar and drawn
                    // smaller, at 16 instead of 24.
                    line.yMax = bar.yMin;
                }
                if (!string.IsNullOrEmpty(r.value)) SwingType.Caps(line, r.value, r.fill >= 0f ? 16f : 24f, r.ink, TextAnchor.MiddleRight);
                y += rowH;
            }
        }

        static void DrawSteps()
        {
            string head = null;
            // The lowest live step wins. With two missions live at once, step 1 shows before step
            // 3.
            int best = int.MaxValue;
            foreach (var s in _steps.Values)
                if (Live(s.frame) && s.order < best) { best = s.order; head = s.text; }
            if (head == null) return;
            float k = K, pad = Mathf.Round(16f * k);
            // The box width is the caps text width plus padding on both sides, rounded up.
            var size = new Vector2(Mathf.Ceil(SwingType.CapsWidth(head, 27f) + 2f * pad), Mathf.Round(48f * k));
            if (!Dock(Region.TopLeft, "hud.step", size, -200, out Rect box)) return;
            SwingBox.Draw(box, 1f, true);
            SwingType.Caps(box, head, 27f, SwingUI.White, TextAnchor.MiddleCenter);
        }

        static void DrawFlow()
        {
            if (!Live(_flowFrame) || _flowFade <= 0.003f || string.IsNullOrEmpty(_flowHead)) return;
            float k = K, w = Mathf.Round(320f * k);
            // Starts at the right edge, 42% of the way down the screen, and is moved off anything
            // already on the map; its rect is marked after drawing.
            Rect r = Away(new Rect(Screen.width - Margin - w, Screen.height * 0.42f, w, Mathf.Round(90f * k)), 0);
            Color c = SwingUI.Ink; c.a = _flowFade;
            SwingType.Caps(new Rect(r.x, r.y, r.width, 54f * k), _flowHead, 44f, c, TextAnchor.MiddleRight);
            if (!string.IsNullOrEmpty(_flowSub)) SwingType.Caps(new Rect(r.x, r.y + 54f * k, r.width, 30f * k), _flowSub, 18f, c, TextAnchor.MiddleRight);
            Add(r, 0);
        }
    }
}
