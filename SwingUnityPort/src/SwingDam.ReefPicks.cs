/*
 * Places reef pieces across the sea cavern and builds their meshes. ReefScatterAt takes a
 * candidate spot with its zone and random draws. It rejects the spot through zone windows and
 * terrain tests, each rejection bumping one tally. Otherwise it picks a piece by zone, settles it
 * onto its footprint and hands it to ReefPlace. ReefLayFar lays fixed rows of buried far mounds
 * through ReefFarLump, and ReefPalette fills the Rc colours the pickers read. The engine half
 * appends vertices and triangles to a SeaMesh, choosing winding against normals, and records the
 * thinnest widths into shared counters.
 */
using UnityEngine;

namespace Swing.UnityPort {
    // The dam/plaza underwater: the reef that fills the sea cavern. Everything the
    // cavern holds — floor, rock, reef — builds on the sea.
    public sealed partial class SwingDam : MonoBehaviour {

        /// <summary>
        /// pick and sz drive the pickers' thresholds and sizes, read as draws in 0..1. yaw is read
        /// as an angle in radians up to about 6.28. seed feeds each piece's own randomness.
        /// </summary>
        private static void ReefScatterAt(int zone, float u, float v, float pick, float sz, float yaw, int seed) {
            // cavern-walk sponges: the walk's tower is the sponges' place, one ring each
            float dc = Mathf.Sqrt((u - TubeCU) * (u - TubeCU) + (31f - v) * (31f - v));
            // Polar position about the point (TubeCU, 31), with the angle counted toward falling
            // v. For example, u = TubeCU and v = 21 gives dc = 10 and cr = 90.
            float cr = Mathf.Atan2(31f - v, u - TubeCU) * Mathf.Rad2Deg;
            // Zone 3 keeps only spots at least 0.5 below v = 31, with an angle of 8..96 degrees,
            // inside one of two rings: 9.75..11.3 or 14.7..19.3. The && binds before the ||, so a
            // spot is dropped only when it misses both rings. The example above (dc 10, cr 90)
            // survives.
            if (zone == 3 && (31f - v < 0.5f || cr < 8f || cr > 96f || (dc is <= 9.75f or >= 11.3f) && (dc is <= 14.7f or >= 19.3f))) return;
            // Zone 4 keeps the outer band beyond 19.3, at angles 0..99 degrees, and no more than
            // 7.5 from the cavern edge.
            if (zone == 4 && (dc < 19.3f || cr > 99f || cr < 0f || DistToCavernEdge(u, v) > 7.5f)) return;
            // Counts only spots past the zone windows; each later rejection also bumps exactly one
            // of the wall, sand, steep or room tallies.
            _reefScatterTried++;
            if (!InCavern(u, v, 1.5f)) { _reefWall++; return; }
            // the causeway's throat: its walls ride above the sea and would trap the stand there
            if (Mathf.Abs(u - PierU) < 5.1f && ((v is > 29.7f and < 31.4f) || (v is > 72.8f and < 74.5f))) { _reefWall++; return; }
            // where the sea floor sits too close above the sand, the reef has no room to root
            if (SeaGround(u, v) < SandY(u, v) + 0.30f) { _reefSand++; return; }
            // Slopes over 50 degrees are left bare.
            if (ReefSlopeDeg(u, v) > 50f) { _reefSteep++; return; }
            // Distances are compared squared, so no square root is needed. Any bubble within 0.8
            // in the u/v plane blocks the spot.
            for (int k = 0; k < SeaBubbleAt.Length; k++)
                if ((u - SeaBubbleAt[k].x) * (u - SeaBubbleAt[k].x) + (v - SeaBubbleAt[k].z) * (v - SeaBubbleAt[k].z)
                    < .8f * .8f) { _reefRoom++; return; }

            // g chooses the zone-0 band: below 4.5 near, 4.5 up to 6 mid, 6 and beyond far.
            float g = ReefOffPlan(u, v);
            // The anchor sits 0.03 under the stand height, so the foot starts slightly buried.
            Vector3 anc = new(u, ReefStand(u, v) - .03f, v);
            // atBank feeds ReefPickNear's canyon flag, and atEast feeds ReefPickCanyon's west
            // flag.
            bool atEast = u < PierU, atBank = v > 60.2f;
            ReefPiece p;
            switch (zone) {
                case 0: // the bowl floor
                    if (g < 4.5f) {
                        p = ReefPickNear(pick, sz, yaw, seed, anc, atBank);
                    } else if (g < 6f) {
                        p = ReefPickMid(pick, sz, yaw, seed, anc);
                    } else {
                        p = ReefPickFar(pick, sz, yaw, seed, anc);
                    }
                    break;
                case 1: p = ReefPickCanyon(pick, sz, yaw, seed, anc, atEast); break;
                // Zone 2 takes the corridor mix only strictly between TowerTop and SndReefEnd0;
                // elsewhere in the zone it takes the lip mix.
                case 2: p = v > TowerTop && v < SndReefEnd0 ? ReefPickCorridor(pick, sz, yaw, seed, anc) : ReefPickLip(pick, sz, yaw, seed, anc); break;
                case 3: p = ReefPickRidge(pick, sz, yaw, seed, anc); break;
                default: p = ReefPickSouth(pick, sz, yaw, seed, anc); break;
            }
            // Scattered pieces pass 2 to ReefPlace, while far mounds pass 1.
            ReefPlace(ReefSettle(p), 2);
        }

