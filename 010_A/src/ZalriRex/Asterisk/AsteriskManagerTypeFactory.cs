using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Asterisk
{
	/// <summary>
	/// Makes the recording managers that the SIP server asks for by the factory's name. The
	/// arguments are { domain, host, port, user, password, ..., recording mode, start command
	/// lines, stop command lines }: the connection fields may be fewer, the last three are always
	/// the mode and the two command lists.
	/// </summary>
	public class AsteriskManagerTypeFactory : IApplicationServerTypeFactory
	{
		public object CreateInstance(object[] arguments)
		{
			int count = arguments.Length;
			Func<int, string> field = i => i < count - 3 && arguments[i] != null ? arguments[i].ToString() : null;
			return new AsteriskManager(field(0), field(1), field(2), field(3), field(4),
				(int)arguments[count - 3], (string[])arguments[count - 2], (string[])arguments[count - 1]);
		}
	}

	/// <summary>
	/// A connection to the PBX's manager interface (text actions over TCP) that starts and stops
	/// recordings with the configured command lines. The lines' placeholders are:
	/// {0} monitor id (channel), {1} base path (empty), {2} file name with extension, {3} folder,
	/// {4} file name without extension, {5} recording id, {6} sequence, {7} domain, {8} format.
	/// </summary>
	public class AsteriskManager : IApplicationServerCustomObject
	{
		public const int DefaultPort = 5038;
		private const int TimeoutMilliseconds = 5000;

		private readonly object m_Lock = new object();
		private TcpClient m_Client;
		private StreamReader m_Reader;
		private Stream m_Stream;

		public AsteriskManager(string domain, string host, string port, string user, string password, int recordingMode, string[] startCommand, string[] stopCommand)
		{
			Domain = domain;
			Host = host;
			int number;
			Port = int.TryParse(port, out number) ? number : DefaultPort;
			User = user;
			Password = password;
			RecordingMode = recordingMode;
			StartCommand = startCommand ?? new string[0];
			StopCommand = stopCommand ?? new string[0];
		}

		public string Domain { get; private set; }
		public string Host { get; private set; }
		public int Port { get; private set; }
		public string User { get; private set; }
		public string Password { get; private set; }
		public int RecordingMode { get; private set; }
		public string[] StartCommand { get; private set; }
		public string[] StopCommand { get; private set; }

		/// <summary>
		/// "StartRecording" { monitor id, file with extension, file without extension, folder,
		/// recording id, sequence, format } and "StopRecording" { monitor id }: sends the action and
		/// returns true when the PBX answers Success.
		/// </summary>
		public object Invoke(string action, object[] arguments)
		{
			string[] lines;
			object[] values;
			if (action == "StartRecording")
			{
				lines = StartCommand;
				values = new object[] { arguments[0], "", arguments[1], arguments[3], arguments[2], arguments[4], arguments[5], Domain, arguments[6] };
			}
			else if (action == "StopRecording")
			{
				lines = StopCommand;
				values = new object[] { arguments[0], "", "", "", "", "", "", Domain, "" };
			}
			else
				throw new NotSupportedException(action);

			string text = string.Join("\r\n", lines.Select(line => string.Format(line.Trim('\n'), values))) + "\r\n\r\n";
			lock (m_Lock)
			{
				try
				{
					return Send(text);
				}
				catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
				{
					Log("Manager " + Host + ":" + Port + " " + action + ": " + ex.Message, MonitoringLevel.Error);
					Disconnect();
					return false;
				}
			}
		}

		private bool Send(string text)
		{
			if (m_Client == null)
				Connect();
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			m_Stream.Write(bytes, 0, bytes.Length);
			return IsSuccess(ReadBlock());
		}

		/// <summary>Connects, reads the greeting line and logs in when a user is given.</summary>
		private void Connect()
		{
			m_Client = new TcpClient();
			m_Client.ReceiveTimeout = TimeoutMilliseconds;
			m_Client.SendTimeout = TimeoutMilliseconds;
			m_Client.Connect(Host, Port);
			m_Stream = m_Client.GetStream();
			m_Reader = new StreamReader(m_Stream, Encoding.ASCII);
			string greeting = m_Reader.ReadLine();
			Log("Manager connected to " + Host + ":" + Port + " (" + greeting + ")", MonitoringLevel.Information);
			if (!string.IsNullOrEmpty(User))
			{
				byte[] login = Encoding.ASCII.GetBytes("Action: Login\r\nUsername: " + User + "\r\nSecret: " + Password + "\r\n\r\n");
				m_Stream.Write(login, 0, login.Length);
				if (!IsSuccess(ReadBlock()))
					throw new IOException("login refused");
			}
		}

		/// <summary>The header lines of one answer, up to the blank line.</summary>
		private List<string> ReadBlock()
		{
			var lines = new List<string>();
			string line;
			while ((line = m_Reader.ReadLine()) != null && line.Length > 0)
				lines.Add(line);
			if (line == null)
				throw new IOException("connection closed");
			return lines;
		}

		private static bool IsSuccess(List<string> lines)
		{
			return lines.Any(l => l.StartsWith("Response:", StringComparison.OrdinalIgnoreCase) && l.IndexOf("Success", StringComparison.OrdinalIgnoreCase) > 0);
		}

		private void Disconnect()
		{
			try { m_Client?.Close(); }
			catch (Exception) { }
			m_Client = null;
			m_Reader = null;
			m_Stream = null;
		}

		private static void Log(string message, MonitoringLevel level)
		{
			(AsteriskAddon.m_monitor ?? BaseApplication.Monitoring).Log(message, "AsteriskManager", level);
		}
	}
}
