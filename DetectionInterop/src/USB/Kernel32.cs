using System;
using System.Runtime.InteropServices;

namespace DetectionInterop.USB
{
    static class Kernel32
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            int creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
    }

    enum FileAccess : uint
    {
        GenericRead = 0x80000000
    }

    enum CreationDisposition
    {
        OpenExisting = 3
    }
}
