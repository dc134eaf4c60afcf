// Stands in for a mail server (POP3 and SMTP on 127.0.0.1) that the test machine does not run.
// mono MailServer.exe <maildrop folder> <outbox folder> [--pop3 port] [--smtp port] [--user name] [--password word]
// POP3 (RFC 1939) serves the maildrop's *.eml files in name order, their unique id being the file name;
// DELE removes a file at QUIT. SMTP (RFC 5321) writes each mail it takes into the outbox as <time>-<n>.eml.
// Port 0 takes a free port. The first line written is "POP3 <port> SMTP <port>"; end of input stops it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MailServer
{
	public static class Program
	{
		private static readonly Encoding s_Latin1 = Encoding.GetEncoding(28591);
		private static string s_MailDrop, s_Outbox, s_User = "user", s_Password = "password";
		private static int s_Received;

		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: MailServer.exe <maildrop folder> <outbox folder> [--pop3 port] [--smtp port] [--user name] [--password word]");
				return 2;
			}

			s_MailDrop = args[0];
			s_Outbox = args[1];
			int pop3Port = 110, smtpPort = 25;

			for (int index = 2; index + 1 < args.Length; index += 2)
			{
				switch (args[index])
				{
					case "--pop3": pop3Port = int.Parse(args[index + 1]); break;
					case "--smtp": smtpPort = int.Parse(args[index + 1]); break;
					case "--user": s_User = args[index + 1]; break;
					case "--password": s_Password = args[index + 1]; break;
				}
			}

			Directory.CreateDirectory(s_MailDrop);
			Directory.CreateDirectory(s_Outbox);
			TcpListener pop3 = Listen(pop3Port, Pop3);
			TcpListener smtp = Listen(smtpPort, Smtp);
			Console.WriteLine("POP3 " + ((IPEndPoint) pop3.LocalEndpoint).Port + " SMTP " + ((IPEndPoint) smtp.LocalEndpoint).Port);
			Console.Out.Flush();

			while (Console.ReadLine() != null) { }

			pop3.Stop();
			smtp.Stop();
			return 0;
		}

		private static TcpListener Listen(int port, Action<StreamReader, StreamWriter> serve)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();

			new Thread(() =>
			{
				while (true)
				{
					TcpClient client;

					try { client = listener.AcceptTcpClient(); }
					catch (SocketException) { return; }
					catch (ObjectDisposedException) { return; }

					ThreadPool.QueueUserWorkItem(_ =>
					{
						using (client)
						{
							try
							{
								NetworkStream stream = client.GetStream();
								serve(new StreamReader(stream, s_Latin1), new StreamWriter(stream, s_Latin1) { NewLine = "\r\n", AutoFlush = true });
							}
							catch (IOException) { }
						}
					});
				}
			}) { IsBackground = true }.Start();

			return listener;
		}

		private static void Pop3(StreamReader reader, StreamWriter writer)
		{
			writer.WriteLine("+OK POP3 ready");
			string user = null;
			bool authorized = false;
			List<string> files = null;
			HashSet<int> deleted = new HashSet<int>();
			string line;

			while ((line = reader.ReadLine()) != null)
			{
				string [] parts = line.Split(new [] { ' ' }, 2);
				string command = parts[0].ToUpperInvariant();
				string argument = parts.Length > 1 ? parts[1] : null;
				int number = 0;
				bool valid = authorized && argument != null && int.TryParse(argument, out number) && number >= 1 && number <= files.Count && !deleted.Contains(number);

				if (command == "QUIT")
				{
					if (authorized)
						foreach (int gone in deleted)
							File.Delete(files[gone - 1]);

					writer.WriteLine("+OK bye");
					return;
				}
				else if (command == "USER")
				{
					user = argument;
					writer.WriteLine("+OK");
				}
				else if (command == "PASS")
				{
					// USER and PASS are taken in any state, and a later good PASS reads the folder
					// again. RFC 1939 allows them only before sign-in.
					authorized = user == s_User && argument == s_Password;

					if (authorized)
						files = Directory.GetFiles(s_MailDrop, "*.eml").OrderBy(f => f, StringComparer.Ordinal).ToList();

					writer.WriteLine(authorized ? "+OK " + files.Count + " messages" : "-ERR wrong user or password");
				}
				else if (!authorized)
				{
					writer.WriteLine("-ERR not signed in");
				}
				else if (command == "STAT")
				{
					writer.WriteLine("+OK " + Live(files, deleted).Count() + " " + Live(files, deleted).Sum(n => new FileInfo(files[n - 1]).Length));
				}
				else if ((command == "LIST" || command == "UIDL") && argument == null)
				{
					writer.WriteLine("+OK");

					foreach (int live in Live(files, deleted))
						writer.WriteLine(live + " " + (command == "LIST" ? new FileInfo(files[live - 1]).Length.ToString() : Path.GetFileNameWithoutExtension(files[live - 1])));

					writer.WriteLine(".");
				}
				else if ((command == "LIST" || command == "UIDL") && valid)
				{
					writer.WriteLine("+OK " + number + " " + (command == "LIST" ? new FileInfo(files[number - 1]).Length.ToString() : Path.GetFileNameWithoutExtension(files[number - 1])));
				}
				else if (command == "RETR" && valid)
				{
					writer.WriteLine("+OK");

					foreach (string text in File.ReadAllText(files[number - 1], s_Latin1).Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
						writer.WriteLine(text.StartsWith(".", StringComparison.Ordinal) ? "." + text : text);

					writer.WriteLine(".");
				}
				else if (command == "DELE" && valid)
				{
					deleted.Add(number);
					writer.WriteLine("+OK");
				}
				else if (command == "NOOP")
				{
					writer.WriteLine("+OK");
				}
				else if (command == "RSET")
				{
					deleted.Clear();
					writer.WriteLine("+OK");
				}
				else
				{
					writer.WriteLine("-ERR " + command);
				}
			}
		}

		private static IEnumerable<int> Live(List<string> files, HashSet<int> deleted)
		{
			return Enumerable.Range(1, files.Count).Where(n => !deleted.Contains(n));
		}

		private static void Smtp(StreamReader reader, StreamWriter writer)
		{
			writer.WriteLine("220 127.0.0.1 SMTP ready");
			string from = null;
			List<string> to = new List<string>();
			string line;

			while ((line = reader.ReadLine()) != null)
			{
				string command = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();

				if (command == "HELO" || command == "EHLO")
				{
					writer.WriteLine("250 127.0.0.1");
				}
				else if (command == "MAIL")
				{
					from = line.Substring(line.IndexOf(':') + 1).Trim();
					to.Clear();
					writer.WriteLine("250 OK");
				}
				else if (command == "RCPT")
				{
					// RCPT is taken even without an earlier MAIL; RFC 5321 answers that with 503.
					to.Add(line.Substring(line.IndexOf(':') + 1).Trim());
					writer.WriteLine("250 OK");
				}
				else if (command == "DATA")
				{
					if (from == null || to.Count == 0)
					{
						writer.WriteLine("503 MAIL and RCPT first");
						continue;
					}

					writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
					StringBuilder mail = new StringBuilder();
					mail.Append("X-Envelope-From: ").Append(from).Append("\r\n");
					mail.Append("X-Envelope-To: ").Append(string.Join(", ", to)).Append("\r\n");

					while ((line = reader.ReadLine()) != null && line != ".")
						mail.Append(line.StartsWith("..", StringComparison.Ordinal) ? line.Substring(1) : line).Append("\r\n");

					string name = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Interlocked.Increment(ref s_Received) + ".eml";
					File.WriteAllText(Path.Combine(s_Outbox, name + ".part"), mail.ToString(), s_Latin1);
					File.Move(Path.Combine(s_Outbox, name + ".part"), Path.Combine(s_Outbox, name));
					from = null;
					writer.WriteLine("250 OK queued as " + name);
				}
				else if (command == "RSET" || command == "NOOP")
				{
					from = command == "RSET" ? null : from;
					writer.WriteLine("250 OK");
				}
				else if (command == "QUIT")
				{
					writer.WriteLine("221 bye");
					return;
				}
				else
				{
					writer.WriteLine("502 " + command);
				}
			}
		}
	}
}
