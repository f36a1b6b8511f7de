using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

// The ring's drawer. A work posts the things worth marking, refreshing them every frame it still wants them,
// and the ring paints where each one stands.
namespace Swing.UnityPort
{
    public static class SwingMarker
    {
        public enum Kind { Minor, Place, Danger, Target, Pin, Story }

        private struct Mark
        {
            public Vector3 world;
            public string name;
            public string note;        // the second caps line — whatever a mission writes there
            public Kind kind;
            public bool edge;          // shown past a screen edge instead of dropped — somewhere that must stay known
            public int stamp;          // frame it was posted; a mark nobody refreshed is gone
            public float bar;          // a bar under the caps, 0..1 — a mission's progress; -1 is none
            public bool clear;         // the last look it got was that it could be seen
            public float lookedAt;     // unscaled time of that look
            public bool sight;         // a place the world put there — drawn by the city's rule
            // Where it lands this look — so the decisions after can read a number instead of doing the
            // transform again.
            public Vector2 at;
            public float metres;
            public bool onScreen;
            public bool behind;
            public bool boxed;
            public bool hid;           // the hills hid it — it gets no caps
            public bool bare;          // may get a bare square of its own
        }

        private const int Max = 64;
        private const int SightsAFrame = 3;
        private const float SightEvery = 0.3f;

        public static bool Places = true;
        public static bool Minor = true;
        public static bool Distances = true;

        private static readonly Mark[] _marks = new Mark[64];
        private static int _n;

        private static readonly Rect[] _placed = new Rect[8];      // caps already down this frame
        private static int _placedN;

        // Whether a mission owns the screen, asked once per frame.
        public static bool InMission
        {
            get
            {
                int frame = Time.frameCount;
                if (frame == _inFrame) return _in;
                _inFrame = frame;
                _in = SwingJobs.Running || SwingSideJobs.Running || SwingArmy.Active || SwingCourseMission.Running
                      || SwingRangeMission.Running || SwingOverwatch.Running || SwingRingRun.Running
                      || SwingWebRun.Running || SwingSpeedRun.Running || SwingRooftopRun.Running
                      || SwingStoreFire.Running || SwingSkydive.Running || SwingStoryGuide.OnTheDamRun
                      || SwingStoryGuide.InChapter2Story || SwingStoryZooDelivery.Running;
                return _in;
            }
        }

        // What posting asks, answered once per frame.
        private static int _inFrame = -1;
        private static bool _in;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _inFrame = -1;             // the frame count starts over on a fresh run
            // Clears all Max slots, not just the first _n, so no stale name or note string
            // survives into a fresh run.
            Array.Clear(_marks, 0, Max);
            _n = 0;
            _cam = null;
            _motor = null;
            // Without this reset a cached frame number could match the restarted frame count and
            // hand back the previous run's position.
            _meFrame = -1;
            // Starting at -10 lets the very first Me() look for the motor straight away, since the
            // one-second wait has already passed.
            _lookedAt = -10f;
        }

        // Posts a mark only while no mission owns the screen.
        public static void City(Vector3 world, string name, Kind kind, string note = null)
        {
            if (!InMission) Post(world, name, kind, note, false);
        }

        // Where we are: the motor's position, or the camera's when there is no motor. The motor is looked
        // for at most once a second.
        private static Vector3 Me()
        {
            int frame = Time.frameCount;
            if (frame == _meFrame) return _me;
            _meFrame = frame;
            if (_motor == null && Time.unscaledTime - _lookedAt > 1f)
            {
                _lookedAt = Time.unscaledTime;
                _motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            }
            if (_motor != null) _me = _motor.transform.position;
            else { Camera cam = Cam(); _me = cam != null ? cam.transform.position : Vector3.zero; }
            return _me;
        }

        // Posted by whichever work and refreshed every frame that work still wants it there; a mark not
        // refreshed since the last frame is gone. The ring keeps its own copy of what was posted.
        public static void Post(Vector3 world, string name, Kind kind,
                                string note = null, bool edge = false) => Post(world, name, kind, note, edge, -1f);

        // A bar, where one is posted, runs under the caps.
        public static void Post(Vector3 world, string name, Kind kind,
                                string note, bool edge, float bar) => Post(world, name, kind, note, edge, bar, false);

