/*
 * Builds, runs and tears down the zoo's two primate groups, one on the island and one in the
 * monkey house, while the camera is near the lake. Update waits until the zoo exists and the
 * camera is close, builds everything once through Make, then each frame runs Senses, the
 * per-animal Think state machine, and body stepping and drawing scaled by view distance. Each
 * animal is a Mind: a Do state plus timers. Pick chooses new activities, GoSpot and GoTo move
 * bodies, and PairUp, StartGroom and EndPair keep two Minds' with and partner links matched.
 * Hurts, deaths, gunfire and the player's presence reach OnFright through TroopFright and
 * Frighten, after a delay. Short delayed actions wait in _later until LateUpdate runs them, and
 * all random choices come from one xorshift generator held by the instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Swing City Zoo's monkeys: a macaque troop on the island and a gibbon family in the
    /// monkey house, each animal driven by its own small mind (fright, grooming, play, sleep,
    /// song and watching visitors at the glass).
    /// </summary>
    public sealed class SwingZooMonkeys : MonoBehaviour
    {
        /// <summary>
        /// The one live instance; Fresh nulls it at subsystem registration so a new play session
        /// starts without a stale reference.
        /// </summary>
        private static SwingZooMonkeys _it;

        /// <summary>Forgets the instance on a fresh start; <see cref="Boot"/> then builds one,
        /// kept across scenes.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh() => _it = null;

        /// <summary>
        /// Runs after the first scene loads and builds the component on its own GameObject.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // A second call does nothing, so only one component exists per session.
            if (_it != null) return;
            GameObject go = new GameObject("~SwingZooMonkeys");
            // The object survives scene loads; a change of zoo is handled in Update by comparing
            // roots, not by being destroyed.
            DontDestroyOnLoad(go);
            _it = go.AddComponent<SwingZooMonkeys>();
        }
        public static SwingZooMonkeys Instance => _it;

        private const float MakeWithin = 600f;
        private const float FullWithin = 160f;
        private const float ThirdWithin = 400f;
        private const float DrawWithin = 600f;

        // --- The troop -------------------------------------------------------
        private readonly List<Mind> _troop = new List<Mind>(12);
        /// <summary>The troop, for those who watch them.</summary>
        public IReadOnlyList<Mind> Troop => _troop;
        /// <summary>
        /// _root parents every body and the house frame, _builtFor is the zoo root the troop was
        /// made for, and _houseFrame is the fixed transform the house ragdolls are framed against.
        /// </summary>
        private Transform _root, _builtFor, _houseFrame;

        /// <summary>
        /// Per-animal decision state, paired with one SwingPrimate body; only the mind code here
        /// reads or writes it.
        /// </summary>
        public sealed class Mind
        {
            public SwingPrimate p;
            public bool house;
            public string role;
            public Do doing;
            public int spot = -1;
            /// <summary>
            /// until ends the current activity and next is the earliest time Pick may run; Pick
            /// only runs once both have passed. frightAt starts negative, so Think sees no fright
            /// pending.
            /// </summary>
            public float until, next, frightAt = -9f;
            public SwingPrimate with;           // grooming, chase, ride, playmate
            public Mind mom, baby;              // infant <-> mother
            /// <summary>
            /// Seconds in a row that the body's fear has stayed at or below 0.25; Flee, Threat and
            /// riding end after enough calm.
            /// </summary>
            public float calmFor;
            /// <summary>
            /// Strength of the fright being reacted to; Frighten only ever raises it, using Max.
            /// </summary>
            public float frightK;
            public bool frightSaid;
            public Vector3 frightFrom;
            public float callAt, lipAt, eatAt, slapAt, playAt;
            /// <summary>
            /// Alarm calls still to make for the current fright: 3 for a fright above 0.6,
            /// otherwise 1.
            /// </summary>
            public int calls;
            /// <summary>
            /// Frame time not yet passed to Step while the body is being stepped only every third
            /// frame.
            /// </summary>
            public float owed;                  // frame-skip debt
            /// <summary>
            /// swapped marks a grooming pair that has already traded roles once; settled is set
            /// once the posture for the current spot has been taken.
            /// </summary>
            public bool swapped, settled;
            public float lookUntil, lookNext;   // glances at the player
        }
        public enum Do { Idle, Wander, Eat, Climb, Watch, Sun, Groom, Groomed, Play, Chase, Flee,
            Threat, Sleep, Ride, Brachiate, Hang, Glass, Song, Loose }

        public SwingMonkeyGym IslandGym => _island;
        public SwingMonkeyGym HouseGym => _house;
        private SwingMonkeyGym _island, _house;
        private SwingPlayerMotor _motor;
        /// <summary>
        /// Frame counter, offset by each animal's index so that third-frame stepping is spread over
        /// different frames.
        /// </summary>
        private int _frame;
        private float _chatterAt, _songAt, _screechAt, _checkAt;
        private Vector3 _alertSeen;
        /// <summary>
        /// _made is true while the troop exists; _wantWhole asks for a full rebuild after a body
        /// reported itself Gone.
        /// </summary>
        private bool _made, _wantWhole;

        /// <summary>While set, the troop takes no decisions and raises no chatter; the bodies
        /// still step and draw.</summary>
        public static bool Directed;

        /// <summary>Set once the monkeys have been released.</summary>
        public static bool Loose { get; private set; }

        /// <summary>
        /// Fixed nonzero seed for the xorshift state; a zero state would stay zero forever.
        /// </summary>
        private uint _rs = 1592594996u;
        private float Rnd()
        {
            // One 32-bit xorshift step with shifts 13, 17 and 5.
            _rs ^= _rs << 13; _rs ^= _rs >> 17; _rs ^= _rs << 5;
            // The low 24 bits divided by 2^24 give a value in [0, 1) that never reaches 1;
            // 0xFFFFFF gives 16777215/16777216, about 0.99999994.
            return (_rs & 0xFFFFFFu) / 16777216f;
        }
        private float Rnd(float a, float b) => a + (b - a) * Rnd();

        private void Update()
        {
            // With no zoo, an existing troop is destroyed and nothing else runs.
            if (!SwingZooLand.Built || SwingZooLand.Root == null) { if (_made) Clear(); return; }
            // A different zoo root means a new layout, so the gyms are dropped as well and rebuilt
            // from the new zoo in Make.
            if (_builtFor != SwingZooLand.Root) { Clear(); _builtFor = SwingZooLand.Root; _island = null; _house = null; }

            Camera cam = Camera.main;
            Vector3 eye = cam != null ? cam.transform.position : Vector3.zero;
            Vector3 pen = SwingZooPlan.W(SwingZooPlan.Lake.x, 0f, SwingZooPlan.Lake.y);
            // Distance in plan from the camera to the lake centre, which is treated as the pen's
            // position for every range test in Update.
            float far = new Vector2(eye.x - pen.x, eye.z - pen.z).magnitude;
            // Building is tried at most every half second and only within MakeWithin. Make can
            // return without building, when a gym is missing or a habitat is on screen, so this
            // throttles the retries.
            if (!_made) { if (far > MakeWithin || Time.unscaledTime < _checkAt) return;
                _checkAt = Time.unscaledTime + 0.5f; Make(far); return; }
            // After a body has gone, the whole troop is rebuilt, but only from more than 260 m
            // away and only when the pen's bounds are not on screen, checked once a second.
            if (_wantWhole && far > 260f && Time.unscaledTime >= _checkAt)
            {
                _checkAt = Time.unscaledTime + 1f;
                if (!SwingJobUnseen.Seen(new Bounds(pen + Vector3.up * 4f, new Vector3(30f, 10f, 30f)), null))
                { Clear(); _builtFor = SwingZooLand.Root; Make(far); return; }
            }
            // Beyond 800 m nothing thinks, steps or draws, so the bodies keep their last pose.
            if (far > 800f) return;
            if (_motor == null) _motor = FindFirstObjectByType<SwingPlayerMotor>();
            // dt is capped at 0.1 s so a long frame cannot throw bodies or timers far forward in
            // one step.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            _frame++;
            Senses(dt, eye);
            for (int i = 0; i < _troop.Count; i++)
            {
                Mind m = _troop[i];
                if (m.p == null || m.p.root == null) continue;
                // A gone body is skipped and asks for a rebuild; it is not removed from the list
                // here.
                if (m.p.Gone) { _wantWhole = true; continue; }
                float seen = SwingCritterView.Seen(m.p.Pos);
                // Bodies that are Out, or any body while Directed is set, still step and draw but
                // take no decisions.
                if (!m.p.Out && !Directed) Think(m, dt);
                m.p.Draw(seen < DrawWithin);
                // Within 160 m a body steps every frame and also takes any time owed; its second
                // argument is true beyond 55 m. Between 160 and 400 m time builds up in owed and
                // is spent every third frame, so at 300 m and 60 fps each Step gets about 0.05 s.
                // Beyond that the debt is dropped.
                if (seen < FullWithin) { m.p.Step(dt + m.owed, seen > 55f); m.owed = 0f; }
                else if (seen < ThirdWithin)
                { m.owed += dt; if ((_frame + i) % 3 == 0) { m.p.Step(m.owed, true); m.owed = 0f; } }
                else m.owed = 0f;
            }
            // Chatter has its own 120 m range and timer.
            if (!Directed) Chatter(dt, far);
        }

        /// <summary>
        /// Creates eight island macaques and three house gibbons, links the mother and her infant,
        /// and marks the troop as made.
        /// </summary>
        private void Make(float far)
        {
            if (_island == null) _island = SwingMonkeyGym.Island();
            if (_house == null) _house = SwingMonkeyGym.House();
            // Either gym can fail to build; the method then returns and Update tries again on its
            // half-second schedule.
            if (_island == null || _house == null) return;
            // Up close, building waits while either habitat's bounds are on screen, so the animals
            // never appear in view.
            if (far < 250f)
            {
                if (SwingJobUnseen.Seen(new Bounds(_island.centre + Vector3.up * 3f, new Vector3(26f, 8f, 26f)), null) ||
                    SwingJobUnseen.Seen(new Bounds(_house.centre + Vector3.up * 3f, new Vector3(30f, 8f, 16f)), null))
                    return;
            }
            // Parenting under the zoo root means the bodies go away with the zoo as well.
            _root = new GameObject("Swing City Zoo's monkeys").transform; _root.SetParent(SwingZooLand.Root, true);
            _houseFrame = new GameObject("the monkey house (its ragdolls' frame)").transform; _houseFrame.SetParent(_root, false);
            _houseFrame.position = _house.centre;
            float t0 = Time.realtimeSinceStartup;

            // === ISLAND TROOP ===
            var isl = _island.spots;
            // The spot index (k*7+3) mod count spreads the macaques over the island; with 30
            // spots, k=2 gives spot 17. If that spot is not on the ground, a spot counted back
            // from the end is used instead, spot 27 in this example. Each body gets its own seed,
            // 961 + k*977.
            System.Func<string, float, float, bool, bool, bool, int, Mind> Mac = (role, size, head, male, young, infant, k) =>
            {
                var spot = isl[(k * 7 + 3) % isl.Count];
                Vector3 at = spot.at;
                if (_island.surfs[spot.surf].kind != SwingMonkeyGym.Kind.Ground) at = _island.spots[isl.Count - 1 - k % 6].at;
                var p = SwingPrimate.Make(_root, SwingPrimateBody.Kind.Macaque, 0, size, head, 961 + k * 977,
                    "a macaque (" + role + ")", _island, at, Rnd(0f, 360f));
                p.male = male; p.young = young; p.infant = infant;
                var m = new Mind { p = p, role = role, next = Rnd(0.2f, 3f) };
                Hook(m); _troop.Add(m); return m;
            };
            // === HOUSE TROOP (ragdolls under a static frame) ===
            System.Func<string, int, float, float, bool, bool, int, Mind> Gib = (role, coat, size, head, male, young, k) =>
            {
                // Gibbons take spots counted back from the end. When that spot is not on the
                // ground they stand in a row on the floor instead, 3 m apart: k=0,1,2 gives
                // offsets of -3, 0 and +3 m from the floor centre, 3 m in from its near edge.
                var spot = _house.spots[(_house.spots.Count - 1 - k) % _house.spots.Count];
                Vector3 at = spot.at;
                if (_house.surfs[spot.surf].kind != SwingMonkeyGym.Kind.Ground)
                    at = new Vector3(_house.floor.center.x + (k - 1) * 3f, _house.floorY, _house.floor.yMin + 3f);
                var p = SwingPrimate.Make(_root, SwingPrimateBody.Kind.Gibbon, coat, size, head, 2331 + k * 1291,
                    "a gibbon (" + role + ")", _house, at, Rnd(0f, 360f));
                // The house ragdolls are framed against the fixed house frame set up above.
                p.SetRagFrame(_houseFrame);
                p.male = male; p.young = young;
                var m = new Mind { p = p, house = true, role = role, next = Rnd(0.2f, 2f) };
                Hook(m); _troop.Add(m); return m;
            };

            // Island: a big male, females, two juveniles; a mother carries her infant.
            Mac("the big male", 1.12f, 1f, true, false, false, 0);
            // Index 1 is kept so that the infant made below can be linked to her.
            var mother = Mac("a mother", 1f, 1f, false, false, false, 1);
            Mac("a female", 0.97f, 1f, false, false, false, 2);
            Mac("a female", 1.03f, 1f, false, false, false, 3);
            Mac("a female", 0.95f, 1f, false, false, false, 4);
            Mac("a juvenile", 0.62f, 1.2f, false, true, false, 5);
            Mac("a juvenile", 0.57f, 1.22f, true, true, false, 6);
            var baby = Mac("her infant", 0.4f, 1.42f, false, true, true, 7);
            baby.mom = mother; mother.baby = baby;
            // The infant starts on her mother's back in Ride, so Infant takes charge of her from
            // the first Think.
            baby.p.RideOn(mother.p); baby.doing = Do.Ride;
            // House: a male, a female and their young one.
            Gib("the male", 1, 1f, 1f, true, false, 0);
            Gib("the female", 0, 0.97f, 1f, false, false, 1);
            Gib("their young one", 0, 0.68f, 1.15f, false, true, 2);

            SwingReplay.Keep(_root);
            _made = true; _wantWhole = false;
            // If Release already ran before the troop existed, the new bodies are registered as
            // loose too.
            if (Loose) Marked();
            // The first chatter comes 2–6 s after building and the first house song 40–160 s
            // after.
            _chatterAt = Time.time + Rnd(2f, 6f);
            _songAt = Time.time + Rnd(40f, 160f);
            Debug.Log($"[SWING] monkeys · {_troop.Count} made ({_island.surfs.Count} island places, " +
                $"{_island.poles.Count} poles, {_island.edges.Count} ways; the house {_house.surfs.Count} places) " +
                $"in {(Time.realtimeSinceStartup - t0) * 1000f:0} ms");
        }

        /// <summary>
        /// Connects body events to the troop. A hurt or death frightens the animal's own habitat at
        /// full strength from where it happened; a body going away asks for a rebuild.
        /// </summary>
        private void Hook(Mind m)
        {
            m.p.onHurt = p => TroopFright(p.Pos, 1f, p);
            m.p.onDied = p => { SwingLooseAnimals.Caught(p.root); TroopFright(p.Pos, 1f, p); };
            m.p.onGone = _ => _wantWhole = true;
        }

        /// <summary>
        /// Frees every body and destroys the root. The gyms are kept, so Make reuses them unless
        /// Update dropped them for a new zoo.
        /// </summary>
        private void Clear()
        {
            foreach (Mind m in _troop) m.p?.Free();
            _troop.Clear();
            if (_root != null) Destroy(_root.gameObject);
            _root = null; _made = false;
        }

        // === Senses ===

        private Vector3 Him => _motor != null ? _motor.transform.position : new Vector3(1e6f, 0, 1e6f);

        /// <summary>
        /// Negative while no gunfire alert is active, so the next alert is always taken as new.
        /// </summary>
        private float _alertSeenT = -1f;
        private void Senses(float dt, Vector3 eye)
        {
            // Night level is read once per frame here; Night and the day-only choices use this
            // cached value.
            _nightK = SwingTimeOfDay.LampNight;
            // Gunfire heard anywhere: the troop nearest the shot is frightened, more so the
            // closer it is.
            if (SwingBystanders.Alerted(out Vector3 alert))
            {
                // Divided by the same 6.76 factor that is applied to bystander positions elsewhere
                // in this class.
                Vector3 aPos = alert / 6.76f;
                // An alert only counts as new if it moved more than 2 m in plan (squared distance
                // 4) or follows a pause in alerts, so a report repeated every frame frightens the
                // troop only once.
                if (Flat(aPos - _alertSeen).sqrMagnitude > 4f || _alertSeenT < 0f)
                {
                    _alertSeen = aPos; _alertSeenT = 0f;
                    foreach (var gym in new[] { _island, _house })
                    {
                        if (gym == null) continue;
                        float g = Flat(aPos - gym.centre).magnitude;
                        // Strength is 1.25 − distance/110, clamped to 0..1: 1 at up to 27.5 m,
                        // 0.75 at 55 m, 0.25 at 110 m. Because Frighten ignores anything below
                        // 0.15, the effective reach is about 121 m. Each habitat is frightened
                        // separately.
                        if (g < 130f) TroopFright(aPos, Mathf.Clamp01(1.25f - g / 110f), null, gym.house);
                    }
                }
            }
            else _alertSeenT = -1f;
            // The player on the island frightens the island monkeys within a few metres.
            Vector3 him = Him;
            // The player counts as on the island when within its radius plus 2.5 m in plan and
            // within 12 m of a height 1.5 m above its centre. Each island animal within 9 m then
            // gets a 0.75 fright, every frame he stays.
            if (_island != null && Flat(him - _island.centre).magnitude < _island.radius + 2.5f &&
                Mathf.Abs(him.y - _island.centre.y - 1.5f) < 12f)
            {
                foreach (Mind m in _troop)
                    if (!m.house && !m.p.Out && Vector3.Distance(m.p.Pos, him) < 9f)
                        Frighten(m, him, 0.75f);
            }
        }

        /// <summary>
        /// houseOnly limits the fright to one habitat. With a hurt body given, only animals in that
        /// body's habitat react, decided by whether its gym is the house gym.
        /// </summary>
        private void TroopFright(Vector3 at, float k, SwingPrimate hurt, bool? houseOnly = null)
        {
            foreach (Mind m in _troop)
            {
                if (m.p == null || m.p.Out) continue;
                if (houseOnly.HasValue && m.house != houseOnly.Value) continue;
                if (hurt != null && m.house != (hurt.gym == _house)) continue;
                Frighten(m, at, k);
            }
        }

        /// <summary>Take the fright; the reaction (flight and calls) follows after the
        /// animal's own reaction delay.</summary>
        private void Frighten(Mind m, Vector3 from, float k)
        {
            // Frights below 0.15 have no effect at all, not even on the body's fear.
            if (k < 0.15f) return;
            // The body's fear rises at once; only the behavioural reaction is delayed.
            m.p.Fright(k);
            // While a reaction is pending, or within 0.5 s after it fired, a fright no stronger
            // than the current one leaves the schedule as it is. This keeps repeated small frights
            // from pushing the reaction back forever.
            if (m.frightAt > Time.time - 0.5f && k <= m.frightK) return;
            // The reaction waits for the body's own React delay; Think calls OnFright when that
            // time arrives.
            m.frightAt = Time.time + m.p.React; m.frightK = Mathf.Max(m.frightK, k);
            // Clearing frightSaid lets Think run OnFright once more for this new fright.
            m.frightFrom = from; m.frightSaid = false;
            m.calls = k > 0.6f ? 3 : 1;
        }

        // === Visitors ===

        private float _visitorsAt;
        /// <summary>
        /// Positions of bystanders near the island, rebuilt at most once a second and shared by
        /// every watching monkey.
        /// </summary>
        private readonly List<Vector3> _visitors = new List<Vector3>(16);

        /// <summary>The nearest bystander (within 45 m) to look at, from those near the island,
        /// refreshed once a second.</summary>
        private bool Visitor(Vector3 from, out Vector3 at)
        {
            if (Time.time > _visitorsAt)
            {
                // Refreshing once a second keeps the scan of all bystanders out of each watching
                // monkey's every frame.
                _visitorsAt = Time.time + 1f;
                _visitors.Clear();
                var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
                if (civs != null && _island != null)
                    for (int i = 0; i < civs.Count; i++)
                    {
                        SwingBystanders.Civ c = civs[i];
                        if (c == null || c.root == null || c.isDead) continue;
                        Vector3 p = c.pos / 6.76f;
                        // Only bystanders within 60 m of the island centre are kept.
                        if (Flat(p - _island.centre).sqrMagnitude < 60f * 60f) _visitors.Add(p);
                    }
            }
            at = default;
            // From the cached list, the nearest visitor within 45 m of the asking monkey is
            // chosen; farther ones give false.
            float best = 45f * 45f; bool found = false;
            foreach (Vector3 v in _visitors)
            {
                float d = Flat(v - from).sqrMagnitude;
                if (d < best) { best = d; at = v; found = true; }
            }
            return found;
        }

        /// <summary>The player or a bystander within 4 m of a pane of the house's glass (from
        /// outside the house floor), and the sill spot nearest to them.</summary>
        private bool AtTheGlass(out Vector3 who, out int spot)
        {
            who = default; spot = -1;
            if (_house == null) return false;
            // Distance to each pane's segment, taken in plan.
            Vector3 found; float best = 4f;
            // Measures each pane as a segment in plan, from the point to its closest point. For a
            // pane from (0,0) to (4,0) and a person at (2,3), u is 0.5, the closest point is
            // (2,0), and d is 3, which is inside the 4 m limit.
            void Try(Vector3 p)
            {
                for (int i = 0; i < _house.glass.Count; i++)
                {
                    Vector4 g = _house.glass[i];            // (x, z) .. (x, z)
                    Vector2 a = new Vector2(g.x, g.y), b = new Vector2(g.z, g.w);
                    Vector2 q = new Vector2(p.x, p.z);
                    Vector2 ab = b - a;
                    float u = Mathf.Clamp01(Vector2.Dot(q - a, ab) / ab.sqrMagnitude);
                    float d = Vector2.Distance(q, a + ab * u);
                    // People standing on the house floor, inside the enclosure, are ignored.
                    if (d < best && !_house.floor.Contains(q)) { best = d; found = p; }
                }
            }
            found = default;
            // The player is tested first, then living bystanders within 40 m of the house centre;
            // the nearest of them to any pane wins.
            Try(Him);
            var civs = SwingBystanders.Instance != null ? SwingBystanders.Instance.Civs : null;
            if (civs != null)
                for (int i = 0; i < civs.Count; i++)
                {
                    SwingBystanders.Civ c = civs[i];
                    if (c == null || c.root == null || c.isDead) continue;
                    Vector3 p = c.pos / 6.76f;
                    if (Flat(p - _house.centre).sqrMagnitude > 40f * 40f) continue;
                    Try(p);
                }
            if (best >= 4f) return false;
            who = found;
            float bd = float.MaxValue;
            // The gibbon's target is the sill spot nearest that person; with no sill spots the
            // method returns false.
            for (int i = 0; i < _house.spots.Count; i++)
            {
                var s = _house.spots[i]; if (!s.sill) continue;
                float d = Flat(s.at - who).sqrMagnitude;
                if (d < bd) { bd = d; spot = i; }
            }
            return spot >= 0;
        }

        /// <summary>
        /// Night begins when the lamp-night level passes 0.55; sunning and song need it below 0.3.
        /// </summary>
        private bool Night => _nightK > 0.55f;
        private float _nightK;

        // === THE MIND ===

        private void Think(Mind m, float dt)
        {
            SwingPrimate p = m.p; SwingMonkeyGym g = p.gym;
            // The delayed reaction runs once, on the first Think at or after frightAt.
            if (m.frightAt > 0f && Time.time >= m.frightAt && !m.frightSaid) { m.frightSaid = true; OnFright(m); }
            // Alarm calls must be 0.22 s apart across the whole troop and 0.5–1.4 s apart per
            // animal. A call that Call refuses is not counted and is tried again.
            if (m.calls > 0 && Time.time >= m.frightAt && Time.time - _screechAt > 0.22f && Time.time >= m.callAt)
            {
                // An adult male within 12 m of the player gives threat calls instead of alarms;
                // house animals always hoot.
                bool threat = p.male && !p.young && Vector3.Distance(p.Pos, Him) < 12f;
                if (p.Call(m.house ? "monkey_gibbon_hoot" : threat ? "monkey_threat" : "monkey_alarm",
                        0.95f, 0.9f, 22f))
                    { _screechAt = Time.time; m.calls--; m.callAt = Time.time + Rnd(0.5f, 1.4f); }
            }
            if (p.fear > 0.25f) m.calmFor = 0f; else m.calmFor += dt;

            Vector3 him = Him;
            float far = Vector3.Distance(p.Pos, him);
            // Now and then a glance at the player, likelier the nearer he is.
            if (Time.time > m.lookNext)
            {
                m.lookNext = Time.time + Rnd(3f, 11f);
                m.lookUntil = far < 26f && Rnd() < (far < 10f ? 0.9f : 0.45f)
                    ? Time.time + Rnd(1.5f, 4.5f) : 0f;
            }
            // Within 8 m the animal looks at the player all the time, except while grooming,
            // sleeping or at the glass.
            if ((far < 8f || Time.time < m.lookUntil) &&
                m.doing != Do.Groom && m.doing != Do.Sleep && m.doing != Do.Glass)
                p.LookAt(him + Vector3.up * 1.55f);
            // A watching island monkey looks at the nearest visitor.
            else if (m.doing == Do.Watch && !m.house && Visitor(p.Pos, out Vector3 face))
                p.LookAt(face + Vector3.up * 1.5f);
            else if (m.doing != Do.Glass && m.doing != Do.Groom) p.LookAt(null);

            // Sleep only lasts while it is night; at daybreak the animal stands and is free to
            // choose again within 0.5–8 s.
            if (m.doing == Do.Sleep && !Night)
            {
                m.doing = Do.Idle; m.until = 0; m.next = Time.time + Rnd(0.5f, 8f);
                p.Stand();
            }
            // An animal with a mother follows Infant alone and takes no part in the rest of this
            // method.
            if (m.mom != null) { Infant(m, dt); return; }
            // A juvenile riding after a fright stops riding if the ride was ended elsewhere.
            // Otherwise it climbs off after 5 s of calm once its mount has stopped moving.
            if (m.doing == Do.Ride) { if (p.act != SwingPrimate.Act.Ride)
                { m.doing = Do.Idle; m.next = Time.time + 1f; } else if (m.calmFor > 5f && p.mother != null && !p.mother.Moving) { p.GetOff(); m.doing = Do.Idle; m.next = Time.time + Rnd(1f, 3f); } return; }
            if (m.doing == Do.Flee || m.doing == Do.Threat)
            {
                // Flight and threat end only after 6 s of calm, however long until said.
                if (m.calmFor > 6f) { m.doing = Do.Idle; m.next = Time.time + Rnd(0.5f, 2f); return; }
                if (m.doing == Do.Threat) Threat(m);
                return;
            }
            switch (m.doing)
            {
                case Do.Groom: case Do.Groomed: Grooming(m); return;
                case Do.Play: case Do.Chase: Chasing(m); return;
                case Do.Brachiate:
                    // A swinging gibbon chooses again once it has stopped after its time is up.
                    // While it is still hanging, it makes the next swing.
                    if (!p.Moving && Time.time > m.until) { Pick(m); return; }
                    if (!p.Moving && p.Hanging) BrachiateOn(m); return;
                case Do.Glass: Glass(m); return;
                case Do.Song: if (Time.time > m.until) { m.doing = Do.Idle; m.next = Time.time + 1f; } return;
            }
            // Idle/Wander/Eat/Watch/Sun/Climb/Sleep
            if (m.spot >= 0 && !m.settled && p.Arrived && !p.Sitting && !p.Lying && !p.Hanging) Settle(m);
            // Asleep away from any spot: sit down where she arrived.
            if (m.doing == Do.Sleep && m.spot < 0 && p.Arrived && !p.Sitting && !p.Hanging)
                p.Sit(SwingPrimate.Busy.Sleep, p.Yaw);
            // Eating sounds play only within 18 m of the camera, every 2.5–5.5 s.
            if (m.doing == Do.Eat && p.Sitting && Time.time > m.eatAt &&
                Vector3.Distance(p.Pos, SwingCritterViewEye()) < 18f)
            { p.Foley("monkey_eat", 0.45f, 3.5f); m.eatAt = Time.time + Rnd(2.5f, 5.5f); }
            // At a chance of dt×0.05 per frame, a sitting watcher scratches about once every 20 s.
            if (p.Sitting && m.doing == Do.Watch && Rnd() < dt * 0.05f) Scratch(m);
            if (Time.time > m.until && Time.time > m.next) Pick(m);
        }

        /// <summary>
        /// Camera position, or the world origin when there is no main camera.
        /// </summary>
        private static Vector3 SwingCritterViewEye()
        {
            Camera c = Camera.main; return c != null ? c.transform.position : Vector3.zero;
        }

        /// <summary>
        /// Carries out the delayed reaction: a threat, a ride, or flight to a good spot.
        /// </summary>
        private void OnFright(Mind m)
        {
            SwingPrimate p = m.p; SwingMonkeyGym g = p.gym;
            // Infants are handled by their own rule (Infant).
            if (m.mom != null) return;
            // An adult island male near the player stands and threatens instead of bolting.
            if (!m.house && p.male && !p.young && Vector3.Distance(p.Pos, Him) < 10f && m.frightK < 0.9f)
            { m.doing = Do.Threat; m.until = Time.time + Rnd(4f, 7f); return; }
            // A fright breaks any grooming or chase pair, and the partner is set idle too.
            if (m.with != null) EndPair(m);
            // the young climb onto a nearby female's back first, if nobody rides her already
            if (p.young)
            {
                // A young animal looks for an adult female within 1.4 m who carries nobody. She is
                // skipped if her infant is riding her or if any body names her as its mother.
                Mind moth = null; float bestD = 1.4f;
                foreach (Mind o in _troop)
                {
                    if (o.house || o.p.young || o.p.male || o.p.Out) continue;
                    if (o.baby != null && o.baby.p.act == SwingPrimate.Act.Ride) continue;
                    if (_troop.Exists(x => x.p.mother == o.p)) continue;
                    float d = Vector3.Distance(o.p.Pos, p.Pos);
                    if (d < bestD) { bestD = d; moth = o; }
                }
                // It mounts only if its body is in no act already, and it rides for up to 8 s
                // before the Ride rule applies.
                if (moth != null && p.act == default(SwingPrimate.Act))
                { p.RideOn(moth.p); m.doing = Do.Ride; m.until = Time.time + 8f; return; }
            }
            // Flight lasts at least until calm; until is set to 10 s.
            m.doing = Do.Flee; m.until = Time.time + 10f;
            // an infant close by clings on
            if (m.baby != null && m.baby.p.act != SwingPrimate.Act.Ride &&
                Vector3.Distance(m.baby.p.Pos, p.Pos) < 1.2f) m.baby.p.RideOn(p);
            // away: a high spot far from the fright and not too far from here
            int best = -1; float bs = float.MinValue;
            // Each spot scores +10 if high or on a bar, +0.3 per metre from the fright, −0.25 per
            // metre from the animal, and 0–2 at random. A high spot 20 m from the fright and 8 m
            // away scores 14 plus the random part; a low spot 30 m from the fright and 4 m away
            // scores 8 plus it.
            for (int i = 0; i < g.spots.Count; i++)
            {
                var s = g.spots[i];
                float score = (s.high || g.surfs[s.surf].kind == SwingMonkeyGym.Kind.Bar ? 10f : 0f)
                    + Flat(s.at - m.frightFrom).magnitude * 0.3f - Flat(s.at - p.Pos).magnitude * 0.25f + Rnd() * 2f;
                if (score > bs) { bs = score; best = i; }
            }
            // In the monkey house: up onto the nearest bar.
            if (m.house)
            {
                // In the house, flight goes to the nearest bar, to a point 20–80% along it. The
                // scored spot is not used and the spot claim is left as it was.
                int b = NearestBar(g, p.Pos);
                if (b >= 0) { var s = g.surfs[b]; p.GoTo(b, Vector3.Lerp(s.a, s.b, Rnd(0.2f, 0.8f)), 2.2f, false, float.NaN);
                    return; }
            }
            if (best < 0) return;
            var sp = g.spots[best];
            m.spot = best; m.settled = false;
            p.GoTo(sp.surf, sp.at, 2.6f, true, sp.yaw);
        }

        /// <summary>
        /// Keeps a male standing, facing and looking at the player, calling every 1.2–2.4 s with an
        /// open mouth, until the threat's time is over.
        /// </summary>
        private void Threat(Mind m)
        {
            SwingPrimate p = m.p;
            if (p.Moving) return;
            p.Stand();
            Vector3 d = Him - p.Pos;
            // Atan2(x, z) gives the yaw measured from +z toward +x, the same convention used for
            // facing elsewhere in this class.
            p.FaceYaw(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            p.LookAt(Him + Vector3.up * 1.5f);
            if (Time.time >= m.callAt && p.Call("monkey_threat", 0.9f, 1.2f, 18f))
            { m.callAt = Time.time + Rnd(1.2f, 2.4f); p.Mouth(1f); }
            if (Time.time > m.until) { m.doing = Do.Idle; m.next = Time.time + 1f; }
        }

        /// <summary>
        /// Chooses the next activity once the body has stopped; any pair is broken first, and next
        /// is pushed 0.5–1.5 s ahead.
        /// </summary>
        private void Pick(Mind m)
        {
            SwingPrimate p = m.p; SwingMonkeyGym g = p.gym;
            if (p.Moving) return;
            if (m.with != null) EndPair(m);
            m.next = Time.time + Rnd(0.5f, 1.5f);
            if (Night) { Sleep(m); return; }
            if (m.house) { PickGibbon(m); return; }
            // === ISLAND PICKS ===
            float r = Rnd();
            if (p.young)
            {
                // 45% of the time a young animal starts a chase with another young non-infant
                // within 9 m who is not already playing. It takes the chaser role and the other
                // starts running. If nobody suits, the same roll falls through to watching high.
                if (r < 0.45f && PairUp(m, o => o.p.young && o.mom == null && o.doing != Do.Chase && o.doing != Do.Play, out var other))
                {
                    m.doing = Do.Chase; m.with = other.p;
                    other.doing = Do.Play; other.with = p;
                    m.until = other.until = Time.time + Rnd(7f, 14f);
                    RunFrom(other, p.Pos); return;
                }
                // Between 0.45 and 0.75 it watches from a high spot with leaps allowed; above that
                // it wanders on the ground.
                if (r < 0.75f) { GoSpot(m, Do.Watch, true, 1.8f, true); return; }
                GoSpot(m, Do.Wander, false, 1.4f, true);
                return;
            }
            // For adults one roll sets the choice. Below 0.28 a female grooms a free adult female
            // nearby if one exists; then come eating below 0.5, a high watch below 0.68, and
            // sunning on a roof below 0.8 when nightK is under 0.3. Below 0.9 a male takes a high
            // watch. Everything else watches from the shore, so a female rolling 0.85 goes to the
            // shore.
            if (r < 0.28f && !p.male && PairUp(m, o => !o.p.young && !o.p.male && o.mom == null &&
                    (o.doing == Do.Idle || o.doing == Do.Eat || o.doing == Do.Watch || o.doing == Do.Wander), out var gm))
            { StartGroom(m, gm); return; }
            if (r < 0.5f) { GoSpot(m, Do.Eat, false, 1f, false); return; }
            if (r < 0.68f) { GoSpot(m, Do.Watch, true, 1.1f, false); return; }
            if (r < 0.8f && _nightK < 0.3f) { GoSpot(m, Do.Sun, true, 1f, false, roof: true); return; }
            if (r < 0.9f && p.male) { GoSpot(m, Do.Watch, true, 1.2f, false); return; }
            GoSpot(m, Do.Watch, false, 1f, false, shore: true);
        }

        /// <summary>
        /// Chooses for a gibbon, in order: the glass, the group song, swinging on a bar, watching
        /// from the sill, wandering.
        /// </summary>
        private void PickGibbon(Mind m)
        {
            SwingPrimate p = m.p; SwingMonkeyGym g = p.gym;
            // Someone at the glass: one gibbon at a time goes to the sill to watch them.
            if (AtTheGlass(out var who, out int gs) &&
                !_troop.Exists(o => o != m && o.doing == Do.Glass) && Rnd() < 0.7f)
            {
                var s = g.spots[gs];
                m.doing = Do.Glass; m.spot = gs; m.settled = true;
                m.until = Time.time + Rnd(12f, 25f); m.slapAt = Time.time + Rnd(3f, 8f);
                p.GoTo(s.surf, s.at, 1.6f, true, s.yaw);
                return;
            }
            // The song: by day, every few minutes, all the house's adults sing together.
            if (!p.young && Time.time > _songAt && _nightK < 0.3f)
            {
                _songAt = Time.time + Rnd(180f, 420f);
                foreach (Mind o in _troop)
                {
                    if (!o.house || o.p.young || o.p.Out) continue;
                    o.doing = Do.Song; o.until = Time.time + 9f;
                    o.p.Call("monkey_gibbon_song", 1f, 0f, 30f);
                    if (o.p.Sitting) o.p.busy = SwingPrimate.Busy.Song;
                }
                return;
            }
            float r = Rnd();
            // 62% of the time a gibbon swings for 10–30 s, starting near one end of the nearest or
            // a random bar. With no bar found, the roll goes on to sill watching.
            if (r < 0.62f)
            {
                int b = Rnd() < 0.5f ? NearestBar(g, p.Pos) : RandomBar(g);
                if (b >= 0)
                { var s = g.surfs[b]; m.doing = Do.Brachiate; m.until = Time.time + Rnd(10f, 30f);
                    p.GoTo(b, Vector3.Lerp(s.a, s.b, Rnd() < 0.5f ? 0.12f : 0.88f), Rnd(1f, 1.8f), false, float.NaN); return; }
            }
            if (r < 0.8f) GoSpot(m, Do.Watch, false, 1f, true, sill: true);
            else GoSpot(m, Do.Wander, false, 1f, false);
        }

        // === Locomotion verbs ===

        private void BrachiateOn(Mind m)
        {
            SwingPrimate p = m.p; SwingMonkeyGym g = p.gym;
            int s = p.surf; var su = g.surfs[s];
            // A gibbon that is no longer on a bar drops out of swinging.
            if (su.kind != SwingMonkeyGym.Kind.Bar) { m.doing = Do.Idle; return; }
            // new ride along the same bar, or hop to another bar
            if (Rnd() < 0.4f)
            {
                int alt = RandomBar(g);
                if (alt >= 0 && alt != s)
                { var b2 = g.surfs[alt]; p.GoTo(alt, Vector3.Lerp(b2.a, b2.b, Rnd(0.15f, 0.85f)), Rnd(1.2f, 2f), false, float.NaN); return; }
            }
            // Fraction along the bar from a to b. At 3 m along a 10 m bar that is 0.3, so the next
            // target is 75–92% along, at 7.5–9.2 m.
            float param = Vector3.Dot(p.Pos - su.a, (su.b - su.a).normalized) / Vector3.Distance(su.a, su.b);
            p.GoTo(s, Vector3.Lerp(su.a, su.b, param < 0.5f ? Rnd(0.75f, 0.92f) : Rnd(0.08f, 0.25f)), Rnd(1f, 1.9f), false, float.NaN);
        }

        /// <summary>
        /// Index of the bar surface whose centre is nearest in plan, or −1 when the gym has no
        /// bars.
        /// </summary>
        private static int NearestBar(SwingMonkeyGym g, Vector3 p)
        {
            int best = -1; float bd = float.MaxValue;
            for (int i = 0; i < g.surfs.Count; i++)
            {
                var s = g.surfs[i]; if (s.kind != SwingMonkeyGym.Kind.Bar) continue;
                float d = Flat(s.c - p).sqrMagnitude; if (d < bd) { bd = d; best = i; }
            }
            return best;
        }
        /// <summary>
        /// A uniformly chosen bar surface index, or −1 when there are none.
        /// </summary>
        private int RandomBar(SwingMonkeyGym g)
        {
            var bars = new List<int>(3);
            for (int i = 0; i < g.surfs.Count; i++) if (g.surfs[i].kind == SwingMonkeyGym.Kind.Bar) bars.Add(i);
            return bars.Count > 0 ? bars[Mathf.Min(bars.Count - 1, (int)(Rnd() * bars.Count))] : -1;
        }

        /// <summary>Head to a wanted kind of spot not already claimed, preferring nearer ones
        /// (and, for the shore, floor edges near the lake).</summary>
        private void GoSpot(Mind m, Do what, bool high, float pace, bool leaps, bool roof = false,
            bool shore = false, bool sill = false)
        {
            // Scores each free spot and sends the animal to the best one, claiming it and giving
            // the activity 14–40 s.
            SwingMonkeyGym g = m.p.gym;
            int best = -1; float ban = float.MinValue;
            // Fixed point that the shore choice scores against and faces.
            Vector3 lakeP = SwingZooPlan.W(110f, 0f, -12f);
            for (int i = 0; i < g.spots.Count; i++)
            {
                var s = g.spots[i];
                if (Taken(i, m)) continue;
                // Spots must match the high flag, except when looking for the shore or a sill.
                if (high != s.high && !shore && !sill) continue;
                if (roof && !g.surfs[s.surf].name.Contains("roof")) continue;
                if (sill && !s.sill) continue;
                // The random part, 0–3, can outweigh up to 37.5 m of extra distance at 0.08 per
                // metre, so nearer spots are only favoured.
                float sdd = Rnd() * 3f - Flat(s.at - m.p.Pos).magnitude * 0.08f;
                // For the shore, ground edge spots gain 6 − 0.25 per metre to the lake point; any
                // other spot loses 100 and wins only if it is the sole candidate left.
                if (shore) sdd += (s.edge && g.surfs[s.surf].kind == SwingMonkeyGym.Kind.Ground)
                    ? 6f - Flat(s.at - lakeP).magnitude * 0.25f : -100f;
                if (sdd > ban) { ban = sdd; best = i; }
            }
            // With no spot left, the animal idles for 2 s before Pick can run again.
            if (best < 0) { m.doing = Do.Idle; m.until = Time.time + 2f; return; }
            var sp = g.spots[best];
            // ground wander: a jittered ground point
            Vector3 dest = sp.at;
            // Ground wandering aims up to 2 m off the spot, pulled back onto the floor.
            if (what == Do.Wander && g.surfs[sp.surf].kind == SwingMonkeyGym.Kind.Ground)
                dest = g.KeepOnFloor(dest + new Vector3(Rnd(-2f, 2f), 0f, Rnd(-2f, 2f)), 0.5f);
            float yaw = sp.yaw;
            // at the shore, face the water
            if (shore) yaw = Mathf.Atan2(lakeP.x - dest.x, lakeP.z - dest.z) * Mathf.Rad2Deg;
            m.doing = what; m.spot = best; m.until = Time.time + Rnd(14f, 40f); m.settled = false;
            m.p.GoTo(sp.surf, dest, pace, leaps, yaw);
        }

        /// <summary>
        /// True when another living animal in the same gym already claims this spot index.
        /// </summary>
        private bool Taken(int spot, Mind me)
        { foreach (Mind m in _troop) if (m != me && m.spot == spot && m.p != null && !m.p.Out &&
                m.p.gym == me.p.gym) return true; return false; }

        /// <summary>
        /// Takes the posture for the activity at the spot it has arrived at.
        /// </summary>
        private void Settle(Mind m)
        {
            SwingPrimate p = m.p; m.settled = true;
            // The spot index is clamped, so a stale index still names a valid spot.
            var sp = p.gym.spots[Mathf.Clamp(m.spot, 0, p.gym.spots.Count - 1)];
            switch (m.doing)
            {
                case Do.Eat: p.Sit(SwingPrimate.Busy.Eat, sp.yaw + Rnd(-40f, 40f)); m.eatAt = Time.time + Rnd(0.5f, 2f); break;
                case Do.Sun: p.Lie(SwingPrimate.Busy.Sun); break;
                case Do.Sleep: p.Sit(SwingPrimate.Busy.Sleep, sp.yaw); break;
                // A wanderer that arrives sits, busy eating half the time, and counts as eating
                // from then on.
                case Do.Wander: p.Sit(Rnd() < 0.5f ? SwingPrimate.Busy.Eat : SwingPrimate.Busy.None, p.Yaw); m.doing = Do.Eat; break;
                default: p.Sit(SwingPrimate.Busy.Watch, sp.yaw); break;
            }
            // Only sleeping, sunning, watching and eating keep their claim; any other state
            // releases the spot for others.
            m.spot = m.doing == Do.Sleep || m.doing == Do.Sun || m.doing == Do.Watch || m.doing == Do.Eat ? m.spot : -1;
        }

        /// <summary>
        /// A brief scratch: the activity is stretched to at least 2.2 s, and after 2 s the body
        /// returns to watching if nothing replaced the scratch.
        /// </summary>
        private void Scratch(Mind m)
        {
            SwingPrimate p = m.p;
            p.busy = SwingPrimate.Busy.Scratch; p.Foley("monkey_scratch", 0.4f, 3f);
            m.until = Mathf.Max(m.until, Time.time + 2.2f);
            StartCoroutineSafe(m, 2f, () => { if (p.busy == SwingPrimate.Busy.Scratch) p.busy = SwingPrimate.Busy.Watch; });
        }
        /// <summary>
        /// Despite its name this only queues the action with a due time; the mind argument is not
        /// used.
        /// </summary>
        private void StartCoroutineSafe(Mind m, float after, System.Action a)
        { _later.Add((Time.time + after, a)); }
        private readonly List<(float at, System.Action a)> _later = new List<(float, System.Action)>(8);
        /// <summary>
        /// Runs due actions. Walking backwards lets RemoveAt work mid-loop, and an action queued by
        /// another action waits at least until the next frame.
        /// </summary>
        private void LateUpdate()
        {
            for (int i = _later.Count - 1; i >= 0; i--)
                if (Time.time >= _later[i].at) { var a = _later[i].a; _later.RemoveAt(i); a?.Invoke(); }
        }

        // === Hands: grooming, chase, ride ===

        private bool PairUp(Mind m, System.Predicate<Mind> ok, out Mind other)
        {
            // The nearest other animal within 9 m in the same habitat that is unpaired, standing
            // still, not an infant, and accepted by the predicate.
            other = null; float best = 9f;
            foreach (Mind o in _troop)
            {
                if (o == m || o.p == null || o.p.Out || o.house != m.house || o.with != null) continue;
                if (o.p.Moving || o.mom != null) continue;
                if (!ok(o)) continue;
                float d = Vector3.Distance(o.p.Pos, m.p.Pos);
                if (d < best) { best = d; other = o; } }
            return other != null;
        }

        /// <summary>
        /// Sets both sides of a grooming pair, moves them together, and links their bodies as
        /// partners.
        /// </summary>
        private void StartGroom(Mind groomer, Mind groomee)
        {
            SwingMonkeyGym g = groomer.p.gym;
            // Where the groomee is; from a rope, a bar or a narrow deck the pair moves down to
            // the floor between them.
            Vector3 at = groomee.p.Pos; int s = groomee.p.surf;
            SwingMonkeyGym.Kind kind = g.surfs[s].kind;
            // If the groomee is on a bar, a rope or a deck whose hx is under 0.5, the pair meets
            // on the floor (surface 0) midway between them.
            if (kind == SwingMonkeyGym.Kind.Bar || kind == SwingMonkeyGym.Kind.Rope ||
                (kind == SwingMonkeyGym.Kind.Deck && g.surfs[s].hx < 0.5f))
            {
                at = g.KeepOnFloor((groomer.p.Pos + groomee.p.Pos) * 0.5f, 0.6f);
                s = 0;
            }
            float yaw = Rnd(0f, 360f);
            Vector3 face = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad), 0, Mathf.Cos(yaw * Mathf.Deg2Rad));
            groomee.doing = Do.Groomed; groomer.doing = Do.Groom;
            groomer.with = groomee.p; groomee.with = groomer.p;
            groomer.until = groomee.until = Time.time + Rnd(18f, 40f);
            groomer.spot = groomee.spot = -1;
            groomee.p.GoTo(s, at, 1f, false, yaw);
            // The groomer's own place is beside her at arm's length.
            Vector3 atG = at - face * (0.3f * groomer.p.size + 0.12f);
            if (s == 0) atG = g.KeepOnFloor(atG, 0.3f);
            else if (g.surfs[s].kind == SwingMonkeyGym.Kind.Deck) atG = g.KeepOnDeck(g.surfs[s], atG, 0.15f);
            groomer.p.GoTo(s, atG, 1f, false, yaw);
            groomer.p.partner = groomee.p; groomee.p.partner = groomer.p;
        }

        /// <summary>
        /// Both animals wait until both have stopped; then they sit, the groomer looks at the
        /// partner's body and lip-smacks every 3.5–8 s within 22 m of the camera.
        /// </summary>
        private void Grooming(Mind m)
        {
            SwingPrimate p = m.p; SwingPrimate o = m.with;
            if (o == null || o.Out) { EndPair(m); m.doing = Do.Idle; return; }
            if (p.Moving || o.Moving) return;
            if (m.doing == Do.Groomed)
            {
                if (!p.Sitting) p.Sit(SwingPrimate.Busy.Groomed, p.Yaw);
            }
            else
            {
                if (!p.Sitting) p.Sit(SwingPrimate.Busy.Groom, o.Yaw);
                p.LookAt((o.Pos + o.ChestPos) * 0.5f);
                if (Time.time > m.lipAt && Vector3.Distance(p.Pos, SwingCritterViewEye()) < 22f)
                { p.Call("monkey_lipsmack", 0.42f, 0f, 4f); m.lipAt = Time.time + Rnd(3.5f, 8f); }
            }
            // Both sides share one end time, and whichever thinks first ends it. Only a groomer
            // can trigger the swap, 60% of the time, and swapped stops it happening twice in one
            // session.
            if (Time.time > m.until)
            {
                Mind g = _troop.Find(x => x.p == o);
                // Often the roles swap once: the groomed one grooms in turn.
                if (g != null && m.doing == Do.Groom && Rnd() < 0.6f && !m.swapped)
                {
                    m.swapped = true; g.swapped = true;
                    EndPair(m);
                    // EndPair sets the partner idle, and StartGroom at once gives both new states
                    // with reversed roles.
                    StartGroom(g, m);
                    return;
                }
                EndPair(m);
                m.doing = Do.Idle; m.next = Time.time + Rnd(1f, 3f);
                // Both swap flags are cleared so the next session can swap again.
                if (g != null) { g.doing = Do.Idle; g.next = Time.time + Rnd(2f, 5f); g.swapped = false; }
                m.swapped = false;
            }
        }

        /// <summary>
        /// Clears this animal's link and partner. The other side is cleared only if it still points
        /// back here, and it is set idle only while it is grooming or playing.
        /// </summary>
        private void EndPair(Mind m)
        {
            SwingPrimate o = m.with; m.with = null;
            if (m.p != null) { m.p.partner = null;
                if (m.p.busy == SwingPrimate.Busy.Groom || m.p.busy == SwingPrimate.Busy.Groomed)
                    m.p.busy = SwingPrimate.Busy.None; }
            Mind g = o != null ? _troop.Find(x => x.p == o) : null;
            if (g != null && g.with == m.p)
            {
                g.with = null; g.p.partner = null;
                if (g.doing == Do.Groom || g.doing == Do.Groomed || g.doing == Do.Chase || g.doing == Do.Play)
                { g.doing = Do.Idle; g.next = Time.time + Rnd(1f, 3f); }
                if (g.p.busy == SwingPrimate.Busy.Groom || g.p.busy == SwingPrimate.Busy.Groomed)
                    g.p.busy = SwingPrimate.Busy.None;
            }
        }

        /// <summary>The chaser follows the playmate; on catching up the roles turn, until the
        /// game's time is up.</summary>
        private void Chasing(Mind m)
        {
            // The game ends when its shared time runs out or the playmate is gone.
            SwingPrimate p = m.p; SwingPrimate o = m.with;
            if (o == null || o.Out || Time.time > m.until) { EndPair(m); m.doing = Do.Idle;
                m.next = Time.time + Rnd(1f, 4f); return; }
            if (Time.time > m.playAt && Vector3.Distance(p.Pos, SwingCritterViewEye()) < 30f)
            { p.Call("monkey_play", 0.55f, 0f, 9f); m.playAt = Time.time + Rnd(1.4f, 3.2f); }
            if (m.doing == Do.Chase)
            {
                // The chaser re-aims when it stops and, while more than 1.5 m behind, every 20th
                // frame.
                if (!p.Moving || (Vector3.Distance(p.Pos, o.Pos) > 1.5f && Time.frameCount % 20 == 0))
                    p.GoTo(o.surf, o.Pos, 2.6f, true, float.NaN);
                // Catch distance is 0.45×size + 0.25; for a 0.62 juvenile that is about 0.53 m. On
                // a catch the roles turn and the former chaser runs.
                if (Vector3.Distance(p.Pos, o.Pos) < 0.45f * p.size + 0.25f)
                {
                    Mind pm = _troop.Find(x => x.p == o);
                    if (pm != null) { m.doing = Do.Play; pm.doing = Do.Chase; RunFrom(m, o.Pos); p.Mouth(0.6f); }
                }
            }
            else if (!p.Moving) RunFrom(m, o.Pos);
        }

        /// <summary>
        /// Picks an escape direction away from the pursuer, turned up to 60° at random.
        /// </summary>
        private void RunFrom(Mind m, Vector3 from)
        {
            SwingMonkeyGym g = m.p.gym;
            // When the two positions coincide in plan, a random direction is used so that
            // normalizing has a length to work with.
            Vector3 away = Flat(m.p.Pos - from); if (away.sqrMagnitude < 0.01f) away = new Vector3(Rnd(-1f, 1f), 0, Rnd(-1f, 1f));
            away = Quaternion.Euler(0f, Rnd(-60f, 60f), 0f) * away.normalized;
            // Sometimes from the floor up to the nearest high spot in the running direction.
            if (Rnd() < 0.25f && m.p.surf == 0)
            {
                int roof = -1; float best = float.MaxValue;
                for (int i = 0; i < g.spots.Count; i++)
                {
                    var s2 = g.spots[i]; if (!s2.high) continue;
                    float d2 = Flat(s2.at - (m.p.Pos + away * 3f)).sqrMagnitude;
                    if (d2 < best) { best = d2; roof = i; }
                }
                if (roof >= 0) { var spr = g.spots[roof]; m.p.GoTo(spr.surf, spr.at, 2.4f, true, float.NaN); return; }
            }
            // Off the ground, it drops to the floor 3 m ahead; on it, it runs 2.5–5 m.
            if (g.surfs[m.p.surf].kind != SwingMonkeyGym.Kind.Ground)
            { m.p.GoTo(0, g.KeepOnFloor(m.p.Pos + away * 3f, 1f), 2.4f, true, float.NaN); return; }
            m.p.GoTo(0, g.KeepOnFloor(m.p.Pos + away * Rnd(2.5f, 5f), 0.8f), 2.5f, true, float.NaN);
        }

        /// <summary>The infant stays by her mother: rides when the mother moves, is frightened
        /// or it is night, climbs off now and then when all is calm, and coos when apart.</summary>
        private void Infant(Mind m, float dt)
        {
            SwingPrimate p = m.p; SwingPrimate mom = m.mom.p;
            // Without a living mother the infant climbs down and coos every 2–5 s.
            if (mom == null || mom.Out)
            {
                if (p.act == SwingPrimate.Act.Ride) p.GetOff();
                if (Time.time > m.callAt) { p.Call("monkey_coo", 0.6f, 0f, 12f); m.callAt = Time.time + Rnd(2f, 5f); }
                return;
            }
            bool riding = p.act == SwingPrimate.Act.Ride;
            // The mother counts as busy while moving, fleeing, or in any act such as carrying a
            // rider.
            bool busy = mom.Moving || m.mom.doing == Do.Flee || mom.act != default(SwingPrimate.Act);
            if (riding)
            {
                // A riding infant climbs off at about 0.15 per second, only by day when the mother
                // is sitting, not busy, not being groomed and calm, and only after next has
                // passed.
                if (!busy && mom.Sitting && !Night && mom.fear < 0.2f && Time.time > m.next && Rnd() < dt * 0.15f &&
                    m.mom.doing != Do.Groomed)
                { p.GetOff(); m.doing = Do.Idle; m.next = Time.time + Rnd(6f, 15f); }
                return;
            }
            float d = Vector3.Distance(p.Pos, mom.Pos);
            // When the mother is busy, the infant is frightened, it is night, or its time apart is
            // up, the infant returns. Within 0.5 m of a free mother it rides for 10–25 s; farther
            // than 2 m it coos.
            if (busy || p.fear > 0.3f || Night || Time.time > m.next)
            {
                if (d < 0.5f && mom.act == default(SwingPrimate.Act))
                { p.RideOn(mom); m.doing = Do.Ride; m.next = Time.time + Rnd(10f, 25f); return; }
                // The path to the mother is renewed every 15 frames because she may be moving.
                if (!p.Moving || Time.frameCount % 15 == 0) p.GoTo(mom.surf, mom.Pos, 2.2f, false, float.NaN);
                if (d > 2f && Time.time > m.callAt) { p.Call("monkey_coo", 0.45f, 0f, 9f); m.callAt = Time.time + Rnd(1.5f, 3f); }
                return;
            }
            // Otherwise it sits within 1.6 m of her or strolls to a point 0.6 m from her.
            if (!p.Moving && p.Arrived && !p.Sitting && d < 1.6f) { p.Sit(SwingPrimate.Busy.Watch, mom.Yaw + Rnd(-90f, 90f)); return; }
            if (!p.Moving && d > 1.6f)
                p.GoTo(mom.surf, mom.Pos + Quaternion.Euler(0f, Rnd(0f, 360f), 0f) * Vector3.forward * 0.6f, 1.2f, false, float.NaN);
        }

        /// <summary>A gibbon at the sill watches the person at the glass and now and then slaps
        /// the pane.</summary>
        private void Glass(Mind m)
        {
            SwingPrimate p = m.p;
            // Glass watching ends on time or when fear passes 0.4.
            if (Time.time > m.until || p.fear > 0.4f)
            { m.doing = Do.Idle; m.next = Time.time + Rnd(2f, 6f); p.busy = SwingPrimate.Busy.None; return; }
            if (p.Moving) return;
            if (!p.Sitting) { p.Sit(SwingPrimate.Busy.Watch, p.gym.spots[m.spot].yaw); return; }
            bool there = AtTheGlass(out Vector3 who, out int _);
            if (there) p.LookAt(who + Vector3.up * 1.5f);
            if (there && Time.time > m.slapAt)
            {
                m.slapAt = Time.time + Rnd(4f, 11f);
                var s = p.gym.spots[m.spot];
                Vector3 face = new Vector3(Mathf.Sin(s.yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(s.yaw * Mathf.Deg2Rad));
                // The slap's hand target is 0.32 m ahead of the chest along the spot's facing and
                // 0.12 m up.
                p._slapAt = p.ChestPos + face * 0.32f + Vector3.up * 0.12f;
                p.busy = SwingPrimate.Busy.Slap;
                // The sound comes after 0.28 s and the pose returns to watching after 1.1 s. Both
                // first check that the body is still slapping, so an interrupted slap makes no
                // noise.
                StartCoroutineSafe(m, 0.28f, () =>
                {
                    if (p.busy == SwingPrimate.Busy.Slap)
                    { p.Foley("monkey_glass_slap", 0.8f, 7f); p.Foley("monkey_knock_metal", 0.2f, 4f); }
                });
                StartCoroutineSafe(m, 1.1f, () => { if (p.busy == SwingPrimate.Busy.Slap) p.busy = SwingPrimate.Busy.Watch; });
                if (Rnd() < 0.35f) p.Call("monkey_gibbon_hoot", 0.5f, 3f, 12f);
            }
        }

        /// <summary>
        /// Night: everybody sleeps. The gibbons bed down on the floor by a pole, side by side;
        /// the island troop takes high spots (roof spots preferred, pairs welcome, crowds not).
        /// </summary>
        private void Sleep(Mind m)
        {
            SwingPrimate p = m.p; SwingMonkeyGym g = p.gym;
            // An animal already asleep only settles once it has arrived, and is checked again
            // every 20–60 s.
            if (m.doing == Do.Sleep) { if (p.Arrived && !p.Sitting) Settle(m); m.next = Time.time + Rnd(20f, 60f); return; }
            m.doing = Do.Sleep; m.until = Time.time + 9999f;
            if (m.house)
            {
                // Gibbons sleep behind the second pole, or the first if there is only one. The
                // troop index mod 3 spreads them: indices 8, 9 and 10 give +0.45, −0.45 and 0 m
                // sideways.
                var pole = g.poles[Mathf.Min(1, g.poles.Count - 1)];
                var dest = g.KeepOnFloor(pole.foot + Vector3.back * 0.9f +
                    Vector3.right * (0.45f * (_troop.IndexOf(m) % 3 - 1)), 0.4f);
                m.spot = -1;
                p.GoTo(0, dest, 0.9f, false, 0f);
                return;
            }
            int best = -1; float bs = float.MinValue;
            for (int i = 0; i < g.spots.Count; i++)
            {
                // High spots not on ropes score +3 for a roof, +2 when exactly one other animal
                // claims them, −3 for two or more, and 0–1 at random.
                var s = g.spots[i]; if (!s.high || g.surfs[s.surf].kind == SwingMonkeyGym.Kind.Rope) continue;
                int count = 0; foreach (Mind o in _troop) if (o.spot == i && o != m) count++;
                float sc = (g.surfs[s.surf].name.Contains("roof") ? 3f : 0f) + (count == 1 ? 2f : count > 1 ? -3f : 0f) + Rnd();
                if (sc > bs) { bs = sc; best = i; }
            }
            if (best < 0) return;
            var sp = g.spots[best];
            // A second sleeper on the same spot lies 0.28 m to the side of the first.
            int k = 0; foreach (Mind o in _troop) if (o.spot == best && o != m) k++;   // two sleep side by side
            Vector3 off = Quaternion.Euler(0, sp.yaw + 90f, 0) * Vector3.forward * (0.28f * k);
            Vector3 dest2 = sp.at + off;
            var su = g.surfs[sp.surf];
            if (su.kind == SwingMonkeyGym.Kind.Deck) dest2 = g.KeepOnDeck(su, dest2, 0.18f);
            m.spot = best; m.settled = false;
            p.GoTo(sp.surf, dest2, 0.9f, false, sp.yaw);
        }

        /// <summary>The island troop's background chatter, softer and rarer at night.</summary>
        private void Chatter(float dt, float far)
        {
            // Within 120 m a voice sounds every 3.5–9 s by day and every 25–60 s at night.
            if (far > 120f || Time.time < _chatterAt) return;
            _chatterAt = Time.time + (Night ? Rnd(25f, 60f) : Rnd(3.5f, 9f));
            // By day infants, house animals and sleepers stay quiet; at night any island animal
            // may coo softly, asleep or not.
            List<Mind> voices = _troop.FindAll(m => m.p != null && !m.p.Out && !m.house && m.mom == null && m.doing != Do.Sleep);
            if (Night) voices = _troop.FindAll(m => m.p != null && !m.p.Out && !m.house);
            if (voices.Count == 0) return;
            voices[Mathf.Min(voices.Count - 1, (int)(Rnd() * voices.Count))].p.Call(
                Night || Rnd() < 0.35f ? "monkey_coo" : "monkey_chatter", Night ? 0.35f : 0.5f, 2f, 10f);
        }

        /// <summary>
        /// Marks the animals as released and registers any that already exist; a troop built later
        /// is registered at the end of Make.
        /// </summary>
        public static void Release()
        {
            Loose = true;
            if (_it != null) _it.Marked();
            Debug.Log("[SWING] monkeys · released (their loose behaviour isn't built yet: they stay in their habitats)");
        }

        /// <summary>
        /// Registers each living, present body with SwingLooseAnimals by kind, passing a callback
        /// for its current position.
        /// </summary>
        private void Marked()
        {
            foreach (Mind m in _troop)
            {
                SwingPrimate p = m.p;
                if (p == null || p.root == null || p.Dead || p.Gone) continue;
                SwingLooseAnimals.Loose(p.root, m.house ? SwingLooseAnimals.Kind.Gibbon : SwingLooseAnimals.Kind.Monkey,
                    () => p.Pos);
            }
        }

        /// <summary>
        /// Drops the height so distances and directions are measured in plan.
        /// </summary>
        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }
    }
}
