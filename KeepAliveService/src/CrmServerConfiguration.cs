using System.Collections.Generic;

namespace KeepAliveService
{
	/// <summary>
	/// One SERVER line: the server's address and the organizations to process on it.
	/// </summary>
	public class CrmServerConfiguration
	{
		public string ServerNameAndPort { get; set; }
		public List<string> Organizations { get; private set; }

		public CrmServerConfiguration()
		{
			Organizations = new List<string>();
		}
	}
}
