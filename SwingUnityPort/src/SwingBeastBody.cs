// The zoo beasts' body: a skinned bear or wolf on the 39 joint beast rig. Each kind's skin is
// baked once and shared: trunk, legs with claws, head with eyes, ears, jaw and teeth, and tail.
// It is drawn with the Swing/BeastCoat shader, plus Swing/BeastFur shells where supported.
// One per beast.
using System.Collections.Generic;
using UnityEngine;
using Swing.UnityPort;

namespace Swing.UnityPort
{
    /// <summary>One creature's body: a bone set up on the rig's bind rest, a skinned renderer over
    /// the kind's shared baked skin, tint and variety in a property block, hit capsules for the
    /// hunt.</summary>
    public sealed class SwingBeastBody
    {
        /// <summary>The rig's 39 joint names, in its order.</summary>
        private static readonly string[] BoneNames =
        {
            "root", "pelvis", "loin", "chest", "neck 1", "neck 2", "head", "jaw",
            "ear L", "ear R",
            "blade L", "humerus L", "forearm L", "metacarpus L", "forepaw L",
            "blade R", "humerus R", "forearm R", "metacarpus R", "forepaw R",
            "femur L", "tibia L", "metatarsus L", "hind paw L",
            "femur R", "tibia R", "metatarsus R", "hind paw R",
            "tail 1", "tail 2", "tail 3", "tail 4", "tail 5", "tail 6",
            "spine 1", "spine 2", "spine 4", "spine 5",
            "neck mid"
        };
        /// <summary>
        /// R is the joint count and the length of BoneNames, bones, bindPos and bindRot, and both
        /// pose loops run 0 to R-1. The rig's pos, rot and scl arrays are read at these same
        /// indices, so all of these must hold at least R entries in the same order.
        /// </summary>
        private const int R = 39;

        /// <summary>
        /// The "Body" object carries the skinned renderer. It sits beside the "Bones" group under
        /// the same parent rather than inside it. Dispose destroys both of them.
        /// </summary>
        private readonly Transform _root;
        /// <summary>
        /// The "Bones" group that every bone transform is parented to. Apply reads its lossyScale
        /// each pose to cancel the parent's world scale.
        /// </summary>
        private readonly Transform _rigT;
        /// <summary>
        /// The renderer over the shared mesh. Its bones array is this body's own transforms, so
        /// poses never touch the shared kit.
        /// </summary>
        private readonly SkinnedMeshRenderer _smr;
        /// <summary>
        /// The kind's shared kit. It is never copied or destroyed per body.
        /// </summary>
        private readonly Kit _kit;
        /// <summary>
        /// The size factor. It scales bind positions, every bone's localScale, the hit capsule
        /// radii in Hit, and the _Size value in the property block.
        /// </summary>
        private readonly float _s;
        /// <summary>
        /// One property block kept for the body's lifetime. Tint reads the renderer's current block
        /// into it before writing, so values other code put on the block are kept.
        /// </summary>
        private readonly MaterialPropertyBlock _mpb;
        /// <summary>
        /// The variety vector, pushed as _Var by Tint.
        /// </summary>
        private Vector4 _var;
        /// <summary>
        /// The muscles from SwingMuscles.Attach. Apply checks it for null before driving it.
        /// </summary>
        private SwingMuscles.Body _mus;
        /// <summary>
        /// Show stores the requested state here. Shown also checks the renderer itself.
        /// </summary>
        private bool _shown = true;
        private Color _tint = Color.white;

        /// <summary>
        /// Shader lookups cached for all bodies. Fresh does not reset these four fields.
        /// </summary>
        private static Shader _coatSh;
        private static Shader _furSh;
        private static Shader _std;
        /// <summary>
        /// Makes the missing coat shader warning log once, however many kits fall back.
        /// </summary>
        private static bool _warned;

        /// <summary>The anatomy the skeleton was built from.</summary>
        public SwingBeastRig.Anatomy Anatomy { get { return _kit.a; } }
        /// <summary>The skinned renderer the coat shader is on.</summary>
        public SkinnedMeshRenderer Renderer { get { return _smr; } }

        /// <summary>The skeleton's transforms, in rig order.</summary>
        public readonly Transform[] bones = new Transform[R];

        // The sub mesh parts the baked vertices are tagged with.
        private const int PTrunk = 0, PFore = 1, PHind = 2, PPad = 3, PHead = 4, PJaw = 5;
        /// <summary>
        /// Every vertex the builders emit carries one of these tags in its part field. Leg vertices
        /// switch to PPad when their sole test holds.
        /// </summary>
        private const int PTail = 6, PEar = 7, PEye = 8, PMouth = 10, PTooth = 11, PClaw = 12;

        /// <summary>Set the skeleton up at the kind's bind rest scaled by `size`, put the skinned
        /// renderer over the kind's shared kit, apply tint and variety, and attach the
        /// muscles.</summary>
        public SwingBeastBody(Transform parent, SwingBeastRig.Kind kind, float size,
                              Color tint, Vector4 variety)
        {
            // Stored before anything else, because Tint reads _s to send _Size.
            _s = size;
            // Returns at once when the kit is built. Otherwise it runs the whole remaining build
            // in this frame; Warm can spread that work beforehand.
            _kit = KitOf(kind);
            _root = new GameObject("Body").transform;
            // worldPositionStays false keeps the parent's local frame, so the new object starts at
            // the parent's origin.
            _root.SetParent(parent, false);
            _rigT = new GameObject("Bones").transform;
            _rigT.SetParent(parent, false);
            for (int i = 0; i < R; i++)
            {
                // Each transform takes its name from BoneNames, so bones[i] is rig joint i.
                Transform t = new GameObject(BoneNames[i]).transform;
                t.SetParent(_rigT, false);
                // SetPositionAndRotation works in world space, so the bind rest is laid out in
                // world coordinates scaled by size until Apply overwrites it. For example, a bind
                // position of (0, 0.8, 0.2) at size 1.5 lands at (0, 1.2, 0.3).
                t.SetPositionAndRotation(_kit.bindPos[i] * size, _kit.bindRot[i]);   // bind rest
                // Starts each bone at the size factor. Apply later multiplies in the rig's scale
                // and cancels the parent's scale.
                t.localScale = Vector3.one * size;
                bones[i] = t;
            }
            _smr = _root.gameObject.AddComponent<SkinnedMeshRenderer>();
            // The mesh was made by bd.Make from bindPos and bindRot. Because of that, the bones
            // array below must be in the same rig order.
            _smr.sharedMesh = _kit.mesh;
            _smr.bones = bones;
            // The root joint is the rootBone, so localBounds are taken relative to it.
            _smr.rootBone = bones[0];
            _smr.sharedMaterials = _kit.mats;
            // Four influences per vertex, the same count as the builders' W4 weights.
            _smr.quality = SkinQuality.Bone4;
            // While offscreen the renderer does not recompute bounds from the pose. The
            // localBounds box must therefore be large enough to hold any pose for culling to stay
            // right.
            _smr.updateWhenOffscreen = false;
            // A new Bounds built from the kit's centre and size: a cube about the origin whose
            // side is 2.2 times the kit's reach.
            _smr.localBounds = new Bounds(_kit.bounds.center, _kit.bounds.size);
            _smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            _smr.receiveShadows = true;
            _mpb = new MaterialPropertyBlock();
            _tint = tint;
            _var = variety;
            // Pushes tint, variety and size into the property block now that _tint and _var are
            // set.
            Tint();
            // The fur shell count is global to every beast. Calling it here sets it before the
            // first frame draws.
            FurQuality();
            // The kind picks the muscle plan; the bear plan goes only with the bear kind.
            _mus = SwingMuscles.Attach(_smr, bones, kind == SwingBeastRig.Kind.Bear ? SwingMuscles.Plan.Bear : SwingMuscles.Plan.Wolf);
        }

        /// <summary>Pose the bones to the rig's output. Each bone's scale undoes the bone group's
        /// world scale, so the skin comes out the same size at any parent scale.</summary>
        public void Apply(SwingBeastRig rig)
        {
            // lossyScale is the bones group's world scale. Its reciprocal goes into each bone's
            // localScale so the skin keeps its size whatever scale the parent has.
            Vector3 pp = _rigT.lossyScale;
            // Axes with a scale at or under 1e-5 keep a factor of 1. This avoids dividing by zero
            // when the parent collapses. Example: a parent scaled (2, 2, 2) gives sx = 0.5, so a
            // bone with rig scale 1 and size 1.2 gets localScale 0.6 and a world scale of 1.2.
            float sx = pp.x > 1e-5f ? 1f / pp.x : 1f;
            float sy = pp.y > 1e-5f ? 1f / pp.y : 1f;
            float sz = pp.z > 1e-5f ? 1f / pp.z : 1f;
            for (int i = 0; i < R; i++)
            {
                Transform t = bones[i];
                // The rig's positions and rotations are set in world space. The parent's transform
                // does not move them.
                t.SetPositionAndRotation(rig.pos[i], rig.rot[i]);
                Vector3 k = rig.scl[i];
                // The size factor times the rig's per-joint scale times the cancelling factor for
                // each axis.
                t.localScale = new Vector3(_s * k.x * sx, _s * k.y * sy, _s * k.z * sz);
            }
            // Runs every pose but returns at once unless the quality level has changed since the
            // last check.
            FurQuality();
            // Muscles are driven after the bones are posed, so they read this frame's pose.
            if (_mus != null) _mus.Beast(rig);              // drive the muscles, if attached
        }

        /// <summary>The muscles attached to this body's skin.</summary>
        public SwingMuscles.Body Muscles { get { return _mus; } }

        /// <summary>Show / hide (one renderer).</summary>
        public void Show(bool on)
        {
            _shown = on;
            // Only the renderer is toggled. The bones keep being posed by Apply while the body is
            // hidden.
            if (_smr != null) _smr.enabled = on;
        }

        /// <summary>True while shown.</summary>
        public bool Shown { get { return _shown && _smr != null && _smr.enabled; } }

        /// <summary>Destroy the body and its bones; the shared kit stays.</summary>
        public void Dispose()
        {
            // Destroying the two objects also destroys the bones and the renderer. The kit's mesh
            // and materials stay in the static cache for other bodies.
            if (_root != null) Object.Destroy(_root.gameObject);
            if (_rigT != null) Object.Destroy(_rigT.gameObject);
        }

        /// <summary>World bounds of the render (framing).</summary>
        public Bounds Bounds { get { return _smr != null ? _smr.bounds : new Bounds(bones[0].position, Vector3.one); } }

        /// <summary>The fur shell count last set; -1 before any.</summary>
        private static int _furShellsSet = -1;
        /// <summary>The quality level last seen.</summary>
        private static int _furLevelSeen = -2;
        /// <summary>Set the global fur shell count from the quality level: 8 at the top level,
        /// then 6, 4 and 2 one, two and three levels down, none below that. Only written when
        /// the level or the count changes.</summary>
        private static void FurQuality()
        {
            // The quality level is checked on every call. The cached values below keep the global
            // write to a change of level or count.
            int lvl = QualitySettings.GetQualityLevel();
            // Skipped only when the level is unchanged and a count has already been written. After
            // Fresh, _furShellsSet is -1, so the next call always goes through.
            if (lvl == _furLevelSeen && _furShellsSet >= 0) return;
            _furLevelSeen = lvl;
            // Counted from the top, so the table may hold any number of levels.
            int fromTop = QualitySettings.names.Length - 1 - lvl;
            int shells;
            if (fromTop > 0)
                switch (fromTop)
                {
                    case 1: shells = 6;break;
                    case 2: shells = 4;break;
                    case 3: shells = 2;break;
                    default: shells = 0;break;          // four or more below the top
                }
            else
                shells = 8;                          // the top level
            // Levels that map to the same count cause no second write. For example, five and six
            // levels below the top both give 0.
            if (shells == _furShellsSet) return;
            _furShellsSet = shells;
            // A global shader float, so every material reading _BigCatFurShells gets the same
            // value.
            Shader.SetGlobalFloat("_BigCatFurShells", shells);
        }

        /// <summary>Colour, variety and size, per renderer block.</summary>
        private void Tint()
        {
            if (_smr == null) return;
            // Reads the block already on the renderer, so the three writes below add to it rather
            // than replace it.
            _smr.GetPropertyBlock(_mpb);
            _mpb.SetColor("_Tint", _tint);
            _mpb.SetVector("_Var", _var);
            _mpb.SetFloat("_Size", _s);
            // Per-renderer values. Every beast of a kind shares the kit's materials but still gets
            // its own tint, variety and size.
            _smr.SetPropertyBlock(_mpb);
        }

        // ---------------------------------------------------------------
        // The hunt's ray against the flesh.
        // ---------------------------------------------------------------

