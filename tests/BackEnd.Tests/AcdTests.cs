/*
 * Runs the ACD end to end on a real MainDispatcher and an AdminAccess read from a per-test JSON
 * file, and observes it only through a DispatcherClient. Watch registers handlers on a fixed set
 * of triggers, and each handler appends a "name id data" string to the shared seen list. Seen
 * polls that list with a timeout, so assertions about offers or warnings wait for them instead of
 * expecting them at once. Start must run before any item is queued, because it writes the data
 * file and builds the ACD. Dispose stops that ACD and deletes the file.
 */
using Belnolia.Api;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;
using ZalriRex;
using ZalriRex.ACD;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Server;
using ZalriRex.Dispatcher;

namespace BackEnd.Tests
{
    /// <summary>
    /// The ACD as the dispatcher drives it: agents, queue items and admin data come in through the
    /// dispatcher and AdminAccess; offers go out as item data and triggers. Trigger and data names
    /// are the ACD's hidden strings, i.e. their opaque keys ("NB.n").
    /// </summary>
    public class AcdTests : IDisposable
    {
        /// <summary>
        /// Admin data in which queue Q1 is linked to team T1 through QueueTeam L1, and agent A1
        /// (account alice) belongs to T1 through AgentTeam L2. That chain is what lets an item
        /// queued on Q1 reach A1.
        /// </summary>
        const string Sales = "{\"Queue\":{\"Q1\":{\"Id\":\"Q1\",\"Description\":\"Sales\",\"Type\":\"Voice\"}},"
            + "\"Team\":{\"T1\":{\"Id\":\"T1\",\"Description\":\"Sellers\"}},"
            + "\"QueueTeam\":{\"L1\":{\"Queue\":{\"Id\":\"Q1\"},\"Team\":{\"Id\":\"T1\"}}},"
            + "\"Agent\":{\"A1\":{\"Id\":\"A1\",\"Account\":\"alice\"}},"
            + "\"AgentTeam\":{\"L2\":{\"Agent\":{\"Id\":\"A1\"},\"Team\":{\"Id\":\"T1\"}}}}";

        /// <summary>
        /// Gives the admin API a caller without real credentials: the bearer token "t" reads as
        /// user jane, and any other token reads as nobody. Authenticate always returns null and the
        /// challenge status is always 401.
        /// </summary>
        class TokenProvider : IAuthenticationProvider
        {
            public IUserCredentials Authenticate(IHttpRequest request) { return null; }
            public int RequestAuthentication(IHttpRequest request) { return 401; }
            public string SignAuthentication(IUserCredentials user) { return "t"; }
            public string ReadIdentity(string token) { return token == "t" ? "jane" : null; }
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own data file named
        /// from a fresh Guid, and tests never share admin data.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), "acd-admin-" + Guid.NewGuid().ToString("N") + ".json");
        readonly MainDispatcher dispatcher = new MainDispatcher();
        DispatcherClient client;
        /// <summary>
        /// Written from dispatcher callbacks and read by Seen on the test thread, so both sides
        /// lock it.
        /// </summary>
        readonly List<string> seen = new List<string>();
        AdminAccess admin;
        ACD acd;

        public AcdTests()
        {
            // Watches the test's own dispatcher; the hosted-server test calls Watch again, which
            // replaces client with one on the server's dispatcher.
            Watch(dispatcher);
        }

        // Plays the items' owners and the agents' desktops.
        void Watch(IDispatcher on)
        {
            client = new DispatcherClient(on, DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Cache);
            // "offer" is registered because the hosted-server test names it as the offer trigger
            // in the queue's attributes. The service warning trigger is registered for the licence
            // test.
            foreach (string trigger in new[] { "NB.532", "offer", "NB.2533", DispatcherExtensions.ServiceWarningTrigger })
                client.RegisterTriggerTarget(trigger, (type, id, name, data) =>
                {
                    // The record is the trigger name, the item id, and then either the first
                    // element of an object array or the data itself. For example, data [true] on
                    // A1 under NB.2533 gives "NB.2533 A1 True", because a bool concatenates as
                    // "True".
                    lock (seen)
                        seen.Add(name + " " + id + " " + (data is object[] ? ((object[])data)[0] : data));
                });
        }

        public void Dispose()
        {
            // Only tests that called Start have an ACD to stop here; the hosted-server test stops
            // its server in its own finally block.
            if (acd != null)
                acd.Stop(2000);
            if (File.Exists(file))
                File.Delete(file);
        }

        void Start(string data)
        {
            // The file is written before AdminAccess is built, because AdminAccess is pointed at
            // it through the dataFile setting.
            File.WriteAllText(file, data);
            admin = new AdminAccess(new NameValueCollection { { "dataFile", file } });
            acd = new ACD("acd", admin, dispatcher, false, true, false, null, new NameValueCollection());
        }

