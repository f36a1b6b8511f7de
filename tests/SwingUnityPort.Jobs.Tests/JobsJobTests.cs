using System;
using System.IO;
using System.Reflection;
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

        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        [Fact]
        public void JobsCrimeRangeRingRunNews6AndTheJobsStartFromTheirRings()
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

                // A street crime: its clock brought near as the bus job's crime wave does, it is
                // staged away from him; fast travel takes him to it and he counts as there.
                SwingCrime.Soon(1f);
                for (int f = 0; f < 1500 && !SwingCrime.Active; f++) Frames(1);
                Assert.True(SwingCrime.Active);
                Assert.True(SwingFastTravel.ToSpot(motor, SwingCrime.Site + Vector3.up * 0.5f, out string whyCrime), whyCrime);
                Frames(30);
                var crime = UnityEngine.Object.FindFirstObjectByType<SwingCrime>();
                Assert.True((bool)Field(crime, "_heThere"));

                // The prison bus job: he stands in its ring and takes it with T (the crime is
                // stood down for it), then quits it from the pause menu's mission row.
                SwingJobs.Job bus = null;
                foreach (var j in SwingJobs.All) if (j.key == SwingJobs.BusKey) bus = j;
                Assert.NotNull(bus);
                Assert.NotEqual(Vector3.zero, bus.ringAt);
                Assert.True(SwingFastTravel.ToSpot(motor, bus.ringAt + Vector3.up * 0.1f, out string why), why);
                Frames(20);
                Tap(KeyCode.T);
                Frames(10);
                Assert.Equal(SwingJobs.BusKey, SwingJobs.Now);
                Assert.False(SwingCrime.Active);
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

                // The gun range: in the lesson ring T starts the lesson; the pause menu's quit ends it.
                Assert.True(SwingGunRange.Built);
                Assert.True(SwingFastTravel.ToSpot(motor, SwingGunRange.LessonRing + Vector3.up * 0.1f, out string whyRange), whyRange);
                Frames(20);
                Tap(KeyCode.T);
                Frames(5);
                Assert.True(SwingRangeMission.Running);
                // A hit in the first stage, then the pause menu's retry: the stage starts again
                // and its hit no longer counts.
                var lesson = UnityEngine.Object.FindFirstObjectByType<SwingRangeMission>();
                typeof(SwingRangeMission).GetMethod("Scored", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(lesson, new object[] { SwingGunRange.Stages[0].targets[0], 1f });
                Assert.Equal(1, (int)Field(lesson, "_hits"));
                SwingRangeMission.MenuRetry();
                Frames(5);
                Assert.Equal(0, (int)Field(lesson, "_hits"));
                Assert.Equal(0f, (float)Field(lesson, "_points"));
                SwingRangeMission.MenuQuit();
                Frames(5);
                Assert.False(SwingRangeMission.Running);

                // The ring run: on its start pad T starts it; the pause menu's quit ends it.
                Assert.True(SwingRingRun.StartPoint.HasValue);
                Assert.True(SwingFastTravel.ToSpot(motor, SwingRingRun.StartPoint.Value + Vector3.up * 0.1f, out string whyRing), whyRing);
                Frames(20);
                Tap(KeyCode.T);
                Frames(5);
                Assert.True(SwingRingRun.Running);
                // The start press let go is no tap: the run started once.
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(play.Log, @"\[SWING\] ring run · start"));
                SwingRingRun.Instance.MenuQuit();
                Frames(5);
                Assert.False(SwingRingRun.Running);

                // The rooftop run: on its start roof T starts it; landing on each roof's pad in turn
                // finishes it with its time.
                Assert.True(SwingRooftopRun.Start0.HasValue);
                Assert.True(SwingFastTravel.ToSpot(motor, SwingRooftopRun.Start0.Value + Vector3.up * 0.1f, out string whyRoof), whyRoof);
                Frames(20);
                Tap(KeyCode.T);
                Frames(5);
                Assert.True(SwingRooftopRun.Running);
                var roofRun = UnityEngine.Object.FindFirstObjectByType<SwingRooftopRun>();
                foreach (Vector3 pad in (System.Collections.Generic.List<Vector3>)Field(roofRun, "_pads"))
                {
                    Assert.True(SwingFastTravel.ToSpot(motor, pad + Vector3.up * 0.1f, out whyRoof), whyRoof);
                    Frames(10);
                }
                Assert.False(SwingRooftopRun.Running);

                // The web run: on its start roof T starts it (the press is not taken for a tap that
                // puts him back); passing each ring in turn finishes it.
                Assert.True(SwingWebRun.Start0.HasValue);
                Assert.True(SwingFastTravel.ToSpot(motor, SwingWebRun.Start0.Value + Vector3.up * 0.1f, out string whyWeb), whyWeb);
                Frames(20);
                Tap(KeyCode.T);
                Frames(5);
                Assert.True(SwingWebRun.Running);
                foreach (Vector3 gate in (System.Collections.Generic.List<Vector3>)Field(SwingWebRun.Instance, "_ring"))
                {
                    Assert.True(SwingFastTravel.ToSpot(motor, gate - Vector3.up * 0.9f, out whyWeb), whyWeb);
                    Frames(2);
                }
                Assert.False(SwingWebRun.Running);
                Assert.Matches(@"\[SWING\] web run · finish [0-9.]+ s \(his 14\.0\), 0 put back", play.Log);

                // The other jobs (the convoy's ring needs the island's wall, cliff and pickup marks):
                // once the last one's film is over, T in each ring takes the job (tried again while
                // it gets ready), and the pause menu's quit lets it go.
                var started = new System.Collections.Generic.List<string>();
                foreach (var j in SwingJobs.All)
                {
                    if (j.key == SwingJobs.BusKey || j.ringAt == Vector3.zero) continue;
                    for (int f = 0; f < 1200 && SwingCutscene.Playing; f++) Frames(1);
                    // The turn's ring, at the bridge's city end, is taken from the avenue's ground there.
                    Assert.True(j.key == SwingJobs.TurnKey ? SwingFastTravel.To(motor, j.ringAt.x * 6.76f, j.ringAt.z * 6.76f, out string whyJob)
                        : SwingFastTravel.ToSpot(motor, j.ringAt + Vector3.up * 0.1f, out whyJob), whyJob);
                    Frames(20);
                    for (int i = 0; i < 10 && SwingJobs.Now != j.key; i++)
                    {
                        Tap(KeyCode.T);
                        Frames(60);
                    }
                    if (SwingJobs.Now == j.key) started.Add(j.key);
                    if (j.key == SwingJobs.TurnKey && SwingJobs.Now == j.key)
                    {
                        // THE TURN: on the island THE DOOR slides open in the sea hall's end wall,
                        // and in the hall before it the APEX wing, at the hall's floor, is drawn.
                        for (int f = 0; f < 600 && SwingCutscene.Playing; f++) Frames(1);
                        Assert.True(SwingFastTravel.ToSpot(motor, SwingDam.BridgeIslandEnd + Vector3.up * 0.5f, out whyJob), whyJob);
                        for (int f = 0; f < 300 && !play.Log.Contains("dam · THE DOOR open"); f++) Frames(1);
                        Assert.Contains("[SWING] dam · THE DOOR open: 2.27 m up", play.Log);
                        Assert.True(SwingFastTravel.ToSpot(motor, SwingDam.SeaHallStart + Vector3.up * 0.3f, out whyJob), whyJob);
                        Frames(30);
                        Assert.Contains("[SWING] dam · the APEX wing drawn", play.Log);
                    }
                    if (j.key == SwingJobs.SniperKey && SwingJobs.Now == j.key)
                    {
                        // The sniper passes when his target goes down: once its film is over, put 4 m
                        // short of him in the look from the nest, V's web strike downs him.
                        for (int f = 0; f < 600 && SwingCutscene.Playing; f++) Frames(1);
                        Frames(5);
                        // The film's hush is lifted with it: his music plays.
                        var hushers = (System.Collections.Generic.HashSet<string>)typeof(SwingMusic)
                            .GetField("_hushers", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                        Assert.DoesNotContain("swing.job.sniper", hushers);
                        var target = (SwingActor)Field(UnityEngine.Object.FindFirstObjectByType<SwingJobSniper>(), "_target");
                        Vector3 ahead = Camera.main.transform.forward;
                        ahead = new Vector3(ahead.x, 0f, ahead.z).normalized;
                        Assert.True(SwingFastTravel.ToSpot(motor, target.Feet - ahead * 4f + Vector3.up * 0.5f, out whyJob), whyJob);
                        Frames(10);
                        for (int f = 0; f < 120 && !motor.Grounded; f++) Frames(1);
                        for (int i = 0; i < 4 && SwingJobs.Running; i++)
                        {
                            Tap(KeyCode.V);
                            Frames(12);
                        }
                        Assert.False(SwingJobs.Running);
                        Assert.Matches(@"\[SWING\] actor · The sniper's target (reeled in|thrown) by a web, down", play.Log);
                        Assert.Matches(@"job · the sniper: passed, the target's down, after the alarm", play.Log);
                    }
                    if (j.key == SwingJobs.GalaKey && SwingJobs.Now == j.key)
                    {
                        // The gala ends when he walks away: once its film is over, 10 s past its
                        // range abandons it with the pause menu's quit.
                        for (int f = 0; f < 600 && SwingCutscene.Playing; f++) Frames(1);
                        // The film's hush is lifted with it: the gala's music plays.
                        var hushers = (System.Collections.Generic.HashSet<string>)typeof(SwingMusic)
                            .GetField("_hushers", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                        Assert.DoesNotContain("swing.job.gala", hushers);
                        Assert.True(SwingFastTravel.ToSpot(motor, j.ringAt + new Vector3(400f, 0.5f, 0f), out whyJob), whyJob);
                        for (int f = 0; f < 800 && SwingJobs.Running; f++) Frames(1);
                        Assert.False(SwingJobs.Running);
                        Assert.Matches(@"mission range · THE ROOFTOP GALA: abandoned, \d+ m off \(its range 70 m\) for 10 s: QUIT MISSION", play.Log);
                    }
                    SwingMissionMenu.DoQuit();
                    Frames(5);
                    Assert.False(SwingJobs.Running);
                }
                Assert.Equal(new[] { SwingJobs.BankKey, SwingJobs.NewsKey, SwingJobs.SniperKey, SwingJobs.ConvoyKey, SwingJobs.SubwayKey, SwingJobs.GalaKey, SwingJobs.ZooKey, SwingJobs.CarrierKey, SwingJobs.PowerKey, SwingJobs.TurnKey, SwingJobs.TowerKey }, started);
                Assert.DoesNotContain("SwingApexGiant.TowerApe", play.Log);

                // News 6: near its truck the truck parks with its ring; in the ring T takes the job
                // (tried again while no crew is free yet).
                Assert.NotEqual(Vector3.zero, SwingSideJobs.NewsAt);
                Assert.True(SwingFastTravel.ToSpot(motor, SwingSideJobs.NewsAt + Vector3.right * 8f + Vector3.up * 0.5f, out string whyNews), whyNews);
                var side = UnityEngine.Object.FindFirstObjectByType<SwingSideJobs>();
                for (int f = 0; f < 600 && Field(side, "_truck").ToString() != "Parked"; f++) Frames(1);
                Assert.Equal("Parked", Field(side, "_truck").ToString());
                Vector3 ring = (Vector3)Field(side, "_newsRingAt");
                Assert.NotEqual(Vector3.zero, ring);
                Assert.True(SwingFastTravel.ToSpot(motor, ring + Vector3.up * 0.1f, out whyNews), whyNews);
                Frames(20);
                for (int i = 0; i < 10 && !SwingSideJobs.Running; i++)
                {
                    Tap(KeyCode.T);
                    Frames(120);
                }
                Assert.True(SwingSideJobs.Running);

                // The store fire: in a development build F10 takes him down the street from the
                // jewelry store and its run begins; the three trapped inside are set.
                Environment.SetEnvironmentVariable("SWING_DEVELOPMENT_BUILD", "1");
                Tap(KeyCode.F10);
                Environment.SetEnvironmentVariable("SWING_DEVELOPMENT_BUILD", null);
                Assert.True(SwingStoreFire.Running);
                for (int f = 0; f < 600 && !play.Log.Contains("store fire · the three are in"); f++) Frames(1);
                // Upstairs, from the stairs' top toward the barricade, Y kicks it down (the customer's
                // free) and a round finds the padlock (the clerk's free); once both are down the line,
                // #4 calls from the stock room. By him, facing him, Y talks, and Q (go back in for
                // him) gets him up and on his way out.
                Vector3 bar = SwingJewelryStore.BarricadeAt, up = SwingJewelryStore.StairsTop - bar;
                up.y = 0f;
                Assert.True(SwingFastTravel.ToSpot(motor, bar + up.normalized * 1.2f + Vector3.down * 0.7f, out string whyFire), whyFire);
                for (int i = 0; i < 12 && !play.Log.Contains("the barricade's down"); i++)
                {
                    Frames(20);
                    Tap(KeyCode.Y);
                }
                var padlock = SwingJewelryStore.Padlock.GetComponentInChildren<Collider>();
                Assert.True(SwingRangeTarget.TryStrike(padlock, padlock.bounds.center, default));
                for (int f = 0; f < 3000 && (!SwingStoreFire.HeardHelp || SwingCutscene.Playing); f++) Frames(1);
                Vector3 four = GameObject.Find("Store fire · Number four").transform.position;
                Assert.True(SwingFastTravel.ToSpot(motor, four + Quaternion.Euler(0f, SwingJewelryStore.FourYaw, 0f) * Vector3.forward * 1.2f, out whyFire), whyFire);
                motor.FaceYaw(SwingJewelryStore.FourYaw + 180f);
                for (int i = 0; i < 10 && !SwingStoreFire.Choosing; i++)
                {
                    Frames(26);
                    Tap(KeyCode.Y);
                }
                for (int i = 0; i < 30 && !SwingStoreFire.SavedFour; i++)
                {
                    Frames(6);
                    Tap(KeyCode.Q);
                }
                for (int f = 0; f < 600 && !play.Log.Contains("store fire · #4's up"); f++) Frames(1);

                log = play.Log;
            }
            Assert.Contains("[SWING] jobs · swing.job.bus", log);
            Assert.Contains("course mission · start:", log);
            Assert.Contains("course mission · COURSE QUIT", log);
            Assert.Contains("[SWING] crime · ", log);
            Assert.Contains("[SWING] range · lesson started", log);
            Assert.Contains("[SWING] side job · news 6: accepted", log);
            Assert.Contains("[SWING] ring run · start", log);
            Assert.Contains("[SWING] rooftop run · finish", log);
            Assert.Contains("[SWING] store fire · the three are in", log);
            Assert.Contains("[SWING] interact · TALK", log);
            Assert.Contains("[SWING] store fire · he's getting #4 out", log);
            Assert.Contains("[SWING] store fire · #4's up: following the way out", log);
        }

        [Fact]
        public void ThePowerJobPutsTheCityOutAndBringsItBackAndTheTurnOpens()
        {
            if (Apart.Ran(this)) return;
            // A story slot in the game's own save format: after the dam, the lair's card seen, the
            // other nine jobs the turn waits on ended.
            string data = Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "Saves"));
            string prefs = "{ \"k\": \"swing.story.path\", \"t\": \"i\", \"i\": 1 }, { \"k\": \"swing.story.step\", \"t\": \"i\", \"i\": 100 }, "
                + "{ \"k\": \"swing.story.lair\", \"t\": \"i\", \"i\": 3 }, { \"k\": \"swing.job.told\", \"t\": \"i\", \"i\": 1 }";
            foreach (string k in new[] { SwingJobs.BankKey, SwingJobs.NewsKey, SwingJobs.SniperKey, SwingJobs.ConvoyKey, SwingJobs.SubwayKey,
                                         SwingJobs.GalaKey, SwingJobs.ZooKey, SwingJobs.CarrierKey, SwingJobs.BusKey })
                prefs += ", { \"k\": \"" + k + "\", \"t\": \"i\", \"i\": 1 }";
            File.WriteAllText(Path.Combine(data, "Saves", "slot1.json"), "{ \"version\": 1, \"prefs\": [ " + prefs + " ] }");
            using (var play = new Play(data))
            {
                play.ToCards();
                play.Keys(60, "0:RightArrow", "20:Return", "40:Return");
                for (int f = 0; f < 900 && !play.Log.Contains("[SWING] save · loaded Slot 1"); f++) Frames(1);
                Frames(60);
                Assert.True(SwingJobs.Reached);
                Assert.False(SwingJobs.TurnOpen);

                // T in its ring at the plant takes it: the city goes dark out from the plant, the sky's glow with it.
                SwingJobs.Job power = null;
                foreach (var j in SwingJobs.All) if (j.key == SwingJobs.PowerKey) power = j;
                Assert.NotEqual(Vector3.zero, power.ringAt);
                var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                Assert.True(SwingFastTravel.ToSpot(motor, power.ringAt + Vector3.up * 0.1f, out string why), why);
                Frames(20);
                Tap(KeyCode.T);
                Assert.Equal(SwingJobs.PowerKey, SwingJobs.Now);
                for (int f = 0; f < 900 && SwingJobPowerGrid.Dark < 1f; f++) Frames(1);
                Assert.True(SwingJobPowerGrid.DarkAt(SwingJobPowerSet.Plant + Vector3.up));
                Assert.Equal(0f, Shader.GetGlobalVector(Shader.PropertyToID("_SkyCityGlow")).x);

                // Y at the plant brings it back, and the ending the turn waits for is kept.
                Tap(KeyCode.Y);
                for (int f = 0; f < 4000 && SwingJobs.Running; f++) Frames(1);
                Assert.False(SwingJobPowerGrid.Live);
                Assert.True(Shader.GetGlobalVector(Shader.PropertyToID("_SkyCityGlow")).x > 0f);
                Assert.Equal(1, SwingJobs.Ending(SwingJobs.PowerKey));
                Assert.True(SwingJobs.TurnOpen);
                Assert.Contains("[SWING] grid · every light back", play.Log);
                Assert.Contains("[SWING] jobs · swing.job.power: done, ending 1", play.Log);
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public void SniperLessonFromTheNestScoresAndTheMapShowsTheBest()
        {
            if (Apart.Ran(this)) return;
            using (var play = new Play())
            {
                play.ToCards();
                Tap(KeyCode.Return);
                Frames(120);
                var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                var gun = motor.GetComponent<SwingGunner>();
                var rig = UnityEngine.Object.FindFirstObjectByType<SwingCameraRig>();

                // At the nest (where the map's SNIPER LESSON takes him) Y starts the lesson: rooms
                // open in a tower in view, a man in each.
                Assert.True(SwingFastTravel.ToSpot(motor, SwingOverwatch.Nest.Value + Vector3.up * 0.1f, out string why), why);
                Frames(20);
                Tap(KeyCode.Y);
                Assert.True(SwingOverwatch.Running);
                Assert.Contains("[SWING] real cells · 3 windows opened on", play.Log);
                var men = new System.Collections.Generic.List<SwingRangeTarget>();
                foreach (var t in SwingRangeTarget.All)
                    if (t.Up && t.transform.parent.GetComponent<SwingFacadeWindows>() != null) men.Add(t);
                Assert.Equal(3, men.Count);

                // Through the scope (middle mouse) he holds over each man by the round's drop and fires.
                foreach (var man in men)
                    for (int shot = 0; shot < 3 && man.Up; shot++)
                    {
                        for (int i = 0; i < 4 && !gun.Scoped; i++) Tap(KeyCode.Mouse2);
                        for (int i = 0; i < 2; i++)
                        {
                            Vector3 eye = Camera.main.transform.position;
                            float flight = (man.Centre - eye).magnitude / gun.sniperBulletSpeed;
                            Vector3 aim = man.Centre + Vector3.up * (0.5f * gun.dropGravity * flight * flight) - eye;
                            rig.SnapLook(Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg, Mathf.Asin(aim.normalized.y) * Mathf.Rad2Deg);
                            Frames(5);
                        }
                        Tap(KeyCode.Mouse0);
                        for (int f = 0; f < 900 && SwingBulletCam.Active; f++) Frames(1);
                        Frames(60);
                    }
                Frames(10);
                Assert.False(SwingOverwatch.Running);
                var done = System.Text.RegularExpressions.Regex.Match(play.Log, @"\[SWING\] sniper lesson · done: 3/3 hit with \d+ rounds .* score (\d+) rank");
                Assert.True(done.Success, play.Log.Substring(play.Log.LastIndexOf("sniper lesson")));
                Assert.Equal("best " + done.Groups[1].Value, SwingOverwatch.BestText);
            }
        }

        // News 6 in the field: the reporter in the takers' hands at the crates, once he's at the pier
        // and the live film is over.
        static SwingActor HeldOnThePier(Play play, SwingPlayerMotor motor)
        {
            Assert.True(SwingFastTravel.ToSpot(motor, SwingJobNews6Field.Start + Vector3.up * 0.1f, out string why), why);
            for (int f = 0; f < 600 && !play.Log.Contains("the takers take her, live"); f++) Frames(1);
            for (int f = 0; f < 1200 && (SwingCutscene.Playing || !play.Log.Contains("held at the crates")); f++) Frames(1);
            Assert.Contains("job · news 6 in the field: held at the crates by 2 of his men", play.Log);
            return (SwingActor)Field(UnityEngine.Object.FindFirstObjectByType<SwingJobNews6>(), "_reporter");
        }

        [Fact]
        public void News6FromTheMapsMissionsFailsWhenTheReporterGoesDownAndItsEndingOpensTheTurn()
        {
            if (Apart.Ran(this)) return;
            string data = Path.Combine(Path.GetTempPath(), "swing-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var play = new Play(data))
                {
                    // SANDBOX; M, DownArrow and Return open the map's MISSIONS list, two DownArrows
                    // and Return travel to NEWS 6's ring at the station, and T takes it (tried again
                    // while it gets ready): the field is dressed on its pier with its people on their marks.
                    play.ToCards();
                    Tap(KeyCode.Return);
                    Frames(120);
                    var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                    play.Keys(200, "0:M", "30:DownArrow", "60:Return", "90:DownArrow", "105:DownArrow", "120:Return");
                    Assert.True((motor.transform.position - SwingJobNews6Station.RingAt).magnitude < 2f);
                    for (int i = 0; i < 10 && SwingJobs.Now != SwingJobs.NewsKey; i++) { Tap(KeyCode.T); Frames(60); }
                    Assert.Equal(SwingJobs.NewsKey, SwingJobs.Now);
                    Assert.Matches(@"news 6 in the field: accepted, the hero's: get the reporter back; the field dressed, .* 2 takers by the crates, 6 of 6 guards on their posts", play.Log);
                    Assert.True(SwingJobNews6Field.Up);

                    // At the pier the takers lead her to the crates; his web strike downs her and the job fails.
                    SwingActor her = HeldOnThePier(play, motor);
                    Assert.True((her.Feet - SwingJobNews6Field.Held).magnitude < 0.5f);
                    // The guards keep him in their sights as he moves, so a round may have put him down: he gets up first.
                    var him = motor.GetComponent<SwingPlayerCombatState>();
                    for (int f = 0; f < 600 && him.IsDown; f++) Frames(1);
                    Vector3 ahead = Camera.main.transform.forward;
                    ahead = new Vector3(ahead.x, 0f, ahead.z).normalized;
                    float back = 4f;
                    while (back > 1.5f && !SwingJobNews6Field.OverDeck(her.Feet - ahead * back)) back -= 0.5f;
                    Assert.True(SwingFastTravel.ToSpot(motor, her.Feet - ahead * back + Vector3.up * 0.5f, out string why), why);
                    for (int f = 0; f < 120 && !motor.Grounded; f++) Frames(1);
                    for (int i = 0; i < 4 && SwingJobs.Running; i++) { Tap(KeyCode.V); Frames(12); }
                    Assert.False(SwingJobs.Running);
                    Assert.Contains("job · news 6 in the field: over, failed: THE REPORTER IS DOWN", play.Log);
                }

                // A STORY slot, in the game's own save format, past the dam with the colonel's lair
                // card seen and every job but News 6 ended (the power job's too): THE TURN waits on it.
                Directory.CreateDirectory(Path.Combine(data, "Saves"));
                var prefs = new System.Text.StringBuilder("{ \"version\": 1, \"prefs\": [");
                foreach (var (k, v) in new[] { ("swing.story.path", 1), ("swing.story.step", 100), ("swing.story.lair", 3), ("swing.story.lair.answer", 1),
                    ("swing.job.told", 1), (SwingJobs.BankKey, 1), (SwingJobs.SniperKey, 1), (SwingJobs.ConvoyKey, 1), (SwingJobs.SubwayKey, 1),
                    (SwingJobs.GalaKey, 1), (SwingJobs.ZooKey, 1), (SwingJobs.CarrierKey, 1), (SwingJobs.PowerKey, 1), (SwingJobs.BusKey, 1) })
                    prefs.Append(" { \"k\": \"" + k + "\", \"t\": \"i\", \"i\": " + v + " },");
                File.WriteAllText(Path.Combine(data, "Saves", "slot1.json"), prefs.ToString().TrimEnd(',') + " ] }");
                using (var play = new Play(data))
                {
                    play.ToCards();
                    play.Keys(200, "0:RightArrow", "20:Return", "40:Return");
                    Assert.Contains("[SWING] save · loaded Slot 1", play.Log);
                    Assert.False(SwingJobs.TurnOpen);
                    var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                    Assert.True(SwingFastTravel.ToSpot(motor, SwingJobNews6Station.RingAt + Vector3.up * 0.1f, out string why), why);
                    Frames(20);
                    for (int i = 0; i < 10 && SwingJobs.Now != SwingJobs.NewsKey; i++) { Tap(KeyCode.T); Frames(60); }
                    Assert.Equal(SwingJobs.NewsKey, SwingJobs.Now);

                    // Y (T) by her at the crates frees her: passed, ending 1, and THE TURN is open.
                    SwingActor her = HeldOnThePier(play, motor);
                    Vector3 by = her.Feet + (SwingJobNews6Field.Start - her.Feet).normalized * 1.5f;
                    Assert.True(SwingFastTravel.ToSpot(motor, by + Vector3.up * 0.3f, out why), why);
                    Frames(10);
                    for (int i = 0; i < 4 && SwingJobs.Running; i++) { Tap(KeyCode.T); Frames(10); }
                    Assert.False(SwingJobs.Running);
                    Assert.Contains("[SWING] jobs · swing.job.news6: done, ending 1", play.Log);
                    Assert.Equal(1, SwingJobs.Ending(SwingJobs.NewsKey));
                    Assert.True(SwingJobs.TurnOpen);
                }
            }
            finally
            {
                if (Directory.Exists(data)) Directory.Delete(data, true);
            }
        }
    }
}
