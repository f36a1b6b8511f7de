using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The army's body pool. Bodies are the city's men on foot, borrowed from the director: taken
    /// off the street when the pool is warmed or grown, placed on a post in a look (dressed by the
    /// wardrobe), vanished when they are done with, and all given back to the city by Restore.
    /// Also what each look wears: its outfit set, skin and head gear.
    /// </summary>
    public static class SwingArmyBodies
    {
        public enum Look { Swat, Armour, Police, CrewHelmet, Cop, Militia, Crew, Officer, Guard, Soldier, Detective }

        private const float U = 6.76f;
        /// <summary>How many bodies Warm takes at once.</summary>
        private const int WarmSize = 24;

        /// <summary>The crew's one skin, the dark balaclava.</summary>
        public static readonly Color CrewSkin = new Color(0.1f, 0.095f, 0.09f);

        private sealed class Was
        {
            public string faction, role;
        }

        private static readonly List<SwingOpponent> _pool = new List<SwingOpponent>(64);
        private static readonly Dictionary<SwingOpponent, Was> _was = new Dictionary<SwingOpponent, Was>();
        private static bool _open;

        /// <summary>Bodies in the pool.</summary>
        public static int Count => _pool.Count;

        /// <summary>Open the pool for a fight.</summary>
        public static void Open()
        {
            _open = true;
            _pool.RemoveAll(o => o == null);
        }

        /// <summary>Take the first bodies off the street for a side, ready to be placed.</summary>
        public static void Warm(bool police)
        {
            Grow(WarmSize, int.MaxValue);
            Debug.Log("[SWING] army · bodies warmed for " + (police ? "the police" : "the militia") + ": " + _pool.Count);
        }

        /// <summary>Take more of the city's free men, at most `most` now, until the pool has `want`.</summary>
        public static void Grow(int want, int most)
        {
            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            if (dir == null) return;
            IReadOnlyList<SwingOpponent> men = dir.Opponents;
            for (int i = 0; i < men.Count && _pool.Count < want && most > 0; i++)
            {
                SwingOpponent o = men[i];
                if (o == null || o.armyMan || o.crimeMan || o.armySlot >= 0 || o.carried || o.vanPassenger || _was.ContainsKey(o)) continue;
                _was[o] = new Was { faction = o.faction, role = o.role };
                dir.Vanish(o);
                o.corpseRemoved = true;
                o.armyMan = true;
                o.armySlot = -1;
                _pool.Add(o);
                most--;
            }
        }

        /// <summary>Whether the pool has the bodies asked for.</summary>
        public static bool Grown(int want) => _pool.Count >= want;

        /// <summary>
        /// A body not in use: one off the street, or a fallen one whose corpse is gone (his post
        /// is dropped when he is placed again). With `any`, a body is taken from the city when
        /// none is free. Null when there is none.
        /// </summary>
        public static SwingOpponent Free(bool any = false)
        {
            for (int i = 0; i < _pool.Count; i++)
            {
                SwingOpponent o = _pool[i];
                // Off the street and on no post, or a fallen man whose corpse is gone.
                if (o != null && (o.populationDisabled && o.armySlot < 0 || o.corpseRemoved && o.Dead)) return o;
            }
            if (!any) return null;
            int had = _pool.Count;
            Grow(had + 1, 1);
            return _pool.Count > had ? _pool[had] : null;
        }

        /// <summary>
        /// Stand a body on a post: at a point (metres) on the floor there, facing a yaw, in a
        /// look, with a health, pinned or free, firing or holding fire, for a post id.
        /// </summary>
        public static void Place(SwingOpponent o, Vector3 at, float yaw, Look look, float health, bool pinned, bool holdFire, int id)
        {
            if (o == null) return;
            Stand(o, at, yaw);
            o.populationDisabled = false; o.corpseRemoved = false; o.shotDead = false; o.placed = true;
            o.maxHealth = health; o.health = health; o.lastHealth = -1f;
            o.deadAge = 0f; o.corpseFade = 1f; o.corpseSleeping = false;
            o.armyMan = true; o.armySlot = id; o.armyPin = pinned; o.armyHold = holdFire; o.armyHeavy = Heavy(look);
            o.armyGo = null; o.armyAlly = false; o.hunts = null; o.tgtPos = null; o.tac = "";
            o.broke = false; o.moraleChecked = false; o.noticed = true; o.gun = true;
            o.faction = Officer(look) ? "cop" : "crook";
            o.role = look == Look.Swat || look == Look.Armour ? "swat" : o.faction == "cop" ? "cop" : "soldier";
            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            SwingEnemyMesh mesh = dir != null ? dir.MeshOf(o) : null;
            if (mesh == null || mesh.root == null) return;
            SwingFleshDummy.Clear(mesh.root);
            try { SwingNpcWardrobe.Wear(mesh, SetOf(look), SkinOf(look, id), GearOf(look)); }
            catch (System.Exception e) { Debug.LogException(e); }
        }

        /// <summary>Move a standing body to a spot (metres), facing a yaw.</summary>
        public static void Move(SwingOpponent o, Vector3 at, float yaw)
        {
            if (o == null || o.Dead) return;
            Stand(o, at, yaw);
        }

        /// <summary>Take a body off the street; it stays in the pool, free again.</summary>
        public static void Vanish(SwingOpponent o)
        {
            if (o == null) return;
            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            if (dir != null) dir.Vanish(o);
            else o.populationDisabled = true;
            o.corpseRemoved = true;
            o.armySlot = -1; o.armyPin = false; o.armyHold = false; o.armyGo = null;
        }

        /// <summary>
        /// Give every body back to the city as it was. Unseen (under a cover) puts every man
        /// back at once; otherwise the men he can see are left where they are.
        /// </summary>
        public static void Restore(bool unseen)
        {
            if (_pool.Count == 0 && !_open) return;
            _open = false;
            foreach (SwingOpponent o in _pool)
            {
                if (o == null) continue;
                if (_was.TryGetValue(o, out Was w)) { o.faction = w.faction; o.role = w.role; }
                o.armyMan = false; o.armySlot = -1; o.armyPin = false; o.armyHold = false; o.armyHeavy = false;
                o.armyGo = null; o.armyEase = false; o.armyAlly = false;
                SwingOpponentDirector d = SwingOpponentDirector.Live;
                SwingEnemyMesh mesh = d != null ? d.MeshOf(o) : null;
                if (mesh != null) mesh.Dress(o);
            }
            int n = _pool.Count;
            _pool.Clear();
            _was.Clear();
            SwingOpponentDirector dir = SwingOpponentDirector.Live;
            if (dir != null) dir.RespawnOpponents(quiet: !unseen);
            Debug.Log("[SWING] army · " + n + " bodies back with the city");
        }

        /// <summary>
        /// A spot between min and max metres from a point, on the floor there, that he cannot
        /// see. Rings are tried from the inside out, twelve ways round each.
        /// </summary>
        public static bool HiddenSpot(Vector3 near, float min, float max, out Vector3 spot)
        {
            spot = near;
            int rings = max > min ? 3 : 1;
            for (int r = 0; r < rings; r++)
            {
                float radius = rings == 1 ? min : Mathf.Lerp(min, max, r / (float)(rings - 1));
                int ways = radius < 0.01f ? 1 : 12;
                for (int k = 0; k < ways; k++)
                {
                    float a = k * Mathf.PI * 2f / ways;
                    Vector3 p = near + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * radius;
                    p.y = SwingCityBoxes.GroundHeightAt(p.x * U, p.z * U, (near.y + 2f) * U) / U;
                    if (Mathf.Abs(p.y - near.y) > 3f || SwingArmy.InHisView(p)) continue;
                    spot = p;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The wardrobe's outfit set a look wears.</summary>
        public static int SetOf(Look look)
        {
            switch (look)
            {
                case Look.Swat:
                case Look.Armour: return SwingNpcWardrobe.Swat;
                case Look.Police:
                case Look.Cop:
                case Look.Officer: return SwingNpcWardrobe.Cop;
                case Look.Guard: return SwingNpcWardrobe.GuardVariant;
                case Look.Detective: return SwingNpcWardrobe.DetectiveVariant;
                case Look.Soldier:
                case Look.Militia: return SwingNpcWardrobe.SoldierVariant;
                default: return SwingNpcWardrobe.CrewVariant;
            }
        }

        /// <summary>The skin a man of a look has: the crew's balaclava, else one of the six tones by his id.</summary>
        public static Color SkinOf(Look look, int id)
        {
            if (look == Look.Crew || look == Look.CrewHelmet) return CrewSkin;
            return SwingOpponentVisual.SkinTone(((id % 6) + 6) % 6);
        }

        /// <summary>What a look wears on its head.</summary>
        public static SwingNpcWardrobe.Gear GearOf(Look look)
        {
            switch (look)
            {
                case Look.Swat:
                case Look.Armour:
                case Look.CrewHelmet:
                case Look.Soldier:
                case Look.Militia: return SwingNpcWardrobe.Gear.Helmet;
                case Look.Police:
                case Look.Cop:
                case Look.Officer:
                case Look.Guard: return SwingNpcWardrobe.Gear.Cap;
                default: return SwingNpcWardrobe.Gear.None;
            }
        }

        /// <summary>Whether a look is armoured: it takes the armour's health.</summary>
        public static bool Heavy(Look look) => look == Look.Swat || look == Look.Armour;

        private static bool Officer(Look look) => look == Look.Swat || look == Look.Police || look == Look.Cop || look == Look.Officer || look == Look.Guard || look == Look.Detective;

        /// <summary>Stand him at a point (metres) on the floor there, facing a yaw (0 faces +z, 90 faces +x).</summary>
        private static void Stand(SwingOpponent o, Vector3 atMetres, float yaw)
        {
            Vector3 at = atMetres * U;
            at.y = SwingCityBoxes.GroundHeightAt(at.x, at.z, at.y + 8f);
            o.sx = at.x; o.sz = at.z;
            o.anchor = at; o.lastAnchor = at;
            float r = yaw * Mathf.Deg2Rad;
            o.forward = new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
            o.floors = true; o.floorSaid = false;
            SwingOpponentPose.PrepareStanding(o, "idle");
            SwingOpponentPose.Write(o, 1f);
        }
    }
}
