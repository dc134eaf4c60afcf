/*
 * Counts up or down under a lock and returns the new raw value.
 */
namespace ZalriRex.Tools.Diagnostics
{
	public partial class PerformanceCounter
	{
		public long Increment() { lock (this) return ++RawValue; }
		public long Decrement() { lock (this) return --RawValue; }
	}
}
