/*
 * Formats monitoring messages as single timestamped lines on a TextWriter, the console by default,
 * and drops those whose level shares no flag with LogLevel. NullMonitoring takes the same calls
 * and discards them. Every Log overload funnels into Log(message, source, level). That method
 * filters, gets a level name from LevelName and writes under a lock.
 */
using System;
using System.IO;

namespace ZalriRex.ApplicationServer.Diagnostics
{
	/// <summary>
	/// Writes each message whose level passes LogLevel as one line: time, level, source, text.
	/// </summary>
	public partial class ConsoleMonitoring : IMonitoring
	{
		private readonly TextWriter m_Writer;
		/// <summary>
		/// Guards the shared writer so that lines from concurrent callers never interleave; every
		/// write in this class takes it.
		/// </summary>
		private readonly object m_Lock = new object();

		public ConsoleMonitoring() : this(Console.Out) { }

		public ConsoleMonitoring(TextWriter writer)
		{
			m_Writer = writer;
			LogLevel = MonitoringLevel.Medium;
		}

		public MonitoringLevel LogLevel { get; set; }

		public void Log(string message) { Log(message, null, MonitoringLevel.Information); }
		public void Log(string message, string source) { Log(message, source, MonitoringLevel.Information); }
		public void Log(string message, MonitoringLevel level) { Log(message, null, level); }
		public void Log(Exception exception) { Log(exception, null, MonitoringLevel.Exception); }
		public void Log(Exception exception, string source) { Log(exception, source, MonitoringLevel.Exception); }
		/// <summary>
		/// A null exception becomes a null message, which the format writes as empty text.
		/// </summary>
		public void Log(Exception exception, string source, MonitoringLevel level) { Log(exception?.ToString(), source, level); }
		/// <summary>
		/// The Itkm value's name becomes the source; Warnings logs at Warning and every other value
		/// at DebugAssert.
		/// </summary>
		public void Log(string message, Itkm kind) { Log(message, kind.ToString(), kind == Itkm.Warnings ? MonitoringLevel.Warning : MonitoringLevel.DebugAssert); }
		public void Log(Exception exception, Itkm kind) { Log(exception?.ToString(), kind); }

		/// <summary>
		/// Index for index parallel to s_Names and ordered most severe first, so reordering either
		/// array changes the names written.
		/// </summary>
		private static readonly MonitoringLevel[] s_Named =
		{
			MonitoringLevel.Critical, MonitoringLevel.Error, MonitoringLevel.Exception, MonitoringLevel.Alarm, MonitoringLevel.Warning,
			MonitoringLevel.Important, MonitoringLevel.Notification, MonitoringLevel.Information, MonitoringLevel.Commands,
			MonitoringLevel.Tracking, MonitoringLevel.Debug, MonitoringLevel.DebugAssert, MonitoringLevel.Verbose, MonitoringLevel.DeepInformation,
		};
		private static readonly string[] s_Names =
		{
			"Critical", "Error", "Exception", "Alarm", "Warning", "Important", "Notification", "Information", "Commands",
			"Tracking", "Debug", "DebugAssert", "Verbose", "DeepInformation",
		};

		/// <summary>The name of the most severe level the value holds.</summary>
		private static string LevelName(MonitoringLevel level)
		{
			// The first flag found in array order wins: a level holding both the Error and Warning
			// flags matches Error at index 1 and prints "Error".
			for (int i = 0; i < s_Named.Length; i++)
				if ((level & s_Named[i]) != 0)
					return s_Names[i];
			// Reached only when no named flag is set, so the raw number is printed instead.
			return ((int)level).ToString();
		}

		public void Log(string message, string source, MonitoringLevel level)
		{
			// Level and LogLevel are compared as flags: a message is written when it shares at
			// least one flag with LogLevel, so a zero level is never written.
			if ((level & LogLevel) == 0)
				return;
			lock (m_Lock)
			{
				m_Writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}]{2} {3}", DateTime.Now, LevelName(level),
					string.IsNullOrEmpty(source) ? "" : " " + source + ":", message);
				// Flushing after every line makes each message visible at once, at the cost of one
				// flush per message.
				m_Writer.Flush();
			}
		}
	}

	/// <summary>A monitor that writes nothing.</summary>
	public partial class NullMonitoring : IMonitoring
	{
		/// <summary>
		/// Stored but never read, since nothing is written.
		/// </summary>
		public MonitoringLevel LogLevel { get; set; }

		public void Log(string message) { }
		public void Log(string message, string source) { }
		public void Log(string message, MonitoringLevel level) { }
		public void Log(string message, string source, MonitoringLevel level) { }
		public void Log(Exception exception) { }
		public void Log(Exception exception, string source) { }
		public void Log(Exception exception, string source, MonitoringLevel level) { }
		public void Log(string message, Itkm kind) { }
		public void Log(Exception exception, Itkm kind) { }
	}
}
