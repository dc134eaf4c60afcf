// Stands in for the InfluxDB plugin's management service on the application server, which can't be had
// here: the console program that serves the stand-in on 127.0.0.1 until Ctrl+C or end of input.
using System;
using System.Threading;

namespace InfluxDBStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            string stateFile = null, token = null;
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--token" && i + 1 < args.Length) token = args[++i];
                else stateFile = args[i];
            }
            if (stateFile == null)
            {
                Console.Error.WriteLine("usage: mono InfluxDBStub.exe <state file> [--port N] [--token bearer-token]");
                return 2;
            }

            using (var server = new StandInServer(stateFile, port, token))
            {
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();

                server.Start();
                // The first line tells a caller the location to put in the session's "influxdb" entry.
                Console.WriteLine("listening on " + server.Location);
                stop.WaitOne();
            }
            return 0;
        }
    }
}
