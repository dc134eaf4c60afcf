/*
 * Runs the mail controller and the statistics application inside a SignOnServer, against a TDS
 * database process and a mail server process. It checks that incoming mail becomes a row in
 * DispatcherContact and a queued dispatcher contact. The constructor drops one message file into
 * the maildrop before the server starts, so the first fetch finds it. Queued records the ids
 * passed to the "@@QueueContact" trigger. WaitForStatus polls the table until a row reaches a
 * given InzStatus, and Scalar runs one query on a fresh connection. Dispose stops the server
 * before the two processes it depends on.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Belnolia.DispatcherWellKnown.Service;
using Xunit;
using ZalriRex.Dispatcher;
using ZalriRex.Statistics;

namespace BackEnd.Tests
{
	/// <summary>
	/// The mail controller (006) online: its mail database on the SQL Server stand-in (stubs/TdsServer over
	/// PostgreSQL), which it creates, its mailbox on the mail server stand-in, the mailbox's inbound activity in the admin data.
	/// </summary>
	public class MailDatabaseTests : IDisposable
	{
		/// <summary>
		/// Setting name prefix for a mail provider; what follows "Id:" is the provider's name,
		/// "pop3" here.
		/// </summary>
		private const string ProviderKey = "Provider:ZalriRex.Tools.Mail.Pop3MailProvider, ZalriRex.ApplicationServer;Id:";
		private readonly TdsServerStandIn database = new TdsServerStandIn(false);
		private readonly MailTests.MailServerStandIn mailServer = new MailTests.MailServerStandIn();
		/// <summary>
		/// Not readonly because the restart test disposes it and assigns a new server.
		/// </summary>
		private SignOnServer server;

		public MailDatabaseTests()
		{
			// The queries below find this mail by LinkId 'm1', the file's name without its
			// extension.
			File.WriteAllText(Path.Combine(mailServer.MailDrop, "m1.eml"),
				"From: Ann Lee <ann@example.org>\r\nTo: support@example.com\r\nSubject: Late order\r\nDate: Mon, 14 Dec 2026 10:00:00 +0000\r\n\r\nMy order is late.\r\n");
			server = Start();
		}

		private SignOnServer Start()
		{
			// The callback gets the server settings and the server's working folder, and edits the
			// admin.json found there before the applications load.
			return new SignOnServer((settings, folder) =>
			{
				string admin = Path.Combine(folder, "admin.json");
				// Inserts the MAIL1 inbound activity at the start of InboundActivity, tying the
				// mailbox to queue Q1; if the searched text is absent, Replace changes nothing.
				File.WriteAllText(admin, File.ReadAllText(admin).Replace("\"InboundActivity\":{",
					"\"InboundActivity\":{\"MAIL1\":{\"Id\":\"MAIL1\",\"Address\":\"support@example.com\",\"Type\":\"Email\",\"QueueId\":\"Q1\",\"CampaignId\":\"C1\"},"));
				// The mail application gets the database, an attachment folder and one POP3
				// provider named "pop3" pointed at the mail server's ports.
				settings.Applications.Add(SignOnServer.Entry("mail", "ZalriRex.MailController.MailControllerApplication, ZalriRex.MailController",
					"DBConnection", database.ConnectionString(), "AttachmentDirectory", folder, ProviderKey + "pop3",
					"Server=127.0.0.1;Port=" + mailServer.Pop3Port + ";User=user;Password=password;Address=support@example.com;SmtpPort=" + mailServer.SmtpPort));
				// Statistics is loaded so the inject test can read the inbound activity counters.
				settings.Applications.Add(SignOnServer.Entry("statistics", "ZalriRex.Statistics.StatisticsApplication, ZalriRex.Statistics", "stateFolder", Path.Combine(folder, "statistics")));
			});
		}

		public void Dispose()
		{
			// The server goes first, since its applications still talk to the mail server and the
			// database.
			server.Dispose();
			mailServer.Dispose();
			database.Dispose();
		}

		/// <summary>Stands in for the ACD: takes the contacts that are queued, and tells their ids.</summary>
		private ConcurrentQueue<string> Queued()
		{
			var queued = new ConcurrentQueue<string>();
			// The handler only enqueues the contact id; the queue is concurrent because the
			// trigger fires on another thread than the test's.
			var acd = new DispatcherClient(server.Server.Dispatcher, DispatcherItemTypes.Contact, DispatcherEventTypes.All, DispatcherDataModes.Read);
			acd.RegisterTriggerTarget(DispatcherItemTypes.Contact, "@@QueueContact", ((type, id, trigger, parameters) => queued.Enqueue(id)));
			return queued;
		}

		/// <summary>
		/// Polls every 200 ms for up to 30 s and returns the last value read, so a timeout shows up
		/// as a failed Assert.Equal with that value. The value is null while no row matches. The
		/// mail argument is pasted into the SQL as a WHERE condition.
		/// </summary>
		private object WaitForStatus(int wanted, string mail = "[LinkId] = N'm1'")
		{
			var watch = Stopwatch.StartNew();
			object status = null;
			while (watch.Elapsed < TimeSpan.FromSeconds(30) && !Equals(status = Scalar("SELECT [InzStatus] FROM [dbo].[DispatcherContact] WHERE " + mail), wanted))
				Thread.Sleep(200);
			return status;
		}

		/// <summary>
		/// ExecuteScalar gives the first column of the first row, or null when there is none; the
		/// connection is closed on return.
		/// </summary>
		private object Scalar(string statement)
		{
			using (var connection = new SqlConnection(database.ConnectionString()))
			{
				connection.Open();
				return new SqlCommand(statement, connection).ExecuteScalar();
			}
		}

		[Fact]
		public void AFetchedMail_IsStoredAndQueuedAsADispatcherContact()
		{
			ConcurrentQueue<string> queued = Queued();

			// Waits until the fetched mail's row has InzStatus 1 before reading its id.
			Assert.Equal(1, WaitForStatus(1));
			string taskId = (string) Scalar("SELECT [ID] FROM [dbo].[DispatcherContact] WHERE [LinkId] = N'm1'");
			Assert.Contains(taskId, queued);
			// The row's CampaignId holds the activity id MAIL1, not the C1 of the admin entry.
			Assert.Equal("MAIL1", Scalar("SELECT [CampaignId] FROM [dbo].[DispatcherContact] WHERE [LinkId] = N'm1'"));
			var dispatcher = new DispatcherClient(server.Server.Dispatcher, DispatcherItemTypes.Contact, DispatcherEventTypes.All, DispatcherDataModes.Read);
			// The queue comes from the MAIL1 activity, and the subject is carried as Attribute4.
			Assert.Equal("Q1", dispatcher.GetItemData(DispatcherItemTypes.Contact, taskId, WellKnown.Contact.QueueID));
			Assert.Equal("Late order", dispatcher.GetItemData(DispatcherItemTypes.Contact, taskId, "Attribute4"));
		}

		[Fact]
		public void AnInjectedMail_IsStoredAndQueuedLikeAFetchedOne()
		{
			ConcurrentQueue<string> queued = Queued();
			Assert.Equal(1, WaitForStatus(1));
			// The count is taken before the injection, so the assertion at the end sees exactly
			// one more.
			Inbound activity = ((StatisticsApplication)server.Server.GetApplication("statistics")).Supervisor.Inbound["MAIL1"];
			int offered = activity.RealTime.SystemPreprocessing;

			// InjectMail takes the mail's fields from the query string and answers "OK".
			Assert.Equal("OK", server.Send("GET", "mail/?cmd=InjectMail&from=bob@example.org&to=support@example.com&subject=Hello&emlcnt=Hi").Body);

			// An injected mail has no LinkId 'm1', so it is found by its subject.
			Assert.Equal(1, WaitForStatus(1, "[Subject] = N'Hello'"));
			Assert.Contains((string) Scalar("SELECT [ID] FROM [dbo].[DispatcherContact] WHERE [Subject] = N'Hello'"), queued);
			Assert.Equal("MAIL1", Scalar("SELECT [CampaignId] FROM [dbo].[DispatcherContact] WHERE [Subject] = N'Hello'"));
			// Its offer (@@ContactEvent) reaches the statistics: one more email of the activity.
			Assert.Equal(offered + 1, activity.RealTime.SystemPreprocessing);
		}

		[Fact]
		public void ARestart_FindsItsDatabaseAndQueuesTheWaitingMailAgain()
		{
			// The listener is registered on the first server so that the fetched mail is queued
			// there once.
			Queued();
			Assert.Equal(1, WaitForStatus(1));
			string taskId = (string) Scalar("SELECT [ID] FROM [dbo].[DispatcherContact] WHERE [LinkId] = N'm1'");
			// Only the server stops; the database and the mail server keep running, so the
			// restarted controller finds its existing tables and rows.
			server.Dispose();

			server = Start();
			ConcurrentQueue<string> queued = Queued();

			var watch = Stopwatch.StartNew();
			// Polls every 200 ms for up to 30 s until the restarted server queues the same contact
			// id again.
			while (watch.Elapsed < TimeSpan.FromSeconds(30) && !queued.Contains(taskId))
				Thread.Sleep(200);
			Assert.Contains(taskId, queued);
			var dispatcher = new DispatcherClient(server.Server.Dispatcher, DispatcherItemTypes.Contact, DispatcherEventTypes.All, DispatcherDataModes.Read);
			Assert.Equal("Q1", dispatcher.GetItemData(DispatcherItemTypes.Contact, taskId, WellKnown.Contact.QueueID));
			// One row in total shows that the restart did not store the waiting mail a second
			// time.
			Assert.Equal(1, Scalar("SELECT COUNT(*) FROM [dbo].[DispatcherContact]"));
		}
	}
}