        /// <summary>Cast the segment a to b (world points), widened by radius, against the hit
        /// capsules; returns the first hit: its fraction along the segment, the rig joint, the
        /// nearer bone, the point and the surface normal.</summary>
        public bool Hit(Vector3 a, Vector3 b, float radius, out float t, out int joint, out int bone, out Vector3 at, out Vector3 normal)
        {
            // t starts at float.MaxValue so the first capsule hit is always taken. joint -1 marks
            // "no hit" for the return value.
            t = float.MaxValue; joint = -1; bone = 0; at = a; normal = Vector3.up;
            Cap[] caps = _kit.caps;
            Vector3 d = b - a;
            float len = d.magnitude;
            // A segment shorter than 1e-5 has no direction and reports no hit.
            if (len < 1e-5f) return false;
            for (int i = 0; i < caps.Length; i++)
            {
                Cap c = caps[i];
                // Endpoints come from the live bone transforms, so the capsules follow the current
                // pose.
                Vector3 p0 = bones[c.a].position, p1 = bones[c.b].position;
                // A thick ray against a capsule is the same as a thin ray against the capsule
                // grown by the ray's radius. Example: a bear trunk capsule of radius 0.3 at size
                // 1.2, hit by a ray of radius 0.05, tests against 0.41.
                float rr = c.r * _s + radius;
                float s0, s1;
                // s0 is the fraction along the ray and s1 the fraction along the limb of the two
                // closest points.
                SegSeg(a, b, p0, p1, out s0, out s1);       // closest pair: ray, limb segment
                Vector3 A = a + d * s0, B = p0 + (p1 - p0) * s1;
                float dist = Vector3.Distance(A, B);
                // The closest approach misses this capsule, so it is skipped.
                if (dist > rr) continue;
                // Where the ray enters the tube: rr from B on the near side.
                float back = Mathf.Sqrt(Mathf.Max(0f, rr * rr - dist * dist)) / len;
                // A start point already inside the sphere clamps to fraction 0.
                float at0 = Mathf.Max(0f, s0 - back);
                // Only a nearer entry replaces the current hit. Of two capsules overlapping along
                // the ray, the first one entered wins.
                if (at0 >= t) continue;
                // The reported bone is whichever end of the limb segment the closest point is
                // nearer to, split at its midpoint.
                t = at0; joint = c.joint; bone = s1 < 0.5f ? c.a : c.b;
                at = a + d * at0;
                Vector3 nrm = at - B;
                // The normal points from the limb's closest point to the entry point. When the two
                // coincide, it faces back along the ray.
                normal = nrm.sqrMagnitude > 1e-8f ? nrm.normalized : -d / len;
            }
            // True when any capsule set joint.
            return joint >= 0;
        }

        /// <summary>Closest pair of points, segment a-&gt;b and segment c-&gt;d.</summary>
        private static void SegSeg(Vector3 a, Vector3 b, Vector3 c, Vector3 d, out float s, out float u)
        {
            // P and Q are the two segment directions and D runs from c to a. The closest points
            // are a + P*s and c + Q*u.
            Vector3 P = b - a, Q = d - c, D = a - c;
            // Pq and Qq are the squared lengths. A value under 1e-9 makes that segment a point.
            float Pq = Vector3.Dot(P, P), Qq = Vector3.Dot(Q, Q);
            float Pd = Vector3.Dot(Q, D);
            // Both segments are points, so both fractions are 0.
            if (Pq < 1e-9f && Qq < 1e-9f) { s = 0; u = 0; return; }
            // The first segment is a point, so a is projected onto c to d and clamped.
            if (Pq < 1e-9f) { s = 0; u = Mathf.Clamp01(Pd / Qq); return; }
            float aD = Vector3.Dot(P, D);
            // The second segment is a point, so c is projected onto a to b and clamped.
            if (Qq < 1e-9f) { u = 0; s = Mathf.Clamp01(-aD / Pq); return; }
            float Pd0 = Vector3.Dot(P, Q);
            // det is zero when the segments are parallel.
            float det = Pq * Qq - Pd0 * Pd0;
            // For parallel segments s falls back to 0. Otherwise this is the unclamped solution
            // clamped to 0..1. Example: a (0,0,0), b (2,0,0), c (1,1,1), d (1,-1,1) gives Pq 4, Qq
            // 4, Pd 2, aD -2, Pd0 0 and det 16. So s = 8/16 = 0.5.
            s = det > 1e-9f ? Mathf.Clamp01((Pd0 * Pd - aD * Qq) / det) : 0f;
            // u is found for the chosen s. In the example u = (0 + 2)/4 = 0.5, giving (1,0,0) and
            // (1,0,1).
            u = (Pd0 * s + Pd) / Qq;
            // When u leaves 0..1 it is clamped to that end, and s is found again as the projection
            // of that end onto the first segment.
            if (u < 0f) { u = 0f; s = Mathf.Clamp01(-aD / Pq); }
            else if (u > 1f) { u = 1f; s = Mathf.Clamp01((Pd0 - aD) / Pq); }
        }

        /// <summary>The beast's coat colour (the same for every bone).</summary>
        public Color CoatAt(int bone) { return _kit.fur; }

        // ---------------------------------------------------------------
        // The shared kits: one skin per kind.
        // ---------------------------------------------------------------

        /// <summary>Clear the cached kits and the fur setting at the start of a play session: a
        /// kit built in an earlier session holds meshes that are destroyed since.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            // Half-built iterators are dropped along with the kits. Otherwise a later KitOf or
            // Warm would resume a build that holds destroyed objects.
            for (int i = 0; i < _kits.Length; i++) { _kits[i] = null; _making[i] = null; }
            // Back to the states FurQuality treats as "never written", so the next body writes the
            // global again.
            _furShellsSet = -1; _furLevelSeen = -2;
        }

        /// <summary>
        /// One slot per kind, indexed by the kind's integer value. A kit is stored here only once
        /// its build has finished.
        /// </summary>
        private static readonly Kit[] _kits = new Kit[2];
        /// <summary>
        /// The build in progress for each kind. Warm advances it a few steps at a time, and KitOf
        /// finishes whatever is left.
        /// </summary>
        private static readonly IEnumerator<int>[] _making = new IEnumerator<int>[2];

        /// <summary>The kind's kit, finishing its build at once if needed.</summary>
        private static Kit KitOf(SwingBeastRig.Kind k)
        {
            int i = (int)k;
            // The mesh check makes a kit whose mesh Unity has since destroyed count as missing, so
            // it is rebuilt.
            if (_kits[i] != null && _kits[i].mesh != null) return _kits[i];
            // An iterator already advanced by Warm is reused rather than restarted.
            if (_making[i] == null) _making[i] = Making(k);
            // Runs every remaining step in this call. Making stores the finished kit in _kits as
            // its last statement.
            while (_making[i].MoveNext()) { }
            // Cleared so a later rebuild starts a fresh iterator.
            _making[i] = null;
            return _kits[i];
        }

        /// <summary>Build a kind's kit step by step until the Stopwatch timestamp `until`; true
        /// once it is ready.</summary>
        public static bool Warm(SwingBeastRig.Kind k, long until)
        {
            int i = (int)k;
            // Nothing to do once the kit and its mesh exist.
            if (_kits[i] != null && _kits[i].mesh != null) return true;
            if (_making[i] == null) _making[i] = Making(k);
            // The do-while always takes at least one step, even when until has already passed, so
            // each call makes progress.
            do
            {
                // MoveNext returning false means Making has run to the end and stored the kit.
                if (!_making[i].MoveNext())
                {
                    _making[i] = null;
                    return true;
                }
            } while (System.Diagnostics.Stopwatch.GetTimestamp() < until);
            // The budget ran out with steps still left. The iterator stays in _making for the next
            // call or for KitOf.
            return false;
        }

        /// <summary>True once the kind's kit is built.</summary>
        public static bool Ready(SwingBeastRig.Kind k)
        {
            // The same test KitOf and Warm use to skip building.
            return _kits[(int)k] != null && _kits[(int)k].mesh != null;
        }

        /// <summary>Build a kind's kit: bind rest, skin, mesh, muscles, materials, bounds and hit
        /// capsules, in steps.</summary>
        private static IEnumerator<int> Making(SwingBeastRig.Kind k)
        {
            // The anatomy for the kind. Its Bind fills the kit's unscaled rest arrays.
            Kit kit = new Kit { a = SwingBeastRig.Anatomy.Of(k) };
            kit.a.Bind(kit.bindPos, kit.bindRot);
            // The paws are flattened before any skin is built. The sculpt, the weights and the
            // bind poses given to Make all see the flattened rest.
            if (kit.a.plantigrade) FlatPaws(kit.a, kit.bindPos, kit.bindRot);
            SwingSculpt.Builder bd = new SwingSculpt.Builder();
            // Misses is a running counter, so the log below reports only this build's share as a
            // difference.
            int miss0 = SwingSculpt.Misses;
            bool bear = k == SwingBeastRig.Kind.Bear;
            // The builders add geometry to bd and yield between pieces. Each value is passed on so
            // callers can stop between steps.
            IEnumerable<int> steps = bear ? BuildBear(kit, bd) : BuildWolf(kit, bd);
            foreach (int step in steps) yield return step;
            Debug.Log(string.Format("[SWING] zoo beasts · the {0}'s body: {1} vertices, {2} triangles, {3} rays found no skin",
                bear ? "bear" : "wolf", bd.v.Count, bd.tri.Count / 3, SwingSculpt.Misses - miss0));
            // The mesh is made only after every step, from the same rest arrays the bodies later
            // use for their bones.
            kit.mesh = bd.Make(bear ? "Bear" : "Wolf", kit.bindPos, kit.bindRot);
            // Prepare gets the eye offset that the head step wrote into kit.eye, so it must run
            // after the builders.
            SwingMuscles.Prepare(kit.mesh, bear ? SwingMuscles.Plan.Bear : SwingMuscles.Plan.Wolf, kit.eye);
            // Materials needs kit.mesh for the fur shells and kit.eye for _EyeAt, so it follows
            // both.
            kit.mats = Materials(kit);
            // The reach is 2.4 times the girdle, but at least 1.2. Example: a girdle of 0.6 gives
            // 1.44, and the bounds cube then has side 1.44 × 2.2 × 2, about 6.34.
            float reach = Mathf.Max(kit.a.Girdle * 2.4f, 1.2f);
            kit.bounds = new Bounds(Vector3.zero, Vector3.one * reach * 2.2f);
            kit.caps = HitCaps(kit);
            // Stored last, so Ready, KitOf and Warm never see a partly filled kit.
            _kits[(int)k] = kit;
        }

