/*
 * Controls Windows services by name: it checks whether a service exists, stops it with a timeout
 * and a process kill as fallback, and starts or restarts it. Each method first looks the service
 * up by exact name, and a service that is not installed is treated as nothing to do.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class WindowServiceHelper : IWindowServiceHelper
    {
        private readonly ILog _log;

        public WindowServiceHelper(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Returns the service's own name when a service with exactly that name exists, otherwise
        /// null; no file path is read.
        /// </summary>
        public string GetServicePath(string serviceName)
        {
            ServiceController controller = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);
            return controller?.ServiceName;
        }

        public bool IsServiceInstalled(string serviceName)
        {
            return ServiceController.GetServices().Where(s => s.ServiceName == serviceName).Any();
        }

        /// <summary>
        /// True when the service is absent, already stopped, stops within 30 seconds, or has its
        /// processes killed; false when stopping threw or timed out and no process was killed.
        /// </summary>
        public bool IsServiceStop(string serviceName)
        {
            var res = true;
            if (IsServiceInstalled(serviceName))
            {
                using var serviceController = new ServiceController(serviceName);
                try
                {
                    var timeout = TimeSpan.FromMilliseconds(30000);
                    if (serviceController.Status == ServiceControllerStatus.Stopped)
                    {
                        return true;
                    }

                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                catch (Exception ex)
                {
                    _log.Write("Uninstall WinService Stop Service:" + ex.Message);
                    res = false;
                }
                finally
                {
                    // Runs on every exit from the try, including the early return. If the service
                    // is still not stopped, every process on this machine named like the service
                    // is killed and the result becomes true.
                    if (serviceController.Status != ServiceControllerStatus.Stopped)
                    {
                        try
                        {
                            var processList = Process.GetProcessesByName(serviceName, System.Environment.MachineName);

                            if (processList.Any())
                            {
                                foreach (Process process in processList)
                                {
                                    _log.Write("Could not stop " + serviceName + " service. Killing " + serviceName + " process");
                                    process.Kill();
                                    res = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Write("Error to Kill process" + serviceName + ": " + ex.Message);
                        }
                    }
                }
            }
            // The early return for an already stopped service skips this pause.
            Thread.Sleep(3000);
            return res;
        }
        /// <summary>
        /// Stops the service first only when it is not already stopped. A stop failure or timeout
        /// here is not caught: it reaches the caller, and the start is then skipped.
        /// </summary>
        public void RestartService(string serviceName)
        {
            if (IsServiceInstalled(serviceName))
            {
                using var serviceController = new ServiceController(serviceName);

                if (serviceController.Status != ServiceControllerStatus.Stopped)
                {
                    serviceController.Stop();
                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(30000));
                }
                StartService(serviceName);
            }
        }

        /// <summary>
        /// True when the service is already running or starting, or reaches Running within 60
        /// seconds. A missing service, or a failed or timed-out start, gives false; the failed
        /// start is logged with the display name.
        /// </summary>
        public bool StartService(string serviceName)
        {
            bool res = false;
            if (IsServiceInstalled(serviceName))
            {
                using ServiceController serviceController = new ServiceController(serviceName);

                if (serviceController != null)
                {
                    if (serviceController.Status == ServiceControllerStatus.Running || serviceController.Status == ServiceControllerStatus.StartPending)
                    {
                        return true;
                    }
                    try
                    {
                        var timeout = TimeSpan.FromMilliseconds(60000);
                        serviceController.Start();
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        res = true;
                    }
                    catch (Exception e)
                    {
                        _log.Write(serviceController.DisplayName + " service could not start. Error: " + e.Message);
                    }
                }
            }
            return res;
        }
    }
}
