// Stands in for Salesforce, which can't be had here: the console program that serves the stand-in on
// 127.0.0.1 until Ctrl+C or end of input.
using System;
using System.Threading;

namespace SalesForceStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            string stateFile = null;
            int port = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else stateFile = args[i];
            }
            if (stateFile == null)
            {
                Console.Error.WriteLine("usage: mono SalesForceStub.exe <state file> [--port N]");
                return 2;
            }

            using (var server = new StandInServer(stateFile, port))
            {
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();

                server.Start();
                // The first line tells a caller the login address to put in the plugin's "LoginURI" setting.
                Console.WriteLine("listening on " + server.LoginUri);
                stop.WaitOne();
            }
            return 0;
        }
    }
}
