using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Swing.UnityPort {
    // The multiplayer link: JSON posted to a relay. The relay holds one list
    // of events, and every caller gets a cursor into it.
    //
    // One request every 100 ms is the whole conversation. A POST carries what
    // this copy has to say and comes back holding what this copy is missing.
    // A request that fails backs off before the next try, and a copy the relay
    // has never heard is told after four tries, in words a person can read.
    public sealed class SwingRelayPoll : IDisposable {
        public const int Connecting = 0, Open = 1, Closed = 2, Error = 3;
        const int PollMs = 100, TimeoutMs = 4000, MaxBackoffMs = 3000,
                  MaxChars = 12000, MaxWorldChars = 30000, MaxMessageChars = 3000;
        // The authored world crosses in pieces, one slot each, so that a retry
        // re-sends the piece that was lost rather than the whole world.
        const int MaxPieceChars = 12000;
        public const int WorldPieces = 8;
        const int MaxQueuedEvents = 512;
        const int MaxRedirects = 3;
        // ---- the sharing side ----
        // A look crosses in gzip and base64 in pieces, put and get on their own
        // requests one at a time.
        const int ChunkChars = 32000, MaxLookPieces = 128;
        // The piece count stops a server that keeps answering with pieces.
        const int MaxLookChars = 4000000;    // still base64, inflated on install
        const int MaxLookJson = 32 * 1024 * 1024;  // the gzip stream's decompressed ceiling
        // Every sharing request gets this long.
        const int LookTimeoutMs = 10000;
        public int Phase { get { return _phase; } }
        public bool WorldHeard { get { return _worldHeard; } }

        // How long this player has gone without the relay, measured against this
        // machine's own clock: every successful exchange counts as proof the
        // relay is being heard.
        public float SilentSeconds {
            // Before the first good exchange _lastOkMs is 0, so this counts from when the object
            // was made.
            get { return (_clock.ElapsedMilliseconds - Interlocked.Read(ref _lastOkMs)) / 1000f; }
        }
        // Why the last attempt did nothing, in words a person can read, and whether the
        // relay has given up on this player for good.
        public string Note { get { return _note; } }
        public string Problem { get { return _problem; } }

        readonly ConcurrentQueue<string> _inbox;
        readonly string _room;
        // The game's own version, sent on the letter that joins a room.
        readonly string _version;
        readonly bool _probe;
        readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();
        readonly ManualResetEventSlim _stopped = new ManualResetEventSlim(false);
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly Thread _thread;
        readonly Stopwatch _clock = Stopwatch.StartNew();
        readonly string[] _world = new string[WorldPieces];

        // Volatile so a waiting screen on another thread can watch them.
        volatile int _phase;
        volatile bool _stop;
        int _redirects;
        // Whether the relay has been heard at all this session. Until it has,
        // four failed tries in a row end the attempt.
        bool _everIn;

        volatile string _key = "";
        volatile int _id;
        int _ec, _sv, _n, _host;
        volatile float _rttMs, _rttWorstMs;
        // When the relay last answered, on this machine's clock.
        long _lastOkMs;
        int _pollsCounted;
        string _state;
        string _roster = "";
        string _seatsSaid = "";
        readonly List<string> _batch = new List<string>(32);  // this poll's outgoing, resent until the relay answers
        int _queued;                        // how many events wait in the outbox
        volatile string _note = "", _problem = "";
        volatile bool _worldHeard;
        volatile string _url;
        int _joinMode;  // 0 normal, 1 go into a live room (must:1), 2 claim a name (new:1).
        // One worker thread for the sharing side: a look crosses in pieces on
        // its own requests, so the polls never wait behind it. `PublishLook`
        // and `FetchLook` return at once, and results come back through
        // `TryLook`.
        readonly object _lookGate = new object();
        readonly List<LookJob> _lookJobs = new List<LookJob>(8);
        readonly AutoResetEvent _lookWake = new AutoResetEvent(false);
        readonly ConcurrentQueue<SwingLookDone> _lookDone = new ConcurrentQueue<SwingLookDone>();
        readonly ConcurrentDictionary<int, float> _lookProgress =
            new ConcurrentDictionary<int, float>();

        sealed class LookJob {
            public bool up, cancelled;
            public string json;   // sends
            public string hash;
            public int from, of;  // fetches
        }
        public SwingRelayPoll(string url, string room, ConcurrentQueue<string> inbox,
            bool probe, int joinMode = 0, string version = "") {
            _url = url; _room = room ?? ""; _inbox = inbox; _probe = probe; _joinMode = joinMode;
            _version = version ?? "";
            _thread = new Thread(Run) { IsBackground = true, Name = "SwingRelayPoll" };
            _thread.Start();
        }

        // ---- sharing, worker side ----
        // Finished sends and fetches, one at a time, for the main thread.
        public bool TryLook(out SwingLookDone done) { return _lookDone.TryDequeue(out done); }

        // Progress of the fetch from `from`, 0..1, or -1 if nothing is being
        // fetched for this peer.
        public float LookProgress(int from) {
            float v;
            return _lookProgress.TryGetValue(from, out v) ? v : -1f;
        }

        // The look to publish. The latest wins: an upload still running for the
        // old look is cancelled.
        public void PublishLook(string json) {
            lock (_lookGate) {
                // The flag stops a running upload at its next piece; removing alone would not,
                // since the worker already holds the job.
                foreach (LookJob j in _lookJobs) if (j.up) j.cancelled = true;
                _lookJobs.RemoveAll(j => j.up);
                // Uploads go to the front so the own look is published before any queued fetches.
                _lookJobs.Insert(0, new LookJob { up = true, json = json });
            }
            _lookWake.Set();
        }

        // Ask for `from`'s look, by `hash`, `of` pieces. One fetch per peer:
        // asking again supersedes.
        public void FetchLook(int from, string hash, int of) {
            lock (_lookGate) {
                // Same as for uploads: a running fetch for this peer sees the flag and stops
                // before its next piece.
                foreach (LookJob j in _lookJobs) if (!j.up && j.from == from) j.cancelled = true;
                _lookJobs.RemoveAll(j => !j.up && j.from == from);
                _lookJobs.Add(new LookJob { from = from, hash = hash, of = of });
            }
            _lookWake.Set();
        }

        void LookRun(HttpClient http) {
            try {
                while (!_stop) {
                    LookJob j;
                    // The front job is only looked at, not removed, so PublishLook can cancel it
                    // while it runs; it is removed after it finishes.
                    lock (_lookGate) j = _lookJobs.Count > 0 ? _lookJobs[0] : null;
                    if (j == null) { _lookWake.WaitOne(500); continue; }
                    try {
                        if (j.up) Upload(http, j);
                        else Download(http, j);
                    }
                    catch (Exception e) {
                        // Errors after stop are swallowed: nobody is left to read the result.
                        if (!_stop)
                            _lookDone.Enqueue(new SwingLookDone { up = j.up, from = j.from, hash = j.hash,
                                why = e.GetType().Name });
                    }
                    // A finished or abandoned download no longer shows progress.
                    if (!j.up) _lookProgress.TryRemove(j.from, out _);
                    lock (_lookGate) _lookJobs.Remove(j);
                }
            }
            catch (Exception e) when (e is ThreadAbortException || e is ObjectDisposedException) {
                // Teardown: the worker ends when the session does.
            }
        }

        void Upload(HttpClient http, LookJob j) {
            string hash = Sha1(j.json);
            byte[] packed = Gzip(Encoding.UTF8.GetBytes(j.json));
            string b64 = Convert.ToBase64String(packed);
            int total = (b64.Length + ChunkChars - 1) / ChunkChars;
            // Checked after compressing, since the base64 length is what the relay stores.
            // Example: 4,000,000 characters over 32,000 per piece gives 125 pieces, under the 128
            // cap.
            if (b64.Length > MaxLookChars || total > MaxLookPieces) {
                _lookDone.Enqueue(new SwingLookDone { up = true, hash = hash, why = "too big" });
                return;
            }
            for (int i = 0; i < total; i++) {
                int off = i * ChunkChars;
                string piece = b64.Substring(off, Math.Min(ChunkChars, b64.Length - off));
                for (int tries = 1; ; tries++) {
                    if (_stop || j.cancelled) return;
                    int id = _id;
                    // No seat yet or lost after a 410: the piece waits for the tick to rejoin, and
                    // is never sent without an id.
                    if (id == 0) { _stopped.Wait(200); continue; }  // wait for the tick's join
                    string body = "{\"put\":\"" + hash + "\",\"v\":1" +
                        ",\"room\":" + Quote(_room) + ",\"id\":" + id + ",\"key\":\"" + _key + "\"" +
                        ",\"i\":" + i + ",\"of\":" + total + ",\"d\":\"" + piece + "\"}";
                    int status; string ans;
                    if (LookPost(http, body, out status, out ans)) break;
                    // 410 means the seat is gone; the tick rejoins, and the upload ends without a
                    // result.
                    if (status == 410) return;
                    if (status == 400 || status == 413) {
                        _lookDone.Enqueue(new SwingLookDone { up = true, hash = hash, why = "refused" });
                        return;
                    }
                    // Anything else: retry, with backoff.
                    if (_stopped.Wait(Math.Min(MaxBackoffMs, 200 << Math.Min(tries, 4)))) return;
                }
            }
            _lookDone.Enqueue(new SwingLookDone { up = true, hash = hash, of = total });
        }

        void Download(HttpClient http, LookJob j) {
            int total = j.of;
            if (total < 1 || total > MaxLookPieces) {
                _lookDone.Enqueue(new SwingLookDone { from = j.from, hash = j.hash, why = "too big" });
                return;
            }
            _lookProgress[j.from] = 0f;
            // Capacity is capped because `of` comes from a peer; 128 * 32000 would otherwise ask
            // for 4,096,000 characters up front.
            StringBuilder sb = new StringBuilder(Math.Min(total * ChunkChars, MaxLookChars));
            for (int i = 0; i < total; i++) {
                string ans;
                for (int tries = 1; ; tries++) {
                    if (_stop || j.cancelled) return;
                    int id = _id;
                    if (id == 0) { if (_stopped.Wait(200)) return; continue; }
                    string body = "{\"get\":\"" + j.hash + "\",\"v\":1" +
                        ",\"room\":" + Quote(_room) + ",\"id\":" + id + ",\"key\":\"" + _key + "\"" +
                        ",\"from\":" + j.from + ",\"i\":" + i + "}";
                    int status;
                    if (LookPost(http, body, out status, out ans)) break;
                    if (status == 404 || status == 410 || status == 400)
                        { _lookDone.Enqueue(new SwingLookDone { from = j.from, hash = j.hash, why = "not there" }); return; }
                    // A lost request: retry with backoff, and give up after six tries.
                    if (tries >= 6)
                        { _lookDone.Enqueue(new SwingLookDone { from = j.from, hash = j.hash, why = "timed out" }); return; }
                    if (_stopped.Wait(Math.Min(MaxBackoffMs, 200 << Math.Min(tries, 4)))) return;
                }
                // The piece is read as the text between "d":" and the next quote, which relies on
                // base64 never holding a quote or backslash.
                int at = ans.IndexOf("\"d\":\"", StringComparison.Ordinal);
                int end = at < 0 ? -1 : ans.IndexOf('"', at + 5);
                // The running total is checked before appending, so a stream of oversized pieces
                // is stopped at the base64 ceiling, not after.
                if (end < 0 || sb.Length + (end - at - 5) > MaxLookChars)
                    { _lookDone.Enqueue(new SwingLookDone { from = j.from, hash = j.hash, why = "bad piece" }); return; }
                sb.Append(ans, at + 5, end - at - 5);
                _lookProgress[j.from] = (i + 1f) / total;
            }
            // The gzip stream cannot grow past the look ceiling; the hash check
            // after is the proof that nothing arrived twisted.
            string json;
            try { json = Encoding.UTF8.GetString(Gunzip(Convert.FromBase64String(sb.ToString()), MaxLookJson)); }
            catch (Exception e) when (e is FormatException || e is InvalidDataException || e is IOException)
                { _lookDone.Enqueue(new SwingLookDone { from = j.from, hash = j.hash, why = "bad data" }); return; }
            // The hash names the uncompressed JSON, matching what Upload computed before packing
            // it.
            if (Sha1(json) != j.hash)
                { _lookDone.Enqueue(new SwingLookDone { from = j.from, hash = j.hash, why = "bad data" }); return; }
            _lookDone.Enqueue(new SwingLookDone { from = j.from, hash = j.hash, json = json });
        }

        // A sharing POST with its own, longer timeout.
        bool LookPost(HttpClient http, string body, out int status, out string answer) {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, _url)) {
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                answer = Exchange(http, req, out status, out _, LookTimeoutMs);
            }
            return status == 200;
        }

        static string Sha1(string s) {
            using (SHA1 sha = SHA1.Create()) {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                StringBuilder sb = new StringBuilder(40);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        static byte[] Gzip(byte[] raw) {
            using (MemoryStream ms = new MemoryStream(raw.Length / 2 + 64)) {
                using (GZipStream gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                    gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        static byte[] Gunzip(byte[] packed, int most) {
            using (MemoryStream ms = new MemoryStream(packed))
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
            using (MemoryStream out_ = new MemoryStream(packed.Length * 2)) {
                byte[] buf = new byte[65536]; int n;
                while ((n = gz.Read(buf, 0, buf.Length)) > 0) {
                    // Checked before each write, so the output never grows past `most` even for a
                    // small gzip that inflates hugely.
                    if (out_.Length + n > most) throw new InvalidDataException("too big");
                    out_.Write(buf, 0, n);
                }
                return out_.ToArray();
            }
        }

        public float RttMs { get { return _rttMs; } }
        // The longest exchange since the last call, cleared on read.
        public float TakeRttWorst() { float v = _rttWorstMs; _rttWorstMs = 0; return v; }
        // Successful exchanges since the last call, cleared on read.
        public int TakePolls() { return Interlocked.Exchange(ref _pollsCounted, 0); }
        public void Send(string msg) {
            if (string.IsNullOrEmpty(msg)) return;
            // The world is held aside rather than queued: each piece rides its
            // own slot, and a newer piece replaces an unsent one.
            if (msg.StartsWith("{\"t\":\"W\",\"k\":", StringComparison.Ordinal)) {
                // The piece index is the single digit right after the 13-character prefix, so only
                // pieces 0..9 can be addressed and WorldPieces caps it at 8; a message too short
                // to hold a digit, or a non-digit there, is dropped.
                int p = msg.Length > 13 ? msg[13] - '0' : -1;
                if (p >= 0 && p < WorldPieces && msg.Length <= MaxPieceChars)
                    Interlocked.Exchange(ref _world[p], msg);
                return;
            }
            if (msg.Length > MaxMessageChars) return;
            // The game state rides one slot: only what to say right now matters.
            if (msg.StartsWith("{\"t\":\"s\"", StringComparison.Ordinal)) {
                Interlocked.Exchange(ref _state, msg);
                return;
            }
            if (msg.StartsWith("{\"t\":\"j\"", StringComparison.Ordinal)) return;
            if (Interlocked.Increment(ref _queued) > MaxQueuedEvents) {
                Interlocked.Decrement(ref _queued);
                return;
            }
            _events.Enqueue(msg);
        }
        public void Dispose() {
            _stop = true;
            _stopped.Set();
            // Delayed cancel gives the loop time to send its goodbye before in-flight requests are
            // cut.
            try { _cts.CancelAfter(1500); } catch (ObjectDisposedException) { }
        }

        void Run() {
            HttpClient http = null;
            Thread looks = null;
            HttpClient lookClient = null;
            try {
                // AllowAutoRedirect off: a redirect would turn a POST into a GET.
                // A redirect is followed by hand instead (see Post).
                HttpClient h = new HttpClient(new HttpClientHandler {
                    AllowAutoRedirect = false, UseCookies = false
                });
                // Each request gets its own time budget in Exchange, so the client-wide timeout is
                // off.
                h.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                http = h;
                // No 100-continue on any letter.
                http.DefaultRequestHeaders.ExpectContinue = false;
                http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "SWING/1");
                Tune(_url);

                if (_probe) { Health(http); return; }
                lookClient = http;
                // The sharing worker runs on its own thread, so a big put or a
                // chunked get never holds up the tick's polls.
                looks = new Thread(() => LookRun(lookClient))
                    { IsBackground = true, Name = "SwingRelayLooks" };
                looks.Start();

                int stalls = 0;
                while (!_stop) {
                    long t0 = _clock.ElapsedMilliseconds;
                    bool ok = _id == 0 ? Join(http) : Poll(http);
                    // A refusal that sets Error has already written _problem, so the loop ends
                    // without the network message.
                    if (_stop || _phase == Error) break;
                    if (ok) stalls = 0; else stalls++;
                    // This player has never been heard, and four tries in a row
                    // have failed: that's the network, and it's named.
                    if (!_everIn && stalls >= 4 && _problem.Length == 0) {
                        _problem = "net"; _phase = Error; break;
                    }
                    // A good exchange waits out the rest of the 100 ms tick; a failed one backs
                    // off 150 << stalls, capped at 3000. Example: stalls 1 waits 300 ms, stalls 3
                    // waits 1200 ms, stalls 5 hits the 3000 ms cap.
                    int wait = ok ? PollMs - (int)(_clock.ElapsedMilliseconds - t0)
                                  : Math.Min(MaxBackoffMs, 150 << Math.Min(stalls, 6));
                    if (wait > 0) _stopped.Wait(wait);
                }
                Bye(http);
            }
            catch (Exception e) when (e is ThreadAbortException || e is ObjectDisposedException) {
                // Teardown.
            }
            catch (Exception e) {
                _note = "The relay connection broke (" + e.GetType().Name + ").";
                _phase = Error;
            }
            finally {
                _stop = true;
                // A probe that found a relay keeps Open to report the listing; every other end
                // without an error is Closed.
                if (_phase != Error && (!_probe || _phase != Open)) _phase = Closed;
                _lookWake.Set();
                // The cancel cuts short any request the sharing worker is in.
                try { _cts.Cancel(); } catch (Exception) { }
                // The sharing worker, joined briefly, before the client goes.
                try { if (looks != null) looks.Join(500); } catch (Exception) { }
                try { if (http != null) http.Dispose(); } catch (Exception) { }
                try { _cts.Dispose(); } catch (Exception) { }
            }
        }

        static void Tune(string url) {
            try {
                ServicePoint sp = ServicePointManager.FindServicePoint(new Uri(url));
                sp.UseNagleAlgorithm = false;
                sp.Expect100Continue = false;
                sp.ConnectionLimit = Math.Max(sp.ConnectionLimit, 4);
            } catch (Exception) { }
        }
        void Health(HttpClient http) {
            try {
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, _url)) {
                    string body; int status; string redirect;
                    body = Exchange(http, req, out status, out redirect, 5000);
                    // A redirect is followed once.
                    if (status >= 300 && status < 400 && redirect != null) {
                        using (HttpRequestMessage again = new HttpRequestMessage(HttpMethod.Get, redirect))
                            body = Exchange(http, again, out status, out redirect, 5000);
                    }
                    if (status == 200 && body.IndexOf("\"swing\"", StringComparison.Ordinal) >= 0) {
                        // A listing whose `"store":0` says the relay has
                        // nowhere to write.
                        if (body.IndexOf("\"store\":0", StringComparison.Ordinal) >= 0) {
                            _note = "The relay has nowhere to write.";
                            _phase = Error;
                        } else _phase = Open;          // the listing only; this is not a connection
                    } else { _note = status == 0 ? "Can't reach the relay." : "That address isn't a relay (" + status + ")."; _phase = Error; }
                }
            } catch (Exception) { _note = "Can't reach the relay."; _phase = Error; }
        }

        bool Join(HttpClient http) {
            // `v` is the dialect; `ver` is the game's own version.
            string body = "{\"v\":1,\"room\":" + Quote(_room) + ",\"join\":1,\"ver\":" + Quote(_version)
                + (_joinMode == 1 ? ",\"must\":1" : _joinMode == 2 ? ",\"new\":1" : "") + "}";
            int status; string ans;
            if (!Post(http, body, TimeoutMs, out status, out ans)) return Refused(status, ans);
            // Cleared so a later rejoin after a 410 does not ask again for a live room or a fresh
            // name.
            _joinMode = 0;  // the game's question has been asked
            // Any answered join proves the network works, even one that then reads strangely.
            _everIn = true;
            int m;
            if (!ReadHead(ans, out m)) { _note = "The relay answered strangely."; return false; }
            string key = StringField(ans, "key", m);
            if (string.IsNullOrEmpty(key)) { _note = "The relay answered strangely."; return false; }
            _key = key;
            _ec = IntField(ans, "ec", m, 0);
            // Only the envelope before "m" is searched, so a message body saying world:1 cannot
            // switch it.
            _worldHeard = ans.IndexOf("\"world\":1", 0, m, StringComparison.Ordinal) >= 0;
            _sv = 0;
            _roster = "";
            _note = "";
            _id = IntField(ans, "id", m, 0);
            // The game learns its own id before the roster and messages that follow in the same
            // answer.
            _inbox.Enqueue("{\"t\":\"w\",\"id\":" + _id + "}");
            Roster(ans, m);
            Unpack(ans, m);
            _phase = Open;
            return true;
        }

        bool Poll(HttpClient http) {
            // A batch left over from a failed exchange is resent as it was, before anything new is
            // taken, so events keep their order; _n only advances when a fresh batch is built.
            if (_batch.Count == 0) {
                _n++;
                int budget = 6000;
                string e;
                // About 6000 characters and 48 events per poll; one event may overshoot the budget
                // because it is checked before adding. Example: five events of 1300 characters
                // leave 6000 - 5*1301 = -505, so the sixth is not taken.
                while (budget > 0 && _batch.Count < 48 && _events.TryDequeue(out e)) {
                    Interlocked.Decrement(ref _queued);
                    _batch.Add(e); budget -= e.Length + 1;
                }
            }
            // The state to say right now: taken before the request and put
            // back if it is lost, so it is never dropped on the floor. Each
            // world piece is taken and put back the same way, and nothing is
            // restored over a newer piece.
            string st = Interlocked.Exchange(ref _state, null);
            var sb = new StringBuilder(1024);
            sb.Append("{\"v\":1,\"room\":").Append(Quote(_room)).Append(",\"id\":").Append(_id)
              .Append(",\"key\":\"").Append(_key).Append('"')
              .Append(",\"ec\":").Append(_ec).Append(",\"sv\":").Append(_sv)
              .Append(",\"n\":").Append(_n).Append(",\"m\":[");
            bool first = true;
            if (st != null) { sb.Append(st); first = false; }
            for (int i = 0; i < _batch.Count; i++) {
                if (!first) sb.Append(',');
                sb.Append(_batch[i]);
                first = false;
            }
            // World pieces, every one that still fits under the ceiling.
            string[] worldSent = null;
            if (_worldHeard) {
                for (int p = 0; p < WorldPieces; p++) {
                    string w = Volatile.Read(ref _world[p]);
                    if (w == null || sb.Length + w.Length + 3 > MaxWorldChars) continue;
                    // Take the piece only if it is still the one read: if Send swapped in a newer
                    // piece meanwhile, the exchange fails and the newer one stays for the next
                    // poll.
                    if (Interlocked.CompareExchange(ref _world[p], null, w) != w) continue;
                    if (!first) sb.Append(',');
                    sb.Append(w);
                    first = false;
                    (worldSent ?? (worldSent = new string[WorldPieces]))[p] = w;
                }
            }
            sb.Append("]}");

            int status;
            string answer;
            bool ok = Post(http, sb.ToString(), TimeoutMs, out status, out answer);
            if (!ok) {
                // Put the state back only into an empty slot, so a newer state queued during the
                // request is never overwritten by this older one.
                if (st != null) Interlocked.CompareExchange(ref _state, st, null);
                if (worldSent != null)
                    for (int p = 0; p < WorldPieces; p++)
                        if (worldSent[p] != null)
                            Interlocked.CompareExchange(ref _world[p], worldSent[p], null);
                return Refused(status, answer);
            }

            // Clearing here, before the answer is parsed, means a strange answer never causes the
            // batch to be sent twice.
            _batch.Clear();  // the exchange completed, so the relay heard all of it
            int m;
            if (!ReadHead(answer, out m)) { _note = "The relay answered strangely."; return false; }
            _ec = IntField(answer, "ec", m, _ec);
            _sv = IntField(answer, "sv", m, _sv);
            // `world: 1` says the relay wants the world's pieces.
            _worldHeard = answer.IndexOf("\"world\":1", 0, m, StringComparison.Ordinal) >= 0;
            Roster(answer, m);
            Unpack(answer, m);
            _note = "";
            return true;
        }

        // Say goodbye once, when asked to stop.
        void Bye(HttpClient http) {
            if (_id == 0) return;
            try {
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, _url)) {
                    req.Content = new StringContent("{\"v\":1,\"room\":" + Quote(_room) + ",\"id\":" + _id
                        + ",\"key\":\"" + _key + "\",\"bye\":1}", Encoding.UTF8, "application/json");
                    int code; string unread;
                    Exchange(http, req, out code, out unread, 1200);
                }
            } catch (Exception) { }
        }

        // `answer` rides out of the call, never through a field.
        bool Post(HttpClient http, string body, int timeoutMs, out int status, out string answer) {
            answer = "";
            long started = _clock.ElapsedMilliseconds;
            int followed = 0;
            while (true) {
                string redirect;
                using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, _url)) {
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    answer = Exchange(http, req, out status, out redirect, timeoutMs);
                }
                if (status == 200) {
                    float ms = _clock.ElapsedMilliseconds - started;
                    _rttMs = ms;
                    if (ms > _rttWorstMs) _rttWorstMs = ms;
                    Interlocked.Increment(ref _pollsCounted);
                    Interlocked.Exchange(ref _lastOkMs, _clock.ElapsedMilliseconds);
                    return true;
                }
                // A redirect is followed one hop per request, and only a few
                // times per session.
                if (redirect == null || followed >= 1 || Interlocked.Increment(ref _redirects) > MaxRedirects)
                    return false;
                // Send there, from now on.
                _url = redirect;
                Tune(redirect);
                followed++;
            }
        }

        // One exchange with its own time budget, cut short when the session
        // ends. A transport failure is status 0. The answer, or "" when there
        // is none. A redirect's absolute http(s) destination comes out as
        // `redirect`.
        string Exchange(HttpClient http, HttpRequestMessage req, out int status, out string redirect, int timeoutMs) {
            redirect = null;
            try {
                using (CancellationTokenSource guard = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token)) {
                    guard.CancelAfter(timeoutMs);
                    using (HttpResponseMessage res = http.SendAsync(req,
                               HttpCompletionOption.ResponseContentRead, guard.Token).GetAwaiter().GetResult()) {
                        status = (int)res.StatusCode;
                        if (status >= 300 && status < 400 && res.Headers.Location != null) {
                            Uri next = res.Headers.Location;
                            // A relative Location is resolved against the address just used.
                            if (!next.IsAbsoluteUri) next = new Uri(new Uri(_url), next);
                            if (next.Scheme == Uri.UriSchemeHttp || next.Scheme == Uri.UriSchemeHttps)
                                redirect = next.AbsoluteUri;  // anything else names no dialect this reads
                        }
                        return res.Content.ReadAsStringAsync().GetAwaiter().GetResult() ?? "";
                    }
                }
            } catch (OperationCanceledException) { status = 0; return ""; }
            catch (HttpRequestException) { status = 0; return ""; }
            catch (WebException) { status = 0; return ""; }     // mono's own face of a dead link
            catch (IOException) { status = 0; return ""; }
            catch (ObjectDisposedException) { status = 0; return ""; }  // teardown, racing a request
        }

        bool Refused(int status, string answer) {
            switch (status) {
                // Gone: forget the seat and key so the next tick joins again; returning true keeps
                // the stall count at zero.
                case 410: _id = 0; _key = ""; _sv = 0; _ec = 0; _roster = ""; _joinMode = 0; return true;
                case 404: _problem = "noroom"; _phase = Error; return false;
                case 409:
                    _problem = answer != null && answer.IndexOf("\"taken\"", StringComparison.Ordinal) >= 0 ? "taken" : "full";
                    _phase = Error; return false;
                case 426:
                    _problem = "version"; _phase = Error; return false;
                case 503 when answer != null && answer.IndexOf("\"rooms\"", StringComparison.Ordinal) >= 0:
                    // The relay caps how many rooms it remembers, and a retry
                    // is the whole remedy.
                    _note = "The relay is full of rooms. Trying again."; return false;
                case 503 when answer != null && answer.IndexOf("\"store\"", StringComparison.Ordinal) >= 0:
                    _note = "The relay has nowhere to write."; return false;
                case 0: _note = "Can't reach the relay."; return false;
                // 400 and unknown statuses leave the phase alone, so the loop keeps retrying with
                // backoff.
                case 400: _note = "The relay refused this version of the game."; break;
                default: _note = "The relay answered " + status + "."; break;
            }
            return false;
        }

        static bool ReadHead(string s, out int m) {
            m = s.IndexOf("\"m\":[", StringComparison.Ordinal);
            // m > 0 rules out "m" at the very start; both fields fetched later search only up to
            // m.
            return m > 0 && s.StartsWith("{\"ok\":1", StringComparison.Ordinal);
        }

        void Roster(string s, int m) {
            int at = s.IndexOf("\"peers\":[", 0, m, StringComparison.Ordinal);
            if (at < 0) return;
            at += 9;
            int end = s.IndexOf(']', at);
            if (end < 0 || end > m) return;
            int host = IntField(s, "host", m, 0);
            string body = s.Substring(at, end - at);
            string seats = "";
            int s_at = s.IndexOf("\"seats\":[", 0, m, StringComparison.Ordinal);
            if (s_at >= 0) { s_at += 9; int s_end = s.IndexOf(']', s_at); if (s_end >= 0 && s_end <= m) seats = s.Substring(s_at, s_end - s_at); }
            // Unchanged host, line-up and seats send nothing, so the game sees one message per
            // change.
            if (host == _host && body == _roster && seats == _seatsSaid) return;
            _host = host;
            _roster = body;
            _seatsSaid = seats;
            // The host, the line-up and the seats, handed to the game when any changes.
            _inbox.Enqueue("{\"t\":\"h\",\"host\":" + host + ",\"peers\":[" + body + "],\"seats\":[" + seats + "]}");
        }

        void Unpack(string s, int m) {
            // Split the top-level objects of the "m" array. Strings may hold
            // anything, so the splitting is done with a small state machine
            // rather than by counting braces.
            int i = m + 5, depth = 0, start = -1;
            bool str = false, esc = false;
            for (; i < s.Length; i++) {
                char c = s[i];
                if (str) {
                    if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') str = false;
                    continue;
                }
                if (c == '"') { str = true; continue; }
                if (c == '{' || c == '[') { if (depth == 0) start = i; depth++; continue; }
                if (c == '}' || c == ']') {
                    // An unmatched close at depth 0 is the end of the "m" array; everything after
                    // it is ignored.
                    if (depth == 0) break;           // the envelope's own close
                    depth--;
                    // Only whole objects are handed on; a top-level array inside "m" is skipped.
                    if (depth == 0 && start >= 0 && c == '}') _inbox.Enqueue(s.Substring(start, i - start + 1));
                }
            }
        }

        static int IntField(string s, string name, int end, int dflt) {
            string key = "\"" + name + "\":";
            int at = s.IndexOf(key, 0, end, StringComparison.Ordinal);
            if (at < 0) return dflt;
            at += key.Length;
            int v = 0;
            bool any = false;
            bool neg = false;
            if (at < end && s[at] == '-') { neg = true; at++; }
            // No overflow check: a digit run beyond int range wraps.
            while (at < end && s[at] >= '0' && s[at] <= '9') { v = v * 10 + (s[at] - '0'); any = true; at++; }
            return any ? (neg ? -v : v) : dflt;
        }

        static string StringField(string s, string name, int end) {
            string key = "\"" + name + "\":\"";
            int at = s.IndexOf(key, 0, end, StringComparison.Ordinal);
            if (at < 0) return null;
            at += key.Length;
            int q = s.IndexOf('"', at);
            // The value runs to the next quote, so an escaped quote inside it is not handled.
            return q >= 0 && q <= end ? s.Substring(at, q - at) : null;
        }

        // Quotes a string for JSON; control characters become spaces.
        static string Quote(string s) {
            var out_ = new StringBuilder(s.Length + 2);
            out_.Append('"');
            foreach (char c in s) {
                // Control characters become spaces rather than escapes, so the text changes but
                // stays valid JSON.
                if (c == '"' || c == '\\') out_.Append('\\').Append(c);
                else if (c < 0x20) out_.Append(' ');
                else out_.Append(c);
            }
            return out_.Append('"').ToString();
        }
    }
}
