/*
 * Reads two app settings once, in the constructor, into read-only properties. A value that fails
 * to parse is logged as a warning through the given ILog, and the property keeps its default:
 * false for EventLogIncludeRequestedUrls and 30 for TimeoutBetweenRunsInSeconds.
 */
using System.Configuration;
using System.Diagnostics;

namespace KeepAliveService
{
	/// <summary>
	/// The service's own settings, from KeepAliveService.exe.config; a bad value is logged and the
	/// default kept.
	/// </summary>
	public class ServiceConfiguration
	{
		public bool EventLogIncludeRequestedUrls { get; private set; }
		public int TimeoutBetweenRunsInSeconds { get; private set; }

		public ServiceConfiguration(ILog log)
		{
			bool include;
			string value = ConfigurationManager.AppSettings["EventLogIncludeRequestedUrls"];
			// A missing key gives null, which fails to parse, so an absent setting also logs a
			// warning.
			if (bool.TryParse(value, out include))
				EventLogIncludeRequestedUrls = include;
			else
				log.Add(EventLogEntryType.Warning, "Invalid EventLogIncludeRequestedUrls: " + value);

			int timeout;
			// This is set before parsing, so a value such as "abc" leaves 30 seconds.
			TimeoutBetweenRunsInSeconds = 30;
			value = ConfigurationManager.AppSettings["TimeoutBetweenRunsInSeconds"];
			if (int.TryParse(value, out timeout))
				TimeoutBetweenRunsInSeconds = timeout;
			else
				log.Add(EventLogEntryType.Warning, "Invalid TimeoutBetweenRunsInSeconds: " + value);
		}
	}
}
