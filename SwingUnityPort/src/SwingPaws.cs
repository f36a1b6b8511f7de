using System;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// One four-paw reckoning, owned by whoever owns the body — slice, neko, or shrew.
    /// </summary>
    public sealed class SwingPaws
    {
        public struct Stride
        {
            public float stance;     // fraction of a cycle a foot spends on the ground, 0..1
            public float length;     // stride length
            public float hindStance;  // a hind foot's own stance; 0 means share the forelegs'
            public bool  oneDown;     // hold a due paw while no more than one paw is down
            public float speed;      // ground this body travels on its own legs
            public Vector3 vel;      // the body's velocity, which a landing foot leads by
            public float lift;       // how high the paw goes over a step
            public float gait;       // how far ahead of home a foot lands, as a share of half a stride
            public float settle;     // how far a paw may be off home before a stopped body puts it back
            public float settleTime; // how long that last placing takes
            public float minSwing;    // shortest a step ever gets, so a fast body does not spin them
            public float maxSwing;    // and the longest, so a crawl does not dawdle in the air
            public float reach;       // how far a paw may drift off home before it must step; 0 = a share of the stride
            public float turn;        // how fast it changes course on its own, degrees a second
            public Vector3 pivot;     // what the course curves around, flat and in world space
        }

        public const int N = 4;
        public readonly Vector3[] home = new Vector3[N]; // flat beneath the body, out where the paw belongs
        public readonly Vector3[] free = new Vector3[N]; // where it would be on its own
        public readonly float[] ground = new float[N];   // 1 = on whatever it stands on, 0 = in the air
        public readonly Vector3[] ahead = new Vector3[N]; // the way home is pushed out when the paw lands
        /// <summary>
        /// Each foot's offset in the shared phase; a whole-number crossing of phase + offs - stance
        /// marks its next step.
        /// </summary>
        public readonly float[] offs = new float[N];
        public readonly Vector3[] at = new Vector3[N];
        public readonly float[] up = new float[N];       // how high each foot is being lifted, 0..1
        public Func<Vector3, float> groundAt; // where the street is at a world point
        public float seed;                    // a different spot to start each stride from

        private readonly Vector3[] _plant = new Vector3[N];
        private readonly Vector3[] _from = new Vector3[N];
        private readonly Vector3[] _foot = new Vector3[N];
        private readonly float[] _s = new float[N], _dur = new float[N], _h = new float[N];
        private readonly float[] _w = new float[N], _wv = new float[N];
        private readonly int[] _cyc = new int[N];
        private readonly bool[] _swing = new bool[N];
        private readonly Vector3[] _tu = new Vector3[N];
        private int _starts;
        private bool _set, _going;

        // each foot's own stance, or the shared one where it has none of its own.
        private static float StanceOf(int i, in Stride g)
        {
            // Feet 2 and 3 are the hind ones; the stance is kept within 0.1..0.9 so neither stance
            // nor swing reaches zero length.
            return Mathf.Clamp(i >= 2 && g.hindStance > 0f ? g.hindStance : g.stance, 0.1f, 0.9f);
        }

        public void Reset() { _set = false; }

        // Put every paw where it belongs at once — for when the body has been put down somewhere
        // rather than walked there.
        public void Seed(Vector3[] where, float phase, float stance)
        {
            for (int i = 0; i < N && i < where.Length; i++)
            {
                _plant[i] = _foot[i] = at[i] = where[i];
                _swing[i] = false; _s[i] = 0; up[i] = 0; _w[i] = 1f; _wv[i] = 0f;
                // The cycle is recorded as already current so no paw steps at once just from being
                // seeded.
                _cyc[i] = Cyc(phase + offs[i] - Mathf.Clamp(stance, 0.1f, 0.9f));
            }
            _set = true; _going = false;
        }

        private static int Cyc(float x) { return Mathf.FloorToInt(x); }
        private static float Frac(float x) { return x - Mathf.Floor(x); }
        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: it starts and ends at rest, so a foot leaves and lands without a jolt.
            return x * x * (3f - 2f * x);
        }
        // ground is flat to within a step, so what matters is how far across it each foot travels.
        private static float FlatSq(Vector3 v) { return v.x * v.x + v.z * v.z; }

        private float GroundY(Vector3 p, float fallback)
        {
            return groundAt != null ? groundAt(p) : fallback;
        }

        // ---------------- the stepping ----------------

        /// <summary>
        /// Move one frame forward, spot by spot, toward where the body wants to be.
        /// </summary>
        public void Step(float dt, ref float phase, in Stride g)
        {
            // how fast each home point sweeps round the pivot while turning: the average and the fastest.
            float turned = 0f, faster = 0f;
            // Turns below 4 degrees a second are treated as straight.
            bool bending = Mathf.Abs(g.turn) > 4f;
            float rate = g.turn * Mathf.Deg2Rad;
            for (int i = 0; i < N; i++)
            {
                if (!bending){ _tu[i] = Vector3.zero; continue; }
                Vector3 arm = home[i] - g.pivot;
                // Velocity of a point swung round the pivot: the arm turned a quarter round, times
                // the rate in radians.
                Vector3 tu = new Vector3(arm.z, 0f, -arm.x) * rate;
                _tu[i] = tu;
                float sp = Mathf.Sqrt(tu.x * tu.x + tu.z * tu.z);
                // Average of the four feet, since each adds a quarter.
                turned += 0.25f * sp;
                faster = Mathf.Max(faster, sp);
            }
            // Share of the motion that comes from turning; 0 when there is no turn, near 1 when
            // turning on the spot.
            float trail = turned > 0.001f ? turned / (turned + Mathf.Max(0f, g.speed)) : 0f;
            float cruise = turned * trail;

            bool relocate = !_set;
            if (_set)
            {
                // how far out a paw may be before the body counts as having left it behind;
                // a paw mid-stride is allowed what the body covers in the longest swing.
                float reach = Mathf.Max(1.5f, 1.5f * g.length + Mathf.Max(0f, g.reach));
                // Example: reach 1.5, speed 2, fastest sweep 0, longest swing 0.4 gives 2.3.
                float allowance = reach + (g.vel.magnitude + faster) * g.maxSwing;
                for (int i = 0; i < N; i++)
                {
                    float a = _swing[i] ? allowance : reach;
                    if (FlatSq(_plant[i] - home[i]) > a * a) { relocate = true; break; }
                }
            }
            if (relocate)
            {
                // put every foot down where it belongs — no stride in flight, nothing carried over.
                for (int i = 0; i < N; i++)
                {
                    _plant[i] = _foot[i] = home[i];
                    // Weight comes straight from ground so a paw already in the air stays with its
                    // own free point.
                    _swing[i] = false; _s[i] = 0; up[i] = 0; _w[i] = Mathf.Clamp01(ground[i]); _wv[i] = 0f;
                    _cyc[i] = Cyc(phase + offs[i] - StanceOf(i, in g));
                    at[i] = Vector3.Lerp(free[i], home[i], _w[i]);
                }
                // Records whether the body is already moving, so a body placed while moving does
                // not get a fresh first step.
                _set = true; _going = g.speed > 0.04f;
                return;
            }
            if (dt <= 0f) // an initial placement: where they stand is already right, nothing to advance
            {
                for (int i = 0; i < N; i++) at[i] = Vector3.Lerp(free[i], _foot[i], _w[i]);
                return;
            }

            float stance = Mathf.Clamp(g.stance, 0.1f, 0.9f);
            bool moving = g.speed > 0.04f || cruise > 0.05f;
            float vm = g.vel.magnitude;
            Vector3 vdir = vm > 0.0001f ? g.vel / vm : Vector3.zero;

            // how much of the body each foot is carrying, eased rather than switched.
            for (int i = 0; i < N; i++)
            {
                float before = _w[i];
                // Kept inside 0..1 because SmoothDamp can overshoot.
                _w[i] = Mathf.Clamp01(Mathf.SmoothDamp(_w[i], Mathf.Clamp01(ground[i]), ref _wv[i],
                                          0.06f, float.PositiveInfinity, dt));
                // a paw all but off the ground is held where it would be on its own, on the ground below.
                if (_w[i] < 0.02f || before < 0.02f)
                {
                    Vector3 fp = free[i]; fp.y = GroundY(fp, home[i].y);
                    _plant[i] = _foot[i] = fp; _swing[i] = false; _s[i] = 0;
                }
            }

            // the body starts moving while nothing is mid-stride: the first step goes to the paw
            // furthest behind along the way it moves, ties broken by the seed, a little before
            // its turn comes.
            if (moving && !_going)
            {
                float hindmost = float.MaxValue;
                bool midStride = false;
                for (int i = 0; i < N; i++)
                {
                    midStride |= _swing[i];
                    if (!_swing[i] && _w[i] < 0.5f) continue;
                    hindmost = Mathf.Min(hindmost, Vector3.Dot(_plant[i] - home[i],
                        WayOf(i, in g, vdir, bending)));
                }
                if (!midStride && hindmost < float.MaxValue)
                {
                    // The golden-ratio step gives each start a different spot in 0..1 for the same
                    // seed.
                    float spike = Frac(seed * 7.13f + _starts * 0.6180339f); _starts++;
                    int ties = 0;
                    for (int i = 0; i < N; i++)
                        if (!_swing[i] && _w[i] >= 0.5f &&
                            Vector3.Dot(_plant[i] - home[i], WayOf(i, in g, vdir, bending)) <= hindmost + 0.01f)
                            ties++;
                    // Capped at ties - 1 in case spike * ties rounds up to ties.
                    int pick = Mathf.Min(ties - 1, (int)(spike * ties));
                    int first = 0;
                    for (int i = 0; i < N; i++)
                    {
                        if (!_swing[i] && _w[i] >= 0.5f &&
                            Vector3.Dot(_plant[i] - home[i], WayOf(i, in g, vdir, bending)) <= hindmost + 0.01f)
                        { if (pick-- == 0) { first = i; break; } }
                    }
                    // The first step comes 0.01 to 0.12 of a cycle before its turn.
                    float late = 0.01f + 0.11f * Frac(spike * 13.37f + seed);
                    // Phase set so foot first's cycle turns after late more of a cycle has passed.
                    phase = stance - offs[first] - late;
                    phase -= Mathf.Floor(phase); // keep it in 0..1
                    // Every cycle is recounted against the new phase, so no foot sees a turn from
                    // the jump itself.
                    for (int i = 0; i < N; i++) _cyc[i] = Cyc(phase + offs[i] - StanceOf(i, in g));
                }
            }
            _going = moving;

            // turning on the spot still advances the cycle.
            float cycle = g.length / stance;
            if (cruise > 0f && cycle > 1e-4f) phase += dt * cruise / cycle;

            // how long a step takes at this pace.
            float rel = g.speed + cruise;
            // The swing takes the non-stance share of a cycle at the current pace; with no pace
            // the longest swing is used.
            float swingMax = rel > 0.001f ? (1f - stance) * cycle / rel : g.maxSwing;
            swingMax = Mathf.Clamp(swingMax, g.minSwing, g.maxSwing);
            // how far a paw may drift off its home before it must step.
            float settle = g.reach > 0f ? g.reach : g.length * 0.62f + g.settle * 2f;

            // turning over which cycle each foot is in, then lifting a paw left too far behind,
            // one whose turn has come, or — once stopped — the one farthest from home.
            int settler = -1; float settling = 0f;
            for (int i = 0; i < N; i++)
            {
                float sd = StanceOf(i, in g);
                int c = Cyc(phase + offs[i] - sd);
                // True once the foot's cycle count goes past the last one recorded.
                bool same = c > _cyc[i]; // this paw's own cycle has turned and is asking for a step
                // Paws in the air or barely loaded just keep their count current so they do not
                // step later on a stale turn.
                if (_swing[i] || _w[i] < 0.5f) { _cyc[i] = c; continue; }
                // with no more than one paw down, a paw that is due or left behind waits.
                if (g.oneDown && Down() <= 1 && (same || FlatSq(_plant[i] - home[i]) > settle * settle)) continue;
                _cyc[i] = c;
                float dur = sd == stance ? swingMax
                                         : Mathf.Clamp(rel > 0.001f ? (1f - sd) * cycle / rel : g.maxSwing,
                                                       g.minSwing, g.maxSwing * (1f - sd) / Mathf.Max(0.05f, 1f - stance));
                float spread = FlatSq(_plant[i] - home[i]);
                // A paw left behind steps quicker, at 80% of the usual time but not below the
                // shortest.
                if (spread > settle * settle)     Lift(i, Mathf.Max(g.minSwing, dur * 0.8f), g.lift); // left behind
                else if (moving && same) Lift(i, dur, g.lift); // on its turn
                else if (!moving && spread > g.settle * g.settle && spread > settling && Free(i))
                { settling = spread; settler = i; }
            }
            // a stopped body puts back the paw left farthest out of place, with a step no higher than it needs.
            if (settler >= 0)
            {
                // Lift up to 0.6 of the distance out, so a small shuffle is a low step.
                Lift(settler, g.settleTime, Mathf.Min(g.lift, Mathf.Sqrt(settling) * 0.6f));
            }

            // walk each foot: mid-stride ones toward where the body is going, planted ones
            // exactly where they were put down.
            for (int i = 0; i < N; i++)
            {
                Vector3 target;
                if (_swing[i])
                {
                    // Durations under 0.02 are raised to it so a step never takes less than that.
                    _s[i] += dt / Mathf.Max(0.02f, _dur[i]);
                    float t = Mathf.Clamp01(_s[i]);
                    // the landing spot leads home by what the body covers in the rest of the swing.
                    Vector3 land = home[i] + ahead[i] * (g.length * 0.5f * Mathf.Clamp01(g.gait))
                                           + g.vel * ((1f - t) * _dur[i]);
                    // turning, the foot also follows the arc the body sweeps.
                    if (bending)
                    {
                        land += _tu[i] * ((1f - t) * _dur[i])
                              + Vector3.ClampMagnitude(_tu[i] * (0.5f * g.length * trail
                                    / Mathf.Max(rel, 0.001f)), 0.75f * g.length);
                    }
                    land.y = GroundY(land, home[i].y);
                    target = Vector3.Lerp(_from[i], land, Smooth(t));
                    float arc = Mathf.Sin(t * Mathf.PI);
                    // Extra height early in the swing, up to a quarter more, so the paw clears the
                    // ground as it leaves.
                    target.y += _h[i] * arc * (1f + 0.25f * (1f - t));
                    up[i] = arc;
                    // On landing the foot snaps to the landing spot and becomes the new planted
                    // point.
                    if (_s[i] >= 1f) { _plant[i] = land; _swing[i] = false; target = land; up[i] = 0f; }
                }
                else
                {
                    target = _plant[i]; up[i] = 0f; // the spot it is held at
                }
                _foot[i] = target;
                at[i] = Vector3.Lerp(free[i], target, _w[i]);
            }
        }

        // the heading a paw's position is measured against: the body's own track going straight,
        // and the track bent by the turn while turning.
        private Vector3 WayOf(int i, in Stride g, Vector3 vdir, bool turning)
        {
            if (!turning) return vdir;
            Vector3 dir = g.vel + _tu[i];
            float m = Mathf.Sqrt(dir.x * dir.x + dir.z * dir.z);
            return m > 0.0001f ? new Vector3(dir.x, 0f, dir.z) / m : vdir;
        }
        private int Down()
        {
            int n = 0;
            for (int i = 0; i < N; i++) if (!_swing[i] && _w[i] >= 0.5f) n++;
            return n;
        }
        private bool Free(int i)
        {
            // i ^ 3 is the paw diagonal to i: 0 with 3, 1 with 2.
            for (int j = 0; j < N; j++) if (j != i && j != (i ^ 3) && _swing[j]) return false;
            return true;
        }
        private void Lift(int i, float dur, float h)
        {
            _swing[i] = true; _s[i] = 0f; _dur[i] = dur; _h[i] = h; _from[i] = _plant[i];
        }

        /// <summary>Whether a given foot is mid-stride right now.</summary>
        public bool Stepping(int i) { return _swing[i]; }

        // ---------------- the leg image ----------------

        // A planar leg solved to its foot: hip -> knee -> ankle, with a roll toward the target's side.
        // Reach the target when it can, and stretch the shin a little, up to `most`, when that is
        // not enough.
        public static void Leg(Vector3 d, float upper, float lower, bool kneeForward, float most,
                               out float thigh, out float shin, out float roll, out float stretch)
        {
            // roll to the target's side first, then solve in that plane.
            float toward = d.y <= 0f ? 1f : -1f;
            float vert = Mathf.Sqrt(d.x * d.x + d.y * d.y) * toward;
            // The roll is held to 25 degrees either way, and the divisor is at least 0.05 so a
            // near-level target does not spin it.
            roll = Mathf.Clamp(Mathf.Atan2(d.x, Mathf.Max(0.05f, Mathf.Abs(vert))) * Mathf.Rad2Deg, -25f, 25f);
            float along = d.z;

            float dist = Mathf.Sqrt(vert * vert + along * along);
            stretch = 1f;
            if (dist > upper + lower)
                stretch = Mathf.Min(most, dist / (upper + lower) * 1.0001f);
            float lo = lower * stretch;
            // Distances are kept inside the triangle the two bones can make, so the arccosines
            // below stay defined.
            dist = Mathf.Clamp(dist, Mathf.Abs(upper - lo) + 0.0001f, upper + lo - 1e-5f);

            float aim = Mathf.Atan2(along, vert);
            // Law of cosines: the hip angle between the thigh and the line to the target.
            float a0 = Mathf.Acos(Mathf.Clamp((upper * upper + dist * dist - lo * lo) / (2f * upper * dist), -1f, 1f));
            // Law of cosines: the knee's inner angle; pi minus it is how far the shin bends off
            // the thigh's line.
            float b0 = Mathf.Acos(Mathf.Clamp((upper * upper + lo * lo - dist * dist) / (2f * upper * lo), -1f, 1f));
            float fold = kneeForward ? 1f : -1f;
            float theta = aim + fold * a0;       // thigh, from the straight-down line
            float tilt = -fold * (Mathf.PI - b0); // shin, relative to the thigh
            thigh = -theta * Mathf.Rad2Deg;
            shin = -tilt * Mathf.Rad2Deg;
        }
    }
}
