/*
 * Signs players up through AccountService, joins them to the world server and checks what
 * OnlinePlay, Pet and Route show once world messages arrive. Traveller owns one player's services,
 * and its inbox carries messages from WorldLink's receive thread to the test thread. Pump passes
 * each message to OnlinePlay between simulated frames until one matches. Tests that read the
 * remembered session lock SessionFile, so that no other sign-in can rewrite it in the meantime.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using JalriNia;
using Xunit;

// Online play against the stand-in account and world server that test.sh starts
// (JALRINIA_SERVICE_URL), joined the way StartWindow and PetWindow join it.
public class OnlineTests {
    [Fact]
    public void RegisteringWithTheEmailCodeSignsIn() {
        using (var a = Traveller.SignUp("旅客小河")) {
            Assert.Equal("旅客小河", a.User.nickname);
            // GetSession must return the same id that SignIn returned.
            Assert.Equal(a.User.id, Traveller.Wait(a.Account.GetSession(default)).id);
        }
    }

    [Fact]
    public void AWrongPasswordIsRefused() {
        using (var a = Traveller.SignUp())
        using (var other = new AccountService()) {
            // Wait rethrows the task's own exception instead of an AggregateException, so
            // Assert.Throws can see AccountService.Failure directly.
            var failure = Assert.Throws<AccountService.Failure>(() => Traveller.Wait(other.SignIn(a.Email, "not-the-password", null, null, default)));
            Assert.Equal("邮箱或密码错误。", failure.Message);
        }
    }

    [Fact]
    public void ARememberedSessionIsRestoredByANewService() {
        // The lock is held across sign-up and restore, so this test restores its own session and
        // not one written by a parallel test; Monitor is reentrant, so the lock SignUp takes
        // inside is fine.
        lock (Traveller.SessionFile)
        using (var a = Traveller.SignUp())
        using (var restarted = new AccountService()) {
            Assert.True(restarted.TryRestoreSession());
            Assert.Equal(a.User.id, Traveller.Wait(restarted.GetSession(default)).id);
        }
    }

    [Fact]
    public void SigningOutForgetsTheSession() {
        lock (Traveller.SessionFile)
        using (var a = Traveller.SignUp()) {
            Traveller.Wait(a.Account.SignOut(default));
            Assert.Null(Traveller.Wait(a.Account.GetSession(default)));
            // After SignOut, a fresh service must find no session to restore.
            using (var restarted = new AccountService()) Assert.False(restarted.TryRestoreSession());
        }
    }

    [Fact]
    public void JoiningGetsAWelcomeWithTheScheduledFleet() {
        using (var a = Traveller.SignUp().Join()) {
            Assert.Equal(a.User.id, a.Welcome.selfId);
            Assert.NotNull(a.Welcome.chatHistory);
            Assert.True(a.Welcome.portCommand);
            // The world epoch must be a multiple of 2880000 ms.
            Assert.Equal(0, a.Welcome.world.epochMs % 2880000);
            a.Play.ApplyFleet();
            double now = a.Play.ServerTime;
            for (int i = 0; i < 12; i++) {
                var scheduled = new Bus(i);
                // Each bus's expected phase is the seconds since the epoch, plus i headways for
                // bus i.
                scheduled.SetPhase((now - a.Welcome.world.epochMs) / 1000 + i * Route.Headway);
                // Route.Offset gives the distance along the route, so a bus may differ from its
                // schedule by less than one unit.
                Assert.True(Math.Abs(Route.Offset(scheduled.X, a.Route.Fleet[i].X)) < 1, "bus " + i);
                Assert.Equal(scheduled.Boarding, a.Route.Fleet[i].Boarding);
            }
        }
    }

    [Fact]
    public void ChatMakesARoundTripWithItsAck() {
        using (var a = Traveller.SignUp("说话的").Join())
        using (var b = Traveller.SignUp().Join()) {
            Assert.True(a.Play.Say("你好，世界", false));
            // The speaker pumps its own ack first, then the listener waits for the message from
            // the speaker's id.
            a.Pump(m => m.type == "ack" && m.op == "chat.send");
            var heard = b.Pump(m => m.type == "chat.message" && m.id == a.User.id);
            Assert.Equal("你好，世界", heard.text);
            Assert.Equal("说话的", heard.nickname);
        }
    }

    [Fact]
    public void PortMovesThePetAndRejectsABadTerrain() {
        using (var a = Traveller.SignUp().Join()) {
            string failure = null;
            a.Play.PortFailed += message => failure = message;
            // Port 5 is expected to put the pet on Route.Station(4).
            Assert.True(a.Play.RequestPort(5, null));
            a.Pump(m => m.type == "ack" && m.op == "player.port");
            Assert.Equal(Route.Station(4), a.Pet.X);
            // Port 13 is expected to be refused with PORT_INVALID, and the PortFailed handler
            // records the message.
            Assert.True(a.Play.RequestPort(13, null));
            a.Pump(m => m.type == "error" && m.code == "PORT_INVALID");
            Assert.Equal("传送坐标无效", failure);
        }
    }

    [Fact]
    public void AnAnimalChangeReachesTheOtherPlayer() {
        using (var a = Traveller.SignUp().Join())
        using (var b = Traveller.SignUp().Join()) {
            a.Play.ChangeAnimal();
            a.Pump(m => m.type == "ack" && m.op == "animal.set");
            Assert.NotEqual(AnimalKind.Fox, a.Pet.Animal);
            var seen = b.Pump(m => m.type == "player.animal" && m.id == a.User.id);
            // The last argument makes the comparison ignore case.
            Assert.Equal(a.Pet.Animal.ToString(), seen.animal, true);
        }
    }

    [Fact]
    public void TheRosterListsBothPlayers() {
        using (var a = Traveller.SignUp("名单甲").Join())
        using (var b = Traveller.SignUp("名单乙").Join()) {
            // Only a waits for b's join message, because b joined after a; b already has a in its
            // welcome.
            a.Pump(m => m.type == "player.joined" && m.player.id == b.User.id);
            // The player's own roster line carries the （自己） mark, and other names are followed by
            // spaces.
            Assert.Contains(a.Play.Roster.Lines, line => line.StartsWith("名单甲（自己）"));
            Assert.Contains(a.Play.Roster.Lines, line => line.StartsWith("名单乙    "));
            Assert.Contains(b.Play.Roster.Lines, line => line.StartsWith("名单甲    "));
        }
    }

    [Fact]
    public void ADroppedSocketLeavesTheWorld() {
        using (var a = Traveller.SignUp().Join())
        using (var b = Traveller.SignUp("掉线的").Join()) {
            a.Pump(m => m.type == "player.joined" && m.player.id == b.User.id);
            // Link is set to null so that Traveller.Dispose doesn't dispose it a second time.
            b.Link.Dispose(); b.Link = null;
            a.Pump(m => m.type == "player.left" && m.id == b.User.id);
            Assert.DoesNotContain(a.Play.Roster.Lines, line => line.StartsWith("掉线的"));
        }
    }

    /// <summary>
    /// One signed-up player with the pieces PetWindow gives OnlinePlay; messages from WorldLink's
    /// receive thread are queued and handed to OnlinePlay on the test thread, as PetWindow's frame
    /// timer would.
    /// </summary>
    internal sealed class Traveller : IDisposable {
        public readonly AccountService Account = new AccountService();
        public readonly string Email = Guid.NewGuid().ToString("N") + "@example.test";
        public readonly Pet Pet = new Pet();
        public readonly Route Route = new Route();
        public AccountService.User User;
        public WorldLink Link;
        public WorldMessage Welcome;
        public OnlinePlay Play;
        /// <summary>
        /// WorldLink's thread fills the inbox and Pump empties it on the test thread.
        /// </summary>
        readonly BlockingCollection<WorldMessage> inbox = new BlockingCollection<WorldMessage>();
        /// <summary>
        /// Cancelled first in Dispose, so the receive loop stops before the link is disposed.
        /// </summary>
        readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Measures the real time between Pump frames.
        /// </summary>
        readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>Every sign-in rewrites the one remembered-session file for this service.</summary>
        public static readonly object SessionFile = new object();

        /// <summary>
        /// Runs once before any Traveller is made.
        /// </summary>
        static Traveller() {
            // Remembered sessions go under LOCALAPPDATA, kept out of the real profile.
            Directory.CreateDirectory(TestProfile.Folder);
        }

        /// <summary>
        /// Sends the code, reads it back from the server log and signs in with it. The sign-in
        /// holds SessionFile because it rewrites the remembered session.
        /// </summary>
        public static Traveller SignUp(string nickname = "旅客") {
            // Continuations go to the thread pool rather than to xunit's few busy workers; Pump
            // hands messages to this thread the way PetWindow's UI thread gets them.
            SynchronizationContext.SetSynchronizationContext(null);
            var traveller = new Traveller();
            Wait(traveller.Account.SendCode(traveller.Email, default));
            lock (SessionFile) traveller.User = Wait(traveller.Account.SignIn(traveller.Email, "correct horse", nickname, CodeFor(traveller.Email), default));
            return traveller;
        }

        public Traveller Join() {
            Link = Account.OpenWorld();
            // Run is called with User.id and the token; the first message is expected within 8 s
            // and is taken as the welcome.
            Link.Run(User.id, inbox.Add, stop.Token);
            WorldMessage welcome;
            Assert.True(inbox.TryTake(out welcome, 8000), "no welcome");
            Welcome = welcome;
            // OnlinePlay is built from the welcome together with this player's Pet and Route.
            Play = new OnlinePlay(Link, welcome, Pet, Route, new SpeechBubbles());
            return this;
        }

        /// <summary>Runs frames, walking in direction, until a received message matches.</summary>
        public WorldMessage Pump(Func<WorldMessage, bool> match, int direction = 0, int seconds = 10) {
            // The timeout is measured from this call, while clock measures the gaps between
            // frames.
            var limit = Stopwatch.StartNew();
            double last = clock.Elapsed.TotalSeconds;
            while (limit.Elapsed.TotalSeconds < seconds) {
                // The first frame's elapsed time is about zero, because last starts at the current
                // time.
                double now = clock.Elapsed.TotalSeconds, elapsed = now - last; last = now;
                Play.ApplyFleet();
                // The pet walks on its own only while not riding; a riding pet follows the bus
                // through ApplyFleet.
                if (!Route.Riding) Pet.Advance(elapsed, direction);
                Play.Advance(elapsed, direction);
                WorldMessage message;
                // The 20 ms wait paces the frames when no message is waiting.
                if (!inbox.TryTake(out message, 20)) continue;
                // Messages that don't match are still passed to OnlinePlay, so its state stays the
                // same as in the game.
                Play.Receive(message);
                if (match(message)) return message;
            }
            throw new TimeoutException("no matching world message");
        }

        public static T Wait<T>(System.Threading.Tasks.Task<T> task) { return task.GetAwaiter().GetResult(); }
        public static void Wait(System.Threading.Tasks.Task task) { task.GetAwaiter().GetResult(); }

        /// <summary>The stand-in prints each email code; test.sh keeps its output in stub-server.log.</summary>
        static string CodeFor(string email) {
            // Directories are searched upward from the test assembly until one holds
            // stub-server.log.
            var directory = new FileInfo(typeof(Traveller).Assembly.Location).Directory;
            while (!File.Exists(Path.Combine(directory.FullName, "stub-server.log"))) directory = directory.Parent;
            // The log is reread every 100 ms, up to 50 times (about 5 s).
            for (int attempt = 0; attempt < 50; attempt++, Thread.Sleep(100))
                using (var log = new StreamReader(new FileStream(Path.Combine(directory.FullName, "stub-server.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                    // Matches the exact email, then ": " and six digits.
                    var code = Regex.Match(log.ReadToEnd(), Regex.Escape(email) + @": (\d{6})");
                    if (code.Success) return code.Groups[1].Value;
                }
            throw new TimeoutException("no email code for " + email);
        }

        /// <summary>
        /// Disposes from the inside out: stop the receive loop, then OnlinePlay, the link and the
        /// account.
        /// </summary>
        public void Dispose() {
            stop.Cancel();
            if (Play != null) Play.Dispose();
            if (Link != null) Link.Dispose();
            Account.Dispose();
        }
    }
}

// Buses stop at all twelve stations together for 10 s in every 240 s, so this test may wait up to
// four minutes; as its own class it runs beside the others.
public class BoardingTests {
    [Fact]
    public void APetBoardsAStoppedBusAndStepsOff() {
        using (var a = OnlineTests.Traveller.SignUp().Join()) {
            // Port 2 is expected to leave the pet where the bus for Stop 1 picks it up.
            Assert.True(a.Play.RequestPort(2, null));
            a.Pump(m => m.type == "ack" && m.op == "player.port");
            // Waits up to 250 s, longer than one 240 s cycle, until the player's state shows a
            // bus.
            a.Pump(m => m.type == "players.state" && m.players[0].id == a.User.id && m.players[0].busId != null, 0, 250);
            Assert.True(a.Route.Riding && a.Route.PassengerBus.Stop == 1);
            // Walking in direction 1 steps off, and the state must then show no bus.
            a.Pump(m => m.type == "players.state" && m.players[0].id == a.User.id && m.players[0].busId == null, 1);
            Assert.False(a.Route.Riding);
        }
    }
}
