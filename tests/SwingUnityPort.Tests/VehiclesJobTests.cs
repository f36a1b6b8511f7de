using System;
using System.Collections.Generic;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class VehiclesJobTests
    {
        static void Frames(int n)
        {
            for (int i = 0; i < n && !Player.QuitRequested; i++)
                Player.Frame();
        }

        static bool Driving(SwingTraffic.Car c)
        {
            return !c.parked && !c.bway && !c.loose && c.root;
        }

        // The light the car faces at the junction ahead, found the way the car's own signal check finds it.
        static string LightAhead(SwingTraffic traffic, SwingTraffic.Car c)
        {
            float cell = c.alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
            int k = c.dir > 0f ? Mathf.CeilToInt(c.pos / cell - 0.5f) : Mathf.FloorToInt(c.pos / cell - 0.5f);
            float street = c.lane - SwingRoads.LaneSide(c.alongZ) * c.dir * SwingRoads.LaneCentre(c.alongZ, c.laneIdx);
            int gx = c.alongZ ? Mathf.RoundToInt(street / SwingCityBoxes.CellX - 0.5f) : k;
            int gz = c.alongZ ? k : Mathf.RoundToInt(street / SwingCityBoxes.CellZ - 0.5f);
            return traffic.TlState(gx, gz, c.alongZ);
        }

        [Fact]
        public void TrafficDrivesAndStopsAtRedParkedCarsStandBroadwayRunsBoatsFloatAndHeDrivesACar()
        {
            if (Apart.Ran(this)) return;
            using (var play = new Play())
            {
                play.ToCards();
                play.Tap(KeyCode.Return);
                Frames(60);
                Assert.Equal(SwingHomeScreen.Mode.Sandbox, SwingHomeScreen.Chosen);
                Assert.False(SwingHomeScreen.Active);
                var traffic = SwingTraffic.Instance;
                var before = new Dictionary<SwingTraffic.Car, (bool alongZ, float lane, float pos, Vector3 at)>();
                foreach (var c in traffic.Cars)
                    before[c] = (c.alongZ, c.lane, c.pos, c.root ? c.root.position : Vector3.zero);
                Transform mako = SwingBoats.MakoRoot;
                Assert.NotNull(mako);
                Vector3 makoAt = mako.position;
                Frames(30);

                // Traffic: cars move along their lane (same axis, same lane line), and some wait at a red light.
                int alongLane = 0, atRed = 0, parkedStill = 0, parkedMoved = 0, bwayStill = 0, bwayMoved = 0;
                foreach (var c in traffic.Cars)
                {
                    if (!before.TryGetValue(c, out var b) || !c.root) continue;
                    float moved = (c.root.position - b.at).magnitude;
                    if (c.parked) { if (moved < 0.01f) parkedStill++; else parkedMoved++; }
                    else if (c.bway) { if (moved < 0.01f) bwayStill++; else bwayMoved++; }
                    else if (Driving(c) && c.turn == null && c.alongZ == b.alongZ && Mathf.Abs(c.lane - b.lane) < 1f && (c.pos - b.pos) * c.dir > 1f)
                        alongLane++;
                    if (Driving(c) && c.turn == null && c.speed < 1f && LightAhead(traffic, c) == "red")
                        atRed++;
                }
                Assert.True(alongLane >= 10, "cars moving along their lanes: " + alongLane);
                Assert.True(atRed >= 1, "cars waiting at a red light: " + atRed);
                Assert.True(parkedStill >= 10 && parkedMoved == 0, "parked cars still " + parkedStill + ", moved " + parkedMoved);
                // Broadway's six cars run up and down the avenue between its crossings.
                Assert.True(bwayMoved >= 1, "Broadway cars still " + bwayStill + ", moved " + bwayMoved);

                // Boats: the Mako rides the sea's surface.
                Assert.True(Mathf.Abs(mako.position.y - SwingOpenSea.SeaLevel) < 1.5f, "the Mako at " + mako.position);
                Assert.NotEqual(makoAt, mako.position);

                // Driving: beside a standing car, F boards it; W drives it forward.
                for (int i = 0; i < 900 && SwingHomeScreen.HudSuppressed; i++)
                    Frames(1);
                Assert.NotNull(SwingDriver.Instance);
                var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                SwingTraffic.Car pick = null;
                foreach (var c in traffic.Cars)
                    if (c.root && !c.loose && c.speed < 1f && c.root.gameObject.activeInHierarchy && (pick == null || (c.root.position - motor.transform.position).sqrMagnitude < (pick.root.position - motor.transform.position).sqrMagnitude))
                        pick = c;
                var rb = motor.GetComponent<Rigidbody>();
                motor.transform.position = pick.root.position + pick.root.right * 2.5f;
                if (rb) rb.position = motor.transform.position;
                Keys.Down(KeyCode.F); Frames(2); Keys.Up(KeyCode.F); Frames(240);
                Assert.True(SwingDriver.Active, "in the car: " + SwingDriver.Active + ", hud " + SwingHomeScreen.HudSuppressed);
                SwingTraffic.Car his = SwingDriver.Instance.Car;
                Vector3 at = his.root.position;
                Keys.Down(KeyCode.W); Frames(180); Keys.Up(KeyCode.W);
                Assert.True((his.root.position - at).magnitude > 5f, "drove " + (his.root.position - at).magnitude);
            }
        }
    }
}
