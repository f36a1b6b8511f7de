/*
 * Builds and poses a procedural raptor figure in Unity for three species. Meshes and the shared
 * material are made once per species and reused by every rig. The constructor creates a mostly
 * flat set of transforms under one root. Each Apply call takes a Pose and places the body, wings,
 * tail, head, a spring-solved neck and two two-bone legs directly in root or world space. Neck
 * lag, head turn rate and an airspeed estimate carry over between Apply calls, so Reset makes the
 * next call start from the pose alone. MakeGore ties the posed transforms to a SwingGoreBody node
 * list, and Show and Destroy pass on to it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// Procedural raptor rig: builds and poses a bald eagle, golden eagle or griffon vulture. The plain Pose drives wings and a grounded stack; optional facts (useRot, sides, floorOn, stand/reach/curl, foot targets) add rigid and floored drive. Hierarchy is FLAT (every bone is a child of root) so wings don't add a backward span to a glide.
    public sealed class SwingRaptorRig
    {
        /// <summary>
        /// The numeric value of each kind indexes the species array in Of, so the order here must
        /// match that array: 0 bald eagle, 1 golden eagle, 2 vulture.
        /// </summary>
        public enum Kind { BaldEagle, GoldenEagle, Vulture }

        // ---------------------------------------------------------------------
        // Species
        // ---------------------------------------------------------------------
        public sealed class Species
        {
            public Kind kind;
            public string name;
            /// <summary>
            /// len and span are in metres at scale 1. The constructor derives k from len and w from
            /// span, and PlanOf multiplies kg by the cube of scale.
            /// </summary>
            public float len, span, kg;
            /// <summary>
            /// One or two driven neck transforms. The value is also passed to SwingBodyPlan.Bird.
            /// </summary>
            public int neckSegs;
            public float hz;
            /// <summary>
            /// headK scales the head transform, beakK stretches the bill and jaw meshes, tailK
            /// scales the tail transform, and chordK lengthens the chord-wise sizes in WingPlan.
            /// </summary>
            public float neckK, headK, beakK, tailK, chordK;
            public Color body, back, belly, head, nape, neck, ruff, tail, tailBand, beak, beakTip, cere, feet, iris, primaries, under, trousers;
            /// <summary>
            /// bootedLegs gives thicker, fluffier shanks and trouser-coloured toe bases. bareNeck
            /// switches to the slimmer neck, the ruff collar, the smaller head sculpt and a
            /// different HeadColour rule.
            /// </summary>
            public bool bootedLegs, bareNeck;
            /// <summary>
            /// Number of neck tube meshes and chain transforms. MeshesOf raises it to at least 2.
            /// </summary>
            public int neckTubes;
            /// <summary>
            /// Natural neck length at k = 1. Neck compares the live eye-to-base distance against
            /// it, and Head uses it to limit bob.
            /// </summary>
            public float neckNat;
            /// <summary>
            /// neckOut and neckIn are degrees that tilt the neck's end tangents at the body and at
            /// the head. neckArch is the peak height of the rest bow at k = 1.
            /// </summary>
            public float neckOut, neckIn, neckArch;
        }

        /// <summary>
        /// Built on the first Of call. Fresh does not clear it, since it holds only numbers and
        /// colours.
        /// </summary>
        static Species[] _sp;
        public static Species Of(Kind k)
        {
            if (_sp == null)
            {
                // Base colours shared by the bald eagle's entries. Several fields are scalar
                // multiples of dk or yel.
                Color dk = new Color(0.19f, 0.12f, 0.075f), wht = new Color(0.9f, 0.89f, 0.85f), yel = new Color(0.93f, 0.70f, 0.12f);
                _sp = new[]
                {
                    new Species { kind = Kind.BaldEagle, name = "bald eagle", len = 0.9f, span = 2.0f, kg = 4.5f, neckSegs = 1, hz = 2.3f, neckK = 1.0f, headK = 1.0f, beakK = 1.08f, tailK = 1.0f, chordK = 1.0f, body = dk, back = dk * 0.9f, belly = dk * 1.05f, head = wht, nape = wht, neck = wht, ruff = wht, tail = wht, tailBand = wht, beak = yel, beakTip = yel * 0.95f, cere = yel, feet = yel, iris = new Color(0.95f, 0.88f, 0.45f), primaries = new Color(0.09f, 0.07f, 0.05f), under = dk * 0.85f, trousers = dk, neckTubes = 4, neckNat = 0.1f, neckOut = 10, neckIn = 65, neckArch = 0.003f },
                    new Species { kind = Kind.GoldenEagle, name = "golden eagle", len = 0.85f, span = 2.1f, kg = 4.5f, neckSegs = 1, hz = 2.4f, neckK = 0.95f, headK = 0.95f, beakK = 0.95f, tailK = 1.08f, chordK = 1.02f,
                        body = new Color(0.24f, 0.15f, 0.08f), back = new Color(0.20f, 0.13f, 0.07f), belly = new Color(0.22f, 0.14f, 0.08f), head = new Color(0.30f, 0.19f, 0.09f),
                        nape = new Color(0.74f, 0.52f, 0.22f), neck = new Color(0.50f, 0.34f, 0.15f), ruff = new Color(0.30f, 0.20f, 0.10f), tail = new Color(0.26f, 0.20f, 0.14f),
                        tailBand = new Color(0.42f, 0.38f, 0.33f), beak = new Color(0.34f, 0.32f, 0.30f), beakTip = new Color(0.08f, 0.07f, 0.07f), cere = yel, feet = yel,
                        iris = new Color(0.45f, 0.26f, 0.08f), primaries = new Color(0.08f, 0.06f, 0.045f), under = new Color(0.20f, 0.14f, 0.09f), trousers = new Color(0.38f, 0.26f, 0.13f),
                        bootedLegs = true, neckTubes = 4, neckNat = 0.095f, neckOut = 10, neckIn = 65, neckArch = 0.003f
                    },
                    new Species { kind = Kind.Vulture, name = "griffon vulture", len = 1.0f, span = 2.6f, kg = 8.0f, neckSegs = 2, hz = 1.75f, neckK = 1.85f, headK = 0.82f, beakK = 0.95f, tailK = 0.80f, chordK = 1.12f,
                        body = new Color(0.52f, 0.40f, 0.27f), back = new Color(0.47f, 0.36f, 0.24f), belly = new Color(0.56f, 0.44f, 0.30f), head = new Color(0.86f, 0.80f, 0.76f),
                        nape = new Color(0.82f, 0.74f, 0.70f), neck = new Color(0.78f, 0.62f, 0.58f), ruff = new Color(0.88f, 0.84f, 0.74f), tail = new Color(0.12f, 0.09f, 0.07f),
                        tailBand = new Color(0.12f, 0.09f, 0.07f), beak = new Color(0.62f, 0.60f, 0.55f), beakTip = new Color(0.30f, 0.29f, 0.27f), cere = new Color(0.30f, 0.29f, 0.28f),
                        feet = new Color(0.55f, 0.54f, 0.50f), iris = new Color(0.25f, 0.16f, 0.09f), primaries = new Color(0.10f, 0.075f, 0.06f), under = new Color(0.46f, 0.36f, 0.25f), trousers = new Color(0.55f, 0.44f, 0.30f),
                        bareNeck = true, neckTubes = 6, neckNat = 0.2f, neckOut = 20, neckIn = 70, neckArch = 0.015f
                    },
                };
            }
            // No bounds check: any Kind value outside 0..2 would index past the three entries.
            return _sp[(int)k];
        }

        /// <summary>
        /// Bone lengths at k = 1 or w = 1. ThighL + ShankL = 0.235, the figure that reappears in
        /// LegStand and LegMax.
        /// </summary>
        const float ArmL = 0.2f;
        const float ForeL = 0.27f;
        const float HandL = 0.11f;
        const float Primary = 0.4f;
        const float ThighL = 0.125f;
        const float ShankL = 0.11f;
        const float ToeL = 0.05f;

        /// <summary>
        /// Attachment points in body space at k = 1. Callers multiply the x by the side sign s,
        /// where +1 is the right-hand part.
        /// </summary>
        static readonly Vector3 ShoulderL = new Vector3(0.068f, 0.055f, 0.100f);
        static readonly Vector3 NeckBase = new Vector3(0, 0.060f, 0.19f);
        static readonly Vector3 TailBase = new Vector3(0, 0.025f, -0.17f);
        static readonly Vector3 HipL = new Vector3(0.055f, -0.045f, -0.03f);
        /// <summary>
        /// Both mirror signs, used when building symmetric mesh pieces.
        /// </summary>
        static readonly float[] Sides = { -1f, 1f };

        public readonly Kind kind;
        public readonly Species sp;
        public readonly float scale;
        /// <summary>
        /// Size factors at growth 1. Grow multiplies these rather than the current k and w, so
        /// repeated calls do not compound.
        /// </summary>
        float k0, w0;
        /// <summary>
        /// k scales the body, neck, head, tail and legs. w scales only the six wing bones.
        /// </summary>
        public float k { get; private set; }
        public float w { get; private set; }

        /// <summary>
        /// One shared set of meshes per species. necks holds a separate mesh per chain tube,
        /// because each tube tapers by its place along the neck.
        /// </summary>
        class Meshes
        {
            public Mesh body, neck, head, jaw, tail, armR, armL, foreR, foreL, handR, handL, thigh, shank, toe, hallux;
            public Mesh[] necks;
        }
        /// <summary>
        /// Per-kind mesh cache, shared by all rigs of that kind.
        /// </summary>
        static readonly Dictionary<Kind, Meshes> _meshes = new Dictionary<Kind, Meshes>();

        /// <summary>
        /// Runs at Unity's SubsystemRegistration stage and empties the mesh, material and plan
        /// caches so a new run builds them again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _meshes.Clear();
            _mat = null;
            _plans.Clear();
        }

        static Material _mat;
        static Material Mat()
        {
            if (_mat != null) return _mat;
            // Created on first use and assigned as sharedMaterial to every renderer of every rig.
            _mat = SwingFeathers.Mat("Raptor (feathers)", 0.16f, 0.2f);
            return _mat;
        }

        static readonly Dictionary<long, SwingBodyPlan> _plans = new Dictionary<long, SwingBodyPlan>();
        public static SwingBodyPlan PlanOf(Kind kind, float scale)
        {
            Species s = Of(kind);
            // Cache key from kind and scale rounded to thousandths. A vulture (2) at scale 1.25
            // gives 200000 + 1250 = 201250.
            long k = (long)kind * 100000 + Mathf.RoundToInt(scale * 1000);
            if (_plans.TryGetValue(k, out SwingBodyPlan p)) return p;
            // The plan name gains an " x" suffix only when scale differs from 1 by more than 0.01.
            // Mass grows with the cube: 4.5 kg at scale 1.25 becomes about 8.79 kg.
            p = SwingBodyPlan.Bird(s.name + (Mathf.Abs(scale - 1) > 0.01f ? " x" + scale.ToString("0.##") : ""), s.len * scale, s.span * scale, s.kg * scale * scale * scale, s.neckSegs);
            _plans[k] = p;
            return p;
        }

        public static SwingRaptorRig Make(Transform parent, Kind kind, float scale, string name) => new SwingRaptorRig(parent, kind, scale, name);

        /// <summary>
        /// Every part is a direct child of root, except jaw, which is under head, and the toes,
        /// which are under their foot. Positions along each limb are therefore computed in Apply
        /// rather than inherited.
        /// </summary>
        public readonly Transform root, body, neckA, neckB, head, jaw, tail, armL, foreL, handL, armR, foreR, handR, thighL, shankL, footL, thighR, shankR, footR;
        public readonly Transform[] toesL = new Transform[4], toesR = new Transform[4], neckChain;
        /// <summary>
        /// Copied into the neck spine's k each frame. It also divides the lag parameter in Neck,
        /// floored at 0.5.
        /// </summary>
        public float neckOwn = 1f;
        readonly SwingSpine _neck;
        /// <summary>
        /// Lagged neck base, neck tip and head tangent in local frames, each with the velocity
        /// state used by Damp.
        /// </summary>
        Vector3 _aLag, _aLagV, _bLag, _bLagV, _inLag, _inLagV;
        /// <summary>
        /// When set, the next Neck call snaps: it resets the spine and the lags and solves with dt
        /// 0.
        /// </summary>
        bool _neckStale = true;
        SwingFeathers.Motion _fmL, _fmR;
        readonly List<Renderer> _rends = new List<Renderer>(32);
        bool _shown = true, _shadows = true;
        Renderer _rArmL, _rForeL, _rHandL, _rArmR, _rForeR, _rHandR;
        /// <summary>
        /// Last root position and whether it is valid. Apply needs both to turn movement into the
        /// smoothed speed _air.
        /// </summary>
        Vector3 _lastPos;
        bool _hadPos;
        float _air;
        /// <summary>
        /// Head rotation from the previous Head call, the start point for the rate-limited turn.
        /// </summary>
        Quaternion _headWas;
        bool _headHad;
        /// <summary>
        /// Filled in by MakeGore.
        /// </summary>
        public SwingBodyPlan plan;

        SwingRaptorRig(Transform parent, Kind kind, float scale, string name)
        {
            this.kind = kind;
            sp = Of(kind);
            // Scale is floored at 0.05. All later size maths reads this clamped value.
            this.scale = Mathf.Max(0.05f, scale);
            // Body factor relative to a 0.9 m bird. The bald eagle gets k = 1, the golden eagle
            // about 0.944 and the vulture about 1.111. Span over 2 gives w = 1, 1.05 and 1.3.
            k = sp.len / 0.9f * this.scale;
            w = sp.span / 2 * this.scale;
            k0 = k;
            w0 = w;
            Meshes m = MeshesOf(kind);
            // Root of the whole rig. All posing below writes into this root's frame or into world
            // space.
            root = new GameObject(name + "~nomerge").transform;
            root.SetParent(parent, false);
            body = Part("Body", m.body, root);
            neckA = Part("Neck", m.necks[0], root);
            // The vulture's upper neck transform takes the middle tube mesh, index 3 of 6, and
            // becomes that slot in neckChain.
            if (sp.neckSegs >= 2) neckB = Part("Neck upper", m.necks[m.necks.Length / 2], root);
            head = Part("Head", m.head, root);
            // The jaw is offset to the bill root, so rotating it in Head opens the lower bill
            // about that hinge.
            jaw = Part("Jaw", m.jaw, head);
            jaw.localPosition = new Vector3(0, -0.008f, 0.04f);
            tail = Part("Tail", m.tail, root);
            armR = Part("Arm R", m.armR, root);
            foreR = Part("Forearm R", m.foreR, root);
            handR = Part("Hand R", m.handR, root);
            armL = Part("Arm L", m.armL, root);
            foreL = Part("Forearm L", m.foreL, root);
            handL = Part("Hand L", m.handL, root);
            thighR = Part("Thigh R", m.thigh, root);
            shankR = Part("Shank R", m.shank, root);
            // Feet have no mesh and get no renderer. They only carry and orient the toes.
            footR = Part("Foot R", null, root);
            thighL = Part("Thigh L", m.thigh, root);
            shankL = Part("Shank L", m.shank, root);
            footL = Part("Foot L", null, root);
            // Wing renderers kept apart from _rends so Wing can hand each side's three renderers
            // to its feather motion.
            _rArmR = armR.GetComponent<Renderer>();
            _rForeR = foreR.GetComponent<Renderer>();
            _rHandR = handR.GetComponent<Renderer>();
            _rArmL = armL.GetComponent<Renderer>();
            _rForeL = foreL.GetComponent<Renderer>();
            _rHandL = handL.GetComponent<Renderer>();
            // Three forward toes and a hallux. The forward toes start at yaw -24, 0 and 24 degrees
            // and the hallux at 180. Leg overwrites these each frame at LOD 0.
            for (int i = 0; i < 4; i++)
            {
                toesR[i] = Part("Toe R" + i, i == 3 ? m.hallux : m.toe, footR);
                toesL[i] = Part("Toe L" + i, i == 3 ? m.hallux : m.toe, footL);
                float y = i == 3 ? 180f : (i - 1) * 24f;
                toesR[i].localRotation = toesL[i].localRotation = Quaternion.Euler(0, y, 0);
            }
            // Builds the tube chain. For the vulture (6 tubes, split index 3), slots 0 and 3 hold
            // neckA and neckB and the other four are created here. For the eagles (4 tubes) only
            // slot 0 is reused.
            int nn = m.necks.Length;
            int bS = neckB != null ? nn / 2 : -1;
            neckChain = new Transform[nn];
            neckChain[0] = neckA;
            if (bS > 0) neckChain[bS] = neckB;
            for (int i = 1; i < nn; i++)
                if (neckChain[i] == null) neckChain[i] = Part("Neck " + i, m.necks[i], root);
            // One more spine point than tubes, since tube i spans points i and i+1. The spring
            // rate falls with size: scale 4 gives hz 1.3.
            _neck = new SwingSpine(nn + 1)
            {
                hz = 2.6f / Mathf.Sqrt(this.scale),
                zeta = 0.5f,
                stiffA = 1.15f,
                stiffB = 0.8f,
                tangentK = 0.8f
            };
            // Sets k on every direct child of root. The jaw and toes keep scale 1 and inherit it
            // from their parents. The wing bones are then set to w.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t != root && t.parent == root) t.localScale = Vector3.one * k;
            foreach (Transform wp in new[] { armR, foreR, handR, armL, foreL, handL }) wp.localScale = Vector3.one * w;
        }

        /// <summary>
        /// Rescales the rig to growth g times its built size. g is floored at 0.02.
        /// </summary>
        public void Grow(float g)
        {
            g = Mathf.Max(0.02f, g);
            // Skips the transform walk when k would not change by more than 1e-5.
            if (Mathf.Abs(k - k0 * g) < 1e-5f) return;
            k = k0 * g;
            w = w0 * g;
            // k and w are still updated after the rig is destroyed, so a rig that is destroyed and
            // then grown keeps consistent fit numbers.
            if (root == null) return;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t != root && t.parent == root) t.localScale = Vector3.one * k;
            foreach (Transform wp in new[] { armR, foreR, handR, armL, foreL, handL }) if (wp != null) wp.localScale = Vector3.one * w;
        }

        /// <summary>
        /// Creates a child GameObject. Only when a mesh is given does it get a MeshFilter and a
        /// shadow-casting MeshRenderer, which is recorded in _rends for Show.
        /// </summary>
        Transform Part(string name, Mesh mesh, Transform parent)
        {
            GameObject g = new GameObject(name);
            Transform t = g.transform;
            t.SetParent(parent, false);
            if (mesh != null)
            {
                g.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = g.AddComponent<MeshRenderer>();
                r.sharedMaterial = Mat();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                r.receiveShadows = true;
                _rends.Add(r);
            }
            return t;
        }
        public void Show(bool on, bool shadows = true)
        {
            // Returns early when neither flag changes, so calling Show every frame costs nothing.
            if (on == _shown && shadows == _shadows) return;
            _shown = on;
            _shadows = shadows;
            UnityEngine.Rendering.ShadowCastingMode m = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
            for (int i = 0; i < _rends.Count; i++)
            {
                Renderer r = _rends[i];
                if (r == null) continue;
                r.enabled = on;
                r.shadowCastingMode = m;
            }
            // The gore body, if any, follows visibility but not the shadow setting.
            gore?.Show(on);
        }

        /// <summary>
        /// Call after a jump or pause. The neck snaps, feather motion restarts, the next Apply does
        /// not read a speed from the jump, and the head turns straight to its target, so the LOD
        /// freeze in Apply does not hold a stale head.
        /// </summary>
        public void Reset()
        {
            _neckStale = true;
            _fmL.Reset();
            _fmR.Reset();
            _hadPos = false;
            _headHad = false;
        }

        public void Destroy()
        {
            gore?.Dispose();
            gore = null;
            // SwingReplay.Ghost is given the root before the GameObject is destroyed.
            if (root != null) { SwingReplay.Ghost(root.gameObject); Object.Destroy(root.gameObject); }
        }

        // ---------------------------------------------------------------------
        // Fit numbers for the controller
        // ---------------------------------------------------------------------
        // Offset from the body centre to the hip line in the given attitude.
        public Vector3 HipsOffset(float pitch, float yaw, float roll)
        {
            // Uses only the centre line of HipL, with no side offset. At k = 1 with zero attitude
            // the result is (0, -0.045, -0.03).
            Vector3 hip = new Vector3(0, HipL.y, HipL.z) * k;
            return Quaternion.Euler(pitch, yaw, roll) * hip;
        }
        // the leg length a standing bird rests on
        public float LegStand => 0.235f * k * 0.84f;
        // ...and the longest stretch
        public float LegMax => 0.235f * k;
        public float Span => sp.span * scale;
        public float Length => sp.len * scale;

        /// <summary>
        /// Poses the rig for one frame. lod 0 poses everything. From lod 1 the toes are skipped and
        /// the jaw is held shut. From lod 2 the head, neck and legs are frozen after their first
        /// placement.
        /// </summary>
        public void Apply(in Pose p, int lod = 0)
        {
            if (root == null) return;
            // With useRot the given quaternion is normalised first. Otherwise Euler angles build
            // the rotation.
            Quaternion q = p.useRot ? Norm(p.rot) : Quaternion.Euler(p.pitch, p.yaw, p.roll);
            root.SetPositionAndRotation(p.pos, q);
            if (p.dt > 0 && _hadPos)
            {
                // Instantaneous speed, capped at 40·√scale m/s. The smoothing factor is 1 −
                // e^(−5·dt); at dt = 1/60 it is about 0.08 per frame.
                float inst = Mathf.Min((p.pos - _lastPos).magnitude / p.dt, 40f * Mathf.Sqrt(scale));
                _air = Mathf.Lerp(_air, inst, 1 - Mathf.Exp(-p.dt * 5f));
            }
            _lastPos = p.pos;
            _hadPos = true;

            // ===== body: scaled by fluff and breath =====
            float s = 1 + 0.07f * p.fluff;
            body.localPosition = Vector3.zero;
            body.localRotation = Quaternion.identity;
            body.localScale = new Vector3(k * s * (1 + 0.6f * p.breath), k * s * (1 + p.breath), k * (1 + 0.02f * p.fluff));

            // ===== wings: shoulder -> upper arm -> forearm -> hand =====
            Wing(1, p, armR, foreR, handR);
            Wing(-1, p, armL, foreL, handL);

            // ===== tail: the mesh already fans - no scale pancake =====
            tail.localPosition = TailBase * k;
            tail.localRotation = Quaternion.Euler(p.tailPitch, p.tailYaw, p.tailRoll);
            tail.localScale = new Vector3(k * sp.tailK * (1 + 0.95f * Mathf.Clamp01(p.tailSpread)), k * sp.tailK, k * sp.tailK);

            // ===== head/neck and legs =====
            // From LOD 2 on, once the head has been placed, head, neck and legs hold their last pose.
            if (lod >= 2 && _headHad) { _neckStale = true; return; }
            // Head and legs take the same root rotation q, so they agree with the body set above.
            Head(p, q, lod);
            Leg(1, p, q, thighR, shankR, footR, toesR, p.footAtR, lod);
            Leg(-1, p, q, thighL, shankL, footL, toesL, p.footAtL, lod);
        }

        /// <summary>
        /// s is +1 for the right wing and -1 for the left. Multiplying the x offsets, yaw and roll
        /// by s mirrors one set of angles onto both sides.
        /// </summary>
        void Wing(float s, in Pose p, Transform arm, Transform fore, Transform hand)
        {
            float folding = Mathf.Clamp01(s > 0 ? p.foldR : p.foldL);
            float stretch = Mathf.Clamp01(s > 0 ? p.stretchR : p.stretchL);
            float preen = Mathf.Clamp01(s > 0 ? p.preenR : p.preenL);
            float mantle = Mathf.Clamp01(p.mantle);

            // With sides set, each wing reads its own lift, bend, push and hand lift. Otherwise
            // both wings share one value.
            float ap = p.sides ? (s > 0 ? p.liftR : p.liftL) : p.lift;
            float bend = p.sides ? (s > 0 ? p.bendR : p.bendL) : p.bend;
            float push = p.sides ? (s > 0 ? p.pushR : p.pushL) : p.push;
            float handUp = p.sides ? (s > 0 ? p.handLiftR : p.handLiftL) : p.handLift;
            // Bend reshapes the whole chain. At bend 1 the sweep gains 3°, the twist 4°, and the
            // elbow rises from 5° to 25°; the hand tilt goes from -2° to -8° and the hand sweep
            // from 9° to 51°.
            float sw = p.sweep - 3 + 6 * bend;
            float tw = p.twist - 5 * push + 4 * bend;
            float elbow = 5 + 20 * bend;
            float hy = -2 - 6 * bend;
            float hras = 9 + 42 * bend;
            // mantle: wings hunched down and forward over the body
            float lift = handUp;
            // Mantle lerps each angle toward a fixed hunched value. At mantle 1 the pose no longer
            // depends on lift or sweep.
            ap = Mathf.Lerp(ap, -34, mantle);
            sw = Mathf.Lerp(sw, -14, mantle);
            tw = Mathf.Lerp(tw, 16, mantle);
            lift = Mathf.Lerp(lift, -26, mantle);
            hras = Mathf.Lerp(hras, 18, mantle);
            // stretch: the wing swept forward and down
            float ay = Mathf.Lerp(ap, -44, stretch);
            sw = Mathf.Lerp(sw, 58, stretch);
            hras = Mathf.Lerp(hras, 14, stretch);
            tw = Mathf.Lerp(tw, 10, stretch);
            // While mantling or stretching, folding is held down. With fold 1 and stretch 1 it
            // drops to 0.12, so the wing stays open enough to show the pose.
            folding = Mathf.Lerp(folding, Mathf.Min(folding, 0.12f), Mathf.Max(mantle, stretch));

            // st is the fold amount. At 1 the arm lies at about -10° lift and 96° sweep, and preen
            // shifts both by up to 14°.
            float st = folding;
            float aP = Mathf.Lerp(ay, -10 + 14 * preen, st);
            float sP = Mathf.Lerp(sw, 96 - 14 * preen, st);

            Quaternion qa = Quaternion.Euler(Mathf.Lerp(tw, 26, st), s * sP, s * aP);
            // tf and tfw shrink the arm and forearm span to 30% when folded, so the next joint
            // moves in as the wing closes.
            Vector3 ashL = new Vector3(s * ShoulderL.x, ShoulderL.y, ShoulderL.z) * k;
            float tf = Mathf.Lerp(1, 0.3f, st), tfw = Mathf.Lerp(1, 0.3f, st), twT = Mathf.Lerp(1, 0.4f, st);
            arm.localPosition = ashL;
            arm.localRotation = qa;
            arm.localScale = new Vector3(w * tf, w, w * twT);
            // The hierarchy is flat, so the elbow and wrist positions are chained by hand from
            // each bone's rotation and its scaled length.
            Vector3 elb = ashL + qa * new Vector3(s * ArmL * w * tf, 0, 0);
            // Elbow and hand tilt fade to 0 as the wing folds, so a folded forearm lies along the
            // arm.
            Quaternion qf = qa * Quaternion.Euler(0, s * Mathf.Lerp(elbow, 0, st), s * Mathf.Lerp(hy, 0, st));
            fore.localPosition = elb;
            fore.localRotation = qf;
            fore.localScale = new Vector3(w * tfw, w, w * twT);
            Vector3 wst = elb + qf * new Vector3(s * ForeL * w * tfw, 0, 0);
            Quaternion qh = qf * Quaternion.Euler(0, s * hras, s * lift);
            // A fixed folded hand rotation in root space, independent of the arm chain. The slerp
            // below moves toward it by st.
            Quaternion qhS = Quaternion.Euler(26, s * (97 - 10 * preen), s * (2 + 10 * preen));
            hand.localPosition = wst;
            hand.localRotation = Quaternion.Slerp(qh, qhS, st);
            hand.localScale = new Vector3(w * Mathf.Lerp(1, 0.8f, st), w, w * twT);

            // feathers: stepped with the stroke, the airspeed and the wing's openness
            float gat = Mathf.Clamp01(-p.sweep / 18);
            // The openness override for feathers comes from whichever of mantle, stretch or preen
            // is strongest, each capped at its own weight.
            float afo = Mathf.Max(0.84f * mantle, Mathf.Max(0.95f * stretch, 0.42f * preen));
            // Current body length, including Grow. k0 is floored to avoid a division by zero.
            float lenW = sp.len * scale * (k / Mathf.Max(1e-5f, k0));
            // Each side's feather motion is stepped and then sent to that side's three wing
            // renderers. The two sides keep separate state.
            if (s > 0) { _fmR.Step(p.dt, push, bend, 1 - st, lenW, _air, gat, afo); _fmR.Send(_rArmR, _rForeR, _rHandR, null); }
            else { _fmL.Step(p.dt, push, bend, 1 - st, lenW, _air, gat, afo); _fmL.Send(_rArmL, _rForeL, _rHandL, null); }
        }

        void Head(in Pose p, Quaternion body, int lod)
        {
            // Without useRot, the head offset turns only with yaw, so body pitch and roll do not
            // swing the head position.
            Quaternion heading = p.useRot ? body : Quaternion.Euler(0, p.yaw, 0);
            Vector3 nb = body * (NeckBase * k);
            // headAt is measured from the neck base in units of k, in the heading frame.
            Vector3 hd = nb + heading * (p.headAt * k * 1f);
            Vector3 org = root.position;
            Vector3 anchor = org + nb;
            Vector3 eye = org + hd;
            // Without useRot the head angles are absolute in world space. With useRot they are
            // relative to the body.
            Quaternion targetQ = p.useRot ? body * Quaternion.Euler(p.headPitch, p.headYaw, p.headRoll) : Quaternion.Euler(p.headPitch, p.headYaw, p.headRoll);
            Quaternion hq = targetQ;
            // headRate is in degrees per second (RotateTowards steps in degrees). It applies only
            // once a previous head rotation exists and the neck is not stale. Otherwise the head
            // jumps to the target.
            if (p.headRate > 0 && p.dt > 0 && _headHad && !_neckStale)
                hq = Quaternion.RotateTowards(_headWas, targetQ, p.headRate * p.dt);
            _headWas = hq;
            _headHad = true;
            // Bob is clamped to ±30% of the natural neck length times k, and 75% of that moves the
            // head along up. For the bald eagle at k = 1 the head can drop at most 0.0225.
            float vis = 0.3f * sp.neckNat * k;
            eye -= (p.useRot ? body * Vector3.up : Vector3.up) * (0.75f * Mathf.Clamp(p.bob, -vis, vis));

            // The neck is solved between the base and the final eye position before the head is
            // placed there.
            Neck(anchor, eye, body, heading, hq, p);

            head.position = eye;
            head.rotation = hq;
            head.localScale = Vector3.one * (k * sp.headK);
            // Gape is clamped to 0–40 degrees.
            if (lod <= 0) jaw.localRotation = Quaternion.Euler(Mathf.Clamp(p.gape, 0, 40), 0, 0); else jaw.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Solves the neck as a spring spine from anchor A to head point E. Its end tangents blend
        /// between species rest angles and the straight chord. Lagged ends push the middle
        /// sideways, so the neck trails fast moves.
        /// </summary>
        void Neck(Vector3 A, Vector3 E, Quaternion body, Quaternion heading, Quaternion hq, in Pose p)
        {
            int n = neckChain.Length;
            float dt = Mathf.Max(0, p.dt);
            Vector3 e = E - A;
            float el = e.magnitude;
            float natural = sp.neckNat * k;
            // If the head sits on the anchor, the body forward stands in for the chord direction.
            Vector3 rest = (el > 1e-6f ? e / el : body * Vector3.forward);
            // Stretch ratio mapped so 0.8 of natural length gives 0 and 1.3 gives 1. At exactly
            // natural length take = 0.4.
            float take = Mathf.Clamp01((el / Mathf.Max(1e-5f, natural) - 0.8f) / 0.5f);
            // Euler(-a, 0, 0) turns forward up by a degrees. The base tangent leaves the body
            // neckOut degrees above body forward, and the head-end tangent sits neckIn degrees
            // above the head's forward.
            Quaternion restQ = body * Quaternion.Euler(-sp.neckOut, 0, 0);
            Quaternion headQ = hq * Quaternion.Euler(-sp.neckIn, 0, 0);
            // As the neck stretches, the head end turns fully onto the chord and the base end only
            // halfway.
            Vector3 rh = Vector3.Slerp(restQ * Vector3.forward, rest, 0.5f * take);
            Vector3 hh = Vector3.Slerp(headQ * Vector3.forward, rest, take);

            // local copies of the two ends and the head tangent, each followed by a lagged target
            Vector3 O = root.position;
            // The ends are lagged in the heading frame and the head tangent in the base frame, so
            // turning the whole bird does not itself count as neck lag.
            Quaternion ih = Quaternion.Inverse(heading);
            Quaternion ib = Quaternion.Inverse(restQ);
            Vector3 aLoc = ih * (A - O), eLoc = ih * (E - O), hLoc = ib * hh;
            // The lag parameter grows with √scale and shrinks as neckOwn rises. neckOwn is floored
            // at 0.5, so the parameter never exceeds 0.14·√scale.
            float hz1 = 0.07f * Mathf.Sqrt(scale) / Mathf.Max(0.5f, neckOwn);
            bool snap = _neckStale || dt <= 0;
            if (snap)
            {
                _neck.Reset();
                _aLag = aLoc; _bLag = eLoc; _inLag = hLoc;
                _aLagV = _bLagV = _inLagV = Vector3.zero;
            }
            else
            {
                _aLag = SwingZooCreatures.Damp(_aLag, aLoc, ref _aLagV, hz1, dt);
                _bLag = SwingZooCreatures.Damp(_bLag, eLoc, ref _bLagV, hz1, dt);
                _inLag = SwingZooCreatures.Damp(_inLag, hLoc, ref _inLagV, hz1, dt);
            }
            // The lagged head tangent, brought back to world space, replaces the fresh one.
            if (_inLag.sqrMagnitude > 1e-8f) hh = restQ * _inLag.normalized;

            Quaternion restL = Quaternion.LookRotation(rh, restQ * Vector3.up);
            Quaternion headL = Quaternion.LookRotation(hh, headQ * Vector3.up);
            // Sag of a shallow parabola whose length is natural and whose chord is el (length ≈
            // chord + 8h²/(3·chord)), at 60% and capped at 0.4·natural. For natural 0.1 and el
            // 0.08 this gives about 0.0147. Once the neck is at or past natural length only the
            // breath term is left.
            float arch = 0.6f * Mathf.Min(Mathf.Sqrt(3f * el * Mathf.Max(0f, natural - el) / 8f), 0.4f * natural) + 0.25f * p.breath * k;

            _neck.k = neckOwn;
            // rest bow along the neck, scaled by the species' arch
            for (int i = 1; i < n; i++) { float u = _neck.at[i]; _neck.rest[i] = new Vector2(0, sp.neckArch * 4 * u * (1 - u) * k); }
            _neck.Bow(arch, 0f);

            // How far each end is ahead of its lagged copy, turned back into world space.
            Vector3 dA = heading * (aLoc - _aLag);
            Vector3 dB = heading * (eLoc - _bLag);
            // The sideways push per point is capped at 35% of the chord, and at no less than 17.5%
            // of natural length for a short neck.
            float dCap = 0.35f * Mathf.Max(el, 0.5f * natural);
            for (int i = 1; i < n; i++)
            {
                float u = _neck.at[i];
                // Zero at both ends and strongest near the middle, weighted toward whichever end
                // is closer, and opposite to the motion. At u = 0.5 the push is -0.625·(dA + dB).
                Vector3 ds = Vector3.ClampMagnitude(-5 * u * (1 - u) * ((1 - u) * dA + u * dB), dCap);
                Quaternion rq = Quaternion.Slerp(restL, headL, u);
                // The push is projected onto the right and up axes of a frame slerped between the
                // two end frames.
                _neck.Add(i, new Vector2(Vector3.Dot(ds, rq * Vector3.right), Vector3.Dot(ds, rq * Vector3.up)));
            }
            // A snap solves with dt 0. Clearing _neckStale afterwards lets the next frame follow
            // dynamically.
            _neck.Solve(A, restL, E, headL, snap ? 0 : dt);
            _neckStale = false;
            // Each chain transform stretches from spine point i to i+1, with its up taken from the
            // end frames at the tube's midpoint.
            for (int i = 0; i < n; i++)
                Tube(neckChain[i], _neck.pos[i], _neck.pos[i + 1], Quaternion.Slerp(restL, headL, 0.5f * (_neck.at[i] + _neck.at[i + 1])));
        }

        /// <summary>
        /// Normalises by hand. A near-zero quaternion becomes identity instead of dividing by zero.
        /// </summary>
        static Quaternion Norm(Quaternion q)
        {
            float L = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return L > 1e-6f ? new Quaternion(q.x / L, q.y / L, q.z / L, q.w / L) : Quaternion.identity;
        }
        /// <summary>
        /// Places a tube at a, aimed at b, with the z scale set to the segment length so a
        /// unit-length mesh spans it. The x and y scales stay k.
        /// </summary>
        void Tube(Transform t, Vector3 a, Vector3 b, Quaternion up)
        {
            Vector3 d = b - a;
            float dist = d.magnitude;
            t.position = a;
            // For a degenerate segment the given rotation is used directly.
            t.rotation = dist > 1e-5f ? Quaternion.LookRotation(d / dist, up * Vector3.up) : up;
            t.localScale = new Vector3(k, k, Mathf.Max(0.001f, dist));
        }

        /// <summary>
        /// Two-bone leg IK. The ankle target blends from a tucked position, through a forward
        /// reach, to the foot target. It is floored, clamped to the reachable range, and the knee
        /// is placed by the law of cosines on a chosen side.
        /// </summary>
        void Leg(float s, in Pose p, Quaternion body, Transform thigh, Transform shank, Transform foot, Transform[] toes, Vector3 at, int lod)
        {
            Vector3 hip = root.position + body * (new Vector3(s * HipL.x, HipL.y, HipL.z) * k);
            // kneeRest and kneeOn are ankle positions relative to root: tucked under the belly and
            // reached down and forward.
            Vector3 kneeRest = body * (new Vector3(s * 0.035f, -0.115f, -0.09f) * k);
            Vector3 kneeOn = body * (new Vector3(s * 0.075f, -0.19f, 0.17f) * k);
            float reach = Mathf.Clamp01(p.reach);
            Vector3 restAnkle = root.position + Vector3.Lerp(kneeRest, kneeOn, reach);
            // Stand 0 leaves the foot tucked or reaching. Stand 1 puts the ankle on footAt, which
            // is in world space.
            Vector3 ankle = Vector3.Lerp(restAnkle, at, Mathf.Clamp01(p.stand));
            // the floor: the ankle never sinks below it
            if (p.floorOn) ankle.y = Mathf.Max(ankle.y, s > 0 ? p.floorR : p.floorL);

            // sh equals ShankL × k.
            float L = ThighL * k;
            float sh = 0.11f * k;
            Vector3 hv = ankle - hip;
            float d0 = hv.magnitude;
            // Keeps the target within what the two bones can span, with 0.001 slack at each end.
            // At k = 1 that is 0.016 to 0.234. A target past that is pulled in along the
            // hip-to-ankle line.
            float d = Mathf.Clamp(d0, Mathf.Abs(L - sh) + 0.001f, L + sh - 0.001f);
            Vector3 axisA = hv.sqrMagnitude > 1e-8f ? hv.normalized : body * Vector3.down;
            ankle = hip + axisA * d;
            // knee direction: out and back; when that lines up with the hip->ankle axis, swing it toward down-and-forward
            Vector3 wantE = (p.useRot ? body : Quaternion.Euler(0, p.yaw, 0)) * new Vector3(s * 0.25f, -0.15f, -1);
            float wdl = Vector3.Dot(wantE.normalized, axisA);
            // When that back direction lines up with the leg (dot above 0.35, as when the ankle
            // trails behind the hip), the knee swings smoothly toward down and forward. At a dot
            // of 0.98 it has fully swung.
            if (wdl > 0.35f)
            {
                Vector3 fwd = (p.useRot ? body : Quaternion.Euler(0, p.yaw, 0)) * new Vector3(s * 0.25f, -1f, 0.35f).normalized;
                float swing = Mathf.InverseLerp(0.35f, 0.98f, wdl);
                wantE = Vector3.Slerp(wantE.normalized, fwd, Mathf.SmoothStep(0f, 1f, swing));
            }
            // Only the part at right angles to the leg axis sets the bend side. If that vanishes,
            // body back is used.
            Vector3 perp = wantE - axisA * Vector3.Dot(wantE, axisA);
            if (perp.sqrMagnitude < 1e-6f) perp = body * Vector3.back;
            perp.Normalize();
            // Distance from the hip along the axis to the foot of the knee's perpendicular. At k =
            // 1 and d = 0.2: cosB = (0.015625 − 0.0121 + 0.04) / 0.4 ≈ 0.1088 and bh ≈ 0.0615.
            float cosB = (L * L - sh * sh + d * d) / (2f * d);
            float bh = Mathf.Sqrt(Mathf.Max(0f, L * L - cosB * cosB));
            Vector3 knee = hip + axisA * cosB + perp * bh;

            // thigh aims hip->knee, shank aims knee->ankle
            Vector3 fwdB = body * Vector3.forward, downB = body * Vector3.down;
            thigh.position = hip;
            // The up vector is body forward carried by the rotation from body down to the bone
            // direction, so each bone keeps a steady roll as the leg swings.
            thigh.rotation = Quaternion.LookRotation(knee - hip, Quaternion.FromToRotation(downB, (knee - hip).normalized) * fwdB);
            shank.position = knee;
            shank.rotation = Quaternion.LookRotation(ankle - knee, Quaternion.FromToRotation(downB, (ankle - knee).normalized) * fwdB);

            // The planted foot faces body forward flattened onto the ground plane, toed out 8° to
            // its side.
            Vector3 fl = fwdB;
            fl.y = 0;
            if (fl.sqrMagnitude < 1e-6f) fl = Vector3.forward;
            Quaternion qFoot = Quaternion.LookRotation(fl.normalized, Vector3.up) * Quaternion.Euler(0, s * 8, 0);
            float sk = Mathf.Clamp01(s > 0 ? p.stepR : p.stepL);
            // Lift arc over the step. It is 0 at exactly 0 or 1, peaks at step ≈ 0.43 and is back
            // to 0 from 0.87 on. The foot pitches by up to 34° in between.
            float swe = sk > 0 && sk < 1 ? Mathf.Sin(Mathf.PI * Mathf.Min(1, sk * 1.15f)) : 0;
            if (swe > 0) qFoot *= Quaternion.Euler(34 * swe, 0, 0);
            // Tucked foot orientation along the shank. It is pitched -90° and raised by up to 70°
            // with reach.
            Quaternion qIn = Quaternion.LookRotation(ankle - knee, Quaternion.FromToRotation(downB, (ankle - knee).normalized) * fwdB) * Quaternion.Euler(-90 + 70 * Mathf.Clamp01(p.reach), 0, 0);
            foot.position = ankle;
            foot.rotation = Quaternion.Slerp(qIn, qFoot, Mathf.Clamp01(p.stand));
            foot.localScale = Vector3.one * k;

            // From LOD 1 the toes keep their last pose.
            if (lod >= 1) return;
            // During a step the curl is pulled toward 0.9, so the toes close as the foot lifts.
            float curlF = Mathf.Lerp(Mathf.Clamp01(p.curl), 0.9f, swe);
            for (int i = 0; i < 4; i++)
            {
                // Forward toes fan ±30° when open and ±18° when curled. The hallux stays at 180°.
                float ds = i == 3 ? 180 : (i - 1) * Mathf.Lerp(30, 18, curlF);
                toes[i].localRotation = Quaternion.Euler(Mathf.Lerp(-8, i == 3 ? 62 : 72, curlF), ds, 0);
            }
        }

        public SwingGoreBody gore;

        /// <summary>
        /// Builds a gore body from this rig's plan. Each ReadNodes call samples live transform
        /// positions into node slots. Drive then ties each transform to a pair of those nodes, and
        /// Own assigns parts to node slots.
        /// </summary>
        public SwingGoreBody MakeGore(string what)
        {
            plan = PlanOf(kind, scale);
            SwingGoreBody b = new SwingGoreBody(plan, root, what);
            b.coat = Color.Lerp(sp.body, sp.primaries, 0.3f);
            Vector3 jBody = new Vector3(0, 0, -0.03f), jBreast = new Vector3(0, -0.02f, 0.12f);
            bool two = neckB != null;
            // Node slots: 0 body, 1 breast, 2 neck base, 3 head, 4 tail tip, 5–7 left shoulder,
            // hand and wing tip, 8–10 the right side, 11–12 feet, 13 upper neck for a two-part
            // neck.
            b.ReadNodes = n => {
                n[0] = root.TransformPoint(jBody * k);
                n[1] = root.TransformPoint(jBreast * k);
                n[2] = neckA.position;
                n[3] = head.position;
                // Slot 13 is written only when the array has room for it.
                if (two && n.Length > 13) n[13] = neckB.position;
                n[4] = tail.TransformPoint(new Vector3(0, 0, -0.2f));
                n[5] = armL.position;
                n[6] = handL.position;
                // The wing-tip nodes sit 0.45 units out along each hand's local x, mirrored in
                // sign, and include the hand's w scale.
                n[7] = handL.TransformPoint(new Vector3(-0.45f, 0, -0.08f));
                n[8] = armR.position;
                n[9] = handR.position;
                n[10] = handR.TransformPoint(new Vector3(0.45f, 0, -0.08f));
                n[11] = footL.position;
                n[12] = footR.position;
            };
            b.Drive(body, 0, 1, true);
            // With one neck transform, bS covers the whole chain, so every tube drives from node 2
            // to node 3. With two, the lower half uses nodes 2→13 and the upper half 13→3.
            int bS = two ? neckChain.Length / 2 : neckChain.Length;
            for (int i = 0; i < neckChain.Length; i++)
            {
                if (i < bS) b.Drive(neckChain[i], 2, two ? 13 : 3, false);
                else b.Drive(neckChain[i], 13, 3, false);
            }
            b.Drive(head, two ? 13 : 2, 3, false);
            b.Own(3, head);
            b.Drive(tail, 0, 4, false);
            b.Drive(armL, 5, 6, false);
            b.Drive(foreL, 5, 6, false);
            b.Drive(handL, 6, 7, false);
            b.Drive(armR, 8, 9, false);
            b.Drive(foreR, 8, 9, false);
            b.Drive(handR, 9, 10, false);
            b.Own(5, armL);
            b.Own(6, handL);
            b.Own(8, armR);
            b.Own(9, handR);
            b.Drive(thighL, 0, 11, false);
            b.Drive(shankL, 0, 11, false);
            b.Drive(footL, 0, 11, false);
            b.Drive(thighR, 0, 12, false);
            b.Drive(shankR, 0, 12, false);
            b.Drive(footR, 0, 12, false);
            b.Own(0, body);
            gore = b;
            return b;
        }

        // =============================================================================
        // Pose
        // =============================================================================
        public struct Pose
        {
            /// <summary>
            /// World position and attitude. Euler angles are used unless useRot is set, in which
            /// case rot is used and normalised.
            /// </summary>
            public Vector3 pos;
            public float yaw, pitch, roll;
            public bool useRot; public Quaternion rot;
            /// <summary>
            /// Breath and fluff change only the body scale, and breath also adds neck sag.
            /// </summary>
            public float breath, fluff;
            /// <summary>
            /// Shared wing drive, read only when sides is false. The per-side copies below replace
            /// it when sides is true.
            /// </summary>
            public float lift, handLift, bend, push;
            /// <summary>
            /// Fold, mantle, stretch and preen are each clamped to 0..1 in Wing.
            /// </summary>
            public float foldL, foldR, mantle, stretchL, stretchR, preenL, preenR;
            public float twist, sweep;
            public bool sides; public float liftL, liftR, bendL, bendR, pushL, pushR, handLiftL, handLiftR;
            /// <summary>
            /// Tail spread is clamped to 0..1. The tail angles are degrees.
            /// </summary>
            public float tailSpread, tailPitch, tailYaw, tailRoll;
            // grounded stack
            public float stand, reach, curl;
            /// <summary>
            /// World-space foot targets, reached at stand 1.
            /// </summary>
            public Vector3 footAtL, footAtR;
            /// <summary>
            /// Step phase per foot: values strictly between 0 and 1 lift the foot through the step
            /// arc.
            /// </summary>
            public float stepL, stepR;
            // head
            public Vector3 headAt;
            /// <summary>
            /// Angles in degrees. dt ≤ 0 turns off airspeed updates and head rate limiting, and
            /// makes the neck snap. headRate is in degrees per second, and 0 or less turns
            /// instantly.
            /// </summary>
            public float headYaw, headPitch, headRoll, gape, dt, bob, headRate;
            /// <summary>
            /// When floorOn is set, floorL and floorR are the lowest world heights the ankles may
            /// reach.
            /// </summary>
            public bool floorOn;
            public float floorL, floorR;
        }

        // =============================================================================
        // Meshes
        // =============================================================================
        static Meshes MeshesOf(Kind kind)
        {
            // Builds and caches one species' meshes on first request. Every later rig of that kind
            // shares them.
            if (_meshes.TryGetValue(kind, out Meshes m)) return m;
            Species s = Of(kind);
            m = new Meshes();
            m.body = BodyMesh(s);
            m.necks = new Mesh[Mathf.Max(2, s.neckTubes)];
            for (int i = 0; i < m.necks.Length; i++) m.necks[i] = NeckMesh(s, i, m.necks.Length);
            // neck is an alias of the first tube mesh.
            m.neck = m.necks[0];
            m.head = HeadMesh(s, out m.jaw);
            m.tail = TailMesh(s);
            SwingFeathers.Plan wp = WingPlan(s);
            m.armR = SwingFeathers.Wing(wp, 1, SwingFeathers.Piece.Arm, s.name + " arm R", false);
            m.armL = SwingFeathers.Wing(wp, -1, SwingFeathers.Piece.Arm, s.name + " arm L", false);
            m.foreR = SwingFeathers.Wing(wp, 1, SwingFeathers.Piece.Fore, s.name + " forearm R", false);
            m.foreL = SwingFeathers.Wing(wp, -1, SwingFeathers.Piece.Fore, s.name + " forearm L", false);
            m.handR = SwingFeathers.Wing(wp, 1, SwingFeathers.Piece.Hand, s.name + " hand R", false);
            m.handL = SwingFeathers.Wing(wp, -1, SwingFeathers.Piece.Hand, s.name + " hand L", false);
            m.thigh = Seg(s, ThighL, 0.04f, 0.024f, s.trousers, s.trousers * 0.92f, true, "Thigh");
            // Booted shanks are thicker, feathered and trouser-coloured. Bare shanks are thinner
            // and take the foot colour.
            m.shank = Seg(s, ShankL, s.bootedLegs ? 0.019f : 0.0135f, s.bootedLegs ? 0.017f : 0.012f,
                s.bootedLegs ? s.trousers * 0.95f : s.feet, s.bootedLegs ? s.trousers * 0.9f : s.feet * 0.9f, s.bootedLegs, "Shank");
            m.toe = Toe(s, ToeL, "Toe");
            m.hallux = Toe(s, ToeL * 0.8f, "Hallux");
            _meshes[kind] = m;
            return m;
        }

        /// <summary>
        /// Wing feather layout for SwingFeathers. chordK scales the chord-wise lengths, the vulture
        /// gets slightly shorter, broader and blunter primaries, and the golden eagle gets 6 slots
        /// instead of 7.
        /// </summary>
        static SwingFeathers.Plan WingPlan(Species s)
        {
            bool vult = s.kind == Kind.Vulture, gold = s.kind == Kind.GoldenEagle;
            float ck = s.chordK;
            return new SwingFeathers.Plan
            {
                arm = ArmL,
                fore = ForeL,
                hand = HandL,
                leadIn = 0.034f * ck,
                leadOut = 0.024f * ck,
                leadTip = 0.012f,
                thickIn = 0.026f,
                thickOut = 0.011f,
                y0 = 0.004f,
                nP = 10,
                pLen = 0.41f * (vult ? 0.97f : 1f),
                pShape = vult ? new[] { 0.7f, 0.86f, 0.96f, 1f, 1f, 0.97f, 0.92f, 0.86f, 0.8f, 0.75f } : new[] { 0.64f, 0.83f, 0.95f, 1f, 0.99f, 0.95f, 0.89f, 0.83f, 0.77f, 0.72f },
                pAng = new[] { -6f, 2f, 9f, 16f, 24f, 32f, 40f, 47f, 53f, 58f },
                pWid = vult ? 0.15f : 0.135f,
                pInner = 0.7f,
                slots = gold ? 6 : 7,
                roundTips = true,
                pCurl = 0.07f,
                pBend = 0.26f,
                nS = 12,
                sLen = 0.235f * ck,
                sWid = 0.26f,
                sOut = 24,
                sIn = -2,
                sRoot = -0.012f,
                nT = 4,
                tLen = 0.2f * ck,
                tAng = -24,
                gcK = 0.5f,
                mcK = 0.27f,
                pcK = 0.3f,
                contour = 0.02f,
                alula = true,
                rows = 7,
                thick = 0.0013f,
                paint = new SwingFeathers.Paint((l, i, n, t, a, at, under) => WingPaint(s, l, i, n, t, a, under))
            };
        }

        /// <summary>
        /// Picks each wing feather's colour from its layer, its index i of n, the value t and the
        /// side. Every branch shown returns the underwing colour when under is set.
        /// </summary>
        static Color WingPaint(Species s, SwingFeathers.Layer l, int i, int n, float t, float a, bool under)
        {
            bool vult = s.kind == Kind.Vulture, gold = s.kind == Kind.GoldenEagle;
            // Relative place in the row: 0 for the first feather, 1 for the last, and 0 when n is
            // 1.
            float u = n > 1 ? (float)i / (n - 1) : 0;
            switch (l)
            {
                case SwingFeathers.Layer.Primary:
                {
                    Color c = s.primaries * (1.12f - 0.12f * t);
                    // The golden eagle lightens toward a pale band. The effect is strongest on the
                    // last feather at t = 0 and vanishes at t = 1.
                    if (gold) c = Color.Lerp(c, s.tailBand * 0.55f, 0.3f * (1 - t) * u);
                    if (under) c = Color.Lerp(s.primaries * 1.3f, s.under * 1.1f, 0.3f * (1 - t));
                    return c;
                }
                case SwingFeathers.Layer.Secondary:
                case SwingFeathers.Layer.Tertial:
                {
                    Color c = Color.Lerp(s.primaries * 1.2f, s.back, l == SwingFeathers.Layer.Tertial ? 0.6f : 0.18f);
                    // The golden eagle's brightness ripples between 0.92 and 1.06 along t.
                    if (gold) c *= 0.92f + 0.14f * Mathf.Clamp01(Mathf.Sin(t * Mathf.PI * 4.5f) * 2);
                    if (vult) c = Color.Lerp(c, s.primaries, 0.3f);
                    if (under) c = Color.Lerp(s.primaries * 1.35f, s.under, 0.25f);
                    return c;
                }
                case SwingFeathers.Layer.GreaterCovert:
                {
                    Color c = Color.Lerp(s.back, s.body, 0.5f) * (0.94f + 0.1f * t);
                    if (vult) c = Color.Lerp(s.body * 0.95f, s.ruff, Mathf.SmoothStep(0, 1, (t - 0.7f) / 0.3f) * 0.4f);
                    if (gold) c = Color.Lerp(c, s.nape * 0.75f, 0.15f);
                    return under ? Underwing(s, t) : c;
                }
                case SwingFeathers.Layer.MedianCovert:
                {
                    Color c = s.back;
                    if (gold) c = Color.Lerp(s.back, s.nape, 0.42f);
                    if (vult) c = Color.Lerp(s.body, s.ruff, 0.2f);
                    return under ? Underwing(s, t) : c;
                }
                case SwingFeathers.Layer.PrimaryCovert:
                    return under ? Underwing(s, t) : Color.Lerp(s.primaries, s.back, vult ? 0.35f : 0.5f);
                case SwingFeathers.Layer.Alula:
                    return under ? Underwing(s, t) : Color.Lerp(s.primaries, s.back, 0.3f);
                // All other layers: back colour, warmed toward the nape on the golden eagle, and
                // body colour on the vulture.
                default:
                {
                    Color c = s.back * 0.97f;
                    if (gold) c = Color.Lerp(s.back, s.nape, 0.28f);
                    if (vult) c = s.body;
                    return under ? Underwing(s, t) : c;
                }
            }
        }

        static Color Underwing(Species s, float t)
        {
            // Eagles: the underside colour, ranging from 0.95 to 1.05 over t. Vulture: a fixed
            // blend toward the ruff.
            if (s.kind != Kind.Vulture) return s.under * (0.95f + 0.1f * t);
            return Color.Lerp(s.under * 1.1f, s.ruff, 0.15f);
        }

        /// <summary>
        /// Lofts the body through eight stations from the rump (z = -0.19) to the breast (z =
        /// 0.215). It adds a ruff collar for bare-necked species, plus hip trousers and shoulder
        /// mantles on both sides.
        /// </summary>
        static Mesh BodyMesh(Species s)
        {
            SwingFeathers.Builder b = new SwingFeathers.Builder();
            float[] ssz = { -0.19f, -0.15f, -0.08f, 0, 0.07f, 0.13f, 0.18f, 0.215f }, w = { 0.03f, 0.062f, 0.092f, 0.104f, 0.10f, 0.086f, 0.064f, 0.047f }, h = { 0.026f, 0.044f, 0.062f, 0.07f, 0.068f, 0.064f, 0.056f, 0.046f }, t = { 0.03f, 0.058f, 0.094f, 0.115f, 0.118f, 0.10f, 0.072f, 0.048f }, y = { 0.02f, 0.012f, 0, -0.005f, 0, 0.015f, 0.035f, 0.055f };
            Vector3[] ax = new Vector3[ssz.Length];
            for (int i = 0; i < ssz.Length; i++) ax[i] = new Vector3(0, y[i], ssz[i]);
            b.Loft(ax, w, h, t, 18, (float st, float a) => {
                // 0 on the upper half of each ring, rising to 1 at the underside where cos a = -1,
                // to blend from back to belly.
                float down = Mathf.Clamp01(-Mathf.Cos(a));
                Color under = Color.Lerp(s.back, s.belly, down);
                // the front of the body blends into the neck (ruff on the vulture)
                float shoulder = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.84f, 1f, st));
                Color cape = Color.Lerp(under, s.bareNeck ? s.ruff : s.neck, shoulder);
                // Over the rear 16%, and only on the underside, up to 60% tail colour is mixed in.
                float rump = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.16f, 0f, st)) * down;
                return Color.Lerp(cape, s.tail, rump * 0.6f);
            }, Vector3.up, 1, 0.024f);
            // Bare-necked species get a three-ring ruff collar around the neck base, with a
            // sinusoidal shade ripple around it.
            if (s.bareNeck) b.Loft(new[] { new Vector3(0, 0.035f, 0.165f), new Vector3(0, 0.05f, 0.20f), new Vector3(0, 0.062f, 0.235f) },
                new[] { 0.06f, 0.075f, 0.05f }, new[] { 0.055f, 0.07f, 0.045f }, new[] { 0.05f, 0.06f, 0.035f }, 16,
                (float st, float a) => s.ruff * (0.92f + 0.08f * Mathf.Sin(a * 7)), Vector3.up, 4, 0.012f);
            // trousers on the hips and the shoulder mantle
            foreach (float side in Sides)
            {
                // Hip trousers, then a flattened shoulder mantle yawed 8° outward on each side.
                b.Ellipsoid(new Vector3(side * 0.058f, -0.05f, -0.04f), new Vector3(0.045f, 0.05f, 0.07f), 7, 12, _ => s.trousers, 1f, 0.016f);
                b.Ellipsoid(new Vector3(side * 0.048f, 0.046f, 0.050f), new Vector3(0.048f, 0.020f, 0.080f), 6, 12,
                    _ => s.back * 0.96f, 1f, 0.022f, Quaternion.Euler(0, side * 8, 0));
            }
            return b.Done(s.name + " body", 0.04f);
        }

        /// <summary>
        /// One neck tube mesh of unit length along +Z. The radius and colour depend on where tube i
        /// of n falls along the whole neck.
        /// </summary>
        static Mesh NeckMesh(Species s, int i, int n)
        {
            SwingFeathers.Builder b = new SwingFeathers.Builder();
            float r0 = s.bareNeck ? 0.030f : 0.048f, r1 = s.bareNeck ? 0.024f : 0.040f;
            // the tube overshoots both ends so neighbouring tubes overlap at the joints
            float[] dz = { -0.6f, -0.27f, 0, 0.5f, 1, 1.27f, 1.6f }, sx = { 0.84f, 0.97f, 1f, 1f, 1f, 0.97f, 0.84f };
            int R = dz.Length;
            Vector3[] ax = new Vector3[R];
            float[] ry0 = new float[R], rx1 = new float[R], ry1 = new float[R], tv = new float[R];
            for (int k = 0; k < R; k++)
            {
                // Place along the whole neck. For tube 1 of 4, ring dz = 0.5 gives nd = 1.5 / 4 =
                // 0.375.
                float nd = Mathf.Clamp01((i + dz[k]) / n);
                // Tapers from r0 at the base to r1 at the head. The first 10% of the neck is up to
                // 5% thicker.
                float rr = Mathf.Lerp(r0, r1, nd) * sx[k] * Mathf.Lerp(1.05f, 1f, Mathf.Clamp01(nd / 0.1f));
                ax[k] = new Vector3(0, 0, dz[k]);
                ry0[k] = rx1[k] = rr;
                ry1[k] = rr * Mathf.Lerp(1.08f, 1.02f, nd);
                tv[k] = nd;
            }
            b.Loft(ax, ry0, rx1, ry1, 14, (float st, float a) => {
                // Each colour sample takes the nd of its nearest ring.
                float nd = tv[Mathf.Clamp(Mathf.RoundToInt(st * (R - 1)), 0, R - 1)];
                // The nape colour appears on the upper side (cos a > 0) and grows toward the head
                // end.
                Color c = Color.Lerp(s.neck, s.nape, Mathf.Clamp01(Mathf.Cos(a)) * nd);
                if (s.bareNeck) c *= 0.93f + 0.07f * Mathf.Sin(nd * 19 + a * 3);
                return c;
            }, Vector3.up, s.bareNeck ? 4 : 1, s.bareNeck ? 0.007f : 0.013f, true, null, true, s.neckNat / Mathf.Max(1, n));
            return b.Done(s.name + " neck " + i, 0.04f);
        }

        /// <summary>
        /// Sculpts the head dome, eyes and upper bill into one mesh. The lower bill is returned
        /// separately through jaw so the rig can rotate it.
        /// </summary>
        static Mesh HeadMesh(Species s, out Mesh jaw)
        {
            SwingFeathers.Builder b = new SwingFeathers.Builder();
            bool bare = s.bareNeck, gold = s.kind == Kind.GoldenEagle, bald = s.kind == Kind.BaldEagle;
            // ---- top head = one sculpted dome
            SwingSculpt.Shape cap = new SwingSculpt.Shape();
            // Eagle cap: crown, forehead, cheek and back-of-skull ellipsoids, plus brow ridges and
            // eye dents on both sides. The brow is 78% as tall on the golden eagle.
            if (!bare)
            {
                // eagles: crown, brow ridges and eye sockets; the golden adds a nape tuft
                cap.Ell(new Vector3(0, 0.006f, -0.014f), new Vector3(0.040f, 0.030f, 0.050f), 0);
                cap.Ell(new Vector3(0, -0.002f, 0.016f), new Vector3(0.033f, 0.030f, 0.036f), 0.014f);
                cap.Ell(new Vector3(0, -0.020f, 0.008f), new Vector3(0.034f, 0.024f, 0.036f), 0.014f);
                cap.Ell(new Vector3(0, -0.006f, -0.040f), new Vector3(0.036f, 0.038f, 0.034f), 0.016f);
                float brow = bald ? 1f : 0.78f;
                foreach (float side in Sides)
                {
                    cap.Ell(new Vector3(side * 0.024f, 0.0215f, 0.027f), new Vector3(0.0185f, 0.0088f * brow, 0.030f),
                        Quaternion.Euler(8, side * 12, -side * 16), 0.004f);
                    cap.Dent(new Vector3(side * 0.037f, 0.0105f, 0.031f), new Vector3(0.0095f, 0.009f, 0.011f), Quaternion.Euler(0, side * 28, 0), 0.004f);
                }
                cap.Ell(new Vector3(0, 0.004f, 0.042f), new Vector3(0.018f, 0.018f, 0.019f), 0.01f);
                if (gold) cap.Ell(new Vector3(0, 0.017f, -0.048f), new Vector3(0.037f, 0.030f, 0.030f), 0.012f);
            }
            else
            {
                // vulture: a smaller bare head
                cap.Ell(new Vector3(0, 0.008f, -0.006f), new Vector3(0.031f, 0.029f, 0.040f), 0);
                cap.Ell(new Vector3(0, -0.004f, 0.02f), new Vector3(0.026f, 0.026f, 0.030f), 0.012f);
                cap.Ell(new Vector3(0, -0.012f, -0.030f), new Vector3(0.027f, 0.030f, 0.028f), 0.012f);
                foreach (float side in Sides)
                {
                    cap.Ell(new Vector3(side * 0.019f, 0.020f, 0.024f), new Vector3(0.012f, 0.005f, 0.020f),
                        Quaternion.Euler(4, side * 12, -side * 10), 0.005f);
                    cap.Dent(new Vector3(side * 0.030f, 0.0090f, 0.028f), new Vector3(0.0085f, 0.008f, 0.0095f), Quaternion.Euler(0, side * 28, 0), 0.003f);
                }
                cap.Ell(new Vector3(0, 0.004f, 0.040f), new Vector3(0.015f, 0.016f, 0.017f), 0.008f);
            }
            Vector3 back = bare ? new Vector3(0, 0.002f, -0.048f) : new Vector3(0, 0.004f, -0.062f);
            Vector3 front = bare ? new Vector3(0, 0.002f, 0.048f) : new Vector3(0, 0.004f, 0.050f);
            // Bare-headed species get a shorter sculpt and different finishing values.
            b.Sculpt(cap, back, front, Vector3.up, 20, 4, 3, 22, 0.09f, (p, nn) => HeadColour(s, p), bare ? 4f : 1f, bare ? 0.0055f : 0.0062f);

            // eyes
            foreach (float side in Sides)
            {
                Vector3 eyeAt = bare ? new Vector3(side * 0.025f, 0.0092f, 0.0295f) : new Vector3(side * 0.031f, 0.0105f, 0.031f);
                float er = bare ? 0.007f : 0.0078f;
                Color skin = s.iris, pupil = new Color(0.015f, 0.012f, 0.010f);
                // The eye colour is chosen by the normalised z of each point: pupil above 0.88,
                // iris above 0.2, and a darker iris rim below that.
                b.Ellipsoid(eyeAt, new Vector3(er, er, er * 0.62f), 10, 14, u => u.z > 0.88f ? pupil : u.z > 0.2f ? skin : skin * 0.55f,
                    3, 0.88f, Quaternion.Euler(-4, side * 64, 0));
            }
            // bill: rings from the cere out to the hooked tip, scaled by the species' beak length
            float bk = s.beakK;
            // Nine bill rings from the cere to the hooked tip: forward position, vertical drop,
            // width, height and a third size per ring.
            float[] lo = { 0.036f, 0.048f, 0.060f, 0.072f, 0.082f, 0.090f, 0.095f, 0.096f, 0.093f };
            float[] up = { 0.007f, 0.007f, 0.0045f, 0, -0.006f, -0.014f, -0.023f, -0.031f, -0.036f };
            float[] wh = { 0.0165f, 0.0142f, 0.0118f, 0.0098f, 0.0080f, 0.0062f, 0.0046f, 0.0032f, 0.0012f };
            float[] hg = { 0.018f, 0.018f, 0.0168f, 0.0145f, 0.0118f, 0.0090f, 0.0063f, 0.0040f, 0.0015f };
            float[] th = { 0.013f, 0.0125f, 0.0115f, 0.0102f, 0.0086f, 0.0068f, 0.0050f, 0.0033f, 0.0013f };
            int n = lo.Length;
            Vector3[] pos = new Vector3[n];
            for (int i = 0; i < n; i++)
                pos[i] = new Vector3(0, up[i] * (0.85f + 0.15f * bk), 0.040f + (lo[i] - 0.040f) * bk);
            // cere collar over the bill root
            Vector3 seamC = Vector3.Lerp(pos[1], pos[2], 0.45f);
            b.Loft(new[] { pos[0] + new Vector3(0, 0, -0.004f), pos[1], seamC },
                new[] { wh[0] * 1.12f, wh[1] * 1.10f, (wh[1] + wh[2]) * 0.52f },
                new[] { hg[0] * 1.10f, hg[1] * 1.08f, (hg[1] + hg[2]) * 0.52f },
                new[] { th[0] * 1.05f, th[1] * 1.04f, (th[1] + th[2]) * 0.50f }, 12,
                (float st, float a) => s.cere, Vector3.up, 2f, 0.32f, true, Vector3.right);
            b.Loft(pos, wh, hg, th, 12, (float st, float a) => BillColour(s, st), Vector3.up, 3, 0.52f, true, Vector3.right);
            // nostrils; the eagles add a gape ridge on each side
            foreach (float side in Sides)
            {
                b.Ellipsoid(new Vector3(side * wh[1] * 1.04f, pos[1].y + 0.004f, pos[1].z), new Vector3(0.0018f, 0.0024f, 0.0042f), 5, 8,
                    _ => new Color(0.03f, 0.025f, 0.020f), 3, 0.3f);
                if (!bare)
                    b.Ellipsoid(new Vector3(side * 0.0156f, -0.005f, 0.036f), new Vector3(0.0035f, 0.0022f, 0.014f), 6, 10, _ => s.cere * 0.95f, 2, 0.3f, Quaternion.Euler(-6, side * 6, 0));
            }
            // A small reddish ellipsoid centred under the bill, between the bill halves.
            b.Ellipsoid(new Vector3(0, -0.003f, 0.055f), new Vector3(0.0045f, 0.003f, 0.016f), 6, 10, _ => new Color(0.55f, 0.24f, 0.24f), 2, 0.45f);
            Mesh headM = b.Done(s.name + " head", 0.04f);

            // ---- lower bill (jaw)
            SwingFeathers.Builder bj = new SwingFeathers.Builder();
            // Lower-bill rings. Their forward positions scale with beakK and the colour uses the
            // middle of the bill blend.
            float[] dz = { 0, 0.014f, 0.028f, 0.04f, 0.048f }, sy = { 0, -0.002f, -0.004f, -0.0052f, -0.0056f };
            float[] rx = { 0.0132f, 0.0108f, 0.0083f, 0.0056f, 0.0022f }, ry = { 0.0042f, 0.0038f, 0.0034f, 0.0028f, 0.0016f }, tv = { 0.0074f, 0.0068f, 0.0059f, 0.0047f, 0.0022f };
            Vector3[] ay = new Vector3[dz.Length];
            for (int i = 0; i < dz.Length; i++) ay[i] = new Vector3(0, sy[i], dz[i] * bk);
            bj.Loft(ay, rx, ry, tv, 10, (float st, float a) => BillColour(s, 0.2f + 0.6f * st) * 0.95f, Vector3.up, 3, 0.45f, true, Vector3.right);
            jaw = bj.Done(s.name + " jaw", 0.04f);
            return headM;
        }

        /// <summary>
        /// Vertex colour for the head sculpt, from each point's position.
        /// </summary>
        static Color HeadColour(Species s, Vector3 p)
        {
            if (s.kind == Kind.GoldenEagle)
            {
                // golden: the pale nape wraps forward over the back and sides of the head; darker below
                float forward = Mathf.SmoothStep(0, 1, Mathf.Clamp01((0.004f - p.z) / 0.03f)) * Mathf.Clamp01((p.y + 0.014f) / 0.022f);
                Color cheek = Color.Lerp(s.head * 0.72f, s.nape, 0.92f * forward);
                return Color.Lerp(cheek, s.head * 0.6f, Mathf.Clamp01(-p.y / 0.03f) * 0.35f * (1 - forward));
            }
            // The bare head warms toward 1.8 × the cere colour near the front, by up to 35%.
            if (s.bareNeck) return Color.Lerp(s.head, s.cere * 1.8f, Mathf.Clamp01((p.z - 0.012f) / 0.03f) * 0.35f);
            return s.head;
        }

        /// <summary>
        /// Colour along the bill for st from root to tip.
        /// </summary>
        static Color BillColour(Species s, float st)
        {
            // golden: a grey bill darkening to the black hook; the others blend beak to beak tip near the end
            if (s.kind == Kind.GoldenEagle) return Color.Lerp(new Color(0.36f, 0.38f, 0.42f), s.beakTip, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.85f, st)));
            // The other species blend from beak to tip colour between st 0.55 and 1.
            return Color.Lerp(s.beak, s.beakTip, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.55f, 1f, st)));
        }

        /// <summary>
        /// Twelve tail feathers pointing backward, fanned about ±10°. The middle ones sit slightly
        /// higher, and the fan is shorter on the vulture.
        /// </summary>
        static Mesh TailMesh(Species s)
        {
            SwingFeathers.Builder b = new SwingFeathers.Builder { thick = 0.0013f };
            bool balt = s.kind == Kind.Vulture;
            float len = balt ? 0.24f : 0.30f;
            // twelve rectrices fanned about the rump
            for (int i = 0; i < 12; i++)
            {
                // g runs from -0.917 to 0.917. Feather 0 has g ≈ -0.917 and a fan angle of about
                // -10.1°.
                float g = (i + 0.5f) / 12 * 2 - 1, a = g * 11, r = Mathf.Abs(g);
                Vector3 dir = Quaternion.Euler(0, 180 + a, 0) * Vector3.forward;
                // Roots spread ±0.0275 across. Height rises toward the centre pair, so the middle
                // feathers lie on top.
                Vector3 root = new Vector3(g * 0.030f, 0.004f * (1 - r) + 0.0016f * (6 - Mathf.Abs(i - 5.5f)), 0);
                // The vulture's outer feathers are up to 12% shorter. The eagles' shorten by 6·g²
                // percent.
                float qLen = len * (balt ? 1 - 0.12f * r : 1 - 0.06f * g * g);
                b.Quill(new SwingFeathers.Q { root = root, dir = dir, len = qLen, wid = 0.054f, inner = 0.55f, curl = 0.006f, cup = 0.05f, group = 2, bend = 0.05f * qLen, outer = r, seed = i * 0.377f + 0.1f, round = true, layer = SwingFeathers.Layer.Tail, i = i, n = 12 },
                    new SwingFeathers.Paint((l, ii, nn, t, ac, at, under) => TailColour(s, ii, t, under)), 7);
            }
            return b.Done(s.name + " tail", 0.10f);
        }
        static Color TailColour(Species s, int i, float t, bool under)
        {
            if (s.kind == Kind.GoldenEagle)
            {
                // Golden eagle: a sinusoidal banding along t, offset per feather, then darkening
                // toward the tail's end from t 0.74 to 0.86.
                Color bands = Color.Lerp(s.tail, s.tailBand, 0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 7 + i * 0.4f));
                bands = Color.Lerp(bands, s.tail * 0.7f, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.74f, 0.86f, t)));
                return under ? bands * 1.1f : bands;
            }
            // Other species: flat tail colour, darker underneath and 3% lighter to 3% darker along
            // t.
            return under ? s.tail * 0.92f : s.tail * (0.97f + 0.06f * t);
        }

        // leg segment: a single tapered tube along +Z, length L, radius r0..r1.
        static Mesh Seg(Species s, float L, float r0, float r1, Color c0, Color c1, bool fluffy, string name)
        {
            // Rings run from just behind 0 to just past L, so consecutive leg bones overlap at the
            // joints.
            SwingFeathers.Builder b = new SwingFeathers.Builder();
            Vector3[] ax = { new Vector3(0, 0, -0.01f), new Vector3(0, 0, L * 0.35f), new Vector3(0, 0, L * 0.75f), new Vector3(0, 0, L + 0.006f) };
            float f = fluffy ? 1.12f : 1;
            // The same array is used for all three radius arguments, so each ring uses one value
            // in all three. Fluffy segments bulge 12% through the middle.
            float[] rx0 = { r0, r0 * f, (r0 + r1) * 0.5f * f, r1 }, rx1 = rx0, li = rx0;
            b.Loft(ax, rx0, rx1, li, 12, (float st, float a) => Color.Lerp(c0, c1, st), Vector3.up, fluffy ? 1 : 2, fluffy ? 0.014f : 0.30f, false, null, true);
            return b.Done(s.name + " " + name, 0.04f);
        }

        // toe: a tapered digit of length L ending in a dark curved talon
        static Mesh Toe(Species s, float L, string name)
        {
            // Digit radius base. The toe tapers from 1.15u to 0.8u along its length.
            SwingFeathers.Builder b = new SwingFeathers.Builder();
            float u = 0.0085f;
            b.Loft(new[] { new Vector3(0, 0, -0.006f), new Vector3(0, -0.001f, L * 0.5f), new Vector3(0, -0.002f, L) },
                new[] { u * 1.15f, u, u * 0.8f }, new[] { u, u * 0.9f, u * 0.7f }, new[] { u * 1.1f, u, u * 0.75f }, 8,
                (st, a) => s.bootedLegs && st < 0.3f ? s.trousers : s.feet, Vector3.up, 2, 0.30f);
            // Four talon points start just before the toe end and curve forward, then down 0.022
            // below the toe line, tapering to a point.
            Vector3[] hy = { new Vector3(0, -0.001f, L - 0.003f), new Vector3(0, -0.001f, L + 0.012f), new Vector3(0, -0.010f, L + 0.022f), new Vector3(0, -0.022f, L + 0.022f) };
            b.Loft(hy, new[] { 0.0055f, 0.0042f, 0.0025f, 0.0008f }, new[] { 0.006f, 0.0046f, 0.0028f, 0.0008f }, new[] { 0.004f, 0.003f, 0.002f, 0.0008f }, 6,
                (st, a) => new Color(0.04f, 0.035f, 0.03f), Vector3.up, 3, 0.55f, true, Vector3.right);
            return b.Done(s.name + " " + name, 0.04f);
        }
    }
}
