using System;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        public sealed partial class TowerApe
        {
            // -------- Gone into the light, and out of him again --------

            // Gone (only called on the roof, where he cannot be reached).
            public bool StepShrink(float t, float dt, out bool man)
            {
                man = false;
                // With no form change running or no body present, this reports done at once, with
                // the man shown, so the caller can't stall.
                if (!_shOn || _p == null || _p.root == null) { man = true; return true; }
                StepRocks(dt);
                if (_shDone) { man = true; return true; }

                float S = TwrS;
                if (t < 1.5f)
                {
                    // the bite: up onto the hind legs, fists out, mouth
                    // open, crest up. He does not have long.
                    if (!_shStart)
                    {
                        _shStart = true;
                        _ab.Flinch(); _ab.Act(3);
                        _p.Mouth(1f);
                        _p.Call("monkey_threat", 1f, 0.2f, 60f);
                    }
                    // The rise reaches its full height at about 62% of the bite (a = 1/1.6) and
                    // holds there while the feet keep easing.
                    float a = t / 1.5f, e = Smooth(a);
                    float rise = Mathf.Sin(Mathf.PI / 2f * Mathf.Min(1f, a * 1.6f));
                    Vector3 at = Vector3.Lerp(_shFrom, _shTo, e);
                    // Velocity comes from this frame's step and is kept horizontal, and a
                    // near-zero dt gives zero rather than dividing by it.
                    Vector3 v = dt > 1e-5f ? (at - _feet) / dt : Vector3.zero;
                    v.y = 0f;
                    _ab.Rear(0.85f * rise);
                    _ab.Pitch(-20f * rise);
                    _ab.Face(_shYaw);
                    _ab.Fists(_p.ShoulderPos(0) + Vector3.up * (0.3f * S), _p.ShoulderPos(1) + Vector3.up * (0.3f * S));
                    _ab.Open(1f, 1f);
                    _ab.Drive(at, v, false, dt);
                    _feet = at; _yaw = _shYaw;
                    return false;
                }

                // The man forms at the silhouette's core. The light sweeps
                // upward on its timeline, eased the same way; when it is
                // gone the body is swapped (ape out, bare man in).
                float p = Mathf.Clamp01((t - 1.5f) / 1.7f);
                if (_rfc == null)
                {
                    // The ape is what is on the climb, so he is what goes.
                    _rfc = SwingFormChange.Begin("APE", null, _shPivot + Vector3.up * ApeLineMost, false,
                        default(Vector3));
                    _rfc.From = _p.Skin;
                    _apeBake.Drop();
                    Flash(_shPivot, 0f, 1f); // the Q read: that was the change
                }
                // The ape's body stands there while the light rises over
                // it: standing, not angled, so the disintegration reads.
                if (!_rfc.OldGone) { _ab.Face(_shYaw); _ab.Drive(_feet, Vector3.zero, false, dt); }
                _rfc.Core = _shPivot + Vector3.up * ApeLineMost;
                if (!_rfc.Done)
                    _rfc.Step(Mathf.Max(0f, t - 1.5f - _rfc.T));
                man = _rfc.ManShown || _rfc.Done;
                // Once the old form is gone, the ape's model goes off
                // with it, or it floats there over where he is.
                if (_rfc.OldGone && _p.root != null && _p.root.gameObject.activeSelf)
                {
                    if (_p.Skin != null) _p.Skin.forceRenderingOff = true;
                    _p.root.gameObject.SetActive(false);
                }

                // The shrink lasts 1.5 + 1.7 = 3.2 time units. Until then the change keeps
                // stepping.
                if (p < 1f) return false;
                FinishShrink();
                man = true; return true;
            }
            public void FinishShrink()
            {
                // This is idempotent, so a second call, whether from StepShrink or from BeginGrow,
                // does nothing.
                if (_shDone) return;
                if (!_shOn) { _shOn = true; _shPivot = _feet; } // called outside the climb: where he is
                _shDone = true;
                _apeBake.Drop();
                if (_rfc != null) { _rfc.End(); _rfc = null; }
                Flash(_shPivot, 0f, 1f);
                if (_p != null)
                {
                    if (_p.Skin != null) _p.Skin.forceRenderingOff = true;
                    if (_p.root != null) _p.root.gameObject.SetActive(false);
                }
                _shown = false;
                TwrSay("gone into the light: the man");
            }

            // Out (from the finish: harmed enough on the face).
            public void BeginGrow(Vector3 feet, float yaw)
            {
                if (!_shDone) FinishShrink();
                _feet = feet; _yaw = yaw; _vel = Vector3.zero;
                _grOn = true; _grT = 0f; _grRoar = false;
                HarmAgain();
                if (_p != null && _p.root != null) _p.root.gameObject.SetActive(true);
                // The ape is activated but kept unrendered; the form change shows it as it forms.
                if (_p != null && _p.Skin != null) _p.Skin.forceRenderingOff = true; // the ape
                _ab.Rear(0f); _ab.Pitch(0f); _ab.Twist(0f); _ab.Crouch(0f);
                _ab.Fists(null, null); _ab.Open(0f, 0f); _ab.Face(yaw);
                // The change forms the ape out of the man: its core is
                // where the man stands, when he is there.
                if (_rfc != null) _rfc.End();
                _rfc = SwingFormChange.Begin(null, "APE", feet + Vector3.up * ApeLineMost, false, default(Vector3));
                _rfc.To = _p.Skin;
                SwingRival.ChangeManShown(true);
                // If no rival is live, the change's core falls back to the feet at ape height.
                _rfcCore = SwingRival.Live != null ? SwingRival.ChangeManCore : feet + Vector3.up * ApeLineMost;
                TwrSay("out of him again at " + feet.ToString("0") + ": the gorilla erupts");
            }
            public bool StepGrow(float dt)
            {
                if (!_grOn || _p == null || _p.root == null) return true;
                _grT += dt;
                var him_ = him != null ? him() : null;
                if (him_ != null)
                {
                    Vector3 d = him_.Value - _feet;
                    d.y = 0f;
                    if (d.sqrMagnitude > 0.25f) { float want = YawOf(d); _yaw = Mathf.MoveTowardsAngle(_yaw, want, 60f * dt); }
                }
                _ab.Face(_yaw);
                _ab.Look(him_);
                _ab.Drive(_feet, Vector3.zero, false, dt);

                // He stands there while the change plays out.
                bool man = true;
                if (_rfc != null)
                {
                    if (_rfc.ManShown && SwingRival.Live != null)
                        _rfcCore = SwingRival.ChangeManCore; // the one the change stood him at
                    _rfc.Core = _rfcCore;
                    _rfc.Step(dt);
                    if (!_rfc.ManShown) SwingRival.ChangeManShown(false);
                    // The breath goes at the top, over the sweep.
                    if (_rfc.Breathe && !_grRoar)
                    {
                        _grRoar = true; Roar();
                        _p.Call("monkey_threat", 1f, BkSlam, 60f);
                    }
                    man = _rfc.NewReal || _rfc.Done;
                    if (man) { _rfc.End(); _rfc = null; }
                }
                // If the change ended before its breath cue, or there was no change at all, the
                // roar still happens once.
                if (!_grRoar && man) { _grRoar = true; Roar(); _p.Call("monkey_threat", 1f, BkSlam, 60f); }
                StepRocks(dt);
                if (!man) return false;

                // The ape, alone on the tower, from the top of the change.
                _grOn = false;
                // This clears the shrink state so that a later StepShrink starts from scratch.
                _shOn = false; _shDone = false; _apeBake.Drop();
                if (_p.Skin != null) _p.Skin.forceRenderingOff = false;
                Flash(_feet, 0f, 1f);
                _shown = true;
                Gore(true);
                mode = Mode.Roof;
                _roofSince = Time.time;
                _nextBeat = 0f; _beatUntil = -9f; _hurtStop = -9f;
                _swatCool = Time.time + 1.5f;
                _grabCool = Time.time + PlungePullG;
                HarmAgain(); // a fresh face: a fresh wound
                TwrSay("full again on the crown: round two");
                return true;
            }

            // -------- The ride: on the tower's face, braced while grasping --------
            //
            // The person is on it while it climbs, hauls or stands on the
            // crown. It fights him off with what the climb is not using:
            // a shudder through the trunk that tears at its ledges, a
            // grind that turns its side into the face with him on it, or
            // a swat of the free hand when the other three are planted.
            float K { get { return Mathf.Min(2.4f, Mathf.Clamp(FightK, 0f, 2f) * (1f + 0.5f * _fury)); } }
            float Kc { get { return Mathf.Min(1.6f, Mathf.Clamp(FightK, 0.3f, SkFor) * (1f + 0.5f * _fury)); } }

            // How far it is harmed, of the most it can take
            public float Harm01 { get { return HarmMost > 0f ? Mathf.Clamp01(_harm / HarmMost) : 0f; } }
            public bool AtFinish { get { return capK < 1f && HarmMost > 0f && _harm >= HarmMost * capK - 0.01f; } }
            public void HarmTo(float k01)
            {
                if (!_harmDone) _harm = Mathf.Max(_harm, HarmMost * Mathf.Clamp01(k01));
            }

            public bool Ridden { get { return _ridden; } }

            // Where he holds on, and which way the surface there faces
            static Vector3 RiderAt { get { return SwingGiantRide.RiderAt; } }
            static Vector3 RiderN { get { return SwingGiantRide.RiderNormal; } }
            Vector3 PelvisMid { get { return (_p.HipPos(0) + _p.HipPos(1)) * 0.5f; } }

            void Axes(out Vector3 spine, out Vector3 right, out Vector3 back)
            {
                spine = Chest - PelvisMid;
                spine = spine.sqrMagnitude > 1e-4f ? spine.normalized : Vector3.up;
                right = _p.ShoulderPos(1) - _p.ShoulderPos(0);
                // This removes the part of the shoulder line that runs along the spine, so that
                // right, spine and back form an orthogonal frame.
                right = right - spine * Vector3.Dot(right, spine);
                // If the shoulders sit on the spine line the projection vanishes, and the right
                // axis is rebuilt from the body yaw instead.
                if (right.sqrMagnitude < 1e-4f)
                    right = Vector3.Cross(Vector3.up, Quaternion.Euler(0f, _p.Yaw, 0f) * Vector3.forward);
                right.Normalize();
                back = Vector3.Cross(spine, right).normalized;
            }

            static float SegDist(Vector3 p, Vector3 a, Vector3 b)
            {
                Vector3 ab = b - a; float t = ab.sqrMagnitude;
                float s = t > 1e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / t) : 0f;
                // Projects p onto segment a-b with the parameter clamped to 0..1, so points past
                // either end measure to that end; a zero-length segment falls back to the distance
                // from a.
                return (p - (a + ab * s)).magnitude;
            }

            // The quadratic bezier the limb walks
            static Vector3 Bez(Vector3 a, Vector3 c, Vector3 b, float w)
            {
                // This is de Casteljau's form of a quadratic bezier. w = 0 gives a, w = 1 gives b,
                // and c is pulled toward but never reached, so at w = 0.5 the point is a/4 + c/2 +
                // b/4.
                return Vector3.Lerp(Vector3.Lerp(a, c, w), Vector3.Lerp(c, b, w), w);
            }

            // Keep the wrist inside the reach
            static Vector3 InReach(Vector3 sh, Vector3 p, float arm)
            {
                // The 0.98 margin keeps the wrist just short of full extension. A point exactly at
                // arm length is pulled in to 0.98 of it along the same direction from the
                // shoulder.
                if ((p - sh).magnitude <= 0.98f * arm) return p;
                return sh + (p - sh).normalized * (0.98f * arm);
            }

            // The name of the part of the body he holds on to.
            string WhereHeIs()
            {
                int j = SwingGiantRide.RiderJoint;
                var b = _p != null ? _p.Body : null;
                if (b == null || b.plan == null || j < 0 || j >= b.plan.Count) return "body";
                return b.plan.Names[j];
            }

            void RideWho()
            {
                _riddenWas = _ridden;
                _ridden = _root != null && (mode == Mode.Climb || mode == Mode.Haul || mode == Mode.Roof)
                          && SwingGiantRide.Rides(_root);
                if (_ridden == _riddenWas) return;
                if (_ridden)
                {
                    _rideDue = -1f; // no seize carried over
                    if (mode == Mode.Climb) _rideNext = Time.time + UnityEngine.Random.Range(ApeFlipFor, 2.2f);
                    TwrSay("he's on it" + (mode == Mode.Roof ? " on the crown" : " up the face") + ", on its " + WhereHeIs());
                }
                else TwrSay("he's off it");
            }

            int HandFor(Vector3 R, Vector3 N)
            {
                float S = TwrS; float arm = _p.ArmLen;
                Vector3 spine, right, back; Axes(out spine, out right, out back);
                int best = -1; float near = float.MaxValue;
                for (int i = 0; i < 2; i++)
                {
                    Vector3 sh = _p.ShoulderPos(i), el = _p.ElbowPos(i), wr = _p.HandPos(i);
                    float d = (R - sh).magnitude;
                    // A shoulder too far from him can't reach, and one too close has no room to
                    // swing. The limits are 0.88 of the arm and 0.12 of the tower scale.
                    if (d > 0.88f * arm || d < 0.12f * S) continue;
                    // This skips a hand whose own upper arm or forearm already lies across his
                    // point, since the swat would start inside him.
                    if (SegDist(R, sh, el) < 0.1f * S || SegDist(R, el, wr) < ThrowStrike * S) continue;
                    // The sign flips for the left hand, so a positive lat always means he is on
                    // that hand's own side of the chest.
                    float lat = Vector3.Dot(R - Chest, right) * (i == 1 ? 1f : -1f);
                    // When he is on the back, a hand only counts if he is on its own side and not
                    // well below the chest.
                    if (Vector3.Dot(N, back) > 0.45f && (lat < -0.03f * S || Vector3.Dot(Chest - R, spine) > 0.2f * S)) continue;
                    if (d < near) { near = d; best = i; }
                }
                // The nearest reaching shoulder wins. A result of -1 sends PickFace toward a grind
                // or a shudder, and it can mark the ape as quiet.
                return best; // -1 = no hand can reach him
            }

            // How close the body comes to the face under a turn of the
            // chest and of the hips about the vertical, and how close he
            // does, held where he is on it.
            void HugClear(float chestDeg, float hipDeg, Vector3 R, Vector3 N,
                          out float ape, out float him)
            {
                SwingPrimateBody.Anatomy live = SwingPrimateBody.Of(SwingPrimateBody.Kind.Gorilla);
                float S = TwrS;
                Vector3 pl = FaceAt(_u, 0f), nrm = _n; // the ape's frame
                // The offset of a point held under a rotation about the
                // vertical, over whatever face it is measured against
                float Off(Vector3 p, Vector3 piv, Quaternion qu, float rr)
                {
                    return Vector3.Dot(piv + qu * (p - piv) - pl, nrm) - rr;
                }
                Vector3 chest = Chest, pelv = PelvisMid;
                Quaternion qc = Quaternion.AngleAxis(chestDeg, Vector3.up),
                           qh = Quaternion.AngleAxis(hipDeg, Vector3.up);
                ape = Mathf.Min(Off(chest, chest, qc, live.trunkR * S),
                                Off(pelv, pelv, qh, 0.95f * live.trunkR * S));
                for (int i = 0; i < 2; i++)
                {
                    ape = Mathf.Min(ape, Off(_p.ShoulderPos(i), chest, qc, ApeSpinFor * live.armR * S));
                    ape = Mathf.Min(ape, Off(_p.HipPos(i), pelv, qh, ApeSpinFor * live.legR * S));
                }
                // If he is not riding, him stays at float.MaxValue, which Press's 1e5 check reads
                // as "no rider".
                him = float.MaxValue;
                if (!_ridden) return;
                // Chest and pelvis, joined by a hip that turns on its own:
                // his point turns with the part of the trunk he is on
                Vector3 seg = chest - pelv;
                float seg2 = seg.sqrMagnitude;
                // t places him along the pelvis-to-chest segment, from 0 at the pelvis to 1 at the
                // chest. A degenerate trunk counts him as being on the chest.
                float t = seg2 > 1e-4f ? Mathf.Clamp01(Vector3.Dot(R - pelv, seg) / seg2) : 1f;
                // The remapped smooth blend means the bottom fifth of the trunk turns with the
                // hips and the top fifth with the chest; the 0.2 to 0.8 stretch between them
                // blends the two.
                float ang = Mathf.Lerp(hipDeg, chestDeg, Smooth((t - 0.2f) / 0.6f));
                // His point is pushed out along the normal by his own depth and then rotated with
                // the part of the trunk he is on. A smaller value means he is nearer the face.
                him = Off(R + N * ShrinkFor, Vector3.Lerp(pelv, chest, t),
                          Quaternion.AngleAxis(ang, Vector3.up), 0.32f);
            }

            // The turn to put a clear side to the face: he has to come
            // closer to it than the ape does, and the planted hand on
            // that side has to stay in reach.
            bool HugTurn(Vector3 R, Vector3 N, out float turn, out float tw)
            {
                turn = tw = 0f;
                float S = TwrS;
                float lat = Vector3.Dot(R - Chest, _side);
                // If he is within 0.05 of the tower scale of the midline, there is no clear side
                // to turn.
                if (Mathf.Abs(lat) < 0.05f * S) return false;
                // The turn goes away from the side he is on, which swings his side in toward the
                // face.
                float dir = lat > 0f ? -1f : 1f;
                int k = lat > 0f ? 0 : 1;
                Vector3 pv = Chest, pt = _climb.At(k);
                float reach = 0.97f * _p.ArmLen;
                float[] hrs = { 0f, 0.5f, -0.7f };
                // The search runs through chest turns of 30, 39.5, 49, 58.5 and 68 degrees, trying
                // three hip-twist ratios at each. The first pair that passes is taken, so smaller
                // turns are preferred.
                for (float mn = 30f; mn <= 68f; mn += 9.5f)
                    for (int li = 0; li < hrs.Length; li++)
                    {
                        float chest = dir * mn;
                        float w = Mathf.Clamp(hrs[li] * chest, -40f, MegaLine);
                        // The twist is split evenly. For example, a chest of 40 with a ratio of
                        // 0.5 gives w = 20, so hip = 50 and sk = 30, each kept within 75 degrees.
                        float hip = chest + 0.5f * w, sk = chest - 0.5f * w;
                        if (Mathf.Abs(hip) > 75f || Mathf.Abs(sk) > 75f) continue;
                        Vector3 sh = pv + Quaternion.AngleAxis(hip, Vector3.up) * (_p.ShoulderPos(k) - pv);
                        // The shoulder is turned by the hip angle and must stay within 0.97 of the
                        // arm's reach of its planted grip on that side, or the hold would tear
                        // loose.
                        if ((pt - sh).magnitude > reach) continue;
                        float ape, man;
                        HugClear(hip, sk, R, N, out ape, out man);
                        // He has to end up at least 0.12 closer to the face than the ape's own
                        // nearest part, or the grind would hit the ape first.
                        if (man >= ape - 0.12f) continue;
                        turn = chest; tw = w;
                        return true;
                    }
                return false;
            }

            // The third hand comes off the climb and closes on him; it
            // follows his point on the face, and never goes into the
            // ape's own body.
            void Press(float aim, bool toHim, float dt)
            {
                float S = TwrS;
                // Only when he is actually on it does it press onto him;
                // otherwise it eases toward the aim.
                float clear, him;
                HugClear(0f, 0f, RiderAt, RiderN, out clear, out him);
                // The target depth aims 0.1 past him, and it is capped below so it never passes
                // the ape's own clearance minus 0.05.
                float u = toHim && _ridden && him < 1e5f ? him + 0.1f : aim - _ridePress;
                u = Mathf.Min(u, clear - 0.05f);
                // The target is always clamped to the range -0.3 to +0.2 of the tower scale before
                // it is smoothed.
                float a = Mathf.Clamp(_ridePress + u, -0.3f * S, 0.2f * S);
                _ridePress = Mathf.SmoothDamp(_ridePress, a, ref _ridePressV, 0.12f * TwrT,
                    float.PositiveInfinity, dt);
            }

            void BeginMove(RideMove m) { _rideMove = m; _rideT = 0f; _rideFlag = _rideFlag2 = false; }
            void EndRide()
            {
                _rideMove = RideMove.None; _rideT = -1f; _rsOn = false;
                // The quiet flag multiplies the wait by ApeFarMost, so an ape with nothing to
                // reach with retries on a different schedule.
                _rideNext = Time.time + UnityEngine.Random.Range(PlungePullG, 5f) * (_quiet ? ApeFarMost : 1f) * gapK;
                _ab.Twist(0f);
            }

            void RideFace(float dt)
            {
                float now = Time.time;
                if (_rideT < 0f)
                {
                    // This is a frame-rate-independent exponential ease, so the roll, turn and
                    // shift relax at the same speed at any dt.
                    float ease = 1f - Mathf.Exp(-dt / BkSlam);
                    _rideRoll = Mathf.Lerp(_rideRoll, 0f, ease);
                    _rideTurn = Mathf.Lerp(_rideTurn, 0f, ease);
                    _rideShift = Vector3.Lerp(_rideShift, Vector3.zero, ease);
                    if (Mathf.Abs(_ridePress) > 0.001f) Press(0f, false, dt);
                    else { _ridePress = 0f; _ridePressV = 0f; }
                    // A new move is only picked while he rides, the ape fights, and no throw, hurt
                    // stop or beat is running and the cooldown has passed.
                    if (_ridden && FightsRider && K > 0.01f && _throwT < 0f && _hurtStop <= now
                        && _beatUntil <= now && now >= _rideNext)
                        PickFace(now);
                    // PickFace may have started a move. If it didn't, including when it is waiting
                    // for footing, this frame ends here.
                    if (_rideT < 0f) return;
                }
                _rideT += dt / TwrT;
                switch (_rideMove)
                {
                    case RideMove.Shudder: StepShudder(dt); break;
                    case RideMove.Grind: StepGrind(dt); break;
                    case RideMove.SwatFace: StepRideSwat(true, dt); break;
                    default: EndRide(); break;
                }
            }

            void PickFace(float now)
            {
                Vector3 R = RiderAt, N = RiderN;
                int hand = HandFor(R, N);
                // A swat needs the other hand and both legs planted, so the ape still hangs by
                // three limbs.
                bool grab = hand >= 0 && _climb.Planted(1 - hand) && _climb.Planted(2) && _climb.Planted(3);
                if (_rideDue < 0f) _rideDue = now;
                // If a hand could reach but the footing isn't planted yet, it waits up to BwFat
                // before giving up on the swat.
                if (hand >= 0 && !grab && now - _rideDue < BwFat) return; // wait a little for the footing
                _rideDue = -1f;
                float hugTurn, hugW;
                bool good = HugTurn(R, N, out hugTurn, out hugW);
                float kSwat = grab ? ApeSpinFor : 0f;
                float kHug = good ? 1f : 0f;
                // The shudder is always open to it, and more so in a fury.
                float kGrind = StagFor + 1.5f * _fury;
                // This is a weighted draw. The grind weight StagFor + 1.5·fury is never zero here,
                // so the fallback branch can always be picked.
                float roll = UnityEngine.Random.value * (kSwat + kHug + kGrind);
                _quiet = hand < 0 && !good;
                if (roll < kSwat) { StartRideSwat(hand, R, N, true); return; }
                if (roll < kSwat + kHug)
                {
                    _hugTurn = hugTurn; _hugTw = hugW;
                    _hugDust = 0f; _hugSound = 0f;
                    BeginMove(RideMove.Grind);
                    _p.Mouth(GrabHunt);
                    _p.Call("monkey_threat", 1f, 0.3f, 30f);
                    TwrSay("it turns its " + (hugTurn < 0f ? "right" : "left")
                           + " side into the face to grind him off (" + hugTurn.ToString("0")
                           + " deg, him on its " + WhereHeIs() + ")");
                }
                else
                {
                    BeginMove(RideMove.Shudder);
                    _p.Mouth(0.5f);
                    _p.Call("monkey_threat", 0.8f, 0.3f, 30f);
                    TwrSay("a shudder through it on the face (him on its " + WhereHeIs()
                           + (_quiet ? ", out of its reach" : "") + ")");
                }
            }

            // The shudder: the trunk rolls about the vertical and the
            // crest tears at the ledges the hands are holding; the third
            // hand braces through the hit.
            void StepShudder(float dt)
            {
                float t = _rideT; float S = TwrS; float k = K;
                // The press ramps in over the first 0.4, holds, then releases between 1.25 and
                // 1.55, matching the shudder's own end.
                Press(0.035f * S * Smooth(t / 0.4f) * (1f - Smooth((t - 0.4f - 0.85f) / 0.3f)), false, dt);
                if (t >= 0.4f && !_rideFlag2)
                {
                    _rideFlag2 = true;
                    // The crumble happens once, at the hit, on each hand grip that is planted.
                    for (int i = 0; i < 2; i++) if (_climb.Planted(i)) TwrCrumble(_climb.At(i), _n);
                    _p.Call("monkey_threat", BwFat, 0.2f, MegaLine);
                }
                float s = Mathf.Clamp01((t - 0.4f) / 0.85f);
                // A squared sine envelope starts and ends at zero slope, so the 2.4 Hz roll fades
                // in and out without a jump.
                float env = Mathf.Sin(Mathf.PI * s); env *= env;
                float th = 2f * Mathf.PI * 2.4f * Mathf.Max(0f, t - 0.4f);
                _rideRoll = k * 5f * env * Mathf.Sin(th);
                _rideShift = (_side * (k * 0.012f * S * env * Mathf.Sin(th + 0.4f))
                             + Vector3.up * (k * 0.008f * S * env * Mathf.Sin(2f * th))); // one toward the far edge, one small rise
                _ab.Twist(k * 14f * env * Mathf.Sin(th - 0.5f));
                // At t = 1.55, with the envelope already at zero, the roll and shift are reset
                // outright before the move ends.
                if (t >= 1.55f) { _rideRoll = 0f; _rideShift = Vector3.zero; EndRide(); }
            }

            // The grind: the whole body turns so the near side faces the
            // wall with him on it, and holds; the third hand braces
            // through the turn and the hold, and lets off at the end.
            void StepGrind(float dt)
            {
                float t = _rideT; float S = TwrS; float k = K;
                float dn; // 1 at the face, easing off near the end
                if (t < 0.55f) dn = Smooth(t / 0.55f);
                else if (t < 1.55f) dn = 1f;
                else dn = 1f - Smooth((t - 0.55f - 1f) / 0.5f);
                _rideTurn = _hugTurn * dn;
                // The hips come round a little less than the chest, so
                // the torso twists, one joint against the other
                _ab.Twist(_hugTw * dn);
                bool pressNow = t >= 0.55f && t < 1.55f;
                Press(0f, pressNow, dt);
                // The body rocks along the face while it holds, side to
                // side and up and down, to scrape him off.
                float u = Mathf.Clamp01((t - 0.55f) / 1f);
                float env = Mathf.Sin(Mathf.PI * u); env *= env;
                float th = 2f * Mathf.PI * 1.05f * Mathf.Max(0f, t - 0.55f);
                // The cos - 1 term never goes above zero, so the rock only dips down from the rest
                // height and never lifts.
                _rideShift = (_side * Mathf.Sin(th) * (0.022f * S) + Vector3.up * (Mathf.Cos(th) - 1f) * (0.014f * S))
                             * (k * env);
                // Scraping at the face, with a rate limit so it does not
                // sound constant
                if (pressNow && _ridden)
                {
                    Vector3 ofH = RiderAt + RiderN * ShrinkFor;
                    Vector3 fc = FaceAt(_u, 0f);
                    float dH = Vector3.Dot(ofH - fc, _n);
                    // The dust and the scrape sound each have their own cooldown, 0.12 and 0.55,
                    // and both fire only while he is within 0.45 of the face.
                    if (dH < 0.45f && Time.time >= _hugDust) { _hugDust = Time.time + 0.12f; TwrCrumble(ofH - _n * dH, _n); }
                    if (dH < 0.45f && Time.time >= _hugSound) { _hugSound = Time.time + 0.55f; SwingSfx.Scene("throw_scrape", ofH, ApeSpinFor, ApeAimPlant, 22000f); }
                    // _rideFlag2 makes the impact land once per grind, the first time he comes
                    // within reach of the wall.
                    if (!_rideFlag2 && dH < 0.45f) { _rideFlag2 = true; SwingBodyImpacts.Landing(ofH - _n * dH, TwrKg * CD0, 2f, false); TwrSay("it grinds him on the face"); }
                }
                if (t >= 2.05f)
                { _rideTurn = 0f; _rideShift = Vector3.zero; EndRide(); }
            }

            // The swatting hand leaves its grip for the fist; the other
            // keeps its hold on the climb
            void RideFaceHand(ref Vector3? gl, ref Vector3? gr, ref Vector3? fl, ref Vector3? fr,
                              ref float ol, ref float or_)
            {
                int i = _rsHand;
                // Only the swatting side gives up its grip. The other side keeps or regains its
                // climb grip so that it still holds.
                if (i == 0) { gl = null; fl = _rsFist; ol = _rsOpen; if (gr == null) gr = _climb.At(1); }
                else { gr = null; fr = _rsFist; or_ = _rsOpen; if (gl == null) gl = _climb.At(0); }
                _hand = 1 - i;
            }

            // Starts one grab run. From a face hold the hand starts from
            // its grip on the face; otherwise from the wrist.
            void StartRideSwat(int i, Vector3 R, Vector3 N, bool face)
            {
                _rsHand = i; _rsDealt = false; _rsOn = face;
                _rsFrom = face ? _climb.At(i) : _p.WristPos(i);
                _rsAt = R + N * 0.4f;
                _rsN = N; _rsFist = _rsFrom; _rsOpen = 0f;
                BeginMove(face ? RideMove.SwatFace : RideMove.SwatRide);
                _p.Mouth(GrabHunt); // the beat is coming: it opens its mouth through it
                _p.Call("monkey_threat", 1f, 0.3f, 30f);
                TwrSay("its " + (i == 1 ? "right" : "left") + " hand off the " + (face ? "face" : "crown")
                       + " at him on its " + WhereHeIs());
            }
        }
    }
}
