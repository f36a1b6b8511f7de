/*
 * Builds the left and right truck cab doors in one loop over two sides, where the sign sx mirrors
 * every x coordinate across the centerline. Each side defines three parts through Part: an
 * interior trim card, a steel shell and an impact beam, each drawn by its own mesh callback. All
 * three get the same mount name, so the pieces of one door share that mount.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort {
    public static partial class SwingAnatomyCar {
        // ── Cab doors: card in a steel shell; dash lip, sill. ──
        static void TruckDoors(Ctx c) {
            // -1 builds the left door and +1 the right; the mount and side names on the next lines
            // are chosen from this sign.
            float[] sides = { -1f, 1f };
            for (int s = 0; s < sides.Length; s++) {
                float sx = sides[s];
                string mount = sx < 0f ? "CabDoorL" : "CabDoorR";
                string side = sx < 0f ? "L" : "R";
                float hi = 10.69f, lo = 3.51f;
                // zc is the door's middle along z and len its span: with hi 10.69 and lo 3.51, zc
                // = 7.1 and len = 7.18.
                float zc = (hi + lo) * 0.5f, len = hi - lo;
                Seen(Part("doorTrim" + side, SwingAnatomy.Kind.DoorPanel, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Plastic, 7, V(sx * 6.6f, 10.50f, zc), V(SubR, 4.4f, len), false,
                new Action<AnatomyMesh>((m) => {
                    // Lengths here are trimmed (len - 0.06, len - 0.1, len - 1.4) so each layer
                    // sits inside the door's z span.
                    m.Col(Tone.Plastic).RBox(V(sx * 6.72f, 10.55f, zc), V(0.36f, 4.1f, len - 0.06f), 0.10f, 2);
                    m.Col(Tone.DashPlastic).RBox(V(sx * 6.62f, 12.55f, zc), V(0.50f, 0.36f, len - 0.1f), 0.14f, 2);
                    m.Col(Tone.Fabric).RBox(V(sx * 6.52f, 11.0f, zc), V(0.06f, 1.4f, len - 1.4f), 0.03f, 1);
                    m.Col(Tone.FabricDark).RBox(V(sx * 6.35f, 11.6f, 6.2f), V(0.8f, 0.5f, 3.6f), 0.18f, 2);       // armrest
                    m.Col(Tone.Black).RBox(V(sx * 6.1f, AxleF, 5.4f), V(0.24f, 0.14f, 1.0f), 0.05f, 1);             // latch bar
                    m.Col(Tone.Chrome).RBox(V(sx * 6.5f, 11.9f, hi - 1.4f), V(0.1f, 0.18f, 0.7f), 0.04f, 1);
                    m.Col(Tone.DashPlastic).RBox(V(sx * 6.45f, 9.3f, zc), V(0.4f, 0.8f, len * 0.6f), 0.08f, 2);     // sill
                    Vector3 hp = V(sx * 6.52f, 9.9f, hi - SubR);
                    // The offset -sx * 0.06 always points toward the centerline, so the grip faces
                    // the cab interior on either side.
                    m.Col(Tone.Black).Cyl(hp, hp + V(-sx * 0.06f, 0f, 0f), 0.6f, 16, true);                          // grip
                }), null), new[] { "DoorCard", "Armrest" }).mount = mount;
                SwingAnatomy.PartDef shl = Part("doorShell" + side, SwingAnatomy.Kind.DoorPanel, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 22, V(sx * 6.98f, 10.5f, zc), V(0.5f, 4.3f, len), false,
                    new Action<AnatomyMesh>((m) => {
                        m.Col(Tone.Ecoat).Box(V(sx * 6.94f, 10.55f, zc), V(0.06f, 4.0f, len - 0.04f));
                        // Col is set once on the line above, so this box and the next two reuse
                        // that tone; the end plates sit 0.04, half their 0.08 depth, inside hi and
                        // lo.
                        m.Box(V(sx * 7.02f, 8.51f, zc), V(0.22f, 0.10f, len - 0.04f));
                        m.Box(V(sx * 7.02f, 10.55f, hi - 0.04f), V(0.22f, 4.0f, 0.08f));
                        m.Box(V(sx * 7.02f, 10.55f, lo + 0.04f), V(0.22f, 4.0f, 0.08f));
                        m.Col(Tone.Steel);
                        // Two blocks at heights 12 and 9.4, placed just beyond the hi end.
                        foreach (float y in new[] { 12f, 9.4f }) m.RBox(V(sx * 7.05f, y, hi + 0.08f), V(0.40f, 0.55f, 0.22f), 0.05f, 1);
                        m.Col(Tone.DarkSteel).RBox(V(sx * 7.02f, 11.0f, lo + 0.16f), V(0.3f, 0.7f, 0.28f), 0.05f, 1); // latch
                    }), null);
                shl.mount = mount; shl.stands = 55f;
                // beltline impact beam
                SwingAnatomy.PartDef bm = Part("doorBeam" + side, SwingAnatomy.Kind.Other, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Metal, 4, V(sx * 7.04f, 10.0f, zc), V(0.3f, 0.6f, len - 0.4f), false,
                    new Action<AnatomyMesh>((m) => {
                        AnatomyMesh b = m.Col(Tone.Steel);
                        // The three points run from 0.3 inside hi to 0.3 inside lo and bulge
                        // outward to x 7.05 at zc.
                        b.SweepTube(new System.Collections.Generic.List<Vector3>{ V(sx * 7.03f, 10.6f, hi - 0.3f), V(sx * 7.05f, 10.1f, zc), V(sx * 7.03f, 9.7f, lo + 0.3f) }, 0.12f, 0.09f, 10);
                    }), null);
                bm.mount = mount; bm.stands = 70f;
            }
        }
    }
}