        // bar: -1 is none.
        // sight: the place is where the world put it, so the city's rule draws it.
        public static void Post(Vector3 world, string name, Kind kind,
                                string note, bool edge, float bar, bool sight)
        {
            if (kind == Kind.Place || kind == Kind.Minor)
            {
                // Their own switches.
                if (!Places || (kind == Kind.Minor && !Minor)) return;
                // A place reaches only so far, whichever way the eye is pointed.
                Vector3 me = Me();
                // A Minor mark reaches at most 420 m even when Range is larger. With the default
                // Range of 2600 it is cut at 420.
                float reach = kind == Kind.Minor ? Mathf.Min(420f, Range) : Range;
                float wdx = world.x - me.x, wdz = world.z - me.z;
                // This compares squared flat distances, so height is ignored. No square root is
                // taken.
                if (wdx * wdx + wdz * wdz > reach * reach) return;
            }
            // A refresh is not an arrival: a mark with the same name near the same spot is updated in place,
            // and a new one takes the first stale slot.
            int stamp = Time.frameCount;
            int oldest = -1;
            for (int i = 0; i < _n; i++)
            {
                // A mark last stamped before the previous frame is stale. The first such slot is
                // kept for reuse and is never matched as a refresh.
                if (_marks[i].stamp < stamp - 1) { if (oldest < 0) oldest = i; continue; }
                // A nameless mark matches only within 1 metre, so two unnamed marks 5 m apart stay
                // two marks. Named marks match within NearFlat, 40 m.
                float same = string.IsNullOrEmpty(name) ? 1f : NearFlat;
                if (!string.Equals(_marks[i].name, name) || (_marks[i].world - world).sqrMagnitude > same * same) continue;
                // Found the one: refreshed in place. A refresh within the same frame only takes a higher kind.
                if (_marks[i].stamp < stamp || (int)kind > (int)_marks[i].kind)
                {
                    // The edge flag carries over only from an earlier post in this same frame.
                    // Last frame's edge does not linger.
                    bool wasEdge = _marks[i].stamp == stamp && _marks[i].edge;
                    _marks[i].world = world; _marks[i].kind = kind; _marks[i].note = note;
                    _marks[i].edge = edge || wasEdge; _marks[i].bar = bar;
                    // On the first post of a frame, sight is taken as given. Later posts in the
                    // same frame can only keep it or clear it.
                    _marks[i].sight = sight && (_marks[i].stamp < stamp || _marks[i].sight);
                    _marks[i].stamp = stamp;
                }
                else if (kind == _marks[i].kind)
                {
                    // Another post of the same name and kind this frame: edge if either is, sight only if both
                    // are, and the spot, note and bar of the nearer one.
                    if (edge) _marks[i].edge = true;
                    // Sight survives only if every same-frame post of this mark asked for it.
                    if (!sight) _marks[i].sight = false;
                    Vector3 me = Me();
                    // The nearer duplicate wins the spot. A mark at 30 m replaces one at 50 m for
                    // this frame.
                    if ((world - me).sqrMagnitude < (_marks[i].world - me).sqrMagnitude)
                    { _marks[i].world = world; _marks[i].note = note; _marks[i].bar = bar; }
                }
                return;
            }
            // No stale slot: append while there is room.
            if (oldest < 0)
            {
                // With all 64 slots live and none stale, a new mark is dropped silently.
                if (_n >= Max) return;
                oldest = _n++;
            }
            // A reused slot is overwritten whole, so clear and lookedAt start at zero. The sight
            // pass treats a zero lookedAt as never looked at.
            _marks[oldest] = new Mark { world = world, name = name, note = note, kind = kind,
                                        edge = edge, stamp = stamp, bar = bar, sight = sight };
        }

        // Out to whoever wants the list. Only what was posted this frame or the last comes out. The list is
        // the caller's; nothing is kept between reads.
        public static int Read(List<Posted> into)
        {
            into.Clear();
            int frame = Time.frameCount;
            for (int i = 0; i < _n; i++)
                if (_marks[i].stamp >= frame - 1) into.Add(new Posted { world = _marks[i].world, name = _marks[i].name, kind = _marks[i].kind, edge = _marks[i].edge });
            return into.Count;
        }

        public struct Posted
        {
            public Vector3 world;
            public string name;
            public Kind kind;
            public bool edge;
            public bool Story => kind == Kind.Story;
        }

