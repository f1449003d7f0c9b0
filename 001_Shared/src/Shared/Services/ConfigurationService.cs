using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class ConfigurationService : IConfigurationService
    {
        IHostingSystem _hostingSystem;
        IFileOperation _fileOperation;
        readonly IUserAccountService _userAccountService;

        public ConfigurationService(IHostingSystem hostingSystem, IFileOperation fileOperation, IUserAccountService userAccountService)
        {
            this._hostingSystem = hostingSystem;
            this._fileOperation = fileOperation;
            this._userAccountService = userAccountService;
        }

        public FennotraConfiguration GetConfiguration()
        {
            var configDic = new Dictionary<string, string>();
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var file = _hostingSystem.PathCombine(path, @"Fennotra Software\WebServer\ServiceData.cfg");
            if (_fileOperation.FileExists(file))
            {
                var lines = _fileOperation.ReadAllLines(file);
                foreach (var line in lines)
                {
                    var kvp = line.Split(new char[] { '=' }, 2);
                    if(kvp.Count() > 1)
                        configDic[kvp[0].Trim()] = kvp[1].Trim();
                }

                configDic["DBPassword"] = this._userAccountService.DecryptPassword(configDic["DBPassword"]);
                configDic["DomainUserPwd"] = this._userAccountService.DecryptPassword(configDic["DomainUserPwd"]);
                configDic["FennotraAppSqlPassword"] = this._userAccountService.DecryptPassword(configDic["FennotraAppSqlPassword"]);

                if (configDic.ContainsKey("DBDefaultCredentials") && configDic["DBDefaultCredentials"] == "true")
                {
                    configDic["DBUserName"] = "datamart";
                    configDic["DBPassword"] = "<DATAMART_PASSWORD>";
                }

                if (configDic.ContainsKey("DefaultDMSCredentials") && configDic["DefaultDMSCredentials"] == "true")
                {
                    configDic["DMSUserName"] = "datamart";
                    configDic["DMSPwd"] = "<DATAMART_PASSWORD>";
                }

                if (!configDic.ContainsKey("UserAccountLock"))
                {
                    configDic["UserAccountLock"] = "false";
                }
            }

            return new FennotraConfiguration(configDic);
        }

        public bool SaveServiceDataConfig(Hashtable dataConfig, string fileConfigPath)
        {
            dataConfig["DBPassword"] = this._userAccountService.EncryptPassword($"{dataConfig["DBPassword"]}");
            dataConfig["DomainUserPwd"] = this._userAccountService.EncryptPassword($"{dataConfig["DomainUserPwd"]}");
            dataConfig["FennotraAppSqlPassword"] = this._userAccountService.EncryptPassword($"{dataConfig["FennotraAppSqlPassword"]}");

            List<string> data = new List<string>();
            foreach (string key in dataConfig.Keys.Cast<string>().OrderBy(k => k))
            {
                data.Add($"{key}={dataConfig[key]}");
            }

            this._fileOperation.WriteToFile(fileConfigPath, data);
            return true;
        }

        public Hashtable GetSvrData(string confFilePath)
        {
            Hashtable dataCfg = new Hashtable();
            if (this._fileOperation.FileExists(confFilePath))
            {
                var fileContent = this._fileOperation.ReadAllLines(confFilePath);
                foreach (var line in fileContent)
                {
                    var str = line.Split(new char[] { '=' }, 2);
                    if (str.Count() > 1)
                        dataCfg[str[0].Trim()] = str[1].Trim();
                }

                dataCfg["DBPassword"] = _userAccountService.DecryptPassword($"{dataCfg["DBPassword"]}");
                dataCfg["DomainUserPwd"] = _userAccountService.DecryptPassword($"{dataCfg["DomainUserPwd"]}");
                dataCfg["FennotraAppSqlPassword"] = _userAccountService.DecryptPassword($"{dataCfg["FennotraAppSqlPassword"]}");

                if ((string)dataCfg["DBDefaultCredentials"] == "true")
                {
                    dataCfg["DBUserName"] = "datamart";
                    dataCfg["DBPassword"] = "<DATAMART_PASSWORD>";
                }

                if ((string)dataCfg["DefaultDMSCredentials"] == "true")
                {
                    dataCfg["DMSUserName"] = "datamart";
                    dataCfg["DMSPwd"] = "<DATAMART_PASSWORD>";
                }

                if(!dataCfg.ContainsKey("UserAccountLock"))
                    dataCfg["UserAccountLock"] = "false";
            }

            return dataCfg;
        }
    }
}
