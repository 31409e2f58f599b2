/*
 * Points the Windows native DLL search at a given folder through kernel32's SetDllDirectory,
 * ignoring whether the call succeeded.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Monitoring;

namespace FFmpegProcessor
{
    class InteropHelper
    {
        [DllImport("kernel32", SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        public static void RegisterLibrariesSearchPath(string path)
        {
            SetDllDirectory(path);
        }
    }
}
