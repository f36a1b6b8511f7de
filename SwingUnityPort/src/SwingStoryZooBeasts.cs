/*
 * Part of a zoo-animal behaviour component (run at execution order 195) that lays out the ground
 * and roof geometry its beasts move over. LayoutHunt reads the back house to set the gate exit
 * points, a far field point, a four-corner ring around the wing and a shore spot, then calls
 * LayoutRungs. LayoutRoofs turns each roof stand into a walkable box in _roofs, and Beside and
 * Face test pairs of those boxes for a level crossing or a step up. OnRoute, RoofWalk and AddRung
 * append waypoints to _rungs along the house route. These methods read _house, _wing, _hasWing and
 * _pane, so those must be set before any layout call.
 */
using System;
using UnityEngine;

namespace Swing.UnityPort {
    [DefaultExecutionOrder(195)]
    public sealed partial class SwingStoryZooBeasts : MonoBehaviour {
        const float ReleaseCalm = 4f, AgainCalm = 2.5f;
        const float DoorWaitMost = 3f, DoorOpenAt = .85f;
        const float GateOff = 3.5f, RingOff = 5.5f, WingSkin = 1f, RoundAvoid = 1f, RoundAvoidCost = 12f;
        const float FieldOut = 30f, FieldR = 62f;
        const float LionRing = 28f, LionRingClose = 15f, LionCloseOver = 30f, LionArc = 34f;
        const float LionStareMin = 1.6f, LionStareMax = 3f, LionLope = 50f;
        const float LionTooNear = 20f, LionChargeAt = 19f, LionPounceAt = 5.5f;
        const float LionPounceFor = .45f, LionGiveUp = 30f, LionChargeMost = 8f;
        const float LionCool = 3.5f, LionWounds = 2f;
        const float CrocTravel = 2.4f, CrocCrawl = .65f, CrocLungeAt = 5f;
        const float CrocLungeFor = .6f, CrocHuntLunge = 7f, CrocCool = 1.5f;
        const float CrocShift = 10f, CrocLooks = 30f, CrocWounds = 3f;
        const float ApeRunUp = 3.5f, ApeLipIn = .56f, ApeFootMost = 5f;
        const float ApeEdgeIn = 1.6800001f, ApeUpMost = 4.4f, ApeDropOut = 3.2f;
        const float RouteNear = 2.2f, ApeYardSide = 1.6099999f, ApeStandThink = 5f;
        const float ApeTurnsAt = 9f, ApeCharge = 6.5f;
        const float ApeBlowAt = 2.52f, ApeBlowWind = .3f, ApeBlowDown = .5f;
        const float ApeBlowFor = 1.1f, ApeBlowReach = 1.8199999f, ApeChargeMost = 16f;
        const float ApeCool = 2.5f, ApeWounds = 2.5f;
        const float ApeDisplayMin = 6f, ApeDisplayMax = 10f;
        const float ApeThrowMin = 6f, ApeThrowMax = 9f, ApeThrowNear = 9f, ApeThrowFar = 55f;
        const float ThrowSpeed = 17f, ThrowWind = .5f, ThrowLead = .5f;
        const float ThrowHitR = .75f, ThrowWounds = 1f;
        const float ThreatFar = 40f, ThreatNear = 3f, ThreatClosing = 3f;
        const float ThreatRise = .3f, ThreatFall = 1f;
        Vector3 LionLair = new Vector3(.2f, 0, -2.7f);
        Vector3 LionPaceA = new Vector3(-.35f, 0, -2.5f);
        Vector3 LionPaceB = new Vector3(.75f, 0, -2.9f);
        Vector3 ApeTop = new Vector3(-5.8f, 0, -1.2f);
        Vector3 ApeDen = new Vector3(-3.9f, 0, -1.37f);
        Vector3 CrocRest = new Vector3(5f, -.12f, -3.1f);
        float CrocRestYaw = 255f;
        public Action<Who, Vector3> onGlassHit;
        public Action<Who> onCaged, onKilled;
        bool _hasGate, _hasField, _hasShore;
        Vector3 _outDir, _gateIn, _gateOut, _field, _shore;
        Vector3 _shoreIn, _shoreAlong;
        float _shoreYaw;
        SwingZooBackHouse _house;
        bool _built, _released;
        float _calmUntil, _tryAt;
        int _stage;
        float _threat;
        SwingPlayerMotor _motor;
        float _motorAt;
        SwingBigCat _lion, _lioness;
        SwingPrimate _ape, _monkey;
        SwingReptileRig _croc, _swim;
        Transform _crocEyeL, _crocEyeR;
        Func<Vector3, float> _ground;
        Func<Vector3> _lookHim, _lookLionSlab, _lookLionessSlab;
        Func<Vector3, Vector3> _keepCrocPen, _keepCrocDry, _keepSwim;
        Action _lionLanded, _lionPounced, _apeLanded, _monkeyLanded;
        /// <summary>
        /// Starting these delegates as empty anonymous methods lets them be invoked without a null
        /// check.
        /// </summary>
        Action<SwingBigCat> _lionDown = delegate { };
        Action<SwingPrimate> _apeDied = delegate { };
        Action<SwingGoreBody, bool> _crocLimpFn, _crocDiedFn;
        Action<SwingContact.Touch> _lionGotHim, _crocGotHim, _apeGotHim;
        Func<bool> _lionPouncing, _crocLunging, _apeBlowing;
        Action<SwingAnimalCatch> _onCaged, _onWoke, _onLoose, _onLift, _onAway, _onNoShip;
        Func<float> _lionFacing, _apeFacing, _crocFacing;
        SwingContact.Reader _crocJaws;
        float _lionCool, _lionThink, _lionFor, _lionAng, _lionWorkFrom;
        bool _lionRinged;
        Vector3 _lionAbout;
        SwingContact.Window _lionHurt, _crocHurt, _apeHurt;
        Vector3 _crocSpot;
        float _crocCool;
        int _crocShifts;
        SwingContact.Window _crocBite;
        const float RoofUnder = .7f;
        Bounds _wing;
        bool _hasWing;
        int _apeRung;
        float _apeCool, _apeThink, _apeDisplayAt, _apeThrowAt, _apeChest, _apeThrowT;
        float _apeStandAt;
        bool _apeWantsDown, _apeThrowing, _apeToRung;
        bool _apeBlowHit;
        bool _apeMoving, _apeDropping;
        Vector3 _apeBlowAt, _apeDropTo;
        SwingContact.Window _apeBlowW;
        bool _poolOk;
        Bounds _pool;
        float _waterY;
        int _lumpNext;
        Lump _lumpHeld;
        static Material _lumpMat;
        LionSt _lionSt;
        float _lionT;
        const float LionSwipeAgain = .6f;
        Vector3 _lionGlass, _lionSlab;
        bool _lionPinned, _lionSwiped, _lionFedAt;
        int _lionReHits, _apeReHits, _crocReHits;
        bool _crocThrashHit;
        int _lionessSt;
        Vector3 _lionessSlab;
        ApeSt _apeSt;
        float _apeT;
        Vector3 _apeFeet, _apeLeapTo, _apeGlass, _apeSlab;
        float _apeSpeed;
        bool _apeLeaping, _apeLanding, _apeFedAt, _apeEats, _apeTurned;
        float _apeRear, _apeRearTo, _apeRearV, _apeCrouch, _apePitch, _apeOpenL, _apeOpenR;
        Vector3? _apeFL, _apeFR, _apeLook;
        int _apeHop, _apeBeatN;
        float _apeBeatPh;
        CrocSt _crocSt;
        float _crocT;
        Vector3 _crocHold, _crocSlab;
        bool _crocFedAt, _crocSnapped;
        float _crocChewAt, _crocGone;
        Vector3 _crocLane;
        SwimSt _swimSt;
        bool _swimPassed, _swimShown;
        float _swimT, _swimYaw, _swimDepth, _swimLen;
        Vector3 _swimA, _swimAlong, _swimAt;
        int _swimLeg;
        MonkeySt _monkeySt;
        float _monkeyT, _monkeySpeed, _monkeyCrouch, _monkeyPitch, _monkeyRear;
        Vector3 _monkeyFeet, _monkeyFrom, _monkeyTo, _monkeyLeapTo;
        Vector3? _monkeyFL, _monkeyFR, _monkeyLook;
        int _monkeyAt, _monkeyBox, _monkeyEnd;
        bool _monkeyLeaping, _monkeyLanding, _monkeyOnBox, _monkeyWired, _monkeyTugSaid;
        Vector3 _monkeyWire;
        Action _monkeyZapped;
        float _monkeySparkAt;
        const float MonkeyWireJolt = .6f;
        /// <summary>
        /// Dry multiplies local x and z by U before querying zoo or ocean land, so U converts this
        /// component's units into theirs.
        /// </summary>
        const float U = 6.76f, MakeFar = 70f;
        public const float ApeScale = 1.4f;
        const float ApeSize = 3.066f, MonkeySize = .95f;
        const int LionSeed = 4111, LionessSeed = 4127, ApeSeed = 4139, CrocSeed = 4153, SwimSeed = 4159, MonkeySeed = 4177;
        const float GlassSkin = .08f, AtHim = .7f;
        const float LionStill = .6f, LionGrowlLoud = 1.1f, LionGrowlNear = 16f;
        const int LionReHits = 2, ApeReHits = 1, CrocReHits = 1;
        const float LionReHitAfter = 2.6f, LionReHitNear = 7f, ApeReHitNear = 8f;
        const float CrocReHitAfter = 1.6f, CrocReHitNear = 6f, CrocWaitMost = .3f;
        const float CrocThrashDeg = 17f, CrocThrashHz = 3.2f, CrocThrashHitAt = .5f;
        const float LionRunLead = 1.9f, ApeLead = 1.6f;
        const float LionLeapFrom = 5.6f, LionLeapFor = .52f, LionGlassBack = 1.5f;
        const float LionPinAt = 2.3f, LionSwipeAt = 1.15f, LionGlassHold = 3.1f;
        const float LionPaceBack = 2.2f, LionPaceEnds = 2.5f, LionHitHeight = 1.3f;
        const float ApeStill = .4f, ApeHopHold = .16f, ApeCreakLoud = 1f, ApeCreakNear = 18f, ApeVoicePitch = .6f;
        const int ApeHopsMost = 0;
        const float ApeLandBack = 2.45f, ApeGlassBack = .77f, ApeFistBack = .238f, ApeFistApart = .42000002f;
        const float ApeHisHeight = 1.5f, ApeRearFor = .3f, ApeWind = .42f, ApeStrike = .11f;
        const float ApeOnGlass = .2f, ApeBeatGap = .32f, ApeChestFor = 1.5f;
        const float ApeHeadClear = .476f, ApeHandClear = .168f, ApeRearMost = 2.2f;
        const float ApeWalk = 1.55f, ApeLope = 5.2f, ApeAccel = 5f, ApeBrake = 9f, ApeDenBack = 6f;
        const float SwimSpeed = 1.5f, SwimSlow = .5f, SwimFast = 2.6f, SwimLead = .5f;
        const float SwimPast = 2.4f, SwimWaitMost = 4.5f, SwimBack = 4.5f, SwimShowMost = 1.2f;
        const float CrocRestBack = 1.3f, CrocRestSink = .1f, CrocAhead = 3.5f, CrocStill = .6f;
        const float CrocLungeSpeed = 6.5f, CrocGlassGap = .06f, CrocHitHeight = .55f;
        const float CrocOnGlass = 1.3f, CrocSlideBack = .6f, CrocLungePitch = -16f;
        const float SwimTurn = 55f;
        const int CrocSplashDrops = 26, SettleSteps = 40;
        const float SnoutAhead = 1.4649999f;
        const float LionEatBack = 1.2f, ApeEatBack = 1.12f;
        const float CrocFeedPace = 1.1f, CrocBiteOpen = .55f, CrocBiteShut = .8f, CrocChewFor = 3.2f;
        const float MonkeyClimb = .7f, MonkeyRun = 3.2f, MonkeyFlee = 5.2f, MonkeyFiddle = 1.5f;
        const float MonkeyJolt = .45f, MonkeyBoxTop = .3f, MonkeyBehind = .7f, MonkeyBelow = 1.3f;
        const float MonkeyOverFor = .45f, MonkeyOffFor = 1.4f, MonkeyNoWay = 2.5f;

