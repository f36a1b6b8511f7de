/*
 * Holds the giant's nested helper types. These are a hold scorer for the ape swing, capsule
 * providers for head jaws and a mega body, data structs and enums for moves, holds and wall leaps,
 * and small MonoBehaviours that forward Unity FixedUpdate and LateUpdate calls into the giant.
 * Weigh scores one candidate hold and keeps the best near and far hits in b0 and bFar. The
 * forwarding components rely on DefaultExecutionOrder so that giant steps run before default
 * scripts (-310, -300) or after them (155, 300, 31000, 32000).
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        private enum CatMv { None, Swipe, Pin, Bite, Pounce, Jump, Land, Pivot, Roar }

        private sealed partial class HoldSearch
        {
            internal void Weigh(Vector3 at, Vector3 n, ApeHoldKind kind, int id)

            {
            Vector3 a = at - from;
            float len = a.magnitude;
            // When laid, a hold is rejected if it lies farther than ApeLineMost*hang from a point
            // 0.25*ApeS above bodyAt, or lower than bodyAt plus 0.08*hang. Otherwise it is
            // rejected if it is beyond reach (unless across), closer than 0.05, or below minY.
            if (giant._apeLaidK ? Vector3.Distance(at, bodyAt + Vector3.up * (0.25f * giant.ApeS)) > ApeLineMost * hang || at.y < bodyAt.y + 0.08f * hang
                : (!giant._apeAcrossK && len > reach || len < 0.05f || at.y < minY))
                return;
            // Holds whose ApeHoldTakes is under 1.6 times ApeKg are skipped, so weak holds never
            // reach scoring.
            if (ApeHoldTakes(kind) < 1.6f * giant.ApeKg)
                return;
            Vector3 down = FlatV(a);
            float dh = down.magnitude;
            // fwd is the cosine between the flat offset and ahead, and is 0 when the hold is
            // within 1e-3 horizontally. Ground starts need at least SwallowFor, while airborne
            // starts accept down to -0.25, so holds slightly behind still count.
            float fwd = dh > 1e-3f ? Vector3.Dot(down / dh, ahead) : 0f;
            if (fwd < (fromGround ? SwallowFor : -0.25f))
                return;
            float ct = Vector3.Dot((at - aim.origin).normalized, aim.direction);
            // Lateral offset as a fraction of reach; its sign flips when this.side is 0.
            float side = Vector3.Dot(down, right) / reach * (this.side == 0 ? -1f : 1f);
            float up = (at.y - from.y) / reach;
            // Ledge gets AimHold, Face gets 0, Sign and Tree get 0.25, and every other kind gets
            // 0.3.
            float bonus = kind == ApeHoldKind.Sign ? 0.25f : kind == ApeHoldKind.Ledge ? AimHold : kind == ApeHoldKind.Face ? 0f : kind == ApeHoldKind.Tree ? 0.25f : 0.3f;
            string capped = null;
            bool beyond = false;
            float sc;
            if (fromGround)
                sc = BwFat * ct + SpinCatch * fwd * (dh / reach) + 0.1f * up + 0.25f * side + bonus - 0.25f * (len / reach);
            else
            {
                // ahd runs from the body to the point ApeStandOff off the surface along n;
                // ahl/hang is the line ratio checked against the limits below.
                Vector3 ahd = at + n * giant.ApeStandOff - bodyAt;
                float ahl = ahd.magnitude;
                if (ApeHoldTalk && giant._apeAcrossK)
                    giant._apeTalkFace += $" [across {Vector3.Dot(at - bodyAt, ahead):0.0} m ahead {at.y - bodyAt.y:0.0} up: line {ahl / hang:0.00}]";
                if (ahl > (giant._apeAcrossK ? 1.6f : ApeLineMost) * hang)
                    return;
                // Far candidates are still scored in full but are stored only in bFar.
                beyond = ahl > ApeFarMost * hang;
                float spd = vm > 2f && ahl > 1e-3f ? Vector3.Dot(vel / vm, ahd / ahl) : 0f;
                // Moving toward the hold (negative spd) costs fully, while moving away costs at
                // 0.3 weight, e.g. spd -0.5 gives depth 0.5 and spd 0.5 gives 0.15.
                float depth = spd < 0f ? -spd : 0.3f * spd;
                // The street height is sampled in U-scaled coordinates and divided by U to return
                // to local units.
                float tc = SwingCityBoxes.StreetSurfaceHeightAt(at.x * U, at.z * U) / U;
                float below = Mathf.Clamp(at.y - tc - giant.ApeClear, 0.3f * hang, hang);
                // Grows as clearance above street plus ApeClear drops under 0.95*hang, capped at
                // PlungePullG; a clearance of 0.35*hang gives 0.6/0.6 = 1 before the cap.
                float lower = Mathf.Clamp((0.95f * hang - (at.y - tc - giant.ApeClear)) / (0.6f * hang), 0f, PlungePullG);
                bool occ = Physics.Linecast(bodyAt + Vector3.up * (0.1f * giant.ApeS), at + n * giant.ApeStandOff - Vector3.up * (SpinCatch * Mathf.Min(ahl, below)), mask, QueryTriggerInteraction.Ignore);
                // A blocked far hold is dropped, while a blocked near hold only loses RoomHeadroom
                // in the score.
                if (occ && beyond)
                    return;
                float KE = 0.5f * giant.ApeSwingCap * giant.ApeSwingCap;
                float LE = 0.5f * vm * vm * (1f - spd * spd) + gSw * (bodyAt.y - (at.y - Mathf.Min(ahl, below)));
                // KE is capped by the potential energy of an ApeArcMost-degree arc of radius
                // below, while LE adds the cross-line kinetic energy to the drop under the line.
                KE = Mathf.Min(KE, gSw * below * (1f - Mathf.Cos(ApeArcMost * Mathf.Deg2Rad)));
                // Rises with LE/KE up to 1, then falls once LE passes ApeLineMost*KE and reaches 0
                // at (ApeLineMost+0.5)*KE; LE = 0.5*KE gives 0.5.
                float stretch = Mathf.Clamp01(LE / KE) - Mathf.Clamp01((LE - ApeLineMost * KE) / (0.5f * KE));
                // Penalizes a line shorter than 0.9*hang, longer than hang, longer than below,
                // and, at weight 2, longer than ApeLineMost*hang.
                float short_ = SpinCatch * Mathf.Max(0f, 0.9f * hang - ahl) / hang + 0.3f * Mathf.Max(0f, ahl - hang) / hang
                             + 0.5f * Mathf.Clamp((ahl - below) / (AimHold * hang), 0f, 2f) + 2f * Mathf.Max(0f, ahl - ApeLineMost * hang) / hang;
                float pull = Mathf.Atan2(at.y - from.y, Mathf.Max(0.001f, dh)) * Mathf.Rad2Deg;
                float vp = vm > 2f ? Mathf.Asin(Mathf.Clamp(vel.y / vm, -1f, 1f)) * Mathf.Rad2Deg : 0f;
                float flare = Mathf.Clamp(50f + Mathf.Min(0f, vp), -15f, 50f);
                // flare is 50 degrees minus any descent angle, clamped to -15..50. Falling at 30
                // degrees gives flare 20, so a 45 degree pull scores 1 - 25/50 = 0.5. When laid,
                // the score is always 1.
                float aim = giant._apeLaidK ? 1f : 1f - Mathf.Clamp01(Mathf.Abs(pull - flare) / 50f);
                // Faces and ledges whose normal points back against ahead by more than 0.35 in
                // cosine are penalized.
                float room = kind == ApeHoldKind.Face || kind == ApeHoldKind.Ledge ? Mathf.Max(0f, -Vector3.Dot(n, ahead) - 0.35f) : 0f;
                float line = ahl > 1e-3f ? Mathf.Acos(Mathf.Clamp(ahd.y / ahl, -1f, 1f)) * Mathf.Rad2Deg : 0f;
                // line is the angle of ahd from vertical, and mega peaks when it matches 80
                // (laid), 72 (speed over 6) or 45, falling to 0 at MegaLine degrees away.
                float mega = 1f - Mathf.Clamp01(Mathf.Abs(line - (giant._apeLaidK ? 80f : vm > 6f ? 72f : 45f)) / MegaLine);
                if (giant._apeLaidK && vm <= 6f)
                    bonus += 0.25f;
                float strideAt = 0f;
                if (giant._apeStrideOn && giant._apeStrideGap > 9f && !giant._apeAcrossK)
                {
                    float hAlong = Vector3.Dot(at - bodyAt, giant._apeStrideAlong);
                    float gap = giant._apeStrideEnd - Vector3.Dot(bodyAt - giant._apeStrideFrom, giant._apeStrideAlong);
                    float KE2 = Mathf.Min(LE + 0.2f * KE, KE);
                    // cn estimates the cosine of the swing angle from energy, so along2 predicts
                    // how far along the stride the swing carries.
                    float cn = Mathf.Clamp(1f - KE2 / (gSw * below), -0.2f, 1f);
                    float along2 = hAlong + below * Mathf.Sqrt(1f - cn * cn);
                    float have = gap - along2;
                    // Skipped when the hold is past gap+1, within 0.12*hang of the gap end, or
                    // when the predicted reach overshoots gap plus _apeStrideGap minus
                    // Oswald*hang.
                    if (!(hAlong > gap + 1f) && !(gap - hAlong < 0.12f * hang) && !(along2 >= gap + giant._apeStrideGap - Oswald * hang))
                    {
                        // A margin under 0.6*hang costs up to 0.9 (full at 0.35*hang), while a
                        // margin between Oswald*hang and ApeFlipFor*hang earns 0.3.
                        if (have < 0.6f * hang)
                            strideAt = -0.9f * Mathf.Clamp01((0.6f * hang - have) / (0.25f * hang));
                        else if (have > Oswald * hang && have < ApeFlipFor * hang)
                            strideAt = 0.3f;
                    }
                }
                // Across attempts get a flat +1, so they outrank ordinary candidates of similar
                // quality.
                sc = ct + SpinCatch * fwd * (dh / reach) + 0.35f * aim + 0.25f * side + bonus + 0.2f * mega + 0.6f * stretch
                   - lower + strideAt - 0.6f * depth - short_ - RoomHeadroom * room + (giant._apeAcrossK ? 1f : 0f) - (occ ? RoomHeadroom : 0f);
                if (ApeHoldTalk)
                    capped = $"{kind}{(giant._apeAcrossK ? " across" : giant._apeLaidK ? " laid" : "")} {Vector3.Dot(at - bodyAt, ahead):0.0} m ahead {at.y - bodyAt.y:0.0} up, line {ahl / hang:0.00} hang {line:0} deg, lineUse {below:0.0}, eHold {LE:0} of {KE:0} | aim {ct:0.00} ahead {SpinCatch * fwd * (dh / reach):0.00} elev {0.35f * aim:0.00} side {0.25f * side:0.00} bonus {bonus:0.00} phi {0.2f * mega:0.00} arc {0.6f * stretch:0.00} short {-lower:0.00} stride {strideAt:0.00} (end {(giant._apeStrideOn ? giant._apeStrideEnd - Vector3.Dot(bodyAt - giant._apeStrideFrom, giant._apeStrideAlong) : -1f):0} gap {(giant._apeStrideOn ? giant._apeStrideGap : -1f):0}) radial {-0.6f * depth:0.00} len {-short_:0.00} back {-1.5f * room:0.00} = {sc:0.00}";
            }
            if (beyond)
            {
                if (sc > bFar.score) { bFar.at = at; bFar.n = n; bFar.kind = kind; bFar.id = id; bFar.score = sc; bFar.across = true; anyFar = true; if (ApeHoldTalk) giant._apeTalkFar = capped; }
                return;
            }
            // Only a strictly higher score replaces the kept hold, so on ties the first candidate
            // weighed wins.
            if (sc > b0.score) { b0.at = at; b0.n = n; b0.kind = kind; b0.id = id; b0.score = sc; b0.across = giant._apeAcrossK; any = true; if (ApeHoldTalk) giant._apeTalk = capped; }
            }

            /// <summary>
            /// Casts 10 units back toward the wall from 4 units out along fn, keeping only steep
            /// hits (|normal.y| &lt;= SwallowFor). If that fails and lowY is below -2, it retries
            /// from lowY lower.
            /// </summary>
            internal bool ProbeFace(float t, out RaycastHit ft, ref SwingApexGiant.FaceLine a)
            {
                 return Physics.Raycast(a.lineP + a.along * t + a.fn * 4f, -a.fn, out ft, 10f, mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(ft.normal.y) <= SwallowFor
                    || a.lowY < -2f && Physics.Raycast(a.lineP + a.along * t + a.fn * 4f + Vector3.up * a.lowY, -a.fn, out ft, 10f, mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(ft.normal.y) <= SwallowFor;
            }
        }

        private sealed class HeadJawsPart
        {
            public SwingApexGiant giant;
            public Body b;
            public SwingGoreBody g;
            public int head;
            public float k;

            /// <summary>
            /// Returns false when the giant's body is no longer b, g is gone, or head is negative.
            /// Otherwise it spans head node to Jaws with radius from plan R; if they coincide, the
            /// far end is put 2r ahead along Forward.
            /// </summary>
            internal bool Capsule(out Vector3 a, out Vector3 m, out float r)
            {
                a = m = Vector3.zero;
                r = 0f;
                if (!object.ReferenceEquals(giant._body, b) || g.Gone || head < 0)
                    return false;
                a = g.Nodes[head];
                m = b.Jaws;
                r = Oswald * g.plan.R[head] / U * k;
                if ((m - a).sqrMagnitude < 0.0001f)
                    m = a + b.Forward * (2f * r);
                return true;
            }
        }

        private sealed class MegaCapsule
        {
            public bool jaw;
            public SwingApexGiant giant;
            public Vector3 a, b;
            public float r;
            public SharkBody sb;

            /// <summary>
            /// Outputs are always filled, but the result is true only while sb is the giant's body.
            /// _mgJaw = 30 gives gape 0.5, which lowers end b by 0.175 and widens r by 0.11 before
            /// MegaScale.
            /// </summary>
            internal bool Capsule(out Vector3 pa, out Vector3 pb, out float pr)
            {
                float gape = jaw ? Mathf.Clamp01(giant._mgJaw / 60f) : 0f;
                float thrust = jaw ? Mathf.Clamp01(giant._mgOut) : 0f;
                pa = giant.MegaAt(a);
                pb = giant.MegaAt(b + new Vector3(0f, -0.35f * gape, 0.3f * thrust));
                pr = (r + 0.22f * gape) * MegaScale;
                return object.ReferenceEquals(giant._body, sb);
            }
        }

        private struct kq
        {
            public float g, cR, uNow, ramp;
            public Vector3 gv;
            public float mu;
            public bool steer;
            public Vector3 wish;
            public bool faceK;
            public float stand, faceAt;
            public Vector3 fn;
            public float kW, cW;
        }

        private struct FaceLine { public Vector3 lineP, along, fn; public float lowY; }

        private enum ApeHoldKind { Face, Ledge, Corner, Lamp, Sign, Tree, Mast, Smooth, Clew, Forearm, Pole }

        private struct ApeHoldAt { public Vector3 at, n; public ApeHoldKind kind; public int id; public float score; public bool across; }

        public enum CrocDo { None, Snap, Lunge, Burst, Roll, Jump }

        private enum ElDo { Free, Stomp, Gore, Whip, Grab, Hold, Fling, Heave, Build, Charge, Trumpet, Stagger }

        private enum Mark { None, Civ, Man, Actor, Car, Animal, Rival }

        private enum MegaDo { Swim, Dip, Rise }

        public enum MegaFxKind { Leave, Breach, Enter, Crash, BedStrike, Bite, Thrash, Ram }

        private enum MgDo { None, Bite, Thrash }

        private enum Phase { Man, Growing, Giant, Shrinking, None, Off }

        private struct Plume { public Vector3 p, v, w; public Quaternion r; public float t, life, size, seed; public bool down; }

        public enum View { Third, Wide, First }

        public enum Wall { Vault, Mantle, RunUp, TicTac, LedgeCatch, AutoLeap, BarHang, Rope, Zip, FreeWallRun, WallJump, Climb, Gather, KeyboardEscape, Regrab, KickOff, RoofMantle, WebWallRun, WindowClimb }

        private struct HeldBlow { public Body body; public Form form; public float at; public System.Action blow; }

        public struct WallLeapInfo
        {
            public string form;
            public bool clinging, gathering, leaping;
            public float since;
            public Vector3 facePoint, faceNormal, dir;
            public float spin, spinFromYaw, spinDelta, landedAt;
            public bool landedOnFace;
            public int chain;
            public float strength;
            public bool ricochet;
            public float squash, yawOff, side;
        }
    }

    [UnityEngine.DefaultExecutionOrder(300)]
    internal sealed class SwingApexGiantAirRagHooks : MonoBehaviour { public SwingApexGiant giant;
        private void FixedUpdate() { if (giant != null) giant.AirRagFixed(); }
        private void LateUpdate() { if (giant != null) giant.AirRagAfter(); }
    }

    [UnityEngine.DefaultExecutionOrder(155)]
    public sealed class SwingBodyWorldStep : MonoBehaviour
    {
        /// <summary>
        /// Runs after scene load and creates one hidden, persistent object with the step and late
        /// components, unless a SwingBodyWorldStep already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot()
        {
            if (Object.FindAnyObjectByType<SwingBodyWorldStep>() != null) return;
            UnityEngine.GameObject g = new UnityEngine.GameObject("~SwingBodyWorld") { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(g); g.AddComponent<SwingBodyWorldStep>(); g.AddComponent<SwingBodyWorldLate>();
        }
        /// <summary>
        /// Acts on SwingApexGiant.Live each physics step and does nothing while it is null.
        /// </summary>
        private void FixedUpdate() { SwingApexGiant g = SwingApexGiant.Live; if (g != null) g.BodyWorldFixed(Time.fixedDeltaTime); }
    }

    [DefaultExecutionOrder(31000)] public sealed class SwingBodyWorldLate : MonoBehaviour
    {
        private void LateUpdate() { SwingApexGiant g = SwingApexGiant.Live; if (g != null) g.BodyWorldLate(); }
        /// <summary>
        /// Order 31000 places BodyWorldFixedLate after most FixedUpdate work, following
        /// BodyWorldFixed at 155.
        /// </summary>
        private void FixedUpdate() { SwingApexGiant g = SwingApexGiant.Live; if (g != null) g.BodyWorldFixedLate(); }
    }

    [UnityEngine.DefaultExecutionOrder(-310)]
    internal sealed class SwingApexGiantCatEarly : UnityEngine.MonoBehaviour { public SwingApexGiant giant; private void FixedUpdate() { if (giant != null) giant.CatEarly(); } }

    /// <summary>
    /// Order -300 runs FeelEarly just after CatEarly at -310 and before default-order scripts.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(-300)]
    internal sealed class SwingApexGiantEarly : UnityEngine.MonoBehaviour { public SwingApexGiant giant; private void FixedUpdate() { if (giant != null) giant.FeelEarly(); } }

    [DefaultExecutionOrder(32000)] internal sealed class SwingApexGiantLate : MonoBehaviour { public SwingApexGiant giant; private void LateUpdate() { if (giant != null) giant.FeelLate(); } }
}
