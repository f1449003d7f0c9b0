/*
 * Turns a local drive path into a UNC path, and parses enums case-insensitively. For a
 * drive-letter path it first asks the Windows networking API which remote share a mapped drive
 * points to. If that gives nothing, it searches this machine's own disk shares through WMI
 * Win32_Share and builds a \\host\share path. GetUNCPath2 picks the longest share folder
 * containing the input and keeps the rest of the path, while GetUNCPath only converts a path that
 * equals a share folder exactly. Paths starting with \\ or lacking a drive letter come back
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace Fennotra.WebserverSetup.Shared.Helper
{
    /// <summary>
    /// All members are static; no state is kept between calls.
    /// </summary>
    public class AppHelper
    {
        /// <summary>
        /// Win32 call that fills remoteName with the network name behind a local device such as
        /// "Z:"; length is the buffer size in characters, and 0 is returned on success.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WNetGetConnection(
            [MarshalAs(UnmanagedType.LPTStr)] string localName,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
            ref int length);

        /// <summary>
        /// Set network location
        /// </summary>
        /// <param name="originalPath"></param>
        /// <returns></returns>
        public static string GetUNCPath2(string originalPath)
        {
            // The input is returned unchanged unless one of the two lookups succeeds.
            string value = originalPath;
            // A 4096-character buffer; its capacity is passed as the length the API may fill.
            var rootSharedPathBuilder = new StringBuilder(4096);
            var rootSharedPathCapacity = rootSharedPathBuilder.Capacity;

            // Only paths like "C:\..." go on. UNC paths and paths without a colon as the second
            // character are skipped, and Length > 2 also excludes a bare "C:".
            if (originalPath.StartsWith(@"\\") == false && originalPath.Length > 2 && originalPath[1] == ':')
            {
                char c = originalPath[0];

                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    // Substring(0, 2) passes just the drive, for example "Z:".
                    var getInfoResult = WNetGetConnection(originalPath.Substring(0, 2), rootSharedPathBuilder, ref rootSharedPathCapacity);
                    if (getInfoResult == 0)
                    {
                        // Example: "Z:\data\a.txt" on a drive mapped to "\\srv\share" gives root
                        // "Z:\", suffix "data\a.txt" and the result "\\srv\share\data\a.txt".
                        string pathRoot = Path.GetPathRoot(originalPath);
                        string pathSuffix = Path.GetFullPath(originalPath).Substring(pathRoot.Length);
                        value = Path.Combine(rootSharedPathBuilder.ToString().TrimEnd(), pathSuffix);
                    }
                }
                // An unchanged value means the drive is not mapped or the lookup gave the same
                // string, so local shares are searched instead.
                if (value == originalPath)
                {
                    value = GetNetworkPath(originalPath);
                }
            }

            return value;
        }
        /// <summary>
        /// Finds the local disk shares whose folder equals or contains the path and keeps the one
        /// with the longest folder. It then swaps that folder for the share name under this host's
        /// DNS name. WMI errors are swallowed, which leaves the path unchanged.
        /// </summary>
        private static string GetNetworkPath(string path)
        {
            string outputPath = path;

            // Win32_Share lists the shares on this machine; the searcher is disposed when the
            // method returns.
            using var searcher = new ManagementObjectSearcher("select * from win32_share");

            Dictionary<string, string> networkShare = new Dictionary<string, string>();

            try
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    // Type 0 is a plain disk share, so administrative shares such as C$ are
                    // skipped.
                    string shareType = obj["Type"].ToString();
                    if (shareType == "0")
                    {
                        string shareNetworkName = (obj["Name"] ?? "").ToString();
                        string sharePath = (obj["Path"] ?? "").ToString();
                        // The added backslash stops "C:\data" from matching "C:\database\x". A
                        // share on "C:\" matches every path on that drive, because TrimEnd removes
                        // its backslash and the concatenation restores it.
                        if (!string.IsNullOrWhiteSpace(sharePath) && (path == sharePath || path.StartsWith(sharePath.TrimEnd('\\') + @"\")))
                        {
                            // Keyed by folder, so two shares of the same folder keep whichever WMI
                            // returned last.
                            networkShare[sharePath] = shareNetworkName;
                        }
                    }

                }
            }
            catch (Exception)
            {
            }
            if (networkShare.Any())
            {
                var maxLength = 0;
                var matchFolderPath = "";
                var matchedShareNetworkName = "";
                // The longest folder wins as the deepest share containing the path; on equal
                // length the first one met is kept.
                foreach (var item in networkShare.Keys)
                {
                    if (item.Length > maxLength)
                    {
                        maxLength = item.Length;
                        matchedShareNetworkName = networkShare[item];
                        matchFolderPath = item;
                    }
                }

                // Example: path "D:\apps\web\x" with share "apps" on folder "D:\apps" becomes
                // "\\<local DNS host name>\apps\web\x".
                outputPath = $@"\\{Dns.GetHostEntry("").HostName}\{path.Replace(matchFolderPath, matchedShareNetworkName)}";
            }

            return outputPath;
        }

        /// <summary>
        /// Set network location
        /// </summary>
        /// <param name="originalPath"></param>
        /// <returns></returns>
        public static string GetUNCPath(string originalPath)
        {
            // Uses the same drive-letter and mapped-drive steps as GetUNCPath2; only the fallback
            // differs.
            string outputPath = originalPath;
            var rootSharedPathBuilder = new StringBuilder(4096);
            var rootSharedPathCapacity = rootSharedPathBuilder.Capacity;

            if (originalPath.StartsWith(@"\\") == false && originalPath.Length > 2 && originalPath[1] == ':')
            {
                char c = originalPath[0];

                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
                {
                    var getInfoResult = WNetGetConnection(originalPath.Substring(0, 2), rootSharedPathBuilder, ref rootSharedPathCapacity);
                    if (getInfoResult == 0)
                    {
                        string pathRoot = Path.GetPathRoot(originalPath);
                        string pathSuffix = Path.GetFullPath(originalPath).Substring(pathRoot.Length);
                        outputPath = Path.Combine(rootSharedPathBuilder.ToString().TrimEnd(), pathSuffix);
                    }
                }

                //If not check by win api dll, search by the name
                if (outputPath == originalPath)
                {
                    // This fallback only converts a path that is itself a shared folder, so a file
                    // or subfolder inside a share comes back unchanged.
                    outputPath = GetNetworkSharedPath(originalPath);
                }
            }

            return outputPath;
        }

        /// <summary>
        /// Get Path as a network shared path if it is shared folder
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetNetworkSharedPath(string path)
        {
            // GetPathRoot gives, for example, "C:\" for "C:\web" and an empty string for a
            // relative path.
            string outputPath = Path.GetPathRoot(path);
            string machineName = Environment.MachineName;

            // True whenever the path has a root, so relative paths skip the WMI search.
            if (!string.IsNullOrWhiteSpace(outputPath) || outputPath.Contains(":"))
            {
                if (IsSharedFolder(path, out string shareName))
                {
                    // The result is \\MACHINE\shareName with the NetBIOS computer name, unlike
                    // GetNetworkPath, which uses the DNS host name. Nothing of the input is kept,
                    // since it matched the share folder exactly.
                    path = System.IO.Path.Combine($@"\\{machineName}", shareName);
                }
            }

            return path;
        }

        /// <summary>
        /// Returns true with the share name for the first disk share whose folder equals sharePath
        /// under ordinal, case-sensitive comparison, so "c:\web" does not match "C:\web" and a
        /// trailing backslash matters. Unlike GetNetworkPath, any WMI error here reaches the
        /// caller.
        /// </summary>
        private static bool IsSharedFolder(string sharePath, out string shareName)
        {
            bool shared = false;
            shareName = null;
            using ManagementObjectSearcher searcher =
                new ManagementObjectSearcher($"select * from win32_share");
            foreach (ManagementObject obj in searcher.Get())
            {
                string shareType = obj["Type"].ToString();
                if (shareType == "0" && obj["Path"].ToString() == sharePath)
                {
                    shareName = obj["Name"].ToString();
                    shared = true;
                    break;
                }
            }

            return shared;
        }

        /// <summary>
        /// Parses case-insensitively and falls back to defaultValue for null, empty or unknown
        /// text. Enum.TryParse also accepts numeric strings, so ParseToEnum("99", AppCode.WS)
        /// returns (AppCode)99 even though no member has that value.
        /// </summary>
        public static T ParseToEnum<T>(string value, T defaultValue) where T : struct
        {
            if (String.IsNullOrEmpty(value))
            {
                return defaultValue;
            }

            T enumValue;
            if (!Enum.TryParse<T>(value, true, out enumValue))
            {
                return defaultValue;
            }

            return enumValue;
        }
    }
}
