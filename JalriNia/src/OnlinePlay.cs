/*
 * Keeps the local pet, the bus route and remote players in step with an online world through a
 * WorldLink. The constructor seeds everything from the welcome message, Advance runs each frame to
 * ease in position corrections, ping, and send the pet's state, and Receive applies server
 * messages. Chat, teleport and animal changes each have one pending request id in a single field,
 * so only one of each is in flight. Ack and error messages settle a request by matching that id,
 * and async sends clear it only if it is still current. Dispose drops pending requests and queued
 * chat.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace JalriNia {
    internal sealed class OnlinePlay : IDisposable {
        /// <summary>
        /// Say refuses new posts once this many are waiting.
        /// </summary>
        const int ChatQueueLimit = 32;
        /// <summary>
        /// Milliseconds after a send before the same chat request may be resent.
        /// </summary>
        const double ChatAckTimeout = 4000.0;
        /// <summary>
        /// Milliseconds from a chat request's first send after which Advance drops the head post
        /// and reports a failure.
        /// </summary>
        const double ChatDeadline = 25000.0;
        readonly WorldLink link;
        readonly Pet pet;
        readonly Route route;
        readonly SpeechBubbles speech;
        /// <summary>
        /// Ids of recently seen chat messages, used to drop duplicates; messageOrder keeps their
        /// arrival order so the oldest is evicted past 128.
        /// </summary>
        readonly HashSet<string> messages = new HashSet<string>();
        readonly Queue<string> messageOrder = new Queue<string>();
        readonly Queue<ChatPost> outgoingChat = new Queue<ChatPost>();
        readonly string self;
        readonly long epoch;
        readonly bool portCommand;
        public readonly OnlineActors Actors = new OnlineActors();
        public readonly OnlineRoster Roster;
        public readonly ChatHistory History;
        readonly bool supportsChatHistory;
        WorldBus[] buses;
        long busTime;
        long sentSequence;
        double sentAt;
        double pingAt;
        /// <summary>
        /// Last x the server reported for the pet; in non-event movement TargetBus also needs this
        /// x near the station before boarding.
        /// </summary>
        double selfX;
        double sentX;
        double rideUntil;
        double animalUntil;
        /// <summary>
        /// Offset still to be eased into pet.X; Advance applies part of it each frame while on
        /// foot.
        /// </summary>
        double positionCorrection;
        int sentFacing;
        int sentDirection;
        int? sentBus;
        int? requestedBus;
        /// <summary>
        /// Station region where TargetBus refuses boarding; set when the server takes the pet off a
        /// bus, cleared once the pet is farther than StationRadius from it.
        /// </summary>
        int? blockedStation;
        AnimalMotion sentMotion;
        bool haveSent;
        bool waitingForRide;
        bool sendingChat;
        AnimalKind desiredAnimal;
        string animalRequest;
        string portRequest;
        string chatRequest;
        double chatRetryAt;
        double chatDeadline;
        public event Action<PortOrigin> Teleported = delegate { };
        public event Action<string> PortFailed = delegate { };
        public event Action<string, string> ChatFailed = delegate { };
        public event Action<double> ChatBubbleAdded = delegate { };
        public event Action<string> WorldChat = delegate { };
        public bool EventMovement { get; private set; }
        public int OnlineCount { get { return Roster.Count; } }
        /// <summary>
        /// Null blockedStation never equals a region, so this is false then.
        /// </summary>
        internal bool BoardingBlocked { get { return blockedStation == Route.Region(pet.X); } }
        public double ServerTime { get { return link.ServerTime; } }
        /// <summary>
        /// Seconds since epoch, wrapped by DayLength; a ServerTime before epoch gives a negative
        /// value, because C# % keeps the sign of the dividend.
        /// </summary>
        public double DayTime { get { return ((ServerTime - epoch) / 1000.0) % Daylight.DayLength; } }
        public OnlineActors PrepareActors(double camera) {
            Actors.PrepareFrame(ServerTime, camera, self, pet, route);
            return Actors;
        }
        public OnlinePlay(WorldLink link, WorldMessage welcome, Pet pet, Route route, SpeechBubbles speech) {
            this.link = link; this.pet = pet; this.route = route; this.speech = speech;
            self = welcome.selfId; Roster = new OnlineRoster(self, pet, route, () => ServerTime);
            EventMovement = welcome.eventMovement;
            portCommand = welcome.portCommand; supportsChatHistory = welcome.chatHistory != null;
            History = new ChatHistory(welcome.chatHistory);
            epoch = welcome.world.epochMs; buses = welcome.buses; busTime = welcome.serverTimeMs;
            foreach (var player in welcome.players) {
                if (player != null && player.id == self) {
                    // An unreadable pose for the pet aborts the session; other entries go to
                    // Actors, and every entry, self included, also reaches Roster.
                    if (!ApplySelf(player, true)) throw new InvalidDataException("玩家初始位置无效。");
                }
                else Actors.Receive(player, welcome.serverTimeMs, ServerTime, false);
                Roster.Receive(player, welcome.serverTimeMs);
            }
            int? blocked = welcome.selfBlockedStation;
            // A blocked station is kept only while on foot and only in the range 0 to 11; a null
            // value fails both comparisons.
            if (!route.Riding && blocked >= 0 && blocked < 12) blockedStation = blocked;
            // Starting equal to the pet's animal means Advance sends no switch until ChangeAnimal
            // is called.
            desiredAnimal = pet.Animal;
            speech.Clear();
            // Runs after ApplySelf so the route already knows which bus the pet is on.
            ApplyFleet();
        }
        /// <summary>
        /// Receive only stores newer bus snapshots; they reach the route when this is called, and a
        /// riding pet snaps to its bus.
        /// </summary>
        public void ApplyFleet() {
            route.SetOnlineFleet(buses, ServerTime, epoch);
            if (route.Riding) pet.X = route.PassengerBus.X;
        }
        public void Advance(double elapsed, int direction, bool allowBoarding = true) {
            Actors.Advance(elapsed);
            double now = ServerTime;
            // Only checked between sends, so a send awaiting a reply is never cut off.
            if (!sendingChat && chatRequest != null && now >= chatDeadline) CompleteChat("未收到发送确认，请检查连接");
            bool chatReady = !sendingChat && outgoingChat.Count > 0 && now >= chatRetryAt;
            if (!route.Riding && positionCorrection != 0.0) {
                // Eases in a share scaled by frame time: a correction of 10 with elapsed 0.016
                // moves 1.28 and leaves 8.72; frames of 0.125 s or more apply all of it.
                double step = positionCorrection * Math.Min(1.0, elapsed * 8.0);
                pet.X = Route.Wrap(pet.X + step);
                positionCorrection -= step;
                if (Math.Abs(positionCorrection) < 0.05) positionCorrection = 0.0;
            }
            Roster.RefreshLocations(now);
            // pingAt starts at 0, so the first frame pings, then every 15 seconds.
            if (now >= pingAt) { link.Ping(); pingAt = now + 15000.0; }
            // An animal switch unanswered for 5 seconds is dropped and the choice reverts to the
            // current animal.
            if (animalRequest != null && now >= animalUntil) { animalRequest = null; desiredAnimal = pet.Animal; }
            if (animalRequest == null && desiredAnimal != pet.Animal) SendAnimal(now);
            // No state goes out during a pending teleport, and sends are at least 50 ms (event
            // movement) or 100 ms apart.
            if (portRequest != null || now < sentAt + (EventMovement ? 50.0 : 100.0)) return;
            // After a board or leave request, wait up to 1 s for ApplySelf to see the bus; on
            // timeout haveSent is cleared to force a fresh send.
            if (waitingForRide) {
                if (now < rideUntil) return;
                waitingForRide = haveSent = false;
            }
            int? passenger = route.PassengerIndex;
            int? target = allowBoarding ? TargetBus(passenger, direction) : passenger;
            // When riding and TargetBus returns null (leaving), the pressed direction is sent as
            // facing.
            int facing = passenger != null && target == null ? direction : pet.Facing;
            int busDirection = target == null ? direction : 0;
            // Event movement resends when the walking direction changes; otherwise when on foot
            // and x moved since the last send.
            bool movementDirty = EventMovement ? busDirection != sentDirection : passenger == null && pet.X != sentX;
            if (!chatReady && haveSent && target == sentBus && facing == sentFacing && pet.Motion == sentMotion && !movementDirty) return;
            // If SendState fails nothing is recorded, so the same state is tried again on a later
            // frame.
            if (!link.SendState(pet, facing, target, EventMovement ? busDirection : (int?)null, (long)now,
                out sentSequence)) return;
            sentAt = now; sentX = pet.X; sentFacing = facing; sentMotion = pet.Motion;
            sentBus = target; sentDirection = busDirection; haveSent = true;
            // A queued chat goes out only right after a successful state send.
            if (chatReady) SendChat(now);
            // A target other than the current bus is a board or leave request that the server must
            // confirm.
            if (target == passenger) return;
            waitingForRide = true; requestedBus = target; rideUntil = now + 1000.0;
        }
        /// <summary>
        /// Riding: stay on the bus unless it is Boarding and a direction is pressed, which returns
        /// null to step off. On foot: board only when standing still, not jumping, at an unblocked
        /// station (and, without event movement, with the server's x there too), choosing the first
        /// Boarding bus at that stop.
        /// </summary>
        int? TargetBus(int? passenger, int direction) {
            if (passenger != null) {
                return route.PassengerBus.Boarding && direction != 0 ? null : passenger;
            }
            if (blockedStation != null &&
                Math.Abs(Route.Offset(Route.Station((int)blockedStation), pet.X)) > Route.StationRadius) blockedStation = null;
            int stop = Route.Region(pet.X);
            if (blockedStation == stop || direction != 0 || pet.Motion == AnimalMotion.Jump || !Route.AtStation(pet.X) ||
                (!EventMovement && Math.Abs(Route.Offset(Route.Station(stop), selfX)) > Route.StationRadius)) return null;
            for (int i = 0; i < route.Fleet.Count; i++)
                if (route.Fleet[i].Boarding && route.Fleet[i].Stop == stop) return i;
            return null;
        }
        /// <summary>
        /// Returns false on an unreadable pose without changing anything. When the bus is unchanged
        /// and reset is false, it only checks drift: in event movement, on foot, for a report of
        /// the latest sent sequence, an error above 4 becomes positionCorrection. Otherwise it
        /// fully applies the server state.
        /// </summary>
        bool ApplySelf(WorldPlayer state, bool reset, long sampleTime = 0, bool teleport = false) {
            AnimalKind animal; AnimalMotion motion;
            if (!state.ReadPose(out animal, out motion)) return false;
            selfX = state.x;
            if (waitingForRide && requestedBus == state.busId) waitingForRide = false;
            if (route.PassengerIndex == state.busId && !reset) {
                if (EventMovement && !route.Riding && state.direction != null && state.stateSeq == sentSequence) {
                    double samplePosition = state.TrailPosition(ServerTime - sampleTime);
                    double measuredError = Route.Offset(pet.X, samplePosition);
                    if (Math.Abs(measuredError) > 4.0) positionCorrection = measuredError;
                }
                return true;
            }
            // The server has taken the pet off its bus, so boarding at that spot is blocked.
            if (route.Riding && state.busId == null) blockedStation = Route.Region(state.x);
            // In this case x is assigned directly instead of through SetOnTrail.
            bool keepQueuePosition = !teleport && sampleTime > 0 && !route.Riding && state.busId == null;
            route.SetOnlinePassenger(state.busId);
            // The state is extrapolated by its age only when it has a sample time and a direction;
            // the constructor passes 0 and gets no extrapolation.
            double age = sampleTime > 0 && state.direction != null ? Math.Max(0, ServerTime - sampleTime) : 0.0;
            double position = state.TrailPosition(age);
            if (keepQueuePosition) pet.X = position;
            else pet.SetOnTrail(position);
            pet.Facing = state.facing; pet.ChangeAnimal(animal);
            positionCorrection = 0.0;
            // Forces the next Advance to send state again.
            haveSent = false;
            return true;
        }
        /// <summary>
        /// Only cycles the wanted animal; Advance sends the switch.
        /// </summary>
        public void ChangeAnimal() { desiredAnimal = AnimalArt.Next(desiredAnimal); }
        async void SendAnimal(double now) {
            string request = link.RequestId(); animalRequest = request;
            animalUntil = now + 5000.0;
            bool accepted = await link.SwitchAnimal(desiredAnimal, request);
            // Reverts only if this is still the current request, since an ack, an error or a newer
            // switch may have replaced it.
            if (!accepted && animalRequest == request) {
                animalRequest = null; desiredAnimal = pet.Animal;
            }
        }
        /// <summary>
        /// Returns true when the post is queued, not sent; failures are reported through ChatFailed
        /// with a null text.
        /// </summary>
        public bool Say(string text, bool nearbyOnly) {
            if (nearbyOnly && !supportsChatHistory) { ChatFailed(null, "当前服务器尚未支持仅附近发言"); return false; }
            if (outgoingChat.Count >= ChatQueueLimit) { ChatFailed(null, "还有消息在等待发送，请稍候"); return false; }
            if (!route.Riding) pet.WakeForSpeech();
            outgoingChat.Enqueue(new ChatPost { Text = text, NearbyOnly = nearbyOnly });
            return true;
        }
        async void SendChat(double now) {
            // One request id covers every retry of the head post, so an ack or error for any
            // attempt matches it.
            if (chatRequest == null) { chatRequest = link.RequestId(); chatDeadline = now + ChatDeadline; }
            string request = chatRequest; chatRetryAt = now + ChatAckTimeout;
            sendingChat = true; ChatPost post = outgoingChat.Peek();
            bool accepted = await link.Say(post.Text, post.NearbyOnly, request);
            sendingChat = false;
            // A rejected send is retried after 500 ms unless the request was completed meanwhile.
            if (!accepted && chatRequest == request) chatRetryAt = ServerTime + 500.0;
        }
        void CompleteChat(string error = null) {
            // Removes the head post and resets chatRetryAt so the next post can go out at once.
            string text = outgoingChat.Dequeue().Text; chatRequest = null; chatRetryAt = 0.0;
            if (error != null) ChatFailed(text, error);
        }
        public bool RequestPort(int terrain, int? offset) {
            // Refused when the server lacks teleport support or a teleport is already pending.
            if (!portCommand || portRequest != null) { PortFailed(portCommand ? "正在传送，请稍候" : "当前服务器尚未支持传送"); return false; }
            portRequest = link.RequestId(); SendPort(terrain, offset, portRequest); return true;
        }
        async void SendPort(int terrain, int? offset, string request) {
            bool accepted = await link.Port(terrain, offset, request);
            // Clears and reports only if no ack or error has settled this request yet.
            if (!accepted && portRequest == request) { portRequest = null; PortFailed("传送未完成，请重试"); }
        }
        public void Receive(WorldMessage message) {
            switch (message.type) {
                case "buses.state":
                    // A snapshot replaces the stored fleet only if it is not older and FullFleet
                    // accepts it.
                    if (message.serverTimeMs >= busTime && WorldBus.FullFleet(message.buses, message.serverTimeMs)) {
                        buses = message.buses; busTime = message.serverTimeMs;
                    }
                    break;
                case "players.state":
                    if (message.players == null) break;
                    foreach (var player in message.players) {
                        if (player != null && player.id == self) ApplySelf(player, false, message.serverTimeMs);
                        else Actors.Receive(player, message.serverTimeMs, ServerTime, false);
                        Roster.Receive(player, message.serverTimeMs);
                    }
                    break;
                case "player.correct":
                    if (message.player == null || message.player.id != self ||
                        (EventMovement && message.seq < sentSequence)) break;
                    waitingForRide = false;
                    if (ApplySelf(message.player, true, message.serverTimeMs)) Roster.Receive(message.player, message.serverTimeMs);
                    break;
                case "player.teleported":
                    if (message.player == null) break;
                    if (message.player.id != self) {
                        Actors.Receive(message.player, message.serverTimeMs, ServerTime, true);
                        Roster.Receive(message.player, message.serverTimeMs);
                        break;
                    }
                    // Captured before ApplySelf moves the pet.
                    var origin = new PortOrigin(pet, !route.Riding);
                    if (!ApplySelf(message.player, true, message.serverTimeMs, true)) break;
                    Roster.Receive(message.player, message.serverTimeMs);
                    waitingForRide = false; requestedBus = null; blockedStation = null;
                    Teleported(origin); break;
                case "player.joined":
                    Roster.Receive(message.player, message.serverTimeMs);
                    if (message.player != null && message.player.id != self)
                        Actors.Receive(message.player, message.serverTimeMs, ServerTime, false);
                    break;
                case "player.left":
                    Roster.Remove(message.id); Actors.Remove(message.id); break;
                case "player.animal":
                    AnimalKind animal;
                    // Names are matched case-insensitively, and IsDefined rejects numeric strings
                    // that name no member.
                    if (!Enum.TryParse(message.animal, true, out animal) || !Enum.IsDefined(typeof(AnimalKind), animal)) break;
                    if (message.id == self) pet.ChangeAnimal(animal); else Actors.ChangeAnimal(message.id, animal);
                    break;
                case "chat.message":
                    if (string.IsNullOrEmpty(message.messageId) || string.IsNullOrWhiteSpace(message.text) ||
                        message.text.Length > ChatComposer.MessageLimit || !messages.Add(message.messageId)) break;
                    messageOrder.Enqueue(message.messageId);
                    // At most 128 ids are kept; the 129th evicts the first.
                    if (messageOrder.Count > 128) messages.Remove(messageOrder.Dequeue());
                    if (!message.nearbyOnly && supportsChatHistory) History.Add(new ChatRecord {
                        messageId = message.messageId,
                        nickname = message.nickname,
                        text = message.text,
                        serverTimeMs = message.serverTimeMs
                    });
                    string text = (string.IsNullOrWhiteSpace(message.nickname) ? message.text :
                        message.nickname + "：" + message.text);
                    if (!message.nearbyOnly) WorldChat(text);
                    // The pet's own message gives offset 0; another speaker's bubble is offset
                    // from the pet, or its bus when riding, and null means no event.
                    double? bubble = 0.0;
                    if (message.id == self) speech.Add(text);
                    else {
                        double localTime = ServerTime;
                        // Speaker state inside the message is applied only when it belongs to the
                        // speaker and carries a direction.
                        if (message.player != null && message.player.id == message.id && message.player.direction != null) {
                            Actors.Receive(message.player, message.serverTimeMs, localTime, false);
                            Roster.Receive(message.player, message.serverTimeMs);
                        }
                        double? actorBubble = Actors.Say(message.id, text, localTime, route);
                        double own = route.Riding ? route.PassengerBus.X : pet.X;
                        bubble = actorBubble == null ? (double?)null : Route.Offset(own, (double)actorBubble);
                    }
                    if (bubble != null) ChatBubbleAdded((double)bubble);
                    break;
                case "error":
                case "ack":
                    // Replies are matched against chat, then teleport, then animal requests; a
                    // chat ack for another op leaves the chat pending.
                    if (chatRequest != null && message.requestId == chatRequest) {
                        if (message.type == "ack" && message.op == "chat.send") CompleteChat();
                        else if (message.type == "error" && message.code == "RATE_LIMITED") chatRetryAt = ServerTime +
                            Math.Max(250, Math.Min(10000, message.retryAfterMs ?? 10000));
                        else if (message.type == "error") CompleteChat(message.code == "CHAT_INVALID" ? "消息格式不受支持" :
                            message.code == "CHAT_SAVE_FAILED" ? "聊天记录暂时无法保存，请稍后重试" : "消息发送失败，请重试");
                    }
                    else if (portRequest != null && message.requestId == portRequest) {
                        portRequest = null;
                        if (message.type == "error") PortFailed(message.code == "PORT_INVALID" ? "传送坐标无效" : "传送未完成，请重试");
                    }
                    else if (animalRequest != null && message.requestId == animalRequest) {
                        // A refused switch reverts the wanted animal to the current one.
                        animalRequest = null; if (message.type == "error") desiredAnimal = pet.Animal;
                    }
                    break;
            }
        }
        public void Dispose() {
            // Pending requests are forgotten, so replies that arrive later match nothing.
            portRequest = null; chatRequest = null; outgoingChat.Clear(); speech.Clear(); Actors.Dispose();
        }
        /// <summary>
        /// One queued chat post.
        /// </summary>
        struct ChatPost { public string Text; public bool NearbyOnly; }
    }
}
