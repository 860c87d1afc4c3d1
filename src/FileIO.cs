using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZP900_SO_Driver {
    /// <summary>
    /// Opens device paths through kernel32.dll.
    /// </summary>
    public class FileIO {
        public const int FILE_SHARE_READ = 0x01;
        public const int FILE_SHARE_WRITE = 0x02;
        public const int OPEN_EXISTING = 3;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why an open failed. The
        /// SafeFileHandle closes the device handle on dispose.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);
    }
}
