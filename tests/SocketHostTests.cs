/*
 * Drives a real SocketHost over loopback TCP: each test gets a fresh host from the constructor,
 * which records every host event as a string in a blocking queue. Tests talk to the host through
 * TestClient sockets that use the same terminator-framed XML. NextEvent waits for the next
 * recorded event, so the order of events is checked as well as their content, and Join waits for
 * the login event before it goes on. Dispose closes the host and every test socket, which frees
 * the fixed port for the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ConnectionProvider;
using Xunit;

namespace ConnectionProvider.Tests
{
    // One class, so one collection: the tests share the fixed port and run one at a time
    public class SocketHostTests : IDisposable
    {
        /// <summary>
        /// No logging, and the server name 'lobby' becomes the default channel's name.
        /// </summary>
        private readonly SocketHost _host = new SocketHost(false) { ServerName = "lobby" };
        /// <summary>
        /// Handlers run on the host's threads; the blocking queue hands their events to the test
        /// thread in order.
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        private readonly List<TestClient> _clients = new List<TestClient>();

        public SocketHostTests()
        {
            // Wired as MainWindow wires them where a job needs it, each event noted in _events
            _host.ClientConnected += (s, u) => _events.Add("connected " + u);
            _host.ClientDisconnected += (s, u) => _events.Add("disconnected " + u);
            // Sends the reason from inside the event, which only works if the socket is still open
            // when the refusal is raised.
            _host.ConnectionRefused += (m, s) =>
            {
                _events.Add("refused");
                _host.SendTo(Translator.Translate(new ServerMessage(m)), s);
            };
            _host.ClientKicked += (c) =>
            {
                _events.Add("kicked " + c.Username);
                // Sends through the kicked client's socket, which KickClient closes only after
                // this handler returns.
                _host.SendTo(Translator.Translate(new ServerMessage("You got kicked")), c.WorkSocket);
            };
            _host.MessageReceived += (c, m, s) => _events.Add("received " + c.Username + " " + m);
            _host.ChannelCreated += () => _events.Add("created");
            _host.ChannelJoined += () => _events.Add("joined");
            _host.ChannelDeleted += () => _events.Add("deleted");

            _host.Host();
        }

        /// <summary>
        /// Closing the host first also stops its listener before the next test's Host binds the
        /// port.
        /// </summary>
        public void Dispose()
        {
            _host.CloseConnection();
            _clients.ForEach(c => c.Dispose());
        }

        [Fact]
        public void MessageReachesEveryClientInTheSendersChannelOnly()
        {
            // Until the login, nothing else counts
            var alice = Connect();
            // Three packets in one send: the message and the join before the login must be
            // ignored, so the first event is alice's login.
            alice.Send(new Message() { User = "alice", Content = "too early" }, new Command() { Name = "join", Param = "lobby" }, new Command() { Name = "login", Param = "alice" });
            Assert.Equal("connected alice", NextEvent());
            var bob = Join("bob");
            var carol = Join("carol");
            carol.Send(new Command() { Name = "create", Param = "side" });
            carol.Send(new Command() { Name = "join", Param = "side" });
            // carol now sits alone in 'side', outside the lobby.
            Assert.Equal(new[] { "created", "joined" }, new[] { NextEvent(), NextEvent() });

            // A packet split between two reads, in the middle of a character
            string text = Translator.Translate(new Message() { User = "alice", Content = "héllo" });
            byte[] bytes = Encoding.UTF8.GetBytes(text + "<EOF>");
            // The cut falls just after the first byte of 'é', so the host's decoder must carry
            // that byte over to the next read.
            int middle = Array.IndexOf(bytes, (byte)0xC3) + 1;
            alice.SendBytes(bytes.Take(middle).ToArray());
            // Gives the host time to read the first part on its own.
            Thread.Sleep(100);
            alice.SendBytes(bytes.Skip(middle).ToArray());

            // The event carries the raw received text, which equals the serialized message.
            Assert.Equal("received alice " + text, NextEvent());
            Assert.Equal("héllo", ((Message)alice.Read()).Content);
            Assert.Equal("héllo", ((Message)bob.Read()).Content);
            // carol's first packet is this broadcast, so the lobby message never reached her
            // channel.
            _host.Broadcast(Translator.Translate(new ServerMessage("marker")));
            Assert.IsType<ServerMessage>(carol.Read());
        }

        [Fact]
        public void RefusalReasonArrivesBeforeTheClose()
        {
            // With all three settings on, alice passes with the right password, and each later
            // login trips one check.
            _host.Password = "secret";
            _host.BannedClients.Add(new Client() { Username = "mallory" });
            _host.IsUniqueUserEnabled = true;
            Join("alice", "secret");

            AssertRefused(LogIn("bob", "wrong"), "Wrong password.");
            AssertRefused(LogIn("mallory", "secret"), "You are banned from this server.");
            AssertRefused(LogIn("alice", "secret"), "The username alice is already taken.");

            _host.IsUniqueIPEnabled = true;
            // Every test client comes from loopback, so with IP uniqueness on, bob is refused
            // despite a free name and the right password.
            AssertRefused(LogIn("bob", "secret"), "A client from your IP address is already connected.");

            // No refused login left a client behind.
            Assert.Equal("alice", _host.Clients.Single().Username);
        }

        [Fact]
        public void MessageSoonerThanTheSpamTimeoutIsDropped()
        {
            // Messages within 300 ms of the last relayed one are dropped.
            _host.SpamTimeout = 300;
            var alice = Join("alice");

            alice.Send(new Message() { User = "alice", Content = "one" }, new Message() { User = "alice", Content = "two" });
            // 'two' arrived in the same send, inside the timeout, and was dropped.
            Assert.Equal("one", ((Message)alice.Read()).Content);
            Thread.Sleep(500);
            alice.Send(new Message() { User = "alice", Content = "three" });

            // 'three' arrives after 500 ms, past the timeout, and is relayed.
            Assert.Equal("three", ((Message)alice.Read()).Content);
        }

        [Fact]
        public void ChannelsAreCreatedJoinedAndDeleted()
        {
            var alice = Join("alice");
            var bob = Join("bob");

            alice.Send(new Command() { Name = "create", Param = "games" });
            Assert.Equal("created", NextEvent());
            // The duplicate create and the join of a missing channel raise no event, so the next
            // event must come from the valid join.
            alice.Send(new Command() { Name = "create", Param = "games" });
            alice.Send(new Command() { Name = "join", Param = "nowhere" });
            alice.Send(new Command() { Name = "join", Param = "games" });
            Assert.Equal("joined", NextEvent());

            // Channel ids follow creation order after the default channel's 0.
            Assert.Equal(new[] { "lobby#0", "games#1" }, _host.Channels.Select(c => c.Name + "#" + c.Id));
            Assert.Equal("alice", _host.Channels[1].Clients.Single().Username);
            Assert.Equal("bob", _host.Channels[0].Clients.Single().Username);

            // Any other command goes to MainWindow
            var kick = new Command() { Name = "kick", Param = "bob" };
            alice.Send(kick);
            // The host takes no action on it; only the event carrying the raw text appears.
            Assert.Equal("received alice " + Translator.Translate(kick), NextEvent());

            // Deleting the default channel by name is refused without an event, so the next event
            // comes from deleting 'games'.
            bob.Send(new Command() { Name = "delete", Param = "lobby" });
            bob.Send(new Command() { Name = "delete", Param = "games" });
            Assert.Equal("deleted", NextEvent());

            Assert.Equal("lobby", _host.Channels.Single().Name);
            // alice, moved from the deleted channel, is appended after bob.
            Assert.Equal(new[] { "bob", "alice" }, _host.Channels[0].Clients.Select(c => c.Username));
        }

        [Fact]
        public void KickedClientGetsTheNoticeAndIsNotReportedAsDisconnected()
        {
            var alice = Join("alice");
            Join("bob");

            // Called on the test thread, so the kick handler and its notice also run here.
            _host.KickClient(_host.Clients.Single(c => c.Username == "alice").Id);

            Assert.Equal("kicked alice", NextEvent());
            Assert.Equal("You got kicked", ((ServerMessage)alice.Read()).Content);
            // The notice is followed by the close.
            Assert.Null(alice.Read());
            Assert.Equal("bob", _host.Channels[0].Clients.Single().Username);

            // The next event is carol's, not a disconnection of alice
            Join("carol");
        }

        [Fact]
        public void ClientWhoseConnectionEndsLeaves()
        {
            // Closing the client socket makes the host's Receive return 0, which runs Disconnect.
            Join("alice").Dispose();

            Assert.Equal("disconnected alice", NextEvent());
            Assert.Empty(_host.Clients);
            // Leaving also removes alice from the default channel.
            Assert.Empty(_host.Channels[0].Clients);
        }

        [Fact]
        public void BroadcastAndSendToRaiseMessageSentOnce()
        {
            var sent = new List<string>();
            // Broadcast and SendTo raise MessageSent on their caller's thread, here the test
            // thread.
            _host.MessageSent += (s) => sent.Add(s);
            var alice = Join("alice");
            var bob = Join("bob");

            _host.Broadcast(Translator.Translate(new ServerMessage("hello all")));
            // Clients[0] is alice, the first to log in.
            _host.SendTo(Translator.Translate(new ServerMessage("only alice")), _host.Clients[0].WorkSocket);
            _host.Broadcast(Translator.Translate(new ServerMessage("bye all")));

            // alice gets all three in order; bob misses the one sent to alice only.
            Assert.Equal(new[] { "hello all", "only alice", "bye all" }, Enumerable.Range(0, 3).Select(i => ((ServerMessage)alice.Read()).Content));
            Assert.Equal(new[] { "hello all", "bye all" }, Enumerable.Range(0, 2).Select(i => ((ServerMessage)bob.Read()).Content));

            // As MainWindow's handler unwraps it for chat.log
            var unwrapped = sent.Select(s => (ServerMessage)Translator.TranslateBack(((ServerMessage)Translator.TranslateBack(s)).Content));
            Assert.Equal(new[] { "hello all", "only alice", "bye all" }, unwrapped.Select(m => m.Content));
        }

        [Fact]
        public void CloseConnectionEndsEverythingAndHostWorksAgain()
        {
            // On a host that never ran Host, CloseConnection must return without error.
            new SocketHost(false).CloseConnection();
            var alice = Join("alice");

            _host.CloseConnection();

            // The host closed alice's socket, so her read sees the end of the stream.
            Assert.Null(alice.Read());
            Assert.Empty(_host.Clients);
            Assert.Empty(_host.Channels);
            // The listener is stopped, so a new connection is refused.
            Assert.Throws<SocketException>(() => Connect());

            int started = 0;
            _host.ServerStarted += () => started++;
            // Host runs again on the same object; it must raise ServerStarted once and bring back
            // the default channel.
            _host.Host();

            Assert.Equal(1, started);
            Join("bob");
            // Only the new default channel exists, since CloseConnection cleared the old one.
            Assert.Equal("lobby", _host.Channels.Single().Name);
        }

        private string NextEvent()
        {
            // Waits up to 5 s, then fails with 'no event' instead of hanging.
            Assert.True(_events.TryTake(out string e, 5000), "no event");
            return e;
        }

        private TestClient Connect()
        {
            var client = new TestClient();
            // Kept so Dispose closes it.
            _clients.Add(client);
            return client;
        }

        private TestClient LogIn(string username, string password)
        {
            var client = Connect();
            // Without a password the param is just the username; with one it is 'username
            // password', the form the host's LogIn splits.
            client.Send(new Command() { Name = "login", Param = (password == null) ? username : username + " " + password });
            return client;
        }

        // Log in and wait until the host has let the client in
        private TestClient Join(string username, string password = null)
        {
            var client = LogIn(username, password);
            Assert.Equal("connected " + username, NextEvent());
            return client;
        }

        private void AssertRefused(TestClient client, string reason)
        {
            Assert.Equal("refused", NextEvent());
            // The refusal reason arrives first, then the host closes the connection.
            Assert.Equal(reason, ((ServerMessage)client.Read()).Content);
            Assert.Null(client.Read());
        }

        // A chat client on 127.0.0.1, speaking the host's wire format
        private sealed class TestClient : IDisposable
        {
            /// <summary>
            /// Reads give up after 5 s with a SocketException instead of blocking a test forever.
            /// </summary>
            private readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
            /// <summary>
            /// Keeps a multi-byte character that is cut between reads, as the host does.
            /// </summary>
            private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
            private string _received = "";

            public TestClient()
            {
                _socket.Connect(IPAddress.Loopback, SocketHost.Port);
            }

            public void Send(params IPackage[] packages)
            {
                // Several packets in one call go out as a single send, each with its own
                // terminator.
                SendBytes(Encoding.UTF8.GetBytes(string.Concat(packages.Select(p => Translator.Translate(p) + "<EOF>"))));
            }

            public void SendBytes(byte[] bytes)
            {
                _socket.Send(bytes);
            }

            // The next packet, or null once the host has closed the connection
            public IPackage Read()
            {
                byte[] buffer = new byte[4096];
                char[] chars = new char[4096];
                int end;
                // Reads until a whole packet is buffered; bytes of the next packet stay in
                // _received.
                while ((end = _received.IndexOf("<EOF>", StringComparison.Ordinal)) < 0)
                {
                    int count = _socket.Receive(buffer);
                    // 0 bytes means the host closed the connection.
                    if (count == 0) return null;
                    _received += new string(chars, 0, _decoder.GetChars(buffer, 0, count, chars, 0));
                }

                string text = _received.Substring(0, end);
                // 5 is the length of '<EOF>'.
                _received = _received.Substring(end + 5);
                return Translator.TranslateBack(text);
            }

            public void Dispose()
            {
                _socket.Dispose();
            }
        }
    }
}
