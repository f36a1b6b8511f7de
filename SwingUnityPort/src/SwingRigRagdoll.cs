using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Distance-constrained particle ragdoll on the 15 humanoid joints, or on a
    // creature body plan. Verlet nodes, length relaxation over bones + cross
    // braces; floor from the city grid / rooms.
    public sealed class SwingRigRagdoll : ISwingRagBody
    {
        public sealed class Node
        {
            public Vector3 pos, prev, lastGood;
            public float r, lm;
            public float w;
        }

        public struct Bone { public int a, b; public float len; }

        public enum K { Pelvis, Chest, Head, ShL, ElL, HaL, ShR, ElR, HaR, HipL, KnL, FtL, HipR, KnR, FtR }

        public const int Count = 15;
        public readonly Node[] N;
        public Bone[] C;
        static readonly int[] KMap = { (int)K.Pelvis, (int)K.Chest, (int)K.Head, (int)K.ShL, (int)K.ElL, (int)K.HaL, (int)K.ShR, (int)K.ElR, (int)K.HaR, (int)K.HipL, (int)K.KnL, (int)K.FtL, (int)K.HipR, (int)K.KnR, (int)K.FtR };
        public float motion, age;
        public bool throwArc;
        int _contacts;
        public float h = 1f / 60f;
        public readonly SwingRagdollBrain Brain = new SwingRagdollBrain();

        // --- body plan (null = humanoid 15) ---
        public readonly SwingBodyPlan Plan;
        // Optional floor override (position, radius → floor height). NoCity
        // skips the wall, car hull and water-surface resolves.
        public System.Func<Vector3, float, float> Ground;
        public bool NoCity;
        // Largest step Advance() hands to Step() (a frame splits into up to 5).
        public const float MaxStep = 1f / 45f;

        static readonly float[] R = { 1.35f, 1.35f, 1.08f, 0.82f, 0.62f, 0.6f, 0.82f, 0.62f, 0.6f, 0.78f, 0.72f, 0.68f, 0.78f, 0.72f, 0.68f };
        static readonly float[] LM = { 0.72f, 1f, 1.3f, 1.1f, 1.24f, 1.36f, 1.1f, 1.24f, 1.36f, 0.55f, 0.34f, 0.12f, 0.55f, 0.34f, 0.12f };
        static readonly float[] W = { 0.09f, 0.08f, 0.22f, 0.28f, 0.55f, 0.95f, 0.28f, 0.55f, 0.95f, 0.26f, 0.42f, 0.8f, 0.26f, 0.42f, 0.8f };
        // Bones first, then cross braces.
        static readonly int[,] Bones = {
            { 0,1 },{ 1,2 },{ 1,3 },{ 1,6 },{ 3,4 },{ 4,5 },{ 6,7 },{ 7,8 },{ 0,9 },{ 0,12 },{ 9,10 },{ 10,11 },{ 12,13 },{ 13,14 },
            { 3,6 },{ 9,12 },   // shoulders / hips
            { 3,9 },{ 6,12 },{ 3,12 },{ 6,9 },{ 3,0 },{ 6,0 },{ 2,3 },{ 2,6 }};
        // 14 tree edges — parent→child, root-first order (0 pelvis, 1 chest,
        // 2 head, 3 shL, 4 elL, 5 haL, 6 shR, 7 elR, 8 haR, 9 hipL, 10 knL, 11 ftL,
        // 12 hipR, 13 knR, 14 ftR): the spanning tree of the bone set, no braces.
        static readonly int[,] Chain = { { 0,1 },{ 1,2 },{ 1,3 },{ 3,4 },{ 4,5 },{ 1,6 },{ 6,7 },{ 7,8 },{ 0,9 },{ 9,10 },{ 10,11 },{ 0,12 },{ 12,13 },{ 13,14 } };

        public void Think(Vector3 hitDir, float force, int hurtJoint, bool alive, bool thrown, Vector3 hitAt) =>
            Brain.Begin(this, KMap, hitDir, force, hurtJoint, alive, thrown, hitAt);

        // ISwingRagBody view.
        int ISwingRagBody.NodeTotal => N.Length;
        Vector3 ISwingRagBody.NodePos(int i) => N[i].pos;
        /// <summary>
        /// This returns the displacement per step, not per second.
        /// </summary>
        Vector3 ISwingRagBody.NodeVel(int i) => N[i].pos - N[i].prev;
        /// <summary>
        /// dv is per second. Lowering prev by dv·h adds dv to the implicit velocity.
        /// </summary>
        void ISwingRagBody.NodeImpulse(int i, Vector3 dv) => N[i].prev -= dv * h;
        void ISwingRagBody.NodeShift(int i, Vector3 d) => N[i].pos += d;
        float ISwingRagBody.NodeInvMass(int i) => N[i].w;
        float ISwingRagBody.NodeRadius(int i) => N[i].r;

        // Humanoid anatomy tables.
        internal static float[] HumanR => R;
        internal static float[] HumanLM => LM;
        internal static float[] HumanW => W;
        internal static int[,] HumanBones => Bones;
        internal static int[,] HumanChain => Chain;

        public SwingRigRagdoll()
        {
            N = new Node[Count];
            for (int i = 0; i < Count; i++) N[i] = new Node { r = R[i], lm = LM[i], w = W[i] };
            int nb = Bones.GetLength(0);
            C = new Bone[nb];
            for (int i = 0; i < nb; i++) C[i] = new Bone { a = Bones[i, 0], b = Bones[i, 1], len = 1f };
        }

        // Creature rig: same solver, but the anatomy comes from a SwingBodyPlan
        // instead of the humanoid 15-node table. A null or human plan falls back
        // to the humanoid table.
        public SwingRigRagdoll(SwingBodyPlan plan)
        {
            if (plan != null && plan.human) plan = null;
            Plan = plan;
            if (plan == null)
            {
                N = new Node[Count];
                for (int i = 0; i < Count; i++) N[i] = new Node { r = R[i], lm = LM[i], w = W[i] };
                int nbH = Bones.GetLength(0);
                C = new Bone[nbH];
                for (int i = 0; i < nbH; i++) C[i] = new Bone { a = Bones[i, 0], b = Bones[i, 1], len = 1f };
            }
            else
            {
                N = new Node[plan.Count];
                for (int i = 0; i < N.Length; i++) N[i] = new Node { r = plan.R[i], lm = plan.LM[i], w = plan.W[i] };
                int nb = plan.Bones.GetLength(0);
                C = new Bone[nb];
                for (int i = 0; i < nb; i++) C[i] = new Bone { a = plan.Bones[i, 0], b = plan.Bones[i, 1], len = 1f };
            }
        }
        // Keeps only constraints whose ends lie in the same piece (plan rigs only).
        public void Prune(int[] piece)
        {
            if (Plan == null || piece == null) return;
            int k = 0;
            for (int i = 0; i < C.Length; i++)
                if (C[i].a < piece.Length && C[i].b < piece.Length && piece[C[i].a] == piece[C[i].b]) C[k++] = C[i];
            if (k < C.Length) Array.Resize(ref C, k);
        }
        // Adds distance constraints between the given nodes at their current
        // spacing (plan rigs only).
        public void Weld(int[] nodes)
        {
            if (Plan == null || nodes == null || nodes.Length < 2) return;
            var list = new List<Bone>(C);
            // First ten nodes pairwise; the rest tie to the first three.
            int n0 = Mathf.Min(nodes.Length, 10);
            for (int i = 0; i < n0; i++)
                for (int j = i + 1; j < n0; j++)
                {
                    int a = nodes[i], b = nodes[j];
                    bool has = false;
                    for (int k = 0; k < list.Count && !has; k++)
                        has = (list[k].a == a && list[k].b == b) || (list[k].a == b && list[k].b == a);
                    // The new length is today's spacing, so welded nodes hold their current
                    // arrangement.
                    if (!has) list.Add(new Bone { a = a, b = b, len = Vector3.Distance(N[a].pos, N[b].pos) });
                }
            for (int k = n0; k < nodes.Length; k++)
                for (int p = 0; p < 3 && p < n0; p++)
                    list.Add(new Bone { a = nodes[k], b = nodes[p], len = Vector3.Distance(N[nodes[k]].pos, N[nodes[p]].pos) });
            C = list.ToArray();
        }
        // Plan-only: cut EVERY constraint crossing the boundary of node k's
        // branch, not just the bone into it, so the cut branch moves on its own.
        public void Sever(int k)
        {
            if (Plan == null || k < 0 || k >= N.Length) return;
            int g = 0;
            for (int i = 0; i < C.Length; i++)
                if (Plan.Under(C[i].a, k) == Plan.Under(C[i].b, k)) C[g++] = C[i];
            if (g < C.Length) Array.Resize(ref C, g);
        }

        public void Capture(Vector3[] jointWorldSource)
        {
            for (int i = 0; i < N.Length && i < jointWorldSource.Length; i++)
            { N[i].pos = jointWorldSource[i]; N[i].prev = jointWorldSource[i]; N[i].lastGood = jointWorldSource[i]; }
            // Rest lengths are taken from the captured pose. Setting pos = prev leaves the body at
            // rest.
            for (int k = 0; k < C.Length; k++) C[k].len = Vector3.Distance(N[C[k].a].pos, N[C[k].b].pos);
            age = 0f; motion = 0f; _contacts = 0; throwArc = false;
        }

        // Throw arc (explicit up velocity, random jitter) vs blast scatter
        // (mass-biased, angled away; light limbs whip most).
        public void Launch(Vector3 vel, float nx, float nz, float force, float? up = null)
        {
            // prev encodes velocity × h. The step length is reset first so that launch speeds mean
            // the same per second regardless of the previous step.
            h = 1f / 60f;
            if (up != null)
            {
                throwArc = true;
                for (int i = 0; i < N.Length; i++)
                {
                    var n = N[i]; float m = n.lm;
                    // The throw's up speed is scaled by lm, capped at 1. Heavier-lm limbs do not
                    // fly higher than the torso.
                    n.prev = new Vector3(n.pos.x - (vel.x + nx * force * m + (UnityEngine.Random.value - 0.5f) * 4f) * h,
                                         n.pos.y - (vel.y + up.Value * Mathf.Min(1f, m) + (UnityEngine.Random.value - 0.5f) * 3f) * h,
                                         n.pos.z - (vel.z + nz * force * m + (UnityEngine.Random.value - 0.5f) * 4f) * h);
                }
                return;
            }
            // The blast spread grows with force up to 52, and the lift up to 22. At force 50:
            // spread 23, heavy 10.5.
            float spread = Mathf.Min(52f, 6f + force * 0.34f);
            float heavy = Mathf.Min(22f, 4f + force * 0.13f);
            for (int i = 0; i < N.Length; i++)
            {
                var n = N[i]; float m = n.lm;
                // The lift is relative to the pelvis (lm 0.72, no lift). At force 50 a hand (1.36)
                // rises by about 6.7 and a foot (0.12) drops by about 6.3, so the body tumbles.
                float rise = (m - 0.72f) * heavy;
                n.prev = new Vector3(n.pos.x - (vel.x + nx * spread * m) * h,
                                     n.pos.y - (vel.y + rise) * h,
                                     n.pos.z - (vel.z + nz * spread * m) * h);
            }
        }

        // Swim start: ONE impulse toward the stroke/kick direction.
        public void Shove(float nx, float nz, float force, float up)
        {
            for (int i = 0; i < N.Length; i++)
            {
                var n = N[i]; float m = n.lm;
                // Only velocity changes here. Positions are left untouched.
                n.prev -= new Vector3(nx * force * m * h, up * Mathf.Min(1f, m) * h, nz * force * m * h);
            }
        }

        // Splits dt (capped at 0.1s) into up to 5 steps of at most MaxStep and
        // returns the last step's motion.
        public float Advance(float dt)
        {
            if (dt <= 0f) return motion;
            if (dt > 0.1f) dt = 0.1f;      // paused-tab cap, before the split
            // For dt = 0.05 this is ceil(0.05 / 0.0222) = 3 steps of 1/60. At the 0.1 cap it is 5
            // steps of 0.02.
            int steps = Mathf.Clamp(Mathf.CeilToInt(dt / MaxStep), 1, 5);
            float per = dt / steps, m = motion;
            for (int i = 0; i < steps; i++) m = Step(per);
            return m;
        }
        public float Step(float dt)
        {
            // Sub-step count follows the fastest node's per-tick travel.
            float vmax = 0f;
            for (int i = 0; i < N.Length; i++)
            {
                var n = N[i];
                Stabilize(n, h);
                float s = Mathf.Abs(n.pos.x - n.prev.x) + Mathf.Abs(n.pos.y - n.prev.y) + Mathf.Abs(n.pos.z - n.prev.z);
                if (s > vmax) vmax = s;
            }
            // The sub-step count is ceil(vmax / 0.55), clamped to 1..4. A fastest node moving 1.2
            // per tick gets 3 sub-steps, so no node travels much more than 0.55 between constraint
            // passes.
            int sub = Mathf.Max(1, Mathf.Min(4, Mathf.CeilToInt(vmax / 0.55f)));
            float hs = dt / sub;
            // Rescale the implicit Verlet velocities when the step length changes.
            if (h > 0f && Mathf.Abs(h - hs) > 1e-9f)
            {
                float bf = hs / h;
                for (int i = 0; i < N.Length; i++)
                {
                    var n = N[i];
                    n.prev = new Vector3(n.pos.x - (n.pos.x - n.prev.x) * bf,
                                         n.pos.y - (n.pos.y - n.prev.y) * bf,
                                         n.pos.z - (n.pos.z - n.prev.z) * bf);
                }
            }
            h = hs;
            float m = 0f;
            for (int s = 0; s < sub; s++)
            {
                m = Solve(h);
                for (int i = 0; i < N.Length; i++) Stabilize(N[i], h);
            }
            // m is the mean per-node travel of one sub-step. Scaling it by (1/60)/h gives the
            // travel a 60 Hz tick would show, so the value does not depend on sub-step size. With
            // h = 1/120 the factor is 2, and m = 0.1 reports as motion 0.2.
            motion = m * 0.0166666675f / h;   // normalized to a 60Hz tick
            return motion;
        }

        float Solve(float dt)     // returns this sub-step's mean per-node travel
        {
            SwingCarHulls.Step = dt;
            // Car hull tests are limited to hulls within 16.9 of the pelvis. Every Focus is paired
            // with the Unfocus after the loop.
            bool focus = !NoCity && SwingCarHulls.Focus(N[0].pos, 16.900002f);
            // Gravity is 90 per s², applied as a position offset of g·dt². It rises 2.3× once at
            // least two nodes touched the floor on the last relaxation pass, so a grounded body
            // settles instead of floating.
            float dt2 = 90f * (_contacts >= 2 ? SettleG : 1f) * dt * dt;
            age += dt;
            float peak = 0f;
            for (int i = 0; i < N.Length; i++)
            {
                var n = N[i];
                // This is a 0.8% velocity loss per sub-step. peak is summed before gravity, so it
                // measures inertial travel only.
                float vx = (n.pos.x - n.prev.x) * 0.992f, vy = (n.pos.y - n.prev.y) * 0.992f, vz = (n.pos.z - n.prev.z) * 0.992f;
                peak += Mathf.Abs(vx) + Mathf.Abs(vy) + Mathf.Abs(vz);
                n.prev = n.pos;
                n.pos = new Vector3(n.pos.x + vx, n.pos.y + vy - dt2, n.pos.z + vz);
            }
            Brain.Tick(this, dt, _contacts >= 2);
            // Ten relaxation passes run per sub-step. Contacts and floors are re-resolved inside
            // each pass so that constraints cannot push nodes back under the ground.
            for (int iter = 0; iter < 10; iter++)
            {
                for (int i = 0; i < C.Length; i++)
                {
                    var a = N[C[i].a]; var b = N[C[i].b];
                    // The minimum length avoids dividing by zero when two nodes coincide.
                    Vector3 d = b.pos - a.pos; float dist = d.magnitude; if (dist < 1e-4f) dist = 1e-4f;
                    // Two zero-inverse-mass ends would divide by zero. With w = 1 both shares
                    // become zero, so neither node moves.
                    float w = a.w + b.w; if (w <= 0f) w = 1f;
                    // The length error is split by inverse mass. Light nodes (hands, feet: w 0.95
                    // / 0.8) take most of the correction.
                    d *= (dist - C[i].len) / dist;
                    a.pos += d * a.w / w; b.pos -= d * b.w / w;
                }
                Brain.Limits(this);
                // Pass 1: floors, contacts, wall resolve (bulk settle)
                int contacts = 0;
                float resetFloor = float.NaN;
                // The water check uses the root only. When the ground under the pelvis lies
                // between 0.5 below and 1 above the water surface (in SurfaceAt units, ×6.76), the
                // surface is the floor for every node this pass.
                if (Ground == null && !NoCity && N.Length > 0)
                {
                    Vector3 r = N[0].pos;
                    if (SwingWaterRounds.SurfaceAt(r / 6.76f, out float sz)
                        && SwingCityBoxes.GroundHeightAt(r.x, r.z, r.y + 6.76f) / 6.76f is var p
                        && p > sz - 0.5f && p <= sz + 1f)
                        resetFloor = sz * 6.76f;
                }
                for (int i = 0; i < N.Length; i++)
                {
                    var n = N[i];
                    if (!NoCity) ResolveWall(n);
                    float floor = Ground != null ? Ground.Invoke(n.pos, n.r)
                        : !float.IsNaN(resetFloor) ? resetFloor + n.r * 0.4f
                        : SwingCityBoxes.GroundHeightAt(n.pos.x, n.pos.z, n.pos.y + n.r + 1f) + n.r;
                    // A drowned body may sink to DrownFloor even where the normal floor is higher.
                    if (ReferenceEquals(this, SwingSwim.DrownedRag) && SwingSwim.DrownFloor + n.r < floor) floor = SwingSwim.DrownFloor + n.r;
                    floor = Brain.Floor(floor, n.r);
                    // The contact band is 0.3 above the floor, so a body resting on the ground
                    // keeps counting as grounded between passes.
                    if (n.pos.y < floor + 0.3f) contacts++;
                    if (n.pos.y < floor)
                    {
                        var p = n.pos; var o = n.prev;
                        // The vertical speed reverses at 8% (a small bounce). Horizontal travel
                        // keeps 38% per contact as ground friction.
                        p.y = floor; o.y = p.y + (p.y - o.y) * 0.08f;
                        o.x += (p.x - o.x) * 0.62f; o.z += (p.z - o.z) * 0.62f;
                        float dx = p.x - o.x, dz = p.z - o.z;
                        // Sliding below 0.04 per tick (0.04² = 0.0016) is stopped outright, so
                        // limbs do not creep.
                        if (dx * dx + dz * dz < 0.0016f) { o.x = p.x; o.z = p.z; }
                        n.pos = p; n.prev = o;
                    }
                }
                if (focus)
                    for (int i = 0; i < C.Length; i++)
                    {
                        var a0 = N[C[i].a]; var b0 = N[C[i].b];
                        SwingCarHulls.Limb(ref a0.pos, ref a0.prev, ref b0.pos, ref b0.prev, Mathf.Min(a0.r, b0.r));
                    }
                // Only the last pass's count survives. It drives SettleG, Brain.Tick and Grounded
                // on the next sub-step.
                _contacts = contacts;
            }
            SwingCarHulls.Unfocus();
            return peak / N.Length;
        }

        // Room walls first, then nearby city boxes, subway floors and car hulls.
        internal static void ResolveWall(Node n)
        {
            SwingCityBoxes.EnsureObstacleCache(n.pos.x, n.pos.z);
            var box = SwingCityBoxes.NearbyObstacles;
            bool hit = SwingCityBoxes.ResolveRoomNode(ref n.pos, ref n.prev, n.r);
            // A room hit skips the city boxes for this node.
            for (int i = 0; !hit && i < box.Count; i++)
            {
                var q = box[i];
                // A node skips a box if it is already above the box's top, or was within 0.5 of it
                // on the previous step. Such a node lands on the roof through the floor pass
                // instead of being shoved sideways.
                if (q.floorOnly || n.pos.y - n.r >= q.top || n.prev.y - n.r >= q.top - 0.5f || n.pos.y + n.r <= q.baseY) continue;
                float mx = q.MinX - n.r, Mx = q.MaxX + n.r, mz = q.MinZ - n.r, Mz = q.MaxZ + n.r;
                if (n.pos.x <= mx || n.pos.x >= Mx || n.pos.z <= mz || n.pos.z >= Mz) continue;
                float vx = n.pos.x - n.prev.x, vy = n.pos.y - n.prev.y, vz = n.pos.z - n.prev.z;
                float dl = n.pos.x - mx, dr = Mx - n.pos.x, dn = n.pos.z - mz, df = Mz - n.pos.z;
                var p = n.pos; var o = n.prev;
                // The node is pushed out along the shallower axis. Normal velocity reflects at 24%
                // and tangential velocity keeps 72%. A vertical factor of 78% is applied after.
                if (Mathf.Min(dl, dr) < Mathf.Min(dn, df)) { p.x = dl < dr ? mx : Mx; o.x = p.x + vx * 0.24f; o.z = p.z - vz * 0.72f; }
                else { p.z = dn < df ? mz : Mz; o.z = p.z + vz * 0.24f; o.x = p.x - vx * 0.72f; }
                o.y = p.y - vy * 0.78f; n.pos = p; n.prev = o;
            }
            SwingSubwayFloors.Keep(ref n.pos, ref n.prev, n.r);
            SwingCityBoxes.ResolveCarNode(ref n.pos, ref n.prev, n.r);
        }

        public const float SettleG = 2.3f;       // gravity multiplier once grounded
        public const float JointFriction = 0.17f;
        public const bool LimpSimple = true;

        static bool Finite(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsInfinity(v.x)
         && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
         && !float.IsNaN(v.z) && !float.IsInfinity(v.z);

        // Resets a corrupt node to its last good position and caps its per-step
        // travel at 300 m/s.
        internal static void Stabilize(Node n, float h)
        {
            // With no finite last position, the node restarts just above the origin, at least one
            // unit up.
            if (!Finite(n.pos)) { n.pos = Finite(n.lastGood) ? n.lastGood : Vector3.up * Mathf.Max(1f, n.r); n.prev = n.pos; }
            if (!Finite(n.prev)) n.prev = n.pos;
            float dx = n.pos.x - n.prev.x, dy = n.pos.y - n.prev.y, dz = n.pos.z - n.prev.z;
            float hh = Mathf.Min(1f / 30f, h <= 0f ? 1f / 60f : h);
            // At h = 1/60 the cap is 300 × 1/60 = 5 per step. h is clamped to [1/360, 1/30], so
            // the cap stays between 0.83 and 10.
            float lim = 300f * Mathf.Max(1f / 360f, hh);
            float sp = dx * dx + dy * dy + dz * dz;
            if (float.IsNaN(sp) || float.IsInfinity(sp)) n.prev = n.pos;
            else if (sp > lim * lim) { float s = lim / Mathf.Sqrt(sp); n.prev = new Vector3(n.pos.x - dx * s, n.pos.y - dy * s, n.pos.z - dz * s); }
            n.lastGood = n.pos;
        }

        // Torso Pelvis→Chest pointing mostly downward.
        public bool Inverted()
        {
            Vector3 d = N[(int)K.Chest].pos - N[(int)K.Pelvis].pos;
            float l = d.magnitude; if (l < 1e-4f) l = 1f;
            // The chest lies below the pelvis, with a downward slope of more than about 33° from
            // horizontal.
            return d.y / l < -0.55f;
        }

        // Keep the existing ragdoll pose/momentum, then gently lift the
        // chest/head and nudge the lower legs down so the body rolls back
        // upright. Deliberately NOT a force-spin or teleport.
        public bool RightSelf()
        {
            if (!Inverted()) return false;
            // Per-tick Y velocity in m/s, applied through prev.
            foreach (K k in new[] { K.Chest, K.Head, K.ShL, K.ShR }) N[(int)k].prev.y -= 52f * h;
            foreach (K k in new[] { K.FtL, K.FtR, K.KnL, K.KnR }) N[(int)k].prev.y += 28.6f * h;
            // motion of at least 1 keeps the body reported as moving after the nudge.
            motion = Mathf.Max(motion, 1f);
            return true;
        }

        public bool Grounded => _contacts >= 2;
    }
}
