using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace ZalriRex.ApplicationServer
{
	/// <summary>A request handed by the server to the application whose id leads its path.</summary>
	public partial interface IHttpRequest
	{
		Uri Url { get; }
		string RawURL { get; }
		string Verb { get; }
		HttpHeaderCollection Headers { get; }
		/// <summary>The body, or null when the request has none.</summary>
		byte[] RawData { get; }
		/// <summary>Waits until the body has arrived; false when it did not within the time.</summary>
		bool WaitForCompletion(int milliseconds);
		string SessionID { get; }
		IHttpSession Session { get; }
		IHttpResponse Response { get; }

		/// <summary>Answers with the status code (and its text as the body).</summary>
		void Reject(int statusCode);
		void Reject(int statusCode, string text);
		void Redirect(string url);
	}

	public partial interface IHttpPacket
	{
		HttpHeaderCollection Headers { get; }
	}

	public partial interface IHttpResponse : IHttpPacket
	{
		int StatusCode { get; set; }
		Stream GetResponseStream();
		void SendText(string text);
		void SendText(string text, string contentType);
		void SendFile(string path);
	}

	public delegate void HttpSessionDelegate(IHttpSession session);

	/// <summary>Values kept for one client between requests (a cookie names the session).</summary>
	public partial interface IHttpSession
	{
		string SessionID { get; }
		bool IsNewSession { get; }
		event HttpSessionDelegate SessionClosed;
		bool ContainsKey(string key);
		object this[string key] { get; set; }
		void Remove(string key);
	}

	public partial interface IHttpHeader
	{
		string Name { get; }
		string Value { get; }
	}

	public partial class HttpHeader : IHttpHeader
	{
		public HttpHeader(string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }
		public string Value { get; set; }

		public override string ToString() { return Name + ": " + Value; }
	}

	/// <summary>Headers in order; names are case-insensitive.</summary>
	public partial class HttpHeaderCollection : IEnumerable<HttpHeader>
	{
		private readonly List<HttpHeader> m_Headers = new List<HttpHeader>();

		/// <summary>The first header of that name, or null.</summary>
		public HttpHeader this[string name]
		{
			get { return m_Headers.Find(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)); }
		}

		public int Count { get { return m_Headers.Count; } }

		public void Add(string name, string value) { m_Headers.Add(new HttpHeader(name, value)); }

		/// <summary>Replaces every header of that name by this one.</summary>
		public void Set(HttpHeader header)
		{
			Remove(header.Name);
			m_Headers.Add(header);
		}

		public void Remove(string name) { m_Headers.RemoveAll(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)); }

		public IEnumerator<HttpHeader> GetEnumerator() { return m_Headers.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
