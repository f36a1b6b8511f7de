/*
 * Builds the geometry of the treatment area in the static `Treatment` pass: two weired basins with
 * a railed walkway between them, two clarifier tanks, a pump house, chemical tanks and process
 * pipes, all parented to the "Treatment" group under `_out`. Most pieces are placed with absolute
 * coordinates, relative to the ground height `G`. The code also writes to shared state. Each
 * clarifier bridge is appended to `_arms`. The roll-up door is registered as slot 13 and then
 * configured through `_doors[13]`, so that setup has to come after the `Door` call. Finally,
 * `_hallSound` is assigned. `Pipe` lays a straight pipe on saddles and is used for every pipe run.
 */
using UnityEngine;

namespace Swing.UnityPort
{
    public sealed partial class SwingDam : MonoBehaviour
    {
        static void Treatment()
        {
            var cham = Group("Treatment", _out);
            // ----- two basins, each stepped down by weirs
            foreach (var (zA, zB) in new[] { (7.5f, MegY1), (FinBU, ST1) })
            {
                // The constants are shared by both basins, so each pair only sets the z extent.
                // The walls rise from 0 to `G + h`, and the wall thickness `T` is inset from the
                // water and the weirs.
                const float x0 = 40f, x1 = 68f, h = 1.8f, T = 0.4f;
                Wall(cham, "Basin wall", _concDam, new Vector3(x0, 0f, zA), new Vector3(x1, G + h, zA + T));
                Wall(cham, "Basin wall", _concDam, new Vector3(x0, 0f, zB - T), new Vector3(x1, G + h, zB));
                Wall(cham, "Basin wall", _concDam, new Vector3(x0, 0f, zA), new Vector3(x0 + T, G + h, zB));
                Wall(cham, "Basin wall", _concDam, new Vector3(x1 - T, 0f, zA), new Vector3(x1, G + h, zB));
                // The water surface sits at `G + 1.45`, which is 0.35 below the wall tops. Its x
                // size is 68 - 40 - 0.8 = 27.2, so it fills the basin inside the walls.
                Box(cham, "Basin water", _water, new Vector3((x0 + x1) * .5f, G + 1.45f, (zA + zB) * .5f),
                    new Vector3(x1 - x0 - 2 * T, 0.04f, zB - zA - 2 * T));
                // nappe weir jumps: a kerb stepping the water down, with a foam strip
                for (int i = 1; i <= 2; i++)
                {
                    // `i / 3` splits the basin into three equal steps. The weirs fall at x = 40 +
                    // 28/3 ≈ 49.33 and x ≈ 58.67.
                    float xw = Mathf.Lerp(x0, x1, i / 3f);
                    Box(cham, "Weir", _concDark, new Vector3(xw, G + 1.45f, (zA + zB) * .5f), new Vector3(0.25f, 0.14f, zB - zA - 2 * T));
                    // The foam strip is drawn 0.35 toward `x0` from each weir, at the height of
                    // the kerb top.
                    Box(cham, "Weir foam", _waterFoam, new Vector3(xw - 0.35f, G + 1.48f, (zA + zB) * .5f), new Vector3(T, 0.01f, zB - zA - 1.2f));
                }
                Block(x0, zA, x1, zB);
                // The sign stands 0.02 outside the `x0` wall and faces -x.
                Sign(cham, new Vector3(x0 - 0.02f, G + 1.3f, (zA + zB) * .5f), Vector3.left, 0.14f, Look.Danger,
                    "DEEP WATER", "NO SWIMMING");
            }
            // the walkway over the basins, railed
            Slab(cham, "Basin walkway", _grating, new Vector3(40f, G + 1.8f, MegY1), new Vector3(68f, G + 1.9f, FinBU));
            // Posts are placed every 2.5 from `RvHubS` up to, but not including, x = 68, along
            // both long edges. They are inset 0.05 from each edge.
            for (float x = RvHubS; x < 68f; x += 2.5f)
                foreach (float z in new[] { MegY1 + 0.05f, FinBU - 0.05f })
                    Box(cham, "Rail post", _steelYellow, new Vector3(x, G + 2.45f, z), new Vector3(0.05f, 1.1f, 0.05f));
            // Each rail is 27.6 long and centred at x = 54, so it runs from x = 40.2 to x = 67.8.
            foreach (float z in new[] { MegY1 + 0.05f, FinBU - 0.05f })
                Box(cham, "Rail", _steelYellow, new Vector3((40f + 68f) * .5f, G + 2.95f, z), new Vector3(27.6f, 0.05f, 0.05f));
            // the steps up to the walkway
            Box(cham, "Walkway steps", _concDark, new Vector3(39.3f, G + 0.95f, 14.75f), new Vector3(1.4f, 1.9f, 1.4f), solid: true);
            // ----- the clarifiers: a round tank, drive at the centre, a bridge
            //       carrying a skimmer
            foreach (var (wx, wz) in new[] { (ShowHushHimS, -6f), (74f, -18f) })
            {
                // The wall's 7.65 radius matches `rr` in the water fan below. The 8 radius matches
                // `BlockRound` and the sign offset.
                MeshPiece(cham, "Clarifier wall", _concDam, RingWall(wx, wz, 7.65f, 8f, 0f, G + 2.2f, null, 7.5f, "DamClarifierWall", true, false), true, true);
                var wt = new MeshB();
                // The loop builds 48 triangles of 7.5° each, covering exactly 360°. Together they
                // make a flat disc of water at `G + 1.9` around the tank centre.
                for (int i = 0; i < 48; i++)
                {
                    float a0 = i * 7.5f * Mathf.Deg2Rad, a1 = (i + 1) * 7.5f * Mathf.Deg2Rad, rr = 7.65f, hh = G + 1.9f;
                    wt.Tri(new Vector3(wx, hh, wz), new Vector3(wx + Mathf.Cos(a0) * rr, hh, wz + Mathf.Sin(a0) * rr),
                        new Vector3(wx + Mathf.Cos(a1) * rr, hh, wz + Mathf.Sin(a1) * rr), Vector3.up);
                }
                MeshPiece(cham, "Clarifier water", _water, wt.Build("DamClarifierWater"));
                Cyl(cham, "Clarifier centre", _concDark, new Vector3(wx, 0f, wz), 1.6f, G + 3.1f, solid: true);
                Box(cham, "Clarifier drive", _steelDark, new Vector3(wx, G + 3.4f, wz), new Vector3(1.4f, 0.6f, 1.4f));
                // the bridge: deck, trusses and skimmer; it turns with the other arms
                var e = new GameObject("Clarifier bridge~nomerge").transform; e.SetParent(cham, false);
                // The pivot sits at the tank centre. The bridge parts below are laid out along
                // local +x from 0 to 8, reaching the tank's outer radius.
                e.localPosition = new Vector3(wx, G + 2.55f, wz);
                Box(e, "Bridge deck", _grating, new Vector3(4f, 0, 0), new Vector3(8f, 0.08f, 1f));
                Box(e, "Bridge truss", _steelYellow, new Vector3(4f, 0.55f, 0.5f), new Vector3(8f, 0.06f, 0.06f));
                Box(e, "Bridge truss", _steelYellow, new Vector3(4f, 0.55f, -0.5f), new Vector3(8f, 0.06f, 0.06f));
                // With j running from 0 to 6, posts stand at 0, 1.33, … 8 on each side. That gives
                // seven per truss, spanning the 8-long deck.
                for (int j = 0; j <= 6; j++)
                    foreach (float yz in new[] { -0.5f, 0.5f })
                        Box(e, "Bridge post", _steelYellow, new Vector3(j * 8f / 6f, 0.28f, yz), new Vector3(0.05f, 0.55f, 0.05f));
                Box(e, "Bridge wheel", _steelDark, new Vector3(7.9f, -0.15f, 0), new Vector3(0.5f, 0.3f, 0.6f));
                Box(e, "Skimmer", _steelDark, new Vector3(4.4f, -0.38f, 0.65f), new Vector3(5.6f, 0.5f, 0.06f));
                // The starting yaw depends on `wx`, so the two bridges start at different angles.
                // For example, wx = 74 gives 518°, which is the same as 158°.
                e.localRotation = Quaternion.Euler(0, wx * 7f, 0);
                // The bridge is added to the shared `_arms` list.
                _arms.Add(e);
                BlockRound(wx, wz, 8f);
                Sign(cham, new Vector3(wx, G + 1.2f, wz + 8f + 0.05f), Vector3.forward, 0.14f, Look.Danger, "DEEP WATER", "NO ENTRY");
            }
            // ----- pump house: the pumps behind a roll-up door
            {
                // Openings are left in the `x0` wall. The gap from z 8.9 to 13.1 takes the roll-up
                // door, whose midpoint of 11 matches the door's z. The gap from 14.4 to `FinBU`
                // takes the swing door at z 14.42.
                const float x0 = 72f, x1 = 86f, z0 = 4f, z1 = 18f, wh = 7.5f, T = 0.5f;
                Wall(cham, "Pump house", _concWall, new Vector3(x0, 0f, z0), new Vector3(x1, G + wh, z0 + T));
                Wall(cham, "Pump house", _concWall, new Vector3(x0, 0f, z1 - T), new Vector3(x1, G + wh, z1));
                Wall(cham, "Pump house", _concWall, new Vector3(x1 - T, 0f, z0), new Vector3(x1, G + wh, z1));
                Wall(cham, "Pump house", _concWall, new Vector3(x0, 0f, z0), new Vector3(x0 + T, G + wh, 8.9f));
                Wall(cham, "Pump house", _concWall, new Vector3(x0, 0f, 13.1f), new Vector3(x0 + T, G + wh, 14.4f));
                Wall(cham, "Pump house", _concWall, new Vector3(x0, 0f, FinBU), new Vector3(x0 + T, G + wh, z1));
                // This lintel closes the roll-up opening above `G + 4`, which is the top of the
                // 4-high door centred at `G + 2`.
                Wall(cham, "Pump house", _concWall, new Vector3(x0, G + 4f, 8.9f), new Vector3(x0 + T, G + wh, 13.1f));
                // This lintel closes the swing-door opening above `G + 2.2`.
                Wall(cham, "Pump house", _concWall, new Vector3(x0, G + 2.2f, 14.4f), new Vector3(x0 + T, G + wh, FinBU));
                Slab(cham, "Pump house roof", _concDark, new Vector3(x0 - 0.3f, G + wh, z0 - 0.3f), new Vector3(x1 + 0.3f, G + wh + 0.4f, z1 + 0.3f));
                // the roll-up door, with a switch box outside and inside
                var pump = Tri("DamRollerDoor", 8094344, "siding", 0.45f, 0.6f, 0.5f);
                // Slot 13 is the key shared with the switch lambdas and the `_doors[13]` setup
                // below.
                Door(cham, 13, "Pump house roll-up door", new Vector3(x0 + 0.25f, G + 2f, 11f), new Vector3(0.12f, 4f, GateHalf), new Vector3(0, 3.4f, 0), pump, true, false, false, new Vector3(x0 + 0.25f, G, 11f), 0.5f, 0f, null, null, true, true);
                Box(cham, "Pump house door frame", _hazard, new Vector3(x0 - 0.05f, G + 4.1f, 11f), new Vector3(0.06f, 0.25f, GateHalf + 0.4f));
                // the switch boxes on either face of the wall beside the door
                foreach (float off in new[] { -0.06f, 0.56f })
                {
                    var pb = Box(cham, "Roll-up switch", _steelYellow, new Vector3(x0 + off, G + 1.3f, 8.5f), new Vector3(0.12f, 0.22f, 0.14f));
                    // The sign of `off` puts the button face on the side of the box away from the
                    // wall.
                    Box(pb, "Roll-up switch buttons", _greenOn, new Vector3(off < 0 ? -0.55f : 0.55f, .1f, 0), new Vector3(0.1f, 0.3f, 0.6f));
                    var sw = pb.gameObject.AddComponent<SwingDamButton>();
                    // The lambdas read door 13's state each time they run. The label therefore
                    // follows the door's current target, and a press from either switch toggles
                    // the same door.
                    sw.verb = () => DoorTargetOpen(13) ? "CLOSE THE ROLL-UP DOOR" : "OPEN THE ROLL-UP DOOR";
                    sw.press = () => HandToggle(13);
                }
                // the roller's sounds and timing
                if (_doors[13] != null) { _doors[13].sound = "truck_rollup"; _doors[13].stopSound = "blast_door_stop"; _doors[13].loud = 0.6f; _doors[13].openS = 1.6f; _doors[13].reach = 5.3f; }
                SwingDoor(cham, "Pump house door", new Vector3(x0 + 0.25f, G, 14.42f), Vector3.forward, Vector3.right, SndBedTube, 2.16f, _door);
                Deco(cham, "Pump house floor", _floor, new Vector3(x0 + T, G, z0 + T), new Vector3(x1 - T, G + 0.005f, z1 - T));
                // the pumps
                foreach (float v in new[] { AxWalkY, 11f, 15.4f })
                {
                    // There are three pumps, one at each z in the list. Each pump's plinth, motor,
                    // casing and riser are placed in a line along +x.
                    Box(cham, "Pump plinth", _concDark, new Vector3(80.5f, G + 0.2f, v), new Vector3(4.4f, 0.4f, 2), solid: true);
                    Cyl(cham, "Pump motor", _paintBlue, new Vector3(MegV0, G + 0.95f, v), 1.1f, 2.2f, new Vector3(0, 0, -90), solid: true);
                    Cyl(cham, "Pump casing", _steelDark, new Vector3(82.2f, G + 0.95f, v), 1.4f, 1, new Vector3(0, 0, -90), solid: true);
                    Cyl(cham, "Pump riser", _galv, new Vector3(82.7f, G + 0.4f, v), 0.5f, G + wh - 0.6f - 0.4f);
                }
                // the pump's control panel against the far wall
                Box(cham, "Pump panel", _signWhite, new Vector3(x1 - 0.75f, G + 1f, 9f), new Vector3(0.4f, 2f, 1.6f), solid: true);
                Box(cham, "Pump panel screen", _monitor, new Vector3(x1 - .96f, G + 1.4f, 9f), new Vector3(0.02f, .4f, 0.6f));
                // ceiling lamps above the pumps
                foreach (float v in new[] { 7f, 13f })
                {
                    Box(cham, "Pump house lamp", _tube, new Vector3(79f, G + wh - 0.08f, v), new Vector3(0.16f, 0.05f, 1.4f));
                    Fitting("pumphouse", new Vector3(79f, G + wh - 0.5f, v), 9f, 1f, new Color(0.95f, 0.95f, 0.9f));
                }
                // The zone is inset by the wall thickness on each side. It runs from 0.2 below the
                // floor up to the roof underside.
                AddZone("pumphouse", new Vector3(x0 + T, G - 0.2f, z0 + T), new Vector3(x1 - T, G + wh, z1 - T));
                // louvres, notices, outdoor lamp at the door
                for (int i = 0; i < 4; i++)
                    Box(cham, "Louvre", _steelDark, new Vector3(x0 + 2.5f + i * 3f, G + 5.6f, z1 + 0.03f), new Vector3(1.6f, 1f, 0.06f));
                Text(cham, "PUMP HOUSE 2", new Vector3(x0 - 0.05f, G + 5.4f, 11f), Vector3.left, 0.55f, new Color(0.12f, 0.12f, 0.13f), TextAnchor.MiddleCenter);
                Sign(cham, new Vector3(x0 - 0.05f, G + 2f, 7.6f), Vector3.left, 0.13f, Look.Warning, "MACHINERY STARTS", "AUTOMATICALLY");
                Block(x0, z0, x1, z1);
                Lamp(cham, new Vector3(x0 - 0.25f, G + 4.6f, 11f), Vector3.left);
                OutdoorLamp(new Vector3(x0 - 0.6f, G + 4.5f, 11f), new Vector3(-0.5f, -1f, 0), ROut, 1.3f);
            }
            // the chemical tanks by the road
            foreach (var (tx, tz) in new[] { (64.5f, -0.5f), (68.5f, 2.2f) })
            {
                // The tank is 3 across with a band 3.04 across. `BlockRound` is given 1.6, a
                // little more than half the 3.
                Cyl(cham, "Chemical tank", _signWhite, new Vector3(tx, 0, tz), 3f, G + 6f, solid: true);
                Cyl(cham, "Tank band", _signBlue, new Vector3(tx, G + 4.6f, tz), 3.04f, 0.5f);
                Box(cham, "Tank ladder", _galv, new Vector3(tx, G + 3f, tz + AxPadR), new Vector3(0.45f, 6f, 0.06f));
                BlockRound(tx, tz, 1.6f);
            }
            Sign(cham, new Vector3(64.5f, G + 2f, -2.05f), Vector3.back, 0.12f, Look.Danger, "CHLORINE", "NO SMOKING");
            // the process pipes between the buildings
            Pipe(cham, new Vector3(72, G + 1.6f, 23.2f), new Vector3(33.4f, G + 1.6f, 23.2f), 0.9f);
            Pipe(cham, new Vector3(79, G + 1.6f, CastGridU), new Vector3(79, G + 1.6f, 23.2f), 0.9f);
            // the lower feed lines
            Pipe(cham, new Vector3(ShowHushHimS, G + 0.9f, 7.4f), new Vector3(ShowHushHimS, G + 0.9f, 2.2f), FinSink);
            Pipe(cham, new Vector3(ShowHushCaseS, G + 0.9f, -9.5f), new Vector3(68, G + 0.9f, SeaHallW), FinSink);
            Pipe(cham, new Vector3(68, G + 0.9f, 7.4f), new Vector3(71.8f, G + 0.9f, 7.4f), 0.6f);
            // The value from `W` is stored in the shared `_hallSound`.
            _hallSound = W(0, G + 6f, DishR);
        }