        /// <summary>The coat material, with the fur shells when their shader runs here; a plain
        /// Standard coat when the coat shader doesn't.</summary>
        private static Material[] Materials(Kit kit)
        {
            // The kind decides every colour below and the _Kind flag: 0 for bear, 1 for wolf.
            bool bear = kit.a.kind == SwingBeastRig.Kind.Bear;
            // Builds both the coat and the fur material, so the two passes share one set of
            // colours and head and eye positions.
            Material Make(Shader sh, string n)
            {
                Material m = new Material(sh) { name = (bear ? "Bear " : "Wolf ") + n };
                m.SetFloat("_Kind", bear ? 0f : 1f);
                if (bear)
                {
                    m.SetColor("_Fur", new Color(0.33f, 0.22f, 0.13f));
                    m.SetColor("_FurBack", new Color(0.46f, 0.33f, 0.2f));
                    m.SetColor("_Pale", new Color(0.56f, 0.43f, 0.29f));
                    m.SetColor("_Ink", new Color(0.12f, 0.08f, 0.055f));
                    m.SetColor("_Tip", new Color(0.76f, 0.65f, 0.49f));
                    m.SetColor("_Iris", new Color(0.21f, 0.13f, 0.065f));
                    m.SetColor("_Claw", new Color(0.7f, 0.64f, 0.52f));
                }
                else
                {
                    m.SetColor("_Fur", new Color(0.5f, 0.47f, 0.42f));
                    m.SetColor("_FurBack", new Color(0.15f, 0.14f, 0.13f));
                    m.SetColor("_Pale", new Color(0.86f, 0.83f, 0.77f));
                    m.SetColor("_Ink", new Color(0.05f, 0.045f, 0.04f));
                    m.SetColor("_Tip", new Color(0.68f, 0.55f, 0.4f));
                    m.SetColor("_Iris", new Color(0.85f, 0.58f, 0.16f));
                    m.SetColor("_Claw", new Color(0.16f, 0.14f, 0.13f));
                }
                // The nose, mouth, tongue and tooth colours are the same for both kinds.
                m.SetColor("_Nose", new Color(0.045f, 0.04f, 0.04f));
                m.SetColor("_Mouth", new Color(0.36f, 0.11f, 0.12f));
                m.SetColor("_Tongue", new Color(0.66f, 0.3f, 0.33f));
                m.SetColor("_Tooth", new Color(0.9f, 0.86f, 0.74f));
                m.SetFloat("_Shine", bear ? 0.05f : 0.1f);
                // The bind head joint position, unscaled. bindPos[6] is the "head" joint.
                m.SetVector("_HeadAt", kit.bindPos[6]);
                // The right eye's offset from the head joint, set while the head was built.
                m.SetVector("_EyeAt", kit.eye);
                return m;
            }
            // Looked up once and cached for all kits in the static fields.
            if (_coatSh == null) _coatSh = Shader.Find("Swing/BeastCoat");
            if (_furSh == null) _furSh = Shader.Find("Swing/BeastFur");
            // The same base fur colours as _Fur above. Kept on the kit for CoatAt and for the
            // plain fallback.
            Color fur = bear ? new Color(0.33f, 0.22f, 0.13f) : new Color(0.5f, 0.47f, 0.42f);
            kit.fur = fur;
            // Without a usable coat shader the body gets one Standard material, and the fur shells
            // are not added either.
            if (_coatSh == null || !_coatSh.isSupported)
            {
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("[SWING] zoo beasts: Swing/BeastCoat missing or unsupported here: plain coats");
                }
                // The fallback takes the coat colour as its main colour and a low glossiness.
                if (_std == null) _std = Shader.Find("Standard");
                Material plain = new Material(_std) { name = (bear ? "Bear" : "Wolf") + " coat", color = fur };
                plain.SetFloat("_Glossiness", 0.15f);
                return new Material[] { plain };
            }
            Material coat = Make(_coatSh, "coat");
            // The coat runs but the fur shader does not, so the body is drawn with the coat alone.
            if (_furSh == null || !_furSh.isSupported) return new Material[] { coat };
            // CoatAndShells receives the coat, the fur material and the mesh, and returns the
            // material array the renderer uses.
            return SwingSculpt.CoatAndShells(coat, Make(_furSh, "fur"), kit.mesh);
        }

        /// <summary>The hit capsules: spine, neck, head, three per leg, and the tail.</summary>
        private static Cap[] HitCaps(Kit kit)
        {
            // The radii below are unscaled. Hit multiplies each by the body's size and adds the
            // ray's radius.
            bool bear = kit.a.kind == SwingBeastRig.Kind.Bear;
            List<Cap> list = new List<Cap>(32);
            void C(int b0, int b1, float r, int joint)
            {
                list.Add(new Cap { a = b0, b = b1, r = r, joint = joint });
            }
            // The trunk radius is 0.3 for the bear and 0.15 for the wolf. The pelvis half uses 95%
            // of it and the chest to neck link uses 102%.
            float trunk = bear ? 0.3f : 0.15f;
            // The trunk chain follows BoneNames: pelvis, spine 1, spine 2, loin, spine 4, spine 5,
            // chest, then neck 1. The last argument is the hunt's joint number, not a bone index.
            C(1, 34, trunk * 0.95f, 0);
            C(34, 35, trunk * 0.95f, 0);
            C(35, 2, trunk * 0.95f, 0);
            C(2, 36, trunk, 1);
            C(36, 37, trunk, 1);
            C(37, 3, trunk, 1);
            C(3, 4, trunk * 1.02f, 2);
            float neck = bear ? 0.2f : 0.1f;
            // Neck 1, neck mid, neck 2, then head, all reported as joint 3.
            C(4, 38, neck, 3);
            C(38, 5, neck, 3);
            C(5, 6, neck, 3);
            // Head to jaw, reported as joint 4.
            C(6, 7, bear ? 0.15f : 0.075f, 4);
            for (int leg = 0; leg < 4; leg++)
            {
                bool fore = leg < 2;
                // Both the leg's first bone and its first hunt joint come from outside this class.
                // The three capsules report first, first+1 and first+2.
                int lb = SwingBeastRig.LegBone(leg);
                int first = SwingBodyPlan.Q.Leg(leg);
                // A fore leg skips its blade and starts at the humerus, while a hind leg starts at
                // the femur. For a fore leg whose LegBone is 10, the capsules are 11 to 12, 12 to
                // 13 and 13 to 14.
                int top = fore ? lb + 1 : lb;
                // One radius per kind and leg, tapering to 75% and then 60% down the leg.
                float r = bear ? (fore ? 0.1f : 0.12f) : (fore ? 0.045f : 0.055f);
                C(top, top + 1, r, first);
                C(top + 1, top + 2, r * 0.75f, first + 1);
                C(top + 2, top + 3, r * 0.6f, first + 2);
            }
            // One capsule from tail 1 to tail 6 stands for the whole tail, as joint 22.
            C(28, 33, 0.06f, 22);
            return list.ToArray();
        }

        /// <summary>The shared skin pieces for a kind.</summary>
        private sealed class Kit
        {
            /// <summary>
            /// The anatomy the rest pose, paws, shapes and bounds are all read from.
            /// </summary>
            public SwingBeastRig.Anatomy a;
            /// <summary>The baked skin.</summary>
            public Mesh mesh;
            /// <summary>The coat material, and the fur shells when they run.</summary>
            public Material[] mats;
            /// <summary>Where the skin lives, for framing.</summary>
            public Bounds bounds;
            /// <summary>Hit capsules between bones.</summary>
            public Cap[] caps;
            /// <summary>The coat colour.</summary>
            public Color fur;
            /// <summary>An eye's place relative to the head joint.</summary>
            public Vector3 eye;
            /// <summary>
            /// Unscaled bind rest positions, filled by Anatomy.Bind and adjusted by FlatPaws.
            /// Bodies multiply them by their size.
            /// </summary>
            public Vector3[] bindPos = new Vector3[R];
            /// <summary>
            /// Bind rotations, in the same order as bindPos.
            /// </summary>
            public Quaternion[] bindRot = new Quaternion[R];
        }

        /// <summary>The trunk's spine polyline, its arc lengths, and the arc length stations
        /// with the bone that owns each.</summary>
        private sealed class Chain
        {
            /// <summary>
            /// Polyline points running back to front along the trunk.
            /// </summary>
            public Vector3[] pts;
            /// <summary>
            /// The arc length up to each point, with cum[0] = 0.
            /// </summary>
            public float[] cum;
            /// <summary>
            /// Arc-length stations in increasing order. places and bones have the same length.
            /// </summary>
            public float[] places;
            /// <summary>
            /// The bone that owns each station.
            /// </summary>
            public int[] bones;
        }

        /// <summary>One hit capsule between two bones: its radius, and the joint a hit on it
        /// reports.</summary>
        private struct Cap { public int a, b; public float ta, tb, r; public int joint; }

        // ===============================================================
        // The builders.
        // ===============================================================

        /// <summary>The trunk's rings: a back cap, straight rings along the body, the neck on a
        /// cubic curve up to the head, and a front cap.</summary>
        private static List<SwingSculpt.Ring> SpineRings(SwingBeastRig.Anatomy a, Vector3[] bp,
            float zBack, float zFront, int body, int neck, int capBack, int capFront)
        {
            // The capacity is a guess: body+1 rings plus neck plus both caps, with a little to
            // spare.
            List<SwingSculpt.Ring> rs = new List<SwingSculpt.Ring>(body + neck + capBack + capFront + 4);
            Vector3 neckBase = bp[4], head = bp[6];
            // The unit direction from neck 1 to the head. The front cap faces this way.
            Vector3 axisF = (head - neckBase).normalized;          // the neck's line forward
            // The trunk's centre height, midway between the S0 and H0 heights and lowered by 0.02.
            float centre = (a.S0.y + a.H0.y) * 0.5f - 0.02f;
            Vector3 bodyTop = new Vector3(0f, centre, zBack);
            // The body's front end rises 40% of the way from the centre height toward the neck
            // base.
            Vector3 bodyEnd = new Vector3(0f, Mathf.Lerp(centre, neckBase.y, 0.4f), zFront);
            // Back cap rings at bodyTop, facing forward. The true flag marks this cap against the
            // front cap's false.
            SwingSculpt.Caps(rs, bodyTop, Vector3.forward, Vector3.up, true, capBack);
            // Runs 0 to body inclusive, so both ends get a ring. With body 34 that makes 35
            // straight rings.
            for (int i = 0; i <= body; i++) rs.Add(new SwingSculpt.Ring { o = Vector3.Lerp(bodyTop, bodyEnd, i / (float)body), ax = Vector3.forward, up = Vector3.up });
            // The neck: from the body's end up to the head joint.
            Vector3 b1 = bodyEnd, bt = bodyEnd + Vector3.forward * (neckBase.z - bodyEnd.z + 0.04f);
            // The third control point sits half a neck length back from the head along the neck
            // line, so the curve arrives at the head along that line.
            Vector3 p0 = head - axisF * (a.NeckLen * 0.5f), p2 = head;
            // Starts at 1 because t = 0 is bodyEnd, which the loop above already ringed.
            for (int i = 1; i <= neck; i++)
            {
                float t = i / (float)neck;
                Vector3 o = Bez(b1, bt, p0, p2, t);
                // The tangent is a central difference of plus or minus 0.02 in t, clamped at the
                // curve's ends.
                Vector3 ax = (Bez(b1, bt, p0, p2, Mathf.Min(1f, t + 0.02f)) - Bez(b1, bt, p0, p2, Mathf.Max(0f, t - 0.02f))).normalized;
                // The ring's up is world up with its component along the axis removed.
                rs.Add(new SwingSculpt.Ring { o = o, ax = ax, up = Vector3.ProjectOnPlane(Vector3.up, ax).normalized });
            }
            // The front cap closes the neck at the head joint, facing along the neck line.
            SwingSculpt.Caps(rs, head, axisF, Vector3.ProjectOnPlane(Vector3.up, axisF).normalized, false, capFront);
            return rs;
        }

        /// <summary>Where a ray from `from` along `dir` leaves the shape, and the surface normal
        /// there.</summary>
        private static Vector3 OnSkin(SwingSculpt.Shape sh, Vector3 from, Vector3 dir, out Vector3 normal)
        {
            // Normalised so the returned distance r is in world units along the ray.
            dir.Normalize();
            float r = sh.Exit(from, dir, 0f, 0.4f);
            // Callers start inside the skull, so this point is on its surface. The eyes and ears
            // are placed from it.
            Vector3 at = from + dir * r;
            normal = sh.Normal(at);
            return at;
        }

        /// <summary>Cubic Bezier.</summary>
        private static Vector3 Bez(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
        {
            float u = 1f - t;
            // The Bernstein form: t = 0 gives a and t = 1 gives d, with b and c only pulling the
            // curve.
            return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
        }

        /// <summary>How far round from the top a point sits about a centre height: 0 on top, 1
        /// underneath.</summary>
        private static float RoundOf(Vector3 p, float yc)
        {
            // The absolute x folds both sides together, so left and right points at the same
            // height get the same value.
            Vector2 v = new Vector2(Mathf.Abs(p.x), p.y - yc);
            // A point at the centre itself counts as the top.
            if (v.sqrMagnitude < 1e-10f) return 0f;
            // The angle from straight up divided by pi. A point straight above gives 0, one level
            // with the centre to the side gives 0.5, and one straight below gives 1.
            return Mathf.Acos(Mathf.Clamp(v.y / v.magnitude, -1f, 1f)) / Mathf.PI;
        }

        /// <summary>The trunk's weighting segments: spine, neck, the shoulder and hip roots, and
        /// the tail root.</summary>
        private static SwingSculpt.Seg[] TrunkSegs(Vector3[] bp, SwingBeastRig.Anatomy a)
        {
            Vector3 pelvis = bp[1], loin = bp[2], chest = bp[3], neck1 = bp[4], neck2 = bp[5], head = bp[6];
            // One tail-bone length past tail 1, which lands on tail 2's bind position.
            Vector3 tailEnd = bp[28] + (bp[29] - bp[28]);
            // Each Seg names the bone it weights, its two ends and a factor passed on to Weigh.
            // The pelvis segment reaches 0.12 behind the pelvis, and the limb roots reach 60% of
            // the way down their upper bone.
            return new SwingSculpt.Seg[]
            {
                new SwingSculpt.Seg(1, pelvis + Vector3.back * 0.12f, loin, 1.1f),
                new SwingSculpt.Seg(2, loin, chest, 1f),
                new SwingSculpt.Seg(3, chest, neck1, 1.1f),
                new SwingSculpt.Seg(4, neck1, neck2, 0.9f),
                new SwingSculpt.Seg(5, neck2, head, 0.9f),
                new SwingSculpt.Seg(10, bp[10], bp[11], 0.62f),
                new SwingSculpt.Seg(15, bp[15], bp[16], 0.62f),
                new SwingSculpt.Seg(11, bp[11], Vector3.Lerp(bp[11], bp[12], 0.6f), 0.62f),
                new SwingSculpt.Seg(16, bp[16], Vector3.Lerp(bp[16], bp[17], 0.6f), 0.62f),
                new SwingSculpt.Seg(20, bp[20], Vector3.Lerp(bp[20], bp[21], 0.6f), 0.8f),
                new SwingSculpt.Seg(24, bp[24], Vector3.Lerp(bp[24], bp[25], 0.6f), 0.8f),
                new SwingSculpt.Seg(28, bp[28], tailEnd, 0.35f)
            };
        }

        /// <summary>The spine chain the trunk's weights are spread along, with the spine and neck
        /// bones at their stations.</summary>
        private static Chain TrunkChain(Vector3[] bp)
        {
            // The loin is not a point here, so the back runs straight from pelvis to chest. A tail
            // stub starts 0.12 behind the pelvis.
            Vector3[] pts = { bp[1] + Vector3.back * 0.12f, bp[1], bp[3], bp[4], bp[6] };
            float[] cum = new float[pts.Length];
            // Cumulative lengths. cum[4] is the whole length from the stub to the head.
            for (int i = 1; i < pts.Length; i++) cum[i] = cum[i - 1] + (pts[i] - pts[i - 1]).magnitude;
            // The pelvis station's arc length, which is the stub's length.
            float back0 = cum[1];
            float back = cum[2] - cum[1];
            float withers = cum[3] - cum[2];
            float neck0 = cum[3];
            float neck = cum[4] - cum[3];
            Chain c = new Chain();
            c.pts = pts;
            c.cum = cum;
            // The back is split into six equal parts from pelvis to chest. The chest owns a second
            // station 70% of the way up the withers, and neck 1, neck mid and neck 2 sit at 1/6,
            // 1/2 and 5/6 of the neck. Example: a 0.6 back puts a station every 0.1.
            c.places = new float[]
            {
                back0, back0 + back / 6f, back0 + back * 2f / 6f, back0 + back * 3f / 6f, back0 + back * 4f / 6f,
                back0 + back * 5f / 6f, back0 + back, back0 + back + withers * 0.7f,
                neck0 + neck / 6f, neck0 + neck * 0.5f, neck0 + neck * 5f / 6f
            };
            // One bone per station, in the same order. Chest appears twice, so points between its
            // two stations weigh fully on the chest.
            c.bones = new int[] { 1, 34, 35, 2, 36, 37, 3, 3, 4, 38, 5 };
            return c;
        }

        /// <summary>True for the trunk bones whose weight is spread along the chain.</summary>
        private static bool OnChain(int b)
        {
            // Pelvis, loin, chest, neck 1 and neck 2. Spine 1, 2, 4, 5 and neck mid get trunk
            // weight only through Spread.
            return b == 1 || b == 2 || b == 3 || b == 4 || b == 5;
        }

        /// <summary>Move a point's trunk bone weight onto the chain's two bones around its
        /// nearest arc length; other bones keep theirs.</summary>
        private static SwingSculpt.W4 Spread(SwingSculpt.W4 w, Vector3 p, Chain c)
        {
            // The total weight the point gives to chain bones. All of it is moved onto the chain's
            // stations.
            float onChain = 0f;
            SwingSculpt.W4 o = default(SwingSculpt.W4);
            // Each of the four slots is sorted: chain bones add to onChain, and every other bone
            // is copied across unchanged.
            if (w.w0 > 0f) { if (OnChain(w.b0)) onChain += w.w0; else o.Add(w.b0, w.w0); }
            if (w.w1 > 0f) { if (OnChain(w.b1)) onChain += w.w1; else o.Add(w.b1, w.w1); }
            if (w.w2 > 0f) { if (OnChain(w.b2)) onChain += w.w2; else o.Add(w.b2, w.w2); }
            if (w.w3 > 0f) { if (OnChain(w.b3)) onChain += w.w3; else o.Add(w.b3, w.w3); }
            // No chain weight means nothing to spread, so the limb and tail weights are returned
            // as they are.
            if (onChain <= 0f) return o;
            float at = 0f;
            float best = float.MaxValue;
            // Finds the nearest point on the polyline. Its arc length, not the point's z, decides
            // the stations.
            for (int i = 0; i + 1 < c.pts.Length; i++)
            {
                Vector3 s0 = c.pts[i];
                Vector3 seg = c.pts[i + 1] - s0;
                // The clamped projection onto this piece. A piece shorter than 1e-5 counts as its
                // start point.
                float f = seg.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(p - s0, seg) / seg.sqrMagnitude) : 0f;
                float d2 = (p - (s0 + seg * f)).sqrMagnitude;
                if (d2 < best)
                {
                    best = d2;
                    // The arc length of the nearest point: the piece's start length plus f of the
                    // piece's length.
                    at = c.cum[i] + f * (c.cum[i + 1] - c.cum[i]);
                }
            }
            int k;
            float frac;
            // Between gives the station index k and the fraction frac for at among places.
            SwingSpine.Between(at, c.places, out k, out frac);
            // The chain weight is shared between two stations, so the point's total weight is
            // kept. Example: onChain 0.8, k = 1 and frac 0.25 give 0.6 to spine 1 and 0.2 to spine
            // 2.
            o.Add(c.bones[k], onChain * (1f - frac));
            // The index is clamped so a point past the last station does not read past the end of
            // bones.
            o.Add(c.bones[Mathf.Min(c.bones.Length - 1, k + 1)], onChain * frac);
            return o;
        }

        /// <summary>A tail point's weights between the six tail bones, by its fraction along.</summary>
        private static SwingSculpt.W4 TailW(float along)
        {
            // Six bones with centres at along = (b + 0.5)/6. Shifting by half a bone puts x = b
            // exactly on bone b's centre.
            float x = along * 6f - 0.5f;
            // The first twelfth of the tail weighs fully on tail 1.
            if (x <= 0f) return SwingSculpt.W4.One(28);
            // The last twelfth weighs fully on tail 6.
            if (x >= 5f) return SwingSculpt.W4.One(33);
            int b = Mathf.FloorToInt(x);
            // The linear blend between neighbours. Example: along 0.5 gives x = 2.5, so tails 3
            // and 4 take 0.5 each.
            float f = x - b;
            SwingSculpt.W4 w = default(SwingSculpt.W4);
            w.Add(28 + b, 1f - f);
            w.Add(28 + b + 1, f);
            return w;
        }

        /// <summary>A leg's weighting segments from its root on the trunk to the toe tip.</summary>
        private static SwingSculpt.Seg[] LegSegs(Vector3[] bp, Quaternion[] br, int leg, float toe)
        {
            int lb = SwingBeastRig.LegBone(leg);
            bool fore = leg < 2;
            // A fore leg has one more bone, the blade, so its paw is lb+4 against lb+3 for a hind
            // leg.
            int paw = fore ? lb + 4 : lb + 3;
            // The toe tip lies toe ahead along the paw's bind forward, after FlatPaws has run.
            Vector3 tip = bp[paw] + br[paw] * Vector3.forward * toe;
            // The fore leg links the chest to its humerus weakly (0.45) and its blade at 0.7, then
            // runs full-strength segments down to the tip.
            if (fore)
                return new SwingSculpt.Seg[]
                {
                    new SwingSculpt.Seg(3, bp[3], bp[lb + 1], 0.45f),
                    new SwingSculpt.Seg(lb, bp[lb], bp[lb + 1], 0.7f),
                    new SwingSculpt.Seg(lb + 1, bp[lb + 1], bp[lb + 2], 1f),
                    new SwingSculpt.Seg(lb + 2, bp[lb + 2], bp[lb + 3], 1f),
                    new SwingSculpt.Seg(lb + 3, bp[lb + 3], bp[lb + 4], 1f),
                    new SwingSculpt.Seg(lb + 4, bp[lb + 4], tip, 1f)
                };
            // The hind leg links the pelvis to the femur at 0.5, then runs bone by bone to the toe
            // tip.
            return new SwingSculpt.Seg[]
            {
                new SwingSculpt.Seg(1, bp[1], bp[lb], 0.5f),
                new SwingSculpt.Seg(lb, bp[lb], bp[lb + 1], 1f),
                new SwingSculpt.Seg(lb + 1, bp[lb + 1], bp[lb + 2], 1f),
                new SwingSculpt.Seg(lb + 2, bp[lb + 2], bp[lb + 3], 1f),
                new SwingSculpt.Seg(lb + 3, bp[lb + 3], tip, 1f)
            };
        }

        /// <summary>Plantigrade paws: each metacarpus and metatarsus tilted forward by the
        /// anatomy's angle, and the paw laid flat at its end.</summary>
        private static void FlatPaws(SwingBeastRig.Anatomy a, Vector3[] p, Quaternion[] q)
        {
            void Flat(int meta, int paw, float len, float phi)
            {
                // A forward direction tipped down by phi degrees. phi 0 is straight ahead and 90
                // straight down. Example: phi 30 gives (0, -0.5, 0.866).
                Vector3 dir = new Vector3(0f, -Mathf.Sin(phi * Mathf.Deg2Rad), Mathf.Cos(phi * Mathf.Deg2Rad));
                // The metacarpus or metatarsus turns to point along dir, with world right as the
                // reference.
                q[meta] = SwingBeastRig.LegRot(dir, Vector3.right);
                // Only the paw's position moves, to the end of the tilted bone at distance len.
                p[paw] = p[meta] + dir * len;
                // The paw itself is turned to point straight forward, so it lies flat.
                q[paw] = SwingBeastRig.LegRot(Vector3.forward, Vector3.right);
            }
            for (int side = -1; side <= 1; side += 2)
            {
                // Side -1 uses the left leg's first bones (10 and 20) and side +1 the right leg's
                // (15 and 24).
                int foreLeg = side < 0 ? 10 : 15;
                int hindLeg = side < 0 ? 20 : 24;
                // On the fore legs, joint +3 is the metacarpus and +4 the forepaw.
                Flat(foreLeg + 3, foreLeg + 4, a.Mc, a.PhiF);
                // On the hind legs, joint +2 is the metatarsus and +3 the hind paw.
                Flat(hindLeg + 2, hindLeg + 3, a.Mt, a.PhiH);
            }
        }

        /// <summary>A bent limb's rings: straight down from the top, a quadratic bend through c,
        /// then straight along the paw to the tip, capped at both ends. pawFrom is the first
        /// ring counted as paw.</summary>
        private static List<SwingSculpt.Ring> BentRings(Vector3 top, Vector3 a, Vector3 c, Vector3 b, Vector3 tip,
            int nDown, int nBend, int nPaw, int capTop, int capTip, out int pawFrom)
        {
            SwingSculpt.Ring At(Vector3 o, Vector3 ax)
            {
                // Each ring's up is perpendicular to both its axis and world right. For a leg
                // running in the y-z plane it lies in that plane.
                return new SwingSculpt.Ring { o = o, ax = ax, up = Vector3.Cross(ax, Vector3.right).normalized };
            }
            List<SwingSculpt.Ring> rs = new List<SwingSculpt.Ring>(nDown + nBend + nPaw + capTop + capTip + 2);
            Vector3 downDir = (a - top).normalized;
            Vector3 pawDir = (tip - b).normalized;
            SwingSculpt.Caps(rs, top, downDir, Vector3.Cross(downDir, Vector3.right).normalized, true, capTop);
            // Stops before a, because the bend's first ring, at t = 0, is a.
            for (int i = 0; i < nDown; i++) rs.Add(At(Vector3.Lerp(top, a, i / (float)nDown), downDir));
            for (int i = 0; i < nBend; i++)
            {
                float t = i / (float)nBend;
                float u = 1f - t;
                // A quadratic Bezier from a to b, pulled toward c.
                Vector3 o = u * u * a + 2f * u * t * c + t * t * b;
                // The curve's derivative, used as the ring's axis.
                Vector3 d = 2f * u * (c - a) + 2f * t * (b - c);
                rs.Add(At(o, d.normalized));
            }
            // The paw starts halfway through the bend. The count includes the rings the top cap
            // added. Example: with nBend 8, the last four bend rings already count as paw.
            pawFrom = rs.Count - nBend / 2;
            // Runs to nPaw inclusive, so the tip gets a ring before the end cap.
            for (int i = 0; i <= nPaw; i++) rs.Add(At(Vector3.Lerp(b, tip, i / (float)nPaw), pawDir));
            SwingSculpt.Caps(rs, tip, pawDir, Vector3.Cross(pawDir, Vector3.right).normalized, false, capTip);
            return rs;
        }

        /// <summary>The bear's skin, in steps: trunk, the four legs with their claws, head, jaw
        /// with teeth, ears and eyes, and tail.</summary>
        private static IEnumerable<int> BuildBear(Kit kit, SwingSculpt.Builder bd)
        {
            SwingBeastRig.Anatomy K = kit.a;
            Vector3[] bp = kit.bindPos;
            Quaternion[] br = kit.bindRot;
            // The bind head joint. Head, jaw, fang and eye positions are set from it.
            Vector3 hj = bp[6];                                      // head joint
            var tsegs = TrunkSegs(bp, K);
            var chain = TrunkChain(bp);

            // --- Trunk ---
            SwingSculpt.Shape body = new SwingSculpt.Shape();
            // The trunk is built from overlapping ellipsoids. The last argument is 0 for the first
            // piece of each shape and positive after it.
            body.Ell(new Vector3(0f, 0.78f, 0.2f), new Vector3(0.27f, 0.28f, 0.42f), 0f);
            body.Ell(new Vector3(0f, 1f, 0.43f), new Vector3(0.2f, 0.16f, 0.25f), 0.1f);
            body.Ell(new Vector3(0f, 1.1f, 0.47f), new Vector3(0.12f, 0.07f, 0.15f), 0.07f);
            for (int side = -1; side <= 1; side += 2)
            {
                // The shoulder pieces are tipped 15 degrees about x and mirrored left and right by
                // side.
                body.Ell(new Vector3(0.19f * side, 0.72f, 0.47f), new Vector3(0.12f, 0.28f, 0.16f), Quaternion.Euler(-15f, 0f, 0f), 0.08f);
                body.Ell(new Vector3(0.19f * side, 0.78f, -0.47f), new Vector3(0.14f, 0.26f, 0.22f), 0.09f);
                body.Ell(new Vector3(0.17f * side, 0.6f, -0.36f), new Vector3(0.1f, 0.13f, 0.13f), 0.07f);
            }
            body.Ell(new Vector3(0f, 0.7f, 0.58f), new Vector3(0.22f, 0.24f, 0.16f), 0.08f);
            body.Ell(new Vector3(0f, 0.56f, 0.42f), new Vector3(0.17f, 0.1f, 0.2f), 0.07f);
            body.Ell(new Vector3(0f, 0.71f, -0.1f), new Vector3(0.27f, 0.22f, 0.38f), 0.1f);
            body.Ell(new Vector3(0f, 0.89f, -0.15f), new Vector3(0.25f, 0.13f, 0.32f), 0.09f);
            body.Ell(new Vector3(0f, 0.95f, -0.45f), new Vector3(0.23f, 0.11f, 0.2f), 0.07f);
            body.Ell(new Vector3(0f, 0.83f, -0.57f), new Vector3(0.24f, 0.21f, 0.18f), 0.07f);
            body.Ell(new Vector3(0f, 0.86f, 0.66f), new Vector3(0.19f, 0.22f, 0.17f), 0.08f);
            body.Ell(new Vector3(0f, 0.83f, 0.83f), new Vector3(0.15f, 0.165f, 0.13f), 0.07f);
            body.Ell(new Vector3(0f, 0.71f, 0.8f), new Vector3(0.14f, 0.12f, 0.14f), 0.07f);

            // Trunk rings from z -0.68 to 0.56: 34 body steps, 10 neck steps and caps of 6 and 5.
            var rs = SpineRings(K, bp, -0.68f, 0.56f, 34, 10, 6, 5);
            SwingSculpt.VAttr trunkAttr = (i, j, phi, p, n) =>
            {
                // phi is folded, so both halves of the ring read the same. Example: phi = 3π/2
                // gives 0.5, the same as π/2.
                float round = (phi <= Mathf.PI ? phi : 2f * Mathf.PI - phi) / Mathf.PI;
                // Segment weights first. Spread then moves the trunk bone share onto the spine
                // chain.
                SwingSculpt.W4 w = Spread(SwingSculpt.Weigh(p, tsegs, 0.03f), p, chain);
                // A Gaussian bump around z = 0.42 of width 0.28, fading out from round 0.25 to
                // 0.55, so it sits on the upper back only.
                float hump = SwingSculpt.Gauss((p.z - 0.42f) / 0.28f) * (1f - SwingSculpt.Smooth(0.25f, 0.55f, round));
                // Fur length falls from 0.036 on top to 0.027 underneath, the hump adds up to
                // 0.018 on top, and 0.009 is taken off toward z = 1.
                float fur = Mathf.Lerp(0.036f, 0.027f, SwingSculpt.Smooth(0.5f, 0.9f, round)) + 0.018f * hump - 0.009f * SwingSculpt.Smooth(0.78f, 1f, p.z);
                // q packs round, z and hump for the coat. flow points backward on top and turns
                // downward underneath.
                return new SwingSculpt.Vtx { w = w, part = PTrunk, q = new Vector4(round, p.z, hump, 0f), flow = Vector3.back * (1.2f - round) + Vector3.down * (0.9f * round), fur = fur };
            };
            // Each Loft step becomes one yield, so Warm can stop between them.
            foreach (int _ in SwingSculpt.Loft(bd, body, rs, 34, 0.8f, trunkAttr, 3)) yield return 0;
            yield return 0;

            // --- Legs ---
            for (int leg = 0; leg < 4; leg++)
            {
                bool fore = leg < 2;
                // Odd legs are on the right (+1) and even legs on the left. L mirrors x by this
                // sign.
                int side = (leg & 1) != 0 ? 1 : -1;
                int lb = SwingBeastRig.LegBone(leg);
                int meta = fore ? lb + 3 : lb + 2;
                int paw = meta + 1;
                // The leg's top is the humerus for fore legs and the femur for hind legs.
                Vector3 top = fore ? bp[lb + 1] : bp[lb];
                // The metapodial end and the ball of the paw, relative to the leg's top.
                Vector3 metaAt = bp[meta] - top;
                Vector3 ball = bp[paw] - top;
                float toe = fore ? K.ToeF : K.ToeH;
                // The sole's floor lies Pad below the ball.
                float floor = ball.y - K.Pad;
                Vector3 L(float x, float y, float z) { return top + new Vector3(x * side, y, z); }

                SwingSculpt.Shape shape = new SwingSculpt.Shape();
                if (fore)
                {
                    // The elbow is one humerus length below the top.
                    float elbow = -K.Hum;
                    shape.Ell(L(0f, -0.12f, -0.01f), new Vector3(0.115f, 0.21f, 0.14f), 0f);
                    shape.Ell(L(0f, -0.26f, -0.07f), new Vector3(0.095f, 0.11f, 0.09f), 0.05f);
                    shape.Ell(L(0f, elbow, -0.08f), new Vector3(0.07f, 0.07f, 0.06f), 0.05f);
                    shape.Ell(L(0f, elbow - 0.07f, 0.015f), new Vector3(0.095f, 0.12f, 0.085f), 0.05f);
                    // The forearm rod runs from just below the elbow to 0.05 above the metacarpus
                    // end.
                    shape.Rod(L(0f, elbow - 0.03f, 0f), 0.085f, L(0f, metaAt.y + 0.05f, 0.01f), 0.066f, 0.05f);
                    shape.Ell(L(0f, metaAt.y + 0.03f, 0f), new Vector3(0.072f, 0.05f, 0.068f), 0.04f);
                    shape.Ell(L(0f, ball.y + 0.005f, ball.z * 0.55f), new Vector3(0.082f, 0.042f, 0.115f), 0.04f);
                    // Five toe pads spread 0.033 apart. The middle one sits furthest forward and
                    // the outer ones step back 0.012 each.
                    for (int t = 0; t < 5; t++)
                        shape.Ell(L((t - 2) * 0.033f, ball.y + 0.002f, ball.z + 0.046f - 0.012f * Mathf.Abs(t - 2)), new Vector3(0.02f, 0.027f, 0.03f), 0.012f);
                }
                else
                {
                    float knee = -K.Fem;
                    shape.Ell(L(0f, -0.13f, 0f), new Vector3(0.14f, 0.25f, 0.18f), 0f);
                    shape.Ell(L(0f, -0.22f, -0.09f), new Vector3(0.12f, 0.2f, 0.1f), 0.06f);
                    shape.Ell(L(0f, knee, 0.04f), new Vector3(0.085f, 0.075f, 0.075f), 0.05f);
                    shape.Ell(L(0f, knee - 0.09f, -0.045f), new Vector3(0.08f, 0.12f, 0.08f), 0.05f);
                    shape.Rod(L(0f, knee - 0.04f, 0f), 0.078f, L(0f, metaAt.y + 0.04f, 0f), 0.06f, 0.05f);
                    shape.Ell(L(0f, metaAt.y, -0.03f), new Vector3(0.065f, 0.05f, 0.06f), 0.04f);
                    shape.Ell(L(0f, ball.y + 0.004f, ball.z * 0.5f), new Vector3(0.078f, 0.042f, 0.15f), 0.04f);
                    for (int t = 0; t < 5; t++)
                        shape.Ell(L((t - 2) * 0.03f, ball.y + 0.002f, ball.z + 0.035f - 0.01f * Mathf.Abs(t - 2)), new Vector3(0.018f, 0.025f, 0.026f), 0.012f);
                }
                // A downward-facing cut at the floor height.
                shape.Cut(L(0f, floor, 0f), Vector3.down, 0.015f);

                int pawFrom;
                // The limb runs down to above the metapodial end, bends through a point at ball
                // height under the top, then runs forward to 0.01 short of the toe tip.
                var legRings = BentRings(L(0f, -0.02f, 0f), L(0f, metaAt.y + (fore ? 0.13f : 0.14f), 0f), L(0f, ball.y, 0f),
                    L(0f, ball.y, fore ? 0.12f : 0.13f), L(0f, ball.y, ball.z + toe - 0.01f),
                    fore ? 22 : 24, 8, fore ? 10 : 14, 4, 4, out pawFrom);
                SwingSculpt.Seg[] segs = LegSegs(bp, br, leg, toe);
                // The length of the two upper bones. Fur thins over this depth.
                float l12 = fore ? K.Hum + K.Rad : K.Fem + K.Tib;
                SwingSculpt.VAttr legAttr = (i, j, phi, p, n) =>
                {
                    // depth grows down the leg from the top's height.
                    float depth = top.y - p.y;
                    SwingSculpt.W4 w = SwingSculpt.Weigh(p, segs, 0.025f);
                    float round = (phi <= Mathf.PI ? phi : 2f * Mathf.PI - phi) / Mathf.PI;
                    // Ring indices from pawFrom on belong to the paw.
                    bool onPaw = i >= pawFrom;
                    // A paw vertex whose normal points mostly down is a bare pad.
                    bool pad = onPaw && n.y < -0.6f;
                    // high is 1 near the top, falls away between depths 0.12 and 0.42, and is 0
                    // below that.
                    float high = 1f - SwingSculpt.Smooth(0.12f, 0.42f, depth);
                    float fur = Mathf.Lerp(0.034f, 0.022f, SwingSculpt.Smooth(0.1f, l12, depth));
                    // Extra fore-leg fur, up to 0.012, in a band around Hum+0.1 deep on the lower
                    // back of the leg.
                    if (fore) fur += 0.012f * SwingSculpt.Gauss((depth - K.Hum - 0.1f) / 0.12f) * SwingSculpt.Smooth(0.5f, 0.9f, round);
                    // Paw fur replaces the leg value and shortens from 0.014 to 0.006 toward the
                    // toes.
                    if (onPaw) fur = Mathf.Lerp(0.014f, 0.006f, SwingSculpt.Smooth(ball.z * 0.3f, ball.z + toe, p.z - top.z));
                    Vector3 flow = onPaw ? Vector3.forward + Vector3.down * 0.4f : Vector3.down + Vector3.back * 0.2f;
                    // Pads get zero fur and the PPad tag. Other vertices are tagged fore or hind.
                    return new SwingSculpt.Vtx { w = w, part = pad ? PPad : fore ? PFore : PHind, q = new Vector4(round, high, depth, 0f), flow = flow, fur = pad ? 0f : fur };
                };
                foreach (int _ in SwingSculpt.Loft(bd, shape, legRings, 22, 0.35f, legAttr, lb)) yield return 0;

                // Claws, one per toe.
                for (int c = 0; c < 5; c++)
                {
                    // off is the toe's distance from the middle claw.
                    int off = Mathf.Abs(c - 2);
                    float across = (c - 2) * (fore ? 0.033f : 0.03f);
                    // The claws start ahead of the ball, with the outer ones set back to follow
                    // the toe pads.
                    float ahead = ball.z + (fore ? 0.071f - 0.012f * off : 0.055f - 0.01f * off);
                    // Fore claws reach 0.07, or 85% of that on the two outermost toes. Hind claws
                    // reach 0.035.
                    float reach = fore ? 0.07f * (off == 2 ? 0.85f : 1f) : 0.035f;
                    Vector3 root = L(across, ball.y + (fore ? 0.006f : 0.004f), ahead);
                    Vector3 tip = root + new Vector3(0f, fore ? -0.028f : -0.018f, reach);
                    // Claw vertices weigh fully on the paw bone and carry no fur.
                    SwingSculpt.Vtx cv = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(paw), part = PClaw, q = Vector4.zero, flow = Vector3.forward, fur = 0f };
                    SwingSculpt.Strand(bd, root, tip, fore ? 0.011f : 0.009f, 0.0018f, Vector3.down, reach * 0.25f, 6, cv, paw);
                }
                yield return 0;
            }

            // --- Head ---
            Vector3[] eyeAt = new Vector3[2];
            Vector3[] eyeN = new Vector3[2];
            // Head-local offsets, relative to the bind head joint.
            Vector3 H(float x, float y, float z) { return hj + new Vector3(x, y, z); }
            SwingSculpt.Shape skull = new SwingSculpt.Shape();
            skull.Ell(H(0f, 0.05f, 0.08f), new Vector3(0.15f, 0.135f, 0.15f), 0f);
            skull.Ell(H(0f, 0.02f, 0f), new Vector3(0.13f, 0.13f, 0.1f), 0.05f);
            for (int side = -1; side <= 1; side += 2)
            {
                skull.Ell(H(0.1f * side, -0.015f, 0.1f), new Vector3(0.08f, 0.095f, 0.1f), 0.05f);
                skull.Ell(H(0.075f * side, -0.07f, 0.15f), new Vector3(0.06f, 0.05f, 0.09f), 0.04f);
                skull.Ell(H(0.058f * side, 0.09f, 0.215f), new Vector3(0.04f, 0.025f, 0.035f), 0.025f);
                skull.Ell(H(0.078f * side, 0.015f, 0.19f), new Vector3(0.05f, 0.05f, 0.06f), 0.04f);
            }
            skull.Ell(H(0f, 0.115f, 0.17f), new Vector3(0.1f, 0.065f, 0.07f), 0.05f);
            // The muzzle tapers from 0.078 to 0.045 along its length.
            skull.Rod(H(0f, 0.015f, 0.2f), 0.078f, H(0f, 0f, 0.355f), 0.045f, 0.05f);              // muzzle
            skull.Ell(H(0f, 0.04f, 0.3f), new Vector3(0.052f, 0.035f, 0.075f), 0.04f);
            for (int side = -1; side <= 1; side += 2)
                skull.Ell(H(0.042f * side, -0.046f, 0.28f), new Vector3(0.038f, 0.04f, 0.068f), 0.03f);
            skull.Ell(H(0f, 0.022f, 0.378f), new Vector3(0.046f, 0.032f, 0.028f), Quaternion.Euler(-30f, 0f, 0f), 0.02f);   // nose
            // A shallow dent on top of the muzzle.
            skull.Dent(H(0f, 0.105f, 0.27f), new Vector3(0.06f, 0.025f, 0.04f), Quaternion.identity, 0.03f);
            for (int side = -1, e = 0; side <= 1; side += 2, e++)
                eyeAt[e] = OnSkin(skull, H(0.02f * side, 0.06f, 0.15f), new Vector3(0.5f * side, 0.15f, 0.85f), out eyeN[e]);
            for (int side = -1; side <= 1; side += 2)                                                // nostrils
                skull.Dent(H(0.021f * side, 0.012f, 0.408f), new Vector3(0.011f, 0.007f, 0.012f), Quaternion.Euler(-30f, 25f * side, 0f), 0.006f);
            for (int e = 0; e < 2; e++)                                                              // eye sockets
                skull.Dent(eyeAt[e], new Vector3(0.022f, 0.017f, 0.016f), Quaternion.Euler(0f, e != 0 ? 16f : -16f, 0f), 0.008f);
            // The right eye's offset from the head joint. This goes to Prepare and to the _EyeAt
            // material value.
            kit.eye = eyeAt[1] - hj;
            // Head rings run from behind the head joint to past the nose.
            var headRings = SwingSculpt.Along(H(0f, 0.03f, -0.07f), H(0f, 0.015f, 0.39f), Vector3.up, 34, 6, 6);
            SwingSculpt.VAttr headAttr = (i, j, phi, p, n) =>
            {
                Vector3 l = p - hj;
                float ax = Mathf.Abs(l.x);
                SwingSculpt.W4 w = default(SwingSculpt.W4);
                // neckward is 0 ahead of l.z 0.02 and 1 behind l.z -0.06. The two weights always
                // sum to 1. Example: at the back of the head, 0.4 goes to the head and 0.6 to neck
                // 2.
                float neckward = SwingSculpt.Smooth(0.02f, -0.06f, l.z);
                w.Add(6, 1f - 0.6f * neckward);
                w.Add(5, 0.6f * neckward);
                // A narrow downward-facing strip under the muzzle, 0.2 to 0.34 forward, is left
                // bare.
                bool bare = n.y < -0.6f && l.z > 0.2f && l.z < 0.34f && ax < 0.025f && l.y < -0.03f;
                float eyeD = Mathf.Min((p - eyeAt[0]).magnitude, (p - eyeAt[1]).magnitude);
                // Fur shortens from 0.022 to 0.015 going forward.
                float fur = Mathf.Lerp(0.022f, 0.015f, SwingSculpt.Smooth(0.1f, 0.2f, l.z));
                // The cheeks grow to 0.032 on the sides, behind z 0.22 and below y 0.08.
                fur = Mathf.Lerp(fur, 0.032f, SwingSculpt.Smooth(0.08f, 0.14f, ax) * SwingSculpt.Smooth(0.22f, 0.12f, l.z) * SwingSculpt.Smooth(0.08f, -0.02f, l.y));
                // The muzzle's front fades to 0.007.
                fur = Mathf.Lerp(fur, 0.007f, SwingSculpt.Smooth(0.22f, 0.3f, l.z));
                // Fur is zero right at the eyes and grows back between 0.018 and 0.04 from them.
                // It is also zero on the nose pad and the bare strip.
                fur *= SwingSculpt.Smooth(0.018f, 0.04f, eyeD) * (1f - BearNose(l)) * (bare ? 0f : 1f);
                Vector3 outward = new Vector3(Mathf.Sign(l.x), 0f, 0f);
                // Head fur flows back and, on the sides, down and outward.
                Vector3 flow = Vector3.back + Vector3.down * 0.3f * SwingSculpt.Smooth(0f, 0.1f, ax) + outward * 0.3f * SwingSculpt.Smooth(0.04f, 0.12f, ax);
                // q carries the head-local point and a bare flag.
                return new SwingSculpt.Vtx { w = w, part = PHead, q = new Vector4(l.x, l.y, l.z, bare ? 1f : 0f), flow = flow, fur = fur };
            };
            foreach (int _ in SwingSculpt.Loft(bd, skull, headRings, 36, 0.35f, headAttr, 6)) yield return 0;
            yield return 0;

            // --- Jaw ---
            Vector3 hinge = bp[7];
            SwingSculpt.Shape jaw = new SwingSculpt.Shape();
            jaw.Rod(hinge + new Vector3(0f, 0f, 0.02f), 0.05f, hinge + new Vector3(0f, -0.008f, 0.24f), 0.026f, 0.04f);
            jaw.Ell(hinge + new Vector3(0f, -0.024f, 0.19f), new Vector3(0.04f, 0.028f, 0.075f), 0.04f);
            var jawRings = SwingSculpt.Along(hinge + new Vector3(0f, -0.005f, 0f), hinge + new Vector3(0f, -0.012f, 0.255f), Vector3.up, 18, 4, 4);
            SwingSculpt.VAttr jawAttr = (i, j, phi, p, n) =>
            {
                Vector3 l = p - hj;
                // An upward-facing strip along the middle, more than 0.05 ahead of the hinge,
                // counts as tongue.
                bool tongue = n.y > 0.55f && Mathf.Abs(p.x) < 0.028f && p.z - hinge.z > 0.05f;
                // Tongue vertices get no fur. The rest thins from 0.016 to 0.006 toward the front.
                float fur = tongue ? 0f : Mathf.Lerp(0.016f, 0.006f, SwingSculpt.Smooth(0.05f, 0.2f, p.z - hinge.z));
                return new SwingSculpt.Vtx { w = SwingSculpt.W4.One(7), part = PJaw, q = new Vector4(l.x, l.y, l.z, tongue ? 1f : 0f), flow = Vector3.back + Vector3.down * 0.3f, fur = fur };
            };
            foreach (int _ in SwingSculpt.Loft(bd, jaw, jawRings, 20, 0.2f, jawAttr, 7)) yield return 0;

            // Fangs, upper and lower.
            for (int side = -1; side <= 1; side += 2)
            {
                // Upper fangs weigh on the head and lower fangs on the jaw, so opening the jaw
                // parts them.
                SwingSculpt.Vtx upper = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(6), part = PTooth, flow = Vector3.down };
                Vector3 u0 = hj + new Vector3(0.03f * side, -0.055f, 0.31f);
                SwingSculpt.Strand(bd, u0, u0 + new Vector3(0f, -0.036f, 0.004f), 0.009f, 0.002f, Vector3.back, 0.006f, 6, upper, 6);
                SwingSculpt.Vtx lower = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(7), part = PTooth, flow = Vector3.up };
                // Lower fangs are placed from the hinge, 0.225 forward.
                Vector3 l0 = hinge + new Vector3(0.024f * side, 0f, 0.225f);
                SwingSculpt.Strand(bd, l0, l0 + new Vector3(0f, 0.038f, 0.006f), 0.008f, 0.002f, Vector3.back, 0.005f, 6, lower, 7);
            }

            // --- Ears ---
            for (int side = -1; side <= 1; side += 2)
            {
                // The right ear (+1) is bone 9 ("ear R") and the left is bone 8.
                int eb = side >= 0 ? 9 : 8;
                Vector3 en;
                // The ear sits 0.03 out along the skull's normal from where an up-and-out ray
                // leaves the skull.
                Vector3 at = OnSkin(skull, hj + new Vector3(0.05f * side, 0.1f, 0.09f), new Vector3(0.6f * side, 0.8f, 0.05f), out en) + en * 0.03f;
                // Tipped back 10 degrees, then turned and rolled outward in mirror for each side.
                Quaternion eq = Quaternion.Euler(-10f, 20f * side, -25f * side);
                Vector3 eup = eq * Vector3.up;
                // A flattened egg, thin in z. q marks the two faces by the sign of u.z, and their
                // fur differs: 0.014 against 0.022.
                SwingSculpt.Egg(bd, at, eq, new Vector3(0.062f, 0.062f, 0.024f), 9, 14, 0.6f, 0f,
                    (u, p) => new SwingSculpt.Vtx { w = SwingSculpt.W4.One(eb), part = PEar, q = new Vector4(u.x, u.y * 0.5f + 0.5f, u.z > 0f ? 1f : 0f, 0f), flow = eup, fur = u.z > 0f ? 0.014f : 0.022f },
                    eb);
            }

            // --- Eyes ---
            for (int side = -1; side <= 1; side += 2)
            {
                // The same eye index as the OnSkin loop: right is 1.
                int e = side >= 0 ? 1 : 0;
                Vector3 en = eyeN[e];
                // Sunk 0.004 into the socket along the surface normal.
                Vector3 at = eyeAt[e] - en * 0.004f;
                // Gaze halfway between the normal and a forward, slightly outward and up
                // direction.
                Vector3 look = Vector3.Lerp(en, new Vector3(0.45f * side, 0.1f, 1f).normalized, 0.5f);
                Quaternion eq = Quaternion.LookRotation(look.normalized, Vector3.up);
                // A small egg weighted fully to the head, with no fur.
                SwingSculpt.Egg(bd, at, eq, new Vector3(0.021f, 0.017f, 0.013f), 8, 14, 0f, 0f,
                    (u, p) => new SwingSculpt.Vtx { w = SwingSculpt.W4.One(6), part = PEye, q = new Vector4(u.x, u.y, 0f, 0f), flow = Vector3.back, fur = 0f },
                    6);
            }
            // One step for the ears, eyes and fangs together.
            yield return 0;

            // --- Tail ---
            Vector3 t0 = bp[28];
            // One tail-bone length past tail 6.
            Vector3 t1 = bp[33] + (bp[29] - bp[28]);
            // The tail tapers from 0.05 to 0.022.
            SwingSculpt.Shape tail = new SwingSculpt.Shape().Rod(t0, 0.05f, t1, 0.022f, 0.02f);
            // Rings run 0.01 past the tail's end.
            var tailRings = SwingSculpt.Along(t0, t1 + (t1 - t0).normalized * 0.01f, Vector3.up, 12, 3, 4);
            SwingSculpt.VAttr tailAttr = (i, j, phi, p, n) =>
            {
                // Projection onto the tail axis as a 0 to 1 fraction. TailW turns it into tail
                // bone weights.
                float along = Mathf.Clamp01(Vector3.Dot(p - t0, (t1 - t0).normalized) / (t1 - t0).magnitude);
                float round = (phi <= Mathf.PI ? phi : 2f * Mathf.PI - phi) / Mathf.PI;
                return new SwingSculpt.Vtx { w = TailW(along), part = PTail, q = new Vector4(along, round, 0f, 0f), flow = (t1 - t0).normalized, fur = 0.04f };
            };
            // The last piece. When the builder ends, Making goes on to make the mesh.
            foreach (int _ in SwingSculpt.Loft(bd, tail, tailRings, 12, 0.1f, tailAttr, 28)) yield return 0;
        }

        /// <summary>The bear's nose pad: 1 on it, fading to 0 around it (head-local point).</summary>
        private static float BearNose(Vector3 l)
        {
            // A frame centred on the nose pad and rotated 30 degrees about x. It matches the nose
            // ellipsoid tilted -30 at nearly the same place.
            Vector3 q = Quaternion.Euler(30f, 0f, 0f) * (l - new Vector3(0f, 0.022f, 0.38f));
            // v is 1 on the boundary of an ellipsoid with radii 0.05, 0.036 and 0.034 in that
            // frame.
            float v = new Vector3(q.x / 0.05f, q.y / 0.036f, q.z / 0.034f).magnitude;
            // Returns 1 inside v 0.85 and 0 beyond 1.1, with a smooth fall between.
            return 1f - SwingSculpt.Smooth(0.85f, 1.1f, v);
        }

        /// <summary>The wolf's skin, in steps: trunk, the four legs with their claws, head, jaw
        /// with teeth, ears and eyes, and tail.</summary>
        private static IEnumerable<int> BuildWolf(Kit kit, SwingSculpt.Builder bd)
        {
            SwingBeastRig.Anatomy K = kit.a;
            Vector3[] bp = kit.bindPos;
            Quaternion[] br = kit.bindRot;
            // The bind head joint for the wolf's head, jaw and eyes.
            Vector3 hj = bp[6];
            var tsegs = TrunkSegs(bp, K);
            var chain = TrunkChain(bp);

            // --- Trunk ---
            SwingSculpt.Shape body = new SwingSculpt.Shape();
            // The wolf trunk is narrower. Its shoulder pieces are tipped 25 degrees.
            body.Ell(new Vector3(0f, 0.57f, 0.17f), new Vector3(0.13f, 0.205f, 0.3f), 0f);
            body.Ell(new Vector3(0f, 0.43f, 0.3f), new Vector3(0.09f, 0.09f, 0.16f), 0.05f);
            for (int side = -1; side <= 1; side += 2)
            {
                body.Ell(new Vector3(0.082f * side, 0.56f, 0.3f), new Vector3(0.06f, 0.17f, 0.095f), Quaternion.Euler(-25f, 0f, 0f), 0.05f);
                body.Ell(new Vector3(0.075f * side, 0.6f, -0.36f), new Vector3(0.07f, 0.14f, 0.13f), 0.05f);
            }
            body.Ell(new Vector3(0f, 0.71f, 0.21f), new Vector3(0.075f, 0.05f, 0.14f), 0.04f);
            body.Ell(new Vector3(0f, 0.645f, -0.12f), new Vector3(0.1f, 0.085f, 0.22f), 0.06f);
            body.Ell(new Vector3(0f, 0.57f, 0f), new Vector3(0.105f, 0.095f, 0.2f), 0.06f);
            body.Ell(new Vector3(0f, 0.64f, -0.37f), new Vector3(0.105f, 0.1f, 0.15f), 0.05f);
            body.Ell(new Vector3(0f, 0.63f, 0.43f), new Vector3(0.15f, 0.18f, 0.14f), 0.06f);
            body.Ell(new Vector3(0f, 0.7f, 0.53f), new Vector3(0.12f, 0.14f, 0.12f), 0.05f);
            body.Ell(new Vector3(0f, 0.78f, 0.61f), new Vector3(0.09f, 0.1f, 0.075f), 0.04f);

            // Trunk rings from z -0.52 to 0.36 with 30 body steps.
            var rs = SpineRings(K, bp, -0.52f, 0.36f, 30, 10, 6, 5);
            SwingSculpt.VAttr trunkAttr = (i, j, phi, p, n) =>
            {
                float round = (phi <= Mathf.PI ? phi : 2f * Mathf.PI - phi) / Mathf.PI;
                SwingSculpt.W4 w = Spread(SwingSculpt.Weigh(p, tsegs, 0.02f), p, chain);
                // ruff rises from z 0.18 to 0.42 and falls by 40% between 0.62 and 0.7.
                float ruff = SwingSculpt.Smooth(0.18f, 0.42f, p.z) * (1f - 0.4f * SwingSculpt.Smooth(0.62f, 0.7f, p.z));
                // Base fur runs from 0.027 on top to 0.017 underneath. The ruff adds up to 0.03,
                // less on the underside.
                float fur = Mathf.Lerp(0.027f, 0.017f, SwingSculpt.Smooth(0.5f, 0.92f, round)) + 0.03f * ruff * (1f - 0.4f * SwingSculpt.Smooth(0.6f, 1f, round));
                return new SwingSculpt.Vtx { w = w, part = PTrunk, q = new Vector4(round, p.z, ruff, 0f), flow = Vector3.back * (1.2f - round) + Vector3.down * (0.9f * round), fur = fur };
            };
            foreach (int _ in SwingSculpt.Loft(bd, body, rs, 30, 0.5f, trunkAttr, 3)) yield return 0;
            yield return 0;

            // --- Legs ---
            for (int leg = 0; leg < 4; leg++)
            {
                bool fore = leg < 2;
                int side = (leg & 1) != 0 ? 1 : -1;
                // The wolf's legs are built as straight columns from top to floor, without the
                // bear's bent paw.
                int lb = SwingBeastRig.LegBone(leg);
                Vector3 top = fore ? bp[lb + 1] : bp[lb];
                Vector3 L(float x, float y, float z) { return top + new Vector3(x * side, y, z); }

                SwingSculpt.Shape shape = new SwingSculpt.Shape();
                float toe = fore ? K.ToeF : K.ToeH;
                float floor;
                if (fore)
                {
                    float elbow = -K.Hum;
                    // The wrist is Hum+Rad below the top, and the pastern one metacarpal length
                    // lower again.
                    float wrist = -(K.Hum + K.Rad);
                    float pastern = wrist - K.Mc;
                    shape.Ell(L(0f, -0.08f, 0f), new Vector3(0.05f, 0.11f, 0.06f), 0f);
                    shape.Ell(L(0f, -0.12f, -0.035f), new Vector3(0.043f, 0.08f, 0.045f), 0.03f);
                    shape.Ell(L(0f, elbow, -0.035f), new Vector3(0.028f, 0.028f, 0.028f), 0.02f);
                    shape.Ell(L(0f, elbow - 0.06f, 0.005f), new Vector3(0.034f, 0.07f, 0.034f), 0.03f);
                    shape.Rod(L(0f, elbow - 0.02f, 0f), 0.034f, L(0f, wrist, 0f), 0.021f, 0.03f);
                    shape.Ell(L(0f, wrist, 0f), new Vector3(0.024f, 0.02f, 0.024f), 0.015f);
                    shape.Rod(L(0f, wrist, 0f), 0.021f, L(0f, pastern, 0.003f), 0.02f, 0.015f);
                    shape.Ell(L(0f, pastern - 0.025f, 0.006f), new Vector3(0.033f, 0.036f, 0.027f), 0.015f);
                    // The floor is toe below the pastern, so the toe length is taken vertically
                    // here.
                    floor = pastern - toe;
                }
                else
                {
                    float knee = -K.Fem;
                    // The hock is Fem+Tib below the top, and the pastern one metatarsal length
                    // below the hock.
                    float hock = -(K.Fem + K.Tib);
                    float pastern = hock - K.Mt;
                    shape.Ell(L(0f, -0.08f, 0.01f), new Vector3(0.065f, 0.14f, 0.1f), 0f);
                    shape.Ell(L(0f, -0.12f, -0.06f), new Vector3(0.055f, 0.12f, 0.06f), 0.04f);
                    shape.Ell(L(0f, knee, 0.03f), new Vector3(0.03f, 0.03f, 0.03f), 0.02f);
                    shape.Ell(L(0f, knee - 0.08f, -0.015f), new Vector3(0.036f, 0.09f, 0.04f), 0.03f);
                    shape.Rod(L(0f, knee - 0.03f, 0f), 0.03f, L(0f, hock, 0f), 0.02f, 0.03f);
                    // A thin rod behind the hock, from 0.1 above it down to it.
                    shape.Rod(L(0f, hock + 0.1f, -0.033f), 0.012f, L(0f, hock, -0.035f), 0.011f, 0.02f);
                    shape.Ell(L(0f, hock, -0.02f), new Vector3(0.022f, 0.025f, 0.028f), 0.015f);
                    shape.Rod(L(0f, hock, 0f), 0.019f, L(0f, pastern, 0.002f), 0.018f, 0.015f);
                    shape.Ell(L(0f, pastern - 0.025f, 0.005f), new Vector3(0.03f, 0.033f, 0.026f), 0.015f);
                    // The hind floor, found the same way as the fore floor.
                    floor = pastern - toe;
                }
                // Straight rings from just under the top to 0.004 above the floor, with up facing
                // forward.
                var legRings = SwingSculpt.Along(L(0f, -0.02f, 0f), L(0f, floor + 0.004f, 0f), Vector3.forward, fore ? 30 : 34, 4, 4);
                SwingSculpt.Seg[] segs = LegSegs(bp, br, leg, toe);
                float l12 = fore ? K.Hum + K.Rad : K.Fem + K.Tib;
                SwingSculpt.VAttr legAttr = (i, j, phi, p, n) =>
                {
                    float depth = top.y - p.y;
                    SwingSculpt.W4 w = SwingSculpt.Weigh(p, segs, 0.015f);
                    float round = (phi <= Mathf.PI ? phi : 2f * Mathf.PI - phi) / Mathf.PI;
                    // A pad is any vertex deeper than the full leg length less 0.005 that is on
                    // the lower side of the ring (round over 0.6).
                    bool pad = depth > l12 + (fore ? K.Mc : K.Mt) - 0.005f && round > 0.6f;
                    // high fades between depths 0.07 and 0.27.
                    float high = 1f - SwingSculpt.Smooth(0.07f, 0.27f, depth);
                    // Fur shortens from 0.024 to 0.009 down the upper leg.
                    float fur = Mathf.Lerp(0.024f, 0.009f, SwingSculpt.Smooth(0.06f, 0.24f, depth));
                    return new SwingSculpt.Vtx { w = w, part = pad ? PPad : fore ? PFore : PHind, q = new Vector4(round, high, depth, 0f), flow = Vector3.down + Vector3.back * 0.25f, fur = pad ? 0f : fur };
                };
                foreach (int _ in SwingSculpt.Loft(bd, shape, legRings, 16, 0.2f, legAttr, lb)) yield return 0;

                // Claws, four per paw.
                for (int c = 0; c < 4; c++)
                {
                    // Four claws centred on the leg, 0.016 apart: -0.024, -0.008, 0.008 and 0.024.
                    float across = (c - 1.5f) * 0.016f;
                    Vector3 root = L(across, floor + 0.012f, 0.01f);
                    // Fully weighted to the paw: lb+4 for fore legs, lb+3 for hind legs.
                    SwingSculpt.Vtx cv = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(lb + (fore ? 4 : 3)), part = PClaw, flow = Vector3.down };
                    // Each claw hangs 0.018 straight down from 0.012 above the floor.
                    SwingSculpt.Strand(bd, root, root + Vector3.down * 0.018f, 0.0045f, 0.001f, Vector3.back, 0.006f, 5, cv, lb);
                }
                yield return 0;
            }

            // --- Head ---
            Vector3[] eyeAt = new Vector3[2];
            Vector3[] eyeN = new Vector3[2];
            Vector3 H(float x, float y, float z) { return hj + new Vector3(x, y, z); }
            SwingSculpt.Shape skull = new SwingSculpt.Shape();
            // A smaller skull. The head offsets below are all in the wolf's scale.
            skull.Ell(H(0f, 0.03f, 0.04f), new Vector3(0.056f, 0.058f, 0.085f), 0f);
            skull.Ell(H(0f, 0.018f, -0.002f), new Vector3(0.048f, 0.055f, 0.05f), 0.03f);
            for (int side = -1; side <= 1; side += 2)
            {
                skull.Ell(H(0.04f * side, -0.004f, 0.088f), new Vector3(0.032f, 0.036f, 0.06f), 0.03f);
                skull.Ell(H(0.05f * side, -0.012f, 0.025f), new Vector3(0.028f, 0.045f, 0.04f), 0.035f);
                skull.Ell(H(0.028f * side, 0.056f, 0.122f), new Vector3(0.022f, 0.014f, 0.022f), 0.015f);
            }
            skull.Ell(H(0f, 0.058f, 0.095f), new Vector3(0.045f, 0.03f, 0.05f), 0.025f);
            // The muzzle rod tapers from 0.035 to 0.019.
            skull.Rod(H(0f, 0.014f, 0.125f), 0.035f, H(0f, 0.002f, 0.262f), 0.019f, 0.03f);          // muzzle
            skull.Ell(H(0f, 0.03f, 0.19f), new Vector3(0.023f, 0.016f, 0.08f), 0.02f);
            for (int side = -1; side <= 1; side += 2)
                skull.Ell(H(0.017f * side, -0.022f, 0.19f), new Vector3(0.015f, 0.015f, 0.06f), 0.015f);
            skull.Ell(H(0f, 0.01f, 0.27f), new Vector3(0.0175f, 0.013f, 0.013f), Quaternion.Euler(-25f, 0f, 0f), 0.01f);   // nose
            for (int side = -1, e = 0; side <= 1; side += 2, e++)
                eyeAt[e] = OnSkin(skull, H(0.01f * side, 0.035f, 0.1f), new Vector3(0.52f * side, 0.12f, 0.85f), out eyeN[e]);
            for (int side = -1; side <= 1; side += 2)                                                // nostrils
                skull.Dent(H(0.008f * side, 0.006f, 0.283f), new Vector3(0.005f, 0.0035f, 0.006f), Quaternion.Euler(-25f, 25f * side, 0f), 0.003f);
            for (int e = 0; e < 2; e++)                                                              // eye sockets
            {
                float sgn = e != 0 ? 1f : -1f;
                // The sockets are turned 20 degrees and rolled 12 degrees, mirrored by sgn.
                skull.Dent(eyeAt[e], new Vector3(0.014f, 0.009f, 0.01f), Quaternion.Euler(0f, 20f * sgn, 12f * sgn), 0.005f);
            }
            // The right eye's offset, as for the bear.
            kit.eye = eyeAt[1] - hj;
            var headRings = SwingSculpt.Along(H(0f, 0.025f, -0.04f), H(0f, 0.008f, 0.272f), Vector3.up, 32, 6, 5);
            SwingSculpt.VAttr headAttr = (i, j, phi, p, n) =>
            {
                Vector3 l = p - hj;
                float ax = Mathf.Abs(l.x);
                SwingSculpt.W4 w = default(SwingSculpt.W4);
                // The head-to-neck blend runs from l.z 0.01 back to -0.04, with the same 0.6 share
                // to neck 2.
                float neckward = SwingSculpt.Smooth(0.01f, -0.04f, l.z);
                w.Add(6, 1f - 0.6f * neckward);
                w.Add(5, 0.6f * neckward);
                // The bare strip under the muzzle is narrower, under 0.01 from the middle.
                bool bare = n.y < -0.6f && l.z > 0.13f && l.z < 0.25f && ax < 0.01f && l.y < -0.012f;
                float eyeD = Mathf.Min((p - eyeAt[0]).magnitude, (p - eyeAt[1]).magnitude);
                // The cheek mask: wide of 0.035 to 0.065, behind z 0.1 and below y 0.04.
                float cheek = SwingSculpt.Smooth(0.035f, 0.065f, ax) * SwingSculpt.Smooth(0.1f, 0.04f, l.z) * SwingSculpt.Smooth(0.04f, -0.01f, l.y);
                float fur = Mathf.Lerp(0.014f, 0.008f, SwingSculpt.Smooth(0.06f, 0.12f, l.z));
                // Fades to 0.004 toward the muzzle's front.
                fur = Mathf.Lerp(fur, 0.004f, SwingSculpt.Smooth(0.13f, 0.2f, l.z));
                // The cheek tufts reach 0.034.
                fur = Mathf.Lerp(fur, 0.034f, cheek);
                // Fur is zero near the eyes, on the nose pad and on the bare strip.
                fur *= SwingSculpt.Smooth(0.011f, 0.026f, eyeD) * (1f - WolfNose(l)) * (bare ? 0f : 1f);
                Vector3 outward = new Vector3(Mathf.Sign(l.x), 0f, 0f);
                Vector3 flow = Vector3.back + Vector3.down * 0.3f * SwingSculpt.Smooth(0f, 0.05f, ax) + outward * 0.25f * SwingSculpt.Smooth(0.02f, 0.06f, ax);
                // On the cheeks, the flow turns outward, back and down with the mask's strength.
                flow = Vector3.Lerp(flow, outward * 0.8f + Vector3.back * 0.6f + Vector3.down * 0.5f, cheek);
                return new SwingSculpt.Vtx { w = w, part = PHead, q = new Vector4(l.x, l.y, l.z, bare ? 1f : 0f), flow = flow, fur = fur };
            };
            foreach (int _ in SwingSculpt.Loft(bd, skull, headRings, 34, 0.25f, headAttr, 6)) yield return 0;
            yield return 0;

            // --- Jaw ---
            Vector3 hinge = bp[7];
            SwingSculpt.Shape jaw = new SwingSculpt.Shape();
            // A single tapered rod forms the wolf's jaw.
            jaw.Rod(hinge + new Vector3(0f, 0f, 0.01f), 0.03f, hinge + new Vector3(0f, -0.006f, 0.2f), 0.015f, 0.02f);
            var jawRings = SwingSculpt.Along(hinge + new Vector3(0f, -0.002f, -0.012f), hinge + new Vector3(0f, -0.006f, 0.208f), Vector3.up, 18, 4, 4);
            SwingSculpt.VAttr jawAttr = (i, j, phi, p, n) =>
            {
                Vector3 l = p - hj;
                // A tongue strip narrower than the bear's and starting 0.03 ahead of the hinge.
                bool tongue = n.y > 0.55f && Mathf.Abs(p.x) < 0.014f && p.z - hinge.z > 0.03f;
                float fur = tongue ? 0f : Mathf.Lerp(0.012f, 0.004f, SwingSculpt.Smooth(0.03f, 0.15f, p.z - hinge.z));
                return new SwingSculpt.Vtx { w = SwingSculpt.W4.One(7), part = PJaw, q = new Vector4(l.x, l.y, l.z, tongue ? 1f : 0f), flow = Vector3.back + Vector3.down * 0.2f, fur = fur };
            };
            foreach (int _ in SwingSculpt.Loft(bd, jaw, jawRings, 18, 0.1f, jawAttr, 7)) yield return 0;

            // Fangs, upper and lower.
            for (int side = -1; side <= 1; side += 2)
            {
                SwingSculpt.Vtx upper = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(6), part = PTooth, flow = Vector3.down };
                // Upper fangs are placed from the head joint and lower fangs from the hinge,
                // weighted as for the bear.
                Vector3 u0 = hj + new Vector3(0.016f * side, -0.03f, 0.235f);
                SwingSculpt.Strand(bd, u0, u0 + new Vector3(0f, -0.02f, 0.002f), 0.0045f, 0.001f, Vector3.back, 0.003f, 6, upper, 6);
                SwingSculpt.Vtx lower = new SwingSculpt.Vtx { w = SwingSculpt.W4.One(7), part = PTooth, flow = Vector3.up };
                Vector3 l0 = hinge + new Vector3(0.013f * side, 0.002f, 0.175f);
                SwingSculpt.Strand(bd, l0, l0 + new Vector3(0f, 0.02f, 0.003f), 0.004f, 0.001f, Vector3.back, 0.003f, 6, lower, 7);
            }

            // --- Ears ---
            for (int side = -1; side <= 1; side += 2)
            {
                // Bone 9 on the right and bone 8 on the left, as for the bear.
                int eb = side >= 0 ? 9 : 8;
                Vector3 en;
                // The ray leans slightly backward, and the ear is set 0.02 out from the skull.
                Vector3 at = OnSkin(skull, hj + new Vector3(0.02f * side, 0.05f, 0.02f), new Vector3(0.62f * side, 0.78f, -0.1f), out en) + en * 0.02f;
                Quaternion eq = Quaternion.Euler(-8f, side * 14f, side * -24f);
                Vector3 eup = eq * Vector3.up;
                // Ear fur is 0.008 or 0.009 by face and thins by up to 60% toward the tip as u.y
                // rises.
                SwingSculpt.Egg(bd, at, eq, new Vector3(0.037f, 0.032f, 0.011f), 10, 14, 0.6f, 0.85f,
                    (u, p) => new SwingSculpt.Vtx { w = SwingSculpt.W4.One(eb), part = PEar, q = new Vector4(u.x, u.y * 0.5f + 0.5f, u.z > 0f ? 1f : 0f, 0f), flow = eup, fur = (u.z > 0f ? 0.008f : 0.009f) * (1f - 0.6f * SwingSculpt.Smooth(0.4f, 0.9f, u.y)) },
                    eb);
            }

            // --- Eyes ---
            for (int side = -1; side <= 1; side += 2)
            {
                int e = side >= 0 ? 1 : 0;
                Vector3 en = eyeN[e];
                Vector3 at = eyeAt[e] - en * 0.003f;
                Vector3 look = Vector3.Lerp(en, new Vector3(0.45f * side, 0.1f, 1f).normalized, 0.5f);
                // Each eye gets an extra 12 degree roll about its gaze, mirrored by side.
                Quaternion eq = Quaternion.LookRotation(look.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, side * 12f);
                SwingSculpt.Egg(bd, at, eq, new Vector3(0.012f, 0.0078f, 0.007f), 8, 14, 0f, 0f,
                    (u, p) => new SwingSculpt.Vtx { w = SwingSculpt.W4.One(6), part = PEye, q = new Vector4(u.x, u.y, 0f, 0f), flow = Vector3.back, fur = 0f },
                    6);
            }
            yield return 0;

            // --- Tail ---
            Vector3 t0 = bp[28];
            // The tail's line is the direction from tail 1 to tail 2. It runs straight for
            // TailLen.
            Vector3 dir = (bp[29] - bp[28]).normalized;
            Vector3 end = t0 + dir * K.TailLen;
            // A tapered rod plus a long ellipsoid centred at 45% along. Its half-length of 0.32
            // TailLen gives the bushy middle.
            SwingSculpt.Shape tail = new SwingSculpt.Shape().Rod(t0, 0.03f, end, 0.014f, 0.01f)
                .Ell(t0 + dir * (K.TailLen * 0.45f), new Vector3(0.034f, 0.034f, K.TailLen * 0.32f), Quaternion.LookRotation(dir, Vector3.up), 0.03f);
            // Rings run from 0.01 before the root to 0.012 past the end, with up perpendicular to
            // the tail line.
            var tailRings = SwingSculpt.Along(t0 - dir * 0.01f, end + dir * 0.012f, Vector3.ProjectOnPlane(Vector3.up, dir).normalized, 30, 3, 4);
            SwingSculpt.VAttr tailAttr = (i, j, phi, p, n) =>
            {
                // The fraction along TailLen, clamped to 0..1.
                float along = Mathf.Clamp01(Vector3.Dot(p - t0, dir) / K.TailLen);
                float round = (phi <= Mathf.PI ? phi : 2f * Mathf.PI - phi) / Mathf.PI;
                // Fur grows from 0.042 to 0.06 over the first half, then halves in the last 15%.
                // Example: at along 1 it is 0.03.
                float fur = Mathf.Lerp(0.042f, 0.06f, SwingSculpt.Smooth(0f, 0.5f, along)) * (1f - 0.5f * SwingSculpt.Smooth(0.85f, 1f, along));
                return new SwingSculpt.Vtx { w = TailW(along), part = PTail, q = new Vector4(along, round, 0f, 0f), flow = dir, fur = fur };
            };
            foreach (int _ in SwingSculpt.Loft(bd, tail, tailRings, 14, 0.1f, tailAttr, 28)) yield return 0;
        }

        /// <summary>The wolf's nose pad: 1 on it, fading to 0 around it (head-local point).</summary>
        private static float WolfNose(Vector3 l)
        {
            // A nose frame tilted 25 degrees about x, centred at the wolf nose's head-local place.
            Vector3 q = Quaternion.Euler(25f, 0f, 0f) * (l - new Vector3(0f, 0.01f, 0.27f));
            // v is 1 on an ellipsoid with radii 0.021, 0.0165 and 0.0165.
            float v = new Vector3(q.x / 0.021f, q.y / 0.0165f, q.z / 0.0165f).magnitude;
            // The same fall from 1 to 0 between v 0.85 and 1.1 as the bear's nose.
            return 1f - SwingSculpt.Smooth(0.85f, 1.1f, v);
        }
    }

}
