using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Six cars on the avenue between its two interior crossings, two lanes each way.
    // A car that reaches the end of the stretch goes back to its start when neither end
    // is seen and the lane is free there; otherwise it turns about into the other lane.
    public sealed class SwingBroadwayCars : MonoBehaviour
    {
        /// <summary>
        /// U converts world units to this script's units. Positions are multiplied by U on reading
        /// and divided by U on writing.
        /// </summary>
        private const float U = 6.76f, TimesX = 0f, TimesZ = -950f,
                            Ang = 0.34f;                                // rad
        private const int Gz0 = -2, Gz1 = -1, CarN = 6;               // the two interior crossings, and the number of cars
        private const float LaneOff = 35f;
        private const float StopGap = 8f, StopGap0 = 8f;

        private SwingTraffic _traffic;
        private readonly List<Bw> _bw = new List<Bw>(CarN);

        private static float Sin { get { return Mathf.Sin(Ang); } }
        private static float Cos { get { return Mathf.Cos(Ang); } }

        private static float DirX { get { return Sin; } }
        private static float DirZ { get { return Cos; } }
        private static float NX { get { return Cos; } }               // to its right, for the lane sideways
        private static float NZ { get { return -Sin; } }
        // s = x sin(θ) + z cosθ along the road
        private static float S0 { get { return ((Gz0 - 0.5f) * SwingCityBoxes.CellZ - TimesZ) / Cos; } }
        private static float S1 { get { return ((Gz1 + 0.5f) * SwingCityBoxes.CellZ - TimesZ) / Cos; } }

        // (x, z) the road's centre at parameter s
        private static void Point(float s, out float x, out float z)
        {
            x = TimesX + s * DirX;
            z = TimesZ + s * DirZ;
        }

        private void Start()
        {
            _traffic = SwingTraffic.Instance;
            if (_traffic == null) return;
            float a = S0, b = S1;
            // Cars start spread evenly over the stretch, and their directions alternate.
            for (int i = 0; i < CarN; i++)
            {
                var c = _traffic.SpawnShell();
                if (c == null) continue;
                c.bway = true;
                var u = new Bw { car = c, dir = (i % 2 != 0) ? -1f : 1f,
                                 s = a + (i / (float)CarN) * (b - a),
                                 cruise = UnityEngine.Random.Range(80f, 150f) };
                // Positive lane offset is to the right of the road's +s direction, so each
                // direction keeps to its own side.
                u.lane = u.dir > 0f ? LaneOff : -LaneOff;
                u.speed = u.cruise;
                c.alongZ = true;
                c.dir = u.dir;
                _bw.Add(u);
                Write(u);
            }
        }

        private void Update()
        {
            if (_bw.Count == 0) return;
            if (SwingNet.Following) return;
            // Capped at 0.033 s, so a long frame cannot throw a car past a car ahead or a stop
            // line.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            float a = S0, b = S1;
            if (b - a <= 1f) return; // degenerate span - nothing to run
            float end = 21.84f;
            for (int i = 0; i < _bw.Count; i++)
            {
                var u = _bw[i];
                if (u.car == null || u.car.loose) continue;
                if (u.round >= 0f)
                {
                    // Turning about on a half circle of the lane's radius.
                    float turn = Mathf.Min(u.cruise, 45f);
                    u.speed += (turn - u.speed) * Mathf.Min(1f, dt * 2f);
                    // The angle advances by arc length over radius. The half circle from one lane
                    // to the other has radius LaneOff.
                    u.round += u.speed * dt / LaneOff;
                    if (u.round >= Mathf.PI)
                    {
                        // a half turn done: now heading the other way in the other lane
                        u.round = -1f;
                        u.dir = -u.dir;
                        u.lane = -u.lane;
                    }
                    u.car.speed = u.speed;
                    u.car.vel = u.speed * u.dir;
                    Write(u);
                    continue;
                }
                // The nearest car ahead going the same way.
                float gap = float.PositiveInfinity;
                for (int j = 0; j < _bw.Count; j++)
                {
                    var w = _bw[j];
                    if (w == u || w.car == null || w.car.loose || w.round >= 0f || w.dir != u.dir) continue;
                    // 43.68 is the car length. d is the bumper gap, and d > -43.68 keeps only cars
                    // strictly ahead.
                    float d = (w.s - u.s) * u.dir - 43.68f;
                    if (d > -43.68f && d < gap) gap = d;
                }
                // The coming junction's stop line reads as a car ahead.
                float jStop = JunctionStop(u, end);
                if (jStop < gap) gap = jStop;
                float sp0 = u.speed;
                // The car cruises when the gap is at least 8 plus one second of travel. Otherwise
                // the goal scales down. At speed 100 with a gap of 58: (58 - 8)/100 = 0.5 of
                // cruise. At 8 or less the goal is 0.
                float goal = (gap >= StopGap0 + sp0 * 1f) ? u.cruise
                           : u.cruise * Mathf.Clamp01((gap - StopGap0) / Mathf.Max(1f, StopGap0 + sp0 * 1f - StopGap0));
                // Braking closes on the goal faster (4.5/s) than speeding up (1.6/s).
                u.speed += (goal - u.speed) * Mathf.Min(1f, dt * (goal < u.speed ? 4.5f : 1.6f));
                u.s += u.speed * u.dir * dt;
                // The exit sits LaneOff short of the end, leaving room for the half circle's
                // forward bulge.
                float exit = u.dir > 0f ? b - LaneOff - end : a + LaneOff + end;
                float entry = u.dir > 0f ? a + end : b - end;
                // Reached or passed the exit in the car's own direction.
                if ((u.s - exit) * u.dir >= 0f)
                {
                    // Back to the start when neither end is seen and the lane is free there.
                    if (!Seen(exit, u.lane) && !Seen(entry, u.lane) && LaneFree(u, entry)) u.s = entry;
                    else { u.s = exit; u.round = 0f; }  // or turn about
                }
                u.car.speed = u.speed;
                u.car.vel = u.speed * u.dir;
                Write(u);
            }
        }

        // The gap to the nearest crossing ahead that does not let this car through.
        private float JunctionStop(Bw u, float nose)
        {
            var J = SwingBroadwayJoins.Joins;
            float g = float.PositiveInfinity;
            for (int k = 0; k < J.Count; k++)
            {
                var j = J[k];
                for (int l = 0; l < j.legs.Count; l++)
                {
                    var leg = j.legs[l];
                    if (!leg.diagonal || leg.side != -u.dir) continue;
                    // Distance from this car's nose to the leg's stop bar along its heading. Only
                    // crossings within 400 ahead count.
                    float d = (j.along - u.dir * leg.bar1 - u.s) * u.dir - nose;
                    if (d <= 0f || d > 400f) continue;
                    if (Lets(j)) continue;
                    if (d < g) g = d;
                }
            }
            return g;
        }

        private bool Lets(SwingBroadwayJoins.Join J)
        {
            var tf = SwingTraffic.Instance;
            // With no traffic system, every crossing lets cars through.
            if (tf == null) return true;
            if (tf.TlState(J.gx, J.gz, true) != "green") return false;
            // Other traffic still inside the junction blocks it.
            var racers = tf.Cars;
            for (int i = 0; i < racers.Count; i++)
            {
                var r = racers[i];
                if (r == null || r.loose || r.parked || r.bway) continue;
                if (r.root == null) continue;
                // Converted to this script's units before testing against the junction.
                Vector3 rp = r.root.position * U;
                if (SwingBroadwayJoins.Inside(J, new Vector2(rp.x, rp.z), true)) return false;
            }
            return true;
        }

        // Is this spot of the lane in view.
        private static bool Seen(float s, float lane)
        {
            float x, z;
            Point(s, out x, out z);
            // Tested at a fixed height of 10.14 in the lane, at that point of the road.
            return !SwingBystanders.HiddenFromView(new Vector3(x + lane * NX, 10.14f, z + lane * NZ));
        }

        private bool LaneFree(Bw u, float s)
        {
            for (int i = 0; i < _bw.Count; i++)
            {
                var w = _bw[i];
                if (w == u || w.car == null || w.dir != u.dir) continue;
                // 87.36 is two car lengths: the re-entry spot needs that much clearance from any
                // car going the same way.
                if (Mathf.Abs(w.s - s) < 87.36f) return false;
            }
            return true;
        }

        private void Write(Bw u)
        {
            if (u.car == null || u.car.root == null) return;
            float s = u.s, lane = u.lane, fx = u.dir * DirX, fz = u.dir * DirZ;
            if (u.round >= 0f)
            {
                // On the half circle of the turn.
                float r = Mathf.Abs(u.lane), th = u.round;
                // At th = 0 this is the straight pose. At th = π, s is back to u.s and lane is
                // -u.lane, matching the state Update sets when the turn ends.
                s = u.s + u.dir * r * Mathf.Sin(th);
                lane = u.lane * Mathf.Cos(th);
                // The tangent of the half circle: along the road by cos, across toward the other
                // lane by sin.
                float gx = u.dir * r * Mathf.Cos(th);
                float gy = -u.lane * Mathf.Sin(th);
                fx = gx * DirX + gy * NX;
                fz = gx * DirZ + gy * NZ;
            }
            float rx, rz;
            Point(s, out rx, out rz);
            float px = rx + lane * NX;
            float pz = rz + lane * NZ;
            float y = SwingCityBoxes.StreetSurfaceHeightAt(px, pz);
            u.car.root.position = new Vector3(px, y, pz) / U;
            // A near-zero heading keeps the last rotation instead of snapping.
            if (fx * fx + fz * fz > 1e-8f)
                u.car.root.rotation = Quaternion.Euler(0f, Mathf.Atan2(fx, fz) * Mathf.Rad2Deg, 0f);
        }

        private sealed class Bw
        {
            public SwingTraffic.Car car;
            public float s;
            public float lane;
            public float dir;
            public float cruise;
            public float speed;
            public float round = -1f;           // -1 on the straight, else the angle into the turn
        }
    }
}
