/*
 * Keeps per-client sessions in memory. HttpSessionStore.Get runs once per request: it sweeps
 * expired sessions first, then returns the named session or a fresh one whose IsNewSession tells
 * the server to send its cookie. Closing removes sessions under the store's lock and raises
 * SessionClosed outside it.
 */
using System;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer.Server
{
	/// <summary>Values kept for one client between requests; the "SessionID" cookie names it.</summary>
	public partial class HttpSession : IHttpSession
	{
		/// <summary>
		/// A missing key reads as null, so only ContainsKey tells a stored null from an absent key.
		/// </summary>
		private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public HttpSession(string sessionId)
		{
			SessionID = sessionId;
			IsNewSession = true;
			LastUse = DateTime.UtcNow;
		}

		public string SessionID { get; private set; }
		public bool IsNewSession { get; internal set; }
		public DateTime LastUse { get; internal set; }
		public event HttpSessionDelegate SessionClosed;

		public bool ContainsKey(string key) { lock (m_Values) return m_Values.ContainsKey(key); }

		public object this[string key]
		{
			get { lock (m_Values) { object value; return m_Values.TryGetValue(key, out value) ? value : null; } }
			set { lock (m_Values) m_Values[key] = value; }
		}

		public void Remove(string key) { lock (m_Values) m_Values.Remove(key); }

		internal void Close()
		{
			SessionClosed?.Invoke(this);
		}
	}

	/// <summary>The open sessions; those idle longer than the timeout are closed.</summary>
	public partial class HttpSessionStore
	{
		public const string CookieName = "SessionID";

		private readonly Dictionary<string, HttpSession> m_Sessions = new Dictionary<string, HttpSession>();

		public HttpSessionStore(TimeSpan timeout)
		{
			Timeout = timeout;
		}

		public TimeSpan Timeout { get; private set; }

		/// <summary>The session named by the cookie, or a new one.</summary>
		public HttpSession Get(string sessionId)
		{
			// No timer drives expiry; sessions are checked only when a request arrives, or all
			// closed when the server stops.
			CloseExpired();
			lock (m_Sessions)
			{
				HttpSession session;
				// An unknown id is not adopted; the client gets a new 32-hex-digit id from a Guid.
				if (sessionId != null && m_Sessions.TryGetValue(sessionId, out session))
				{
					session.IsNewSession = false;
					session.LastUse = DateTime.UtcNow;
					return session;
				}
				session = new HttpSession(Guid.NewGuid().ToString("N"));
				m_Sessions.Add(session.SessionID, session);
				return session;
			}
		}

		public void CloseExpired()
		{
			// Strictly greater, so a session idle exactly the timeout survives; with 20 minutes,
			// one idle for 21 is closed by the next request.
			Close(s => DateTime.UtcNow - s.LastUse > Timeout);
		}

		public void CloseAll()
		{
			Close(s => true);
		}

		private void Close(Predicate<HttpSession> which)
		{
			var closed = new List<HttpSession>();
			lock (m_Sessions)
			{
				foreach (HttpSession session in m_Sessions.Values)
					if (which(session))
						closed.Add(session);
				foreach (HttpSession session in closed)
					m_Sessions.Remove(session.SessionID);
			}
			// Handlers run after the lock is released, so a slow handler does not hold up lookups;
			// one that throws is logged and the others still run.
			foreach (HttpSession session in closed)
			{
				try { session.Close(); }
				catch (Exception ex) { BaseApplication.Monitoring.Log(ex, "Session " + session.SessionID); }
			}
		}
	}
}
