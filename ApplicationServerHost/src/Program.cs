using System;
using System.IO;
using System.Threading;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Server;

namespace ApplicationServerHost
{
	/// <summary>
	/// mono ApplicationServerHost.exe &lt;settings file&gt;: loads and starts the applications and
	/// add-ons that the settings name, serves HTTP, and stops them all on Ctrl+C or end of input.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: mono ApplicationServerHost.exe <settings file>");
				return 2;
			}

			// Registered first: under Mono this sets up the terminal, which must not happen after the log has begun.
			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };

			var monitoring = new ConsoleMonitoring();
			ServerSettings settings;
			try
			{
				settings = ServerSettings.Load(args[0]);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Cannot read the settings file " + args[0] + ": " + ex.Message);
				return 1;
			}
			monitoring.Log("Settings read from " + Path.GetFullPath(args[0]), HostedServer.Source, MonitoringLevel.Information);

			var server = new HostedServer(settings, monitoring);
			server.Load();
			try
			{
				server.Start();
			}
			catch (Exception ex)
			{
				monitoring.Log("Cannot listen on " + server.BaseAddress + ": " + ex.Message, HostedServer.Source, MonitoringLevel.Error);
				server.Stop();
				return 1;
			}

			new Thread(() =>
			{
				while (Console.In.ReadLine() != null) { }
				stop.Set();
			}) { IsBackground = true, Name = "Console input" }.Start();
			monitoring.Log("Running; Ctrl+C or end of input stops", HostedServer.Source, MonitoringLevel.Information);

			stop.WaitOne();
			monitoring.Log("Stopping", HostedServer.Source, MonitoringLevel.Information);
			server.Stop();
			monitoring.Log("Stopped", HostedServer.Source, MonitoringLevel.Information);
			return 0;
		}
	}
}
