// Stand-in world server (in memory), written from the game's WorldLink.cs, OnlinePlay.cs,
// WorldStateIdentity.cs and Bus.cs. Buses run on the client's own schedule, counted from epochMs.
// Not part of the shipped game.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

static class World {
  sealed class Player {
    public string Id, Nickname, Animal = "fox", Motion = "stand";
    public double X = 11402, Height;   // Route.StartX, where a new pet starts
    public int Facing = 1;
    public int? BusId;
    public long MotionMs, Seq;
    public Connection Connection;
  }
  sealed class Connection { public WebSocket Socket; public string LastChat; }

  const int Width = 276480, RegionWidth = 23040, StationRadius = 60, MessageLimit = 60;
  const double Dwell = 10, Headway = 240, TravelSeconds = 230, Ramp = 3, Cruise = 101.49779735682819;
  // Nearby-only chat reaches players within the client's chat range (Soundscape.ChatRange), where
  // a chat bubble's sound fades to silence.
  const double ChatRange = 160;
  static readonly string[] Animals = { "fox", "redPanda", "ferret", "koala", "squirrel", "hedgehog", "cat", "fireElemental" };
  static readonly long Epoch = Now() / 2880000 * 2880000;   // one loop is 12 stations × 240 s
  static readonly Dictionary<string, Player> players = new();
  static readonly List<object> history = new();
  static readonly SemaphoreSlim gate = new(1);   // every change and every send goes through it

  public static void Map(WebApplication app) {
    app.UseWebSockets();
    app.Map("/api/jalrinia/v1/world", async (HttpContext http) => {
      if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
      var account = Accounts.Find(http);
      using var socket = await http.WebSockets.AcceptWebSocketAsync("jalrinia.v1");
      if (account == null) { await socket.CloseAsync((WebSocketCloseStatus)4401, "no session", default); return; }
      var connection = new Connection { Socket = socket };
      Player me;
      await gate.WaitAsync();
      try {
        if (!players.TryGetValue(account.Id, out me)) players[account.Id] = me = new Player { Id = account.Id, Nickname = account.Nickname };
        if (me.Connection != null) await Close(me.Connection.Socket, (WebSocketCloseStatus)4409, "signed in elsewhere");
        me.Connection = connection;
        long now = Now();
        await Send(connection, new { type = "world.welcome", protocol = 1, selfId = me.Id, serverTimeMs = now,
          world = new { mapVersion = "moss-ring-1", width = Width, epochMs = Epoch },
          players = Online().Select(p => State(p, now)).ToArray(), buses = Fleet(now), portCommand = true, chatHistory = history.ToArray() });
        await Broadcast(new { type = "player.joined", serverTimeMs = now, player = State(me, now) }, p => p != me);
      } finally { gate.Release(); }
      try {
        for (JsonElement? message; (message = await Receive(socket)) != null;) {
          await gate.WaitAsync();
          try { if (me.Connection == connection) await Handle(me, connection, message.Value); } finally { gate.Release(); }
        }
      } catch (Exception) { }   // a dropped socket or a malformed message ends this connection
      await gate.WaitAsync();
      try {
        // A socket replaced by a newer one (4409) leaves the player online.
        if (me.Connection == connection) { me.Connection = null; await Broadcast(new { type = "player.left", id = me.Id }, p => true); }
        if (socket.State == WebSocketState.CloseReceived) await Close(socket, WebSocketCloseStatus.NormalClosure, "");
      } finally { gate.Release(); }
    });
  }

  static async Task Handle(Player me, Connection connection, JsonElement message) {
    long now = Now();
    string request = Text(message, "requestId");
    switch (Text(message, "type")) {
      case "ping":
        await Send(connection, new { type = "pong", requestId = request, serverTimeMs = now });
        break;
      case "player.state":
        double x = Number(message, "x") ?? me.X;
        int? bus = (int?)Number(message, "busId");
        // Boarding needs the bus stopped at the pet's station; leaving needs the current bus stopped.
        if (bus != me.BusId && (bus == null ? Bus(me.BusId.Value, now).Stopped :
            me.BusId == null && bus >= 0 && bus < 12 && Bus(bus.Value, now) is var b && b.Stopped && b.Stop == Region(x) &&
            Math.Abs(Offset(Station(b.Stop), x)) <= StationRadius))
          me.BusId = bus;
        me.X = Wrap(x); me.Height = Number(message, "z") ?? 0; me.Facing = (int)(Number(message, "facing") ?? me.Facing);
        me.Motion = Text(message, "motion") ?? me.Motion; me.MotionMs = (long)(Number(message, "motionMs") ?? 0);
        me.Seq = (long)(Number(message, "seq") ?? me.Seq);
        await Broadcast(new { type = "players.state", serverTimeMs = now, players = new[] { State(me, now) } }, p => true);
        break;
      case "chat.send":
        string text = Text(message, "text");
        bool nearbyOnly = message.TryGetProperty("nearbyOnly", out var flag) && flag.ValueKind == JsonValueKind.True;
        if (string.IsNullOrWhiteSpace(text) || text.Length > MessageLimit) { await Send(connection, Error(request, "CHAT_INVALID")); break; }
        // A resend keeps its request id: it is acknowledged again but not posted twice.
        if (request == null || request != connection.LastChat) {
          connection.LastChat = request;
          string messageId = Guid.NewGuid().ToString("N");
          if (!nearbyOnly) {
            history.Add(new { messageId, nickname = me.Nickname, text, serverTimeMs = now });
            if (history.Count > 50) history.RemoveAt(0);
          }
          double from = Position(me, now);
          await Broadcast(new { type = "chat.message", messageId, id = me.Id, nickname = me.Nickname, text, nearbyOnly, serverTimeMs = now },
            p => !nearbyOnly || Math.Abs(Offset(from, Position(p, now))) <= ChatRange);
        }
        await Send(connection, new { type = "ack", op = "chat.send", requestId = request });
        break;
      case "player.port":
        int terrain = (int)(Number(message, "terrain") ?? 0);
        int? offset = (int?)Number(message, "offset");
        if (terrain < 1 || terrain > 12 || offset < 0) { await Send(connection, Error(request, "PORT_INVALID")); break; }
        me.X = PlaceAfterPort(terrain, offset); me.BusId = null; me.Height = 0; me.Motion = "stand"; me.MotionMs = 0;
        await Broadcast(new { type = "player.teleported", serverTimeMs = now, player = State(me, now) }, p => true);
        await Send(connection, new { type = "ack", op = "player.port", requestId = request });
        break;
      case "animal.set":
        string animal = Text(message, "animal");
        if (!Animals.Contains(animal)) { await Send(connection, Error(request, "ANIMAL_INVALID")); break; }
        me.Animal = animal;
        await Broadcast(new { type = "player.animal", id = me.Id, animal }, p => true);
        await Send(connection, new { type = "ack", op = "animal.set", requestId = request });
        break;
    }
  }

