using System;
using System.IO;
using System.Reflection;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    /// The start part's jobs, each run from the host's start on keys. LeftShift at frame 105
    /// skips the studio's ident to its wait for the city, which lets the home screen have the
    /// keys once the city is in (before frame 300). Signed out, the cover opens the account page
    /// first: Backspace at 440 steps back to the cards. The path's keys come from frame 450 on.
    public class StartJobTests
    {
        const string Skip = "105:LeftShift", Cards = "440:Backspace";

        static string Run(string data, int frames, params string[] keys)
        {
            Environment.SetEnvironmentVariable("SWING_DATA", data);
            var args = new System.Collections.Generic.List<string> { "--frames", frames.ToString() };
            foreach (var k in keys) { args.Add("--key"); args.Add(k); }
            var output = new StringWriter();
            TextWriter was = Console.Out;
            Console.SetOut(output);
            try { Assert.Equal(0, UnityPlayer.Program.Main(args.ToArray())); }
            finally { Console.SetOut(was); }
            return output.ToString();
        }

        /// No exception on the path came out of the start part's own code.
        static void NoThrowFrom(string log, params string[] types)
        {
            foreach (var t in types) Assert.DoesNotContain("at Swing.UnityPort." + t + ".", log);
        }

        static string NewData() => Path.Combine(Path.GetTempPath(), "swing-start-" + Guid.NewGuid().ToString("N"));

        static object Page() => typeof(SwingHomeScreen).GetField("_page", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(UnityEngine.Object.FindFirstObjectByType<SwingHomeScreen>()).ToString();

        [Fact]
        public void TheHomeScreenIsUpAtTheStartWithItsCards()
        {
            Run(NewData(), 450, Skip, Cards);
            Assert.True(SwingHomeScreen.Active);
            Assert.True(SwingHomeScreen.HudSuppressed);
            Assert.Equal(SwingHomeScreen.Mode.None, SwingHomeScreen.Chosen);
            Assert.Equal("Cards", Page());
        }

        [Fact]
        public void TabOpensTheAccountPage()
        {
            Run(NewData(), 460, Skip, Cards, "450:Tab");
            Assert.True(SwingHomeScreen.Active);
            Assert.Equal("Account", Page());
        }

        [Fact]
        public void EnterOnSandboxGivesWayToTheGameAndItsHudAndTheClockAndSkyRun()
        {
            string log = Run(NewData(), 720, Skip, Cards, "450:Return");
            Assert.Equal(SwingHomeScreen.Mode.Sandbox, SwingHomeScreen.Chosen);
            Assert.False(SwingHomeScreen.Active);
            Assert.False(SwingHomeScreen.HudSuppressed);
            Assert.True(SwingHud.Play);
            // Time of day, sky and weather: the clock has left the menu's hour and runs on.
            Assert.NotNull(SwingSky.Material);
            var tod = UnityEngine.Object.FindFirstObjectByType<SwingTimeOfDay>();
            Assert.NotEqual(44f, tod.GetTOD());
            Assert.False(string.IsNullOrEmpty(SwingWeather.Now));
            NoThrowFrom(log, "SwingHomeScreen", "SwingHud", "SwingTimeOfDay", "SwingSky", "SwingWeather", "SwingInput");
        }

        [Fact]
        public void EscapeInPlayOpensThePauseMenuAndGoesHome_ThenQuitAsksAndQuits()
        {
            string log = Run(NewData(), 1000, Skip, Cards, "450:Return",
                "650:Escape", "660:UpArrow", "670:UpArrow", "680:Return", "690:UpArrow", "700:Return",
                "850:LeftArrow", "865:Return", "875:UpArrow", "885:Return");
            Assert.Contains("[SWING] save · quit to home", log);
            Assert.Contains("[SWING] home · back to the cards from SANDBOX", log);
            Assert.Matches(@"\[UnityPlayer\] ran \d+ frames, quit", log);
            NoThrowFrom(log, "SwingHomeScreen", "SwingPauseMenu", "SwingSaveGame", "SwingInput");
        }

        [Fact]
        public void StoryStartsANewGameCarriesOnAndStartsOverAfterTheQuestion()
        {
            string log = Run(NewData(), 1650, Skip, Cards,
                // STORY, NEW GAME in the empty Slot 1: the opening, his side, then play.
                "450:RightArrow", "585:Return", "600:Return", "670:Return", "720:LeftArrow",
                "800:Escape", "810:UpArrow", "820:UpArrow", "830:Return", "840:UpArrow", "850:Return",
                // Carry on in Slot 1.
                "1000:Return", "1015:Return",
                "1200:Escape", "1210:UpArrow", "1220:UpArrow", "1230:Return", "1240:UpArrow", "1250:Return",
                // Start over in Slot 1, after YES.
                "1400:Return", "1410:RightArrow", "1425:Return", "1435:UpArrow", "1445:Return", "1520:Return", "1570:LeftArrow");
            Assert.Contains("[SWING] save · a new story game in Slot 1", log);
            Assert.Contains("[SWING] save · loaded Slot 1", log);
            int first = log.IndexOf("[SWING] save · a new story game in Slot 1", StringComparison.Ordinal);
            Assert.True(log.IndexOf("[SWING] save · a new story game in Slot 1", first + 1, StringComparison.Ordinal) > 0);
            Assert.Equal(SwingHomeScreen.Mode.Story, SwingHomeScreen.Chosen);
            Assert.Equal(1, SwingSaveGame.Current);
            NoThrowFrom(log, "SwingHomeScreen", "SwingPauseMenu", "SwingSaveGame", "SwingStoryOpening", "SwingChoice");
        }

        [Fact]
        public void ASettingChangedIsKeptAfterARestart()
        {
            string data = NewData();
            // SETTINGS, into GAME's rows, down to the camera distance (the first rows are locked
            // until the story opens them), one step, then out.
            Run(data, 560, Skip, Cards, "450:LeftArrow", "465:LeftArrow", "480:Return", "490:Return",
                "500:DownArrow", "510:DownArrow", "520:RightArrow", "535:Backspace", "545:Backspace");
            var kept = new System.Collections.Generic.Dictionary<string, float>();
            using (var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "PlayerPrefs.json"))))
                foreach (var p in doc.RootElement.GetProperty("floats").EnumerateObject())
                    if (p.Name.StartsWith("swingCfg.game.", StringComparison.Ordinal)) kept[p.Name] = p.Value.GetSingle();
            Assert.NotEmpty(kept);
            // A second start on the same data reads it back.
            Run(data, 30);
            foreach (var kv in kept) Assert.Equal(kv.Value, PlayerPrefs.GetFloat(kv.Key));
        }

        [Fact]
        public void TheCharacterEditorOpensAndTheChangedLookIsSavedAndWorn()
        {
            string data = NewData();
            string log = Run(data, 820, Skip, Cards, "450:Return", "650:Escape", "660:DownArrow", "670:Return",
                "720:RightArrow", "730:Return", "740:Escape", "760:Backspace");
            Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<SwingCharacterStudio>());
            Assert.False(SwingCharacterEditor.Active);
            Assert.True(SwingCharacterSkin.PlayerLookVersion > 0);
            Assert.Contains("swing.skin", File.ReadAllText(Path.Combine(data, "PlayerPrefs.json")));
            NoThrowFrom(log, "SwingCharacterEditor", "SwingCharacterStudio", "SwingCharacterSkin", "SwingPauseMenu");
        }
    }
}
