/*
 * Grants FileSystemRights on a file or directory given as FileInfo or DirectoryInfo, or on a
 * directory given as a path string.
 */
using System.IO;
using System.Security.AccessControl;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IDirectoryFileAccessService
    { 
        void GrantFileInfoAccess(FileInfo dInfo, FileSystemRights fsr);

        void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr);

        void GrantDirAccess(string fullPath, FileSystemRights fsr);
    }
}
