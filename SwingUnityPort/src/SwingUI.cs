/*
 * Draws the game's immediate-mode HUD pieces and runs a five-star wanted level. SwingUI's drawing
 * calls act only in the Repaint pass and scale every measure by K. Drawn text and small fills are
 * recorded in a per-frame ring of marks, so that later text backing slabs can be trimmed clear of
 * what was already drawn. SwingWanted is a persistent component that creates itself: crimes and
 * pursuits raise a shared static heat, and queued reports become crimes after a delay in Update.
 * Update then drops heat one star at a time while no cop, cruiser or (from four stars) helicopter
 * sees the player, and OnGUI draws the stars and a lose-them bar on the HUD line row.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static class SwingUI
    {
        public static readonly Color Black = new Color(0.03137255f, 0.03137255f, 0.039215688f);
        public static readonly Color White = new Color(1.000f, 1.000f, 1.000f);
        public static readonly Color Paper = new Color(0.9529412f, 0.9137255f, 0.7607843f);
        public static readonly Color Ink = new Color(1.000f, 1.000f, 1.000f);
        public static readonly Color Dim = new Color(0.9529412f, 0.9137255f, 0.7607843f);
        public static readonly Color HeroC = new Color(1.00f, 0.78f, 0.25f);
        public static readonly Color VillainC = new Color(0.95f, 0.20f, 0.17f);
        public static readonly Color SwingC = new Color(0.36f, 0.76f, 1.00f);
        public static readonly Color GoodC = new Color(0.42f, 0.90f, 0.52f);
        public static readonly Color DangerC = new Color(1.00f, 0.42f, 0.24f);
        public static float Scale = 1f;
        /// <summary>
        /// The screen height relative to 1080 is clamped to 0.75..2.2 and then multiplied by Scale;
        /// a 720-tall screen gives 0.667, which clamps to 0.75, and a 2160-tall one gives 2.
        /// </summary>
        public static float K => Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.2f) * Scale;
        public static Font Face => SwingType.Lettering;
        public const float Display = 44f;
        public const float Title = 28f;
        public const float Label = 18f;
        public const float Small = 16f;
        public const float Margin = 32f;
        public const float AnswerSize = 24f;
        public const float AnswerW = 540f;
        public const float AnswerH = 84f;
        public const float AnswerGap = 34f;
        private static readonly Rect[] _marks = new Rect[32];
        /// <summary>
        /// _markAt is the next ring slot, _markN counts valid entries up to 32, and _markFrame is
        /// the frame they belong to; -1 matches no frame, so Trim ignores the ring until something
        /// is marked.
        /// </summary>
        private static int _markAt, _markN, _markFrame = -1;
        private static bool Painting => Event.current != null && Event.current.type == EventType.Repaint;
        /// <summary>
        /// The first mark of a new frame empties the ring. Past 32 marks the oldest is overwritten
        /// while _markN stays 32, so Trim's loop over 0.._markN only reads filled slots.
        /// </summary>
        private static void Mark(Rect r)
        {
            int f = Time.frameCount;
            if (f != _markFrame) { _markFrame = f; _markAt = _markN = 0; }
            _marks[_markAt] = r;
            _markAt = (_markAt + 1) % _marks.Length;
            if (_markN < _marks.Length) _markN++;
        }
        /// <summary>
        /// Shrinks a backing slab vertically away from rectangles marked earlier this frame, but
        /// never past the letters' own top or foot. A mark whose centre is above the text pushes
        /// the top down; one below pulls the bottom up. With K=1, a slab 100..140, letters 106..134
        /// and a mark 90..104 give clear=1 and yMin=max(100,min(105,106))=105.
        /// </summary>
        private static Rect Trim(Rect slab, float lettersTop, float lettersFoot, float centreY)
        {
            // Marks from an older frame are stale, so the slab comes back unchanged.
            if (Time.frameCount != _markFrame) return slab;
            float clear = Mathf.Max(1f, Mathf.Round(K));
            for (int i = 0; i < _markN; i++)
            {
                Rect m = _marks[i];
                if (!m.Overlaps(slab)) continue;
                // A mark spanning the whole letter band can't be cleared by moving either edge, so
                // it is ignored.
                if (m.yMin <= lettersTop && m.yMax >= lettersFoot) continue;
                if (m.center.y < centreY) slab.yMin = Mathf.Max(slab.yMin, Mathf.Min(m.yMax + clear, lettersTop));
                else slab.yMax = Mathf.Min(slab.yMax, Mathf.Max(m.yMin - clear, lettersFoot));
            }
            return slab;
        }
        /// <summary>
        /// Resetting at subsystem registration keeps a previous play session's marks from matching
        /// a new frame count when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _markFrame = -1;
            _markAt = _markN = 0;
        }
        /// <summary>
        /// Places text at anchor a inside r, steps large sizes down until they fit, and adds a dark
        /// backing where the text is not on a grounded tile. It then marks the cap band for later
        /// Trim calls.
        /// </summary>
        public static void Text(Rect r, string s, float size, Color c, TextAnchor a = TextAnchor.MiddleCenter, bool upper = true)
        {
            if (!Painting) return;
            if (string.IsNullOrEmpty(s) || c.a <= 0.003f) return;
            // A lone check mark is drawn as a tick square of 0.7 times the stepped size instead of
            // as lettering.
            if (s.Length == 1 && s[0] == '\u2713')
            {
                float pip = Mathf.Round(0.7f * SwingType.Step(size) * K);
                // TextAnchor values run row by row from upper left, so value % 3 gives the column
                // and value / 3 the row; MiddleCenter (4) gives column 1 and row 1.
                float x = ((int)a % 3) switch { 1 => r.center.x - pip * 0.5f, 2 => r.xMax - pip, _ => r.x };
                float y = ((int)a / 3) switch { 1 => r.center.y - pip * 0.5f, 2 => r.yMax - pip, _ => r.y };
                Rect g = new Rect(x, y, pip, pip);
                if (!SwingBox.Grounded(g.center))
                    SwingBox.Slab(new Rect(g.x - 4 * K, g.y - 4 * K, pip + 8 * K, pip + 8 * K), c.a);
                SwingBox.Tick(g, c);
                Mark(g);
                return;
            }
            // Clean can empty the string, so emptiness is tested again.
            s = SwingType.Clean(s);
            if (string.IsNullOrEmpty(s)) return;
            float lineSize = SwingType.Step(size);
            int hpos = (int)a % 3, vpos = (int)a / 3;
            Vector2 ink;
            Rect block;
            // Sizes of 27 or less are always accepted. Larger ones stay only if they fit r's width
            // (a width of 8 or less counts as unconstrained) and don't spill off the tile under
            // their centre; otherwise they step to 60, 36, then 27, so 72 becomes 60, 36, 27 at
            // most.
            while (true)
            {
                ink = SwingType.Size(s, lineSize, upper);
                float gx = hpos switch { 1 => r.center.x - ink.x * 0.5f, 2 => r.xMax - ink.x, _ => r.x };
                float gy = vpos switch { 1 => r.center.y - ink.y * 0.5f, 2 => r.yMax - ink.y, _ => r.y };
                block = new Rect(gx, gy, ink.x, ink.y);
                if (lineSize <= 27f) break;
                bool home = r.width <= 8f || ink.x <= r.width + 1f;
                if (home && SwingBox.Grounded(block.center, out Rect tile)
                    && tile.width > 0f && (block.xMin < tile.xMin || block.xMax > tile.xMax))
                    home = false;
                if (home) break;
                lineSize = lineSize > 60f ? 60f : lineSize > 36f ? 36f : 27f;
            }
            // On a grounded tile, a black fill with the text's alpha is added only when the cap
            // band comes within 1.5K of the tile's edges.
            if (SwingBox.Grounded(block.center, out Rect home2))
            {
                if (home2.width > 0f)
                {
                    float k = K;
                    // For capitals, the band is the larger of 0.7 of the size or the block height
                    // less half the size; mixed case uses 80% of the block height.
                    float capHeight = upper ? Mathf.Max(0.7f * lineSize * k, block.height - 0.5f * lineSize * k) : block.height * 0.8f;
                    float top = block.center.y - capHeight * 0.5f, bottom = block.center.y + capHeight * 0.5f;
                    float edge = 1.5f * k;
                    if (top < home2.yMin + edge || bottom > home2.yMax - edge
                        || block.xMin < home2.xMin + edge || block.xMax > home2.xMax - edge)
                        SwingInk.Fill(SwingBox.Snap(new Rect(block.x - 8 * k, top - 5 * k, block.width + SwingUI.Small * k, capHeight + 10 * k)),
                            new Color(Black.r, Black.g, Black.b, c.a));
                }
            }
            else
            {
                // Off a tile, grip follows the dimming at the text centre: dim 0.5 or less gives
                // 1, 0.65 gives 0.5, and 0.8 or more gives 0.
                float dim = SwingBox.DimAt(block.center);
                float grip = Mathf.Clamp01((0.8f - dim) / 0.3f);
                // Dark text (Rec. 709 luminance under 0.15) gets no slab and is not drawn at all
                // where dim is zero or below.
                if (0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b < 0.15f)
                {
                    if (dim <= 0f) return;
                }
                else if (grip > 0.003f)
                {
                    float k = K;
                    float padX = 8 * k, padY = 6 * k;
                    float capHeight = block.height;
                    if (upper) capHeight = Mathf.Max(0.74f * lineSize * k, capHeight - 0.46f * lineSize * k);
                    Rect slab = new Rect(block.x - padX, block.center.y - capHeight * 0.5f - padY, block.width + 2f * padX, capHeight + 2f * padY);
                    slab = Trim(slab, block.center.y - capHeight * 0.5f, block.center.y + capHeight * 0.5f, block.center.y);
                    SwingBox.Slab(slab, c.a * grip);
                    SwingHud.Solid(slab);
                }
            }
            if (upper) SwingType.Caps(r, s, lineSize, c, a);
            else SwingType.Read(r, s, lineSize, c, a, false);
            // The mark repeats the cap-band formula so that later Trim calls see the lettering's
            // height rather than the full line box.
            float capH = upper ? Mathf.Max(0.7f * lineSize * K, block.height - 0.5f * lineSize * K) : block.height * 0.8f;
            Mark(new Rect(block.x, block.center.y - capH * 0.5f, block.width, capH));
        }
        /// <summary>
        /// Measures with the same Clean and Step as Text but skips its shrink loop, so for sizes
        /// above 27 the result can be wider than what Text draws.
        /// </summary>
        public static float Width(string s, float size, bool upper = true)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            return SwingType.Size(SwingType.Clean(s), SwingType.Step(size), upper).x;
        }
        /// <summary>
        /// Draws a boxed line of capitals centred across the screen at y, and draws nothing while
        /// the player is dead. Sizes under 36 get AnswerGap×K of padding in a hint box; larger ones
        /// get 52×K.
        /// </summary>
        public static void HintLine(float y, string text, Color c, float a = 1f, float size = Small)
        {
            if (!Painting) return;
            if (string.IsNullOrEmpty(text) || a <= 0.002f || SwingPlayerDamage.Dead) return;
            text = SwingType.Clean(text);
            float k = K, lineSize = SwingType.Step(size);
            bool hint = lineSize < 36f;
            float width = Mathf.Ceil(SwingType.CapsWidth(text, lineSize) + (hint ? AnswerGap : 52f) * k), height = Mathf.Round((lineSize + 14f) * k);
            float textY = y + size * 1.35f * k * 0.5f;
            // Precedence makes this ((round(y)×397) ^ round(size×8)) | 1, an always-odd id that
            // stays the same each frame for the same row and size; y=900, size 16 gives 357173.
            int id = Mathf.RoundToInt(y) * 397 ^ Mathf.RoundToInt(size * 8f) | 1;
            Rect slab = SwingBox.Snap(SwingHud.Stack(new Rect((Screen.width - width) * 0.5f, textY - height * 0.5f, width, height), id));
            SwingBox.Draw(slab, a, hint);
            SwingType.Caps(slab, text, lineSize, new Color(c.r, c.g, c.b, a), TextAnchor.MiddleCenter);
            SwingHud.Solid(slab, id);
        }
        /// <summary>
        /// With the default alpha of 0.55, grip is 1 (alpha/0.4 clamped). The rectangle is clipped
        /// to the screen, and its height picks the box: at least 44K gives the large box, at least
        /// 34K the small box, and anything shorter a plain slab.
        /// </summary>
        public static void Plate(Rect r, float alpha = 0.55f)
        {
            if (!Painting) return;
            float grip = Mathf.Clamp01(alpha / 0.4f), k = K;
            if (grip <= 0.003f) return;
            r = SwingBox.Snap(r);
            r = Rect.MinMaxRect(Mathf.Max(r.xMin, 0f), Mathf.Max(r.yMin, 0f), Mathf.Min(r.xMax, Screen.width), Mathf.Min(r.yMax, Screen.height));
            if (r.width <= 0f || r.height <= 0f) return;
            if (r.height >= Display * k) SwingBox.Draw(r, grip);
            else if (r.height >= AnswerGap * k) SwingBox.Draw(r, grip, small: true);
            else SwingBox.Slab(r, grip);
            SwingHud.Solid(r);
        }
        /// <summary>
        /// A black surround at least one pixel wide (about 2K) appears only when alpha is above
        /// 0.5; its alpha is a×clamp((a-0.5)/0.4), so 0.9 gives 0.9 and 0.7 gives 0.35.
        /// </summary>
        public static void Pill(Rect r, Color c)
        {
            if (!Painting || c.a <= 0.003f) return;
            r = SwingBox.Snap(r);
            float k = K;
            float surround = c.a * Mathf.Clamp01((c.a - 0.5f) / 0.4f);
            if (surround > 0.003f && r.width >= 6f && r.height >= 6f)
            {
                float cut = Mathf.Max(1f, Mathf.Round(2f * k));
                SwingInk.Fill(new Rect(r.x - cut, r.y - cut, r.width + 2f * cut, r.height + 2f * cut),
                    new Color(Black.r, Black.g, Black.b, surround));
            }
            SwingInk.Fill(r, c);
            Mark(r);
            if (r.height >= 20f * k) SwingBox.Ground(r, 0f);
        }
        /// <summary>
        /// GUI.color is restored after the draw so later IMGUI calls keep their tint. Only short,
        /// non-wide fills are marked, and fills under 20K stop there.
        /// </summary>
        public static void Fill(Rect r, Color c)
        {
            if (!Painting) return;
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
            if (r.height < 40f * K && !SwingBox.Wide(r)) Mark(r);
            if (r.height < 20f * K) return;
            // Wide dark fills (luminance under 0.2) are grounded when at least 80% opaque and
            // dimmed by their alpha otherwise. Other fills are grounded from 50% alpha.
            if (SwingBox.Wide(r) && 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b < 0.2f)
            {
                if (c.a >= 0.8f) SwingBox.Ground(r);
                else SwingBox.Dim(r, c.a);
                return;
            }
            if (c.a >= 0.5f) SwingBox.Ground(r);
        }
        /// <summary>
        /// The selected answer gets a Paper fill with Black text, and the others White text on the
        /// slab. Text fits a 60 size in boxes at least 110K tall and 36 otherwise, within the inner
        /// width less 30K.
        /// </summary>
        public static void Answer(Rect r, string text, bool on, Color side)
        {
            if (!Painting) return;
            float k = K;
            float inset = Mathf.Round(5 * k), thick = Mathf.Max(2f, Mathf.Round(4.5f * k));
            r = SwingBox.Snap(r);
            SwingBox.Slab(r);
            Rect block = new Rect(r.x + inset, r.y + inset, r.width - 2f * inset, r.height - 2f * inset);
            if (on) SwingInk.Fill(block, Paper);
            SwingInk.Outline(block, thick, side);
            float size = SwingType.Fit(text, r.height >= 110f * k ? 60f : 36f, block.width - 30f * k);
            SwingType.Caps(block, SwingType.Clean(text), size, on ? Black : White, TextAnchor.MiddleCenter);
        }
        public static void ChoiceHint(float cx, float y, bool pad, bool leaning)
        {
            // The two prompts sit 170K either side of cx; the answer prompt turns GoodC while
            // leaning.
            float gap = 170f * K;
            Prompt(cx - gap, y, pad ? "D-PAD" : "ARROWS", "CHOOSE", Ink);
            Prompt(cx + gap, y, pad ? "A" : "ENTER", "ANSWER", leaning ? GoodC : Ink);
        }
        public static void Prompt(float cx, float y, string key, string what, Color accent)
        {
            if (!Painting) return;
            float k = K;
            SwingAsk ask = SwingAsk.Named(key, SwingType.Clean(what));
            // A prompt within 8K of screen centre and in the bottom 30% goes to SwingHud's single
            // old-prompt home, and is drawn only when OldPrompt returns true.
            if (Mathf.Abs(cx - Screen.width * 0.5f) <= 8f * k && y >= Screen.height * 0.7f)
            {
                if (!SwingHud.OldPrompt()) return;
                Rect at = SwingHud.OldPromptHome(SwingGlyph.PromptSize(ask));
                SwingGlyph.Prompt(at.center, ask);
                SwingHud.Used(at);
                return;
            }
            SwingHud.Solid(SwingGlyph.Prompt(new Vector2(cx, y + 15f * k), ask));
        }
    }

    public sealed class SwingWanted : MonoBehaviour
    {
        /// <summary>
        /// The player's transform position is multiplied by U before it becomes the alarm site and
        /// the point Look measures against.
        /// </summary>
        private const float U = 6.76f;
        public static float CallInAfter = 2.5f;
        /// <summary>
        /// Pending reports, each applied as a Crime once its time arrives; Reported drops new ones
        /// while 32 are waiting.
        /// </summary>
        private static readonly List<Call> _calls = new List<Call>(8);
        private struct Call { public float at, heat; public string why; public Vector3 where; }
        private static SwingWanted _it;
        /// <summary>
        /// Heat runs 0..5. Stars takes the ceiling of heat less 0.001, so 1.0 shows one star, 1.2
        /// shows two and 0.5 shows one.
        /// </summary>
        private static float _heat;
        private static bool _saidSide;
        /// <summary>
        /// _floorOnly means the heat is just the one-star floor held while on the Shark side;
        /// _floorWas is that side flag from the previous Update.
        /// </summary>
        private static bool _floorOnly;
        private static bool _floorWas;
        public static bool FloorOnly => _floorOnly && _heat <= 1f;
        public static int Stars => Mathf.Clamp(Mathf.CeilToInt(_heat - 0.001f), 0, 5);
        public static float Below => Stars > 0 ? SwingHud.LineRow.yMax : 0f;
        public static bool Seen => _it != null && _it._seen;

        private bool _seen, _raisedAlarm, _was;
        private float _unseen, _seenAt, _scanAt;
        private SwingOpponentDirector _dir;
        private SwingPlayerMotor _motor;
        private SwingHeli[] _helis;
        private float _findAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (FindFirstObjectByType<SwingWanted>() != null) return;
            GameObject go = new GameObject("~SwingWanted");
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingWanted>();
        }

        /// <summary>
        /// A scene-placed instance also takes over _it. The layout pass is skipped because OnGUI
        /// draws only on Repaint.
        /// </summary>
        private void Awake() { _it = this; useGUILayout = false; }

        public static void Forget() { if (_it != null) _it.Clear(false); }

        public static void Crime(float amount, string why, Vector3 atMetres)
        {
            if (SwingStoryGuide.CityQuiet) return;
            if (_it == null) return;
            // A reason starting with "officer" adds 2 from amount 0.8 up and 1 below that;
            // anything else adds 1 from amount 1 up and 1.2×amount below, so 0.5 adds 0.6.
            float add = why != null && why.StartsWith("officer") ? (amount >= 0.8f ? 2f : 1f) : (amount >= 1f ? 1f : amount * 1.2f);
            int before = Stars;
            _heat = Mathf.Min(5f, _heat + add);
            _floorOnly = false;
            _it._unseen = 0f;
            // The alert and sound play only when the whole star count rises, not for fractional
            // heat.
            if (Stars > before)
            {
                SwingCompass.Say(before == 0 ? "WANTED" : "WANTED  ·  " + Stars + " STARS", new Color(1f, 0.30f, 0.28f), 2.5f);
                if (before == 0) SwingSfx.Ui("crime_alert");
            }
        }

        /// <summary>
        /// Raises heat to at least the clamped star count and never lowers it, then logs the
        /// change.
        /// </summary>
        public static void Pursuit(int stars, string why)
        {
            if (_it == null || SwingStoryGuide.CityQuiet) return;
            int before = Stars;
            _heat = Mathf.Max(_heat, Mathf.Clamp(stars, 0, 5)); // the act's star, never a lesser one, never peace
            _floorOnly = false;
            _it._unseen = 0f;
            if (Stars > before)
            {
                SwingCompass.Say("WANTED  ·  " + Stars + (Stars == 1 ? " STAR" : " STARS"), new Color(1f, 0.30f, 0.28f), 2.5f);
                if (before == 0) SwingSfx.Ui("crime_alert");
            }
            Debug.Log($"[SWING] wanted · {why}: {Stars} stars (was {before})");
        }

        /// <summary>
        /// Queued rather than applied at once, so the heat lands CallInAfter seconds later through
        /// Update.
        /// </summary>
        public static void Reported(float amount, string why, Vector3 atMetres)
        {
            if (SwingStoryGuide.CityQuiet || _calls.Count >= 32) return;
            _calls.Add(new Call { at = Time.time + CallInAfter, heat = amount, why = why, where = atMetres });
        }

        private void Update()
        {
            // Iterating backwards keeps RemoveAt from skipping the next entry.
            for (int i = _calls.Count - 1; i >= 0; i--)
            {
                if (Time.time < _calls[i].at) continue;
                Call call = _calls[i];
                _calls.RemoveAt(i);
                Crime(call.heat, call.why, call.where);
            }
            // While the director or motor is missing, the lookup runs at most every two unscaled
            // seconds; the helicopter list is refreshed only then.
            if ((_dir == null || _motor == null) && Time.unscaledTime > _findAt)
            {
                _findAt = Time.unscaledTime + 2f;
                if (_dir == null) _dir = FindFirstObjectByType<SwingOpponentDirector>();
                if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
                _helis = FindObjectsByType<SwingHeli>(FindObjectsSortMode.None);
            }
            bool side = SwingSides.Shark && !SwingStoryGuide.CityQuiet && SwingSides.InStreet;
            // Leaving the side while the heat is only its floor clears the whole wanted state.
            if (_floorWas && !side && _floorOnly && _heat > 0f)
            {
                Debug.Log("[SWING] wanted · the Shark Man's man no more: the side's star let go");
                Clear(false);
            }
            _floorWas = side;
            if (side && _heat < 1f)
            {
                _heat = 1f;
                _unseen = 0f;
                _floorOnly = true;
                if (!_saidSide)
                {
                    _saidSide = true;
                    SwingCompass.Say("WANTED  ·  THE SHARK MAN'S MAN", new Color(1f, 0.30f, 0.28f), 2.5f);
                }
                Debug.Log("[SWING] wanted · the Shark Man's man: a star at least, while he is");
            }
            if (!side) _saidSide = false;
            // && binds tighter here, so the pursuit also stops when enemies and police are both
            // disabled. An active pursuit is cleared once; otherwise, with zero heat, leftover
            // police anger is dropped.
            if (_heat <= 0f || _dir == null || _motor == null || !_dir.enemiesEnabled && !_dir.policeEnabled)
            {
                if (_was) { Clear(false); return; }
                if (_heat <= 0f && SwingOpponentAI.PolicePlayerAggro)
                {
                    SwingOpponentAI.PolicePlayerAggro = false;
                    Debug.Log("[SWING] wanted · no stars: the police's anger at him let go");
                }
                return;
            }
            _was = true;
            float dt = Time.deltaTime;
            Vector3 him = _motor.transform.position * U;
            // _raisedAlarm records that this component switched CrookAlarm on, so Clear switches
            // off only an alarm it raised.
            if (!SwingOpponentAI.CrookAlarm) _raisedAlarm = true;
            SwingOpponentAI.CrookAlarm = true;
            SwingOpponentAI.CrookAlarmSite = him;
            if (!SwingOpponentAI.PolicePlayerAggro && !SwingAimThreat.Holding && !SwingSurrender.Busy)
                SwingOpponentAI.AngerPoliceAtPlayer(him, _dir.Opponents);
            // Sight is rescanned every quarter unscaled second, and _seen holds between scans.
            if (Time.unscaledTime > _scanAt) { _scanAt = Time.unscaledTime + 0.25f; _seen = Look(him); }
            if (_seen) { _unseen = 0f; _seenAt = Time.unscaledTime; }
            else _unseen += dt;
            // Each drop removes one whole star and keeps the floor while on the side; heat 2.4
            // becomes ceil(2.399)-1 = 2. At three stars, Need asks for 15 unseen seconds, counted
            // in scaled time.
            if (_unseen >= Need())
            {
                _heat = Mathf.Max(side ? 1f : 0f, Mathf.Ceil(_heat - 0.001f) - 1f);
                if (side && _heat <= 1f) _floorOnly = true;
                _unseen = 0f;
                if (_heat <= 0f) { Clear(true); return; }
                SwingCompass.Say("LOSING THEM  ·  " + Stars + (Stars == 1 ? " STAR" : " STARS"), new Color(0.75f, 0.85f, 1f), 2.2f);
            }
        }

        private float Need() => 6f + 3f * Stars;

        /// <summary>
        /// True when a standing or recovering cop within 900 (810000 is 900 squared) has line of
        /// sight, when any active cruiser is within 380, or, from four stars, when a helicopter
        /// sees the player.
        /// </summary>
        private bool Look(Vector3 p)
        {
            IReadOnlyList<SwingOpponent> all = _dir.Opponents;
            for (int i = 0; i < all.Count; i++)
            {
                SwingOpponent o = all[i];
                if (o == null || o.faction != "cop" || o.populationDisabled || o.vanPassenger || o.corpseRemoved) continue;
                if (o.state != "stand" && o.state != "recover") continue;
                if ((o.N[1].pos - p).sqrMagnitude > 810000f) continue;
                if (SwingBullets.GunnerLOS(o, p, true)) return true;
            }
            IReadOnlyList<SwingCopCars.Cruiser> cruisers = SwingCopCars.AllCruisers;
            if (cruisers != null)
                for (int i = 0; i < cruisers.Count; i++)
                {
                    SwingCopCars.Cruiser cr = cruisers[i];
                    if (cr == null || cr.root == null || !cr.root.gameObject.activeSelf) continue;
                    if ((cr.pos - p).sqrMagnitude < 380f * 380f) return true;
                }
            if (Stars >= 4 && _helis != null)
            {
                foreach (SwingHeli h in _helis)
                    if (h != null && h.SeesHim) return true;
            }
            return false;
        }

        /// <summary>
        /// Resets heat and sight state and drops police anger; lost adds the "LOST THEM" message
        /// and sound. _saidSide is left as it is.
        /// </summary>
        private void Clear(bool lost)
        {
            _floorOnly = false;
            _heat = 0f;
            _unseen = 0f;
            _was = false;
            _seen = false;
            SwingOpponentAI.PolicePlayerAggro = false;
            if (_raisedAlarm) SwingOpponentAI.CrookAlarm = false;
            _raisedAlarm = false;
            if (lost)
            {
                SwingCompass.Say("LOST THEM", SwingUI.GoodC, 3f);
                SwingSfx.Ui("checkpoint");
            }
        }

        /// <summary>
        /// Draws only on Repaint with at least one star, and stays hidden behind the home screen,
        /// map, editor or pause menu.
        /// </summary>
        private void OnGUI()
        {
            GUI.depth = 40;
            int stars = Stars;
            if (stars <= 0 || Event.current.type != EventType.Repaint) return;
            if (SwingHomeScreen.HudSuppressed || SwingSettingsMenu.MapShowing || SwingCharacterEditor.Active || SwingPauseMenu.Up) return;
            if (!SwingHud.Furniture) return;
            float k = SwingUI.K;
            float pad = 17f * k, gap = 12f * k, starSide = 27f * k, barW = 96f * k, barH = 12f * k;
            float labelW = SwingType.CapsWidth("WANTED", 27f);
            float row = SwingMeter.StarsWidth(5, starSide);
            Rect line = SwingHud.LineRow;
            float width = Mathf.Ceil(pad * 2f + labelW + gap + row + gap + barW);
            // The bar gives up width first but never goes below 32K; at K=1 it can shrink by at
            // most 64 of its 96.
            if (width > line.width) { float shrink = Mathf.Min(width - line.width, barW - 32f * k); barW -= shrink; width -= shrink; }
            Rect r = SwingBox.Snap(new Rect(line.center.x - width * 0.5f, line.y, width, line.height));
            if (!SwingHud.RowFree(r)) return;
            SwingBox.Draw(r, 1f, true);
            float x = r.x + pad, cy = r.center.y;
            SwingType.Caps(new Rect(x, r.y, labelW + 4f, r.height), "WANTED", 27f, SwingUI.White, TextAnchor.MiddleLeft);
            float rx = x + (labelW + gap);
            // Stars turn DangerC while seen. The bar fills with unseen time toward the next drop
            // and stays empty while seen.
            SwingMeter.Stars(new Rect(rx, cy - starSide * 0.5f, row, starSide), stars, 5, _seen ? SwingUI.DangerC : SwingUI.White);
            SwingMeter.Bar(new Rect(rx + (row + gap), cy - barH * 0.5f, barW, barH),
                _seen ? 0f : Mathf.Clamp01(_unseen / Need()), SwingUI.GoodC);
        }
    }
}
