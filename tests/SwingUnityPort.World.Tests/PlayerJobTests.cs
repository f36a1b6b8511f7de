using System;
using System.IO;
using System.Linq;
using System.Reflection;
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
            // Return takes the first card, SANDBOX. After the 2.2 s swoop D takes him aside, right
            // of the roof's water tank, then W is held, a touch of A turns him back toward the tower
            // ahead, and Space is pressed while he runs at the roof's edge.
            using var play = new Play();
            play.ToCards();
            play.Keys(315, "0:Return", "150:D:25", "180:W:140", "262:A:20", "310:Space");
            Assert.False(SwingHomeScreen.Active);
            var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            Assert.NotNull(motor);
            // The wall run and the slide ride on him, as the motor and the camera look them up.
            Assert.NotNull(motor.GetComponent<SwingSpinAttack>());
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
            // W held on the line, the pull runs him up the face of the building under the catch and
            // leaves him hanging 30 m over its roof's edge, so the waits below (for him to stand,
            // Space, a climb) run to their bounds. No climb is taken: ClimbContactPoint is still zero
            // and he is set 2 m up at the city's middle, the line pulls him from there onto a
            // tower's wall, and W runs him up it.
            for (int f = 0; f < 200 && !(motor.Grounded && rb.linearVelocity.magnitude < 1f); f++) play.Frames(1);
            play.Tap(KeyCode.Space, 2);
            for (int f = 0; f < 600 && !motor.Climbing; f++) play.Frames(1);
            Assert.True(SwingFastTravel.ToSpot(motor, motor.ClimbContactPoint + motor.ClimbNormal * 2f + Vector3.up * 2f, out string why), why);
            // The web's wall run, or his own when the pull brings him in fast (the motor hands it on).
            var spin = motor.GetComponent<SwingSpinAttack>();
            Func<bool> onWall = () => motor.WebWallRunning || spin.WallSliding;
            for (int f = 0; f < 60 && !onWall(); f++) play.Frames(1);
            Assert.True(onWall(), "no wall run at " + rb.position + ", climbing " + motor.Climbing + ", " + SwingSpinAttack.LastEndReason + " | "
                + string.Join(" | ", play.Log.Split('\n').Where(l => l.Contains("WALL") || l.Contains("fast travel"))));
            float y1 = rb.position.y;
            play.Frames(20);
            Assert.True(onWall() && rb.position.y > y1 + 1f, "from " + y1 + " to " + rb.position + ", " + SwingSpinAttack.LastEndReason);
            UnityEngine.StandIn.Keys.Up(KeyCode.Q);
            play.Frames(90);
            Assert.False(web.HasAnyWeb);
            for (int f = 0; f < 300 && !motor.Grounded; f++) play.Frames(1);

            // Where he lands, X punches; V, once the punch is over, web-strikes.
            var combat = motor.GetComponent<SwingCombat>();
            play.Tap(KeyCode.X, 2);
            Assert.True(combat.Active && combat.ComboKind == SwingCombat.Kind.Punch, "no punch");
            play.Frames(20);
            Assert.False(combat.Active);
            play.Tap(KeyCode.V, 2);
            play.Frames(20);
            Assert.True(play.Log.Contains("[SWING] Web strike stage 0:"), "no web strike; climbing " + motor.Climbing);

            // A man's heavy blow wounds him, and left alone a few seconds the wounds heal.
            var wounds = typeof(SwingPlayerDamage).GetField("_wounds", BindingFlags.Instance | BindingFlags.NonPublic);
            play.Frames(60);
            motor.GetComponent<SwingPlayerCombatState>().TakeMeleeBlow(1f, 0f, 3f, 2f, true);
            float hurt = (float)wounds.GetValue(SwingPlayerDamage.Instance);
            play.Frames(300);
            Assert.Contains("[SWING] damage · a heavy blow", play.Log);
            Assert.True(hurt > 0f && (float)wounds.GetValue(SwingPlayerDamage.Instance) < hurt, "wounds " + hurt + ", then " + wounds.GetValue(SwingPlayerDamage.Instance));
        }

        [Fact]
        public void OffNoneSpacePullsHisChuteWSwimsAndShiftLocksOn()
        {
            if (Apart.Ran(this)) return;
            using var play = new Play();
            play.ToCards();
            play.Keys(200, "0:Return");
            var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
            var rb = motor.GetComponent<Rigidbody>();
            // Tab held and the mouse pushed up picks NONE at the wheel's top: no power, his own chute.
            UnityEngine.StandIn.Keys.Down(KeyCode.Tab);
            play.Frames(2);
            UnityEngine.StandIn.Keys.MouseMove((Vector2)Input.mousePosition + Vector2.up * 100f);
            play.Frames(2);
            UnityEngine.StandIn.Keys.Up(KeyCode.Tab);
            play.Frames(2);
            Assert.True(SwingAbilityWheel.NoAbility, SwingAbilityWheel.SelectedName);

            // 80 m over the sea off the east shore he falls; Space opens the chute and the fall slows.
            float x = SwingShoreline.EastEdge(0f) + 400f;
            Assert.False(SwingOcean.IsLand(x, 0f));
            Assert.True(SwingFastTravel.ToSpot(motor, new Vector3(x / 6.76f, 80f, 0f), out string why), why);
            play.Frames(60);
            float y0 = rb.position.y;
            play.Frames(10);
            float freeFall = (y0 - rb.position.y) / 10f;
            play.Tap(KeyCode.Space, 2);
            play.Frames(150);
            Assert.True(SwingParachute.Deployed, "no chute at " + rb.position);
            y0 = rb.position.y;
            play.Frames(10);
            float underCanopy = (y0 - rb.position.y) / 10f;
            Assert.True(underCanopy < freeFall * 0.6f, "falling " + freeFall + " a frame, then " + underCanopy);

            // Down in the sea he swims, and W strokes him along.
            for (int f = 0; f < 1500 && !SwingSwim.Holding; f++) play.Frames(1);
            Assert.True(SwingSwim.Holding, "not swimming at " + rb.position);
            Assert.Contains("[SWING] parachute · landed in the water", play.Log);
            play.Frames(30);
            Vector3 at = rb.position;
            play.Frames(90);
            Vector3 drift = rb.position - at;
            at = rb.position;
            play.Keys(90, "0:W:90");
            Vector3 d = rb.position - at;
            Assert.True(SwingSwim.Holding && new Vector2(d.x, d.z).magnitude > new Vector2(drift.x, drift.z).magnitude + 1f, "drifted " + drift + ", stroked " + d);

            // In a lobby, W with E held (free run) takes him over the sofa before him.
            var sofa = UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.name == "Sofa")
                .OrderBy(c => Vector3.Distance(c.bounds.center, rb.position)).First().bounds;
            Vector3 ahead = Camera.main.transform.forward;
            ahead = new Vector3(ahead.x, 0f, ahead.z).normalized;
            Vector3 from = new Vector3(sofa.center.x, sofa.min.y + 0.3f, sofa.center.z) - ahead * 2.2f;
            Assert.True(SwingFastTravel.ToSpot(motor, from, out why), why);
            play.Frames(30);
            UnityEngine.StandIn.Keys.Down(KeyCode.W);
            UnityEngine.StandIn.Keys.Down(KeyCode.E);
            for (int f = 0; f < 120 && !motor.Vaulting; f++) play.Frames(1);
            UnityEngine.StandIn.Keys.Up(KeyCode.W);
            UnityEngine.StandIn.Keys.Up(KeyCode.E);
            Assert.True(motor.Vaulting && motor.LastFreeRunTrace.StartsWith("VAULT"), motor.LastFreeRunTrace + " at " + rb.position);

            // Along THE ALLEY's tower, its face on his right, W with E held and Space take him onto
            // it: the free run's wall run, which the camera rolls with and his body leans into.
            play.Frames(60);
            var face = UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).First(c => c.name == "Tower_-1_1_0").bounds;
            Assert.True(SwingFastTravel.ToSpot(motor, new Vector3(face.max.x - 4f, 0.5f, face.min.z - 0.7f), out why), why + " " + face);
            motor.FaceYaw(-90f);
            UnityEngine.Object.FindFirstObjectByType<SwingCameraRig>().SnapLook(-90f, 8f);
            play.Frames(20);
            UnityEngine.StandIn.Keys.Down(KeyCode.W);
            UnityEngine.StandIn.Keys.Down(KeyCode.E);
            play.Frames(50);
            play.Tap(KeyCode.Space, 2);
            int held = 0;
            for (int f = 0; f < 60 && held < 8; f++)
            {
                play.Frames(1);
                held = motor.FreeWallRunning ? held + 1 : 0;
            }
            Assert.True(held == 8, motor.LastFreeRunTrace + " at " + rb.position + ", " + face);
            float roll = (float)typeof(SwingCameraRig).GetField("_wallRoll", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Camera.main.GetComponent<SwingCameraRig>());
            float lean = Vector3.Angle(motor.facingRoot.up, Vector3.up);
            UnityEngine.StandIn.Keys.Up(KeyCode.W);
            UnityEngine.StandIn.Keys.Up(KeyCode.E);
            Assert.True(roll > 1f && lean > 5f, "the camera's roll " + roll + ", his lean " + lean + ", " + motor.LastFreeRunTrace);

            // Shift turns targeting on: a passer-by 4 m ahead of his look is locked.
            Func<SwingBystanders.Civ, bool> free = c => c.routeActive && c.state == "stand" && !c.isDead && !c.posted && c.panicT <= 0f;
            SwingBystanders.Civ civ = null;
            for (int f = 0; f < 600 && (civ = SwingBystanders.Instance.Civs.FirstOrDefault(free)) == null; f++) play.Frames(1);
            Assert.True(civ != null, string.Join(" ", SwingBystanders.Instance.Civs.Select(c => c.state + (c.panicT > 0f ? "!" : ""))));
            ahead = Camera.main.transform.forward;
            ahead = new Vector3(ahead.x, 0f, ahead.z).normalized;
            Assert.True(SwingFastTravel.ToSpot(motor, civ.pos / 6.76f - ahead * 4f + Vector3.up * 0.5f, out why), why);
            // Grounded is last step's until a step has run since the move: in the air Shift hovers.
            play.Frames(10);
            for (int f = 0; f < 120 && !motor.Grounded; f++) play.Frames(1);
            play.Tap(KeyCode.LeftShift, 2);
            play.Frames(5);
            Assert.Contains("[SWING] lock · on a passer-by", play.Log);

            // By another passer-by T picks him up (pressed again while he lands); with Q held E
            // throws him off the shoulder.
            var locked = civ;
            for (int f = 0; f < 600 && (civ = SwingBystanders.Instance.Civs.FirstOrDefault(c => c != locked && free(c))) == null; f++) play.Frames(1);
            Assert.True(SwingFastTravel.ToSpot(motor, civ.pos / 6.76f - ahead * 1.2f + Vector3.up * 0.5f, out why), why);
            for (int i = 0; i < 6 && !civ.carried; i++)
            {
                play.Frames(20);
                play.Tap(KeyCode.T, 2);
            }
            Assert.True(civ.carried, "not picked up at " + rb.position);
            play.Frames(30);
            UnityEngine.StandIn.Keys.Down(KeyCode.Q);
            play.Frames(10);
            play.Tap(KeyCode.E, 2);
            UnityEngine.StandIn.Keys.Up(KeyCode.Q);
            Assert.True(!civ.carried && civ.state == "ragdoll", "not thrown");
            Assert.Contains("[SWING] carry · one of the street thrown at", play.Log);

            // GUNNER in his hands, the right mouse button held raises the gun: stepping left with A
            // he faces the camera's look, not his way; let go, the gun comes down.
            SwingAbilityWheel.Reselect("GUNNER");
            var gun = motor.GetComponent<SwingGunner>();
            for (int f = 0; f < 300 && SwingCarry.GunAway; f++) play.Frames(1);
            UnityEngine.StandIn.Keys.Down(KeyCode.A);
            UnityEngine.StandIn.Keys.Down(KeyCode.Mouse1);
            play.Frames(40);
            Vector3 look = Camera.main.transform.forward;
            float off = Mathf.DeltaAngle(motor.FacingYaw, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg);
            float fov = Camera.main.fieldOfView;
            UnityEngine.StandIn.Keys.Up(KeyCode.Mouse1);
            play.Frames(40);
            UnityEngine.StandIn.Keys.Up(KeyCode.A);
            Assert.True(SwingAbilityWheel.GunnerEnabled && Mathf.Abs(off) < 10f, SwingAbilityWheel.SelectedName + ", " + off + " deg off the look");
            Assert.True(gun.AimBlend < 0.01f && fov < Camera.main.fieldOfView - 4f, "aim " + gun.AimBlend + ", fov " + fov + " then " + Camera.main.fieldOfView);
        }
    }
}
