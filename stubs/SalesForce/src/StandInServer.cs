// Stands in for Salesforce, which can't be had here. It answers what the SalesForce plugin sends over HTTP on
// 127.0.0.1: the OAuth password login (POST /services/oauth2/token), SOQL queries of the form
// "SELECT f1,f2 FROM Object [WHERE Field='value']" (GET .../query?q=), creating a record (POST .../sobjects/Type/)
// and updating one (PATCH .../sobjects/Type/Id). Records, and what it receives, are kept in its state file.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SalesForceStub
{
    /// <summary>
    /// One background thread takes requests one at a time and answers each under a lock on the
    /// parsed state. Login tokens live only in memory, while records are rewritten to the state
    /// file after every create or update. Errors become the JSON shape that the login endpoint or
    /// the data endpoints each use.
    /// </summary>
    sealed class StandInServer : IDisposable
    {
        const string LoginPath = "/services/oauth2/token";
        static readonly Regex DataPath = new Regex(@"^/services/data/v[0-9.]+/(?<rest>.*)$");
        static readonly Regex Soql = new Regex(@"^\s*SELECT\s+(?<fields>\w+(\s*,\s*\w+)*)\s+FROM\s+(?<type>\w+)(\s+WHERE\s+(?<field>\w+)\s*=\s*'(?<value>([^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);

        readonly string m_StateFile;
        readonly JObject m_State;
        readonly HashSet<string> m_Sessions = new HashSet<string>();
        readonly HttpListener m_Listener = new HttpListener();
        readonly string m_Instance;
        Thread m_Thread;

        public string LoginUri { get { return m_Instance + LoginPath; } }

        public StandInServer(string stateFile, int port)
        {
            m_StateFile = stateFile;
            m_State = JObject.Parse(File.ReadAllText(stateFile));
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            m_Instance = "http://127.0.0.1:" + port;
            m_Listener.Prefixes.Add(m_Instance + "/");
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

        sealed class StandInError : Exception
        {
            public readonly int Status;
            public readonly string Code;
            public StandInError(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        void Serve()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = m_Listener.GetContext(); }
                catch (Exception) { return; }

                int status = 200;
                JToken reply;
                try
                {
                    lock (m_State)
                        reply = Answer(context.Request, ref status);
                }
                catch (StandInError error)
                {
                    status = error.Status;
                    reply = context.Request.Url.AbsolutePath == LoginPath
                        ? new JObject { ["error"] = error.Code, ["error_description"] = error.Message }
                        : new JArray(new JObject { ["message"] = error.Message, ["errorCode"] = error.Code });
                }
                catch (Exception error)
                {
                    status = 500;
                    reply = new JArray(new JObject { ["message"] = error.Message, ["errorCode"] = "UNKNOWN_EXCEPTION" });
                }
                Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, status);

                context.Response.StatusCode = status;
                if (reply != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        static string Body(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        JToken Answer(HttpListenerRequest request, ref int status)
        {
            string path = request.Url.AbsolutePath;
            if (path == LoginPath)
            {
                if (request.HttpMethod != "POST")
                    throw new StandInError(405, "invalid_request", "must use HTTP POST");
                return Login(ParseForm(Body(request)));
            }

            Match data = DataPath.Match(path);
            if (!data.Success)
                throw new StandInError(404, "NOT_FOUND", "The requested resource does not exist");
            string header = request.Headers["Authorization"];
            // Tokens never expire here and are forgotten when the process ends, whereas Salesforce
            // drops a session after inactivity and answers INVALID_SESSION_ID.
            if (header == null || !header.StartsWith("Bearer ") || !m_Sessions.Contains(header.Substring(7)))
                throw new StandInError(401, "INVALID_SESSION_ID", "Session expired or invalid");

            string[] parts = data.Groups["rest"].Value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1 && parts[0] == "query" && request.HttpMethod == "GET")
                return Query(QueryValue(request.Url.Query, "q"));
            if (parts.Length == 2 && parts[0] == "sobjects" && request.HttpMethod == "POST")
            {
                status = 201;
                return Create(parts[1], Body(request));
            }
            if (parts.Length == 3 && parts[0] == "sobjects" && request.HttpMethod == "PATCH")
            {
                Update(parts[1], parts[2], Body(request));
                status = 204;
                return null;
            }
            throw new StandInError(404, "NOT_FOUND", "The requested resource does not exist");
        }

        /// <summary>The password grant: the connected app's id and secret, and the user's password followed by the user's security token.</summary>
        JToken Login(NameValueCollection form)
        {
            if (form["grant_type"] != "password")
                throw new StandInError(400, "unsupported_grant_type", "grant type not supported");
            if (form["client_id"] != (string)m_State["clientId"] || form["client_secret"] != (string)m_State["clientSecret"])
                throw new StandInError(400, "invalid_client_id", "client identifier invalid");
            var user = m_State["users"]?[form["username"] ?? ""] as JObject;
            if (user == null || form["password"] != (string)user["password"] + (string)user["securityToken"])
                throw new StandInError(400, "invalid_grant", "authentication failure");

            string session = NewId("00D", 24);
            m_Sessions.Add(session);
            // Salesforce's token reply also carries id, issued_at and signature; only these three
            // are returned here.
            return new JObject { ["access_token"] = session, ["instance_url"] = m_Instance, ["token_type"] = "Bearer" };
        }

        JToken Query(string soql)
        {
            Match query = Soql.Match(soql ?? "");
            if (!query.Success)
                throw new StandInError(400, "MALFORMED_QUERY", "The stand-in reads only SELECT fields FROM Object [WHERE Field='value']: " + soql);
            string type = query.Groups["type"].Value;
            string[] fields = query.Groups["fields"].Value.Split(',').Select(f => f.Trim()).ToArray();
            string field = query.Groups["field"].Success ? query.Groups["field"].Value : null;
            string value = Regex.Replace(query.Groups["value"].Value, @"\\(.)", "$1");

            var records = new JArray();
            foreach (var record in Table(type).Properties())
            {
                var row = (JObject)record.Value;
                // A WHERE field the record lacks just fails to match, and an unknown selected
                // field comes back null, where Salesforce rejects either with INVALID_FIELD.
                if (field != null && !(field.Equals("Id", StringComparison.OrdinalIgnoreCase) ? record.Name == value : (string)row.GetValue(field, StringComparison.OrdinalIgnoreCase) == value))
                    continue;
                // The attributes url always names v48.0, whatever version the request path used,
                // unlike Salesforce, which uses the version of the request.
                var result = new JObject { ["attributes"] = new JObject { ["type"] = type, ["url"] = "/services/data/v48.0/sobjects/" + type + "/" + record.Name } };
                foreach (string name in fields)
                    result[name] = name.Equals("Id", StringComparison.OrdinalIgnoreCase) ? record.Name : row.GetValue(name, StringComparison.OrdinalIgnoreCase);
                records.Add(result);
            }
            // Every match is returned at once with done true, whereas Salesforce pages larger
            // results and gives a nextRecordsUrl.
            return new JObject { ["totalSize"] = records.Count, ["done"] = true, ["records"] = records };
        }

        JToken Create(string type, string body)
        {
            JObject record = ParseRecord(body);
            // Ids are random letters and digits after the prefix, without the case-insensitive
            // checksum that ends a Salesforce 18-character id.
            string id = NewId(type == "Task" ? "00T" : "a00", 18);
            // The body is stored as sent, without the field and required-value checks Salesforce
            // makes.
            Table(type)[id] = record;
            Save();
            return new JObject { ["id"] = id, ["success"] = true, ["errors"] = new JArray() };
        }

        void Update(string type, string id, string body)
        {
            JObject changes = ParseRecord(body);
            var record = Table(type)[id] as JObject;
            if (record == null)
                throw new StandInError(404, "NOT_FOUND", "Provided external ID field does not exist or is not accessible: " + id);
            foreach (var change in changes.Properties())
                record[change.Name] = change.Value;
            Save();
        }

        JObject Table(string type)
        {
            var table = m_State[type] as JObject;
            if (table == null)
                throw new StandInError(404, "NOT_FOUND", "The requested resource does not exist: sObject type '" + type + "' is not supported");
            return table;
        }

        static JObject ParseRecord(string body)
        {
            try
            {
                var record = JToken.Parse(body) as JObject;
                if (record != null)
                    return record;
            }
            catch (JsonException) { }
            throw new StandInError(400, "JSON_PARSER_ERROR", "The body is not a JSON object.");
        }

        /// <summary>The query's value as sent: '+' stays a plus, as in the literal of a SOQL query.</summary>
        static string QueryValue(string query, string name)
        {
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0 && pair.Substring(0, equals) == name)
                    return Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
            return null;
        }

        static NameValueCollection ParseForm(string body)
        {
            var form = new NameValueCollection();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                form[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
            }
            return form;
        }

        static string NewId(string prefix, int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var bytes = new byte[length - prefix.Length];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            return prefix + new string(bytes.Select(b => chars[b % chars.Length]).ToArray());
        }

        void Save()
        {
            File.WriteAllText(m_StateFile + ".tmp", m_State.ToString(Formatting.Indented));
            File.Copy(m_StateFile + ".tmp", m_StateFile, true);
            File.Delete(m_StateFile + ".tmp");
        }
    }
}
