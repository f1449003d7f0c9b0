/*
 * Contract that takes a URL and a request body and returns string content.
 */
namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHybridDownloader
    {
        string GetUrlRequestContent(string url, string requestBody);
    }
}
