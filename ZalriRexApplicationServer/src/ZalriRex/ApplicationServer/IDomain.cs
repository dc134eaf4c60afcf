using System;
using System.Collections.Generic;

namespace ZalriRex.ApplicationServer
{
	/// <summary>
	/// The objects that the applications of one domain share (the dispatcher, the admin access
	/// point, ...), by key. Keys are case-insensitive.
	/// </summary>
	public partial interface IDomain
	{
		string DomainId { get; }
		object this[string key] { get; set; }
		void Add(string key, object value);
	}

	public partial class ApplicationDomain : IDomain
	{
		private readonly Dictionary<string, object> m_Objects = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public ApplicationDomain(string domainId)
		{
			DomainId = domainId;
		}

		public string DomainId { get; private set; }

		/// <summary>The object under the key, or null when there is none.</summary>
		public object this[string key]
		{
			get
			{
				lock (m_Objects)
				{
					object value;
					return m_Objects.TryGetValue(key, out value) ? value : null;
				}
			}
			set
			{
				lock (m_Objects)
					m_Objects[key] = value;
			}
		}

		public void Add(string key, object value)
		{
			lock (m_Objects)
				m_Objects.Add(key, value);
		}

		public IEnumerable<string> Keys
		{
			get
			{
				lock (m_Objects)
					return new List<string>(m_Objects.Keys);
			}
		}
	}
}
