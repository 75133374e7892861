/*
 * Reads, writes, deletes and lists registry values for callers that pass full key paths, expanding
 * a short hive prefix first. Reads may target any key. Writes and deletes happen only below two
 * fixed subkeys of the product's HKLM software key, and listing only below m_sRegKeyRoot. Every
 * method reports its outcome through CMachInfo.ReturnCode instead of throwing.
 */
using System;
using System.Collections;
using Microsoft.Win32;
using libTMachInfo;

namespace TMachInfo
{
    public class CCmdReg
    {
        /// <summary>
        /// Root that EnumElements requires, compared case-insensitively.
        /// </summary>
        private String m_sRegKeyRoot = "HKEY_LOCAL_MACHINE" + @"\" + "SOFTWARE" + @"\" + "Solvimex" + @"\" + "TSU";

        /// <summary>
        /// Expands HKLM, HKCR or HKCC at the start into the full hive name that Registry.GetValue
        /// and SetValue expect, e.g. "HKLM\Software\X" becomes "HKEY_LOCAL_MACHINE\Software\X".
        /// Replace rewrites every occurrence, not only the prefix. Other prefixes, HKCU among them,
        /// pass through untouched, and the method always returns true.
        /// </summary>
        private Boolean MapHKEY(ref String sRegKey)
        {
            if (sRegKey.StartsWith("HKLM"))
            {
                sRegKey = sRegKey.Replace("HKLM", "HKEY_LOCAL_MACHINE");
            }
            else if (sRegKey.StartsWith("HKCR"))
            {
                sRegKey = sRegKey.Replace("HKCR", "HKEY_CLASSES_ROOT");
            }
            else if (sRegKey.StartsWith("HKCC"))
            {
                sRegKey = sRegKey.Replace("HKCC", "HKEY_CURRENT_CONFIG");
            }
            return true;
        }

        /// <summary>
        /// A found value is returned through ToString with RC_SUCCESS. A missing key or value, or
        /// any exception, gives RC_RESOURCE_NOT_FOUND with sValue "".
        /// </summary>
        public CMachInfo.ReturnCode ReadReg(ref String sValue, String sRegKey, String sName)
        {
            MapHKEY(ref sRegKey);

            sValue = "";
            CMachInfo.ReturnCode rc = CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND;

            try
            {
                // A null default makes a missing value come back as null, the same as a missing
                // key.
                Object obj = Registry.GetValue(sRegKey, sName, null);
                if (obj != null)
                {
                    rc = CMachInfo.ReturnCode.RC_SUCCESS;
                    sValue = obj.ToString();
                }
            }
            catch (Exception)
            {
                rc = CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND;
            }

            return rc;
        }

        /// <summary>
        /// Registry.SetValue creates the key if needed. The write runs only when the mapped path
        /// begins with an allowed root; otherwise the result is RC_ACCESS_DENIED, and a SetValue
        /// exception gives RC_FAILURE.
        /// </summary>
        public CMachInfo.ReturnCode WriteReg(String sRegKey, String sName, String sValue, RegistryValueKind nRegType)
        {
            MapHKEY(ref sRegKey);

            CMachInfo.ReturnCode rc = CMachInfo.ReturnCode.RC_ACCESS_DENIED;

            // Only keys below these roots may be written
            String[] rgsAllowedKeys = { @"HKEY_LOCAL_MACHINE\Software\Solvimex\TSU\TSS", @"HKEY_LOCAL_MACHINE\Software\Solvimex\TSU\Plugins" };
            Boolean fAllowed = false;
            foreach (String sAllowedKey in rgsAllowedKeys)
            {
                if (sRegKey.StartsWith(sAllowedKey, StringComparison.OrdinalIgnoreCase))
                {
                    fAllowed = true;
                    break;
                }
            }

            if (fAllowed)
            {
                // Write the new value of sKey to the registry
                try
                {
                    Registry.SetValue(sRegKey, sName, sValue, nRegType);
                    rc = CMachInfo.ReturnCode.RC_SUCCESS;
                }
                catch (Exception)
                {
                    rc = CMachInfo.ReturnCode.RC_FAILURE;
                }
            }
            return rc;
        }

