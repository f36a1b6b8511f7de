/*
 * Builds a walk-in gun range with a shooting range and a room-by-room shoot house on one free city
 * block, and hands every other free block to the other landmark builders. The city generator calls
 * Begin to clear the previous city's state, then Offer once for each free block, then Place once.
 * Place picks the blocks and calls Build, which fills the shared static state: the origin and
 * footprint used by Holds and Outside, the Stages and Rooms lists, the ring, finish and door
 * positions, the cover drill, and the front doors read by FrontOpenNear. Walls, crates and targets
 * are made from cube primitives under one root transform, and solid walls are also registered with
 * SwingCityBoxes in source units.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// The gun range: one building on a free block of the city, made of the
    /// game's own parts and solid where it should be.
    ///
    /// Every free block is offered first. The range takes the one nearest the
    /// given spot, and the rest go to the depot, the bank, the news station, the
    /// jail, the power plant and the pocket plazas.
    ///
    /// This is geometry, target records and lamp presentation.
    /// </summary>
    public static class SwingGunRange
    {
        /// <summary>
        /// Scale between the generator's source units and metres: lot centres are divided by it to
        /// get metres, and Wall multiplies by it to register boxes back in source units.
        /// </summary>
        const float U = 6.76f;

        // The building: ten and a half metres tall, with a door in the front wall
        // and a lobby before the range and the shoot house.
        const float WallT = 0.5f, Height = 10.5f, DoorW = 7f, DoorH = 4.4f, LobbyDepth = 13f;
        /// <summary>
        /// Height and thickness in metres of the plywood partitions in the shoot house and the
        /// grenade hut; CrossWall and BuildHouse centre these walls at 1.35 m so they stand from
        /// the floor to 2.7 m.
        /// </summary>
        const float PlyH = 2.7f, PlyT = 0.12f;

        /// <summary>
        /// Free blocks gathered by Offer between Begin and Place; Place empties it again on both of
        /// its exits.
        /// </summary>
        static readonly List<Lot> _lots = new(16);
        /// <summary>
        /// The two swinging front-door leaves made by FrontDoor; FrontOpenNear reads their Ajar
        /// flags.
        /// </summary>
        static readonly List<SwingApartmentDoor> _front = new(2);
        /// <summary>
        /// Bulb panes and their point lights, kept as two parallel lists so index i of one matches
        /// index i of the other; a door lamp with no light adds null to keep them aligned.
        /// </summary>
        static readonly List<SwingCarGlass> _bulbs = new(32);
        /// <summary>
        /// Filled by HangLight and Dress during Build, handed to SwingRangeLamps, then cleared.
        /// </summary>
        static readonly List<Light> _bulbLights = new(32);

        /// <summary>
        /// Parent of every object this class creates; Solid, Deco, Text and the target helpers all
        /// attach their results to it.
        /// </summary>
        static Transform _root;

        /// <summary>
        /// False from Begin until the end of Build, so Holds and Outside answer as if there were no
        /// building when no range was placed.
        /// </summary>
        public static bool Built { get; private set; }

        /// The spot on the street three metres in front of the door.
        public static Vector3 Door { get; private set; }

        /// <summary>
        /// Filled by BuildRange in this order: pistol, reload, machine gun, shotgun, movers,
        /// sniper, then the grenade station.
        /// </summary>
        public static readonly List<Stage> Stages = new(8);
        /// <summary>
        /// Shoot-house rooms in walking order: four outbound rooms, the far hall, then the four
        /// return rooms.
        /// </summary>
        public static readonly List<Room> Rooms = new(8);

        /// <summary>
        /// World positions set by Build: LessonRing stands 1.6 m behind the firing line, HouseRing
        /// 1.5 m before the shoot-house entry, HouseFinish outside the return door, and Entrance
        /// half a metre inside the front wall.
        /// </summary>
        public static Vector3 LessonRing { get; private set; }
        public static Vector3 HouseRing { get; private set; }
        public static Vector3 HouseFinish { get; private set; }
        public static Vector3 DownRange => Vector3.forward;
        public static Vector3 Entrance { get; private set; }

        /// <summary>
        /// World centre of the building at pavement height, with its width along x and length along
        /// z in metres.
        /// </summary>
        static Vector3 _o;
        static float _w, _l;

        /// <summary>
        /// True only for points inside the inner faces of the outer walls and from one metre below
        /// the floor up to the roof line. For a 30 m wide building a point passes on x when it is
        /// less than 14.5 m from the centre.
        /// </summary>
        public static bool Holds(Vector3 p)
        {
            if (!Built) return false;
            var d = p - _o;
            return Mathf.Abs(d.x) < _w * 0.5f - WallT && Mathf.Abs(d.z) < _l * 0.5f - WallT &&
                   d.y > -1f && d.y < Height;
        }

        /// <summary>
        /// Distance in metres from the building's box, with the vertical band widened by one metre
        /// above and below. On the ground plane it is the straight-line gap to the footprint, so a
        /// point 3 m east of the east wall and 4 m south of the front gives 5. Inside the footprint
        /// and that band all three terms are at most zero, so it returns 0.
        /// </summary>
        public static float Outside(Vector3 p)
        {
            if (!Built) return 0f;
            var d = p - _o;
            float dx = Mathf.Max(0f, Mathf.Abs(d.x) - _w * 0.5f);
            float dz = Mathf.Max(0f, Mathf.Abs(d.z) - _l * 0.5f);
            return Mathf.Max(Mathf.Sqrt(dx * dx + dz * dz), d.y - Height - 1f, -1f - d.y);
        }

        const float CrouchSink = 1.2f;

        /// <summary>How far open the range doors are nearby, 0..0.7.</summary>
        public static float FrontOpenNear(Vector3 p)
        {
            bool open = false;
            // Either leaf being ajar counts as the doorway open; null leaves are skipped.
            foreach (var d in _front) if (d != null && d.Ajar) { open = true; break; }
            // Full 0.7 within 2 m of the entrance, falling linearly to 0 at 16 m: at 9 m it gives
            // 0.7 × (1 − 7/14) = 0.35.
            return open ? 0.7f * Mathf.Clamp01(1f - (Vector3.Distance(p, Entrance) - 2f) / 14f) : 0f;
        }

        /// <summary>
        /// Materials are created once by EnsureMaterials and EnsureSandbag and reused by every
        /// later build.
        /// </summary>
        static Material _sandbag;
        static Font _font;
        static Material _textMat;
        static bool _textHooked;
        static Material _wall, _wallIn, _roof, _trim, _sign, _bench, _ply, _crate, _paint, _dirt,
            _post, _bulb, _pier, _glass, _frost, _shutter, _red, _panel, _storeGlass;

        /// <summary>
        /// Set by BuildHouse for the first outbound room and reset to null by Begin, so it is null
        /// whenever no range was built.
        /// </summary>
        public static CoverDrill Drill { get; private set; }

        /// <summary>
        /// The shoot house's cover exercise: two crates to hide behind, two hostile targets and one
        /// friendly target placed around them.
        /// </summary>
        public sealed class CoverDrill
        {
            public Transform crateA, crateB;
            public SwingRangeTarget red1, red2, blue;
            public bool breaks;
        }

        /// <summary>
        /// Unlike Crate, this box is not marked breakable here; DrillCratesBreak does that later.
        /// </summary>
        static Transform DrillCrate(float x, float z, float size)
        {
            return Solid("Crate wood~nomerge", _crate, size, size, size, x, size * 0.5f, z);
        }

        /// <summary>Makes the cover drill's two crates breakable, once.</summary>
        public static void DrillCratesBreak()
        {
            // The breaks flag makes repeat calls do nothing, so the crates are marked breakable at
            // most once per build.
            if (Drill == null || Drill.breaks) return;
            Drill.breaks = true;
            var crates = new[] { Drill.crateA, Drill.crateB };
            // Toughness is taken from each crate's actual scale, which is its size in metres
            // because Solid scales a unit cube.
            foreach (var crate in crates) if (crate != null)
                SwingBreakable.Mark(crate, _crate, SwingBreakable.Stuff.Wood,
                    SwingBreakable.Toughness(crate.localScale, SwingBreakable.Stuff.Wood));
        }

        public sealed class Stage
        {
            public string name, goal;
            public SwingGunner.Weapon weapon;
            /// <summary>Seconds a target stays up between moves; 0 means until hit.</summary>
            public float exposure;
            /// <summary>Rounds given with this stage: 0 means as many as it has.</summary>
            public int startRounds;
            /// <summary>The stage is a thrown lesson.</summary>
            public bool grenade;
            /// <summary>
            /// Targets in creation order; for the grenade stage this also holds every target listed
            /// in its groups.
            /// </summary>
            public readonly List<SwingRangeTarget> targets = new(8);
            /// <summary>
            /// Only the grenade station fills groups; every other stage leaves this list empty.
            /// </summary>
            public readonly List<Group> groups = new(3);
        }

        /// <summary>
        /// A labelled cluster of a stage's targets; standing while any one of
        /// them is up and not yet hit.
        /// </summary>
        public sealed class Group
        {
            public string label;
            public Vector3 at;
            public readonly List<SwingRangeTarget> targets = new(3);

            public bool Standing
            {
                // Null entries are skipped; an empty group, or one whose targets are all down or
                // hit, reports false.
                get { foreach (var t in targets) if (t != null && t.Up && !t.Hit) return true; return false; }
            }
        }

        /// <summary>A shoot-house room's extent on the ground and its targets.</summary>
        public sealed class Room
        {
            /// <summary>
            /// World-space bounds on x and z, because BuildHouse adds the building origin when
            /// filling them.
            /// </summary>
            public float xMin, xMax, zMin, zMax;
            public bool sprung;
            public readonly List<SwingRangeTarget> targets = new(6);
            /// <summary>
            /// Strict comparisons, so a point exactly on an edge is outside; height is not checked.
            /// </summary>
            public bool Holds(Vector3 p) => p.x > xMin && p.x < xMax && p.z > zMin && p.z < zMax;
        }

        /// <summary>A free block offered by the city generator, with its centre
        /// in source units.</summary>
        struct Lot { public int gx, gz; public float cx, cz; }

        /// <summary>
        /// Must run before the Offer calls for a new city: it clears this class's lists and flags
        /// and also tells the depot, bank, power, jail and bystander code to drop their previous
        /// claims.
        /// </summary>
        public static void Begin()
        {
            _lots.Clear();
            Stages.Clear();
            Rooms.Clear();
            _front.Clear();
            Drill = null;
            SwingDepot.Unclaim();
            SwingJobBankSet.Forget();
            SwingJobPowerSet.Forget();
            SwingJobConvoyJail.Forget();
            Built = false;
            SwingBystanders.ClearPosts();
        }

        /// <summary>Every free block, and where its centre lands in source units.</summary>
        public static void Offer(int gx, int gz, float cxSource, float czSource)
        {
            // Coordinates are kept in source units; Place divides by U whenever it measures in
            // metres.
            _lots.Add(new Lot { gx = gx, gz = gz, cx = cxSource, cz = czSource });
        }

        /// <summary>
        /// Picks the range's lot, hands the other free blocks to the depot, the
        /// bank, the news station, the jail, the power plant and the pocket
        /// plazas, and then builds the range.
        /// </summary>
        public static void Place(Transform parent, Vector3 nearMetres)
        {
            // The range takes the free block nearest the given spot, if the
            // blocks are big enough for it.
            int shop = -1;
            // Holds the squared distance in metres of the chosen block, which is why the log at
            // the end takes its square root.
            float near = float.MaxValue;
            // Usable block size in source units after the sidewalk margins; every block gets the
            // same size, so if it is too small no block can take the range and shop stays -1.
            float w = (SwingCityBoxes.SidewalkX - 26f), l = (SwingCityBoxes.SidewalkZ - 30f);
            // Needs at least 180 by 560 source units, about 26.6 by 82.8 m after dividing by U.
            if (w >= 180f && l >= 560f)
            {
                // Ties keep the earlier block because the comparison is strict.
                for (int i = 0; i < _lots.Count; i++)
                {
                    float dx = _lots[i].cx / U - nearMetres.x, dz = _lots[i].cz / U - nearMetres.z;
                    float d = dx * dx + dz * dz;
                    if (d < near) { near = d; shop = i; }
                }
            }

            // The depot: at least 400 m from the source spot, clear of the range
            // and of the given spot, as near 650 m out as can be.
            int depot = -1;
            float depotGap = float.MaxValue;
            // The apartment's location converted from source units to metres, the same units as
            // the lot centres below.
            var source = SwingApartment.LocationSource / U;
            for (int i = 0; i < _lots.Count; i++)
            {
                if (i == shop) continue;
                float x = _lots[i].cx / U, z = _lots[i].cz / U;
                float fromSource = new Vector2(x - source.x, z - source.z).magnitude;
                // Blocks nearer than 400 m to that location are never the depot.
                if (fromSource < 400f) continue;
                // Keeps the depot at least 250 m from the range block, when there is one.
                if (shop >= 0 && new Vector2(x - _lots[shop].cx / U, z - _lots[shop].cz / U).magnitude < 250f)
                    continue;
                // A zero spot switches this 200 m test off entirely.
                if (nearMetres != Vector3.zero && new Vector2(x - nearMetres.x, z - nearMetres.z).magnitude < 200f)
                    continue;
                // Scores by distance from the 650 m ring: blocks at 600 m and 700 m both score 50,
                // and the first one listed wins the tie.
                float d = Mathf.Abs(fromSource - 650f);
                if (d < depotGap) { depotGap = d; depot = i; }
            }
            // With no qualifying block the depot is simply not claimed.
            if (depot >= 0)
                SwingDepot.Claim(_lots[depot].cx, _lots[depot].cz, SwingCityBoxes.SidewalkX, SwingCityBoxes.SidewalkZ);

            // The bank takes the lowest SwingJobBankSet score among blocks the range and depot did
            // not take.
            int bank = -1;
            float gap = float.PositiveInfinity;
            for (int i = 0; i < _lots.Count; i++)
                if (i != shop && i != depot)
                {
                    float d = SwingJobBankSet.Score(_lots[i].gx, _lots[i].gz);
                    if (d < gap) { gap = d; bank = i; }
                }

            // A missing bank only logs a warning; the rest of the placement goes on.
            if (bank >= 0) SwingJobBankSet.Build(parent, _lots[bank].gx, _lots[bank].gz,
                _lots[bank].cx, _lots[bank].cz);
            else Debug.LogWarning("[SWING] bank · this city drew no built plaza lot to take: no bank this time.");

            // The news station gets a fresh round of offers: only blocks not yet claimed that the
            // pocket-plaza code would build on.
            SwingJobNews6Station.Begin();

            for (int i = 0; i < _lots.Count; i++)
                if (i != shop && i != depot && i != bank && SwingPocketPlaza.WouldBeBuilt(_lots[i].gx, _lots[i].gz))
                    SwingJobNews6Station.Offer(_lots[i].gx, _lots[i].gz,
                        _lots[i].cx, _lots[i].cz);

            // Choose must run after all Offer calls and before Build.
            SwingJobNews6Station.Choose();
            SwingJobNews6Station.Build(parent);

            // The jail may not take blocks the news station kept; Takes is only asked once the
            // station was built.
            var jail = -1;
            var jailGap = float.PositiveInfinity;
            for (int i = 0; i < _lots.Count; i++)
                if (i != shop && i != depot && i != bank)
                {
                    if (SwingJobNews6Station.Built && SwingJobNews6Station.Takes(_lots[i].gx, _lots[i].gz))
                        continue;
                    // Lowest score wins, as with the bank; the score also gets the block's centre
                    // in source units.
                    float s = SwingJobConvoyJail.Score(_lots[i].gx, _lots[i].gz, _lots[i].cx, _lots[i].cz);
                    if (s < jailGap) { jailGap = s; jail = i; }
                }

            if (jail >= 0) SwingJobConvoyJail.Build(parent, _lots[jail].cx, _lots[jail].cz);
            else Debug.LogWarning("[SWING] jail · this city has no built plaza lot or no bridge for it: no convoy this time.");

            // The power plant skips the jail's block as well as the earlier claims.
            var power = -1;
            var powerGap = float.PositiveInfinity;
            for (int i = 0; i < _lots.Count; i++)
                if (i != shop && i != depot && i != bank && i != jail)
                {
                    if (SwingJobNews6Station.Built && SwingJobNews6Station.Takes(_lots[i].gx, _lots[i].gz))
                        continue;
                    float s = SwingJobPowerSet.Score(_lots[i].gx, _lots[i].gz);
                    if (s < powerGap) { powerGap = s; power = i; }
                }

            if (power >= 0)
                SwingJobPowerSet.Build(parent, _lots[power].gx, _lots[power].gz,
                    _lots[power].cx, _lots[power].cz);
            else Debug.LogWarning("[SWING] power station · this city left no built plaza lot for it: no plant this time.");

            // Every block left over becomes a pocket plaza.
            for (int i = 0; i < _lots.Count; i++)
                if (i != shop && i != depot && i != bank)
                {
                    if (SwingJobNews6Station.Built && SwingJobNews6Station.Takes(_lots[i].gx, _lots[i].gz))
                        continue;
                    // Jail and power blocks are skipped here rather than in the loop condition;
                    // every other unclaimed block outside the news station becomes a pocket plaza.
                    if (i != jail && i != power)
                        SwingPocketPlaza.Build(_lots[i].gx, _lots[i].gz, _lots[i].cx, _lots[i].cz);
                }

            // The other landmarks are placed even when the range fits nowhere; only the range
            // itself is skipped.
            if (shop < 0)
            {
                Debug.LogWarning("[SWING] gun range · this city drew no free block it fits on (" + _lots.Count +
                                 " pocket plazas offered) — no range this time.");
                // Cleared on this exit too, so stale blocks cannot carry into the next city's
                // offers.
                _lots.Clear();
                return;
            }

            // The chosen block is copied out before the list is cleared.
            var lot = _lots[shop];
            _lots.Clear();
            // Width and length go in as metres; the building fills the block's usable area.
            Build(parent, lot, w / U, l / U);
            // near is still a squared distance here, so the logged figure is its square root in
            // metres.
            Debug.Log(string.Format("[SWING] gun range · built on block ({0},{1}), door at ({2:0}, {3:0}) m, ",
                          lot.gx, lot.gz, Door.x, Door.z) +
                      string.Format("{0:0} m from the course start; {1} lesson stages, {2} shoot-house rooms.",
                          Mathf.Sqrt(near), Stages.Count, Rooms.Count));
        }

        static void Build(Transform parent, Lot lot, float width, float length)
        {
            // Materials have to exist before any wall is made; the bulb lists are cleared so lamps
            // from an earlier build are not bound again.
            EnsureMaterials();
            _bulbs.Clear();
            _bulbLights.Clear();
            _w = width;
            _l = length;
            // Placed at the block's centre, raised to the sidewalk top, all in metres.
            _o = new Vector3(lot.cx / U, SwingCityBoxes.SidewalkTop / U, lot.cz / U);
            _root = new GameObject("GunRange").transform;
            _root.SetParent(parent, false);
            // Every later position in Build is local to this root, so offsets are measured from
            // the building centre.
            _root.position = _o;

            float hw = _w * 0.5f, hl = _l * 0.5f;
            float inX = hw - WallT;
            // Inner faces of the front and back walls; the front wall runs along −z toward the
            // street.
            float zFront = -hl + WallT, zBack = hl - WallT;

            // Outer walls are centred at 5.25 m with a height of 10.5 m, so they run from the
            // floor to the roof line.
            Wall("WallNorth", _wall, _w, Height, WallT, 0f, 5.25f, hl - 0.25f);
            Wall("WallWest", _wall, WallT, Height, _l, -hw + 0.25f, 5.25f, 0f);
            Wall("WallEast", _wall, WallT, Height, _l, hw - 0.25f, 5.25f, 0f);
            // Each front wall section is half of what is left after the 7 m doorway: a 30 m front
            // gives two 11.5 m sections.
            float side = (_w - DoorW) * 0.5f;
            Wall("WallSouthW", _wall, side, Height, WallT, -hw + side * 0.5f, 5.25f, -hl + 0.25f);
            Wall("WallSouthE", _wall, side, Height, WallT, hw - side * 0.5f, 5.25f, -hl + 0.25f);
            // The head above the doorway spans 4.4 to 10.5 m, so the opening matches DoorH.
            Wall("WallSouthHead", _wall, DoorW, 6.1f, WallT, 0f, 7.45f, -hl + 0.25f);
            Wall("Roof", _roof, _w + 0.6f, 0.5f, _l + 0.6f, 0f, 10.75f, 0f);
            Deco("TrimBand", _trim, _w + 0.1f, 0.7f, 0.12f, 0f, 9.3f, -hl - 0.05f);
            Deco("DoorFrameL", _trim, 0.35f, DoorH, 0.2f, -3.67f, 2.2f, -hl - 0.06f);
            Deco("DoorFrameR", _trim, 0.35f, DoorH, 0.2f, 3.67f, 2.2f, -hl - 0.06f);
            Deco("DoorFrameTop", _trim, 8.04f, 0.35f, 0.2f, 0f, 4.57f, -hl - 0.06f);
            Deco("SignBoard", _sign, 9f, 1.5f, 0.16f, 0f, 6.1000004f, -hl - 0.1f);
            Dress(hw, hl);
            Text("GUN RANGE", new Vector3(0f, 6.1000004f, -hl - 0.2f), 0f, 1f, new Color(1f, 0.78f, 0.3f));

            // Three metres out into the street, straight in front of the doorway.
            Door = _o + new Vector3(0f, 0f, -hl - 3f);
            // Only set when the shop-glass shader was found; otherwise _storeGlass is the plain
            // Standard glass material.
            if (_storeGlass != null && _storeGlass != _glass)
                _storeGlass.SetVector("_TowerCentre", _o);
            Entrance = _o + new Vector3(0f, 0f, -hl + 0.5f);

            // The lobby wall with its two gates: the range to the west, the
            // shoot house to the east.
            float zLobby = zFront + LobbyDepth;
            // Each gate is 4 m wide. With a 30 m building, inX is 14.5, the range gate is centred
            // at −7.35 and the shoot-house gate at 7.35.
            float gate = 4f;
            float rangeX = -inX * 0.5f - 0.1f;
            float houseX = inX * 0.5f + 0.1f;
            float left = -inX;
            float rangeL = rangeX - gate * 0.5f, rangeR = rangeX + gate * 0.5f;
            float houseL = houseX - gate * 0.5f, houseR = houseX + gate * 0.5f;
            float right = inX;
            // Three wall sections fill the space between the side walls and the two gates: with
            // the numbers above they are 5.15, 10.7 and 5.15 m long.
            Wall("LobbyWallW", _wallIn, rangeL - left, Height, 0.3f, (left + rangeL) * 0.5f, 5.25f, zLobby);
            Wall("LobbyWallMid", _wallIn, houseL - rangeR, Height, 0.3f, (rangeR + houseL) * 0.5f, 5.25f, zLobby);
            Wall("LobbyWallE", _wallIn, right - houseR, Height, 0.3f, (houseR + right) * 0.5f, 5.25f, zLobby);
            // The gate heads run from 3 m to the roof, so each gate opening is 4 m wide and 3 m
            // tall.
            Wall("LobbyHeadW", _wallIn, gate, 7.5f, 0.3f, rangeX, 6.75f, zLobby);
            Wall("LobbyHeadE", _wallIn, gate, 7.5f, 0.3f, houseX, 6.75f, zLobby);
            Text("RANGE", new Vector3(rangeX, 3.5f, zLobby - 0.2f), 0f, 0.6f, Color.white);
            Text("SHOOT HOUSE", new Vector3(houseX, 3.5f, zLobby - 0.2f), 0f, 0.6f, Color.white);

            Wall("Counter", _bench, 6f, 1.05f, 0.8f, 0f, 0.525f, zFront + 6.5f);
            Deco("CounterTop", _trim, 6.2f, 0.06f, 1f, 0f, 1.08f, zFront + 6.5f);
            Deco("RackBoard", _ply, 5f, 1.6f, 0.08f, 0f, 2.1f, zLobby - 0.2f);
            GunWall(zLobby);
            for (int i = 0; i < 3; i++) HangLight(0f, zFront + 2.5f + i * 4f, 5.5f);
            // Places the range worker behind the counter, turned 180 degrees.
            SwingRangeWorker.Create(_o + new Vector3(0.6f, 0f, zFront + 7.7f), 180f);
            Text("EYE AND EAR PROTECTION REQUIRED", new Vector3(rangeX, 4.3f, zLobby - 0.2f), 0f, 0.26f,
                new Color(0.85f, 0.12f, 0.1f));
            // FrontDoor fills _front, which FrontOpenNear reads once Build has finished.
            FrontDoor(hl);
            StoreFront(hw, hl);

            float hall = zBack - zLobby;
            // A central divider runs from just behind the lobby wall to the back wall and splits
            // the range half from the shoot-house half.
            Wall("HallDivider", _wallIn, 0.4f, Height, hall - 0.15f, 0f, 5.25f, zLobby + 0.15f + (hall - 0.15f) * 0.5f);
            // Each half gets half the inner width less 0.3 m, so it stays clear of the divider and
            // the side wall.
            BuildRange(rangeX, inX * 0.5f - 0.3f, zLobby, zBack);
            BuildHouse(houseX, inX * 0.5f - 0.3f, zLobby, zBack);

            // The lamps component gets every bulb and light that HangLight and Dress collected
            // during this build.
            _root.gameObject.AddComponent<SwingRangeLamps>().Bind(_bulbs, _bulbLights);
            _bulbs.Clear();
            _bulbLights.Clear();
            // Set last, so Holds and Outside only start answering once the whole building exists.
            Built = true;
        }

        static void GunWall(float zLobby)
        {
            // The racks sit just in front of the lobby wall on the lobby side, where the rack
            // board hangs.
            float z = zLobby - 0.29f;
            // Each row gives a gun's place on the wall and how far its prop is pushed back along
            // the mount, after the mount's 90 degree turn.
            var rack = new (SwingGunner.Weapon weapon, float x, float y, float back)[]
            {
                (SwingGunner.Weapon.Sniper, -1.05f, 2.62f, 0.4f),
                (SwingGunner.Weapon.Rifle, -1.05f, 2.12f, 0.24f),
                (SwingGunner.Weapon.Shotgun, -1.05f, 1.62f, 0.3f),
                (SwingGunner.Weapon.Pistol, 1.35f, 2.2f, 0.06f),
            };
            foreach (var gun in rack)
            {
                // Long guns hang on two hooks 0.32 m either side of their centre; the pistol hangs
                // on one.
                bool longGun = gun.weapon != SwingGunner.Weapon.Pistol;
                var mount = new GameObject("Racked " + gun.weapon + "~nomerge").transform;
                mount.SetParent(_root, false);
                mount.localPosition = new Vector3(gun.x, gun.y, z);
                // Turned 90 degrees about y so the props lie along the wall.
                mount.localRotation = Quaternion.Euler(0f, 90f, 0f);
                var prop = gun.weapon == SwingGunner.Weapon.Sniper ? SwingGunProp.Sniper(mount)
                    : gun.weapon == SwingGunner.Weapon.Rifle ? SwingGunProp.Rifle(mount)
                    : gun.weapon == SwingGunner.Weapon.Shotgun ? SwingGunProp.Shotgun(mount)
                    : SwingGunProp.Pistol(mount);
                prop.root.localPosition = new Vector3(0f, 0f, -gun.back);
                // Each prop is activated explicitly after it is made.
                prop.root.gameObject.SetActive(true);
                if (longGun)
                {
                    Deco("Gun hook steel", _post, 0.04f, 0.04f, 0.14f, gun.x - 0.32f, gun.y - 0.07f, zLobby - 0.27f);
                    Deco("Gun hook steel", _post, 0.04f, 0.04f, 0.14f, gun.x + 0.32f, gun.y - 0.07f, zLobby - 0.27f);
                }
                else
                {
                    Deco("Gun hook steel", _post, 0.04f, 0.04f, 0.14f, gun.x, gun.y - 0.06f, zLobby - 0.27f);
                }
            }
        }

        static void BuildRange(float xc, float halfW, float zLobby, float zEnd)
        {
            // The firing line is 8 m past the lobby wall; lane is the depth from there to the back
            // wall.
            float line = zLobby + 8f;
            float lane = zEnd - line;
            LessonRing = _o + new Vector3(xc, 0f, line - 1.6f);
            // Five lanes across the width, less one metre. For halfW 6.95 the pitch is 2.58 m,
            // LaneX(2) is the centre line, and lanes 0 and 4 sit 5.16 m either side.
            float pitch = (halfW * 2f - 1f) / 5f;
            float LaneX(int n) => xc - pitch * 4f * 0.5f + pitch * n;
            // Caps distances so targets stay at least 9 m in front of the back wall and clear of
            // the berm. With an 82.8 m building the lane is 60.8 m, so Far(75) is 51.8.
            float Far(float metres) => Mathf.Min(metres, lane - 9f);

            Wall("RangeBench", _bench, halfW * 2f, 0.95f, 0.5f, xc, 0.475f, line);
            Deco("RangeBenchTop", _trim, halfW * 2f, 0.05f, 0.62f, xc, 0.975f, line);
            // Six booth walls bound the five lanes, each half a pitch from the lane centres next
            // to it.
            for (int k = 0; k <= 5; k++)
                Wall("BoothWall", _ply, 0.08f, 2.3f, 1.7f, xc - pitch * 5f * 0.5f + pitch * k, 1.15f, line - 0.6f);
            Deco("BoothHeader", _trim, halfW * 2f, 0.4f, 0.1f, xc, 2.5f, line - 1.45f);
            for (int n = 0; n < 5; n++)
                Text((n + 1).ToString(), new Vector3(LaneX(n), 2.5f, line - 1.52f), 0f, 0.32f, new Color(1f, 0.78f, 0.3f));

            Deco("FiringLine", _red, halfW * 2f, 0.012f, 0.14f, xc, 0.007f, line + 0.45f);
            for (int n = 0; n < 5; n++)
                Deco("CarrierRail steel", _post, 0.06f, 0.06f, 26f, LaneX(n), 2.9f, line + 13f);
            // Acoustic panels on both side walls every 4 m, stopping 6 m before the back wall.
            for (float z = line + 3f; z < zEnd - 6f; z += 4f)
                for (int s = -1; s <= 1; s += 2)
                    Deco("AcousticPanel", _panel, 0.08f, 2.4f, 3.2f, xc + s * (halfW - 0.02f), 2.2f, z);
            for (int q = 0; q <= 5; q++)
                Deco("LaneLine", _paint, 0.07f, 0.012f, zEnd - line - 6f, xc - pitch * 5f * 0.5f + pitch * q, 0.006f,
                    line + (zEnd - line - 6f) * 0.5f + 0.5f);
            foreach (int m in new[] { 10, 25, 50, 75 })
            {
                // Distance marks past the usable depth are skipped: with a 60.8 m lane the 10, 25
                // and 50 m marks are drawn and 75 m is not.
                if (m > lane - 9f) continue;
                Deco("RangeMark", _paint, halfW * 2f, 0.012f, 0.12f, xc, 0.007f, line + m);
                Text(m + " m", new Vector3(xc - halfW + 0.05f, 2.2f, line + m), -90f, 0.5f, Color.white);
            }
            // A four-step berm against the back wall: steps 4.4, 3.3, 2.2 and 1.1 m tall, each 1.1
            // m deep, each standing on the floor because its centre is at half its height.
            for (int t = 0; t < 4; t++)
                Wall("Berm dirt", _dirt, halfW * 2f, 1.1f * (4 - t), 1.1f, xc, 0.55f * (4 - t), zEnd - 0.55f - t * 1.1f);
            for (float z = line + 12f; z < zEnd - 8f; z += 14f)
            {
                // Ceiling baffles every 14 m from 12 m past the line, tilted 24 degrees about x,
                // each with a pair of lights 3 m beyond it.
                Deco("Baffle", _wallIn, halfW * 2f, 1.6f, 0.2f, xc, 8.1f, z).localRotation = Quaternion.Euler(-24f, 0f, 0f);
                HangLight(xc - halfW * 0.5f, z + 3f, 7.5f);
                HangLight(xc + halfW * 0.5f, z + 3f, 7.5f);
            }
            HangLight(xc, line - 2.5f, 5f);

            var pistol = new Stage { name = "PISTOL", goal = "HIT EVERY TARGET", weapon = SwingGunner.Weapon.Pistol };
            for (int n = 0; n < 5; n++)
            {
                var t = Target(SwingRangeTarget.Kind.Bullseye, LaneX(n), line + 10f, 1f);
                // The outer two lanes, 0 and 4, are marked as practice targets.
                t.practice = n == 0 || n == 4;
                pistol.targets.Add(t);
            }

            var reload = new Stage
            {
                name = "RELOAD", goal = "THREE ROUNDS, SIX TARGETS", weapon = SwingGunner.Weapon.Pistol,
                exposure = 6f, startRounds = 3
            };
            // These six sit on the booth-wall lines, half a lane off the lane centres, from 2.5
            // pitches left of centre to 2.5 pitches right.
            for (int n = 0; n < 6; n++)
                reload.targets.Add(Target(SwingRangeTarget.Kind.Hostile, xc - pitch * 2.5f + pitch * n, line + 13f, 1f));

            var machineGun = new Stage
            {
                name = "MACHINE GUN", goal = "THEY DO NOT STAY UP", weapon = SwingGunner.Weapon.Rifle, exposure = 3.2f
            };
            // Paired with laneOf: the first three targets shift 0.9 m left of their lane and the
            // last three 0.9 m right, so the two targets in lane 2 do not overlap.
            float[] distance = { 25f, 35f, 50f, 25f, 35f, 50f };
            int[] laneOf = { 0, 2, 4, 3, 1, 2 };
            for (int n = 0; n < distance.Length; n++)
                machineGun.targets.Add(Target(SwingRangeTarget.Kind.Hostile, LaneX(laneOf[n]) + (n >= 3 ? 0.9f : -0.9f),
                    line + Far(distance[n]), 1.1f));

            var shotgun = new Stage { name = "SHOTGUN", goal = "KNOCK THE STEEL DOWN", weapon = SwingGunner.Weapon.Shotgun };
            for (int n = 0; n < 5; n++)
                shotgun.targets.Add(Target(SwingRangeTarget.Kind.Plate, LaneX(n), line + 8f, 1f));

            var movers = new Stage { name = "MOVERS", goal = "SHOOT WHERE IT WILL BE", weapon = SwingGunner.Weapon.Rifle };
            for (int n = 0; n < 3; n++)
            {
                // Targets in lanes 1 to 3, each 0.8 m further downrange than the one before.
                var t = Target(SwingRangeTarget.Kind.Hostile, LaneX(1 + n), line + 20f + n * 0.8f, 1f);
                // Each slides up to 1.2 pitches either side, faster in each lane: 2.2, 2.9 and
                // 3.6.
                t.slideHalf = pitch * 1.2f;
                t.slideSpeed = 2.2f + n * 0.7f;
                movers.targets.Add(t);
                // The rail is as long as the slide span plus half a metre.
                Deco("MoverRail steel", _post, pitch * 2.4f + 0.5f, 0.03f, 0.08f, LaneX(1 + n), 0.015f, line + 20f + n * 0.8f);
            }

            var sniper = new Stage { name = "SNIPER", goal = "LONG RANGE: THE ROUND DROPS", weapon = SwingGunner.Weapon.Sniper };
            for (int n = 0; n < 3; n++)
                sniper.targets.Add(Target(SwingRangeTarget.Kind.Bullseye, LaneX(1 + n), line + Far(75f), 1.25f));

            Stages.Add(pistol);
            Stages.Add(reload);
            Stages.Add(machineGun);
            Stages.Add(shotgun);
            Stages.Add(movers);
            Stages.Add(sniper);
            // The grenade stage is added last and is the only one with groups.
            Stages.Add(GrenadeStation(xc, halfW, line));
        }

        static Stage GrenadeStation(float xc, float halfW, float line)
        {
            var stage = new Stage
            {
                name = "GRENADE", goal = "CLEAR THEM WITH GRENADES", weapon = SwingGunner.Weapon.Rifle, grenade = true
            };
            // The sandbag material is made here rather than in EnsureMaterials, so the grenade
            // station makes sure it exists.
            EnsureSandbag();

            // A sandbag wall with a return, three targets crouched behind it.
            float x0 = xc - halfW + 0.12f;
            // A 3 m wall starting 0.12 m in from the range's west side, 16 m past the firing line.
            float x1 = x0 + 3f;
            float z = line + 16f;
            float thick = 0.5f;
            float tall = 0.9f;
            Wall("Sandbag wall", _sandbag, x1 - x0, tall, thick, (x0 + x1) * 0.5f, tall * 0.5f, z);
            // The return runs 1.3 m downrange from the back face of the main wall, along its east
            // end.
            float z0 = z + thick * 0.5f;
            float z1 = z0 + 1.3f;
            Wall("Sandbag wall", _sandbag, 0.5f, tall, z1 - z0, x1 - 0.25f, tall * 0.5f, (z0 + z1) * 0.5f);
            // Sandbag tops every 0.5 m; the 0.05 m margin stops a partial bag at the end, giving
            // six on the 3 m wall.
            for (float x = x0 + 0.25f; x < x1 - 0.05f; x += 0.5f)
                Deco("Sandbag top", _sandbag, 0.46f, 0.09f, thick + 0.04f, x, tall + 0.02f, z);
            for (float zz = z0 + 0.25f; zz < z1 - 0.05f; zz += 0.5f)
                Deco("Sandbag top", _sandbag, thick + 0.04f, 0.09f, 0.46f, x1 - 0.25f, tall + 0.02f, zz);

            var behindWall = new Group { label = "BEHIND THE WALL", at = _o + new Vector3(x0 + 1.5f, 1.6f, z + 0.6f) };
            foreach (float dx in new[] { 0.45f, 1.15f, 1.85f })
            {
                // These targets are placed 1.2 m below the floor line, just behind the wall, at
                // 0.45, 1.15 and 1.85 m along it.
                var t = SwingRangeTarget.Create(_root, SwingRangeTarget.Kind.Hostile,
                    _o + new Vector3(x0 + dx, -1.2f, z + thick * 0.5f + 0.55f), 0f, 1f);
                // Every grenade target gets roundsOff set and practice cleared.
                t.roundsOff = true;
                t.practice = false;
                behindWall.targets.Add(t);
                stage.targets.Add(t);
            }

            // A plywood hut with a window, one target inside.
            float hx1 = xc + halfW - 0.15f;
            float hx0 = hx1 - 2f;
            float hz0 = line + 16f;
            float hz1 = hz0 + 2.6f;
            float hutH = 2.3f;
            // The 1.2 m window is centred 0.2 m west of the hut's middle and runs from 0.95 to 1.9
            // m high.
            float winX = (hx0 + hx1) * 0.5f - 0.2f;
            float winHalf = 0.6f;
            float sill = 0.95f;
            float head = 1.9f;
            // The front wall is four pieces around the window: the parts to its west and east, the
            // part below the sill and the part above the head.
            Wall("Ply wood wall", _ply, winX - winHalf - hx0, hutH, PlyT, (hx0 + winX - winHalf) * 0.5f, hutH * 0.5f, hz0);
            Wall("Ply wood wall", _ply, hx1 - (winX + winHalf), hutH, PlyT, (winX + winHalf + hx1) * 0.5f, hutH * 0.5f, hz0);
            Wall("Ply wood wall", _ply, winHalf * 2f, sill, PlyT, winX, sill * 0.5f, hz0);
            Wall("Ply wood wall", _ply, winHalf * 2f, hutH - head, PlyT, winX, head + (hutH - head) * 0.5f, hz0);
            Wall("Ply wood wall", _ply, PlyT, hutH, hz1 - hz0, hx0 + 0.06f, hutH * 0.5f, (hz0 + hz1) * 0.5f);
            Wall("Ply wood wall", _ply, PlyT, hutH, hz1 - hz0, hx1 - 0.06f, hutH * 0.5f, (hz0 + hz1) * 0.5f);
            Wall("Ply wood wall", _ply, hx1 - hx0, hutH, PlyT, (hx0 + hx1) * 0.5f, hutH * 0.5f, hz1);
            Wall("Hut roof", _ply, hx1 - hx0 + 0.2f, PlyT, hz1 - hz0 + 0.25f, (hx0 + hx1) * 0.5f, hutH + 0.06f,
                (hz0 + hz1) * 0.5f - 0.05f);
            Deco("WindowPaint", _paint, winHalf * 2f + 0.16f, 0.08f, 0.14f, winX, sill - 0.04f, hz0);
            Deco("WindowPaint", _paint, winHalf * 2f + 0.16f, 0.08f, 0.14f, winX, head + 0.04f, hz0);
            Deco("WindowPaint", _paint, 0.08f, head - sill, 0.14f, winX - winHalf - 0.04f, (sill + head) * 0.5f, hz0);
            Deco("WindowPaint", _paint, 0.08f, head - sill, 0.14f, winX + winHalf + 0.04f, (sill + head) * 0.5f, hz0);

            var inWindow = new Group { label = "IN THE WINDOW", at = _o + new Vector3(winX, hutH + 0.7f, hz0) };
            var inHut = SwingRangeTarget.Create(_root, SwingRangeTarget.Kind.Hostile,
                _o + new Vector3(Mathf.Min(winX + 0.6f, hx1 - PlyT - 0.32f), 0f, hz1 - 0.55f), 0f, 1f);
            inHut.roundsOff = true;
            inHut.practice = false;
            var lo = _o + new Vector3(hx0, 0f, hz0);
            var hi = _o + new Vector3(hx1, hutH, hz1);
            // Bounds takes a centre and size; Expand then grows the size by 0.5 m on each axis, so
            // each face moves out 0.25 m.
            var hut = new Bounds((lo + hi) * 0.5f, hi - lo);
            hut.Expand(0.5f);
            inHut.room = hut;
            inWindow.targets.Add(inHut);
            stage.targets.Add(inHut);

            // Three standing close together in the open.
            var together = new Group { label = "THREE TOGETHER", at = _o + new Vector3(xc, 2.5f, line + 15f) };
            foreach (float dx in new[] { -0.75f, 0f, 0.75f })
            {
                var t = Target(SwingRangeTarget.Kind.Hostile, xc + dx, line + 15f, 1f);
                t.roundsOff = true;
                t.practice = false;
                together.targets.Add(t);
                stage.targets.Add(t);
            }

            // Group order here is the order they are listed for the stage.
            stage.groups.Add(behindWall);
            stage.groups.Add(inWindow);
            stage.groups.Add(together);
            return stage;
        }

        static void EnsureSandbag()
        {
            if (_sandbag == null) _sandbag = Std("RangeSandbag", 8220238, 0.95f, 0f);
        }

        static void BuildHouse(float xc, float halfW, float zLobby, float zEnd)
        {
            // Gives −1 for even indices and +1 for odd ones, so doorways alternate sides from wall
            // to wall.
            float DoorSide(bool outbound, int i) => i % 2 != 0 ? 1f : -1f;

            // The house entry is 5 m past the lobby wall; the first cross wall stands 1.5 m beyond
            // it.
            float entry = zLobby + 5f;
            HouseRing = _o + new Vector3(xc, 0f, entry - 1.5f);
            float z0 = entry + 1.5f;
            float zBack = zEnd - 3f;
            // Four equal room depths fill the distance from the first cross wall to 11 m before
            // the back wall, which is left for the far hall. With z0 −21.4 and zBack 37.9 each
            // room is 12.075 m deep.
            float depth = (zBack - 11f - z0) / 4f;
            float half = halfW;
            // The spine wall along xc splits the outbound and return halves and ends where the far
            // hall begins.
            Wall("Ply wood wall", _ply, PlyT, PlyH, zBack - 11f - z0, xc, 1.35f, z0 + (zBack - 11f - z0) * 0.5f);
            // How far each doorway sits from its half's centre: with halfW 6.95 it is 2.275 m,
            // putting doorways 1.2 m from one side of the half and 1.2 m from the other.
            float doorOff = half * 0.5f - 0.85f - 0.35f;

            // Out along the east half, back along the west half, four rooms each.
            for (int side = 0; side < 2; side++)
            {
                bool outbound = side == 0;
                // The outbound half is east of xc and the return half west; each is halfW wide.
                float x0 = outbound ? xc : xc - half;
                float x1 = outbound ? xc + half : xc;
                float mid = (x0 + x1) * 0.5f;
                // Five cross walls per half bound four rooms; the fifth wall only closes the last
                // room, so the loop breaks before making a fifth room.
                for (int r = 0; r <= 4; r++)
                {
                    // Outbound walls step forward from z0; return walls step backward from the far
                    // hall toward z0, so the last return wall lines up with the first outbound
                    // one.
                    float z = outbound ? z0 + depth * r : zBack - 11f - depth * r;
                    float doorX = mid + DoorSide(outbound, r) * doorOff;
                    CrossWall(x0, x1, z, doorX, 1.7f);
                    if (r == 4) break;

                    float dir = outbound ? 1f : -1f;
                    float zNext = z + dir * depth;
                    // Points across the room away from the doorway's side, so targets and crates
                    // are spread to the opposite side.
                    float away = doorX < mid ? 1f : -1f;
                    var room = new Room
                    {
                        xMin = _o.x + x0, xMax = _o.x + x1,
                        zMin = _o.z + Mathf.Min(z, zNext) + 0.3f, zMax = _o.z + Mathf.Max(z, zNext) - 0.1f
                    };
                    var door = new Vector3(doorX, 0f, z);
                    float baffleW = half * 0.56f;
                    // The baffle starts at the side wall on the doorway's side and reaches 56% of
                    // the half's width, halfway into the room, blocking the straight view from the
                    // door.
                    float baffleX = doorX < mid ? x0 + baffleW * 0.5f : x1 - baffleW * 0.5f;
                    float baffleZ = z + dir * depth * 0.5f;
                    Wall("Ply wood wall", _ply, baffleW, PlyH, PlyT, baffleX, 1.35f, baffleZ);
                    // The way round the baffle: 0.8 m past its free end, on the same line.
                    var gap = new Vector3(doorX < mid ? x0 + baffleW + 0.8f : x1 - baffleW - 0.8f, 0f, baffleZ);

                    // The first target faces the doorway from across the room, a third of the way
                    // in.
                    room.targets.Add(Facing(SwingRangeTarget.Kind.Hostile, mid + away * (half * 0.5f - 0.7f),
                        z + dir * depth * 0.34f, door));
                    // The second faces the gap round the baffle, 1.3 m short of the next cross
                    // wall.
                    room.targets.Add(Facing(SwingRangeTarget.Kind.Hostile, mid - away * (half * 0.5f - 0.9f),
                        zNext - dir * 1.3f, gap));
                    // The third is hostile in even-numbered rooms and friendly in odd ones.
                    if (r % 2 == 0)
                        room.targets.Add(Facing(SwingRangeTarget.Kind.Hostile, mid + away * 0.6f, zNext - dir * 1.1f, gap));
                    else
                        room.targets.Add(Facing(SwingRangeTarget.Kind.Friendly, mid - away * 0.3f, zNext - dir * 1.1f, gap));
                    Crate(mid + away * 0.9f, z + dir * depth * 0.72f, 0.95f);

                    // Only the first outbound room holds the cover drill: crate A sits just inside
                    // the doorway, at most 3 m in, and crate B 0.7 m further on near the middle of
                    // the half.
                    if (outbound && r == 0)
                    {
                        float ax = doorX + away * 0.3f;
                        // With a 12.075 m room, depth × 0.26 is 3.14, so crate A is 3 m from the
                        // wall.
                        float az = z + dir * Mathf.Min(3f, depth * 0.26f);
                        float bx = x0 + half * 0.72f;
                        float bz = az + dir * 0.7f;
                        var aAt = new Vector3(ax, 0f, az);
                        var bAt = new Vector3(bx, 0f, bz);
                        Drill = new CoverDrill
                        {
                            crateA = DrillCrate(ax, az, 1.05f),
                            crateB = DrillCrate(bx, bz, 1.05f),
                            red1 = Facing(SwingRangeTarget.Kind.Hostile, ax + away * 0.4f, z + dir * (depth * 0.5f - 0.8f), aAt),
                            red2 = Facing(SwingRangeTarget.Kind.Hostile, x0 + half * 0.88f, z + dir * depth * 0.62f, bAt),
                            blue = Facing(SwingRangeTarget.Kind.Friendly, x0 + half * 0.7f, z + dir * depth * 0.62f, bAt)
                        };
                        // The drill's three targets are taken out of practice.
                        Drill.red1.practice = Drill.red2.practice = Drill.blue.practice = false;
                        Debug.Log(string.Format(
                            "[SWING] range · cover drill's set: lane {0:0.0} m, room {1:0.0} m deep, crate A at {2:0.0},{3:0.0} and B at {4:0.0},{5:0.0}",
                            half, depth, ax - x0, az - z, bx - x0, bz - z));
                    }

                    // Both arrows point along the walking direction: yaw 0 going out and 180
                    // coming back.
                    FloorArrow(new Vector3(doorX, 0f, z + dir * 1.6f), dir > 0f ? 0f : 180f);
                    FloorArrow(new Vector3(gap.x, 0f, baffleZ), dir > 0f ? 0f : 180f);
                    // Outbound rooms are numbered 1 to 4 and return rooms 6 to 9; the far hall
                    // takes 5.
                    int number = outbound ? r + 1 : 6 + r;
                    Text(number.ToString(), new Vector3(doorX + (doorX < mid ? 1.3f : -1.3f), 2.1f, z - dir * 0.09f),
                        dir > 0f ? 0f : 180f, 0.5f, new Color(0.15f, 0.15f, 0.16f));
                    HangLight(mid, z + dir * depth * 0.5f, 5.5f);
                    Rooms.Add(room);
                }
            }

            // The far hall that joins the two halves: room five.
            float hz0 = zBack - 11f;
            float hz1 = zBack;
            Wall("Ply wood wall", _ply, halfW * 2f, PlyH, PlyT, xc, 1.35f, zBack);
            var hall = new Room
            {
                xMin = _o.x + xc - halfW, xMax = _o.x + xc + halfW, zMin = _o.z + hz0 + 0.3f, zMax = _o.z + hz1
            };
            // The hall's doorway is the gap in the fifth outbound cross wall; index 4 is even, so
            // it is doorOff west of the east half's centre.
            float hallDoorX = xc + half * 0.5f + DoorSide(true, 4) * doorOff;
            var hallDoor = new Vector3(hallDoorX, 0f, hz0);
            hall.targets.Add(Facing(SwingRangeTarget.Kind.Hostile, xc + halfW - 0.9f, hz1 - 1.2f, hallDoor));
            hall.targets.Add(Facing(SwingRangeTarget.Kind.Hostile, xc + 0.4f, hz1 - 1f, hallDoor));
            hall.targets.Add(Facing(SwingRangeTarget.Kind.Friendly, xc - halfW * 0.45f, hz1 - 1.1f, hallDoor));
            hall.targets.Add(Facing(SwingRangeTarget.Kind.Hostile, xc - halfW + 0.9f, hz0 + 6.05f, hallDoor));
            Crate(xc + 1.2f, hz0 + 5.5f, 1.05f);
            Crate(xc - halfW * 0.5f, hz0 + 3.85f, 0.85f);
            FloorArrow(new Vector3(xc, 0f, hz0 + 6.05f), -90f);
            Text("5", new Vector3(xc, 2.1f, hz1 - 0.09f), 0f, 0.5f, new Color(0.15f, 0.15f, 0.16f));
            HangLight(xc - halfW * 0.5f, hz0 + 5.5f, 5.5f);
            HangLight(xc + halfW * 0.5f, hz0 + 5.5f, 5.5f);
            // Inserted at index 4 so Rooms reads 1, 2, 3, 4, hall, 6, 7, 8, 9, the order a walker
            // meets them.
            Rooms.Insert(4, hall);

            float finishX = xc - half * 0.5f + DoorSide(false, 4) * doorOff;
            // The finish is 2.2 m before the last return doorway, clamped to stay at least 1.8 m
            // from the west wall and from the spine.
            HouseFinish = _o + new Vector3(Mathf.Clamp(finishX, xc - halfW + 1.8f, xc - 1.8f), 0f, z0 - 2.2f);
            Text("START", new Vector3(xc + half * 0.5f, 2.35f, z0 - 0.09f), 0f, 0.45f, new Color(0.15f, 0.15f, 0.16f));
            Text("FINISH", new Vector3(xc - half * 0.5f, 2.35f, z0 - 0.09f), 0f, 0.45f, new Color(0.15f, 0.15f, 0.16f));
            HangLight(xc, entry - 1.5f, 5f);
            for (int i = 0; i < 5; i++)
                Crate(xc - halfW + 1.2f + i * 1.25f, zEnd - 1.4f, 1f);
        }

        static void FrontDoor(float hl)
        {
            float z = -hl + 0.25f;
            float paneW = 2.23f;
            for (int s = -1; s <= 1; s += 2)
            {
                // The fixed panes sit either side of the doorway, centred 2.385 m from the middle.
                float x = s * (1.27f + paneW * 0.5f);
                Wall("Storefront glass~nomerge", _storeGlass, paneW, 2.35f, 0.1f, x, 1.175f, z)
                    .gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(true, false, false);
                Wall("Storefront steel", _trim, paneW, 0.5f, 0.2f, x, 0.25f, z);
                // Upright posts at 1.21 m either side of the middle frame the opening that the two
                // leaves fill.
                Wall("Storefront steel", _trim, 0.12f, DoorH, 0.22f, s * 1.2099999f, 2.2f, z);
                Deco("Storefront steel", _trim, 0.12f, 2.35f, 0.2f, s * 3.44f, 1.175f, z);
            }
            Wall("Storefront steel", _trim, DoorW, 0.12f, 0.22f, 0f, 2.4099998f, z);
            Wall("Storefront glass~nomerge", _storeGlass, DoorW, 1.0300002f, 0.1f, 0f, 2.985f, z)
                .gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(true, false, false);

            for (int s = -1; s <= 1; s += 2)
            {
                var pivot = new GameObject("FrontDoor~nomerge").transform;
                void Rail(string railName, float rw, float rh, float rx, float ry)
                {
                    var rail = Deco(railName, _trim, rw, rh, 0.07f, 0f, 0f, 0f);
                    rail.SetParent(pivot, false);
                    rail.localPosition = new Vector3(rx, ry, 0f);
                }
                pivot.SetParent(_root, false);
                // Each leaf hinges 1.15 m either side of the middle; swing is −s, so each leaf
                // extends from its hinge toward the centre line.
                pivot.localPosition = new Vector3(s * 1.15f, 0f, z);
                float swing = -s;
                var glass = Solid("Door glass", _storeGlass, 1.13f, 2.31f, 0.05f, 0f, 0f, 0f);
                glass.SetParent(pivot, false);
                // Glass, rails and push bar are placed relative to the hinge, so turning the pivot
                // swings the whole leaf.
                glass.localPosition = new Vector3(swing * 1.15f * 0.5f, 1.175f, 0f);
                Rail("Door steel", 1.15f, 0.1f, swing * 1.15f * 0.5f, 0.05f);
                Rail("Door steel", 1.15f, 0.1f, swing * 1.15f * 0.5f, 2.3f);
                Rail("Door steel", 0.08f, 2.35f, swing * 0.04f, 1.175f);
                Rail("Door steel", 0.08f, 2.35f, swing * 1.11f, 1.175f);
                var bar = Deco("Door push bar steel", _post, 0.80499995f, 0.06f, 0.06f, 0f, 0f, 0f);
                bar.SetParent(pivot, false);
                bar.localPosition = new Vector3(swing * 1.15f * 0.5f, 1.05f, 0.08f);
                var door = pivot.gameObject.AddComponent<SwingApartmentDoor>();
                // The last argument is −1 for the west leaf and +1 for the east leaf, opposite in
                // sign to swing.
                door.ConfigureAuto(0f, 24.336f, swing > 0f ? -1f : 1f);
                // Registered so FrontOpenNear can see whether this leaf is ajar.
                _front.Add(door);
                glass.gameObject.AddComponent<SwingApartmentGlass>().ConfigureFixed(true, true, false);
            }
        }

        static void StoreFront(float hw, float hl)
        {
            Material M(string matName, int rgb, float rough) => Std(matName, rgb, rough, 0f);
            void Poster(float px, float py, float pw, float ph, Material back, string big, string small, Color word,
                bool facingOut, float pz)
            {
                Deco("Poster", back, pw, ph, 0.01f, px, py, pz);
                // Outward posters get their words just on the street side with yaw 0; inward ones
                // just on the room side, turned 180 degrees to face in.
                float tz = facingOut ? pz - 0.012f : pz + 0.012f;
                float yaw = facingOut ? 0f : 180f;
                // The headline height is capped at 0.22 m and otherwise 16% of the poster width:
                // 0.136 m on a 0.85 m poster.
                Text(big, new Vector3(px, py + ph * 0.12f, tz), yaw, Mathf.Min(0.22f, pw * 0.16f), word);
                if (small != null)
                    Text(small, new Vector3(px, py - ph * 0.22f, tz), yaw, Mathf.Min(0.11f, pw * 0.09f), word);
            }

            var navy = M("Poster navy", 1911364, 0.8f);
            var olive = M("Poster olive", 4870710, 0.8f);
            var red = M("Poster red", 10363936, 0.8f);
            var cream = M("Poster cream", 15261640, 0.85f);
            var black = M("Poster black", 1315862, 0.8f);
            var plaqueWood = M("Plaque wood", 5913122, 0.45f);
            var brass = Std("Plaque brass", 13148746, 0.3f, 0.85f);
            var awningRed = M("Awning red", 9314076, 0.9f);
            var awningCream = M("Awning cream", 15327951, 0.9f);
            // Built directly on the Standard shader, with emission turned on and multiplied by 3.2
            // so the tubes stay bright in the dark.
            var neon = new Material(Shader.Find("Standard")) { name = "Neon red", color = new Color(1f, 0.2f, 0.15f) };
            neon.EnableKeyword("_EMISSION");
            neon.SetColor("_EmissionColor", new Color(1f, 0.12f, 0.08f) * 3.2f);
            var white = Color.white;
            var gold = new Color(1f, 0.78f, 0.3f);
            var ink = new Color(0.08f, 0.08f, 0.1f);
            float outside = -hl - 0.03f;
            // Outside sits just in front of the front wall's outer face and inside just off its
            // inner face, so posters and plaques do not fight with the wall surface.
            float inside = -hl + WallT + 0.03f;

            // A striped awning over the door.
            var awning = new GameObject("Awning").transform;
            awning.SetParent(_root, false);
            awning.localPosition = new Vector3(0f, 5.15f, -hl - 0.65f);
            // The awning hangs at 5.15 m, 0.65 m in front of the wall, and is tilted 16 degrees
            // about x.
            awning.localRotation = Quaternion.Euler(-16f, 0f, 0f);
            int stripes = 14;
            float span = 8.4f;
            for (int i = 0; i < stripes; i++)
            {
                var stripe = SwingPrimitives.Create(awning, "Awning stripe", PrimitiveType.Cube, i % 2 == 0 ? awningRed : awningCream);
                // Fourteen stripes of 0.6 m across 8.4 m, alternating red and cream, each 2 mm
                // wider than its slot so no seams show.
                stripe.localPosition = new Vector3(-span * 0.5f + span * (i + 0.5f) / stripes, 0f, 0f);
                stripe.localScale = new Vector3(span / stripes + 0.002f, 0.04f, 1.3f);
                var valance = SwingPrimitives.Create(awning, "Awning valance", PrimitiveType.Cube, i % 2 == 0 ? awningRed : awningCream);
                valance.localPosition = new Vector3(-span * 0.5f + span * (i + 0.5f) / stripes, -0.14f, -0.66f);
                valance.localScale = new Vector3(span / stripes + 0.002f, 0.28f, 0.03f);
            }
            Text("EST. 1987", new Vector3(0f, 5.38f, -hl - 0.2f), 0f, 0.26f, gold);

            // Posters in the front windows.
            float windowX = 3.5f + (hw - 3.5f) * 0.5f;
            Poster(-windowX - 1f, 2.55f, 0.85f, 1.15f, navy, "LEARN TO", "SHOOT · CLASSES DAILY", white, true, outside);
            Poster(-windowX, 2.6f, 0.85f, 1.15f, red, "CONCEALED", "CARRY CERTIFICATION", white, true, outside);
            Poster(-windowX + 1f, 2.5f, 0.85f, 1.15f, cream, "LANES", "OPEN 7 DAYS", ink, true, outside);
            Poster(windowX - 1f, 2.55f, 0.85f, 1.15f, olive, "FIRST LANE", "FREE FOR NEW MEMBERS", white, true, outside);
            Poster(windowX, 2.6f, 0.85f, 1.15f, black, "RENTALS", "EVERY GUN ON THE WALL", gold, true, outside);
            Poster(windowX + 1f, 2.5f, 0.85f, 1.15f, red, "LADIES", "NIGHT · THURSDAYS", white, true, outside);

            // Hours and the neon OPEN sign on the door glass.
            Text("MON-SAT  9 - 9", new Vector3(-2.35f, 1.55f, -hl + 0.25f - 0.07f), 0f, 0.1f, white);
            Text("SUN  10 - 6", new Vector3(-2.35f, 1.4f, -hl + 0.25f - 0.07f), 0f, 0.1f, white);
            Deco("Neon OPEN backing", black, 0.95f, 0.38f, 0.02f, 2.35f, 1.75f, -hl + 0.25f + 0.09f);
            Deco("Neon OPEN tube", neon, 0.8f, 0.05f, 0.02f, 2.35f, 1.9f, -hl + 0.25f + 0.075f);
            Deco("Neon OPEN tube", neon, 0.8f, 0.05f, 0.02f, 2.35f, 1.6f, -hl + 0.25f + 0.075f);
            Text("OPEN", new Vector3(2.35f, 1.75f, -hl + 0.25f + 0.07f), 0f, 0.2f, new Color(1f, 0.35f, 0.28f));

            // An A-board and a bin on the pavement.
            var board = new GameObject("A-board").transform;
            board.SetParent(_root, false);
            board.localPosition = new Vector3(-2.7f, 0f, -hl - 1.25f);
            for (int s = -1; s <= 1; s += 2)
            {
                var leaf = SwingPrimitives.Create(board, "A-board leaf", PrimitiveType.Cube, black);
                leaf.localPosition = new Vector3(0f, 0.5f, s * 0.13f);
                // The two leaves lean 14 degrees in opposite directions to form the A shape.
                leaf.localRotation = Quaternion.Euler(s * 14f, 0f, 0f);
                leaf.localScale = new Vector3(0.62f, 1f, 0.03f);
            }
            Text("TRY THE", new Vector3(-2.7f, 0.78f, -hl - 1.25f - 0.27f), 0f, 0.13f, white);
            Text("RANGE", new Vector3(-2.7f, 0.6f, -hl - 1.25f - 0.27f), 0f, 0.19f, gold);
            Text("FIRST LANE FREE", new Vector3(-2.7f, 0.4f, -hl - 1.25f - 0.27f), 0f, 0.07f, white);
            var bin = SwingPrimitives.Create(_root, "Bin", PrimitiveType.Cylinder, black);
            bin.localPosition = new Vector3(5.3f, 0.45f, -hl - 0.7f);
            bin.localScale = new Vector3(0.48f, 0.45f, 0.48f);

            // Inside the front wall: awards, instructor certificates and rules.
            float plaqueY = 2.35f;
            var awards = new (string title, string line)[]
            {
                ("BEST INDOOR RANGE", "READERS' CHOICE 2024"),
                ("RANGE SAFETY", "CERTIFIED 2025"),
                ("35 YEARS", "1987 - 2022"),
                ("BEST INSTRUCTORS", "CITY AWARDS 2023"),
            };
            for (int i = 0; i < awards.Length; i++)
            {
                // Plaques run west from −4.3 m, one metre apart.
                float ax = -4.3f - i * 1f;
                Deco("Plaque", plaqueWood, 0.7f, 0.85f, 0.04f, ax, plaqueY, inside + 0.02f);
                Deco("Plaque plate", brass, 0.54f, 0.5f, 0.012f, ax, plaqueY + 0.05f, inside + 0.045f);
                Text(awards[i].title, new Vector3(ax, plaqueY + 0.16f, inside + 0.054f), 180f, 0.05f, ink);
                Text(awards[i].line, new Vector3(ax, plaqueY - 0.02f, inside + 0.054f), 180f, 0.04f, ink);
            }
            Text("AWARDS", new Vector3(-5.8f, plaqueY + 0.75f, inside + 0.05f), 180f, 0.16f, gold);
            for (int i = 0; i < 4; i++)
            {
                float cx = 4.4f + i * 0.85f;
                Deco("Certificate frame", black, 0.62f, 0.48f, 0.03f, cx, 2.2f, inside + 0.02f);
                Deco("Certificate", cream, 0.54f, 0.4f, 0.01f, cx, 2.2f, inside + 0.04f);
                Text("CERTIFIED", new Vector3(cx, 2.27f, inside + 0.05f), 180f, 0.045f, ink);
                Text("INSTRUCTOR", new Vector3(cx, 2.15f, inside + 0.05f), 180f, 0.04f, ink);
            }
            Text("OUR INSTRUCTORS", new Vector3(5.7f, 2.72f, inside + 0.05f), 180f, 0.14f, gold);
            Deco("Rule sign", cream, 2.3f, 0.42f, 0.02f, -2.6f, 3.3f, inside + 0.02f);
            Text("NO LOADED FIREARMS BEYOND THIS POINT", new Vector3(-2.6f, 3.3f, inside + 0.04f), 180f, 0.07f,
                new Color(0.78f, 0.1f, 0.08f));
            Deco("Safety poster", red, 1.1f, 1.5f, 0.02f, -11.8f, 2.2f, inside + 0.02f);
            Text("SAFETY", new Vector3(-11.8f, 2.55f, inside + 0.04f), 180f, 0.24f, white);
            Text("FIRST.", new Vector3(-11.8f, 2.25f, inside + 0.04f), 180f, 0.24f, white);
            Text("ALWAYS.", new Vector3(-11.8f, 1.85f, inside + 0.04f), 180f, 0.14f, gold);
        }

        static void CrossWall(float x0, float x1, float z, float doorX, float doorW)
        {
            // The wall is split around a doorway doorW wide at doorX; any piece narrower than 5 cm
            // is not built, so a doorway against a side wall leaves only the other piece.
            float leftW = doorX - doorW * 0.5f - x0;
            float rightW = x1 - (doorX + doorW * 0.5f);
            if (leftW > 0.05f) Wall("Ply wood wall", _ply, leftW, PlyH, PlyT, x0 + leftW * 0.5f, 1.35f, z);
            if (rightW > 0.05f) Wall("Ply wood wall", _ply, rightW, PlyH, PlyT, x1 - rightW * 0.5f, 1.35f, z);
            // The lintel spans 2.15 to 2.7 m, so every doorway is 2.15 m tall and the walls reach
            // PlyH.
            Deco("Ply wood lintel", _ply, doorW, 0.54999995f, PlyT, doorX, 2.4250002f, z);
            Deco("DoorPaint", _paint, 0.09f, 2.15f, 0.14f, doorX - doorW * 0.5f, 1.075f, z);
            Deco("DoorPaint", _paint, 0.09f, 2.15f, 0.14f, doorX + doorW * 0.5f, 1.075f, z);
        }

        static SwingRangeTarget Facing(SwingRangeTarget.Kind kind, float x, float z, Vector3 toward)
        {
            // The yaw is the heading from the given point toward the target, measured from +z, in
            // degrees. If the two are within 1 cm of each other it is 0.
            var d = new Vector3(x - toward.x, 0f, z - toward.z);
            float yaw = d.sqrMagnitude < 0.0001f ? 0f : Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            return SwingRangeTarget.Create(_root, kind, _o + new Vector3(x, 0f, z), yaw, 1f);
        }

        static void FloorArrow(Vector3 at, float yawDegrees)
        {
            var pivot = new GameObject("FloorArrow").transform;
            // Each bar is a flat painted box inside the pivot, so the pivot's yaw turns the whole
            // arrow.
            void Bar(float bw, float bl, float bx, float bz, float turn)
            {
                var bar = Deco("FloorPaint", _paint, bw, 0.01f, bl, 0f, 0f, 0f);
                bar.SetParent(pivot, false);
                bar.localPosition = new Vector3(bx, 0f, bz);
                bar.localRotation = Quaternion.Euler(0f, turn, 0f);
            }
            pivot.SetParent(_root, false);
            pivot.localPosition = new Vector3(at.x, 0.008f, at.z);
            pivot.localRotation = Quaternion.Euler(0f, yawDegrees, 0f);
            Bar(0.14f, 1f, 0f, 0f, 0f);
            // Two 0.55 m barbs at ±40 degrees near the +z end of the 1 m shaft make the head, so
            // yaw 0 points along +z.
            Bar(0.14f, 0.55f, -0.17f, 0.34f, 40f);
            Bar(0.14f, 0.55f, 0.17f, 0.34f, -40f);
        }

        static void Dress(float hw, float hl)
        {
            // The side walls are divided into 8 m bays, at least two: an 82.8 m building gets nine
            // bays and ten piers from −36 to 36 m.
            int bays = Mathf.Max(2, Mathf.FloorToInt((_l - 4f) / 8f));
            float z0 = -bays * 8f * 0.5f;
            for (int s = -1; s <= 1; s += 2)
            {
                float x = s * (hw + 0.13f);
                float xIn = s * (hw - WallT - 0.04f);
                for (int i = 0; i <= bays; i++)
                    Deco("Pier brick", _pier, 0.26f, Height, 0.7f, x, 5.25f, z0 + i * 8f);
                for (int i = 0; i < bays; i++)
                {
                    float z = z0 + (i + 0.5f) * 8f;
                    Deco("WindowFrame", _trim, 0.1f, 2.1f, 4.4f, s * (hw + 0.05f), 8.1f, z);
                    Pane("Window glass", _glass, 0.06f, 1.8f, 4.1f, s * (hw + 0.1f), 8.1f, z);
                    Deco("WindowMullion", _trim, 0.08f, 1.8f, 0.08f, s * (hw + 0.13f), 8.1f, z);
                    // Each side window has an outer glass pane and an inner frosted pane just
                    // inside the wall.
                    Pane("Window light", _frost, 0.05f, 1.8f, 4.1f, xIn, 8.1f, z);
                    Deco("WindowFrame", _trim, 0.07f, 0.1f, 4.3f, xIn, 7.15f, z);
                }
                Deco("Parapet", _trim, 0.5f, 0.35f, _l + 0.8f, s * (hw + 0.05f), 11.1f, 0f);
            }
            for (int s = -1; s <= 1; s += 2)
                Deco("Parapet", _trim, _w + 0.8f, 0.35f, 0.5f, 0f, 11.1f, s * (hl + 0.05f));
            for (int s = -1; s <= 1; s += 2)
            {
                Deco("Pier brick", _pier, 0.7f, Height, 0.26f, s * (hw - 0.35f), 5.25f, -hl - 0.13f);
                float x = s * (3.5f + (hw - 3.5f) * 0.5f);
                Deco("WindowFrame", _trim, 3.4f, 2.2f, 0.1f, x, 2.6f, -hl - 0.05f);
                Pane("Window glass", _glass, 3.1f, 1.9f, 0.06f, x, 2.6f, -hl - 0.1f);
                Deco("WindowMullion", _trim, 0.08f, 1.9f, 0.08f, x, 2.6f, -hl - 0.13f);
                Pane("Window light", _frost, 3.1f, 1.9f, 0.05f, x, 2.6f, -hl + WallT + 0.04f);
                Deco("DoorLamp", _post, 0.22f, 0.5f, 0.3f, s * 4.4f, 4f, -hl - 0.2f);
                // The door lamps' bulbs have no light of their own; the null below keeps the bulb
                // and light lists the same length.
                var bulb = Pane("DoorLampBulb", _bulb, 0.16f, 0.1f, 0.22f, s * 4.4f, 3.7f, -hl - 0.22f);
                _bulbs.Add(bulb);
                _bulbLights.Add(null);
                Wall("Bollard steel", _paint, 0.22f, 1f, 0.22f, s * 4f, 0.5f, -hl - 1.4f);
            }
            Deco("Shutter metal", _shutter, 6.9f, 0.9f, 0.3f, 0f, 3.95f, -hl + 0.1f);
        }

        static SwingRangeTarget Target(SwingRangeTarget.Kind kind, float x, float z, float scale)
        {
            // Upright by default: yaw 0, facing the same way for every target.
            return SwingRangeTarget.Create(_root, kind, _o + new Vector3(x, 0f, z), 0f, scale);
        }

        static void Crate(float x, float z, float size)
        {
            var crate = Solid("Crate wood~nomerge", _crate, size, size, size, x, size * 0.5f, z);
            // The yaw comes from the crate's position, so rebuilding gives the same turn. C#'s
            // remainder keeps the sign, so the range is −60 to 20 degrees; x 2, z 3 gives 107 % 40
            // = 27, which is 7 degrees.
            crate.localRotation = Quaternion.Euler(0f, (x * 37f + z * 11f) % 40f - 20f, 0f);
            SwingBreakable.Mark(crate, _crate, SwingBreakable.Stuff.Wood,
                SwingBreakable.Toughness(Vector3.one * size, SwingBreakable.Stuff.Wood));
        }

        /// <summary>A solid box that is also registered with the city's boxes.</summary>
        static Transform Wall(string name, Material mat, float w, float h, float d, float x, float y, float z)
        {
            var t = Solid(name, mat, w, h, d, x, y, z);
            // Registered in source units: the centre on x and z, width and depth, then top and
            // bottom heights, with the origin added first. A full-height outer wall runs from _o.y
            // to _o.y + 10.5 m before scaling.
            SwingCityBoxes.Add((_o.x + x) * U, (_o.z + z) * U, w * U, d * U,
                (_o.y + y + h * 0.5f) * U, (_o.y + y - h * 0.5f) * U);
            return t;
        }

        static Transform Solid(string name, Material mat, float w, float h, float d, float x, float y, float z)
        {
            // A unit cube scaled to w × h × d; the collider stays at size one, so it grows with
            // the scale and matches the visible box.
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
            go.transform.SetParent(_root, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            go.GetComponent<MeshRenderer>().sharedMaterial = mat;
            go.transform.localPosition = new Vector3(x, y, z);
            go.transform.localScale = new Vector3(w, h, d);
            go.GetComponent<BoxCollider>().size = Vector3.one;
            return go.transform;
        }

        static Transform Deco(string name, Material mat, float w, float h, float d, float x, float y, float z)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(_root, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            // Decoration has no collider and casts no shadows, so it neither blocks movement nor
            // adds shadow cost.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            go.transform.localPosition = new Vector3(x, y, z);
            go.transform.localScale = new Vector3(w, h, d);
            return go.transform;
        }

        static SwingCarGlass Pane(string name, Material mat, float w, float h, float d, float x, float y, float z)
        {
            // A decoration box with a SwingCarGlass component, which is returned so callers can
            // keep the bulbs.
            return Deco(name + "~nomerge", mat, w, h, d, x, y, z).gameObject.AddComponent<SwingCarGlass>();
        }

        static void HangLight(float x, float z, float y)
        {
            // The cable runs from just above the shade up to the roof line at Height, so it gets
            // shorter the lower the lamp hangs.
            Deco("LampCable", _post, 0.03f, Height - y, 0.03f, x, y + (Height - y) * 0.5f, z);
            Deco("LampShade", _post, 0.7f, 0.18f, 0.7f, x, y, z);
            var bulb = Pane("LampBulb", _bulb, 0.4f, 0.06f, 0.4f, x, y - 0.12f, z);
            var go = new GameObject("RangeLight~nomerge");
            go.transform.SetParent(_root, false);
            // The light sits 0.3 m below the shade, under the bulb pane.
            go.transform.localPosition = new Vector3(x, y - 0.3f, z);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.93f, 0.82f);
            light.range = 17f;
            light.intensity = 1.5f;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.Auto;
            // Added as a pair so the bulb and its light share an index.
            _bulbs.Add(bulb);
            _bulbLights.Add(light);
        }

        // -------------------------------------------------------------- words
        //
        // Signs, lane numbers and posters are TextMesh labels. The label material
        // keeps its own copy of the font texture, which is refreshed whenever the
        // font rebuilds it.

        static Material TextMaterial()
        {
            // The label material is made once and reused.
            if (_textMat != null) return _textMat;
            // Prefers the project's own label shader, then the built-in 3D text shader; if neither
            // is found the font's own material is used and nothing is cached.
            var shader = Shader.Find("Swing/Label3D") ?? Shader.Find("GUI/3D Text Shader");
            if (shader == null) return _font.material;
            _textMat = new Material(shader) { name = "RangeLabel3D", mainTexture = _font.material.mainTexture };
            if (!_textHooked)
            {
                // Font.textureRebuilt fires when a font's atlas is rebuilt; the handler copies the
                // new texture into the cached material so labels keep showing the current glyphs.
                // The flag stops the handler being added more than once.
                Font.textureRebuilt += f =>
                {
                    if (_textMat != null && f == _font) _textMat.mainTexture = f.material.mainTexture;
                };
                _textHooked = true;
            }
            return _textMat;
        }

        static void Text(string text, Vector3 at, float yawDegrees, float height, Color colour)
        {
            // The built-in font is loaded on first use; if it cannot be found, the label is
            // skipped rather than built without a font.
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (_font == null) return;
            var go = new GameObject("RangeText~nomerge");
            go.transform.SetParent(_root, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0f, yawDegrees, 0f);
            var mesh = go.AddComponent<TextMesh>();
            mesh.text = text;
            mesh.font = _font;
            mesh.fontSize = 96;
            mesh.fontStyle = FontStyle.Bold;
            mesh.anchor = TextAnchor.MiddleCenter;
            mesh.alignment = TextAlignment.Center;
            // The 96-point font is drawn with a character size of a tenth of the requested height,
            // anchored at its centre so at is the middle of the text.
            mesh.characterSize = height * 0.1f;
            mesh.color = colour;
            go.GetComponent<MeshRenderer>().sharedMaterial = TextMaterial();
        }

        static void EnsureMaterials()
        {
            // Every material here is made in one pass, so a non-null wall material means all of
            // them already exist.
            if (_wall != null) return;
            _wall = Tri("RangeWall", 8017222, "brick", 0.9f, 0.9f, 0f);
            _pier = Tri("RangePier", 6176820, "brick", 0.9f, 0.9f, 0f);
            _wallIn = Tri("RangeWallInside", 11777720, "brick", 1.5f, 0.92f, 0f);
            _roof = Tri("RangeRoof", 3422267, "metal", 1.2f, 0.7f, 0.4f);
            _shutter = Tri("RangeShutter", 7304827, "siding", 0.5f, 0.6f, 0.5f);
            _red = Std("RangeLineRed", 11740702, 0.7f, 0f);
            _panel = Std("RangeAcousticPanel", 2764081, 0.98f, 0f);
            _glass = Std("RangeGlass", 1450027, 0.08f, 0.6f);
            var realGlass = Shader.Find("Swing/RealGlass");
            // Without the shop-glass shader the storefront uses the same material as the windows;
            // Build compares the two before setting the shop-glass property.
            if (realGlass != null)
            {
                _storeGlass = new Material(realGlass) { name = "RangeShopGlass" };
                _storeGlass.SetColor("_Tint", new Color(0.45f, 0.58f, 0.66f, 0.18f));
            }
            else _storeGlass = _glass;
            _frost = Std("RangeFrostedGlass", 11188160, 0.6f, 0f);
            // Frosted panes and bulbs glow through emission rather than real lights.
            _frost.EnableKeyword("_EMISSION");
            _frost.SetColor("_EmissionColor", new Color(0.62f, 0.72f, 0.8f) * 0.55f);
            _trim = Std("RangeTrim", 2303530, 0.5f, 0.5f);
            _sign = Std("RangeSign", 1382170, 0.6f, 0.2f);
            _bench = Tri("RangeBench", 4869973, "metal", 0.8f, 0.65f, 0.35f);
            _ply = Tri("RangePlywood", 12756083, "wood", 1.1f, 0.92f, 0f);
            _crate = Std("RangeCrate", 9071169, 0.9f, 0f);
            _paint = Std("RangePaint", 15254346, 0.7f, 0f);
            _dirt = Tri("RangeBermDirt", 5916210, "stucco", 0.8f, 1f, 0f);
            _post = Std("RangeLampMetal", 1776670, 0.6f, 0.55f);
            _bulb = Std("RangeLampBulb", 3812368, 0.3f, 0.05f);
            _bulb.EnableKeyword("_EMISSION");
            _bulb.SetColor("_EmissionColor", new Color(1f, 0.85f, 0.63f) * 2.4f);
        }

        static Material Tri(string name, int rgb, string finish, float metresPerTile, float rough, float metal)
        {
            var shader = Shader.Find("Swing/Triplanar");
            // Falls back to a flat Standard material with the same colour, roughness and metalness
            // when the triplanar shader is missing.
            if (shader == null) return Std(name, rgb, rough, metal);
            // The packed colour is unpacked with the top byte as red, the middle as green and the
            // low byte as blue, each divided by 255.
            var m = new Material(shader)
            {
                name = name,
                color = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f)
            };
            m.SetTexture("_MainTex", SwingApartment.FinishTexture(finish));
            m.SetTexture("_BumpMap", SwingApartment.FinishNormal(finish));
            SwingSurfaceGrain.Register(m, "_BumpScale", 1f, false);
            m.SetFloat("_Tile", metresPerTile);
            // Roughness is stored as its inverse, glossiness, so 0.9 rough gives 0.1 gloss.
            m.SetFloat("_Glossiness", 1f - rough);
            m.SetFloat("_Metallic", metal);
            return m;
        }

        static Material Std(string name, int rgb, float rough, float metal)
        {
            // Same colour unpacking and glossiness rule as Tri, on the Standard shader with no
            // textures.
            var m = new Material(Shader.Find("Standard"))
            {
                name = name,
                color = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f)
            };
            m.SetFloat("_Glossiness", 1f - rough);
            m.SetFloat("_Metallic", metal);
            return m;
        }
    }
}
