/*
 * Keeps one Account per mailbox in m_Accounts and works each one over a fresh POP3 session. Poll
 * lists the UIDLs and downloads only ids that are neither remembered in Known nor claimed through
 * MailIdExists. It raises MailItemAdded unless MailItemExists claims the item, and MailItemRemoved
 * for remembered ids the server no longer lists. LoadMessage finds a mail again by its UIDL,
 * because message numbers hold only within one session. SendMessage goes out over SmtpClient
 * through the account whose address matches the sender. Every use of m_Accounts takes its lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Xml;

namespace ZalriRex.Tools.Mail
{
	/// <summary>
	/// Mailboxes on a POP3 server, answered through an SMTP server. Global settings (or the attributes of an
	/// activity's provider configuration, for LoadAccount): Server, Port (110), User, Password, Address (the
	/// mailbox's address, also its context id for the global account), SmtpServer (Server), SmtpPort (25).
	/// Mails stay on the server; each poll tells the new ones (by UIDL) and those that have gone.
	/// </summary>
	public class Pop3MailProvider : IMailProvider2, IMailProvider3
	{
		/// <summary>
		/// Guarded by locking the list itself. Storing under an existing id replaces that account,
		/// which also drops its Known ids and its counters.
		/// </summary>
		private readonly SortedList<string, Account> m_Accounts = new SortedList<string, Account>(StringComparer.OrdinalIgnoreCase);

		public Pop3MailProvider(string providerId)
		{
			ProviderId = providerId;
			GlobalSettings = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
		}

		public string ProviderId { get; private set; }
		public bool Debug { get; set; }
		public NameValueCollection GlobalSettings { get; private set; }

		public event MailItemEventHandler MailItemAdded;
		public event MailItemEventHandler MailItemUpdated;
		public event MailItemEventHandler MailItemRemoved;
		public event MailItemExistsEventHandler MailItemExists;
		public event MailItemSentEventHandler MailItemSent;
		public event MailIdExistsEventHandler MailIdExists;

		/// <summary>Makes the global settings' mailbox, when they name a server.</summary>
		public bool Load(object configuration)
		{
			// Returns true even when no Server is set, so the provider loads with no global
			// mailbox; that account's context id is Address, else ProviderId.
			if (!string.IsNullOrEmpty(GlobalSettings["Server"]))
			{
				Account account = new Account(this, GlobalSettings["Address"] ?? ProviderId, GlobalSettings);
				lock (m_Accounts)
					m_Accounts[account.ContextId] = account;
			}

			return true;
		}

		public bool LoadAccount(XmlNode configuration, string accountId)
		{
			NameValueCollection settings = new NameValueCollection(StringComparer.OrdinalIgnoreCase);

			foreach (XmlAttribute attribute in configuration.Attributes)
				settings[attribute.Name] = attribute.Value;

			if (string.IsNullOrEmpty(settings["Server"]))
				return false;

			lock (m_Accounts)
				m_Accounts[accountId] = new Account(this, accountId, settings);

			return true;
		}

		public void UnloadAccount(string accountId)
		{
			lock (m_Accounts)
				m_Accounts.Remove(accountId);
		}

		public bool Start() { return true; }

		public void Unload()
		{
			lock (m_Accounts)
				m_Accounts.Clear();
		}

		public IMailContext GetContext(string contextId)
		{
			Account account;

			lock (m_Accounts)
				return m_Accounts.TryGetValue(contextId ?? "", out account) ? account : null;
		}

		/// <summary>Polls every mailbox once.</summary>
		public void Poll()
		{
			Account [] accounts;

			// The accounts are copied out so the slow network polls run without holding the lock,
			// and accounts loaded or unloaded meanwhile cannot break the loop.
			lock (m_Accounts)
				accounts = m_Accounts.Values.ToArray();

			foreach (Account account in accounts)
			{
				// One mailbox failing only sets its LastError, which DumpHtmlStatus shows; the
				// other mailboxes are still polled, and a later good poll clears the error.
				try
				{
					account.Poll();
					account.LastError = null;
				}
				catch (Exception exception)
				{
					account.LastError = exception.Message;
				}
			}
		}

		public IMailItem LoadMessage(IMailContext context, string linkId)
		{
			Account account = context as Account;

			if (account == null)
				return null;

			using (Pop3Session session = account.Open())
			{
				int number;
				// The UIDL list maps linkId to this session's message number; a mail no longer on
				// the server gives null.
				return session.ListIds().TryGetValue(linkId, out number) ? account.Read(session, number, linkId) : null;
			}
		}

		/// <summary>Sends through the SMTP server of the mailbox the message is from (else the first one).</summary>
		public void SendMessage(MailMessage message)
		{
			Account account;

			// Takes the first account whose Address equals the From address, ignoring case; with
			// no From or no match, it takes the first in context-id order.
			lock (m_Accounts)
				account = m_Accounts.Values.FirstOrDefault(a => message.From != null && string.Equals(a.Description, message.From.Address, StringComparison.OrdinalIgnoreCase)) ?? m_Accounts.Values.FirstOrDefault();

			if (account == null)
				throw new InvalidOperationException("Mail provider " + ProviderId + " has no mailbox to send from.");

			// An exception from Send propagates before Sent is counted or MailItemSent is raised.
			using (SmtpClient client = new SmtpClient(account.Settings["SmtpServer"] ?? account.Settings["Server"], Number(account.Settings["SmtpPort"], 25)))
				client.Send(message);

			account.Sent++;
			MailItemSent?.Invoke(account, message);
		}

		public void DumpHtmlStatus(StringBuilder builder)
		{
			builder.AppendFormat("				<table class=\"Pop3\" provider=\"{0}\" debug=\"{1}\">", HttpUtility.HtmlAttributeEncode(ProviderId), Debug).AppendLine();

			lock (m_Accounts)
			{
				foreach (Account account in m_Accounts.Values)
				{
					builder.AppendFormat("					<tr context=\"{0}\"><td>{1}@{2}:{3}</td><td>{4} on the server</td><td>{5} read</td><td>{6} sent</td><td>{7}</td></tr>",
						HttpUtility.HtmlAttributeEncode(account.ContextId), HttpUtility.HtmlEncode(account.Settings["User"]), HttpUtility.HtmlEncode(account.Settings["Server"]),
						Number(account.Settings["Port"], 110), account.Known.Count, account.ReadCount, account.Sent, HttpUtility.HtmlEncode(account.LastError ?? "")).AppendLine();
				}
			}

			builder.AppendLine("				</table>");
		}

		private static int Number(string value, int defaultValue)
		{
			int number;
			return int.TryParse(value, out number) ? number : defaultValue;
		}

		/// <summary>A mailbox: its context for the controller.</summary>
		private class Account : IMailContext
		{
			private readonly Pop3MailProvider m_Provider;

			public Account(Pop3MailProvider provider, string contextId, NameValueCollection settings)
			{
				m_Provider = provider;
				ContextId = contextId;
				Settings = settings;
				PrimaryAddress = new BaseMailAddress(settings["Address"] ?? "");
			}

			public IMailProvider Provider { get { return m_Provider; } }
			public string ContextId { get; private set; }
			public IMailAddress PrimaryAddress { get; private set; }
			public string Description { get { return PrimaryAddress.Address; } }
			public NameValueCollection Settings { get; private set; }
			/// <summary>
			/// UIDLs already handled, kept only in memory, so a newly made Account offers every
			/// mail on the server again through MailIdExists and MailItemExists.
			/// </summary>
			public HashSet<string> Known = new HashSet<string>();
			public int ReadCount;
			public int Sent;
			public string LastError;

			public Pop3Session Open()
			{
				return new Pop3Session(Settings["Server"], Number(Settings["Port"], 110), Settings["User"], Settings["Password"]);
			}

			public IMailItem Read(Pop3Session session, int number, string linkId)
			{
				// The whole message is fetched and handed to MimeReader.Read; the UIDL becomes
				// LinkId so LoadMessage can find the mail later.
				BaseMailItem item = MimeReader.Read(this, session.Retrieve(number));
				item.LinkId = linkId;
				ReadCount++;
				return item;
			}

			public void Poll()
			{
				using (Pop3Session session = Open())
				{
					Dictionary<string, int> ids = session.ListIds();

					foreach (KeyValuePair<string, int> id in ids)
					{
						// Known ids, and ids the MailIdExists handler reports as already held, are
						// skipped without downloading; remembering them keeps the handler from
						// being asked again.
						if (Known.Contains(id.Key) || (m_Provider.MailIdExists != null && m_Provider.MailIdExists(this, id.Key)))
						{
							Known.Add(id.Key);
							continue;
						}

						// If this read throws, the id is not remembered and the exception ends
						// this poll, so the mail is tried again next time. Otherwise the id is
						// remembered even when MailItemExists claims the item, so each mail is
						// downloaded at most once while Known lasts.
						IMailItem item = Read(session, id.Value, id.Key);

						if (m_Provider.MailItemExists == null || !m_Provider.MailItemExists(this, item))
							m_Provider.MailItemAdded?.Invoke(this, item);

						Known.Add(id.Key);
					}

					// ToList first, because Known changes inside the loop. E.g. Known {a, b} and
					// server ids {b, c}: c is read and added, then a is removed with an item that
					// carries only its LinkId.
					foreach (string gone in Known.Where(k => !ids.ContainsKey(k)).ToList())
					{
						Known.Remove(gone);
						m_Provider.MailItemRemoved?.Invoke(this, new BaseMailItem(this) { LinkId = gone });
					}
				}
			}
		}

		/// <summary>One POP3 conversation (RFC 1939): USER/PASS at the start, QUIT at the end.</summary>
		private class Pop3Session : IDisposable
		{
			private static readonly Encoding s_Latin1 = Encoding.GetEncoding(28591);
			private readonly TcpClient m_Client;
			private readonly StreamReader m_Reader;
			private readonly StreamWriter m_Writer;

			public Pop3Session(string server, int port, string user, string password)
			{
				// A server that stays silent for 30 seconds makes the read fail with an
				// IOException, which Poll records as LastError.
				m_Client = new TcpClient(server, port) { ReceiveTimeout = 30000, SendTimeout = 30000 };
				m_Reader = new StreamReader(m_Client.GetStream(), s_Latin1);
				m_Writer = new StreamWriter(m_Client.GetStream(), s_Latin1) { NewLine = "\r\n", AutoFlush = true };
				// Greeting, then USER and PASS. Any reply not starting with +OK throws, and the
				// message names only the command word, so the password never appears in it.
				Expect(null);
				Expect("USER " + user);
				Expect("PASS " + password);
			}

			private string Expect(string command)
			{
				if (command != null)
					m_Writer.WriteLine(command);

				string line = m_Reader.ReadLine();

				if (line == null || !line.StartsWith("+OK", StringComparison.Ordinal))
					throw new IOException("POP3 " + (command == null ? "greeting" : command.Split(' ')[0]) + ": " + line);

				return line;
			}

			/// <summary>
			/// Reads a multi-line reply up to its lone "." and removes the stuffed leading dot; a
			/// closed connection simply ends it. The reads are lazy, so callers take the whole list
			/// before sending another command.
			/// </summary>
			private IEnumerable<string> ReadLines()
			{
				string line;

				while ((line = m_Reader.ReadLine()) != null && line != ".")
					yield return line.StartsWith("..", StringComparison.Ordinal) ? line.Substring(1) : line;
			}

			/// <summary>Message number by unique id.</summary>
			public Dictionary<string, int> ListIds()
			{
				Dictionary<string, int> ids = new Dictionary<string, int>();
				Expect("UIDL");

				foreach (string line in ReadLines().ToList())
				{
					// Each line is "number uid". Lines of another shape are skipped, a non-numeric
					// number throws, and a repeated uid keeps the last number.
					string [] parts = line.Split(new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

					if (parts.Length == 2)
						ids[parts[1]] = int.Parse(parts[0]);
				}

				return ids;
			}

			public string Retrieve(int number)
			{
				Expect("RETR " + number);
				return string.Join("\r\n", ReadLines().ToList()) + "\r\n";
			}

			public void Dispose()
			{
				try { m_Writer.WriteLine("QUIT"); m_Reader.ReadLine(); }
				catch (IOException) { }
				m_Client.Close();
			}
		}
	}
}