        private static Camera Cam()
        {
            if (_cam == null || !_cam.isActiveAndEnabled) _cam = Camera.main;
            return _cam;
        }

        // One world point on the screen, y down. false means behind the camera or off the screen.
        public static bool Screen(Vector3 world, out Vector2 gui)
        {
            gui = default;
            Camera cam = Cam();
            if (cam == null) return false;
            Vector3 p = cam.WorldToScreenPoint(world);
            gui = new Vector2(p.x, UnityEngine.Screen.height - p.y);
            // The 0.05 depth cut-off also catches points sitting on the camera plane, where the
            // screen x and y are meaningless.
            return p.z > 0.05f && p.x >= 0f && p.x <= UnityEngine.Screen.width && p.y >= 0f && p.y <= UnityEngine.Screen.height;
        }

        /// <summary>One mark's second caps line: its own note, or the distance when it has none. Nothing when
        /// the distances setting is off and the line would only be a distance.</summary>
        private static string Second(Mark m)
        {
            // A note ending in " M" or " KM" is read as a distance, so the distances switch hides
            // it just as it hides the worked-out distance.
            bool about = string.IsNullOrEmpty(m.note) || m.note.EndsWith(" M") || m.note.EndsWith(" KM");
            if (!Distances && about) return "";
            return string.IsNullOrEmpty(m.note) ? SwingType.Metres(m.metres) : m.note;
        }

        private static Color MarkInk(Kind k) => k == Kind.Story ? SwingUI.Paper : k == Kind.Danger ? SwingUI.DangerC : SwingUI.White;

