/*
 * Turns a vehicle description into a list of part definitions, each with mass, pivot, size,
 * material and a mesh builder. For cars, Make fills a context from the kind and stores it in the
 * static _c. It then runs the build stages in a fixed order and clears _c in a finally block. Part
 * and CabinPart read the plan and body scale from _c, so every stage, including the boat methods,
 * must run while _c is set. Because that context is one shared static, only one build can run at a
 * time. The boat methods size every part from HullData stations and set each returned part's
 * stands value.
 */
namespace Swing.UnityPort {
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    public static partial class SwingAnatomyCar {
        private static Vector3 V(float x, float y, float z) { return new Vector3(x, y, z); }

        public static SwingAnatomy.Plan Make(SwingTraffic.Kind kind) {
            Ctx c = new Ctx();
            c.plan = new SwingAnatomy.Plan();
            // A null kind string falls back to "sedan", which leaves i4, v8, sport, leather and
            // all the special flags false.
            c.k = kind.k ?? "sedan";
            c.bs = SwingFidelityCar.BodyScaleOf(kind);
            c.plan.rootLift = new Vector3(0f, Drop * c.bs.y / 6.76f, 0f);
            c.plan.visualPath = "driverFidelityRoot/driverFidelityVisual";
            c.plan.cockpitPath = "driverCabin";
            c.plan.hideUnder = "driverCabin";
            c.plan.hingeNames = new string[] { "driverDoorFrontLeftHinge", "driverDoorFrontRightHinge", "driverDoorRearLeftHinge", "driverDoorRearRightHinge" };
            float bsY = SwingFidelityCar.CushionTopLocalY(kind);
            c.ct = bsY * 6.76f / c.bs.y - Drop;
            c.mid = c.k == "super";
            c.i4 = c.k == "compact" || c.k == "coupe";
            // Any kind that is not compact, coupe, sedan, taxi or wagon counts as v8, including an
            // unrecognised string. So "super" is both mid and v8.
            c.v8 = !c.i4 && c.k != "sedan" && c.k != "taxi" && c.k != "wagon";
            c.leather = c.k == "luxury" || c.k == "super" || c.k == "crook";
            c.sport = c.k == "muscle" || c.k == "super" || c.k == "coupe";
            c.taxi = c.k == "taxi";
            c.police = c.k == "cruiser";
            c.crook = c.k == "crook";
            c.crankY = -1.15f;
            // _c must be set before any stage runs, because Part dereferences it. The finally
            // block clears it even when a stage throws, so a failed build leaves no plan behind in
            // _c.
            _c = c;
            try {
                Cabin(c);
                Doors(c);
                Structure(c);
                // mid takes precedence over i4, so a mid-engine kind always gets MidEngine
                // whatever the other flags say.
                if (c.mid) MidEngine(c);
                else if (c.i4) Transverse(c);
                else Longitudinal(c);
                Running(c);
                FuelAndExhaust(c);
                Boot(c);
                if (c.police) PoliceKit(c);
            } finally {
                _c = null;
            }
            return c.plan;
        }

        private static SwingAnatomy.PartDef Part(string name, SwingAnatomy.Kind kind, SwingAnatomy.Sys sys, SwingAnatomy.Stuff st, SwingAnatomy.Section sec, float kg, Vector3 pivot, Vector3 size, bool rigid = false, Action<AnatomyMesh> build = null, Action<AnatomyMesh> far = null) {
            // Every part gets the current plan and the current body scale from _c. If _c is null,
            // this throws a NullReferenceException.
            return SwingAnatomy.Add(_c.plan, name, kind, sys, st, sec, kg, pivot, size, _c.bs, rigid, build, far);
        }
        private static SwingAnatomy.PartDef CabinPart(string name, SwingAnatomy.Kind kind, SwingAnatomy.Stuff st, SwingAnatomy.Section sec, float kg, Vector3 pivot, Vector3 size, Action<AnatomyMesh> build, Action<AnatomyMesh> far, params string[] hides) {
            SwingAnatomy.PartDef p = Part(name, kind, SwingAnatomy.Sys.Cabin, st, sec, kg, pivot, size, false, build, far);
            p.cabin = true;
            // A call with no hide names gives an empty params array, which is stored as null
            // rather than as an empty array.
            p.hides = hides != null && hides.Length > 0 ? hides : null;
            return p;
        }

        private static void BoatBones(HullData h) {
            // sc is the hull length over 12 m, clamped to 0.4..6. Frame size grows with its square
            // root: at L = 24, sc = 2 and fw ≈ 0.0495.
            float L = h.L, sc = Mathf.Clamp(L / 12f, 0.4f, 6f);
            float fw = 0.035f * Mathf.Sqrt(sc);                         // frame thickness
            float fd = 0.030f * Mathf.Sqrt(sc);                         // frame depth athwartships
            // The frame count is the length divided by a spacing of at least 0.5 m, clamped to
            // 6..24. L = 24 gives 24 / 0.9 ≈ 27, which clamps to 24. L = 6 gives sc = 0.5 and a
            // 0.5 m spacing, so 12 frames.
            int frames = Mathf.Clamp(Mathf.RoundToInt(L / Mathf.Max(0.5f, 0.45f * sc)), 6, 24);

            Part("frames", SwingAnatomy.Kind.HullFrame, SwingAnatomy.Sys.Structure, h.steel ? SwingAnatomy.Stuff.Steel : SwingAnatomy.Stuff.Wood, h.steel ? SwingAnatomy.Section.Metal : SwingAnatomy.Section.Wood, 40 * sc * sc,
                 V(0f, (h.Yd(0.5f) + h.Yk(0.5f)) * 0.5f, 0f), V(h.beam, h.freeboard + h.draft + 0.4f, L), false,
                 delegate (AnatomyMesh m) {
                     m.Col(h.steel ? Tone.Primer : Tone.Wood);
                     for (int a = 1; a < frames; a++) {
                         // a runs from 1 to frames − 1, so frames sit at evenly spaced inner
                         // stations and never at the 0.04 or 0.94 ends.
                         float z0 = Mathf.Lerp(0.04f, 0.94f, (float)a / frames);
                         // A station narrower or shallower than three frame thicknesses is
                         // skipped, so fine ends of the hull get no frame.
                         if (h.Dh(z0) < fw * 3f || h.Yd(z0) - h.Yk(z0) < fw * 3f) continue;
                         HullFrame(m, h, z0, 0.006f, 0.006f + fw, fd, 1f);
                     }
                 }).stands = 60 * sc;

            Part("keel", SwingAnatomy.Kind.Keel, SwingAnatomy.Sys.Structure, h.steel ? SwingAnatomy.Stuff.Steel : SwingAnatomy.Stuff.Wood, h.steel ? SwingAnatomy.Section.Metal : SwingAnatomy.Section.Wood, 60 * sc * sc,
                 V(0f, h.Yk(0.5f), 0f), V(h.beam, h.freeboard + h.draft, L), false,
                 delegate (AnatomyMesh m) {
                     m.Col(h.steel ? Tone.Primer : Tone.Wood);
                     // Keelson right along the bottom.
                     List<Vector3> key = new List<Vector3>();
                     // Seventeen centreline points from station 0.03 to 0.97 form the keelson
                     // path.
                     for (int a = 0; a <= 16; a++) {
                         float z0 = Mathf.Lerp(0.03f, 0.97f, a / 16f);
                         Vector2 p = h.In(z0, 0f, 0.006f + fw * 0.6f);
                         key.Add(V(0f, p.y, h.Z(z0)));
                     }
                     m.SweepShape(key, Rect(fw * 2.2f, fw * 1.4f), null, 1f, true, false, Vector3.up);
                     // Stringers at bilge and chine height.
                     foreach (float z in new float[] { 0.38f, 0.72f, 0.97f }) foreach (float d in new float[] { -1f, 1f }) {
                         List<Vector3> s = new List<Vector3>();
                         for (int a = 0; a <= 14; a++) {
                             float z0 = Mathf.Lerp(0.05f, 0.93f, a / 14f);
                             if (h.Dh(z0) < fw * 4f) continue;
                             Vector2 p = h.In(z0, z, 0.006f + fw * 0.5f);
                             s.Add(V(d * p.x, p.y, h.Z(z0)));
                         }
                         if (s.Count >= 2) m.SweepShape(s, Rect(fw * 0.9f, fw * 0.9f), null, 1f, true, false, Vector3.up);
                     }
                     // Frame ends bolted to the keelson footers.
                     for (int a = 1; a < frames; a += 2) {
                         float z0 = Mathf.Lerp(0.04f, 0.94f, (float)a / frames);
                         Vector2 p = h.In(z0, 1f, 0.010f);
                         if (p.x < fw * 4f) continue;
                         m.Box(V(0f, p.y - fw * 0.8f, h.Z(z0) + fd * 0.8f), V(p.x * 2f, fw * 1.4f, fd * 0.9f));
                     }
                 }).stands = 80 * sc;

            // Watertight bulkheads and the engine-room end.
            List<float> bz = new List<float> { 0.88f };          // sump end always
            // A wooden hull keeps only the 0.88 bulkhead. A steel hull adds four more, five in
            // total.
            if (h.steel) { bz.Add(0.08f); bz.Add(0.30f); bz.Add(0.55f); bz.Add(0.72f); }
            Part("bulkheads", SwingAnatomy.Kind.Bulkhead, SwingAnatomy.Sys.Structure, h.steel ? SwingAnatomy.Stuff.Steel : SwingAnatomy.Stuff.Wood, h.steel ? SwingAnatomy.Section.Metal : SwingAnatomy.Section.Wood, 30 * sc * sc,
                 V(0f, (h.Yd(0.5f) + h.Yk(0.5f)) * 0.5f, 0f), V(h.beam, h.freeboard + h.draft + 0.4f, L), false,
                 delegate (AnatomyMesh m) {
                     m.Col(h.steel ? Tone.Primer : Tone.Wood);
                     foreach (float z in bz) {
                         // Stations with a half-width under 0.15 are skipped entirely.
                         if (h.Dh(z) < 0.15f) continue;
                         // The door is based 30% of the way up from keel to deck. Its half-width
                         // is capped at 0.35·sc or half the hull half-width, and its height at 1.8
                         // or 75% of the space left above the door base.
                         float y0 = h.Yk(z) + (h.Yd(z) - h.Yk(z)) * 0.3f;
                         float half = Mathf.Min(0.35f * sc, h.Dh(z) * 0.5f);
                         float hh = Mathf.Min(1.8f, (h.Yd(z) - y0) * 0.75f);
                         // A door hole is cut only when its height exceeds 0.4; otherwise the
                         // bulkhead is a solid plate. The hole is centred off the centreline at Dh
                         // * 0.3.
                         HullPlate(m, h, z, 0.004f, 0.012f * Mathf.Sqrt(sc), hh > 0.4f ? new List<IList<Vector2>> { AnatomyMesh.RoundRect(new Vector2(h.Dh(z) * 0.3f, y0 + hh * 0.5f), new Vector2(half, hh), half * 0.3f, 2) } : null);
                     }
                 }).stands = 50 * sc;
        }

        private static void BoatWorks(HullData h) {
            float L = h.L;
            // engineC.z divided by the length gives a fraction. Adding 0.5 turns it into the 0..1
            // station the hull functions take, so an engine at z = 0 lands at station 0.5.
            float enZ = h.engineC.z / Mathf.Max(0.1f, L);
            float uz = enZ + 0.5f;
            float sole = h.Yk(uz) + 0.08f;
            // Barges and outboard hulls get no inboard engine block.
            if (h.kind != "Barge" && !h.outboard) {
                // Example with L = 10 and engineHalf.z = 0.6: len = 0.78, which lies within
                // 0.45..1.4. wid is then at most 0.78 × 0.55 ≈ 0.43.
                float len = Mathf.Clamp(h.engineHalf.z * 1.3f, 0.45f, L * 0.14f), wid = Mathf.Min(h.Dh(uz) * 0.7f, len * 0.55f), hgt = wid * 0.95f;
                if (h.jetski) { len = 0.55f; wid = 0.32f; hgt = 0.32f; }
                Vector3 en = V(0f, sole + hgt * 0.5f + 0.05f, h.engineC.z);
                // The mass is 4000 times the block volume plus 80, and the bounds are the block
                // scaled up by 1.8 to 2.2.
                Part("engine", SwingAnatomy.Kind.Engine, SwingAnatomy.Sys.Engine, SwingAnatomy.Stuff.Iron, SwingAnatomy.Section.Block, 4000f * len * wid * hgt + 80f, en, V(wid * 1.8f, hgt * 2.2f, len * 1.8f), false,
                     delegate (AnatomyMesh m) {
                         m.Col(Tone.Iron).RBox(en, V(wid, hgt, len), wid * 0.06f, 2);
                         m.Col(Tone.Oil).RBox(en - V(0f, hgt * 0.62f, 0f), V(wid * 0.8f, hgt * 0.3f, len * 0.9f), wid * 0.05f, 1);
                         // Jet skis get three cylinders, all others six. They are spaced evenly
                         // over 80% of the block length, and Max(1, …) avoids a divide by zero.
                         int cyl = h.jetski ? 3 : 6;
                         for (int a = 0; a < cyl; a++) {
                             float cz = en.z - len * 0.4f + a * len * 0.8f / Mathf.Max(1, cyl - 1);
                             m.Col(Tone.DarkSteel).RBox(V(0f, en.y + hgt * 0.62f, cz), V(wid * 0.7f, hgt * 0.26f, len * 0.8f / cyl * 0.92f), wid * 0.04f, 1);
                             m.Col(Tone.Red).Box(V(0f, en.y + hgt * 0.78f, cz), V(wid * 0.55f, hgt * 0.06f, len * 0.8f / cyl * 0.8f));
                             m.Col(Tone.Steel).Cyl(V(0f, en.y - hgt * 0.1f, cz), V(0f, en.y + hgt * 0.35f, cz), Mathf.Min(wid * 0.3f, len * 0.4f / cyl), 12, true);
                         }
                         // side is fixed at 1, so the manifold and turbo always sit on the
                         // positive-x side.
                         float side = 1f;
                         List<Vector3> mani = new List<Vector3>();
                         for (int a = 0; a <= 4; a++) mani.Add(V(side * wid * 0.62f, en.y + hgt * 0.30f, en.z - len * 0.4f + a * len * 0.2f));
                         m.Col(Tone.Heat).Sweep(mani, wid * 0.08f, 8, true);
                         Vector3 tb = V(side * wid * 0.62f, en.y + hgt * 0.55f, en.z + len * 0.5f);
                         m.Lathe(tb, Vector3.right, new Vector2[] { new Vector2(0f, -0.001f), new Vector2(wid * 0.18f, -wid * 0.12f), new Vector2(wid * 0.20f, wid * 0.12f), new Vector2(0f, wid * 0.14f) }, 12);
                         m.SweepTube(new List<Vector3> { tb + V(0f, wid * 0.15f, 0f), tb + V(0f, Mathf.Max(0.3f, h.Yd(uz) - tb.y) * 0.9f, -len * 0.1f) }, wid * 0.09f, wid * 0.07f, 10);
                         m.Col(Tone.DarkSteel).RBox(en - V(0f, hgt * 0.1f, len * 0.62f), V(wid * 0.6f, hgt * 0.7f, len * 0.25f), wid * 0.05f, 1);
                         float sz = h.Z(0.03f);
                         if (h.jetski) {
                             m.Col(Tone.Alloy).Lathe(V(0f, sole + 0.12f, sz + 0.2f), Vector3.back, new Vector2[] { new Vector2(0f, 0f), new Vector2(0.12f, 0f), new Vector2(0.10f, 0.30f), new Vector2(0.06f, 0.40f), new Vector2(0f, 0.40f) }, 14);
                         } else {
                             // The shaft runs from the rear of the block down to a point just
                             // above the keel near station 0.04, with a bearing sleeve near the
                             // stern end.
                             Vector3 a0 = en - V(0f, hgt * 0.15f, len * 0.75f), a1 = V(0f, h.Yk(0.04f) + 0.12f, sz + 0.1f);
                             m.Col(Tone.Chrome).Cyl(a0, a1, Mathf.Max(0.02f, wid * 0.06f), 10, true);
                             m.Col(Tone.DarkSteel).Cyl(a1 + (a0 - a1).normalized * 0.05f, a1 + (a0 - a1).normalized * 0.25f, Mathf.Max(0.04f, wid * 0.11f), 12, true);
                         }
                         // Engine beds.
                         foreach (float s in new float[] { -wid * 0.4f, wid * 0.4f }) m.Col(Tone.Primer).Box(V(s, sole + 0.03f, en.z), V(wid * 0.15f, 0.08f + hgt * 0.1f, len * 1.1f));
                     }).stands = 60f + 200f * len;
            }
            if (h.outboard) {
                // On outboard hulls a battery is placed off-centre at station 0.22, and a cable
                // runs through midships to the stern.
                Vector3 b = V(h.Dh(0.25f) * 0.4f, h.Yk(0.25f) + 0.18f, h.Z(0.22f));
                Part("rigging", SwingAnatomy.Kind.Battery, SwingAnatomy.Sys.Electrical, SwingAnatomy.Stuff.Plastic, SwingAnatomy.Section.Battery, 30f, b, V(0.5f, 0.4f, 0.5f), true,
                     delegate (AnatomyMesh m) {
                         m.Col(Tone.BatteryCase).RBox(b, V(0.33f, 0.24f, 0.2f), 0.01f, 2);
                         m.Col(Tone.Lead);
                         foreach (float dx in new float[] { -0.1f, 0.1f }) m.Cyl(b + V(dx, 0.12f, 0f), b + V(dx, 0.15f, 0f), 0.015f, 8);
                         m.Col(Tone.Black).Sweep(new List<Vector3> { b + V(0f, 0.15f, 0f), V(h.Dh(0.5f) * 0.5f, h.Yk(0.5f) + 0.15f, h.Z(0.5f)), V(0f, h.Yd(0.03f) - 0.1f, h.Z(0.02f)) }, 0.012f, 6);
                     }).stands = 10f;
            }
            // Barges stop here, so they get neither the fuel parts nor the bilge.
            if (h.kind == "Barge") return;

            // The tank station sits forward of the engine by at least 0.08 of the length, clamped
            // to 0.15..0.70.
            float tpz = Mathf.Clamp(uz + Mathf.Max(0.08f, h.engineHalf.z / Mathf.Max(0.1f, L) * 1.6f), 0.15f, 0.70f);
            // The tank is 8% of the length, kept within 0.35..8. Its width is capped by the hull
            // and by 1.4 times its length, and its height by 35% of the depth and 0.6 times its
            // width.
            float tkL = Mathf.Clamp(L * 0.08f, 0.35f, 8f), tkW = Mathf.Min(h.Dh(tpz) * 1.1f, tkL * 1.4f), tkH = Mathf.Min((h.Yd(tpz) - h.Yk(tpz)) * 0.35f, tkW * 0.6f);
            Vector3 tc = V(0f, h.Yk(tpz) + 0.06f + tkH * 0.5f + Mathf.Min(0.15f, (h.Yd(tpz) - h.Yk(tpz)) * 0.12f), h.Z(tpz));
            Part("fuelTank", SwingAnatomy.Kind.FuelTank, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Panel, 30f + 40f * tkL * tkW, tc, V(tkW + 0.1f, tkH + 0.1f, tkL + 0.1f), false,
                 delegate (AnatomyMesh m) {
                     m.Col(h.steel ? Tone.Primer : Tone.Alloy).Shell(tc, V(tkW, tkH, tkL), Mathf.Min(tkH, tkW) * 0.15f, Mathf.Max(0.004f, tkH * 0.04f), Quaternion.identity, 2);
                     m.Col(Tone.Hose).Sweep(new List<Vector3> { tc + V(tkW * 0.3f, tkH * 0.5f, -tkL * 0.4f), V(tkW * 0.3f, tc.y + tkH * 0.6f, h.engineC.z + h.engineHalf.z * 0.3f) }, Mathf.Max(0.008f, tkW * 0.02f), 6);
                 }).stands = 20f;
            // The fuel is a separate fluid part with 700 times the tank volume as its mass. It
            // sits slightly lower and inside the tank shell.
            Part("fuel", SwingAnatomy.Kind.FuelTank, SwingAnatomy.Sys.Fuel, SwingAnatomy.Stuff.Fluid, SwingAnatomy.Section.Fuel, 700f * tkL * tkW * tkH, tc - V(0f, tkH * 0.15f, 0f), V(tkW * 0.9f, tkH * 0.7f, tkL * 0.9f), false,
                 delegate (AnatomyMesh m) { m.Col(Tone.Fuel).RBox(tc - V(0f, tkH * 0.14f, 0f), V(tkW * 0.92f, tkH * 0.68f, tkL * 0.92f), Mathf.Min(tkH, tkW) * 0.1f, 1); }).stands = 2f;

            // Limber-hole strip down the sole.
            Part("bilge", SwingAnatomy.Kind.Other, SwingAnatomy.Sys.Structure, SwingAnatomy.Stuff.Fluid, SwingAnatomy.Section.Water, 20f * h.beam, V(0f, h.Yk(0.4f) + 0.02f, h.Z(0.4f)), V(h.beam * 0.4f, 0.08f, L * 0.6f), false,
                 delegate (AnatomyMesh m) {
                     List<Vector3[]> loops = new List<Vector3[]>();
                     // Nine trapezoid cross-sections from station 0.10 to 0.75 are lofted into the
                     // strip. Each is narrow at the keel and wider at its top, with a half-width
                     // of at least 0.02.
                     for (int a = 0; a <= 8; a++) {
                         float z0 = Mathf.Lerp(0.10f, 0.75f, a / 8f);
                         float y0 = h.Yk(z0) + 0.012f, y1 = y0 + Mathf.Min(0.05f, (h.Yd(z0) - h.Yk(z0)) * 0.06f);
                         float hw = Mathf.Max(0.02f, Mathf.Min(h.In(z0, 0.25f, 0.02f).x, h.Dh(z0) * 0.3f));
                         loops.Add(new Vector3[] { V(-hw * 0.4f, y0, h.Z(z0)), V(hw * 0.4f, y0, h.Z(z0)), V(hw, y1, h.Z(z0)), V(-hw, y1, h.Z(z0)) });
                     }
                     m.Col(Tone.Glass).Loft(loops, true, true, false);
                 }).stands = 2f;
        }

        private static void BoatBelow(HullData h) {
            float L = h.L;
            if (h.kind == "ContainerShip") {
                Part("holdBoxes", SwingAnatomy.Kind.CargoWall, SwingAnatomy.Sys.Cargo, SwingAnatomy.Stuff.Steel, SwingAnatomy.Section.Cargo, 20000f,
                     V(0f, (h.Yk(0.5f) + h.Yd(0.5f)) * 0.5f, h.Z(0.5f)), V(h.beam, h.freeboard + h.draft, L * 0.6f), false,
                     delegate (AnatomyMesh m) {
                         for (int a = 0; a < 5; a++) {
                             // px places five stacks at −0.6, −0.3, 0, 0.3 and 0.6 of the beam.
                             float px = (a - 2) * h.beam * 0.3f;
                             m.Col(Tone.HullWhite).RBox(V(px, h.Yk(0.2f) + 1.5f, h.Z(0.25f)), V(h.beam * 0.26f, 2.5f, L * 0.42f), 0.12f, 2);
                             // Each stack holds 20 boxes: b / 5 picks one of four tiers and b % 5
                             // one of five positions along the hull. The colour follows (a + b):
                             // red when divisible by 4, otherwise bright blue when divisible by 3,
                             // otherwise container blue.
                             for (int b = 0; b < 20; b++)
                                 m.Col(((a + b) % 4 == 0) ? Tone.Red : ((a + b) % 3 == 0) ? Tone.BrightBlue : Tone.ContBlue).Box(V(px + (((a + b) % 5) - 2) * 0.04f, h.Yk(0.2f) + 0.25f + (b / 5) * 0.5f, h.Z(0.25f) + (b % 5 - 2) * L * 0.085f), V(0.05f, 0.47f, 0.07f));
                         }
                     }).stands = 400f;
            } else if (h.kind == "BulkCarrier" || h.kind == "Barge") {
                Part("holdCargo", SwingAnatomy.Kind.CargoFloor, SwingAnatomy.Sys.Cargo, SwingAnatomy.Stuff.Wood, SwingAnatomy.Section.Cargo, 30000f,
                     V(0f, (h.Yk(0.5f) + h.Yd(0.5f)) * 0.5f, h.Z(0.5f)), V(h.beam, h.freeboard + h.draft, L * 0.7f), false,
                     delegate (AnatomyMesh m) {
                         // The cargo block is wood-toned for barges and primer for bulk carriers,
                         // with a red strip on the +x side and a black strip on the −x side.
                         m.Col(h.kind == "Barge" ? Tone.Wood : Tone.Primer).RBox(V(0f, h.Yk(0.3f) + 4.5f, h.Z(0.5f)), V(h.beam * 0.9f, 8.5f, L * 0.72f), 0.3f, 3);
                         m.Col(Tone.Red).Box(V(h.beam * 0.48f, h.Yk(0.3f) + 4.5f, h.Z(0.5f)), V(0.3f, 8.5f, L * 0.72f));
                         m.Col(Tone.Black).Box(V(-h.beam * 0.48f, h.Yk(0.3f) + 4.5f, h.Z(0.5f)), V(0.3f, 8.5f, L * 0.72f));
                     }).stands = 600f;
            } else {
                // Jet skis, outboard hulls and ferries get nothing below decks.
                if (h.jetski || h.outboard || h.kind == "Ferry") return;
                // The sole starts just aft of the motor's far end, clamped to 0.30..0.60, and runs
                // to the fixed 0.86 bulkhead.
                float cA = Mathf.Clamp(h.engineC.z / Mathf.Max(0.1f, L) + 0.5f + h.engineHalf.z / Mathf.Max(0.1f, L) + 0.04f, 0.30f, 0.60f);   // after the motor
                float cB = 0.86f;                                       // forward bulkhead
                if (cB - cA < 0.1f) return;
                // The sole's mass is 4 kg per metre of hull length.
                Part("cabinSole", SwingAnatomy.Kind.Floor, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Wood, SwingAnatomy.Section.Wood, 40f * L / 10f,
                     V(0f, h.Yk(0.60f), h.Z((cA + cB) * 0.5f)), V(h.beam, 0.2f, L * (cB - cA)), false,
                     delegate (AnatomyMesh m) { m.Col(Tone.Wood).RBox(V(0f, h.Yk((cA + cB) * 0.5f) + 0.12f, h.Z((cA + cB) * 0.5f)), V(h.beam, 0.2f, L * (cB - cA)), 0.04f, 1); }).stands = 15f;
                bool berths = _berthed.Contains(h.kind), cuddy = _cuddy.Contains(h.kind);
                bool tug = (h.kind == "Tug");
                if (!berths && !cuddy && !tug) return;
                // Berthed kinds take priority and get "saloon". A tug gets "crewBerths", and any
                // remaining cuddy kind gets "cuddy".
                Part(berths ? "saloon" : tug ? "crewBerths" : "cuddy", SwingAnatomy.Kind.Bench, SwingAnatomy.Sys.Cabin, SwingAnatomy.Stuff.Foam, SwingAnatomy.Section.Foam, 60f,
                     V(0f, h.Yk(0.70f) + 0.25f, h.Z((cA + cB) * 0.5f)), V(h.beam, 0.8f, L * (cB - cA)), false,
                     delegate (AnatomyMesh m) {
                     }).stands = 25f;
            }
        }
    }
}