        // a piece never floats: round-form holdfasts sink their foot to the lowest point
        // of their own footprint; trees and brains grow taller by the same amount.
        private static ReefPiece ReefSettle(ReefPiece p) {
            // Footprint radius per form. Tree and Brain use half the size, Staghorn a quarter,
            // Tubes a fifth, and Soft 0.09 of size but never below 0.08. Fan, Whip, Table, Rock
            // and Fringe get 0 and pass through unchanged.
            float rad = (p.form == ReefForm.Tree || p.form == ReefForm.Brain) ? p.size * .5f
                : p.form == ReefForm.Staghorn ? p.size * .25f
                : p.form == ReefForm.Barrel ? p.size * SearchLampR
                : p.form == ReefForm.Tubes ? p.size * .2f
                : p.form == ReefForm.Soft ? Mathf.Max(.08f, p.size * .09f) : 0f;
            if (rad <= 0f) return p;
            // Example: a Brain of size 2 has radius 1. With stand 5.0 and footprint low 4.7, the
            // shift is 0.3, so the foot drops 0.3 and tall grows 0.3.
            float shift = ReefStand(p.foot.x, p.foot.z) - ReefLow(p.foot.x, p.foot.z, rad);
            // Drops under 0.02 are ignored, which keeps pieces on flat ground untouched.
            if (shift < .02f) return p;
            p.foot.y -= shift;
            if (p.form == ReefForm.Tree || p.form == ReefForm.Brain) p.tall += shift;
            return p;
        }

        private static ReefPiece ReefPickFan(Vector3 foot, float size, float yaw, int seed, float tintPick) {
            // For yaw 0..6.28, yaw/6.28 - .5 spans -0.5..0.5, so a fan faces within ±0.3 radians
            // of one heading.
            var p = ReefMake(ReefForm.Fan, foot, size, (yaw / 6.28f - .5f) * .6f, seed);
            // Below 0.5 gives crimson, 0.5 up to 0.75 yellow, and the rest purple. Callers that
            // want a fixed colour pass 0 and overwrite tint afterwards.
            p.tint = tintPick < .5f ? RcCrimson : (tintPick < .75f ? RcYellow : RcPurple);
            p.wide = .85f * size;
            return p;
        }

        private static ReefPiece ReefPickWhip(Vector3 foot, float size, float yaw, int seed, Color tint) {
            // Whips face the opposite way to fans (PI added) and spread ±0.4 radians.
            var p = ReefMake(ReefForm.Whip, foot, size, Mathf.PI + (yaw / 6.28f - .5f) * .8f, seed);
            p.tint = tint;
            return p;
        }

        private static ReefPiece ReefPickSoft(Vector3 foot, float size, float yaw, int seed, Color tint) {
            var p = ReefMake(ReefForm.Soft, foot, size, yaw, seed);
            p.tint = tint;
            return p;
        }

        private static ReefPiece ReefPickDome(Vector3 foot, float size, float tall, float yaw, int seed) {
            // Domes sink 0.03 and tables 0.02 below the given foot, on top of the anchor's own
            // 0.03.
            var p = ReefMake(ReefForm.Brain, foot - Vector3.up * .03f, size, yaw, seed);
            p.tall = tall;
            return p;
        }

