namespace ZalriRex.Tools.Diagnostics
{
	/// <summary>A performance counter of the server: its category, name and instance and the value last written.</summary>
	public partial class PerformanceCounter
	{
		public PerformanceCounter(string category, string name, string instance)
		{
			Category = category;
			Name = name;
			Instance = instance;
		}

		public string Category { get; private set; }
		public string Name { get; private set; }
		public string Instance { get; private set; }
		public long RawValue { get; set; }
	}
}
