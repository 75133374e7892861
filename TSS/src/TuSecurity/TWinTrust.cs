using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BOOL = System.Int32;
using DWORD = System.UInt32;
using TuKeyData;

namespace TuSecurity
{
    /// <summary>
    /// WinTrust.cs -- Provides a managed interface to the WINTRUST.DLL used to verify the authenticode of files.
    /// </summary>
    public class TWinTrust
    {
        /// <summary>
        /// Return code - success
        /// </summary>
        public const int ERR_SUCCESS = 0;

        /// <summary>
        /// Return code - file not found
        /// </summary>
        public const int ERR_MISSING = 1;

        /// <summary>
        /// Return code - file cannot be accessed
        /// </summary>
        public const int ERR_ACCESS = 2;

        /// <summary>
        /// Return code - file size incorrect
        /// </summary>
        public const int ERR_SIZE = 3;

        /// <summary>
        /// Return code - file format bad
        /// </summary>
        public const int ERR_FORMAT = 4;

        /// <summary>
        /// Return code - file trust verification failed
        /// </summary>
        public const int ERR_TRUST = 5;

        /// <summary>
        /// Return code - file not signed
        /// </summary>
        public const int ERR_NOSIGN = 6;

        /// <summary>
        /// Return code - file signed not is unacceptable
        /// </summary>
        public const int ERR_SIGN = 7;

        /// <summary>
        /// Return code - file signed with an unrecognised key
        /// </summary>
        public const int ERR_NOTOURS = 8;

        /// <summary>
        /// Return code - file cannot be verified
        /// </summary>
        public const int ERR_FAIL = 9;


        public static int AuthenticateFile(string pwszfilename)
        {
            return AuthenticateFile(ref pwszfilename, ref CTuKeyData.ValidPublicKeys);
        }
        public static int AuthenticateFile(ref string pwszfilename, ref byte[,] validkeys)
        {

            try
            {
                byte[] pubkey1 = ReadPublicKey(ref pwszfilename);

                if (pubkey1 == null)
                    return ERR_NOSIGN;

                int iKeyLength = pubkey1.GetLength(0);
                int iValidKeyLength = validkeys.GetLength(1);

                if (iKeyLength != iValidKeyLength)
                    return ERR_NOTOURS;

                int iValidKeyCount = validkeys.GetLength(0);
                for (int i = 0; i < iValidKeyCount; i++)
                {
                    bool bMatched = true;
                    for (int j = 0; j < iValidKeyLength; j++)
                    {
                        if (pubkey1[j] != validkeys[i, j])
                        {
                            bMatched = false;
                            break;
                        }
                    }
                    if (bMatched)
                        return VerifyTrust(ref pwszfilename, 0);
                }
                // if none matched!
                return ERR_NOTOURS;
            }
            catch (Exception)
            {
            }
            return ERR_FAIL;
        }

        /// <summary>
        /// Utility function, read the public key from an authenticode signed file
        /// </summary>
        /// <param name="pwszfilename"></param>
        /// <returns></returns>
        public static byte[] ReadPublicKey(ref string pwszfilename)
        {
            try
            {
                X509Certificate cert = X509Certificate.CreateFromSignedFile(pwszfilename);
                return cert.GetPublicKey();
            }
            catch (System.Exception)
            {
                // fail;
            }
            return null;
        }

        /// <summary>
        /// Utility function, read the public key from an authenticode signed file
        /// </summary>
        /// <param name="pwszfilename"></param>
        /// <returns></returns>
        public static string ReadPublicKeyString(ref string pwszfilename)
        {
            try
            {
                X509Certificate cert = X509Certificate.CreateFromSignedFile(pwszfilename);
                return cert.GetPublicKeyString();
            }
            catch (System.Exception)
            {
                // fail;
            }
            return null;
        }
        /// <summary>
        /// Utility function, always reports that the file carries a timestamp
        /// </summary>
        /// <param name="pwszfilename"></param>
        /// <returns></returns>
        public static bool HasTimeStamp(ref string pwszfilename)
        {
            return true;
        }

