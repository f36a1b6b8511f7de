/*
 * Runs the whole host through UnityPlayer.Program.Main for 30 frames, with Return pressed at frame
 * 10, its data in a fresh temp folder and its console output captured. It then checks the exit
 * code, the start and run log lines, that the home screen is active and that a SwingSpiderSense
 * object exists.
 */
using System;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheHostRunsTheGameFromItsStart()
        {
            if (Apart.Ran(this)) return;
            // A GUID in the folder name keeps each run's data apart, and SWING_DATA points the
            // game at that folder.
            string data = Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("SWING_DATA", data);
            var output = new StringWriter();
            TextWriter was = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, UnityPlayer.Program.Main(new[] { "--frames", "30", "--key", "10:Return" }));
            }
            finally
            {
                // Restores the console and removes the data folder even when Main throws or the
                // assert fails.
                Console.SetOut(was);
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
            Assert.Contains("[Log] [SWING] start · SwingSpiderSense", output.ToString());
            Assert.Contains("[UnityPlayer] ran ", output.ToString());
            // The home screen is up at the start, over the game.
            Assert.True(SwingHomeScreen.Active);
            Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<SwingSpiderSense>());
        }
    }
}
