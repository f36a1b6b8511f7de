/*
 * Picks the sound surface for a swing's raycast hit. Of checks water by position first, then a
 * per-collider cache, and on a miss asks Work. Work tries its checks in a fixed order and the
 * first match wins: marker components, breakable and street-prop kinds, prop materials, lobby
 * names, material names, a whole-word keyword search over the collider's and up to three
 * ancestors' names, size rules for roof and lot shells, and a tower-footprint fallback. Roofed
 * then adjusts the cached answer for each hit by its normal and point. All state is static and
 * shared by every call: the _known cache, the _slabs set that Work fills, and the StringBuilder
 * that Words reuses.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Swing.UnityPort
{
    // Picks the surface a swing released onto apart from what the collider's own
    // layer says. Most of the city shares Default/Ground: streetscape, props,
    // parks, building shells, roofs. This reads the colliders' materials (the
    // plan's `Plan*` list) and object names, and remembers the answer per collider.

    public static class SwingSurfaces
    {
        /// <summary>
        /// Hit coordinates are multiplied by this factor before they go to the brook, pond and
        /// tower queries. Those queries therefore take scaled coordinates: a hit at y = 10 is
        /// passed as 67.6.
        /// </summary>
        const float U = 6.76f;

        /// <summary>
        /// Caches Work's answer by collider instance ID, before Roofed adjusts it. It starts with
        /// room for 512 entries, and Of empties it completely once it grows past 4096.
        /// </summary>
        static readonly Dictionary<int, SwingSfx.Surface> _known =
            new Dictionary<int, SwingSfx.Surface>(512);

        // Colliders built as floor SLABS (`Plancabfad*` materials): the underside
        // reads as a ceiling, a ground-storey top as tile.
        static readonly HashSet<int> _slabs = new HashSet<int>();

        // The lobby's parts, matched by exact name under `LobbyInterior`, a
        // container the keyword table must never read.
        static readonly Dictionary<string, SwingSfx.Surface> Lobby = new Dictionary<string, SwingSfx.Surface>
        {
            { "Sofa", SwingSfx.Surface.Fabric },      { "SofaBack", SwingSfx.Surface.Fabric },
            { "SofaArm", SwingSfx.Surface.Fabric },    { "ChairSeat", SwingSfx.Surface.Fabric },
            { "ChairBack", SwingSfx.Surface.Fabric },  { "DeskFront", SwingSfx.Surface.Wood },
            { "DeskSide", SwingSfx.Surface.Wood },     { "DeskWork", SwingSfx.Surface.Wood },
            { "DeskTop", SwingSfx.Surface.Tile },      { "Column", SwingSfx.Surface.Tile },
            { "FeatureWall", SwingSfx.Surface.Tile },  { "ColumnBase", SwingSfx.Surface.SheetMetal },
            { "MailBacker", SwingSfx.Surface.SheetMetal }, { "Pot", SwingSfx.Surface.Ceramic },
        };

        // Ancestors that say nothing about a surface -- grouping containers and
        // the engine's own buckets. The name search skips any of these above the
        // collider itself.
        static readonly string[] Containers = {
            "street props", "course street", "course lane", "park course", "generated",
            "central park", "apartment tower", "plan geometry", "plan shell", "lot fill",
            "lot colliders", "rooftops", "roof colliders", "prop", "site", "props" };

        // Keywords through the authored names, most specific first. Matched on
        // WHOLE words (with plain `s`/`es` plurals).
        private static readonly (string, SwingSfx.Surface)[] Keywords = {
            ("shelter back", SwingSfx.Surface.Glass), ("bus shelter", SwingSfx.Surface.Steel),
            ("jersey barrier", SwingSfx.Surface.Concrete),
            ("flower bed rim", SwingSfx.Surface.Concrete),
            ("flower bed soil", SwingSfx.Surface.Dirt), ("post and rail", SwingSfx.Surface.Wood),
            ("boardwalk", SwingSfx.Surface.Wood), ("site fence", SwingSfx.Surface.Wood),
            ("site cabin", SwingSfx.Surface.SheetMetal), ("parked car", SwingSfx.Surface.Car),
            ("cargo van", SwingSfx.Surface.Car), ("delivery truck", SwingSfx.Surface.Car),
            // the lobby's own bits: these must not read as "desk"/"column"
            ("desk top", SwingSfx.Surface.Tile),
            ("column base", SwingSfx.Surface.SheetMetal), ("mail backer", SwingSfx.Surface.SheetMetal),
            // a lift cab's parts contain `car`, which is not a street car
            ("lift car", SwingSfx.Surface.Steel), ("car floor", SwingSfx.Surface.Steel),
            ("car side", SwingSfx.Surface.Steel), ("car back", SwingSfx.Surface.Steel),
            ("car ceiling", SwingSfx.Surface.Steel), ("car return", SwingSfx.Surface.Steel),
            ("car head", SwingSfx.Surface.Steel), ("gang floor", SwingSfx.Surface.Steel),
            ("park ground", SwingSfx.Surface.Dirt), ("pond rim", SwingSfx.Surface.Concrete),
            ("brook bank", SwingSfx.Surface.Concrete), ("roll off container", SwingSfx.Surface.Steel),
            ("works barrier", SwingSfx.Surface.Plastic),
            ("glass", SwingSfx.Surface.Glass), ("window", SwingSfx.Surface.Glass),
            ("pane", SwingSfx.Surface.Glass), ("windshield", SwingSfx.Surface.Glass),
            ("bottle", SwingSfx.Surface.GlassSmall), ("jar", SwingSfx.Surface.GlassSmall),
            ("sofa", SwingSfx.Surface.Fabric), ("couch", SwingSfx.Surface.Fabric),
            ("cushion", SwingSfx.Surface.Fabric), ("mattress", SwingSfx.Surface.Fabric),
            ("pillow", SwingSfx.Surface.Fabric), ("curtain", SwingSfx.Surface.Fabric),
            ("rug", SwingSfx.Surface.Fabric), ("armchair", SwingSfx.Surface.Fabric),
            ("chair", SwingSfx.Surface.Fabric), ("seat", SwingSfx.Surface.Fabric),
            ("banner", SwingSfx.Surface.Fabric),
            ("mug", SwingSfx.Surface.Ceramic), ("cup", SwingSfx.Surface.Ceramic),
            ("plate", SwingSfx.Surface.Ceramic), ("vase", SwingSfx.Surface.Ceramic),
            ("pot", SwingSfx.Surface.Ceramic), ("toilet", SwingSfx.Surface.Ceramic),
            ("sink", SwingSfx.Surface.Ceramic),
            ("tile", SwingSfx.Surface.Tile), ("marble", SwingSfx.Surface.Tile),
            ("cardboard", SwingSfx.Surface.Cardboard), ("carton", SwingSfx.Surface.Cardboard),
            ("parcel", SwingSfx.Surface.Cardboard),
            ("cone", SwingSfx.Surface.Plastic), ("plastic", SwingSfx.Surface.Plastic),
            ("cooler", SwingSfx.Surface.Plastic),
            ("hedge", SwingSfx.Surface.Foliage), ("bush", SwingSfx.Surface.Foliage),
            ("shrub", SwingSfx.Surface.Foliage), ("crown", SwingSfx.Surface.Foliage),
            ("canopy", SwingSfx.Surface.Foliage),
            ("flower", SwingSfx.Surface.Foliage), ("foliage", SwingSfx.Surface.Foliage),
            ("plantleaf", SwingSfx.Surface.Foliage),
            ("soil", SwingSfx.Surface.Dirt), ("lawn", SwingSfx.Surface.Dirt),
            ("grass", SwingSfx.Surface.Dirt), ("dirt", SwingSfx.Surface.Dirt),
            ("turf", SwingSfx.Surface.Dirt), ("planter", SwingSfx.Surface.Dirt),
            // `furn` is checked AFTER the specific seating names above, so a
            // `furn sofa` still reads fabric.
            ("furn", SwingSfx.Surface.Wood),
            ("wood", SwingSfx.Surface.Wood), ("plywood", SwingSfx.Surface.Wood),
            ("bench", SwingSfx.Surface.Wood), ("slat", SwingSfx.Surface.Wood),
            ("pallet", SwingSfx.Surface.Wood), ("board", SwingSfx.Surface.Wood),
            ("plank", SwingSfx.Surface.Wood), ("crate", SwingSfx.Surface.Wood),
            ("footbridge", SwingSfx.Surface.Wood),
            ("picnic", SwingSfx.Surface.Wood), ("lumber", SwingSfx.Surface.Wood),
            ("door", SwingSfx.Surface.Wood), ("leaf", SwingSfx.Surface.Wood),
            ("table", SwingSfx.Surface.Wood), ("desk", SwingSfx.Surface.Wood),
            ("shelf", SwingSfx.Surface.Wood), ("cabinet", SwingSfx.Surface.Wood),
            ("deck", SwingSfx.Surface.Wood), ("hoarding", SwingSfx.Surface.Wood),
            ("trunk", SwingSfx.Surface.Wood), ("stage", SwingSfx.Surface.Wood),
            ("bandstand", SwingSfx.Surface.Wood), ("pier", SwingSfx.Surface.Wood),
            ("dock plank", SwingSfx.Surface.Wood),
            ("sign", SwingSfx.Surface.SheetMetal), ("signage", SwingSfx.Surface.SheetMetal),
            ("mailbox", SwingSfx.Surface.SheetMetal), ("newsstand", SwingSfx.Surface.SheetMetal),
            ("kiosk", SwingSfx.Surface.SheetMetal), ("vending", SwingSfx.Surface.SheetMetal),
            ("shutter", SwingSfx.Surface.SheetMetal), ("vent", SwingSfx.Surface.SheetMetal),
            ("duct", SwingSfx.Surface.SheetMetal), ("tank", SwingSfx.Surface.SheetMetal),
            ("unit", SwingSfx.Surface.SheetMetal), ("fridge", SwingSfx.Surface.SheetMetal),
            ("locker", SwingSfx.Surface.SheetMetal), ("cart", SwingSfx.Surface.SheetMetal),
            ("bin", SwingSfx.Surface.SheetMetal), ("trash", SwingSfx.Surface.SheetMetal),
            ("can", SwingSfx.Surface.SheetMetal), ("cabin", SwingSfx.Surface.SheetMetal),
            ("store", SwingSfx.Surface.SheetMetal), ("warehouse", SwingSfx.Surface.SheetMetal),
            ("corrugated", SwingSfx.Surface.SheetMetal),
            ("dumpster", SwingSfx.Surface.Steel), ("container", SwingSfx.Surface.Steel),
            ("skip", SwingSfx.Surface.Steel), ("rail", SwingSfx.Surface.Steel),
            ("pipe", SwingSfx.Surface.Steel), ("tube", SwingSfx.Surface.Steel),
            ("pole", SwingSfx.Surface.Steel), ("lamp", SwingSfx.Surface.Steel),
            ("post", SwingSfx.Surface.Steel), ("beam", SwingSfx.Surface.Steel),
            ("girder", SwingSfx.Surface.Steel), ("crane", SwingSfx.Surface.Steel),
            ("jib", SwingSfx.Surface.Steel), ("hook", SwingSfx.Surface.Steel),
            ("steel", SwingSfx.Surface.Steel), ("chain", SwingSfx.Surface.Steel),
            ("fence", SwingSfx.Surface.Steel), ("hydrant", SwingSfx.Surface.Steel),
            ("meter", SwingSfx.Surface.Steel), ("scaffold", SwingSfx.Surface.Steel),
            ("bollard", SwingSfx.Surface.Steel),
            ("mast", SwingSfx.Surface.Steel), ("ladder", SwingSfx.Surface.Steel),
            ("cradle", SwingSfx.Surface.Steel), ("metal", SwingSfx.Surface.Steel),
            ("iron", SwingSfx.Surface.Steel), ("ironwork", SwingSfx.Surface.Steel),
            ("pergola", SwingSfx.Surface.Steel), ("rack", SwingSfx.Surface.Steel),
            ("train", SwingSfx.Surface.Steel),
            ("brick", SwingSfx.Surface.Brick), ("brownstone", SwingSfx.Surface.Brick),
            ("bulkhead", SwingSfx.Surface.Brick),
            ("road", SwingSfx.Surface.Asphalt), ("asphalt", SwingSfx.Surface.Asphalt),
            ("carriageway", SwingSfx.Surface.Asphalt), ("broadway", SwingSfx.Surface.Asphalt),
            ("plaster", SwingSfx.Surface.Drywall), ("drywall", SwingSfx.Surface.Drywall),
            ("partition", SwingSfx.Surface.Drywall), ("ceiling", SwingSfx.Surface.Drywall),
            ("sidewalk", SwingSfx.Surface.Concrete), ("kerb", SwingSfx.Surface.Concrete),
            ("curb", SwingSfx.Surface.Concrete), ("plaza", SwingSfx.Surface.Concrete),
            ("promenade", SwingSfx.Surface.Concrete), ("quay", SwingSfx.Surface.Concrete),
            ("apron", SwingSfx.Surface.Concrete), ("floor", SwingSfx.Surface.Concrete),
            ("column", SwingSfx.Surface.Concrete), ("parapet", SwingSfx.Surface.Concrete),
            ("stone", SwingSfx.Surface.Concrete), ("stucco", SwingSfx.Surface.Concrete),
            ("concrete", SwingSfx.Surface.Concrete), ("slab", SwingSfx.Surface.Concrete),
            ("wall", SwingSfx.Surface.Concrete),
        };

        /// <summary>
        /// Entry point for a hit. A hit with no collider gives Concrete. Water is tested before the
        /// cache because it depends on the hit point, not on the collider, so any collider whose
        /// hit lands in the brook or pond sounds as Water.
        /// </summary>
        public static SwingSfx.Surface Of(RaycastHit hit)
        {
            var col = hit.collider;
            if (col == null) return SwingSfx.Surface.Concrete;
            if (InWater(hit.point)) return SwingSfx.Surface.Water;
            int id = col.GetInstanceID();
            // On a cache hit Work is skipped, but Roofed still runs, because slab faces, parapet
            // tops and tower walls depend on this particular hit's normal and point.
            if (_known.TryGetValue(id, out var cached)) return Roofed(col, hit, cached);
            var surface = Work(col, hit);
            // Clearing the cache here does not clear _slabs. A slab collider keeps its slab flag
            // after a clear, and Work adds it again when it runs for that collider.
            if (_known.Count > 4096) _known.Clear();
            _known[id] = surface;
            // Roofed AFTER the cache: it depends on the hit, not just the collider.
            return Roofed(col, hit, surface);
        }

        /// <summary>
        /// Sends the raw point to the brook test. The pond test gets x and z multiplied by U. The
        /// scaled height must be at most the pond's water level plus one, so a hit just above the
        /// surface still counts as water.
        /// </summary>
        private static bool InWater(Vector3 p)
        {
            bool inWater = SwingAlleyCourse.InBrook(p);
            inWater |= SwingCentralPark.IsInPond(p.x * U, p.z * U)
                       && p.y * U <= SwingCentralPark.PondWaterY + 1f;
            return inWater;
        }

        // Adjusts the cached answer by the hit's direction and position: slab
        // undersides, roof-parapet tops, and walls inside a tower's footprint.
        private static SwingSfx.Surface Roofed(Collider col, RaycastHit hit, SwingSfx.Surface s)
        {
            // A slab always returns from this block, so the parapet and tower rules below never
            // apply to slabs. A normal.y below -0.7 means the face points within about 46 degrees
            // of straight down.
            if (_slabs.Contains(col.GetInstanceID()))
            {
                if (hit.normal.y < -0.7f)
                    return SwingSfx.Surface.Drywall;        // an underside: ceilings and soffits
                // An upward face counts as tile only when the scaled height falls in the
                // apartment's ground storey. Upward faces on higher floors keep the cached answer.
                if (hit.normal.y > 0.7f && SwingApartment.IsGroundStorey(hit.point.y * U))
                    return SwingSfx.Surface.Tile;           // ground-storey top
                return s;
            }
            // A brick surface facing upward, such as the top of a parapet, is reported as
            // Concrete. This check returns before the tower test, so an upward brick face never
            // becomes Drywall.
            if (s == SwingSfx.Surface.Brick && hit.normal.y > 0.7f)
                return SwingSfx.Surface.Concrete;          // roof-parapet tops
            bool indoorSlab = s == SwingSfx.Surface.Concrete || s == SwingSfx.Surface.Brick;
            // The threshold of 0.7 covers walls and also downward faces. For example, a concrete
            // wall hit with normal (1,0,0) whose scaled point lies inside a tower returns Drywall.
            // Floors, where normal.y is greater than 0.7, keep Concrete.
            if (indoorSlab && hit.normal.y < 0.7f)
            {
                var p = hit.point;
                if (SwingApartment.IsInsideTower(p.x * U, p.y * U, p.z * U))
                    return SwingSfx.Surface.Drywall;
            }
            return s;
        }

        /// <summary>
        /// Runs only on a cache miss. Its answer must depend on the collider alone, because Of
        /// reuses it for later hits. The one exception is the final tower test, which reads this
        /// first hit's point. The glass and bars markers are looked up only on the collider's own
        /// GameObject.
        /// </summary>
        private static SwingSfx.Surface Work(Collider col, RaycastHit hit)
        {
            if (col.GetComponent<SwingApartmentGlass>() != null) return SwingSfx.Surface.Glass;
            if (col.GetComponent<SwingBars>() != null) return SwingSfx.Surface.Steel;
            if (SwingHeliCrew.IsBody(col)) return SwingSfx.Surface.Body;
            if (SwingBoats.IsHelmsman(col)) return SwingSfx.Surface.Body;
            if (SwingCabCrew.IsBody(col)) return SwingSfx.Surface.Body;
            // GetComponentInParent also checks the collider's own object, so a breakable on the
            // collider or on any ancestor decides here. Any Stuff value not listed below reads as
            // Wood.
            var breakable = col.GetComponentInParent<SwingBreakable>();
            if (breakable != null)
                switch (breakable.stuff)
                {
                    case SwingBreakable.Stuff.Soft: return SwingSfx.Surface.Upholstery;
                    case SwingBreakable.Stuff.Metal:
                    case SwingBreakable.Stuff.Appliance: return SwingSfx.Surface.SheetMetal;
                    case SwingBreakable.Stuff.Stone: return SwingSfx.Surface.Ceramic;
                    default: return SwingSfx.Surface.Wood;
                }
            var streetProp = col.GetComponentInParent<SwingStreetProp>();
            if (streetProp != null)
            {
                // SwingStreetFurniture gets the first say for any street prop. The prop's kind
                // decides only when that call returns false, and kinds not listed below read as
                // SheetMetal.
                if (SwingStreetFurniture.Surface(col, out var furnSfx)) return furnSfx;
                switch (streetProp.kind)
                {
                    case SwingStreetProp.Kind.Dumpster:
                    case SwingStreetProp.Kind.Meter:
                    case SwingStreetProp.Kind.Hydrant: return SwingSfx.Surface.Steel;
                    case SwingStreetProp.Kind.Cone: return SwingSfx.Surface.Plastic;
                    case SwingStreetProp.Kind.WaterTank: return SwingSfx.Surface.Wood;
                    case SwingStreetProp.Kind.Aerial: return SwingSfx.Surface.Steel;
                    default: return SwingSfx.Surface.SheetMetal;    // Newsstand, VendingMachine
                }
            }
            // Null when the collider's own GameObject has no Renderer, for example a collider on a
            // separate child object. Every material check below then falls through.
            var mat = MaterialOf(col);

            // A SwingProp part never reaches the lobby, material-name or keyword checks; it ends
            // with Ceramic when nothing earlier matches. The transparency check comes before
            // PlanFinish, so a translucent Plan material on a prop reads as GlassSmall rather than
            // Glass.
            if (col.GetComponentInParent<SwingProp>() != null)
            {
                // A tinted transparent material on a prop is glazing
                if (mat != null && mat.HasProperty("_Color") && mat.color.a < 0.95f)
                    return SwingSfx.Surface.GlassSmall;
                // Plan material answers any prop part it knows
                if (PlanFinish(mat, out var finish)) return finish;
                return SwingSfx.Surface.Ceramic;
            }

            // The lobby block: one palette across its props, own surface each.
            // A name with no LobbyInterior parent answers through the keyword
            // table instead.
            var p2 = col.transform.parent;
            // Uses an exact, case-sensitive name match, and only when the direct parent is
            // LobbyInterior. A collider named Sofa anywhere else goes to the keyword table.
            if (p2 != null && p2.name == "LobbyInterior" && Lobby.TryGetValue(col.name, out var lobby))
                return lobby;

            // Plan materials beat walking up to the `apartment tower` container.
            if (mat != null)
            {
                // A Plancabfad material is recorded as a slab here, so Roofed can later turn its
                // underside into Drywall and a ground-storey top into Tile. The set is never
                // emptied.
                if (PlanFinish(mat, out var painted))
                {
                    if (mat.name.StartsWith("Plancabfad"))
                        _slabs.Add(col.GetInstanceID());
                    return painted;
                }
                var mname = mat.name;
                // The prefix is ten characters long, so index 10 is the character right after it.
                // For example, Building_04 gives '4' and reads Brick, while Building_01 reads
                // Concrete. A name that is exactly the prefix falls back to '0' and reads
                // Concrete.
                if (mname.StartsWith("Building_0"))
                {
                    // palette variant: 4 and 5 brick, the rest concrete
                    char v = mname.Length > 10 ? mname[10] : '0';
                    return v == '4' || v == '5' ? SwingSfx.Surface.Brick : SwingSfx.Surface.Concrete;
                }
                if (mname.StartsWith("CarGlass")) return SwingSfx.Surface.Glass;
                if (mname.StartsWith("Train")) return SwingSfx.Surface.Steel;
                if (mname.StartsWith("StationTile")) return SwingSfx.Surface.Tile;
            }

            var t = col.transform;
            // Visits the collider itself (i = 0) and at most three ancestors, and stops early at
            // the root. Container names are skipped only above the collider. For example, a parent
            // named SiteCabin reads "site cabin", starts with "site " and is passed over, while
            // the same name on the collider itself is still matched.
            for (int i = 0; i < 4 && t != null; i++, t = t.parent)
            {
                string words = Words(t.name);
                // A parent named like a CONTAINER is that bucket, not a material.
                if (i > 0 && IsContainer(words)) continue;
                if (Match(words, out var found)) return found;
            }
            // The material name is searched only after all the object names have failed, so an
            // object name always takes precedence over its material.
            if (mat != null && Match(Words(mat.name), out var matched)) return matched;
            var n = col.name;
            // The engine's own roof shells: answered by their proportions.
            if (n.StartsWith("RoofSolid") || n.StartsWith("LotSolid"))
                return BySize(col.bounds.size, roof: n.StartsWith("RoofSolid"));
            // Anything else inside the residential tower's footprint is drywall.
            var p = hit.point;
            // The last resort before plain Concrete. It reads this hit's point, and the result is
            // then cached for the collider, so later hits reuse it even when they land elsewhere.
            if (SwingApartment.IsInsideTower(p.x * U, p.y * U, p.z * U))
                return SwingSfx.Surface.Drywall;
            return SwingSfx.Surface.Concrete;
        }

        /// <summary>
        /// sharedMaterial is the renderer's first material. Reading it does not create a
        /// per-renderer instance, unlike Renderer.material.
        /// </summary>
        private static Material MaterialOf(Collider col)
        {
            var r = col.GetComponent<Renderer>();
            return r != null ? r.sharedMaterial : null;
        }

        // A plan material's own declaration: its name suffix, or a tinted
        // transparent material reading as glass.
        private static bool PlanFinish(Material mat, out SwingSfx.Surface s)
        {
            // Leaves the output at Concrete whenever it returns false, so callers must check the
            // return value. Any material whose name does not start with Plan is rejected
            // immediately.
            s = SwingSfx.Surface.Concrete;
            if (mat == null) return false;
            string name = mat.name;
            if (!name.StartsWith("Plan")) return false;
            // Drop the trailing " (Instance)" clone suffix.
            int sp = name.IndexOf(' ');
            // For example, "Plan_wood (Instance)" becomes "Plan_wood" and reads Wood. Everything
            // from the first space on is dropped. A space at index 0 is ignored, because sp must
            // be greater than 0.
            if (sp > 0) name = name.Substring(0, sp);

            if (name.EndsWith("_wood")) { s = SwingSfx.Surface.Wood; return true; }
            if (name.EndsWith("_plaster")) { s = SwingSfx.Surface.Drywall; return true; }
            if (name.EndsWith("_metal")) { s = SwingSfx.Surface.SheetMetal; return true; }
            if (name.EndsWith("_fabric")) { s = SwingSfx.Surface.Fabric; return true; }
            // The suffix tests run in order, so a name ending in Tri is Concrete. Transparency is
            // checked only when no suffix matches: an alpha below 0.95 means Glass.
            if (name.EndsWith("Tri")) { s = SwingSfx.Surface.Concrete; return true; }
            if (mat.HasProperty("_Color") && mat.color.a < 0.95f) { s = SwingSfx.Surface.Glass; return true; }
            return false;
        }

        // A surface from the box's proportions, for names no table knows.
        private static SwingSfx.Surface BySize(Vector3 size, bool roof)
        {
            // col.bounds is the world-space axis-aligned box, so rotating an object widens its
            // span and across. t is the height, span is the longer horizontal side and across is
            // the shorter one. On a roof, a box under 0.35 tall reads as a deck, and a small, low
            // box reads as a shed.
            float t = size.y, span = Mathf.Max(size.x, size.z), across = Mathf.Min(size.x, size.z);
            if (roof)
            {
                if (t < 0.35f) return SwingSfx.Surface.Wood;           // a deck
                if (span < 4f && t < 3.2f) return SwingSfx.Surface.SheetMetal; // a shed
                return SwingSfx.Surface.Brick;
            }
            // The rules are tried in order. For example, a size of (1.9, 1.5, 4.6) gives span 4.6,
            // across 1.9 and t 1.5, which passes the vehicle test and returns Car. A box 3 tall
            // with span 0.4 returns Steel first.
            if (t > 2f && span < 0.6f) return SwingSfx.Surface.Steel;  // a mast
            // A vehicle-length footprint at a car's height
            if (span > 4f && span < 6.8f && across > 1.5f && across < 2.8f && t > 0.8f && t < 2.3f)
                return SwingSfx.Surface.Car;
            // A small footprint at about a person's height reads as SheetMetal. A thin, tall, long
            // box reads as Wood, as a board would. Anything else falls to Concrete.
            if (span < 1.4f && t > 1.1f && t < 1.9f) return SwingSfx.Surface.SheetMetal;
            if (across < 0.35f && t > 1.2f && span > 1.5f) return SwingSfx.Surface.Wood;
            return SwingSfx.Surface.Concrete;
        }

        /// <summary>
        /// Expects the lower-cased output of Words. A name matches when it equals a container name
        /// or starts with one followed by a space. For example, "lot colliders 2" matches "lot
        /// colliders", while "propsx" does not match "props".
        /// </summary>
        private static bool IsContainer(string words)
        {
            foreach (var c in Containers)
                if (words == c || words.StartsWith(c + " ")) return true;
            return false;
        }

        // Whole-word match: no rule is a substring grep.
        private static bool Match(string words, out SwingSfx.Surface surface)
        {
            // The output stays Concrete when nothing matches, and empty words never match. Padding
            // with spaces lets a keyword match at the start or end of the words.
            surface = SwingSfx.Surface.Concrete;
            if (string.IsNullOrEmpty(words)) return false;
            string padded = " " + words + " ";
            // The first entry in table order wins, which is why longer phrases come before single
            // words. For example, "furn sofa" finds "sofa" before "furn" and reads Fabric. Only
            // whole words match, so "cabinet" never matches "cabin". Only plain "s" and "es"
            // plurals are recognised: "benches" matches "bench", but "shelves" does not match
            // "shelf".
            foreach (var (keyword, found) in Keywords)
                if (padded.Contains(" " + keyword + " ") || padded.Contains(" " + keyword + "s ")
                    || padded.Contains(" " + keyword + "es "))
                { surface = found; return true; }
            return false;
        }

        // CamelCase and punctuation into lower-case words: "BarStool1" -> "bar stool".
        private static readonly StringBuilder _sb = new StringBuilder(64);

        /// <summary>
        /// Starts a new word at an upper-case letter that follows a lower-case one. For example,
        /// "BarStool1" gives "bar stool": the S follows r, so a space goes in, and the 1 becomes a
        /// trailing space that Trim removes. A run of capitals stays joined, so "HVACUnit" gives
        /// "hvacunit".
        /// </summary>
        private static string Words(string name)
        {
            // The shared builder is cleared before the empty check, so no text from a previous
            // call can leak into this one.
            _sb.Clear();
            if (string.IsNullOrEmpty(name)) return "";
            char prev = ' ';
            foreach (char c in name)
            {
                if (char.IsLetter(c))
                {
                    // prev also records non-letters, so in "a1B" the B follows the 1. Only the
                    // space that the digit already added separates the words, giving "a b".
                    if (char.IsUpper(c) && char.IsLower(prev) && _sb.Length > 0
                        && _sb[_sb.Length - 1] != ' ')
                        _sb.Append(' ');
                    _sb.Append(char.ToLowerInvariant(c));
                }
                else if (_sb.Length > 0 && _sb[_sb.Length - 1] != ' ')
                    _sb.Append(' ');
                // A run of digits or punctuation becomes a single space, because a space is
                // appended only when the last character written is not already a space.
                prev = c;
            }
            // Returns a new string, so the caller's result is not affected when the next call
            // reuses the builder.
            return _sb.ToString().Trim();
        }
    }
}
