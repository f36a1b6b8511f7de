/*
 * Builds the west headland's scenery as static builder methods on the partial SwingRock class.
 * Mess lays out the dining hall and its passage, Yard the walled yard, Lighthouse the tower, rotor
 * pivot and keeper's hut, and Nets the two water nets. SurfLine walks the outline and calls
 * SurfRock for each surf entry it keeps. Every method writes into shared static state, such as
 * _root, _dress, _moving, the batches from Batch, _rotor and _surf, and registers zones, lights
 * and leaves through AddZone, AddLight and AddLeaf. SurfLine reads _outline and InwardAt, so it
 * places nothing while _outline is empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // ------------------------------------------------------------------ //
    // The west headland:
    //   Mess hall   dining hall with six lunch tables, a serving counter,
    //               a door and a passage out east.
    //   Yard        walled yard with painted court lines, two hoops,
    //               tables, benches, a weights bench, gate fences, the
    //               yellow line and two flood masts.
    //   Lighthouse  plinth, tower, red band, railed gallery at y=33,
    //               lantern with a rotor, lightning rod, and the keeper's
    //               hut with a pitched roof and chimney.
    //   Nets        two float-lined nets across the water with buoys.
    //   Surf        surf rocks along the outline.
    // ------------------------------------------------------------------ //
    public sealed partial class SwingRock : MonoBehaviour
    {
        // ----------------------------------------------------------------- //
        // Mess hall: walls, roof, a passage east, tables, a serving counter
        // and two ceiling lamps.
        // ----------------------------------------------------------------- //

        static void Mess()
        {
            // rt is the hall's roof height. Walls run from floor level 12 up to it, the roof deck
            // sits on it, and mt and the ceiling tubes derive from it, so changing rt moves them
            // all together.
            float rt = 18f;
            WallRun("Mess, north", _conc, true, -60f, MU1, 29.7f, 30f, 0f + 12f, 0f + rt, new Vector3[0]);
            // The south run carries one opening entry spanning u -43..-41, which is the span the
            // door leaf, surround and name board below are placed on.
            WallRun("Mess, south", _conc, true, -60f, MU1, MV0, 10.3f, 0f + 12f, 0f + rt, new[] { V(-43f, -41f, WT) });
            WallRun("Mess, west", _conc, false, 10.3f, 29.7f, -60f, -59.7f, 0f + 12f, 0f + rt, new Vector3[0]);
            // The east run's single opening entry gives its height as 24.8 - 22, that is 2.8.
            WallRun("Mess, east", _conc, false, 8.4f, 29.7f, -24.4f, MU1, 0f + 12f, 0f + rt, new[] { V(18f, 20f, 24.8f - 22f) });
            Mass("Light well wall", _conc, V(-24.4f, 12f, 8f), V(BU0, 17f, 8.4f));
            Deck("Mess roof", _roofGravel, V(-60f, 0f + rt, 10f), V(MU1, 0f + rt + 0.25f, 30f), true);
            // The floor is a 0.02 slab inset 0.3 from the outer wall faces on the west, north and
            // south.
            B(_root, "Mess floor", _floor, V(-59.7f, 12f, 10.3f), V(-24.4f, 12f + 0.02f, 29.7f), true);

            // The two passage side walls stand at v 16.8..17 and LHTop..LHTop+0.2, 3.2 high. The
            // roof deck at 15.2..15.4 spans between them.
            WallRun("Passage", _conc, true, MU1, BU0, 16.8f, 17f, 12f, 15.2f, new Vector3[0]);
            WallRun("Passage", _conc, true, MU1, BU0, LHTop, LHTop + 0.2f, 12f, 15.2f, new Vector3[0]);
            Deck("Passage roof", _roofGravel, V(-24.4f, 15.2f, 16.8f), V(BU0, 15.4f, LHTop + 0.2f), true);
            B(_root, "Passage floor", _floor, V(-24.4f, 12f, 16.8f + 0.2f), V(BU0 + 0.4f, 12f + 0.02f, LHTop), true);
            // The zone starts 0.5 below the floor and stops at the passage roof underside.
            AddZone("passage", V(-24.4f, 11.5f, 17f), V(BU0 + 0.4f, 15.2f, LHTop));

            var passage = NewSkin("passage", _wallIn, 4f, 4f);
            // The fourth Clad argument is a facing sign: -1 for the lower-v face and +1 for the
            // higher-v face. The mess cladding below follows the same rule, and the Windows and
            // Weather calls do too.
            Clad(passage, true, MU1, BU0, 16.8f, -1f, 12f, 15.4f, MU1, 12f, new Vector3[0]);
            Clad(passage, true, MU1, BU0, LHTop + 0.2f, 1f, 12f, 15.4f, MU1, 12f, new Vector3[0]);
            var messSkin = NewSkin("mess hall", _messSkin, 4f, 6f);
            // mt = rt + 0.25 carries the cladding up to the top of the roof deck, which spans
            // rt..rt+0.25.
            float mt = rt + 0.25f;
            // cladU is the u origin handed to the north and south Clad and Windows calls. cladU +
            // 24 = -35 also places the middle drainpipe.
            float cladU = -59f;
            Clad(messSkin, true, -60f, MU1, 30f, 1f, 12f, mt, cladU, 12f, new Vector3[0]);
            Clad(messSkin, true, -60f, MU1, MV0, -1f, 12f, mt, cladU, 12f, new[] { V(-43f, -41f, WT) });
            Clad(messSkin, false, MV0, 30f, -60f, -1f, 12f, mt, MV0, 12f, new Vector3[0]);
            // The east face is clad in two pieces, 21.2..30 and 8.4..16.8, which leaves v
            // 16.8..21.2 unclad where the passage meets the hall.
            Clad(messSkin, false, 21.2f, 30f, MU1, 1f, 12f, mt, MV0, 12f, new Vector3[0]);
            Clad(messSkin, false, 8.4f, 16.8f, MU1, 1f, 12f, mt, MV0, 12f, new Vector3[0]);
            // The trailing integers 31, 32 and 33 here, and 34, 35 and 36 in the Weather calls,
            // are different for each face.
            Windows(true, -60f, MU1, 30f, 1f, cladU, 4f, 12f, 6f, 1, 0.275f, 0.725f, 0.12f + 0.48f, 0.4f + 0.467f, DeckY, 31, 1f, 0f);
            Windows(true, -60f, MU1, MV0, -1f, cladU, 4f, 12f, 6f, 1, 0.275f, 0.725f, 0.12f + 0.48f, 0.4f + 0.467f, DeckY, 32, 1f, 0f);
            Windows(false, MV0, 30f, -60f, -1f, MV0, 4f, 12f, 6f, 1, 0.275f, 0.725f, 0.12f + 0.48f, 0.4f + 0.467f, DeckY, 33, 1f, 0f);
            Weather(true, -60f, MU1, 30f, 1f, 12f, mt, 0.7f, true, 34, Vector3.zero, new[] { 15.2f });
            // The south face's extra vector spans u -43.4..-40.6, the door opening widened by 0.4
            // on each side.
            Weather(true, -60f, MU1, MV0, -1f, 12f, mt, 0.7f, true, 35, V(-43.4f, -40.6f, 14.9f), new[] { 15.2f });
            Weather(false, MV0, 30f, -60f, -1f, 12f, mt, 0.7f, true, 36, Vector3.zero, new[] { 15.2f });
            // The pipes sit at u -59.5, -35 and -24.5. None of these falls inside the -44..-40
            // door band, so each one also gets a south pipe. The test only matters if a value is
            // moved into that band.
            foreach (float v in new float[] { -59.5f, cladU + 24f, -24.5f })
            {
                Drainpipe(true, v, 30f, 1f, 12f, mt);
                if (v < -44f || v > -40f)
                {
                    Drainpipe(true, v, MV0, -1f, 12f, mt);
                }
            }
            Surround(true, -43f, -41f, MV0, -1f, 12f, WT, false);
            NameBoard(_root, V(-42f, 15f, MV0), Vector3.back, 3.6f, 0.46f, "MESS HALL", DeckY, null, 0f, new Color(0.1f, 0.11f, 0.12f), false);
            // The lamps are placed 2.1 either side of the door centre at u -42, 3.05 above the
            // floor.
            foreach (float x in new float[] { -44.1f, -39.9f })
            {
                WallLamp(true, x, MV0, -1f, 12f + 3.05f);
            }
            // i runs -57, -53, …, -29, giving eight 1.8-wide panels on each long inner face. They
            // sit at 10.32 and 29.66, just inside the wall faces at 10.3 and 29.7.
            for (float i = -60f + 3f; i < -26f; i += 4f)
            {
                foreach (float v in new float[] { 10.32f, 29.66f })
                {
                    Dress(_sky, V(i - 0.9f, 15.6f, v), V(i + 0.9f, 17.2f, v + 0.02f));
                }
            }
            // --- door leaf, 1.2 m/s ---------------------------------------
            var mdr = Group("Mess door~nomerge", _moving);
            // The group origin is the hinge. The leaf box spans local x 0..1.94, so it fills u
            // -42.97..-41.03 inside the -43..-41 opening.
            mdr.localPosition = V(-42.97f, 12f, 10.15f);
            B(mdr, "Mess door leaf", _green, V(0f, 0.02f, -0.04f), V(1.94f, 2.36f, 0.04f), true, true);
            // Both positions are the same, so the leaf never slides. It only turns from identity
            // to 95° about the vertical axis through the hinge.
            AddLeaf("mess", mdr, mdr.localPosition, mdr.localPosition, Quaternion.identity, Quaternion.Euler(0f, 95f, 0f), 1.2f, "door");
            // --- six lunch tables with benches ----------------------------
            foreach (float x in new float[] { -51f + 0f, -35f + 0f })
            {
                foreach (float v in new float[] { 12f + 2.5f, 12f + 8f, 12f + 13.5f })
                {
                    B(_dress, "Mess table", _steel, V(x - 3.2f, 12.72f, v - 0.45f), V(x + 3.2f, 12.77f, v + 0.45f), false);
                    // k takes x-2.6, x and x+2.6, giving three legs. The bound x+2.7 keeps the
                    // last leg even when float steps round slightly above x+2.6.
                    for (float k = x - 2.6f; k <= x + 2.7f; k += 2.6f)
                    {
                        Dress(_steelDark, V(k - 0.06f, 12f, v - 0.06f), V(k + 0.06f, 12.72f, v + 0.06f));
                    }
                    // Each table gets one bench 0.3 wide on each side, set 0.3 clear of the table
                    // top.
                    Dress(_steel, V(x - 3.2f, 12.42f, v - 1.1f), V(x + 3.2f, 12.47f, v - 0.75f));
                    Dress(_steel, V(x - 3.2f, 12.42f, v + 0.75f), V(x + 3.2f, 12.47f, v + 1.1f));
                    // The collider covers only the table top footprint, from floor to table
                    // height. The benches get no collider.
                    Collider(V(x - 3.2f, 12f, v - 0.45f), V(x + 3.2f, 12.77f, v + 0.45f));
                }
            }
            // The counter runs along the west wall from v 13 to 27 and is 1 high. A dark strip is
            // dressed on the wall above it.
            B(_dress, "Serving counter", _steel, V(-59.7f, 12f, 13f), V(-58.7f, 12f + 1f, 27f), true);
            Dress(_steelDark, V(-59.69f, 13.4f, 13f), V(-59.6f, 14.6f, 27f));
            foreach (float x in new float[] { -51f + 0f, -35f + 0f })
            {
                // One tube per row hangs just below the roof at rt-0.14..rt-0.06, above the middle
                // table at v 20. Its point light sits 5 above the floor.
                Dress(_tube, V(x - 2f, rt - 0.14f, 20f - 0.1f), V(x + 2f, rt - 0.06f, 20f + 0.1f));
                AddLight("mess", SwingLairKit.Point(_dress, V(x, 12f + 5f, 20f), new Color(1f, 0.88f, 0.7f), 1.3f, 14f, "Mess"), V(-42f, 12f, 20f), 45f, false);
            }
            // The zone spans the interior from 0.5 below the floor up to rt.
            AddZone("mess", V(-59.7f, 11.5f, 10.3f), V(-24.4f, rt, 29.7f));
        }

        static void Yard()
        {
            // ---- yard walls ------------------------------------------- //
            WallRun("Yard wall", _conc, true, PU1 + 0f, 40f + 31.6f, 12f, 12.4f, 12f, 12f + 5f, new Vector3[0]);
            WallRun("Yard wall", _conc, true, -40f - 31.6f, -60f, MV0, MV0 + 0.4f, 12f, 12f + 5f, new Vector3[0]);

            var yardSkin = NewSkin("yard walls", _wallIn, 4f, 4f);
            // Each tuple pairs a wall run with its Weather start value j0. The front face gets j0
            // and the back face at v + BT gets j0 + 1, giving 81/82 and 83/84.
            foreach (var (x0, x1, v, j0) in new[] { (PU1, 40f + 31.6f, 12f, 81), (-40f - 31.6f, -60f, MV0, 83) })
            {
                Clad(yardSkin, true, x0, x1, v, -1f, 12f, 12f + 5f, x0, 12f, new Vector3[0]);
                Clad(yardSkin, true, x0, x1, v + BT, 1f, 12f, 12f + 5f, x0, 12f, new Vector3[0]);
                Weather(true, x0, x1, v, -1f, 12f, 12f + 5f, 0.5f, true, j0, Vector3.zero, new float[0]);
                Weather(true, x0, x1, v + BT, 1f, 12f, 12f + 5f, 0.5f, false, j0 + 1, Vector3.zero, new float[0]);
                // fence along the wall top
                Fence(V(x0 - 0f, 12f + 5f, v + 0.2f), V(x1 + 0f, 12f + 5f, v + 0.2f), 1.2f);
            }
            // ---- yard cement: painted lines --------------------------- //
            float PY2 = PY + 0.008f, PSIGN = PY + 0.012f;
            void Line(float u0, float v0, float u1, float v1)   // painted court line
            {
                // Min/max sorting lets endpoints come in either order. The strip is widened 0.05
                // on every side, making a 0.1-wide line.
                Trim(_paint, V(Mathf.Min(u0, u1) - 0.05f, PY, Mathf.Min(v0, v1) - 0.05f), V(Mathf.Max(u0, u1) + 0.05f, PSIGN, Mathf.Max(v0, v1) + 0.05f));
            }
            void Yellow(float u0, float v0, float u1, float v1)
            {
                // Same as Line, but 0.08 on each side gives a 0.16-wide strip, and it rises 0.002
                // higher so it draws over crossing white lines.
                Trim(_yellow, V(Mathf.Min(u0, u1) - 0.08f, PY, Mathf.Min(v0, v1) - 0.08f), V(Mathf.Max(u0, u1) + 0.08f, PSIGN + 0.002f, Mathf.Max(v0, v1) + 0.08f));
            }
            // The court is centred at u -30, v -45 and measures 28 by 15.
            float cx = -30f, cv = -68f + 23f, hw = 14f, hd = 7.5f;   // court square and the centre circle
            Line(cx - hw, cv - hd, cx + hw, cv - hd);
            Line(cx - hw, cv + hd, cx + hw, cv + hd);
            Line(cx - hw, cv - hd, cx - hw, cv + hd);
            Line(cx + hw, cv - hd, cx + hw, cv + hd);
            Line(cx, cv - hd, cx, cv + hd);                 // centre line
            var ring = Batch(_trim, _paint);
            // Twenty steps of π/10 close the full circle of radius 1.8 around the court centre.
            for (int k = 0; k < 20; k++)
            {
                float ang = k * Mathf.PI / 10f, ang1 = (k + 1) * Mathf.PI / 10f;
                Strut(ring, V(cx + Mathf.Cos(ang) * 1.8f, PY2, cv + Mathf.Sin(ang) * 1.8f), V(cx + Mathf.Cos(ang1) * 1.8f, PY2, cv + Mathf.Sin(ang1) * 1.8f), 0.1f);
            }
            // ---- basketball hoops ------------------------------------- //
            foreach (float s in new float[] { -1f, 1f })
            {
                // hu = -30 ± 12.8. The backboard sits 0.55 and the rim centre 0.84 toward the
                // court centre. For s = -1: post at -42.8, board at -42.25, rim at -41.96.
                float hu = cx + s * (hw - 1.2f);
                B(_root, "Hoop post", _steelDark, V(hu - 0.1f, 0f + PY, cv - 0.1f), V(hu + 0.1f, 12.9f, cv + 0.1f), true, true);
                Trim(_green, V(hu - 0.14f, 9.7f, cv - 0.14f), V(hu + 0.14f, 0f + SF, cv + 0.14f));
                Trim(_steelDark, V(Mathf.Min(hu, hu - s * 0.55f), 12.7f, cv - 0.05f), V(Mathf.Max(hu, hu - s * 0.55f), 12.8f, cv + 0.05f));
                Trim(_cream, V(hu - s * 0.55f - 0.04f, 12.3f, cv - 0.9f), V(hu - s * 0.55f + 0.04f, 13.4f, cv + 0.9f));
                // rim bracket
                Trim(_redPaint, V(hu - s * 0.55f - 0.05f, 12.45f, cv - DeckY), V(hu - s * 0.55f + 0.05f, 12.9f, cv - 0.26f));
                Trim(_redPaint, V(hu - s * 0.55f - 0.05f, 12.45f, cv + 0.26f), V(hu - s * 0.55f + 0.05f, 12.9f, cv + DeckY));
                Trim(_redPaint, V(hu - s * 0.55f - 0.05f, 12.86f, cv - DeckY), V(hu - s * 0.55f + 0.05f, 12.9f, cv + DeckY));
                Vector3 rim = V(hu - s * 0.84f, 12.45f, cv);
                var net = Batch(_trim, _redPaint);
                var mesh = Batch(_dressB, _cream);
                const int seg = 12;
                for (int k = 0; k < seg; k++)
                {
                    // Steps of π/6 over 12 segments close the rim circle of radius 0.23.
                    float ang = k * Mathf.PI / (seg * 0.5f), ang1 = (k + 1) * Mathf.PI / (seg * 0.5f);
                    Vector3 a = rim + V(Mathf.Cos(ang) * 0.23f, 0f, Mathf.Sin(ang) * 0.23f);
                    Vector3 b = rim + V(Mathf.Cos(ang1) * 0.23f, 0f, Mathf.Sin(ang1) * 0.23f);
                    Strut(net, a, b, 0.02f);                                 // rim wire, tubed
                    // Only even k draws a strand, so six strands hang 0.42 down and inward to
                    // radius 0.13, each twisted 0.5 rad.
                    if ((k & 1) == 0) Strut(mesh, a, rim + V(Mathf.Cos(ang + 0.5f) * 0.13f, -0.42f, Mathf.Sin(ang + 0.5f) * 0.13f), 0.012f);
                }
                // Links the rim edge nearest the board to the board. For s = -1 that runs from
                // -42.19 to -42.25.
                Strut(net, rim + V(s * 0.23f, 0f, 0f), V(hu - s * 0.55f, 12.45f, cv), 0.03f);
            }
            // ---- yard tables ------------------------------------------ //
            foreach (Vector2 t in new[] { new Vector2(22f, MU1), new Vector2(38f, MU1),
                new Vector2(22f, -44f), new Vector2(38f, -44f), new Vector2(54f, -34f) })
            {
                B(_root, "Yard table", _bleach, V(t.x - 1.1f, 0f + PY, t.y - 0.5f), V(t.x + 1.1f, 0f + PY + 0.78f, t.y + 0.5f), true, true);
                // Each table has two benches 0.45 high, placed 0.85..1.2 either side of the
                // 1.0-deep top.
                Trim(_bleach, V(t.x - 1.1f, 0f + PY, t.y - 1.2f), V(t.x + 1.1f, 0f + PY + 0.45f, t.y - 0.85f));
                Trim(_bleach, V(t.x - 1.1f, 0f + PY, t.y + 0.85f), V(t.x + 1.1f, 0f + PY + 0.45f, t.y + 1.2f));
                Dress(_splash, V(t.x - 1.12f, 0f + PY + 0.76f, t.y - 0.52f), V(t.x + 1.12f, 0f + PY + 0.76f + 0.025f, t.y + 0.52f));
            }
            foreach (float s in new float[] { -1f, 1f })
            {
                // The benches stand at u ±70.85, three on each side at v -18, -38 and -58, giving
                // six. Each has two legs at v ± 1.4.
                float u = s * 70.85f;
                foreach (float v in new float[] { -18f, -38f, -58f })
                {
                    B(_root, "Yard bench", _bleach, V(u - 0.32f, 0f + PY + 0.4f, v - 1.8f), V(u + 0.32f, 0f + PY + 0.48f, v + 1.8f), true);
                    foreach (float w in new float[] { v - 1.4f, v + 1.4f })
                    {
                        Trim(_bleach, V(u - 0.22f, 0f + PY, w - 0.15f), V(u + 0.22f, 0f + PY + 0.4f, w + 0.15f));
                    }
                }
            }
            // ---- the weights bench ------------------------------------ //
            B(_root, "Weights bench", _steelDark, V(55f, 0f + PY, -62f), V(56.8f, 0f + PY + 0.5f, -61.3f), true);
            // The 90° turn about z lays each cylinder on its side, so the plates face along the
            // bar that runs from u 54.4 to 57.4.
            Cyl(_root, "Weight", _steelDark, V(54.6f, MV0, -61.65f), 0.6f, 0.08f).localRotation = Quaternion.Euler(0f, 0f, 90f);
            Cyl(_root, "Weight", _steelDark, V(57.2f, MV0, -61.65f), 0.6f, 0.08f).localRotation = Quaternion.Euler(0f, 0f, 90f);
            SwingLairKit.Quiet(SwingLairKit.Rod(_root, V(54.4f, 10.4f, -61.65f), V(57.4f, 10.4f, -61.65f), 0.05f, _steel, "Weight bar"));
            // ---- gate fences by the stair pad ------------------------- //
            Fence(V(StairPadU1, 0f + PY, -57.5f), V(SearchSlew, 0f + PY, -57.5f), 2.8f);
            Fence(V(StairPadU1, 0f + PY, 0f - 68f + 3f), V(StairPadU1, 0f + PY, -57.5f), 2.8f);
            // ---- the yellow line -------------------------------------- //
            float yh = 68.6f, yv = -76.6f;
            Yellow(-yh, yv, yh, yv);
            Yellow(-yh, yv, -yh, -3.4f);
            Yellow(yh, yv, yh, -3.4f);
            NameBoard(_root, V(MV0, 11.8f, -79.6f),
                Vector3.forward, 7.4f, 0.55f, "DO NOT CROSS THE YELLOW LINE", DeckY, null, 0f, new Color(0.62f, 0.12f, 0.08f), false);
            // ---- flood masts, one each side --------------------------- //
            float by = 0f + 12f;   // pole bottom
            foreach (float sg in new float[] { -1f, 1f })
            {
                // The masts stand at u ±50, v 4.5, and are 14 tall from y 12.
                Vector3 at = V(sg * 50f, by, 4.5f);
                Cyl(_root, "Flood mast", _pole, at, 0.36f, 14f, true, true);
                Trim(_pole, at + V(-0.3f, 0f, -0.3f), at + V(DeckY, 0.6f, DeckY));
                Trim(_steelDark, at + V(-1.4f, 13.6f, -0.2f), at + V(1.4f, 13.8f, 0.2f));
                // Three lamp heads sit 0.9 apart under the crossbar at 13.6, each with a bulb face
                // just in front.
                foreach (float q in new float[] { -1f, 0f, +1f })
                {
                    Trim(_steelDark, at + V(q * 0.9f - 0.34f, 13.15f, -0.5f), at + V(q * 0.9f + 0.34f, 13.62f, -0.16f));
                    Trim(_bulb, at + V(q * 0.9f - SearchLampR, 13.2f, -0.52f), at + V(q * 0.9f + SearchLampR, 13.56f, -0.49f));
                }
                // Each mast aims its spot at u = sg * 22, so each lights its own side of the yard.
                AddLight("yard", SwingLairKit.Spot(_dress, at + V(0f, 13.4f, -0.6f),
                    V(sg * 22f, 0f + PY, -40f), new Color(1f, 0.86f, 0.62f), 2.6f, 75f, 70f, false, "Yard flood"), V(0f, 0f + PY, -35f), 230f, true);
            }
        }

        static void Lighthouse()
        {
            var g = Group("Lighthouse", null);
            // The ground is sampled at the tower centre. The plinth is sunk 0.6 below it and is
            // 1.3 tall, so its top at rockAt+0.7 meets towerBot.
            float rockAt = GroundY(LHU, 30f);
            Cyl(g, "Lighthouse plinth", _kerbStone, V(LHU, rockAt - 0.6f, 30f), 6.4f, 1.3f, true, true);
            float towerBot = rockAt + 0.7f;
            // Height 33 - towerBot puts the tower top at y 33 whatever the ground height is. The
            // gallery at 9 + 24 = 33 sits on it.
            Cyl(g, "Lighthouse tower", _white, V(LHU, towerBot, 30f), 4.2f, 33f - towerBot, true, true);
            Cyl(g, "Lighthouse base course", _kerbStone, V(LHU, towerBot, 30f), 4.34f, 1.1f);
            Cyl(g, "Lighthouse band", _redPaint, V(LHU, 23f, 30f), 4.26f, 3.2f);
            Cyl(g, "Lighthouse gallery", _steelDark, V(LHU, 0f + 9f + 24f, 30f), 6.2f, 0f + DeckY, true, true);
            // gallery braces under the deck
            var bars = Batch(_trim, _steelDark);
            for (int i = 0; i < 16; i++)
            {
                // Sixteen braces run from radius 2.12 at y 31.7 out to radius 2.95 at y 32.98,
                // just under the gallery.
                float a = i * Mathf.PI * 2f / 16f;
                Vector3 d = V(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Strut(bars, V(LHU, 31.7f, 30f) + d * 2.12f, V(LHU, 32.98f, 30f) + d * 2.95f, 0.14f);
            }
            const int seg = 20;
            // rR matches the brace tips' radius, so the twenty stanchions stand over the brace
            // ends' circle. Each gets a top rail at 1.05 and a mid rail at 0.5.
            float rY = 33.3f, rR = 2.95f;
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg, b = (i + 1) * Mathf.PI * 2f / seg;
                Vector3 p = V(LHU + Mathf.Cos(a) * rR, rY, 30f + Mathf.Sin(a) * rR);
                Vector3 q = V(LHU + Mathf.Cos(b) * rR, rY, 30f + Mathf.Sin(b) * rR);
                Cube(bars, p + V(-0.03f, 0f, -0.03f), p + V(0.03f, 1.05f, 0.03f));          // stanchion
                Strut(bars, p + Vector3.up * 1.05f, q + Vector3.up * 1.05f, 0.05f);
                Strut(bars, p + Vector3.up * 0.5f, q + Vector3.up * 0.5f, 0.03f);
            }
            // ----- the lantern: a drum inside a ten-post cage ----------- //
            Cyl(g, "Lantern", _lantern, V(LHU, rY, 30f), 3f, 2.6f);
            Cyl(g, "Lantern sill", _steelDark, V(LHU, rY, 30f), 3.3f, 0.55f, false, true);
            // The posts stand at radius 1.52 and run from the sill top (rY+0.55) to the roof base
            // (rY+2.6).
            for (int i = 0; i < 10; i++)   // ten verticals
            {
                float a = i * Mathf.PI * 2f / 10f;
                Vector3 d = V(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Cube(bars, V(LHU, rY + 0.55f, 30f) + d * (1.2f + 0.32f) + V(-0.035f, 0f, -0.035f), V(LHU, rY + 2.6f, 30f) + d * (1.2f + 0.32f) + V(0.035f, 0f, 0.035f));
            }
            Cyl(g, "Lantern roof", _steelDark, V(LHU, rY + 2.6f, 30f), 3.5f, 0.25f, false, true);
            // The y scale is half the x and z scale, which flattens the dome.
            Ball(g, "Lantern dome", _steelDark, V(LHU, rY + 2.85f, 30f), 2.6f).localScale = V(2.6f, 1.3f, 2.6f);
            Ball(g, "Vent", _steelDark, V(LHU, rY + 3.7f, 30f), 0.5f);
            Cyl(g, "Lightning rod", _steelDark, V(LHU, rY + 3.9f, 30f), 0.05f, 1.8f);
            // The pivot sits under _moving at mid-lantern height (rY+1.3) and is kept in _rotor.
            // Nothing is attached to it in this method.
            var pivot = new GameObject("Lighthouse rotor~nomerge").transform;
            pivot.SetParent(_moving, false);
            pivot.localPosition = V(LHU, rY + 1.3f, 30f);
            _rotor = pivot;
            // ----- door at the tower's foot ----------------------------- //
            Trim(_steelDark, V(-95.95f, towerBot, 29.4f), V(-95.8f, towerBot + 2.2f, 30.6f));
            Trim(_kerbStone, V(-96f, towerBot, 29.15f), V(-95.7f, towerBot + JettyHalf, 29.4f));
            Trim(_kerbStone, V(-96f, towerBot, 30.6f), V(-95.7f, towerBot + JettyHalf, 30.85f));
            Trim(_kerbStone, V(-96f, towerBot + 2.2f, 29.15f), V(-95.55f, towerBot + 2.55f, 30.85f));
            Trim(_kerbStone, V(-94.8f, rockAt - DeckY, 29.1f), V(-94f, rockAt + 0.35f, 30.9f));
            Trim(_kerbStone, V(-94.8f, rockAt - DeckY, 29.1f), V(-94.4f, rockAt + 0.7f, 30.9f));
            WallLamp(false, 30f, -95.9f, 1f, towerBot + 2.9f);
            // Four windows at heights 18, 21.4, 27.5 and 30.6. Face 0 points along +u, face 1
            // along -v, face 2 along -u and face 3 along +v.
            foreach ((float ang, int face) in new[] { (18f, 0), (21.4f, 1), (27.5f, 2), (30.6f, 3) })
            {
                // tower window: height and facing
                Vector3 o = face == 2 ? V(-1f, 0f, 0f) : face == 1 ? V(0f, 0f, -1f) : face == 0 ? V(1f, 0f, 0f) : V(0f, 0f, 1f);
                Vector3 outer = V(LHU, ang, 30f) + o * 2.08f;
                // t is the horizontal axis across the face, found by swapping o's x and z
                // magnitudes. For example, o = (1,0,0) gives t = (0,0,1).
                Vector3 t = new Vector3(Mathf.Abs(o.z), 0f, Mathf.Abs(o.x));
                Trim(_glassDark, outer - t * 0.32f - Vector3.up * 0.5f - o * 0.05f, outer + t * 0.32f + Vector3.up * 0.5f + o * 0.07f);
                Trim(_kerbStone, outer - t * 0.42f - Vector3.up * 0.62f - o * 0.05f, outer + t * 0.42f - Vector3.up * 0.5f + o * 0.16f);
            }
            // ----- keeper's hut ----------------------------------------- //
            float LV0 = 38.0f, LV1 = 38.0f + 5f, LU0 = -94f, LU1 = -87f, P = HutY;
            Mass("Keeper's hut", _conc, V(LU0, 0f + P - 1.5f, LV0 + 0f), V(LU1, 0f + P + 3.2f, LV1));
            var hut = NewSkin("keeper's hut", _hutSkin, WT, 3.2f);
            float ht = 0f + P + 3.2f;  // wall top
            // The north face's opening is u -91.5..-90.4 and 2.15 high, just above the 2.1-high
            // door trim set in it.
            Clad(hut, true, LU0, LU1, LV0, -1f, 0f + P, ht, LU0, 0f + P, new[] { V(-91.5f, -90.4f, 2.15f) });
            Clad(hut, true, LU0, LU1, LV1, 1f, 0f + P, ht, LU0, 0f + P, new Vector3[0]);
            Clad(hut, false, LV0, LV1, LU0, -1f, 0f + P, ht, LV0, 0f + P, new Vector3[0]);
            Clad(hut, false, LV0, LV1, LU1, 1f, 0f + P, ht, LV0, 0f + P, new Vector3[0]);
            Weather(true, LU0, LU1, LV0, -1f, 0f + P, ht, 0.45f, false, 61, V(-91.7f, -90.2f, 0f + P + WT), new float[0]);
            Weather(true, LU0, LU1, LV1, 1f, 0f + P, ht, 0.45f, false, 62, Vector3.zero, new float[0]);
            Weather(false, LV0, LV1, LU0, -1f, 0f + P, ht, 0.45f, false, 63, Vector3.zero, new float[0]);
            Weather(false, LV0, LV1, LU1, 1f, 0f + P, ht, 0.45f, false, 64, Vector3.zero, new float[0]);
            Trim(_steelDark, V(-91.5f, 0f + P, LV0 + 0f - 0.05f), V(-90.4f, 0f + P + 2.1f, LV0 + 0f + 0.01f));  // door
            Surround(true, -91.5f, -90.4f, LV0 + 0f, -1f, 0f + P, 2.1f, true);
            // hut roof: two slopes to a ridge, gable ends and a flat soffit
            var roof = new SwingDam.MeshB();
            // The roof overhangs 0.35 in u and BT in v. The ridge runs along vm = 40.5, 1.5 above
            // the wall top.
            float xx0 = LU0 - 0.35f, xx1 = LU1 + 0.35f, vn = LV0 - BT, vs = LV1 + BT, vm = (LV0 + LV1) * 0.5f, ry = ht + 0f + 1.5f;
            // Each face's vertex order and normal face outward: the north slope normal is (0,1,-1)
            // normalised, the south slope's (0,1,1).
            roof.Quad(V(xx0, ht - 0.1f, vn), V(xx1, ht - 0.1f, vn), V(xx1, ry, vm), V(xx0, ry, vm), V(0f, 1f, -1f).normalized); // north slope
            roof.Quad(V(xx0, ht - 0.1f, vs), V(xx0, ry, vm), V(xx1, ry, vm), V(xx1, ht - 0.1f, vs), V(0f, 1f, 1f).normalized); // south slope
            // gable ends
            roof.Tri(V(LU0, ht, LV0), V(LU0, ht, LV1), V(LU0, ry - 0.1f, vm), Vector3.left);
            roof.Tri(V(LU1, ht, LV0), V(LU1, ry - 0.1f, vm), V(LU1, ht, LV1), Vector3.right);
            // overhang soffit
            roof.Quad(V(xx0, ht - 0.12f, vn), V(xx0, ht - 0.12f, vs), V(xx1, ht - 0.12f, vs), V(xx1, ht - 0.12f, vn), Vector3.down);
            Piece(_root, "Keeper's hut roof", _shingle, roof.Build("RockHutRoof"), true, true);
            // The chimney rises from the wall top to 1.1 above the ridge near the high-u, high-v
            // corner. Its cap overhangs it by 0.1 on each side.
            B(_root, "Chimney", _baseCourse, V(LU1 - 1.6f, ht, LV1 - 1.4f), V(LU1 - 0.9f, ry + 1.1f, LV1 - 0.7f), true, true);
            Trim(_sill, V(LU1 - 1.7f, ry + 1.1f, LV1 - 1.5f), V(LU1 - 0.8f, ry + 1.1f + 0.12f, LV1 - 0.6f));
            // The two parapet runs at y 10.6 cross near u -85.75, v 44.25.
            Parapet(V(-95f, 0f + 10.6f, 44.25f), V(-95f + 9.5f, 0f + 10.6f, 44.25f), 0.8f, BT, 0.8f);
            Parapet(V(-85.75f, 0f + 10.6f, 36.5f), V(-85.75f, 0f + 10.6f, 44.5f), 0.8f, BT, 0.8f);
        }

        static void Nets()
        {
            // Each net hangs from 0.25 above sea level down to 7 below it.
            float n0 = SeaY, head = n0 + 0.25f, bot = n0 - 7f;
            var root = Group("Nets", null);
            var beam = Batch(_trim, _rope);
            foreach (float v in new[] { NetV1, NetV2 })
            {
                // Verticals every 0.9 run from u -92 to NetHalf. The +0.01 keeps a final post at
                // NetHalf when float steps round over it.
                for (float x = -92f; x <= NetHalf + 0.01f; x += 0.9f)
                {
                    Cube(beam, V(x - 0.02f, bot, v - 0.02f), V(x + 0.02f, head, v + 0.02f));
                }
                for (float y = bot; y < head; y += 0.9f)
                {
                    Cube(beam, V(-92f, y - 0.02f, v - 0.02f), V(NetHalf, y + 0.02f, v + 0.02f));
                }
                // Heavier head and foot ropes are added along the top and bottom edges.
                Cube(beam, V(-92f, head - 0.05f, v - 0.05f), V(NetHalf, head + 0.05f, v + 0.05f));
                Cube(beam, V(-92f, bot - 0.08f, v - 0.08f), V(NetHalf, bot + 0.08f, v + 0.08f));
                // A float every 2.3 rides along the head rope.
                for (float x = -90.85f; x < NetHalf; x += 2.3f)
                {
                    Ball(root, "Float", _float, V(x, head + 0.05f, v), 0.42f);
                }
                var col = new GameObject("Net").transform;
                col.SetParent(root, false);
                // The collider is centred at u 0 at mid-height between bot and head+0.4. It is 184
                // wide (a fixed width, not derived from NetHalf), 7.65 tall and 0.3 thick.
                col.localPosition = V(0f, 0.5f * (head + 0.4f + bot), v);
                col.gameObject.AddComponent<BoxCollider>().size = V(184f - 0f, head + 0.4f - bot, 0.3f + 0f);
                foreach (float s in new[] { -1f, 1f })
                {
                    // A buoy sits at each end, u ±93.5, 1.5 below sea level. The negative-u buoy
                    // is red. Each buoy carries a 1.0 mast and a lamp cap.
                    Vector3 at = V(s * 93.5f, n0 - 1.5f, v);
                    Cyl(root, "Net buoy", s < 0f ? _redPaint : _float, at, 1.3f, 2.6f, true);
                    Trim(_steelDark, at + V(-0.05f, 2.6f, -0.05f), at + V(0.05f, 3.6f, 0.05f));
                    Trim(_warm, at + V(-0.15f, 3.6f, -0.15f), at + V(0.15f, 3.85f, 0.15f));
                }
            }
        }

        // --- Surf rocks along the shoreline ------------------------------ //

        static void SurfRock(Vector2 p, Vector2 outw, int kind)
        {
            // The offset is rotated by _rot and flattened to x/z. It is then normalised, so its
            // length does not matter.
            Vector3 at = W(p.x, SeaY, p.y);
            Vector3 o = _rot * new Vector3(outw.x, 0f, outw.y);
            _surf.Add(new Surf
            {
                at = at, outw = new Vector2(o.x, o.z).normalized, kind = kind,
                next = UnityEngine.Random.Range(0f, 6f)
            });
        }

        static void SurfLine()
        {
            // every second outline corner, except those out on the far
            // north-east stretch; far-bank corners only every other time.
            for (int i = 0; i < _outline.Count; i += 2)
            {
                Vector2 p = _outline[i];
                // Corners with y above 80 and x between -36 and 60 get no rock.
                if (p.y > 80f && p.x > -36f && p.x < 60f)
                {
                    continue;
                }
                // outw is the negated inward direction at corner i.
                Vector2 outw = -InwardAt(i);
                bool far = BeachW(p) > 0.5f;
                // Far-bank corners pass only when (i & 2) == 0, which means i is a multiple of 4.
                // For example, i = 2 is skipped and i = 4 is kept.
                if (!far || (i & 2) == 0)
                {
                    // Far rocks are pushed out by JettyHalf and get kind 2. Near rocks are pushed
                    // out by 0.6 and get kind 0.
                    SurfRock(p + outw * (far ? JettyHalf : 0.6f), outw, far ? 2 : 0);
                }
            }
        }
    }
}