        void Queue(string itemId, string queueId, string attributes = null)
        {
            // The three values (queue id, voice media, optional attributes) are set in one call
            // before the trigger is fired, so they are already on the item when the trigger
            // arrives.
            client.SetItemData(DispatcherItemTypes.Queue, itemId, new[] { "NB.2649", "NB.2820", "NB.2777" }, new object[] { queueId, MediaType.Voice, attributes });
            client.TriggerItem(DispatcherItemTypes.Queue, itemId, "NB.17158", null);
        }

        void Available(string agentId)
        {
            // Makes the agent available by triggering NB.17285 on its user item with a single true
            // argument.
            client.TriggerItem(DispatcherItemTypes.User, agentId, "NB.17285", new object[] { true });
        }

        /// <summary>
        /// Polls every 20 ms until the timeout. Because the loop is a do-while, Seen(x, 0) still
        /// checks once, which asks whether x has already arrived without waiting.
        /// </summary>
        bool Seen(string what, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            do
            {
                lock (seen)
                    if (seen.Contains(what))
                        return true;
                Thread.Sleep(20);
            } while (watch.ElapsedMilliseconds < milliseconds);
            return false;
        }

        [Fact]
        public void AnAgentLoggingOnGetsItsQueueInformation()
        {
            Start(Sales);
            // Triggers NB.17049 on A1's user item, then waits up to 5 s for the ACD to set the
            // NB.12321 data on that item.
            client.TriggerItem(DispatcherItemTypes.User, "A1", "NB.17049", "NB.1976");

            var watch = Stopwatch.StartNew();
            while (client.GetItemData(DispatcherItemTypes.User, "A1", "NB.12321") == null && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            Assert.NotNull(client.GetItemData(DispatcherItemTypes.User, "A1", "NB.12321"));
        }

        [Fact]
        public void AWaitingItemIsOfferedToTheAvailableAgentOfItsQueuesTeam()
        {
            // The ACD as the server builds it from a settings file, on the domain's admin data and dispatcher.
            File.WriteAllText(file, Sales);
            int port;
            // WriteSettings writes a server settings file that declares one ACD application on the
            // shared data file and returns the port through out. The ACD is then created by the
            // server, not by Start.
            string path = ApplicationServerTests.WriteSettings("<application id=\"acd\" type=\"ZalriRex.ACD.AcdApplication, ZalriRex.ACD\"/>", out port,
                file);
            var server = new HostedServer(ServerSettings.Load(path), new NullMonitoring());
            // Rewatching replaces client, so Available and Queue below go to the server's
            // dispatcher, which is the one its ACD listens on.
            Watch(server.Dispatcher);
            try
            {
                server.Load();
                server.Start();
                Available("A1");
                // The attributes name "offer" as the trigger to fire, which is why the expected
                // record begins with "offer" and not with NB.532.
                Queue("I1", "Q1", "NB.426=offer;NB.475=User");

                Assert.True(Seen("offer A1 I1"));
                // Once offered, the queue item carries the chosen agent under NB.17433 and the
                // agent's team under NB.17448.
                Assert.Equal("A1", client.GetItemData(DispatcherItemTypes.Queue, "I1", "NB.17433"));
                Assert.Equal("T1", client.GetItemData(DispatcherItemTypes.Queue, "I1", "NB.17448"));
            }
            finally
            {
                // The server and its settings file are cleaned up even when an assertion fails;
                // Dispose deletes the data file.
                server.Stop();
                File.Delete(path);
            }
        }

        [Fact]
        public void AnItemQueuedAgainKeepsTheWaitSinceItsEnqueueTime()
        {
            Start(Sales);
            // NB.3092 is set to 30 seconds ago before the item is queued. The ACD must then count
            // the wait from that time, not from now.
            client.SetItemData(DispatcherItemTypes.Queue, "I1", "NB.3092", DateTime.Now.AddSeconds(-30));
            Queue("I1", "Q1");

            var watch = Stopwatch.StartNew();
            while (client.GetItemData(DispatcherItemTypes.Queue, "I1", "NB.5433") == null && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            // The wait must fall between 29 and 40 s. For example, a value set 30 s back plus up
            // to a few seconds of start-up and polling lands inside that window.
            Assert.InRange(DateTime.Now.Subtract((DateTime)client.GetItemData(DispatcherItemTypes.Queue, "I1", "NB.5433")).TotalSeconds, 29, 40);
        }

        [Fact]
        public void ARaisedPriorityIsOfferedFirst()
        {
            Start(Sales);
            Queue("I1", "Q1");
            Queue("I2", "Q1");
            // Both items wait in Q1 before any agent is free. Triggering NB.17196 with 5 on I2
            // raises its priority, so when A1 becomes available the first offer must be I2.
            client.TriggerItem(DispatcherItemTypes.Queue, "I2", "NB.17196", 5);
            Available("A1");

            Assert.True(Seen("NB.532 I2 A1"));
            // A zero timeout checks only whether I1 has already been offered to A1 at the moment
            // I2's offer is seen.
            Assert.False(Seen("NB.532 I1 A1", 0));
        }

        [Fact]
        public void AMediaMadeUnavailableTakesTheAgentOutOfDistribution()
        {
            Start(Sales);
            // The ACD must echo each availability change as NB.2533 on A1, True and then False.
            DispatcherExtensions.SetAgentAvailable(client, "A1", new AgentMediaAvailability(MediaType.Voice, false, true, 1));
            Assert.True(Seen("NB.2533 A1 True"));

            DispatcherExtensions.SetAgentAvailable(client, "A1", new AgentMediaAvailability(MediaType.Voice, false, false, 0));
            Assert.True(Seen("NB.2533 A1 False"));
            Queue("I1", "Q1");
            // While the voice media is unavailable, the item stays unoffered for 2.5 s. Making A1
            // available again is then enough for the offer to follow.
            Assert.False(Seen("NB.532 I1 A1", 2500));

            Available("A1");
            Assert.True(Seen("NB.532 I1 A1"));
        }

        [Fact]
        public void QueuesAndTeamsAddedToTheAdminDataAreDistributedToAndDeletedQueuesNot()
        {
            // The data holds only agent A1. The queue and the team are created through the admin
            // HTTP API, which shares this AdminAccess through the domain, so the ACD has to pick
            // up changes it did not load at start.
            Start("{\"Agent\":{\"A1\":{\"Id\":\"A1\",\"Account\":\"alice\"}}}");
            var domain = new ApplicationDomain("acme");
            domain["AdminAccess"] = admin;
            var application = new ApiApplication(domain, new HttpDomainSettings(domain) { AuthenticationProvider = new TokenProvider() });
            application.Load("admin", new HttpApplicationSettings("admin", domain));
            application.Start();
            try
            {
                // The client calls the application's handler in process, and disposeHandler is
                // false so the handler outlives it; the host in BaseAddress only forms request
                // URIs.
                using (var http = new HttpClient(application.Handler, false) { BaseAddress = new Uri("http://127.0.0.1/admin/") })
                {
                    http.DefaultRequestHeaders.Add("Authorization", "Bearer t");
                    // Every request, including PUT and DELETE, carries the same JSON body with a
                    // Description.
                    Func<string, string, HttpResponseMessage> send = (method, path) =>
                        http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path) { Content = new StringContent("{\"Description\":\"d\"}", Encoding.UTF8, "application/json") }).Result;
                    string queueId = Newtonsoft.Json.Linq.JObject.Parse(send("POST", "queues").Content.ReadAsStringAsync().Result).Value<string>("Id");
                    string teamId = Newtonsoft.Json.Linq.JObject.Parse(send("POST", "teams").Content.ReadAsStringAsync().Result).Value<string>("Id");
                    Assert.Equal(HttpStatusCode.Created, send("PUT", "queues/" + queueId + "/teams/" + teamId).StatusCode);
                    Assert.Equal(HttpStatusCode.Created, send("PUT", "teams/" + teamId + "/agents/A1").StatusCode);

                    Available("A1");
                    Queue("I1", queueId);
                    Assert.True(Seen("NB.532 I1 A1"));

                    // A deleted queue takes no more items: they get no queue counts.
                    string otherId = Newtonsoft.Json.Linq.JObject.Parse(send("POST", "queues").Content.ReadAsStringAsync().Result).Value<string>("Id");
                    // The second queue is deleted before any item is queued on it. An item sent to
                    // a deleted queue must then get no NB.3250 data.
                    Assert.Equal(HttpStatusCode.NoContent, send("DELETE", "queues/" + otherId).StatusCode);
                    Queue("I2", otherId);
                    Assert.Null(client.GetItemData(DispatcherItemTypes.Queue, "I2", "NB.3250"));
                }
            }
            finally
            {
                // Unloading in finally shuts down the admin API even when an assertion fails.
                application.Unload();
            }
        }