        private static ReefPiece ReefPickTable(Vector3 foot, float size, float tall, float yaw, int seed) {
            var p = ReefMake(ReefForm.Table, foot - Vector3.up * .02f, size, yaw, seed);
            // The seed's low bit picks two or three tiers.
            p.tiers = 2 + (seed & 1);
            p.tall = tall;
            return p;
        }

        /// <summary>
        /// Each picker reads pick against rising thresholds, so the gap between two thresholds is
        /// that form's share. Here fans take 18 percent, whips 18 percent and soft corals 22
        /// percent. The share up to RiverScale is staghorn, the rest up to 0.86 domes, and the
        /// remainder fringe.
        /// </summary>
        private static ReefPiece ReefPickNear(float pick, float sz, float yaw, int seed, Vector3 foot, bool canyon) {
            // For a non-negative seed, seed % 100 / 100 runs 0..0.99, so the fan's tint follows
            // the seed rather than pick.
            if (pick < .18f) return ReefPickFan(foot, 1f + .5f * sz, yaw, seed, (seed % 100) / 100f);
            if (pick < .36f) return ReefPickWhip(foot, 1.5f + FinSink * sz, yaw, seed, sz < .5f ? RcRust : RcYellow);
            if (pick < .58f) return ReefPickSoft(foot, ShaftT + .5f * sz, yaw, seed, sz < .6f ? RcMagenta : (sz < .85f ? RcOrange : RcLilac));
            if (pick < RiverScale) {
                return ReefMake(ReefForm.Staghorn, foot, .6f + (canyon ? ShaftT : .2f) * sz, yaw, seed);
            }
            if (pick < .86f) {
                float r = .5f + ShaftT * sz;
                // On the bank a dome keeps its full 0.45 height ratio; elsewhere its height is
                // capped at 0.27.
                return ReefPickDome(foot, r, canyon ? r * .45f : Mathf.Min(.27f, r * .45f), yaw, seed);
            }
            var p = ReefMake(ReefForm.Fringe, foot, .2f + .1f * sz, yaw, seed);
            p.tint = sz < .5f ? RcCrust : RcCream;
            return p;
        }

        private static ReefPiece ReefPickMid(float pick, float sz, float yaw, int seed, Vector3 foot) {
            // Example: sz = 0.5 gives r = 1.0, a dome 1.0 wide and 0.45 tall.
            if (pick < .25f) { float r = .6f + .8f * sz; return ReefPickDome(foot, r, r * .45f, yaw, seed); }
            if (pick < .50f) return ReefMake(ReefForm.Staghorn, foot, FinSink + .5f * sz, yaw, seed);
            if (pick < LightBeamEnd) return ReefPickTable(foot, 1.2f + .6f * sz, FinSink + ShaftT * sz, yaw, seed);
            if (pick < .77f) return ReefPickSoft(foot, .5f + .5f * sz, yaw, seed, sz < .6f ? RcMagenta : RcLilac);
            if (pick < .85f) return ReefPickFan(foot, 1.1f + .6f * sz, yaw, seed, (seed % 100) / 100f);
            if (pick < .90f) return ReefPickWhip(foot, 1.5f + .8f * sz, yaw, seed, RcRust);
            if (pick < .95f) return ReefMake(ReefForm.Tubes, foot, ShaftT + .15f * sz, yaw, seed);
            // The top five percent are rocks, sunk 0.1 into the floor.
            var p = ReefMake(ReefForm.Rock, foot - Vector3.up * .1f, 1.5f + .5f * sz, yaw, seed);
            p.tall = .6f + ShaftT * sz;
            return p;
        }

        private static ReefPiece ReefPickFar(float pick, float sz, float yaw, int seed, Vector3 foot) {
            if (pick < .25f) { float r = 1f + 1f * sz; return ReefPickDome(foot, r, r * .45f, yaw, seed); }
            if (pick < .45f) return ReefMake(ReefForm.Staghorn, foot, 1f + ShaftT * sz, yaw, seed);
            // Example: sz = 1 gives a table of size 2.6 and height 1.7.
            if (pick < .65f) return ReefPickTable(foot, 1.6f + 1f * sz, .9f + .8f * sz, yaw, seed);
            if (pick < .85f) {
                var p = ReefMake(ReefForm.Rock, foot - Vector3.up * .15f, 1.5f + 1.5f * sz, yaw, seed);
                // Far rocks keep height at 0.6 of their size, so bigger rocks grow taller too.
                p.tall = p.size * .6f;
                return p;
            }
            if (pick < .95f) return ReefPickSoft(foot, .8f + ShaftT * sz, yaw, seed, RcLilac);
            return ReefMake(ReefForm.Barrel, foot - Vector3.up * .05f, 1f + ShaftT * sz, yaw, seed);
        }

