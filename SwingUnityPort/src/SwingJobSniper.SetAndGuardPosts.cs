/*
 * Builds the glasshouse set under this component, registers its walkable floors with the city box
 * map, and posts the guards around it. BuildSet makes the materials first, then every piece, light
 * and floor cell, then dresses the cloth for the current side and leaves the set switched off.
 * PostGuards refills the lawn tries, keeps the ones Lawn accepts, adds spots round the car, and
 * then places each guard through OnRoof and Pick. Both score a spot with PostFails. _posted grows
 * as guards are placed, so Crowded keeps later guards apart from earlier ones, and the order of
 * _guards decides who claims a spot first.
 */
namespace Swing.UnityPort
{
    using System.Collections.Generic;
    using System.Text;

    using UnityEngine;

    public sealed partial class SwingJobSniper : MonoBehaviour
    {
        private readonly List<Round> _rounds = new List<Round>(8);

        private readonly SwingAsk[] _asks = new SwingAsk[3];

        private readonly SwingCastDresser _dress = new SwingCastDresser("the sniper");

        private readonly SwingCastDresser.Look[] _dressMeet = new SwingCastDresser.Look[8];

        private readonly List<Vector3> _route = new List<Vector3>(256);

        private readonly List<float> _along = new List<float>(256);

        private int _loopDir = 1;

        private readonly List<SwingJobSniper.Diner> _diners = new List<SwingJobSniper.Diner>(9);

        private readonly List<SwingActor> _spareDiners = new List<SwingActor>(8);

        private int _planHis = -1;

        private int _planA = -1;

        private int _planC = -1;

        private float _planSide = 1f;

        private readonly Vector3[] _planFamily = new Vector3[3];

        private readonly Vector3[] _tryFamily = new Vector3[3];

        private readonly List<Vector3> _avoid = new List<Vector3>(8);

        private readonly List<Vector3> _bodies = new List<Vector3>(5);

        private readonly List<Vector3> _way = new List<Vector3>(10);

        private readonly List<SwingJobSniper.Finds> _finds = new List<SwingJobSniper.Finds>(4);

        private readonly List<SwingJobSniper.Nest> _nests = new List<SwingJobSniper.Nest>(48);

        private readonly List<Vector3> _tries = new List<Vector3>(2000);

        private readonly List<MeshCollider> _crowns = new List<MeshCollider>(3);

        /// <summary>The drive's loop, on the ground plane.</summary>
        private readonly List<Vector2> _loop = new List<Vector2>(128);

        /// <summary>The spots a guard may be posted at, in the set's own feet.</summary>
        private readonly List<Vector3> _postTries = new List<Vector3>(80);

        /// <summary>The spots guards have been posted at so far.</summary>
        private readonly List<Vector3> _posted = new List<Vector3>(6);

