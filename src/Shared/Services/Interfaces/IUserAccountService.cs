/*
 * Contract for account work with user names and passwords: credential checks, building a
 * WindowsIdentity, folder access checks and two password string methods.
 */
using System.Security.Principal;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IUserAccountService
    {
        /// <summary>
        /// userName is passed by ref, so an implementation may change the caller's variable.
        /// </summary>
        bool IsUserAuthenticatedByDomain(ref string userName, string password);
        bool IsValidUser(string userName, string password);
        WindowsIdentity GetUserIdentity(string userName, string domain, string password);
        bool AccessDirectory(string folderPath, string userName, string password);

        string EncryptPassword(string text);
        string DecryptPassword(string text);
    }
}
