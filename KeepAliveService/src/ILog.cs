using System;
using System.Diagnostics;

namespace KeepAliveService
{
	/// <summary>
	/// Where the service reports what it does and what goes wrong.
	/// </summary>
	public interface ILog
	{
		void Add(EventLogEntryType type, string message);
		void Add(EventLogEntryType type, Exception exception);
	}
}
