/*
 * Carries text messages between the game and a relay over one of two transports, picked once by
 * the constructor from the address: HTTP polling handed off to SwingRelayPoll, or a
 * ClientWebSocket driven by an async receive loop. Both transports drop whole messages into one
 * shared queue, which callers drain with TryReceive at their own pace. Sends on the socket are
 * chained so each starts only after the one before it. When polling, most properties just pass
 * through to the poll object, and otherwise return neutral values.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Swing.UnityPort
{
    /// <summary>A text channel to the relay: a WebSocket, or HTTP polling through SwingRelayPoll when the address is http(s).
    /// Received messages queue up for TryReceive.</summary>
    public sealed class SwingSocket : IDisposable
    {
        /// <summary>
        /// Status casts the poll's Phase straight to this enum, so the two sets of numbers have to
        /// stay in step.
        /// </summary>
        public enum State { Connecting = 0, Open = 1, Closed = 2, Error = 3, None = -1 }

        public const string DefaultRelay = "https://relay.example/relay/";

        /// <summary>
        /// Starts at its default, Connecting (0), until Run connects. It is volatile so the receive
        /// loop's later writes of Open, Closed or Error are seen by readers without a lock.
        /// </summary>
        volatile State _state;
        readonly SwingRelayPoll _poll;
        /// <summary>
        /// Shared by both transports: the constructor hands this same queue to SwingRelayPoll, so
        /// TryReceive works the same way on either path.
        /// </summary>
        readonly ConcurrentQueue<string> _inbox = new ConcurrentQueue<string>();
        readonly ClientWebSocket _ws = new ClientWebSocket();
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        readonly object _sendLock = new object();
        Task _lastSend = Task.CompletedTask;

        public State Status => _poll == null ? _state : (State)_poll.Phase;
        public bool IsOpen => Status == State.Open;

        public SwingSocket(string url, string room = null, bool probe = false, int joinMode = 0, string version = null)
        {
            // An http(s) address never touches the WebSocket. The _ws and _cts fields are still
            // created, and Dispose still cancels and disposes them.
            if (IsHttp(url))
            {
                _poll = new SwingRelayPoll(url, room, _inbox, probe, joinMode, version);
                return;
            }
            // Started and not awaited, so the constructor returns while the connection is still
            // being made.
            Run(url);
        }

        public bool Polled => _poll != null;
        /// <summary>
        /// Without polling there is nothing to wait for, so this reports true, the RTT and poll
        /// figures report 0, and the notes are empty.
        /// </summary>
        public bool WorldHeard => _poll == null || _poll.WorldHeard;
        public float RttMs => _poll == null ? 0f : _poll.RttMs;
        public float TakeRttWorst() => _poll == null ? 0f : _poll.TakeRttWorst();
        public int TakePolls() => _poll == null ? 0 : _poll.TakePolls();
        public float SilentSeconds => _poll == null ? 0f : _poll.SilentSeconds;
        public string Note => _poll == null ? "" : _poll.Note;
        public string Problem => _poll == null ? "" : _poll.Problem;

        public void PublishLook(string json) { if (_poll != null) _poll.PublishLook(json); }
        public void FetchLook(int from, string hash, int of) { if (_poll != null) _poll.FetchLook(from, hash, of); }
        public bool TryLook(out SwingLookDone done)
        {
            done = default(SwingLookDone);
            return _poll != null && _poll.TryLook(out done);
        }
        public float LookProgress(int from) => _poll == null ? -1f : _poll.LookProgress(from);

        async Task Run(string url)
        {
            try
            {
                await _ws.ConnectAsync(new Uri(url), _cts.Token);
                _state = State.Open;
                byte[] buf = new byte[16384];
                var sb = new StringBuilder();
                while (!_cts.IsCancellationRequested && _ws.State == WebSocketState.Open)
                {
                    var seg = new ArraySegment<byte>(buf);
                    WebSocketReceiveResult res = await _ws.ReceiveAsync(seg, _cts.Token);
                    if (res.MessageType == WebSocketMessageType.Close) break;
                    // A message may arrive in several frames. The text builds up until
                    // EndOfMessage, so the queue only ever holds whole messages.
                    sb.Append(Encoding.UTF8.GetString(buf, 0, res.Count));
                    if (res.EndOfMessage)
                    {
                        _inbox.Enqueue(sb.ToString());
                        sb.Clear();
                    }
                }
                _state = State.Closed;
            }
            catch (OperationCanceledException) { _state = State.Closed; }
            catch (Exception) { _state = State.Error; }
        }

        public void Pump() { }

        public bool Send(string msg)
        {
            if (_poll != null) { _poll.Send(msg); return true; }
            if (_ws.State != WebSocketState.Open) return false;
            byte[] data = Encoding.UTF8.GetBytes(msg);
            // Not awaited: true means the send was queued behind earlier ones, not that it was delivered.
            lock (_sendLock) _lastSend = SendAfter(_lastSend, data);
            return true;
        }

        /// <summary>
        /// A failure in an earlier send is swallowed here, so one bad send does not block every
        /// later one. ClientWebSocket allows only one send at a time, which is why each send waits
        /// for the one before it.
        /// </summary>
        async Task SendAfter(Task prev, byte[] data)
        {
            try { await prev; } catch (Exception) { }
            await _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, _cts.Token);
        }

        public void Dispose()
        {
            if (_poll != null) _poll.Dispose();
            try { _cts.Cancel(); } catch (Exception) { }
            try { _ws.Dispose(); } catch (Exception) { }
            _state = State.Closed;
        }

        public bool TryReceive(out string msg) => _inbox.TryDequeue(out msg);

        public static bool PageIsHttps => false;
        public static string DefaultHost => DefaultRelay;

        public static bool IsHttp(string url) => !string.IsNullOrEmpty(url)
            && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        /// <summary>The address to open: an http(s) relay ends with a slash (or a .php page); a WebSocket host gets its scheme
        /// and the room as a query.</summary>
        public static string BuildUrl(string wsHost, string room, bool pageIsHttps)
        {
            if (string.IsNullOrEmpty(wsHost)) return null;
            string url = wsHost;
            if (!IsHttp(url) && !url.StartsWith("ws://") && !url.StartsWith("wss://") && url.IndexOf('/') > 0)
                url = "https://" + url;
            if (IsHttp(url))
            {
                if (!url.EndsWith("/") && !url.EndsWith(".php", StringComparison.OrdinalIgnoreCase)) url += "/";
                return url;
            }
            if (!url.StartsWith("ws://") && !url.StartsWith("wss://"))
                url = (pageIsHttps ? "wss://" : "ws://") + url;
            url = url + (url.Contains("?") ? "&" : "?") + "room=" + Uri.EscapeDataString(room ?? "");
            return url;
        }
    }
}
