// Stands in for the CRM's partner SOAP server: answers login, query (the SOQL the dialer's CRM contacts
// providers send), update and create on 127.0.0.1, over records kept in a JSON state file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace SFContactsProvider.SFS
{
	/// <summary>
	/// The state file holds the records by type: {"User": [{"Id", "UserName", "Password"}], "CampaignMember": [...], "Lead": [...], ...}.
	/// A relationship "lead.phone" follows the record's "LeadId" to the "Lead" record of that Id.
	/// </summary>
	public class SoapServer : IDisposable
	{
		/// <summary>
		/// The constructor starts listening and starts a background thread at once. That thread
		/// answers one request at a time under a lock on the state and dispatches on the body
		/// element's name. Every call but login needs a session id that login handed out in this
		/// process, and creates and updates rewrite the whole state file.
		/// </summary>
		private readonly HttpListener m_Listener = new HttpListener();
		private readonly string m_StateFile;
		private readonly JObject m_State;
		private readonly HashSet<string> m_Sessions = new HashSet<string>();
		private int m_NextId;

		public SoapServer(string stateFile, int port)
		{
			m_StateFile = stateFile;
			m_State = File.Exists(stateFile) ? JObject.Parse(File.ReadAllText(stateFile)) : new JObject();
			Url = string.Format("http://127.0.0.1:{0}/services/Soap/u/", port);
			m_Listener.Prefixes.Add(Url);
			m_Listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public string Url { get; private set; }

		public void Dispose()
		{
			m_Listener.Close();
		}

		/// <summary>The records of a type as kept now.</summary>
		public JObject[] Records(string type)
		{
			lock (m_State)
				return Table(type).OfType<JObject>().Select(r => (JObject)r.DeepClone()).ToArray();
		}

		private void Serve()
		{
			while (m_Listener.IsListening)
			{
				HttpListenerContext context;
				try { context = m_Listener.GetContext(); }
				catch { return; }
				string answer;
				try
				{
					XmlDocument request = new XmlDocument();
					request.Load(context.Request.InputStream);
					lock (m_State)
						answer = Answer(request);
				}
				catch (Exception ex)
				{
					context.Response.StatusCode = 500;
					answer = Envelope(w =>
					{
						w.WriteStartElement("soapenv", "Fault", SforceService.SoapNs);
						// Every fault uses faultcode soapenv:Server with the error code only in
						// the text, unlike the real API, which puts codes such as
						// sf:INVALID_SESSION_ID in faultcode with a detail element.
						w.WriteElementString("faultcode", "soapenv:Server");
						w.WriteElementString("faultstring", ex.Message);
						w.WriteEndElement();
					});
				}
				byte[] body = Encoding.UTF8.GetBytes(answer);
				context.Response.ContentType = "text/xml; charset=utf-8";
				context.Response.OutputStream.Write(body, 0, body.Length);
				context.Response.Close();
			}
		}

		private string Answer(XmlDocument request)
		{
			XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
			ns.AddNamespace("s", SforceService.SoapNs);
			ns.AddNamespace("p", SforceService.PartnerNs);
			XmlElement call = (XmlElement)request.SelectSingleNode("/s:Envelope/s:Body/*", ns);
			if (call.LocalName != "login")
			{
				XmlNode session = request.SelectSingleNode("/s:Envelope/s:Header/p:SessionHeader/p:sessionId", ns);
				if (session == null || !m_Sessions.Contains(session.InnerText))
					throw new InvalidOperationException("INVALID_SESSION_ID: Invalid Session ID found in SessionHeader");
			}
			switch (call.LocalName)
			{
				case "login":
					return Login(Child(call, "username"), Child(call, "password"));
				case "query":
					return Query(Child(call, "queryString"));
				case "update":
				case "create":
					return Save(call.LocalName, call.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "sObjects").Select(SforceService.ReadObject).ToList());
				default:
					throw new InvalidOperationException("Unknown operation " + call.LocalName);
			}
		}

		private static string Child(XmlElement e, string name)
		{
			XmlElement c = e.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.LocalName == name);
			return c == null ? null : c.InnerText;
		}

		private string Login(string username, string password)
		{
			if (!Table("User").OfType<JObject>().Any(u => string.Equals((string)u["UserName"], username, StringComparison.OrdinalIgnoreCase) && (string)u["Password"] == password))
				throw new InvalidOperationException("INVALID_LOGIN: Invalid username, password, security token; or user locked out.");
			string session = Guid.NewGuid().ToString("N");
			m_Sessions.Add(session);
			return Response("login", w =>
			{
				w.WriteStartElement("result", SforceService.PartnerNs);
				// serverUrl is the same Url the login came to, where the real API returns an
				// endpoint that also carries an API version and organization id.
				w.WriteElementString("serverUrl", SforceService.PartnerNs, Url);
				w.WriteElementString("sessionId", SforceService.PartnerNs, session);
				w.WriteEndElement();
			});
		}

		private string Query(string soql)
		{
			Soql query = new Soql(soql);
			List<JObject> found = Table(query.From).OfType<JObject>().Where(r => query.Where == null || query.Where(f => Field(query.From, r, f))).ToList();
			IEnumerable<JObject> ordered = found;
			foreach (Tuple<string, bool> order in query.OrderBy.AsEnumerable().Reverse())
			{
				Func<JObject, object> key = r => Comparable(Field(query.From, r, order.Item1));
				ordered = order.Item2 ? ordered.OrderByDescending(key, ValueComparer.Instance) : ordered.OrderBy(key, ValueComparer.Instance);
			}
			List<JObject> records = ordered.Take(query.Limit).ToList();
			return Response("query", w =>
			{
				w.WriteStartElement("result", SforceService.PartnerNs);
				w.WriteElementString("done", SforceService.PartnerNs, "true");
				foreach (JObject record in records)
				{
					w.WriteStartElement("records", SforceService.PartnerNs);
					w.WriteElementString("type", SforceService.SObjectNs, TableName(query.From));
					w.WriteElementString("Id", SforceService.SObjectNs, (string)record["Id"]);
					List<string> related = new List<string>();
					foreach (string field in query.Fields)
					{
						int dot = field.IndexOf('.');
						if (dot < 0)
						{
							WriteField(w, record, field);
							continue;
						}
						string relation = field.Substring(0, dot);
						if (related.Contains(relation, StringComparer.OrdinalIgnoreCase))
							continue;
						related.Add(relation);
						JObject target = Related(record, relation);
						// With no related record this element stays empty, where the partner API
						// marks it xsi:nil.
						w.WriteStartElement(TableName(relation), SforceService.SObjectNs);
						if (target != null)
						{
							w.WriteElementString("type", SforceService.SObjectNs, TableName(relation));
							foreach (string f in query.Fields.Where(f => f.StartsWith(relation + ".", StringComparison.OrdinalIgnoreCase)))
								WriteField(w, target, f.Substring(dot + 1));
						}
						w.WriteEndElement();
					}
					w.WriteEndElement();
				}
				w.WriteElementString("size", SforceService.PartnerNs, records.Count.ToString(CultureInfo.InvariantCulture));
				w.WriteEndElement();
			});
		}

		private static void WriteField(XmlWriter w, JObject record, string field)
		{
			JProperty p = record.Properties().FirstOrDefault(x => string.Equals(x.Name, field, StringComparison.OrdinalIgnoreCase));
			// A missing or null field is written as an empty element, where the partner API writes
			// xsi:nil for null and rejects an unknown field with INVALID_FIELD.
			w.WriteElementString(p == null ? field : p.Name, SforceService.SObjectNs, p == null || p.Value.Type == JTokenType.Null ? "" : (string)p.Value);
		}

		private string Save(string operation, List<sObject> objects)
		{
			List<SaveResult> results = new List<SaveResult>();
			foreach (sObject o in objects)
			{
				JObject record = operation == "create" ? new JObject() : Table(o.type).OfType<JObject>().FirstOrDefault(r => (string)r["Id"] == o.Id);
				if (record == null)
				{
					results.Add(new SaveResult { errors = new[] { new Error { statusCode = "INVALID_CROSS_REFERENCE_KEY", message = "invalid cross reference id" } } });
					continue;
				}
				if (operation == "create")
				{
					record["Id"] = string.Format("{0}{1:D15}", o.type.Substring(0, Math.Min(3, o.type.Length)), Interlocked.Increment(ref m_NextId));
					Table(o.type).Add(record);
				}
				foreach (XmlElement field in o.Any ?? new XmlElement[0])
				{
					JProperty p = record.Properties().FirstOrDefault(x => string.Equals(x.Name, field.LocalName, StringComparison.OrdinalIgnoreCase));
					// Any field name is stored as sent, without the real API's INVALID_FIELD
					// check.
					record[p == null ? field.LocalName : p.Name] = field.InnerText;
				}
				results.Add(new SaveResult { success = true, id = (string)record["Id"], errors = new Error[0] });
			}
			if (m_StateFile != null)
				File.WriteAllText(m_StateFile, m_State.ToString());
			return Response(operation, w =>
			{
				foreach (SaveResult r in results)
				{
					w.WriteStartElement("result", SforceService.PartnerNs);
					foreach (Error e in r.errors)
					{
						w.WriteStartElement("errors", SforceService.PartnerNs);
						w.WriteElementString("message", SforceService.PartnerNs, e.message);
						w.WriteElementString("statusCode", SforceService.PartnerNs, e.statusCode);
						w.WriteEndElement();
					}
					if (r.id != null)
						w.WriteElementString("id", SforceService.PartnerNs, r.id);
					w.WriteElementString("success", SforceService.PartnerNs, r.success ? "true" : "false");
					w.WriteEndElement();
				}
			});
		}

		private JArray Table(string type)
		{
			string name = TableName(type);
			JArray table = m_State[name] as JArray;
			// An unknown type gets an empty table here instead of the real API's INVALID_TYPE
			// fault.
			if (table == null)
				m_State[name] = table = new JArray();
			return table;
		}

		private string TableName(string type)
		{
			JProperty p = m_State.Properties().FirstOrDefault(x => string.Equals(x.Name, type, StringComparison.OrdinalIgnoreCase));
			return p != null ? p.Name : char.ToUpperInvariant(type[0]) + type.Substring(1);
		}

		private JObject Related(JObject record, string relation)
		{
			string id = (string)Property(record, relation + "Id");
			return id == null ? null : Table(relation).OfType<JObject>().FirstOrDefault(r => (string)r["Id"] == id);
		}

		private static JToken Property(JObject record, string name)
		{
			JProperty p = record.Properties().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
			return p == null || p.Value.Type == JTokenType.Null ? null : p.Value;
		}

		/// <summary>A field of the record, or of the record a "relation.field" path leads to; null when there is none.</summary>
		private string Field(string type, JObject record, string path)
		{
			int dot = path.IndexOf('.');
			if (dot < 0)
				return (string)Property(record, path);
			JObject target = Related(record, path.Substring(0, dot));
			return target == null ? null : Field(path.Substring(0, dot), target, path.Substring(dot + 1));
		}

		/// <summary>Dates and numbers compare as such, the rest as text ignoring case.</summary>
		internal static object Comparable(string value)
		{
			if (value == null)
				return null;
			double number;
			if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
				return number;
			DateTimeOffset date;
			if (value.Length >= 10 && char.IsDigit(value[0]) && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date))
				return date;
			return value.ToUpperInvariant();
		}

		private string Response(string operation, Action<XmlWriter> writeBody)
		{
			return Envelope(w =>
			{
				w.WriteStartElement(operation + "Response", SforceService.PartnerNs);
				writeBody(w);
				w.WriteEndElement();
			});
		}

		private static string Envelope(Action<XmlWriter> writeBody)
		{
			StringBuilder sb = new StringBuilder();
			using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				w.WriteStartElement("soapenv", "Envelope", SforceService.SoapNs);
				w.WriteAttributeString("xmlns", "sf", null, SforceService.SObjectNs);
				w.WriteStartElement("Body", SforceService.SoapNs);
				writeBody(w);
				w.WriteEndElement();
				w.WriteEndElement();
			}
			return sb.ToString();
		}
	}

	/// <summary>Orders nulls first, then values of one kind among themselves.</summary>
	internal class ValueComparer : IComparer<object>
	{
		public static readonly ValueComparer Instance = new ValueComparer();

		public int Compare(object x, object y)
		{
			if (x == null || y == null)
				return x == null ? (y == null ? 0 : -1) : 1;
			if (x.GetType() != y.GetType())
				return string.CompareOrdinal(x.ToString(), y.ToString());
			return ((IComparable)x).CompareTo(y);
		}
	}
}
