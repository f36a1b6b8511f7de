/*
 * Builds a sea hall as child objects of a given root: a walkway deck running along z from 31 to
 * SHV1 at x = PierU, enclosed by a half-elliptical glass vault with steel hoops and closed at each
 * end by a concrete wall that EndWall builds. SeaHall lays the deck, kerbs, glass and frame
 * meshes, box colliders for the vault, supports and lamps. It then adds the lift door at the SHV1
 * end and a two-leaf sliding glass door near the 31 end. Along the way it writes shared state: it
 * ties a door entry to _pierLift, creates _doorGlass if it is missing, records the hall's start
 * and end points and adds a spot to _insidePosts. The glass takes its profile from SHSection,
 * while EndWall cuts its inner skin to an ellipse of half-width 3.56 and half-height 4.86 that
 * springs at kerb height.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        static void SeaHall(Transform root)
        {
            // v0 and v1 bound the hall along z; every later piece is placed relative to L
            // (centreline x), f (floor height) and these two ends.
            const float L = PierU, f = SHFloor, v0 = 31f, v1 = SHV1;
            var g = Group("Sea hall", root);
            Box(g, "Hall deck", _floor,
                new Vector3(L, f - 0.25f, (v0 + v1) * 0.5f),
                new Vector3(7.6f, 0.5f, v1 - v0));
            Deco(g, "Hall runner", _seaRunner,
                new Vector3(L - 1.1f, f, v0 + 0.5f), new Vector3(L + 1.1f, f + 0.006f, v1 - 0.5f));
            foreach (float sd in new float[] { -1f, 1f })
            {
                // For sd = -1 the kerb spans L-3.8 to L-3.5, and for sd = +1 it spans L+3.5 to
                // L+3.8. Both kerbs therefore sit just outside the ±3.5 line and rise 0.6, the
                // height at which the frame posts stop and the end-wall arc starts.
                Wall(g, "Hall kerb", _concDark,
                    new Vector3(L + sd * 3.5f - (sd > 0 ? 0 : 0.3f), f, v0),
                    new Vector3(L + sd * 3.5f + (sd > 0 ? 0.3f : 0), f + 0.6f, v1));
                Deco(g, "Hall floor light", _seaGlowBlue,
                    new Vector3(L + sd * 3.45f - 0.02f, f + 0.06f, v0 + 0.3f),
                    new Vector3(L + sd * 3.45f + 0.02f, f + 0.12f, v1 - 0.3f));
            }

            // Glass vault (mesh) in 2 m strips, with frame hoops every 4 m.
            var glassM = new MeshB(); var frameM = new MeshB();
            // Strips start and stop ShaftT short of each end. The 0.01 margin stops float error
            // from emitting a sliver strip, and se clamps the last strip so it ends exactly at v1
            // - ShaftT.
            for (float s = v0 + ShaftT; s < v1 - ShaftT - 0.01f; s += 2f)
            {
                float se = Mathf.Min(s + 2f, v1 - ShaftT);
                for (int k = 0; k < GiantSections; k++)
                {
                    float t0 = Mathf.PI * k / GiantSections;
                    float t1 = Mathf.PI * (k + 1) / GiantSections;
                    Vector3 p00 = SHSection(t0, s), p01 = SHSection(t1, s);
                    Vector3 p10 = SHSection(t0, se), p11 = SHSection(t1, se);
                    // (cos t / 3.5, sin t / 4.8) is the outward normal of an ellipse with
                    // half-width 3.5 and half-height 4.8, so shading follows that curve: at t = 0
                    // it points along +x, and at t = π/2 straight up.
                    Vector3 n0 = new Vector3(Mathf.Cos(t0) / 3.5f, Mathf.Sin(t0) / 4.8f, 0).normalized;
                    Vector3 n1 = new Vector3(Mathf.Cos(t1) / 3.5f, Mathf.Sin(t1) / 4.8f, 0).normalized;
                    // UVs use z for u and height above the floor for v, so the glass texture is
                    // laid in world units and a shorter last strip is not stretched.
                    int a = glassM.Vert(p00, n0, new Vector2(s, p00.y - f));
                    int b = glassM.Vert(p01, n1, new Vector2(s, p01.y - f));
                    int c = glassM.Vert(p11, n1, new Vector2(se, p11.y - f));
                    int d = glassM.Vert(p10, n0, new Vector2(se, p10.y - f));
                    // Each section becomes two triangles, a-b-c and a-c-d, over its four corners.
                    glassM.t.Add(a); glassM.t.Add(b); glassM.t.Add(c);
                    glassM.t.Add(a); glassM.t.Add(c); glassM.t.Add(d);
                }
            }
            // Hoops stand at v0+2, v0+6, … up to v1-1. Each hoop has one prism per vault section
            // plus two 0.12 posts at x = L±3.38, which fill the 0.6 from the floor up to the kerb
            // top.
            for (float s = v0 + 2f; s < v1 - 1f; s += 4f)
            {
                for (int k = 0; k < GiantSections; k++)
                {
                    Prism(frameM, SHSection(Mathf.PI * k / GiantSections, s, 0.14f),
                        SHSection(Mathf.PI * (k + 1) / GiantSections, s, 0.14f), SchAnthiasLen);
                }
                foreach (float sd in new float[] { -1f, 1f })
                {
                    Prism(frameM, new Vector3(L + sd * 3.38f, f + 0.6f, s),
                        new Vector3(L + sd * 3.38f, f, s), 0.12f);
                }
            }
            // Three longitudinal members run the glazed length: a 0.09 one at the crown (t = π/2)
            // and 0.06 ones at 0.18π and 0.82π, mirror positions either side of it.
            Prism(frameM, SHSection(Mathf.PI / 2, v0 + ShaftT, 0.16f),
                SHSection(Mathf.PI / 2, v1 - ShaftT, 0.16f), 0.09f);
            foreach (float sg in new float[] { 0.18f, 0.82f })
            {
                Prism(frameM, SHSection(Mathf.PI * sg, v0 + ShaftT, 0.16f),
                    SHSection(Mathf.PI * sg, v1 - ShaftT, 0.16f), 0.06f);
            }
            // Neither mesh gets a collider; the boxes built below supply collision for the vault.
            MeshPiece(g, "Hall glass~nomerge", _seaGlass, glassM.Build("DamSeaHallGlass"), collider: false);
            MeshPiece(g, "Hall frame", _seaFrame, frameM.Build("DamSeaHallFrame"), collider: false);
            // Six box colliders approximate the vault.
            var cols = Group("Hall glass colliders", g);
            // Six chords are used whatever GiantSections is, sampled at z = 0 with only x and y
            // kept. nr = (e.y, -e.x) is perpendicular to each chord and points away from the hall
            // as the angle rises, so each box is pushed 0.16 outward. Each box is also turned
            // about z to the chord's angle, made 0.12 longer than the chord so neighbours overlap
            // at joints, and stretched over the full hall length.
            for (int k = 0; k < 6; k++)
            {
                Vector3 a = SHSection(Mathf.PI * k / 6f, 0, 0), bE = SHSection(Mathf.PI * (k + 1) / 6f, 0, 0);
                Vector3 e = bE - a, nr = new Vector3(e.y, -e.x, 0).normalized;
                var o = new GameObject("Hall glass").transform;
                o.SetParent(cols, false);
                o.localPosition = new Vector3((a.x + bE.x) * 0.5f, (a.y + bE.y) * 0.5f, (v0 + v1) * 0.5f) + nr * 0.16f;
                o.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(e.y, e.x) * Mathf.Rad2Deg);
                o.gameObject.AddComponent<BoxCollider>().size = new Vector3(e.magnitude + 0.12f, 0.3f, v1 - v0);
            }
            // The v1 end gets the 3.2 × 3.1 lift opening with its wall beyond v1. The v0 end gets
            // a 2.6 × 2.9 opening with its wall before v0, matching the archway placed there
            // below.
            EndWall(g, v1, 1, true);
            EndWall(g, v0, -1, false);
            // Centred 0.45 past v1 and 0.92 deep, the threshold covers the wall slab from v1 to
            // v1+0.9 and fills f-0.5 to f under the opening, where EndWall leaves no concrete.
            Box(g, "Hall door threshold", _concDark, new Vector3(L, f - 0.25f, v1 + 0.45f),
                new Vector3(3.3f, 0.5f, 0.92f));
            Door(g, PaneCracksMost, "Sea hall door",
                new Vector3(L, f + AxPadR, v1 + 0.45f), new Vector3(3.2f, 3.1f, 0.3f),
                new Vector3(0, 3.25f, 0), _doorDark, true, true,
                false, new Vector3(L, f, v1 + 0.45f), 0.9f, 0f,
                "SEA HALL", "PIER LIFT", true, true);
            // Ties the door keyed PaneCracksMost to _pierLift at stop 0.
            _doors[PaneCracksMost].lift = _pierLift; _doors[PaneCracksMost].liftStop = 0;
            Reader(g, PaneCracksMost, new Vector3(L + 2.1f, f + 1.2f, v1 - 0.02f), Vector3.back);
            // A second reader for the same door sits at z 74.564, facing forward, opposite the
            // hall-side reader that faces back into the hall.
            Reader(g, PaneCracksMost, new Vector3(L - 1.71f, f + 1.2f, 74.564f), Vector3.forward);
            Sign(g, new Vector3(L, f + 3.6f, v1 - PitHeight), Vector3.back, 0.2f,
                Look.Dark, "PIER LIFT");
            Sign(g, new Vector3(L, f + 3.6f, 74.57f), Vector3.forward, 0.2f,
                Look.Dark, "SEA HALL");
            HazardFrame(g, L - 1.6f, L + 1.6f, 3.1f, v1 + 0.45f, 0.9f, true, f);
            // The girder spans f-1.3 to f-0.5 under the deck (centre f-0.9, height 0.8).
            Box(g, "Hall girder", _seaSteel, new Vector3(L, f - 0.9f, (v0 + v1) * 0.5f),
                new Vector3(4.4f, 0.8f, v1 - v0), default, false);
            // Pylons are paired at x = L±1.8, inside the girder's 4.4 width, and repeat every 7
            // from v0+3. Each starts at y = -27.881657, and its length f - 1.3 + 27.881657 is the
            // distance from there up to f-1.3, the girder's underside.
            for (float sp = v0 + 3f; sp < v1 - 1f; sp += 7f)
            {
                foreach (float sd in new float[] { -1, 1 })
                {
                    Cyl(g, "Hall pylon", _seaConcrete,
                        new Vector3(L + sd * 1.8f, -27.881657f, sp), 0.9f, f - 1.3f + 27.881657f, default, false);
                }
            }
            // idx counts lamps as a float. With lamps every 8 from v0+4, only the even ones (v0+4,
            // v0+20, …) also get a Fitting, which gives one every 16.
            for (float s = v0 + 4f, idx = 0; s < v1 - 2f; s += 8f, idx++)
            {
                Box(g, "Hall lamp", _seaGlowWhite, new Vector3(L, f + SHCrown - 0.3f, s),
                    new Vector3(0.5f, 0.06f, 1.4f), default, false);
                if (idx % 2 == 0)
                    Fitting("seahall", new Vector3(L, f + SHCrown - 0.7f, s), 9f, 0.5f,
                        new Color(0.62f, 0.82f, 1f));
            }
            // Two benches stand on opposite sides of the walkway, each with legs 1.1 either side
            // of its centre along z.
            foreach ((float x, float z) bn in new[] { (L - 2.45f, PierU), (L + 2.45f, 59f) })
            {
                var (x, z) = bn;
                Box(g, "Bench", _steelDark, new Vector3(x, f + 0.42f, z), new Vector3(0.6f, 0.06f, 2.6f));
                foreach (float lz in new float[] { -1.1f, 1.1f })
                {
                    Box(g, "Bench leg", _steelDark, new Vector3(x, f + 0.2f, z + lz), new Vector3(0.5f, ShaftT, 0.08f), default, false);
                }
            }
            Archway(g, new Vector3(L, f, v0 + 0.02f), Vector3.right, 2.6f, 2.9f, "SEA TUBE", false);

            // Two-leaf sliding glass door at the sea tube mouth.
            float mouthZ = v0 + SearchLampR;
            float leafW = 1.3f;
            float leafH = 2.7f;
            // The glass material is created on first use and reused on later calls.
            if (_doorGlass == null)
                _doorGlass = Fade("DamDoorGlass", new Color(0.62f, 0.8f, 0.86f, 0.16f), 0.92f, null);
            // Door builds leaf A, centred half a leaf left of L, with an open offset of leafW+0.02
            // to the left. Leaf B below mirrors it to the right, so the two leaves close the 2.6
            // opening and each slides 1.32 clear of it.
            var mouth = Door(g, GiantGV, "Sea tube mouth door",
                new Vector3(L - leafW * 0.5f, f + leafH * 0.5f, mouthZ), new Vector3(leafW, leafH, 0.04f),
                new Vector3(-leafW - 0.02f, 0, 0), _doorGlass, false, false,
                false, new Vector3(L, f, mouthZ), 0.1f, 2.6f,
                null, null, true, false);
            // Leaf B is built by hand and carries the same ~nomerge suffix as the hall glass. It
            // gets its own BoxCollider and a kinematic, gravity-free Rigidbody, so it can be moved
            // by setting its position without physics acting on it.
            var leafB = new GameObject("Sea tube mouth door leaf B~nomerge").transform;
            leafB.SetParent(g, false);
            leafB.localPosition = new Vector3(L + leafW * 0.5f, f + leafH * 0.5f, mouthZ);
            Box(leafB, "Door slab", _doorGlass, Vector3.zero, new Vector3(leafW, leafH, 0.04f), default, false, false);
            leafB.gameObject.AddComponent<BoxCollider>().size = new Vector3(leafW, leafH, 0.04f);
            var rb = leafB.gameObject.AddComponent<Rigidbody>();
            rb.isKinematic = true; rb.useGravity = false;
            // The entry's second-leaf fields get leaf B, shut at L+0.65 and open at L+1.97,
            // mirroring leaf A.
            mouth.leaf2 = leafB;
            mouth.shut2 = leafB.localPosition;
            mouth.open2 = leafB.localPosition + new Vector3(leafW + 0.02f, 0, 0);
            // side is -1 for leaf A and +1 for leaf B. The pull sits at -side × (0.65 - 0.12) =
            // ±0.53, which places it on each leaf's meeting edge, and the band is 1.05 above the
            // floor. Housings centred at L ± 2.1 and 1.4 wide cover 1.4 to 2.8 from L on each
            // side, which holds most of an open leaf (1.32 to 2.62).
            foreach (var (leaf, side) in new[] { (mouth.leaf, -1f), (leafB, 1f) })
            {
                foreach (float sx in new float[] { -leafW * 0.5f + 0.03f, leafW * 0.5f - 0.03f })
                {
                    Box(leaf, "Door stile", _steel, new Vector3(sx, 0, 0), new Vector3(0.06f, leafH, 0.055f), default, false);
                }
                foreach (float ry in new float[] { -leafH * 0.5f + 0.04f, leafH * 0.5f - 0.04f })
                {
                    Box(leaf, "Door rail", _steel, new Vector3(0, ry, 0), new Vector3(leafW, 0.08f, 0.055f), default, false);
                }
                Box(leaf, "Door band", _signWhite, new Vector3(0, 1.05f - leafH * 0.5f, 0),
                    new Vector3(leafW - 0.12f, 0.1f, 0.046f), default, false);
                Box(leaf, "Door pull", _steelDark, new Vector3(-side * (leafW * 0.5f - 0.12f), 1.1f - leafH * 0.5f, 0),
                    new Vector3(0.04f, 0.5f, 0.1f), default, false);
                Box(g, "Door frame housing", _steelDark,
                    new Vector3(L + side * (1.41f + leafW * 0.5f + 0.04f), f + (leafH + 0.1f) * 0.5f, mouthZ),
                    new Vector3(leafW + 0.1f, leafH + 0.1f, 0.14f), default, false);
            }
            // At 4 × 1.3 + 0.5 = 5.7 long, spanning L ± 2.85, the track runs over both housings at
            // the top of the leaves.
            Box(g, "Door frame track", _steelDark, new Vector3(L, f + leafH + 0.1f, mouthZ),
                new Vector3(4f * leafW + 0.5f, 0.2f, 0.16f), default, false);
            // Snap is called only after leaf B and its shut and open positions are set on the
            // entry.
            mouth.Snap(false);
            // The two lights sit 0.082 either side of mouthZ, just outside the 0.16-deep track,
            // one facing each way.
            DoorLight(g, GiantGV, new Vector3(L, f + leafH + 0.1f, mouthZ + 0.082f), Vector3.forward, FinSink);
            DoorLight(g, GiantGV, new Vector3(L, f + leafH + 0.1f, mouthZ - 0.082f), Vector3.back, FinSink);

            Sign(g, new Vector3(L, f + 3.95f, v0 + 0.04f), Vector3.forward, 0.14f,
                Look.Dark, "MARINE HOLDING · SECTOR 4-B", "LEVEL B6 · 14 M BELOW SEA LEVEL");
            Sign(g, new Vector3(L + 2.12f, f + 2f, v0 + 0.395f), Vector3.forward, 0.085f,
                Look.Warning, "SPECIMEN BEHAVIOUR", "TRIALS IN PROGRESS");
            Sign(g, new Vector3(L - 2.45f, f + 2f, v1 - 0.02f), Vector3.back, 0.12f,
                Look.Notice, "DO NOT TAP", "THE GLASS");
            Sign(g, new Vector3(L + 2.6f, f + 3.6f, v1 - 0.02f), Vector3.back, SchAnthiasLen,
                Look.Restricted, "AREA 7", "AUTHORIZED PERSONNEL ONLY");
            Cctv(g, new Vector3(L + 2.6f, f + 4.6f, v1 - ShaftT), new Vector3(-0.2f, -0.35f, -1));
            AlarmBeacon(g, "seahall", new Vector3(L - 2.9f, f + RecvIn, v1 - 0.12f), Vector3.back, true);
            AlarmBeacon(g, "seahall", new Vector3(L + 2.9f, f + RecvIn, v0 + 0.12f), Vector3.forward, true);
            // The zone spans the walkway between the ±3.5 lines, from ShaftT below the floor up to
            // crown height, along the full hall.
            AddZone("seahall", new Vector3(L - 3.5f, f - ShaftT, v0), new Vector3(L + 3.5f, f + SHCrown, v1));
            // SeaHallStart is 1.2 inside the lift end, and SeaHallEnd is 1.6 inside the tube end.
            SeaHallStart = W(L, f, v1 - 1.2f);
            SeaHallEnd = W(L, f, v0 + 1.6f);
            _insidePosts.Add(new Spot(W(L + 1.6f, f, v1 - 2.4f), YawL(0, -1),
                "sea hall, north door"));
        }

        // Hall end wall around the door opening (at the lift end also around
        // the lift gap), plus a skin mesh on its outer and inner faces.
        static void EndWall(Transform g, float v, float outward, bool liftDoor)
        {
            const float L = PierU, f = SHFloor, w = 0.9f;
            // s0..s1 is the 0.9 slab. With v = v1 and outward = +1 it spans v1 to v1+0.9; with v =
            // v0 and outward = -1 it spans v0-0.9 to v0, so in both calls the wall lies outside
            // the hall's z range.
            float s0 = outward > 0 ? v : v - w, s1 = s0 + w;
            float yt = f + SHCrown + FinSink;
            float x0 = liftDoor ? L - 1.6f : L - 1.3f, x1 = liftDoor ? L + 1.6f : L + 1.3f;
            float yh = liftDoor ? 3.1f : 2.9f;
            // Pieces run from L-4.7 to L+4.7 and from f-0.5 to yt, leaving the door opening
            // (x0..x1, f to f+yh) empty. At the lift end they also leave open the gap
            // AxDoorU0..AxDoorU1 from f to f+AxDoorH, with solid pieces above and below it.
            Wall(g, "Hall end", _concWall, new Vector3(L - 3.5f - 1.2f, f - 0.5f, s0), new Vector3(x0, yt, s1));
            if (liftDoor)
            {
                Wall(g, "Hall end", _concWall, new Vector3(x1, f - 0.5f, s0), new Vector3(AxDoorU0, yt, s1));
                Wall(g, "Hall end", _concWall, new Vector3(AxDoorU1, f - 0.5f, s0), new Vector3(L + 3.5f + 1.2f, yt, s1));
                Wall(g, "Hall end", _concWall, new Vector3(AxDoorU0, f + AxDoorH, s0), new Vector3(AxDoorU1, yt, s1));
                Wall(g, "Hall end", _concWall, new Vector3(AxDoorU0, f - 0.5f, s0), new Vector3(AxDoorU1, f, s1));
            }
            else
            {
                Wall(g, "Hall end", _concWall, new Vector3(x1, f - 0.5f, s0), new Vector3(L + 3.5f + 1.2f, yt, s1));
            }
            Wall(g, "Hall end", _concWall, new Vector3(x0, f + yh, s0), new Vector3(x1, yt, s1));

            var m = new MeshB();
            // Each skin layer sits 0.03 off its concrete face, and on points away from the hall.
            float so = outward > 0 ? s1 + 0.03f : s0 - 0.03f;
            var on = new Vector3(0, 0, outward);
            // Outer face
            float xa = L - 3.5f - 1.25f, xb = L + 3.5f + 1.25f, yl = f - 0.5f, yt2 = yt + 0.05f;
            float yhDoor = f + yh + 0.02f, yhLift = f + AxDoorH + 0.02f, yslab = f - 0.46f;
            m.Quad(new Vector3(xa, yl, so), new Vector3(x0 - 0.02f, yl, so),
                new Vector3(x0 - 0.02f, yt2, so), new Vector3(xa, yt2, so), on);
            if (liftDoor)
            {
                const float gp0 = AxDoorU0 - 0.02f, gp1 = AxDoorU1 + 0.02f;
                m.Quad(new Vector3(x1 + 0.02f, yl, so), new Vector3(gp0, yl, so),
                    new Vector3(gp0, yt2, so), new Vector3(x1 + 0.02f, yt2, so), on);
                m.Quad(new Vector3(gp1, yl, so), new Vector3(xb, yl, so),
                    new Vector3(xb, yt2, so), new Vector3(gp1, yt2, so), on);
                m.Quad(new Vector3(gp0, yhLift, so), new Vector3(gp1, yhLift, so),
                    new Vector3(gp1, yt2, so), new Vector3(gp0, yt2, so), on);
                // Strip below the lift gap.
                m.Quad(new Vector3(gp0, yl, so), new Vector3(gp1, yl, so),
                    new Vector3(gp1, yslab, so), new Vector3(gp0, yslab, so), on);
            }
            else
            {
                m.Quad(new Vector3(x1 + 0.02f, yl, so), new Vector3(xb, yl, so),
                    new Vector3(xb, yt2, so), new Vector3(x1 + 0.02f, yt2, so), on);
            }
            m.Quad(new Vector3(x0 - 0.02f, yhDoor, so), new Vector3(x1 + 0.02f, yhDoor, so),
                new Vector3(x1 + 0.02f, yt2, so), new Vector3(x0 - 0.02f, yt2, so), on);
            m.Quad(new Vector3(x0 - 0.02f, yl, so), new Vector3(x1 + 0.02f, yl, so),
                new Vector3(x1 + 0.02f, yslab, so), new Vector3(x0 - 0.02f, yslab, so), on);
            // Top and side faces
            m.Quad(new Vector3(L - 3.5f - 1.25f, yt + 0.05f, s0),
                new Vector3(L + 3.5f + 1.25f, yt + 0.05f, s0),
                new Vector3(L + 3.5f + 1.25f, yt + 0.05f, s1),
                new Vector3(L - 3.5f - 1.25f, yt + 0.05f, s1), Vector3.up);
            // These quads close the slab's top at yt+0.05 and its two ends at L±4.75, with normals
            // up and ±x.
            foreach (float inx in new float[] { -1, 1 })
            {
                m.Quad(new Vector3(L + inx * 4.75f, f - 0.5f, s0), new Vector3(L + inx * 4.75f, f - 0.5f, s1),
                    new Vector3(L + inx * 4.75f, yt + 0.05f, s1), new Vector3(L + inx * 4.75f, yt + 0.05f, s0),
                    new Vector3(inx, 0, 0));
            }
            // Inner face, cut to the vault profile
            float si = outward > 0 ? s0 - 0.03f : s1 + 0.03f;
            // The inner face has side pieces beyond L±3.56, a strip up to f-0.02, and per-section
            // strips from the arc (half-width 3.56, half-height 4.86, springing at f+0.6) up to
            // the top. Together they leave a vault-shaped hole. At x = ±1.6 the arc is about 0.6 +
            // 4.86 × 0.89 ≈ 4.94 above the floor, so the 3.1-high lift door opening falls inside
            // the hole.
            const float ftx = 3.56f, fty = 4.86f, fb = f - 0.02f;
            var rin = -on;
            m.Quad(new Vector3(xa, yl, si), new Vector3(L - ftx, yl, si),
                new Vector3(L - ftx, yt + 0.05f, si), new Vector3(xa, yt + 0.05f, si), rin);
            m.Quad(new Vector3(L + ftx, yl, si), new Vector3(xb, yl, si),
                new Vector3(xb, yt + 0.05f, si), new Vector3(L + ftx, yt + 0.05f, si), rin);
            m.Quad(new Vector3(L - ftx, yl, si), new Vector3(L + ftx, yl, si),
                new Vector3(L + ftx, fb, si), new Vector3(L - ftx, fb, si), rin);
            for (int k = 0; k < GiantSections; k++)
            {
                float t0 = Mathf.PI * k / GiantSections;
                float t1 = Mathf.PI * (k + 1) / GiantSections;
                Vector3 p0 = new Vector3(L + ftx * Mathf.Cos(t0), f + 0.6f + fty * Mathf.Sin(t0), si);
                Vector3 p1 = new Vector3(L + ftx * Mathf.Cos(t1), f + 0.6f + fty * Mathf.Sin(t1), si);
                m.Quad(p0, p1, new Vector3(p1.x, yt2, si), new Vector3(p0.x, yt2, si), rin);
            }
            // Unlike the glass and frame, the skin is built without collider: false.
            MeshPiece(g, "Hall end skin", _seaConcrete, m.Build("DamSeaHallEndSkin"));
        }
    }
}
