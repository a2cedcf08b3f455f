/*
 * Hosts the desktop-link service as a Windows service, passing BasicService the service and its
 * name.
 */
using System.ServiceProcess;

namespace ZENVEVAN.QuickLaunch.StubInstaller
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new BasicService(new QuickLaunchDesktopLinkService(), QuickLaunchDesktopLinkService.Name));
        }
    }
}
