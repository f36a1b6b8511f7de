/*
 * Builds the interior parts of the ambulance and the bus, and starts a boat plan whose hull frames
 * and plates are cut from sampled cross-sections. Each interior part is registered through Part
 * with a name, classification tags, a number, a centre and size box, and a callback that draws
 * into an AnatomyMesh. Several parts also pass a second, plainer callback made of a few boxes, and
 * Seen ties that part to one or more display strings. MakeBoat stores its context in _c for the
 * three boat steps and clears it in a finally block. HullFrame and HullPlate turn samples of h.In
 * into closed outlines and extrude them across the hull.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    using Kind = SwingAnatomy.Kind;
    using Sys = SwingAnatomy.Sys;
    using Stuff = SwingAnatomy.Stuff;
    using Section = SwingAnatomy.Section;

    /// <summary>
    /// Interior parts of the ambulance and the bus, and the boat plan with its hull frames and plates.
    /// </summary>
    public static partial class SwingAnatomyCar
    {
        // ===================== AMBULANCE INTERIOR =====================

        static void AmbulanceInside(Ctx c)
        {
            MovedSeats(
                -3.4f,
                V(0, -SubR, 4.2f),
                6.6f,
                10f);
            CabFittings(V(0, 11.2f, 14f), V(12.6f, 0.3f, 1f),
                        V(-3.4f, 12.65f, 12.2f));

            // The lining and the floor share lz so both boxes are centred on the same z. A length
            // of 28.7 around -8.75 spans -23.1 to 5.6, and the lining's rear corner uses the same
            // -23.1.
            float lz = -8.75f;
            Part("boxLining", Kind.Shell, Sys.Cabin, Stuff.Plastic, Section.Plastic, 70f,
                V(0, 12.125f, lz), V(15.1f, 13.85f, 28.7f), false,
                (m) => {
                    m.Col(Tone.White);
                    // The corners match the part box: x ±7.55 is half of 15.1, and y runs from 5.2
                    // to 19.05, which is 13.85 tall and centred on 12.125.
                    Lining(m, V(-7.55f, 5.2f, -23.1f), V(7.55f, 19.05f, 6.1f), 0.3f);

                    // Medical strip lights in the ceiling running down the box.
                    m.Col(Tone.Lamp);
                    // Each of the three z positions gets a lamp on both sides at x ±3.2, giving
                    // six strips. The two plastic squares at -14 and -6 sit on the centreline
                    // between neighbouring strips.
                    float[] strips = { -18f, -10f, -2f };
                    foreach (float xx in strips)
                        foreach (float side in new float[] { -1f, +1f })
                            m.RBox(V(side * 3.2f, 18.69f, xx), V(1.6f, 0.12f, 4f), 0.05f, 1);
                    m.Col(Tone.Plastic);
                    foreach (float xx in new float[] { -14f, -6f })
                        m.RBox(V(0f, 18.69f, xx), V(2.4f, 0.12f, 2.4f), 0.1f, 1);

                    // Internal rails along the ceiling.
                    m.Col(Tone.Chrome);
                    // The rail runs the length at x SubR. The loop below adds a drop at each end
                    // rising to 18.75, just above the strip lights at 18.69.
                    m.Cyl(V(SubR, 17.65f, -21.5f), V(SubR, 17.65f, 3.6f), 0.14f, 8, true);
                    foreach (float xx in new float[] { -21.5f, 3.6f })
                        m.Cyl(V(SubR, 17.65f, xx), V(SubR, 18.75f, xx), 0.1f, 6, true);

                    // Inspection panel into the bay.
                    m.Col(Tone.Plexi);
                    m.Box(V(-2.4f, 13.2f, 5.85f), V(3.6f, RailX, 0.1f));
                }).stands = 30f;

            // Floor
            Part("boxFloor", Kind.Floor, Sys.Cabin, Stuff.Wood, Section.Wood, 90f,
                V(0, 4.9f, lz), V(15.1f, 0.9f, 28.7f), false, (m) => {
                // The layers stack upward. The wood spans y 4.55 to 5.15, the rubber sheet at 5.18
                // covers 5.15 to 5.21, and the chrome tracks at 5.26 with height 0.12 rest on the
                // rubber.
                m.Col(Tone.Wood).Box(V(0, 4.85f, lz), V(15.1f, 0.6f, 28.7f));
                m.Col(Tone.Rubber).Box(V(0, 5.18f, lz), V(15f, 0.06f, 28.6f));
                // Floor tracks.
                m.Col(Tone.Chrome);
                // The tracks are 22.7 long and centred at lz - 2, so they run from z -22.1 to 0.6,
                // shorter than the floor at the head end.
                foreach (float xx in new float[] { -3.8f, -0.4f })
                    m.Box(V(xx, 5.26f, lz - 2f), V(0.5f, 0.12f, 22.7f));
            }).stands = 60f;

            // ---- Medical cots --------------------------------------------------
            float cx = -2.1f;
            float cz0 = -21.1f;
            // cz1 is -21.1 + 13.2 = -7.9, so the cot frame is 13.2 long. Every cot coordinate
            // below is taken from cx, cz0, cz1 and cy.
            float cz1 = cz0 + 13.2f;
            float cy = 9.6f;

            // The box is derived from the drawn extents. Its centre y is (5.2 + 12.1) / 2 = 8.65,
            // its height is 12.4 - 5.2 = 7.2, and its length 13.8 adds 0.6 to the frame.
            Part("cot", Kind.Bench, Sys.Cabin, Stuff.Alloy, Section.Alloy, 60f,
                V(cx, (5.2f + cy + 2.5f) * 0.5f, (cz0 + cz1) * 0.5f),
                V(4.6f, (cy + 2.8f) - 5.2f, cz1 - cz0 + 0.6f), false, (m) => {
                m.Col(Tone.Alloy);
                foreach (float side in new float[] { -1f, +1f })
                {
                    // The two side frames land at x -3.8 and -0.4, the same x values as the two
                    // floor tracks.
                    float xx = cx + side * 1.7f;
                    // braced frame
                    m.Cyl(V(xx, cy, cz0), V(xx, cy, cz1), 0.16f, 8, true);
                    // This diagonal and the next one run from the top rail down to y 5.9 in
                    // opposite directions, forming an X brace on each side.
                    m.Cyl(V(xx, cy, cz0 + 1.2f), V(xx, 5.9f, cz1 - 3.0f), 0.13f, 8, true);
                    m.Cyl(V(xx, cy, cz1 - 1.2f), V(xx, 5.9f, cz0 + 3.0f), 0.13f, 8, true);
                    // The side rail sits 0.35 further out and 1.0 higher than the frame. The loop
                    // below adds short posts joining it back down at both of its ends.
                    m.Cyl(V(xx + (side * 0.35f), cy + 1.0f, cz0 + 2f), V(xx + (side * 0.35f), cy + 1.0f, cz1 - 3f), 0.10f, 8, true);
                    foreach (float zz in new float[] { cz0 + 2f, cz1 - 3f })
                        m.Cyl(V(xx + (side * 0.35f), cy + 1.0f, zz), V(xx, cy, zz), 0.09f, 6, true);
                    // Colour is switched to black for each castor and then back to alloy. Without
                    // the reset, the second side's frame would be drawn in black.
                    foreach (float zz in new float[] { cz1 - 3.2f, cz0 + 3.2f }) // castors
                    {
                        m.Col(Tone.Black);
                        // The castor axle lies across x with radius 0.42 around y 5.65, so its
                        // lowest point is about 5.23, at the top of the floor rubber.
                        m.Cyl(V(xx - 0.2f, 5.65f, zz), V(xx + 0.2f, 5.65f, zz), 0.42f, 10, true);
                        m.Col(Tone.Alloy);
                    }
                }
                // cross frames
                foreach (float zz in new float[] { cz0, cz1, (cz0 + cz1) * 0.5f })
                    m.Cyl(V(cx - 1.7f, cy, zz), V(cx + 1.7f, cy, zz), 0.13f, 8, true);

                // Base board + mattress slab on it
                m.Col(Tone.Black).Box(V(cx, 5.9f, (cz0 + cz1) * 0.5f), V(3.6f, 0.2f, (cz1 - cz0) - 5.6f));
                // The flat mattress, centred at cz0 + 4.2 and 8.2 long, covers z -21.0 to -12.8.
                // The tilted back section at cz1 - 2.4 covers the rest.
                m.Col(Tone.Blue).RBox(V(cx, cy + 0.5f, cz0 + 4.2f), V(3.4f, 0.8f, 8.2f), 0.3f, 2);
                // back section propped up
                m.RBox(V(cx, cy + 1.8f, cz1 - 2.4f), V(3.4f, 0.8f, 5.0f), 0.3f, Quaternion.Euler(-28f, 0, 0), 2);

                // Panel across the head end.
                m.Col(Tone.Alloy);
                // The plate's corners climb from cy + 0.2 at cz1 - 4.6 to cy + RailX at cz1 - 0.2,
                // giving a sloped panel 0.14 thick.
                m.Plate(V(cx - 1.6f, cy + 0.2f, cz1 - 4.6f), V(cx + 1.6f, cy + 0.2f, cz1 - 4.6f),
                        V(cx + 1.6f, cy + RailX, cz1 - 0.2f), V(cx - 1.6f, cy + RailX, cz1 - 0.2f), 0.14f);
                m.Col(Tone.Webbing);
                foreach (float zz in new float[] { cz0 + RailX, cz0 + 6.2f }) // restraint straps
                    m.Box(V(cx, cy + 0.94f, zz), V(3.5f, 0.06f, 0.4f));
            }).stands = 45f;

            // ---- Squad bench ---------------------------------------------------
            float bx0 = 3.95f, bx1 = 3.95f + 3.3f;
            // bz0 is -22.1, so the bench spans 14 in z, from -22.1 to -8.1.
            float bz0 = -21.1f - 1.0f, bz1 = -8.1f;
            float by = 9.0f;

            // The centre x is (3.95 + 7.25) / 2 = 5.6. The width and length add 0.4 to the bench
            // extents.
            Part("squadBench", Kind.Bench, Sys.Cabin, Stuff.Foam, Section.Foam, 55f,
                V((bx0 + bx1) * 0.5f, 10.1f, (bz0 + bz1) * 0.5f),
                V(bx1 - bx0 + 0.4f, 9.8f, bz1 - bz0 + 0.4f), false, (m) => {
                // cabinet base
                m.Col(Tone.White).Shell(
                    V((bx0 + bx1) * 0.5f, (5.2f + by) * 0.5f, (bz0 + bz1) * 0.5f),
                    V(bx1 - bx0, by - 5.2f, bz1 - bz0), 0.12f, 0.16f, Quaternion.identity, 1);
                m.Col(Tone.Plastic);
                // These values are z positions despite the loop variable's name. The dividers at
                // bz0 + 4.6 and bz0 + 9.3 fall in the gaps between the three seats placed below.
                foreach (float xx in new float[] { bz0 + 4.6f, bz0 + 9.3f })
                    m.Box(V((bx0 + bx1) * 0.5f, (5.2f + by) * 0.5f, xx),
                          V(bx1 - bx0 - 0.3f, (by - 5.2f) - 0.3f, 0.12f));

                // Three independent clamshell half-seats
                for (int i = 0; i < 3; i++)
                {
                    // Seats start at bz0 + 0.2, + 4.8 and + 9.4 and are each 4.4 long, so seat 0
                    // covers 0.2–4.6 and the last ends at 13.8, inside the 14-long base.
                    float z0s = bz0 + 0.2f + i * 4.6f;
                    float z1s = z0s + 4.4f;

                    // Clamshell seat shell
                    var seatRings = new List<Vector3[]>();
                    // tts places each ring from bx1 - 0.1 (t 0) to bx0 + 0.1 (t 1), and dds lowers
                    // the cushion top at that ring. For example, k = 0 gives x 7.15 and a top of
                    // by + 0.9, while k = 2 and 3 give the full by + 1.1.
                    float[] tts = { 0.00f, 0.05f, 0.40f, 0.80f, 0.96f, 1.00f };
                    float[] dds = { 0.20f, 0.05f, 0.00f, 0.00f, 0.08f, 0.30f };
                    for (int k = 0; k < tts.Length; k++)
                    {
                        float tk = Mathf.Lerp(bx1 - 0.1f, bx0 + 0.1f, tts[k]);
                        float yk = by + 1.1f - dds[k];
                        // Each ring has seven points. Two lie on the base at y by, and five trace
                        // the cushion's cross-section in z. The outermost pair flares out by dds *
                        // 0.2, so the edges widen where the cushion drops.
                        seatRings.Add(new Vector3[] {
                            V(tk, by,        z0s + 0.1f),
                            V(tk, by,        z1s - 0.1f),
                            V(tk, yk - 0.1f, z1s - 0.05f + (dds[k] * 0.2f)),
                            V(tk, yk,        z1s - 0.4f),
                            V(tk, yk - 0.06f,(z0s + z1s) * 0.5f),
                            V(tk, yk,        z0s + 0.4f),
                            V(tk, yk - 0.1f, z0s + 0.05f - (dds[k] * 0.2f))
                        });
                    }
                    m.Col(Tone.Blue).Loft(seatRings, true, true, true);

                    // Half back
                    m.RBox(V(bx1 - 0.45f, by + 3.6f, (z0s + z1s) * 0.5f), V(0.7f, 4.4f, 4.2f), 0.25f, 2);
                    m.Col(Tone.Webbing);
                    m.Box(V(bx0 + 1f, by + 1.14f, (z0s + z1s) * 0.5f), V(2f, 0.06f, 0.30f));
                }
            }).stands = 40f;

            // ---- Attendant's folding seat near the head end --------------------
            Part("attendantSeat", Kind.Seat, Sys.Cabin, Stuff.Foam, Section.Foam, 24f,
                V(cx, 10.4f, 2.2f), V(3.9f, 10f, 5f), false,
                (m) => SeatMirrored(m, new SeatAt {
                x0 = cx, ct = 8.4f, zFront = 0.2f, zBack = 3.7f, backZ = 4.4f,
                topY = 13.3f, headY = 14.1f, headZ = 4.6f,
                floorY = 5.2f, hw = 1.75f, lean = 6f })).stands = 20f;

            // ---- Cabinets along the wall --------------------------------------
            float wx = -7.25f;
            // Three cabinets are spaced 6.8 apart starting at z -22.5, each 6.4 long, leaving a
            // 0.4 gap between them.
            Part("cabinets", Kind.Shelf, Sys.Cabin, Stuff.Plastic, Section.Plastic, 60f,
                V(wx + 1.4f, 15.6f, -12.3f), V(3.2f, 7f, 21f), false, (m) => {
                for (int i = 0; i < 3; i++)
                {
                    float z0 = -22.5f + i * 6.8f, z1 = z0 + 6.4f, zc = (z0 + z1) * 0.5f;
                    m.Col(Tone.White).Shell(V(wx + 1.35f, 15.6f, zc), V(2.7f, 6.2f, 6.4f), 0.1f, 0.12f, Quaternion.identity, 1);
                    m.Box(V(wx + 1.35f, 15.6f, zc), V(2.5f, 0.12f, 6.2f));
                    // doors
                    m.Col(Tone.Plexi).Box(V(wx + 2.72f, 15.6f, zc - 1.6f), V(0.06f, 5.8f, 3.1f));
                    m.Box(V(wx + 2.66f, 15.6f, zc + 1.5f), V(0.06f, 5.8f, 3.1f));
                    // trays inside
                    m.Col(i % 2 == 0 ? Tone.Blue : Tone.White);
                    m.Box(V(wx + 1.2f, 13.6f, zc - 1.5f), V(1.8f, 1.4f, 2.4f));
                    m.Col(Tone.Cargo);
                    m.Box(V(wx + 1.1f, 17.0f, zc + 1.2f), V(1.6f, 1.6f, 2.8f));
                    m.Col(Tone.Red);
                    m.RBox(V(wx + 1.3f, 13.5f, zc + 1.6f), V(1.6f, 1.2f, 2.0f), 0.3f, 2);
                }
            }).stands = 30f;

            // ---- Oxygen cylinder at the head end -------------------------------
            Vector3 ox = V(-6.15f, 5.4f, 4.0f);
            // The part is centred 4.6 above the bottle base ox, and the last argument is true
            // here, unlike the other parts in this method.
            Part("oxygen", Kind.Other, Sys.Cabin, Stuff.Steel, Section.Metal, 40f,
                ox + new Vector3(0, 4.6f, 0), V(2.4f, 9.6f, 2.4f), true, (m) => {
                Bottle(m, ox, Vector3.up, 0.95f, 7.8f, Tone.Green, Tone.White);
                m.Col(Tone.Chrome);
                // Two chrome bands are placed at heights 2 and 5.6 up the bottle.
                foreach (float h in new float[] { 2f, 5.6f })
                    m.Torus(ox + new Vector3(0, h, 0), Vector3.up, 1.0f, 0.08f, 16, 5);
                m.Col(Tone.Steel).RBox(ox + new Vector3(0, 8.9f, 0.4f), V(0.6f, 0.7f, 0.5f), 0.1f, 1); // valve
                // hose toward the wall
                m.Col(Tone.Hose).Sweep(new List<Vector3> {
                    ox + new Vector3(0, 9.0f, 0.6f),
                    ox + new Vector3(0.6f, 10.4f, 0.8f),
                    ox + new Vector3(0.4f, 10.4f, -2f),
                    V(-7.15f, 12.0f, -0.4f)}, 0.08f, 6, true, null);
            }).stands = 35f;

            // ---- Monitor on its arm --------------------------------------------
            Vector3 mo = V(-6.35f, 11.2f, -6f);
            Part("monitor", Kind.Other, Sys.Electrical, Stuff.Plastic, Section.Dash, 9f,
                mo, V(2.4f, 2.6f, 3f), false, (m) => {
                m.Col(Tone.Steel).Box(mo + new Vector3(-0.7f, -1.1f, 0), V(1.0f, 0.24f, 1.6f)); // arm
                m.Box(mo + new Vector3(-0.85f, -0.4f, 0), V(0.2f, 1.4f, 0.5f));
                m.Col(Tone.Yellow).RBox(mo, V(1.2f, 2.0f, 2.6f), 0.2f, 2);
                m.Col(Tone.Gauge).Box(mo + new Vector3(0.62f, 0.15f, 0), V(0.06f, 1.1f, 1.7f));
                m.Col(Tone.Black).Box(mo + new Vector3(0, 1.12f, 0), V(0.5f, 0.3f, 1.5f));
            }).stands = 8f;
        }

        /// <summary>
        /// Builds the seat facing the other way. ax is the midpoint of zFront and zBack, and each z
        /// field is reflected as ax - value. The seat is then drawn into a temporary mesh with the
        /// same Detail, baked, and added with a transform: shift by -x0, rotate 180° about y, then
        /// shift by (x0, 0, ax), all after m.CurrentFrame. The rotation negates z, so each
        /// reflected z returns to its original place but faces the opposite way. For example, with
        /// zFront 0.2 and zBack 3.7, ax is 1.95 and rv.zFront is 1.75; -1.75 + 1.95 gives back 0.2.
        /// backZ 4.4 becomes -2.45 and maps back to 4.4.
        /// </summary>
        static void SeatMirrored(AnatomyMesh m, SeatAt at)
        {
            float ax = (at.zFront + at.zBack) * 0.5f;
            SeatAt rv = at;
            rv.zFront = ax - at.zFront; rv.zBack = ax - at.zBack;
            rv.backZ = ax - at.backZ;   rv.headZ = ax - at.headZ;
            var tmp = new AnatomyMesh { Detail = m.Detail };
            Seat(tmp, rv, Tone.FabricDark, Tone.Fabric, 0.3f);
            m.Add(tmp.Bake(), m.CurrentFrame * Matrix4x4.Translate(V(at.x0, 0, ax))
                * Matrix4x4.Rotate(Quaternion.Euler(0f, 180f, 0f)) * Matrix4x4.Translate(V(-at.x0, 0, 0)));
        }

        // ===================== BUS INTERIOR =====================

        static void BusInside(Ctx c)
        {
            // ---------------- Driver seat -----------------------------------------
            SeatAt ds = new SeatAt {
                x0 = -5.07f,
                ct = 10.9512005f,
                zFront = 33.5972f, zBack = 30.420002f, backZ = 29.6088f,
                topY = 15.886f, headY = 16.764801f,
                headZ = 29.2708f, floorY = 6.422f, hw = 1.65f, lean = 8f };

            // The box height is headY - 6.422 plus 1.0, where 6.422 is the floor level reused by
            // the dash, benches and guard seat.
            Seen(Part("seatDriver", Kind.Seat, Sys.Cabin, Stuff.Foam, Section.Foam, 26f,
                V(ds.x0, (6.422f + ds.headY) * 0.5f, 31.434002f),
                V(3.8f, (ds.headY - 6.422f) + 1.0f, 4.4f), false,
                (m) => Seat(m, ds, Tone.FabricDark, Tone.Fabric, 0.36f),
                (m) => {
                    // The second callback, which sits in the slot named far: elsewhere, draws only
                    // two blocks. One is the cushion below ct, and the other is the back spanning
                    // ct to topY at backZ + 0.4.
                    m.Col(Tone.FabricDark).Box(V(ds.x0, ds.ct - 0.6f, (ds.zFront + ds.zBack) * 0.5f), V(3.3f, 1.2f, 3f));
                    m.Box(V(ds.x0, (ds.ct + ds.topY) * 0.5f, ds.backZ + 0.4f), V(3.3f, ds.topY - ds.ct, 0.9f));
                }), "Driver seat", "Driver seat back");

            // ---------------- Dash ------------------------------------------------
            float dz0 = 35.828003f, dz1 = 38.870003f; // reaches ahead of the seat
            float dTop = 9.3288f;
            // dx equals the driver seat's x0, so the visor and dials below sit straight ahead of
            // the driver.
            float dx = -5.07f;

            Seen(Part("dash", Kind.Dash, Sys.Cabin, Stuff.Plastic, Section.Dash, 30f,
                V(0f, (6.422f + dTop) * 0.5f + 0.8f, (dz0 + dz1) * 0.5f),
                V(17.238f, (dTop - 6.422f) + 2.4f, dz1 - dz0 + 0.8f),
                false, (m) => {
                // dash shell, lofted across the width
                var sections = new List<Vector3[]>();
                // There are four sections, an outer and an inner pair on each side. The taper of
                // 0.2 applies only where |wx| exceeds 8.119, so only the two outermost sections
                // are lowered, which bevels the ends.
                float[] ws = { -8.199f, -8.019f, +8.019f, +8.199f };
                foreach (float wx in ws)
                {
                    float taper = Mathf.Abs(wx) > 8.119f ? 0.2f : 0f;
                    // The profile goes from the bottom at the dz1 face, up and over the top, then
                    // down the dz0 face, which is the face nearer the driver seat.
                    sections.Add(new Vector3[] {
                        V(wx, 6.522f, dz1 - 0.1f),
                        V(wx, dTop - 0.5f - taper, dz1 - 0.1f),
                        V(wx, dTop - taper,        dz1 - 0.6f),
                        V(wx, dTop + 0.05f - taper, dz0 + 0.4f),
                        V(wx, dTop - 0.5f - taper, dz0),
                        V(wx, 9.022f, dz0 + 0.25f),
                        V(wx, 6.522f, dz0 + 0.6f),
                    });
                }
                m.Col(Tone.DashPlastic).Loft(sections, true, true, false);

                // Top roll / visor strip
                m.Col(Tone.DashPlastic).RBox(V(dx, dTop + 0.5f, dz0 + 0.6f), V(3.6f, 1.0f, 1.3f), 0.3f, 2);

                // Instrument cowl + three round dials
                foreach (float off in new float[] { -1f, 0f, +1f })
                {
                    // The dials sit at dx - 1, dx and dx + 1, just in front of the dz0 face.
                    Vector3 cnt = V(dx + off, dTop + 0.42f, dz0 - 0.08f);
                    m.Col(Tone.Chrome).Torus(cnt, Vector3.forward, 0.4f, 0.05f, 16, 5);
                    // The gauge face spans from 0.06 to 0.02 behind each bezel centre, so it sits
                    // inside the chrome torus.
                    m.Col(Tone.Gauge).Cyl(cnt + new Vector3(0, 0, 0.06f), cnt + new Vector3(0, 0, 0.02f), 0.38f, 16, true);
                    m.Col(Tone.Needle).Box(cnt + new Vector3(0.12f, 0.06f, 0), V(0.3f, 0.04f, 0.03f));
                }
                // Switch panel with a row of mushroom switches
                m.Col(Tone.Black).Box(V(2.7040002f, dTop - 0.3f, dz0 + 0.1f), V(2.4f, 0.9f, 0.3f));
                m.Col(Tone.Chrome);
                // Six switches are placed at x 1.704 + 0.4i, from 1.704 to 3.704, centred on the
                // panel at 2.704.
                for (int i = 0; i < 6; i++)
                    m.Box(V(1.7040002f + i * 0.4f, dTop - 0.3f, dz0 - 0.08f), V(0.12f, 0.3f, 0.12f));
                // Red handle
                m.Col(Tone.Red).Cyl(V(5.7460003f, dTop + 0.02f, dz0 + 0.5f),
                                V(5.7460003f, dTop + 0.9f, dz0 + 0.3f), 0.10f, 8, true);
                // Climate panel
                m.Col(Tone.Gauge).Box(V(1.014f, dTop - 1.2f, dz0 + 0.1f), V(1.4f, 0.6f, 0.2f));
            }, far: (m) => {
                // dash is opaque
                m.Col(Tone.DashPlastic).Box(V(0, (6.422f + dTop) * 0.5f, (dz0 + dz1) * 0.5f),
                                        V(16.438002f, dTop - 6.422f, dz1 - dz0));
            }), "Dash");

            // ---------------- Cage benches + guards' bench ------------------------
            BusBench("cageBenches", 6.2192f, 8.213401f,
                -29.068f, 19.604f, 9.3288f, "Bench");
            // Per BusBench's arithmetic, this bench is 8.112 long and gets 3 legs and 2 rail loops
            // per side.
            BusBench("guardBenches", 4.732f, 8.213401f,
                -38.532005f, -30.420002f, 9.3288f, "Guards' bench");

            // ---------------- Guard seat ------------------------------------------
            float gx0 = 1.3520001f, gx1 = 5.07f;
            float gz0 = 21.970001f, gz1 = 25.35f;
            float gy = 9.464f;

            Seen(Part("guardSeat", Kind.Seat, Sys.Cabin, Stuff.Steel, Section.Metal, 14f,
                V((gx0 + gx1) * 0.5f, (6.422f + gy + 2f) * 0.5f, (gz0 + gz1) * 0.5f),
                V(gx1 - gx0 + 0.4f, (gy - 6.422f) + 2.4f, gz1 - gz0 + 0.6f), false, (m) => {
                // gc and zc are the centres of the seat's x and z extents, shared by the column,
                // the base and the cushion.
                float gc = (gx0 + gx1) * 0.5f, zc = (gz0 + gz1) * 0.5f;
                m.Col(Tone.DarkSteel);
                m.Cyl(V(gc, 6.422f, zc), V(gc, gy - 0.4f, zc), 0.3f, 12, true);
                // pedestal
                m.Lathe(V(gc, 6.422f, zc), Vector3.up, new Vector2[] {
                    new Vector2(0, 0), new Vector2(SubR, 0), new Vector2(1.1f, 0.15f), new Vector2(0, 0.15f)},
                    16, false, 0f, Mathf.PI * 2f);
                m.Col(Tone.FabricDark).RBox(V(gc, gy - 0.2f, zc), V(gx1 - gx0, 0.4f, gz1 - gz0), 0.15f, 2);
                // backrest
                m.RBox(V(gc, gy + 1.4f, gz1 - 0.2f), V(gx1 - gx0 - 0.2f, 2.6f, 0.4f), 0.15f, Quaternion.Euler(-8f, 0, 0), 2);
            }, far: (m) => {
                m.Col(Tone.FabricDark).Box(V((gx0 + gx1) * 0.5f, (6.422f + gy) * 0.5f,
                    (gz0 + gz1) * 0.5f), V(gx1 - gx0, gy - 6.422f, gz1 - gz0));
            }), "Guard seat");
        }

        /// <summary>
        /// Draws one bench on each side of x = 0, reaching from xIn out to xWall, between z0 and
        /// z1. The number passed to Part is 40 plus 4 per unit of length. For cageBenches, the
        /// length is 48.672, which gives 234.688, 13 legs and 14 rail loops per side.
        /// </summary>
        static void BusBench(string name, float xIn, float xWall, float z0, float z1, float top, string hides)
        {
            float floor = 6.422f;
            float len = z1 - z0;
            float zc = (z0 + z1) * 0.5f;

            Seen(Part(name, Kind.Bench, Sys.Cabin, Stuff.Steel, Section.Metal, 40f + len * 4f,
                V(0f, (floor + top + 3f) * 0.5f, zc),
                V(xWall * 2f, (top - floor) + 3.4f, len + 0.4f), false, (m) => {
                // Every x value is multiplied by side, so the -1 pass mirrors the +1 pass across
                // the centreline.
                foreach (float side in new float[] { -1f, +1f })
                {
                    float xi = side * xIn, xw = side * xWall;
                    // cx and w are the centre and width of the span between the inner edge and the
                    // wall, for example 7.2163 and 1.9942 for the cage benches.
                    float cx = (xi + xw) * 0.5f, w = Mathf.Abs(xw - xi);

                    // seat slab
                    m.Col(Tone.Steel).Box(V(cx, top - 0.18f, zc), V(w, 0.12f, len));
                    // seat tube
                    m.Cyl(V(xi + side * 0.08f, top - 0.2f, z0), V(xi + side * 0.08f, top - 0.2f, z1), 0.13f, 8, true);
                    // seat fabric
                    m.Col(Tone.FabricDark).RBox(V(cx + side * 0.1f, top - 0.04f, zc), V(w - 0.3f, 0.2f, len - 0.2f), 0.08f, 1);
                    // back plate along the wall
                    m.Col(Tone.Steel).Plate(
                        V(xw - side * 0.15f, top + 0.3f, z0 + 0.1f), V(xw - side * 0.15f, top + 0.3f, z1 - 0.1f),
                        V(xw - side * 0.3f, top + 2.4f, z1 - 0.1f), V(xw - side * 0.3f, top + 2.4f, z0 + 0.1f), 0.12f);
                    // legs to the floor (square tube)
                    int legs = Mathf.Max(2, Mathf.RoundToInt(len / 4.2f) + 1);
                    m.Col(Tone.DarkSteel);
                    for (int i = 0; i < legs; i++)
                    {
                        // The legs are spread evenly and inclusively from 0.4 inside z0 to 0.4
                        // inside z1.
                        float zz = Mathf.Lerp(z0 + 0.4f, z1 - 0.4f, i / (float)(legs - 1));
                        m.Box(V(xi + side * 0.3f, (floor + top - 0.24f) * 0.5f, zz), V(0.24f, (top - 0.24f) - floor, 0.24f));
                        m.Box(V(cx, floor + 0.10f, zz), V(w, 0.12f, 0.3f)); // floor foot
                    }
                    // round foot rail
                    m.Col(Tone.Chrome).Cyl(V(xi + side * 0.2f, floor + 0.7f, z0 + 0.2f), V(xi + side * 0.2f, floor + 0.7f, z1 - 0.2f), 0.1f, 8, true);
                    {
                        // Loops are roughly one per 3.4 of length, with at least two. With guard
                        // benches, 8.112 / 3.4 rounds to 2.
                        int gap = Mathf.Max(2, Mathf.RoundToInt(len / 3.4f));
                        // Each loop sits at (gIdx + 0.5) / gap of the rail span, the centre of
                        // equal bands, so none falls on the rail ends.
                        for (int gIdx = 0; gIdx < gap; gIdx++) // loops on the rail
                            m.Torus(V(xi + side * 0.05f, floor + 0.7f, Mathf.Lerp(z0 + 1.0f, z1 - 1.0f, (gIdx + 0.5f) / gap)),
                                    Vector3.forward, 0.28f, 0.06f, 12, 5);
                    }
                }
            }, far: (m) => {
                // a plain steel block per side
                foreach (float side in new float[] { -1f, +1f })
                {
                    float xi = side * xIn, xw = side * xWall;
                    m.Col(Tone.Steel).Box(V((xi + xw) * 0.5f, (floor + top) * 0.5f, zc),
                        V(Mathf.Abs(xw - xi), top - floor, len));
                }
            }), new string[] { hides }).stands = 160f;
        }

        // ===================== BOAT =====================

        public static SwingAnatomy.Plan MakeBoat(HullData h)
        {
            // The plan's k string is formed by appending h.kind to "boat ".
            var ctx = new Ctx { plan = new SwingAnatomy.Plan(), k = "boat " + h.kind, bs = Vector3.one * 6.76f };
            ctx.plan.family = SwingAnatomy.Family.Boat;
            ctx.plan.rootLift = Vector3.zero;
            ctx.plan.visualPath = "";
            ctx.plan.cockpitPath = "";
            ctx.plan.hideUnder = "";

            // The three boat steps run while _c holds this context. The finally block resets it
            // even if one of them throws.
            _c = ctx;
            try
            {
                // BoatBones, BoatWorks and BoatBelow run in this fixed order against the same
                // plan.
                BoatBones(h);
                BoatWorks(h);
                BoatBelow(h);
            }
            finally
            {
                _c = null;
            }
            return ctx.plan;
        }

        // A ring frame across the hull: outer edge at in0, inner edge at in1.
        static void HullFrame(AnatomyMesh m, HullData h, float uu, float in0, float in1, float depth, float tTop = 1f)
        {
            // The capacity of 44 matches four edges of 11 samples each.
            var outline = new List<Vector2>(44);

            // outer edge, left side going down then right side going up
            for (int s = 10; s >= 0; s--)
            {
                // The outer edge is sampled at 11 steps of s / 10 times tTop, so a tTop below 1
                // stops the frame short of the full height. The left side is the mirror, -p.x.
                Vector2 p = h.In(uu, tTop * s / 10f, in0);
                outline.Add(new Vector2(-p.x, p.y));
            }
            for (int s = 0; s <= 10; s++)
            {
                Vector2 p = h.In(uu, tTop * s / 10f, in0);
                outline.Add(new Vector2(p.x, p.y));
            }

            // inner edge back the other way, never crossing the centre line
            for (int s = 10; s >= 0; s--)
            {
                // The inner edge runs back in the opposite direction, closing the ring. Clamping x
                // to at least 0 means an inset wider than the half-width collapses onto the
                // centreline instead of crossing to the other side.
                Vector2 p = h.In(uu, tTop * s / 10f, in1);
                outline.Add(new Vector2(Mathf.Max(0f, p.x), p.y));
            }
            for (int s = 0; s <= 10; s++)
            {
                Vector2 p = h.In(uu, tTop * s / 10f, in1);
                outline.Add(new Vector2(-Mathf.Max(0f, p.x), p.y));
            }

            Dedup(outline);
            // If Dedup leaves fewer than four points, no prism is made.
            if (outline.Count < 4) return;

            // Starting at h.Z(uu) - depth / 2 and extruding depth along forward centres the frame
            // on h.Z(uu). Outline x and y map to world x and y.
            m.Prism(outline, null, V(0f, 0f, h.Z(uu) - depth * 0.5f),
                Vector3.right, Vector3.up, Vector3.forward, depth);
        }

        // A solid bulkhead plate across the hull, optionally with holes.
        static void HullPlate(AnatomyMesh m, HullData h, float uu, float inset, float depth,
            IList<IList<Vector2>> holes = null)
        {
            // The capacity of 26 matches two halves of 13 samples each, taken at s / 12 over the
            // full height.
            var outline = new List<Vector2>(26);
            for (int s = 12; s >= 0; s--)
            {
                Vector2 p = h.In(uu, s / 12f, inset);
                // Both halves clamp x to at least 0, so the outline stays a single solid shape
                // even where the inset passes the centreline.
                outline.Add(new Vector2(-Mathf.Max(0f, p.x), p.y));
            }
            for (int s = 0; s <= 12; s++)
            {
                Vector2 p = h.In(uu, s / 12f, inset);
                outline.Add(new Vector2(Mathf.Max(0f, p.x), p.y));
            }

            Dedup(outline);
            if (outline.Count < 4) return;

            // The holes are passed unchanged to Prism, and the plate is centred on h.Z(uu) the
            // same way as HullFrame.
            m.Prism(outline, holes, V(0f, 0f, h.Z(uu) - depth * 0.5f),
                Vector3.right, Vector3.up, Vector3.forward, depth);
        }
    }
}
