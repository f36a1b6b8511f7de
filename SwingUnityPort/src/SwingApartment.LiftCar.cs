/*
 * Procedurally builds a lift car interior under a given transform and wires its working parts to a
 * SwingApartmentLift. Shell solids are created as separate objects straight away. All other
 * geometry is added to five LiftMesh buffers and only becomes renderers in the Make calls at the
 * end of BuildLiftCar. Every placement goes through a LiftFrame, so the same layout code serves a
 * car opening to side s, n, e or w; wall-relative (along, offset) positions are converted by the
 * frame, and positions set on new transforms are divided by U. Materials, procedural textures and
 * the apartment plan are created once on first use and cached in static fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        /// <summary>Builds the lift car's shell, panelling, floor, ceiling, control
        /// panel, rails, doors and bulb under <paramref name="car"/>; returns the
        /// ceiling light transform.</summary>
        private static Transform BuildLiftCar(Transform car, SwingApartmentLift lift, string side, float w, float d, float carH, float dhCar, float opening, List<int> stops, int floorCount, string[] stopLabels, Color bulbColour)
        {
            // Sides s and n put the opening across x, so the across and depth extents swap between
            // w and d. Sign is +1 for s and e and -1 otherwise; it goes into the frame and into
            // the door leaf position.
            bool acrossX = side == "s" || side == "n";
            float sign = side == "s" || side == "e" ? 1f : -1f;
            float across = acrossX ? w : d;
            float depth = acrossX ? d : w;
            // Inner half-extents: 0.4842 is taken off each side for the shell walls. For example,
            // across 12 gives halfA 5.5158. All panels, tiles and rails stay inside ±halfA and
            // ±halfF.
            float halfA = across * 0.5f - 0.4842f;
            float halfF = depth * 0.5f - 0.4842f;
            float halfOpen = opening * 0.5f;
            LiftFrame fr = new LiftFrame(acrossX, sign, halfA, halfF);

            // shell
            Material reveal = LiftMatReveal();
            // The front wall (f from halfF to depth/2) is built only as two returns and a head,
            // which leaves a gap opening wide and dhCar high for the doorway. The ceiling slab is
            // centred on carH.
            CarSolid(car, fr, "CarFloor", reveal, -across * 0.5f, across * 0.5f, -0.7263f, 0f, -depth * 0.5f, depth * 0.5f);
            CarSolid(car, fr, "CarSide", reveal, -across * 0.5f, -halfA, 0f, carH, -depth * 0.5f, depth * 0.5f);
            CarSolid(car, fr, "CarSide", reveal, halfA, across * 0.5f, 0f, carH, -depth * 0.5f, depth * 0.5f);
            CarSolid(car, fr, "CarBack", reveal, -halfA, halfA, 0f, carH, -depth * 0.5f, -halfF);
            CarSolid(car, fr, "CarCeiling", reveal, -across * 0.5f, across * 0.5f, carH - 0.2421f, carH + 0.2421f, -depth * 0.5f, depth * 0.5f);
            CarSolid(car, fr, "CarReturn", reveal, -halfA, -halfOpen, 0f, carH, halfF, depth * 0.5f);
            CarSolid(car, fr, "CarReturn", reveal, halfOpen, halfA, 0f, carH, halfF, depth * 0.5f);
            CarSolid(car, fr, "CarHead", reveal, -halfOpen, halfOpen, dhCar, carH, halfF, depth * 0.5f);

            // These buffers only collect geometry. Every Box, Tube and WallBox call must come
            // before the Make calls at the end, or that geometry never appears.
            LiftMesh steel = new LiftMesh(0.55f);
            LiftMesh kick = new LiftMesh(0.55f);
            LiftMesh stone = new LiftMesh(0.8f);
            LiftMesh black = new LiftMesh(1f);
            LiftMesh glow = new LiftMesh(1f);

            // wall panels and kick plates
            float ceilY = carH - 0.2421f;
            // Heights stack downward from the car top: the ceiling slab bottom, then a 0.2421
            // ceiling band down to lightY, then the wall panels, which stop LiftRev below that
            // band.
            float lightY = ceilY - 0.2421f;
            float panelTop = lightY - LiftRev;
            float panelBottom = 1.33155f;
            // Walls 0 and 1 run along the depth, wall 2 is the back and wall 3 is the door wall.
            // On wall 3 the panels split around the doorway plus jamb (±(halfOpen+SlabT)), and one
            // panel fills the space above the door head.
            Panels(steel, fr, 0, -halfF, halfF, panelBottom, panelTop, 8.2314005f);
            Panels(steel, fr, 1, -halfF, halfF, panelBottom, panelTop, 8.2314005f);
            Panels(steel, fr, 2, -halfA, halfA, panelBottom, panelTop, 8.2314005f);
            Panels(steel, fr, 3, -halfA, -(halfOpen + SlabT), panelBottom, panelTop, 239.679f);
            Panels(steel, fr, 3, halfOpen + SlabT, halfA, panelBottom, panelTop, 239.679f);
            Panels(steel, fr, 3, -(halfOpen + SlabT), halfOpen + SlabT, dhCar + SlabT + LiftRev, panelTop, 239.679f);
            // Side-wall kick plates are pulled in 0.108945 at each end to clear the corners. On
            // the door wall they stop at the jambs.
            kick.WallBox(fr, 0, -halfF + 0.108945005f, halfF - 0.108945005f, 0.029052f, WallT, 0f, 0.108945005f);
            kick.WallBox(fr, 1, -halfF + 0.108945005f, halfF - 0.108945005f, 0.029052f, WallT, 0f, 0.108945005f);
            kick.WallBox(fr, 2, -halfA, halfA, 0.029052f, WallT, 0f, 0.108945005f);
            kick.WallBox(fr, 3, -halfA, -(halfOpen + SlabT), 0.029052f, WallT, 0f, 0.108945005f);
            kick.WallBox(fr, 3, halfOpen + SlabT, halfA, 0.029052f, WallT, 0f, 0.108945005f);

            // door jambs and head
            float jambBack = halfF - 0.09684f;
            float jambFront = depth * 0.5f - 0.012105f;
            // Each jamb overlaps 0.04842 into the opening and runs up to dhCar+SlabT. The third
            // box is the head between the two jambs.
            steel.Box(fr, halfOpen - 0.04842f, halfOpen + SlabT, 0.029052f, dhCar + SlabT, jambBack, jambFront);
            steel.Box(fr, -(halfOpen + SlabT), -(halfOpen - 0.04842f), 0.029052f, dhCar + SlabT, jambBack, jambFront);
            steel.Box(fr, -(halfOpen - 0.04842f), halfOpen - 0.04842f, dhCar - 0.04842f, dhCar + SlabT, jambBack, jambFront);

            // stone floor tiles
            float tileStart = -halfF;
            // Tiles stop 0.84735 short of the front inner face, which leaves room for the door
            // sill.
            float tileEnd = halfF - 0.84735f;
            // Tile counts round the span to whole 5.8104 modules, with at least one tile. For
            // example, halfA 10 gives 20/5.8104 ≈ 3.44, so 3 tiles each 6.667 wide. Each tile is
            // inset 0.04842 on every side, which leaves a 0.09684 joint between neighbours.
            int tilesA = Mathf.Max(1, Mathf.RoundToInt(2f * halfA / 5.8104f));
            int tilesF = Mathf.Max(1, Mathf.RoundToInt((tileEnd - tileStart) / 5.8104f));
            float tileA = 2f * halfA / tilesA;
            float tileF = (tileEnd - tileStart) / tilesF;
            for (int ia = 0; ia < tilesA; ia++)
            {
                for (int jf = 0; jf < tilesF; jf++)
                {
                    float tileA0 = -halfA + ia * tileA + 0.04842f;
                    float tileF0 = tileStart + jf * tileF + 0.04842f;
                    stone.Box(fr, tileA0, tileA0 + tileA - 0.09684f, 0f, 0.029052f, tileF0, tileF0 + tileF - 0.09684f);
                }
            }

            // door sill
            float sillHalf = halfOpen + SlabT;
            float sillTop = 0.038736f;
            // The sill runs from just past the last tile to 0.4842 beyond the car front. The black
            // strip and three grooves, spaced 0.08*Ft apart, sit on its top.
            steel.Box(fr, -sillHalf, sillHalf, -0.14525999f, sillTop, tileEnd + 0.04842f, depth * 0.5f + 0.4842f);
            black.Box(fr, -halfOpen, halfOpen, sillTop, sillTop + 0.007263f, depth * 0.5f + LiftRev, depth * 0.5f + 0.2421f);
            for (int groove = 0; groove < 3; groove++)
            {
                float grooveF = tileEnd + 0.19368f + groove * 0.08f * Ft;
                black.Box(fr, -halfOpen + 0.2421f, halfOpen - 0.2421f, sillTop, sillTop + 0.004842f, grooveF, grooveF + 0.060525f);
            }

            // ceiling frame and light
            float lampHalf = Mathf.Min(halfA, halfF) * 0.42f;
            float frameHalf = lampHalf + 0.43578002f + LiftRev;
            steel.Box(fr, -halfA + LiftRev, halfA - LiftRev, lightY, ceilY, -halfF + LiftRev, -frameHalf);
            steel.Box(fr, -halfA + LiftRev, halfA - LiftRev, lightY, ceilY, frameHalf, halfF - LiftRev);
            steel.Box(fr, -halfA + LiftRev, -frameHalf, lightY, ceilY, -frameHalf + LiftRev, frameHalf - LiftRev);
            steel.Box(fr, frameHalf, halfA - LiftRev, lightY, ceilY, -frameHalf + LiftRev, frameHalf - LiftRev);
            float lampDrop = lightY - 0.09684f;
            // The lamp housing is a ring 0.43578 wide around ±lampHalf, plus a cross of bars
            // 0.33894 wide. The four glowing lenses below fill the quadrants between the cross
            // arms.
            steel.Box(fr, -lampHalf - 0.43578002f, lampHalf + 0.43578002f, lampDrop, ceilY, -lampHalf - 0.43578002f, -lampHalf);
            steel.Box(fr, -lampHalf - 0.43578002f, lampHalf + 0.43578002f, lampDrop, ceilY, lampHalf, lampHalf + 0.43578002f);
            steel.Box(fr, -lampHalf - 0.43578002f, -lampHalf, lampDrop, ceilY, -lampHalf, lampHalf);
            steel.Box(fr, lampHalf, lampHalf + 0.43578002f, lampDrop, ceilY, -lampHalf, lampHalf);
            steel.Box(fr, -0.16947f, 0.16947f, lightY - 0.04842f, ceilY, -lampHalf, lampHalf);
            steel.Box(fr, -lampHalf, -0.16947f, lightY - 0.04842f, ceilY, -0.16947f, 0.16947f);
            steel.Box(fr, 0.16947f, lampHalf, lightY - 0.04842f, ceilY, -0.16947f, 0.16947f);
            float lensBottom = lightY + 0.04842f;
            float lensTop = ceilY - 0.02421f;
            for (int sa = -1; sa <= 1; sa += 2)
            {
                for (int sf = -1; sf <= 1; sf += 2)
                {
                    glow.Box(fr, sa < 0 ? -lampHalf : 0.16947f, sa < 0 ? -0.16947f : lampHalf, lensBottom, lensTop, sf < 0 ? -lampHalf : 0.16947f, sf < 0 ? -0.16947f : lampHalf);
                }
            }

            // corner downlights
            float spotOff = (frameHalf + Mathf.Min(halfA, halfF) - LiftRev) * 0.5f;
            for (int sa = -1; sa <= 1; sa += 2)
            {
                for (int sf = -1; sf <= 1; sf += 2)
                {
                    float spotA = sa * spotOff;
                    float spotF = sf * spotOff;
                    steel.Tube(fr, new Vector3(spotA, lightY - LiftProud, spotF), new Vector3(spotA, lightY, spotF), SlabT, 20, true);
                    glow.Tube(fr, new Vector3(spotA, lightY - 0.087156f, spotF), new Vector3(spotA, lightY - 0.070209f, spotF), 0.50841f, 20, true);
                }
            }

            // ventilation grille
            float ventF = -(halfF - LiftRev + frameHalf) * 0.5f;
            float ventHalfA = 3.3894f;
            float ventHalfF = SlabT;
            float ventRim = 0.14525999f;
            black.Box(fr, -ventHalfA, ventHalfA, lightY - 0.019368f, lightY, ventF - ventHalfF, ventF + ventHalfF);
            steel.Box(fr, -ventHalfA - ventRim, ventHalfA + ventRim, lightY - LiftProud, lightY, ventF - ventHalfF - ventRim, ventF - ventHalfF);
            steel.Box(fr, -ventHalfA - ventRim, ventHalfA + ventRim, lightY - LiftProud, lightY, ventF + ventHalfF, ventF + ventHalfF + ventRim);
            steel.Box(fr, -ventHalfA - ventRim, -ventHalfA, lightY - LiftProud, lightY, ventF - ventHalfF, ventF + ventHalfF);
            steel.Box(fr, ventHalfA, ventHalfA + ventRim, lightY - LiftProud, lightY, ventF - ventHalfF, ventF + ventHalfF);
            // Slats 1 to 6 divide the grille opening into seven equal gaps.
            for (int slat = 1; slat < 7; slat++)
            {
                float slatF = ventF - ventHalfF + slat * (2f * ventHalfF / 7f);
                steel.Box(fr, -ventHalfA, ventHalfA, lightY - 0.060525f, lightY - 0.019368f, slatF - 0.04842f, slatF + 0.04842f);
            }

            // car operating panel
            int stopCount = stops.Count;
            // Up to 7 stops use one column of keys, up to 16 use two, and more use five. With
            // several columns, stop 0 gets its own row, so only the other stops fill the grid. For
            // example, 10 stops gives 2 columns and ceil(9/2) = 5 rows; 17 stops gives 5 columns
            // and ceil(16/5) = 4 rows.
            int columns = stopCount <= 7 ? 1 : stopCount <= 16 ? 2 : 5;
            int rows = Mathf.CeilToInt((float)(columns == 1 ? stopCount : stopCount - 1) / (float)columns);
            float copW = columns * 1.8883799f + 1.01682f;
            // copH must match the rowY stacking below. 3.9462297 is the sum of the first four row
            // steps (0.4842+1.13787+1.01682+1.30734). The other terms are the separate ground row,
            // the key rows, the display margin, the display itself and the top margin. Changing
            // one without the other misplaces the panel clamp.
            float copH = 3.9462297f + (columns == 1 ? 0f : 1.01682f) + rows * 1.01682f + 0.4842f + WallT + 0.53262f;
            float frontMin = halfOpen + SlabT + LiftRev;
            float frontMax = halfA - LiftRev;
            // The panel goes on the door wall only if the strip between the jamb and the corner is
            // at least 0.4842 wider than the panel. Otherwise it goes on wall 1, near the front.
            bool onFront = frontMax - frontMin >= copW + 0.4842f;
            int copWall = onFront ? 3 : 1;
            float copA = onFront ? (frontMin + frontMax) * 0.5f : halfF - Ft - copW * 0.5f;
            // Horizontal offsets on the panel are multiplied by right. This mirrors the layout
            // between the door wall and wall 1, so offsets keep the same meaning in the code on
            // either wall.
            float right = copWall == 3 ? 1f : -1f;
            // The bottom is kept 0.4842 below the panel top where possible, then clamped into
            // [1.6947, 3.3894]. Max is applied last, so a very tall panel still starts at 1.6947
            // even if its top then passes panelTop.
            float copBottom = Mathf.Max(1.6947f, Mathf.Min(3.3894f, panelTop - 0.4842f - copH));
            float copYaw = YawOffWall(fr, copWall);
            bool keyAxisX = AxisXOffWall(fr, copWall);
            Color white = new Color(0.93f, 0.93f, 0.9f);
            Color ink = new Color(0.16f, 0.17f, 0.18f);
            Color amber = new Color(1f, 0.6f, 0.15f);

            // Rows stack bottom-up: speaker grille, alarm, door keys, ground key (multi-column
            // only), the floor key grid, then the display.
            float rowY = copBottom + 0.4842f;
            float grilleY = rowY;
            rowY += 1.13787f;
            float alarmY = rowY + 0.50841f;
            rowY += 1.01682f;
            float doorKeysY = rowY + 0.50841f;
            rowY += 1.3073399f;
            float groundKeyY = rowY + 0.50841f;
            if (columns > 1)
            {
                rowY += 1.01682f;
            }
            float floorKeysY = rowY;
            rowY += rows * 1.01682f + 0.4842f;
            float displayY = rowY;
            rowY += WallT;
            float copTop = rowY + 0.53262f;
            float pf = 0.26631f;

            // The black bezel is 0.09684 larger than the steel faceplate on every side. The
            // faceplate front is at offset pf, and everything else on the panel is placed from pf
            // outward.
            black.WallBox(fr, copWall, copA - copW * 0.5f - 0.09684f, copA + copW * 0.5f + 0.09684f, copBottom - 0.09684f, copTop + 0.09684f, LiftProud, LiftRev);
            steel.WallBox(fr, copWall, copA - copW * 0.5f, copA + copW * 0.5f, copBottom, copTop, LiftProud, pf);
            black.WallBox(fr, copWall, copA - copW * 0.5f + 0.36315f, copA + copW * 0.5f - 0.36315f, displayY, displayY + WallT, pf, pf + 0.036314998f);
            // LiftText returns null when it throws. The indicator component is therefore added
            // only when a text mesh exists. The text starts empty.
            TextMesh display = LiftText(car, fr, copWall, copA, displayY + 0.60525f, pf + LiftProud, copYaw, "Indicator", "", 56, 0.0085f, amber);
            if (display != null)
            {
                display.gameObject.AddComponent<SwingLiftIndicator>().Configure(lift, stopLabels, display);
            }

            // The button reach is the larger car footprint dimension divided by Ft, plus 2.
            float reach = Mathf.Max(w, d) / Ft + 2f;

            // Draws one floor key at a horizontal offset and height: a black plate, the label to
            // the left of centre, and a steel ring with a pressable cylinder to the right. Only
            // the cylinder gets a SwingLiftButton, which is bound to this stop index.
            void Floor(int stopIndex, float offset, float keyY)
            {
                float keyA = copA + right * offset;
                black.WallBox(fr, copWall, keyA - 0.75051f, keyA + 0.75051f, keyY - 0.36315f, keyY + 0.36315f, pf, pf + 0.029052f);
                string label = StopLabel(stops[stopIndex], floorCount - 1);
                LiftText(car, fr, copWall, keyA - right * 1.50102f * 0.24f, keyY, pf + 0.053262f, copYaw, "Label", label, 40, 0.0063f, white);
                float buttonA = keyA + right * 1.50102f * 0.26f;
                steel.WallTube(fr, copWall, buttonA, keyY, pf + 0.029052f, pf + LiftProud, 0.254205f, 20);
                SwingLiftButton button = DecoCylinderAt(car, fr, copWall, buttonA, keyY, pf + 0.133155f, "CarButton" + stopIndex, LiftMatKey(), 0.181575f, LiftRev, keyAxisX).gameObject.AddComponent<SwingLiftButton>();
                button.Configure(lift, stopIndex);
                button.SetReachFt(reach);
                button.Label = label;
            }

            if (columns == 1)
            {
                // In one column the keys go upward in stop order, so stop 0 is lowest. Each row is
                // centred at (index+0.5) row heights above floorKeysY.
                for (int stopIndex = 0; stopIndex < stopCount; stopIndex++)
                {
                    Floor(stopIndex, 0f, floorKeysY + (stopIndex + 0.5f) * 1.01682f);
                }
            }
            else
            {
                // Stops 1 and up fill the grid row by row. The column offset
                // (col-(columns-1)/2)·1.88838 centres the grid on copA; with 5 columns, col 0 sits
                // at -2 steps.
                for (int stopIndex = 1; stopIndex < stopCount; stopIndex++)
                {
                    int slot = stopIndex - 1;
                    int row = slot / columns;
                    int col = slot % columns;
                    Floor(stopIndex, (col - (columns - 1) * 0.5f) * 1.8883799f, floorKeysY + (row + 0.5f) * 1.01682f);
                }
                // Stop 0 sits alone on the ground row, in the first column's position.
                Floor(0, (0f - (columns - 1) * 0.5f) * 1.8883799f, groundKeyY);
            }

            // door open / close keys
            for (int key = 0; key < 2; key++)
            {
                // Door open and close keys sit 0.22·Ft either side of centre. They are drawn only
                // and get no SwingLiftButton.
                float doorKeyA = copA + right * (key == 0 ? -0.22f : 0.22f) * Ft;
                steel.WallTube(fr, copWall, doorKeyA, doorKeysY, pf, pf + LiftProud, 0.254205f, 20);
                black.WallTube(fr, copWall, doorKeyA, doorKeysY, pf + LiftProud, pf + 0.16947f, 0.181575f, 20);
                LiftText(car, fr, copWall, doorKeyA, doorKeysY, pf + 0.181575f, copYaw, "Label", key == 0 ? "<|>" : ">|<", 40, 0.0028f, white);
            }

            // alarm key
            float alarmA = copA + right * -0.22f * Ft;
            steel.WallTube(fr, copWall, alarmA, alarmY, pf, pf + LiftProud, 0.254205f, 20);
            DecoCylinderAt(car, fr, copWall, alarmA, alarmY, pf + LiftRev, "CarAlarm", LiftMatAlarm(), 0.181575f, 0.09684f, keyAxisX);
            LiftText(car, fr, copWall, copA + right * 0.17f * Ft, alarmY, pf + 0.02421f, copYaw, "Label", "ALARM", 40, 0.0026f, ink);

            // speaker grille
            for (int bar = 0; bar < 5; bar++)
            {
                // Five speaker bars, spaced 0.065·Ft apart, rise from just above grilleY.
                float barY = grilleY + 0.14525999f + bar * 0.065f * Ft;
                black.WallBox(fr, copWall, copA - 0.67788f, copA + 0.67788f, barY, barY + 0.060525f, pf, pf + 0.014526f);
            }
            LiftText(car, fr, copWall, copA, copBottom + 0.2421f, pf + 0.02421f, copYaw, "Label", "1600 KG   21 PERSONS", 40, 0.0021f, ink);

            // indicator above the door
            float headBottom = dhCar + SlabT + LiftRev;
            float headMid = (headBottom + panelTop) * 0.5f;
            // The head indicator is at most 0.87156 tall and must leave 0.2421 in the gap above
            // the door head. If the gap yields 0.29052 or less, it is skipped.
            float headH = Mathf.Min(0.87156004f, panelTop - headBottom - 0.2421f);
            if (headH > 0.29051998f)
            {
                black.WallBox(fr, 3, -1.9368f, 1.9368f, headMid - headH * 0.5f, headMid + headH * 0.5f, LiftProud, 0.108945f);
                // The character size scales with headH/0.87156, so the text shrinks with the box.
                TextMesh headDisplay = LiftText(car, fr, 3, 0f, headMid, 0.14525999f, YawOffWall(fr, 3), "Indicator", "", 56, 0.0069f * headH / 0.87156004f, amber);
                if (headDisplay != null)
                {
                    headDisplay.gameObject.AddComponent<SwingLiftIndicator>().Configure(lift, stopLabels, headDisplay);
                }
            }

            // handrails
            Rail(steel, fr, 2, -halfA + 2.1789f, halfA - 2.1789f, WinSill, 0.16947f, 0.65366995f);
            Rail(steel, fr, 0, -halfF + 2.1789f, halfF - 5.3262f, WinSill, 0.16947f, 0.65366995f);
            Rail(steel, fr, 1, -halfF + 2.1789f, onFront ? halfF - 5.3262f : copA - copW * 0.5f - 1.4526f, WinSill, 0.16947f, 0.65366995f);

            // car doors
            if (acrossX)
            {
                float leafW = halfOpen + 0.36315f - 0.019368f;
                float leafF = sign * (depth * 0.5f + 0.04842f + LiftRev);
                Material doorMat = LiftMatSteel();
                Transform leafL = Deco(car, "CarDoorL", doorMat, leafW, dhCar - 0.04842f, 0.2421f, -(0.019368f + leafW * 0.5f), (dhCar + 0.04842f) * 0.5f, leafF);
                Transform leafR = Deco(car, "CarDoorR", doorMat, leafW, dhCar - 0.04842f, 0.2421f, 0.019368f + leafW * 0.5f, (dhCar + 0.04842f) * 0.5f, leafF);
                // Each leaf gets a BoxCollider of unit size.
                leafL.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                leafR.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                // The door component lives on the left leaf but receives both leaves and halfOpen.
                leafL.gameObject.AddComponent<SwingApartmentLiftDoor>().ConfigureCarDoor(lift, leafL, leafR, halfOpen);
            }

            // cabin bulb
            Light bulb = new GameObject("CarBulb").AddComponent<Light>();
            bulb.transform.SetParent(car, false);
            bulb.transform.localPosition = new Vector3(0f, (ceilY - 0.009684f) / U, 0f);
            bulb.type = LightType.Point;
            bulb.color = bulbColour;
            bulb.shadows = LightShadows.None;
            bulb.range = Mathf.Max(w, d, carH) / U * 1.5f;
            bulb.intensity = 1.5f;
            // The bulb starts disabled and is handed to the lift through lift.interior.
            bulb.enabled = false;
            lift.interior = bulb;

            // The buffers become objects only here, after all geometry above has been added.
            steel.Make(car, "CarSteel", LiftMatSteel(), Vector3.zero, true);
            kick.Make(car, "CarKick", LiftMatKick(), Vector3.zero, true);
            stone.Make(car, "CarStone", LiftMatStone(), Vector3.zero, false);
            black.Make(car, "CarGlass", LiftMatGlass(), Vector3.zero, false);
            Vector3 lightPos = new Vector3(0f, ceilY / U + 0.16f, 0f);
            Transform lightPanel = glow.Make(car, "CarLight", LiftMatLight(), lightPos, false);
            // Make can return null. In that case an empty CarLight transform is created at the
            // same position, so the caller always gets a transform.
            if (lightPanel == null)
            {
                lightPanel = new GameObject("CarLight").transform;
                lightPanel.SetParent(car, false);
                lightPanel.localPosition = lightPos;
            }
            return lightPanel;
        }

        /// <summary>
        /// Finds the direction of increasing wall offset in car coordinates. It takes two OnWall
        /// points that differ only by offset 0 versus 1 and maps their difference through the
        /// frame.
        /// </summary>
        private static Vector3 OffWall(LiftFrame fr, int wall)
        {
            float x0, z0;
            fr.OnWall(wall, 0f, 0f, out x0, out z0);
            float x1, z1;
            fr.OnWall(wall, 0f, 1f, out x1, out z1);
            return fr.P(x1 - x0, 0f, z1 - z0);
        }

        /// <summary>
        /// Returns the yaw in degrees (57.29578 converts from radians) whose forward axis points
        /// against the offset direction. For example, offset (0,0,1) gives atan2(0,-1) = 180°, and
        /// (1,0,0) gives -90°.
        /// </summary>
        private static float YawOffWall(LiftFrame fr, int wall)
        {
            Vector3 off = OffWall(fr, wall);
            return Mathf.Atan2(-off.x, -off.z) * 57.29578f;
        }

        /// <summary>
        /// True when the offset direction runs mainly along x. It chooses the axis of wall-mounted
        /// cylinders.
        /// </summary>
        private static bool AxisXOffWall(LiftFrame fr, int wall)
        {
            return Mathf.Abs(OffWall(fr, wall).x) > 0.5f;
        }

        /// <summary>
        /// Maps both corners through the frame and then takes the component-wise min and max. This
        /// keeps the size positive even when the frame flips an axis.
        /// </summary>
        private static Transform CarSolid(Transform car, LiftFrame fr, string name, Material m, float u0, float u1, float y0, float y1, float f0, float f1)
        {
            Vector3 p0 = fr.P(u0, y0, f0);
            Vector3 p1 = fr.P(u1, y1, f1);
            Vector3 min = Vector3.Min(p0, p1);
            Vector3 max = Vector3.Max(p0, p1);
            Vector3 centre = (min + max) * 0.5f;
            Vector3 size = max - min;
            return Solid(car, name, m, size.x, size.y, size.z, centre.x, centre.y, centre.z);
        }

        /// <summary>
        /// Splits a wall span into about span/every panels, with at least one. Gaps of LiftRev sit
        /// at both ends and between panels. For example, span 20 and every 8.2314 gives 2 panels,
        /// each (20-3·LiftRev)/2 wide. Spans of 0.36315 or less, and empty height ranges, draw
        /// nothing.
        /// </summary>
        private static void Panels(LiftMesh m, LiftFrame fr, int wall, float a0, float a1, float y0, float y1, float every)
        {
            float span = a1 - a0;
            if (span <= 0.36315f || y1 <= y0)
            {
                return;
            }
            int count = Mathf.Max(1, Mathf.RoundToInt(span / every));
            float width = (span - (count + 1) * LiftRev) / count;
            for (int i = 0; i < count; i++)
            {
                float start = a0 + LiftRev + i * (width + LiftRev);
                m.WallBox(fr, wall, start, start + width, y0, y1, 0f, LiftProud);
            }
        }

        private static void Rail(LiftMesh m, LiftFrame fr, int wall, float a0, float a1, float y, float r, float o)
        {
            // Converts an along-wall position and a wall offset into car coordinates at the rail
            // height y.
            Vector3 At(float a, float off)
            {
                float x, z;
                fr.OnWall(wall, a, off, out x, out z);
                return new Vector3(x, y, z);
            }

            // Spans shorter than Ft get no rail.
            if (a1 - a0 < Ft)
            {
                return;
            }
            // The rail is a top bar at offset o, with two end arms back to the wall and a wider
            // rosette at each end.
            m.Tube(fr, At(a0, o), At(a1, o), r, 14, true);
            m.Tube(fr, At(a0, LiftProud), At(a0, o), r, 14, false);
            m.Tube(fr, At(a1, LiftProud), At(a1, o), r, 14, false);
            m.Tube(fr, At(a0, LiftProud), At(a0, 0.157365f), r + 0.09684f, 16, true);
            m.Tube(fr, At(a1, LiftProud), At(a1, 0.157365f), r + 0.09684f, 16, true);
            // Intermediate posts: round(length/10.8945)-1, with at least one, spaced evenly. For
            // example, length 30 gives round(2.75)-1 = 2 posts at 1/3 and 2/3, and length 12 gives
            // one post in the middle.
            int posts = Mathf.Max(1, Mathf.RoundToInt((a1 - a0) / 10.8945f) - 1);
            for (int i = 1; i <= posts; i++)
            {
                float a = Mathf.Lerp(a0, a1, i / (posts + 1f));
                m.Tube(fr, At(a, LiftProud), At(a, o - r * 0.5f), 0.084735f, 10, false);
                m.Tube(fr, At(a, LiftProud), At(a, 0.157365f), 0.2421f, 16, true);
            }
        }

        /// <summary>
        /// Places a cylinder at a wall-relative point and turns off its shadow casting if it has a
        /// MeshRenderer.
        /// </summary>
        private static Transform DecoCylinderAt(Transform car, LiftFrame fr, int wall, float a, float y, float o, string name, Material m, float r, float thick, bool axisX)
        {
            float x, z;
            fr.OnWall(wall, a, o, out x, out z);
            Vector3 p = fr.P(x, y, z);
            Transform t = DecoCylinder(car, name, m, r, thick, p.x, p.y, p.z, axisX);
            MeshRenderer mr = t.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            return t;
        }

        /// <summary>
        /// Creates a centred TextMesh at a wall-relative point with the given yaw, and sets
        /// characterSize to charFt·Ft. Any exception returns null, so callers must null-check. The
        /// text material is set only when the built-in font loads.
        /// </summary>
        private static TextMesh LiftText(Transform car, LiftFrame fr, int wall, float a, float y, float o, float yawDeg, string name, string text, int fontSize, float charFt, Color colour)
        {
            try
            {
                float x, z;
                fr.OnWall(wall, a, o, out x, out z);
                GameObject go = new GameObject(name, typeof(MeshRenderer), typeof(TextMesh));
                go.transform.SetParent(car, false);
                go.transform.localPosition = fr.P(x, y, z) / U;
                go.transform.localRotation = Quaternion.Euler(0f, yawDeg, 0f);
                TextMesh tm = go.GetComponent<TextMesh>();
                Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                tm.font = font;
                tm.text = text;
                tm.fontSize = fontSize;
                tm.characterSize = charFt * Ft;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.color = colour;
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                if (font != null)
                {
                    mr.sharedMaterial = TextMat(font);
                }
                return tm;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Each LiftMat accessor creates its material on first call and returns the same cached
        /// instance afterwards. All parts using it share it, so changing one changes all of them.
        /// </summary>
        private static Material LiftMatReveal()
        {
            if (_liftReveal == null)
            {
                _liftReveal = Std("LiftReveal", 1513755, 0.85f, 0.05f);
            }
            return _liftReveal;
        }

        private static Material LiftMatSteel()
        {
            if (_liftSteel == null)
            {
                _liftSteel = Std("LiftSteel", 11581117, 0.4f, 0.45f);
                // The steel and kick materials share the single cached grain texture.
                _liftSteel.mainTexture = LiftGrain();
            }
            return _liftSteel;
        }

        private static Material LiftMatKick()
        {
            if (_liftKick == null)
            {
                _liftKick = Std("LiftKickSteel", 4869714, 0.42f, 0.45f);
                _liftKick.mainTexture = LiftGrain();
            }
            return _liftKick;
        }

        private static Material LiftMatStone()
        {
            if (_liftStone == null)
            {
                _liftStone = Std("LiftStone", 3816768, 0.5f, 0.02f);
                _liftStone.mainTexture = LiftSpeckle();
            }
            return _liftStone;
        }

        private static Material LiftMatLight()
        {
            if (_liftLight == null)
            {
                _liftLight = Std("LiftLightPanel", 15131612, 0.6f, 0f);
                _liftLight.EnableKeyword("_EMISSION");
                _liftLight.SetColor("_EmissionColor", new Color(1f, 0.97f, 0.9f) * 0.85f);
                // With GI flags set to None, the panel's emission lights nothing through global
                // illumination; the cabin is lit by the point bulb instead.
                _liftLight.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            }
            return _liftLight;
        }

        private static Material LiftMatGlass()
        {
            if (_liftGlass == null)
            {
                _liftGlass = Std("LiftBlackGlass", 789774, 0.1f, 0f);
            }
            return _liftGlass;
        }

        private static Material LiftMatKey()
        {
            if (_liftKey == null)
            {
                _liftKey = Std("LiftKeySteel", 14804199, 0.24f, 0.5f);
            }
            return _liftKey;
        }

        private static Material LiftMatAlarm()
        {
            if (_liftAlarm == null)
            {
                _liftAlarm = Std("LiftAlarmKey", 14723370, 0.45f, 0f);
            }
            return _liftAlarm;
        }

        /// <summary>Brushed hairline grain for the steel panels.</summary>
        private static Texture2D LiftGrain()
        {
            if (_liftGrain != null)
            {
                return _liftGrain;
            }
            // The texture is 256 wide and 4 high with identical rows, so the grain varies only
            // along its width.
            Texture2D tex = new Texture2D(256, 4, TextureFormat.RGBA32, true) { name = "LiftHairline" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 8;
            // The fixed seed makes the pattern the same on every run. The order of random calls
            // below is part of the pattern, so reordering them changes the texture.
            System.Random rng = new System.Random(4407);
            float[] noise = new float[256];
            for (int i = 0; i < 256; i++)
            {
                noise[i] = (float)rng.NextDouble();
            }
            Color[] pixels = new Color[1024];
            for (int x = 0; x < 256; x++)
            {
                // A 1-2-1 smoothing of the noise, wrapping at both ends so the texture tiles
                // without a seam. The result keeps v within [0.9, 1.0].
                float smooth = 0.25f * noise[(x + 256 - 1) % 256] + 0.5f * noise[x] + 0.25f * noise[(x + 1) % 256];
                float v = 0.9f + 0.1f * smooth;
                // Roughly one column in 29 is darkened by 0.06 to form a visible hairline.
                if (rng.Next(29) == 0)
                {
                    v -= 0.06f;
                }
                for (int row = 0; row < 4; row++)
                {
                    pixels[row * 256 + x] = new Color(v, v, v, 1f);
                }
            }
            tex.SetPixels(pixels);
            // Generates mipmaps and marks the texture no longer readable from script.
            tex.Apply(true, true);
            return _liftGrain = tex;
        }

        /// <summary>Speckled stone grain for the floor tiles.</summary>
        private static Texture2D LiftSpeckle()
        {
            if (_liftSpeckle != null)
            {
                return _liftSpeckle;
            }
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "LiftStoneGrain" };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // The fixed seed gives the same speckle on every run. Later writes overwrite earlier
            // ones, so flecks can land on one another.
            System.Random rng = new System.Random(9133);
            Color[] pixels = new Color[4096];
            for (int i = 0; i < pixels.Length; i++)
            {
                // The base is grey in [0.84, 0.89].
                float v = 0.84f + 0.05f * (float)rng.NextDouble();
                pixels[i] = new Color(v, v, v, 1f);
            }
            // The 520 darker flecks are in [0.5, 0.75] at random pixels.
            for (int i = 0; i < 520; i++)
            {
                float v = 0.5f + 0.25f * (float)rng.NextDouble();
                pixels[rng.Next(pixels.Length)] = new Color(v, v, v, 1f);
            }
            // The 260 light flecks are slightly warm: their green and blue are scaled down.
            for (int i = 0; i < 260; i++)
            {
                float v = 0.95f + 0.05f * (float)rng.NextDouble();
                pixels[rng.Next(pixels.Length)] = new Color(v, v * 0.99f, v * 0.97f, 1f);
            }
            tex.SetPixels(pixels);
            tex.Apply(true, true);
            return _liftSpeckle = tex;
        }

        private static float CarLip
        {
            get { return 0.2421f; }
        }

        public static Vector3 ClosetSpotWorld { get; private set; }

        public static bool HasClosetSpot { get; private set; }

        /// <summary>
        /// A quarter turn in the XZ plane, (x, z) to (z, -x). For example, (1, 0) becomes (0, -1).
        /// </summary>
        private static void YawXZ(ref float x, ref float z)
        {
            float newX = z;
            float newZ = -x;
            x = newX;
            z = newZ;
        }

        /// <summary>
        /// Loads and parses the plan resource at most once. _planTried is set before loading, so a
        /// missing or unreadable plan is not retried and returns null from then on.
        /// </summary>
        private static Dictionary<string, object> Plan
        {
            get
            {
                if (_planTried)
                {
                    return _plan;
                }
                _planTried = true;
                TextAsset asset = Resources.Load<TextAsset>(PlanResource);
                if (asset == null)
                {
                    return null;
                }
                try
                {
                    // A root that is not a JSON object also yields null through the as cast.
                    _plan = MiniJson.Parse(asset.text) as Dictionary<string, object>;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[SWING] apartment plan unreadable: " + ex.Message);
                    _plan = null;
                }
                // The six adjustments run in this fixed order on the parsed dictionary. They run
                // only once, because the adjusted result is what gets cached.
                if (_plan != null)
                {
                    MatchHomeFacade(_plan);
                    OpenBelowFlat(_plan);
                    HomeBedroom(_plan);
                    HomeKitchen(_plan);
                    LoseBarePoles(_plan);
                    HomeTv(_plan);
                }
                return _plan;
            }
        }
    }
}
