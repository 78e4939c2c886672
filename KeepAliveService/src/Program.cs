/*
 * Hosts one KeepAliveService instance in the Windows service process; ServiceBase.Run blocks while
 * the service runs.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.Web.Services.Protocols;
using Microsoft.Crm.Sdk.Proxy;

namespace KeepAliveService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new KeepAliveService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