        public CMachInfo.ReturnCode DelReg(String sRegKey, String sName)
        {
            MapHKEY(ref sRegKey);

            CMachInfo.ReturnCode rc = CMachInfo.ReturnCode.RC_ACCESS_DENIED;

            // Only values below these roots may be deleted
            String[] rgsAllowedKeys = { @"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\TSS", @"HKEY_LOCAL_MACHINE\SOFTWARE\Solvimex\TSU\Plugins" };
            Boolean fAllowed = false;
            foreach (String sAllowedKey in rgsAllowedKeys)
            {
                if (sRegKey.StartsWith(sAllowedKey, StringComparison.OrdinalIgnoreCase))
                {
                    fAllowed = true;
                    break;
                }
            }

            if (fAllowed)
            {
                // Strips the hive name so the remaining path can be opened under
                // Registry.LocalMachine. It is opened writable because DeleteValue needs write
                // access.
                string subkey = sRegKey.Replace(@"HKEY_LOCAL_MACHINE\", @"");
                // Delete the value from the registry
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subkey, true))
                    {
                        // DeleteValue(name) throws when the value is absent, and a missing key
                        // leaves key null. Both land in the catch as RC_FAILURE.
                        key.DeleteValue(sName);
                    }
                    rc = CMachInfo.ReturnCode.RC_SUCCESS;
                }
                catch (Exception)
                {
                    rc = CMachInfo.ReturnCode.RC_FAILURE;
                }
            }
            return rc;
        }

        /// <summary>
        /// Lists subkey names when fSubKeys is true and value names otherwise. A key outside
        /// m_sRegKeyRoot gives RC_ACCESS_DENIED and leaves rgsElements unchanged.
        /// </summary>
        private CMachInfo.ReturnCode EnumElements(ref String[] rgsElements, String sRegKey, Boolean fSubKeys)
        {
            CMachInfo.ReturnCode rc = CMachInfo.ReturnCode.RC_ACCESS_DENIED;

            if (sRegKey.StartsWith(m_sRegKeyRoot, StringComparison.OrdinalIgnoreCase))
            {
                // Remove the root key from the sRegKey
                String sPath = sRegKey.Replace(@"HKEY_LOCAL_MACHINE" + @"\", String.Empty);

                try
                {
                    // Open the TSU registry key
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(sPath);

                    // Create an array list to store the sub key elements
                    ArrayList sElements = new ArrayList();

                    // Retrieve all the sub key names that are under the sRegKey
                    String[] sArray = fSubKeys ? key.GetSubKeyNames() : key.GetValueNames();
                    // The names are already copied into sArray, so the key can be closed before
                    // the loop.
                    key.Close();

                    // Add all the keys to the array list
                    foreach (String sName in sArray)
                    {
                        sElements.Add(sName);
                    }

                    // Convert the array list into a string array
                    rgsElements = (String[])sElements.ToArray(typeof(String));

                    rc = CMachInfo.ReturnCode.RC_SUCCESS;
                }

                    // If we open a registry key that does not exist, we end up throwing a NullReferenceException
                catch (NullReferenceException)
                {
                    rc = CMachInfo.ReturnCode.RC_RESOURCE_NOT_FOUND;
                }

                catch (Exception)
                {
                    rc = CMachInfo.ReturnCode.RC_FAILURE;
                }
            }

            return (rc);
        }

        /// <summary>
        /// The hive is expanded first because EnumElements compares against the full
        /// HKEY_LOCAL_MACHINE root.
        /// </summary>
        public CMachInfo.ReturnCode EnumRegSubKeys(ref String[] rgsSubKeys, String sRegKey)
        {
            MapHKEY(ref sRegKey);
            return EnumElements(ref rgsSubKeys, sRegKey, true);
        }

        /// <summary>
        /// Same expansion as EnumRegSubKeys, but lists value names instead of subkeys.
        /// </summary>
        public CMachInfo.ReturnCode EnumRegNames(ref String[] rgsNames, String sRegKey)
        {
            MapHKEY(ref sRegKey);
            return EnumElements(ref rgsNames, sRegKey, false);
        }
    }
}
