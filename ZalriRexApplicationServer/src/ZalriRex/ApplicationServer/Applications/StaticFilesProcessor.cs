using System;
using System.IO;
using System.Linq;
using System.Net;

namespace ZalriRex.ApplicationServer.Applications
{
	/// <summary>
	/// Serves an application's files from its web root: the path after the application's segment names the
	/// file, a folder gives the default page; nothing outside the root is served.
	/// </summary>
	public partial class StaticFilesProcessor
	{
		private readonly string m_Root;
		private readonly string m_DefaultPage;

		public StaticFilesProcessor(string root, string defaultPage)
		{
			m_Root = root == null ? null : Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
			m_DefaultPage = defaultPage;
		}

		public void ProcessRequest(IHttpRequest request, SettingsCollection settings)
		{
			ProcessRequest(request, settings, null);
		}

		/// <summary>Serves the page (a path under the root) instead of the one that the URL names, when given.</summary>
		public void ProcessRequest(IHttpRequest request, SettingsCollection settings, string page)
		{
			string relative = page;
			if (relative == null)
			{
				relative = string.Concat(request.Url.Segments.Skip(2).Select(Uri.UnescapeDataString));
				if (relative.Length == 0 || relative.EndsWith("/"))
					relative = m_DefaultPage == null ? null : relative + m_DefaultPage;
			}

			if (m_Root == null || relative == null)
			{
				request.Reject((int)HttpStatusCode.NotFound);
				return;
			}

			string fullPath = Path.GetFullPath(Path.Combine(m_Root, relative.TrimStart('/')));
			if (!fullPath.StartsWith(m_Root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(fullPath))
			{
				request.Reject((int)HttpStatusCode.NotFound);
				return;
			}

			request.Response.SendFile(fullPath);
		}
	}
}
