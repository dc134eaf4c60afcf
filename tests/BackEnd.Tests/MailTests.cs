/*
 * Starts the mail controller in offline mode inside a SignOnServer, with one POP3 provider named
 * "pop3" reading from a mail server process. It checks the controller's HTTP status page, its
 * dispatcher registration, settings reload, debug switches and command routing. The constructor
 * writes one message into the maildrop before the server starts. Status fetches "mail/" and
 * requires 200, and most tests search that HTML for fragments. MailServerStandIn, also used by
 * MailDatabaseTests, builds the mail server project if needed, runs it on ports the system picks,
 * and deletes its temp folder when disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Belnolia.Links.Mail;
using Xunit;
using ZalriRex.Dispatcher;

namespace BackEnd.Tests
{
	/// <summary>
	/// The mail controller (006) in the application server, offline (its SQL Server mail database can't be had
	/// here), with the POP3/SMTP provider reading the mailbox of the mail server stand-in (stubs/MailServer).
	/// </summary>
	public class MailTests : IDisposable
	{
		/// <summary>
		/// What follows "Id:" names the provider, so the keys ending in "pop3" and "sales" give two
		/// separate providers.
		/// </summary>
		private const string ProviderKey = "Provider:ZalriRex.Tools.Mail.Pop3MailProvider, ZalriRex.ApplicationServer;Id:";
		private readonly MailServerStandIn mailServer = new MailServerStandIn();
		private readonly SignOnServer server;

		public MailTests()
		{
			File.WriteAllText(Path.Combine(mailServer.MailDrop, "m1.eml"),
				"From: Ann Lee <ann@example.org>\r\nTo: support@example.com\r\nSubject: Late order\r\nDate: Mon, 14 Dec 2026 10:00:00 +0000\r\n\r\nMy order is late.\r\n");
			// OfflineMode keeps the controller from needing its database; the only other setting
			// is the pop3 provider.
			server = new SignOnServer((settings, folder) => settings.Applications.Add(SignOnServer.Entry("mail", "ZalriRex.MailController.MailControllerApplication, ZalriRex.MailController",
				"OfflineMode", "True", ProviderKey + "pop3", Mailbox("support@example.com"))));
		}

		public void Dispose()
		{
			server.Dispose();
			mailServer.Dispose();
		}

		/// <summary>
		/// The Address part is the mailbox the provider serves; the status page shows it as the
		/// row's context.
		/// </summary>
		private string Mailbox(string address)
		{
			return "Server=127.0.0.1;Port=" + mailServer.Pop3Port + ";User=user;Password=password;Address=" + address + ";SmtpPort=" + mailServer.SmtpPort;
		}

		private string Status()
		{
			var reply = server.Send("GET", "mail/");
			Assert.Equal(200, reply.Status);
			return reply.Body;
		}

		[Fact]
		public void OfflineStart_LoadsTheSettingsProviders_AndThePathGivesTheirStatus()
		{
			string status = Status();

			Assert.Contains("<tr name=\"pop3\" type=\"ZalriRex.Tools.Mail.Pop3MailProvider, ZalriRex.ApplicationServer", status);
			// The account row shows user, host and the POP3 port the mail server reported.
			Assert.Contains("<tr context=\"support@example.com\"><td>user@127.0.0.1:" + mailServer.Pop3Port + "</td>", status);
		}

		[Fact]
		public void AMultiAccountProvider_IsRegisteredWithTheDispatchersMailService()
		{
			var dispatcher = new DispatcherClient(server.Server.Dispatcher, DispatcherItemTypes.Service, DispatcherEventTypes.All, DispatcherDataModes.Read);

			// The provider is registered under its name, with a value naming the application, the
			// provider and its MultiAccount kind.
			Assert.Equal("mail&pop3&MultiAccount", dispatcher.GetItemData(DispatcherItemTypes.Service, MailConstants.DispatcherEmailProviders, "pop3"));
		}

		[Fact]
		public void ASettingsChange_ReloadsTheProviders()
		{
			// Adds a second provider at runtime; the status is read straight after, with no wait.
			server.Server.DomainSettings.GetApplicationSettings("mail").SetSetting(ProviderKey + "sales", Mailbox("sales@example.com"));

			string status = Status();
			Assert.Contains("<tr name=\"pop3\"", status);
			Assert.Contains("<tr name=\"sales\"", status);
			Assert.Contains("<tr context=\"sales@example.com\">", status);
		}

		[Fact]
		public void GetV2ControlID_LoadsTheLinkedMailFromTheMailbox()
		{
			// Loads the message whose link is m1 from the mailbox given as context; the provider's
			// counter then shows one mail read.
			Assert.Equal(200, server.Send("GET", "mail/?cmd=GetV2ControlID&contextid=support@example.com&emllink=m1").Status);

			Assert.Contains("<td>1 read</td>", Status());
		}

		[Fact]
		public void DebugOnAndOff_SwitchTheNamedProviderOrAll()
		{
			server.Server.DomainSettings.GetApplicationSettings("mail").SetSetting(ProviderKey + "sales", Mailbox("sales@example.com"));

			// DebugOn with an id switches only that provider, while DebugOff without an id
			// switches all of them.
			Assert.Equal(200, server.Send("GET", "mail/?cmd=DebugOn&id=sales").Status);
			Assert.Contains("provider=\"sales\" debug=\"True\"", Status());
			Assert.Contains("provider=\"pop3\" debug=\"False\"", Status());

			Assert.Equal(200, server.Send("GET", "mail/?cmd=DebugOff").Status);
			Assert.Contains("provider=\"sales\" debug=\"False\"", Status());
		}

		[Fact]
		public void ARequestWithoutACommandOrWithAnUnknownOne_Gets404()
		{
			// The first request lacks cmd and the second names an unknown one; both get 404.
			Assert.Equal(404, server.Send("GET", "mail/?id=1").Status);
			Assert.Equal(404, server.Send("GET", "mail/?cmd=Nothing").Status);
		}

		/// <summary>The mail server stand-in as its own process, on free ports, over a temporary maildrop and outbox.</summary>
		internal sealed class MailServerStandIn : IDisposable
		{
			private readonly Process m_Process;
			/// <summary>
			/// A fresh folder per instance; the "N" format gives 32 hex digits without hyphens.
			/// </summary>
			public readonly string Folder = Path.Combine(Path.GetTempPath(), "mail-" + Guid.NewGuid().ToString("N"));
			public readonly int Pop3Port, SmtpPort;

			public MailServerStandIn()
			{
				string root = AppDomain.CurrentDomain.BaseDirectory;
				while (!File.Exists(Path.Combine(root, "stubs", "MailServer", "MailServer.csproj")))
					root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
				string project = Path.Combine(root, "stubs", "MailServer");
				string exe = Path.Combine(project, "bin", "Debug", "net48", "MailServer.exe");
				if (!File.Exists(exe))
					Run("dotnet", "build \"" + project + "\" -c Debug").WaitForExit();

				// Only the maildrop is created here; the outbox path is handed to the process as
				// it is.
				Directory.CreateDirectory(MailDrop);
				// Port 0 for both protocols lets the system choose free ports, which the process
				// reports on its first output line.
				m_Process = Run("mono", "\"" + exe + "\" \"" + MailDrop + "\" \"" + Path.Combine(Folder, "outbox") + "\" --pop3 0 --smtp 0");
				// The first line is split on spaces, and its second and fourth words are the
				// ports: a line "a 40001 b 40002" gives POP3 40001 and SMTP 40002.
				string[] ports = m_Process.StandardOutput.ReadLine().Split(' ');
				Pop3Port = int.Parse(ports[1]);
				SmtpPort = int.Parse(ports[3]);
			}

			/// <summary>
			/// Computed on each read from Folder.
			/// </summary>
			public string MailDrop { get { return Path.Combine(Folder, "maildrop"); } }

			private static Process Run(string program, string arguments)
			{
				return Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
			}

			public void Dispose()
			{
				m_Process.StandardInput.Close();
				if (!m_Process.WaitForExit(5000))
					m_Process.Kill();
				// A folder that can't be deleted is left behind rather than failing the test.
				try { Directory.Delete(Folder, true); } catch (IOException) { }
			}
		}
	}
}