        [Fact]
        public void WithoutALicenceOnlyTheAgentsAnUnlicensedInstallGetsAreDistributedTo()
        {
            // Three agents but no teams. The point of the test is which agents an unlicensed
            // install lets the ACD distribute to, not how they are routed.
            Start("{\"Queue\":{\"Q1\":{\"Id\":\"Q1\"}},\"Agent\":{\"A1\":{\"Id\":\"A1\"},\"A2\":{\"Id\":\"A2\"},\"A3\":{\"Id\":\"A3\"}}}");
            // The licence is read on the first pass before it distributes, which gives the item its place.
            Queue("I0", "Q1");
            var watch = Stopwatch.StartNew();
            // Waits until I0 has NB.17494 data, which shows that a pass has run, before any agent
            // becomes available.
            while (client.GetItemData(DispatcherItemTypes.Queue, "I0", "NB.17494") == null && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            foreach (string agent in new[] { "A1", "A2", "A3" })
                Available(agent);

            // A3 must get the service warning with data NB.3645, and A1 must not have it when A3's
            // arrives, so the warning falls on agents made available after A1.
            Assert.True(Seen(DispatcherExtensions.ServiceWarningTrigger + " NB.3645 A3"));
            Assert.False(Seen(DispatcherExtensions.ServiceWarningTrigger + " NB.3645 A1", 0));
        }
    }
}
