using System;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class PlayerJobTests
    {
        /// Runs the host from the start on the given keys and returns its log.
        static string Run(params string[] args)
        {
            string data = Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("SWING_DATA", data);
            var output = new StringWriter();
            TextWriter was = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, UnityPlayer.Program.Main(args));
            }
            finally
            {
                Console.SetOut(was);
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
            return output.ToString();
        }

        [Fact]
        public void InSandboxWMovesHimAndSpaceJumps()
        {
            // A key skips the studio ident; once it is gone, Backspace steps back off the account
            // page and Return takes the first card, SANDBOX. After the 2.2 s swoop W is held, and
            // Space is pressed while he runs.
            Run("--frames", "645", "--key", "20:Backspace", "--key", "400:Backspace", "--key", "410:Return",
                "--key", "560:W:90", "--key", "638:Space");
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
