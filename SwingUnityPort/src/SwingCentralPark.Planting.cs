/*
 * Plants the park's trees, limbs, shrubs, flower beds and rushes, and holds the helpers that bake
 * a coarse ground map of tint and wear. GrowMore first loads every existing spot into the trunk
 * grid and then fills the park in fixed passes: wall belts, Mall elm limbs, clumps, a wide
 * scatter, pond willows, flowering trees and copper beeches. Each candidate is tested with TreeOk
 * and drawn with AddTree. One seeded generator is copied into a local, advanced through every pass
 * and written back, so the order of passes and of draws fixes the whole layout. GrowMore fills
 * _clumpShrubs and BuildUnderstorey reads it, so GrowMore has to run first for those tufts to
 * appear. The map helpers expect MapBegin to size the arrays before MapEach, Wear, Tint or
 * WearLine touch them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static partial class SwingCentralPark
    {
        // ── Where things are ─────────────────────────────────────────────

        private static void GrowMore(Transform root, ref SwingSeededRng rngRef,
            List<Spot> old, float mallX, float mallZ0, float mallZ1,
            List<Vector3> tv, List<int> ti,
            List<List<Vector3>> cv, List<List<int>> ci, List<Mesh> owned)
        {
            // The local functions below capture this copy, since C# cannot capture a ref parameter
            // in a local function. It is written back at the end so the caller's sequence carries
            // on from where this stops.
            var rng = rngRef;

            // A tree can only grow where nothing else stands, so every existing spot goes into
            // the trunk grid before the first new trunk.
            _trunkGrid.Clear();
            // Without this seeding, new trees could land on trunks that were placed earlier.
            foreach (var s in old) TrunkAdd(s.x, s.z);

            // These crown buffers live only for this call: they are emitted as their own meshes at
            // the end and then set to null.
            _willowV  = new List<Vector3>(4096); _willowI  = new List<int>(8192);
            _blossomV = new List<Vector3>(4096); _blossomI = new List<int>(8192);
            _beechV   = new List<Vector3>(1024); _beechI   = new List<int>(2048);
            int grown = 0;

            // ── The shelterbelts ─────────────────────────────────────────

            void Belt(Vector2 a, Vector2 b, Vector2 inward)
            {
                // along becomes a unit direction, so t and depth below are measured in world
                // units.
                var along = b - a; float len = along.magnitude; along /= len;
                // The first tree sits 10–22 in from the corner and each next one 22–36 further on,
                // stopping 10 short of the far end. A 400-long wall therefore yields at most about
                // 17 attempts.
                for (float t = 10f + rng.Next01() * 12f; t < len - 10f; t += 22f + rng.Next01() * 14f)
                {
                    // Every value is drawn before TreeOk runs, so a rejected spot still uses up
                    // the same draws and later passes stay in step.
                    float depth = 22f + rng.Next01() * 20f;     // in from the wall — 22…42
                    float r  = rng.Next01();
                    float sx = 0.95f + rng.Next01() * 0.38f;    // each its own width — no allée
                    float h  = 36f + rng.Next01() * 22f;
                    float yaw = rng.Next01() * 6.28f;
                    var p = a + along * t + inward * depth;
                    // k is 0 for r below 0.42, 1 up to 0.84, and 2 for the rest, giving a 42 / 42
                    // / 16 percent split.
                    int k = r < 0.42f ? 0 : r < 0.84f ? 1 : 2;
                    // The footprint half-width depends on the kind and is scaled by the tree's own
                    // width. For example, k=1 with sx=1.2 gives 13.2.
                    float half = (k == 0 ? GateHalf : k == 1 ? 11f : 9f) * sx;
                    // A rejected spot is simply skipped and is not retried.
                    if (TreeOk(p.x, p.y, half, NorthRun, false)) { AddTree(k, p.x, p.y, h, sx, yaw, tv, ti, cv, ci); grown++; }
                }
            }

            // ── The Mall's elms, arched over the path ────────────────────
            //
            // Each elm on the mall's path edge gets a limb reaching out over the path and a
            // crown at its end.
            var mallC = new List<Vector3>(512);
            // The limbs collect into their own lists and are emitted as a single mesh at the end.
            var mallI = new List<int>(1024);
            foreach (var s in old)
            {
                // Only kind-1 spots whose z lies within the Mall's span, with one unit of slack at
                // each end, are considered.
                if (s.k != 1 || s.z < mallZ0 - 1f || s.z > mallZ1 + 1f) continue;
                float off = s.x - mallX;
                // Only trees standing within 0.5 of NorthHalf from the Mall's centre line, that is
                // on the path edges, get a limb.
                if (Mathf.Abs(Mathf.Abs(off) - NorthHalf) > 0.5f) continue;
                // sd is +1 east of the centre line. The limb steps by −sd, so it always reaches
                // back toward the path.
                float sd = Mathf.Sign(off);
                float lh = 11f * s.s;
                float ga = KnollAt(s.x, s.z);
                // The limb rises from 78% of the trunk height to just above the crown top, 11
                // units over the path. Its radius tapers from 1.1×s down to LampPostTopR×s, and
                // every coordinate is divided by U like the other mesh data.
                AddTaper(mallC, mallI,
                    new Vector3(s.x, ga + s.h * 0.78f, s.z) / U,
                    new Vector3(s.x - sd * 11f, ga + s.h + lh * 0.25f, s.z) / U,
                    1.1f * s.s / U, LampPostTopR * s.s / U, 5);
                // The crown sits 2.5 past the limb tip and goes into crown list 1, the same index
                // as these elms' kind.
                AddIco(cv[1],
                    ci[1],
                    new Vector3(s.x - sd * 13.5f, ga + s.h + lh * 0.45f, s.z) / U, lh * 0.82f / U,
                    0.62f, rng.Next01() * 6.28f);
            }

            // ── The belts, planted ───────────────────────────────────────

            Belt(new Vector2(_x0, _z0), new Vector2(_x1, _z0), Vector2.up);
            // Each call walks one wall, with inward pointing into the park; the Vector2 y
            // component stands for world z.
            Belt(new Vector2(_x0, _z1), new Vector2(_x1, _z1), Vector2.down);
            Belt(new Vector2(_x0, _z0), new Vector2(_x0, _z1), Vector2.right);
            Belt(new Vector2(_x1, _z0), new Vector2(_x1, _z1), Vector2.left);

            // ── Lawn clumps ──────────────────────────────────────────────

            var knollTop = new List<Vector3>(24);
            // In these entries y holds the clump's radius, not a height: 0.55 of the knoll's
            // larger radius. For example, rx=40 and rz=30 gives 22.
            foreach (var h in _knolls)
                knollTop.Add(new Vector3(h.x, Mathf.Max(h.rx, h.rz) * 0.55f, h.z));

            // ── The woods ──────────────────────────────────────────────

            for (int n = 0; n < 40 && knollTop.Count < _knolls.Count + 14; n++)
            {
                // This adds up to 14 extra woods centres, within at most 40 tries.
                float x = _x0 + CaroApron + rng.Next01() * (_w - 100f), z = _z0 + CaroApron + rng.Next01() * (_d - 100f);
                if (InKeepOut(x, z, 40f) || LawnWithin(x, z, 20f) || PathWithin(x, z, 22f) ||
                    CourseWithin(x, z, 20f) || PondWithin(x, z, 30f)) continue;
                // A woods centre gets a clump radius of 26–44.
                knollTop.Add(new Vector3(x, 26f + rng.Next01() * 18f, z));
            }
            foreach (var c in knollTop)
            {
                // n is the tree target for this clump, from 3 to 7. It drops by one on each
                // success, and the loop bound is checked against its current value.
                int n = 3 + (int)(rng.Next01() * 5f);
                for (int a = 0; a < n * 2 && n > 0; a++)      // two tries per tree, a bounded number
                {
                    // Taking the square root of a uniform draw spreads points evenly over the
                    // disc's area instead of crowding its centre.
                    float ang = rng.Next01() * 6.28f, rad = Mathf.Sqrt(rng.Next01()) * c.y;
                    float x = c.x + Mathf.Cos(ang) * rad, z = c.z + Mathf.Sin(ang) * rad;
                    float r = rng.Next01();
                    float sx = 0.7f + rng.Next01() * 0.6f;
                    float h = 24f + rng.Next01() * 32f;
                    float yaw = rng.Next01() * 6.28f;
                    // The kind split here is 45 / 30 / 25 percent.
                    int k = r < 0.45f ? 0 : r < 0.75f ? 1 : 2;
                    float half = (k == 0 ? GateHalf : k == 1 ? 11f : 9f) * sx;
                    if (!TreeOk(x, z, half, 10f, false)) continue;
                    AddTree(k, x, z, h, sx, yaw, tv, ti, cv, ci); grown++; n--;
                    // Nearly half of the clump trees leave a shrub spot 12 away, turned 1.3 rad
                    // off the placement angle. BuildUnderstorey plants it later.
                    if (rng.Next01() < 0.45f) _clumpShrubs.Add(new Vector2(x + Mathf.Cos(ang + 1.3f) * 12f, z + Mathf.Sin(ang + 1.3f) * 12f));
                }
            }

            // This pass stops after 420 tries or once grown, which counts every pass so far,
            // reaches 520.
            for (int n = 0; n < 420 && grown < 520; n++)
            {
                // Across the whole park, denser toward its far side.
                float x = _x0 + 30f + rng.Next01() * (_w - 60f);
                float z = _z0 + 30f + rng.Next01() * (_d - 60f);
                // lat runs from 0 at the _z0 wall to 1 at the _z1 wall.
                float lat = (z - _z0) / _d;
                // A spot at 80% depth survives with probability 0.85, one at 50% with 0.45, and
                // one nearer _z0 with 0.3.
                float bias = lat > 0.7f ? 0.85f : lat > 0.4f ? 0.45f : 0.3f;
                float pick = rng.Next01();
                float keep = rng.Next01();
                float sx = 0.8f + rng.Next01() * 0.5f;
                float h  = 28f + rng.Next01() * 28f;
                float yaw = rng.Next01() * 6.28f;
                // The thinning is applied only after all draws are made, so the sequence advances
                // the same way either way.
                if (keep > bias) continue;
                int k = pick < 0.4f ? 0 : pick < 0.75f ? 1 : 2;
                float half = (k == 0 ? GateHalf : k == 1 ? 11f : 9f) * sx;
                if (!TreeOk(x, z, half, 18f, false)) continue;
                AddTree(k, x, z, h, sx, yaw, tv, ti, cv, ci); grown++;
            }

            // ── The willows — along the pond ────────────────────────────

            if (_pondR > 0f)
            {
                // Willows placed so far, used to keep them apart.
                var wp = new List<Vector2>(10);
                // The walk steps 0.33 rad from a random start once around the pond, about 19
                // angles, and stops after 9 willows.
                for (float a0 = rng.Next01(); a0 < 2 * Mathf.PI + 0.01f && wp.Count < 9; a0 += 0.33f)
                {
                    float rh = PondRadius(_pondR, a0);
                    // The bank point is stretched 1.55× in x, the same oval that the rushes use
                    // below.
                    var bank = new Vector2(_pondX + Mathf.Cos(a0) * rh * 1.55f, _pondZ + Mathf.Sin(a0) * rh);
                    var outward = (bank - new Vector2(_pondX, _pondZ)).normalized;
                    // Each willow stands 12–20 beyond the bank, measured along the outward
                    // direction.
                    float d  = 12f + rng.Next01() * 8f;
                    float sx = 0.9f + rng.Next01() * 0.3f;
                    float h  = 20f + rng.Next01() * 8f;
                    float yw = rng.Next01() * 6.28f;
                    var p = bank + outward * d;
                    bool near = false;
                    // Spacing is compared squared, so willows stay at least 55 apart.
                    foreach (var q in wp) if ((q - p).sqrMagnitude < 55f * 55f) { near = true; break; }
                    if (near || !TreeOk(p.x, p.y, 16f, 14f, true)) continue;
                    AddTree(3, p.x, p.y, h, sx, yw, tv, ti, cv, ci); grown++; wp.Add(p);
                }
            }

            // ── The flowering trees — a handful on the lawns ─────────────

            var flow = new List<Vector2>(16);
            // These four anchors are added only when the terrace was built.
            if (_terOK)
            {
                flow.Add(new Vector2(_ox - 80f - ApronIn,           _zS + 6f));   //  one each end
                flow.Add(new Vector2(_ox + 80f + ApronIn,           _zS + 6f));   //  of the run
                flow.Add(new Vector2(_ox - 80f - 16,                _oz));        //  one behind
                flow.Add(new Vector2(_ox + 80f + 16,                _oz));        //  each hall
            }
            // A pair of anchors straddles the Mall's south end.
            flow.Add(new Vector2(mallX - CaroR, mallZ0 - NorthHalf));
            flow.Add(new Vector2(mallX + CaroR, mallZ0 - NorthHalf));
            if (_playOK)
            {
                flow.Add(_play + new Vector2(-74f, CaroApron));
                flow.Add(_play + new Vector2( 74f, -CaroApron));
            }
            if (_caroOK)
            {
                flow.Add(_caro + new Vector2(68f, 0));
                flow.Add(_caro + new Vector2(-68f, 0));
            }
            // Each dressed gate's anchor sits 30 against its side value and 44 further along z.
            foreach (var g in _gateRecs)
                if (g.dressed) flow.Add(new Vector2(g.x - g.side * 30, g.z + 44));   // one in each forecourt
            foreach (var f in flow)
            {
                // Each anchor gets up to six tries within SouthHalf of it. After a success there
                // is an even chance of stopping, so an anchor can end up with zero to six trees.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    float yaw = rng.Next01() * 6.28f, d = rng.Next01() * SouthHalf;
                    float sx = 0.85f + rng.Next01() * 0.35f;
                    float h  = 14f + rng.Next01() * 6f;
                    // yaw here picks the offset direction, while vy is the tree's own rotation.
                    float vy = rng.Next01() * 6.28f;
                    float x = f.x + Mathf.Cos(yaw) * d, z = f.y + Mathf.Sin(yaw) * d;
                    if (!TreeOk(x, z, 12f, 12f, false)) continue;
                    AddTree(4, x, z, h, sx, vy, tv, ti, cv, ci); grown++;
                    if (rng.Next01() < 0.5f) break;
                }
            }

            // ── The copper beeches — dotted through the open park ─────

            int trees = 0;
            // The 40 spacing keeps the beeches scattered. This pass gives up after 120 tries even
            // if fewer than six were placed.
            for (int n = 0; n < 120 && trees < 6; n++)
            {
                float x = _x0 + 60f + rng.Next01() * (_w - 120f), z = _z0 + 60f + rng.Next01() * (_d - 120f);
                float sx = 0.95f + rng.Next01() * 0.25f;
                float h  = 18f + rng.Next01() * 6f;
                float yaw = rng.Next01() * 6.28f;
                if (!TreeOk(x, z, 22f, 40f, false)) continue;
                AddTree(5, x, z, h, sx, yaw, tv, ti, cv, ci); grown++; trees++;
            }

            // One limb mesh and three crown meshes, each its own draw.
            EmitMesh(root, "ParkLimbs", mallC, mallI, Mat("ParkLimb", 0x67 << 16 | 0x51 << 8 | 0x3D, 1f, 0f), owned, true);
            EmitMesh(root, "ParkCrownsWillow",  _willowV,  _willowI,
                     NightGreen(Mat("ParkLeafWillow",  0x8A << 16 | 0xA9 << 8 | 0x5C, 1f, 0f), 0x8A << 16 | 0xA9 << 8 | 0x5C, 0.50f), owned, true);
            EmitMesh(root, "ParkCrownsBlossom", _blossomV, _blossomI,
                     NightGreen(Mat("ParkLeafBlossom", 0xE6 << 16 | 0xB3 << 8 | 0xC4, 1f, 0f), 0xE6 << 16 | 0xB3 << 8 | 0xC4, 0.40f), owned, true);
            EmitMesh(root, "ParkCrownsBeech",   _beechV,   _beechI,
                     NightGreen(Mat("ParkLeafBeech",   0x5C << 16 | 0x3A << 8 | 0x3B, 1f, 0f), 0x5C << 16 | 0x3A << 8 | 0x3B, TurfLift), owned, true);

            // The buffers are dropped so they are not held once their meshes exist.
            _beechV = null; _blossomV = null; _willowV = null;
            _beechI = null; _blossomI = null; _willowI = null;

            // Writes the advanced generator back so the next stage continues the same sequence.
            rngRef = rng;
            Debug.Log($"[SWING] park · {grown} more trees (a belt inside the wall, {knollTop.Count} clumps, the north woods, willows, flowering trees, {trees} copper beeches), the Mall's elms arched");
        }

        // ── Shrubs ───────────────────────────────────────────────────

        private static void BuildUnderstorey(Transform root, ref SwingSeededRng rngRef, List<Mesh> owned)
        {
            // The same local-copy pattern as GrowMore, written back at the end.
            var rng = rngRef;
            var kLight = new Kit(false, false);       // lighter greens
            var kDark  = new Kit(false, false);       // deeper greens
            var kRush  = new Kit(false, false);       // reed-green, for inside the water

            int shrubs = 0;

            void Shrub(float x, float z, float r, bool atSite)
            {
                // A rejected shrub returns before drawing anything, so, unlike the tree passes,
                // rejections do not advance the generator.
                if (!ShrubOk(x, z, r, atSite)) return;
                float f = 0.62f + rng.Next01() * 0.30f;                 // 62–92 % as tall as it is wide
                // The base rises by r·f·TurfLift above ground and knoll. For example, r=4 and
                // f=0.8 lift it by 3.2×TurfLift.
                float yLift = _top + KnollAt(x, z) + r * f * TurfLift;   // its skirt just inside the grass
                // 55% of shrubs go to the dark kit and the rest to the light one.
                var target = rng.Next01() < 0.55f ? kDark : kLight;
                target.Ico(x, yLift, z, r, f, rng.Next01() * 6.28f);
                shrubs++;
            }

            // ── Along the walls, on the inside ───────────────────────────

            void Border(Vector2 a, Vector2 b, Vector2 inward)
            {
                var along = (b - a); float len = along.magnitude; along /= len;
                // The walk starts 6 in from each end, with gaps of 18–44 between clumps.
                for (float t = 6f; t < len - 6f; t += 18f + rng.Next01() * 26f)
                {
                    int clump = 2 + (int)(rng.Next01() * 3f);
                    for (int c = 0; c < clump; c++)
                    {
                        float r = 3f + rng.Next01() * 2.6f;
                        // Shrubs in a clump step 1.5 radii apart along the wall and sit 9–16 in
                        // from it.
                        var p = a + along * (t + c * r * 1.5f) + inward * (9f + rng.Next01() * 7f);
                        Shrub(p.x, p.y, r, false);
                    }
                }
            }

            // ── Behind the benches ───────────────────────────────────────

            foreach (var b in _benchRecs)                       // one to three shrubs behind each bench
            {
                // For rot=0, back is (0,−1), i.e. toward −z, and side is (1,0).
                float cy = Mathf.Cos(b.rot), sy = Mathf.Sin(b.rot);
                var back = new Vector2(-sy, -cy);
                var side = new Vector2(cy, -sy);
                int n = 1 + (int)(rng.Next01() * 3f);
                for (int k = 0; k < n; k++)
                {
                    float r = 2.8f + rng.Next01() * 2.2f;
                    float off = (rng.Next01() - 0.5f) * 12f;
                    // The centre sits 6.5+r behind the bench, so the shrub's near edge stays about
                    // 6.5 back, shifted up to ±6 sideways.
                    Shrub(b.x + back.x * (6.5f + r) + side.x * off,
                          b.z + back.y * (6.5f + r) + side.y * off, r, false);
                }
            }

            // The borders run after the bench shrubs, and this order changes every later draw.
            Border(new Vector2(_x0, _z0), new Vector2(_x1, _z0), Vector2.up);
            Border(new Vector2(_x0, _z1), new Vector2(_x1, _z1), Vector2.down);
            Border(new Vector2(_x0, _z0), new Vector2(_x0, _z1), Vector2.right);
            Border(new Vector2(_x1, _z0), new Vector2(_x1, _z1), Vector2.left);

            // Reads the spots GrowMore collected; they are not cleared here.
            foreach (var c in _clumpShrubs)                     // tufts under the crowns
                Shrub(c.x, c.y, 3f + rng.Next01() * 2.5f, false);

            // ── The terrace's parade, down its flanks ────────────

            if (_terOK)
            {
                // Shrubs go both sides every 9 units, 85.5 from _ox. atSite=true lets them stand
                // inside the site clearance.
                for (float z = _zS + 4f; z < _zN - 2f; z += 9f)     // every 9 m along the face
                    foreach (float s in new[] { -1f, 1f })
                        Shrub(_ox + s * (80f + 5.5f), z, 3.4f + rng.Next01() * 1.2f, true);
            }

            // ── Around the gazebos ───────────────────────────────────────

            foreach (var g in _gazebos)
            {
                // Each gazebo gets seven tries on a ring of radius 25–32; ShrubOk may reject some
                // of them.
                for (int k = 0; k < 7; k++)
                {
                    float a = rng.Next01() * 6.28f, rad = 25f + rng.Next01() * 7f;
                    Shrub(g.x + Mathf.Cos(a) * rad, g.y + Mathf.Sin(a) * rad,
                          3f + rng.Next01() * 2f, true);
                }
            }

            // ── The round planters' clipped bushes ──

            foreach (var p in _planterBalls)
                _kHedge.Ico(p.x, p.y + 2.6f, p.z, 3.3f, 0.95f, 0);

            // ── Flower beds — grass tufts wearing a wheel of bright discs ────

            var hues = new[] { new Color(0.78f, 0.12f, 0.14f), new Color(0.94f, 0.78f, 0.18f),
                               new Color(0.46f, 0.26f, 0.62f), new Color(0.95f, 0.93f, 0.88f),
                               new Color(0.92f, 0.50f, 0.64f), new Color(0.94f, 0.48f, 0.14f) };
            int flowers = 0;
            foreach (var b in _bedRecs)
            {
                // The modulo keeps the index in range even if a draw reaches 1.
                var hue = hues[(int)(rng.Next01() * hues.Length) % hues.Length];
                var hue2 = hues[(int)(rng.Next01() * hues.Length) % hues.Length];
                float yw = b.yaw, cy = Mathf.Cos(yw), sy = Mathf.Sin(yw);
                // All tufts in a bed share the height taken at its centre.
                float top = SurfaceHeightAt(b.x, b.z) + TurfLift;

                // The bed's bounding box is sampled on a 1.9 grid in the bed's local axes.
                for (float lx = -b.rx; lx <= b.rx; lx += 1.9f)
                for (float lz = -b.rz; lz <= b.rz; lz += 1.9f)
                {
                    // Oval, not rectangular; jittered.
                    float jx = lx + (rng.Next01() - 0.5f) * 1.2f, jz = lz + (rng.Next01() - 0.5f) * 1.2f;
                    // t is the squared oval radius. Points past 0.86, about 93% of the way out,
                    // are dropped; t below 0.36, inside 60%, takes the first hue and the ring
                    // outside it the second.
                    float t = jx * jx / (b.rx * b.rx) + jz * jz / (b.rz * b.rz);
                    if (t > 0.86f) continue;
                    // Turns the local offset by the bed's yaw into world x and z.
                    float x = b.x + jx * cy + jz * sy, z = b.z - jx * sy + jz * cy;
                    _kColour.col = new Color(0.20f + rng.Next01() * 0.06f, 0.36f + rng.Next01() * 0.08f, 0.16f);
                    _kColour.Octa(x, top + 0.8f, z, 0.95f, 0.8f);                         // grass tuft
                    // About 78% of the tufts carry a flower head.
                    if (rng.Next01() < 0.78f)
                    {
                        _kColour.col = t < 0.36f ? hue : hue2;                            // the wheel
                        _kColour.Octa(x + (rng.Next01() - 0.5f) * 0.6f, top + 1.6f + rng.Next01() * 0.9f,
                            z + (rng.Next01() - 0.5f) * 0.6f, 0.55f, 0.9f);               // a flower head
                        flowers++;
                    }
                }
            }

            // ── Rushes — a handful of clumps in the water, taller than the bank ──

            int rushes = 0;
            if (_pondR > 0f)
            {
                // Steps of 0.11 rad give about 57 angles, and about 42% of them are tried.
                for (float a = rng.Next01() * 0.2f; a < 2 * Mathf.PI; a += 0.11f)
                {
                    if (rng.Next01() > 0.42f) continue;
                    float rh = PondRadius(_pondR, a);
                    // Starts on the stretched pond oval and moves 3–8 toward the centre.
                    var inner = new Vector2(_pondX + Mathf.Cos(a) * rh * 1.55f, _pondZ + Mathf.Sin(a) * rh);
                    var away = (new Vector2(_pondX, _pondZ) - inner).normalized;
                    var p = inner + away * (3f + rng.Next01() * 5f);
                    if (CourseWithin(p.x, p.y, 10f) || SiteWithin(p.x, p.y, 12f) || InKeepOut(p.x, p.y, 4f)) continue;
                    if (!IsInPond(p.x, p.y)) continue;
                    // The terrace front is kept clear: within 88 of _ox in x and below _shore+40
                    // in z.
                    if (_terOK && Mathf.Abs(p.x - _ox) < 88f && p.y < _shore + 40f) continue;
                    int blades = 8 + (int)(rng.Next01() * 8f);
                    for (int n = 0; n < blades; n++)
                    {
                        float ba = rng.Next01() * 6.28f, br = rng.Next01() * 4.5f;
                        // Blades rise from just above water level, scattered within 4.5 of the
                        // clump centre.
                        var root0 = new Vector3(p.x + Mathf.Cos(ba) * br, _top + 0.5f, p.y + Mathf.Sin(ba) * br);
                        float h = 5f + rng.Next01() * 6f, lean = 0.6f + rng.Next01() * 1.4f;
                        float yaw = rng.Next01() * 6.28f;
                        // The tip stands 2.2+h up and leans 0.6–2.0 units sideways along yaw.
                        var tip = root0 + new Vector3(Mathf.Cos(yaw) * lean, 2.2f + h, Mathf.Sin(yaw) * lean);
                        // A half-width of 0.32, horizontal and perpendicular to the lean, gives
                        // the blade its base width.
                        var nrm = new Vector3(-Mathf.Sin(yaw), 0, Mathf.Cos(yaw)) * 0.32f;
                        var fn = Vector3.Cross(tip - root0, nrm);
                        kRush.Tri(root0 - nrm, root0 + nrm, tip, fn);   // both faces — a blade has no inside
                        kRush.Tri(root0 - nrm, root0 + nrm, tip, -fn);
                    }
                    // This counts clumps, not blades.
                    rushes++;
                }
            }

            // ── Bake — two shrub kits, the rushes, and the hedges ──

            bool shadowShrubs = true;
            kDark.Emit(root, "ParkShrubs",      NightGreen(Mat("ParkShrubDark",  0x3D << 16 | 0x5F << 8 | 0x34, 1f, 0f), 0x3D << 16 | 0x5F << 8 | 0x34, 0.70f), shadowShrubs, false, owned);
            kLight.Emit(root, "ParkShrubsLight", NightGreen(Mat("ParkShrubLight", 0x58 << 16 | 0x7B << 8 | 0x40, 1f, 0f), 0x58 << 16 | 0x7B << 8 | 0x40, 0.70f), shadowShrubs, false, owned);
            kRush.Emit(root,        "ParkRushes",       NightGreen(Mat("ParkRush", 0x7F << 16 | 0x8B << 8 | 0x4C, 0.9f, 0f), 0x7F << 16 | 0x8B << 8 | 0x4C, 0.60f), false, false, owned);
            // The hedge material is kept in a field as well as being used for the emit below.
            _mHedge = NightGreen(Mat("ParkHedge", 0x34 << 16 | 0x53 << 8 | 0x2D, 1f, 0f), 0x34 << 16 | 0x53 << 8 | 0x2D, 0.70f);
            // The hedge kit is emitted last, after the planter balls were added to it.
            _kHedge.Emit(root, "ParkHedges", _mHedge, true, true, owned);

            Debug.Log($"[SWING] park · {shrubs} shrubs, {_bedRecs.Count} flower beds ({flowers} flowers), {rushes} clumps of rushes");
            rngRef = rng;
        }

        /// <summary>
        /// Checks in order: 8 units clear of the wall, then keep-outs, openings, courses, pond,
        /// lawns, paths, sites and pads, each padded by the radius. Lawns are padded by only half a
        /// radius, so a shrub may overhang a lawn edge.
        /// </summary>
        private static bool ShrubOk(float x, float z, float r, bool atSite)
        {
            if (x < _x0 + 8 || x > _x1 - 8 || z < _z0 + 8 || z > _z1 - 8) return false;
            if (InKeepOut(x, z, r) || NearOpening(x, z, r + ApronIn)) return false;
            if (CourseWithin(x, z, r + 1f) || PondWithin(x, z, r + 2f)) return false;
            if (LawnWithin(x, z, r * 0.5f)) return false;
            if (PathWithin(x, z, r + 1.5f)) return false;
            // atSite lets the terrace and gazebo shrubs stand within a site's clearance.
            if (!atSite && SiteWithin(x, z, r)) return false;
            if (PadAt(x, z, out _)) return false;
            return true;
        }

        // ── Shared helpers ───────────────────────────────────────────

        private static void ResetGround()
        {
            // Clears the records and drops the map arrays and turf materials, so MapBegin must run
            // again before baking.
            _treeRecs.Clear(); _benchRecs.Clear(); _binRecs.Clear(); _rockRecs.Clear(); _bedRecs.Clear();
            _mapTint = null; _mapWear = null; _mapKind = null;
            _turfMat = null; _lawnMat = null;
            // The previous map texture is destroyed, not just dropped.
            if (_mapTex != null) { UnityEngine.Object.Destroy(_mapTex); _mapTex = null; }
            _surfShader = Shader.Find("Swing/Surface");
            // If the shader is missing or unsupported it becomes null, and MapGrass then returns
            // null.
            if (_surfShader != null && !_surfShader.isSupported) _surfShader = null;
        }

        /// <summary>
        /// Maps the park's extents to 0..1. For example, x=_x0+_w/2 gives u=0.5.
        /// </summary>
        private static Vector2 MapUV(float x, float z)
            => new(((x - _x0) / _w), ((z - _z0) / _d));

        /// <summary>
        /// Builds the grass material tinted so that the grain texture, taken as 0.4 grey, comes out
        /// at grassRgb. The material is also registered for its night tint.
        /// </summary>
        private static Material MapGrass(string name, int grassRgb, Texture2D grain, float night)
        {
            if (_surfShader == null) return null;
            var m = new Material(_surfShader) { name = name };
            var linear = Rgb(grassRgb);
            Color multiplier;
            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                // In linear colour space the division happens on linear values and is converted
                // back, so the tint and the albedo multiply correctly after conversion.
                float albedoLinear = Mathf.GammaToLinearSpace(0.4f);
                multiplier = new Color(
                    Mathf.LinearToGammaSpace(Mathf.GammaToLinearSpace(linear.r) / albedoLinear),
                    Mathf.LinearToGammaSpace(Mathf.GammaToLinearSpace(linear.g) / albedoLinear),
                    Mathf.LinearToGammaSpace(Mathf.GammaToLinearSpace(linear.b) / albedoLinear), 1);
            }
            else
            {
                // In gamma space this is a plain division. For example, a channel of 0.3 gives
                // 0.75, and values above 0.4 exceed 1.
                multiplier = linear / 0.4f;
            }
            multiplier.a = 1;
            m.SetColor("_Color", multiplier);
            m.SetTexture("_Albedo", grain);
            m.SetFloat("_GrainTile", 7.9881654f);
            // Grain and grime are switched off, so only the colour multiplier shows.
            m.SetFloat("_GrainStrength", 0f);
            m.SetFloat("_GrimeStrength", 0f);
            m.SetFloat("_Glossiness", 0f); m.SetFloat("_Metallic", 0f);
            // The daytime multiplier is stored so the night tint can be computed from it using
            // factor k.
            _nightGreens.Add(new NightSurface { m = m, day = multiplier, k = night });
            return m;
        }

        // ── The ground map ────────────────────────────────────────────

        private static void MapBegin()
        {
            // One texel covers 2×2 units, rounded up. For example, _w=601 gives 301 columns.
            _mapW = Mathf.CeilToInt(_w / 2f);
            _mapH = Mathf.CeilToInt(_d / 2f);
            int n = _mapW * _mapH;
            // Three floats per texel hold RGB. Starting at 1 means no tint; wear and kind start at
            // zero.
            _mapTint = new float[n * 3];
            _mapWear = new float[n];
            _mapKind = new byte[n];
            for (int i = 0; i < n * 3; i++) _mapTint[i] = 1f;
        }

        /// <summary>
        /// Smoothstep. For example, e0=0, e1=10 and x=5 give t=0.5 and return 0.5.
        /// </summary>
        private static float Smooth01(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3 - 2 * t);
        }

        /// <summary>Call <paramref name="f"/> for every texel within <paramref name="reach"/> of the
        /// point — only the texels that could be affected, which is what keeps the bake cheap.</summary>
        private static void MapEach(float cx, float cz, float reach, Action<int, float, float> f)
        {
            // The ranges cover the square around the point, widened by one texel and clamped to
            // the map. The callback gets the flat index and the texel's centre in world units.
            int i0 = Mathf.Max(0, (int)((cx - reach - _x0) / 2f));
            int i1 = Mathf.Min(_mapW - 1, (int)((cx + reach - _x0) / 2f) + 1);
            int j0 = Mathf.Max(0, (int)((cz - reach - _z0) / 2f));
            int j1 = Mathf.Min(_mapH - 1, (int)((cz + reach - _z0) / 2f) + 1);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                    f(j * _mapW + i, _x0 + (i + 0.5f) * 2f, _z0 + (j + 0.5f) * 2f);
        }

        /// <summary>Stronger wear wins — grass trodden down to dirt is dirt, not half-way.</summary>
        private static void Wear(int i, float amount, byte kind)
        {
            // A tie leaves both the existing wear and its kind untouched.
            if (amount <= _mapWear[i]) return;
            _mapWear[i]   = amount;
            _mapKind[i]   = kind;
        }

        /// <summary>Blend a texel's tint toward <paramref name="t"/> by <paramref name="k"/>.</summary>
        private static void Tint(int i, Color t, float k)
        {
            // k=0 changes nothing and k=1 replaces the tint outright.
            if (k <= 0) return;
            int o = i * 3;
            _mapTint[o]     = Mathf.Lerp(_mapTint[o],     t.r, k);
            _mapTint[o + 1] = Mathf.Lerp(_mapTint[o + 1], t.g, k);
            _mapTint[o + 2] = Mathf.Lerp(_mapTint[o + 2], t.b, k);
        }

        /// <summary>A graveled lane along a segment: soft, ragged edges, worn unevenly down its
        /// length.</summary>
        private static void WearLine(Vector2 a, Vector2 b, float half, float amount, uint seed)
        {
            var mid = (a + b) * 0.5f;
            // reach runs from the midpoint past either end by half plus 2, enough for MapEach to
            // cover the whole lane.
            float reach = (b - a).magnitude * 0.5f + half + 2f;
            MapEach(mid.x, mid.y, reach, (i, x, z) =>
            {
                float d = Mathf.Sqrt(SegDist2(x, z, a, b));
                // Large-scale noise scales the half-width along the lane, which makes the edges
                // ragged.
                float r = half * (0.75f + 0.5f * Noise(x / 9f, z / 9f, seed));
                if (d > r) return;
                // soft falls from 1 on the centre line to 0 at the edge. The 0.8 power keeps it
                // fuller; for example, 0.5 becomes about 0.57.
                float soft = 1f - d / r;
                // The seed is XORed so this finer patchiness does not repeat the edge noise.
                float wear = 0.55f + 0.45f * Noise(x / 3.2f, z / 3.2f, seed ^ 0x5BD1u);
                // Lane wear is written as kind 0 and keeps the texel's stronger existing wear if
                // there is one.
                Wear(i, amount * Mathf.Pow(soft, 0.8f) * wear, 0);
            });
        }
    }
}
