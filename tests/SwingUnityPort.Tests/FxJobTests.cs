/*
 * Tests two effect paths of the port. One renders the car synth's voice at idle and at 6000 rpm
 * and compares how often each voice crosses zero. The other enters sandbox mode, calls SwingFx
 * effects directly and arms a grenade, counting particles near each point with ParticlesNear. It
 * then scans the play log for exceptions or effects-layer messages.
 */
using System;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace SwingUnityPort.Tests
{
    public class FxJobTests
    {
        private readonly ITestOutputHelper _out;

        public FxJobTests(ITestOutputHelper output) { _out = output; }

        [Fact]
        public void TheCarSynthsSamplesFollowTheRevs()
        {
            float[] idle = Voice(SwingCarSynthCore.IdleRpm);
            float[] high = Voice(6000f);
            // Any sample larger than 1e-4 in size shows the idle voice is not silent.
            Assert.Contains(idle, s => Math.Abs(s) > 1e-4f);
            // more revs, more firing pulses: the voice crosses zero more often
            Assert.True(Crossings(high) > Crossings(idle), Crossings(idle) + " vs " + Crossings(high));
        }

        [Fact]
        public void InSandboxEffectsEmitWhereTheGameAsks()
        {
            if (Apart.Ran(this, new object[] { _out })) return;
            string text;
            using (var play = new Play())
            {
                play.ToCards();
                play.Keys(280, "0:Return");
                Assert.Equal(SwingHomeScreen.Mode.Sandbox, SwingHomeScreen.Chosen);

                // effects: each call emits particles at the point it was given
                Vector3 at = Camera.main.transform.position + Camera.main.transform.forward * 6f;
                int near0 = ParticlesNear(at);
                SwingFx.Glass(new Bounds(at, new Vector3(1f, 1f, 0.05f)), at, Vector3.forward);
                int glass = ParticlesNear(at);
                SwingFx.HotSparks(at, 40, 3f);
                int sparks = ParticlesNear(at);
                SwingFx.Blast(at, 8f, false);
                int blast = ParticlesNear(at);
                SwingFx.As(SwingFx.Spat.Entry);
                SwingFx.Gore(at, Vector3.up, 5f, 6);
                int gore = ParticlesNear(at);
                _out.WriteLine("particles near " + near0 + " → glass " + glass + " → sparks " + sparks + " → blast " + blast + " → gore " + gore);
                // The counts are taken one after another without clearing, so each must exceed the
                // one before it: every effect has to add particles within 10 units of the point.
                Assert.True(glass > near0 && sparks > glass && blast > sparks && gore > blast);

                // and where the game asks itself: his grenade's blast, away from the points above
                Vector3 off = at + Camera.main.transform.right * 30f;
                int before = ParticlesNear(off);
                var g = SwingGrenade.Make();
                g.transform.position = off;
                g.Arm(null);
                // Frames are stepped one at a time, up to 400, until the log shows the grenade
                // went off.
                for (int f = 0; f < 400 && !play.Log.Contains("his grenade went off"); f++) play.Frames(1);
                Assert.Contains("his grenade went off", play.Log);
                Assert.True(ParticlesNear(off) > before, "particles by the grenade " + before + " → " + ParticlesNear(off));
                text = play.Log;
            }
            // Lines that name an exception or the effects layer are printed before the check, so a
            // failing DoesNotContain comes with its context.
            foreach (string line in text.Split('\n'))
                if (line.Contains("Exception") || line.Contains("effects layer")) _out.WriteLine(line);
            Assert.DoesNotContain("effects layer", text);
        }

        private static int ParticlesNear(Vector3 at)
        {
            int n = 0;
            // One buffer of 4096 serves every system, so at most 4096 particles per system are
            // examined.
            var buf = new ParticleSystem.Particle[4096];
            foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                int c = ps.GetParticles(buf);
                // A squared distance under 100 means the particle is within 10 units of the point.
                for (int i = 0; i < c; i++) if ((buf[i].position - at).sqrMagnitude < 100f) n++;
            }
            return n;
        }

        private static float[] Voice(float rpm)
        {
            // The buffer of 2 × 48000 floats, rendered with 2 passed to Render, holds one second
            // at 48000 samples per channel.
            var core = new SwingCarSynthCore(48000);
            core.Set(new SwingCarSoundState { rpm = rpm, load = 0.5f, health = 1f, gain = 1f });
            var data = new float[2 * 48000];
            core.Render(data, 2);
            // Render is called twice into the same array, and the array is returned as it stands
            // after the second call.
            core.Render(data, 2);
            return data;
        }

        private static int Crossings(float[] s)
        {
            int n = 0;
            // Compares every second sample with the one two places before it, starting at index 2.
            // A change of sign counts as a crossing, and 0 counts as non-negative.
            for (int i = 2; i < s.Length; i += 2) if ((s[i] >= 0f) != (s[i - 2] >= 0f)) n++;
            return n;
        }
    }
}
