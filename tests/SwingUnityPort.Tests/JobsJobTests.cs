using System;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class JobsJobTests
    {
        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Player.Frame();
        }

        static void Tap(KeyCode k)
        {
            Keys.Down(k);
            Frames(2);
            Keys.Up(k);
            Frames(2);
        }

        [Fact]
        public void AJobAndTheAlleyCourseRunFromTheirRings()
        {
            if (Apart.Ran(this)) return;
            string log;
            using (var play = new Play())
            {
                play.ToCards();
                Tap(KeyCode.Return);
                Frames(120);
                Assert.Equal(SwingHomeScreen.Mode.Sandbox, SwingHomeScreen.Chosen);
                var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();

                // The prison bus job: he stands in its ring and takes it with T, then quits it
                // from the pause menu's mission row.
                SwingJobs.Job bus = null;
                foreach (var j in SwingJobs.All) if (j.key == SwingJobs.BusKey) bus = j;
                Assert.NotNull(bus);
                Assert.NotEqual(Vector3.zero, bus.ringAt);
                Assert.True(SwingFastTravel.ToSpot(motor, bus.ringAt + Vector3.up * 0.1f, out string why), why);
                Frames(20);
                Tap(KeyCode.T);
                Frames(10);
                Assert.Equal(SwingJobs.BusKey, SwingJobs.Now);
                Frames(120);
                Assert.True(SwingJobs.Running);
                SwingMissionMenu.DoQuit();
                Frames(5);
                Assert.False(SwingJobs.Running);

                // The alley course: F7 puts him in its start circle, T starts the run, holding T
                // quits it. (Needs the scene's SwingCourseMission object: see the jobs report.)
                Tap(KeyCode.F7);
                Frames(20);
                Tap(KeyCode.T);
                Frames(5);
                Assert.True(SwingCourseMission.Running);
                Keys.Down(KeyCode.T);
                Frames(100);
                Keys.Up(KeyCode.T);
                Frames(5);
                Assert.False(SwingCourseMission.Running);
                log = play.Log;
            }
            Assert.Contains("[SWING] jobs · swing.job.bus", log);
            Assert.Contains("course mission · start:", log);
            Assert.Contains("course mission · COURSE QUIT", log);
        }
    }
}
