/*
 * Builds Block B of the Rock and its processing annex from static helper calls that share the
 * partial class's parent transforms and materials. Block lays out the shell: walls, a roof deck
 * ringed around a skylight, parapets, cladding, windows, weathering, roof plant, signs, hall
 * lights, the yard door and the sliding intake gate. Cells fills the two facing ranges, each with
 * two floors of 13 barred cells. It also places sliding doors, furniture, stairs, rails, an alarm
 * box and hall tables. Processing builds the annex against the Block's east wall, and Collider
 * adds the invisible box solids that Cells uses.
 */
using UnityEngine;

namespace Swing.UnityPort {
    // The Rock: Block B and its processing annex.
    public sealed partial class SwingRock : MonoBehaviour {
        /// <summary>
        /// Builds the Block's shell and fittings. Its interior, taken from the floor box, spans x
        /// -19.6 to 21.6 and z 8.4 to 29.6, from floor level 12 up to the roof at 21.6.
        /// </summary>
        static void Block() {
            float roof = 21.6f;
            // Each run passes its thickness band: north 29.6 to 30 and south 8 to 8.4 along x;
            // east 21.6 to 22 and west BU0 to -19.6 along z.
            WallRun("Block, north", _conc, true, BU0, 22f, 29.6f, 30f, 12f, roof);
            // The extra vector spans x 18.6 to 20.6, which is where the yard door leaf sits: from
            // 18.62 to 18.62 + 1.96.
            WallRun("Block, south", _conc, true, BU0, 22f, 8f, 8.4f, 12f, roof,
                V(18.6f, 20.6f, JettyHalf));
            WallRun("Block, east", _conc, false, 8.4f, 29.6f, 21.6f, 22f, 12f, roof,
                V(18f, 20f, 2.6f));
            WallRun("Block, west", _conc, false, 8.4f, 29.6f, BU0, -19.6f, 12f, roof,
                V(18f, 20f, 2.8f));
            B(_root, "Block floor", _floor, V(-19.6f, 12f, 8.4f), V(21.6f, 12.02f, 29.6f), true, false);
            // The four decks ring a hole. Two full-width strips cover z 8 to 16.5 and 21.5 to 30,
            // and end pieces lie west of -16 and east of 18 between them. That leaves x -16 to 18
            // by z 16.5 to 21.5 open for the skylight.
            Deck("Block roof", _roofGravel, V(BU0, roof, 8f), V(22f, roof + DeckY, 16.5f), true);
            Deck("Block roof", _roofGravel, V(BU0, roof, 21.5f), V(22f, roof + DeckY, 30f), true);
            Deck("Block roof", _roofGravel, V(BU0, roof, 16.5f), V(-16f, roof + DeckY, 21.5f), true);
            Deck("Block roof", _roofGravel, V(18f, roof, 16.5f), V(22f, roof + DeckY, 21.5f), true);
            // A day light for the prison gallery.
            B(_root, "Skylight", _glass, V(-16f, roof + 0.22f, 16.5f), V(18f, roof + SearchLampR, 21.5f), true, false);
            // Mullions 0.12 wide are laid every 2.2 from x -15 across the skylight; the next bar
            // runs along z 19, midway between 16.5 and 21.5.
            for (float rx = -15f; rx < 18f; rx += 2.2f) {
                Trim(_steelDark, V(rx - 0.06f, roof + 0.05f, 16.5f), V(rx + 0.06f, roof + DeckY, 21.5f));
            }
            Trim(_steelDark, V(-16f, roof + 0.05f, 18.94f), V(18f, roof + DeckY, 19.06f));
            // Plinths hold the skylight frame above the pitch around it.
            Trim(_sill, V(-16.2f, roof + DeckY, 16.3f), V(18.2f, roof + 0.45f, 16.5f));
            Trim(_sill, V(-16.2f, roof + DeckY, 21.5f), V(18.2f, roof + 0.45f, 21.7f));
            // Four 0.3-thick strips trace the roof edge: z 8 to 8.3 and 29.7 to 30 along x, BU0 to
            // -19.7 and 21.7 to 22 along z. Each rises one unit above the roof.
            foreach (var wall in new[] {
                new Vector3[] { V(BU0, roof + DeckY, 8f), V(22f, roof + 1f, 8.3f) },
                new Vector3[] { V(BU0, roof + DeckY, 29.7f), V(22f, roof + 1f, 30f) },
                new Vector3[] { V(BU0, roof + DeckY, 8f), V(-19.7f, roof + 1f, 30f) },
                new Vector3[] { V(21.7f, roof + DeckY, 8f), V(22f, roof + 1f, 30f) },
            }) {
                Vector3 start = wall[0], end = wall[1];
                Mass("Block parapet", _conc, start, end);
            }
            // 17.25 equals the processing roof top (roofY 17 plus the 0.25 deck). The east stretch
            // between z 12 and PV1 is therefore clad and weathered only above where the annex
            // meets it.
            float lineY = 17.25f;
            // The yard skin goes on the north and east faces, and the side skin on the south and
            // west faces.
            SwingRock.Skin yardSkin = NewSkin("block, north", _blockN, 2.6f, Tier);
            SwingRock.Skin sideSkin = NewSkin("block, south", _blockS, 2.6f, Tier);
            // Each call names the face plane and its outward sign: south z 8 with -1, north z 30
            // with +1, east x 22 with +1, west BU0 with -1. The south call again receives the yard
            // door span.
            Clad(sideSkin, true, BU0, 22f, 8f, -1f, 12f, roof + 1f, CU0, 12f, V(18.6f, 20.6f, JettyHalf));
            Clad(yardSkin, true, BU0, 22f, 30f, 1f, 12f, roof + 1f, CU0, 12f);
            Clad(yardSkin, false, 8f, 12f, 22f, 1f, 12f, roof + 1f, 8f, 12f);
            Clad(yardSkin, false, PV1, 30f, 22f, 1f, 12f, roof + 1f, 8f, 12f);
            Clad(yardSkin, false, 12f, PV1, 22f, 1f, lineY, roof + 1f, 8f, 12f);
            // The west face is split at z 16.8 and 21.2, and the middle stretch starts at 15.4
            // rather than 12.
            Clad(sideSkin, false, 8f, 16.8f, BU0, -1f, 12f, roof + 1f, 8f, 12f);
            Clad(sideSkin, false, 21.2f, 30f, BU0, -1f, 12f, roof + 1f, 8f, 12f);
            Clad(sideSkin, false, 16.8f, 21.2f, BU0, -1f, 15.4f, roof + 1f, 8f, 12f);
            // Only the south-face calls pass 18.2 and LHTop here (and V(18.2, LHTop, 14.9) to
            // Weather), where the other faces pass 1 and 0 or Vector3.zero. The west windows start
            // at 15.25 and pass 2 where the other faces pass 3.
            Windows(true, BU0, 22f, 8f, -1f, CU0, 2.6f, 12f, Tier, 3, 0.43f, 0.57f, 0.5f, 0.85f, 0.12f, 11, 18.2f, LHTop);
            Windows(true, BU0, 22f, 30f, 1f, CU0, 2.6f, 12f, Tier, 3, 0.43f, 0.57f, 0.5f, 0.85f, 0.12f, 13, 1f, 0f);
            Windows(false, 8f, 12f, 22f, 1f, 8f, 2.6f, 12f, Tier, 3, 0.43f, 0.57f, 0.5f, 0.85f, 0.12f, 15, 1f, 0f);
            Windows(false, PV1, 30f, 22f, 1f, 8f, 2.6f, 12f, Tier, 3, 0.43f, 0.57f, 0.5f, 0.85f, 0.12f, 16, 1f, 0f);
            Windows(false, 8f, 30f, BU0, -1f, 8f, 2.6f, 15.25f, Tier, 2, 0.43f, 0.57f, 0.5f, 0.85f, 0.12f, 17, 1f, 0f);
            // The belts sit at 15.15, 18.4 and 21.75. The east stretch that starts at lineY gets
            // only the upper two, because 15.15 lies below its bottom edge of 17.25.
            float[] beltY = { 15.15f, 18.4f, roof + 0.15f };
            Weather(true, BU0, 22f, 8f, -1f, 12f, roof + 1f, 0.75f, true, 3, V(18.2f, LHTop, 14.9f), beltY);
            Weather(true, BU0, 22f, 30f, 1f, 12f, roof + 1f, 0.75f, true, 4, Vector3.zero, beltY);
            Weather(false, 8f, 12f, 22f, 1f, 12f, roof + 1f, 0.75f, true, 5, Vector3.zero, beltY);
            Weather(false, PV1, 30f, 22f, 1f, 12f, roof + 1f, 0.75f, true, 6, Vector3.zero, beltY);
            Weather(false, 12f, PV1, 22f, 1f, lineY, roof + 1f, 0f, true, 7, Vector3.zero, new[] { 18.4f, roof + 0.15f });
            Weather(false, 8.4f, 16.8f, BU0, -1f, 12f, roof + 1f, 0.75f, true, 8, Vector3.zero, beltY);
            Weather(false, 21.2f, 30f, BU0, -1f, 12f, roof + 1f, 0.75f, true, 9, Vector3.zero, beltY);
            // Three pipes go on each of the north and south faces, six in all, each from floor
            // level up to the roof deck top.
            foreach (float x in new[] { -19.4f, -0.8f, 21.5f }) {
                Drainpipe(true, x, 8f, -1f, 12f, roof + DeckY);
                Drainpipe(true, x, 30f, 1f, 12f, roof + DeckY);
            }
            // This frames the yard door span. The two lamps below sit at 17.75 and 21.45, 0.85
            // outside each end of that span.
            Surround(true, 18.6f, 20.6f, 8f, -1f, 12f, JettyHalf, false);
            foreach (float x in new[] { 17.75f, 21.45f }) {
                WallLamp(true, x, 8f, -1f, 15.3f);
            }
            foreach (float z in new[] { 12.2f, 25.8f }) {
                // x takes -14, -6, 2 and 10, and the 10.1 bound keeps 10 in. That gives four
                // ventilators per row and eight over the rows at z 12.2 and 25.8.
                for (float x = -14f; x <= 10.1f; x += 8f) {
                    Cyl(_root, "Roof ventilator", _steel, V(x, roof + DeckY, z), 0.7f, 0.95f, true, false);
                    Cyl(_root, "Ventilator cap", _steelDark, V(x, roof + 1.2f, z), 1.1f, 0.14f, false, false);
                }
            }
            // The plant box gets a trim lid inset 0.2 and two fans on top. A pipe runs from its
            // east side at 17.5 to 21.6.
            B(_root, "Roof plant", _steel, V(13.5f, roof + DeckY, 24f), V(17.5f, roof + 1.9f, 27.6f), true, true);
            Trim(_steelDark, V(13.7f, roof + 1.9f, 24.2f), V(17.3f, roof + 1.98f, 27.4f));
            foreach (float fx in new[] { 14.6f, 16.4f }) {
                Cyl(_root, "Plant fan", _steelDark, V(fx, roof + 1.98f, 25.8f), 1.3f, 0.1f, false, false);
            }
            Trim(_pipe, V(17.5f, roof + 0.9f, 25.6f), V(21.6f, roof + 1.15f, 25.85f));
            B(_root, "Roof hatch", _concDark, V(-18.6f, roof + DeckY, 24f), V(-16.8f, roof + 0.9f, 25.8f), true, false);
            foreach (float sx in new[] { -9f, 5f }) {
                Cyl(_root, "Stack", _pipe, V(sx, roof + DeckY, 23.4f), 0.32f, WT, true, false);
            }
            // The board is centred at x 19.6, the middle of the door span, and faces Vector3.back,
            // out of the south face.
            NameBoard(_root, V(19.6f, 15.25f, 8f), Vector3.back, WT, 0.48f, "B BLOCK", 0.32f, null, 0f, new Color(0.1f, 0.11f, 0.12f), false);
            // Both texts sit at x 21.55, just inside the east wall's inner face at 21.6, and face
            // Vector3.left into the block.
            SwingDam.Text(_dress, "B BLOCK", V(21.55f, 19.6f, 19f), Vector3.left, 1f,
                new Color(0.18f, 0.2f, 0.19f), TextAnchor.MiddleCenter);
            SwingDam.Text(_dress, "NO PRISONER BEYOND THIS LINE WITHOUT AN ESCORT", V(21.55f, 15f, 19f), Vector3.left, 0.2f,
                new Color(0.6f, 0.12f, 0.08f), TextAnchor.MiddleCenter);
            // The zone starts half a unit below the floor and ends at the roof.
            AddZone("block", V(-19.6f, 11.5f, 8.4f), V(21.6f, roof, 29.6f));
            // Four lamps hang along z 19, at x -14, -6, 2 and 10. Each one has a tube, a rod up to
            // the roof, and a point light at 19.8 registered under the same "block" key as the
            // zone.
            for (float x = -14f; x < 18f; x += 8f) {
                Dress(_tube, V(x - 1.4f, 20.4f, 18.92f), V(x + 1.4f, 20.5f, 19.08f));
                Dress(_steelDark, V(x - 0.02f, 20.5f, 18.98f), V(x + 0.02f, roof, 19.02f));
                AddLight("block", SwingLairKit.Point(_dress, V(x, 19.8f, 19f), new Color(1f, 0.88f, 0.7f), 1.35f, 14f, "Block hall"), V(0f, 12f, 19f), 45f, false);
            }
            Transform yardLeaf = Group("Yard door~nomerge", _moving);
            // The leaf box runs from 0 to 1.96 in x, so its local origin is the hinge edge. The
            // RampV0 yaw given to AddLeaf therefore swings it about x 18.62, while the start and
            // end positions stay equal.
            yardLeaf.localPosition = V(18.62f, 12f, 8.2f);
            B(yardLeaf, "Yard door leaf", _green, V(0f, 0.02f, -0.04f), V(1.96f, 2.45f, 0.04f), true, true);
            AddLeaf("yard", yardLeaf, yardLeaf.localPosition, yardLeaf.localPosition, Quaternion.identity, Quaternion.Euler(0, RampV0, 0), 1.2f, "door");
            Transform intakeLeaf = Group("Intake gate~nomerge", _moving);
            // The gate hangs just outside the east wall's outer face at x 22, centred on z 19.
            intakeLeaf.localPosition = V(22.14f, 12f, 19f);
            // BarLeaf fills this list while building the leaf mesh, and the same list is then
            // handed to the leaf's SwingBars through Share.
            var intakeBounds = new System.Collections.Generic.List<Bounds>(24);
            Piece(intakeLeaf, "Intake gate leaf", _bars, BarLeaf("RockIntakeLeaf", 2f, 2.55f, true, intakeBounds), false, false);
            // The collider spans heights 0 to 2.6. It is 0.08 thick in x and 2 wide in z about the
            // leaf origin.
            BoxCollider intakeCol = intakeLeaf.gameObject.AddComponent<BoxCollider>();
            intakeCol.center = V(0f, 1.3f, 0f);
            intakeCol.size = V(0.08f, 2.6f, 2f);
            SwingBars.On(intakeLeaf.gameObject).Share(intakeBounds);
            // The gate slides rather than swings: both rotations are identity, and it moves 2.05
            // along z, just past its own 2-unit width.
            AddLeaf("intake", intakeLeaf, intakeLeaf.localPosition, intakeLeaf.localPosition + V(0f, 0f, 2.05f), Quaternion.identity, Quaternion.identity, 1f, "gate");
        }

