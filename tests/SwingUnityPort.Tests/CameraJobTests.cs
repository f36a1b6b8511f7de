using System;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class CameraJobTests
    {
        static void Press(KeyCode k)
        {
            Keys.Down(k);
            Player.Frame();
            Keys.Up(k);
            for (int i = 0; i < 20; i++) Player.Frame();
        }

        [Fact]
        public void PlayIsRecordedAndTheDirectorFilmsTheTake()
        {
            string data = Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("SWING_DATA", data);
            TextWriter was = Console.Out;
            Console.SetOut(new StringWriter());
            try
            {
                // SANDBOX; K starts a take, he runs on W, L stops it; J saves the last minute and
                // opens it in the director, and 3 picks its orbit camera.
                Assert.Equal(0, UnityPlayer.Program.Main(new[] { "--frames", "820",
                    "--key", "20:Backspace", "--key", "400:Backspace", "--key", "410:Return",
                    "--key", "560:K", "--key", "570:W:120", "--key", "750:L", "--key", "780:J",
                    "--key", "800:Alpha3" }));
                Assert.True(File.Exists(SwingPathRecorder.LastFile), "take " + SwingPathRecorder.LastFile);
                Assert.True(Directory.GetFiles(SwingPathRecorder.Folder, "*.json").Length >= 2);
                Assert.True(SwingPathRecorder.LastSeconds > 2f, "seconds " + SwingPathRecorder.LastSeconds);
                Assert.True(SwingDirector.On);

                // Escape shuts the director and puts him back in the city.
                Press(KeyCode.Escape);
                Assert.False(SwingDirector.On);
            }
            finally
            {
                Console.SetOut(was);
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
