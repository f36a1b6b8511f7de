/*
 * Builds an apartment's decoration as iterators that yield 0 between chunks of work, so a caller
 * can spread the building over several steps. FlatBoxes fills a list with box descriptions for one
 * flat: mirrored shell boxes, then its wall runs, then copies of a fixture template, then
 * furniture boxes taken from _hisFurn. DressApartment searches rings outward from (hx, hz) for
 * spots that pass obstacle, floor and spacing checks. It places up to three potted plants, up to
 * nine hung pictures and up to two floor lamps there. Every random choice draws from the one seed
 * passed by ref through PlanR, so the same seed and inputs give the same layout.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public static partial class SwingApartment
    {
        internal enum FlatState { Shut, Waiting, Building, Open, Failed }

        private struct ShellPreset
        {
            public string name;
            public int siding;
            public string sidingFinish;
            public int roof;
            public string roofFinish;
            public int trim;
            public int foundation;
            public string entry;
            public bool modern;
            public bool grand;
        }

        /// <summary>
        /// Runs nothing until it is enumerated. Each yield ends one chunk: the shell, each wall
        /// run, and each furniture piece (fixtures are added in the same chunk as the first piece).
        /// </summary>
        private static IEnumerable<int> FlatBoxes(RoomFlat fl, List<object> into)
        {
            // Binds the target list and flat, so every box below goes through AddFlatBox the same
            // way.
            void Add(Dictionary<string, object> box) => AddFlatBox(into, fl, box);

            // Copies every shell box mirrored, with zero yaw and zero offset.
            if (fl.mirrorsHisWalls)
            {
                foreach (var look in _hisShell)
                    Add(MovedBox(look, true, 0, 0f, 0f));
            }
            yield return 0;
            foreach (var run in fl.runs)
            {
                WallRun(run, Add);
                yield return 0;
            }
            foreach (var f in fl.fixtures)
            {
                // With no fixture template, no fixtures are added at all.
                if (_fittingLook == null) break;
                // Copies the template's entries so that setting x and z does not change the shared
                // template; the fixture's y becomes the box's z.
                var fit = new Dictionary<string, object>(_fittingLook);
                fit["x"] = (double)f.x;
                fit["z"] = (double)f.y;
                Add(fit);
            }
            foreach (var piece in fl.pieces)
            {
                var src = piece.src;
                // Only the piece whose source equals SrcWestHalf gets the extra exclusion below.
                bool westHalf = src == SrcWestHalf;
                foreach (var (look, fx, fz) in _hisFurn)
                {
                    // Reads src as an inclusive rectangle (xMin, xMax, zMin, zMax) and skips
                    // furniture outside it.
                    if (fx < src.x || fx > src.y || fz < src.z || fz > src.w) continue;
                    // For the west-half source, furniture inside the NotHisMirror rectangle is
                    // also dropped.
                    if (westHalf && fx >= NotHisMirror.x && fx <= NotHisMirror.y
                        && fz >= NotHisMirror.z && fz <= NotHisMirror.w) continue;
                    Add(MovedBox(look, piece.mirror, piece.yaw, piece.tx, piece.tz));
                }
                yield return 0;
            }
        }

        /// <summary>
        /// Iterator; each outer search ring and each wall yields once.
        /// </summary>
        private static IEnumerable<int> DressApartment(Transform geo, float hx, float hz, float homeBase,
            List<Vector4> obstacles, List<Vector4> walls, List<Vector2> furn, SwingApartmentLights lights,
            Vector3 rootSrc, Vector2 closetAt, uint seed)
        {
            // A null target stops before any static state is written.
            if (geo == null) yield break;
            // Stores the target transform, floor height and source origin in static fields before
            // placing anything.
            _dressGeo = geo; _dressBase = homeBase; _dressSrc = rootSrc;
            // Holds plant positions only; lamps are checked against it but never added, so lamps
            // keep 8 from plants.
            var taken = new List<Vector2>(16);
            // Holds picture anchor points, used only to space pictures apart.
            var floorAt = new List<Vector2>(8);
            var soilMat = PlanMat(0xC3BDB0, 0.55f, 0f, 1f);
            var panMat = PlanMat(0x43474A, 0.6f, 0f, 1f);   // dark slate pot
            var blackMetal = PlanMat(0x2E2823, 1.0f, 0f, 1f);
            var potMat = PlanMat(0x4A3F2E, 0.85f, 0f, 1f);
            // three foliage tones only, shared by every plant in the flat
            var leafMat = new[] { PlanMat(0x406B3B, 0.86f, 0f, 1f),
                                  PlanMat(0x4E7D44, 0.86f, 0f, 1f),
                                  PlanMat(0x355C33, 0.86f, 0f, 1f) };
            int plants = 0;
            // Rings grow by 2.9052 from WinSill out to 101.682, and the search stops once three
            // plants are placed.
            for (float rad = WinSill; rad <= 101.682f && plants < 3; rad += 2.9052f)
            {
                yield return 0;
                // Tries grow with the ring's radius, with at least 10; if rad / Ft rounds to 8,
                // that is 24 evenly spaced angles.
                int tries = Mathf.Max(10, Mathf.RoundToInt(rad / Ft) * 3);
                for (int t = 0; t < tries && plants < 3; t++)
                {
                    // Each angle step gets up to 0.4 of a step of random jitter.
                    float ang = (t + PlanR(ref seed) * 0.4f) * Mathf.PI * 2f / tries;
                    float cx1 = hx + Mathf.Cos(ang) * rad, cz1 = hz + Mathf.Sin(ang) * rad;
                    // An accepted spot passes FreeClear at 1.15 and fails it at 2.6.
                    if (!FreeClear(cx1, cz1, 1.15f, obstacles)) continue;
                    if (FreeClear(cx1, cz1, 2.6f, obstacles)) continue;  // a landing is just bare, not dressable
                    if (!PlanFloorSolid(cx1, cz1, walls)) continue;                 // set down over the room, never on air
                    if (!LClear(taken, cx1, cz1, 11f)) continue;      // spaced like a designer, not scattered
                    taken.Add(new Vector2(cx1, cz1));
                    plants++;
                    // w is used as the pot's vertical extent: the pot is centred at homeBase + w/2
                    // and the crown starts at homeBase + w.
                    float w = PlanR(1.25f, 1.7f, ref seed) * Ft, h = PlanR(0.55f, 0.78f, ref seed) * Ft;   // pot: low dish or low round tub
                    // 55% chance of the light soil material, otherwise the dark pan.
                    Material potM = PlanR(ref seed) < 0.55f ? soilMat : panMat;
                    Transform pot = SwingDeco("PlantPot", potM, h, w, cx1, homeBase + w * 0.5f, cz1, true);
                    var kids = new List<Transform>();
                    kids.Add(SwingDeco("PlantSoil", blackMetal, h * 0.88f, 0.29052f, cx1, homeBase + w, cz1, false));
                    float crownBase = homeBase + w;
                    // The modulo keeps the index in range even if PlanR returns exactly 1.
                    var leaf = leafMat[(int)(PlanR(ref seed) * leafMat.Length) % leafMat.Length];
                    // Even odds between the stem form and the low leafy form.
                    if (PlanR(ref seed) < 0.5f)
                    {
                        // a single bare stem carrying three clusters
                        float stemH = PlanR(3.2f, 4.6f, ref seed) * Ft;
                        kids.Add(SwingDeco("PlantStem", potMat, 0.2421f, stemH, cx1, crownBase + stemH * 0.5f, cz1, false));
                        for (int course = 0; course < 3; course++)
                        {
                            // The three clusters sit at 45%, 71% and 97% of the stem height.
                            float at = 0.45f + course * 0.26f;
                            kids.Add(PlantBlob("PlantCrown", leaf, PlanR(0.75f, 1.15f, ref seed) * Ft,
                                PlanR(0.55f, 0.8f, ref seed) * Ft, cx1 + PlanR(-0.35f, PlanShellShare, ref seed) * Ft,
                                crownBase + stemH * at, cz1 + PlanR(-0.35f, PlanShellShare, ref seed) * Ft));
                        }
                    }
                    else
                    {
                        // Gives 3 lobes, or 4 when the draw reaches 0.5; the lobes cycle through
                        // all three tones and do not use the chosen leaf.
                        int lobes = 3 + (int)(PlanR(ref seed) * 2f);
                        for (int l = 0; l < lobes; l++)
                            kids.Add(PlantBlob("PlantLeaf", leafMat[l % leafMat.Length],
                                PlanR(0.6f, 0.95f, ref seed) * Ft, PlanR(0.5f, 0.85f, ref seed) * Ft,
                                cx1 + PlanR(-0.5f, 0.5f, ref seed) * Ft, crownBase + PlanR(0.5f, 1.7f, ref seed) * Ft,
                                cz1 + PlanR(-0.5f, 0.5f, ref seed) * Ft));
                    }
                    // Breakable wiring happens only if the pot was created; otherwise the parts
                    // stay plain decorations.
                    if (pot != null)
                    {
                        pot.name = "PlantPot~nomerge";
                        var pb = SwingBreakable.Mark(pot, potM, SwingBreakable.Stuff.Stone, PlanApron);   // knock the pot over and the plant goes with it
                        if (pb != null) pb.alsoTakes = kids.ToArray();
                        foreach (var k in kids)
                        {
                            // Skips missing parts and parts that are already breakable, so none is
                            // marked twice.
                            if (k == null || k.GetComponent<SwingBreakable>() != null) continue;
                            k.name += "~nomerge";
                            if (k.GetComponent<Collider>() == null)
                                k.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                            var kr = k.GetComponent<Renderer>();
                            SwingBreakable.Mark(k, kr != null ? kr.sharedMaterial : null, SwingBreakable.Stuff.Foliage);
                        }
                    }
                }
            }
            // hung art: a frame with a canvas on the room side of each long enough wall
            var frameMat = PlanMat(0x3A2B20, 0.8f, 0f, 1f);
            var canvasMat = new[] { PlanMat(0x35506B, 0.92f, 0f, 1f), PlanMat(0xA8763C, 0.92f, 0f, 1f),
                                    PlanMat(0x5E7358, 0.92f, 0f, 1f), PlanMat(0x9C5A45, 0.92f, 0f, 1f),
                                    PlanMat(0xDED8CC, 0.92f, 0f, 1f) };
            int pics = 0;
            // At most nine pictures in all, walls taken in list order.
            for (int w = 0; w < walls.Count && pics < 9; w++)
            {
                yield return 0;
                var wall = walls[w];
                float wx = wall.x, wz = wall.y, wLo = wall.z, wHi = wall.w;
                // Reads a wall as (x, z, lo, hi); when lo >= hi the pair is swapped so that hiV is
                // the larger, and the axes flip.
                bool vertical = wLo >= wHi;
                float hiV = vertical ? wLo : wHi;
                float loV = vertical ? wHi : wLo;
                // Walls shorter than 7.7472 on hiV are skipped.
                if (hiV < 7.7472f) continue;        // a picture must fit
                if (new Vector2(wx - hx, wz - hz).magnitude > 101.682f) continue;
                // Picks the wall side that faces the centre point; a zero sign becomes +1.
                float sideS = vertical ? Mathf.Sign(hz - wz) : Mathf.Sign(hx - wx);
                if (sideS == 0f) sideS = 1f;
                // The anchor sits loV/2 out along the normal and is jittered by up to ±22% of hiV
                // along the wall.
                float off = loV * 0.5f;
                float acx = vertical ? wx + PlanR(-hiV * 0.22f, hiV * 0.22f, ref seed) : wx + sideS * off;
                float acz = vertical ? wz + sideS * off : wz + PlanR(-hiV * 0.22f, hiV * 0.22f, ref seed);
                // Tests clearance 1.5 Ft further into the room, so a picture is not hung behind
                // furniture.
                float spaceX = vertical ? acx : acx + sideS * 1.5f * Ft;
                float spaceZ = vertical ? acz + sideS * 1.5f * Ft : acz;
                if (!FreeClear(spaceX, spaceZ, 0.9f, obstacles)) continue;
                if (!PlanFloorSolid(spaceX, spaceZ, walls)) continue;
                // Pictures stay at least BelowFlatMaxX apart from each other.
                if (!LClear(floorAt, acx, acz, BelowFlatMaxX)) continue;
                floorAt.Add(new Vector2(acx, acz));
                pics++;
                float fw = PlanR(1.7f, 3.1f, ref seed) * Ft;
                float chh = fw * PlanR(0.66f, 1.25f, ref seed);
                // Hang height is floor plus 4.9 to BelowFlatMinZ feet.
                float hh = homeBase + PlanR(4.9f, BelowFlatMinZ, ref seed) * Ft;
                float fT = 0.38736f;            // frame depth
                float aw = vertical ? fw : fT, ad = vertical ? fT : fw;   // thin along the wall normal
                var frame = Deco(geo, "ArtFrame~nomerge", frameMat, aw, chh, ad,
                    acx + (vertical ? 0f : sideS * 0.05f * Ft), hh, acz + (vertical ? sideS * 0.05f * Ft : 0f));
                float canvW = vertical ? fw - 0.67788f : 0.4842f;        // mount board: a canvas inset, not the whole frame
                float canvD = vertical ? 0.4842f : fw - 0.67788f;
                // One of the five canvas tones is chosen at random, with a modulo guard as for the
                // leaves.
                var canv = Deco(geo, "ArtCanvas", canvasMat[(int)(PlanR(ref seed) * 5f) % 5],
                    canvW, chh - 0.67788f, canvD, acx + (vertical ? 0f : sideS * 0.11f * Ft), hh, acz + (vertical ? sideS * 0.11f * Ft : 0f));
                if (frame != null)
                {
                    // The frame gets a unit collider before it is marked breakable.
                    frame.gameObject.AddComponent<BoxCollider>().size = Vector3.one;
                    var fb = SwingBreakable.Mark(frame, frameMat, SwingBreakable.Stuff.Wood, 1.1f);   // breaking the frame takes the canvas with it
                    if (fb != null)
                    {
                        // Marks the frame as hung and links the canvas so that both break
                        // together.
                        fb.hung = true;
                        if (canv != null) fb.alsoTakes = new[] { canv };
                    }
                }
            }
            // floor lamps: one out in the flat, then one against a wall by the closet
            int lamps = 0;
            var lampPole = PlanMat(0x4A4D50, PlanShellShare, 0.65f, 1f);
            var warmBowl = PlanMat(0xF4ECD8, 0.10f, 0f, 0.34f);       // opal mushroom, never clear
            var warmGlow = PlanMat(0xFFF3D6, 0.85f, 0f, 1f, true);
            // A NaN closet x means there is no closet; then the second lamp search never runs.
            bool rootSet = !float.IsNaN(closetAt.x);
            // The closet point is scaled by Ft into the same units as hx and hz.
            float lrx = rootSet ? closetAt.x * Ft : 0f, lrz = rootSet ? closetAt.y * Ft : 0f;
            bool lampsPlaced = false;
            // First lamp: rings from WinW outward, stopping after one placement.
            for (float rad = WinW; rad <= 101.682f && !lampsPlaced; rad += 2.9052f)
            {
                yield return 0;
                int tries = Mathf.Max(10, Mathf.RoundToInt(rad / Ft) * 3);
                for (int t = 0; t < tries && !lampsPlaced; t++)
                {
                    float ang = (t + PlanR(ref seed) * 0.5f) * Mathf.PI * 2f / tries;
                    float cx1 = hx + Mathf.Cos(ang) * rad, cz1 = hz + Mathf.Sin(ang) * rad;
                    if (!FreeClear(cx1, cz1, PlanApron, obstacles)) continue;
                    if (FreeClear(cx1, cz1, 2.8f, obstacles)) continue;
                    // Keeps this lamp at least WallH from the closet.
                    if (rootSet) { if (new Vector2(cx1 - lrx, cz1 - lrz).magnitude < WallH) continue; }
                    if (!PlanFloorSolid(cx1, cz1, walls)) continue;
                    if (!LClear(taken, cx1, cz1, 8f)) continue;
                    PlanFloorLampAt(cx1, cz1, walls, lampPole, warmBowl, warmGlow, lights, ref seed, ref lamps);
                    lampsPlaced = true;
                }
            }
            // Resets the flag so the closet search can place its own lamp.
            lampsPlaced = false;
            // Second lamp: tighter rings between 14.526 and 53.262 around the closet, in steps of
            // 1.4526.
            for (float rad = 14.526f; rootSet && rad <= 53.262f && !lampsPlaced; rad += 1.4526f)
            {
                yield return 0;
                int tries = Mathf.Max(12, Mathf.RoundToInt(rad / Ft) * 3);
                for (int t = 0; t < tries && !lampsPlaced; t++)
                {
                    // No jitter here; the angles are fixed and evenly spaced.
                    float ang = t * Mathf.PI * 2f / tries;
                    float cx1 = lrx + Mathf.Cos(ang) * rad, cz1 = lrz + Mathf.Sin(ang) * rad;
                    if (!FreeClear(cx1, cz1, 0.8f, obstacles)) continue;
                    // This lamp must be against a wall and pass PlanTatami relative to the closet.
                    if (!PlanAgainstWall(cx1, cz1, walls)) continue;
                    if (!PlanTatami(cx1, cz1, lrx, lrz)) continue;
                    if (!PlanFloorSolid(cx1, cz1, walls)) continue;
                    if (!LClear(taken, cx1, cz1, 8f)) continue;
                    PlanFloorLampAt(cx1, cz1, walls, lampPole, warmBowl, warmGlow, lights, ref seed, ref lamps);
                    lampsPlaced = true;
                }
            }
            // Reports the counts placed together with the sizes of the input lists.
            Debug.Log($"[SWING] apartment dressing · {plants} plants, {pics} pictures, {lamps} floor lamps in the flat — " +
                $"placed against {obstacles.Count} obstacles and {walls.Count} wall panels");
            yield break;
        }
    }
}
