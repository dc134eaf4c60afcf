// Stands in for SQL Server, which can't be had here: a TDS listener on 127.0.0.1 for System.Data.SqlClient
// that runs the statements on PostgreSQL (through Npgsql).
// mono TdsServer.exe [--port n] [--postgres host:port] [--user name --password word] [--database name] [--trace true]
// Each login opens a PostgreSQL connection to the login's database (or --database when it names none), with the
// login's user and password, or --user/--password when given. Port 0 (the default) takes a free port.
// --trace true writes each statement as run on PostgreSQL, and each error, to the standard error.
// The first line written is "listening on <port>"; end of input stops it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TdsServer
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var settings = new ServerSettings();
			int port = 0;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--postgres": settings.Postgres = args[i + 1]; break;
					case "--user": settings.User = args[i + 1]; break;
					case "--password": settings.Password = args[i + 1]; break;
					case "--database": settings.Database = args[i + 1]; break;
					case "--trace": settings.Trace = bool.Parse(args[i + 1]); break;
					default:
						Console.Error.WriteLine("usage: TdsServer.exe [--port n] [--postgres host:port] [--user name --password word] [--database name] [--trace true]");
						return 2;
				}
			}

			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			var accepting = new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						new Thread(() => new TdsSession(client, settings).Run()) { IsBackground = true }.Start();
					}
				}
				catch (SocketException) { }
				catch (ObjectDisposedException) { }
			}) { IsBackground = true };
			accepting.Start();

			Console.WriteLine("listening on " + ((IPEndPoint) listener.LocalEndpoint).Port);
			Console.Out.Flush();
			while (Console.In.ReadLine() != null) { }
			listener.Stop();
			return 0;
		}
	}

	public class ServerSettings
	{
		public string Postgres = "127.0.0.1:5432";
		public string User;
		public string Password;
		public string Database = "postgres";
		public bool Trace;
	}
}
