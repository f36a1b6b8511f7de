using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    // Stand-in figures for far soldiers, prepared once off a posed rig.
    //
    // The basic bake traces 8 figures (2 looks × 4 poses) off the rig as simple
    // ellipsoids, capsules and boxes with vertex colours, each with its rifle.
    // The real bake dresses the rig per body, poses it and merges every
    // renderer's geometry into one mesh per material, so a far soldier can be
    // drawn instanced.
    public static class SwingArmyRanksBake
    {
        /// <summary>
        /// Rifle coordinates below are divided by this and multiplied by GunScale, both in Rifle
        /// and in RifleAt, FlashAt and TorchAt, so the two bakes place the muzzle and torch at the
        /// same scale.
        /// </summary>
        const float U = 6.76f;

        /// <summary>
        /// Pose indices are 0 aim, 1 march A, 2 march B and 3 cower, as PoseRig and PoseName read
        /// them.
        /// </summary>
        public const int PoseCount = 4;
        public const int LookMilitia = 0, LookOfficer = 1, LookCount = 2;

        /// <summary>
        /// Speed fed to the gait for both march poses.
        /// </summary>
        const float MarchSu = 10.816001f;
        /// <summary>
        /// How far the cower lowers both the body and the feet.
        /// </summary>
        const float CrouchDepthSu = 1.9f;
        const float GunScale = 1.4f;
        /// <summary>
        /// The aim pose turns its aim direction by this many radians about the up axis.
        /// </summary>
        const float NearStockYawRad = -0.33f;

        /// <summary>
        /// Basic-mode figures, indexed look * PoseCount + pose; null until the basic bake starts
        /// and after Release.
        /// </summary>
        static Mesh[] _figures;
        static Mesh _torchQuad, _flashQuad;
        /// <summary>
        /// Built on step 0, reused while its root still exists, and destroyed once the bake is
        /// Ready or released.
        /// </summary>
        static SwingEnemyMesh _rig;
        /// <summary>
        /// _step counts Step calls since the last reset, and _mode is the mode captured on step 0,
        /// so every later step follows it even if ModeNow changes.
        /// </summary>
        static int _step, _mode;
        /// <summary>
        /// Real time spent inside Step, summed across frames for the log.
        /// </summary>
        static float _ms;
        /// <summary>
        /// Once set, ModeNow answers basic until Fresh runs.
        /// </summary>
        static bool _realBroken;

        public static bool Ready { get; private set; }
        /// <summary>
        /// Release does not clear this, so after a failed bake Step keeps returning false until
        /// Fresh resets it.
        /// </summary>
        public static bool Failed { get; private set; }
        // The worst single figure, in triangles.
        public static int MostTriangles { get; private set; }

        static void Log(string s)
        {
            Debug.Log("[SWING] army · figures · " + s);
        }

        /// <summary>
        /// Returns null before the basic bake begins and after Release; during the bake a pose not
        /// yet traced is still null. Out-of-range inputs clamp, so look 5 with pose 1 gives officer
        /// march A at index 1 * 4 + 1 = 5.
        /// </summary>
        public static Mesh Figure(int look, int pose)
        {
            if (_figures == null)
            {
                return null;
            }
            int l = Mathf.Clamp(look, 0, LookCount - 1);
            int p = Mathf.Clamp(pose, 0, PoseCount - 1);
            return _figures[l * PoseCount + p];
        }

        // Where the torch lamp and the muzzle flash sit, in the figure's space.
        public static Matrix4x4 TorchIn(int pose)
        {
            // Rifle writes this array while a pose bakes, for both looks with the same value,
            // since both are traced off one shot.
            return _torchM[Mathf.Clamp(pose, 0, PoseCount - 1)];
        }

        public static Matrix4x4 FlashIn(int pose)
        {
            return _flashM[Mathf.Clamp(pose, 0, PoseCount - 1)];
        }

        // The two glow quads: UV is (-1..1)^2, the colour carries the glow's tint
        // and the second UV channel its radius and cone.
        public static Mesh TorchQuad { get { return _torchQuad; } }
        /// <summary>
        /// Both quads stay null until the bake's final step.
        /// </summary>
        public static Mesh FlashQuad { get { return _flashQuad; } }

        // ONE STEP: the first builds the rig, each later one bakes one pose
        // (or one body and pose), the last makes the two glow quads.
        public static bool Step(Transform host)
        {
            // Once Ready, further calls return at once, so callers may keep calling every frame.
            if (Ready)
            {
                return true;
            }
            if (Failed)
            {
                return false;
            }
            try
            {
                // Timing starts here so _ms covers only the work done inside this call.
                float t0 = Time.realtimeSinceStartup;
                if (_step == 0)
                {
                    // The mode is fixed for the whole bake, and Stale compares it with ModeNow to
                    // tell when a rebake is due.
                    _mode = ModeNow;
                    // The police flag is captured once: it decides in RealBegin whether one body
                    // or all three are baked.
                    _police = SwingArmy.Police;
                    // A rig left from an earlier bake is reused as long as its root was not
                    // destroyed.
                    if (_rig == null || _rig.root == null)
                    {
                        _rig = new SwingEnemyMesh();
                        if (!_rig.Build(host))
                        {
                            _rig = null;
                            throw new Exception("the rig did not build");
                        }
                        _rig.root.name = "SwingArmyRanks bake rig";
                    }
                    // The rig is deactivated so it is not seen; Hold and Copy still find its parts
                    // because they search inactive children too.
                    _rig.root.gameObject.SetActive(false);
                    MostTriangles = 0;
                    _ms = 0f;
                    if (_mode == 2)
                    {
                        RealBegin();
                    }
                    else
                    {
                        // Eight empty slots, filled one pose at a time over the next four steps.
                        _figures = new Mesh[LookCount * PoseCount];
                    }
                }
                else if (_mode == 2)
                {
                    // The real mode counts its own steps, bodies times poses plus one for the
                    // quads.
                    RealStep();
                }
                else if (_step <= PoseCount)
                {
                    // Steps 1 to 4 map to poses 0 to 3. One Hold serves both looks, because looks
                    // differ only in colour and the cap.
                    int pose = _step - 1;
                    Shot shot = Hold(_rig.Rig, pose);
                    for (int look = 0; look < LookCount; look++)
                    {
                        int tris;
                        _figures[look * PoseCount + pose] = Build(shot, look, pose, out tris);
                        if (tris > MostTriangles)
                        {
                            MostTriangles = tris;
                        }
                    }
                }
                else
                {
                    // Step 5 of the basic bake: the quads are the last thing made.
                    _torchQuad = GlowQuad("SwingArmyRanks torch",
                        new Color(0.72f, 0.80f, 0.92f), 0.10f, 0.62f);
                    _flashQuad = GlowQuad("SwingArmyRanks flash",
                        new Color(2f, 1.25f, 0.52f), 0.42f, -2f);
                    Ready = true;
                }
                // The step counts even on the final call, so the log of a basic bake reports 6
                // frames: rig, four poses and quads.
                _step++;
                _ms += (Time.realtimeSinceStartup - t0) * 1000f;
                // On the call that finishes, the summary is logged and the rig is freed, since
                // every figure has its own meshes by then.
                if (Ready)
                {
                    if (_mode == 2)
                    {
                        SayReal();
                    }
                    else
                    {
                        Log("made: " + LookCount + " looks (militia, officer) × " + PoseCount +
                            " poses (aim, march A, march B, cower), " +
                            MostTriangles + " triangles a figure at most, " +
                            "traced off a posed rig over " + _step + " frames (" +
                            _ms.ToString("0") + " ms in all)");
                    }
                    // The rig's meshes are not needed any more: basic figures are built fresh, and
                    // real pieces are merged copies.
                    FreeRig();
                }
                return Ready;
            }
            catch (Exception e)
            {
                // A first failure of the real bake marks it broken and calls Release, which sets
                // _step back to 0. The next Step call then starts over, and ModeNow now returns
                // basic.
                if (_mode == 2 && !_realBroken)
                {
                    // The real bake failed: fall back to the simple figures for
                    // the rest of the session.
                    _realBroken = true;
                    Debug.LogError("[SWING] army · figures · the real parts threw " +
                        "(the simple figures instead, this session): " + e);
                    Release();
                    return false;
                }
                // Any other failure, including a basic bake after the real one broke, ends baking
                // for the session.
                Failed = true;
                Debug.LogError("[SWING] army · figures · the bake threw " +
                    "(no stand-ins this session; the fight is the same without them): " + e);
                Release();
                return false;
            }
        }

        /// <summary>
        /// Destroys every baked figure, quad, real piece and twin material, then the rig, and
        /// rewinds to step 0. Failed, _mode and _realBroken are kept, so a broken real bake is not
        /// retried.
        /// </summary>
        public static void Release()
        {
            if (_figures != null)
            {
                for (int i = 0; i < _figures.Length; i++)
                {
                    if (_figures[i] != null)
                    {
                        UnityEngine.Object.Destroy(_figures[i]);
                    }
                }
            }
            _figures = null;
            if (_torchQuad != null)
            {
                UnityEngine.Object.Destroy(_torchQuad);
            }
            if (_flashQuad != null)
            {
                UnityEngine.Object.Destroy(_flashQuad);
            }
            _torchQuad = null;
            _flashQuad = null;
            ReleaseReal();
            FreeRig();
            Ready = false;
            _step = 0;
        }

        /// <summary>
        /// The rig's own Destroy tears it down; the field is cleared either way so step 0 builds a
        /// new one.
        /// </summary>
        static void FreeRig()
        {
            if (_rig != null)
            {
                _rig.Destroy();
            }
            _rig = null;
        }

        /// <summary>
        /// Runs when play starts, before scenes load, and resets every static by hand, so nothing
        /// carries over from an earlier play session when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh()
        {
            _figures = null;
            _flashQuad = null;
            _torchQuad = null;
            _rig = null;
            Ready = false;
            Failed = false;
            MostTriangles = 0;
            _step = 0;
            _ms = 0f;
            _mode = MODE_NONE;
            _realBroken = false;
            _police = false;
            // ForgetReal only drops references; nothing from an earlier session is destroyed here.
            ForgetReal();
        }

        // Poses the rig: aim, march A, march B or cower, settled over twelve passes.
        static void PoseRig(SwingProceduralRig rig, int pose)
        {
            // The rig can be destroyed outside this class; throwing here sends Step into its
            // failure path.
            if (rig == null)
            {
                throw new Exception("the rig is gone");
            }
            // Settings shared by every pose: grounded, walking as a man, rifle carried with the
            // rifle grip spacing, at the origin and facing zero.
            SwingBipedAnim.State s = new SwingBipedAnim.State();
            s.Grounded = true;
            s.Walk = SwingBipedAnim.Gait.Man;
            s.GunCarry = true;
            s.AttackKind = "jab";
            s.PosSource = Vector3.zero;
            s.FacingY = 0f;
            s.GripApart = SwingBipedAnim.RifleGripApart;

            SwingBipedAnim.Memory memory;
            switch (pose)
            {
                // The aim direction is forward turned by a = -0.33 rad: with aimB (0, 0, 1) it
                // becomes (sin 0.33, 0, cos 0.33), about (0.324, 0, 0.946), pointing partly toward
                // +x.
                case 0:
                    s.AimPose = 1f;
                    float a = s.FacingY + NearStockYawRad;
                    float ca = (float)Math.Cos(-a), sa = (float)Math.Sin(-a);
                    Vector3 aimB = Vector3.forward;
                    s.AimLocal = new Vector3(aimB.x * ca + aimB.z * sa, aimB.y,
                        -aimB.x * sa + aimB.z * ca).normalized;
                    break;
                // The two march poses share a speed and take phases half a cycle apart, 0 and 0.5,
                // so they show opposite steps.
                case 1:
                    s.SpeedSource = MarchSu;
                    s.WalkPhase = 0f;
                    break;
                case 2:
                    s.SpeedSource = MarchSu;
                    s.WalkPhase = 0.5f;
                    break;
                // Any pose index other than 0, 1 or 2 lands here.
                default:
                    // The cower: sink onto the knee.
                    s.PosSource = new Vector3(0f, -CrouchDepthSu, 0f);
                    s.FootDrop = -CrouchDepthSu;
                    break;
            }
            // A fresh memory for each pose keeps the previous pose from leaking into this one.
            memory = new SwingBipedAnim.Memory();
            // Twelve passes with a time step of 1 let the animation settle into the pose.
            for (int i = 0; i < 12; i++)
            {
                SwingBipedAnim.Apply(rig, s, memory, 1f);
            }
        }

        // The world-space shot at a pose: the two wrists and every part's
        // matrix and mesh bounds.
        struct Part
        {
            /// <summary>
            /// The part's region picks the solid and colour Build gives it.
            /// </summary>
            public SwingCharacterRegion region;
            /// <summary>
            /// World matrix of the part at the moment it was held.
            /// </summary>
            public Matrix4x4 m;
            /// <summary>
            /// The mesh's local bounds, which Build turns into a solid through the matrix above.
            /// </summary>
            public Bounds b;
        }

        sealed class Shot
        {
            /// <summary>
            /// World positions of the wrists, between which Rifle lays the gun.
            /// </summary>
            public Vector3 wristR, wristL;
            public readonly List<Part> parts = new List<Part>(32);
        }

        /// <summary>
        /// Poses the rig and snapshots its world-space parts and wrists, so Build can trace them
        /// after the rig moves on.
        /// </summary>
        static Shot Hold(SwingProceduralRig rig, int pose)
        {
            PoseRig(rig, pose);
            Shot shot = new Shot();
            // Inactive children are included, because the rig root was deactivated on step 0.
            SwingCharacterPart[] all = rig.GetComponentsInChildren<SwingCharacterPart>(true);
            for (int i = 0; i < all.Length; i++)
            {
                // Parts without a mesh have no bounds to trace and are skipped.
                MeshFilter mf = all[i].GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null)
                {
                    continue;
                }
                Part p = new Part();
                p.region = all[i].region;
                // Matrices are copied now because the next pose moves the same transforms.
                p.m = all[i].transform.localToWorldMatrix;
                p.b = mf.sharedMesh.bounds;
                shot.parts.Add(p);
            }
            // No parts means nothing to trace; throwing sends Step into its failure path.
            if (shot.parts.Count == 0)
            {
                throw new Exception("the rig has no parts to trace");
            }
            // Without wrist bones, fixed fallback points are used, with the left one placed
            // relative to the right so the rifle still has a span.
            shot.wristR = rig.BoneWristR != null ? rig.BoneWristR.position
                : new Vector3(0.3f, 1.2f, 0.3f);
            shot.wristL = rig.BoneWristL != null ? rig.BoneWristL.position
                : shot.wristR + new Vector3(-0.05f, 0f, 0.35f);
            return shot;
        }

        // THE DRESS: the militia man, or the officer with a cap.
        struct Kit
        {
            /// <summary>
            /// Colours for each body region, plus whether the head wears a cap.
            /// </summary>
            public Color face, chest, top, legs, boots, hands, gear, gearDark;
            public bool cap;
        }

        /// <summary>
        /// Any look other than the officer gets the militia kit.
        /// </summary>
        static Kit KitOf(int look)
        {
            if (look == LookOfficer)
            {
                return new Kit
                {
                    face = SwingOpponentVisual.SkinTone(2),
                    chest = Hex(0x182A42), top = Hex(0x182A42), legs = Hex(0x0C1522),
                    boots = Hex(0x07090D), hands = SwingOpponentVisual.SkinTone(2),
                    gear = Hex(0x141E33), gearDark = Hex(0x0A0C10), cap = true,
                };
            }
            return new Kit
            {
                face = SwingArmyBodies.CrewSkin,
                chest = Hex(0x0B0C0F), top = Hex(0x1C1E22), legs = Hex(0x1C1E22),
                boots = Hex(0x141416), hands = Hex(0x141416),
                gear = Hex(0x0E1013), gearDark = Hex(0x08090B), cap = false,
            };
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into 0..1 channels with full alpha; for example 0xFF8000
        /// gives (1, 0.502, 0, 1).
        /// </summary>
        static Color Hex(int rgb)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f,
                (rgb & 0xFF) / 255f, 1f);
        }

        /// <summary>
        /// Traces one figure off a shot: a solid per part by region, then the cap and the rifle,
        /// merged into one vertex-coloured mesh. tris returns its triangle count for MostTriangles.
        /// </summary>
        static Mesh Build(Shot shot, int look, int pose, out int tris)
        {
            Kit kit = KitOf(look);
            Builder b = new Builder();
            // head and hb keep the head part's matrix and bounds for Cap; gotHead stays false if
            // no head part exists, and then no cap is drawn.
            Matrix4x4 head = Matrix4x4.identity;
            Bounds hb = default(Bounds);
            bool gotHead = false;
            for (int i = 0; i < shot.parts.Count; i++)
            {
                Part p = shot.parts[i];
                Bounds box = p.b;
                switch (p.region)
                {
                    case SwingCharacterRegion.Head:
                        // A unit sphere scaled by the bounds' extents and moved to their centre
                        // fills the bounds exactly; 6 sides and 3 rings give 20 vertices and 36
                        // triangles.
                        b.Ellipsoid(p.m * Matrix4x4.TRS(box.center, Quaternion.identity, box.extents),
                            6, 3, kit.face);
                        head = p.m;
                        hb = box;
                        gotHead = true;
                        break;
                    case SwingCharacterRegion.Chest:
                        b.Ellipsoid(p.m * Matrix4x4.TRS(box.center, Quaternion.identity, box.extents),
                            6, 3, kit.chest);
                        break;
                    case SwingCharacterRegion.Waist:
                        b.Ellipsoid(p.m * Matrix4x4.TRS(box.center, Quaternion.identity, box.extents),
                            6, 3, kit.top);
                        break;
                    case SwingCharacterRegion.Pelvis:
                        b.Ellipsoid(p.m * Matrix4x4.TRS(box.center, Quaternion.identity, box.extents),
                            6, 3, kit.legs);
                        break;
                    case SwingCharacterRegion.Shoulder:
                        // Four sides and one ring give only 6 vertices and 8 triangles, for small
                        // parts.
                        b.Ellipsoid(p.m * Matrix4x4.TRS(box.center, Quaternion.identity, box.extents),
                            4, 1, kit.top);
                        break;
                    case SwingCharacterRegion.Hand:
                        // Hands shrink to 90% of their bounds.
                        b.Ellipsoid(p.m * Matrix4x4.TRS(box.center, Quaternion.identity, box.extents * 0.9f),
                            4, 1, kit.hands);
                        break;
                    case SwingCharacterRegion.Neck:
                        Limb(b, p, kit.face);
                        break;
                    case SwingCharacterRegion.UpperArm:
                    case SwingCharacterRegion.Forearm:
                        Limb(b, p, kit.top);
                        break;
                    case SwingCharacterRegion.Thigh:
                    case SwingCharacterRegion.Shin:
                        Limb(b, p, kit.legs);
                        break;
                    case SwingCharacterRegion.Foot:
                        // Box's unit cube spans -0.5..0.5, so the full size is used here, not the
                        // extents.
                        b.Box(p.m * Matrix4x4.TRS(box.center, Quaternion.identity, box.size), kit.boots);
                        // Regions not listed add nothing to the figure.
                        break;
                }
            }
            // ...then the cap on the head and the rifle between the hands.
            if (gotHead && kit.cap)
            {
                Cap(b, head, hb, kit);
            }
            // Rifle also records this pose's torch and flash matrices.
            Rifle(b, shot, pose);
            // Builder stores three indices per triangle.
            tris = b.t.Count / 3;
            return b.Make("SwingArmyRanks " + (look == LookOfficer ? "officer " : "militia ") +
                PoseName(pose));
        }

        /// <summary>
        /// Names for meshes and logs; any index other than 0 to 2 is the cower, the same as in
        /// PoseRig.
        /// </summary>
        static string PoseName(int pose)
        {
            switch (pose)
            {
                case 2:
                    return "march B";
                case 1:
                    return "march A";
                case 0:
                    return "aim";
                default:
                    return "cower";
            }
        }

        // A capsule along the part's longest axis.
        static void Limb(Builder b, Part p, Color col)
        {
            // Picks the longest extent as the axis and the larger of the other two as the radius.
            // Extents (0.05, 0.2, 0.04) give axis up, radius 0.05 and half 0.15.
            Bounds box = p.b;
            Vector3 e = box.extents;
            Vector3 axis;
            float half, other;
            if (e.y >= e.x && e.y >= e.z)
            {
                axis = Vector3.up;
                other = Mathf.Max(e.x, e.z);
                half = e.y;
            }
            else if (e.x >= e.z)
            {
                axis = Vector3.right;
                other = Mathf.Max(e.y, e.z);
                half = e.x;
            }
            else
            {
                axis = Vector3.forward;
                other = Mathf.Max(e.x, e.y);
                half = e.z;
            }
            // The capsule's round ends add the radius back, so the example spans 0.15 + 0.05 = 0.2
            // each way, the box's full height; a part thicker than it is long collapses to a
            // point.
            half = Mathf.Max(0f, half - other);
            Vector3 c1 = p.m.MultiplyPoint3x4(box.center - axis * half);
            Vector3 c2 = p.m.MultiplyPoint3x4(box.center + axis * half);
            // Any direction across the axis gives the radius in world space once the part's matrix
            // scales it.
            Vector3 off = axis == Vector3.up ? Vector3.right : Vector3.up;
            float w = p.m.MultiplyVector(off * other).magnitude;
            b.Capsule(c1, c2, w, 6, col);
        }

        /// <summary>
        /// Puts a cylinder on the head and a flat box in front of it as the visor, measured from
        /// the head's world matrix and bounds.
        /// </summary>
        static void Cap(Builder b, Matrix4x4 head, Bounds hb, Kit kit)
        {
            Vector3 c = head.MultiplyPoint3x4(hb.center);
            Vector3 up = head.MultiplyVector(Vector3.up);
            Vector3 fwd = head.MultiplyVector(Vector3.forward);
            Vector3 right = head.MultiplyVector(Vector3.right);
            // r and rr are the head's half height and half width in world units, after the part's
            // scale.
            float r = (up * hb.extents.y).magnitude;
            float rr = (right * hb.extents.x).magnitude;
            // A head matrix that collapses up or forward leaves no frame to build in, so the cap
            // is skipped.
            if (up.sqrMagnitude < 1e-10f || fwd.sqrMagnitude < 1e-10f)
            {
                return;
            }
            up.Normalize();
            fwd.Normalize();
            Quaternion rot = Quaternion.LookRotation(fwd, up);
            // The band runs from 0.42 to 0.98 of the half height above the head's centre, a little
            // wider than the head.
            b.Cylinder(c + up * (0.42f * r), c + up * (0.98f * r), rr * 1.04f, 6, kit.gear);
            // The visor, off the crown's front.
            b.Box(Matrix4x4.TRS(c + up * (0.48f * r) + fwd * (0.95f * rr),
                rot, new Vector3(1.5f * rr, 0.1f * r, 0.75f * rr)), kit.gearDark);
        }

        static void Rifle(Builder b, Shot shot, int pose)
        {
            // span points from the right wrist to the left, and the rifle's grip-to-grip line is
            // turned onto it.
            Vector3 span = shot.wristL - shot.wristR;
            Vector3 barrel = ForeGripSu - RearGripSu;
            // With the wrists on top of each other there is no direction to follow, so the rifle
            // keeps its own orientation.
            Quaternion rot = span.sqrMagnitude > 1e-8f
                ? Quaternion.FromToRotation(barrel.normalized, span.normalized)
                : Quaternion.identity;
            float scale = GunScale / U;
            // The offset makes tx carry RearGripSu exactly onto the right wrist: wristR -
            // rot*(rear*s) + rot*(rear*s) = wristR. Only the direction to the left wrist is
            // matched, not its distance.
            Matrix4x4 tx = Matrix4x4.TRS(shot.wristR - rot * (RearGripSu * scale), rot,
                Vector3.one * scale);
            // Receiver, barrel, stock and magazine.
            b.Box(tx * Matrix4x4.TRS(new Vector3(0f, 0f, 0.2f), Quaternion.identity,
                new Vector3(0.5f, 0.7f, 2.4f)), GunColor);
            b.Box(tx * Matrix4x4.TRS(new Vector3(0f, 0.06f, 2.3f), Quaternion.identity,
                new Vector3(0.34f, 0.34f, 2f)), GunColor);
            b.Box(tx * Matrix4x4.TRS(new Vector3(0f, -0.05f, -1.45f), Quaternion.identity,
                new Vector3(0.4f, 0.55f, 1.1f)), GunColor);
            b.Box(tx * Matrix4x4.TRS(new Vector3(0f, -0.68f, 0.55f),
                Quaternion.Euler(-6f, 0f, 0f), new Vector3(0.3f, 0.95f, 0.5f)), GunColor);
            // Where the torch lamp and the muzzle flash sit, in the rifle's frame.
            Vector3 mz = tx.MultiplyPoint3x4(MuzzleSu);
            // The muzzle and torch points go through the same tx, so they follow the rifle into
            // the pose.
            Vector3 tp = tx.MultiplyPoint3x4(TorchSu);
            Vector3 tf = rot * Vector3.forward;
            // LookRotation needs an up that is not parallel to the barrel, so a nearly vertical
            // barrel uses forward instead.
            Vector3 up = Mathf.Abs(Vector3.Dot(tf, Vector3.up)) > 0.98f
                ? Vector3.forward : Vector3.up;
            _torchM[pose] = Matrix4x4.TRS(tp, Quaternion.LookRotation(tf, up), Vector3.one);
            // The flash matrix has position only; it carries no rotation.
            _flashM[pose] = Matrix4x4.TRS(mz, Quaternion.identity, Vector3.one);
        }

        // ONE glow quad: two triangles facing +Z, UV (-1..1)^2, the tint in the
        // colour and the glow radius and cone cosine in the second UV channel.
        static Mesh GlowQuad(string name, Color col, float glowR, float cosArc)
        {
            // Builds a quad whose four corners differ only in UV; each pose's TorchIn or FlashIn
            // supplies where it sits.
            Mesh mesh = new Mesh { name = name };
            // Every vertex sits at the origin.
            mesh.vertices = new Vector3[] { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero };
            mesh.normals = new Vector3[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            // Alpha is forced to 1; RGB may exceed 1, as in the flash tint.
            col.a = 1f;
            mesh.colors = new Color[] { col, col, col, col };
            mesh.uv = new Vector2[]
            {
                new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f)
            };
            Vector2 glow = new Vector2(glowR, cosArc);
            // Every vertex carries the same radius and cone value.
            mesh.uv2 = new Vector2[] { glow, glow, glow, glow };
            // The two triangles cover the UV corners (-1,-1), (1,-1), (1,1) and (-1,1).
            mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
            // Bounds are set by hand, since vertices all at the origin would give zero-size
            // bounds.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            return mesh;
        }

        /// <summary>
        /// Grip, muzzle and torch points in the rifle's own units; both bakes divide by U to place
        /// them.
        /// </summary>
        static readonly Vector3 RearGripSu = new Vector3(0f, -0.62f, -0.4f);
        static readonly Vector3 ForeGripSu = new Vector3(0f, 0.08f, 1.95f);
        static readonly Vector3 MuzzleSu = new Vector3(0f, 0.08f, 3.2f);
        static readonly Vector3 TorchSu = new Vector3(0.27f, 0.05f, 3.03f);
        /// <summary>
        /// One matrix per pose for the basic figures, written by Rifle.
        /// </summary>
        static readonly Matrix4x4[] _torchM = new Matrix4x4[PoseCount];
        static readonly Matrix4x4[] _flashM = new Matrix4x4[PoseCount];

        /// <summary>
        /// The single colour shared by every box of the basic rifle.
        /// </summary>
        static readonly Color GunColor = new Color(0.101960786f, 0.10980392f, 0.12156863f, 1f);

        // THE BODIES of the real bake:
        //   body 0  the ordinary soldier
        //   body 1  police (only while the police are on)
        //   body 2  SWAT (only while the police are on)
        public const int BodyCount = 3;
        /// <summary>
        /// Gear kinds 0 none, 1 cap and 2 helmet, as GearOf maps them.
        /// </summary>
        public const int GearCount = 3;
        /// <summary>
        /// Indexed body * PoseCount + pose, so SWAT march B is 2 * 4 + 2 = 10. Entries for bodies 1
        /// and 2 stay null when the police were off at step 0.
        /// </summary>
        static readonly List<Piece>[] _bodies = new List<Piece>[BodyCount * PoseCount];
        /// <summary>
        /// Indexed gear * PoseCount + pose and filled by the first body that wears that gear at
        /// that pose; later bodies share it.
        /// </summary>
        static readonly List<Piece>[] _gears = new List<Piece>[BodyCount * PoseCount];
        /// <summary>
        /// Source material to its instanced copy, so each material gets one twin for all bodies and
        /// gear.
        /// </summary>
        static readonly Dictionary<Material, Material> _twins = new Dictionary<Material, Material>(48);
        /// <summary>
        /// Each body's step overwrites its pose's wrists, so the values left are the last baked
        /// body's.
        /// </summary>
        static readonly Vector3[] _wristR = new Vector3[PoseCount];
        static readonly Vector3[] _wristL = new Vector3[PoseCount];
        /// <summary>
        /// Police flag captured at step 0, compared by Stale.
        /// </summary>
        static bool _police;

        public sealed class Piece
        {
            /// <summary>
            /// A merged world-space mesh of everything drawn with one material.
            /// </summary>
            public Mesh mesh;
            /// <summary>
            /// The instanced twin of the source material.
            /// </summary>
            public Material mat;
            public bool cloth;      // drawn with the NPC clothing shader
            public bool receive;    // of the source renderer
            public LightProbeUsage probes;
            /// <summary>
            /// Layer of the first renderer found with this material.
            /// </summary>
            public int layer;
            /// <summary>
            /// Triangles in the merged mesh, summed by SayReal.
            /// </summary>
            public int tris;
        }

        // A gathered material awaiting its merged mesh: the meshes and sub-mesh
        // indices it covers, in the order the renderers were found.
        sealed class Gathered
        {
            /// <summary>
            /// The source material these bits share.
            /// </summary>
            public Material src;
            /// <summary>
            /// First renderer found with this material; its shadow, probe and layer settings are
            /// copied onto the piece.
            /// </summary>
            public Renderer like;
            public readonly List<Bit> bits = new List<Bit>(8);
        }

        struct Bit
        {
            /// <summary>
            /// One sub-mesh of one renderer with its world matrix at the time it was gathered.
            /// </summary>
            public Mesh mesh;
            public int sub;
            public Matrix4x4 m;
        }

        /// <summary>
        /// True only when a real bake finished; a basic bake, or one that fell back, reads false.
        /// </summary>
        public static bool Real
        {
            get { return Ready && _mode == MODE_REAL; }
        }

        /// <summary>
        /// Stale once a bake has started or finished and either the mode changed, or a real bake
        /// ran without the police and they are on now. A real one-body bake followed by the police
        /// turning on reads true.
        /// </summary>
        public static bool Stale
        {
            get
            {
                return (Ready || _step > 0) && (_mode != ModeNow ||
                    (_mode == MODE_REAL && SwingArmy.Police && !_police));
            }
        }

        /// <summary>
        /// Counts for the real bake's log: wardrobe sets planned, and merged meshes made.
        /// </summary>
        static int _bodiesMade, _meshesMade;
        /// <summary>
        /// MODE_NONE is only set by Fresh, so any started bake differs from it.
        /// </summary>
        const int MODE_NONE = 0;
        const int MODE_BASIC = 1;
        const int MODE_REAL = 2;

        /// <summary>
        /// Basic whenever the real bake broke this session, the far-soldier option is below 2,
        /// instancing is unsupported, or the build is WebGL; real otherwise.
        /// </summary>
        static int ModeNow
        {
            get
            {
                if (_realBroken || SwingArmyOptions.FarSoldiers < 2 ||
                    !SystemInfo.supportsInstancing || Application.platform == RuntimePlatform.WebGLPlayer)
                {
                    return MODE_BASIC;
                }
                return MODE_REAL;
            }
        }

        // The body a look is drawn with.
        public static int BodyOf(SwingArmyBodies.Look look)
        {
            // Every look other than SWAT and cop is drawn with body 0.
            if (look == SwingArmyBodies.Look.Swat)
            {
                return 2;
            }
            if (look == SwingArmyBodies.Look.Cop)
            {
                return 1;
            }
            return 0;
        }

        // The head gear a look wears: none, cap or helmet.
        public static int GearOf(SwingArmyBodies.Look look)
        {
            // Maps the wardrobe's gear onto a slot of _gears; any other gear value is 0.
            switch (SwingArmyBodies.GearOf(look))
            {
                case SwingNpcWardrobe.Gear.Helmet:
                    return 2;
                case SwingNpcWardrobe.Gear.Cap:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Null until that body and pose are baked, and after Release.
        /// </summary>
        public static List<Piece> BodyPieces(int body, int pose)
        {
            return _bodies[body * PoseCount + pose];
        }

        /// <summary>
        /// Null if no body wore that gear kind at that pose, or the rig had no gear child.
        /// </summary>
        public static List<Piece> GearPieces(int gear, int pose)
        {
            return _gears[gear * PoseCount + pose];
        }

        // THE GUN every body shares: the opponents' folded rifle meshes, plain
        // and with the torch, their material's instanced twin, and the torch
        // beam's geometry.
        public static Mesh RiflePlain { get; private set; }
        /// <summary>
        /// The meshes belong to the opponents' rifle and are only referenced here; the material is
        /// this class's twin.
        /// </summary>
        public static Mesh RifleTorch { get; private set; }
        public static Material RifleMat { get; private set; }
        /// <summary>
        /// The beam's vertex, UV and index arrays as read from its mesh.
        /// </summary>
        public static Vector3[] ConeV { get; private set; }
        public static Vector2[] ConeUV { get; private set; }
        public static int[] ConeT { get; private set; }

        // The rifle's matrix at a pose's grips, turned by the soldier's facing.
        public static Matrix4x4 RifleAt(int pose, Vector3 at, Quaternion facing)
        {
            // The wrist positions taken at the bake are treated as offsets from the soldier:
            // turned by its facing and moved to at, then handed to RifleFit for the gun's rotation
            // and position.
            Quaternion rot;
            Vector3 pos;
            SwingGunProp.RifleFit(at + facing * _wristR[pose], at + facing * _wristL[pose],
                out rot, out pos);
            // The gun matrix carries GunScale, which FlashAt and TorchAt rely on.
            return Matrix4x4.TRS(pos, rot, Vector3.one * GunScale);
        }

        public static Matrix4x4 FlashAt(Matrix4x4 gun)
        {
            // Dividing by U inside a matrix already scaled by GunScale gives GunScale / U overall,
            // the same scale as the basic rifle.
            return Matrix4x4.TRS(gun.MultiplyPoint3x4(MuzzleSu / U), Quaternion.identity,
                Vector3.one);
        }

        public static Matrix4x4 TorchAt(Matrix4x4 gun)
        {
            // The torch faces along the gun's forward axis, with the same up fallback as Rifle
            // uses near vertical.
            Vector3 fwd = gun.MultiplyVector(Vector3.forward).normalized;
            Vector3 up = Mathf.Abs(Vector3.Dot(fwd, Vector3.up)) > 0.98f
                ? Vector3.forward : Vector3.up;
            return Matrix4x4.TRS(gun.MultiplyPoint3x4(TorchSu / U), Quaternion.LookRotation(fwd, up),
                Vector3.one);
        }

        // ---- THE REAL BAKE ------------------------------------------------

        static void RealBegin()
        {
            // The real bake reuses the opponents' folded rifle and beam; until one has been built
            // it throws, and Step falls back to the basic figures.
            Mesh plain = SwingGunProp.FoldedPlain;
            Mesh torch = SwingGunProp.FoldedTorch;
            Mesh beam = SwingGunProp.TorchBeamMesh;
            Material mat = SwingGunProp.FoldedMaterial;
            if (plain == null || torch == null || mat == null || beam == null)
            {
                throw new Exception("no opponent's rifle has been built yet");
            }
            RiflePlain = plain;
            RifleTorch = torch;
            // The rifle's material also gets an instanced twin, through the same cache as the
            // bodies.
            RifleMat = Twin(mat);
            ConeV = beam.vertices;
            ConeUV = beam.uv;
            ConeT = beam.triangles;
            // One body without the police, all three with them: 4 or 12 bake steps before the
            // quads.
            _bodiesMade = _police ? BodyCount : 1;
            _meshesMade = 0;
        }

        // One body at one pose: dress the rig on the body's first pose, pose
        // it, and copy what it wears (and its head gear, once per gear and pose).
        static void RealStep()
        {
            // Step n bakes index n - 1, body-major: step 6 gives index 5, body 1, pose 1.
            int index = _step - 1;
            // The step after the last body makes the quads with this mode's own torch tint and
            // finishes the bake.
            if (index >= _bodiesMade * PoseCount)
            {
                _torchQuad = GlowQuad("SwingArmyRanks torch",
                    new Color(0.92f, 0.86f, 0.76f), 0.10f, 0.62f);
                _flashQuad = GlowQuad("SwingArmyRanks flash",
                    new Color(2f, 1.25f, 0.52f), 0.42f, -2f);
                Ready = true;
                return;
            }
            int body = index / PoseCount;
            int pose = index % PoseCount;
            SwingArmyBodies.Look look = body == 2
                ? SwingArmyBodies.Look.Swat
                : body == 1 ? SwingArmyBodies.Look.Cop : SwingArmyBodies.Look.Militia;
            // Bodies are baked body-major, so pose 0 comes first for each body; the dress put on
            // there stays for its other poses.
            if (pose == 0)
            {
                SwingNpcWardrobe.WearNow(_rig, SwingArmyBodies.SetOf(look), SwingArmyBodies.CrewSkin,
                    SwingArmyBodies.GearOf(look));
            }
            SwingProceduralRig rig = _rig.Rig;
            PoseRig(rig, pose);
            // Wrists are required here, with no fallback, since RifleAt reads them.
            if (rig.BoneWristR == null || rig.BoneWristL == null)
            {
                throw new Exception("the rig has no wrists");
            }
            _wristR[pose] = rig.BoneWristR.position;
            _wristL[pose] = rig.BoneWristL.position;
            Transform top = _rig.root;
            Transform gear = null;
            // If several children carry that name, the last one found is used.
            foreach (Transform child in top)
            {
                if (child.name == "NpcGear")
                {
                    gear = child;
                }
            }
            // Without a gear argument Copy takes the body and leaves out the gear.
            List<Piece> pieces = Copy(top, null);
            if (pieces.Count == 0)
            {
                throw new Exception("the rig has no parts to copy");
            }
            // Every body piece must use the clothing shader; any other material means the wardrobe
            // left the rig undressed. The merged meshes are destroyed before throwing, and the
            // throw sends Step back to the basic figures.
            foreach (Piece piece in pieces)
            {
                if (!piece.cloth)
                {
                    string name = piece.mat.name;
                    Free(pieces);
                    throw new Exception("the wardrobe did not dress the rig: " + name);
                }
            }
            _bodies[body * PoseCount + pose] = pieces;
            // For example a cap at march A is slot 1 * 4 + 1 = 5.
            int slot = GearOf(look) * PoseCount + pose;
            // The gear is moved onto the head bone before copying, so its world-space merge sits
            // on the posed head.
            if (_gears[slot] == null && gear != null && rig.BoneHead != null)
            {
                gear.SetPositionAndRotation(rig.BoneHead.position, rig.BoneHead.rotation);
                _gears[slot] = Copy(top, gear);
            }
        }

        // Every enabled, active renderer under the gear (or, without one, under
        // the top but not in the gear), merged into one piece per material.
        static List<Piece> Copy(Transform top, Transform gear)
        {
            // Material to its gathering, and a list holding the gatherings in the order first met,
            // which fixes the order of the pieces.
            Dictionary<Material, Gathered> byMat = new Dictionary<Material, Gathered>(48);
            List<Gathered> gathered = new List<Gathered>(48);
            List<Material> mats = new List<Material>(8);
            // With a gear, only the gear's renderers are searched; otherwise the whole rig.
            Transform from = gear != null ? gear : top;
            foreach (MeshRenderer r in from.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Disabled renderers, and those forced off, are not drawn, so they are not copied.
                if (r == null || !r.enabled || r.forceRenderingOff)
                {
                    continue;
                }
                bool active = true;
                bool inGear = false;
                // The walk stops below top, which is itself inactive, so only parents beneath the
                // rig root decide whether a part shows.
                for (Transform t = r.transform; t != null && t != top; t = t.parent)
                {
                    if (!t.gameObject.activeSelf)
                    {
                        active = false;
                    }
                    if (t.name == "NpcGear")
                    {
                        inGear = true;
                    }
                }
                // Hidden parts are skipped, and without a gear so are parts inside the gear, which
                // is copied separately.
                if (!active || (gear == null && inGear))
                {
                    continue;
                }
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null)
                {
                    continue;
                }
                // Merge reads vertex data, which an unreadable mesh does not allow, so the step
                // fails.
                if (!mesh.isReadable)
                {
                    throw new Exception("a part's mesh cannot be read: " + r.name);
                }
                r.GetSharedMaterials(mats);
                // Only sub-meshes that have both a material and geometry are taken: three
                // materials on a two-sub-mesh mesh gather two.
                int subs = Mathf.Min(mats.Count, mesh.subMeshCount);
                Matrix4x4 m = r.transform.localToWorldMatrix;
                for (int sub = 0; sub < subs; sub++)
                {
                    Material mat = mats[sub];
                    if (mat == null)
                    {
                        continue;
                    }
                    Gathered g;
                    if (!byMat.TryGetValue(mat, out g))
                    {
                        // The first renderer with this material becomes the one whose settings the
                        // piece copies.
                        g = new Gathered { src = mat, like = r };
                        byMat[mat] = g;
                        gathered.Add(g);
                    }
                    g.bits.Add(new Bit { mesh = mesh, sub = sub, m = m });
                }
            }
            List<Piece> pieces = new List<Piece>(gathered.Count);
            // Each material becomes one piece with one merged mesh.
            foreach (Gathered g in gathered)
            {
                Shader shader = g.src.shader;
                int tris;
                Piece piece = new Piece
                {
                    mesh = Merge(g, out tris),
                    mat = Twin(g.src),
                    tris = tris,
                    cloth = shader != null && shader.name == "Swing/ClothingNpc",
                    receive = g.like.receiveShadows,
                    probes = g.like.lightProbeUsage,
                    layer = g.like.gameObject.layer,
                };
                pieces.Add(piece);
                _meshesMade++;
            }
            return pieces;
        }

        // The instanced copy of a material, made once.
        static Material Twin(Material src)
        {
            Material twin;
            // The cached twin is reused unless it was destroyed, in which case a new one replaces
            // it.
            if (_twins.TryGetValue(src, out twin) && twin != null)
            {
                return twin;
            }
            // The copy enables instancing and is kept out of saved scenes.
            twin = new Material(src)
            {
                name = src.name + " (far soldier)",
                enableInstancing = true,
                hideFlags = HideFlags.DontSave,
            };
            _twins[src] = twin;
            return twin;
        }

        // One mesh in world space out of every bit a material gathered.
        static Mesh Merge(Gathered g, out int tris)
        {
            // Output lists for the merged mesh, and source lists reused for each bit.
            List<Vector3> verts = new List<Vector3>(1024);
            List<Vector3> norms = new List<Vector3>(1024);
            List<Vector4> tangents = new List<Vector4>(1024);
            List<Vector2> uvs = new List<Vector2>(1024);
            List<int> indices = new List<int>(2048);
            List<Vector3> srcVerts = new List<Vector3>(256);
            List<Vector3> srcNorms = new List<Vector3>(256);
            List<Vector4> srcTangents = new List<Vector4>(256);
            List<Vector2> srcUvs = new List<Vector2>(256);
            List<int> srcIndices = new List<int>(512);

            // Tangents are written for the whole mesh if any bit has them; bits without them get a
            // default.
            bool withTangents = false;
            foreach (Bit bit in g.bits)
            {
                if (bit.mesh.HasVertexAttribute(VertexAttribute.Tangent))
                {
                    withTangents = true;
                    break;
                }
            }

            foreach (Bit bit in g.bits)
            {
                Mesh src = bit.mesh;
                int first = verts.Count;
                // Each Get call replaces the list's contents, so the source lists can be reused
                // bit by bit.
                src.GetVertices(srcVerts);
                src.GetNormals(srcNorms);
                src.GetUVs(0, srcUvs);
                if (withTangents)
                {
                    src.GetTangents(srcTangents);
                }
                Matrix4x4 m = bit.m;
                // Normals go through the inverse transpose so they stay perpendicular to surfaces
                // under non-uniform scale.
                Matrix4x4 nm = bit.m.inverse.transpose;
                // A negative determinant means the matrix mirrors the part.
                bool mirrored = m.determinant < 0f;
                for (int i = 0; i < srcVerts.Count; i++)
                {
                    verts.Add(m.MultiplyPoint3x4(srcVerts[i]));
                    // A missing normal becomes up, and a missing UV becomes zero.
                    norms.Add(i < srcNorms.Count ? nm.MultiplyVector(srcNorms[i]).normalized : Vector3.up);
                    uvs.Add(i < srcUvs.Count ? srcUvs[i] : Vector2.zero);
                    if (withTangents)
                    {
                        if (i < srcTangents.Count)
                        {
                            Vector4 st = srcTangents[i];
                            Vector3 tan = m.MultiplyVector(new Vector3(st.x, st.y, st.z)).normalized;
                            // A mirrored part flips the tangent's sign in w, keeping the bitangent
                            // on the correct side.
                            tangents.Add(new Vector4(tan.x, tan.y, tan.z, mirrored ? -st.w : st.w));
                        }
                        else
                        {
                            // A bit lacking tangents gets +x with w of 1 so the arrays stay the
                            // same length.
                            tangents.Add(new Vector4(1f, 0f, 0f, 1f));
                        }
                    }
                }
                // Indices come from the bit's own sub-mesh and are shifted by first, where its
                // vertices start in the merged list.
                src.GetTriangles(srcIndices, bit.sub);
                if (!mirrored)
                {
                    for (int i = 0; i < srcIndices.Count; i++)
                    {
                        indices.Add(srcIndices[i] + first);
                    }
                }
                else
                {
                    // A mirrored part turns its winding back over.
                    for (int i = 0; i < srcIndices.Count; i += 3)
                    {
                        indices.Add(srcIndices[i] + first);
                        indices.Add(srcIndices[i + 2] + first);
                        indices.Add(srcIndices[i + 1] + first);
                    }
                }
            }

            Mesh mesh = new Mesh
            {
                name = "SwingArmyRanks " + g.src.name,
                hideFlags = HideFlags.DontSave,
            };
            // More than 65535 vertices need 32-bit indices.
            if (verts.Count > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            if (withTangents)
            {
                mesh.SetTangents(tangents);
            }
            // Bounds are computed once, after all triangles are set.
            mesh.SetTriangles(indices, 0, false);
            mesh.RecalculateBounds();
            // Uploading with true frees the CPU copy, so the merged mesh is no longer readable.
            mesh.UploadMeshData(true);
            tris = indices.Count / 3;
            return mesh;
        }

        static void SayReal()
        {
            // Rifle triangles are counted from the torch rifle's first sub-mesh.
            int rifleTris = RifleTorch != null ? (int)(RifleTorch.GetIndexCount(0) / 3u) : 0;
            int worst = 0;
            int mostDraws = 0;
            int helmetTris = 0;
            StringBuilder byPose = new StringBuilder(64);
            for (int pose = 0; pose < PoseCount; pose++)
            {
                int draws;
                // Only body 0, the ordinary soldier, enters the per-pose figures and the draw
                // count.
                int tris = Sum(BodyPieces(0, pose), out draws);
                if (draws > mostDraws)
                {
                    mostDraws = draws;
                }
                int gearDraws;
                // Gear slot 2 is the helmet; its largest pose is kept.
                helmetTris = Mathf.Max(helmetTris, Sum(GearPieces(2, pose), out gearDraws));
                if (tris > worst)
                {
                    worst = tris;
                }
                if (pose > 0)
                {
                    byPose.Append(", ");
                }
                byPose.Append(PoseName(pose)).Append(' ').Append(tris);
            }
            // The worst body pose plus the largest helmet plus the rifle, as a bound on one
            // soldier.
            MostTriangles = worst + helmetTris + rifleTris;
            Log(string.Format("made (real parts): triangles a man by pose: {0}, plus the rifle's {1} and a helmet's {2}; ",
                    byPose, rifleTris, helmetTris) +
                string.Format("{0} instanced draws for each pose on screen (a helmet's pose one more), 1 for all the rifles, 1 for all the cones; ",
                    mostDraws) +
                string.Format("{0} wardrobe set(s), {1} meshes, {2} twin materials, over {3} frames ({4:0} ms in all)",
                    _bodiesMade, _meshesMade, _twins.Count, _step, _ms));
        }

        static int Sum(List<Piece> pieces, out int count)
        {
            // A null list counts as zero pieces and zero triangles.
            count = pieces != null ? pieces.Count : 0;
            int tris = 0;
            for (int i = 0; i < count; i++)
            {
                tris += pieces[i].tris;
            }
            return tris;
        }

        static void ReleaseReal()
        {
            // Destroys every merged mesh and twin material; the rifle and beam meshes belong to
            // the opponents' rifle and are only dropped.
            for (int i = 0; i < _bodies.Length; i++)
            {
                Free(_bodies[i]);
                _bodies[i] = null;
            }
            for (int i = 0; i < _gears.Length; i++)
            {
                Free(_gears[i]);
                _gears[i] = null;
            }
            foreach (KeyValuePair<Material, Material> twin in _twins)
            {
                if (twin.Value != null)
                {
                    UnityEngine.Object.Destroy(twin.Value);
                }
            }
            _twins.Clear();
            RifleTorch = null;
            RiflePlain = null;
            RifleMat = null;
            ConeV = null;
            ConeUV = null;
            ConeT = null;
        }

        static void Free(List<Piece> pieces)
        {
            // Destroys the meshes only; materials are twins, destroyed with the cache.
            if (pieces == null)
            {
                return;
            }
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].mesh != null)
                {
                    UnityEngine.Object.Destroy(pieces[i].mesh);
                }
            }
        }

        static void ForgetReal()
        {
            // Drops references without destroying anything, for use when a new play session
            // starts.
            for (int i = 0; i < _bodies.Length; i++)
            {
                _bodies[i] = null;
            }
            for (int i = 0; i < _gears.Length; i++)
            {
                _gears[i] = null;
            }
            _twins.Clear();
            RifleTorch = null;
            RiflePlain = null;
            RifleMat = null;
            ConeV = null;
            ConeUV = null;
            ConeT = null;
        }

        // Builds simple vertex-coloured solids, every triangle wound outwards
        // from the solid's middle.
        sealed class Builder
        {
            /// <summary>
            /// Vertex positions, normals, colours and triangle indices, all kept in step by Vert.
            /// </summary>
            public readonly List<Vector3> v = new List<Vector3>(640);
            public readonly List<Vector3> n = new List<Vector3>(640);
            public readonly List<Color> c = new List<Color>(640);
            public readonly List<int> t = new List<int>(1800);

            /// <summary>
            /// Adds one vertex and returns its index; a normal too short to normalise becomes up.
            /// </summary>
            int Vert(Vector3 p, Vector3 normal, Color col)
            {
                v.Add(p);
                n.Add(normal.sqrMagnitude > 1e-12f ? normal.normalized : Vector3.up);
                c.Add(col);
                return v.Count - 1;
            }

            /// <summary>
            /// Orders the triangle so its face normal points away from mid. This holds only while
            /// mid lies inside a convex solid, which each solid passes as its centre.
            /// </summary>
            void Tri(int a, int b, int d, Vector3 mid)
            {
                Vector3 pa = v[a];
                Vector3 pb = v[b];
                Vector3 pd = v[d];
                Vector3 outward = (pa + pb + pd) / 3f - mid;
                if (Vector3.Dot(Vector3.Cross(pb - pa, pd - pa), outward) < 0f)
                {
                    int swap = b;
                    b = d;
                    d = swap;
                }
                t.Add(a);
                t.Add(b);
                t.Add(d);
            }

            public void Ellipsoid(Matrix4x4 m, int sides, int rings, Color col)
            {
                // Colours are converted to linear before being stored.
                col = col.linear;
                col.a = 1f;
                // The inverse transpose keeps normals perpendicular to the surface when the sphere
                // is stretched into an ellipsoid.
                Matrix4x4 nm = m.inverse.transpose;
                Vector3 mid = m.MultiplyPoint3x4(Vector3.zero);
                // The bottom pole comes first, then rings by rising latitude, then the top pole;
                // the triangle loops below rely on this layout.
                int bottom = Vert(m.MultiplyPoint3x4(Vector3.down), nm.MultiplyVector(Vector3.down), col);
                int first = v.Count;
                for (int ring = 0; ring < rings; ring++)
                {
                    // Latitudes are spaced strictly between the poles: three rings sit at -45, 0
                    // and 45 degrees.
                    float lat = Mathf.Lerp(-90f, 90f, (ring + 1f) / (rings + 1f)) * Mathf.Deg2Rad;
                    for (int side = 0; side < sides; side++)
                    {
                        // Odd rings turn half a side, staggering vertices between rings.
                        float lon = (side + (ring & 1) * 0.5f) / sides * Mathf.PI * 2f;
                        Vector3 dir = new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat),
                            Mathf.Cos(lat) * Mathf.Sin(lon));
                        Vert(m.MultiplyPoint3x4(dir), nm.MultiplyVector(dir), col);
                    }
                }
                int top = Vert(m.MultiplyPoint3x4(Vector3.up), nm.MultiplyVector(Vector3.up), col);
                // Each side closes a fan from a pole to the first or last ring.
                for (int side = 0; side < sides; side++)
                {
                    int next = (side + 1) % sides;
                    Tri(bottom, first + side, first + next, mid);
                    int last = first + (rings - 1) * sides;
                    Tri(top, last + side, last + next, mid);
                }
                // Bands between neighbouring rings, two triangles per side.
                for (int ring = 0; ring + 1 < rings; ring++)
                {
                    int lo = first + ring * sides;
                    int hi = first + (ring + 1) * sides;
                    for (int side = 0; side < sides; side++)
                    {
                        int next = (side + 1) % sides;
                        // The diagonal changes with ring parity to follow the staggered vertices.
                        if ((ring & 1) == 0)
                        {
                            Tri(lo + side, lo + next, hi + side, mid);
                            Tri(lo + next, hi + next, hi + side, mid);
                        }
                        else
                        {
                            Tri(lo + side, hi + side, hi + next, mid);
                            Tri(lo + side, hi + next, lo + next, mid);
                        }
                    }
                }
            }

            /// <summary>
            /// Two rings of radius r at a and b, plus one tip vertex beyond each end, so the ends
            /// are cones rather than hemispheres: 2 * sides + 2 vertices and 4 * sides triangles,
            /// 24 for six sides.
            /// </summary>
            public void Capsule(Vector3 a, Vector3 b, float r, int sides, Color col)
            {
                col = col.linear;
                col.a = 1f;
                Vector3 along = b - a;
                // A zero-length capsule still gets an axis, so the rings are defined.
                Vector3 axis = along.sqrMagnitude > 1e-10f ? along.normalized : Vector3.up;
                Vector3 p, q;
                Basis(axis, out p, out q);
                Vector3 mid = (a + b) * 0.5f;
                int tipA = Vert(a - axis * r, -axis, col);
                int ringA = v.Count;
                for (int i = 0; i < sides; i++)
                {
                    float ang = i * Mathf.PI * 2f / sides;
                    Vector3 dir = p * Mathf.Cos(ang) + q * Mathf.Sin(ang);
                    Vert(a + dir * r, dir, col);
                }
                int ringB = v.Count;
                for (int i = 0; i < sides; i++)
                {
                    float ang = i * Mathf.PI * 2f / sides;
                    Vector3 dir = p * Mathf.Cos(ang) + q * Mathf.Sin(ang);
                    Vert(b + dir * r, dir, col);
                }
                int tipB = Vert(b + axis * r, axis, col);
                for (int i = 0; i < sides; i++)
                {
                    int next = (i + 1) % sides;
                    Tri(ringA + i, ringB + i, ringB + next, mid);
                    Tri(ringA + i, ringB + next, ringA + next, mid);
                    Tri(tipA, ringA + i, ringA + next, mid);
                    Tri(tipB, ringB + i, ringB + next, mid);
                }
            }

            /// <summary>
            /// A tube from a to b closed only at b; the end at a is left open.
            /// </summary>
            public void Cylinder(Vector3 a, Vector3 b, float r, int sides, Color col)
            {
                col = col.linear;
                col.a = 1f;
                Vector3 axis = (b - a).sqrMagnitude > 1e-10f ? (b - a).normalized : Vector3.up;
                Vector3 p, q;
                Basis(axis, out p, out q);
                Vector3 mid = (a + b) * 0.5f;
                int ringA = v.Count;
                for (int i = 0; i < sides; i++)
                {
                    float ang = i * Mathf.PI * 2f / sides;
                    Vector3 dir = p * Mathf.Cos(ang) + q * Mathf.Sin(ang);
                    Vert(a + dir * r, dir, col);
                }
                int ringB = v.Count;
                for (int i = 0; i < sides; i++)
                {
                    float ang = i * Mathf.PI * 2f / sides;
                    Vector3 dir = p * Mathf.Cos(ang) + q * Mathf.Sin(ang);
                    // Normals at the closed end lean halfway toward the axis to soften its edge.
                    Vert(b + dir * r, (dir + axis) * 0.5f, col);
                }
                int cap = Vert(b, axis, col);
                for (int i = 0; i < sides; i++)
                {
                    int next = (i + 1) % sides;
                    Tri(ringA + i, ringB + i, ringB + next, mid);
                    Tri(ringA + i, ringB + next, ringA + next, mid);
                    // Measured from a, the cap's triangles face along the axis away from the tube.
                    Tri(cap, ringB + i, ringB + next, a);
                }
            }

            /// <summary>
            /// A unit cube spanning -0.5..0.5, placed by m, with four vertices per face so each
            /// face keeps its flat normal: 24 vertices and 12 triangles.
            /// </summary>
            public void Box(Matrix4x4 m, Color col)
            {
                col = col.linear;
                col.a = 1f;
                Matrix4x4 nm = m.inverse.transpose;
                Vector3 mid = m.MultiplyPoint3x4(Vector3.zero);
                for (int face = 0; face < 6; face++)
                {
                    Vector3 dir;
                    switch (face)
                    {
                        case 0:
                            dir = Vector3.right;
                            break;
                        case 1:
                            dir = Vector3.left;
                            break;
                        case 2:
                            dir = Vector3.up;
                            break;
                        case 3:
                            dir = Vector3.down;
                            break;
                        case 4:
                            dir = Vector3.forward;
                            break;
                        default:
                            dir = Vector3.back;
                            break;
                    }
                    Vector3 p, q;
                    Basis(dir, out p, out q);
                    Vector3 normal = nm.MultiplyVector(dir);
                    // Corners are the face centre dir * 0.5 moved half a unit along the face's two
                    // in-plane axes.
                    int c0 = Vert(m.MultiplyPoint3x4((dir - p - q) * 0.5f), normal, col);
                    int c1 = Vert(m.MultiplyPoint3x4((dir + p - q) * 0.5f), normal, col);
                    int c2 = Vert(m.MultiplyPoint3x4((dir + p + q) * 0.5f), normal, col);
                    int c3 = Vert(m.MultiplyPoint3x4((dir - p + q) * 0.5f), normal, col);
                    Tri(c0, c1, c2, mid);
                    Tri(c0, c2, c3, mid);
                }
            }

            /// <summary>
            /// Builds two unit vectors perpendicular to u and to each other; the helper switches to
            /// right when u is near vertical so the cross product does not collapse.
            /// </summary>
            static void Basis(Vector3 u, out Vector3 p, out Vector3 q)
            {
                Vector3 helper = Mathf.Abs(u.y) < 0.9f ? Vector3.up : Vector3.right;
                p = Vector3.Cross(u, helper).normalized;
                q = Vector3.Cross(u, p).normalized;
            }

            /// <summary>
            /// The figure is small enough for the default 16-bit index format, which is not changed
            /// here.
            /// </summary>
            public Mesh Make(string name)
            {
                Mesh mesh = new Mesh { name = name };
                mesh.SetVertices(v);
                mesh.SetNormals(n);
                mesh.SetColors(c);
                mesh.SetTriangles(t, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