        // A process pipe on concrete saddles, with a flange at each saddle.
        static void Pipe(Transform g, Vector3 a, Vector3 b, float dia)
        {
            // The pipe runs straight from `a` to `b`. The saddles and flanges below are spaced
            // along the same line.
            Bar(g, "Pipe", _galv, a, b, dia, true);
            var d = b - a; float len = d.magnitude;
            // Spans are about 6 long, with a minimum of one. A 4-long pipe therefore gets two
            // saddles at its ends. A zero-length pipe also gets two, both at the same point, with
            // yaw 0 because Atan2(0, 0) is 0.
            int spans = Mathf.Max(1, Mathf.FloorToInt(len / 6f));
            // This is the yaw of the pipe direction measured from +z. It turns each flange's thin
            // 0.12 axis to lie along the pipe.
            float ry = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            for (int k = 0; k <= spans; k++)
            {
                var q = Vector3.Lerp(a, b, k / (float)spans);
                // The saddle reaches from the ground to the pipe's underside at `q.y - dia/2`. Its
                // centre is at half that height.
                Box(g, "Pipe saddle", _concDark, new Vector3(q.x, (q.y - dia * .5f) * .5f, q.z), new Vector3(dia * 1.2f, q.y - dia * .5f, .5f), new Vector3(0, ry + 90, 0));
                Box(g, "Pipe flange", _steel, q, new Vector3(dia * 1.15f, dia * 1.15f, .12f), new Vector3(0, ry, 0));
            }
            // The footprint passed to `Block` is the pipe's axis-aligned bounds in x and z, padded
            // by one diameter on every side.
            Block(Mathf.Min(a.x, b.x) - dia, Mathf.Min(a.z, b.z) - dia, Mathf.Max(a.x, b.x) + dia, Mathf.Max(a.z, b.z) + dia);
        }
    }
}
