// Stands in for the generated client of the CRM's partner SOAP API (the web reference SFContactsProvider.SFS):
// the calls the dialer's CRM contacts providers make (login, query, update, create), sent as SOAP 1.1 to Url.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace SFContactsProvider.SFS
{
	/// <summary>
	/// Writes each call as a SOAP 1.1 envelope, with the session header when one is set, and posts
	/// it to Url, then reads results by local name. A fault is thrown as SoapException, even when
	/// it arrives in an HTTP error body.
	/// </summary>
	public class SessionHeader
	{
		public string sessionId;
	}

	/// <summary>
	/// The generated LoginResult also holds userId, userInfo and more; only these two are filled
	/// here.
	/// </summary>
	public class LoginResult
	{
		public string serverUrl;
		public string sessionId;
	}

	/// <summary>A record: its type, its id, and its fields as elements (in the order selected, for a query).</summary>
	public class sObject
	{
		public string type;
		public string Id;
		public XmlElement[] Any;
	}

	public class QueryResult
	{
		public bool done;
		public sObject[] records;
		public int size;
	}

	public class Error
	{
		public string message;
		public string statusCode;

		public override string ToString()
		{
			return statusCode + ": " + message;
		}
	}

	public class SaveResult
	{
		public Error[] errors;
		public string id;
		public bool success;
	}

	public class SforceService
	{
		public const string PartnerNs = "urn:partner.soap.sforce.com";
		public const string SObjectNs = "urn:sobject.partner.soap.sforce.com";
		public const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

		public string Url { get; set; }
		public SessionHeader SessionHeaderValue { get; set; }

		public LoginResult login(string username, string password)
		{
			XmlElement result = Call("login", w =>
			{
				w.WriteElementString("username", PartnerNs, username);
				w.WriteElementString("password", PartnerNs, password);
			});
			return new LoginResult { serverUrl = Text(result, "serverUrl"), sessionId = Text(result, "sessionId") };
		}

		public QueryResult query(string queryString)
		{
			XmlElement result = Call("query", w => w.WriteElementString("queryString", PartnerNs, queryString));
			sObject[] records = result.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "records").Select(ReadObject).ToArray();
			// size is the number of records read, not the response's size element, which in the
			// real API counts all matches and can exceed the records when done is false.
			return new QueryResult { done = Text(result, "done") == "true", records = records, size = records.Length };
		}

		public SaveResult[] update(sObject[] sObjects)
		{
			return Save("update", sObjects);
		}

		public SaveResult[] create(sObject[] sObjects)
		{
			return Save("create", sObjects);
		}

		private SaveResult[] Save(string operation, sObject[] sObjects)
		{
			XmlElement response = CallResponse(operation, w =>
			{
				foreach (sObject o in sObjects)
				{
					w.WriteStartElement("sObjects", PartnerNs);
					WriteObject(w, o);
					w.WriteEndElement();
				}
			});
			return response.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "result").Select(r => new SaveResult
			{
				id = Text(r, "id"),
				success = Text(r, "success") == "true",
				errors = r.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "errors")
					.Select(e => new Error { message = Text(e, "message"), statusCode = Text(e, "statusCode") }).ToArray(),
			}).ToArray();
		}

		/// <summary>Writes a record's type, Id and fields; a field element without a namespace is written in the record's.</summary>
		public static void WriteObject(XmlWriter w, sObject o)
		{
			w.WriteElementString("type", SObjectNs, o.type);
			if (o.Id != null)
				w.WriteElementString("Id", SObjectNs, o.Id);
			foreach (XmlElement field in o.Any ?? new XmlElement[0])
			{
				if (string.IsNullOrEmpty(field.NamespaceURI))
				{
					w.WriteStartElement(field.LocalName, SObjectNs);
					w.WriteString(field.InnerText);
					w.WriteEndElement();
				}
				else
					field.WriteTo(w);
			}
		}

		/// <summary>Reads a record: type and the first Id are its own, every other child (Id again included) is a field.</summary>
		public static sObject ReadObject(XmlElement e)
		{
			List<XmlElement> fields = e.ChildNodes.OfType<XmlElement>().ToList();
			XmlElement type = fields.FirstOrDefault(f => f.LocalName == "type");
			XmlElement id = fields.FirstOrDefault(f => f.LocalName == "Id");
			fields.Remove(type);
			fields.Remove(id);
			return new sObject { type = type == null ? null : type.InnerText, Id = id == null ? null : id.InnerText, Any = fields.ToArray() };
		}

		private static string Text(XmlElement parent, string name)
		{
			XmlElement e = parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.LocalName == name);
			return e == null ? null : e.InnerText;
		}

		private XmlElement Call(string operation, Action<XmlWriter> writeBody)
		{
			XmlElement response = CallResponse(operation, writeBody);
			return response.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "result");
		}

		private XmlElement CallResponse(string operation, Action<XmlWriter> writeBody)
		{
			StringBuilder sb = new StringBuilder();
			using (XmlWriter w = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				w.WriteStartElement("soapenv", "Envelope", SoapNs);
				w.WriteAttributeString("xmlns", "urn", null, PartnerNs);
				w.WriteAttributeString("xmlns", "sf", null, SObjectNs);
				if (SessionHeaderValue != null)
				{
					w.WriteStartElement("Header", SoapNs);
					w.WriteStartElement("SessionHeader", PartnerNs);
					w.WriteElementString("sessionId", PartnerNs, SessionHeaderValue.sessionId);
					w.WriteEndElement();
					w.WriteEndElement();
				}
				w.WriteStartElement("Body", SoapNs);
				w.WriteStartElement(operation, PartnerNs);
				writeBody(w);
				w.WriteEndElement();
				w.WriteEndElement();
				w.WriteEndElement();
			}

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			request.Headers["SOAPAction"] = "\"\"";
			byte[] body = Encoding.UTF8.GetBytes(sb.ToString());
			using (Stream s = request.GetRequestStream())
				s.Write(body, 0, body.Length);

			XmlDocument doc = new XmlDocument();
			try
			{
				using (WebResponse response = request.GetResponse())
				using (Stream s = response.GetResponseStream())
					doc.Load(s);
			}
			catch (WebException ex)
			{
				if (ex.Response == null)
					throw;
				using (Stream s = ex.Response.GetResponseStream())
					doc.Load(s);
			}
			XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("soapenv", SoapNs);
			XmlNode fault = doc.SelectSingleNode("//soapenv:Fault", ns);
			// The code is always soapenv Server, whereas the generated client takes it from the
			// fault's faultcode.
			if (fault != null)
				throw new System.Web.Services.Protocols.SoapException(fault.SelectSingleNode("faultstring") != null ? fault.SelectSingleNode("faultstring").InnerText : fault.InnerText,
					new XmlQualifiedName("Server", SoapNs));
			return (XmlElement)doc.SelectSingleNode("/soapenv:Envelope/soapenv:Body/*", ns);
		}
	}
}
