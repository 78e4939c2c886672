using System;
using System.Diagnostics;

namespace KeepAliveService
{
	/// <summary>
	/// Writes the service's log to its Windows event log.
	/// </summary>
	public class WindowsEventLog : ILog
	{
		private EventLog EventLog { get; set; }

		public WindowsEventLog(EventLog eventLog)
		{
			EventLog = eventLog;
		}

		public void Add(EventLogEntryType type, string message)
		{
			EventLog.WriteEntry(message, type);
		}

		public void Add(EventLogEntryType type, Exception exception)
		{
			EventLog.WriteEntry(exception.ToString(), type);
		}
	}
}
