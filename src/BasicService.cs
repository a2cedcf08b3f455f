using System.ServiceProcess;

namespace ZENVEVAN.QuickLaunch.StubInstaller
{
    /// <summary>
    /// Runs an IService under the service control manager, forwarding OnStart and OnStop to it.
    /// </summary>
    public class BasicService : ServiceBase
    {
        public BasicService(IService service, string name)
        {
            _Service = service;
            ServiceName = name;
        }

        protected override void OnStart(string[] args)
        {
            _Service.Start();
        }

        protected override void OnStop()
        {
            _Service.Stop();
        }

        private readonly IService _Service;
    }
}
