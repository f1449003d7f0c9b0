/*
 * Reads the configuration object, and loads or saves service data held in an untyped Hashtable
 * tied to a file path.
 */
using System.Collections;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IConfigurationService
    {
        FennotraConfiguration GetConfiguration();
        bool SaveServiceDataConfig(Hashtable dataConfig, string fileConfigPath);
        Hashtable GetSvrData(string confFilePath);
    }
}
