/*
 * Case-insensitive settings by name with typed reads; a missing name or a value that fails to
 * parse yields the caller's default.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;

namespace ZalriRex.ApplicationServer
{
	/// <summary>Settings by name (case-insensitive), with typed reads that fall back to a default.</summary>
	public partial class SettingsCollection : NameValueCollection
	{
		public SettingsCollection() : base(StringComparer.OrdinalIgnoreCase) { }

		public SettingsCollection(NameValueCollection values) : base(StringComparer.OrdinalIgnoreCase)
		{
			if (values != null)
				Add(values);
		}

		public bool GetBoolean(string name, bool defaultValue)
		{
			bool value;
			// bool.TryParse accepts "true" or "False" in any case, but "1" falls back to the
			// default.
			return bool.TryParse(this[name], out value) ? value : defaultValue;
		}

		public int GetInt32(string name, int defaultValue)
		{
			int value;
			// Parsed with the invariant culture; a name added twice reads as "1,2", which fails to
			// parse and returns the default.
			return int.TryParse(this[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}
	}
}
