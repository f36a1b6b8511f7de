/*
 * Computes per-frame pose contributions for a four-legged rig that switches between bear and wolf
 * tuning: a spine bow, an airborne leg tuck, and a set of attack moves. Sets polls each move's two
 * timer slots through On, which turns elapsed time into a normalized progress u and a cut fade c,
 * then calls the matching pose method. Pose methods write foreleg targets through Take, which
 * blends toward them by weight, so a later call on the same leg overrides an earlier one. Off
 * fields mostly accumulate by addition, while jaw, quick and ears keep the largest value. Back
 * combines gait weights, leg loads, move weights and a look target into pitch and yaw, then drives
 * _spine through Bow, Breathe and Solve in that order.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingBeastRig
    {
        /// <summary>
        /// Converts a quaternion into axis times angle in degrees. Example: 90 degrees about y, q =
        /// (0, 0.7071, 0, 0.7071), gives sinH 0.7071 and angDeg 2·45 = 90, so the result is (0, 90,
        /// 0).
        /// </summary>
        private static Vector3 BeastRotVec(Quaternion q)
        {
            // q and -q are the same rotation; forcing w >= 0 keeps the angle within 0..180
            // degrees, so the shorter way round is returned.
            if (q.w < 0) { q.x = -q.x; q.y = -q.y; q.z = -q.z; q.w = -q.w; }
            float sinH = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
            // Near identity the axis is undefined and the division below would blow up, so zero is
            // returned instead.
            if (sinH < 1e-7f) return Vector3.zero;
            float angDeg = 2f * Mathf.Atan2(sinH, q.w) * Mathf.Rad2Deg;
            return new Vector3(q.x, q.y, q.z) * (angDeg / sinH);
        }
        /// <summary>
        /// Sets up the spine spring for the current kind, builds bend targets in pitch and yaw, and
        /// solves the spine between the hip and chest frames for this step.
        /// </summary>
        private void Back(float dt, float arch, float iw, float tw, float gw, float stance,
            float v, float cycleM, float br, Vector3 hipW, Quaternion qH, Vector3 chestW, Quaternion qC)
        {
            bool bear = a.kind == Kind.Bear;
            _spine.k = _kSpine;
            // Dividing by sqrt(size) lowers the spring frequency for larger bodies; for example,
            // size 4 halves the wolf's 3 Hz to 1.5 Hz.
            _spine.hz = (bear ? 2.1f : 3f) / Mathf.Sqrt(size);
            _spine.zeta = bear ? 0.6f : 0.5f;
            _spine.stiffA = bear ? 0.65f : 0.7f; _spine.stiffB = 1f;
            // Gait phase in radians: one stride cycle of length cycleM maps to 2π. The Max guards
            // against division by a zero cycle length.
            float ph = 2f * Mathf.PI * v / Mathf.Max(0.001f, cycleM);
            // Spine lag at the stride frequency, turned back into a fraction of a cycle; sk1 uses
            // the doubled frequency and divides by 4π so its lag is also in full-cycle units.
            float sk = SpineLag(ph, out float ampFund) / (2f * Mathf.PI);
            float sk1 = SpineLag(2f * ph, out float ampHalf) / (4f * Mathf.PI);
            // Clamping the amplitude to 0.4..1.6 bounds the inverse gain to 0.625..2.5, so the
            // compensation cannot explode near a response null.
            float invF = 1f / Mathf.Clamp(ampFund, 0.4f, 1.6f);
            float invH = 1f / Mathf.Clamp(ampHalf, 0.4f, 1.6f);
            float k = _going;
            // The trot and pace weights share (1 - gw) and both vanish when gw is 1. Example: tw
            // 0.25 and gw 0.2 give trot 0.6 and pace 0.2.
            float trot = (1f - tw) * (1f - gw), pace = tw * (1f - gw);
            // Each move weight from _we is scaled by iw, so iw = 0 silences every move term in the
            // pitch and yaw sums below.
            float extScap = _we[1] * iw, extHand = (_we[2] + _we[9]) * iw, finishW = _we[3] * iw;
            float startW = _we[4] * iw, hum2 = _we[11] * iw, startHand = _we[5] * iw, nodW = _we[7] * iw;
            float lickW = _we[8] * iw, scap2 = _we[10] * iw;
            // The sway runs on the gait phase, shifted by the spine lag plus a fixed tenth of a
            // cycle.
            float sway = Mathf.Sin(2f * Mathf.PI * (_phase + sk + 0.1f));
            // Half the summed load of all four legs, sampled at the half-cycle lag, is compared
            // below with 1.273·stance to make the pace pitch term.
            float load = 0.5f * (LoadAt(0, sk1, stance) + LoadAt(1, sk1, stance)
                               + LoadAt(2, sk1, stance) + LoadAt(3, sk1, stance));
            float backK = bear ? BearBackK : WolfBackK;
            // Pitch is built from a gw-scaled sway term, a pace load term, a trot term, each
            // move's fixed lean, a lick wobble at twice the _paddle rate, and the caller's arch.
            // The trot term is full while v/size <= 0.5 and gone once v/size >= 1.5.
            float dPitch =
                k * gw * (bear ? 0.014f + 0.026f * sway * invF * backK : 0.0125f + 0.016f * sway * invF * backK)
                - (bear ? 0.005f : 0.008f) * k * pace * (load - 1.273f * stance) * invH * backK
                - (bear ? 0.012f : 0.006f) * k * trot * Mathf.Clamp01(1.5f - v / size)
                + (bear ? 0.04f : 0.022f) * extScap - 0.008f * nodW
                + 0.01f * extHand + (bear ? 0.03f : -0.03f) * finishW
                - (bear ? 0.015f : 0.008f) * startW
                - (bear ? 0.01f : 0.008f) * hum2 - (bear ? 0.03f : 0.035f) * scap2
                + (bear ? 0.02f : 0.015f) * startHand + 0.006f * Mathf.Cos(4f * Mathf.PI * _paddle) * lickW
                + arch;
            float dYaw = 0f;
            if (bear)
            {
                // Half of legs 1+3 minus legs 0+2 gives a diagonal load imbalance, which the bear
                // turns into yaw during trot and, at half strength, during pace.
                float diag = 0.5f * (LoadAt(1, sk, stance) + LoadAt(3, sk, stance)
                    - (LoadAt(0, sk, stance) + LoadAt(2, sk, stance)));
                dYaw += 0.02f * k * (trot + 0.5f * pace) * diag * invF * backK
                     - 0.02f * Mathf.Sin(_sway) * hum2;
            }
            else
            {
                dYaw += 0.01f * k * trot * (LoadAt(2, sk, stance) - LoadAt(3, sk, stance)) * invF * backK
                     - 0.02f * _sleepSide * finishW;
            }
            if (look.HasValue)
            {
                // Removing the body yaw expresses the chest-to-target vector in a yaw-free frame,
                // so atan2(x, z) is the target's heading relative to the body.
                Vector3 dir = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f)) * (look.Value - chestW);
                // The heading is clamped to ±100 degrees and normalized to ±1. Example: a target
                // 50 degrees to the side gives 0.5 and, with no move weights, changes dYaw by
                // 0.006.
                float ang = Mathf.Clamp(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, -100f, 100f) / 100f;
                dYaw -= 0.012f * ang * (1f - finishW) * (1f - 0.5f * extHand) * (1f - 0.5f * lickW);
            }
            dYaw += -(bear ? 0.008f : 0.015f) * _lieSide * extHand
                  + (bear ? 0.012f : 0.01f) * Mathf.Sin(2f * Mathf.PI * _dig) * startHand
                  + (bear ? 0.006f : 0.008f) * Mathf.Sin(2f * Mathf.PI * _paddle) * lickW;
            // Clamping is done before multiplying by size, so the pitch limit of -0.05..0.08 and
            // the yaw limit of ±0.1 scale with the body.
            dPitch = Mathf.Clamp(dPitch, -0.05f, 0.08f) * size;
            dYaw = Mathf.Clamp(dYaw, -0.1f, 0.1f) * size;
            // Bow and Breathe set targets that Solve then uses with dt, so they have to come
            // first.
            _spine.Bow(dPitch, dYaw);
            _spine.Breathe((bear ? 0.0045f : 0.0032f) * size * br);
            _spine.Solve(hipW, qH, chestW, qC, dt);
        }
        /// <summary>
        /// While airborne, pulls every leg toward a tucked or stretched flight pose, weighted by
        /// _wAir, and fades its ground contact by the same weight.
        /// </summary>
        private void AirLegs(ref Pose P)
        {
            // With no air weight, each Lerp below would leave the leg unchanged, so the loop is
            // skipped.
            if (_wAir <= 1e-4f) return;
            bool bear = a.kind == Kind.Bear;
            // The Smooth argument reaches 0 at airT 0.45 and 1 at 0.8; it moves the legs from the
            // free flight pose toward the hanging pose.
            float armed = Smooth((airT - 0.45f) / 0.35f);
            // The Smooth argument grows with _airT over 0.14·Tk and only the hind legs use
            // returning, pulling them toward a pose further down and back.
            float returning = 1f - Smooth(_airT / (0.14f * Tk));
            for (int i = 0; i < 4; i++)
            {
                bool fore = i < 2;
                ref Leg l = ref L(ref P, i);
                // Targets are scaled by the sum of the leg's two segment lengths, so the poses
                // keep their proportions across rigs.
                float L2 = fore ? a.Hum + a.Rad : a.Fem + a.Tib;
                Vector3 free = Vector3.Lerp(
                        fore ? (bear ? new Vector3(0f, -0.6f, FaceSwing) : new Vector3(0f, -0.55f, 0.55f))
                             * L2 : (bear ? new Vector3(0f, -0.62f, -0.22f)
                                         : new Vector3(0f, -0.62f, -0.6f)) * L2,
                        fore ? new Vector3(0f, -0.35f, 0.78f) * L2 : new Vector3(0f, -0.45f, -0.78f) * L2,
                        _stretch);
                Vector3 hang = fore ? new Vector3(0f, -0.88f * L2, 0.25f * L2)
                                    : new Vector3(0f, -0.66f * L2, 0.2f * L2);
                Vector3 cradle = Vector3.Lerp(free, hang, armed);
                if (!fore) cradle = Vector3.Lerp(cradle, new Vector3(0f, -0.93f * L2, -0.38f * L2), returning);
                l.free = Vector3.Lerp(l.free, cradle, _wAir);
                float phiStretch = fore ? Mathf.Lerp(Mathf.Lerp(a.FoldF * 0.75f, 30f, _stretch), a.PhiF, armed)
                              : Mathf.Lerp(Mathf.Lerp(a.PushH, a.FoldH * 0.6f, armed), a.PushH + 20f, returning);
                // When phiK is near zero the leg's stored phi has no earlier claim, so the blend
                // starts from the target instead of a stale angle.
                l.phi = Mathf.Lerp(l.phiK > 1e-4f ? l.phi : phiStretch, phiStretch, _wAir);
                l.phiK = Mathf.Lerp(l.phiK, 1f, _wAir);
                l.curl = Mathf.Lerp(l.curl,
                        fore ? Mathf.Lerp(Mathf.Lerp(40f, -15f, _stretch), 8f, armed) : 18f, _wAir);
                // At full air weight the ground contact drops to zero; at partial weight it scales
                // down proportionally.
                l.ground *= 1f - _wAir;
            }
        }

        /// <summary>
        /// Each move has two timer slots at index move·2 + k. A negative _mt marks an idle slot. u
        /// is elapsed time over tk, and c is 1 until a cut time is set, then fades over 0.14·tk.
        /// Example: tk 1, _mt 0.5, _mcut 0.43 passes 0.5 to Smooth.
        /// </summary>
        private bool On(Move m, int k, float tk, out float u, out float c)
        {
            int i = (int)m * 2 + k;
            u = 0f; c = 0f;
            if (_mt[i] < 0f) return false;
            u = _mt[i] / tk;
            c = _mcut[i] < 0f ? 1f : 1f - Smooth((_mt[i] - _mcut[i]) / (0.14f * tk));
            // A fully faded slot reports false, so its pose method is not run at all.
            return c > 1e-4f;
        }
        /// <summary>
        /// Quadratic Bezier: t = 0 returns p0 and t = 1 returns p1, and c bends the path without
        /// lying on it. At t = 0.5 the point is 0.25·p0 + 0.5·c + 0.25·p1.
        /// </summary>
        private static Vector3 Bez(Vector3 p0, Vector3 c, Vector3 p1, float t)
        {
            float z = 1f - t;
            return z * z * p0 + 2f * z * t * c + t * t * p1;
        }
        /// <summary>
        /// Blends one leg toward a target pose by weight w, clamped to 0..1. Calls stack, so each
        /// one eases the result of the previous one.
        /// </summary>
        private static void Take(ref Leg l, float w, Vector3 free, float phi, float curl, float floor, float gnd)
        {
            if (w <= 1e-4f) return;
            w = Mathf.Clamp01(w);
            l.free = Vector3.Lerp(l.free, free, w);
            l.phi = Mathf.Lerp(l.phiK > 1e-4f ? l.phi : phi, phi, w);
            l.phiK = Mathf.Lerp(l.phiK, 1f, w);
            l.curl = Mathf.Lerp(l.curl, curl, w);
            l.floor = Mathf.Lerp(l.floor, floor, w);
            // The target is the smaller of the current and requested ground, so Take can lower
            // ground contact but never raise it.
            l.ground = Mathf.Lerp(l.ground, Mathf.Min(l.ground, gnd), w);
        }
        /// <summary>
        /// Runs both timer slots of every move each frame. The call order sets which pose wins on
        /// shared legs, because later Take calls blend over earlier ones.
        /// </summary>
        private void Sets(ref Pose P, ref Off o)
        {
            float tk = Tk;
            for (int k = 0; k < 2; k++)
            {
                // Hook and Cross share HookPose with mirrored sides; with s = +1 it drives leg 1
                // and with s = -1 leg 0.
                if (On(Move.Hook, k, tk, out float u, out float c)) HookPose(ref P, ref o, u, +1f, c);
                if (On(Move.Cross, k, tk, out u, out c)) HookPose(ref P, ref o, u, -1f, c);
                if (On(Move.Rake, k, tk, out u, out c)) RakePose(ref P, ref o, u, c);
                if (On(Move.Maul, k, tk, out u, out c)) MaulPose(ref P, ref o, u, c);
                if (On(Move.Rear, k, tk, out u, out c)) RearPose(ref o, u, c);
                if (On(Move.Drop, k, tk, out u, out c)) DropPose(ref P, ref o, u, c);
                if (On(Move.Slam, k, tk, out u, out c)) SlamPose(ref P, ref o, u, c);
                if (On(Move.Snap, k, tk, out u, out c)) SnapPose(ref o, u, +1f, c);
                if (On(Move.Snap2, k, tk, out u, out c)) SnapPose(ref o, u, -1f, c);
                if (On(Move.Hold, k, tk, out u, out c)) HoldPose(ref P, ref o, u, c);
                if (On(Move.Lunge, k, tk, out u, out c)) LungePose(ref o, u, c);
                if (On(Move.Roll, k, tk, out u, out c)) RollPose(ref o, u, c);
            }
        }
        /// <summary>
        /// One-handed swing on foreleg 1 or 0 chosen by s. The hand follows a Bezier from setup
        /// through the arc to the clipped point as hitE rises, then relaxes toward settle while the
        /// body offsets lean into the blow.
        /// </summary>
        private void HookPose(ref Pose P, ref Off o, float u, float s, float c)
        {
            Spec sp = Specs[0];
            // Beats returns windup, hit and recovery envelopes and an overall drive; the drive is
            // then scaled by the slot's cut fade.
            SwingHeave.Beats(u, sp.wind, sp.hit, sp.hold, sp.end, out float wq, out float hitE, out float hitP, out float drv);
            drv *= c;
            if (drv <= 1e-4f) return;
            float len = a.Hum + a.Rad + a.Mc;
            Vector3 setup = new Vector3(s * 0.3f, -0.32f, 0.02f) * len;
            Vector3 arcPt = new Vector3(s * 0.2f, -0.34f, 1.02f) * len;
            Vector3 clipped = new Vector3(-s * 0.22f, -0.42f, 0.78f) * len;
            Vector3 settle = new Vector3(-s * 0.3f, -0.8f, 0.5f) * len;
            Vector3 circle = Bez(setup, arcPt, clipped, hitE);
            // X and z reach the settle pose by hitP 0.6, while y only starts to drop at hitP 0.3.
            // The hand therefore swings aside before it sinks; at hitP 0.3, fin is Smooth(0.5) and
            // relax is still Smooth(0).
            float fin = Smooth(Mathf.Clamp01(hitP / 0.6f));
            float relax = Smooth(Mathf.Clamp01((hitP - 0.3f) / 0.7f));
            float relaxSq = relax * relax;
            Vector3 target = new Vector3(Mathf.Lerp(circle.x, settle.x, fin),
                                         Mathf.Lerp(circle.y, settle.y, relax),
                                         Mathf.Lerp(circle.z, settle.z, fin));
            float liftStraight = Mathf.Lerp(Mathf.Lerp(115f, 15f, hitE), a.PhiF, relax);
            float bendCast = Mathf.Lerp(Mathf.Lerp(50f, -20f, hitE), 0f, relax);
            // Floor and ground targets use relax squared, so the paw lands late in the recovery.
            Take(ref L(ref P, s > 0f ? 1 : 0), wq * drv, target, liftStraight, bendCast, relaxSq, relaxSq);
            float key = drv * Mathf.Max(0.35f * wq, hitE) * (1f - hitP);
            // Keeps the strongest strike value seen and the leg that made it, for other members to
            // read through _strikeK and _strikeLeg.
            if (key > _strikeK) { _strikeK = key; _strikeLeg = s > 0f ? 1 : 0; }
            o.neckP += drv * hitE * 0.5f * _reachP;
            o.chest += drv * Vector3.Lerp(
                    Vector3.Lerp(new Vector3(0f, 0.03f, -0.02f) * wq, new Vector3(0f, -0.03f, 0.06f), hitE),
                    new Vector3(0f, -0.015f, 0.035f), hitP);
            o.hipZ += drv * Mathf.Lerp(Mathf.Lerp(-0.01f * wq, 0.03f, hitE), 0.015f, hitP);
            o.roll += drv * Mathf.Lerp(Mathf.Lerp(-s * 6f * wq, s * 4f, hitE), 0f, hitP);
            o.bend += drv * Mathf.Lerp(Mathf.Lerp(s * 9f * wq, -s * 11f, hitE), -s * 4f, hitP);
            o.neckY += drv * Mathf.Lerp(Mathf.Lerp(-s * 5f * wq, s * 7f, hitE), 0f, hitP);
            o.neckP += drv * Mathf.Lerp(-3f * wq, -9f, hitE);
            // Max keeps the widest jaw among overlapping moves instead of adding their openings.
            o.jaw = Mathf.Max(o.jaw, drv * Mathf.Lerp(0.25f * wq, 0.45f, hitE));
            o.quick = Mathf.Max(o.quick, 0.5f * drv);
            o.ears = Mathf.Max(o.ears, 0.8f * drv);
        }
        /// <summary>
        /// Both forelegs rake forward and down, then close to a grasp. The leg on the _rakeSide
        /// side is cocked 0.05·len higher.
        /// </summary>
        private void RakePose(ref Pose P, ref Off o, float u, float c)
        {
            Spec sp = Specs[2];
            SwingHeave.Beats(u, sp.wind, sp.hit, sp.hold, sp.end, out float wq, out float swingE, out float swingP, out float drv);
            drv *= c;
            if (drv <= 1e-4f) return;
            // roam runs linearly from 0 at the windup end to 1 at the first contact; grip then
            // ramps from that contact to the hold.
            float roam = Mathf.Clamp01((u - sp.wind) / (sp.contacts[0] - sp.wind));
            float grip = Sm(sp.contacts[0], sp.hold, u);
            float rideUp = Sm(sp.hold - 0.02f, sp.hold + 0.1f, u);
            float len = a.Hum + a.Rad + a.Mc;
            for (int k = 0; k < 2; k++)
            {
                float s = k == 0 ? -1f : 1f;
                float gSide = s == _rakeSide ? 0.05f : 0f;
                Vector3 cock = new Vector3(s * 0.2f, -0.1f + gSide, 0.32f) * len;
                Vector3 brush = new Vector3(s * BearLipIn, -0.95f, 0.62f) * len;
                Vector3 grasp = new Vector3(s * 0.1f, -0.95f, FaceSwing) * len;
                // Squaring roam makes the path ease in from the cocked pose before the brush, then
                // grip carries the paw to the grasp point.
                Vector3 beltPos = Vector3.Lerp(Vector3.Lerp(cock, brush, roam * roam), grasp, grip);
                float lift = Mathf.Lerp(Mathf.Lerp(110f, 20f, roam), 45f, grip);
                float fold = Mathf.Lerp(Mathf.Lerp(30f, -25f, roam), 35f, grip);
                Take(ref L(ref P, k), wq * drv, beltPos, lift, fold,
                        Mathf.Max(Sm(0.7f, 1f, roam), grip), rideUp);
            }
            o.chest += drv * Vector3.Lerp(
                    Vector3.Lerp(new Vector3(0f, 0.02f, -0.03f) * wq, new Vector3(0f, -0.07f, 0.09f), roam),
                    new Vector3(0f, -0.04f, 0.05f), grip);
            o.hipZ += drv * Mathf.Lerp(Mathf.Lerp(-0.02f * wq, 0.04f, roam), 0.02f, grip);
            o.hipY += drv * Mathf.Lerp(-0.02f * wq, 0f, roam);
            o.neckP += drv * Mathf.Lerp(Mathf.Lerp(14f * wq, -22f, roam), -12f, grip);
            o.jaw = Mathf.Max(o.jaw, drv * Mathf.Lerp(Mathf.Lerp(0.6f * wq, 0.5f, roam), 0.2f, grip));
            o.quick = Mathf.Max(o.quick, 0.8f * drv);
            o.ears = Mathf.Max(o.ears, drv);
            o.arch += drv * Mathf.Lerp(-0.01f * wq, 0.015f, roam);
        }
        /// <summary>
        /// Maul grip: the forelegs gear into a grip, shake side to side, then crouch. The drive
        /// fades only between hold and end.
        /// </summary>
        private void MaulPose(ref Pose P, ref Off o, float u, float c)
        {
            Spec sp = Specs[3];
            float drv = (1f - Sm(sp.hold, sp.end, u)) * c;
            float smear = Sm(0f, sp.wind, u);
            if (drv <= 1e-4f) return;
            float geared = Mathf.Clamp01((u - sp.wind) / (sp.contacts[0] - sp.wind));
            // These ramps run at u above 1, so the move lasts past one tk: shake to u 1, crouch
            // over 1..1.08, rise over 1.08..1.25.
            float shake = Sm(MaulShake1, 1f, u);
            float crouch = Sm(1f, 1.08f, u);
            float rise = Sm(1.08f, 1.25f, u);
            float shakeSwing = ShakeSwing(u, MaulShake0, MaulShake1);
            float len = a.Hum + a.Rad + a.Mc;
            for (int k = 0; k < 2; k++)
            {
                float s = k == 0 ? -1f : 1f;
                Vector3 settle = new Vector3(s * BearLipIn, -0.2f, 0.45f) * len;
                Vector3 gripSt = new Vector3(s * 0.13f, -0.95f, 0.7f) * len;
                Vector3 shakeSt = new Vector3(s * 0.13f, -0.95f, 0.58f) * len;
                Vector3 crouchSt = new Vector3(s * BearLipIn, -0.78f, 0.95f) * len;
                // Nested lerps give a chain of poses, settle → grip (eased by geared squared) →
                // shake → crouch, with each later stage overriding the earlier ones.
                Vector3 belt = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(settle, gripSt, geared * geared),
                        shakeSt, shake), crouchSt, crouch);
                float lift = Mathf.Lerp(Mathf.Lerp(100f, 20f, geared), 60f, crouch);
                float fold = Mathf.Lerp(Mathf.Lerp(30f, -10f, geared), 20f, crouch);
                Take(ref L(ref P, k), smear * drv, belt, lift, fold,
                        Sm(0.6f, 1f, geared) * (1f - crouch), rise);
            }
            float facing = Sm(sp.hit, BearFaceHipTucked, u);
            o.chest += drv * Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(
                    new Vector3(0f, 0.03f, -0.04f) * smear, new Vector3(0f, -0.06f, 0.1f), geared),
                    new Vector3(0.02f * shakeSwing, -0.05f, 0.06f), facing),
                    new Vector3(0f, -0.03f, -0.03f), shake),
                    new Vector3(0f, -0.02f, 0.13f), crouch);
            o.hipY += drv * (Mathf.Lerp(Mathf.Lerp(-0.02f * smear, -0.01f, geared), -0.03f, shake) * (1f - crouch));
            o.hipZ += drv * Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(-0.02f * smear, 0.04f, geared), -0.04f, shake), 0.06f, crouch);
            o.roll += drv * 5f * shakeSwing;
            // The reach term grows linearly to full by the hit time; Max(0.05) keeps a tiny hit
            // value from producing a huge ratio.
            o.neckP += drv * (Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(12f * smear, -26f, geared), -15f, shake), -10f, crouch)
                            + _reachP * Mathf.Clamp01(u / Mathf.Max(0.05f, Specs[3].hit)));
            o.headP += drv * -8f * geared * (1f - shake);
            o.shakeY += drv * 24f * shakeSwing;
            o.shakeR += drv * 18f * shakeSwing;
            // The jaw opens during windup, closes to 0.05 in a narrow window around the first
            // contact, then reopens to 0.45 over u 1.05..1.1.
            float jaw = Mathf.Lerp(Mathf.Lerp(0.75f * smear, 0.05f, Sm(sp.contacts[0] - 0.03f, sp.contacts[0] + 0.01f, u)), 0.45f, Sm(1.05f, 1.1f, u));
            o.jaw = Mathf.Max(o.jaw, drv * jaw);
            o.quick = Mathf.Max(o.quick, drv);
            o.ears = Mathf.Max(o.ears, drv);
            o.arch += drv * (0.01f * geared - 0.012f * shake + 0.01f * crouch);
        }
        /// <summary>
        /// Oscillation over u between from and to: sin(5πp) gives 2.5 cycles, crossing zero at p =
        /// 0, 0.2, 0.4, 0.6, 0.8 and 1. An envelope rises over the first 12% of p and falls after p
        /// 0.85.
        /// </summary>
        private static float ShakeSwing(float u, float from, float to)
        {
            float p = Mathf.Clamp01((u - from) / (to - from));
            float env = Smooth(p / 0.12f) * (1f - Smooth((p - 0.85f) / 0.15f));
            return Mathf.Sin(5f * Mathf.PI * p) * env;
        }
        /// <summary>
        /// Rear-up moves only body offsets and no legs: a short dip, a half-sine chest lift, and a
        /// neck raise.
        /// </summary>
        private void RearPose(ref Off o, float u, float c)
        {
            // Brief bump weight: rises over u 0..0.1 and is cut back by the falling factor over
            // 0.12..0.3.
            float w = Sm(0f, 0.1f, u) * (1f - Sm(0.12f, 0.3f, u)) * c;
            o.chest += new Vector3(0f, -0.03f, 0.01f) * w; o.hipY -= 0.03f * w; o.neckP -= 6f * w;
            // sin(π·ramp) peaks when the ramp is half done, lifting the chest most near the middle
            // of u 0.3..0.62 and returning it by 0.62.
            o.chest.y += 0.03f * Mathf.Sin(Mathf.PI * Sm(0.3f, 0.62f, u)) * c;
            // This +6 cancels the earlier -6 neck pitch dip once both ramps are complete.
            o.neckP += 6f * Sm(0.38f, 0.5f, u) * c;
            o.roll += 2.5f * Mathf.Sin(_sway) * Sm(0.4f, 0.8f, u) * c;
            o.ears = Mathf.Max(o.ears, 0.6f * c * Sm(0.2f, 0.4f, u));
        }
        /// <summary>
        /// Forelegs come down to a planted pose by the hit; after the hit the body settles forward.
        /// </summary>
        private void DropPose(ref Pose P, ref Off o, float u, float c)
        {
            Spec sp = Specs[5];
            float lcr = Mathf.Clamp01(u / sp.hit);
            float lcul = Sm(sp.hit, sp.hit + 0.06f, u);
            float drv = (1f - Sm(sp.hold, sp.end, u)) * c;
            if (drv <= 1e-4f) return;
            float len = a.Hum + a.Rad + a.Mc;
            // The leg weight ramps in from u 0 to BearLipIn, scales with _rearFrom (clamped to
            // 0..1), and fades out over the 0.06 after the hit as lcul rises.
            float set = drv * (1f - lcul) * Mathf.Clamp01(_rearFrom) * Sm(0f, BearLipIn, u);
            for (int k = 0; k < 2; k++)
            {
                float s = k == 0 ? -1f : 1f;
                Take(ref L(ref P, k), set, new Vector3(s * 0.15f, -0.92f, 0.45f) * len, Mathf.Lerp(90f, a.PhiF, lcr),
                        Mathf.Lerp(30f, 0f, lcr), Sm(0.6f, 1f, lcr), Sm(0.85f, 1f, lcr));
            }
            o.chest += drv * lcul * new Vector3(0f, -0.04f, 0.03f);
            o.neckP -= drv * lcul * 8f;
            o.ears = Mathf.Max(o.ears, 0.5f * drv * lcul);
        }
        /// <summary>
        /// Both forelegs lift high, then drive down to a planted point by the hit; the chest drops
        /// forward as geared nears 1, then eases during the wait.
        /// </summary>
        private void SlamPose(ref Pose P, ref Off o, float u, float c)
        {
            Spec sp = Specs[6];
            float smear = Sm(0f, sp.wind, u);
            float geared = Mathf.Clamp01((u - sp.wind) / (sp.hit - sp.wind));
            float drv = (1f - Sm(sp.hold, sp.end, u)) * c;
            if (drv <= 1e-4f) return;
            float cropDown = Sm(sp.hit, sp.hit + 0.08f, u);
            float about = Sm(0.7f, 1f, geared);
            float wait = Sm(sp.hit, sp.hold, u);
            float len = a.Hum + a.Rad + a.Mc;
            for (int k = 0; k < 2; k++)
            {
                float s = k == 0 ? -1f : 1f;
                Vector3 smearPt = new Vector3(s * 0.1f, 0.05f, 0.25f) * len;
                Vector3 settlePt = new Vector3(s * 0.14f, -0.95f, 0.62f) * len;
                // Ground contact comes back through cropDown only after the hit, so the paws stay
                // unloaded during the downswing.
                Take(ref L(ref P, k), smear * drv, Vector3.Lerp(smearPt, settlePt, geared * geared),
                    Mathf.Lerp(120f, 15f, geared), Mathf.Lerp(40f, -20f, geared), Sm(0.6f, 1f, geared), cropDown);
            }
            o.chest += drv * (new Vector3(0f, 0.05f, -0.02f) * smear * (1f - geared)
                + new Vector3(0f, -0.09f, 0.07f) * about * (1f - wait)
                + new Vector3(0f, -0.03f, 0.02f) * wait);
            o.hipY -= drv * 0.025f * about * (1f - 0.6f * wait);
            o.neckP += drv * (8f * smear * (1f - geared) - 18f * Sm(0.6f, 1f, geared));
            o.jaw = Mathf.Max(o.jaw, drv * Mathf.Lerp(0.3f * smear, 0.55f, geared));
            o.quick = Mathf.Max(o.quick, 0.8f * drv);
            o.ears = Mathf.Max(o.ears, drv);
            o.arch += drv * (-0.012f * smear * (1f - geared) + 0.02f * about);
        }
        /// <summary>
        /// Head snap with no leg work; s mirrors the roll and neck yaw so Snap and Snap2 strike to
        /// opposite sides.
        /// </summary>
        private void SnapPose(ref Off o, float u, float s, float c)
        {
            Spec sp = Specs[7];
            SwingHeave.Beats(u, sp.wind, sp.hit, sp.hold, sp.end, out float wq, out float strike, out float recover, out float drv);
            drv *= c;
            if (drv <= 1e-4f) return;
            o.chest += drv * Vector3.Lerp(
                    Vector3.Lerp(new Vector3(0f, 0.005f, -0.025f) * wq, new Vector3(0f, -0.03f, 0.07f), strike),
                    new Vector3(0f, -0.02f, 0.045f), recover);
            o.hipZ += drv * Mathf.Lerp(Mathf.Lerp(-0.01f * wq, 0.035f, strike), 0.025f, recover);
            o.roll += drv * s * 2f * strike;
            o.neckP += drv * (Mathf.Lerp(Mathf.Lerp(10f * wq, -28f, strike), -18f, recover) + Mathf.Max(strike, recover) * _reachP);
            o.headP += drv * Mathf.Lerp(Mathf.Lerp(6f * wq, -8f, strike), -5f, recover);
            o.neckY += drv * s * Mathf.Lerp(2f * wq, 9f, strike);
            // The jaw opens fully on the strike, then shuts to 0.05 within ±0.012 of the first
            // contact.
            float jaw = Mathf.Lerp(Mathf.Lerp(0.4f * wq, 1f, strike), 0.05f, Sm(sp.contacts[0] - 0.012f, sp.contacts[0] + 0.012f, u));
            o.jaw = Mathf.Max(o.jaw, drv * jaw);
            o.quick = Mathf.Max(o.quick, drv);
            o.ears = Mathf.Max(o.ears, drv);
        }
        /// <summary>
        /// Hold-and-shake: both forelegs plant while the head grips, shakes, squeezes, then turns
        /// aside before release.
        /// </summary>
        private void HoldPose(ref Pose P, ref Off o, float u, float c)
        {
            Spec sp = Specs[9];
            float drv = (1f - Sm(sp.hold, sp.end, u)) * c;
            float smear = Sm(0f, sp.wind, u);
            if (drv <= 1e-4f) return;
            float breath = Sm(sp.wind, sp.hit, u);
            float wait = Sm(sp.hit, 0.28f, u);
            float hold = ShakeSwing(u, HoldShake0, HoldShake1);
            float squeeze = Sm(HoldShake1, sp.contacts[4], u);
            // open follows squeeze, then fades from 0.02 after contacts[4] until 0.05 before the
            // end, and drives the 30-degree neck turn.
            float open = squeeze * (1f - Sm(sp.contacts[4] + 0.02f, sp.end - 0.05f, u));
            float clench = Sm(sp.contacts[4] - 0.02f, sp.contacts[4] + 0.04f, u);
            float len = a.Hum + a.Rad + a.Mc;
            float point = Sm(sp.contacts[4], sp.contacts[4] + BearLipIn, u);
            for (int k = 0; k < 2; k++)
            {
                float s = k == 0 ? -1f : 1f;
                // The feet plant near the midline; ground contact only returns from contacts[4]
                // onward, ramping over BearLipIn.
                Take(ref L(ref P, k), breath * drv, new Vector3(s * 0.05f, -0.9f, 0.5f) * len,
                        Mathf.Lerp(60f, a.PhiF, breath), 0f, Sm(0.5f, 1f, breath), point);
            }
            o.chest += drv * Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(
                    new Vector3(0f, -0.01f, -0.03f) * smear, new Vector3(0f, -0.035f, 0.12f), breath),
                    new Vector3(0.015f * hold, -0.03f, 0.05f), wait),
                    new Vector3(0f, 0f, 0.02f), squeeze);
            o.hipY += drv * (Mathf.Lerp(-0.02f * smear, -0.04f, wait) * (1f - squeeze));
            o.hipZ += drv * Mathf.Lerp(Mathf.Lerp(-0.01f * smear, 0.06f, breath), 0.01f, wait);
            o.roll += drv * 4f * hold;
            o.neckP += drv * (Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(8f * smear, -30f, breath), -20f, wait), -5f, squeeze)
                            + _reachP * Mathf.Clamp01(u / Mathf.Max(0.05f, Specs[9].hit)));
            o.headP += drv * Mathf.Lerp(-10f * breath, 4f, squeeze);
            o.neckY += drv * 30f * open;
            o.shakeY += drv * 26f * hold;
            o.shakeR += drv * 22f * hold;
            float jaw = Mathf.Lerp(Mathf.Lerp(0.5f * smear, 1f, breath), 0.05f, Sm(sp.contacts[0] - 0.01f, sp.contacts[0] + 0.01f, u));
            // After closing near the first contact, the jaw is pushed back toward 0.5 by clench
            // around contacts[4].
            o.jaw = Mathf.Max(o.jaw, drv * Mathf.Lerp(jaw, 0.5f, clench));
            o.quick = Mathf.Max(o.quick, drv);
            o.ears = Mathf.Max(o.ears, drv);
            o.arch += drv * (-0.012f * breath + 0.012f * wait);
        }
    }
}