        // Draws every live mark for this frame: the biggest label first, then the rest nearest first, then
        // squares and edge arrows.
        internal static void Paint()
        {
            if (!SwingHud.Play) return;
            Camera cam = Cam();
            if (cam == null) return;
            bool furniture = SwingHud.Furniture;
            int frame = Time.frameCount;
            float k = SwingUI.K;
            float w = UnityEngine.Screen.width, h = UnityEngine.Screen.height;

            // Every mark worked out once, here — screen, distance — and the decisions after read the numbers.
            Vector3 me = Me();
            // Indoors, only what is indoors too is shown.
            bool meIn = SwingPlayerMotor.IndoorsAt(me);
            int live = 0;
            for (int i = 0; i < _n; i++)
            {
                // This compaction runs before anything else reads _marks. Every later index is
                // into the live list only.
                if (_marks[i].stamp < frame - 1) continue;
                if (meIn && !SwingPlayerMotor.IndoorsAt(_marks[i].world)) continue;
                Mark m = _marks[i];
                Vector3 gv = cam.WorldToScreenPoint(m.world);
                m.behind = gv.z <= 0.05f;
                m.at = new Vector2(gv.x, h - gv.y);
                m.onScreen = !m.behind && gv.x >= 0f && gv.x <= w && gv.y >= 0f && gv.y <= h;
                m.metres = Vector3.Distance(me, m.world);
                m.boxed = false; m.hid = false; m.bare = true;
                // The live marks are packed to the front, in the same order as before.
                _marks[live++] = m;
            }
            // Slots past the live count are cleared so their strings are released. Post then
            // appends there, since no stale slot stays below _n.
            for (int i = live; i < _n; i++) _marks[i] = default;
            _n = live;
            _placedN = 0;

            // The city's rule holds while the furniture is up and no mission owns the screen.
            bool cityRule = furniture && !InMission;
            // This is kept for OfTheCity, which Sight and FewSquares call without this local.
            _cityRule = cityRule;
            bool city = cityRule;
            // Even without the city rule, a sighted non-edge mark still switches on the sight test
            // for this frame.
            for (int i = 0; !city && i < _n; i++) city = _marks[i].sight && !_marks[i].edge;

            // What the eye can see, before anything else reads it.
            if (city) Sight(cam.transform.position, me);

            // The one with the highest kind, nearest among equals, gets the big caps.
            int shown = -1;
            for (int i = 0; i < _n; i++)
            {
                ref Mark m = ref _marks[i];
                // Minor and Danger marks never take the big caps, and neither does a mark with no
                // name.
                if (!Visible(in m, furniture) || !m.onScreen || m.kind == Kind.Minor || m.kind == Kind.Danger || string.IsNullOrEmpty(m.name)) continue;
                if (shown < 0 || (int)m.kind > (int)_marks[shown].kind
                    || m.kind == _marks[shown].kind && m.metres < _marks[shown].metres) shown = i;
            }
            // The big label is tried first, so it claims its slot in _placed before any other
            // caps.
            if (shown >= 0) _marks[shown].boxed = Label(ref _marks[shown], true);

            // The rest get the space left over, nearest first, in two passes. A mark whose caps did not fit is
            // flagged by a negative distance so the next pass skips it.
            for (int pass = 0; pass < 2; pass++)
            {
                int best = -1;
                for (int i = 0; i < _n; i++)
                {
                    ref Mark m = ref _marks[i];
                    // Only two more labels are tried per frame. A failed try still uses up a pass.
                    if (i == shown || m.boxed || m.hid || m.metres < 0f || !Visible(in m, furniture) || !m.onScreen || string.IsNullOrEmpty(m.name)) continue;
                    if (best < 0 || m.metres < _marks[best].metres) best = i;
                }
                if (best < 0) break;
                // -metres - 1 keeps the flag negative even at 0 m, since 0 becomes -1. The undo
                // below maps -1 back to 0.
                if (Label(ref _marks[best], false)) _marks[best].boxed = true; else _marks[best].metres = -_marks[best].metres - 1f;
            }
            // What a failed caps flagged, undone.
            for (int i = 0; i < _n; i++) if (_marks[i].metres < 0f) _marks[i].metres = -_marks[i].metres - 1f;

            // One city square for each of the nearest three the caps could not print, no more.
            if (city) FewSquares(shown);

            // A mark near the screen middle gets another try at its caps; what stays unboxed gets a bare square,
            // and an edge mark off the screen gets its arrow.
            Vector2 mid = new Vector2(w * 0.5f, h * 0.5f);
            for (int i = 0; i < _n; i++)
            {
                ref Mark m = ref _marks[i];
                if (!Visible(in m, furniture)) continue;
                if (m.onScreen)
                {
                    // A mark the hills hid gets neither its second try nor a bare square. The big
                    // one is the exception, since it was already labelled.
                    if (m.hid && i != shown) continue;
                    // The second try is allowed within 60K pixels of the screen centre.
                    if (!m.boxed && !string.IsNullOrEmpty(m.name) && (m.at - mid).sqrMagnitude <= 60f * k * 60f * k) m.boxed = Label(ref m, false);
                    if (!m.boxed && m.bare) Glyph(m.at, m.kind, false, 1f);
                }
                else if (m.edge) Edge(ref m, mid);
            }
        }

        // Drawn by the city's rule: a sighted place, or any place while the city rule holds; never an edge mark.
        private static bool OfTheCity(in Mark m) =>
            !m.edge && (m.sight || (_cityRule && (m.kind == Kind.Place || m.kind == Kind.Minor)));

        // Set by Paint for the frame.
        private static bool _cityRule;
        private const int Squares = 3;

        // Near enough, flat and in height, that the sight test does not apply.
        private static bool NearHim(in Mark m, Vector3 me)
        {
            float dx = m.world.x - me.x, dz = m.world.z - me.z;
            // Inside 40 m flat and within 10 m of height, a mark is always counted as seen.
            return dx * dx + dz * dz < NearFlat * NearFlat && Mathf.Abs(m.world.y - me.y) < NearUp;
        }

        // What the eye can see of each city mark. A few looks a frame, stalest first, each mark no more often
        // than SightEvery.
        private static void Sight(Vector3 eye, Vector3 me)
        {
            float now = Time.unscaledTime;
            // At most three raycasts a frame, whatever the mark count.
            for (int live = 0; live < SightsAFrame; live++)
            {
                int pick = -1;
                for (int i = 0; i < _n; i++)
                {
                    ref Mark m = ref _marks[i];
                    if (!m.onScreen || !OfTheCity(in m) || NearHim(in m, me)) continue;
                    // A zero lookedAt means never looked at. That is why the stored time is
                    // floored at 0.001 below.
                    if (m.lookedAt > 0f && now - m.lookedAt < SightEvery) continue;
                    // The smallest lookedAt wins, so marks never looked at go before all others.
                    if (pick < 0 || m.lookedAt < _marks[pick].lookedAt) pick = i;
                }
                if (pick < 0) break;
                _marks[pick].clear = InSight(eye, _marks[pick].world);
                _marks[pick].lookedAt = Mathf.Max(now, 0.001f);
            }
            // Every mark takes the last look's word each frame.
            for (int i = 0; i < _n; i++)
            {
                ref Mark m = ref _marks[i];
                // A mark not yet looked at has clear false, so it stays hidden until its first
                // look.
                m.hid = m.onScreen && OfTheCity(in m) && !NearHim(in m, me) && !m.clear;
            }
        }

