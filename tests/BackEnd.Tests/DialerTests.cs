/*
 * Drives the dialer against a local SOAP CRM server fed from a JSON file, with admin data in which
 * two outbound activities share one campaign. OUT1 takes campaign members and OUT2 due call tasks.
 * The engine hands its dials to an in-process dispatcher, and the tests then read back the CRM
 * records the engine wrote. Each test gets a fresh temporary folder and fresh data. Most tests
 * first run DialFirstContact, which locks dial D1 on agent A1, and then feed D1 progress,
 * callbacks, qualifications or its end.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using SFContactsProvider.SFS;
using Xunit;
using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Server;
using ZalriRex.Dialer;
using ZalriRex.Dispatcher;

namespace BackEnd.Tests
{
	/// <summary>
	/// The dialer (009/011): an outbound activity of the admin data whose contact list is a CRM campaign, served by
	/// the CRM SOAP stand-in; the dialer engine hands its dials to the in-process dispatcher.
	/// </summary>
	public class DialerTests : IDisposable
	{
		/// <summary>
		/// Field of the campaign member that holds its dialer status, for example ToCall at the
		/// start and Excluded after a dial or a refused callback.
		/// </summary>
		const string Status = "belnolia__Dialer_status__c";

		/// <summary>
		/// All delays are zero and the provider type is null; only the congestion limits have
		/// non-zero values.
		/// </summary>
		class Settings : IDialerSettings
		{
			public string ContactsProviderType { get { return null; } }
			public int MinimumDurationBeforeCancel { get { return 0; } }
			public int DBActionDelay { get { return 0; } }
			public int SupInfoDelay { get { return 0; } }
			public int MaxConsecutiveCongestions { get { return 3; } }
			public int CongestionDelay { get { return 10; } }
			public int CongestionDelayDeviation { get { return 0; } }
		}

		readonly string folder = Path.Combine(Path.GetTempPath(), "dialer-" + Guid.NewGuid().ToString("N"));
		readonly SoapServer crm;
		readonly DispatcherClient dispatcher;
		readonly DialerEngine dialer;
		readonly ActivityEngine activity;

		public DialerTests()
		{
			Directory.CreateDirectory(folder);
			// One user, one campaign and one lead with a phone number. A single campaign member in
			// ToCall links the lead to the campaign, for OUT1. A Not Started task on the same
			// campaign and lead, owned by the user, serves OUT2.
			File.WriteAllText(Path.Combine(folder, "crm.json"), @"{
				""User"": [ { ""Id"": ""005U1"", ""UserName"": ""dialer@example.com"", ""Password"": ""pw"" } ],
				""Campaign"": [ { ""Id"": ""701C1"" } ],
				""Lead"": [ { ""Id"": ""00QL1"", ""Phone"": ""0100000001"", ""MobilePhone"": """" } ],
				""CampaignMember"": [ { ""Id"": ""00vM1"", ""CampaignId"": ""701C1"", ""LeadId"": ""00QL1"", """ + Status + @""": ""ToCall"", ""belnolia__Dialer_priority__c"": ""1"" } ],
				""Task"": [ { ""Id"": ""00TT1"", ""WhatId"": ""701C1"", ""WhoId"": ""00QL1"", ""OwnerId"": ""005U1"", ""Subject"": ""Call"", ""Status"": ""Not Started"", ""Priority"": ""Normal"" } ]
			}");
			// The server must exist before admin.json is written, because its Url is spliced into
			// each data source's Connection.
			crm = new SoapServer(Path.Combine(folder, "crm.json"), FreePort());

			// The escaped quotes come out as \" in the file, which the JSON reader turns back into
			// plain quotes inside the Configuration string.
			string configuration = "<cfg><Credentials Login=\\\"dialer@example.com\\\" Password=\\\"pw\\\"/><Fields LastAgentId=\\\"Last_agent__c\\\"/></cfg>";
			// OUT1 allows one dial attempt and uses the member-based provider; OUT2 uses the
			// task-based provider on the same campaign and server.
			File.WriteAllText(Path.Combine(folder, "admin.json"), @"{
				""Agent"": { ""A1"": { ""Id"": ""A1"", ""Account"": ""alice"", ""DisplayText"": ""Alice"" } },
				""Qualification"": { ""QF1"": { ""Id"": ""QF1"", ""Description"": ""Interested"" } },
				""OutboundActivity"": { ""OUT1"": { ""Id"": ""OUT1"", ""Mode"": ""Progressive"", ""Type"": ""Voice"", ""QueueId"": ""Q1"", ""MaxDialAttempts"": 1,
					""DataSources"": [ { ""Id"": ""L1"", ""Type"": ""ZalriRex.Dialer.SFContactsProvider, ZalriRex.Dialer"", ""Connection"": """ + crm.Url + @""",
						""DataSource"": ""701C1"", ""Configuration"": """ + configuration + @""" } ] },
					""OUT2"": { ""Id"": ""OUT2"", ""Mode"": ""Progressive"", ""Type"": ""Voice"", ""QueueId"": ""Q1"",
					""DataSources"": [ { ""Id"": ""T1"", ""Type"": ""ZalriRex.Dialer.SFContactsProvider2, ZalriRex.Dialer"", ""Connection"": """ + crm.Url + @""",
						""DataSource"": ""701C1"", ""Configuration"": """ + configuration + @""" } ] } }
			}");
			AdminAccess admin = new AdminAccess(new NameValueCollection { { "dataFile", Path.Combine(folder, "admin.json") } });
			// One shared dispatcher client sees every item and event type, so tests can read data
			// and catch triggers that the engine publishes.
			dispatcher = new DispatcherClient(new MainDispatcher(), DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Cache);
			dialer = new DialerEngine(admin, new Settings(), null, dispatcher, null);
			dialer.Start();
			// Every test except the task-model one works on OUT1's engine, taken once the dialer
			// has started.
			activity = dialer.GetActivityEngine("OUT1");
		}

		public void Dispose()
		{
			// The dialer is disposed before the CRM server it calls. Folder deletion errors are
			// ignored so that cleanup cannot fail a test.
			dialer.Dispose();
			crm.Dispose();
			try { Directory.Delete(folder, true); } catch { }
		}

		/// <summary>
		/// Binding to port 0 lets the system pick a free loopback port, which is read back and
		/// released for the CRM server.
		/// </summary>
		static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		JObject Member()
		{
			// Single throws unless exactly one campaign member exists, which the fixture data
			// guarantees.
			return crm.Records("CampaignMember").Single();
		}

		/// <summary>Fetches the campaign's contact and dials it locked on agent A1 as dial D1.</summary>
		Contact DialFirstContact()
		{
			// Asks for at most one contact; with one member in ToCall exactly one comes back.
			Contact[] contacts = activity.ContactsManager.GetNextContacts(1, null);
			Assert.Single(contacts);
			// The contact gets the engine's dialer client before DialLocked, which locks it on
			// agent A1 under dial id D1 and reports success.
			contacts[0].DialerClient = dialer.Client;
			Assert.True(activity.DialLocked(contacts[0], "A1", "D1"));
			return contacts[0];
		}

		[Fact]
		public void TheServersDialerFetchesTheContactLocksItInTheCrmAndHandsTheDialToTheDispatcher()
		{
			int port;
			// The server loads its own dialer application over the same admin.json and talks only
			// to the shared CRM server.
			string path = ApplicationServerTests.WriteSettings("<application id=\"dialer\" type=\"ZalriRex.Dialer.DialerApplication, ZalriRex.Dialer\"/>", out port,
				Path.Combine(folder, "admin.json"));
			HostedServer server = new HostedServer(ServerSettings.Load(path), new NullMonitoring());
			DispatcherClient client = new DispatcherClient(server.Dispatcher, DispatcherItemTypes.All, DispatcherEventTypes.All, DispatcherDataModes.Cache);
			string dialId = null;
			ManualResetEvent dialed = new ManualResetEvent(false);
			// A separate client on the server's dispatcher keeps only the Dial whose ActivityId is
			// OUT1, since OUT2 also dials from the same campaign.
			client.RegisterTriggerTarget(DispatcherItemTypes.Contact, "Dial", (type, id, name, data) =>
			{
				if ((string)client.GetItemData(DispatcherItemTypes.Contact, id, "ActivityId") == "OUT1") { dialId = id; dialed.Set(); }
			});
			try
			{
				server.Load();
				server.Start();

				Assert.True(dialed.WaitOne(10000));
				// Once dialed, the member is Excluded; the destination is the lead's phone and
				// ContactId is the member's id.
				Assert.Equal("Excluded", (string)Member()[Status]);
				Assert.Equal("0100000001", client.GetItemData(DispatcherItemTypes.Contact, dialId, "Destination"));
				Assert.Equal("00vM1", client.GetItemData(DispatcherItemTypes.Contact, dialId, "ContactId"));
				// The activity engine takes the dial, and the CRM its task, just after the Dial trigger: wait for them.
				Assert.True(SpinWait.SpinUntil(() => ((DialerApplication)server.GetApplication("dialer")).Engine.GetActivityEngine("OUT1").Handles(dialId), 10000));
				Assert.True(SpinWait.SpinUntil(() => crm.Records("Task").Any(t => (string)t["CallObject"] == "NCS 2.2"), 10000));
				// The CRM gets the call as a task in progress on the lead.
				JObject task = crm.Records("Task").Single(t => (string)t["CallObject"] == "NCS 2.2");
				Assert.Equal("00QL1", (string)task["WhoId"]);
				Assert.Equal("In Progress", (string)task["Status"]);
			}
			finally
			{
				// Stopping the server and deleting its settings file run even when an assertion
				// fails.
				server.Stop();
				File.Delete(path);
			}
		}

		[Fact]
		public void AnUnansweredDialEndsWithItsOutcomeWrittenToTheCrm()
		{
			string finished = null;
			// The handler is registered before the dial so the DialingFinished trigger cannot be
			// missed.
			dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Contact, "DialingFinished", (type, id, name, data) => finished = id);
			Contact contact = DialFirstContact();

			// Ready with NoAnswer ends the dial: D1 leaves the handled set but stays in
			// WasHandling, its line is freed, and the outcome and dial id are written to the
			// member.
			activity.DialingProgress("D1", dialer.Client, DialingState.Ready, DialDisconnectionReason.NoAnswer, null);

			Assert.False(activity.Handles("D1"));
			Assert.True(activity.WasHandling("D1"));
			Assert.Equal(0, activity.LinesInUse);
			Assert.Equal("NoAnswer", (string)Member()["belnolia__Last_dial_status__c"]);
			Assert.Equal("D1", (string)Member()["belnolia__Last_contact_id__c"]);
			Assert.Equal("D1", finished);
		}

		[Fact]
		public void AnAbandonedDialReleasesItsLine()
		{
			DialFirstContact();
			// One locked dial holds one line, and an Abandoned end brings the count back to zero.
			Assert.Equal(1, activity.LinesInUse);

			activity.DialingProgress("D1", dialer.Client, DialingState.Ready, DialDisconnectionReason.Abandoned, null);

			Assert.Equal(0, activity.LinesInUse);
		}

		[Fact]
		public void ACallbackAskedForByTheAgentIsWrittenToTheCrmRecord()
		{
			DialFirstContact();
			DateTime start = DateTime.Now.AddHours(1);

			// With the third argument true and a start one hour ahead, the member becomes
			// ToCallback with the given handler and destination.
			activity.ContactCallbackRequested("D1", "00vM1", true, "A1", "A1", "0100000009", start, start.AddHours(1), 0, null, false, null, null, null, null, false);

			JObject member = Member();
			Assert.Equal("ToCallback", (string)member[Status]);
			Assert.Equal("A1", (string)member["belnolia__Dialer_target_handler__c"]);
			Assert.Equal("0100000009", (string)member["belnolia__Dialer_target_destination__c"]);
		}

		[Fact]
		public void ACallbackBeyondTheActivitysDialAttemptsIsNotRetried()
		{
			DialFirstContact();

			// Here the third argument is false and OUT1's single dial attempt is already spent, so
			// the member is Excluded, its last agent is recorded, and no handler is set.
			activity.ContactCallbackRequested("D1", "00vM1", false, "A1", "A1", "0100000009", DateTime.Now, DateTime.Now.AddHours(1), 0, null, false, null, null, null, null, false);

			JObject member = Member();
			Assert.Equal("Excluded", (string)member[Status]);
			Assert.Equal("A1", (string)member["Last_agent__c"]);
			Assert.Null(member["belnolia__Dialer_target_handler__c"]);
		}

		[Fact]
		public void TheQualificationIsWrittenToTheRecordAndTheEndOfTheContactCompletesItsTask()
		{
			DialFirstContact();

			// The qualification goes into the member's Status, and termination completes the task.
			// Its disposition is built from A1's DisplayText and QF1's Description in admin.json,
			// joined after "Handled by".
			activity.ContactQualificationGiven("D1", "QF1", false, 1, true);
			activity.SetContactTerminated("D1", "A1");

			Assert.Equal("QF1", (string)Member()["Status"]);
			JObject task = crm.Records("Task").Single(t => (string)t["CallObject"] == "NCS 2.2");
			Assert.Equal("Completed", (string)task["Status"]);
			Assert.Equal("Handled by Alice: Interested", (string)task["CallDisposition"]);
		}

		[Fact]
		public void TheCallbackActionLeftOnTheDialIsCarriedOutWhenTheContactEnds()
		{
			DialFirstContact();
			// The array sets action DoNotRetry for member 00vM1 with agent A1; it runs only at
			// termination, which records A1 as the last agent.
			dispatcher.SetItemData(DispatcherItemTypes.Contact, "D1", "CallbackAction", new object[] { "DoNotRetry", "00vM1", ZalriRex.Dialer.ContactState.None, "A1", false });

			activity.SetContactTerminated("D1", "A1");

			Assert.Equal("A1", (string)Member()["Last_agent__c"]);
		}

		[Fact]
		public void TheTaskModelClaimsTheDueCallTasksOfTheDialerUser()
		{
			// OUT2's contact is the due task itself: its id is the task id and its destination is
			// the phone of the task's lead.
			Contact[] contacts = dialer.GetActivityEngine("OUT2").ContactsManager.GetNextContacts(1, null);

			Assert.Equal("00TT1", contacts.Single().ContactId);
			Assert.Equal("0100000001", contacts[0].Destination);
			Assert.Equal("In Progress", (string)crm.Records("Task").Single(t => (string)t["Id"] == "00TT1")["Status"]);
			// The task was set In Progress when it was claimed, so a second fetch finds nothing
			// due.
			Assert.Empty(dialer.GetActivityEngine("OUT2").ContactsManager.GetNextContacts(1, null));
		}

		[Fact]
		public void CleaningAndWarningsPublishTheActivitysRemarks()
		{
			// Cleaning publishes Inactive as OUT1's campaign remarks.
			activity.Clean();

			Assert.Equal("Inactive", dispatcher.GetItemData(DispatcherItemTypes.OutboundCampaign, "OUT1", "Remarks"));
			activity.LastDialingGroupCheck = DateTime.Now;
			// With LastDialingGroupCheck set, a warning is published as its text followed by " at
			// " and a time.
			activity.SetWarning("Lines busy", true);
			Assert.StartsWith("Lines busy at ", (string)dispatcher.GetItemData(DispatcherItemTypes.OutboundCampaign, "OUT1", "Remarks"));
		}

		[Fact]
		public void AnUnlockedAgentIsMadeReadyAgainOnlyWhenItsLockAskedForIt()
		{
			ZalriRex.Dialer.Agent agent = new ZalriRex.Dialer.Agent("A1", dialer);
			// Unlocking first without a ready request leaves the agent able to take a lock.
			agent.SetUnlocked(dialer, false);
			Assert.True(agent.SetLocked(dialer, "D1", true));
			Assert.Equal("D1", dispatcher.GetItemData(DispatcherItemTypes.User, "A1", "DialerLock"));
			// A second lock is refused while D1 holds the agent.
			Assert.False(agent.SetLocked(dialer, "D2", true));

			AgentMediaAvailability ready = null;
			dispatcher.RegisterAgentAvailableHandler((id, media) => ready = media.Single());
			// Unlocking clears DialerLock and, because D1's lock asked for it, publishes the agent
			// as available.
			agent.SetUnlocked(dialer, true);

			Assert.Null(dispatcher.GetItemData(DispatcherItemTypes.User, "A1", "DialerLock"));
			Assert.True(ready.Available);

			ready = null;
			// A lock taken with false does not ask for readiness, so unlocking it publishes no
			// availability.
			Assert.True(agent.SetLocked(dialer, "D3", false));
			agent.SetUnlocked(dialer, true);
			Assert.Null(ready);
		}
	}
}
