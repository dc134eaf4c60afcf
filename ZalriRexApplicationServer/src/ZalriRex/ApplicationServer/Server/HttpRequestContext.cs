/*
 * Adapts one HttpListenerRequest into the IHttpRequest that applications see. The application's
 * answer is collected in an HttpResponseBuffer, which the server writes out only after
 * ProcessRequest returns. Headers and body are copied in the constructor, so the application never
 * waits on the network. Response and ResponseBuffer are the same buffer under two types.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ZalriRex.ApplicationServer.Server
{
	/// <summary>A request received by the server's HttpListener, as the applications see it.</summary>
	public partial class HttpRequestContext : IHttpRequest
	{
		private readonly HttpListenerRequest m_Request;
		private readonly HttpHeaderCollection m_Headers = new HttpHeaderCollection();
		private readonly HttpResponseBuffer m_Response = new HttpResponseBuffer();

		public HttpRequestContext(HttpListenerRequest request, HttpSession session)
		{
			m_Request = request;
			// A header sent several times arrives here as one comma-joined value.
			foreach (string name in request.Headers.AllKeys)
				m_Headers.Add(name, request.Headers[name]);
			// Without a body RawData stays null, not an empty array.
			if (request.HasEntityBody)
			{
				using (var body = new MemoryStream())
				{
					request.InputStream.CopyTo(body);
					RawData = body.ToArray();
				}
			}
			Session = session;
		}

		public Uri Url { get { return m_Request.Url; } }
		public string RawURL { get { return m_Request.RawUrl; } }
		public string Verb { get { return m_Request.HttpMethod; } }
		public HttpHeaderCollection Headers { get { return m_Headers; } }
		public byte[] RawData { get; private set; }
		public IHttpSession Session { get; private set; }
		public string SessionID { get { return Session?.SessionID; } }
		public IHttpResponse Response { get { return m_Response; } }
		public HttpResponseBuffer ResponseBuffer { get { return m_Response; } }

		/// <summary>The body is read before the request reaches the application.</summary>
		public bool WaitForCompletion(int milliseconds) { return true; }

		public void Reject(int statusCode)
		{
			// The text uses the status enum's name, so 404 gives "404 NotFound"; an undefined code
			// such as 499 gives "499 " with an empty name.
			Reject(statusCode, statusCode + " " + HttpStatusText(statusCode));
		}

		/// <summary>Sets the status and replaces the body by the text; the headers set so far stay.</summary>
		public void Reject(int statusCode, string text)
		{
			m_Response.StatusCode = statusCode;
			// Clear replaces only the body; a Content-Type set earlier survives, and SendText then
			// keeps it instead of setting text/plain.
			m_Response.Clear();
			if (!string.IsNullOrEmpty(text))
				m_Response.SendText(text);
		}

		public void Redirect(string url)
		{
			m_Response.StatusCode = (int)HttpStatusCode.Redirect;
			// Sets 302 and the Location header but leaves any body already written.
			m_Response.Headers.Set(new HttpHeader("Location", url));
		}

		private static string HttpStatusText(int statusCode)
		{
			return Enum.IsDefined(typeof(HttpStatusCode), statusCode) ? ((HttpStatusCode)statusCode).ToString() : "";
		}
	}

	/// <summary>The answer an application builds; the server sends it when ProcessRequest returns.</summary>
	public partial class HttpResponseBuffer : IHttpResponse
	{
		private readonly HttpHeaderCollection m_Headers = new HttpHeaderCollection();
		/// <summary>
		/// Not readonly because Clear swaps in a new stream; a stream taken earlier from
		/// GetResponseStream still points at the replaced one.
		/// </summary>
		private MemoryStream m_Body = new MemoryStream();

		public HttpResponseBuffer()
		{
			StatusCode = 200;
		}

		public int StatusCode { get; set; }
		public HttpHeaderCollection Headers { get { return m_Headers; } }
		/// <summary>
		/// Copies the whole body on each read.
		/// </summary>
		public byte[] Body { get { return m_Body.ToArray(); } }

		public Stream GetResponseStream() { return m_Body; }

		public void Clear() { m_Body = new MemoryStream(); }

		/// <summary>
		/// The plain-text default applies only when no Content-Type is set; passing null keeps the
		/// existing header.
		/// </summary>
		public void SendText(string text) { SendText(text, m_Headers["Content-Type"] == null ? "text/plain; charset=utf-8" : null); }

		public void SendText(string text, string contentType)
		{
			if (contentType != null)
				m_Headers.Set(new HttpHeader("Content-Type", contentType));
			// Null text writes nothing; this UTF-8 encoding adds no byte-order mark, and repeated
			// calls append.
			byte[] bytes = Encoding.UTF8.GetBytes(text ?? "");
			m_Body.Write(bytes, 0, bytes.Length);
		}

		public void SendFile(string path)
		{
			if (m_Headers["Content-Type"] == null)
				m_Headers.Set(new HttpHeader("Content-Type", System.Web.MimeMapping.GetMimeMapping(path)));
			byte[] bytes = File.ReadAllBytes(path);
			m_Body.Write(bytes, 0, bytes.Length);
		}

		/// <summary>Writes status, headers and body to the listener's response and closes it.</summary>
		public void WriteTo(HttpListenerResponse response)
		{
			response.StatusCode = StatusCode;
			foreach (HttpHeader header in m_Headers)
			{
				try
				{
					// Content-Type must go through the ContentType property, and Content-Length is
					// skipped because ContentLength64 is set from the body below. A header
					// HttpListener rejects with ArgumentException is dropped without notice.
					if (string.Equals(header.Name, "Content-Type", StringComparison.OrdinalIgnoreCase))
						response.ContentType = header.Value;
					else if (!string.Equals(header.Name, "Content-Length", StringComparison.OrdinalIgnoreCase))
						response.AddHeader(header.Name, header.Value);
				}
				catch (ArgumentException) { }
			}
			byte[] body = Body;
			response.ContentLength64 = body.Length;
			response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}
	}
}
