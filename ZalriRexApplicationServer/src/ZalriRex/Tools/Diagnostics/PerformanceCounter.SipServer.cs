namespace ZalriRex.Tools.Diagnostics
{
	public partial class PerformanceCounter
	{
		public void Increment() { lock (this) RawValue++; }
		public void Decrement() { lock (this) RawValue--; }
	}
}
