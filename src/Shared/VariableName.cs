/*
 * Shared constants for the web server setup tools: service and display names, configuration paths
 * relative to system folders, repository and package file names, SQL script filename filters,
 * email test defaults, SSL update file names and account validation messages. Only the two
 * directory fields at the end are computed, from system folder paths, when the class is first
 * used.
 */
using System;
using System.IO;

namespace Fennotra.WebserverSetup.Shared
{
    public static class VariableName
    {
        public const string APPLICATION = "WebServer";
        public const string DISPLAY_NAME = "Fennotra WebServer";
        public const string FILEBEATSERVICE = "fennotra.filebeat";
        public const string WEBSERVER_VERKEY = "Web Server Version:";
        /// <summary>
        /// Same text as the repository name that the recovery program passes to HostRepoService.
        /// </summary>
        public const string ENV_VARIABLE = "FennotraRepo";
        public const string API_ENV_VARIABLE = "FennotraWebApi";
        /// <summary>
        /// Matches the service name the recovery program hard-codes for every ServiceController it
        /// creates.
        /// </summary>
        public const string WEBSERVERNAME = "FennotraWebServer";
        /// <summary>
        /// A relative path. ConfigurationService combines it with the common application data
        /// folder to locate the service data file.
        /// </summary>
        public const string DATACFGPATH = @"Fennotra Software\WebServer\ServiceData.cfg";
        public const string APPLICATIONCFGPATH = @"Fennotra Software\Applications.cfg";

        public const string FENNOTRA_EXE = "sbbwin.exe";

        public const string TEMPLATE_RUNNER_UTILITY_EXE = "TemplateRunnerUtility.exe";
        public const string TEMPLATE_RUNNER_UTILITY_NAME = "FennotraTemplateRunnerUtility";

        public const string DISPLAY_NAME_KEY = "DisplayName";
        public const string UNINSTALL_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";


        public const string REPOSITORY_LIST = "_repository.list";
        public const string TMP_REPOSITORY_LIST = "_repository_tmp.list";
        /// <summary>
        /// Same file name as DEC_NAME_S below.
        /// </summary>
        public const string ARCHIVER = "7zDec.exe";
        public const string VERKEY = "Version:";
        public const string EVENT_VIEWER_SOURCE = "WebServer/Installer";
        public const string EVENT_VIEWER_LOG_NAME = "Application";

        public const string DefaultEmailSender = "NoReply@mailer.example";
        public const string INVALID_EMAILADDRESS = "Invalid email address";
        public const string DefaultEmailSubject = "this is a smtp test email.";
        public const string DefaultEmailBody = "this is smtp test email body";
        public const string SMTP_AVAILABLE = "SMTP connection is available";
        public const string SMTP_NOT_AVAILABLE = "SMTP connection isn't available";

        public const string GETREPO_TOKEN = "<GETREPO_TOKEN>";
        public const string ACCOUNTINFO_TOKEN = "<ACCOUNTINFO_TOKEN>";

        /// <summary>
        /// The filters overlap: ".SQL.JZ" is a suffix of the init and custom update filters, and
        /// "UPDATE.SQL.JZ" is a suffix of ".UPDATE.SQL.JZ". A match on a shorter filter can
        /// therefore also match a longer one.
        /// </summary>
        public const string GENERIC_SQL_SEARCH_FILTER = ".SQL.JZ";
        public const string INIT_SQL_SEARCH_FILTER = ".INIT.SQL.JZ";
        public const string UPDATE_SQL_SEARCH_FILTER = "UPDATE.SQL.JZ";
        public const string UPDATE_CUSTOM_SQL_SEARCH_FILTER = ".UPDATE.SQL.JZ";
        public const string COMMON_SQL_SEARCH_FILTER = "SQLSCRIPTS";
        public const string UTILS_SEARCH_FILTER = "Utils.jz";
        public const string SETUP_CORE_SEARCH_FILTER = "SetupCore.jz";

        public const string UPDATE_LOGFILE_KEY = "update.log";
        public const string DEC_NAME_S = "7zDec.exe";
        public const string PACKAGE_FOLDER = "Packages";

        public const string HEADER_KEY_HYBRID = "HYBRID_SYNC_ACCOUNT";
        public const string HEADER_KEY_FENNOTRA_APPS = "FENNOTRA_APPS_ACCOUNT";

        public const string WEB_SERVER_STATUS = "webserverstatus";
        public const string WEB_SERVER_STATUS_UPDATE = "webserverstatusupdate";

        /// <summary>
        /// Positions line up with SslUpdateFileIndex: pfx is 0, key is 1 and script is 2, so the
        /// array and the enum must be reordered together.
        /// </summary>
        public static readonly string[] SslUpdateFiles = {
            "jonasapp.pfx",
            "key.txt",
            "UpdateCert.ps1"
        };

        public const string FennotraAppSqlUser = "jonasapp";
        public const int SqlPasswordLength = 14;
        public const string FennotraAppSqlExecutorRole = "db_FennotraAppExecutor";
        public const string APPLICATION_CODE_PREFIX = "JA_";

        /// <summary>
        /// Each value is the index of its file in SslUpdateFiles.
        /// </summary>
        public enum SslUpdateFileIndex
        {
            pfx,
            key,
            script
        }

        public static class WinAccountMessage
        {
            public const string UserValid = "Successfully validated";
            public const string FailedToValidate = "Could not validate the account";
            public const string NotValidateAccount = "account name or password isn't correct";

        }
    
        public const string ZIP_S = "7z";

        /// <summary>
        /// Static but not readonly. These paths are evaluated once at type initialization and can
        /// be reassigned at run time.
        /// </summary>
        public static string FennotraSoftwareDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Fennotra Software Applications");
        public static string INSTALLET_UPDATER_DIR = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Fennotra Software", "WebServer");
        public const string ASP_NETCORE_ENV_NAME = "ASPNETCORE_ENVIRONMENT";
    }
}
