/*
 * Describes one application's code, folder and kind, and maps known application codes to their
 * folder names through a static lookup.
 */
namespace Fennotra.WebserverSetup.Shared.Models
{
    public class AppCodeInfo
    {
        private string _applicationCode;

        /// <summary>
        /// Because the field is ThreadStatic, each thread gets its own copy, so GetFolderName calls
        /// on different threads do not overwrite the value another thread is about to return.
        /// </summary>
        [System.ThreadStatic]
        private static string _folderName;
        public bool IsCustomerApplication { get; set; }
        public bool IsServerSide { get; set; }
        public string FolderName { get; set; }
        public string ApplicationCode
        {
            get => _applicationCode;
            set => _applicationCode = value;
        }

        /// <summary>
        /// Matches the code exactly and case-sensitively: "JA_FT" gives "FieldTime-API", while
        /// "ja_ft", null or any unknown code falls to the default and gives an empty string.
        /// </summary>
        public static string GetFolderName(string applicationCode)
        {
            switch (applicationCode)
            {
                case "JA_EBI":
                    _folderName = "EnterpriseBI-API";
                    break;
                case "JA_FT":
                    _folderName = "FieldTime-API";
                    break;
                case "JA_JD":
                    _folderName = "FennotraDocument-API";
                    break;
                case "HA":
                    _folderName = "FennotraAppAdmin";
                    break;
                case "JCAM":
                    _folderName = "FennotraCommonModule";
                    break;
                case "JA_WS":
                    _folderName = "FennotraWebServerProxy";
                    break;
                case "SHARED":
                    _folderName = "TemplateRunnerUtility";
                    break;
                default:
                    _folderName = string.Empty;
                    break;
            }

            return _folderName;
        }
    }
}