        /// <summary>Whether nothing solid stands between the two points; moving bodies and the player do not block.</summary>
        private static bool Clear(Vector3 eye, Vector3 at)
        {
            // Ray from eye to target; the direction is normalised by dividing by the length
            // already measured.
            var to = at - eye;
            float d = to.magnitude;
            // Points under 0.3 apart count as clear, which also avoids dividing by a near-zero
            // length.
            if (d < 0.3f)
            {
                return true;
            }

            // The ray stops 0.2 short of the target, so a collider within 0.2 of the target point
            // is not counted. Triggers are ignored, and n covers only the hits the shared _line
            // buffer can hold.
            int n = Physics.RaycastNonAlloc(eye, to / d, _line, d - 0.2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var body = _line[i].rigidbody;
                // A hit with no rigidbody blocks the line. So does a kinematic body, unless it
                // carries a SwingPlayerMotor. A non-kinematic body never blocks.
                if (body == null || (body.isKinematic && !body.TryGetComponent<SwingPlayerMotor>(out _)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The glasshouse: a terrace, a glass-sided dining room with its bar, a
        /// kitchen behind it and a roof round a lantern.
        /// </summary>
        private void BuildSet()
        {
            // Building again replaces the old set instead of stacking a second copy under this
            // transform.
            if (this._set != null)
            {
                UnityEngine.Object.Destroy(this._set.gameObject);
            }

            this._set = new GameObject("The Glasshouse (the sniper)").transform;
            this._set.SetParent(this.transform, false);
            // The set's origin sits SlabTop above _o and is turned by SetYaw. Every coordinate
            // passed to Block below is in this local frame, with +z running from the terrace back
            // to the kitchen.
            this._set.SetPositionAndRotation(this._o + (Vector3.up * SlabTop), Quaternion.Euler(0f, this.SetYaw, 0f));

            var b = new RoomKit { root = this._set };
            var deck = SwingLairKit.Std("Glasshouse deck", Color.white, 0.2f);
            deck.mainTexture = SwingLairKit.Planks(new Color(0.36f, 0.26f, 0.18f), new Color(0.27f, 0.19f, 0.13f), 11);
            deck.mainTextureScale = new Vector2(7f, 2f);
            b.marble = SwingLairKit.Std("Glasshouse marble", Color.white, 0.75f);
            b.marble.mainTexture = SwingLairKit.Marble(new Color(0.78f, 0.75f, 0.68f), new Color(0.4f, 0.36f, 0.3f), 4);
            b.marble.mainTextureScale = new Vector2(4f, 2f);
            b.walnut = SwingLairKit.Std("Glasshouse walnut", new Color(0.22f, 0.13f, 0.08f), 0.5f);
            var brick = SwingLairKit.Std("Glasshouse brick", new Color(0.36f, 0.17f, 0.12f), 0.12f);
            b.bronze = SwingLairKit.Std("Glasshouse bronze", new Color(0.3f, 0.22f, 0.12f), 0.65f, 0.85f);
            var roof = SwingLairKit.Std("Glasshouse copper roof", new Color(0.25f, 0.45f, 0.39f), Sink, 0.3f);
            b.brass = SwingLairKit.Std("Glasshouse brass", new Color(0.78f, 0.6f, 0.3f), 0.8f, 0.9f);
            var steel = SwingLairKit.Std("Glasshouse steel", new Color(0.55f, 0.57f, 0.6f), 0.7f, 0.8f);
            b.linen = SwingLairKit.Std("Glasshouse linen", new Color(0.9f, 0.88f, 0.82f), 0.1f);
            var leather = SwingLairKit.Std("Glasshouse leather", new Color(0.12f, 0.2f, 0.15f), 0.45f);
            var leaf = SwingLairKit.Std("Glasshouse leaf", new Color(0.14f, 0.3f, 0.12f), 0.1f);
            var pot = SwingLairKit.Std("Glasshouse pot", new Color(0.18f, 0.17f, 0.16f), 0.3f);
            var tile = SwingLairKit.Std("Glasshouse kitchen tile", new Color(0.8f, 0.82f, 0.8f), 0.6f);
            var glass = SwingLairKit.Glass("Glasshouse glass", new Color(0.7f, 0.85f, 0.85f, 0.14f), 0.94f);
            b.bulb = SwingLairKit.Lit("Glasshouse bulb", new Color(1f, 0.85f, 0.6f), new Color(2.4f, 1.6f, 0.8f), 0.3f);
            // Four bottle materials; the shelves cycle through them by index.
            var wine = new[] {
              SwingLairKit.Std("Bottle green", new Color(0.10f, 0.35f, 0.15f), 0.9f),
              SwingLairKit.Std("Bottle amber", new Color(0.50f, 0.26f, 0.06f), 0.9f),
              SwingLairKit.Std("Bottle clear", new Color(0.70f, 0.78f, 0.80f), 0.9f),
              SwingLairKit.Std("Bottle red", new Color(0.40f, 0.06f, 0.08f), 0.9f)
            };
            // _cloth and _clothTrim are kept on the component so DressSet can recolour them later
            // without rebuilding the set.
            this._cloth = SwingLairKit.Std("Glasshouse cloth", Color.grey, 0.15f);
            this._clothTrim = SwingLairKit.Std("Glasshouse cloth trim", Color.white, 0.15f);

            // The floors: terrace, dining room, kitchen, and the brass threshold.
            Block(ref b, -LeftFor, LeftFor, -0.22f, 0f, 1.7f, 9f, deck, true, "Terrace");
            // Floor bands join end to end along z: terrace up to 9, dining room 9 to 17.2, then
            // the kitchen from 17.2 to 21.2, covering x 1.8 to 8.2 only.
            Block(ref b, -8.2f, 8.2f, -0.22f, 0f, 9f, 17.2f, b.marble, true, "Dining room floor");
            Block(ref b, 1.8f, 8.2f, -0.22f, 0f, 17.2f, 21.2f, tile, true, "Kitchen floor");
            Block(ref b, -8.2f, 8.2f, 0f, 0.012f, 9f, 9.16f, b.brass, false, "Threshold");

            // The glass sides: a panelled plinth under paned walls and a flat
            // glass eave.
            foreach (float x in new[] { -1f, 1f })
            {
                float px = x * 8.1f;
                Block(ref b, px - 0.15f, px + 0.15f, 0f, 0.9f, 9.2f, 17f, brick, true, "Plinth");
                Block(ref b, px - 0.2f, px + 0.2f, 0.9f, 0.98f, 9.2f, 17f, b.walnut, false, "Sill");
                Block(ref b, px - 0.02f, px + 0.02f, 0.98f, EaveY, 9.2f, 17f, glass, false, "Pane");
                // The 17.01 bound lets float drift still reach the last post. Mullions fall at
                // 9.2, 10.5, 11.8, 13.1, 14.4, 15.7 and 17.0, seven on each side.
                for (float g = 9.2f; g <= 17.01f; g += 1.3f)
                {
                    Block(ref b, px - 0.06f, px + 0.06f, 0.98f, DriveClear, g - 0.05f, g + 0.05f, b.bronze, true, "Mullion");
                }

                Block(ref b, px - 0.08f, px + 0.08f, 2.5f, 2.58f, 9.2f, 17f, b.bronze, false, "Transom");
            }

            // The two back-wall runs leave a gap from x 3.8 to 5.2 for the kitchen door. The next
            // block closes it above 2.3, and the jambs line its edges.
            Block(ref b, -8.25f, 3.8f, 0f, StepsOut, 17f, 17.25f, brick, true, "Back wall");
            Block(ref b, 5.2f, 8.25f, 0f, StepsOut, 17f, 17.25f, brick, true, "Back wall");
            Block(ref b, 3.8f, 5.2f, 2.3f, StepsOut, 17f, 17.25f, brick, true, "Over the door");
            Block(ref b, -8f, StepsOut, 0f, SawFor, 16.94f, 17f, b.walnut, false, "Panelling");
            Block(ref b, 3.72f, 3.8f, 0f, 2.3f, 16.92f, 17.3f, b.bronze, false, "Jamb");
            Block(ref b, 5.2f, 5.28f, 0f, 2.3f, 16.92f, 17.3f, b.bronze, false, "Jamb");
            SwingLairKit.Box(b.root, new Vector3(5f, 1.12f, 17.75f), new Vector3(0.06f, BodyFor, SawFor), b.walnut, false, SeesBodyFrom, "Kitchen door, ajar");
            foreach (float x in new[] { -8.1f, -4.05f, 4.05f, 8.1f })
            {
                // Four columns along the front at z about 9, two at the corners and two at ±4.05.
                Block(ref b, x - SlabTop, x + SlabTop, 0f, StepsOut, 8.95f, 9.17f, b.bronze, true, "Column");
                Block(ref b, x - 0.17f, x + 0.17f, 0f, 0.22f, 8.89f, 9.23f, b.brass, false, "Column foot");
                for (int f = 0; f < 3; f++)
                {
                    // Three folded glass leaves per column, stepped toward the centre. At x = -8.1
                    // they sit at +0.132, +0.264 and +0.396 from the column, and their angles
                    // alternate between ArriveSpeed and -14.
                    SwingLairKit.Box(b.root, new Vector3(x + ((x < 0f ? 0.22f : -0.22f) * (f + 1) * 0.6f), 1.6f, 9.4f), new Vector3(0.03f, 3.1f, 0.5f), glass, false, (f % 2 == 0) ? ArriveSpeed : -14f, "Folded door");
                }
            }

            Block(ref b, -8.3f, 8.3f, EaveY, 3.65f, EaveZ, 9.2f, b.bronze, true, "Beam");
            Block(ref b, -2.2f, BodyFor, 3.65f, 4.15f, 8.82f, 8.9f, b.walnut, false, "Sign board");
            SwingLairKit.Shape(b.root, PrimitiveType.Cylinder, new Vector3(0f, 3.9f, EaveZ), new Vector3(0.42f, 0.02f, 0.42f), b.brass, new Vector3(90f, 0f, 0f), "The house's mark");
            SwingLairKit.Shape(b.root, PrimitiveType.Cylinder, new Vector3(0f, 3.9f, 8.77f), new Vector3(0.3f, 0.02f, 0.3f), leaf, new Vector3(90f, 0f, 0f), "The house's mark");
            foreach (float x in new[] { -1f, 1f })
            {
                Block(ref b, (x * LookTurn) - 0.7f, (x * LookTurn) + 0.7f, 3.89f, 3.92f, 8.79f, 8.82f, b.brass, false, "Sign rule");
            }

            // The roof, in four pieces around the lantern.
            Block(ref b, -8.5f, 8.5f, 3.65f, RoofTop, 8.9f, 12.2f, roof, true, "Roof");
            // These four roof blocks leave an open rectangle from x -6 to 6 and z 12.2 to 14.2.
            // The glass lantern below fills it, overlapping by 0.1 at each end.
            Block(ref b, -8.5f, 8.5f, 3.65f, RoofTop, 14.2f, 17.4f, roof, true, "Roof");
            Block(ref b, -8.5f, -6f, 3.65f, RoofTop, 12.2f, 14.2f, roof, true, "Roof");
            Block(ref b, 6f, 8.5f, 3.65f, RoofTop, 12.2f, 14.2f, roof, true, "Roof");
            Block(ref b, -6f, 6f, NestInset, 4.46f, 12.1f, 14.3f, glass, false, "Lantern");
            // Seven bronze bars per edge, at x = -6, -4, …, 6; the 6.01 bound keeps the last one
            // despite float drift.
            for (float bx = -6f; bx <= 6.01f; bx += 2f)
            {
                Block(ref b, bx - 0.04f, bx + 0.04f, 3.8f, CardFor, 12.2f, 12.28f, b.bronze, false, "Lantern bar");
                Block(ref b, bx - 0.04f, bx + 0.04f, 3.8f, CardFor, 14.12f, 14.2f, b.bronze, false, "Lantern bar");
            }

            // The bar, its shelves of bottles and its stools.
            Block(ref b, -6.8f, LookTurn, 0f, 1.02f, 14.7f, 15.4f, b.walnut, true, "Bar");
            Block(ref b, -6.9f, 1.3f, 1.02f, 1.09f, 14.6f, 15.5f, b.marble, false, "Bar top");
            Block(ref b, -6.8f, LookTurn, 0.18f, 0.22f, 14.56f, 14.62f, b.brass, false, "Foot rail");
            // Three shelves, at heights 1.3, 1.8 and 2.3, each holding twenty bottles spaced 0.39
            // apart from x = -6.5 to 0.91.
            for (int s = 0; s < 3; s++)
            {
                float shy = 1.3f + (s * 0.5f);
                Block(ref b, -6.8f, LookTurn, shy, shy + 0.05f, 16.6f, 16.94f, b.walnut, false, "Shelf");
                for (int i = 0; i < 20; i++)
                {
                    // Height is 0.2 plus 0.035 times ((7i + 3s) mod 5), so it ranges from 0.2 to
                    // 0.34. For example, i = 1 and s = 0 give 7 mod 5 = 2, so h = 0.27.
                    float h = 0.2f + (((i * 7) + (s * 3)) % 5 * 0.035f);
                    // (3i + s) mod 4 picks the bottle colour, so neighbouring bottles and shelves
                    // differ.
                    Rounded(ref b, -6.5f + (i * 0.39f), shy + 0.05f, 16.76f, 0.09f, h, wine[(i * 3 + s) % wine.Length], "Bottle");
                }
            }

            // One stool per BeatPace step from x = -6.2 up to 0.8, each a brass post under a
            // leather seat.
            for (float x = -6.2f; x <= 0.8f; x += BeatPace)
            {
                Rounded(ref b, x, 0f, 14.1f, 0.07f, 0.7f, b.brass, "Stool post");
                Rounded(ref b, x, 0.7f, 14.1f, 0.38f, 0.07f, leather, "Stool");
            }

            // The dining room: one table for each entry in Tables.
            foreach (Vector3 t in Tables)
            {
                // Each Tables entry gives a table's x and z. A positive y is passed on as
                // DiningTable's flag.
                DiningTable(ref b, t.x, t.z, t.y > 0f);
            }

            // The kitchen.
            Block(ref b, 1.8f, 2.05f, 0f, 3.2f, 17.25f, 21.2f, brick, true, "Kitchen wall");
            // The kitchen back is split from NestInset to 5.6 for a back door, with a lintel above
            // 2.3, in the same way as the dining room's back wall.
            Block(ref b, 8f, 8.25f, 0f, 3.2f, 17.25f, 21.2f, brick, true, "Kitchen wall");
            Block(ref b, 1.8f, NestInset, 0f, 3.2f, 21f, 21.25f, brick, true, "Kitchen back");
            Block(ref b, 5.6f, 8.25f, 0f, 3.2f, 21f, 21.25f, brick, true, "Kitchen back");
            Block(ref b, NestInset, 5.6f, 2.3f, 3.2f, 21f, 21.25f, brick, true, "Over the back door");
            Block(ref b, 1.8f, 8.25f, 3.2f, 3.34f, 17.25f, 21.3f, roof, true, "Kitchen roof");
            Block(ref b, 2.1f, 3f, 0f, 0.92f, 17.6f, 20.6f, steel, true, "Range");
            Block(ref b, 2.1f, 3.1f, 2f, 2.5f, 17.8f, 20.4f, steel, false, "Hood");
            Block(ref b, 6.9f, 7.95f, 0f, 0.92f, 17.6f, 20.2f, steel, true, "Counter");
            // Four pots along the range and four plate stacks along the counter, spaced 0.7 and
            // 0.62 in z.
            for (int i = 0; i < 4; i++)
            {
                Rounded(ref b, 2.55f, 0.92f, 18f + (i * 0.7f), 0.34f, 0.22f, steel, "Pot");
                Rounded(ref b, 7.4f, 0.92f, 17.9f + (i * 0.62f), 0.3f, 0.06f, b.marble, "Plates");
            }

            // Planting: big pots with a leafed square of hedge in them.
            foreach (float x in new[] { -LeftFor - 0.25f, LeftFor + 0.25f })
            {
                Block(ref b, x - 0.3f, x + 0.3f, 0f, 0.5f, 4.8f, EaveZ, pot, true, "Planter");
                Block(ref b, x - 0.26f, x + 0.26f, 0.5f, 0.9f, 4.9f, 8.7f, leaf, false, "Hedge");
            }

            // The last argument differs for each plant, so the four come out with different
            // values.
            SwingLairKit.Plant(b.root, new Vector3(-7.5f, 0f, 9.8f), 1.5f, leaf, pot, 3);
            SwingLairKit.Plant(b.root, new Vector3(7.4f, 0f, LeftFor), 1.5f, leaf, pot, 8);
            SwingLairKit.Plant(b.root, new Vector3(-7.3f, 0f, 16.2f), 2f, leaf, pot, 5);
            SwingLairKit.Plant(b.root, new Vector3(7.3f, 0f, 16.4f), 2f, leaf, pot, 13);

            // A canvas on the back wall.
            SwingLairKit.Canvas(b.root, new Vector3(2.5f, 2f, 16.9f), Vector3.back, 1.3f, 0.9f, SwingLairKit.Art(new Color(0.10f, 0.20f, 0.20f), new Color(0.8f, 0.6f, 0.3f), new Color(0.5f, 0.2f, 0.15f), new Color(0.85f, 0.8f, 0.7f), 21, 192, 128), b.bronze);

            // Two banners hung from the eave, in the side's colours.
            foreach (float x in new[] { -8.1f, 8.1f })
            {
                Block(ref b, x - 0.4f, x + 0.4f, LaneClear, EaveY, 8.86f, 8.9f, this._cloth, false, "Banner");
                Block(ref b, x - 0.4f, x + 0.4f, 2f, 2.14f, 8.84f, 8.86f, this._clothTrim, false, "Banner band");
            }

            // The awning's own under edge.
            Block(ref b, -8.3f, 8.3f, 3.22f, EaveY, EaveZ - 0.04f, EaveZ, this._cloth, false, "Awning edge");

            // The entrance runner, in the side's cloth.
            Block(ref b, -1.2f, LookTurn, 0f, 0.015f, 1.8f, 4.9f, this._cloth, false, "Entrance runner");

            // Light: warm hanging bulbs, and a cool one in the kitchen.
            b.warm = new Color(1f, 0.76f, 0.5f);
            // The third argument is true for the front three pendants and the one at (-3, 14.8),
            // and false for the other two over the bar.
            Pendant(ref b, -5.5f, 11.5f, true);
            Pendant(ref b, 0f, 11.2f, true);
            Pendant(ref b, 5.5f, 11.8f, true);
            Pendant(ref b, -3f, 14.8f, true);
            Pendant(ref b, 0.4f, 14.8f, false);
            Pendant(ref b, -6f, 14.8f, false);
            SwingLairKit.Point(b.root, new Vector3(5f, 2.7f, 19f), new Color(0.85f, 0.93f, 1f), LookTurn, 6f, "Kitchen");

            // The terrace's own light: a lamp at each end, and a warm one over
            // the entrance.
            foreach (float x in new[] { -LeftFor + 0.3f, LeftFor - 0.3f })
            {
                Rounded(ref b, x, 0f, 4.2f, 0.07f, 2.3f, b.bronze, "Terrace lamp post");
                SwingLairKit.Shape(b.root, PrimitiveType.Sphere, new Vector3(x, 2.42f, 4.2f), Vector3.one * 0.34f, b.bulb, default, "Terrace lamp");
                SwingLairKit.Point(b.root, new Vector3(x * 0.8f, 2.6f, 4.6f), b.warm, 1.7f, 9f, "Terrace");
            }

            SwingLairKit.Point(b.root, new Vector3(0f, 2.8f, 6.2f), b.warm, 1.4f, 8f, "Entrance");

            // The walkable floor for the city's box map: the terrace, the room
            // and the kitchen, then the roof.
            float foot = (this._o.y + SlabTop) * U;
            // Floor cells on a 1.25 grid over the terrace, dining room and kitchen. Each cell
            // centre is carried to world space by W, then scaled by U into city units.
            for (float x = -LeftFor; x <= LeftFor; x += 1.25f)
            {
                for (float z = 2.75f; z <= 20.5f; z += 1.25f)
                {
                    // Past the back wall (z > 17), only the kitchen, from about x = 2.5, is floor;
                    // cells to the west of it are skipped.
                    if (z > 17f && x < 2.5f)
                    {
                        continue;
                    }

                    Vector3 f = W(x, 0f, z) * U;
                    // Each cell is registered as a 12.168-square footprint, with the slab-top
                    // height and a value 2 below it.
                    SwingCityBoxes.AddFloor(f.x, f.z, 12.168f, 12.168f, foot, foot - 2f);
                }
            }

            // The roof floor stands RoofTop above the slab. It uses a finer 0.8 grid and U-sized
            // cells over x ±7.9 and z 9.5 to 16.9, lantern opening included.
            float roofFoot = (this._o.y + SlabTop + RoofTop) * U;
            for (float x = -7.9f; x <= 7.91f; x += 0.8f)
            {
                for (float z = 9.5f; z <= 16.91f; z += 0.8f)
                {
                    Vector3 f = W(x, 0f, z) * U;
                    SwingCityBoxes.AddFloor(f.x, f.z, U, U, roofFoot, roofFoot - 1.1492001f);
                }
            }

            // Cached obstacles are invalidated after all floors are added, so later queries see
            // the new set.
            SwingCityBoxes.InvalidateObstacleCache();
            this.DressSet(SwingJobs.SideNow);
            // The set is built switched off; something else has to activate it before it is seen
            // or collides.
            b.root.gameObject.SetActive(false);
            // Warms the skin for the target's look on the current side, ahead of its use.
            SwingCharacterSkin.Warm(TargetLook(SwingJobs.SideNow));
        }

        private readonly SwingJobHands _hands = new SwingJobHands();

        /// <summary>
        /// Guards waiting to be placed. PostGuards removes any it cannot place, so the list holds
        /// only posted guards afterwards.
        /// </summary>
        private readonly System.Collections.Generic.List<SwingJobSniper.Guard> _guards = new System.Collections.Generic.List<SwingJobSniper.Guard>(5);

        /// <summary>The set's cloth, in the colours of the side now playing.</summary>
        private void DressSet(SwingSides.Side side)
        {
            // _cloth is null until BuildSet has run; calling this earlier does nothing.
            if (this._cloth == null)
            {
                return;
            }

            // Shark gets olive with a gold trim, and every other side gets blue with a silver
            // trim. The shared materials are recoloured, not the pieces built from them.
            bool notShark = side != SwingSides.Side.Shark;
            this._cloth.color = notShark ? new Color(0.13f, 0.25f, 0.34f) : new Color(0.25f, 0.29f, 0.18f);
            this._clothTrim.color = notShark ? new Color(0.7f, 0.76f, 0.8f) : new Color(0.8f, 0.68f, 0.3f);
        }

        /// <summary>
        /// Posts every guard: the roof guards on the roof, the car's guard by the
        /// car, and the rest on the lawn, each where the nest can see him and the
        /// fewest eyes in the room are on him. A guard with nowhere to go is dropped.
        /// </summary>
        private void PostGuards()
        {
            if (this._guards.Count == 0)
            {
                return;
            }

            // Transforms moved this frame are pushed to physics first, so the raycasts and capsule
            // checks below see current positions.
            Physics.SyncTransforms();
            this._posted.Clear();
            this.GroundTries();
            // Lawn grounds each try and rejects spots outside the park, in the pond, near the
            // drive, blocked, or overlapping something solid.
            var lawn = new List<Vector3>(this._postTries.Count);
            foreach (Vector3 t in this._postTries)
            {
                Vector3 feet = W(t);
                if (this.Lawn(ref feet, false))
                {
                    lawn.Add(feet);
                }
            }

            var front = new List<Vector3>(4);
            // Car spots exist only once the meet is staged and the car has a root; otherwise front
            // stays empty and post 0 goes straight to the lawn.
            if (this._meetStaged && this._car != null && this._car.root != null)
            {
                Vector3 c = this._car.root.position;
                Vector3 toStand = this._stand - c;
                Vector3 outward = this._car.root.forward;
                toStand.y = 0f;
                outward.y = 0f;
                // Both directions are flattened to the ground. When one is degenerate, -_n or _r
                // stands in.
                toStand = (toStand.sqrMagnitude > 1e-4f) ? toStand.normalized : -this._n;
                outward = (outward.sqrMagnitude > 1e-4f) ? outward.normalized : this._r;
                // Four candidates, behind the car and to its rear side as seen from the stand.
                // Lawn is called with drive true, so these may sit on the drive.
                foreach (Vector3 spot in new[] {
                        c - (toStand * 2.3f),
                        c - (outward * RunPace),
                        c - (toStand * 2.1f) - (outward * 2.5f),
                        c - (toStand * StepsOut)
                    })
                {
                    Vector3 feet = spot;
                    if (this.Lawn(ref feet, true))
                    {
                        front.Add(feet);
                    }
                }
            }

            var unposted = new List<SwingJobSniper.Guard>(1);
            var report = new StringBuilder();
            foreach (SwingJobSniper.Guard g in this._guards)
            {
                // 99 means not placed. Each stage below only runs while some eyes remain, and a
                // later stage must strictly beat the earlier score to move the guard. For example,
                // a roof guard scoring 2 on the roof moves to a lawn spot scoring 0.
                int best = 99;
                if (g.post == 3 || g.post == 4)
                {
                    best = this.OnRoof(g);
                }

                // Only post 0 may stand at the car.
                if (best > 0 && g.post == 0)
                {
                    best = this.Pick(g, front, best, atCar: true);
                }

                if (best > 0)
                {
                    best = this.Pick(g, lawn, best, atCar: false);
                }

                // Still 99 means no roof run, car spot or lawn spot was visible to the nest.
                if (best >= 99)
                {
                    unposted.Add(g);
                    continue;
                }

                // Both ends of a walk are recorded, so Crowded keeps later guards clear of the
                // whole beat.
                this._posted.Add(g.home);
                if (g.walks)
                {
                    this._posted.Add(g.beatTo);
                }

                g.posted = true;
                g.atEnd = false;
                g.waitT = LaneClear;
                report.Append((report.Length > 0) ? "; " : string.Empty).Append(g.post).Append(' ').Append(g.where);
                if (best > 0)
                {
                    report.Append(" (none out of the meet's eyes: ").Append(best).Append(" of them on him)");
                }
            }

            // Unplaced guards are removed only after the loop, since removing from _guards while
            // enumerating it would throw.
            foreach (SwingJobSniper.Guard g in unposted)
            {
                report.Append((report.Length > 0) ? "; " : string.Empty).Append(g.post).Append(" nowhere the nest can see: not posted");
                this._guards.Remove(g);
            }

            Log("the guards round the meet: " + report);
            // Hiring runs only after _guards holds just the posted guards.
            HireGuards();
        }

        /// <summary>
        /// The try the fewest eyes are on, if it beats what the guard has already;
        /// returns the count of eyes on him where he ends up.
        /// </summary>
        private int Pick(SwingJobSniper.Guard g, List<Vector3> tries, int beat, bool atCar)
        {
            // A try replaces the guard's spot only if its eye count is strictly below beat. Ties
            // keep the earlier try, so nearer rows from GroundTries win.
            int pick = -1;
            int low = beat;
            // The search stops once a spot with no eyes on it is found.
            for (int j = 0; j < tries.Count && low > 0; j++)
            {
                // Post 2 keeps 8 clear of every posted spot; any other post keeps 4.
                if (this.Crowded(tries[j], (g.post == 2) ? 8f : 4f))
                {
                    continue;
                }

                int n = this.PostFails(tries[j]);
                if (n < low)
                {
                    low = n;
                    pick = j;
                }
            }

            // When nothing beats the bar, the guard is left untouched and beat is returned.
            if (pick < 0)
            {
                return beat;
            }

            Vector3 f = tries[pick];
            Vector3 local = LocalOf(f);
            g.home = f;
            g.beatTo = f;
            g.walks = false;
            g.onRoof = false;
            // The guard is turned along the line from the set point (0, 0, 9), the front
            // threshold, out to his spot.
            g.yaw = Yaw(f - W(0f, 0f, 9f));
            // Spots with local z below 1.7 are off the front; otherwise the sign of local x picks
            // the west or east side.
            g.where = (atCar ? "at his car" : "on the lawn off the " + ((local.z < 1.7f) ? "front" : (local.x < 0f) ? "west side" : "east side"));
            return low;
        }

        /// <summary>
        /// On the roof: post 3 walks the front or the back of it, whichever run the
        /// nest sees whole; any other roof guard stands at a back corner.
        /// </summary>
        private int OnRoof(SwingJobSniper.Guard g)
        {
            if (g.post == 3)
            {
                // The front run is tried first. A run counts only if the nest sees both ends and
                // the midpoint, and its score is the sum of eyes on those three points.
                for (int side = 0; side < 2; side++)
                {
                    Vector3 endA = W((side == 0) ? RoofWalkA : RoofBackWalkA);
                    Vector3 endB = W((side == 0) ? RoofWalkB : RoofBackWalkB);
                    int eyesA = this.PostFails(endA);
                    int eyesB = this.PostFails(endB);
                    int eyesMid = this.PostFails((endA + endB) * 0.5f);
                    if (eyesA < 99 && eyesB < 99 && eyesMid < 99)
                    {
                        g.home = endA;
                        g.beatTo = endB;
                        g.walks = true;
                        g.onRoof = true;
                        g.yaw = Yaw(endB - endA);
                        g.where = (side == 0) ? "walking the front of the roof" : "walking the back of the roof";
                        return eyesA + eyesB + eyesMid;
                    }
                }

                return 99;
            }

            // (c == 0) == lipEast makes the first corner tried RoofBack[1] when the lip is on the
            // east half of the set, and RoofBack[0] otherwise.
            bool lipEast = LocalOf(this.Lip).x >= 0f;
            int best = 99;
            for (int c = 0; c < 2 && best > 0; c++)
            {
                Vector3 corner = W(RoofBack[c == 0 == lipEast ? 1 : 0]);
                int score = this.PostFails(corner);
                // An unseen corner scores 99 and is skipped, so the corner stays unset unless the
                // nest sees it.
                if (score >= best)
                {
                    continue;
                }

                best = score;
                g.home = corner;
                g.beatTo = corner;
                g.walks = false;
                g.onRoof = true;
                // Back-corner guards are turned half round from the set's yaw.
                g.yaw = this.SetYaw + 180f;
                g.where = "at the roof's back corner";
            }

            return best;
        }

        /// <summary>The lawn spots a guard may be tried at: rows out from either side, and out in front.</summary>
        private void GroundTries()
        {
            this._postTries.Clear();
            // Five offsets, each adding twelve side tries at x = ±(10.6 + c) and five front tries
            // at z = 1.4 - c, for 85 in all. Within each offset the sides come before the front.
            foreach (float c in new[] { 2f, 4.5f, 8f, 12f, 16f })
            {
                foreach (float z in new[] { 1f, 4.5f, 8f, 11.5f, 15f, 18.5f })
                {
                    this._postTries.Add(new Vector3(-10.6f - c, 0f, z));
                    this._postTries.Add(new Vector3(10.6f + c, 0f, z));
                }

                foreach (float x in new[] { -9f, -4.5f, 0f, 4.5f, 9f })
                {
                    this._postTries.Add(new Vector3(x, 0f, 1.4f - c));
                }
            }
        }

        /// <summary>Whether the nest sees a man standing at these feet, chest and head both.</summary>
        private bool NestSees(Vector3 feet)
        {
            Vector3 eye = this.Lip + (Vector3.up * EyeUp);
            // Chest height 1.3 and head height 1.68 must both pass Seen from EyeUp above the lip.
            return Seen(eye, feet + (Vector3.up * 1.3f)) && Seen(eye, feet + (Vector3.up * 1.68f));
        }

        /// <summary>How far the point is from the drive's loop, on the ground plane.</summary>
        private float FromDrive(Vector3 p)
        {
            float best = float.MaxValue;
            var at = new Vector2(p.x, p.z);
            // The loop is closed: the last point joins back to the first through the modulo.
            for (int i = 0; i < this._loop.Count; i++)
            {
                Vector2 a = this._loop[i];
                Vector2 run = this._loop[(i + 1) % this._loop.Count] - a;
                // t projects the point onto the segment and is clamped to its ends. A zero-length
                // segment uses its start. For example, a = (0, 0), next = (4, 0), point (1, 3)
                // gives t = 0.25 and distance 3.
                float t = (run.sqrMagnitude > 1e-6f) ? Mathf.Clamp01(Vector2.Dot(at - a, run) / run.sqrMagnitude) : 0f;
                best = Mathf.Min(best, (a + (run * t) - at).sqrMagnitude);
            }

            // Squared distances are compared and the root is taken once. An empty loop returns the
            // root of float.MaxValue, so no spot counts as near the drive.
            return Mathf.Sqrt(best);
        }

        /// <summary>
        /// Whether a man can stand here: inside the park, out of the pond, off the
        /// drive unless asked for, clear of walk blockers and of anything solid. Sets
        /// the feet on the ground.
        /// </summary>
        private bool Lawn(ref Vector3 feet, bool drive)
        {
            // Spots must sit at least 2 inside every edge of the park bounds.
            if (feet.x < this._park.min.x + 2f || feet.x > this._park.max.x - 2f || feet.z < this._park.min.z + 2f || feet.z > this._park.max.z - 2f)
            {
                return false;
            }

            if (SwingCentralPark.IsInPond(feet.x * U, feet.z * U))
            {
                return false;
            }

            if (!drive && this.FromDrive(feet) < DriveClear)
            {
                return false;
            }

            // Ground height is sampled in city units and stored back in set units. feet.y changes
            // even if a later check rejects the spot.
            feet.y = SwingCityBoxes.GroundHeightAt(feet.x * U, feet.z * U, (this._o.y + 2f) * U) / U;
            if (SwingWalkBlockers.Blocked(feet.x * U, feet.z * U, feet.y * U, 4f, false))
            {
                return false;
            }

            // A 0.4-radius capsule from 0.65 up to LaneClear must touch no collider; triggers are
            // ignored.
            return !Physics.CheckCapsule(feet + (Vector3.up * 0.65f), feet + (Vector3.up * LaneClear), 0.4f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// How many of the room's eyes are on a guard standing here; 99 if the nest
        /// cannot see him at all.
        /// </summary>
        private int PostFails(Vector3 feet)
        {
            if (!this.NestSees(feet))
            {
                return 99;
            }

            // Each living diner can add up to four: seated chest sight, sight of the low point,
            // the family lane, and the look-round check.
            int fails = 0;
            Vector3 away = feet - this.Lip;
            away.y = 0f;
            // The second low point is pushed LookTurn further from the lip along the flat line
            // from it, with _n used when the guard stands right below the lip.
            away = (away.sqrMagnitude > 0.0001f) ? away.normalized : this._n;
            Vector3 chest = feet + (Vector3.up * 1.3f);
            Vector3 low = feet + (Vector3.up * 0.4f);
            Vector3 lowOut = low + (away * LookTurn);
            foreach (SwingJobSniper.Diner diner in this._diners)
            {
                // Missing or downed diners add nothing.
                if (diner.a == null || diner.a.Down)
                {
                    continue;
                }

                Vector3 eye = EyesOf(diner);
                float yaw = diner.a.Yaw;
                if (diner.seated && Sight(eye, yaw, chest, 15f))
                {
                    fails++;
                }

                if (Sight(eye, yaw, low, QuickSees) || Sight(eye, yaw, lowOut, QuickSees))
                {
                    fails++;
                }

                if (diner.family)
                {
                    // A family diner also watches a lane 90° off the set's yaw, on the side given
                    // by comparing _planFamLane with the diner's local x.
                    float lane = this.SetYaw + ((this._planFamLane >= LocalOf(diner.floorFeet).x) ? 90f : -90f);
                    if (Sight(eye, lane, low, QuickSees) || Sight(eye, lane, lowOut, QuickSees))
                    {
                        fails++;
                    }
                }

                if (diner.him && (LooksRoundAt(eye, low) || LooksRoundAt(eye, lowOut)))
                {
                    fails++;
                }
            }

            return fails;
        }

        /// <summary>Whether a guard is already posted closer than this to the spot.</summary>
        private bool Crowded(Vector3 p, float apart)
        {
            foreach (Vector3 q in this._posted)
            {
                // Uses Flat and a strict less-than; an empty _posted is never crowded.
                if (Flat(q - p) < apart)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
