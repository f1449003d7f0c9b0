/*
 * Wraps a string dictionary of configuration values and exposes them by key. Named properties for
 * the database connection and the account read fixed keys through the indexer.
 */
using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class FennotraConfiguration
    {
        private Dictionary<string, string> configurationData;
        public FennotraConfiguration(Dictionary<string, string> configurationData)
        {
            this.configurationData = configurationData;
        }
        /// <summary>
        /// Returns null instead of throwing when the key is absent; a null key, or a null
        /// dictionary given to the constructor, makes this throw.
        /// </summary>
        public string this[string key]
        {
            get
            {
                return configurationData.ContainsKey(key) ? configurationData[key] : null;
            }
        }
        public string DBServer
        {
            get
            {
                return this["DBServer"];
            }
        }
        public string DBName
        {
            get
            {
                return this["DBName"];
            }
        }  
        public string DBUserName
        {
            get
            {
                return this["DBUserName"];
            }
        }
        public string DBPassword
        {
            get
            {
                return this["DBPassword"];
            }
        }
        public string AccountCode
        {
            get
            {
                return this["AccountCode"];
            }
        }
        /// <summary>
        /// Reads the key "FennotraAppSqlUserId" rather than one matching the property name; the
        /// password property below likewise reads "FennotraAppSqlPassword".
        /// </summary>
        public string DBFennotraAppUserName
        {
            get
            {
                return this["FennotraAppSqlUserId"];
            }
        }
        public string DBFennotraAppPassword
        {
            get
            {
                return this["FennotraAppSqlPassword"];
            }
        }
    }
}
