/*
 * Contract for a text log that exposes its file name and a write method.
 */
namespace Fennotra.WebserverSetup.Shared.Services.Log
{
    public interface ILog
    {
        string LogFileName { get; }
        void Write(string txt);
    }
}
