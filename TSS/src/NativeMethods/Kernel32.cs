using System;
using System.Runtime.InteropServices;


namespace NativeMethods
{
    class Kernel32
    {
        [DllImport("Kernel32.dll")]
        public static extern uint GetCurrentThreadId();
    }
}
