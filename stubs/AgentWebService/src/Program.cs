// Stands in for the agent desktop's web service, which can't be had here. It answers the two commands that
// Belnolia.Client.AgentRealtimeState sends through HttpLink, on 127.0.0.1 until Ctrl+C or end of input:
// ~setinfo keeps an agent's private info under its key (in memory), ~getinfo answers "key=value" with what was
// kept, or an empty reply for a key never set. The body is 7, the agent id, the key and, for ~setinfo, the
// escaped value, one a line; the value is kept and answered in that escaped form.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AgentWebService
{
    static class Program
    {
        static readonly ConcurrentDictionary<string, string> Infos = new ConcurrentDictionary<string, string>();

        static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || args[0] != "--port" || !int.TryParse(args[1], out port))
            {
                Console.Error.WriteLine("usage: mono AgentWebService.exe --port N");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            // The first line tells a caller the address to give HttpLink.
            Console.WriteLine("listening on http://127.0.0.1:" + port + "/");
            stop.WaitOne();
            listener.Close();
            return 0;
        }

        static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                string[] lines = body.Split(new[] { "\r\n" }, StringSplitOptions.None);
                string command = context.Request.Url.Query.TrimStart('?').Split('&')[0];
                string reply = "", value;
                int status = 200;
                if (lines.Length < 3)
                    status = 400;
                else if (command == "~setinfo" && lines.Length == 4)
                    Infos[lines[1] + "\n" + lines[2]] = lines[3];
                else if (command == "~getinfo" && lines.Length == 3)
                    reply = Infos.TryGetValue(lines[1] + "\n" + lines[2], out value) ? lines[2] + "=" + value : "";
                else
                    status = 404;
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
