/*
 * Runs the WPF window that hosts the chat server: it builds a SocketHost, wires its events and
 * turns operator input into host settings, commands and broadcasts. Socket events rebuild the
 * channel list with GetChannelsString and broadcast it to every client, announce joins and leaves
 * using the user settings, and write chat and server lines to chat.log. btnSend_Click is the one
 * command path, used both for the operator's typed '/' commands and for the list and banlist
 * requests that clients send, which are replayed on the UI thread. btnHost_Click copies the form
 * fields into the host before calling Host, and closing the window or pressing Close shuts the
 * connection.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using ConnectionProvider;

using System.IO;
using System.Xml.Serialization;

using System.Text.RegularExpressions;

namespace Chatsome_server_host
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Passed to the SocketHost constructor in InitSockHost.
        /// </summary>
        private const bool _enableLog     = false;
        private const bool _enableChatLog = true;

        private SocketHost _sockHost;

        public MainWindow()
        {
            // Must run before InitUI and InitSockHost, because both of them reach controls such as
            // tbIP and lblClientCount.
            InitializeComponent();

            InitUI();
            InitSockHost();
        }

        private void InitUI()
        {
            // Log is a separate diagnostic log. Chat lines go to chat.log, which InitSockHost
            // opens.
            Log.Write("Started Chatsome_server_host.exe");

            // A failed host-name lookup is only logged, so the window still opens, just with an
            // empty IP box.
            try
            {
                // Check for empty server messages
                if (Properties.Settings.Default.JoinMessage == "") Properties.Settings.Default.JoinMessage = "%username% joined";
                // These defaults live only in memory. They reach disk the next time Settings.Save
                // runs, which happens when the server messages window closes.
                if (Properties.Settings.Default.LeaveMessage == "") Properties.Settings.Default.LeaveMessage = "%username% left";
                if (Properties.Settings.Default.KickMessage == "") Properties.Settings.Default.KickMessage = "%username% has been kicked.";
                if (Properties.Settings.Default.BanMessage == "") Properties.Settings.Default.BanMessage = "%username% has been banned.";

                // Set ip to local ip
                tbIP.Text = Dns.GetHostEntry("").HostName;
            }
            catch (Exception e)
            {
                // Any exception from the block above, including from the DNS lookup, ends up here.
                Log.Write(e);
            }
        }

        private void InitSockHost()
        {
            // Init log file
            FileStream fs = new FileStream("chat.log", FileMode.Create);
            StreamWriter log = new StreamWriter(fs);
            // AutoFlush writes each log line to disk right away, so the lines survive even if the
            // writer is never flushed at shutdown.
            log.AutoFlush = true;

            // Event: 'window_closed'
            Closed += (s, e) => log.Dispose();

            // Init sock host
            _sockHost = new SocketHost(_enableLog);

            // Event: 'client_connected'
            _sockHost.ClientConnected += (s, u) =>
            {
                // Send current channel list to new client
                var channelString = GetChannelsString();
                // Broadcast sends to every connected client, so clients that were already
                // connected also receive the refreshed list, not only the newcomer.
                _sockHost.Broadcast(Translator.Translate(new ChannelList(channelString)));

                // The placeholder is replaced with the username. For example "%username% joined"
                // with u = "ann" gives "=> ann joined".
                _sockHost.Broadcast(Translator.Translate(new ServerMessage("=> " + Properties.Settings.Default.JoinMessage.Replace("%username%", u))));

                
                    // The count is read inside the dispatcher call and written on the UI thread,
                    // which is the only thread that may touch a WPF label, whatever thread raises
                    // the event.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        lblClientCount.Content = _sockHost.Clients.Count;
                    }));
            };

            // Event: 'client_disconnected'
            _sockHost.ClientDisconnected += (s, u) =>
            {
                // Update channel list
                var channelString = GetChannelsString();
                // The list is rebuilt after the client has gone, so the other clients stop seeing
                // it in its channels.
                _sockHost.Broadcast(Translator.Translate(new ChannelList(channelString)));

                // The "<= " prefix marks a leave, just as "=> " marks a join.
                _sockHost.Broadcast(Translator.Translate(new ServerMessage("<= " + Properties.Settings.Default.LeaveMessage.Replace("%username%", u))));

                
                    // The same UI-thread hop as in the connect handler.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        lblClientCount.Content = _sockHost.Clients.Count;
                    }));
            };

            // Event: 'server_connection_refused'
            _sockHost.ConnectionRefused += (m, s) =>
            {
                // The refusal text m goes to the refused socket s alone, not to the other clients.
                _sockHost.SendTo(Translator.Translate(new ServerMessage(m)), s);
            };

            // Event: 'server_client_kicked'
            _sockHost.ClientKicked += (s) =>
            {
                // The notice goes straight to the kicked client's own socket. After that, everyone
                // gets a channel list without that client.
                _sockHost.SendTo(Translator.Translate(new ServerMessage("You got kicked")), s.WorkSocket);

                var channelString = GetChannelsString();
                _sockHost.Broadcast(Translator.Translate(new ChannelList(channelString)));
            };

            // Event: 'server_message_received'
            _sockHost.MessageReceived += (s, m, h) =>
            {
                // Empty strings are skipped before any decoding.
                if (m != "")
                {
                    IPackage packet = Translator.TranslateBack(m);

                    // Clients may only look at the lists; kick, ban and unban are the operator's
                    if (packet is Command && new[] { "list", "banlist" }.Contains((packet as Command).Name))
                    {
                        // Puts the request into the operator's message box and runs the send
                        // handler, so the answer appears in a MessageBox on the server. Any text
                        // the operator had typed is overwritten, and the box is cleared
                        // afterwards.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            tbMsg.Text = "/" + (packet as Command).Name + " " + (packet as Command).Param;
                            btnSend_Click(null, null);
                        }));
                    }
                    // Chat lines are logged as "[time] <user> content", for example "[...] <ann>
                    // hello".
                    if (packet is Message)
                    {
                        if (log != null)
                        {
                            // The user name and text come from the decoded client packet, not from
                            // the socket.
                            log.WriteLine("[{0}] <{1}> {2}", DateTime.Now, (packet as Message).User, (packet as Message).Content);
                        }
                    }
                }
            };

            // Event: 'server_message_sent'
            _sockHost.MessageSent += (s) =>
            {
                // Every outgoing string is decoded again so that only server messages get logged.
                IPackage p = Translator.TranslateBack(s);

                if (p is ServerMessage)
                {
                    // The content of the outer ServerMessage is decoded again, and the line is
                    // logged only when that inner content also decodes to a ServerMessage.
                    p = Translator.TranslateBack((p as ServerMessage).Content);
                    if (p is ServerMessage)
                    {
                        if (log != null)
                        {
                            log.WriteLine("[{0}] [SERVER] {1}", DateTime.Now, (p as ServerMessage).Content);
                        }
                    }
                }
            };

            // Event: 'server_started'
            _sockHost.ServerStarted += () =>
            {
                // Runs on whatever thread raises ServerStarted.
                MessageBox.Show("Server started.");
            };

            // Event: 'channel_created'
            _sockHost.ChannelCreated += () =>
            {
                // Get channels as string
                var channelString = GetChannelsString();

                // Broadcast all channels to all clients
                _sockHost.Broadcast(Translator.Translate(new ChannelList(channelString)));
            };

            // Event: 'channel_joined'
            _sockHost.ChannelJoined += () =>
            {
                // Get channels as string
                var channelString = GetChannelsString();

                // Broadcast all channels to all clients
                _sockHost.Broadcast(Translator.Translate(new ChannelList(channelString)));
            };

            // Event: 'channel_deleted'
            _sockHost.ChannelDeleted += () =>
            {
                // Get channels as string
                var channelString = GetChannelsString();

                // Broadcast all channels to all clients
                _sockHost.Broadcast(Translator.Translate(new ChannelList(channelString)));
            };
        }

        /// <summary>
        /// Check if a name is valid for anything
        /// </summary>
        /// <param name="text">Name</param>
        /// <returns>Is name valid?</returns>
        private static bool IsTextAllowed(string text)
        {
            // The name must start with a letter and be followed by 3 to 31 characters from the
            // class, so its total length is 4 to 32. "Host1" matches, while "ab" (too short) and
            // "1abc" (digit first) do not.
            Regex regex = new Regex("^[a-zA-Z][a-zA-Z0-9-_\\.]{3,31}$");

            return regex.IsMatch(text);
        }

        // Event: 'btnHost_Click'
        private void btnHost_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty name falls back to the machine's host name, which must still pass
                // IsTextAllowed.
                if (tbServerName.Text == "") tbServerName.Text = Dns.GetHostEntry("").HostName;
                if (!IsTextAllowed(tbServerName.Text))
                {
                    MessageBox.Show("Invalid server name.");
                    return;
                }

                // "== true" turns the nullable IsChecked into a plain bool, so an unchecked or
                // indeterminate box both give false.
                _sockHost.IsUniqueIPEnabled = chbUniqueIP.IsChecked == true;
                _sockHost.IsUniqueUserEnabled = chbUniqueUser.IsChecked == true;
                // The password is taken from whatever sits in the message box at hosting time, and
                // the box is then cleared.
                _sockHost.Password = tbMsg.Text;
                // An empty or oversized timeout makes Int32.Parse throw. The catch below reports
                // it and nothing is hosted.
                _sockHost.SpamTimeout = Int32.Parse(tbSpamTimeout.Text);
                _sockHost.ServerName = tbServerName.Text;

                tbMsg.Text = "";

                // The Send button appears only once hosting has been tried. btnClose_Click hides
                // it again.
                btnSend.Visibility = System.Windows.Visibility.Visible;
                _sockHost.Host();

                // These lines run only if Host returned without throwing.
                Log.Write("Hosting with following settings:");
                Log.Write("UniqueIP enabled? " + _sockHost.IsUniqueIPEnabled);
                Log.Write("UniqueUser enabled? " + _sockHost.IsUniqueUserEnabled);
                Log.Write("SpamTimeout: " + _sockHost.SpamTimeout);
                Log.Write("ServerName: " + _sockHost.ServerName);
            }
            catch (Exception except)
            {
                Log.Write(except);

                MessageBox.Show("Could not host: " + except.Message);
            }
        }

        // Event: 'btnSend_Click'
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty box throws here. The catch clears it and logs the exception.
                if (tbMsg.Text[0] == '/') // check for command
                {
                    string cmd = "";
                    string param = "";

                    // Only the first two space-separated words count. "/kick ann now" gives cmd
                    // "/kick" and param "ann".
                    cmd = tbMsg.Text.Split(' ')[0];
                    if (tbMsg.Text.Contains(' '))
                        param = tbMsg.Text.Split(' ')[1];

                    switch (cmd)
                    {
                        // Lists the banned clients, one "- name" line each, under a header.
                        case "/banlist":
                            string banstring = "Banned Users:";
                            foreach (Client c in _sockHost.BannedClients)
                            {
                                banstring += string.Format("\n- {0}", c.Username);
                            }

                            MessageBox.Show(banstring);

                            break;

                        case "/unban":
                            // A command without a name does nothing here, and the same holds for
                            // ban and kick.
                            if (param == "") break;

                            // Single throws if no banned user, or more than one, has that name.
                            // The exception is logged and the box cleared.
                            var unban_u = _sockHost.BannedClients.Single(u => u.Username == param);
                            _sockHost.BannedClients.Remove(unban_u);

                            MessageBox.Show(param + " has been unbanned.");

                            break;

                        case "/ban":
                            if (param == "") break;

                            // Only a currently connected client can be banned. The client is
                            // kicked first and then its Client object is added to the ban list.
                            var ban_u = _sockHost.Clients.Single(u => u.Username == param);
                            _sockHost.KickClient(ban_u.Id);
                            _sockHost.BannedClients.Add(ban_u);

                            MessageBox.Show(param + " has been banned.");

                            // The ban text with %username% replaced is broadcast to the clients
                            // that remain.
                            _sockHost.Broadcast(Translator.Translate(new ServerMessage(Properties.Settings.Default.BanMessage.Replace("%username%", param))));

                            break;

                        case "/kick":
                            if (param == "") break;

                            // Single throws unless exactly one connected client has this name.
                            var kick_u = _sockHost.Clients.Single(u => u.Username == param);
                            _sockHost.KickClient(kick_u.Id);

                            MessageBox.Show(param + " has been kicked.");

                            _sockHost.Broadcast(Translator.Translate(new ServerMessage(Properties.Settings.Default.KickMessage.Replace("%username%", param))));

                            break;

                        // Shows every connected client's username, one per line.
                        case "/list":
                            string liststring = "User list:";
                            foreach (Client c in _sockHost.Clients)
                            {
                                liststring += string.Format("\n- {0}", c.Username);
                            }

                            MessageBox.Show(liststring);

                            break;
                    }
                }
                else
                {
                    // Text that is not a command is broadcast to all clients as a server message.
                    _sockHost.Broadcast(Translator.Translate(new ServerMessage(tbMsg.Text)));
                }

                // The box is cleared after a successful send, and also in the catch below, so a
                // failed command is not repeated.
                tbMsg.Text = "";
            }
            catch (Exception except)
            {
                Log.Write(except);

                tbMsg.Text = "";
            }
        }

        // Event: 'btnClose_Click'
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exceptions while closing are only logged.
                _sockHost.CloseConnection();

                btnSend.Visibility = System.Windows.Visibility.Hidden;
            }
            catch (Exception except)
            {
                Log.Write(except);
            }
        }

        private void tbMsg_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter sends the same way as the Send button, with the key event as sender.
            if (e.Key == System.Windows.Input.Key.Return)
            {
                btnSend_Click(sender, e);
            }
        }

        private void tbSpamTimeout_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var regex = new Regex("[0-9]");
            // Keystrokes without a digit are rejected, so typing only lets digits into the box.
            e.Handled = !regex.IsMatch(e.Text);
        }

        private void btnServerMessages_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Window w = new Window();
                Grid grid = new Grid();

                // The first column holds the labels at 150 pixels, and the second takes the
                // remaining width for the text boxes.
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(150) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());
                
                // All controls sit in the single grid row, so they are stacked by top margins of
                // 0, 25, 50 and 75 with a fixed height of 25.
                Label lbl_Join = new Label() { Content = "Join message:", Margin = new Thickness(0, 0, 0, 0), Height = 25, VerticalAlignment = System.Windows.VerticalAlignment.Top, Padding = new Thickness(3) };
                TextBox tb_Join = new TextBox() { Text = Properties.Settings.Default.JoinMessage, Margin = new Thickness(0, 0, 0, 0), Height = 25, VerticalAlignment = System.Windows.VerticalAlignment.Top, Padding = new Thickness(3) };
                Grid.SetColumn(lbl_Join, 0);
                Grid.SetColumn(tb_Join, 1);
           
                Label lbl_Leave = new Label() { Content = "Leave message:", Margin = new Thickness(0, 25, 0, 0), Height = 25, VerticalAlignment = System.Windows.VerticalAlignment.Top, Padding = new Thickness(3) };
                TextBox tb_Leave = new TextBox() { Text = Properties.Settings.Default.LeaveMessage, Margin = new Thickness(0, 25, 0, 0), Height = 25, VerticalAlignment = System.Windows.VerticalAlignment.Top, Padding = new Thickness(3) };
                Grid.SetColumn(lbl_Leave, 0);
                Grid.SetColumn(tb_Leave, 1);
                
                Label lbl_Kick = new Label() { Content = "Kick message:", Margin = new Thickness(0, 50, 0, 0), Height = 25, VerticalAlignment = System.Windows.VerticalAlignment.Top, Padding = new Thickness(3) };
                TextBox tb_Kick = new TextBox() { Text = Properties.Settings.Default.KickMessage, Margin = new Thickness(0, 50, 0, 0), Height = 25, VerticalAlignment = System.Windows.VerticalAlignment.Top, Padding = new Thickness(3) };
                Grid.SetColumn(lbl_Kick, 0);
                Grid.SetColumn(tb_Kick, 1);

                Label lbl_Ban = new Label() { Content = "Ban message:", Margin = new Thickness(0, 75, 0, 0), Height = 25, VerticalAlignment = System.Windows.VerticalAlignment.Top, Padding = new Thickness(3) };
                TextBox tb_Ban = new TextBox() { Text = Properties.Settings.Default.BanMessage, Margin = new Thickness(0, 75, 0, 0), Height = 25, VerticalAlignment = System.Windows.VerticalAlignment.Top, Padding = new Thickness(3) };
                Grid.SetColumn(lbl_Ban, 0);
                Grid.SetColumn(tb_Ban, 1);

                grid.Children.Add(lbl_Join);
                grid.Children.Add(lbl_Leave);
                grid.Children.Add(lbl_Kick);
                grid.Children.Add(lbl_Ban);
                grid.Children.Add(tb_Join);
                grid.Children.Add(tb_Leave);
                grid.Children.Add(tb_Kick);
                grid.Children.Add(tb_Ban);

                w.ResizeMode = System.Windows.ResizeMode.NoResize;
                // The height follows the stacked content, while the width stays fixed at 500.
                w.SizeToContent = System.Windows.SizeToContent.Height;
                w.Content = grid;
                w.Width = 500;
                w.Title = "Server messages";
                // Closing the window copies all four boxes into the settings and saves them. A box
                // left empty is saved empty, and InitUI puts the default text back at the next
                // start.
                w.Closing += (s, ea) =>
                    {
                        Properties.Settings.Default.JoinMessage = tb_Join.Text;
                        Properties.Settings.Default.LeaveMessage = tb_Leave.Text;
                        Properties.Settings.Default.KickMessage = tb_Kick.Text;
                        Properties.Settings.Default.BanMessage = tb_Ban.Text;

                        Properties.Settings.Default.Save();
                    };
                w.Show();
            }
            catch (Exception except)
            {
                Log.Write(except);
            }
        }
        
                // Event: 'window_closing'
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Sockets are closed before the window goes, whatever the state of the host.
            _sockHost.CloseConnection();
        }

        // Generate channel string for sending
        private string GetChannelsString()
        {
            // Init channel_string
            string channels = "";

            // Go trough all channels
            foreach (Channel c in _sockHost.Channels)
            {
                //Append information
                channels += ""
                    + c.Name + "#"
                    + c.Id + "@";

                // Each member is written as "username#id+".
                foreach (Client cl in c.Clients)
                {
                    channels += ""
                        + cl.Username + "#"
                        + cl.Id + "+";
                }

                // ";" ends each channel. A channel "Lobby" with Id 1 and clients ann (3) and bob
                // (4) gives "Lobby#1@ann#3+bob#4+;", and an empty channel gives "Lobby#1@;".
                channels += ";";
            }

            // Returns an empty string when there are no channels.
            return channels;
        }
    }
}