  static object Error(string requestId, string code) => new { type = "error", requestId, code };
  static IEnumerable<Player> Online() => players.Values.Where(p => p.Connection != null);
  static double Position(Player p, long now) => p.BusId is int bus ? Bus(bus, now).X : p.X;
  static object State(Player p, long now) => new { id = p.Id, nickname = p.Nickname, x = Position(p, now), height = p.Height,
    facing = p.Facing, animal = p.Animal, motion = p.Motion, motionMs = p.MotionMs, busId = p.BusId, direction = (int?)null, stateSeq = p.Seq };

  // --- The client's schedule (Route, Bus.SetPhase): bus i runs i headways ahead of bus 0. ---
  static (double X, bool Stopped, int Stop, double Left) Bus(int id, long now) {
    double phase = (now - Epoch) / 1000.0 + id * Headway;
    int visit = (int)Math.Floor(phase / Headway), home = ((visit % 12) + 12) % 12;
    double cycle = phase - visit * Headway, travel = Math.Max(0, cycle - Dwell);
    bool stopped = cycle < Dwell;
    return (Wrap(Station(home) + TravelDistance(travel)), stopped, stopped ? home : (home + 1) % 12, stopped ? Dwell - cycle : Headway - cycle);
  }
  static object[] Fleet(long now) => Enumerable.Range(0, 12).Select(i => {
    var bus = Bus(i, now);
    return (object)new { busId = i, x = bus.X, phase = bus.Stopped ? "stopped" : "moving", stationIndex = bus.Stop,
      transitionAtMs = now + (long)Math.Round(bus.Left * 1000) };
  }).ToArray();
  static double TravelDistance(double seconds) {
    if (seconds < Ramp) return Cruise * RampDistance(seconds);
    if (TravelSeconds - seconds < Ramp) return RegionWidth - Cruise * RampDistance(TravelSeconds - seconds);
    return Cruise * (seconds - Ramp / 2);
  }
  static double RampDistance(double seconds) { double x = seconds / Ramp; return Ramp * x * x * x * (1 - x / 2); }
  // Route.PlaceAfterPort: the requested offset in the region, moved off the station's own ground.
  static int PlaceAfterPort(int terrain, int? offset) {
    int station = terrain - 1, post = Station(station), placed = post;
    if (offset.HasValue) {
      placed = station * RegionWidth + Math.Min(offset.Value, RegionWidth - 1);
      int left = post - Math.Max(StationRadius, 79) - 1, right = post + Math.Max(StationRadius, 92) + 1;
      if (placed > left && placed < right) placed = placed - left <= right - placed ? left : right;
    }
    return placed;
  }
  static double Wrap(double x) { double v = x % Width; return v < 0 ? v + Width : v; }
  static double Offset(double from, double to) => Wrap(to - from + Width / 2) - Width / 2;
  static int Region(double x) => (int)Wrap(x) / RegionWidth;
  static int Station(int region) => region * RegionWidth + RegionWidth / 2;

  // --- Socket plumbing ---
  static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  static string Text(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
  static double? Number(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
  static async Task<JsonElement?> Receive(WebSocket socket) {
    var buffer = new byte[16384];
    using var stream = new MemoryStream();
    while (true) {
      var result = await socket.ReceiveAsync(buffer, default);
      if (result.MessageType == WebSocketMessageType.Close) return null;
      stream.Write(buffer, 0, result.Count);
      if (stream.Length > 65536) throw new WebSocketException("message too large");
      if (result.EndOfMessage) return JsonDocument.Parse(stream.ToArray()).RootElement;
    }
  }
  static async Task Broadcast(object message, Func<Player, bool> to) { foreach (var p in Online().Where(to).ToList()) await Send(p.Connection, message); }
  static async Task Send(Connection connection, object message) {
    // A socket that cannot take a message within 5 s is dropped; its receive loop then ends.
    using var limit = new CancellationTokenSource(5000);
    try { await connection.Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, limit.Token); }
    catch (Exception error) when (error is WebSocketException or OperationCanceledException or ObjectDisposedException) { connection.Socket.Abort(); }
  }
  static async Task Close(WebSocket socket, WebSocketCloseStatus code, string reason) {
    using var limit = new CancellationTokenSource(5000);
    try { await socket.CloseOutputAsync(code, reason, limit.Token); }
    catch (Exception error) when (error is WebSocketException or OperationCanceledException or ObjectDisposedException) { socket.Abort(); }
  }
}
