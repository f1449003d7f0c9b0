/*
 * Grants a caller-chosen set of file-system rights to the world (Everyone) SID by adding an Allow
 * entry to the access control list of a directory tree or a single file. GrantDirAccess checks the
 * path through the hosting system and passes a DirectoryInfo to GrantDirInfoAccess.
 * GrantDirInfoAccess sets the rule on the directory, then recurses into its subdirectories and
 * files. Missing targets are logged as warnings, and failures are logged instead of thrown, so
 * callers get no success signal.
 */
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class DirectoryFileAccessService : IDirectoryFileAccessService
    {

        private readonly IHostingSystem _hostingSystem;
        private readonly ILog _log;


        public DirectoryFileAccessService(IHostingSystem hostingSystem, ILog log)
        {
            _hostingSystem = hostingSystem;
            _log = log;
        }

        public void GrantFileInfoAccess(FileInfo dInfo, FileSystemRights fsr)
        {
            // A null argument returns silently, without a log entry.
            if (dInfo == null)
            {
                return;
            }

            if (!dInfo.Exists)
            {
                _log.Write($"Warning {dInfo.Name} is not exist");
                return;
            }
            try
            {
                // The rule is added to the ACL just read from the file, so existing entries stay;
                // nothing changes on disk until SetAccessControl writes it back.
                FileSecurity fs = dInfo.GetAccessControl();
                fs.AddAccessRule(
                    new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    fsr, AccessControlType.Allow));

                dInfo.SetAccessControl(fs);
            }
            catch (System.Exception e)
            {
                _log.Write($"Error to GrantDirInfoAccess => {dInfo.Name} === {e.Message}");
            }
        }

        public void GrantDirInfoAccess(DirectoryInfo dInfo, FileSystemRights fsr)
        {
            if (dInfo == null)
            {
                return;
            }

            if (!dInfo.Exists)
            {
                _log.Write($"Warning {dInfo.Name} is not exist");
                return;
            }

            try
            {
                DirectorySecurity ds = dInfo.GetAccessControl();

                // With NoPropagateInherit the inheritable rule reaches only direct children, so
                // the recursion below sets it explicitly on every deeper level.
                ds.AddAccessRule(
                    new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), 
                    fsr, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.NoPropagateInherit, 
                    AccessControlType.Allow)
                    );

                dInfo.SetAccessControl(ds);

                // Subdirectories are handled before files. Each recursive call catches its own
                // errors, so one failing child does not stop its siblings, but an exception while
                // listing aborts the rest of this directory.
                dInfo.GetDirectories().ToList()
                    .ForEach(d => GrantDirInfoAccess(d, fsr));

                dInfo.GetFiles().ToList()
                    .ForEach(f => GrantFileInfoAccess(f, fsr));

            }
            catch (System.Exception e)
            {
                _log.Write($"Error to GrantDirInfoAccess => {dInfo.Name} === {e.Message}");
            }

       }

        public void GrantDirAccess(string fullPath, FileSystemRights fsr)
        {


            if (string.IsNullOrEmpty(fullPath))
            {
                return;
            }

            if (!_hostingSystem.DirectoryExists(fullPath))
            {
                _log.Write($"Warning {fullPath} is not exist");
                return;
            }

            try
            {
                // GrantDirInfoAccess logs its own failures, so this catch only sees errors from
                // GetDirectoryInformation.
                GrantDirInfoAccess(_hostingSystem.GetDirectoryInformation(fullPath), fsr);
            }
            catch (System.Exception e)
            {
                _log.Write($"GrantDirAccess of {fullPath} ===> {e.Message}");
            }
        }
    }

}
