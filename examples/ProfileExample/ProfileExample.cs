using System;
using System.Collections.Generic;
using System.IO;
using Fennotra.WebserverSetup.Shared.DBRepository;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Examples
{
    /// <summary>
    /// How a caller (installer, updater, web server service) wires the library: it reads ServiceData.cfg,
    /// connects to the database that the configuration names, writes one profile value to zzProfile and reads it back.
    /// </summary>
    internal class ProfileExample
    {
        private static void Main()
        {
            var hostingSystem = new HostingSystem();
            var log = LogFactory.Create(Path.Combine(hostingSystem.GetTempPath(), "ProfileExample.log"));
            var configurationService = new ConfigurationService(hostingSystem, new FileOperation(), new UserAccountService(log));
            var configuration = configurationService.GetConfiguration();

            var connectionFactory = new DBConnectionFactory(configuration.DBServer, configuration.DBName, configuration.DBUserName, configuration.DBPassword);
            var repositoryHandler = new DataRepositoryHandler(connectionFactory, new WSDataReaderHandlerUtility(), log);
            var dataRepositoryService = new DataRepositoryService(repositoryHandler, hostingSystem, log);

            dataRepositoryService.UpdateZzProfile(new SortedDictionary<string, string> { ["AccountCode"] = configuration.AccountCode }, "8080");
            Console.WriteLine("AccountCode in zzProfile: " + dataRepositoryService.GetZzProfileValue("AccountCode"));
            Console.WriteLine("FennotraServerUrl in zzProfile: " + dataRepositoryService.GetZzProfileValue("FennotraServerUrl"));
            Console.WriteLine("Log: " + log.LogFileName);
        }
    }
}
