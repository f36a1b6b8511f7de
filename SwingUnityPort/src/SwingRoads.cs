using UnityEngine;

namespace Swing.UnityPort
{
    /// <summary>
    /// The street grid's rules, in source units: street centre lines sit half a cell off the
    /// block centres; each street has lanes each way and a parking lane at each kerb. Traffic
    /// keeps right: heading +z it drives on the +x side, heading +x on the -z side.
    /// </summary>
    public static class SwingRoads
    {
        /// <summary>Width of the parking lane at each kerb, and the least width of a lane.</summary>
        private const float ParkW = 20f, LaneMin = 24f;

        /// <summary>The nearest lane to a point: its axis, travel sign, index, cross
        /// coordinate, the point's position along it and its distance across to it.</summary>
        public struct Lane
        {
            public bool valid;
            public bool alongZ;
            public float dir;
            public int laneIdx;
            public float lane;
            public float pos;
            public float dist;
        }

        private static float Cell(bool alongZ) => alongZ ? SwingCityBoxes.CellX : SwingCityBoxes.CellZ;

        /// <summary>Half the kerb-to-kerb width of a street running along z (or along x).</summary>
        public static float HalfWidth(bool alongZ)
            => 0.5f * (alongZ ? SwingCityBoxes.CellX - SwingCityBoxes.SidewalkX : SwingCityBoxes.CellZ - SwingCityBoxes.SidewalkZ);

        /// <summary>From the centre line to the outer edge of one direction's driving lanes.</summary>
        public static float DriveHalf(bool alongZ) => Mathf.Max(LaneMin, HalfWidth(alongZ) - ParkW);

        /// <summary>A car on this street crosses the other axis' street at a junction.</summary>
        public static float JunctionHalf(bool alongZ) => HalfWidth(!alongZ);

        public static int LaneCount(bool alongZ) => Mathf.Max(1, Mathf.FloorToInt(DriveHalf(alongZ) / LaneMin));

        /// <summary>The side of the centre line a car heading +1 keeps to.</summary>
        public static float LaneSide(bool alongZ) => alongZ ? 1f : -1f;

        /// <summary>Distance from the centre line to lane idx's centre; lane 0 is the inner one.</summary>
        public static float LaneCentre(bool alongZ, int idx)
        {
            int n = LaneCount(alongZ);
            return (Mathf.Clamp(idx, 0, n - 1) + 0.5f) * DriveHalf(alongZ) / n;
        }

        public static float ParkCentre(bool alongZ) => DriveHalf(alongZ) + 0.5f * (HalfWidth(alongZ) - DriveHalf(alongZ));

        /// <summary>Cross coordinate of lane idx for traffic heading dir on the street centred at centre.</summary>
        public static float LaneAt(bool alongZ, float centre, float dir, int idx)
            => centre + LaneSide(alongZ) * Mathf.Sign(dir) * LaneCentre(alongZ, idx);

        public static float ParkAt(bool alongZ, float centre, float dir)
            => centre + LaneSide(alongZ) * Mathf.Sign(dir) * ParkCentre(alongZ);

        /// <summary>The centre line of the street nearest to the cross coordinate.</summary>
        public static float CentreLine(bool alongZ, float across)
        {
            float cell = Cell(alongZ);
            return (Mathf.Round(across / cell - 0.5f) + 0.5f) * cell;
        }

        /// <summary>On ground, city or island, and out of the park's pond.</summary>
        public static bool Dry(float x, float z) => SwingShoreline.IsLand(x, z) && !SwingCentralPark.IsInPond(x, z);

        public static bool LaneDry(bool alongZ, float lane, float from, float to)
        {
            int steps = Mathf.Max(1, Mathf.CeilToInt(Mathf.Abs(to - from) / 20f));
            for (int i = 0; i <= steps; i++)
            {
                float a = Mathf.Lerp(from, to, i / (float)steps);
                if (!Dry(alongZ ? lane : a, alongZ ? a : lane)) return false;
            }
            return true;
        }

        /// <summary>A car's footprint (half length along the street, half width across) is all on dry ground.</summary>
        public static bool OnLand(float x, float z, bool alongZ, float halfL, float halfW)
        {
            float hx = alongZ ? halfW : halfL, hz = alongZ ? halfL : halfW;
            return Dry(x, z) && Dry(x - hx, z - hz) && Dry(x + hx, z - hz) && Dry(x - hx, z + hz) && Dry(x + hx, z + hz);
        }

        /// <summary>Within Broadway's strip, widened by margin.</summary>
        public static bool OnBroadwayStreet(float x, float z, float margin)
        {
            var p = new Vector2(x, z);
            float s = SwingBroadwayJoins.AlongOf(p);
            return s >= SwingBroadwayJoins.S0 - margin && s <= SwingBroadwayJoins.S1 + margin
                && Mathf.Abs(SwingBroadwayJoins.PerpOf(p)) <= SwingBroadwayJoins.Half + margin;
        }

        /// <summary>
        /// A vehicle may be here: the point lies on a grid street and it and the points pad away
        /// on each axis are city land, off the park, the islands, the warehouses and the apartments.
        /// </summary>
        public static bool RoadAllowed(float x, float z, float pad = 0f)
        {
            bool onStreet = Mathf.Abs(x - CentreLine(true, x)) <= HalfWidth(true)
                || Mathf.Abs(z - CentreLine(false, z)) <= HalfWidth(false);
            if (!onStreet || !SwingShoreline.IsCityLand(x, z)) return false;
            if (pad > 0f && (!SwingShoreline.IsCityLand(x + pad, z) || !SwingShoreline.IsCityLand(x - pad, z)
                || !SwingShoreline.IsCityLand(x, z + pad) || !SwingShoreline.IsCityLand(x, z - pad))) return false;
            return !SwingCentralPark.IsParkWorld(x, z) && !SwingIslands.IsLand(x, z)
                && !SwingWarehouseDistrict.IsWarehouseWorld(x, z) && !SwingApartment.IsApartmentWorld(x, z);
        }

        /// <summary>The lane centre nearest to the point over both axes and both directions.</summary>
        public static Lane NearestLane(float x, float z)
        {
            var best = new Lane { dist = float.MaxValue };
            for (int a = 0; a < 2; a++)
            {
                bool alongZ = a == 0;
                float across = alongZ ? x : z, centre = CentreLine(alongZ, across);
                for (int d = -1; d <= 1; d += 2)
                {
                    for (int i = 0; i < LaneCount(alongZ); i++)
                    {
                        float lane = LaneAt(alongZ, centre, d, i), dist = Mathf.Abs(across - lane);
                        if (dist >= best.dist) continue;
                        best = new Lane { alongZ = alongZ, dir = d, laneIdx = i, lane = lane, pos = alongZ ? z : x, dist = dist };
                    }
                }
            }
            best.valid = SwingShoreline.IsCityLand(x, z);
            return best;
        }
    }
}
