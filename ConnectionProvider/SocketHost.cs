/*
 * Runs a TCP chat server on a fixed port: Host starts a listener and a background accept thread,
 * which starts one reading thread per connection. Each reading thread cuts the byte stream into
 * packets ending in the terminator, admits the client through a login check, then relays chat
 * messages to the sender's channel and applies channel commands. The client, banned, channel and
 * connection lists, the listener and the id counters are shared by these threads and the caller
 * under one lock object. Each socket is also locked on itself, so sends to it never interleave
 * with each other or with its closing. Events report logins, refusals, kicks, departures and
 * received packets, and run on whichever thread raised them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ConnectionProvider
{
    /// <summary>
    /// Hosts the chat server: takes the clients' logins, relays their messages and keeps the channels
    /// </summary>
    public class SocketHost
    {
        /// <summary>
        /// Host listens on this port on every local address; the test client connects to it on the
        /// loopback address.
        /// </summary>
        public const int Port = 11000;

        // Ends every packet on the wire
        private const string _endOfPacket = "<EOF>";

        /// <summary>
        /// When false, WriteLog drops every line, so this host never touches Log or its file.
        /// </summary>
        private readonly bool _enableLog;
        /// <summary>
        /// Guards the lists, the listener and both id counters; events are raised outside it, so
        /// handlers can call back into the host.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Every accepted socket still open, logged in or not, so CloseConnection also reaches
        /// sockets that never logged in.
        /// </summary>
        private readonly List<Socket> _connections = new List<Socket>();
        /// <summary>
        /// The listener of the current Host call; Accept compares its own listener against it to
        /// learn that it was stopped or replaced.
        /// </summary>
        private TcpListener _listener;
        /// <summary>
        /// Never reset, so client ids keep rising across a CloseConnection and a new Host.
        /// </summary>
        private int _nextClientId;
        /// <summary>
        /// Host sets this to 1 because it gives the default channel id 0.
        /// </summary>
        private int _nextChannelId;

        public bool IsUniqueIPEnabled { get; set; }
        public bool IsUniqueUserEnabled { get; set; }
        /// <summary>
        /// An empty Password turns the login password check off.
        /// </summary>
        public string Password { get; set; } = "";
        /// <summary>
        /// Minimum milliseconds between two relayed messages of one client; 0 lets every message
        /// through.
        /// </summary>
        public int SpamTimeout { get; set; }
        public string ServerName { get; set; }

        /// <summary>
        /// Holds clients only while they are logged in; each login also places the client in the
        /// default channel.
        /// </summary>
        public List<Client> Clients { get; } = new List<Client>();
        /// <summary>
        /// Matched by Username alone at login; the other fields of these entries are not read here.
        /// </summary>
        public List<Client> BannedClients { get; } = new List<Client>();
        /// <summary>
        /// Index 0 is the default channel made by Host; DeleteChannel never removes it and moves
        /// the clients of a deleted channel into it.
        /// </summary>
        public List<Channel> Channels { get; } = new List<Channel>();

        public event Action ServerStarted;
        public event Action<Socket, string> ClientConnected;
        public event Action<Socket, string> ClientDisconnected;
        public event Action<string, Socket> ConnectionRefused;
        public event Action<Client> ClientKicked;
        public event Action<Client, string, Socket> MessageReceived;
        public event Action<string> MessageSent;
        public event Action ChannelCreated;
        public event Action ChannelJoined;
        public event Action ChannelDeleted;

        public SocketHost(bool enableLog)
        {
            _enableLog = enableLog;
        }

        /// <summary>
        /// Listen for clients, with the default channel named after the server
        /// </summary>
        public void Host()
        {
            // The listener starts before the lock, so a bind failure throws out of Host before any
            // state changes.
            TcpListener listener = new TcpListener(IPAddress.Any, Port);
            listener.Start();

            lock (_sync)
            {
                _listener = listener;
                _nextChannelId = 1;
                // Every new login is placed in this channel, which takes the server's name.
                Channels.Add(new Channel() { Id = 0, Name = ServerName });
            }

            // A background thread, so a blocked AcceptSocket does not keep the process alive; it
            // gets this listener rather than the field, so it can detect replacement.
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();

            ServerStarted?.Invoke();
        }

        /// <summary>
        /// Stop listening and close every connection, without an event for each client
        /// </summary>
        public void CloseConnection()
        {
            List<Socket> connections;

            lock (_sync)
            {
                // Stopping the listener makes the blocked AcceptSocket throw, which ends the
                // accept thread.
                _listener?.Stop();
                _listener = null;

                // Clients are cleared before the sockets close, so each reading thread's
                // Disconnect finds its client gone and raises no ClientDisconnected.
                connections = _connections.ToList();
                Clients.Clear();
                Channels.Clear();
            }

            // Sockets are closed outside _sync because Close takes each socket's own lock, which a
            // running Send may hold.
            connections.ForEach(Close);
        }

        public void Broadcast(string text)
        {
            List<Client> clients;
            lock (_sync)
            {
                // A snapshot, so the sends run without _sync held and a slow socket does not block
                // logins on other threads.
                clients = Clients.ToList();
            }

            clients.ForEach(c => Send(text, c.WorkSocket));
            // MessageSent gets the text wrapped in a further ServerMessage, so a caller that
            // passes a serialized packet must unwrap it twice, as the tests do.
            MessageSent?.Invoke(Translator.Translate(new ServerMessage(text)));
        }

        public void SendTo(string text, Socket socket)
        {
            // Works on sockets that are not logged in, such as a refused one inside a
            // ConnectionRefused handler.
            Send(text, socket);
            MessageSent?.Invoke(Translator.Translate(new ServerMessage(text)));
        }

        public void KickClient(int id)
        {
            Client client;
            lock (_sync)
            {
                client = Clients.FirstOrDefault(c => c.Id == id);
            }

            // Leave decides who reports the exit: if Disconnect already removed the client, no
            // kick event fires; if this call wins, Disconnect later finds the client gone and
            // raises no ClientDisconnected.
            if (client == null || !Leave(client)) return;

            WriteLog(client.Username + " has been kicked");
            try
            {
                // Raised before the close, so a handler can still send the client a notice; the
                // finally closes the socket even if a handler throws.
                ClientKicked?.Invoke(client);
            }
            finally
            {
                // Closing ends the client's blocked Receive, so its reading thread then runs
                // Disconnect.
                Close(client.WorkSocket);
            }
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    // Blocks until a connection arrives or the listener is stopped.
                    Socket socket = listener.AcceptSocket();

                    lock (_sync)
                    {
                        // A stopped or replaced listener can still hand out a socket; closing it
                        // here keeps it out of a later host's connections.
                        if (_listener != listener)
                        {
                            socket.Close();
                            return;
                        }

                        _connections.Add(socket);
                    }

                    new Thread(() => Serve(socket)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The listener has been stopped
            }
        }

        // Read the packets of one connection until it ends
        private void Serve(Socket socket)
        {
            // Set once by an accepted login and kept for the rest of the connection; Disconnect
            // uses it to remove the client.
            Client client = null;
            // Null until the first relayed message, so a client's first message is never held
            // back.
            Stopwatch sinceLastMessage = null;
            // The Decoder keeps a multi-byte UTF-8 sequence that is cut between two reads and
            // completes it with the next bytes.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] buffer = new byte[4096];
            // Sized for the worst case of one full read, so GetChars cannot overflow it.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
            string received = "";

            try
            {
                int count;
                // Receive returns 0 when the peer ends the connection, which leaves the loop; a
                // socket closed by this host throws instead and is caught below.
                while ((count = socket.Receive(buffer)) > 0)
                {
                    received += new string(chars, 0, decoder.GetChars(buffer, 0, count, chars, 0));

                    int end;
                    // One read may hold several packets or part of one: with
                    // '<Command>…</Command><EOF><Mes', the first packet is handled and '<Mes'
                    // waits for more bytes.
                    while ((end = received.IndexOf(_endOfPacket, StringComparison.Ordinal)) >= 0)
                    {
                        string text = received.Substring(0, end);
                        received = received.Substring(end + _endOfPacket.Length);

                        // Text that is no known packet becomes null, which is neither a Command
                        // nor a Message and so is skipped.
                        IPackage packet = Translator.TranslateBack(text);
                        Command command = packet as Command;

                        if (client == null)
                        {
                            // Until the login, nothing else counts
                            if (command == null || command.Name != "login") continue;

                            client = LogIn(command.Param, socket);
                            // A refused login returns here, and the finally closes the socket
                            // after the refusal handler has run.
                            if (client == null) return;
                        }
                        else if (packet is Message)
                        {
                            // Dropped messages do not restart the clock: with SpamTimeout 300,
                            // messages at 0, 100 and 350 ms are relayed, dropped and relayed.
                            if (sinceLastMessage != null && sinceLastMessage.ElapsedMilliseconds < SpamTimeout) continue;
                            sinceLastMessage = Stopwatch.StartNew();

                            List<Client> members;
                            lock (_sync)
                            {
                                // Members of the channel that holds the sender, the sender
                                // included.
                                members = Channels.Where(c => c.Clients.Contains(client)).SelectMany(c => c.Clients).ToList();
                            }

                            // The received text goes out unchanged, not re-serialized.
                            members.ForEach(m => Send(text, m.WorkSocket));
                            MessageReceived?.Invoke(client, text, socket);
                        }
                        else if (command != null)
                        {
                            // A second login also lands in default and reaches MessageReceived.
                            switch (command.Name)
                            {
                                case "create":
                                    if (CreateChannel(command.Param)) ChannelCreated?.Invoke();
                                    break;

                                case "join":
                                    if (JoinChannel(client, command.Param)) ChannelJoined?.Invoke();
                                    break;

                                case "delete":
                                    if (DeleteChannel(command.Param)) ChannelDeleted?.Invoke();
                                    break;

                                default:
                                    MessageReceived?.Invoke(client, text, socket);
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and ends this connection.
                WriteLog(e.ToString());
            }
            finally
            {
                // Every exit, whether end of stream, refusal or error, removes the client and
                // closes the socket.
                Disconnect(client, socket);
            }
        }

        // Check a login and let the client in, or refuse it
        private Client LogIn(string param, Socket socket)
        {
            // Splits into at most two parts: 'alice my pass' gives user 'alice' and password 'my
            // pass'; a null param gives an empty username.
            string[] login = (param ?? "").Split(new[] { ' ' }, 2);
            string username = login[0];
            string password = (login.Length > 1) ? login[1] : "";
            IPAddress address = ((IPEndPoint)socket.RemoteEndPoint).Address;

            Client client = null;
            string refusal = null;

            // The checks and the add share one lock, so two logins with one name cannot both pass
            // the unique-user check.
            lock (_sync)
            {
                // Checks run in this order and the first match gives the reason; the ban and
                // uniqueness checks compare usernames with ordinal equality.
                if (!string.IsNullOrEmpty(Password) && password != Password)
                    refusal = "Wrong password.";
                else if (BannedClients.Any(c => c.Username == username))
                    refusal = "You are banned from this server.";
                else if (IsUniqueUserEnabled && Clients.Any(c => c.Username == username))
                    refusal = "The username " + username + " is already taken.";
                else if (IsUniqueIPEnabled && Clients.Any(c => ((IPEndPoint)c.WorkSocket.RemoteEndPoint).Address.Equals(address)))
                    refusal = "A client from your IP address is already connected.";
                else
                {
                    // Read first: once the host is closed, this throws before anything changes
                    Channel defaultChannel = Channels[0];

                    // Ids come from a counter under _sync, so each client gets a different one.
                    client = new Client() { Id = _nextClientId++, Username = username, WorkSocket = socket };
                    Clients.Add(client);
                    defaultChannel.Clients.Add(client);
                }
            }

            if (client == null)
            {
                WriteLog(username + " from " + address + " refused: " + refusal);
                // Raised while the socket is still open, so a handler can send the reason before
                // Serve closes it.
                ConnectionRefused?.Invoke(refusal, socket);
            }
            else
            {
                WriteLog(username + " from " + address + " accepted");
                ClientConnected?.Invoke(socket, username);
            }

            return client;
        }

        private bool CreateChannel(string name)
        {
            lock (_sync)
            {
                // Channel names must be unique; a repeated name creates no channel and raises no
                // event.
                if (Channels.Any(c => c.Name == name)) return false;

                Channels.Add(new Channel() { Id = _nextChannelId++, Name = name });
                return true;
            }
        }

        private bool JoinChannel(Client client, string name)
        {
            lock (_sync)
            {
                Channel channel = Channels.FirstOrDefault(c => c.Name == name);
                if (channel == null) return false;

                // Removing the client from every channel first keeps it in one; joining its own
                // channel moves it to the end of that channel's list and still returns true.
                Channels.ForEach(c => c.Clients.Remove(client));
                channel.Clients.Add(client);
                return true;
            }
        }

        // Remove a channel other than the default one, whose clients go back to the default one
        private bool DeleteChannel(string name)
        {
            lock (_sync)
            {
                // Id 0 is excluded, so the default channel cannot be deleted by name.
                Channel channel = Channels.FirstOrDefault(c => c.Id != 0 && c.Name == name);
                if (channel == null) return false;

                Channels.Remove(channel);
                // Members are appended after the default channel's current ones: with bob in the
                // default channel and alice in the deleted one, the order becomes bob, alice.
                Channels[0].Clients.AddRange(channel.Clients);
                return true;
            }
        }

        // Take a client out of Clients and its channel; false if it was gone already
        private bool Leave(Client client)
        {
            lock (_sync)
            {
                Channels.ForEach(c => c.Clients.Remove(client));
                // Only the first caller for a given client gets true, which lets KickClient and
                // Disconnect report a single exit between them.
                return Clients.Remove(client);
            }
        }

        private void Disconnect(Client client, Socket socket)
        {
            try
            {
                // No event for a socket that never logged in, or whose client was kicked or
                // cleared by CloseConnection.
                if (client != null && Leave(client))
                {
                    WriteLog(client.Username + " left");
                    ClientDisconnected?.Invoke(socket, client.Username);
                }
            }
            catch (Exception e)
            {
                WriteLog(e.ToString());
            }
            finally
            {
                // Closes the socket even if a ClientDisconnected handler throws.
                Close(socket);
            }
        }

        private void Send(string text, Socket socket)
        {
            // Each packet is its text plus the terminator, encoded as UTF-8.
            byte[] bytes = Encoding.UTF8.GetBytes(text + _endOfPacket);

            // Locking the socket keeps packets sent from several threads, such as a relay and a
            // Broadcast, from mixing their bytes.
            lock (socket)
            {
                try
                {
                    socket.Send(bytes);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // A dead socket is logged, not thrown, so one departed client does not stop a
                    // Broadcast to the rest.
                    WriteLog(e.ToString());
                }
            }
        }

        // Close a connection once the sends to it are done
        private void Close(Socket socket)
        {
            lock (_sync)
            {
                // Dropped from the open list, so a later CloseConnection skips it.
                _connections.Remove(socket);
            }

            lock (socket)
            {
                try
                {
                    // Shutdown throws on a socket another path has already closed; that is
                    // ignored, so a second Close ends quietly.
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // Closed already
                }

                socket.Close();
            }
        }

        private void WriteLog(string text)
        {
            if (_enableLog) Log.Write(text);
        }
    }
}
