/*
 * Contract for a yes-or-no check on a folder path.
 */
namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IUIValidation
    {
        bool IsFennotraDirectory(string folderPath);
    }
}
