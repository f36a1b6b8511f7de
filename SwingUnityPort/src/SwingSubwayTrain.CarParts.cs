using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Swing.UnityPort
{
    public sealed partial class SwingSubwayTrain : MonoBehaviour
    {
        // Door centres along a car and the leaf size, as the station builder lays them out.
        private const float DoorZ = 19f;
        private const float LeafLen = 13.8f;
        // Half the running-rail gauge in build units (1.435 m at 6.76 units a metre, chosen).
        private const float GaugeHalf = 4.85f;

        /// <summary>Sway springs, poses, joint counters and strap pendulums for n cars;
        /// kept when the count is unchanged, so a rebuild does not reset a running train.</summary>
        static void EnsureSway(int n)
        {
            if (n <= 0 || (_pitch != null && _pitch.Length == n)) return;
            _pitch = new Spring[n]; _surge = new Spring[n]; _roll = new Spring[n]; _bounce = new Spring[n];
            _swayWas = new Pose[n]; _swayNow = new Pose[n];
            for (int i = 0; i < n; i++) _swayWas[i] = _swayNow[i] = Pose.identity;
            _jointAt = new int[n, 2];
            int straps = 4 * StrapsPerBar;
            _strapA = Jag(n, straps); _strapAV = Jag(n, straps); _strapAWas = Jag(n, straps);
            _strapB = Jag(n, straps); _strapBV = Jag(n, straps); _strapBWas = Jag(n, straps);
            _strapLen = Jag(n, straps);
            // Pendulum length in metres: the strap hangs 2.86 units to its grip (StrapMesh),
            // each a little longer than the last so they do not swing in step.
            for (int i = 0; i < n; i++)
                for (int k = 0; k < straps; k++) _strapLen[i][k] = (2.86f + 0.04f * (k % StrapsPerBar)) / U;
            _swayKnown = false;
        }

        static float[][] Jag(int n, int m)
        {
            float[][] a = new float[n][];
            for (int i = 0; i < n; i++) a[i] = new float[m];
            return a;
        }

        /// <summary>One seat place centred on <paramref name="at"/>: a cushion depth deep
        /// across the car, its back against the wall on <paramref name="side"/>, pw long.</summary>
        static void Place(Kit3 k, Vector3 at, int side, float pw, float depth, bool yellow)
        {
            int face = yellow ? Sw.SeatYellow : Sw.SeatOrange, edge = yellow ? Sw.SeatYellowEdge : Sw.SeatOrangeEdge;
            float w = pw - 0.12f;   // a thin seam between neighbouring places (chosen)
            float cushion = depth - SeatBack;
            k.Box(at + new Vector3(-side * (depth - cushion) * 0.5f, SeatTop - 0.35f, 0f), new Vector3(cushion, 0.7f, w), face);
            k.Box(at + new Vector3(-side * (depth * 0.5f - 0.1f), SeatTop - 0.55f, 0f), new Vector3(0.2f, 0.6f, w), edge);
            k.Box(at + new Vector3(side * (depth - SeatBack) * 0.5f, (SeatTop + BackTop) * 0.5f, 0f),
                new Vector3(SeatBack, BackTop - SeatTop, w), face);
            k.Box(at + new Vector3(0f, (SeatTop - 0.7f) * 0.5f, 0f), new Vector3(depth - 0.4f, SeatTop - 0.7f, w - 0.6f), Sw.SteelDark);
        }

        /// <summary>The plain parts of one sliding leaf at (side·x, z), in car units: the
        /// panel under and over its window and the stiles beside it. The window sits 1.7
        /// toward the way the leaf opens, as built.</summary>
        static void LeafPanels(Kit3 k, float side, float x, float z, int sign)
        {
            float px = side * x, z0 = z - LeafLen * 0.5f, z1 = z + LeafLen * 0.5f;
            float g0 = z + sign * 1.7f - 4.75f, g1 = z + sign * 1.7f + 4.75f;
            k.Box(new Vector3(px, 2.5f, z), new Vector3(2.15f, 5f, LeafLen), Sw.SteelHi);
            k.Box(new Vector3(px, 15.2f, z), new Vector3(2.15f, 4.4f, LeafLen), Sw.SteelHi);
            if (g0 - z0 > 0.05f) k.Box(new Vector3(px, 9.2f, (z0 + g0) * 0.5f), new Vector3(2.15f, 8.4f, g0 - z0), Sw.SteelMid);
            if (z1 - g1 > 0.05f) k.Box(new Vector3(px, 9.2f, (g1 + z1) * 0.5f), new Vector3(2.15f, 8.4f, z1 - g1), Sw.SteelMid);
            // The rubber nose on the edge that meets the other leaf.
            float nose = sign < 0 ? z1 : z0;
            k.Box(new Vector3(px, 8.7f, nose), new Vector3(1.2f, 17.4f, 0.4f), Sw.Rubber);
        }

        /// <summary>Under the floor: the underframe, two trucks with their wheels and the
        /// contact shoes on the third-rail side, whose points are kept on the car for sparks.</summary>
        static void Under(Kit3 k, SwingStationSpec.Train t, Car c, Vector3 o, float half, float L)
        {
            k.Box(new Vector3(0f, -2.2f, 0f), new Vector3(2f * half - 3f, 1.6f, L - 8f), Sw.Underframe);
            k.Box(new Vector3(0f, -3.6f, 0f), new Vector3(2f * half - 6f, 1.2f, L - 2f * TruckZ - 12f), Sw.Underframe);
            var shoes = new List<Vector3>(4);
            for (int e = -1; e <= 1; e += 2)
            {
                float tz = e * TruckZ, wy = RailTop + WheelR;
                k.Box(new Vector3(0f, wy, tz), new Vector3(2f * GaugeHalf + 1.4f, 1.3f, WheelBase + 4f), Sw.TruckDark);
                k.Box(new Vector3(0f, wy + 1.4f, tz), new Vector3(2f * GaugeHalf - 1f, 1.2f, 3f), Sw.TruckMid);
                for (int a = -1; a <= 1; a += 2)
                {
                    float az = tz + a * WheelBase * 0.5f;
                    for (int s = -1; s <= 1; s += 2)
                        k.Prism(new Vector3(s * (GaugeHalf - 0.35f), wy, az), new Vector3(s * (GaugeHalf + 0.35f), wy, az), WheelR, 10, Sw.Wheel, true);
                    k.Prism(new Vector3(-GaugeHalf, wy, az), new Vector3(GaugeHalf, wy, az), 0.45f, 6, Sw.TruckMid, false);
                    Vector3 shoe = new Vector3(ThirdX, ThirdTop + 0.25f, az);
                    k.Box(shoe, new Vector3(1.6f, 0.5f, 2.2f), Sw.TruckMid);
                    shoes.Add((o + shoe) / U);
                }
            }
            c.shoes = shoes.ToArray();
        }

        /// <summary>The inside of a car: floor, ceiling with its lamp runs, the seat
        /// places, poles and grab bars, maps and ads over the windows, the lamps over the
        /// doors, and the end walls that have no gangway or cab.</summary>
        static void Inside(Kit3 k, Kit3 lamps, Kit3 door, SwingStationSpec.Train t, int i,
            int cab, bool gangway, float half, float partW, float CL, float CH)
        {
            float len = CL * 0.5f;
            k.FloorTile(new Vector3(-partW, 0.02f, -len), new Vector3(partW, 0f, len), Atlas.Floor);
            k.Box(new Vector3(0f, CH - 0.6f, 0f), new Vector3(2f * partW, 0.3f, CL), Sw.Ceiling);
            for (int s = -1; s <= 1; s += 2)
                lamps.Box(new Vector3(s * 3.2f, CH - 0.9f, 0f), new Vector3(1.2f, 0.3f, CL - 8f), Sw.Fluor);

            // Seats at every place on both sides.
            Places(_placeZ);
            float front = SeatFront(t);
            for (int side = -1; side <= 1; side += 2)
                for (int p = 0; p < _placeZ.Count; p++)
                {
                    float pw = p < 2 * BayPlaces ? 3.4285715f : PierZ;
                    Place(k, new Vector3(side * (front + partW) * 0.5f, 0f, _placeZ[p]), side, pw, partW - front, Yellow(side, p));
                }

            for (int side = -1; side <= 1; side += 2)
            {
                // Grab bars over each bay, held by the end poles.
                for (int e = -1; e <= 1; e += 2)
                {
                    float a = e * BayZ0, b = e * BayZ1;
                    k.Prism(new Vector3(side * BarX, BarY, a), new Vector3(side * BarX, BarY, b), PoleR, 6, Sw.Chrome, false);
                    foreach (float pz in new[] { a - e * 0.6f, b })
                    {
                        k.Prism(new Vector3(side * BarX, 0f, pz), new Vector3(side * BarX, CH - 0.7f, pz), PoleR, 6, Sw.Chrome, false);
                        k.Box(new Vector3(side * BarX, 0.15f, pz), new Vector3(0.8f, 0.3f, 0.8f), Sw.PoleFoot);
                    }
                    // The route map over one bay and an ad over the other.
                    Vector3 inward = new Vector3(-side, 0f, 0f);
                    Vector3 at = new Vector3(side * (partW - 0.05f), 16.2f, (a + b) * 0.5f);
                    if (e > 0) k.Card(at, inward, Vector3.up, 11f, 1.1f, side > 0 ? Atlas.MapSouthNorth : Atlas.MapNorthSouth);
                    else k.Card(at, inward, Vector3.up, 4.4f, 2.2f, Atlas.Ad(i * 4 + (side > 0 ? 1 : 0)));
                }
                // The pier pole at the car's middle.
                k.Prism(new Vector3(side * BarX, 0f, 0f), new Vector3(side * BarX, CH - 0.7f, 0f), PoleR, 6, Sw.Chrome, false);
                // Lamps over the doors, lit while the doors are open.
                for (int d = -1; d <= 1; d += 2)
                    door.Box(new Vector3(side * (partW - 0.3f), CH - 1.6f, d * DoorZ), new Vector3(0.6f, 0.6f, 4f), Sw.DoorLamp);
            }

            // End walls: the -z end is open to the car before, the +z end to the next; a cab end
            // is closed by the bonnet's bulkhead.
            for (int e = -1; e <= 1; e += 2)
            {
                bool open = e > 0 ? gangway : i > 0;
                float ez = e * (len - 0.3f);
                if (cab == e) k.Box(new Vector3(0f, CH * 0.5f, ez), new Vector3(2f * partW, CH, 0.6f), Sw.EndCap);
                else if (!open) k.Box(new Vector3(0f, CH * 0.5f, ez), new Vector3(2f * partW, CH, 0.6f), Sw.SteelMid);
                else
                    for (int s = -1; s <= 1; s += 2)
                        k.Box(new Vector3(s * (partW - 1.5f), CH * 0.5f, ez), new Vector3(3f, CH, 0.6f), Sw.SteelMid);
            }
        }

        /// <summary>The cab end of a first or last car: the bulkhead with its windscreen and
        /// destination sign, the head and marker lamps, the coupler and anticlimber.</summary>
        static void Bonnet(Kit3 k, Kit3 lamps, SwingStationSpec.Train t, int i, int cab,
            float half, float CL, float CH)
        {
            float ez = cab * CL * 0.5f;
            Vector3 fwd = new Vector3(0f, 0f, cab);
            k.Box(new Vector3(0f, CH * 0.5f - 1.5f, ez + cab * 0.4f), new Vector3(2f * half, CH + 3f, 0.8f), Sw.EndCap);
            for (int s = -1; s <= 1; s += 2)
                k.Box(new Vector3(s * half * 0.5f, 13.5f, ez + cab * 0.85f), new Vector3(half * 0.8f, 6.5f, 0.1f), Sw.DarkGlass);
            lamps.Dest(new Vector3(0f, CH - 2.2f, ez + cab * 0.9f), fwd, half * 0.5f, 0.8f);
            for (int s = -1; s <= 1; s += 2)
            {
                // Head lamp leading, red marker trailing; a smaller marker beside it.
                lamps.Lamp(new Vector3(s * (half - 3f), 3.2f, ez + cab * 0.9f), new Vector3(1.6f, 1.2f, 0.3f), cab, Sw.Head, Sw.MarkerRed);
                lamps.Lamp(new Vector3(s * (half - 1.4f), CH - 1.6f, ez + cab * 0.9f), new Vector3(0.8f, 0.8f, 0.3f), cab, Sw.MarkerWhite, Sw.MarkerAmber);
            }
            k.Box(new Vector3(0f, 0.4f, ez + cab * 1.2f), new Vector3(2f * half - 2f, 1f, 1.4f), Sw.SteelDark);
            k.Box(new Vector3(0f, -2.4f, ez + cab * 2.2f), new Vector3(2f, 1.4f, 3.6f), Sw.Coupler);
        }

        /// <summary>The track through the station and out to where the train turns: two
        /// running rails, the third rail under its board on insulators, and the tunnel lamps
        /// past the hall ends. Built beside the rig root, so it stays put as the train runs.</summary>
        static void DressBore(Rig r, SwingStationSpec.Hull h)
        {
            if (r == null || !r.root || h == null) return;
            Transform bore = new GameObject("Bore").transform;
            bore.SetParent(r.root.parent, false);
            bore.localPosition = r.root.localPosition;
            bore.localRotation = r.root.localRotation;
            Vector3 o = new Vector3(r.origin.x, r.origin.y + h.floorY, r.origin.z);
            Kit3 track = new Kit3(o), lamps = new Kit3(o);
            float zEnd = r.runOut + r.halfLen + TunnelLampEvery;
            for (int s = -1; s <= 1; s += 2)
                track.Box(new Vector3(s * GaugeHalf, RailTop - 0.45f, 0f), new Vector3(0.6f, 0.9f, 2f * zEnd), Sw.SteelMid);
            track.Box(new Vector3(ThirdX, ThirdTop - 0.4f, 0f), new Vector3(0.8f, 0.8f, 2f * zEnd), Sw.ThirdRail);
            track.Box(new Vector3(ThirdX, BoardY, 0f), new Vector3(2.4f, 0.25f, 2f * zEnd), Sw.Board);
            for (float z = -zEnd + 10f; z < zEnd; z += 20f)
                track.Box(new Vector3(ThirdX, (RailTop - 1f + ThirdTop - 0.8f) * 0.5f, z), new Vector3(0.7f, ThirdTop - 0.8f - RailTop + 1f, 0.7f), Sw.Insulator);
            // Sleepers under the rails, down to the bed 11 below the car floor (as the station lays it).
            for (float z = -zEnd + 2.5f; z < zEnd; z += 5f)
                track.Box(new Vector3(0f, (RailTop - 0.9f - 11f) * 0.5f, z), new Vector3(2f * GaugeHalf + 4f, RailTop - 0.9f + 11f, 1.6f), Sw.Underframe);
            // The lamps hang on the tunnel walls, which stand 10 beyond the platform edge line.
            SwingStationSpec spec = SwingSubway.Spec;
            float wall = (spec != null && spec.train != null ? spec.train.trackHalf + 10f : r.halfWide + 3f) - 0.3f;
            for (int e = -1; e <= 1; e += 2)
                for (float z = r.hallHalfD + TunnelLampEvery * 0.5f; z < zEnd; z += TunnelLampEvery)
                    for (int s = -1; s <= 1; s += 2)
                        lamps.Box(new Vector3(s * wall, TunnelLampY, e * z), new Vector3(0.5f, 0.8f, 1.6f), Sw.TunnelLamp);
            Draw(bore, "Track", track.Build("BoreTrack", false), _trim, ShadowCastingMode.Off);
            Draw(bore, "TunnelLamps", lamps.Build("BoreLamps", false), _lit, ShadowCastingMode.Off);
        }

        internal sealed partial class Kit3
        {
            /// <summary>The mesh's UVs with the direction-dependent parts set for a train
            /// running toward <paramref name="sign"/>: lamps at the leading cab show their lead
            /// cell, the rest their trail cell, and destination signs read uptown or downtown.</summary>
            public Vector2[] UvFor(int sign)
            {
                Vector2[] uv = _uv.ToArray();
                foreach (var (b, n, cab, lead, trail, dest) in _dir)
                {
                    if (dest)
                    {
                        Rect r = sign >= 0 ? Atlas.Uptown : Atlas.Downtown;
                        for (int q = b; q + 3 < b + n; q += 4)
                        {
                            uv[q] = new Vector2(r.xMin, r.yMin); uv[q + 1] = new Vector2(r.xMax, r.yMin);
                            uv[q + 2] = new Vector2(r.xMax, r.yMax); uv[q + 3] = new Vector2(r.xMin, r.yMax);
                        }
                        continue;
                    }
                    Vector2 u = Sw.Uv(cab == 0 || cab == sign ? lead : trail);
                    for (int v = b; v < b + n; v++) uv[v] = u;
                }
                return uv;
            }
        }
    }
}
