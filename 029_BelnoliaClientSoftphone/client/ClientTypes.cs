using System.Windows;

namespace Belnolia
{
	/// <summary>
	/// Translation of the texts of one context (Belnolia.Client's class; compiled here only while that
	/// project is not in the tree). No translation table is loaded, so a text translates to itself.
	/// </summary>
	public class TranslationContext
	{
		private readonly string m_Context;

		public TranslationContext(string context)
		{
			m_Context = context;
		}

		public string Translate(string text)
		{
			return text;
		}
	}
}

namespace Belnolia.Client
{
	/// <summary>
	/// Belnolia.Client's dialog helper (compiled here only while that project is not in the tree).
	/// </summary>
	public static class DialogExtensions
	{
		public static bool? ShowPriorityDialog(this Window window, bool topMost)
		{
			window.Topmost = topMost;
			return window.ShowDialog();
		}
	}
}
