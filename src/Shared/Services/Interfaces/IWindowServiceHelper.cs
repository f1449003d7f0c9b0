/*
 * Contract for Windows services addressed by name: checks whether one is installed or stopped,
 * starts, restarts and returns a path.
 */
namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IWindowServiceHelper
    {
        bool IsServiceInstalled(string serviceName);

        bool IsServiceStop(string serviceName);

        bool StartService(string serviceName);

        string GetServicePath(string serviceName);

        void RestartService(string serviceName);
    }
}
