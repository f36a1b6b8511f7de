using System;
using System.IO;
using System.Reflection;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    /// The start part's jobs, each run from the game's start on keys. Keys are counted from the
    /// moment the cover's cards have them (see Play.ToCards).
    public class StartJobTests
    {
        static bool _quitItself;

        static string Run(string data, int frames, params string[] keys)
        {
            using (var play = new Play(data))
            {
                play.ToCards();
                play.Keys(frames, keys);
                _quitItself = play.Quit;
                return play.Log;
            }
        }

        /// No exception on the path came out of the start part's own code.
        static void NoThrowFrom(string log, params string[] types)
        {
            foreach (var t in types) Assert.DoesNotContain("at Swing.UnityPort." + t + ".", log);
        }

        static string NewData() => Path.Combine(Path.GetTempPath(), "swing-start-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void TheHomeScreenIsUpAtTheStartWithItsCards()
        {
            if (Apart.Ran(this)) return;
            using var play = new Play(NewData());
            play.ToCards();
            Assert.True(SwingHomeScreen.Active);
            Assert.True(SwingHomeScreen.HudSuppressed);
            Assert.Equal(SwingHomeScreen.Mode.None, SwingHomeScreen.Chosen);
            Assert.Equal("Cards", Play.Page);
            // K puts the city overview up: the menu camera stands at the overview's distance, past
            // the 420 its orbit is held to.
            var home = UnityEngine.Object.FindFirstObjectByType<SwingHomeScreen>();
            play.Tap(KeyCode.K);
            Assert.Equal(home.overviewDist, (float)typeof(SwingHomeScreen).GetField("_dist", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(home));
            // The map's dashed route over a long zig-zag is drawn to its end: no dash or gap step
            // that rounds away keeps the loop from moving on.
            var route = (System.Collections.Generic.List<Vector2>)typeof(SwingRoute).GetField("_pts", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var has = typeof(SwingRoute).GetField("_has", BindingFlags.Static | BindingFlags.NonPublic);
            route.Clear();
            Assert.True(SwingMap.Ensure());
            for (int i = 0; i < 40; i++)
                route.Add(new Vector2(Mathf.Lerp(SwingMap.MinX, SwingMap.MaxX, i * 0.37f % 1f), Mathf.Lerp(SwingMap.MinZ, SwingMap.MaxZ, i * 0.61f % 1f)));
            has.SetValue(null, true);
            var menu = UnityEngine.Object.FindFirstObjectByType<SwingSettingsMenu>();
            var draw = System.Threading.Tasks.Task.Run(() => typeof(SwingSettingsMenu).GetMethod("NoirRoute", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(menu, new object[] { new Rect(0f, 0f, 1920f, 1080f) }));
            Assert.True(draw.Wait(10000), "the map's route never finished drawing");
            has.SetValue(null, false);
            route.Clear();
        }

        [Fact]
        public void TabOpensTheAccountPage()
        {
            if (Apart.Ran(this)) return;
            Run(NewData(), 10, "0:Tab");
            Assert.True(SwingHomeScreen.Active);
            Assert.Equal("Account", Play.Page);
        }

        [Fact]
        public void EnterOnSandboxGivesWayToTheGameAndItsHudAndTheClockAndSkyRun()
        {
            if (Apart.Ran(this)) return;
            using var play = new Play(NewData());
            play.ToCards();
            play.Keys(270, "0:Return");
            Assert.Equal(SwingHomeScreen.Mode.Sandbox, SwingHomeScreen.Chosen);
            Assert.False(SwingHomeScreen.Active);
            Assert.False(SwingHomeScreen.HudSuppressed);
            Assert.True(SwingHud.Play);
            // Time of day, sky and weather: the clock has left the menu's hour and runs on.
            Assert.NotNull(SwingSky.Material);
            var tod = UnityEngine.Object.FindFirstObjectByType<SwingTimeOfDay>();
            Assert.NotEqual(44f, tod.GetTOD());
            Assert.False(string.IsNullOrEmpty(SwingWeather.Now));
            // The weather turns by its own timer, the first time 150 to 260 s in: its time brought
            // near, it turns, and the sky's cover eases towards the new state.
            float cloud = SwingWeather.Cloud;
            var weather = UnityEngine.Object.FindFirstObjectByType<SwingWeather>();
            typeof(SwingWeather).GetField("_nextChange", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(weather, Time.time + 1f);
            play.Frames(240);
            Assert.Contains("[SWING] weather · turning", play.Log);
            Assert.NotEqual(cloud, SwingWeather.Cloud);
            NoThrowFrom(play.Log, "SwingHomeScreen", "SwingHud", "SwingTimeOfDay", "SwingSky", "SwingWeather", "SwingInput");
        }

        [Fact]
        public void EscapeInPlayOpensThePauseMenuAndGoesHome_ThenQuitAsksAndQuits()
        {
            if (Apart.Ran(this)) return;
            string log = Run(NewData(), 550, "0:Return",
                "200:Escape", "210:UpArrow", "220:UpArrow", "230:Return", "240:UpArrow", "250:Return",
                "400:LeftArrow", "415:Return", "425:UpArrow", "435:Return");
            Assert.Contains("[SWING] save · quit to home", log);
            Assert.Contains("[SWING] home · back to the cards from SANDBOX", log);
            Assert.True(_quitItself);
            NoThrowFrom(log, "SwingHomeScreen", "SwingPauseMenu", "SwingSaveGame", "SwingInput");
        }

        [Fact]
        public void StoryStartsANewGameCarriesOnAndStartsOverAfterTheQuestion()
        {
            if (Apart.Ran(this)) return;
            string log = Run(NewData(), 1200,
                // STORY, NEW GAME in the empty Slot 1: the opening, his side, then play.
                "0:RightArrow", "135:Return", "150:Return", "220:Return", "270:LeftArrow",
                "350:Escape", "360:UpArrow", "370:UpArrow", "380:Return", "390:UpArrow", "400:Return",
                // Carry on in Slot 1.
                "550:Return", "565:Return",
                "750:Escape", "760:UpArrow", "770:UpArrow", "780:Return", "790:UpArrow", "800:Return",
                // Start over in Slot 1, after YES.
                "950:Return", "960:RightArrow", "975:Return", "985:UpArrow", "995:Return", "1070:Return", "1120:LeftArrow");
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
            if (Apart.Ran(this)) return;
            string data = NewData();
            // SETTINGS, into GAME's rows, down to the camera distance (the first rows are locked
            // until the story opens them), one step, then out.
            Run(data, 110, "0:LeftArrow", "15:LeftArrow", "30:Return", "40:Return",
                "50:DownArrow", "60:DownArrow", "70:RightArrow", "85:Backspace", "95:Backspace");
            var kept = new System.Collections.Generic.Dictionary<string, float>();
            using (var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "PlayerPrefs.json"))))
                foreach (var p in doc.RootElement.GetProperty("floats").EnumerateObject())
                    if (p.Name.StartsWith("swingCfg.game.", StringComparison.Ordinal)) kept[p.Name] = p.Value.GetSingle();
            Assert.NotEmpty(kept);
            // A second start on the same data reads it back.
            using (var again = new Play(data)) again.Frames(30);
            foreach (var kv in kept) Assert.Equal(kv.Value, PlayerPrefs.GetFloat(kv.Key));
        }

        [Fact]
        public void AFreshStartIsOnTheTunedDefaultsAndResetTabPutsMyGuyBack()
        {
            if (Apart.Ran(this)) return;
            string data = NewData();
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "PlayerPrefs.json"), "{ \"ints\": { \"" + SwingFinalVillain.SharkReward + "\": 1 } }");
            using var play = new Play(data);
            play.ToCards();
            // SANDBOX; Escape, Settings, into GAME's rows: the character row one step on, the shark
            // man (his earned record is in the prefs).
            play.Keys(400, "0:Return", "200:Escape", "220:UpArrow", "230:UpArrow", "240:UpArrow", "250:UpArrow",
                "260:Return", "270:RightArrow", "280:RightArrow");
            // The rows SwingSettingsDialed names started on its tuned defaults.
            Assert.Equal(4500f, SwingFx.ParticleBudget);
            Assert.Equal(300f, SwingFx.Reach);
            Assert.Equal(0.95f, SwingCape.Stiffness);
            Assert.Equal(SwingFinalVillain.Who.SharkMan, SwingFinalVillain.Worn);
            // The character tab's RESET TAB (a developer row) puts MY GUY back on him, and the
            // tab's values on their rows' defaults (the megalodon's burst, the wolf, the snake's
            // climb and the city's answer moved off theirs first).
            SwingApexGiant.MegSprintForm = 60f;
            SwingApexGiant.HerbSize = 9f; SwingApexGiant.GiantSnakeClimb = 2f; SwingApexGiant.GiantCatch = 2f;
            var menu = UnityEngine.Object.FindFirstObjectByType<SwingSettingsMenu>();
            foreach (object r in (System.Collections.IEnumerable)typeof(SwingSettingsMenu).GetField("_rows", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(menu))
                if ((string)r.GetType().GetField("ActText").GetValue(r) == "RESET TAB") ((Action)r.GetType().GetField("Act").GetValue(r))();
            play.Frames(90);
            Assert.Equal(SwingFinalVillain.Who.MyGuy, SwingFinalVillain.Worn);
            Assert.Contains("[SWING] character · MY GUY: his own look", play.Log);
            Assert.Equal(24f, SwingApexGiant.MegSwimSpeed);
            Assert.Equal(46f, SwingApexGiant.MegSprintForm);
            Assert.Equal(3f, SwingApexGiant.MegalodonCount);
            Assert.Equal(1.12f, SwingApexGiant.MeVo);
            Assert.Equal(1f, SwingApexGiant.SnakeClimb);
            Assert.Equal(6f, SwingApexGiant.HerbSize);
            Assert.Equal(1f, SwingApexGiant.GiantSnakeClimb);
            Assert.Equal(4f, SwingApexGiant.GiantCatch);
        }

        [Fact]
        public void TheCharacterEditorOpensAndTheChangedLookIsSavedAndWorn()
        {
            if (Apart.Ran(this)) return;
            string data = NewData();
            // Down the editor's rows to the body colour, two steps right, then out.
            string log = Run(data, 420, "0:Return", "200:Escape", "210:DownArrow", "220:Return",
                "270:LeftArrow", "280:DownArrow", "290:DownArrow", "300:DownArrow", "310:RightArrow",
                "320:RightArrow", "330:Return", "340:Escape", "360:Backspace");
            Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<SwingCharacterStudio>());
            Assert.False(SwingCharacterEditor.Active);
            Assert.True(SwingCharacterSkin.PlayerLookVersion > 0);
            Assert.Contains("swing.skin", File.ReadAllText(Path.Combine(data, "PlayerPrefs.json")));
            // The saved skin is the changed one, and his head wears it.
            var saved = SwingCharacterSkin.Load();
            Assert.NotEqual("#B97854", saved.skinColor);
            var head = Array.Find(UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>().GetComponentsInChildren<SwingCharacterPart>(true),
                p => p.region == SwingCharacterRegion.Head);
            Assert.Equal(SwingCharacterSkin.Parse(saved.skinColor, Color.clear), head.GetComponent<Renderer>().sharedMaterial.color);
            NoThrowFrom(log, "SwingCharacterEditor", "SwingCharacterStudio", "SwingCharacterSkin", "SwingPauseMenu");
        }
    }
}