        private static ReefPiece ReefPickCanyon(float pick, float sz, float yaw, int seed, Vector3 foot, bool west) {
            if (pick < .30f) return ReefMake(ReefForm.Staghorn, foot, FinSink + .5f * sz, yaw, seed);
            if (pick < .44f) return ReefPickTable(foot, 1.2f + .8f * sz, .6f + .5f * sz, yaw, seed);
            if (pick < .60f) { float r = FinSink + .8f * sz; return ReefPickDome(foot, r, r * .45f, yaw, seed); }
            if (pick < .80f) return ReefPickSoft(foot, .5f + .5f * sz, yaw, seed, RcOrange);
            if (pick < .86f) return ReefMake(ReefForm.Tubes, foot, ShaftT + .15f * sz, yaw, seed);
            if (pick < .90f) return ReefMake(ReefForm.Barrel, foot - Vector3.up * .05f, 1f + ShaftT * sz, yaw, seed);
            // The fan's seed-based tint is overridden: yellow when the west flag is set, crimson
            // otherwise.
            if (pick < .96f) { var p = ReefPickFan(foot, 1f + .5f * sz, yaw, seed, 0f); p.tint = west ? RcYellow : RcCrimson; return p; }
            var rock = ReefMake(ReefForm.Rock, foot - Vector3.up * .1f, 1.5f + .6f * sz, yaw, seed);
            rock.tall = FinSink + .5f * sz;
            return rock;
        }

        private static ReefPiece ReefPickLip(float pick, float sz, float yaw, int seed, Vector3 foot) {
            if (pick < ShaftT) return ReefMake(ReefForm.Staghorn, foot, .6f + .5f * sz, yaw, seed);
            if (pick < .65f) { float r = .5f + FinSink * sz; return ReefPickDome(foot, r, r * .45f, yaw, seed); }
            if (pick < .80f) return ReefMake(ReefForm.Tubes, foot, ShaftT + .1f * sz, yaw, seed);
            var p = ReefMake(ReefForm.Fringe, foot, .2f + .1f * sz, yaw, seed);
            p.tint = sz < .5f ? RcCrust : RcCream;
            return p;
        }

        private static ReefPiece ReefPickCorridor(float pick, float sz, float yaw, int seed, Vector3 foot) {
            if (pick < .6f) {
                var p = ReefMake(ReefForm.Fringe, foot, .2f + .1f * sz, yaw, seed);
                p.tint = sz < .5f ? RcCrust : RcCream;
                return p;
            }
            float r = .5f + .2f * sz;
            // Corridor domes stay low, with height capped at 0.25 whatever sz is.
            return ReefPickDome(foot, r, Mathf.Min(.25f, r * ShaftT), yaw, seed);
        }

        private static ReefPiece ReefPickRidge(float pick, float sz, float yaw, int seed, Vector3 foot) {
            // Ridge domes cap their height at 0.6.
            if (pick < .35f) { float r = .5f + FinSink * sz; return ReefPickDome(foot, r, Mathf.Min(.6f, r * .45f), yaw, seed); }
            if (pick < .65f) return ReefMake(ReefForm.Staghorn, foot, .6f + .25f * sz, yaw, seed);
            if (pick < .85f) return ReefPickWhip(foot, .6f + .3f * sz, yaw, seed, RcYellow);
            var p = ReefMake(ReefForm.Fringe, foot, .2f + .1f * sz, yaw, seed);
            p.tint = sz < .5f ? RcCrust : RcCream;
            return p;
        }

        private static ReefPiece ReefPickSouth(float pick, float sz, float yaw, int seed, Vector3 foot) {
            // The final braced block is the fallthrough for pick of 0.90 and above: a dome.
            if (pick < .25f) return ReefPickTable(foot, YColRank + .8f * sz, FinSink + .5f * sz, yaw, seed);
            if (pick < .55f) return ReefMake(ReefForm.Staghorn, foot, .9f + ShaftT * sz, yaw, seed);
            if (pick < .75f) { var p = ReefPickFan(foot, 1.2f + .6f * sz, yaw, seed, 0f); p.tint = RcCrimson; return p; }
            if (pick < .83f) return ReefMake(ReefForm.Barrel, foot - Vector3.up * .05f, 1f + ShaftT * sz, yaw, seed);
            if (pick < .90f) return ReefMake(ReefForm.Tubes, foot, .45f + .1f * sz, yaw, seed);
            { float r = .8f + .6f * sz; return ReefPickDome(foot, r, r * .45f, yaw, seed); }
        }

