/*
 * Runs a hosted server with the statistics application and exercises its supervisor directly. The
 * constructor writes a contact-centre admin file and a settings file, loads and starts the server,
 * and takes the admin access, the supervisor and a dispatcher client from it. Tests feed events to
 * ProcessEvent, change the admin store, call Publish, and read results both from the supervisor's
 * collections and through the client. Dispose stops the server and the admin access and deletes
 * the files and the state folder, so each test begins from the same admin data.
 */
using System;
using System.IO;
using Xunit;
using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Server;
using ZalriRex.Data;
using ZalriRex.Dispatcher;
using ZalriRex.Statistics;

namespace BackEnd.Tests
{
    /// <summary>
    /// The supervision state machine as the dispatcher drives it: the admin data comes from AdminAccess,
    /// the events through ProcessEvent, and what it tells the supervisors goes out as dispatcher items.
    /// </summary>
    public class StatisticsTests : IDisposable
    {
        /// <summary>
        /// One queue, team, campaign, inbound activity and agent. The link records L1 and L2 tie
        /// the queue and the agent to the team, and the activity's CampaignId and QueueId tie it to
        /// C1 and Q1.
        /// </summary>
        const string Centre = "{\"Queue\":{\"Q1\":{\"Id\":\"Q1\",\"Description\":\"Sales\",\"Type\":\"Voice\",\"GroupKey\":\"G1\"}},"
            + "\"Team\":{\"T1\":{\"Id\":\"T1\",\"Description\":\"Sellers\"}},"
            + "\"QueueTeam\":{\"L1\":{\"Queue\":{\"Id\":\"Q1\"},\"Team\":{\"Id\":\"T1\"}}},"
            + "\"Campaign\":{\"C1\":{\"Id\":\"C1\",\"Description\":\"Spring\"}},"
            + "\"InboundActivity\":{\"IN1\":{\"Id\":\"IN1\",\"Description\":\"Hotline\",\"Type\":\"Voice\",\"CampaignId\":\"C1\",\"QueueId\":\"Q1\"}},"
            + "\"Agent\":{\"A1\":{\"Id\":\"A1\",\"Account\":\"alice\"}},"
            + "\"AgentTeam\":{\"L2\":{\"Agent\":{\"Id\":\"A1\"},\"Team\":{\"Id\":\"T1\"}}}}";

        /// <summary>
        /// GUID-based names keep repeated or parallel runs from sharing files.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), "stats-admin-" + Guid.NewGuid().ToString("N") + ".json");
        readonly string folder = Path.Combine(Path.GetTempPath(), "stats-" + Guid.NewGuid().ToString("N"));
        readonly string settings;
        readonly HostedServer server;
        readonly DispatcherClient client;
        readonly AdminAccess admin;
        readonly StateMachineSupervisor supervisor;

        /// <summary>The server loads and starts the statistics application of a settings file, which builds the supervisor.</summary>
        public StatisticsTests()
        {
            File.WriteAllText(file, Centre);
            int port;
            // The settings carry the statistics application with its state folder, and the admin
            // file path is passed along with it.
            settings = ApplicationServerTests.WriteSettings("<application id=\"statistics\" type=\"ZalriRex.Statistics.StatisticsApplication, ZalriRex.Statistics\">"
                + "<setting name=\"stateFolder\" value=\"" + folder + "\"/></application>", out port,
                file);
            server = new HostedServer(ServerSettings.Load(settings), new NullMonitoring());
            server.Load();
            server.Start();
            admin = (AdminAccess)server.Domain["AdminAccess"];
            supervisor = ((StatisticsApplication)server.GetApplication("statistics")).Supervisor;
            // A client over all item and event types, used to read back what Publish sends and to
            // catch triggers.
            client = new DispatcherClient(server.Dispatcher, DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Cache);
        }

