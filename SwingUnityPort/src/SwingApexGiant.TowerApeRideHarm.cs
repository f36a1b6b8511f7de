/*
 * Runs the tower ape's fight against a rider on its roof, and the harm it takes there. A per-frame
 * roof step first drains queued harm, applies chest-beat hits and any stagger. While no move is
 * running it picks one of five by weighted chance; otherwise it steps the current move along
 * _rideT until that move ends the ride. Harm is queued by TakeHarm or a pour, moved into _harm at
 * capped rates, and turned into a broken tag once it reaches HarmMost. Move steps set _blowSet so
 * the later EaseBlow leaves their pose alone for that frame. TowerRock wraps torn facade slabs or
 * held street props, and Carry swings them as pendulums from the climber's hand.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        public sealed partial class TowerApe
        {
            /// <summary>
            /// Plain data holder: tier bounds with lipTop and lipOut, plus the mast's foot point,
            /// tip height and two further mast values; nothing in it computes anything.
            /// </summary>
            public sealed class Shape
            {
                public Bounds[] tiers;
                public float[] lipTop;
                public float[] lipOut;   // outward halves, same order
                public Vector3 mastFoot;   // crater floor point at the mast's axis
                public float mastH;        // tip height above the floor
                public float mastR0, mastR1;
            }
            /// <summary>
            /// The code here tests only Roof (harm counts and the broken tag is raised only there),
            /// Fall and Gone (neither harm nor pour count in them).
            /// </summary>
            public enum Mode { Climb, Haul, Roof, Fall, Gone, Drop }
            /// <summary>
            /// RideRoof steps only Buck, Shake, Roll and SwatRoof; any other value reaching it just
            /// ends the ride.
            /// </summary>
            private enum RideMove { None, Shudder, Grind, SwatFace, Buck, Shake, Roll, SwatRoof, SwatRide }

            /// <summary>
            /// When false, a new rider gets no chest-beat and RideRoof picks no moves against him.
            /// </summary>
            public static bool FightsRider = true;
            public static float FightK = 1f;
            /// <summary>
            /// Ceiling for _harm; zero or below turns harm off entirely: TakeHarm returns at once,
            /// HarmCounts is false and the raise is never flagged.
            /// </summary>
            public static float HarmMost = 100f;

            /// <summary>
            /// One-handed swat at the rider, timed on _rideT: wind-up 0 to 0.5, strike to 0.66,
            /// follow-through to 0.84, then SwBack more to get home. With face set only the fist
            /// point and openness are stored for the face-climb code; otherwise the blow pose and
            /// _ab fists are driven directly.
            /// </summary>
            private void StepRideSwat(bool face, float dt)
            {
                // _rideT is in units of TwrT, since RideRoof advances it by dt / TwrT.
                float t = _rideT;
                float s = SwingApexGiant.TwrS;
                float arm = _p.ArmLen;
                int hand = _rsHand;
                // Hand 1 swings outward to the right (+1), hand 0 to the left (-1).
                float side = hand == 1 ? 1f : -1f;
                Vector3 shoulder = _p.ShoulderPos(hand);
                Axes(out _, out Vector3 right, out _);
                Vector3 outward = right * side;
                // During the wind-up the target tracks the rider, 0.4 off his surface along its
                // normal; from 0.5 on it is frozen, so the strike goes to where he was then.
                if (t < 0.5f && _ridden)
                {
                    _rsAt = RiderAt + RiderN * 0.4f;
                    _rsN = RiderN;
                }
                Vector3 target = _rsAt;
                Vector3 normal = _rsN;
                // Wind-up point: 0.34 arm lengths back off the surface and a little up, passed
                // through InReach with the shoulder and arm length like every fist point here.
                Vector3 cocked = InReach(shoulder, target + normal * (0.34f * arm) + Vector3.up * (0.08f * arm), arm);
                Vector3 lift = shoulder + outward * (0.3f * s) + Vector3.up * (0.12f * s)
                             + (face ? _n * (0.12f * s) : Vector3.zero);
                // Sweep runs along the rider's surface; if the target lies straight along the
                // normal from the shoulder the projection vanishes, so outward is projected
                // instead, and outward itself is the last resort.
                Vector3 sweep = Vector3.ProjectOnPlane(target - shoulder, normal);
                if (sweep.sqrMagnitude < 0.0001f)
                    sweep = Vector3.ProjectOnPlane(outward, normal);
                sweep = sweep.sqrMagnitude > 1e-06f ? sweep.normalized : outward;
                Vector3 follow = InReach(shoulder, target + sweep * (0.22f * arm) + normal * (0.08f * arm), arm);
                // On the face the hand returns to its climbing hold; on the roof to its resting
                // place raised by WristStand.
                Vector3 home = face ? _climb.At(hand) : _p.HandHome(hand) + Vector3.up * _p.WristStand;
                float settle = 0f;
                // hitT is 0.66 and followT 0.84; endT depends on SwBack.
                float hitT = 0.5f + 0.16f;
                float followT = hitT + 0.18f;
                float endT = followT + SwBack;
                Vector3 fist;
                float open, weight;
                if (t < 0.5f)
                {
                    float k = SwingApexGiant.Smooth(t / 0.5f);
                    fist = Bez(_rsFrom, lift, cocked, k);
                    open = k;
                    weight = k;
                }
                else if (t < hitT)
                {
                    // Squaring makes the strike accelerate: at t = 0.58, halfway through the 0.16
                    // window, the fist is only 25% of the way from cocked to target.
                    float k = (t - 0.5f) / 0.16f;
                    k *= k;
                    fist = Vector3.Lerp(cocked, target, k);
                    open = 1f;
                    weight = 1f;
                }
                else if (t < followT)
                {
                    float k = SwingApexGiant.Smooth((t - hitT) / 0.18f);
                    fist = Vector3.Lerp(target, follow, k);
                    open = 1f;
                    weight = 1f;
                }
                else if (t < endT)
                {
                    float k = SwingApexGiant.Smooth((t - followT) / SwBack);
                    fist = Bez(follow, lift, home, k);
                    open = 1f - k;
                    weight = 1f - k;
                    // settle only ramps over the last 40% of the return; at k = 0.8 its input is
                    // (0.8 - 0.6) / 0.4 = 0.5.
                    settle = SwingApexGiant.Smooth((k - 0.6f) / 0.4f);
                }
                else
                {
                    fist = home;
                    open = 0f;
                    weight = 0f;
                }
                fist = InReach(shoulder, fist, arm);
                // _rsDealt limits each swat to one hit test, made the first frame t reaches hitT;
                // the slap sound plays hit or miss.
                if (!_rsDealt && t >= hitT)
                {
                    _rsDealt = true;
                    Vector3 palm = _p.HandPos(hand);
                    Vector3 rider = RiderAt;
                    SwingSfx.Scene("monkey_glass_slap", palm, BwFat, 20f, 22000f);
                    // A hit needs the rider still present and either the palm within 0.12 * s of
                    // him or the frozen target within ApeFlipFor of his current offset point.
                    if (_ridden && (Vector3.Distance(palm, rider) < 0.12f * s
                        || Vector3.Distance(target, rider + RiderN * 0.4f) < ApeFlipFor))
                    {
                        // Hurt scales with K: GrabHunt * K held between 0.1 and 1, and the push
                        // runs mostly along the sweep with a little off the surface.
                        float hurt = Mathf.Clamp(GrabHunt * K, 0.1f, 1f);
                        SwingApexGiant.TwrSay("its swat lands on him (" + hurt.ToString("0.00") + ")");
                        SwingGiantRide.Struck(_root, rider, sweep * 10f + normal * 2f, hurt);
                    }
                    else
                    {
                        SwingApexGiant.TwrSay("its swat missed him");
                    }
                }
                // On the face only the fist and openness are stored; turn and twist scale by
                // weight, so they fade out during the return.
                if (face)
                {
                    _rsFist = fist;
                    _rsOpen = open;
                    _rideTurn = side * ApeAimPlant * weight;
                    _ab.Twist(side * 14f * weight);
                    if (t >= endT)
                    {
                        // The swat ends with the hand landing back on its hold: the facade
                        // crumbles there and a landing impact plays before the ride ends.
                        SwingApexGiant.TwrCrumble(home, _n);
                        SwingBodyImpacts.Landing(home, SwingApexGiant.TwrKg * CD0, 1.5f, false);
                        _rideTurn = 0f;
                        EndRide();
                    }
                    return;
                }
                SwingPrimate.BlowPose pose = _p.blow;
                // Pins the ApeSearchesPerFrame bits plus the bit of the other hand: hand 0 adds 1
                // << 1 = 2, hand 1 adds 1 << 0 = 1.
                pose.pin = ApeSearchesPerFrame | (1 << (1 - hand));
                pose.exact[hand] = true;
                pose.set[hand] = settle;
                // Tells EaseBlow to leave the pose unfaded this frame.
                _blowSet = true;
                if (hand == 0)
                    _ab.Fists(fist, null);
                else
                    _ab.Fists(null, fist);
                _ab.Open(hand == 0 ? open : 0f, hand == 1 ? open : 0f);
                _ab.Rear(0.35f * weight);
                _ab.Twist(side * PlungeClimb * weight);
                // On finishing, every pose and _ab setting this method wrote is cleared before the
                // ride ends.
                if (t >= endT)
                {
                    pose.exact[hand] = false;
                    pose.set[hand] = 0f;
                    pose.pin = 0;
                    _ab.Fists(null, null);
                    _ab.Open(0f, 0f);
                    _ab.Rear(0f);
                    EndRide();
                }
            }

            /// <summary>
            /// Per-frame roof step: drains harm, reacts to a fresh mount, lets chest-beats land,
            /// advances any stagger, then starts or steps a move.
            /// </summary>
            private void RideRoof(float dt, ref float faceYaw)
            {
                float now = Time.time;
                StepHarm(dt);
                // A fresh mount (ridden now, not last frame) gets a 2 s chest-beat, and the first
                // move is held off 2.4 to 3.4 s.
                if (_ridden && !_riddenWas && FightsRider && !Busy)
                {
                    Beat(2f);
                    _rideNext = now + 2.4f + UnityEngine.Random.value;
                    SwingApexGiant.TwrSay("he takes hold on the crown: the chest-beat, him on it");
                }
                BeatOnHim(now);
                StepStagger(dt);
                // _rideT below zero means no move is running.
                if (_rideT < 0f)
                {
                    // A move is picked only against a present rider, with K above 0.01, nothing
                    // busy, the body nearly still (speed under 0.5) and _rideNext reached;
                    // otherwise, when not busy, the idle wobble runs.
                    if (_ridden && FightsRider && K > 0.01f && !Busy && _vel.magnitude < 0.5f && now >= _rideNext)
                        PickRoof();
                    else if (!Busy)
                        Unsteady(now);
                    // Still idle after picking means the chest-beat fallback was chosen or nothing
                    // started, so there is nothing to step.
                    if (_rideT < 0f)
                        return;
                }
                _rideT += dt / SwingApexGiant.TwrT;
                switch (_rideMove)
                {
                    case RideMove.Buck:
                        StepBuck(ref faceYaw);
                        return;
                    case RideMove.Shake:
                        StepShake();
                        return;
                    case RideMove.Roll:
                        StepRoll();
                        return;
                    case RideMove.SwatRoof:
                        StepRideSwat(false, dt);
                        return;
                    default:
                        EndRide();
                        return;
                }
            }

            /// <summary>
            /// Weighted random choice among swat, roll, buck, shake and chest-beat; pick is drawn
            /// over the weight sum and each weight is subtracted in that order, the first to go
            /// negative winning.
            /// </summary>
            private void PickRoof()
            {
                float s = SwingApexGiant.TwrS;
                Vector3 rider = RiderAt;
                Vector3 normal = RiderN;
                Axes(out Vector3 ahead, out Vector3 right, out Vector3 up);
                // HandFor gives a negative hand when none suits, which zeroes the swat weight.
                int hand = HandFor(rider, normal);
                float across = Vector3.Dot(rider - Chest, right);
                // The roll is only possible with the rider within 0.17 * s of either shoulder.
                bool onShoulder = Mathf.Min((rider - _p.ShoulderPos(0)).magnitude,
                                            (rider - _p.ShoulderPos(1)).magnitude) < 0.17f * s;
                bool onTop = Vector3.Dot(normal, up) > 0.45f;
                bool onChest = Vector3.Dot(normal, -up) > 0.35f && (rider - Chest).magnitude < 0.3f * s;
                float behind = Vector3.Dot(Chest - rider, ahead);
                float swatW = hand >= 0 ? BwFat : 0f;
                float rollW = onShoulder ? ApeSpinFor : 0f;
                // Buck gets a second GrabHunt when the rider is on top (normal within about 63
                // degrees of up) and more than 0.1 * s behind the chest.
                float buckW = GrabHunt + (onTop && behind > 0.1f * s ? GrabHunt : 0f) + 0.6f * _fury;
                float shakeW = 0.8f + 1.6f * _fury;
                // Fury favours shaking over the chest-beat: at _fury 1 shake weighs 2.4 while an
                // off-chest beat weighs 0.2 * 0.2 = 0.04.
                float beatW = (onChest ? BwFat : 0.2f) * (1f - 0.8f * _fury);
                float pick = UnityEngine.Random.value * (swatW + rollW + buckW + shakeW + beatW);
                // With no hand able to reach him, the beat fallback waits longer, scaled by
                // ApeFarMost.
                _quiet = hand < 0;
                string where = WhereHeIs();
                if ((pick -= swatW) < 0f)
                {
                    StartRideSwat(hand, rider, normal, false);
                    return;
                }
                if ((pick -= rollW) < 0f)
                {
                    // The roll goes to whichever side of the chest he sits on: positive across
                    // rolls right.
                    _rollSide = across >= 0f ? 1f : -1f;
                    BeginMove(RideMove.Roll);
                    _p.Mouth(0.6f);
                    _p.Call("monkey_threat", 0.9f, 0.3f, 30f);
                    SwingApexGiant.TwrSay("it rolls its " + (_rollSide > 0f ? "right" : "left")
                        + " shoulder under him (on its " + where + ")");
                    return;
                }
                if ((pick -= buckW) < 0f)
                {
                    _buckSide = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                    BeginMove(RideMove.Buck);
                    _p.Mouth(0.5f);
                    _p.Call("monkey_threat", 0.8f, 0.3f, 30f);
                    SwingApexGiant.TwrSay("it bucks (him on its " + where + ")");
                    return;
                }
                if ((pick -= shakeW) < 0f)
                {
                    BeginMove(RideMove.Shake);
                    SwingApexGiant.TwrSay("it rears and shakes (him on its " + where + ")");
                    return;
                }
                // Chest-beat fallback: starts no move, so _rideT stays negative and only _rideNext
                // is pushed back.
                Beat(1.8f);
                _rideNext = Time.time + UnityEngine.Random.Range(PlungePullG, 5f) * (_quiet ? ApeFarMost : 1f) * gapK;
            }

            /// <summary>
            /// While a chest-beat plays, a hand within 0.08 * s of the rider strikes him, at most
            /// once per 0.3 s; hand 0 is tested first and the first hit ends the check.
            /// </summary>
            private void BeatOnHim(float now)
            {
                if (!_ridden || !_ab.Beating || now - _beatHitAt < 0.3f)
                    return;
                Vector3 rider = RiderAt;
                float s = SwingApexGiant.TwrS;
                for (int hand = 0; hand < 2; hand++)
                {
                    if ((_p.HandPos(hand) - rider).magnitude <= 0.08f * s)
                    {
                        _beatHitAt = now;
                        // Pushes him off his surface and up, with hurt 0.22 * K held between 0.05
                        // and 0.5.
                        SwingGiantRide.Struck(_root, rider, -RiderN * 3f + Vector3.up,
                            Mathf.Clamp(0.22f * K, 0.05f, 0.5f));
                        SwingApexGiant.TwrSay("its chest-beat lands on him");
                        return;
                    }
                }
            }

            /// <summary>
            /// Buck in four phases on _rideT: crouch for 0.45, heave for BkHeave, slam for BkSlam,
            /// settle for 0.45. Pitch runs 8, then -14, then 10, then 0 degrees, all scaled through
            /// Kc.
            /// </summary>
            private void StepBuck(ref float faceYaw)
            {
                float t = _rideT;
                float k = Kc;
                SwingPrimate.BlowPose pose = _p.blow;
                _blowSet = true;
                // Pin 0 leaves both limbs free for the whole buck.
                pose.pin = 0;
                float crouchEnd = 0.45f;
                float heaveEnd = crouchEnd + BkHeave;
                float slamEnd = heaveEnd + BkSlam;
                float settleEnd = slamEnd + 0.45f;
                if (t < crouchEnd)
                {
                    float u = SwingApexGiant.Smooth(t / crouchEnd);
                    _ab.Crouch(0.55f * k * u);
                    _ab.Pitch(8f * u);
                    pose.arch = 0.05f * u;
                    return;
                }
                if (t < heaveEnd)
                {
                    float u = SwingApexGiant.Smooth((t - crouchEnd) / BkHeave);
                    _ab.Crouch(0.55f * k * (1f - u));
                    // Rear is capped at 0.92 however large Kc grows.
                    _ab.Rear(Mathf.Min(0.92f, 0.85f * k) * u);
                    _ab.Pitch(Mathf.Lerp(8f, -14f, u));
                    pose.arch = Mathf.Lerp(0.05f, -0.07f, u);
                    // During the heave the body also turns its facing to _buckSide times MegaLine
                    // off _yaw.
                    faceYaw = _yaw + _buckSide * MegaLine;
                    return;
                }
                if (t < slamEnd)
                {
                    float u = SwingApexGiant.Smooth((t - heaveEnd) / BkSlam);
                    _ab.Rear(Mathf.Min(0.92f, 0.85f * k) * (1f - u));
                    _ab.Pitch(Mathf.Lerp(-14f, 10f, u));
                    pose.arch = Mathf.Lerp(-0.07f, 0.03f, u);
                    return;
                }
                if (t < settleEnd)
                {
                    // _rideFlag2 makes the slam impact fire once, on the first settle frame:
                    // landing, squash, sound, body impact and dust at the midpoint of the hands,
                    // dropped to roof height.
                    if (!_rideFlag2)
                    {
                        _rideFlag2 = true;
                        _ab.Land(0.9f * k);
                        _ab.Squash(0.45f * k);
                        Vector3 thud = (_p.HandPos(0) + _p.HandPos(1)) * 0.5f;
                        thud.y = _roofY;
                        SwingSfx.Scene("land_heavy", thud, BwFat, 30f, 22000f);
                        SwingBodyImpacts.Landing(thud, SwingApexGiant.TwrKg * 0.08f, 4f, true);
                        SwingElephantFx.Dust(thud, Vector3.up, 160f, 0.1f, false);
                    }
                    float u = SwingApexGiant.Smooth((t - slamEnd) / 0.45f);
                    _ab.Rear(0f);
                    _ab.Pitch(10f * (1f - u));
                    pose.arch = 0.03f * (1f - u);
                    return;
                }
                _ab.Crouch(0f);
                _ab.Rear(0f);
                _ab.Pitch(0f);
                pose.arch = 0f;
                EndRide();
            }

            /// <summary>
            /// Shake: twist, pitch, rear, crouch and sway oscillate under a sin-squared envelope
            /// that is 0 at both ends of SkFor and 1 at its middle; at a quarter through, sin is
            /// 0.707 so env is 0.5.
            /// </summary>
            private void StepShake()
            {
                float t = _rideT;
                float k = Kc;
                SwingPrimate.BlowPose pose = _p.blow;
                _blowSet = true;
                pose.pin = ApeSearchesPerFrame;
                // _rideFlag makes the act and open mouth start once per shake.
                if (!_rideFlag)
                {
                    _rideFlag = true;
                    _ab.Act(3);
                    _p.Mouth(1f);
                }
                float along = Mathf.Clamp01(t / SkFor);
                float env = Mathf.Sin(Mathf.PI * along);
                env *= env;
                const float tau = 2f * Mathf.PI;
                // Twist, pitch and rear run at 2.9, 2.2 and 1.5 cycles per unit of _rideT, so the
                // motion does not repeat quickly.
                _ab.Twist(30f * k * env * Mathf.Sin(tau * 2.9f * t));
                _ab.Pitch(11f * k * env * Mathf.Sin(tau * 2.2f * t + 1f));
                // Rear stays between 0.2 and 0.6 of 0.35 * k * env, never dropping to zero
                // mid-shake.
                _ab.Rear(0.35f * k * env * (0.6f + 0.4f * Mathf.Sin(tau * 1.5f * t)));
                _ab.Crouch(BkHeave * env);
                pose.sway = JumpCoilRun * k * env * Mathf.Sin(tau * 2.9f * t - 0.6f);
                if (t >= SkFor)
                {
                    _ab.Twist(0f);
                    _ab.Pitch(0f);
                    _ab.Rear(0f);
                    _ab.Crouch(0f);
                    pose.sway = 0f;
                    pose.pin = 0;
                    EndRide();
                }
            }

            /// <summary>
            /// Roll: leans toward _rollSide for 0.35, swings across to the other side for 0.6 with
            /// a lift that peaks mid-swing, then eases back over 0.3; side mirrors roll, twist and
            /// the sideways shift.
            /// </summary>
            private void StepRoll()
            {
                float t = _rideT;
                float s = SwingApexGiant.TwrS;
                float k = Kc;
                float side = _rollSide;
                SwingPrimate.BlowPose pose = _p.blow;
                _blowSet = true;
                pose.pin = ApeSearchesPerFrame;
                float roll, twist, pitch, slide, lift;
                if (t < 0.35f)
                {
                    float u = SwingApexGiant.Smooth(t / 0.35f);
                    roll = 14f * u;
                    twist = 12f * u;
                    pitch = 0f;
                    slide = u;
                    lift = 0f;
                }
                else if (t < 0.35f + 0.6f)
                {
                    float u = SwingApexGiant.Smooth((t - 0.35f) / 0.6f);
                    float arc = Mathf.Sin(u * Mathf.PI);
                    roll = Mathf.Lerp(14f, -20f, u);
                    twist = Mathf.Lerp(12f, -22f, u);
                    pitch = 10f * arc;
                    slide = Mathf.Lerp(1f, -1f, u);
                    lift = arc;
                }
                else
                {
                    float back = 1f - SwingApexGiant.Smooth((t - 0.35f - 0.6f) / 0.3f);
                    roll = -20f * back;
                    twist = -22f * back;
                    pitch = 0f;
                    slide = -back;
                    lift = 0f;
                }
                // Roll and pitch scale with Kc but twist does not.
                pose.roll = side * k * roll;
                pose.twist = side * twist;
                pose.pitch = pitch * k;
                // Sideways shift is 0.025 * s per unit of slide; lift raises the body CD0 * s at
                // the peak of the swing.
                pose.shift = new Vector3(side * 0.025f * s * slide, CD0 * s * lift, 0f);
                // The roll ends at ApeCarTop on _rideT rather than at the end of the last phase.
                if (t >= ApeCarTop)
                {
                    pose.roll = pose.twist = pose.pitch = 0f;
                    pose.shift = Vector3.zero;
                    pose.pin = 0;
                    EndRide();
                }
            }

            /// <summary>
            /// Fades the blow pose whenever no step wrote it this frame; a step that did sets
            /// _blowSet, and this call only clears that flag.
            /// </summary>
            private void EaseBlow(float dt)
            {
                if (_p == null)
                    return;
                if (_blowSet)
                {
                    _blowSet = false;
                    return;
                }
                SwingPrimate.BlowPose pose = _p.blow;
                // Exponential fade with a 0.08 s time constant: at dt = 1/60 each channel keeps
                // about 0.81 of its value per frame.
                float fade = Mathf.Exp(-dt / 0.08f);
                // Tiny snaps values under 0.001 to exactly zero so the fade finishes instead of
                // shrinking forever.
                pose.roll = Tiny(pose.roll * fade);
                pose.pitch = Tiny(pose.pitch * fade);
                pose.yaw = Tiny(pose.yaw * fade);
                pose.twist = Tiny(pose.twist * fade);
                pose.bend = Tiny(pose.bend * fade);
                pose.curl = Tiny(pose.curl * fade);
                pose.arch = Tiny(pose.arch * fade);
                pose.sway = Tiny(pose.sway * fade);
                pose.shift = pose.shift.sqrMagnitude < 1e-06f ? Vector3.zero : pose.shift * fade;
                // Exact and set flags are left as they are; only pin is cleared.
                pose.pin = 0;
            }

            private static float Tiny(float v)
            {
                return Mathf.Abs(v) < 0.001f ? 0f : v;
            }

            /// <summary>
            /// Returns all ride state to idle: no move, _rideT at -1 (the idle mark RideRoof
            /// tests), stagger cancelled and every turn, press and shift zeroed, plus the pose and
            /// _ab settings a swat leaves behind.
            /// </summary>
            private void RideEnd()
            {
                _rideMove = RideMove.None;
                _rideT = -1f;
                _rsOn = false;
                _stagT = -1f;
                _rideRoll = _rideTurn = _ridePress = _ridePressV = 0f;
                _rideShift = Vector3.zero;
                if (_p != null)
                {
                    _p.heldTurn = 0f;
                    SwingPrimate.BlowPose pose = _p.blow;
                    pose.pin = 0;
                    pose.exact[0] = pose.exact[1] = false;
                    pose.set[0] = pose.set[1] = 0f;
                }
                if (_ab != null)
                {
                    _ab.Twist(0f);
                    _ab.Crouch(0f);
                }
            }

            /// <summary>
            /// Queues harm rather than applying it: the rider's hits go whole into _harmHis, other
            /// harm at 35% into _harmAny, and StepHarm drains both. A heavy enough hit may also
            /// start a stagger.
            /// </summary>
            private void TakeHarm(float k, bool his, Vector3 way)
            {
                if (_harmDone || HarmMost <= 0f)
                    return;
                if (his)
                    _harmHis += k;
                else
                    _harmAny += k * 0.35f;
                float harm = Harm01;
                float now = Time.time;
                // A stagger needs over 20% harm, a hit of 0.3 or more, no stagger, move, swat,
                // grab or beat running, a cooldown since the last one, and a chance roll; at harm
                // 0.5 the cooldown is 1.75 s and the chance 0.625.
                if (harm > 0.2f && k >= 0.3f && _stagT < 0f && _rideT < 0f && _swatT < 0f && _grabT < 0f
                    && _beatUntil <= now && now - _stagAt > Mathf.Lerp(2.6f, 0.9f, harm)
                    && UnityEngine.Random.value < Mathf.Lerp(0.35f, 0.9f, harm))
                {
                    Vector3 dir = way;
                    dir.y = 0f;
                    // A purely vertical hit gives no ground direction, so the stagger goes
                    // backward from the facing instead.
                    if (dir.sqrMagnitude < 0.0001f)
                        dir = -(Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward);
                    _stagDir = dir.normalized;
                    _stagT = 0f;
                    _stagAt = now;
                    _stagK = harm;
                    _stagSet = false;
                    Vector3 right = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
                    // The twist side follows which side of the body the stagger direction falls
                    // on.
                    _stagSide = Vector3.Dot(_stagDir, right) >= 0f ? 1f : -1f;
                    _p.Mouth(0.8f);
                    _p.Call("monkey_threat", 0.9f, 0.3f, 30f);
                    SwingApexGiant.TwrSay("it staggers off it (" + Mathf.RoundToInt(harm * BlowWeightFrom).ToString()
                        + "% of what takes it off)");
                }
            }

            /// <summary>
            /// Moves queued harm into _harm at capped rates: up to 1.6 per second from the rider's
            /// pool and 0.3 from the other; a pool of 1 drains in 0.625 s.
            /// </summary>
            private void StepHarm(float dt)
            {
                if (_harmDone)
                    return;
                SwingGoreBody body = _p.Body;
                // Burning feeds the rider's pool at 0.8 per second.
                if (body != null && body.Burning)
                    _harmHis += 0.8f * dt;
                float fromHim = Mathf.Min(_harmHis, 1.6f * dt);
                float fromAny = Mathf.Min(_harmAny, 0.3f * dt);
                float add = fromHim + fromAny;
                // Below capK 1, total harm is held at HarmMost * capK, and add never goes
                // negative.
                if (capK < 1f)
                    add = Mathf.Max(0f, Mathf.Min(add, HarmMost * Mathf.Clamp01(capK) - _harm));
                _harm += add;
                // Pools are capped after draining: 2.4 for the rider's, 0.45 for the other.
                _harmHis = Mathf.Min(_harmHis - fromHim, 2.4f);
                _harmAny = Mathf.Min(_harmAny - fromAny, 0.3f * 1.5f);
                // _harmAgain delays the raise after a refused attempt; RideAfter acts on the flag.
                if (HarmMost > 0f && _harm >= HarmMost && Time.time >= _harmAgain)
                    _harmRaise = true;
            }

            /// <summary>
            /// True on the roof, or anywhere in the arena except Fall and Gone; never once done or
            /// with HarmMost at zero or below.
            /// </summary>
            public bool HarmCounts
            {
                get
                {
                    return !_harmDone && HarmMost > 0f
                        && (mode == Mode.Roof || (_arena && mode != Mode.Fall && mode != Mode.Gone));
                }
            }

            /// <summary>
            /// Per-frame pour handling: _fury rises toward 1 in 0.25 s while the rider pours into
            /// the ape and falls back over about 1.7 s after. A pour adds harm, flinches, roars and
            /// brings the next roof move forward.
            /// </summary>
            private void StepPour(float dt)
            {
                float now = Time.time;
                string what = null;
                bool pouring = _ridden && _shown && mode != Mode.Fall && mode != Mode.Gone
                    && SwingGiantRide.PouringInto(_root, out what);
                _fury = Mathf.MoveTowards(_fury, pouring ? 1f : 0f, dt * (pouring ? 4f : 0.6f));
                // _pourFor of -1 means no pour; a stop is reported once, then the mark is reset.
                if (!pouring)
                {
                    if (_pourFor >= 0f)
                        SwingApexGiant.TwrSay("the pour into it stopped after " + _pourFor.ToString("0.0") + " s ("
                            + Mathf.RoundToInt(Harm01 * BlowWeightFrom).ToString() + "% of its bar)");
                    _pourFor = -1f;
                    return;
                }
                bool started = _pourFor < 0f;
                if (started)
                {
                    _pourFor = 0f;
                    SwingApexGiant.TwrSay(what + " poured into it from on its " + WhereHeIs()
                        + (HarmCounts
                            ? " (its bar at " + Mathf.RoundToInt(Harm01 * BlowWeightFrom).ToString() + "%)"
                            : " (up the face: its bar doesn't count yet)"));
                }
                _pourFor += dt;
                if (HarmCounts)
                {
                    float secs = Mathf.Max(0.5f, SwingGiantRide.PourSecs);
                    // With capK of 1 a pour fills the whole bar in PourSecs (at least 0.5 s): with
                    // PourSecs 4, a quarter of HarmMost per second.
                    if (capK >= 1f)
                        _harm = Mathf.Min(HarmMost, _harm + HarmMost / secs * dt);
                    else if (!AtFinish)
                        _harmHis += 1.6f * dt;
                    else
                        _harm = Mathf.Min(HarmMost, _harm + HarmMost * (1f - Mathf.Clamp01(capK)) / secs * dt);
                }
                // Flinches at most every 0.2 s.
                if (now - _flinchAt > 0.2f)
                {
                    _flinchAt = now;
                    _ab.Flinch();
                }
                _p.Mouth(0.85f);
                // The next roar is scheduled only when PainRoar actually played, so a refused roar
                // is tried again next frame.
                if (started || now >= _pourRoarAt)
                {
                    if (PainRoar(1f, false))
                        _pourRoarAt = now + UnityEngine.Random.Range(BwFat, 1.8f);
                }
                // Pulls the next roof move to within 0.5 s.
                _rideNext = Mathf.Min(_rideNext, now + 0.5f);
            }

            public float PainAt
            {
                // Time of the last roar that played.
                get { return _painAt; }
            }

            /// <summary>
            /// Plays the pain roar at the head. A plain roar is refused within 1 s of the last one
            /// or while the giant voice is busy; a bellow cuts off the voice instead. Returns
            /// whether it played.
            /// </summary>
            private bool PainRoar(float k, bool bellow = false)
            {
                if (_p == null || _p.root == null)
                    return false;
                float now = Time.time;
                if (!bellow && (now - _painAt < 1f || SwingGiantVoice.Busy))
                    return false;
                if (bellow && SwingGiantVoice.Busy)
                    SwingGiantVoice.Stop();
                _painAt = now;
                Vector3 head = Head;
                float pitch = UnityEngine.Random.Range(0.95f, 1.05f);
                // Loudness runs from 1 at k = 0 to ApeFlipFor at k = 1.
                float loud = Mathf.Lerp(1f, ApeFlipFor, Mathf.Clamp01(k));
                _p.Mouth(1f);
                SwingSfx.BodyImpact("monkey_threat", head, BwFat * loud, 45f, 0.6f * pitch, 1f, 0.18f, 0f);
                SwingSfx.BodyImpact("big_cat_hurt", head, 1.05f * loud, 45f, 0.68f * pitch, 1f, 0.18f, 0f);
                if (bellow)
                {
                    SwingSfx.BodyImpact("bear_roar", head, 1.5f, 80f, 0.55f * pitch, 1f, BkHeave, 0.35f);
                    SwingSfx.BodyImpact("big_cat_roar", head, ApeFlipFor, 80f, ApeTrkFitMost * pitch, 1f, BkHeave, 0f);
                }
                return true;
            }

            /// <summary>
            /// After-step: fades the pose, then on the roof acts on a flagged raise by raising the
            /// broken tag on the story giant, or on this root when there is none.
            /// </summary>
            private void RideAfter(float dt)
            {
                EaseBlow(dt);
                if (!_harmRaise || _harmDone || mode != Mode.Roof)
                    return;
                _harmRaise = false;
                Transform giant = SwingStoryApex.Giant;
                if (giant == null)
                    giant = _root;
                SwingApexGiant.TwrSay("it has taken enough on the crown (" + _harm.ToString("0") + " of "
                    + HarmMost.ToString("0") + "): it reels and goes off");
                SwingGiantTags.RaiseBroken(giant, "APE", "the damage it took");
                // Harm counts as done only when the tag is listed as lost; otherwise _harmAgain
                // makes StepHarm flag a retry one second later.
                _harmDone = SwingGiantTags.Lost.Contains("APE");
                if (!_harmDone)
                {
                    _harmAgain = Time.time + 1f;
                    SwingApexGiant.TwrSay("(the act said not now: asked again in a second)");
                }
            }

            /// <summary>
            /// Stagger drift speed: a half-sine profile over StagFor * TwrT seconds whose integral
            /// is exactly reach, so the whole stagger moves the body (0.04 + 0.1 * _stagK) * s; at
            /// _stagK 0.5 that is 0.09 * s, fastest at the middle.
            /// </summary>
            private Vector3 StagVel(float dt)
            {
                float s = SwingApexGiant.TwrS;
                float secs = StagFor * SwingApexGiant.TwrT;
                float along = Mathf.Clamp01(_stagT / StagFor);
                float reach = (0.04f + 0.1f * _stagK) * s;
                return _stagDir * (reach * Mathf.PI / (2f * secs) * Mathf.Sin(Mathf.PI * along));
            }

            /// <summary>
            /// Advances a running stagger: rear, backward pitch and twist to _stagSide rise and
            /// fall on a sine arc scaled by _stagK.
            /// </summary>
            private void StepStagger(float dt)
            {
                if (_stagT < 0f)
                    return;
                _stagT += dt / SwingApexGiant.TwrT;
                float along = Mathf.Clamp01(_stagT / StagFor);
                float arc = Mathf.Sin(Mathf.PI * along);
                float k = _stagK;
                _ab.Rear(0.3f * k * arc);
                _ab.Pitch(-16f * k * arc);
                _ab.Twist(_stagSide * 18f * k * arc);
                // The squash fires once, past 60% of the stagger.
                if (!_stagSet && along > 0.6f)
                {
                    _stagSet = true;
                    _ab.Squash(BkHeave * k);
                }
                // At the end the stagger clears itself to -1, the mark TakeHarm and RideEnd use
                // for none.
                if (along >= 1f)
                {
                    _stagT = -1f;
                    _ab.Rear(0f);
                    _ab.Pitch(0f);
                    _ab.Twist(0f);
                }
            }

            /// <summary>
            /// Idle wobble for a hurt ape: nothing below 30% harm, then pitch at 0.31 Hz and twist
            /// at 0.23 Hz scaled by (harm - 0.3) / GrabHunt.
            /// </summary>
            private void Unsteady(float now)
            {
                float harm = Harm01;
                if (harm < 0.3f)
                    return;
                float k = (harm - 0.3f) / GrabHunt;
                _ab.Pitch(6f * k * Mathf.Sin(now * 2f * Mathf.PI * 0.31f));
                _ab.Twist(7f * k * Mathf.Sin(now * 2f * Mathf.PI * 0.23f + ApeFlipFor));
                // The mouth opens only while the 0.45 Hz sine is above 0.97, about 8% of each 2.2
                // s cycle.
                if (Mathf.Sin(now * 2f * Mathf.PI * 0.45f) > 0.97f)
                    _p.Mouth(0.35f * k);
            }
        }

        public sealed partial class TowerRock
        {
            /// <summary>
            /// Each TowerRock is either a cube made by Make or a street prop wrapped by Hold; it
            /// registers itself into the caller's list on construction.
            /// </summary>
            private Transform _t;           // the body (a primitive), or the climbed prop's own
            private SwingStreetProp _prop;  // set when this ring IS a street prop: it is what keeps its own body
            private Vector3 _p, _v;         // feet and fall speed
            private Vector3 _spinAx;
            private float _spin;
            private float _r;              // load radius
            private readonly List<TowerRock> _list;
            /// <summary>
            /// Shared by every slab Make builds, created on the first call; the per-slab tint goes
            /// through a property block instead.
            /// </summary>
            private static Material _mat;
            // A climbed rock swings from the climber's hand: its spot is the hand's
            // (kept by Carry), its angle the swing under the hand's own inertia
            // (a hand that moves or jerks flings it out and round)
            private bool _swing;
            private Vector3 _gripL, _swAx;      // the grip (local), the swing axis (world, horizontal)
            private Vector3 _handWas, _handV;   // last hand, its speed-made-acceleration
            private Quaternion _rot0;           // the rock's own angle when it was taken
            private float _sw, _swV;            // swing angle and its speed
            private Color _grit;
            private bool _flying;
            private float _age = -1f;
            private float _swL = 1f;        // the swing's true length, for the pendulum
            /// <summary>
            /// Adding here ties each rock to the list passed in.
            /// </summary>
            private TowerRock(List<TowerRock> list) { _list = list; list.Add(this); }

            public static TowerRock Make(Transform under, Vector3 at, Vector3 size,
                Color grit, List<TowerRock> list)
            {
                // Load radius is 0.3 times the size's length: a 1 x 1 x 1 slab gives about 0.52.
                var ring = new TowerRock(list) { _grit = grit, _r = 0.5f * size.magnitude * 0.6f, _p = at };
                if (_mat == null)
                    _mat = SwingLairKit.Std("The tower's facade, torn",
                        new Color(0.62f, 0.61f, 0.58f), 0.15f, 0f);
                var d = SwingPrimitives.Create(under, "A slab of the tower's face~nomerge",
                    PrimitiveType.Cube, _mat);
                d.localScale = size;
                d.position = at;
                // Each slab gets a random orientation on all three axes.
                d.rotation = Quaternion.Euler(UnityEngine.Random.value * 360f,
                    UnityEngine.Random.value * 360f, UnityEngine.Random.value * 360f);
                var mr = d.GetComponent<MeshRenderer>();
                // The tint is set per renderer, blending grit toward the facade colour by AimHold,
                // so the shared material is left unchanged.
                if (mr != null) { var b0 = new MaterialPropertyBlock(); b0.SetColor("_Color", Color.Lerp(grit, new Color(0.62f, 0.61f, 0.58f), AimHold)); mr.SetPropertyBlock(b0); }
                ring._t = d;
                return ring;
            }

            /// <summary>The climb's grip on a street prop: the prop IS the rock. It
            /// keeps its own body, and it weighs and hurts what it hangs from.</summary>
            public static TowerRock Hold(SwingStreetProp prop, List<TowerRock> list)
            {
                // No primitive is made: the prop's own transform is the body, with a radius of at
                // least 0.6.
                var ring = new TowerRock(list)
                {
                    _prop = prop,
                    _t = prop.transform,
                    _p = prop.transform.position,
                    _grit = new Color(0.55f, 0.56f, 0.58f),
                    _r = Mathf.Max(0.6f, prop.radius * 2f),
                };
                prop.roofTouched = true;
                return ring;
            }

            /// <summary>Held: the body stays at the climber's spot, and it swings
            /// from it like a pendulum -- a hand that moves or jerks flings it out
            /// and round.</summary>
            public void Carry(Vector3 at)
            {
                // Ignored once thrown or when the body is missing.
                if (_flying || _t == null)
                    return;
                _p = at;
                // Without a swing the body simply snaps to the hand.
                if (!_swing) { _t.position = at; return; }
                // Clamping dt keeps the finite differences finite on a zero-length frame and tame
                // on a long one.
                float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);
                // Hand velocity and acceleration come from finite differences of successive
                // positions; accelerations above 900 are cut to 900 along the same direction.
                Vector3 vel = (at - _handWas) / dt;
                Vector3 ace = (vel - _handV) / dt;   // the slab's pull is this, sidewise
                _handWas = at; _handV = vel;
                if (ace.sqrMagnitude > 900f * 900f) ace = ace.normalized * 900f;
                // the pendulum (angle 0: hanging straight down under the hand),
                // plus the body's own air resistance in its swing
                Vector3 tangent = Vector3.Cross(_swAx, Vector3.down);
                // Pendulum equation with hand forcing and damping: gravity term -(G / _swL) sin
                // angle, minus the hand's tangential acceleration over length, minus 1.6 times
                // angular speed; with G 9.81, _swL 1 and angle 0.5 rad the gravity term is about
                // -4.70 rad/s².
                float acc = -(G / _swL) * Mathf.Sin(_sw)
                          - Vector3.Dot(ace, tangent) / _swL - 1.6f * _swV;
                _swV += acc * dt;
                // The angle is held within 1.4 rad either way, so the body never swings over the
                // top.
                _sw = Mathf.Clamp(_sw + _swV * dt, -1.4f, 1.4f);
                Quaternion q = Quaternion.AngleAxis(_sw * Mathf.Rad2Deg, _swAx) * _rot0;
                // Places the body so its grip point, scaled by its world scale, sits at the hand
                // after the rotation.
                _t.SetPositionAndRotation(at - q * Vector3.Scale(_t.lossyScale, _gripL), q);
            }
        }
    }
}
