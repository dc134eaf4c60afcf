using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Belnolia.DispatcherWellKnown.Service;
using Xunit;
using ZalriRex.Dispatcher;

namespace BackEnd.Tests
{
	/// <summary>
	/// The mail controller (006) online: its mail database on the SQL Server stand-in (stubs/TdsServer over
	/// PostgreSQL), its mailbox on the mail server stand-in, the mailbox's inbound activity in the admin data.
	/// </summary>
	public class MailDatabaseTests : IDisposable
	{
		private const string ProviderKey = "Provider:ZalriRex.Tools.Mail.Pop3MailProvider, ZalriRex.ApplicationServer;Id:";
		private readonly TdsServerStandIn database = new TdsServerStandIn();
		private readonly MailTests.MailServerStandIn mailServer = new MailTests.MailServerStandIn();
		private readonly SignOnServer server;

		public MailDatabaseTests()
		{
			File.WriteAllText(Path.Combine(mailServer.MailDrop, "m1.eml"),
				"From: Ann Lee <ann@example.org>\r\nTo: support@example.com\r\nSubject: Late order\r\nDate: Mon, 14 Dec 2026 10:00:00 +0000\r\n\r\nMy order is late.\r\n");
			server = new SignOnServer((settings, folder) =>
			{
				string admin = Path.Combine(folder, "admin.json");
				File.WriteAllText(admin, File.ReadAllText(admin).Replace("\"InboundActivity\":{",
					"\"InboundActivity\":{\"MAIL1\":{\"Id\":\"MAIL1\",\"Address\":\"support@example.com\",\"Type\":\"Email\",\"QueueId\":\"Q1\",\"CampaignId\":\"C1\"},"));
				settings.Applications.Add(SignOnServer.Entry("mail", "ZalriRex.MailController.MailControllerApplication, ZalriRex.MailController",
					"DBConnection", database.ConnectionString(), "AttachmentDirectory", folder, ProviderKey + "pop3",
					"Server=127.0.0.1;Port=" + mailServer.Pop3Port + ";User=user;Password=password;Address=support@example.com;SmtpPort=" + mailServer.SmtpPort));
			});
		}

		public void Dispose()
		{
			server.Dispose();
			mailServer.Dispose();
			database.Dispose();
		}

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
			string queued = null;
			var acd = new DispatcherClient(server.Server.Dispatcher, DispatcherItemTypes.Contact, DispatcherEventTypes.All, DispatcherDataModes.Read);
			acd.RegisterTriggerTarget(DispatcherItemTypes.Contact, "@@QueueContact", (DispatcherTriggerDelegate) ((type, id, trigger, parameters) => queued = id));

			var watch = Stopwatch.StartNew();
			object status = null;
			while (watch.Elapsed < TimeSpan.FromSeconds(30) && !Equals(status = Scalar("SELECT [InzStatus] FROM [dbo].[DispatcherContact] WHERE [LinkId] = N'm1'"), 1))
				Thread.Sleep(200);

			Assert.Equal(1, status);
			string taskId = (string) Scalar("SELECT [ID] FROM [dbo].[DispatcherContact] WHERE [LinkId] = N'm1'");
			Assert.Equal(taskId, queued);
			Assert.Equal("MAIL1", Scalar("SELECT [CampaignId] FROM [dbo].[DispatcherContact] WHERE [LinkId] = N'm1'"));
			Assert.Equal("Q1", acd.GetItemData(DispatcherItemTypes.Contact, taskId, WellKnown.Contact.QueueID));
			Assert.Equal("Late order", acd.GetItemData(DispatcherItemTypes.Contact, taskId, "Attribute4"));
		}
	}
}