        static bool Dry(Vector3 p) {
            // A point counts as dry if either the zoo land or the ocean land test says land.
            return SwingZooLand.IsZoo(p.x * U, p.z * U) || SwingOcean.IsLand(p.x * U, p.z * U);
        }
        void LayoutHunt() {
            var hs = _house;
            _hasGate = Has(hs.YardGate);
            _hasField = false;
            _outDir = Vector3.forward;
            if (_hasGate) {
                // The outward direction runs from the yard centre, else the wing centre, to the
                // gate; with neither, the fallback point is one unit behind the gate, which yields
                // plain forward.
                var o = FlatV(hs.YardGate - (Has(hs.Yard) ? hs.Yard.center : _hasWing ? _wing.center : hs.YardGate - Vector3.forward));
                if (Has(hs.Yard)) {
                    // Each offset is divided by the yard's half-size on that axis, floored at 0.1
                    // to avoid dividing by zero, and snapped to the dominant axis. For example, an
                    // offset of (6, 0, 1) with extents x 8 and z 2 gives 0.75 against 0.5, so the
                    // direction becomes (1, 0, 0).
                    float ox = Mathf.Abs(o.x) / Mathf.Max(CrocRestSink, hs.Yard.extents.x), oz = Mathf.Abs(o.z) / Mathf.Max(CrocRestSink, hs.Yard.extents.z);
                    o = ox > oz ? new Vector3(Mathf.Sign(o.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(o.z));
                }
                // A near-zero offset keeps the forward default rather than normalizing a zero
                // vector.
                if (o.sqrMagnitude > .0001f)
                    _outDir = o.normalized;
                // The inner and outer gate points sit 3.5 units to either side of the gate along
                // the exit direction, and the field lies 30 units out.
                _gateIn = G(hs.YardGate - _outDir * GateOff);
                _gateOut = G(hs.YardGate + _outDir * GateOff);
                _field = G(hs.YardGate + _outDir * FieldOut);
                _hasField = true;
            } else if (_hasWing) {
                // Without a gate, the field is placed 30 units beyond the wing's far z edge, at
                // the wing's floor height.
                _field = G(new Vector3(_wing.center.x, _wing.min.y, _wing.max.z + FieldOut));
                _hasField = true;
            }
            if (_hasWing) {
                // The ring is the wing footprint grown by 5.5 on every side. Its corners are
                // stored in a consistent winding order, so consecutive entries form its edges.
                float x0 = _wing.min.x - RingOff, x1 = _wing.max.x + RingOff, z0 = _wing.min.z - RingOff, z1 = _wing.max.z + RingOff, y = _wing.min.y;
                _ring[0] = G(new Vector3(x0, y, z0));
                _ring[1] = G(new Vector3(x1, y, z0));
                _ring[2] = G(new Vector3(x1, y, z1));
                _ring[3] = G(new Vector3(x0, y, z1));
            }
            _hasShore = Has(hs.WaterEdge);
            if (_hasShore) {
                // _shoreIn points from the water edge toward the wing centre, else the gate, else
                // forward. _shoreAlong is that direction turned 90 degrees about up, e.g. forward
                // in gives (1, 0, 0) along.
                var o = FlatV((_hasWing ? _wing.center : _hasGate ? hs.YardGate : hs.WaterEdge + Vector3.forward) - hs.WaterEdge);
                _shoreIn = o.sqrMagnitude > .0001f ? o.normalized : Vector3.forward;
                _shoreAlong = Vector3.Cross(Vector3.up, _shoreIn);
                _shoreYaw = YawOf(_shoreIn);
                _shore = ShoreSpot(hs.WaterEdge);
            }
            LayoutRungs();
        }
        Vector3 ShoreSpot(Vector3 p) {
            // The point steps 0.75 units inland until both it and a point 1.2 units back toward
            // the water are dry. After 16 steps (12 units) it stops and returns wherever it is. A
            // point that is already dry is returned unmoved.
            for (int i = 0; i < 16 && (!Dry(p) || !Dry(p - _shoreIn * 1.2f)); i++) p += _shoreIn * .75f;
            return G(p);
        }
        /// <summary>
        /// Returns the height of the first house roof that lies over room i's inside (0.3 margin)
        /// and no lower than 0.5 below its top, or -1 when there is no such roof.
        /// </summary>
        float RoomRoofY(int i) {
            var r = Room(i);
            var rr = _house ? _house.Roofs : null;
            if (r == null || !Has(r.inside) || rr == null) return -1;
            for (int k = 0; k < rr.Length; k++)
                if (Has(rr[k]) && InXZ(r.inside, rr[k], .3f) && rr[k].y > r.inside.max.y - .5f)
                    return rr[k].y;
            return -1;
        }
        /// <summary>
        /// Gives room i's inside box unchanged unless its pane runs along x and a wing exists. In
        /// that case the box is widened toward the wing's x edges and reaches in z from the pane
        /// line to the wing edge opposite the pane's inward side.
        /// </summary>
        bool RoomRoof(int i, out Bounds over) {
            over = default;
            var r = Room(i);
            if (r == null || !Has(r.inside)) return false;
            over = r.inside;
            var pn = _pane[i];
            if (!pn.ok || Mathf.Abs(pn.along.x) < .9f || !_hasWing) return true;
            float x0 = _wing.min.x, x1 = _wing.max.x, y = RoomRoofY(i);
            for (int o = 0; o < 3; o++) {
                var ro = o == i ? null : Room(o);
                if (ro == null || !Has(ro.inside)) continue;
                float oy = RoomRoofY(o);
                // A neighbour within 0.2 of this room's left edge limits the widening. If this
                // roof is more than 0.3 higher, it reaches the neighbour's edge; if the neighbour
                // is higher, it stops at its own edge; otherwise they split the gap. For example,
                // roofs at 6 and 4 give x0 equal to the neighbour's max.x. A missing roof height
                // of -1 counts as lowest.
                if (ro.inside.max.x <= r.inside.min.x + ApeOnGlass)
                    x0 = Mathf.Max(x0, y > oy + .3f ? ro.inside.max.x : oy > y + .3f ? r.inside.min.x : (ro.inside.max.x + r.inside.min.x) * .5f);
                // The same rule applies on the right, using the neighbour's min x.
                if (ro.inside.min.x >= r.inside.max.x - ApeOnGlass)
                    x1 = Mathf.Min(x1, y > oy + .3f ? ro.inside.min.x : oy > y + .3f ? r.inside.max.x : (ro.inside.min.x + r.inside.max.x) * .5f);
            }
            float za = pn.a.z;
            over.SetMinMax(new Vector3(x0, r.inside.min.y, pn.inward.z > 0 ? _wing.min.z : za),
                new Vector3(x1, r.inside.max.y, pn.inward.z > 0 ? za : _wing.max.z));
            return true;
        }
        void LayoutRoofs() {
            // Adds one entry per stand that passes Has, in stand order, so _roofs indices match
            // the stand array only when no stand is skipped.
            _roofs.Clear();
            var rr = _house.Roofs;
            if (rr == null) return;
            for (int i = 0; i < rr.Length; i++) {
                var st = rr[i];
                if (!Has(st)) continue;
                // The default walkable area is a 4 by 4 patch centred on the stand. It is kept
                // when no room or pen matches below.
                var rs = new Roof { stand = st, over = new Bounds(st, new Vector3(4, ApeOnGlass, 4)) };
                bool walked = false;
                // First choice is a room whose inside top is under the stand; the box then comes
                // from RoomRoof, which returns true for any room that passes this filter.
                for (int k = 0; k < 3 && !walked; k++) {
                    var r = Room(k);
                    if (r == null || !Has(r.inside) || !InXZ(r.inside, st, .3f) || st.y < r.inside.max.y - .5f) continue;
                    walked = RoomRoof(k, out rs.over);
                }
                // Second choice is a pen whose top lies within 0.6 of the stand height. Its box is
                // widened in x to that room's roof box, stretched in z to the pane line, and given
                // a 0.3 lip on the side away from the pane's inward direction (or +z without a
                // pane).
                for (int k = 0; k < 3 && !walked; k++) {
                    var r = Room(k);
                    if (r == null || !Has(r.pen) || !InXZ(r.pen, st, .3f) || Mathf.Abs(st.y - r.pen.max.y) > .6f) continue;
                    var b = r.pen;
                    float x0 = b.min.x, x1 = b.max.x;
                    if (RoomRoof(k, out var ro)) { x0 = Mathf.Min(x0, ro.min.x); x1 = Mathf.Max(x1, ro.max.x); }
                    float inz = _pane[k].ok ? _pane[k].a.z : b.min.z;
                    float z0 = Mathf.Min(b.min.z, inz), z1 = Mathf.Max(b.max.z, inz);
                    if (!_pane[k].ok || _pane[k].inward.z > 0) z1 += .3f; else z0 -= .3f;
                    b.SetMinMax(new Vector3(x0, b.min.y, z0), new Vector3(x1, b.max.y, z1));
                    rs.over = b;
                    walked = true;
                }
                if (!walked && _hasWing) {
                    // Last resort is the pen whose side lies nearest the stand in x, within 6
                    // units, 0.1 overlap allowed. On a tie the pen to the stand's left keeps the
                    // slot, because the right-hand test uses a strict less-than.
                    int best = -1; float bd = 6; bool bl = false;
                    for (int k = 0; k < 3; k++) {
                        var r = Room(k);
                        if (r == null || !Has(r.pen) || st.z < r.pen.min.z - .5f || st.z > r.pen.max.z + .5f) continue;
                        float ld = st.x - r.pen.max.x, rd = r.pen.min.x - st.x;
                        if (ld >= -.1f && ld < bd) { bd = ld; best = k; bl = true; }
                        if (rd >= -.1f && rd < bd) { bd = rd; best = k; bl = false; }
                    }
                    if (best >= 0) {
                        var pen = Room(best).pen;
                        var b = pen;
                        // The box runs from the chosen pen's facing side out to the wing edge, and
                        // is used only if it ends up wider than 0.8.
                        b.SetMinMax(new Vector3(bl ? pen.max.x : _wing.min.x, pen.min.y, pen.min.z),
                            new Vector3(bl ? _wing.max.x : pen.min.x, pen.max.y, pen.max.z + .3f));
                        if (b.size.x > CrocBiteShut) rs.over = b;
                    }
                }
                _roofs.Add(rs);
            }
        }
        /// <summary>
        /// Gap is the empty distance between two boxes on one axis and is zero when they overlap.
        /// Lap is the overlap length and goes negative when they are apart. For x spans [0,4] and
        /// [5,9], GapX is 1 and LapX is -1.
        /// </summary>
        static float GapX(Bounds a, Bounds b) { return Mathf.Max(0, Mathf.Max(a.min.x - b.max.x, b.min.x - a.max.x)); }
        static float GapZ(Bounds a, Bounds b) { return Mathf.Max(0, Mathf.Max(a.min.z - b.max.z, b.min.z - a.max.z)); }
        static float LapX(Bounds a, Bounds b) { return Mathf.Min(a.max.x, b.max.x) - Mathf.Max(a.min.x, b.min.x); }
        static float LapZ(Bounds a, Bounds b) { return Mathf.Min(a.max.z, b.max.z) - Mathf.Max(a.min.z, b.min.z); }
        /// <summary>
        /// Two roofs link at the same level when their stands differ by at most 0.6 in height,
        /// their boxes are no more than 0.8 apart on both axes, and they share at least one unit of
        /// edge on x or z.
        /// </summary>
        bool Beside(int a, int b) {
            var ra = _roofs[a]; var rb = _roofs[b];
            if (Mathf.Abs(ra.stand.y - rb.stand.y) > .6f) return false;
            return GapX(ra.over, rb.over) <= CrocBiteShut && GapZ(ra.over, rb.over) <= CrocBiteShut
                && (LapX(ra.over, rb.over) >= 1 || LapZ(ra.over, rb.over) >= 1);
        }
        /// <summary>
        /// Finds a climb from the lower roof lo to a roof hi at least 0.6 higher. The two must sit
        /// side by side on x or on z with a gap of at most 0.8 and at least 2 units of shared edge.
        /// From is 3.5 units back from hi's near edge, kept 0.6 inside lo, and to is 0.56 inside
        /// hi's edge.
        /// </summary>
        bool Face(int lo, int hi, out Vector3 from, out Vector3 to) {
            var a = _roofs[lo]; var b = _roofs[hi]; to = from = default;
            if (b.stand.y - a.stand.y < .6f) return false;
            float gx = GapX(a.over, b.over), gz = GapZ(a.over, b.over), lx = LapX(a.over, b.over), lz = LapZ(a.over, b.over);
            if (gx <= CrocBiteShut && lx < .5f && lz >= 2) {
                // d is +1 when lo lies on hi's +x side. Example: lo x [0,10] and hi [10.5,20] with
                // z overlap [0,8] give d -1, near 10.5, z 4 and from x 7, and to x 11.06.
                float d = a.over.center.x > b.over.center.x ? 1 : -1;
                float near = d > 0 ? b.over.max.x : b.over.min.x;
                float z0 = Mathf.Max(a.over.min.z, b.over.min.z) + 1, z1 = Mathf.Min(a.over.max.z, b.over.max.z) - 1;
                float z = (z0 + z1) * .5f, x = Mathf.Clamp(near + d * 3.5f, a.over.min.x + .6f, a.over.max.x - .6f);
                // When the shared span is longer than the 1 unit trimmed from each end and the
                // route passes within reach, the crossing slides to the route's nearest point,
                // kept within the span.
                if (z1 > z0 && OnRoute(new Vector3(x, 0, z), out _, out var line)) z = Mathf.Clamp(line.z, z0, z1);
                from = new Vector3(x, a.stand.y, z);
                to = new Vector3(near - d * ApeLipIn, b.stand.y, z);
                return true;
            }
            if (gz <= CrocBiteShut && lz < .5f && lx >= 2) {
                float d = a.over.center.z > b.over.center.z ? 1 : -1;
                float near = d > 0 ? b.over.max.z : b.over.min.z;
                float x0 = Mathf.Max(a.over.min.x, b.over.min.x) + 1, x1 = Mathf.Min(a.over.max.x, b.over.max.x) - 1;
                float x = (x0 + x1) * .5f, z = Mathf.Clamp(near + d * 3.5f, a.over.min.z + .6f, a.over.max.z - .6f);
                if (x1 > x0 && OnRoute(new Vector3(x, 0, z), out _, out var lr)) x = Mathf.Clamp(lr.x, x0, x1);
                from = new Vector3(x, a.stand.y, z);
                to = new Vector3(x, b.stand.y, near - d * ApeLipIn);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Projects p onto every route segment in the horizontal plane and keeps the closest
        /// projection within 2.2 units. It returns that segment's index and point, or -1 with p
        /// unchanged if none is near. Zero-length segments are skipped.
        /// </summary>
        bool OnRoute(Vector3 p, out int seg, out Vector3 at) {
            seg = -1; at = p;
            var rt = _house ? _house.Route : null;
            if (rt == null || rt.Length < 2) return false;
            float best = RouteNear * RouteNear;
            for (int i = 0; i + 1 < rt.Length; i++) {
                var a = rt[i]; var e = FlatV(rt[i + 1] - a);
                float len = e.sqrMagnitude;
                if (len < .0001f) continue;
                var l = a + e * Mathf.Clamp01(Vector3.Dot(FlatV(p - a), e) / len);
                float d = (l.x - p.x) * (l.x - p.x) + (l.z - p.z) * (l.z - p.z);
                if (d < best) { best = d; seg = i; at = l; }
            }
            return seg >= 0;
        }
        void AddRung(Vector3 p, bool leap) {
            // A non-leap rung within 0.5 horizontally and 0.3 vertically of the previous rung is
            // dropped as a duplicate. Leap rungs are always added.
            if (!leap && _rungs.Count > 0) { var q = _rungs[_rungs.Count - 1].p; if (Flat(q - p) < .5f && Mathf.Abs(q.y - p.y) < .3f) return; }
            _rungs.Add(new Rung { p = p, leap = leap });
        }
        /// <summary>
        /// When a and b lie near different route segments, the route vertices between them are
        /// added at a's height before b. Vertices within 1.5 of either end are skipped. Point a
        /// itself is never added.
        /// </summary>
        void RoofWalk(Vector3 a, Vector3 b) {
            var rt = _house ? _house.Route : null;
            if (rt != null && OnRoute(a, out var sa, out _) && OnRoute(b, out var sb, out _) && sa != sb) {
                int dir = sa < sb ? 1 : -1;
                // Going up from segment 1 to 3 visits vertices 2 and 3; going down from 3 to 1
                // visits vertices 3 and 2. Either way these are the corners strictly between the
                // two segments.
                for (int i = sa < sb ? sa + 1 : sa; i != (sa < sb ? sb + 1 : sb); i += dir) {
                    var c = new Vector3(rt[i].x, a.y, rt[i].z);
                    if (Flat(c - a) < 1.5f || Flat(c - b) < 1.5f) continue;
                    AddRung(c, false);
                }
            }
            AddRung(b, false);
        }
        float WayLen(Vector3 from, Vector3 to) {
            // _marks is a shared scratch list, cleared before Way fills it and again afterwards.
            // The result sums the horizontal legs from `from` through each mark in turn.
            _marks.Clear();
            Way(from, to, _marks);
            float len = 0;
            var p = from;
            for (int i = 0; i < _marks.Count; i++) { len += Flat(_marks[i] - p); p = _marks[i]; }
            _marks.Clear();
            return len;
        }
        float RoofHeight(int i) {
            var s = _roofs[i].stand;
            // The ground is sampled from a point 1.3 below the stand (0.7 plus 0.6), and the
            // roof's height above it is returned.
            return s.y - Ground(new Vector3(s.x, s.y - RoofUnder - .6f, s.z));
        }
    }
}
