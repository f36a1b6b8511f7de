/*
 * Seats real character bodies in car seats: the player's own rig, and pooled civilian bodies for
 * the street figures registered in seats. Each LateUpdate poses the player first through Player,
 * then Street picks, places and drops civilian bodies by lens distance from the main camera. Both
 * paths run the same chain: Measure reads a rig's proportions, SwingFidelityCar.FitOf turns them
 * into a seat fit, Solve turns the seat figure's live bones into a Goal, and Apply writes the Goal
 * into a ragdoll and poses the rig from it. The seat figure's own renderers are hidden while a
 * body is drawn over it and shown again when it is released. All state is static and shared by the
 * single component that Spawn creates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// A body in a car gets its own rig: one chain of ordinary solved bones.
    /// The geometric pieces that stand for the figure in a seat are hidden
    /// while a real body is drawn there, and the player is seated through his
    /// own rig, with his own scale and proportions.
    /// </summary>
    [DefaultExecutionOrder(30500)]
    public sealed class SwingSeatedBodies : MonoBehaviour
    {
        /// <summary>
        /// The one live instance; Spawn will not create a second while this is set.
        /// </summary>
        static SwingSeatedBodies _it;
        /// <summary>
        /// The player's procedural rig, found through the driver's motor in Player or by Log;
        /// nulled when it is not built yet.
        /// </summary>
        static SwingProceduralRig _rig;
        /// <summary>
        /// The player's measurements, retaken each time he is seated in a different car or role.
        /// </summary>
        static Dims _pd;
        /// <summary>
        /// Bones of the seat figure the player is posed onto; Street also skips this figure so no
        /// civilian body is drawn over the player.
        /// </summary>
        static FigureBones _pf;
        /// <summary>
        /// Renderers of the player's seat figure, hidden while he sits there and shown again by
        /// LetGoFigure.
        /// </summary>
        static Renderer[] _pfParts;
        /// <summary>
        /// The car the player is currently seated in; a change here forces a new figure, measure
        /// and fit.
        /// </summary>
        static SwingTraffic.Car _pCar;
        /// <summary>
        /// The seat fit computed for the player's measured size in _pCar.
        /// </summary>
        static SwingFidelityCar.SeatFit _pFit;
        /// <summary>
        /// Whether the current seating is as passenger; a change rebinds the figure even in the
        /// same car.
        /// </summary>
        static bool _pPass;
        /// <summary>The ragdoll the player's seated pose is written through.</summary>
        static readonly SwingRigRagdoll _pRag = new SwingRigRagdoll();

        // ------------------------------------------------ the takeover blend --
        static float _blend;
        /// <summary>
        /// Whether the rendered body is to be the seated one during the blend.
        /// </summary>
        static bool _blendSeated;
        /// <summary>
        /// The car named by the last Blend call.
        /// </summary>
        static SwingTraffic.Car _blendCar;
        /// <summary>
        /// Frame number of the last Blend call; the blend only counts on that same frame, and -9
        /// cannot equal Time.frameCount, which does not go negative, so it marks no blend.
        /// </summary>
        static int _blendFrame = -9;

        /// <summary>
        /// Scale between world units and the ragdoll's units: Solve multiplies world positions by
        /// it for the nodes, and TakeLive divides joints by it to get world positions.
        /// </summary>
        const float U = 6.76f;
        /// <summary>
        /// Together these give two distances in Street: bodies are picked inside reach and dropped
        /// only past reach times OutBy. With Range 40, reach is 40 and drop 46; RangeMost / OutBy
        /// caps reach near 90.4, which keeps drop at most 104.
        /// </summary>
        const float OutBy = 1.15f, RangeMost = 104f;
        /// <summary>Registered figures the ring scan looks at in one frame.</summary>
        const int ScanPerFrame = 96;
        /// <summary>
        /// Added, scaled by the rig's vertical scale, to the shoulder half-width to give
        /// BodySize.shoulderOut; Solve uses the difference between them as the shoulder's depth
        /// behind its joint.
        /// </summary>
        const float SeatBall = 0.12130177f;
        /// <summary>
        /// Pitch in degrees applied to the seat's rotation to give the world rotation of both feet.
        /// </summary>
        const float ToeUp = -30f;

        // ------------------------------------------------------- his dimens --

        sealed class Dims
        {
            /// <summary>
            /// The summary handed to SwingFidelityCar.FitOf; every length in it is in world-sized
            /// units.
            /// </summary>
            public SwingFidelityCar.BodySize size;
            /// <summary>The hips he is measured about — the solve's origin.</summary>
            public Vector3 hips, hipL, hipR, shL, shR, head;
            /// <summary>
            /// Upper arm and forearm lengths, both measured on the left arm only and used for both
            /// arms.
            /// </summary>
            public float upper, fore;
        }

        /// <summary>
        /// The bones a body is driven through, named the way the ragdoll
        /// names them.
        /// </summary>
        sealed class FigureBones
        {
            /// <summary>
            /// Each is a direct child of fig found by name, since Transform.Find with a plain name
            /// searches only direct children.
            /// </summary>
            public Transform fig, pelvis, chest, head;
            public Transform shL, shR, elL, elR, handL, handR, knL, knR, shinL, shinR;

            /// <summary>
            /// Returns null when the figure is null or when any one of the thirteen named bones is
            /// missing, so callers can use every field without further null checks.
            /// </summary>
            public static FigureBones Of(Transform f)
            {
                if (f == null) { return null; }
                FigureBones b = new FigureBones
                {
                    fig = f,
                    pelvis = f.Find("driverPelvis"), chest = f.Find("driverChest"),
                    head = f.Find("driverHead"),
                    shL = f.Find("shL"), shR = f.Find("shR"), elL = f.Find("elL"),
                    elR = f.Find("elR"), handL = f.Find("handL"), handR = f.Find("handR"),
                    knL = f.Find("knL"), knR = f.Find("knR"),
                    shinL = f.Find("shinL"), shinR = f.Find("shinR"),
                };
                // All bones or none: a figure missing even one part cannot be posed.
                if (b.pelvis == null || b.chest == null || b.head == null || b.shL == null ||
                    b.shR == null || b.elL == null || b.elR == null || b.handL == null ||
                    b.handR == null || b.knL == null || b.knR == null || b.shinL == null ||
                    b.shinR == null)
                {
                    return null;
                }
                return b;
            }
        }

        /// <summary>A figure registered in a seat.</summary>
        sealed class Who
        {
            /// <summary>
            /// The seat figure transform; it is also the key in _who.
            /// </summary>
            public Transform fig;
            /// <summary>
            /// The car the figure sits in; Forget and FitOf both go by this.
            /// </summary>
            public SwingTraffic.Car car;
            public bool passenger;
            /// <summary>
            /// The identity a body is built for; kept bodies are matched back by it, and a new id
            /// on the same figure replaces the drawn body.
            /// </summary>
            public int id;
            public SwingBystanders.Outfit? outfit;
            public System.Action<SwingEnemyMesh> dress;
            public SwingBystanders.Side side;
            /// <summary>
            /// The drawn body, or null while only the figure is shown.
            /// </summary>
            public Slot slot;
        }

        /// <summary>
        /// A body being drawn from the real rig.
        /// </summary>
        sealed class Slot
        {
            /// <summary>
            /// Back link to the registration, cleared by Release.
            /// </summary>
            public Who who;
            /// <summary>
            /// The pooled civilian body drawn in the seat; null once released.
            /// </summary>
            public SwingBystanders.Civ civ;
            /// <summary>
            /// The seat figure's renderers, hidden while this body is drawn.
            /// </summary>
            public Renderer[] figParts;
            /// <summary>
            /// The fit's hips in the figure's local frame; Street places the body root there each
            /// frame.
            /// </summary>
            public Vector3 rootAt;
            /// <summary>
            /// Camera distance times the tangent of half the field of view, refreshed by Street;
            /// the largest value is the first evicted.
            /// </summary>
            public float lens;
        }

        /// <summary>Where the solve puts each part of a seated body.</summary>
        struct Goal
        {
            /// <summary>
            /// World position for the rig root; Apply multiplies it by U itself.
            /// </summary>
            public Vector3 torso;
            /// <summary>
            /// World rotation of the torso: the seat's rotation times the lean.
            /// </summary>
            public Quaternion turn;
            /// <summary>
            /// Local rotation for the head bone, taken relative to the figure's chest.
            /// </summary>
            public Quaternion head;
            /// <summary>
            /// World rotation for both ankles.
            /// </summary>
            public Quaternion foot;
            /// <summary>
            /// Elbow and hand targets, already in ragdoll units.
            /// </summary>
            public Vector3 elL, haL, elR, haR;
            /// <summary>
            /// Knee and foot targets, already in ragdoll units.
            /// </summary>
            public Vector3 knL, ftL, knR, ftR;
        }

        /// <summary>Every seated figure registered, by its transform.</summary>
        static readonly Dictionary<Transform, Who> _who = new Dictionary<Transform, Who>(256);
        /// <summary>
        /// The same entries as _who in list form, walked by the ring scan in Street; entries are
        /// removed by index, so the ring index has to move with them.
        /// </summary>
        static readonly List<Who> _list = new List<Who>(256);
        /// <summary>The bodies drawn from a rig right now.</summary>
        static readonly List<Slot> _live = new List<Slot>(32);
        /// <summary>
        /// Handed back and waiting: the same civilian comes back to the seat
        /// rather than being built again.
        /// </summary>
        static readonly List<(int, SwingBystanders.Civ)> _kept = new List<(int, SwingBystanders.Civ)>(32);

        /// <summary>
        /// How far, in the camera's depth, a street body is found and seated.
        /// </summary>
        public static float Range = 40f;

        /// <summary>
        /// The most bodies on the street at once.
        /// </summary>
        public static int Most = 12;

        /// <summary>
        /// Parameterless public constructor.
        /// </summary>
        public SwingSeatedBodies() { }

        /// <summary>
        /// Runs when play starts, before any scene loads, and clears the registries, pools and
        /// player binding so static state does not carry over from an earlier play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Fresh() { _it = null; _who.Clear(); _list.Clear(); _live.Clear(); _kept.Clear();
            _ring = 0; _logged = false;
            _blendFrame = -9;
            // _baseOk false keeps PutBack from restoring a pose kept for an earlier rig.
            _rig = null; _pf = null; _baseOk = false; _pCar = null;
        }

        /// <summary>
        /// After the first scene loads, creates a hidden host object that is never saved and
        /// survives scene loads, then adds this component to it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Spawn()
        {
            // A host already made is kept; only one is created.
            if (_it != null) { return; }
            GameObject o = new GameObject("~SwingSeatedBodies") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(o); _it = o.AddComponent<SwingSeatedBodies>();
        }

        // ------------------------------------------------------------- maths --

        static Dims Measure(SwingProceduralRig rig)
        {
            // Positions are read in the root's frame and scaled by the root's absolute vertical
            // lossy scale, so the numbers are world-sized but independent of where the rig stands
            // or faces.
            Transform root = rig.BoneRoot;
            float s = Mathf.Abs(root.lossyScale.y);
            // A bone's position in the root's frame, times the scale s.
            Vector3 L(Transform bone) => root.InverseTransformPoint(bone.position) * s;

            // The spine and head are zeroed first so the figure is measured upright. These
            // rotations are left at identity on return; Player and Log restore the kept pose right
            // after measuring, and Apply overwrites the spine for street bodies.
            if (rig.BoneLumbar != null) { rig.BoneLumbar.localRotation = Quaternion.identity; }
            if (rig.BoneThoracic != null) { rig.BoneThoracic.localRotation = Quaternion.identity; }
            if (rig.BoneUpperBody != null) { rig.BoneUpperBody.localRotation = Quaternion.identity; }
            if (rig.BoneHead != null) { rig.BoneHead.localRotation = Quaternion.identity; }

            Dims d = new Dims
            {
                hipL = L(rig.BoneHipL), hipR = L(rig.BoneHipR),
                shL = L(rig.BoneShoulderL), shR = L(rig.BoneShoulderR),
                head = L(rig.BoneHead),
            };
            // The hips are the midpoint of the two hip joints, and every BodySize height is taken
            // from them.
            d.hips = (d.hipL + d.hipR) * 0.5f;
            d.upper = Vector3.Distance(rig.BoneShoulderL.position, rig.BoneElbowL.position);
            d.fore = Vector3.Distance(rig.BoneElbowL.position, rig.BoneWristL.position);

            // The top starts at the head joint plus 1.1 / U scaled by s, which is about 0.163 at
            // scale 1, and is then raised to the highest point of any enabled mesh worn on the
            // head.
            float top = L(rig.BoneHead).y + 1.1f / U * s;
            foreach (Renderer r in rig.BoneHead.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) { continue; }
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) { continue; }
                Bounds b = r.localBounds;
                // The three low bits of i choose the sign on each axis, so the eight values visit
                // every corner of the local bounds; i = 5 (binary 101) gives +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                        (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    // Each corner is taken through the renderer's transform into the root's frame,
                    // so rotated or offset head meshes are measured where they really are.
                    top = Mathf.Max(top, root.InverseTransformPoint(r.transform.TransformPoint(corner)).y * s);
                }
            }

            // Mean of the two shoulders' sideways offsets; with shL.x = -0.20 and shR.x = 0.22,
            // half is 0.21.
            float half = (Mathf.Abs(d.shL.x) + Mathf.Abs(d.shR.x)) * 0.5f;
            // With the root at the origin of this frame, hipsToTorso = -hips.y is how far the root
            // sits above the hips; hips at y = -0.1 give 0.1.
            d.size = new SwingFidelityCar.BodySize
            {
                hipsToTorso = -d.hips.y,
                hipsToShoulder = (d.shL.y + d.shR.y) * 0.5f - d.hips.y,
                hipsToTop = top - d.hips.y,
                shoulderHalf = half,
                shoulderOut = half + SeatBall * s,
                reach = d.upper + d.fore,
                thigh = Vector3.Distance(rig.BoneHipL.position, rig.BoneKneeL.position),
                shin = Vector3.Distance(rig.BoneKneeL.position, rig.BoneAnkleL.position),
            };
            return d;
        }

        // ------------------------------------------------------- the solver ----

        static void Solve(FigureBones f, Dims d, in SwingFidelityCar.SeatFit fit, bool passenger, out Goal g)
        {
            // Works in the seat figure's local frame, where the fit's hips, pelvis rest and seat
            // back are given, then moves the result to the world for the targets.
            Transform fig = f.fig;
            Quaternion seat = fig.rotation;
            SwingFidelityCar.BodySize size = d.size;
            // The drive-by aim poses apply only when this figure is the drive-by's man and the aim
            // is up; otherwise both weights stay 0.
            bool aiming = object.ReferenceEquals(SwingDriveBy.Man, fig) && SwingDriveBy.Up;
            float roof = aiming ? SwingDriveBy.Weight(SwingDriveBy.Pose.Roof) : 0f;
            float window = aiming ? SwingDriveBy.Weight(SwingDriveBy.Pose.Window) : 0f;

            // The figure's chest rotation is the base of the lean, so the seated body follows the
            // figure's own torso sway.
            Quaternion chest = f.chest.localRotation;
            // The pelvis's drift from the fit's rest position carries over to the hips, so the
            // body rides along with the figure's pelvis animation.
            Vector3 shift = f.pelvis.localPosition - fit.pelvisRest;
            // The fit's lean is applied as a backward pitch of fit.lean degrees on top of the
            // chest.
            Quaternion lean = chest * Quaternion.Euler(-fit.lean, 0f, 0f);
            Vector3 hips = fit.hips + shift;

            // On the roof the hips move toward a perch and the torso toward upright with only its
            // heading kept, both by the roof weight.
            if (roof > 0f)
            {
                Vector3 ahead = chest * Vector3.forward;
                Quaternion level = Quaternion.Euler(0f, Mathf.Atan2(ahead.x, ahead.z) * Mathf.Rad2Deg, 0f);
                Vector3 perch = f.pelvis.localPosition;
                // The perch is raised to at least the sill height plus a height that grows with
                // the thigh length.
                perch.y = Mathf.Max(perch.y, SwingDriveBy.SillY + 1.12f / U * (size.thigh * U / 3.84f));
                // Pulls the perch inward so the shoulder, plus 0.02, ends no farther out than
                // SwingDriveBy.RoofXL.
                float over = perch.x + size.shoulderHalf + 0.02f - SwingDriveBy.RoofXL;
                if (over > 0f) { perch.x -= over; }
                hips = Vector3.Lerp(hips, perch, roof);
                lean = Quaternion.Slerp(lean, level, roof);
            }
            else
            {
                // Where each shoulder joint would land in the figure's frame with the hips and
                // lean so far.
                Vector3 shLAt = hips + lean * (d.shL - d.hips);
                Vector3 shRAt = hips + lean * (d.shR - d.hips);
                // Keeps the back of the shoulders in front of the seat back; the shoulder's depth
                // behind its joint is shoulderOut minus shoulderHalf. With seatBack 0.1, the
                // nearer shoulder at z 0.05 and depth 0.12, into is 0.17 and the hips move 0.17
                // forward.
                float into = fit.seatBack - (Mathf.Min(shLAt.z, shRAt.z) - (size.shoulderOut - size.shoulderHalf));
                if (into > 0f) { hips.z += into; }
            }

            Vector3 handL = f.handL.position;
            Vector3 handR = f.handR.position;
            // When the aiming hand is out of reach, the hips slide toward it instead of the arm
            // overstretching.
            if (aiming)
            {
                Vector3 gun = SwingDriveBy.RightHasGun ? handR : handL;
                Vector3 shoulder = fig.TransformPoint(hips + lean * ((SwingDriveBy.RightHasGun ? d.shR : d.shL) - d.hips));
                Vector3 toGun = gun - shoulder;
                // Reach counts as 99.5 per cent of the arm. For an arm of 0.6 and a gun 0.8 away,
                // shortBy is 0.203 and the hips move that far; at 1.0 away the move is capped at
                // 0.25.
                float shortBy = toGun.magnitude - (d.upper + d.fore) * 0.995f;
                if (shortBy > 0f)
                {
                    hips += fig.InverseTransformDirection(toGun.normalized) * Mathf.Min(shortBy, 0.25f);
                }
            }

            g = default(Goal);
            Quaternion turn = seat * lean;
            // Places the root so that its hips land on the solved hips: the root is the hips minus
            // the leaned hip offset.
            Vector3 torso = fig.TransformPoint(hips + lean * -d.hips);
            g.turn = turn;
            g.torso = torso;
            Vector3 shL = torso + turn * d.shL;
            Vector3 shR = torso + turn * d.shR;
            Vector3 hipL = torso + turn * d.hipL;
            Vector3 hipR = torso + turn * d.hipR;
            Vector3 up = seat * Vector3.up;
            Vector3 right = seat * Vector3.right;
            Vector3 forward = seat * Vector3.forward;
            // Each foot lies as far beyond the figure's shin bone as the shin bone lies beyond the
            // knee, read in the figure's local frame.
            Vector3 footL = fig.TransformPoint(f.shinL.localPosition * 2f - f.knL.localPosition);
            Vector3 footR = fig.TransformPoint(f.shinR.localPosition * 2f - f.knR.localPosition);
            float thigh = size.thigh * U;
            float shin = size.shin * U;
            g.ftL = footL * U;
            g.ftR = footR * U;
            // The knee hint points forward and a little up, and each side is pushed 0.12 outward
            // along the seat's right.
            Vector3 kneeHint = up * 0.35f + forward;
            g.knL = SwingHeliCrew.Reach(hipL * U, g.ftL, thigh, shin, kneeHint - right * 0.12f);
            g.knR = SwingHeliCrew.Reach(hipR * U, g.ftR, thigh, shin, kneeHint + right * 0.12f);

            float upper = d.upper * U;
            float fore = d.fore * U;
            // A passenger whose twin is firing mirrors the twin's arms: his left hand goes to the
            // twin's right hand and the other way round, and each elbow bends the way the twin's
            // matching elbow does.
            if (passenger && HeldByTwin(out FigureBones twin))
            {
                Vector3 mirrorL = twin.handR.position;
                Vector3 mirrorR = twin.handL.position;
                // The bend is the elbow's offset from the midpoint between shoulder and hand; when
                // that is almost zero it falls back to straight down.
                Vector3 bendL = twin.elR.position - (twin.shR.position + mirrorL) * 0.5f;
                Vector3 bendR = twin.elL.position - (twin.shL.position + mirrorR) * 0.5f;
                if (bendL.sqrMagnitude < 1e-06f) { bendL = -up; }
                if (bendR.sqrMagnitude < 1e-06f) { bendR = -up; }
                g.haL = mirrorL * U;
                g.haR = mirrorR * U;
                g.elL = SwingHeliCrew.Reach(shL * U, g.haL, upper, fore, bendL.normalized);
                g.elR = SwingHeliCrew.Reach(shR * U, g.haR, upper, fore, bendR.normalized);
            }
            else if (passenger)
            {
                // Otherwise a passenger's hands rest on the lap, 62 per cent of the way from hip
                // to knee and raised by a height that grows with thigh length, with the elbows
                // hinted down, outward and slightly back.
                float lap = 1.02f * (size.thigh * U / 3.84f);
                g.haL = Vector3.Lerp(hipL * U, g.knL, 0.62f) + up * lap;
                g.haR = Vector3.Lerp(hipR * U, g.knR, 0.62f) + up * lap;
                g.elL = SwingHeliCrew.Reach(shL * U, g.haL, upper, fore, -up * 0.7f - right * 0.45f - forward * 0.2f);
                g.elR = SwingHeliCrew.Reach(shR * U, g.haR, upper, fore, -up * 0.7f + right * 0.45f - forward * 0.2f);
            }
            else
            {
                // A driver's hands follow the seat figure's hands, and the elbows bend the way the
                // figure's elbows do.
                Vector3 bendL = f.elL.position - (f.shL.position + handL) * 0.5f;
                Vector3 bendR = f.elR.position - (f.shR.position + handR) * 0.5f;
                if (bendL.sqrMagnitude < 1e-06f) { bendL = -up; }
                if (bendR.sqrMagnitude < 1e-06f) { bendR = -up; }
                bendL.Normalize();
                bendR.Normalize();
                if (window > 0f)
                {
                    // Aiming from the window turns the left elbow toward forward and up by the
                    // window weight.
                    bendL = Vector3.Slerp(bendL, (seat * new Vector3(-0.1f, 0.35f, 1f)).normalized, window);
                }
                if (roof > 0f)
                {
                    // Aiming from the roof turns both elbows back, outward and slightly up by the
                    // roof weight.
                    Vector3 back = (seat * new Vector3(-0.7f, 0.25f, -0.7f)).normalized;
                    bendL = Vector3.Slerp(bendL, back, roof);
                    bendR = Vector3.Slerp(bendR, back, roof);
                }
                g.haL = handL * U;
                g.haR = handR * U;
                g.elL = SwingHeliCrew.Reach(shL * U, g.haL, upper, fore, bendL);
                g.elR = SwingHeliCrew.Reach(shR * U, g.haR, upper, fore, bendR);
                // Past half window weight, the left elbow is lifted in up to four steps of 25 per
                // cent toward straight up until it is above the sill in the figure's frame.
                if (window > 0.5f)
                {
                    float sill = SwingDriveBy.SillY + 0.65f / U * (size.reach * U / 5.68f);
                    // The elbow target is divided by U back to world units before being taken into
                    // the figure's frame, because the sill is a height in the figure's local
                    // space.
                    for (int step = 1; step <= 4 && fig.InverseTransformPoint(g.elL / U).y < sill; step++)
                    {
                        g.elL = SwingHeliCrew.Reach(shL * U, g.haL, upper, fore, Vector3.Slerp(bendL, up, step * 0.25f));
                    }
                }
            }

            // The head keeps its turn relative to the figure's chest.
            Quaternion head = Quaternion.Inverse(chest) * f.head.localRotation;
            // Tilted by 80 per cent of the fit's lean, fading out on the roof: lean 20 with roof 0
            // gives 16 degrees, with roof 1 none.
            g.head = head * Quaternion.Euler(fit.lean * 0.8f * (1f - roof), 0f, 0f);
            g.foot = seat * Quaternion.Euler(ToeUp, 0f, 0f);
        }

        // ----------------------------------------------------- writing ---

        static void Apply(SwingProceduralRig rig, SwingRigRagdoll rag, in Goal g, float w)
        {
            // Fills the ragdoll's nodes from the goal, then poses the rig from them; w blends from
            // the rig's present pose toward the goal.
            SwingRigRagdoll.Node[] n = rag.N;
            Vector3 torso = g.torso;
            Quaternion turn = g.turn;
            Vector3 elL = g.elL, haL = g.haL, elR = g.elR, haR = g.haR;
            Vector3 knL = g.knL, ftL = g.ftL, knR = g.knR, ftR = g.ftR;
            Quaternion spine = Quaternion.identity;
            Quaternion head = g.head;
            // Below full weight every target is blended from where the rig is now; the ragdoll
            // source indices match the node slots written below.
            if (w < 0.999f)
            {
                Vector3[] was = rig.ReadRagdollJointsSource();
                // Both torso values are in world units here; the multiply by U follows the blend.
                torso = Vector3.Lerp(rig.BoneRoot.position, torso, w);
                turn = Quaternion.Slerp(rig.BoneRoot.rotation, turn, w);
                elL = Vector3.Lerp(was[4], elL, w);
                haL = Vector3.Lerp(was[5], haL, w);
                elR = Vector3.Lerp(was[7], elR, w);
                haR = Vector3.Lerp(was[8], haR, w);
                knL = Vector3.Lerp(was[10], knL, w);
                ftL = Vector3.Lerp(was[11], ftL, w);
                knR = Vector3.Lerp(was[13], knR, w);
                ftR = Vector3.Lerp(was[14], ftR, w);
                head = Quaternion.Slerp(rig.BoneHead.localRotation, head, w);
            }
            // The spine nodes are one ragdoll unit below and above the root along the torso's up,
            // and the shoulder nodes one unit left and right.
            Vector3 at = torso * U;
            Vector3 up = turn * Vector3.up;
            Vector3 right = turn * Vector3.right;
            n[0].pos = at - up;
            n[1].pos = at + up;
            n[3].pos = at - right;
            n[6].pos = at + right;
            n[4].pos = elL;
            n[5].pos = haL;
            n[7].pos = elR;
            n[8].pos = haR;
            n[10].pos = knL;
            n[11].pos = ftL;
            n[13].pos = knR;
            n[14].pos = ftR;
            // The spine bones go to identity because the torso turn already carries the lean;
            // below full weight they are slerped there by w.
            if (w >= 0.999f)
            {
                if (rig.BoneLumbar != null) { rig.BoneLumbar.localRotation = spine; }
                if (rig.BoneThoracic != null) { rig.BoneThoracic.localRotation = spine; }
                if (rig.BoneUpperBody != null) { rig.BoneUpperBody.localRotation = spine; }
            }
            else
            {
                if (rig.BoneLumbar != null) { rig.BoneLumbar.localRotation = Quaternion.Slerp(rig.BoneLumbar.localRotation, spine, w); }
                if (rig.BoneThoracic != null) { rig.BoneThoracic.localRotation = Quaternion.Slerp(rig.BoneThoracic.localRotation, spine, w); }
                if (rig.BoneUpperBody != null) { rig.BoneUpperBody.localRotation = Quaternion.Slerp(rig.BoneUpperBody.localRotation, spine, w); }
            }
            // Head, wrists and ankles are written after the ragdoll pose, so these rotations are
            // what the rig shows this frame.
            rig.PoseFromRagdoll(rag);
            if (rig.BoneHead != null) { rig.BoneHead.localRotation = head; }
            if (rig.BoneWristL != null) { rig.BoneWristL.localRotation = Quaternion.Slerp(rig.BoneWristL.localRotation, Quaternion.identity, w); }
            if (rig.BoneWristR != null) { rig.BoneWristR.localRotation = Quaternion.Slerp(rig.BoneWristR.localRotation, Quaternion.identity, w); }
            // The ankle goal is a world rotation, so rotation is set here rather than
            // localRotation.
            if (rig.BoneAnkleL != null) { rig.BoneAnkleL.rotation = Quaternion.Slerp(rig.BoneAnkleL.rotation, g.foot, w); }
            if (rig.BoneAnkleR != null) { rig.BoneAnkleR.rotation = Quaternion.Slerp(rig.BoneAnkleR.rotation, g.foot, w); }
        }

        /// <summary>
        /// Turns each renderer on or off and passes over null entries or a null array.
        /// </summary>
        static void Draw(Renderer[] rs, bool on)
        {
            if (rs == null) { return; }
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] != null) { rs[i].enabled = on; }
            }
        }

        // ---------------------------- the player, taken out of his own body --
        static UnityEngine.Vector3[] _baseP; static Quaternion[] _baseR; static bool[] _managed;
        /// <summary>
        /// The player's bones in a fixed order; _baseP, _baseR and _managed are indexed the same
        /// way.
        /// </summary>
        static Transform[] _bones;
        /// <summary>
        /// Set by Keep; PutBack does nothing until a pose has been kept.
        /// </summary>
        static bool _baseOk;
        /// <summary>
        /// Cached bones of the twin figure, rebuilt only when the twin transform changes.
        /// </summary>
        static FigureBones _twin;
        static Transform _twinFor;
        /// <summary>
        /// The head, neck and shoulder renderers hidden while the seat eye camera is in use.
        /// </summary>
        static Renderer[] _eyeParts;
        /// <summary>
        /// Whether those renderers are currently forced off.
        /// </summary>
        static bool _eyeOff;

        /// <summary>
        /// Builds the bone table for this rig and clears the kept pose, so a Keep is needed before
        /// any PutBack.
        /// </summary>
        static void BindBones(SwingProceduralRig rig)
        {
            _bones = new Transform[]
            {
                rig.BoneRoot, rig.BoneLumbar, rig.BoneThoracic, rig.BoneUpperBody, rig.BoneHead,
                rig.BoneShoulderL, rig.BoneElbowL, rig.BoneWristL,
                rig.BoneShoulderR, rig.BoneElbowR, rig.BoneWristR,
                rig.BoneHipL, rig.BoneKneeL, rig.BoneAnkleL,
                rig.BoneHipR, rig.BoneKneeR, rig.BoneAnkleR,
            };
            // True for the upper body, shoulders, elbows, hips and knees: PutBack(true) leaves
            // these bones as they are.
            _managed = new bool[]
            {
                false, false, false, true, false,
                true, true, false,
                true, true, false,
                true, true, false,
                true, true, false,
            };
            _baseP = new Vector3[_bones.Length];
            _baseR = new Quaternion[_bones.Length];
            _baseOk = false;
        }

        /// <summary>
        /// Takes a snapshot of every bound bone's local position and rotation.
        /// </summary>
        static void Keep()
        {
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] != null) { _bones[i].GetLocalPositionAndRotation(out _baseP[i], out _baseR[i]); }
            }
            _baseOk = true;
        }

        /// <summary>
        /// With onlyUnmanaged false, every bound bone returns to the snapshot. With true, the root
        /// gets back only its position, and only bones not flagged in _managed get back their
        /// position and rotation.
        /// </summary>
        static void PutBack(bool onlyUnmanaged)
        {
            if (!_baseOk || _bones == null) { return; }
            for (int i = 0; i < _bones.Length; i++)
            {
                if (_bones[i] == null) { continue; }
                if (i == 0 && onlyUnmanaged) { _bones[i].localPosition = _baseP[i]; }
                else if (!onlyUnmanaged || !_managed[i]) { _bones[i].SetLocalPositionAndRotation(_baseP[i], _baseR[i]); }
            }
        }

        /// <summary>Puts the player's rig back to the pose it was kept in.</summary>
        public static void StandPlayer()
        {
            // Does nothing until the player's rig has been found.
            if (_rig != null) { PutBack(false); }
        }

        /// <summary>
        /// Only a twin on the ride who is the drive-by's man with the aim up counts.
        /// </summary>
        static bool HeldByTwin(out FigureBones tw)
        {
            tw = null;
            Transform twin = SwingRide.On ? SwingRide.Twin : null;
            if (twin == null || !SwingDriveBy.Up || !object.ReferenceEquals(SwingDriveBy.Man, twin)) { return false; }
            if (_twinFor != twin)
            {
                _twinFor = twin;
                _twin = FigureBones.Of(twin);
            }
            tw = _twin;
            // FigureBones.Of already rejects a figure missing any of these bones, so this holds
            // whenever _twin is not null.
            return tw != null && tw.handL != null && tw.handR != null && tw.elL != null &&
                   tw.elR != null && tw.shL != null && tw.shR != null;
        }

        // ------------------------------------------------------------- output --

        static bool _climbing;

        /// <summary>
        /// Blend the player's body toward the seat for this frame.
        /// </summary>
        /// <param name="car">The car whose seat he is taking.</param>
        /// <param name="w">The caller's ride weight, 0 at rest to 1 at the seat.</param>
        /// <param name="seatRenderers">
        /// Whether the rendered body is to be the seated one this frame.
        /// </param>
        public static void Blend(SwingTraffic.Car car, float w, bool seatRenderers)
        {
            // Stores the request for this frame only; Player honours it only on the frame it was
            // set, so a caller holding a blend has to call this every frame before this
            // component's LateUpdate.
            _blendCar = car; _blend = Mathf.Clamp01(w); _blendSeated = seatRenderers;
            _blendFrame = Time.frameCount;
        }

        /// <summary>
        /// The climb is over: the next drive holds the standing figure until
        /// another blend names a driver.
        /// </summary>
        public static void BlendDone()
        {
            // Marks the blend as stale so the next Player call goes back to driver or ride state.
            _blendFrame = -9;
            _climbing = false;
        }

        static Transform FigureOf(SwingTraffic.Car car)
        {
            // A truck's driver figure is found by a child path under the truck root; other cars
            // ask SwingFidelityCar.
            if (car == null || car.root == null) { return null; }
            if (car.truck != null)
            {
                return car.truck.root == null ? null
                    : car.truck.root.Find("vanDriverSeat/seatedPlayerCharacter");
            }
            return SwingFidelityCar.SeatedDriverTransform(car);
        }

        static void Player()
        {
            SwingDriver driver = SwingDriver.Instance;
            // A blend counts only if Blend was called this very frame.
            bool blending = _blendFrame == Time.frameCount;
            // The car is, in order, the blend's car, the driven car, or the ride's car.
            SwingTraffic.Car car = blending ? _blendCar
                : SwingDriver.Active && driver != null ? driver.Car
                : SwingRide.On ? SwingRide.Car : null;
            // He is a passenger only when riding, not driving and not in a blend.
            bool passenger = !blending && !SwingDriver.Active && SwingRide.On && car == SwingRide.Car;
            float w = blending ? _blend : 1f;
            // He is released when there is no car or driver, or when a blend at zero weight starts
            // before he has been seated.
            if (car == null || car.root == null || driver == null || (blending && w <= 0f && _pCar == null))
            {
                LetGoPlayer();
                return;
            }
            // The rig is found through the driver's motor, inactive children included; until it is
            // built nothing else runs.
            if (_rig == null || !_rig.RigBuilt)
            {
                SwingPlayerMotor motor = driver.Motor;
                _rig = motor != null ? motor.GetComponentInChildren<SwingProceduralRig>(true) : null;
                if (_rig == null || !_rig.RigBuilt)
                {
                    _rig = null;
                    return;
                }
                _bones = null;
            }
            // A new rig, or one whose root changed, needs its bone table rebuilt and the seating
            // redone.
            if (_bones == null || !object.ReferenceEquals(_bones[0], _rig.BoneRoot))
            {
                BindBones(_rig);
                _pCar = null;
                _climbing = false;
            }
            // Outside a blend the kept pose is retaken each frame. During a blend it is taken once
            // at the start; on later blend frames the root position and unmanaged bones go back to
            // it first, so the partial blend starts from that pose and not from the last frame's
            // blended result.
            if (!blending)
            {
                Keep();
                _climbing = false;
            }
            else if (!_climbing)
            {
                Keep();
                _climbing = true;
            }
            else
            {
                PutBack(true);
            }
            // A new car, lost figure or change of role rebinds the seat figure and measures him
            // again.
            if (_pCar != car || _pf == null || _pPass != passenger)
            {
                Transform seatFig = passenger ? SwingFidelityCar.SeatedPassengerTransform(car) : FigureOf(car);
                _pPass = passenger;
                if (seatFig == null)
                {
                    LetGoPlayer();
                    return;
                }
                // The old figure's renderers are shown again before the new one is taken.
                LetGoFigure();
                _pf = FigureBones.Of(seatFig);
                if (_pf == null)
                {
                    // Warns and stops for this frame; _pCar stays null, so the next frame tries
                    // again.
                    Debug.LogWarning("[SWING] seated · " + car.root.name + ": the seat figure has lost a part, so he cannot be sat there");
                    return;
                }
                _pfParts = seatFig.GetComponentsInChildren<Renderer>(true);
                Draw(_pfParts, false);
                _pCar = car;
                _pd = Measure(_rig);
                // Measuring zeroed his spine and head; the kept pose is put back before anything
                // else reads the rig.
                PutBack(false);
                _pFit = SwingFidelityCar.FitOf(car, _pd.size, passenger);
                CollectEye(_rig);
                SwingFarCars.Wake(car);
                Debug.Log(string.Format("[SWING] seated · him in the {0}: his own rig, hips {1} in the seat's frame, {2:0} degrees back",
                    car.truck != null ? "truck" : car.kind.k, _pFit.hips * U, _pFit.lean));
            }
            // The seat figure is hidden again every frame, not only when it is bound.
            if (_pfParts != null) { Draw(_pfParts, false); }
            // During a blend the seated body is shown only if the caller asked for it.
            if (!blending || _blendSeated) { driver.ShowSeatedBody(_rig); }
            // At zero weight nothing is solved; the rig keeps the pose it has.
            if (w > 0f)
            {
                Solve(_pf, _pd, in _pFit, passenger, out Goal goal);
                Apply(_rig, _pRag, in goal, w);
            }
            // The head, neck and shoulder renderers are hidden only outside a blend and only while
            // the seat eye camera marked this frame or the last.
            SetEye(!blending && SwingDriverCamera.SeatEyeFrame >= Time.frameCount - 1);
        }

        /// <summary>
        /// Where the seated player's eye is, in the world, for the car he is seated in.
        /// </summary>
        public static bool EyeOf(SwingTraffic.Car car, out Vector3 eye)
        {
            eye = default(Vector3);
            // Only answers for the car he is bound to, once he has been measured and fitted.
            if (car == null || car != _pCar || _pf == null || _pd == null || _pf.fig == null) { return false; }
            // Built from the fit and his measurements, not the live pose, so Solve's per-frame
            // shifts do not move it: the head's offset from the hips, pitched back by the fit's
            // lean, then 0.08 forward in the figure's frame.
            Vector3 local = _pFit.hips + Quaternion.Euler(-_pFit.lean, 0f, 0f) * (_pd.head - _pd.hips);
            eye = _pf.fig.TransformPoint(local + Vector3.forward * 0.08f);
            return true;
        }

        static void LetGoFigure()
        {
            // Shows the figure again and clears the player's seat binding.
            Draw(_pfParts, true);
            _pfParts = null; _pf = null; _pCar = null;
        }

        static void LetGoPlayer()
        {
            // Returns at once when nothing is bound and the eye parts are not off, so calling this
            // every frame on foot costs little.
            if (_pCar == null && _pf == null && !_eyeOff) { return; }
            SetEye(false);
            LetGoFigure();
            _climbing = false;
        }

        // --------------------------------------------- the wardrobe's eye ---

        static void CollectEye(SwingProceduralRig rig)
        {
            List<Renderer> parts = new List<Renderer>(8);
            if (rig.BoneHead != null)
            {
                // Inactive children are included, so parts enabled later are covered too.
                parts.AddRange(rig.BoneHead.GetComponentsInChildren<Renderer>(true));
            }
            foreach (SwingCharacterPart p in rig.GetComponentsInChildren<SwingCharacterPart>(true))
            {
                if (p.region == SwingCharacterRegion.Neck || p.region == SwingCharacterRegion.Shoulder)
                {
                    parts.AddRange(p.GetComponentsInChildren<Renderer>(true));
                }
            }
            _eyeParts = parts.ToArray();
        }

        static void SetEye(bool off)
        {
            // When nothing changes, or there is nothing to hide, only the flag is recorded, and it
            // reads off only when there are parts to hide.
            if (off == _eyeOff || _eyeParts == null)
            {
                _eyeOff = off && _eyeParts != null;
                return;
            }
            _eyeOff = off;
            for (int i = 0; i < _eyeParts.Length; i++)
            {
                // forceRenderingOff is a switch apart from Renderer.enabled, which Draw sets, so
                // the two do not undo each other.
                if (_eyeParts[i] != null) { _eyeParts[i].forceRenderingOff = off; }
            }
        }

        // ------------------------------------------------------ the street --

        /// <summary>Registers a figure sitting in a car seat.</summary>
        public static void Seat(Transform fig, SwingTraffic.Car car, bool passenger, int id,
            SwingBystanders.Outfit? outfit = null, System.Action<SwingEnemyMesh> dress = null,
            SwingBystanders.Side side = SwingBystanders.Side.Innocent)
        {
            // Registering the same figure with the same id only updates its car and role and keeps
            // any drawn body.
            if (fig == null) { return; }
            if (_who.TryGetValue(fig, out Who w))
            {
                if (w.id == id)
                {
                    w.car = car;
                    w.passenger = passenger;
                    return;
                }
                // A new id on the same figure hands the old body back under its old id; Street
                // will draw a new one for the new id.
                if (w.slot != null) { HandBack(w.slot); }
            }
            else
            {
                // A first registration goes into both the map and the ring list.
                w = new Who { fig = fig };
                _who[fig] = w;
                _list.Add(w);
            }
            w.car = car;
            w.passenger = passenger;
            w.id = id;
            w.outfit = outfit;
            w.dress = dress;
            w.side = side;
        }

        public static void Vacate(Transform fig)
        {
            // Hands back any drawn body, then forgets the figure.
            if (fig == null || !_who.TryGetValue(fig, out Who w)) { return; }
            if (w.slot != null) { HandBack(w.slot); }
            _who.Remove(fig);
            _list.Remove(w);
        }

        public static void Forget(SwingTraffic.Car car)
        {
            if (car == null) { return; }
            // Walks backward so RemoveAt does not skip the entry that moves into the freed index.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                Who w = _list[i];
                if (w.car != car) { continue; }
                if (w.slot != null) { HandBack(w.slot); }
                if (w.fig != null) { _who.Remove(w.fig); }
                _list.RemoveAt(i);
            }
        }

        /// <summary>The body drawn for a seated figure, or the figure itself.</summary>
        public static Transform Drawn(Transform fig)
        {
            // Falls back to the figure itself when no live body is drawn for it.
            if (fig != null && _who.TryGetValue(fig, out Who w) && w.slot != null && w.slot.civ != null && w.slot.civ.root != null)
            {
                return w.slot.civ.root;
            }
            return fig;
        }

        public static SwingBystanders.Civ BodyOf(Transform fig)
        {
            if (fig == null || !_who.TryGetValue(fig, out Who w) || w.slot == null) { return null; }
            return w.slot.civ;
        }

        /// <summary>
        /// Takes a seated body off its seat, dead, and hands back its joints in world units.
        /// </summary>
        public static SwingBystanders.Civ TakeLive(Transform fig, out Vector3[] jointsWorld)
        {
            jointsWorld = null;
            // Needs a registered figure with a live body; otherwise returns null and leaves
            // jointsWorld null.
            if (fig == null || !_who.TryGetValue(fig, out Who w) || w.slot == null || w.slot.civ == null || w.slot.civ.root == null)
            {
                return null;
            }
            Slot s = w.slot;
            SwingBystanders.Civ body = s.civ;
            if (body.mesh == null || body.mesh.Rig == null) { return null; }
            SwingProceduralRig rig = body.mesh.Rig;
            // The ragdoll joints are in ragdoll units; dividing by U gives world positions.
            Vector3[] joints = rig.ReadRagdollJointsSource();
            jointsWorld = new Vector3[joints.Length];
            for (int i = 0; i < joints.Length; i++)
            {
                jointsWorld[i] = joints[i] / U;
            }
            Vector3 root = rig.BoneRoot.position;
            // The first two joints are rebuilt as points 2 / U below and above the root along its
            // up.
            Vector3 half = rig.BoneRoot.up * (2f / U);
            jointsWorld[0] = root - half;
            jointsWorld[1] = root + half;
            // The body is not kept for reuse; the caller owns it from here, dead and casting
            // shadows.
            Release(s);
            body.isDead = true;
            body.mesh.CastShadows(true);
            _who.Remove(fig);
            _list.Remove(w);
            return body;
        }

        /// <summary>
        /// Throws a seated body out of its car onto its own ragdoll.
        /// </summary>
        public static bool Out(Transform fig, Func<Vector3, Vector3> outOfTheCar, Vector3 inheritedSource,
            Vector3 outward, float force, float up, float downSeconds, bool lethal)
        {
            if (fig == null || !_who.TryGetValue(fig, out Who w) || w.slot == null || w.slot.civ == null || w.slot.civ.root == null)
            {
                return false;
            }
            Slot s = w.slot;
            SwingBystanders.Civ body = s.civ;
            if (body.mesh == null || body.mesh.Rig == null) { return false; }
            // Released and unregistered before the body goes to its ragdoll, so Street cannot hand
            // it back or place it again.
            Release(s);
            _who.Remove(fig);
            _list.Remove(w);
            Vector3[] joints = body.mesh.Rig.ReadRagdollJointsSource();
            SwingRigRagdoll rag = SwingBystanders.EnsureRagdoll(body, false);
            // The first 15 nodes start at the seated joints with pos, prev and lastGood all equal,
            // so the ragdoll begins from the seated pose.
            for (int i = 0; i < 15; i++)
            {
                rag.N[i].pos = joints[i];
                rag.N[i].prev = joints[i];
                rag.N[i].lastGood = joints[i];
            }
            // The root joint in world units; the caller's mapping of it gives the offset that
            // carries the body out of the car.
            Vector3 at = joints[0] / U;
            body.mesh.CastShadows(true);
            body.root.rotation = Quaternion.identity;
            SwingBystanders.Unseat(body, outOfTheCar(at) - at, inheritedSource, outward, force, up);
            body.isDead = lethal;
            // A lethal throw keeps the body down for 30 seconds; otherwise the caller's time is
            // used.
            body.downT = lethal ? 30f : downSeconds;
            return true;
        }

        /// <summary>Discards every drawn and kept body; returns how many there were.</summary>
        public static int DiscardAll()
        {
            // The count is taken first because Release removes entries from _live.
            int count = _live.Count + _kept.Count;
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Slot s = _live[i];
                SwingBystanders.Civ body = s.civ;
                Release(s);
                if (body != null) { SwingBystanders.DiscardSeated(body); }
            }
            for (int i = 0; i < _kept.Count; i++)
            {
                if (_kept[i].Item2 != null) { SwingBystanders.DiscardSeated(_kept[i].Item2); }
            }
            _kept.Clear();
            return count;
        }

        /// <summary>
        /// Shows the seat figure again and unlinks the slot; the body itself is neither hidden nor
        /// discarded here.
        /// </summary>
        static void Release(Slot s)
        {
            Draw(s.figParts, true);
            if (s.who != null) { s.who.slot = null; }
            s.civ = null;
            _live.Remove(s);
        }

        /// <summary>
        /// Keeps the body deactivated under its identity, -1 when unlinked, so Make can bring the
        /// same civilian back to the seat.
        /// </summary>
        static void HandBack(Slot s)
        {
            SwingBystanders.Civ body = s.civ;
            int id = s.who != null ? s.who.id : -1;
            Release(s);
            if (body == null || body.root == null) { return; }
            body.root.gameObject.SetActive(false);
            _kept.Add((id, body));
            // At least four bodies are kept, or Most if more; the oldest are discarded first. With
            // Most at 12, a thirteenth kept body drops the first one.
            int cap = Mathf.Max(4, Most);
            while (_kept.Count > cap)
            {
                (int, SwingBystanders.Civ) old = _kept[0];
                _kept.RemoveAt(0);
                if (old.Item2 != null) { SwingBystanders.DiscardSeated(old.Item2); }
            }
        }

        /// <summary>
        /// Scales distance by the tangent of half the field of view, so a wider lens counts as
        /// farther. At a 60 degree field of view, 40 units gives about 23.1.
        /// </summary>
        static float LensDistance(Vector3 eye, Vector3 at, float tanHalf)
        {
            return Vector3.Distance(eye, at) * tanHalf;
        }

        static void Street(Vector3 eye, float tanHalf)
        {
            // When the army is switched off, bodies are not allowed, or there is no bystander
            // manager, every drawn body is handed back.
            if (SwingArmyQuiet.IsOff || Most <= 0 || SwingBystanders.Instance == null)
            {
                for (int i = _live.Count - 1; i >= 0; i--) { HandBack(_live[i]); }
                return;
            }
            float reach = Mathf.Min(Range, RangeMost / OutBy);
            float drop = reach * OutBy;
            // Walks backward because Release and HandBack remove entries from _live.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                Slot s = _live[i];
                Who w = s.who;
                // A slot whose figure or body is gone is released without being kept.
                if (w == null || w.fig == null || s.civ == null || s.civ.root == null)
                {
                    if (s.civ != null && s.civ.root == null) { s.civ = null; }
                    Release(s);
                }
                else if (!w.fig.gameObject.activeInHierarchy)
                {
                    HandBack(s);
                }
                else
                {
                    s.lens = LensDistance(eye, w.fig.position, tanHalf);
                    // Bodies are dropped only past drop, farther than the reach they were picked
                    // in, so one at the edge does not flicker in and out.
                    if (s.lens > drop)
                    {
                        HandBack(s);
                    }
                    else
                    {
                        Vector3 at = w.fig.TransformPoint(s.rootAt);
                        Quaternion turn = w.fig.rotation;
                        s.civ.root.GetPositionAndRotation(out Vector3 was, out Quaternion wasTurn);
                        // The body root is moved only when the figure has moved or turned.
                        if (was != at || wasTurn != turn) { s.civ.root.SetPositionAndRotation(at, turn); }
                    }
                }
            }

            int count = _list.Count;
            if (count == 0) { return; }
            Who best = null;
            float bestLens = float.MaxValue;
            // At most ScanPerFrame entries are looked at each frame, continuing from where the
            // last frame stopped, so a long list is covered over several frames.
            for (int n = Mathf.Min(ScanPerFrame, count); n > 0; n--)
            {
                if (_ring >= _list.Count) { _ring = 0; }
                if (_list.Count == 0) { return; }
                Who w = _list[_ring];
                if (w == null || w.fig == null)
                {
                    if (w != null && w.slot != null) { HandBack(w.slot); }
                    // A dead entry is removed without moving the ring, since the next entry shifts
                    // into this index.
                    _list.RemoveAt(_ring);
                    continue;
                }
                _ring++;
                if (w.slot != null) { continue; }
                // The player's seat figure never gets a civilian body.
                if (_pf != null && _pf.fig == w.fig) { continue; }
                if (!w.fig.gameObject.activeInHierarchy) { continue; }
                float lens = LensDistance(eye, w.fig.position, tanHalf);
                // Only the nearest figure under reach is chosen, and at most one body is made each
                // frame.
                if (lens < reach && lens < bestLens)
                {
                    bestLens = lens;
                    best = w;
                }
            }
            if (best == null) { return; }
            // When full, the farthest body is replaced only if the new figure is nearer than 80
            // per cent of its lens distance: farthest 30 and best 25 keep it, best 20 swaps.
            if (_live.Count >= Most)
            {
                Slot farthest = null;
                for (int i = 0; i < _live.Count; i++)
                {
                    if (farthest == null || _live[i].lens > farthest.lens) { farthest = _live[i]; }
                }
                if (farthest == null || bestLens > farthest.lens * 0.8f) { return; }
                HandBack(farthest);
            }
            Make(best);
        }

        static void Make(Who w)
        {
            // A body of this exact identity may be waiting unused.
            SwingBystanders.Civ body = null;
            // The newest kept body with this id is used first; one whose root was destroyed counts
            // as none.
            for (int i = _kept.Count - 1; i >= 0 && body == null; i--)
            {
                if (_kept[i].Item1 == w.id)
                {
                    body = _kept[i].Item2; _kept.RemoveAt(i);
                    if (body != null && body.root == null) { body = null; }
                }
            }
            if (body == null)
            {
                body = SwingBystanders.SeatBody(w.id, w.fig.position, w.outfit, w.dress);
            }
            else
            {
                // A kept body was deactivated by HandBack and is switched back on here.
                body.root.gameObject.SetActive(true);
                SwingReplay.Adopt(body.root.gameObject);
            }
            // A body that cannot be posed is discarded and the figure stays as it is.
            if (body == null || body.mesh == null || body.mesh.Rig == null || body.root == null)
            {
                if (body != null) { SwingBystanders.DiscardSeated(body); }
                return;
            }
            // A fresh seat means alive, on the figure's side, and casting no shadow while seated.
            body.isDead = false; body.side = w.side; body.mesh.CastShadows(false);
            FigureBones bones = FigureBones.Of(w.fig);
            if (bones == null) { SwingBystanders.DiscardSeated(body); return; }
            SwingProceduralRig r = body.mesh.Rig;
            Dims d = Measure(r);
            // Each body is fitted at its own measured size, so its hips differ from the figure's.
            SwingFidelityCar.SeatFit fit = SwingFidelityCar.FitOf(w.car, d.size, w.passenger);
            Slot s = new Slot { who = w, civ = body, rootAt = fit.hips, lens = 0f };
            // Posed at full weight right away, so the body never shows its unseated pose.
            body.root.SetPositionAndRotation(w.fig.TransformPoint(s.rootAt), w.fig.rotation);
            Solve(bones, d, in fit, w.passenger, out Goal g);
            Apply(r, SwingBystanders.EnsureRagdoll(body, false), g, 1f);
            // The figure is hidden only once its body is in place.
            s.figParts = w.fig.GetComponentsInChildren<Renderer>(true);
            Draw(s.figParts, false);
            w.slot = s;
            _live.Add(s);
        }
        /// <summary>
        /// Next entry of _list for the ring scan in Street.
        /// </summary>
        static int _ring;
        /// <summary>
        /// Set once Log has found a built rig and run.
        /// </summary>
        static bool _logged;
        /// <summary>
        /// True while a replay or director shot ran; the first normal frame after it hands every
        /// drawn body back.
        /// </summary>
        static bool _taped;

        static void VanLine(string what, Vector3 cabShift, in SwingFidelityCar.BodySize size)
        {
            // Logs the truck-cab clearance report for a cab shifted by cabShift, as an error when
            // it does not fit.
            bool clear = SwingFidelityCar.VanClearances(cabShift, size, out string report);
            string line = "[SWING] seat fit · " + what + ": " + report;
            if (clear) { Debug.Log(line); }
            else { Debug.LogError(line + " — DOES NOT FIT"); }
        }

        // --------------------------------------------------------------- life --

        void LateUpdate()
        {
            // During replay or a director shot nothing is posed and the eye parts are shown.
            if (SwingReplay.Replaying || SwingDirector.On)
            {
                SetEye(false); _taped = true;
                return;
            }
            if (_taped) { _taped = false; for (int i = _live.Count - 1; i >= 0; i--) { HandBack(_live[i]); } }
            // Tries the fit log every 30th frame until the rig is built and it has run.
            if (!_logged && Time.frameCount % 30 == 0) { Log(); }
            // The player goes first, so _pf is current when Street skips his seat figure.
            Player();
            Camera cam = Camera.main;
            if (cam != null)
            {
                // The field of view is clamped to 1 to 179 degrees so the tangent stays finite and
                // positive.
                Street(cam.transform.position,
                    Mathf.Tan(Mathf.Clamp(cam.fieldOfView, 1f, 179f) * 0.5f
                              * Mathf.Deg2Rad));
            }
        }

        /// <summary>
        /// Once, when the player's rig is built: each car's and cab's seat
        /// fit at his measured size, and at a size four per cent smaller.
        /// </summary>
        static void Log()
        {
            // Needs a built rig; until then it returns without setting _logged and is tried again.
            SwingPlayerMotor m = UnityEngine.Object.FindAnyObjectByType<SwingPlayerMotor>();
            SwingProceduralRig r = m == null ? null : m.GetComponentInChildren<SwingProceduralRig>(true);
            if (r == null || !r.RigBuilt) { return; }
            _logged = true;
            if (_bones == null || _rig != r) { _rig = r; BindBones(r); }
            // The pose is kept before measuring and put back after it, because Measure zeroes the
            // spine and head.
            Keep();
            SwingFidelityCar.BodySize c = Measure(r).size;
            PutBack(false);
            // The second size is every length of his measured size times 0.96.
            SwingFidelityCar.BodySize boardedSize = c;
            boardedSize.hipsToTorso *= 0.96f;
            boardedSize.hipsToShoulder *= 0.96f;
            boardedSize.hipsToTop *= 0.96f;
            boardedSize.shoulderHalf *= 0.96f;
            boardedSize.shoulderOut *= 0.96f;
            boardedSize.reach *= 0.96f;
            boardedSize.thigh *= 0.96f;
            boardedSize.shin *= 0.96f;
            foreach (SwingTraffic.Kind k in SwingTraffic.Kinds)
            {
                bool clear = SwingFidelityCar.CarClearances(k, c, boardedSize, out string report);
                string line = "[SWING] seat fit · " + k.k + ": " + report;
                if (clear) { Debug.Log(line); }
                else { Debug.LogError(line + " — DOES NOT FIT"); }
            }
            // The cabs are checked at his measured size only, each at its own cab offset.
            VanLine("truck", Vector3.zero, c);
            VanLine("fire engine", new Vector3(-0.55f, 1.0f, 22.3f), c);
            VanLine("ambulance", new Vector3(0f, -1.2f, 4.2f), c);
        }

    }
}
