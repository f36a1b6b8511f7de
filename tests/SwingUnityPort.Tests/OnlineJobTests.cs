using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Swing.UnityPort;
using Xunit;

namespace SwingUnityPort.Tests
{
    public class OnlineJobTests
    {
        // PLAY ONLINE: one copy creates a room by its code, another joins by the same code, and each
        // hears the other's state through the relay (the relay stand-in, on a free loopback port).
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
            }
            finally
            {
                a?.Dispose();
                b?.Dispose();
                relay.Kill();
                relay.WaitForExit();
            }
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
