/*
 * Picks what the crosshair ray touches, binds it to the left or right hand, and then drags the
 * held body toward the player. PickAtCrosshair runs hand-built ray tests against opponents,
 * civilians and actors, then falls back to a rival, a lock target or a lock rival, and returns a
 * Grab. SetGrab stores that Grab in GrabL or GrabR and calls the matching Begin method to seed
 * pull and stagger state. Each frame, StepReel, ApplyTug and ApplyRagdollPull read GrabL and GrabR
 * back through GrabFor and GrabPoint to move the opponent's anchor and nodes. Body positions are
 * divided by SwingOpponent.U for ray tests, and camera positions are multiplied by it to compare
 * with bodies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // Hit capsules, hands/reel binding, and tug-of-war for pinned foes.
    public static class SwingCombatWeb
    {
        /// <summary>
        /// One hand's hold. Exactly one of o, rival, civ or actor is set by the factory methods
        /// below.
        /// </summary>
        public sealed class Grab
        {
            public SwingOpponent o;
            public SwingRival rival;
            public SwingBystanders.Civ civ;
            public SwingActor actor;
            /// <summary>
            /// For opponents, a and b are node indices in o.N and t is the blend from a to b, so a
            /// == b means a single node. Other targets use 0, 0, 0.
            /// </summary>
            public int a, b;
            public float t;
            /// <summary>
            /// Label for the touched region. Opponent segment and joint labels come from casting
            /// node indices to SwingOpponent.J.
            /// </summary>
            public string part;
            /// <summary>
            /// False only when no target of any kind is set. SetGrab rejects such a Grab.
            /// </summary>
            public bool Valid => o != null || rival != null || civ != null || actor != null;
        }

        /// <summary>
        /// Null means that hand is empty. The Target/Rival/Civ/Actor properties below read through
        /// these.
        /// </summary>
        public static Grab GrabL, GrabR;
        /// <summary>
        /// Optional opponent reported by MarkedFor. It is reset together with StoryMarkDeg in
        /// ForgetStoryMark.
        /// </summary>
        public static SwingOpponent StoryMark;
        /// <summary>
        /// Half-angle in degrees of the aim cone for StoryMark. Zero or less disables MarkedFor.
        /// </summary>
        public static float StoryMarkDeg;
        public static SwingOpponent TargetL => GrabL?.o;
        public static SwingOpponent TargetR => GrabR?.o;
        public static SwingRival RivalL => GrabL?.rival;
        public static SwingRival RivalR => GrabR?.rival;
        public static SwingBystanders.Civ CivL => GrabL?.civ;
        public static SwingBystanders.Civ CivR => GrabR?.civ;
        public static SwingActor ActorL => GrabL?.actor;
        public static SwingActor ActorR => GrabR?.actor;
        public static bool AnyHeld => GrabL != null || GrabR != null;

        /// <summary>
        /// A negative b collapses to a single node, and t is clamped to 0..1 so the GrabPoint lerp
        /// stays between the two nodes.
        /// </summary>
        public static Grab Make(SwingOpponent o, int a, int b, float t, string part) =>
            new Grab { o = o, a = a, b = b < 0 ? a : b, t = Mathf.Clamp01(t), part = part };

        public static Grab MakeRival(SwingRival rv) => new Grab { rival = rv, a = 0, b = 0, t = 0f, part = "chest" };
        public static Grab MakeCiv(SwingBystanders.Civ c) => new Grab { civ = c, a = 0, b = 0, t = 0f, part = "chest" };
        public static Grab MakeActor(SwingActor x) => new Grab { actor = x, a = 0, b = 0, t = 0f, part = "chest" };

        /// <summary>
        /// Result is in body units: opponent nodes, rival and civilian chests, or actor Body scaled
        /// up by U. Targets are checked in the order rival, civ, actor, opponent.
        /// </summary>
        public static Vector3 GrabPoint(Grab g)
        {
            if (g == null) return Vector3.zero;
            if (g.rival != null) return g.rival.ChestPos;
            if (g.civ != null) return g.civ.chest;
            if (g.actor != null) return g.actor.Body * SwingOpponent.U;
            if (g.o == null) return Vector3.zero;
            return Vector3.Lerp(g.o.N[g.a].pos, g.o.N[g.b].pos, g.t);
        }

        /// <summary>
        /// Returns 0, 1 or 2, counting how many hands hold this target. A null argument gives 0.
        /// </summary>
        public static int HeldCountFor(SwingOpponent o) =>
            o == null ? 0 : (TargetL == o ? 1 : 0) + (TargetR == o ? 1 : 0);
        public static int HeldCountFor(SwingRival rv) =>
            rv == null ? 0 : (RivalL == rv ? 1 : 0) + (RivalR == rv ? 1 : 0);
        public static int HeldCountFor(SwingBystanders.Civ c) =>
            c == null ? 0 : (CivL == c ? 1 : 0) + (CivR == c ? 1 : 0);

        /// <summary>
        /// Runs on Unity's subsystem registration, before the first scene loads, so the mark does
        /// not survive between play sessions when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ForgetStoryMark()
        {
            StoryMark = null;
            StoryMarkDeg = 0f;
        }

        /// <summary>
        /// Each row is a node pair in SwingOpponent.N, tested as a capsule in BindRay. Row i
        /// matches PartRadius[i].
        /// </summary>
        static readonly int[,] PartBones =
        {
            { 4, 6 }, // L upper arm
            { 6, 8 }, // L forearm
            { 5, 7 }, // R upper arm
            { 7, 9 }, // R forearm
            { 10, 12 }, // L thigh
            { 12, 14 }, // L shin
            { 11, 13 }, // R thigh
            { 13, 15 }, // R shin
            { 2, 3 }, // spine
        };

        /// <summary>
        /// Capsule radii in body units, one per PartBones row. They are divided by U before
        /// testing.
        /// </summary>
        static readonly float[] PartRadius = { 0.62f, 0.52f, 0.62f, 0.52f, 0.72f, 0.6f, 0.72f, 0.6f, 0.5f };

        /// <summary>
        /// Nodes tested as spheres after the capsules. JointRadius[i] belongs to JointNodes[i].
        /// </summary>
        static readonly int[] JointNodes = { 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };

        /// <summary>
        /// Sphere radii in body units, parallel to JointNodes. Nodes 14 and 15 get the largest,
        /// 1.1.
        /// </summary>
        static readonly float[] JointRadius =
        {
            0.82f, 0.82f, 0.55f, 0.55f, 0.58f, 0.58f, 0.78f, 0.78f, 0.66f, 0.66f, 1.1f, 1.1f,
        };

        /// <summary>
        /// Returns StoryMark only while it is live and the ray direction lies within StoryMarkDeg
        /// of its chest. Otherwise it returns null.
        /// </summary>
        public static SwingOpponent MarkedFor(Ray crosshair)
        {
            var o = StoryMark;
            if (o == null || StoryMarkDeg <= 0f || SwingOpponentDirector.Off(o) || o.corpseRemoved ||
                o.N == null)
                return null;
            // Node 1 is treated as the chest everywhere in this class. Dividing by U puts it in
            // the ray's space.
            var chest = o.N[1].pos / SwingOpponent.U;
            Vector3 to = chest - crosshair.origin;
            // With the ray origin on the chest the angle is undefined, so the mark counts as aimed
            // at.
            if (to.sqrMagnitude < 1e-4f) return o;
            if (Vector3.Angle(crosshair.direction, to) > StoryMarkDeg) return null;
            return o;
        }

        /// <summary>
        /// Compares by reference through TargetL/TargetR. For a null o this returns the hand's Grab
        /// whenever that hand holds no opponent, including rival, civilian and actor grabs.
        /// </summary>
        public static Grab GrabFor(SwingOpponent o, bool left)
        {
            if (left)
            {
                if (TargetL != o) return null;
                return GrabL;
            }

            if (TargetR != o) return null;
            return GrabR;
        }

        /// <summary>
        /// Every test is limited by best, and a hit lowers best to its distance. A later candidate
        /// therefore replaces found only when strictly nearer, and the nearest body wins. The
        /// rival, lock target and lock rival fallbacks apply only when no ray test hit.
        /// </summary>
        public static Grab PickAtCrosshair(Camera cam, Vector3 viewportPoint, float rangeWorld,
            LayerMask worldMask, IReadOnlyList<SwingOpponent> opps, SwingOpponent lockTarget,
            SwingRival rival = null, SwingRival lockRival = null,
            IReadOnlyList<SwingBystanders.Civ> civs = null)
        {
            if (!cam) return null;
            Ray ray = cam.ViewportPointToRay(viewportPoint);
            // Starts at the full range, then shrinks to the nearest world hit.
            float best = rangeWorld;
            // The 0.08 backoff lets a body right at a wall surface still win over the wall, while
            // bodies behind world geometry are cut off.
            // His own body is not the world in the way.
            foreach (RaycastHit hit in Physics.RaycastAll(ray, rangeWorld, worldMask, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<SwingPlayerMotor>() == null) best = Mathf.Min(best, hit.distance - 0.08f);

            // The ray tests run in the order opponents, standing civilians, ragdoll civilians,
            // actors. On equal distance the earlier one is kept.
            Grab found = null;
            if (opps != null)
            {
                for (int i = 0; i < opps.Count; i++)
                {
                    var o = opps[i];
                    if (o == null) continue;
                    // Only opponents that are standing for a grab, or that SwingCarry reports in
                    // the air, can be picked.
                    if (!o.StandingForGrab && !SwingCarry.InAir(o)) continue;
                    var g = BindRay(o, ray, ref best);
                    if (g != null) found = g;
                }
            }

            if (civs != null)
            {
                for (int i = 0; i < civs.Count; i++)
                {
                    var c = civs[i];
                    if (c == null || !c.routeActive || c.state != "stand" ||
                        c.root == null || !c.root.gameObject.activeInHierarchy)
                        continue;
                    // A standing civilian is a vertical capsule from its feet, 12.7 high and 4.2
                    // wide per unit of scale. For scale 1 that is 12.7/U by 4.2/U in ray space.
                    float topy = 12.7f * c.scale, radius = 4.2f * c.scale;
                    float dd = SegmentHit(ray, c.pos / SwingOpponent.U,
                        (c.pos + Vector3.up * topy) / SwingOpponent.U, radius / SwingOpponent.U, best, out _);
                    // The civilian is ragdolled here, during picking, each time its capsule
                    // becomes the nearest hit so far. This holds even if a later candidate ends up
                    // winning.
                    if (dd >= 0f) { best = dd; SwingBystanders.EnsureRagdoll(c, true); found = MakeCiv(c); }
                }

                // Ragdolled civilians in the air are tested node by node rather than as a capsule.
                for (int i = 0; i < civs.Count; i++)
                {
                    var c = civs[i];
                    if (c == null || c.state != "ragdoll" || c.rag == null || c.carried || c.seated ||
                        c.root == null || !c.root.gameObject.activeInHierarchy ||
                        !SwingCarry.InAir(c)) continue;
                    float dd = best;
                    bool any = false;
                    // Nodes 0 to 14 of the ragdoll each act as a sphere of radius 0.30 in ray
                    // space. dd narrows so the nearest node sets the distance.
                    for (int p = 0; p < 15; p++)
                    {
                        float nd = SphereHit(ray, c.rag.N[p].pos / SwingOpponent.U, 0.30f, dd);
                        if (nd >= 0f) { dd = nd; any = true; }
                    }
                    if (any) { best = dd; found = MakeCiv(c); }
                }
            }

            for (int i = 0; i < SwingActor.All.Count; i++)
            {
                var x = SwingActor.All[i];
                // Heaved or downed actors in the air are tested with ragdoll node spheres. They
                // then skip the standing capsule via continue.
                if (x != null && (x.Heaved || x.Down) && !x.Carried && !x.ghost &&
                    !x.shotproof && SwingCarry.InAir(x))
                {
                    float dd = best;
                    bool any = false;
                    for (int p = 0; p < 15; p++)
                    {
                        var n = x.Rag.N[p].pos;
                        float nd = SphereHit(ray, n / SwingOpponent.U, 0.30f, dd);
                        if (nd >= 0f) { dd = nd; any = true; }
                    }
                    if (any) { best = dd; found = MakeActor(x); }
                    continue;
                }
                // Standing actors must accept hits (Takes) and must not be on the player according
                // to SwingCarry.OnHim.
                if (x == null || x.Down || !x.Takes || SwingCarry.OnHim(x)) continue;
                // Feet is used without dividing by U, so this capsule is 1.88 tall with radius
                // 0.62 directly in ray space.
                float d = SegmentHit(ray, x.Feet, x.Feet + Vector3.up * 1.88f,
                    0.62f, best, out _);
                if (d >= 0f) { best = d; found = MakeActor(x); }
            }

            // The rival has no ray test. It is taken when nothing else was hit and it is in front
            // of the camera.
            if (found == null && rival != null && !rival.Down)
            {
                Vector3 cam0 = cam.transform.position * SwingOpponent.U;
                Vector3 to = rival.ChestPos - cam0;
                float dist = to.magnitude;
                // A dot product above 0.86 is a cone of about 30.7 degrees around the camera's
                // forward. The distance is measured in body units, between 0.5 and 80.
                if (dist > 0.5f && dist < 80f && Vector3.Dot(to / dist, cam.transform.forward) > 0.86f)
                    found = MakeRival(rival);
            }

            // The lock target is grabbed at its chest (node 1, single node) only when nothing was
            // picked and SwingCarry.OnHim does not report it.
            if (found == null && lockTarget != null && !SwingOpponentDirector.Off(lockTarget)
                               && !SwingCarry.OnHim(lockTarget))
                found = Make(lockTarget, 1, 1, 0f, "chest");
            if (found == null && lockRival != null)
                found = MakeRival(lockRival);
            return found;
        }

        /// <summary>
        /// Runs the capsule, joint and torso tests in sequence. Each hit narrows the local limit b,
        /// so the last hit kept is the nearest. best is written back only when something was hit.
        /// </summary>
        static Grab BindRay(SwingOpponent o, Ray ray, ref float best)
        {
            Grab found = null;
            float b = best;
            for (int i = 0; i < PartBones.GetLength(0); i++)
            {
                int a = PartBones[i, 0], j = PartBones[i, 1];
                float d = SegmentHit(ray, o.N[a].pos / SwingOpponent.U, o.N[j].pos / SwingOpponent.U,
                    PartRadius[i] / SwingOpponent.U, b, out float t);
                if (d < 0f) continue;
                b = d;
                // Stores the segment fraction t from SegmentHit, so GrabPoint later returns the
                // exact touched spot between nodes a and j.
                found = Make(o, a, j, t, $"{(SwingOpponent.J)a}-{(SwingOpponent.J)j}");
            }

            for (int i = 0; i < JointNodes.Length; i++)
            {
                int p = JointNodes[i];
                float d = SphereHit(ray, o.N[p].pos / SwingOpponent.U, JointRadius[i] / SwingOpponent.U, b);
                if (d < 0f) continue;
                b = d;
                found = Make(o, p, p, 0f, $"{(SwingOpponent.J)p}");
            }

            // The torso spheres are tested in the order chest, abdomen, pelvis, head. Each needs
            // to be strictly nearer than every hit so far.
            float dChest = SphereHit(ray, o.N[1].pos / SwingOpponent.U, 2.18f / SwingOpponent.U, b);
            if (dChest >= 0f) { b = dChest; found = Make(o, 1, 1, 0f, "chest"); }
            // The abdomen centre lies 47 percent of the way from node 0 to node 1. The Grab stores
            // the same 0.47 so GrabPoint reproduces it.
            var ab = Vector3.Lerp(o.N[0].pos, o.N[1].pos, 0.47f) / SwingOpponent.U;
            float dAb = SphereHit(ray, ab, 1.68f / SwingOpponent.U, b);
            if (dAb >= 0f) { b = dAb; found = Make(o, 0, 1, 0.47f, "abdomen"); }
            float dPel = SphereHit(ray, o.N[0].pos / SwingOpponent.U, 1.5f / SwingOpponent.U, b);
            if (dPel >= 0f) { b = dPel; found = Make(o, 0, 0, 0f, "pelvis"); }
            float dHd = SphereHit(ray, o.N[3].pos / SwingOpponent.U, 1.05f / SwingOpponent.U, b);
            if (dHd >= 0f) { b = dHd; found = Make(o, 3, 3, 0f, "head"); }
            if (found == null) return null;
            best = b;
            // A standing opponent always binds at the chest, whatever part was hit. The hit only
            // decides whether it was struck and how far away.
            return o.state == "stand" ? Make(o, 1, 1, 0f, "chest") : found;
        }

        /// <summary>
        /// Ray–sphere test that relies on the ray direction being unit length, which Unity's Ray
        /// guarantees. Example: centre (0,0,10) with radius 1 on a ray from the origin along +z
        /// gives tca 10, d2 0, thc 1, and returns 9.
        /// </summary>
        static float SphereHit(Ray ray, Vector3 centre, float radius, float limit)
        {
            Vector3 oc = centre - ray.origin;
            float tca = Vector3.Dot(oc, ray.direction);
            // d2 is the squared distance from the centre to the ray line.
            float d2 = oc.sqrMagnitude - tca * tca;
            float r2 = radius * radius;
            if (d2 > r2) return -1f;
            float thc = Mathf.Sqrt(Mathf.Max(0f, r2 - d2));
            float t = tca - thc;
            // If the origin is inside the sphere, the entry point is behind it, so the exit
            // distance is used instead.
            if (t < 0f) t = tca + thc;
            return t >= 0f && t < limit ? t : -1f;
        }

        /// <summary>Closest distance along ray to segment; -1 if none.</summary>
        static float SegmentHit(Ray ray, Vector3 a, Vector3 b, float radius, float limit, out float t)
        {
            // Solves for the closest points between the ray line and the segment. s is the
            // distance along the ray and t the fraction along a→b. It then returns the ray
            // distance of the segment point only if that point lies within radius of the ray. The
            // result is that projection, not the exact capsule surface entry.
            t = 0f;
            Vector3 ab = b - a;
            Vector3 ao = a - ray.origin;
            float aa = Vector3.Dot(ab, ab);
            // A zero-length segment is rejected outright rather than tested as a sphere.
            if (aa < 1e-8f) return -1f;
            float u = Vector3.Dot(ab, ray.direction);
            float v = Vector3.Dot(ao, ray.direction);
            float w = Vector3.Dot(ab, ao);
            float den = aa - u * u;
            // den is zero when the segment is parallel to the ray. Then s falls back to the
            // projection of a onto the ray.
            float s = Mathf.Abs(den) < 1e-6f ? v : (v * aa - u * w) / den;
            if (s < 0f) s = 0f;
            // Recomputes the segment fraction for the clamped ray point and clamps it to 0..1, so
            // the tested point always lies on the segment.
            t = Mathf.Clamp01((u * s - w) / aa);
            Vector3 toSeg = a + ab * t - ray.origin;
            float along = Vector3.Dot(toSeg, ray.direction);
            // The limit is exclusive, so a body at exactly the current best does not replace it.
            if (along <= 0f || along >= limit) return -1f;
            if ((toSeg - ray.direction * along).sqrMagnitude > radius * radius) return -1f;
            return along;
        }

        /// <summary>
        /// Returns false without touching either hand for a null or empty Grab, or when
        /// SwingCarry.OnHim reports the opponent, civilian or actor.
        /// </summary>
        public static bool SetGrab(bool left, Grab grab)
        {
            if (grab == null || !grab.Valid) return false;
            if (SwingCarry.OnHim(grab.civ) || SwingCarry.OnHim(grab.o) || SwingCarry.OnHim(grab.actor))
                return false;
            // The hand is stored before the Begin call. It stays set even when BeginGrabActor
            // returns early.
            if (left) GrabL = grab; else GrabR = grab;

            if (grab.rival != null) BeginGrabRival(grab.rival);
            else if (grab.civ != null) BeginGrabCiv(grab.civ);
            else if (grab.actor != null) BeginGrabActor(grab.actor);
            else if (grab.o != null) BeginGrab(grab.o);
            return true;
        }

        public static void ClearHand(bool left)
        {
            if (left) GrabL = null;
            else GrabR = null;
        }

        /// <summary>
        /// Also resets the opponent's pull state so a later grab starts fresh. A null o clears any
        /// hand whose Grab holds no opponent.
        /// </summary>
        public static void ClearTarget(SwingOpponent o)
        {
            if (TargetL == o) GrabL = null;
            if (TargetR == o) GrabR = null;
            if (o != null)
            {
                o.pullAge = 0f;
                o.pullVX = 0f;
                o.pullVZ = 0f;
                o.pullPunchWindow = 0f;
                o.pullPassed = false;
            }
        }

        /// <summary>
        /// Like the opponent overload, a null rv clears any hand whose Grab holds no rival.
        /// </summary>
        public static void ClearTarget(SwingRival rv)
        {
            if (RivalL == rv) GrabL = null;
            if (RivalR == rv) GrabR = null;
        }

        public static void ClearAll()
        {
            GrabL = null;
            GrabR = null;
        }

        /// <summary>Rival stumbles back when first webbed.</summary>
        public static void BeginGrabRival(SwingRival rv, Vector3? at = null)
        {
            // Pushes the rival horizontally away from the point p, at magnitude 1.55, for its full
            // stagger duration. With p straight above the chest, len becomes 1 and the near-zero
            // offsets pass through.
            if (rv == null) return;
            var p = at ?? SwingOpponent.PlayerPos;
            var c = rv.ChestPos;
            float dx = c.x - p.x, dz = c.z - p.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            if (len < 1e-4f) len = 1f;
            rv.staggerX = dx / len * 1.55f;
            rv.staggerZ = dz / len * 1.55f;
            rv.staggerT = rv.staggerDur;
        }

        /// <summary>Pin began — aim throw from jerk direction.</summary>
        public static void BeginGrab(SwingOpponent o, Vector3? at = null)
        {
            // Points the pull horizontally from the anchor toward p and zeroes pull speed, age,
            // punch window and passed flag. It does not check o for null, unlike the other Begin
            // methods.
            var p = at ?? SwingOpponent.PlayerPos;
            float dx = p.x - o.anchor.x, dz = p.z - o.anchor.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            if (len < 1e-4f) len = 1f;
            o.pullAge = 0f;
            o.pullVX = 0f;
            o.pullVZ = 0f;
            o.pullDirX = dx / len;
            o.pullDirZ = dz / len;
            o.pullPunchWindow = 0f;
            o.pullPassed = false;
            WebStagger(o, p);
        }

        /// <summary>Civilian webbed — aims the pull and ragdolls it.</summary>
        public static void BeginGrabCiv(SwingBystanders.Civ c, Vector3? at = null)
        {
            // Seeds the same horizontal pull direction toward p as for opponents. The civilian is
            // ragdolled with the stand flag only when it was standing.
            if (c == null) return;
            var p = at ?? SwingOpponent.PlayerPos;
            float dx = p.x - c.pos.x, dz = p.z - c.pos.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            if (len < 1e-4f) len = 1f;
            c.pullAge = 0f;
            c.pullVX = 0f;
            c.pullVZ = 0f;
            c.pullDirX = dx / len;
            c.pullDirZ = dz / len;
            c.pullPunchWindow = 0f;
            SwingBystanders.EnsureRagdoll(c, c.state == "stand");
        }

        /// <summary>
        /// Does nothing for downed, heaved or carried actors.
        /// </summary>
        public static void BeginGrabActor(SwingActor x, Vector3? at = null)
        {
            if (x == null || x.Down || x.Heaved || SwingCarry.OnHim(x)) return;
            var p = at ?? SwingOpponent.PlayerPos;
            Vector3 body = x.Body * SwingOpponent.U;
            float dx = p.x - body.x, dz = p.z - body.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            // Unlike the other Begin methods, a coincident position aborts instead of defaulting
            // the length to 1.
            if (len < 1e-4f) return;
            // The direction passed is the unit horizontal vector from the actor's body toward p.
            x.Struck(dx / len, dz / len, 46f, 9f, false, x.Body, "caught on a web", 0f, default, true);
        }

        /// <summary>
        /// Same clearing rule as the opponent overload. There is no pullPassed flag to reset here.
        /// </summary>
        public static void ClearTarget(SwingBystanders.Civ c)
        {
            if (CivL == c) GrabL = null;
            if (CivR == c) GrabR = null;
            if (c != null) { c.pullAge = 0f; c.pullVX = 0f; c.pullVZ = 0f; c.pullPunchWindow = 0f; }
        }

        /// <summary>Immediate body twist from the web strike.</summary>
        public static void WebStagger(SwingOpponent o, Vector3 playerPos)
        {
            // Mirror of BeginGrabRival for opponents: the stagger points from the player to the
            // chest, scaled to 1.55.
            Vector3 chest = o.N[1].pos;
            float dx = chest.x - playerPos.x, dz = chest.z - playerPos.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            if (len < 1e-4f) len = 1f;
            o.staggerX = dx / len * 1.55f;
            o.staggerZ = dz / len * 1.55f;
            o.staggerT = o.staggerDur;
        }

        /// <summary>Reel the pinned foe in toward the player.</summary>
        public static void StepReel(SwingOpponent o, float dt, float fx, float fz,
            Vector3 playerPos, int held)
        {
            // pullAge drives both the force ramp and the heading blend below.
            o.pullAge += dt;
            // A zero heading, as after ClearTarget, is seeded from the live line direction fx, fz.
            if (o.pullDirX == 0f && o.pullDirZ == 0f)
            {
                o.pullDirX = fx;
                o.pullDirZ = fz;
            }

            // Speed along the line before this step's update. It feeds the punch-window check.
            float radialV = o.pullVX * fx + o.pullVZ * fz;
            // Pull force ramps from 48 to 92 over the first second of pullAge.
            float pullPow = 48f + Mathf.Min(44f, o.pullAge * 44f);
            // Heading eases from the strike-time jerk toward live line direction.
            float dirLerp = o.pullAge < 0.78f ? 0.1f : 0.3f;
            // The blend is applied once per call, not scaled by dt, then renormalised and stored
            // as the new heading.
            float dirX = o.pullDirX * (1f - dirLerp) + fx * dirLerp;
            float dirZ = o.pullDirZ * (1f - dirLerp) + fz * dirLerp;
            float dirLen = Mathf.Sqrt(dirX * dirX + dirZ * dirZ);
            if (dirLen < 1e-4f) dirLen = 1f;
            dirX /= dirLen;
            dirZ /= dirLen;
            o.pullDirX = dirX;
            o.pullDirZ = dirZ;
            // Example: with dt 0.1 and pullAge 0.1, pullPow is 52.4, velocity grows by 5.24, then
            // drag of about 0.933 leaves about 4.89.
            o.pullVX += dirX * pullPow * dt;
            o.pullVZ += dirZ * pullPow * dt;
            // 0.5 raised to dt halves velocity per second of pulling, independent of frame rate.
            float drag = Mathf.Pow(0.5f, dt);
            o.pullVX *= drag;
            o.pullVZ *= drag;
            float vmag = Mathf.Sqrt(o.pullVX * o.pullVX + o.pullVZ * o.pullVZ);
            // Speed is capped at 34, or 42 when both hands hold this opponent.
            float maxV = 34f + (held > 1 ? 8f : 0f);
            if (vmag > maxV) { o.pullVX *= maxV / vmag; o.pullVZ *= maxV / vmag; }
            float ox = o.anchor.x + o.pullVX * dt;
            float oz = o.anchor.z + o.pullVZ * dt;
            var ank = o.anchor;
            // Each axis is tried separately, so a wall blocking x still lets the anchor slide
            // along z. A blocked axis bounces back at 18 percent of its speed.
            if (!SwingOpponentAI.AnchorBlocked(ox, ank.z, ank.y)) ank.x = ox;
            else o.pullVX *= -0.18f;
            if (!SwingOpponentAI.AnchorBlocked(ank.x, oz, ank.y)) ank.z = oz;
            else o.pullVZ *= -0.18f;
            o.anchor = ank;
            float dx = playerPos.x - ank.x, dz = playerPos.z - ank.z;
            float dist = Mathf.Sqrt(dx * dx + dz * dz);
            // A fast approach (above 5 along the line) between 3.4 and 8.2 from the player opens a
            // punch window of at least 0.3.
            if (dist < 8.2f && dist > 3.4f && radialV > 5f)
                o.pullPunchWindow = Mathf.Max(o.pullPunchWindow, 0.3f);
            // Once within 2.4 the foe is marked as having passed the player. Nothing here clears
            // it again.
            if (dist < 2.4f)
                o.pullPassed = true;

            o.moveSpeed = 0f;
        }

        /// <summary>Reel from both webs and bury pinned limbs in the mass.</summary>
        public static void ApplyTug(SwingOpponent o, float dt, Vector3 playerPos, int held, float webPullPhase)
        {
            // Moves nodes directly and sets prev equal to pos. This drops their Verlet velocity,
            // so the shove acts as a position correction.
            Vector3 chest = o.N[1].pos;
            float dx = playerPos.x - chest.x, dz = playerPos.z - chest.z;
            float len = Mathf.Sqrt(dx * dx + dz * dz);
            if (len < 1e-4f) len = 1f;
            dx /= len;
            dz /= len;
            // phase01 oscillates between 0.1 and 1.0, so pull ranges from about 0.368 to 0.62,
            // times 1.28 with both hands.
            float phase01 = 0.55f + 0.45f * Mathf.Sin(webPullPhase * Mathf.PI * 2f);
            float pull = (0.34f + 0.28f * phase01) * (held > 1 ? 1.28f : 1f);
            for (int i = 0; i < TugNodes.Length; i++)
            {
                var n = o.N[TugNodes[i]];
                float k = TugWeights[i] * pull;
                // Each tug node slides horizontally toward the player by its weight times pull,
                // and drops by 0.12 of that amount.
                n.pos = new Vector3(n.pos.x + dx * k, n.pos.y - 0.12f * k, n.pos.z + dz * k);
                n.prev = n.pos;
            }

            // Side 0 is the left hand and side 1 the right, matching GrabFor's flag.
            for (int side = 0; side < 2; side++)
            {
                var g = GrabFor(o, side == 0);
                if (g == null) continue;
                Vector3 dest = GrabPoint(g);
                // The web is aimed 5.4 above the player's position.
                var web = new Vector3(playerPos.x - dest.x, playerPos.y + 5.4f - dest.y,
                    playerPos.z - dest.z);
                float webLen = web.magnitude;
                if (webLen < 1e-4f) webLen = 1f;
                web /= webLen;
                // push grows with web length and saturates at 1.4 once the web is about 24.3 long,
                // times 1.16 with both hands.
                float push = (0.55f + Mathf.Min(0.85f, webLen * 0.035f)) *
                    (held > 1 ? 1.16f : 1f);
                // Splits the shove across the grabbed pair. Example: t 0.25 gives node a a factor
                // of 0.42 + 0.75 × 0.78 = 1.005 and node b a factor of 0.615. A single-node grab
                // gets 1.2 on one node.
                float wPart = g.a == g.b ? 1f : 1f - g.t;
                float wNext = g.a == g.b ? 0f : g.t;
                var n = o.N[g.a];
                n.pos += web * (push * (0.42f + wPart * 0.78f));
                n.prev = n.pos;
                if (wNext > 0f)
                {
                    var n2 = o.N[g.b];
                    n2.pos += web * (push * (0.42f + wNext * 0.78f));
                    n2.prev = n2.pos;
                }
            }
        }

        /// <summary>Extra Verlet shove each frame while the pull is engaged.</summary>
        public static void ApplyRagdollPull(SwingOpponent o, float dt, Vector3 playerPos)
        {
            // Works through Verlet velocity: lowering prev makes the next integration step move
            // the node toward the player.
            if (SwingCarry.OnStrand(o)) return;
            // held scales the push when both hands hold this opponent.
            int held = 0;
            for (int side = 0; side < 2; side++)
                if (GrabFor(o, side == 0) != null) held++;
            if (held == 0) return;

            for (int side = 0; side < 2; side++)
            {
                var g = GrabFor(o, side == 0);
                if (g == null) continue;
                Vector3 dest = GrabPoint(g);
                // Aimed 5.2 above the player, slightly lower than ApplyTug's 5.4.
                var toPlayer = new Vector3(playerPos.x - dest.x, playerPos.y + 5.2f - dest.y,
                    playerPos.z - dest.z);
                float len = toPlayer.magnitude;
                if (len < 1e-4f) len = 1f;
                toPlayer /= len;
                // Scaled by dt squared so the result is a per-step displacement. Example: dt 1/60
                // and len 20 give (145 + 110) / 3600 ≈ 0.071, and about 0.085 on a single-node
                // grab. The length term stops growing at about 32.7.
                float push = (145f + Mathf.Min(180f, len * 5.5f)) * dt * dt *
                    (held > 1 ? 1.22f : 1f);
                float wPart = g.a == g.b ? 1f : 1f - g.t;
                float wNext = g.a == g.b ? 0f : g.t;
                o.N[g.a].prev -= toPlayer * (push * (0.35f + wPart * 0.85f));
                if (wNext > 0f)
                    o.N[g.b].prev -= toPlayer * (push * (0.35f + wNext * 0.85f));
            }
        }

        /// <summary>
        /// Must be the same length as TugWeights. Entry i is weighted by TugWeights[i].
        /// </summary>
        static readonly int[] TugNodes =
        {
            0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11,
        };

        /// <summary>
        /// Node 3 moves most and node 0 little. Nodes 10 and 11, the upper ends of the thigh rows
        /// in PartBones, barely move at 0.03.
        /// </summary>
        static readonly float[] TugWeights =
        {
            0.10f, 0.72f, 0.88f, 1.00f,
            0.76f, 0.76f, 0.82f, 0.82f, 0.88f, 0.88f, 0.03f, 0.03f,
        };
    }
}
