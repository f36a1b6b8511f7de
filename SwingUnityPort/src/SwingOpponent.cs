/*
 * Simulates one opponent's body as a 16-node Verlet ragdoll joined by distance-constrained bones,
 * alongside a large set of combat, AI and crowd state fields that this code only stores. The
 * constructor places the rest pose at (x, z) and measures every bone length from it. Each
 * RagdollStep sanitizes the nodes, can skip a sleeping corpse, applies any grab pull, and
 * integrates with damping and gravity. It then runs ten passes of bone relaxation, brain joint
 * limits, and wall, ground and car collision, sanitizes again, and uses a settle timer to either
 * put a corpse to sleep or raise WantsRecovery. Other systems push the nodes through
 * ISwingRagBody, whose impulses are scaled by the dt of the last step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed class SwingOpponent : ISwingRagBody
    {
        public const float MaxHealth = 100f;
        public const float U = 6.76f;
        public const float RagNodeSpeedMax = 300f;
        /// <summary>
        /// Indexed by the J enum, with one node per joint and NodeCount = 16 in total.
        /// </summary>
        public readonly Node[] N = new Node[NodeCount];
        /// <summary>
        /// Filled by the constructor from BoneList, with each rest length measured from the spawn
        /// pose.
        /// </summary>
        public Bone[] C;
        /// <summary>
        /// Brain joint index to node index, 15 entries; node 2 (Neck) is absent, so BrainJoint(2)
        /// returns -1.
        /// </summary>
        public static readonly int[] JMap = { 0, 1, 3, 4, 6, 8, 5, 7, 9, 10, 12, 14, 11, 13, 15 };
        /// <summary>
        /// Linear reverse lookup, for example BrainJoint(6) scans to slot 4 and returns 4; a node
        /// not in JMap gives -1.
        /// </summary>
        public static int BrainJoint(int j) { for (int a = 0; a < JMap.Length; a++) if (JMap[a] == j) return a; return -1; }
        public readonly SwingRagdollBrain Brain = new SwingRagdollBrain();
        public string role = "streetCrook", faction = "crook", state = "stand", aiMode = "idle";
        public float staggerDur = 0.28f, attackDur = 0.72f, attackImpact = 0.43f, attackRange = 7f, attackPower = 22f, dodgeDur = 0.34f;
        public string attackKind = "jab";
        public float health = MaxHealth, maxHealth = MaxHealth, corpseFade = 1f, recoverDur = 1.08f;
        public Quaternion bodyQ = Quaternion.identity;
        public Vector3 forward = new Vector3(0, 0, -1);
        public readonly Vector3[] recoverFrom = new Vector3[NodeCount];
        public string tac = "";
        public float lastHealth = -1f;
        public int mag = -1, armySlot = -1;
        public float armyGoSpeed = 16f;
        public bool gun, vanPassenger;
        public int skinIdx, teeIdx;
        public float aimPose, recoilT, vanJumpT;
        public bool dismount, cityCrook, noticed, cityPlaced, crimeMan;
        public int ordered;
        public Vector3? hunts;
        public float wordOffUntil;
        public bool spared;
        public float dismountT;
        public Vector3 dmBay, dmSill, dmStreet, dmSpot;
        public float cd;
        public bool placed;
        public float staggerT, staggerX, staggerZ, walkPhase, moveSpeed, attackT;
        public bool attackHit;
        public int comboLeft;
        public float attackCool, thinkT;
        public int strafe;
        public float dodgeT, guardT, skill, pullAge, pullVX, pullVZ, pullDirX, pullDirZ, pullPunchWindow;
        public bool pullPassed, corpseSleeping;
        public float driverHitUntil, netOwnT, netHurtUntil, deadAge;
        public bool corpseRemoved, shotDead;
        public float ragT, settleT, recoverT, sx, sz;
        public Vector3 anchor, gunFore, lastAnchor;
        public float tgtCd;
        public Vector3? tgtPos;
        public bool atPlayer;
        public float aimT;
        public int burstN;
        public float shotT;
        public bool returning;
        public SwingGunProp gunProp;
        public Vector3 coverPos, peekPos, flankPos;
        public bool hasCover, hasPeek, coverLow;
        public float thinkTac, tacT, reloadT, noSightT, losT, crouch, barkT, backupT;
        public bool broke, moraleChecked, flankDone, tgtFleeing;
        public Vector3 pcRaw, pcFixed;
        public bool pcHas, armyPin, armyHold, armyHeavy, armyMan, armyEase, armyAlly, leaving, standOwed, dressOwed, carDoor;
        public Vector3? armyGo;
        public float lowReady;
        public bool drawn, drawHold, floors, floorSaid, carried;
        public bool WantsRecovery;
        /// <summary>
        /// Rest offsets in J order; the feet sit at y 0.56 with radius 0.55, so a fresh body starts
        /// just clear of flat ground.
        /// </summary>
        private static readonly Vector3[] LocalRest =
        {
            new Vector3(0f,5.9f,0f), new Vector3(0f,9.55f,0f), new Vector3(0f,10.95f,0f), new Vector3(0f,12.35f,0f),
            new Vector3(-2.18f,10.35f,0f), new Vector3(2.18f,10.35f,0f), new Vector3(-2.55f,7.85f,-0.18f), new Vector3(2.55f,7.85f,-0.18f),
            new Vector3(-2.42f,5.28f,-0.42f), new Vector3(2.42f,5.28f,-0.42f), new Vector3(-1.08f,5.72f,0f), new Vector3(1.08f,5.72f,0f),
            new Vector3(-1.08f,3.02f,-0.24f), new Vector3(1.08f,3.02f,-0.24f), new Vector3(-1.08f,0.56f,-0.62f), new Vector3(1.08f,0.56f,-0.62f)
        };
        /// <summary>
        /// Per-node collision radius, used for ground, wall, car and limb contact and returned by
        /// NodeRadius.
        /// </summary>
        private static readonly float[] NodeR = { 1.35f, 1.35f, 0.6f, 1.1f, 0.9f, 0.9f, 0.6f, 0.6f, 0.6f, 0.6f, 0.85f, 0.85f, 0.72f, 0.72f, 0.55f, 0.55f };
        private static readonly float[] LaunchMul = { 0.7f, 1f, 1.1f, 1.25f, 1.1f, 1.1f, 1.2f, 1.2f, 1.3f, 1.3f, 0.5f, 0.5f, 0.3f, 0.3f, 0.1f, 0.1f };
        /// <summary>
        /// The first 15 pairs form the skeleton; the remaining 10 are shoulder, hip, diagonal and
        /// neck braces that keep the torso from folding.
        /// </summary>
        private static readonly int[,] BoneList =
        {
            { 0, 1 }, { 1, 2 }, { 2, 3 }, { 1, 4 }, { 1, 5 }, { 4, 6 }, { 6, 8 }, { 5, 7 }, { 7, 9 },
            { 0, 10 }, { 0, 11 }, { 10, 12 }, { 12, 14 }, { 11, 13 }, { 13, 15 }, { 4, 5 }, { 10, 11 }, { 4, 10 }, { 5, 11 }, { 4, 11 }, { 5, 10 },
            { 4, 0 }, { 5, 0 }, { 2, 4 }, { 2, 5 }
        };

        /// <summary>
        /// pos and prev form the Verlet pair, so velocity per step is pos minus prev and any write
        /// to prev changes velocity.
        /// </summary>
        public sealed class Node { public Vector3 pos, prev; public Vector3 rest, lastGood; public float r, lm; }
        public struct Bone { public int a, b; public float len; }
        public enum J { Pelvis = 0, Chest = 1, Neck = 2, Head = 3, ShL = 4, ShR = 5, ElL = 6, ElR = 7, HaL = 8, HaR = 9, HipL = 10, HipR = 11, KnL = 12, KnR = 13, FtL = 14, FtR = 15 }

        /// <summary>
        /// Because pos equals prev for every node, the body starts at rest.
        /// </summary>
        public SwingOpponent(float x, float z)
        {
            for (int i = 0; i < N.Length; i++)
            {
                Vector3 p = LocalRest[i] + new Vector3(x, 0, z);
                N[i] = new Node { pos = p, prev = p, rest = p, lastGood = p, r = NodeR[i], lm = LaunchMul[i] };
            }
            int bn = BoneList.GetLength(0); C = new Bone[bn];
            // Lengths come from the rest pose; for example, the pelvis to chest length is 9.55 -
            // 5.9 = 3.65.
            for (int k = 0; k < bn; k++) { int a = BoneList[k, 0], b = BoneList[k, 1]; C[k] = new Bone { a = a, b = b, len = Vector3.Distance(N[a].pos, N[b].pos) }; }
            sx = x; sz = z; anchor = new Vector3(x, 0, z); lastAnchor = anchor;
            // The random walk phase, attack cooldown, think timer and strafe side keep opponents
            // spawned together from acting in lockstep.
            walkPhase = UnityEngine.Random.value * Mathf.PI * 2f; attackCool = 0.3f + UnityEngine.Random.value * 0.8f;
            thinkT = UnityEngine.Random.value * 0.25f; strafe = UnityEngine.Random.value < 0.5f ? -1 : 1;
            // Gives a skill value between 0.62 and 0.90.
            skill = 0.62f + UnityEngine.Random.value * 0.28f;
        }

        public float BoneRestLength(int i) { return C[i].len; }

        // Trust filter: a nonfinite position falls back to the last good position,
        // then residual Verlet velocity is capped to what is possible in one step.
        public static bool StabilizeVerletNode(Node n, float h, float maxSpeed = RagNodeSpeedMax)
        {
            // Recovery order for a nonfinite position is lastGood, then rest, then a point at
            // least 1 unit above the origin; prev is reset so no velocity remains.
            bool changed = false;
            if (!Finite(n.pos))
            {
                if (Finite(n.lastGood)) n.pos = n.lastGood;
                else if (Finite(n.rest)) n.pos = n.rest;
                else n.pos = new Vector3(0f, Mathf.Max(1f, n.r), 0f);
                n.prev = n.pos;
                changed = true;
            }
            if (!Finite(n.prev)) { n.prev = n.pos; changed = true; }

            float vx = n.pos.x - n.prev.x, vy = n.pos.y - n.prev.y, vz = n.pos.z - n.prev.z;
            // Clamps the step to between 1/360 and 1/30 seconds and uses 1/60 when h is zero or
            // negative.
            float dts = Mathf.Max(0.0027777778f, Mathf.Min(0.033333335f, h <= 0f ? 0.016666668f : h));
            // Tolerance is distance traveled in one frame, not instantaneous velocity.
            float max = maxSpeed * dts;
            // With a speed of 300 and a step of 1/60, the cap is 5 units; a 10-unit move gives s =
            // 0.5, so prev is pulled to half the distance behind pos.
            float sq = vx * vx + vy * vy + vz * vz;
            if (float.IsNaN(sq) || float.IsInfinity(sq)) { n.prev = n.pos; changed = true; }
            else if (sq > max * max)
            {
                float s = max / Mathf.Sqrt(sq);
                n.prev = new Vector3(n.pos.x - vx * s, n.pos.y - vy * s, n.pos.z - vz * s);
                changed = true;
            }
            // Runs on every call, so the position left after this filter becomes the next
            // fallback.
            n.lastGood = n.pos;
            return changed;
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
                && !float.IsNaN(v.y) && !float.IsInfinity(v.y)
                && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
        }

        // torso-up x torso-right. A bad spine (death flop / grab bend) keeps the
        // last good orientation rather than feeding NaN into the mannequin.
        public Quaternion BodyQuaternion()
        {
            // The up axis runs from pelvis to chest; a spine shorter than 0.2 falls back to world
            // up.
            Vector3 up = N[1].pos - N[0].pos; if (up.sqrMagnitude < 0.04f) up = Vector3.up; else up.Normalize();
            // Removing the up component makes the shoulder axis orthogonal to the spine.
            Vector3 right = N[5].pos - N[4].pos; right -= up * Vector3.Dot(right, up);
            // The fallback rotates the stored horizontal forward a quarter turn, and Normalize
            // runs in both cases.
            if (right.sqrMagnitude < 0.04f) right = new Vector3(forward.z, 0, -forward.x); right.Normalize();
            Vector3 fwd = Vector3.Cross(right, up);
            if (fwd.sqrMagnitude < 0.04f) fwd = new Vector3(forward.x, 0, forward.z); else fwd.Normalize();
            // Flips the frame when it faces against the stored forward horizontally, which stops a
            // half-turn snap when the shoulders cross.
            if (fwd.x * forward.x + fwd.z * forward.z < 0) { fwd = -fwd; right = -right; }
            Quaternion q = Quaternion.LookRotation(fwd, up);
            if (Finite(new Vector3(q.x, q.y, q.z)) && !float.IsNaN(q.w)) bodyQ = q;
            return bodyQ;
        }
        public Vector3 FrameForward { get; private set; }
        public void CacheFrameForward(Vector3 f) { FrameForward = f; }

        /// <summary>
        /// Either the state string or health at or below zero counts as dead.
        /// </summary>
        public bool Dead { get { return state == "dead" || health <= 0f; } }
        public bool StandingForGrab { get { return !populationDisabled && (state == "stand" || state == "recover"); } }
        int ISwingRagBody.NodeTotal { get { return NodeCount; } }
        Vector3 ISwingRagBody.NodePos(int i) { return N[i].pos; }
        Vector3 ISwingRagBody.NodeVel(int i) { return N[i].pos - N[i].prev; }
        /// <summary>
        /// Subtracting dv times the last step from prev adds that much displacement on the next
        /// step, so dv acts as a per-second velocity change.
        /// </summary>
        void ISwingRagBody.NodeImpulse(int i, Vector3 dv) { N[i].prev -= dv * _h; }
        void ISwingRagBody.NodeShift(int i, Vector3 d) { N[i].pos += d; }
        float ISwingRagBody.NodeInvMass(int i) { return 1f; }
        float ISwingRagBody.NodeRadius(int i) { return N[i].r; }
        public const float RagGravity = 90f; public const float GravRag = RagGravity / 155f; public const int NodeCount = 16;
        private int _contacts;
        /// <summary>
        /// Holds the dt of the last step for NodeImpulse and defaults to 1/60 until the first
        /// RagdollStep.
        /// </summary>
        private float _h = 0.0166666675f;
        public bool populationDisabled;
        public static Vector3 PlayerPos;

        // The city's people: held, flailing, falling, lying, and slowly rising.
        public void RagdollStep(float dt)
        {
            // staggerT is cleared while ragdolling; ragT counts time spent limp and gates settling
            // below.
            staggerT = 0f; ragT += dt;
            for (int sn = 0; sn < N.Length; sn++) StabilizeVerletNode(N[sn], dt, RagNodeSpeedMax);
            bool dead = Dead;
            bool held = SwingCombatWeb.HeldCountFor(this) > 0;
            // A sleeping, unheld corpse costs nothing until a moving car comes within 10.14 of the
            // pelvis, which wakes it and restarts settling.
            if (dead && corpseSleeping && !held)
            {
                if (!SwingCarHulls.MovingNear(N[0].pos, 10.14f)) return;
                corpseSleeping = false; settleT = 0f;
            }
            // The step is set before Focus and Limb use it.
            SwingCarHulls.Step = dt;
            bool carFocus = SwingCarHulls.Focus(N[0].pos, 16.900002f);
            if (held) SwingCombatWeb.ApplyRagdollPull(this, dt, PlayerPos);
            // Gravity as a displacement per step; at 1/60 this is 90 / 3600 = 0.025 units.
            float dtg = RagGravity * dt * dt;
            float motion = 0f;
            for (int p = 0; p < N.Length; p++)
            {
                // Keeps 99.2% of velocity each step, and motion sums the absolute velocity
                // components before gravity for the stillness test.
                Node n = N[p]; float vx = (n.pos.x - n.prev.x) * 0.992f, vy = (n.pos.y - n.prev.y) * 0.992f, vz = (n.pos.z - n.prev.z) * 0.992f;
                motion += Mathf.Abs(vx) + Mathf.Abs(vy) + Mathf.Abs(vz);
                n.prev = n.pos;
                n.pos = new Vector3(n.pos.x + vx, n.pos.y + vy - dtg, n.pos.z + vz);
            }
            // The contact count comes from the last pass of the previous step, and two or more
            // nodes near support are treated as grounded.
            _h = dt; Brain.Tick(this, dt, _contacts >= 2);
            for (int it = 0; it < 10; it++)
            {
                for (int bi = 0; bi < C.Length; bi++)
                {
                    Node A = N[C[bi].a], Bn = N[C[bi].b]; Vector3 d = Bn.pos - A.pos; float d2 = d.magnitude; if (d2 < 1e-4f) d2 = 1e-4f;
                    // Each end takes half the error, which matches the equal inverse mass; a 3.65
                    // bone stretched to 4.0 moves each end by 0.175.
                    d *= ((d2 - C[bi].len) / d2) * 0.5f; A.pos += d; Bn.pos = Bn.pos - d;
                }
                // Limits are applied after every bone pass, so joint angles and lengths converge
                // together.
                Brain.Limits(this);
                int con = 0;
                for (int p = 0; p < N.Length; p++)
                {
                    Node n = N[p]; float yl;
                    // Wall boxes block the limp rig - no clip-into-the-wall corpses.
                    ResolveWallNode(n);
                    // Probes from just above the node's top, so yl is the center height at which
                    // the node rests on the surface.
                    yl = SwingCityBoxes.GroundHeightAt(n.pos.x, n.pos.z, n.pos.y + n.r + 1f) + n.r;
                    yl = Brain.Floor(yl, n.r);
                    // Nodes within 0.3 of support count as contacts even when they are not
                    // penetrating.
                    if (n.pos.y < yl + .3f) con++;
                    if (n.pos.y < yl)
                    {
                        // Vertical velocity becomes -8% of the gap from prev to the surface, which
                        // gives a small rebound instead of a full stop.
                        Vector3 P = n.pos, P0 = n.prev; P.y = yl; P0.y = P.y + (P.y - P0.y) * .08f;
                        // City authority pass: a ground/floor contact also kills planar
                        // Verlet slide, so a body cannot keep skating after it should be
                        // supported. Whisper of motion is locked for small legal contacts.
                        P0.x += (P.x - P0.x) * .62f; P0.z += (P.z - P0.z) * .62f;
                        float rx = P.x - P0.x, rz = P.z - P0.z;
                        // Horizontal speeds below 0.04 per step are zeroed so a resting node does
                        // not creep.
                        if (rx * rx + rz * rz < .0016f) { P0.x = P.x; P0.z = P.z; }
                        n.pos = P; n.prev = P0;
                    }
                }
                // Civilians fall and get hit while held or not - keep off cars too.
                if (carFocus) for (int bi = 0; bi < C.Length; bi++)
                {
                    Node A = N[C[bi].a], Bn = N[C[bi].b];
                    SwingCarHulls.Limb(ref A.pos, ref A.prev, ref Bn.pos, ref Bn.prev, Mathf.Min(A.r, Bn.r));
                }
                _contacts = con;
            }
            SwingCarHulls.Unfocus();
            // The second filter catches any jumps introduced by constraints or collisions.
            for (int post = 0; post < N.Length; post++) StabilizeVerletNode(N[post], dt, RagNodeSpeedMax);
            float avg = motion / N.Length;
            // Stillness requires 1.2 seconds of ragdoll time, an average per-node motion below
            // 0.48, and no grab; otherwise settleT drains at half rate.
            bool stillish = ragT > 1.2f && avg < 0.48f && !held;
            settleT = stillish ? settleT + dt : Mathf.Max(0f, settleT - dt * 0.5f);
            if (dead)
            {
                // Setting prev equal to pos zeroes velocity before sleep, so the corpse wakes
                // motionless.
                if (settleT > 1.15f && !held) { for (int p = 0; p < N.Length; p++) N[p].prev = N[p].pos; corpseSleeping = true; }
            }
            else if (settleT > 0.75f) WantsRecovery = true;
            // The flopping body is handed to recovery once the brain says so,
            // and never while a grab still owns it.
            if (!dead && Brain.Recovered && !held) { Brain.Recovered = false; WantsRecovery = true; }
        }

        private static void ResolveWallNode(Node n)
        {
            // The cache around the node must be refreshed before NearbyObstacles is read.
            SwingCityBoxes.EnsureObstacleCache(n.pos.x, n.pos.z);
            IReadOnlyList<SwingCityBoxes.Box> wall = SwingCityBoxes.NearbyObstacles;
            // When the room resolver handles the node, the box loop is skipped, but the car pass
            // below still runs.
            bool rs = SwingCityBoxes.ResolveRoomNode(ref n.pos, ref n.prev, n.r);
            for (int bi = 0; !rs && bi < wall.Count; bi++)
            {
                SwingCityBoxes.Box b = wall[bi];
                if (b.floorOnly) continue;
                // Skips boxes the node is above, and boxes it was within 0.5 of topping last step,
                // which leaves landings to the ground pass.
                if (n.pos.y - n.r >= b.top) continue;
                if (n.prev.y - n.r >= b.top - 0.5f) continue;
                if (n.pos.y + n.r <= b.baseY) continue;
                // Expands the box by the node radius so the center test covers the sphere.
                float lo = b.MinX - n.r, hi = b.MaxX + n.r, lz = b.MinZ - n.r, hz = b.MaxZ + n.r;
                if (n.pos.x <= lo || n.pos.x >= hi || n.pos.z <= lz || n.pos.z >= hz) continue;
                float vx = n.pos.x - n.prev.x, vy = n.pos.y - n.prev.y, vz = n.pos.z - n.prev.z;
                // The node is pushed out along the axis with less penetration.
                float penX = Mathf.Min(n.pos.x - lo, hi - n.pos.x);
                float penZ = Mathf.Min(n.pos.z - lz, hz - n.pos.z);
                Vector3 on = n.pos, op = n.prev;
                // Snaps to the nearer face, reverses normal velocity at 24% and keeps 72% of
                // tangential velocity.
                if (penX < penZ) { on.x = (n.pos.x - lo < hi - n.pos.x) ? lo : hi; op.x = on.x + vx * .24f; op.z = on.z - vz * .72f; }
                else { on.z = (n.pos.z - lz < hz - n.pos.z) ? lz : hz; op.z = on.z + vz * .24f; op.x = on.x - vx * .72f; }
                // Vertical velocity keeps 78%.
                op.y = on.y - vy * .78f; n.pos = on; n.prev = op;
            }
            // A body must not sit inside / perch on a parked car.
            { Vector3 cp = n.pos, cx = n.prev; SwingCityBoxes.ResolveCarNode(ref cp, ref cx, n.r); n.pos = cp; n.prev = cx; }
        }

        public Vector3 LocalToWorld(float lx, float ly, float lz)
        {
            // The lateral axis is (fz, -fx), and local z is subtracted along forward; facing
            // (0,0,-1), world x = anchor.x - lx and z = anchor.z + lz.
            float fx = forward.x, fz = forward.z, ox = fz, oz = -fx;
            return new Vector3(anchor.x + ox * lx - fx * lz, anchor.y + ly, anchor.z + oz * lx - fz * lz);
        }
    }
}
