/*
 * Builds and drives a cat's skinned body. For each kind, a shared kit (mesh, materials, bind pose,
 * hit capsules and tints) is generated once. Rings of rays are cast out to a signed-distance
 * shape, and each vertex is weighted to up to four of 43 bones. Kits are cached in static arrays
 * by kind: Warm advances a build in time slices, and KitOf finishes any pending build
 * synchronously. Each instance owns its bone transforms and renderer, Apply copies a rig pose onto
 * them, and Hit, Nearest and Surface query the kit's capsules on the posed bones. Fresh clears the
 * static caches.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    /// <summary>
    /// A big cat's skinned body: a procedurally lofted, furred mesh on the
    /// 43-bone rig, plus capsules for hit, distance and surface queries.
    /// Meshes are built once per kind (optionally in time slices) and shared.
    /// </summary>
    internal sealed class SwingBigCatBody
    {
        /// <summary>
        /// Bone count. Every per-bone array here, the bind pose arrays and the bind matrices share
        /// this length.
        /// </summary>
        private const int R = 43;

        /// <summary>
        /// Bone order defines the index used everywhere else: 3 is chest, 6 head, 7 jaw, 8/9 ears,
        /// 10/11 eyes, 12–16 and 17–21 the fore legs, 22–25 and 26–29 the hind legs, 30–37 the tail
        /// and 38–42 extra spine and neck bones. The hard-coded numbers in the weights, capsules
        /// and joints depend on this order.
        /// </summary>
        private static readonly string[] BoneNames =
        {
            "root", "pelvis", "loin", "chest", "neck 1", "neck 2", "head", "jaw",
            "ear L", "ear R", "eye L", "eye R",
            "blade L", "humerus L", "forearm L", "metacarpus L", "forepaw L",
            "blade R", "humerus R", "forearm R", "metacarpus R", "forepaw R",
            "femur L", "tibia L", "metatarsus L", "hind paw L",
            "femur R", "tibia R", "metatarsus R", "hind paw R",
            "tail 1", "tail 2", "tail 3", "tail 4", "tail 5", "tail 6", "tail 7", "tail 8",
            "spine 1", "spine 2", "spine 4", "spine 5", "neck mid"
        };

        // ------------------------------------------------------------ Description

        public SwingBigCatRig.Anatomy Anatomy { get { return _kit.a; } }

        /// <summary>Kit unit of the house cat: its mesh and bind pose are scaled by this.</summary>
        public const float HouseUnit = 0.264f;

        /// <summary>Fur length factor applied when a kit is rescaled to its unit.</summary>
        private const float HouseFur = 0.4f;

        // ------------------------------------------------------------ Hit zones

        public const int ZHead = 0;
        /// <summary>
        /// Zone values run 0 to 8. The four leg zones are consecutive in LF, RF, LH, RH order, so
        /// Build picks a leg's zone as ZLegLF plus the leg loop index.
        /// </summary>
        public const int ZNeck = 1;
        public const int ZChest = 2;
        public const int ZBelly = 3;
        public const int ZLegLF = 4;
        public const int ZLegRF = 5;
        public const int ZLegLH = 6;
        public const int ZLegRH = 7;
        public const int ZTail = 8;

        /// <summary>Counts ray marches that started outside their shape.</summary>
        public static int Misses;

        /// <summary>
        /// Shaders are looked up lazily and cached across all kits. Unlike the kits, they are not
        /// cleared by Fresh.
        /// </summary>
        private static Shader _std;
        private static Shader _coatSh;
        private static Shader _furSh;
        /// <summary>
        /// Keeps the "plain coats" warning to a single log no matter how many kits fall back to the
        /// Standard shader.
        /// </summary>
        private static bool _warned;

        // Height of the back line (in trunk units) along the normalized body length.
        private static float BackLine(float zl) { return zl < -0.3f ? Mathf.Lerp(0.81f, 0.78f, Mathf.InverseLerp(-0.66f, -0.3f, zl)) : (zl < 0.3f ? 0.78f : (zl < 0.62f ? Mathf.Lerp(0.78f, 0.85f, Mathf.InverseLerp(0.3f, 0.62f, zl)) : 0.85f)); }

        // ------------------------------------------------------------ Instance

        private readonly Transform _root;
        /// <summary>
        /// Parent of the bone transforms and a sibling of _root under the same parent. Apply and
        /// Put divide out its lossy scale when setting bone scales.
        /// </summary>
        private readonly Transform _rigT;  // 43 bones
        /// <summary>
        /// Renderer added in the constructor. All members check it for null because Dispose
        /// destroys its object.
        /// </summary>
        private readonly SkinnedMeshRenderer _smr;
        /// <summary>
        /// The kit is shared by every instance of the same kind. Nothing here writes to it after it
        /// is built, so per-instance changes must go through bones or materials.
        /// </summary>
        private readonly Kit _kit;
        /// <summary>The size multiplier the bones carry.</summary>
        private readonly float _s;

        /// <summary>
        /// Handed to the renderer as its bone list, so an index here equals the bone index stored
        /// in the mesh's bone weights.
        /// </summary>
        public readonly Transform[] bones = new Transform[43];

        /// <summary>Muscle layer driven from the same bones.</summary>
        private SwingMuscles.Body _mus;

        /// <summary>
        /// Visibility requested through Show. Shown also requires the renderer to exist and be
        /// enabled.
        /// </summary>
        private bool _shown = true;

        /// <summary>
        /// The kit is fetched first and may be built on the spot if Warm has not finished it, which
        /// stalls this call. The bones are created before the renderer because the renderer's bone
        /// list and root bone refer to them. The muscle layer attaches last, once bones and mesh
        /// are set.
        /// </summary>
        public SwingBigCatBody(Transform parent, SwingBigCat.Kind kind, float size)
        {
            // Size is kept so Apply, Put and the capsule queries can scale bone transforms and
            // capsule radii the same way.
            _s = size;
            _kit = KitOf(kind);
            _root = new GameObject("Body").transform;
            _root.SetParent(parent, false);
            _rigT = new GameObject("Bones").transform;
            _rigT.SetParent(parent, false);
            // One transform per bone, named from BoneNames, all flat under _rigT rather than
            // nested in a hierarchy. Each bone is posed independently in world space.
            for (int b = 0; b < R; b++)
            {
                var t = new GameObject(BoneNames[b]).transform;
                t.SetParent(_rigT, false);
                // World-space placement: until Apply runs, bones sit at the kit's bind pose times
                // size around the world origin, not around the parent.
                t.SetPositionAndRotation(_kit.bindPos[b] * size, _kit.bindRot[b]);
                // The bone's scale carries the cat's size, so the mesh, which is modelled at kit
                // scale, is scaled by size when skinned. Apply later rewrites this with the
                // parent's scale divided out.
                t.localScale = Vector3.one * size;
                bones[b] = t;
            }
            _smr = _root.gameObject.AddComponent<SkinnedMeshRenderer>();
            _smr.sharedMesh = _kit.mesh;
            _smr.bones = bones;
            _smr.rootBone = bones[0];
            _smr.sharedMaterials = _kit.mats;
            // Four influences per vertex, matching the four slots a W4 weight set can hold.
            _smr.quality = SkinQuality.Bone4;
            // With off-screen updates off, culling uses the fixed localBounds from the kit, sized
            // in Finish from the anatomy, instead of recomputed skinned bounds.
            _smr.updateWhenOffscreen = false;
            _smr.localBounds = _kit.bounds;
            _smr.shadowCastingMode = ShadowCastingMode.On;
            _smr.receiveShadows = true;
            // Sets the global fur shell count before the first frame renders. The call returns at
            // once if the quality level has already been seen.
            FurQuality();
            _mus = SwingMuscles.Attach(_smr, bones,
                kind == SwingBigCat.Kind.House ? SwingMuscles.Plan.HouseCat : SwingMuscles.Plan.BigCat);
        }

        /// <summary>The muscle layer attached to this body.</summary>
        public SwingMuscles.Body Muscles { get { return _mus; } }

        /// <summary>
        /// Pose the bones from the rig, taken through <paramref name="frame"/> when given.
        /// </summary>
        public void Apply(SwingBigCatRig rig, Transform frame)
        {
            // The inverse parent scale is computed once per call. Any axis at or below 1e-5 uses 1
            // instead, so a zero-scaled parent does not produce infinite bone scales.
            Vector3 ls = _rigT.lossyScale;
            float ix = ls.x > 1e-5f ? 1f / ls.x : 1f;
            float iy = ls.y > 1e-5f ? 1f / ls.y : 1f;
            float iz = ls.z > 1e-5f ? 1f / ls.z : 1f;

            for (int b = 0; b < R; b++)
            {
                // Rig positions and rotations are taken as world values, or as values in frame's
                // local space when frame is given.
                Vector3 w = rig.pos[b];
                Quaternion r = rig.rot[b];
                if (frame != null)
                {
                    w = frame.TransformPoint(w);
                    r = frame.rotation * r;
                }
                var t = bones[b];
                // World pose is set directly, so the bones follow the rig whatever the parent's
                // rotation or position.
                t.SetPositionAndRotation(w, r);
                // Undo the parent's scale: bones carry the cat size times the rig's scale.
                Vector3 s = rig.scl[b];
                // Bone scale = size × rig scale ÷ parent scale, so the world scale comes out as
                // size × rig scale. Example: parent scale 2, size 1.5, rig scale 1 gives local
                // 0.75 and world 1.5. This is exact only for a parent without skewing
                // rotation-scale combinations.
                t.localScale = new Vector3(_s * s.x * ix, _s * s.y * iy, _s * s.z * iz);
            }
            // The quality level may have changed since the last frame.
            FurQuality();
            // The muscle layer updates after all bones are posed, so it reads this frame's bone
            // transforms.
            if (_mus != null) _mus.Cat(rig, frame);
        }

        /// <summary>Show or hide the renderer.</summary>
        public void Show(bool on) { _shown = on; if (_smr != null) _smr.enabled = on; }

        /// <summary>
        /// Exposed for callers that need culling, material or bounds access. It is null after
        /// Dispose.
        /// </summary>
        public SkinnedMeshRenderer Renderer { get { return _smr; } }

        // -------------------------------------------------- Bind pose and materials

        public Vector3 BindOf(int i) { return _kit.bindPos[i]; }
        /// <summary>
        /// Bind pose values are in kit units (already multiplied by the kit's unit for the house
        /// cat), not multiplied by this instance's size.
        /// </summary>
        public Quaternion BindRotOf(int i) { return _kit.bindRot[i]; }
        /// <summary>
        /// 1 for the big cats, and HouseUnit for the house cat after HouseCat ran.
        /// </summary>
        public float Unit { get { return _kit.unit; } }

        /// <summary>Replace the renderer's materials.</summary>
        public void Dress(Material[] mats)
        {
            // Null or empty arrays are ignored, leaving the current materials in place rather than
            // clearing them.
            if (_smr != null && mats != null && mats.Length > 0) _smr.sharedMaterials = mats;
        }

        /// <summary>Place one bone directly in world space.</summary>
        public void Put(int i, Vector3 p, Quaternion q, Vector3 scl)
        {
            // Same scale rule as Apply: size × requested scale ÷ parent scale, with a guard for
            // near-zero parent axes. Unlike Apply, it neither refreshes fur quality nor updates
            // the muscles.
            var t = bones[i];
            t.SetPositionAndRotation(p, q);
            Vector3 ls = _rigT.lossyScale;
            float ix = ls.x > 1e-5f ? 1f / ls.x : 1f;
            float iy = ls.y > 1e-5f ? 1f / ls.y : 1f;
            float iz = ls.z > 1e-5f ? 1f / ls.z : 1f;
            t.localScale = new Vector3(_s * scl.x * ix, _s * scl.y * iy, _s * scl.z * iz);
        }

        /// <summary>
        /// Public entry to the fur quality check, for callers that change the quality level while
        /// no body is applying poses.
        /// </summary>
        public static void FurNow()
        {
            FurQuality();
        }

        /// <summary>A fresh set of house-cat materials in the given colours.</summary>
        public static Material[] HouseCoat(string name, Color fur, Color back, Color pale, Color ink, Color iris, Color nose, bool striped)
        {
            // Gets its materials from Materials on the house kit, which builds that kit first if
            // it is not ready. The fields below are written into each returned material.
            Material[] mats = Materials(KitOf(SwingBigCat.Kind.House));
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                // Skips empty slots rather than failing, since the array may come from a combining
                // helper.
                if (m == null) continue;
                // Slot 0 is named as the coat and every later slot as fur, numbered by its index.
                m.name = "House cat " + name + (i == 0 ? " coat" : " fur " + i);
                m.color = fur;
                // The Standard fallback material lacks the coat shader's properties. It keeps only
                // the name and base colour set above.
                if (!m.HasProperty("_Kind")) continue;
                // Uses the same pattern codes as Materials: 2 for stripes (as for the tiger) and 0
                // for plain; the lioness value 1 is never chosen here.
                m.SetFloat("_Kind", striped ? 2f : 0f);
                m.SetColor("_Fur", fur);
                m.SetColor("_FurBack", back);
                m.SetColor("_Pale", pale);
                m.SetColor("_Ink", ink);
                // The lip colour is halfway between the ink colour and a fixed dark brown.
                m.SetColor("_Lip", Color.Lerp(ink, new Color(0.1f, 0.07f, 0.07f), 0.5f));
                m.SetColor("_Nose", nose);
                m.SetColor("_Iris", iris);
                m.SetColor("_Mouth", new Color(0.55f, 0.24f, 0.26f));
                m.SetColor("_Tongue", new Color(0.8f, 0.45f, 0.47f));
                m.SetColor("_Tooth", new Color(0.95f, 0.93f, 0.88f));
                m.SetFloat("_Shine", 0.06f);
            }
            return mats;
        }

        // -------------------------------------------------- Wound joints

        /// <summary>The joint segment (indices into <see cref="ReadJoints"/>) a bone belongs to.</summary>
        public static bool GoreSeg(int bone, out int a, out int b, out bool trunk)
        {
            // Outputs are preset to "no segment", so a false return leaves a and b at -1.
            trunk = false;
            a = b = -1;
            // Trunk and neck bones map straight to fixed joint pairs. The blades (12, 17) count as
            // trunk and join chest to neck. Every head bone (5–11) maps to neck-to-skull, segment
            // 3–4.
            switch (bone)
            {
                case 0: case 1: case 38: case 39:
                    a = 0; b = 1; trunk = true; return true;
                case 2: case 40: case 41:
                    a = 1; b = 2; trunk = true; return true;
                case 3: case 12: case 17:
                    a = 2; b = 3; trunk = true; return true;
                case 4: case 42:
                    a = 2; b = 3; return true;
                case 5: case 6: case 7: case 8: case 9: case 10: case 11:
                    a = 3; b = 4; return true;
            }
            // Limb joints follow ReadJoints' layout: fore legs use joints 5–8 (left) and 9–12
            // (right), hind legs 13–16 and 17–20.
            for (int side = 0; side < 2; side++)
            {
                int foreJoint = side == 0 ? 5 : 9;
                int foreBone = side == 0 ? 12 : 17;
                // Bones after the blade map to consecutive joint pairs, and the paw shares the
                // last pair. Example: left forearm 14 gives k=1, segment 6–7; forepaw 16 gives
                // k=min(3,2)=2, segment 7–8.
                if (bone > foreBone && bone <= foreBone + 4)
                {
                    int k = Mathf.Min(bone - foreBone - 1, 2);
                    a = foreJoint + k;
                    b = foreJoint + k + 1;
                    return true;
                }
                int hindJoint = side == 0 ? 13 : 17;
                int hindBone = side == 0 ? 22 : 26;
                // The femur starts the run directly. Example: right tibia 27 gives k=1, segment
                // 18–19; right hind paw 29 is clamped to k=2, segment 19–20.
                if (bone >= hindBone && bone <= hindBone + 3)
                {
                    int k = Mathf.Min(bone - hindBone, 2);
                    a = hindJoint + k;
                    b = hindJoint + k + 1;
                    return true;
                }
            }
            // Tail bones 30–33 map to segment 21–22 (tail 1 to tail 5) and bones 34–37 to 22–23
            // (tail 5 to tail 8).
            if (bone >= 30 && bone < 38)
            {
                bool root = bone - 30 < 4;
                a = root ? 21 : 22;
                b = root ? 22 : 23;
                return true;
            }
            // Reached only for indices outside 0–42, since every bone in range has a case above.
            return false;
        }

        /// <summary>World positions of the 24 wound joints.</summary>
        public static void ReadJoints(Transform[] b, Vector3 skull, Vector3[] n)
        {
            // n needs room for 24 entries. b must be ordered like BoneNames, and skull is a point
            // in the head bone's local space, so joint 4 follows the head's rotation and scale.
            n[0] = b[1].position;
            n[1] = b[2].position;
            n[2] = b[3].position;
            n[3] = b[5].position;
            n[4] = b[6].TransformPoint(skull);
            for (int side = 0; side < 2; side++)
            {
                int foreJoint = side == 0 ? 5 : 9;
                // The first limb joint here is the humerus (13/18), not the blade. That is why
                // GoreSeg tests fore bones with a strict "greater than blade" bound.
                int foreBone = side == 0 ? 13 : 18;
                for (int k = 0; k < 4; k++) n[foreJoint + k] = b[foreBone + k].position;
                int hindJoint = side == 0 ? 13 : 17;
                int hindBone = side == 0 ? 22 : 26;
                for (int k = 0; k < 4; k++) n[hindJoint + k] = b[hindBone + k].position;
            }
            // The tail is represented only by its root, bone 34 (tail 5) and the tip bone 37.
            n[21] = b[30].position;
            n[22] = b[34].position;
            n[23] = b[37].position;
        }

        public bool Shown { get { return _shown && _smr != null && _smr.enabled; } }

        public void Dispose()
        {
            // Destroys both instance hierarchies, which removes the renderer and bones. The shared
            // kit mesh and materials are left alone because other instances use them.
            if (_root != null) Object.Destroy(_root.gameObject);
            if (_rigT != null) Object.Destroy(_rigT.gameObject);
        }

        public Bounds Bounds
        {
            get
            {
                // If the renderer is gone, returns a 1-unit box at the root bone instead of
                // failing.
                if (_smr == null) return new Bounds(bones[0].position, Vector3.one);
                return _smr.bounds;
            }
        }

        // -------------------------------------------------- Fur quality

        private static void FurQuality()
        {
            // Runs every Apply, so it returns early unless the quality level changed or no count
            // has been set yet.
            int level = QualitySettings.GetQualityLevel();
            if (level == _furLevelSeen && _furShellsSet >= 0) return;
            _furLevelSeen = level;
            // Counts the levels above the current one, assuming the highest index is the most
            // detailed.
            int has = QualitySettings.names.Length - 1 - level; // most detail has the highest index
            // 0 levels above gives 8 shells, 1 gives 6, 2 gives 4, 3 gives 2 and 4 or more gives
            // 0. Example: with six quality levels, level 5 gives 8 shells and level 3 gives 4.
            int want = has > 0 ? (has == 3 ? 2 : has == 2 ? 4 : has == 1 ? 6 : 0) : 8;
            // Two levels can map to the same count, so the global is only rewritten when the count
            // actually changes.
            if (want == _furShellsSet) return;
            _furShellsSet = want;
            Shader.SetGlobalFloat("_BigCatFurShells", want);
        }
        /// <summary>
        /// Starts at -1 so the first call always sets the global. Fresh restores both sentinels.
        /// </summary>
        private static int _furShellsSet = -1;
        private static int _furLevelSeen = -2;

        // ------------------------------------------------------------ Point query

        private static Cap C(int a, Vector3 la, int b, Vector3 lb, float r, int zone)
        {
            // Capsule factory. la is in bone a's local space and lb in bone b's, so one capsule
            // can span two bones. r is at unit size.
            return new Cap { a = a, la = la, b = b, lb = lb, r = r, zone = zone };
        }

        /// <summary>
        /// Sweeps a sphere of the given radius along a→b against every kit capsule. It reports the
        /// earliest entry as a fraction t of the segment, plus the zone, entry point, bone and a
        /// surface normal.
        /// </summary>
        public bool Hit(Vector3 a, Vector3 b, float radius,
                        out float t, out int zone, out Vector3 at, out int bone, out Vector3 normal)
        {
            // Defaults for a miss: t stays at MaxValue, zone -1, and bone 3 (chest).
            t = float.MaxValue; zone = -1; at = a; bone = 3; normal = Vector3.up;
            for (int i = 0; i < _kit.caps.Length; i++)
            {
                var c = _kit.caps[i];
                // Endpoints move with the posed bones. TransformPoint includes the bone scale,
                // which already carries size, while the radius is scaled by _s explicitly below.
                Vector3 p = bones[c.a].TransformPoint(c.la);
                Vector3 q = bones[c.b].TransformPoint(c.lb);
                float ts;
                // Inflating the capsule radius by the sphere radius turns the sphere sweep into a
                // ray test against a fatter capsule.
                if (!SegCapsule(a, b, p, q, c.r * _s + radius, out ts)) continue;
                // Keeps only the nearest hit over all capsules, so overlapping capsules resolve to
                // whichever the segment enters first.
                if (ts >= t) continue;
                t = ts;
                zone = c.zone;
                at = a + (b - a) * ts;
                // Reports the capsule's first bone even when the capsule spans into another bone.
                bone = c.a;
                Vector3 d = q - p;
                float v = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(at - p, d) / d.sqrMagnitude) : 0f;
                Vector3 off = at - (p + d * v);
                // The normal points from the closest axis point to the hit point. When the hit
                // lies on the axis (possible when a starts inside), it falls back to facing back
                // along the segment.
                normal = off.sqrMagnitude > 1e-8f ? off.normalized : -(b - a).normalized;
            }
            return zone >= 0;
        }

        /// <summary>
        /// Signed distance from p to the nearest capsule surface, negative inside. Zone and bone
        /// belong to the closest capsule. The defaults (chest zone, chest bone) stand only if there
        /// are no capsules, in which case MaxValue is returned.
        /// </summary>
        public float Nearest(Vector3 p, out int zone, out int bone)
        {
            float best = float.MaxValue; zone = 2; bone = 3;
            for (int i = 0; i < _kit.caps.Length; i++)
            {
                var c = _kit.caps[i];
                Vector3 pa = bones[c.a].TransformPoint(c.la);
                Vector3 d = bones[c.b].TransformPoint(c.lb) - pa;
                // Projects p onto the capsule axis and clamps to the segment, so points past an
                // end measure to that end's sphere. Degenerate axes use the first endpoint.
                float v = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - pa, d) / d.sqrMagnitude) : 0f;
                float dd = (p - (pa + d * v)).magnitude - c.r * _s;
                if (dd < best) { best = dd; zone = c.zone; bone = c.a; }
            }
            return best;
        }

        /// <summary>
        /// Projects p onto the surface of whichever capsule has the smallest signed distance. It
        /// returns p itself and an up normal if there are no capsules.
        /// </summary>
        public Vector3 Surface(Vector3 p, out Vector3 normal)
        {
            float best = float.MaxValue;
            Vector3 onSur = p;
            normal = Vector3.up;
            for (int i = 0; i < _kit.caps.Length; i++)
            {
                var c = _kit.caps[i];
                Vector3 pa = bones[c.a].TransformPoint(c.la);
                Vector3 d = bones[c.b].TransformPoint(c.lb) - pa;
                float v = d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - pa, d) / d.sqrMagnitude) : 0f;
                Vector3 on = pa + d * v;
                Vector3 off = p - on;
                float dd = off.magnitude - c.r * _s;
                if (dd < best)
                {
                    best = dd;
                    // A point exactly on the axis has no outward direction, so up is used and the
                    // surface point lands one radius above the axis.
                    normal = off.sqrMagnitude > 1e-8f ? off.normalized : Vector3.up;
                    onSur = on + normal * c.r * _s;
                }
            }
            return onSur;
        }

        /// <summary>
        /// Entry fraction t in [0,1] of segment a→b into the capsule from p to q with radius r. It
        /// tests the infinite cylinder's side, then both end spheres, and keeps the smallest valid
        /// root. t is 0 when a already lies inside.
        /// </summary>
        private static bool SegCapsule(Vector3 a, Vector3 b, Vector3 p, Vector3 q, float r, out float t)
        {
            t = 0f;
            Vector3 d = b - a;
            float dd = d.sqrMagnitude;
            Vector3 ax = q - p;
            float axLen = ax.magnitude;
            // A zero-length capsule gets an arbitrary up axis with near-zero length, so only the
            // end spheres can register it.
            Vector3 axis = axLen > 1e-6f ? ax / axLen : Vector3.up;
            float t0 = float.MaxValue;

            Vector3 m = a - p;
            // Only the components perpendicular to the axis matter for the side of the cylinder.
            // This gives A·t² + B·t + C = 0 for the distance from the axis reaching r.
            Vector3 dPerp = d - axis * Vector3.Dot(d, axis);
            Vector3 mPerp = m - axis * Vector3.Dot(m, axis);
            float A = dPerp.sqrMagnitude;
            float B = 2f * Vector3.Dot(mPerp, dPerp);
            float C = mPerp.sqrMagnitude - r * r;
            // C ≤ 0 means a is within r of the infinite axis line. Together with an axial position
            // between the end caps, that puts a inside the capsule body.
            if (C <= 0f)
            {
                float axT = Vector3.Dot(m, axis);
                if (axT >= 0f && axT <= axLen) { t = 0f; return true; }
            }
            if (A > 1e-10f)
            {
                float disc = B * B - 4f * A * C;
                if (disc >= 0f)
                {
                    // The smaller root is where the segment enters the cylinder. It counts only
                    // within the segment and between the end planes. Example: a=(0,0,-2),
                    // b=(0,0,2), axis (−1,0,0)→(1,0,0), r=0.5 gives A=16, B=−16, C=3.75 and
                    // t=0.375, the point (0,0,−0.5).
                    float lt = (-B - Mathf.Sqrt(disc)) / (2f * A);
                    if (lt >= 0f && lt <= 1f)
                    {
                        float axT = Vector3.Dot(m + d * lt, axis);
                        if (axT >= 0f && axT <= axLen) t0 = lt;
                    }
                }
            }
            for (int s = 0; s < 2; s++)
            {
                Vector3 c = s == 0 ? p : q;
                Vector3 ma = a - c;
                // Sphere test with an unnormalised direction: dd·t² + 2·bb·t + cc = 0, so the
                // entry root is (−bb − √(bb² − dd·cc)) / dd.
                float bb = Vector3.Dot(ma, d);
                float cc = ma.sqrMagnitude - r * r;
                // Starting inside either end sphere is an immediate hit at t=0. This check runs
                // even for a zero-length segment.
                if (cc <= 0f) { t = 0f; return true; }
                if (dd < 1e-12f) continue;
                float disc = bb * bb - dd * cc;
                if (disc < 0f) continue;
                float lt = (-bb - Mathf.Sqrt(disc)) / dd;
                if (lt >= 0f && lt <= 1f && lt < t0) t0 = lt;
            }
            // t0 still at MaxValue means no side or cap root fell inside the segment.
            if (t0 > 1f) return false;
            t = t0;
            return true;
        }

        /// <summary>Fur tint for a bone: head and jaw get the head tint.</summary>
        public Color CoatAt(int bone)
        {
            // Head and jaw use the head tint. Build sets it equal to the body tint, so the split
            // only matters if furHead is changed.
            return (bone == 6 || bone == 7) ? _kit.furHead : _kit.fur;
        }

        // ------------------------------------------------------------ Kits

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Fresh()
        {
            // Clears the kit caches and any in-progress builds at subsystem registration. A new
            // play session then rebuilds meshes instead of reusing objects from an earlier run
            // when statics persist.
            for (int i = 0; i < _kits.Length; i++)
            {
                _kits[i] = null;
                _making[i] = null;
            }
            // Resets the fur sentinels so the first FurQuality call of the session writes the
            // global again.
            _furShellsSet = -1;
            _furLevelSeen = -2;
            Misses = 0;
        }

        private static Kit KitOf(SwingBigCat.Kind k)
        {
            int i = (int)k;
            // A cached kit counts only while its mesh object is alive, and Unity's null check
            // treats a destroyed mesh as missing. Otherwise the kit is rebuilt.
            if (_kits[i] != null && _kits[i].mesh != null) return _kits[i];
            // Reuses a build Warm already started and drains it to the end in one go. Making
            // stores the finished kit in _kits itself.
            if (_making[i] == null) _making[i] = Making(k);
            while (_making[i].MoveNext()) { }
            _making[i] = null;
            return _kits[i];
        }

        /// <summary>
        /// Build a kind's kit in slices until the stopwatch passes <paramref name="until"/>.
        /// True once the kit is ready.
        /// </summary>
        public static bool Warm(SwingBigCat.Kind k, long until)
        {
            // Kinds outside the cache report ready rather than throwing, unlike KitOf, which
            // indexes without a check.
            int i = (int)k;
            if (i < 0 || i >= _kits.Length) return true;
            if (_kits[i] != null && _kits[i].mesh != null) return true;
            if (_making[i] == null) _making[i] = Making(k);
            // do-while: at least one slice runs per call even when until has already passed, so
            // repeated calls always make progress. until is in Stopwatch ticks.
            do
            {
                if (!_making[i].MoveNext())
                {
                    _making[i] = null;
                    return true;
                }
            } while (System.Diagnostics.Stopwatch.GetTimestamp() < until);
            // The unfinished iterator stays in _making, so the next Warm or KitOf resumes where
            // this left off.
            return false;
        }

        private static IEnumerator<int> Making(SwingBigCat.Kind k)
        {
            // House-specific changes are applied before Bind, so the bind pose reflects the house
            // cat's neck, eye and ear placement.
            var kit = new Kit { a = SwingBigCatRig.Anatomy.Of(k) };
            if (k == SwingBigCat.Kind.House) HouseCat(kit);
            kit.a.Bind(kit.bindPos, kit.bindRot);
            var bd = new Builder();
            // Each yield from Build is one time slice for Warm. The shape work, which is most of
            // the cost, happens between these yields.
            foreach (int step in Build(kit, bd)) yield return step;
            // Finish runs without yielding: it rescales, creates the mesh and builds materials in
            // one step.
            Finish(kit, bd);
            SwingMuscles.Prepare(kit.mesh, k == SwingBigCat.Kind.House ? SwingMuscles.Plan.HouseCat : SwingMuscles.Plan.BigCat);
            // The kit is published only at the very end, so KitOf and Warm never see a kit whose
            // mesh is still being made.
            _kits[(int)k] = kit;
        }

        /// <summary>
        /// Sets the house unit and rewrites the neck base offset, neck length, eye and ear
        /// positions. Eye and ear are given in head-size units.
        /// </summary>
        private static void HouseCat(Kit kit)
        {
            SwingBigCatRig.Anatomy a = kit.a;
            // Build works at big-cat proportions; Finish later multiplies positions, bind pose and
            // capsules by this unit.
            kit.unit = HouseUnit;
            float head = a.head;
            a.NBc = new Vector3(0f, 0.055f * a.hgt, 0.09f * a.len);
            a.NeckLen = 0.17f;
            a.Eye = new Vector3(0.05f, 0.044f, 0.205f) * head;
            a.Ear = new Vector3(0.056f, 0.082f, 0.1f) * head;
        }

        private static Material Mat(string n, Color c, float gloss)
        {
            // Fallback material on the built-in Standard shader, with GPU instancing enabled and
            // no metalness.
            if (_std == null) _std = Shader.Find("Standard");
            var m = new Material(_std) { name = n, color = c, enableInstancing = true };
            m.SetFloat("_Glossiness", gloss);
            m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// <summary>
        /// Chooses per-kind colours. Then, depending on which custom shaders exist here, it returns
        /// a single Standard material, a single coat material, or a coat combined with a fur shell
        /// material by SwingSculpt.
        /// </summary>
        private static Material[] Materials(Kit kit)
        {
            SwingBigCatRig.Anatomy a = kit.a;
            bool tiger = a.kind == SwingBigCat.Kind.Tiger;
            bool lioness = a.kind == SwingBigCat.Kind.Lioness;
            if (_coatSh == null) _coatSh = Shader.Find("Swing/BigCatCoat");
            if (_furSh == null) _furSh = Shader.Find("Swing/BigCatFur");
            Color fur = tiger ? Orange : lioness ? new Color(0.78f, 0.62f, 0.4f) : Tawny;

            // Local factory used for both the coat and the fur shader, so both carry identical
            // colour and geometry parameters.
            Material Make(Shader sh, string n)
            {
                var m = new Material(sh) { name = a.kind + " " + n };
                // Pattern code: 2 for tiger, 1 for lioness, 0 otherwise. HouseCoat reuses 2 and 0.
                m.SetFloat("_Kind", tiger ? 2f : lioness ? 1f : 0f);
                m.SetColor("_Fur", fur);
                m.SetColor("_FurBack", tiger ? OrangeBack : lioness ? new Color(0.66f, 0.5f, 0.31f) : TawnyBack);
                m.SetColor("_Pale", tiger ? Chalk : lioness ? new Color(0.92f, 0.86f, 0.72f) : Cream);
                m.SetColor("_Ink", tiger ? new Color(0.035f, 0.028f, 0.025f) : new Color(0.09f, 0.06f, 0.045f));
                m.SetColor("_Lip", new Color(0.06f, 0.04f, 0.035f));
                m.SetColor("_Nose", tiger ? new Color(0.78f, 0.47f, 0.44f) : new Color(0.48f, 0.27f, 0.23f));
                m.SetColor("_Iris", tiger ? new Color(0.86f, 0.7f, 0.26f) : new Color(0.8f, 0.58f, 0.2f));
                m.SetColor("_Mouth", new Color(0.42f, 0.12f, 0.13f));
                m.SetColor("_Tongue", new Color(0.66f, 0.33f, 0.33f));
                m.SetColor("_Tooth", new Color(0.92f, 0.88f, 0.76f));
                m.SetColor("_ManeLight", new Color(0.72f, 0.53f, 0.28f));
                m.SetColor("_ManeDark", new Color(0.24f, 0.14f, 0.075f));
                // The eye position in head units, and the body dimensions at kit scale, for the
                // shader.
                m.SetVector("_EyeAt", a.Eye / a.head);
                m.SetVector("_Dims", new Vector4(a.wid, a.hgt, a.len, a.head) * kit.unit);
                // Reads the bind position after Finish has scaled it by the unit, so the head
                // point matches the mesh's stored positions.
                Vector3 headAt = kit.bindPos[6];
                m.SetVector("_HeadAt", new Vector4(headAt.x, headAt.y, headAt.z, 0f));
                m.SetFloat("_Shine", 0.08f);
                return m;
            }

            // Without a usable coat shader, each kit gets one plain Standard material in its fur
            // colour, with the warning logged only once.
            if (_coatSh == null || !_coatSh.isSupported)
            {
                if (!_warned)
                {
                    _warned = true;
                    Debug.LogWarning("[SWING] big cats: Swing/BigCatCoat missing or unsupported here: plain coats");
                }
                return new[] { Mat(a.kind + " coat", fur, 0.15f) };
            }
            Material coat = Make(_coatSh, "coat");
            if (_furSh == null || !_furSh.isSupported) return new[] { coat };
            // The fur shell material is combined with the coat for the mesh by a helper elsewhere.
            // The shell count comes from the global set in FurQuality.
            return SwingSculpt.CoatAndShells(coat, Make(_furSh, "fur"), kit.mesh);
        }

        // ------------------------------------------------------------ Mesh building

        private static void Emit(Builder bd, Vector3[,] p, Vector3[,] nrm, Vtx[,] vx, Vector3 startAxis, Vector3 endAxis)
        {
            // Appends one grid of vertices (rows × cols, last column duplicating the first) to the
            // builder, then two triangles per quad. The vertex lists grow in lockstep, and
            // triangle indices are offset by the vertex count before the call.
            int rows = p.GetLength(0);
            int cols = p.GetLength(1);
            int last = cols - 1;
            int start = bd.v.Count;
            float[] down = new float[cols];
            float[] across = new float[cols];
            for (int h = 0; h < rows; h++)
            {
                if (h > 0)
                    for (int j = 0; j < cols; j++) down[j] += Vector3.Distance(p[h, j], p[h - 1, j]);
                across[0] = 0f;
                // across is the arc length around the current row. girth is the full ring length,
                // seam to seam.
                for (int k = 1; k < cols; k++) across[k] = across[k - 1] + Vector3.Distance(p[h, k], p[h, k - 1]);
                float girth = across[cols - 1];
                for (int l = 0; l < cols; l++)
                {
                    Vector3 n;
                    if (nrm != null)
                    {
                        n = nrm[h, l];
                    }
                    else
                    {
                        // Without given normals, the normal is the cross product of central
                        // differences along and around the grid. The row index is clamped at the
                        // first and last rows.
                        Vector3 du = p[Mathf.Min(rows - 1, h + 1), l] - p[Mathf.Max(0, h - 1), l];
                        // Wrap-around skips the duplicate seam column: after the last column comes
                        // column 1, and before column 0 comes column last−1.
                        int next = l + 1 > last ? 1 : l + 1;
                        int prev = l - 1 < 0 ? last - 1 : l - 1;
                        Vector3 dv = p[h, next] - p[h, prev];
                        // A collapsed row (a pole, where every point coincides) has no
                        // around-direction. The first row faces back along startAxis and any other
                        // faces along endAxis.
                        n = dv.sqrMagnitude < 1e-12f ? (h == 0 ? -startAxis : endAxis) : Vector3.Cross(du, dv);
                        if (n.sqrMagnitude < 1e-12f) n = h == 0 ? -startAxis : endAxis;
                    }
                    n = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up;
                    Vtx vt = vx[h, l];
                    // The fur direction is projected into the surface plane. If it is parallel to
                    // the normal, any perpendicular is used instead.
                    Vector3 tan = vt.flow - n * Vector3.Dot(vt.flow, n);
                    if (tan.sqrMagnitude < 1e-8f)
                        tan = Vector3.Cross(n, Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.forward);
                    tan.Normalize();
                    bd.v.Add(p[h, l]);
                    bd.n.Add(n);
                    bd.tan.Add(new Vector4(tan.x, tan.y, tan.z, 1f));
                    // u measures the distance from the seam going whichever way is shorter, so it
                    // is symmetric about the seam. Example: girth 1 and across 0.9 give u=0.1. z
                    // carries the fur length.
                    bd.uv0.Add(new Vector4(Mathf.Min(across[l], girth - across[l]), down[l], vt.fur, 0f));
                    // UV2 keeps the bind-space position plus the part id in w. UV3 receives the
                    // attribute's q vector.
                    bd.at.Add(new Vector4(p[h, l].x, p[h, l].y, p[h, l].z, vt.part));
                    bd.q.Add(vt.q);
                    bd.w.Add(vt.w.Done());
                }
            }
            List<int> tri = bd.tri;
            for (int u = 0; u < rows - 1; u++)
            {
                for (int v = 0; v < last; v++)
                {
                    // Quad (u,v) uses a and a+1 on this row and b, b+1 on the next. Each quad
                    // yields the triangles a,b,a+1 and b,b+1,a+1.
                    int a = start + u * cols + v;
                    int b = a + cols;
                    tri.Add(a);
                    tri.Add(b);
                    tri.Add(a + 1);
                    tri.Add(b);
                    tri.Add(b + 1);
                    tri.Add(a + 1);
                }
            }
        }

        /// <summary>
        /// Polynomial smooth minimum. Within k of each other the two values blend and dip below
        /// both. Example: a=b=0, k=0.1 gives h=0.5 and a result of −0.025, a quarter of k.
        /// </summary>
        private static float SMin(float a, float b, float k)
        {
            if (k <= 1e-6f) return Mathf.Min(a, b);
            float h = Mathf.Clamp01(0.5f + 0.5f * (b - a) / k);
            return Mathf.Lerp(b, a, h) - k * h * (1f - h);
        }

        /// <summary>
        /// Adds n rings at one centre whose beta tilts their rays toward the axis ends, closing a
        /// loft. Example with n=6 at the start: −90°, −75° … −15°, where the first ring is a pole.
        /// At the end, the last ring reaches +90°.
        /// </summary>
        private static void Caps(List<Ring> rs, Vector3 o, Vector3 ax, Vector3 up, bool start, int n)
        {
            for (int i = 0; i < n; i++)
            {
                float deg = start ? -90f + 90f * i / n : 90f * (i + 1) / n;
                rs.Add(new Ring { o = o, ax = ax, up = up, beta = deg * Mathf.Deg2Rad });
            }
        }

        /// <summary>
        /// Casts, for each ring, `around` rays from its origin to the shape surface and fills
        /// position and normal grids. Optionally it displaces along the normals, asks attr for each
        /// vertex's data, and emits the grid. It yields every eighth ring so Warm can slice the
        /// work.
        /// </summary>
        private static IEnumerable<int> Loft(Builder bd, Shape sh, List<Ring> rings, int around, float tMax, VAttr attr, System.Func<int, int, Vector3, float> disp = null)
        {
            int rows = rings.Count;
            int cols = around + 1;
            var P = new Vector3[rows, cols];
            var N = new Vector3[rows, cols];
            var V = new Vtx[rows, cols];
            float[] hint = new float[cols];
            for (int i = 0; i < rows; i++)
            {
                Ring rg = rings[i];
                // With ax forward and up up, side is +x. So phi=0 points up, π/2 to +x and π down,
                // which the trunk and mane attributes turn into a 0 (top) to 1 (bottom)
                // coordinate.
                Vector3 side = Vector3.Cross(rg.up, rg.ax).normalized;
                float cb = Mathf.Cos(rg.beta);
                float sb = Mathf.Sin(rg.beta);
                for (int g = 0; g < around; g++)
                {
                    float phi = 2f * Mathf.PI * g / around;
                    Vector3 dir = (cb * (Mathf.Sin(phi) * side + Mathf.Cos(phi) * rg.up) + sb * rg.ax).normalized;
                    // Each column's previous exit distance seeds the next ring's march. Ring
                    // origins must lie inside the shape, or Exit returns 0 and the vertex lands at
                    // the origin.
                    float t = sh.Exit(rg.o, dir, hint[g], tMax);
                    hint[g] = t;
                    Vector3 at = rg.o + dir * t;
                    P[i, g] = at;
                    N[i, g] = sh.Normal(at);
                }
                P[i, around] = P[i, 0];
                N[i, around] = N[i, 0];
                // Yields after every eighth ring, e.g. four times for a 34-ring body.
                if (i % 8 == 7) yield return 0;
            }
            if (disp != null)
            {
                // Displacement breaks the analytic normals, so Emit is given null below and
                // recomputes them from the displaced grid.
                for (int i = 0; i < rows; i++)
                    for (int g = 0; g < around; g++)
                        P[i, g] += N[i, g] * disp(i, g, N[i, g]);
                for (int i = 0; i < rows; i++) P[i, around] = P[i, 0];
            }
            for (int i = 0; i < rows; i++)
            {
                for (int g = 0; g <= around; g++)
                {
                    float phi = 2f * Mathf.PI * (g % around) / around;
                    // The seam column reuses column 0's index and angle, so both copies get
                    // identical attributes.
                    V[i, g] = attr(i, g % around, phi, P[i, g], N[i, g]);
                }
            }
            Emit(bd, P, disp != null ? null : N, V, rings[0].ax, rings[rows - 1].ax);
        }

        /// <summary>
        /// Emits an ellipsoid with half-extents h as a latitude/longitude grid, rotated by q about
        /// c. It runs from the local −z pole to the +z pole, optionally pointed at the top and
        /// cupped at the front, with attr called per vertex with the unit direction u.
        /// </summary>
        private static void Egg(Builder bd, Vector3 c, Quaternion q, Vector3 h, int rings, int around, float cup, System.Func<Vector3, Vector3, Vtx> attr, float point = 0f)
        {
            var pts = new Vector3[rings + 1, around + 1];
            var vs = new Vtx[rings + 1, around + 1];
            for (int e = 0; e <= rings; e++)
            {
                float lat = Mathf.PI * e / rings;
                float cz = -Mathf.Cos(lat);
                float sr = Mathf.Sin(lat);
                for (int i = 0; i <= around; i++)
                {
                    float lon = 2f * Mathf.PI * (i % around) / around;
                    var u = new Vector3(Mathf.Sin(lon) * sr, Mathf.Cos(lon) * sr, cz);
                    var l = new Vector3(u.x * h.x, u.y * h.y, u.z * h.z);
                    // point stretches the upper half in y and narrows it in x, both by the square
                    // of u.y, giving a tapering tip. Ears use 0.7 for the house cat.
                    if (point > 0f && u.y > 0f)
                    {
                        float m = u.y * u.y;
                        l.y *= 1f + point * m;
                        l.x *= 1f - 0.7f * point / (1f + point) * m;
                    }
                    // cup pushes the front half (cz > 0) back along z, most strongly at the front
                    // pole where sin² is 0, hollowing that face.
                    if (cup > 0f && cz > 0f) l.z -= cup * h.z * (1f - sr * sr);
                    pts[e, i] = c + q * l;
                    vs[e, i] = attr(u, pts[e, i]);
                }
            }
            Vector3 axis = q * Vector3.forward;
            // Poles collapse to a point, so Emit's fallback normals face −z and +z there.
            Emit(bd, pts, null, vs, axis, axis);
        }

        /// <summary>
        /// Radial iris coordinate from a unit eyeball direction. Below r 0.12 it is scaled ×3, then
        /// runs linearly from 0.36 to 0.98 at r=1. Example: r=0.06 gives 0.18, r=0.56 gives about
        /// 0.67. The exact centre returns zero.
        /// </summary>
        private static Vector4 Iris(Vector3 u)
        {
            var flat = new Vector2(u.x, u.y);
            float r = flat.magnitude;
            if (r < 1e-5f) return Vector4.zero;
            float k = r < 0.12f ? r * 3f : 0.36f + (r - 0.12f) / 0.88f * 0.62f;
            return new Vector4(flat.x / r * k, flat.y / r * k, 0f, 0f);
        }

        /// <summary>
        /// Emits a tapered tube of four rings from a to b, bowed toward bendDir, with radial
        /// normals. The passed vertex data is copied to every vertex, with q.x overwritten by the
        /// ring's radius.
        /// </summary>
        private static void Strand(Builder bd, Vector3 a, Vector3 b, float r0, float r1, Vector3 bendDir, float bend, int around, Vtx vx)
        {
            var pts = new Vector3[4, around + 1];
            var vs = new Vtx[4, around + 1];
            var ns = new Vector3[4, around + 1];
            Vector3 dir = (b - a).normalized;
            // The reference axis switches to forward when the strand is nearly vertical, so the
            // cross product never degenerates.
            Vector3 s1 = Vector3.Cross(Mathf.Abs(dir.y) > 0.9f ? Vector3.forward : Vector3.up, dir).normalized;
            Vector3 s2 = Vector3.Cross(dir, s1);
            for (int r = 0; r < 4; r++)
            {
                float k = r / 3f;
                // A parabolic bow 4k(1−k)·bend. With only four rings the middle two sit at k=1/3
                // and 2/3, which reach 8/9 of bend.
                Vector3 mid = Vector3.Lerp(a, b, k) + bendDir * (bend * 4f * k * (1f - k));
                float rad = Mathf.Lerp(r0, r1, k);
                for (int c = 0; c <= around; c++)
                {
                    float ang = 2f * Mathf.PI * (c % around) / around;
                    Vector3 o = s1 * Mathf.Sin(ang) + s2 * Mathf.Cos(ang);
                    pts[r, c] = mid + o * rad;
                    ns[r, c] = o;
                    Vtx v = vx;
                    v.q.x = rad;
                    vs[r, c] = v;
                }
            }
            Emit(bd, pts, ns, vs, dir, dir);
        }

        /// <summary>
        /// Generates every body part at kit scale: trunk, four legs with paws and claws, head, jaw,
        /// mouth parts, eyes, ears, whiskers, tail and (for the lion) a mane. Then it fills the
        /// kit's capsules and tints. It yields between parts so the caller can slice the build.
        /// </summary>
        private static IEnumerable<int> Build(Kit kit, Builder bd)
        {
            SwingBigCatRig.Anatomy an = kit.a;
            bool lion = an.kind == SwingBigCat.Kind.Lion;
            bool tiger = an.kind == SwingBigCat.Kind.Tiger;
            bool lioness = an.kind == SwingBigCat.Kind.Lioness;
            bool house = an.kind == SwingBigCat.Kind.House;
            float wid = an.wid;
            float hgt = an.hgt;
            float len = an.len;
            float dep = an.dep;
            float hd = an.head;
            Vector3 nb = an.S0 + an.NBc;
            float NL = an.NeckLen;
            float hn = Mathf.Lerp(hgt * dep, hd, 0.5f);
            Vector3 hp = kit.bindPos[6];
            // Base fur length per kind. Attribute functions multiply or blend it into each
            // vertex's fur value.
            float furB = house ? 0.012f : tiger ? 0.011f : lion ? 0.009f : 0.008f;

            // Trunk coordinates: x across, y up, z along the body (neck beyond 0.62).
            Vector3 Trunk(float x, float y, float z)
            {
                // Normalised body coordinates. Up to z 0.62, x scales by width, z by length, and y
                // around 0.8 by height × depth. Beyond 0.62 the neck is centred on nb and scaled
                // by hn, with z 0.62→0.98 spanning NL. Example: z 0.8 gives nb.z + NL/2.
                return z <= 0.62f
                    ? new Vector3(x * wid, 0.8f * hgt + (y - 0.8f) * hgt * dep, z * len)
                    : new Vector3(x * hn, nb.y + (y - 0.85f) * hn, nb.z + (z - 0.62f) / 0.36f * NL);
            }
            // Radii in the same units as Trunk. atZ picks body or neck scaling for a primitive's
            // centre.
            Vector3 TrunkR(float x, float y, float z, float atZ)
            {
                return atZ <= 0.62f
                    ? new Vector3(x * wid, y * hgt * dep, z * len)
                    : new Vector3(x * hn, y * hn, z * NL / 0.36f);
            }
            float BodyZ(float z)
            {
                // Maps a bind-space z back to the normalised body coordinate: body z by length,
                // neck z by neck length.
                return z <= nb.z ? z / len : 0.62f + (z - nb.z) / NL * 0.36f;
            }
            float MidY(float z)
            {
                float zl = BodyZ(z);
                // Height of the trunk's centre line at z: the back line mapped like Trunk's y on
                // the body, and the neck base height beyond.
                return zl <= 0.62f ? 0.8f * hgt + (BackLine(zl) - 0.8f) * hgt * dep : nb.y;
            }
            float Round(Vector3 p)
            {
                var v = new Vector2(Mathf.Abs(p.x), p.y - MidY(p.z));
                // Angle of the point around the centre line: 0 straight above, 1 straight below,
                // with x mirrored so both sides agree.
                return v.sqrMagnitude < 1e-10f ? 0f : Mathf.Acos(Mathf.Clamp(v.y / v.magnitude, -1f, 1f)) / Mathf.PI;
            }
            Vtx TrunkAttr(int i, int j, float phi, Vector3 p, Vector3 n)
            {
                float zl = BodyZ(p.z);
                float round = (phi <= Mathf.PI ? phi : 2f * Mathf.PI - phi) / Mathf.PI;
                var w = default(W4);
                // Starts from spine weights along the body, then carves out shoulder blade, upper
                // arm and thigh influence on the flanks.
                Along(ref w, zl, TrunkBones);
                int side = p.x >= 0f ? 1 : -1;
                // Each limb term is a Gaussian in body z times a band in the round coordinate.
                // Example: zl 0.38, round 0.25 gives a blade weight of 0.75, and the other two are
                // essentially zero.
                float blade = 0.75f * Gauss((zl - 0.38f) / 0.11f) * Band(round, 0.06f, 0.45f);
                float upper = 0.3f * Gauss((zl - 0.5f) / 0.08f) * Band(round, 0.38f, 0.78f);
                float thigh = 0.45f * Gauss((zl + 0.53f) / 0.13f) * Band(round, 0.32f, 0.82f);
                // Spine weights shrink by the limb share but keep at least 5%. W4.Done
                // renormalises the total afterwards.
                w.Scale(Mathf.Max(0.05f, 1f - blade - upper - thigh));
                w.Add(side < 0 ? 12 : 17, blade);
                w.Add(side < 0 ? 13 : 18, upper);
                w.Add(side < 0 ? 22 : 26, thigh);
                // Fur lengthens toward the belly (round 0.6–0.92), and further on the underside of
                // the front of the body and the neck.
                float fur = furB * (1f + 0.9f * Smooth(0.6f, 0.92f, round)) * (1f + 0.5f * Smooth(0.6f, 0.75f, zl) * Smooth(0.55f, 0.85f, round));
                // Fur flows back on the top, turning downward toward the belly as round grows.
                return new Vtx { w = w, part = 0, q = new Vector4(round, zl, 0f, 0f), flow = Vector3.back * (1.25f - round) + Vector3.down * (0.9f * round), fur = fur };
            }
            float ManeDisp(int i, int j, Vector3 n)
            {
                // Two layers of Perlin noise on the grid indices, plus extra push on
                // downward-facing normals, all scaled by head size. Used only by the mane loft.
                float n1 = Mathf.PerlinNoise(j * 0.45f + 3f, i * 0.5f) - 0.45f;
                float n2 = Mathf.PerlinNoise(j * 1.3f + 5f, i * 1.1f + 3f) - 0.5f;
                return (0.035f * n1 + 0.02f * n2 + 0.03f * Mathf.Max(0f, -n.y)) * hd;
            }
            Vector3 Local(int bone, Vector3 world)
            {
                // Converts a bind-space point into a bone's bind-space local frame, without scale,
                // as the capsules expect.
                return Quaternion.Inverse(kit.bindRot[bone]) * (world - kit.bindPos[bone]);
            }

            // ---- trunk
            var trunk = new Shape();
            float shoulder = tiger ? 1.06f : lion ? 1.04f : 1f;
            // The first ellipsoid has k 0, so it seeds the shape unblended. Later primitives
            // smooth-union in with their k as blend width, and order affects the exact blend.
            trunk.Ell(Trunk(0f, 0.765f, 0.15f), TrunkR(0.168f, 0.215f, 0.4f, 0f), 0f);
            trunk.Ell(Trunk(0f, 0.61f, 0.36f), TrunkR(0.12f, 0.13f, 0.19f, 0f), 0.07f);
            trunk.Ell(Trunk(0f, 0.71f, 0.53f), TrunkR(0.115f, 0.13f, 0.1f, 0f), 0.06f);
            for (int s = -1; s <= 1; s += 2)
            {
                // Shoulder mass per side, tilted 28°. Tiger and lion get wider shoulders.
                trunk.Ell(Trunk(0.112f * s, 0.8f, 0.49f), TrunkR(0.072f * shoulder, 0.215f, 0.115f, 0f), Quaternion.Euler(-28f, 0f, 0f), 0.05f);
                trunk.Ell(Trunk(0.07f * s, 0.985f, 0.405f), TrunkR(0.048f, 0.055f, 0.095f, 0f), 0.03f);
                trunk.Ell(Trunk(0.108f * s, 0.8f, -0.54f), TrunkR(0.085f, 0.18f, 0.185f, 0f), 0.06f);
                trunk.Ell(Trunk(0.098f * s, 0.635f, -0.47f), TrunkR(0.068f, 0.1f, 0.1f, 0f), 0.05f);
            }
            trunk.Ell(Trunk(0f, 0.83f, -0.22f), TrunkR(0.145f, 0.14f, 0.36f, 0f), 0.08f);
            trunk.Ell(Trunk(0f, 0.665f, -0.17f), TrunkR(0.15f, 0.125f, 0.3f, 0f), 0.08f);
            trunk.Ell(Trunk(0f, tiger ? 0.6f : 0.605f, -0.4f), TrunkR(0.095f, tiger ? 0.082f : 0.072f, 0.15f, 0f), 0.06f);
            trunk.Ell(Trunk(0f, 0.885f, -0.56f), TrunkR(0.14f, 0.1f, 0.22f, 0f), 0.06f);
            trunk.Ell(Trunk(0f, 0.83f, -0.7f), TrunkR(0.115f, 0.12f, 0.12f, 0f), 0.05f);
            trunk.Ell(Trunk(0f, 0.855f, 0.72f), TrunkR(0.15f, 0.185f, 0.24f, 0.72f), 0.07f);
            trunk.Ell(Trunk(0f, 0.85f, 0.93f), TrunkR(0.118f, 0.13f, 0.13f, 0.93f), 0.06f);
            trunk.Ell(Trunk(0f, 0.965f, 0.67f), TrunkR(0.1f, 0.08f, 0.17f, 0.67f), 0.06f);
            trunk.Ell(Trunk(0f, 0.725f, 0.8f), TrunkR(0.1f, 0.1f, 0.17f, 0.8f), 0.06f);
            var trunkRings = new List<Ring>(64);
            // The trunk loft starts with a cap at the rear (z −0.66), runs 34 rings to z 0.62
            // along the back line, then 8 neck rings to z 1, and closes with a front cap.
            Caps(trunkRings, Trunk(0f, 0.81f, -0.66f), Vector3.forward, Vector3.up, true, 6);
            for (int r = 0; r <= 33; r++)
            {
                float zr = Mathf.Lerp(-0.66f, 0.62f, r / 33f);
                trunkRings.Add(new Ring { o = Trunk(0f, BackLine(zr), zr), ax = Vector3.forward, up = Vector3.up });
            }
            for (int r = 1; r <= 8; r++)
            {
                float zr = Mathf.Lerp(0.62f, 1f, r / 8f);
                trunkRings.Add(new Ring { o = Trunk(0f, 0.85f, zr), ax = Vector3.forward, up = Vector3.up });
            }
            Caps(trunkRings, Trunk(0f, 0.85f, 1f), Vector3.forward, Vector3.up, false, 5);
            // Passes each of the loft's slice points up to the build's own caller.
            foreach (int _ in Loft(bd, trunk, trunkRings, 32, 0.6f, TrunkAttr)) yield return 0;
            yield return 0;

            // ---- legs and paws
            for (int leg = 0; leg < 4; leg++)
            {
                // Legs 0 and 1 are fore, and even legs are left (side −1), matching zone order LF,
                // RF, LH, RH.
                bool fore = leg < 2;
                int side = leg % 2 == 0 ? -1 : 1;
                int lb = SwingBigCatRig.LegBone(leg);
                // On a fore leg the loft starts at bone lb+1, whose capsule below has length Hum;
                // on a hind leg at lb, with length Fem.
                Vector3 top = fore ? kit.bindPos[lb + 1] : kit.bindPos[lb];
                float fx = hgt * (fore ? Mathf.Lerp(1f, wid, 0.5f) : 1f);
                float lw = house ? 0.84f : 1f;
                float l1 = fore ? an.Hum : an.Fem;
                float l2 = fore ? an.Rad : an.Tib;
                float l3 = fore ? an.Mc : an.Mt;

                // Leg offsets: y and z scale by height, x by fx. LegR also narrows x and z by lw
                // for the house cat.
                Vector3 LegAt(float x, float y, float z) { return top + new Vector3(x * fx, y * hgt, z * hgt); }
                Vector3 LegR(float x, float y, float z) { return new Vector3(x * fx * lw, y * hgt, z * hgt * lw); }
                Vtx LegAttr(int i, int j, float phi, Vector3 p, Vector3 n)
                {
                    // dy is the height below the leg's top, which LegWeights uses to split the leg
                    // between joints.
                    float dy = p.y - top.y;
                    var w = default(W4);
                    LegWeights(ref w, fore, side, dy, l1, l2, l3, hgt);
                    var flat = new Vector3(p.x - top.x, 0f, p.z - top.z);
                    // +1 on the outer face of the leg and −1 on the inner face, from the
                    // horizontal direction away from the leg's axis.
                    float outSide = flat.sqrMagnitude > 1e-10f ? flat.normalized.x * side : 0f;
                    float depth = Mathf.Max(0f, -dy / hgt);
                    // join is 1 near the top (above −0.06 height) and 0 below −0.22, marking where
                    // the leg meets the body.
                    float join = Smooth(-0.22f, -0.06f, dy / hgt);
                    // Fur thins from the base length to 0.006 down the leg and drops by another
                    // 30% near the foot.
                    float fur = Mathf.Lerp(furB, 0.006f, Smooth(0.05f, 0.35f, depth)) * (1f - Smooth(0.62f, 0.72f, depth) * 0.3f);
                    return new Vtx { w = w, part = fore ? 1 : 2, q = new Vector4(Round(p), join, depth, outSide), flow = Vector3.down + Vector3.back * 0.25f, fur = fur };
                }

                var legShape = new Shape();
                float end;
                if (fore)
                {
                    float ac = tiger ? 1.06f : 1f;
                    legShape.Ell(LegAt(0f, -0.12f, -0.015f), LegR(0.062f * ac, 0.17f, 0.08f), 0f);
                    legShape.Ell(LegAt(0f, -0.19f, -0.05f), LegR(0.056f * ac, 0.11f, 0.065f), 0.05f);
                    legShape.Ell(LegAt(0f, -0.3f, -0.065f), LegR(0.048f, 0.05f, 0.045f), 0.04f);
                    legShape.Ell(LegAt(0f, -0.4f, 0.01f), LegR(0.06f * ac, 0.13f, 0.066f), 0.05f);
                    legShape.Rod(LegAt(0f, -0.45f, 0f), 0.055f * hgt * lw, LegAt(0f, -0.6f, 0f), 0.042f * hgt * lw, 0.04f);
                    legShape.Ell(LegAt(0f, -0.615f, -0.005f), LegR(0.045f, 0.03f, 0.044f), 0.03f);
                    legShape.Rod(LegAt(0f, -0.62f, 0f), 0.042f * hgt * lw, LegAt(0f, -0.7f, 0.005f), 0.045f * hgt * lw, 0.02f);
                    legShape.Ell(LegAt(0f, -0.61f, -0.04f), LegR(0.018f, 0.02f, 0.016f), 0.015f);
                    end = -0.7f;
                }
                else
                {
                    legShape.Ell(LegAt(0f, -0.13f, 0.01f), LegR(0.085f, 0.2f, 0.145f), 0f);
                    legShape.Ell(LegAt(0f, -0.17f, -0.085f), LegR(0.072f, 0.17f, 0.085f), 0.05f);
                    legShape.Ell(LegAt(0f, -0.36f, 0.045f), LegR(0.058f, 0.06f, 0.055f), 0.04f);
                    legShape.Ell(LegAt(0f, -0.47f, -0.02f), LegR(0.06f, 0.12f, 0.068f), 0.05f);
                    legShape.Rod(LegAt(0f, -0.52f, -0.005f), 0.05f * hgt * lw, LegAt(0f, -0.68f, 0f), 0.038f * hgt * lw, 0.04f);
                    legShape.Rod(LegAt(0f, -0.5f, -0.055f), 0.022f * hgt * lw, LegAt(0f, -0.68f, -0.055f), 0.02f * hgt * lw, 0.03f);
                    legShape.Ell(LegAt(0f, -0.7f, -0.055f), LegR(0.028f, 0.045f, 0.035f), 0.02f);
                    legShape.Ell(LegAt(0f, -0.715f, -0.01f), LegR(0.04f, 0.035f, 0.045f), 0.03f);
                    legShape.Rod(LegAt(0f, -0.72f, 0f), 0.04f * hgt * lw, LegAt(0f, -0.85f, 0.005f), 0.042f * hgt * lw, 0.02f);
                    end = -0.85f;
                }
                var legRings = new List<Ring>(40);
                // Leg rings run downward with up set to forward, so phi 0 faces the front of the
                // leg.
                Vector3 legAx = Vector3.down;
                Vector3 legUp = Vector3.forward;
                Caps(legRings, LegAt(0f, -0.04f, 0f), legAx, legUp, true, 4);
                int steps = fore ? 22 : 26;
                for (int r = 0; r <= steps; r++)
                    legRings.Add(new Ring { o = LegAt(0f, Mathf.Lerp(-0.04f, end, (float)r / steps), 0f), ax = legAx, up = legUp });
                Caps(legRings, LegAt(0f, end, 0f), legAx, legUp, false, 3);
                foreach (int _ in Loft(bd, legShape, legRings, 18, 0.3f, LegAttr)) yield return 0;

                // The paw bone is the last bone of the leg: lb+4 for fore legs and lb+3 for hind
                // legs, matching the leg capsules below.
                int pawB = fore ? lb + 4 : lb + 3;
                Vector3 at = kit.bindPos[pawB];
                float pw = (fore ? 1f : 0.88f) * (house ? 0.86f : 1f);

                Vector3 PawAt(float x, float y, float z) { return at + new Vector3(x * hgt * pw, y * hgt, z * hgt * pw); }
                Vector3 PawR(float x, float y, float z) { return new Vector3(x * hgt * pw, y * hgt, z * hgt * pw); }
                Vtx PawAttr(int i, int j, float phi, Vector3 p, Vector3 n)
                {
                    W4 w = W4.One(pawB);
                    // The rear of the paw (more than 0.02 height behind its bone) gives 40% weight
                    // to the bone above, so the heel bends with it.
                    if ((p.z - at.z) / hgt < -0.02f)
                    {
                        w.Scale(0.6f);
                        w.Add(pawB - 1, 0.4f);
                    }
                    float h = (p.y - at.y) / hgt;
                    // Fur is zero below the pad line (h < −0.026), leaving bare pads.
                    return new Vtx { w = w, part = 3, q = new Vector4(h, fore ? 1f : 0f, 0f, 0f), flow = Vector3.forward + Vector3.down * 0.5f, fur = h < -0.026f ? 0f : 0.004f };
                }

                var paw = new Shape();
                paw.Ell(PawAt(0f, 0f, 0.025f), PawR(0.06f, 0.036f, 0.07f), 0f);
                paw.Ell(PawAt(0f, 0.018f, -0.022f), PawR(0.045f, 0.04f, 0.045f), 0.03f);
                for (int t = 0; t < 4; t++)
                {
                    // Four toes mirrored by side. The middle two sit further forward than the
                    // outer two.
                    float tx = (t == 0 ? -0.05f : t == 1 ? -0.019f : t == 2 ? 0.019f : 0.05f) * -side;
                    float tz = t == 1 || t == 2 ? 0.078f : 0.064f;
                    paw.Ell(PawAt(tx, -0.011f, tz), PawR(0.021f, 0.024f, 0.027f), 0.012f);
                }
                // Intersects the paw with a half-space, cutting everything below this height to
                // give a flat sole.
                paw.Floor(at.y - 0.035f * hgt, 0.012f);
                var pawRings = new List<Ring>(24);
                Caps(pawRings, PawAt(0f, 0.005f, -0.02f), Vector3.forward, Vector3.up, true, 4);
                for (int r = 0; r <= 12; r++)
                    pawRings.Add(new Ring { o = PawAt(0f, -0.004f, Mathf.Lerp(-0.02f, 0.075f, r / 12f)), ax = Vector3.forward, up = Vector3.up });
                Caps(pawRings, PawAt(0f, -0.006f, 0.075f), Vector3.forward, Vector3.up, false, 4);
                foreach (int _ in Loft(bd, paw, pawRings, 16, 0.15f, PawAttr)) yield return 0;

                // claws
                for (int t = 0; t < 4; t++)
                {
                    float tx = (t == 0 ? -0.05f : t == 1 ? -0.019f : t == 2 ? 0.019f : 0.05f) * -side;
                    float tz = t == 1 || t == 2 ? 0.078f : 0.064f;
                    // Each claw is a curved strand from under a toe, bending down, bound only to
                    // the paw bone.
                    Strand(bd, PawAt(tx, -0.002f, tz - 0.01f), PawAt(tx, -0.014f, tz + 0.017f), 0.0048f * hgt, 0.0007f * hgt, Vector3.down, 0.006f * hgt, 5, new Vtx { w = W4.One(pawB), part = 11 });
                }
                yield return 0;
            }

            // ---- head
            float wx = house ? 1.05f : tiger ? 1.05f : lioness ? 0.92f : 1f;
            // wx widens the head and mz stretches the muzzle: HeadAt scales only z beyond 0.2 head
            // units. Example: house mz 0.6 maps z 0.335 to 0.281.
            float mz = house ? 0.6f : tiger ? 0.96f : lioness ? 1.08f : 1.04f;
            float eyeK = house ? 1.45f : 1f;
            Vector3 eyeSize = new Vector3(0.0182f, 0.0156f, 0.0088f) * (hd * eyeK);
            var eyeAt = new Vector3[2];

            // Head coordinates are in head-size units around the head bone's bind position.
            Vector3 HeadAt(float x, float y, float z) { return hp + new Vector3(x * wx, y, z > 0.2f ? 0.2f + (z - 0.2f) * mz : z) * hd; }
            Vector3 HeadR(float x, float y, float z) { return new Vector3(x * wx, y, z) * hd; }
            Vector3 HeadLocal(Vector3 p) { return (p - hp) / hd; }
            Vtx JawAttr(int i, int j, float phi, Vector3 p, Vector3 n)
            {
                float ax = Mathf.Abs(HeadLocal(p).x);
                // lip marks upward-facing surface within about 0.04 of the midline. inner covers a
                // slightly wider upward band that is not lip. Both suppress fur.
                float lip = Smooth(0.35f, 0.65f, n.y) * Smooth(0.05f, 0.038f, ax);
                float inner = (1f - lip) * Smooth(0.3f, 0.42f, n.y) * Smooth(0.06f, 0.045f, ax);
                return new Vtx { w = W4.One(7), part = 5, q = new Vector4(lip, inner, 0f, 0f), flow = Vector3.back + Vector3.down * 0.4f, fur = 0.005f * (1f - Mathf.Max(lip, inner)) };
            }

            var head = new Shape();
            if (house)
            {
                head.Ell(HeadAt(0f, 0.036f, 0.105f), HeadR(0.1f, 0.096f, 0.125f), 0f);
                head.Ell(HeadAt(0f, 0.004f, 0.03f), HeadR(0.085f, 0.086f, 0.07f), 0.04f);
                head.Ell(HeadAt(0f, 0.07f, 0.18f), HeadR(0.07f, 0.052f, 0.07f), 0.04f);
                for (int s = -1; s <= 1; s += 2)
                {
                    head.Ell(HeadAt(0.05f * s, 0.068f, 0.212f), HeadR(0.03f, 0.015f, 0.026f), 0.02f);
                    head.Ell(HeadAt(0.083f * s, -0.02f, 0.15f), HeadR(0.06f, 0.056f, 0.085f), 0.045f);
                    head.Ell(HeadAt(0.062f * s, -0.052f, 0.12f), HeadR(0.042f, 0.038f, 0.062f), 0.04f);
                    head.Ell(HeadAt(0.03f * s, -0.032f, 0.335f), HeadR(0.036f, 0.034f, 0.045f), 0.022f);
                    head.Ell(HeadAt(0.046f * s, -0.06f, 0.27f), HeadR(0.034f, 0.027f, 0.06f), 0.022f);
                }
                head.Rod(HeadAt(0f, 0.05f, 0.22f), 0.036f * hd, HeadAt(0f, 0.026f, 0.36f), 0.027f * hd, 0.03f);
                head.Ell(HeadAt(0f, -0.024f, 0.29f), HeadR(0.058f, 0.048f, 0.085f), 0.04f);
                head.Ell(HeadAt(0f, -0.06f, 0.29f), HeadR(0.022f, 0.02f, 0.035f), 0.02f);
                head.Ell(HeadAt(0f, 0.01f, 0.368f), HeadR(0.022f, 0.017f, 0.018f), 0.012f);
            }
            else
            {
                head.Ell(HeadAt(0f, 0.03f, 0.1f), HeadR(tiger ? 0.104f : 0.098f, tiger ? 0.09f : 0.085f, 0.13f), 0f);
                head.Ell(HeadAt(0f, 0f, 0.025f), HeadR(0.088f, 0.09f, 0.075f), 0.04f);
                head.Ell(HeadAt(0f, tiger ? 0.066f : 0.06f, 0.19f), HeadR(0.07f, 0.05f, 0.075f), 0.04f);
                for (int s = -1; s <= 1; s += 2)
                {
                    head.Ell(HeadAt(0.05f * s, 0.07f, 0.218f), HeadR(0.038f, 0.02f, 0.03f), 0.02f);
                    head.Ell(HeadAt(0.085f * s, -0.018f, 0.155f), HeadR(0.058f, 0.055f, 0.09f), 0.04f);
                    head.Ell(HeadAt(0.066f * s, -0.056f, 0.12f), HeadR(0.042f, 0.04f, 0.068f), 0.04f);
                    head.Ell(HeadAt(0.034f * s, -0.033f, 0.335f), HeadR(tiger ? 0.04f : 0.036f, 0.035f, 0.048f), 0.02f);
                    head.Ell(HeadAt(0.055f * s, -0.066f, 0.265f), HeadR(0.04f, 0.032f, 0.085f), 0.025f);
                    if (tiger)
                        head.Ell(HeadAt(0.108f * s, -0.068f, 0.118f), HeadR(0.04f, 0.074f, 0.07f), Quaternion.Euler(0f, 0f, -26f * s), 0.04f);
                }
                head.Rod(HeadAt(0f, 0.054f, 0.22f), 0.042f * hd, HeadAt(0f, 0.028f, 0.365f), 0.034f * hd, 0.03f);
                head.Ell(HeadAt(0f, -0.025f, 0.285f), HeadR(0.072f, 0.055f, 0.1f), 0.04f);
                head.Ell(HeadAt(0f, 0.014f, 0.372f), HeadR(0.029f, 0.021f, 0.022f), 0.015f);
            }
            float yaw = house ? 10f : 16f;
            float roll = house ? 7f : 10f;
            if (house)
            {
                // Seat the house cat's large eyes on the skull surface along their gaze.
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector3 bonePos = kit.bindPos[s < 0 ? 10 : 11];
                    // The gaze direction uses the same yaw and roll as the eye sockets and
                    // eyeballs below.
                    Vector3 dir = Quaternion.Euler(0f, yaw * s, roll * s) * Vector3.forward;
                    float back = 0.08f * hd;
                    // Marches from a point behind the eye bone, which must be inside the skull,
                    // out to the surface, then removes that back-off to get the distance from the
                    // bone.
                    float surface = head.Exit(bonePos - dir * back, dir, 0f, 0.3f * hd) - back;
                    // The eyeball centre sits one eyeball depth inside the surface, so its front
                    // bulges 0.003 head units past the skull.
                    eyeAt[s < 0 ? 0 : 1] = bonePos + dir * (surface - eyeSize.z + 0.003f * hd);
                }
            }
            // Both branches dent the skull with a rotated ellipsoid that smoothly subtracts an eye
            // socket.
            for (int s = -1; s <= 1; s += 2)
            {
                Vector3 bonePos = kit.bindPos[s < 0 ? 10 : 11];
                if (house)
                    head.Dent(eyeAt[s < 0 ? 0 : 1], new Vector3(eyeSize.x * 0.9f, eyeSize.y * 0.88f, eyeSize.z * 1.4f), Quaternion.Euler(0f, yaw * s, roll * s), 0.006f * hd);
                else
                    head.Dent(bonePos + new Vector3(0f, 0f, -0.003f) * hd, new Vector3(0.022f, 0.017f, 0.016f) * hd, Quaternion.Euler(0f, yaw * s, roll * s), 0.008f * hd);
            }
            var headRings = new List<Ring>(48);
            Caps(headRings, HeadAt(0f, 0f, 0.03f), Vector3.forward, Vector3.up, true, 6);
            for (int r = 0; r <= 26; r++)
            {
                float zr = Mathf.Lerp(0.03f, 0.34f, r / 26f);
                headRings.Add(new Ring { o = HeadAt(0f, Mathf.Lerp(0f, -0.012f, r / 26f), zr), ax = Vector3.forward, up = Vector3.up });
            }
            Caps(headRings, HeadAt(0f, -0.012f, 0.34f), Vector3.forward, Vector3.up, false, 6);
            // The right eye in head units. FaceAttr compares against the absolute x, so both eyes
            // use it.
            Vector3 eye = HeadLocal(kit.bindPos[11]);

            Vtx FaceAttr(int i, int j, float phi, Vector3 p, Vector3 n)
            {
                Vector3 hl = HeadLocal(p);
                float ax = Mathf.Abs(hl.x);
                // The back of the head (z below 0.02) takes 40% of neck 2 so the skull blends into
                // the neck.
                W4 w = W4.One(6);
                if (hl.z < 0.02f)
                {
                    w.Scale(0.6f);
                    w.Add(5, 0.4f);
                }
                // bare peaks on downward-facing surface near the midline, low on the head and
                // between z 0.11 and 0.33. It removes fur there and is passed on in q.x.
                float bare = Smooth(0.45f, 0.75f, -n.y) * Smooth(0.052f, 0.04f, ax) * Smooth(0.11f, 0.14f, hl.z) * Smooth(0.33f, 0.31f, hl.z) * Smooth(-0.05f, -0.065f, hl.y);
                // Tiger only: a cheek ruff on the wide, lower sides of the head, which lengthens
                // fur to 0.042 and sweeps it outward.
                float ruff = tiger ? Smooth(0.085f, 0.13f, ax) * Smooth(0.02f, -0.03f, hl.y) * Smooth(0.03f, 0.08f, hl.z) * Smooth(0.24f, 0.18f, hl.z) : 0f;
                float fur = Mathf.Lerp(0.006f, 0.0045f, Smooth(0.15f, 0.25f, hl.z));
                fur = Mathf.Lerp(fur, 0.003f, Smooth(0.28f, 0.33f, hl.z));
                fur = Mathf.Lerp(fur, 0.01f, Smooth(-0.05f, -0.08f, hl.y) * Smooth(0.25f, 0.15f, hl.z));
                fur = Mathf.Lerp(fur, 0.042f, ruff);
                var fromEye = new Vector3((ax - eye.x) / (0.03f * eyeK), (hl.y - eye.y) / (0.024f * eyeK), (hl.z - eye.z) / (0.03f * eyeK));
                // Fur fades to zero within 0.9 of the scaled distance from the eye, and is fully
                // restored by 1.3.
                fur *= Smooth(0.9f, 1.3f, fromEye.magnitude) * (1f - bare);
                var outward = new Vector3(Mathf.Sign(hl.x), 0f, 0f);
                Vector3 flow = Vector3.back + Vector3.down * 0.35f * Smooth(0f, 0.1f, ax) + outward * 0.35f * Smooth(0.03f, 0.1f, ax);
                flow = Vector3.Lerp(flow, outward * 0.8f + Vector3.back * 0.5f + Vector3.down * 0.3f, Smooth(0.28f, 0.33f, hl.z));
                flow = Vector3.Lerp(flow, outward * 0.9f + Vector3.down * 0.6f + Vector3.back * 0.4f, ruff);
                return new Vtx { w = w, part = 4, q = new Vector4(bare, 0f, 0f, 0f), flow = flow, fur = fur };
            }

            foreach (int _ in Loft(bd, head, headRings, 36, 0.3f * hd, FaceAttr)) yield return 0;
            yield return 0;

            // ---- jaw
            var jaw = new Shape();
            // Jaw parts are lofted separately and bound only to the jaw bone (7) through JawAttr.
            jaw.Ell(HeadAt(0f, -0.087f, 0.215f), HeadR(house ? 0.05f : 0.054f, 0.025f, house ? 0.105f : 0.135f), 0f);
            jaw.Ell(HeadAt(0f, -0.092f, 0.33f), HeadR(house ? 0.026f : 0.032f, 0.023f, house ? 0.026f : 0.032f), 0.02f);
            for (int s = -1; s <= 1; s += 2)
                jaw.Ell(HeadAt(0.05f * s, -0.082f, 0.125f), HeadR(0.028f, 0.03f, 0.05f), 0.025f);
            var jawRings = new List<Ring>(32);
            Caps(jawRings, HeadAt(0f, -0.087f, 0.1f), Vector3.forward, Vector3.up, true, 5);
            for (int r = 0; r <= 16; r++)
                jawRings.Add(new Ring { o = HeadAt(0f, -0.087f, Mathf.Lerp(0.1f, 0.335f, r / 16f)), ax = Vector3.forward, up = Vector3.up });
            Caps(jawRings, HeadAt(0f, -0.09f, 0.335f), Vector3.forward, Vector3.up, false, 5);
            foreach (int _ in Loft(bd, jaw, jawRings, 20, 0.15f * hd, JawAttr)) yield return 0;

            // tongue
            if (house)
                Egg(bd, HeadAt(0f, -0.079f, 0.2f), Quaternion.identity, HeadR(0.026f, 0.008f, 0.05f), 6, 10, 0f, (u, pos) => new Vtx { w = W4.One(7), part = 10, q = new Vector4(1f, 0f, 0f, 0f) });
            else
                Egg(bd, HeadAt(0f, -0.071f, 0.215f), Quaternion.identity, HeadR(0.033f, 0.011f, 0.085f), 6, 10, 0f, (u, pos) => new Vtx { w = W4.One(7), part = 10, q = new Vector4(1f, 0f, 0f, 0f) });

            // canines and incisor rows
            for (int s = -1; s <= 1; s += 2)
            {
                // Per side: an upper canine hanging down from the head bone and a lower one rising
                // from the jaw bone.
                Strand(bd, HeadAt(0.03f * s, -0.06f, 0.322f), HeadAt(0.028f * s, -0.104f, 0.328f), 0.0085f * hd, 0.0012f * hd, Vector3.forward, 0.002f * hd, 6, new Vtx { w = W4.One(6), part = 11 });
                Strand(bd, HeadAt(0.023f * s, -0.078f, 0.338f), HeadAt(0.025f * s, -0.049f, 0.342f), 0.0075f * hd, 0.001f * hd, Vector3.forward, 0.0015f * hd, 6, new Vtx { w = W4.One(7), part = 11 });
            }
            // Flat ellipsoids for the upper (head-bound) and lower (jaw-bound) incisor rows.
            Egg(bd, HeadAt(0f, -0.066f, 0.352f), Quaternion.identity, HeadR(0.025f, 0.006f, 0.007f), 4, 10, 0f, (u, pos) => new Vtx { w = W4.One(6), part = 11 });
            Egg(bd, HeadAt(0f, -0.073f, 0.35f), Quaternion.identity, HeadR(0.02f, 0.005f, 0.006f), 4, 10, 0f, (u, pos) => new Vtx { w = W4.One(7), part = 11 });

            // nose
            if (house)
                Egg(bd, HeadAt(0f, 0.012f, 0.382f), Quaternion.Euler(-24f, 0f, 0f), HeadR(0.021f, 0.015f, 0.009f), 6, 14, 0f, (u, pos) => new Vtx { w = W4.One(6), part = 9 });
            else
                Egg(bd, HeadAt(0f, 0.016f, 0.386f), Quaternion.Euler(-22f, 0f, 0f), HeadR(tiger ? 0.034f : 0.031f, 0.021f, 0.011f), 6, 14, 0f, (u, pos) => new Vtx { w = W4.One(6), part = 9 });

            // eyes
            for (int s = -1; s <= 1; s += 2)
            {
                int eb = s < 0 ? 10 : 11;
                Vector3 ec = kit.bindPos[eb] + new Vector3(0f, 0f, -0.004f) * hd;
                if (!house)
                {
                    // Big cats get a plain ellipsoid eyeball whose unit direction xy goes to the
                    // shader in q.
                    Egg(bd, ec, Quaternion.Euler(0f, 16f * s, 10f * s), new Vector3(0.0182f, 0.0136f, 0.012f) * hd, 8, 14, 0f, (u, pos) => new Vtx { w = W4.One(eb), part = 8, q = new Vector4(u.x, u.y, 0f, 0f) });
                }
                else
                {
                    Quaternion er = Quaternion.Euler(0f, 10f * s, 7f * s);
                    Vector3 rad = eyeSize;
                    ec = eyeAt[s < 0 ? 0 : 1];
                    // House eyes use the Iris radial mapping in q and get a separate slit pupil
                    // patch below.
                    Egg(bd, ec, er, rad, 16, 20, 0f, (u, pos) => new Vtx { w = W4.One(eb), part = 8, q = Iris(u) });
                    // slit pupil laid just above the eyeball
                    var pupil = new Vector3[5, 11];
                    var pupilN = new Vector3[5, 11];
                    var pupilV = new Vtx[5, 11];
                    for (int r = 0; r < 5; r++)
                    {
                        for (int c = 0; c < 11; c++)
                        {
                            float vy = Mathf.Lerp(-0.74f, 0.74f, c / 10f);
                            // The slit's half-width follows an ellipse from 0.136 at the centre to
                            // 0.006 at the ends, vy ±0.74.
                            float half = 0.13f * Mathf.Sqrt(Mathf.Max(0f, 1f - vy / 0.74f * (vy / 0.74f))) + 0.006f;
                            float vx = Mathf.Lerp(-half, half, r / 4f);
                            float vz = Mathf.Sqrt(Mathf.Max(0f, 1f - vx * vx - vy * vy));
                            var v = new Vector3(vx, vy, vz);
                            // The ellipsoid normal is the unit direction divided by the radii. The
                            // patch is lifted a little along it so it does not coincide with the
                            // eyeball surface.
                            Vector3 vn = er * new Vector3(v.x / rad.x, v.y / rad.y, v.z / rad.z).normalized;
                            pupil[r, c] = ec + er * Vector3.Scale(v, rad) + vn * (0.0006f * hd);
                            pupilN[r, c] = vn;
                            pupilV[r, c] = new Vtx { w = W4.One(eb), part = 3, q = new Vector4(-1f, 0f, 0f, 0f), flow = Vector3.up, fur = 0f };
                        }
                    }
                    Emit(bd, pupil, pupilN, pupilV, er * Vector3.forward, er * Vector3.forward);
                }
            }

            // ears
            for (int s = -1; s <= 1; s += 2)
            {
                int eb = s < 0 ? 8 : 9;
                if (house)
                {
                    Quaternion er = Quaternion.Euler(-6f, 14f * s, -16f * s);
                    Vector3 rad = new Vector3(0.05f, 0.054f, 0.011f) * hd;
                    Vector3 ec = kit.bindPos[eb] + er * new Vector3(0f, 0.042f, 0f) * hd;
                    Vector3 earUp = er * Vector3.up;
                    // House ears: cupped and pointed. q holds x, height 0 to 1, and a front flag
                    // that also selects longer fur.
                    Egg(bd, ec, er, rad, 10, 16, 1.5f, (u, pos) => new Vtx { w = W4.One(eb), part = 7, q = new Vector4(u.x, 0.5f + 0.5f * u.y, u.z > 0f ? 1f : 0f, 0f), flow = earUp, fur = u.z > 0f ? 0.009f : 0.004f }, 0.7f);
                }
                else
                {
                    Quaternion er = Quaternion.Euler(-12f, 30f * s, -22f * s);
                    float k = tiger ? 1.02f : lioness ? 0.88f : 0.95f;
                    Vector3 rad = new Vector3(0.04f, 0.044f, 0.012f) * hd * k;
                    Vector3 ec = kit.bindPos[eb] + er * new Vector3(0f, 0.03f, 0f) * hd * k;
                    Vector3 earUp = er * Vector3.up;
                    Egg(bd, ec, er, rad, 8, 14, 1.6f, (u, pos) => new Vtx { w = W4.One(eb), part = 7, q = new Vector4(u.x, 0.5f + 0.5f * u.y, u.z > 0f ? 1f : 0f, 0f), flow = earUp, fur = u.z > 0f ? 0.007f : 0.004f }, 0f);
                }
            }

            // whiskers
            for (int s = -1; s <= 1; s += 2)
            {
                for (int row = 0; row < 3; row++)
                {
                    for (int col = 0; col < 4; col++)
                    {
                        // 3 rows × 4 columns per side, 24 whiskers in all, each a thin bowed
                        // strand on the head bone.
                        Vector3 root = HeadAt((0.05f + 0.006f * col) * s, -0.024f - 0.011f * row, 0.345f - 0.013f * col);
                        Vector3 dir = new Vector3(s * 1f, -0.12f - 0.12f * row + 0.06f * col, -0.45f + 0.1f * col).normalized;
                        // Length varies with a row/column pattern. Example: row 1, column 2 gives
                        // (0.085 + 0 + 0.03) head units, doubled for the house cat.
                        float length = (0.085f + 0.025f * ((row * 4 + col) % 3) + 0.015f * col) * hd * (house ? 2f : 1f);
                        Strand(bd, root, root + dir * length, (house ? 0.0008f : 0.0011f) * hd, 0.0004f * hd, Vector3.down, (house ? 0.02f : 0.008f) * hd, 3, new Vtx { w = W4.One(6), part = 13 });
                    }
                }
            }
            yield return 0;

            // ---- tail
            int tailRows = 40;
            int tailSides = 12;
            Vector3 tailRoot = kit.bindPos[30];
            float tailLen = an.TailLen;
            float tailSeg = tailLen / 8f;
            // The tail is a direct 40 × 13 grid, not a loft: a straight tube back from the tail
            // root along −z.
            var tailP = new Vector3[tailRows, tailSides + 1];
            var tailV = new Vtx[tailRows, tailSides + 1];
            for (int r = 0; r < tailRows; r++)
            {
                float along = tailLen * r / (tailRows - 1);
                float t01 = along / tailLen;
                float rad;
                float tuft = 0f;
                if (tiger)
                {
                    // Tiger and house tails taper and close to a point over the last 5–6% by a
                    // square-root falloff.
                    rad = Mathf.Lerp(0.058f, 0.033f, Mathf.Pow(t01, 0.8f)) * (t01 > 0.95f ? Mathf.Sqrt(Mathf.Max(0f, (1f - t01) / 0.05f)) : 1f);
                }
                else if (house)
                {
                    rad = Mathf.Lerp(0.04f, 0.029f, Mathf.Pow(t01, 0.8f)) * (t01 > 0.94f ? Mathf.Sqrt(Mathf.Max(0f, (1f - t01) / 0.06f)) : 1f);
                }
                else
                {
                    rad = Mathf.Lerp(0.05f, 0.022f, Mathf.Pow(Mathf.Clamp01(t01 / 0.82f), 0.8f));
                    // Other kinds get a tip tuft: the lion's bulges over the last 20%, and the
                    // rest over the last 15%. The last row collapses to radius 0.
                    if (t01 > 0.8f && lion)
                    {
                        tuft = Mathf.Clamp01((t01 - 0.8f) / 0.05f);
                        rad = 0.022f + 0.036f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Clamp01((t01 - 0.8f) / 0.2f)), 0.7f);
                    }
                    else if (t01 > 0.85f)
                    {
                        tuft = Mathf.Clamp01((t01 - 0.85f) / 0.05f);
                        rad = 0.022f + 0.02f * Mathf.Pow(Mathf.Sin(Mathf.PI * Mathf.Clamp01((t01 - 0.85f) / 0.15f)), 0.7f);
                    }
                    if (r == tailRows - 1) rad = 0f;
                }
                // The root ring is shrunk to 85% where it meets the body.
                if (r == 0) rad *= 0.85f;
                rad *= an.tail;
                for (int c = 0; c <= tailSides; c++)
                {
                    float ang = 2f * Mathf.PI * (c % tailSides) / tailSides;
                    tailP[r, c] = tailRoot + new Vector3(-Mathf.Sin(ang) * rad, Mathf.Cos(ang) * rad, -along);
                    var w = default(W4);
                    // Weights blend between consecutive tail bones centred on segment midpoints.
                    // Example: along 2.5 segments gives fs 2.0, so all weight goes to bone 32.
                    // Below half a segment it is bone 30, and past 7.5 segments bone 37.
                    float fs = along / tailSeg - 0.5f;
                    int fi = Mathf.FloorToInt(fs);
                    float fr = fs - fi;
                    if (r == 0)
                    {
                        // The root ring is split with the pelvis so the tail base bends with the
                        // body.
                        w.Add(1, 0.45f);
                        w.Add(30, 0.55f);
                    }
                    else if (fi < 0)
                    {
                        w.Add(30, 1f);
                    }
                    else if (fi >= 7)
                    {
                        w.Add(37, 1f);
                    }
                    else
                    {
                        w.Add(30 + fi, 1f - fr);
                        w.Add(30 + fi + 1, fr);
                    }
                    // 0 at the seam rising to 1 on the opposite side of the tail.
                    float ring = Mathf.Min(c % tailSides, tailSides - c % tailSides) * 2f / tailSides;
                    tailV[r, c] = new Vtx { w = w, part = 6, q = new Vector4(t01, ring, tuft, 0f), flow = Vector3.back, fur = Mathf.Lerp(house ? 0.014f : tiger ? 0.01f : 0.008f, 0.035f, tuft) };
                }
            }
            // The pointed last row collapses, so its normal falls back to the back axis.
            Emit(bd, tailP, null, tailV, Vector3.back, Vector3.back);

            // ---- mane
            if (lion)
            {
                var mane = new Shape();
                mane.Ell(Trunk(0f, 0.88f, 0.74f), TrunkR(0.24f, 0.26f, 0.28f, 0.74f), 0f);
                mane.Ell(hp + new Vector3(0f, -0.025f, 0f) * hd, new Vector3(0.205f, 0.19f, 0.115f) * hd, 0.08f);
                mane.Ell(Trunk(0f, 0.67f, 0.6f), TrunkR(0.16f, 0.19f, 0.16f, 0.6f), 0.08f);
                mane.Ell(Trunk(0f, 0.99f, 0.48f), TrunkR(0.19f, 0.11f, 0.18f, 0.48f), 0.08f);
                var maneRings = new List<Ring>(40);
                // The mane loft runs from body z 0.47 to just in front of the head. Ring heights
                // follow the neck line to the neck base, then to the head.
                float z0 = Trunk(0f, 0f, 0.47f).z;
                float z1 = hp.z + 0.06f * hd;
                Caps(maneRings, Trunk(0f, 0.92f, 0.47f), Vector3.forward, Vector3.up, true, 5);
                for (int r = 0; r <= 18; r++)
                {
                    float mzr = Mathf.Lerp(z0, z1, r / 18f);
                    float myr = mzr < nb.z
                        ? Mathf.Lerp(Trunk(0f, 0.92f, 0.47f).y, nb.y, Mathf.InverseLerp(z0, nb.z, mzr))
                        : Mathf.Lerp(nb.y, hp.y - 0.02f * hd, Mathf.InverseLerp(nb.z, z1, mzr));
                    maneRings.Add(new Ring { o = new Vector3(0f, myr, mzr), ax = Vector3.forward, up = Vector3.up });
                }
                Caps(maneRings, new Vector3(0f, hp.y - 0.02f * hd, z1), Vector3.forward, Vector3.up, false, 5);

                Vtx ManeAttr(int i, int j, float phi, Vector3 p, Vector3 n)
                {
                    float zl = BodyZ(p.z);
                    var w = default(W4);
                    // Binding follows the mane table from chest to head.
                    Along(ref w, zl, ManeBones);
                    float round = (phi <= Mathf.PI ? phi : 2f * Mathf.PI - phi) / Mathf.PI;
                    float fall = Mathf.InverseLerp(z0 - 0.1f, z1, p.z);
                    // Tone is centred on 0.5, and the same noise as ManeDisp's first layer drives
                    // fur length from 0.045 to 0.07.
                    float tone = Mathf.Clamp01(0.5f + 8f * (Mathf.PerlinNoise(j * 0.45f + 3f, i * 0.5f) - 0.45f) * 0.06f);
                    Vector3 flow = n * 0.4f + Vector3.down * 0.7f + Vector3.back * 0.5f;
                    return new Vtx { w = w, part = 12, q = new Vector4(round, fall, tone, 0f), flow = flow, fur = 0.045f + 0.025f * tone };
                }

                // The mane loft passes ManeDisp, so its vertices are displaced and their normals
                // recomputed.
                foreach (int _ in Loft(bd, mane, maneRings, 36, 0.6f, ManeAttr, ManeDisp)) yield return 0;
            }
            yield return 0;

            // ---- hit capsules and tints
            var caps = new List<Cap>(24);
            Vector3 s0 = an.S0;
            Vector3 h0 = an.H0;
            float bodyH = an.hgt * an.dep;
            // Capsules are stored in the bind-space local frames of their bones, so they follow
            // the pose through TransformPoint. The radii are at unit size.
            caps.Add(C(3, Local(3, s0 + new Vector3(0f, 0.03f * bodyH, 0.18f * an.len)), 3, Local(3, s0 + new Vector3(0f, 0.02f * bodyH, -0.14f * an.len)), 0.19f * an.wid, ZChest));
            caps.Add(C(3, Local(3, s0 + new Vector3(0f, -0.16f * bodyH, 0.16f * an.len)), 3, Local(3, s0 + new Vector3(0f, -0.17f * bodyH, -0.12f * an.len)), 0.17f * an.wid, ZChest));
            caps.Add(C(2, Local(2, (s0 + h0) * 0.5f + new Vector3(0f, 0f, 0.1f)), 1, Local(1, h0 + new Vector3(0f, 0.01f * bodyH, -0.2f * an.len)), 0.16f * an.wid, ZBelly));
            caps.Add(C(2, Local(2, (s0 + h0) * 0.5f + new Vector3(0f, -0.15f * bodyH, 0.1f)), 1, Local(1, h0 + new Vector3(0f, -0.13f * bodyH, -0.22f * an.len)), 0.15f * an.wid, ZBelly));
            // The neck capsule runs from bone 4 to half the neck length along bone 5's local z.
            // The lion's is wider to cover the mane.
            caps.Add(C(4, Vector3.zero, 5, new Vector3(0f, 0f, an.NeckLen * 0.5f), (lion ? 0.2f : 0.125f) * an.head, ZNeck));
            caps.Add(C(6, new Vector3(0f, -0.01f, 0.06f) * hd, 6, new Vector3(0f, -0.03f, 0.3f) * hd, 0.12f * hd, ZHead));
            // Three capsules per leg: upper, lower, and one from the foot bone into the paw. Leg
            // capsules lie along each bone's local +z.
            for (int leg = 0; leg < 4; leg++)
            {
                bool fore = leg < 2;
                int lb = SwingBigCatRig.LegBone(leg);
                int zone = ZLegLF + leg;
                if (fore)
                {
                    caps.Add(C(lb + 1, Vector3.zero, lb + 1, new Vector3(0f, 0f, an.Hum), 0.085f * an.hgt, zone));
                    caps.Add(C(lb + 2, Vector3.zero, lb + 2, new Vector3(0f, 0f, an.Rad), 0.06f * an.hgt, zone));
                    caps.Add(C(lb + 3, Vector3.zero, lb + 4, new Vector3(0f, -0.01f, 0.07f) * an.hgt, 0.05f * an.hgt, zone));
                }
                else
                {
                    caps.Add(C(lb, Vector3.zero, lb, new Vector3(0f, 0f, an.Fem), 0.105f * an.hgt, zone));
                    caps.Add(C(lb + 1, Vector3.zero, lb + 1, new Vector3(0f, 0f, an.Tib), 0.06f * an.hgt, zone));
                    caps.Add(C(lb + 2, Vector3.zero, lb + 3, new Vector3(0f, -0.01f, 0.06f) * an.hgt, 0.045f * an.hgt, zone));
                }
            }
            // Two tail capsules: tail 1 to tail 5, and tail 5 to one segment beyond tail 8.
            caps.Add(C(30, Vector3.zero, 34, Vector3.zero, 0.045f * an.tail, ZTail));
            caps.Add(C(34, Vector3.zero, 37, new Vector3(0f, 0f, an.TailLen / 8f), 0.032f * an.tail, ZTail));
            // Twenty capsules in all: chest 2, belly 2, neck, head, 12 for the legs and 2 for the
            // tail.
            kit.caps = caps.ToArray();
            kit.fur = lion ? Tawny : tiger ? Orange : house ? new Color(0.86f, 0.48f, 0.18f) : new Color(0.78f, 0.62f, 0.4f);
            kit.furHead = kit.fur;
        }

        private static void Finish(Kit kit, Builder bd)
        {
            // Rescales everything Build produced when the unit is not 1, then creates the mesh,
            // bind matrices, materials and culling bounds.
            SwingBigCatRig.Anatomy a = kit.a;
            float unit = kit.unit;
            if (!Mathf.Approximately(unit, 1f))
            {
                for (int i = 0; i < bd.v.Count; i++) bd.v[i] *= unit;
                for (int i = 0; i < bd.uv0.Count; i++)
                {
                    Vector4 t = bd.uv0[i];
                    // Arc-length UVs scale by unit × 2 and fur lengths by HouseFur, while UV0.w is
                    // kept.
                    bd.uv0[i] = new Vector4(t.x * unit * 2f, t.y * unit * 2f, t.z * HouseFur, t.w);
                }
                for (int i = 0; i < bd.at.Count; i++)
                {
                    Vector4 t = bd.at[i];
                    bd.at[i] = new Vector4(t.x * unit, t.y * unit, t.z * unit, t.w);
                }
                // The bind pose and capsule endpoints and radii scale with the mesh so skinning
                // and queries match. Bind rotations are unchanged.
                for (int i = 0; i < R; i++) kit.bindPos[i] *= unit;
                for (int i = 0; i < kit.caps.Length; i++)
                {
                    Cap c = kit.caps[i];
                    c.la *= unit;
                    c.lb *= unit;
                    c.r *= unit;
                    kit.caps[i] = c;
                }
            }
            var mesh = new Mesh { name = "Big cat (" + a.kind + ")" };
            // Meshes above 65000 vertices need 32-bit indices.
            mesh.indexFormat = bd.v.Count > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(bd.v);
            mesh.SetNormals(bd.n);
            mesh.SetTangents(bd.tan);
            // UV0 holds the arc-length coordinates and fur length, UV2 the bind positions and part
            // ids, and UV3 the per-part attributes. UV1 is left unset.
            mesh.SetUVs(0, bd.uv0);
            mesh.SetUVs(2, bd.at);
            mesh.SetUVs(3, bd.q);
            mesh.boneWeights = bd.w.ToArray();
            var binds = new Matrix4x4[R];
            for (int i = 0; i < R; i++)
                binds[i] = Matrix4x4.TRS(kit.bindPos[i], kit.bindRot[i], Vector3.one).inverse;
            mesh.bindposes = binds;
            mesh.subMeshCount = 1;
            mesh.SetTriangles(bd.tri, 0, false);
            mesh.RecalculateBounds();
            kit.mesh = mesh;
            // Materials are built after the mesh because the combining helper takes the mesh.
            kit.mats = Materials(kit);
            float extent = Mathf.Max(a.len, Mathf.Max(a.hgt, a.tail)) * unit;
            // Example: with extent E, the bounds are centred at (0, −0.1E, −0.15E) with size 2.6E
            // × 2.6E × 4E.
            kit.bounds = new Bounds(new Vector3(0f, -0.1f, -0.15f) * extent, new Vector3(2.6f, 2.6f, 4f) * extent);
        }

        // ------------------------------------------------------------ Skin weights

        private static void Along(ref W4 w, float z, (float[], int[]) t)
        {
            // Piecewise-linear weights between neighbouring stations, clamped to the first and
            // last bone at the ends. Example: trunk z 0.18 splits half to bone 40 and half to bone
            // 41.
            float[] zs = t.Item1;
            int[] bs = t.Item2;
            if (z <= zs[0])
            {
                w.Add(bs[0], 1f);
                return;
            }
            for (int i = 0; i < zs.Length - 1; i++)
            {
                if (z <= zs[i + 1])
                {
                    float k = (z - zs[i]) / (zs[i + 1] - zs[i]);
                    w.Add(bs[i], 1f - k);
                    w.Add(bs[i + 1], k);
                    return;
                }
            }
            w.Add(bs[bs.Length - 1], 1f);
        }

        /// <summary>
        /// Leg weights by depth below the leg top. The fore leg blends blade and chest at the top,
        /// then the upper arm; the hind leg blends femur and pelvis above the top. Below that,
        /// Joint handles the rest.
        /// </summary>
        private static void LegWeights(ref W4 w, bool fore, int side, float dy, float l1, float l2, float l3, float h)
        {
            int first = SwingBigCatRig.LegBone(fore ? (side < 0 ? 0 : 1) : (side < 0 ? 2 : 3));
            if (fore)
            {
                int blade = first;
                int upper = first + 1;
                int lower = first + 2;
                int hand = first + 3;
                int paw = first + 4;
                if (dy > 0.1f * h)
                {
                    w.Add(blade, 0.55f);
                    w.Add(3, 0.45f);
                    return;
                }
                if (dy > -0.04f * h)
                {
                    float k = Mathf.InverseLerp(0.1f * h, -0.04f * h, dy);
                    w.Add(blade, 0.55f * (1f - k));
                    w.Add(3, 0.45f * (1f - k));
                    w.Add(upper, k);
                    return;
                }
                Joint(ref w, dy, -l1, 0.04f * h, upper, lower, -(l1 + l2), 0.03f * h, hand, -(l1 + l2 + l3), paw);
                return;
            }
            int femur = first;
            int tibia = first + 1;
            int foot = first + 2;
            int hindPaw = first + 3;
            if (dy > 0f)
            {
                // Above the hip the pelvis share rises to 50% at 0.14 height. Example: dy = 0.07
                // height gives femur 0.75, pelvis 0.25.
                float k = Mathf.Clamp01(dy / (0.14f * h));
                w.Add(femur, 1f - 0.5f * k);
                w.Add(1, 0.5f * k);
                return;
            }
            Joint(ref w, dy, -l1, 0.04f * h, femur, tibia, -(l1 + l2), 0.03f * h, foot, -(l1 + l2 + l3), hindPaw);
        }

        /// <summary>
        /// Full weight on each segment, linear blends of half-width s around joints j1 and j2, and
        /// the last bone sharing 30% below end + 0.01. Example: dy exactly at j1 gives 0.5 on each
        /// of b1 and b2.
        /// </summary>
        private static void Joint(ref W4 w, float dy, float j1, float s1, int b1, int b2, float j2, float s2, int b3, float end, int b4)
        {
            if (dy > j1 + s1)
            {
                w.Add(b1, 1f);
                return;
            }
            if (dy > j1 - s1)
            {
                float k = Mathf.InverseLerp(j1 + s1, j1 - s1, dy);
                w.Add(b1, 1f - k);
                w.Add(b2, k);
                return;
            }
            if (dy > j2 + s2)
            {
                w.Add(b2, 1f);
                return;
            }
            if (dy > j2 - s2)
            {
                float k = Mathf.InverseLerp(j2 + s2, j2 - s2, dy);
                w.Add(b2, 1f - k);
                w.Add(b3, k);
                return;
            }
            if (dy > end + 0.01f)
            {
                w.Add(b3, 1f);
                return;
            }
            w.Add(b3, 0.7f);
            w.Add(b4, 0.3f);
        }

        private static float Gauss(float x)
        {
            // Gaussian bump: 1 at 0, about 0.37 at ±1.
            return Mathf.Exp(-x * x);
        }

        private static float Band(float x, float a, float b)
        {
            // A trapezoid: 1 inside [a, b], falling to 0 over 0.08 beyond each end. Example: x = a
            // − 0.04 gives 0.5.
            return Mathf.Clamp01(Mathf.Min((x - a) / 0.08f + 1f, (b - x) / 0.08f + 1f)) * (x >= a - 0.08f && x <= b + 0.08f ? 1f : 0f);
        }

        private static float Smooth(float a, float b, float x)
        {
            // Smoothstep. Passing a greater than b reverses it, giving 1 below b and 0 above a, as
            // the head and jaw attributes use.
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        // ------------------------------------------------------------ Shared data

        private static readonly Kit[] _kits = new Kit[System.Enum.GetValues(typeof(SwingBigCat.Kind)).Length];
        /// <summary>
        /// A kind's in-progress build iterator is shared by Warm and KitOf. It is null when no
        /// build is pending.
        /// </summary>
        private static readonly IEnumerator<int>[] _making = new IEnumerator<int>[_kits.Length];

        private static readonly Color Tawny = new Color(0.74f, 0.56f, 0.34f);
        private static readonly Color TawnyBack = new Color(0.6f, 0.43f, 0.25f);
        private static readonly Color Cream = new Color(0.9f, 0.83f, 0.68f);
        private static readonly Color Orange = new Color(0.86f, 0.45f, 0.12f);
        private static readonly Color OrangeBack = new Color(0.7f, 0.32f, 0.07f);
        private static readonly Color Chalk = new Color(0.95f, 0.92f, 0.85f);

        /// <summary>
        /// Stations and bones are read in lockstep by Along, so both arrays must keep equal length.
        /// Repeated bones, like 3 at 0.36 and 0.6, merge into one weight.
        /// </summary>
        private static readonly float[] TrunkZ = { -0.42f, -0.3f, -0.165f, -0.03f, 0.11f, 0.25f, 0.36f, 0.6f, 0.7f, 0.8f, 0.9f, 1f };
        private static readonly int[] TrunkB = { 1, 38, 39, 2, 40, 41, 3, 3, 4, 42, 5, 6 };
        private static readonly (float[], int[]) TrunkBones = (TrunkZ, TrunkB);
        private static readonly (float[], int[]) ManeBones = (new[] { 0.4f, 0.62f, 0.72f, 0.82f, 0.92f, 1.04f }, new[] { 3, 3, 4, 42, 5, 6 });

        /// <summary>
        /// Shared per-kind data. Everything except the anatomy is written by Making, Build and
        /// Finish, then read by all instances of that kind.
        /// </summary>
        private sealed class Kit
        {
            public SwingBigCatRig.Anatomy a;
            public Mesh mesh;
            public Material[] mats;
            public Bounds bounds;
            public Cap[] caps;
            public Color fur;
            public Color furHead;
            public Vector3[] bindPos = new Vector3[43];
            public Quaternion[] bindRot = new Quaternion[43];
            public float unit = 1f;
        }

        /// <summary>
        /// Parallel vertex attribute lists, appended together in Emit so index i refers to the same
        /// vertex in each.
        /// </summary>
        private sealed class Builder
        {
            public readonly List<Vector3> v = new List<Vector3>(12000);
            public readonly List<Vector3> n = new List<Vector3>(12000);
            public readonly List<Vector4> tan = new List<Vector4>(12000);
            public readonly List<Vector4> uv0 = new List<Vector4>(12000);
            public readonly List<Vector4> at = new List<Vector4>(12000);
            public readonly List<Vector4> q = new List<Vector4>(12000);
            public readonly List<BoneWeight> w = new List<BoneWeight>(12000);
            public readonly List<int> tri = new List<int>(64000);
        }

        /// <summary>Up to four bone influences; extra ones replace the weakest.</summary>
        private struct W4
        {
            public int b0, b1, b2, b3;
            public float w0, w1, w2, w3;

            /// <summary>
            /// Weights at or below 0.0001 are ignored. A repeated bone adds to its slot, and a new
            /// bone takes a free slot or replaces the weakest only if it is heavier. The weight
            /// checks keep an empty slot's default bone 0 from matching.
            /// </summary>
            public void Add(int b, float w)
            {
                if (w <= 0.0001f) return;
                if (b == b0 && w0 > 0f) { w0 += w; return; }
                if (b == b1 && w1 > 0f) { w1 += w; return; }
                if (b == b2 && w2 > 0f) { w2 += w; return; }
                if (b == b3 && w3 > 0f) { w3 += w; return; }
                if (w0 <= 0f) { b0 = b; w0 = w; return; }
                if (w1 <= 0f) { b1 = b; w1 = w; return; }
                if (w2 <= 0f) { b2 = b; w2 = w; return; }
                if (w3 <= 0f) { b3 = b; w3 = w; return; }
                float least = Mathf.Min(Mathf.Min(w0, w1), Mathf.Min(w2, w3));
                if (w <= least) return;
                if (w0 == least) { b0 = b; w0 = w; return; }
                if (w1 == least) { b1 = b; w1 = w; return; }
                if (w2 == least) { b2 = b; w2 = w; return; }
                b3 = b;
                w3 = w;
            }

            public void Scale(float k)
            {
                // Scales all four weights by k; renormalisation is left to Done.
                w0 *= k;
                w1 *= k;
                w2 *= k;
                w3 *= k;
            }

            public BoneWeight Done()
            {
                // With no weight at all, the vertex goes fully to the chest bone (3). Otherwise
                // weights are normalised to sum to 1.
                float sum = w0 + w1 + w2 + w3;
                if (sum <= 1e-6f) return new BoneWeight { boneIndex0 = 3, weight0 = 1f };
                int[] b = { b0, b1, b2, b3 };
                float[] w = { w0 / sum, w1 / sum, w2 / sum, w3 / sum };
                // Sorted heaviest first. Empty slots get bone index 0 with zero weight.
                for (int i = 0; i < 4; i++)
                {
                    for (int j = i + 1; j < 4; j++)
                    {
                        if (w[j] > w[i])
                        {
                            float tw = w[i]; w[i] = w[j]; w[j] = tw;
                            int tb = b[i]; b[i] = b[j]; b[j] = tb;
                        }
                    }
                }
                return new BoneWeight
                {
                    boneIndex0 = b[0], weight0 = w[0],
                    boneIndex1 = w[1] > 0f ? b[1] : 0, weight1 = w[1],
                    boneIndex2 = w[2] > 0f ? b[2] : 0, weight2 = w[2],
                    boneIndex3 = w[3] > 0f ? b[3] : 0, weight3 = w[3]
                };
            }

            public static W4 One(int b)
            {
                var w = default(W4);
                w.Add(b, 1f);
                return w;
            }
        }

        /// <summary>A signed-distance shape of smoothly blended ellipsoids and rods.</summary>
        private sealed class Shape
        {
            /// <summary>
            /// Array copy of the primitives, rebuilt on the next D call after any primitive is
            /// added.
            /// </summary>
            private Prim[] _flat;
            private readonly List<Prim> _p = new List<Prim>(32);

            public Shape Ell(Vector3 c, Vector3 r, float k)
            {
                _p.Add(new Prim { type = 0, c = c, r = r, k = k });
                _flat = null;
                return this;
            }

            public Shape Ell(Vector3 c, Vector3 r, Quaternion q, float k)
            {
                _p.Add(new Prim { type = 0, c = c, r = r, iq = Quaternion.Inverse(q), rot = true, k = k });
                _flat = null;
                return this;
            }

            public Shape Rod(Vector3 a, float ra, Vector3 b, float rb, float k)
            {
                _p.Add(new Prim { type = 1, c = a, b = b, ra = ra, rb = rb, k = k });
                _flat = null;
                return this;
            }

            public Shape Dent(Vector3 c, Vector3 r, Quaternion q, float k)
            {
                _p.Add(new Prim { type = 0, op = 1, c = c, r = r, iq = Quaternion.Inverse(q), rot = true, k = k });
                _flat = null;
                return this;
            }

            public Shape Floor(float y, float k)
            {
                _p.Add(new Prim { type = 2, op = 2, c = new Vector3(0f, y, 0f), k = k });
                _flat = null;
                return this;
            }

            /// <summary>
            /// Signed distance, negative inside: primitives are combined in insertion order with
            /// smooth union, subtraction (dents) or intersection (floor).
            /// </summary>
            public float D(Vector3 p)
            {
                if (_flat == null) _flat = _p.ToArray();
                // Starting from 1e9, the first union returns that primitive's distance unchanged
                // whatever its k.
                float dist = 1e9f;
                for (int i = 0; i < _flat.Length; i++)
                {
                    ref Prim pr = ref _flat[i];
                    float d;
                    if (pr.type == 0)
                    {
                        Vector3 e = p - pr.c;
                        if (pr.rot) e = pr.iq * e;
                        float x = e.x / pr.r.x;
                        float y = e.y / pr.r.y;
                        float z = e.z / pr.r.z;
                        float k0 = Mathf.Sqrt(x * x + y * y + z * z);
                        float gx = x / pr.r.x;
                        float gy = y / pr.r.y;
                        float gz = z / pr.r.z;
                        float k1 = Mathf.Sqrt(gx * gx + gy * gy + gz * gz);
                        // Approximate ellipsoid distance from the scaled radius and its gradient.
                        // At the exact centre the gradient is zero, so it returns minus the
                        // smallest radius.
                        d = k1 > 1e-9f ? k0 * (k0 - 1f) / k1 : -Mathf.Min(pr.r.x, Mathf.Min(pr.r.y, pr.r.z));
                    }
                    else if (pr.type == 1)
                    {
                        Vector3 pa = p - pr.c;
                        Vector3 ba = pr.b - pr.c;
                        float h = Mathf.Clamp01(Vector3.Dot(pa, ba) / Mathf.Max(1e-9f, ba.sqrMagnitude));
                        // Capsule with a radius varying linearly from ra to rb along the clamped
                        // projection.
                        d = (pa - ba * h).magnitude - Mathf.Lerp(pr.ra, pr.rb, h);
                    }
                    else
                    {
                        // Positive below the plane, so intersecting with it removes what lies
                        // below y.
                        d = pr.c.y - p.y;
                    }
                    if (pr.op == 0) dist = SMin(dist, d, pr.k);
                    else if (pr.op == 1) dist = -SMin(-dist, d, pr.k);
                    else dist = -SMin(-dist, -d, pr.k);
                }
                return dist;
            }

            /// <summary>Distance along <paramref name="d"/> from inside point <paramref name="o"/> to the surface.</summary>
            public float Exit(Vector3 o, Vector3 d, float hint, float tMax)
            {
                // The marched start point o must be inside the shape.
                float t = 0f;
                // Starts at 80% of the previous column's exit distance when that point is still
                // inside, skipping most of the march.
                if (hint > 0f && D(o + d * (hint * 0.8f)) < 0f) t = hint * 0.8f;
                float v = D(o + d * t);
                if (v >= 0f)
                {
                    // A start point outside the shape is counted in Misses and gives distance 0.
                    Misses++;
                    return 0f;
                }
                float prev = t;
                int steps = 0;
                // Steps by 90% of the inside distance, at least 0.0012, capped at 300 steps or
                // tMax. It returns tMax if it never leaves the shape.
                while (v < 0f && t < tMax && steps++ < 300)
                {
                    prev = t;
                    t += Mathf.Max(-v * 0.9f, 0.0012f);
                    v = D(o + d * t);
                }
                if (v < 0f) return tMax;
                float lo = prev;
                float hi = t;
                // Eleven bisections shrink the bracket between the last inside and first outside
                // point by 2048 times.
                for (int i = 0; i < 11; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (D(o + d * mid) < 0f) lo = mid;
                    else hi = mid;
                }
                return (lo + hi) * 0.5f;
            }

            public Vector3 Normal(Vector3 p)
            {
                var a = new Vector3(1f, -1f, -1f);
                var b = new Vector3(-1f, -1f, 1f);
                var c = new Vector3(-1f, 1f, -1f);
                var d = new Vector3(1f, 1f, 1f);
                // Gradient from four tetrahedral samples 0.0012 apart, at four D calls per normal.
                Vector3 g = a * D(p + a * 0.0012f) + b * D(p + b * 0.0012f) + c * D(p + c * 0.0012f) + d * D(p + d * 0.0012f);
                // The negated comparison also catches NaN gradients, which fall back to up.
                if (!(g.sqrMagnitude > 1e-14f)) return Vector3.up;
                return g.normalized;
            }

            private struct Prim
            {
                /// <summary>
                /// type selects the distance formula and op the combination in D.
                /// </summary>
                public int type;   // 0 ellipsoid, 1 rod, 2 floor plane
                public int op;     // 0 union, 1 subtract, 2 intersect
                public Vector3 c;
                public Vector3 b;
                public Vector3 r;
                public Quaternion iq;
                public bool rot;
                public float ra;
                public float rb;
                public float k;
            }
        }

        /// <summary>
        /// Capsule endpoints in bind-space local frames of bones a and b, with the radius at unit
        /// size and the hit zone it reports.
        /// </summary>
        private struct Cap
        {
            public int a;
            public int b;
            public Vector3 la;
            public Vector3 lb;
            public float r;
            public int zone;
        }

        /// <summary>
        /// A loft ring: origin inside the shape, axis, up for phi 0, and beta tilting rays toward
        /// the axis for end caps.
        /// </summary>
        private struct Ring
        {
            public Vector3 o;
            public Vector3 ax;
            public Vector3 up;
            public float beta;
        }

        /// <summary>
        /// Arguments: ring index, column index (seam already wrapped to 0), angle around the ring,
        /// position and normal.
        /// </summary>
        private delegate Vtx VAttr(int i, int j, float phi, Vector3 p, Vector3 n);

        /// <summary>
        /// Per-vertex data from attribute functions: bone weights, part id (stored in UV2.w),
        /// attributes for UV3, fur direction for the tangent, and fur length for UV0.z.
        /// </summary>
        private struct Vtx
        {
            public W4 w;
            public int part;
            public Vector4 q;
            public Vector3 flow;
            public float fur;
        }
    }
}
