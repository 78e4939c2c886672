using System.Threading;
using Microsoft.Crm.Tools.Email.Providers;
using RALVOVELEmailProvider;

namespace RouterExample
{
    /// <summary>
    /// The E-mail Router's part and no more: creates the RALVOVEL sender and receiver with the
    /// provider configuration (router.xml, or the file given) and runs each once when it accepts queuing.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            ProviderConfiguration configuration = new ProviderConfiguration(args.Length > 0 ? args[0] : "router.xml");
            ManualResetEvent shutdownEvent = new ManualResetEvent(false);
            foreach (EmailProvider provider in new EmailProvider[] { new RalvovelSender(configuration, shutdownEvent), new RalvovelReceiver(configuration, shutdownEvent) })
            {
                if (provider.AcceptQueuing())
                {
                    provider.Run();
                }
            }
        }
    }
}
