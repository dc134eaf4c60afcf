/*
 * Checks the Belnolia.Client library piece by piece on loopback, without a real server. DnsQuery
 * is tested against a one-shot UDP responder, and HttpLink with ResponseData against a small
 * HttpListener service that records every request. The collections, client state and chat-line
 * types are tested directly in memory. AnswerOnce echoes the query back as a response with answer
 * records appended, so one call both feeds records to the client and captures the exact bytes it
 * sent. Service finds a free port with a probe listener, then answers on a background loop until
 * disposed. Collections and state are checked through the change notifications they raise.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Belnolia.Client;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The agent desktop's non-UI library (Belnolia.Client): DNS lookups, the web-service link and
    /// its replies, contacts, agent state, chat lines and supervision lists.
    /// </summary>
    public class ClientTests
    {
        // ---- DNS (026 Dns.cs through DnsQuery) ----

        /// <summary>
        /// A one-question DNS server on 127.0.0.1 that answers with the given records (each an
        /// owner pointer to the question name, then type, class IN, TTL 60 and the data).
        /// </summary>
        private static Task<byte[]> AnswerOnce(UdpClient server, params Tuple<ushort, byte[]>[] answers)
        {
            // Runs on the thread pool so the test thread can call Lookup, which sends the query
            // this task is blocked waiting for in Receive.
            return Task.Run(() =>
            {
                IPEndPoint client = null;
                byte[] question = server.Receive(ref client);
                // Echoing the query keeps its ID and question section. Only the header flags and
                // the answer count need changing to make a response.
                var reply = new List<byte>(question);
                // In DNS header byte 2, 0x81 sets the response bit and recursion desired. In byte
                // 3, 0x80 sets recursion available with response code 0.
                reply[2] = 0x81; reply[3] = 0x80;
                // Bytes 6 and 7 are the answer count. Only the low byte is set, so a reply holds
                // at most 255 records.
                reply[6] = 0; reply[7] = (byte)answers.Length;
                foreach (var answer in answers)
                {
                    // 0xC0 0x0C points to offset 12, where the question name starts after the
                    // fixed 12-byte header. Then come the type (low byte only), class 1 (IN), TTL
                    // 60 and a one-byte data length.
                    reply.AddRange(new byte[] { 0xC0, 0x0C, 0, (byte)answer.Item1, 0, 1, 0, 0, 0, 60, 0, (byte)answer.Item2.Length });
                    reply.AddRange(answer.Item2);
                }
                server.Send(reply.ToArray(), reply.Count, client);
                // The query bytes are returned so tests can inspect what the client sent.
                return question;
            });
        }

        /// <summary>
        /// Encodes a DNS name as labels: a length byte and the ASCII text per label, then a
        /// terminating zero. For example, "sip.example.test" becomes 3 sip 7 example 4 test 0.
        /// </summary>
        private static byte[] Name(string name)
        {
            var bytes = new List<byte>();
            foreach (string label in name.Split('.'))
            {
                bytes.Add((byte)label.Length);
                bytes.AddRange(Encoding.ASCII.GetBytes(label));
            }
            bytes.Add(0);
            return bytes.ToArray();
        }

        [Fact]
        public void DnsLookupReadsSrvAndARecordsFromTheServer()
        {
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var endPoint = (IPEndPoint)server.Client.LocalEndPoint;
                // SRV data is priority 0,10, weight 0,20, then port 0x13C4 = 5060, then the
                // uncompressed target name.
                var srvData = new byte[] { 0, 10, 0, 20, 0x13, 0xC4 }.Concat(Name("sip.example.test")).ToArray();
                // Type 33 is SRV.
                var asked = AnswerOnce(server, Tuple.Create((ushort)33, srvData));
                var srv = DnsQuery.Lookup(endPoint, "_sip._udp.example.test", DnsRecordType.SRV, 5000).Cast<DnsSRV>().Single();
                Assert.Equal(10, srv.Priority);
                Assert.Equal(20, srv.Weigth);
                Assert.Equal(5060, srv.Port);
                Assert.Equal("sip.example.test", srv.Server);
                Assert.Equal("_sip._udp.example.test", srv.Name);
                // Standard query with recursion desired: QR clear, opcode 0, RD set.
                Assert.Equal(0x01, asked.Result[2]);

                // The same socket answers a second query, this time with two A records (type 1) of
                // four address bytes each.
                asked = AnswerOnce(server, Tuple.Create((ushort)1, new byte[] { 10, 1, 2, 3 }), Tuple.Create((ushort)1, new byte[] { 10, 1, 2, 4 }));
                var a = DnsQuery.Lookup(endPoint, srv.Server, DnsRecordType.A, 5000).Cast<DnsA>().Select(r => r.Address.ToString());
                Assert.Equal(new[] { "10.1.2.3", "10.1.2.4" }, a);
            }
        }

        [Fact]
        public void DnsRootNameIsOneZeroByte()
        {
            using (var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Type 2 is NS; its data is just the server name.
                var asked = AnswerOnce(server, Tuple.Create((ushort)2, Name("a.root.test")));
                var ns = DnsQuery.Lookup((IPEndPoint)server.Client.LocalEndPoint, ".", DnsRecordType.NS, 5000).Cast<DnsNS>().Single();
                Assert.Equal("a.root.test", ns.Server);
                // Header, the root name as a single zero byte, type and class.
                Assert.Equal(12 + 1 + 4, asked.Result.Length);
            }
        }

        [Fact]
        public void DnsHeaderPutsTheOpcodeBelowTheResponseBit()
        {
            // The Status opcode, 2, is shifted into bits 3 to 6 of byte 2, giving 0x10. The
            // response bit 0x80 stays clear for a request.
            var header = new DnsHeader(0x1234, DnsOpcode.Status, false);
            var buffer = new byte[12];
            int offset = 0;
            header.ToBuffer(buffer, ref offset);
            Assert.Equal(0x10, buffer[2]);
            Assert.True(header.IsRequest);
            Assert.True(header.IsStatus);
            Assert.False(header.IsInverted);

            offset = 0;
            new DnsHeader(1, DnsOpcode.InverseQuery, false).ToBuffer(buffer, ref offset);
            offset = 0;
            // InverseQuery written and then read back through the parsing constructor must report
            // IsInverted.
            Assert.True(new DnsHeader(buffer, ref offset).IsInverted);
        }

        // ---- the web-service link, ResponseData and agent monitoring ----

        /// <summary>
        /// A web service on 127.0.0.1 that answers each request with the handler's status and text
        /// and records the request lines and bodies.
        /// </summary>
        private sealed class Service : IDisposable
        {
            private readonly HttpListener m_Listener = new HttpListener();
            /// <summary>
            /// Each entry has the form query|Authorization header|body. It is locked on every add
            /// because the background loop writes it.
            /// </summary>
            public readonly List<string> Requests = new List<string>();
            public Uri Uri;

            public Service(Func<string, string, Tuple<int, string>> handler)
            {
                // Binding to port 0 lets the system pick a free port. The probe is then stopped so
                // the HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Uri = new Uri("http://127.0.0.1:" + port + "/client/");
                m_Listener.Prefixes.Add(Uri.ToString());
                m_Listener.Start();
                Task.Run(() =>
                {
                    while (m_Listener.IsListening)
                    {
                        HttpListenerContext context;
                        // GetContext throws once Dispose closes the listener, which ends the loop.
                        try { context = m_Listener.GetContext(); }
                        catch { return; }
                        // The body is read before the handler runs, so the handler gets both the
                        // query and the body.
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        lock (Requests)
                            Requests.Add(context.Request.Url.Query + "|" + context.Request.Headers["Authorization"] + "|" + body);
                        var reply = handler(context.Request.Url.Query, body);
                        context.Response.StatusCode = reply.Item1;
                        byte[] bytes = Encoding.UTF8.GetBytes(reply.Item2);
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose()
            {
                m_Listener.Close();
            }
        }

        [Fact]
        public void ResponseDataParsesTheServiceReply()
        {
            // The reply mixes CRLF and LF endings and has percent-encoded single bytes, a value
            // containing '=' and a key with no '='.
            using (var service = new Service((query, body) => Tuple.Create(200, "name=J%E9r%F4me\r\nurl=a=b\nflag\r\n")))
            using (var link = new HttpLink(service.Uri) { AuthenticationToken = "tok" })
            {
                // BuildRequest's first argument becomes the query, and the token becomes a Bearer
                // Authorization header.
                var data = link.GetResponseData(link.BuildRequest("~getinfo&fmt=uri", null, null));
                Assert.True(data.Valid);
                // Keys come back sorted. A line is split at its first '=' only, so url keeps
                // "a=b", and the bare key flag maps to null.
                Assert.Equal(new[] { "flag", "name", "url" }, data.Keys);
                Assert.Equal("a=b", data["url"]);
                Assert.Null(data["flag"]);
                // ToString writes the valueless key first, followed by Environment.NewLine, then
                // each key=value line with the decoded value ending in \n.
                Assert.Equal("flag" + Environment.NewLine + "name=J\u00e9r\u00f4me\nurl=a=b\n", data.ToString());
                Assert.Equal("?~getinfo&fmt=uri|Bearer tok|", service.Requests.Single());
            }
        }

        [Fact]
        public void ResponseDataForRefusalsAndErrors()
        {
            // The lambda captures status, so setting it changes the service's next reply.
            int status = 403;
            using (var service = new Service((query, body) => Tuple.Create(status, "error=x")))
            using (var link = new HttpLink(service.Uri))
            {
                // A 403 reply is expected to give the shared ResponseData.Forbidden instance
                // itself.
                Assert.Same(ResponseData.Forbidden, link.GetResponseData(link.BuildRequest("~getinfo", null, null)));
                status = 500;
                var data = link.GetResponseData(link.BuildRequest("~getinfo", null, null));
                Assert.False(data.Valid);
                // A 500 reply is not valid but keeps its status code and parsed fields.
                Assert.Equal(500, data.StatusCode);
                Assert.Equal("x", data["error"]);
            }
            // A 204 with empty text is still valid.
            Assert.True(new ResponseData(204, "").Valid);
        }

        [Fact]
        public void AgentPrivateInfoIsSentEscapedAndReadBack()
        {
            // getinfo replies with a fixed note that uses both %E9 and %u20AC escapes. Any other
            // request gets an empty reply.
            using (var service = new Service((query, body) => Tuple.Create(200, query.StartsWith("?~getinfo") ? "note=caf%E9%20%u20AC" : "")))
            using (var link = new HttpLink(service.Uri))
            {
                var agent = new AgentRealtimeState(link, "agent1");
                // The value sent includes CR LF. The value read back comes from the fixed reply,
                // so it lacks the "\r\nx".
                agent.SetPrivateInfo("note", "caf\u00e9 \u20ac\r\nx");
                Assert.Equal("caf\u00e9 \u20ac", agent.GetPrivateInfo("note"));
                // The setinfo body puts 7, the agent id, the key and the escaped value on separate
                // CRLF lines. é becomes %E9, € becomes %u20AC and CR LF becomes %0D%0A. The
                // Authorization part is empty because no token was set.
                Assert.Equal("?~setinfo&fmt=uri||7\r\nagent1\r\nnote\r\ncaf%E9%20%u20AC%0D%0Ax", service.Requests[0]);
                // getinfo sends the same lines without a value.
                Assert.Equal("?~getinfo&fmt=uri||7\r\nagent1\r\nnote", service.Requests[1]);
            }
        }

        [Fact]
        public void AgentPrivateInfoIsNullWhenTheReplyLacksIt()
        {
            using (var service = new Service((query, body) => Tuple.Create(200, "other=1")))
            using (var link = new HttpLink(service.Uri))
                Assert.Null(new AgentRealtimeState(link, "agent1").GetPrivateInfo("note"));
        }

        [Fact]
        public void SupervisionListsAreKeyedByTheirIds()
        {
            var activities = new ActivitySupervisionCollection();
            activities.Add(new ActivitySupervision("c1") { Description = "Campaign" });
            var agents = new AgentRealtimeStateCollection();
            agents.Add(new AgentRealtimeState(null, "a1") { Account = "alice" });
            Assert.Equal("Campaign", activities["c1"].Description);
            Assert.Equal("alice", agents["a1"].Account);
            // A second agent with id a1 is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => agents.Add(new AgentRealtimeState(null, "a1")));
        }

        // ---- contacts, agent state and chat lines ----

        [Fact]
        public void ContactsListTracksContactsAndTheActiveOne()
        {
            using (var link = new HttpLink(new Uri("http://127.0.0.1:1/client/")))
            {
                var contacts = link.Contacts;
                var changes = new List<string>();
                contacts.CollectionChanged += (s, e) => changes.Add(e.Action.ToString());
                contacts.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
                var call = new ContactInfo("c1");
                var mail = new ContactInfo("c2");
                contacts.Add(call);
                // Inserting at the front raises Add and Count just as appending does.
                contacts.Insert(0, mail);
                contacts.ActiveContactId = "c1";
                Assert.Same(call, contacts.ActiveContact);
                Assert.Same(mail, contacts["c2"]);
                Assert.Null(contacts["c3"]);
                // Setting the active contact on the list is also reflected in the link's
                // ActiveContactId.
                Assert.Equal("c1", link.ActiveContactId);
                // Setting the same id again raises no notifications, as the expected list shows.
                contacts.ActiveContactId = "c1";
                contacts.Remove(call);
                // Removing the active contact clears it and raises ActiveContactId and
                // ActiveContact after Remove and Count. Setting it to null afterwards raises
                // nothing more and leaves the link's id as "".
                Assert.Null(contacts.ActiveContact);
                contacts.ActiveContact = null;
                Assert.Equal("", link.ActiveContactId);
                Assert.Equal(new[] { "Add", "Count", "Add", "Count", "ActiveContactId", "ActiveContact", "Remove", "Count", "ActiveContactId", "ActiveContact" }, changes);
            }
        }

        [Fact]
        public void ClientStateAnnouncesOnlyChangedFieldsAndAnswersMediaState()
        {
            using (var link = new HttpLink(new Uri("http://127.0.0.1:1/client/")))
            {
                var state = link.State;
                var start = DateTime.Now.AddSeconds(-5);
                // This first call, made before subscribing, sets the baseline. The second call
                // differs only in the pause code, so only LastAgentPauseCode is announced.
                state.SetLastAgentState(default(AgentsStateCode), "Paused", start, "p1", "Lunch");
                var changes = new List<string>();
                state.PropertyChanged += (s, e) => changes.Add(e.PropertyName);
                state.SetLastAgentState(default(AgentsStateCode), "Paused", start, "p2", "Lunch");
                Assert.Equal(new[] { "LastAgentPauseCode" }, changes);
                // Calling the timer callback directly refreshes the elapsed text. A start 5
                // seconds back reads as "00:00:0" followed by a digit.
                state.TimerCallbackHandler(null);
                Assert.StartsWith("00:00:0", state.LastAgentStateElapsed);

                // "Voice, Chat" parses as a flag combination and is not available, while the zero
                // value is.
                Assert.False(Media(state, "Voice, Chat").Available);
                Assert.True(Media(state, "0").Available);
            }
        }

        /// <summary>
        /// Reads ClientState[mediaType]. ZalriRex.MediaType is reached through the indexer's own
        /// parameter type, as the server framework declares an enum of the same name.
        /// </summary>
        private static ClientState.ClientMediaState Media(ClientState state, string media)
        {
            // "Item" is the name C# gives the indexer property.
            var indexer = typeof(ClientState).GetProperty("Item");
            var type = indexer.GetIndexParameters()[0].ParameterType;
            return (ClientState.ClientMediaState)indexer.GetValue(state, new[] { Enum.Parse(type, media) });
        }

        [Fact]
        public void ChatLineSplitsItsTypeIntoEventAndDirection()
        {
            // 0x0105 means low byte 5, the event type, and high byte 0x01, read as FromMe. The
            // test also expects IsLast to be true for this value.
            var line = new ChatLine { LineType = 0x0105, Message = "hello" };
            Assert.Equal(5, (int)line.EventType);
            Assert.True(line.FromMe);
            Assert.False(line.FromAgent);
            Assert.True(line.IsLast);
            // High byte 0x16 sets the bits read as FromAgent (2), ToMe (4) and FromBot (16). The
            // low byte 3 is the event type.
            line.LineType = (2 | 4 | 16) << 8 | 3;
            Assert.True(line.FromAgent && line.ToMe && line.FromBot);
            Assert.False(line.FromMe || line.ToAgent || line.FromAssistant);
            Assert.Equal(3, (int)line.EventType);
        }
    }
}
