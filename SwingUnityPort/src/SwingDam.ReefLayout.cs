using UnityEngine;

namespace Swing.UnityPort
{
    // The reef's layouts: each named layout places its pieces over one area of the cavern, the
    // scatter fills the rest from a seeded random; every piece goes through ReefPlace.
    public sealed partial class SwingDam : MonoBehaviour
    {
        // ── The bed, read back ──

        /// <summary>Reads the sea bed's own mesh (a grid laid row by row, one row per v) into the
        /// reef's height grid, so the pieces stand on what is drawn; false when it can't be read.</summary>
        private static bool ReefReadBed(Transform sea)
        {
            _reefBedU = _reefBedV = _reefBedY = null;
            if (sea == null) return false;
            foreach (MeshFilter mf in sea.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh m = mf.sharedMesh;
                if (mf.name != "Sea bed" || m == null || !m.isReadable) continue;
                Vector3[] p = m.vertices;
                // a row ends where v changes
                int nu = 1;
                while (nu < p.Length && p[nu].z == p[0].z) nu++;
                int nv = nu > 0 ? p.Length / nu : 0;
                if (nu < 2 || nv < 2 || nu * nv != p.Length) return false;
                float[] us = new float[nu], vs = new float[nv], ys = new float[p.Length];
                for (int i = 0; i < nu; i++) us[i] = p[i].x;
                for (int j = 0; j < nv; j++) vs[j] = p[j * nu].z;
                for (int k = 0; k < p.Length; k++) ys[k] = p[k].y;
                _reefBedU = us; _reefBedV = vs; _reefBedY = ys;
                return true;
            }
            return false;
        }

        // The cell of a sorted axis that holds x, and how far across it x lies.
        static int ReefCell(float[] a, float x, out float t)
        {
            int i = System.Array.BinarySearch(a, x);
            if (i < 0) i = ~i - 1;
            i = Mathf.Clamp(i, 0, a.Length - 2);
            t = Mathf.Clamp01((x - a[i]) / Mathf.Max(1e-5f, a[i + 1] - a[i]));
            return i;
        }

        // ── Placing ──

        /// <summary>Where the pieces are judged from: the distance out from the visitors' walk
        /// (the sea hall along the pier's line and the tube's arc round its tower).</summary>
        private static float ReefOffPlan(float u, float v)
        {
            float d = 99f;
            // the hall: 3.5 either side of the pier's line from 31 to 74.2
            float dv = v < 31f ? 31f - v : v > 74.2f ? v - 74.2f : 0f;
            d = Mathf.Min(d, Mathf.Sqrt(Mathf.Pow(Mathf.Max(0f, Mathf.Abs(u - PierU) - 3.5f), 2f) + dv * dv));
            // the tube: radius 13 round (TubeCU, 31), 1.5 either side, on the side south of 31
            if (v <= 31.5f)
                d = Mathf.Min(d, Mathf.Max(0f, Mathf.Abs(Mathf.Sqrt((u - TubeCU) * (u - TubeCU) + (v - 31f) * (v - 31f)) - 13f) - 1.5f));
            return d;
        }

        /// <summary>Keeps a piece: out of every dry space and swimmer's lane, and (room above 0)
        /// clear of earlier pieces by room × 0.45 m; its off is its distance from the walk.</summary>
        private static void ReefPlace(ReefPiece p, int room)
        {
            Vector3 top = p.foot + (p.grow.sqrMagnitude > 1e-6f ? p.grow.normalized : Vector3.up) * p.tall;
            if (DryAt(p.foot, 0f) || DryAt(top, 0.2f)) { _reefKept++; return; }
            for (int j = 0; j < _seaLanes.Count; j++)
                if (InLane(_seaLanes[j], top, p.size * 0.5f)) { _reefKept++; return; }
            float gap = room * 0.45f; // chosen
            for (int k = 0; k < _reefSpots.Count; k++)
            {
                float du = _reefSpots[k].x - p.foot.x, dv = _reefSpots[k].z - p.foot.z;
                if (du * du + dv * dv < gap * gap) { _reefRoom++; return; }
            }
            p.off = ReefOffPlan(p.foot.x, p.foot.z);
            p.tube = p.foot.z < 31f;
            _reefSpots.Add(p.foot);
            _reefPieces.Add(p);
        }