        public void Dispose()
        {
            server.Stop();
            admin.Stop();
            File.Delete(file);
            File.Delete(settings);
            // The state folder is removed only if it was created during the test.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        [Fact]
        public void TheAdminDataIsMirroredAndItsChangesReachTheDispatcher()
        {
            // The team links give T1 its queue and agent, and the activity's campaign id resolves
            // to the campaign's description, Spring.
            Assert.Equal("Sales", supervisor.Queue["Q1"].Description);
            Assert.Equal(new[] { "Q1" }, supervisor.Teams["T1"].Queues);
            Assert.Equal(new[] { "A1" }, supervisor.Teams["T1"].Agents);
            Assert.Equal("Spring", supervisor.Inbound["IN1"].CampaignName);

            // The store update reaches the supervisor without a restart, and fields the update
            // leaves alone, such as GroupKey, keep their values.
            admin.Store.Update("Queue", "Q1", r => r["Description"] = "Sales and returns");

            Assert.Equal("Sales and returns", supervisor.Queue["Q1"].Description);
            Assert.Equal("G1", supervisor.Queue["Q1"].GroupKey);
            // Publish writes the queue as a JSON item and the activity as a monitored object; each
            // is read back under the record's DispatcherKey.
            supervisor.Publish();
            Assert.Contains("Sales and returns", (string[])client.GetItemData(DispatcherItemTypes.Json, "Queue.Q1", supervisor.Queue["Q1"].DispatcherKey));
            Assert.Contains("Hotline", (string[])client.GetItemData(DispatcherItemTypes.MonitoredObject, "StringResources.StateMachine_Supervision_Diapcher_Identifier_Format", supervisor.Inbound["IN1"].DispatcherKey));

            // The inbound activities' changes reach it too.
            admin.Store.Update("InboundActivity", "IN1", r => r["Description"] = "Helpdesk");
            Assert.Equal("Helpdesk", supervisor.Inbound["IN1"].Description);
            // Deleting the activity through the admin API also removes it from the supervisor's
            // map.
            Assert.True(new Belnolia.Api.Admin.Data.AdminApi(admin.Store).DeleteInboundActivity("jane", null, null, "IN1", a => true, true));
            Assert.False(supervisor.Inbound.ContainsKey("IN1"));
        }

        [Fact]
        public void AnAgentReadyInATeamIsCountedInItsRealTimeFigures()
        {
            // The agent logs in, is placed in T1 and goes ready for voice, which gives the team
            // one ready agent; publishing then shows the agent as available.
            supervisor.ProcessEvent(new AgentLogin { AgentId = "A1" });
            supervisor.ProcessEvent(new AgentTeamChange { AgentId = "A1", Teams = new[] { "T1" } });
            supervisor.ProcessEvent(new AgentReady { AgentId = "A1", Media = MediaType.Voice });

            TeamDescription team = supervisor.Teams["T1"];
            Assert.Equal(1, team.RealTime.AgentInReady);
            supervisor.Publish();
            Assert.Equal(AgentStates.Available, client.GetItemData(DispatcherItemTypes.AgentState, "A1", "AGENT_STATE"));

            // Going not ready on the same media brings the count back to 0.
            supervisor.ProcessEvent(new AgentNotReady { AgentId = "A1", Media = MediaType.Voice });
            Assert.Equal(0, team.RealTime.AgentInReady);
        }

        [Fact]
        public void AFinishedContactGoesToTheHistory()
        {
            object[] finished = null;
            // The handler keeps the data array of the last finished contact; its elements 6 and 7
            // are checked below.
            client.RegisterTriggerTarget(DispatcherItemTypes.Contact, DispatcherExtensions.ContactFinishedTrigger, (type, id, name, data) => finished = (object[])data);
            DateTime start = DateTime.UtcNow;
            supervisor.ProcessEvent(new AgentLogin { AgentId = "A1" });
            // Event times run from start: enqueued at 1 s, dequeued and processed at 6 s,
            // disconnected at 66 s, terminated at 70 s.
            supervisor.ProcessEvent(new PhoneContactOffered { ContactId = "K1", ActivityId = "IN1", CampaignId = "C1", ContactType = MediaType.Voice, UTCDateTime = start });
            supervisor.ProcessEvent(new Enqueue { ContactId = "K1", QueueId = "Q1", UTCDateTime = start.AddSeconds(1) });
            supervisor.ProcessEvent(new Dequeue { ContactId = "K1", QueueId = "Q1", ActivityId = "IN1", Direction = ContactDirection.Inbound, UTCDateTime = start.AddSeconds(6) });
            supervisor.ProcessEvent(new AgentProcessing { AgentId = "A1", ContactId = "K1", UTCDateTime = start.AddSeconds(6) });
            supervisor.ProcessEvent(new ContactDisconnected { ContactId = "K1", UTCDateTime = start.AddSeconds(66) });
            supervisor.ProcessEvent(new ContactTerminated { ContactId = "K1", AgentId = "A1", UTCDateTime = start.AddSeconds(70) });

            // One contact is received, handled and counted as having waited; the queue counts one
            // processed contact and no contact still waiting.
            Assert.True(supervisor.ContactHistoryList.ContainsKey("K1"));
            InboundHistory history = supervisor.Inbound["IN1"].History;
            Assert.Equal(1, history.Receieved);
            Assert.Equal(1, history.HandledByAgent);
            Assert.Equal(1, history.Waiting);
            Assert.Equal(1, supervisor.Queue["Q1"].History.Processed);
            Assert.Equal(0, supervisor.Queue["Q1"].RealTime.Waiting);
            // 5 s matches the wait from enqueue at 1 s to dequeue at 6 s, and 64 s matches the
            // span from 6 s to termination at 70 s.
            Assert.Equal(TimeSpan.FromSeconds(5), finished[6]);
            Assert.Equal(TimeSpan.FromSeconds(64), finished[7]);

            // An offer without an activity registers none, and its contact still finishes.
            finished = null;
            // With an empty activity id nothing is counted for an activity, yet the disconnect
            // still finishes the contact and fires the trigger.
            supervisor.ProcessEvent(new PhoneContactOffered { ContactId = "K3", ActivityId = "", CampaignId = "C1", ContactType = MediaType.Voice, UTCDateTime = start });
            supervisor.ProcessEvent(new ContactDisconnected { ContactId = "K3", UTCDateTime = start.AddSeconds(9) });
            Assert.True(supervisor.ContactHistoryList.ContainsKey("K3"));
            Assert.NotNull(finished);
        }

        [Fact]
        public void ACustomerHangingUpInTheQueueIsCountedAbandoned()
        {
            DateTime start = DateTime.UtcNow;
            supervisor.ProcessEvent(new PhoneContactOffered { ContactId = "K2", ActivityId = "IN1", CampaignId = "C1", ContactType = MediaType.Voice, UTCDateTime = start });
            supervisor.ProcessEvent(new Enqueue { ContactId = "K2", QueueId = "Q1", UTCDateTime = start.AddSeconds(1) });
            // Enqueueing alone raises the queue's real-time waiting count to 1.
            Assert.Equal(1, supervisor.Queue["Q1"].RealTime.Waiting);

            // The customer hangs up 30 s after being enqueued at 1 s, which is the abandoned time
            // expected below.
            supervisor.ProcessEvent(new ContactDisconnected { ContactId = "K2", UTCDateTime = start.AddSeconds(31) });

            QueueHistory queue = supervisor.Queue["Q1"].History;
            Assert.Equal(0, supervisor.Queue["Q1"].RealTime.Waiting);
            Assert.Equal(1, queue.Abandoned);
            Assert.Equal(TimeSpan.FromSeconds(30), queue.AbandonedTime);
            // No contact was handled on the queue, so its SLA ratio stays 0.
            Assert.Equal(0, queue.Sla_RatioToHandle);
            // The activity counts the contact as ending while still in the system, and the contact
            // still reaches the history.
            Assert.Equal(1, supervisor.Inbound["IN1"].History.EndInSystemProcessing);
            Assert.True(supervisor.ContactHistoryList.ContainsKey("K2"));
        }
    }
}
