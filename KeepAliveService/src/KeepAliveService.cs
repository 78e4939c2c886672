/*
 * Runs a background thread that sends an HTTP GET with the process's Windows credentials to one
 * queued URL per interval. The queue comes from a text file beside the assembly, read through
 * SERVER, URL and VIEWTYPES lines. Each URL template is filled in for every server and
 * organization pair. Templates with view placeholders are expanded once per saved view fetched
 * from the CRM web service whose query type is listed. When the queue runs dry the file is reread
 * and the queue rebuilt. Stop and pause only set flags that the loop checks once a second.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Web.Services.Protocols;
using System.Xml;
using Microsoft.Crm.Sdk.Proxy;
namespace KeepAliveService
{
	public class KeepAliveService : ServiceBase
	{
		/// <summary>
		/// Query types from VIEWTYPES lines; only saved views of these types become view URLs.
		/// Replaced on each configuration read.
		/// </summary>
		private List<QueryTypes> ViewTypes;
		private IContainer components;
		/// <summary>
		/// Set by StartService and cleared by Run as it exits, so a start while the loop is running
		/// is ignored.
		/// </summary>
		private Thread MainExecutionThread { get; set; }
		private bool StopCommandReceived { get; set; }
		private bool Paused { get; set; }
		private ILog Log { get; set; }
		/// <summary>
		/// URL templates as written in the file, placeholders still in place.
		/// </summary>
		private List<String> Urls { get; set; }
		/// <summary>
		/// Concrete URLs; Run takes one from the front per interval and rebuilds the list once it
		/// is empty.
		/// </summary>
		private List<String> UrlsToPing { get; set; }
		private List<CrmServerConfiguration> Servers { get; set; }
		/// <summary>
		/// Remembered so the "none found" warning is logged when the count first drops to zero, not
		/// on every retry.
		/// </summary>
		private int LastUrlsCount { get; set; }
		private int LastServersCount { get; set; }

		public KeepAliveService()
		{
			InitializeComponent();
			// Logs to the service's own EventLog component.
			Log = new WindowsEventLog(EventLog);
			LastUrlsCount = -1;
			LastServersCount = -1;
		}

		public KeepAliveService(ILog log)
		{
			InitializeComponent();
			Log = log;
			// Starting at -1 means the first read that finds no URLs or servers still logs a warning.
			LastUrlsCount = -1;
			LastServersCount = -1;
		}

		protected override void OnStart(string[] args)
		{
			StartService();
		}

		protected override void OnStop()
		{
			// Run sees this on its next check, after the current sleep and any request or rebuild
			// in progress.
			StopCommandReceived = true;
		}

		protected override void OnPause()
		{
			Paused = true;
		}

		protected override void OnContinue()
		{
			Paused = false;
		}

		public void StartService()
		{
			if (MainExecutionThread == null)
			{
				MainExecutionThread = new Thread(this.Run);
				MainExecutionThread.Start();
			}
		}

		public void PauseService()
		{
			OnPause();
		}
		public void ContinueService()
		{
			OnContinue();
		}

		private void Run()
		{
			StopCommandReceived = false;
			Paused = false;
			ServiceConfiguration config = null;
			try
			{
				// If this fails, config stays null, so the thread logs the error and ends without
				// polling.
				config = new ServiceConfiguration(Log);
			}
			catch (Exception ex)
			{
				Log.Add(System.Diagnostics.EventLogEntryType.Error, ex);
			}

			if (config != null)
			{
				// Drops by one per one-second sleep; starting at 0 sends the first request after
				// the first sleep. With TimeoutBetweenRunsInSeconds = 30 the counter is reset to
				// 30 after a request, and the next one fires 30 sleeps later.
				int timeoutCounter = 0;
				while (!StopCommandReceived)
				{
					bool log = config.EventLogIncludeRequestedUrls;
					// With an empty or missing file this rebuild is tried on every one-second
					// pass.
					if (Urls == null || Urls.Count == 0 || Servers == null || Servers.Count == 0 || UrlsToPing.Count == 0)
					{
						// A file or CRM that can't be read is logged, and the queue rebuilt on the next pass.
						try
						{
							ReadServerAndUrlConfiguration();
							CreateUrlList();
							if (log)
							{
								Log.Add(System.Diagnostics.EventLogEntryType.Information, "Found " + UrlsToPing.Count + " views to poll.");
							}
						}
						catch (Exception ex)
						{
							Log.Add(System.Diagnostics.EventLogEntryType.Error, ex);
						}
					}
					Thread.Sleep(1000);
					timeoutCounter--;
					// While paused the counter keeps falling below zero, so the first pass after
					// continue sends a request at once.
					if (!Paused && timeoutCounter <= 0)
					{
						try
						{
							string url = null;
							// Taking the head means each URL is requested once per rebuild, in the
							// order CreateUrlList produced.
							if (UrlsToPing.Count > 0)
							{
								url = UrlsToPing[0];
								UrlsToPing.RemoveAt(0);
							}
							if (url != null)
							{
								if (log)
								{
									Log.Add(System.Diagnostics.EventLogEntryType.Information, "Accessing " + url);
								}
								HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
								request.UseDefaultCredentials = true;
								// Only the request matters; closing the unread response releases
								// the connection.
								request.GetResponse().Close();
							}
						}
						catch (Exception ex)
						{
							Log.Add(System.Diagnostics.EventLogEntryType.Error, ex);
						}
						// Reset after a failed request too, so errors don't shorten the interval.
						timeoutCounter = config.TimeoutBetweenRunsInSeconds;
					}
				}
			}
			// Clearing the field lets a later StartService create a new thread.
			MainExecutionThread = null;
		}

		private FileInfo GetConfigurationFileInfo()
		{
			// An assembly at Svc\KeepAliveService.exe reads Svc\KeepAliveService.exe.txt.
			return new FileInfo(Assembly.GetExecutingAssembly().Location + ".txt");
		}

		private void ReadServerAndUrlConfiguration()
		{
			FileInfo configFile = GetConfigurationFileInfo();
			List<string> lines;
			if (configFile.Exists)
			{
				string text = File.ReadAllText(configFile.FullName);
				// Splitting on both CR and LF with empties removed handles either line ending.
				lines = new List<string>(text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
			}
			else
			{
				lines = new List<string>();
			}
			// All three lists are replaced, so entries from an earlier read don't carry over.
			Urls = new List<string>();
			Servers = new List<CrmServerConfiguration>();
			ViewTypes = new List<QueryTypes>();
			foreach (string lineFromFile in lines)
			{
				string trimmed = lineFromFile.Trim();
				if (trimmed.Length > 0 && trimmed[0] != '#') //Ignore empty lines and comments
				{
					int equalsIndex = trimmed.IndexOf('=');
					if (equalsIndex == -1)
					{
						Log.Add(System.Diagnostics.EventLogEntryType.Warning, "Invalid command: " + trimmed);
						continue;
					}
					// Split at the first '=' and only the key upper-cased, so keys ignore case and
					// values keep theirs. "Server = web01, OrgA" gives key SERVER and value
					// "web01, OrgA".
					string lvalue = trimmed.Substring(0, equalsIndex).Trim().ToUpper();
					string rvalue = trimmed.Substring(equalsIndex + 1).Trim();
					if (lvalue.Length == 0 || rvalue.Length == 0)
					{
						Log.Add(System.Diagnostics.EventLogEntryType.Warning, "Invalid command: " + trimmed);
						continue;
					}
					switch (lvalue)
					{
						case "SERVER":
							ParseServerConfiguration(trimmed, rvalue);
							break;
						case "URL":
							Urls.Add(rvalue);
							break;
						case "VIEWTYPES":
							ParseViewTypesConfiguration(rvalue);
							break;
						default:
							Log.Add(System.Diagnostics.EventLogEntryType.Warning, "Invalid token " + lvalue + " in " + trimmed);
							break;
					}
				}
			}

			// LastServersCount is -1 on the first read and 0 after an empty one, so this warns
			// once per drop to zero.
			if (Servers.Count == 0 && LastServersCount != 0)
			{
				Log.Add(System.Diagnostics.EventLogEntryType.Warning, "No Servers found. Please check that '" + configFile.FullName + "' exists and contains data.");
			}

			if (Urls.Count == 0 && LastUrlsCount != 0)
			{
				Log.Add(System.Diagnostics.EventLogEntryType.Warning, "No URLs found. Please check that '" + configFile.FullName + "' exists and contains data.");
			}

			LastServersCount = Servers.Count;
			LastUrlsCount = Urls.Count;
		}

		private void ParseViewTypesConfiguration(string value)
		{
			string[] viewtypesToParse = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string unparsedType in viewtypesToParse)
			{
				unparsedType.Trim();
				try
				{
					// Names match ignoring case; one that doesn't parse is logged and skipped
					// while the rest still apply.
					QueryTypes viewtype = (QueryTypes)Enum.Parse(typeof(QueryTypes), unparsedType, true);
					ViewTypes.Add(viewtype);
				}
				catch
				{
					Log.Add(System.Diagnostics.EventLogEntryType.Warning, "Invalid view type: " + unparsedType);
				}
			}
		}

		private void ParseServerConfiguration(string line, string value)
		{
			// The first entry is the server, later ones are organizations; at least one
			// organization is required. CreateUrlList uses the server entry as the web service
			// address prefix, so it holds scheme, host and port.
			string[] serverparams = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			if (serverparams.Length < 2)
			{
				Log.Add(System.Diagnostics.EventLogEntryType.Warning, "Missing parameters in " + line + ". Specify the server name and at least one organization to process.");
				return;
			}
			CrmServerConfiguration server = new CrmServerConfiguration();
			server.ServerNameAndPort = serverparams[0].Trim();
			for (int index = 1; index < serverparams.Length; ++index)
			{
				server.Organizations.Add(serverparams[index].Trim());
			}
			Servers.Add(server);
		}

		private void CreateUrlList()
		{
			UrlsToPing = new List<string>();

			foreach (CrmServerConfiguration server in Servers)
			{
				foreach (string org in server.Organizations)
				{
					// Each template is produced per server and organization pair: 2 servers with 3
					// organizations each and 2 templates give 12 before view expansion.
					foreach (string constantUrl in Urls)
					{
						string localizedUrl = constantUrl.Replace("$SERVER", server.ServerNameAndPort).Replace("$ORG", org);
						int viewETCIndex = localizedUrl.IndexOf("$VIEW-ETC");
						int viewIDIndex = localizedUrl.IndexOf("$VIEW-ID");
						if (viewETCIndex == -1 && viewIDIndex == -1)
						{
							UrlsToPing.Add(localizedUrl);
						}
						else
						{
							// The web service is queried once per template holding a view
							// placeholder, with the organization name in the authentication token.
							CrmService service = new CrmService();
							service.Url = server.ServerNameAndPort + "/mscrmservices/2007/crmservice.asmx";
							service.UseDefaultCredentials = true;
							service.CrmAuthenticationTokenValue = new CrmAuthenticationToken();
							service.CrmAuthenticationTokenValue.OrganizationName = org;

							XmlDocument doc = new XmlDocument();
							doc.LoadXml(service.Fetch(SavedQueries.AllQueries));

							XmlNodeList nodes = doc.SelectNodes("resultset/result");
							// Only results carrying fetchxml count; each one of a listed type
							// yields a URL with its entity type code and id filled in.
							foreach (XmlNode node in nodes)
							{
								XmlNode fetch = node.SelectSingleNode("fetchxml");
								if (fetch != null)
								{
									string viewEtc = node.SelectSingleNode("returnedtypecode").InnerText;
									string viewId = node.SelectSingleNode("savedqueryid").InnerText;
									QueryTypes queryType = (QueryTypes)int.Parse(node.SelectSingleNode("querytype").InnerText);
									// With no VIEWTYPES line, ViewTypes is empty and no view URLs
									// are produced.
									if (ViewTypes.Contains(queryType))
									{
										string url = localizedUrl.Replace("$VIEW-ETC", viewEtc).Replace("$VIEW-ID", viewId);
										UrlsToPing.Add(url);
									}
								}
							}
						}
					}
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// CanPauseAndContinue lets the service control manager send pause and continue, which
		/// reach OnPause and OnContinue.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// KeepAliveService
			// 
			this.CanPauseAndContinue = true;
			this.ServiceName = "KeepAliveService";
		}
	}
}
