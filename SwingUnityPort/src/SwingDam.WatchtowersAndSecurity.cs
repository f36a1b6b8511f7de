/*
 * Builds the dam's perimeter dressing: four lattice watchtowers with glazed cabs and scripted
 * searchlights, yard paving, flood masts and CCTV poles, shoreline riprap boulders, and the guard
 * posts and patrol loops that use them, plus helpers that build a cone mesh, dispatch reef pieces
 * and trim reef geometry. The builders write into shared static lists (_towerCabs, _searchlights,
 * _aviationLamps, _rocks, ShoreSearch, GuardPosts, PatrolLoops) that are read elsewhere.
 * Watchtowers must run before Security, because Security copies every entry of _towerCabs into
 * GuardPosts; Security also reads _padGuard and _insidePosts, which are filled outside this file.
 * Most props test their spot with OpenGround and pass their footprint rectangle to Block.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        static void Watchtowers()
        {
            Transform root = Group("Watchtowers", _out);
            // Cleared first so a rebuild does not leave a second set of cab spots for Security to
            // copy.
            _towerCabs.Clear();
            // The first two posts sit at fixed coordinates; the last two take their second
            // coordinate from CoastV at their own x plus a margin, so they follow the coastline.
            List<Vector2> posts = new List<Vector2>
            {
                new Vector2(-105.81f, 47.54f), new Vector2(85.13f, 47.54f),
                new Vector2(-104.41f, CoastV(-104.41f) + 11f),
                new Vector2(83.23f, CoastV(83.23f) + 9.5f),
            };
            // One builder collects the lattice of all four towers; it is turned into a single mesh
            // only after the loop.
            var lattice = new MeshB();
            for (int p = 0; p < posts.Count; p++)
            {
                Vector2 at = posts[p];
                Vector3 foot = new Vector3(at.x, G, at.y);
                // Horizontal vector from the tower foot to the point (-15.34, 20), so every
                // searchlight, bulb and cab spot is oriented toward that point; for the first post
                // it is (90.47, 0, -27.54) before normalising.
                Vector3 sightTo = new Vector3(-15.34f - at.x, 0f, 20f - at.y);
                Vector3 toward = sightTo.normalized;
                LatticeTower(lattice, foot, 3f, 2.6f, 8f, 4);
                Box(root, "Tower footing", _concDark, foot + Vector3.up * 0.15f,
                    new Vector3(3.6f, 0.3f, 3.6f));
                Slab(root, "Tower cab floor", _concDark, foot + new Vector3(-1.9f, 8f, -1.9f),
                     foot + new Vector3(ShaftIn, AxH, ShaftIn));
                // Side 1 (back) gets two glazed jamb panels with a door between them; the other
                // three sides get a full-width low wall with a glass band above.
                for (int side = 0; side < 4; side++)
                {
                    Vector3 wallDir = side == 0 ? Vector3.forward
                                    : side == 1 ? Vector3.back
                                    : side == 2 ? Vector3.left
                                    : Vector3.right;
                    // up × wallDir lies along the wall, so its absolute components pick which box
                    // axis gets the 3.8 length and which gets the 0.12 thickness; for forward,
                    // across is (1,0,0) and the size becomes (3.8, 1, 0.12).
                    Vector3 across = Vector3.Cross(Vector3.up, wallDir);
                    Vector3 wallC = foot + Vector3.up * AxH + wallDir * YStartLat;
                    if (side == 1) // south glazed
                    {
                        // Jambs sit 1.2 either side of the wall centre along x, leaving the middle
                        // open for the door placed below.
                        foreach (float s in new[] { -1f, 1f })
                        {
                            Vector3 jambC = wallC + Vector3.right * (s * 1.2f);
                            Box(root, "Tower cab wall", _concWall, jambC + Vector3.up * 0.5f,
                                new Vector3(YColRank, 1f, 0.12f));
                            CabGlass(root, jambC + Vector3.up * 1.6f, new Vector3(1.3f, 1.2f, 0.05f));
                        }
                        Box(root, "Tower cab lintel", _concWall, wallC + Vector3.up * 2.15f,
                            new Vector3(1f, 0.1f, 0.12f), default, false);
                        SwingDoor(root, "Watchtower door",
                            foot + new Vector3(-0.47f, AxH, -1.85f), Vector3.right, Vector3.forward,
                            0.94f, 2.08f, _door, false, 0.12f);
                    }
                    else
                    {
                        Box(root, "Tower cab wall", _concWall, wallC + Vector3.up * 0.5f,
                            new Vector3(Mathf.Abs(across.x) * 3.8f + Mathf.Abs(wallDir.x) * 0.12f,
                                        1f,
                                        Mathf.Abs(across.z) * 3.8f + Mathf.Abs(wallDir.z) * 0.12f));
                        CabGlass(root, wallC + Vector3.up * 1.6f,
                                 new Vector3(Mathf.Abs(across.x) * 3.6f + Mathf.Abs(wallDir.x) * 0.05f,
                                             1.2f,
                                             Mathf.Abs(across.z) * 3.6f + Mathf.Abs(wallDir.z) * 0.05f));
                    }
                }
                // One post at each cab corner, all at the same height.
                foreach (Vector3 dd in new[] { new Vector3(-1.85f, 0f, -1.85f),
                                               new Vector3(YStartLat, 0f, -1.85f),
                                               new Vector3(-1.85f, 0f, YStartLat),
                                               new Vector3(YStartLat, 0f, YStartLat) })
                    Box(root, "Tower cab post", _steelDark,
                        foot + dd + Vector3.up * 9.3f, new Vector3(0.14f, 2.2f, 0.14f), default, false);
                Box(root, "Tower cab roof", _concDark, foot + Vector3.up * 10.55f,
                    new Vector3(4.4f, 0.3f, 4.4f));
                Box(root, "Tower ladder", _galv, foot + new Vector3(-0.97f, 4.65f, -2.8f),
                    new Vector3(0.5f, 9.3f, 0.06f), default, false);
                // Four standoff heights times two offsets give eight standoffs tying the ladder to
                // the tower.
                foreach (float ry in new[] { 1.5f, 3.5f, 5.5f, 7.5f })
                    foreach (float side in new[] { -0.22f, SchBaitLen })
                        Box(root, "Ladder standoff", _galv,
                            foot + new Vector3(-0.97f + side, ry, -2.1f),
                            new Vector3(0.05f, 0.05f, YColRank), default, false);
                Slab(root, "Tower landing", _grating, foot + new Vector3(-1.3f, 8f, -2.75f),
                     foot + new Vector3(0.65f, AxH, -1.91f));
                foreach (float lx in new[] { -1.28f, 0.63f })
                {
                    Box(root, "Tower landing rail", _galv, foot + new Vector3(lx, 9.25f, -2.33f),
                        new Vector3(0.05f, 0.05f, 0.84f), default, false);
                    Box(root, "Tower landing post", _galv, foot + new Vector3(lx, 8.72f, -2.72f),
                        new Vector3(0.05f, 1.05f, 0.05f), default, false);
                }
                // The box runs from just below the foot up to the cab floor height and matches the
                // lattice footprint.
                FileWall(foot + new Vector3(-1.7f, -0.11834319f, -1.7f),
                         foot + new Vector3(1.7f, 8f, 1.7f));
                // Same two corners as the cab floor slab above, so the floor call and the slab
                // cover one area.
                FileFloor(foot + new Vector3(-1.9f, 8f, -1.9f),
                          foot + new Vector3(ShaftIn, AxH, ShaftIn));
                // A 4 × 4 rectangle centred on the post, wider than the 3.6 footing.
                Block(at.x - 2f, at.y - 2f, at.x + 2f, at.y + 2f);
                // The searchlight head is its own transform so its rotation can change later
                // through the Searchlight record that stores it.
                Transform head = new GameObject("Searchlight~nomerge").transform;
                head.SetParent(root, false);
                head.localPosition = foot + Vector3.up * 11.2f + toward * 1.2f;
                // Atan2(x, z) gives Unity's yaw measured from +z toward +x; a direction of (1,0,0)
                // yields 90 degrees.
                float yaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
                head.localRotation = Quaternion.Euler(CastGridU, yaw, 0f);
                Cyl(head, "Searchlight drum", _steelDark, new Vector3(0f, 0f, -0.3f),
                    0.8f, 0.9f, new Vector3(90f, 0f, 0f), false);
                Transform lens = Box(head, "Searchlight lens", _lampHead,
                    new Vector3(0f, 0f, LightBeamEnd), new Vector3(LightBeamEnd, LightBeamEnd, 0.03f),
                    default, false).transform;
                Box(root, "Searchlight yoke", _steelDark,
                    foot + Vector3.up * 10.85f + toward * 1.2f,
                    new Vector3(0.3f, ShaftT, 0.3f), default, false);
                // The sphere collider on the head is stored as lamp; the kinematic, gravity-free
                // body keeps physics from moving the head, which follows its transform.
                var lamp = head.gameObject.AddComponent<SphereCollider>();
                lamp.center = new Vector3(0f, 0f, 0.15f);
                lamp.radius = 0.6f;
                var carrier = head.gameObject.AddComponent<Rigidbody>();
                carrier.isKinematic = true;
                carrier.useGravity = false;
                // Count is read before the Add below, so index equals the position this light
                // takes in _searchlights.
                head.gameObject.AddComponent<SwingDamLamp>().index = _searchlights.Count;
                // The spot light is created disabled with zero intensity and no shadows, so each
                // searchlight starts dark.
                var lamplight = new GameObject("Searchlight light").AddComponent<Light>();
                lamplight.transform.SetParent(head, false);
                lamplight.transform.localPosition = new Vector3(0f, 0f, 0.9f);
                lamplight.type = LightType.Spot;
                lamplight.spotAngle = 12f;
                lamplight.innerSpotAngle = 6f;
                lamplight.range = 70f;
                lamplight.intensity = 0f;
                lamplight.color = new Color(1f, 0.97f, 0.88f);
                lamplight.shadows = LightShadows.None;
                lamplight.enabled = false;
                // yaw starts equal to baseYaw; phase staggers the towers at 0, 1.7, 3.4 and 5.1.
                _searchlights.Add(new Searchlight
                {
                    head = head, lens = lens.GetComponent<Renderer>(), light = lamplight, lamp = lamp,
                    baseYaw = yaw, phase = p * 1.7f, yaw = yaw, pitch = CastGridU
                });
                // The bulb sits 1.6 behind the searchlight, opposite its facing, and starts with
                // the off material; its renderer is kept in _aviationLamps.
                Transform bulb = Ball(root, "Tower light~nomerge",
                    _aviationOff, foot + Vector3.up * 10.85f - toward * 1.6f, 0.2f);
                _aviationLamps.Add(bulb.GetComponent<Renderer>());
                // Cab spots are labelled from 1 in post order, placed back from the cab centre and
                // facing away from the searchlight direction.
                _towerCabs.Add(new Spot(W(foot + Vector3.up * AxH - toward * ShaftT),
                                        YawL(-toward), "watchtower " + (p + 1)));
            }
            // Built once after the loop, so all four lattice frames become one mesh piece.
            MeshPiece(root, "Tower frames", _steelDark, lattice.Build("DamTowerFrames"), true, true);
        }

        /// <summary>
        /// Emits seg side quads around the z axis, from radius r0 at z = 0 to r1 at z = len, with
        /// no end caps. Each quad's normal is radial at its mid-angle with zero z, so a tapered
        /// cone gets normals that ignore the slope. With seg = 4 the quads span 0–90, 90–180,
        /// 180–270 and 270–360 degrees.
        /// </summary>
        static Mesh Cone(float r0, float r1, float len, int seg)
        {
            // +z cone whose base ring is at z = 0
            var m = new MeshB();
            for (int k = 0; k < seg; k++)
            {
                float a = k * Mathf.PI * 2f / seg;
                float b = (k + 1) * Mathf.PI * 2f / seg;
                Vector3 a0 = new Vector3(Mathf.Cos(a) * r0, Mathf.Sin(a) * r0, 0f);
                Vector3 b0 = new Vector3(Mathf.Cos(b) * r0, Mathf.Sin(b) * r0, 0f);
                Vector3 a1 = new Vector3(Mathf.Cos(a) * r1, Mathf.Sin(a) * r1, len);
                Vector3 b1 = new Vector3(Mathf.Cos(b) * r1, Mathf.Sin(b) * r1, len);
                var n = new Vector3(Mathf.Cos((a + b) * 0.5f), Mathf.Sin((a + b) * 0.5f), 0f);
                m.Quad(a0, b0, b1, a1, n);
            }
            return m.Build("DamBeamCone");
        }

        static void YardDressing()
        {
            Transform root = Group("Yard", _out);
            // Every yard piece below is placed relative to this x centre.
            float cx = -10.34f;
            // Deco takes two opposite corners; the second asphalt strip extends west from the
            // gate's west edge to cx - 17.5.
            Deco(root, "Drive asphalt", _asphalt,
                 new Vector3(cx - GateHalf, G, 36.2f),
                 new Vector3(cx + GateHalf, 0.13034318f, GateLine));
            Deco(root, "Drive asphalt", _asphalt,
                 new Vector3(cx - 17.5f, G, 36.2f),
                 new Vector3(cx - GateHalf, 0.13034318f, 47.5f));
            // A thin yellow strip lying just above the asphalt top along its south edge.
            Deco(root, "Drive edge", _paintYellow,
                 new Vector3(cx - 17.5f, 0.13134319f, 36.25f),
                 new Vector3(cx + GateHalf, 0.13434319f, 36.45f));
            // Nine mast positions; FloodMast skips any whose footprint is not open ground.
            foreach (Vector2 m in new[] { new Vector2(cx - 26f, YMastV), new Vector2(cx + CastGridU, YMastV),
                                          new Vector2(-92f, TubeCU), new Vector2(-96f, -12f),
                                          new Vector2(-70f, -40f), new Vector2(YDoorFaceV, 2f),
                                          new Vector2(86f, ST1), new Vector2(60f, -36f),
                                          new Vector2(cx + SndPassNear, FirstLightTo) })
                FloodMast(root, new Vector3(m.x, G, m.y));
            // CCTV over the yard and the perimeter.
            foreach (var cam in new (Vector2 at, Vector2 look)[]
            {
                (new Vector2(-108.81f, 50.54f), new Vector2( 1f, -1f)),
                (new Vector2(88.13f, 50.54f), new Vector2(-1f, -1f)),
                (new Vector2(cx - 12f, PierShaftU0), new Vector2(0.6f, 1f)),
                (new Vector2(-104f, 2f), new Vector2(1f, 0.3f)),
                (new Vector2(84f, -4f), new Vector2(-1f, 0.2f)),
                (new Vector2(-48f, -32f), new Vector2(0.3f, 1f)),
            })
            {
                // A camera whose spot is not open within 0.2 is skipped entirely, with no pole and
                // no block.
                if (!OpenGround(cam.at.x, cam.at.y, 0.2f)) continue;
                // The look direction keeps its 2D heading and gets a fixed downward tilt of -0.35.
                CctvPole(root, new Vector3(cam.at.x, G, cam.at.y),
                         new Vector3(cam.look.x, -0.35f, cam.look.y));
                Block(cam.at.x - 0.3f, cam.at.y - 0.3f, cam.at.x + 0.3f, cam.at.y + 0.3f);
            }
            PostSign(root, new Vector3(cx - 6.2f, G, 43f), Vector3.forward,
                     0.2f, 0.9f, Look.Notice, new[] { "SPEED LIMIT", "5 MPH" });
            // The block rectangle covers the sign post's spot.
            Block(cx - AxWalkY, 42.8f, cx - 5.8f, 43.2f);
            CaseLane(root, "Case lane yard", CaseLine(true, SchSlots), 0.13834319f);
        }

        static void FloodMast(Transform p, Vector3 foot)
        {
            // Returning before anything is placed means a blocked mast leaves no footing, light,
            // block or wall behind.
            if (!OpenGround(foot.x, foot.z, 0.3f)) return;
            Box(p, "Mast footing", _concDark, foot + Vector3.up * 0.25f,
                new Vector3(0.9f, 0.5f, 0.9f));
            Cyl(p, "Mast", _galv, foot, 0.36f, 12f);
            Box(p, "Mast frame", _galv, foot + Vector3.up * 12f,
                new Vector3(2.2f, 0.12f, 0.6f), default, false);
            for (int h = 0; h < 4; h++)
            {
                // Heads sit at x = -0.8, -0.27, 0.26 and 0.79, and (h - 1.5) * 25 yaws them -37.5,
                // -12.5, 12.5 and 37.5 degrees, fanning the four heads out.
                float x = -0.8f + h * 0.53f;
                Transform head = Box(p, "Flood head", _steelDark,
                                     foot + new Vector3(x, 12.25f, 0.1f),
                                     new Vector3(0.45f, 0.35f, SearchLampR),
                                     new Vector3(RecvV, (h - 1.5f) * 25f, 0f), false).transform;
                Box(head, "Flood glass", _lampHead, new Vector3(0f, -0.25f, 0.45f),
                    new Vector3(0.85f, ShaftT, 0.12f), default, false);
            }
            // The lamp sits just under the frame and points down and slightly toward +z.
            OutdoorLamp(foot + Vector3.up * 11.9f, new Vector3(0f, -1f, 0.35f),
                        FirstLightTo, 2.2f);
            Block(foot.x - 0.5f, foot.z - 0.5f, foot.x + 0.5f, foot.z + 0.5f);
            FileWall(foot + new Vector3(-0.25f, -0.11834319f, -0.25f),
                     foot + new Vector3(0.25f, 12f, 0.25f));
        }

        static void Rocks()
        {
            Transform root = Group("Riprap", _out);
            // Four boulder meshes with seeds 1036, 8955, 16874 and 24793, shared by every rock
            // below.
            Mesh[] boulder = new Mesh[4];
            for (int i = 0; i < boulder.Length; i++)
                boulder[i] = Boulder(1036 + i * 7919, true, "DamBoulder" + i);
            // A fixed seed makes the riprap identical on every build; adding, removing or
            // reordering any rng call reshuffles every later boulder.
            var rng = new System.Random(23057);
            float sea = SeaL;
            ShoreSearch.Clear();
            foreach (float side in new[] { -1f, 1f })
            {
                // The west bank runs u from -34 up to -16 and the east bank from ROut up to
                // TubeCU, in 2.2 steps; if the start exceeds the end the loop places nothing.
                float innerU = side < 0f ? -16f : TubeCU;
                float outerU = side < 0f ? -34f : ROut;
                for (float u = outerU; u <= innerU; u += 2.2f)
                {
                    Vector3 rad = CoastIn(u);
                    for (int layer = 0; layer < 3; layer++)
                    {
                        // Each layer sits 2.1 further back along the coast normal, with ±0.3 of
                        // jitter.
                        float along = FaceO(-5.9526625f) - YColRank - layer * 2.1f + (float)(rng.NextDouble() - 0.5) * 0.6f;
                        // Adds up to ±0.5 of sideways jitter along the coast tangent.
                        Vector3 dropped = (CoastAt(u) + rad * along +
                            Vector3.Cross(Vector3.up, rad) * (float)(rng.NextDouble() - 0.5));
                        // Width ranges 2.2–3.1 and shrinks 0.25 per layer.
                        float w = 2.2f + (float)rng.NextDouble() * 0.9f - layer * 0.25f;
                        // Tops fall 0.3 per layer with ±0.06 jitter; tall measures from sea - 2.5
                        // up to the top, so layer 0 without jitter gives 3.75.
                        float top = sea + 1.25f - layer * 0.3f + (float)(rng.NextDouble() - 0.5) * 0.12f;
                        float tall = top - (sea - 2.5f);
                        Transform t = MeshPiece(root, "Boulder", layer == 0 ? _rock : _rockDark,
                            boulder[rng.Next(boulder.Length)], false, true);
                        // Vertical scale is the height divided by RiverScale, and the position is
                        // lowered by 0.24 of that scale.
                        float k = tall / RiverScale;
                        t.localPosition = new Vector3(dropped.x, top - 0.24f * k, dropped.z);
                        t.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f);
                        t.localScale = new Vector3(w, k, w * 0.9f);
                        // The collider is set in local units, so the transform scale above
                        // stretches it with the boulder.
                        var box = t.gameObject.AddComponent<BoxCollider>();
                        box.center = new Vector3(0f, -0.13f, 0f);
                        box.size = new Vector3(0.8f, RiverScale, 0.8f);
                        Vector3 blockW = W(dropped);
                        // The rock record uses world coordinates times U, with a square
                        // half-extent of 0.38 of the width.
                        _rocks.Add(new Rock { c = new Vector2(blockW.x * U, blockW.z * U),
                                               hx = w * 0.38f * U, hz = w * 0.38f * U, top = top * U });
                    }
                }
                // Three shore search spots on the west bank and two on the east; the label counts
                // across both banks, from 1.
                foreach (float u in side < 0f ? new[] { -31f, -24f, -18f }
                                              : new[] { LiftBU, 28f })
                {
                    Vector3 rad = CoastIn(u);
                    Vector3 p = CoastAt(u) + rad * (FaceO(-5.9526625f) - 2.6f); p.y = sea + 1.15f;
                    // Each spot faces back along the coast normal, turned slightly along the
                    // tangent toward its own side.
                    ShoreSearch.Add(new Spot(W(p), YawL(-rad + Vector3.Cross(Vector3.up, rad) * (side * ShaftT)),
                                              "shore search " + (ShoreSearch.Count + 1)));
                }
            }
            {
                // A single spot on the spillway shore, set back 3 from the face at height sea +
                // 1.1.
                Vector3 rad = CoastIn(SeaBedW);
                Vector3 v = CoastAt(SeaBedW) + rad * (FaceO(-5.9526625f) - 3f); v.y = sea + 1.1f;
                SpillwayShore = W(v);
                SpillwayShoreYaw = YawL(-rad);
            }
        }

        static void Security()
        {
            // Both lists are rebuilt from scratch, so post order is exactly the order of the Adds
            // below.
            GuardPosts.Clear();
            PatrolLoops.Clear();
            float cx = -10.34f;
            GuardPosts.Add(new Spot(BoothWindow, BoothWindowYaw, "gate booth"));
            GuardPosts.Add(new Spot(W(cx - GateHalf - YColRank, G, 45.6f), YawL(0.3f, 1f), "barrier, west"));
            GuardPosts.Add(new Spot(W(cx + GateHalf + 0.9f, G, 43.6f), YawL(-0.3f, 1f), "barrier, east"));
            // Relies on Watchtowers having already filled _towerCabs; if it has not, no tower
            // posts appear.
            foreach (Spot s in _towerCabs) GuardPosts.Add(s);
            GuardPosts.Add(_padGuard);
            GuardPosts.Add(new Spot(W(cx + 6f, G, 38.5f), YawL(-0.4f, 1f), "yard"));
            GuardPosts.Add(new Spot(W(cx - 26f, G, 41f), YawL(1f, 0.3f), "yard by the van"));
            GuardPosts.Add(new Spot(W(cx - 15.8f, G, YT3V), YawL(-0.5f, 1f), "loading bay"));
            GuardPosts.AddRange(_insidePosts);
            Vector3 crest = DamPt(0f, PortH, DamTop);
            GuardPosts.Add(new Spot(W(crest), YawL(-CoastIn(0f)), "dam crest"));
            VanBay = W(cx - 26.5f, G, 47.6f);
            VanBayYaw = YawL(1f, 0f);
            TruckBay = VanBay; TruckBayYaw = VanBayYaw;                          // the yard's truck bay is the van bay, where its first truck stands (YardMake)
            // Four loops; AddLoop stores a loop only if at least three of its stops survive.
            AddLoop(new Vector2(cx - SndPassNear, 38.5f), new Vector2(cx - SndPassNear, YMastV),
                    new Vector2(cx - 12f, YRankV), new Vector2(cx - 12f, 41f),
                    new Vector2(cx + 12f, 41f), new Vector2(cx + 12f, YRankV),
                    new Vector2(cx + 40f, YRankV), new Vector2(cx + 40f, 38.6f),
                    new Vector2(cx + 6f, 38.6f));
            AddLoop(new Vector2(-105f, PierShaftU1), new Vector2(-105f, 2f), new Vector2(-100f, -40f),
                    new Vector2(-80f, -48f), new Vector2(-60f, -34f),
                    new Vector2(-52f, -18f), new Vector2(-82f, SeaHallW),
                    new Vector2(-94f, CastGridU), new Vector2(LiftU, 31f),
                    new Vector2(-46f, 31f), new Vector2(-46f, TowerTop),
                    new Vector2(-80f, GapCity));
            AddLoop(new Vector2(34.5f, 24.4f), new Vector2(34.5f, 0f),
                    new Vector2(42f, SeaHallW), new Vector2(SndReefEnd0, PadV), new Vector2(84f, PadV),
                    new Vector2(86f, -8f), new Vector2(87f, RampB0), new Vector2(70f, 23.8f));
            AddLoop(new Vector2(-108f, 50f), new Vector2(cx - AxV0, AxLandU1),
                    new Vector2(cx - AxV0, TowerTop), new Vector2(-108f, TowerTop));
        }

        static void AddLoop(params Vector2[] pts)
        {
            // Each stop keeps its order; a stop is moved or dropped, never reordered.
            var loop = new List<Vector3>(pts.Length);
            int nudged = 0, culled = 0;
            foreach (Vector2 raw in pts)
            {
                Vector2 pt = raw;
                // A stop on a bank, a ramp or a hard-face strip steps to the
                // nearest open ground instead of failing the whole run.
                bool open = OpenGround(pt.x, pt.y, 0.8f);
                // Tries rings of radius 1 to 6 around the stop, each with 8 candidates 45 degrees
                // apart starting at +x, and takes the first open one; a stop whose first ring is
                // open at k = 0 moves 1 unit along +x.
                for (int ring = 1; ring <= 6 && !open; ring++)
                    for (int k = 0; k < 8 && !open; k++)
                    {
                        Vector2 c = pt + new Vector2(Mathf.Cos(k * Mathf.PI * 0.25f),
                                                     Mathf.Sin(k * Mathf.PI * 0.25f)) * ring;
                        if (!OpenGround(c.x, c.y, 0.8f)) continue;
                        pt = c; open = true; nudged++;
                    }
                // After all 48 candidates fail, the stop is left out of the loop.
                if (!open) { culled++; continue; }
                loop.Add(W(pt.x, G, pt.y));
            }
            // Fewer than three stops cannot make a loop, so such a loop is silently discarded.
            if (loop.Count >= 3) PatrolLoops.Add(loop);
            // Logs only when at least one stop was moved or dropped.
            if (nudged + culled > 0) Debug.Log($"[SWING] dam · patrol loop {PatrolLoops.Count}: {nudged} stop(s) nudged clear, {culled} dropped");
        }

        static void ReefEmit(ReefPiece p, SeaMesh hard, SeaMesh soft)
        {
            // Each form passes the fields its emitter needs; any form without its own case goes to
            // ReefFringe.
            switch (p.form)
            {
                case ReefForm.Rock:
                    ReefRock(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW,
                             p.alpha, p.tall, p.crust, p.closed); break;
                case ReefForm.Table:
                    ReefTable(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW,
                              p.alpha, p.tiers, p.tall); break;
                case ReefForm.Staghorn:
                    ReefStaghorn(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW, p.alpha); break;
                case ReefForm.Brain:
                    ReefBrain(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW, p.alpha, p.tall); break;
                case ReefForm.Fan:
                    ReefFan(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW, p.alpha,
                            p.tint, p.wide, p.grow); break;
                case ReefForm.Whip:
                    ReefWhip(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW, p.alpha,
                             p.tint, p.grow); break;
                case ReefForm.Soft:
                    ReefSoft(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW, p.alpha,
                             p.tint, p.grow); break;
                case ReefForm.Barrel:
                    ReefBarrel(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW, p.alpha); break;
                case ReefForm.Tubes:
                    ReefTubes(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW, p.alpha); break;
                default:
                    ReefFringe(hard, soft, p.foot, p.size, p.yaw, p.seed, p.minW,
                               p.alpha, p.tint, p.grow); break;
            }
        }

        /// <summary>Drops everything a piece's emitter added past the given
        /// counts — the cheap way to cut a piece off at the water.</summary>
        static void ReefCut(SeaMesh m, int verts, int tris)
        {
            // verts and tris are counts taken before the emitter ran; if the lists are not longer
            // than those counts nothing is removed.
            int dv = m.v.Count - verts;
            if (dv > 0)
            {
                // All five per-vertex lists are cut at the same index so they stay equal in
                // length.
                m.v.RemoveRange(verts, dv); m.n.RemoveRange(verts, dv);
                m.colour.RemoveRange(verts, dv); m.uv.RemoveRange(verts, dv);
                m.uv2.RemoveRange(verts, dv);
            }
            // The triangle list holds indices, so cutting it back to the earlier count drops every
            // triangle added after that count was taken.
            if (m.t.Count > tris) m.t.RemoveRange(tris, m.t.Count - tris);
        }
    }
}