        // the far rows of half-buried mounds, two rows each: the nest's flank, the brain
        // belt and the corridor's slope
        private static void ReefLayFar() {
            // Seeds start at 7000 and rise on every call, whether or not the mound is placed, so
            // the layout repeats from run to run.
            int seed = 7000;
            for (int t = 0; t < 2; t++) {
                // The first row uses ShaftT as its alpha and the second 0.25. Each row also shifts
                // its start and its distance off the wall.
                float back = t == 0 ? ShaftT : .25f;
                // the nest's flank
                for (float v = RecvV + t * YT4R; v < SndReefEnd0; v += 3.6f) ReefFarLump(ReefU(true, t == 0 ? 17.2f : 19.6f), v, back, seed++, 2.4f, 6f);
                // the brain belt: one side along its whole run, the other from 64.5 on
                for (float v = 61.5f + t * 1.6f; v < 74f; v += 3.3f) {
                    // Example: the first row visits v = 61.5, 64.8, 68.1 and 71.4. The far side
                    // joins from 64.8 on, giving three more mounds.
                    ReefFarLump(ReefU(true, t == 0 ? 13.6f : 15.8f), v, back, seed++, .6f, 6f);
                    if (v >= 64.5f) ReefFarLump(ReefU(false, t == 0 ? 13.6f : 15.8f), v, back, seed++, .6f, 6f);
                }
                // the corridor's slope under the hush hall's case, skipping the pier's seam
                for (float v = 34.3f - t * 1.7f; v < ShowHushCaseS; v += 3.3f) {
                    // In this loop the variable is a u position: it is checked against PierU and
                    // passed as u, with ReefSouthV giving the v.
                    if (Mathf.Abs(v - PierU) < 2.2f) continue;
                    float vv = ReefSouthV(v, t == 0 ? 1.2f : .85f);
                    // A non-positive v from ReefSouthV skips that spot. pull is 0 here, so these
                    // mounds never slide.
                    if (vv > 0) ReefFarLump(v, vv, back, seed++, 0f, t == 0 ? 2.8f : 3.5f);
                }
            }
        }

        // One distant mound, most of it buried: slid inward out of the wall, its base sunk
        // below its own sea floor and its height capped below the ceiling; no crust.
        private static void ReefFarLump(float u, float v, float alpha, int seed, float pull, float maxW) {
            // slide awkward spots inward; anything still in the wall yields
            for (float pd = 0f; pd < pull - .01f && !InCavern(u, v, .8f); pd += .6f) u += u > PierU ? -.6f : .6f;
            // The pull loop steps 0.6 toward PierU until the spot is in the cavern or pull is
            // spent. With pull 2.4 that is at most four steps, exactly 2.4.
            if (!InCavern(u, v, .8f) || SeaGround(u, v) < SandY(u, v) + .30f) { _reefWall++; return; }
            // Width varies 3..6 by a hash of the position and is capped at maxW.
            float width = Mathf.Min(maxW, 3f + 3f * Hash01(u * 1.3f, v * FinSink));
            float baseY = SeaGround(u, v);
            // Height is half the width but no more than the gap up to Yw(-2.9). Example: width 5
            // with a gap of 4 gives 2.5.
            float tall = Mathf.Min(width * .5f, Yw(-2.9f) - baseY);
            // Mounds squeezed under 0.8 are dropped and counted as wall.
            if (tall < .8f) { _reefWall++; return; }
            // The base is sunk 0.3 and the height grows 0.3, so the top stays at baseY + tall.
            ReefPiece p = ReefMake(ReefForm.Rock, new Vector3(u, baseY - .3f, v), width, Hash01(v, u) * 6.28f, seed);
            p.tall = tall + .3f;
            p.alpha = alpha;
            p.crust = 0f;
            p.far = true;
            p.closed = true;
            ReefPlace(p, 1);
        }