        /// <summary>
        /// Builds the north range, then the south range. In each, 14 partitions set 2.6 apart from
        /// CU0 bound 13 cells per floor. towardYard (-1 north, +1 south) mirrors every offset, so
        /// fronts face the corridor and furniture backs onto the outer wall.
        /// </summary>
        static void Cells() {
            // All fixed-front bars and headers go into this one batch, while every door shares one
            // leaf mesh and one bounds list.
            SwingDam.MeshB barBatch = Batch(_trim, _bars);
            var cellBounds = new System.Collections.Generic.List<Bounds>(24);
            Mesh cellLeaf = BarLeaf("RockCellLeaf", 1f, 2.92f, false, cellBounds);
            for (int tier = 0; tier < 2; tier++) {
                bool north = tier == 0;
                float faceZ = north ? NF : SF;
                float outZ = north ? 29.6f : 8.4f;
                float towardYard = north ? -1f : 1f;
                // Min and Max keep box corners ordered on either side: the north cells run from
                // faceZ to 29.6, and the south cells from 8.4 to faceZ.
                float debtZ = Mathf.Min(faceZ, outZ);
                float roofZ = Mathf.Max(faceZ, outZ);
                float aisleZ = north ? 24.8f : 13.2f;       // Barred corridor between the ranges.
                // The upper floor spans from the aisle to the outer wall: north 24.8 to 29.6,
                // south 8.4 to 13.2.
                Deck("Upper tier floor", _floor, V(-19.6f, 15f, Mathf.Min(aisleZ, outZ)), V(21.6f, UpY, Mathf.Max(aisleZ, outZ)), true);
                B(_root, "Upper cells' ceiling", _concDark, V(CU0, 18.25f, debtZ), V(17.4f, 18.45f, roofZ), true, false);
                for (int floor = 0; floor < 2; floor++) {
                    float lo = floor == 0 ? 12f : UpY;
                    float hi = floor == 0 ? 15f : 18.25f;
                    for (int pi = 0; pi <= 13; pi++) {
                        float px = CU0 + pi * 2.6f;
                        B(_root, "Cell wall", _block, V(px - 0.08f, lo, debtZ), V(px + 0.08f, hi, roofZ), true, false);
                        File(V(px - 0.08f, lo, debtZ), V(px + 0.08f, hi, roofZ), false);
                    }
                    for (int ci = 0; ci < 13; ci++) {
                        // The clear width runs from 0.08 past one wall to the next wall's face, so
                        // x1 - x is 2.44. The fixed front covers 1.44 of it, up to x1 - 1, and the
                        // last unit is the door opening.
                        float x = CU0 + ci * 2.6f + 0.08f;
                        float x1 = x + 2.6f - 0.16f;
                        float midx = (x + x1) / 2f;
                        Vector3 col0 = V(x, lo, faceZ - 0.04f), col1 = V(x1 - 1f, hi, faceZ + 0.04f);
                        // Bar boxes are given to the front's SwingBars relative to this pivot, the
                        // centre of the fixed front.
                        Vector3 pivot = (col0 + col1) / 2f;
                        var escape = SwingBars.On(Stop("Cell front", col0, col1, _dress, false).gameObject);
                        // Bars 0.036 wide start at x + 0.1 and step 0.15 while below x + 1.42.
                        // That gives nine bars, at x + 0.1 through x + 1.3.
                        for (float bx = x + 0.1f; bx < x1 - 1f - 0.02f; bx += 0.15f)
                            BarOf(barBatch, escape, pivot,
                                V(bx - 0.018f, lo, faceZ - 0.018f), V(bx + 0.018f, hi, faceZ + 0.018f));
                        BarOf(barBatch, escape, pivot,
                            V(x, lo + 1.2f, faceZ - 0.03f), V(x1 - 1f, lo + 1.27f, faceZ + 0.03f));
                        // The header is batched across the full width x to x1, over the door too,
                        // but it is registered with SwingBars only up to x1 - 1.
                        Cube(barBatch, V(x, hi - 0.12f, faceZ - 0.04f), V(x1, hi, faceZ + 0.04f));
                        escape.Bar(V(x, hi - 0.12f, faceZ - 0.04f) - pivot,
                            V(x1 - 1f, hi, faceZ + 0.04f) - pivot);
                        Transform leaf = Group("Cell door~nomerge", _cellDoors);
                        // The door is centred at x1 - 0.5 in the opening and stands 0.08 off the
                        // front toward the corridor. Its AddLeaf slide of 1 toward -x therefore
                        // passes beside the fixed bars.
                        leaf.localPosition = V(x1 - 0.5f, lo, faceZ + towardYard * 0.08f);
                        Piece(leaf, "Cell door leaf", _bars, cellLeaf, false, false);
                        BoxCollider leafCol = leaf.gameObject.AddComponent<BoxCollider>();
                        leafCol.center = V(0f, 1.47f, 0f);
                        leafCol.size = V(1f, 2.94f, 0.08f);
                        SwingBars.On(leaf.gameObject).Share(cellBounds);
                        // Just one door, the upper floor of the north range at ci 8, is registered
                        // as "cell"; the other 51 of the 52 are registered as "cells".
                        AddLeaf(floor == 1 & north && ci == 8 ? "cell" : "cells", leaf, leaf.localPosition, leaf.localPosition - V(1f, 0f, 0f), Quaternion.identity, Quaternion.identity, 1.4f, "gate");
                        float cz = outZ;
                        float uz = -towardYard;
                        // uz points from the corridor toward the outer wall, and border sits 2.05
                        // in from that wall. North gives border 27.55 against cz 29.6; south gives
                        // 10.45 against 8.4. The bunk, mattress and pillow are measured from these
                        // two values.
                        float border = outZ - uz * 2.05f;
                        Dress(_steelDark, V(x + 0.05f, lo + BT, Mathf.Min(border, cz)), V(x + 0.85f, lo + 0.47f, Mathf.Max(border, cz)));
                        Dress(_linen, V(x + 0.08f, lo + 0.47f, Mathf.Min(border + uz * 0.05f, cz - uz * 0.45f)), V(x + 0.82f, lo + 0.58f, Mathf.Max(border + uz * 0.05f, cz - uz * 0.45f)));
                        Dress(_cream, V(x + 0.15f, lo + 0.58f, Mathf.Min(cz - uz * 0.42f, cz - uz * 0.08f)), V(x + 0.75f, lo + 0.68f, Mathf.Max(cz - uz * 0.42f, cz - uz * 0.08f)));
                        // A tin latrine pan and a steel writing desk keep each cell
                        // readable from the barred corridor.
                        Dress(_steel, V(x1 - 0.55f, lo, Mathf.Min(cz - uz * 0.55f, cz)), V(x1 - 0.12f, lo + 0.42f, Mathf.Max(cz - uz * 0.55f, cz)));
                        Dress(_steel, V(x + 1.0f, lo + 1.55f, Mathf.Min(cz - uz * 0.28f, cz)), V(x1 - 0.3f, lo + 1.58f, Mathf.Max(cz - uz * 0.28f, cz)));
                        // This places a sky-coloured panel, 0.28 by 0.7 and 0.02 deep, on the
                        // outer wall, centred on midx and starting at lo + 1.9.
                        Dress(_sky, V(midx - 0.14f, lo + 1.9f, Mathf.Min(cz - uz * 0.02f, cz)), V(midx + 0.14f, lo + 2.6f, Mathf.Max(cz - uz * 0.02f, cz)));
                        Dress(_tube, V(midx - 0.3f, hi - 0.08f, Mathf.Min(cz - uz * 0.15f, cz - uz * 0.05f)), V(midx + 0.3f, hi - 0.03f, Mathf.Max(cz - uz * 0.15f, cz - uz * 0.05f)));
                        // The solid matches the bunk frame's footprint but starts at lo, so it
                        // also fills the space under the frame.
                        Collider(V(x + 0.05f, lo, Mathf.Min(border, cz)), V(x + 0.85f, lo + 0.47f, Mathf.Max(border, cz)));
                    }
                }
                // Rails stand 0.05 out from the upper floor's edge, over the corridor. They leave
                // x -0.8 to 1.2 open where the stair lands.
                float wallZ = aisleZ + (north ? -0.05f : 0.05f);
                Rail(V(-19.6f, UpY, wallZ), V(-0.8f, UpY, wallZ), 1.05f, false, null);
                Rail(V(1.2f, UpY, wallZ), V(21.6f, UpY, wallZ), 1.05f, false, null);
                // The landing is 2 by 2 at x -0.8 to 1.2: north z 22.8 to 24.8, south z 13.2 to
                // 15.2. zTop lies 0.05 past its edge away from the upper floor, and that edge and
                // the west side at -0.85 get rails.
                float platform = north ? 22.8f : 13.2f;
                float zEnd = north ? 24.8f : 15.2f;
                float zTop = north ? platform - 0.05f : zEnd + 0.05f;
                Flight(Group(north ? "North stair" : "South stair", null), north ? "North stair" : "South stair", 6f, 1.2f, 12f, UpY, platform, zEnd, zTop);
                Deck("Stair landing", _floor, V(-0.8f, 15f, platform), V(1.2f, UpY, zEnd), true);
                Rail(V(-0.8f, UpY, zTop), V(1.2f, UpY, zTop), 1.05f, false, null);
                Rail(V(-0.85f, UpY, platform), V(-0.85f, UpY, zEnd), 1.05f, false, null);
            }
            // Alarm box with its powered bulb.
            const float alarmX = 5.7f;
            // The box sits on the south wall's inner face at z 8.4 and projects 0.3, with plates
            // out to 0.36. Conduits climb to the roof and run along x from CU0 to 17.4.
            const float alarmZ = 8.4f;
            Dress(_steelDark, V(alarmX - 0.6f, 18.9f, alarmZ), V(alarmX + 0.6f, 20.5f, alarmZ + 0.3f));
            Dress(_steel, V(alarmX - 0.52f, 19f, alarmZ + 0.3f), V(alarmX + 0.52f, 20.4f, alarmZ + 0.33f));
            Dress(_redPaint, V(alarmX - 0.22f, 20.05f, alarmZ + 0.33f), V(alarmX + 0.22f, 20.25f, alarmZ + 0.345f));
            Dress(_warm, V(alarmX + 0.3f, 19.85f, alarmZ + 0.33f), V(alarmX + 0.38f, 19.93f, alarmZ + 0.36f));
            Dress(_steelDark, V(alarmX - 0.06f, 20.5f, alarmZ), V(alarmX + 0.06f, 21.6f, alarmZ + 0.12f));
            Dress(_steelDark, V(CU0, 20.62f, alarmZ), V(17.4f, 20.74f, alarmZ + 0.12f));
            // Depth 0.34 covers the box and its face plate but not the red and warm trims.
            Collider(V(alarmX - 0.6f, 18.9f, alarmZ), V(alarmX + 0.6f, 20.5f, alarmZ + 0.34f));
            // Three tables stand at x -14, -9 and -4 around z 19. Each has a top, a pedestal and a
            // bench on either side, and the solid covers only the table top's footprint.
            for (float x = -14f; x < -2f; x += 5f) {
                Dress(_steel, V(x - 1.1f, 12.72f, 18.4f), V(x + 1.1f, 12.77f, 19.6f));
                Dress(_steelDark, V(x - 0.08f, 12f, 18.92f), V(x + 0.08f, 12.72f, 19.08f));
                Dress(_green, V(x - 1.1f, 12.42f, 17.55f), V(x + 1.1f, 12.47f, 17.9f));
                Dress(_green, V(x - 1.1f, 12.42f, 20.1f), V(x + 1.1f, 12.47f, 20.45f));
                Collider(V(x - 1.1f, 12f, 18.4f), V(x + 1.1f, 12.77f, 19.6f));
            }
        }

