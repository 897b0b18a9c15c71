using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;


namespace ZenroRa.engine
{
    /// <summary>
    /// Registry helpers for full paths that start with the hive name. ReadValueRegistry and
    /// WriteValueRegistry take the last segment as the value name: HKEY_CURRENT_USER\SOFTWARE\A\B
    /// means value B of key SOFTWARE\A.
    /// </summary>
    public class RegQuery
    {
        #region Registry methods
        //Regstry path constant
        public static UIntPtr HKEY_LOCAL_MACHINE = (UIntPtr)0x80000002;
        /// <summary>
        /// Predefined Windows handles for the two hives, passed straight to RegOpenKeyEx.
        /// </summary>
        public static UIntPtr HKEY_CURRENT_USER = (UIntPtr)0x80000001;

        [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKey")]
        private extern static int RegQueryInfoKey(
            IntPtr hkey,
            StringBuilder lpClass,
            ref uint lpcbClass,
            IntPtr lpReserved,
            out uint lpcSubKeys,
            out uint lpcbMaxSubKeyLen,
            out uint lpcbMaxClassLen,
            out uint lpcValues,
            out uint lpcbMaxValueNameLen,
            out uint lpcbMaxValueLen,
            out uint lpcbSecurityDescriptor,
            out Int64 lpftLastWriteTime);

        /// <summary>
        /// These buffers and out fields are shared by every GetKeyLastWriteTime call; only
        /// lpftLastWriteTime is read back.
        /// </summary>
        static StringBuilder classStr = new StringBuilder(255);
        static uint classSize = (uint)(classStr.Capacity + 1);

        static UIntPtr hKey;
        static uint lpcSubKeys;
        static uint lpcbMaxSubKeyLen;
        static uint lpcbMaxClassLen;
        static uint lpcValues;
        static uint lpcbMaxValueNameLen;
        static uint lpcbMaxValueLen;
        static uint lpcbSecurityDescriptor;
        static Int64 lpftLastWriteTime;

        // The enum flag to set the access rights for the opened key.
        public enum RegSAM
        {
            /// <summary>
            /// <para>Required to query the values of a registry key.</para>
            /// </summary>
            QueryValue = 0x00000001,
            /// <summary>
            /// <para>Required to create, delete, or set a registry value.</para>
            /// </summary>
            SetValue = 0x00000002,
            /// <summary>
            /// <para>Required to create a subkey of a registry key.</para>
            /// </summary>
            CreateSubKey = 0x00000004,
            /// <summary>
            /// <para>Required to enumerate the subkeys of a registry key.</para>
            /// </summary>
            EnumerateSubKeys = 0x00000008,
            /// <summary>
            /// <para>Required to request change notifications for a registry key or for subkeys of a registry key.</para>
            /// </summary>
            Notify = 0x00000010,
            /// <summary>
            /// <para>Reserved for system use.</para>
            /// </summary>
            CreateLink = 0x00000020,
            /// <summary>
            /// <para>Indicates that an application on 64-bit Windows should operate on the 32-bit registry view.</para>
            /// </summary>
            WOW64_32Key = 0x00000200,
            /// <summary>
            /// <para>Indicates that an application on 64-bit Windows should operate on the 64-bit registry view.</para>
            /// </summary>
            WOW64_64Key = 0x00000100,
            /// <summary>
            /// Both view flags together, 0x100 | 0x200.
            /// </summary>
            WOW64_Res = 0x00000300,
            /// <summary>
            /// <para>Combines the STANDARD_RIGHTS_READ, KEY_QUERY_VALUE, KEY_ENUMERATE_SUB_KEYS, and KEY_NOTIFY values.</para>
            /// </summary>
            Read = 0x00020019,
            /// <summary>
            /// <para>Combines the STANDARD_RIGHTS_WRITE, KEY_SET_VALUE, and KEY_CREATE_SUB_KEY access rights.</para>
            /// </summary>
            Write = 0x00020006,
            /// <summary>
            /// <para>Combines the STANDARD_RIGHTS_EXECUTE, KEY_QUERY_VALUE, KEY_ENUMERATE_SUB_KEYS, and KEY_NOTIFY values.</para>
            /// </summary>
            Execute = 0x00020019,
            /// <summary>
            /// <para>Combines the KEY_QUERY_VALUE, KEY_SET_VALUE, KEY_CREATE_SUB_KEY, KEY_ENUMERATE_SUB_KEYS, KEY_NOTIFY, and KEY_CREATE_LINK access rights.</para>
            /// </summary>
            AllAccess = 0x000f003f
        }

        /// <summary>
        /// Returns 0 on success and a Windows error code otherwise; callers test only for 0.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "RegOpenKeyEx")]
        static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out IntPtr phkResult);

