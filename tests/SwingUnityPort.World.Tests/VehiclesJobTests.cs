using System;
using System.Collections.Generic;
using System.IO;
using Swing.UnityPort;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class VehiclesJobTests
    {
        static void Frames(int n)
        {
            for (int i = 0; i < n && !Player.QuitRequested; i++)
                Player.Frame();
        }

        static bool Driving(SwingTraffic.Car c)
        {
            return !c.parked && !c.bway && !c.loose && c.root;
        }

        // The light the car faces at the junction ahead, found the way the car's own signal check finds it.
        static string LightAhead(SwingTraffic traffic, SwingTraffic.Car c)
        {
            float cell = c.alongZ ? SwingCityBoxes.CellZ : SwingCityBoxes.CellX;
            int k = c.dir > 0f ? Mathf.CeilToInt(c.pos / cell - 0.5f) : Mathf.FloorToInt(c.pos / cell - 0.5f);
            float street = c.lane - SwingRoads.LaneSide(c.alongZ) * c.dir * SwingRoads.LaneCentre(c.alongZ, c.laneIdx);
            int gx = c.alongZ ? Mathf.RoundToInt(street / SwingCityBoxes.CellX - 0.5f) : k;
            int gz = c.alongZ ? k : Mathf.RoundToInt(street / SwingCityBoxes.CellZ - 0.5f);
            return traffic.TlState(gx, gz, c.alongZ);
        }

        [Fact]
        public void TrafficDrivesAndStopsAtRedParkedCarsStandBroadwayRunsBoatsFloatHeDrivesAndCrashesACarAJetAStarfighterAndHelicoptersFlyAndTheSubDives()
        {
            if (Apart.Ran(this)) return;
            using (var play = new Play())
            {
                play.ToCards();
                play.Tap(KeyCode.Return);
                Frames(60);
                Assert.Equal(SwingHomeScreen.Mode.Sandbox, SwingHomeScreen.Chosen);
                Assert.False(SwingHomeScreen.Active);
                var traffic = SwingTraffic.Instance;
                var before = new Dictionary<SwingTraffic.Car, (bool alongZ, float lane, float pos, Vector3 at)>();
                foreach (var c in traffic.Cars)
                    before[c] = (c.alongZ, c.lane, c.pos, c.root ? c.root.position : Vector3.zero);
                Transform mako = SwingBoats.MakoRoot;
                Assert.NotNull(mako);
                Vector3 makoAt = mako.position;
                Frames(30);

                // Traffic: cars move along their lane (same axis, same lane line), and some wait at a red light.
                int alongLane = 0, atRed = 0, parkedStill = 0, parkedMoved = 0, bwayStill = 0, bwayMoved = 0;
                foreach (var c in traffic.Cars)
                {
                    if (!before.TryGetValue(c, out var b) || !c.root) continue;
                    float moved = (c.root.position - b.at).magnitude;
                    if (c.parked) { if (moved < 0.01f) parkedStill++; else parkedMoved++; }
                    else if (c.bway) { if (moved < 0.01f) bwayStill++; else bwayMoved++; }
                    else if (Driving(c) && c.turn == null && c.alongZ == b.alongZ && Mathf.Abs(c.lane - b.lane) < 1f && (c.pos - b.pos) * c.dir > 1f)
                        alongLane++;
                    if (Driving(c) && c.turn == null && c.speed < 1f && LightAhead(traffic, c) == "red")
                        atRed++;
                }
                Assert.True(alongLane >= 10, "cars moving along their lanes: " + alongLane);
                Assert.True(atRed >= 1, "cars waiting at a red light: " + atRed);
                Assert.True(parkedStill >= 10 && parkedMoved == 0, "parked cars still " + parkedStill + ", moved " + parkedMoved);
                // Broadway's six cars run up and down the avenue between its crossings.
                Assert.True(bwayMoved >= 1, "Broadway cars still " + bwayStill + ", moved " + bwayMoved);

                // Boats: the Mako rides the sea's surface.
                Assert.True(Mathf.Abs(mako.position.y - SwingOpenSea.SeaLevel) < 1.5f, "the Mako at " + mako.position);
                Assert.NotEqual(makoAt, mako.position);

                // Throw: a parked car on his right web, the right stick full right; the throw hurls
                // it to the camera's right.
                var thrower = UnityEngine.Object.FindFirstObjectByType<SwingWebThrow>();
                var webs = thrower.motor.GetComponent<SwingWebSystem>();
                SwingTraffic.Car held = null;
                foreach (var c in traffic.Cars)
                    if (c.parked && c.root && c.root.gameObject.activeInHierarchy) { held = c; break; }
                Assert.NotNull(held);
                webs.rightHand.carAttach = new SwingVehicleGrab.Ref { car = held };
                webs.rightHand.attached = true;
                typeof(SwingInput).GetProperty("RightStickRaw").GetSetMethod(true).Invoke(thrower.input, new object[] { new Vector2(1f, 0f) });
                Vector3 camRight = (thrower.view ? thrower.view : Camera.main).transform.right;
                camRight.y = 0f; camRight.Normalize();
                Vector3 heldFrom = held.root.position;
                Assert.True(thrower.TryThrowHeldVehicles(), "the held car was not thrown");
                Frames(20);
                Assert.True(Vector3.Dot(held.root.position - heldFrom, camRight) > 1f, "thrown from " + heldFrom + " to " + held.root.position + ", camera right " + camRight);

                // Driving: beside a standing car, F boards it; W drives it forward.
                for (int i = 0; i < 900 && SwingHomeScreen.HudSuppressed; i++)
                    Frames(1);
                Assert.NotNull(SwingDriver.Instance);
                var motor = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>();
                SwingTraffic.Car pick = null;
                foreach (var c in traffic.Cars)
                    if (c.root && !c.loose && c.speed < 1f && c.root.gameObject.activeInHierarchy && (pick == null || (c.root.position - motor.transform.position).sqrMagnitude < (pick.root.position - motor.transform.position).sqrMagnitude))
                        pick = c;
                var rb = motor.GetComponent<Rigidbody>();
                motor.transform.position = pick.root.position + pick.root.right * 2.5f;
                if (rb) rb.position = motor.transform.position;
                Keys.Down(KeyCode.F); Frames(2); Keys.Up(KeyCode.F); Frames(240);
                Assert.True(SwingDriver.Active, "in the car: " + SwingDriver.Active + ", hud " + SwingHomeScreen.HudSuppressed);
                SwingTraffic.Car his = SwingDriver.Instance.Car;
                Vector3 at = his.root.position;
                // His car's engine sounds from its revs: they climb on the throttle and fall when it is let go.
                Assert.NotNull(his.root.GetComponent<SwingCarSynth>());
                Assert.True(SwingCarSynth.State(out var idle), "no engine in his car");
                Assert.True(idle.gain > 0f, "his engine is silent");
                Keys.Down(KeyCode.W); Frames(180);
                SwingCarSynth.State(out var revved);
                Keys.Up(KeyCode.W);
                Assert.True((his.root.position - at).magnitude > 5f, "drove " + (his.root.position - at).magnitude);
                Frames(60);
                SwingCarSynth.State(out var eased);
                Assert.True(revved.load > 0.5f && revved.rpm > idle.rpm + 250f && eased.rpm < revved.rpm - 150f, "engine rpm " + idle.rpm + " -> throttle " + revved.rpm + " -> let go " + eased.rpm);

                // Crash: set him in a street facing a building's wall and drive into it; the hit dents and wears the car.
                bool Solid(Vector3 p)
                {
                    foreach (var b in SwingCityBoxes.Boxes)
                        if (!b.floorOnly && b.baseY <= 0f && b.top > 20f && p.x > b.MinX && p.x < b.MaxX && p.z > b.MinZ && p.z < b.MaxZ) return true;
                    return false;
                }
                var axes = new[] { Vector3.forward, Vector3.back, Vector3.right, Vector3.left };
                Vector3 wall = Vector3.zero, start = Vector3.zero;
                int way = -1;
                foreach (var b in SwingCityBoxes.Boxes)
                {
                    if (b.floorOnly || b.baseY > 0f || b.top <= 20f || way >= 0) continue;
                    for (int k = 0; k < 4 && way < 0; k++)
                    {
                        // The middle of the face that looks against axes[k], and 200 units (30 m) of land out from it.
                        Vector3 face = new Vector3(b.x - axes[k].x * b.w * 0.5f, 0f, b.z - axes[k].z * b.d * 0.5f);
                        Vector3 p = face - axes[k] * 200f;
                        bool clear = true;
                        for (float t = 10f; t <= 200f && clear; t += 10f) { Vector3 q = face - axes[k] * t; clear = !Solid(q) && SwingOcean.IsLand(q.x, q.z); }
                        if (clear) { wall = face; start = p; way = k; }
                    }
                }
                Assert.True(way >= 0, "no open street before a wall among " + SwingCityBoxes.Boxes.Count + " boxes");
                float run = 200f;
                SwingDriver.Instance.PlaceCar(start / 6.76f, Mathf.Atan2(axes[way].x, axes[way].z) * Mathf.Rad2Deg);
                Keys.Down(KeyCode.W);
                for (int i = 0; i < 300 && !SwingCarDamage.Bent(his); i++) Frames(1);
                Keys.Up(KeyCode.W);
                Assert.True(SwingCarDamage.Bent(his) && SwingCarDamage.Wear(his) > 0f, "crash: bent " + SwingCarDamage.Bent(his) + ", wear " + SwingCarDamage.Wear(his) + ", at " + his.root.position * 6.76f + " wall " + wall + " run " + run);

                // Helicopters: the city's two police ships fly their lap high over the blocks.
                Assert.True(SwingHeli.Ships.Count >= 2, "police ships: " + SwingHeli.Ships.Count);
                var lap = new Vector3[SwingHeli.Ships.Count];
                for (int i = 0; i < lap.Length; i++) lap[i] = SwingHeli.Ships[i].ShipSource;
                Frames(120);
                for (int i = 0; i < lap.Length; i++)
                {
                    Vector3 now = SwingHeli.Ships[i].ShipSource;
                    Assert.True((now - lap[i]).magnitude > 30f && now.y > SwingHeli.MaxRoof, "ship " + i + " from " + lap[i] + " to " + now);
                }

                // The sub: she lies alongside the old pier; T at her hatch takes her, and Q floods her tanks and takes her down.
                Assert.True(SwingSub.Built, "the sub is not built");
                // H sounds his horn; stepping out with H still held silences it.
                Keys.Down(KeyCode.H); Frames(2);
                Assert.True(SwingDriver.HornHeld, "no horn on H");
                SwingDriver.Instance.Eject();
                Keys.Up(KeyCode.H);
                Frames(60);
                Assert.False(SwingDriver.Active);
                Assert.False(SwingDriver.HornHeld, "the horn still sounds on the car he left");

                // A lap ship holds her fire on a man nobody wants: he hangs off her gun side, in her gunner's range, for three seconds.
                Assert.True(SwingWanted.Stars < 4, "stars " + SwingWanted.Stars);
                var ship = SwingHeli.Ships[0];
                Vector3 was = ship.ShipSource;
                int flashes = 0;
                for (int i = 0; i < 180; i++)
                {
                    Frames(1);
                    if (GameObject.Find("MuzzleFlash") != null) flashes++;
                    Vector3 now = ship.ShipSource, fwd = now - was;
                    was = now; fwd.y = 0f;
                    if (fwd.sqrMagnitude < 1e-6f) continue;
                    fwd.Normalize();
                    Vector3 hang = (now + new Vector3(-fwd.z, 0f, fwd.x) * 600f + Vector3.down * 700f) / 6.76f;
                    motor.transform.position = hang;
                    if (rb) { rb.position = hang; rb.linearVelocity = Vector3.zero; }
                }
                Assert.Equal(0, flashes);

                // Aircraft: F at the seat of the carrier's jet on her first catapult takes it; Shift runs the throttle up, Space fires the catapult, and S (back stick) climbs her away.
                var jet = SwingAircraft.All.Find(j => j.cat == 0);
                Assert.NotNull(jet);
                motor.transform.position = jet.transform.TransformPoint(jet.rig.seat);
                if (rb) rb.position = motor.transform.position;
                Keys.Down(KeyCode.F); Frames(2); Keys.Up(KeyCode.F);
                Assert.Equal(jet, SwingAircraft.Flown);
                Vector3 deck = jet.transform.position;
                Keys.Down(KeyCode.LeftShift); Frames(120); Keys.Down(KeyCode.Space); Frames(2); Keys.Up(KeyCode.Space); Frames(150);
                Keys.Down(KeyCode.S); Frames(60); Keys.Up(KeyCode.S); Frames(120); Keys.Up(KeyCode.LeftShift);
                Assert.True(jet.transform.position.y > deck.y + 15f && (jet.transform.position - deck).magnitude > 150f, "the jet from " + deck + " to " + jet.transform.position);
                SwingAircraft.LetGo();

                // The Starfighter on the carrier's deck: F at her seat takes her; W thrusts and Space lifts her up and away.
                for (int i = 0; i < 300 && SwingSpaceplane.CraftOn(2) == null; i++) Frames(1);
                var sf = SwingSpaceplane.CraftOn(2);
                motor.transform.position = sf.transform.TransformPoint(sf.rig.seat);
                if (rb) rb.position = motor.transform.position;
                Keys.Down(KeyCode.F); Frames(2); Keys.Up(KeyCode.F);
                Assert.Equal(sf, SwingAircraft.Flown);
                Vector3 berth = sf.transform.position;
                Keys.Down(KeyCode.W); Keys.Down(KeyCode.Space); Frames(120); Keys.Up(KeyCode.Space); Keys.Up(KeyCode.W);
                Assert.True(sf.transform.position.y > berth.y + 30f && SwingAircraft.FlownVelocity.magnitude > 40f, "the Starfighter from " + berth + " to " + sf.transform.position + " at " + SwingAircraft.FlownVelocity);
                SwingAircraft.LetGo();

                // The dam's helicopter on its pad: F at her door takes her; Space spools her rotor up and lifts her off.
                var dh = SwingDam.ParkedHeli.GetComponentInChildren<SwingHeliFlight>();
                motor.transform.position = dh.transform.TransformPoint(new Vector3(2.2f, -0.6f, 2.1f));
                if (rb) rb.position = motor.transform.position;
                Frames(30); Keys.Down(KeyCode.F); Frames(2); Keys.Up(KeyCode.F);
                Assert.Equal(dh, SwingHeliFlight.Flown);
                Vector3 pad = dh.transform.position;
                Keys.Down(KeyCode.Space);
                for (int i = 0; i < 600 && dh.transform.position.y < pad.y + 5f; i++) Frames(1);
                Keys.Up(KeyCode.Space);
                Assert.True(dh.transform.position.y > pad.y + 5f, "the dam's helicopter from " + pad + " to " + dh.transform.position);
                SwingAircraft.LetGo();
                // The dam's switchyard: its conductors run on from the gantry to the pylons' arms, at z 47.2.
                var wires = Array.Find(UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsSortMode.None), f => f.name == "Conductors").sharedMesh;
                Assert.Contains(wires.vertices, v => v.z > 47f);
                // The sub: T at her hatch boards her and puts him at the helm once the fade (on game time) has run.
                for (int tries = 0; tries < 3 && !SwingSub.AtHelm; tries++)
                {
                    motor.transform.position = SwingSub.Root.TransformPoint(new Vector3(0f, 3.375f, 0.8f));
                    if (rb) rb.position = motor.transform.position;
                    Frames(5); Keys.Down(KeyCode.T); Frames(2); Keys.Up(KeyCode.T);
                    for (int i = 0; i < 300 && !SwingSub.AtHelm; i++) Frames(1);
                }
                Assert.True(SwingSub.AtHelm, "at the sub's helm: focus " + SwingInteract.Focus?.InteractVerb + ", time scale " + Time.timeScale + ", off the hatch " + (motor.transform.position - SwingSub.Root.TransformPoint(new Vector3(0f, 3.375f, 0.8f))));
                Keys.Down(KeyCode.Q);
                for (int i = 0; i < 600 && SwingSub.Depth <= 3f; i++) Frames(1);
                Keys.Up(KeyCode.Q);
                Assert.True(SwingSub.Depth > 3f && !SwingSub.Surfaced, "the sub's depth " + SwingSub.Depth + " at " + SwingSub.Position);
            }
        }
    }
}
