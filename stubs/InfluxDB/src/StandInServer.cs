// Stands in for the InfluxDB plugin's management service on the application server, and the InfluxDB
// buckets, fields and read tokens behind it, which can't be had here. It answers the actions that the admin
// console's InfluxDBService sends (getplan, setplan, getfields, setfields, gettokens, createtoken,
// deletetoken) over HTTP on 127.0.0.1, and keeps what it receives in its state file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InfluxDBStub
{
    sealed class StandInServer : IDisposable
    {
        static readonly string[] EditableBucketValues = { "name", "enabled", "description", "retentionSeconds", "shardSeconds", "periodSeconds", "refreshSeconds", "coalesceMs", "heartbeatSeconds" };

        readonly string m_StateFile;
        readonly string m_Token;
        readonly JObject m_State;
        readonly HttpListener m_Listener = new HttpListener();
        Thread m_Thread;

        public string Location { get; private set; }

        public StandInServer(string stateFile, int port, string token)
        {
            m_StateFile = stateFile;
            m_Token = token;
            m_State = JObject.Parse(File.ReadAllText(stateFile));
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Location = "http://127.0.0.1:" + port + "/influxdb/";
            m_Listener.Prefixes.Add(Location);
        }

        public void Start()
        {
            m_Listener.Start();
            m_Thread = new Thread(Serve) { IsBackground = true };
            m_Thread.Start();
        }

        public void Dispose()
        {
            m_Listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = m_Listener.GetContext(); }
                catch (Exception) { return; }

                int status = 200;
                JToken reply;
                string action = context.Request.QueryString["action"];
                try
                {
                    lock (m_State)
                        reply = Answer(context.Request, action);
                }
                catch (StandInError error)
                {
                    status = error.Status;
                    reply = new JObject { ["error"] = error.Message };
                }
                catch (Exception error)
                {
                    status = 500;
                    reply = new JObject { ["error"] = "The stand-in could not handle the request: " + error.Message };
                }
                Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, action, status);

                byte[] body = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        JToken Answer(HttpListenerRequest request, string action)
        {
            if (m_Token != null && request.Headers["Authorization"] != "Bearer " + m_Token)
                throw new StandInError(401, "The request carries no valid session token.");

            switch (action)
            {
            case "getplan":
                return new JObject { ["source"] = m_State["source"], ["configBucket"] = m_State["configBucket"], ["buckets"] = m_State["buckets"], ["periods"] = m_State["periods"] };
            case "setplan":
                return SetPlan(request.QueryString["plan"]);
            case "getfields":
                return new JObject { ["source"] = m_State["source"], ["configBucket"] = m_State["configBucket"], ["measurements"] = m_State["measurements"] };
            case "setfields":
                if (request.HttpMethod != "POST")
                    throw new StandInError(405, "The fields are sent in the body of a POST.");
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    return SetFields(reader.ReadToEnd());
            case "gettokens":
                return new JObject { ["tokens"] = m_State["tokens"] };
            case "createtoken":
                return CreateToken(request.QueryString["description"]);
            case "deletetoken":
                return DeleteToken(request.QueryString["id"]);
            default:
                throw new StandInError(400, "Unknown action '" + action + "'.");
            }
        }

        /// <summary>
        /// The whole plan is checked before any of it is stored. A renamed bucket retires its old name, and
        /// the retention applied becomes what the server enforces.
        /// </summary>
        JToken SetPlan(string plan)
        {
            var buckets = ParseList(plan, "The plan is not a list of buckets.");
            var stored = (JArray)m_State["buckets"];

            foreach (JObject bucket in buckets)
            {
                var name = (string)bucket["name"];
                if (stored.All(b => (string)b["id"] != (string)bucket["id"]))
                    throw new StandInError(400, "The plan names bucket id '" + bucket["id"] + "', which the plugin does not have.");
                if (string.IsNullOrWhiteSpace(name) || buckets.Count(b => (string)b["name"] == name) > 1)
                    throw new StandInError(400, "Every bucket needs a name of its own.");
                int period = (int)bucket["periodSeconds"], refresh = (int)bucket["refreshSeconds"];
                if (refresh > 0 && (period <= 0 || period % refresh != 0))
                    throw new StandInError(400, name + ": the refresh must divide the period.");
                if (!(bool)bucket["enabled"] && (string)bucket["role"] != "history")
                    throw new StandInError(400, name + ": only history buckets can be switched off.");
            }

            var applied = new JArray();
            var retired = new JArray();
            foreach (JObject bucket in buckets)
            {
                var target = (JObject)stored.First(b => (string)b["id"] == (string)bucket["id"]);
                if (EditableBucketValues.All(key => JToken.DeepEquals(target[key], bucket[key])))
                    continue;
                if ((string)target["name"] != (string)bucket["name"])
                    retired.Add(target["name"]);
                foreach (var key in EditableBucketValues)
                    target[key] = bucket[key];
                if ((bool)target["existsOnServer"])
                    target["serverRetentionSeconds"] = target["retentionSeconds"];
                applied.Add(bucket["name"] + ": saved");
            }
            Save();
            return new JObject { ["applied"] = applied, ["retired"] = retired };
        }

        /// <summary>
        /// A field the plugin does not know is counted, not refused; a column the plugin cannot emit stays off.
        /// </summary>
        JToken SetFields(string body)
        {
            var sent = ParseList(body, "The body is not a list of fields.");
            var fields = m_State["measurements"].SelectMany(m => m["fields"]).Cast<JObject>().ToList();

            int applied = 0, unknown = 0;
            var changed = new JArray();
            foreach (JObject choice in sent)
            {
                var field = fields.FirstOrDefault(f => (string)f["measurement"] == (string)choice["measurement"] && (string)f["name"] == (string)choice["name"]);
                if (field == null)
                {
                    unknown++;
                    continue;
                }
                applied++;
                bool realtime = (bool)choice["realtime"] && (bool)field["canRealtime"];
                bool history = (bool)choice["history"] && (bool)field["canHistory"];
                if (realtime != (bool)field["realtime"] || history != (bool)field["history"])
                    changed.Add(field["measurement"] + "." + field["name"]);
                field["realtime"] = realtime;
                field["history"] = history;
            }
            Save();

            int overrides = fields.Count(f => (bool)f["realtime"] != (bool)f["defaultRealtime"] || (bool)f["history"] != (bool)f["defaultHistory"]);
            int series = fields.Where(f => (bool)f["history"]).Sum(f => (int)f["historyNames"]);
            return new JObject { ["applied"] = applied, ["unknown"] = unknown, ["changed"] = changed, ["overrides"] = overrides,
                ["summary"] = series + " history series per entity, in each history bucket." };
        }

        /// <summary>
        /// A new read token may read every bucket that exists on the server.
        /// </summary>
        JToken CreateToken(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
                throw new StandInError(400, "A read token needs a description.");

            var token = new JObject
            {
                ["id"] = Hex(8),
                ["description"] = description,
                ["status"] = "active",
                ["token"] = Convert.ToBase64String(Random(32)),
                ["buckets"] = new JArray(m_State["buckets"].Where(b => (bool)b["existsOnServer"]).Select(b => b["name"]))
            };
            ((JArray)m_State["tokens"]).Add(token);
            Save();
            return token;
        }

        JToken DeleteToken(string id)
        {
            var token = m_State["tokens"].FirstOrDefault(t => (string)t["id"] == id);
            if (token == null)
                throw new StandInError(404, "No read token has the id '" + id + "'.");
            token.Remove();
            Save();
            return new JObject { ["deleted"] = id };
        }

        static JArray ParseList(string text, string refusal)
        {
            try
            {
                var list = JToken.Parse(text ?? string.Empty) as JArray;
                if (list != null && list.All(item => item is JObject))
                    return list;
            }
            catch (JsonException)
            {
            }
            throw new StandInError(400, refusal);
        }

        void Save()
        {
            File.WriteAllText(m_StateFile, m_State.ToString(Formatting.Indented));
        }

        static byte[] Random(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return bytes;
        }

        static string Hex(int count)
        {
            return string.Concat(Random(count).Select(b => b.ToString("x2")));
        }
    }

    sealed class StandInError : Exception
    {
        public int Status { get; private set; }

        public StandInError(int status, string message) : base(message)
        {
            Status = status;
        }
    }
}
