/*
 * Runs the tower ape's defeat. It picks an edge of the tower, plans a ballistic fall from that
 * edge toward the street or a nearby car, and plays a mid-air form change from ape to big cat
 * before the landing. BeginFall computes the whole timeline once (reel time, change start, change
 * pace, landing time) into shared fields. StepFall is then called each frame with the time since
 * the fall began, reads that timeline, and hands the change itself to StepFallChange. FinishFall
 * jumps to the landed state, StepAway or TakeCat end this code's hold on the cat, and Dispose
 * tears down whatever is still held.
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
            /// Must run before StepFall, since it sets mode to Fall and every timing field StepFall
            /// reads. It also hands the chosen lip, outward normal, landing point and landing time
            /// back through the out parameters. Any throw, swat, grab, ride or open contact is
            /// ended first so no earlier action keeps acting on the body during the fall.
            /// </summary>
            public void BeginFall(float changeAt, out Vector3 lip, out Vector3 outN, out Vector3 land, out float landAt)
            {
                _throwT = -1f; ThrowDrop(); _swatT = -1f; _grabT = -1f;
                if (_grabRock != null) { _grabRock.Drop(); _grabRock = null; }
                RideEnd();
                SwingContact.CloseAll(_root);
                float tws = TwrS;
                Vector3 at = mode == Mode.Climb ? Feet : _feet;
                // Default edge is the nearest lip to the ape. The branches below override it for
                // the crown, a climb or a drop.
                _lip = NearestLip(at, out _out);
                _fallTop = _roofY;
                if (mode == Mode.Roof && _tier == Top)
                {
                    // On the top tier, CrownLip chooses the edge, preferring sides whose fall arc
                    // is unobstructed.
                    _lip = CrownLip(at, out _out);
                }
                if (mode == Mode.Climb)
                {
                    // A climbing ape falls straight off the face it is on, from its current climb
                    // height.
                    _lip = FaceAt(_u, _y);
                    _out = _n;
                    _fallTop = _y;
                }
                else if (mode == Mode.Drop)
                {
                    // A dropping ape falls from where it stands, along _dropOut.
                    _lip = at;
                    _out = _dropOut;
                    _fallTop = at.y;
                }
                // Whichever branch chose the lip, it is pinned to the fall's top height.
                _lip.y = _fallTop;
                // First guess at the landing point. It is only used to sample the street height so
                // FallOut can measure the drop; the real distance and height are recomputed right
                // after.
                Vector3 aim = _lip + _out * (14f + 0.2f * tws);
                _landY = SwingCityBoxes.StreetSurfaceHeightAt(aim.x * U, aim.z * U) / U;
                float fwd = FallOut(_lip, _out, _fallTop, _landY);
                aim = _lip + _out * fwd;
                _landY = SwingCityBoxes.StreetSurfaceHeightAt(aim.x * U, aim.z * U) / U;
                Vector3 landFen = aim;
                float aimPlant = ApeAimPlant;
                SwingTraffic tz = SwingTraffic.Instance;
                IReadOnlyList<SwingTraffic.Car> cs = tz != null ? tz.Cars : null;
                Vector3 across = Vector3.Cross(_out, Vector3.up);
                // Looks for an active car in a box ahead of the fall: from 2 units short of to 20
                // beyond the planned distance, and within 22 to either side. The landing is
                // retargeted onto the car closest to the planned point, but only if it is nearer
                // than ApeAimPlant; otherwise the planned street point stays.
                for (int i = 0; cs != null && i < cs.Count; i++)
                {
                    SwingTraffic.Car c = cs[i];
                    if (c == null || c.root == null || !c.root.gameObject.activeSelf) continue;
                    // Loose cars use their transform position; the others' WorldPos is divided by
                    // U, the same conversion applied to street heights here.
                    Vector3 p = c.loose ? c.root.position : c.WorldPos / U;
                    Vector3 d = p - _lip; float along = Vector3.Dot(d, _out), side = Vector3.Dot(d, across);
                    if (along < fwd - 2f || along > fwd + 20f || Mathf.Abs(side) > 22f) continue;
                    float dd = Flat(p - aim);
                    if (dd < aimPlant) { aimPlant = dd; landFen = p; }
                }
                landFen.y = _landY; _land = landFen;
                // The drop height is floored at 5, so a nearly level fall still lasts sqrt(10 / G)
                // rather than zero.
                float hdrop = Mathf.Max(5f, _fallTop - _landY); _fallFor = Mathf.Sqrt(2f * hdrop / G);
                // Reel time grows with how far the ape must stagger to reach the lip, clamped
                // between 0.55 and BwFat.
                _reel = Mathf.Clamp(Flat(_lip - at) / (6f * TwrT), 0.55f, BwFat);
                float total = SwingFormChange.Total("APE", "CAT");
                float room = Mathf.Max(0.6f, _fallFor - 0.45f);
                // The change must end 0.45 before landing. Its start is clamped to at least
                // BkHeave and at most room minus the change's length. If too little room is left,
                // the pace below rises so the change still fits; for example, room 3, start 1 and
                // total 4 give pace 4 / 2 = 2. The pace is never below 1.
                float at2 = Mathf.Clamp(changeAt, BkHeave, Mathf.Max(BkHeave, room - total));
                _fcPace = Mathf.Max(1f, total / Mathf.Max(0.5f, room - at2));
                // Both times are measured from the start of the fall, so the reel time is added
                // before the airborne offsets.
                _changeAt = _reel + at2;
                _landAt = _reel + _fallFor;
                if (_fc != null) { _fc.End(); _fc = null; }
                _manOut = false; _manShownOnce = false; _changed = _landed = false;
                _fallFrom = at; _fallFrom.y = _fallTop;
                _feet = _fallFrom;
                // The yaw comes from the inward direction, the reverse of the outward normal.
                _yaw = SwingApexGiant.YawOf(-_out);
                mode = Mode.Fall;
                Gore(false);
                lip = _lip; outN = _out; land = _land; landAt = _landAt;
                TwrSay("beaten: it loses the crown and falls (" + hdrop.ToString("0") + " m, " + _fallFor.ToString("0.0") + " s; to land " + (aimPlant < ApeAimPlant ? "among the cars" : "in the street") + ")");
            }
            /// <summary>
            /// Tries the tower's four axis-aligned faces. On each face it places a candidate lip at
            /// roof height, in line with the ape, and returns the nearest one whose fall arc is
            /// clear. A blocked face gets a 1000 penalty rather than being excluded, so when every
            /// face is blocked the nearest face is still returned.
            /// </summary>
            private Vector3 CrownLip(Vector3 at, out Vector3 outN)
            {
                Vector3 lip = NearestLip(at, out outN);
                float best = float.MaxValue;
                Bounds b = _tower;
                float s = TwrS;
                foreach (Vector3 dir in new Vector3[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left })
                {
                    Vector3 c = at;
                    c.y = _roofY;
                    if (Mathf.Abs(dir.x) > 0.5f) c.x = b.center.x + dir.x * b.extents.x;
                    else c.z = b.center.z + dir.z * b.extents.z;
                    // Street height is sampled 30 units beyond the face.
                    float landY = SwingCityBoxes.StreetSurfaceHeightAt(
                                      (c.x + dir.x * 30f) * U,
                                      (c.z + dir.z * 30f) * U) / U;
                    float len = FallOut(c, dir, _roofY, landY);
                    float fall = Mathf.Sqrt(2f * Mathf.Max(5f, _roofY - landY) / G);
                    bool clear = true;
                    // Samples the arc from 20% to 90% of the fall in tenths, lifted by 0.3 times
                    // the scale. Each sample is tested with a sphere of radius 0.18 times the
                    // scale. The mask skips layer 2, Unity's Ignore Raycast layer, and triggers
                    // are ignored.
                    for (int i = 2; i <= 9 && clear; i++)
                    {
                        float ti = fall * i / 10f;
                        Vector3 st = c + dir * (len * i / 10f);
                        st.y = _roofY - 4.905f * ti * ti + 0.3f * s;
                        if (Physics.CheckSphere(st, 0.18f * s, ~(1 << 2), QueryTriggerInteraction.Ignore)) clear = false;
                    }
                    float dd = Flat(c - at) + (clear ? 0f : 1000f);
                    if (dd < best) { best = dd; lip = c; outN = dir; }
                }
                return lip;
            }
            /// <summary>
            /// Returns how far out from the lip the landing must be for the ballistic path to clear
            /// every lower tier. For each tier more than 0.5 below the fall top, it measures how
            /// far that tier's edge, plus its lipOut and a carry margin, sticks past the lip along
            /// the normal. Dividing that reach by the time to fall to the tier's top gives the
            /// horizontal speed needed; that speed times the full fall time is a candidate
            /// distance. For example, reach 4, 1 s to the tier and a 3 s fall give 12. The result
            /// is at least 14 + 0.2 * scale and at most 60.
            /// </summary>
            private float FallOut(Vector3 lip, Vector3 outN, float top, float landY)
            {
                float s = TwrS;
                float carry = BkHeave * s;
                float far = 14f + 0.2f * s;
                float fall = Mathf.Sqrt(2f * Mathf.Max(5f, top - landY) / G);
                for (int i = 0; i < _shape.tiers.Length; i++)
                {
                    Bounds tb = _shape.tiers[i];
                    float lt = _shape.lipTop[i];
                    if (lt >= top - 0.5f) continue;
                    float or = Vector3.Dot(tb.center + Vector3.Scale(outN, tb.extents) - lip, outN) + _shape.lipOut[i];
                    if (or + carry <= 0f) continue;
                    float tl = Mathf.Sqrt(2f * (top - lt) / G);
                    far = Mathf.Max(far, (or + carry) * fall / Mathf.Max(0.05f, tl));
                }
                return Mathf.Min(far, 60f);
            }
            /// <summary>
            /// Returns position and velocity at time t from the fall's start. During the reel the
            /// ape slides on a smoothed curve from its start to the lip at constant height,
            /// reporting the average horizontal velocity. After the reel, horizontal speed is
            /// constant so the lip-to-land distance takes exactly _fallFor, while height drops by
            /// 4.905 times f squared. Because f stops at _fallFor, later times hold the landing
            /// point.
            /// </summary>
            private Vector3 FallAt(float t, out Vector3 vel)
            {
                if (t < _reel)
                {
                    float k = Smooth(t / _reel);
                    vel = (_lip - _fallFrom) / _reel; vel.y = 0f;
                    Vector3 q = Vector3.Lerp(_fallFrom, _lip, k); q.y = _fallTop;
                    return q;
                }
                float f = Mathf.Min(t - _reel, _fallFor);
                Vector3 across = _land - _lip; across.y = 0f;
                Vector3 horiz = across / Mathf.Max(0.5f, _fallFor);
                vel = horiz + Vector3.down * (G * f);
                Vector3 r = _lip + horiz * f;
                r.y = _fallTop - 4.905f * f * f;
                return r;
            }
            /// <summary>
            /// Per-frame driver, with t measured from BeginFall. The phases run in order: reel on
            /// the roof, ape falling until _changeAt, the change itself, the cat falling, then the
            /// cat's landing, pause and run.
            /// </summary>
            public void StepFall(float t, float dt)
            {
                if (mode != Mode.Fall) return;
                EaseBlow(dt);
                Vector3 vel;
                Vector3 at = FallAt(t, out vel);
                float s = TwrS;
                if (t < _reel)
                {
                    // Fires only on the first frame of the reel, while t is under 1.5 frames.
                    if (t < dt * 1.5f) { _ab.Flinch(); PainRoar(1f, true); }
                    _ab.Rear(0.9f);
                    _ab.Pitch(-24f * Smooth(t / _reel));
                    _ab.Face(_yaw);
                    _ab.Fists(_p.ShoulderPos(0) + Vector3.up * (0.3f * s) - _out * (0.1f * s),
                              _p.ShoulderPos(1) + Vector3.up * (0.3f * s) - _out * (0.1f * s));
                    _ab.Open(1f, 1f);
                    _ab.Drive(at, vel, false, dt);
                    _feet = at;
                    return;
                }
                if (!_changed)
                {
                    _feet = at;
                    // The ape body is driven only until the change has removed the old form, and
                    // only while its root is active, since ApeGone deactivates it.
                    if ((_fc == null || !_fc.OldGone) && _p.root.gameObject.activeSelf)
                    {
                        _ab.Rear(0f); _ab.Pitch(-30f); _ab.Fists(null, null);
                        _ab.Face(_yaw);
                        _ab.Drive(at, vel, true, dt);
                    }
                    if (t < _changeAt) return;
                    StepFallChange(t, at, vel);
                    return;
                }
                // If no cat could be made, nothing more is driven.
                if (_cat == null) return;
                if (!_landed)
                {
                    if (t >= _landAt)
                    {
                        _landed = true;
                        Vector3 land = _land; land.y = _landY;
                        _cat.Drive(land, vel, false);
                        Landed(land, vel);
                        _feet = land;
                        return;
                    }
                    _catBake.Drop();
                    _cat.Face(YawOf(_out));
                    _cat.Drive(at + CatOff(t), vel, true);
                    _feet = at;
                    Flash(_cat.Feet + Vector3.up * 2f, 0f, 1f);
                    return;
                }
                // After landing, the cat holds its spot for 0.9 s and roars once past 0.35 s. It
                // then runs sideways, accelerating at 14 per second to a cap of 19, reached about
                // 1.36 s into the run. Its height is snapped to the street each frame.
                float fi = t - _landAt;
                Vector3 run = RunWay();
                if (fi < 0.9f)
                {
                    _cat.Face(YawOf(_out));
                    _cat.Drive(_feet, Vector3.zero, false);
                    if (fi > 0.35f && !_roared) { _roared = true; _cat.Roar(); }
                }
                else
                {
                    float sp = Mathf.Min(19f, (fi - 0.9f) * 14f);
                    _cat.Face(float.NaN);
                    _feet += run * sp * dt;
                    _feet.y = SwingCityBoxes.StreetSurfaceHeightAt(_feet.x * U, _feet.z * U) / U;
                    _cat.Drive(_feet, run * sp, false);
                }
            }

            /// <summary>
            /// Keeps the cat running at 19 after the fall scene and returns false once it has gone.
            /// That happens when 3 s have passed and a cube of the cat's length around its middle
            /// is not seen, or after 25 s regardless; the cat is then released and removed.
            /// </summary>
            public bool StepAway(float dt)
            {
                if (_cat == null) return false;
                _away += dt;
                Vector3 run = RunWay();
                _feet += run * 19f * dt;
                _feet.y = SwingCityBoxes.StreetSurfaceHeightAt(_feet.x * U, _feet.z * U) / U;
                _cat.Face(float.NaN);
                _cat.Drive(_feet, run * 19f, false);
                float len = SwingBigCat.LengthOf(_cat.kind) * Mathf.Max(1f, _cat.Scale);
                bool out2 = !SwingJobUnseen.Seen(new Bounds(_cat.Middle, Vector3.one * len), null);
                if ((out2 && _away > 3f) || _away > 25f)
                {
                    TwrSay("the cat is gone down the street, out of his sight");
                    _cat.Undrive(); _cat.Strike(); _cat = null;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Picks once, then caches, a unit direction sideways to the fall. It is turned away
            /// from the position him() reports, measured from the landing point. The 0.5
            /// squared-length test tells a cached unit vector from an unset zero one.
            /// </summary>
            private Vector3 RunWay()
            {
                if (_runWay.sqrMagnitude > 0.5f) return _runWay;
                Vector3 side = Vector3.Cross(_out, Vector3.up).normalized;
                Vector3? he = him != null ? him() : default;
                if (he.HasValue && Vector3.Dot(he.Value - _land, side) > 0f) side = -side;
                _runWay = side;
                return side;
            }

            /// <summary>
            /// Found on first use among the cat's children, inactive ones included, then cached.
            /// </summary>
            private SkinnedMeshRenderer CatSkin
            {
                get
                {
                    if (_catSkin == null && _cat != null) _catSkin = _cat.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    return _catSkin;
                }
            }

            /// <summary>
            /// Jumps to the end of the fall. If the change hasn't finished, it makes the cat at the
            /// position just before landing (but no earlier than the change start), completes the
            /// form change, ends any shown man and hides the ape. It then steps once just past
            /// _landAt so StepFall runs the landing branch and its impact effects.
            /// </summary>
            public void FinishFall()
            {
                if (mode != Mode.Fall) return;
                if (!_changed)
                {
                    Vector3 vel;
                    Vector3 at = FallAt(Mathf.Max(_changeAt, _landAt - 0.1f), out vel);
                    if (_cat == null) MakeCat(at, vel);
                    // To is set before Finish because the cat skin may only just have been made.
                    if (_fc != null) { if (_fc.To == null) _fc.To = CatSkin; _fc.Finish(); _fc = null; }
                    if (_manOut) { SwingRival.ChangeManEnd(); _manOut = false; }
                    ApeGone();
                    _changed = true;
                }
                if (!_landed) StepFall(_landAt + 0.01f, CD0);
            }

            /// <summary>
            /// Runs the form change while airborne. The man's core follows the chest at first,
            /// recording its offset from the feet. While the rival's man is shown, it follows him;
            /// otherwise it uses the stored offset. The cat is made when the change asks for a new
            /// form, kept from rendering, and driven each frame so it falls with the body. The
            /// change ends on Done or NewReal, setting _changed so StepFall moves to the cat phase.
            /// </summary>
            private void StepFallChange(float t, Vector3 at, Vector3 vel)
            {
                if (_fc == null)
                {
                    _fc = SwingFormChange.Begin("APE", "CAT", Chest, true, vel);
                    _fc.From = _p.Skin;
                    _fc.Pace = _fcPace;
                    Flash(Chest, 0f, 1f);
                    TwrSay("the change in the air: into him" + (_fcPace > 1.01f ? " (×" + _fcPace.ToString("0.0") + " to fit the fall)" : ""));
                }
                Vector3 man;
                if (!_fc.OldGone) { man = Chest; _manOff = man - at; }
                else if (_manOut) man = SwingRival.ChangeManCore;
                else man = at + _manOff;
                _fc.Core = man;
                // Step receives how far the fall clock since _changeAt is ahead of the change's
                // own time T divided by the pace, never a negative amount.
                _fc.Step(Mathf.Max(0f, t - _changeAt - _fc.T / Mathf.Max(0.1f, _fcPace)));
                if (_fc.OldGone && !_manShownOnce)
                {
                    _manShownOnce = true;
                    ApeGone();
                    // The man is placed ApeLineMost below the core; ChangeMan reports whether one
                    // could be shown.
                    _manOut = SwingRival.ChangeMan(man - Vector3.up * ApeLineMost, vel);
                    TwrSay("the gorilla gone into him: " + (_manOut ? "the man falls as himself" : "no man of the act's to show: the light alone"));
                }
                if (_fc.WantNew && _cat == null)
                {
                    MakeCat(at, vel);
                    SkinnedMeshRenderer cs = CatSkin; if (cs != null) cs.forceRenderingOff = true;
                }
                if (_cat != null)
                {
                    if (_fc.To == null) _fc.To = CatSkin;
                    _cat.Face(YawOf(_out));
                    _cat.Drive(at + CatOff(t), vel, true);
                }
                // When the change erupts, the man's last position becomes the offset CatOff starts
                // from, then he is removed.
                if (_fc.Erupting && _manOut)
                {
                    _manOff = SwingRival.ChangeManCore - at;
                    SwingRival.ChangeManEnd();
                    _manOut = false;
                }
                if (_fc.Breathe && _cat != null) _cat.Roar();
                if (_fc.Done || _fc.NewReal)
                {
                    if (_manOut) { SwingRival.ChangeManEnd(); _manOut = false; }
                    _fc.End(); _fc = null; _changed = true;
                    TwrSay("the cat out of him in the air");
                }
            }
            /// <summary>
            /// Returns the cat's offset from the fall path. It starts at the man's position lowered
            /// by ApeLineMost and eases to zero by smoothstep from ManTo. The easing lasts
            /// min(BwFat / pace, landAt - BkHeave - ManTo), but at least 0.2 s, so the cat appears
            /// where the man was and settles onto the path before landing. For example, k = 0.5
            /// leaves half the offset.
            /// </summary>
            private Vector3 CatOff(float t)
            {
                float k = Mathf.Clamp01((t - ManTo) / Mathf.Max(0.2f, Mathf.Min(BwFat / Mathf.Max(0.1f, _fcPace), _landAt - BkHeave - ManTo)));
                return (_manOff - Vector3.up * ApeLineMost) * (1f - k * k * (3f - 2f * k));
            }
            /// <summary>
            /// Hides the ape by forcing its skin off and deactivating its root, skipping whichever
            /// part is missing.
            /// </summary>
            private void ApeGone()
            {
                _apeBake.Drop();
                if (_p == null) return;
                if (_p.Skin != null) _p.Skin.forceRenderingOff = true;
                if (_p.root != null) _p.root.gameObject.SetActive(false);
            }
            /// <summary>
            /// Returns 0 before the man appears, 1 through the man phase and the first 35% of the
            /// out phase, and 2 after. Every phase length is divided by the pace set in BeginFall.
            /// </summary>
            public int FallStage(float tb)
            {
                float pace = Mathf.Max(0.1f, _fcPace);
                if (tb < _changeAt + SwingFormChange.InFor / pace) return 0;
                if (tb < _changeAt + (SwingFormChange.InFor + SwingFormChange.ManFor + 0.35f * SwingFormChange.OutFor) / pace) return 1;
                return 2;
            }
            public float ChangeAt => _changeAt;
            /// <summary>
            /// Absolute fall times bounding the man phase, each shortened by the pace like the
            /// change's total length below.
            /// </summary>
            public float ManFrom => _changeAt + SwingFormChange.InFor / Mathf.Max(0.1f, _fcPace);
            public float ManTo => _changeAt + (SwingFormChange.InFor + SwingFormChange.ManFor) / Mathf.Max(0.1f, _fcPace);
            public float ChangeFor => SwingFormChange.Total("APE", "CAT") / Mathf.Max(0.1f, _fcPace);
            public Vector3 ManCore
            {
                get
                {
                    if (_manOut) return SwingRival.ChangeManCore;
                    return _fc != null && _fc.OldGone ? _fc.Core : Chest;
                }
            }


            /// <summary>
            /// Makes a lion when CatKind is 1, otherwise a tiger, with scale clamped to 1.5 to 12.
            /// A failed Make is logged and leaves _cat null, which callers check. The cat is made
            /// unshootable, and its Gore takes nothing until TakeCat clears that.
            /// </summary>
            private void MakeCat(Vector3 at, Vector3 vel)
            {
                SwingBigCat.Kind k = CatKind == 1 ? SwingBigCat.Kind.Lion : SwingBigCat.Kind.Tiger;
                float scale = Mathf.Clamp(CatScale, 1.5f, 12f);
                try { _cat = SwingBigCat.Make(k, null, at, YawOf(_out), 9310, scale); }
                catch (Exception ex) { Debug.LogException(ex); _cat = null; }
                if (_cat == null) return;
                _cat.shootable = false;
                _cat.Show(true);
                if (_cat.Gore != null) _cat.Gore.Takes = () => false;
            }

            private void Landed(Vector3 at, Vector3 vel)
            {
                // Impact speed is the downward speed, at least 8.
                float fall = Mathf.Max(8f, -vel.y);
                // Landing mass grows with the cube of the scale: scale 4 gives 190 * 64 = 12160.
                // It is 20000 when the kind reports no length.
                float kg = SwingBigCat.LengthOf(_cat.kind) > 0f ? (190f * Mathf.Pow(Mathf.Clamp(CatScale, 1.5f, 12f), 3f)) : 20000f;
                SwingBodyImpacts.Landing(at, kg, fall, true);
                SwingSfx.Scene("big_cat_land", at, 1.5f, 60f, 22000f);
                SwingSfx.Scene("body_land_huge", at, SkFor, 70f, 22000f);
                SwingElephantFx.Dust(at, Vector3.up, 900f, 0.1f, false);
                SwingFx.Blast(at, 10f, false);
                Blow(at, Vector3.zero, PlungeClimb, -1f, 520f, 240f, 160f, true, "the giant cat's landing", false);
                SwingRumble.Pulse(0.9f, GrabHunt, 0.5f);
                SwingPlayerCombatState pz = UnityEngine.Object.FindFirstObjectByType<SwingPlayerCombatState>();
                if (pz != null) pz.AddShake(0.9f);
                TwrSay("the cat lands in the street at " + fall.ToString("0") + " m/s: the cars go over");
            }

            /// <summary>
            /// Shows a glow of strength k at a point. A point light is made lazily under the root
            /// the first time k exceeds CD0, and disabled whenever it doesn't. A camera-facing quad
            /// is also drawn with Graphics.DrawMesh, which lasts only the current frame, so the
            /// call must repeat every frame.
            /// </summary>
            private void Flash(Vector3 at, float k, float size)
            {
                _flashK = k;
                Camera c = UnityEngine.Camera.main;
                if (_flash == null && k > CD0)
                {
                    GameObject go = new GameObject("The change's flash (THE TOWER)");
                    go.transform.SetParent(_root, false);
                    _flash = go.AddComponent<Light>();
                    _flash.type = LightType.Point;
                    _flash.color = SwingApexGiant.Apex;
                    _flash.shadows = LightShadows.None;
                }
                if (_flash == null) return;
                _flash.enabled = k > CD0;
                if (!_flash.enabled) return;
                _flash.transform.position = at;
                _flash.range = size * 3f;
                _flash.intensity = 6f * k;
                SwingReplay.NoteLight(_flash);
                if (c == null) return;
                // The quad, texture, material and property block are static, built once and shared
                // by all instances.
                if (SwingApexGiant._flashMat == null)
                {
                    SwingApexGiant._quad = SwingPrimitives.Of(PrimitiveType.Quad);
                    Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                    tex.wrapMode = TextureWrapMode.Clamp;
                    Color32[] px = new Color32[64 * 64];
                    for (int y = 0; y < 64; y++)
                    {
                        for (int x = 0; x < 64; x++)
                        {
                            float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                            // Radial falloff: alpha is (1 - r) squared, so a pixel halfway to the
                            // edge gets 0.25, byte 63, and the corners get 0.
                            float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                            a *= a;
                            byte bb = (byte)(255f * a);
                            px[y * 64 + x] = new Color32(bb, bb, bb, bb);
                        }
                    }
                    tex.SetPixels32(px);
                    tex.Apply(false, true);
                    SwingApexGiant._flashMat = SwingLairKit.Add("Change · flash", SwingApexGiant.Apex, tex);
                    SwingApexGiant._mpb = new MaterialPropertyBlock();
                }
                SwingApexGiant._mpb.SetColor("_Color", new Color(SwingApexGiant.Apex.r * 1.6f * k, SwingApexGiant.Apex.g * 1.6f * k, SwingApexGiant.Apex.b * 1.6f * k, 1f));
                // The quad grows from 0.6 to 1.2 times size as k goes from 0 to 1.
                Graphics.DrawMesh(SwingApexGiant._quad, Matrix4x4.TRS(at, c.transform.rotation, Vector3.one * size * (0.6f + 0.6f * k)),
                              SwingApexGiant._flashMat, 0, c, 0, SwingApexGiant._mpb, UnityEngine.Rendering.ShadowCastingMode.Off, false);
            }

            public Vector3 FallFeetAt(float t)
            {
                Vector3 vel;
                return FallAt(t, out vel);
            }
            public Vector3 FallMiddle => _cat != null ? _cat.Middle : Chest;

            public SwingBigCat Cat => _cat;
            /// <summary>
            /// Hands the cat to another owner. It clears this ape's references so StepAway and
            /// Dispose no longer touch the cat. It also releases the cat's drive and facing, and
            /// resets Gore.Takes from the always-false rule set in MakeCat.
            /// </summary>
            public SwingBigCat TakeCat()
            {
                SwingBigCat k = _cat;
                if (k == null) return null;
                _cat = null; _catSkin = null;
                _catBake.Drop();
                k.Undrive();
                k.Face(float.NaN);
                if (k.Gore != null) k.Gore.Takes = null;
                if (_flash != null) _flash.enabled = false;
                TwrSay("the cat handed over to the street's fight at " + k.Feet.ToString("0"));
                return k;
            }
            public bool HasLanded => _landed;

            /// <summary>
            /// Tears down everything the ape holds. With now set, the cat is struck, the body freed
            /// and the root destroyed at once; a missing root also takes this path. Otherwise the
            /// cat is put away, the body unlisted from the animals, and the root unparented and
            /// handed to SwingUnseen.PutAway.
            /// </summary>
            public void Dispose(bool now)
            {
                mode = Mode.Gone;
                _shown = false;
                ThrowDrop();
                if (_grabRock != null) { _grabRock.Drop(); _grabRock = null; }
                for (int i = 0; i < _rocks.Count; i++) if (_rocks[i] != null) _rocks[i].Gone();
                _rocks.Clear();
                _apeBake.Drop();
                _catBake.Drop();
                if (_fc != null) { _fc.End(); _fc = null; }
                if (_rfc != null) { _rfc.End(); _rfc = null; SwingRival.ChangeManShown(false); }
                if (_manOut) { SwingRival.ChangeManEnd(); _manOut = false; }
                if (_root != null) SwingContact.CloseAll(_root);
                if (_flash != null) { UnityEngine.Object.Destroy(_flash.gameObject); _flash = null; }
                if (_cat != null)
                {
                    _cat.Undrive();
                    if (now) _cat.Strike(); else _cat.PutAway();
                    _cat = null;
                }
                if (_p != null) { _p.Ridden = false; Gore(false); }
                if (now || _root == null)
                {
                    if (_p != null) _p.Free();
                    if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
                    return;
                }
                SwingGoreBody bd = _p != null ? _p.Body : null;
                if (bd != null) SwingAnimals.Unlist(bd);
                _root.SetParent(null, true);
                SwingUnseen.PutAway(_root.gameObject, null);
            }



            /// <summary>
            /// Starts the shrink exit. It cancels actions as BeginFall does, then records a move
            /// from the current feet to reelTo at the same height, with the man's position as
            /// pivot. The yaw comes from the reverse of the move unless the move is under 0.5
            /// units, in which case the current yaw is kept.
            /// </summary>
            public void BeginShrink(Vector3 reelTo, Vector3 man)
            {
                _throwT = -1f; ThrowDrop(); _swatT = -1f; _grabT = -1f;
                if (_grabRock != null) { _grabRock.Drop(); _grabRock = null; }
                RideEnd();
                SwingContact.CloseAll(_root);
                Gore(false);
                _shFrom = _feet;
                _shTo = reelTo; _shTo.y = _feet.y;
                _shPivot = man;
                Vector3 d = _shTo - _shFrom; d.y = 0f;
                _shYaw = d.sqrMagnitude > 0.25f ? SwingApexGiant.YawOf(-d) : _yaw;
                _shOn = true; _shDone = false; _shStart = false; _grOn = false;
                TwrSay("round one's damage: it reels to the edge and goes into the light (" + Flat(_shTo - _shFrom).ToString("0") + " m)");
            }
            /// <summary>
            /// True once the shrink sequence is done and _grOn is off.
            /// </summary>
            public bool Shrunk => _shDone && !_grOn;

            /// <summary>
            /// Clears every harm counter and the stagger timer, so the harm tally starts afresh.
            /// </summary>
            public void HarmAgain()
            {
                _harm = 0f; _harmHis = 0f; _harmAny = 0f; _harmDone = false; _harmRaise = false; _harmAgain = 0f; _stagT = -1f;
            }
            /// <summary>
            /// Raises harm to at least HarmMost, unless harm is already marked done.
            /// </summary>
            public void HarmFull()
            {
                if (!_harmDone) { _harm = UnityEngine.Mathf.Max(_harm, HarmMost); _harmAgain = 0f; }
            }
            public Vector3 RoofFeet => _feet;
            /// <summary>
            /// Maps a point onto the top tier's level.
            /// </summary>
            public Vector3 OnCrown(Vector3 p) => OnLevel(Top, p);
        }
    }
}
