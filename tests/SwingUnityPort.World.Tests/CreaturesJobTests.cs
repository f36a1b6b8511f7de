using System;
using System.Collections.Generic;
using System.Reflection;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class CreaturesJobTests
    {
        /// Where the zoo's bears and wolves stand, the bodies of the listed animals (monkeys,
        /// reptiles) and each bird of the flocks (pigeons, gulls), each by who it is.
        static Dictionary<object, Vector3>[] Where()
        {
            var at = new[] { new Dictionary<object, Vector3>(), new Dictionary<object, Vector3>(), new Dictionary<object, Vector3>() };
            foreach (var b in SwingZooBeasts.Animals) if (b != null) at[0][b] = b.Feet;
            foreach (var b in SwingAnimals.Bodies) if (b.root != null) at[1][b] = b.root.position;
            foreach (var f in SwingAnimals.Flocks)
                for (int i = 0; i < f.Count; i++) at[2][(f, i)] = f.At(i);
            return at;
        }

        /// How many of a group moved over 10 cm between the two looks.
        static int Moved(Dictionary<object, Vector3>[] a, Dictionary<object, Vector3>[] b, int group)
        {
            int n = 0;
            foreach (var kv in a[group])
                if (b[group].TryGetValue(kv.Key, out Vector3 now) && (now - kv.Value).sqrMagnitude > 0.01f) n++;
            return n;
        }

        [Fact]
        public void AtTheZooItsAnimalsAndTheBirdsMove()
        {
            if (Apart.Ran(this)) return;
            using var play = new Play();
            play.ToCards();
            play.Keys(140, "0:Return");
            Assert.Equal(SwingHomeScreen.Mode.Sandbox, SwingHomeScreen.Chosen);

            // On the ground at the zoo's plaza by its avenue, as fast travel puts him.
            var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            long was = GC.GetTotalMemory(true);
            Vector3 plaza = SwingZooLand.W(0f, 0f, 0f);
            Assert.True(SwingFastTravel.To(motor, plaza.x * 6.76f, plaza.z * 6.76f, out string why), why);
            play.Frames(200);
            // Escape, up to Settings, down to the SANDBOX page, into its rows, down to "Giant pace"
            // and one step right: the giant forms' pace the giant's code reads (PaceK) is 1.05.
            foreach (var k in new[] { KeyCode.Escape, KeyCode.UpArrow, KeyCode.UpArrow, KeyCode.UpArrow, KeyCode.UpArrow, KeyCode.Return,
                KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.RightArrow,
                KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow, KeyCode.DownArrow,
                KeyCode.RightArrow, KeyCode.Backspace, KeyCode.Backspace, KeyCode.Escape })
                play.Tap(k, 2);
            Assert.Equal(1.05f, SwingApexGiant.PaceK, 3);
            Assert.False(SwingPauseMenu.Showing || SwingSettingsMenu.IsOpen, "the pause or settings stayed up");
            // A blast the game sets off breaks the woods' back wall by the wolves' ramp: the wolves
            // start out through the hole (asked after below).
            SwingAircraft.Detonate(SwingZooPlan.W(136f, 0f, SwingZooPlan.WolfV1 - 1f), 6f, false, "car_explode");
            var before = Where();
            play.Frames(120);
            var after = Where();
            int beasts = Moved(before, after, 0), bodies = Moved(before, after, 1), birds = Moved(before, after, 2);
            long memory = GC.GetTotalMemory(true) - was;
            string log = play.Log;

            Assert.True(beasts > 0, $"zoo beasts moved: {beasts} of {after[0].Count}");
            Assert.True(bodies > 0, $"animal bodies moved: {bodies} of {after[1].Count}");
            Assert.True(birds > 0, $"birds moved: {birds} of {after[2].Count}");
            Assert.True(memory < 1500L << 20, $"memory grew {memory >> 20} MB at the zoo");
            // The zoo job's army trucks read the dam yard's points on the way: a runaway list there
            // ends in OutOfMemoryException (caught and logged), the monkeys' arms must pose.
            Assert.False(log.Contains("OutOfMemoryException"), "a runaway allocation: OutOfMemoryException in the log");
            Assert.False(log.Contains("SwingPrimate.Aim"), "a primate's pose threw");
            Assert.Contains("[SWING] zoo beasts · awake", log);

            // Put down in the grotto 3 m from a bear, he is threatened: its mood goes dark (< -0.5).
            Vector3 mid = SwingZooPlan.W(215f, 0f, -111f);
            SwingBeast bear = null;
            foreach (var b in SwingZooBeasts.Animals)
            {
                if (b == null || b.kind != SwingBeast.Kind.Bear || !b.Shown || b.Down) continue;
                Vector3 by = b.Feet + (new Vector3(mid.x, b.Feet.y, mid.z) - b.Feet).normalized * 3f;
                Assert.True(SwingFastTravel.To(motor, by.x * 6.76f, by.z * 6.76f, out why), why);
                play.Frames(90);
                bear = b;
                if (b.Mood < -0.5f) break;
            }
            Assert.True(bear != null && bear.Mood < -0.5f, $"a bear by him, its mood: {bear?.Mood}");

            // Back on the plaza: a wolf out through the hole is loose, and it walks on.
            Assert.True(SwingFastTravel.To(motor, plaza.x * 6.76f, plaza.z * 6.76f, out why), why);
            for (int i = 0; i < 80 && SwingZooBeasts.LooseCount == 0; i++) play.Frames(30);
            SwingBeast wolf = null;
            foreach (var b in SwingZooBeasts.Animals) if (b != null && SwingLooseAnimals.IsLoose(b.transform)) wolf = b;
            Assert.True(wolf != null, "no wolf loose after the blast");
            Vector3 at = wolf.Feet;
            play.Frames(60);
            Assert.True((wolf.Feet - at).sqrMagnitude > 0.25f, $"the loose wolf stood: {at} {wolf.Feet}");
            // Hurt on its way out by a hand not his, it bolts; the bolt over, it takes the way out again
            // rather than standing where it was.
            var zoo = typeof(SwingZooBeasts).GetField("_it", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            object life = null;
            foreach (var l in (System.Collections.IEnumerable)typeof(SwingZooBeasts).GetField("_lives", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(zoo))
                if (ReferenceEquals(l.GetType().GetField("b").GetValue(l), wolf)) life = l;
            Func<bool> outOfZoo = () => (bool)life.GetType().GetField("outOfZoo").GetValue(life);
            Func<string> act = () => life.GetType().GetField("act").GetValue(life).ToString();
            Assert.False(outOfZoo(), "the loose wolf is already out of the zoo");
            wolf.Hurt(wolf);
            Assert.Equal("Bolt", act());
            bool onItsWay = false;
            for (int i = 0; i < 480 && !onItsWay; i++) { play.Frames(1); onItsWay = outOfZoo() || act() == "Leave"; }
            Assert.True(onItsWay, "the hurt wolf stays " + act() + " in the zoo, off its way out");

            // Without the suit (GUNNER), dropped 3 m into the sea off the east shore, he treads water and a fin stalks him.
            SwingAbilityWheel.Reselect("GUNNER");
            Assert.True(SwingFastTravel.ToSpot(motor, new Vector3((SwingShoreline.EastEdge(0f) + 400f) / 6.76f, 3f, 0f), out why), why);
            Func<bool> fin = () => Array.Exists(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Shark (stalking)");
            for (int i = 0; i < 150 && !fin(); i++) play.Frames(1);
            Assert.True(fin(), "no shark stalks him; swimming " + SwingSwim.Holding + ", suit " + SwingSwim.Suit);

            // Dropped into the water 3 m off a flock of gulls floating there, he puts it up: the flock lifts off.
            var gulls = UnityEngine.Object.FindFirstObjectByType<SwingSeagulls>();
            var flocks = (System.Collections.IList)typeof(SwingSeagulls).GetField("_flocks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(gulls);
            Func<object, string, object> of = (o, name) => o.GetType().GetField(name).GetValue(o);
            object raft = null;
            for (int i = 0; i < 120 && raft == null; i++)
            {
                play.Frames(10);
                foreach (var f in flocks) if (of(f, "state").ToString() == "Float") raft = f;
            }
            Assert.True(raft != null, "no flock of gulls floats on the water off the east shore");
            Vector3 gull = (Vector3)of(((System.Collections.IList)of(raft, "birds"))[0], "pos");
            Assert.True(SwingFastTravel.ToSpot(motor, gull + new Vector3(3f, 3f, 0f), out why), why);
            play.Frames(30);
            Assert.True(of(raft, "state").ToString() is "Scatter" or "Circle", "the floating flock stays " + of(raft, "state") + " with him 3 m off");

            // Back on the plaza as the Shark Man (earned, picked as the settings' character row does),
            // CHANGE FORM in hand, he grows into the giant ape and X swings its fist home.
            SwingFinalVillain.Award(SwingFinalVillain.Who.SharkMan);
            SwingFinalVillain.Wanted = 1;
            Assert.True(SwingFastTravel.To(motor, plaza.x * 6.76f, plaza.z * 6.76f, out why), why);
            for (int i = 0; i < 600 && !SwingFinalVillain.On; i++) play.Frames(1);
            SwingAbilityWheel.Reselect(SwingApexGiant.SetName);
            Assert.True(SwingApexGiant.LabPick("APE"), "no giant ape to pick");
            for (int i = 0; i < 600 && SwingApexGiant.LabForm != "APE"; i++) play.Frames(1);
            play.Tap(KeyCode.X, 2);
            var hitAt = typeof(SwingApexGiant).GetField("_apeLastHit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            var ape = UnityEngine.Object.FindFirstObjectByType<SwingApexGiant>();
            for (int i = 0; i < 120 && (float)hitAt.GetValue(ape) == 0f; i++) play.Frames(1);
            Assert.True((float)hitAt.GetValue(ape) > 0f, "the giant ape's fist never landed; form " + SwingApexGiant.LabForm);
            play.Frames(20);
            Assert.DoesNotContain("at Swing.UnityPort.SwingApexGiant.", play.Log);
        }
        /// The giant forms' measures and a held primate's hold, as the Shark Man (earned, picked as the
        /// settings' character row does) with CHANGE FORM in hand: the ape walked into the start roof's
        /// block hauls over it, its body braced on the wall; on the street the cat's RT (E) pounces and
        /// the crocodile's lunges it forward; the ape jumped (Space) between towers reaches for a face
        /// with RT and hangs by that hand, and killed there its hand keeps the hold.
        [Fact]
        public void TheGiantApeHangsTheCatPouncesTheCrocodileLunges()
        {
            if (Apart.Ran(this)) return;
            using var play = new Play();
            play.ToCards();
            play.Keys(140, "0:Return");
            var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            var giant = UnityEngine.Object.FindFirstObjectByType<SwingApexGiant>();
            SwingFinalVillain.Award(SwingFinalVillain.Who.SharkMan);
            SwingFinalVillain.Wanted = 1;
            for (int i = 0; i < 600 && !SwingFinalVillain.On; i++) play.Frames(1);
            // From a standstill, W with E (his animal sprint) held: the burst starts as he gets going
            // and runs him faster (it is not cut off as he passes 0.5 m/s, with a 2 s rest after).
            Vector3 stood = motor.transform.position;
            float most = SwingFinalVillain.BurstK;
            UnityEngine.StandIn.Keys.Down(KeyCode.W);
            UnityEngine.StandIn.Keys.Down(KeyCode.E);
            for (int i = 0; i < 60; i++) { play.Frames(1); most = Mathf.Max(most, SwingFinalVillain.BurstK); }
            UnityEngine.StandIn.Keys.Up(KeyCode.W);
            UnityEngine.StandIn.Keys.Up(KeyCode.E);
            Assert.True(most > 1.15f, $"no burst from a standstill: BurstK at most {most:0.000}");
            Assert.True(SwingFastTravel.ToSpot(motor, stood, out string back), back);
            play.Frames(30);
            void Become(string form)
            {
                SwingAbilityWheel.Reselect(SwingApexGiant.SetName);
                Assert.True(SwingApexGiant.LabPick(form), "no giant " + form + " to pick");
                for (int i = 0; i < 600 && SwingApexGiant.LabForm != form; i++) play.Frames(1);
                Assert.Equal(form, SwingApexGiant.LabForm);
            }
            Become("APE");
            play.Keys(160, "0:W:150");
            Assert.Contains("braced on a wall", play.Log);

            // The street between Tower_-9_0_0 and Tower_-8_0_0 (x -491.7 to -463.8 at z -27).
            Assert.True(SwingFastTravel.To(motor, -477.7f * 6.76f, -27f * 6.76f, out string why), why);
            Become("CAT");
            play.Keys(60, "30:E:3");
            Assert.Contains("cat · pounce at", play.Log);
            Become("CROCODILE");
            play.Frames(90);
            Vector3 from = motor.transform.position;
            play.Keys(60, "0:E:3");
            Assert.Contains("crocodile: lunge", play.Log);
            Assert.True((motor.transform.position - from).magnitude > 2f, $"the lunge went {(motor.transform.position - from).magnitude:0.00} m");

            // Back on that street Space jumps the ape and E in the air reaches for a face: the
            // right hand takes it and he hangs by it while E is held.
            const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Instance;
            Assert.True(SwingFastTravel.To(motor, -477.7f * 6.76f, -27f * 6.76f, out why), why);
            Become("APE");
            var ape = typeof(SwingApexGiant).GetProperty("Ape", Own).GetValue(giant);
            var primate = (SwingPrimate)ape.GetType().GetProperty("Primate").GetValue(ape);
            play.Keys(40, "0:Space", "15:E:60");
            Assert.True((bool)typeof(SwingApexGiant).GetField("_apeHanging", Own).GetValue(giant), "the ape hangs from nothing");
            Assert.True(primate.LegsHung && primate.grip[1].HasValue, "its body holds nothing: " + primate.act);
            SwingPlayerDamage.Hurt(null, 1000f, "a test's blow");
            play.Frames(5);
            Assert.Contains("the ape dies on the face", play.Log);
            Assert.False(primate.deathHold.HasValue, "its limp body never took the death hold");
            Assert.DoesNotContain("at Swing.UnityPort.SwingPrimate.", play.Log);
        }
    }
}
