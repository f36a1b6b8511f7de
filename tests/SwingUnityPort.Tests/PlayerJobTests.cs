using System;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class PlayerJobTests
    {
        [Fact]
        public void InSandboxWMovesHimAndSpaceJumps()
        {
            if (Apart.Ran(this)) return;
            // Return takes the first card, SANDBOX. After the 2.2 s swoop A takes him aside, past
            // the roof's water tank, then W is held, and Space is pressed while he runs.
            using var play = new Play();
            play.ToCards();
            play.Keys(315, "0:Return", "150:A:60", "220:W:100", "310:Space");
            Assert.False(SwingHomeScreen.Active);
            var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            Assert.NotNull(motor);
            Vector3 v = motor.GetComponent<Rigidbody>().linearVelocity;
            // W: he runs across the roof he stood on.
            Assert.True(new Vector3(v.x, 0f, v.z).magnitude > 1f, "horizontal speed " + v);
            // Space: he has left the ground going up.
            Assert.False(motor.Grounded);
            Assert.True(v.y > 1f, "vertical speed " + v.y);

            // Q held (the left web) as he falls off the roof's edge: a line goes out at the
            // crosshair, catches a building ahead and the catch pulls him out of his fall.
            var web = motor.GetComponent<SwingWebSystem>();
            var rb = motor.GetComponent<Rigidbody>();
            UnityEngine.StandIn.Keys.Down(KeyCode.Q);
            float fallAtShot = 0f;
            for (int f = 0; f < 400 && !web.leftHand.attached; f++)
            {
                if (!web.leftHand.flying) fallAtShot = rb.linearVelocity.y;
                play.Frames(1);
            }
            Assert.True(web.leftHand.attached, "no line caught; he is at " + rb.position);
            float reach = Vector3.Distance(rb.position, web.leftHand.anchor);
            Assert.True(reach > 5f, "the line caught " + reach + " m from him, at " + web.leftHand.anchor);
            float rise = float.MinValue;
            for (int f = 0; f < 20; f++)
            {
                play.Frames(1);
                rise = Mathf.Max(rise, rb.linearVelocity.y);
            }
            Assert.True(fallAtShot < -10f && rise > fallAtShot + 20f, "falling " + fallAtShot + " at the shot, then " + rise);
            UnityEngine.StandIn.Keys.Up(KeyCode.Q);
            play.Frames(90);
            Assert.False(web.HasAnyWeb);

            // Where he lands, X punches; V, once the punch is over, web-strikes.
            var combat = motor.GetComponent<SwingCombat>();
            play.Tap(KeyCode.X, 2);
            Assert.True(combat.Active && combat.ComboKind == SwingCombat.Kind.Punch, "no punch");
            play.Frames(20);
            Assert.False(combat.Active);
            play.Tap(KeyCode.V, 2);
            play.Frames(20);
            Assert.True(play.Log.Contains("[SWING] Web strike stage 0:"), "no web strike; climbing " + motor.Climbing);
        }
    }
}
