/*
 * Borrows free crook opponents from the opponent director, dresses them for a scripted unit and
 * stands them at posts, then tracks them and finally returns them to where they came from. A
 * caller starts with Begin, registers units with AddUnit, and hires men with Next, NextAt or Fill.
 * Walks, Keep and Eyes are then driven each frame. Over dismisses everyone, and Now or Again
 * returns them at once. Each hired man keeps a Square recording his original spot; on return it
 * goes into a static table shared by every instance and is acted on only once the spot is out of
 * sight. Positions passed in and out are in metres, converted to world units by the factor U.
 */
using UnityEngine;
namespace Swing.UnityPort
{
    public sealed class SwingJobHands
    {
        /// <summary>
        /// Metres-to-world-units factor: public positions are in metres and are multiplied by U
        /// before they reach an opponent, so a post at 10 m lands at 67.6 world units.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Seconds a walking man may go without closing in on his current point before Walks gives
        /// up on it.
        /// </summary>
        const float StuckAfter = 4f;
        readonly System.Collections.Generic.List<Unit> _units = new System.Collections.Generic.List<Unit>(8);
        readonly System.Collections.Generic.List<Man> _men = new System.Collections.Generic.List<Man>(24);
        readonly System.Collections.Generic.List<SwingOpponent> _standing = new System.Collections.Generic.List<SwingOpponent>(24);
        readonly System.Collections.Generic.List<Walk> _walks = new System.Collections.Generic.List<Walk>(8);
        float _aheadAt;
        /// <summary>
        /// Cached director, filled lazily by Director().
        /// </summary>
        SwingOpponentDirector _dir;
        /// <summary>
        /// Original spots of men given back but not yet restored, shared by all instances. Each
        /// entry names its owning instance in Square.by, so one hand only restores its own entries,
        /// and a later hire of the same opponent takes over the entry.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<SwingOpponent, Square> _toSquare = new System.Collections.Generic.Dictionary<SwingOpponent, Square>(32);
        /// <summary>
        /// Every instance that has called Begin, so the static queries can search all of them.
        /// </summary>
        static readonly System.Collections.Generic.List<SwingJobHands> _all = new System.Collections.Generic.List<SwingJobHands>(4);
        /// <summary>
        /// Runs at Unity's earliest runtime initialisation stage, emptying the static tables so
        /// entries from a previous play session do not carry over when the domain is not reloaded.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _toSquare.Clear();
            _all.Clear();
        }
        /// <summary>
        /// True while any registered instance still tracks a man, including dismissed or lost ones
        /// that Eyes has not yet returned.
        /// </summary>
        public static bool Any
        {
            get
            {
                for (int a = 0; a < _all.Count; a++)
                    if (_all[a]._men.Count > 0) return true;
                return false;
            }
        }
        /// <summary>
        /// Reports the look of a man hired by any instance. Only opponents still flagged as army
        /// and crime men with no army slot qualify; otherwise look stays Crew and the result is
        /// false.
        /// </summary>
        public static bool LookOf(SwingOpponent o, out SwingArmyBodies.Look look)
        {
            look = SwingArmyBodies.Look.Crew;
            if (o == null || !o.armyMan || !o.crimeMan || o.armySlot >= 0) return false;
            for (int a = 0; a < _all.Count; a++)
            {
                var men = _all[a]._men;
                for (int m = 0; m < men.Count; m++)
                    if (ReferenceEquals(men[m].o, o)) { look = men[m].look; return true; }
            }
            return false;
        }
        public static bool Hired(SwingOpponent o)
        {
            SwingArmyBodies.Look look;
            return LookOf(o, out look);
        }
        bool _rules;   // this hand turned the street rules on; this hand turns them off
        readonly System.Collections.Generic.HashSet<SwingArmyBodies.Look> _painted = new System.Collections.Generic.HashSet<SwingArmyBodies.Look>();
        /// <summary>
        /// Resolves and caches the director, trying the live instance first and a scene search
        /// second. Every method that touches opponents bails out when this is false.
        /// </summary>
        bool Director()
        {
            if (_dir == null) _dir = SwingOpponentDirector.Live;
            if (_dir == null) _dir = Object.FindFirstObjectByType<SwingOpponentDirector>();
            return _dir != null;
        }
        /// <summary>
        /// A crook nobody has claimed: crook faction, not a city crook, not already hired by an
        /// army or a hand, and not held by anyone in the combat web.
        /// </summary>
        static bool Unclaimed(SwingOpponent o)
        {
            return o != null && o.faction == "crook" && !o.cityCrook && !o.armyMan && !o.crimeMan
                && SwingCombatWeb.HeldCountFor(o) == 0;
        }
        static bool Hireable(SwingOpponent o)
        {
            return Unclaimed(o) && !o.vanPassenger && SwingVanController.VanOf(o) == null;
        }
        // A free crook riding in a van: we can have him.
        static bool Aboard(SwingOpponent o)
        {
            return Unclaimed(o) && o.vanPassenger && !o.populationDisabled
                && SwingVanController.VanOf(o) != null;
        }
        /// <summary>
        /// A null van counts as unseen.
        /// </summary>
        static bool TruckSeen(SwingVan v)
        {
            return v != null && SwingJobUnseen.SeenDrawn(v.root);
        }
        // Are there n crooks to be had, counting the ones already hired?
        public bool CanHire(int n)
        {
            if (!Director()) return false;
            var all = _dir.Opponents;
            int found = _men.Count;
            for (int i = 0; i < all.Count && found < n; i++)
                if (Hireable(all[i]) || Aboard(all[i])) found++;
            return found >= n;
        }
        /// <summary>
        /// Uses the first crook with a built mesh and rig as a probe and asks the wardrobe about
        /// each look's body set. Every look is checked, and with no probe available the answer is
        /// true.
        /// </summary>
        public bool Ahead(params SwingArmyBodies.Look[] looks)
        {
            if (!Director()) return false;
            var all = _dir.Opponents;
            SwingEnemyMesh probe = null;
            for (int i = 0; i < all.Count && probe == null; i++)
            {
                var m = all[i] != null && all[i].faction == "crook" ? _dir.MeshOf(all[i]) : null;
                if (m != null && m.root != null && m.Rig != null) probe = m;
            }
            if (probe == null) return true;
            bool done = true;
            foreach (var look in looks)
                if (!SwingNpcWardrobe.Ahead(SwingArmyBodies.SetOf(look), probe)) done = false;
            return done;
        }
        /// <summary>
        /// Registers this instance for the static queries and starts a fresh job by clearing units,
        /// walks and the hire throttle. Street rules and NoCredit are set only when no army is
        /// active; _rules then marks that this instance owns them.
        /// </summary>
        public void Begin(bool police, bool open = false)
        {
            if (!_all.Contains(this)) _all.Add(this);
            _units.Clear();
            _walks.Clear();
            _hireAt = 0f;
            if (SwingArmy.Active) return;
            _rules = true;
            if (open) SwingArmyRules.Yard();
            else SwingArmyRules.Indoors();
            SwingArmyRules.NoCredit = police;
        }
        /// <summary>
        /// Returns the new unit's index. Posts are in metres and the list is kept by reference;
        /// used gets one flag per post as counted at this call.
        /// </summary>
        public int AddUnit(string name, System.Collections.Generic.List<Vector3> posts, float yaw, SwingArmyBodies.Look look)
        {
            _units.Add(new Unit { name = name, look = look, yaw = yaw, posts = posts, used = new bool[posts.Count] });
            return _units.Count - 1;
        }
        /// <summary>
        /// Takes posts in order, skipping used ones and, unless cut, ones in view. The first
        /// eligible post decides the outcome: if hiring there fails, the method returns null
        /// without trying later posts, and that post stays free for the next call. cut also
        /// bypasses the hire throttle.
        /// </summary>
        public SwingOpponent Next(int unit, bool pinned = false, bool hold = false, bool cut = false)
        {
            if (unit < 0 || unit >= _units.Count) return null;
            var u = _units[unit];
            for (int n = 0; n < u.posts.Count; n++)
            {
                if (u.used[n]) continue;
                if (!cut && SwingJobUnseen.Seen(u.posts[n])) continue;
                var hired = Hire(unit, n, u.posts[n], u.yaw, pinned, hold, cut);
                if (hired != null) u.used[n] = true;
                return hired;
            }
            return null;
        }
        // A man set down at this spot, facing the player. Nobody when the unit has no post left.
        public SwingOpponent NextAt(int unit, Vector3 at, bool pinned = false, bool hold = false)
        {
            if (unit < 0 || unit >= _units.Count || SwingJobUnseen.Seen(at)) return null;
            var u = _units[unit];
            int slot = System.Array.IndexOf(u.used, false);
            if (slot < 0) return null;
            // The yaw faces the player. The player's position is brought to metres, and Atan2(x,
            // z) measures from +z. A player due +x of the spot gives 90 degrees, which Stand turns
            // into forward (1, 0, 0).
            var to = SwingOpponent.PlayerPos / U - at;
            var hired = Hire(unit, slot, at, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg, pinned, hold, false);
            if (hired != null) u.used[slot] = true;
            return hired;
        }
        /// <summary>
        /// Chooses whom to hire in priority order. First comes any hireable crook whose body is
        /// gone, then the active hireable crook farthest from the player that is out of view, then
        /// a van passenger whose van is out of view, and last a parked crook. cut drops the
        /// visibility checks.
        /// </summary>
        SwingOpponent Pick(bool cut)
        {
            var all = _dir.Opponents;
            for (int i = 0; i < all.Count; i++)
                if (Hireable(all[i]) && all[i].corpseRemoved && !all[i].populationDisabled) return all[i];
            // bd starts below zero, so a crook standing exactly on the player, at distance 0, can
            // still be picked.
            SwingOpponent best = null; float bd = -1f;
            var p = SwingOpponent.PlayerPos;
            for (int i = 0; i < all.Count; i++)
            {
                var o = all[i];
                if (!Hireable(o) || o.populationDisabled) continue;
                float d = (o.anchor - p).sqrMagnitude;
                if (d > bd && (cut || !SwingJobUnseen.Seen(o))) { bd = d; best = o; }
            }
            if (best != null) return best;
            for (int i = 0; i < all.Count; i++)
                if (Aboard(all[i])) { if (cut || !TruckSeen(SwingVanController.VanOf(all[i]))) return all[i]; }
            for (int i = 0; i < all.Count; i++)
                if (Hireable(all[i]) && all[i].populationDisabled) return all[i];
            return null;
        }
        SwingOpponent Hire(int unit, int nth, Vector3 at, float yaw, bool pinned, bool hold, bool cut)
        {
            if (!Director()) return null;
            // After a failed pick, non-cut hires wait half a second of unscaled time before
            // scanning again.
            if (!cut && Time.unscaledTime < _hireAt) return null;
            var o = Pick(cut);
            if (o == null) { _hireAt = Time.unscaledTime + 0.5f; return null; }
            Square sq;
            // If this opponent was given back earlier and is still waiting to be restored, his
            // original square is reused and dropped from the table, so he is not put back there
            // while hired. Otherwise his present spot is recorded.
            if (_toSquare.TryGetValue(o, out sq)) _toSquare.Remove(o);
            else sq = new Square { x = o.sx, z = o.sz, yaw = Mathf.Atan2(o.forward.x, o.forward.z) * Mathf.Rad2Deg,
                stood = !o.corpseRemoved && !o.populationDisabled && !o.Dead, parked = o.populationDisabled,
                cityPlaced = o.cityPlaced };
            // The square now belongs to this instance, which decides where he goes when returned.
            sq.by = this;
            if (o.vanPassenger)
            {
                var van = SwingVanController.VanOf(o);
                // A van passenger is taken out of his van; stood is set so that he is later put
                // back into it.
                if (van != null) { sq.van = van; sq.stood = true; van.passengers.Remove(o); }
            }
            _dir.Vanish(o);
            o.populationDisabled = false;
            var u = _units[unit];
            bool heavy = SwingArmyBodies.Heavy(u.look);
            // Health comes from the street rules when this instance turned them on, with heavy
            // looks getting armour health; otherwise it is 100.
            Stand(o, at, yaw, _rules ? (heavy ? SwingArmyRules.ArmourHealth : SwingArmyRules.FootHealth) : 100f, true);
            o.armyMan = true; o.crimeMan = true; o.cityPlaced = true; o.noticed = true;
            o.armySlot = -1; o.armyPin = pinned; o.armyHold = hold; o.armyHeavy = heavy;
            o.armyGo = null; o.armyEase = false; o.armyAlly = false; o.hunts = null;
            // Randomised first attack delay between 0.3 and 1.1 seconds, so fresh men do not all
            // strike at once.
            o.attackCool = 0.3f + Random.value * 0.8f;
            var m = _dir.MeshOf(o);
            if (m != null && m.root != null)
            {
                SwingFleshDummy.Clear(m.root);
                int set = SwingArmyBodies.SetOf(u.look);
                // The skin index varies by unit and post; for example, unit 2, post 3 gives 13.
                var skin = SwingArmyBodies.SkinOf(u.look, unit * 5 + nth);
                var gear = SwingArmyBodies.GearOf(u.look);
                try
                {
                    // WearNow runs only for the first cut hire of each look in this instance,
                    // since _painted is never emptied here. Wardrobe exceptions are logged and the
                    // hire still goes ahead.
                    if (cut && _painted.Add(u.look)) SwingNpcWardrobe.WearNow(m, set, skin, gear);
                    SwingNpcWardrobe.Wear(m, set, skin, gear);
                }
                catch (System.Exception e) { Debug.LogException(e); }
            }
            SwingJobs.Ordered(o);
            _men.Add(new Man { o = o, unit = unit, square = sq, look = u.look });
            return o;
        }
        /// <summary>
        /// Places an opponent at a spot given in metres and resets his combat, ragdoll, pull and
        /// corpse state to a fresh standing man at full health. With onFloors, ground height is
        /// searched from 8 units above the given height; otherwise the street surface is used.
        /// </summary>
        static void Stand(SwingOpponent o, Vector3 atMetres, float yaw, float health, bool onFloors)
        {
            var at = atMetres * U;
            at.y = onFloors ? SwingCityBoxes.GroundHeightAt(at.x, at.z, at.y + 8f) : SwingCityBoxes.StreetSurfaceHeightAt(at.x, at.z);
            o.sx = at.x; o.sz = at.z;
            o.anchor = at; o.lastAnchor = at;
            float r = yaw * Mathf.Deg2Rad;
            o.forward = new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
            o.state = "stand"; o.aiMode = "idle"; o.cd = 0f; o.staggerT = 0f;
            o.maxHealth = health; o.health = health;
            o.corpseSleeping = false; o.deadAge = 0f; o.corpseRemoved = false; o.corpseFade = 1f;
            o.shotDead = false; o.ragT = 0f; o.settleT = 0f; o.recoverT = 0f;
            o.attackT = 0f; o.attackHit = false; o.comboLeft = 0; o.dodgeT = 0f; o.guardT = 0f;
            o.pullAge = 0f; o.pullVX = 0f; o.pullVZ = 0f; o.pullDirX = 0f; o.pullDirZ = 0f;
            o.pullPunchWindow = 0f; o.pullPassed = false;
            o.vanPassenger = false; o.dismount = false;
            o.placed = true;
            o.tgtPos = null; o.tgtCd = 0f; o.returning = false; o.tac = "";
            o.broke = false; o.moraleChecked = false;
            o.gun = true;
            o.floors = onFloors; o.floorSaid = false;
            SwingOpponentPose.PrepareStanding(o, onFloors ? "chase" : "idle");
            SwingOpponentPose.Write(o, 1f);
        }
        /// <summary>
        /// Still ours means flagged as both army and crime man with no army slot. Anything that
        /// clears crimeMan or assigns a slot takes him out of this instance's hands.
        /// </summary>
        static bool Mine(Man m)
        {
            return m.o != null && m.o.armyMan && m.o.crimeMan && m.o.armySlot < 0;
        }
        /// <summary>
        /// A man who lost his crime flag but kept the army flag and whose body is gone, while no
        /// army runs. Eyes and AllBack still give these back.
        /// </summary>
        static bool Orphan(Man m)
        {
            return m.o != null && m.o.armyMan && !m.o.crimeMan && m.o.corpseRemoved
                && m.o.armySlot < 0 && !SwingArmy.Active;
        }
        /// <summary>
        /// On his feet and in play: alive, body present, not in a van, and either standing or not
        /// held by anyone.
        /// </summary>
        static bool StillUp(SwingOpponent o)
        {
            return !o.Dead && !o.corpseRemoved && !o.vanPassenger && (o.state == "stand" || SwingCombatWeb.HeldCountFor(o) <= 0);
        }
        /// <summary>
        /// Dismissed and lost men never count, even when still standing.
        /// </summary>
        static bool Counts(Man m)
        {
            return !m.over && !m.lost && Mine(m) && StillUp(m.o);
        }
        /// <summary>
        /// A negative unit counts across all units.
        /// </summary>
        public int Living(int unit)
        {
            int n = 0;
            foreach (var m in _men)
                if ((unit < 0 || m.unit == unit) && Counts(m)) n++;
            return n;
        }
        public void Up(int unit, System.Collections.Generic.List<SwingOpponent> into)
        {
            foreach (var m in _men)
                if ((unit < 0 || m.unit == unit) && Counts(m)) into.Add(m.o);
        }
        /// <summary>
        /// True once any undismissed man of the unit has left the standing state or died; lost men
        /// are included.
        /// </summary>
        public bool AnyHit(int unit)
        {
            foreach (var m in _men)
                if (!m.over && (unit < 0 || m.unit == unit) && Mine(m) && (m.o.state != "stand" || m.o.Dead))
                    return true;
            return false;
        }
        /// <summary>
        /// Releases pins and holds for one exact unit index; a negative unit matches nobody here.
        /// Men that were held and are still standing start circling with staggered attack delays,
        /// and then the unit may raise the alarm.
        /// </summary>
        public void Free(int unit)
        {
            foreach (var m in _men)
            {
                if (m.over || m.unit != unit || !Mine(m) || m.o.Dead) continue;
                bool held = m.o.armyHold;
                m.o.armyPin = false; m.o.armyHold = false;
                if (held && m.o.state == "stand") { m.o.aiMode = "circle";
                    m.o.attackCool = Random.Range(0.1f, 1.4f); }
            }
            Alarm(unit);
        }
        /// <summary>
        /// The first counting, unheld man raises the crook alarm. The alarm site is written only if
        /// the alarm was off, so an earlier site is kept.
        /// </summary>
        void Alarm(int unit)
        {
            foreach (var m in _men)
                if ((unit < 0 || m.unit == unit) && Counts(m) && !m.o.armyHold)
                { if (!SwingOpponentAI.CrookAlarm) SwingOpponentAI.CrookAlarmSite = m.o.anchor;
                  SwingOpponentAI.CrookAlarm = true; return; }
        }
        /// <summary>
        /// A negative unit affects every man, dismissed ones included; releasing works as in Free.
        /// </summary>
        public void Hold(int unit, bool on)
        {
            foreach (var m in _men)
            {
                if ((unit >= 0 && m.unit != unit) || !Mine(m) || m.o.Dead) continue;
                bool was = m.o.armyHold; m.o.armyHold = on;
                if (was && !on && m.o.state == "stand") { m.o.aiMode = "circle";
                    m.o.attackCool = Random.Range(0.1f, 1.4f); }
            }
            if (!on) Alarm(unit);
        }
        /// <summary>
        /// Acts only on a man this instance hired and still owns, and ease holds only while on is
        /// true. Releasing a counting man raises the alarm, placing the site at his anchor when
        /// none is set.
        /// </summary>
        public void Hold(SwingOpponent o, bool on, bool ease = false)
        {
            if (o == null || o.Dead) return;
            Man m = null;
            foreach (var a in _men) if (ReferenceEquals(a.o, o)) { m = a; break; }
            if (m == null || !Mine(m)) return;
            bool was = o.armyHold; o.armyHold = on; o.armyEase = on && ease;
            if (was && !on && o.state == "stand") { o.aiMode = "circle";
                o.attackCool = Random.Range(0.1f, 1.4f); }
            if (!on && !m.over && Counts(m))
            { if (!SwingOpponentAI.CrookAlarm) SwingOpponentAI.CrookAlarmSite = o.anchor;
              SwingOpponentAI.CrookAlarm = true; }
        }
        /// <summary>
        /// Hires up to n men with cut set, so posts in view and the hire throttle are ignored. It
        /// stops at the first failure and returns how many were hired.
        /// </summary>
        public int Fill(int unit, int n, bool pinned, bool hold, System.Collections.Generic.List<SwingOpponent> into = null)
        {
            int got = 0;
            for (int i = 0; i < n; i++)
            {
                var o = Next(unit, pinned, hold, true);
                if (o == null) break;
                got++;
                if (into != null) into.Add(o);
            }
            return got;
        }
        /// <summary>
        /// Queues a route of points in metres, which Walks feeds to the man one at a time.
        /// </summary>
        public void Send(SwingOpponent o, System.Collections.Generic.IList<Vector3> through, float pace)
        {
            if (o == null) return;
            var w = new Walk { o = o, left = new System.Collections.Generic.Queue<Vector3>(through.Count), pace = pace,
                bestAt = Time.time };
            foreach (var p in through) w.left.Enqueue(p);
            _walks.Add(w);
        }
        /// <summary>
        /// Call each frame. The loop runs backwards so that finished walks can be removed in place.
        /// </summary>
        public void Walks()
        {
            for (int i = _walks.Count - 1; i >= 0; i--)
            {
                var w = _walks[i];
                var o = w.o;
                if (o == null || !o.armyMan || o.Dead || o.corpseRemoved) { _walks.RemoveAt(i); continue; }
                if (o.state != "stand") { w.bestAt = Time.time; continue; }            // hit, felled, in the truck
                if (o.armyGo.HasValue)
                {
                    // Distance to the current target is in world units. Progress counts only when
                    // he gets more than half a unit closer than his best, which also resets the
                    // four-second stuck clock.
                    float dx = o.armyGo.Value.x - o.anchor.x, dz = o.armyGo.Value.z - o.anchor.z;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d < w.best - 0.5f) { w.best = d; w.bestAt = Time.time; }       // home a little further
                    else if (Time.time - w.bestAt >= StuckAfter)
                    {
                        Debug.Log($"[SWING] hands · one couldn't get through, {d / U:0.0} m short at ({o.anchor.x / U:0.0}, {o.anchor.z / U:0.0}) m: he fights from there");
                        o.armyGo = null; o.armyPin = false; _walks.RemoveAt(i); continue;
                    }
                    continue;
                }
                // Don't stop for breath between points: the line that ends here moves him on.
                o.armyPin = false;
                // When the route is empty the walk ends, and the man stays unpinned where he
                // stopped.
                if (w.left.Count == 0) { _walks.RemoveAt(i); continue; }
                o.armyGoSpeed = w.pace;
                // The next point is scaled to world units and the best distance is reset, so the
                // first check toward it always counts as progress.
                o.armyGo = w.left.Dequeue() * U;
                w.best = float.MaxValue; w.bestAt = Time.time;
            }
        }
        /// <summary>
        /// Call each frame with a centre and range in metres. It keeps hired bodies in play and
        /// resets dead men's deadAge to 0 on every call. A live man beyond range horizontally, or
        /// outside the band from 4 m below to 30 m above the centre, is marked lost for good; with
        /// range 40, an offset of (30, 0, 30) gives 1800 &gt; 1600.
        /// </summary>
        public void Keep(Vector3 centre, float range)
        {
            foreach (var m in _men)
            {
                if (!Mine(m) || m.o.corpseRemoved) continue;
                var o = m.o;
                if (o.populationDisabled) o.populationDisabled = false;
                if (o.Dead) { o.deadAge = 0f; continue; }
                if (m.over || m.lost) continue;
                // Uses the first N node when there is one, otherwise the anchor.
                var d = (o.N != null && o.N.Length > 0 ? o.N[0].pos : o.anchor) / U - centre;
                if (d.y > -4f && d.y < 30f && d.x * d.x + d.z * d.z < range * range) continue;
                m.lost = true;
                Debug.Log($"[SWING] hands · one of {_units[m.unit].name} out of the fight, ({d.x:0}, {d.y:0}, {d.z:0}) m from its middle: out of the count");
            }
        }

        /// <summary>
        /// Dismisses every man: walks stop, all are held in place, and the street rules are dropped
        /// if this instance set them. Eyes then returns men as they become free and unseen.
        /// </summary>
        public void Over()
        {
            foreach (var m in _men) m.over = true;
            _walks.Clear();
            Hold(-1, true);
            RulesOff();
        }
        /// <summary>
        /// Only the instance that set the rules resets them. With an army active, the flag is still
        /// cleared but the rules and alarm are left alone.
        /// </summary>
        void RulesOff()
        {
            if (!_rules) return;
            _rules = false;
            if (SwingArmy.Active) return;
            SwingArmyRules.Reset();
            SwingOpponentAI.CrookAlarm = false;
        }
        /// <summary>
        /// True only when no man is tracked and no original spot owned by this instance is waiting
        /// to be restored.
        /// </summary>
        public bool Empty
        {
            get { if (_men.Count > 0) return false;
                foreach (var e in _toSquare) if (ReferenceEquals(e.Value.by, this)) return false;
                return true; }
        }
        /// <summary>
        /// Call each frame; the work runs at most every 0.2 seconds of unscaled time.
        /// </summary>
        public void Eyes()
        {
            if (Time.unscaledTime < _lookAt) return;
            _lookAt = Time.unscaledTime + 0.2f;
            for (int i = _men.Count - 1; i >= 0; i--)
            {
                var m = _men[i];
                // Men no longer ours are dropped, with orphans given back first. Dismissed men go
                // back only once nobody holds them and they are out of view.
                if (!Mine(m)) { if (Orphan(m)) GiveBack(m); _men.RemoveAt(i); continue; }
                if (m.over && SwingCombatWeb.HeldCountFor(m.o) <= 0 && !SwingJobUnseen.Seen(m.o))
                { GiveBack(m); _men.RemoveAt(i); }
            }
            _standing.Clear();
            foreach (var e in _toSquare) if (ReferenceEquals(e.Value.by, this)) _standing.Add(e.Key);
            // Pending spots are restored only once out of view: the van's own visibility is used
            // if he came from one, otherwise the original street spot. An entry whose body is
            // still present is dropped by StandAtSquare without moving him.
            foreach (var o in _standing)
            {
                Square sq = _toSquare[o];
                if (o.corpseRemoved)
                {
                    if (sq.van != null)
                    {
                        if (TruckSeen(sq.van)) continue;
                    }
                    else if (SwingJobUnseen.Seen(new Vector3(sq.x, SwingCityBoxes.StreetSurfaceHeightAt(sq.x, sq.z), sq.z) / U)) continue;
                }
                StandAtSquare(o, sq);
            }
        }
        /// <summary>
        /// Strips the hire flags, restores position and placement from the square, and redresses
        /// him. A parked man is stood back at once, and one who was standing is queued in the
        /// shared table for Eyes or AllBack. Anyone else gets no queued spot.
        /// </summary>
        void GiveBack(Man m)
        {
            var o = m.o;
            if (!Director()) return;
            _dir.Vanish(o);
            o.armyMan = false; o.crimeMan = false; o.armySlot = -1; o.armyPin = false;
            o.armyHold = false; o.armyHeavy = false; o.armyEase = false; o.armyAlly = false;
            o.armyGo = null; o.hunts = null; o.ordered = 0; o.floors = false; o.floorSaid = false;
            o.noticed = false; o.dismount = false;
            o.maxHealth = 100f;
            o.sx = m.square.x; o.sz = m.square.z; o.cityPlaced = m.square.cityPlaced;
            o.populationDisabled = m.square.parked;
            var mesh = _dir.MeshOf(o);
            if (mesh != null && mesh.root != null) try { mesh.Dress(o); }
                catch (System.Exception e) { Debug.LogException(e); }
            if (m.square.parked)
            {
                Stand(o, new Vector3(m.square.x, 0f, m.square.z) / U, m.square.yaw, 100f, false);
                o.noticed = false;
                return;
            }
            if (m.square.stood) _toSquare[o] = m.square;
        }
        /// <summary>
        /// Clears the pending entry, then stands him only if his body is gone, he is free of any
        /// hire and he is active. A van origin puts him back among its passengers.
        /// </summary>
        void StandAtSquare(SwingOpponent o, Square sq)
        {
            _toSquare.Remove(o);
            if (!o.corpseRemoved || o.armyMan || o.crimeMan || o.populationDisabled) return;
            Stand(o, new Vector3(sq.x, 0f, sq.z) / U, sq.yaw, 100f, false);
            o.noticed = false; o.cityPlaced = sq.cityPlaced;
            if (sq.van == null) return;
            if (!sq.van.passengers.Contains(o)) sq.van.passengers.Add(o);
            o.vanPassenger = true; o.returning = false;
        }
        /// <summary>
        /// Ends the job: everyone is returned immediately, the units are forgotten and the rules
        /// are dropped.
        /// </summary>
        public void Now()
        {
            AllBack();
            _units.Clear();
            RulesOff();
        }
        // A unit gone home turns up again for the next one with its posts free.
        public void Again()
        {
            // Unlike Now, units and rules are kept.
            AllBack();
            foreach (var u in _units) System.Array.Clear(u.used, 0, u.used.Length);
            _hireAt = 0f;
        }
        /// <summary>
        /// Returns all men and restores every pending spot of this instance at once, without
        /// waiting for them to be out of view.
        /// </summary>
        void AllBack()
        {
            _walks.Clear();
            for (int i = _men.Count - 1; i >= 0; i--) if (Mine(_men[i]) || Orphan(_men[i])) GiveBack(_men[i]);
            _men.Clear();
            // Snapshot keys first so StandAtSquare's removal does not break the enumeration.
            _standing.Clear();
            foreach (var e in _toSquare) if (ReferenceEquals(e.Value.by, this)) _standing.Add(e.Key);
            foreach (var o in _standing) StandAtSquare(o, _toSquare[o]);
            _standing.Clear();
        }

        /// <summary>
        /// A scripted group with a look, a default yaw in degrees and posts in metres; used marks
        /// filled posts.
        /// </summary>
        sealed class Unit
        {
            public string name;
            public SwingArmyBodies.Look look;
            public float yaw;
            public System.Collections.Generic.List<Vector3> posts;
            public bool[] used;
        }
        /// <summary>
        /// One hired opponent, with his unit index, the square he came from and the look he wears.
        /// </summary>
        sealed class Man
        {
            public SwingOpponent o;
            public int unit;
            public Square square;
            public bool over;   // the unit is dismissed: fighting on through it, then walking home
            public bool lost;   // gone far off: out of the count
            public SwingArmyBodies.Look look;
        }
        /// <summary>
        /// A route in progress: remaining points in metres, walk speed, and the best distance to
        /// the current target in world units along with the time it was reached.
        /// </summary>
        sealed class Walk
        {
            public SwingOpponent o;
            public System.Collections.Generic.Queue<Vector3> left;
            public float pace;
            public float best = float.MaxValue;
            public float bestAt;
        }
        /// <summary>
        /// An opponent's original spot in world units and yaw in degrees, flags for whether he
        /// stood, was parked or was city placed, his van if any, and the instance that owns the
        /// entry.
        /// </summary>
        sealed class Square
        {
            public float x, z, yaw;
            public bool stood, parked, cityPlaced;
            public SwingVan van;
            public SwingJobHands by;
        }
        /// <summary>
        /// Unscaled time before which non-cut hires are refused.
        /// </summary>
        float _hireAt;
        /// <summary>
        /// Unscaled time of the next Eyes pass.
        /// </summary>
        float _lookAt;
    }
}
