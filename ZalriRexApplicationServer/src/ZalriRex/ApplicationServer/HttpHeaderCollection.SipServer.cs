using System;
using System.Linq;

namespace ZalriRex.ApplicationServer
{
	public partial class HttpHeaderCollection
	{
		/// <summary>The headers in the form of a URI's header part: name=value joined by '&amp;', escaped.</summary>
		public string ToUriString()
		{
			return string.Join("&", this.Select(h => Uri.EscapeDataString(h.Name) + "=" + Uri.EscapeDataString(h.Value ?? "")));
		}
	}
}