        [DllImport("advapi32.dll")]
        static extern int RegCloseKey(IntPtr hKey);
        public static DateTime GetKeyLastWriteTime(string fullPath)
        {
            IntPtr res;
            // Splits in two at the first backslash: HKLM\SOFTWARE\A gives "HKLM" and "SOFTWARE\A".
            string[] pathSplitted = fullPath.Split(new[] { '\\' }, 2); 
            hKey = UIntPtr.Zero; // ruche inconnue : la clé ne s'ouvre pas

            // set pointer on HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER
            if (string.Equals(pathSplitted[0], "HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase)
                || string.Equals(pathSplitted[0], "HKLM", StringComparison.OrdinalIgnoreCase))
            {
                hKey = HKEY_LOCAL_MACHINE;
            }
            else if (string.Equals(pathSplitted[0], "HKEY_CURRENT_USER", StringComparison.OrdinalIgnoreCase)
                || string.Equals(pathSplitted[0], "HKCU", StringComparison.OrdinalIgnoreCase))
            {
                hKey = HKEY_CURRENT_USER;
            }

            // Open CHILD key (32-bit view, else 64-bit view, as CheckExistence finds it) to knwon the last time it was opened
            string childKey = pathSplitted.Length > 1 ? pathSplitted[1] : "";
            // The 32-bit view is tried first. When both opens fail, no key was opened, so there is
            // nothing to close.
            if (RegOpenKeyEx(hKey, childKey, 0, (int)RegSAM.QueryValue | (int)RegSAM.WOW64_32Key, out res) != 0
                && RegOpenKeyEx(hKey, childKey, 0, (int)RegSAM.QueryValue | (int)RegSAM.WOW64_64Key, out res) != 0)
            {
                return DateTime.MinValue; // clé absente ou illisible : pas de date d'écriture
            }

            int iQueryResult = RegQueryInfoKey(
                res,                //Key handle 
                classStr,           //Buffer for class name 
                ref classSize,      //Length of class string 
                IntPtr.Zero,                //Reserved 
                out lpcSubKeys,     //Number of sub keys 
                out lpcbMaxSubKeyLen,//Longest sub key size 
                out lpcbMaxClassLen,//Longest class string 
                out lpcValues,      //Number of values for this key 
                out lpcbMaxValueNameLen,//Longest Value name 
                out lpcbMaxValueLen,//Longest Value data 
                out lpcbSecurityDescriptor, //Security descriptor 
                out lpftLastWriteTime);    //Last write time 
            // The handle is closed before the result is checked, so it is released on both paths.
            RegCloseKey(res);
            if (iQueryResult != 0)
            {
                return DateTime.MinValue;
            }

            // since lpftLastWriteTime is an unsigned int64 used in a windows standard function
            // it needs a bit of transformation
            return DateTime.FromFileTime(lpftLastWriteTime);
        }

        /// <summary>
        /// Returns true when the key opens for reading in either registry view, and each opened
        /// handle is closed at once. Only the full name HKEY_CURRENT_USER\ selects that hive. Any
        /// other path, short hive names included, is looked up under HKEY_LOCAL_MACHINE.
        /// </summary>
        public static bool CheckExistence(string fullPath)
        {
            bool resultIsFound = false;
            UIntPtr baseKeyPtr;
            // set pointer on HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER
            if (fullPath.Contains("HKEY_CURRENT_USER\\"))
            {
                fullPath = fullPath.Replace("HKEY_CURRENT_USER\\", "").Trim();
                baseKeyPtr = HKEY_CURRENT_USER;
            }
            else  // LOCAL_MACHINE
            {
                fullPath = fullPath.Replace("HKEY_LOCAL_MACHINE\\", "").Trim();
                baseKeyPtr = HKEY_LOCAL_MACHINE;
            }

            // Open CHILD key in the 64-bit view, then in the 32-bit view
            IntPtr hkey;
            uint res2 = RegOpenKeyEx(baseKeyPtr, fullPath, 0, (int)RegSAM.QueryValue | (int)RegSAM.WOW64_64Key, out hkey);
            if (res2 == 0)
            {
                resultIsFound = true;
                RegCloseKey(hkey);
            }
            else
            {
                res2 = RegOpenKeyEx(baseKeyPtr, fullPath, 0, (int)RegSAM.QueryValue | (int)RegSAM.WOW64_32Key, out hkey);
                if (res2 == 0)
                {
                    resultIsFound = true;
                    RegCloseKey(hkey);
                }
            }

            return resultIsFound;
        }

        /*
         *
         * @param registry path
         * @return (string) registry value
         *
         */
        public static string ReadValueRegistry(string fullPath)
        {
            // Returned as it is when the key or the value is missing.
            string result = string.Empty;
            RegistryKey key = null;
            string fullPathCleared = "";

            // retrieve registry key
            string registryValueName = fullPath.Split('\\').Last().Trim();
            // '\\' + name is a string, so this cuts from the last "\name":
            // HKEY_CURRENT_USER\SOFTWARE\A\B becomes HKEY_CURRENT_USER\SOFTWARE\A. With no
            // backslash in the path, LastIndexOf gives -1 and Remove throws.
            fullPath = (fullPath.Remove(fullPath.LastIndexOf('\\' + registryValueName))).Trim();

            // OPEN key
            RegistryHive baseHive;
            if (fullPath.Contains("HKEY_CURRENT_USER\\"))
            {
                fullPathCleared = fullPath.Replace("HKEY_CURRENT_USER\\", "").Trim();
                baseHive = RegistryHive.CurrentUser;
            }
            else  // if local_machine
            {
                fullPathCleared = fullPath.Replace("HKEY_LOCAL_MACHINE\\", "").Trim();
                baseHive = RegistryHive.LocalMachine;
            }

            if (baseHive == RegistryHive.LocalMachine)
            {
                // Under HKEY_LOCAL_MACHINE, the 64-bit view is read on a 64-bit system whatever
                // the process bitness. HKEY_CURRENT_USER uses the process's default view.
                if (Environment.Is64BitOperatingSystem)
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                else
                    key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }
            else
                key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);

            // Opening key to retrieve value
            try
            {
                // OpenSubKey gives null for a missing key, and GetValue gives null for a missing
                // value. Either makes the next call throw NullReferenceException, which is caught
                // below, so the result stays empty. Other exceptions, such as refused access,
                // reach the caller. Non-string values come back through ToString, so a DWORD gives
                // its decimal text.
                using (RegistryKey baseKey = key)
                using (key = baseKey.OpenSubKey(fullPathCleared))
                    result = key.GetValue(registryValueName).ToString();
            }
            catch (NullReferenceException)
            {
            }

            return result;
        }

