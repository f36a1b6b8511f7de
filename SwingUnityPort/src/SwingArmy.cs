using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The registry of the chapter's enemy units. A unit is a set of POSTS in the world, each with
    /// a position, a facing and a kind, and each post is one man. A post waits until it is needed:
    /// its man is made real from the body pool (SwingArmyBodies) when a turn, a threat, a caller or
    /// an owed post asks for him and nobody would see him pop in. When he falls his post is dead and
    /// Fell reports the cause. At most UpCap men are up at once (ThreatCap under a threat), less the
    /// posts of a reserved unit.
    ///
    /// A waiting post may be drawn as a FIGURE (a stand-in) while RanksOn: figures are geometry,
    /// flash now and then, go prone under a threat nobody can answer, and are made real in place.
    /// A unit can march its waiting posts along a fixed path (March, StepMarches).
    /// Trucks are registered here too, and a wrecked truck is reported through TruckWrecked.
    /// </summary>
    public static class SwingArmy
    {
        // ---------- the counted layer: posts, and the men standing on them ----------

        public enum Kind { Foot, Armour }

        public enum State { Waiting, Real, Dead }

        public const int StepWayOut = 31, StepYard = 32, StepBridge = 33, StepFly = 34;

        public const byte PoseAim = 0, PoseMarchA = 1, PoseMarchB = 2, PoseProne = 3;

        /// <summary>One post: a man, or a stand-in for him, that comes up and goes down again.</summary>
        public sealed class Slot
        {
            public int id;
            public int unit;
            public Kind kind;
            public State state;
            public Vector3 at;          // metres: the centre of where the man stands
            public float yaw;
            public SwingOpponent man;   // the pool man standing here, while Real
            public bool figure;         // waiting: drawn as a stand-in
            public bool prone;          // a waiting figure gone to ground under a threat
            public bool pinned;         // copied to the man
            public bool holdFire;
            public bool counted;        // stays in the room's number
            public byte pose;           // standing figures: aim, or a step of the march
            internal float along;       // this post's place along its unit's march
            internal float lateral;     // and across its line
            internal float placedAt;    // when the man there was made: a fresh one is not swapped out at once
            internal bool floorChecked; // the man's floor reading has been done since he was made
            public float flash = -9f;   // when the figure here last fired
            internal float threatT = -9f;
        }

        private sealed class Unit
        {
            public string name;
            public Kind kind;
            public bool figures;
            public bool counted; // in the room's count
            public bool pin, hold, ease;
            public SwingArmyBodies.Look look;
            public int first, count;     // the posts, in the registry's order
            // force march along a fixed path:
            public List<Vector3> path;
            public float[] cum;          // distance along to each point
            public float speed;          // m/s
            public float head;           // distance along where the front of it is
            public float realPast;       // waiting posts behind this distance are left to the turn
            public bool marching, halted;
            public bool forced = true;
        }

        public static bool Active, RanksOn = true;
        public static string Cause;      // who killed the man who just went: set by whoever kills, read by Fell handlers
        public static bool Police { get; private set; } // his side: the police, or the militia

        private static void Log(string s) => UnityEngine.Debug.Log("[SWING] army · " + s);

        // How many are up at once when he is not under a threat, and how many when he is.
        public static int UpCap = 16, ThreatCap = 22;

        private static readonly List<Slot> _slots = new List<Slot>(128);
        private static readonly List<Unit> _units = new List<Unit>(16);
        private static readonly List<SwingVan> _trucks = new List<SwingVan>(4);
        private static readonly List<SwingVan> _burning = new List<SwingVan>(4);
        public static readonly List<Vector3> Arrivals = new List<Vector3>(4);
        private static bool _begun;
        private static string _room;
        private static float _roomAt, _waveAt, _lastKillAt, _turnAt;
        private static int _wave;
        private static Vector3 _spot;
        private static Runner _runner;
        private static SwingPlayerMotor _him;
        private static SwingOpponentDirector _dirE;
        private static bool _enemiesHeld, _enemiesWere = true;
        private static float _dirAt = -9f;
        private static float _swapAt = -9f;
        private static int _reserved, _reserveUnit = -1;
        private static bool _standIns = true, _reconcile;
        private static float _reconcileAt;
        private static float _owedAt;
        private static float _deferSaid;

        /// <summary>How many counted posts are not dead: the men up and the men still to come.</summary>
        public static int Left
        {
            get
            {
                int n = 0;
                for (int i = 0; i < _slots.Count; i++)
                    if (_slots[i].counted && _slots[i].state != State.Dead) n++;
                return n;
            }
        }

        /// <summary>How many of one unit's posts are not dead.</summary>
        public static int LeftIn(int unit)
        {
            if (unit < 0 || unit >= _units.Count) return 0;
            var u = _units[unit];
            int n = 0;
            for (int i = u.first; i < u.first + u.count; i++)
                if (_slots[i].state != State.Dead) n++;
            return n;
        }

        public static int Up
        {
            get
            {
                int n = 0;
                for (int i = 0; i < _slots.Count; i++) if (IsUp(_slots[i])) n++;
                return n;
            }
        }

        /// <summary>Every counted post the registry has.</summary>
        public static int Total
        {
            get
            {
                int n = 0;
                for (int i = 0; i < _slots.Count; i++) if (_slots[i].counted) n++;
                return n;
            }
        }

        /// <summary>Every post of every unit, read only.</summary>
        public static IReadOnlyList<Slot> Slots => _slots;

        /// <summary>How many waiting posts are drawn as figures.</summary>
        public static int Figures
        {
            get
            {
                if (!RanksOn) return 0;
                int n = 0;
                for (int i = 0; i < _slots.Count; i++)
                    if (_slots[i].state == State.Waiting && _slots[i].figure) n++;
                return n;
            }
        }

        /// <summary>How many counted posts are still waiting to be made.</summary>
        public static int Waiting
        {
            get
            {
                int n = 0;
                for (int i = 0; i < _slots.Count; i++)
                    if (_slots[i].counted && _slots[i].state == State.Waiting) n++;
                return n;
            }
        }

        /// <summary>Keep a unit's waiting posts out of the turn's cap. A unit out of range turns
        /// the rule off.</summary>
        public static void Reserve(int unit)
        {
            _reserveUnit = unit >= 0 && unit < _units.Count ? unit : -1;
            _reserved = 0;
            if (_reserveUnit < 0) return;
            var u = _units[_reserveUnit];
            for (int i = u.first; i < u.first + u.count; i++)
                if (_slots[i].state == State.Waiting) _reserved++;
            Log($"reserve: {_reserved} places kept for the {u.name} (the turn fills to {Mathf.Max(0, UpCap - _reserved)}, a threat to {Mathf.Max(0, ThreatCap - _reserved)}, until they are out)");
        }
        public static int Reserved => _reserved;

        /// <summary>A man's number within his unit, counted from 0; -1 when he has no place.</summary>
        public static int ManNo(Slot s)
        {
            if (s == null || s.unit < 0 || s.unit >= _units.Count) return -1;
            return s.id - _units[s.unit].first;
        }

        public static string UnitName(int unit) => unit >= 0 && unit < _units.Count ? _units[unit].name : null;

        public static Slot SlotOf(SwingOpponent o)
        {
            if (o == null || o.armySlot < 0 || o.armySlot >= _slots.Count || _slots[o.armySlot].man != o) return null;
            return _slots[o.armySlot];
        }

        /// <summary>One unit's forcing switch.</summary>
        public static void SetForced(int unit, bool on)
        {
            if (unit >= 0 && unit < _units.Count) _units[unit].forced = on;
        }

        /// <summary>Is this army man's unit forced? An army man without a known unit counts as forced.</summary>
        public static bool Forced(SwingOpponent o)
        {
            if (o == null || !o.armyMan) return false;
            var s = SlotOf(o);
            return s == null || s.unit < 0 || s.unit >= _units.Count || _units[s.unit].forced;
        }

        /// <summary>A man is up when his post is real and his body lives.</summary>
        private static bool IsUp(Slot s) => s.state == State.Real && s.man != null && !s.man.Dead;

        /// <summary>A post died, with the cause.</summary>
        public static event Action<Slot, string> Fell;

        /// <summary>A registered truck was wrecked.</summary>
        public static event Action<SwingVan> TruckWrecked;

        // ---------- rooms and waves ----------

        public static string Room => _room;
        public static float RoomT => _room != null ? Time.time - _roomAt : 0f;
        public static int Wave => _wave;
        public static float WaveT => _wave > 0 ? Time.time - _waveAt : 0f;
        /// <summary>Where the fight is right now (Spotlight).</summary>
        public static Vector3 SpotlightPoint => _spot;

        /// <summary>Open the registry for a side: caps by platform, the rules indoors, the body pool
        /// warmed, and the frame runner found or made.</summary>
        public static void Begin(bool police)
        {
            try
            {
                // A second Begin only switches sides; caps, runner and pool stay as they are.
                if (_begun)
                {
                    if (Police != police)
                    {
                        Police = police;
                        if (SwingArmyRules.On) SwingArmyRules.NoCredit = police;
                    }
                    return;
                }
                _begun = true;
                Active = true;
                Police = police;
                bool phone = Application.platform == RuntimePlatform.Android;
                // Android runs with lower caps, 10 up and 14 under a threat, against 16 and 22
                // elsewhere.
                UpCap = phone ? 10 : 16;
                ThreatCap = phone ? 14 : 22;
                SwingArmyRules.Indoors();
                SwingArmyBodies.Open();
                SwingArmyBodies.Warm(police);
                if (_runner == null)
                {
                    _runner = UnityEngine.Object.FindFirstObjectByType<Runner>();
                    if (_runner == null)
                    {
                        var go = new GameObject("SwingArmy");
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        _runner = go.AddComponent<Runner>();
                    }
                }
                _room = null;
                _wave = 0;
                float now = Time.time;
                _turnAt = now; _lastKillAt = now; _waveAt = now; _roomAt = now;
                _testUnit = -1;
                _reserveUnit = -1;
                _reserved = 0;
                Log($"up: {(police ? "the police (the villain path)" : "the militia (the hero path)")}, {SwingArmyBodies.Count} bodies, {UpCap} up at most ({ThreatCap} under a threat)");
                if (SwingWebLab.Int("armyfloors", 0) == 1 && !_testedFloors) { _testedFloors = true; FloorTest(); }
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[SWING] army · Begin threw: " + e); }
        }

        /// <summary>Close the registry: rules reset, trucks and posts cleared, bodies back to the
        /// pool, caps back to their defaults. Safe to call when nothing was opened.</summary>
        public static void Clear() => ClearNow(unseen: false);
        /// <summary>Whether a whole-screen cover (title card, save, home screen) is up.</summary>
        public static bool Covered => SwingTitleCard.Black || SwingSaveGame.Busy || SwingHomeScreen.Active;
        /// <summary>Clear, out of the player's sight unless the screen is covered.</summary>
        public static void ClearUnseen() => ClearNow(unseen: !Covered);

        /// <summary>Whether any waiting figure is within sight.</summary>
        public static bool FigureSeen()
        {
            if (!RanksOn) return false;
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                if (s.state == State.Waiting && s.figure
                    && !SwingBystanders.OutOfSight(s.at * SU, 1.8f)) return true;
            }
            return false;
        }

        private static void ClearNow(bool unseen)
        {
            try
            {
                SwingArmyRules.Reset();
                SwingArmyAim.Unmark();
                Cause = null;
                if (_enemiesHeld)
                {
                    _enemiesHeld = false;
                    if (_dirE != null) _dirE.enemiesEnabled = _enemiesWere;
                }
                _reserveUnit = -1; _reserved = 0;
                // Nothing opened: only the options end and the bodies go back, leaving the
                // counters and caps as they were.
                if (!_begun && _slots.Count == 0 && _trucks.Count == 0)
                {
                    SwingArmyOptions.End();
                    SwingArmyBodies.Restore(unseen); // no-op when never warmed
                    return;
                }
                int posts;
                try { if (unseen) SwingArmyTrucks.ClearUnseen(); else SwingArmyTrucks.Clear(); }
                catch (Exception e) { UnityEngine.Debug.LogError("[SWING] army · the trucks' Clear threw: " + e); }
                _trucks.Clear();
                _burning.Clear();
                posts = _slots.Count;
                _slots.Clear();
                _units.Clear();
                Arrivals.Clear();
                _owed.Clear();
                if (_spawns > 0) Log($"made real in all: {_spawns}, {_spawnsSeen} of them popping in where he could see");
                _spawns = _spawnsSeen = 0;
                // Handlers are dropped with the registry, so subscribers must add themselves again
                // after the next Begin.
                Fell = null;
                TruckWrecked = null;
                SwingArmyBodies.Restore(unseen);
                SwingOpponentAI.CrookAlarm = false;
                _begun = false;
                Active = false;
                _room = null;
                _wave = 0;
                UpCap = 16;
                ThreatCap = 22;
                RanksOn = true;
                _standIns = true;
                _reconcile = false;
                SwingArmyOptions.End();
                Log($"cleared: {posts} slots gone, every body back with the city, the rules the game's own");
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[SWING] army · Clear threw: " + e); }
        }

        // ---------- units, and the men standing on them ----------

        /// <summary>Add a unit: one waiting post per position, all facing yaw, in the given order
        /// (front first). Returns the unit's index.</summary>
        public static int AddUnit(string name, Kind kind, IList<Vector3> posts, float yaw, bool figures, bool counted = true)
        {
            var u = new Unit { name = name ?? "unit " + _units.Count, kind = kind, figures = figures, counted = counted };
            u.first = _slots.Count;
            u.count = posts?.Count ?? 0;
            // An uncounted unit always gets the militia looks, whichever side is on.
            bool police = counted && Police;
            u.look = kind == Kind.Armour
                ? (police ? SwingArmyBodies.Look.Swat : SwingArmyBodies.Look.Armour)
                : (police ? SwingArmyBodies.Look.Police : SwingArmyBodies.Look.CrewHelmet);
            var id = _units.Count;
            _units.Add(u);
            for (int i = 0; i < u.count; i++)
                _slots.Add(new Slot
                {
                    id = _slots.Count, unit = id, kind = kind,
                    state = State.Waiting, at = posts[i], yaw = yaw, figure = figures, counted = counted,
                    pose = PoseAim,
                });
            Log($"unit {u.name}: {u.count} posts, 0 real, {u.count} waiting" + (figures ? " (figures)" : "") + (counted ? "" : " (not in the count)"));
            return id;
        }

        /// <summary>Put a unit's dead posts back to waiting: first those that never had a body,
        /// and only when there are none, those whose man died. Returns how many are back.</summary>
        public static int Rearm(int unit)
        {
            if (unit < 0 || unit >= _units.Count) return 0;
            var u = _units[unit];
            int fresh = 0;
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                // Posts that died with no body are rearmed first; posts whose man died are used
                // only when none of the first kind exist, and then lose their body and its slot
                // link.
                if (s.state == State.Dead && s.man == null)
                { s.state = State.Waiting; s.prone = false; s.floorChecked = false; s.threatT = -9f; fresh++; }
            }
            if (fresh > 0) return fresh;
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                if (s.state == State.Dead && s.man != null)
                {
                    // The body keeps its slot id only if it still points at this post; it may
                    // already serve another.
                    if (s.man.armySlot == s.id) s.man.armySlot = -1;
                    s.man = null; s.state = State.Waiting; s.prone = false; s.floorChecked = false; s.threatT = -9f; fresh++;
                }
            }
            return fresh;
        }

        /// <summary>Whether any post of this unit is still waiting.</summary>
        public static bool AnyWaiting(int unit)
        {
            if (unit < 0 || unit >= _units.Count) return false;
            var u = _units[unit];
            for (int i = u.first; i < u.first + u.count; i++)
                if (_slots[i].state == State.Waiting) return true;
            return false;
        }

        public static void SetLook(int unit, SwingArmyBodies.Look look)
        {
            if (unit >= 0 && unit < _units.Count) _units[unit].look = look;
        }

        public static SwingArmyBodies.Look LookOf(int unit)
        {
            if (unit < 0 || unit >= _units.Count) return Police ? SwingArmyBodies.Look.Swat : SwingArmyBodies.Look.CrewHelmet;
            return _units[unit].look;
        }

        /// <summary>Call this much of a unit forward: men up to that count, from the front of the
        /// line. Posts in his view are owed till he looks away.</summary>
        public static void Man(int unit, int most, bool pinned, bool holdFire)
        {
            if (unit < 0 || unit >= _units.Count) return;
            var u = _units[unit];
            u.pin = pinned;
            u.hold = holdFire;
            int up = 0, owed = 0;
            for (int i = u.first; i < u.first + u.count; i++) if (IsUp(_slots[i])) up++;
            for (int i = u.first; i < u.first + u.count && up < most; i++)
            {
                var s = _slots[i];
                if (s.state != State.Waiting) continue;
                // A post in his view takes a place in the count and is owed; PayOwed makes it real
                // once he looks away, so the loop does not call the next post forward in its
                // stead.
                if (InHisView(s.at)) { owed++; up++; continue; } // a post he can see is made when he looks away
                var m = SwingArmyBodies.Free();
                if (m == null) break;
                Promote(s, m, pinned, holdFire, null);
                up++;
            }
            if (owed > 0)
            {
                // A unit keeps the larger of its old and new owed counts, so posts still owed from
                // an earlier call are not owed twice.
                _owed[unit] = Mathf.Max(_owed.TryGetValue(unit, out var had) ? had : 0, owed);
                Log($"unit {u.name}: {owed} posts in his view, owed till he looks away");
            }
            int r = 0, wt = 0;
            for (int i = u.first; i < u.first + u.count; i++)
                if (_slots[i].state == State.Real) r++; else if (_slots[i].state == State.Waiting) wt++;
            Log($"unit {u.name}: {u.count} posts, {r} real, {wt} waiting");
        }

        public static SwingOpponent ManNext(int unit, bool pinned, bool holdFire) => ManNext(unit, pinned, holdFire, false);

        /// <summary>Make the first waiting post of a unit real. Posts in his view are skipped unless
        /// fromSource. Null when none could be made.</summary>
        public static SwingOpponent ManNext(int unit, bool pinned, bool holdFire, bool fromSource)
        {
            if (unit < 0 || unit >= _units.Count) return null;
            var u = _units[unit];
            bool framed = false;
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                if (s.state != State.Waiting) continue;
                // Posts in his view are passed over so a later post out of view can be made first;
                // only when none is made is the unit reported as deferred.
                if (!fromSource && InHisView(s.at)) { framed = true; continue; }
                var m = SwingArmyBodies.Free();
                if (m == null) return null;
                Promote(s, m, pinned, holdFire, null, how: fromSource ? "source" : null);
                return m;
            }
            if (framed) Deferred(u);
            return null;
        }

        /// <summary>Make the first waiting post of a unit real at a given point, the post keeping
        /// its own place. Null when the point is in his view.</summary>
        public static SwingOpponent ManNextAt(int unit, Vector3 at, bool pinned, bool holdFire)
        {
            if (unit < 0 || unit >= _units.Count || InHisView(at)) return null;
            var u = _units[unit];
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                if (s.state != State.Waiting) continue;
                var m = SwingArmyBodies.Free();
                if (m == null) return null;
                var cameFrom = s.at;
                var fromYaw = s.yaw;
                Promote(s, m, pinned, holdFire, at, how: "a way in");
                // The man stands at the given point, but the post's own place and yaw are put
                // back, so Rearm and the march still use the post.
                s.at = cameFrom; s.yaw = fromYaw; // the post keeps its place
                return m;
            }
            return null;
        }

        /// <summary>Whether a point (metres) can be seen from the main camera: any of a few heights
        /// over the ground there inside the viewport with nothing solid in between. Loose bodies,
        /// glass and his own colliders do not hide it.</summary>
        public static bool InHisView(Vector3 atMetres)
        {
            var cam = Camera.main;
            if (cam == null) return false;
            var eye = cam.transform.position;
            Him(out _);
            var foot = atMetres;
            // The post's floor is taken from the ground under it, searching down from 8 units over
            // its height, so the sight test starts at his feet on the real floor.
            foot.y = SwingCityBoxes.GroundHeightAt(foot.x * SU, foot.z * SU, foot.y * SU + 8f) / SU;
            for (int i = 0; i < SightUps.Length; i++)
            {
                var p = foot + Vector3.up * SightUps[i];
                var vp = cam.WorldToViewportPoint(p);
                // Points behind the camera or more than 4% past the viewport edge are skipped; a
                // small margin counts a man just off screen as in view.
                if (vp.z <= 0.05f || vp.x < -0.04f || vp.x > 1.04f || vp.y < -0.04f || vp.y > 1.04f) continue;
                var ray = p - eye;
                float dist = ray.magnitude;
                // A point within 5 cm of the camera counts as seen without a ray.
                if (dist < 0.05f) return true;
                // Layer 2 (Ignore Raycast) and triggers are left out; up to 16 hits are read, so
                // with more hits a blocker past the sixteenth is missed.
                int hits = Physics.RaycastNonAlloc(eye, ray / dist, _sight, dist - 0.05f, ~(1 << 2), QueryTriggerInteraction.Ignore);
                bool blocked = false;
                for (int h = 0; h < hits && !blocked; h++)
                {
                    var c = _sight[h].collider;
                    if (c == null) continue;
                    var rb = c.attachedRigidbody;
                    // Only static or kinematic colliders hide a point; loose props moving about do
                    // not.
                    if (rb != null && !rb.isKinematic) continue;
                    if (c.GetComponent<SwingApartmentGlass>() != null) continue;
                    if (_him != null && c.transform.IsChildOf(_him.transform)) continue;
                    blocked = true;
                }
                if (!blocked) return true;
            }
            return false;
        }

        /// <summary>Said at most every two seconds: the unit's next posts are in his view.</summary>
        private static void Deferred(Unit u)
        {
            if (Time.time < _deferSaid) return;
            _deferSaid = Time.time + 2f;
            Log($"unit {u.name}: its next posts are in his view: nobody made till he looks away");
        }

        /// <summary>Make the owed posts real where they stand, a few times a second, once they are
        /// out of his view.</summary>
        private static void PayOwed(float now)
        {
            if (_owed.Count == 0 || now < _owedAt) return;
            _owedAt = now + 0.25f;
            _owedKeys.Clear();
            _owedKeys.AddRange(_owed.Keys);
            foreach (int unit in _owedKeys)
            {
                int owed = _owed[unit];
                // A unit index past the list, as after Clear, is dropped from the owed table.
                if (unit < 0 || unit >= _units.Count) { _owed.Remove(unit); continue; }
                var u = _units[unit];
                // Owed posts are made a quarter second apart at most; those still in view or with
                // no free body stay owed for the next pass.
                for (int i = u.first; i < u.first + u.count && owed > 0; i++)
                {
                    var s = _slots[i];
                    if (s.state != State.Waiting || InHisView(s.at)) continue;
                    var m = SwingArmyBodies.Free();
                    if (m == null) break;
                    Promote(s, m, u.pin, u.hold, null, how: "post, owed");
                    owed--;
                }
                if (owed <= 0) _owed.Remove(unit); else _owed[unit] = owed;
            }
        }

        /// <summary>Every counted waiting post made real at once where there is a place for it.
        /// Returns how many came up.</summary>
        public static int ManAll()
        {
            int made = 0;
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                if (!s.counted || s.state != State.Waiting) continue;
                var into = PlaceFor(s);
                // A post with no hidden spot that is not a drawn figure is skipped, and the scan
                // goes on to the next post.
                if (into == null && !(RanksOn && s.figure)) continue; // nothing hidden to put him in — try another post
                var m = SwingArmyBodies.Free();
                // When the pool runs out no later post is tried.
                if (m == null) break;
                Promote(s, m, false, false, into);
                made++;
            }
            if (made > 0) Log($"{made} more made real at once ({Left} left)");
            return made;
        }

        /// <summary>Whether the stand-ins are wanted, as last set.</summary>
        public static bool StandInsWanted => _standIns;

        /// <summary>Show or hide one unit's waiting men as figures.</summary>
        public static void ShowFigures(int unit, bool on)
        {
            if (unit < 0 || unit >= _units.Count) return;
            var u = _units[unit];
            u.figures = on;
            int left = 0;
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                if (s.state != State.Waiting) continue;
                s.figure = on && (!RanksOn || _standIns);
                left++;
                if (!on) { s.prone = false; s.pose = PoseAim; }
            }
            Log($"unit {u.name}: {left} waiting " + (on ? (RanksOn && !_standIns ? "on by turn, out of his view (the stand-ins are off)" : "shown as figures, on by turn") : "kept off stage"));
        }

        /// <summary>Turn the stand-ins on or off. At staging the switch is set at once; otherwise the
        /// figures change only out of his view (Reconcile).</summary>
        public static void StandIns(bool on, bool atStaging)
        {
            if (atStaging)
            {
                _standIns = on;
                _reconcile = false;
                RanksOn = on;
                return;
            }
            if (on == _standIns) return;
            _standIns = on;
            if (on && !RanksOn)
            {
                for (int i = 0; i < _units.Count; i++)
                {
                    var u = _units[i];
                    if (!u.figures) continue;
                    for (int j = u.first; j < u.first + u.count; j++)
                        if (_slots[j].state == State.Waiting) _slots[j].figure = false;
                }
                RanksOn = true;
            }
            _reconcile = true;
            Log("stand-ins " + (on ? "ON: each waiting man is drawn at his post once it is out of his view" : "OFF: the figures in his view stay until each is made real or he looks away; the rest come on out of his view"));
            Reconcile();
        }

        /// <summary>Bring the figures to match the stand-in switch, but only where he cannot see.
        /// Runs again from Tick until nothing is left to change.</summary>
        private static void Reconcile()
        {
            _reconcileAt = Time.unscaledTime + 0.25f;
            if (!_reconcile) return;
            bool viewed = false;
            int moved = 0;
            for (int i = 0; i < _units.Count; i++)
            {
                var u = _units[i];
                if (!u.figures) continue;
                for (int j = u.first; j < u.first + u.count; j++)
                {
                    var s = _slots[j];
                    // Only posts whose drawn state differs from the switch are touched, and only
                    // out of his view; any left in view keeps _reconcile on for another pass.
                    if (s.state != State.Waiting || s.figure == _standIns) continue;
                    if (!SwingBystanders.HiddenFromView((s.at + Vector3.up * 1.2f) * SU)) { viewed = true; continue; }
                    s.figure = _standIns;
                    moved++;
                    if (!_standIns) { s.prone = false; s.pose = PoseAim; s.threatT = -9f; }
                }
            }
            if (moved > 0) Log($"stand-ins: {moved} {(_standIns ? "men drawn as figures at their posts" : "figures gone")}, out of his view" + (viewed ? " (more to follow as he looks away)" : ""));
            if (viewed) return;
            _reconcile = false;
            if (!_standIns && RanksOn)
            {
                // RanksOn goes off only when no figure is left in his view, so he never sees a
                // figure vanish.
                RanksOn = false; // every man he sees from here on is a man
                Log("stand-ins: none is left standing: every man he sees from here on is real");
            }
        }

        /// <summary>Make up to most of a unit's waiting posts real at hidden spots, within the cap.
        /// Returns how many came up.</summary>
        public static int ManHidden(int unit, int most)
        {
            if (unit < 0 || unit >= _units.Count || most <= 0) return 0;
            var u = _units[unit];
            int up = Up;
            int made = 0;
            int have = UpCap - ReservedNow();
            // The reserved unit fills up to the threat cap, the others to the turn cap less its
            // kept places.
            if (unit == _reserveUnit) have = ThreatCap;
            for (int i = u.first; i < u.first + u.count && made < most && up < have; i++)
            {
                var s = _slots[i];
                if (s.state != State.Waiting) continue;
                var atLean = HiddenFor(s);
                // The hidden spot search runs from the same man, so once it fails the rest of the
                // unit is not tried.
                if (atLean == null) break; // there is nowhere out of his sight left this way
                var m = SwingArmyBodies.Free();
                if (m == null) break;
                Promote(s, m, false, false, atLean);
                made++;
                up++;
            }
            if (made > 0) Log($"unit {u.name}: {made} brought on out of his frame ({Left} left, {up} up)");
            return made;
        }

        /// <summary>Clear pins and holds on a unit.</summary>
        public static void Free(int unit)
        {
            if (unit < 0 || unit >= _units.Count) return;
            var u = _units[unit];
            u.pin = false;
            u.hold = false;
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                s.pinned = false;
                s.holdFire = false;
                if (IsUp(s))
                {
                    bool wasHeld = s.man.armyHold;
                    s.man.armyPin = false;
                    s.man.armyHold = false;
                    // A man held while standing is set to circle with a short random delay, so a
                    // unit let go does not all fire on the same frame.
                    if (wasHeld && s.man.state == "stand")
                    {
                        // Let go of the gun and it finally gets to shoot.
                        s.man.aiMode = "circle";
                        s.man.attackCool = UnityEngine.Random.Range(0.1f, 1.4f);
                    }
                }
            }
        }

        /// <summary>Set or clear the pin on a unit.</summary>
        public static void Pin(int unit, bool on)
        {
            if (unit < 0 || unit >= _units.Count) return;
            var u = _units[unit];
            u.pin = on;
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                s.pinned = on;
                if (IsUp(s)) s.man.armyPin = on;
            }
        }

        /// <summary>Set or clear easing on a unit's men.</summary>
        public static void Ease(int unit, bool on)
        {
            if (unit < 0 || unit >= _units.Count) return;
            var u = _units[unit];
            u.ease = on;
            for (int i = u.first; i < u.first + u.count; i++)
                if (IsUp(_slots[i])) _slots[i].man.armyEase = on;
        }

        /// <summary>Set or clear the fire-hold on a unit; a man let go of it starts to fight.</summary>
        public static void Hold(int unit, bool on)
        {
            if (unit < 0 || unit >= _units.Count) return;
            var u = _units[unit];
            u.hold = on;
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                s.holdFire = on;
                if (IsUp(s))
                {
                    bool was = s.man.armyHold;
                    s.man.armyHold = on;
                    if (was && !on && s.man.state == "stand")
                    {
                        s.man.aiMode = "circle";
                        s.man.attackCool = UnityEngine.Random.Range(0.1f, 1.4f);
                    }
                }
            }
        }

        /// <summary>Take a unit's men out of the scene for good: bodies vanish, every post dead.</summary>
        public static void Dismiss(int unit)
        {
            if (unit < 0 || unit >= _units.Count) return;
            var u = _units[unit];
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                // A removed corpse is not vanished again.
                if (s.man != null && !s.man.corpseRemoved) SwingArmyBodies.Vanish(s.man);
                s.man = null;
                s.state = State.Dead;
                s.prone = false;
            }
        }

        /// <summary>Send a unit's waiting posts along a path at a speed, each keeping its place along
        /// and across the line. Posts with realPast ahead of them are left to the turn.</summary>
        public static void March(int unit, IList<Vector3> path, float speed, float realPastV)
        {
            if (unit < 0 || unit >= _units.Count || path == null || path.Count < 2) return;
            var u = _units[unit];
            u.path = new List<Vector3>(path);
            u.cum = new float[path.Count];
            for (int i = 1; i < path.Count; i++)
                u.cum[i] = u.cum[i - 1] + Flat(path[i] - path[i - 1]);
            u.speed = Mathf.Max(0f, speed);
            u.head = 0f;
            u.realPast = Mathf.Max(0f, realPastV);
            u.marching = true;
            u.halted = false;
            // where each man is along the line, and across it
            Vector3 forward = Flatten(path[1] - path[0]).normalized;
            // right is forward turned a quarter clockwise seen from above.
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            for (int i = u.first; i < u.first + u.count; i++)
            {
                var s = _slots[i];
                Vector3 d = Flatten(s.at - path[0]);
                s.along = Vector3.Dot(d, forward);
                s.lateral = Vector3.Dot(d, right);
            }
            Log($"unit {u.name}: marching {u.cum[path.Count - 1]:0} m at {speed:0.0} m/s");
        }

        // ---------- trucks ----------

        /// <summary>Register a truck. Registering twice is the same truck.</summary>
        public static int AddTruck(SwingVan v)
        {
            if (v == null) return -1;
            int at = _trucks.IndexOf(v);
            if (at >= 0) return at;
            _trucks.Add(v);
            return _trucks.Count - 1;
        }

        public static SwingVan TruckOf(Collider c)
        {
            if (c == null) return null;
            for (int i = 0; i < _trucks.Count; i++)
            {
                var v = _trucks[i];
                if (v != null && v.root != null && c.transform.IsChildOf(v.root)) return v;
            }
            return null;
        }

        /// <summary>The registered trucks.</summary>
        public static IReadOnlyList<SwingVan> Trucks => _trucks;

        /// <summary>Mark a truck as burning.</summary>
        public static void TruckAlight(SwingVan v) { if (v != null && !_burning.Contains(v)) _burning.Add(v); }

        public static void TruckDown(SwingVan v)
        {
            if (v == null) return;
            TruckAlight(v);
            var h = TruckWrecked;
            if (h != null)
                foreach (Action<SwingVan> d in h.GetInvocationList())
                {
                    try { d(v); }
                    catch (Exception e) { UnityEngine.Debug.LogError("[SWING] army · a TruckWrecked handler threw: " + e); }
                }
        }

        // ---------- rooms, waves and deaths ----------

        /// <summary>The room the player is in: yard, bridge and city take the outdoor rules, the rest
        /// the indoor ones.</summary>
        public static void EnterRoom(string room)
        {
            if (room == _room) return;
            _room = room;
            _roomAt = Time.time;
            if (room == "yard" || room == "bridge" || room == "city") SwingArmyRules.Yard(); else SwingArmyRules.Indoors();
            Log("room: " + room);
        }

        /// <summary>Start a numbered wave. A lower number never lowers the current one.</summary>
        public static void StartWave(int wave)
        {
            if (wave < _wave) Log($"wave {wave} asked while wave {_wave} is on: the number stays {_wave}");
            _wave = Mathf.Max(_wave, wave);
            _waveAt = Time.time;
            _lastKillAt = Time.time; // the stall guard's clock
            Log($"wave {wave}: {Left} left, {Up} up");
        }

        /// <summary>The nearest counted post that is not dead.</summary>
        public static Slot NearestLeft(Vector3 me)
        {
            Slot pick = null;
            float best = float.MaxValue;
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                if (!s.counted || s.state == State.Dead) continue;
                float d = (PosOf(s) - me).sqrMagnitude;
                if (d < best) { best = d; pick = s; }
            }
            return pick;
        }

        /// <summary>Where a man is: his body if his post is not waiting, his post if it is.</summary>
        public static Vector3 PosOf(Slot s)
        {
            if (s == null) return default;
            return s.man != null && s.state != State.Waiting ? s.man.anchor / SU : s.at;
        }

        /// <summary>A real man fell; the cause is Cause if set, else the kind of hit.</summary>
        public static void ManFell(SwingOpponent o, bool bullet)
        {
            var s = SlotOf(o);
            if (s == null || s.state != State.Real) return;
            Died(s, Cause ?? (bullet ? "round" : "hit"));
        }

        /// <summary>A real man died of a named cause.</summary>
        public static void ManDown(SwingOpponent o, string cause)
        {
            var s = SlotOf(o);
            if (s == null || s.state != State.Real) return;
            Died(s, cause ?? "other");
        }

        /// <summary>Kill up to n waiting posts of a unit where they stand, from the back of the file.
        /// Returns how many died.</summary>
        public static int WaitingFell(int unit, int n, string cause)
        {
            if (unit < 0 || unit >= _units.Count || n <= 0) return 0;
            var u = _units[unit];
            int fell = 0;
            for (int i = u.first + u.count - 1; i >= u.first && fell < n; i--)
            {
                var s = _slots[i];
                if (s.state != State.Waiting) continue;
                s.figure = false; s.prone = false;
                Died(s, cause ?? "other"); fell++;
            }
            if (fell > 0) { _reserved = ReservedNow(); Log($"unit {u.name}: {fell} dead where they waited ({cause ?? "other"}; {Left} left)"); }
            return fell;
        }

        /// <summary>Drop whoever had this pool man in the registry: a real post becomes dead, and the
        /// man loses his slot.</summary>
        public static void Forget(SwingOpponent o)
        {
            var s = SlotOf(o);
            if (s == null) return;
            if (s.state == State.Real) s.state = State.Dead;
            s.man = null; o.armySlot = -1;
        }

        private static void Died(Slot s, string cause)
        {
            s.state = State.Dead;
            _lastKillAt = Time.time;
            if (s.man != null) { s.man.armyPin = false; s.man.armyHold = false; }
            var h = Fell;
            if (h != null)
                foreach (Action<Slot, string> d in h.GetInvocationList())
                {
                    try { d(s, cause); }
                    catch (Exception e) { UnityEngine.Debug.LogError("[SWING] army · a Fell handler threw: " + e); }
                }
        }

        // ---------- the posts becoming men ----------

        /// <summary>Make a post real with a pool body: placed at the post (or at, facing him), with
        /// the unit's look and the kind's health, pinned or free, firing or held. If the body was
        /// another post's man, that post is dropped.</summary>
        private static void Promote(Slot s, SwingOpponent body, bool pinned, bool holdFire, Vector3? at, string by = null, string how = null)
        {
            var u = _units[s.unit];
            bool fromStand = s.figure && by != null; // a real over a stand-in, not a post's own arrival
            var took = SlotOf(body);
            // A body taken from another post ends that post: a Real one becomes Dead without a
            // Fell report.
            if (took != null && took != s) { if (took.state == State.Real) took.state = State.Dead; took.man = null; }
            var place = at ?? s.at;
            float face = s.yaw;
            if (at.HasValue && Him(out var hp))
            {
                var d = Flatten(hp - place);
                // Given an explicit point he is faced towards him; under 0.1 m flat apart the
                // post's own yaw is kept, since Atan2 of a near-zero vector gives no direction.
                if (d.sqrMagnitude > 0.01f) face = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; // never faced away
            }
            float health = s.kind == Kind.Armour ? SwingArmyRules.ArmourHealth : SwingArmyRules.FootHealth;
            // A figure made real in place keeps its figure's stance.
            bool arriving = RanksOn && s.figure && !at.HasValue;
            SwingArmyBodies.Place(body, place, face, u.look, health, pinned, holdFire, s.id);
            body.armyEase = u.ease;
            body.armySlot = s.id;
            if (arriving)
            {
                if (s.pose == PoseAim) body.aimPose = 1f;
                if (s.prone) body.crouch = 1f;
            }
            s.state = State.Real;
            s.man = body;
            s.pinned = pinned;
            s.holdFire = holdFire;
            s.prone = false;
            s.flash = Time.time;
            s.placedAt = Time.time;
            s.floorChecked = false;
            // The post moves to where its man was placed; ManNextAt undoes this so its post keeps
            // its place.
            if (at.HasValue) { s.at = place; s.yaw = face; }
            if (fromStand) Promoted(u, by);
            Spawned(s, how ?? (fromStand || (RanksOn && s.figure && !at.HasValue) ? "his stand-in" : (at == null ? "post" : "out of his view (" + (by ?? "rule") + ")")), !fromStand && (!RanksOn || !s.figure || at != null) && InHisView(place));
        }

        private static int _promoFold;

        /// <summary>Promotions from stand-ins are logged at most once a second, folded.</summary>
        private static void Promoted(Unit u, string by)
        {
            _promoFold++;
            // The count still grows while the line is held back, and the next line reports how
            // many were folded into it.
            if (Time.time < _promoAt) return;
            _promoAt = Time.time + 1f;
            Log($"promoted · {u.name} · by {by} · {Up} up" + (_promoFold > 1 ? $" (and {_promoFold - 1} more since the last line)" : ""));
            _promoFold = 0;
        }
        private static float _promoAt = -9f;

        private static readonly float[] SightUps = { 0.12f, 0.45f, 0.9f, 1.35f, 1.8f };
        private static readonly RaycastHit[] _sight = new RaycastHit[16];
        /// <summary>
        /// World units per metre: posts, paths and arrivals are kept in metres and scaled by this
        /// for city, bodies and bystanders; for example a post at 2 m is 13.52 units.
        /// </summary>
        private const float SU = 6.76f;

        private static readonly Dictionary<int, int> _owed = new Dictionary<int, int>();
        private static readonly List<int> _owedKeys = new List<int>(4);

        /// <summary>Where a post's man is made: a drawn figure is made where it stands (null); any
        /// other post needs a hidden spot (HiddenFor).</summary>
        private static Vector3? PlaceFor(Slot s)
        {
            // A figure that is drawn comes up where it stands, which is why callers treat a null
            // here as a place for a figure.
            if (RanksOn && s.figure) return null; // drawn men are made where they stand
            return HiddenFor(s);
        }

        /// <summary>A hidden spot more than 16 m from him: near the arrival point closest to the
        /// post first, else near the post itself. Null when there is none.</summary>
        private static Vector3? HiddenFor(Slot s)
        {
            Him(out var p);
            var best = default(Vector3); float bestSq = float.MaxValue; bool got = false;
            for (int i = 0; i < Arrivals.Count; i++)
            {
                float q = (Arrivals[i] - s.at).sqrMagnitude;
                if (q < bestSq) { bestSq = q; best = Arrivals[i]; got = true; }
            }
            // The arrival point nearest the post is tried first, within 0.5 to 4 of it, then the
            // post itself within 6; either spot must be over 16 m flat from him. The radii go to
            // HiddenSpot as given.
            if (got && SwingArmyBodies.HiddenSpot(best, 0.5f, 4f, out var spot) && Flat(spot - p) > 16f) return spot;
            if (SwingArmyBodies.HiddenSpot(s.at, 0f, 6f, out spot) && Flat(spot - p) > 16f) return spot;
            return null;
        }

        private static bool Him(out Vector3 at)
        {
            if (_him == null) _him = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            at = _him != null ? _him.transform.position : Vector3.zero;
            return _him != null;
        }

        private static int ReservedNow()
        {
            if (_reserveUnit < 0 || _reserveUnit >= _units.Count) return 0;
            var u = _units[_reserveUnit];
            int n = 0;
            for (int i = u.first; i < u.first + u.count; i++)
                if (_slots[i].state == State.Waiting) n++;
            return n;
        }

        // ---------- the per-frame work ----------

        /// <summary>Keep the opponent director's enemies switched on while the registry runs,
        /// remembering the setting they had. The director is looked for at most once a second.</summary>
        private static void HoldEnemies()
        {
            if (_dirE == null)
            {
                if (Time.unscaledTime - _dirAt < 1f) return;
                _dirAt = Time.unscaledTime;
                _dirE = UnityEngine.Object.FindFirstObjectByType<SwingOpponentDirector>();
                if (_dirE == null) return;
            }
            if (!_enemiesHeld)
            {
                _enemiesHeld = true;
                _enemiesWere = _dirE.enemiesEnabled;
                if (!_enemiesWere) UnityEngine.Debug.Log("[SWING] army · enemies were OFF in his settings: on for the chapter");
            }
            // Every frame, not once: a settings load can switch it back off later.
            if (!_dirE.enemiesEnabled) _dirE.enemiesEnabled = true;
        }

        /// <summary>Take the farthest standing man more than 20 m off, out of his view and not near a
        /// burning truck, back to a figure at the spot he stands, and hand over his body. Null when
        /// there is none.</summary>
        private static SwingOpponent TakeFar(Slot forWhom, Vector3 me, float now)
        {
            Slot takes = null; float far = 20f;
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                // Pinned men, men made less than 3 s ago, men of units without figures and
                // uncounted men are never swapped back, so a fresh arrival is not pulled away at
                // once and only units that can be drawn as figures give up a body.
                if (!IsUp(s) || !s.counted || s.pinned || now - s.placedAt < 3f || !_units[s.unit].figures) continue; // 3: a man just made gets his run
                var m = s.man;
                if (m.state != "stand" || m.armyPin || m.dismount) continue;
                var mp = m.anchor / SU;
                float d = Flat(mp - me);
                if (d <= far) continue;
                // The test point is 8 units over his anchor, in the same scaled world units as
                // anchor, not metres.
                if (!SwingBystanders.HiddenFromView(m.anchor + Vector3.up * 8f)) continue;
                bool nearBurn = false;
                for (int b = 0; b < _burning.Count; b++)
                {
                    var v = _burning[b];
                    if (v != null && v.root != null && Flat(v.root.position - mp) < 12f) { nearBurn = true; break; }
                }
                if (nearBurn) continue;
                far = d; takes = s;
            }
            if (takes == null) return null;
            var body = takes.man;
            var wasAt = body.anchor / SU;
            SwingCombatWeb.ClearTarget(body);
            // Clearing armySlot before the body is promoted elsewhere means Promote's SlotOf finds
            // no previous owner, and this post is already Waiting, not Dead.
            body.armyPin = false; body.armyHold = false; body.armySlot = -1;
            // The post goes back to Waiting as a figure where its man stood, so it can be made
            // real again later; floorChecked is set so the next promotion of this post does not
            // repeat the floor reading.
            takes.man = null; takes.state = State.Waiting;
            takes.figure = true; takes.prone = false; takes.pose = PoseAim;
            takes.at = wasAt;
            takes.threatT = -9f;
            takes.floorChecked = true;
            if (body.forward.sqrMagnitude > 0.01f) takes.yaw = Mathf.Atan2(body.forward.x, body.forward.z) * Mathf.Rad2Deg;
            Log($"swapped: {_units[forWhom.unit].name} figure {ManNo(forWhom)} made real, {_units[takes.unit].name} man {ManNo(takes)} ({far:0} m off, out of his frame) back to a figure");
            return body;
        }

        private static readonly List<Slot> _pick = new List<Slot>(64);
        private static readonly List<float> _pickD = new List<float>(64);
        private static readonly List<bool> _pickHis = new List<bool>(64);

        private static void Tick()
        {
            if (!Active) return;
            float now = Time.time, dt = Time.deltaTime;
            HoldEnemies();
            bool haveHim = Him(out var me);
            int up = 0, settled = 0, pending = 0;
            // The reserve is counted again each frame, so the kept places shrink as the reserved
            // unit's posts are made real or die.
            _reserved = ReservedNow();
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                if (s.state == State.Real)
                {
                    // A Real post whose body now carries another slot id was taken by Promote or
                    // TakeFar for another post, so the post is dropped as dead without a Fell
                    // report; checking armySlot keeps one body from being counted on two posts.
                    if (s.man == null || s.man.armySlot != s.id) { s.state = State.Dead; s.man = null; } // his body was taken elsewhere
                    else if (s.man.Dead) Died(s, "other");
                    else { up++; if (!s.man.armyHold || !s.man.armyEase) settled++; }
                }
                else if (s.state == State.Dead)
                {
                    // A dead post lets go of its body once the corpse is removed or the body
                    // serves another post, so Rearm later sees it as a post whose man died rather
                    // than one still holding a body.
                    if (s.man != null && (s.man.corpseRemoved || s.man.armySlot != s.id)) s.man = null;
                }
                else if (s.counted) pending++;
            }
            // Any live man who is not both held and eased sets the crook alarm on his position,
            // scaled back to world units.
            if (settled > 0 && haveHim) { SwingOpponentAI.CrookAlarm = true; SwingOpponentAI.CrookAlarmSite = me * SU; }
            PayOwed(now);
            FloorChecks(now);
            FloorTestCheck(now);
            StepMarches(now, dt);
            // Reconcile runs every 0.25 s of unscaled time; the second test catches a stored time
            // more than a second ahead, as after the unscaled clock restarts, so it cannot stall.
            if (_reconcile && (Time.unscaledTime >= _reconcileAt || _reconcileAt - Time.unscaledTime > 1f)) Reconcile();
            if (!haveHim) return;

            if (RanksOn) Threats(now, me, ref up);

            if (_wave >= 1 && now >= _turnAt)
            {
                _turnAt = now + 0.1f;
                // The timed turn makes at most one man every 0.1 s, and only while the men up are
                // under UpCap less the reserved unit's waiting posts.
                if (up < UpCap - _reserved)
                {
                    var slot = NextInTurn(me);
                    if (slot != null)
                    {
                        var into = PlaceFor(slot);
                        // A post with no hidden spot is made only if it is a drawn figure, which
                        // comes up in place; otherwise the turn skips it this time.
                        if (into != null || (RanksOn && slot.figure))
                        {
                            var m = SwingArmyBodies.Free();
                            if (m != null) { var u1 = _units[slot.unit]; Promote(slot, m, u1.pin, u1.hold, into, "turn"); up++; }
                        }
                    }
                }
            }

            // The stall guard: with a wave on, posts still waiting, fewer than 4 up and no death
            // for 30 s, up to four of the nearest waiting posts are made real with Free(true),
            // ignoring the caps; resetting _lastKillAt makes it wait another 30 s.
            if (_wave >= 1 && pending > 0 && up < 4 && now - _lastKillAt > 30f)
            {
                _lastKillAt = now;
                int put = 0;
                for (int k = 0; k < 4; k++)
                {
                    Slot pick = null;
                    float best = float.MaxValue;
                    for (int i = 0; i < _slots.Count; i++)
                    {
                        var s = _slots[i];
                        if (!s.counted || s.state != State.Waiting) continue;
                        float d = (s.at - me).sqrMagnitude;
                        if (d < best) { best = d; pick = s; }
                    }
                    if (pick == null) break;
                    var m = SwingArmyBodies.Free(true);
                    if (m == null) break;
                    {
                        // A post not drawn as a figure needs a hidden spot; if HiddenFor gives
                        // null it is placed at its own post, possibly in his view.
                        var empty = !RanksOn || !pick.figure;
                        Promote(pick, m, false, false, empty ? HiddenFor(pick) : null, "the stall guard");
                    }
                    put++;
                }
                if (put > 0) Log($"stall guard: no kill for 30 s and {up} up: {put} of the nearest waiting made real ({Left} left)");
            }

            Flashes(now, dt);
            Spotlight(now, me);
        }

        /// <summary>The nearest waiting post of a unit with figures for the turn to make; prone posts
        /// come last, and a marching unit's posts still ahead of realPast are skipped.</summary>
        private static Slot NextInTurn(Vector3 me)
        {
            Slot pick = null;
            float best = float.MaxValue;
            for (int j = 0; j < _slots.Count; j++)
            {
                var s = _slots[j];
                if (s.state != State.Waiting) continue;
                var u2 = _units[s.unit];
                if (!u2.figures) continue;
                // While a column is still marching, posts whose distance along the path (head plus
                // their own place) has not yet reached realPast are left waiting; once halted,
                // every post is open to the turn.
                if (u2.marching && !u2.halted && u2.head + s.along < u2.realPast) continue;
                // Adding 1e9 to a squared distance pushes prone figures last; a standing
                // figure beyond about 31.6 km would sort behind them.
                float d = (s.at - me).sqrMagnitude + (s.prone ? 1e9f : 0f);
                if (d < best) { best = d; pick = s; }
            }
            return pick;
        }

        /// <summary>Waiting figures under a threat — near his aim, near where his aim lands, within
        /// 16 m of him, or by a burning truck — are made real nearest the threat first, up to
        /// ThreatCap. When no body is free, a figure he threatens can take a far man's body
        /// (TakeFar); otherwise it goes prone until the threat has passed.</summary>
        private static void Threats(float now, Vector3 me, ref int up)
        {
            var cam = Camera.main;
            _pick.Clear();
            _pickD.Clear();
            _pickHis.Clear();
            var aim = default(Ray);
            bool haveCam = cam != null;
            bool haveHit = false;
            var hitAt = default(Vector3);
            if (haveCam)
            {
                aim = cam.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
                if (Physics.Raycast(aim, out var hit, 60f, ~(1 << 2), QueryTriggerInteraction.Ignore)) { haveHit = true; hitAt = hit.point; }
            }
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                if (s.state != State.Waiting || !s.figure) continue;
                var chest = s.at + Vector3.up * 1.2f;
                float d = float.MaxValue;
                if (haveCam)
                {
                    var o = chest - aim.origin;
                    float along = Vector3.Dot(o, aim.direction);
                    if (along > 0f && along < 150f)
                    {
                        float off = (o - aim.direction * along).magnitude;
                        if (off < 2.5f) d = off;
                    }
                    // A figure within 10 m of where his aim lands gets 2.5 plus a tenth of that
                    // distance, for example 2.5 + 0.4 = 2.9 at 4 m, so it ranks after figures
                    // right on the aim line.
                    if (haveHit && (chest - hitAt).sqrMagnitude < 100f) d = Mathf.Min(d, 2.5f + (chest - hitAt).magnitude * 0.1f);
                }
                // Within 16 m flat of him the distance is forced to 0, so near figures rank ahead
                // of anything merely in his aim.
                if (Flat(s.at - me) < 16f) d = Mathf.Min(d, 0f);
                // his is taken before the truck check: a figure threatened only by a burning truck
                // may be made real but may not take a far man's body.
                bool his = d != float.MaxValue;
                for (int b = 0; b < _burning.Count; b++)
                {
                    var v = _burning[b];
                    if (v != null && v.root != null && Flat(v.root.position - s.at) < 12f) { d = Mathf.Min(d, 1f); break; }
                }
                if (d == float.MaxValue)
                {
                    // A prone figure stands back up only after 2 s with no threat, since threatT
                    // is refreshed on every frame it is threatened.
                    if (s.prone && now - s.threatT > 2f) { s.prone = false; s.pose = PoseAim; }
                    continue;
                }
                s.threatT = now;
                int at = _pickD.Count;
                while (at > 0 && _pickD[at - 1] > d) at--;
                _pick.Insert(at, s);
                _pickD.Insert(at, d);
                _pickHis.Insert(at, his);
            }
            bool full = false;
            int swaps = 0;
            for (int i = 0; i < _pick.Count; i++)
            {
                var s = _pick[i];
                // Once one Free fails, full stays set and the rest of the list skips the pool, so
                // each of them can only swap or go prone.
                var m = up < ThreatCap - _reserved && !full ? SwingArmyBodies.Free() : null;
                if (m == null) full = true;
                bool swapped = false;
                // A swap only happens for a figure he threatens by aim or nearness (not one
                // threatened only by a truck fire), at most two per frame, and after a failed
                // search it waits 0.25 s before looking again.
                if (m == null && _pickHis[i] && swaps < 2 && now >= _swapAt && _standIns)
                {
                    m = TakeFar(s, me, now);
                    if (m == null) _swapAt = now + 0.25f;
                    else { swapped = true; swaps++; }
                }
                if (m == null)
                {
                    if (!s.prone) { s.prone = true; s.pose = PoseProne; }
                    continue;
                }
                var u = _units[s.unit];
                Promote(s, m, u.pin, u.hold, null, swapped ? "the swap" : "threat");
                // A swapped body leaves another man, so the up count does not grow.
                if (!swapped) up++;
            }
        }

        /// <summary>Move each marching unit's head along its path and its waiting posts with it,
        /// stepping the march pose; a unit halts at the end of its path.</summary>
        private static void StepMarches(float now, float dt)
        {
            for (int i = 0; i < _units.Count; i++)
            {
                var u = _units[i];
                if (!u.marching || u.path == null) continue;
                float end = u.cum[u.cum.Length - 1];
                if (!u.halted)
                {
                    // The head stops at the path's end and the unit halts, switching its figures
                    // from the march steps to aim.
                    u.head = Mathf.Min(end, u.head + u.speed * dt);
                    if (u.head >= end - 0.001f)
                    {
                        u.halted = true;
                        Log($"unit {u.name}: halted, {LeftIn(i)} of {u.count} left");
                    }
                }
                for (int j = u.first; j < u.first + u.count; j++)
                {
                    var s = _slots[j];
                    if (s.state != State.Waiting) continue;
                    PathAt(u, u.head + s.along, out var p, out var dir);
                    var right = new Vector3(dir.z, 0f, -dir.x);
                    s.at = p + right * s.lateral;
                    if (dir.sqrMagnitude > 0.0001f) s.yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                    if (!s.prone)
                        s.pose = u.halted ? PoseAim : (Mathf.Repeat(now * 1.9f + s.id * 0.13f, 1f) < 0.5f ? PoseMarchA : PoseMarchB);
                }
            }
        }

        /// <summary>The point and flat direction at a distance along a unit's path; before its start
        /// the first leg is extended backwards.</summary>
        private static void PathAt(Unit u, float d, out Vector3 p, out Vector3 dir)
        {
            var path = u.path;
            var cum = u.cum;
            int n = path.Count;
            if (d <= 0f)
            {
                dir = Flatten(path[1] - path[0]).normalized;
                p = path[0] + dir * d;
                return;
            }
            for (int i = 1; i < n; i++)
            {
                // A distance past the end falls into the last leg, where Clamp01 holds the point
                // at the final corner.
                if (d <= cum[i] || i == n - 1)
                {
                    // A zero-length leg is stretched to 0.0001 so the division cannot be by zero.
                    float len = Mathf.Max(0.0001f, cum[i] - cum[i - 1]);
                    float t = Mathf.Clamp01((d - cum[i - 1]) / len);
                    p = Vector3.Lerp(path[i - 1], path[i], t);
                    dir = Flatten(path[i] - path[i - 1]).normalized;
                    return;
                }
            }
            p = path[n - 1];
            dir = Flatten(path[n - 1] - path[n - 2]).normalized;
        }

        private static void Flashes(float now, float dt)
        {
            if (_wave < 1 || !RanksOn) return;
            // Each aiming figure flashes with a chance of 0.15 per second, scaled by the frame's
            // delta time.
            float chance = 0.15f * dt;
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                if (s.state == State.Waiting && s.figure && !s.prone && s.pose == PoseAim && UnityEngine.Random.value < chance)
                    s.flash = now;
            }
        }

        /// <summary>Where the fight is: before a wave, drifting between the first and last units'
        /// waiting centroids; during one, mostly the nearest unit's centroid, else him. Eased so it
        /// does not snap.</summary>
        private static void Spotlight(float now, Vector3 me)
        {
            int waiting = 0;
            var spot = me;
            float near = float.MaxValue;
            var centroidMin = me; var centroidMax = me;
            for (int i = 0; i < _units.Count; i++)
            {
                var u = _units[i];
                if (!u.figures) continue;
                var c = Vector3.zero; int n = 0;
                for (int j = u.first; j < u.first + u.count; j++)
                    if (_slots[j].state == State.Waiting) { c += _slots[j].at; n++; }
                if (n == 0) continue;
                c /= n;
                if (waiting == 0) centroidMin = c;
                centroidMax = c;
                waiting++;
                float d = (c - me).sqrMagnitude;
                if (d < near) { near = d; spot = c; }
            }
            Vector3 target;
            if (waiting == 0) target = me;
            else if (_wave < 1) target = Vector3.Lerp(centroidMin, centroidMax, Mathf.PingPong(now * 0.12f, 1f));
            else target = Mathf.Repeat(now, 10f) < 7f ? spot : me;

            // Slew, so the point dwells rather than snapping.
            _spot = Vector3.Lerp(_spot == default ? target : _spot, target, 1f - Mathf.Exp(-Time.deltaTime * 1.5f));
        }

        // ---------- the floor readings ----------

        /// <summary>Logs, at most 30 times, where a freshly made standing man stands against the
        /// floor under his post and the street height: a unit's first man always, and any pinned
        /// man off his floor by more than 0.15 m.</summary>
        private static int _floorLines;
        private static void FloorChecks(float now)
        {
            // After 30 lines no more posts are read until a domain reload resets the count.
            if (_floorLines >= 30) return;
            for (int i = 0; i < _slots.Count; i++)
            {
                var s = _slots[i];
                // A man is read 2 s after he is made, once per promotion; a post that goes back to
                // a figure through TakeFar is marked read.
                if (s.floorChecked || s.state != State.Real || s.man == null || now - s.placedAt < 2f) continue;
                s.floorChecked = true;
                var m = s.man;
                if (m.state != "stand") continue; // dying and lying are the body's own business
                var u = _units[s.unit];
                var anchorU = m.anchor;
                var pU = s.at * SU;
                float under = SwingCityBoxes.GroundHeightAt(pU.x, pU.z, pU.y + 8f) / SU;
                float here = anchorU.y / SU;
                float street = SwingCityBoxes.StreetSurfaceHeightAt(anchorU.x, anchorU.z) / SU;
                bool wrong = s.pinned && Mathf.Abs(here - under) > 0.15f;
                // Only a unit's first post is logged always; others only when pinned and more than
                // 0.15 m off the floor under their post.
                if (i == u.first || wrong)
                {
                    _floorLines++;
                    var zone = SwingDam.ZoneOf(anchorU / SU + Vector3.up);
                    UnityEngine.Debug.Log("[SWING] army · floor check · " + (wrong ? "OFF " : "") + "unit " + u.name + " man " + (i - u.first) + (s.pinned ? " (pinned)" : " (free)") + ": stands at " + here.ToString("0.00") + " m" + (zone != null ? " in " + zone : "") + ", the floor under his post is at " + under.ToString("0.00") + " m, the street's height there " + street.ToString("0.00") + " m");
                }
            }
        }

        private static int _spawns, _spawnsSeen;
        private static void Spawned(Slot s, string how, bool visible)
        {
            _spawns++;
            if (visible && how != "source") _spawnsSeen++;
            var at = s.man != null ? s.man.anchor / SU : s.at;
            Log($"made real · {_units[s.unit].name} man {ManNo(s)} at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0}) by {how} visible={(visible ? "yes" : "no")} ({_spawns} made, {_spawnsSeen} popped in)");
        }

        // ---------- the floor test ----------

        private static bool _testedFloors;
        private static int _testUnit = -1;
        private static float _testAt, _testDeck, _testBay, _testRamp;

        /// <summary>A test unit of up to three posts on the dam's floor-only boxes (the deck, the bay
        /// and the ramp foot), checked five seconds later by FloorTestCheck.</summary>
        public static void FloorTest()
        {
            try
            {
                if (!SwingDam.Built) { Log("floor test: the dam is not built"); return; }
                if (!_begun) Begin(false);
                float deck = SwingDam.ChamberFloorY;
                var bay = default(Vector3); var deckAt = default(Vector3); var ramp = default(Vector3);
                bool haveBay = false, haveDeck = false, haveRamp = false;
                float deckRatio = 0f;
                float bayArea = 0f;
                float rampY = float.MaxValue;
                var boxes = SwingCityBoxes.Boxes;
                for (int i = 0; i < boxes.Count; i++)
                {
                    var b = boxes[i];
                    if (!b.floorOnly) continue;
                    var top = new Vector3(b.x, b.top, b.z) / SU;
                    string zone = SwingDam.ZoneOf(top + Vector3.up);
                    float gap = top.y - deck;
                    float longSide = Mathf.Max(b.w, b.d) / SU, shortSide = Mathf.Min(b.w, b.d) / SU;
                    // The deck: the most elongated long hall box 9 m over the chamber floor.
                    if (zone == "hall" && Mathf.Abs(gap - 9f) < 0.4f && longSide > 6f && longSide / Mathf.Max(0.1f, shortSide) > deckRatio)
                    { deckRatio = longSide / Mathf.Max(0.1f, shortSide); deckAt = top; haveDeck = true; }
                    // The bay: the widest hall box 1.5 m over the chamber floor.
                    if (zone == "hall" && Mathf.Abs(gap - 1.5f) < 0.3f && longSide * shortSide > bayArea)
                    { bayArea = longSide * shortSide; bay = top; haveBay = true; }
                    // The ramp's foot: the lowest corridor box just over the chamber floor.
                    if (zone == "corridorC" && gap > 0.05f && gap < 0.5f && gap < rampY)
                    { rampY = gap; ramp = top; haveRamp = true; }
                }
                var points = new List<Vector3>(3);
                if (haveDeck) points.Add(deckAt);
                if (haveBay) points.Add(bay);
                if (haveRamp) points.Add(ramp);
                Log("floor test: deck " + (haveDeck ? deckAt.ToString("F1") : "not found") + ", bay " + (haveBay ? bay.ToString("F1") : "not found") + ", ramp " + (haveRamp ? ramp.ToString("F1") : "not found"));
                if (points.Count == 0) return;
                // The test unit is uncounted and has no figures, so the turn and stall guard leave
                // it alone.
                int u = AddUnit("floor test", Kind.Foot, points, 0f, false, false);
                Man(u, points.Count, false, true);
                if (haveDeck) Pin(u, false);
                var first = _slots[_units[u].first];
                // Only the deck man is pinned, after the unit's pin was cleared for all three.
                if (haveDeck && first.man != null) { first.man.armyPin = true; first.pinned = true; }
                _testUnit = u; _testAt = Time.time + 5f;
                _testDeck = haveDeck ? deckAt.y : float.NaN;
                _testBay = haveBay ? bay.y : float.NaN;
                _testRamp = haveRamp ? ramp.y : float.NaN;
            }
            catch (Exception e) { UnityEngine.Debug.LogError("[SWING] army · the floor test threw: " + e); }
        }

        private static void FloorTestCheck(float now)
        {
            if (_testUnit < 0 || now < _testAt || _testUnit >= _units.Count) return;
            var u = _units[_testUnit];
            int b = 0;
            float[] want = { _testDeck, _testBay, _testRamp };
            string[] names = { "deck (pinned)", "bay (free)", "ramp foot (free)" };
            for (int k = 0; k < 3; k++)
            {
                if (float.IsNaN(want[k])) continue;
                // b counts only the kinds actually found, so each check lines up with the post
                // added for it in FloorTest.
                var m = _slots[u.first + b++].man;
                if (m == null) { Log("floor test · " + names[k] + ": FAIL, no body was free"); continue; }
                float here = m.anchor.y / SU;
                // Deck and bay must be within 0.15 m of their floor; the ramp foot only must not
                // be more than 0.15 m under it; a ragdoll counts as a fall, not a misplaced body.
                bool ok = m.state == "stand" || m.state == "recover"
                    ? (k < 2 ? Mathf.Abs(here - want[k]) < 0.15f : here >= want[k] - 0.15f)
                    : m.state == "ragdoll"; // tripped: a fall, not a placement
                Log("floor test · " + names[k] + ": " + (ok ? "PASS" : "FAIL") + ", " + m.state + " at " + here.ToString("0.00") + " m, his floor at " + want[k].ToString("0.00") + " m");
            }
            Free(_testUnit); _testUnit = -1;
        }

        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }
        private static Vector3 Flatten(Vector3 v) { v.y = 0f; return v; }

        // ---------- lifecycle ----------

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _slots.Clear();
            _units.Clear();
            _trucks.Clear();
            _burning.Clear();
            Arrivals.Clear();
            _begun = false;
            Active = false;
            RanksOn = true;
            Police = false;
            Cause = null;
            _room = null;
            _wave = 0;
            _runner = null;
            _him = null;
            _spot = default;
            UpCap = 16;
            ThreatCap = 22;
            Fell = null;
            TruckWrecked = null;
            _floorLines = 0;
            _testedFloors = false;
            _testUnit = -1;
            _promoAt = -9f; _promoFold = 0;
            _dirE = null;
            _enemiesHeld = false;
            _enemiesWere = true;
            _dirAt = -9f;
            _swapAt = -9f;
            _reserveUnit = -1;
            _reserved = 0;
            _standIns = true;
            _reconcile = false;
            _reconcileAt = 0;
        }

        private sealed class Runner : MonoBehaviour
        {
            private int _oops;
            private void Update()
            {
                // Only the first throw is logged in full, then one warning every 600 throws, so a
                // fault that repeats each frame does not flood the log while the registry keeps
                // ticking.
                try { Tick(); }
                catch (Exception e) { if (_oops++ == 0) UnityEngine.Debug.LogError("[SWING] army · the registry's frame threw: " + e); else if (_oops % 600 == 0) UnityEngine.Debug.LogWarning("[SWING] army · the registry's frame has thrown " + _oops + " times"); }
            }
            /// <summary>
            /// Cause lives for one frame only: a killer sets it, ManFell reads it in the same
            /// frame, and LateUpdate clears it so a stale cause never labels a later death.
            /// </summary>
            private void LateUpdate() { Cause = null; }
        }
    }
}
