using System.Threading;

namespace ZalriRex.Tools.Diagnostics
{
	/// <summary>A named in-process counter.</summary>
	public partial class PerformanceCounter
	{
		private long m_Value;

		public PerformanceCounter(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
		public long Value { get { return Interlocked.Read(ref m_Value); } }

		public void Increment() { Interlocked.Increment(ref m_Value); }
		public void Decrement() { Interlocked.Decrement(ref m_Value); }

		public override string ToString() { return Name + "=" + Value; }
	}
}