        private static void ReefPalette() {
            // Values are written as sRGB and converted when the project renders in linear space,
            // so they look the same in either space.
            bool lin = QualitySettings.activeColorSpace == ColorSpace.Linear;
            static void Reef(out Color col, bool l, float r, float g, float b) {
                var c = new Color(r, g, b, 1f);
                col = l ? c.linear : c;
            }
            // The pickers read these fields, so this must run before any scattering.
            Reef(out RcRock, lin, .43f, .39f, .44f);
            Reef(out RcCrust, lin, .80f, .45f, .55f);
            Reef(out RcOchre, lin, .79f, .63f, .29f);
            Reef(out RcRim, lin, .72f, .62f, .86f);
            Reef(out RcCream, lin, .90f, .84f, .66f);
            Reef(out RcTip, lin, .55f, .80f, 1.0f);
            Reef(out RcOlive, lin, .60f, .55f, .25f);
            Reef(out RcPolyp, lin, .45f, .85f, .40f);
            Reef(out RcCrimson, lin, .70f, .14f, .17f);
            Reef(out RcYellow, lin, .90f, .75f, .18f);
            Reef(out RcPurple, lin, .52f, .28f, .70f);
            Reef(out RcRust, lin, .70f, .32f, .16f);
            Reef(out RcMagenta, lin, .76f, .20f, .48f);
            Reef(out RcOrange, lin, .91f, .45f, .16f);
            Reef(out RcLilac, lin, .60f, .48f, .84f);
            Reef(out RcMaroon, lin, .45f, .16f, .20f);
            Reef(out RcSponge, lin, .92f, .80f, .25f);
            Reef(out RcCup, lin, .95f, .55f, .20f);
        }

        // ---------------- the reef engine ----------------

        private static int ReefV(SeaMesh m, Vector3 p, Vector3 n, Color c, float alpha, float um, float vm,
            float sway = 0f, float thin = 0f, float glow = 0f, float phase = 0f) {
            // alpha overwrites the colour's alpha. UVs are doubled, and the extra vector packs
            // sway, thin, glow and phase for the shader.
            c.a = alpha;
            return m.Vert(p, n, c, new Vector2(um * 2f, vm * 2f), new Vector4(sway, thin, glow, phase));
        }

        private static void ReefTriN(SeaMesh m, int a, int b, int c) {
            Vector3 center = m.v[a];
            Vector3 no = m.v[b] - center, nk = m.v[c] - center;
            Vector3 dir = m.n[a] + m.n[b] + m.n[c];
            // Winding is flipped when the face normal opposes the sum of the three vertex normals,
            // so faces always turn the same way as their shading.
            if (Vector3.Dot(Vector3.Cross(no, nk), dir) < 0f) m.Tri(a, c, b); else m.Tri(a, b, c);
        }

        private static void ReefTriOut(SeaMesh m, int a, int b, int c, Vector3 outward) {
            Vector3 center = m.v[a];
            // Same idea as ReefTriN, but against a given outward direction instead of vertex
            // normals.
            if (Vector3.Dot(Vector3.Cross(m.v[b] - center, m.v[c] - center), outward) < 0f) m.Tri(a, c, b);
            else m.Tri(a, b, c);
        }

        private static void ReefFrame(Vector3 d, out Vector3 e1, out Vector3 e2) {
            // Crossing with right instead of up when d is near vertical avoids a near-zero cross
            // product.
            e1 = Vector3.Cross(d, Mathf.Abs(d.y) > .9f ? Vector3.right : Vector3.up).normalized;
            e2 = Vector3.Cross(d, e1).normalized;
        }

        private static int ReefRing(SeaMesh m, Vector3 c, Vector3 e1, Vector3 e2, float r, int sides,
            Color col, float alpha, float along, float sway = 0f, float thin = 0f, float glow = 0f, float phase = 0f) {
            int start = m.v.Count;
            // The u coordinate is arc length, so texture scale follows the radius instead of
            // stretching.
            float step = 2f * Mathf.PI * r / sides;
            for (int k = 0; k < sides; k++) {
                float a = k * 2f * Mathf.PI / sides;
                Vector3 ou = e1 * Mathf.Cos(a) + e2 * Mathf.Sin(a);
                ReefV(m, c + ou * r, ou, col, alpha, k * step, along, sway, thin, glow, phase);
            }
            // Returns the index of the ring's first vertex. The ring has no repeated seam vertex,
            // so ReefBand wraps with a modulo.
            return start;
        }

