/*
 * Drives a tower-climbing giant ape through its last stages: hauling itself over a roof lip,
 * moving about on a roof tier, and tearing a slab from the face to throw. `ToTopNow` sets up a
 * haul (start point, lip hand anchors, duration) and switches to Haul mode. `StepHaul` then plays
 * it out and hands off either to Climb on the next face or to Roof mode. `Throw` arms a throw that
 * `ThrowHand` plays out through tear, wind-up, release and recovery, sharing `_held`, `_throwT`
 * and the tear, wind and release points with `Tear` and `Release`. On the roof, `StepRoof` picks a
 * goal, then `OnLevel` and `Route` keep it on the tier and around the tier above.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        public sealed partial class TowerApe
        {
            private void StepHaul(float dt)
            {
                float s = SwingApexGiant.TwrS;
                float t = Time.time;
                // Haul progress runs from 0 to 1 over `_topFor` seconds, floored at 0.1 so a zero
                // duration cannot divide by zero.
                float q = Mathf.Clamp01((t - _topAt) / Mathf.Max(0.1f, _topFor));
                {
                    float e = _roofY + BkSlam;
                    // True when more tiers remain toward `_goal`; on finishing, the haul then
                    // leads into another climb instead of roof life.
                    bool pend = _tier < _goal && _tier < Top;
                    float kk = 0f;
                    Vector3 w;
                    // The first 62% of the haul lifts the feet straight up to the roof target
                    // height. The remaining 38% walks them inward by `_topIn` with a small hop.
                    // For example, q = 0.81 gives m = Smooth(0.5).
                    if (q < 0.62f) { w = _topFrom; w.y = Mathf.Lerp(_topFrom.y, e, Smooth(q / 0.62f)); }
                    else { float m = Smooth((q - 0.62f) / 0.38f); kk = m; w = _topFrom - _n * (_topIn * m);
                        w.y = e + Mathf.Sin(m * Mathf.PI) * 0.05f * s; }
                    // Velocity is taken by finite difference of the scripted foot point, so the
                    // animator sees motion consistent with the path.
                    Vector3 v = (w - _feet) / Mathf.Max(0.001f, dt); _feet = w;
                    if (q < 0.62f)
                    {
                        SwingPrimate p = _p; Vector3 side = _side;
                        Vector3 n = _n, up = Vector3.up, dn = -n;
                        Vector3 supBack = (_topL + _topR) * 0.5f;
                        // While hauling, the hands are posed by hand below rather than held by
                        // climb grips, so climb grips are cleared.
                        p.gripAt[0] = p.gripAt[1] = null; p.climbOn = false;
                        p.HaulPose(w, supBack, n, _roofY, dt, t - _topAt < 1.5f * dt, out Vector3 pel, out Vector3 spi, out float hh, out Vector3 gL, out Vector3 gR);
                        float Rr = (p.a.thigh + p.a.shin) * s, Rb = 0.97f * p.ArmLen, tr = p.a.trunk * s;
                        // Each hand's reach fraction stays 0 until its distance from its lip
                        // anchor exceeds a set fraction of arm length, then ramps to 1 over the
                        // next 0.2. The left hand uses the constant `ApeTrkFitMost` as that
                        // fraction; the right hand uses 0.8.
                        float reachL = Smooth(Mathf.Clamp01(((gL - _topL).magnitude / Rb - ApeTrkFitMost) / 0.2f));
                        float reachR = Smooth(Mathf.Clamp01(((gR - _topR).magnitude / Rb - 0.8f) / 0.2f));
                        // The new hand spots lie inward over the roof (`dn` points into the roof),
                        // at least 0.3 past the lip. The left and right spots are staggered by
                        // ±0.08 of trunk length.
                        Vector3 gsL = _topL + dn * Mathf.Max(0.3f, Vector3.Dot(gL - _topL, dn) - 0.08f * tr);
                        Vector3 gsR = _topR + dn * Mathf.Max(0.3f, Vector3.Dot(gR - _topR, dn) + 0.08f * tr);
                        // A hand lerps from its lip anchor to its new spot, lifted on a sine arc
                        // that peaks mid-reach and is zero at both ends.
                        Vector3 rrL = Vector3.Lerp(_topL, gsL, reachL) + up * (Mathf.Sin(reachL * Mathf.PI) * GrabClose * s);
                        Vector3 rrR = Vector3.Lerp(_topR, gsR, reachR) + up * (Mathf.Sin(reachR * Mathf.PI) * GrabClose * s);
                        // Hand targets are kept within 0.98 of arm length of the pose's grip
                        // points, so the arm IK never has to fully straighten.
                        if ((rrL - gL).magnitude > 0.98f * Rb) rrL = gL + (rrL - gL).normalized * (0.98f * Rb);
                        if ((rrR - gR).magnitude > 0.98f * Rb) rrR = gR + (rrR - gR).normalized * (0.98f * Rb);
                        _ab.Fists(null, null);
                        // The hands open most in the middle of a reach and are closed while
                        // planted at either end.
                        _ab.Open(Mathf.Sin(reachL * Mathf.PI) * 0.6f, Mathf.Sin(reachR * Mathf.PI) * 0.6f);
                        for (int sh = 0; sh < 2; sh++)
                        {
                            float qq = sh == 0 ? reachL : reachR;
                            p.gripSurf[sh] = up; p.gripTip[sh] = Vector3.Slerp((dn * 0.96f + up * ShrinkFor).normalized, dn, qq).normalized;
                            p.gripCurl[sh] = Mathf.Lerp(0.55f, 0.85f, qq);
                            // Hip points sit 0.066·s either side of the pelvis. Each foot hangs
                            // 0.8 leg length below its hip.
                            Vector3 R = pel + side * ((sh == 0 ? -1f : 1f) * 0.066f * s);
                            float footY = R.y - 0.8f * Rr;
                            // While low, a foot is pressed onto the wall plane at offset `CD0`
                            // from the lip line. It is kept at least 0.3 below the roof edge.
                            Vector3 fb = R - n * (Vector3.Dot(R - supBack, n) - CD0); fb.y = Mathf.Min(footY, _roofY - 0.3f);
                            Vector3 fz = fb + dn * 0.3f; fz.y = _roofY;
                            // `shl` moves a foot from the wall onto the roof as it rises from 0.6
                            // below the roof to roof level. For example, a foot 0.3 below the roof
                            // gives Smooth(0.5). Its surface normal turns from `n` to up to match.
                            float shl = Smooth(Mathf.Clamp01((footY - (_roofY - 0.6f)) / 0.6f));
                            p.footAt[sh] = Vector3.Lerp(fb, fz, shl);
                            p.footSurf[sh] = Vector3.Slerp(n, up, shl).normalized;
                            p.footTip[sh] = Vector3.Slerp(up, dn, shl).normalized;
                            p.footCurl[sh] = 0.3f;
                        }
                        p.heldRoll = 0f; p.heldPelvis = pel; p.heldSpine = spi;
                        _ab.Held(w, rrL, rrR, n, n, 0, 1f, v, n, 0.3f, dt);
                    }
                    else
                    {
                        // In the walk-in phase the ape faces into the roof. The rear blend,
                        // applied only when another tier follows, grows with walk-in progress
                        // `kk`.
                        _p.climbOn = false; _p.gripAt[0] = _p.gripAt[1] = null; _ab.Face(SwingApexGiant.YawOf(-_n));
                        if (pend) _ab.Rear(0.85f * kk);
                        _ab.Drive(w, v, false, dt);
                    }
                }
                if (q >= 1f)
                {
                    float at = _roofY;
                    // This test matches `pend`, re-evaluated on completion.
                    if (_tier < _goal && _tier < Top)
                    {   // a lined-up setback: onto it, climb the next face
                        _climb.Reset();
                        // Lateral position on the new face comes from projecting the feet onto the
                        // face's side axis, clamped to that tier's width.
                        _tier++; SetFace(_tier, _n); _u = Mathf.Clamp(Vector3.Dot(_feet - _face0, _side), -UMax(_tier), UMax(_tier));
                        _y = at; _v = 0f; _ab.Rear(0f); mode = SwingApexGiant.TowerApe.Mode.Climb;
                        SwingApexGiant.TwrSay("up on the setback at " + at.ToString("0") + " m; on up the next face (" + _shape.tiers[_tier].max.y.ToString("0") + " m)");
                        return;
                    }
                    _climb.Reset();
                    _yaw = SwingApexGiant.YawOf(-_n); _vel = Vector3.zero;
                    SwingSfx.Scene("land_heavy", _feet, BwFat, 28f, 22000f);
                    SwingBodyImpacts.Landing(_feet, SwingApexGiant.TwrKg * 0.1f, 4f, true);
                    SwingElephantFx.Dust(_feet, Vector3.up, 200f, 0.1f, false);
                    mode = SwingApexGiant.TowerApe.Mode.Roof; _roofSince = t; _lvlAt = t; _ab.Rear(0f);
                    // `_arena` latches, so `onTop` fires only on the first roof arrival.
                    bool first = !_arena; _arena = true;
                    SwingApexGiant.TwrSay(_tier == Top ? "on the crown, " + at.ToString("0") + " m up, the mast over it" : "up on the setback at " + at.ToString("0") + " m");
                    if (first && onTop != null) onTop();
                }
            }
            public void StageOnCrown()
            {
                ToTopNow();
                if (mode != SwingApexGiant.TowerApe.Mode.Haul) return;
                // Backdating the start by `_topFor + 0.1` makes q clamp to 1. The single
                // `StepHaul` call below then runs the completion branch at once, and `_goal` and
                // `_tier` are both `Top`, so it lands in Roof mode.
                _topAt = Time.time - _topFor - 0.1f;
                StepHaul(CD0);
            }
            public void ToTopNow()
            {
                // Only a climbing ape can be sent up; any other mode leaves this a no-op, and
                // `StageOnCrown` then skips its finish too.
                if (mode != SwingApexGiant.TowerApe.Mode.Climb) return;
                float s = SwingApexGiant.TwrS;
                // Any throw in progress is cancelled and a held slab dropped, since the hands are
                // about to be scripted for the haul.
                _throwT = -1f; ThrowDrop();
                _goal = Top; if (_tier != Top) { _climb.Reset(); _tier = Top; SetFace(_tier, _n); _u = Mathf.Clamp(_u, -UMax(_tier), UMax(_tier)); }
                // The climb height is raised to at least 0.8·s below the roof, so the haul starts
                // near the lip.
                _y = Mathf.Max(_y, _roofY - 0.8f * s);
                Vector3 feet = FaceAt(_u, _y) + _n * 0.45f;
                // The lip point sits 0.05 below the tier's lip top. It is pushed out from the face
                // by a small gap plus a share of the lip overhang.
                Vector3 lip = FaceAt(_u, _y + 1f); lip.y = _shape.lipTop[_tier] - 0.05f; lip += _n * (0.04f + GrabHunt * _shape.lipOut[_tier]);
                _topAt = Time.time; _topFrom = feet; _topFor = ApeFlipFor * SwingApexGiant.TwrT / SwingApexGiant.TwrQuick;
                _feet = feet; _topIn = HaulIn(feet);
                // The two hand anchors straddle the lip point, `BkSlam`·s either side along the
                // face.
                _topL = lip - _side * (BkSlam * s); _topR = lip + _side * (BkSlam * s);
                SwingApexGiant.TwrPlanted(_topL, _n); SwingApexGiant.TwrPlanted(_topR, _n);
                mode = SwingApexGiant.TowerApe.Mode.Haul; RideEnd(); SwingApexGiant.TwrSay("sent to the top (a developer's row)");
            }

            // ---- concrete throw -----------------------------------------------
            public bool Throw()
            {
                // A throw can start only while climbing, with no throw already running, a body
                // present and no rider.
                if (mode != SwingApexGiant.TowerApe.Mode.Climb || _throwT >= 0f || _p == null) return false;
                if (_ridden || _rideT >= 0f) return false;
                Vector3? h = him != null ? him() : null; if (!h.HasValue) return false;
                // The throwing hand is the one whose shoulder is nearer the target. On a tie it is
                // hand 0.
                float dl = (h.Value - _p.ShoulderPos(0)).sqrMagnitude, dr = (h.Value - _p.ShoulderPos(1)).sqrMagnitude;
                _throwHand = dr < dl ? 1 : 0; _throwT = 0f; _torn = _thrown = false; _held = null;
                _from = _climb.At(_throwHand);
                return true;
            }
            /// <summary>
            /// Overrides the climb's hand targets for one frame. The throwing hand gets a free
            /// target and grip, and the other hand keeps its climb grip.
            /// </summary>
            private void ThrowHand(float dt, ref Vector3? gl, ref Vector3? gr, ref Vector3? fl, ref Vector3? fr, ref float ol, ref float or)
            {
                float s = SwingApexGiant.TwrS, tt = SwingApexGiant.TwrT;
                // Throw time is normalized by `TwrT`, so the sequence below ends at W = 1.5, that
                // is, after 1.5·`TwrT` seconds.
                _throwT += dt / tt;
                int hand = _throwHand; Vector3 sh = _p.ShoulderPos(hand);
                Vector3 n = _n, up = Vector3.up, sd = hand == 1 ? _side : -_side;
                Vector3? h = him != null ? him() : null; Vector3 tgt = h.HasValue ? h.Value : sh + n * 30f;
                Vector3 aim = tgt - sh; aim = aim.sqrMagnitude > 1e-4f ? aim.normalized : n;
                float arm = _p.ArmLen;
                // The tear point lies below and outward of the shoulder. It is then snapped to
                // 0.04 off the face plane, so the hand digs into the wall surface.
                _tearAt = sh - up * (0.12f * s) + sd * (0.12f * s); _tearAt -= n * (Vector3.Dot(_tearAt - FaceAt(_u, _tearAt.y), n) - 0.04f);
                _windAt = sh + n * (0.3f * s) + up * (0.32f * s) + sd * (0.22f * s);
                _relAt = sh + aim * (0.92f * arm);
                Vector3 w; float g;
                float W = _throwT;
                // Reach phase (W 0–0.35): the hand moves from its hold to the tear point on a
                // slight outward arc while the grip closes.
                if (W < 0.35f)
                { float a = Smooth(W / 0.35f); w = Vector3.Lerp(_from, _tearAt, a) + n * (Mathf.Sin(a * Mathf.PI) * 0.08f * s); g = Mathf.Sin(a * Mathf.PI * 0.5f); }
                else if (W < 0.85f)
                {
                    // The tear happens once, on the first frame past W = 0.35. The wind-up then
                    // carries the slab toward a point above and behind the shoulder.
                    if (!_torn) { _torn = true; Tear(); }
                    float u = Smooth((W - 0.35f) / 0.5f);
                    w = Vector3.Lerp(_tearAt, _windAt, u); g = 0f;
                    _ab.Twist(-28f * (hand == 1 ? 1f : -1f) * u); // the body turns AWAY to load the throw
                }
                else if (W < 1.05f)
                {
                    // Throw phase (W 0.85–1.05): a smoothstep to the release point, with the grip
                    // shut once past 60% and the twist swinging from −28° to `ApeAimPlant`.
                    float u = (W - 0.85f) / 0.2f; u = u * u * (3f - 2f * u);
                    w = Vector3.Lerp(_windAt, _relAt, u); g = u > 0.6f ? 1f : 0f;
                    _ab.Twist(Mathf.Lerp(-28f, ApeAimPlant, u) * (hand == 1 ? 1f : -1f));
                    if (!_thrown && W >= 0.97f) { _thrown = true; Release(tgt); }
                }
                else if (W < 1.5f)
                {
                    // If a large step skipped the 0.97–1.05 window, the slab is released here
                    // instead, so every throw lets go exactly once.
                    if (!_thrown) { _thrown = true; Release(tgt); }
                    float u = Smooth((W - 1.05f) / 0.45f);
                    w = Vector3.Lerp(_relAt, _climb.At(hand), u); g = Mathf.Lerp(1f, 0f, u);
                    _ab.Twist(Mathf.Lerp(ApeAimPlant, 0f, u) * (hand == 1 ? 1f : -1f));
                }
                else { _throwT = -1f; _ab.Twist(0f); return; }
                // The hand target is kept within 0.98 of arm length from the shoulder.
                if ((w - sh).magnitude > 0.98f * arm) w = sh + (w - sh).normalized * (0.98f * arm);
                if (hand == 0) { gl = null; fl = w; ol = g; if (!gr.HasValue) gr = _climb.At(1); }
                else { gr = null; fr = w; or = g; if (!gl.HasValue) gl = _climb.At(0); }
                // `_hand` is pointed at the other hand; the carried slab follows the throwing
                // hand's position.
                _hand = 1 - hand; if (_held != null) _held.Carry(_p.HandPos(hand));
            }
            private void Tear()
            {
                Vector3 at = _tearAt; SwingApexGiant.TwrPlanted(at, _n); SwingApexGiant.TwrCrumble(at, _n);
                // If no grit colour is found at the tear point, the slab falls back to mid grey.
                Color c = SwingApexGiant.TwrGrit(at, _n, out bool det); if (!det) c = new Color(0.5f, 0.5f, 0.5f);
                // Slab size scales with the square root of the tower scale. For example, `TwrS`
                // 17.5 gives 1× and 70 gives 2×.
                float d = Mathf.Sqrt(SwingApexGiant.TwrS / 17.5f);
                _held = TowerRock.Make(_root, at, new Vector3(2.2f, 1.5f, GrabHunt) * d, c, _rocks);
                SwingSfx.Scene("throw_concrete", at, ApeFlipFor, 30f, 22000f); SwingSfx.Scene("debris_rain", at, 1f, ApeAimPlant, 22000f);
                _p.Mouth(0.8f);
            }
            private void Release(Vector3 at)
            {
                if (_held == null) return;
                // A ridden ape drops the slab rather than throwing it.
                if (_ridden) { ThrowDrop(); return; }
                // The target's velocity goes to the launch with speed 34, so the throw can lead a
                // moving target.
                Vector3 kv = himVel != null ? himVel() : Vector3.zero;
                _held.Launch(at, kv, 34f); _held = null;
                SwingSfx.Scene("whoosh", _p.HandPos(_throwHand), ApeFlipFor, 26f, 22000f); _ab.Act(0); // he lets go
                if (onThrow != null) onThrow("a slab of the face");
                SwingApexGiant.TwrSay("a slab of the tower's face thrown at him");
            }
            private void ThrowDrop() { if (_held != null) { _held.Drop(); _held = null; } }

            // ---- roof life ----------------------------------------------------
            private void StepRoof(float dt)
            {
                float s = SwingApexGiant.TwrS;
                float t = Time.time;
                Vector3? h = him != null ? him() : null;
                Vector3 me = _feet, want = me; float yaw = _yaw;
                // `arena` means the target stands on this same tier; only then does the ape walk
                // straight at him.
                bool arena = h.HasValue && HisLevel(h.Value) == _tier;
                bool ridden = _ridden;
                if (h.HasValue && !ridden)
                {
                    Vector3 d = h.Value - me; d.y = 0f;
                    // Yaw tracks him only when his horizontal distance is past the `BkHeave`
                    // squared threshold, which avoids spinning when he is almost overhead.
                    if (d.sqrMagnitude > BkHeave) yaw = SwingApexGiant.YawOf(d);
                    float far = d.magnitude;
                    if (arena && far > 0.5f * s && !Busy) want = h.Value;
                    else if (!arena && _tier == Top) want = MastStand(h);
                }
                // On a lower tier the ape faces along the ledge rather than at him, except while a
                // swat is under way.
                if (_tier < Top && _swatT < 0f) yaw = AlongLedge(me, h, yaw);
                // A true result from `ArenaWant` ends the step for this frame, skipping all
                // movement and action below.
                if (ArenaWant(h, ridden, t, ref want)) return;
                SwingStoryDamChopper heli = heliNear != null ? heliNear() : null;
                if (_swatT >= 0f && _swatHeli != null) { Vector3 dd = _swatHeli.Position - me; dd.y = 0f; if (dd.sqrMagnitude > 1f) yaw = SwingApexGiant.YawOf(dd); }
                // The goal is clamped onto the tier, then routed around the tier above if the
                // straight path would cross it.
                want = Route(me, OnLevel(_tier, want));
                Vector3 step = want - me; step.y = 0f;
                // Walk speed is 2.6·`TwrT`. The ape stops within 0.6 of the goal, and velocity
                // eases toward target at 4 per second², unless a stagger is running.
                float V = 2.6f * SwingApexGiant.TwrT; Vector3 tgt = step.magnitude > 0.6f ? step.normalized * V : Vector3.zero;
                _vel = _stagT >= 0f ? StagVel(dt) : Vector3.MoveTowards(_vel, tgt, dt * 4f);
                me = OnLevel(_tier, me + _vel * dt);
                _feet = me;
                RideRoof(dt, ref yaw);
                _yaw = Mathf.MoveTowardsAngle(_yaw, yaw, 90f * dt / SwingApexGiant.TwrT);
                // `&&` binds tighter than `||`, so the beat fires when below the top, after 5 s on
                // the crown, or when at the mast stand and nearly facing the goal yaw.
                if (_nextBeat <= 0f && !Busy && (_tier != Top || t - _roofSince > 5f || Flat(me - OnLevel(_tier, MastStand(h))) < ApeFlipFor && Mathf.Abs(Mathf.DeltaAngle(_yaw, yaw)) < 35f))
                    { Beat(2.6f); _nextBeat = t + 11f; }
                if (!Busy && !ridden)
                {
                    // Actions are tried in priority order: swat a helicopter, swat him, grab a
                    // prop off-level within 140, else an idle beat. A failed grab retries only
                    // after 2 s.
                    if (heli != null && t >= _swatCool && HeliInReach(heli)) StartSwat(heli, null);
                    else if (h.HasValue && !ridden && t >= _swatCool && InReach(h.Value)) StartSwat(null, h.Value);
                    else if (h.HasValue && !arena && !ridden && t >= _grabCool && Flat(h.Value - me) < 140f) { if (!GrabProp(h.Value)) _grabCool = t + 2f; }
                    else if (t >= _nextBeat && (!h.HasValue || Flat(h.Value - me) > 0.9f * s)) { Beat(2.2f); _nextBeat = t + (12f + Random.value * 4f) * gapK; }
                }
                StepSwat(dt);
                StepGrab(dt);
                MastHold();
                // The swat, grab and mast steps can change mode. Roof posing is then skipped so it
                // does not overwrite theirs.
                if (mode != SwingApexGiant.TowerApe.Mode.Roof) return;
                _p.climbOn = false; _p.gripAt[0] = _p.gripAt[1] = null;
                if (h.HasValue && !(ridden && _rideT < 0f)) _ab.Look(h); else _ab.Look(null);
                _ab.Face(_yaw);
                _ab.Drive(me, _vel, false, dt);
            }
            private static float Flat(Vector3 d) { return new Vector2(d.x, d.z).magnitude; }
            /// <summary>
            /// The lowest tier counted as arena is two below the top, but never below tier 1.
            /// </summary>
            private int ArenaLow { get { return Mathf.Max(1, Top - 2); } }

            public int Level { get { return mode == SwingApexGiant.TowerApe.Mode.Roof ? _tier : -1; } }
            public bool OnTheCrown { get { return mode == SwingApexGiant.TowerApe.Mode.Roof && _tier == Top; } }
            /// <summary>
            /// Scans from the top tier down to `ArenaLow` and returns the first tier whose roof he
            /// stands on, or −1. A tier counts if he is within 2 below to 0.6·s above its top,
            /// inside its footprint plus 2. He must not be well inside the next tier's footprint,
            /// since that means he is on the higher roof.
            /// </summary>
            private int HisLevel(Vector3 h)
            {
                float s = SwingApexGiant.TwrS;
                for (int ty = Top; ty >= ArenaLow; ty--)
                {
                    Bounds b = _shape.tiers[ty];
                    float y = b.max.y;
                    if (h.y < y - 2f || h.y > y + 0.6f * s) continue;
                    if (Mathf.Abs(h.x - b.center.x) > b.extents.x + 2f || Mathf.Abs(h.z - b.center.z) > b.extents.z + 2f) continue;
                    if (ty < Top) { Bounds nxt = _shape.tiers[ty + 1]; if (Mathf.Abs(h.x - nxt.center.x) < nxt.extents.x - 0.3f && Mathf.Abs(h.z - nxt.center.z) < nxt.extents.z - 0.3f) continue; }
                    return ty;
                }
                return -1;
            }
            private Vector3 OnLevel(int t, Vector3 want)
            {
                float s = SwingApexGiant.TwrS;
                Bounds b = _shape.tiers[t]; Vector3 c = b.center;
                // Goals are clamped to the tier footprint inset by 0.6, with half-widths never
                // below 0.2.
                float gapX = Mathf.Max(0.2f, b.extents.x - 0.6f), gapZ = Mathf.Max(0.2f, b.extents.z - 0.6f);
                float lx = Mathf.Clamp(want.x - c.x, -gapX, gapX), lz = Mathf.Clamp(want.z - c.z, -gapZ, gapZ);
                if (t < Top)
                {
                    Bounds nxt = _shape.tiers[t + 1];
                    // On a lower tier, the tier above is an obstacle grown by a small margin: at
                    // most 0.11·s, or 0.6 of the spare ledge width if that is less.
                    float wx = nxt.extents.x + Mathf.Min(0.11f * s, 0.6f * Mathf.Max(0f, gapX - nxt.extents.x));
                    float wz = nxt.extents.z + Mathf.Min(0.11f * s, 0.6f * Mathf.Max(0f, gapZ - nxt.extents.z));
                    float rx = lx - (nxt.center.x - c.x), rz = lz - (nxt.center.z - c.z);
                    if (Mathf.Abs(rx) < wx && Mathf.Abs(rz) < wz)
                    {
                        // A point inside the obstacle is pushed out along the axis of least
                        // penetration. For example, wx 5 with rx 4 (1 deep) against wz 5 with rz 2
                        // (3 deep) pushes out along x to the +wx edge.
                        if (wx - Mathf.Abs(rx) < wz - Mathf.Abs(rz)) lx = nxt.center.x - c.x + (rx >= 0f ? wx : -wx);
                        else lz = nxt.center.z - c.z + (rz >= 0f ? wz : -wz);
                    }
                }
                else if (_shape.mastH > 0f) { float wxz = Mathf.Min(BkSlam * s, 0.8f * Mathf.Min(gapX, gapZ));
                    Vector2 e = new Vector2(lx - (_shape.mastFoot.x - c.x), lz - (_shape.mastFoot.z - c.z));
                    // On the crown the mast foot is kept clear by a circle. A point inside it is
                    // pushed radially to its rim, or along `_n` if it sits on the centre, then
                    // reclamped to the roof.
                    if (e.magnitude < wxz) { e = (e.sqrMagnitude > 1e-4f ? e.normalized : new Vector2(_n.x, _n.z)) * wxz;
                        lx = Mathf.Clamp(_shape.mastFoot.x - c.x + e.x, -gapX, gapX); lz = Mathf.Clamp(_shape.mastFoot.z - c.z + e.y, -gapZ, gapZ); } }
                return new Vector3(c.x + lx, b.max.y, c.z + lz);
            }
            /// <summary>
            /// If the straight path's midpoint lies over the tier above, four waypoints are tried.
            /// Each lies 9 past one of that tier's corners and is clamped onto this level. Ones
            /// already within 1.5, or whose own leg crosses, are skipped. The one with the shortest
            /// two-leg length is chosen, falling back to the original goal.
            /// </summary>
            private Vector3 Route(Vector3 me, Vector3 want)
            {
                if (_tier >= Top) return want;
                Bounds nxt = _shape.tiers[_tier + 1];
                Vector3 mid = (me + want) * 0.5f;
                if (Mathf.Abs(mid.x - nxt.center.x) > nxt.extents.x || Mathf.Abs(mid.z - nxt.center.z) > nxt.extents.z) return want;
                Vector3 best = want; float bestLen = float.MaxValue;
                for (int k = 0; k < 4; k++)
                {
                    Vector3 c = OnLevel(_tier, nxt.center + new Vector3((k & 1) == 0 ? -nxt.extents.x - 9f : nxt.extents.x + 9f, 0f, (k & 2) == 0 ? -nxt.extents.z - 9f : nxt.extents.z + 9f));
                    if (Flat(c - me) < 1.5f) continue;
                    Vector3 m2 = (me + c) * 0.5f;
                    if (Mathf.Abs(m2.x - nxt.center.x) < nxt.extents.x && Mathf.Abs(m2.z - nxt.center.z) < nxt.extents.z) continue;
                    float len = Flat(c - me) + Flat(want - c);
                    if (len < bestLen) { bestLen = len; best = c; }
                }
                return best;
            }
            private float AlongLedge(Vector3 me, Vector3? h, float yaw)
            {
                // `sd` is horizontal and perpendicular to `nx`. The ape faces whichever way along
                // it points toward him, or toward its current facing if he is absent.
                Vector3 nx = SideOut(_tier + 1, me);
                Vector3 sd = Vector3.Cross(Vector3.up, nx);
                Vector3 fc = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                return SwingApexGiant.YawOf((h.HasValue ? Vector3.Dot(h.Value - me, sd) : Vector3.Dot(fc, sd)) >= 0f ? sd : -sd);
            }
            private Vector3 MastStand(Vector3? h)
            {
                float s = SwingApexGiant.TwrS;
                Vector3 axis = _shape.mastFoot; axis.y = _roofY;
                // The stand point lies 0.17·s beside the mast, across the line from mast to him,
                // on whichever side the feet already are. It is nudged 0.04·s toward him; without
                // him, `_n` gives the direction.
                Vector3 dirn = h.HasValue ? h.Value - axis : _n; dirn.y = 0f;
                dirn = dirn.sqrMagnitude > 1e-3f ? dirn.normalized : _n;
                Vector3 sd = Vector3.Cross(Vector3.up, dirn);
                if (Vector3.Dot(_feet - axis, sd) < 0f) sd = -sd;
                return axis + sd * (0.17f * s) + dirn * (0.04f * s);
            }
        }
    }
}
