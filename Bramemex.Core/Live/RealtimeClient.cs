using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Bramemex.Core.Api;

namespace Bramemex.Core.Live
{
    /// <summary>
    /// One server-sent event as it arrived.
    /// </summary>
    public sealed class ServerEvent
    {
        public ServerEvent(string id, string topic, string data)
        {
            this.Id = id;
            this.Topic = topic;
            this.Data = data;
        }
        public string? Id { get; }
        public string Topic { get; }
        public string Data { get; }
    }

    /// <summary>
    /// Incremental parser for the event-stream wire format — just enough of it
    /// for what this server sends.
    /// </summary>
    public sealed class SseParser
    {
        private string? _event;
        private string? _id;
        private readonly StringBuilder _data = new StringBuilder();
        private bool _hasData;

        public string? LastEventId { get; private set; }
        public int? RetryMs { get; private set; }

        /// <summary>Feed one line (without its terminator). Returns an event only when a blank line closes a dispatchable one.</summary>
        public ServerEvent? Feed(string line)
        {
            // A blank line ends the event block.
            if (line.Length == 0) return Dispatch();
            // Lines starting with a colon are comments and are ignored.
            if (line[0] == ':') return null;

            var colon = line.IndexOf(':');
            var field = colon < 0 ? line : line.Substring(0, colon);
            var value = colon < 0 ? "" : line.Substring(colon + 1);
            // Only one leading space is removed after the colon; any further spaces are kept in
            // the value.
            if (value.Length > 0 && value[0] == ' ') value = value.Substring(1);

            switch (field)
            {
                case "event":
                    _event = value;
                    break;

                case "data":
                    // Several data lines join with newlines, and there is no trailing newline.
                    if (_hasData) _data.Append('\n');
                    _data.Append(value);
                    _hasData = true;
                    break;

                case "id":
                    // Per the spec, an id carrying a NUL is ignored — and never replaces the last one.
                    if (value.IndexOf('\0') < 0) _id = value;
                    break;

                case "retry":
                    // A retry that is negative or not a number leaves the earlier value as it was.
                    if (int.TryParse(value, out var ms) && ms >= 0) RetryMs = ms;
                    break;
            }

            return null;
        }

        private ServerEvent? Dispatch()
        {
            // The last event id persists across events, so a later event with no id of its own
            // still carries the previous one.
            if (_id != null) LastEventId = _id;

            ServerEvent? result = null;
            // A block that has only event or id fields and no data dispatches nothing, though it
            // still updates LastEventId.
            if (_hasData)
                result = new ServerEvent(LastEventId, _event ?? "message", _data.ToString());

            _data.Clear(); _hasData = false; _event = null; _id = null;
            return result;
        }