        // A named piece at (u, v): on the floor, in the cavern, off the sand, settled and placed.
        static void ReefNamed(float u, float v, System.Func<Vector3, ReefPiece> make)
        {
            if (!InCavern(u, v, 0.8f)) { _reefWall++; return; }
            if (SeaGround(u, v) < SandY(u, v) + 0.30f) { _reefSand++; return; }
            ReefPlace(ReefSettle(make(new Vector3(u, ReefStand(u, v) - .03f, v))), 0);
        }

        /// <summary>The v of the cavern's south wall at u, pulled in by d; 0 or less when the
        /// column at u has no cavern.</summary>
        private static float ReefSouthV(float u, float d)
        {
            for (float v = 0f; v < 31f; v += 0.25f)
                if (InCavern(u, v, d)) return v;
            return -1f;
        }

        // ── The named layouts ──

        // the hall's door: four big heads flanking where the tube meets the hall
        private static void ReefLayDoor()
        {
            int seed = 1000;
            for (int s = 0; s < 2; s++)
                for (int k = 0; k < 2; k++)
                {
                    int sd = seed++;
                    ReefNamed(ReefU(s == 0, 5.5f + 2f * k), 32.5f + 2.2f * k,
                        f => k == 0 ? ReefPickTable(f, 2.2f, 1.4f, sd * 0.37f, sd) : ReefMake(ReefForm.Brain, f, 1.6f, sd * 0.37f, sd));
                }
        }

        // along the hall: a beat of table, fan and dome either side, every 4 m
        private static void ReefLayRhythm()
        {
            int seed = 1100, beat = 0;
            for (float v = 37f; v < 70f; v += 4f, beat++)
                for (int s = 0; s < 2; s++)
                {
                    int sd = seed++, b = (beat + s) % 3;
                    ReefNamed(ReefU(s == 0, 5.2f), v,
                        f => b == 0 ? ReefPickTable(f, 1.6f, 1.0f, sd * 0.5f, sd)
                            : b == 1 ? ReefPickFan(f, 1.4f, sd * 0.5f, sd, Hash01(v, s))
                            : ReefPickDome(f, 1.0f, 0.45f, sd * 0.5f, sd));
                }
        }

        // a canyon's walls on one side of the hall, 9 to 12 m out
        private static void ReefLayCanyon(bool east)
        {
            int seed = east ? 1200 : 1300;
            for (float v = 36f; v < 62f; v += 2.5f)
                for (float d = 9f; d <= 12f; d += 3f)
                {
                    int sd = seed++;
                    float pick = Hash01(v * 0.7f, d), sz = Hash01(d, v * 0.3f);
                    ReefNamed(ReefU(east, d), v, f => ReefPickCanyon(pick, sz, sd * 0.9f, sd, f, east));
                }
        }

        // the bowl's flat middle beyond the canyons: low mid-distance pieces on a 5 m grid
        private static void ReefLayFlat()
        {
            int seed = 1400;
            for (float v = 40f; v < 60f; v += 5f)
                for (float d = 16f; d < 26f; d += 5f)
                    for (int s = 0; s < 2; s++)
                    {
                        int sd = seed++;
                        float pick = Hash01(d + s, v), sz = Hash01(v, d - s);
                        ReefNamed(ReefU(s == 0, d), v, f => ReefPickMid(pick, sz, sd * 1.3f, sd, f));
                    }
        }

