using System;
using Swing.UnityPort;
using UnityEngine;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class CityJobTests
    {
        [Fact]
        public void SandboxBuildsTheCityAndItsGlassBreaksWhenHit()
        {
            if (Apart.Ran(this)) return;
            using var play = new Play();
            play.Frames(200);
            string log = play.Log;
            // The city, the dam and the rock are built from the start, under the home screen.
            Assert.True(UnityEngine.Object.FindFirstObjectByType<SwingCityGenerator>().GeneratedBuildings > 0);
            Assert.DoesNotContain("the build failed", log);
            Assert.Contains("[SWING] rock · SWING DISTRICT CORRECTIONAL FACILITY built", log);
            // The shore: the waterfront laid along the coast, land a step inside the east edge and sea a step past it.
            Assert.Contains("[SWING] waterfront · ", log);
            Assert.True(SwingOcean.IsLand(SwingShoreline.EastEdge(0f) - 5f, 0f) && !SwingOcean.IsLand(SwingShoreline.EastEdge(0f) + 5f, 0f));

            // A facade window of a block's tower (walled in the city's building materials) struck from outside
            // breaks, and is open when struck again.
            bool broke = false;
            foreach (SwingFacadeWindows f in UnityEngine.Object.FindObjectsByType<SwingFacadeWindows>(FindObjectsSortMode.None))
            {
                Collider col = f.GetComponent<Collider>();
                if (col == null || !f.name.StartsWith("Tower_")) continue;
                Bounds b = col.bounds;
                for (float y = b.min.y + 2f; y < b.max.y && !broke; y += 1.3f)
                    for (float t = 0.1f; t < 0.9f && !broke; t += 0.07f)
                    {
                        Vector3 from = new Vector3(Mathf.Lerp(b.min.x, b.max.x, t), y, b.min.z - 5f);
                        if (col.Raycast(new Ray(from, Vector3.forward), out RaycastHit hit, 50f) && SwingWindowBreak.TryBreak(hit, Vector3.forward))
                        {
                            broke = true;
                            Assert.True(SwingWindowBreak.TryBreak(hit, Vector3.forward));
                            Assert.True(SwingWindowBreak.LastWasOpen);
                        }
                    }
                if (broke) break;
            }
            Assert.True(broke);

            // A wooden breakable hit through the game's shot path breaks into debris.
            int debris = UnityEngine.Object.FindObjectsByType<SwingDebris>(FindObjectsSortMode.None).Length;
            SwingBreakable wood = Array.Find(UnityEngine.Object.FindObjectsByType<SwingBreakable>(FindObjectsSortMode.None),
                k => k.stuff == SwingBreakable.Stuff.Wood && k.GetComponentInChildren<Collider>() != null);
            Assert.NotNull(wood);
            Collider part = wood.GetComponentInChildren<Collider>();
            Assert.True(SwingBreakable.HitCollider(part, part.bounds.center, Vector3.forward, 40f));
            Assert.True(UnityEngine.Object.FindObjectsByType<SwingDebris>(FindObjectsSortMode.None).Length > debris);

            // The subway from the station spec: stations on the line, each with a train that leaves its platform
            // once its 7 s dwell is out (about 8.5 s after it is built) and runs down the line.
            Assert.Contains("[SWING] station spec · 4 entrances, 4 cars", log);
            Assert.True(SwingSubway.Stations.Count > 0);
            // The middle one at Times Square's row, where the drop wants it (the landmarks' row 0 holds no mouths).
            Assert.Equal(-140.53f, SwingSubway.Stations[SwingSubway.Stations.Count / 2].z / 6.76f, 1);
            Assert.Contains("SWING SUBWAY: station built", log);
            Transform train = UnityEngine.Object.FindFirstObjectByType<SwingSubwayEntrance>().transform.Find("SubwayStation0/Train");
            Assert.NotNull(train);
            Vector3 docked = train.position;
            // Each flight is walked on its one sloped StairRamp: its treads and nosings carry no collider of their own.
            Transform station = train.parent;
            Assert.Contains(station.GetComponentsInChildren<Transform>(true), t => t.name == "Tread0");
            Assert.DoesNotContain(station.GetComponentsInChildren<BoxCollider>(true),
                c => System.Text.RegularExpressions.Regex.IsMatch(c.name, @"^(Tread|Nose)\d+$"));

            // The apartment's lift, called to its upper stop, rides there while the train waits out its dwell.
            SwingApartmentLift lift = Array.Find(UnityEngine.Object.FindObjectsByType<SwingApartmentLift>(FindObjectsSortMode.None),
                l => l.StopCount > 1 && l.AtStop(0));
            Assert.NotNull(lift);
            float ground = lift.transform.position.y;
            lift.RequestStop(1);
            float run = 0f;
            for (int i = 0; i < 6; i++)
            {
                play.Frames(100);
                run = Mathf.Max(run, Vector3.Distance(train.position, docked));
            }
            Assert.True(run > 10f, "the train ran " + run);
            Assert.True(lift.AtStop(1) && lift.transform.position.y > ground + 2f);

            // The tower's street door: shut, it stops a look in from the street; opened, the look goes on into the lobby.
            SwingApartmentDoor door = Array.Find(UnityEngine.Object.FindObjectsByType<SwingApartmentDoor>(FindObjectsSortMode.None),
                d => d.Middle.y < 2f && SwingApartment.IsApartmentWorld(d.Middle.x * 6.76f, d.Middle.z * 6.76f));
            Assert.NotNull(door);
            Vector3 way = door.Middle - lift.transform.position;
            way = Mathf.Abs(way.x) > Mathf.Abs(way.z) ? new Vector3(Mathf.Sign(way.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(way.z));
            Assert.True(Physics.Raycast(door.Middle + way * 4f, -way, out RaycastHit seen, 8f) && seen.transform.IsChildOf(door.transform));
            // One storey up, over the street door, his flat's outer wall stands whole.
            Assert.True(Physics.Raycast(door.Middle + Vector3.up * (lift.transform.position.y - ground) + way * 4f, -way, out RaycastHit wall, 5f), "a hole in his flat's wall");
            door.Interact();
            play.Frames(60);
            Assert.True(!Physics.Raycast(door.Middle + way * 4f, -way, out seen, 8f) || !seen.transform.IsChildOf(door.transform), "the street door's leaf still stands in the way");

            // A light switch of the flat puts its fixture's panel out, and lights it again.
            SwingLightSwitch light = Array.Find(UnityEngine.Object.FindObjectsByType<SwingLightSwitch>(FindObjectsSortMode.None), k => k.FixtureCount > 0);
            Assert.NotNull(light);
            if (light.On) light.Interact();
            int dark = Array.FindAll(UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None), r => r.sharedMaterial != null && r.sharedMaterial.name == "FixtureOff").Length;
            Assert.True(dark > 0);
            light.Interact();
            Assert.True(Array.FindAll(UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None), r => r.sharedMaterial != null && r.sharedMaterial.name == "FixtureOff").Length < dark);

            // In SANDBOX, with the subway in the city, W still walks him across the roof he starts on.
            play.ToCards();
            play.Keys(150, "0:Return");
            Rigidbody him = UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>().GetComponent<Rigidbody>();
            Vector3 stood = him.position;
            play.Keys(60, "0:W:60");
            Assert.True(new Vector3(him.position.x - stood.x, 0f, him.position.z - stood.z).magnitude > 2f, "walked from " + stood + " to " + him.position);
        }
    }
}
