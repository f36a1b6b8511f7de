/*
 * Static helpers and shared tables for building an apartment scene, mostly working in the
 * horizontal x/z plane. Most helpers keep no state of their own. They read and write a context
 * struct passed by ref (ApartmentAreaData, LayoutRolls, RoomGraph, FlatPlacement, PlinthBatch,
 * LobbyKit), so one call site's state flows through many small calls. The L-prefixed checks read a
 * LayoutRolls' obstacles, furniture points, walls and taken spots, and LLamp adds its spot to
 * taken so later clearance checks see it. The static lists and dictionaries are process-wide
 * caches and scratch buffers shared by every build.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Swing.Scene;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>
        /// Static scratch lists, preallocated for three items; because they are static, every
        /// caller in the process shares them.
        /// </summary>
        private static readonly List<RoomFlat> _roomFlats = new List<RoomFlat>(3);
        private static readonly List<RoomFlat> _flatQueue = new List<RoomFlat>(3);
        private static readonly List<Way> _flatOpenings = new List<Way>(3);
        /// <summary>
        /// Static Stopwatch shared by all callers, so its start, stop and reset state carry over
        /// between uses.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch _flatClock =
            new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Each Src vector lists two ascending pairs, for example SrcBed runs -51.2 to -40.8 in its
        /// first pair and 22.2 to 29.5 in its second.
        /// </summary>
        private static readonly Vector4 SrcBed = new Vector4(-51.2f, -40.8f, 22.2f, 29.5f);
        private static readonly Vector4 SrcBench = new Vector4(-48.2f, -43.8f, 31f, 33f);
        private static readonly Vector4 SrcBedRug = new Vector4(-50.2f, -41.8f, 33.1f, 38.9f);
        private static readonly Vector4 SrcRoomChair = new Vector4(-55.8f, -52.2f, 38.6f, 41.4f);
        private static readonly Vector4 SrcDresser = new Vector4(-44.6f, -39.4f, 38.95f, 41f);
        private static readonly Vector4 SrcCloset = new Vector4(-32.4f, -30.1f, 26.9f, 33.1f);
        private static readonly Vector4 SrcBath = new Vector4(-55.9f, -44.3f, 6.4f, 21.6f);
        private static readonly Vector4 SrcDressing = new Vector4(-43.2f, -35.7f, 6.9f, 14.6f);
        private static readonly Vector4 SrcPowder = new Vector4(-23f, -16.4f, 6.8f, 9.2f);
        private static readonly Vector4 SrcCounter = new Vector4(-12.1f, -7.9f, 6.9f, 9.1f);
        private static readonly Vector4 SrcSink = new Vector4(-7.8f, -4.2f, 6.9f, 9.1f);
        private static readonly Vector4 SrcStove = new Vector4(-3.6f, -0.4f, 6.7f, 9.4f);
        private static readonly Vector4 SrcFridge = new Vector4(0.4f, 3.6f, 6.6f, 9.6f);
        private static readonly Vector4 SrcIsland = new Vector4(-5.2f, 1.2f, 14.4f, 17.6f);
        private static readonly Vector4 SrcStools = new Vector4(-6.8f, -1.2f, 19.2f, 20.8f);
        private static readonly Vector4 SrcTable = new Vector4(-8.7f, -3.3f, 30.1f, 33.9f);
        private static readonly Vector4 SrcChairW = new Vector4(-11f, -9f, 30.9f, 33.1f);
        private static readonly Vector4 SrcChairE = new Vector4(-3f, -1f, 30.9f, 33.1f);
        private static readonly Vector4 SrcChairS = new Vector4(-7.1f, -4.9f, 27f, 29f);
        private static readonly Vector4 SrcChairN = new Vector4(-7.1f, -4.9f, 35f, 37f);
        private static readonly Vector4 SrcLivingCore = new Vector4(-29f, -14.5f, 26f, 37.5f);
        private static readonly Vector4 SrcArmchairS = new Vector4(-25.8f, -22.2f, 22.6f, 25.4f);
        private static readonly Vector4 SrcArmchairN = new Vector4(-25.8f, -22.2f, 38.6f, 41.4f);
        private static readonly Vector4 SrcSideTable = new Vector4(-17f, -15f, 23f, 25f);
        private static readonly Vector4 SrcSideboard = new Vector4(1f, 2.9f, 25.3f, 30.7f);
        private static readonly Vector4 SrcBookcase = new Vector4(-34.6f, -33.3f, 10.2f, 13.8f);
        private static readonly Vector4 SrcDeskTop = new Vector4(-32.5f, -27.5f, 6.8f, 9.2f);
        private static readonly Vector4 SrcDeskChair = new Vector4(-31.1f, -28.9f, 11f, 13f);
        private static readonly Vector4 SrcRunner = new Vector4(-15.3f, -12.7f, 8.1f, 15.9f);
        /// <summary>
        /// Its ranges contain the pieces with first-pair values at or below -14.5 (bed, bath,
        /// living core, room chair), but not the kitchen pieces such as SrcSink or SrcFridge.
        /// </summary>
        private static readonly Vector4 SrcWestHalf = new Vector4(-55.9f, -14.5f, 6.4f, 41.6f);

        private static readonly Vector4 NotHisMirror = new Vector4(-42.2f, -42f, 18.4f, 21.6f);
        private static readonly Vector4[] HisSpots = {
            new Vector4(0f, 0f, -8f, 26f),
            new Vector4(-38f, 33.5f, -46f, 27f),
            new Vector4(-9.5f, 24.5f, -20f, 26f),
        };

        /// <summary>
        /// Defaults to Vector3.forward until a private setter assigns a direction.
        /// </summary>
        public static Vector3 ClosetRoomwardWorld { get; private set; } = Vector3.forward;
        /// <summary>
        /// NaN in both components marks the spot as not yet set; any comparison with NaN is false,
        /// so readers have to test for NaN explicitly.
        /// </summary>
        private static Vector2 _closetSpotFt = new Vector2(float.NaN, float.NaN);
        /// <summary>
        /// Each entry pairs a plan item dictionary with two floats; the list is presized for 360
        /// entries to avoid regrowth.
        /// </summary>
        private static readonly List<(Dictionary<string, object> f, float cx, float cz)> _hisFurn =
            new List<(Dictionary<string, object> f, float cx, float cz)>(360);
        private static readonly List<Dictionary<string, object>> _hisShell =
            new List<Dictionary<string, object>>(180);

        /// <summary>
        /// Materials cached by string key, so repeated lookups reuse one Material instead of
        /// creating new ones.
        /// </summary>
        private static readonly Dictionary<string, Material> _planMats =
            new Dictionary<string, Material>();

        private static readonly List<Material> _shellGlassMats = new List<Material>();

        // Composition catalog: facade siding, roof, trim, foundation and entry per style.
        private static readonly ShellPreset[] Presets = {
            new ShellPreset { name = "warmModern", siding = 0xD8D2C8, sidingFinish = "siding",
                roof = 0x343A3E, roofFinish = "metal", trim = 0xF5F2EB, foundation = 0x8A8982, entry = "canopy",
                modern = true },
            new ShellPreset { name = "craftsman", siding = 0x78866D, sidingFinish = "siding",
                roof = 0x463F38, roofFinish = "shingle", trim = 0xEFE2CC, foundation = 0x746D61, entry = "porch" },
            new ShellPreset { name = "farmhouse", siding = 0xEEEAE1, sidingFinish = "boardbatten",
                roof = 0x2F3437, roofFinish = "metal", trim = 0xFFFFFF, foundation = 0x918D83, entry = "wrap",
                grand = true },
            new ShellPreset { name = "midcentury", siding = 0xB7A58E, sidingFinish = "wood",
                roof = 0x4B4F4D, roofFinish = "shingle", trim = 0x2F3332, foundation = 0x817C72, entry = "canopy",
                modern = true },
            new ShellPreset { name = "brickTraditional", siding = 0x9D6753, sidingFinish = "brick",
                roof = 0x3C3A39, roofFinish = "shingle", trim = 0xF1EEE6, foundation = 0x8A8177, entry = "portico",
                grand = true },
            new ShellPreset { name = "tudor", siding = 0xD9D0BD, sidingFinish = "stucco",
                roof = 0x34312F, roofFinish = "shingle", trim = 0x4F3828, foundation = 0x6F6A60, entry = "portico",
                grand = true },
            new ShellPreset { name = "whiteBrick", siding = 0xE9E7DF, sidingFinish = "brick",
                roof = 0x303538, roofFinish = "shingle", trim = 0xFFFFFF, foundation = 0x99968E, entry = "portico" },
            new ShellPreset { name = "coastal", siding = 0xDCE7E8, sidingFinish = "siding",
                roof = 0x7B8589, roofFinish = "metal", trim = 0xFFFFFF, foundation = 0xB2AFA6, entry = "wrap" },
            new ShellPreset { name = "desertModern", siding = 0xCBBCA5, sidingFinish = "stucco",
                roof = 0x7D7368, roofFinish = "metal", trim = 0x514B44, foundation = 0x9D8F7C, entry = "canopy",
                modern = true },
            new ShellPreset { name = "darkModern", siding = 0x3F4647, sidingFinish = "boardbatten",
                roof = 0x24292C, roofFinish = "metal", trim = 0xD8D2C7, foundation = 0x626664, entry = "canopy",
                modern = true },
            new ShellPreset { name = "cottage", siding = 0xAEBC9C, sidingFinish = "siding",
                roof = 0x5E574F, roofFinish = "shake", trim = 0xF5EFE2, foundation = 0x777066, entry = "porch" },
            new ShellPreset { name = "contemporary", siding = 0xD2D0CA, sidingFinish = "stucco",
                roof = 0x555A5C, roofFinish = "metal", trim = 0x383E40, foundation = 0x8D8C87, entry = "canopy",
                modern = true },
        };
        /// <summary>
        /// Finish textures and normal maps cached by string key, alongside the shell material cache
        /// below.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _finishTex =
            new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Texture2D> _finishNormal =
            new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Material> _shellMats =
            new Dictionary<string, Material>();
        /// <summary>
        /// True for a plan box at least 1 tall with "f" at most 0.5 whose whole footprint lies in
        /// the PlanApron band beside one edge of the area. Example: with maxZ 100 and PlanApron 2,
        /// a box at z 99.5 with d 1 has its near face at 99, and 99 &gt;= 98, so it counts.
        /// </summary>
        private static bool IsShellPlane(Dictionary<string, object> x, ref ApartmentAreaData a)
        {
            if (F(x, "h", 0) < 1 || F(x, "f", 0f) > .5f) return false;
            float px = F(x, "x", 0), pz = F(x, "z", 0);
            float hw = F(x, "w", 0) * .5f, hd = F(x, "d", 0) * .5f;
            return pz - hd >= a.maxZ - PlanApron || pz + hd <= a.minZ + PlanApron ||
                   px - hw >= a.maxX - PlanApron || px + hw <= a.minX + PlanApron;
        }

        /// <summary>
        /// Story index from height: y 25 with story 10 gives FloorToInt(2.5) = 2; a negative y
        /// gives a negative index.
        /// </summary>
        private static int StoryOf(Dictionary<string, object> x, ref ApartmentAreaData a)
        {
            return Mathf.FloorToInt(F(x, "y", 0f) / a.story);
        }

        /// <summary>
        /// Counterpart of IsShellPlane for flat pieces: under 1 tall, "f" at most 0.5, colour
        /// exactly 0xFFFFFF, and inside the same edge band. The colour is cast from float to int,
        /// so it must be stored exactly.
        /// </summary>
        private static bool IsShellTile(Dictionary<string, object> x, ref ApartmentAreaData a)
        {
            if (F(x, "h", 0f) >= 1 || F(x, "f", 0f) > .5f || (int)F(x, "c", 0f) != 0xFFFFFF) return false;
            float px = F(x, "x", 0), pz = F(x, "z", 0);
            float hw = F(x, "w", 0) * .5f, hd = F(x, "d", 0) * .5f;
            return pz - hd >= a.maxZ - PlanApron || pz + hd <= a.minZ + PlanApron ||
                   px - hw >= a.maxX - PlanApron || px + hw <= a.minX + PlanApron;
        }
        /// <summary>
        /// Builds a trim box at the given centre and size. trimLook is copied into a new
        /// dictionary, so the shared template is not mutated. Removing "q" drops any rotation so
        /// the trim stays axis-aligned.
        /// </summary>
        private static Dictionary<string, object> ShellTrim(float x, float y, float z, float w, float h,
            float d, ref ApartmentAreaData a)
        {
            var v = a.trimLook != null
                ? new Dictionary<string, object>(a.trimLook)
                : PlanBox(0xFFFFFF, .6f, 0, 0, 0, 0, 0, 0, 0, false, false);
            v.Remove("q");
            v["x"] = (double)x; v["y"] = (double)y; v["z"] = (double)z;
            v["w"] = (double)w; v["h"] = (double)h; v["d"] = (double)d;
            return v;
        }
        /// <summary>
        /// Axis-aligned footprint (x0, x1, z0, z1) of a plan box. When "q" has four values and its
        /// second one is about ±0.7071 (a quarter turn about y), width and depth swap. Example: w
        /// 4, d 2, q[1] 0.7071 at x 0 gives x -1..1 and z -2..2.
        /// </summary>
        internal static (float x0, float x1, float z0, float z1) Footprint(Dictionary<string, object> b)
        {
            float w = F(b, "w", 0), d = F(b, "d", 0);
            var q = L(b, "q");
            if (q != null && q.Count == 4 && Mathf.Abs(Mathf.Abs(F(q[1])) - .7071f) < .05f) { float t = w; w = d; d = t; }
            float x = F(b, "x", 0), z = F(b, "z", 0);
            return (x - w * .5f, x + w * .5f, z - d * .5f, z + d * .5f);
        }

        /// <summary>
        /// Signed separation of two footprints: the larger of the x and z gaps. Example: (0,2,0,2)
        /// and (3,5,0,2) give gx 1 and gz -2, so 1; overlapping boxes give a negative value.
        /// </summary>
        internal static float Gap((float x0, float x1, float z0, float z1) a,
            (float x0, float x1, float z0, float z1) b)
        {
            float gx = Mathf.Max(a.x0 - b.x1, b.x0 - a.x1), gz = Mathf.Max(a.z0 - b.z1, b.z0 - a.z1);
            return Mathf.Max(gx, gz);   // > 0 = walkable space between the boxes
        }

        // xorshift32 layout RNG: a 24-bit uniform draw in [0, 1).
        private static float LRand(ref LayoutRolls a)
        {
            // Shift triple 13, 17, 5. A zero seed stays zero, so every draw then returns 0.
            a.seed ^= a.seed << 13; a.seed ^= a.seed >> 17; a.seed ^= a.seed << 5;
            // Keeps the low 24 bits and divides by 2^24, so 0x800000 maps to 0.5 and the result
            // never reaches 1.
            return (a.seed & 0xffffff) / 16777216f;
        }
        /// <summary>
        /// Linear map of a draw into [lo, hi): lo 2, hi 6 and a draw of 0.25 give 3.
        /// </summary>
        private static float LRand(float lo, float hi, ref LayoutRolls a)
        { return lo + (hi - lo) * LRand(ref a); }

        /// <summary>True when the spot clears every obstacle's half-extents widened by
        /// margin (ft).</summary>
        private static bool LHits(float px, float pz, float margin, ref LayoutRolls a)
        {
            // Obstacle z and w are used as half extents here, and the margin in feet is scaled by
            // Ft before it is added to both.
            float m = margin * Ft;
            for (int i = 0; i < a.obstacles.Count; i++)
            {
                Vector4 o = a.obstacles[i];
                // Rejects the spot as soon as it falls inside any widened box; an empty obstacle
                // list accepts every spot.
                if (Mathf.Abs(px - o.x) < o.z + m && Mathf.Abs(pz - o.y) < o.w + m) return false;
            }
            return true;
        }

        /// <summary>A segment passes INSIDE an obstacle's box, shrunk by 0.08 on each
        /// side (Liang–Barsky clip).</summary>
        internal static bool LCross(float ax, float az, float bx, float bz, Vector4 r)
        {
            // r.x and r.y are the box centre and r.z and r.w its full sizes; t0 and t1 bound the
            // part of the segment still inside along its parameter 0..1.
            float rdx = bx - ax, rdz = bz - az, t0 = 0, t1 = 1;
            float mnx = r.x - r.z * .5f + .08f, mxx = r.x + r.z * .5f - .08f;
            float mnz = r.y - r.w * .5f + .08f, mxz = r.y + r.w * .5f - .08f;
            // A box narrower than 0.16 shrinks to nothing, so no segment counts as crossing it.
            if (mnx > mxx || mnz > mxz) return false;
            // A segment with no x movement can only cross when its x already lies within the slab.
            if (Mathf.Abs(rdx) < 1e-5f) { if (ax < mnx || ax > mxx) return false; }
            else
            {
                float u1 = (mnx - ax) / rdx, u2 = (mxx - ax) / rdx;
                if (u1 > u2) { float s = u1; u1 = u2; u2 = s; }
                // Narrows the parameter interval to the x slab; an empty interval means the
                // segment misses the box.
                t0 = Mathf.Max(t0, u1); t1 = Mathf.Min(t1, u2);
                if (t0 > t1) return false;
            }
            if (Mathf.Abs(rdz) < 1e-5f) { if (az < mnz || az > mxz) return false; }
            else
            {
                float v1 = (mnz - az) / rdz, v2 = (mxz - az) / rdz;
                if (v1 > v2) { float s = v1; v1 = v2; v2 = s; }
                t0 = Mathf.Max(t0, v1); t1 = Mathf.Min(t1, v2);
                if (t0 > t1) return false;
            }
            // Example: (0,0) to (10,0) against a 2x2 box at (5,0) gives the x interval
            // 0.408..0.592, and z 0 is inside -0.92..0.92, so the segment crosses.
            return true;
        }

        /// <summary>True when some furniture piece within 12 ft is reachable in a
        /// straight line that crosses no wall.</summary>
        private static bool LWalkable(float px, float pz, ref LayoutRolls a)
        {
            var p = new Vector2(px, pz);
            for (int i = 0; i < a.furn.Count; i++)
            {
                Vector2 f = a.furn[i];
                // Compares squared distances to skip a square root; pieces at or past the cutoff
                // are ignored.
                if ((f - p).sqrMagnitude >= 844.0187f) continue;
                bool blocked = false;
                for (int j = 0; j < a.walls.Count && !blocked; j++)
                    if (LCross(px, pz, f.x, f.y, a.walls[j])) blocked = true;
                // The first nearby piece with an unobstructed line is enough; with no furniture
                // the spot is never walkable.
                if (!blocked) return true;
            }
            return false;
        }

        /// <summary>True when no point of the set lies within ft feet of the spot.</summary>
        internal static bool LClear(List<Vector2> set, float px, float pz, float ft)
        {
            for (int i = 0; i < set.Count; i++)
                if ((set[i] - new Vector2(px, pz)).sqrMagnitude < ft * Ft * ft * Ft) return false;
            return true;
        }

        /// <summary>
        /// Creates a cylinder part under a.geo. Positions and sizes are divided by U; y scale is
        /// h·0.5, so the collider's local height of 2 spans h/U after scaling.
        /// </summary>
        private static Transform LPart(string n, Material m, float rad, float h,
            float x, float y, float z, bool solid, ref LayoutRolls a)
        {
            var go = solid ? new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider))
                            : new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(a.geo, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localScale = new Vector3(rad * 2f, h * 0.5f, rad * 2f) / U;
            if (solid) go.GetComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
            return go.transform;
        }
        /// <summary>
        /// Ellipsoid part with radius rx across and ry vertically, built from the sphere mesh with
        /// no collider.
        /// </summary>
        private static Transform LSphere(string n, Material m, float rx, float ry,
            float x, float y, float z, ref LayoutRolls a)
        {
            var go = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(a.geo, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Sphere;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            go.transform.localPosition = new Vector3(x, y, z) / U;
            go.transform.localScale = new Vector3(rx * 2f, ry * 2f, rx * 2f) / U;
            return go.transform;
        }
        /// <summary>True when the point lies inside a wall box.</summary>
        private static bool LInWall(float px, float pz, ref LayoutRolls a)
        {
            // Wall z and w are full sizes, halved here; points exactly on a face count as inside.
            foreach (var w in a.walls)
                if (Mathf.Abs(px - w.x) <= w.z * .5f && Mathf.Abs(pz - w.y) <= w.w * .5f)
                    return true;
            return false;
        }

        /// <summary>
        /// True when probes 1.5 ft out find a wall on at least one x side and on at least one z
        /// side, that is when the point sits in a corner.
        /// </summary>
        private static bool LCornerOpen(float px, float pz, ref LayoutRolls a)
        {
            // 1.5 ft probes: a wall on an x side and one on a z side make a corner.
            float m = 1.5f * Ft;
            return (LInWall(px + m, pz, ref a) || LInWall(px - m, pz, ref a)) &&
                   (LInWall(px, pz + m, ref a) || LInWall(px, pz - m, ref a));
        }

        /// <summary>
        /// Builds a floor lamp at a spot and registers it. Parts stack on homeBase (base, pole,
        /// bulb, shade). The light centre is the spot yawed into world space plus rootSrc. It is
        /// baked as an emitter and, if a.lights exists, added as a fixture whose index links the
        /// breakable, the SwingLamp and MakeReal.
        /// </summary>
        private static void LLamp(float px, float pz, ref LayoutRolls a)
        {
            // Records the spot first so later LClear checks on a.taken keep other items away from
            // this lamp.
            a.taken.Add(new Vector2(px, pz));
            a.lamps++;
            float py = a.homeBase;
            var @base = LPart("LampBase", a.lampPole, 1.33155f, .33894f, px, py + 0.16947f, pz, false, ref a);
            var pole = LPart("LampPole", a.lampPole, .181575f, 12.3471f, px, py + 6.17355f, pz, true, ref a);
            var bulb = LSphere("LampBulb", a.lampGlow, .4842f, .62946f, px, py + 13.0734005f, pz, ref a);
            var shade = LPart("LampShade", a.lampGlass, 1.7431201f, 2.54205f, px, py + 13.194449f, pz, false, ref a);
            float wx = px, wz = pz;
            YawXZ(ref wx, ref wz);
            var c = new Vector3(a.rootSrc.x + wx, a.rootSrc.y + py + 12.8313f, a.rootSrc.z + wz);
            SwingLightBake.AddEmitter(c, new Color(1f, 0.9f, 0.74f), 300f, 90f, 1.5f);
            // The index stays -1 without a light system; the null-checks on bulb and shade use
            // Unity's object truthiness.
            int lightIdx = a.lights != null ? a.lights.AddFixture(c / U, bulb ? bulb.GetComponent<Renderer>() : null, shade, 15f, 1.45f) : -1;
            if (pole != null)
            {
                pole.name = "LampPole~nomerge"; // kept out of mesh merging
                // Breaking the pole also takes the bulb and base, and carries the fixture index so
                // the matching light can be handled with it.
                var brk = SwingBreakable.Mark(pole, a.lampPole, SwingBreakable.Stuff.Appliance, 2.2f);
                if (brk != null)
                {
                    brk.alsoTakes = new Transform[] { bulb, @base };
                    brk.lightFixture = lightIdx;
                }
                pole.gameObject.AddComponent<SwingLamp>().Configure(a.lights, lightIdx,
                    bulb ? bulb.GetComponent<Renderer>() : null,
                    shade ? shade.GetComponent<Renderer>() : null,
                    @base ? @base.GetComponent<Renderer>() : null);
                // Only a valid fixture index is promoted to a real lamp light.
                if (a.lights != null && lightIdx >= 0)
                    a.lights.MakeReal(lightIdx, SwingApartmentLights.RealKind.Lamp, default);
            }
        }

        /// <summary>
        /// True when the straight segment a→b crosses no wall; with no walls it is always true.
        /// </summary>
        private static bool LClear(float ax, float az, float bx, float bz, ref LayoutRolls a)
        {
            foreach (var w in a.walls)
                if (LCross(ax, az, bx, bz, w)) return false;
            return true;
        }

        /// <summary>Rooms reached from a room through openings (and stairs when the
        /// hall counts too); without the hall, lift-side rooms are not entered.</summary>
        private static HashSet<int> Reachable(int from, bool hallToo, ref RoomGraph a)
        {
            // Breadth-first search from the start room; the result includes the start room itself.
            var seen = new HashSet<int> { from };
            var queue = new Queue<int>();
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                foreach (var e in a.edges)
                {
                    // Only openable, opening and (with the hall) stair links can be walked; any
                    // other kind blocks.
                    bool passable = e.Item7 == "openable" || e.Item7 == "opening" || (hallToo && e.Item7 == "stair");
                    if (!passable) continue;
                    // 0 stands for an edge that does not touch the current room, so a neighbour
                    // numbered 0 is never added.
                    int next = e.Item1 == cur ? e.Item2 : e.Item2 == cur ? e.Item1 : 0;
                    if (next == 0 || seen.Contains(next)) continue;
                    // Without the hall, lift-side rooms are neither added nor searched beyond.
                    if (hallToo || !a.liftSide.Contains(next))
                    {
                        seen.Add(next);
                        queue.Enqueue(next);
                    }
                }
            }
            return seen;
        }

        /// <summary>
        /// Appends, without clearing, each obstacle whose centre lies strictly inside the flat's
        /// bounds grown by padFt; the bounds are in feet and are scaled by Ft to compare.
        /// </summary>
        private static void CopyNear(List<Vector4> from, List<Vector4> into, float padFt, ref FlatPlacement a)
        {
            foreach (var o in from)
                if (o.x > (a.fl.x0 - padFt) * Ft && o.x < (a.fl.x1 + padFt) * Ft &&
                    o.y > (a.fl.z0 - padFt) * Ft && o.y < (a.fl.z1 + padFt) * Ft)
                    into.Add(o);
        }

        private static void AddObstacle(float xFt, float zFt, ref FlatPlacement a)
        {
            // Adds a square obstacle of fixed half extent at a spot given in feet.
            a.obstacles.Add(new Vector4(xFt * Ft, zFt * Ft, 7.7472f, 7.7472f));
        }

        private static void AddBox(Material m, float w, float h, float d, float x, float y, float z, ref PlinthBatch a)
        {
            // Boxes are grouped per material, so each group can be combined into one mesh with one
            // material.
            if (!a.groups.TryGetValue(m, out var list))
                a.groups[m] = list = new List<CombineInstance>();
            // Unit cube scaled to w×h×d and moved to the centre, both divided by U; no rotation.
            list.Add(new CombineInstance
            {
                mesh = SwingPrimitives.Cube,
                transform = Matrix4x4.TRS(new Vector3(x, y, z) / U, Quaternion.identity, new Vector3(w, h, d) / U)
            });
        }

        // Plinth along x at depth z; a split run leaves a 6 ft gap around the door at dx.
        private static void PlinthAlongX(float z, bool split, ref PlinthBatch a)
        {
            if (!split)
            {
                // An unbroken run spans W plus a plinth depth on each end, centred on cx.
                AddBox(a.plinth, a.W + a.pp * 2f, a.ph, a.pp, a.cx, a.apronTop + a.ph * .5f, z, ref a);
                return;
            }
            // The opening runs from dx-gap to dx+gap, twice gap wide. Both pieces have positive
            // length only when the door sits more than gap inside the run's ends.
            float gap = 14.526f;
            // The left piece runs from x0-pp to dx-gap and is centred at their midpoint. Example:
            // x0 0, pp 2, dx 50 gives -2..35.474, width 37.474, centre 16.737.
            AddBox(a.plinth, a.dx - gap - (a.x0 - a.pp), a.ph, a.pp, (a.x0 - a.pp + (a.dx - gap)) * .5f,
                a.apronTop + a.ph * .5f, z, ref a);
            AddBox(a.plinth, a.x1 + a.pp - (a.dx + gap), a.ph, a.pp, (a.dx + gap + (a.x1 + a.pp)) * .5f,
                a.apronTop + a.ph * .5f, z, ref a);
        }

        // Plinth along z at x; a split run leaves a 6 ft gap around the door at dz.
        private static void PlinthAlongZ(float x, bool split, ref PlinthBatch a)
        {
            if (!split)
            {
                // Along z the full run is Dd long, centred on cz, with no plinth-depth extension
                // at the ends.
                AddBox(a.plinth, a.pp, a.ph, a.Dd, x, a.apronTop + a.ph * .5f, a.cz, ref a);
                return;
            }
            float gap = 14.526f;
            // The pieces run z0..dz-gap and dz+gap..z1, each centred at its midpoint.
            AddBox(a.plinth, a.pp, a.ph, a.dz - gap - a.z0, x, a.apronTop + a.ph * .5f,
                (a.z0 + (a.dz - gap)) * .5f, ref a);
            AddBox(a.plinth, a.pp, a.ph, a.z1 - (a.dz + gap), x, a.apronTop + a.ph * .5f,
                (a.dz + gap + a.z1) * .5f, ref a);
        }

        /// <summary>
        /// Lobby helpers take feet and convert them with Ft; yb is the bottom above apronTop.
        /// Example: yb 0.06 and h 0.5 put the centre at apronTop + 0.31 ft.
        /// </summary>
        private static Transform LobbyBox(string n, Material m, float w, float h, float d,
            float x, float yb, float z, ref LobbyKit a)
        {
            return Deco(a.lob, n, m, w * Ft, h * Ft, d * Ft, x * Ft, a.apronTop + (yb + h * .5f) * Ft, z * Ft);
        }

        private static Transform LobbySolid(string n, Material m, float w, float h, float d,
            float x, float yb, float z, ref LobbyKit a)
        {
            return Solid(a.lob, n, m, w * Ft, h * Ft, d * Ft, x * Ft, a.apronTop + (yb + h * .5f) * Ft, z * Ft);
        }

        /// <summary>
        /// Lobby cylinder with a CapsuleCollider when solid. Position and size are taken in feet,
        /// converted with Ft and divided by U.
        /// </summary>
        private static Transform LobbyDisc(string n, Material m, float radius, float h,
            float x, float yb, float z, bool solid, ref LobbyKit a)
        {
            var go = solid ? new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer), typeof(CapsuleCollider))
                            : new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(a.lob, false);
            go.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            go.transform.localPosition = new Vector3(x * Ft, a.apronTop + (yb + h * .5f) * Ft, z * Ft) / U;
            go.transform.localScale = new Vector3(radius * 2f, h * .5f, radius * 2f) * Ft / U;
            return go.transform;
        }

        /// <summary>
        /// Converts the lobby point from feet, yaws it into world space, offsets it by rootSrc and
        /// apronTop, then bakes an emitter. With a light system it also registers a fixture with no
        /// renderer attached.
        /// </summary>
        private static void LobbyLamp(float x, float y, float z, float strength, float range, ref LobbyKit a)
        {
            float wx = x * Ft, wz = z * Ft;
            YawXZ(ref wx, ref wz);
            var c = new Vector3(a.rootSrc.x + wx, a.rootSrc.y + a.apronTop + y * Ft, a.rootSrc.z + wz);
            SwingLightBake.AddEmitter(c, a.fixtureCol, strength, range, 1.75f);
            if (a.lights != null)
                a.lights.AddFixture(c / U);
        }

        private static void LobbyCove(float w, float d, float x, float z, ref LobbyKit a)
        {
            // Bronze band whose bottom sits 0.75 ft below ceiling height H.
            LobbyBox("Cove", a.bronze, w, PlanShellShare, d, x, a.H - .75f, z, ref a);
            // The glow strip follows the longer of w and d and is 0.1 ft thick across. It spans
            // H-0.88 to H-0.76, just under the cove band.
            LobbyBox("CoveGlow", a.cove, w > d ? w : .1f, .12f, w > d ? .1f : d, x, a.H - .88f, z, ref a);
        }

        private static void LobbySkirting(float w, float d, float x, float z, ref LobbyKit a)
        {
            // Dark stone skirting 0.5 ft tall starting 0.06 ft above the floor, and a bronze rail
            // 0.15 ft tall starting 2.85 ft up.
            LobbyBox("Skirting", a.darkStone, w, .5f, d, x, .06f, z, ref a);
            LobbyBox("Dado", a.bronze, w, .15f, d, x, 2.85f, z, ref a);
        }
    }
}
