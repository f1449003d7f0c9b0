/*
 * Binds FileCoder_DecryptNoPwd from a native library, passing both file paths as UTF-16 strings
 * with the stdcall convention and returning its int result.
 */
using System.Runtime.InteropServices;

namespace Fennotra.WebserverSetup.Shared.Helper
{
    public static class FileDecoderHelper
    {
        [DllImport("FileCoder.dll", EntryPoint = "FileCoder_DecryptNoPwd", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int FileCoder_DecryptNoPwd(string in_file, string out_file);
    }
}
