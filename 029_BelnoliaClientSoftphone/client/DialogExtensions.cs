using System.Windows;

namespace Belnolia.Client
{
	/// <summary>
	/// Belnolia.Client's dialog helper, which that assembly does not hold yet; an internal copy of the one
	/// member this assembly calls, so it clashes with no other copy.
	/// </summary>
	internal static class DialogExtensions
	{
		public static bool? ShowPriorityDialog(this Window window, bool topMost)
		{
			window.Topmost = topMost;
			return window.ShowDialog();
		}
	}
}
