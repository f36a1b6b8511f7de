/*
 * Defines the nested enums and data types of SwingBeastRig and builds body measurements for a bear
 * or a wolf. Anatomy.Of returns a freshly filled measurement set. Anatomy.Bind turns that set into
 * a rest pose by writing a position and a rotation for each bone slot into caller-owned arrays,
 * using bone index constants and helpers of the enclosing class. Spec, Leg, Off and Pose hold
 * values only and carry no logic here.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingBeastRig
    {
        /// <summary>
        /// Bear is 0, so a default Kind is Bear; Anatomy.Of takes every value other than Bear,
        /// including out-of-range casts, as the wolf preset.
        /// </summary>
        public enum Kind
        {
            Bear,
            Wolf
        }

        public enum Move
        {
            /// <summary>
            /// None is -1, so the real moves count up from 0 (Hook = 0 through Howl = 12); a
            /// default Move is therefore Hook, not None.
            /// </summary>
            None = -1,
            Hook,
            Cross,
            Rake,
            Maul,
            Rear,
            Drop,
            Slam,
            Snap,
            Snap2,
            Hold,
            Lunge,
            Roll,
            Howl
        }

        public enum Do
        {
            Stand,
            Sit,
            Lie,
            Sleep,
            Rear,
            Dig,
            Drink,
            Howl,
            Swim,
            Eat,
            Bow,
            Scratch
        }

        /// <summary>
        /// Vectors are rig-space points or offsets and floats are lengths, a mass or angles;
        /// NeckPitch and TailDroop are degrees, as their use below shows.
        /// </summary>
        public sealed class Anatomy
        {
            public Kind kind;
            public bool plantigrade;
            public float kg;

            public Vector3 S0;
            public Vector3 H0;
            public Vector3 ST;

            public Vector3 GH;
            public Vector3 HJ;

            public Vector3 PawF;
            public Vector3 PawH;
            public float Hum;
            public float Rad;
            public float Mc;
            public float ToeF;
            public float Fem;
            public float Tib;
            public float Mt;
            public float ToeH;
            public float Pad;

            public float PhiF;
            public float PhiH;
            public float PushF;
            public float PushH;
            public float FoldF;
            public float FoldH;

            public Vector3 NB;
            public float NeckLen;
            public float NeckPitch;
            public float HeadPitch;
            public float HeadLen;
            public Vector3 Hinge;
            public Vector3 Ear;
            public Vector3 Eye;

            public Vector3 TailP;
            public float TailLen;
            public float TailDroop;
            public float Hump;
            public float ToeInF;
            public float ToeInH;
            public float Top;

            /// <summary>
            /// Distance between the shoulder anchor S0 and the hip anchor H0; for the bear the
            /// difference (0, .02, .88) gives about .880, and for the wolf it is .60.
            /// </summary>
            public float Girdle
            {
                get { return (S0 - H0).magnitude; }
            }

            public float HipH
            {
                // Height of the hip joint: hip anchor height plus the joint's vertical offset,
                // e.g. bear .76 + (−.05) = .71, wolf .60 + (−.05) = .55.
                get { return H0.y + HJ.y; }
            }

            /// <summary>
            /// Each call allocates a new Anatomy, so callers can change the returned values without
            /// touching other instances.
            /// </summary>
            public static Anatomy Of(Kind k)
            {
                Anatomy a = new Anatomy
                {
                    kind = k
                };

                if (k == Kind.Bear)
                {
                    a.plantigrade = true;
                    a.kg = 280f;
                    a.S0 = new Vector3(0f, .78f, .42f);
                    a.H0 = new Vector3(0f, .76f, -.46f);
                    a.ST = new Vector3(.10f, .18f, -.10f);
                    a.GH = new Vector3(.13f, -.12f, .08f);
                    a.HJ = new Vector3(.13f, -.05f, -.04f);
                    a.PawF = new Vector3(.17f, 0f, .64f);
                    a.PawH = new Vector3(.16f, 0f, -.30f);
                    a.Hum = .33f;
                    a.Rad = .30f;
                    a.Mc = .12f;
                    a.ToeF = .075f;
                    a.Fem = .38f;
                    a.Tib = .32f;
                    a.Mt = .20f;
                    a.ToeH = .06f;
                    a.Pad = .03f;
                    a.PhiF = 8f;
                    a.PhiH = 4f;
                    a.PushF = 42f;
                    a.PushH = 36f;
                    a.FoldF = 108f;
                    a.FoldH = 78f;
                    a.NB = new Vector3(0f, .04f, .22f);
                    a.NeckLen = .30f;
                    a.NeckPitch = 2f;
                    a.HeadPitch = -12f;
                    a.HeadLen = .22f;
                    a.Hinge = new Vector3(0f, -.07f, .07f);
                    a.Ear = new Vector3(.095f, .12f, 0f);
                    a.Eye = new Vector3(.062f, .06f, .16f);
                    a.TailP = new Vector3(0f, .07f, -.25f);
                    a.TailLen = .13f;
                    a.TailDroop = -35f;
                    a.Hump = .035f;
                    a.ToeInF = 14f;
                    a.ToeInH = 6f;
                    a.Top = .37f;
                }
                else
                {
                    a.plantigrade = false;
                    a.kg = 40f;
                    a.S0 = new Vector3(0f, .60f, .30f);
                    a.H0 = new Vector3(0f, .60f, -.30f);
                    a.ST = new Vector3(.05f, .13f, -.07f);
                    a.GH = new Vector3(.07f, -.12f, .07f);
                    a.HJ = new Vector3(.07f, -.05f, -.04f);
                    a.PawF = new Vector3(.07f, 0f, .38f);
                    a.PawH = new Vector3(.07f, 0f, -.40f);
                    a.Hum = .18f;
                    a.Rad = .22f;
                    a.Mc = .085f;
                    a.ToeF = .06f;
                    a.Fem = .22f;
                    a.Tib = .24f;
                    a.Mt = .15f;
                    a.ToeH = .055f;
                    a.Pad = .02f;
                    a.PhiF = 78f;
                    a.PhiH = 68f;
                    a.PushF = 55f;
                    a.PushH = 48f;
                    a.FoldF = 150f;
                    a.FoldH = 106f;
                    a.NB = new Vector3(0f, .07f, .13f);
                    a.NeckLen = .24f;
                    a.NeckPitch = 30f;
                    a.HeadPitch = -4f;
                    a.HeadLen = .31f;
                    a.Hinge = new Vector3(0f, -.045f, .045f);
                    a.Ear = new Vector3(.058f, .084f, -.006f);
                    a.Eye = new Vector3(.042f, .038f, .11f);
                    a.TailP = new Vector3(0f, .03f, -.12f);
                    a.TailLen = .42f;
                    a.TailDroop = -62f;
                    a.Hump = .012f;
                    a.ToeInF = 2f;
                    a.ToeInH = 0f;
                    a.Top = .20f;
                }

                return a;
            }

            /// <summary>
            /// p and q must each hold at least Count entries; the leg chains below also assume
            /// their bone slots are consecutive.
            /// </summary>
            public void Bind(Vector3[] p, Quaternion[] q)
            {
                Quaternion idq = Quaternion.identity;
                int i;

                // Clearing every slot first means any slot not written below keeps a zero position
                // and an identity rotation; Head, Jaw and the ear bones get positions only, so
                // their rotations stay identity.
                for (i = 0; i < Count; i++)
                {
                    p[i] = Vector3.zero;
                    q[i] = idq;
                }

                p[Core] = (S0 + H0) * .5f;
                p[Haunch] = H0;
                p[Chest] = S0;

                // Spine bones 1 to 5 sit evenly between hip and shoulder at fractions i/6; for the
                // bear, i = 3 lands at (0, .77, −.02). Entry 0 of SpineBones is not placed by this
                // loop.
                for (i = 1; i < 6; i++)
                {
                    p[SpineBones[i]] = Vector3.Lerp(H0, S0, i / 6f);
                }

                {
                    Vector3 b = S0 + NB;
                    // Neck bones lie on one straight line from S0 + NB at 0, 1/3 and 2/3 of
                    // NeckLen, with the head at full length, and all share the base rotation; for
                    // the wolf, pitch 30 gives d ≈ (0, .5, .866), base (0, .67, .43) and head ≈
                    // (0, .79, .638).
                    Vector3 d = NeckDir(NeckPitch);
                    p[Nk0] = b;
                    q[Nk0] = LegRot(d, Vector3.right);
                    p[NeckM] = b + d * (NeckLen / 3f);
                    q[NeckM] = q[Nk0];
                    p[Nk2] = b + d * (NeckLen * 2f / 3f);
                    q[Nk2] = q[Nk0];
                    p[Head] = b + d * NeckLen;
                    p[Jaw] = p[Head] + Hinge;
                    p[ErL] = p[Head] + Mirror(Ear, -1);
                    p[ErR] = p[Head] + Ear;
                }

                // sd is −1 for the left side and +1 for the right; it picks the index base and is
                // passed to Mirror with each side offset.
                for (int sd = -1; sd <= 1; sd += 2)
                {
                    int sc = sd < 0 ? ScapL : ScapR;
                    Vector3 ts = S0 + Mirror(ST, sd);
                    Vector3 sh = S0 + Mirror(GH, sd);
                    p[sc] = ts;
                    Vector3 sd2 = sh - ts;
                    // The scapula bone points from its top at ts toward the shoulder joint sh,
                    // while the limb below it hangs straight down with one shared downward
                    // rotation.
                    q[sc] = LegRot(sd2.normalized, Vector3.right);
                    Quaternion lq = LegRot(Vector3.down, Vector3.right);
                    p[sc + 1] = sh;
                    // Front limb joints stack straight down from the shoulder at cumulative Hum,
                    // Rad and Mc, so ScapL and ScapR must each be followed by four consecutive
                    // slots.
                    p[sc + 2] = sh + Vector3.down * Hum;
                    p[sc + 3] = sh + Vector3.down * (Hum + Rad);
                    p[sc + 4] = sh + Vector3.down * (Hum + Rad + Mc);
                    q[sc + 1] = q[sc + 2] = q[sc + 3] = q[sc + 4] = lq;

                    int f = sd < 0 ? FemL : FemR;
                    // The hind chain starts at the hip joint and uses the three following slots at
                    // cumulative Fem, Tib and Mt; for the wolf the hip is at y .55 and the next
                    // joint at .33. ToeF, ToeH and Pad are not used in this pose.
                    Vector3 hj = H0 + Mirror(HJ, sd);
                    p[f] = hj;
                    p[f + 1] = hj + Vector3.down * Fem;
                    p[f + 2] = hj + Vector3.down * (Fem + Tib);
                    p[f + 3] = hj + Vector3.down * (Fem + Tib + Mt);
                    q[f] = q[f + 1] = q[f + 2] = q[f + 3] = lq;
                }

                {
                    Vector3 tb = H0 + TailP;
                    // The tail base sits at H0 + TailP, and all six bones share one rotation,
                    // spaced TailLen/6 apart, so the last one stops at 5/6 of TailLen.
                    Quaternion r0 = TailRot0(TailDroop);
                    Vector3 d = r0 * Vector3.forward;
                    for (i = 0; i < 6; i++)
                    {
                        p[Tail0 + i] = tb + d * (TailLen * i / 6f);
                        q[Tail0 + i] = r0;
                    }
                }
            }

            /// <summary>
            /// Unit direction in the Y–Z plane, raised pitchUp degrees above +Z: 0 gives (0, 0, 1)
            /// and 90 gives (0, 1, 0).
            /// </summary>
            public static Vector3 NeckDir(float pitchUp)
            {
                return new Vector3(0f, Mathf.Sin(pitchUp * Mathf.Deg2Rad), Mathf.Cos(pitchUp * Mathf.Deg2Rad));
            }

            /// <summary>
            /// Starts facing −Z, then turns about world X; in Unity's rotation sense a positive
            /// angle lifts that backward direction, so the bear's −35 gives a forward axis of about
            /// (0, −.574, −.819) and the wolf's −62 about (0, −.883, −.469).
            /// </summary>
            public static Quaternion TailRot0(float pitchUp)
            {
                return Quaternion.AngleAxis(pitchUp, Vector3.right) * Quaternion.LookRotation(Vector3.back, Vector3.up);
            }
        }

        /// <summary>
        /// Holds values only; contacts is a reference field and stays null until assigned.
        /// </summary>
        public sealed class Spec
        {
            public float wind;
            public float hit;
            public float hold;
            public float end;
            public float cancel;
            public float[] contacts;
            public bool ground;
            public bool held;
        }

        /// <summary>
        /// Leg is a value type, so each copy of a Leg is independent of the one it came from.
        /// </summary>
        struct Leg
        {
            public float ground;
            public Vector3 home;
            public Vector3 free;
            public float phi;
            public float phiK;
            public float curl;
            public float floor;
        }

        /// <summary>
        /// Off is a struct, so a new Off starts with every offset at zero.
        /// </summary>
        struct Off
        {
            public Vector3 chest;
            public float hipY;
            public float hipZ;
            public float roll;
            public float bend;
            public float neckP;
            public float neckY;
            public float headP;
            public float headY;
            public float headR;
            public float jaw;
            public float quick;
            public float ears;
            public float arch;
            public float braceZ;
            public float shakeY;
            public float shakeR;
            public float tailUp;
        }

        /// <summary>
        /// Pose holds its four Leg values inline, so assigning a Pose copies all four legs along
        /// with the body angles.
        /// </summary>
        struct Pose
        {
            public float hipY;
            public float hipZ;
            public float chestY;
            public float chestZ;
            public float roll;
            public float bend;
            public float arch;
            public float neckPitch;
            public float neckYaw;
            public float headPitch;
            public float headRoll;
            public float jaw;
            public float ears;
            public float tailUp;
            public float tailSide;
            public float tailCurl;
            public float gait;
            public float ride;
            public Leg l0;
            public Leg l1;
            public Leg l2;
            public Leg l3;
        }
    }
}
