using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// Whose side swinging is on: a job's own side, the morality meter as it
    /// stood when it was latched, or what a story answer said while the meter
    /// sits in the band between. Also how his own side's men react when he
    /// steps on one of them, and their chatter in a fight.
    /// </summary>
    public static class SwingSides
    {
        public enum Side { None, Shark, Military }

        const float U = 6.76f;

        public const float WordBack = 40f;

        /// <summary>The base hold after a hit on one of his own.</summary>
        public const float KillHold = 40f;

        /// <summary>How many seconds one remembered kill takes to fade.</summary>
        public const float KillMemory = 120f;

        /// <summary>The hardest hold he took.</summary>
        public const float MostHold = 300f;
        public const float FightReach = 320f;
        public const float FightNearHim = 500f;
        public const float FreeRoamHold = 5f;
        public const float UnderFireFor = 10f;
        static Side _side;
        static float _readAt = -1f;
        static string _why = "";
        static int _latchFrame = -1;

        static bool _latched;
        static float _meter;
        static float _driftSince = -1f;

        // Kills on his own side that are still remembered. Each raises the
        // hold and decays away over KillMemory.
        static float _kills, _killsAt;

        /// <summary>
        /// Static state is reset on subsystem registration, so play sessions started with domain
        /// reload off do not carry over stale holds and latches.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _side = Side.None;
            _readAt = -1f;
            _why = "";
            _latched = false;
            _meter = 0f;
            _latchFrame = -1;
            _driftSince = -1f;
            _kills = 0f;
            _killsAt = 0f;
            _stepAt = 0f;
            _engaged = 0;
            _fightSince = -1f;
            _fightEnded = -99f;
            _clearAt = -1f;
            _hurtSeen = -100f;
            _downWas = false;
            _crewCameAt = -99f;
            _turnedSaidAt = -99f;
        }

        /// <summary>
        /// Fix the meter's side here and now, once per frame at most.
        /// </summary>
        public static void Latch(string what)
        {
            // One latch per frame: a second Latch call in the same frame would log twice and
            // reread a meter that cannot have changed.
            if (Time.frameCount == _latchFrame) return;
            _latchFrame = Time.frameCount;
            _latched = true;
            _meter = SwingMorality.Record;
            _side = Read(out _why);
            // The latch reads the side straight away and then holds it for half a second of
            // unscaled time, so the His getter does not read it again in the same burst of calls.
            _readAt = Time.unscaledTime + 0.5f;
            Debug.Log("[SWING] allegiance · " + what + ": meter " + Meter(_meter)
                + " → " + Name(_side) + " (" + _why + ")");
        }

        /// <summary>Drop the latch so the next reading sees the meter again.</summary>
        public static void Forget()
        {
            _latched = false;
            _readAt = -1f;
        }

        /// <summary>Read the side again on the next ask.</summary>
        public static void Again() { _readAt = -1f; }

        static string Meter(float r) { return (r * 100f).ToString("+0;-0;0"); }

        static string Name(Side s)
        {
            switch (s)
            {
                case Side.Military: return "the military's";
                case Side.Shark: return "the shark man's";
                default: return "nobody's";
            }
        }

        public static Side His
        {
            get
            {
                float now = Time.unscaledTime;
                if (now >= _readAt)
                {
                    // The side is read again at most every half second of unscaled time, so it
                    // keeps updating while the game is paused or slowed.
                    _readAt = now + 0.5f;
                    FreeRoam(now);
                    Side was = _side;
                    string why;
                    _side = Read(out why);
                    // Only a change is logged and only then is the reason kept, so a steady side
                    // does not flood the log.
                    if (_side != was)
                    {
                        _why = why;
                        Debug.Log("[SWING] sides · " + Say(_side) + " (" + why + ")");
                    }
                }
                return _side;
            }
        }

        /// <summary>Which end of the meter a value is on: +1 the military's end,
        /// -1 the Shark Man's, 0 in the nobody's band.</summary>
        public static int Band(float r)
        {
            float side = SwingMorality.Side;
            // A value exactly at the threshold counts as that end. If the threshold is 0, then 0
            // falls on the military's end, because it is tested first.
            if (r >= side) return 1;
            if (r <= -side) return -1;
            return 0;
        }

        public static bool InMission
        {
            get { return !InStreet; }
        }

        /// <summary>The open street: no job, mission or flight is running.</summary>
        public static bool InStreet
        {
            get
            {
                if (SwingSideJobs.Running || SwingJobs.Running || SwingArmy.Active
                    || SwingCourseMission.Running || SwingRangeMission.Running
                    || SwingOverwatch.Running) return false;
                if (!SwingSaveGame.InStory) return true;
                if (SwingSaveGame.Lent) return false;
                if (!SwingStoryGuide.CrimesBelong) return false;
                if (SwingStoreFire.Running || SwingSkydive.Running) return false;
                if (SwingRingRun.Now != null) return false;
                return true;
            }
        }

        /// <summary>In free roam, let the latched meter follow the record once it
        /// has held on another band for a while out of a fight.</summary>
        static void FreeRoam(float now)
        {
            if (!_latched || InMission || !SwingSaveGame.InStory)
            {
                _driftSince = -1f;
                return;
            }
            float record = SwingMorality.Record;
            // Movement inside the same band follows the record at once. Only a change of band has
            // to wait.
            if (Band(record) == Band(_meter))
            {
                _meter = record;
                _driftSince = -1f;
                return;
            }
            // A pending story scene for the new band keeps the old meter and restarts the drift
            // timer.
            if (SwingStoryAsk.SceneFor(Band(record)))
            {
                _driftSince = -1f;
                return;
            }
            if (_driftSince < 0f) _driftSince = now;
            // Wanted stars and shots at him count only when the wanted level is not floor-only.
            // Crook fire within UnderFireFor always counts.
            bool underFire = !SwingWanted.FloorOnly && (SwingWanted.Stars > 0 || Time.time - SwingBullets.ShotAtHimAt < UnderFireFor)
                || Time.time - SwingBullets.CrookShotAtHimAt < UnderFireFor;
            // The new band must have held FreeRoamHold seconds and he must not be under fire. A
            // fight does not reset the timer, so the meter catches up as soon as the fight ends.
            if (now - _driftSince < FreeRoamHold || underFire) return;
            Debug.Log("[SWING] allegiance · free roam: the meter " + Meter(record) + " held "
                + FreeRoamHold.ToString("0") + " s out of a fight (was " + Meter(_meter) + ")");
            _meter = record;
            _driftSince = -1f;
        }

        /// <summary>The side the latched meter alone points at, in a story.</summary>
        public static Side MeterSide
        {
            get
            {
                if (!SwingSaveGame.InStory) return Side.None;
                _ = His; // keeps the latched meter fresh.
                int band = Band(_meter);
                if (band < 0) return Side.Shark;
                if (band > 0) return Side.Military;
                return Side.None;
            }
        }

        /// <summary>Whether he rides the hero's way: the lair's order first, then
        /// his side, then the opening's path.</summary>
        public static bool HeroWay()
        {
            if (SwingStoryLair.Side != 0) return SwingStoryLair.Side == 1;
            Side s = His;
            if (s == Side.Military) return true;
            if (s == Side.Shark) return false;
            return SwingStoryOpening.Path != 2;
        }

        public static bool Shark { get { return His == Side.Shark; } }
        public static bool Military { get { return His == Side.Military; } }

        static string Say(Side s)
        {
            switch (s)
            {
                case Side.Military: return "he's the military's man: the police are on his side";
                case Side.Shark: return "he's the Shark Man's man: his men leave him be";
                default: return "he's nobody's man";
            }
        }

        static Side Read(out string why)
        {
            if (SwingJobs.Running && SwingJobs.Side != Side.None)
            {
                why = "the job he took (" + SwingJobs.Now + ")";
                return SwingJobs.Side;
            }
            // Out of a story the live meter decides.
            if (!SwingSaveGame.InStory)
            {
                float raw = SwingMorality.RecordNow;
                why = "the meter at " + Meter(raw) + ", out of a story";
                // Out of a story, zero counts as the military's.
                return raw >= 0f ? Side.Military : Side.Shark;
            }

            // The first story read with no latch fixes the meter from the record. It then stays
            // there until Forget, Latch or a free-roam drift changes it.
            if (!_latched)
            {
                _latched = true;
                _meter = SwingMorality.Record;
                Debug.Log("[SWING] allegiance · the game as it stands: meter " + Meter(_meter)
                    + " held till a mission starts");
            }
            float side = SwingMorality.Side;
            if (_meter >= side) { why = "the meter at " + Meter(_meter) + " when it began"; return Side.Military; }
            if (_meter <= -side) { why = "the meter at " + Meter(_meter) + " when it began"; return Side.Shark; }
            // Between the ends, a word a story mission said settles it; with no
            // word, his own side of zero.
            Side spoken = Words(out string how);
            if (spoken == Side.None)
            {
                // With no word, an exact zero goes to the military, the same as out of a story.
                spoken = _meter >= 0f ? Side.Military : Side.Shark;
                how += ", so the meter's side of zero";
            }
            why = "the meter " + Meter(_meter) + ", between: " + how;
            return spoken;
        }

        /// <summary>
        /// The side the story's answers named, each later answer over the
        /// earlier ones: the dam, the couch, the office and the lair.
        /// </summary>
        public static Side Words(out string why)
        {
            Side said = Side.None;
            why = "no word given";
            // The checks run in story order and each later answer overwrites the earlier one, so a
            // decline after a yes ends as nobody.
            if (PlayerPrefs.GetInt("swing.story.boss", 0) == 1)
            { said = Side.Shark; why = "TEAM UP at the dam"; }
            int couch = PlayerPrefs.GetInt("swing.story.couch", 0);
            if (couch == 1) { said = Side.Shark; why = "accepted on the couch"; }
            else if (couch == 2) { said = Side.None; why = "declined on the couch"; }
            int answer = SwingStoryWarehouse.Answer;
            if (PlayerPrefs.GetInt("swing.story.joined", 0) == 1 || answer == 1)
            { said = Side.Shark; why = "joined in the office"; }
            else if (answer == 2) { said = Side.None; why = "\"I'll take my chances.\" in the office"; }
            // Only the last decimal digit of the lair value picks the lair. A value of 3 means the
            // colonel and any other non-zero value means the Shark Man.
            int lair = PlayerPrefs.GetInt("swing.story.lair", 0) % 10;
            int lairAnswer = PlayerPrefs.GetInt("swing.story.lair.answer", 0);
            if (lair != 0 && lairAnswer != 0)
            {
                bool yes = lairAnswer == 1;
                if (lair == 3)
                {
                    said = yes ? Side.Military : Side.None;
                    why = yes ? "\"Yes, sir.\" to the colonel" : "\"Not for you.\" to the colonel";
                }
                else
                {
                    said = yes ? Side.Shark : Side.None;
                    why = yes ? "\"Yes, boss.\" to the Shark Man" : "\"Not for you.\" to the Shark Man";
                }
            }

            return said;
        }

        /// <summary>Whether an opponent is one of the Shark Man's own men.</summary>
        public static bool IsSharks(SwingOpponent o)
        {
            // Army men count as the Shark Man's only while SwingArmy.Police is off; while it is on
            // they belong to the military.
            return o != null && o.faction == "crook" && !o.hunts.HasValue && !o.crimeMan && !o.cityCrook && !(o.armyMan && SwingArmy.Police);
        }

        public static bool IsMilitarys(SwingOpponent o) { return o != null && o.armyMan && SwingArmy.Police; }

        /// <summary>Whether this opponent is on his side and holds off him: not
        /// disabled, not turned against him, not a forced army spawn.</summary>
        public static bool Spares(SwingOpponent o)
        {
            // Any man whose hold runs past now is turned, so he is never spared, whatever side he
            // is on.
            if (o == null || o.populationDisabled || Time.time < o.wordOffUntil) return false;
            if (o.armyMan && SwingArmy.Forced(o)) return false;
            switch (His)
            {
                case Side.Shark: return IsSharks(o);
                case Side.Military: return IsMilitarys(o);
                default: return false;
            }
        }

        /// <summary>Whether a van's crew are his own, read off its first live
        /// passenger.</summary>
        public static bool SparesCrew(SwingVan v)
        {
            if (v == null || His != Side.Shark) return false;
            foreach (SwingOpponent p in v.passengers)
                if (p != null && !p.populationDisabled && !p.Dead) return Spares(p);
            return false;
        }

        static bool Theirs(Side s, SwingOpponent o)
        {
            if (s == Side.Shark) return IsSharks(o);
            return s == Side.Military && IsMilitarys(o);
        }

        static float Kills(float now)
        {
            // Decay is linear: one remembered kill fades per KillMemory seconds. For example, with
            // 2 kills read 60 s ago, 2 - 60/120 = 1.5 remain. The inner Max keeps a clock that
            // went backwards from adding kills, and the outer Max floors the count at zero.
            _kills = Mathf.Max(0f, _kills - Mathf.Max(0f, now - _killsAt) / KillMemory);
            // The stamp moves on every read, so each call only decays the time since the previous
            // one. Calling Kills twice in a row does not subtract twice.
            _killsAt = now;
            return _kills;
        }

        /// <summary>How long a turn stands from <paramref name="now"/>: the base
        /// hold plus a share for each remembered kill, up to the ceiling.</summary>
        public static float Hold(float now)
        {
            // Each remembered kill adds 40 s to the 40 s base, capped at MostHold. With no kills
            // the hold is 40 s, with 3 kills it is 160 s, and from 6.5 kills up it stays at 300 s.
            return Mathf.Min(MostHold, KillHold + 40f * Kills(now));
        }

        /// <summary>He stepped on one of his own side's men.</summary>
        public static void Crossed(SwingOpponent o, IReadOnlyList<SwingOpponent> all, bool killed = false)
        {
            Side s = His;
            if (s == Side.None || o == null || !Theirs(s, o)) return;
            // A loose man's spot is the position of his second node; a van passenger or a man with
            // no nodes uses his anchor.
            Vector3 at = (o.N != null && !o.vanPassenger) ? o.N[1].pos : o.anchor;
            Cross(s, o, SwingVanController.VanOf(o), at, all, killed);
        }

        /// <summary>He stepped on a truck of his own side's men: the whole crew
        /// turns.</summary>
        public static void CrossedCrew(SwingVan v, bool killed)
        {
            Side s = His;
            if (s == Side.None || v == null || v.root == null) return;
            SwingOpponent who = null;
            foreach (SwingOpponent p in v.passengers)
                if (p != null && Theirs(s, p)) { who = p; break; }
            if (who == null) return;
            var all = SwingOpponentDirector.Live != null ? SwingOpponentDirector.Live.Opponents : null;
            // A truck's crew is judged at 12 world units above the truck.
            Cross(s, who, v, v.pos + Vector3.up * 12f, all, killed);
        }

        static void Cross(Side s, SwingOpponent o, SwingVan van, Vector3 at, IReadOnlyList<SwingOpponent> all, bool killed)
        {
            float now = Time.time;
            // The count is decayed up to now before the new kill is added, so the new kill starts
            // at full weight.
            if (killed) { Kills(now); _kills++; }
            float hold = Hold(now);
            float until = now + hold;
            // This is read before any wordOffUntil is raised below. Otherwise the man's own new
            // hold would always make him look already turned, and the log and chatter would never
            // run.
            bool stoodAlreadyOrder = now < o.wordOffUntil; // already turned: say no more.

            int strewn = 0;
            if (van != null) strewn = Turn(van, until);
            else if (all != null)
                for (int i = 0; i < all.Count; i++)
                {
                    SwingOpponent p = all[i];
                    // Men in vans are skipped here; only a van hit directly, handled above, turns
                    // a whole crew. Army men and floor men turn only their own kind.
                    if (p == null || p.armyMan != o.armyMan || SwingVanController.VanOf(p) != null || !Theirs(s, p)) continue;
                    // Max keeps a longer hold that is already running; a lighter offence never
                    // shortens a turn.
                    p.wordOffUntil = Mathf.Max(p.wordOffUntil, until);
                    strewn++;
                }
            o.wordOffUntil = Mathf.Max(o.wordOffUntil, until);

            // The witnesses: his side's men within reach of where it happened.
            SwingOpponent standing = null;
            float bestSq = float.MaxValue;
            int pulled = 0;
            if (all != null)
            {
                // The witness reach is given in scene units and world distances are U times
                // larger. Both the squared flat distance and the half-reach height band are
                // compared in world units.
                float reach = SwingWitness.Reach * U;
                // SwingWitness works in scene units, so the spot is divided by U before the sight
                // check.
                Vector3 read = at / U; // the world is scaled by U.
                for (int i = 0; i < all.Count; i++)
                {
                    SwingOpponent p = all[i];
                    if (p == null || p == o || p.Dead || p.vanPassenger || SwingOpponentDirector.Off(p) || !Theirs(s, p)) continue;
                    Vector3 d = p.anchor - at;
                    float tooFar = d.x * d.x + d.z * d.z;
                    if (tooFar > reach * reach || Mathf.Abs(p.anchor.y - at.y) > reach * 0.5f) continue;
                    if (p.state == "stand" && tooFar < bestSq) { bestSq = tooFar; standing = p; }
                    // This man is already turned at least until the new time, so there is nothing
                    // to extend and he is not counted as pulled.
                    if (now < p.wordOffUntil && p.wordOffUntil >= until) continue; // already held at least this long.
                    // A man not already turned has to see it.
                    if (now >= p.wordOffUntil && !SwingWitness.Clear(p.anchor / U + Vector3.up * 1.6f, read)) continue;
                    SwingVan my = SwingVanController.VanOf(p);
                    // Here the hold is set outright, not with Max. That is safe only because the
                    // check above has already skipped men whose hold reaches until.
                    if (my != null) Turn(my, until); else p.wordOffUntil = until;
                    pulled++;
                }
            }

            if (stoodAlreadyOrder) return;
            Debug.Log("[SWING] sides · he " + (killed ? "killed" : "hit") + " one of "
                + (s == Side.Shark ? "the Shark Man's" : "the military's") + " men: "
                + (van != null ? "that truck's crew" : o.armyMan ? "the army" : "the floor")
                + " (" + strewn + ") and " + pulled + " who saw it on him for " + hold.ToString("0")
                + " s (" + Kills(now).ToString("0.#") + " of theirs dead lately)");
            // The turned line is rate-limited to once per 6 s. The stamp moves only when the
            // chatter call reports that it spoke.
            if (s == Side.Shark && now - _turnedSaidAt > 6f)
            {
                // Said from the nearest standing witness, else the man himself,
                // else the truck.
                SwingOpponent near = standing ?? (!o.Dead && !o.vanPassenger ? o : null);
                Vector3? pos = near != null ? (Vector3?)near.anchor : (van != null && van.root != null ? (Vector3?)van.pos : null);
                if (pos.HasValue && SwingStoryChatter.Ally("turned", pos.Value / U, true)) _turnedSaidAt = now;
            }
        }

        /// <summary>Hold every man in a van's crew off him until the same time.</summary>
        static int Turn(SwingVan v, float until)
        {
            int strewn = 0;
            foreach (SwingOpponent p in v.passengers)
                if (p != null) { p.wordOffUntil = Mathf.Max(p.wordOffUntil, until); strewn++; }
            return strewn;
        }

        /// <summary>One of his own, already turned, is aiming at him: keep him
        /// turned for at least ten more seconds.</summary>
        public static void AtHim(SwingOpponent o, Vector3 playerPos)
        {
            if (o == null) return;
            float now = Time.time;
            // This only acts on a man who is turned now and has under 10 s left. A longer hold is
            // never cut down to 10 s.
            if (now >= o.wordOffUntil || o.wordOffUntil >= now + 10f) return;
            if (o.aiMode != "aim" && o.aiMode != "burst" && o.aiMode != "attack") return;
            // "At him" means the man's target lies within 1 unit of the player.
            if (!o.tgtPos.HasValue || (o.tgtPos.Value - playerPos).sqrMagnitude > 1f) return;
            o.wordOffUntil = now + 10f;
        }

        /// <summary>A man free to fight for him: unordered, and spared while he
        /// is the Shark Man's.</summary>
        public static bool FightsFor(SwingOpponent o) { return o != null && o.ordered == 0 && His == Side.Shark && Spares(o); }

        /// <summary>A cop or one of the military's men, not ordered elsewhere and
        /// with no quarrel of its own.</summary>
        public static bool IsFoe(SwingOpponent t)
        {
            return t != null && t.ordered == 0 && !t.hunts.HasValue && (t.faction == "cop" || IsMilitarys(t));
        }

        /// <summary>Whether an opponent is up and fightable.</summary>
        static bool Up(SwingOpponent t)
        {
            if (SwingOpponentDirector.Off(t) || t.vanPassenger || t.dismount || t.Dead) return false;
            if (t.state == "ragdoll" || t.state == "dead") return false;
            return true;
        }

        static float Flat(Vector3 d) { return d.x * d.x + d.z * d.z; }

        /// <summary>The nearest foe to an opponent within fighting reach.</summary>
        public static SwingOpponent FoeFor(SwingOpponent o, IReadOnlyList<SwingOpponent> opps)
        {
            if (o == null || opps == null || SwingSurrender.Busy) return null;
            SwingOpponent best = null;
            // The 320 here is FightReach written out as a number.
            float bestSq = 320f * 320f;
            for (int i = 0; i < opps.Count; i++)
            {
                SwingOpponent t = opps[i];
                if (t == null || t == o || !IsFoe(t) || !Up(t)) continue;
                float d = Flat(t.anchor - o.anchor);
                if (d < bestSq) { bestSq = d; best = t; }
            }
            return best;
        }

        /// <summary>The foe nearest to <paramref name="from"/> among those near
        /// him, or null while nobody is fighting him.</summary>
        public static SwingOpponent FightNear(Vector3 him, Vector3 from, IReadOnlyList<SwingOpponent> opps)
        {
            if (opps == null || His != Side.Shark || SwingSurrender.Busy) return null;
            // With no police aggro, no shot at him for UnderFireFor, and no men of his engaged,
            // there is no fight to look for.
            if (!SwingOpponentAI.PolicePlayerAggro && Time.time - SwingBullets.ShotAtHimAt > UnderFireFor && _engaged == 0) return null;
            SwingOpponent best = null;
            float bestSq = float.MaxValue;
            float fightSq = FightNearHim * FightNearHim;
            for (int i = 0; i < opps.Count; i++)
            {
                SwingOpponent t = opps[i];
                if (t == null || !IsFoe(t) || !Up(t)) continue;
                if (Flat(t.anchor - him) > fightSq) continue;
                float d = Flat(t.anchor - from);
                if (d < bestSq) { bestSq = d; best = t; }
            }
            return best;
        }

        public const float SeenHold = 10f;

        /// <summary>Of all his own men, the nearest one to <paramref name="cop"/>
        /// within <paramref name="reach"/> that is aiming at someone other than
        /// him, or null.</summary>
        public static SwingOpponent FightingNear(SwingOpponent cop, IReadOnlyList<SwingOpponent> opps, float reach, Vector3 playerPos)
        {
            if (cop == null || opps == null || His != Side.Shark) return null;
            SwingOpponent best = null;
            float bestSq = reach * reach;
            for (int i = 0; i < opps.Count; i++)
            {
                SwingOpponent t = opps[i];
                if (t == null || t == cop || t.faction == "cop" || !t.tgtPos.HasValue || !Up(t)) continue;
                if ((t.tgtPos.Value - playerPos).sqrMagnitude <= 1f) continue;
                float d = Flat(t.anchor - cop.anchor);
                if (d >= bestSq || !FightsFor(t)) continue;
                bestSq = d;
                best = t;
            }
            return best;
        }

        static bool _downWas;
        static float _turnedSaidAt = -99f;

        static float _fightSince = -1f;
        static float _fightEnded = -99f;
        static float _clearAt = -1f;
        static int _engaged;
        static float _hurtSeen = -100f;
        /// <summary>Whether any of his men are fighting someone right now.</summary>
        public static bool Fighting { get { return _engaged > 0; } }

        static float _crewCameAt = -99f;
        static float _stepAt;

        /// <summary>A van of his own crew is on its way: said once in a while.</summary>
        public static void CrewComing(Vector3 vanAt)
        {
            float now = Time.time;
            if (now - _crewCameAt < 15f) return;
            if (SwingStoryChatter.Ally("join", vanAt / U, true)) _crewCameAt = now;
        }

        /// <summary>
        /// Four times a second: counts his men fighting near him and has them
        /// call out the fight's start, his being down or hurt, cover, where
        /// the cops are, and the all-clear.
        /// </summary>
        public static void Step(Vector3 playerPos, IReadOnlyList<SwingOpponent> opps, bool down)
        {
            float now = Time.time;
            // This runs at most every 0.25 s however often it is called. Every timer below is
            // measured on Time.time.
            if (now < _stepAt) return;
            _stepAt = now + 0.25f;
            // Off the Shark Man's side, all fight state is cleared, and down is still tracked so
            // that a switch back does not fire a stale down call.
            if (opps == null || His != Side.Shark) { _engaged = 0; _fightSince = -1f; _clearAt = -1f; _downWas = down; return; }
            int then = 0;
            bool copsNear = false;
            SwingOpponent near = null, quote = null;
            float nearSq = float.MaxValue, quoteSq = float.MaxValue;
            float copScanSq = FightNearHim * FightNearHim;
            for (int i = 0; i < opps.Count; i++)
            {
                SwingOpponent t = opps[i];
                if (t == null || !Up(t)) continue;
                float d = Flat(t.anchor - playerPos);
                if (IsFoe(t))
                {
                    if (d < copScanSq) copsNear = true;
                    continue;
                }
                if (t.faction == "cop" || !FightsFor(t)) continue;
                if (d < quoteSq) { quoteSq = d; quote = t; }
                // The nearest quote speaker is picked before this filter, so a man who is not
                // fighting can still give the all-clear.
                if (!t.tgtPos.HasValue || (t.tgtPos.Value - playerPos).sqrMagnitude <= 1f) continue; // only men aiming at someone else count as fighting.
                then++;
                if (d < nearSq) { nearSq = d; near = t; }
            }
            // The opening call once his men start fighting.
            float comeSq = 60f * U * 60f * U;
            float onScreenSq = 25f * U * 25f * U;
            float talkSq = 40f * U * 40f * U;
            if (then > 0 && _engaged == 0)
            {
                // No opening call within 20 s of the last fight's end. The join line is dropped if
                // a van's crew already called within 15 s.
                if (near != null && now - _fightEnded > 20f && nearSq < comeSq)
                {
                    bool already = now - _crewCameAt < 15f;
                    if (nearSq < onScreenSq) SwingStoryChatter.Ally("spot", near.anchor / U, true);
                    else if (!already) SwingStoryChatter.Ally("join", near.anchor / U, true);
                }
                _fightSince = now;
                _clearAt = -1f;
            }
            if (then > 0 && near != null && nearSq < talkSq)
            {
                // A hit counts once: only if it is newer than the last one seen and under 0.6 s
                // old.
                bool hurtNow = SwingPlayerDamage.HurtAt > _hurtSeen && now - SwingPlayerDamage.HurtAt < 0.6f;
                Vector3 sayAt = near.anchor / U;
                // Priority: he's down > he's hurt > he's being shot at > where the cops are.
                if (down && !_downWas) SwingStoryChatter.Ally("down", sayAt, true);
                else if (hurtNow && !down) SwingStoryChatter.Ally("hurt", sayAt, false);
                else if (now - SwingBullets.ShotAtHimAt < 1f && nearSq < onScreenSq)
                    SwingStoryChatter.Ally("cover", sayAt, false);
                else if (!down) SwingStoryChatter.Ally(CopsSide(near.tgtPos.Value), sayAt, false);
            }
            _hurtSeen = SwingPlayerDamage.HurtAt; // consumed even when another line won.
            _downWas = down;
            // An all-clear is owed only after a fight that lasted over 6 s, and it is said 2.5 s
            // after the fight ends.
            if (then == 0 && _engaged > 0) { _fightEnded = now; if (_fightSince >= 0f && now - _fightSince > 6f) _clearAt = now + 2.5f; _fightSince = -1f; }
            // The all-clear is cancelled while foes are still within FightNearHim, so it can only
            // come once they are gone.
            if (copsNear && then == 0) _clearAt = -1f; // cops still near: no all-clear.
            if (_clearAt > 0f && now >= _clearAt)
            {
                _clearAt = -1f;
                if (quote != null && quoteSq < talkSq && !down) SwingStoryChatter.Ally("clear", quote.anchor / U, true);
            }
            _engaged = then;
        }

        /// <summary>Which side of the camera's view a point is on: "copsleft",
        /// "copsright" or "cops".</summary>
        static string CopsSide(Vector3 at)
        {
            Camera cam = Camera.main;
            if (cam == null) return "cops";
            // Cop positions are in world units, so they are scaled back by U to compare with the
            // camera.
            Vector3 d = at / U - cam.transform.position;
            d.y = 0f;
            // Within one unit of the camera the direction carries no meaning, so the plain line is
            // used.
            if (d.sqrMagnitude < 1f) return "cops";
            Vector3 r = cam.transform.right;
            r.y = 0f;
            float across = Vector3.Dot(d.normalized, r.normalized);
            // The dot product is the cosine between the flat offset and the camera's right. At
            // |0.45| and below, that is about 63° or more off that axis, which counts as ahead or
            // behind and gives the plain "cops".
            return across < -0.45f ? "copsleft" : across > 0.45f ? "copsright" : "cops";
        }
    }
}
