using System;
using System.Runtime.InteropServices;


namespace TSS
{
    /// <summary>
    /// Display area and display settings of the screen.
    /// </summary>
    class Win32Type
    {
        public const int ENUM_CURRENT_SETTINGS = -1;

        // Screen pixels per WPF unit (set by MainWindow on start)
        public static double dDpi = 1.0;

        public struct AREA
        {
            public int Width;
            public int Height;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }

        public static bool EnumDisplaySettings(string sDeviceName, int nModeNum, ref DEVMODE devMode)
        {
            devMode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            return EnumDisplaySettingsA(sDeviceName, nModeNum, ref devMode);
        }

        public static bool PostMessage(IntPtr hWnd, int nMsg, int wParam, int lParam)
        {
            return NativeMethods.User32.PostMessage(hWnd, (uint)nMsg, new IntPtr(wParam), new IntPtr(lParam));
        }

        [DllImport("User32.dll", CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool EnumDisplaySettingsA(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);
    }
}
