/*
 * Builds parts of a dam scene and the island outline: an escape passage with a blast door, exit
 * door, vents and grab rail; a parabolic receiver dish with its rib structure, discharge gear and
 * warning lamps; an ordered waypoint route; and a coastline loop with an inset "brow" loop.
 * Builders write their results into shared static state that other code reads, such as DishFace,
 * ReceiverSwitch, FireVents, _aviationLamps, CasePath, BlastDoors, _outline and _brow.
 * BuildOutline must run before ShoreNear, which reads _outline and _brow at the same index and
 * gives up when the outline has fewer than three points. ShoreNear collects candidate points with
 * costs, sorts them, and checks at most 24 against physics before accepting one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        static void Escape()
        {
            var r = Group("Escape passage", _in);
            // The inner faces of the side walls sit at z=8 and z=12, so the passage is 4 units
            // wide. H is the ceiling, and the roof slab spans H to H+.6.
            float cx = -92, H = 4.5183434f;
            Wall(r, "Passage wall", _concWall, new Vector3(cx, 0, 7.4f), new Vector3(Tc.x - ROut + .3f, H, 8));
            Wall(r, "Passage wall", _concWall, new Vector3(cx, 0, 12), new Vector3(Tc.x - ROut + .3f, H, 12.6f));
            // The two jambs and the lintel on the next two lines leave an opening from z 8.8 to
            // 11.2, up to H-1.6. That 2.4 width matches the exit door depth and HazardFrame span
            // used further down.
            Wall(r, "Passage end", _concWall, new Vector3(cx, 0, 8), new Vector3(cx + .6f, H, 8.8f));
            Wall(r, "Passage end", _concWall, new Vector3(cx, 0, 11.2f), new Vector3(cx + .6f, H, 12));
            Wall(r, "Passage end", _concWall, new Vector3(cx, H - 1.6f, 8.8f), new Vector3(cx + .6f, H, 11.2f));
            Slab(r, "Passage roof", _concDark, new Vector3(cx, H, 7.4f), new Vector3(Tc.x - ROut + .3f, H + .6f, 12.6f));
            Wall(r, "Door head box", _concWall, new Vector3(PadU - FinSink, H + .6f, 7.4f), new Vector3(PadU + FinSink, H + 5.2f, 12.6f)); // door transom
            Block(cx, 7.4f, Tc.x - ROut + .3f, 12.6f);
            // The skins sit .02 in front of the concrete faces and .02 below the ceiling.
            Deco(r, "Wall skin", _block, new Vector3(cx + .6f, G, 8), new Vector3(Tc.x - ROut + .3f, H - .02f, 8.02f));
            Deco(r, "Wall skin", _block, new Vector3(cx + .6f, G, 11.98f), new Vector3(Tc.x - ROut + .3f, H - .02f, 12));
            Deco(r, "Ceiling", _ceiling, new Vector3(cx + .6f, H - .04f, 8), new Vector3(Tc.x - ROut + .3f, H - .02f, 12));
            FloorPaint(r, _floorChamber, cx + .6f, 8, Tc.x - ROut + 1.8f, 12, G, .006f);
            AddZone("escape", new Vector3(cx + .6f, H - 4.7f, 8), new Vector3(Tc.x - RIn, H, 12));
            // Door number 4 matches the painted "BLAST DOOR 4". Its centre at H-2.2 with height
            // 4.4 makes it fill the passage from H-4.4 up to H.
            Door(r, 4, "Escape blast door", new Vector3(PadU, H - 2.2f, 10), new Vector3(.5f, 4.4f, 4), new Vector3(0, 3.6f, 0), _doorDark, true, true, true,
                new Vector3(PadU, G, 10), .5f, 0, null, null, false, true);
            // Two z positions just inside each side wall, times two x offsets either side of PadU,
            // give four guides framing the door.
            foreach (float dv in new float[] { 8.05f, 11.95f })
                foreach (float x in new float[] { PadU - .34f, PadU + .34f })
                    Box(r, "Door frame guide", _hazard, new Vector3(x, H - 2.2f, dv), new Vector3(.16f, 4.4f, .1f));
            foreach (float x in new float[] { PadU - .34f, PadU + .34f })
                Box(r, "Door frame head", _hazard, new Vector3(x, H - .1f, 10), new Vector3(.16f, .2f, 4));
            // The painted stripe is .5 wide and crosses the full floor width, from z 8 to 12,
            // beneath the blast door.
            FloorPaint(r, _hazard, PadU - .25f, 8, PadU + .25f, 12, H - 4.393f, .006f);
            EscapeDoorAt = W(PadU, G, 10);
            // the blast-door control panel - signal lights, a screen and
            // the painted door number: makes the door read as the blast
            // door rather than a flat dark slab
            var pnl = Box(r, "Door control panel", _signBlack, new Vector3(PadU - 2, H - 3.05f, 11.9f), new Vector3(.9f, 1.1f, .18f));
            Box(pnl, "Panel button", _redOn, new Vector3(-.2f, .15f, -.6f), new Vector3(.18f, .16f, .2f));
            Box(pnl, "Panel button", _greenOn, new Vector3(.2f, .15f, -.6f), new Vector3(.18f, .16f, .2f));
            Box(pnl, "Panel screen", _monitor, new Vector3(0, -.2f, -.55f), new Vector3(FinSink, .3f, .05f));
            Text(r, "BLAST DOOR 4", new Vector3(PadU - 2, H - 2.35f, 11.8f), Vector3.back, .1f, Color.white);
            // Registers a standing spot at floor level beside the door control panel.
            _insidePosts.Add(new Spot(W(PadU - 2, G, 11), YawL(1, 0), "escape door controls"));
            // The rail runs along x at z=11.72, just in front of the z=12 wall. It spans from
            // beyond the passage's wall end to one unit past the blast door.
            Vector3 ra = new Vector3(Tc.x - ROut - .3f, H - 3.3f, 11.72f), rb = new Vector3(PadU + 1, H - 3.3f, 11.72f);
            Bar(r, "Grab rail", _steelYellow, ra, rb, .06f, true);
            // The brackets sit at the two ends and the midpoint (f = 0, .5, 1). Each is pushed .14
            // toward the wall.
            foreach (float f in new float[] { 0, .5f, 1 })
                Box(r, "Grab rail bracket", _steelDark, Vector3.Lerp(ra, rb, f) + new Vector3(0, 0, .14f), new Vector3(.06f, .06f, SearchLampR));
            GrabRailA = W(ra);
            GrabRailB = W(rb);
            // The spot's x is the midpoint of the rail ends.
            GrabRail = new Spot(W((ra.x + rb.x) * .5f, G, 10.95f), YawL(0, 1), "grab rail");
            // These two vents go on the z=8 wall. Each vent point is .1 in front of the wall face
            // and faces +z into the passage.
            foreach (float vz in new float[] { Tc.x - ROut - 1.3f, PadU + YColRank })
            {
                Box(r, "Wall vent", _steelDark, new Vector3(vz, H - 3.5f, 8.05f), new Vector3(.9f, .6f, .1f));
                Box(r, "Wall vent grille", _grating, new Vector3(vz, H - 3.5f, 8.11f), new Vector3(.75f, .45f, .02f));
                FireVents.Add(new Vent { at = W(vz, H - 3.5f, 8.15f), facing = Dir(Vector3.forward), floor = false });
            }
            // The third vent sits on the opposite wall, so its grille and vent point step toward
            // smaller z and it faces -z.
            Box(r, "Wall vent", _steelDark, new Vector3(-80.6f, H - 1.7f, 11.95f), new Vector3(.9f, .6f, .1f));
            Box(r, "Wall vent grille", _grating, new Vector3(-80.6f, H - 1.7f, 11.89f), new Vector3(.75f, .45f, .02f));
            FireVents.Add(new Vent { at = W(-80.6f, H - 1.7f, 11.85f), facing = Dir(-Vector3.forward), floor = false });
            // Exit door 6 fills the end-wall opening. The readers on both sides of the end wall
            // carry the same number, 6.
            Door(r, 6, "Escape exit", new Vector3(cx + .3f, H - 3, 10), new Vector3(.12f, 2.8f, 2.4f), new Vector3(0, 0, 2.45f), _door, false, false, false,
                new Vector3(cx + .3f, G, 10), .6f, 0, "EXIT", "AREA 7", true, true);
            HazardFrame(r, 8.8f, 11.2f, 2.8f, cx + .3f, .6f, false, G);
            Reader(r, 6, new Vector3(cx + LightBeamEnd, H - 3.2f, 11.6f), Vector3.right);
            Reader(r, 6, new Vector3(cx - .02f, H - 3.2f, 8.4f), Vector3.left);
            ExitSign(r, new Vector3(cx + .64f, H - 1.15f, 10), Vector3.right);
            Sign(r, new Vector3(cx - .04f, H - 1.1f, 10), Vector3.left, .16f, Look.Restricted, "EMERGENCY EXIT", "ALARM WILL SOUND");
            foreach (float lx in new float[] { -88, -80 })
                Strip(r, "escape", new Vector3(lx, H - .06f, 10), true, true, 9f, 1f);
            // One beacon hangs on each side wall, on opposite sides of the blast door, each facing
            // into the passage.
            AlarmBeacon(r, "escape", new Vector3(PadU + .9f, H - .8f, 8.13f), Vector3.forward, true);
            AlarmBeacon(r, "escape", new Vector3(PadU - .9f, H - .8f, 11.87f), Vector3.back, true);
            Sign(r, new Vector3(PadU + 1.6f, H - 1.2f, 8.05f), Vector3.forward, .12f, Look.Warning, "BLAST DOOR", "KEEP CLEAR");
        }

        internal static void ShowReceiverInterior(float seconds)
        {
            // Takes the later of the current deadline and now+seconds, so a short request never
            // cuts off a longer one. Example: _showUntil=20, now=10, seconds=5 leaves it at 20.
            // Unscaled time keeps timeScale from stretching the window.
            _showUntil = Mathf.Max(_showUntil, Time.unscaledTime + seconds);
            Interiors(false);
            ShutRenderers(false);
        }

        /// <summary>
        /// These are set by Dish and are read-only outside this class.
        /// </summary>
        internal static Collider DishFace { get; private set; }
        internal static Collider DishUnderside { get; private set; }
        internal static Vector3 ReceiverSwitch { get; private set; }
        internal static Vector3 DishExitMark { get; private set; }
        internal static Vector3 DishWebPoint { get; private set; }
        internal static Vector3 ReceiverTip { get; private set; }

        static void Dish()
        {
            var r = Group("Receiver dish", _in);
            float focal = 11.25f;
            // Paraboloid height: y = DishV0 + r²/(4·focal). With focal 11.25 the shell rises
            // 100/45 ≈ 2.22 above DishV0 at r=10.
            float Y(float rad) => DishV0 + rad * rad / (4 * focal);
            MeshPiece(r, "Dish pedestal", _concDark, RingWall(Tc.x, Tc.y, 2.1f, 3.6f, TowerTop, 50.3f, null, DishR, "DamDishPedestal", true, false), true, true);
            var face = new MeshB();
            var back = new MeshB();
            for (int ring = 0; ring < PaneCracksMost; ring++)
            {
                // Ring edges step from radius 1.6 out to DishR in tenths.
                float r0 = Mathf.Lerp(1.6f, DishR, ring / 10f);
                float r1 = Mathf.Lerp(1.6f, DishR, (ring + 1) / 10f);
                for (int s = 0; s < 48; s++)
                {
                    float a0 = s * 360f / GapCity, a1 = (s + 1) * 360f / GapCity;
                    Vector3 p00 = OnRing(a0, r0, Y(r0)), p10 = OnRing(a1, r0, Y(r0));
                    Vector3 p01 = OnRing(a0, r1, Y(r1)), p11 = OnRing(a1, r1, Y(r1));
                    // Per-vertex normals come from the analytic surface, so adjacent quads shade
                    // smoothly.
                    Vector3 n00 = DishNormal(a0, r0, focal), n10 = DishNormal(a1, r0, focal);
                    Vector3 n11 = DishNormal(a1, r1, focal), n01 = DishNormal(a0, r1, focal);
                    face.QuadN(p00, p10, p11, p01, n00, n10, n11, n01, n00 + n11);
                    // The back shell is the same grid dropped .1 with every normal negated, so it
                    // faces downward.
                    Vector3 drop = Vector3.down * .1f;
                    back.QuadN(p00 + drop, p10 + drop, p11 + drop, p01 + drop, -n00, -n10, -n11, -n01, -(n00 + n11));
                }
            }
            DishFace = MeshPiece(r, "Dish face", _dishWhite, face.Build("DamDishFace"), true, true).GetComponent<MeshCollider>();
            DishUnderside = MeshPiece(r, "Dish back", _dishBack, back.Build("DamDishBack"), true, true).GetComponent<MeshCollider>();
            // This flag is set only after both shells and their colliders exist.
            DishIsGround = true;                                                   // the floor query counts the dish now it stands
            MeshPiece(r, "Dish rim", _dishBack, RingWall(Tc.x, Tc.y, 14.95f, 15.25f, Y(DishR) - .5f, Y(DishR) + .05f, null, 7.5f, "DamDishRim", true, true), true, true);
            var web = new MeshB();
            for (int k = 0; k < SchSlots; k++)
            {
                // The ribs are spaced every 22.5°.
                float deg = k * 22.5f;
                Vector3 prev = OnRing(deg, 3.4f, Y(3.4f) - .12f);
                for (int s = 1; s <= 6; s++)
                {
                    float rad = Mathf.Lerp(3.4f, 14.8f, s / 6f);
                    // The extra -.5·(1 - s/6) drop deepens each rib toward the centre. It is about
                    // .42 at s=1 and zero at s=6, so the rib meets the shell at the rim.
                    Vector3 next = OnRing(deg, rad, Y(rad) - .12f - .5f * (1 - s / 6f));
                    Prism(web, prev, next, .09f);
                    prev = next;
                }
                // A strut runs from the pedestal top (height 50.2, radius 3.6) to the underside at
                // r=9. The next call ties this rib to its neighbour at r=10.
                Prism(web, OnRing(deg, 3.6f, 50.2f), OnRing(deg, 9, Y(9) - .15f), PitHeight);
                Prism(web, OnRing(deg, 10, Y(10) - .15f), OnRing(deg + 22.5f, 10, Y(10) - .15f), .08f);
            }
            MeshPiece(r, "Dish back structure", _galv, web.Build("DamDishWeb"), false, true);
            // The cabinet stands on the dish surface at angle 0, radius 5.2. The switch point is
            // stored .9 above it.
            Vector3 cab = OnRing(0, 5.2f, Y(5.2f));
            ReceiverSwitch = W(cab + Vector3.up * .9f);
            Box(r, "Discharge cabinet", _steelDark, cab + Vector3.up * .55f, new Vector3(.8f, 1.25f, 1.3f), default(Vector3), true);
            Box(r, "Discharge switch panel", _hazard, cab + Vector3.up * 1.21f, new Vector3(.83f, .1f, 1.32f));
            Cyl(r, "Discharge button", _amberOn, cab + Vector3.up * 1.27f, SchBaitLen, .06f);
            Sign(r, cab + new Vector3(.41f, .85f, 0), Vector3.right, .09f, Look.Danger, "RECEIVER", "DISCHARGE");
            // The electrode runs from the cabinet top to a tip at radius 2.1, height 51.6.
            Vector3 tip = OnRing(0, 2.1f, 51.6f);
            Bar(r, "Discharge electrode", _copper, cab + Vector3.up * 1.04f, tip, .12f, false);
            ReceiverTip = W(tip);
            for (int k = 0; k < 4; k++)
            {
                // There are four conductor runs, 90° apart starting at PierU. Each has a footing,
                // three stacked insulators, and a five-segment copper bus from radius 13.6 inward
                // to 2, kept .1 above the shell.
                float deg = PierU + 90f * k;
                Vector3 foot = OnRing(deg, 13.6f, Y(13.6f));
                Cyl(r, "Conductor footing", _steelDark, foot - Vector3.up * SchBaitLen, .96f, .38f);
                for (int s = 0; s < 3; s++)
                    Cyl(r, "Porcelain insulator", _insulator, foot + Vector3.up * (.16f + s * SchBaitLen), .59f, .12f);
                Vector3 prev = foot;
                for (int s = 1; s <= 5; s++)
                {
                    float rad = Mathf.Lerp(13.6f, 2, s / 5f);
                    Vector3 next = OnRing(deg, rad, Y(rad) + .1f);
                    Bar(r, "Receiver copper bus", _copper, prev, next, .09f, false);
                    prev = next;
                }
            }
            // For y = r²/(4f) the focus lies f above the vertex, so top is the dish's focal
            // height. The subreflector and feed horn are placed relative to it.
            float top = DishV0 + focal;
            DishWebPoint = W(Tc.x, top - .2f, Tc.y);
            Cyl(r, "Subreflector", _dishWhite, new Vector3(Tc.x, top - .2f, Tc.y), 3.2f, ShaftT, default(Vector3), true);
            Cyl(r, "Subreflector cone", _dishBack, new Vector3(Tc.x, top + .2f, Tc.y), YColRank, .6f);
            // The quadripod legs run from r=13.6 on the shell up to r=1.5 just below the focus.
            foreach (float deg in new float[] { PierU, 135, 225, 315 })
                Bar(r, "Quadripod leg", _galv, OnRing(deg, 13.6f, Y(13.6f)), OnRing(deg, 1.5f, top - .1f), .2f, true);
            MeshPiece(r, "Feed throat", _dishBack, RingWall(Tc.x, Tc.y, 1.6f, 1.9f, 50.2f, 50.95f, null, 7.5f, "DamFeedThroat", true, true), true, true);
            Cyl(r, "Feed horn", _dishBack, new Vector3(Tc.x, top - 1, Tc.y), .9f, .8f);
            Cyl(r, "Feed horn mouth", _galv, new Vector3(Tc.x, top - 1.12f, Tc.y), 1.2f, .12f);
            foreach (float deg in new float[] { 0, 90, 180, 270 })
            {
                // The rim lamps and the top lamp start with the unlit material. Their renderers
                // are collected in _aviationLamps.
                var lamp = Ball(r, "Dish rim light~nomerge", _aviationOff, OnRing(deg, 15.05f, Y(DishR) + .3f), .42f);
                _aviationLamps.Add(lamp.GetComponent<Renderer>());
            }
            var topLamp = Ball(r, "Dish top light~nomerge", _aviationOff, new Vector3(Tc.x, top + .65f, Tc.y), .45f);
            _aviationLamps.Add(topLamp.GetComponent<Renderer>());
            _dishTop = top + .9f;
        }

        static Vector3 DishNormal(float deg, float r, float f)
        {
            // The surface slope dy/dr of r²/(4f) is r/(2f). Tilting up against the outward
            // direction by that slope gives the normal, which leans toward the dish axis. Example:
            // at r=f the slope is .5, about 26.6° off vertical.
            float slope = r / (2 * f);
            var outward = new Vector3(Mathf.Cos(deg * Mathf.Deg2Rad), 0, Mathf.Sin(deg * Mathf.Deg2Rad));
            return (Vector3.up - outward * slope).normalized;
        }

        static void CaseRoute()
        {
            void P(float u, float y, float v) => CasePath.Add(W(u, y, v));
            // Both lists are cleared first, so repeated calls rebuild them instead of appending.
            CasePath.Clear();
            BlastDoors.Clear();
            float spine = -10.34f;
            // Waypoints are added in travel order. The route climbs from G to BayTop after RampB0,
            // passes the lift's load and unload points, and comes back down between RampC0 and
            // RampC1.
            CasePath.Add(ReceivingDoor);
            foreach (Vector2 c in CaseLine(false, 6))
                P(c.x, G, c.y);
            P(spine - 3.6f, G, 26.6f);
            P(10, G, 26.6f);
            P(RecvOffV, G, 26.6f);
            P(RecvOffV, G, 23);
            P(RecvOffV, G, RampB0);
            P(RecvOffV, BayTop, 9);
            P(RecvOffV, BayTop, 6.4f);
            P(26.4f, BayTop, 6.4f);
            CasePath.Add(CaseLiftLoad);
            CasePath.Add(CaseLiftUnload);
            P(-26, BayTop, 10);
            P(-29.5f, BayTop, 10);
            P(RampC0, BayTop, 10);
            P(RampC1, G, 10);
            P(CEnd + 1.7f, G, 10);
            P(CEnd - 1.5f, G, 10);
            P(Tc.x + 4.5f, G, 10);
            // Empty door slots add Vector3.zero, so BlastDoors index i always matches _doors index
            // i for the first five.
            for (int i = 0; i < 5; i++)
                BlastDoors.Add(_doors[i] != null ? _doors[i].at : Vector3.zero);
        }

        static Vector2 V2(float x, float y) => new Vector2(x, y);

        static float CoastV(float u)
        {
            // The middle uses a parabola: at u=±50 it gives -32. The u>=0 test below is reached
            // only for u>50, and u is clamped to each table's end.
            if (u >= -50 && u <= 50)
                return -.0128f * u * u;
            if (u >= 0)
                return Hermite(EastHead, Mathf.Min(u, EastHead[EastHead.Length - 1].x));
            return Hermite(WestHead, Mathf.Max(u, WestHead[0].x));
        }

        static float Hermite(Vector2[] p, float x)
        {
            // This is a piecewise cubic Hermite spline. It evaluates the first segment whose
            // x-range holds x, using finite-difference tangents scaled by the segment span. The
            // points must be in ascending x and there must be at least two. Example: at a segment
            // midpoint (t=.5) the weights are .5, .125·span·m0, .5 and -.125·span·m1.
            int n = p.Length;
            for (int i = 0; i < n - 1; i++)
            {
                if (x < p[i].x || x > p[i + 1].x) continue;
                float m0 = Tangent(p, i), m1 = Tangent(p, i + 1);
                float span = p[i + 1].x - p[i].x;
                float t = (x - p[i].x) / span, t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * p[i].y + (t3 - 2 * t2 + t) * span * m0
                     + (-2 * t3 + 3 * t2) * p[i + 1].y + (t3 - t2) * span * m1;
            }
            // An x outside the table returns the nearer end's y.
            return x < p[0].x ? p[0].y : p[n - 1].y;
        }

        static float Tangent(Vector2[] p, int k)
        {
            int n = p.Length;
            // End points use a one-sided difference; interior points use the centred difference
            // across both neighbours.
            if (k == 0)
                return (p[1].y - p[0].y) / (p[1].x - p[0].x);
            if (k == n - 1)
                return (p[n - 1].y - p[n - 2].y) / (p[n - 1].x - p[n - 2].x);
            return (p[k + 1].y - p[k - 1].y) / (p[k + 1].x - p[k - 1].x);
        }

        static void BuildOutline()
        {
            _outline.Clear();
            // Samples the coast every 2 units from -128 to 108 (119 points). The 109.99 bound
            // stops float drift from adding 110.
            for (float u = -128; u < 109.99f; u += 2)
                _outline.Add(new Vector2(u, CoastV(u)));
            int n = Round.Length;
            for (int i = 0; i < n - 1; i++)
            {
                // Catmull-Rom through Round, with the first and last points repeated as phantom
                // neighbours. Each segment gets about one sample per 3 units, with a minimum of 2.
                Vector2 p0 = Round[Mathf.Max(0, i - 1)], p1 = Round[i], p2 = Round[i + 1], p3 = Round[Mathf.Min(n - 1, i + 2)];
                int steps = Mathf.Max(2, Mathf.RoundToInt(Vector2.Distance(p1, p2) / 3f));
                // s stops before steps, so each segment omits its end point, which the next
                // segment emits. The final Round point is never added, and the wrap-around below
                // closes the loop back to the first coast sample.
                for (int s = 0; s < steps; s++)
                {
                    float t = (float)s / steps, t2 = t * t, t3 = t2 * t;
                    _outline.Add(.5f * (2 * p1 + (-p0 + p2) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (-p0 + 3 * p1 - 3 * p2 + p3) * t3));
                }
            }
            _brow.Clear();
            int count = _outline.Count;
            for (int i = 0; i < count; i++)
            {
                Vector2 prev = _outline[(i - 1 + count) % count], cur = _outline[i], next = _outline[(i + 1) % count];
                Vector2 d0 = (cur - prev).normalized, d1 = (next - cur).normalized;
                // This sums the left-hand normals of the incoming and outgoing edges. It points
                // inward only if the loop winds with its interior on the left.
                Vector2 inward = new Vector2(-d0.y, d0.x) + new Vector2(-d1.y, d1.x);
                // When the two normals cancel (a hairpin), the outgoing edge's normal is used
                // instead.
                inward = inward.sqrMagnitude > 1e-6f ? inward.normalized : new Vector2(-d1.y, d1.x);
                _brow.Add(cur + inward * 2);
            }
        }

        static Vector2 InwardAt(int i)
        {
            // This relies on _brow[i] having been built from _outline[i].
            Vector2 d = _brow[i] - _outline[i];
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector2.up;
        }

        static bool InPolyL(List<Vector2> poly, float x, float z)
        {
            bool inside = false;
            // Even-odd crossing test with a ray toward +x; the polygon's y holds z. The strict
            // inequality pair skips horizontal edges, so the division never has b.y == a.y. Points
            // exactly on an edge may fall on either side.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                Vector2 a = poly[i], b = poly[j];
                if ((a.y > z) != (b.y > z) && x < (b.x - a.x) * (z - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }
            return inside;
        }

        static bool OnPlateau(float u, float v, float margin)
        {
            if (!InPolyL(_brow, u, v)) return false;
            if (margin <= 0) return true;
            // The margin test checks only the four axis-aligned offsets, not the diagonals.
            return InPolyL(_brow, u + margin, v) && InPolyL(_brow, u - margin, v)
                && InPolyL(_brow, u, v + margin) && InPolyL(_brow, u, v - margin);
        }

        public static bool ShoreNear(Vector3 from, out Vector3 at, out float distance)
        {
            at = default;
            distance = float.MaxValue;
            var site = SiteNow();
            // On early failure, distance stays float.MaxValue and at stays default.
            if (!site.ok || _isle == null || _outline.Count < 3)
                return false;
            Vector2 me = ToFrame(site, from.x, from.z);
            // Distance is zero inside the coastline; otherwise it is the distance to the nearest
            // outline edge.
            distance = InPolyL(_outline, me.x, me.y) ? 0 : LoopDistance(_outline, me);
            // Each candidate carries a cost, a frame point, the expected ground height, and
            // whether it came from a search spot, which gets a looser height tolerance.
            var cands = new List<(float cost, Vector2 p, float y, bool spot)>(_outline.Count + 12);
            for (int i = 0; i < _outline.Count; i++)
            {
                // The point lies 3 past the brow along the inward direction, 5 from the coast in
                // all. It is skipped inside the fixed rectangle x∈(-111.91, 91.23), y<53.64, and
                // kept only with 1.5 of brow on each axis.
                Vector2 p = _brow[i] + InwardAt(i) * 3;
                if (!(p.x > -111.91f && p.x < 91.23f && p.y < 53.64f) && OnPlateau(p.x, p.y, 1.5f))
                    cands.Add(((p - me).magnitude, p, 5f, false));
            }
            if (Built)
            {
                foreach (var (u0, u1, v0, v1) in new (float, float, float, float)[] { (ST1, 68, PierHeadV0, PierHeadV1), (42.8f, YT2V, 87.5f, PierHeadV0) })
                {
                    Vector2 near = new Vector2(Mathf.Clamp(me.x, u0, u1), Mathf.Clamp(me.y, v0, v1));
                    distance = Mathf.Min(distance, (near - me).magnitude);
                    // The inset is capped at 45% of each side, so the clamp range (u0+inU to
                    // u1-inU) never inverts on narrow rectangles.
                    float inU = Mathf.Min(1.2f, (u1 - u0) * .45f), inV = Mathf.Min(1.2f, (v1 - v0) * .45f);
                    bool alongU = u1 - u0 > v1 - v0;
                    // The offsets slide along the rectangle's longer axis. The .1-per-unit penalty
                    // prefers the unshifted point at equal distance.
                    foreach (float off in new float[] { 0, 1.6f, LiftV })
                    {
                        Vector2 p = new Vector2(Mathf.Clamp(me.x + (alongU ? off : 0), u0 + inU, u1 - inU), Mathf.Clamp(me.y + (alongU ? 0 : off), v0 + inV, v1 - inV));
                        cands.Add(((p - me).magnitude + Mathf.Abs(off) * .1f, p, .3f, false));
                    }
                }
                var spots = new List<Vector3>(ShoreSearch.Count + 1) { SpillwayShore };
                foreach (Spot s in ShoreSearch)
                    spots.Add(s.at);
                foreach (Vector3 s in spots)
                {
                    Vector2 p = ToFrame(site, s.x, s.z);
                    distance = Mathf.Min(distance, (p - me).magnitude);
                    // The +25 cost means a search spot wins only when every other candidate is
                    // over 25 units farther away.
                    cands.Add(((p - me).magnitude + 25, p, s.y, true));
                }
            }
            cands.Sort((a, b) => a.cost.CompareTo(b.cost));
            for (int i = 0; i < cands.Count && i < 24; i++)
            {
                var c = cands[i];
                Vector2 w = FromFrame(site, c.p.x, c.p.y);
                var pos = new Vector3(w.x, c.y, w.y);
                // The ray starts 2.5 above the expected height and reaches 5, so it finds ground
                // within ±2.5. It is then rejected beyond .5, or 1 for spots.
                if (!Physics.Raycast(pos + Vector3.up * 2.5f, Vector3.down, out RaycastHit hit, 5, SearchEnv, QueryTriggerInteraction.Ignore))
                    continue;
                if (Mathf.Abs(hit.point.y - c.y) > (c.spot ? 1f : .5f))
                    continue;
                pos.y = hit.point.y;
                // The capsule's lower sphere centre sits .6 up with radius .42, so the clearance
                // check starts .18 above the ground hit and does not touch it.
                if (Physics.CheckCapsule(pos + Vector3.up * .6f, pos + Vector3.up * 1.5f, .42f, SearchEnv, QueryTriggerInteraction.Ignore))
                    continue;
                at = pos;
                return true;
            }
            return false;
        }

        static float LoopDistance(List<Vector2> loop, Vector2 p)
        {
            float best = float.MaxValue;
            // The loop is closed: j trails i, so the last-to-first edge is included.
            for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
            {
                Vector2 a = loop[j], ab = loop[i] - a;
                // p is projected onto each edge and clamped to the segment; zero-length edges use
                // their start point. Example: edge (0,0)-(10,0) with p=(4,3) gives t=.4 and
                // distance 3. Squared values are compared, with a single sqrt at the end.
                float t = ab.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
                best = Mathf.Min(best, (a + ab * t - p).sqrMagnitude);
            }
            return Mathf.Sqrt(best);
        }
    }
}
