/*
 * Builds the prison's landing stage, ramp, outer wall, gate, wall stairs and four corner towers by
 * stacking boxes, cylinders and batched meshes under the shared static root. Dock lays the decks,
 * piles, rails and a tilted ramp with its own colliders. OuterWall raises four wall runs and their
 * cladding, then walks each outer face in 12-unit bays for piers, sills, lamps and weathering. It
 * then adds razor wire, guard rails, the motorised gate leaf and a barred stair cage whose door
 * comes from BarLeaf. Towers reads the same TowerAt positions that OuterWall uses to stop its
 * parapets, so both must agree on tower placement.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Swing.UnityPort
{
    // The Rock: the state prison. A T-head landing stage runs out from the shore
    // below the wall, and the gate is in the wall: a steel leaf on a motor.
    public sealed partial class SwingRock : MonoBehaviour
    {
        // The landing stage: a concrete root, jetty and T-head on round piles,
        // bollards along the T's outer curb, rails round every deck edge, lamps down
        // the jetty and a board that bars the public. A ramp climbs from the root
        // to the shore road.
        static void Dock()
        {
            // Piles, bollards, trestles and the ramp's plank box hang under this group; the decks,
            // trims and rails go through helpers that take no parent here.
            Transform g = Group("Dock", null);

            // The landing stage: the root, the jetty and the T-head.
            float foot = -0.3f;
            // Every deck runs from foot (-0.3) up to DeckY, and the three chain along v: the root
            // ends at RootV1, the jetty runs from there to HeadV0, and the T-head runs from there
            // to HeadV1, so adjacent pieces share an edge.
            Deck("Landing stage", _quay, V(-14f, foot, RootV0), V(-2f, DeckY, RootV1), true);
            Deck("Jetty", _quay, V(-10.5f, foot, RootV1), V(-5.5f, DeckY, HeadV0), true);
            Deck("T-head", _quay, V(HeadU0, foot, HeadV0), V(12f, DeckY, HeadV1), true);
            // Plank and paving tops.
            Trim(_timber, V(-10.38f, DeckY, RootV1), V(-5.62f, DeckY + 0.02f, HeadV0 + 0.12f));
            // The plank top stops 0.12 short of the T-head's x=12 end and 0.32 short of HeadV1,
            // which leaves room for the curb that starts at HeadV1-0.3.
            Trim(_timber, V(-27.88f, DeckY, HeadV0 + 0.12f), V(11.88f, DeckY + 0.02f, HeadV1 - 0.32f));
            // The paving is inset 0.1 on every side of the root deck (-14..-2 becomes
            // -13.9..-2.1).
            Trim(_pave, V(-13.9f, DeckY, RootV0 + 0.1f), V(-2.1f, DeckY + 0.02f, RootV1 - 0.1f));

            // Round piles down to the bed under the jetty, the T-head and the root.
            float sea = SeaY;
            // Each pile stands from sea-6 and is sized -0.3-(sea-6) long, so its top meets the
            // deck foot whatever SeaY is. With SeaY at 0, for example, it would run from -6 and be
            // 5.7 long.
            void Pile(float x, float z)
            {
                Cyl(g, "Pile", _timberDark, V(x, sea - 6.0f, z), 0.6f, -0.3f - (sea - 6.0f),
                    true, false);
            }
            // These are pairs at u -10.1 and -5.9, just inside the jetty's -10.5/-5.5 edges, every
            // 6 along v from 104 up to HeadV0.
            for (float v = 104f; v < HeadV0; v += 6f)
            {
                Pile(-10.1f, v);
                Pile(-5.9f, v);
            }
            // There are two rows along the T-head, 0.5 in from each long edge, stepped by WH. The
            // 11.1 bound keeps the last pile inside the x=12 end.
            for (float u = HeadU0 + 1.0f; u <= 11.1f; u += WH)
            {
                Pile(u, HeadV0 + 0.5f);
                Pile(u, HeadV1 - 0.5f);
            }
            // With a 5.5 step from -13 only -13 and -7.5 pass the -2.9 bound, so the root gets two
            // piles.
            for (float u = -13f; u <= -2.9f; u += 5.5f)
                Pile(u, 100.5f);

            // T-head edge curb and the tie-up: steel bollards along it.
            Trim(_timberDark, V(HeadU0, DeckY, HeadV1 - 0.3f), V(12f, 0.5f, HeadV1));
            // There are four bollards at these offsets from HeadU0. Each is a cylinder set 0.8 in
            // from HeadV1, capped by a 0.48-square plate at 0.80..0.90.
            foreach (float post in new float[] { HeadU0 + 3, HeadU0 + 11, HeadU0 + 29,
                                                 HeadU0 + 37 })
            {
                Cyl(g, "Bollard", _steelDark, V(post, DeckY, HeadV1 - 0.8f), 0.36f, 0.55f,
                    true, false);
                Trim(_steelDark, V(post - 0.24f, 0.80f, HeadV1 - 1.04f),
                     V(post + 0.24f, 0.90f, HeadV1 - 0.56f));
            }
            // bracing beams every 4 down the T-head's outer face
            for (float u = HeadU0 + 2.0f; u < 11f; u += 4.0f)
            {
                // Each brace is a 0.36-wide timber post from -1.1 to 0.45 standing 0.28 proud of
                // HeadV1. A dark strip on its outer face runs down to just above the sea. The loop
                // places one every 4 units from HeadU0+2 while below 11.
                Trim(_timberDark, V(u - 0.18f, -1.1f, HeadV1),
                     V(u + 0.18f, 0.45f, HeadV1 + 0.28f));
                Dress(_leafDark, V(u - 0.19f, -1.1f, HeadV1 + 0.27f),
                      V(u + 0.19f, sea + 0.15f, HeadV1 + 0.29f));
            }
            // Rails along each deck edge
            Rail(V(-10.45f, DeckY, RootV1), V(-10.45f, DeckY, HeadV0), 1.05f, false, _dockRail);
            // The jetty rails sit 0.05 inside the jetty's deck edges at -10.5 and -5.5.
            Rail(V(-5.55f, DeckY, RootV1), V(-5.55f, DeckY, HeadV0), 1.05f, false, _dockRail);
            Rail(V(-13.95f, DeckY, RootV0), V(-13.95f, DeckY, RootV1), 1.05f, false, _dockRail);
            // The T-head end rails stop 0.4 short of HeadV1, clear of the curb and bollards.
            Rail(V(-27.95f, DeckY, HeadV0), V(-27.95f, DeckY, HeadV1 - 0.4f), 1.05f, false,
                 _dockRail);
            Rail(V(11.95f, DeckY, HeadV0), V(11.95f, DeckY, HeadV1 - 0.4f), 1.05f, false,
                 _dockRail);
            // The T-head's inner edge is railed in two pieces, broken between -10.5 and -5.5 where
            // the jetty joins.
            Rail(V(HeadU0, DeckY, HeadV0 + 0.05f), V(-10.5f, DeckY, HeadV0 + 0.05f),
                 1.05f, false, _dockRail);
            Rail(V(-5.5f, DeckY, HeadV0 + 0.05f), V(12f, DeckY, HeadV0 + 0.05f),
                 1.05f, false, _dockRail);
            // The root's seaward edge at 100.95 is railed on either side of the jetty mouth, again
            // leaving -10.5..-5.5 open.
            Rail(V(-14f, DeckY, 100.95f), V(-10.5f, DeckY, 100.95f), 1.05f, false, _dockRail);
            Rail(V(-5.5f, DeckY, 100.95f), V(-2f, DeckY, 100.95f), 1.05f, false, _dockRail);
            Rail(V(-14f, DeckY, RootV0 + 0.05f), V(-2f, DeckY, RootV0 + 0.05f), 1.05f, false,
                 _dockRail);
            // gooseneck lamps along the jetty
            for (float v = 107f; v < 129f; v += 13f)
                CityLamp(V(-5.8f, DeckY, v), V(-1.0f, 0f, 0f), 7.2f);
            // A lamp over the T-head and a board that bars the public.
            AddLight("dock", SwingLairKit.Point(_dress, V(-8.0f, 4.9f, 127.0f),
                     new Color(1.00f, 0.78f, 0.50f), 1.6f, 16f, "Dock lamp"), V(-8, DeckY, HeadV0), 90f, true);
            // The board faces +z at v 101.1, just beyond the root's seaward rail, and uses the red
            // that the search notice by the gate also uses.
            NameBoard(_root, V(-8f, JettyHalf, 101.1f), Vector3.forward, PY,
                0.62f, "STATE PROPERTY  ·  NO LANDING", 0.32f, null, 0f, new Color(0.62f, 0.12f, 0.08f), true);

            // The ramp from the landing stage up to the shore road: 2.7 units of rise in 36.
            const float rise = 2.7f; const float run = 36.0f;
            // rd is the sloped length: sqrt(2.7² + 36²) ≈ 36.10. The angle is atan2(2.7, 36) ≈
            // 4.29°, so the tilted box still covers a 36-unit horizontal run.
            float rd = Mathf.Sqrt(rise * rise + run * run);
            float ramp = Mathf.Atan2(rise, run) * Mathf.Rad2Deg;
            // The ramp is built by hand rather than through a helper: its own object under _root
            // with the shared cube mesh, a box collider, SwingNoCrawl, and a manual bump of _made.
            Transform rm = new GameObject {name = "Ramp" }.transform;
            rm.SetParent(_root, false);
            rm.gameObject.AddComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cube;
            rm.gameObject.AddComponent<MeshRenderer>().sharedMaterial = _quay;
            // Rotating about z by the ramp angle raises the box's +x end.
            Quaternion rot = Quaternion.Euler(0f, 0f, ramp);
            rm.localRotation = rot;
            // The centre sits at the midpoint of run and rise (x = -2+18 = 16, y = DeckY+1.35). It
            // is then pulled 0.25 down the tilted up axis, half the 0.5 thickness, so the top face
            // rather than the centre line runs from the deck edge to the road. With z 97.75 and
            // width 5.5 the ramp spans z 95..100.5.
            rm.localPosition = V(-2f + run * 0.5f, DeckY + rise * 0.5f, 97.75f) - rot * Vector3.up * 0.25f;
            rm.localScale = V(rd, 0.5f, 5.5f);
            rm.gameObject.AddComponent<BoxCollider>();            // platforming, not a crawl
            rm.gameObject.AddComponent<SwingNoCrawl>();
            _made++;

            // planks and rails along it
            TiltBox(g, "Ramp, its planks", _timber,
                    V(-2f, DeckY, 97.75f), V(34f, 3.0f, 97.75f),
                    5.2f, 0f, 0.02f, false, false);
            // trestle legs down from the ramp underside
            for (float u = 2f; u < 33f; u += 6f)
            {
                // This is the ramp's underside height at station u: t = (u+2)/36 goes from DeckY
                // at u=-2 to 3.0 at u=34, less the 0.5 thickness. At u=2, t ≈ 0.111. Stations run
                // 2, 8, 14, 20, 26, 32.
                float underEdgeY = Mathf.Lerp(DeckY, 3.0f, (u + 2f) / run) - 0.5f;
                // There are two legs per station, at z 95.5 and 100.0, inside the ramp's 95..100.5
                // width. Each leg rises from sea-4 to the underside.
                foreach (float side in new float[] { 95.5f, 100.0f })
                    Cyl(g, "Trestle", _timberDark, V(u, sea - 4.0f, side),
                        0.55f, underEdgeY - (sea - 4.0f), true, false);
            }
            // The visible ramp rails are batched mesh only. Collision comes from the invisible
            // tilted boxes added per side below.
            SwingDam.MeshB rrail = Batch(_trim, _dockRail);
            foreach (float side in new float[] { 95.06f, 100.44f })
            {
                // The top rail climbs from DeckY+1.05 to 4.05 (3.0+1.05), keeping 1.05 above the
                // ramp surface. The mid rail climbs from 0.80 to 3.5.
                Strut(rrail, V(-2f, DeckY + 1.05f, side), V(34f, 4.05f, side), 0.05f);
                Strut(rrail, V(-2f, 0.80f, side), V(34f, 3.5f, side), 0.035f);
                // Balusters stand every 2 units from -2 to 34. The 34.01 bound lets the last one
                // at 34 survive float drift in the accumulated u. Each baluster stands 1.05 tall
                // from the surface height depY.
                for (float u = -2f; u <= 34.01f; u += 2.0f)
                {
                    float depY = Mathf.Lerp(DeckY, 3.0f, (u + 2f) / run);
                    Cube(rrail, V(u - 0.03f, depY, side - 0.03f), V(u + 0.03f, depY + 1.05f, side + 0.03f));
                }
                // Each side gets a collider-only box with the ramp's rotation, rd long and 1.1
                // tall. It is centred 0.55 up the tilted axis from the ramp's mid point, so it
                // spans the railing height.
                Transform rb = new GameObject { name = "Ramp rail" }.transform;
                rb.SetParent(_root, false);
                rb.localRotation = rot;
                rb.localPosition = V(-2f + run * 0.5f, DeckY + rise * 0.5f, side) + rot * Vector3.up * 0.55f;
                rb.gameObject.AddComponent<BoxCollider>().size = V(rd, 1.1f, 0.08f);
            }
            // Rails round the ramp head
            Rail(V(34f, 3.0f, 100.45f),
                 V(46f, 3.0f, 100.45f), 1.05f, false, _dockRail);
            // These rails close the ramp head: its x=45.95 side from NetHalf to 100.5, then the
            // x=34.05 side from 92.5 to RampV0.
            Rail(V(45.95f, 3.0f, NetHalf),
                 V(45.95f, 3.0f, 100.5f), 1.05f, false, _dockRail);
            Rail(V(34.05f, 3.0f, 92.5f),
                 V(34.05f, 3.0f, RampV0), 1.05f, false, _dockRail);

            // Weathering down the ramp head's sea faces.
            Weather(true, 34f, 46f, 100.5f, 1f, SeaY - 0.6f, 3f, 0.9f, true, 41, Vector3.zero);
            // Each Weather call in this file takes its own number: 41 and 42 here, a counter from
            // 50 in Side, 70–75 for the inner faces and 90–97 for the towers.
            Weather(false, CityShoreV, 100.5f, 46f, 1f, SeaY - 0.6f, 3f, 0.9f, true, 42, Vector3.zero);
        }

        static void OuterWall()
        {
            // Wall faces run from WallFoot up to the walk height y1. The parapets add one more
            // unit above y1.
            const float y0 = WallFoot;
            float y1 = WalkY;
            // The gate opening is packed as (GateU0, GateU1, CoveHalf) and passed to both WallRun
            // and Clad, so only the north wall and its outer skin are cut.
            Vector3 gate = V(GateU0, GateU1, CoveHalf);   // the gate opening in the north wall
            // North and south run along u (true); west and east run along v. The last four numbers
            // are the run's extent on each axis. For example, the north wall spans u -74..WX and v
            // 61.6..WN, with 61.6 as its inner face.
            WallRun("Outer wall, north", _conc, true, -74f, WX, 61.6f, WN, y0, y1, gate);
            WallRun("Outer wall, south", _conc, true, -74f, WX, WS, -79.6f, y0, y1);
            WallRun("Outer wall, west", _conc, false, -79.6f, 61.6f, -74f, -71.6f, y0, y1);
            WallRun("Outer wall, east", _conc, false, -79.6f, 61.6f, 71.6f, WX, y0, y1);
            // Parapets on the outer edge of the wall top, between the towers
            Vector2 t1 = TowerAt(1), t2 = TowerAt(2);
            float dxL = t1.x - JettyHalf;
            float dzS = t1.y - JettyHalf, dzN = t2.y + JettyHalf;
            // Each parapet is 0.35 thick on the wall's outer edge and 1 unit high.
            Mass("Parapet, north", _conc, V(-dxL, y1, WN - 0.35f), V(dxL, y1 + 1, WN));
            Mass("Parapet, south", _conc, V(-dxL, y1, WS), V(dxL, y1 + 1, WS + 0.35f));
            Mass("Parapet, west", _conc, V(-74f, y1, dzN), V(-73.65f, y1 + 1, dzS));
            Mass("Parapet, east", _conc, V(73.65f, y1, dzN), V(WX, y1 + 1, dzS));

            // Cladding, outside and inside.
            Skin wo = NewSkin("wall, outside", _wallOut, 4f, 4f);
            Skin wi = NewSkin("wall, inside", _wallIn, 4f, 4f);
            // The outer faces use normal +1 on north and east and -1 on south and west. The next
            // four calls clad the parapets' outer faces from y1 to y1+1. The inner faces reverse
            // the signs. The north inner face starts at 11.7 with its own gate cut, and the other
            // three start at PY-DeckY.
            Clad(wo, true, -74f, WX, WN, 1f, y0, y1, -74f, y0, gate);
            Clad(wo, true, -74f, WX, WS, -1f, y0, y1, -74f, y0);
            Clad(wo, false, WS, WN, -74f, -1f, y0, y1, WS, y0);
            Clad(wo, false, WS, WN, WX, 1f, y0, y1, WS, y0);
            Clad(wo, true, -dxL, dxL, WN, 1f, y1, y1 + 1f, -74f, y0);
            Clad(wo, true, -dxL, dxL, WS, -1f, y1, y1 + 1f, -74f, y0);
            Clad(wo, false, dzN, dzS, -74f, -1f, y1, y1 + 1f, WS, y0);
            Clad(wo, false, dzN, dzS, WX, 1f, y1, y1 + 1f, WS, y0);
            Clad(wi, true, -71.6f, 71.6f, 61.6f, -1f, 11.7f, y1, -74f, 12f, V(GateU0, GateU1, 5.3f));
            Clad(wi, true, -71.6f, 71.6f, -79.6f, 1f, PY - DeckY, y1, -74f, PY);
            Clad(wi, false, -79.6f, 61.6f, -71.6f, 1f, PY - DeckY, y1, WS, PY);
            Clad(wi, false, -79.6f, 61.6f, 71.6f, -1f, PY - DeckY, y1, WS, PY);

            // wire is assigned only after the four Side calls. Coil captures it, so Coil must not
            // run before the Batch assignment further down.
            SwingDam.MeshB wire;
            // Side shares this counter. It increases on every Weather call, so each panel on each
            // face gets a distinct number starting at 50.
            int seed = 50;
            // Side walks one outer face in 12-unit bays from a0+4.2 to a1-4.2. Between consecutive
            // pier positions it lays a weathering panel from ground to parapet top, and at each
            // pier it adds a pier, a sill cap and, on even bays, a wall lamp. A final panel covers
            // the last bay up to e.
            void Side(bool alongU, float a0, float a1, float plane, float outN)
            {
                int i = 0;
                // api is non-zero only on the north outer face (alongU with outN > 0). The north
                // inner weathering further down passes the same vector.
                Vector3 api = alongU && outN > 0 ? new Vector3(30.5f, 37.5f, 17.3f) : Vector3.zero;
                float s = a0 + 4.2f, e = a1 - 4.2f, prev = s;
                // On the north face, s = -74+4.2 = -69.8, so the first pier falls at -57.8 and
                // later piers follow every 12 while a ≤ e-2.
                for (float a = s + 12f; a <= e - 2f; a += 12f, i++)
                {
                    // Between u 28.5 and 39.5 on the north outer face no pier, sill or lamp is
                    // placed. The gate board and gate lamp stand at u 34 in that span. The
                    // weathering panel is still drawn there.
                    bool piersplit = alongU && outN > 0f && a > 28.5f && a < 39.5f;
                    // The ground is sampled 1.2 outside the face at the pier, and the pier's foot
                    // is that ground less BT, never below WallFoot.
                    float h = alongU ? a : plane + outN * 1.2f, k = alongU ? plane + outN * 1.2f : a;
                    float bot = Mathf.Max(WallFoot, GroundY(h, k) - BT);
                    // The panel's foot is sampled at the bay's midpoint instead, less DeckY, and
                    // is again floored at WallFoot.
                    float m = alongU ? (prev + a) * 0.5f : plane + outN * 1.2f;
                    float n2 = alongU ? plane + outN * 1.2f : (prev + a) * 0.5f;
                    float botW = Mathf.Max(WallFoot, GroundY(m, n2) - DeckY);
                    Weather(alongU, prev, a, plane, outN, botW, y1 + 1, 1.1f, true, seed++, api,
                            y1 - 2.3f);
                    prev = a;
                    if (!piersplit)
                    {
                        // The pier is 1 wide, runs from bot to y1-0.5 and projects 0.5 outward.
                        // Min and Max reorder the corners because a negative outN flips them.
                        Vector3 pa0 = alongU ? V(a - 0.5f, bot, plane) : V(plane, bot, a - 0.5f);
                        Vector3 pa1 = alongU ? V(a + 0.5f, y1 - 0.5f, plane + outN * 0.5f)
                            : V(plane + outN * 0.5f, y1 - 0.5f, a + 0.5f);
                        Trim(_pier, Vector3.Min(pa0, pa1), Vector3.Max(pa0, pa1));
                        // The sill is a 1.16-wide, 0.12-thick cap projecting 0.6, sitting just
                        // under the pier's top at y1-0.5.
                        Vector3 sa0 = alongU ? V(a - 0.58f, y1 - 0.62f, plane)
                            : V(plane, y1 - 0.62f, a - 0.58f);
                        Vector3 sa1 = alongU ? V(a + 0.58f, y1 - 0.5f, plane + outN * 0.6f)
                            : V(plane + outN * 0.6f, y1 - 0.5f, a + 0.58f);
                        Trim(_sill, Vector3.Min(sa0, sa1), Vector3.Max(sa0, sa1));
                        // i counts every bay, split or not, so lamps fall on alternate pier
                        // positions along the face.
                        if ((i & 1) == 0)
                            WallLamp(alongU, a, plane + outN * 0.5f, outN, y1 - 1.6f);
                    }
                }
                // This closing panel covers the last pier to e, with its foot sampled at that
                // span's midpoint in the same way.
                Weather(alongU, prev, e, plane, outN,
                        Mathf.Max(WallFoot, GroundY(alongU ? (prev + e) * 0.5f : plane + outN * 1.2f,
                                                    alongU ? plane + outN * 1.2f : (prev + e) * 0.5f) - DeckY),
                        y1 + 1, 1.1f, true, seed++, api, y1 - 2.3f);
            }
            // Coil splits the run into segments about 0.9 long (at least 2). It alternates each
            // point ±0.22 sideways and lifts it by (h%3)·0.12, which is 0, 0.12 or 0.24. A 10-unit
            // run gives 11 segments. The start point itself is not offset.
            void Coil(Vector3 a, Vector3 b)
            {
                Vector3 d = b - a;
                int n = Mathf.Max(2, Mathf.RoundToInt(d.magnitude / 0.9f));
                Vector3 side = Vector3.Cross(Vector3.up, d.normalized) * 0.22f;
                Vector3 prev2 = a;
                for (int h = 1; h <= n; h++)
                {
                    Vector3 p2 = a + d * (h / (float)n) + (h % 2 == 0 ? -side : side)
                                 + Vector3.up * (h % 3 * 0.12f);
                    Strut(wire, prev2, p2, 0.025f);
                    prev2 = p2;
                }
                // a hand-rail along it as well
                Strut(wire, a + Vector3.up * 0.2f, b + Vector3.up * 0.2f, 0.02f);
            }
            // North and south faces are walked along u from -74 to WX, and west and east along v
            // from WS to WN.
            Side(true, -74f, WX, WN, 1f);
            Side(true, -74f, WX, WS, -1f);
            Side(false, WS, WN, -74f, -1f);
            Side(false, WS, WN, WX, 1f);
            // Weathering on the inner faces
            Weather(true, -71.6f, 71.6f, 61.6f, -1f, 12f, y1, 0.5f, false, 70, V(30.5f, 37.5f, 17.3f));
            Weather(true, -71.6f, 71.6f, -79.6f, 1f, PY, y1, 0.5f, false, 71, Vector3.zero);
            Weather(false, 3f, 61.6f, -71.6f, 1f, 12f, y1, 0.5f, false, 72, Vector3.zero);
            Weather(false, 3f, 61.6f, 71.6f, -1f, 12f, y1, 0.5f, false, 73, Vector3.zero);
            Weather(false, -79.6f, -3f, -71.6f, 1f, PY, y1, 0.5f, false, 74, Vector3.zero);
            Weather(false, -79.6f, -3f, 71.6f, -1f, PY, y1, 0.5f, false, 75, Vector3.zero);
            // Lamps along the yard face of the south wall, clear of the yard stair.
            for (float a = -60f; a <= SearchSlew; a += 20f)
                if (a < -50.2f || a > -30.5f)
                    WallLamp(true, a, -79.6f, 1f, 14f);
            // This strip is a 0.06-thick base course on the south wall's yard face, from PY up to
            // 9.9, sitting just proud of the -79.6 face.
            Trim(_baseCourse, V(-71.6f, PY, -79.6f - 0.02f), V(71.6f, 9.9f, -79.54f));
            // Razor-wire coils along the parapets
            wire = Batch(_trim, _wire);
            // The coils sit 0.15 above the parapet top (y1+1) and 0.18 in from the outer faces,
            // near the middle of the 0.35 parapet.
            float py = y1 + 1.15f;
            Coil(V(-dxL, py, WN - 0.18f), V(dxL, py, WN - 0.18f));
            Coil(V(-dxL, py, WS + 0.18f), V(dxL, py, WS + 0.18f));
            Coil(V(-73.82f, py, dzN), V(-73.82f, py, dzS));
            Coil(V(73.82f, py, dzN), V(73.82f, py, dzS));

            // Guard rails along the walk's inner edge, broken at the stair heads
            const float half = 0.05f; // rail setback from the inner face
            // The north guard rail breaks between 54.6 and 56.8, which is the staff stair head
            // deck. The south rail breaks between -50.4 and YardStairHeadU for the yard stair
            // head.
            Rail(V(-dxL, y1, 61.6f + half),
                 V(54.6f, y1, 61.6f + half), 1.05f, false, null);
            Rail(V(56.8f, y1, 61.6f + half),
                 V(dxL, y1, 61.6f + half), 1.05f, false, null);
            Rail(V(-dxL, y1, -79.6f - half),
                 V(-50.4f, y1, -79.6f - half), 1.05f, false, null);
            Rail(V(YardStairHeadU, y1, -79.6f - half),
                 V(dxL, y1, -79.6f - half), 1.05f, false, null);
            Rail(V(-71.6f - half, y1, dzN), V(-71.6f - half, y1, dzS), 1.05f, false, null);
            Rail(V(71.6f + half, y1, dzN), V(71.6f + half, y1, dzS), 1.05f, false, null);

            // The gate: a 6-unit steel leaf that slides aside on a motor.
            Transform gt = Group("Gate~nomerge", _moving);
            // The gate group hangs under _moving, centred on the opening at height 12 and 1.2 in
            // from WN.
            gt.localPosition = V((GateU0 + GateU1) * 0.5f, 12f, WN - 1.2f);
            const float gw = 6f;
            SwingDam.MeshB gl = new SwingDam.MeshB();
            // The leaf is a 0.24-thick slab 6 wide and 0.05..4.90 tall. Six upright bars at x
            // -2.5..2.5 and three cross rails stand 0.18 proud on each face.
            Cube(gl, V(-gw * 0.5f, 0.05f, -0.12f), V(gw * 0.5f, 4.90f, 0.12f));
            for (float x = -gw * 0.5f + 0.5f; x < gw * 0.5f; x += 1f) // rail bars
                Cube(gl, V(x - 0.06f, 0.1f, -0.18f), V(x + 0.06f, 4.85f, 0.18f));
            foreach (float p in new float[] { 0.9f, JettyHalf, 4.1f })
                Cube(gl, V(-gw * 0.5f, p - 0.08f, -0.18f), V(gw * 0.5f, p + 0.08f, 0.18f));
            Piece(gt, "Gate leaf", _steelDark, gl.Build("RockGateLeaf"), false, true);
            // The collider is a single box of gw by 5 by DeckY centred at height JettyHalf, so the
            // bars are not collided individually.
            gt.gameObject.AddComponent<BoxCollider>().center = V(0, JettyHalf, 0);
            gt.GetComponent<BoxCollider>().size = V(gw, 5, DeckY);
            // The open position is shifted +x by gw+0.2 = 6.2, one leaf width plus 0.2.
            AddLeaf("wall", gt, gt.localPosition, gt.localPosition + V(gw + 0.2f, 0, 0), Quaternion.identity,
                    Quaternion.identity, 0.22f, "gate_motor");

            // The yellow painted bay and the name-board: the gate is the property's face
            Trim(_yellow, V(GateU0 - 0.25f, 12f, WN + 0.02f), V(GateU0, 17f, WN + 0.07f));
            Trim(_yellow, V(GateU1, 12f, WN + 0.02f), V(GateU1 + 0.25f, 17f, WN + 0.07f));
            Trim(_sill, V(GateU0 - 0.45f, 17f, WN), V(GateU1 + 0.45f, 17.25f, WN + 0.14f));
            NameBoard(_root, V(34f, 17.85f, WN), Vector3.forward, 11.2f, 1.1f, "SWING DISTRICT", 0.5f,
                "CORRECTIONAL FACILITY", 0.36f, new Color(0.1f, 0.11f, 0.12f), false);
            // Gate lamps.
            foreach (float lu in new float[] { GateU0 - 3.6f, GateU1 + 3.6f })
                WallLamp(true, lu, WN, 1f, 18.95f);
            // Search notice beside the gate.
            NameBoard(_root, V(25.8f, 14.6f, WN), Vector3.forward, 6.4f, 0.42f,
                "ALL PERSONS AND VEHICLES ARE SUBJECT TO SEARCH", 0.2f, null, 0f,
                new Color(0.62f, 0.12f, 0.08f), false);
            // The lamp point sits at z 67, in front of the gate at u 34, and is paired with the
            // gate's own position.
            AddLight("gate", SwingLairKit.Point(_dress, V(34f, 16.4f, 67f),
                     new Color(1.00f, 0.78f, 0.50f), 1.5f, 14f, "Gate lamp"), V(34f, 12f, WN), 90f, true);

            // Stairs up to the wall walk: the staff stair by the gate and the yard stair.
            Transform st = Group("Stairs", null);
            // The staff stair's head deck spans 54.6..56.8 by 59.3..61.6, exactly the gap left in
            // the north guard rail. Its two exposed edges get rails.
            Flight(st, "Staff stair", 66f, 56.8f, 12f, y1, 59.3f, 61.5f, 59.25f);
            Deck("Staff stair head", _steel, V(54.6f, y1 - 0.15f, 59.3f), V(56.8f, y1, 61.6f), true);
            Rail(V(54.6f, y1, 59.3f), V(56.8f, y1, 59.3f), 1.05f, false, null);
            Rail(V(54.65f, y1, 59.3f), V(54.65f, y1, 61.6f), 1.05f, false, null);
            // The south wall's yard face sits at -79.6. The yard stair and its head deck occupy a
            // 2.2-deep band in front of it.
            float face = -79.6f;
            Flight(st, "Yard stair", YardStairFootU, YardStairHeadU, PY, y1, face + 0.1f, face + 2.2f,
                   face + 2.25f);
            Deck("Yard stair head", _steel, V(-50.4f, y1 - 0.15f, face), V(YardStairHeadU, y1, face + 2.2f),
                 true);
            Rail(V(-50.4f, y1, face + 2.2f), V(YardStairHeadU, y1, face + 2.2f), 1.05f, false, null);
            Rail(V(-50.35f, y1, face), V(-50.35f, y1, face + 2.2f), 1.05f, false, null);

            // A barred cage along the yard stair, with a sliding barred door at its foot.
            float cz = face + 2.3f;
            // The cage stands in the plane face+2.3, just outside the stair's 2.2 depth, from u
            // -40 to -32.1.
            float cu0 = -40f, cu1 = -32.1f;
            SwingDam.MeshB cb = Batch(_trim, _bars);
            Vector3 cmin = V(cu0, PY, cz - 0.05f), cmax = V(cu1, 12.2f, cz + 0.05f);
            Vector3 cc = (cmin + cmax) * 0.5f;
            // One stop collider covers the whole cage box, and each bar drawn by BarOf is also
            // registered on that SwingBars with the box centre cc.
            SwingBars cage = SwingBars.On(Stop("Stair cage", cmin, cmax, null, false).gameObject);
            // Uprights go every 0.16 across 7.9 units, 50 of them, each running from PY to 12.2.
            // Three cross rails follow at 0.1, 1.4 and 2.75 above PY.
            for (float u = cu0; u <= cu1; u += 0.16f)
                BarOf(cb, cage, cc, V(u - 0.02f, PY, cz - 0.02f), V(u + 0.02f, 12.2f, cz + 0.02f));
            foreach (float y in new float[] { 0.1f, 1.4f, 2.75f })
                BarOf(cb, cage, cc, V(cu0, PY + y - 0.04f, cz - 0.04f), V(cu1, PY + y + 0.04f, cz + 0.04f));
            Transform door = Group("Stair cage door~nomerge", _moving);
            // The door stands just past the cage end at u -32.05, centred at face+1.15 in the
            // middle of the stair's depth. The leaf is built across z, so its 2.2 width spans the
            // stair.
            door.localPosition = V(-32.05f, PY, face + 1.15f);
            // BarLeaf fills this list with one bounds per bar: five frame pieces plus 14 uprights
            // at these sizes.
            List<Bounds> doorBars = new List<Bounds>(24);
            Piece(door, "Cage door", _bars, BarLeaf("RockCageLeaf", 2.2f, 2.75f, true, doorBars), false, false);
            door.gameObject.AddComponent<BoxCollider>().center = V(0f, 1.4f, 0f);
            door.GetComponent<BoxCollider>().size = V(0.08f, 2.8f, 2.2f);
            // The door's SwingBars shares the same bar bounds that BarLeaf collected.
            SwingBars.On(door.gameObject).Share(doorBars);
            // The door opens by sliding 2.3 along +z, slightly more than its 2.2 width.
            AddLeaf("stair", door, door.localPosition, door.localPosition + V(0f, 0f, 2.3f), Quaternion.identity,
                    Quaternion.identity, 1.1f, "gate");
        }

        // A barred leaf as one mesh: a frame, a mid rail and uprights every 0.15.
        // When bars is given, each bar's bounds are collected into it.
        static Mesh BarLeaf(string name, float w, float h, bool acrossZ,
                            List<Bounds> bars = null)
        {
            // C makes one box 2t thick across the leaf plane. With acrossZ the leaf's width runs
            // along z and its thickness along x. The same corners feed the optional bounds list.
            SwingDam.MeshB b = new SwingDam.MeshB();
            void C(float x0, float y0, float x1, float y1, float t)
            {
                Vector3 p = acrossZ ? V(-t, y0, x0) : V(x0, y0, -t);
                Vector3 q = acrossZ ? V(t, y1, x1) : V(x1, y1, t);
                Cube(b, p, q);
                bars?.Add(SwingBars.Box(p, q));
            }
            // These five calls build the frame: two 0.06 stiles, a 0.08 top rail, a bottom rail
            // from 0.02 to 0.1, and a thinner mid rail at 0.45 of the height.
            C(-w * 0.5f, 0.02f, -w * 0.5f + 0.06f, h, 0.03f);
            C(w * 0.5f - 0.06f, 0.02f, w * 0.5f, h, 0.03f);
            C(-w * 0.5f, h - 0.08f, w * 0.5f, h, 0.03f);
            C(-w * 0.5f, 0.02f, w * 0.5f, 0.1f, 0.03f);
            C(-w * 0.5f, h * 0.45f, w * 0.5f, h * 0.45f + 0.06f, 0.025f);
            // Uprights start 0.16 in from the left edge and stop once within 0.08 of the right
            // stile. They span only between the bottom and top rails.
            for (float x = -w * 0.5f + 0.16f; x < w * 0.5f - 0.08f; x += 0.15f)
                C(x - 0.018f, 0.1f, x + 0.018f, h - 0.08f, 0.018f);
            Mesh m = b.Build(name);
            // The mesh is recorded in the static _meshes list as well as returned.
            _meshes.Add(m);
            return m;
        }

        // Corner towers on the wall walk, each with its searchlight
        static void Towers()
        {
            float deckY = WalkY;   // the wall-top walk
            // Tower t sits at TowerAt(t). Towers 1 and 2 are the same positions OuterWall used to
            // end its parapets.
            for (int t = 0; t < 4; t++)
            {
                Vector2 p = TowerAt(t);
                // The signs of the tower's position pick its sides. For a tower at +x the inner x
                // face is x0 and the outer is x1, and the same holds for z. The tower is
                // 2·JettyHalf square.
                float sx = Mathf.Sign(p.x), sz = Mathf.Sign(p.y);
                float x0 = p.x - JettyHalf, x1 = p.x + JettyHalf, z0 = p.y - JettyHalf, z1 = p.y + JettyHalf;
                // Squat, squared, plain concrete.
                Deck("Tower floor", _concDark, V(x0, deckY - DeckY, z0), V(x1, deckY + 0.02f, z1), true);
                // Inner and outer faces of the tower.
                float inX = sx > 0 ? x0 : x1;
                float inZ = sz > 0 ? z0 : z1;
                float outX = sx > 0 ? x1 : x0;
                float outZ = sz > 0 ? z1 : z0;
                // The waist: a low wall round the floor, with an opening in each inner side.
                WallRun("Tower waist", _towerConc, false, z0, z1,
                        Mathf.Min(inX, inX + sx * 0.25f), Mathf.Max(inX, inX + sx * 0.25f),
                        deckY, deckY + 1.10f, new Vector3(p.y - 0.7f, p.y + 0.7f, 2.2f));
                WallRun("Tower waist", _towerConc, true, x0, x1,
                        Mathf.Min(inZ, inZ + sz * 0.25f), Mathf.Max(inZ, inZ + sz * 0.25f),
                        deckY, deckY + 1.10f, new Vector3(p.x - 0.7f, p.x + 0.7f, 2.2f));
                // The outer waist walls are solid masses with no opening.
                Mass("Tower waist", _towerConc, V(Mathf.Min(outX, outX - sx * 0.25f), deckY, z0),
                     V(Mathf.Max(outX, outX - sx * 0.25f), deckY + 1.10f, z1));
                Mass("Tower waist", _towerConc, V(x0, deckY, Mathf.Min(outZ, outZ - sz * 0.25f)),
                     V(x1, deckY + 1.10f, Mathf.Max(outZ, outZ - sz * 0.25f)));
                // String course on the waist.
                Trim(_sill, V(x0 - 0.06f, deckY + 1.10f, z0 - 0.06f),
                     V(x1 + 0.06f, deckY + 1.18f, z1 + 0.06f));
                // Corner posts in steel
                foreach (float cx in new float[] { x0 + 0.12f, x1 - 0.12f })
                    foreach (float cz in new float[] { z0 + 0.12f, z1 - 0.12f })
                        B(_root, "Tower post", _steelDark, V(cx - 0.12f, deckY, cz - 0.12f),
                          V(cx + 0.12f, deckY + 2.8f, cz + 0.12f), true, true);
                // Concrete cap
                Trim(_towerConc, V(x0, deckY + 2.6f, z0), V(x1, deckY + 2.8f, z1));
                // The roof overhangs the tower by BT on every side, and its sill sticks out
                // further at 0.48.
                Deck("Tower roof", _concDark, V(x0 - BT, deckY + 2.80f, z0 - BT),
                     V(x1 + BT, deckY + 3.05f, z1 + BT), true);
                // Sill round the roof edge
                Trim(_sill, V(x0 - 0.48f, deckY + 2.74f, z0 - 0.48f),
                     V(x1 + 0.48f, deckY + 2.86f, z1 + 0.48f));
                // A lamp under the roof on the outer side
                Cube(Batch(_trim, _bulb), V(outX - sx * DeckY - 0.12f, deckY + 2.62f, p.y - 0.12f), V(outX - sx * DeckY + 0.12f, deckY + 2.72f, p.y + 0.12f));
                // Weathering on the outer faces of the waist.
                Weather(false, z0, z1, outX, sx, deckY, deckY + 1.10f, 0f, false, 90 + t, Vector3.zero);
                // The numbers 90+t and 94+t give the eight waist faces of the four towers the
                // distinct values 90–97.
                Weather(true, x0, x1, outZ, sz, deckY, deckY + 1.10f, 0f, false, 94 + t, Vector3.zero);
                // Fixtures on the tower floor.
                Dress(_steelDark, V(p.x - 0.25f, deckY, p.y - 0.25f), V(p.x + 0.25f, deckY + 0.70f, p.y + 0.25f));
                // A green strip lies on the waist top 0.6 in from the outer side, centred on the
                // tower's z and 2.4 long.
                Dress(_green, V(outX - sx * 0.6f - DeckY, deckY + 1.10f, p.y - 1.2f), V(outX - sx * 0.6f + DeckY, deckY + 1.16f, p.y + 1.2f));
                // The zone spans from the floor's underside to the roof underside at +2.8.
                AddZone("tower", V(x0, deckY - DeckY, z0), V(x1, deckY + 2.8f, z1));
                // Searchlight on a raised pedestal: throw down its own corner
                float y = deckY + 3.05f;
                // The searchlight stands 1.2 out from the tower centre diagonally toward its own
                // corner. Its lamp sits 1.05 above the pedestal on the roof top, and MakeLamp
                // receives the tower index and centre.
                Vector2 throwT = p + new Vector2(sx, sz) * 1.2f;
                Cyl(_root, "Searchlight pedestal", _steelDark, V(throwT.x, y, throwT.y), 0.5f, 0.55f, true, false);
                MakeLamp(t, V(throwT.x, y + 1.05f, throwT.y), p);
            }
        }
    }
}