        /// <summary>
        /// Min and Max sort the corners, so they may be passed in either order. Because
        /// worldPositionStays is false, the position is set directly in _dress space. BoxCollider's
        /// default zero centre then makes the box fill lo to hi exactly.
        /// </summary>
        static void Collider(Vector3 a, Vector3 b) {
            Vector3 lo = Vector3.Min(a, b), hi = Vector3.Max(a, b);
            GameObject o = new GameObject("Solid");
            o.transform.SetParent(_dress, false);
            o.transform.localPosition = (lo + hi) / 2f;
            o.AddComponent<BoxCollider>().size = hi - lo;
        }

        /// <summary>
        /// The walls run north at z 25.7 to PV1, south at 12 to 12.3 and east at 39.7 to PU1; no
        /// west run is built, so the Block's east wall closes that side. Parapets stand only on the
        /// north and east, so those faces are clad to roofY + 0.8 while the south is clad only to
        /// roofY + 0.25.
        /// </summary>
        static void Processing() {
            float roofY = 17f;
            // The opening at x 30 to 32 matches the door leaf placed at 30.03 with width 1.94.
            WallRun("Processing, north", _conc, true, 22f, PU1, 25.7f, PV1, 12f, roofY,
                V(30f, 32f, WT));
            WallRun("Processing, south", _conc, true, 22f, PU1, 12f, 12.3f, 12f, roofY);
            WallRun("Processing, east", _conc, false, 12.3f, 25.7f, 39.7f, PU1, 12f, roofY);
            Deck("Processing roof", _roofGravel, V(22f, roofY, 12f), V(PU1, roofY + 0.25f, PV1), true);
            B(_root, "Processing floor", _floor, V(22f, 12f, 12.3f), V(39.7f, 12.02f, 25.7f), true, false);
            Mass("Processing parapet", _conc, V(22f, roofY + 0.25f, 25.75f), V(PU1, roofY + 0.8f, PV1));
            Mass("Processing parapet", _conc, V(39.75f, roofY + 0.25f, 12f), V(PU1, roofY + 0.8f, PV1));
            SwingRock.Skin procSkin = NewSkin("processing", _procSkin, 2.5f, 2.5f);
            Clad(procSkin, true, 22f, PU1, PV1, 1f, 12f, roofY + 0.8f, 22f, 12f, V(30f, 32f, WT));
            Clad(procSkin, true, 22f, PU1, 12f, -1f, 12f, roofY + 0.25f, 22f, 12f);
            Clad(procSkin, false, 12f, PV1, PU1, 1f, 12f, roofY + 0.8f, 12f, 12f);
            // The north calls add 29.6 and 32.4, which is the door span widened by 0.4 on each
            // side.
            Windows(true, 22f, PU1, PV1, 1f, 22f, 2.5f, 12f, 2.5f, 2, 0.2f, 0.8f, BT, 0.86f, 0.15f, 21, 29.6f, 32.4f);
            Windows(true, 22f, PU1, 12f, -1f, 22f, 2.5f, 12f, 2.5f, 2, 0.2f, 0.8f, BT, 0.86f, 0.15f, 22);
            Windows(false, 12f, PV1, PU1, 1f, 12f, 2.5f, 12f, 2.5f, 2, 0.2f, 0.8f, BT, 0.86f, 0.15f, 23);
            Weather(true, 22f, PU1, PV1, 1f, 12f, roofY + 0.8f, 0.6f, true, 24, V(29.6f, 32.4f, 14.8f), new[] { 14.5f });
            Weather(true, 22f, PU1, 12f, -1f, 12f, roofY + 0.25f, 0.6f, true, 25, Vector3.zero, new[] { 14.5f });
            Weather(false, 12f, PV1, PU1, 1f, 12f, roofY + 0.8f, 0.6f, true, 26, Vector3.zero, new[] { 14.5f });
            Drainpipe(true, PU1 - 0.5f, PV1, 1f, 12f, roofY + 0.25f);
            Drainpipe(true, PU1 - 0.5f, 12f, -1f, 12f, roofY + 0.25f);
            Surround(true, 30f, 32f, PV1, 1f, 12f, WT, false);
            // The board faces Vector3.forward, out of the north face, and the lamps sit 1.05
            // outside each end of the door span.
            NameBoard(_root, V(GateU0, 15f, PV1), Vector3.forward, 3.4f, 0.46f, "PROCESSING",
                0.3f, null, 0f, new Color(0.1f, 0.11f, 0.12f), false);
            foreach (float lx in new[] { 28.95f, 33.05f }) {
                WallLamp(true, lx, PV1, 1f, 15.05f);
            }
            Transform gate = Group("Processing door~nomerge", _moving);
            // The leaf box starts at its local origin, so the NetHalf yaw swings it about its
            // hinge at x 30.03.
            gate.localPosition = V(30.03f, 12f, 25.85f);
            B(gate, "Processing door leaf", _steel, V(0, 0.02f, -0.03f), V(1.94f, 2.36f, 0.03f), true, true);
            AddLeaf("processing", gate, gate.localPosition, gate.localPosition, Quaternion.identity, Quaternion.Euler(0, NetHalf, 0), 1.1f, "door");
            // A free-standing frame of two posts and a lintel, 1.4 wide and 2.35 high, stands at z
            // 23.6 to 24 inside the door.
            Dress(_cream, V(30.3f, 12f, 23.6f), V(30.45f, 14.2f, 24.0f));
            Dress(_cream, V(31.55f, 12f, 23.6f), V(31.7f, 14.2f, 24.0f));
            Dress(_cream, V(30.3f, 14.2f, 23.6f), V(31.7f, 14.35f, 24.0f));
            B(_dress, "Counter", _concDark, V(33.5f, 12f, 14f), V(34.3f, 13.05f, 22.5f), true, false);
            Dress(_steel, V(33.4f, 13.05f, 13.9f), V(34.4f, 13.1f, 22.6f));
            SwingDam.MeshB counterBatch = Batch(_dressB, _bars);
            // The loop variable steps along z. Vertical bars every 0.12 from 14 to 22.5, plus
            // horizontal ones every 0.12 from 13.4 to 16.9 on the next loop, form one 0.04-thick
            // batched screen at x 33.88 above the counter.
            for (float x = 14.0f; x <= 22.5f; x += 0.12f) {
                Cube(counterBatch, V(33.88f, 13.4f, x - 0.008f), V(33.92f, 16.9f, x + 0.008f));
            }
            for (float y = 13.4f; y < 16.9f; y += 0.12f) {
                Cube(counterBatch, V(33.88f, y - 0.008f, 14f), V(33.92f, y + 0.008f, 22.5f));
            }
            Dress(_wood, V(36f, 12.74f, 15f), V(37.6f, 12.8f, 18f));
            // This lays five thin sheets 1.5 apart in z along the counter top, each 0.015 taller
            // than the one before.
            for (int ec = 0; ec < 5; ec++)
                Dress(_cream, V(33.7f, 13.1f, 15f + ec * 1.5f),
                    V(34.1f, 13.12f + ec * 0.015f, 15.4f + ec * 1.5f));
            B(_dress, "Holding bench", _steel, V(39f, 12.42f, 14f), V(39.6f, 12.48f, 24f), true, false);
            // The legs are spaced 1.6 apart from 14.2 and must start below 24, which gives seven,
            // at 14.2 through 23.8.
            for (float bx = 14.2f; bx < 24f; bx += 1.6f)
                Dress(_steelDark, V(39.1f, 12f, bx), V(39.2f, 12.42f, bx + 0.08f));
            // Boxes 0.64 wide line the south wall from x 23. The colour alternates on gx % 1.4: 23
            // leaves 0.6 (green) and 23.7 leaves 1.3 (dark).
            for (float gx = 23f; gx < 29.5f; gx += 0.7f)
                Dress(gx % 1.4f < 0.7f ? _green : _steelDark, V(gx + 0.03f, 12f, 12.32f), V(gx + 0.67f, 13.9f, 12.8f));
            // This places eight thin slats, 0.15 apart from 13.2, on the south wall's inner face.
            for (int ri = 0; ri < 8; ri++)
                Dress(_steelDark, V(30.5f, 13.2f + ri * 0.15f, 12.31f), V(32.7f, 13.215f + ri * 0.15f, 12.34f));
            // The text sits on the east wall's inner face at 39.68, facing into the room.
            SwingDam.Text(_dress, "EMPTY YOUR POCKETS", V(39.68f, 15.1f, 19f), Vector3.left, DeckY,
                new Color(0.6f, 0.45f, 0.1f), TextAnchor.MiddleCenter);
            Dress(_tube, V(30.0f, roofY - 0.12f, 17.5f), V(32.0f, roofY - 0.05f, 17.7f));
            Dress(_tube, V(35.0f, roofY - 0.12f, 20.5f), V(GateU1, roofY - 0.05f, 20.7f));
            // The light and the zone share the "processing" key, and the zone spans the interior
            // from 11.5 up to the roof.
            AddLight("processing", SwingLairKit.Point(_dress, V(GateU0, 16.2f, 19f), new Color(0.95f, 0.97f, 1f), 1.3f, 12f, "Processing"), V(GateU0, 12f, 19f), PU1, false);
            AddZone("processing", V(22f, 11.5f, 12.3f), V(39.7f, roofY, 25.7f));
        }
    }
}
