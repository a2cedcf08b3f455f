/*
 * Start and stop contract that the desktop-link service implements.
 */
namespace ZENVEVAN.QuickLaunch.StubInstaller
{
    public interface IService
    {
        void Start();

        void Stop();
    }
}
