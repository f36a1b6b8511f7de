using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Swing.UnityPort;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class OnlineJobTests
    {
        // PLAY ONLINE: one copy creates a room by its code, another joins by the same code, and each
        // hears the other's state through the relay (the relay stand-in, on a free loopback port); then
        // two copies of the game do it from the cards' keys, and one sees the other walk.
        [Fact]
        public void ACreatedRoomIsJoinedByItsCodeAndBothHearEachOther()
        {
            if (Apart.Ran(this)) return;
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "SwingRelay", "SwingRelay.csproj"))) dir = Path.GetDirectoryName(dir);
            string dll = Directory.GetFiles(Path.Combine(dir, "stubs", "SwingRelay", "bin"), "SwingRelay.dll", SearchOption.AllDirectories)[0];
            var relay = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port) { RedirectStandardOutput = true, UseShellExecute = false });
            string url = "http://127.0.0.1:" + port + "/";
            SwingSocket a = null, b = null;
            try
            {
                using (var http = new HttpClient())
                    for (int t = 0; ; t++)
                    {
                        try { if (http.GetStringAsync(url).Result.Contains("\"swing\"")) break; }
                        catch (AggregateException) when (t < 100) { Thread.Sleep(100); }
                    }
                string room = SwingNet.NormalRoom("Tiger 42");
                a = new SwingSocket(url, room, false, 2, SwingNet.GameVersion);     // CREATE
                List<string> heardA = Wait(a, m => m.StartsWith("{\"t\":\"w\""));
                Assert.Equal(SwingSocket.State.Open, a.Status);
                b = new SwingSocket(url, room, false, 1, SwingNet.GameVersion);     // JOIN by the code
                List<string> heardB = Wait(b, m => m.StartsWith("{\"t\":\"w\""));
                Assert.Equal(SwingSocket.State.Open, b.Status);
                Assert.Equal("", b.Problem);
                // A hears the room now holds two, and a state sent by B reaches A stamped with B's id.
                heardA.AddRange(Wait(a, m => m.Contains("\"peers\":[1,2]")));
                b.Send("{\"t\":\"s\",\"p\":[1,2,3]}");
                heardA.AddRange(Wait(a, m => m.StartsWith("{\"id\":2,\"t\":\"s\"")));
                a.Send("{\"t\":\"s\",\"p\":[4,5,6]}");
                heardB.AddRange(Wait(b, m => m.StartsWith("{\"id\":1,\"t\":\"s\"")));
                // A fight's events (a hit) cross in order as events, not as the state slot.
                a.Send("{\"t\":\"e\",\"k\":\"hit\",\"to\":2}");
                heardB.AddRange(Wait(b, m => m.StartsWith("{\"id\":1,\"t\":\"e\",\"k\":\"hit\"")));
                a.Dispose();
                b.Dispose();
                a = b = null;

                // Two copies of the game: ANN's in this load context, BOB's in a second one (statics of its own).
                Environment.SetEnvironmentVariable("SWING_RELAY", url);
                using var ann = new Copy();
                var other = new Alone();
                Type copy = other.LoadFromAssemblyPath(typeof(Copy).Assembly.Location).GetType(typeof(Copy).FullName);
                object bob = Activator.CreateInstance(copy);
                Func<string, object[], object> toBob = (m, args) => copy.GetMethod(m).Invoke(bob, args);
                try
                {
                    // ANN: PLAY ONLINE, her name, CREATE A ROOM, CREATE; the room's code is handed out.
                    for (int f = 0; f < 400 && !(SwingNet.Inside && !SwingHomeScreen.Active); f++)
                    {
                        ann.Step(f, "0:RightArrow", "20:RightArrow", "40:Return", "80:A", "100:N", "120:N", "150:DownArrow", "180:Return", "220:Return");
                        toBob("Step", new object[] { f, new string[0] });
                    }
                    string code = SwingNet.RoomCode;
                    Assert.True(SwingNet.Inside, "ANN has no seat in room '" + code + "'");
                    // BOB: PLAY ONLINE, his name, JOIN A ROOM, the code, JOIN.
                    var keys = new List<string> { "0:RightArrow", "20:RightArrow", "40:Return", "80:B", "100:O", "120:B", "150:DownArrow", "170:DownArrow", "190:Return" };
                    for (int i = 0; i < code.Length; i++) keys.Add((230 + 20 * i) + ":" + (char.IsDigit(code[i]) ? "Alpha" + code[i] : char.ToUpperInvariant(code[i]).ToString()));
                    keys.Add((250 + 20 * code.Length) + ":DownArrow");
                    keys.Add((280 + 20 * code.Length) + ":Return");
                    for (int f = 0; f < 900 && !(bool)toBob("Seated", new object[0]); f++)
                    {
                        ann.Step(-1);
                        toBob("Step", new object[] { f, keys.ToArray() });
                    }
                    Assert.Equal(code, (string)toBob("Room", new object[0]));
                    Assert.True((bool)toBob("Seated", new object[0]), "BOB did not get into room '" + code + "'");
                    for (int f = 0; f < 200; f++) { ann.Step(-1); toBob("Step", new object[] { -1, new string[0] }); }
                    Assert.Contains("room start · seat 1 of 2", (string)toBob("Log", new object[0]));   // his own spot by hers
                    // ANN walks with W; BOB's figure of her moves as she does.
                    Vector3 annFrom = ann.Me, bobSawFrom = Vec(toBob("Seen", new object[0]));
                    for (int f = 0; f < 150; f++) { ann.Step(f, "0:W:90"); toBob("Step", new object[] { -1, new string[0] }); }
                    Vector3 walked = ann.Me - annFrom, seen = Vec(toBob("Seen", new object[0])) - bobSawFrom;
                    Assert.True(walked.magnitude > 2f, "ANN did not walk: " + walked);
                    Assert.True((seen - walked).magnitude < 0.5f, "BOB saw ANN move " + seen + ", she walked " + walked);
                    // BOB is put a step in front of her; her punch (X) lands on his copy.
                    Vector3 at = ann.Me + Quaternion.Euler(0f, UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>().FacingYaw, 0f) * Vector3.forward;
                    toBob("To", new object[] { at.x, at.y, at.z });
                    for (int f = 0; f < 150; f++) { ann.Step(f, "60:X:3"); toBob("Step", new object[] { -1, new string[0] }); }
                    Assert.Contains("damage · ANN", (string)toBob("Log", new object[0]));
                    // BOB puts on a new look, then another while ANN (not stepped) still fetches the first:
                    // its result and word of the second meet her in one frame, and she ends up seeing the second.
                    Func<string> bobs = () => (string)toBob("Hash", new object[] { "_myHash" });
                    var clock = Stopwatch.StartNew();
                    string was = bobs(), first = null, second = null;
                    toBob("Wear", new object[] { "#802020" });
                    while (clock.ElapsedMilliseconds < 10000 && (first = bobs()) == was) toBob("Step", new object[] { -1, new string[0] });
                    while (clock.ElapsedMilliseconds < 20000 && ann.Hash("wantHash") != first) ann.Step(-1);
                    toBob("Wear", new object[] { "#208020" });
                    while (clock.ElapsedMilliseconds < 30000 && (second = bobs()) == first) toBob("Step", new object[] { -1, new string[0] });
                    Thread.Sleep(500);
                    while (clock.ElapsedMilliseconds < 45000 && ann.Hash("wornHash") != second) { ann.Step(-1); toBob("Step", new object[] { -1, new string[0] }); }
                    Assert.Equal(second, ann.Hash("wornHash"));
                }
                finally
                {
                    toBob("Dispose", new object[0]);
                    other.Unload();
                }
            }
            finally
            {
                a?.Dispose();
                b?.Dispose();
                relay.Kill();
                relay.WaitForExit();
            }
        }

        static Vector3 Vec(object xyz) => xyz is float[] v ? new Vector3(v[0], v[1], v[2]) : throw new Xunit.Sdk.XunitException("no figure of the other player");

        sealed class Alone : AssemblyLoadContext
        {
            public Alone() : base(isCollectible: true) { }

            protected override Assembly Load(AssemblyName name) => name.Name is "SwingUnityPort" or "UnityEngine" or "UnityPlayer" or "SwingUnityPort.Tests"
                ? LoadFromAssemblyPath(Path.Combine(Path.GetDirectoryName(typeof(Alone).Assembly.Location), name.Name + ".dll")) : null;
        }

        /// One copy of the game, stepped frame by frame with keys "AT:KEY[:HELD]" (frames counted by the caller).
        public sealed class Copy : IDisposable
        {
            readonly Play _play = new Play();

            public Copy()
            {
                _ = Application.persistentDataPath;     // read while $SWING_DATA is this copy's
                _play.ToCards();
            }

            public void Step(int f, params string[] keys)
            {
                foreach (string k in keys)
                {
                    string[] p = k.Split(':');
                    int at = int.Parse(p[0]), held = p.Length > 2 ? int.Parse(p[2]) : 1;
                    var key = Enum.Parse<KeyCode>(p[1], true);
                    if (f == at) UnityEngine.StandIn.Keys.Down(key);
                    if (f == at + held) UnityEngine.StandIn.Keys.Up(key);
                }
                _play.Frames(1);
            }

            public bool Seated() => SwingNet.Inside && !SwingHomeScreen.Active;
            public string Room() => SwingNet.RoomCode;
            public Vector3 Me => UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>().transform.position;
            public void To(float x, float y, float z) => SwingFastTravel.ToSpot(UnityEngine.Object.FindFirstObjectByType<SwingPlayerMotor>(), new Vector3(x, y, z), out _);
            public string Log() => _play.Log;

            /// Where this copy shows the other player.
            public float[] Seen()
            {
                var peers = (System.Collections.IDictionary)typeof(SwingNet).GetField("_peers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(SwingNet.Instance);
                foreach (System.Collections.DictionaryEntry e in peers)
                {
                    var root = (Transform)e.Value.GetType().GetField("root", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(e.Value);
                    if (root) return new[] { root.position.x, root.position.y, root.position.z };
                }
                return null;
            }

            /// Puts on the saved look in another clothing colour, as the look editor saves it.
            public void Wear(string color)
            {
                var look = SwingCharacterSkin.Load();
                look.clothingColor = color;
                SwingCharacterSkin.Save(look);
            }

            /// A look hash this copy holds: its own ("_myHash"), or the other player's wanted or worn one.
            public string Hash(string field)
            {
                if (field == "_myHash") return (string)typeof(SwingNet).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(SwingNet.Instance);
                var peers = (System.Collections.IDictionary)typeof(SwingNet).GetField("_peers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(SwingNet.Instance);
                foreach (System.Collections.DictionaryEntry e in peers)
                    return (string)e.Value.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(e.Value);
                return null;
            }

            public void Dispose() => _play.Dispose();
        }

        // Pumps a socket until a message matching `want` arrives (10 s at most); returns all heard.
        static List<string> Wait(SwingSocket s, Func<string, bool> want)
        {
            var heard = new List<string>();
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 10000)
            {
                while (s.TryReceive(out string m))
                {
                    heard.Add(m);
                    if (want(m)) return heard;
                }
                Thread.Sleep(20);
            }
            Assert.Fail("not heard; heard: " + string.Join(" | ", heard) + " problem: " + s.Problem + " note: " + s.Note);
            return heard;
        }
    }
}
