/*
 * Holds the store fire's static data (spoken lines, named poses, place names and shader property
 * ids) and the small state types its other parts use. The main one is Puppet, which lays a
 * weighted pose over a procedural rig's bones each frame. A Pose is a set of local targets for
 * torso, feet, hands and joint poles. Puppet eases from one Pose to the next with _k and fades its
 * whole influence in or out with _w. Hold, To, Enter, Release, Cough and Heave only set targets,
 * rates and timers; bones move only when Apply runs with the frame's dt and clock. Pad, Person,
 * Lift and Tween are plain holders of per-object state.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingStoreFire : MonoBehaviour
    {
        /// <summary>
        /// Two clerk line ids. ClerkText also has two entries.
        /// </summary>
        private static readonly string[] ClerkLines = { "store_clerk_help", "store_clerk_please" };
        private static readonly string[] ClerkText =
        {
            "Help! Somebody help! I'm in here!", "Please! I can't breathe!"
        };
        /// <summary>
        /// Two customer line ids, the same count as CustomerText.
        /// </summary>
        private static readonly string[] CustomerLines = { "store_customer_help", "store_customer_cough" };
        private static readonly string[] CustomerText =
        {
            "Over here! Please, I can't see the door!", "Help me!"
        };
        /// <summary>
        /// Two line ids for the one the code calls Four, the same count as FourText.
        /// </summary>
        private static readonly string[] FourLines = { "store_four_hey", "store_four_leave" };
        private static readonly string[] FourText =
        {
            "Hey! Get this off me!", "Don't you leave me here!"
        };
        /// <summary>
        /// Two spoken replies, held apart from any one person's lines.
        /// </summary>
        private static readonly string[] Answers =
        {
            "Hang on, I'll get you out of here.", "Serves you right."
        };
        /// <summary>
        /// A fixed buffer of eight raycast hits. Being static, it is shared by every instance of
        /// this component.
        /// </summary>
        private static readonly RaycastHit[] _sight = new RaycastHit[8];

        // --- The poses the cast is put into ----------------------------

        internal static readonly Pose Crouch = new Pose
        {
            torso = new Vector3(0f, 0.86f, -0.02f),
            torsoRot = new Vector3(40f, 0f, 0f),
            spine = 20f,
            footL = new Vector3(-0.16f, 0.17f, -0.45f),
            footRotL = new Vector3(114f, 0f, 0f),
            kneePoleL = Vector3.forward,
            footR = new Vector3(0.19f, 0.03f, 0.3f),
            footRotR = Vector3.zero,
            kneePoleR = Vector3.forward,
            handL = new Vector3(0.1f, 0.58f, 0.36f),
            elbowPoleL = new Vector3(-0.7f, -0.2f, -0.6f),
            handR = new Vector3(0.12f, 1f, 0.45f),
            elbowPoleR = new Vector3(0.6f, -1f, 0.1f),
            mouth = 1f,
            headPitch = -30f,
        };

        /// <summary>
        /// Lying almost flat. The root is pitched 84° forward and sits 0.2 up, and both feet are
        /// about a metre behind. Mouth and nape stay at 0, so each hand goes to its own target.
        /// Head pitch follows Euler x, so the -55 lifts the face against the tilted torso.
        /// </summary>
        private static readonly Pose Prone = new Pose
        {
            torso = new Vector3(0f, 0.2f, 0.3f),
            torsoRot = new Vector3(84f, 0f, 0f),
            spine = -6f,
            footL = new Vector3(-0.17f, 0.08f, -1.06f),
            footRotL = new Vector3(165f, 0f, 0f),
            kneePoleL = new Vector3(-1f, 0.3f, 0f),
            footR = new Vector3(0.17f, 0.08f, -1.04f),
            footRotR = new Vector3(165f, 0f, 0f),
            kneePoleR = new Vector3(1f, 0.3f, 0f),
            handL = new Vector3(-0.42f, 0.07f, 0.6f),
            elbowPoleL = new Vector3(-0.3f, 0.6f, -1f),
            handR = new Vector3(0.3f, 0.07f, 1.28f),
            elbowPoleR = new Vector3(0.3f, 1f, -0.5f),
            headPitch = -55f,
        };

        /// <summary>
        /// Kneeling on both knees. The root is at 0.625 and pitched 68°, the feet are 0.37 behind
        /// with soles turned 114°, and both hands rest mirrored at 0.08 height, 0.4 ahead.
        /// </summary>
        internal static readonly Pose Kneel = new Pose
        {
            torso = new Vector3(0f, 0.625f, 0.02f),
            torsoRot = new Vector3(68f, 0f, 0f),
            spine = 10f,
            footL = new Vector3(-0.15f, 0.17f, -0.37f),
            footRotL = new Vector3(114f, 0f, 0f),
            kneePoleL = Vector3.forward,
            footR = new Vector3(0.15f, 0.17f, -0.37f),
            footRotR = new Vector3(114f, 0f, 0f),
            kneePoleR = Vector3.forward,
            handL = new Vector3(-0.28f, 0.08f, 0.4f),
            elbowPoleL = new Vector3(-0.2f, 0f, -1f),
            handR = new Vector3(0.28f, 0.08f, 0.4f),
            elbowPoleR = new Vector3(0.2f, 0f, -1f),
            headPitch = 18f,
        };

        /// <summary>
        /// Sitting back with the root 0.35 behind the frame's origin and only 15° of forward tilt.
        /// Both hands are at 0.3 height, just behind centre.
        /// </summary>
        private static readonly Pose SitBack = new Pose
        {
            torso = new Vector3(0f, 0.58f, -0.35f),
            torsoRot = new Vector3(15f, 0f, 0f),
            spine = 14f,
            footL = new Vector3(-0.16f, 0.09f, -0.38f),
            footRotL = new Vector3(175f, 0f, 0f),
            kneePoleL = Vector3.forward,
            footR = new Vector3(0.16f, 0.09f, -0.38f),
            footRotR = new Vector3(175f, 0f, 0f),
            kneePoleR = Vector3.forward,
            handL = new Vector3(-0.17f, 0.3f, -0.11f),
            elbowPoleL = new Vector3(-0.5f, 0f, -0.8f),
            handR = new Vector3(0.17f, 0.3f, -0.11f),
            elbowPoleR = new Vector3(0.5f, 0f, -0.8f),
            headPitch = 22f,
        };

        /// <summary>
        /// Sitting curled forward. With nape at 1, Apply pulls both hands fully to behind the head,
        /// so the handL/handR values here are overridden.
        /// </summary>
        internal static readonly Pose Huddle = new Pose
        {
            torso = new Vector3(0f, 0.45f, -0.16f),
            torsoRot = new Vector3(55f, 0f, 0f),
            spine = 24f,
            footL = new Vector3(-0.16f, 0.09f, -0.38f),
            footRotL = new Vector3(175f, 0f, 0f),
            kneePoleL = Vector3.forward,
            footR = new Vector3(0.16f, 0.09f, -0.38f),
            footRotR = new Vector3(175f, 0f, 0f),
            kneePoleR = Vector3.forward,
            handL = new Vector3(-0.11f, 0.67f, 0.36f),
            elbowPoleL = new Vector3(-1f, -0.2f, 0.8f),
            handR = new Vector3(0.11f, 0.67f, 0.36f),
            elbowPoleR = new Vector3(1f, -0.2f, 0.8f),
            headPitch = 22f,
            nape = 1f,
        };

        /// <summary>
        /// The same legs as Prone with the root lower, at 0.16. Nape is 1, so the hands are clasped
        /// behind the head instead of reaching forward.
        /// </summary>
        internal static readonly Pose FaceDown = new Pose
        {
            torso = new Vector3(0f, 0.16f, 0.3f),
            torsoRot = new Vector3(84f, 0f, 0f),
            spine = -3f,
            footL = new Vector3(-0.17f, 0.08f, -1.06f),
            footRotL = new Vector3(165f, 0f, 0f),
            kneePoleL = new Vector3(-1f, 0.3f, 0f),
            footR = new Vector3(0.17f, 0.08f, -1.04f),
            footRotR = new Vector3(165f, 0f, 0f),
            kneePoleR = new Vector3(1f, 0.3f, 0f),
            handL = new Vector3(-0.11f, 0.31f, 0.79f),
            elbowPoleL = new Vector3(-1f, -0.4f, 0.3f),
            handR = new Vector3(0.11f, 0.31f, 0.79f),
            elbowPoleR = new Vector3(1f, -0.4f, 0.3f),
            headPitch = 6f,
            nape = 1f,
        };

        /// <summary>
        /// Upright with the root at 1.12 and both hand targets 2 up, above the head. The feet sit
        /// just off the floor's level, at 0.12 and 0.07.
        /// </summary>
        internal static readonly Pose Hang = new Pose
        {
            torso = new Vector3(0f, 1.12f, 0f),
            torsoRot = new Vector3(4f, 0f, 0f),
            spine = -4f,
            footL = new Vector3(-0.1f, 0.12f, 0.06f),
            footRotL = new Vector3(25f, 0f, 0f),
            kneePoleL = Vector3.forward,
            footR = new Vector3(0.1f, 0.07f, 0.12f),
            footRotR = new Vector3(20f, 0f, 0f),
            kneePoleR = Vector3.forward,
            handL = new Vector3(-0.17f, 2f, 0.04f),
            elbowPoleL = new Vector3(-1f, 0f, -0.4f),
            handR = new Vector3(0.17f, 2f, 0.04f),
            elbowPoleR = new Vector3(1f, 0f, -0.4f),
            headPitch = 10f,
        };

        /// <summary>
        /// A seated pose with the knee poles turned outward. Both hands are to the right side, at
        /// about shoulder height (1.07 and 1.12).
        /// </summary>
        private static readonly Pose Perch = new Pose
        {
            torso = new Vector3(0.03f, 0.64f, -0.05f),
            torsoRot = new Vector3(24f, 0f, 0f),
            spine = 12f,
            footL = new Vector3(-0.15f, 0.04f, 0.04f),
            footRotL = Vector3.zero,
            kneePoleL = new Vector3(-0.35f, 0.2f, 1f),
            footR = new Vector3(0.15f, 0.04f, 0.08f),
            footRotR = Vector3.zero,
            kneePoleR = new Vector3(0.35f, 0.2f, 1f),
            handL = new Vector3(0.24f, 1.07f, 0.16f),
            elbowPoleL = new Vector3(-0.2f, -1f, 0.3f),
            handR = new Vector3(0.3f, 1.12f, 0.03f),
            elbowPoleR = new Vector3(1f, -0.6f, -0.3f),
            headPitch = 24f,
        };

        /// <summary>
        /// Five place names, in a fixed order, for display text.
        /// </summary>
        private static readonly string[] CpNames =
        {
            "the front door", "the front room upstairs", "the stock room's door", "the stock room", "past the swing"
        };
        /// <summary>
        /// A twelve-hit static raycast buffer, shared by all instances.
        /// </summary>
        private static readonly UnityEngine.RaycastHit[] _floorScan = new UnityEngine.RaycastHit[12];
        /// <summary>
        /// Resolved once, when the type is initialised, to the integer id SwingHud.Id gives for
        /// this key.
        /// </summary>
        private static readonly int CpTag = SwingHud.Id("storefire.checkpoint");
        /// <summary>
        /// An orange-white tint: full red, 0.72 green, 0.48 blue.
        /// </summary>
        private static readonly Color PaleFire = new Color(1f, 0.72f, 0.48f);
        /// <summary>
        /// Shader property names are turned into ids once here, so later material calls pass
        /// integers rather than strings.
        /// </summary>
        private static readonly int RoomK = Shader.PropertyToID("_RoomK");
        private static readonly int RoomNear = Shader.PropertyToID("_RoomNear");
        private static readonly int RoomLayer = Shader.PropertyToID("_RoomLayer");
        private static readonly int RoomFloors = Shader.PropertyToID("_RoomFloors");
        private static readonly int RoomO = Shader.PropertyToID("_RoomO");
        private static readonly int RoomAxes = Shader.PropertyToID("_RoomAxes");
        private static readonly int RoomBox = Shader.PropertyToID("_RoomBox");

        /// <summary>
        /// Takes three loose coordinates and passes them as one Vector3 to
        /// SwingJewelryStore.InStore, whose result it returns unchanged.
        /// </summary>
        internal static Vector3 InStore(float x, float y, float z)
        {
            return SwingJewelryStore.InStore(new Vector3(x, y, z));
        }

        /// <summary>A flame pad: where it sits, when it catches and how much
        /// it has left to burn.</summary>
        private sealed class Pad
        {
            public Transform t;
            public Vector3 home;
            public Vector3 push;
            public float catchAt;
            public float cap;
            public float fuel;
            public float size2;
            public float owed;
            public float outAt;
            public float pushK;
            public bool caught;
            public bool lit;
            /// <summary>
            /// The only Pad field that starts at a non-default value: float.MaxValue rather than 0.
            /// </summary>
            public float feedTo = float.MaxValue;
        }

        /// <summary>One person in the fire, with the lines they call out.</summary>
        private sealed class Person
        {
            /// <summary>
            /// Person is plain state. Alive below is its only computed member.
            /// </summary>
            public int who;
            public string name;
            public string label;
            public Color colour;
            public string[] lines;
            public string[] texts;
            public SwingActor a;
            public Puppet p;
            public AudioSource voice;
            /// <summary>Where the body's own say-so has put him.</summary>
            public Fate fate;
            public float since;
            /// <summary>Which line is up next, and how far through it.</summary>
            public int line;
            public int step;
            public float lineU;
            public float lineV;
            /// <summary>The frame the falling curve starts from.</summary>
            public Vector3 from, dropTo, pave;
            /// <summary>
            /// False when the actor is missing or destroyed (Unity's == treats a destroyed object
            /// as null), or when it is Down.
            /// </summary>
            public bool Alive { get { return a != null && !a.Down; } }

            /// <summary>
            /// Starts at -1 rather than 0, which marks that no time has been set yet.
            /// </summary>
            public float sitAt = -1f;
        }

        private sealed class Lift
        {
            /// <summary>
            /// Lift keeps the start position and rotation (p0, r0) alongside its planned shift,
            /// tilt, drop and turn.
            /// </summary>
            public Transform t;
            public Vector3 p0, shift, tilt;
            public Quaternion r0;
            public float delay, drop, turn;
            public bool moved, landed;
        }

        private sealed class Tween
        {
            /// <summary>
            /// Tween moves t from p0/r0 to p1/r1, starting at time at and lasting len. The land
            /// callback is held alongside the done flag.
            /// </summary>
            public Transform t;
            public Vector3 p0, p1;
            public Quaternion r0, r1;
            public float at;
            public float len;
            public bool accel;
            public bool done;
            public Action land;
        }

        /// <summary>One frame of a body's pose, every number of it a
        /// LOCAL displacement written against the body's own frame.</summary>
        internal struct Pose
        {
            public Vector3 torso, torsoRot;      // local
            public float spine;                  // extra, split over the spine
            public Vector3 footL, footR;         // local foot position
            public Vector3 footRotL, footRotR;
            public Vector3 kneePoleL, kneePoleR; // local pole directions
            public Vector3 handL, handR;
            public Vector3 elbowPoleL, elbowPoleR;
            public float mouth, headPitch, nape;
            /// <summary>
            /// Each field is interpolated linearly as plain numbers, Euler angles included. Unity's
            /// Lerp clamps k to 0..1. For example, Crouch to Prone at k 0.5 gives torso.y 0.53,
            /// torsoRot.x 62 and mouth 0.5, so the hand is halfway to the mouth.
            /// </summary>
            public static Pose Lerp(in Pose a, in Pose b, float k)
            {
                return new Pose
                {
                    torso = Vector3.Lerp(a.torso, b.torso, k),
                    torsoRot = Vector3.Lerp(a.torsoRot, b.torsoRot, k),
                    spine = Mathf.Lerp(a.spine, b.spine, k),
                    footL = Vector3.Lerp(a.footL, b.footL, k),
                    footR = Vector3.Lerp(a.footR, b.footR, k),
                    footRotL = Vector3.Lerp(a.footRotL, b.footRotL, k),
                    footRotR = Vector3.Lerp(a.footRotR, b.footRotR, k),
                    kneePoleL = Vector3.Lerp(a.kneePoleL, b.kneePoleL, k),
                    kneePoleR = Vector3.Lerp(a.kneePoleR, b.kneePoleR, k),
                    handL = Vector3.Lerp(a.handL, b.handL, k),
                    handR = Vector3.Lerp(a.handR, b.handR, k),
                    elbowPoleL = Vector3.Lerp(a.elbowPoleL, b.elbowPoleL, k),
                    elbowPoleR = Vector3.Lerp(a.elbowPoleR, b.elbowPoleR, k),
                    mouth = Mathf.Lerp(a.mouth, b.mouth, k),
                    headPitch = Mathf.Lerp(a.headPitch, b.headPitch, k),
                    nape = Mathf.Lerp(a.nape, b.nape, k),
                };
            }
        }

        /// <summary>A body this script can pose. A pose is written onto
        /// <see cref="SwingProceduralRig"/>'s own bones after that rig has run, and
        /// weighted, so a body that has been handed back is simply back to the rig's
        /// own pose.</summary>
        internal sealed class Puppet
        {
            /// <summary>
            /// The actor whose rig is posed. Apply does nothing once it is gone, Down or inactive.
            /// </summary>
            public readonly SwingActor a;
            /// <summary>Where the head looks, when set.</summary>
            public Func<Vector3> lookF;
            /// <summary>True on a body that coughs on its own.</summary>
            public bool coughs;
            /// <summary>True on a body that heaves against a weight on its own.</summary>
            public bool struggles;
            /// <summary>Held where the pose leaves it, with no sway.</summary>
            public bool still;
            /// <summary>Only a faint sway, with no cough and no heave.</summary>
            public bool calm;
            /// <summary>Whether the floor under the feet is left unmeasured.</summary>
            public bool noFloor;
            /// <summary>How far a body that is not posed hunches over.</summary>
            public float hunch;
            /// <summary>
            /// The two poses being eased between. Now blends them by Smooth(_k).
            /// </summary>
            private Pose _from, _to;
            /// <summary>
            /// _w is the current overall weight and _wTo the target it moves toward at _wRate per
            /// second.
            /// </summary>
            private float _w, _wTo;
            /// <summary>
            /// Follows the public hunch at 1.5 per second, so a change in hunch fades in over time
            /// rather than snapping.
            /// </summary>
            private float _hunchW;
            /// <summary>
            /// Clock times at which the next automatic cough or heave may begin.
            /// </summary>
            private float _coughNext;
            private float _heaveNext;
            /// <summary>
            /// The extra head pitch from a cough. Life sets it back to 0 every frame before
            /// anything adds to it.
            /// </summary>
            private float _nod;
            /// <summary>
            /// Head angles smoothed toward their targets each frame, so a look turns the head
            /// gradually.
            /// </summary>
            private float _headYaw, _headPitch;
            /// <summary>
            /// The last sampled floor height, relative to the feet. It is added to the torso, foot
            /// and hand targets.
            /// </summary>
            private float _floorDy;

            // Where the nape contact is, relative to the head.
            private const float NapeBack = 0.1f;
            private const float NapeUp = 0.06f;
            private const float NapeWide = 0.11f;

            // Where the mouth is, relative to the head.
            public Vector3 mouthAt = new Vector3(0.02f, -0.07f, 0.13f);

            /// <summary>
            /// _k starts at 1, so Now already equals _to before any easing call. Both rates default
            /// to one unit per second.
            /// </summary>
            private float _k = 1f, _kRate = 1f;
            private float _wRate = 1f;
            /// <summary>
            /// A value of -1 means no cough or heave is running. Setting it to 0 starts one, and
            /// Life or Hunch then advance it by dt.
            /// </summary>
            private float _coughT = -1f;
            private float _heaveT = -1f;
            /// <summary>
            /// Starting at -9 makes the first Apply sample the floor at once, for any clock value
            /// from -8.5 up.
            /// </summary>
            private float _floorAt = -9f;
            /// <summary>
            /// A phase offset between 0 and 10, so that several bodies do not sway in step.
            /// </summary>
            private readonly float _seed = UnityEngine.Random.value * 10f;
            /// <summary>
            /// One pole memory per limb, passed to SolveIK on every solve of that limb.
            /// </summary>
            private readonly SwingProceduralRig.PoleMemory _kneeL = new SwingProceduralRig.PoleMemory();
            private readonly SwingProceduralRig.PoleMemory _kneeR = new SwingProceduralRig.PoleMemory();
            private readonly SwingProceduralRig.PoleMemory _elbowL = new SwingProceduralRig.PoleMemory();
            private readonly SwingProceduralRig.PoleMemory _elbowR = new SwingProceduralRig.PoleMemory();

            public Puppet(SwingActor a) { this.a = a; }

            /// <summary>
            /// The pose actually shown: _from eased toward _to by Smooth of the progress _k.
            /// </summary>
            private Pose Now { get { return Pose.Lerp(in _from, in _to, Smooth(_k)); } }

            /// <summary>0..1 and easing; reaches 0 to let the rig's own pose show
            /// through.</summary>
            public float Weight { get { return _w; } }

            /// <summary>Set the pose and hold it, instantly.</summary>
            public void Hold(in Pose p)
            {
                // Snaps both the pose and the weight to full with no easing. _wRate is left as it
                // was.
                _from = _to = p;
                _k = 1f;
                _w = _wTo = 1f;
            }

            /// <summary>Ease to a new pose over a moment.</summary>
            public void To(in Pose p, float seconds)
            {
                // Starts from the current blend, not the old target, so calling To during an ease
                // does not make the body jump.
                _from = Now;
                _to = p;
                _k = 0f;
                // The rate is the inverse of the duration, kept finite for a zero duration by the
                // LayerThin floor. For example, 0.5 s gives a rate of 2, reaching the new pose in
                // half a second.
                _kRate = 1f / Mathf.Max(LayerThin, seconds);
                // If the body was being released, the weight is also brought back to full, at the
                // same rate as the pose change.
                if (_wTo < 1f) { _wTo = 1f; _wRate = _kRate; }
            }

            /// <summary>Get into a pose over a moment, holding still.</summary>
            public void Enter(in Pose p, float seconds)
            {
                // The pose is set at once. Only the weight fades in over the given seconds, so the
                // body blends from the rig's pose straight into this one.
                _from = _to = p;
                _k = 1f;
                _wTo = 1f;
                _wRate = 1f / Mathf.Max(LayerThin, seconds);
            }

            /// <summary>Give it back to the rig.</summary>
            public void Release(float seconds)
            {
                // Only the weight falls. Once it is at or below 0.0005, Apply stops writing the
                // pose and the rig's own pose shows.
                _wTo = 0f;
                _wRate = 1f / Mathf.Max(LayerThin, seconds);
            }

            /// <summary>A single cough, next frame.</summary>
            public void Cough()
            {
                // A cough already running is not restarted. Life, or Hunch on an unposed body,
                // advances it.
                if (_coughT < 0f) _coughT = 0f;
            }

            /// <summary>One straining heave against a weight.</summary>
            public void Heave() { if (_heaveT < 0f) _heaveT = 0f; }

            public void Apply(float dt, float clock)
            {
                // While this early-out applies, the weights and timers below do not advance
                // either.
                if (a == null || a.Down || !a.isActiveAndEnabled) return;

                // Weights advance before the rig check, so timed fades keep going even on frames
                // when the rig is not yet built.
                _w = Mathf.MoveTowards(_w, _wTo, _wRate * dt);
                _k = Mathf.MoveTowards(_k, 1f, _kRate * dt);
                _hunchW = Mathf.MoveTowards(_hunchW, hunch, dt * 1.5f);
                var rig = a.Rig;
                if (rig == null || !rig.RigBuilt) return;
                // The pose is effectively off at this weight. Only the hunch, if any, is still
                // written.
                if (_w <= 0.0005f)
                {
                    // A body that is not posed may still hunch over.
                    if (_hunchW > 0.001f) Hunch(rig, dt, clock);
                    return;
                }

                Transform ent = rig.transform;
                Transform bRoot = rig.BoneRoot, bSpine = rig.BoneLumbar;
                Transform bChest = rig.BoneThoracic, bUpper = rig.BoneUpperBody, bHead = rig.BoneHead;
                Transform bHipL = rig.BoneHipL, bKneeL = rig.BoneKneeL, bAnkleL = rig.BoneAnkleL;
                Transform bHipR = rig.BoneHipR, bKneeR = rig.BoneKneeR, bAnkleR = rig.BoneAnkleR;
                Transform bArmL = rig.BoneShoulderL, bElbowL = rig.BoneElbowL;
                Transform bArmR = rig.BoneShoulderR, bElbowR = rig.BoneElbowR;
                // The ankles are left out of this check because Leg treats a missing ankle as
                // optional.
                if (!bRoot || !bSpine || !bChest || !bUpper || !bHead
                    || !bHipL || !bKneeL || !bHipR || !bKneeR || !bArmL || !bElbowL || !bArmR || !bElbowR) return;

                // The floor under this body's own feet, sampled twice a second.
                if (noFloor)
                {
                    _floorDy = 0f;
                }
                else if (clock - _floorAt > 0.5f)
                {
                    _floorAt = clock;
                    _floorDy = FloorDy(a.Feet);
                }

                // Life changes only this copy. The stored _from and _to poses are untouched.
                Pose p = Now;
                Life(ref p, dt, clock);

                float w = Smooth(_w);
                Vector3 fy = Vector3.up * _floorDy;

                // World ankle rotations are read before the root moves, because moving the root
                // would change them. Leg blends from these values.
                Quaternion ankL = bAnkleL ? bAnkleL.rotation : Quaternion.identity;
                Quaternion ankR = bAnkleR ? bAnkleR.rotation : Quaternion.identity;
                Quaternion headRot0 = bHead.localRotation;

                // The root is blended toward the pose by the eased weight. The floor offset raises
                // or lowers the whole body with it.
                bRoot.localPosition = Vector3.Lerp(bRoot.localPosition, p.torso + fy, w);
                bRoot.localRotation = Quaternion.Slerp(bRoot.localRotation, Quaternion.Euler(p.torsoRot), w);
                // The pose's spine bend is split evenly over three bones. For example, Huddle's 24
                // puts 8° on each.
                Quaternion spine = Quaternion.Euler(p.spine / 3f, 0f, 0f);
                bSpine.localRotation = Quaternion.Slerp(bSpine.localRotation, spine, w);
                bChest.localRotation = Quaternion.Slerp(bChest.localRotation, spine, w);
                bUpper.localRotation = Quaternion.Slerp(bUpper.localRotation, spine, w);

                // The head turns toward a gun or a look target, lagging it and
                // clamped to what a neck can do.
                float hp = p.headPitch, hy = 0f;
                // A gun target takes priority over lookF. A still body keeps the pose's own head
                // pitch.
                bool hasGun = a.GunLook(out Vector3 gun);
                if ((lookF != null || hasGun) && !still)
                {
                    Vector3 at = hasGun ? gun : lookF();
                    // The direction is expressed in the upper body's frame, so the yaw and pitch
                    // below are relative to the chest.
                    Vector3 want = bUpper.InverseTransformDirection(at - bHead.position);
                    if (want.sqrMagnitude > 1e-4f)
                    {
                        want.Normalize();
                        // Yaw is the asin of the sideways part, allowed from -70° on one side to
                        // VanSees on the other.
                        hy = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(want.x, -1f, 1f)) * Mathf.Rad2Deg,
                            -70f, SwingStoreFire.VanSees);
                        // The forward part is kept at 0.08 or more, so a target behind the body
                        // does not flip the pitch. For example, want (0, 0.6, 0.8) gives a pitch
                        // of about -37°, which looks up.
                        float fwd = Mathf.Max(0.08f, want.z);
                        hp = Mathf.Clamp(-Mathf.Atan2(want.y, Mathf.Sqrt(fwd * fwd + want.x * want.x)) * Mathf.Rad2Deg, -68f,
                            40f);
                    }
                }
                // A blend factor that does not depend on frame rate: about 0.08 at 60 fps and 0.15
                // at 30 fps.
                float kk = 1f - Mathf.Exp(-dt * 5f);
                _headYaw = Mathf.Lerp(_headYaw, hy, kk);
                _headPitch = Mathf.Lerp(_headPitch, hp, kk);
                // Pitch includes the cough nod, and the result is weighted against the rig's head
                // rotation.
                bHead.localRotation = Quaternion.Slerp(headRot0,
                    Quaternion.Euler(_headPitch + _nod, _headYaw, 0f), w);

                Func<Vector3, Vector3> ud = ent.TransformDirection;
                // Foot targets and knee poles are local to the entity, so they are turned into
                // world space here. The foot targets also carry the floor offset.
                Leg(bRoot, bHipL, bKneeL, bAnkleL, ent.TransformPoint(p.footL + fy),
                    ud(p.kneePoleL), ent.rotation * Quaternion.Euler(p.footRotL), ankL, _kneeL, w);
                Leg(bRoot, bHipR, bKneeR, bAnkleR, ent.TransformPoint(p.footR + fy),
                    ud(p.kneePoleR), ent.rotation * Quaternion.Euler(p.footRotR), ankR, _kneeR, w);

                Vector3 tr = ent.TransformPoint(p.handR + fy);
                Vector3 tl = ent.TransformPoint(p.handL + fy);
                // The right hand covers the mouth.
                if (p.mouth > 0f)
                {
                    // The mouth value slides the right hand from its own target to the mouth point
                    // in the head's frame. A value of 1, as in Crouch, puts it on the mouth.
                    tr = Vector3.Lerp(tr,
                        bHead.position + bHead.right * mouthAt.x + bHead.up * mouthAt.y + bHead.forward * mouthAt.z,
                        p.mouth);
                }

                // Both hands behind the head.
                if (p.nape > 0f)
                {
                    // The nape point is behind and above the head's origin, and the two hands are
                    // set 0.11 to either side of it.
                    Vector3 nape = bHead.position - bHead.forward * NapeBack + bHead.up * NapeUp;
                    tl = Vector3.Lerp(tl, nape - bHead.right * NapeWide, p.nape);
                    tr = Vector3.Lerp(tr, nape + bHead.right * NapeWide, p.nape);
                }

                // Hands raised at gunpoint are not the pose's to move.
                float free = w * (1f - Smooth(a.GunHandsUp));

                Arm(bUpper, bArmL, bElbowL, tl, ud(p.elbowPoleL), _elbowL, free);
                Arm(bUpper, bArmR, bElbowR, tr, ud(p.elbowPoleR), _elbowR, free);
            }

            /// <summary>The hunch over a body that is not being posed: spine, chest
            /// and head bent, cough included, with the right hand held at the mouth.</summary>
            private void Hunch(SwingProceduralRig rig, float dt, float clock)
            {
                // Unlike Apply, the hunch multiplies onto the rig's current rotations, so it adds
                // to the rig's pose rather than replacing it.
                Transform sp = rig.BoneLumbar, ch = rig.BoneThoracic, up = rig.BoneUpperBody, head = rig.BoneHead;
                Transform sh = rig.BoneShoulderR, el = rig.BoneElbowR;
                // If any of these bones is missing, nothing is written this frame.
                if (!sp || !ch || !up || !head || !sh || !el) return;
                float w = Smooth(_hunchW);
                float cough = 0f;
                // This shares the cough timer with Life, so a body cannot run two coughs at once.
                if (coughs && _coughT < 0f && clock >= _coughNext) _coughT = 0f;
                if (_coughT >= 0f)
                {
                    _coughT += dt;
                    // The cough curve gives sharp pulses every 0.2 s, four within 0.8 s, fading to
                    // 0.6 of full strength by the end.
                    cough = Mathf.Pow(Mathf.Abs(Mathf.Sin(_coughT * Mathf.PI * 5f)), 3f)
                            * (1f - 0.4f * Smooth(_coughT / 0.8f));
                    if (_coughT > 0.8f) { _coughT = -1f; _coughNext = clock + UnityEngine.Random.Range(2.5f, 5f); }
                }
                // At full hunch with no cough, the bend is 9° on the spine, 7° on the chest and 6°
                // on the head. A peak cough adds 6°, 5° and 8°.
                sp.localRotation = Quaternion.Euler((9f + 6f * cough) * w, 0f, 0f) * sp.localRotation;
                ch.localRotation = Quaternion.Euler((7f + 5f * cough) * w, 0f, 0f) * ch.localRotation;
                head.localRotation = Quaternion.Euler((6f + 8f * cough) * w, 0f, 0f) * head.localRotation;
                // The hand keeps hold of the mouth through the hunch.
                Vector3 off = head.position + head.forward * 0.13f - head.up * 0.07f + head.right * 0.02f;
                // Only the right arm is solved, at 0.85 of the hunch weight, so part of the rig's
                // arm still shows.
                Arm(up, sh, el, off, rig.transform.TransformDirection(new Vector3(0.6f, -1f, 0.1f)),
                    _elbowR, w * 0.85f);
            }

            /// <summary>Breathing sway, the cough and the heave on top of the pose.</summary>
            private void Life(ref Pose p, float dt, float clock)
            {
                _nod = 0f;
                // A still body gets a fixed head pitch of 14 and nothing else: no sway, no cough
                // and no heave.
                if (still)
                {
                    p.headPitch = 14f;
                    return;
                }
                if (calm)
                {
                    // A faint 0.35° sway, one cycle about every 4.2 s.
                    p.spine += 0.35f * Mathf.Sin(clock * 1.5f + _seed);
                    return;
                }

                // The normal breathing sway: 1.8° on the spine, about 0.86 cycles a second. The
                // seed shifts its phase.
                p.spine += 1.8f * Mathf.Sin(clock * 5.4f + _seed);

                // The cough: a sharp spasm of spine and head.
                if (coughs && _coughT < 0f && clock >= _coughNext) _coughT = 0f;
                if (_coughT >= 0f)
                {
                    _coughT += dt;
                    float k = Mathf.Pow(Mathf.Abs(Mathf.Sin(_coughT * Mathf.PI * 5f)), 3f)
                              * (1f - 0.4f * Smooth(_coughT / 0.8f));
                    // At the cough's peak, the spine bends 11° more, the torso drops 1.2 cm and
                    // the head nods down 9°.
                    p.spine += 11f * k;
                    p.torso.y -= 0.012f * k;
                    _nod = 9f * k;
                    if (_coughT > 0.8f) { _coughT = -1f; _coughNext = clock + UnityEngine.Random.Range(2.5f, 5f); }
                }

                // The heave: the body puts everything it has into it.
                if (struggles && _heaveT < 0f && clock >= _heaveNext) _heaveT = 0f;
                if (_heaveT >= 0f)
                {
                    _heaveT += dt;
                    float k = Mathf.Sin(Mathf.Clamp01(_heaveT / 0.9f) * Mathf.PI);
                    p.torsoRot.x -= 9f * k;
                    p.torso.y += 0.025f * k;
                    p.spine -= 5f * k;
                    p.handR.z -= 0.28f * k;
                    p.handR.y += LayerThin * k;
                    // The next automatic heave waits 1.8 to 3.4 s after one ends.
                    if (_heaveT > 0.9f) { _heaveT = -1f; _heaveNext = clock + UnityEngine.Random.Range(1.8f, 3.4f); }
                }
            }

            /// <summary>Thigh, knee, ankle, one leg.</summary>
            private static void Leg(Transform torso, Transform hip, Transform knee, Transform ankle,
                                    Vector3 foot, Vector3 pole, Quaternion footRot, Quaternion ankle0,
                                    SwingProceduralRig.PoleMemory mem, float w)
            {
                // The rig's rotations are kept so the solved rotations can be blended over them by
                // w.
                Quaternion h0 = hip.localRotation, k0 = knee.localRotation;
                // The solve runs in the torso's local space, with positions scaled by U. The pole
                // memory for this limb is carried from frame to frame.
                SwingProceduralRig.SolveIK(hip.localPosition * U, torso.InverseTransformPoint(foot) * U,
                    LegUpper, LegLower, torso.InverseTransformDirection(pole), mem,
                    out Quaternion h, out Quaternion k);
                hip.localRotation = Quaternion.Slerp(h0, h, w);
                knee.localRotation = Quaternion.Slerp(k0, k, w);
                // The ankle is set in world space, from the rotation read before the root moved to
                // the pose's foot rotation.
                if (ankle) ankle.rotation = Quaternion.Slerp(ankle0, footRot, w);
            }


            /// <summary>Upper arm, forearm, hand.</summary>
            private static void Arm(Transform ub, Transform sh, Transform el,
                                    Vector3 hand, Vector3 pole, SwingProceduralRig.PoleMemory mem, float w)
            {
                // The same blend as Leg, solved in the upper body's space and with no hand
                // rotation.
                Quaternion s0 = sh.localRotation, e0 = el.localRotation;
                SwingProceduralRig.SolveIK(sh.localPosition * U, ub.InverseTransformPoint(hand) * U,
                    ArmUpper, ArmLower, ub.InverseTransformDirection(pole), mem, out Quaternion s, out Quaternion e);
                sh.localRotation = Quaternion.Slerp(s0, s, w);
                el.localRotation = Quaternion.Slerp(e0, e, w);
            }

            /// <summary>The height of the floor under these feet relative to them,
            /// ignoring rubble and moving bodies, clamped to ±20 cm.</summary>
            private static float FloorDy(Vector3 feet)
            {
                // The ray starts 0.6 above the feet and runs 1.2 down, so it covers 0.6 either
                // side. Layer 2, Unity's Ignore Raycast layer, and triggers are skipped.
                int n = Physics.RaycastNonAlloc(feet + Vector3.up * 0.6f, Vector3.down,
                    _floorHits, 1.2f, ~(1 << 2), QueryTriggerInteraction.Ignore);
                var broken = SwingJewelryStore.Rubble; float top = float.NegativeInfinity;
                for (int i = 0; i < n; i++)
                {
                    Collider c = _floorHits[i].collider;
                    // Colliders attached to a rigidbody are skipped, as is anything under one of
                    // the Rubble transforms.
                    if (c == null || c.attachedRigidbody != null) continue;
                    bool ours = false;
                    for (int j = 0; j < broken.Count && !ours; j++)
                    {
                        ours = broken[j] != null && c.transform.IsChildOf(broken[j]);
                    }
                    // The highest remaining hit wins, so a step under the feet counts above a
                    // floor further down.
                    if (!ours && _floorHits[i].point.y > top) top = _floorHits[i].point.y;
                }
                // With no usable hit, the body stays at the rig's height.
                if (top == float.NegativeInfinity) return 0f;
                // For example, a hit 0.35 above the feet is clamped to 0.2. A hit 0.05 below gives
                // -0.05.
                return Mathf.Clamp(top - feet.y, -0.2f, 0.2f);
            }

            /// <summary>
            /// Shared by every Puppet. Only the first eight hits of a cast are kept.
            /// </summary>
            private static readonly RaycastHit[] _floorHits = new RaycastHit[8];
        }

        /// <summary>
        /// Beat has four values and CallWatch has three, each starting from Idle or Off.
        /// </summary>
        private enum Beat { Idle, Upstairs, Four, After }
        private enum CallWatch { Off, Setting, Playing }
        /// <summary>
        /// Ten fates, numbered from Trapped at 0 in the order shown.
        /// </summary>
        private enum Fate
        {
            Trapped,
            Freed,
            Waiting,
            Sliding,
            Out,
            Lost,
            Pinned,
            Talking,
            Saved,
            Left
        }
    }
}
