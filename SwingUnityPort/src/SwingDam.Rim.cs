/*
 * Builds the dam's hall stairs, walkway guard rails, a maintenance rope and the cross-pit hoist,
 * and limits player speed on stairs. HallStair takes a side sign s of ±1 so that east and west
 * mirror each other in x. Each Flight call adds its flight to the shared _flights list, and
 * StepStairs reads that list to set SwingPlayerMotor.StairCap. HallStair also adds named path
 * segments to _landings. CaseHoist builds the monorail, trolley, hook, cables and platform, stores
 * them in CaseLift's static fields, snaps the lift to end 0, and then attaches two pendant buttons
 * whose actions call CaseLift.Call or CaseLift.Ride.
 */
using Swing;
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam
    {
        /// <summary>
        /// Builds one side's two-flight stair from the bay floor up to the walkway: a lower flight
        /// along z to a landing, then an upper flight along x to the walkway head. It also adds
        /// rails, posts and signs. The sign s mirrors every x coordinate, so calling it once with s
        /// = 1 and once with s = -1 gives matching east and west stairs.
        /// </summary>
        static void HallStair(Transform g, MeshB rails, float s)
        {
            var hx = s * HallU;
            var landX = s * 25.1f;
            var lx = s * LiftBU;
            const float z1 = 22.38f;
            const float landZ = 21.2f;
            const float rise = 0.5f;
            // The upper flight climbs rise (0.5 m) for each metre of x run between landX and lx,
            // so the landing sits that far below WalkY.
            var landTop = WalkY - Mathf.Abs(landX - lx) * rise;
            // Sets the lower flight's start z so that it keeps the same 0.5 slope from BayTop up
            // to landTop at landZ. For example, if landTop - BayTop is 3 m, the run is 6 m and
            // cTop = 21.2 - 6 = 15.2.
            var cTop = landZ - (landTop - BayTop) / rise;
            var feetX = s * 26.279999f;

            var lowName = s > 0 ? "hall stair (east)" : "hall stair (west)";
            // Rails go only on the side opposite the sign of s. Flight skips the other side, so
            // each flight gets one rail and one rail collider.
            var railSide = s > 0 ? -1 : 1;
            // Only the lower flight asks for the plating underneath it.
            Flight(g, rails, new Vector3(feetX, BayTop, cTop), new Vector3(feetX, landTop, landZ), 2.4f, lowName + ", lower flight", railSide, closeUnder: true);
            Slab(g, "Stair landing", _grating,
                new Vector3(Mathf.Min(landX, hx), landTop - 0.12f, landZ), new Vector3(Mathf.Max(landX, hx), landTop, HallN));
            // Only one point is recorded per side: the east landing centre, and on the west a
            // point 0.6 m in front of the lower flight's foot.
            if (s > 0) _hallLandingE = new Vector3((landX + hx) * 0.5f, landTop, (landZ + HallN) * 0.5f);
            else _hallStairFootW = new Vector3(feetX, BayTop, cTop - 0.6f);

            var upstart = new Vector3(landX, landTop, z1);
            var head = new Vector3(lx, WalkY, z1);
            Flight(g, rails, upstart, head, 2.4f, lowName + ", upper flight", railSide);
            var bayEdge = s * Ring1;
            const float efar = 18.4f;
            Slab(g, "Walkway head", _grating,
                new Vector3(Mathf.Min(bayEdge, lx), WalkY - 0.1f, efar), new Vector3(Mathf.Max(bayEdge, lx), WalkY, HallN));

            // ---- guard rails ----
            EdgeRail(g, rails, new Vector3(head.x, WalkY, efar), new Vector3(head.x, WalkY, z1 - 1.2f - 0.06f));
            // The walkway head gets guard rails on three sides. The first stops 1.26 m short of
            // z1, which leaves the gap where the upper flight arrives.
            EdgeRail(g, rails, new Vector3(bayEdge, WalkY, efar), new Vector3(head.x, WalkY, efar));
            EdgeRail(g, rails, new Vector3(bayEdge, WalkY, 20.6f), new Vector3(bayEdge, WalkY, HallN));

            // ---- posts ----
            foreach (var p in new[]{
                new Vector3(landX + s * 0.08f, landZ + 0.08f, landTop - 0.12f),
                new Vector3(lx - s * 0.08f, z1 - 1.2f, WalkY - 0.1f),
                new Vector3(lx - s * 0.08f, 18.5f, WalkY - 0.1f),
                new Vector3(0.5f * (landX + lx), z1 - 1.2f + 0.05f, 0.5f * (landTop + WalkY) - ShaftT),
                new Vector3(feetX - s * 1.1500001f, 0.5f * (cTop + landZ), 0.5f * (BayTop + landTop) - ShaftT),
                new Vector3(bayEdge + s * 0.08f, 18.5f, WalkY - 0.1f)})
                Box(g, "Stair post", _steelYellow, new Vector3(p.x, 0.5f * (BayTop + p.z), p.y), new Vector3(0.12f, p.z - BayTop, 0.12f));

            // ---- signage ----
            Sign(g, new Vector3(s * CastGridU, WalkY + 1.9f, HallN - 0.03f), Vector3.back, 0.12f, Look.Danger, "WALKWAY CLOSED", "DO NOT CROSS");
            Sign(g, new Vector3(hx - s * 0.03f, BayTop + 3.8f, cTop + 3f), Vector3.left * s, 0.12f, Look.Warning, "MAINTENANCE WALKWAY", "HARD HATS REQUIRED");

            // These entries are consecutive segments of the route. The first ends at the lower
            // flight's start, a 1.2 m approach to it. The others run from the landing out to x = s
            // * CastGridU and then along z = 19.5 to s * FinBU. Each post in the array above packs
            // (x, z, top height) into (x, y, z). Box is given (p.x, mid-height, p.y) and a height
            // of p.z - BayTop, so every post stands from the bay floor.
            _landings.Add(($"{lowName}, its foot", new Vector3(feetX, BayTop, cTop - 1.2f), new Vector3(feetX, BayTop, cTop)));
            _landings.Add(($"{lowName}, its landing", new Vector3(feetX, landTop, landZ), new Vector3(feetX, landTop, z1)));
            _landings.Add(($"{lowName}, its landing", new Vector3(feetX, landTop, z1), new Vector3(landX, landTop, z1)));
            _landings.Add(($"{lowName}, its head", head, new Vector3(s * CastGridU, WalkY, z1)));
            _landings.Add(($"{lowName}, its head", new Vector3(s * CastGridU, WalkY, z1), new Vector3(s * CastGridU, WalkY, 19.5f)));
            _landings.Add(($"{lowName}, its head", new Vector3(s * CastGridU, WalkY, 19.5f), new Vector3(s * FinBU, WalkY, 19.5f)));
        }

        // =================================================================
        //  Stairs (a nearby climber is capped via SwingPlayerMotor.StairCap)
        // =================================================================
        static void StepStairs(Vector3 me, SwingPlayerMotor motor)
        {
            // StairCap stays 0 unless a flight matches. The first flight that matches sets the cap
            // and ends the search.
            var cap = 0f;
            // The check is skipped when there is no motor, no flights, or the player is 150 m or
            // more from _o.
            if (motor != null && _flights.Count > 0 && (me - _o).sqrMagnitude < 150f * 150f)
            {
                var foot = Loc(me);
                for (var i = 0; i < _flights.Count; i++)
                {
                    var f = _flights[i];
                    var d = f.b - f.a;
                    var hz = new Vector2(d.x, d.z);
                    var L = hz.magnitude;
                    if (L < 0.1f) continue;
                    hz /= L;
                    // u is the foot's distance along the flight's horizontal direction from a. w
                    // is its sideways distance from the flight's centre line, taken from the 2D
                    // cross product with the unit direction.
                    var u = (foot.x - f.a.x) * hz.x + (foot.z - f.a.z) * hz.y;
                    var w = Mathf.Abs((foot.z - f.a.z) * hz.x - (foot.x - f.a.x) * hz.y);
                    // Accepts feet from LiftV along the flight to 1.6 m past its top end, and up
                    // to 0.6 m beyond either edge.
                    if (u < LiftV || u > L + 1.6f || w > f.width * 0.5f + 0.6f) continue;
                    // Stair height under the foot. It is clamped, so beyond the top end it stays
                    // at b.y.
                    var py = f.a.y + d.y * Mathf.Clamp01(u / L);
                    // The foot must lie between 0.8 m below that height and YColRank above it.
                    if (foot.y < py - 0.8f || foot.y > py + YColRank) continue;
                    // While super speed is active, a fixed walk speed is used in place of
                    // motor.walkSpeed.
                    var walk = SwingAbilityWheel.SuperSpeedActive ? 3.8461537f : motor.walkSpeed;
                    // The cap is the run-to-walk speed ratio. The divisor has a floor of 0.5, so a
                    // zero walk speed cannot divide by zero.
                    cap = motor.runSpeed / Mathf.Max(0.5f, walk);
                    break;
                }
            }
            SwingPlayerMotor.StairCap = cap;
        }

        // =================================================================
        //  A flight: a plank a=(x,y,z) -> b=(x,y,z).
        //  Treads are decorative; the only walking collider is a thin ramp along the flight.
        // =================================================================
        static void Flight(Transform g, MeshB rails, Vector3 a, Vector3 b, float width, string name, int railSide = 0, bool closeUnder = false)
        {
            // The flight is registered for StepStairs before any geometry is made, so even a
            // flight with an awkward shape is still counted.
            _flights.Add((name, a, b, width));
            var vector = b - a;
            var run = new Vector2(vector.x, vector.z).magnitude;
            // About one tread per 0.19 m of rise, with at least two. For example, a 3 m rise gives
            // round(15.79) = 16 treads.
            var steps = Mathf.Max(2, Mathf.RoundToInt(Mathf.Abs(vector.y) / 0.19f));
            var along = new Vector3(vector.x, 0, vector.z).normalized;
            var side = Vector3.Cross(Vector3.up, along);
            var half = side * (width * 0.5f);
            var yaw = Mathf.Atan2(along.x, along.z) * Mathf.Rad2Deg;

            for (var i = 0; i < steps; i++)
            {
                // Each tread is centred in its share of the horizontal run.
                var t = (i + 0.5f) / steps;
                var c = a + along * (run * t);
                // Tread i sits at (i + 1) / steps of the rise, 0.03 m low, so the last tread
                // reaches b's height.
                c.y = a.y + vector.y * ((i + 1f) / steps) - 0.03f;
                Box(g, "Tread", _grating, c, new Vector3(width, 0.05f, run / steps + 0.02f), new Vector3(0, yaw, 0));
            }

            // The ramp is the only walking collider on the flight. It is a box tilted along a→b.
            var ramp = new GameObject("Stair ramp").transform;
            ramp.SetParent(g, false);
            var len = vector.magnitude;
            var rot = Quaternion.LookRotation(vector.normalized, Vector3.up);
            ramp.localRotation = rot;
            // The ramp is shifted 0.15 m down along its own up axis, half of its 0.3 m thickness,
            // so its top face lies on the a-b line.
            ramp.localPosition = (a + b) * 0.5f - rot * Vector3.up * 0.15f;
            ramp.gameObject.AddComponent<BoxCollider>().size = new Vector3(width, 0.3f, len);
            ramp.gameObject.AddComponent<SwingNoVault>();
            ramp.gameObject.AddComponent<SwingNoCrawl>();
            _made++;

            // The pitch is negative for a flight that rises, matching Unity's convention that a
            // positive x rotation tips the forward axis down.
            var pitch = -Mathf.Atan2(vector.y, run) * Mathf.Rad2Deg;
            foreach (var sd in new[]{-1f, 1f})
            {
                // stringers show on both sides
                Box(g, "Stringer", _steelYellow, (a + b) * 0.5f + half * sd + Vector3.down * 0.18f,
                    new Vector3(0.06f, 0.3f, len), new Vector3(pitch, yaw, 0));
                // With railSide set, stringers still go on both sides, but rails only go on that
                // one side. A railSide of 0 puts rails on both sides.
                if (railSide != 0 && sd != railSide) continue;
                var o = side * (sd * (width * 0.5f + 0.06f));
                // Prism geometry goes into the shared rails mesh builder. The separate Solid below
                // adds the blocking hull for each rail.
                Prism(rails, a + o + Vector3.up * 1.0f, b + o + Vector3.up * 1.0f, 0.03f);   // top rail
                Prism(rails, a + o + Vector3.up * 0.5f, b + o + Vector3.up * 0.5f, 0.025f);
                Prism(rails, a + o, a + o + Vector3.up * 1.0f, 0.03f);                      // posts
                Prism(rails, b + o, b + o + Vector3.up * 1.0f, 0.03f);
                // The rail hull is 0.06 m thick and runs from 0.12 m below the flight line to 1.1
                // m above it.
                var rodo = side * 0.03f;
                Vector3 rd = Vector3.down * 0.12f, ru = Vector3.up * 1.1f;
                var rail = Solid(g, "Stair rail", HullMesh("DamStairRail",
                    new[]{ a + o - rodo + rd, b + o - rodo + rd, b + o - rodo + ru, a + o - rodo + ru },
                    new[]{ a + o + rodo + rd, b + o + rodo + rd, b + o + rodo + ru, a + o + rodo + ru }));
                rail.gameObject.AddComponent<SwingNoVault>();
                rail.gameObject.AddComponent<SwingNoCrawl>();
            }

            // plating under the flight, from 0.3 m to 2.4 m below the nose
            if (!closeUnder || vector.y <= 0.5f) return;
            // With the plating rule above, for example, a rise of 3 m over a 6 m run gives m =
            // 0.5.
            var m = vector.y / run;                                  // tan of the pitch
            // Plating starts at the horizontal distance where the flight has risen 0.3 m (0.6 m in
            // the example). It ends where the flight has risen 2.4 m, capped at the full run (4.8
            // m in the example).
            var u0 = 0.3f / m;
            var u1 = Mathf.Min(run, 2.3999999f / m);
            // If the stretch of plating would be shorter than 0.3 m, none is built.
            if (u1 - u0 < 0.3f) return;
            var edge = side * (width * 0.5f - 0.015f);
            var p0 = a + along * u0;
            var p1 = a + along * u1;
            // p0 and p1 lie at a's height. p2 rises to 0.3 m under the flight above p1, 2.1 m in
            // the example, so each side is a triangle set just inside the stringers.
            var p2 = p1 + Vector3.up * (u1 * m - 0.3f);
            var soffit = Solid(g, "Under-stair plating", HullMesh("DamUnderStair",
                new[]{ p0 - edge, p1 - edge, p2 - edge }, new[]{ p0 + edge, p1 + edge, p2 + edge }), _steelDark);
            soffit.gameObject.AddComponent<SwingNoVault>();
            soffit.gameObject.AddComponent<SwingNoCrawl>();
        }

        // A low guard rail on a walkway edge.
        static void EdgeRail(Transform g, MeshB rails, Vector3 a, Vector3 b)
        {
            var vector = b - a;
            var run = vector.magnitude;
            if (run < 0.05f) return;
            // One span per about 1.5 m of rail, with at least one. The loop runs to i == posts, so
            // both ends get a post. For example, a 4 m run gives 3 spans and posts at 0, 1.33,
            // 2.67 and 4 m.
            var posts = Mathf.Max(1, Mathf.RoundToInt(run / 1.5f));
            for (var i = 0; i <= posts; i++)
            {
                var p = Vector3.Lerp(a, b, (float)i / posts);
                Prism(rails, p, p + Vector3.up * 1.1f, 0.03f);
            }
            Prism(rails, a + Vector3.up * 1.1f, b + Vector3.up * 1.1f, 0.03f);
            Prism(rails, a + Vector3.up * 0.55f, b + Vector3.up * 0.55f, 0.025f);
            // A single thin box collider spans the whole rail, centred at half its 1.1 m height
            // and turned to face along the rail horizontally.
            var rail = new GameObject("Edge rail").transform;
            rail.SetParent(g, false);
            rail.localPosition = (a + b) * 0.5f + Vector3.up * 0.55f;
            rail.localRotation = Quaternion.LookRotation(new Vector3(vector.x, 0, vector.z).normalized, Vector3.up);
            rail.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.08f, 1.1f, run);
            rail.gameObject.AddComponent<SwingNoVault>();    // the planted hands must not catch this top as a 1.1 m ledge
        }

        // A maintenance rope hanging from topLocal that swings the player to landingLocal.
        static SwingRope MaintenanceRope(Transform parent, Vector3 topLocal, float length, Vector3 landingLocal)
        {
            var go = new GameObject("Maintenance rope");
            go.transform.SetParent(parent, false);
            // W converts the local points to world space. Every rope field below holds a world
            // position.
            go.transform.position = W(topLocal);
            var rope = go.AddComponent<SwingRope>();
            rope.top = W(topLocal);
            rope.length = length;
            rope.reach = 1.5f;
            rope.landing = W(landingLocal);
            // The swing passes through the point halfway between the top and the landing.
            rope.swingVia = Vector3.Lerp(rope.top, rope.landing, 0.5f);
            rope.pendulum = true;
            rope.autoCatch = true;
            rope.aimed = true;
            rope.kind = "rope";
            // The visibility test runs each time the rope asks, so it follows the current camera.
            rope.showIf = () => RopeSeen(rope);
            rope.thickness = 0.075f;
            rope.handleScale = new Vector3(0.11f, 0.22f, 0.11f);
            var vis = new GameObject("Rope line~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            vis.transform.SetParent(go.transform, false);
            // The line and knot meshes get no size or placement here. Their transforms are handed
            // to the rope through visual and handle.
            vis.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            vis.GetComponent<MeshRenderer>().sharedMaterial = _orange;
            vis.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rope.visual = vis.transform;
            var knot = new GameObject("Rope knot~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            knot.transform.SetParent(go.transform, false);
            knot.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            knot.GetComponent<MeshRenderer>().sharedMaterial = _steelYellow;
            rope.handle = knot.transform;
            return rope;
        }

        // The rope shows in the hall, or when it is near the camera and in its sight.
        static bool RopeSeen(SwingRope r)
        {
            var c = Camera.main;
            if (c == null || r == null) return false;
            var eye = c.transform.position;
            // In the hall the rope always shows, with no distance or sight check.
            if (ZoneOf(eye) == "hall") return true;
            var to = r.Bottom;
            // SndPassCut is compared with a squared distance, so it acts as a squared range.
            if ((to - eye).sqrMagnitude > SndPassCut) return false;
            // Layer 2, Unity's Ignore Raycast layer, is left out of the mask and triggers are
            // ignored. The rope shows only when nothing else blocks the line from the camera to
            // its bottom.
            return !Physics.Linecast(eye, to, ~(1 << 2), QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// World positions of the two pendants, set by CaseHoist for side 0 and side 1.
        /// </summary>
        public static Vector3 HoistPendant    { get; private set; }
        public static Vector3 HoistPendantFar { get; private set; }

        // =====================================================================
        //  HOIST: a trolley on a high monorail; four cables from its hook hang a platform.
        //  Two pendants with a button each call the platform or send it across.
        // =====================================================================
        static void CaseHoist(Transform g, float px0, float px1, float pz0, float pz1)
        {
            // cz centres the rail on the pit in z. tx is the pit's centre x, the hoist's near
            // stop; its far stop is the mirror at -tx.
            var cz = (pz0 + pz1) * 0.5f;
            var tx = (px0 + px1) * 0.5f;

            var top = Group("Hoist monorail", g);
            Box(top, "Monorail web", _steelYellow, new Vector3(0f, 13.85f, cz), new Vector3(50f, 0.42f, PitHeight));
            Box(top, "Monorail flange", _steelYellow, new Vector3(0f, 13.62f, cz), new Vector3(50f, 0.05f, 0.36f));
            Box(top, "Monorail flange", _steelYellow, new Vector3(0f, 14.08f, cz), new Vector3(50f, 0.05f, 0.36f));
            // Hangers go at every 6 m from -24 to 24, nine in all. The 24.1 bound lets the last
            // one through in spite of float drift.
            for (var x = -24f; x <= 24.1f; x += 6f)
                Bar(top, "Monorail hanger", _steelDark, new Vector3(x, 14.1f, cz), new Vector3(x, 19.4f, cz), PitHeight);

            var w = new GameObject("Hoist trolley~nomerge").transform;
            w.SetParent(g, false);
            Box(w, "Trolley", _steelDark, Vector3.zero, new Vector3(1.3f, 0.5f, 0.8f));
            Box(w, "Hoist drum", _steelYellow, new Vector3(0f, -0.45f, 0f), new Vector3(1f, 0.45f, 0.6f));
            Box(w, "Hoist beacon", _amberOn, new Vector3(0.5f, 0.32f, 0f), new Vector3(0.14f, 0.12f, 0.14f));
            var hook = new GameObject("Hoist hook~nomerge").transform;
            hook.SetParent(g, false);
            Box(hook, "Hook block", _steelYellow, Vector3.zero, new Vector3(0.55f, 0.6f, ShaftT));
            Box(hook, "Hook", _steelDark, new Vector3(0f, -0.42f, 0f), new Vector3(0.12f, 0.3f, 0.12f));
            // The platform has a kinematic, interpolated rigidbody, so it is moved by code rather
            // than by physics.
            var plat = new GameObject("Hoist platform~nomerge").transform;
            plat.SetParent(g, false);
            Box(plat, "Platform deck", _steel, new Vector3(0f, -0.075f, 0f), new Vector3(2.9f, 0.15f, 2.9f));
            Box(plat, "Platform hazard edge", _hazard, new Vector3(0f, 0.003f, YColRank), new Vector3(2.9f, 0.006f, 0.14f));
            Box(plat, "Platform hazard edge", _hazard, new Vector3(0f, 0.003f, -1.4f), new Vector3(2.9f, 0.006f, 0.14f));
            foreach (var sd in new[]{-1f, 1f})
            {
                Box(plat, "Platform rail", _steelYellow, new Vector3(0f, 0.18f, sd * 1.42f), new Vector3(2.9f, 0.36f, 0.06f));
                foreach (var fx in new[]{-1f, 1f})
                    Box(plat, "Lifting eye", _steelDark, new Vector3(fx * 1.3f, 0.1f, sd * 1.3f), new Vector3(0.12f, 0.2f, 0.12f));
            }
            var plc = plat.gameObject.AddComponent<BoxCollider>();
            plc.center = new Vector3(0f, -0.075f, 0f);
            plc.size = new Vector3(2.9f, 0.15f, 2.9f);
            var body = plat.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            body.interpolation = RigidbodyInterpolation.Interpolate;

            // The lists are cleared first so that building again does not leave old cables in
            // CaseLift.
            CaseLift.cables.Clear(); CaseLift.cableTops.Clear(); CaseLift.cableFeet.Clear();
            for (var c = 0; c < 4; c++)
            {
                // Bit 0 of c gives the x sign and bit 1 the z sign, so c = 0 to 3 covers the four
                // corners. Each cable runs from the hook block to a lifting eye at ±1.3.
                var fx = (c & 1) == 0 ? -1f : 1f;
                var fz = (c & 2) == 0 ? -1f : 1f;
                CaseLift.cableTops.Add(new Vector3(fx * 0.45f, 0f, fz * 0.28f));
                CaseLift.cableFeet.Add(new Vector3(fx * 1.3f, 0f, fz * 1.3f));
                var cab = new GameObject("Hoist cable~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
                cab.transform.SetParent(g, false);
                cab.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
                cab.GetComponent<MeshRenderer>().sharedMaterial = _cable;
                cab.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                CaseLift.cables.Add(cab.transform);
            }

            CaseLift.trolley = w;
            CaseLift.hook = hook;
            CaseLift.platform = plat;
            CaseLift.body = body;
            CaseLift.xNear = tx;
            CaseLift.xFar = -tx;
            CaseLift.z = cz;
            CaseLift.restY = BayTop;
            CaseLift.carryY = BayTop + 3.1f;
            CaseLift.beamY = CtrlCeil;
            CaseLift.half = new Vector2(1.45f, 1.45f);
            // The CaseLift fields must all be set before Snap(0) places the lift at end 0.
            CaseLift.Snap(0);
            CaseLiftLoad = W(tx, BayTop, cz);
            CaseLiftUnload = W(-tx, BayTop, cz);


            // The unloading slab mirrors the pit's x range across x = 0, under the far stop.
            Slab(g, "Hoist landing", _steelDark, new Vector3(-px1, BayTop, pz0), new Vector3(-px0, BayTop + 0.004f, pz1));

            // --- BUTTON PENDANTS: call it / send it across ---
            foreach (var side in new[]{0, 1})
            {
                // Side 0 stands at +AV0, next to the near stop, and side 1 at -AV0. Each pendant
                // hangs 0.1 m toward the centre.
                var fxg = side == 0 ? 1f : -1f;
                var pp = new Vector3(fxg * AV0, BayTop, 12.1f);
                Box(g, "Pendant post", _steelYellow, pp + Vector3.up * 1.15f, new Vector3(0.12f, 2.3f, 0.12f), Vector3.zero, solid: true);
                var pend = Box(g, "Hoist pendant", _steelYellow, pp + Vector3.up * 1.25f + new Vector3(-fxg * 0.1f, 0, 0), new Vector3(0.22f, 0.36f, 0.16f));
                if (side == 0) HoistPendant = W(pp + Vector3.up * 1.25f + new Vector3(-fxg * 0.1f, 0, 0));
                else HoistPendantFar = W(pp + Vector3.up * 1.25f + new Vector3(-fxg * 0.1f, 0, 0));
                Box(pend, "Pendant buttons", _greenOn, new Vector3(-fxg * 0.55f, 0.15f, 0), new Vector3(0.1f, 0.25f, 0.6f));
                var b = pend.gameObject.AddComponent<SwingDamButton>();
                // drill fixes this pendant's end number for the button lambdas.
                var drill = side;
                // A pendant at the end where the hoist waits offers to send it across. Otherwise
                // it offers to call it.
                b.verb = () => CaseLift.Moving ? "HOIST MOVING" : (CaseLift.End == drill ? "SEND THE HOIST ACROSS" : "CALL THE HOIST");
                // Buttons are disabled while the hoist moves and while HallEscapeOn is set.
                b.can = () => !CaseLift.Moving && !HallEscapeOn;
                b.press = () => { if (CaseLift.End == drill) CaseLift.Ride(); else CaseLift.Call(drill); };
                Sign(g, pp + new Vector3(-fxg * 0.1f, 2.1f, 0), Vector3.right * -fxg, 0.1f, Look.Warning, "OVERHEAD LOAD", "STAND CLEAR");
            }
        }

        /// <summary>
        /// Floor height along x: BayTop at or above RampC0, G at or below RampC1, and in between a
        /// linear ramp over 12 m from RampC1. For example, x = RampC1 + 6 gives the midpoint of G
        /// and BayTop.
        /// </summary>
        static float FloorC(float x) { return x >= RampC0 ? BayTop : x <= RampC1 ? G : Mathf.Lerp(G, BayTop, (x - RampC1) / 12f); }
        static float CEnd { get { return Tc.x + ROut - 0.1f; } }
    }
}
