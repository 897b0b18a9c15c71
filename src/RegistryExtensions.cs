using Microsoft.Win32;

namespace ZenroRa
{
    public static class RegistryExtensions
    {
        #region ENUM
        public enum RegistryHiveType { X86, X64 };
        #endregion

        #region METHODS
        // ouvre la ruche dans sa vue 32 ou 64 bits
        public static RegistryKey OpenBaseKey(RegistryHive eHive, RegistryHiveType eType)
        {
            RegistryView eView = (eType == RegistryHiveType.X64) ? RegistryView.Registry64 : RegistryView.Registry32;
            return RegistryKey.OpenBaseKey(eHive, eView);
        }
        #endregion
    }
}
