using System;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class PlayerJobTests
    {
        [Fact]
        public void InSandboxWMovesHimAndSpaceJumps()
        {
            if (Apart.Ran(this)) return;
            // Return takes the first card, SANDBOX. After the 2.2 s swoop W is held, and Space is
            // pressed while he runs.
            using var play = new Play();
            play.ToCards();
            play.Keys(235, "0:Return", "150:W:90", "228:Space");
            Assert.False(SwingHomeScreen.Active);
            var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            Assert.NotNull(motor);
            Vector3 v = motor.GetComponent<Rigidbody>().linearVelocity;
            // W: he runs across the roof he stood on.
            Assert.True(new Vector3(v.x, 0f, v.z).magnitude > 1f, "horizontal speed " + v);
            // Space: he has left the ground going up.
            Assert.False(motor.Grounded);
            Assert.True(v.y > 1f, "vertical speed " + v.y);
        }
    }
}
