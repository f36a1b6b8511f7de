/*
 * Holds the fixed placement tables, small nested record types and geometry helpers for the
 * SwingJobSniper behaviour, plus a separate component that hands a capped per-frame delta to a
 * subscriber. The furniture helpers take a RoomKit by ref and place primitives under its root
 * through SwingLairKit, with DiningTable and Pendant built from the Block and Rounded wrappers.
 * Waypoint appends to the instance's _route and _along lists together, so each _along entry is the
 * running Flat distance up to the matching route point.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

namespace Swing.UnityPort
{
    public sealed partial class SwingJobSniper : MonoBehaviour
    {
        private static readonly float[] Sides = { 1f, -1f };
        private static readonly Vector3[] BarSpots =
        {
            new(-1.03f, 0f, 13.55f), new(0.13f, 0f, 13.55f), new(1.10f, 0f, 13.60f), // FILM:Restaurant bar
        };
        private static readonly Vector3[] BackWay = // FILM:Restaurant back way
        {
            new(4.3f, 0, 16.4f), new(4.3f, 0, 18.3f), new(5.0f, 0, 20.3f), new(5.0f, 0, 22.9f),
        };
        private static readonly float[] Lanes = { 0f, 5.6f }; // CONFIG:Restaurant layout

        private static readonly string[] MeetNames =
        { "his company", "a man at a table", "his company", "a man at a table",
          "his company", "the father", "the mother", "the son" };

        private static readonly Vector3[] TerraceMarks =
        {
            new(-9, 0, 3.6f), new(9, 0, 3.6f), new(-5, 0, 7.5f), new(-3.5f, 0, 5.5f),
            new(4.5f, 0, 5.5f), new(0.5f, 0, 5.5f),
        };
        private static readonly Vector3 TableMark = new(0.2f, 0, 6.3f);

        private static readonly Vector3[] Tables =
        {
            new(-6.6f, 1, 11.2f), new(-3.4f, 1, 11.6f), new(-3.2f, 1, 13.0f), // FILM:Restaurant
            new(6.2f, 1, 12.3f), new(5.4f, 1, 14.8f), new(1.9f, 1, 7.6f),
            new(-8.2f, 0, 7.8f), new(7.4f, 1, 7.7f), new(-1.9f, 0, 7.9f),
        };
        private static readonly Vector3[] Preferred = { new(0, -45, -14), new(-4, -30, -14), new(-10, -5, -14) };
        /// <summary>
        /// Preallocated result buffers of 48 colliders and 24 raycast hits; being static, they are
        /// shared by every instance.
        /// </summary>
        private static readonly Collider[] _over = new Collider[48];
        private static readonly RaycastHit[] _line = new RaycastHit[24];

        private struct Nest { public Vector3 at, facing, foot; public float score; }

        private sealed class Finds { public Diner d; public Guard g; public Vector3 body; public float at; public bool turned; }

        /// <summary>
        /// Off is the first member, so a Phase field that is never assigned reads as Off.
        /// </summary>
        private enum Phase { Off, Film, Resume, Guards, Meet, Arrive, Out, Table, Bolt, Flee, OnFoot, Passed, Failed }

        private struct Round { public float due, flight; public Vector3 eye, dir; public int downs; }

        private sealed class Guard
        {
            public SwingOpponent o;
            public int post;
            public float seenT;
            public float waitT;
            public float yaw;
            public Guard witness;
            public string where = "";
            public bool watched, noticed, atEnd, down, calm;
            public Vector3 home, beatTo;
            public bool posted, walks;
            public bool onRoof;
        }
        private sealed class Diner
        {
            public SwingActor a;
            public SwingStoreFire.Puppet seat;
            public Vector3 floorFeet;
            public float side;
            /// <summary>
            /// Starts at -1, which is not a valid index into Tables.
            /// </summary>
            public int table = -1;
            public bool him, family, wrongMan, woman, seated, sunk, leaving, gone;
            public Vector3 end;
        }

        /// <summary>What the restaurant builders share: the parent transform, the materials and the lamp colour.</summary>
        private struct RoomKit
        {
            public Transform root;
            public Material bronze, linen, walnut, marble, brass, bulb;
            public Color warm;
        }

        private static readonly Vector3 RoofWalkA = new(-5.4f, 3.82f, 10.30f); // FILM:Restaurant
        private static readonly Vector3 RoofWalkB = new(5.4f, 3.82f, 10.30f);
        private static readonly Vector3 RoofBackWalkA = new(-5.4f, 3.82f, 16.40f);
        private static readonly Vector3 RoofBackWalkB = new(5.4f, 3.82f, 16.40f);
        private static readonly Vector3[] RoofBack = { new(-7.3f, 3.82f, 15.9f), new(7.3f, 3.82f, 15.9f) };

        /// <summary>Adds a point unless it lies on top of the last one, keeping the running
        /// distance along the route in step.</summary>
        private void Waypoint(Vector3 p)
        {
            if (_route.Count > 0)
            {
                float d = Flat(p - _route[_route.Count - 1]);
                // Points closer than 0.05 return before either list changes, so _route and _along
                // always grow together. For example, if the last entry has an along of 3.0, a
                // point 2.0 away gets 5.0, while a point 0.03 away is ignored.
                if (d < 0.05f) return;
                _along.Add(_along[_along.Count - 1] + d);
            }
            else _along.Add(0f);
            _route.Add(p);
        }

        /// <summary>
        /// Both wrappers take the kit by ref so the struct is not copied on each of the many calls.
        /// They parent every part to k.root.
        /// </summary>
        private static Transform Block(ref RoomKit k, float x0, float x1, float y0, float y1, float z0, float z1, Material m, bool solid = true, string name = "Part")
            => SwingLairKit.Span(k.root, x0, x1, y0, y1, z0, z1, m, solid, name);

        /// <summary>
        /// Unity's cylinder primitive is two units tall, so a y scale of tall*0.5 gives a height of
        /// tall, and raising the centre by half of that puts the base at y. For example, tall 0.04
        /// spans y to y+0.04.
        /// </summary>
        private static void Rounded(ref RoomKit k, float x, float y, float z, float dia, float tall, Material m, string name = "Round")
            => SwingLairKit.Shape(k.root, PrimitiveType.Cylinder, new Vector3(x, y + tall * 0.5f, z), new Vector3(dia, tall * 0.5f, dia), m, default, name);

        /// <summary>One dining table: bronze post and foot, linen top, a chair and plate on
        /// either side, and a candle when asked for.</summary>
        private static void DiningTable(ref RoomKit k, float x, float z, bool candle)
        {
            Rounded(ref k, x, 0f, z, 0.09f, ChairOut, k.bronze, "Table post");
            Rounded(ref k, x, 0f, z, 0.46f, 0.04f, k.bronze, "Table foot");
            // The top starts at height ChairOut, where the post ends, so it rests on the post.
            Rounded(ref k, x, ChairOut, z, 1f, 0.05f, k.linen, "Table");
            foreach (float s in new[] { -1f, 1f })
            {
                // s is -1 and then 1, so each chair and plate is mirrored to the left and right of
                // the table along x.
                float cx = x + s * ChairOut;
                Block(ref k, cx - 0.21f, cx + 0.21f, 0.43f, SeatTop, z - 0.21f, z + 0.21f, k.walnut, false, "Seat");
                // The back sits 0.18 further out on the chair's own side, is 0.05 thick, and rises
                // from the seat top to 0.92.
                Block(ref k, cx + s * 0.18f - 0.025f, cx + s * 0.18f + 0.025f, SeatTop, 0.92f, z - 0.2f, z + 0.2f, k.walnut, false, "Chair back");
                // Each chair gets two leg bars, centred 0.17 either side of the table's z.
                foreach (float h in new[] { -0.17f, 0.17f })
                    Block(ref k, cx - 0.18f, cx + 0.18f, 0f, 0.43f, z + h - 0.02f, z + h + 0.02f, k.bronze, false, "Chair legs");
                Rounded(ref k, x + s * 0.28f, 0.77f, z, 0.26f, 0.015f, k.marble, "Plate");
            }
            // Without a candle the table is finished here.
            if (!candle) return;
            Rounded(ref k, x, 0.77f, z + 0.2f, 0.07f, 0.1f, k.brass, "Candle");
            Rounded(ref k, x, 0.87f, z + 0.2f, 0.035f, 0.04f, k.bulb, "Flame");
        }

        /// <summary>A hanging lamp on its cord, optionally lit.</summary>
        private static void Pendant(ref RoomKit k, float x, float z, bool light)
        {
            Block(ref k, x - 0.012f, x + 0.012f, 2.75f, 3.7f, z - 0.012f, z + 0.012f, k.bronze, false, "Cord");
            // The 0.3 bulb centred at 2.68 spans roughly 2.53 to 2.83, overlapping the cord's
            // lower end at 2.75 so that the two meet.
            SwingLairKit.Shape(k.root, PrimitiveType.Sphere, new Vector3(x, 2.68f, z), Vector3.one * 0.3f, k.bulb, default, "Pendant");
            // The light is placed at 2.5, just below the bulb.
            if (light) SwingLairKit.Point(k.root, new Vector3(x, 2.5f, z), k.warm, LaneClear, 7.5f, "Pendant");
        }
    }

    /// <summary>Forwards each frame's delta, capped at 0.1s, to whoever subscribes to
    /// <see cref="tick"/>.</summary>
    [DefaultExecutionOrder(72)]
    public sealed class SwingJobSniperSeats : MonoBehaviour
    {
        public Action<float> tick;
        /// <summary>
        /// Capping means a 0.5 s frame hitch is delivered as 0.1, and a zero delta, as when
        /// Time.timeScale is 0, skips the call. An execution order of 72 runs this LateUpdate after
        /// scripts left at the default order of 0.
        /// </summary>
        void LateUpdate() { float dt = Mathf.Min(Time.deltaTime, 0.1f); if (dt > 0f) tick?.Invoke(dt); }
    }
}
