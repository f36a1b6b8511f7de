// Stand-in for the game's relay server (not the real server): rooms kept in memory, joined by the code the game picks, relaying each player's messages to the others over HTTP polling (SwingRelayPoll) or a WebSocket (SwingSocket).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SwingRelay
{
    sealed class Member
    {
        public int id, seat, lastN, ec, sv;
        public string key, rosterSaid = "";
        public long seenMs;
        public bool ws;
    }

    sealed class Room
    {
        public string ver;
        public int nextId, sv;
        public readonly List<Member> members = new List<Member>();
        // Events in the order they came, each with its sender; a cursor (ec) is an index into this list.
        public readonly List<(int from, string msg)> events = new List<(int, string)>();
        // The latest state ("s") of each player and world piece ("W") of each kind: only the newest matters.
        public readonly Dictionary<string, (int sv, int from, string msg)> slots = new Dictionary<string, (int, int, string)>();
        // Looks by uploader and hash, one string per piece.
        public readonly Dictionary<(int, string), string[]> looks = new Dictionary<(int, string), string[]>();
    }

    static class Program
    {
        const int SilentMs = 10000, MaxMessageChars = 3000, MaxWorldChars = 12000, MaxLookPieces = 128;
        static readonly object Gate = new object();
        static readonly Dictionary<string, Room> Rooms = new Dictionary<string, Room>();
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8787;
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("relay on http://127.0.0.1:" + port + "/ (ws://127.0.0.1:" + port + "/ for sockets)");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                Task.Run(() => Handle(ctx));
            }
        }

        static async Task Handle(HttpListenerContext ctx)
        {
            try
            {
                if (ctx.Request.IsWebSocketRequest) { await Socket(ctx); return; }
                if (ctx.Request.HttpMethod == "GET")
                {
                    int n;
                    lock (Gate) { Sweep(); n = Rooms.Count; }
                    Answer(ctx, 200, "{\"swing\":1,\"rooms\":" + n + "}");
                    return;
                }
                string body;
                using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                int status;
                string answer;
                using (JsonDocument doc = JsonDocument.Parse(body))
                    lock (Gate)
                    {
                        Sweep();
                        status = Post(doc.RootElement, out answer);
                    }
                Answer(ctx, status, answer);
            }
            catch (JsonException) { Answer(ctx, 400, "{\"err\":\"json\"}"); }
            catch (Exception e) { Console.WriteLine("request failed: " + e.Message); try { ctx.Response.Abort(); } catch (Exception) { } }
        }

        static void Answer(HttpListenerContext ctx, int status, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        // One POST: join, bye, look put, look get, or a poll. Called under Gate.
        static int Post(JsonElement q, out string answer)
        {
            answer = "{\"ok\":1}";
            string code = Str(q, "room") ?? "";
            Rooms.TryGetValue(code, out Room room);
            if (Int(q, "join") == 1)
            {
                if (room == null && Int(q, "must") == 1) { answer = "{\"err\":\"noroom\"}"; return 404; }
                if (room != null && Int(q, "new") == 1) { answer = "{\"err\":\"taken\"}"; return 409; }
                string ver = Str(q, "ver") ?? "";
                if (room != null && room.ver != ver) { answer = "{\"err\":\"version\"}"; return 426; }
                if (room == null) Rooms[code] = room = new Room { ver = ver };
                Member j = Enter(room, false);
                Console.WriteLine("room '" + code + "': id " + j.id + " joined (" + room.members.Count + " in)");
                answer = "{\"ok\":1,\"id\":" + j.id + ",\"key\":\"" + j.key + "\",\"ec\":" + room.events.Count
                    + Head(room, j) + ",\"m\":[]}";
                return 200;
            }
            int id = Int(q, "id");
            Member me = room?.members.FirstOrDefault(x => x.id == id && x.key == Str(q, "key"));
            if (me == null) { answer = "{\"err\":\"gone\"}"; return 410; }
            me.seenMs = Clock.ElapsedMilliseconds;
            if (Int(q, "bye") == 1)
            {
                Leave(code, room, me, true);
                return 200;
            }
            string put = Str(q, "put"), get = Str(q, "get");
            int i = Int(q, "i");
            if (put != null)
            {
                int of = Int(q, "of");
                string d = Str(q, "d");
                if (of < 1 || of > MaxLookPieces || i < 0 || i >= of || d == null) { answer = "{\"err\":\"piece\"}"; return 400; }
                if (!room.looks.TryGetValue((id, put), out string[] pieces) || pieces.Length != of)
                    room.looks[(id, put)] = pieces = new string[of];
                pieces[i] = d;
                return 200;
            }
            if (get != null)
            {
                if (!room.looks.TryGetValue((Int(q, "from"), get), out string[] pieces) || i < 0 || i >= pieces.Length || pieces[i] == null)
                    { answer = "{\"err\":\"nolook\"}"; return 404; }
                answer = "{\"ok\":1,\"i\":" + i + ",\"d\":\"" + pieces[i] + "\"}";
                return 200;
            }
            // A poll. A batch number already seen is a resend of a batch the relay took: not taken twice.
            int n = Int(q, "n");
            if (n > me.lastN && q.TryGetProperty("m", out JsonElement m) && m.ValueKind == JsonValueKind.Array)
            {
                me.lastN = n;
                foreach (JsonElement e in m.EnumerateArray()) Take(room, me, e.GetRawText());
            }
            var sb = new StringBuilder(1024);
            int ec = Math.Clamp(Int(q, "ec"), 0, room.events.Count);
            sb.Append("{\"ok\":1,\"ec\":").Append(room.events.Count).Append(",\"sv\":").Append(room.sv)
              .Append(Head(room, me)).Append(",\"m\":[");
            sb.Append(string.Join(",", Missing(room, me.id, ec, Int(q, "sv"))));
            sb.Append("]}");
            answer = sb.ToString();
            return 200;
        }

        // A new seat in the room: the lowest free seat number, a fresh id and key.
        static Member Enter(Room room, bool ws)
        {
            int seat = 1;
            while (room.members.Any(x => x.seat == seat)) seat++;
            var me = new Member
            {
                id = ++room.nextId, seat = seat, ws = ws, ec = room.events.Count,
                key = Guid.NewGuid().ToString("N").Substring(0, 16), seenMs = Clock.ElapsedMilliseconds
            };
            room.members.Add(me);
            return me;
        }

        static void Leave(string code, Room room, Member me, bool bye)
        {
            room.members.Remove(me);
            room.events.Add((me.id, "{\"t\":\"l\",\"id\":" + me.id + (bye ? ",\"bye\":1}" : "}")));
            Console.WriteLine("room '" + code + "': id " + me.id + (bye ? " said bye" : " went silent") + " (" + room.members.Count + " in)");
            if (room.members.Count == 0) Rooms.Remove(code);
        }

        // Players not heard for a while are dropped, without a goodbye. Called under Gate.
        static void Sweep()
        {
            long now = Clock.ElapsedMilliseconds;
            foreach (var kv in Rooms.ToList())
                foreach (Member x in kv.Value.members.ToList())
                    if (!x.ws && now - x.seenMs > SilentMs) Leave(kv.Key, kv.Value, x, false);
        }

        // One message from a player, stamped with its id: states and world pieces take their slot, the rest join the events.
        static void Take(Room room, Member me, string raw)
        {
            if (raw.Length < 3 || raw[0] != '{') return;
            bool world = raw.StartsWith("{\"t\":\"W\"", StringComparison.Ordinal);
            if (raw.Length > (world ? MaxWorldChars : MaxMessageChars)) return;
            if (raw.StartsWith("{\"t\":\"j\"", StringComparison.Ordinal)) return;
            string msg = "{\"id\":" + me.id + "," + raw.Substring(1);
            if (raw.StartsWith("{\"t\":\"s\"", StringComparison.Ordinal)) room.slots[me.id + ":s"] = (++room.sv, me.id, msg);
            else if (world)
            {
                using (JsonDocument d = JsonDocument.Parse(raw)) room.slots[me.id + ":W:" + Int(d.RootElement, "k")] = (++room.sv, me.id, msg);
            }
            else room.events.Add((me.id, msg));
        }

        // What a player has not had yet: slots newer than sv and events from ec on, never its own.
        static List<string> Missing(Room room, int id, int ec, int sv)
        {
            var list = new List<string>();
            foreach (var s in room.slots.Values)
                if (s.sv > sv && s.from != id) list.Add(s.msg);
            for (int k = ec; k < room.events.Count; k++)
                if (room.events[k].from != id) list.Add(room.events[k].msg);
            return list;
        }

        // The host is the longest-present player; it is asked for the world while anyone else is in (me null: roster only).
        static string Head(Room room, Member me)
        {
            int host = room.members.Count > 0 ? room.members[0].id : 0;
            return ",\"host\":" + host + ",\"peers\":[" + string.Join(",", room.members.Select(x => x.id))
                + "],\"seats\":[" + string.Join(",", room.members.Select(x => x.seat)) + "]"
                + (me != null && me.id == host && room.members.Count > 1 ? ",\"world\":1" : "");
        }

        // A WebSocket player: ws://host:port/?room=CODE. Gets its id, the roster on change, and the others' messages, one per frame.
        static async Task Socket(HttpListenerContext ctx)
        {
            string code = ctx.Request.QueryString["room"] ?? "";
            WebSocket ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            Room room;
            Member me;
            lock (Gate)
            {
                if (!Rooms.TryGetValue(code, out room)) Rooms[code] = room = new Room { ver = "" };
                me = Enter(room, true);
                Console.WriteLine("room '" + code + "': id " + me.id + " joined by socket (" + room.members.Count + " in)");
            }
            var done = new CancellationTokenSource();
            Task push = Task.Run(async () =>
            {
                var outgoing = new List<string> { "{\"t\":\"w\",\"id\":" + me.id + "}" };
                while (!done.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    lock (Gate)
                    {
                        string roster = "{\"t\":\"h\"" + Head(room, null) + "}";
                        if (roster != me.rosterSaid) outgoing.Add(me.rosterSaid = roster);
                        outgoing.AddRange(Missing(room, me.id, me.ec, me.sv));
                        me.ec = room.events.Count;
                        me.sv = room.sv;
                    }
                    foreach (string s in outgoing)
                        await ws.SendAsync(Encoding.UTF8.GetBytes(s), WebSocketMessageType.Text, true, done.Token);
                    outgoing.Clear();
                    await Task.Delay(50);
                }
            });
            bool bye = false;
            try
            {
                byte[] buf = new byte[16384];
                var text = new MemoryStream();
                while (ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult res = await ws.ReceiveAsync(buf, CancellationToken.None);
                    if (res.MessageType == WebSocketMessageType.Close) { bye = true; break; }
                    text.Write(buf, 0, res.Count);
                    if (!res.EndOfMessage) continue;
                    string msg = Encoding.UTF8.GetString(text.ToArray());
                    text.SetLength(0);
                    lock (Gate) Take(room, me, msg);
                }
            }
            catch (Exception) { }
            done.Cancel();
            try { await push; } catch (Exception) { }
            lock (Gate) if (room.members.Contains(me)) Leave(code, room, me, bye);
            try { if (bye) await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (Exception) { }
            ws.Dispose();
        }

        static string Str(JsonElement q, string name) =>
            q.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static int Int(JsonElement q, string name) =>
            q.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0;
    }
}
