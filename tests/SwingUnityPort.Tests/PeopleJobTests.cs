using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Swing.UnityPort;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SwingUnityPort.Tests
{
    /// One run of the game from its start into SANDBOX, shared by the people's jobs.
    public sealed class PeopleRun : IDisposable
    {
        readonly Play _play = new Play();
        public string Output => _play.Log;

        public PeopleRun()
        {
            _play.ToCards();
            Key(KeyCode.Return);
            Frames(120);
            // The scene's bullets (SwingStart's table does not make them yet).
            if (SwingBullets.Instance == null) new GameObject("SwingBullets").AddComponent<SwingBullets>();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++) Player.Frame();
        }

        public static void Key(KeyCode k)
        {
            Keys.Down(k);
            Player.Frame();
            Keys.Up(k);
            Player.Frame();
        }

        public void Dispose()
        {
            _play.Dispose();
        }
    }

    public class PeopleJobTests : IClassFixture<PeopleRun>
    {
        readonly PeopleRun _run;

        public PeopleJobTests(PeopleRun run)
        {
            _run = run;
        }

        static SwingOpponent Standing(int skip)
        {
            return SwingOpponentDirector.Live.Opponents.Where(o => !SwingOpponentDirector.Off(o) && o.state == "stand").Skip(skip).First();
        }

        [Fact]
        public void SandboxIsChosenAndTheMenAreOut()
        {
            Assert.Equal(SwingHomeScreen.Mode.Sandbox, SwingHomeScreen.Chosen);
            Assert.Contains("[SWING] men on foot · 28 bodies", _run.Output);
        }

        [Fact]
        public void BystandersWalk()
        {
            var by = UnityEngine.Object.FindFirstObjectByType<SwingBystanders>();
            var civs = by.Civs.ToArray();
            var before = civs.Select(c => c.pos).ToArray();
            PeopleRun.Frames(60);
            Assert.True(civs.Where((c, i) => (c.pos - before[i]).magnitude > 0.5f).Count() > 5);
        }

        [Fact]
        public void ABlowFellsAManIntoARagdoll()
        {
            var o = Standing(0);
            Vector3 at = o.N[1].pos;
            SwingOpponentDamage.Hit(o, 1f, 0f, 120f, 40f);
            Assert.True(o.health < o.maxHealth);
            PeopleRun.Frames(30);
            Assert.NotEqual("stand", o.state);
            Assert.True((o.N[1].pos - at).magnitude > 1f);
        }

        [Fact]
        public void ARoundHurtsAMan()
        {
            var o = Standing(1);
            float hp = o.health;
            SwingBullets.Instance.FireFrom(o.N[1].pos + new Vector3(30f, 0f, 0f), new Vector3(-1f, 0f, 0f), 100f, 0f);
            PeopleRun.Frames(10);
            Assert.True(o.health < hp);
        }

        [Fact]
        public void AGrenadeBlastKillsAManBeside()
        {
            var o = Standing(2);
            var g = SwingGrenade.Make();
            g.transform.position = o.N[0].pos / 6.76f + Vector3.right;
            g.Arm(null);
            PeopleRun.Frames(300);
            Assert.Contains("his grenade went off", _run.Output);
            Assert.True(o.health < o.maxHealth);
            Assert.NotEqual("stand", o.state);
        }

        [Fact]
        public void HisPunchFellsAManOfAGangFight()
        {
            // Past the swoop in, a gang fight called in as the tutorial calls it, again every
            // second till one is: its men stand idle, not on guard. He is put a metre off one,
            // facing him, and X punches.
            PeopleRun.Frames(60);
            SwingCrime.StandDown();
            typeof(SwingCrime).GetField("NextKind", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, "GANG FIGHT");
            bool on = false;
            for (int i = 0; i < 20 && !(on = SwingCrime.CallIn(500f, 1300f)); i++) PeopleRun.Frames(60);
            Assert.True(on, SwingCrime.Name + " " + SwingOpponentDirector.Live.enemiesEnabled);
            var men = SwingOpponentDirector.Live.Opponents.Where(m => m.crimeMan && !m.Dead).ToList();
            var o = men.First(m => m.state == "stand");
            var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            var combat = motor.GetComponent<SwingCombat>();
            float Health() => men.Sum(m => m.health);
            float hp = Health();
            float[] had = men.Select(m => m.health).ToArray();
            // He may still be settling from the move, the man may have stepped off, or something
            // may stand on that side and lift him out of reach: before each of up to eight
            // punches he is put a metre off him again, each time on the next side round him,
            // facing him. The blow may land on the man's mate beside him: it counts too.
            for (int i = 0; i < 8 && Health() >= hp; i++)
            {
                float yaw = 90f * i, r = yaw * Mathf.Deg2Rad;
                Assert.True(SwingFastTravel.To(motor, o.N[1].pos.x - 6.76f * Mathf.Sin(r), o.N[1].pos.z - 6.76f * Mathf.Cos(r), out string why), why);
                motor.FaceYaw(yaw);
                PeopleRun.Frames(5);
                // X is held till his swing starts (it is read on a physics step).
                Keys.Down(KeyCode.X);
                for (int f = 0; f < 10 && !combat.Active; f++) PeopleRun.Frames(1);
                Keys.Up(KeyCode.X);
                PeopleRun.Frames(30);
            }
            float now = Health();
            var hit = men.Where((m, i) => m.health < had[i]).FirstOrDefault() ?? o;
            string state = hit.state, seen = "time ×" + Time.timeScale + ", " + string.Join("; ", men.Select(m => m.state + " " + m.health + " at " + (m.N[1].pos / 6.76f - motor.transform.position).ToString("F1")));
            // The fight is called off, so its men don't roam into the other facts.
            SwingCrime.StandDown();
            Assert.True(now < hp, seen);
            Assert.NotEqual("stand", state);
        }

        [Fact]
        public void TheScopeRidesTheBullet()
        {
            var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            var gun = motor.GetComponent<SwingGunner>();
            string had = SwingAbilityWheel.SelectedName;

            // Through the scope (the view button, middle mouse, twice) the camera rides the round.
            var civ = SwingBystanders.Instance.Civs.First(c => c.routeActive && c.state == "stand" && !c.isDead && !c.posted && c.panicT <= 0f);
            Assert.True(SwingFastTravel.ToSpot(motor, civ.pos / 6.76f + Vector3.up * 0.5f, out string why), why);
            SwingAbilityWheel.Reselect("GUNNER");
            PeopleRun.Frames(30);
            PeopleRun.Key(KeyCode.Mouse2);
            PeopleRun.Key(KeyCode.Mouse2);
            bool scoped = gun.Scoped;
            Keys.Down(KeyCode.Mouse0);
            for (int f = 0; f < 60 && !SwingBulletCam.Active; f++) PeopleRun.Frames(1);
            Keys.Up(KeyCode.Mouse0);
            bool rides = SwingBulletCam.Active;
            PeopleRun.Frames(5);
            for (int f = 0; f < 900 && SwingBulletCam.Active; f++) PeopleRun.Frames(1);
            SwingAbilityWheel.Reselect(had);
            PeopleRun.Frames(10);
            Assert.True(scoped);
            Assert.True(rides);
        }

        [Fact]
        public void TheRivalComesForHim()
        {
            var rival = UnityEngine.Object.FindFirstObjectByType<SwingRival>();
            var player = GameObject.Find("Player");
            Vector3 to = rival.pos / 6.76f + new Vector3(8f, 1f, 0f);
            var rb = player.GetComponent<Rigidbody>();
            if (rb != null) rb.position = to;
            player.transform.position = to;
            PeopleRun.Frames(120);
            Assert.Contains("[SWING] rival · " + SwingRival.VillainName + " comes for him", _run.Output);
        }

        sealed class Victim : ISwingMeleeVictim
        {
            public int Blows;
            public bool PunchThreat => false;
            public bool IsDown => false;
            public void TakeMeleeBlow(float fx, float fz, float power, float up, bool heavy) { Blows++; }
        }

        [Fact]
        public void AMansJabLandsOnHimThoughHeMovedSinceHisAim()
        {
            // A crook re-aims at him 3 units off; before the next re-aim he has stepped half a
            // metre aside, and the man's jab reaches its impact: it lands on him.
            var opps = SwingOpponentDirector.Live.Opponents;
            var o = opps.First(m => !SwingOpponentDirector.Off(m) && m.state == "stand" && !m.armyMan && !m.leaving && !m.drawHold
                && !m.populationDisabled && !m.gun && !m.armyHold && !SwingSides.FightsFor(m) && SwingCombatWeb.HeldCountFor(m) == 0);
            int index = opps.ToList().IndexOf(o);
            string faction = o.faction; bool alarm = SwingOpponentAI.CrookAlarm;
            o.faction = "crook"; o.hunts = null; o.cityCrook = false; SwingOpponentAI.CrookAlarm = false;
            Vector3 aimed = new Vector3(o.anchor.x + 3f, o.N[1].pos.y - 5.2f, o.anchor.z);
            o.tgtCd = 0f;
            SwingOpponentAI.Target(o, 0f, opps, index, aimed);
            SwingOpponentAI.BeginAttack(o, "jab");
            o.attackT = o.attackDur * o.attackImpact;
            var him = new Victim();
            SwingOpponentAI.StepStanding(o, index, 1f / 60f, opps, aimed + new Vector3(0f, 0f, 3.38f), Vector3.zero, false, him);
            o.faction = faction; SwingOpponentAI.CrookAlarm = alarm; o.aiMode = "circle";
            Assert.Equal(1, him.Blows);
        }

        [Fact]
        public void TheRivalBacksOffSideways()
        {
            // Backing off after a combo, facing him straight down +z, the rival steps sideways
            // (along x), not on toward him.
            var rival = UnityEngine.Object.FindFirstObjectByType<SwingRival>();
            string mode = rival.mode;
            rival.punchT = 0f; rival.hitT = 0f; rival.mode = "backoff"; rival.aiCool = 1f;
            rival.facing = 0f; rival.vel = Vector3.zero;
            typeof(SwingRival).GetMethod("StepAI", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(rival, new object[] { 0.1f, 0f, 10f, 10f });
            Vector3 v = rival.vel;
            rival.mode = mode;
            Assert.True(Mathf.Abs(v.z) < 1e-4f && Mathf.Abs(v.x) > 0.5f, v.ToString());
        }

        [Fact]
        public void TheArmyComesAtHimAndShootsHim()
        {
            // He is put down on a street spot; a unit of three, begun as the warehouse chapter
            // begins the army, is made real on street spots 20 to 35 m round him, free and firing.
            var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            var me = motor.GetComponent<SwingPlayerCombatState>();
            Vector3? at = null;
            while (!at.HasValue) at = SwingOpponentDirector.CrimeSpot(motor.transform.position * 6.76f, 0f, 200f);
            Assert.True(SwingFastTravel.ToSpot(motor, at.Value / 6.76f + Vector3.up * 0.1f, out string why), why);
            PeopleRun.Frames(30);
            var posts = new System.Collections.Generic.List<Vector3>();
            while (posts.Count < 3) { var q = SwingOpponentDirector.CrimeSpot(at.Value, 135f, 236f); if (q.HasValue) posts.Add(q.Value / 6.76f); }
            SwingArmy.Begin(false);
            int u = SwingArmy.AddUnit("the street", SwingArmy.Kind.Foot, posts, 0f, false);
            for (int i = 0; i < 3; i++) SwingArmy.ManNext(u, false, false, true);
            Func<float> nearest = () => SwingArmy.Slots.Where(q => q.unit == u).Min(q => (q.man.anchor - at.Value).magnitude);
            float hp = me.health, far = nearest();
            for (int f = 0; f < 1200 && me.health >= hp; f++) PeopleRun.Frames(1);
            float near = nearest(), hurt = me.health;
            SwingArmy.Clear();
            Assert.True(near < far);
            Assert.True(hurt < hp);
        }
    }
}
