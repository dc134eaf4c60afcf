/*
 * Moves SIP messages between the network and the core over UDP sockets and TCP connections. The
 * constructor binds every channel right away and writes any port the OS chose back into the
 * channel settings. Start must come before any traffic, since Dispatch calls the core. One
 * background thread runs per UDP socket, per TCP listener and per TCP connection. Each thread
 * frames bytes into messages and hands them to Dispatch, which sends requests to the core and
 * responses to their client transaction. Process picks a destination and transport for outgoing
 * messages. TCP connections are shared through a dictionary keyed by the peer's endpoint text and
 * guarded by a lock on that dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// The SIP transport: one UDP socket per UDP channel of the settings and one TCP listener per TCP
    /// channel (bound to the private address and port). Received requests go to the core; received
    /// responses to their client transaction, and 2xx that match none (retransmissions) to the core, which
    /// sends the ACK again. TCP connections, accepted or opened, are kept by peer and reused both ways.
    /// </summary>
    public partial class SipProcessor
    {
        private readonly SipServerSettings m_Settings;
        private readonly List<KeyValuePair<ChannelSettings, UdpClient>> m_Sockets = new List<KeyValuePair<ChannelSettings, UdpClient>>();
        private readonly List<KeyValuePair<ChannelSettings, TcpListener>> m_Listeners = new List<KeyValuePair<ChannelSettings, TcpListener>>();
        private readonly Dictionary<string, TcpConnection> m_Connections = new Dictionary<string, TcpConnection>();
        private readonly List<Thread> m_Threads = new List<Thread>();
        private UACore m_Core;
        /// <summary>
        /// volatile so the receiving threads see Stop's change without a lock.
        /// </summary>
        private volatile bool m_Stopping;
        /// <summary>
        /// Both counters are updated with Interlocked because several receiving and sending threads
        /// change them at once.
        /// </summary>
        private long m_Received;
        private long m_Sent;

        public SipProcessor(SipServerSettings settings)
        {
            m_Settings = settings;
            foreach (ChannelSettings channel in settings.Channels.Where(c => c.Udp))
            {
                // The private address and port are used when set, otherwise the public ones.
                // Addresses must be IP literals, because IPAddress.Parse throws on anything else.
                IPAddress address = IPAddress.Parse(string.IsNullOrEmpty(channel.PrivateAddress) ? channel.PublicAddress : channel.PrivateAddress);
                int port = channel.PrivatePort > 0 ? channel.PrivatePort : channel.PublicPort;
                UdpClient socket = new UdpClient(new IPEndPoint(address, port));
                // A port of 0 lets the OS choose one, and that port is written back into the
                // channel. With both ports at 0 and the OS choosing 50123, PrivatePort and
                // PublicPort both become 50123.
                if (channel.PrivatePort == 0)
                    channel.PrivatePort = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
                if (channel.PublicPort == 0)
                    channel.PublicPort = channel.PrivatePort;
                m_Sockets.Add(new KeyValuePair<ChannelSettings, UdpClient>(channel, socket));
            }
            foreach (ChannelSettings channel in settings.Channels.Where(c => !c.Udp))
            {
                IPAddress address = IPAddress.Parse(string.IsNullOrEmpty(channel.PrivateAddress) ? channel.PublicAddress : channel.PrivateAddress);
                TcpListener listener = new TcpListener(address, channel.PrivatePort > 0 ? channel.PrivatePort : channel.PublicPort);
                // The listener is started here so LocalEndpoint already holds the real port for
                // the write-back below.
                listener.Start();
                if (channel.PrivatePort == 0)
                    channel.PrivatePort = ((IPEndPoint)listener.LocalEndpoint).Port;
                if (channel.PublicPort == 0)
                    channel.PublicPort = channel.PrivatePort;
                m_Listeners.Add(new KeyValuePair<ChannelSettings, TcpListener>(channel, listener));
            }
        }

        /// <summary>Starts receiving for the core.</summary>
        public void Start(UACore core)
        {
            // The core is set before any thread starts, so Dispatch never sees it as null.
            m_Core = core;
            foreach (KeyValuePair<ChannelSettings, UdpClient> pair in m_Sockets)
            {
                // The loop variable is copied for each pass so every thread's lambda captures its
                // own pair.
                KeyValuePair<ChannelSettings, UdpClient> p = pair;
                Thread t = new Thread(() => Receive(p.Key, p.Value)) { IsBackground = true, Name = "SIP receiver " + p.Key.PublicAddress + ":" + p.Key.PublicPort };
                m_Threads.Add(t);
                t.Start();
            }
            foreach (KeyValuePair<ChannelSettings, TcpListener> pair in m_Listeners)
            {
                KeyValuePair<ChannelSettings, TcpListener> p = pair;
                Thread t = new Thread(() => Accept(p.Key, p.Value)) { IsBackground = true, Name = "SIP TCP listener " + p.Key.PublicAddress + ":" + p.Key.PublicPort };
                m_Threads.Add(t);
                t.Start();
            }
        }

        public void Stop()
        {
            // The flag is set first so that the exceptions raised by closing the sockets are read
            // as shutdown, not retried.
            m_Stopping = true;
            foreach (KeyValuePair<ChannelSettings, UdpClient> pair in m_Sockets)
                pair.Value.Close();
            foreach (KeyValuePair<ChannelSettings, TcpListener> pair in m_Listeners)
                pair.Value.Stop();
            lock (m_Connections)
            {
                foreach (TcpConnection connection in m_Connections.Values)
                    connection.Client.Close();
                m_Connections.Clear();
            }
            foreach (Thread t in m_Threads)
                t.Join(2000);
        }

        private void Receive(ChannelSettings channel, UdpClient socket)
        {
            while (!m_Stopping)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = socket.Receive(ref from);
                }
                catch (SocketException)
                {
                    if (m_Stopping)
                        return;
                    // A socket error while running is skipped and receiving goes on.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Interlocked.Increment(ref m_Received);
                try
                {
                    // Errors from parsing or the core are logged and the loop continues, so one
                    // bad datagram does not stop the channel.
                    Dispatch(data, from, channel);
                }
                catch (Exception e)
                {
                    if (UACore.Monitoring != null)
                        UACore.Monitoring.Log(e, "SipProcessor");
                }
            }
        }

        /// <summary>An open TCP connection with a peer, and the channel it belongs to.</summary>
        private class TcpConnection
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public ChannelSettings Channel;
            public IPEndPoint Peer;
        }

        private void Accept(ChannelSettings channel, TcpListener listener)
        {
            while (!m_Stopping)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    if (m_Stopping)
                        return;
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                Open(client, channel);
            }
        }

        private TcpConnection Open(TcpClient client, ChannelSettings channel)
        {
            // The key is the socket's remote endpoint. A new connection from the same peer
            // replaces the older entry.
            TcpConnection connection = new TcpConnection { Client = client, Stream = client.GetStream(), Channel = channel, Peer = (IPEndPoint)client.Client.RemoteEndPoint };
            lock (m_Connections)
                m_Connections[connection.Peer.ToString()] = connection;
            new Thread(() => Read(connection)) { IsBackground = true, Name = "SIP TCP " + connection.Peer }.Start();
            return connection;
        }

        /// <summary>Reads the messages of a TCP connection: each is its headers, an empty line and Content-Length bytes.</summary>
        private void Read(TcpConnection connection)
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[8192];
            try
            {
                while (!m_Stopping)
                {
                    int read = connection.Stream.Read(chunk, 0, chunk.Length);
                    if (read <= 0)
                        break;
                    Interlocked.Increment(ref m_Received);
                    // Bytes build up across reads, and the inner loop takes out as many complete
                    // messages as the buffer holds. The counter counts reads, not messages.
                    buffer.AddRange(chunk.Take(read));
                    while (true)
                    {
                        byte[] all = buffer.ToArray();
                        string text = Encoding.UTF8.GetString(all);
                        // CR and LF bytes at the front, such as keep-alives between messages, are
                        // removed by their byte count before framing.
                        string trimmed = text.TrimStart('\r', '\n');
                        if (trimmed.Length < text.Length)
                        {
                            buffer.RemoveRange(0, Encoding.UTF8.GetByteCount(text.Substring(0, text.Length - trimmed.Length)));
                            continue;
                        }
                        int headEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                        if (headEnd < 0)
                            break;
                        // A message is its head bytes plus 4 plus the body length. The length
                        // comes from a Content-Length or short "l" header at the start of a line,
                        // in any case, and is 0 when there is none. For example, a 250-byte head
                        // with Content-Length 120 needs 374 bytes. With fewer, the loop waits for
                        // more data.
                        int headBytes = Encoding.UTF8.GetByteCount(text.Substring(0, headEnd)) + 4;
                        System.Text.RegularExpressions.Match length = System.Text.RegularExpressions.Regex.Match(text.Substring(0, headEnd), "^(content-length|l)\\s*:\\s*(\\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);
                        int total = headBytes + (length.Success ? int.Parse(length.Groups[2].Value) : 0);
                        if (all.Length < total)
                            break;
                        byte[] message = new byte[total];
                        Array.Copy(all, message, total);
                        // Only the bytes of this message are removed. Anything left stays in the
                        // buffer for the next one.
                        buffer.RemoveRange(0, total);
                        try
                        {
                            Dispatch(message, connection.Peer, connection.Channel);
                        }
                        catch (Exception e)
                        {
                            if (UACore.Monitoring != null)
                                UACore.Monitoring.Log(e, "SipProcessor");
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (m_Connections)
                {
                    TcpConnection current;
                    // The entry is removed only if it still points to this connection, so a newer
                    // connection from the same peer stays registered.
                    if (m_Connections.TryGetValue(connection.Peer.ToString(), out current) && current == connection)
                        m_Connections.Remove(connection.Peer.ToString());
                }
                connection.Client.Close();
            }
        }

        /// <summary>Sends over the connection with the peer, opening one when there is none.</summary>
        private void SendTcp(byte[] bytes, IPEndPoint target, ChannelSettings channel)
        {
            TcpConnection connection;
            lock (m_Connections)
                m_Connections.TryGetValue(target.ToString(), out connection);
            if (connection == null)
            {
                TcpClient client = new TcpClient(target.AddressFamily);
                client.Connect(target);
                // Open starts a reader, so replies arriving on this outgoing connection are
                // dispatched too. The connection is also stored under the target's text in case
                // the socket's remote endpoint is written differently.
                connection = Open(client, channel);
                lock (m_Connections)
                    m_Connections[target.ToString()] = connection;
            }
            lock (connection)
                connection.Stream.Write(bytes, 0, bytes.Length);
        }

        private void Dispatch(byte[] data, IPEndPoint from, ChannelSettings channel)
        {
            // Small payloads that are all whitespace, such as a bare CRLF CRLF keep-alive, are
            // dropped before parsing. Data that does not parse is dropped silently.
            if (data.Length <= 4 && Encoding.ASCII.GetString(data).Trim().Length == 0)
                return;
            SipMessage message = SipMessage.Parse(data, data.Length);
            if (message == null)
                return;
            message.RemoteEndPoint = from;
            message.Channel = channel;
            SipRequest request = message as SipRequest;
            if (request != null)
            {
                // Via[0] exists because Parse requires one. If the sent-by host differs from the
                // source address, received is set to the source address.
                ViaHeader via = request.SipHeaders.Via[0];
                string host = via.SentBy.Split(':')[0];
                if (host != from.Address.ToString())
                    via.Parameters.Received = from.Address.ToString();
                // An rport parameter that is present but empty is filled in with the source port.
                // Process later treats a null or empty rport as absent.
                if (via.Parameters.RPort == string.Empty)
                    via.Parameters.RPort = from.Port.ToString();
                m_Core.Process(request);
                return;
            }
            SipResponse response = (SipResponse)message;
            // A response goes to its matching client transaction. An unmatched 2xx goes to the
            // core, and any other unmatched response is dropped.
            SipClientTransaction transaction = m_Core.GetMatchingTransaction(response);
            if (transaction != null)
                transaction.Process(response);
            else if (response.Is2xx)
                m_Core.Process(response);
        }

        /// <summary>Sends the message to its peer: the request's target, or where the request answered came from.</summary>
        public void Process(SipMessage message)
        {
            // The target is the message's RemoteEndPoint. Failing that, a request resolves its
            // Request-URI.
            IPEndPoint target = message.RemoteEndPoint;
            SipRequest request = message as SipRequest;
            if (target == null && request != null)
                target = Resolve(request.RequestLine.URI);
            if (target == null)
            {
                SipResponse response = message as SipResponse;
                if (response != null && response.SipHeaders.Via.Count > 0)
                {
                    ViaHeader via = response.SipHeaders.Via[0];
                    string[] sentBy = via.SentBy.Split(':');
                    int port = via.Parameters.RPort != null && via.Parameters.RPort.Length > 0 ? int.Parse(via.Parameters.RPort) : sentBy.Length > 1 ? int.Parse(sentBy[1]) : 5060;
                    target = new IPEndPoint(IPAddress.Parse(via.Parameters.Received ?? sentBy[0]), port);
                }
            }
            if (target == null)
                throw new InvalidOperationException("No destination for " + message.GetType().Name);
            // The target is stored on the message so a resend goes to the same place.
            message.RemoteEndPoint = target;
            // The channel sets the transport. Without a channel, the top Via's transport decides,
            // and with no Via at all the message goes over UDP.
            bool tcp = message.Channel != null ? !message.Channel.Udp : message.SipHeaders.Via.Count > 0 && !message.SipHeaders.Via[0].Udp;
            if (tcp)
            {
                // Without a channel, the first TCP listener's channel is used. That is null when
                // no TCP channels exist.
                ChannelSettings channel = message.Channel ?? m_Listeners.Select(p => p.Key).FirstOrDefault();
                SendTcp(message.ToBytes(), target, channel);
                Interlocked.Increment(ref m_Sent);
                return;
            }
            UdpClient socket = SocketFor(message.Channel, target);
            if (socket == null)
                throw new InvalidOperationException("No UDP channel to send to " + target);
            byte[] bytes = message.ToBytes();
            socket.Send(bytes, bytes.Length, target);
            Interlocked.Increment(ref m_Sent);
        }

        private UdpClient SocketFor(ChannelSettings channel, IPEndPoint target)
        {
            foreach (KeyValuePair<ChannelSettings, UdpClient> pair in m_Sockets)
                if (pair.Key == channel)
                    return pair.Value;
            // A channel with no matching socket falls back to the socket whose public address is
            // nearest the target by IpDistance. With no UDP sockets, the default pair yields null
            // and Process throws.
            KeyValuePair<ChannelSettings, UdpClient> best = m_Sockets.OrderBy(p => SipServerSettings.IpDistance(p.Key.PublicAddress, target.Address)).FirstOrDefault();
            return best.Value;
        }

        /// <summary>The address and port a SIP URI points at (5060 when it names none).</summary>
        public static IPEndPoint Resolve(SipURI uri)
        {
            if (uri == null || !uri.IsValid)
                return null;
            IPAddress address;
            if (!IPAddress.TryParse(uri.Host, out address))
            {
                try
                {
                    // A host that is not an IP literal is resolved through DNS, and the first IPv4
                    // address is taken. A lookup failure or no IPv4 result gives null.
                    address = Dns.GetHostAddresses(uri.Host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                }
                catch (SocketException)
                {
                    address = null;
                }
            }
            // The URI's own port is used if present, otherwise 5061 when Secure is set and 5060
            // when not.
            return address == null ? null : new IPEndPoint(address, uri.Port > 0 ? uri.Port : (uri.Secure ? 5061 : 5060));
        }

        public string TraceInfo
        {
            get
            {
                // Builds an HTML table with one row per channel, UDP channels first. The counters
                // are totals for the whole processor, so every row shows the same numbers.
                StringBuilder sb = new StringBuilder("<TABLE><TR><TH>Channel</TH><TH>Received</TH><TH>Sent</TH></TR>");
                foreach (ChannelSettings channel in m_Sockets.Select(p => p.Key).Concat(m_Listeners.Select(p => p.Key)))
                    sb.AppendFormat("<TR><TD>{0} {1}:{2}</TD><TD>{3}</TD><TD>{4}</TD></TR>", channel.Udp ? "udp" : "tcp", channel.PublicAddress, channel.PublicPort, Interlocked.Read(ref m_Received), Interlocked.Read(ref m_Sent));
                return sb.Append("</TABLE>").ToString();
            }
        }
    }
}