        // a rampart of rocks along the cavern's east and west walls, 2.5 m in
        private static void ReefLayRampart()
        {
            int seed = 1500;
            for (float v = 34f; v < 72f; v += 3f)
                for (int s = 0; s < 2; s++)
                {
                    float u = ReefU(s == 0, 4f);
                    while (InCavern(u, v, 2.5f) && Mathf.Abs(u - PierU) < 40f) u += s == 0 ? -1f : 1f;
                    int sd = seed++;
                    ReefNamed(u, v, f => { ReefPiece p = ReefMake(ReefForm.Rock, f, 2.4f, sd * 0.7f, sd); p.tall = 1.4f; return p; });
                }
        }

        // the lip where the bowl rises to the bank, past the end of the reef's sound
        private static void ReefLayLip()
        {
            int seed = 1600;
            for (float d = 5f; d < 20f; d += 2.5f)
                for (int s = 0; s < 2; s++)
                {
                    int sd = seed++;
                    float pick = Hash01(d, s + 3f), sz = Hash01(s, d);
                    ReefNamed(ReefU(s == 0, d), SndReefEnd0 + 2f, f => ReefPickLip(pick, sz, sd * 1.1f, sd, f));
                }
        }

        // the gate: two tall fans and a staghorn on one side of the causeway's throat
        private static void ReefLayGate(bool east)
        {
            int seed = east ? 1700 : 1750;
            for (int k = 0; k < 3; k++)
            {
                int sd = seed++, kk = k;
                ReefNamed(ReefU(east, 5.6f + 1.3f * k), 71.5f,
                    f => kk < 2 ? ReefPickFan(f, 2f, east ? 1.57f : -1.57f, sd, 0.5f) : ReefMake(ReefForm.Staghorn, f, 1.2f, sd * 0.4f, sd));
            }
        }

        // along the south wall, a metre in from it, beside the tube
        private static void ReefLaySouthWall()
        {
            int seed = 1800;
            for (float u = PierU - 30f; u < PierU + 30f; u += 3f)
            {
                float v = ReefSouthV(u, 1f);
                if (v <= 0f) continue;
                int sd = seed++;
                float pick = Hash01(u, 5f), sz = Hash01(5f, u);
                ReefNamed(u, v, f => ReefPickSouth(pick, sz, sd * 0.6f, sd, f));
            }
        }

        // the tower's cliff: a ring of ridge pieces 16 m round the tube's centre
        private static void ReefLayCliff()
        {
            int seed = 1900;
            for (float a = 10f; a < 95f; a += 7f)
            {
                float r = a * Mathf.Deg2Rad;
                int sd = seed++;
                float pick = Hash01(a, 1f), sz = Hash01(1f, a);
                ReefNamed(TubeCU + 16f * Mathf.Cos(r), 31f - 16f * Mathf.Sin(r), f => ReefPickRidge(pick, sz, sd * 0.8f, sd, f));
            }
        }

        // the hall's kerbs: a fringe leaning out from the glass either side, every 1.5 m
        private static void ReefLayFringe()
        {
            int seed = 2000;
            for (float v = 33f; v < 72f; v += 1.5f)
                for (int s = 0; s < 2; s++)
                {
                    int sd = seed++;
                    Vector3 grow = new Vector3(s == 0 ? -0.5f : 0.5f, 1f, 0f);
                    ReefNamed(ReefU(s == 0, 4.3f), v, f =>
                    {
                        ReefPiece p = ReefMake(ReefForm.Fringe, f, 0.5f, 0f, sd);
                        p.grow = grow; p.tint = RcTip;
                        return p;
                    });
                }
        }

        // collars: soft lobes ringing each bubble column's foot
        private static void ReefLayCollars()
        {
            int seed = 2100;
            for (int b = 0; b < SeaBubbleAt.Length; b++)
                for (int k = 0; k < 6; k++)
                {
                    float a = k * Mathf.PI / 3f;
                    int sd = seed++;
                    ReefNamed(SeaBubbleAt[b].x + 1.2f * Mathf.Cos(a), SeaBubbleAt[b].z + 1.2f * Mathf.Sin(a),
                        f => ReefPickSoft(f, 0.5f, a, sd, k % 2 == 0 ? RcPolyp : RcPurple));
                }
        }

