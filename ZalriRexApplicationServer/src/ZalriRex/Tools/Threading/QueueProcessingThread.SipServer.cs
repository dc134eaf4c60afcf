using ZalriRex.Tools.Diagnostics;

namespace ZalriRex.Tools.Threading
{
	public partial class QueueProcessingThread
	{
		/// <summary>The counter that shows this queue's load.</summary>
		public PerformanceCounter QueueCounter { get; set; }
	}
}
