using System;
using System.Runtime.InteropServices;


namespace NativeMethods
{
    class Advapi32
    {
        [DllImport("Advapi32.dll", SetLastError = true)]
        public static extern Int32 OpenProcessToken(IntPtr processHandle,
            TOKEN_ACCESS desiredAccess, out IntPtr tokenHandle);


        [Flags]
        public enum TOKEN_ACCESS : uint
        {
            TOKEN_ASSIGN_PRIMARY = 0x00000001,
            TOKEN_DUPLICATE = 0x00000002,
            TOKEN_IMPERSONATE = 0x00000004,
            TOKEN_QUERY = 0x00000008,
            TOKEN_QUERY_SOURCE = 0x00000010,
            TOKEN_ADJUST_PRIVILEGES = 0x00000020,
            TOKEN_ADJUST_GROUPS = 0x00000040,
            TOKEN_ADJUST_DEFAULT = 0x00000080,
            TOKEN_ADJUST_SESSIONID = 0x00000100,
            TOKEN_READ = (0x00020000 | TOKEN_QUERY),
            TOKEN_WRITE = (0x00020000 | TOKEN_ADJUST_PRIVILEGES | TOKEN_ADJUST_GROUPS | TOKEN_ADJUST_DEFAULT),
            TOKEN_EXECUTE = (0x00020000),
        }
    }
}
