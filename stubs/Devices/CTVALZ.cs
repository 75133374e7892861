// Stand-in for the ACPI driver interface (TVALZ) behind CBatteryACPI; no such device exists here.
// The battery serial numbers are read from the file named by the environment variable
// TMACHINFO_BATTERY_DATA: line 1 is battery 1 ("1BMH"), line 2 battery 2 ("2BMH").
// No file = no device: OpenDriver fails and the caller's own fall-back runs.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TMachInfo
{
    class CTVALZ
    {
        public const UInt32 IOCTL_TVALZ_RUN_METHOD = 0x0022E040;

        private static string[] m_rgsSerialNum;
        private IntPtr m_hDriver = IntPtr.Zero;

        public IntPtr Driver
        {
            get { return m_hDriver; }
        }

        public bool OpenDriver()
        {
            string sPathData = Environment.GetEnvironmentVariable("TMACHINFO_BATTERY_DATA");
            if (String.IsNullOrEmpty(sPathData) || !File.Exists(sPathData))
                return false;
            m_rgsSerialNum = File.ReadAllLines(sPathData);
            m_hDriver = new IntPtr(1);
            return true;
        }

        public void CloseDriver()
        {
            m_hDriver = IntPtr.Zero;
        }

        // Input: nStatus, nSize, then ACPI_EVAL_INPUT_BUFFER (Signature, MethodNameAsUlong).
        // Output: nStatus, nSize, then ACPI_EVAL_OUTPUT_BUFFER (Signature, Length, Count, Argument[6])
        // with the serial number in Argument[0] (Type 2 = buffer, DataLength 28, Data).
        public static bool DeviceIoControl(IntPtr hDevice, UInt32 nIoControlCode, IntPtr pBufferIn, UInt32 nSizeIn,
            IntPtr pBufferOut, UInt32 nSizeOut, ref UInt32 nBytesReturned, IntPtr pOverlapped)
        {
            if (hDevice == IntPtr.Zero || nIoControlCode != IOCTL_TVALZ_RUN_METHOD || nSizeIn < 16 || nSizeOut < 24 + 28)
                return false;

            UInt32 nMethod = (UInt32)Marshal.ReadInt32(pBufferIn, 12);
            int nBattIndex = (int)((nMethod >> 24) - '1');
            if (nBattIndex < 0 || nBattIndex >= m_rgsSerialNum.Length)
                return false;

            byte[] rgbOut = new byte[nSizeOut];
            BitConverter.GetBytes((UInt32)6).CopyTo(rgbOut, 16);
            BitConverter.GetBytes((UInt16)2).CopyTo(rgbOut, 20);
            BitConverter.GetBytes((UInt16)28).CopyTo(rgbOut, 22);
            byte[] rgbSerial = Encoding.ASCII.GetBytes(m_rgsSerialNum[nBattIndex].Trim());
            Array.Copy(rgbSerial, 0, rgbOut, 24, Math.Min(rgbSerial.Length, 28));
            Marshal.Copy(rgbOut, 0, pBufferOut, rgbOut.Length);
            nBytesReturned = nSizeOut;
            return true;
        }
    }
}