        // The eye to the mark. A collider counts as cover unless it is a body or the player's own; a thin one
        // does not count.
        private static readonly RaycastHit[] _sightHits = new RaycastHit[32];

        private static bool InSight(Vector3 eye, Vector3 at)
        {
            Vector3 to = at - eye;
            float to_y = to.magnitude;
            // The probe ends 3 metres short of the mark.
            float reach = to_y - 3f;
            // A mark within 4 m of the eye always passes, because the probe would be shorter than
            // a metre.
            if (reach < 1f) return true;
            // Layer mask -5 has every bit set except bit 2, so that single layer is never hit.
            int hits = Physics.RaycastNonAlloc(eye, to / to_y,
                _sightHits, reach, -5, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it is counted as cover.
            if (hits >= _sightHits.Length) return false;          // more in it than the buffer reaches
            Transform mine = _motor != null ? _motor.transform : null;
            for (int i = 0; i < hits; i++)
            {
                Collider c = _sightHits[i].collider;
                if (c == null || c.attachedRigidbody != null) continue;   // a body is never cover
                if (mine != null && c.transform.IsChildOf(mine)) continue; // the player's own colliders
                Vector3 sz = c.bounds.size;
                // The hit counts as cover when its middle-sized bounds side is over 2.5 m. A pole
                // or wire with one large side does not block.
                if (Mathf.Max(Mathf.Min(sz.x, sz.y), Mathf.Min(Mathf.Max(sz.x, sz.y), sz.z)) > 2.5f) return false;
            }
            return true;
        }

        // Up to three city squares — the caps could not print them all, so the nearest get a square of their
        // own, drawn bare.
        private static void FewSquares(int big)
        {
            int drawn = 0;
            for (int i = 0; i < _n; i++)
            {
                ref Mark m = ref _marks[i];
                if (i == big || m.boxed || !m.onScreen || !OfTheCity(in m)) continue;
                // Every unboxed city candidate loses its bare square here. Only the nearest few,
                // chosen below, get one back.
                m.bare = false;
                if (!m.hid) drawn++;
            }
            // The count is capped at the candidates the hills left visible. Squares limits it to
            // three.
            for (int picks = 0; picks < Squares && picks < drawn; picks++)
            {
                int pick = -1;
                for (int i = 0; i < _n; i++)
                {
                    ref Mark m = ref _marks[i];
                    if (m.bare || m.hid || i == big || m.boxed || !m.onScreen || !OfTheCity(in m)
                        || pick >= 0 && m.metres >= _marks[pick].metres) continue;
                    pick = i;
                }
                if (pick < 0) break;
                _marks[pick].bare = true;
            }
        }

        // Story, target and danger marks show always; the rest only with the furniture up.
        private static bool Visible(in Mark m, bool furniture) => (m.kind == Kind.Story || m.kind == Kind.Target || m.kind == Kind.Danger) || furniture;

        private static void Glyph(Vector2 at, Kind kind, bool big, float alpha)
        {
            float k = SwingUI.K;
            if (kind == Kind.Danger)
            {
                SwingBox.Square(at, 20f * k, SwingUI.DangerC, alpha);
                return;
            }
            if (kind == Kind.Minor)
            {
                SwingBox.Square(at, 16f * k, SwingUI.White, alpha, true);
                return;
            }
            if (kind == Kind.Story)
            {
                SwingBox.Diamond(at, 24f * k, SwingUI.Paper, alpha, true);
                return;
            }
            SwingBox.Square(at, (big ? 33f : 24f) * k, SwingUI.White, alpha, true);
        }

        // Tries to print one mark's caps over its point; true means printed.
        // The name goes first, then the mark's second line in caps after it. Width comes from the caps
        // table (CapsWidth) before the box is placed. A taken slot fails.
        private static bool Label(ref Mark m, bool big)
        {
            float k = SwingUI.K;
            string second = Second(m);

            // The two lines are different sizes: name 36K on the big label, 27K otherwise; second 27K.
            float nameCap = big ? 36f : 27f, noteCap = 27f;
            float padX = (big ? 26f : 17f) * k;
            float gap = second.Length > 0 ? (big ? 15f : 12f) * k : 0f;
            float nameW = SwingType.CapsWidth(m.name, nameCap);
            float noteW = SwingType.CapsWidth(second, noteCap);
            bool story = m.kind == Kind.Story;
            float badge = story && big ? 27f * k + gap : 0f;
            float w = Mathf.Ceil(padX * 2f + badge + nameW + gap + noteW);
            float h = Mathf.Round((big ? 64f : 45f) * k);
            bool bar = m.bar >= 0f;
            // The caps are centred in this height and not in the taller box. The bar goes under
            // them.
            float nameH = h;                     // the caps' part, taken whether or not a bar is added under it
            if (bar)
            {
                h += Mathf.Round(16f * k);       // the bar and its gap
                // With a bar, the box is at least 220K wide when big and 150K otherwise, so the
                // bar has length.
                w = Mathf.Max(w, Mathf.Ceil((big ? 220f : 150f) * k));
            }
            // A story label hangs below its diamond; the others sit above their mark on an arm.
            float gapY = story ? 0f : (big ? 132f : 36f) * k;
            Rect r = story
                ? new Rect(m.at.x - w * 0.5f, m.at.y + 22f * k, w, h)   // a story label hangs below its title diamond
                : new Rect(m.at.x - w * 0.5f, m.at.y - gapY - h, w, h);
            // Clamping keeps the whole label inside the margins. The arm may then meet the box
            // away from its centre.
            r.x = Mathf.Clamp(r.x, SwingHud.Margin, UnityEngine.Screen.width - SwingHud.Margin - w);
            // A high mark with no room above for the full arm gets a shorter one, or no label.
            if (!story && r.y < SwingHud.Margin)
            {
                float room = m.at.y - h - SwingHud.Margin;
                // If less than 24K is left above the mark, the label fails rather than cover the
                // mark.
                if (room < 24f * k) return false;
                gapY = Mathf.Min(gapY, room);
                r.y = m.at.y - gapY - h;
            }
            r = SwingBox.Snap(r);                    // wholly on the integer grid
            // The 6K pad on each side keeps neighbouring labels apart, not just from overlapping.
            Rect slot = new Rect(r.x - 6f * k, r.y - 6f * k, r.width + 12f * k, r.height + 12f * k);
            for (int i = 0; i < _placedN; i++) if (_placed[i].Overlaps(slot)) return false;
            // Nothing is drawn over the HUD's own blocks, the resting reticle, or a mark point the HUD covers.
            if (SwingHud.Busy(slot)) return false;
            if (SwingReticle.Resting(out Rect reticle) && reticle.Overlaps(slot)) return false;
            if (SwingHud.Busy(new Rect(m.at.x - 2f, m.at.y - 2f, 4f, 4f))) return false;
            // Only eight rects are recorded. After that, labels are still drawn but later ones no
            // longer test against them.
            if (_placedN < _placed.Length) _placed[_placedN++] = r;
            // The arm, before the block.
            if (!story)
            {
                float arm = Mathf.Max(3f, Mathf.Round(7f * k));
                float armW = Mathf.Max(1f, Mathf.Round(arm / 3f));
                float sx = Mathf.Round(m.at.x - arm * 0.5f);
                SwingInk.Fill(new Rect(sx, r.yMax, arm, m.at.y - r.yMax), SwingUI.Black);
                SwingInk.Fill(new Rect(sx + Mathf.Round((arm - armW) * 0.5f), r.yMax, armW, m.at.y - r.yMax), SwingUI.White);
            }
            Glyph(m.at, m.kind, big, 1f);
            SwingBox.Draw(r, 1f, !big);
            float x = r.x + padX;
            Color ink = story ? SwingUI.Paper : SwingUI.White;
            if (badge > 0f)                     // a diamond before the name on the big story label
            {
                SwingBox.Diamond(new Vector2(x + 12f * k, r.center.y), 18f * k, SwingUI.Paper);
                x += badge;
            }
            SwingType.Caps(new Rect(x, r.y, nameW + 4f, nameH), m.name, nameCap, ink, TextAnchor.MiddleLeft);
            SwingType.Caps(new Rect(x + nameW + gap, r.y, noteW + 4f, nameH), second, noteCap, SwingUI.White, TextAnchor.MiddleLeft);
            if (bar)
            {
                // Inside the box, along its bottom.
                float thick = Mathf.Round(12f * k);
                SwingMeter.Bar(new Rect(r.x + padX, r.yMax - Mathf.Round(12f * k) - thick, r.width - padX * 2f, thick),
                               m.bar, SwingUI.White);
            }
            return true;
        }

        // An edge mark off the screen: an arrow near the rim pointing its way, and its caps inside the arrow
        // when there is room.
        private static void Edge(ref Mark m, Vector2 mid)
        {
            float k = SwingUI.K;
            float w = UnityEngine.Screen.width, h = UnityEngine.Screen.height;
            Vector2 dir = m.at - mid;
            // A point behind the camera projects mirrored, so the direction is flipped to point
            // the right way.
            if (m.behind) dir = -dir;
            if (dir.sqrMagnitude < 1f) dir = Vector2.up;
            dir.Normalize();
            Rect frame = Rect.MinMaxRect(150f * k, 215f * k, w - 150f * k, h - 250f * k);
            // These are distances along dir to each inset frame side. The nearer one sets where
            // the tip stops.
            float tx = dir.x > 0.0001f ? (frame.xMax - mid.x) / dir.x : dir.x < -0.0001f ? (frame.xMin - mid.x) / dir.x : float.MaxValue;
            float ty = dir.y > 0.0001f ? (frame.yMax - mid.y) / dir.y : dir.y < -0.0001f ? (frame.yMin - mid.y) / dir.y : float.MaxValue;
            Vector2 tip = mid + dir * Mathf.Min(tx, ty);
            float size = 24f * k;
            // Walked in from the rim while the HUD has something there.
            for (int tries = 0; tries < 30 && SwingHud.Busy(new Rect(tip.x - size, tip.y - size, size * 2f, size * 2f)); tries++)
                tip -= dir * 14f * k;
            SwingBox.Arrow(tip, dir, size, MarkInk(m.kind), 1f);
            if (string.IsNullOrEmpty(m.name)) return;

            string second = Second(m);
            float padX = 17f * k;
            float gap = second.Length > 0 ? 12f * k : 0f;
            float nameW = SwingType.CapsWidth(m.name, 27f);
            float noteW = SwingType.CapsWidth(second, 27f);
            float bw = Mathf.Ceil(padX * 2f + nameW + gap + noteW);
            float bh = Mathf.Round(45f * k);
            // The label is pushed back from the tip along dir by half its extent in that
            // direction, so a wide box clears a sideways arrow.
            Vector2 centre = tip - dir * (size + 10f * k + (Mathf.Abs(dir.x) * bw + Mathf.Abs(dir.y) * bh) * 0.5f);
            Rect r = SwingBox.Snap(new Rect(centre.x - bw * 0.5f, centre.y - bh * 0.5f, bw, bh));
            for (int i = 0; i < _placedN; i++) if (_placed[i].Overlaps(r)) return;
            if (SwingHud.Busy(r)) return;
            if (_placedN < _placed.Length) _placed[_placedN++] = r;
            SwingBox.Draw(r, 1f, true);
            SwingType.Caps(new Rect(r.x + padX, r.y, nameW + 4f, bh), m.name, 27f, m.kind == Kind.Story ? SwingUI.Paper : SwingUI.White, TextAnchor.MiddleLeft);
            SwingType.Caps(new Rect(r.x + padX + nameW + gap, r.y, noteW + 4f, bh), second, 27f, SwingUI.White, TextAnchor.MiddleLeft);
        }

        public static float Range = 2600f;
        private static int _meFrame = -1;
        private static float _lookedAt = -10f;

        private static Camera _cam;
        private static SwingPlayerMotor _motor;
        private static Vector3 _me;

        private const float NearFlat = 40f, NearUp = 10f;
    }
}
