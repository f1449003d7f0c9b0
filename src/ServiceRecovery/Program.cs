/*
 * Recovers the FennotraWebServer Windows service after a crash. It opens a daily log beside the
 * executable and exits early if the service is already running. Otherwise it reports the failure
 * count taken from the last argument, then either restarts the service in minimal mode (count 2)
 * or runs the update batch and starts the service if it is still down. The static constructor
 * hooks assembly resolution before Main runs. Everything after the first log lines runs inside a
 * catch-all that only logs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace ServiceRecovery
{
    internal class Program
    {
        private const string MINIMAL_SERVICE_FILE_NAME = "minimal.txt";
        private const string UPDATE_BATCH_FILE = "AutoUpdate.bat";
        /// <summary>
        /// Set to sixty seconds in the static constructor. WaitForStatus throws a timeout exception
        /// if the service has not reached the state by then.
        /// </summary>
        private static readonly TimeSpan WAIT_FOR_SERVICE;
        private static EmailSendlerService _emailSendlerService;

        static Program()
        {
            WAIT_FOR_SERVICE = TimeSpan.FromMilliseconds(60 * 1000);
            // Registered before Main runs. Any assembly not found on disk is then looked up by
            // CurrentDomainAssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;
        }

        public static ILog Log { get; private set; }

        private static void Main(string[] args)
        {
            var hostingSystem = new HostingSystem();
            var logFolder = hostingSystem.PathCombine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Logs");
            if (!hostingSystem.DirectoryExists(logFolder))
                hostingSystem.CreateDirectory(logFolder);
            // One log file name per day: the yyyyMMdd date plus ".serviceRecovery.log", so runs on
            // the same day share a name.
            Log = LogFactory.Create(hostingSystem.PathCombine(logFolder, hostingSystem.GetDateTimeNow().ToString("yyyyMMdd") + ".serviceRecovery.log"));
            Log.Write("Starting service recovery");
            Log.Write("Arguments: " + string.Join("|", args));
            try
            {
                // A failure to query the status is swallowed so recovery still proceeds. Only a
                // confirmed Running status skips recovery, and in that case "Done" is never
                // logged.
                try
                {
                    if (ServiceIsRunning())
                        return;
                }
                catch
                {
                }

                // "/fail=2" gives 2. An empty argument list or a non-numeric remainder throws
                // here, and the outer catch only logs it, so nothing is restarted.
                var lastArg = args.Last();
                var fail = Convert.ToInt32(lastArg.Replace("/fail=", ""));
                Log.Write("Remote record crash");
                // Reporting is best effort. A failure reading the configuration or calling the
                // repository is logged, and recovery continues.
                try
                {
                    var fileOperation = new FileOperation();
                    var userAccountService = new UserAccountService(Log);
                    var configService =
                        new ConfigurationService(hostingSystem, fileOperation, userAccountService);
                    var code = configService.GetConfiguration().AccountCode;
                    var repoService = new HostRepoService("FennotraRepo", Log, new HostingSystem());

                    repoService.ReportCrash(fail, code);
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                }

                if (fail == 2)
                {
                    Log.Write("Start server in minimal mode");
                    StartServiceInMinimalMode();
                }
                else
                {
                    Log.Write("Run autoupdate");
                    RunAutoUpdate();
                    Log.Write("Checking service status");
                    // Rechecked after the batch, since ServiceController.Start throws when the
                    // service is already running.
                    if (!ServiceIsRunning())
                    {
                        Log.Write("Start service");
                        StartService();
                    }
                }

                Log.Write("Done");
            }
            catch (Exception ex)
            {
                Log.Write(ex.ToString());
            }
        }

        private static void StartService()
        {
            using var serviceController = new ServiceController("FennotraWebServer");
            serviceController.Start();
            serviceController.WaitForStatus(ServiceControllerStatus.Running, WAIT_FOR_SERVICE);
        }

        private static void StopService()
        {
            using var serviceController = new ServiceController("FennotraWebServer");
            serviceController.Stop();
            serviceController.WaitForStatus(ServiceControllerStatus.Stopped, WAIT_FOR_SERVICE);
        }

        private static bool ServiceIsRunning()
        {
            using var serviceController = new ServiceController("FennotraWebServer");
            return serviceController.Status == ServiceControllerStatus.Running;

        }

        /// <summary>
        /// Blocks on the batch without a timeout, so Main checks the service status only after the
        /// batch exits.
        /// </summary>
        private static void RunAutoUpdate()
        {
            var path = GetExecutionPath();
            var process = new Process
            {
                StartInfo =
                {
                    WorkingDirectory = path,
                    FileName = UPDATE_BATCH_FILE,
                    CreateNoWindow = false
                }
            };
            process.Start();
            process.WaitForExit();
        }

        private static void StartServiceInMinimalMode()
        {
            if (ServiceIsRunning())
                StopService();

            // Writes the current local time into minimal.txt while the service is stopped, so the
            // file exists before the service starts again.
            File.WriteAllText(Path.Combine(GetExecutionPath(), MINIMAL_SERVICE_FILE_NAME), DateTime.Now.ToString());
            StartService();
        }

        private static string GetExecutionPath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private static Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // "Fennotra.WebserverSetup.Shared, Version=..." is cut at the comma and becomes the
            // resource key "Fennotra_WebserverSetup_Shared" after the dot replacement below. If no
            // resource has that key, the method returns null and the load fails as usual.
            var name = args.Name.Contains(",")
                ? args.Name.Substring(0, args.Name.IndexOf(','))
                : args.Name.Replace(".dll", "");

            name = name.Replace(".", "_");

            // Satellite resource requests end in "_resources" after renaming and are declined, so
            // the ResourceManager lookup below cannot loop back into this handler.
            if (name.EndsWith("_resources"))
            {
                return null;
            }

            var rm = new System.Resources.ResourceManager(typeof(Program).Namespace + ".Properties.Resources", Assembly.GetExecutingAssembly());
            var assembly = (byte[])rm.GetObject(name);
            return assembly == null ? null : Assembly.Load(assembly);
        }
    }
}
