/*
 * Posts a JSON body to a URL asynchronously, with a header key and a hashed account value.
 */
using System.Threading.Tasks;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHttpClientService
    {
       Task SendPostAsync(string url, string jsonBody, string headerKey, string hashedAccount);
    }
}
