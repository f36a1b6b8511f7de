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
            if (Apart.Ran(this)) return;
            using (var play = new Play())
            {
                // SANDBOX; K starts a take, he runs on W, L stops it; J saves the last minute and
                // opens it in the director, and 3 picks its orbit camera.
                play.ToCards();
                // His cape on (the settings' cape row at ON).
                SwingCape.Mode = 1;
                play.Keys(410, "0:Return", "150:K", "160:W:120", "340:L", "370:J", "390:Alpha3");
                Assert.True(File.Exists(SwingPathRecorder.LastFile), "take " + SwingPathRecorder.LastFile);
                Assert.True(Directory.GetFiles(SwingPathRecorder.Folder, "*.json").Length >= 2);
                Assert.True(SwingPathRecorder.LastSeconds > 2f, "seconds " + SwingPathRecorder.LastSeconds);
                Assert.True(SwingDirector.On);
                // SHAKE on its strongest setting: the orbit camera is drawn from the shaken pose,
                // not the steady one.
                var bf = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                var shaken = UnityEngine.Object.FindFirstObjectByType<SwingDirector>();
                typeof(SwingDirector).GetField("_shake", bf).SetValue(shaken, 2);
                play.Frames(2);
                var drawn = (Camera)typeof(SwingDirector).GetField("_camC", bf).GetValue(shaken);
                var steady = (Quaternion)typeof(SwingDirector).GetField("_camRot", bf).GetValue(shaken);
                Assert.True(Quaternion.Angle(drawn.transform.rotation, steady) > 0.01f, "drawn " + drawn.transform.rotation.eulerAngles + ", steady " + steady.eulerAngles);
                typeof(SwingDirector).GetField("_shake", bf).SetValue(shaken, 0);

                // Escape shuts the director and puts him back in the city.
                Press(KeyCode.Escape);
                Assert.False(SwingDirector.On);

                // The CAMERA card: home from the pause menu, three cards on, Return. After the swoop
                // the director opens on the recordings and plays the first back; Space pauses it.
                int opened = play.Log.Length;
                play.Keys(420, "0:Escape", "10:UpArrow", "20:UpArrow", "30:Return", "40:UpArrow", "50:Return",
                    "200:RightArrow", "215:RightArrow", "230:RightArrow", "245:Return");
                Assert.Equal(SwingHomeScreen.Mode.Camera, SwingHomeScreen.Chosen);
                Assert.True(SwingDirector.On);
                Assert.Contains("[SWING] director · recordings open", play.Log.Substring(opened));
                var t = typeof(SwingDirector).GetField("_t", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var director = UnityEngine.Object.FindFirstObjectByType<SwingDirector>();
                float from = (float)t.GetValue(director);
                var cape = typeof(SwingCape).GetField("_it", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
                var cloth = typeof(SwingCape).GetField("_cloth", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                Func<Vector3> capeAt = () => { var c = cloth.GetValue(cape); return (Vector3)c.GetType().GetProperty("Middle").GetValue(c); };
                Vector3 capeFrom = capeAt();
                play.Frames(20);
                Assert.True((float)t.GetValue(director) > from, "the take's time " + from + " -> " + t.GetValue(director));
                // The world plays from the tape, and the cape goes with him as the take places him.
                Assert.True(SwingReplay.Showing && SwingCape.Live && Vector3.Distance(capeAt(), capeFrom) > 0.5f, "the cape " + capeFrom + " -> " + capeAt());
                Press(KeyCode.Space);
                from = (float)t.GetValue(director);
                play.Frames(20);
                Assert.Equal(from, (float)t.GetValue(director));
            }
        }
    }
}
