using System;
using System.IO;
using System.Linq;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class StoryJobTests
    {
        // RightArrow goes from SANDBOX to STORY, Return opens its slots and Return picks the lit row;
        // then up to 1800 frames more till the log holds <until>.
        static string Run(string data, int frames, string until, params string[] keys)
        {
            using (var play = new Play(data))
            {
                play.ToCards();
                play.Keys(frames, keys);
                for (int f = 0; f < 60 && until != null && !play.Log.Contains(until); f++) play.Frames(30);
                return play.Log;
            }
        }

        [Fact]
        public void ANewGameInASlotStartsTheOpeningAndASecondRunCarriesOn()
        {
            if (Apart.Ran(this)) return;
            string data = Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                // NEW GAME (Slot 1): the opening's sketch, then Q picks the hero's side; pause ->
                // Character -> DELIVERY DRIVER -> OFF TO WORK dresses him and the delivery begins.
                string first = Run(data, 760, null, "0:RightArrow", "20:Return", "40:Return", "460:Q", "520:Escape",
                    "550:DownArrow", "565:DownArrow", "580:DownArrow", "600:Return", "640:RightArrow", "655:RightArrow", "670:Return", "700:Return");
                Assert.Contains("[SWING] save · a new story game in Slot 1", first);
                Assert.Contains("[SWING] opening · the sketch on the dark, then his side", first);
                Assert.Contains("[SWING] opening · his side: hero", first);
                Assert.Contains("[SWING] story · in uniform: off to work", first);
                Assert.Contains("[SWING] zoo delivery · begun", first);
                // The dam's sea cast, made at load, is posed whole (its barracuda school included).
                Assert.Contains("[SWING] dam · sea cast: 3 mantas", first);
                Assert.Equal(SwingHomeScreen.Mode.Story, SwingHomeScreen.Chosen);

                // The same SWING_DATA: STORY lights Slot 1 and Return carries it on, with no opening.
                string second = Run(data, 200, null, "0:RightArrow", "20:Return", "40:Return");
                Assert.Contains("[SWING] save · loaded Slot 1", second);
                Assert.DoesNotContain("[SWING] opening ·", second);
                Assert.Equal(1, SwingSaveGame.Current);
                Assert.True(SwingSaveGame.InStory);
                Assert.Equal(1, SwingStoryOpening.Path);

                // A Slot 2 in the game's own save format, its story at step 20 (the couch): DownArrow
                // lights it under Slot 1, Return loads it at home, where the Shark Man waits on the
                // plan's sofa; Q takes both choices (the deal ACCEPTed), and step 21, the warehouse,
                // opens on its arrival cutscene, under the camera's cutscene lens.
                File.WriteAllText(Path.Combine(data, "Saves", "slot2.json"), "{ \"version\": 1, \"prefs\": ["
                    + " { \"k\": \"swing.story.path\", \"t\": \"i\", \"i\": 1 }, { \"k\": \"swing.story.step\", \"t\": \"i\", \"i\": 20 } ] }");
                var couchKeys = new System.Collections.Generic.List<string> { "0:RightArrow", "20:Return", "40:DownArrow", "60:Return" };
                for (int f = 400; f <= 1300; f += 50) couchKeys.Add(f + ":Q");
                string third = Run(data, 1300, "[SWING] warehouse · out of the car: the floor", couchKeys.ToArray());
                Assert.Contains("[SWING] save · loaded Slot 2", third);
                // The plan's pane in his flat's wall is the window the Shark Man leaves by.
                Assert.Contains("the set dark, the window found", third);
                Assert.Contains("[SWING] couch · he's in: the scene when he's seen the man, or comes up to him", third);
                Assert.Contains("[SWING] couch · the couch: ACCEPT", third);
                Assert.Contains("[SWING] story · step 20 → 21", third);
                Assert.Contains("[SWING] cutscene · the warehouse: arrival over", third);
                Assert.Contains("[SWING] warehouse · out of the car: the floor", third);
                // The floor's guards are stood up by the army: its men are made real on their posts.
                Assert.Contains("[SWING] army · made real · the warehouse floor man", third);
                Assert.NotNull(Camera.main.GetComponent<SwingCutsceneLens>());
                // Quitting wrote the slot again, the chapter kept in it for the next start.
                var kept = SwingSaveGame.Peek(2);
                Assert.NotEqual("", kept.savedAt);
                Assert.Contains(kept.prefs, p => p.k == "swing.story.step" && p.i == 21);
                Assert.Contains(kept.prefs, p => p.k == SwingStoryCouch.AnswerKey && p.i == 1);

                // Slot 3 at step 22, lit under the warehouse's Slot 2: the trap starts from its step.
                File.WriteAllText(Path.Combine(data, "Saves", "slot3.json"), "{ \"version\": 1, \"prefs\": ["
                    + " { \"k\": \"swing.story.path\", \"t\": \"i\", \"i\": 1 }, { \"k\": \"swing.story.step\", \"t\": \"i\", \"i\": 22 } ] }");
                string trap = Run(data, 100, "[SWING] trap · begun", "0:RightArrow", "20:Return", "40:DownArrow", "60:Return");
                Assert.Contains("[SWING] trap · begun (path 1)", trap);
                Assert.DoesNotContain("Exception", trap);

                // Slot 2 (not the live Slot 3, whose running keys a load keeps) at step 25: the dam starts.
                File.WriteAllText(Path.Combine(data, "Saves", "slot2.json"), "{ \"version\": 1, \"prefs\": ["
                    + " { \"k\": \"swing.story.path\", \"t\": \"i\", \"i\": 1 }, { \"k\": \"swing.story.step\", \"t\": \"i\", \"i\": 25 } ] }");
                string dam = Run(data, 100, "[SWING] dam mission · step", "0:RightArrow", "20:Return", "40:UpArrow", "60:Return");
                Assert.Contains("[SWING] save · loaded Slot 2", dam);
                Assert.Contains("[SWING] dam mission · step the drive to the bridge", dam);

                // Slot 1 at the yard (step 32) from outside: the army's posts on open ground, the
                // door rank's twelve men each on his own spot.
                File.WriteAllText(Path.Combine(data, "Saves", "slot1.json"), "{ \"version\": 1, \"prefs\": ["
                    + " { \"k\": \"swing.story.path\", \"t\": \"i\", \"i\": 1 }, { \"k\": \"swing.story.step\", \"t\": \"i\", \"i\": 32 },"
                    + " { \"k\": \"swing.story.damout\", \"t\": \"i\", \"i\": 1 } ] }");
                string yard = Run(data, 100, "unit door rank: 12 posts, 12 real", "0:RightArrow", "20:Return", "40:UpArrow", "60:Return");
                Assert.Contains("[SWING] army · the yard's points: rank 12, far 48, swat 10, column 24 (", yard);
                Assert.DoesNotContain("NOT ON OPEN GROUND", yard);
                var rank = System.Text.RegularExpressions.Regex.Matches(yard, @"made real · door rank man \d+ at (\([^)]*\))");
                Assert.Equal(12, rank.Select(m => m.Groups[1].Value).Distinct().Count());
                // The yard's way in off the world's origin: the truck bay in the dam's line, and the case's
                // way from the receiving door clear across the yard (from the origin it ran off the island).
                Assert.Matches(@"\[SWING\] dam · built .* truck bay \((?!0, 0\))", yard);
                Assert.DoesNotContain("the case's way, stretch 1 (", yard);
            }
            finally
            {
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }

        [Fact]
        public void TheApexFromItsRingAtTheSeaToTheDish()
        {
            if (Apart.Ran(this)) return;
            const System.Reflection.BindingFlags Own = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
            object Field(object o, string name) => o.GetType().GetField(name, Own).GetValue(o);
            Vector3 Dam(string name) => (Vector3)typeof(SwingDam).GetProperty(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(null);
            using (var play = new Play())
            {
                // SANDBOX, the giant cat a pard (CatKind 1, the editor's "giant cat is a" row); M, the
                // MISSIONS list, its 15th row (THE STREET) and T: the man is taken in the street as his
                // cat, a panther; the editor's row beats the form. Escape, Quit mission and Yes end the job.
                play.ToCards();
                SwingApexGiant.CatKind = 1;
                var street = new System.Collections.Generic.List<string> { "0:Return", "200:M", "230:DownArrow", "260:Return", "450:Return" };
                for (int i = 0; i < 15; i++) street.Add((290 + 10 * i) + ":DownArrow");
                play.Keys(600, street.ToArray());
                for (int f = 0; f < 20 && !play.Log.Contains("the street: begins at"); f++) play.Keys(50, "0:T");
                Assert.Contains("[SWING] rival · the street: taken in the street as his cat", play.Log);
                Assert.Contains(UnityEngine.Object.FindObjectsByType<SwingBigCat>(FindObjectsSortMode.None), c => c.kind == SwingBigCat.Kind.Panther);
                for (int f = 0; f < 40 && !play.Log.Contains("the cat's beaten"); f++) { SwingStoryApex.DevStreetBeat(); play.Frames(30); }
                Assert.Contains("apex tower · the street: the cat's beaten: the man's round with the cats at", play.Log);
                play.Keys(150, "0:Escape", "30:DownArrow", "40:DownArrow", "60:Return", "80:UpArrow", "100:Return");

                // M, the MISSIONS list, its 19th row (THE SEA, the eighth of THE APEX's legs after the
                // jobs), Return travels to the apex's ring by the dam's bridge and T takes it.
                var keys = new System.Collections.Generic.List<string> { "0:M", "30:DownArrow", "60:Return", "290:Return" };
                for (int i = 0; i < 19; i++) keys.Add((90 + 10 * i) + ":DownArrow");
                play.Keys(400, keys.ToArray());
                for (int f = 0; f < 20 && !play.Log.Contains("the sea: begins at the outfall"); f++) play.Keys(50, "0:T");
                Assert.Contains("[SWING] apex tower · from the map's row: THE SEA", play.Log);
                var apex = UnityEngine.Object.FindFirstObjectByType<SwingStoryApex>();
                var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                var sea = (SwingApexGiant.SeaMega)Field(apex, "_sea");
                // The 8 lies on the water round the dam's island and down its coast, and the harbour he
                // is kept to holds the outfall he begins at.
                Assert.Contains("the sea: the 8: a loop round the dam island", play.Log);
                Assert.DoesNotContain("STILL ON LAND", play.Log);
                Assert.DoesNotContain("(under the land)", play.Log);
                Assert.NotNull(Field(sea, "_body"));

                // M and the POLICE FERRY row take him to its landing by the 8; Tab and the mouse put
                // SPEED in hand; W and Space take him off the landing onto the water, running, and the
                // megalodon comes up at him and breaches at him, its jaws open.
                var map = new System.Collections.Generic.List<string> { "120:M", "320:Return", "360:Return" };
                for (int i = 0; i < 15; i++) map.Add((150 + 10 * i) + ":DownArrow");
                play.Keys(420, map.ToArray());
                Assert.Contains("[SWING] fast travel · to (-437.6", play.Log);
                UnityEngine.StandIn.Keys.MouseMove(Vector2.zero);
                UnityEngine.StandIn.Keys.Down(KeyCode.Tab);
                play.Frames(3);
                UnityEngine.StandIn.Keys.MouseMove(new Vector2(-100f, -100f));
                play.Frames(5);
                UnityEngine.StandIn.Keys.Up(KeyCode.Tab);
                play.Frames(20);
                Assert.Equal("SPEED", SwingAbilityWheel.SelectedName);
                play.Keys(120, "0:W:100", "20:Space");
                for (int f = 0; f < 40 && !play.Log.Contains("it comes up at him"); f++) play.Frames(30);
                Assert.Contains("the man's megalodon: he runs across the water", play.Log);
                for (int f = 0; f < 60 && !play.Log.Contains("breach at him"); f++) play.Frames(30);
                Assert.Contains("[SWING] giant · breach at him", play.Log);

                // After the breach, back at the surface: Tab and the mouse right put SWING in hand, C
                // takes him under, the mouse looks at it and a held click webs it; Space pulls him in
                // on the line, Alt held grabs on and X punches: its bar fills, the hold shown falls.
                for (int f = 0; f < 900 && sea.mode != SwingApexGiant.SeaMega.Mode.Plunge; f++) play.Frames(1);
                Vector2 mouse = Vector2.zero;
                void Aim(int n) { for (int i = 0; i < n; i++) {
                    var cam = Camera.main.transform; Vector3 to = sea.Middle - cam.position, fw = cam.forward;
                    mouse += 0.5f * new Vector2(Mathf.DeltaAngle(Mathf.Atan2(fw.x, fw.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg) / 0.1432f,
                        (Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) - Mathf.Asin(fw.y)) * Mathf.Rad2Deg / 0.1146f);
                    UnityEngine.StandIn.Keys.MouseMove(mouse); play.Frames(1); } }
                UnityEngine.StandIn.Keys.MouseMove(mouse);
                play.Tap(KeyCode.Mouse0);
                UnityEngine.StandIn.Keys.Down(KeyCode.Tab);
                play.Frames(3);
                UnityEngine.StandIn.Keys.MouseMove(mouse = new Vector2(100f, 0f));
                play.Frames(5);
                UnityEngine.StandIn.Keys.Up(KeyCode.Tab);
                play.Frames(20);
                Assert.Equal("SWING", SwingAbilityWheel.SelectedName);
                for (int i = 0; i < 6 && !SwingGiantRide.Holding; i++)
                {
                    UnityEngine.StandIn.Keys.Down(KeyCode.C);
                    for (int f = 0; f < 120 && !SwingSwim.HeadUnder; f++) Aim(1);
                    UnityEngine.StandIn.Keys.Up(KeyCode.C);
                    Aim(30);
                    int from = play.Log.Length;
                    UnityEngine.StandIn.Keys.Down(KeyCode.Mouse0);
                    for (int f = 0; f < 90 && play.Log.IndexOf("a line at the megalodon", from) < 0; f++) Aim(1);
                    if (play.Log.IndexOf("a line at the megalodon", from) < 0) { UnityEngine.StandIn.Keys.Up(KeyCode.Mouse0); play.Frames(10); continue; }
                    Aim(30);
                    play.Tap(KeyCode.Space, 2);
                    UnityEngine.StandIn.Keys.Down(KeyCode.LeftAlt);
                    for (int f = 0; f < 400 && !SwingGiantRide.Holding; f++) Aim(1);
                    UnityEngine.StandIn.Keys.Up(KeyCode.Mouse0);
                    UnityEngine.StandIn.Keys.Up(KeyCode.LeftAlt);
                    play.Frames(5);
                }
                Assert.Contains("giant ride · pulled in on the line to its", play.Log);
                for (int i = 0; i < 3; i++) { play.Tap(KeyCode.X, 2); play.Frames(28); }
                Assert.Contains("giant ride · his fist into its", play.Log);
                Assert.InRange(sea.Harm01, 0.01f, 0.1f);

                // Its bar full (the editor's row), it sinks, THE ROCKS plays and the dam's end begins.
                SwingStoryApex.DevSeaBeat();
                for (int f = 0; f < 60 && !play.Log.Contains("apex tower · part: DamEnd"); f++) play.Frames(30);
                Assert.Contains("the sea: the megalodon's beaten (worn down from off it)", play.Log);
                for (int f = 0; f < 600 && SwingCutscene.Playing; f++) play.Frames(1);

                // Put on the dish's face 8 m behind the opening, W walks him in over the feed throat's
                // lip and he drops through to the core; T at its socket powers it.
                float yaw = motor.FacingYaw * Mathf.Deg2Rad;
                Vector3 back = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
                Assert.True(SwingFastTravel.ToSpot(motor, Dam("LightTop") - back * 8f + Vector3.up * 1.6f, out string why), why);
                play.Frames(30);
                play.Keys(180, "0:W:150");
                Assert.Contains("free run · VAULT", play.Log);
                play.Frames(120);
                Assert.Equal("Core", Field(apex, "lastBeat").ToString());
                Assert.True(SwingFastTravel.ToSpot(motor, Dam("ReceiverSocket") - Vector3.up, out why), why);
                play.Frames(30);
                play.Tap(KeyCode.T, 2);
                play.Frames(10);
                Assert.Equal("Return", Field(apex, "lastBeat").ToString());

                // WEB UP TO THE DISH: a click takes the mouse, the mouse looks up, LeftShift locks on
                // the dish's exit and a click webs him up to the dish.
                UnityEngine.StandIn.Keys.MouseMove(Vector2.zero);
                play.Tap(KeyCode.Mouse0);
                UnityEngine.StandIn.Keys.MouseMove(new Vector2(0f, 1000f));
                play.Frames(10);
                play.Tap(KeyCode.LeftShift, 2);
                play.Frames(10);
                Assert.Contains("[SWING] lock · on DishExit", play.Log);
                play.Tap(KeyCode.Mouse0, 2);
                for (int f = 0; f < 600 && Field(apex, "lastBeat").ToString() == "Return"; f++) play.Frames(1);
                Assert.Equal("Charge", Field(apex, "lastBeat").ToString());
                Assert.True(motor.transform.position.y > Dam("LightTop").y, "him at " + motor.transform.position);
                Assert.DoesNotContain("Exception", play.Log);
            }
        }

        [Fact]
        public void TheLastStrikeFromTheMapClimbsTheDamAndCrawlsOntoTheDish()
        {
            if (Apart.Ran(this)) return;
            using (var play = new Play())
            {
                // SANDBOX; M, the MISSIONS list's 20th row (THE LAST STRIKE) and T put him on the spillway
                // shore under the dam; a click takes the mouse.
                play.ToCards();
                var keys = new System.Collections.Generic.List<string> { "0:Return", "200:M", "230:DownArrow", "260:Return", "500:Return" };
                for (int i = 0; i < 20; i++) keys.Add((290 + 10 * i) + ":DownArrow");
                play.Keys(600, keys.ToArray());
                for (int f = 0; f < 20 && !play.Log.Contains("THE LAST STRIKE (a retry"); f++) play.Keys(50, "0:T");
                for (int f = 0; f < 600 && SwingCutscene.Playing; f++) play.Frames(1);
                play.Frames(60);
                var apex = UnityEngine.Object.FindFirstObjectByType<SwingStoryApex>();
                var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                Vector3 top = (Vector3)typeof(SwingDam).GetProperty("LightTop", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(null);
                play.Tap(KeyCode.Mouse0);
                // The mouse is kept on a point (it moves as he does): at = the point looked at.
                Vector2 mouse = Vector2.zero;
                Func<Vector3> at = () => top;
                void Aim(int n) { for (int i = 0; i < n; i++) {
                    var cam = Camera.main.transform; Vector3 to = at() - cam.position, fw = cam.forward;
                    mouse += 0.5f * new Vector2(Mathf.DeltaAngle(Mathf.Atan2(fw.x, fw.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg) / 0.1432f,
                        (Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) - Mathf.Asin(fw.y)) * Mathf.Rad2Deg / 0.1146f);
                    UnityEngine.StandIn.Keys.MouseMove(mouse); play.Frames(1); } }
                void Hold(KeyCode k, int most, Func<bool> till) {
                    UnityEngine.StandIn.Keys.Down(k); for (int f = 0; f < most && !till(); f++) Aim(1); UnityEngine.StandIn.Keys.Up(k); }

                // W, the mouse on the dish, climbs the dam's face to its crest.
                Aim(40);
                Hold(KeyCode.W, 1200, () => motor.Grounded && motor.transform.position.y > 40f);
                // From the crest, looked 13 m out past the dish and over it, a held click webs and Space
                // swings him under it, where he holds on to its underside.
                Vector3 outw = Vector3.ProjectOnPlane(motor.transform.position - top, Vector3.up).normalized;
                at = () => top + outw * 13f + Vector3.up * 3.5f;
                Aim(40);
                UnityEngine.StandIn.Keys.Down(KeyCode.Mouse0);
                play.Frames(20);
                Hold(KeyCode.Space, 300, () => motor.Climbing && motor.ClimbNormal.y < -0.6f);
                UnityEngine.StandIn.Keys.Up(KeyCode.Mouse0);
                Assert.True(motor.Climbing && motor.ClimbNormal.y < -0.6f, "him at " + motor.transform.position);
                // W, looked out, crawls him to the rim and over onto its face; W, looked at the opening,
                // walks him in over the feed throat's lip and he drops through to the core.
                at = () => top + outw * 40f;
                Hold(KeyCode.W, 360, () => motor.Grounded);
                Assert.True(motor.transform.position.y > top.y + 2f, "him at " + motor.transform.position);
                play.Frames(20);
                at = () => top;
                Aim(30);
                Hold(KeyCode.W, 180, () => false);
                Assert.Contains("free run · VAULT kong x1 'Feed throat'", play.Log);
                play.Frames(120);
                Assert.Equal("Core", apex.GetType().GetField("lastBeat", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(apex).ToString());
            }
        }

        static void Slot(string data, int n, string prefs)
        {
            Directory.CreateDirectory(Path.Combine(data, "Saves"));
            File.WriteAllText(Path.Combine(data, "Saves", "slot" + n + ".json"), "{ \"version\": 1, \"power\": \"NONE\", \"prefs\": [ " + prefs + " ] }");
        }

        static string Pref(string k, int i) => "{ \"k\": \"" + k + "\", \"t\": \"i\", \"i\": " + i + " }";

        static int Kept(int slot, string key) => Array.Find(SwingSaveGame.Peek(slot).prefs, p => p.k == key)?.i ?? 0;

        static string[] Every(string first, int from, int to, string key)
        {
            var keys = new System.Collections.Generic.List<string>(first.Split(' '));
            for (int f = from; f <= to; f += 40) keys.Add(f + ":" + key);
            return keys.ToArray();
        }

        [Fact]
        public void TheTrapsBlackHandsOverToTheLairWhereHisAnswerNamesHisSide()
        {
            if (Apart.Ran(this)) return;
            string data = Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Two slots at the trap, NONE in hand: on the hero's path the military take him, on
                // the villain's, joined at the glass, his men do (with his apology).
                Slot(data, 1, Pref("swing.story.path", 1) + ", " + Pref("swing.story.step", 22));
                Slot(data, 2, Pref("swing.story.path", 2) + ", " + Pref("swing.story.step", 22) + ", " + Pref("swing.story.office", 1));
                string station = Run(data, 3000, "[SWING] lair · free in the lair", Every("0:RightArrow 20:Return 40:Return", 1200, 3000, "Q"));
                Assert.Contains("[SWING] lair · the trap's black handed over: the military took him to the colonel's station", station);
                Assert.Contains("[SWING] lair · the card: THE COLONEL · THE STATION (swing.story.lair 3)", station);
                Assert.Contains("[SWING] lair · his answer: \"Yes, sir.\" to the colonel (swing.story.lair.answer 1)", station);
                Assert.DoesNotContain("nothing took the black over", station);
                Assert.Equal(SwingSides.Side.Military, SwingSides.Words(out string why));
                Assert.Contains("\"Yes, sir.\" to the colonel", why);
                Assert.Equal(3, Kept(1, "swing.story.lair"));
                Assert.Equal(1, Kept(1, "swing.story.lair.answer"));

                string sea = Run(data, 2400, "[SWING] lair · free in the lair", Every("0:RightArrow 20:Return 40:DownArrow 60:Return", 900, 2400, "E"));
                Assert.Contains("[SWING] lair · the trap's black handed over: his men took him to the Shark Man's base", sea);
                Assert.Contains("[SWING] lair · the card: THE SHARK MAN · THE BASE (swing.story.lair 1)", sea);
                Assert.Contains("[SWING] lair · the sub in the pen", sea);
                Assert.Contains("[SWING] lair · his answer: \"Not for you.\" to the Shark Man (swing.story.lair.answer 2)", sea);
                Assert.Equal(SwingSides.Side.None, SwingSides.Words(out why));
                Assert.Contains("\"Not for you.\" to the Shark Man", why);
                Assert.Equal(1, Kept(2, "swing.story.lair"));
                Assert.Equal(2, Kept(2, "swing.story.lair.answer"));

                // After the dam (step 100), with the station's keys and the jobs' map seen: the
                // side-job rings are up, and the map's lair entry (the third row, under HOME) takes
                // him back into the station.
                Slot(data, 3, Pref("swing.story.path", 1) + ", " + Pref("swing.story.step", 100) + ", " + Pref("swing.job.told", 1)
                    + ", " + Pref("swing.story.lair", 3) + ", " + Pref("swing.story.lair.answer", 1));
                string back = Run(data, 600, "[SWING] lair · in at", "0:RightArrow", "20:Return", "40:DownArrow", "60:Return",
                    "300:M", "340:DownArrow", "360:DownArrow", "380:DownArrow", "410:Return", "450:Return");
                Assert.True(SwingJobs.Reached);
                Assert.Contains(SwingJobs.All, j => j.ringAt != Vector3.zero);
                Assert.Contains("[SWING] lair · in at the station", back);
                Assert.DoesNotContain("Exception", station + sea + back);
            }
            finally
            {
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