        /// <summary>
        /// Wrapper call around calling the function in WINTRUST.DLL
        /// </summary>
        /// <param name="pwszfilename">A Unicode-encoded string containing the path and name of the file to be verified</param>
        /// <param name="ProvFlags">Flags to specify the kind of verification wanted</param>
        /// <returns>ERR_SUCCESS if successful, otherwise one of the ERR_ return codes</returns>
        public static int VerifyTrust(ref string pwszfilename, DWORD ProvFlags)
        {
            // Set up the Wintrust file info struct:
            WINTRUST_DATA WinTrustData;
            WinTrustData.cbStruct = 0;
            WinTrustData.pPolicyCallbackData = (IntPtr)0;
            WinTrustData.pSIPClientData = (IntPtr)0;
            WinTrustData.dwUIChoice = WinTrustNative.WTD_UI_NONE;
            WinTrustData.fdwRevocationChecks = WinTrustNative.WTD_REVOKE_WHOLECHAIN;
            WinTrustData.dwUnionChoice = WinTrustNative.WTD_CHOICE_FILE;
            WinTrustData.pWinTrustInfo = (IntPtr)0;
            WinTrustData.dwStateAction = 0;
            WinTrustData.hWVTStateData = (IntPtr)0;
            WinTrustData.pwszURLReference = null;
            WinTrustData.dwProvFlags = ProvFlags | WinTrustNative.WTD_REVOCATION_CHECK_CHAIN;
            WinTrustData.dwUIContext = 0;
            WinTrustData.cbStruct = ((UInt32)Marshal.SizeOf(WinTrustData));

            // point inside the data to the file path to be checked.
            WINTRUST_FILE_INFO tFile;
            tFile.cbStruct = 0;
            tFile.pcwszFilePath = pwszfilename;
            tFile.hFile = (IntPtr)0;
            tFile.pgKnownSubject = (IntPtr)0;
            tFile.cbStruct = ((UInt32)Marshal.SizeOf(tFile));

            IntPtr pWintrustTemp = Marshal.AllocCoTaskMem(Marshal.SizeOf(tFile));
            Marshal.StructureToPtr(tFile, pWintrustTemp, false);
            WinTrustData.pWinTrustInfo = pWintrustTemp;

            GUID_Native ActionID;
            ActionID.Data1 = 0; ActionID.Data2 = 0; ActionID.Data3 = 0;
            byte b1 = 0;
            byte b2 = 0;
            byte b3 = 0;
            byte b4 = 0;
            byte b5 = 0;
            byte b6 = 0;
            byte b7 = 0;
            byte b8 = 0;
            ActionID.b8 = b8;
            ActionID.b7 = b7;
            ActionID.b6 = b6;
            ActionID.b5 = b5;
            ActionID.b4 = b4;
            ActionID.b3 = b3;
            ActionID.b2 = b2;
            ActionID.b1 = b1;

            WinTrustNative.SetActionVerifyV2(ref ActionID);  // WINTRUST_ACTION_GENERIC_VERIFY_V2

            DWORD lStatus;

            // Call WinVerifyTrust to verify the file:
            lStatus = (UInt32)WinTrustNative.WinVerifyTrust(
                0 /* HWND of parent window */,
                ref ActionID,
                ref WinTrustData);

            // free memory that we alloc'ed.
            Marshal.DestroyStructure(pWintrustTemp, typeof(WINTRUST_FILE_INFO));
            Marshal.FreeCoTaskMem(pWintrustTemp);

            // convert response into meaningful values.
            if (lStatus == WinTrustNative.TRUST_E_OK)
            {
                return ERR_SUCCESS;
            }
            switch (lStatus)
            {
                case WinTrustNative.TRUST_E_PROVIDER_UNKNOWN:
                case WinTrustNative.TRUST_E_ACTION_UNKNOWN:
                case WinTrustNative.TRUST_E_SUBJECT_FORM_UNKNOWN:
                    return ERR_TRUST;
                case WinTrustNative.TRUST_E_SUBJECT_NOT_TRUSTED:
                    return ERR_NOTOURS;
                case WinTrustNative.TRUST_E_NOSIGNATURE:        // no signature
                    return ERR_NOSIGN;
                default:
                    break;
            }
            return ERR_FAIL;
        }
    }