        /// <summary>Whole-transcript convenience, for tests.</summary>
        public static List<ServerEvent> ParseAll(string text)
        {
            var p = new SseParser();
            var list = new List<ServerEvent>();
            // Only CRLF and LF line endings are handled here.
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                var e = p.Feed(raw);
                if (e != null) list.Add(e);
            }
            return list;
        }
    }

    /// <summary>
    /// Where live events come from.
    /// </summary>
    public interface IStreamSource
    {
        Task<HttpResponseMessage> OpenStreamAsync(string? topics, string? lastEventId, CancellationToken ct);
    }

    /// <summary>The production source, opened through the API client.</summary>
    public sealed class ApiStreamSource : IStreamSource
    {
        private readonly Func<ApiClient> _api;
        public ApiStreamSource(Func<ApiClient> api) => _api = api;
        public Task<HttpResponseMessage> OpenStreamAsync(string? topics, string? lastEventId, CancellationToken ct)
            => _api().OpenStreamAsync(topics, lastEventId, ct);
    }

    /// <summary>
    /// Keeps one SSE connection open, reconnecting with a jittered backoff
    /// whenever it drops, and reports the events that arrive on it.
    /// </summary>
    public sealed class RealtimeClient : IDisposable
    {
        /// <summary>
        /// Each attempt waits between half and the full step; failures past the end of the table
        /// keep using 30 s.
        /// </summary>
        static readonly int[] BackoffMs = { 1000, 2000, 5000, 10000, 20000, 30000 };
        private readonly IStreamSource _source;
        private readonly string _topics;
        private readonly TimeSpan _silence;
        private readonly Random _jitter = new Random();
        private CancellationTokenSource? _cts;
        private Task? _loop;
        private string? _lastEventId;

        /// <summary>The wait between attempts. Injectable so tests don't sleep.</summary>
        public Func<int, CancellationToken, Task> Delay { get; set; } =
            (ms, ct) => Task.Delay(ms, ct);

        public RealtimeClient(IStreamSource source, string topics, TimeSpan? silence = null)
        {
            this._source = source;
            this._topics = topics;
            this._silence = silence ?? TimeSpan.FromSeconds(60);
        }

        /// <summary>An event arrived. Raised on the thread the client reads on.</summary>
        public event Action<ServerEvent>? EventReceived;

        /// <summary>Connected, or fell back to reconnecting.</summary>
        public event Action<bool>? ConnectionChanged;

        /// <summary>A failure retrying cannot fix: a sign-out, a refused build or a forbidden stream.</summary>
        public event Action<ApiException>? Fatal;

        public bool Connected { get; private set; }

        public void Start()
        {
            // Start is a no-op while a loop exists; Stop clears the loop, so the client can be
            // started again.
            if (_loop != null) return;
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => RunAsync(_cts.Token));
        }

        public void Stop()
        {
            _cts?.Cancel();
            _loop = null;
            SetConnected(false);
        }

        public void Dispose() => Stop();

        private void SetConnected(bool value)
        {
            if (Connected == value) return;
            Connected = value;
            ConnectionChanged?.Invoke(value);
        }

        // One sequential loop, one connection at a time.
        private async Task RunAsync(CancellationToken ct)
        {
            var failures = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    using (var res = await _source.OpenStreamAsync(_topics, _lastEventId, ct).ConfigureAwait(false))
                    {
                        // The failure count resets only once a response actually opens.
                        failures = 0; // connected, so the backoff starts over
                        SetConnected(true);
                        await ReadAsync(res, ct).ConfigureAwait(false);
                        // Ended cleanly — reconnect below, which is the normal path.
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (ApiException e) when (e is SessionExpiredException || e is UpgradeRequiredException || e.Status == 403)
                {
                    // Retrying cannot fix a sign-out or a build the server refuses — stop,
                    // say so once, and let the normal paths take over.
                    SetConnected(false);
                    Fatal?.Invoke(e);
                    break;
                }
                catch (Exception) { /* reconnect below */ }

                // Every non-fatal end, whether a clean close or an error, leads to a backoff wait
                // before reconnecting.
                SetConnected(false);
                int wait;
                // _jitter is locked because Random is not thread-safe.
                lock (_jitter) wait = BackoffMs[Math.Min(failures, BackoffMs.Length - 1)] / 2
                                      + _jitter.Next(BackoffMs[Math.Min(failures, BackoffMs.Length - 1)] / 2 + 1);
                failures++;

                try { await Delay(wait, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        private async Task ReadAsync(HttpResponseMessage res, CancellationToken ct)
        {
            var parser = new SseParser();
            using (var stream = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096))
            using (var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (watchdog.Token.Register(() => stream.Dispose()))
            {
                while (true)
                {
                    // The silence timer is re-armed on every line; if no line arrives within the
                    // limit, the stream is closed and the read fails.
                    watchdog.CancelAfter(_silence);

                    string? line;
                    try { line = await reader.ReadLineAsync().ConfigureAwait(false); }
                    catch (Exception ex) when (ex is ObjectDisposedException || ex is IOException)
                    {
                        // The watchdog closing the stream, or a genuine break —
                        // either way, reconnect. Stop() going first still wins.
                        if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                        return;
                    }
                    if (line == null) return; // the stream ended — reconnect

                    var e = parser.Feed(line);
                    // The last event id is kept across reconnects, so OpenStreamAsync can resume
                    // from it.
                    if (parser.LastEventId != null) _lastEventId = parser.LastEventId;
                    // Handlers run inline, so a slow handler holds up reading and counts toward
                    // the silence limit.
                    if (e != null) EventReceived?.Invoke(e);
                }
            }
        }
    }
}
