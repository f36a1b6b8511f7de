/*
 * Builds and animates an instanced population of sea creatures. SeaLifeOld creates one KindOld per
 * creature type, holding per-instance matrices, phases and sway values, then lays out schools
 * (ShoalOld) and lane-following individuals (RunnerOld) on closed Catmull-Rom lanes built by
 * MakeLaneOld. Each frame, StepLifeOld clamps the time step, advances the shared sea time and
 * works out a zone and route progress from the viewer's position. It re-cues some runners when the
 * zone changes, then steps runners, shoals, jellies and bluff in that order, writing poses into
 * each kind's matrix array for DrawLifeOld. Runners publish shark positions into _sharkAtOld,
 * which shoals read to flee, so runners must step before shoals. ForgetLifeOld nulls this static
 * state, and StepLifeOld does nothing until SeaLifeOld runs again because it returns while the
 * shark kind is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        private static void SeaLifeOld()
        {
            // K builds one creature kind with fixed-size arrays for its instances. Every instance
            // starts parked at y = -9999 with identity rotation, so nothing shows until a step
            // writes a real pose. Per-instance phases are drawn from a generator seeded with the
            // name's hash.
            KindOld K(string name, Mesh mesh, Material mat, int count)
            {
                // A count of zero or less becomes one, so the arrays are never empty.
                count = Mathf.Max(1, count);
                var k = new KindOld { name = name, mesh = mesh, mat = mat, count = count,
                    m = new Matrix4x4[count], phase = new float[count], swim = new float[count],
                    props = new MaterialPropertyBlock() };
                var rg = new System.Random(name.GetHashCode());
                for (int i = 0; i < count; i++)
                {
                    // Phase falls in [0, 6.28), roughly one full turn in radians.
                    k.phase[i] = (float)rg.NextDouble() * 6.28f;
                    k.swim[i] = 1f;
                    k.m[i] = Matrix4x4.TRS(new Vector3(0f, -9999f, 0f), Quaternion.identity, Vector3.one); // beyond the world
                }
                return k;
            }
            // Slide builds a closed loop with surface ups. It has five points marching from (s0,
            // phiA) to (s1, phiB), a turn point beyond the far end, five points back offset 0.34
            // in phi, and a turn point before the start. Those 12 points become 96 spline samples
            // plus the closing one. Keeping GlassAtOld's up per point makes runners on these lanes
            // pose through PoseUpOld.
            LaneOld Slide(float s0, float s1, float phiA, float phiB, float dep)
            {
                var pts = new List<Vector3>(); var ups = new List<Vector3>();
                void P(float ay, float phi, float dd) { Vector3 upv; pts.Add(GlassAtOld(ay, phi, dd, out _, out upv)); ups.Add(upv); }
                for (int q = 0; q <= 4; q++)
                    P(Mathf.Lerp(s0, s1, q / 4f), Mathf.Lerp(phiA, phiB, q / 4f), dep);
                // The signs push each turn point past its end of the run, whichever way the run
                // goes. Mathf.Sign returns 1 for zero, so an equal s0 and s1 overshoot in the
                // positive direction.
                P(s1 + 0.9f * Mathf.Sign(s1 - s0), phiB + SchBaitLen * Mathf.Sign(phiB - phiA), dep + 0.1f);
                for (int q = 4; q >= 0; q--)
                    P(Mathf.Lerp(s0, s1, q / 4f), Mathf.Lerp(phiA, phiB, q / 4f) + 0.34f * Mathf.Sign(phiB - phiA), dep);
                P(s0 - 0.9f * Mathf.Sign(s1 - s0), phiA + 0.12f * Mathf.Sign(phiB - phiA), dep + 0.1f);
                return MakeLaneOld(pts, ups, 8);
            }
            var shA = Shader.Find("Swing/SeaOldFish");
            // Without instancing support every instance count is divided by 3. For example, 48 / 3
            // = 16 gives 64 bait instead of 192.
            int d = SystemInfo.supportsInstancing ? 1 : 3;
            // The kinds are sized to fit the shoal slices below: bait holds four slices of h = 48
            // / d, fusiliers two of n = 40 / d, and the two jack slices add up to c1i.
            int c4 = 4 * (48 / d), c2 = 2 * (40 / d), c1i = GiantSections / d;
            var seg = BaitMeshOld();
            _baitOld = K("baitfish", seg, FishMatOld("DamFishBait", BaitSkinOld(), 0.46f, SeamW, 0.9f, 3.2f, 1.25f, 0f, 1f, AxPadR, 0.3f, ref shA), c4);
            _fusilierOld = K("fusilier", seg, FishMatOld("DamFishFusilier", FusilierSkinOld(), 0.46f, 0.04f, 0.9f, 3.4f, 0.5f, 0f, 1f, 1.7f, 0.3f, ref shA), c2);
            _jackOld = K("jack", JackMeshOld(), FishMatOld("DamFishJack", JackSkinOld(), SchJackLen, PitHeight, 0.8f, 2.2f, 0.9f, 0f, 1f, AxPadR, 0.3f, ref shA), c1i);
            _grouperOld = K("grouper", GrouperMeshOld(), FishMatOld("DamFishGrouper", GrouperSkinOld(), YStartLat, 0.12f, FinSink, 0.9f, 0.08f, 0f, 1f, 1.75f, 0.3f, ref shA), 5);
            _wrasseOld = K("wrasse", WrasseMeshOld(), FishMatOld("DamFishWrasse", WrasseSkinOld(), 1.6f, 0.1f, FinSink, 0.85f, 0.12f, 0f, 1f, 1.7f, 0.3f, ref shA), 2);
            _mantaOld = K("manta", RayMeshOld(2.3f, CastMantaSpeed, -1.25f, 2.2f, true), FishMatOld("DamFishManta", MantaSkinOld(), 2.6f, 0.55f, 0.6f, 0.32f, 0.05f, 0.55f, 2.3f, 1.6f, 0.3f, ref shA), 2);
            _rayOld = K("stingray", RayMeshOld(LightBeamEnd, 0.55f, -0.45f, 0.95f, false), FishMatOld("DamFishStingray", StingraySkinOld(), 1f, 0.1f, 0.8f, 0.6f, 0.04f, 0.1f, LightBeamEnd, 1.7f, 0.3f, ref shA), 3);
            // The jelly material is made here instead of through FishMatOld, with instancing
            // switched on and a tinted _Color.
            var jm = OwnOld(new Material(Shader.Find("Swing/SeaOldJelly")) { name = "DamFishJelly", enableInstancing = true });
            jm.SetColor("_Color", new Color(0.95f, 0.55f, 1f, 0.55f) * YColRank);
            _jellyOld = K("jellyfish", JellyMeshOld(), jm, 22);
            _sharkOld = K("shark", SharkMeshOld(), FishMatOld("DamFishShark", Texture2D.whiteTexture, 7.15f, 0.42f, 0.55f, 0.6f, 0.06f, 0f, 1f, 1.45f, 0.34f, ref shA), 6);
            // The lists, sea time and zone are reset first, so calling SeaLifeOld again replaces
            // the population instead of adding a second one.
            _shoalsOld.Clear(); _runnersOld.Clear(); _seaTOld = 0f; _lifeZoneOld = 0;
            _bluffAtOld = MegY1;
            int h = 48 / d, n = 40 / d;
            // Each shoal takes the slice [first, first + count) of its kind's instances. Its
            // start, end and seed values set where it ranges along the route and how its fish
            // scatter.
            NewShoalOld(_baitOld, 0, h, false, 3.0f, 39.2f, 2.0f, 6.5f, 48.6f * Mathf.Deg2Rad, 36f * Mathf.Deg2Rad, 1.0f, 1.20f, 0.34f, 1f, 3);
            NewShoalOld(_baitOld, h, h, false, 3.0f, 39.2f, -1f, 6.0f, 133.2f * Mathf.Deg2Rad, 36f * Mathf.Deg2Rad, 1.0f, 1.20f, -0.31f, 1f, 5);
            NewShoalOld(_baitOld, 2 * h, h, false, 3.0f, 39.2f, 5f, 5.0f, 90.0f * Mathf.Deg2Rad, 54f * Mathf.Deg2Rad, 0.8f, 1f, 0.29f, 1f, 7);
            NewShoalOld(_baitOld, 3 * h, h, true, 45.2f, RouteLenOld - 3.5f, 1.5f, 4.5f, 90.0f * Mathf.Deg2Rad, 84.6f * Mathf.Deg2Rad, FinSink, 0.9f, 0.36f, 1f, 9);
            NewShoalOld(_fusilierOld, 0, n, false, 3.0f, 39.2f, -4f, 4.5f, 90f * Mathf.Deg2Rad, 79.2f * Mathf.Deg2Rad, 1.5f, 1f, -0.24f, RiverScale, 11);
            NewShoalOld(_fusilierOld, n, n, true, 45.2f, RouteLenOld - 3.5f, -2.5f, 4.0f, 99f * Mathf.Deg2Rad, 75.6f * Mathf.Deg2Rad, 1.3f, 0.9f, -0.30f, RiverScale, 13);
            // Integer split of the jack instances, about four sevenths to the first shoal. For 14
            // instances that is 8 and 6.
            int j1n = c1i * 4 / 7;
            NewShoalOld(_jackOld, 0, j1n, false, 3.0f, 39.2f, 0f, 7.0f, 90f * Mathf.Deg2Rad, 46.8f * Mathf.Deg2Rad, 2.6f, YColRank, 0.20f, 1f, 15);
            NewShoalOld(_jackOld, j1n, c1i - j1n, true, 45.2f, RouteLenOld - 3.5f, 3.0f, 5.0f, 154.8f * Mathf.Deg2Rad, 21.6f * Mathf.Deg2Rad, 2.2f, 1.2f, SchBaitLen, 1f, GiantGV);
            // Each runner's index is the instance slot it writes in its kind's matrix array, so
            // grouper indices 0 to 4 cover the five grouper instances. The last argument is the
            // starting distance along the lane.
            RunOld(_grouperOld, 0, CosLane(7f, DishR, 0.20f, 0.56f, 1f), 0.42f, 0.35f, 0f);
            RunOld(_grouperOld, 1, CosLane(31f, 23f, Mathf.PI - 0.2f, Mathf.PI - 0.56f, 1f), 0.38f, 0.35f, 3f);
            RunOld(_grouperOld, 2, CosLane(27f, YDoorFaceV, 0.24f, 0.56f, 1.05f), ShaftT, 0.35f, 7f);
            RunOld(_grouperOld, 3, CosLane(51.2f, 58.2f, Mathf.PI - 0.45f, Mathf.PI - 1f, 0.95f), ShaftT, 0.35f, 1f);
            RunOld(_grouperOld, 4, CosLane(72.2f, 65.2f, 0.45f, 1f, 0.95f), 0.36f, 0.35f, 5f);
            RunOld(_wrasseOld, 0, CosLane(11f, LiftBU, Mathf.PI - 0.25f, Mathf.PI - 0.56f, 0.85f), 0.34f, ShaftT, 2f);
            RunOld(_wrasseOld, 1, CosLane(60.2f, 68.2f, Mathf.PI - 0.5f, Mathf.PI - 1.05f, 0.85f), 0.30f, ShaftT, 6f);
            // This lane has no ups, so the manta banks into turns through PoseOld.
            RunOld(_mantaOld, 0, MakeLaneOld(new[] { HallPtOld(PierU, 10.3f, MegU0), HallPtOld(PierU, 10.3f, ShowHushHimS), HallPtOld(PierU, 10.3f, MakoL), HallPtOld(42.6f, 10.0f, 33.2f), HallPtOld(MakoL, 9.5f, 32.6f), HallPtOld(35.5f, 9.2f, 37f), HallPtOld(35.5f, 9.2f, 50f), HallPtOld(35.5f, 9.4f, SndReefEnd0), HallPtOld(37.2f, 9.8f, 67.6f), HallPtOld(YT4V, 10.2f, 69.4f)}, null, PaneCracksMost), CastMantaSpeed, 1f, 0f, 4f);
            var run = new List<Vector3>();
            // The lane runs out through five values of the first argument, turns, runs back
            // through the same values in reverse with other second and third arguments, then turns
            // again to close.
            foreach (float s in new float[] { 1.00f, 1.30f, 1.60f, ShaftIn, 2.15f }) run.Add(TubePolarOld(s, 13f, 6.5f));
            run.Add(TubePolarOld(2.34f, 10.6f, 6.7f));
            foreach (float s in new float[] { 2.15f, ShaftIn, 1.60f, 1.30f, 1.00f }) run.Add(TubePolarOld(s, AxH, 6.9f));
            run.Add(TubePolarOld(0.81f, 10.6f, 6.7f));
            RunOld(_mantaOld, 1, MakeLaneOld(run, null, PaneCracksMost), 1.2f, 1f, 9f, 4f);
            RunOld(_rayOld, 0, Slide(9f, ST1, FinSink, ShaftIn, 0.14f), 0.5f, FinSink, 0f, 3f);
            RunOld(_rayOld, 1, Slide(YDoorFaceV, 24f, 2.5f, CastMantaSpeed, 0.14f), 0.42f, FinSink, 5f, 3f);
            RunOld(_rayOld, 2, Slide(54.2f, 66.2f, 0.95f, 2.2f, 0.13f), 0.45f, FinSink, 2f, 3f);
            // The shark runners are kept by index so CueOld, StepRunnersOld and the strike code
            // can address a shark by its instance slot.
            _sharkRunOld[0] = RunOld(_sharkOld, 0, MakeLaneOld(new[] {HallPtOld(ShowHushHimS, ShaftIn, YDoorFaceV), HallPtOld(ShowHushHimS, ShaftIn, 50f), HallPtOld(ShowHushHimS, 2.0f, 64f), HallPtOld(53.3f, 2.4f, 68.8f), HallPtOld(56f, 2.8f, 69.2f), HallPtOld(57.4f, 2.6f, 65f), HallPtOld(57.4f, 2.4f, 50f), HallPtOld(57.4f, 2.4f, 37f), HallPtOld(56.2f, 2.2f, 33f), HallPtOld(53.4f, 2.0f, 32.6f)}, null, PaneCracksMost), 2.9f, 0.95f, 0f, 9f);
            _sharkRunOld[1] = RunOld(_sharkOld, 1, MakeLaneOld(new[] {HallPtOld(55.5f, 8.4f, 59f), HallPtOld(DishV0, 8f, 63.8f), HallPtOld(46.4f, 7.6f, 63f), HallPtOld(PierU, 7.5f, 57f), HallPtOld(PierU, 7.5f, 47f), HallPtOld(PierU, 7.5f, MakoL), HallPtOld(45.1f, 7.9f, BU1), HallPtOld(TowerTop, 8.3f, 26.6f), HallPtOld(49.4f, CableLat, 22.2f), HallPtOld(53.6f, 8.7f, 21.8f), HallPtOld(57.6f, 8.7f, 25.5f), HallPtOld(58.6f, 8.7f, TubeCU), HallPtOld(58.6f, 8.7f, 43.0f), HallPtOld(57.8f, CableLat, 53f)}, null, PaneCracksMost), 3.1f, 1f, SndPassNear, 9f);
            {
                var cir = new List<Vector3>();
                foreach (float s in new float[] { SchJackLen, 1.12f, 1.50f, ShaftIn, 2.28f }) cir.Add(TubePolarOld(s, 17.6f, 1.5f));
                cir.Add(TubePolarOld(2.56f, 16.6f, 2.9f)); cir.Add(TubePolarOld(2.71f, 13.0f, 4.9f)); cir.Add(TubePolarOld(2.56f, 9.4f, 2.9f));
                foreach (float s in new float[] { 2.28f, ShaftIn, 1.50f, 1.12f, SchJackLen }) cir.Add(TubePolarOld(s, 8.4f, 1.5f));
                cir.Add(TubePolarOld(0.53f, 9.4f, 2.9f)); cir.Add(TubePolarOld(ShaftT, 13.0f, 4.9f)); cir.Add(TubePolarOld(0.53f, 16.6f, 2.9f));
                var lane = MakeLaneOld(cir, null, PaneCracksMost);
                _sharkRunOld[2] = RunOld(_sharkOld, 2, lane, 2.8f, 1f, 0f, 9f);
                // Both sharks share one lane object, with the second starting half a lap along.
                // Their speed wobbles use different phases, so the gap between them drifts.
                _sharkRunOld[3] = RunOld(_sharkOld, 3, lane, 2.8f, 1f, lane.len * 0.5f, 9f); // the other end of it
            }
            {
                var fig = new List<Vector3>();
                // Twelve samples of a closed curve: cos and sin of a on two coordinates, with the
                // middle coordinate bobbing ±0.6 twice per lap through sin(2a).
                for (int i = 0; i < 12; i++)
                {
                    float a = i / 12f * Mathf.PI * 2f;
                    fig.Add(HallPtOld(ST1 + Mathf.Cos(a) * 11f, 10f + Mathf.Sin(a * 2f) * 0.6f, TowerTop + Mathf.Sin(a) * Ring1));
                }
                _sharkRunOld[4] = RunOld(_sharkOld, 4, MakeLaneOld(fig, null, 8), 2.2f, 0.9f, 20f, 9f);
                _sharkRunOld[5] = RunOld(_sharkOld, 5, MakeLaneOld(new[] { HallPtOld(MakoL, ShaftIn, SndReefEnd0), HallPtOld(MakoL, ShaftIn, 50.0f), HallPtOld(MakoL, ShaftIn, MakoL), HallPtOld(36.6f, 2.2f, 33.6f), HallPtOld(33.6f, 2.4f, 33f), HallPtOld(32.3f, 2.3f, 37f), HallPtOld(32.3f, 2.2f, 50f), HallPtOld(32.3f, 2.2f, 63f), HallPtOld(33.5f, 2.3f, 67.4f), HallPtOld(36.4f, 2.1f, 67.2f)}, null, PaneCracksMost), 2.6f, 0.9f, ST1, 9f);
                // Shark positions are seeded from their lanes here, so shoals have real shark
                // positions to test against before the first runner step.
                for (int k = 0; k < 6; k++) _sharkAtOld[k] = LaneAtOld(_sharkRunOld[k].lane, _sharkRunOld[k].at, out _, out _);
                _jellyAtOld = new Vector3[_jellyOld.count]; _jellyRateOld = new float[_jellyOld.count];
                // The fixed seed makes the jelly layout the same on every build.
                var rg = new System.Random(7697);
                for (int k = 0; k < _jellyOld.count; k++)
                {
                    // Jellies 0 to 12 go into one stretch and 13 to 21 into another, each with its
                    // own phi spread.
                    bool co = k >= 13;
                    float at = co ? (59.2f + (float)rg.NextDouble() * 8f) : (ST1 + (float)rg.NextDouble() * 9f);
                    float phi = co ? (0.75f + (float)rg.NextDouble()) : (0.95f + (float)rg.NextDouble() * 0.75f);
                    _jellyAtOld[k] = GlassAtOld(at, phi, 0.9f + (float)rg.NextDouble() * 1.5f, out _, out _);
                    // The drift rate falls in [0.05, 0.10).
                    _jellyRateOld[k] = 0.05f + (float)rg.NextDouble() * 0.05f;
                }
            }
        }

        /// <summary>
        /// NewShoalOld registers a school that circles a centre s along the route. s moves between
        /// sLo and sHi, and each fish gets a fixed lag, phi offset and depth offset drawn from the
        /// seeded generator. A count of zero or less adds nothing.
        /// </summary>
        private static void NewShoalOld(KindOld kind, int first, int count, bool tube, float lo, float hi, float lead, float aS, float phi0, float aPhi, float d0, float thick, float w, float scale, int seed)
        {
            if (count <= 0) return;
            // The range is pulled in by the circuit radius aS plus 1.2, so the circuit s ± aS
            // stays inside [lo, hi]. For example, lo 3, hi 39.2 and aS 2 give sLo 6.2 and sHi
            // 36.0.
            var sh = new ShoalOld { kind = kind, first = first, count = count, tube = tube, lead = lead, aS = aS,
                phi0 = phi0, aPhi = aPhi, d0 = d0, thick = thick, w = w, scale = scale,
                sLo = lo + aS + 1.2f, sHi = hi - aS - 1.2f,
                lag = new float[count], oPhi = new float[count], oD = new float[count], flee = new float[count], prev = new Vector3[count] };
            // When the range is too narrow for the circuit, both limits collapse to its midpoint.
            if (sh.sHi < sh.sLo) sh.sLo = sh.sHi = (lo + hi) * 0.5f;
            sh.home = sh.s = (sh.sLo + sh.sHi) * 0.5f;
            // pace is the speed the circuit alone produces, |w| · aS, with a floor of 0.6. For
            // example, w 0.34 and aS 6.5 give 2.21. StepShoalsOld divides by it to set the swim
            // beat.
            sh.pace = Mathf.Max(0.6f, Mathf.Abs(w) * aS);
            var rg = new System.Random(seed * 7919);
            for (int i = 0; i < count; i++)
            {
                // The mean of three uniforms clusters near 0.5, so most lags sit close to the
                // leader and few near the ±ShaftIn/2 extremes.
                float bell = ((float)rg.NextDouble() + (float)rg.NextDouble() + (float)rg.NextDouble()) / 3f;
                sh.lag[i] = (bell - 0.5f) * ShaftIn;
                // The phi offset falls within ±0.08π, widened 1.6 times in the tube.
                sh.oPhi[i] = ((float)rg.NextDouble() - 0.5f) * 0.16f * Mathf.PI * (tube ? 1.6f : 1f);
                sh.oD[i] = (float)rg.NextDouble() * thick;
                sh.prev[i] = Vector3.zero;
            }
            // A random starting angle keeps shoals from circling in step with each other.
            sh.tau = (float)rg.NextDouble() * 6.28f;
            _shoalsOld.Add(sh);
        }

        /// <summary>
        /// Each new runner gets one of three speed-wobble sizes, chosen by how many runners already
        /// exist.
        /// </summary>
        private static RunnerOld RunOld(KindOld kind, int index, LaneOld lane, float speed, float swim, float at, float bankK = 9f)
        {
            var r = new RunnerOld { kind = kind, index = index, lane = lane, speed = speed, swim = swim, at = at, bankK = bankK,
                vary = SchAnthiasLen + PitHeight * (_runnersOld.Count % 3) };
            _runnersOld.Add(r);
            return r;
        }

        /// <summary>
        /// Samples a closed uniform Catmull-Rom loop, with per points per control point. Neighbour
        /// indices wrap, so the last span curves back into the first point. Sample m repeats sample
        /// 0 to close the loop, cum holds the running chord length, and len is the total distance.
        /// </summary>
        private static LaneOld MakeLaneOld(IList<Vector3> pts, IList<Vector3> ups, int per)
        {
            int n = pts.Count, m = n * per;
            var l = new LaneOld { p = new Vector3[m + 1], cum = new float[m + 1], up = ups != null ? new Vector3[m + 1] : null };
            for (int i = 0; i < n; i++)
            {
                Vector3 p0 = pts[(i + n - 1) % n], p1 = pts[i], p2 = pts[(i + 1) % n], p3 = pts[(i + 2) % n];
                for (int k = 0; k < per; k++)
                {
                    float u = k / (float)per, u2 = u * u, u3 = u2 * u;
                    // At u = 0 the formula gives p1 exactly, so every control point lies on the
                    // lane.
                    l.p[i * per + k] = 0.5f * (2f * p1 + (p2 - p0) * u + (2f * p0 - 5f * p1 + 4f * p2 - p3) * u2 + (3f * p1 - p0 - 3f * p2 + p3) * u3);
                    if (ups != null)
                    {
                        // Ups are slerped linearly across each span rather than splined.
                        l.up[i * per + k] = Vector3.Slerp(ups[i], ups[(i + 1) % n], u).normalized;
                    }
                }
            }
            l.p[m] = l.p[0];
            if (ups != null) l.up[m] = l.up[0];
            for (int k = 1; k <= m; k++) l.cum[k] = l.cum[k - 1] + (l.p[k] - l.p[k - 1]).magnitude;
            l.len = l.cum[m];
            return l;
        }

        /// <summary>
        /// Maps any distance, including a negative one or one past a lap, into [0, len), then
        /// binary-searches cum for the samples around it. For example, with cum [0, 1, 3] and dist
        /// 2 the search ends at lo = 1, hi = 2, giving f = 0.5.
        /// </summary>
        private static Vector3 LaneAtOld(LaneOld l, float dist, out Vector3 tan, out Vector3 up)
        {
            dist = Mathf.Repeat(dist, l.len);
            int lo = 0, hi = l.cum.Length - 1;
            while (hi - lo > 1) { int mid = (lo + hi) >> 1; if (l.cum[mid] <= dist) lo = mid; else hi = mid; }
            float seg = l.cum[hi] - l.cum[lo];
            // A zero-length segment returns its first sample instead of dividing by zero.
            float f = seg > 0.00001f ? (dist - l.cum[lo]) / seg : 0f;
            tan = l.p[hi] - l.p[lo];
            // A zero tangent falls back to forward, so callers always receive a unit vector.
            tan = tan.sqrMagnitude > 0.00000001f ? tan.normalized : Vector3.forward;
            up = l.up != null ? Vector3.Slerp(l.up[lo], l.up[hi], f) : Vector3.up;
            return Vector3.Lerp(l.p[lo], l.p[hi], f);
        }

        // arc length of the nearest course point
        private static float LaneNearestOld(LaneOld l, Vector3 at)
        {
            // A brute-force scan over every sample. Ties keep the earliest index, so the closing
            // duplicate never wins over sample 0.
            int bi = 0; float bs = float.MaxValue;
            for (int i = 0; i < l.p.Length; i++)
            {
                float s = (l.p[i] - at).sqrMagnitude;
                if (s < bs) { bs = s; bi = i; }
            }
            return l.cum[bi];
        }

        /// <summary>
        /// Drives one frame of sea life from the viewer position me.
        /// </summary>
        private static void StepLifeOld(Vector3 me, float dt)
        {
            if (_sharkOld == null) return;
            // Capping dt at 0.05 keeps the Lerp factors below (dt · 7 and dt · 4 in the shoals)
            // under 1, so one long frame cannot overshoot them.
            dt = Mathf.Min(dt, 0.05f);
            _seaTOld += dt;
            Vector3 L = Loc(me);
            string zn = ZoneOf(me);
            // rz is 1 in the hall, 2 in the tube and 0 elsewhere. Shoals and cues key off this
            // code.
            int rz = zn == "seahall" ? 1 : zn == "seatube" ? 2 : 0;
            float sP;
            // sP is the viewer's progress along the route. In the tube it is the angle about
            // (TubeCU, 31), clamped to [0, π] and scaled by 13, on top of 42.2. An angle of π/2
            // gives about 62.6. The hall maps z to [0, 42.2], and the yard lift sits at the route
            // end.
            if (rz == 2) sP = 42.2f + Mathf.Clamp(-Mathf.Atan2(L.z - 31f, L.x - TubeCU), 0f, Mathf.PI) * 13f;
            else if (rz == 1) sP = Mathf.Clamp(SHV1 - L.z, 0f, 42.2f);
            else if (zn == "yardlift") sP = RouteLenOld;
            else sP = 0f;
            // Cues fire only on the step the zone changes, not every frame.
            if (rz != _lifeZoneOld)
            {
                if (rz == 1)
                {
                    CueOld(_sharkRunOld[1], HallPtOld(46.4f, 7.6f, 63f), 5f, L);
                    CueOld(_runnerManta0Old, HallPtOld(PierU, 10.3f, MegU0), 12f, L);
                }
                if (rz == 2) CueOld(_sharkRunOld[2], TubePolarOld(0.53f, 9.4f, 2.9f), 4f, L);
                _lifeZoneOld = rz;
            }
            // Runners must step before shoals, because shoals read the shark positions the runners
            // have just written.
            StepRunnersOld(dt);
            StepShoalsOld(dt, rz, sP);
            StepJelliesOld();
            StepBluffOld(dt, rz, L);
        }

        /// <summary>
        /// Searches the runner list on each use for the manta with index 0, and yields null when
        /// there is none.
        /// </summary>
        private static RunnerOld _runnerManta0Old => _runnersOld.Count > 0 ? _runnersOld.Find(r => r.kind == _mantaOld && r.index == 0) : null;

        /// <summary>
        /// Moves a runner back along its lane so it reaches the point nearest at after about lead
        /// seconds at cruise speed. For example, speed 3.1 and lead 5 place it 15.5 units earlier.
        /// A null runner, one already within 18 units of the viewer, or the striking shark is left
        /// alone.
        /// </summary>
        private static void CueOld(RunnerOld r, Vector3 at, float lead, Vector3 him)
        {
            if (r == null || (r.pos - him).sqrMagnitude < 18f * 18f || (_strikeOld >= 0 && r == _sharkRunOld[_strikeOld])) return;
            r.at = LaneNearestOld(r.lane, at) - r.speed * lead;
            r.started = false;                                                                // the next step turns it the way the lane now runs
        }

        private static void StepRunnersOld(float dt)
        {
            for (int n = 0; n < _runnersOld.Count; n++)
            {
                var r = _runnersOld[n];
                // Speed swings by ±vary of its cruise value over roughly 17 seconds, with each
                // runner's phase shifted by its list position.
                float spd = r.speed * (1f + r.vary * Mathf.Sin(_seaTOld * 0.37f + n * 1.7f));
                r.at += spd * dt;
                Vector3 p = LaneAtOld(r.lane, r.at, out Vector3 tan, out Vector3 up);
                bool shark = r.kind == _sharkOld;
                // The strike path still advances at, but position comes back from _sharkAtOld
                // after StepStrikeOld. Clearing started makes the shark snap to the lane tangent
                // once the strike ends.
                if (shark && r.index == _strikeOld)
                {                                                                            // the striking shark owns its own course this beat
                    StepStrikeOld(dt, p, tan);
                    r.pos = _sharkAtOld[r.index];
                    r.fwd = tan;
                    r.started = false;
                    continue;
                }
                if (!r.started) { r.fwd = tan; r.started = true; r.bank = 0f; }              // no pop on the first step or the first present
                Vector3 prev = r.fwd;
                // 1 − exp(−5·dt) makes the turn smoothing independent of frame rate, with a time
                // constant of 0.2 s.
                r.fwd = Vector3.Slerp(r.fwd, tan, 1f - Mathf.Exp(-dt * 5f)).normalized;      // ~0.2 s to come round
                // Yaw rate in degrees per second, measured between the flattened old and new
                // headings.
                float yawRate = dt > 0.0001f ? Vector3.SignedAngle(new Vector3(prev.x, 0, prev.z), new Vector3(r.fwd.x, 0, r.fwd.z), Vector3.up) / dt : 0f;
                // Target bank is −yawRate · bankK · 0.1, clamped. For example, 30°/s with bankK 9
                // gives −27°, approached with a 1/3 s time constant.
                r.bank = Mathf.Lerp(r.bank, Mathf.Clamp(-yawRate * r.bankK * 0.1f, -34f, FirstLightTo), 1f - Mathf.Exp(-dt * 3f));
                r.pos = p;
                if (shark) _sharkAtOld[r.index] = p;   // the flee fields measure from the real carrier
                r.kind.m[r.index] = r.lane.up != null ? PoseUpOld(p, r.fwd, up, r.scale) : PoseOld(p, r.fwd, r.bank, r.scale);
                // The sway beat scales with the current speed over cruise speed. The 0.1 floor
                // keeps a zero speed from dividing by zero.
                r.kind.swim[r.index] = r.swim * spd / Mathf.Max(0.1f, r.speed);              // the sway beat tracks the cruise
            }
        }

        // pose about a given up: the heading projected flat against it, so the creature does not leap off a course that rolls with a tube station
        private static Matrix4x4 PoseUpOld(Vector3 p, Vector3 fwd, Vector3 up, float scale)
        {
            // A nearly zero heading becomes forward. A heading parallel to up flattens to nothing,
            // so up × right is used instead.
            if (fwd.sqrMagnitude < 0.000001f) fwd = Vector3.forward;
            Vector3 f = Vector3.ProjectOnPlane(fwd, up);
            if (f.sqrMagnitude < 0.000001f) f = Vector3.Cross(up, Vector3.right);
            return Matrix4x4.TRS(W(p), _rot * Quaternion.LookRotation(f.normalized, up), Vector3.one * scale);
        }



        /// <summary>
        /// Steps every shoal, moving its centre toward the viewer's progress when in the matching
        /// zone and otherwise back to its home.
        /// </summary>
        private static void StepShoalsOld(float dt, int zn, float sP)
        {
            for (int sI = 0; sI < _shoalsOld.Count; sI++)
            {                                                                                // each shoal holds what you can reach, turns back out for the rest
                var sh = _shoalsOld[sI];
                // Tube shoals follow only in zone 2 and hall shoals only in zone 1.
                bool near = zn == (sh.tube ? 2 : 1);
                float want = near ? Mathf.Clamp(sP + sh.lead, sh.sLo, sh.sHi) : sh.home;
                // The centre closes at 2.6 units per second while following and 0.8 while
                // returning.
                sh.s = Mathf.MoveTowards(sh.s, want, (near ? 2.6f : 0.8f) * dt);
                sh.tau += sh.w * dt;
                Vector3 mid = GlassAtOld(sh.s, sh.phi0, sh.d0, out _, out _);
                bool danger = false;
                // A cheap test against the shoal centre skips the per-fish shark checks unless
                // some shark is within aS + 9 of it.
                for (int si = 0; si < 6 && !danger; si++) danger = (_sharkAtOld[si] - mid).sqrMagnitude < (sh.aS + 9f) * (sh.aS + 9f);
                var kind = sh.kind;
                for (int i = 0; i < sh.count; i++)
                {
                    int k = sh.first + i;
                    float ph = sh.tau - sh.lag[i] * Mathf.Sign(sh.w);                        // laggards sit behind the leader
                    float ca = Mathf.Cos(ph), sa = Mathf.Sin(ph);
                    // Each fish runs s ± aS about the centre, plus a ±0.3 weave of its own phase.
                    float s = sh.s + sh.aS * ca + 0.3f * Mathf.Sin(_seaTOld * FinSink + kind.phase[k]);  // a little weaving off each own circuit
                    // phi stays within [−0.06, π + 0.06].
                    float phi = Mathf.Clamp(sh.phi0 + sh.aPhi * sa + sh.oPhi[i], -0.06f, Mathf.PI + 0.06f);
                    float depth = sh.d0 + sh.oD[i] + 0.14f * Mathf.Sin(_seaTOld * 0.9f + kind.phase[k] * 3f);  // the school is a band in the water, not a sheet
                    Vector3 at = GlassAtOld(s, phi, depth, out Vector3 e, out Vector3 up);
                    float fa = 0f; float fd = 0f;
                    if (danger) for (int si = 0; si < 6; si++)
                    {                                                                        // fish know where the sharks are
                        Vector3 dv = at - _sharkAtOld[si]; float sd = dv.magnitude;
                        // Only sharks within 6 units frighten a fish, with fright rising linearly
                        // from 0 at 6 to 1 at contact. The strongest one sets the side to dodge
                        // toward.
                        if (sd >= 6f) continue;
                        float ad = 1f - sd / 6f;
                        if (ad > fa) { fa = ad; fd = Vector3.Dot(dv, e) >= 0f ? 1f : -1f; }  // kick sideways off the nearest approach
                    }
                    // Fright rises at rate 7 and fades at 1.3, both used as Lerp factors.
                    sh.flee[i] = Mathf.Lerp(sh.flee[i], fa, dt * (fa > sh.flee[i] ? 7f : 1.3f));   // quick onto a new fright, easier away
                    float fl = sh.flee[i];
                    // At full fright a fish lifts 2.4 along up and shifts 1.6 sideways.
                    if (fl > 0.01f) at += up * (2.4f * fl) + e * (fd * 1.6f * fl);
                    // On the first step, or with a tiny dt, the heading comes from the circuit's
                    // direction of travel instead of a finite difference.
                    Vector3 vel = sh.prev[i] == Vector3.zero || dt < 0.0001f
                        ? e * (-sa * Mathf.Sign(sh.w)) : (at - sh.prev[i]) / dt;
                    sh.prev[i] = at;
                    float spd = vel.magnitude;
                    // The target beat is 0.55 + spd / pace + 1.5 · fright, clamped to [0.5, 2.6].
                    // Cruising at pace with no fright gives 1.55.
                    kind.swim[k] = Mathf.Lerp(kind.swim[k], Mathf.Clamp(0.55f + spd / sh.pace + fl * 1.5f, 0.5f, 2.6f), dt * 4f);
                    // A fish that is nearly still faces along e instead of a noisy velocity.
                    kind.m[k] = PoseOld(at, spd > 0.05f ? vel : e, 0f, sh.scale);
                }
            }
        }

        /// <summary>
        /// Each jelly bobs ±0.35 sideways and ±0.8 vertically about its fixed anchor and spins 20°
        /// per unit of phase. The sizes step through seven values by index.
        /// </summary>
        private static void StepJelliesOld()
        {
            for (int i = 0; i < _jellyOld.count; i++)
            {
                float ph = _seaTOld * _jellyRateOld[i] + i * 1.7f;
                var at = _jellyAtOld[i] + new Vector3(Mathf.Sin(ph) * 0.35f, Mathf.Sin(ph * 0.6f + i) * 0.8f, Mathf.Cos(ph * 0.8f) * 0.35f);
                _jellyOld.m[i] = Matrix4x4.TRS(W(at), _rot * Quaternion.Euler(Mathf.Sin(ph * 1.3f) * 8f, ph * 20f, 0f), Vector3.one * (FinSink + 0.09f * (i % 7)));
            }
        }

        /// <summary>
        /// Hands each kind's instance matrices to DrawOld.
        /// </summary>
        private static void DrawLifeOld()
        {
            DrawOld(_sharkOld);
            DrawOld(_baitOld); DrawOld(_fusilierOld); DrawOld(_jackOld); DrawOld(_grouperOld);
            DrawOld(_wrasseOld); DrawOld(_mantaOld); DrawOld(_rayOld); DrawOld(_jellyOld);
        }

        // shore leave and recycling empty the old scenes' kind fields — forget instead of carryover-checking every one
        private static void ForgetLifeOld()
        {
            _sharkOld = _jellyOld = _rayOld = _mantaOld = _wrasseOld = _grouperOld = _jackOld = _fusilierOld = _baitOld = null;
            _shoalsOld.Clear(); _runnersOld.Clear(); for (int k = 0; k < 6; k++) _sharkRunOld[k] = null;
            _jellyAtOld = null; _jellyRateOld = null; _lifeZoneOld = 0;
            // −1 means no shark is striking, which CueOld and StepRunnersOld test for.
            _thudOld = null; _strikeOld = -1; _strikePhaseOld = 0; _strikeHitAtOld = -99f; _shudderTOld = 0f; _strikeBluffOld = false;
        }
    }
}
