using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;
using System.DirectoryServices.AccountManagement;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class UserAccountService : IUserAccountService
    {
        private readonly ILog _log;

        /// <summary>
        /// P/Invoke wrapper for reading whether this machine is joined to a domain;
        /// NetSetupDomainName is the status meaning domain membership.
        /// </summary>
        internal class Win32
        {
            public const int ErrorSuccess = 0;

            public enum NetJoinStatus
            {
                NetSetupUnknownStatus = 0,
                NetSetupUnjoined,
                NetSetupWorkgroupName,
                NetSetupDomainName
            }
            [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            public extern static int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);
            [DllImport("Netapi32.dll")]
            public extern static int NetApiBufferFree(IntPtr Buffer);
        }
        public UserAccountService(ILog log)
        {
            _log = log;
        }
        private bool IsAdministratorNoCache(string userName, string password)
        {
            var administratorAccount = GetUserIdentity(userName, password);
            if (GetDomain(administratorAccount.Name) != GetDomain(userName))
                return false;
            var principal = new WindowsPrincipal(administratorAccount);
            var result = principal.IsInRole(WindowsBuiltInRole.Administrator);
            if(!result)
            {
                _log.Write("User: " + userName + "  is not in admin group in local machine");
            }
            return result;
        }
        /// <summary>
        /// Looks the account up by SAM name first and by UPN second, in the current principal's
        /// context. It then builds the identity from the account name alone, without a password,
        /// preferring the UPN when the account has one, and returns null when neither lookup finds
        /// the account.
        /// </summary>
        private WindowsIdentity GetWindowsIdentity(string userName)
        {
            using (UserPrincipal user = UserPrincipal.FindByIdentity(UserPrincipal.Current.Context, IdentityType.SamAccountName, userName)
                ?? UserPrincipal.FindByIdentity(UserPrincipal.Current.Context, IdentityType.UserPrincipalName, userName))
            {
                if (user != null)
                {
                    userName = string.IsNullOrEmpty(user.UserPrincipalName) ? user.SamAccountName : user.UserPrincipalName;
                    _log.Write("User Name: " + userName + "  is using to create Windows Identity");
                    return new WindowsIdentity(userName);
                }
                return null;
            }
        }
        /// <summary>
        /// Catches every exception, including the ArgumentNullException WindowsPrincipal throws for
        /// a null identity, logs the inner message when there is one, and returns false.
        /// </summary>
        public bool IsUserAuthenticatedByDomain(ref string userName, string password)
        {
            try
            {
                return isUserAdmin(userName, password);
            }
            catch (Exception ex)
            {
                var exMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                _log.Write("Error validate " + userName + " in admin group domain context type: " + exMessage);
                return false;
            }
        }
        private bool isUserAdmin(string userName, string password)
        {
            var principal = new WindowsPrincipal(GetUserIdentity(userName, password));
            var result = principal.IsInRole(WindowsBuiltInRole.Administrator);
            if (!result)
            {
                _log.Write("User: " + userName + "  is not in admin group in local machine");
            }
            return result;
        }
        /// <summary>
        /// Chooses the context before checking the password. GetComputerDomain throws when the
        /// machine belongs to no domain, and the domain context throws when no domain controller
        /// answers; both cases fall back to the local machine's accounts, and the context is
        /// disposed after the check.
        /// </summary>
        public bool IsValidUser(string userName, string password)
        {
            PrincipalContext ctx;
            //We need to check the type because we can use a Domain Context, and if user is not in 
            // the logged user domain will return an error "An attempt was made to reference a token that does not exist" 
            try
            {
                var currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                try
                {
                    ctx = new PrincipalContext(ContextType.Domain);
                }
                catch (PrincipalServerDownException)
                {
                    _log.Write("Get Local Principal Context usr: " + userName);
                    ctx = new PrincipalContext(ContextType.Machine);
                }
            }
            catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
            {
                _log.Write("Get Local not Domain  Principal Context usr: " + userName);
                ctx = new PrincipalContext(ContextType.Machine);
            }
            using (ctx)
            {
                return ctx.ValidateCredentials(userName, password);
            }
        }

        public string GetUsername(string userName)
        {
            if (userName.Contains("@"))
            {
                var index = userName.IndexOf("@");
                return userName.Substring(0, index);
            }

            if (userName.Contains(@"\"))
            {
                return userName.Split(new[] { @"\" }, StringSplitOptions.None)[1];
            }

            return userName;
        }
        public string GetDomain(string userName)
        {
            if (userName.Contains("@"))
            {
                var array = userName.Split(new[] { "@" }, StringSplitOptions.None);
                return array[1];
            }

            if (userName.Contains(@"\"))
            {
                var index = userName.IndexOf(@"\");
                return userName.Substring(0, index);
            }
            return string.Empty;
        }
        [DllImport("advapi32.dll")]
        public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
        int dwLogonType, int dwLogonProvider, out IntPtr phToken);
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Logs the user on over the network with the password and builds an identity from the
        /// resulting token while briefly impersonating it. WindowsIdentity duplicates the token, so
        /// the finally block can close the handle. Any exception is logged and null is returned.
        /// </summary>
        public WindowsIdentity GetWindowsImpersonate(string userName, string domain, string password)
        {
            var dwLogonType = 3; // 3 = Session.LOGON32_LOGON_NETWORK;
            var dwLogonProvider = 0; // LOGON32_PROVIDER_DEFAULT;
            var handle = IntPtr.Zero;
            try
            {
                LogonUser(userName, domain, password, dwLogonType, dwLogonProvider, out handle);
                using (WindowsIdentity.Impersonate(handle))
                {
                    return new WindowsIdentity(handle);
                }
            }
            catch (Exception e)
            {
                var exMessage = e.InnerException != null ? e.InnerException.Message : e.Message;
                _log.Write("Error in Impersonate user: " + userName + " LogonUser is not valid: " + exMessage);
                return null;
            }
            finally
            {
                if (handle != IntPtr.Zero)
                    CloseHandle(handle);
            }
        }
        public WindowsIdentity GetUserIdentity(string userName, string domain, string password)
        {
            try
            {
                var username = GetUsername(userName);
                if(string.IsNullOrWhiteSpace(username))
                {
                    username = userName;
                }
                _log.Write("Impersonating user :" + username);
                return GetWindowsImpersonate(username, domain, password);
            }
            catch (Exception ex)
            {
                var exMessage = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                _log.Write(string.Format("Error to get user identity - Values: IsinDomain = {0} / Username: {1} / Domain= {2} / {3}",
                    IsInDomain(), userName, domain, exMessage));
                return null;
            }
        }
        /// <summary>
        /// Asks Windows for this machine's join state and frees the buffer it returns. The result
        /// is true only for domain membership, so a workgroup or unjoined machine gives false, and
        /// a failed call throws with the Win32 error attached.
        /// </summary>
        private static bool IsInDomain()
        {
            Win32.NetJoinStatus status = Win32.NetJoinStatus.NetSetupUnknownStatus;
            IntPtr pDomain = IntPtr.Zero;
            int rc = Win32.NetGetJoinInformation(null, out pDomain, out status);
            if (pDomain != IntPtr.Zero)
                Win32.NetApiBufferFree(pDomain);
            if (rc == Win32.ErrorSuccess)
                return status == Win32.NetJoinStatus.NetSetupDomainName;
            else
                throw new Exception("Domain Info Get Failed", new Win32Exception());
        }
        /// <summary>
        /// Reads the folder's explicit and inherited rules as account names. It returns true at the
        /// first file system rule carrying WriteData whose account the user's identity belongs to;
        /// a null identity gives false, and errors reading the access control reach the caller.
        /// </summary>
        public bool AccessDirectory(string folderPath, string UserName, string password)
        {
            var result = false;
            DirectoryInfo dInfo = new DirectoryInfo(folderPath);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            AuthorizationRuleCollection rules = dSecurity.GetAccessRules(true, true, typeof(NTAccount));
            var dUser = GetUserIdentity(UserName, password);
            if (dUser == null) return false;
            _log.Write(" Got WindowsIdentity");
            WindowsPrincipal principal = new WindowsPrincipal(dUser);
            foreach (AuthorizationRule rule in rules)
            {
                if (rule is FileSystemAccessRule fsAccessRule)
                {
                    if ((fsAccessRule.FileSystemRights & FileSystemRights.WriteData) > 0)
                    {
                        //Get user/group name
                        if (!(rule.IdentityReference is NTAccount ntAccount)) continue;
                        var userNameWithDomain = ntAccount.Value;

                        //If current user's window principal is within our rule associated group
                        if (!principal.IsInRole(userNameWithDomain)) continue;
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A name with a domain part goes through the password logon, while a bare name is looked
        /// up without a password. If the chosen path yields null, the account lookup is tried, so a
        /// failed logon can still produce an identity.
        /// </summary>
        private WindowsIdentity GetUserIdentity(string userName, string password)
        {
            WindowsIdentity result = null;
            var domain = GetDomain(userName);
            if(!string.IsNullOrWhiteSpace(domain))
            {
                {
                    _log.Write("Impersonating Domain :" + domain);
                    result = GetUserIdentity(userName, domain, password);
                }
            }
            else
            {
                _log.Write("Checking User AccessDirectory for :" + userName);
                result = GetWindowsIdentity(userName);
            }
            if (result == null)
            {
                _log.Write("checking domainImpersonate step  user: " + userName + " ");
                result = GetWindowsIdentity(userName);
            }
            return result;
        }

        /// <summary>
        /// Protects the UTF-16 bytes with DPAPI in machine scope, which any process on this machine
        /// can reverse but other machines cannot. The Base64 result is marked with a "***" prefix;
        /// null or empty input is returned as it is.
        /// </summary>
        public string EncryptPassword(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            byte[] data = ProtectedData.Protect(Encoding.Unicode.GetBytes(text), null, DataProtectionScope.LocalMachine);
            return "***" + Convert.ToBase64String(data);
        }

        /// <summary>
        /// Text without the "***" prefix counts as plain and is returned unchanged. On a Base64 or
        /// DPAPI failure, the error is logged and the text is returned with its prefix already
        /// removed.
        /// </summary>
        public string DecryptPassword(string text)
        {
            if (string.IsNullOrEmpty(text) || !text.StartsWith("***"))
                return text;
            try
            {
                text = text.Substring(3);
                byte[] base64Password = Convert.FromBase64String(text);
                byte[] data = ProtectedData.Unprotect(base64Password, null, DataProtectionScope.LocalMachine);
                return Encoding.Unicode.GetString(data);
            }
            catch (Exception e)
            {
                _log.Write(e.Message);
                return text;
            }
        }
    }
}