        /**
         *
         * @param registryPath(string): registry path
         * @param KeyValue(string): value to write
         * 
         */
        public static void WriteValueRegistry(string registryPath, string KeyValue)
        {
            // Clear registry path
            string registryValueName = registryPath.Split('\\').Last().Trim();
            // Same split as ReadValueRegistry: the last segment names the value.
            registryPath = (registryPath.Remove(registryPath.LastIndexOf('\\' + registryValueName))).Trim();

            // A path that names neither hive writes nothing and raises nothing.
            if (registryPath.Contains("HKEY_LOCAL_MACHINE"))
            {
                registryPath = registryPath.Replace("HKEY_LOCAL_MACHINE\\", "").Trim();
                // CreateSubKey creates every missing key along the path, or opens the existing
                // one, for writing, through the process's default registry view. A string value is
                // stored as REG_SZ.
                RegistryKey registryPointer = Registry.LocalMachine.CreateSubKey(registryPath);
                registryPointer.SetValue(registryValueName, KeyValue);
                registryPointer.Close();
            }
            else if (registryPath.Contains("HKEY_CURRENT_USER"))
            {
                registryPath = registryPath.Replace("HKEY_CURRENT_USER\\", "").Trim();
                RegistryKey registryPointer = Registry.CurrentUser.CreateSubKey(registryPath);
                registryPointer.SetValue(registryValueName, KeyValue);
                registryPointer.Close();
            }
        }
        #endregion
    }
}
