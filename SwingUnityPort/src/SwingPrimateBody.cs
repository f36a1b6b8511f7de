/*
 * Builds, caches and hands out one skinned body per primate kind. Anatomy.Of lays out a kind's
 * joints in meters. Build sculpts the trunk, limbs, head and any tail into a Builder, yielding
 * after each step, and Making wraps that in an iterator that ends by baking the mesh with every
 * bone at its BonePos rest point. Warm advances that iterator within a time budget, Get drains it
 * at once, and both leave the mesh in a per-kind slot. Materials for each kind and coat are made
 * after the mesh, which the fur shells take. Make clones the rest skeleton as transforms and wires
 * up a tinted SkinnedMeshRenderer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    using static SwingSculpt;

    /// <summary>
    /// The primates' bodies: one sculpted, skinned mesh per kind, built over its own skeleton,
    /// with the coat and fur materials it wears.
    /// </summary>
    public static class SwingPrimateBody
    {
        /// <summary>
        /// The numeric values (Macaque 0, Gibbon 1, Gorilla 2) index the three-slot caches _anat,
        /// _mesh and _making. They also form the _mats key and are passed to
        /// SwingMuscles.PrimatePlan, so reordering or inserting a kind shifts all of these.
        /// </summary>
        public enum Kind
        {
            Macaque,
            Gibbon,
            Gorilla,
        }

        /// <summary>
        /// Bone indices shared by every per-bone array: BoneNames, the rest poses in Making and the
        /// bones array in Make. Each limb chain is contiguous so ArmBone and LegBone can add an
        /// offset. The tail bones are Tail0 through Tail0 + TailN − 1, i.e. 27 to 31. TailN is a
        /// count, not an index. The extra spine and neck bones follow at 32 to 36, giving Count =
        /// 37.
        /// </summary>
        public const int Hips = 0, Spine = 1, Chest = 2, Neck = 3, Head = 4, Jaw = 5, Lids = 6,
            ScapL = 7, ArmL = 8, ForeL = 9, HandL = 10, Fing1L = 11, Fing2L = 12,
            ScapR = 13, ArmR = 14, ForeR = 15, HandR = 16, Fing1R = 17, Fing2R = 18,
            ThighL = 19, ShinL = 20, FootL = 21, ToesL = 22, ThighR = 23, ShinR = 24, FootR = 25, ToesR = 26,
            Tail0 = 27, TailN = 5, Spine1 = 32, Spine2 = 33, Spine4 = 34, Spine5 = 35, NeckM = 36, Count = 37;
        /// <summary>
        /// Seven spine samples, matching the lengths of SpineBones, BackAt, Anatomy.back and
        /// Anatomy.backRest.
        /// </summary>
        public const int SpineN = 7;
        public const int KindN = 3;
        /// <summary>How much bigger the gorilla's head is than the macaque's it is modelled on.</summary>
        public const float GorillaHead = 1.3f;
        /// <summary>
        /// The spine bones from pelvis to chest, listed in height order so each lines up with its
        /// BackAt fraction. The old Spine bone sits in the middle at .5, between Spine2 and Spine4.
        /// </summary>
        public static readonly int[] SpineBones = { Hips, Spine1, Spine2, Spine, Spine4, Spine5, Chest };
        /// <summary>
        /// Fractions of the pelvis-to-chest span where each SpineBones entry sits. TrunkW uses them
        /// to pick the two neighbouring spine bones for a skin point. Anatomy.Of uses them for
        /// backRest and for SwingSpine.Lay.
        /// </summary>
        public static readonly float[] BackAt = { 0f, 1f / 6f, 2f / 6f, .5f, 2f / 3f, 5f / 6f, 1f };
        /// <summary>
        /// Listed in the same order as the index constants (37 entries), so BoneNames[b] names bone
        /// b when Make creates the transforms.
        /// </summary>
        public static readonly string[] BoneNames =
        {
            "hips", "spine", "chest", "neck", "head", "jaw", "lids",
            "scapula L", "arm L", "forearm L", "hand L", "fingers L", "finger tips L",
            "scapula R", "arm R", "forearm R", "hand R", "fingers R", "finger tips R",
            "thigh L", "shin L", "foot L", "toes L", "thigh R", "shin R", "foot R", "toes R",
            "tail 1", "tail 2", "tail 3", "tail 4", "tail 5",
            "spine 1", "spine 2", "spine 4", "spine 5", "neck mid",
        };

        /// <summary>
        /// side 0 is left (negative x) and 1 is right. For arms k runs 0 to 5: scapula, arm,
        /// forearm, hand, fingers, finger tips. For legs k runs 0 to 3: thigh, shin, foot, toes.
        /// Example: ArmBone(1, 2) = 13 + 2 = 15, ForeR; LegBone(0, 3) = 19 + 3 = 22, ToesL. k is
        /// not range-checked.
        /// </summary>
        public static int ArmBone(int side, int k) => (side == 0 ? ScapL : ScapR) + k;
        public static int LegBone(int side, int k) => (side == 0 ? ThighL : ThighR) + k;

        /// <summary>The primate's proportions in meters.</summary>
        public sealed class Anatomy
        {
            public Kind kind;
            /// <summary>
            /// Joint points in body space: y is height above the ground (ankles sit at .035), z
            /// points forward (eyes are ahead of the head) and x points to the side.
            /// </summary>
            public Vector3 pelvis, chest, neck, head, headMid, jaw;
            public Vector3 eye;
            public float eyeX, eyeR, headR;
            /// <summary>
            /// Two-slot arrays indexed by side: [0] is the left limb at negative x, [1] the right.
            /// </summary>
            public readonly Vector3[] scap = new Vector3[2], shoulder = new Vector3[2], elbow = new Vector3[2], wrist = new Vector3[2];
            public readonly Vector3[] knuckle = new Vector3[2], fingMid = new Vector3[2], tip = new Vector3[2];     // L,R
            public readonly Vector3[] hip = new Vector3[2], knee = new Vector3[2], ankle = new Vector3[2], ball = new Vector3[2], toeTip = new Vector3[2];
            /// <summary>
            /// Filled by SwingSpine.Lay at the end of Of. BonePos reads entries 1, 2, 4 and 5 for
            /// the extra spine bones.
            /// </summary>
            public readonly Vector3[] back = new Vector3[7];
            public readonly Vector3[] sternum = new Vector3[2];
            /// <summary>
            /// Stays empty unless tailLen is positive, which only the macaque sets. Build and
            /// BonePos test its Length to tell whether there is a tail.
            /// </summary>
            public Vector3[] tail = new Vector3[0];
            public float upper, fore, palm, finger, thigh, shin, heel, footLen;
            /// <summary>
            /// clav, like sternum, is only set in the gorilla branch. TrunkW's collar-bone
            /// weighting runs only when clav is above zero.
            /// </summary>
            public float trunk, tailLen, clav;
            public float kg;
            public float trunkR, armR, legR;
            /// <summary>
            /// Per-sample rest offsets handed to SwingSpine.Lay together with BackAt.
            /// </summary>
            public readonly Vector2[] backRest = new Vector2[7];
            /// <summary>
            /// Builds a fresh anatomy with no caching; the outer Of caches it. One branch per kind
            /// sets lengths and joint points, then a shared tail derives hands, feet, tail and back
            /// from them.
            /// </summary>
            public static Anatomy Of(Kind k)
            {
                var A = new Anatomy { kind = k };
                if (k == Kind.Macaque)
                {
                    A.kg = 5.5f; A.trunk = .275f; A.trunkR = .075f; A.armR = .028f; A.legR = .04f;
                    A.upper = .15f; A.fore = .15f; A.palm = .052f; A.finger = .046f;
                    A.thigh = .155f; A.shin = .155f; A.heel = .028f; A.footLen = .105f;
                    A.tailLen = .225f;
                    A.pelvis = new Vector3(0, .36f, -.005f);
                    A.chest = new Vector3(0, .635f, 0);
                    A.neck = new Vector3(0, .665f, .012f);
                    A.head = new Vector3(0, .70f, .022f);
                    A.headMid = A.head + new Vector3(0, .052f, .006f);
                    A.headR = .052f;
                    A.eye = A.head + new Vector3(0, .062f, .047f);
                    A.eyeX = .0185f; A.eyeR = .0088f;
                    A.jaw = A.head + new Vector3(0, .024f, .028f);
                    for (int side = 0; side < 2; side++)
                    {
                        float s = side == 0 ? -1f : 1f;
                        A.scap[side] = new Vector3(.028f * s, .626f, -.022f);
                        A.shoulder[side] = new Vector3(.078f * s, .616f, 0);
                        A.elbow[side] = new Vector3(.083f * s, .466f, -.006f);
                        A.wrist[side] = new Vector3(.086f * s, .316f, 0);
                        A.hip[side] = new Vector3(.048f * s, .345f, 0);
                        A.knee[side] = new Vector3(.05f * s, .19f, .008f);
                        A.ankle[side] = new Vector3(.052f * s, .035f, 0);
                    }
                }
                else if (k == Kind.Gorilla)
                {
                    A.kg = 17.2f; A.trunk = .31f; A.trunkR = .112f; A.armR = .050f; A.legR = .060f;
                    A.upper = .1904f; A.fore = .1703f; A.palm = .058f; A.finger = .050f;
                    A.thigh = .1356f; A.shin = .1356f; A.heel = .034f; A.footLen = .130f;
                    A.tailLen = 0;                                 // a gorilla has no tail at all
                    A.pelvis = new Vector3(0, .32f, -.008f);
                    A.chest = new Vector3(0, .630f, 0);
                    A.neck = new Vector3(0, .652f, .022f);
                    A.head = new Vector3(0, .668f, .036f);
                    // The gorilla's face points are the macaque's offsets from the head scaled by
                    // 1.3. For example headR = .052 · 1.3 = .0676. Build scales the sculpted head
                    // mesh by the same factor so the mesh matches these joints.
                    const float gs = GorillaHead;
                    A.headMid = A.head + new Vector3(0, .052f, .006f) * gs;
                    A.headR = .052f * gs;
                    A.eye = A.head + new Vector3(0, .062f, .047f) * gs;
                    A.eyeX = .0185f * gs; A.eyeR = .0088f * gs;
                    A.jaw = A.head + new Vector3(0, .024f, .028f) * gs;
                    for (int side = 0; side < 2; side++)
                    {
                        float s = side == 0 ? -1f : 1f;
                        A.scap[side] = new Vector3(.042f * s, .620f, -.032f);
                        A.shoulder[side] = new Vector3(.122f * s, .605f, 0);
                        A.elbow[side] = new Vector3(.130f * s, .415f, -.010f);
                        A.wrist[side] = new Vector3(.134f * s, .245f, 0);
                        A.hip[side] = new Vector3(.066f * s, .305f, 0);
                        A.knee[side] = new Vector3(.070f * s, .170f, .012f);
                        A.ankle[side] = new Vector3(.072f * s, .035f, 0);
                        A.sternum[side] = new Vector3(.012f * s, .598f, .055f);        // the end of the clavicle, at the breastbone
                    }
                    // Collar-bone length from the breastbone end to the shoulder: the difference
                    // (.11, .007, −.055) gives about .123 m. Its being nonzero is what switches on
                    // TrunkW's scapula weighting.
                    A.clav = (A.shoulder[1] - A.sternum[1]).magnitude;
                }
                else
                {
                    A.kg = 6.0f;  A.trunk = .305f;  A.trunkR = .085f;
                    A.upper = .270f; A.fore = .300f; A.palm = .090f; A.finger = .082f;
                    A.thigh = .200f; A.shin = .190f; A.heel = .030f; A.footLen = .130f;
                    A.armR = .029f; A.legR = .042f;
                    A.tailLen = 0;                                  // a gibbon has no tail either
                    A.pelvis = new Vector3(0, .440f, -.005f);
                    A.chest = new Vector3(0, .745f, 0);
                    A.neck = new Vector3(0, .775f, .01f);
                    A.head = new Vector3(0, .80f, .02f);
                    A.headMid = A.head + new Vector3(0, .056f, .008f);
                    A.headR = .056f;
                    A.eye = A.head + new Vector3(0, .060f, .050f);
                    A.eyeX = .021f; A.eyeR = .0095f;
                    A.jaw = A.head + new Vector3(0, .022f, .026f);
                    for (int side = 0; side < 2; side++)
                    {
                        float s = side == 0 ? -1f : 1f;
                        A.scap[side] = new Vector3(.034f * s, .736f, -.026f);
                        A.shoulder[side] = new Vector3(.105f * s, .726f, 0);
                        A.elbow[side] = new Vector3(.114f * s, .456f, -.006f);
                        A.wrist[side] = new Vector3(.120f * s, .156f, 0);
                        A.hip[side] = new Vector3(.050f * s, .425f, 0);
                        A.knee[side] = new Vector3(.052f * s, .225f, .010f);
                        A.ankle[side] = new Vector3(.054f * s, .035f, 0);
                    }
                }
                // Hand and foot points hang off each kind's wrist and ankle. For the macaque,
                // wrist y .316 minus palm .052 puts the knuckle at .264, fingMid at .264 − .046 ·
                // .52 ≈ .240 and the tip at .218.
                for (int side = 0; side < 2; side++)
                {
                    A.knuckle[side] = A.wrist[side] + new Vector3(0, -A.palm, .004f);
                    A.fingMid[side] = A.knuckle[side] + new Vector3(0, -A.finger * .52f, 0);
                    A.tip[side] = A.knuckle[side] + new Vector3(0, -A.finger, 0);
                    // The ball sits 62% of the foot length ahead of the heel, measured from the
                    // ankle. For the macaque, .105 · .62 − .028 ≈ .037 forward of the ankle, while
                    // the toe tip is at the full .105.
                    A.ball[side] = new Vector3(A.ankle[side].x, .012f, A.footLen * .62f - A.heel);
                    A.toeTip[side] = new Vector3(A.ankle[side].x, .008f, A.footLen);
                }
                // Six points for five tail bones, starting just above and 6.8 cm behind the
                // pelvis. Each step is tailLen / 5 long, .045 m for the macaque, and runs backward
                // while turning downward by 18°, 27°, 36°, 45° and 54° in turn.
                if (A.tailLen > 0)
                {
                    A.tail = new Vector3[6];
                    Vector3 at = A.pelvis + new Vector3(0f, .012f, -.068f);
                    float each = A.tailLen / 5;
                    for (int k2 = 0; k2 <= 5; k2++)
                    {
                        A.tail[k2] = at;
                        float carry = (18f + k2 * 9f) * Mathf.Deg2Rad; // carried up, then level
                        at += new Vector3(0f, -Mathf.Sin(carry), -Mathf.Cos(carry)) * each;
                    }
                }
                // backRest[k].y is .04 · t · (1 − t) at each BackAt fraction t. It is zero at
                // pelvis and chest and peaks at .04 · .25 = .01 at the middle sample.
                for (int k2 = 0; k2 < 7; k2++)
                {
                    float ht = BackAt[k2];
                    A.backRest[k2] = new Vector2(0, .04f * ht * (1 - ht));
                }
                // Lay fills A.back from the pelvis and chest points, the seven BackAt fractions
                // and backRest. The Spine1, Spine2, Spine4 and Spine5 bones then take their
                // positions from it.
                SwingSpine.Lay(A.pelvis, Quaternion.identity, A.chest, Quaternion.identity, BackAt, Vector3.up, Vector3.back, A.back, A.backRest, 1f);
                return A;
            }
            /// <summary>Where a bone's joint is, for the standing body and the baked ones both.</summary>
            public Vector3 BonePos(int b)
            {
                switch (b)
                {
                    // Spine is the pelvis–chest midpoint pushed 1 cm back, not back[3], so it can
                    // differ from the spine curve Lay produced.
                    case Hips:      return pelvis; case Spine:  return (pelvis + chest) * .5f + new Vector3(0, 0, -.010f);
                    case Chest:     return chest;  case Neck:   return neck; case NeckM:   return (neck + head) * .5f;
                    case Head:      return head;   case Jaw:    return jaw;   case Lids:    return eye;
                    case Spine1:    return back[1]; case Spine2:  return back[2]; case Spine4: return back[4]; case Spine5: return back[5];
                    default:
                        // Arm chain offsets 0 to 5 map to scap, shoulder, elbow, wrist, knuckle
                        // and fingMid, so the bone named arm sits at the shoulder and the finger
                        // tips bone at fingMid.
                        if (b is >= ScapL and <= Fing2R)
                        {
                            int side = b < ScapR ? 0 : 1; int k = b - (side == 0 ? ScapL : ScapR);
                            return k switch { 0 => scap[side], 1 => shoulder[side], 2 => elbow[side], 3 => wrist[side], 4 => knuckle[side], _ => fingMid[side] };
                        }
                        // Leg offsets 0 to 3 map to hip, knee, ankle and ball; the toes bone
                        // starts at the ball.
                        if (b is >= ThighL and <= ToesR)
                        {
                            int side = b < ThighR ? 0 : 1; int k = b - (side == 0 ? ThighL : ThighR);
                            return k switch { 0 => hip[side], 1 => knee[side], 2 => ankle[side], _ => ball[side] };
                        }
                        {
                            // Everything past the legs lands here, in practice the five tail
                            // bones. Bone Tail0 + k takes tail[k], and a tailless kind puts all
                            // five at the pelvis so they stay harmless in the skeleton.
                            int k = b - Tail0;
                            return k < tail.Length ? tail[k] : pelvis;
                        }
                }
            }
            /// <summary>The long axis of each bone and the twist reference.</summary>
            public void BoneAxes(int b, out Vector3 dir, out Vector3 refAx)
            {
                refAx = Vector3.forward;
                switch (b)
                {
                    case Hips: case Spine: case Spine1: case Spine2: case Spine4: case Spine5:
                                    dir = Vector3.up; break;
                    case Chest:     dir = Vector3.up; break;
                    case Neck: case NeckM: dir = (head - neck).normalized; break;
                    case Head: case Jaw: case Lids: dir = Vector3.up; break;
                    default:
                        if (b is >= ScapL and <= Fing2R)
                        {
                            int side = b < ScapR ? 0 : 1; int k = b - (side == 0 ? ScapL : ScapR);
                            // Each arm bone points at the next joint. The finger tips bone (offset
                            // 5) points from fingMid to tip. The scapula alone twists about up,
                            // because its shoulder-ward direction is roughly horizontal.
                            Vector3 from = BonePos(b), to = k switch { 0 => shoulder[side], 1 => elbow[side], 2 => wrist[side], 3 => knuckle[side], 4 => fingMid[side], _ => tip[side] };
                            dir = (to - from).normalized; refAx = k == 0 ? Vector3.up : Vector3.forward; break;
                        }
                        if (b is >= ThighL and <= ToesR)
                        {
                            int side = b < ThighR ? 0 : 1; int k = b - (side == 0 ? ThighL : ThighR);
                            // Thigh and shin run hip→knee and knee→ankle and keep the forward
                            // reference. Foot and toes run ankle→ball and ball→toeTip, which are
                            // close to horizontal, so they switch to up.
                            if (k < 2) { dir = ((k == 0 ? knee[side] : ankle[side]) - (k == 0 ? hip[side] : knee[side])).normalized; break; }
                            dir = k == 2 ? (ball[side] - ankle[side]).normalized : (toeTip[side] - ball[side]).normalized;
                            refAx = Vector3.up; break;
                        }
                        {
                            int k = b - Tail0;
                            // Each tail bone points at the next tail point, with right as the
                            // reference. Without a next point, and for every tail bone of a
                            // tailless kind, it falls back to pointing backward.
                            if (tail.Length > k + 1) { dir = (tail[k + 1] - tail[k]).normalized; refAx = Vector3.right; break; }
                            dir = Vector3.back; refAx = Vector3.right; break;
                        }
                }
            }
        }

        /// <summary>
        /// Built on first request by Of and cleared by Fresh.
        /// </summary>
        static readonly Anatomy[] _anat = new Anatomy[3];
        /// <summary>One anatomy per kind, made once.</summary>
        public static Anatomy Of(Kind k) => _anat[(int)k] ?? (_anat[(int)k] = Anatomy.Of(k));
        /// <summary>How many coats a kind comes in.</summary>
        public static int Coats(Kind k) => k == Kind.Gibbon ? 2 : 1;

        /// <summary>
        /// The finished mesh per kind. It is only set on the last line of Making, so a non-null
        /// slot means the body is complete; Ready and Warm rely on this.
        /// </summary>
        static readonly Mesh[] _mesh = new Mesh[3];
        /// <summary>
        /// A Making iterator parked between Warm calls. Get and Warm drain the same one, so work
        /// already done is never repeated.
        /// </summary>
        static readonly System.Collections.Generic.IEnumerator<int>[] _making = new System.Collections.Generic.IEnumerator<int>[3];
        /// <summary>
        /// Materials keyed by kind · 8 + coat. Example: the dark gibbon is 1 · 8 + 1 = 9.
        /// </summary>
        static readonly Dictionary<int, Material[]> _mats = new Dictionary<int, Material[]>(4);
        /// <summary>
        /// Runs at the start of each play session, before any scene loads. It empties every static
        /// cache, so bodies, materials and shaders from an earlier session whose statics survived
        /// are never reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            for (int a = 0; a < 3; a++)
            {
                _mesh[a] = null; _making[a] = null; _anat[a] = null;
            }
            _mats.Clear();
            _furSh = null;
            _coatSh = null;
        }
        /// <summary>One primate's body, finished at once if it is still being built.</summary>
        public static void Get(Kind k, int coat, out Mesh mesh, out Material[] mats)
        {
            int b = (int)k;
            // Reuses a half-run iterator left by Warm, or starts one, and runs it to the end.
            // Clearing the slot afterwards lets the finished iterator be collected.
            if (_mesh[b] == null) { _making[b] ??= Making(k); while (_making[b].MoveNext()) { } _making[b] = null; }
            mesh = _mesh[b];
            int key = b * 8 + coat;
            // A cached array is rebuilt when its first material reads as null, as a destroyed
            // Unity object does, as well as when it is absent or empty.
            if (!_mats.TryGetValue(key, out mats) || mats == null || mats.Length == 0 || mats[0] == null) { mats = Materials(k, coat); _mats[key] = mats; }
        }
        /// <summary>Builds on one body until the given timestamp; true once it is done.</summary>
        public static bool Warm(Kind k, long until)
        {
            int b = (int)k;
            if (_mesh[b] != null) return true;
            _making[b] ??= Making(k);
            while (_making[b].MoveNext()) { if (System.Diagnostics.Stopwatch.GetTimestamp() >= until) return false; }
            _making[b] = null;
            return true;
        }
        /// <summary>
        /// True only once Making has finished and stored the mesh.
        /// </summary>
        public static bool Ready(Kind k) => _mesh[(int)k] != null;

        /// <summary>Builds the bodies ahead as soon as the game is up.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void WarmAhead()
        {
            // Does nothing when all three bodies already exist, e.g. after a scene reload within
            // the same session.
            if (_mesh[(int)Kind.Macaque] != null && _mesh[(int)Kind.Gibbon] != null && _mesh[(int)Kind.Gorilla] != null) return;
            // The carrier object is hidden, never saved and survives scene loads, so its
            // SwingPrimateWarm component lives for the whole session.
            var go = new GameObject("Swing primates' bodies, built ahead")
                { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            go.AddComponent<SwingPrimateWarm>();
        }

        /// <summary>One body, sculpted step by step; every step is yielded.</summary>
        static IEnumerator<int> Making(Kind k)
        {
            // Goes through the cached Of, so the anatomy here is the one BonePos and Make later
            // read.
            var A = Of(k);
            var bd = new Builder();
            // Misses is a shared counter, and other bodies may be built between this iterator's
            // yields. Taking the difference around each step counts only this body's misses for
            // the log.
            int miss = 0, m0 = Misses;
            foreach (int d in Build(A, bd)) { miss += Misses - m0; yield return d; m0 = Misses; }
            miss += Misses - m0;

            // The bind pose: every bone at its BonePos point with no rotation, the same layout
            // Make gives the bone transforms.
            var P = new Vector3[Count]; var Q = new Quaternion[Count];
            for (int b = 0; b < Count; b++) { P[b] = A.BonePos(b); Q[b] = Quaternion.identity; }
            var mesh = bd.Make("Primate · " + k, P, Q);
            SwingMuscles.Prepare(mesh, SwingMuscles.PrimatePlan((int)k));
            Debug.Log($"[SWING] monkeys · the {(k == Kind.Macaque ? "macaque" : k == Kind.Gorilla ? "gorilla" : "gibbon")}'s" +
                $" body sculpted: {bd.v.Count} vertices, {bd.tri.Count / 3} triangles, {miss} rays found no skin");
            // Publishing the mesh last means Ready, Warm and Get never see a partly built body.
            _mesh[(int)k] = mesh;
        }
        /// <summary>
        /// Looked up once by Materials and reset by Fresh.
        /// </summary>
        static Shader _coatSh, _furSh;

        // part index, the settings the creatures share
        const int PTrunk = 0, PArm = 1, PLeg = 2, PHand = 3, PHead = 4, PJaw = 5, PTail = 6,
                  PEar = 7, PEye = 8, PLid = 9, PMouth = 10, PTooth = 11, PPads = 13;
        /// <summary>The materials for one body: the coat and, where the shader is there, the fur shells over it.</summary>
        static Material[] Materials(Kind k, int coat)
        {
            // dark is true only for the gibbon's coat 1. The macaque and gorilla have one fixed
            // coat whatever coat number is passed.
            bool gor = k == Kind.Gorilla, mac = k == Kind.Macaque, dark = !mac && !gor && coat == 1;
            if (_coatSh == null) _coatSh = Shader.Find("Swing/BeastCoat");
            if (_furSh == null) _furSh = Shader.Find("Swing/BeastFur");
            var fur = gor ? new Color(.052f, .048f, .048f)
                : mac ? new Color(.450f, .390f, .280f)
                : dark ? new Color(.115f, .095f, .080f) : new Color(.740f, .620f, .440f);
            var nm = gor ? "Silverback " : mac ? "Macaque " : dark ? "Gibbon (dark) " : "Gibbon (buff) ";
            // Makes one material on the given shader with this kind's colour set. It is used for
            // both the coat and the fur shells so the two match.
            Material Mat(Shader sh, string n)
            {
                var mt = new Material(sh) { name = nm + n, enableInstancing = false };
                // The shader is told the kind as gorilla 4, macaque 2, gibbon 3.
                mt.SetFloat("_Kind", gor ? 4f : mac ? 2f : 3f);
                if (gor)
                {
                    mt.SetColor("_Fur", fur);
                    mt.SetColor("_FurBack", new Color(.035f, .033f, .034f));
                    mt.SetColor("_Pale", new Color(.085f, .080f, .078f));
                    mt.SetColor("_Tip", new Color(.600f, .600f, .580f));
                    mt.SetColor("_Ink", new Color(.035f, .032f, .032f));
                    mt.SetColor("_Nose", new Color(.060f, .055f, .055f));
                    mt.SetColor("_Iris", new Color(.300f, .170f, .070f));
                    mt.SetColor("_Claw", new Color(.090f, .080f, .075f));
                }
                else if (mac)
                {
                    mt.SetColor("_Fur", fur);
                    mt.SetColor("_FurBack", new Color(.330f, .280f, .200f));
                    mt.SetColor("_Pale", new Color(.660f, .600f, .490f));
                    mt.SetColor("_Tip", new Color(.560f, .390f, .230f));
                    mt.SetColor("_Ink", new Color(.170f, .130f, .120f));
                    mt.SetColor("_Nose", new Color(.700f, .410f, .370f));
                    mt.SetColor("_Iris", new Color(.460f, .280f, .100f));
                    mt.SetColor("_Claw", new Color(.220f, .180f, .160f));
                }
                else
                {
                    mt.SetColor("_Fur", fur);
                    mt.SetColor("_FurBack", dark ? new Color(.085f, .070f, .060f) : new Color(.620f, .500f, .340f));
                    mt.SetColor("_Pale", dark ? new Color(.160f, .130f, .110f) : new Color(.830f, .740f, .580f));
                    mt.SetColor("_Tip", new Color(.900f, .880f, .820f));
                    mt.SetColor("_Ink", new Color(.055f, .048f, .045f));
                    mt.SetColor("_Nose", new Color(.075f, .065f, .060f));
                    mt.SetColor("_Iris", new Color(.380f, .210f, .080f));
                    mt.SetColor("_Claw", new Color(.120f, .100f, .090f));
                }
                mt.SetColor("_Mouth", new Color(.400f, .130f, .140f));
                mt.SetColor("_Tongue", new Color(.640f, .300f, .320f));
                mt.SetColor("_Tooth", new Color(.870f, .830f, .720f));
                mt.SetFloat("_Shine", 0);
                // The head's joint point in body space. For the gorilla this is the unscaled head
                // joint that Build scaled the face about.
                mt.SetVector("_HeadAt", Of(k).head);
                return mt;
            }
            // Without a usable coat shader the body gets a single Standard material in the fur
            // colour, and no fur shells are attempted.
            if (_coatSh == null || !_coatSh.isSupported)   // no coat shader: a plain body
            {
                var one = new Material(Shader.Find("Standard")) { name = nm + "coat", color = fur };
                one.SetFloat("_Glossiness", .12f);       // a matte coat, not shiny plastic
                return new[] { one };
            }
            var coat0 = Mat(_coatSh, "coat");
            // Only the coat is returned when the fur shader is missing or unsupported. Otherwise
            // CoatAndShells receives the finished mesh, which Get has built before calling here.
            if (_furSh == null || !_furSh.isSupported) return new[] { coat0 };
            return CoatAndShells(coat0, Mat(_furSh, "fur"), _mesh[(int)k]);
        }

        /// <summary>
        /// An integer hash of three ints that keeps the low 24 bits and divides by 16777215, so the
        /// result lies in 0..1 inclusive. Make uses it to turn a seed into repeatable tint values.
        /// </summary>
        static float Hash(int x, int y, int z) { unchecked { int h = x * 374761393 + y * 668265263 + z * 2147483647; h = (h ^ ((int)((uint)h >> 13))) * 1274126177; return (float)(uint)((h ^ ((int)((uint)h >> 16))) & 0xFFFFFF) / 16777215f; } }
        /// <summary>
        /// Inputs outside 0..1 are clamped, so S(−2) is 0 and S(3) is 1. S(.75) is .84375.
        /// </summary>
        static float S(float x) { x = Mathf.Clamp01(x); return x * x * (3 - 2 * x); }   // smoothstep
        /// <summary>
        /// Folds an angle in 0..2π into 0..1 symmetric about π: phi 0 or 2π gives 0, π gives 1, and
        /// π/2 or 3π/2 gives .5. Both sides of a ring therefore get the same value.
        /// </summary>
        static float Round01(float phi) { return (phi > Mathf.PI ? 2 * Mathf.PI - phi : phi) / Mathf.PI; }
        /// <summary>Bones a and b, k of the way from a to b.</summary>
        static W4 Two(int a, int b, float k) { var w = default(W4); w.Add(a, 1 - k); w.Add(b, k); return w; }
        /// <summary>Where a ray from `from` along dir leaves the shape, and the surface normal there.</summary>
        static Vector3 OnSkin(Shape sh, Vector3 from, Vector3 dir, out Vector3 normal)
        {
            // Normalising first makes the returned t a distance in meters. The search passed to
            // Exit is bounded by 0 and .3.
            dir.Normalize();
            float t = sh.Exit(from, dir, 0f, .3f);
            var p = from + dir * t; normal = sh.Normal(p);
            return p;
        }

        // the body
        static IEnumerable<int> Build(Anatomy A, Builder bd)
        {
            // The order is fixed: trunk, left then right arm with hands, left then right leg with
            // feet, head, then tail. Each part's steps are yielded, so Warm can pause anywhere
            // between them.
            bool mac = A.kind == Kind.Macaque;
            foreach (int d in TrunkOf(A, bd, mac)) yield return d;
            for (int s = 0; s < 2; s++) foreach (int d in ArmOf(A, bd, mac, s)) yield return d;
            for (int s = 0; s < 2; s++) foreach (int d in LegOf(A, bd, mac, s)) yield return d;
            // The gorilla's head is sculpted with the macaque face layout and then scaled up by
            // GorillaHead about the head joint.
            if (A.kind == Kind.Gorilla)
            {
                // the gorilla keeps the macaque's face, bigger
                var A0 = new Anatomy { kind = Kind.Gorilla };
                // A0 holds the macaque face offsets unscaled, added to the gorilla's head. The 1.3
                // scale is applied once, to the mesh below, so it would be applied twice if A's
                // already scaled face points were used here. A0.kind stays Gorilla so HeadOf adds
                // the gorilla's brow and crest shapes.
                var m = Of(Kind.Macaque);
                A0.head = A.head; A0.neck = A.neck; A0.chest = A.chest; A0.pelvis = A.pelvis;
                A0.headMid = A.head + (m.headMid - m.head);
                A0.eye = A.head + (m.eye - m.head); A0.jaw = A.head + (m.jaw - m.head);
                A0.eyeX = m.eyeX; A0.eyeR = m.eyeR; A0.headR = m.headR;
                // h0 marks the first head vertex. Only vertices added from here on are scaled.
                int h0 = bd.v.Count; foreach (int d in HeadOf(A0, bd, true)) yield return d;
                const float gs = GorillaHead;
                // Each head vertex, and the xyz of its at vector, moves 1.3 times as far from
                // A.head. A vertex 1 cm above the head joint ends 1.3 cm above it. The at vector's
                // w is kept unchanged.
                for (int i = h0; i < bd.v.Count; i++)
                {
                    bd.v[i] = A.head + (bd.v[i] - A.head) * gs;
                    var at = bd.at[i];
                    var p = A.head + ((Vector3)at - A.head) * gs;
                    bd.at[i] = new Vector4(p.x, p.y, p.z, at.w);
                }
            }
            else // Macaque and Gibbon
            {
                foreach (int d in HeadOf(A, bd, mac)) yield return d;
            }

            // More than one tail point is needed for a curve, so only the macaque gets a tail.
            if (A.tail.Length > 1) foreach (int d in TailOf(A, bd)) yield return d;
        }
        static IEnumerable<int> TrunkOf(Anatomy A, Builder bd, bool mac)
        {
            // L is the pelvis-to-chest height, and At places a shape at fraction u of it. For the
            // macaque, L = .275 and At(0, .72, z) lands at y = .36 + .198 = .558.
            Vector3 P = A.pelvis, C = A.chest;
            float L = C.y - P.y;
            Vector3 At(float x, float u, float z) => new Vector3(x, P.y + u * L, z);
            float sx = A.shoulder[1].x;
            var sh = new Shape();
            bool gor = A.kind == Kind.Gorilla;
            if (gor)
            {
                sh.Ell(At(0, .68f, .006f), new Vector3(.1f, .4f * L, .09f), 0f);
                sh.Ell(At(0, .8f, .046f), new Vector3(.082f, .062f, .05f), .03f);
                sh.Ell(At(0, .32f, .028f), new Vector3(.088f, .3f * L, .086f), .05f);
                sh.Ell(At(0, .42f, -.036f), new Vector3(.062f, .3f * L, .042f), .03f);
                sh.Ell(At(0, -.06f, -.01f), new Vector3(.082f, .072f, .072f), .04f);
                for (int s = -1; s <= 1; s += 2)
                {
                    sh.Ell(At(.046f * s, -.11f, -.046f), new Vector3(.044f, .056f, .042f), .025f);
                    sh.Ell(At((sx - .016f) * s, .95f, -.004f), new Vector3(.056f, .062f, .062f), .035f);
                    sh.Ell(At(.052f * s, .88f, -.052f), new Vector3(.046f, .072f, .03f), .025f);
                    sh.Ell(At(.058f * s, 1.05f, -.018f), new Vector3(.052f, .038f, .044f), .03f);
                }
                sh.Ell(new Vector3(0, C.y + .022f, -.022f), new Vector3(.082f, .046f, .052f), .035f);
            }
            else if (mac)
            {
                sh.Ell(At(0, .72f, .004f), new Vector3(.062f, .36f * L, .06f), 0f);
                sh.Ell(At(0, .82f, .028f), new Vector3(.05f, .052f, .036f), .03f);
                sh.Ell(At(0, .36f, .008f), new Vector3(.053f, .3f * L, .053f), .045f);
                sh.Ell(At(0, .4f, -.026f), new Vector3(.042f, .3f * L, .03f), .03f);
                sh.Ell(At(0, -.07f, -.012f), new Vector3(.06f, .062f, .056f), .04f);
                for (int s = -1; s <= 1; s += 2)
                {
                    sh.Ell(At(.032f * s, -.13f, -.036f), new Vector3(.032f, .045f, .032f), .025f);
                    sh.Ell(At((sx - .012f) * s, .93f, -.004f), new Vector3(.032f, .04f, .04f), .03f);
                    sh.Ell(At(.034f * s, .88f, -.036f), new Vector3(.034f, .055f, .022f), .025f);
                }
                sh.Ell(new Vector3(0, C.y + .012f, -.018f), new Vector3(.05f, .03f, .032f), .03f);
            }
            else
            {
                sh.Ell(At(0, .72f, .004f), new Vector3(.074f, .37f * L, .064f), 0f);
                sh.Ell(At(0, .82f, .028f), new Vector3(.06f, .055f, .036f), .03f);
                sh.Ell(At(0, .33f, .006f), new Vector3(.047f, .3f * L, .047f), .045f);
                sh.Ell(At(0, .36f, -.022f), new Vector3(.038f, .3f * L, .026f), .03f);
                sh.Ell(At(0, -.05f, -.01f), new Vector3(.056f, .058f, .05f), .04f);
                for (int s = -1; s <= 1; s += 2)
                {
                    sh.Ell(At(.03f * s, -.1f, -.03f), new Vector3(.03f, .042f, .03f), .025f);
                    sh.Ell(At((sx - .016f) * s, .93f, -.004f), new Vector3(.036f, .042f, .04f), .03f);
                    sh.Ell(At(.04f * s, .88f, -.04f), new Vector3(.04f, .06f, .022f), .025f);
                }
                sh.Ell(new Vector3(0, C.y + .012f, -.02f), new Vector3(.06f, .03f, .032f), .03f);
            }
            // the neck, up to the base of the skull
            sh.Rod(new Vector3(0, C.y - .01f, 0), gor ? .062f : mac ? .04f : .042f, A.head + new Vector3(0, .012f, -.004f), gor ? .05f : mac ? .033f : .035f, .03f);
            sh.Ell(Vector3.Lerp(A.neck, A.head, .3f) + new Vector3(0, 0, gor ? .024f : .016f), gor ? new Vector3(.04f, .036f, .03f) : new Vector3(.026f, .028f, .02f), .02f);
            // the macaque's sitting pads
            var pad = new Vector3[2];
            var padN = new Vector3[2];
            // The macaque's sitting pads: a ray from just below the pelvis, cast down, back and
            // outward, finds each pad's point and normal on the trunk shape before the trunk is
            // lofted.
            if (mac)
            {
                for (int l = 0; l < 2; l++)
                {
                    float s = l == 0 ? -1f : 1f;
                    pad[l] = OnSkin(sh, new Vector3(.02f * s, P.y - .03f, -.02f), new Vector3(.15f * s, -.6f, -.8f), out padN[l]);
                }
            }
            // The trunk's rings run from a few centimetres below the pelvis up into the base of
            // the head, so the neck is lofted with the trunk.
            var rings = Along(new Vector3(0, P.y - (mac ? .04f : .035f), -.01f), A.head + new Vector3(0, .008f, -.004f), Vector3.back, mac ? 40 : 44, 7, 4);
            Vtx Skin(int i, int j, float phi, Vector3 p, Vector3 n)
            {
                // around is Round01 of the ring angle. up is the height as a fraction of the
                // pelvis-to-chest span and goes above 1 into the neck.
                float around = Round01(phi), up = (p.y - P.y) / L, bare = 0f;
                // Skin within about 1.6 cm of a pad is left bare, fading back to full fur by 2.8
                // cm, so the pad eggs sit on hairless skin.
                if (mac) bare = 1f - Smooth(.016f, .028f, Mathf.Min((p - pad[0]).magnitude, (p - pad[1]).magnitude));
                var outward = new Vector3(p.x >= 0 ? 1f : -1f, 0, 0);
                // Hair flows down, leaning outward with around and forward on the upper end of the
                // around range.
                var flow = Vector3.down + outward * (.35f * around) + Vector3.forward * (.25f * Smooth(.6f, 1f, around));
                if (gor)
                {
                    // The gorilla's bare patch covers an around band of .74 to .9 between up .52
                    // and .72, closing again above up 1. Fur runs from .017 to .011 m with around
                    // and is halved where belly is full.
                    bare = Smooth(.74f, .9f, around) * Smooth(.52f, .72f, up) * (1 - Smooth(1f, 1.07f, up));
                    float belly = (1 - Smooth(.25f, .5f, around)) * Smooth(0f, .15f, up) * (1 - Smooth(.7f, .95f, up));
                    float len = Mathf.Lerp(.017f, .011f, Smooth(.45f, .95f, around)) * (1 - .5f * belly);
                    return new Vtx { w = TrunkW(A, p), part = PTrunk, q = new Vector4(around, up, bare, 0), flow = flow, fur = len * (1 - bare) };
                }
                float hair = mac
                    ? Mathf.Lerp(.013f, .0055f, Smooth(.45f, .95f, around)) + .005f * Smooth(.6f, .95f, up) * (1 - Smooth(.3f, .6f, around))
                    : Mathf.Lerp(.026f, .013f, Smooth(.5f, .95f, around));
                // Hair above 1.02 of the trunk height, on the neck, is 15% shorter.
                if (up > 1.02f) hair *= .85f;
                return new Vtx { w = TrunkW(A, p), part = PTrunk, q = new Vector4(around, up, bare, 0), flow = flow, fur = hair * (1 - bare) };
            }
            // Loft's steps are passed on as zeros. Chest is the bone passed for this part.
            foreach (int step in Loft(bd, sh, rings, gor ? 36 : mac ? 30 : 32, .22f, new VAttr(Skin), Chest, null))
                yield return 0;
            // Two flat eggs, pressed 2 mm into the skin along each pad normal and facing out along
            // it, weighted wholly to the hips.
            if (mac)
            {
                for (int o = 0; o < 2; o++)
                    Egg(bd, pad[o] - padN[o] * .002f, Quaternion.LookRotation(padN[o], Vector3.up), new Vector3(.011f, .009f, .004f), 6, 12, 0f, 0f,
                        (u, p) => new Vtx { w = W4.One(Hips), part = PPads, flow = Vector3.down }, Hips);
            }
            // A final step after the pads, so Warm can stop between the trunk and the arms.
            yield return 0;
        }
        /// <summary>The trunk's skin weights: along the spine, into the neck above the chest,
        /// onto the shoulder blade over the collar bone, and a little into the limbs at their roots.</summary>
        static W4 TrunkW(Anatomy A, Vector3 p)
        {
            // t is 0 at the pelvis and 1 at the chest; the Max guards against a zero span. Skin
            // above the chest takes the neck's weights, and skin at or below it is split between
            // the two spine bones around it.
            float t = (p.y - A.pelvis.y) / Mathf.Max(.0001f, A.chest.y - A.pelvis.y);
            var w = t > 1 ? NeckW(NeckT(A, p)) : default(W4);
            if (t <= 1)
            {
                SwingSpine.Between(t, BackAt, out int iLow, out float kLow);
                // The Min keeps the upper neighbour within the seven spine bones when the point is
                // at the chest.
                w.Add(SpineBones[iLow], 1 - kLow); w.Add(SpineBones[Mathf.Min(6, iLow + 1)], kLow);
            }
            // Gorilla only. Skin to the side under the collar bone moves up to .85 of its weight
            // onto that side's scapula. The share grows from |x| .03 to .10, from 11.5 to 3 cm
            // below the shoulder, and is cut to .6 toward the front.
            if (A.clav > 0)
            {
                int s = p.x >= 0 ? 1 : 0;
                float into = Smooth(.03f, .10f, Mathf.Abs(p.x)), band = Smooth(A.shoulder[s].y - .115f, A.shoulder[s].y - .030f, p.y);
                float ahead = Mathf.Lerp(1f, .6f, Smooth(-.03f, .04f, p.z));
                float c = .85f * into * band * ahead;
                if (c > .001f) { w.Scale(1 - c); w.Add(ArmBone(s, 0), c); }
            }
            // Near each shoulder up to .20 of the weight, and near each hip up to .25, goes to the
            // limb's root bones, fading out by 5 and 5.5 cm. Within 1.6 cm of a shoulder that is
            // .10 to the scapula and .10 to the arm.
            float gu = (1 - Smooth(.016f, .05f, (p - A.shoulder[0]).magnitude)) * .20f, gd = (1 - Smooth(.016f, .05f, (p - A.shoulder[1]).magnitude)) * .20f;
            float gl = (1 - Smooth(.020f, .055f, (p - A.hip[0]).magnitude)) * .25f, gr = (1 - Smooth(.020f, .055f, (p - A.hip[1]).magnitude)) * .25f;
            float gg = gu + gd + gl + gr;
            if (gg > .0001f) { w.Scale(1 - gg); w.Add(ArmBone(0, 0), gu * .5f); w.Add(ArmBone(0, 1), gu * .5f); w.Add(ArmBone(1, 0), gd * .5f); w.Add(ArmBone(1, 1), gd * .5f); w.Add(LegBone(0, 0), gl); w.Add(LegBone(1, 0), gr); }
            return w;
        }
        static Vector3 NeckA(Anatomy a) => a.chest + new Vector3(0, .01f, .004f);   // the neck's two ends
        static Vector3 NeckB(Anatomy a) => a.headMid + new Vector3(0, -.01f, -.01f);
        static readonly float[] NeckAt = { 0f, 1 / 3f, 2 / 3f, 1 };
        static readonly int[] NeckW4 = { Chest, Neck, NeckM, Head };
        /// <summary>
        /// The point's position along the neck line from NeckA to NeckB: 0 at NeckA, 1 at NeckB,
        /// beyond either end outside them. The Max guards a zero-length line.
        /// </summary>
        static float NeckT(Anatomy a, Vector3 p) { var ab = NeckB(a) - NeckA(a); return Vector3.Dot(p - NeckA(a), ab) / Mathf.Max(1e-8f, ab.sqrMagnitude); }
        static W4 NeckW(float t)
        {
            // Chest, Neck, NeckM and Head sit at thirds along the neck line, and the point is
            // split between the two around t. The Min keeps the last one in range.
            var w = default(W4); SwingSpine.Between(t, NeckAt, out int k, out float u);
            w.Add(NeckW4[k], 1 - u); w.Add(NeckW4[Mathf.Min(NeckW4.Length - 1, k + 1)], u); return w;
        }

        static IEnumerable<int> ArmOf(Anatomy A, Builder bd, bool mac, int s)
        {
            float side = s == 0 ? -1f : 1f;
            int iS = ArmBone(s, 0), iE = ArmBone(s, 1), iW = ArmBone(s, 2), iK = ArmBone(s, 3);
            var S0 = A.shoulder[s]; var El = A.elbow[s]; var Wr = A.wrist[s]; var K = A.knuckle[s];
            // r is the kind's arm radius; lu and lf are the upper-arm and forearm lengths that
            // size the muscle ellipsoids.
            float r = A.armR, lu = (S0 - El).magnitude, lf = (El - Wr).magnitude;

            var C = new Shape();
            C.Ell(S0 + new Vector3(.006f * side, -.014f, .002f), new Vector3(r * 1.10f, r * 1.55f, r * 1.22f), 0f);
            C.Rod(S0 + new Vector3(0, -.010f, 0), r * .92f, El + new Vector3(0, .008f, 0), r * .66f, .02f);
            C.Ell(Vector3.Lerp(S0, El, .45f) + new Vector3(0, 0, r * .38f), new Vector3(r * .74f, lu * .27f, r * .72f), .02f);
            C.Ell(Vector3.Lerp(S0, El, .40f) + new Vector3(0, 0, -r * .42f), new Vector3(r * .78f, lu * .32f, r * .76f), .02f);
            C.Ell(El + new Vector3(0, .002f, -r * .36f), new Vector3(r * .52f, r * .55f, r * .55f), .012f);
            C.Rod(El, r * .66f, Wr + new Vector3(0, .004f, 0), r * .42f, .015f);
            C.Ell(Vector3.Lerp(El, Wr, .28f) + new Vector3(0, 0, r * .2f), new Vector3(r * .72f, lf * .30f, r * .8f), .02f);
            C.Ell(Wr, new Vector3(r * .44f, r * .42f, r * .58f), .01f);
            // Segments for Weigh: scapula to shoulder, shoulder to elbow, elbow to wrist and wrist
            // to knuckle, with the first and last given lower factors (.7 and .6).
            var segs = new[] { new Seg(iS, A.scap[s], S0, .7f), new Seg(iE, S0, El, 1f), new Seg(iW, El, Wr, 1f), new Seg(iK, Wr, K, .6f) };
            bool gor = A.kind == Kind.Gorilla;
            var rings = Along(S0 + new Vector3(0, .012f, 0), Wr + new Vector3(0, -.004f, 0), new Vector3(side, 0, 0),
                gor ? 44 : mac ? 36 : 48, 5, 4);
            // at is the fraction down from shoulder to wrist. For the macaque the span is .616 −
            // .316 = .3 and elbowAt = .15 / .3 = .5.
            float span = S0.y - Wr.y, elbowAt = (S0.y - El.y) / span;
            foreach (int step in Loft(bd, C, rings, gor ? 20 : 18, .10f, new VAttr((i, j, phi, p, n) =>
            {
                float around = Round01(phi), at = Mathf.Clamp01((S0.y - p.y) / span);
                float lam = gor ? Mathf.Lerp(.020f, .015f, at) : mac ? Mathf.Lerp(.0105f, .007f, at) : Mathf.Lerp(.024f, .018f, at);
                // Fur thins toward the wrist, macaque .0105 to .007 m, and drops to 60% on the
                // part of the ring where around nears 1.
                lam *= Mathf.Lerp(1f, .6f, Smooth(.6f, 1.0f, around));
                // Around the elbow fore climbs from 0 to 1, flipping the vertical part of the flow
                // from down (1) to up (−1). At fore .5 only the sideways and backward lean is
                // left.
                float fore = Smooth(elbowAt - .04f, elbowAt + .08f, at);      // the hair turns at the elbow
                var fl = Vector3.down * (1 - 2 * fore) + new Vector3(side * .35f, 0, -.15f);
                return new Vtx { w = Weigh(p, segs, .012f), part = PArm, q = new Vector4(around, at, 0, 0), flow = fl, fur = lam };
            }), iE, null))
                yield return 0;
            foreach (int d in HandOf(A, bd, mac, s)) yield return d;
        }
        /// <summary>The hand: a palm, four fingers and a thumb.</summary>
        static IEnumerable<int> HandOf(Anatomy A, Builder bd, bool mac, int s)
        {
            float side = s == 0 ? -1f : 1f;
            int iW = ArmBone(s, 2), iK = ArmBone(s, 3), iF1 = ArmBone(s, 4), iF2 = ArmBone(s, 5);
            var Wr = A.wrist[s]; var K = A.knuckle[s];
            bool gor = A.kind == Kind.Gorilla;
            // Palm width pw and thickness pt per kind. Macaque: 3.4 cm wide and 1.05 cm thick.
            float pw = gor ? .052f : mac ? .034f : .030f, pt = gor ? .017f : mac ? .0105f : .0095f;
            float palm = A.palm;
            float hairBack = gor ? .004f : mac ? .005f : .008f;
            {
                var P = new Shape();
                P.Ell(Vector3.Lerp(Wr, K, .52f) + new Vector3(-.0015f * side, 0, 0), new Vector3(pt, palm * .56f, pw * .5f), 0f);
                P.Ell(Wr + new Vector3(-.002f * side, -palm * .16f, 0), new Vector3(pt * 1.1f, palm * .22f, pw * .44f), .008f);
                P.Ell(Wr + new Vector3(-.004f * side, -palm * (mac ? .36f : .42f), pw * .34f), new Vector3(pt * .9f, palm * .22f, pw * .2f), .006f);
                P.Ell(K + new Vector3(0, .004f, 0), new Vector3(pt * .95f, .007f, pw * .5f), .006f);
                var segs = new[] { new Seg(iW, A.elbow[s], Wr, .5f), new Seg(iK, Wr, K, 1f), new Seg(iF1, K, A.fingMid[s], .5f) };
                var rings = Along(Wr + new Vector3(0, .002f, 0), K + new Vector3(0, -.002f, 0), new Vector3(side, 0, 0), mac ? 12 : 16, 3, 3);
                foreach (int step in Loft(bd, P, rings, 16, .04f, new VAttr((i, j, phi, p, n) =>
                {
                    float across = 1 - Round01(phi);
                    // down runs 0 to .5 from wrist to knuckle. The fingers carry on from .5 to 1,
                    // so q.x keeps rising across the hand.
                    float down = Mathf.Clamp01((Wr.y - p.y) / (Wr.y - K.y)) * .5f;
                    return new Vtx { w = Weigh(p, segs, .006f), part = PHand, q = new Vector4(down, across, 0, 0), flow = Vector3.down, fur = hairBack * Smooth(.4f, .8f, across) };
                }), iK, null))
                    yield return 0;
            }
            // Four separate fingers, each lofted on its own shape.
            for (int f = 0; f < 4; f++)                                   // each its own finger
            {
                // Fingers are spread across the palm's width along z. For the macaque, pw .034
                // puts finger 0 at +1.26 cm, finger 3 at −1.26 cm and finger 1 at +.42 cm.
                float h = Mathf.Lerp(pw * .37f, -pw * .37f, f / 3f);
                // Relative lengths .90, 1, .96 and .78 of A.finger. Finger 3 is also 12% thinner.
                float len = A.finger * (f == 1 ? 1f : f == 2 ? .96f : f == 0 ? .90f : .78f);
                float r = (gor ? .0092f : mac ? .0054f : .0056f) * (f == 3 ? .88f : 1);
                var S0 = new Vector3(K.x, K.y + .003f, K.z + h);
                var S1 = S0 + Vector3.down * (len + .003f);
                var C = new Shape().Rod(S0, r, S1 + Vector3.up * (r * .6f), r * .74f, .004f).Ell(S0 + Vector3.down * .003f, new Vector3(r * 1.15f, r * 1.1f, r * 1.1f), .003f)
                    .Ell(S0 + Vector3.down * (len * .5f), new Vector3(r, r * 1.05f, r), .003f).Ell(S1 + new Vector3(-.0012f * side, r * 1.1f, 0), new Vector3(r * .84f, r * 1.4f, r * .86f), .003f);
                var rings = Along(S0, S1 + Vector3.up * .001f, new Vector3(side, 0, 0), 12, 2, 3);
                foreach (int step in Loft(bd, C, rings, 10, .02f,
                    new VAttr((i, j, phi, p, n) =>
                    {
                        float along0 = (K.y - p.y) / A.finger;
                        float t = Mathf.Clamp01((K.y - p.y) / len);
                        // Near the knuckle the weight blends from the hand into the first finger
                        // bone, then hands over to the tip bone between .44 and .6 of the finger
                        // length. Example: along0 .05 gives S(.75) ≈ .844 on fingers and .156 on
                        // the hand; along0 .52 gives half on each finger bone.
                        W4 wf = along0 < .10f ? Two(iK, iF1, S(along0 / .10f * .5f + .5f)) : along0 < .44f ? W4.One(iF1) : along0 < .6f ? Two(iF1, iF2, S((along0 - .44f) / (.6f - .44f))) : W4.One(iF2);
                        float across = 1 - Round01(phi);
                        // nail is high only near the end of the finger (t .8 to .9) and on one
                        // side of the ring (across .55 to .8). q.z is 1 on every finger and thumb
                        // vertex.
                        float nail = Smooth(.8f, .9f, t) * Smooth(.55f, .8f, across);
                        return new Vtx { w = wf, part = PHand, q = new Vector4(.5f + .5f * t, across, 1f, nail),
                            flow = Vector3.down, fur = hairBack * .5f * Smooth(.5f, .8f, across) * (1 - Smooth(.3f, .5f, t)) };
                    }), iF1, null))
                    yield return 0;
            }
            {   // the thumb
                // The thumb starts partway down the palm on its forward edge and points down,
                // forward and in toward the body's midline. It is weighted wholly to the hand bone
                // and has no fur.
                var T0 = Wr + new Vector3(-side * pt * .4f, -palm * (mac ? .34f : .44f), pw * .48f);
                var dir = new Vector3(-side * .32f, -.7f, .62f).normalized;
                float len = A.finger * (gor ? .58f : mac ? .62f : .50f);
                float r = gor ? .0095f : mac ? .0058f : .0056f;
                var T1 = T0 + dir * len;
                var C = new Shape().Rod(T0, r * 1.1f, T1 - dir * (r * .6f), r * .8f, .004f).Ell(T1 - dir * (r * 1.1f), new Vector3(r * .9f, r * .9f, r * .9f), .003f);
                var rings = Along(T0 + dir * .001f, T1 - dir * .001f, new Vector3(side, 0, 0), 9, 2, 3);
                foreach (int step in Loft(bd, C, rings, 10, .02f,
                    new VAttr((i, j, phi, p, n) =>
                    {
                        float t = Mathf.Clamp01(Vector3.Dot(p - T0, dir) / len), across = 1 - Round01(phi);
                        return new Vtx { w = W4.One(iK), part = PHand, q = new Vector4(.5f + .5f * t, across, 1f, Smooth(.78f, .9f, t) * Smooth(.55f, .8f, across)),
                            flow = dir, fur = 0 };
                    }), iK, null))
                    yield return 0;
            }
        }
        /// <summary>The leg: thigh, knee and shin down to the ankle, then the foot.</summary>
        static IEnumerable<int> LegOf(Anatomy A, Builder bd, bool mac, int s)
        {
            float side = s == 0 ? -1f : 1f;
            int iT = LegBone(s, 0), iSh = LegBone(s, 1), iFt = LegBone(s, 2);
            var Hp = A.hip[s]; var Kn = A.knee[s]; var An = A.ankle[s];
            // Mirrors ArmOf for the leg: r is the leg radius, and lu and ll the thigh and shin
            // lengths that size its ellipsoids.
            float r = A.legR, lu = (Hp - Kn).magnitude, ll = (Kn - An).magnitude;
            var C = new Shape()
                .Ell(Vector3.Lerp(Hp, Kn, .36f) + new Vector3(.004f * side, 0, r * .1f), new Vector3(r * .95f, lu * .52f, r * 1.08f), 0f)
                .Ell(Vector3.Lerp(Hp, Kn, .50f) + new Vector3(0, 0, -r * .48f), new Vector3(r * .72f, lu * .40f, r * .68f), .02f)
                .Rod(Hp + new Vector3(0, .01f, 0), r * .9f, Kn, r * .58f, .02f)
                .Ell(Kn + new Vector3(0, 0, r * .16f), new Vector3(r * .55f, r * .55f, r * .55f), .012f)
                .Ell(Vector3.Lerp(Kn, An, .30f) + new Vector3(0, 0, -r * .38f), new Vector3(r * .58f, ll * .28f, r * .6f), .02f)
                .Rod(Kn, r * .56f, An + new Vector3(0, .006f, 0), r * .34f, .015f)
                .Ell(An, new Vector3(r * .36f, r * .34f, r * .4f), .01f);
            // The first segment, pelvis to hip, ties the top of the thigh partly to the hips bone
            // with factor .4.
            var segs = new[] { new Seg(Hips, A.pelvis, Hp, .4f), new Seg(iT, Hp, Kn, 1f), new Seg(iSh, Kn, An, 1f), new Seg(iFt, An, A.ball[s], .5f) };
            bool gor = A.kind == Kind.Gorilla;
            var rings = Along(Hp + new Vector3(0, .01f, 0), An + new Vector3(0, .004f, 0), new Vector3(side, 0, 0),
                mac ? 36 : 40, 5, 3);
            // span is the hip-to-ankle height, so at is 0 at the hip and 1 at the ankle for the
            // fur taper.
            float span = Hp.y - An.y;
            foreach (int step in Loft(bd, C, rings, gor ? 20 : 18, .12f,
                new VAttr((i, j, phi, p, n) => { float around = Round01(phi), at = Mathf.Clamp01((Hp.y - p.y) / span); float lam = gor ? Mathf.Lerp(.019f, .014f, at) : mac ? Mathf.Lerp(.012f, .007f, at) : Mathf.Lerp(.024f, .018f, at); lam *= Mathf.Lerp(1f, .65f, Smooth(.6f, 1.0f, around)); return new Vtx { w = Weigh(p, segs, .012f), part = PLeg, q = new Vector4(around, at, 0, 0), flow = Vector3.down + new Vector3(side * .2f, 0, -.15f), fur = lam }; }),
                iT, null))
                yield return 0;
            foreach (int d in FootOf(A, bd, mac, s)) yield return d;
        }
        /// <summary>The foot: sole and heel, four toes and the big toe.</summary>
        static IEnumerable<int> FootOf(Anatomy A, Builder bd, bool mac, int s)
        {
            float side = s == 0 ? -1f : 1f;
            int iSh = LegBone(s, 1), iFt = LegBone(s, 2), iT = LegBone(s, 3);
            var An = A.ankle[s]; var B = A.ball[s]; var T = A.toeTip[s]; bool gor = A.kind == Kind.Gorilla;
            var xa = An.x;
            // fw is the foot width and heelZ the heel's z, behind the ankle by A.heel.
            float fw = gor ? .05f : mac ? .030f : .032f, heelZ = -A.heel;
            float lr = A.legR;
            float hairTop = mac ? .006f : .009f;
            {
                // Heel, sole, ankle and ball ellipsoids, with a Cut facing down at height .0015
                // under the sole.
                var F = new Shape()
                    .Ell(new Vector3(xa, .017f, heelZ * .55f), new Vector3(fw * .42f, .017f, A.heel * .62f), 0f)
                    .Ell(new Vector3(xa, .016f, B.z * .45f), new Vector3(fw * .5f, .014f, (B.z - heelZ) * .55f), .012f)
                    .Ell(An + new Vector3(0, -.004f, -.003f), new Vector3(lr * .36f, lr * .42f, lr * .4f), .012f)
                    .Ell(new Vector3(xa, .011f, B.z), new Vector3(fw * .52f, .011f, .014f), .008f)
                    .Cut(new Vector3(0, .0015f, 0), Vector3.down, .004f);
                // The foot bone has two segments, heel to ankle and ankle to ball, so both the
                // heel and the forefoot follow it. The toes bone only partly takes the ball-to-tip
                // segment (factor .6).
                var segs = new[] {
                    new Seg(iSh, A.knee[s], An, .5f), new Seg(iFt, new Vector3(xa, .012f, heelZ), An, 1f), new Seg(iFt, An, B, 1f),
                    new Seg(iT, B, T, .6f) };
                var rings = Along(new Vector3(xa, .016f, heelZ + .004f), B + new Vector3(0, .004f, .006f),
                    Vector3.up, 16, 4, 3);
                float footLen = T.z - heelZ;
                // q.x is t · .6, so the foot spans 0 to .6 and the toes carry on from .6 to 1.
                foreach (int step in Loft(bd, F, rings, 16, .06f,
                    new VAttr((i, j, phi, p, n) => { float across = 1 - Round01(phi), t = Mathf.Clamp01((p.z - heelZ) / footLen); return new Vtx { w = Weigh(p, segs, .008f), part = PHand, q = new Vector4(t * .6f, across, 0, 0), flow = Vector3.forward + Vector3.down * .3f, fur = hairTop * Smooth(.45f, .8f, across) }; }),
                    iFt, null))
                    yield return 0;
            }
            float toeLen = T.z - B.z;
            for (int f = 0; f < 4; f++)                                    // each its own toe
            {
                // Toes spread across the foot, mirrored by side. For the macaque, fw .03 gives
                // offsets of ±1.08 cm. Non-macaque toes are 8% longer.
                float h = Mathf.Lerp(-fw * .36f, fw * .36f, f / 3f) * side, len = toeLen * (f == 1 || f == 2 ? 1f : f == 0 ? .92f : .80f) * (mac ? 1f : 1.08f);
                float r = (gor ? .0088f : mac ? .0052f : .0054f) * (f == 3 ? .88f : 1);
                var S0 = new Vector3(B.x + h, .0075f, B.z - .004f); var S1 = S0 + new Vector3(0, -.0015f, len);
                var C = new Shape().Rod(S0, r, S1 - Vector3.forward * (r * .6f), r * .76f, .004f).Ell(S0 + Vector3.forward * (len * .45f), new Vector3(r, r * .95f, r * 1.05f), .003f)
                    .Ell(S1 + new Vector3(0, -r * .25f, -r * 1.1f), new Vector3(r * .85f, r * .8f, r * 1.4f), .003f);
                var rings = Along(S0 + Vector3.forward * .001f, S1 - Vector3.forward * .001f, Vector3.up, 10, 2, 3);
                // The first 12% of a toe blends from foot to toe bone with a toe share of .5 + 4t,
                // so .5 at the root and .98 at t .12. Beyond that the toe bone takes all the
                // weight.
                foreach (int step in Loft(bd, C, rings, 10, .02f,
                    new VAttr((i, j, phi, p, n) => { float t = Mathf.Clamp01((p.z - S0.z) / len), a = 1 - Round01(phi); W4 w = t < .12f ? Two(iFt, iT, .5f + t * 4) : W4.One(iT); return new Vtx { w = w, part = PHand, q = new Vector4(.6f + .4f * t, a, 1f, Smooth(.8f, .9f, t) * Smooth(.55f, .8f, a)), flow = Vector3.forward, fur = hairTop * .4f * Smooth(.5f, .8f, a) * (1 - Smooth(.3f, .5f, t)) }; }),
                    iT, null))
                    yield return 0;
            }
            {   // the big toe
                // The big toe starts 55% of the way from heel to ball and is inset half a foot
                // width toward the midline. It points forward and inward, is weighted wholly to
                // the foot bone and has no fur.
                var H0 = Vector3.Lerp(new Vector3(xa, .009f, heelZ), new Vector3(xa, .009f, B.z), .55f) + new Vector3(-side * fw * .5f, 0, 0);
                var dir = new Vector3(-side * .62f, -.04f, .78f).normalized;
                float len = toeLen * (mac ? .95f : 1.15f), r = gor ? .011f : .0066f;
                var H1 = H0 + dir * len;
                var C = new Shape().Rod(H0, r * 1.1f, H1 - dir * (r * .6f), r * .8f, .004f).Ell(H1 - dir * (r * 1.1f), new Vector3(r * .92f, r * .85f, r * .92f), .003f);
                var rings = Along(H0 + dir * .001f, H1 - dir * .001f, Vector3.up, 9, 2, 3);
                foreach (int step in Loft(bd, C, rings, 10, .02f,
                    new VAttr((i, j, phi, p, n) => { float t = Mathf.Clamp01(Vector3.Dot(p - H0, dir) / len), a = 1 - Round01(phi); return new Vtx { w = W4.One(iFt), part = PHand, q = new Vector4(.6f + .4f * t, a, 1f, Smooth(.8f, .9f, t) * Smooth(.55f, .8f, a)), flow = dir, fur = 0 }; }),
                    iFt, null))
                    yield return 0;
            }
        }

        // the head: skull and face, jaw and mouth, ears, eyes and lids
        static IEnumerable<int> HeadOf(Anatomy A, Builder bd, bool mac)
        {
            // H, E and J are the skull centre, the point between the eyes and the jaw point. Every
            // face shape is placed relative to them.
            Vector3 H = A.headMid, E = A.eye, J = A.jaw;
            var eyes = new[] { E + new Vector3(-A.eyeX, 0, 0), E + new Vector3(A.eyeX, 0, 0) };
            var S = new Shape();
            // This branch also shapes the gorilla, because Build passes mac = true with A0. The
            // kind checks inside add the gorilla's crest and brow and drop one pair of ellipsoids.
            if (mac)
            {
                S.Ell(H + new Vector3(0, .006f, -.010f), new Vector3(.047f, .044f, .052f), 0f);
                S.Ell(H + new Vector3(0, -.022f, -.030f), new Vector3(.034f, .030f, .030f), .02f);
                S.Ell(E + new Vector3(0, .012f, -.004f), new Vector3(.036f, .0085f, .014f), .01f);
                S.Ell(E + new Vector3(0, -.006f, .002f), new Vector3(.0075f, .014f, .008f), .006f);
                S.Ell(E + new Vector3(0, -.022f, -.004f), new Vector3(.027f, .020f, .022f), .014f);
                S.Ell(E + new Vector3(0, -.034f, .012f), new Vector3(.021f, .016f, .020f), Quaternion.Euler(12, 0, 0), .012f);
                S.Ell(E + new Vector3(0, -.044f, .013f), new Vector3(.018f, .008f, .016f), .008f);
                for (int side = -1; side <= 1; side += 2)
                {
                    S.Ell(E + new Vector3(.033f * side, -.01f, -.02f), new Vector3(.014f, .012f, .022f), .012f);
                    if (A.kind != Kind.Gorilla)
                        S.Ell(E + new Vector3(.026f * side, -.04f, -.012f), new Vector3(.016f, .018f, .018f), .012f);
                }
                if (A.kind == Kind.Gorilla)
                {
                    S.Ell(H + new Vector3(0, .044f, -.024f), new Vector3(.016f, .034f, .046f), Quaternion.Euler(-18, 0, 0), .022f);
                    S.Ell(E + new Vector3(0, .014f, .002f), new Vector3(.04f, .011f, .017f), .01f);
                    S.Ell(E + new Vector3(0, -.022f, .016f), new Vector3(.017f, .011f, .01f), .007f);
                    for (int side = -1; side <= 1; side += 2)
                        S.Ell(E + new Vector3(.009f * side, -.027f, .019f), new Vector3(.0075f, .006f, .006f), .004f);
                    for (int side = -1; side <= 1; side += 2)
                        S.Ell(E + new Vector3(.028f * side, -.046f, -.004f), new Vector3(.016f, .016f, .02f), .012f);
                }
            }
            else
            {
                S.Ell(H + new Vector3(0, .008f, -.008f), new Vector3(.05f, .05f, .054f), 0f);
                S.Ell(H + new Vector3(0, -.022f, -.03f), new Vector3(.036f, .03f, .03f), .02f);
                S.Ell(E + new Vector3(0, .013f, -.006f), new Vector3(.034f, .008f, .012f), .01f);
                S.Ell(E + new Vector3(0, -.006f, 0), new Vector3(.007f, .012f, .007f), .006f);
                S.Ell(E + new Vector3(0, -.022f, -.008f), new Vector3(.028f, .02f, .022f), .014f);
                S.Ell(E + new Vector3(0, -.032f, .004f), new Vector3(.02f, .015f, .017f), Quaternion.Euler(8, 0, 0), .012f);
                S.Ell(E + new Vector3(0, -.04f, .006f), new Vector3(.017f, .008f, .014f), .008f);
                for (int side = -1; side <= 1; side += 2)
                    S.Ell(E + new Vector3(.034f * side, -.012f, -.02f), new Vector3(.014f, .012f, .02f), .012f);
            }
            // the eye sockets
            for (int k = 0; k < 2; k++) S.Dent(eyes[k] + new Vector3(0, 0, .004f), new Vector3(A.eyeR * 1.2f, A.eyeR * 1.1f, A.eyeR), Quaternion.identity, .004f);
            // One loft runs from the back of the skull forward to the nose, so the face, crown and
            // nape share a single surface.
            Vector3 top = H + new Vector3(0, .004f, -.045f), nose = E + new Vector3(0, -.03f, mac ? .026f : .016f);
            float fx = mac ? .040f : .030f, fy = mac ? .015f : .012f, chin = mac ? .058f : .050f, mouthY = mac ? .051f : .047f;
            var rings = Along(top, nose, Vector3.up, 30, 7, 6);
            Vtx Face(int i, int j, float phi, Vector3 p, Vector3 n)
            {
                var rel = p - E; float ax = Mathf.Abs(rel.x);
                // edge is how far the point lies past the nearest face boundary, each term scaled
                // to its own width. For a macaque point with |x| .045 (fx .040), eye height and
                // facing forward, the x term (.005 / .01 = .5) wins, giving edge .5, the top of
                // the −.5..5 ramp.
                float edge = Mathf.Max(Mathf.Max((ax - fx) / .01f, (rel.y - fy) / .007f), Mathf.Max((.22f - n.z) / .22f, (-rel.y - chin) / .008f));
                float face = 1 - Smooth(-.5f, .5f, edge);
                // Gibbon only: a band that rises just outside the face boundary and fades out
                // again between edge 1.6 and 3.
                float rim = mac ? 0f : Smooth(-.2f, .6f, edge) * (1 - Smooth(1.6f, 3f, edge));
                // lip peaks on the mouth line mouthY below the eyes; the nostril term peaks at two
                // points beside the midline. Both only apply on forward-facing skin.
                float lip = Gauss((rel.y + mouthY) / .0035f) * Smooth(.1f, .5f, n.z);
                var nostril = new Vector2(ax - (mac ? .0042f : .005f), rel.y + (mac ? .03f : .024f));
                float noseDark = Gauss(nostril.magnitude / .0024f) * Smooth(.4f, .8f, n.z);
                // Downward-facing skin close to the midline and below the nose becomes mouth: part
                // PMouth, q.w 1 and no fur.
                bool mouth = n.y < -.55f && ax < .013f && rel.y < -.035f && rel.z > -.01f;
                var w = W4.One(Head);
                // Low on the back of the skull, up to half of the weight moves to NeckM, so the
                // nape bends with the neck.
                float nape = Smooth(A.head.y + .03f, A.head.y - .01f, p.y) * Smooth(H.z + .01f, H.z - .03f, p.z);
                if (nape > 0) { w.Scale(1 - .5f * nape); w.Add(NeckM, .5f * nape); }
                // Fur lengthens toward the top of the face and toward long cheek hair low on the
                // sides. It is then cut by the face mask, so the bare face has none.
                float len = mac ? Mathf.Lerp(.006f, .009f, Smooth(-.04f, .02f, rel.y)) : Mathf.Lerp(.014f, .019f, Smooth(-.04f, .02f, rel.y));
                len = Mathf.Lerp(len, mac ? .012f : .018f, Smooth(.03f, .05f, ax) * Smooth(.01f, -.03f, rel.y));
                len *= 1 - face;
                var flow = Vector3.back + Vector3.down * .3f + new Vector3((rel.x >= 0 ? 1f : -1f) * .4f * Smooth(.02f, .05f, ax), 0, 0);
                return new Vtx { w = w, part = mouth ? PMouth : PHead, q = new Vector4(face, rim, Mathf.Max(lip, noseDark), mouth ? 1f : 0f), flow = flow, fur = mouth ? 0f : len };
            }
            foreach (int step in Loft(bd, S, rings, 34, .1f, new VAttr(Face), Head, null))
                yield return 0;
            // A step of its own after the skull, before the jaw begins.
            yield return 0;

            // the jaw
            var jawS = new Shape();
            // The jaw is a separate loft from chin to lip, weighted wholly to the Jaw bone so it
            // can open apart from the skull.
            jawS.Ell(E + new Vector3(0, mac ? -.051f : -.047f, mac ? .003f : -.003f), new Vector3(.02f, .0105f, mac ? .026f : .022f), 0f);
            jawS.Ell(E + new Vector3(0, mac ? -.054f : -.05f, mac ? .022f : .012f), new Vector3(.014f, .0095f, .01f), .008f);
            jawS.Ell(new Vector3(0, J.y - .016f, J.z - .004f), new Vector3(.020f, .012f, .016f), .012f);
            for (int side = -1; side <= 1; side += 2)
                jawS.Ell(new Vector3(.024f * side, J.y - .008f, J.z - .012f), new Vector3(.008f, .016f, .012f), .01f);
            var chinAt = new Vector3(0, J.y - .016f, J.z - .008f);
            var lipAt = E + new Vector3(0, mac ? -.053f : -.049f, mac ? .024f : .014f);
            var jawRings = Along(chinAt, lipAt, Vector3.up, 16, 4, 4);
            Vtx Chin(int i, int j, float phi, Vector3 p, Vector3 n)
            {
                var rel = p - E; float ax = Mathf.Abs(rel.x);
                // Upward-facing skin near the midline and forward of the jaw point is the floor of
                // the mouth and takes the mouth part.
                bool inside = n.y > .5f && ax < .013f && p.z > J.z + .008f;
                float front = Smooth(.15f, .55f, n.z) * Smooth(.03f, .018f, ax);
                // The front of the chin up to the mouth line is bare, only 85% so on the macaque.
                float bare = (mac ? .85f : 1f) * front * Smooth(-chin - .004f, -chin + .006f, rel.y);
                float rim = mac ? 0f : (1 - bare) * Smooth(-.3f, .2f, n.z + .3f);
                float lip = Gauss((rel.y + mouthY + .003f) / .003f) * front;
                return new Vtx { w = W4.One(Jaw), part = inside ? PMouth : PJaw, q = new Vector4(bare, rim, lip, inside ? 1f : 0f), flow = Vector3.back + Vector3.down * .5f, fur = inside ? 0f : (mac ? .008f : .016f) * (1 - bare) };
            }
            foreach (int step in Loft(bd, jawS, jawRings, 20, .05f, new VAttr(Chin), Jaw, null))
                yield return 0;
            // the tongue and the teeth
            Egg(bd, E + new Vector3(0, mac ? -.047f : -.044f, mac ? .008f : 0f), Quaternion.identity, new Vector3(.011f, .0035f, .017f), 5, 10, 0f, 0f,
                (u, p) => new Vtx { w = W4.One(Jaw), part = PMouth, q = new Vector4(0, 0, 0, 1), flow = Vector3.forward }, Jaw);
            // Each upper tooth and the upper row ride the Head bone, while the lower ones and the
            // tongue ride the Jaw, so they part when the jaw moves.
            float teethZ = mac ? .024f : .014f;
            for (int side = -1; side <= 1; side += 2)
            {
                var upper = E + new Vector3(.0105f * side, -.045f, teethZ);
                Strand(bd, upper, upper + new Vector3(0, mac ? -.0085f : -.008f, .0005f), .0022f, .0005f, Vector3.back, .0008f, 6, new Vtx { w = W4.One(Head), part = PTooth, flow = Vector3.down }, Head);
                var lower = E + new Vector3(.009f * side, -.051f, teethZ - .002f);
                Strand(bd, lower, lower + new Vector3(0, .0045f, .0005f), .0018f, .0005f, Vector3.back, .0005f, 6, new Vtx { w = W4.One(Jaw), part = PTooth, flow = Vector3.up }, Jaw);
            }
            Egg(bd, E + new Vector3(0, -.047f, teethZ + .004f), Quaternion.identity, new Vector3(.0075f, .003f, .0018f), 4, 10, 0f, 0f,
                (u, p) => new Vtx { w = W4.One(Head), part = PTooth }, Head);
            Egg(bd, E + new Vector3(0, -.049f, teethZ + .002f), Quaternion.identity, new Vector3(.0065f, .0026f, .0016f), 4, 10, 0f, 0f,
                (u, p) => new Vtx { w = W4.One(Jaw), part = PTooth }, Jaw);
            yield return 0;

            // the ears
            for (int side = -1; side <= 1; side += 2)
            {
                // Each ear's root is found by a ray cast sideways out of the skull shape. The ear
                // faces between the skin normal there and forward, and sits 2 to 3 mm off the skin
                // and 3 mm higher.
                var root = OnSkin(S, H + new Vector3(.01f * side, .002f, -.006f), new Vector3(side, .08f, -.12f), out var normal);
                var facing = (normal + Vector3.forward * .45f).normalized;
                var earAt = root + normal * (mac ? .003f : .002f) + Vector3.up * .003f;
                var earSize = mac ? new Vector3(.0145f, .018f, .0042f) : new Vector3(.012f, .014f, .0038f);
                // The face with u.z above 0 is left bare (fur 0) and the other is furred.
                Egg(bd, earAt, Quaternion.LookRotation(facing, Vector3.up), earSize, 8, 12, .6f, 0f,
                    (u, p) => new Vtx { w = W4.One(Head), part = PEar, q = new Vector4(u.x, .5f + .5f * u.y, u.z > 0 ? 1f : 0f, 0), flow = Vector3.up, fur = u.z > 0 ? 0f : mac ? .003f : .006f }, Head);
            }
            // the eyes and their lids
            for (int k = 0; k < 2; k++)
            {
                float sx = k == 0 ? -1f : 1f;
                var c = eyes[k];
                // The eyeball is a sphere of radius eyeR, turned slightly outward by .1 · sx.
                Egg(bd, c, Quaternion.LookRotation(new Vector3(.1f * sx, .02f, 1f).normalized, Vector3.up), Vector3.one * A.eyeR, 10, 14, 0f, 0f,
                    (u, p) => new Vtx { w = W4.One(Head), part = PEye, q = new Vector4(u.x, u.y, 0, 0), flow = Vector3.forward }, Head);
                float lidR = A.eyeR * 1.14f;
                var lidP = new Vector3[11, 8];
                var lidN = new Vector3[11, 8];
                var lidV = new Vtx[11, 8];
                for (int a = 0; a <= 10; a++)
                {
                    for (int b = 0; b <= 7; b++)
                    {
                        // Lid directions sweep yaw −72° to 72° across and pitch 26° to 104° from
                        // forward. Pitch 90° at yaw 0 points straight up, so the lid covers the
                        // top of the eye and tips slightly behind it.
                        float yaw = Mathf.Lerp(-72f, 72f, a / 10f) * Mathf.Deg2Rad;
                        float pitch = Mathf.Lerp(26f, 104f, b / 7f) * Mathf.Deg2Rad;
                        var dir = new Vector3(Mathf.Sin(yaw), Mathf.Cos(yaw) * Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));
                        // The lid sits at 1.14 eyeR, about 1.0 cm for the macaque. Its lowest row
                        // is pulled in to .985 of that so the edge tucks toward the eye.
                        lidP[a, b] = c + dir * (b == 0 ? lidR * .985f : lidR);
                        lidN[a, b] = dir;
                        lidV[a, b] = new Vtx { w = W4.One(Lids), part = PLid, q = new Vector4(b / 7f, 0, 0, 0), flow = Vector3.up };
                    }
                }
                // The 11 × 8 grid is emitted as a patch with its own normals, weighted wholly to
                // the Lids bone.
                Emit(bd, lidP, lidN, lidV, Vector3.right, Vector3.right, Lids);
            }
            yield return 0;
        }
        /// <summary>A monkey's tail: a tube along a smooth curve through the tail bones, tapering to a point.</summary>
        static IEnumerable<int> TailOf(Anatomy A, Builder bd)
        {
            var pts = A.tail;
            int n = pts.Length;
            Vector3 Curve(float k)
            {
                // A uniform Catmull-Rom curve through the tail points, with the end points
                // repeated so it passes through the first and last. k from 0 to 1 covers the whole
                // tail, and out-of-range k is clamped.
                float f = Mathf.Clamp01(k) * (n - 1); int i = Mathf.Min(n - 2, Mathf.FloorToInt(f)); float t = f - i;
                Vector3 p0 = pts[Mathf.Max(0, i - 1)], p1 = pts[i], p2 = pts[i + 1], p3 = pts[Mathf.Min(n - 1, i + 2)];
                return .5f * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t + (3 * p1 - p0 - 3 * p2 + p3) * t * t * t);
            }
            const int rows = 34;
            // 34 rows along the tail and 13 columns around, the 13th repeating the first angle so
            // the seam closes.
            var P = new Vector3[rows, 13]; var at = new Vtx[rows, 13];
            Vector3 start = Vector3.back, end = Vector3.back;
            for (int d = 0; d < rows; d++)
            {
                float k = d / (rows - 1f);     // so the tip tapers to a point rather than ending in a disc
                // The tangent is a central difference at k ± .01. Curve clamps k, so the end rows
                // still get a direction.
                Vector3 c = Curve(k), dir = (Curve(k + .01f) - Curve(k - .01f)).normalized;
                if (d == 0) start = dir;
                if (d == rows - 1) end = dir;
                // The ring's side axis is world up flattened across the tail, falling back to
                // forward if the tail ever points straight up or down.
                Vector3 side = Vector3.ProjectOnPlane(Vector3.up, dir); side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.forward;
                Vector3 up = Vector3.Cross(dir, side);
                // The radius tapers from .016 to .0062 m, with the first row 10% thinner. Past k
                // .94 it shrinks further: at k .97 to about .0046 m.
                float rr = Mathf.Lerp(.016f, .0062f, Mathf.Pow(k, .8f));
                if (k > .94f) rr *= Mathf.Sqrt(Mathf.Clamp01((1 - k) / .06f));
                if (d == 0) rr *= .9f;
                W4 w = default;
                // u = 5k − .5 centres each tail bone on its fifth of the tail. Example: k .45
                // gives u 1.75, so .25 on Tail0 + 1 and .75 on Tail0 + 2. The first row is split
                // .45 hips and .55 Tail0 to join the trunk.
                float u = k * 5 - .5f; int i = Mathf.FloorToInt(u); float v = u - i;
                if (d == 0) { w.Add(Hips, .45f); w.Add(Tail0, .55f); }
                else if (i < 0) w.Add(Tail0, 1);
                else if (i >= TailN - 1) w.Add(Tail0 + TailN - 1, 1);
                else { w.Add(Tail0 + i, 1 - v); w.Add(Tail0 + i + 1, v); }
                for (int j = 0; j <= 12; j++)
                {
                    float ang = 2 * Mathf.PI * (j % 12) / 12f;
                    P[d, j] = c + (-Mathf.Sin(ang) * up + Mathf.Cos(ang) * side) * rr;
                    float row = Mathf.Min(j % 12, 12 - j % 12) * 2f / 12f;
                    at[d, j] = new Vtx { w = w, part = PTail, q = new Vector4(k, row, 0, 0), flow = dir, fur = Mathf.Lerp(.011f, .007f, k) * (k > .97f ? .6f : 1) };
                }
            }
            // The tail is emitted as one grid, closed at its ends facing back along the start
            // direction and forward along the end direction.
            Emit(bd, P, null, at, -start, end, Tail0);
            yield return 0;
        }

        /// <summary>One primate's skinned body: its bones under bonesRoot, the body under parent,
        /// with a slight tint of its own from the seed.</summary>
        public static SkinnedMeshRenderer Make(Transform parent, Transform bonesRoot, Kind k, int coat, Transform[] bones, int seed = 0)
        {
            // Get may block while the body is still being built, so calling Warm ahead of time
            // keeps this cheap.
            var A = Of(k);
            Get(k, coat, out var mesh, out var mats);
            // Creates all 37 bone transforms at their rest points under bonesRoot and stores them
            // in the caller's array, which must hold at least Count entries.
            for (int b = 0; b < Count; b++)
            {
                var t = new GameObject(BoneNames[b]).transform;
                t.SetParent(bonesRoot, false);
                t.localPosition = A.BonePos(b);
                bones[b] = t;
            }
            var go = new GameObject("Body");
            go.transform.SetParent(parent, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.sharedMaterials = mats;
            smr.bones = bones;
            smr.rootBone = bones[0];
            // Because bounds are not updated offscreen, a fixed 3 m cube centred on the body
            // stands in for them and must contain any pose.
            smr.updateWhenOffscreen = false;
            smr.quality = SkinQuality.Bone4;
            smr.localBounds = new Bounds(Vector3.zero, Vector3.one * 3f);
            smr.shadowCastingMode = ShadowCastingMode.On;
            smr.receiveShadows = true;
            // Three hash values of the seed give a repeatable look per primate. Equal seeds look
            // the same.
            float tone = Hash(seed, 11, 3), warm = Hash(seed, 29, 7), pattern = Hash(seed, 5, 41);
            var block = new MaterialPropertyBlock();
            smr.GetPropertyBlock(block);
            // Brightness varies ±8% and warmth ±3.5%, raising red and lowering blue together.
            // Example: tone .9 and warm .75 give lum 1.064 and hue .0175, so a tint of about
            // (1.083, 1.064, 1.045).
            float lum = 1f + (tone - .5f) * .16f, hue = (warm - .5f) * .07f;
            block.SetColor("_Tint", new Color(lum * (1 + hue), lum, lum * (1 - hue), 1f));
            block.SetVector("_Var", new Vector4(pattern, warm, 0, 0));
            smr.SetPropertyBlock(block);
            // Called after the property block is set, then SwingMuscles.Attach gets the same bones
            // and the kind's plan used for the mesh in Making.
            FurShells();
            SwingMuscles.Attach(smr, bones, SwingMuscles.PrimatePlan((int)k));
            return smr;
        }
    }
}
