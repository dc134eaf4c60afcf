/*
 * Hosts the SalesForce plugin application in a HostedServer and checks what it does on identify
 * requests and when a contact finishes. Results are read through HTTP replies from "salesforce/"
 * and through dispatcher contact data. Each instance copies the stub's state file into a fresh
 * temp folder, starts the stub process on a free port and reads its login URI. It then writes an
 * admin.json with one qualification, and loads and starts the server with the plugin's Task field
 * mapping. Results are read back from the copied state file, which the stub process writes, and
 * from dispatcher item data. The private constructor taking a password lets one test build a
 * second, independent instance whose login is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Server;
using ZalriRex.Dispatcher;

namespace BackEnd.Tests
{
	/// <summary>
	/// The SalesForce plugin as the application server hosts it (application "salesforce"), talking to the
	/// Salesforce stand-in (stubs/SalesForce) run as its own process on a copy of its shipped state.
	/// </summary>
	public class SalesForceTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "salesforce-" + Guid.NewGuid().ToString("N"));
		private readonly string state;
		/// <summary>
		/// Chosen once per instance and reused when the stub restarts, so the login URI the plugin
		/// was given stays valid.
		/// </summary>
		private readonly int standInPort = FreePort();
		/// <summary>
		/// Not readonly because StartStandIn assigns a new process on each restart.
		/// </summary>
		private Process standIn;
		private readonly HostedServer server;
		private readonly DispatcherClient contacts;

		public SalesForceTests() : this("Sf-Pass-1") { }

		private SalesForceTests(string password)
		{
			Directory.CreateDirectory(folder);
			state = Path.Combine(folder, "salesforce-state.json");
			// No overwrite is needed, since the folder was just created.
			File.Copy(Path.Combine(StandInProject(), "salesforce-state.json"), state);
			string loginUri = StartStandIn();
			// Qualification QS, whose custom value and description the finished-contact test
			// expects in the task.
			File.WriteAllText(Path.Combine(folder, "admin.json"),
				"{\"Qualification\":{\"QS\":{\"Id\":\"QS\",\"CustomValue\":\"SALE\",\"Description\":\"Sale made\"}}}");

			var settings = new ServerSettings { Port = FreePort(), LogLevel = "Minimum" };
			settings.DomainObjects.Add(SignOnServer.Entry("AdminAccess", "ZalriRex.Admin.AdminAccess, ZalriRex.ApplicationServer", "dataFile", Path.Combine(folder, "admin.json")));
			// Each Task* setting names the Salesforce Task field that receives one value: owner,
			// call id, caller number, destination, the three durations and the qualification id,
			// code and label.
			settings.Applications.Add(SignOnServer.Entry("salesforce", "Belnolia.Plugins.SalesForceApplication, Belnolia.Plugins",
				"LoginURI", loginUri, "ClientID", "plugin-client", "ClientSecret", "plugin-secret", "UserName", "cti@example.com", "Password", password, "Token", "TOKEN1",
				"TaskOwnerId", "005OWNER", "TaskContactId", "CallId__c", "TaskCallerId", "CallerId__c", "TaskCallDestination", "Dnis__c",
				"TaskQueueDuration", "QueueSeconds__c", "TaskOnlineDuration", "TalkSeconds__c", "TaskTotalDuration", "CallDurationInSeconds",
				"TaskQualificationId", "QualificationId__c", "TaskQualificationCode", "CallDisposition", "TaskQualificationLabel", "Description"));
			server = new HostedServer(settings, new ConsoleMonitoring());
			// Load must come before Start.
			server.Load();
			server.Start();
			// Used to read contact data and to fire contact triggers.
			contacts = new DispatcherClient(server.Dispatcher, DispatcherItemTypes.Contact, DispatcherEventTypes.All, DispatcherDataModes.Read);
		}

		public void Dispose()
		{
			// The server stops first, while the stub process it talks to is still running.
			server.Stop();
			StopStandIn();
			try { Directory.Delete(folder, true); } catch (IOException) { }
		}

		/// <summary>
		/// Walks up from the test binaries to the directory holding stubs/SalesForce; trimming the
		/// trailing separator lets the first step climb.
		/// </summary>
		private static string StandInProject()
		{
			string root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(root, "stubs", "SalesForce", "SalesForceStub.csproj")))
				root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
			return Path.Combine(root, "stubs", "SalesForce");
		}

		/// <summary>
		/// Builds the stub if its executable is missing, starts it on standInPort over the copied
		/// state, and returns what follows "listening on " on its first output line.
		/// </summary>
		private string StartStandIn()
		{
			string exe = Path.Combine(StandInProject(), "bin", "Debug", "net48", "SalesForceStub.exe");
			if (!File.Exists(exe))
				Process.Start(new ProcessStartInfo("dotnet", "build \"" + StandInProject() + "\" -c Debug") { UseShellExecute = false }).WaitForExit();
			standIn = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + state + "\" --port " + standInPort)
				{ UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
			string first = standIn.StandardOutput.ReadLine();
			Assert.StartsWith("listening on ", first);
			return first.Substring("listening on ".Length);
		}

		private void StopStandIn()
		{
			// Closing standard input asks the process to stop; after 5000 ms it is killed.
			standIn.StandardInput.Close();
			if (!standIn.WaitForExit(5000))
				standIn.Kill();
		}

		/// <summary>
		/// Binds to port 0 so the system assigns a free port, reads that port and releases it.
		/// </summary>
		private static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Re-reads the state file on every access; "Task" is an object keyed by task id.
		/// </summary>
		private JObject Tasks { get { return (JObject)JObject.Parse(File.ReadAllText(state))["Task"]; } }

		/// <summary>
		/// A WebException that carries a response, such as a 404, is turned into an ordinary result
		/// so tests can check the status. One without a response propagates.
		/// </summary>
		private Tuple<int, string> Get(string query)
		{
			var request = (HttpWebRequest)WebRequest.Create(server.BaseAddress + "salesforce/" + query);
			HttpWebResponse response;
			try { response = (HttpWebResponse)request.GetResponse(); }
			catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream()))
				return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
		}

		private object Data(string contact, string name)
		{
			return contacts.GetItemData(DispatcherItemTypes.Contact, contact, name);
		}

		[Fact]
		public void Identify_KnownCaller_AnswersTheContactAndCreatesItsTask()
		{
			// Identify with the caller's number and the dispatcher contact id.
			var reply = Get("?action=identify&cli=5550123456&contact=C1");

			Assert.Equal(200, reply.Item1);
			Assert.Equal("0035g00000AbCdEAAV", reply.Item2);
			// The shipped state holds no tasks, as the count of 2 in the next test shows, so the
			// first task is the new one.
			var task = (JProperty)Tasks.First;
			Assert.Equal("0035g00000AbCdEAAV", (string)task.Value["WhoId"]);
			Assert.Equal("C1", (string)task.Value["CallId__c"]);
			Assert.Equal("5550123456", (string)task.Value["CallerId__c"]);
			Assert.Equal("005OWNER", (string)task.Value["OwnerId"]);
			Assert.Equal("Inbound Call", (string)task.Value["Subject"]);
			Assert.Equal("0035g00000AbCdEAAV", Data("C1", "@@CustomerId"));
			// A found caller makes the script open that contact's view.
			Assert.Equal("/r/Contact/0035g00000AbCdEAAV/view", Data("C1", "@@ScriptParams"));
			Assert.Equal(task.Name, Data("C1", "SalesForceTaskId"));
		}

		[Fact]
		public void Identify_CallerNotFoundOrNotUnique_PopsTheTaskAndAnswers404()
		{
			// Two callers for which no single contact is found.
			Assert.Equal(404, Get("?action=identify&cli=5550000000&contact=C1").Item1);
			Assert.Equal(404, Get("?action=identify&cli=5550199999&contact=C2").Item1);

			// Each request still created a task, with no WhoId set.
			Assert.Equal(2, Tasks.Count);
			Assert.All(Tasks.Properties(), t => Assert.Null(t.Value["WhoId"]));
			// The script opens the task instead, and no contact id is stored.
			Assert.Equal("/r/Task/" + Data("C2", "SalesForceTaskId") + "/view", Data("C2", "@@ScriptParams"));
			Assert.Null(Data("C2", "SalesForceContactId"));
		}

		[Fact]
		public void Identify_LoginRefused_PopsTheContactList()
		{
			// A second instance with a wrong password, with its own folder, ports and stub.
			using (var refused = new SalesForceTests("wrong"))
			{
				Assert.Equal(404, refused.Get("?action=identify&cli=5550123456&contact=C1").Item1);

				Assert.Empty(refused.Tasks);
				// With the login refused, no task is created and the script falls back to the
				// contact list.
				Assert.Equal("/o/Contact/list", refused.Data("C1", "@@ScriptParams"));
			}
		}

		[Fact]
		public void SessionLost_LogsInAgainAndRepeatsTheRequest()
		{
			Assert.Equal(200, Get("?action=identify&cli=5550123456&contact=C1").Item1);
			// The restart reuses standInPort and the same state file, so the first task survives
			// and the count reaches 2.
			StopStandIn();
			StartStandIn();

			var reply = Get("?action=identify&cli=5550123456&contact=C2");

			Assert.Equal(200, reply.Item1);
			Assert.Equal("0035g00000AbCdEAAV", reply.Item2);
			Assert.Equal(2, Tasks.Count);
		}

		[Fact]
		public void ContactFinished_UpdatesTheTaskWithDurationsAndQualification()
		{
			Get("?action=identify&cli=5550123456&contact=C1");
			string taskId = (string)Data("C1", "SalesForceTaskId");

			// Index 1 carries the qualification id, and indexes 6 and 7 carry the queue and talk
			// times.
			contacts.TriggerItem(DispatcherItemTypes.Contact, "C1", "@@ContactFinished",
				new object[] { null, "QS", null, null, null, null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(95.6) });

			// Read right after the trigger, with no wait. Talk 95.6 s is stored as 95, and the
			// total of 125 is what both 30 + 95 and a truncated 125.6 give.
			var task = Tasks[taskId];
			Assert.Equal(30, (int)task["QueueSeconds__c"]);
			Assert.Equal(95, (int)task["TalkSeconds__c"]);
			Assert.Equal(125, (int)task["CallDurationInSeconds"]);
			Assert.Equal("QS", (string)task["QualificationId__c"]);
			Assert.Equal("SALE", (string)task["CallDisposition"]);
			Assert.Equal("Sale made", (string)task["Description"]);
		}

		[Fact]
		public void RequestWithoutAction_IsRefused()
		{
			// Without an action the request gets 400, even when a caller number is given, and no
			// task is created.
			Assert.Equal(400, Get("").Item1);
			Assert.Equal(400, Get("?cli=5550123456").Item1);
			Assert.Empty(Tasks);
		}
	}
}
