using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace JalriNia
{
    internal sealed class WorldLink : IDisposable
    {
        /// <summary>
        /// Each read advances the clock's slewed offset as a side effect, so the value can move
        /// slightly between two reads even at the same local time.
        /// </summary>
        public double ServerTime { get { return worldClock.At(clock.Elapsed.TotalMilliseconds); } }

        const int MaxMessage = 2 * 1024 * 1024;
        const int WorldWidth = 276480;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly Uri endpoint;
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);
        readonly CancellationTokenSource stopped = new CancellationTokenSource();
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly WorldClock worldClock = new WorldClock();
        /// <summary>
        /// MaxJsonLength matches the 2 MiB cap that Read enforces on raw bytes, and RecursionLimit
        /// bounds how deeply nested a received or sent object may be.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = MaxMessage, RecursionLimit = 16 };
        /// <summary>
        /// One receive buffer is reused for every frame; Read copies each fragment out into its own
        /// stream before the next receive overwrites it.
        /// </summary>
        readonly byte[] buffer = new byte[16384];
        /// <summary>
        /// Local stopwatch time of the outstanding ping, used with the pong's arrival time to
        /// estimate the server clock.
        /// </summary>
        double pingSent;
        /// <summary>
        /// Only a pong that echoes this id updates the clock; it is cleared afterwards so a
        /// repeated pong is ignored.
        /// </summary>
        string pingId;
        /// <summary>
        /// Last state sequence number handed out; it grows only when SendState accepts a send.
        /// </summary>
        long sequence;
        long nextRequest;
        bool sendingState;

        public WorldLink(Uri endpoint, CookieContainer cookies)
        {
            this.endpoint = endpoint;
            socket.Options.Cookies = cookies;
            socket.Options.AddSubProtocol("jalrinia.v1");
        }

        /// <summary>
        /// Returns the close status code the server sent, or 1005 (the WebSocket code for no status
        /// received) when none was given; timeouts, cancellation and validation failures surface as
        /// exceptions instead.
        /// </summary>
        public async Task<int> Run(string accountId, Action<WorldMessage> receive, CancellationToken cancellation)
        {
            try
            {
                using (var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // The 8-second limit covers both the handshake and the arrival of the welcome
                    // message.
                    connect.CancelAfter(TimeSpan.FromSeconds(8));
                    // Run's awaits keep the caller's context, so receive runs on the UI thread that called Run.
                    await socket.ConnectAsync(endpoint, connect.Token);
                    var first = await Read(connect.Token);
                    if (first == null) return socket.CloseStatus.HasValue ? (int)socket.CloseStatus.Value : 1005;
                    // The welcome must match this client exactly (protocol, own id listed among
                    // players, map width and version, full bus fleet) or the connection is
                    // rejected before any message reaches receive.
                    if (first.type != "world.welcome" || first.protocol != 1 || first.selfId != accountId ||
                        first.world == null || first.world.width != WorldWidth || first.world.mapVersion != "moss-ring-1" ||
                        first.serverTimeMs <= 0 || first.players == null || !Array.Exists(first.players, delegate(WorldPlayer p) { return p != null && p.id == accountId; }) ||
                        !WorldBus.FullFleet(first.buses, first.serverTimeMs))
                        throw new InvalidDataException("大世界版本或初始状态不匹配。");
                    // The clock starts from the welcome's server time with no slewing, so
                    // ServerTime is valid as soon as receive sees the first message.
                    worldClock.Start(clock.Elapsed.TotalMilliseconds, first.serverTimeMs);
                    receive(first);
                }
                using (var arm = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    while (!cancellation.IsCancellationRequested)
                    {
                        // Calling CancelAfter again each iteration restarts the timer, so the link
                        // fails only if no message at all arrives for 35 seconds.
                        arm.CancelAfter(TimeSpan.FromSeconds(35));
                        var message = await Read(arm.Token);
                        if (message == null) break;
                        if (message.type == "pong" && message.requestId == pingId && message.serverTimeMs > 0)
                        {
                            // Pong handling happens before receive, so handlers already see the
                            // corrected clock.
                            worldClock.Sync(pingSent, clock.Elapsed.TotalMilliseconds, message.serverTimeMs);
                            pingId = null;
                        }
                        receive(message);
                    }
                }
                return socket.CloseStatus.HasValue ? (int)socket.CloseStatus.Value : 1005;
            }
            finally { stopped.Cancel(); }
        }

        /// <summary>
        /// Returns null for a close frame; otherwise it collects fragments until the end of one
        /// text message and parses it.
        /// </summary>
        async Task<WorldMessage> Read(CancellationToken cancellation)
        {
            using (var stream = new MemoryStream())
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    // The size check runs before writing, so a message can never grow past
                    // MaxMessage bytes even across many fragments.
                    if (result.MessageType != WebSocketMessageType.Text || stream.Length + result.Count > MaxMessage)
                        throw new InvalidDataException("大世界消息格式不符。");
                    stream.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    try
                    {
                        // GetBuffer avoids a copy, but its array can be longer than the data, so
                        // only Length bytes are decoded.
                        var message = json.Deserialize<WorldMessage>(System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length));
                        if (message == null || string.IsNullOrEmpty(message.type)) throw new InvalidDataException("大世界消息缺少类型。");
                        return message;
                    }
                    catch (ArgumentException) { throw new InvalidDataException("大世界消息格式不符。"); }
                    catch (InvalidOperationException) { throw new InvalidDataException("大世界消息格式不符。"); }
                }
            }
        }

        /// <summary>
        /// Returns false without consuming a sequence number while an earlier state send is still
        /// in flight or the socket is not open; sentSequence then reports the last number used.
        /// </summary>
        public bool SendState(Pet pet, int facing, int? busId, int? direction, long sampleTime, out long sentSequence)
        {
            sentSequence = sequence;
            if (sendingState || socket.State != WebSocketState.Open) return false;
            sendingState = true;
            sentSequence = sequence = sequence + 1;
            PublishState(new
            {
                type = "player.state",
                seq = sentSequence,
                x = pet.X,
                z = pet.Height,
                facing,
                direction,
                motion = WireName(pet.Motion.ToString()),
                motionMs = (long)Math.Round(pet.MotionTime * 1000),
                busId,
                sampleTime = direction == null ? (long?)null : sampleTime
            });
            return true;
        }

        /// <summary>
        /// Fire-and-forget wrapper: the finally reopens SendState for the next sample once this
        /// send has finished, whether or not it succeeded.
        /// </summary>
        async void PublishState(object state)
        {
            try { await Send(state).ConfigureAwait(false); }
            finally { sendingState = false; }
        }

        public async Task<bool> SwitchAnimal(AnimalKind animal, string requestId)
        {
            return await Send(new { type = "animal.set", requestId, animal = WireName(animal.ToString()) }).ConfigureAwait(false);
        }

        public Task<bool> Port(int terrain, int? offset, string requestId)
        {
            return Send(new { type = "player.port", requestId, terrain, offset });
        }

        public Task<bool> Say(string text, bool nearbyOnly, string requestId)
        {
            return Send(new { type = "chat.send", requestId, text, nearbyOnly });
        }

        public async void Ping()
        {
            // The send time is recorded before sending so the round trip includes the full send.
            pingSent = clock.Elapsed.TotalMilliseconds;
            pingId = RequestId();
            await Send(new { type = "ping", requestId = pingId }).ConfigureAwait(false);
        }

        public string RequestId()
        {
            // Ids count up from "1" and use invariant formatting so they match echoed requestId
            // strings exactly.
            return (++nextRequest).ToString(CultureInfo.InvariantCulture);
        }

        static string WireName(string name)
        {
            // Lowercases only the first character, for example "RunFast" becomes "runFast"; the
            // name must not be empty.
            return char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        async Task<bool> Send(object data)
        {
            try
            {
                var cancellation = stopped.Token;
                // ClientWebSocket permits only one send at a time, so the semaphore queues
                // concurrent callers.
                await sendLock.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    if (socket.State != WebSocketState.Open) return false;
                    var bytes = System.Text.Encoding.UTF8.GetBytes(json.Serialize(data));
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellation).ConfigureAwait(false);
                    return true;
                }
                finally { sendLock.Release(); }
            }
            catch (OperationCanceledException) { return false; }
            catch (ObjectDisposedException) { return false; }
            catch (WebSocketException)
            {
                // Aborting after a send failure also breaks the pending receive, which ends Run's
                // loop.
                socket.Abort();
                return false;
            }
        }

        public void Dispose()
        {
            // Cancelling first releases any sender waiting on the lock before the socket goes
            // away.
            stopped.Cancel();
            socket.Dispose();
            stopped.Dispose();
        }
    }

    internal sealed class WorldClock
    {
        /// <summary>
        /// offset is the current server-minus-local estimate, target is where it is heading, and
        /// previous is the local time of the last update.
        /// </summary>
        double offset, target, previous;

        public void Start(double local, long server)
        {
            previous = local;
            offset = target = server - local;
        }

        public void Sync(double sent, double received, long server)
        {
            // Advancing to the receive time first applies the old target up to that moment before
            // the new one takes over.
            At(received);
            // The server time is assumed to fall midway through the round trip; for example sent
            // 1000, received 1200, server 5000 gives target 3900.
            target = server - (sent + received) / 2;
        }

        public double At(double local)
        {
            // The offset may move at most 8% of elapsed local time; after 100 ms a 50 ms gap
            // closes by only 8 ms, so the clock never jumps or runs backwards.
            double limit = (local - previous) * .08;
            offset += Math.Max(-limit, Math.Min(limit, target - offset));
            previous = local;
            return local + offset;
        }
    }

    /// <summary>
    /// One shape serves every message type; properties a message does not carry keep their
    /// defaults, and lowercase names match the JSON keys.
    /// </summary>
    internal sealed class WorldMessage
    {
        public string type { get; set; }
        public int protocol { get; set; }
        public bool eventMovement { get; set; }
        public bool portCommand { get; set; }
        public ChatRecord[] chatHistory { get; set; }
        public bool nearbyOnly { get; set; }
        public long seq { get; set; }
        public string selfId { get; set; }
        public int? selfBlockedStation { get; set; }
        public long serverTimeMs { get; set; }
        public WorldMap world { get; set; }
        public WorldPlayer[] players { get; set; }
        public WorldPlayer player { get; set; }
        public WorldBus[] buses { get; set; }
        public string id { get; set; }
        public string animal { get; set; }
        public string nickname { get; set; }
        public string text { get; set; }
        public string messageId { get; set; }
        public string requestId { get; set; }
        public string op { get; set; }
        public string code { get; set; }
        public int? retryAfterMs { get; set; }
    }

    internal sealed class WorldMap
    {
        public string mapVersion { get; set; }
        public int width { get; set; }
        public long epochMs { get; set; }
    }
}