        /// <summary>The rest of the floor from a seeded random: each candidate gets its zone from
        /// where it lies and goes through ReefScatterAt's filters.</summary>
        private static void ReefScatter()
        {
            System.Random r = new System.Random(4242);
            const int tries = 1600; // chosen
            for (int i = 0; i < tries; i++)
            {
                float u = PierU - 32f + 64f * ReefRnd(r), v = 2f + 86f * ReefRnd(r);
                float pick = ReefRnd(r), sz = ReefRnd(r), yaw = ReefRnd(r) * 6.28f;
                float dc = Mathf.Sqrt((u - TubeCU) * (u - TubeCU) + (31f - v) * (31f - v));
                int zone = v < 31f ? (dc < 19.3f ? 3 : 4)
                    : v > SndReefEnd0 - 4f || (v > TowerTop && Mathf.Abs(u - PierU) < 8f) ? 2
                    : Mathf.Abs(u - PierU) is > 8f and < 13f ? 1 : 0;
                ReefScatterAt(zone, u, v, pick, sz, yaw, 3000 + i);
            }
        }

        /// <summary>Three rock ribs arched over the tube at 40°, 90° and 140° round its arc, a soft
        /// head on each crown; returns how many ribs stood (both feet in the cavern).</summary>
        private static int ReefArch(SeaMesh hard, SeaMesh soft)
        {
            int ribs = 0, seed = 2500;
            foreach (float deg in new[] { 40f, 90f, 140f })
            {
                float th = deg * Mathf.Deg2Rad;
                Vector3 out1 = new Vector3(Mathf.Cos(th), 0f, -Mathf.Sin(th));
                Vector3 c = new Vector3(TubeCU, 0f, 31f) + out1 * 13f;
                Vector3 a = c - out1 * 3.8f, b = c + out1 * 3.8f;
                if (!InCavern(a.x, a.z, 0.5f) || !InCavern(b.x, b.z, 0.5f)) continue;
                a.y = ReefStand(a.x, a.z) - 0.1f;
                b.y = ReefStand(b.x, b.z) - 0.1f;
                // the crown clears the tube's roof (floor rising 2.7 over the half circle, 2.75 high) by a metre
                c.y = SHFloor + 2.7f * th / Mathf.PI + 2.75f + 1f;
                Vector3 prev = a;
                for (int s = 1; s <= 6; s++)
                {
                    float t = s / 6f;
                    Vector3 q = (1f - t) * (1f - t) * a + 2f * t * (1f - t) * (2f * c - 0.5f * (a + b)) + t * t * b;
                    ReefStick(hard, prev, q, 0.35f, 0.35f, 6, RcRock, RcCrust, 1f, 0f, 0f, 0f, 0.1f);
                    prev = q;
                }
                ReefSoft(hard, soft, c + Vector3.up * 0.3f, 0.6f, th, seed++, 0.02f, 1f, RcOchre);
                ribs++;
            }
            return ribs;
        }

        /// <summary>The fringe form: a row of five thin strands across the yaw, leaning along grow,
        /// their tips swaying.</summary>
        private static void ReefFringe(SeaMesh hard, SeaMesh soft, Vector3 foot, float size, float yaw, int seed, float minW, float alpha, Color tint, Vector3 grow = default)
        {
            System.Random k = new System.Random(seed);
            Vector3 g = grow.sqrMagnitude > 1e-6f ? grow.normalized : Vector3.up;
            Vector3 side = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
            float r = Mathf.Max(0.02f, ReefMinR(minW, 3));
            for (int i = 0; i < 5; i++)
            {
                Vector3 a = foot + side * ((i - 2) * size * 0.15f) - g * 0.03f;
                Vector3 b = a + g * (size * (0.7f + 0.3f * ReefRnd(k)));
                ReefStick(soft, a, b, r * 1.2f, r, 3, tint * 0.7f, tint, alpha, 0f, 1f, ReefRnd(k) * 6.28f, minW);
            }
        }
    }
}
