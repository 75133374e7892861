/*
 * Reads a battery serial number by asking a driver to run an ACPI control method and decoding the
 * buffer it returns. GetBatterySerialNumber opens the driver through m_TVALZ and packs the method
 * name into an IOBUF_RUN_METHOD_INPUT in unmanaged memory. It sends that with DeviceIoControl,
 * then unmarshals an IOBUF_RUN_METHOD_OUTPUT and checks the argument count, type and length before
 * decoding. A serial with any non-zero byte is reshaped by ProcessSerialNumber, and every failure
 * path yields an empty string. The driver is closed in finally, so each call opens it again, and
 * the private structs mirror packed native layouts whose field order and sizes must not change.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace TMachInfo
{
    class CBatteryACPI
    {
        // These values are the _BMA Method output.
        const UInt32 TVALZ_1BMH_METHOD = (UInt32)('1') << 24 | (UInt32)('B') << 16 | (UInt32)('M') << 8 | (UInt32)('H'); //"1BMH"
        /// <summary>
        /// Both names are packed with the first character in the top byte, e.g. '1' (0x31) shifted
        /// left by 24. The battery index picks which one is sent.
        /// </summary>
        const UInt32 TVALZ_2BMH_METHOD = (UInt32)('2') << 24 | (UInt32)('B') << 16 | (UInt32)('M') << 8 | (UInt32)('H'); //"2BMH"

        // Data (S/N) is ASCII alphanumeric. 
        // This means that the Data (S/N) follows the following rules.
        //  1) Data (S/N) only contains ASCII alphanumeric characters.
        //  2) The length of Data (S/N) is 28 characters.
        const int SERIALNUM_LEN = 28;

        // ACPI Method API - This comes from acpiioct.h in the NT DDK.
        const UInt32 ACPI_EVAL_INPUT_BUFFER_SIGNATURE = (UInt32)'A' << 0 | (UInt32)'e' << 8 | (UInt32)'i' << 16 | (UInt32)'B' << 24;

        /// <summary>
        /// Type codes compared against ACPI_METHOD_ARGUMENT.Type. The serial path accepts only the
        /// buffer code.
        /// </summary>
        const UInt32 ACPI_METHOD_ARGUMENT_INTEGER = 0;
        const UInt32 ACPI_METHOD_ARGUMENT_STRING = 1;
        const UInt32 ACPI_METHOD_ARGUMENT_BUFFER = 2;
        const UInt32 ACPI_METHOD_ARGUMENT_PACKAGE = 3;

        /// <summary>
        /// Driver wrapper held for the object's lifetime. It is opened and closed inside each
        /// GetBatterySerialNumber call.
        /// </summary>
        private CTVALZ m_TVALZ = new CTVALZ();

        /// <summary>
        /// Pack=1 leaves no padding, so this struct is 28 + 2 + 2 + 4 + 4 + 2 = 42 bytes, and that
        /// size is added to the output buffer.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        public struct TCHCTL_BATTERYINFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIALNUM_LEN)]
            public byte[] SerialNumber; /* UIDC - Battery 1 Serial Number & BST - Battery 2 Serial Number */
            public UInt16 CycleCount;	/* STA - Number of cycle */
            public UInt16 TotalDischargeTime; /* TotalDischargeTime */
            public UInt32 TotalChargeCapacity; /* BST - TotalChargeCapacity */
            public UInt32 TotalDischargeCapacity; /* STA - TotalDischargeCapacity */
            public UInt16 TotalFullCapacityTime; /* STA - TotalFullCapacityTime */
        };

        /// <summary>
        /// Returns "" when the driver won't open, the call fails, the output has the wrong shape,
        /// every serial byte is zero, or anything throws.
        /// </summary>
        public string GetBatterySerialNumber(UInt32 nBattIndex)
        {
            string battSN = "";

            IOBUF_RUN_METHOD_INPUT stIn = new IOBUF_RUN_METHOD_INPUT();
            stIn.Input = new ACPI_EVAL_INPUT_BUFFER();

            try
            {
                bool bRC = m_TVALZ.OpenDriver();

                if (bRC)
                {
                    // Initialize the Input used to call into the Driver.
                    stIn.nSize = (UInt32)Marshal.SizeOf(typeof(ACPI_EVAL_INPUT_BUFFER));

                    // Initialize Input used to call into ACPI.
                    stIn.Input.Signature = ACPI_EVAL_INPUT_BUFFER_SIGNATURE;

                    // Index 0 selects the first method, and any other value, not only 1, selects
                    // the second.
                    if (nBattIndex == 0)
                        stIn.Input.MethodNameAsUlong = TVALZ_1BMH_METHOD;
                    else
                        stIn.Input.MethodNameAsUlong = TVALZ_2BMH_METHOD;

                    // Allocate and zero out some buffers to hold the input and output to the driver.
                    int nSizeIn = Marshal.SizeOf(stIn);
                    // Six matches the SizeConst of ACPI_EVAL_OUTPUT_BUFFER.Argument, and the count
                    // check below requires exactly this many.
                    int ARGUMENTS = 6;
                    // IOBUF_RUN_METHOD_OUTPUT is 4 + 4 + 12 + 6 × 32 = 212 bytes, each argument is
                    // 32, and the battery info is 42. That gives 212 + 192 + 42 = 446 bytes, more
                    // than the output struct alone.
                    int nSizeOut = Marshal.SizeOf(typeof(IOBUF_RUN_METHOD_OUTPUT))
                        + ARGUMENTS * Marshal.SizeOf(typeof(ACPI_METHOD_ARGUMENT))
                        + Marshal.SizeOf(typeof(TCHCTL_BATTERYINFO));

                    // DeviceIoControl takes raw pointers, so the 16-byte input (two status/size
                    // words plus the 8-byte ACPI block) is copied into unmanaged memory first.
                    IntPtr pBufferIn = Marshal.AllocHGlobal(nSizeIn);
                    Marshal.StructureToPtr(stIn, pBufferIn, false);

                    IntPtr pBufferOut = Marshal.AllocHGlobal(nSizeOut);

                    // Get an Overlapped to complete the Async IO.
                    System.Threading.NativeOverlapped overlapped = new System.Threading.NativeOverlapped();
                    // The zeroed NativeOverlapped is copied into unmanaged memory so a pointer to
                    // it can be passed as the last DeviceIoControl argument.
                    IntPtr pOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(overlapped));
                    Marshal.StructureToPtr(overlapped, pOverlapped, false);

                    // Call the Driver.
                    UInt32 nSize = 0;
                    bRC = CTVALZ.DeviceIoControl(m_TVALZ.Driver, CTVALZ.IOCTL_TVALZ_RUN_METHOD, pBufferIn, (UInt32)nSizeIn, pBufferOut, (UInt32)nSizeOut, ref nSize, pOverlapped);

                    Console.WriteLine("DeviceIoControl() returns bRC [{0}]", bRC);
                    if (!bRC)
                    {
                        Console.WriteLine("DeviceIoControl() failed with error [{0}]", Marshal.GetLastWin32Error());
                    }
                    else
                    {
                        // PtrToStructure reads the fixed layout, including all six 28-byte
                        // argument payloads, whatever the driver actually filled in.
                        IOBUF_RUN_METHOD_OUTPUT stOut = (IOBUF_RUN_METHOD_OUTPUT)Marshal.PtrToStructure(pBufferOut, typeof(IOBUF_RUN_METHOD_OUTPUT));

                        // Any count other than six leaves the result as "".
                        if (stOut.Output.Count == ARGUMENTS)
                        {
                            ACPI_METHOD_ARGUMENT argument = stOut.Output.Argument[0];
                            // Only the first argument is used, and it must be a buffer of exactly
                            // 28 bytes, the serial length.
                            if (argument.Type == ACPI_METHOD_ARGUMENT_BUFFER && argument.DataLength == SERIALNUM_LEN)
                            {
                                // ASCII decoding yields one char per byte, so zero bytes stay as
                                // '\0' chars and the string keeps all 28 positions.
                                string sSerialNum = Encoding.ASCII.GetString(argument.Data);
                                Boolean fSNisNonZero = false;

                                // Stops at the first non-zero char. An all-zero buffer means no
                                // serial is reported.
                                for (int index = 0; index < sSerialNum.Length && !fSNisNonZero; index++)
                                {
                                    char ch = sSerialNum[index];
                                    UInt32 uChVal = Convert.ToUInt32(ch);

                                    if (uChVal > 0)
                                        fSNisNonZero = true;
                                }

                                if (!fSNisNonZero)
                                {
                                    battSN = "";
                                }
                                else
                                {
                                    battSN = ProcessSerialNumber(sSerialNum);
                                }
                            }
                        }
                    }

                    // Free all these Buffers.
                    Marshal.FreeHGlobal(pBufferIn);
                    Marshal.FreeHGlobal(pBufferOut);
                    Marshal.FreeHGlobal(pOverlapped);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Close these.
                m_TVALZ.CloseDriver();
            }

            return battSN;
        }

        /// <summary>
        /// Keeps all but the last four chars, replaces those four with their two-digit lowercase
        /// hex codes, then turns each remaining NUL into a space. Example: "SN0012AB" gives "SN00"
        /// + "31324142" = "SN0031324142", so a 28-char serial becomes 32 chars. Input shorter than
        /// four chars is returned unchanged.
        /// </summary>
        public string ProcessSerialNumber(string sSerial)
        {
            StringBuilder sBuilder = new StringBuilder("");

            if (sSerial.Length < 4)
                return sSerial;

            //move the prodid to the beginning and then put the sequence number after.
            string sProdIdHex = "";
            string sProdId = sSerial.Substring(sSerial.Length - 4);

            foreach (char ch in sProdId)
            {
                // A NUL among the last four becomes "00" here, not a space, because only the
                // prefix can still hold NULs after this step.
                sProdIdHex += string.Format("{0:x2}", Convert.ToUInt32(ch));
            }

            string sNewSerial = sSerial.Substring(0, sSerial.Length - 4) + sProdIdHex;
            for (int indexSn = 0; indexSn < sNewSerial.Length; indexSn++)
            {
                char ch = sNewSerial[indexSn];
                // Each NUL left in the kept prefix becomes a space, so the result never contains
                // '\0'.
                if (Convert.ToUInt32(ch) == 0)
                {
                    sBuilder.Append(" ");
                }
                else
                {
                    sBuilder.Append(ch);
                }
            }

            return sBuilder.ToString();
        }

        /// <summary>
        /// Pack=1 removes padding, so Marshal.SizeOf of each native struct equals the sum of its
        /// field sizes.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        private struct ACPI_EVAL_INPUT_BUFFER
        {
            public UInt32 Signature;
            public UInt32 MethodNameAsUlong;
        };

        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        private struct ACPI_EVAL_INPUT_BUFFER_COMPLEX
        {
            public UInt32 Signature;
            public UInt32 MethodNameAsUlong;
            public UInt32 Size;
            public UInt32 ArgumentSize; // total size of the Argument[] array, in bytes
            public UInt32 ArgumentCount;
            ACPI_METHOD_ARGUMENT[] Argument;
        };

        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        private struct ACPI_EVAL_INPUT_BUFFER_SIMPLE_INTEGER
        {
            public UInt32 Signature;
            public UInt32 MethodNameAsUlong;
            public UInt32 IntegerArgument;
        };

        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        private struct ACPI_EVAL_INPUT_BUFFER_SIMPLE_STRING
        {
            public UInt32 Signature;
            public UInt32 MethodNameAsUlong;
            public UInt32 StringLength;
            public Byte[] String; // array of 1-byte chars (non NULL)
            // Total length of the string must be less than 255 (FF) bytes for compatibility
            // with Int 15 functions
        };

        /// <summary>
        /// 12 header bytes followed by six inline arguments of 32 bytes each, 204 bytes in all.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        struct ACPI_EVAL_OUTPUT_BUFFER
        {
            public UInt32 Signature;
            public UInt32 Length;
            public UInt32 Count;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public ACPI_METHOD_ARGUMENT[] Argument;
        };

        /// <summary>
        /// Each argument is marshalled as a fixed 32-byte record: 2-byte type, 2-byte length and 28
        /// data bytes. DataLength says how many of those bytes are meaningful.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        struct ACPI_METHOD_ARGUMENT
        {
            public UInt16 Type;
            public UInt16 DataLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
            public Byte[] Data;
        };

        /// <summary>
        /// nStatus precedes nSize and the ACPI input. GetBatterySerialNumber leaves nStatus at
        /// zero.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        struct IOBUF_RUN_METHOD_INPUT
        {
            public UInt32 nStatus;
            public UInt32 nSize;
            public ACPI_EVAL_INPUT_BUFFER Input;
        };

        /// <summary>
        /// Mirrors the input header of status and size, followed by the ACPI output block.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential, Pack = 1)]
        struct IOBUF_RUN_METHOD_OUTPUT
        {
            public UInt32 nStatus;
            public UInt32 nSize;
            public ACPI_EVAL_OUTPUT_BUFFER Output;
        };
    };
}