        private static void ReefBand(SeaMesh m, int ia, int ib, int sides) {
            for (int k = 0; k < sides; k++) {
                // Wraps the last quad back to vertex 0; each quad becomes two triangles.
                int k1 = (k + 1) % sides;
                ReefTriN(m, ia + k, ia + k1, ib + k1);
                ReefTriN(m, ia + k, ib + k1, ib + k);
            }
        }

        /// <summary>
        /// No wrap: expects sides + 1 vertices per ring, as in ReefLump's nine-vertex rings with a
        /// repeated seam.
        /// </summary>
        private static void ReefBandSeam(SeaMesh m, int ia, int ib, int sides) {
            for (int k = 0; k < sides; k++) {
                ReefTriN(m, ia + k, ia + k + 1, ib + k + 1);
                ReefTriN(m, ia + k, ib + k + 1, ib + k);
            }
        }

        private static void ReefStick(SeaMesh m, Vector3 a, Vector3 b, float ra, float rb, int sides,
            Color ca, Color cb, float alpha, float swayA, float swayB, float phase, float minW,
            float thin = 0f, float glowB = 0f) {
            Vector3 d = b - a;
            float len = d.magnitude;
            // Near-zero sticks are skipped, avoiding a divide by zero and a degenerate frame.
            if (len < 1e-4f) return;
            d /= len;
            // Both rings share one frame, so matching vertices line up and the band does not
            // twist.
            ReefFrame(d, out Vector3 e1, out Vector3 e2);
            int ra0 = ReefRing(m, a, e1, e2, ra, sides, ca, alpha, 0f, swayA, thin, 0f, phase);
            int rb0 = ReefRing(m, b, e1, e2, rb, sides, cb, alpha, len, swayB, thin, glowB, phase);
            ReefBand(m, ra0, rb0, sides);
            // Only the thinner end is recorded against minW.
            ReefNote(ReefWidth(Mathf.Min(ra, rb), sides), minW);
        }

        // a ring's measured width across its flats: exact for four sides or more,
        // 1.5 r (a triangle's height) for three or fewer
        private static float ReefWidth(float r, int sides) {
            // Example: eight sides with r = 1 gives 2 cos 22.5° ≈ 1.85.
            return sides <= 3 ? 1.5f * r : 2f * r * Mathf.Cos(Mathf.PI / sides);
        }

        private static float ReefMinR(float minW, int sides) {
            // Inverse of ReefWidth: the radius that gives width minW for that side count.
            return sides <= 3 ? minW / 1.5f : minW / (2f * Mathf.Cos(Mathf.PI / sides));
        }

        private static void ReefNote(float width, float minW) {
            if (width < _reefThinnest) _reefThinnest = width;
            // The 0.0005 tolerance keeps rounding from counting pieces sitting exactly at the
            // limit.
            if (width < minW - .0005f) _reefThinBad++;
        }

        private static float ReefRnd(System.Random r) => (float)r.NextDouble();

        // Per-texel varied rock: noise streaks of crust, set off by up-face lift and
        // underside shadow so big slabs cannot read as flat planes.
        private static Color ReefRockTint(Vector3 p, Vector3 n, float crust, float shade) {
            Color col = RcRock;
            if (crust > 0f) {
                float t = SmoothNoise(p.x * .9f + Ring1, p.z * .9f + p.y * .6f);
                // Noise above 0.56 blends toward crust, reaching full crust at 0.68, scaled by the
                // crust amount. crust 0 skips it.
                if (t > .56f)
                    col = Color.Lerp(col, RcCrust, Mathf.Clamp01((t - .56f) / .12f) * crust);
            }
            // Down-facing normals darken to 0.55, faces steeper up than FinSink brighten to 1.12,
            // and the rest stay at 1.
            float lift = n.y < -.05f ? .55f : (n.y > FinSink ? 1.12f : 1f);
            return col * (lift * shade);
        }

