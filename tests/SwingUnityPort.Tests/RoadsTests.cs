using Swing.UnityPort;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class RoadsTests
    {
        [Fact]
        public void APointFindsItsStreetAndTheLanesEachWayOfIt()
        {
            // Cells of 380 by 950 with blocks of 240 by 760 leave streets along z 140 wide (half 70):
            // 20 of parking at each kerb and two lanes of 25 each way.
            SwingCityBoxes.CellX = 380f; SwingCityBoxes.SidewalkX = 240f;
            SwingCityBoxes.CellZ = 950f; SwingCityBoxes.SidewalkZ = 760f;
            float centre = SwingRoads.CentreLine(true, 400f);
            Assert.Equal(570f, centre, 3);                                   // 400 is nearer 570 than 190
            Assert.Equal(70f, SwingRoads.HalfWidth(true), 3);
            Assert.Equal(2, SwingRoads.LaneCount(true));
            Assert.Equal(607.5f, SwingRoads.LaneAt(true, centre, 1f, 1), 3);  // heading +z keeps to +x, outer lane
            Assert.Equal(557.5f, SwingRoads.LaneAt(true, centre, -1f, 0), 3); // heading -z, inner lane
            Assert.Equal(510f, SwingRoads.ParkAt(true, centre, -1f), 3);
            Assert.Equal(95f, SwingRoads.JunctionHalf(true), 3);             // it crosses the 190-wide streets along x
        }
    }
}
