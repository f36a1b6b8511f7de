/*
 * Builds procedural muscle blend shapes on skinned meshes and drives their weights every frame.
 * Prepare or Attach puts a mesh into a rig table keyed by mesh and into a pending queue, and
 * Ensure creates a hidden persistent driver object. Frame advances each pending rig's Making
 * coroutine under a millisecond budget: it reads the mesh, maps its bones by plan in MapOf, lays
 * out shape definitions in Plan_ and Face, then writes one blend shape frame per definition in
 * Sculpt. Frame then ranks the attached bodies by screen size and ticks each one, turning live
 * joint angles, channel effort, mood, breathing and gaze into eased weights. Rigs, tunings and
 * learned standing angles are shared by all bodies that wear the same mesh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Profiling;

namespace Swing.UnityPort
{
    /// <summary>
    /// Procedural muscles for the animals. Each prepared mesh gets blend shapes built from its own bind pose, vertices and bone weights, a slice per frame under a time budget. Each attached body drives their weights every frame from joint angles and speeds, effort per limb, mood, breathing and gaze.
    /// </summary>
    public static class SwingMuscles
    {
        /// <summary>
        /// Global switch read in Tick: when false no body is live, so each one writes zero to its
        /// shown weights once and then stops writing.
        /// </summary>
        public static bool On = true;
        /// <summary>
        /// Multiplies the written weight of every shape whose def is not marked as a face shape;
        /// FaceStrength below does the same for the face shapes.
        /// </summary>
        public static float Strength = 1f;
        public static float FaceStrength = 1f;
        /// <summary>
        /// When false, LookWeight returns 0 for the look shapes and Tick skips driving the eye
        /// bones.
        /// </summary>
        public static bool Gaze = true;
        /// <summary>
        /// Screen-height window for fading: fade = clamp01((px - FarPx) / max(1, NearPx - FarPx)).
        /// With the defaults, 130 px gives (130 - 100) / 60 = 0.5, so weights are written at half
        /// strength; 100 px or less is not live.
        /// </summary>
        public static float NearPx = 160;
        public static float FarPx = 100;
        /// <summary>
        /// How many bodies Frame passes their pixel size to; every other body is ticked with 0 px,
        /// which fades it out and zeroes its shapes.
        /// </summary>
        public static int MostLive = 6;
        /// <summary>
        /// Milliseconds per frame given to building pending rigs. It is compared only between
        /// coroutine steps, so one step can run past it.
        /// </summary>
        public static float BakeMs = 1.5f;
        /// <summary>
        /// When true, Px reports 0 for a renderer the engine does not currently see, which takes
        /// that body out of the ranking.
        /// </summary>
        public static bool RequireVisible = true;
        /// <summary>
        /// Time the last Frame spent ticking bodies; BakeFrameMs is the time it spent building
        /// rigs, 0 when nothing was pending.
        /// </summary>
        public static float DriverMs { get; private set; }
        public static float BakeFrameMs { get; private set; }

        /// <summary>
        /// Chooses the bone layout MapOf expects and a few per-plan gains and flags; the three
        /// primate plans share one layout.
        /// </summary>
        public enum Plan { BigCat, HouseCat, Bear, Wolf, Elephant, Macaque, Gibbon, Gorilla, Reptile }
        /// <summary>
        /// Zone shape of a lump as read in Reach and Move: along a segment, inside an ellipsoid, or
        /// over a whole mesh part.
        /// </summary>
        internal enum Zn { Seg, Ball, Part }
        /// <summary>
        /// How Move displaces a vertex inside a lump: along its normal, along a fixed vector, away
        /// from a plane, by a sine along a depth, by a rotation, or by tilting its tangent.
        /// </summary>
        internal enum Act { Push, Shift, Spread, Turn, Folds, Erect }
        /// <summary>
        /// Tags each def; Tick reads Bunch, Trunk and Breath to exempt those shapes from going
        /// slack.
        /// </summary>
        public enum Kind { Extend, Flex, Lower, Tendon, Mass, Bunch, Grip, Breath, Back, Belly, Chest, Neck, Jaw, Face, Fur, Gaze, Trunk }

        /// <summary>
        /// One rig per shared mesh, holding a rig that is built, building or failed. Prep returns
        /// whatever rig is here, so a failed mesh is not rebuilt until Fresh clears the table.
        /// </summary>
        private static readonly Dictionary<Mesh, Rig> _rigs = new Dictionary<Mesh, Rig>(16);
        /// <summary>
        /// Rigs waiting to be built, in arrival order; Bake only ever works on the one at index 0.
        /// </summary>
        private static readonly List<Rig> _pending = new List<Rig>(8);
        /// <summary>
        /// Every attached body; Frame drops entries whose renderer has been destroyed.
        /// </summary>
        private static readonly List<Body> _bodies = new List<Body>(32);
        /// <summary>
        /// Remembered gains keyed as plan and shape name joined by a slash, such as "Wolf/back",
        /// applied again when a rig of that plan finishes.
        /// </summary>
        private static readonly Dictionary<string, float> _tunes = new Dictionary<string, float>(64);
        /// <summary>
        /// Per-frame scratch for the bodies' pixel sizes, reallocated at twice the body count when
        /// too small.
        /// </summary>
        private static float[] _px = new float[32];
        private static SwingMusclesDriver _driver;
        /// <summary>
        /// Set by Suppress; while true, Tick returns before writing any weights.
        /// </summary>
        private static bool _suppress;
        /// <summary>
        /// Vertices handled per coroutine slice in the weld pass and the per-shape displacement
        /// pass.
        /// </summary>
        private const int Chunk = 2500;

        /// <summary>
        /// Mesh-space axes used throughout: forward (+z) is taken as the muzzle direction of a
        /// four-legged body and up (+y) as its back.
        /// </summary>
        private static readonly Vector3 Fw = Vector3.forward;
        private static readonly Vector3 Up = Vector3.up;
        private static readonly Vector3 Rt = Vector3.right;

        /// <summary>
        /// Channel indices for per-channel effort, grip, push and load. The first four follow the
        /// map's limb order (index 0 and 2 are the left side, 0 and 1 the front limbs); Chans sizes
        /// every per-channel array.
        /// </summary>
        public const int ForeL = 0, ForeR = 1, HindL = 2, HindR = 3, NeckCh = 4, JawCh = 5, BackCh = 6, Chans = 7;

        /// <summary>
        /// Maps 1 to Gibbon, 0 to Macaque and any other value to Gorilla.
        /// </summary>
        public static Plan PrimatePlan(int kind) => kind == 1 ? Plan.Gibbon : kind == 0 ? Plan.Macaque : Plan.Gorilla;

        /// <summary>
        /// Runs when the engine registers subsystems before a scene loads, returning every static
        /// to its initial value so nothing is kept from an earlier play session when statics
        /// survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            _rigs.Clear(); _pending.Clear(); _bodies.Clear(); _tunes.Clear();
            // Forgetting the driver makes the next Prepare or Attach create a new driver object
            // through Ensure.
            _driver = null; _suppress = false;
            On = true; Strength = 1f; FaceStrength = 1f; Gaze = true;
            NearPx = 160; FarPx = 100; MostLive = 6; BakeMs = 1.5f; RequireVisible = true;
            DriverMs = 0; BakeFrameMs = 0;
        }

        /// <summary>The rig built (or being built) for a mesh; null if it has none.</summary>
        public static Rig RigOf(Mesh mesh) => mesh != null && _rigs.TryGetValue(mesh, out Rig r) ? r : null;

        /// <summary>The body attached to this renderer, or null.</summary>
        public static Body Of(Renderer r)
        {
            if (r == null) return null;
            // Linear search by renderer; the first match wins.
            for (int i = 0; i < _bodies.Count; i++) if (_bodies[i].Renderer == r) return _bodies[i];
            return null;
        }

        /// <summary>One shape's gain on every rig of a plan — applied now to the rigs already built, and remembered for the ones still building (`Finished` applies it).</summary>
        public static void Tune(Plan plan, string shape, float gain)
        {
            // Stored first so a rig still building picks the gain up in Finished, and so rigs
            // built later for this plan get it too.
            _tunes[plan + "/" + shape] = gain;
            foreach (KeyValuePair<Mesh, Rig> kv in _rigs)
            {
                // A rig still building has an empty defs array until Making finishes, so for it
                // only the stored tune takes effect.
                if (kv.Value == null || kv.Value.plan != plan) continue;
                // Every def of that name gets the gain; Tick multiplies it into the written
                // weight, so a gain of 0.5 halves that shape on all bodies of the plan.
                foreach (Def d in kv.Value.defs) if (d.name == shape) d.gain = gain;
            }
        }

        /// <summary>Every animal present right now, read-only.</summary>
        public static IReadOnlyList<Body> Bodies => _bodies;

        /// <summary>Takes every animal's shapes off its skin (or puts them back) without forgetting rigs or bodies.</summary>
        public static void Suppress(bool off)
        {
            // Show writes the last shown weights back at once (or zeroes them), so unsuppressing
            // does not wait for the next tick to restore the shapes.
            _suppress = off;
            for (int i = 0; i < _bodies.Count; i++) _bodies[i].Show(!off);
        }

        /// <summary>Queues a mesh to have its shapes built.</summary>
        public static void Prepare(Mesh mesh, Plan plan) { Prep(mesh, plan, false, default); }
        /// <summary>
        /// The offset is taken from the head bone's bind position; Face uses it for the eyes only
        /// when the map has no right-eye bone.
        /// </summary>
        public static void Prepare(Mesh mesh, Plan plan, Vector3 rightEyeFromHead) => Prep(mesh, plan, true, rightEyeFromHead);

        /// <summary>A reptile mesh, with the bone map its layout is read from.</summary>
        public static void Prepare(Mesh mesh, SwingReptileRig.BoneMap map)
        {
            // The bone map is kept only while the rig's coroutine has not started; MapOf refuses a
            // reptile rig that has no bone map, so preparing without one makes the rig fail.
            Rig rig = Prep(mesh, Plan.Reptile, false, default);
            if (rig != null && rig.making == null) { rig.rep = map; rig.haveRep = true; }
        }

        /// <summary>
        /// Returns null outside play mode; otherwise the existing rig for the mesh regardless of
        /// the plan asked for, so the first plan given for a mesh is the one it is built as.
        /// </summary>
        private static Rig Prep(Mesh mesh, Plan plan, bool eye, Vector3 eyeAt)
        {
            if (mesh == null || !Application.isPlaying) return null;
            if (_rigs.TryGetValue(mesh, out Rig old) && old != null) return old;
            Rig rig = new Rig { mesh = mesh, plan = plan, haveEyeHint = eye, eyeHint = eyeAt, name = mesh.name };
            // A new rig goes into the table and the queue together, so a later Prepare or Attach
            // of the same mesh finds it instead of queuing a second build.
            _rigs[mesh] = rig;
            _pending.Add(rig);
            Ensure();
            return rig;
        }

        /// <summary>
        /// The bones array must be indexed like the mesh's bind poses, since Body.Bone pairs
        /// _bones[b] with rig.bind[b] and the map's indices address both.
        /// </summary>
        public static Body Attach(SkinnedMeshRenderer r, Transform[] bones, Plan plan)
        {
            if (r == null || bones == null || !Application.isPlaying) return null;
            Rig g = Prep(r.sharedMesh, plan, false, default);
            if (g == null) return null;
            // The body is made ready now if the rig is already done; otherwise Finished readies it
            // once the shapes exist.
            Body b = new Body(r, bones, g);
            _bodies.Add(b);
            Ensure();
            return b;
        }

        /// <summary>Copies the muscle weights from one renderer to another that wears the same built mesh.</summary>
        public static void CopyWeights(SkinnedMeshRenderer from, SkinnedMeshRenderer to)
        {
            if (from == null || to == null) return;
            Mesh m = from.sharedMesh;
            // Only a finished rig shared by both renderers is copied; a failed or still-building
            // rig leaves the target as it is.
            if (m == null || to.sharedMesh != m || !_rigs.TryGetValue(m, out Rig g) || g == null || !g.done) return;
            // Counts from the rig's first blend shape, and never past the mesh's blend shape
            // count.
            int n = Mathf.Min(g.defs.Length, m.blendShapeCount - g.first);
            for (int i = 0; i < n; i++)
            {
                int s = g.first + i;
                float w = from.GetBlendShapeWeight(s);
                // Changes under 0.05 are skipped to avoid redundant renderer writes, the same
                // threshold Tick uses.
                if (Mathf.Abs(to.GetBlendShapeWeight(s) - w) > 0.05f) to.SetBlendShapeWeight(s, w);
            }
        }

        /// <summary>
        /// Creates the driver lazily, once, on a hidden object kept across scene loads.
        /// </summary>
        private static void Ensure()
        {
            if (_driver != null) return;
            GameObject go = new GameObject("Swing muscles") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _driver = go.AddComponent<SwingMusclesDriver>();
        }

        /// <summary>One line per mesh and the last frame's cost.</summary>
        public static string Report()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
            foreach (KeyValuePair<Mesh, Rig> kv in _rigs)
            {
                Rig g = kv.Value;
                if (g == null) continue;
                // Produces lines like "Lion (BigCat): 60 shapes, 12000 vertices, 900 KB, built in
                // 40 ms over 27 frames"; a failed or building rig shows that word in place of the
                // shape count.
                sb.Append(string.Format("{0} ({1}): {2}, {3} vertices, {4} KB, built in {5:0} ms over {6} frames\n",
                    g.name, g.plan, g.done ? g.defs.Length + " shapes" : g.failed ? "failed" : "building",
                    g.verts, g.bytes / 1024, g.bakeMs, g.bakeFrames));
            }
            // Live is whatever each body's last tick decided, so the count describes the previous
            // frame's work.
            int live = 0;
            for (int i = 0; i < _bodies.Count; i++) if (_bodies[i].Live) live++;
            sb.Append(string.Format("{0} animals, {1} driven, {2:0.000} ms a frame", _bodies.Count, live, DriverMs));
            return sb.ToString();
        }

        // ------------------------------------------------------------ the driver

        /// <summary>Once a frame: builds pending rigs within the time budget, then ranks the bodies by on-screen size and ticks each one; only the MostLive largest are given their size, the rest are ticked with none.</summary>
        internal static void Frame()
        {
            long t0 = Stopwatch.GetTimestamp();
            if (_pending.Count > 0)
            {
                // The deadline is in Stopwatch ticks: with a frequency of 10,000,000 per second
                // and BakeMs 1.5, it lies 15,000 ticks after t0.
                Bake(t0 + (long)(Stopwatch.Frequency * (double)BakeMs / 1000.0));
                BakeFrameMs = Ms(t0);
            }
            else BakeFrameMs = 0f;
            long t1 = Stopwatch.GetTimestamp();
            float dt = Time.deltaTime;
            // Removes back to front so the indices still to visit stay valid.
            for (int i = _bodies.Count - 1; i >= 0; i--) if (_bodies[i].Gone) _bodies.RemoveAt(i);
            int n = _bodies.Count;
            if (_px.Length < n) _px = new float[n * 2];
            Camera cam = Camera.main;
            // A null camera makes every Px return 0, so every body fades out.
            for (int i = 0; i < n; i++) _px[i] = _bodies[i].Px(cam);
            // Ranks without sorting: ahead counts bodies with a larger size, or an equal size and
            // an earlier index, stopping at MostLive. That order is strict, so exactly min(n,
            // MostLive) bodies keep their size; with MostLive 6 and eight bodies, the two smallest
            // get 0 px.
            for (int i = 0; i < n; i++)
            {
                Body b = _bodies[i];
                int ahead = 0;
                for (int j = 0; j < n && ahead < MostLive; j++)
                    if (j != i && (_px[j] > _px[i] || (_px[j] == _px[i] && j < i))) ahead++;
                // A body passed 0 still ticks, which lets it zero its shapes once and then keep
                // its calibration state.
                b.Tick(dt, ahead < MostLive ? _px[i] : 0f);
            }
            DriverMs = Ms(t1);
        }

        /// <summary>
        /// Elapsed milliseconds since a Stopwatch timestamp.
        /// </summary>
        private static float Ms(long from) => (float)((Stopwatch.GetTimestamp() - from) * 1000.0 / Stopwatch.Frequency);

        private static void Bake(long until)
        {
            // Works on the head of the queue only, so rigs are built one at a time in the order
            // they were prepared.
            while (_pending.Count > 0)
            {
                Rig g = _pending[0];
                // A destroyed mesh is dropped without being marked done or failed.
                if (g.mesh == null) { _pending.RemoveAt(0); continue; }
                // The coroutine is created on the rig's first slice and cleared once it ends.
                if (g.making == null) g.making = Making(g);
                // Counts distinct frames that spent time on this rig, for the report.
                if (g.lastFrame != Time.frameCount) { g.lastFrame = Time.frameCount; g.bakeFrames++; }
                long t0 = Stopwatch.GetTimestamp();
                bool more;
                // Each MoveNext runs one piece up to the next yield; an exception marks the rig
                // failed, and it stays in the table with no shapes.
                try { more = g.making.MoveNext(); }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("[SWING] muscles · " + g.name + ": its shapes failed (" +
                        e.GetType().Name + ": " + e.Message + "); it goes without");
                    more = false; g.failed = true;
                }
                float had = Ms(t0);
                g.bakeMs += had;
                if (had > g.most) g.most = had;
                // A finished or failed rig leaves the queue; only a successful one is completed
                // and made known to its bodies.
                if (!more)
                {
                    _pending.RemoveAt(0); g.making = null;
                    if (!g.failed) Finished(g);
                }
                else if (Stopwatch.GetTimestamp() >= until) break;
            }
        }

        /// <summary>
        /// Marks the rig done, applies remembered tunes, then readies every body already attached
        /// to it, which sizes their arrays to the new defs and joints.
        /// </summary>
        private static void Finished(Rig rig)
        {
            rig.done = true;
            foreach (Def d in rig.defs)
                if (_tunes.TryGetValue(rig.plan + "/" + d.name, out float g)) d.gain = g;
            for (int i = 0; i < _bodies.Count; i++) if (_bodies[i].rig == rig) _bodies[i].Ready();
            UnityEngine.Debug.Log("[SWING] muscles · " + rig.name + " (" + rig.plan + "): " + rig.defs.Length +
                " shapes on " + rig.verts + " vertices (" + rig.moved + " moved in all), " +
                (rig.bytes / 1024) + " KB, built in " + rig.bakeMs.ToString("0") + " ms over " + rig.bakeFrames +
                " frames (most " + rig.most.ToString("0.0") + " ms in one piece)");
        }

        // ------------------------------------------------------------ maps

        private static int Bits(params int[] parts)
        {
            // Sets one bit per index from 0 to 30 and ignores the rest, so -1 entries add nothing;
            // Bits(8, 10) is 256 + 1024 = 1280.
            int b = 0;
            foreach (int p in parts) if (p >= 0 && p < 31) b |= 1 << p;
            return b;
        }

        /// <summary>
        /// Returns null when the bind pose count does not match the plan, and Making then fails the
        /// rig. Each limb array holds six bone slots: girdle, upper, lower, mid, foot and toe, with
        /// -1 where the body has none.
        /// </summary>
        private static Map MapOf(Rig rig, int nb)
        {
            Map m = new Map();
            switch (rig.plan)
            {
                case Plan.BigCat:
                case Plan.HouseCat:
                    // A big or house cat mesh must have exactly 43 bind poses.
                    if (nb != 43) return null;
                    m.pelvis = 1; m.chest = 3; m.head = 6; m.jaw = 7; m.neckRoot = 4; m.neckMid = 42; m.spineMid = 2; m.hipRef = 38;
                    m.spine = SwingBigCatRig.SpineBones;
                    m.neck = new[] { 4, 42, 5 };
                    // Eight tail bones from 30 to 37.
                    m.tail = Run(30, 8);
                    m.limb[0] = new[] { 12, 13, 14, 15, 16, -1 }; // left foreleg
                    m.limb[1] = new[] { 17, 18, 19, 20, 21, -1 };
                    // The hind limbs' girdle slot is the pelvis bone.
                    m.limb[2] = new[] { 1, 22, 23, 24, 25, -1 };
                    m.limb[3] = new[] { 1, 26, 27, 28, 29, -1 };
                    m.eyeL = 10; m.eyeR = 11; m.partEye = 8; m.partWhisker = 13; m.partTail = 6; m.partClaw = 11;
                    m.sheathed = true;
                    m.noSkin = Bits(8, 10, 11, 13);
                    m.hackles = true; m.whiskers = true;
                    break;
                case Plan.Bear:
                case Plan.Wolf:
                    if (nb != 39) return null;
                    m.pelvis = 1; m.chest = 3; m.head = 6; m.jaw = 7; m.neckRoot = 4; m.neckMid = 38; m.spineMid = 2; m.hipRef = 34;
                    m.spine = SwingBeastRig.SpineBones;
                    m.neck = new[] { 4, 38, 5 };
                    m.tail = Run(28, 6);
                    m.limb[0] = new[] { 10, 11, 12, 13, 14, -1 };
                    m.limb[1] = new[] { 15, 16, 17, 18, 19, -1 };
                    m.limb[2] = new[] { 1, 20, 21, 22, 23, -1 };
                    m.limb[3] = new[] { 1, 24, 25, 26, 27, -1 };
                    m.partEye = 8; m.partTail = 6; m.partClaw = 12;
                    m.noSkin = Bits(8, 10, 11, 12);
                    m.hackles = true;
                    break;
                case Plan.Elephant:
                    if (nb != 46) return null;
                    m.pelvis = 1; m.chest = 3; m.head = 5; m.jaw = 6; m.neckRoot = 4; m.neckMid = 45; m.spineMid = 2; m.hipRef = 41;
                    m.spine = SwingElephantRig.SpineBones;
                    m.neck = new[] { 4, 45 };
                    m.tail = Run(35, 4);
                    m.trunk = Run(11, 8);
                    // Elephant legs have no mid or toe bone, so Plan_ places the lower segment's
                    // end 92% of the way to the foot.
                    m.limb[0] = new[] { 21, 22, 23, -1, 24, -1 };
                    m.limb[1] = new[] { 25, 26, 27, -1, 28, -1 };
                    m.limb[2] = new[] { 1, 29, 30, -1, 31, -1 };
                    m.limb[3] = new[] { 1, 32, 33, -1, 34, -1 };
                    m.partEye = 11;
                    m.noSkin = Bits(9, 10, 11, 12, 13);
                    m.coat = 1.45f; m.fur = false;
                    break;
                case Plan.Macaque:
                case Plan.Gibbon:
                case Plan.Gorilla:
                    if (nb != 37) return null;
                    m.pelvis = 0; m.chest = 2; m.head = 4; m.jaw = 5; m.neckRoot = 3; m.neckMid = 36; m.spineMid = 1; m.hipRef = 32;
                    m.spine = SwingPrimateBody.SpineBones;
                    m.neck = new[] { 3, 36 };
                    // Only the macaque gets tail bones; the other primates get an empty tail.
                    m.tail = rig.plan == Plan.Macaque ? Run(27, 5) : new int[0];
                    // Arm and leg slots come from SwingPrimateBody's bone helpers per side; each
                    // leg hangs from bone 0, the pelvis, and has no toe.
                    for (int side = 0; side < 2; side++)
                    {
                        m.limb[side] = new[]
                        {
                            SwingPrimateBody.ArmBone(side, 0), SwingPrimateBody.ArmBone(side, 1), SwingPrimateBody.ArmBone(side, 2),
                            SwingPrimateBody.ArmBone(side, 3), SwingPrimateBody.ArmBone(side, 4), SwingPrimateBody.ArmBone(side, 5)
                        };
                        m.limb[2 + side] = new[]
                        {
                            0, SwingPrimateBody.LegBone(side, 0), SwingPrimateBody.LegBone(side, 1),
                            SwingPrimateBody.LegBone(side, 2), SwingPrimateBody.LegBone(side, 3), -1
                        };
                    }
                    m.partEye = 8;
                    m.partTail = 6;
                    m.noSkin = Bits(8, 9, 10, 11);
                    m.upright = true; m.lips = true;
                    m.coat = rig.plan == Plan.Gorilla ? 1.35f : 1.1f;
                    m.hackles = rig.plan == Plan.Gorilla;
                    break;
                case Plan.Reptile:
                    // A reptile needs its bone map and a bind pose count equal to the map's count.
                    if (!rig.haveRep || nb != rig.rep.count) return null;
                    SwingReptileRig.BoneMap rp = rig.rep;
                    // The chest is the last trunk bone and the pelvis the first.
                    m.pelvis = rp.trunk0; m.chest = rp.trunk0 + rp.nTrunk - 1; m.head = rp.head; m.jaw = rp.jaw;
                    // With no neck bones the neck root falls back to the head; neckMid exists only
                    // with two or more neck bones.
                    m.neckRoot = rp.nNeck > 0 ? rp.neck0 : rp.head; m.neckMid = rp.nNeck > 1 ? rp.neck0 + 1 : -1;
                    m.spine = Run(rp.trunk0, rp.nTrunk);
                    m.neck = rp.nNeck > 0 ? Run(rp.neck0, rp.nNeck) : new[] { rp.head };
                    // The middle trunk bone only with three or more trunk bones: trunk0 2 and
                    // nTrunk 5 give bone 4; -1 means Plan_ adds no spine joint.
                    m.spineMid = rp.nTrunk > 2 ? rp.trunk0 + rp.nTrunk / 2 : -1;
                    m.hipRef = rp.nTrunk > 1 ? rp.trunk0 + 1 : rp.trunk0;
                    m.tail = Run(rp.tail0, rp.nTail);
                    for (int side = 0; side < 4; side++)
                    {
                        // Each leg takes three consecutive bones: with leg0 20, side 2 uses bones
                        // 26, 27 and 28 as upper, lower and foot; the first two sides hang from
                        // the chest, the others from the pelvis.
                        int leg = rp.leg0 + side * 3;
                        m.limb[side] = new[] { side < 2 ? m.chest : m.pelvis, leg, leg + 1, -1, leg + 2, -1 };
                    }
                    m.partEye = 8; m.partClaw = 6; m.partDewlap = 10;
                    m.noSkin = Bits(6, 7, 8, 11, 12);
                    m.coat = 0.9f; m.fur = false; m.reptile = true;
                    break;
            }
            return m;
        }

        /// <summary>
        /// n consecutive indices starting at from; Run(30, 8) is 30 through 37.
        /// </summary>
        private static int[] Run(int from, int n)
        {
            int[] r = new int[n];
            for (int i = 0; i < n; i++) r[i] = from + i;
            return r;
        }

        // ------------------------------------------------------------ the maker's hand

        private static long Now => Stopwatch.GetTimestamp();
        private static float MsSince(long t) => (float)((Now - t) * 1000.0 / Stopwatch.Frequency);

        /// <summary>Builds a rig's shapes as a staged coroutine, yielding between reads of the mesh, between slices of the derived tables (weld, triangle lists, face normals), and between the pieces of every shape.</summary>
        private static System.Collections.Generic.IEnumerator<int> Making(Rig rig)
        {
            Mesh mesh = rig.mesh;
            Ctx c = new Ctx();
            long pieceT0 = Now;
            c.v = mesh.vertices; c.n = mesh.normals; yield return 0; Most(rig, pieceT0); pieceT0 = Now;
            c.t = mesh.tangents; c.bw = mesh.boneWeights; yield return 0; Most(rig, pieceT0); pieceT0 = Now;
            int n = c.v.Length;
            rig.verts = n;
            // Fails the rig when the mesh has no vertices or its normals or bone weights do not
            // cover every vertex.
            if (n == 0 || c.n.Length != n || c.bw.Length != n)
            {
                rig.failed = true;
                UnityEngine.Debug.LogWarning("[SWING] muscles · " + rig.name + ": no normals or bones: none");
                yield break;
            }
            List<Vector4> uv = new List<Vector4>(n);
            // The rounded w of UV channel 2 is each vertex's part number; vertices beyond the
            // channel's length keep part 0.
            mesh.GetUVs(2, uv);
            c.part = new int[n];
            for (int i = 0; i < n && i < uv.Count; i++) c.part[i] = Mathf.RoundToInt(uv[i].w);
            uv.Clear();
            // The z of UV channel 0 is the vertex's fur amount; furOnly lumps skip vertices where
            // it is 1e-5 or less.
            mesh.GetUVs(0, uv);
            c.fur = new float[n];
            for (int i = 0; i < n && i < uv.Count; i++) c.fur[i] = uv[i].z;
            yield return 0; Most(rig, pieceT0); pieceT0 = Now;
            c.tri = mesh.triangles;
            yield return 0; Most(rig, pieceT0); pieceT0 = Now;
            rig.bind = mesh.bindposes;
            int nb = rig.bind.Length;
            rig.bp = new Vector3[nb];
            rig.br = new Quaternion[nb];
            for (int i = 0; i < nb; i++)
            {
                Matrix4x4 m = rig.bind[i].inverse; // the bone's rest transform in mesh space: column 3 is its position
                // Bone rest positions and rotations in mesh space, used for every anchor point in
                // Plan_ and Face and for the head frame in Face.
                rig.bp[i] = m.GetColumn(3);
                rig.br[i] = m.rotation;
            }
            rig.map = MapOf(rig, nb);
            if (rig.map == null)
            {
                rig.failed = true;
                UnityEngine.Debug.LogWarning("[SWING] muscles · " + rig.name + ": " + nb + " bones isn't a " + rig.plan + ": none");
                yield break;
            }
            Map m2 = rig.map;
            // Bind distance from pelvis to chest, floored at 1e-4; Body.Px divides the live
            // distance by it to get the animal's size.
            rig.bindTrunk = Mathf.Max(1e-4f, (rig.bp[m2.chest] - rig.bp[m2.pelvis]).magnitude);
            Vector3 lo = rig.bp[0], hi = rig.bp[0];
            for (int i = 1; i < nb; i++) { lo = Vector3.Min(lo, rig.bp[i]); hi = Vector3.Max(hi, rig.bp[i]); }
            // Diagonal of the box around all bone positions, at least 0.05; it sets the weld cell
            // size and the extent Px projects to pixels.
            rig.bodyLen = Mathf.Max((hi - lo).magnitude, 0.05f);
            c.dom = new int[n];
            // Each vertex's dominant bone is the one with the largest weight, with a tie kept by
            // the earlier slot; Girth and Face group vertices by it.
            for (int i = 0; i < n; i++)
            {
                BoneWeight w = c.bw[i];
                int best = w.boneIndex0; float bw = w.weight0;
                if (w.weight1 > bw) { bw = w.weight1; best = w.boneIndex1; }
                if (w.weight2 > bw) { bw = w.weight2; best = w.boneIndex2; }
                if (w.weight3 > bw) { best = w.boneIndex3; }
                c.dom[i] = best;
            }
            yield return 0; Most(rig, pieceT0); pieceT0 = Now;
            // vertices at the same position share one canonical index, so seams get one face normal
            c.canon = new int[n];
            Dictionary<Vector3Int, int> weld = new Dictionary<Vector3Int, int>(n);
            // The weld cell is bodyLen times 2e-6: a body 2 units long gets cells of 4e-6 and inv
            // 250,000. The first vertex to land in a cell becomes the canonical index for the
            // rest.
            float inv = 1f / Mathf.Max(1e-6f, rig.bodyLen * 2e-6f);
            for (int i = 0; i < n; i += Chunk)
            {
                for (int j = i, e = Mathf.Min(n, i + Chunk); j < e; j++)
                {
                    Vector3 p = c.v[j];
                    Vector3Int key = new Vector3Int(Mathf.RoundToInt(p.x * inv), Mathf.RoundToInt(p.y * inv), Mathf.RoundToInt(p.z * inv));
                    if (weld.TryGetValue(key, out int canon)) c.canon[j] = canon; else { weld[key] = j; c.canon[j] = j; }
                }
                yield return 0; Most(rig, pieceT0); pieceT0 = Now;
            }
            int nt = c.tri.Length / 3;
            c.triStart = new int[n + 1];
            // Builds per-vertex triangle lists as a counting sort: count each vertex's triangles
            // one slot ahead, take running sums as start offsets, then fill each vertex's range
            // with the triangle indices.
            for (int i = 0; i < c.tri.Length; i++) c.triStart[c.tri[i] + 1]++;
            for (int i = 0; i < n; i++) c.triStart[i + 1] += c.triStart[i];
            c.triList = new int[c.tri.Length];
            int[] fill = new int[n];
            for (int ti = 0; ti < nt; ti++)
                for (int k = 0; k < 3; k++)
                {
                    int vi = c.tri[ti * 3 + k];
                    // If vertex 5 belongs to triangles 2 and 9, triList from triStart[5] up to
                    // triStart[6] holds 2 and 9.
                    c.triList[c.triStart[vi] + fill[vi]++] = ti;
                }
            fill = null;
            yield return 0; Most(rig, pieceT0); pieceT0 = Now;
            c.baseFN = new Vector3[n];
            c.dFN = new Vector3[n];
            // Sums unnormalised face normals, whose length is twice the triangle's area, onto
            // canonical vertices, 10,000 triangles per slice; Sculpt compares moved normals
            // against these.
            for (int i = 0; i < nt; i += 10000)
            {
                for (int ti = i, e = Mathf.Min(nt, i + 10000); ti < e; ti++)
                {
                    int a = c.tri[ti * 3], b = c.tri[ti * 3 + 1], d = c.tri[ti * 3 + 2];
                    Vector3 fnn = Vector3.Cross(c.v[b] - c.v[a], c.v[d] - c.v[a]);
                    c.baseFN[c.canon[a]] += fnn; c.baseFN[c.canon[b]] += fnn; c.baseFN[c.canon[d]] += fnn;
                }
                yield return 0; Most(rig, pieceT0); pieceT0 = Now;
            }
            c.dv = new Vector3[n];
            c.dn = new Vector3[n];
            c.dtan = new Vector3[n];
            // Stamps mark the triangles and vertices already collected for the current shape, so
            // nothing needs clearing between shapes.
            c.stampV = new int[n]; c.stampT = new int[nt];
            List<Def> defs = new List<Def>(56);
            // Plan_ yields between costly measurements; the defs list is complete only when it
            // ends.
            foreach (int _ in Plan_(rig, c, defs)) { yield return 0; Most(rig, pieceT0); pieceT0 = Now; }
            rig.defs = defs.ToArray();
            // The mesh's runtime memory is read before and after the shapes are added, so
            // rig.bytes is the growth the new shapes cause.
            long needed = Profiler.GetRuntimeMemorySizeLong(mesh);
            // The rig's shapes start after any blend shapes the mesh already had; bodies write
            // rig.first + i for def i.
            rig.first = mesh.blendShapeCount;
            foreach (Def d in defs)
                foreach (int _ in Sculpt(rig, c, d)) { yield return 0; Most(rig, pieceT0); pieceT0 = Now; }
            rig.bytes = Profiler.GetRuntimeMemorySizeLong(mesh) - needed;
            Most(rig, pieceT0);
        }

        private static void Most(Rig rig, long t) { }

        // ------------------------------------------------------------ a shape

        private sealed class Ctx
        {
            /// <summary>
            /// Bind positions and normals of every vertex, read once per build.
            /// </summary>
            public Vector3[] v, n;
            public Vector4[] t;
            public BoneWeight[] bw;
            /// <summary>
            /// part, dom and tri hold each vertex's part number, each vertex's dominant bone, and
            /// the mesh's triangle indices.
            /// </summary>
            public int[] part, dom, tri;
            public float[] fur;
            /// <summary>
            /// canon is each vertex's welded index; triStart and triList are the per-vertex
            /// triangle lists.
            /// </summary>
            public int[] canon, triStart, triList;
            /// <summary>
            /// baseFN holds bind face normal sums per canonical vertex; dFN, dv, dn and dtan are
            /// per-shape scratch that Sculpt zeroes again before returning.
            /// </summary>
            public Vector3[] baseFN, dFN, dv, dn, dtan;
            public bool anyTan;
            /// <summary>
            /// Compared with stamp, which Sculpt raises once per shape.
            /// </summary>
            public int[] stampV, stampT;
            public int stamp;
            public Vector3[] pieceRoot; // per-vertex root of the piece a per-piece Turn lump pivots about; set only by the whiskers shape
            /// <summary>
            /// Scratch lists reused by every shape: moved vertices, corners of touched triangles,
            /// and the touched triangles.
            /// </summary>
            public readonly List<int> touched = new List<int>(4096);
            public readonly List<int> corners = new List<int>(8192);
            public readonly List<int> tris = new List<int>(16384);
        }

        /// <summary>Adds one blend shape frame for a shape: sums every lump's displacement per vertex, then moves the normals of every corner of a touched triangle by the change in its welded face normal.</summary>
        private static IEnumerable<int> Sculpt(Rig rig, Ctx c, Def d)
        {
            int n = c.v.Length;
            c.touched.Clear();
            c.anyTan = false;
            // Displacements are summed over all lumps, so overlapping lumps in one def add
            // together.
            if (d.lumps.Count == 0) yield break;
            foreach (Lump L in d.lumps) Reach(L); // fills every lump's bounding before any vertex reads it
            for (int i0 = 0; i0 < n; i0 += Chunk)
            {
                for (int i = i0, end = Mathf.Min(n, i0 + Chunk); i < end; i++)
                {
                    Vector3 mv = Vector3.zero, mt = Vector3.zero;
                    bool any = false;
                    for (int k = 0; k < d.lumps.Count; k++)
                        if (Move(d.lumps[k], c, i, ref mv, ref mt)) any = true;
                    // A vertex is recorded only when its summed move is at least about 1e-7 long,
                    // or its tangent change at least 1e-5.
                    if (any && (mv.sqrMagnitude >= 1e-14f || mt.sqrMagnitude >= 1e-10f))
                    {
                        c.dv[i] = mv;
                        c.dtan[i] = mt;
                        if (mt.sqrMagnitude >= 1e-10f) c.anyTan = true;
                        c.touched.Add(i);
                    }
                }
                yield return 0;
            }
            // The def's count of moved vertices; the rig's total goes into the report and the log
            // line.
            d.verts = c.touched.Count;
            rig.moved += c.touched.Count;
            int st = ++c.stamp;
            c.tris.Clear(); c.corners.Clear();
            // Collects every triangle touching a moved vertex and all of its corners, so unmoved
            // neighbours still get their normals bent.
            foreach (int i in c.touched)
                for (int k = c.triStart[i]; k < c.triStart[i + 1]; k++)
                {
                    int ti = c.triList[k];
                    if (c.stampT[ti] != st)
                    {
                        c.stampT[ti] = st;
                        c.tris.Add(ti);
                        for (int j = 0; j < 3; j++)
                        {
                            int vi = c.tri[ti * 3 + j];
                            if (c.stampV[vi] != st) { c.stampV[vi] = st; c.corners.Add(vi); }
                        }
                    }
                }
            for (int r = 0; r < c.tris.Count; r++)
            {
                int ti = c.tris[r];
                int a = c.tri[ti * 3], b = c.tri[ti * 3 + 1], d2 = c.tri[ti * 3 + 2];
                // The change of each touched triangle's cross product, added to its canonical
                // corners so welded seam vertices share one change.
                Vector3 fn = Vector3.Cross(c.v[b] + c.dv[b] - (c.v[a] + c.dv[a]), c.v[d2] + c.dv[d2] - (c.v[a] + c.dv[a]))
                           - Vector3.Cross(c.v[b] - c.v[a], c.v[d2] - c.v[a]);
                c.dFN[c.canon[a]] += fn; c.dFN[c.canon[b]] += fn; c.dFN[c.canon[d2]] += fn;
            }
            yield return 0;
            foreach (int i in c.corners)
            {
                // The new normal is the bind normal plus the change in the welded face normal's
                // direction, renormalised; where the direction does not change, the sum is the
                // bind normal and dn is zero.
                Vector3 baseFN = c.baseFN[c.canon[i]], movedFN = baseFN + c.dFN[c.canon[i]];
                // Skips corners whose summed face normal is degenerate before or after the move.
                if (baseFN.sqrMagnitude >= 1e-20f && movedFN.sqrMagnitude >= 1e-20f)
                {
                    Vector3 sum = c.n[i] + (movedFN.normalized - baseFN.normalized);
                    c.dn[i] = sum.normalized - c.n[i];
                }
            }
            yield return 0;
            Vector3[] usedTan = null;
            // Tangent deltas are passed only when some lump moved a tangent and the mesh has one
            // tangent per vertex; otherwise null.
            if (c.anyTan && c.t != null && c.t.Length == n) usedTan = c.dtan;
            // One frame at weight 100, so a body's 0–1 weight is written as 0–100.
            rig.mesh.AddBlendShapeFrame(d.name, 100f, c.dv, c.dn, usedTan);
            // Zeroes only the entries this shape used, keeping the scratch arrays all zero for the
            // next shape.
            foreach (int i in c.touched) { c.dv[i] = Vector3.zero; c.dtan[i] = Vector3.zero; }
            foreach (int i in c.corners) { c.dn[i] = Vector3.zero; c.dFN[c.canon[i]] = Vector3.zero; c.dv[i] = Vector3.zero; }
            yield return 0;
        }

        /// <summary>One lump's bounding sphere, used to skip vertices out of its reach.</summary>
        private static void Reach(Lump L)
        {
            // Seg: centre at the middle of the t0–t1 span along a→b, radius half that span plus
            // the smaller of rOut and 2·len + 1. A segment of length 1 with t from 0.2 to 0.8 gets
            // centre 0.5 along it and radius 0.3 + min(rOut, 3).
            switch (L.zone)
            {
                case Zn.Seg:
                {
                    Vector3 seg = L.b - L.a;
                    float len = seg.magnitude;
                    float t0 = Mathf.Min(L.t0, L.t1), t1 = Mathf.Max(L.t0, L.t1);
                    L.bc = L.a + seg * (0.5f * (t0 + t1));
                    float r = len * 0.5f * (t1 - t0) + Mathf.Min(L.rOut, len * 2f + 1f);
                    L.br2 = r * r;
                    break;
                }
                case Zn.Ball:
                    L.bc = L.c;
                    {
                        // An ellipsoid lies inside the sphere of its largest radius.
                        float r = Mathf.Max(L.r.x, Mathf.Max(L.r.y, L.r.z));
                        L.br2 = r * r;
                    }
                    break;
                default:
                    L.br2 = 1e18f; // a part lump is not culled by distance
                    break;
            }
        }

        /// <summary>False leaves the lump untouched (beyond reach, off its part, off its side); true with the displacement added into (mv, mt).</summary>
        private static bool Move(Lump L, Ctx c, int i, ref Vector3 mv, ref Vector3 mt)
        {
            Vector3 p = c.v[i];
            // Filters run cheapest first: reach, then part, excluded parts, side (Mathf.Sign gives
            // +1 at x = 0) and fur.
            if ((p - L.bc).sqrMagnitude > L.br2) return false;
            int part = c.part[i];
            if (L.part >= 0 && part != L.part) return false;
            if (part >= 0 && part < 31 && (L.notParts & (1 << part)) != 0) return false;
            if (L.side != 0 && Mathf.Sign(p.x) != L.side) return false;
            if (L.furOnly && c.fur[i] <= 1e-5f) return false;
            Vector3 d = c.n[i];
            float ff;
            Vector3 lv;
            float depth;
            switch (L.zone)
            {
                case Zn.Seg:
                {
                    Vector3 seg = L.b - L.a;
                    float len2 = seg.sqrMagnitude;
                    if (len2 < 1e-12f) return false;
                    // ft is the projection along a→b (0 at a, 1 at b); along rescales the t0–t1
                    // span to -1..1. The weight (1 - along²)² is 1 at the centre and 0.5625 at
                    // along 0.5.
                    float ft = Vector3.Dot(p - L.a, seg) / len2;
                    float center = 0.5f * (L.t0 + L.t1), span = 0.5f * Mathf.Abs(L.t1 - L.t0);
                    float along = (ft - center) / Mathf.Max(1e-4f, span);
                    if (along <= -1f || along >= 1f) return false;
                    ff = (1f - along * along) * (1f - along * along);
                    Vector3 off = p - (L.a + seg * ft);
                    float dist = off.magnitude;
                    if (dist < L.rIn || dist > L.rOut) return false;
                    // Near rOut the weight eases to zero over its outer quarter: a vertex at 0.9
                    // rOut has fall 0.4, smoothstepped to 0.352; rOut of 1e8 or more disables
                    // this.
                    float fall = L.rOut < 1e8f ? Mathf.Clamp01((L.rOut - dist) / (0.25f * L.rOut)) : 1f;
                    ff *= fall * fall * (3f - 2f * fall);
                    // The radial direction out from the axis, or the vertex normal for a vertex on
                    // the axis.
                    lv = dist > 1e-7f ? off / dist : d;
                    depth = ft * Mathf.Sqrt(len2); // distance along the segment
                    break;
                }
                case Zn.Ball:
                {
                    Vector3 rel = p - L.c;
                    // Offsets scaled by the radii, so q2 below 1 means inside the ellipsoid;
                    // weight (1 - q2)² fades to zero at its surface.
                    Vector3 q = new Vector3(rel.x / L.r.x, rel.y / L.r.y, rel.z / L.r.z);
                    float q2 = q.sqrMagnitude;
                    if (q2 >= 1f) return false;
                    ff = 1f - q2; ff *= ff;
                    lv = rel.sqrMagnitude > 1e-12f ? rel.normalized : d;
                    depth = Vector3.Dot(rel, L.vec); // distance from the centre along vec
                    break;
                }
                default:
                    // A part lump weighs every vertex of its part fully, with depth measured along
                    // vec from the mesh origin.
                    ff = 1f; lv = d;
                    depth = Vector3.Dot(p, L.vec); // mesh-space distance along vec
                    break;
            }
            if (L.faceK > 0f)
            {
                // Weights by how far a direction faces the lump's face vector: the vertex normal
                // or the radial direction. mirror takes |x| so one face vector serves both sides.
                Vector3 hair = L.normalFace ? d : lv;
                if (L.mirror) hair.x = Mathf.Abs(hair.x);
                float dotF = Mathf.Max(0f, 0.5f + 0.5f * Vector3.Dot(hair, L.face));
                // dotF maps the dot from -1..1 to 0..1; with floor 0 and faceK 1.3, a sideways
                // direction (dot 0) gives 0.5^1.3 ≈ 0.41, and faceK 40 keeps only directions
                // almost on the face vector.
                ff *= L.floor + (1f - L.floor) * Mathf.Pow(dotF, L.faceK);
            }
            if (L.bones != null)
            {
                BoneWeight bw = c.bw[i];
                float mass = 0f;
                bool[] on = L.bones;
                if (bw.boneIndex0 < on.Length && on[bw.boneIndex0]) mass += bw.weight0;
                if (bw.boneIndex1 < on.Length && on[bw.boneIndex1]) mass += bw.weight1;
                if (bw.boneIndex2 < on.Length && on[bw.boneIndex2]) mass += bw.weight2;
                if (bw.boneIndex3 < on.Length && on[bw.boneIndex3]) mass += bw.weight3;
                // The weight on the lump's bones is smoothstepped from 0.12 to 0.62: a vertex with
                // 0.37 of its weight there gets 0.5, one with 0.12 or less gets nothing.
                float mk = Mathf.Clamp01((mass - 0.12f) / 0.5f);
                ff *= mk * mk * (3f - 2f * mk);
            }
            if (ff <= 1e-5f) return false;
            switch (L.act)
            {
                case Act.Push:
                    mv += d * (L.amp * ff);
                    break;
                case Act.Shift:
                    mv += L.vec * (L.amp * ff);
                    break;
                case Act.Spread:
                    // Displacement grows with the signed distance from the plane through c across
                    // vec, so a positive amp spreads both sides apart and a negative one draws
                    // them in.
                    mv += L.vec * (Vector3.Dot(p - L.c, L.vec) * L.amp * ff);
                    break;
                case Act.Folds:
                    // A sine of depth with wavelength wave, giving alternating ridges and creases
                    // along the vertex normals.
                    mv += d * (L.amp * ff * Mathf.Sin(2f * Mathf.PI * depth / Mathf.Max(1e-5f, L.wave)));
                    break;
                case Act.Turn:
                {
                    // Rotates the vertex by amp·ff degrees about vec through the pivot, or through
                    // its piece's root when perPiece; turnMirror turns the left side the opposite
                    // way.
                    Vector3 axisPt = L.perPiece && c.pieceRoot != null ? c.pieceRoot[i] : L.pivot;
                    float angle = L.amp * ff * (L.turnMirror ? -Mathf.Sign(p.x) : 1f);
                    mv += Quaternion.AngleAxis(angle, L.vec) * (p - axisPt) + axisPt - p;
                    break;
                }
                case Act.Erect:
                    if (c.t != null && i < c.t.Length)
                    {
                        Vector3 tg = c.t[i];
                        float m = tg.magnitude;
                        // Erect keeps the tangent's length while leaning it toward the normal by
                        // amp·ff (1 stands it fully up), and lifts the vertex along the normal by
                        // push·ff.
                        if (m > 1e-6f) mt += (Vector3.Lerp(tg, d * m, Mathf.Clamp01(L.amp * ff)) - tg); // tilts the tangent (the fur's lie) toward the normal
                    }
                    mv += d * (L.push * ff);
                    break;
            }
            return true;
        }

        /// <summary>
        /// A mask over nb bones; indices outside 0..nb-1, such as -1 slots, are ignored.
        /// </summary>
        private static bool[] On_(int nb, params int[] bones)
        {
            bool[] o = new bool[nb];
            foreach (int b in bones) if (b >= 0 && b < nb) o[b] = true;
            return o;
        }

        /// <summary>The mean distance from the segment a–b of the vertices whose dominant bone is one of `bones` (skipping the parts the map excludes) and whose projection falls within [t0, t1]; `fallback` when 8 or fewer qualify.</summary>
        private static float Girth(Ctx c, Rig rig, Vector3 a, Vector3 b, int[] bones, float t0, float t1, float fallback)
        {
            // Only each vertex's dominant bone counts here, unlike the lump masks, which weigh
            // every bone of the vertex.
            bool[] on = On_(rig.bp.Length, bones);
            Vector3 seg = b - a;
            float len2 = seg.sqrMagnitude;
            if (len2 < 1e-10f) return fallback;
            double sum = 0;
            int count = 0;
            for (int i = 0; i < c.v.Length; i++)
            {
                int bone = c.dom[i];
                if (bone >= on.Length || !on[bone]) continue;
                int part = c.part[i];
                if (part >= 0 && part < 31 && (rig.map.noSkin & (1 << part)) != 0) continue;
                float t = Vector3.Dot(c.v[i] - a, seg) / len2;
                if (t < t0 || t > t1) continue;
                sum += (c.v[i] - (a + seg * t)).magnitude;
                count++;
            }
            return count > 8 ? (float)(sum / count) : fallback;
        }

        /// <summary>The direction at `b` pointing into the bend a–b–c. `fallback` when the limb is nearly straight (over 168 degrees), the direction is degenerate, or (unless `trust`) it points away from `fallback`; otherwise blended toward `fallback`.</summary>
        private static Vector3 Inside(Vector3 a, Vector3 b, Vector3 c, Vector3 fallback, bool trust = false)
        {
            // d1 + d2 bisects the angle at b and points into the bend; removing its part along the
            // chord a→c leaves it square to the chord.
            Vector3 d1 = (a - b).normalized, d2 = (c - b).normalized, d3 = (c - a).normalized;
            Vector3 outN = d1 + d2;
            outN -= d3 * Vector3.Dot(outN, d3);
            if (Vector3.Angle(d1, d2) > 168 || outN.sqrMagnitude < 1e-6f) return fallback;
            outN.Normalize();
            // Reptile limbs trust the measured bend; other limbs blend 60% of the way from the
            // fallback toward it, and only when it agrees with the fallback by a dot of at least
            // 0.15.
            if (trust) return outN;
            return Vector3.Dot(outN, fallback) >= 0.15f ? Vector3.Slerp(fallback, outN, 0.6f).normalized : fallback;
        }

        private static int AddJoint(Rig rig, int ba, Vector3 pa, int bb, Vector3 pb, int bc, Vector3 pc, bool signed = false, int bx = -1, Vector3 ax = default)
        {
            // The bind angle is the interior angle at b (180 for a straight joint) or, when
            // signed, the turn from a→b to b→c about ax (0 when straight).
            float bind = signed ? Vector3.SignedAngle(pb - pa, pc - pb, ax) : Vector3.Angle(pa - pb, pc - pb);
            for (int i = 0; i < rig.joints.Count; i++)
            {
                Joint j = rig.joints[i];
                // Joints with the same bones, points and signedness are shared, so a knee measured
                // for several shapes is computed once per tick; bx and ax are not compared.
                if (j.ba == ba && j.bb == bb && j.bc == bc && j.pa == pa && j.pb == pb && j.pc == pc && j.signed == signed)
                    return i;
            }
            rig.joints.Add(new Joint { ba = ba, bb = bb, bc = bc, bx = bx, pa = pa, pb = pb, pc = pc, ax = ax, bind = bind, signed = signed });
            return rig.joints.Count - 1;
        }

        /// <summary>
        /// Bone-to-bone joint using the bones' own rest positions.
        /// </summary>
        private static int AddJoint(Rig rig, int a, int b, int c) => AddJoint(rig, a, rig.bp[a], b, rig.bp[b], c, rig.bp[c]);

        /// <summary>
        /// A zero face vector turns facing off by setting faceK to 0; otherwise the face vector is
        /// normalised.
        /// </summary>
        private static Lump Seg(Act act, Vector3 a, Vector3 b, float t0, float t1, float amp, bool[] bones, Vector3 face, float faceK, int notParts, float rOut, float floor = 0f) =>
            new Lump { act = act, zone = Zn.Seg, a = a, b = b, t0 = t0, t1 = t1, amp = amp, bones = bones, face = face.sqrMagnitude > 1e-8f ? face.normalized : Vector3.zero, faceK = face.sqrMagnitude > 1e-8f ? faceK : 0f, notParts = notParts, rOut = rOut, floor = floor };

        /// <summary>
        /// Radii are floored at 1e-4 because Move divides by them; a zero vec becomes up.
        /// </summary>
        private static Lump Ball(Act act, Vector3 c, Vector3 r, float amp, Vector3 vec, bool[] bones, int notParts) =>
            new Lump { act = act, zone = Zn.Ball, c = c, r = new Vector3(Mathf.Max(1e-4f, r.x), Mathf.Max(1e-4f, r.y), Mathf.Max(1e-4f, r.z)), amp = amp, vec = vec.sqrMagnitude > 1e-8f ? vec.normalized : Vector3.up, bones = bones, notParts = notParts };

        /// <summary>
        /// Creates a def, appends it, and returns it; the def's index in the list becomes its blend
        /// shape offset from rig.first.
        /// </summary>
        private static Def D(List<Def> defs, string name, Kind kind) { Def d = new Def { name = name, kind = kind }; defs.Add(d); return d; }

        // ------------------------------------------------------------ the anatomy

        /// <summary>Lays out every shape of the body (limbs, trunk, breath, chest, neck, fur, face, tail, trunk of an elephant) from the rig's bind pose and map.</summary>
        private static IEnumerable<int> Plan_(Rig rig, Ctx c, List<Def> defs)
        {
            // Girth measurements scan every vertex, so Plan_ yields after each of them.
            Map m = rig.map;
            int nb = rig.bp.Length;
            Vector3[] bp = rig.bp;
            float coat = m.coat;
            Vector3 dorsal = m.upright ? -Fw : Up;
            Vector3 ventral = -dorsal;
            int skin = m.noSkin;
            Def d;
            for (int li = 0; li < 4; li++)
            {
                int[] limb = m.limb[li];
                if (limb == null) continue;
                bool fore = li < 2;
                // Side is -1 for limbs 0 and 2 and +1 for the others, matching the left and right
                // names.
                int side = li == 0 || li == 2 ? -1 : 1;
                // Gives names like "fore L" or, on an upright body, "arm R"; shapes are named by
                // appending to it.
                string nm = (m.upright ? (fore ? "arm" : "leg") : (fore ? "fore" : "hind")) + (side < 0 ? " L" : " R");
                int girdle = limb[0], upper = limb[1], lower = limb[2], mid = limb[3], foot = limb[4], toe = limb[5];
                Vector3 G = bp[girdle];
                Vector3 A = bp[upper];
                Vector3 B = bp[lower];
                Vector3 C = mid >= 0 ? bp[mid] : bp[foot];
                Vector3 Dp = bp[foot];
                // Without a mid bone the lower segment ends 92% of the way to the foot.
                if (mid < 0) C = Vector3.Lerp(B, Dp, 0.92f);
                Vector3 outV = new Vector3(side, 0f, 0f);
                // in1 is the inside of the upper joint, falling back to forward for a front limb
                // and backward for a hind one; in2 uses a point past the foot by half the last
                // segment.
                Vector3 in1 = Inside(A, B, C, fore ? Fw : -Fw, m.reptile);
                Vector3 in2 = Inside(B, C, Dp + (Dp - C) * 0.5f, fore ? -Fw : Fw, m.reptile);
                // Muscle radii measured from the skin, falling back to 12% and 10% of the bone
                // lengths when too few vertices qualify.
                float rU = Girth(c, rig, A, B, new[] { upper }, 0.2f, 0.8f, 0.12f * (A - B).magnitude);
                yield return 0;
                float rL = Girth(c, rig, B, C, mid >= 0 ? new[] { lower } : new[] { lower, foot }, 0.15f, 0.75f, 0.1f * (B - C).magnitude);
                yield return 0;
                float rM = 0.5f * (rU + rL);
                bool[] onUpper = On_(nb, upper);
                bool[] onKnee = On_(nb, upper, lower);
                bool[] onLower = On_(nb, lower, mid >= 0 ? mid : foot);
                bool[] onGirdle = On_(nb, girdle, upper);
                // The hind hip measures from hipRef instead of the pelvis, since the hind girdle
                // slot is the pelvis itself.
                int jHip = fore ? AddJoint(rig, girdle, upper, lower) : AddJoint(rig, m.hipRef >= 0 ? m.hipRef : girdle, upper, lower);
                int jKnee = AddJoint(rig, upper, lower, mid >= 0 ? mid : foot);
                // A limb without a mid bone uses its knee joint as its ankle.
                int jAnkle = mid >= 0 ? AddJoint(rig, lower, mid, foot) : jKnee;
                Vector3 faceU = (-in1 + outV * 0.35f).normalized;
                Vector3 faceL = (-in2 + outV * 0.4f).normalized;

                d = D(defs, nm + " extensor", Kind.Extend);
                d.chan = li; d.joint = jKnee;
                // The lump's amp, reach and facing all scale with the measured radius, so the
                // bulge is about 5% of the upper segment's thickness times the coat factor.
                d.lumps.Add(Seg(Act.Push, A, B, 0.2f, 0.95f, 0.05f * rU * coat, onUpper, faceU, 1.3f, skin, rU * 3f));
                // The weights Tick combines: fold and ext for the joint's bend past standing,
                // wFold and wExt for its angular speed, plus impact, effort, load and grip;
                // negative fold with lo -0.3 lets the extensor dip below rest when the joint
                // folds.
                d.fold = -0.3f; d.ext = 0.35f; d.wExt = 0.9f; d.wFold = 0.2f; d.impact = 0.7f; d.effort = 0.75f; d.load = 0.8f; d.lo = -0.3f;

                d = D(defs, nm + " flexor", Kind.Flex);
                d.chan = li; d.joint = jKnee;
                d.lumps.Add(Seg(Act.Push, A, B, 0.18f, 0.85f, 0.045f * rU * coat, onUpper, (in1 + outV * 0.25f).normalized, 1.6f, skin, rU * 3f));
                d.fold = 0.6f; d.ext = -0.25f; d.wFold = 0.8f; d.effort = 0.35f; d.grip = 0.25f; d.load = 0.3f; d.lo = -0.25f;

                d = D(defs, nm + (fore ? " forearm" : " calf"), Kind.Lower);
                d.chan = li; d.joint = jAnkle;
                d.lumps.Add(Seg(Act.Push, B, C, -0.05f, 0.6f, 0.045f * rL * coat, onLower, faceL, 1.2f, skin, rL * 3f));
                d.lumps.Add(Seg(Act.Push, B, C, 0f, 0.55f, 0.03f * rL * coat, onLower, (in2 + outV * 0.2f).normalized, 1.5f, skin, rL * 3f));
                d.ext = 0.25f; d.wExt = 0.8f; d.wFold = 0.4f; d.impact = 0.55f; d.effort = 0.8f; d.grip = 0.5f; d.load = 0.8f; d.lo = -0.15f;

                d = D(defs, nm + (fore ? " wrist tendons" : " hock tendon"), Kind.Tendon);
                d.chan = li; d.joint = jAnkle;
                // faceK 40 keeps only normals pointing almost straight away from the bend, a
                // narrow ridge like a tendon.
                d.lumps.Add(Seg(Act.Push, B, C, 0.6f, 1.06f, 0.05f * rL * coat, onLower, (-in2).normalized, 40f, skin, rL * 2.5f));
                if (fore) d.lumps.Add(Seg(Act.Push, B, C, 0.55f, 1f, 0.035f * rL * coat, onLower, in2, 40f, skin, rL * 2.5f));
                d.ext = 0.3f; d.wExt = 0.7f; d.impact = 0.6f; d.effort = 0.9f; d.grip = 0.6f; d.load = 0.9f; d.lo = 0f; d.fall = 2.5f;

                d = D(defs, nm + (fore ? " shoulder" : m.upright ? " glute" : " haunch"), Kind.Mass);
                d.chan = li; d.joint = jHip;
                if (fore)
                    d.lumps.Add(Seg(Act.Push, G, Vector3.Lerp(A, B, 0.3f), 0.1f, 1f, 0.045f * rU * coat, onGirdle, (outV + (m.upright ? Vector3.zero : Up * 0.2f)).normalized, 0.9f, skin, rU * 3.5f));
                else
                {
                    // The haunch ellipsoid sits 12% down the upper bone, pushed out and up by 0.35
                    // of its radius, and back on a four-legged body.
                    Vector3 at = A + (B - A) * 0.12f + outV * (0.35f * rU) + dorsal * (0.35f * rU) - (m.upright ? Vector3.zero : Fw * (0.15f * rU));
                    d.lumps.Add(new Lump
                    {
                        act = Act.Push, zone = Zn.Ball, c = at, r = new Vector3(1.3f * rU, 1.6f * rU, 1.6f * rU), amp = 0.045f * rU * coat,
                        bones = On_(nb, girdle, upper, m.spine.Length > 1 ? m.spine[1] : girdle), notParts = skin, face = outV, faceK = 0.8f, floor = 0.15f
                    });
                }
                d.wExt = 0.6f; d.wFold = 0.5f; d.impact = 0.5f; d.effort = 0.6f; d.load = 0.7f; d.lo = -0.1f;

                d = D(defs, nm + (fore ? " elbow folds" : " knee folds"), Kind.Bunch);
                d.chan = li; d.joint = jKnee;
                Lump creases = Seg(Act.Folds, Vector3.Lerp(A, B, 0.8f), Vector3.Lerp(B, C, 0.2f), 0f, 1f, 0.02f * rM * coat, onKnee, in1, 2.5f, skin, rM * 2.5f);
                // Crease wavelength is about a third of the joint's mean radius; span 50 means a
                // 50-degree bend past standing gives full weight.
                creases.wave = 0.34f * rM;
                d.lumps.Add(creases);
                d.fold = 1f; d.span = 50f; d.lo = 0f; d.rise = 14f; d.fall = 8f;
                if (mid >= 0)
                {
                    d = D(defs, nm + (fore ? " wrist folds" : " hock folds"), Kind.Bunch);
                    d.chan = li; d.joint = jAnkle;
                    creases = Seg(Act.Folds, Vector3.Lerp(B, C, 0.84f), Vector3.Lerp(C, Dp, 0.35f), 0f, 1f, 0.018f * rL * coat, On_(nb, lower, mid), in2, 2.5f, skin, rL * 2.5f);
                    creases.wave = 0.3f * rL;
                    d.lumps.Add(creases);
                    d.fold = 1f; d.span = 45f; d.lo = 0f; d.rise = 14f; d.fall = 8f;
                }

                bool hand = m.upright && fore;
                d = D(defs, nm + (hand ? " fingers spread" : " toes spread"), Kind.Grip);
                d.chan = li;
                // Without a toe bone the tip is placed past the foot, forward for a paw and
                // downward for a hand.
                Vector3 tip = toe >= 0 ? bp[toe] : Dp + (hand ? -Up : Fw) * (0.6f * rL);
                d.lumps.Add(new Lump
                {
                    act = Act.Spread, zone = Zn.Ball, c = Vector3.Lerp(Dp, tip, 0.6f), r = Vector3.one * Mathf.Max(2.4f * rL, (tip - Dp).magnitude * 1.6f),
                    amp = 0.11f, vec = Rt, bones = On_(nb, foot, toe >= 0 ? toe : foot), notParts = Bits(m.partEye)
                });
                // Claw parts shift forward and down from the foot; sheathed claws move much
                // further (0.62 of the lower radius against 0.05).
                if (m.partClaw >= 0 && !hand)
                    d.lumps.Add(new Lump
                    {
                        act = Act.Shift, zone = Zn.Ball, c = Dp, r = Vector3.one * (4f * rL), amp = (m.sheathed ? 0.62f : 0.05f) * rL,
                        vec = (Fw - Up * (m.sheathed ? 0.75f : 0.6f)).normalized, bones = On_(nb, foot), part = m.partClaw
                    });
                d.grip = 1f; d.effort = 0.3f; d.lo = 0f; d.rise = 16f; d.fall = 5f;
                yield return 0;
            }

            Vector3 P = bp[m.pelvis];
            Vector3 Ch = bp[m.chest];
            // Trunk thickness from the vertices dominated by spine bones between 30% and 80% of
            // pelvis to chest.
            float rT = Girth(c, rig, P, Ch, m.spine, 0.3f, 0.8f, 0.3f * (Ch - P).magnitude);
            yield return 0;
            bool[] onSpine = On_(nb, m.spine);
            // Without a spine middle bone the back and belly shapes have no joint and follow only
            // effort and mood.
            int jSpine = m.spineMid >= 0 ? AddJoint(rig, m.pelvis, m.spineMid, m.chest) : -1;
            rig.spineJoint = jSpine;
            Vector3 ribA = Vector3.Lerp(P, Ch, 0.42f);
            Vector3 ribB = Ch + (Ch - P) * 0.12f;
            d = D(defs, "breath chest", Kind.Breath);
            // special 5 tells Tick to replace this weight with the breathing value times depth and
            // the chest share.
            d.special = 5;
            d.lumps.Add(Seg(Act.Push, ribA, ribB, 0f, 1f, 0.03f * rT * coat, onSpine, ventral, 0.7f, skin, rT * 2.5f, 0.45f));
            Lump ribs = Seg(Act.Folds, ribA, ribB, 0.1f, 0.95f, 0.0045f * rT * coat, onSpine, Rt, 2f, skin, rT * 2.5f);
            ribs.mirror = true;
            // Rib folds fit 8.5 waves between the two rib points, mirrored on x so both sides
            // crease alike.
            ribs.wave = (ribB - ribA).magnitude / 8.5f;
            d.lumps.Add(ribs);
            // hi 1.2 lets a deep breath exceed the usual maximum of 1.
            d.lo = 0f; d.hi = 1.2f; d.rise = 30f; d.fall = 30f;

            d = D(defs, "breath belly", Kind.Breath);
            d.special = 4;
            d.lumps.Add(Seg(Act.Push, P + (Ch - P) * 0.05f, Vector3.Lerp(P, Ch, 0.58f), 0f, 1f, 0.042f * rT * coat, onSpine, ventral, 1.2f, skin, rT * 2.5f, 0.2f));
            d.lo = 0f; d.hi = 1.2f; d.rise = 30f; d.fall = 30f;

            d = D(defs, "back", Kind.Back);
            d.chan = BackCh; d.joint = jSpine;
            Lump back = Seg(Act.Push, P, Ch, 0.05f, 0.95f, 0.028f * rT * coat, onSpine, (dorsal + Rt * 0.5f).normalized, 4f, skin, rT * 2.5f);
            back.mirror = true;
            d.lumps.Add(back);
            d.wExt = 0.6f; d.wFold = 0.6f; d.effort = 0.8f; d.impact = 0.4f; d.lo = -0.1f;

            d = D(defs, "belly drawn in", Kind.Belly);
            d.chan = BackCh; d.joint = jSpine;
            // A negative amp draws the belly in along the ventral direction.
            d.lumps.Add(Seg(Act.Push, P, Ch, 0.12f, 0.72f, -0.032f * rT * coat, onSpine, ventral, 1.6f, skin, rT * 2.5f));
            d.effort = 0.6f; d.impact = 0.35f; d.exert = 0.15f; d.lo = 0f;

            for (int arm = 0; arm < 2; arm++)
            {
                int[] bones = m.limb[arm];
                if (bones == null) continue;
                float sx = arm == 0 ? -1f : 1f;
                Vector3 root = Ch + ventral * (0.55f * rT) + (m.upright ? Vector3.zero : Fw * (0.1f * rT));
                Vector3 insert = Vector3.Lerp(bp[bones[1]], bp[bones[2]], 0.2f);
                // Each pectoral starts just off the midline, at ±0.12 of the trunk radius.
                root.x = sx * 0.12f * rT;
                d = D(defs, "chest " + (arm == 0 ? "L" : "R"), Kind.Chest);
                d.chan = arm;
                d.joint = AddJoint(rig, bones[0], bones[1], bones[2]);
                d.lumps.Add(Seg(Act.Push, root, insert, 0.1f, 1f, 0.04f * rT * 0.6f * coat, On_(nb, m.chest, bones[0], bones[1], m.spine[m.spine.Length - 1]),
                    (ventral + Fw * (m.upright ? 1f : 0.6f) + new Vector3(sx * 0.3f, 0f, 0f)).normalized, 1.2f, skin, rT * 1.5f));
                d.effort = 0.8f; d.wFold = 0.4f; d.wExt = 0.3f; d.grip = 0.2f; d.lo = -0.05f;
            }
            yield return 0;

            Vector3 neckA = bp[m.neckRoot];
            Vector3 head = bp[m.head];
            float rN = Girth(c, rig, neckA, head, m.neck, 0.2f, 0.8f, 0.6f * rT);
            // Measured from chest through the neck middle (or root) to the head.
            rig.neckJoint = AddJoint(rig, m.chest, m.neckMid >= 0 ? m.neckMid : m.neckRoot, m.head);
            d = D(defs, "neck", Kind.Neck);
            d.chan = NeckCh; d.joint = rig.neckJoint;
            Lump neckLump = Seg(Act.Push, neckA, head, 0.05f, 0.9f, 0.035f * rN * coat, On_(nb, m.neck), (Rt + dorsal * 0.5f).normalized, 1.4f, skin, rN * 2.5f);
            neckLump.mirror = true;
            d.lumps.Add(neckLump);
            d.wExt = 0.5f; d.wFold = 0.5f; d.effort = 0.8f; d.aggr = 0.2f; d.open = 0.2f; d.lo = -0.05f;
            // Hackles need the map's hackles flag and a furry coat, and lift only fur-bearing
            // vertices along the neck and back ridge.
            if (m.hackles && m.fur)
            {
                d = D(defs, "hackles", Kind.Fur);
                // Sheathed-claw maps get half the aggression weight.
                d.lo = 0f; d.aggr = m.sheathed ? 0.5f : 1f; d.fear = 0.9f; d.rise = 5f; d.fall = 1.2f;
                Lump ruff = Seg(Act.Erect, neckA, head, -0.1f, 0.85f, 0.75f, On_(nb, m.neck), dorsal, 3f, skin, rN * 3f);
                ruff.push = 0.012f * rN; ruff.furOnly = true;
                d.lumps.Add(ruff);
                Lump ridge = Seg(Act.Erect, Ch, P, -0.05f, 1f, 0.65f, onSpine, dorsal, 3.5f, skin, rT * 3f);
                ridge.push = 0.008f * rT; ridge.furOnly = true;
                d.lumps.Add(ridge);
            }
            if (m.tail.Length > 1 && m.fur && m.partTail >= 0)
            {
                float rTail = Girth(c, rig, bp[m.tail[0]], bp[m.tail[Mathf.Min(3, m.tail.Length - 1)]], m.tail, 0.1f, 0.9f, 0.1f * rT);
                d = D(defs, "tail bristled", Kind.Fur);
                d.lo = 0f; d.fear = 1f; d.aggr = 0.6f; d.rise = 6f; d.fall = 1.2f;
                // The whole tail part stands its fur up and swells by 7% of the tail's radius.
                d.lumps.Add(new Lump { act = Act.Erect, zone = Zn.Part, part = m.partTail, amp = 0.7f, push = 0.07f * rTail, furOnly = true });
            }
            yield return 0;

            // Face's yields pass straight through, so Bake can stop between its pieces.
            foreach (int step in Face(rig, c, defs)) yield return step;

            if (m.reptile && m.tail.Length > 3)
            {
                int tBase = m.tail[0], tMid = m.tail[m.tail.Length / 2], tEnd = m.tail[m.tail.Length - 1];
                float rTail = Girth(c, rig, bp[tBase], bp[tMid], m.tail, 0.1f, 0.9f, 0.4f * rT);
                // A signed joint about up, measured in the pelvis's frame, so the tail's sideways
                // swing has a direction.
                int jTail = AddJoint(rig, tBase, bp[tBase], tMid, bp[tMid], tEnd, bp[tEnd], true, m.pelvis, Up);
                bool[] onTail = On_(nb, m.tail);
                for (int s = -1; s <= 1; s += 2)
                {
                    d = D(defs, s < 0 ? "tail L" : "tail R", Kind.Back);
                    // special 7 and 6 make Tick weight the sides by opposite signs of the tail's
                    // bend.
                    d.special = s < 0 ? 7 : 6;
                    d.joint = jTail; d.span = 50f; d.lo = -0.2f; d.rise = 8f; d.fall = 4f;
                    d.lumps.Add(Seg(Act.Push, bp[m.pelvis], bp[tMid], 0.25f, 1.1f, 0.035f * rTail * coat, onTail, new Vector3(s, 0.2f, 0f), 1.6f, skin, rTail * 3f));
                }
                yield return 0;
            }
            if (m.trunk.Length > 2)
            {
                int kBase = m.trunk[0], kMid = m.trunk[m.trunk.Length / 2], kEnd = m.trunk[m.trunk.Length - 1];
                float rK = Girth(c, rig, bp[kBase], bp[kMid], m.trunk, 0.1f, 0.9f, 0.08f);
                // Signed about the head's right axis, so curling forward and back are told apart.
                rig.trunkJoint = AddJoint(rig, kBase, bp[kBase], kMid, bp[kMid], kEnd, bp[kEnd], true, m.head, Rt);
                bool[] onTrunk = On_(nb, m.trunk);
                Vector3 kTip = bp[kEnd] + (bp[kEnd] - bp[m.trunk[m.trunk.Length - 2]]);
                for (int k = 0; k < 2; k++)
                {
                    d = D(defs, k == 0 ? "trunk curled forward" : "trunk curled back", Kind.Trunk);
                    // special 2 and 3 take their weight only from the signed curl in each
                    // direction, up to a 70-degree span.
                    d.special = k == 0 ? 2 : 3;
                    d.joint = rig.trunkJoint;
                    Lump curl = Seg(Act.Folds, bp[kBase], kTip, 0.05f, 1f, 0.03f * rK * coat, onTrunk, k == 0 ? Fw : -Fw, 2f, skin, rK * 3f);
                    curl.wave = 0.42f * rK;
                    d.lumps.Add(curl);
                    d.lo = 0f; d.span = 70f; d.rise = 8f; d.fall = 4f;
                }
                d = D(defs, "trunk root", Kind.Trunk);
                d.chan = NeckCh; d.joint = rig.trunkJoint;
                d.lumps.Add(Seg(Act.Push, bp[kBase], bp[kMid], -0.1f, 0.7f, 0.04f * rK * coat, onTrunk, Vector3.zero, 0f, skin, rK * 3f));
                d.wExt = 0.6f; d.wFold = 0.6f; d.effort = 0.5f; d.aggr = 0.3f; d.lo = 0f;
            }
            yield return 0;
        }

        /// <summary>The head's shapes: jaw muscles, the mouth, brows, nostrils, lips, whiskers and (where the eyes are not bones) the gaze shapes, measured against the muzzle's profile.</summary>
        private static IEnumerable<int> Face(Rig rig, Ctx c, List<Def> defs)
        {
            Map m = rig.map;
            int nb = rig.bp.Length;
            Vector3[] bp = rig.bp;
            int hb = m.head, jb = m.jaw;
            Vector3 H = bp[hb];
            Vector3 J = jb >= 0 ? bp[jb] : H;
            int n = c.v.Length;
            int skin = m.noSkin;
            Vector3 nose = H;
            // The nose is the head-dominated skin vertex furthest forward in z; halfW and top are
            // the head's widest x offset and highest point.
            float halfW = 0f, top = H.y;
            for (int i = 0; i < n; i++)
            {
                if (c.dom[i] != hb) continue;
                int part = c.part[i];
                if (part >= 0 && part < 31 && (skin & (1 << part)) != 0) continue;
                Vector3 v = c.v[i];
                if (v.z > nose.z) nose = v;
                halfW = Mathf.Max(halfW, Mathf.Abs(v.x - H.x));
                top = Mathf.Max(top, v.y);
            }
            Muzzle mz = new Muzzle();
            // Head scale: head bone to nose, at least 0.02; every face size and offset is a
            // fraction of it.
            float hs = Mathf.Max(0.02f, (nose - H).magnitude);
            mz.hs = hs;
            // The mesh's forward and up axes expressed in the head bone's local frame, used by Aim
            // and Eyes.
            rig.headFwd = Quaternion.Inverse(rig.br[hb]) * Fw;
            rig.headUp = Quaternion.Inverse(rig.br[hb]) * Up;
            yield return 0;

            // The muzzle is cut into 12 bins along z from just behind the jaw or nose to the nose
            // tip; lipY starts as NaN to mark bins without jaw vertices.
            mz.lipY = new float[12];
            mz.muzW = new float[12];
            for (int b = 0; b < 12; b++) { mz.lipY[b] = float.NaN; mz.muzW[b] = 0f; }
            mz.zA = Mathf.Min(J.z, nose.z) - 0.05f * hs;
            mz.zB = nose.z + 0.0001f;
            if (jb >= 0)
            {
                for (int i = 0; i < n; i++)
                {
                    if (c.dom[i] != jb) continue;
                    int part = c.part[i];
                    if (part >= 0 && part < 31 && (skin & (1 << part)) != 0) continue;
                    Vector3 v = c.v[i];
                    if (v.z < mz.zA || v.z > mz.zB) continue;
                    int bin = Bin(v.z, ref mz);
                    // Each bin keeps the highest jaw vertex as its lip line.
                    if (float.IsNaN(mz.lipY[bin]) || v.y > mz.lipY[bin]) mz.lipY[bin] = v.y;
                }
            }
            // Empty bins copy the last filled bin behind them, starting from the jaw bone's height
            // (or a quarter head below the head without a jaw).
            float lipFill = jb >= 0 ? J.y : H.y - 0.25f * hs;
            for (int b = 0; b < 12; b++)
            {
                if (float.IsNaN(mz.lipY[b])) mz.lipY[b] = lipFill;
                else lipFill = mz.lipY[b];
            }
            for (int i = 0; i < n; i++)
            {
                if (c.dom[i] != hb) continue;
                Vector3 v = c.v[i];
                if (v.z < mz.zA || v.z > mz.zB) continue;
                int bin = Bin(v.z, ref mz);
                // Muzzle width per bin is the widest head vertex in a band from just under the lip
                // line to 0.3 head above it.
                if (v.y >= mz.lipY[bin] - 0.02f * hs && v.y <= mz.lipY[bin] + 0.3f * hs)
                    mz.muzW[bin] = Mathf.Max(mz.muzW[bin], Mathf.Abs(v.x));
            }
            // Empty width bins copy the bin behind them, then bins still empty copy the one in
            // front.
            for (int b = 1; b < 12; b++) if (mz.muzW[b] <= 0f) mz.muzW[b] = mz.muzW[b - 1];
            for (int b = 10; b >= 0; b--) if (mz.muzW[b] <= 0f) mz.muzW[b] = mz.muzW[b + 1];
            yield return 0;

            // Default guess for the right eye, used when none of the three sources below applies.
            Vector3 eyeR = H + new Vector3(0.32f * halfW, 0.18f * hs, 0.45f * hs);
            bool haveEye = false;
            // An eye bone wins, then the prepared offset from the head, then the centroid of the
            // eye part.
            if (m.eyeR >= 0) { eyeR = bp[m.eyeR]; haveEye = true; }
            else if (rig.haveEyeHint) { eyeR = H + rig.eyeHint; haveEye = true; }
            else if (m.partEye >= 0)
            {
                Vector3 sumR = Vector3.zero, sumL = Vector3.zero;
                int countR = 0, countL = 0;
                for (int i = 0; i < n; i++)
                {
                    if (c.part[i] != m.partEye) continue;
                    if (c.v[i].x >= 0f) { sumR += c.v[i]; countR++; }
                    else { sumL += c.v[i]; countL++; }
                }
                if (countR > 4 && countL > 4)
                {
                    eyeR = sumR / countR;
                    haveEye = true;
                    Vector3 left = sumL / countL;
                    // Needs over four eye vertices per side; x becomes half the gap between the
                    // two centroids, so the eyes sit symmetric about x = 0.
                    eyeR.x = 0.5f * (eyeR.x - left.x);
                }
            }
            Vector3 eyeL = new Vector3(-eyeR.x, eyeR.y, eyeR.z);
            yield return 0;

            bool[] onHead = On_(nb, hb);
            bool[] onJaw = On_(nb, jb >= 0 ? jb : hb);
            bool[] onBoth = On_(nb, hb, jb >= 0 ? jb : hb);
            // Upright bodies get 15% stronger face shifts.
            float gain = m.upright ? 1.15f : 1f;
            Def d = D(defs, "jaw muscles", Kind.Jaw);
            d.chan = JawCh;
            for (int s = -1; s <= 1; s += 2)
            {
                float z = Mathf.Lerp(J.z, eyeR.z, 0.35f);
                // One masseter and one temple ellipsoid per side, placed by fractions of the
                // jaw-to-eye span and the head's half-width.
                Vector3 masseter = new Vector3(s * 0.82f * halfW, Mathf.Lerp(J.y, eyeR.y, 0.45f), z);
                d.lumps.Add(new Lump { act = Act.Push, zone = Zn.Ball, c = masseter, r = new Vector3(0.3f * halfW, 0.17f * hs, 0.2f * hs), amp = 0.024f * hs * m.coat, bones = onBoth, notParts = skin });
                Vector3 temple = new Vector3(s * 0.45f * halfW, top - 0.06f * hs, Mathf.Lerp(H.z, eyeR.z, 0.55f));
                d.lumps.Add(new Lump { act = Act.Push, zone = Zn.Ball, c = temple, r = new Vector3(0.35f * halfW, 0.14f * hs, 0.22f * hs), amp = 0.014f * hs * m.coat, bones = onHead, notParts = skin });
            }
            d.effort = 1f; d.aggr = 0.3f; d.open = -0.3f; d.lo = -0.2f; d.rise = 14f;
            // Measured at the jaw between the nose and a point 85% of the way from jaw to nose;
            // Tick reads the angle's growth past its bind value as mouth opening, reaching 1 at 30
            // degrees.
            if (jb >= 0) rig.openJoint = AddJoint(rig, hb, nose, jb, J, jb, J + (nose - J) * 0.85f - Up * (0.05f * hs));
            // Reptiles get only a dewlap here and no other face shapes.
            if (m.reptile)
            {
                if (m.partDewlap >= 0)
                {
                    d = D(defs, "dewlap", Kind.Face);
                    d.face = true; d.lo = 0f; d.aggr = 1f; d.fear = 0.6f; d.exert = 0.2f; d.rise = 4f; d.fall = 1.5f;
                    d.lumps.Add(new Lump { act = Act.Shift, zone = Zn.Part, part = m.partDewlap, amp = 0.06f * hs, vec = new Vector3(0f, -1f, 0.25f).normalized });
                    d.lumps.Add(new Lump { act = Act.Spread, zone = Zn.Part, part = m.partDewlap, amp = 0.25f, vec = Up, c = J - Up * (0.05f * hs) });
                }
                yield break;
            }
            // A map with face cleared stops after the jaw shapes.
            if (!m.face) yield break;
            float zSnarl = Mathf.Lerp(J.z, nose.z, 0.72f);
            float zCorner = Mathf.Lerp(J.z, nose.z, m.upright ? 0.55f : 0.36f);
            // The snarl and nostril shapes are skipped on a trunked head.
            if (m.trunk.Length == 0)
            {
                d = D(defs, m.upright ? "lips bared" : "snarl", Kind.Face);
                d.face = true; d.lo = 0f; d.aggr = 0.85f; d.pain = 0.35f; d.rise = 8f; d.fall = 2.5f;
                float sw = MuzzleW(zSnarl, ref mz), sy = LipY(zSnarl, ref mz);
                for (int s = -1; s <= 1; s += 2)
                {
                    d.lumps.Add(Ball(Act.Shift, new Vector3(s * 0.62f * sw, sy + 0.035f * hs, zSnarl), new Vector3(0.6f * sw, 0.14f * hs, 0.25f * hs), 0.075f * hs * gain, new Vector3(0f, 1f, m.upright ? -0.15f : -0.45f), onHead, skin));
                    d.lumps.Add(Ball(Act.Push, new Vector3(s * 0.85f * sw, sy + 0.16f * hs, zSnarl - 0.06f * hs), new Vector3(0.45f * sw, 0.14f * hs, 0.2f * hs), 0.02f * hs, Up, onHead, skin));
                    if (jb >= 0)
                        d.lumps.Add(Ball(Act.Shift, new Vector3(s * 0.6f * sw, sy, zSnarl + 0.03f * hs), new Vector3(0.65f * sw, 0.09f * hs, 0.26f * hs), 0.022f * hs * gain, new Vector3(0f, -1f, 0.1f), onJaw, skin));
                }
                float zBridge = haveEye ? Mathf.Lerp(eyeR.z, nose.z, 0.5f) : Mathf.Lerp(H.z, nose.z, 0.75f);
                float yBridge = LipY(zBridge, ref mz) + 0.45f * hs;
                float highest = float.MinValue;
                // The bridge height is the highest head vertex within 0.03 head of the bridge z
                // and near the midline, else 0.45 head above the lip line.
                for (int i = 0; i < n; i++)
                    if (c.dom[i] == hb && Mathf.Abs(c.v[i].z - zBridge) < 0.03f * hs && Mathf.Abs(c.v[i].x) < 0.3f * MuzzleW(zBridge, ref mz))
                        highest = Mathf.Max(highest, c.v[i].y);
                if (highest > float.MinValue) yBridge = highest;
                Lump wrinkle = Ball(Act.Folds, new Vector3(0f, yBridge, zBridge), new Vector3(0.8f * MuzzleW(zBridge, ref mz), 0.14f * hs, 0.24f * hs), 0.008f * hs, Fw, onHead, skin);
                wrinkle.wave = 0.055f * hs;
                wrinkle.face = dorsal_(m);
                wrinkle.faceK = 2f;
                wrinkle.normalFace = true;
                d.lumps.Add(wrinkle);
                d.lumps.Add(Ball(Act.Shift, nose + new Vector3(0f, -0.02f * hs, -0.05f * hs), new Vector3(0.55f * MuzzleW(nose.z, ref mz), 0.11f * hs, 0.12f * hs), 0.012f * hs, new Vector3(0f, 1f, -0.3f), onHead, skin));
                yield return 0;
            }

            if (jb >= 0)
            {
                d = D(defs, "mouth corners back", Kind.Face);
                // special 1 measures from the bind pose instead of the standing pose, so the
                // corners draw back only as the mouth opens past bind, full at 30 degrees.
                d.face = true; d.lo = 0f; d.special = 1; d.joint = rig.openJoint; d.span = 30f; d.rise = 12f; d.fall = 6f;
                float cw = MuzzleW(zCorner, ref mz), cy = LipY(zCorner, ref mz);
                for (int s = -1; s <= 1; s += 2)
                    d.lumps.Add(Ball(Act.Shift, new Vector3(s * 0.9f * cw, cy + 0.02f * hs, zCorner), new Vector3(0.5f * cw, 0.13f * hs, 0.22f * hs), 0.035f * hs * gain, new Vector3(0f, 0.25f, -1f), onBoth, skin));
            }

            d = D(defs, "brow down", Kind.Face);
            d.face = true; d.lo = 0f; d.aggr = 0.75f; d.pain = 0.7f; d.hunt = 0.3f; d.rise = 6f; d.fall = 2f;
            foreach (Vector3 eye in new[] { eyeL, eyeR })
            {
                Vector3 brow = eye + new Vector3(0f, 0.075f * hs, -0.005f * hs);
                Vector3 size = new Vector3(0.12f * hs, 0.065f * hs, 0.11f * hs);
                // Each brow shifts down and slightly toward the midline, more strongly on an
                // upright body.
                d.lumps.Add(Ball(Act.Shift, brow, size, 0.018f * hs * gain, new Vector3(-Mathf.Sign(eye.x) * (m.upright ? 0.4f : 0.15f), -1f, 0.3f), onHead, skin));
                d.lumps.Add(Ball(Act.Push, brow, size, 0.006f * hs, Up, onHead, skin));
            }

            if (m.trunk.Length == 0)
            {
                d = D(defs, "nostrils flared", Kind.Face);
                d.face = true; d.lo = 0f; d.exert = 0.75f; d.aggr = 0.45f; d.rise = 10f; d.fall = 3f;
                Vector3 nostril = nose + new Vector3(0f, -0.015f * hs, -0.035f * hs);
                d.lumps.Add(Ball(Act.Spread, nostril, new Vector3(0.7f * MuzzleW(nose.z - 0.03f * hs, ref mz), 0.09f * hs, 0.09f * hs), 0.14f, Rt, onHead, skin));
                d.lumps.Add(Ball(Act.Push, nostril, new Vector3(0.6f * MuzzleW(nose.z, ref mz), 0.08f * hs, 0.08f * hs), 0.004f * hs, Up, onHead, skin));
            }

            if (m.lips)
            {
                float lw = MuzzleW(zSnarl, ref mz), ly = LipY(zSnarl, ref mz);
                float lz = nose.z - 0.08f * hs;
                d = D(defs, "lips pursed", Kind.Face);
                d.face = true; d.lo = 0f; d.rise = 6f; d.fall = 3f;
                d.lumps.Add(Ball(Act.Shift, new Vector3(0f, ly, lz), new Vector3(1.1f * lw, 0.13f * hs, 0.2f * hs), 0.03f * hs, Fw, onBoth, skin));
                d.lumps.Add(Ball(Act.Spread, new Vector3(0f, ly, lz), new Vector3(1.1f * lw, 0.13f * hs, 0.2f * hs), -0.16f, Rt, onBoth, skin));
                d = D(defs, "lips tight", Kind.Face);
                d.face = true; d.lo = 0f; d.aggr = 0.35f; d.hunt = 0.4f; d.rise = 6f; d.fall = 2.5f;
                d.lumps.Add(Ball(Act.Shift, new Vector3(0f, ly + 0.05f * hs, lz), new Vector3(1.1f * lw, 0.07f * hs, 0.22f * hs), 0.012f * hs, -Up, onHead, skin));
                if (jb >= 0)
                    d.lumps.Add(Ball(Act.Shift, new Vector3(0f, ly - 0.04f * hs, lz), new Vector3(1.1f * lw, 0.07f * hs, 0.22f * hs), 0.01f * hs, Up, onJaw, skin));
                d.lumps.Add(Ball(Act.Push, new Vector3(0f, ly, lz), new Vector3(1.1f * lw, 0.1f * hs, 0.2f * hs), -0.006f * hs, Fw, onBoth, skin));
            }

            if (m.whiskers && m.partWhisker >= 0)
            {
                // Whiskers turn about the root of their own piece rather than one shared pivot;
                // pieceRoot stays set on the context for the later shapes.
                c.pieceRoot = Roots(c, m.partWhisker);
                d = D(defs, "whiskers forward", Kind.Face);
                d.face = true; d.lo = 0f; d.hunt = 1f; d.aggr = 0.3f; d.rise = 5f; d.fall = 2f;
                // 30 degrees about up, mirrored so both sides sweep forward together.
                d.lumps.Add(new Lump { act = Act.Turn, zone = Zn.Part, part = m.partWhisker, amp = 30f, vec = Up, perPiece = true, turnMirror = true });
                yield return 0;
            }

            // Look shapes are built only when the eyes are mesh parts, not bones, and an eye
            // position was found.
            if (m.eyeR < 0 && m.partEye >= 0 && haveEye)
            {
                string[] lookNames = { "look left", "look right", "look up", "look down" };
                // Full turns of 22 and 14 degrees match the limits Aim clamps to and LookWeight
                // divides by.
                float[] lookDeg = { -22f, 22f, -14f, 14f };
                for (int look = 0; look < 4; look++)
                {
                    d = D(defs, lookNames[look], Kind.Gaze);
                    d.face = true; d.look = look + 1; d.lo = 0f; d.rise = 40f; d.fall = 40f;
                    Vector3 axis = look < 2 ? Up : Rt;
                    foreach (Vector3 eye in new[] { eyeL, eyeR })
                        d.lumps.Add(new Lump { act = Act.Turn, zone = Zn.Part, part = m.partEye, side = eye.x >= 0f ? 1 : -1, amp = lookDeg[look], vec = axis, pivot = eye });
                    // Records each look shape's index in the def list on the rig.
                    if (look == 0) rig.lookL = defs.Count - 1;
                    else if (look == 1) rig.lookR = defs.Count - 1;
                    else if (look == 2) rig.lookU = defs.Count - 1;
                    else rig.lookD = defs.Count - 1;
                }
            }
            if (m.eyeL >= 0 && m.eyeR >= 0)
            {
                // Each eye's rest rotation relative to the head, so Eyes can add a gaze turn on
                // top.
                rig.eyeRest[0] = Quaternion.Inverse(rig.br[hb]) * rig.br[m.eyeL];
                rig.eyeRest[1] = Quaternion.Inverse(rig.br[hb]) * rig.br[m.eyeR];
            }
        }

        private static Vector3 dorsal_(Map m) => m.upright ? -Fw : Up;

        /// <summary>For every vertex of a part, the position of its piece's vertex nearest the midline; pieces are the part's triangles joined by shared vertices.</summary>
        private static Vector3[] Roots(Ctx c, int part)
        {
            int n = c.v.Length;
            int[] par = new int[n];
            // Union-find with path halving: each step points a node at its grandparent.
            int Find(int x)
            {
                while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; }
                return x;
            }
            for (int i = 0; i < n; i++) par[i] = i;
            for (int t = 0; t < c.tri.Length; t += 3)
            {
                int a = c.tri[t], b = c.tri[t + 1], d = c.tri[t + 2];
                // Only triangles with all three corners in the part join pieces.
                if (c.part[a] != part || c.part[b] != part || c.part[d] != part) continue;
                int ra = Find(a), rb = Find(b);
                if (ra != rb) par[rb] = ra;
                int rd = Find(d);
                ra = Find(a);
                if (ra != rd) par[rd] = ra;
            }
            Dictionary<int, int> pick = new Dictionary<int, int>(64);
            for (int i = 0; i < n; i++)
            {
                if (c.part[i] != part) continue;
                int root = Find(i);
                // Each piece's root is its vertex closest to the midline, the smallest |x|.
                if (!pick.TryGetValue(root, out int best) || Mathf.Abs(c.v[i].x) < Mathf.Abs(c.v[best].x)) pick[root] = i;
            }
            Vector3[] roots = new Vector3[n];
            for (int i = 0; i < n; i++)
                if (c.part[i] == part && pick.TryGetValue(Find(i), out int r)) roots[i] = c.v[r];
            return roots;
        }

        // ------------------------------------------------------------ the muzzle's profile

        private struct Muzzle
        {
            public float zA, zB;
            public float[] lipY;
            public float hs;
            public float[] muzW;
        }

        /// <summary>
        /// Bin number across the zA–zB span, clamped to 0..11: zA 0, zB 0.12 and z 0.05 give
        /// floor(0.05 / 0.12 × 12) = 5.
        /// </summary>
        private static int Bin(float z, ref Muzzle a) => Mathf.Clamp(Mathf.FloorToInt((z - a.zA) / Mathf.Max(1e-5f, a.zB - a.zA) * 12f), 0, 11);
        private static float LipY(float z, ref Muzzle a) => a.lipY[Bin(z, ref a)];
        /// <summary>
        /// Width is floored at 5% of the head scale so lumps sized by it never collapse.
        /// </summary>
        private static float MuzzleW(float z, ref Muzzle a) => Mathf.Max(0.05f * a.hs, a.muzW[Bin(z, ref a)]);

        // ------------------------------------------------------------ data

        public sealed class Rig
        {
            public string name;
            public Mesh mesh;
            public Plan plan;
            /// <summary>
            /// Index of the rig's first blend shape on the mesh; def i is blend shape first + i.
            /// </summary>
            public int first;
            /// <summary>
            /// done is set only by Finished; failed by a failed read, an unmatched bone map or an
            /// exception.
            /// </summary>
            public bool done;
            public bool failed;
            public float bakeMs;
            public float most;
            public int bakeFrames;
            public int verts;
            public int moved;
            public long bytes;
            internal bool haveEyeHint;
            internal Vector3 eyeHint;
            internal SwingReptileRig.BoneMap rep;
            internal bool haveRep;
            internal IEnumerator<int> making;
            internal Map map;
            internal Vector3[] bp;
            internal Quaternion[] br;
            internal Matrix4x4[] bind;
            /// <summary>
            /// Standing angle per joint shared by every body on this mesh; standKnown is set once
            /// any body has held still long enough.
            /// </summary>
            internal float[] stand;
            internal bool standKnown;
            public int Count => defs.Length;
            public Def[] defs = new Def[0];
            /// <summary>
            /// The last frame counted in bakeFrames.
            /// </summary>
            internal int lastFrame = -1;
            internal float bindTrunk = 1f;
            internal float bodyLen = 1f;
            /// <summary>
            /// Joints measured each tick; defs refer to them by index.
            /// </summary>
            internal readonly List<Joint> joints = new List<Joint>(32);
            internal int[] used = new int[0];
            internal Quaternion[] eyeRest = new Quaternion[2];
            internal Vector3 headFwd = Vector3.forward;
            internal Vector3 headUp = Vector3.up;
            /// <summary>
            /// Def indices of the four look shapes, -1 when not built.
            /// </summary>
            internal int lookL = -1, lookR = -1, lookU = -1, lookD = -1;
            internal int openJoint = -1;
            internal int trunkJoint = -1;
            internal int spineJoint = -1;
            internal int neckJoint = -1;
        }

        public sealed class Def
        {
            public string name;
            public Kind kind;
            public int verts;
            /// <summary>
            /// Per-driver weights that Tick sums into a shape's wanted weight; a weight left at 0
            /// ignores that driver.
            /// </summary>
            internal float fold, ext, wFold, wExt, impact, effort, aggr, pain, fear, exert, hunt, grip, open, breath, load, fold2;
            /// <summary>
            /// Replaces the usual joint or driver sum: 1 mouth corners, 2 and 3 trunk curl, 4 and 5
            /// belly and chest breath, 6 and 7 tail sides.
            /// </summary>
            internal int special;
            /// <summary>
            /// 1 to 4 select look left, right, up or down in LookWeight; 0 means not a gaze shape.
            /// </summary>
            internal int look;
            internal bool face;
            public float gain = 1f;
            internal readonly List<Lump> lumps = new List<Lump>(4);
            internal int chan = -1;
            internal int joint = -1;
            internal int joint2 = -1;
            /// <summary>
            /// Bend in degrees that gives full fold or open weight.
            /// </summary>
            internal float span = 45f;
            /// <summary>
            /// Range the wanted weight is clamped to; a negative lo lets a shape dip below rest.
            /// </summary>
            internal float lo = -0.3f;
            internal float hi = 1f;
            /// <summary>
            /// Easing rates per second toward a higher or a lower wanted weight.
            /// </summary>
            internal float rise = 10f;
            internal float fall = 4f;
        }

        internal sealed class Lump
        {
            public Act act;
            public Zn zone;
            public Vector3 a, b;
            public float t0;
            public float rIn;
            public Vector3 c;
            public Vector3 face;
            public float faceK;
            public float floor;
            public bool mirror;
            public bool normalFace;
            public float amp;
            public Vector3 pivot;
            public bool perPiece;
            public bool turnMirror;
            public float push;
            public bool[] bones;
            public int notParts;
            public int side;
            public bool furOnly;
            /// <summary>
            /// Centre and squared radius of the lump's reach, filled by Reach before any vertex is
            /// tested.
            /// </summary>
            public Vector3 bc;
            public float t1 = 1f;
            public float rOut = 1e9f;
            public Vector3 r = Vector3.one;
            public Vector3 vec = Vector3.up;
            public float wave = 0.05f;
            public int part = -1;
            public float br2 = 1e18f;
        }

        internal sealed class Map
        {
            public int pelvis, chest, head, neckRoot;
            public int noSkin;
            public bool hackles, whiskers, upright, lips, sheathed, reptile;
            public int jaw = -1;
            public int neckMid = -1;
            public int spineMid = -1;
            public int hipRef = -1;
            public int[] spine = new int[0];
            public int[] neck = new int[0];
            public int[] tail = new int[0];
            public int[] trunk = new int[0];
            public readonly int[][] limb = new int[4][];
            public int eyeL = -1;
            public int eyeR = -1;
            public int partEye = -1;
            public int partWhisker = -1;
            public int partTail = -1;
            public int partClaw = -1;
            public float coat = 1f;
            public bool face = true;
            public bool fur = true;
            public int partDewlap = -1;
        }

        internal struct Joint
        {
            /// <summary>
            /// Bone indices for the three points, and the bone whose frame carries ax for a signed
            /// joint.
            /// </summary>
            public int ba, bb, bc, bx;
            /// <summary>
            /// The points and axis in mesh bind space; Tick moves them by each bone's skinning
            /// matrix.
            /// </summary>
            public Vector3 pa, pb, pc, ax;
            public float bind;
            public bool signed;
        }

        // ------------------------------------------------------------ one animal

        public sealed class Body
        {
            internal readonly Rig rig;
            private readonly Transform[] _bones;
            private float _stillT;
            private bool _cal;
            private bool _sizeSet;
            private bool _ready;
            private Vector3 _rootPrev;
            private float _vyPrev;
            private float _impact;
            private float _exert;
            private float _breathPh;
            private float _speed;
            /// <summary>
            /// Seeded from the renderer's instance ID, so each animal's glances differ but repeat
            /// for the same renderer.
            /// </summary>
            private readonly System.Random _rng;
            private float _glanceAt;
            private float _gyaw, _gpitch;
            private float _eyeYaw, _eyePitch;
            private Vector3 _eyeScaleBase0, _eyeScaleBase1, _eyeScaleWrote0, _eyeScaleWrote1;
            private float _aggrS, _painS, _fearS, _huntS, _exertFloor, _impactKick;
            private float _aggrX, _painX, _fearX, _moodUntil;
            private float _hurt;
            private bool _dead;
            private bool _haveLook;
            private bool _attend;
            private bool _sensed;
            private Vector3 _look;
            private Vector3 _attendAt;
            private float _attendUntil;
            private float _lyaw, _lpitch;

            public SkinnedMeshRenderer Renderer { get; private set; }
            public Rig Rig => rig;
            public float Aggression { get; private set; }
            public float Pain { get; private set; }
            public float Fear { get; private set; }
            public float Exertion => _exert;
            public float Breath { get; private set; }
            public float LastMs { get; private set; }
            public bool Live { get; private set; }
            public float Pixels { get; private set; }
            public float Size { get; private set; } = 1f;

            /// <summary>
            /// Per-def arrays stay empty until Ready sizes them to the rig's defs.
            /// </summary>
            private float[] _w = new float[0];
            private float[] _shown = new float[0];
            private float[] _hold = new float[0];
            private float[] _holdMix = new float[0];
            private float[] _holdTo = new float[0];
            private float[] _holdRate = new float[0];
            private float[] _ang = new float[0];
            private float[] _om = new float[0];
            private float[] _stand = new float[0];
            private bool[] _jOk = new bool[0];
            private Matrix4x4[] _M = new Matrix4x4[0];
            private int[] _mFrame = new int[0];
            private bool _on = true;
            private bool _zeroed = true;
            private bool _first = true;
            private readonly float[] _eff = new float[Chans];
            private readonly float[] _grip = new float[Chans];
            private readonly float[] _ext = new float[Chans];
            private readonly float[] _extUntil = new float[Chans];
            private readonly float[] _load = new float[Chans];
            private readonly int[] _loadFrame = new int[Chans];
            private int _senseFrame = -1;
            private int _lookFrame = -1;

            internal Body(SkinnedMeshRenderer r, Transform[] bones, Rig rig)
            {
                Renderer = r;
                _bones = bones;
                this.rig = rig;
                // The rng is created before Ready so gaze works from the first live tick.
                _rng = new System.Random(r.GetInstanceID());
                if (rig.done) Ready();
            }

            /// <summary>
            /// True once the renderer is destroyed; Frame then drops the body.
            /// </summary>
            internal bool Gone => Renderer == null;

            internal void Ready()
            {
                int nd = rig.defs.Length;
                _w = new float[nd];
                _shown = new float[nd];
                _hold = new float[nd];
                _holdMix = new float[nd];
                _holdTo = new float[nd];
                _holdRate = new float[nd];
                int nj = rig.joints.Count;
                _ang = new float[nj];
                _om = new float[nj];
                _jOk = new bool[nj];
                _stand = new float[nj];
                // The shared standing angles start from the bind angles the first time any body
                // readies this rig.
                if (rig.stand == null || rig.stand.Length != nj)
                {
                    rig.stand = new float[nj];
                    for (int i = 0; i < nj; i++) rig.stand[i] = rig.joints[i].bind;
                    rig.standKnown = false;
                }
                for (int i = 0; i < nj; i++) _stand[i] = rig.stand[i];
                // A body readied after calibration starts from the shared standing angles instead
                // of learning them again.
                _cal = rig.standKnown;
                int nbind = rig.bind.Length;
                _M = new Matrix4x4[nbind];
                _mFrame = new int[nbind];
                // -1 forces every bone's matrix to be computed on its first use.
                for (int i = 0; i < nbind; i++) _mFrame[i] = -1;
                _ready = true;
                _first = true;
                if (Renderer != null)
                {
                    // assigning the mesh again makes the renderer take up the shapes just added; its bounds are kept
                    Bounds bounds = Renderer.localBounds;
                    Mesh mesh = Renderer.sharedMesh;
                    Renderer.sharedMesh = mesh;
                    Renderer.localBounds = bounds;
                }
            }

            public int Count => rig.defs.Length;
            public string NameOf(int i) => rig.defs[i].name;
            public Kind KindOf(int i) => rig.defs[i].kind;
            /// <summary>
            /// The eased weight before the 100 scale, gain, strength and fade.
            /// </summary>
            public float WeightOf(int i) => i < 0 || i >= _w.Length ? 0f : _w[i];

            public int IndexOf(string name)
            {
                for (int i = 0; i < rig.defs.Length; i++) if (rig.defs[i].name == name) return i;
                return -1;
            }

            /// <summary>
            /// Blends the shape toward a fixed weight over blend seconds, overriding its drivers:
            /// blend 0.25 reaches the held weight in 0.25 s.
            /// </summary>
            public void Hold(int i, float weight, float blend = 0.25f)
            {
                if (i < 0 || i >= _hold.Length) return;
                _hold[i] = weight;
                _holdTo[i] = 1f;
                _holdRate[i] = blend > 0.001f ? 1f / blend : 10000f;
            }

            public void Hold(string prefix, float weight, float blend = 0.25f)
            {
                // Holds every shape whose name starts with prefix: "fore L" takes in all of that
                // limb's shapes.
                for (int i = 0; i < rig.defs.Length; i++) if (rig.defs[i].name.StartsWith(prefix)) Hold(i, weight, blend);
            }

            public void Release(int i, float blend = 0.4f)
            {
                if (i < 0 || i >= _hold.Length) return;
                // The override fades out over blend seconds; once its mix reaches 0, Tick stops
                // blending.
                _holdTo[i] = 0f;
                _holdRate[i] = blend > 0.001f ? 1f / blend : 10000f;
            }

            public void ReleaseAll(float blend = 0.4f)
            {
                for (int i = 0; i < _hold.Length; i++) Release(i, blend);
            }

            public void Mood(float aggression, float pain, float fear, float secs)
            {
                // A timed mood; Tick takes the larger of it and the sensed mood until the time
                // runs out.
                _aggrX = Mathf.Clamp01(aggression);
                _painX = Mathf.Clamp01(pain);
                _fearX = Mathf.Clamp01(fear);
                _moodUntil = Time.time + Mathf.Max(0f, secs);
            }

            public void Attend(Vector3 world, float secs = 0f)
            {
                _attend = true;
                _attendAt = world;
                // With secs 0 the target holds until AttendOff.
                _attendUntil = secs > 0f ? Time.time + secs : float.MaxValue;
            }

            public void AttendOff() { _attend = false; }

            public void Push(int chan, float amount, float secs)
            {
                if (chan < 0 || chan >= Chans) return;
                _ext[chan] = Mathf.Clamp01(amount);
                // Extra effort on one channel until the time passes, at least 0.02 s; EffOf takes
                // the larger of it and the sensed effort.
                _extUntil[chan] = Time.time + Mathf.Max(0.02f, secs);
            }

            public void Load(int chan, float amount)
            {
                if (chan < 0 || chan >= Chans) return;
                _load[chan] = Mathf.Clamp01(amount);
                // A load counts only for two frames after the call, so it must be set every frame
                // to last.
                _loadFrame[chan] = Time.frameCount;
            }

            public void Torque(int chan, Vector3 torque, float massKg, float heightM)
            {
                // Torque normalised by a sixth of weight times height: 60 kg, 1 m and a torque of
                // 98.1 N·m give 98.1 / 98.1 = load 1.
                Load(chan, torque.magnitude / Mathf.Max(0.001f, massKg * 9.81f * heightM / 6f));
            }

            /// <summary>
            /// Pain from a hit; Tick decays it by 0.7 per second.
            /// </summary>
            public void Hurt(float amount) { _hurt = Mathf.Max(_hurt, Mathf.Clamp01(amount)); }

            internal void Show(bool on)
            {
                _on = on;
                if (Renderer == null || !_ready) return;
                // Writes the last shown weights, or zero, without waiting for a tick.
                for (int i = 0; i < _shown.Length; i++) Renderer.SetBlendShapeWeight(rig.first + i, on ? _shown[i] : 0f);
            }

            internal void Cat(SwingBigCatRig r, Transform frame)
            {
                if (r == null) return;
                // Each sense call starts from zeroed channels and sensed moods, then every active
                // action raises them by taking maxima.
                Clear();
                _dead = r.dead;
                // Action timings are scaled by SwingHeave.MoveTime for this body's size.
                float pace = SwingHeave.MoveTime(Size);
                _aggrS = Mathf.Max(r.snarl, Mathf.Max(r.roarWind * 0.7f, r.open * 0.3f));
                if (r.coilT >= 0f)
                {
                    // Coil effort eases in as coilT advances through coilFor, scaled by its depth;
                    // the hind legs take it fully, the front half.
                    float coil = Mathf.Clamp01(r.coilDeep) * Ease(r.coilT / Mathf.Max(0.05f, r.coilFor));
                    Eff(HindL, coil); Eff(HindR, coil);
                    Eff(ForeL, 0.5f * coil); Eff(ForeR, 0.5f * coil);
                    Eff(BackCh, 0.7f * coil);
                    _huntS = Mathf.Max(_huntS, coil);
                }
                if (r.gather > 0f)
                {
                    Eff(HindL, r.gather); Eff(HindR, r.gather);
                    Eff(BackCh, 0.5f * r.gather);
                }
                if (r.pounceAir > 0f)
                {
                    Eff(ForeL, r.pounceAir); Eff(ForeR, r.pounceAir);
                    Grip(ForeL, r.pounceAir); Grip(ForeR, r.pounceAir);
                    Eff(BackCh, 0.5f * r.pounceAir);
                    _huntS = Mathf.Max(_huntS, r.pounceAir);
                    _aggrS = Mathf.Max(_aggrS, 0.5f * r.pounceAir);
                }
                if (r.cling > 0f)
                {
                    float clingK = r.cling * (0.6f + 0.4f * r.clingGo);
                    for (int leg = 0; leg < 4; leg++) { Eff(leg, clingK); Grip(leg, r.cling); }
                    Eff(BackCh, 0.5f * clingK);
                }
                for (int paw = 0; paw < 2; paw++)
                {
                    if (r.swipeT[paw] < 0f) continue;
                    SwingHeave.Beats(r.swipeT[paw], SwingBigCatRig.SwipeWind * pace, SwingBigCatRig.SwipeHit * pace, SwingBigCatRig.SwipeHold * pace, SwingBigCatRig.SwipeFor * pace,
                        out float wind, out float hit, out float hold, out float env);
                    // The swipe's four Beats outputs set that paw's effort: half the wind-up plus
                    // most of the hit, the hit reduced while holding.
                    Eff(paw, env * (0.5f * wind + 0.9f * hit * (1f - 0.5f * hold)));
                    Grip(paw, env);
                    _aggrS = Mathf.Max(_aggrS, 0.6f * env);
                    _huntS = Mathf.Max(_huntS, env);
                    Eff(BackCh, 0.4f * env * hit);
                }
                if (r.pinT >= 0f)
                {
                    SwingHeave.Beats(r.pinT, SwingBigCatRig.PinWind * pace, SwingBigCatRig.PinHit * pace, SwingBigCatRig.PinHold * pace, SwingBigCatRig.PinFor * pace,
                        out float pinWind, out float pinHit, out float pinHold, out float pinEnv);
                    float press = pinEnv * Mathf.Max(0.6f * pinWind, pinHit);
                    Eff(ForeL, press); Eff(ForeR, press);
                    Grip(ForeL, pinEnv); Grip(ForeR, pinEnv);
                    Eff(HindL, 0.6f * pinEnv * pinWind); Eff(HindR, 0.6f * pinEnv * pinWind);
                    Eff(BackCh, 0.6f * press);
                    _aggrS = Mathf.Max(_aggrS, 0.7f * pinEnv);
                    _huntS = Mathf.Max(_huntS, pinEnv);
                }
                if (r.biteT >= 0f)
                {
                    SwingHeave.Beats(r.biteT, SwingBigCatRig.BiteWind * pace, SwingBigCatRig.BiteHit * pace, SwingBigCatRig.BiteShake * pace, SwingBigCatRig.BiteFor * pace,
                        out float biteWind, out float biteHit, out float biteShake, out float biteEnv);
                    Eff(JawCh, biteEnv * biteHit);
                    Eff(NeckCh, biteEnv * (0.5f + 0.5f * biteHit));
                    _aggrS = Mathf.Max(_aggrS, biteEnv);
                    _huntS = Mathf.Max(_huntS, biteEnv);
                }
                if (r.bound == 1)
                {
                    for (int leg = 0; leg < 4; leg++) Eff(leg, 0.9f);
                    Eff(NeckCh, 0.8f);
                    Eff(BackCh, 0.8f);
                    _aggrS = Mathf.Max(_aggrS, 0.7f);
                    _painS = Mathf.Max(_painS, 0.3f);
                }
                if (r.roarWind > 0f)
                {
                    Eff(NeckCh, r.roarWind);
                    Eff(BackCh, 0.5f * r.roarWind);
                }
                if (r.stalk) _huntS = Mathf.Max(_huntS, 0.7f);
                _exertFloor = Mathf.Max(_exertFloor, r.pant);
                // A flinch's pain falls linearly over 0.55 s: at 0.275 s it is 0.5.
                if (r.flinchT >= 0f && r.flinchT < 0.55f) _painS = Mathf.Max(_painS, 1f - r.flinchT / 0.55f);
                float worst = 0f;
                for (int leg = 0; leg < 4; leg++) worst = Mathf.Max(worst, r.hurt[leg]);
                // The worst hurt leg adds pain at 45% of its value.
                _painS = Mathf.Max(_painS, 0.45f * worst);
                _haveLook = r.lookOn;
                // The look point is converted from frame's local space to world when a frame is
                // given.
                if (r.lookOn) _look = frame != null ? frame.TransformPoint(r.lookAt) : r.lookAt;
            }

            public void Beast(SwingBeastRig r)
            {
                if (r == null) return;
                Clear();
                // Only negative mood becomes fear: mood -0.4 gives fear 0.4.
                _fearS = Mathf.Max(0f, -r.mood);
                if (r.gather > 0f)
                {
                    Eff(HindL, r.gather); Eff(HindR, r.gather);
                    Eff(BackCh, 0.5f * r.gather);
                    _huntS = Mathf.Max(_huntS, r.gather);
                }
                if (r.face)
                {
                    float pull = 0.5f + 0.5f * r.faceGo;
                    for (int leg = 0; leg < 4; leg++) { Eff(leg, pull); Grip(leg, 1f); }
                    Eff(ForeL, r.faceHaul); Eff(ForeR, r.faceHaul);
                    Eff(HindL, r.faceGather); Eff(HindR, r.faceGather);
                    Eff(BackCh, 0.6f * pull);
                }
                if (r.shake > 0f)
                {
                    Eff(BackCh, r.shake);
                    Eff(NeckCh, r.shake);
                }
                _exertFloor = Mathf.Max(_exertFloor, r.pant);
                _haveLook = r.look.HasValue;
                if (_haveLook) _look = r.look.Value;
            }

            public void Elephant(SwingElephantRig r)
            {
                if (r == null) return;
                Clear();
                _aggrS = Mathf.Max(r.charge, 0.3f * r.alarm);
                _fearS = 0.5f * r.alarm;
                _exertFloor = Mathf.Max(_exertFloor, 0.5f * r.heat);
                if (r.charge > 0f)
                {
                    for (int leg = 0; leg < 4; leg++) Eff(leg, 0.6f * r.charge);
                    Eff(NeckCh, r.charge);
                }
                // A hard landing is queued as an impact kick, which the next Tick consumes.
                if (r.landedHard > 0f) _impactKick = Mathf.Max(_impactKick, r.landedHard);
                if (r.rub > 0f) Eff(BackCh, 0.5f * r.rub);
                _haveLook = r.look.HasValue;
                if (_haveLook) _look = r.look.Value;
            }

            private void Clear()
            {
                // Marks the frame of sensing; Tick treats the body as slack when no sense call has
                // come for more than three frames.
                _senseFrame = Time.frameCount;
                _sensed = true;
                for (int ch = 0; ch < Chans; ch++) { _eff[ch] = 0f; _grip[ch] = 0f; }
                _aggrS = _painS = _fearS = _huntS = _exertFloor = 0f;
                _dead = false;
            }

            /// <summary>
            /// Keeps the larger value, clamped to 0..1, so several actions on one channel do not
            /// add up.
            /// </summary>
            private void Eff(int ch, float k) { if (k > _eff[ch]) _eff[ch] = Mathf.Clamp01(k); }
            private void Grip(int ch, float k) { if (k > _grip[ch]) _grip[ch] = Mathf.Clamp01(k); }

            private static float Ease(float x)
            {
                x = Mathf.Clamp01(x);
                // Smoothstep on 0..1.
                return x * x * (3f - 2f * x);
            }

            /// <summary>The body's height on screen in pixels (0 when not drawn); also updates its size against the bind pose.</summary>
            internal float Px(Camera cam)
            {
                Pixels = 0f;
                if (!_ready || Renderer == null || cam == null || !Renderer.enabled || !Renderer.gameObject.activeInHierarchy) return 0f;
                // A body not drawn reports 0 and keeps its size unchanged.
                if (RequireVisible && !Renderer.isVisible) return 0f;
                int pelvis = rig.map.pelvis, chest = rig.map.chest;
                if (_bones[pelvis] == null || _bones[chest] == null) return 0f;
                Vector3 p = _bones[pelvis].position;
                Vector3 ch = _bones[chest].position;
                // Size is the live pelvis-to-chest distance over the bind one, smoothed 3% per
                // call after the first, so a scaled animal's sizes follow its scale.
                float size = Mathf.Max(0.05f, (ch - p).magnitude / rig.bindTrunk);
                Size = _sizeSet ? Size + (size - Size) * 0.03f : size;
                _sizeSet = true;
                Vector3 mid = 0.5f * (p + ch);
                float dist = Vector3.Distance(cam.transform.position, mid);
                float extent = rig.bodyLen * Size * 0.6f;
                // Perspective focal length in pixels: a 60-degree field and 1080 px height give
                // 540 / tan 30° ≈ 935, so a 1-unit extent 10.5 units away covers 1 / (10.5 - 0.5)
                // × 935 ≈ 94 px.
                float focal = cam.orthographic ? 1f : 0.5f * cam.pixelHeight / Mathf.Tan(0.5f * cam.fieldOfView * Mathf.Deg2Rad);
                Pixels = cam.orthographic
                    ? extent / Mathf.Max(0.001f, cam.orthographicSize) * 0.5f * cam.pixelHeight
                    : extent / Mathf.Max(0.05f, dist - extent * 0.5f) * focal;
                return Pixels;
            }

            internal void Tick(float dt, float px)
            {
                long t0 = Stopwatch.GetTimestamp();
                if (!_ready || Renderer == null) { Live = false; return; }
                if (_suppress || !_on) { Live = false; return; }
                // Fade across the FarPx–NearPx window; at 0 the body is not live.
                float fade = Mathf.Clamp01((px - FarPx) / Mathf.Max(1f, NearPx - FarPx));
                bool live = On && fade > 0f;
                Live = live;
                if (!live)
                {
                    // Writes zero only once on going dark, then sets _first so the next live tick
                    // snaps straight to its wanted weights.
                    if (!_zeroed)
                    {
                        for (int i = 0; i < _shown.Length; i++)
                        {
                            if (_shown[i] != 0f) Renderer.SetBlendShapeWeight(rig.first + i, 0f);
                            _shown[i] = 0f;
                            _w[i] = 0f;
                        }
                        _zeroed = true;
                        _first = true;
                    }
                    return;
                }
                _zeroed = false;
                int frame = Time.frameCount;
                // Joint angular speeds are divided by this reference, which SwingHeave.MoveTime
                // sets from the body's size.
                float omRef = 300f / SwingHeave.MoveTime(Size);
                for (int i = 0; i < rig.joints.Count; i++)
                {
                    Joint j = rig.joints[i];
                    // A joint whose bones are missing or scaled to zero is marked unusable and
                    // ignored by every def this tick.
                    if (!Bone(j.ba, frame) || !Bone(j.bb, frame) || !Bone(j.bc, frame) || (j.signed && !Bone(j.bx, frame)))
                    {
                        _jOk[i] = false;
                        continue;
                    }
                    Vector3 pa = _M[j.ba].MultiplyPoint3x4(j.pa);
                    Vector3 pb = _M[j.bb].MultiplyPoint3x4(j.pb);
                    Vector3 pc = _M[j.bc].MultiplyPoint3x4(j.pc);
                    // The same angle as AddJoint's bind angle, measured on the bones' live
                    // skinning matrices, with a signed joint's axis carried by bone bx.
                    float ang = j.signed ? Vector3.SignedAngle(pb - pa, pc - pb, _M[j.bx].MultiplyVector(j.ax)) : Vector3.Angle(pa - pb, pc - pb);
                    if (_first || !_jOk[i] || dt <= 1e-6f) _om[i] = 0f;
                    else
                    {
                        // DeltaAngle handles wrap-around: from 179 to -179 the change is 2
                        // degrees, not 358; the rate is smoothed at 18 per second.
                        float angRate = Mathf.DeltaAngle(_ang[i], ang) / dt;
                        _om[i] += (angRate - _om[i]) * (1f - Mathf.Exp(-dt * 18f));
                    }
                    _ang[i] = ang;
                    _jOk[i] = true;
                }
                Vector3 root = _bones[rig.map.pelvis].position;
                if (dt > 1e-6f)
                {
                    if (_first) { _rootPrev = root; _vyPrev = 0f; }
                    Vector3 vel = (root - _rootPrev) / dt;
                    _rootPrev = root;
                    float accel = (vel.y - _vyPrev) / dt;
                    _vyPrev = vel.y;
                    // Vertical acceleration in g: 1.85 g gives a kick of (1.85 - 0.6) / 2.5 = 0.5;
                    // impact rises at 30 per second and falls at 5.
                    float kick = Mathf.Clamp01((accel / 9.81f - 0.6f) / 2.5f);
                    _impactKick = Mathf.Max(_impactKick, kick);
                    _impact += (_impactKick - _impact) * (1f - Mathf.Exp(-dt * (_impactKick > _impact ? 30f : 5f)));
                    _impactKick = 0f;
                    // Horizontal speed per unit of size, at least 0.3, smoothed at 4 per second.
                    float speed = new Vector2(vel.x, vel.z).magnitude / Mathf.Max(0.3f, Size);
                    _speed += (speed - _speed) * (1f - Mathf.Exp(-dt * 4f));
                }
                // A body that has never been sensed is not slack; one that stopped being sensed
                // goes slack after three frames.
                bool slack = _dead || (_sensed && frame - _senseFrame > 3);
                Stand(dt, slack);
                if (slack && !_dead)
                {
                    // Going slack while alive drops sensed efforts, grips and the sensed look
                    // target.
                    for (int ch = 0; ch < Chans; ch++) { _eff[ch] = 0f; _grip[ch] = 0f; }
                    _haveLook = false;
                }
                bool moodOn = Time.time < _moodUntil;
                float aggr = Mathf.Max(_aggrS, moodOn ? _aggrX : 0f);
                float pain = Mathf.Max(Mathf.Max(_painS, _hurt), moodOn ? _painX : 0f);
                float fear = Mathf.Max(_fearS, moodOn ? _fearX : 0f);
                if (_dead) aggr = pain = fear = 0f;
                // Moods rise at 6 per second and fall at 1.5.
                float up = 1f - Mathf.Exp(-dt * 6f);
                float down = 1f - Mathf.Exp(-dt * 1.5f);
                Aggression += (aggr - Aggression) * (aggr > Aggression ? up : down);
                Pain += (pain - Pain) * (pain > Pain ? up : down);
                Fear += (fear - Fear) * (fear > Fear ? up : down);
                _hurt = Mathf.Max(0f, _hurt - dt * 0.7f);
                float swing = 0f, effort = 0f;
                for (int i = 0; i < _om.Length; i++) swing = Mathf.Max(swing, Mathf.Abs(_om[i]) / omRef);
                for (int ch = 0; ch < Chans; ch++) effort = Mathf.Max(effort, EffOf(ch));
                // Work is the largest of speed over 6, 0.6 of the fastest joint swing, and the
                // strongest channel effort: a speed of 3 gives 0.5.
                float work = Mathf.Clamp01(Mathf.Max(_speed / 6f, Mathf.Max(0.6f * Mathf.Clamp01(swing), effort)));
                float exertTo = Mathf.Max(_exertFloor, work);
                // Exertion builds slowly (0.35 per second) and recovers more slowly still (0.06
                // per second), never below the sensed floor.
                _exert += (exertTo - _exert) * (1f - Mathf.Exp(-dt * (exertTo > _exert ? 0.35f : 0.06f)));
                if (_dead) _exert = 0f;
                // Breaths per second run from 0.28 at rest to 1.7 at full exertion, divided by the
                // fourth root of sizes above 1: size 16 halves it.
                float breathRate = Mathf.Lerp(0.28f, 1.7f, _exert * _exert) / Mathf.Pow(Mathf.Max(1f, Size), 0.25f);
                if (rig.plan == Plan.Elephant) breathRate *= 0.45f;
                if (!_dead) _breathPh += dt * breathRate;
                float breath = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * _breathPh);
                // The cosine gives 0..1 per breath; the power of 1.3 lengthens the low part.
                breath = Mathf.Pow(breath, 1.3f);
                Breath = _dead ? 0f : breath;
                float depth = Mathf.Lerp(0.45f, 1.1f, _exert);
                // Hard breathing shifts the breath from the belly to the chest.
                float chestShare = Mathf.Lerp(0.35f, 1f, _exert);
                float bellyShare = Mathf.Lerp(1f, 0.55f, _exert);
                float open = 0f;
                if (rig.openJoint >= 0 && _jOk[rig.openJoint])
                    open = Mathf.Clamp01((_ang[rig.openJoint] - rig.joints[rig.openJoint].bind) / 30f);
                Def[] defs = rig.defs;
                for (int i = 0; i < defs.Length; i++)
                {
                    Def d = defs[i];
                    float want = 0f;
                    if (d.joint >= 0 && d.joint < _jOk.Length && _jOk[d.joint])
                    {
                        Joint j = rig.joints[d.joint];
                        // Bend is measured from the learned standing angle, except for special 1,
                        // which uses the bind angle.
                        float rest = d.special == 1 ? j.bind : _stand[d.joint];
                        // For an unsigned joint a closing angle is positive bend: span 45,
                        // standing 160 and now 115 give folded 1. A signed joint's folded and
                        // opened are swapped below.
                        float bend = j.signed ? Mathf.DeltaAngle(rest, _ang[d.joint]) : rest - _ang[d.joint];
                        float folded = Mathf.Max(0f, bend / d.span);
                        float opened = Mathf.Max(0f, -bend / d.span);
                        // A shrinking angle (negative speed) counts as folding, a growing one as
                        // opening, both relative to omRef and capped at 1.
                        float om = _om[d.joint] / omRef;
                        float folding = Mathf.Clamp01(Mathf.Max(0f, -om));
                        float opening = Mathf.Clamp01(Mathf.Max(0f, om));
                        if (j.signed) { float sw = folded; folded = opened; opened = sw; }
                        // Bend past span counts up to 1.5 times; the extensor's fold of -0.3 at
                        // folded 1 adds -0.3.
                        want += d.fold * Mathf.Min(folded, 1.5f) + d.ext * Mathf.Min(opened, 1.5f) + d.wFold * folding + d.wExt * opening;
                        if (d.special == 2) want = Mathf.Clamp01(bend / d.span);
                        else if (d.special == 3) want = Mathf.Clamp01(-bend / d.span);
                        else if (d.special == 1) want = Mathf.Clamp01(-bend / d.span);
                        else if (d.special == 6) want = Mathf.Clamp(-bend / d.span, -0.4f, 1f) + 0.4f * opening;
                        else if (d.special == 7) want = Mathf.Clamp(bend / d.span, -0.4f, 1f) + 0.4f * folding;
                    }
                    // Shapes without a channel share half of the body's strongest effort.
                    if (d.chan >= 0) want += d.effort * EffOf(d.chan) + d.grip * _grip[d.chan] + d.load * LoadOf(d.chan);
                    else want += d.effort * effort * 0.5f;
                    want += d.impact * _impact + d.aggr * Aggression + d.pain * Pain + d.fear * Fear + d.exert * _exert + d.hunt * _huntS + d.open * open;
                    // Breath shapes take their weight from breathing alone, and look shapes from
                    // the gaze alone.
                    if (d.special == 5) want = breath * depth * chestShare;
                    else if (d.special == 4) want = breath * depth * bellyShare;
                    if (d.look > 0) want = LookWeight(d.look, dt);
                    // Slack bodies relax most shapes: a positive want goes to 0 and a negative one
                    // keeps 30%.
                    if (slack && d.kind != Kind.Bunch && d.kind != Kind.Trunk && d.special != 1 && d.kind != Kind.Breath)
                        want = Mathf.Min(want, 0f) * 0.3f;
                    want = Mathf.Clamp(want, d.lo, d.hi);
                    if (_holdMix[i] > 0f || _holdTo[i] > 0f)
                    {
                        // The hold mix moves toward 1 or 0 at the hold rate and blends the wanted
                        // weight toward the held one.
                        _holdMix[i] = Mathf.MoveTowards(_holdMix[i], _holdTo[i], dt * _holdRate[i]);
                        want = Mathf.Lerp(want, _hold[i], _holdMix[i]);
                    }
                    float speedK = want > _w[i] ? d.rise : d.fall;
                    // Eases toward the wanted weight with the def's rise or fall rate; the first
                    // live tick snaps straight to it.
                    _w[i] = _first ? want : _w[i] + (want - _w[i]) * (1f - Mathf.Exp(-dt * speedK));
                    float shown = _w[i] * 100f * d.gain * (d.face ? FaceStrength : Strength) * fade;
                    // Writes only changes over 0.05, or the step back to exactly zero.
                    if (Mathf.Abs(shown - _shown[i]) > 0.05f || (shown == 0f && _shown[i] != 0f))
                    {
                        Renderer.SetBlendShapeWeight(rig.first + i, shown);
                        _shown[i] = shown;
                    }
                }
                _first = false;
                // Eye bones are turned only when the map has them and the body is not slack.
                if (Gaze && !slack && rig.map.eyeL >= 0) Eyes(dt);
                LastMs = Ms(t0);
            }

            /// <summary>Learns the joints' standing angles while the animal stands still on its feet.</summary>
            private void Stand(float dt, bool slack)
            {
                // Takes the shared standing angles once another body has calibrated them.
                if (!_cal && rig.standKnown)
                {
                    for (int i = 0; i < _stand.Length && i < rig.stand.Length; i++) _stand[i] = rig.stand[i];
                    _cal = true;
                }
                if (dt <= 0f || slack) { _stillT = 0f; return; }
                float om = 0f;
                for (int i = 0; i < _om.Length; i++) om = Mathf.Max(om, Mathf.Abs(_om[i]));
                float effort = 0f;
                for (int ch = 0; ch < Chans; ch++) effort = Mathf.Max(effort, EffOf(ch));
                // Still means nearly motionless, no effort or impact, and standing high enough on
                // its legs.
                bool still = _speed < 0.08f && om < 14f && effort < 0.05f && _impact < 0.05f && OnItsFeet();
                _stillT = still ? _stillT + dt : 0f;
                if (_stillT < 0.4f) return;
                // After 0.4 s still, standing angles blend toward the current ones with a time
                // constant of 0.4 s, or 2.5 s once calibrated; the shared angles follow the body's
                // own.
                float k = 1f - Mathf.Exp(-dt / (_cal ? 2.5f : 0.4f));
                for (int i = 0; i < _stand.Length; i++)
                {
                    if (!_jOk[i]) continue;
                    Joint j = rig.joints[i];
                    _stand[i] = j.signed ? _stand[i] + Mathf.DeltaAngle(_stand[i], _ang[i]) * k : Mathf.Lerp(_stand[i], _ang[i], k);
                    rig.stand[i] = j.signed ? rig.stand[i] + Mathf.DeltaAngle(rig.stand[i], _stand[i]) * k : Mathf.Lerp(rig.stand[i], _stand[i], k);
                }
                // Holding still past 1.2 s marks the body and its rig calibrated.
                if (_stillT > 1.2f) { _cal = true; rig.standKnown = true; }
            }

            private bool OnItsFeet()
            {
                Map m = rig.map;
                // Checks limb indices 1 and 3, one front and one hind leg on the same side: hip to
                // foot must drop at least 72% of its bind drop, scaled by size.
                for (int li = 1; li < 4; li += 2)
                {
                    int[] limb = m.limb[li];
                    if (limb == null) continue;
                    Transform hip = _bones[limb[1]];
                    Transform foot = _bones[limb[4]];
                    if (hip == null || foot == null) return false;
                    float bindDrop = rig.bp[limb[1]].y - rig.bp[limb[4]].y;
                    if (bindDrop > 0.0001f && (hip.position.y - foot.position.y) / Size < 0.72f * bindDrop) return false;
                }
                return true;
            }

            private float EffOf(int ch) => Mathf.Max(_eff[ch], Time.time < _extUntil[ch] ? _ext[ch] : 0f);

            /// <summary>
            /// A load older than two frames reads as 0.
            /// </summary>
            private float LoadOf(int ch) => Time.frameCount - _loadFrame[ch] > 2 ? 0f : _load[ch];

            /// <summary>
            /// Caches each bone's skinning matrix, its world matrix times its bind pose, once per
            /// frame; a missing or zero-scaled bone fails.
            /// </summary>
            private bool Bone(int b, int frame)
            {
                if (b < 0 || b >= _bones.Length) return false;
                if (_mFrame[b] == frame) return true;
                Transform t = _bones[b];
                if (t == null) return false;
                if (t.lossyScale.x < 0.0001f) return false;
                _M[b] = t.localToWorldMatrix * rig.bind[b];
                _mFrame[b] = frame;
                return true;
            }

            private bool Target(out Vector3 at)
            {
                // A timed attend target expires here; attend wins over the sensed look.
                if (_attend && Time.time >= _attendUntil) _attend = false;
                if (_attend) { at = _attendAt; return true; }
                if (_haveLook) { at = _look; return true; }
                at = Vector3.zero;
                return false;
            }

            private void Aim(float dt, out float yaw, out float pitch)
            {
                Transform head = _bones[rig.map.head];
                float yawTo = 0f, pitchTo = 0f;
                if (head != null && Target(out Vector3 at))
                {
                    // The target is taken into head-local space and split along the head's
                    // forward, up and right axes.
                    Vector3 local = Quaternion.Inverse(head.rotation) * (at - head.position);
                    Vector3 fwd = rig.headFwd;
                    Vector3 up = rig.headUp;
                    Vector3 right = Vector3.Cross(up, fwd);
                    float x = Vector3.Dot(local, right);
                    float y = Vector3.Dot(local, up);
                    float z = Vector3.Dot(local, fwd);
                    yawTo = Mathf.Atan2(x, Mathf.Max(0.0001f, z)) * Mathf.Rad2Deg;
                    pitchTo = Mathf.Atan2(y, Mathf.Sqrt(x * x + z * z)) * Mathf.Rad2Deg;
                    // A target behind the head turns the eyes fully to its side; the clamp below
                    // limits that to 22 degrees.
                    if (z < 0f) yawTo = Mathf.Sign(x) * 90f;
                }
                // Random glances are added on top: up to ±9 degrees idle or ±2 when watching
                // something, pitch at 45% of that, renewed every 1.2–3.5 s idle or 0.5–1.4 s busy.
                if (Time.time >= _glanceAt)
                {
                    bool busy = _attend || _haveLook;
                    float range = busy ? 2f : 9f;
                    _gyaw = ((float)_rng.NextDouble() * 2f - 1f) * range;
                    _gpitch = ((float)_rng.NextDouble() * 2f - 1f) * range * 0.45f;
                    _glanceAt = Time.time + Mathf.Lerp(busy ? 0.5f : 1.2f, busy ? 1.4f : 3.5f, (float)_rng.NextDouble());
                }
                yawTo = Mathf.Clamp(yawTo + _gyaw, -22f, 22f);
                pitchTo = Mathf.Clamp(pitchTo + _gpitch, -14f, 14f);
                float jump = Mathf.Abs(yawTo - _eyeYaw) + Mathf.Abs(pitchTo - _eyePitch);
                // Jumps over 5 degrees ease at 38 per second, like a quick eye flick, smaller
                // moves at 9.
                float k = 1f - Mathf.Exp(-dt * (jump > 5f ? 38f : 9f));
                _eyeYaw += (yawTo - _eyeYaw) * k;
                _eyePitch += (pitchTo - _eyePitch) * k;
                yaw = _eyeYaw;
                pitch = _eyePitch;
            }

            private float LookWeight(int which, float dt)
            {
                if (!Gaze) return 0f;
                // Aims once per frame, shared by all four look shapes.
                if (_lookFrame != Time.frameCount)
                {
                    _lookFrame = Time.frameCount;
                    Aim(dt, out _lyaw, out _lpitch);
                }
                switch (which)
                {
                    // yaw -11 gives look left 0.5 and look right 0.
                    case 1: return Mathf.Clamp01(-_lyaw / 22f);
                    case 2: return Mathf.Clamp01(_lyaw / 22f);
                    case 3: return Mathf.Clamp01(_lpitch / 14f);
                    default: return Mathf.Clamp01(-_lpitch / 14f);
                }
            }

            private void Eyes(float dt)
            {
                Map m = rig.map;
                Transform head = _bones[m.head];
                Transform eyeL = _bones[m.eyeL];
                Transform eyeR = _bones[m.eyeR];
                if (head == null || eyeL == null || eyeR == null) return;
                Aim(dt, out float yaw, out float pitch);
                Vector3 fwd = rig.headFwd;
                Vector3 up = rig.headUp;
                Vector3 right = Vector3.Cross(up, fwd);
                // Turns about the head's up for yaw and its right for pitch, applied between the
                // head rotation and each eye's rest rotation.
                Quaternion turn = Quaternion.AngleAxis(yaw, up) * Quaternion.AngleAxis(-pitch, right);
                eyeL.rotation = head.rotation * turn * rig.eyeRest[0];
                eyeR.rotation = head.rotation * turn * rig.eyeRest[1];
                // Aggression and pain narrow the eyes, fear widens them: full aggression alone
                // gives 1 - 0.2 × 0.6 = 0.88.
                float squint = 1f - 0.2f * Mathf.Clamp01(Aggression * 0.6f + Pain * 0.8f + _exert * 0.1f) + 0.08f * Fear;
                Narrow(eyeL, ref _eyeScaleBase0, ref _eyeScaleWrote0, squint);
                Narrow(eyeR, ref _eyeScaleBase1, ref _eyeScaleWrote1, squint);
            }

            private static void Narrow(Transform e, ref Vector3 baseS, ref Vector3 wrote, float k)
            {
                Vector3 now = e.localScale;
                // A scale changed elsewhere since the last write becomes the new base, so the
                // squint scales that value instead of overwriting it.
                if (now != wrote) baseS = now;
                wrote = new Vector3(baseS.x, baseS.y * k, baseS.z);
                e.localScale = wrote;
            }
        }
    }
}