        // Irregular lumpy ellipsoid: a top cap and 4 bands of an 8-gon ring whose vertex
        // radii are wobbled by the seed, turned by yaw; `low` sets how far down it closes.
        private static void ReefLump(SeaMesh m, Vector3 c, float rx, float ry, float rz, float yaw, int seed,
            float low, float alpha, float crust, float shade) {
            System.Random r = new(seed);
            float cs = Mathf.Cos(yaw), sn = Mathf.Sin(yaw), circ = (rx + rz) * .5f;
            // The apex sits at 0.94..1.04 of ry above the centre.
            Vector3 lift = c + Vector3.up * (ry * (.94f + .1f * ReefRnd(r)));
            int apex = ReefV(m, lift, Vector3.up, ReefRockTint(lift, Vector3.up, crust, shade), alpha, 0f, 0f);
            int prev = -1;
            for (int k = 1; k <= 4; k++) {
                // Rings sit at quarter steps of PI × low. With low = 1 the fourth ring reaches s =
                // 0 and w = -1, closing the underside. With low 0.66 it stops about 119 degrees
                // down, leaving the bottom open.
                float ph = k / 4f * Mathf.PI * low, s = Mathf.Sin(ph), w = Mathf.Cos(ph);
                int start = m.v.Count;
                float first = 1f;
                for (int j = 0; j <= 8; j++) {
                    float a = j * 2f * Mathf.PI / 8f;
                    // the seam vertex repeats the first one's wobble so the ring closes
                    float wob = j == 8 ? first : .84f + .3f * ReefRnd(r);
                    // The seam vertex takes no random draw, so the draw sequence stays the same
                    // for a given seed.
                    if (j == 0) first = wob;
                    float x0 = s * Mathf.Cos(a), z0 = s * Mathf.Sin(a);
                    Vector3 pos = new(x0 * rx * wob, w * ry, z0 * rz * wob);
                    // x0/rx equals x/rx², the ellipsoid's gradient, so the normal follows the
                    // unwobbled ellipsoid.
                    Vector3 nm = new(x0 / rx, w / ry, z0 / rz);
                    // Position and normal are turned about the vertical axis by yaw. The position
                    // is then moved to c.
                    pos = new Vector3(pos.x * cs + pos.z * sn, pos.y, -pos.x * sn + pos.z * cs) + c;
                    nm = new Vector3(nm.x * cs + nm.z * sn, nm.y, -nm.x * sn + nm.z * cs).normalized;
                    ReefV(m, pos, nm, ReefRockTint(pos, nm, crust, shade), alpha, a * circ, ph * ry);
                }
                // The first ring fans from the apex; later rings band to the ring above.
                if (k == 1) for (int j = 0; j < 8; j++) ReefTriN(m, apex, start + j, start + j + 1);
                else ReefBandSeam(m, prev, start, 8);
                prev = start;
            }
        }

        // two or three stacked lumps, each narrower and nudged off the one below, up to
        // the rock's full height
        private static void ReefRock(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW,
            float alpha, float tall, float crust = 1f, bool closed = false) {
            System.Random r = new(seed);
            // A missing height defaults to size × FinSink.
            if (tall <= 0f) tall = size * FinSink;
            float circ = size * .5f;
            // Rocks taller than 3.5 get three lumps, others two. yfrac gives each lump's top as a
            // share of tall.
            int nb = tall > 3.5f ? 3 : 2;
            float[] yfrac = nb == 3 ? new float[] { .45f, .76f, 1.0f } : new float[] { LightBeamEnd, 1.0f };
            Vector3 stand = foot;
            float lo = 0f;
            for (int k = 0; k < nb; k++) {
                float hi = yfrac[k] * tall;
                float sa = yaw + ReefRnd(r) * 6.28f;
                float sx = SchJackLen + SchBaitLen * ReefRnd(r);
                if (k == 0) {
                    // the base lump sits a fifth of its height up; a closed rock rounds fully underneath
                    float lift = hi * .2f;
                    ReefLump(hard, foot + Vector3.up * lift, circ, hi - lift, circ * sx, sa, seed * 7 + 1,
                        closed ? 1f : .66f, alpha, crust, 1f);
                } else {
                    // Upper lumps narrow by fixed ratios of half the size.
                    float trunk = circ * (nb == 3 ? (k == 1 ? .66f : .42f) : LightBeamEnd);
                    float wa = yaw + ReefRnd(r) * 6.28f;
                    // The offset accumulates, so each upper lump drifts 0.16 × circ from the one
                    // below it.
                    stand += new Vector3(Mathf.Cos(wa), 0f, Mathf.Sin(wa)) * (circ * .16f);
                    // Each upper lump starts 12 percent into its band above the previous top,
                    // overlapping it. Each lump takes its own seed, seed × 7 + 1 + k.
                    float rise = lo + (hi - lo) * .12f;
                    ReefLump(hard, new Vector3(stand.x, foot.y + rise, stand.z), trunk, hi - rise, trunk * sx,
                        sa, seed * 7 + 1 + k, .8f, alpha, crust, 1f);
                }
                lo = hi;
            }
        }
    }
}
