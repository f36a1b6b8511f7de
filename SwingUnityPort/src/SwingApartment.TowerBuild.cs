/*
 * Turns plan boxes, each described by a string-keyed dictionary, into tower scene objects, and
 * sorts each box by its size, height, position and coded values. InWalkedBand decides which
 * storeys get full detail. EmitBox uses it to drop or record unseen interior boxes and to build
 * glass, props, breakables, colliders, seats input, lights and city collision for the rest.
 * BuildFlatBoxes first rebinds the tower's home obstacle, wall, furniture, record and light
 * collections to a RoomFlat's own, so later EmitBox and IsClearOfObstacles calls read and write
 * that flat's data. FindSeats runs afterwards over collected furniture tuples of the same shape
 * EmitBox stores in furnNow.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        private sealed partial class TowerBuild
        {
            /// <summary>
            /// Converts local height to a fractional storey index above apronTop and accepts it
            /// from 0.55 below to 1.05 above any walked floor or the home floor (a negative home
            /// floor is skipped), or when BelowBand says so. Example: apronTop 0, story 10, y 25
            /// gives tile 2.5, inside the 1.45–3.05 window of walked floor 2. Both bounds are
            /// strict.
            /// </summary>
            internal bool InWalkedBand(float yLocal)
            {
                var tile = (yLocal - this.apronTop) / this.story;
                foreach (var w in this.walkedFloors)
                    if (tile > w - 0.55f && tile < w + 1.05f) return true;
                if (this.homeFloor >= 0 && tile > this.homeFloor - 0.55f && tile < this.homeFloor + 1.05f) return true;
                if (SwingApartment.BelowBand(tile, this.homeFloor)) return true;
                return false;
            }
            internal void AddCityCollider(float x, float y, float z, float w, float h, float d, bool floor)
            {
                // x and z are rotated in place first, so the root offset below is added to the
                // rotated position.
                SwingApartment.YawXZ(ref x, ref z);
                var width = w;
                var depth = d;
                // Beyond a 45-degree plan yaw the footprint is swapped so the box keeps matching
                // the rotated plan.
                if (Mathf.Abs(PlanYaw) > 45f) { width = d; depth = w; }
                if (floor)
                {
                    // Thin slabs go to the floor list, all else to the general box list; both take
                    // top and bottom from centre ± h/2.
                    SwingCityBoxes.AddFloor(this.rootSrc.x + x, this.rootSrc.z + z, width, depth,
                        this.rootSrc.y + y + h * 0.5f, this.rootSrc.y + y - h * 0.5f);
                }
                else
                {
                    SwingCityBoxes.Add(this.rootSrc.x + x, this.rootSrc.z + z, width, depth,
                        this.rootSrc.y + y + h * 0.5f, this.rootSrc.y + y - h * 0.5f);
                }
            }
            internal bool IsDoorHead(float bx, float by, float bz, float bh)
            {
                // Only heights in (2.9052, 7.7472] can be door heads.
                if (bh <= 2.9052f || bh > 7.7472f) return false;
                var bb = by - bh * 0.5f;
                // The 0.05 bias lets a bottom sitting just under a storey line still count as that
                // storey. Example: apronTop 0, story 40, bottom 33 gives floor(0.825+0.05) = 0.
                var k = Mathf.FloorToInt((bb - this.apronTop) / this.story + 0.05f);
                // The head must start at least 15.7365 above its storey floor before the lookup.
                if (bb - (this.apronTop + k * this.story) < 15.7365f) return false;
                // The key joins storey index and x, z divided by Ft to one decimal, so entries in
                // doorHeads must be written in that exact format.
                return this.doorHeads.Contains($"{k}:{bx / Ft:0.0}:{bz / Ft:0.0}");
            }
            internal void EmitBox(object o)
            {
                // Anything other than a string-keyed dictionary is ignored and builds nothing.
                if (!(o is Dictionary<string, object> m)) return;
                var w = SwingApartment.F(m, "w", 0f) * Ft;
                var h = SwingApartment.F(m, "h", 0f) * Ft;
                var d = SwingApartment.F(m, "d", 0f) * Ft;
                var x = SwingApartment.F(m, "x", 0f) * Ft;
                // Plan values are scaled by Ft, and y is then lifted by apronTop into tower-local
                // height.
                var y = SwingApartment.F(m, "y", 0f) * Ft + this.apronTop;
                var z = SwingApartment.F(m, "z", 0f) * Ft;
                // Large, tall boxes with this "c" value whose top meets a stair surface within
                // SlabT and whose centre lies in that stair's half-extents are cut to one Ft below
                // their top; only the first matching stair is used.
                if ((int)SwingApartment.F(m, "c", 0) == 11117724 && Mathf.Min(w, d) >= 3.6315f && h > 2.431f)
                {
                    var trueTop = y + h * 0.5f;
                    var bottom = y - h * 0.5f;
                    for (var si = 0; si < this.stairSurfaces.Count; si++)
                    {
                        var (stairX, stairZ, halfX, halfZ, contactY) = this.stairSurfaces[si];
                        if (Mathf.Abs(contactY - trueTop) > SwingApartment.SlabT) continue;
                        if (Mathf.Abs(x - stairX) > halfX || Mathf.Abs(z - stairZ) > halfZ) continue;
                        var clippedBottom = Mathf.Max(bottom, trueTop - Ft);
                        // A box already no thicker than Ft is left whole and not counted as
                        // trimmed.
                        if (clippedBottom <= bottom + 0.01f) break;
                        y = (trueTop + clippedBottom) * 0.5f;
                        h = trueTop - clippedBottom;
                        this.soffitTrimmed++;
                        break;
                    }
                }
                // A box counts as a home obstacle when a home exists, its span overlaps the band
                // from SlabT to 14.526 above homeBase, and its narrow side is under 72.63.
                var obstacle = this.home != null
                    && y + h * 0.5f > this.homeBase + SwingApartment.SlabT
                    && y - h * 0.5f < this.homeBase + 14.526f
                    && Mathf.Min(w, d) < 72.63f;
                if (obstacle)
                {
                    var bw = w; var bd = d;
                    var rot = SwingApartment.L(m, "q");
                    // A "q" whose second component is near ±0.7071 (a quarter turn about the
                    // vertical axis, since it is later read as x, y, z, w) swaps the footprint
                    // extents.
                    if (rot != null && rot.Count == 4 && Mathf.Abs(Mathf.Abs(SwingApartment.F(rot[1])) - 0.7071f) < 0.05f) { bw = d; bd = w; }
                    // With boxFlat set, obstacle data goes to that flat's lists, otherwise to the
                    // home lists; both take the same tests.
                    if (this.boxFlat != null)
                    {
                        this.boxFlat.obstacles.Add(new Vector4(x, z, bw * 0.5f, bd * 0.5f));
                        // Walls are tall, thin but at least SlabT thick, longer than WinSill and
                        // not furniture; obstacles store half extents, walls full extents.
                        if (h > 12.105f && Mathf.Min(bw, bd) < 3.8736f
                            && Mathf.Min(bw, bd) >= SwingApartment.SlabT && Mathf.Max(bw, bd) > SwingApartment.WinSill
                            && SwingApartment.F(m, "f", 0) < 0.5f)
                            this.boxFlat.walls.Add(new Vector4(x, z, bw, bd));
                        if (SwingApartment.F(m, "f", 0) > 0.5f) this.boxFlat.furn.Add(new Vector2(x, z));
                    }
                    else
                    {
                        this.homeObstacles.Add(new Vector4(x, z, bw * 0.5f, bd * 0.5f));
                        if (h > 12.105f && Mathf.Min(bw, bd) < 3.8736f
                            && Mathf.Min(bw, bd) >= SwingApartment.SlabT && Mathf.Max(bw, bd) > SwingApartment.WinSill
                            && SwingApartment.F(m, "f", 0) < 0.5f)
                            this.homeWalls.Add(new Vector4(x, z, bw, bd));
                        if (SwingApartment.F(m, "f", 0) > 0.5f)
                            this.homeFurn.Add(new Vector2(x, z));
                    }
                }
                var opacity = SwingApartment.F(m, "o", 1f);
                // Furniture in the lower 90% of the first storey within 14.526 of the lobby axis
                // is dropped before any object is built.
                if (SwingApartment.F(m, "f", 0f) > 0.5f
                    && y < this.apronTop + this.story * 0.9f
                    && Mathf.Abs(x - this.lobbyAxisX) < 14.526f)
                {
                    this.lobbyCleared++;
                    return;
                }
                // Boxes outside the walked band and below the roof are mostly not built; only a
                // few kinds below survive.
                if (!this.InWalkedBand(y) && y < this.roofBaseY)
                {
                    var rgb = (int)SwingApartment.F(m, "c", 0);
                    // Large translucent boxes become recorded panes with no object. The pane is
                    // moved to the outer face along the sign of z or x. Example: w 20, d 1, z −30
                    // gives normal −1 and sz = −30 − (0.5 − 0.04842) ≈ −30.452.
                    if (opacity < 0.999f && h > 4.842f && Mathf.Max(w, d) > 3.6315f)
                    {
                        var alongX = w >= d;
                        var normal = alongX ? Mathf.Sign(z) : Mathf.Sign(x);
                        var half = Mathf.Min(w, d) * 0.5f - 0.04842f;
                        var sx = alongX ? x : x + normal * half;
                        var sz = alongX ? z + normal * half : z;
                        this.shellPanes.Add((sx, y, sz, alongX ? w : d, h, alongX, normal));
                        this.allPanes.Add((sx, y, sz, alongX ? w : d, h, alongX, normal));
                        this.shelled++;
                        return;
                    }
                    // Kept when near the shell edge, a thin wide slab with this "c" value, or one
                    // of the three column values; furniture is always dropped here.
                    var large = Mathf.Abs(x) + w * 0.5f > this.shellHalfX - 2.9052f
                             || Mathf.Abs(z) + d * 0.5f > this.shellHalfZ - 2.9052f;
                    var softBrick = rgb == 13287341
                        && h <= 0.84735f
                        && w * d > 293.06207f;
                    var mainsColumn = rgb == 9080984 || rgb == 11117724 || rgb == 12169120;
                    if (!(large || softBrick || mainsColumn) || SwingApartment.F(m, "f", 0f) > 0.5f)
                    {
                        this.shelled++;
                        return;
                    }
                }
                var mat = SwingApartment.PlanMat((int)SwingApartment.F(m, "c", 0), SwingApartment.F(m, "r", 0.85f), SwingApartment.F(m, "m", 0),
                    opacity,
                    SwingApartment.F(m, "e", 0f) > 0.5f);
                var solid = SwingApartment.F(m, "s", 0f) > 0.5f;
                var furniture = SwingApartment.F(m, "f", 0f) > 0.5f && h >= 2.9052f;
                // Translucent, tall, wide boxes in the walked band become real glass objects
                // wherever they sit; only those near the shell are also recorded as panes.
                var partialGlass = opacity < 0.999f && this.InWalkedBand(y) && h > 4.842f
                    && Mathf.Max(w, d) > 3.6315f;
                if (partialGlass)
                {
                    var faceSpan = Mathf.Max(w, d);
                    var outXFace = Mathf.Abs(x) + faceSpan * 0.5f;
                    var outZFace = Mathf.Abs(z) + faceSpan * 0.5f;
                    if (outXFace > this.shellHalfX - 2.9052f || outZFace > this.shellHalfZ - 2.9052f)
                    {
                        var alongX = w >= d;
                        var normal = alongX ? Mathf.Sign(z) : Mathf.Sign(x);
                        var half = Mathf.Min(w, d) * 0.5f - 0.04842f;
                        this.allPanes.Add((alongX ? x : x + normal * half,
                                            y,
                                            alongX ? z + normal * half : z,
                                            alongX ? w : d,
                                            h, alongX, normal));
                    }
                }
                var go = partialGlass
                    ? SwingApartment.Solid(this.boxParent, "Glass~nomerge", SwingApartment.RealGlassMat(this.rootSrc) ?? mat, w, h, d, x, y, z)
                    : (solid || furniture ? SwingApartment.Solid(this.boxParent, furniture ? "Furn" : "B", mat, w, h, d, x, y, z)
                                    : SwingApartment.Deco(this.boxParent, "D", mat, w, h, d, x, y, z));
                if (SwingApartment.F(m, "f", 0f) > 0.5f && !partialGlass)
                {
                    // A shrink of 0.002–0.006 scaled by Ft/U is taken from a sine hash of the
                    // position, so equal positions always shrink the same; each axis keeps at
                    // least half its scale.
                    var jolt = (0.002f + 0.004f * Mathf.Repeat(Mathf.Sin(x * 12.9898f + y * 78.233f + z * 37.719f) * 43758.5469f, 1f)) * SwingApartment.Ft / SwingApartment.U;
                    var scale = go.localScale;
                    go.localScale = new Vector3(Mathf.Max(scale.x - jolt, scale.x * 0.5f), Mathf.Max(scale.y - jolt, scale.y * 0.5f), Mathf.Max(scale.z - jolt, scale.z * 0.5f));
                }
                // These tests keep very large, shell-edge, wall-like and door pieces out of
                // breakable marking.
                var big = Mathf.Min(w, d) > 53.262f || h > 26.631f;
                var outer = Mathf.Abs(x) + Mathf.Max(w, d) * 0.5f > this.shellHalfX - 3.6315f
                    || Mathf.Abs(z) + Mathf.Max(w, d) * 0.5f > this.shellHalfZ - 3.6315f;
                var wallLike = SwingApartment.F(m, "f", 0f) < 0.5f && h > 12.105f && Mathf.Min(w, d) < 3.8736f;
                var door = go != null && (go.GetComponent<SwingApartmentDoor>() != null || go.name.IndexOf("Door", System.StringComparison.OrdinalIgnoreCase) >= 0);
                if (obstacle && !partialGlass && (solid || furniture) && go != null && !big && !outer && !wallLike && !door)
                {
                    var furn = SwingApartment.F(m, "f", 0f) > 0.5f;
                    // The "~nomerge" suffix is kept on every renamed piece below.
                    go.name = (furn ? "Furn" : "Fitting") + "~nomerge";
                    var upholstered = furn && h < 3.8736f && Mathf.Min(w, d) > 6.0525f;
                    var ext = new Vector3(w, h, d) / SwingApartment.U;
                    var stuff = SwingBreakable.What(mat, ext, upholstered);
                    SwingBreakable.Mark(go, mat, stuff, SwingBreakable.Toughness(ext, stuff));
                    this.breakables++;
                }
                if (SwingApartment.F(m, "f", 0f) > 0.5f && this.InWalkedBand(y))
                {
                    // Stored in the tuple shape FindSeats takes, with bottom and top heights.
                    this.furnNow.Add((go, x, z, w, d, y - h * 0.5f, y + h * 0.5f));
                    var rgb = (int)SwingApartment.F(m, "c", 0);
                    // yt is the storey floor under the box bottom, with FloorTFt added before
                    // flooring; topH and bottomH are heights above it divided by Ft.
                    var yt = this.apronTop + Mathf.Floor((y - h * 0.5f - this.apronTop) / this.story + SwingApartment.FloorTFt) * this.story;
                    var topH = (y + h * 0.5f - yt) / SwingApartment.Ft;
                    var bottomH = (y - h * 0.5f - yt) / SwingApartment.Ft;
                    var biggest = Mathf.Max(w, Mathf.Max(h, d)) / SwingApartment.Ft;
                    var smallest = Mathf.Min(w, d) / SwingApartment.Ft;
                    // Here furniture is false only when h is under 2.9052, so short, small
                    // furniture pieces raised off the floor become props.
                    if (biggest <= SwingApartment.PlanApron && smallest >= 0.06f && bottomH >= 0.7f && !solid && !furniture)
                    {
                        go.name = "Prop~nomerge";
                        go.gameObject.AddComponent<SwingProp>();
                        this.props++;
                    }
                    else if (h < 2.9052f && topH >= 0.8f && topH <= SwingApartment.BelowFlatMaxX
                        && w >= 1.9368f && d >= 1.9368f
                        && go.GetComponent<Collider>() == null)
                    {
                        var bc = go.gameObject.AddComponent<BoxCollider>();
                        bc.size = Vector3.one;
                        if (obstacle && !outer)
                        {
                            go.name = "Furn~nomerge";
                            var ext = new Vector3(w, h, d) / SwingApartment.U;
                            var stuff = SwingBreakable.What(mat, ext, false);
                            SwingBreakable.Mark(go, mat, stuff, SwingBreakable.Toughness(ext, stuff));
                            this.breakables++;
                            SwingPropSupports.Register(bc);
                        }
                        else { go.gameObject.layer = 2; SwingPropSupports.Register(bc); }
                    }
                    else if (obstacle && !outer && !big && go.GetComponent<Collider>() == null
                        && Mathf.Max(w, Mathf.Max(h, d)) > 0.84735f
                        && topH >= 1f)
                    {
                        var bc2 = go.gameObject.AddComponent<BoxCollider>();
                        bc2.size = Vector3.one;
                        go.name = "Furn~nomerge";
                        var ext = new Vector3(w, h, d) / SwingApartment.U;
                        var stuff = SwingBreakable.What(mat, ext, false);
                        SwingBreakable.Mark(go, mat, stuff, SwingBreakable.Toughness(ext, stuff));
                        this.breakables++;
                    }
                    // Very thin, wide, tall pieces with either of these "c" values get a screen,
                    // and any breakable on them is retyped as a screen with toughness 1.3.
                    if (rgb == 2108467 || rgb == 2106923)
                    {
                        if (Mathf.Min(w, d) <= 0.33894f && Mathf.Max(w, d) >= 2.9052f && h >= 1.9368f)
                        {
                            go.gameObject.AddComponent<SwingScreen>();
                            this.screens++;
                            var bq = go.GetComponent<SwingBreakable>();
                            if (bq != null) { bq.stuff = SwingBreakable.Stuff.Screen; bq.toughness = 1.3f; }
                        }
                    }
                }
                // upT is the box top above homeBase divided by Ft; obstacle pieces rising at least
                // that far and still lacking a collider get one.
                var upT = (y + h * 0.5f - this.homeBase) / SwingApartment.Ft;
                if (obstacle && !partialGlass && !big && !outer
                    && go != null && go.GetComponent<Collider>() == null
                    && Mathf.Max(w, Mathf.Max(h, d)) > 1.4526f
                    && upT >= 1f)
                {
                    var bc3 = go.gameObject.AddComponent<BoxCollider>();
                    bc3.size = Vector3.one;
                    go.name = "Fitting~nomerge";
                }
                var q = SwingApartment.L(m, "q");
                if (q != null && q.Count == 4)
                    go.localRotation = new Quaternion(SwingApartment.F(q[0]), SwingApartment.F(q[1]), SwingApartment.F(q[2]), SwingApartment.F(q[3]));
                if (partialGlass)
                {
                    var alongX = w >= d;
                    // The face size is zero along the thickness axis and across height.
                    var faceSize = new Vector3(alongX ? w : 0f, 0f, alongX ? 0f : d) / SwingApartment.U;
                    go.gameObject.AddComponent<SwingApartmentGlass>().Configure(faceSize);
                    this.glassPanes++;
                }
                // Thin slabs of at least 351.67444 area whose underside is 9 to 10.6 units above
                // homeBase join the ceiling lights; a NaN homeBase skips this.
                if (!float.IsNaN(this.homeBase) && go != null && h <= 1.4526f && w * d >= 351.67444f)
                {
                    var underside = (y - h * 0.5f - this.homeBase) / SwingApartment.Ft;
                    if (underside > 9f && underside < 10.6f)
                        this.lights.AddCeiling(go.GetComponent<Renderer>());
                }
                if (SwingApartment.F(m, "e", 0f) > 0.5f)
                {
                    var fx = x; var fz = z;
                    SwingApartment.YawXZ(ref fx, ref fz);
                    // The emitter is placed 0.9684 below the box centre, in rotated world
                    // position.
                    var fpos = new Vector3(this.rootSrc.x + fx, this.rootSrc.y + y - 0.9684f, this.rootSrc.z + fz);
                    SwingLightBake.AddEmitter(fpos, this.fixtureCol, 520f, 120f, 1.75f);
                    var k = this.lights.AddFixture(fpos / SwingApartment.U,
                        go.GetComponent<Renderer>(), null, 0f, 0f);
                    this.fixtures++;
                    // The record's height is the storey floor found from y less one Ft.
                    if (this.InWalkedBand(y)) this.fixtureRecs.Add((k, go.GetComponent<Renderer>(), x, z, this.apronTop + Mathf.Floor((y - this.apronTop - SwingApartment.Ft) / this.story) * this.story));
                }
                else if (opacity < 0.999f && this.InWalkedBand(y) && h > 4.842f && this.boxFlat == null)
                {
                    var alongW = Mathf.Max(w, d);
                    var toward = -new Vector2(x, z);
                    // A box at the origin has no inward direction, so up is used.
                    if (toward.sqrMagnitude < 0.001f) toward = Vector2.up; else toward.Normalize();
                    var gx = x + toward.x * 2f * Ft;
                    var gz = z + toward.y * 2f * Ft;
                    SwingApartment.YawXZ(ref gx, ref gz);
                    var gpos = new Vector3(this.rootSrc.x + gx, this.rootSrc.y + y, this.rootSrc.z + gz);
                    // Brightness scales with span, clamped to 0.5–2 times 420: span 38.736 gives
                    // 840, span 5 gives 210.
                    var lum = 420f * Mathf.Clamp(alongW / 19.368f, 0.5f, 2f);
                    SwingLightBake.AddEmitter(gpos, new Color(0.78f, 0.86f, 1.0f, 1f), lum, 200f, 1.6f);
                    var k = this.lights.AddWindow(gpos / SwingApartment.U);
                    this.windows++;
                    var bw = w; var bd = d;
                    if (q != null && q.Count == 4 && Mathf.Abs(Mathf.Abs(SwingApartment.F(q[1])) - 0.7071f) < 0.05f) { bw = d; bd = w; }
                    this.windowRecs.Add((k, x, z, y, bw >= bd));
                }
                if (solid)
                {
                    this.solidN++;
                    // City collision is added only for unrotated solids in the walked band,
                    // outside flats, that are not door heads; boxes no taller than 2.9052 go in as
                    // floors.
                    if (q == null && this.InWalkedBand(y) && this.boxFlat == null && !this.IsDoorHead(x, y, z, h))
                        this.AddCityCollider(x, y, z, w, h, d, h <= 2.9052f);
                }
                else this.decoN++;
            }
            /// <summary>
            /// Marks furniture as seats. A candidate needs a top 0.9–2.1 above its storey floor, a
            /// footprint of at least 1.4 each way, and a height (held in bottomH) of at most 0.7.
            /// It faces away from nearby thin, taller neighbours on the same storey. Small
            /// candidates need at least one such neighbour; 4×4 or larger ones do not.
            /// </summary>
            internal void FindSeats(List<(Transform tr, float x, float z, float w, float d, float y0, float yTop)> among)
            {
                foreach (var m in among)
                {
                    var yt = this.apronTop + Mathf.Floor((m.y0 - this.apronTop) / this.story + SwingApartment.FloorTFt) * this.story;
                    var topH = (m.yTop - yt) / SwingApartment.Ft;
                    var bottomH = (m.yTop - m.y0) / SwingApartment.Ft;
                    var ws = m.w / SwingApartment.Ft;
                    var ds = m.d / SwingApartment.Ft;
                    if (topH < 0.9f || topH > 2.1f || ws < 1.4f || ds < 1.4f || bottomH > 0.7f) continue;
                    var large = ws >= 4f && ds >= 4f;
                    Vector2 away = Vector2.zero; int n = 0;
                    foreach (var o in among)
                    {
                        if (o.tr == m.tr || Mathf.Abs(o.y0 - m.y0) > this.story * 0.8f) continue;
                        var gap = Mathf.Max(0f, Mathf.Abs(o.x - m.x) - (o.w + m.w) * 0.5f) / SwingApartment.Ft;
                        var depth = Mathf.Max(0f, Mathf.Abs(o.z - m.z) - (o.d + m.d) * 0.5f) / SwingApartment.Ft;
                        // Both gaps must be at most 0.6 for the neighbour to count.
                        if (Mathf.Max(gap, depth) > 0.6f) continue;
                        var oTopH = (o.yTop - yt) / SwingApartment.Ft;
                        var oBottomH = (o.y0 - yt) / SwingApartment.Ft;
                        // The neighbour must rise clear above the seat top, start no higher than
                        // 0.4 above it, and be thin.
                        if (oTopH < topH + (large ? SwingApartment.FloorTFt : 0.6f) ||
                            oBottomH > topH + 0.4f ||
                            Mathf.Min(o.w, o.d) / SwingApartment.Ft > 1.3f) continue;
                        // Summing offsets from every neighbour makes the facing point away from
                        // them as a group.
                        away += new Vector2(m.x - o.x, m.z - o.z); n++;
                    }
                    if (n == 0 && !large) continue;
                    // When offsets cancel, the facing falls back to an axis chosen by the longer
                    // side.
                    if (away.sqrMagnitude < 0.0001f) away = ws >= ds ? Vector2.up : Vector2.right;
                    m.tr.gameObject.AddComponent<SwingSeat>().Configure(new Vector3(away.x, 0f, away.y));
                    var p = m.tr.GetComponent<SwingProp>();
                    // A seat replaces any prop behaviour on the same object.
                    if (p != null) { Object.Destroy(p); m.tr.name = "Seat"; }
                    this.seats++;
                }
            }
            /// <summary>
            /// Obstacles hold centre x, z in x, y and half extents in z, w; a point fails when
            /// within half extent plus the clearance on both axes. An empty list always passes.
            /// </summary>
            internal bool IsClearOfObstacles(float px, float pz, ref Clearance a)
            {
                foreach (var b in this.homeObstacles)
                    if (Mathf.Abs(px - b.x) < b.z + a.clear && Mathf.Abs(pz - b.y) < b.w + a.clear) return false;
                return true;
            }
            /// <summary>
            /// An iterator, so nothing runs, including the field rebinding, until it is enumerated.
            /// </summary>
            internal IEnumerable<int> BuildFlatBoxes(RoomFlat fl)
            {
                var m = SwingPublicCityMaterials.GeneratedFlatBoxes(fl.data);
                // Uses the generated count when it is 1–99, else three per item clamped to 12–160.
                // Example: 10 items give 30, 2 give 12.
                var bound = m != null && m.Count > 0 && m.Count < 100 ? m.Count
                    : Mathf.Clamp(3 * fl.data.items.Count, 12, 160);
                fl.generatedBoxCount = bound;
                var a = new FlatMats(); SwingApartment.PickFlatMats(ref a);
                this.homeObstacles = fl.obstacles;
                this.homeWalls = fl.walls;
                this.homeFurn = fl.furn;
                this.furnNow = fl.furnNow;
                this.fixtureRecs = fl.fixtureRecs;
                this.windowRecs = fl.windowRecs;
                this.lights = fl.lights;
                this.rootSrc = fl.src;
                // The loop runs to boxesToMake, not the bound just stored.
                for (var i = 0; i < fl.boxesToMake; i++)
                {
                    GameObject go;
                    if (m != null && i < m.Count)
                        go = SwingApartment.MakeGeneratedFlatBox(this.boxParent, fl.data, i, a.wallMat, a.furnMat, fl.runtimeFloor);
                    else
                    {
                        // Plan items are reused in turn when more boxes are needed than items
                        // exist.
                        var item = fl.data.items[i % fl.data.items.Count];
                        go = SwingApartment.MakeFlatBox(this.boxParent, fl.data, item, a.wallMat, a.furnMat, fl.storeyH, fl.runtimeFloor);
                    }
                    fl.madeBoxes.Add(go);
                    // Yields after the first box and then after every eighth, spreading work over
                    // enumeration steps.
                    if ((i % 8) == 0) yield return 0;
                }
            }
            /// <summary>
            /// Builds a hinged door at plan x, z scaled by Ft, with "y" lifted by apronTop; width,
            /// height and thickness default to 3.5, DoorHFt and 0.5 before scaling.
            /// </summary>
            internal void AddFlatDoor(Dictionary<string, object> dd, float xFt, float zFt, bool horiz, ref FlatMats a)
            {
                SwingApartment.HingedDoor(this.root, "FlatDoor",
                    xFt * Ft, SwingApartment.F(dd, "y", 0f) * Ft + this.apronTop,
                    zFt * Ft, horiz, SwingApartment.F(dd, "w", 3.5f) * Ft,
                    SwingApartment.F(dd, "hgt", DoorHFt) * Ft, SwingApartment.F(dd, "t", 0.5f) * Ft, a.doorMat,
                    true, false);
            }
        }
    }
}
