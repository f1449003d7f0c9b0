/*
 * Reads and writes a key=value service data file whose password entries are stored encrypted.
 * GetConfiguration reads the fixed file under the common application data folder into a
 * FennotraConfiguration. GetSvrData reads a caller-given path into a Hashtable by the same parsing
 * rules. Both readers decrypt three password keys, replace database or DMS credentials with fixed
 * defaults when the matching flag is "true", and default UserAccountLock to "false".
 * SaveServiceDataConfig encrypts the same three passwords and writes every entry back sorted by
 * key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class ConfigurationService : IConfigurationService
    {
        private readonly IUserAccountService _userAccountService;
        private IHostingSystem _hostingSystem;
        private IFileOperation _fileOperation;

        public ConfigurationService(IHostingSystem hostingSystem, IFileOperation fileOperation,
            IUserAccountService userAccountService)
        {
            _hostingSystem = hostingSystem;
            _fileOperation = fileOperation;
            _userAccountService = userAccountService;
        }

        /// <summary>
        /// When the file does not exist, the configuration wraps an empty dictionary.
        /// </summary>
        public FennotraConfiguration GetConfiguration()
        {
            var dict = new Dictionary<string, string>();
            var commonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var cfgFilePath = _hostingSystem.PathCombine(commonAppDataPath, VariableName.DATACFGPATH);

            if (_fileOperation.FileExists(cfgFilePath))
            {
                var lines = _fileOperation.ReadAllLines(cfgFilePath);
                foreach (var line in lines)
                {
                    // Splits on the first '=' only, so values may contain '='.
                    // "Conn=Server=a;Db=b" gives key "Conn" and value "Server=a;Db=b". Lines
                    // without '=' are skipped, and a repeated key keeps its last value.
                    var kp = line.Split(new[] { '=' }, 2);
                    if (kp.Count() > 1)
                    {
                        dict[kp[0].Trim()] = kp[1].Trim();
                    }
                }

                // The Dictionary indexer throws KeyNotFoundException if an existing file lacks any
                // of these three password keys.
                dict["DBPassword"] = _userAccountService.DecryptPassword(dict["DBPassword"]);
                dict["DomainUserPwd"] = _userAccountService.DecryptPassword(dict["DomainUserPwd"]);
                dict["FennotraAppSqlPassword"] = _userAccountService.DecryptPassword(dict["FennotraAppSqlPassword"]);

                if (dict.ContainsKey("DBDefaultCredentials") && dict["DBDefaultCredentials"] == "true")
                {
                    dict["DBUserName"] = "datamart";
                    dict["DBPassword"] = "<DEFAULT_DATAMART_PASSWORD>";
                }

                if (dict.ContainsKey("DefaultDMSCredentials") && dict["DefaultDMSCredentials"] == "true")
                {
                    dict["DMSUserName"] = "datamart";
                    dict["DMSPwd"] = "<DEFAULT_DATAMART_PASSWORD>";
                }

                if (!dict.ContainsKey("UserAccountLock"))
                {
                    dict["UserAccountLock"] = "false";
                }
            }

            return new FennotraConfiguration(dict);
        }

        /// <summary>
        /// Mutates the caller's table: each password entry is replaced by its encrypted form, and a
        /// missing one is encrypted as an empty string through interpolation. The method returns
        /// true whenever WriteToFile does not throw.
        /// </summary>
        public bool SaveServiceDataConfig(Hashtable dataConfig, string fileConfigPath)
        {
            dataConfig["DBPassword"] = _userAccountService.EncryptPassword($"{dataConfig["DBPassword"]}");
            dataConfig["DomainUserPwd"] = _userAccountService.EncryptPassword($"{dataConfig["DomainUserPwd"]}");
            dataConfig["FennotraAppSqlPassword"] = _userAccountService.EncryptPassword($"{dataConfig["FennotraAppSqlPassword"]}");
            var configList = new List<string>();
            // Keys are written in sorted order, one "key=value" line each. The readers trim keys
            // and values, so surrounding spaces do not survive a round trip.
            foreach (var key in dataConfig.Keys.Cast<string>().OrderBy(k => k))
            {
                configList.Add($"{key}={dataConfig[key]}");
            }
            _fileOperation.WriteToFile(fileConfigPath, configList);
            return true;
        }

        public Hashtable GetSvrData(string confFilePath)
        {
            Hashtable dict = new Hashtable();
            if (_fileOperation.FileExists(confFilePath))
            {
                var lines = _fileOperation.ReadAllLines(confFilePath);
                foreach (var line in lines)
                {
                    var kp = line.Split(new[] { '=' }, 2);
                    if (kp.Count() > 1)
                    {
                        dict[kp[0].Trim()] = kp[1].Trim();
                    }
                }

                // Unlike the Dictionary in GetConfiguration, a missing Hashtable key reads as null
                // and interpolates to an empty string, so absent passwords do not throw here.
                dict["DBPassword"] = _userAccountService.DecryptPassword($"{dict["DBPassword"]}");
                dict["DomainUserPwd"] = _userAccountService.DecryptPassword($"{dict["DomainUserPwd"]}");

                dict["FennotraAppSqlPassword"] = _userAccountService.DecryptPassword($"{dict["FennotraAppSqlPassword"]}");

                // A missing flag casts to null, which is not equal to "true", so no defaults are
                // applied.
                if ((string)dict["DBDefaultCredentials"] == "true")
                {
                    dict["DBUserName"] = "datamart";
                    dict["DBPassword"] = "<DEFAULT_DATAMART_PASSWORD>";
                }

                if ((string)dict["DefaultDMSCredentials"] == "true")
                {
                    dict["DMSUserName"] = "datamart";
                    dict["DMSPwd"] = "<DEFAULT_DATAMART_PASSWORD>";
                }

                if (!dict.ContainsKey("UserAccountLock"))
                {
                    dict["UserAccountLock"] = "false";
                }
            }

            return dict;
        }
    }
}
