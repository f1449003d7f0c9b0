/*
 * P/Invoke bindings to two kernel32 functions: SetDllDirectory, which adds a folder to this
 * process's native DLL search path, and QueryFullProcessImageName, which gets a process's
 * executable path from its handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Fennotra.WebserverSetup.Shared.Helper
{
    public class Win32APIDllWrapper
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool SetDllDirectory(string lpPathName);

        [DllImport("Kernel32.dll")]
        public static extern uint QueryFullProcessImageName(IntPtr hProcess, uint flags, StringBuilder text, out uint size);
    }
}
