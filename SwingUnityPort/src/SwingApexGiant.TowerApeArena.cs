/*
 * Runs the tower ape's arena moves on the tower's stepped levels: choosing to drop one level after
 * him or climb back up, the drop's ballistic fall, the hold on the crown's mast, the swat at him
 * or a close helicopter, and the grab-and-throw of roof props or chunks of the lip. ArenaWant
 * picks a move from his level and its timers and hands off to BeginDrop or BeginUp, which switch
 * mode; StepDrop then runs each frame until the landing switches back to Mode.Roof. StartSwat and
 * GrabProp arm the _swatT and _grabT phase clocks, which StepSwat and StepGrab advance; a negative
 * clock means idle. Grabbed rocks are passed the shared _rocks list, which StepRocks steps and
 * prunes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingApexGiant : MonoBehaviour
    {
        public sealed partial class TowerApe
        {
            /// <summary>
            /// How many entries _rocks holds right now; StepRocks removes the ones that are gone,
            /// so this falls as throws end.
            /// </summary>
            public int Rocks => _rocks.Count;
            /// <summary>The reel he braces for, until it lets off.</summary>
            public float ReelFor => _reel;

            /// <summary>
            /// Whether a drop to the level below or a climb to the one above starts now;
            /// <paramref name="want"/> is where he walks to first.
            /// </summary>
            bool ArenaWant(Vector3? h, bool onIt, float now, ref Vector3 want)
            {
                // Where he is has to hold for a beat before it counts — see <see cref="BwFat"/>.
                int lvl = h.HasValue ? HisLevel(h.Value) : -1;
                // Any change of level restarts the clock, so held is measured from the last
                // change: if he moves at now = 10, held turns true only once now passes 10 +
                // BwFat.
                if (lvl != _hisLvl) { _hisLvl = lvl; _hisLvlSince = now; }
                // While any of these hold, a pending drop or climb is wiped rather than paused, so
                // it has to be chosen again afterwards from fresh timers.
                if (onIt || _stagT >= 0f || _rideT >= 0f) { _dropTo = -1; _upGo = false; return false; }
                bool held = now - _hisLvlSince > BwFat;
                // settled needs a gap of PlungePullG since the last level change, so one drop or
                // climb cannot chain straight into the next.
                bool settled = !Busy && now - _lvlAt > PlungePullG;
                bool starved = Harm01 >= 1f;

                if (starved)
                {
                    _dropTo = -1;
                    // At full Harm01 he gives up chasing and heads for the top, one level per
                    // climb, with _goal set to Top so HaulIn keeps reaching for the next level.
                    if (_tier < Top && !_upGo && !Busy) { _upGo = true; _upN = SideOut(_tier + 1, _feet); _goal = Top; }
                }
                else if (_dropTo < 0 && !_upGo && settled)
                {
                    // He only follows downward when the man is at or above ArenaLow and below him,
                    // and that level has held; the drop is always one level, so with _tier 3 and
                    // lvl 1 he goes to 2 first and only then can choose to drop again.
                    if (lvl >= ArenaLow && lvl < _tier && held && h.HasValue)
                    {
                        _dropTo = _tier - 1; _dropOut = SideOut(_tier, h.Value);
                        Bounds d = _tower; Vector3 hv = h.Value;
                        // The margin is the smaller of 0.3 TwrS and 0.45 of the half-width, so a
                        // narrow level still leaves room inside its edges for his clamped
                        // position.
                        float dx = Mathf.Min(0.3f * TwrS, 0.45f * d.extents.x);
                        float dz = Mathf.Min(0.3f * TwrS, 0.45f * d.extents.z);
                        hv.x = Mathf.Clamp(hv.x, d.min.x + dx, d.max.x - dx);
                        hv.z = Mathf.Clamp(hv.z, d.min.z + dz, d.max.z - dz);
                        // The axis _dropOut points along is snapped onto that face: with _dropOut
                        // = (1, 0, 0) the lip's x becomes d.max.x while z keeps his clamped z, so
                        // the ape drops from the edge point nearest the man's line.
                        if (Mathf.Abs(_dropOut.x) > 0.5f) hv.x = d.center.x + _dropOut.x * d.extents.x;
                        else hv.z = d.center.z + _dropOut.z * d.extents.z;
                        hv.y = _roofY;
                        _dropLip = hv;
                        TwrSay("down off the " + (_tier == Top ? "crown" : "setback") + " after him (to the ledge at " + _shape.tiers[_dropTo].max.y.ToString("0") + " m)");
                    }
                    else if (_tier < Top)
                    {
                        // A climb starts when he is higher and has held there, or after 9 seconds
                        // with the levels still different, which also covers lvl −1 or a level
                        // below ArenaLow; in those last cases the goal is Top.
                        if ((lvl > _tier && held) || (lvl != _tier && now - _lvlAt > 9f))
                        {
                            _upGo = true; _upN = SideOut(_tier + 1, _feet); _goal = lvl > _tier ? lvl : Top;
                        }
                    }
                }
                // Runs after any new plan, but a drop chosen this call has lvl inside the range,
                // so only a drop planned earlier is cancelled once he has held outside it.
                if (_dropTo >= 0 && held && (lvl < ArenaLow || lvl >= _tier)) _dropTo = -1;

                if (_dropTo >= 0)
                {
                    // The approach point sits 0.4 in from the lip, and the drop starts once his
                    // feet are within 0.9 of it on this level and he is free; true tells the
                    // caller a move began this call.
                    want = _dropLip - _dropOut * 0.4f;
                    if (Flat(_feet - OnLevel(_tier, want)) < 0.9f && !Busy) { BeginDrop(); return true; }
                    return false;
                }
                if (_upGo)
                {
                    // The point is rebuilt from his feet each call, so it stays about 3 ahead of
                    // him unless OnLevel brings it back near him; the climb only begins when that
                    // leaves it within 0.8.
                    Vector3 far = OnLevel(_tier, _feet - _upN * 3f);
                    want = far;
                    if (Flat(_feet - far) < 0.8f && !Busy) { BeginUp(); return true; }
                    return false;
                }
                return false;
            }

            void BeginDrop()
            {
                float s = TwrS;
                float g = G;
                int to = _dropTo;
                // Cleared before anything else so ArenaWant cannot start a second drop during this
                // one.
                _dropTo = -1;
                // The jump leaves from where his feet actually are, lifted to the roof height, not
                // from the planned _dropLip.
                Vector3 lip = _feet; lip.y = _roofY;
                Vector3 land = OnLevel(to, lip + _dropOut * (0.12f * s));
                // At least 1 so the flight time is always positive even if the landing point reads
                // level with or above the lip.
                float fall = Mathf.Max(1f, lip.y - land.y);
                _dropVy = 0.12f * s;
                // Flight time solves vy·t − g·t²/2 = −fall for the positive root: with vy 2, g
                // 9.81 and fall 10, sqrt(4 + 196.2) ≈ 14.15, so t ≈ (2 + 14.15) / 9.81 ≈ 1.65 s.
                _dropFor = (_dropVy + Mathf.Sqrt(_dropVy * _dropVy + 2f * g * fall)) / g;
                _dropFrom = lip;
                // Constant horizontal speed that covers lip to landing in exactly that time.
                _dropVh = new Vector3(land.x - lip.x, 0f, land.z - lip.z) / _dropFor;
                _dropT = 0f;
                // The tier changes at take-off, so everything that reads _tier during the fall
                // already treats him as on the lower level.
                _tier = to;
                _yaw = YawOf(_dropOut);
                // The face set is the one of the level he is leaving, capped at Top.
                SetFace(Mathf.Min(Top, to + 1), _dropOut);
                mode = Mode.Drop;
                _lvlAt = Time.time;
                _ab.Act(1);
                _p.Mouth(0.6f);
                SwingSfx.Scene("whoosh", Chest, ApeSpinFor, 30f, 22000f);
            }

            /// <summary>Down off a step: pulled by gravity, landing on the level below.</summary>
            void StepDrop(float dt)
            {
                const float g = G;
                _dropT += dt;
                // Time is capped at the flight time, so the last step puts him exactly on the
                // computed landing point and vel is the touchdown velocity.
                float t = Mathf.Min(_dropT, _dropFor);
                Vector3 f = _dropFrom + _dropVh * t;
                f.y = _dropFrom.y + _dropVy * t - 0.5f * g * t * t;
                Vector3 vel = _dropVh + Vector3.up * (_dropVy - g * t);
                _feet = f;
                Vector3? look = him != null ? him() : null;
                _ab.Look(look); _ab.Face(_yaw);
                _p.climbOn = false;
                // Both grips are cleared every frame of the fall.
                _p.gripAt[0] = _p.gripAt[1] = null;               // the arms are for the landing, not the masonry
                bool airborne = _dropT < _dropFor;
                // Still called on the landing frame, with airborne false.
                _ab.Drive(f, vel, airborne, dt);                  // grounds him the moment he is back on the roof
                if (airborne) return;
                float hit = Mathf.Abs(vel.y);
                // Landing strength scales impact speed against 14 m/s and caps at 1, so a 7 m/s
                // touchdown gives 0.5.
                _ab.Land(Mathf.Clamp01(hit / 14f));
                _ab.Squash(0.5f);
                SwingSfx.Scene("land_heavy", f, ApeFlipFor, 34f, 22000f);
                SwingBodyImpacts.Landing(f, TwrKg * 0.1f, hit, true);
                SwingElephantFx.Dust(f, Vector3.up, 260f, 0.1f, false);
                _vel = Vector3.zero;
                _roofSince = Time.time;
                // Restarting _lvlAt makes ArenaWant wait out PlungePullG again before the next
                // drop or climb.
                _lvlAt = Time.time;
                mode = Mode.Roof;
                TwrSay("down on the ledge at " + _roofY.ToString("0") + " m (" + hit.ToString("0") + " m/s)");
            }

            /// <summary>Back to the wall at the step's foot, and up to the next level's face.</summary>
            void BeginUp()
            {
                _upGo = false;
                // Captured before the tier moves up: the climb starts at the roof he is standing
                // on.
                float to = _roofY;
                _climb.Reset();                                   // would else carry a lateral up a wall it has left
                // Capped at Top, so a call from the top level keeps the same tier.
                _tier = Mathf.Min(Top, _tier + 1);
                SetFace(_tier, _upN);
                // His place along the wall, measured along _side from _face0 after the new face is
                // set, and clamped to the half-width UMax gives for this tier.
                _u = Mathf.Clamp(Vector3.Dot(_feet - _face0, _side), -UMax(_tier), UMax(_tier));
                _y = to; _v = 0f;
                // No ceiling and normal pace for a fresh climb.
                ceiling = float.MaxValue; pace = 1f;
                _ab.Rear(0f);
                mode = Mode.Climb;
                _lvlAt = Time.time;
                TwrSay("back up the face over its ledge (to " + _roofY.ToString("0") + " m)");
            }

            /// <summary>How far his wrist from this level's face, through the slab he is on.</summary>
            float HaulIn(Vector3 feet)
            {
                float s = TwrS;
                // While the goal is still above, the reach is out to the next level's face, less
                // 0.45 to clear its ledge; otherwise it is out to the wall 0.35 TwrS behind his
                // feet on this level. Both are floored at 0.3.
                if (_tier < _goal && _tier < Top)
                {
                    // Onto the next level, reaching clear of its ledge.
                    return Mathf.Max(0.3f, Vector3.Dot(feet - FacePoint(_tier + 1, _n), _n) - 0.45f);
                }
                Vector3 wall = OnLevel(_tier, feet - _n * (0.35f * s));
                return Mathf.Max(0.3f, Vector3.Dot(feet - wall, _n));
            }

            /// <summary>Cross the chest with a hand on the pole — and keep doing it, so the mast stands.</summary>
            /// <remarks>
            /// The hold ends the moment his arms are for something else.
            /// </remarks>
            void MastHold()
            {
                // Reset first on every call, so the hold lasts only while it is called each frame
                // and all of the checks below keep passing.
                _ab.beatHold = -1;
                if (_tier != Top || mode != Mode.Roof || _shape.mastH <= 0f || _p == null) return;
                // Any swat, grab, ride, stagger, being ridden or moving faster than 0.8 ends the
                // hold that frame.
                if (_swatT >= 0f || _grabT >= 0f || _rideT >= 0f || _stagT >= 0f || _ridden || _vel.magnitude > 0.8f) return;
                int best = -1;
                Vector3 at = Vector3.zero;
                float bd = float.MaxValue;
                // Of the two shoulders, the one whose grip point on the mast is nearest wins, and
                // only if it is within 0.95 of an arm's length.
                for (int k = 0; k < 2; k++)
                {
                    Vector3 sh = _p.ShoulderPos(k);
                    Vector3 g = MastGrip(sh);
                    float hd = (g - sh).magnitude;
                    if (hd < 0.95f * _p.ArmLen && hd < bd) { bd = hd; best = k; at = g; }
                }
                if (best < 0) return;
                _ab.beatHold = best;
                _ab.beatHoldAt = at;
                // While a chest-beat is playing the fists are left to it; beatHold and beatHoldAt
                // are still set for it.
                if (!_ab.Beating)
                {
                    if (best == 0) _ab.Fists(at, null); else _ab.Fists(null, at);
                    // The holding hand stays nearly closed on the pole and the other shut.
                    _ab.Open(best == 0 ? 0.1f : 0f, best == 1 ? 0.1f : 0f);
                }
            }

            /// <summary>Where a hand closes on the pole, a little round the cone.</summary>
            Vector3 MastGrip(Vector3 from)
            {
                Vector3 f = _shape.mastFoot;
                // Height up the mast from its foot, a little below the shoulder, kept between 1
                // and 2 short of the top, but never under 1 even on a mast under 3 tall.
                float dy = Mathf.Clamp(from.y - f.y - 0.04f * TwrS, 1f, Mathf.Max(1f, _shape.mastH - 2f));
                // The pole tapers from mastR0 at the foot to mastR1 at full height: at dy 10 on a
                // 20-tall mast the radius is halfway between.
                float r = Mathf.Lerp(_shape.mastR0, _shape.mastR1, dy / Mathf.Max(1f, _shape.mastH));
                Vector3 axis = f + Vector3.up * dy;
                Vector3 outDir = from - axis; outDir.y = 0f;
                // Falls back to _n when the shoulder is straight above the axis and there is no
                // horizontal direction to take.
                outDir = outDir.sqrMagnitude > 1e-4f ? outDir.normalized : _n;
                return axis + outDir * (r + 0.035f * TwrS);
            }

            void Beat(float secs)
            {
                _ab.Beat(secs);
                // The hold on _beatUntil outlasts the beat by 0.6 s.
                _beatUntil = Time.time + secs + 0.6f;
                _ab.Act(3);
                TwrSay(_tier == Top ? "the chest-beat on the crown, a hand round the mast" : "the chest-beat on the setback at " + _roofY.ToString("0") + " m");
            }

            bool InReach(Vector3 him)
            {
                float s = TwrS;
                Vector3 d = him - Chest;
                float up = him.y - _feet.y;
                // Reach is horizontal distance from the chest under 0.62 TwrS, with his height
                // from 2 below the feet up to StagFor TwrS above them.
                return Flat(d) < 0.62f * s && up > -2f && up < StagFor * s;
            }

            /// <summary>Close enough to swat, and not down.</summary>
            bool HeliInReach(SwingStoryDamChopper c)
            {
                if (c == null || c.Down) return false;
                Vector3 sh = (_p.ShoulderPos(0) + _p.ShoulderPos(1)) * 0.5f;
                // Measured from midway between the shoulders, with 9.5 beyond the arm, since the
                // rotor sweeps wider than the hull position.
                return (c.Position - sh).magnitude < _p.ArmLen + 9.5f;
            }

            void StartSwat(SwingStoryDamChopper heli, Vector3? at)
            {
                _swatT = 0f; _swatHit = false; _swatHeli = heli;
                // Without a helicopter, at must have a value; reading Value on an empty Nullable
                // throws.
                Vector3 aim = heli != null ? heli.Position : at.Value;
                // Forehand or backhand, by which side of him it is on: a swat is one arm in a wide arc.
                Vector3 right = Quaternion.Euler(0f, _yaw, 0f) * Vector3.right;
                // Side of the chest by the ape's own right: a target on the right or dead ahead
                // gives hand 1, which StepSwat strikes with as the right arm.
                _swatHand = Vector3.Dot(aim - Chest, right) >= 0f ? 1 : 0;
                _swatAt = aim;
                _ab.Act(1);
                TwrSay(heli != null ? "a swat at the helicopter come in close" : "a swat at him");
            }

            /// <summary>
            /// The swat, at the helicopter come in close or at him.
            /// </summary>
            void StepSwat(float dt)
            {
                if (_swatT < 0f) return;
                float t = TwrT; float s = TwrS;
                // The clock runs in units of TwrT: cock to 0.4, strike to 0.58, follow-through to
                // 0.95, then the end; with TwrT 1 s the strike itself lasts 0.18 s.
                _swatT += dt / t;
                int hand = _swatHand;
                float sgn = hand == 1 ? 1f : -1f;
                Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, fwd);
                Vector3 shoulder = _p.ShoulderPos(hand);
                // Held, not latched at the top, so it can come onto him while it is still up.
                if (_swatHeli != null && !_swatHeli.Down) _swatAt = _swatHeli.Position;
                else if (_swatHeli == null && him != null) { Vector3? a = him(); if (a.HasValue && _swatT < 0.42f) _swatAt = a.Value; }
                Vector3 d = _swatAt - shoulder; float dist = d.magnitude;
                Vector3 dir = dist > 1e-3f ? d / dist : fwd;
                float arm = _p.ArmLen;

                // Cocked out to the side and a little behind, then swung across and out.
                Vector3 cock = shoulder + Vector3.up * (0.3f * s) - fwd * (0.12f * s) + right * (sgn * 0.32f * s);
                Vector3 contact = shoulder + dir * (0.97f * arm);
                // The follow-through ends across the body and down, at 0.8 of the arm.
                Vector3 held = shoulder + (dir - right * sgn * 0.8f + Vector3.down * 0.4f).normalized * (0.8f * arm);

                Vector3? target;
                if (_swatT < 0.4f)
                {
                    float a = Smooth(_swatT / 0.4f);
                    target = Vector3.Lerp(_p.HandPos(hand), cock, a);
                    _ab.Rear(StagFor * a);
                    _ab.Twist(-26f * sgn * a);
                }
                else if (_swatT < 0.58f)
                {
                    // Squaring the fraction starts the strike slow and ends it fast: at halfway
                    // the hand has covered a quarter.
                    float a = (_swatT - 0.4f) / 0.18f; a *= a;           // accelerate into it
                    target = Vector3.Lerp(cock, contact, a);
                    _ab.Twist(Mathf.Lerp(-26f, 30f, a) * sgn);
                    _ab.Lean(0.6f * a);
                    // The contact volume is made once per swat, and only for a swat at him; its
                    // callback knocks the player along the hand's horizontal velocity, or straight
                    // ahead if that is near zero, then hurts and shakes him.
                    if (_swatW == null && _swatHeli == null)
                    {
                        SwingGoreBody body = _p.Body;
                        SwingContact.Part[] parts = body != null ? SwingContact.Of(body, hand == 1 ? SwingContact.Strikes.RightArm : SwingContact.Strikes.LeftArm, null) : null;
                        _swatW = SwingContact.Animal(_root, parts, 0f, 0.3f * t, 280f, 70f, 140f, "the man's gorilla's swat", false, tch =>
                        {
                            SwingPlayerCombatState ps = FindFirstObjectByType<SwingPlayerCombatState>();
                            if (SwingPlayerDamage.Dead || ps == null) return;
                            Vector3 kv = tch.vel; kv.y = 0;
                            kv = kv.sqrMagnitude > 1e-4f ? kv.normalized : fwd;
                            ps.TakeRivalBlow(kv.x, kv.z, true);
                            SwingPlayerDamage.Hurt(ps, 1.5f, "the man's gorilla");
                            ps.AddShake(BwFat);
                        }, TwrKg / 80f);
                    }
                    // _swatHit keeps the helicopter from being hit more than once per swing; the
                    // hit needs the hand within 9 of it during the strike.
                    if (!_swatHit && _swatHeli != null && !_swatHeli.Down && (_p.HandPos(hand) - _swatHeli.Position).magnitude < 9f)
                    {
                        _swatHit = true;
                        Vector3 via = _swatHeli.Position - Chest; via.y = 0;
                        via = via.sqrMagnitude > 1e-3f ? via.normalized : fwd;
                        SwingSfx.Scene("impact_steel", _swatHeli.Position, SkFor, MegaLine, 22000f);
                        SwingSfx.Scene("metal_tear", _swatHeli.Position, BwFat, MegaLine, 22000f);
                        _swatHeli.Hurt(999f, via + Vector3.down * 0.3f, true);
                        Swatted++;
                        _ab.Act(3);
                        TwrSay("it swats the helicopter out of the air");
                    }
                }
                else if (_swatT < 0.95f)
                {
                    float a = Smooth((_swatT - 0.58f) / 0.37f);
                    target = Vector3.Lerp(contact, held, a);
                    _ab.Twist(Mathf.Lerp(30f, 0f, a) * sgn);
                    _ab.Lean(Mathf.Lerp(0.6f, 0f, a));
                    _ab.Rear(Mathf.Lerp(StagFor, 0f, a));
                }
                else
                {
                    target = null; _swatT = -1f; _swatHeli = null; _swatW = null;
                    _ab.Twist(0f); _ab.Lean(0f); _ab.Rear(0f);
                    // Cool-down of 1.6 to 2.6 TwrT, scaled by gapK: with TwrT 1 s and gapK 1 that
                    // is 1.6–2.6 s before the next swat.
                    _swatCool = Time.time + (1.6f + UnityEngine.Random.value) * t * gapK;
                }

                // Targets are held to 0.98 of the arm so the hand never aims past full reach; a
                // null target on the last step lets the fists go.
                if (target.HasValue && (target.Value - shoulder).magnitude > 0.98f * arm)
                    target = shoulder + (target.Value - shoulder).normalized * (0.98f * arm);
                if (hand == 0) _ab.Fists(target, null); else _ab.Fists(null, target);
                _ab.Open(0f, 0f);
            }

            /// <summary>The centre of a prop's bounds, in its own space, a little above centre.</summary>
            static Vector3 PropGrip(SwingStreetProp p)
            {
                Renderer[] rs = p.GetComponentsInChildren<Renderer>();
                // The small box at the pivot is only used when the prop has no renderers.
                Bounds b = new Bounds(p.transform.position, Vector3.one * 0.2f);
                bool any = false;
                foreach (Renderer r in rs) { if (r == null) continue; if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
                // Returned in the prop's local space, so the grip follows the prop when it moves
                // or is held.
                return p.transform.InverseTransformPoint(b.center + Vector3.up * (BkSlam * b.size.y));
            }

            static string PropName(SwingStreetProp p)
            {
                // Null is the case of a rock broken from the lip, where no prop is held.
                if (p == null) return "a piece of the setback's edge";
                // The mast's own bits, before the generic coat kinds that look like a dish or a subpanel.
                if (p.transform.Find("Rungs") != null) return "a section of the mast's ladder";
                if (p.transform.Find("Lamp") != null) return "the mast's beacon";
                if (p.transform.Find("Panels") != null) return "a broadcast array";
                if (p.transform.Find("Guys") != null) return "an antenna on its guy wires";
                switch (p.kind)
                {
                    case SwingStreetProp.Kind.Dish: return "a dish";
                    case SwingStreetProp.Kind.AcUnit: return "a floodlight";
                    case SwingStreetProp.Kind.Duct: return "a railing";
                    case SwingStreetProp.Kind.Vent: return "a binocular stand";
                    case SwingStreetProp.Kind.WaterTank: return "the water tank";
                    default: return "the roof's " + p.kind;
                }
            }

            /// <summary>Whether a prop sparks when torn: the mast's electrics and kit, not its ladder.</summary>
            static bool Electric(SwingStreetProp p) => p != null && p.transform.Find("Rungs") == null && (p.kind == SwingStreetProp.Kind.Aerial || p.kind == SwingStreetProp.Kind.Dish
                || p.kind == SwingStreetProp.Kind.AcUnit || p.transform.Find("Lamp") != null);

            bool GrabProp(Vector3 him)
            {
                float s = TwrS;
                _prop = null;
                // Something to bring down is on the rooftop he is on.
                float bestS = 0.55f * s;            // the loose thing right by his feet first
                Vector3 ct = Chest; ct.y = _roofY;
                IReadOnlyList<SwingStreetProp> roofs = SwingStreetProp.Roofs;
                for (int i = 0; i < roofs.Count; i++)
                {
                    SwingStreetProp p = roofs[i];
                    if (p == null || p.body == null) continue;
                    Vector3 pos = p.transform.position;
                    // Kept to props between 2 below the roof and 0.8 TwrS above it, so nothing on
                    // another level is picked.
                    if (pos.y < _roofY - 2f || pos.y > _roofY + 0.8f * s) continue;
                    float flat = Flat(pos - ct);
                    if (flat >= bestS) continue;
                    Vector3 g = PropGrip(p);
                    // The grip has to be within 1.05 of an arm from shoulder 1, the hand StepGrab
                    // uses.
                    if ((p.transform.TransformPoint(g) - _p.ShoulderPos(1)).magnitude > 1.05f * _p.ArmLen) continue;
                    bestS = flat; _prop = p; _gripAt = g;
                }
                if (_prop == null)
                {
                    // No loose thing in reach: then it is the lip, and he is stooping on it for a corner
                    // of its own masonry or concrete, which he throws as one rock.
                    Vector3 at = NearestLip(_feet, out _);
                    // Returning false starts nothing; _prop is left null.
                    if (Flat(at - _feet) > 0.6f * s) return false;
                    _grabRock = null;
                    _grabFrom = at;
                }
                _grabT = 0f; _grabHand = 1;
                _ab.Act(1);
                return true;
            }

            void StepGrab(float dt)
            {
                if (_grabT < 0f) return;
                float t = TwrT; float s = TwrS;
                _grabT += dt / t;
                int hand = _grabHand;
                Vector3 shoulder = _p.ShoulderPos(hand);
                Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
                Vector3 at = _prop != null ? _prop.transform.TransformPoint(_gripAt) : _grabFrom;
                // Without a position for him the throw goes 30 straight ahead.
                Vector3 aim = him != null ? him().GetValueOrDefault(_feet + fwd * 30f) : _feet + fwd * 30f;
                Vector3 rest = shoulder + Vector3.up * (0.34f * s) - fwd * (0.1f * s);
                float arm = _p.ArmLen;
                Vector3 push = shoulder + (aim - shoulder).normalized * (0.95f * arm);
                float u = _grabT;
                Vector3 target;
                // Reach to the grip until 0.4, lift to the rest pose until 0.85, throw until 1.05,
                // return until SkFor, then the end; the clock runs in units of TwrT.
                if (u < 0.4f) target = Vector3.Lerp(_p.HandPos(hand), at, Smooth(u / 0.4f));
                else if (u < 0.85f)
                {
                    // _grabRock stays set from here on, so the sounds, sparks and hold happen once
                    // per grab.
                    if (_prop != null && _grabRock == null && u >= 0.4f)
                    {
                        // The prop's half: the ring of the struck thing, and he holds it.
                        SwingSfx.Scene("metal_tear", at, BwFat, 30f, 22000f);
                        SwingSfx.Scene("impact_steel", at, ApeSpinFor, 30f, 22000f);
                        if (Electric(_prop)) { SwingFire.Sparks(at, 18, 7f); SwingFire.Sparks(_prop.transform.position + Vector3.up * 0.3f, BSway, 5f); }
                        if (_prop.kind == SwingStreetProp.Kind.AcUnit || _prop.transform.Find("Lamp") != null)
                            SwingSfx.Scene("glass_crack", at, 1f, 26f, 22000f);
                        SwingBreakable.Flakes(_prop.transform.position + Vector3.up * 0.2f, Vector3.up, 6, new Color(0.45f, ApeSmashRecover, SwBack), 0.08f);
                        // Made kinematic so it stays in the hand.
                        if (_prop.body != null) _prop.body.isKinematic = true;        // he holds it where the hand put it; only the throw un-roots it
                        _grabRock = TowerRock.Hold(_prop, _rocks, at, Quaternion.Euler(0f, _yaw, 0f) * Vector3.right);
                    }
                    else if (_prop == null && _grabRock == null)
                    {
                        // Bring a piece of the edge away: a chunk of the lip itself.
                        NearestLip(_feet, out Vector3 lipN);
                        TwrPlanted(_grabFrom, lipN);
                        TwrCrumble(_grabFrom, lipN);
                        bool edgeBit; Color col = TwrGrit(_grabFrom + Vector3.down * 1f, lipN, out edgeBit);
                        if (!edgeBit) col = new Color(0.5f, 0.5f, 0.5f);
                        // The chunk scales with the square root of TwrS over 17.5: at TwrS 70 it
                        // is twice the base size.
                        float rockRG = Mathf.Sqrt(s / 17.5f);
                        _grabRock = TowerRock.Make(_root, _grabFrom, new Vector3(2f, BwFat, 0.8f) * rockRG, col, _rocks);
                        SwingSfx.Scene("throw_concrete", _grabFrom, ApeFlipFor, 30f, 22000f);
                    }
                    target = Vector3.Lerp(at, rest, Smooth((u - 0.4f) / 0.45f));
                }
                else if (u < 1.05f)
                {
                    float a = (u - 0.85f) / 0.2f; a *= a;
                    target = Vector3.Lerp(rest, push, a);
                    // When ridden, the rock is dropped instead of thrown.
                    if (u >= 0.97f && _grabRock != null && _ridden) { _grabRock.Drop(); _grabRock = null; _prop = null; }
                    if (u >= 0.97f && _grabRock != null)
                    {
                        // At him, leading by his velocity.
                        _grabRock.Launch(aim, himVel != null ? himVel() : default, 32f);
                        // PropName is read before _prop is cleared, so the edge chunk gets its own
                        // name.
                        if (onThrow != null) onThrow(PropName(_prop));
                        TwrSay(PropName(_prop) + " thrown at him");
                        _grabRock = null; _prop = null;
                        SwingSfx.Scene("whoosh", target, ApeFlipFor, 26f, 22000f);
                    }
                }
                else if (u < SkFor) target = Vector3.Lerp(push, _p.HandPos(hand), Smooth((u - 1.05f) / 0.35f));
                else
                {
                    _grabT = -1f;
                    // Cool-down of 3.5 to 5.5 times gapK.
                    _grabCool = Time.time + (3.5f + UnityEngine.Random.value * 2f) * gapK;
                    // Anything still in hand at the end is dropped, not kept into the next grab.
                    if (_grabRock != null) { _grabRock.Drop(); _grabRock = null; }
                    _ab.Fists(null, null);
                    return;
                }
                if ((target - shoulder).magnitude > 0.98f * arm)
                    target = shoulder + (target - shoulder).normalized * (0.98f * arm);
                if (hand == 0) _ab.Fists(target, null); else _ab.Fists(null, target);
                // Open while reaching, nearly closed while holding and throwing.
                _ab.Open(u < 0.4f ? 1f : 0.2f, u < 0.4f ? 1f : 0.2f);
                // The carried rock follows the hand every step until release.
                if (_grabRock != null) _grabRock.Carry(_p.HandPos(hand));
            }

            /// <summary>The tower's nearest lip to a foothold outside it — the point on the roof's edge directly under where he would throw from.</summary>
            Vector3 NearestLip(Vector3 at, out Vector3 n)
            {
                float dx1 = at.x - _tower.min.x, dx2 = _tower.max.x - at.x, dz1 = at.z - _tower.min.z, dz2 = _tower.max.z - at.z;
                // Of the four side distances the smallest picks the side; ties go in order min x,
                // max x, min z, max z.
                float d = Mathf.Min(Mathf.Min(dx1, dx2), Mathf.Min(dz1, dz2));
                Vector3 pt = at; pt.y = _roofY;
                // n is that side's outward direction, and the point keeps its other coordinate and
                // takes the roof height.
                if (d == dx1) { n = Vector3.left; pt.x = _tower.min.x; }
                else if (d == dx2) { n = Vector3.right; pt.x = _tower.max.x; }
                else if (d == dz1) { n = Vector3.back; pt.z = _tower.min.z; }
                else { n = Vector3.forward; pt.z = _tower.max.z; }
                return pt;
            }

            void StepRocks(float dt)
            {
                // Walks backwards so RemoveAt does not skip the next entry; a null rock or one
                // whose Step returns false is removed, and a non-null one gets Gone first.
                for (int i = _rocks.Count - 1; i >= 0; --i)
                {
                    TowerRock r = _rocks[i];
                    if (r == null || !r.Step(dt)) { if (r != null) r.Gone(); _rocks.RemoveAt(i); }
                }
            }
        }

    }
}