    /// <summary>
    /// Native imports
    /// </summary>
    [SuppressUnmanagedCodeSecurity()]
    class WinTrustNative
    {
        // can't find this in the header files any where!?
        public const int INVALID_HANDLE_VALUE = (-1);

        // valid value for methodID
        public const String WINTRUST_ACTION_GENERIC_VERIFY_V2 = "{0xaac56b,0xcd44,0x11d0,{0x8c,0xc2,0x0,0xc0,0x4f,0xc2,0x95,0xee}}";

        /// <summary>
        /// Action completed successfully
        /// </summary>
        public const uint TRUST_E_OK = (uint)0x00000000L;

        /// <summary>
        /// File was not signed
        /// </summary>        
        public const uint TRUST_E_NOSIGNATURE = (uint)0x800B0100L;

        /// <summary>
        /// Trust provider not recognized on this system
        /// </summary>        
        public const uint TRUST_E_PROVIDER_UNKNOWN = (uint)0x800B0001L;

        /// <summary>
        /// Trust provider does not support the specified action
        /// </summary>
        public const uint TRUST_E_ACTION_UNKNOWN = (uint)0x800B0002L;

        /// <summary>
        /// Trust provider does not support the form specified for the subject
        /// </summary>
        public const uint TRUST_E_SUBJECT_FORM_UNKNOWN = (uint)0x800B0003L;

        /// <summary>
        /// Subject failed the specified verification action
        /// </summary>
        public const uint TRUST_E_SUBJECT_NOT_TRUSTED = (uint)0x800B0004L;

        // -------------
        // constants
        // -------------

        public const UInt32 WTD_UI_ALL = 1;
        public const UInt32 WTD_UI_NONE = 2;
        public const UInt32 WTD_UI_NOBAD = 3;
        public const UInt32 WTD_UI_NOGOOD = 4;

        public const UInt32 WTD_REVOKE_NONE = 0;
        public const UInt32 WTD_REVOKE_WHOLECHAIN = 1;


        public const UInt32 WTD_CHOICE_FILE = 1;
        public const UInt32 WTD_CHOICE_CATALOG = 2;
        public const UInt32 WTD_CHOICE_BLOB = 3;
        public const UInt32 WTD_CHOICE_SIGNER = 4;
        public const UInt32 WTD_CHOICE_CERT = 5;

        public const UInt32 WTD_USE_IE4_TRUST_FLAG = 0x00000001;
        public const UInt32 WTD_NO_IE4_CHAIN_FLAG = 0x00000002;
        public const UInt32 WTD_NO_POLICY_USAGE_FLAG = 0x00000004;
        public const UInt32 WTD_REVOCATION_CHECK_NONE = 0x00000010;
        public const UInt32 WTD_REVOCATION_CHECK_END_CERT = 0x00000020;
        public const UInt32 WTD_REVOCATION_CHECK_CHAIN = 0x00000040;
        public const UInt32 WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;
        public const UInt32 WTD_SAFER_FLAG = 0x00000100;
        public const UInt32 WTD_HASH_ONLY_FLAG = 0x00000200;
        public const UInt32 WTD_USE_DEFAULT_OSVER_CHECK = 0x00000400;
        public const UInt32 WTD_LIFETIME_SIGNING_FLAG = 0x00000800;

        [DllImport("wintrust.dll", PreserveSig = true, SetLastError = false)]
        internal static extern int WinVerifyTrust(int hwnd, ref GUID_Native pgActionID, ref WINTRUST_DATA pWinTrustData);

        internal static void SetActionVerifyV2(ref GUID_Native guid)
        {
            guid.Data1 = 0xaac56b;
            guid.Data2 = 0xcd44;
            guid.Data3 = 0x11d0;
            guid.b1 = 0x8c;
            guid.b2 = 0xc2;
            guid.b3 = 0x00;
            guid.b4 = 0xc0;
            guid.b5 = 0x4f;
            guid.b6 = 0xc2;
            guid.b7 = 0x95;
            guid.b8 = 0xee;
        }
    }
}
