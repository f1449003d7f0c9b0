/*
 * Account profile lookup in sync and async forms, both giving a SortedDictionary of string pairs,
 * plus admin notification and credential saving.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostAccountInfoService
    {
        Task<SortedDictionary<string, string>> GetProfileByAccountCodeAsync();
        SortedDictionary<string, string> GetProfileByAccountCode();
        Task NotifyAdmin(string subject, string[] sentTos);
        bool SaveWindowsCredentialAsync(string userName, string password);
    }
}
