using System.Collections.Generic;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class CaseTests
    {
        [Fact]
        public void ALedCaseGoesAtItsSpeedAndArrivesAtTheEnd()
        {
            // 4 m ahead at 2 m/s: half way after one second (60 frames), there and told after two.
            var c = SwingCase.Make(new Vector3(10f, 0f, 0f), 0f);
            bool arrived = false;
            c.Lead(new List<Vector3> { new Vector3(10f, 0f, 4f) }, new List<float> { 90f }, 2f, () => arrived = true);
            for (int i = 0; i < 60; i++) UnityEngine.StandIn.Player.Frame();
            Assert.True(c.Gliding);
            Assert.InRange(c.Feet.z, 1.8f, 2.1f);
            // 60 + 75 = 135 frames, which is 15 more than the 120 that the 4 m trip needs at 2
            // m/s, so arrival has slack.
            for (int i = 0; i < 75; i++) UnityEngine.StandIn.Player.Frame();
            Assert.True(arrived);
            Assert.False(c.Gliding);
            Assert.Equal(4f, c.Feet.z, 3);
            Assert.Equal(90f, c.Yaw, 1);
        }
    }
}
