/*
 * Calls a remote web API on behalf of the account code given at construction: it fetches the
 * account profile as sorted key/value pairs, posts an admin notification and uploads a Windows
 * service credential. The base URL comes from the FennotraWebApi environment variable when it is
 * set, otherwise from the WEBAPIURL setting. The account-info request body is serialized once in
 * the constructor and reused by both profile calls. Each call builds a fresh WebClient that posts
 * JSON and logs exceptions instead of throwing; the profile calls return null and the credential
 * call returns false on failure.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

using System.Threading.Tasks;
using System.Web.Script.Serialization;


using Fennotra.WebserverSetup.Shared.Models;
using Fennotra.WebserverSetup.Shared.Properties;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;

using Fennotra.WebserverSetup.Shared.Services.Log;
using Fennotra.WebserverSetup.Shared.Utilities;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class HostAccountInfoService : HostServiceBase, IHostAccountInfoService
    {
       
        /// <summary>
        /// JSON body for GetAccountInfo, fixed for the lifetime of the instance.
        /// </summary>
        private readonly string _Request;
        private readonly string _URI;
        private readonly ILog _log;
        private readonly string _accountCode;
        private readonly ISerializer _serializer;
        private readonly string _envApi;
        public HostAccountInfoService(string variableName, string accountCode, ILog log)
            : base(variableName)
        {

            // Read once per instance, so later changes to the variable are not seen.
            _envApi = Environment.GetEnvironmentVariable("FennotraWebApi");

            // Both tests hold only for a null or empty value, so a whitespace-only variable is
            // still used as the base URL; the same test picks the base URL in NotifyAdmin and
            // SaveWindowsCredentialAsync.
            _URI = string.IsNullOrEmpty(_envApi) && string.IsNullOrWhiteSpace(_envApi) ? Shared.Properties.Settings.Default.WEBAPIURL + "/GetAccountInfo" : $"{_envApi}/GetAccountInfo";
            _serializer = SerializerFactory.Create();

            // Mode takes the base class's AppEnv, which is derived from variableName.
            var request = new AccountInfoRequestModel
            {
                Mode = this.AppEnv,
                AccountCode = accountCode,
                Token = "YOUR_ACCOUNT_INFO_TOKEN"
            };

            _Request = _serializer.Serialize<AccountInfoRequestModel>(request);
            _accountCode = accountCode;
            _log = log;
        }

        public SortedDictionary<string, string> GetProfileByAccountCode()
        {
            SortedDictionary<string, string> res = null;

            try
            {

                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    var buffer = Encoding.UTF8.GetBytes(_Request);
                    // WebClient.UploadData sends the buffer as a POST.
                    var rbuffer = wc.UploadData(_URI, buffer);
                    var serializer = new JavaScriptSerializer();
                    // The reply is handled as a quoted JSON string that contains JSON. The outer
                    // quotes are trimmed and \" is unescaped, so "{\"A\":\"1\"}" becomes
                    // {"A":"1"}. Other escape sequences are left as they are.
                    var json = Encoding.UTF8.GetString(rbuffer).Trim('"').Replace("\\\"", "\"");
                    var resultPairs = serializer.Deserialize<Dictionary<string, string>>(json);
                    // Keys are ordered by the default string comparer; any exception from parsing
                    // or copying is logged and leaves res null.
                    res = new SortedDictionary<string, string>(resultPairs);
                }

            }
            catch (Exception e)
            {
                _log.Write("Could not get Account Info : " + e.Message);
            }



            return res;
        }


        /// <summary>
        /// Behaves the same as GetProfileByAccountCode, except that the upload is awaited.
        /// </summary>
        public async Task<SortedDictionary<string, string>> GetProfileByAccountCodeAsync()
        {
            SortedDictionary<string, string> result = null;


            try
            {

                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    var buffer = Encoding.UTF8.GetBytes(_Request);
                    var rbuffer = await wc.UploadDataTaskAsync(_URI, buffer);
                    var serializer = new JavaScriptSerializer();
                    var json = Encoding.UTF8.GetString(rbuffer).Trim('"').Replace("\\\"", "\"");
                    var resultPairs = serializer.Deserialize<Dictionary<string, string>>(json);
                    result = new SortedDictionary<string, string>(resultPairs);
                }

            }
            catch (Exception e)
            {
                _log.Write("Could not get Account Info : " + e.Message);
            }


            return result;
        }

        public async Task NotifyAdmin(string subject, string[] sentTos)
        {
            var notifyStringUri =
                string.IsNullOrEmpty(_envApi) && string.IsNullOrWhiteSpace(_envApi)
                    ? $"{Settings.Default.WEBAPIURL}/messages/mailnotifying/jonasapps"
                    : $"{_envApi}/messages/mailnotifying/jonasapps";


            try
            {
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // The header carries Md5GenerateHash of the account code, not the code itself.
                    wc.Headers.Add("HYBRID_SYNC_ACCOUNT", Utilities.Utilities.Md5GenerateHash(_accountCode));
                    // A null setting is sent as an empty header value.
                    wc.Headers.Add("NOTIFY_TOKEN", Settings.Default.NotifyToken ?? "");
                    // A null sentTos makes Where throw at once, and the catch logs it. Empty
                    // entries are dropped, and if none remain SendToList is sent as null.
                    var st = sentTos.Where(t => !string.IsNullOrEmpty(t));
                    var request = new MailMessageRequest
                    {
                        Subject = subject,
                        SendToList = st.Any() ? st : null
                    };

                    var buffer = Encoding.UTF8.GetBytes(this._serializer.Serialize(request));
                    // The response body is ignored; completing only means the upload raised no
                    // exception.
                    await wc.UploadDataTaskAsync(notifyStringUri, buffer);
                }

            }
            catch (Exception e)
            {
                _log.Write("Could not notify admin : " + e.Message);
            }
        }

        /// <summary>
        /// Despite its name, this runs synchronously and blocks until the upload finishes.
        /// </summary>
        public bool SaveWindowsCredentialAsync(string userName, string password)
        {

            var jmsUri = 
                string.IsNullOrEmpty(_envApi) && string.IsNullOrWhiteSpace(_envApi)
                    ? $"{Settings.Default.WEBAPIURL}/customer/service"
                    : $"{_envApi}/customer/service";

            try
            {
                using (var wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    wc.Headers.Add("HYBRID_SYNC_ACCOUNT",
                        Utilities.Utilities.Md5GenerateHash(_accountCode));
                    wc.Headers.Add("Token", Settings.Default.TokenWinCred ?? "");


                    // The password travels in the JSON body as SecurityKey.
                    var request = new WindowsAccountMessage
                    {
                        ServiceName = "FennotraWebServer", 
                        UserName = userName, 
                        SecurityKey = password
                    };

                    var buffer = Encoding.UTF8.GetBytes(this._serializer.Serialize(request));
                    wc.UploadData(jmsUri, buffer);
                    _log.Write("Updated windows account credential in hosting");
                }

                // True means only that UploadData returned without an exception; the response
                // content is not checked.
                return true;
            }
            catch (Exception e)
            {
                _log.Write("Could not send windows account credential : " + e.Message);

                return false;
            }

           
        }
    }
}
