using System;

namespace ZalriRex.ApplicationServer.Diagnostics
{
	/// <summary>
	/// Log levels. A message is written when its level shares a bit with the monitor's LogLevel.
	/// Names used by the different parts for the same level share one value.
	/// </summary>
	[Flags]
	public enum MonitoringLevel
	{
		Error = 0x1,
		Errors = Error,
		Warning = 0x2,
		Warnings = Warning,
		Information = 0x4,
		Info = Information,
		Informational = Information,
		Debug = 0x8,
		DebugAssert = 0x10,
		Exception = 0x20,
		Exceptions = Exception,
		Critical = 0x40,
		Alarm = 0x80,
		Notification = 0x100,
		Important = 0x200,
		Major = Important,
		Commands = 0x400,
		Tracking = 0x800,
		Verbose = 0x1000,
		Minor = Verbose,
		DeepInformation = 0x2000,
		Minimum = Error | Critical | Alarm,
		Medium = Minimum | Warning | Exception | Important | Notification | Information,
		Maximum = 0x3FFF,
		All = Maximum,
	}

	/// <summary>Kinds of incident reported through Log(..., Itkm).</summary>
	public enum Itkm
	{
		ExternalAssert,
		Warnings,
	}

	public partial interface IMonitoring
	{
		MonitoringLevel LogLevel { get; set; }

		void Log(string message);
		void Log(string message, string source);
		void Log(string message, MonitoringLevel level);
		void Log(string message, string source, MonitoringLevel level);
		void Log(Exception exception);
		void Log(Exception exception, string source);
		void Log(Exception exception, string source, MonitoringLevel level);
		void Log(string message, Itkm kind);
		void Log(Exception exception, Itkm kind);
	}
}
