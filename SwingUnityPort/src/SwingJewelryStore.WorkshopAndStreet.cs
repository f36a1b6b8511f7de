/*
 * Builds, as static scene-construction steps, the workshop at floor height doorH, the stock room
 * at floor level, the dropped valuables on the pavement, and the street clock with its guy wire
 * and ride-down line. Each step adds geometry under _root in root-local coordinates through the
 * shared helpers, and stores the movable or interactive pieces in static fields: doors, beams,
 * rubble, the fallen cable and the zip line. World points are stored after conversion by World.
 * Scatter comes from a System.Random seeded with _seed XOR a per-method constant, so one seed
 * always gives one layout. The cable and the workshop's crash rubble are built inactive.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Swing;

namespace Swing.UnityPort
{
    public sealed partial class SwingJewelryStore : MonoBehaviour
    {
        static void Workshop()
        {
            // The workshop door, scorched.
            float doorH = 4.05f;
            float backZ = BackZ0;
            // The door's transform is the pivot. Each child box is offset by minus half the leaf
            // width, so the leaf's edge sits on the pivot and turning WorkshopDoor swings the leaf
            // about that edge rather than its centre.
            Transform wsDoor = new GameObject("Workshop door~nomerge").transform;
            wsDoor.SetParent(_root, false); wsDoor.localPosition = V(3.39f, doorH, backZ - 0.03f);
            wsDoor.localRotation = Quaternion.identity;
            float leaf = 1.18f;
            // Box takes a centre, a size and Euler angles. Solid and Deco, below, take two
            // opposite corner points instead.
            Box(wsDoor, "Door leaf", _board, V(-leaf * 0.5f, 1.10f, 0f), V(leaf, 2.18f, FloorLift), Vector3.zero, true);
            Box(wsDoor, "Door scorch", _soot, V(-leaf * 0.5f, 1.43f, -0.03f), V(leaf * 0.8f, 1.1f, 0.004f), default, false);
            WorkshopDoor = wsDoor;
            // A layer only 0.004 thick, lifted 0.002 above the workshop floor so it lies on the
            // boards without sharing their surface.
            Deco(_root, "Smoke under the door", _soot, V(WsDoorX1 - 1.2f, doorH + 0.002f, 9.9f), V(WsDoorX1, doorH + 0.006f, PartZ));

            // The benches.
            Transform benches = Piece("Jeweller's benches", default, 0f);
            // All three bench parts are parented to one Piece, so Seal below can take them as a
            // single wooden object.
            Transform topTop = Solid(benches, "Bench top maple", _maple,
                V(1.6f, doorH + 0.88f, 15.9f), V(4f, doorH + 0.95f, 16.6f));
            Transform ped = Solid(benches, "Bench pedestal", _walnut,
                V(RightX1, doorH, 15.95f), V(4f, doorH + 0.88f, 16.6f));
            Transform side = Solid(benches, "Side bench", _maple,
                V(3.5f, doorH + 0.85f, 12.6f), V(4.15f, doorH + 0.92f, 15.2f));
            // Seal gets the Piece, the material kind Wood and every part transform. A part added
            // to the benches but left out of this call is not passed to it.
            Seal(benches, SwingBreakable.Stuff.Wood, _maple, topTop, ped, side);
            // The casting kiln and the polishing motor, waiting in the dark with the rest.
            Solid(_root, "Casting kiln", _steel, V(-4.1f, doorH, 15.9f), V(EscX0, doorH + 1.1f, 16.6f));
            Box(_root, "Polishing motor", _darkSteel, V(2.6f, doorH + 1.05f, 16.2f), V(WallT, 0.2f, 0.2f), default, false);
            // Boxes left at the wall that burst, and the boards brought up from the room below to
            // cover it for the night — hanging where they were pulled off, over a floor that isn't there.
            CardBox(V(3.85f, doorH, 11.5f), V(0.5f, 0.4f, 0.45f), 6f, true);
            // Draws come from one sequence shared by the hanging boards and the rubble further
            // down. Adding, removing or reordering a draw shifts every later value for the same
            // seed.
            var rng = new System.Random(_seed ^ 0x4013);
            for (int i = 0; i < 8; i++)
            {
                float u = (float)rng.NextDouble();
                // Even boards hang at the near edge (z 12.35) tilted +55 degrees about x, odd ones
                // at the far edge (15.45) tilted -55. Each is set WallT below the floor line, with
                // a random yaw between -10 and +10 degrees.
                Box(_root, "Board, hanging into the hole", _charcoal, V(Mathf.Lerp(-3.4f, 1.0f, u), doorH - WallT, i % 2 == 0 ? 12.35f : 15.45f),
                    V(0.14f, 0.025f, 0.7f), V(i % 2 == 0 ? 55f : -55f, (float)rng.NextDouble() * 20f - 10f, 0f), false);
            }

            // The beam that came through the roof, over the workshop's end of things.
            Transform beam = new GameObject("Roof beam, burnt through~nomerge").transform;
            beam.SetParent(_root, false);
            beam.localPosition = V(2.6f, UpCeil + 0.05f, backZ + 0.45f);
            beam.localRotation = Quaternion.identity;
            Box(beam, "Roof beam timber", _timber, Vector3.zero, V(WsDoorX1, 0.32f, 0.26f), Vector3.zero, true);
            Box(beam, "Roof beam char", _charcoal, V(0.4f, -0.165f, 0f), V(2.2f, 0.01f, 0.27f), default, false);
            // Four splinters step 0.07 up and 0.05 along z each, with yaw -20, -5, 10 and 25
            // degrees, fanning out from the charred end.
            for (int i = 0; i < 4; i++) Box(beam, "Beam splinter", _pine, V(1.72f, -0.1f + 0.07f * i, -0.08f + 0.05f * i), V(0.16f, 0.025f, 0.02f), V(0f, 15f * i - 20f, 10f), false);
            CrashBeam = beam;
            // A world-space pose, not a local one: the position goes through World and the tilt is
            // composed after the root rotation _rot. It stays correct only while _root keeps that
            // transform.
            CrashBeamDown = new Pose(World(V(2.65f, doorH + SillY, backZ + WallT)), _rot * Quaternion.Euler(0f, 8f, 17f));
            // The rubble across the workshop half, under the hole — waiting under dust like the rest.
            var rubble = new GameObject("Crash rubble~nomerge").transform;
            rubble.SetParent(_root, false);
            // One block fills the fallen doorway from the workshop floor to just above the door
            // height (2.2 + 0.05).
            Solid(rubble, "Doorway, come down", _debris, V(2.15f, doorH, 10.38f), V(3.45f, doorH + 2.2f + 0.05f, backZ + 0.02f));
            for (int i = 0; i < 9; i++)
                Box(rubble, "Rubble", i % 3 == 0 ? _charcoal : _debris, V(Mathf.Lerp(1.8f, 3.8f, (float)rng.NextDouble()), doorH + 0.15f, backZ + 0.15f + WallT * (float)rng.NextDouble()),
                    V(0.2f + WallT * (float)rng.NextDouble(), 0.12f + 0.2f * (float)rng.NextDouble(), 0.2f + 0.25f * (float)rng.NextDouble()), V(0f, (float)rng.NextDouble() * AwayRun, (float)rng.NextDouble() * 30f), true);
            // The rubble is built and then deactivated, so it stays hidden until something sets
            // CrashRubble active.
            rubble.gameObject.SetActive(false);
            CrashRubble = rubble;
        }

        /// <summary>
        /// Builds the floor-level stock room. It sets Beam and BackDoorLeaf, fills the _rubble list
        /// with the fallen beam and ceiling slabs, and ends by hanging the cable.
        /// </summary>
        static void StockRoom()
        {
            // The collapsed heap this side of the hole, before the timber slope — it stands 1.2m.
            Transform heap = new GameObject("Heap, come down~nomerge").transform;
            heap.SetParent(_root, false);
            // The heap is its own ~nomerge transform, so its boards, joists and insulation move or
            // hide with it as a group.
            Solid(heap, "Heap 1.20m", _debris, V(-InX, 0f, 11.75f), V(GrilleX1, HoleX1, 14.6f));
            // The boards, pulled down off the heap's side like a staircase.
            for (int i = 0; i < 5; i++)
                Box(heap, "Board, down the heap's side", i % 2 == 0 ? _charcoal : _board,
                    V(-2.35f, 0.55f, Mathf.Lerp(11.9f, 14.4f, i / 4f)), V(0.03f, 1.3f, 0.22f), V(0f, i * 13f, -28f + 9f * (i % 3)), false);
            // This sequence feeds the heap pieces, the insulation, the bricks and the beam
            // splinters, in that order.
            var rng = new System.Random(_seed ^ 0xBEA3);
            for (int i = 0; i < 14; i++)
            {
                Vector3 p = V(Mathf.Lerp(-4.1f, -2.5f, (float)rng.NextDouble()),
                               1f + 0.18f * (float)rng.NextDouble(),
                               Mathf.Lerp(11.85f, 14.5f, (float)rng.NextDouble()));
                // Every fourth piece (i = 0, 4, 8, 12) is a long joist and the rest are flat
                // boards. Because the material cycles on i % 3, the joists come out charcoal,
                // board, debris, charcoal.
                Vector3 lo = i % 4 == 0 ? V(0.16f, 0.22f, 1.6f) : V(1.1f, 0.03f, 0.2f);
                Box(heap, i % 4 == 0 ? "Joist, broken" : "Floorboards", i % 3 == 0 ? _charcoal : i % 3 == 1 ? _board : _debris, p, lo,
                    V((float)rng.NextDouble() * 20f - 10f, (float)rng.NextDouble() * 180f, (float)rng.NextDouble() * 16f - 8f), false);
            }
            Deco(heap, "Heap slope", _debris, V(-InX, 0f, 11.6f), V(-2.3f, 0.6f, 11.75f));
            // The dropped ceiling's outline above up there: the insulation still hanging between.
            for (int i = 0; i < 6; i++)
                Box(heap, "Insulation", _insulation, V(Mathf.Lerp(-4f, -2.6f, (float)rng.NextDouble()), 1.22f, Mathf.Lerp(NearLit, 14.4f, (float)rng.NextDouble())),
                    V(WallT, 0.1f, 0.24f), V(0f, i * 37f, 0f), false);

            // A pallet parked "for a moment", still here.
            Transform pal = Piece("Pallet", default, 0f);
            // Pallet deck top is 0.12 + 0.022 = 0.142. The first two card boxes below are placed
            // at exactly that height, so they sit on it.
            Transform deck = Solid(pal, "Pallet deck", _pine, V(RoomX0, 0.12f, 14.5f), V(-0.2f, 0.12f + 0.022f, 15.3f));
            Transform stringer1 = Solid(pal, "Pallet stringer", _pine, V(RoomX0, 0f, 14.5f), V(-0.2f, 0.12f, 14.6f));
            Transform stringer2 = Solid(pal, "Pallet stringer", _pine, V(RoomX0, 0f, 15.2f), V(-0.2f, 0.12f, 15.3f));
            Seal(pal, SwingBreakable.Stuff.Wood, _pine, deck, stringer1, stringer2);
            CardBox(V(-1.1f, 0.12f + 0.022f, 14.75f), V(0.5f, 0.42f, 0.45f), 4f, true);
            CardBox(V(-0.55f, 0.12f + 0.022f, 15f), V(0.45f, 0.38f, 0.42f), -9f, true);
            CardBox(V(-1.7f, 0f, 11.3f), V(0.5f, 0.35f, 0.45f), NearLit, true);
            CardBox(V(0.9f, 0f, 11.4f), V(0.45f, 0.3f, 0.4f), -6f, true);
            CardBox(V(StockDoorX0, 0f, 16.2f), V(0.5f, 0.4f, 0.45f), 3f, true);
            CardBox(V(-2.1f, 0f, 16.1f), V(0.42f, 0.36f, 0.4f), -14f, true);

            Transform shelves = Piece("Stock shelving (back left)", default, 0f);
            Transform back = Solid(shelves, "Shelving back", _pine, V(-4.2f, 0f, 14.75f), V(-4.18f, RoomDoorH, 16.6f));
            Transform upright = Solid(shelves, "Shelving upright", _pine, V(-4.2f, 0f, 14.75f), V(-3.75f, RoomDoorH, 14.8f));
            // Five shelves, each 0.025 thick. The shelf at 0.6 tops out at 0.625 and the one at
            // 1.1 at 1.125, the heights of the two boxes placed after Seal.
            foreach (float y in new[] { 0.1f, 0.6f, 1.1f, 1.6f, 2.06f }) Deco(shelves, "Shelf", _pine, V(-4.18f, y, 14.8f), V(-3.75f, y + 0.025f, 16.6f));
            // Only the back and the upright go to Seal. The shelves are Deco pieces and are not
            // passed with them.
            Seal(shelves, SwingBreakable.Stuff.Wood, _pine, back, upright);
            CardBox(V(-3.98f, 0.625f, 15.2f), V(0.4f, 0.32f, 0.45f), 2f, true);
            CardBox(V(-3.97f, 1.125f, HoleZ1), V(0.38f, 0.30f, 0.42f), -3f, true);

            // Over at the back, where the brick heap stops mattering: the steel rack. Bare by now.
            var rack = Solid(_root, "Steel rack, over 1.60m", _steel, V(1.6f, 0f, 12.6f), V(3.0f, 1.6f, 13.7f));
            // The Solid is kept, with whatever else Solid gave it, and only its drawing is
            // switched off. The visible rack is the Deco pieces that follow.
            rack.GetComponent<MeshRenderer>().enabled = false; // only its top sticks up
            Deco(_root, "Rack side, its top now", _darkSteel, V(1.6f, 1.57f, 12.6f), V(3.0f, 1.6f, 13.7f));
            // Four shelves evenly spaced from z 12.64 to 13.66, 0.34 apart, each a 0.03-thick
            // plate centred on its z.
            for (int s = 0; s < 4; s++) Deco(_root, "Rack shelf, on edge", _steel, V(1.6f, 0.03f, Mathf.Lerp(12.64f, 13.66f, s / 3f) - 0.015f), V(3.0f, 1.57f, Mathf.Lerp(12.64f, 13.66f, s / 3f) + 0.015f));
            Deco(_root, "Rack frame", _darkSteel, V(1.6f, 0, 12.6f), V(1.65f, 1.6f, 13.7f));
            Deco(_root, "Rack frame", _darkSteel, V(1.6f, 0, 12.59f), V(3.0f, 0.06f, 13.71f));
            // Five 0.06-wide uprights from x 1.6 to 2.94, spaced 0.335 apart, along the rack's
            // front face.
            for (int s = 0; s < 5; s++) Deco(_root, "Rack upright", _darkSteel, V(Mathf.Lerp(1.6f, 2.94f, s / 4f), 0, 12.588f), V(Mathf.Lerp(1.6f, 2.94f, s / 4f) + 0.06f, 1.6f, 12.6f));
            WayToHim();

            // The bricks of the wall, come down in a heap.
            Solid(_root, "Brick heap", _debris, V(2.65f, 0f, 15.1f), V(3.1f, WallT, 15.9f));
            // Bricks sit just above the heap top (WallT + 0.02) with a random yaw up to AwayRun
            // degrees and a fixed 8 degree roll.
            for (int i = 0; i < 5; i++) Box(_root, "Brick", _red, V(Mathf.Lerp(2.6f, 3.1f, (float)rng.NextDouble()), WallT + 0.02f, Mathf.Lerp(15.15f, 15.85f, (float)rng.NextDouble())),
                V(0.21f, 0.07f, 0.1f), V(0f, (float)rng.NextDouble() * AwayRun, 8f), false);

            // The ceiling beam that snapped, down on the floor.
            Transform beam = new GameObject("Beam~nomerge").transform;
            beam.SetParent(_root, false);
            beam.localPosition = V(3.5f, 0.43f, 15.65f);
            // The beam is tilted by its transform, so the timber, splinters and nails all share
            // the 4 degree yaw and -5.5 degree roll.
            beam.localRotation = Quaternion.Euler(0f, 4f, -5.5f);
            Box(beam, "Beam timber", _timber, Vector3.zero, V(1.55f, 0.22f + 0.06f, 0.22f), Vector3.zero, true);
            for (int i = 0; i < 5; i++)
                Box(beam, "Beam splinter", _pine, V(-0.8f - 0.05f * (float)rng.NextDouble(), -0.1f + 0.2f * (float)rng.NextDouble(), -0.08f + 0.16f * (float)rng.NextDouble()),
                    V(0.14f + 0.12f * (float)rng.NextDouble(), 0.02f, 0.025f), V(0f, (float)rng.NextDouble() * 24f - NearLit, (float)rng.NextDouble() * 20f - 10f), false);
            Box(beam, "Beam, the old nails", _darkSteel, V(WallT, 0.145f, 0f), V(0.012f, 0.06f, 0.012f), default, false);
            Beam = beam;
            // The floor beam also goes into _rubble, alongside the ceiling slabs added in the loop
            // below.
            _rubble.Add(beam);

            // Part of the ceiling, down at the far end.
            var bp = new[] { V(3.35f, 0.35f, 16.05f), V(UpDeck0, 0.5f, 15.2f), V(3.1f, PerchAside, 14.85f) };
            // abg holds the Euler angles for the slab at the same index in bp. The loop runs to
            // bp.Length, so both arrays must keep the same length.
            var abg = new[] { V(0, 18, -9f), V(NearLit, -35, 14f), V(0, 70, -12f) };
            for (int s = 0; s < bp.Length; s++)
            {
                var slab = new GameObject("Boards on him~nomerge").transform;
                slab.SetParent(_root, false); slab.localPosition = bp[s]; slab.localRotation = Quaternion.Euler(abg[s]);
                Box(slab, "Ceiling boards", _board, Vector3.zero, V(HoleX1, 0.03f, 0.4f), default, false);
                // Three plaster lumps at x -0.4, 0 and 0.4 and z -0.05, 0, 0.05, each yawed 40
                // degrees more than the last.
                for (int i = 0; i < 3; i++) Box(slab, "Plaster", _debris, V(-0.4f + 0.4f * i, 0.04f, 0.05f * (i - 1)), V(0.12f, 0.05f, 0.1f), V(0, i * 40f, 6f), false);
                _rubble.Add(slab);
            }
            // The thin plaster dust over everything the blast reached.
            Deco(_root, "Dust", _dust, V(2.3f, 0.002f, 14.1f), V(4.1f, 0.004f, 16.6f));

            // The back door.
            Transform bd = new GameObject("Back door~nomerge").transform;
            // As with the workshop door, the leaf and its fittings are offset by -bdW/2, so
            // BackDoorLeaf pivots on one edge.
            bd.SetParent(_root, false); bd.localPosition = V(2.89f, 0.02f, 16.73f); bd.localRotation = Quaternion.identity;
            float bdW = 1.18f;
            Box(bd, "Back door leaf", _rearDoor, V(-bdW * 0.5f, 1.08f, 0f), V(bdW, 2.14f, 0.05f), Vector3.zero, true);
            Box(bd, "Push bar", _steel, V(-bdW * 0.5f, 1.0f, Base), V(bdW * 0.7f, 0.05f, 0.05f), default, false);
            Box(bd, "Kick plate", _steel, V(-bdW * 0.5f, 0.15f, -0.028f), V(bdW - 0.06f, 0.26f, 0.006f), default, false);
            BackDoorLeaf = bd;
            // The frame's darker than the door itself, and the sign still lights; a caged lamp above it.
            Deco(_root, "Back door frame", _darkSteel, V(1.64f, 0f, 16.66f), V(BackDoorX0, 2.26f, BackZ1));
            Deco(_root, "Back door frame", _darkSteel, V(BackDoorX1, 0f, 16.66f), V(2.96f, 2.26f, BackZ1));
            Deco(_root, "Exit sign", _exit, V(2.1f, 2.32f, 16.65f), V(2.5f, 2.5f, BackZ1));
            // Text is given the text, a position, a yaw, a size, a colour, a parent (null here)
            // and a final 0.
            Text("EXIT", V(2.3f, 2.41f, 16.645f), 0f, 0.1f, Color.white, null, 0f);
            Cyl(_root, "Extinguisher", _red, V(1.35f, 0.62f, 16.6f), 0.16f, 0.55f, Vector3.zero);
            Box(_root, "Caged lamp", _glow, V(2.3f, 2.52f, 17.1f), V(0.14f, 0.2f, 0.12f), default, false); // above the frame

            // The deliveries plate.
            Deco(_root, "Deliveries plate", _card, V(0.9f, 1.75f, D), V(BackDoorX0 - 0.1f, 1.97f, 17.02f));
            // Yawed 180 degrees, unlike the EXIT label, so it reads from the opposite side.
            Text("DELIVERIES", V(1.25f, 1.86f, 17.025f), 180f, 0.06f, new Color(0.15f, 0.17f, 0.2f), null, 0f);

            // A coat on its hook by the back door.
            Transform coatH = Piece("Coat on its hook", default, 0f);
            Transform cloth = Solid(coatH, "Coat", _coat, V(GrilleX1, 0.75f, 16.54f), V(-1.9f, 1.6f, 16.69f));
            // Same Piece and Seal pattern as the benches, but with the Soft material kind.
            Seal(coatH, SwingBreakable.Stuff.Soft, _coat, cloth);

            // The cable that came down from the ceiling.
            Cable = HangCable(_root, World(V(-0.8f, 6.6f, 12.4f)), 4f, World(V(3.1f, 0f, 11.8f)));
        }

        /// <summary>
        /// Creates the rope object parented to parent with its world position kept. It fills in the
        /// rope's fields from world-space anchor and landing points, adds a cylinder for the line
        /// and another for the copper end, then deactivates the whole object before returning it.
        /// </summary>
        static SwingRope HangCable(Transform parent, Vector3 anchor, float length, Vector3 landing)
        {
            var go = new GameObject("Fallen cable");
            // worldPositionStays is true here because anchor and landing are world points, not
            // local to parent.
            go.transform.SetParent(parent, true);
            var rope = go.AddComponent<SwingRope>();
            rope.top = anchor;
            rope.length = length;
            rope.reach = 1.4f;
            rope.assist = Vector3.zero;
            rope.landing = landing;
            // The swing passes through the midpoint of anchor and landing. For example, anchor
            // (0,6,0) and landing (4,0,0) give (2,3,0).
            rope.swingVia = Vector3.Lerp(anchor, landing, 0.5f);
            rope.pendulum = true;
            rope.autoCatch = true;
            // The cable itself, and its bare end.
            var line = new GameObject("Cable line~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            line.transform.SetParent(go.transform, false);
            line.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            var lineR = line.GetComponent<MeshRenderer>();
            lineR.sharedMaterial = _cable;
            lineR.shadowCastingMode = ShadowCastingMode.Off;
            // The line and end objects are handed to the rope as its visual and handle transforms.
            // They get no size here.
            rope.visual = line.transform;
            var end = new GameObject("Cable end, sparking~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            end.transform.SetParent(go.transform, false);
            end.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            end.GetComponent<MeshRenderer>().sharedMaterial = _copper;
            rope.handle = end.transform;
            // Box places in parent-local space, so the world anchor is converted back with
            // InverseTransformPoint before lifting the cleat 0.04.
            Box(parent, "Cable cleat", _darkSteel, parent.InverseTransformPoint(anchor) + V(0f, 0.04f, 0f), V(0.12f, 0.06f, 0.12f), default, false);
            // Deactivating the rope's object also keeps the line and end children inactive, along
            // with the SwingRope itself.
            go.SetActive(false);
            return rope;
        }

        /// <summary>
        /// Scatters a few dropped valuables in front of the store, each set on the ground height
        /// that GroundAt reports at its spot.
        /// </summary>
        static void Pavement()
        {
            // What was dropped on the way out: rings, a chain, a watch.
            var rng = new System.Random(_seed ^ 0x9A7E);
            for (int i = 0; i < 4; i++)
            {
                float x = RoomX0 + 2.6f * (float)rng.NextDouble();
                float z = -0.5f - 2.4f * (float)rng.NextDouble();
                // Rings land between x RoomX0 and RoomX0 + 2.6, and z -0.5 to -2.9. They alternate
                // gold and silver, lifted 0.003 off the ground.
                Cyl(_root, "Ring, dropped", i % 2 == 0 ? _gold : _silver, V(x, GroundAt(V(x, 0f, z)) + 0.003f, z), 0.024f, 0.004f, Vector3.zero);
            }
            float chainX = 0.5f, chainZ = -1f;
            // The ground height is sampled once at the chain's start, so all nine links share it
            // even if the ground slopes under them.
            float chainY = GroundAt(V(chainX, 0f, chainZ)) + 0.004f;
            for (int i = 0; i < 9; i++)
            {
                // Each link moves 0.45 rad along a sine and cosine curve and drifts 0.02 in x. For
                // i = 4, t = 1.8, so x = 0.5 + 0.117 + 0.08 = 0.697 and z = -1 - 0.023 = -1.023.
                float t = i * 0.45f;
                Box(_root, "Chain, dropped", _gold, V(chainX + Mathf.Sin(t) * 0.12f + i * 0.02f, chainY, chainZ + Mathf.Cos(t) * 0.1f),
                    V(0.03f, 0.006f, 0.012f), V(0f, i * 31f, 0f), false);
            }
            float watchX = -0.6f, watchZ = -2.2f;
            float watchY = GroundAt(V(watchX, 0f, watchZ));
            Cyl(_root, "Watch, dropped", _silver, V(watchX, watchY + 0.008f, watchZ), 0.04f, 0.012f, Vector3.zero);
            Box(_root, "Watch strap", _leather, V(watchX, watchY + 0.004f, watchZ), V(0.022f, 0.006f, 0.2f), V(0f, 40f, 0f), false);
        }

        /// <summary>
        /// Places the street clock from the site's kerb and strings the guy wire from the clock
        /// post up to the ceiling. It sets LineTop, LineBottom, LineGrab and Line, and the zip line
        /// takes the grab point as its start, not the ceiling.
        /// </summary>
        static void StreetClockAndLine(Site s)
        {
            // The street clock out front, set back from the kerb.
            float x = GrilleX1;
            Vector3 toKerb = s.kerb - Door;
            toKerb.y = 0f;
            // The setback is the flat kerb distance along the store's rotated back direction, less
            // 1.9, kept between 3.2 and 8.5. A 6 m kerb gives 4.1, so the foot is at z -5.3. A 3 m
            // kerb gives 1.1, which is raised to 3.2.
            float setBack = Mathf.Clamp(Vector3.Dot(toKerb, _rot * Vector3.back) - 1.9f, 3.2f, 8.5f);
            Vector3 foot = V(x, 0f, -1.2f - setBack);
            foot.y = GroundAt(foot);
            Transform clock = new GameObject("Street clock~nomerge").transform;
            clock.SetParent(_root, false); clock.localPosition = foot; clock.localRotation = Quaternion.identity;
            // The post is given ShadowCastingMode.On explicitly.
            Box(clock, "Clock post iron", _clockGreen, V(0f, 1.9f, 0f), V(0.16f, 3.8f, 0.16f), Vector3.zero, true)
                .GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.On;
            Box(clock, "Clock post base", _clockGreen, V(0f, 0.25f, 0f), V(PerchAside, 0.5f, PerchAside), default, false);
            Box(clock, "Clock post collar", _brass, V(0f, 3.2f, 0f), V(0.22f, 0.08f, 0.22f), default, false);
            Box(clock, "Clock case", _clockGreen, V(0f, 4.15f, 0f), V(0.75f, 0.75f, 0.24f), default, false);
            // side runs -1 then +1, giving a dial and hands on each face. The name is yawed 0 or
            // 180 so it reads outward on both.
            for (int side = -1; side <= 1; side += 2)
            {
                Cyl(clock, "Clock dial", _card, V(0f, 4.15f, side * 0.125f), 0.6f, 0.01f, V(AwayRun, 0f, 0f));
                Box(clock, "Clock hand", _black, V(0.04f, 4.2f, side * 0.135f), V(0.02f, 0.2f, 0.005f), V(0f, 0f, -40f), false);
                Box(clock, "Clock hand", _black, V(-0.05f, 4.13f, side * 0.135f), V(0.16f, 0.018f, 0.005f), V(0f, 0f, 20f), false);
                Text("HOLLIS", V(0f, 4f, side * 0.14f), side < 0 ? 0f : 180f, 0.05f, new Color(0.12f, 0.1f, 0.08f), clock, 0f);
            }
            Cyl(clock, "Clock finial", _brass, V(0f, 4.6f, 0f), 0.1f, 0.15f, Vector3.zero);

            // The guy wire from the post up through the front to the ceiling: the line to ride down.
            Vector3 low = foot + V(0f, 3.25f, 0f);
            // low is 3.25 up the post, the same height as the wire collar added below. high is the
            // fixed point at the front, z 0.15.
            Vector3 high = V(x, 6.15f, 0.15f);
            Vector3 dir = (high - low).normalized;
            // Extends the line past high until it reaches y 6.83. dir.y is floored at 0.1, so a
            // flat or downward line can run at most 6.8 units past high instead of dividing by
            // zero.
            Vector3 ceil = high + dir * ((6.83f - high.y) / Mathf.Max(0.1f, dir.y));
            // Where the line crosses z -0.5, as a fraction from high toward low, clamped by
            // InverseLerp to the segment. With high.z 0.15 and low.z -5.3 that is 0.65 / 5.45,
            // about 0.12 of the way down.
            Vector3 grab = Vector3.Lerp(high, low, Mathf.InverseLerp(high.z, low.z, -0.5f));
            LineTop = World(ceil);
            LineBottom = World(low);
            LineGrab = World(grab);
            Deco(_root, "Ceiling plate, iron", _darkSteel, V(x - JambW, 6.875f, ceil.z - JambW), V(x + JambW, UpCeil, ceil.z + JambW));
            Cyl(_root, "Ceiling ring, iron", _darkSteel, ceil + V(0f, 0.025f, 0f), 0.08f, 0.016f, V(0f, 0f, AwayRun));
            // The turnbuckle sits 14% of the way from the ceiling toward high, turned to face
            // along the wire.
            Box(_root, "Turnbuckle", _darkSteel, Vector3.Lerp(ceil, high, 0.14f), V(0.035f, 0.035f, 0.22f), Quaternion.LookRotation(high - ceil).eulerAngles, false);
            var wire = new GameObject("Guy wire~nomerge", typeof(MeshFilter), typeof(MeshRenderer));
            wire.transform.SetParent(_root, false);
            Vector3 span = ceil - low;
            wire.transform.localPosition = (ceil + low) * 0.5f;
            wire.transform.localRotation = Quaternion.FromToRotation(Vector3.up, span.normalized);
            // The y scale is half the span, so the shared cylinder reaches ceil and low only if
            // that mesh is two units tall along its y axis.
            wire.transform.localScale = new Vector3(0.035f, span.magnitude * 0.5f, 0.035f);
            wire.GetComponent<MeshFilter>().sharedMesh = SwingPrimitives.Cylinder;
            var wireR = wire.GetComponent<MeshRenderer>();
            wireR.sharedMaterial = _darkSteel;
            wireR.shadowCastingMode = ShadowCastingMode.Off;
            Box(clock, "Wire collar", _darkSteel, V(0f, 3.25f, 0f), V(0.2f, 0.06f, 0.2f), default, false);
            var lineGo = new GameObject("The line");
            lineGo.transform.SetParent(_root, false);
            var zip = lineGo.AddComponent<SwingZipLine>();
            // The ride runs from the grab point down to the post, not from the ceiling ring.
            // LineTop is stored but not given to the zip.
            zip.a = LineGrab;
            zip.b = LineBottom;
            zip.ridersOnly = true;
            Line = zip;
        }
    }
}
